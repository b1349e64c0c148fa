using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

// The cards every app builds its pages from. Each one measures itself with the same numbers it
// paints and places its buttons with, so MeasureHeight, LayoutChildren and PaintContent agree.
namespace LanmeLio.Kit {
    /// <summary>A tinted line of text with a status icon and at most one action.</summary>
    internal sealed class NoticeCard : CardBase {
        readonly FlatButton button;
        Tone tone;
        string text;
        Action action;
        /// <summary>
        /// Kept apart from button.Visible, which reads false while the card is off the page and
        /// would then measure the card without its button.
        /// </summary>
        bool hasButton;

        public NoticeCard(Theme t) : base(t) {
            button = new FlatButton(t, "", ButtonKind.Secondary, null);
            button.Compact = true;
            button.Visible = false;
            // The handler reads the field, so the action of the latest Set runs.
            button.Click += delegate { if (action != null) action(); };
            AddButton(button);
        }

        public void Set(Tone newTone, string newText) { Set(newTone, newText, null, null); }

        /// <summary>A null actionText shows no button.</summary>
        public void Set(Tone newTone, string newText, string actionText, Action newAction) {
            tone = newTone; text = newText; action = newAction;
            Surface = Palette.Soft(tone);
            Accent = Palette.Of(tone);
            hasButton = actionText != null;
            button.Visible = hasButton;
            if (hasButton) button.SetText(actionText);
            LayoutChildren();
            Invalidate();
        }

        int VerticalPad { get { return T.S(14); } }
        int Icon { get { return T.S(22); } }
        int TextLeft { get { return Pad + Icon + T.S(12); } }

        /// <summary>
        /// The button sits right of the text while the text keeps 260 pixels, and goes under it
        /// otherwise.
        /// </summary>
        bool Below(int width) { return hasButton && width - TextLeft - Pad - button.Width - T.S(16) < T.S(260); }

        int TextWidth(int width) {
            int w = width - TextLeft - Pad;
            if (hasButton && !Below(width)) w -= button.Width + T.S(16);
            return Math.Max(T.S(80), w);
        }

        /// <summary>The row of icon, text and a button beside them, without the button below.</summary>
        int RowHeight(int width) {
            int h = Math.Max(Icon, Ui.WrappedHeight(text, T.Body, TextWidth(width)));
            return hasButton && !Below(width) ? Math.Max(h, button.Height) : h;
        }

        public override int MeasureHeight(int width) {
            int h = VerticalPad + RowHeight(width) + VerticalPad;
            return Below(width) ? h + button.Height + T.S(10) : h;
        }

        protected override void LayoutChildren() {
            if (button == null || !hasButton) return;
            button.SetTheme(T);
            button.Compact = true;
            int row = RowHeight(Width);
            if (Below(Width)) button.Location = new Point(TextLeft, VerticalPad + row + T.S(10));
            else button.Location = new Point(Width - Pad - button.Width, VerticalPad + (row - button.Height) / 2);
        }

        protected override void PaintContent(Graphics g) {
            int row = RowHeight(Width);
            int tw = TextWidth(Width);
            int th = Ui.WrappedHeight(text, T.Body, tw);
            int y = VerticalPad + (row - th) / 2;
            // The icon lines up with the first line of the text.
            int line = Ui.Measure("Ag", T.Body).Height;
            Ui.StatusIcon(g, tone, new RectangleF(Pad, y + (line - Icon) / 2f, Icon, Icon));
            Ui.Wrapped(g, text, T.Body, Palette.Text, new Rectangle(TextLeft, y, tw, th));
        }
    }

    /// <summary>A ring gauge with a big value inside it and a note under it.</summary>
    internal sealed class ScoreCard : CardBase {
        double? gauge;
        string big, small, note;
        Tone tone;

        public ScoreCard(Theme t, string title) : base(t) { Title = title; }

        /// <summary>A null gauge draws the empty ring.</summary>
        public void Set(double? newGauge, string newBig, string newSmall, Tone newTone, string newNote) {
            gauge = newGauge; big = newBig; small = newSmall; tone = newTone; note = newNote;
            Invalidate();
        }

        int Inner(int width) { return Math.Max(T.S(100), width - Pad * 2); }
        int Ring(int width) { return Math.Min(T.S(132), Inner(width)); }

        public override int MeasureHeight(int width) {
            int inner = Inner(width);
            return Pad + TitleHeight + Ring(width) + T.S(14) + Ui.WrappedHeight(note, T.Small, inner) + Pad;
        }

        protected override void PaintContent(Graphics g) {
            int inner = Inner(Width);
            int d = Ring(Width);
            float thick = T.F(12);
            // The pen is centred on the outline, so the circle is inset by half its width.
            RectangleF ring = new RectangleF((Width - d) / 2f + thick / 2, Pad + TitleHeight + thick / 2, d - thick, d - thick);
            using (Pen track = new Pen(Palette.Track, thick)) g.DrawEllipse(track, ring);
            if (gauge != null && gauge.Value > 0) {
                using (Pen value = new Pen(Palette.Of(tone), thick)) {
                    value.StartCap = LineCap.Round; value.EndCap = LineCap.Round;
                    // Starts at twelve o'clock and runs clockwise.
                    g.DrawArc(value, ring, -90, (float)(Math.Min(100, gauge.Value) * 3.6));
                }
            }

            Size bs = Ui.Measure(big, T.Big);
            Size ss = Ui.Measure(small, T.Small);
            int block = bs.Height + (string.IsNullOrEmpty(small) ? 0 : ss.Height);
            int top = Pad + TitleHeight + (d - block) / 2;
            Ui.TextAt(g, big, T.Big, tone == Tone.Neutral ? Palette.Text : Palette.Ink(tone), (Width - bs.Width) / 2, top);
            Ui.TextAt(g, small, T.Small, Palette.Muted, (Width - ss.Width) / 2, top + bs.Height);

            int y = Pad + TitleHeight + d + T.S(14);
            Ui.Wrapped(g, note, T.Small, Palette.Muted, new Rectangle(Pad, y, inner, Ui.WrappedHeight(note, T.Small, inner)));
        }
    }

    /// <summary>One line of an ItemsCard: a tone, a title, a detail and optionally a value and an action.</summary>
    internal sealed class Item {
        public Item(Tone tone, string title, string detail) { Tone = tone; Title = title; Detail = detail; }

        public Tone Tone { get; private set; }
        public string Title { get; private set; }
        public string Detail { get; private set; }
        /// <summary>A short value shown in a chip beside the title.</summary>
        public string Value { get; set; }
        /// <summary>An icon of Glyphs shown in place of the status icon where an icon font is installed.</summary>
        public string Glyph { get; set; }
        public string ActionText { get; private set; }
        public string ActionGlyph { get; private set; }
        public Action Action { get; private set; }

        /// <summary>Adds a button to the line and returns the item, so it can close an initializer.</summary>
        public Item WithAction(string text, string glyph, Action action) {
            ActionText = text; ActionGlyph = glyph; Action = action;
            return this;
        }
    }

    /// <summary>A list of items, each with its status icon, in the manner of a checklist.</summary>
    internal sealed class ItemsCard : CardBase {
        readonly List<Item> items = new List<Item>();
        /// <summary>One entry per item, null where the item has no action.</summary>
        readonly List<FlatButton> buttons = new List<FlatButton>();

        public ItemsCard(Theme t, string title) : base(t) { Title = title; }

        public void SetItems(IEnumerable<Item> list) {
            foreach (FlatButton b in buttons) {
                if (b != null) RemoveButton(b);
            }
            buttons.Clear();
            items.Clear();
            items.AddRange(list);
            foreach (Item it in items) {
                FlatButton b = null;
                if (it.ActionText != null) {
                    b = new FlatButton(T, it.ActionText, ButtonKind.Secondary, it.ActionGlyph);
                    b.Compact = true;
                    // A copy per item, so each button runs its own item's action.
                    Action run = it.Action;
                    b.Click += delegate { if (run != null) run(); };
                    AddButton(b);
                }
                buttons.Add(b);
            }
            LayoutChildren();
            Invalidate();
        }

        int Inner(int width) { return Math.Max(T.S(120), width - Pad * 2); }
        int TextLeft { get { return Pad + T.S(36); } }
        int Lift { get { return T.S(9); } }

        int TextWidth(int i, int width) {
            int w = Inner(width) - T.S(36);
            if (buttons[i] != null) w -= buttons[i].Width + T.S(12);
            return Math.Max(T.S(90), w);
        }

        int ValueWidth(Item it) { return string.IsNullOrEmpty(it.Value) ? 0 : Ui.ChipWidth(T, it.Value) + T.S(10); }

        int HeadWidth(int i, int width) { return Math.Max(T.S(80), TextWidth(i, width) - ValueWidth(items[i])); }

        /// <summary>The title and detail with the 2-pixel gap between them, as PaintContent draws them.</summary>
        int TextHeight(int i, int width) {
            return Ui.WrappedHeight(items[i].Title, T.BodyBold, HeadWidth(i, width)) + T.S(2)
                 + Ui.WrappedHeight(items[i].Detail, T.Small, TextWidth(i, width));
        }

        /// <summary>The 19 is the 9-pixel lift above the text and 10 below it.</summary>
        int RowHeight(int i, int width) {
            int h = Math.Max(TextHeight(i, width), T.S(24));
            if (buttons[i] != null) h = Math.Max(h, buttons[i].Height);
            return h + T.S(19);
        }

        /// <summary>Rows start 4 pixels into the title's gap, because each row has its own lift.</summary>
        int RowsTop { get { return Pad + TitleHeight - T.S(4); } }

        public override int MeasureHeight(int width) {
            int h = RowsTop;
            for (int i = 0; i < items.Count; i++) h += RowHeight(i, width);
            return h + Pad - T.S(10);
        }

        protected override void LayoutChildren() {
            if (buttons == null) return;
            int y = RowsTop;
            for (int i = 0; i < items.Count; i++) {
                FlatButton b = buttons[i];
                if (b != null) {
                    b.SetTheme(T);
                    b.Compact = true;
                    b.Location = new Point(Pad + Inner(Width) - b.Width, y + T.S(8));
                }
                y += RowHeight(i, Width);
            }
        }

        protected override void PaintContent(Graphics g) {
            int y = RowsTop;
            for (int i = 0; i < items.Count; i++) {
                Item it = items[i];
                int rowH = RowHeight(i, Width);
                int top = y + Lift;
                RectangleF icon = new RectangleF(Pad + T.F(1), top + T.F(1), T.F(22), T.F(22));
                if (it.Glyph != null && T.Icon != null) {
                    Ui.Dot(g, Palette.Soft(it.Tone), icon.X + icon.Width / 2, icon.Y + icon.Height / 2, icon.Width / 2 + T.F(2));
                    Ui.Glyph(g, T, it.Glyph, Palette.Ink(it.Tone), icon);
                } else {
                    Ui.StatusIcon(g, it.Tone, icon);
                }

                int tw = TextWidth(i, Width), hw = HeadWidth(i, Width);
                int hh = Ui.WrappedHeight(it.Title, T.BodyBold, hw);
                Ui.Wrapped(g, it.Title, T.BodyBold, Palette.Text, new Rectangle(TextLeft, top + T.S(2), hw, hh));
                if (!string.IsNullOrEmpty(it.Value))
                    Ui.Chip(g, T, it.Value, it.Tone, TextLeft + tw - ValueWidth(it) + T.S(10), top - T.S(1));
                Ui.Wrapped(g, it.Detail, T.Small, Palette.Muted,
                    new Rectangle(TextLeft, top + T.S(2) + hh + T.S(2), tw, Ui.WrappedHeight(it.Detail, T.Small, tw)));

                y += rowH;
                // No divider under the last line.
                if (i < items.Count - 1) using (Pen p = new Pen(Palette.Track, 1f)) g.DrawLine(p, TextLeft, y - 1, Pad + Inner(Width), y - 1);
            }
        }
    }

    /// <summary>
    /// Names and values in rows, in one column or, where allowed and wide enough, in two.
    /// </summary>
    internal sealed class KeyValueCard : CardBase {
        sealed class Row {
            public string Key, Value;
            public Tone Tone;
        }

        readonly List<Row> rows = new List<Row>();

        public KeyValueCard(Theme t, string title) : base(t) { Title = title; }

        /// <summary>Two columns are used only from 760 pixels on, so the values keep room.</summary>
        public bool AllowTwoColumns { get; set; }

        public void Clear() { rows.Clear(); Invalidate(); }

        public void Add(string key, string value) { Add(key, value, Tone.Neutral); }

        /// <summary>A null value leaves the row's value empty.</summary>
        public void Add(string key, string value, Tone tone) {
            rows.Add(new Row { Key = key, Value = value, Tone = tone });
            Invalidate();
        }

        int Columns(int width) { return AllowTwoColumns && rows.Count > 1 && width >= T.S(760) ? 2 : 1; }

        int ColumnWidth(int width) {
            int cols = Columns(width);
            return (Math.Max(T.S(160), width - Pad * 2) - T.S(32) * (cols - 1)) / cols;
        }

        /// <summary>The key column takes 40% of a column, up to 200 pixels.</summary>
        int KeyWidth(int column) { return Math.Min(T.S(200), column * 2 / 5); }

        int ValueWidth(int column) { return column - KeyWidth(column) - T.S(12); }

        /// <summary>A row is its text plus 6 pixels above and below, and never lower than one line.</summary>
        int RowHeight(Row r, int column) {
            return Math.Max(Ui.Measure("Ag", T.Body).Height, Ui.WrappedHeight(r.Value, T.BodyBold, ValueWidth(column))) + T.S(12);
        }

        /// <summary>The first column takes the first half of the rows, rounded up.</summary>
        int PerColumn(int width) { return (rows.Count + Columns(width) - 1) / Columns(width); }

        public override int MeasureHeight(int width) {
            int column = ColumnWidth(width), per = PerColumn(width), tallest = 0;
            for (int c = 0; c * per < rows.Count; c++)
                tallest = Math.Max(tallest, rows.Skip(c * per).Take(per).Sum(r => RowHeight(r, column)));
            // Rows begin 6 pixels into the title's gap, which matches their own 6-pixel top.
            return Pad + TitleHeight - T.S(6) + tallest + Pad - T.S(6);
        }

        protected override void PaintContent(Graphics g) {
            int column = ColumnWidth(Width), per = PerColumn(Width);
            using (Pen divider = new Pen(Palette.Track, 1f)) {
                for (int i = 0; i < rows.Count; i++) {
                    int c = i / per;
                    int x = Pad + c * (column + T.S(32));
                    int y = Pad + TitleHeight - T.S(6);
                    for (int j = c * per; j < i; j++) y += RowHeight(rows[j], column);
                    Row r = rows[i];
                    int vw = ValueWidth(column);
                    Ui.TextFit(g, r.Key, T.Body, Palette.Muted, x, y + T.S(6), KeyWidth(column));
                    Ui.Wrapped(g, r.Value, T.BodyBold, r.Tone == Tone.Neutral ? Palette.Text : Palette.Ink(r.Tone),
                        new Rectangle(x + KeyWidth(column) + T.S(12), y + T.S(6), vw, Ui.WrappedHeight(r.Value, T.BodyBold, vw)));
                    // Dividers only between rows of the same column.
                    int h = RowHeight(r, column);
                    if (i + 1 < rows.Count && (i + 1) % per != 0) g.DrawLine(divider, x, y + h - 1, x + column, y + h - 1);
                }
            }
        }
    }

    /// <summary>
    /// A message with a big status icon, a title, a body and buttons under them. While busy the
    /// icon is a turning ring.
    /// </summary>
    internal sealed class MessageCard : CardBase {
        readonly List<FlatButton> actions = new List<FlatButton>();
        readonly Timer spin = new Timer();
        Tone tone;
        string heading, body;
        bool busy;
        int angle;

        public MessageCard(Theme t) : base(t) {
            spin.Interval = 60;
            spin.Tick += delegate { angle = (angle + 24) % 360; Invalidate(); };
        }

        /// <summary>Also removes the buttons of earlier calls, because a window reuses its message card.</summary>
        public void Set(Tone newTone, string newTitle, string newBody, bool newBusy) {
            tone = newTone; heading = newTitle; body = newBody; busy = newBusy;
            foreach (FlatButton b in actions) RemoveButton(b);
            actions.Clear();
            spin.Enabled = busy;
            Invalidate();
        }

        public void AddAction(string text, ButtonKind kind, string glyph, Action action) {
            FlatButton b = new FlatButton(T, text, kind, glyph);
            b.Click += delegate { action(); };
            actions.Add(b);
            AddButton(b);
            LayoutChildren();
        }

        int Icon { get { return T.S(40); } }
        int TextLeft { get { return Pad + Icon + T.S(16); } }
        int TextWidth(int width) { return Math.Max(T.S(120), width - TextLeft - Pad); }

        int TextHeight(int width) {
            int tw = TextWidth(width);
            return Ui.WrappedHeight(heading, T.AppTitle, tw) + T.S(6) + Ui.WrappedHeight(body, T.Body, tw);
        }

        /// <summary>
        /// Lays the buttons out in rows that wrap at the text width, moving them when place is
        /// set, and gives the height of the rows.
        /// </summary>
        int Buttons(int width, bool place) {
            if (actions.Count == 0) return 0;
            int gap = T.S(8), x = 0, y = 0, rowH = 0;
            int top = Pad + TextHeight(width) + T.S(16);
            foreach (FlatButton b in actions) {
                b.SetTheme(T);
                if (x > 0 && x + b.Width > TextWidth(width)) { x = 0; y += rowH + gap; rowH = 0; }
                if (place) b.Location = new Point(TextLeft + x, top + y);
                x += b.Width + gap;
                rowH = Math.Max(rowH, b.Height);
            }
            return y + rowH;
        }

        public override int MeasureHeight(int width) {
            int h = TextHeight(width);
            if (actions.Count > 0) h += T.S(16) + Buttons(width, false);
            return Pad + Math.Max(Icon, h) + Pad;
        }

        protected override void LayoutChildren() {
            if (actions == null) return;
            Buttons(Width, true);
        }

        protected override void PaintContent(Graphics g) {
            RectangleF icon = new RectangleF(Pad, Pad, Icon, Icon);
            if (busy) {
                float thick = T.F(4);
                RectangleF ring = RectangleF.Inflate(icon, -thick, -thick);
                using (Pen track = new Pen(Palette.IndigoSoft, thick)) g.DrawEllipse(track, ring);
                using (Pen arc = new Pen(Palette.Indigo, thick)) {
                    arc.StartCap = LineCap.Round; arc.EndCap = LineCap.Round;
                    g.DrawArc(arc, ring, angle, 100);
                }
            } else {
                Ui.StatusIcon(g, tone, icon);
            }
            int tw = TextWidth(Width);
            int hh = Ui.WrappedHeight(heading, T.AppTitle, tw);
            Ui.Wrapped(g, heading, T.AppTitle, Palette.Text, new Rectangle(TextLeft, Pad, tw, hh));
            Ui.Wrapped(g, body, T.Body, Palette.Muted, new Rectangle(TextLeft, Pad + hh + T.S(6), tw, Ui.WrappedHeight(body, T.Body, tw)));
        }

        protected override void OnVisibleChanged(EventArgs e) {
            // A card taken off the page stops turning, and starts again when it comes back busy.
            spin.Enabled = busy && Visible;
            base.OnVisibleChanged(e);
        }

        protected override void Dispose(bool disposing) {
            // The timer is not a child control, so the card disposes it itself.
            if (disposing) spin.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>A call to action: a headline, a line of text and one or two buttons.</summary>
    internal sealed class CtaCard : CardBase {
        readonly FlatButton primary, secondary;
        string heading, body;
        /// <summary>Kept apart from secondary.Visible, which reads false while the card is off the page.</summary>
        bool hasSecondary;

        public CtaCard(Theme t) : base(t) {
            primary = new FlatButton(t, "", ButtonKind.Primary, Glyphs.Globe);
            secondary = new FlatButton(t, "", ButtonKind.Secondary, null);
            secondary.Visible = false;
            // The handlers read the properties, so the caller can set the actions after Set.
            primary.Click += delegate { if (PrimaryAction != null) PrimaryAction(); };
            secondary.Click += delegate { if (SecondaryAction != null) SecondaryAction(); };
            AddButton(primary);
            AddButton(secondary);
        }

        public Action PrimaryAction { get; set; }
        public Action SecondaryAction { get; set; }

        /// <summary>A null secondary shows the primary button alone.</summary>
        public void Set(string newTitle, string newBody, string primaryText, string secondaryText = null) {
            heading = newTitle; body = newBody;
            primary.SetText(primaryText);
            hasSecondary = secondaryText != null;
            secondary.Visible = hasSecondary;
            if (hasSecondary) secondary.SetText(secondaryText);
            LayoutChildren();
            Invalidate();
        }

        int ButtonsWidth { get { return primary.Width + (hasSecondary ? secondary.Width + T.S(8) : 0); } }

        /// <summary>The buttons go under the text when beside it the text would keep less than 320 pixels.</summary>
        bool Below(int width) { return width - Pad * 2 - ButtonsWidth - T.S(24) < T.S(320); }

        int TextWidth(int width) {
            int w = width - Pad * 2 - (Below(width) ? 0 : ButtonsWidth + T.S(24));
            return Math.Max(T.S(120), w);
        }

        int TextHeight(int width) {
            int tw = TextWidth(width);
            return Ui.WrappedHeight(heading, T.AppTitle, tw) + T.S(4) + Ui.WrappedHeight(body, T.Body, tw);
        }

        public override int MeasureHeight(int width) {
            int text = TextHeight(width);
            return Pad + (Below(width) ? text + T.S(14) + primary.Height : Math.Max(text, primary.Height)) + Pad;
        }

        protected override void LayoutChildren() {
            if (primary == null || secondary == null) return;
            primary.SetTheme(T);
            secondary.SetTheme(T);
            int x, y;
            if (Below(Width)) {
                x = Pad;
                y = Pad + TextHeight(Width) + T.S(14);
            } else {
                x = Width - Pad - ButtonsWidth;
                y = (Height - primary.Height) / 2;
            }
            primary.Location = new Point(x, y);
            secondary.Location = new Point(x + primary.Width + T.S(8), y);
        }

        protected override void PaintContent(Graphics g) {
            int tw = TextWidth(Width);
            int text = TextHeight(Width);
            // Beside the buttons, the text is centred on them when it is the lower of the two.
            int y = Below(Width) ? Pad : Pad + Math.Max(0, (primary.Height - text) / 2);
            int hh = Ui.WrappedHeight(heading, T.AppTitle, tw);
            Ui.Wrapped(g, heading, T.AppTitle, Palette.Text, new Rectangle(Pad, y, tw, hh));
            Ui.Wrapped(g, body, T.Body, Palette.Muted, new Rectangle(Pad, y + hh + T.S(4), tw, Ui.WrappedHeight(body, T.Body, tw)));
        }
    }

    /// <summary>The closing card of every page: a pointer to the maker's other tools on the site.</summary>
    internal sealed class ToolsCard : CardBase {
        const string Intro = "LanmeLio makes more small, free tools that read what Windows knows about a PC and explain it in plain words.";
        readonly FlatButton link;

        public ToolsCard(Theme t, IWin32Window owner) : base(t) {
            // Quieter than the cards above it: the page's colour inside a plain edge.
            Surface = Palette.Page;
            link = new FlatButton(t, "More free tools", ButtonKind.Link, Glyphs.Globe);
            link.Click += delegate { Links.Open(owner, AppInfo.SiteUrl("/apps")); };
            AddButton(link);
        }

        bool Below(int width) { return width - Pad * 2 - link.Width - T.S(16) < T.S(320); }

        int TextWidth(int width) { return Math.Max(T.S(120), width - Pad * 2 - (Below(width) ? 0 : link.Width + T.S(16))); }

        int VerticalPad { get { return T.S(14); } }

        public override int MeasureHeight(int width) {
            int text = Ui.WrappedHeight(Intro, T.Small, TextWidth(width));
            return VerticalPad + (Below(width) ? text + T.S(6) + link.Height : Math.Max(text, link.Height)) + VerticalPad;
        }

        protected override void LayoutChildren() {
            if (link == null) return;
            link.SetTheme(T);
            // The link's own padding is taken back on the left, so its text lines up with the
            // text above it.
            if (Below(Width)) link.Location = new Point(Pad - T.S(6), Height - VerticalPad - link.Height);
            else link.Location = new Point(Width - Pad - link.Width, (Height - link.Height) / 2);
        }

        protected override void PaintContent(Graphics g) {
            int tw = TextWidth(Width);
            int th = Ui.WrappedHeight(Intro, T.Small, tw);
            int y = Below(Width) ? VerticalPad : (Height - th) / 2;
            Ui.Wrapped(g, Intro, T.Small, Palette.Muted, new Rectangle(Pad, y, tw, th));
        }
    }
}
