/*
 * Asks the user whether the battery is a removable or an internal pack through a two-option
 * Segments control next to a fixed explanation. A choice is mapped from its index to a SwapTrack
 * and raised as Picked, and Load sets the selection from a SwapTrack. On narrow widths the
 * explanation sits above the control, which is pinned to the bottom. On wide widths the control
 * sits on the right, centred vertically, and the text wraps in the remaining width.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Replace
{
    /// <summary>The one question Windows cannot answer. Nothing is detected and nothing is recommended.</summary>
    internal sealed class TrackCard : CardBase
    {
        const string Explanation = "Removable: the pack slides out after you move a latch on the bottom, without tools. Internal: you have to unscrew the bottom cover. Most laptops of the last ten years are internal. Windows can't tell, so pick it here.";
        readonly Segments choice;

        public TrackCard(Theme t) : base(t)
        {
            Title = "Which kind of battery is it?";
            choice = new Segments(t, "Kind of battery", new[] { "Removable pack", "Internal pack" },
                                  new[] { Tone.Info, Tone.Info });
            // Index 0 maps to Removable and any other index to Internal.
            choice.Chosen += delegate(int i) { if (Picked != null) { Picked(i == 0 ? SwapTrack.Removable : SwapTrack.Internal); } };
            Controls.Add(choice);
        }

        public event Action<SwapTrack> Picked;

        /// <summary>
        /// Any value other than Internal or Removable clears the selection with -1.
        /// </summary>
        public void Load(SwapTrack t) { choice.Selected = t == SwapTrack.Internal ? 1 : t == SwapTrack.Removable ? 0 : -1; }

        bool Stacked(int width) { return width < T.S(700); }
        /// <summary>
        /// When side by side, the control's preferred width plus a 24 gap comes off the text
        /// column, and TextWidth feeds both MeasureHeight and PaintContent.
        /// </summary>
        int TextWidth(int width) { return Stacked(width) ? width - Pad * 2 : width - Pad * 2 - choice.Preferred().Width - T.S(24); }

        public override int MeasureHeight(int width)
        {
            int th = Ui.WrappedHeight(Explanation, T.Body, TextWidth(width));
            Size sz = choice.Preferred();
            // Stacked adds the text, 12 and the control, while side by side takes whichever of the
            // two is taller.
            return Pad + TitleHeight - T.S(4) + (Stacked(width) ? th + T.S(12) + sz.Height : Math.Max(th, sz.Height)) + Pad;
        }

        protected override void LayoutChildren()
        {
            if (choice == null) { return; }
            choice.SetTheme(T);
            if (Stacked(Width)) { choice.Location = new Point(Pad, Height - Pad - choice.Height); }
            else { choice.Location = new Point(Width - Pad - choice.Width, (Height - choice.Height) / 2); }
        }

        protected override void PaintContent(Graphics g)
        {
            int tw = TextWidth(Width);
            Ui.Wrapped(g, Explanation, T.Body, Palette.Muted, new Rectangle(Pad, Pad + TitleHeight - T.S(4), tw, Ui.WrappedHeight(Explanation, T.Body, tw)));
        }
    }
}
