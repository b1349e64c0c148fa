using System;
using System.Drawing;

namespace LanmeLio.Kit {
    /// <summary>
    /// Sizes and fonts for one DPI. Every pixel value in the kit and the cards goes through S or F,
    /// so the whole window scales from the 96-DPI numbers written in the code.
    /// </summary>
    internal sealed class Theme {
        /// <summary>
        /// Looked up once: the installed families do not change while the program runs. Where
        /// Segoe UI is missing, as under Mono on Linux, the system sans stands in for it.
        /// </summary>
        static readonly FontFamily TextFamily = Installed("Segoe UI") ?? FontFamily.GenericSansSerif;
        /// <summary>
        /// Null where neither icon font is installed: the glyphs are then left out rather than
        /// drawn as empty boxes.
        /// </summary>
        static readonly FontFamily IconFamily = Installed("Segoe Fluent Icons") ?? Installed("Segoe MDL2 Assets");

        public Theme(int dpi) {
            Dpi = dpi;
            // Pixel units, not points, so the fonts follow this theme's DPI and not the one the
            // Graphics happens to report.
            Body = Make(14, FontStyle.Regular);
            BodyBold = Make(14, FontStyle.Bold);
            Small = Make(12.5, FontStyle.Regular);
            SmallBold = Make(12.5, FontStyle.Bold);
            Big = Make(26, FontStyle.Bold);
            AppTitle = Make(18, FontStyle.Bold);
            Button = Make(13.5, FontStyle.Regular);
            if (IconFamily != null) Icon = new Font(IconFamily, F(16), FontStyle.Regular, GraphicsUnit.Pixel);
        }

        public int Dpi { get; private set; }

        public Font Body { get; private set; }
        public Font BodyBold { get; private set; }
        public Font Small { get; private set; }
        public Font SmallBold { get; private set; }
        public Font Big { get; private set; }
        public Font AppTitle { get; private set; }
        public Font Button { get; private set; }
        /// <summary>The glyph font for the icons of Glyphs, or null when none is installed.</summary>
        public Font Icon { get; private set; }

        /// <summary>Scales whole pixels: S(10) is 15 at 144 DPI.</summary>
        public int S(int px) { return (int)Math.Round(px * Dpi / 96.0); }

        /// <summary>Scales pixels for drawing, where fractions keep thin lines and radii smooth.</summary>
        public float F(double px) { return (float)(px * Dpi / 96.0); }

        Font Make(double px, FontStyle style) { return new Font(TextFamily, F(px), style, GraphicsUnit.Pixel); }

        static FontFamily Installed(string name) {
            // The installed list is asked, because a font made from a missing name quietly
            // comes out in another family.
            foreach (FontFamily f in FontFamily.Families)
                if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) return f;
            return null;
        }
    }
}
