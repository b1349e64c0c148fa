/*
 * Draws a row of labelled segments as one rounded pill and keeps one picked index, where -1 means
 * none. Mouse presses and the Left/Right keys go through Choose, which raises Chosen only when the
 * index actually changes. Setting Selected from code changes the picture and the accessible
 * description but raises nothing. Segment widths come from the theme's button font, so Preferred,
 * HitTest and OnPaint all walk the same SegWidth values to stay in step.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using LanmeLio.Kit;

// Yes / No / Not sure (and similar two-or-three way choices), as one joined pill with radio
// semantics. The picked segment is filled with its tone's colour (a good answer in the info
// colour); the segment under the mouse is highlighted. Keyboard: Tab to the pill, arrows to move.
namespace LanmeLio.Replace {
    internal sealed class Segments : Control {
        readonly string[] options;
        /// <summary>
        /// Holds one tone per option, by the same index, so it needs at least as many entries as
        /// options.
        /// </summary>
        readonly Tone[] tones;
        Theme theme;
        /// <summary>
        /// The value -1 means no segment is picked (for selected) or none is under the mouse (for
        /// hover).
        /// </summary>
        int selected = -1, hover = -1;
        public event Action<int> Chosen;

        public Segments(Theme t, string name, string[] options, Tone[] tones) {
            // Selectable lets the pill take focus, so it gets keyboard input. The double-buffer
            // styles stop flicker on each hover repaint.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            theme = t; this.options = options; this.tones = tones;
            Cursor = Cursors.Hand; TabStop = true; BackColor = Palette.Card;
            AccessibleRole = AccessibleRole.RadioButton;
            AccessibleName = name;
            Size = Preferred();
        }

        public int Selected {
            get { return selected; }
            set {
                if (selected == value) return;
                selected = value;
                // The value has to be -1 or a valid option index; a larger one fails on
                // options[value].
                AccessibleDescription = value >= 0 ? options[value] : "not answered";
                Invalidate();
            }
        }

        /// <summary>
        /// The size is re-measured because segment widths follow the theme's font and scale.
        /// </summary>
        public void SetTheme(Theme t) { theme = t; Size = Preferred(); Invalidate(); }

        /// <summary>
        /// A segment is its label's width plus S(24), and never less than S(46).
        /// </summary>
        int SegWidth(int i) { return Math.Max(theme.S(46), Ui.Measure(options[i], theme.Button).Width + theme.S(24)); }
        public Size Preferred() {
            int w = 0;
            for (int i = 0; i < options.Length; i++) w += SegWidth(i);
            return new Size(w, theme.S(32));
        }

        int HitTest(int x) {
            int acc = 0;
            // This walks the running total of widths. At a scale where S returns its argument,
            // widths of 46, 46 and 70 put x = 50 in segment 1. A negative x lands in segment 0,
            // and anything past the end lands in the last one.
            for (int i = 0; i < options.Length; i++) { acc += SegWidth(i); if (x < acc) return i; }
            return options.Length - 1;
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            int h = HitTest(e.X);
            if (h != hover) { hover = h; Invalidate(); }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e) { hover = -1; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnMouseDown(MouseEventArgs e) {
            // Taking focus on a press lets the arrow keys and the focus ring follow a mouse pick.
            Focus();
            if (e.Button == MouseButtons.Left) Choose(HitTest(e.X));
            base.OnMouseDown(e);
        }
        protected override bool IsInputKey(Keys keyData) {
            // Without this, Left and Right would move focus between controls instead of reaching
            // OnKeyDown.
            return keyData == Keys.Left || keyData == Keys.Right || base.IsInputKey(keyData);
        }
        protected override void OnKeyDown(KeyEventArgs e) {
            // From no selection (-1), either arrow picks segment 0. At either end the index is
            // clamped, and Choose then returns without raising Chosen.
            if (e.KeyCode == Keys.Right) { e.Handled = true; Choose(Math.Min(options.Length - 1, selected + 1)); }
            else if (e.KeyCode == Keys.Left) { e.Handled = true; Choose(Math.Max(0, selected - 1)); }
            base.OnKeyDown(e);
        }
        void Choose(int i) {
            if (i == selected) return;
            Selected = i;
            if (Chosen != null) Chosen(i);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Ui.Smooth(g);
            // Insetting by half a pixel puts the one-pixel outline on whole pixels.
            RectangleF bounds = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            float r = theme.F(8);
            Ui.Fill(g, Palette.Card, bounds, r);
            using (GraphicsPath clip = Ui.Rounded(bounds, r)) {
                int x = 0;
                for (int i = 0; i < options.Length; i++) {
                    int w = SegWidth(i);
                    GraphicsState gs = g.Save();
                    // Each fill is clipped to the rounded outline, so the end segments follow the
                    // corners. Restoring the state afterwards leaves labels and dividers
                    // unclipped.
                    g.SetClip(clip);
                    // The last segment takes all the remaining width, so any extra control width
                    // goes to it.
                    Rectangle cell = new Rectangle(x, 0, (i == options.Length - 1) ? Width - x : w, Height);
                    // A picked segment with the Good tone is filled in the Info colour.
                    if (i == selected) using (SolidBrush b = new SolidBrush(Palette.Of(tones[i] == Tone.Good ? Tone.Info : tones[i]))) g.FillRectangle(b, cell);
                    else if (i == hover) using (SolidBrush b = new SolidBrush(Palette.Hover)) g.FillRectangle(b, cell);
                    g.Restore(gs);

                    Size ls = Ui.Measure(options[i], theme.Button);
                    Ui.TextAt(g, options[i], theme.Button, i == selected ? Color.White : Palette.Text,
                              cell.X + (cell.Width - ls.Width) / 2, (Height - ls.Height) / 2);
                    x += w;
                    // No divider is drawn beside the picked segment, so its fill reads as one
                    // block.
                    if (i < options.Length - 1 && i != selected && i + 1 != selected)
                        using (Pen pen = new Pen(Palette.Border, 1f)) g.DrawLine(pen, x, 1, x, Height - 2);
                }
            }
            // A thicker indigo outline marks focus, and only when focus cues are shown.
            Ui.Stroke(g, Focused && ShowFocusCues ? Palette.Indigo : Palette.Border,
                      Focused && ShowFocusCues ? Math.Max(1.5f, theme.F(1.6)) : 1f, bounds, r);
        }
    }
}
