using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;

namespace LanmeLio.Kit
{
    internal enum ChartKind { Line, Bars }

    /// <summary>One named set of values, one value per x label. NaN marks a gap.</summary>
    internal sealed class ChartSeries
    {
        public ChartSeries(string name, Color color, IList<double> values)
        {
            Name = name;
            Color = color;
            Values = values;
        }

        public string Name { get; private set; }
        public Color Color { get; private set; }
        public IList<double> Values { get; private set; }
    }

    /// <summary>A dashed horizontal line across the plot, such as a target or an average.</summary>
    internal sealed class ChartLine
    {
        public ChartLine(double value, string label, Color color)
        {
            Value = value;
            Label = label;
            Color = color;
        }

        public double Value { get; private set; }
        /// <summary>Drawn at the right end of the line; null draws the line alone.</summary>
        public string Label { get; private set; }
        public Color Color { get; private set; }
    }

    /// <summary>
    /// A line or grouped-bar chart with a y axis of rounded ticks, x labels under the plot, a
    /// legend when there is more than one series, and dashed reference lines.
    /// </summary>
    internal sealed class ChartCard : CardBase
    {
        private ChartSeries[] series = new ChartSeries[0];
        private IList<string> labels = new List<string>();
        private ChartLine[] lines = new ChartLine[0];
        private string emptyText = "No data yet";

        private int yLegend;
        private int yPlot;
        private int yLabels;
        private int plotH;

        public ChartCard(Theme t, string title) : base(t)
        {
            Title = title;
            Kind = ChartKind.Line;
            YUnit = "";
            YFormat = "0.#";
        }

        public ChartKind Kind { get; set; }
        /// <summary>Appended to every tick label, e.g. " W".</summary>
        public string YUnit { get; set; }
        /// <summary>The number format of the ticks; it also sets the smallest tick step.</summary>
        public string YFormat { get; set; }
        /// <summary>The bottom of the y axis; null takes it from the data.</summary>
        public double? YMin { get; set; }

        /// <summary>Shown in the middle of the plot when there is nothing to draw.</summary>
        public string EmptyText
        {
            get { return emptyText; }
            set
            {
                // The live chart sets the same text on every reading; only a new text repaints.
                if (emptyText == value) return;
                emptyText = value;
                ContentChanged();
            }
        }

        public void SetData(ChartSeries[] series, IList<string> labels)
        {
            this.series = series ?? new ChartSeries[0];
            this.labels = labels ?? new List<string>();
            ContentChanged();
        }

        public void SetLines(ChartLine[] lines)
        {
            this.lines = lines ?? new ChartLine[0];
            ContentChanged();
        }

        // ------------------------------------------------------ layout

        private int PlotHeight { get { return T.S(220); } }

        private int SmallHeight { get { return Ui.Measure("Ag", T.Small).Height; } }

        private bool HasLegend { get { return series.Length > 1; } }

        /// <summary>No series, or not one value that is a number.</summary>
        private bool IsEmpty
        {
            get
            {
                return !series.Any(delegate(ChartSeries s)
                {
                    return s.Values != null && s.Values.Any(delegate(double v) { return !double.IsNaN(v); });
                });
            }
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
        /// With apply false it only returns the height, for MeasureHeight; with apply true it also
        /// stores the positions PaintContent draws at. Both add the same heights to y, except that
        /// apply also hands the plot the spare height of a stretched card.
        /// </summary>
        private int Arrange(int width, bool apply)
        {
            int y = Pad + TitleHeight;
            if (HasLegend)
            {
                if (apply) yLegend = y;
                y += SmallHeight + T.S(12);
            }
            // A card in a row with a taller card is stretched to the row's height; the plot takes
            // the spare room instead of leaving it blank under the labels.
            int ph = PlotHeight;
            if (apply)
            {
                ph += Math.Max(0, Height - Arrange(width, false));
                yPlot = y;
                plotH = ph;
            }
            y += ph;
            y += T.S(8);
            if (apply) yLabels = y;
            y += SmallHeight;
            return y + Pad;
        }

        // ------------------------------------------------------- scale

        /// <summary>
        /// The smallest step the tick format can show: 1 for "0", 0.1 for "0.#". A finer step
        /// would print the same rounded label twice.
        /// </summary>
        private double Resolution()
        {
            string f = YFormat ?? "";
            int dot = f.IndexOf('.');
            int digits = dot < 0 ? 0 : f.Substring(dot + 1).Count(delegate(char c) { return c == '0' || c == '#'; });
            return Math.Pow(10, -digits);
        }

        /// <summary>
        /// Rounded ticks that cover the data and the lines: the smallest step of 1, 2, 2.5 or 5
        /// times a power of ten that needs no more than five intervals, and never finer than the
        /// format shows.
        /// </summary>
        private void Scale(out double min, out double max, out double step)
        {
            List<double> all = new List<double>();
            foreach (ChartSeries s in series)
                if (s.Values != null)
                    all.AddRange(s.Values.Where(delegate(double v) { return !double.IsNaN(v); }));
            foreach (ChartLine l in lines)
                if (!double.IsNaN(l.Value)) all.Add(l.Value);

            double lo = all.Min();
            double hi = all.Max();
            // Bars grow from the baseline, so a bar chart keeps zero in view: bars cut off at the
            // smallest value would make small differences look large.
            if (Kind == ChartKind.Bars) lo = Math.Min(lo, 0);
            if (YMin.HasValue) lo = YMin.Value;
            if (hi <= lo) hi = lo + Math.Max(1, Math.Abs(lo) * 0.5);

            double res = Resolution();
            double mag = Math.Pow(10, Math.Floor(Math.Log10((hi - lo) / 5)));
            while (true)
            {
                foreach (double m in new[] { 1, 2, 2.5, 5 })
                {
                    step = m * mag;
                    // A step that is not a whole number of format steps would print uneven
                    // labels, such as 2.5 shown as "3" with the format "0".
                    if (step < res - 1e-12 || Math.Abs(step / res - Math.Round(step / res)) > 1e-6) continue;
                    // The small tolerance keeps float error from adding a tick: 8.000000001 / 2
                    // is 4.
                    min = YMin.HasValue ? YMin.Value : Math.Floor(lo / step + 1e-9) * step;
                    double intervals = Math.Ceiling((hi - min) / step - 1e-9);
                    if (intervals > 5) continue;
                    max = min + intervals * step;
                    return;
                }
                mag *= 10;
            }
        }

        private string Tick(double v)
        {
            return v.ToString(string.IsNullOrEmpty(YFormat) ? "0.#" : YFormat, CultureInfo.InvariantCulture) + (YUnit ?? "");
        }

        // ------------------------------------------------------- paint

        protected override void PaintContent(Graphics g)
        {
            int sh = SmallHeight;
            if (HasLegend) PaintLegend(g);

            if (IsEmpty)
            {
                PaintEmpty(g);
                return;
            }

            double min, max, step;
            Scale(out min, out max, out step);
            int ticks = (int)Math.Round((max - min) / step);

            int gutter = 0;
            for (int i = 0; i <= ticks; i++)
                gutter = Math.Max(gutter, Ui.Measure(Tick(min + i * step), T.Small).Width);
            int left = Pad + gutter + T.S(10);
            int right = Width - Pad;
            // Half a label of room at the top lets the top tick label sit centred on its grid line.
            float top = yPlot + sh / 2f;
            float bottom = yPlot + plotH;
            Func<double, float> yOf = delegate(double v)
            {
                return bottom - (float)((v - min) / (max - min)) * (bottom - top);
            };

            using (Pen grid = new Pen(Palette.Track, 1))
            using (Pen axis = new Pen(Palette.Border, 1))
            {
                for (int i = 0; i <= ticks; i++)
                {
                    double v = min + i * step;
                    int gy = (int)Math.Round(yOf(v));
                    g.DrawLine(i == 0 ? axis : grid, left, gy, right, gy);
                    string text = Tick(v);
                    Ui.TextAt(g, text, T.Small, Palette.Muted,
                        left - T.S(10) - Ink.Width(g, text, T.Small), gy - sh / 2);
                }
            }

            int count = Math.Max(labels.Count, series.Max(delegate(ChartSeries s)
            {
                return s.Values == null ? 0 : s.Values.Count;
            }));
            if (Kind == ChartKind.Bars) PaintBars(g, left, right, count, yOf, min, max);
            else PaintLines(g, left, right, count, yOf);

            PaintRules(g, left, right, yOf);
        }

        private void PaintLegend(Graphics g)
        {
            int sh = SmallHeight;
            int box = T.S(10);
            int x = Pad;
            foreach (ChartSeries s in series)
            {
                Ui.Fill(g, new RectangleF(x, yLegend + (sh - box) / 2f, box, box), T.F(2), s.Color);
                x += box + T.S(6);
                Ui.TextAt(g, s.Name, T.Small, Palette.Text, x, yLegend);
                x += Ui.Measure(s.Name, T.Small).Width + T.S(18);
            }
        }

        private void PaintEmpty(Graphics g)
        {
            RectangleF area = new RectangleF(Pad, yPlot, Width - Pad * 2, plotH);
            Ui.Fill(g, area, T.F(8), Palette.Page);
            if (string.IsNullOrEmpty(emptyText)) return;
            // Ui draws wrapped text from the left, so a long text wraps in a narrower box that is
            // itself centred; a short one is centred exactly.
            int w = Ui.Measure(emptyText, T.Body).Width;
            int max = Math.Min((int)area.Width - T.S(40), T.S(420));
            if (w <= max)
            {
                Ui.TextAt(g, emptyText, T.Body, Palette.Muted, (int)(area.X + (area.Width - w) / 2),
                    (int)(area.Y + (area.Height - Ui.Measure("Ag", T.Body).Height) / 2));
                return;
            }
            int h = Ui.WrappedHeight(emptyText, T.Body, max);
            Ui.Wrapped(g, emptyText, T.Body, Palette.Muted, new Rectangle((int)(area.X + (area.Width - max) / 2),
                (int)(area.Y + (area.Height - h) / 2), max, h));
        }

        /// <summary>One label under x, centred and kept inside the card.</summary>
        private void XLabel(Graphics g, string text, float x, int maxWidth)
        {
            if (string.IsNullOrEmpty(text)) return;
            int w = Math.Min(Ui.Measure(text, T.Small).Width, maxWidth);
            int lx = (int)Math.Round(x - w / 2f);
            lx = Math.Max(Pad, Math.Min(Width - Pad - w, lx));
            Ui.TextFit(g, text, T.Small, Palette.Muted, lx, yLabels, w);
        }

        private void PaintLines(Graphics g, int left, int right, int count, Func<double, float> yOf)
        {
            if (count == 0) return;
            // A small inset keeps the end points and their dots off the plot's edges.
            float inset = T.F(6);
            float span = right - left - inset * 2;
            Func<int, float> xOf = delegate(int i)
            {
                return count == 1 ? left + (right - left) / 2f : left + inset + span * i / (count - 1);
            };

            for (int i = 0; i < labels.Count; i++)
                XLabel(g, labels[i], xOf(i), Width - Pad * 2);

            SmoothingMode old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float dot = T.F(3);
            foreach (ChartSeries s in series)
            {
                if (s.Values == null) continue;
                using (Pen pen = new Pen(s.Color, T.F(2)))
                using (SolidBrush fill = new SolidBrush(s.Color))
                {
                    pen.LineJoin = LineJoin.Round;
                    // Each run of numbers between gaps is one polyline; a run of one point has no
                    // line to show it, so it is drawn as a dot.
                    List<PointF> run = new List<PointF>();
                    for (int i = 0; i <= s.Values.Count; i++)
                    {
                        if (i < s.Values.Count && !double.IsNaN(s.Values[i]))
                        {
                            run.Add(new PointF(xOf(i), yOf(s.Values[i])));
                            continue;
                        }
                        if (run.Count == 1)
                            g.FillEllipse(fill, run[0].X - dot, run[0].Y - dot, dot * 2, dot * 2);
                        else if (run.Count > 1)
                            g.DrawLines(pen, run.ToArray());
                        run.Clear();
                    }
                }
            }
            g.SmoothingMode = old;
        }

        private void PaintBars(Graphics g, int left, int right, int count, Func<double, float> yOf,
                               double min, double max)
        {
            if (count == 0) return;
            float group = (right - left) / (float)count;
            float gap = T.F(3);
            // Bars take about 70% of their group, leaving air between groups, and stay no wider
            // than 28 so a few bars don't turn into blocks.
            float bar = Math.Min(T.F(28), (group * 0.7f - gap * (series.Length - 1)) / series.Length);
            float used = bar * series.Length + gap * (series.Length - 1);
            float baseline = yOf(Math.Max(min, Math.Min(max, 0)));

            for (int i = 0; i < count; i++)
            {
                float gx = left + group * i;
                if (i < labels.Count) XLabel(g, labels[i], gx + group / 2, (int)group - T.S(4));
                float x = gx + (group - used) / 2;
                foreach (ChartSeries s in series)
                {
                    if (s.Values != null && i < s.Values.Count && !double.IsNaN(s.Values[i]))
                    {
                        float vy = yOf(s.Values[i]);
                        RectangleF r = new RectangleF(x, Math.Min(vy, baseline), bar, Math.Abs(baseline - vy));
                        if (r.Height > 0) Ui.Fill(g, r, Math.Min(T.F(3), r.Height / 2), s.Color);
                    }
                    x += bar + gap;
                }
            }
        }

        private void PaintRules(Graphics g, int left, int right, Func<double, float> yOf)
        {
            int sh = SmallHeight;
            foreach (ChartLine l in lines)
            {
                if (double.IsNaN(l.Value)) continue;
                float ly = yOf(l.Value);
                using (Pen pen = new Pen(l.Color, T.F(1.5f)))
                {
                    pen.DashStyle = DashStyle.Dash;
                    g.DrawLine(pen, left, ly, right, ly);
                }
                if (string.IsNullOrEmpty(l.Label)) continue;
                int w = Ink.Width(g, l.Label, T.Small);
                int ty = (int)ly - sh - T.S(3);
                // A line near the top has no room above it within the plot, so its label goes
                // under it.
                if (ty < yPlot) ty = (int)ly + T.S(3);
                // A white backing keeps the label readable where the data runs through it.
                Ui.Fill(g, new RectangleF(right - w - T.S(4), ty, w + T.S(4), sh), T.F(3), Palette.Card);
                Ui.TextAt(g, l.Label, T.Small, l.Color, right - w, ty);
            }
        }
    }
}
