using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>
    /// A titled list of key and value rows. A toned row gets a pale band and its value in the
    /// tone's colour. On a wide card the rows flow into two columns.
    /// </summary>
    internal sealed class KeyValueCard : CardBase
    {
        private sealed class Row
        {
            public string Key;
            public string Value;
            public Tone Tone;
            public Rectangle Bounds;
            public Rectangle KeyBounds;
            public Rectangle ValueBounds;
            public bool LineBelow;
        }

        private readonly List<Row> rows = new List<Row>();
        private bool pending;

        public KeyValueCard(Theme t, string title) : base(t)
        {
            Title = title;
            AllowTwoColumns = true;
        }

        /// <summary>True unless set: rows flow into two columns on a wide card.</summary>
        public bool AllowTwoColumns { get; set; }

        public void Clear()
        {
            rows.Clear();
            Changed();
        }

        public void Add(string key, string value)
        {
            Add(key, value, Tone.Neutral);
        }

        public void Add(string key, string value, Tone tone)
        {
            rows.Add(new Row { Key = key ?? "", Value = value ?? "", Tone = tone });
            Changed();
        }

        private void Changed()
        {
            // The rows get their places at the current width at once, so a paint before the
            // relayout below never shows a row without bounds.
            LayoutChildren();
            Invalidate();
            // Rows come in batches (Clear, then many Adds). The relayout is posted once for the
            // whole batch, so the page is not laid out again after every row.
            if (pending || !IsHandleCreated) return;
            pending = true;
            BeginInvoke((MethodInvoker)delegate
            {
                pending = false;
                ContentChanged();
            });
        }

        // A toned row's value is bold, so it reads as the answer on a pale band.
        private Font ValueFont(Row r)
        {
            return r.Tone == Tone.Neutral ? T.Body : T.BodyBold;
        }

        private int RowPad { get { return T.S(7); } }
        private int KeyGap { get { return T.S(16); } }
        private int ColumnGap { get { return T.S(32); } }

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
        /// With apply false it only returns the height; with apply true it also stores each row's
        /// bounds for PaintContent. Both modes add the same heights.
        /// </summary>
        private int Arrange(int width, bool apply)
        {
            int cw = Math.Max(T.S(120), width - Pad * 2);
            int top = Pad + TitleHeight;
            if (rows.Count == 0) return top + Pad;

            bool two = AllowTwoColumns && rows.Count > 1 && cw >= T.S(760);
            int colW = two ? (cw - ColumnGap) / 2 : cw;

            // The key column fits the longest key, but takes at most two fifths of the column;
            // longer keys wrap.
            int keyW = 0;
            foreach (Row r in rows) keyW = Math.Max(keyW, Ui.Measure(r.Key, T.Body).Width);
            keyW = Math.Min(keyW, Math.Max(T.S(100), colW * 2 / 5));
            int valueW = colW - keyW - KeyGap - T.S(8) * 2;

            // The first column takes the extra row of an odd count, reading top to bottom.
            int split = two ? (rows.Count + 1) / 2 : rows.Count;
            int bottom = top;
            int y = top;
            for (int i = 0; i < rows.Count; i++)
            {
                if (i == split) y = top;
                int x = Pad + (i < split ? 0 : colW + ColumnGap);
                Row r = rows[i];
                int kh = Ui.WrappedHeight(r.Key, T.Body, keyW);
                int vh = Ui.WrappedHeight(r.Value, ValueFont(r), valueW);
                int h = Math.Max(kh, vh) + RowPad * 2;
                if (apply)
                {
                    r.Bounds = new Rectangle(x, y, colW, h);
                    // The text is inset so a toned row's band has room around it.
                    r.KeyBounds = new Rectangle(x + T.S(8), y + RowPad, keyW, kh);
                    r.ValueBounds = new Rectangle(x + T.S(8) + keyW + KeyGap, y + RowPad, valueW, vh);
                    r.LineBelow = i != split - 1 && i != rows.Count - 1;
                }
                y += h;
                bottom = Math.Max(bottom, y);
            }
            return bottom + Pad;
        }

        protected override void PaintContent(Graphics g)
        {
            using (Pen line = new Pen(Palette.Track, 1))
            {
                foreach (Row r in rows)
                {
                    if (r.Bounds.Width <= 0) continue;
                    if (r.Tone != Tone.Neutral)
                        Ui.Fill(g, new RectangleF(r.Bounds.X, r.Bounds.Y + 1, r.Bounds.Width, r.Bounds.Height - 2),
                            T.F(6), Palette.Soft(r.Tone));
                    else if (r.LineBelow)
                        g.DrawLine(line, r.Bounds.Left, r.Bounds.Bottom - 1, r.Bounds.Right, r.Bounds.Bottom - 1);
                    Ui.Wrapped(g, r.Key, T.Body, Palette.Muted, r.KeyBounds);
                    Color c = r.Tone == Tone.Neutral ? Palette.Text : Palette.Of(r.Tone);
                    Ui.Wrapped(g, r.Value, ValueFont(r), c, r.ValueBounds);
                }
            }
        }
    }
}
