/*
 * Shows the six stages as pills inside a card. StageCard builds one StageTab per entry in Titles
 * and turns each tab's Click into Picked with that tab's index. The owner drives each pill's look
 * through SetStage, which passes the current flag, note and tone to StageTab.Set. The layout uses
 * six columns at a width of at least S(1040) and three below it, with MeasureHeight and
 * LayoutChildren using the same Columns rule. Each tab paints itself: a tint when current or
 * hovered, a status icon for Good or Bad or else its stage number, then its title and an optional
 * note.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LanmeLio.Kit;

// The strip across the top of the tool: where the ticket stands against the job.
//
// Six pills in the order the job is done. The current one sits tinted and outlined, and each
// pill can carry a note and a tone of its own. On a narrow window the pills move into rows.
namespace LanmeLio.Replace {
    // Pressing a pill (or Enter / Space on it) raises a click, which the strip passes on
    // as the index of the stage that was picked.
    internal sealed class StageTab : Control {
        /// <summary>
        /// SetTheme replaces this theme; the card calls it on every layout.
        /// </summary>
        Theme theme;
        bool hover;

        public StageTab(Theme t, int index, string title) {
            // StandardClick lets the control raise Click from the mouse. The keys below reuse the
            // same OnClick, so both paths reach the card's handler.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick |
                     ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // A tab changes what the whole tool shows, so a quick second click counts as a
            // click of its own rather than as a double click.
            SetStyle(ControlStyles.StandardDoubleClick, false);
            theme = t; Index = index; Text = title;
            Cursor = Cursors.Hand; TabStop = true; BackColor = Palette.Card;
            AccessibleRole = AccessibleRole.PageTab;
            AccessibleName = title;
        }

        /// <summary>
        /// This is the zero-based stage position; it is drawn as Index + 1.
        /// </summary>
        public int Index { get; private set; }
        public bool Current { get; private set; }
        public string Note { get; private set; }
        public Tone Tone { get; private set; }

        public void Set(bool current, string note, Tone tone) {
            // When nothing has changed, this returns early and skips the repaint.
            if (Current == current && Note == note && Tone == tone) return;
            Current = current; Note = note; Tone = tone;
            AccessibleDescription = note;
            Invalidate();
        }

        public void SetTheme(Theme t) { theme = t; Invalidate(); }

        /// <summary>
        /// This fixed height is what the card uses to size its rows.
        /// </summary>
        public static int HeightFor(Theme t) { return t.S(58); }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override bool IsInputKey(Keys keyData) {
            // Return and Space are claimed here so that they reach OnKeyDown.
            return keyData == Keys.Return || keyData == Keys.Space || base.IsInputKey(keyData);
        }
        protected override void OnKeyDown(KeyEventArgs e) {
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) { e.Handled = true; OnClick(EventArgs.Empty); }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; Theme t = theme;
            g.Clear(BackColor);
            Ui.Smooth(g);
            RectangleF bounds = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            // The current pill is tinted and outlined; the hover tint only shows on pills that are
            // not current.
            if (Current) {
                Ui.Fill(g, Palette.IndigoSoft, bounds, t.F(10));
                Ui.Stroke(g, Palette.Indigo, Math.Max(1f, t.F(1.4)), bounds, t.F(10));
            } else if (hover) {
                Ui.Fill(g, Palette.Hover, bounds, t.F(10));
            }

            float dot = t.F(28);
            RectangleF circle = new RectangleF(t.F(10), (Height - dot) / 2f, dot, dot);
            // Good and Bad show a status icon in place of the stage number. Warn shows the number
            // on amber; any other tone shows it in indigo or grey, depending on Current.
            if (Tone == Tone.Good || Tone == Tone.Bad) {
                Ui.StatusIcon(g, Tone, circle);
            } else {
                Color fill = Tone == Tone.Warn ? Palette.AmberSoft : (Current ? Palette.Indigo : Palette.GreySoft);
                Color inside = Tone == Tone.Warn ? Palette.Ink(Tone.Warn) : (Current ? Color.White : Palette.Muted);
                Ui.Dot(g, fill, circle.X + dot / 2, circle.Y + dot / 2, dot / 2);
                string number = (Index + 1).ToString();
                Size ns = Ui.Measure(number, t.BodyBold);
                Ui.TextAt(g, number, t.BodyBold, inside, (int)(circle.X + (dot - ns.Width) / 2 + 0.5f),
                          (int)(circle.Y + (dot - ns.Height) / 2));
            }

            int left = (int)circle.Right + t.S(9);
            int width = Width - left - t.S(6);
            Size head = Ui.Measure("Ag", t.BodyBold);
            Size sub = Ui.Measure("Ag", t.Small);
            bool hasNote = !string.IsNullOrEmpty(Note);
            // The title and note are centred as one block. Without a note, the title alone is
            // centred.
            int block = head.Height + (hasNote ? sub.Height + t.S(1) : 0);
            int top = (Height - block) / 2;
            Ui.TextFit(g, Text, t.BodyBold, Current ? Palette.Ink(Tone.Info) : Palette.Text, left, top, width);
            // The note takes the tone's ink colour only for Bad and Warn; for other tones it is
            // muted.
            if (hasNote) Ui.TextFit(g, Note, t.Small, (Tone == Tone.Bad || Tone == Tone.Warn) ? Palette.Ink(Tone) : Palette.Muted,
                                    left, top + head.Height + t.S(1), width);

            if (Focused && ShowFocusCues) {
                // Dotted focus ring just inside the pill.
                using (Pen ring = new Pen(Palette.Indigo, 1f))
                using (System.Drawing.Drawing2D.GraphicsPath p = Ui.Rounded(RectangleF.Inflate(bounds, -t.F(3), -t.F(3)), t.F(8))) {
                    // A dotted ring three units inside the outline keeps focus visible even on the
                    // current pill's solid border.
                    ring.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                    g.DrawPath(ring, p);
                }
            }
        }
    }

    internal sealed class StageCard : CardBase {
        /// <summary>
        /// This list sets the count and order of tabs, and each tab's index is its position here.
        /// </summary>
        public static readonly string[] Titles = {
            "Your battery", "Swelling check", "Before you order", "Prepare", "Swap", "After" };

        readonly List<StageTab> tabs = new List<StageTab>();

        public StageCard(Theme t) : base(t) {
            for (int i = 0; i < Titles.Length; i++) {
                StageTab tab = new StageTab(t, i, Titles[i]);
                // A for-loop variable is shared by all iterations, so the index is copied first.
                // Otherwise every handler would report the final value.
                int index = i;
                tab.Click += delegate { if (Picked != null) Picked(index); };
                Controls.Add(tab);
                tabs.Add(tab);
            }
        }

        public event Action<int> Picked;

        /// <summary>
        /// The index must be 0 to 5; anything else fails on the list.
        /// </summary>
        public void SetStage(int index, bool current, string note, Tone tone) { tabs[index].Set(current, note, tone); }

        int Columns(int width) { return width >= T.S(1040) ? 6 : 3; }

        public override int MeasureHeight(int width) {
            int cols = Columns(width);
            // Integer division works because six tabs fill either three or six columns exactly. At
            // a scale where S returns its argument, three columns give 2 rows and a height of 20 +
            // 116 + 6 = 142.
            int rows = tabs.Count / cols;
            return T.S(10) * 2 + rows * StageTab.HeightFor(T) + (rows - 1) * T.S(6);
        }

        protected override void LayoutChildren() {
            if (tabs == null || tabs.Count == 0) return;
            int cols = Columns(Width);
            int gap = T.S(6), pad = T.S(10);
            int h = StageTab.HeightFor(T);
            int avail = Width - pad * 2;
            for (int i = 0; i < tabs.Count; i++) {
                int col = i % cols;
                int row = i / cols;
                // Edges come from (avail + gap) * col / cols, so rounding is spread evenly across
                // columns. With avail 294, gap 6 and three columns, the tabs span 10 to 104, 110
                // to 204 and 210 to 304.
                int left = pad + (avail + gap) * col / cols;
                int right = pad + (avail + gap) * (col + 1) / cols - gap;
                tabs[i].SetTheme(T);
                tabs[i].SetBounds(left, pad + row * (h + gap), Math.Max(10, right - left), h);
            }
        }

        /// <summary>
        /// The tabs paint themselves, so the card draws nothing of its own.
        /// </summary>
        protected override void PaintContent(Graphics g) { }
    }
}
