using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>
    /// A banner across the page in the pale colour of its tone, with a strong stripe on the left,
    /// its text and an optional action button. It has no title.
    /// </summary>
    internal sealed class NoticeCard : CardBase
    {
        private Tone tone = Tone.Info;
        private string text = "";
        private FlatButton button;

        private Rectangle textBounds;

        public NoticeCard(Theme t) : base(t)
        {
        }

        /// <summary>False for empty text: the window then leaves the card out.</summary>
        public bool HasContent { get { return !string.IsNullOrEmpty(text); } }

        public void Set(Tone tone, string text, string actionText, Action action)
        {
            this.tone = tone;
            this.text = text ?? "";
            if (button != null)
            {
                Controls.Remove(button);
                button.Dispose();
                button = null;
            }
            if (!string.IsNullOrEmpty(actionText) && action != null)
            {
                button = new FlatButton(T, actionText, ButtonKind.Secondary, null);
                // The button sits on the pale banner, so its corners take the banner's colour
                // instead of the card white.
                button.BackColor = Palette.Soft(tone);
                button.Click += delegate { action(); };
                AddButton(button);
            }
            ContentChanged();
        }

        // The banner is slimmer than a card: less room above and below the text.
        private int VPad { get { return T.S(14); } }

        // The stripe and the gap after it, before the text.
        private int Indent { get { return T.S(4) + T.S(14); } }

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
        /// With apply false it only returns the height; with apply true it also places the button
        /// and stores where the text is drawn. Both modes add the same heights.
        /// </summary>
        private int Arrange(int width, bool apply)
        {
            int x = Pad + Indent;
            int cw = Math.Max(T.S(120), width - x - Pad);
            int y = VPad;

            if (button == null)
            {
                int th = Ui.WrappedHeight(text, T.Body, cw);
                if (apply) textBounds = new Rectangle(x, y, cw, th);
                return y + th + VPad;
            }

            if (apply) button.SetTheme(T);
            int bw = button.Width;
            int bh = button.Height;
            int gap = T.S(16);
            // The button goes beside the text while that leaves the text a readable width, and
            // under it otherwise.
            if (cw - bw - gap >= T.S(280))
            {
                int tw = cw - bw - gap;
                int th = Ui.WrappedHeight(text, T.Body, tw);
                int h = Math.Max(th, bh);
                if (apply)
                {
                    textBounds = new Rectangle(x, y + (h - th) / 2, tw, th);
                    button.Location = new Point(x + cw - bw, y + (h - bh) / 2);
                }
                return y + h + VPad;
            }

            int wh = Ui.WrappedHeight(text, T.Body, cw);
            if (apply)
            {
                textBounds = new Rectangle(x, y, cw, wh);
                button.Location = new Point(x, y + wh + T.S(10));
            }
            return y + wh + T.S(10) + bh + VPad;
        }

        protected override void PaintContent(Graphics g)
        {
            // The base has drawn a white card; the banner covers it in the tone's colours.
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Ui.Fill(g, r, T.F(10), Palette.Soft(tone));
            Ui.Outline(g, r, T.F(10), Blend(Palette.Of(tone), Palette.Soft(tone)));
            Ui.Fill(g, new RectangleF(Pad, VPad, T.S(4), Height - VPad * 2), T.F(2), Palette.Of(tone));
            Ui.Wrapped(g, text, T.Body, Palette.Text, textBounds);
        }

        // Halfway between the strong and the pale colour, so the border reads as part of the banner.
        private static Color Blend(Color a, Color b)
        {
            return Color.FromArgb((a.R + b.R) / 2, (a.G + b.G) / 2, (a.B + b.B) / 2);
        }
    }
}
