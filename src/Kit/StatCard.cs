using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>
    /// One key figure: a small label (with an optional chip beside it), a large value with its
    /// unit, and a muted line under it. Four of them share a row.
    /// </summary>
    internal sealed class StatCard : CardBase
    {
        private string label;
        private string chipText;
        private string value = "";
        private string unit;
        private string detail;
        private Tone tone = Tone.Neutral;

        private int yValue;
        private int unitX;
        private int yUnit;
        private int valueW;
        private Rectangle detailBounds;

        public StatCard(Theme t, string label) : base(t)
        {
            this.label = label;
            Span = 3;
        }

        public string Label
        {
            get { return label; }
            set { label = value; ContentChanged(); }
        }

        /// <summary>The chip beside the label ("Measured", "Estimate"…); none when empty.</summary>
        public string ChipText
        {
            get { return chipText; }
            set { chipText = value; ContentChanged(); }
        }

        public void Set(string value, string unit, string detail, Tone tone)
        {
            this.value = value ?? "";
            this.unit = unit;
            this.detail = detail;
            this.tone = tone;
            ContentChanged();
        }

        private bool HasChip { get { return !string.IsNullOrEmpty(chipText); } }

        // The label line is as tall as the chip when there is one, so the value does not jump
        // when the chip comes and goes.
        private int LabelLine { get { return Math.Max(Ui.Measure("Ag", T.Body).Height, Ui.ChipHeight(T)); } }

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
        /// With apply false it only returns the height; with apply true it also stores the
        /// positions PaintContent draws at. Both modes add the same heights.
        /// </summary>
        private int Arrange(int width, bool apply)
        {
            int cw = Math.Max(T.S(80), width - Pad * 2);
            int y = Pad;

            y += LabelLine + T.S(6);

            int vh = Ui.Measure("Ag", T.Value).Height;
            Size us = string.IsNullOrEmpty(unit) ? Size.Empty : Ui.Measure(unit, T.Title);
            int gap = us.Width > 0 ? T.S(6) : 0;
            int vw = Math.Min(Ui.Measure(value, T.Value).Width, cw - us.Width - gap);
            if (apply)
            {
                yValue = y;
                valueW = vw;
                unitX = Pad + vw + gap;
                // The unit sits on the value's baseline, roughly: both bottoms line up, less the
                // larger font's deeper descent.
                yUnit = y + vh - us.Height - T.S(4);
            }
            y += vh;

            if (!string.IsNullOrEmpty(detail))
            {
                y += T.S(4);
                int dh = Ui.WrappedHeight(detail, T.Small, cw);
                if (apply) detailBounds = new Rectangle(Pad, y, cw, dh);
                y += dh;
            }
            return y + Pad;
        }

        protected override void PaintContent(Graphics g)
        {
            int cw = Width - Pad * 2;
            int lh = LabelLine;
            int chipW = HasChip ? Ui.ChipWidth(T, chipText) : 0;
            int labelW = Math.Min(Ui.Measure(label, T.Body).Width, cw - (HasChip ? chipW + T.S(8) : 0));
            Ui.TextFit(g, label, T.Body, Palette.Muted, Pad, Pad + (lh - Ui.Measure("Ag", T.Body).Height) / 2, labelW);
            if (HasChip)
                Ui.Chip(g, T, chipText, tone, Pad + labelW + T.S(8), Pad + (lh - Ui.ChipHeight(T)) / 2);

            Color c = tone == Tone.Neutral ? Palette.Text : Palette.Of(tone);
            Ui.TextFit(g, value, T.Value, c, Pad, yValue, valueW);
            if (!string.IsNullOrEmpty(unit))
                Ui.TextAt(g, unit, T.Title, Palette.Muted, unitX, yUnit);
            if (!string.IsNullOrEmpty(detail))
                Ui.Wrapped(g, detail, T.Small, Palette.Muted, detailBounds);
        }
    }
}
