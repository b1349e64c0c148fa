using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace LanmeLio.Kit {
    /// <summary>
    /// An app's mark: a white glyph on a rounded tile shaded from one colour to another.
    /// </summary>
    internal sealed class MarkStyle {
        public static readonly MarkStyle Analyzer = new MarkStyle(MarkGlyph.Bolt, Color.FromArgb(79, 70, 229), Color.FromArgb(14, 165, 233));

        /// <summary>The apps whose mark the kit knows, by app id.</summary>
        static readonly Dictionary<string, MarkStyle> Known = new Dictionary<string, MarkStyle>(StringComparer.OrdinalIgnoreCase) {
            { "analyzer", Analyzer }
        };

        readonly MarkGlyph glyph;
        readonly Color from, to;

        public MarkStyle(MarkGlyph glyph, Color from, Color to) {
            this.glyph = glyph; this.from = from; this.to = to;
        }

        /// <summary>The mark of a known app, and the Analyzer's for any other id.</summary>
        public static MarkStyle Parse(string appId) {
            MarkStyle m;
            return appId != null && Known.TryGetValue(appId, out m) ? m : Analyzer;
        }

        /// <summary>
        /// Draws the tile in r. Only the glyphs the apps use have a drawing; any other shows the
        /// tile alone.
        /// </summary>
        public void Draw(Graphics g, RectangleF r) {
            using (GraphicsPath tile = Ui.Rounded(r, r.Width * 0.24f))
            using (LinearGradientBrush b = new LinearGradientBrush(r, from, to, LinearGradientMode.ForwardDiagonal)) {
                g.FillPath(b, tile);
            }
            // Glyph coordinates are in a 24-unit square centred on the tile.
            float u = r.Width / 24f;
            Func<float, float, PointF> at = (x, y) => new PointF(r.X + x * u, r.Y + y * u);
            using (Pen p = new Pen(Color.White, 1.8f * u))
            using (SolidBrush white = new SolidBrush(Color.White)) {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
                switch (glyph) {
                    case MarkGlyph.Bolt:
                        g.FillPolygon(white, new[] { at(13.5f, 4), at(6.5f, 13.5f), at(11.5f, 13.5f), at(10.5f, 20), at(17.5f, 10.5f), at(12.5f, 10.5f) });
                        break;
                    case MarkGlyph.BatteryCheck:
                        // A battery lying on its side with its terminal to the right and a tick
                        // inside.
                        using (GraphicsPath body = Ui.Rounded(new RectangleF(at(4, 7.5f), new SizeF(14 * u, 9 * u)), 2 * u)) {
                            g.DrawPath(p, body);
                        }
                        g.FillRectangle(white, new RectangleF(at(18.6f, 10), new SizeF(2 * u, 4 * u)));
                        g.DrawLines(p, new[] { at(8, 12.2f), at(10.3f, 14.3f), at(14.2f, 9.8f) });
                        break;
                }
            }
        }
    }
}
