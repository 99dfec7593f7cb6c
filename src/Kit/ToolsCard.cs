using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>The last card of the page: one line about the maker's other tools and a link.</summary>
    internal sealed class ToolsCard : CardBase
    {
        private const string Url = "https://lanmelio.com/apps";
        private const string Line = "More small, free tools for your PC, from the same maker.";

        private readonly FlatButton link;
        private Rectangle textBounds;

        public ToolsCard(Theme t, AppWindow owner) : base(t)
        {
            Title = "More tools";
            link = new FlatButton(t, "See all tools", ButtonKind.Link, null);
            link.Click += delegate { Links.Open(owner, Url); };
            AddButton(link);
        }

        public override int MeasureHeight(int width)
        {
            return Arrange(width, false);
        }

        protected override void LayoutChildren()
        {
            // Link is null only while the constructor is still running.
            if (Width <= 0 || link == null) return;
            Arrange(Width, true);
        }

        /// <summary>
        /// With apply false it only returns the height; with apply true it also places the link
        /// and stores where the line is drawn. Both modes add the same heights.
        /// </summary>
        private int Arrange(int width, bool apply)
        {
            int cw = Math.Max(T.S(160), width - Pad * 2);
            int y = Pad + TitleHeight;
            if (apply) link.SetTheme(T);
            int bw = link.Width;
            int bh = link.Height;
            int tw = Ui.Measure(Line, T.Body).Width;

            // A link button draws its text inside its own padding: beside the line the gap before
            // it is small for that reason, and under the line it is pulled left by the padding so
            // its text lines up with the line's.
            int inset = T.S(14);

            // The link follows the line when both fit on one row, and goes under it otherwise.
            if (tw + T.S(4) + bw <= cw)
            {
                int th = Ui.Measure(Line, T.Body).Height;
                if (apply)
                {
                    textBounds = new Rectangle(Pad, y + (bh - th) / 2, tw, th);
                    link.Location = new Point(Pad + tw + T.S(4), y);
                }
                return y + Math.Max(th, bh) + Pad;
            }

            int wh = Ui.WrappedHeight(Line, T.Body, cw);
            if (apply)
            {
                textBounds = new Rectangle(Pad, y, cw, wh);
                link.Location = new Point(Pad - inset, y + wh + T.S(8));
            }
            return y + wh + T.S(8) + bh + Pad;
        }

        protected override void PaintContent(Graphics g)
        {
            Ui.Wrapped(g, Line, T.Body, Palette.Muted, textBounds);
        }
    }
}
