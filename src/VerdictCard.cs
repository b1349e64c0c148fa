using System;
using System.Drawing;
using System.Windows.Forms;
using LanmeLio.Kit;

// The verdict: a large status icon coloured by severity, the heading and summary, and the
// position on a three-step scale.
namespace LanmeLio.Replace {
    internal sealed class VerdictCard : CardBase {
        static readonly string[] Steps = { "No need yet", "Plan it", "Replace now" };

        string heading, summary, note;
        /// <summary>
        /// When it has a value, it replaces the tone worked out from the level and hides the scale.
        /// </summary>
        Tone? plain;
        NeedLevel level = NeedLevel.Unknown;

        public VerdictCard(Theme t) : base(t) {
            Title = "Does it need replacing?";
            Span = 9;
        }

        // A verdict on the need level. It clears a plain message set before, so the tone comes
        // from the level and the three-step scale is measured and drawn along with it.
        public void Set(NeedLevel newLevel, string newHeading, string newSummary, string newNote) {
            plain = null;
            level = newLevel; heading = newHeading; summary = newSummary; note = newNote;
            Invalidate();
        }

        // A message without a need level: the caller picks the tone and the scale is left out.
        public void SetPlain(Tone newTone, string newHeading, string newSummary, string newNote) {
            // Goes through Set so that fields, layout and repaint stay on one path. The tone is
            // set after it, because Set clears it.
            Set(NeedLevel.Unknown, newHeading, newSummary, newNote);
            plain = newTone;
        }

        Tone ToneOf {
            get {
                if (plain.HasValue) return plain.Value;
                switch (level) {
                    case NeedLevel.Now: return Tone.Bad;
                    case NeedLevel.Plan: return Tone.Warn;
                    case NeedLevel.None: return Tone.Good;
                    default: return Tone.Info;
                }
            }
        }

        /// <summary>
        /// Must match the drawing below: 18 down to the bar, 16 from the bar down to the labels,
        /// then one line of small text.
        /// </summary>
        int ScaleHeight { get { return plain.HasValue ? 0 : T.S(18) + T.S(16) + Ui.Measure("Ag", T.Small).Height; } }

        public override int MeasureHeight(int width) {
            int inner = Math.Max(T.S(80), width - Pad * 2);
            // The heading row is at least 48 high so the 44-pixel icon fits beside it.
            int h = Pad + TitleHeight + Math.Max(T.S(48), Ui.Measure("Ag", T.Big).Height) + T.S(12)
                  + Ui.WrappedHeight(summary, T.Body, inner) + ScaleHeight;
            if (!string.IsNullOrEmpty(note)) h += T.S(14) + Ui.WrappedHeight(note, T.Small, inner);
            return h + Pad;
        }

        protected override void PaintContent(Graphics g) {
            int inner = Math.Max(T.S(80), Width - Pad * 2);
            int y = Pad + TitleHeight;
            Tone tone = ToneOf;

            int icon = T.S(44);
            int block = Math.Max(T.S(48), Ui.Measure("Ag", T.Big).Height);
            Ui.StatusIcon(g, tone, new RectangleF(Pad, y + (block - icon) / 2f, icon, icon));

            int x = Pad + icon + T.S(14);
            // The heading falls back to the smaller title font when it does not fit beside the
            // icon at the large size.
            Font big = Ui.Measure(heading ?? "", T.Big).Width <= Width - x - Pad ? T.Big : T.AppTitle;
            Ui.TextFit(g, heading ?? "", big, Palette.Ink(tone), x, y + (block - Ui.Measure("Ag", big).Height) / 2, Width - x - Pad);
            y += block + T.S(12);

            int summaryHeight = Ui.WrappedHeight(summary, T.Body, inner);
            Ui.Wrapped(g, summary, T.Body, Palette.Text, new Rectangle(Pad, y, inner, summaryHeight));
            y += summaryHeight;

            if (!plain.HasValue) {
                // The position on the scale: the current step is filled in its colour and
                // its label is bold.
                int gap = T.S(6);
                // Three cells and two gaps fill the inner width. Example: inner 600, gap 6 gives
                // (600 - 12) / 3 = 196 per cell.
                int cell = (inner - gap * 2) / 3;
                int top = y + T.S(18);
                for (int i = 0; i < 3; i++) {
                    // The first step uses the info colour, even though a None level gives the card
                    // a Good tone.
                    Tone t = new[] { Tone.Info, Tone.Warn, Tone.Bad }[i];
                    // Relies on the numeric value of the level matching the step order. Any value
                    // outside 0 to 2 highlights no step.
                    bool here = i == (int)level;
                    RectangleF r = new RectangleF(Pad + i * (cell + gap), top, cell, T.F(10));
                    Ui.Fill(g, here ? Palette.Of(t) : Palette.Track, r, r.Height / 2);
                    Ui.TextFit(g, Steps[i], here ? T.SmallBold : T.Small, here ? Palette.Ink(t) : Palette.Muted,
                               (int)r.X, top + T.S(16), cell);
                }
                y += ScaleHeight;
            }

            if (!string.IsNullOrEmpty(note)) {
                y += T.S(14);
                Ui.Wrapped(g, note, T.Small, Palette.Muted, new Rectangle(Pad, y, inner, Ui.WrappedHeight(note, T.Small, inner)));
            }
        }
    }
}
