/*
 * Draws a red warning card with an icon, a heading, the reported text and an optional live line,
 * then "Do this now" and "Never do this" lists, a red emergency banner and a copy button at the
 * bottom. MeasureHeight and PaintContent walk the same vertical sequence through the shared height
 * helpers, so any change to a spacing or width in one must be made in the other. Set stores the
 * two texts and repaints only when one of them changed. Clicking the button raises CopyClicked.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Replace
{
    /// <summary>Warning card for a possibly swollen battery. Not tickable.</summary>
    internal sealed class SafetyCard : CardBase
    {
        /// <summary>
        /// Measured in HeadHeight and painted in PaintContent with the same font and width, so the
        /// measured and painted head agree.
        /// </summary>
        const string Heading = "Possible swollen battery: stop using this laptop";
        readonly FlatButton copy;

        /// <summary>
        /// Both are null until Set is called, and a null or empty live skips the extra head line in
        /// both measuring and painting.
        /// </summary>
        string reported, live;

        public SafetyCard(Theme t) : base(t)
        {
            Surface = Palette.RedSoft;
            Edge = Palette.Red;
            Accent = Palette.Red;

            copy = new FlatButton(t, "Copy these steps", ButtonKind.Secondary, Glyphs.Copy);
            // The event is null-checked, so a click with no subscriber does nothing.
            copy.Click += delegate { if (CopyClicked != null) CopyClicked(); };
            AddButton(copy);
        }

        public event Action CopyClicked;

        public void Set(string newReported, string newLive)
        {
            // String == compares contents, so repeating the same texts causes no repaint.
            if (reported == newReported && live == newLive) { return; }
            reported = newReported;
            live = newLive;
            Invalidate();
        }

        /// <summary>
        /// Both BodyHeight and PaintContent call this with the card width, so the measured and
        /// painted list layouts always pick the same arrangement.
        /// </summary>
        bool TwoCols(int width) { return width >= T.S(820); }
        int Inset { get { return Pad + T.S(10); } }

        /// <summary>
        /// The head text column starts to the right of the 48-wide icon plus a 14 gap.
        /// </summary>
        int HeadLeft { get { return Inset + T.S(48) + T.S(14); } }

        int HeadHeight(int width)
        {
            int w = width - HeadLeft - Pad;
            int h = Ui.WrappedHeight(Heading, T.AppTitle, w) + T.S(4)
                  + Ui.WrappedHeight(reported, T.Body, w);
            if (!string.IsNullOrEmpty(live)) { h += T.S(4) + Ui.WrappedHeight(live, T.BodyBold, w); }
            // The head is never shorter than the icon, even when the texts are short.
            return Math.Max(T.S(48), h);
        }

        int ListHeight(string[] items, int w)
        {
            // Mirrors PaintList: one title line measured from "Ag" plus 8, then each item at least
            // 20 tall plus 8, with 28 kept for the marker column.
            int h = Ui.Measure("Ag", T.BodyBold).Height + T.S(8);
            foreach (string s in items) { h += Math.Max(T.S(20), Ui.WrappedHeight(s, T.Body, w - T.S(28))) + T.S(8); }
            return h;
        }

        int BodyHeight(int width)
        {
            int w = width - Inset - Pad;
            if (TwoCols(width))
            {
                // A 28 gutter is taken out and the rest halved, with integer division dropping an
                // odd pixel: if T.S(28) gives 28 and w is 900, each column is 436.
                int cw = (w - T.S(28)) / 2;
                return Math.Max(ListHeight(Guidance.SwollenDo, cw), ListHeight(Guidance.SwollenDont, cw));
            }
            return ListHeight(Guidance.SwollenDo, w) + T.S(10) + ListHeight(Guidance.SwollenDont, w);
        }

        int EmergencyHeight(int width)
        {
            // The same sentence is painted in PaintContent, and the two must stay identical: 24 of
            // width leaves 12 each side, and 20 adds 10 above and 10 below.
            return Ui.WrappedHeight("Smoke, hissing, popping, a sudden bulge or a battery too hot to touch: move everyone away, don't touch it and call the emergency services.",
                                    T.BodyBold, width - Inset - Pad - T.S(24)) + T.S(20);
        }

        public override int MeasureHeight(int width)
        {
            // Same order as PaintContent: Pad, head, 16, lists, 6, banner, 12, then the button and
            // Pad that LayoutChildren reserves at the bottom.
            return Pad + HeadHeight(width) + T.S(16) + BodyHeight(width) + T.S(6)
                 + EmergencyHeight(width) + T.S(12) + copy.Height + Pad;
        }

        protected override void LayoutChildren()
        {
            // copy is assigned only in the constructor after base(t), so a layout pass before that
            // point has no button to place.
            if (copy == null) { return; }
            copy.SetTheme(T);
            // Pins the button to the bottom-left, which is why MeasureHeight ends with copy.Height
            // + Pad.
            copy.Location = new Point(Inset, Height - Pad - copy.Height);
        }

        protected override void PaintContent(Graphics g)
        {
            Color red = Palette.Ink(Tone.Bad);
            int y = Pad;
            int w = Width - HeadLeft - Pad;

            Ui.StatusIcon(g, Tone.Bad, new RectangleF(Inset, y, T.F(48), T.F(48)));
            int hh = Ui.WrappedHeight(Heading, T.AppTitle, w);
            Ui.Wrapped(g, Heading, T.AppTitle, red, new Rectangle(HeadLeft, y, w, hh));
            int by = y + hh + T.S(4);
            int bh = Ui.WrappedHeight(reported, T.Body, w);
            Ui.Wrapped(g, reported, T.Body, Palette.Text, new Rectangle(HeadLeft, by, w, bh));
            if (!string.IsNullOrEmpty(live))
            {
                by += bh + T.S(4);
                Ui.Wrapped(g, live, T.BodyBold, red, new Rectangle(HeadLeft, by, w, Ui.WrappedHeight(live, T.BodyBold, w)));
            }

            // Advances by HeadHeight rather than the painted heights, so the lists start where
            // MeasureHeight expects, below the icon when the texts are short.
            y += HeadHeight(Width) + T.S(16);
            int cw = Width - Inset - Pad;

            if (TwoCols(Width))
            {
                int half = (cw - T.S(28)) / 2;
                PaintList(g, "Do this now", Guidance.SwollenDo, true, Inset, y, half);
                PaintList(g, "Never do this", Guidance.SwollenDont, false, Inset + half + T.S(28), y, half);
            }
            else
            {
                PaintList(g, "Do this now", Guidance.SwollenDo, true, Inset, y, cw);
                // Stacked: the second list is offset by the first list's height plus 10, the same
                // sum BodyHeight uses.
                PaintList(g, "Never do this", Guidance.SwollenDont, false, Inset,
                          y + ListHeight(Guidance.SwollenDo, cw) + T.S(10), cw);
            }

            y += BodyHeight(Width) + T.S(6);
            int eh = EmergencyHeight(Width);
            Ui.Fill(g, Palette.Red, new RectangleF(Inset, y, cw, eh), T.F(8));
            Ui.Wrapped(g, "Smoke, hissing, popping, a sudden bulge or a battery too hot to touch: move everyone away, don't touch it and call the emergency services.",
                       T.BodyBold, Color.White, new Rectangle(Inset + T.S(12), y + T.S(10), cw - T.S(24), eh - T.S(20)));
        }

        /// <summary>
        /// Numbered lists draw a red dot with a white 1-based index, and the others draw a red
        /// cross. Each row advances by max(20, text height) + 8, matching ListHeight.
        /// </summary>
        void PaintList(Graphics g, string title, string[] items, bool numbers, int x, int y, int w)
        {
            Ui.TextFit(g, title, T.BodyBold, Palette.Ink(Tone.Bad), x, y, w);
            y += Ui.Measure("Ag", T.BodyBold).Height + T.S(8);
            for (int i = 0; i < items.Length; i++)
            {
                int th = Ui.WrappedHeight(items[i], T.Body, w - T.S(28));
                RectangleF box = new RectangleF(x, y - T.F(1), T.F(19), T.F(19));
                if (numbers)
                {
                    Ui.Dot(g, Palette.Red, box.X + box.Width / 2, box.Y + box.Height / 2, box.Width / 2);
                    string n = (i + 1).ToString();
                    Size s = Ui.Measure(n, T.SmallBold);
                    // The + 0.5f rounds the centred x to the nearest pixel instead of truncating
                    // it.
                    Ui.TextAt(g, n, T.SmallBold, Color.White, (int)(box.X + (box.Width - s.Width) / 2 + 0.5f), (int)(box.Y + (box.Height - s.Height) / 2));
                }
                else
                {
                    using (Pen p = new Pen(Palette.Red, T.F(2.0)))
                    {
                        p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                        // Inset of the cross ends from each corner of the 19-wide marker box.
                        float m = T.F(5.5);
                        g.DrawLine(p, box.X + m, box.Y + m, box.Right - m, box.Bottom - m);
                        g.DrawLine(p, box.Right - m, box.Y + m, box.X + m, box.Bottom - m);
                    }
                }
                Ui.Wrapped(g, items[i], T.Body, Palette.Text, new Rectangle(x + T.S(28), y, w - T.S(28), th));
                y += Math.Max(T.S(20), th) + T.S(8);
            }
        }
    }
}
