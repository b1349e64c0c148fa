/*
 * Shows Back and Next buttons that raise Go with -1 or +1. Set(stage) hides whichever button would
 * step past either end of StageCard.Titles and labels each visible one with the title of the page
 * it leads to. LayoutChildren pins Back to the left edge and Next to the right edge.
 */
using System;
using LanmeLio.Kit;

namespace LanmeLio.Replace
{
    /// <summary>
    /// Back and Next. Each button names the page it leads to.
    /// </summary>
    sealed class NavCard : CardBase
    {
        private readonly FlatButton back, next;
        public event Action<int> Go;   // -1 back, +1 forward

        public NavCard(Theme t) : base(t)
        {
            // The page colour for both fill and edge lets the buttons appear to sit on the page
            // itself.
            Surface = Edge = Palette.Page;
            back = new FlatButton(t, "Back", ButtonKind.Secondary, null);
            next = new FlatButton(t, "Next", ButtonKind.Primary, null);
            back.Click += delegate { if (Go != null) Go(-1); };
            next.Click += delegate { if (Go != null) Go(1); };
            AddButton(back);
            AddButton(next);
        }

        public void Set(int stage)
        {
            // Back is hidden on the first stage and Next on the last.
            back.Visible = stage > 0;
            next.Visible = stage < StageCard.Titles.Length - 1;
            // Say where each one leads rather than showing the bare word.
            if (stage > 0) back.SetText("Back: " + StageCard.Titles[stage - 1]);
            if (stage < StageCard.Titles.Length - 1) next.SetText("Next: " + StageCard.Titles[stage + 1]);
            // New text can change the buttons' widths, so Next's position, taken from its width,
            // is worked out again.
            LayoutChildren();
        }

        public override int MeasureHeight(int width) { return next.PreferredButtonSize().Height + T.S(4); }

        protected override void LayoutChildren()
        {
            // back and next are assigned in the constructor body, after the base constructor has
            // run, so until then they are null.
            if (back == null || next == null) return;
            back.SetTheme(T); next.SetTheme(T);
            back.Location = new System.Drawing.Point(0, T.S(2));
            next.Location = new System.Drawing.Point(Width - next.Width, T.S(2));
        }

        protected override void PaintContent(System.Drawing.Graphics g) { }
    }
}
