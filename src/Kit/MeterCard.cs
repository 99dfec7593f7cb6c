using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace LanmeLio.Kit
{
    /// <summary>A button under the meter: its text, look, optional glyph and what it does.</summary>
    internal sealed class MeterAction
    {
        public MeterAction(string text, ButtonKind kind, string glyph, Action action)
        {
            Text = text;
            Kind = kind;
            Glyph = glyph;
            Action = action;
        }

        public string Text { get; private set; }
        public ButtonKind Kind { get; private set; }
        public string Glyph { get; private set; }
        public Action Action { get; private set; }
    }

    /// <summary>
    /// The measurement: a state chip, the big reading with its unit, a detail line, a status
    /// line, a note, an optional progress bar, facts about the battery and the action buttons.
    /// </summary>
    internal sealed class MeterCard : CardBase
    {
        private readonly List<FlatButton> buttons = new List<FlatButton>();
        private MeterAction[] actions = new MeterAction[0];
        private List<KeyValuePair<string, string>> facts = new List<KeyValuePair<string, string>>();

        private Tone chipTone;
        private string chip;
        private Tone valueTone;
        private string value;
        private string unit;
        private string detail;
        private string status;
        private string note;
        private double progress = -1;
        private bool live;

        private int yChip;
        private int yValue;
        private int yDetail;
        private int yStatus;
        private int yNote;
        private int yBar;
        private int yFacts;
        private int keyW;
        private int[] factTops = new int[0];

        public MeterCard(Theme t) : base(t)
        {
            Title = "Measured power";
            // The meter sits beside the half-width live chart, as the estimate card does beside
            // the parts chart.
            Span = 6;
        }

        public void Set(Tone chipTone, string chip, Tone valueTone, string value, string unit,
                        string detail, string status, string note, double progress, bool live)
        {
            this.chipTone = chipTone;
            this.chip = chip;
            this.valueTone = valueTone;
            this.value = value;
            this.unit = unit;
            this.detail = detail;
            this.status = status;
            this.note = note;
            this.progress = progress;
            this.live = live;
            ContentChanged();
        }

        public void SetFacts(List<KeyValuePair<string, string>> facts)
        {
            this.facts = facts ?? new List<KeyValuePair<string, string>>();
            ContentChanged();
        }

        public void SetActions(MeterAction[] actions)
        {
            MeterAction[] old = this.actions;
            this.actions = actions ?? new MeterAction[0];
            // The window sets the actions on every reading. Keeping buttons that look the same
            // stops them flickering and keeps keyboard focus on them; the clicks already run the
            // newest actions, since they look them up by index.
            bool same = old.Length == this.actions.Length && old.Zip(this.actions,
                delegate(MeterAction a, MeterAction b)
                {
                    return a.Text == b.Text && a.Kind == b.Kind && a.Glyph == b.Glyph;
                }).All(delegate(bool s) { return s; });
            if (same) return;

            // A keyboard user who just clicked a button loses it here, so focus moves on to the
            // first new button rather than out of the card.
            bool hadFocus = buttons.Any(delegate(FlatButton b) { return b.Focused; });
            foreach (FlatButton b in buttons)
            {
                Controls.Remove(b);
                b.Dispose();
            }
            buttons.Clear();
            for (int i = 0; i < this.actions.Length; i++)
            {
                MeterAction a = this.actions[i];
                // The copy keeps each click handler bound to its own index.
                int index = i;
                FlatButton b = new FlatButton(T, a.Text, a.Kind, a.Glyph);
                b.Click += delegate { this.actions[index].Action(); };
                AddButton(b);
                buttons.Add(b);
            }
            ContentChanged();
            if (hadFocus && buttons.Count > 0) buttons[0].Focus();
        }

        // ------------------------------------------------------ layout

        public override int MeasureHeight(int width)
        {
            return Arrange(width, false);
        }

        protected override void LayoutChildren()
        {
            if (Width <= 0) return;
            Arrange(Width, true);
        }

        private int LineHeight(Font f)
        {
            return Ui.Measure("Ag", f).Height;
        }

        /// <summary>
        /// With apply false it only returns the height, for MeasureHeight; with apply true it also
        /// moves the buttons and stores the positions PaintContent draws at. Both modes add the
        /// same heights to y.
        /// </summary>
        private int Arrange(int width, bool apply)
        {
            int cw = Math.Max(T.S(200), width - Pad * 2);
            int y = Pad + TitleHeight;

            if (apply) yChip = y;
            if (!string.IsNullOrEmpty(chip)) y += Ui.ChipHeight(T) + T.S(12);

            if (apply) yValue = y;
            y += LineHeight(T.Value) + T.S(2);

            if (apply) yDetail = y;
            y += Ui.WrappedHeight(detail, T.Body, cw) + T.S(14);

            if (apply) yStatus = y;
            int sh = Ui.WrappedHeight(status, T.BodyBold, cw);
            y += sh + (sh > 0 ? T.S(4) : 0);

            if (apply) yNote = y;
            y += Ui.WrappedHeight(note, T.Small, cw);

            if (progress >= 0)
            {
                y += T.S(16);
                if (apply) yBar = y;
                y += T.S(8);
            }

            if (facts.Count > 0)
            {
                y += T.S(18);
                if (apply) yFacts = y;
                y += T.S(12);
                // The key column fits the longest key, but takes at most half the width so long
                // values still have room to wrap.
                int kw = Math.Min(cw / 2, facts.Max(delegate(KeyValuePair<string, string> f)
                {
                    return Ui.Measure(f.Key, T.Body).Width;
                }) + T.S(16));
                int[] tops = new int[facts.Count];
                for (int i = 0; i < facts.Count; i++)
                {
                    if (i > 0) y += T.S(6);
                    tops[i] = y;
                    y += Math.Max(LineHeight(T.Body), Ui.WrappedHeight(facts[i].Value, T.Body, cw - kw));
                }
                if (apply) { keyW = kw; factTops = tops; }
            }

            if (buttons.Count > 0)
            {
                y += T.S(18);
                int x = Pad;
                int rowH = 0;
                foreach (FlatButton b in buttons)
                {
                    if (apply) b.SetTheme(T);
                    // Buttons that don't fit beside the previous ones start a new row.
                    if (x > Pad && x + b.Width > Pad + cw)
                    {
                        x = Pad;
                        y += rowH + T.S(8);
                        rowH = 0;
                    }
                    if (apply) b.Location = new Point(x, y);
                    x += b.Width + T.S(8);
                    rowH = Math.Max(rowH, b.Height);
                }
                y += rowH;
            }

            return y + Pad;
        }

        /// <summary>The distance from the top of a line of text to its baseline.</summary>
        private float Ascent(Font f)
        {
            FontFamily ff = f.FontFamily;
            return LineHeight(f) * ff.GetCellAscent(f.Style) / (float)ff.GetLineSpacing(f.Style);
        }

        // ------------------------------------------------------- paint

        protected override void PaintContent(Graphics g)
        {
            int cw = Math.Max(T.S(200), Width - Pad * 2);

            if (!string.IsNullOrEmpty(chip)) Ui.Chip(g, T, chip, chipTone, Pad, yChip);

            string v = value ?? "";
            Color vc = valueTone == Tone.Neutral ? Palette.Text : Palette.Of(valueTone);
            Ui.TextAt(g, v, T.Value, vc, Pad, yValue);
            int x = Pad + Ink.Width(g, v, T.Value) + T.S(6);
            // The unit shares the value's baseline, as in "14.6 W average".
            int uy = (int)Math.Round(yValue + Ascent(T.Value) - Ascent(T.Body));
            if (!string.IsNullOrEmpty(unit))
            {
                Ui.TextAt(g, unit, T.Body, Palette.Muted, x, uy);
                x += Ink.Width(g, unit, T.Body) + T.S(6);
            }
            if (live)
            {
                // A green dot in a pale ring after the unit marks readings as they arrive.
                float cx = x + T.F(8);
                float cy = uy + LineHeight(T.Body) / 2f;
                float ring = T.F(7);
                float dot = T.F(4);
                Ui.Fill(g, new RectangleF(cx - ring, cy - ring, ring * 2, ring * 2), ring, Palette.Soft(Tone.Good));
                Ui.Fill(g, new RectangleF(cx - dot, cy - dot, dot * 2, dot * 2), dot, Palette.Green);
            }

            if (!string.IsNullOrEmpty(detail))
                Ui.Wrapped(g, detail, T.Body, Palette.Muted,
                    new Rectangle(Pad, yDetail, cw, Ui.WrappedHeight(detail, T.Body, cw)));
            if (!string.IsNullOrEmpty(status))
                Ui.Wrapped(g, status, T.BodyBold, Palette.Text,
                    new Rectangle(Pad, yStatus, cw, Ui.WrappedHeight(status, T.BodyBold, cw)));
            if (!string.IsNullOrEmpty(note))
                Ui.Wrapped(g, note, T.Small, Palette.Muted,
                    new Rectangle(Pad, yNote, cw, Ui.WrappedHeight(note, T.Small, cw)));

            if (progress >= 0)
            {
                Color fill = valueTone == Tone.Neutral ? Palette.Indigo : Palette.Of(valueTone);
                Ui.Bar(g, new RectangleF(Pad, yBar, cw, T.F(8)), progress, fill, Palette.Track);
            }

            if (facts.Count > 0)
            {
                using (Pen line = new Pen(Palette.Border, 1))
                    g.DrawLine(line, Pad, yFacts, Pad + cw, yFacts);
                for (int i = 0; i < facts.Count; i++)
                {
                    Ui.TextFit(g, facts[i].Key, T.Body, Palette.Muted, Pad, factTops[i], keyW - T.S(12));
                    int vw = cw - keyW;
                    Ui.Wrapped(g, facts[i].Value, T.Body, Palette.Text,
                        new Rectangle(Pad + keyW, factTops[i], vw, Ui.WrappedHeight(facts[i].Value, T.Body, vw)));
                }
            }
        }
    }
}
