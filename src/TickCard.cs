/*
 * Builds a checklist card: TickCard keeps one TickRow per item and stacks the rows vertically. A
 * live row shows a status icon and cannot take focus or toggle. A tickable row flips item.Done in
 * place on a click, Space or Return. A row may also show a compact action button on its right.
 * Both row events are forwarded through TickCard's own Toggled and ActionClicked. The row's
 * MeasureHeight serves both the card's MeasureHeight and its LayoutChildren, so measured and
 * laid-out heights agree.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Replace
{
    /// <summary>One tickable checklist line: a step, or a live reading.</summary>
    internal sealed class TickRow : Control
    {
        Theme theme;
        TickItem item;
        FlatButton button;
        bool hover;

        public TickRow(Theme t)
        {
            // With StandardDoubleClick off, a quick second click is not turned into a
            // double-click, so rapid clicks keep reaching OnClick.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick
                   | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.StandardDoubleClick, false);
            theme = t;
            BackColor = Palette.Card;
        }

        public event Action<TickItem> Toggled;
        public event Action<TickItem> ActionClicked;

        public TickItem Item { get { return item; } }

        /// <summary>
        /// Called again whenever items are refreshed: it resets focusability, cursor and
        /// accessibility text, and last hides the bottom divider.
        /// </summary>
        public void Set(TickItem it, bool last)
        {
            item = it;
            Last = last;

            TabStop = !it.Live;
            Cursor = it.Live ? Cursors.Default : Cursors.Hand;
            AccessibleRole = it.Live ? AccessibleRole.StaticText : AccessibleRole.CheckButton;
            AccessibleName = it.Title + (it.Live ? ": " + it.Value : "");
            AccessibleDescription = (it.Live ? "" : it.Done ? "Ticked. " : "Not ticked. ") + it.Detail;

            // want is null when there is no ActionKey. An existing button is kept only when its
            // text already matches, otherwise it is removed and rebuilt.
            string want = string.IsNullOrEmpty(it.ActionKey) ? null : it.ActionText;
            if (button != null && button.Text != want)
            {
                CardBase.RemoveButton(button);
                button = null;
            }
            if (button == null && want != null)
            {
                button = new FlatButton(theme, want, ButtonKind.Secondary, null);
                button.Compact = true;
                button.Click += delegate { if (ActionClicked != null) { ActionClicked(item); } };
                Controls.Add(button);
            }
            PlaceButton();
            Invalidate();
        }

        bool Last { get; set; }

        public void SetTheme(Theme t) { theme = t; PlaceButton(); Invalidate(); }

        void PlaceButton()
        {
            if (button == null) { return; }
            button.SetTheme(theme);
            button.Compact = true;
            // Right-aligned in the row, 8 from the top, and TextWidth shrinks the text column to
            // leave room for it.
            button.Location = new Point(Width - button.Width, theme.S(8));
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); PlaceButton(); }

        int TextLeft { get { return theme.S(38); } }
        /// <summary>
        /// Takes the button's preferred width plus a 12 gap off the text column, but never goes
        /// below 90.
        /// </summary>
        int TextWidth(int width)
        {
            int r = width - TextLeft;
            if (button != null) { r -= button.PreferredButtonSize().Width + theme.S(12); }
            return Math.Max(theme.S(90), r);
        }

        /// <summary>
        /// For Number 3 and Title "Unplug" this gives "3. Unplug", and a number of 0 or less shows
        /// the bare title.
        /// </summary>
        string Head { get { return item.Number > 0 ? item.Number + ". " + item.Title : item.Title; } }

        /// <summary>
        /// The chip width plus a 10 gap, or 0 without a value. The heading wraps in what is left,
        /// with a floor of 80.
        /// </summary>
        int ValueWidth
        {
            get { return string.IsNullOrEmpty(item.Value) ? 0 : Ui.ChipWidth(theme, item.Value) + theme.S(10); }
        }

        /// <summary>
        /// The heading plus 2 plus the detail, at least 24 to fit the box, plus 19 of padding. A
        /// row with no item measures 0.
        /// </summary>
        public int MeasureHeight(int width)
        {
            if (item == null) { return 0; }
            int tw = TextWidth(width);
            int h = Ui.WrappedHeight(Head, theme.BodyBold, Math.Max(theme.S(80), tw - ValueWidth))
                  + theme.S(2) + Ui.WrappedHeight(item.Detail, theme.Small, tw);
            return Math.Max(h, theme.S(24)) + theme.S(19);
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // Live rows and empty rows ignore clicks. Done is flipped on the shared item itself,
            // so Toggled hands listeners the already changed item.
            if (item == null || item.Live) { return; }
            item.Done = !item.Done;
            AccessibleDescription = (item.Done ? "Ticked. " : "Not ticked. ") + item.Detail;
            Invalidate();
            if (Toggled != null) { Toggled(item); }
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Makes Space and Return arrive at OnKeyDown instead of being treated as dialog keys.
            return keyData == Keys.Space || keyData == Keys.Return || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Routes through OnClick, so the keyboard gets the same Live guard, toggle and Toggled
            // event as the mouse.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) { e.Handled = true; OnClick(EventArgs.Empty); }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme t = theme;
            g.Clear(BackColor);
            if (item == null) { return; }
            Ui.Smooth(g);

            int lift = t.S(9);
            if (item.Live)
            {
                Ui.StatusIcon(g, item.Tone, new RectangleF(t.F(1), lift + t.F(1), t.F(22), t.F(22)));
            }
            else
            {
                RectangleF box = new RectangleF(t.F(2) + 0.5f, lift + t.F(1) + 0.5f, t.F(20), t.F(20));
                bool warn = item.Safety && !item.Done;
                // Fill priority: green when done, then amber for an unticked safety step, then the
                // hover shade, then the card colour.
                Ui.Fill(g, item.Done ? Palette.Green : warn ? Palette.AmberSoft : hover ? Palette.Hover : Palette.Card, box, t.F(5));
                if (!item.Done)
                {
                    Ui.Stroke(g, warn ? Palette.Amber : hover ? Palette.Muted : Palette.Faint, Math.Max(1, t.F(1.4)), box, t.F(5));
                }
                else
                {
                    // Done boxes get a white tick mark drawn as a three-point line instead of an
                    // outline.
                    using (Pen p = new Pen(Color.White, t.F(2.2)))
                    {
                        p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
                        g.DrawLines(p, new PointF[]
                        {
                            new PointF(box.X + t.F(5), box.Y + t.F(10.5)),
                            new PointF(box.X + t.F(8.7), box.Y + t.F(14)),
                            new PointF(box.X + t.F(15), box.Y + t.F(6.5))
                        });
                    }
                }
                // Only tickable rows draw the dotted focus ring, since live rows are not tab
                // stops.
                if (Focused && ShowFocusCues)
                {
                    using (GraphicsPath ring = Ui.Rounded(RectangleF.Inflate(box, t.F(3), t.F(3)), t.F(7)))
                    using (Pen p = new Pen(Palette.Indigo, 1))
                    {
                        p.DashStyle = DashStyle.Dot;
                        g.DrawPath(p, ring);
                    }
                }
            }

            int tw = TextWidth(Width);
            int valueW = ValueWidth;
            int headW = Math.Max(t.S(80), tw - valueW);
            int headH = Ui.WrappedHeight(Head, t.BodyBold, headW);
            // Done tickable rows are muted and unticked safety steps use the warning ink. Live
            // rows are never muted.
            Color ink = !item.Live && item.Done ? Palette.Muted : item.Safety && !item.Done ? Palette.Ink(Tone.Warn) : Palette.Text;
            Ui.Wrapped(g, Head, t.BodyBold, ink, new Rectangle(TextLeft, lift + t.S(2), headW, headH));

            if (!string.IsNullOrEmpty(item.Value))
            {
                // The chip's left edge sits 10 past the heading's end, which lines it up with the
                // space ValueWidth reserved.
                Ui.Chip(g, t, item.Value, item.Tone, TextLeft + tw - valueW + t.S(10), lift - t.S(1));
            }

            int dh = Ui.WrappedHeight(item.Detail, t.Small, tw);
            Ui.Wrapped(g, item.Detail, t.Small, Palette.Muted, new Rectangle(TextLeft, lift + t.S(2) + headH + t.S(2), tw, dh));

            // The last row draws no divider.
            if (!Last) { using (Pen p = new Pen(Palette.Track, 1)) { g.DrawLine(p, TextLeft, Height - 1, Width, Height - 1); } }
        }
    }

    internal sealed class TickCard : CardBase
    {
        List<TickRow> rows = new List<TickRow>();
        string intro;

        public TickCard(Theme t, string title) : base(t) { Title = title; }

        public event Action<TickItem> Toggled;
        public event Action<TickItem> ActionClicked;
        public string Intro
        {
            get { return intro; }
            set { intro = value; Invalidate(); }
        }

        /// <summary>
        /// Extra rows are removed from the end and disposed, and missing rows are created with
        /// their events forwarded. The kept rows are reused with their subscriptions, and an empty
        /// list removes every row.
        /// </summary>
        public void SetItems(IList<TickItem> items)
        {
            while (rows.Count > items.Count)
            {
                TickRow r = rows[rows.Count - 1];
                rows.RemoveAt(rows.Count - 1);
                Controls.Remove(r);
                r.Dispose();
            }
            while (rows.Count < items.Count)
            {
                TickRow r = new TickRow(T);
                r.Toggled += delegate(TickItem i) { if (Toggled != null) { Toggled(i); } };
                r.ActionClicked += delegate(TickItem i) { if (ActionClicked != null) { ActionClicked(i); } };
                rows.Add(r);
                Controls.Add(r);
            }
            // Only the final item is marked last, so only that row drops its divider.
            for (int i = 0; i < items.Count; i++) { rows[i].Set(items[i], i == items.Count - 1); }
            LayoutChildren();
            Invalidate();
        }

        int IntroHeight(int inner)
        {
            return string.IsNullOrEmpty(intro) ? 0 : Ui.WrappedHeight(intro, T.Small, inner) + T.S(6);
        }

        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(T.S(120), width - Pad * 2);
            // Rows start 4 above the intro's end in LayoutChildren, so this total leaves Pad - 6
            // below the last row.
            return Pad + TitleHeight + IntroHeight(inner) + rows.Sum(r => r.MeasureHeight(inner)) + Pad - T.S(10);
        }

        protected override void LayoutChildren()
        {
            if (rows == null) { return; }
            int inner = Math.Max(T.S(120), Width - Pad * 2);
            int y = Pad + TitleHeight + IntroHeight(inner) - T.S(4);
            foreach (TickRow r in rows)
            {
                // Rows are re-themed on every layout pass before they are measured, so their sizes
                // follow the card's current theme.
                r.SetTheme(T);
                int h = r.MeasureHeight(inner);
                r.SetBounds(Pad, y, inner, h);
                y += h;
            }
        }

        protected override void PaintContent(Graphics g)
        {
            if (string.IsNullOrEmpty(intro)) { return; }
            int inner = Math.Max(T.S(120), Width - Pad * 2);
            // Painted 4 above Pad + TitleHeight, the same spot LayoutChildren starts from, and
            // IntroHeight's extra 6 separates it from the first row.
            Ui.Wrapped(g, intro, T.Small, Palette.Muted, new Rectangle(Pad, Pad + TitleHeight - T.S(4), inner, IntroHeight(inner)));
        }
    }
}
