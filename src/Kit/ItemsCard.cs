using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>One row of an ItemsCard: a toned title and detail, chips and an optional action.</summary>
    internal sealed class Item
    {
        public Item(Tone tone, string title, string detail)
        {
            Tone = tone;
            Title = title;
            Detail = detail;
            ActionKind = ButtonKind.Secondary;
            Chips = new List<KeyValuePair<string, Tone>>();
        }

        public Tone Tone { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        /// <summary>Drawn only when the theme has an icon font.</summary>
        public string Glyph { get; set; }
        public ButtonKind ActionKind { get; set; }
        public string ActionText { get; private set; }
        public string ActionGlyph { get; private set; }
        public Action Action { get; private set; }
        public List<KeyValuePair<string, Tone>> Chips { get; private set; }

        public void Chip(string text, Tone tone)
        {
            Chips.Add(new KeyValuePair<string, Tone>(text, tone));
        }

        public void WithAction(string text, string glyph, Action action)
        {
            ActionText = text;
            ActionGlyph = glyph;
            Action = action;
        }
    }

    /// <summary>
    /// A titled list of items, one row each: a tone stripe, the glyph, the bold title, the muted
    /// detail, the chips and the action button. Thin lines separate the rows.
    /// </summary>
    internal sealed class ItemsCard : CardBase
    {
        private sealed class Row
        {
            public Item Item;
            public FlatButton Button;
            public int Top;
            public int Height;
            public int TextX;
            public int TitleH;
            public int TextW;
            public int DetailY;
            public int DetailH;
            public List<Point> ChipAt = new List<Point>();
        }

        private readonly List<Row> rows = new List<Row>();

        public ItemsCard(Theme t, string title) : base(t)
        {
            Title = title;
        }

        public void SetItems(List<Item> items)
        {
            foreach (Row r in rows)
            {
                if (r.Button == null) continue;
                Controls.Remove(r.Button);
                r.Button.Dispose();
            }
            rows.Clear();
            foreach (Item item in items)
            {
                Row r = new Row();
                r.Item = item;
                if (item.Action != null && !string.IsNullOrEmpty(item.ActionText))
                {
                    // The copy keeps each button bound to its own item's action.
                    Action run = item.Action;
                    r.Button = new FlatButton(T, item.ActionText, item.ActionKind, item.ActionGlyph);
                    r.Button.Click += delegate { run(); };
                    AddButton(r.Button);
                }
                rows.Add(r);
            }
            ContentChanged();
        }

        private int RowPad { get { return T.S(14); } }
        private int Stripe { get { return T.S(4); } }
        private int GlyphBox { get { return T.S(28); } }

        private bool ShowsGlyph(Item item)
        {
            return T.Icons != null && !string.IsNullOrEmpty(item.Glyph);
        }

        public override int MeasureHeight(int width)
        {
            return Arrange(width, false);
        }

        protected override void LayoutChildren()
        {
            if (Width <= 0) return;
            Arrange(Width, true);
        }

        /// <summary>
        /// With apply false it only returns the height; with apply true it also places the
        /// buttons and stores the positions PaintContent draws at. Both modes add the same
        /// heights.
        /// </summary>
        private int Arrange(int width, bool apply)
        {
            int cw = Math.Max(T.S(160), width - Pad * 2);
            int y = Pad + TitleHeight;
            int chipH = Ui.ChipHeight(T);

            for (int i = 0; i < rows.Count; i++)
            {
                Row r = rows[i];
                Item item = r.Item;
                // The first row starts right under the title; the others leave room for the line
                // above them.
                int top = y + (i == 0 ? T.S(4) : RowPad);

                int textX = Pad + Stripe + T.S(14) + (ShowsGlyph(item) ? GlyphBox + T.S(10) : 0);
                int right = Pad + cw;
                FlatButton b = r.Button;
                int bw = b == null ? 0 : b.Width;
                // The button stands to the right of the text while that leaves the text a
                // readable width, and goes under the chips otherwise.
                bool beside = b != null && right - textX - bw - T.S(20) >= T.S(300);
                int textW = beside ? right - textX - bw - T.S(20) : right - textX;

                int h = Ui.WrappedHeight(item.Title, T.BodyBold, textW);
                int titleH = h;
                int detailY = top + h + T.S(4);
                int detailH = Ui.WrappedHeight(item.Detail, T.Body, textW);
                if (detailH > 0) h += T.S(4) + detailH;

                if (apply) r.ChipAt.Clear();
                if (item.Chips.Count > 0)
                {
                    h += T.S(10);
                    int cx = textX;
                    int cy = top + h;
                    foreach (KeyValuePair<string, Tone> c in item.Chips)
                    {
                        int w = Ui.ChipWidth(T, c.Key);
                        // A chip that would pass the right edge starts a new line, unless it is
                        // the first on its line.
                        if (cx > textX && cx + w > textX + textW)
                        {
                            cx = textX;
                            cy += chipH + T.S(6);
                        }
                        if (apply) r.ChipAt.Add(new Point(cx, cy));
                        cx += w + T.S(6);
                    }
                    h = cy + chipH - top;
                }

                if (b != null && !beside) h += T.S(12) + b.Height;
                if (b != null && beside) h = Math.Max(h, b.Height);
                if (ShowsGlyph(item)) h = Math.Max(h, GlyphBox);

                if (apply)
                {
                    r.Top = top;
                    r.Height = h;
                    r.TextX = textX;
                    r.TextW = textW;
                    r.TitleH = titleH;
                    r.DetailY = detailY;
                    r.DetailH = detailH;
                    if (b != null)
                    {
                        b.SetTheme(T);
                        b.Location = beside ? new Point(right - bw, top) : new Point(textX, top + h - b.Height);
                    }
                }
                y = top + h + RowPad;
            }
            // The last row's bottom padding is replaced by the card's own.
            if (rows.Count > 0) y -= RowPad;
            return y + Pad;
        }

        protected override void PaintContent(Graphics g)
        {
            using (Pen line = new Pen(Palette.Track, 1))
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    Row r = rows[i];
                    Item item = r.Item;
                    if (r.Height <= 0) continue;
                    if (i > 0)
                    {
                        int ly = r.Top - RowPad;
                        g.DrawLine(line, Pad, ly, Width - Pad, ly);
                    }

                    Color tone = Palette.Of(item.Tone);
                    Ui.Fill(g, new RectangleF(Pad, r.Top, Stripe, r.Height), Stripe / 2f, tone);
                    if (ShowsGlyph(item))
                    {
                        int gx = Pad + Stripe + T.S(14);
                        Ui.Fill(g, new RectangleF(gx, r.Top, GlyphBox, GlyphBox), GlyphBox / 2f, Palette.Soft(item.Tone));
                        Size gs = Ui.Measure(item.Glyph, T.Icons);
                        Ui.TextAt(g, item.Glyph, T.Icons, tone, gx + (GlyphBox - gs.Width) / 2, r.Top + (GlyphBox - gs.Height) / 2);
                    }

                    Ui.Wrapped(g, item.Title, T.BodyBold, Palette.Text, new Rectangle(r.TextX, r.Top, r.TextW, r.TitleH));
                    if (r.DetailH > 0)
                        Ui.Wrapped(g, item.Detail, T.Body, Palette.Muted, new Rectangle(r.TextX, r.DetailY, r.TextW, r.DetailH));
                    for (int c = 0; c < r.ChipAt.Count && c < item.Chips.Count; c++)
                        Ui.Chip(g, T, item.Chips[c].Key, item.Chips[c].Value, r.ChipAt[c].X, r.ChipAt[c].Y);
                }
            }
        }
    }
}
