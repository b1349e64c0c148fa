/*
 * Shows one row per swelling question, each with a Yes / No / Not sure pill on the right and the
 * question text and hint wrapped on the left. Questions and pills are matched by position in
 * Swell.Questions: the constructor builds the pills in that order, and Load, layout and painting
 * index both lists with the same i. A pick on a pill is raised as Answered with the question's id.
 * Load only sets the pills' selection, so it never raises Answered. RowHeight is shared by
 * measuring, layout and painting, so all three agree on where each row starts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LanmeLio.Kit;

// The seven swelling questions, each answered Yes / No / Not sure.
namespace LanmeLio.Replace {
    internal sealed class QuestionCard : CardBase {
        public event Action<string, Answer> Answered;
        readonly List<Segments> choices = new List<Segments>();

        public QuestionCard(Theme t) : base(t) {
            Title = "Seven questions";
            foreach (SwellQuestion q in Swell.Questions) {
                Segments seg = new Segments(t, q.Text, new[] { "Yes", "No", "Not sure" },
                    new[] { Tone.Bad, Tone.Good, Tone.Warn });
                // The id is copied to a local in each pass, so each handler reports its own
                // question.
                string id = q.Id;
                seg.Chosen += delegate(int i) {
                    // Index 0 maps to Yes and 1 to No; anything else maps to NotSure.
                    if (Answered != null) Answered(id, i == 0 ? Answer.Yes : (i == 1 ? Answer.No : Answer.NotSure));
                };
                Controls.Add(seg); choices.Add(seg);
            }
        }

        public void Load(IDictionary<string, Answer> answers) {
            for (int i = 0; i < choices.Count; i++) {
                Answer a;
                // For a missing id, a keeps the type's default value, which then maps by the same
                // rules. Any value other than Yes, No or NotSure clears the pill to -1.
                answers.TryGetValue(Swell.Questions[i].Id, out a);
                choices[i].Selected = a == Answer.Yes ? 0 : (a == Answer.No ? 1 : (a == Answer.NotSure ? 2 : -1));
            }
        }

        /// <summary>
        /// This treats every pill as being as wide as the first one. That holds here because all of
        /// them share the same three labels and theme. The text column never gets narrower than
        /// S(120).
        /// </summary>
        int TextWidth(int width) { return Math.Max(T.S(120), width - Pad * 2 - (choices.Count == 0 ? 0 : choices[0].Preferred().Width) - T.S(20)); }
        int RowHeight(int i, int width) {
            int inner = TextWidth(width);
            int textH = Ui.WrappedHeight(Swell.Questions[i].Text, T.BodyBold, inner) + T.S(2) +
                        Ui.WrappedHeight(Swell.Questions[i].Hint, T.Small, inner);
            // Each row is at least the pill's S(32) height, plus S(20) of spacing. The separator
            // is drawn in the middle of that spacing. At a scale where S returns its argument, 40
            // pixels of text give a row of 60.
            return Math.Max(textH, T.S(32)) + T.S(20);
        }

        public override int MeasureHeight(int width) {
            int h = Pad + TitleHeight;
            for (int i = 0; i < choices.Count; i++) h += RowHeight(i, width);
            return h + Pad - T.S(14);
        }

        protected override void LayoutChildren() {
            if (choices == null) return;
            int y = Pad + TitleHeight;
            for (int i = 0; i < choices.Count; i++) {
                // SetTheme resizes the pill to Preferred first, so the Width used below is already
                // current.
                choices[i].SetTheme(T);
                int rowH = RowHeight(i, Width);
                // The pill is right-aligned and centred in the row minus its spacing. For a
                // 60-pixel row and a 32-pixel pill, that puts it at y + 4.
                choices[i].Location = new Point(Width - Pad - choices[i].Width, y + Math.Max(0, (rowH - T.S(20) - choices[i].Height) / 2));
                y += rowH;
            }
        }

        protected override void PaintContent(Graphics g) {
            int y = Pad + TitleHeight;
            int inner = TextWidth(Width);
            for (int i = 0; i < choices.Count; i++) {
                int rowH = RowHeight(i, Width);
                SwellQuestion q = Swell.Questions[i];
                int textH = Ui.WrappedHeight(q.Text, T.BodyBold, inner);
                int hintH = Ui.WrappedHeight(q.Hint, T.Small, inner);
                // The question and its hint are centred as one block in the same area the pill is
                // centred in.
                int textY = y + Math.Max(0, (rowH - T.S(20) - textH - T.S(2) - hintH) / 2);
                Ui.Wrapped(g, q.Text, T.BodyBold, Palette.Text, new Rectangle(Pad, textY, inner, textH));
                Ui.Wrapped(g, q.Hint, T.Small, Palette.Muted, new Rectangle(Pad, textY + textH + T.S(2), inner, hintH));
                y += rowH;
                // No line is drawn after the last row. It sits S(10) above the next row's top, in
                // the middle of the S(20) spacing.
                if (i < choices.Count - 1) using (Pen pen = new Pen(Palette.Track, 1f))
                    g.DrawLine(pen, Pad, y - T.S(10), Width - Pad, y - T.S(10));
            }
        }
    }
}
