/*
 * Collects battery label figures in five text boxes and draws two read-only cards, a before/after
 * table and a set of scaled bars. Typing marks a field's key as dirty and restarts a short timer.
 * When the timer fires, the box loses focus or Return is pressed, Flush sends the trimmed text of
 * the dirty fields through Edited. Load fills the boxes back from the caller's lookups while a
 * flag keeps those writes from counting as edits. Layout and painting share BoxRect, so the real
 * TextBox and the frame drawn around it come from the same grid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Replace
{
    /// <summary>
    /// Five boxes: the part number, volts and capacity from the old pack's label, and the volts and
    /// capacity the battery that was found promises. Every box carries its name for assistive technology.
    ///
    /// The card sets its own size from the width it is given: two columns when narrow, three in between,
    /// five once there is room for all of them in one row.
    /// </summary>
    sealed class LabelCard : CardBase
    {
        #region Native
        /// <summary>
        /// The string lParam is marshalled as Unicode, so the cue text reaches the box as the
        /// native wide-character string it expects.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg,
            IntPtr wParam, string lParam);
        // Sets placeholder text inside a single-line box, visible only while the box is empty.
        private const int EM_SETCUEBANNER = 0x1501;
        #endregion

        /// <summary>
        /// Links the key used in the Load and Flush dictionaries to its box, and keeps the current
        /// cue so it can be sent again once the box's handle exists.
        /// </summary>
        private sealed class Field
        {
            public string Key, Label, Cue;
            public TextBox Box;
        }
        private readonly List<Field> fields = new List<Field>();
        /// <summary>
        /// Keys edited since the last Flush; a set, so any number of keystrokes in one box still
        /// yields one entry.
        /// </summary>
        private readonly HashSet<string> dirty = new HashSet<string>();
        /// <summary>
        /// Restarted on every change, so it fires only after a pause in typing.
        /// </summary>
        private readonly System.Windows.Forms.Timer debounce;
        /// <summary>
        /// Set during Load so that text written by code is not marked dirty and is not echoed back
        /// through Edited.
        /// </summary>
        private bool loading;
        private const string Intro =
            "Type what the label of your old pack says and what the battery you found promises. The app " +
            "compares volts and capacity. Grey values come from what your battery reports.";

        /// <summary>
        /// Carries only the changed keys. For example, typing " 11.1 V " into the volts box and
        /// pausing sends {"volts": "11.1 V"}.
        /// </summary>
        public event Action<IDictionary<string, string>> Edited;

        public LabelCard(Theme t) : base(t)
        {
            Title = "Does the battery you found match?";
            // The order of these calls fixes each field's index, and PaintContent colours indexes
            // 0 to 2 as the old pack. The number is the box's MaxLength.
            Add("pn", "Old pack: part number", 30);
            Add("volts", "Old pack: volts", 10);
            Add("wh", "Old pack: capacity", 14);
            Add("newvolts", "New one: volts", 10);
            Add("newwh", "New one: capacity", 14);
            debounce = new System.Windows.Forms.Timer { Interval = 350 };
            // A Forms timer ticks on the UI thread, so Flush can read the boxes' text directly.
            debounce.Tick += delegate { Flush(); };
        }

        private void Add(string key, string label, int max)
        {
            // Starts empty until Load supplies a cue.
            Field f = new Field { Key = key, Label = label, Cue = "" };
            f.Box = new TextBox
            {
                BorderStyle = BorderStyle.None, BackColor = Color.White,
                ForeColor = Palette.Text, MaxLength = max,
                // The placeholder is drawn but never spoken, so the name it is given is often the
                // only thing a screen reader hears.
                AccessibleName = label
            };
            // A cue sent before the handle exists has nowhere to go, so whatever Load has stored
            // is sent when the handle is created. Load sends it directly when the handle already
            // exists. Passing 1 as wParam keeps the cue shown while the box has focus.
            f.Box.HandleCreated += delegate
            {
                SendMessage(f.Box.Handle, EM_SETCUEBANNER, (IntPtr)1, f.Cue);
            };
            f.Box.TextChanged += delegate
            {
                if (loading) return;
                dirty.Add(f.Key);
                // Stop followed by Start restarts the full interval instead of letting the earlier
                // countdown finish.
                debounce.Stop();
                debounce.Start();   // a short pause in typing, then the change is handed up
            };
            // PaintContent draws the focus border from Focused, so the frame has to be repainted
            // when focus arrives or leaves.
            f.Box.GotFocus += delegate { Invalidate(); };
            // Leaving a box sends its edit at once instead of waiting for the timer.
            f.Box.LostFocus += delegate { Invalidate(); Flush(); };
            f.Box.KeyDown += delegate (object s, KeyEventArgs e)
            {
                // Return commits the edit immediately, and the key press is kept from reaching the
                // box.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Flush(); }
            };
            Controls.Add(f.Box);
            fields.Add(f);
        }

        /// <summary>Hands up whatever has changed since the last handoff.</summary>
        public void Flush()
        {
            // Cancels any pending tick, because this call already does the timer's work.
            debounce.Stop();
            if (dirty.Count == 0) return;
            // Entries follow the order of fields, not the order in which they were edited, and the
            // text is trimmed.
            Dictionary<string, string> changed = fields
                .Where(f => dirty.Contains(f.Key))
                .ToDictionary(f => f.Key, f => f.Box.Text.Trim());
            // Cleared before the event is raised, so a handler that calls Flush again finds
            // nothing to send.
            dirty.Clear();
            if (Edited != null) Edited(changed);
        }

        /// <summary>
        /// Calls each lookup once per field key and treats a null result as empty. Neither function
        /// may itself be null.
        /// </summary>
        public void Load(Func<string, string> value, Func<string, string> cue)
        {
            loading = true;
            foreach (Field f in fields)
            {
                string val = value(f.Key) ?? "";
                // A focused box keeps what the user is typing. Text that already matches is not
                // rewritten.
                if (!f.Box.Focused && f.Box.Text != val) f.Box.Text = val;
                f.Cue = cue(f.Key) ?? "";
                if (f.Box.IsHandleCreated) SendMessage(f.Box.Handle, EM_SETCUEBANNER, (IntPtr)1, f.Cue);
            }
            loading = false;
        }

        /// <summary>
        /// The thresholds are scaled by the theme. For example, a width of T.S(700) gives 3
        /// columns.
        /// </summary>
        private int Columns(int width)
        {
            if (width >= T.S(900)) return 5;
            return width >= T.S(520) ? 3 : 2;
        }

        /// <summary>
        /// One line of body text plus padding; LayoutChildren centres the TextBox vertically inside
        /// this height.
        /// </summary>
        private int BoxHeight { get { return Ui.Measure("Ag", T.Body).Height + T.S(18); } }
        private int LabelHeight { get { return Ui.Measure("A", T.SmallBold).Height; } }

        private int IntroHeight(int inner) { return Ui.WrappedHeight(Intro, T.Small, inner); }

        /// <summary>
        /// The vertical step from one row to the next: label, a 6 gap, the box, then a 14 gap.
        /// </summary>
        private int Block { get { return LabelHeight + T.S(6) + BoxHeight + T.S(14); } }

        public override int MeasureHeight(int width)
        {
            // The inner width never drops below T.S(200), so the intro still wraps sensibly at
            // very small widths.
            int inner = Math.Max(T.S(200), width - Pad * 2);
            // Rounds the division up: 5 fields give (5+1)/2 = 3 rows at 2 columns, 7/3 = 2 rows at
            // 3 columns and 1 row at 5 columns.
            int rows = (fields.Count + Columns(width) - 1) / Columns(width);
            // T.S(14) is taken off because the last row does not need the gap that Block adds
            // below each row.
            return Pad + TitleHeight + IntroHeight(inner) + T.S(12) + rows * Block + Pad - T.S(14);
        }

        private Rectangle BoxRect(int i)
        {
            // Uses the current Width where MeasureHeight uses its argument. Both use the same
            // formulas, so they agree once the card has its measured width.
            int cols = Columns(Width), gap = T.S(14);
            int inner = Math.Max(T.S(200), Width - Pad * 2);
            // With an inner width of 600, 3 columns and a gap of 14: w = (600 - 28) / 3 = 190.
            // Field 4 then sits in column 1 of row 1, at x = Pad + 204.
            int w = (inner - gap * (cols - 1)) / cols;
            int x = Pad + (i % cols) * (w + gap);
            // Skips the title, the intro, a 12 gap and the rows above, then the label and its 6
            // gap, so the rectangle is the box frame itself.
            int y = Pad + TitleHeight + IntroHeight(inner) + T.S(12) + (i / cols) * Block + LabelHeight + T.S(6);
            return new Rectangle(x, y, w, BoxHeight);
        }

        protected override void LayoutChildren()
        {
            if (fields == null) return;
            for (int i = 0; i < fields.Count; i++)
            {
                TextBox box = fields[i].Box;
                // Compared by reference, so the font is reassigned only when the theme hands over
                // a different object.
                if (!ReferenceEquals(box.Font, T.Body)) box.Font = T.Body;
                Rectangle r = BoxRect(i);
                // Read after the font is set, because the preferred height depends on it.
                int h = box.PreferredHeight;
                // The TextBox is inset by 12 on each side of the frame, never narrower than
                // T.S(40), and centred vertically.
                box.SetBounds(r.Left + T.S(12), r.Top + (r.Height - h) / 2,
                    Math.Max(T.S(40), r.Width - T.S(24)), h);
            }
        }

        protected override void PaintContent(Graphics g)
        {
            int inner = Math.Max(T.S(200), Width - Pad * 2);
            Ui.Wrapped(g, Intro, T.Small, Palette.Muted, new Rectangle(Pad, Pad + TitleHeight, inner, IntroHeight(inner)));

            for (int i = 0; i < fields.Count; i++)
            {
                Rectangle r = BoxRect(i);
                // Grey for the old pack's boxes, the info colour for the new battery's.
                Ui.TextFit(g, fields[i].Label, T.SmallBold, i < 3 ? Palette.Muted : Palette.Ink(Tone.Info),
                    r.Left, r.Top - LabelHeight - T.S(6), r.Width);
                // The half-pixel offset and the shrink by one keep a thin stroke on whole pixels
                // inside the cell.
                RectangleF box = new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1);
                bool on = fields[i].Box.Focused;
                Ui.Fill(g, Color.White, box, T.F(8));
                // A focused box gets an indigo border at least 1.5 wide; the others get a plain
                // 1-pixel border.
                Ui.Stroke(g, on ? Palette.Indigo : Palette.Border, on ? Math.Max(1.5f, T.F(1.6)) : 1f, box, T.F(8));
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The timer belongs to the card and goes with it.
            if (disposing) debounce.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// The old battery against the new one, row by row, with a column for the change.
    /// </summary>
    sealed class CompareCard : CardBase
    {
        private readonly List<CompareLine> rows = new List<CompareLine>();
        /// <summary>
        /// These headings are shown until Set supplies others.
        /// </summary>
        private string headA = "Before", headB = "Now";

        public CompareCard(Theme t) : base(t) { Title = "Old battery against new battery"; Span = 7; }

        public void Set(string columnA, string columnB, IEnumerable<CompareLine> list)
        {
            headA = columnA; headB = columnB;
            rows.Clear();
            // A null list leaves only the header row.
            if (list != null) rows.AddRange(list);
            Invalidate();
        }

        private int RowH { get { return Ui.Measure("Ag", T.Body).Height + T.S(13); } }

        public override int MeasureHeight(int width)
        {
            // rows.Count + 1 makes room for the header row.
            return Pad + TitleHeight + RowH * (rows.Count + 1) + Pad - T.S(8);
        }

        protected override void PaintContent(Graphics g)
        {
            Rectangle b = ContentRect;
            int y = b.Top - T.S(4);
            int rowH = RowH;
            // The label takes 28% and the change column 18%, and the rest is split in two. At a
            // width of 1000: 280, 180 and 270 each, so x1, x2 and x3 fall at 280, 550 and 820 from
            // the left.
            int labelW = (int)(b.Width * 0.28), changeW = (int)(b.Width * 0.18);
            int col = (b.Width - labelW - changeW) / 2;
            int x1 = b.Left + labelW, x2 = x1 + col, x3 = x2 + col;

            Ui.TextFit(g, headA, T.SmallBold, Palette.Muted, x1, y + T.S(6), col - T.S(8));
            Ui.TextFit(g, headB, T.SmallBold, Palette.Muted, x2, y + T.S(6), col - T.S(8));
            Ui.TextFit(g, "Change", T.SmallBold, Palette.Muted, x3, y + T.S(6), changeW);
            y += rowH;

            using (Pen line = new Pen(Palette.Track, 1f))
            {
                foreach (CompareLine row in rows)
                {
                    // Each row gets a separator line drawn above it.
                    g.DrawLine(line, b.Left, y, b.Right, y);
                    int ty = y + T.S(6);
                    Ui.TextFit(g, row.Label, T.Body, Palette.Muted, b.Left, ty, labelW - T.S(8));
                    // Only the exact text "not reported" is drawn faint.
                    Ui.TextFit(g, row.Before ?? "", T.BodyBold,
                        row.Before == "not reported" ? Palette.Faint : Palette.Text, x1, ty, col - T.S(8));
                    Ui.TextFit(g, row.After ?? "", T.BodyBold,
                        row.After == "not reported" ? Palette.Faint : Palette.Text, x2, ty, col - T.S(8));
                    // A blank change leaves that cell empty, and a neutral tone is drawn muted.
                    if (!string.IsNullOrEmpty(row.Change))
                        Ui.TextFit(g, row.Change, T.BodyBold,
                            row.Tone == Tone.Neutral ? Palette.Muted : Palette.Ink(row.Tone), x3, ty, changeW);
                    y += rowH;
                }
            }
        }
    }

    /// <summary>
    /// One row of a bars card: a label, its value as text, and a size the bar is scaled by.
    /// </summary>
    sealed class Bar
    {
        public string Label { get; private set; }
        public string Value { get; private set; }
        /// <summary>
        /// Only relative: BarsCard scales each bar against the largest Size in the card.
        /// </summary>
        public double Size { get; private set; }
        public Color Color { get; private set; }

        public Bar(string label, string value, double size, Color color)
        {
            Label = label; Value = value; Size = size; Color = color;
        }
    }

    sealed class BarsCard : CardBase
    {
        private readonly List<Bar> bars = new List<Bar>();
        private string headline, note;
        private Tone tone = Tone.Neutral;

        public BarsCard(Theme t, string title) : base(t) { Title = title; Span = 5; }

        public void Set(string newHeadline, Tone newTone, IEnumerable<Bar> list, string newNote)
        {
            headline = newHeadline; tone = newTone; note = newNote;
            bars.Clear();
            if (list != null) bars.AddRange(list);
            Invalidate();
        }

        /// <summary>
        /// Room for one line of text, a gap, the bar and the spacing below it.
        /// </summary>
        private int RowH { get { return Ui.Measure("Ag", T.Body).Height + T.S(6) + T.S(14) + T.S(14); } }

        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(T.S(120), width - Pad * 2);
            return Pad + TitleHeight + Ui.WrappedHeight(headline, T.AppTitle, inner) + T.S(14)
                 + bars.Count * RowH + Ui.WrappedHeight(note, T.Small, inner) + Pad;
        }

        protected override void PaintContent(Graphics g)
        {
            int inner = Math.Max(T.S(120), Width - Pad * 2);
            int y = Pad + TitleHeight;
            int hh = Ui.WrappedHeight(headline, T.AppTitle, inner);
            Ui.Wrapped(g, headline, T.AppTitle, tone == Tone.Neutral ? Palette.Text : Palette.Ink(tone),
                new Rectangle(Pad, y, inner, hh));
            y += hh + T.S(14);

            // Every bar is drawn as a fraction of the largest size. Sizes 40 and 20 give 1 and
            // 0.5. The 0.001 floor keeps all-zero sizes from dividing by zero.
            double max = bars.Count == 0 ? 1 : Math.Max(0.001, bars.Max(b => b.Size));
            foreach (Bar bar in bars)
            {
                Size vs = Ui.Measure(bar.Value, T.BodyBold);
                // The label is narrowed by the value's width plus 10, so it stops short of the
                // right-aligned value.
                Ui.TextFit(g, bar.Label, T.Body, Palette.Muted, Pad, y, inner - vs.Width - T.S(10));
                Ui.TextAt(g, bar.Value, T.BodyBold, Palette.Text, Width - Pad - vs.Width, y);
                Ui.Bar(g, new RectangleF(Pad, y + Ui.Measure("Ag", T.Body).Height + T.F(6), inner, T.F(12)),
                    bar.Size / max, bar.Color, Palette.Track);
                y += RowH;
            }

            Ui.Wrapped(g, note, T.Small, Palette.Muted,
                new Rectangle(Pad, y, inner, Ui.WrappedHeight(note, T.Small, inner)));
        }
    }
}
