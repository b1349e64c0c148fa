using System.Drawing;

namespace LanmeLio.Kit {
    /// <summary>
    /// The colours of the window. Text, Muted, Border, Red and RedSoft are the ones the printable
    /// plan's style sheet uses, so the page and the window read alike.
    /// </summary>
    internal static class Palette {
        public static readonly Color Card = Color.White;
        public static readonly Color Page = Color.FromArgb(243, 245, 249);
        public static readonly Color Text = Color.FromArgb(12, 18, 32);          // #0c1220
        public static readonly Color Muted = Color.FromArgb(91, 101, 121);       // #5b6579
        public static readonly Color Faint = Color.FromArgb(156, 164, 180);
        public static readonly Color Border = Color.FromArgb(227, 231, 239);     // #e3e7ef
        public static readonly Color Hover = Color.FromArgb(238, 241, 247);
        public static readonly Color Track = Color.FromArgb(232, 235, 242);
        public static readonly Color Indigo = Color.FromArgb(79, 70, 229);
        public static readonly Color IndigoSoft = Color.FromArgb(238, 240, 255);
        public static readonly Color Red = Color.FromArgb(229, 72, 77);          // #e5484d
        public static readonly Color RedSoft = Color.FromArgb(253, 236, 237);    // #fdeced
        public static readonly Color Amber = Color.FromArgb(245, 158, 11);
        public static readonly Color AmberSoft = Color.FromArgb(254, 243, 214);
        public static readonly Color Green = Color.FromArgb(22, 163, 74);
        public static readonly Color GreySoft = Color.FromArgb(234, 237, 243);

        /// <summary>The fill of a tone: a filled segment, a scale step, a status icon.</summary>
        public static Color Of(Tone t) {
            switch (t) {
                case Tone.Good: return Green;
                case Tone.Warn: return Amber;
                case Tone.Bad: return Red;
                case Tone.Info: return Indigo;
                default: return Faint;
            }
        }

        /// <summary>
        /// Text in a tone. The fills are too light to read as text on white, so each tone has a
        /// darker ink; the red one is the style sheet's alert colour.
        /// </summary>
        public static Color Ink(Tone t) {
            switch (t) {
                case Tone.Good: return Color.FromArgb(21, 128, 61);
                case Tone.Warn: return Color.FromArgb(180, 83, 9);
                case Tone.Bad: return Color.FromArgb(197, 48, 48);               // #c53030
                case Tone.Info: return Color.FromArgb(67, 56, 202);
                default: return Text;
            }
        }

        /// <summary>A pale background in a tone, for notices and chips.</summary>
        internal static Color Soft(Tone t) {
            switch (t) {
                case Tone.Good: return Color.FromArgb(226, 245, 233);
                case Tone.Warn: return AmberSoft;
                case Tone.Bad: return RedSoft;
                case Tone.Info: return IndigoSoft;
                default: return GreySoft;
            }
        }
    }
}
