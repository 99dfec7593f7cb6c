using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>
    /// The app's window: a header with the mark, the product name, a subtitle and buttons, and
    /// under it a scrolling page of cards in a 12-column grid. The page shows a busy view while
    /// data load, a message card when they can't, and the cards once they are in.
    /// </summary>
    internal class AppWindow : Form
    {
        private readonly Panel page;
        private readonly ToolTip tips = new ToolTip();
        private CardBase[] cards = new CardBase[0];
        private bool laying;

        public AppWindow(MarkStyle mark)
        {
            float dpi;
            using (Graphics g = CreateGraphics()) dpi = g.DpiX;
            T = new Theme(dpi);
            Text = AppInfo.ProductName;
            Font = T.Body;
            BackColor = Palette.Page;
            StartPosition = FormStartPosition.CenterScreen;

            page = new Panel();
            page.Dock = DockStyle.Fill;
            page.AutoScroll = true;
            page.BackColor = Palette.Page;
            page.Resize += delegate { Relayout(); };
            Controls.Add(page);

            Header = new HeaderBar(T, mark);
            Header.Dock = DockStyle.Top;
            Controls.Add(Header);
        }

        public Theme T { get; private set; }
        public HeaderBar Header { get; private set; }
        public string PrivacyText { get; set; }

        /// <summary>The starting size, in design units, kept within the screen.</summary>
        public Size InitialSize
        {
            get { return Size; }
            set
            {
                Rectangle screen = Screen.PrimaryScreen.WorkingArea;
                Size = new Size(Math.Min(T.S(value.Width), screen.Width), Math.Min(T.S(value.Height), screen.Height));
            }
        }

        public Size MinimumWindowSize
        {
            get { return MinimumSize; }
            set { MinimumSize = new Size(T.S(value.Width), T.S(value.Height)); }
        }

        public FlatButton AddHeaderButton(string text, string glyph, ButtonKind kind, string tooltip, Action action)
        {
            FlatButton b = new FlatButton(T, text, kind, glyph);
            b.Click += delegate { action(); };
            if (!string.IsNullOrEmpty(tooltip)) tips.SetToolTip(b, tooltip);
            Header.Add(b);
            return b;
        }

        /// <summary>Privacy, and the app's page on the maker's site.</summary>
        public void AddStandardButtons(string sitePath)
        {
            AddHeaderButton("Privacy", "\uE72E", ButtonKind.Link, "What this app reads and sends", delegate
            {
                MessageBox.Show(this, PrivacyText ?? "", "Privacy · " + AppInfo.ProductName,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
            AddHeaderButton("Website", "\uE774", ButtonKind.Link, "Open the app's page on lanmelio.com", delegate
            {
                Links.Open(this, "https://lanmelio.com" + sitePath);
            });
        }

        public void SetSubtitle(string text)
        {
            Header.Subtitle = text;
        }

        public void ShowBusy(string title, string detail)
        {
            UseWaitCursor = true;
            MessageCard busy = new MessageCard(T, Tone.Info, title, detail);
            ShowCards(new CardBase[] { busy });
        }

        public MessageCard ShowMessage(Tone tone, string title, string detail)
        {
            MessageCard card = new MessageCard(T, tone, title, detail);
            ShowCards(new CardBase[] { card });
            ContentReady();
            return card;
        }

        /// <summary>Ends the busy state once the page holds what was loaded.</summary>
        public void ContentReady()
        {
            UseWaitCursor = false;
        }

        /// <summary>Replaces the page with these cards.</summary>
        public void ShowCards(CardBase[] list)
        {
            page.SuspendLayout();
            // Cards that stay on the new page are kept; the rest are taken off (not disposed, as
            // the app reuses its cards from one load to the next), except throwaway messages.
            foreach (CardBase old in cards)
                if (Array.IndexOf(list, old) < 0)
                {
                    page.Controls.Remove(old);
                    if (old is MessageCard) old.Dispose();
                }
            cards = list;
            foreach (CardBase c in list)
                if (c.Parent != page) page.Controls.Add(c);
            page.ResumeLayout(false);
            page.AutoScrollPosition = Point.Empty;
            Relayout();
        }

        /// <summary>
        /// Measures and places the cards again: rows of up to 12 columns, each row as tall as its
        /// tallest card. In a narrow window every card takes the full width.
        /// </summary>
        public void Relayout()
        {
            // Placing a card resizes it, and a card's own layout may ask for this again.
            if (laying || page == null) return;
            laying = true;
            try
            {
                int margin = T.S(16), gap = T.S(16);
                // The scroll bar's width is always left free, so showing it never re-flows the grid.
                int width = Math.Max(T.S(300), page.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - margin * 2);
                double col = (width - 11 * gap) / 12.0;
                bool narrow = col * 6 + gap * 5 < T.S(380);
                Point scroll = page.AutoScrollPosition;
                int y = margin;
                List<CardBase> row = new List<CardBase>();
                int used = 0;
                foreach (CardBase c in cards.Concat(new CardBase[] { null }))
                {
                    int span = c == null ? 0 : narrow ? 12 : Math.Max(1, Math.Min(12, c.Span));
                    if (c == null || used + span > 12)
                    {
                        y = PlaceRow(row, y, margin, gap, col, narrow, scroll) + gap;
                        row.Clear();
                        used = 0;
                    }
                    if (c == null) break;
                    row.Add(c);
                    used += span;
                }
                Control pad = page.Controls.OfType<Label>().FirstOrDefault();
                if (pad == null) { pad = new Label(); pad.Size = new Size(1, 1); page.Controls.Add(pad); }
                // An empty control at the bottom leaves a margin under the last card when scrolled down.
                pad.Location = new Point(0, y - gap + margin - 1 + scroll.Y);
            }
            finally { laying = false; }
        }

        private int PlaceRow(List<CardBase> row, int y, int margin, int gap, double col, bool narrow, Point scroll)
        {
            if (row.Count == 0) return y - gap;
            int x = margin;
            int[] widths = row.Select(c => (int)Math.Round(col * (narrow ? 12 : c.Span) + gap * ((narrow ? 12 : c.Span) - 1))).ToArray();
            int height = 0;
            for (int i = 0; i < row.Count; i++) height = Math.Max(height, row[i].MeasureHeight(widths[i]));
            for (int i = 0; i < row.Count; i++)
            {
                row[i].Bounds = new Rectangle(x + scroll.X, y + scroll.Y, widths[i], height);
                x += widths[i] + gap;
            }
            return y + height;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Relayout();
        }
    }

    /// <summary>The top band: the app's mark, the product name with a subtitle, and buttons on the right.</summary>
    internal sealed class HeaderBar : Control
    {
        private readonly Theme t;
        private readonly MarkStyle mark;
        private readonly List<FlatButton> buttons = new List<FlatButton>();
        private string subtitle;

        public HeaderBar(Theme t, MarkStyle mark)
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            this.t = t;
            this.mark = mark;
            BackColor = Palette.Card;
            Height = t.S(72);
        }

        public string Subtitle
        {
            get { return subtitle; }
            set { subtitle = value; Invalidate(); }
        }

        public void Add(FlatButton b)
        {
            buttons.Add(b);
            Controls.Add(b);
            b.VisibleChanged += delegate { LayoutButtons(); };
            LayoutButtons();
        }

        public void Relabel(FlatButton b, string text)
        {
            b.Text = text;
            LayoutButtons();
        }

        /// <summary>Right-aligns the visible buttons in the order they were added.</summary>
        public void LayoutButtons()
        {
            int x = Width - t.S(16);
            for (int i = buttons.Count - 1; i >= 0; i--)
            {
                FlatButton b = buttons[i];
                if (!b.Visible) continue;
                x -= b.Width;
                b.Location = new Point(x, (Height - b.Height) / 2);
                x -= t.S(8);
            }
            Invalidate();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            LayoutButtons();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int size = t.S(36);
            int x = t.S(20), y = (Height - size) / 2;
            if (mark == MarkStyle.Power) DrawPowerMark(g, new Rectangle(x, y, size, size));
            x += size + t.S(12);
            int left = buttons.Where(b => b.Visible).Select(b => b.Left).DefaultIfEmpty(Width).Min() - t.S(12);
            int nameH = Ui.Measure("Ag", t.Heading).Height;
            int subH = string.IsNullOrEmpty(subtitle) ? 0 : Ui.Measure("Ag", t.Small).Height;
            int top = (Height - nameH - subH) / 2;
            Ui.TextFit(g, AppInfo.ProductName, t.Heading, Palette.Text, x, top, left - x);
            if (subH > 0) Ui.TextFit(g, subtitle, t.Small, Palette.Muted, x, top + nameH, left - x);
            using (Pen line = new Pen(Palette.Border, 1))
                g.DrawLine(line, 0, Height - 1, Width, Height - 1);
        }

        /// <summary>A lightning bolt on an indigo tile.</summary>
        private void DrawPowerMark(Graphics g, Rectangle r)
        {
            Ui.Fill(g, r, t.F(8), Palette.Indigo);
            float w = r.Width, h = r.Height;
            PointF[] bolt =
            {
                new PointF(r.X + w * 0.56f, r.Y + h * 0.16f), new PointF(r.X + w * 0.28f, r.Y + h * 0.56f),
                new PointF(r.X + w * 0.48f, r.Y + h * 0.56f), new PointF(r.X + w * 0.42f, r.Y + h * 0.84f),
                new PointF(r.X + w * 0.72f, r.Y + h * 0.42f), new PointF(r.X + w * 0.52f, r.Y + h * 0.42f)
            };
            SmoothingMode old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush b = new SolidBrush(Color.White)) g.FillPolygon(b, bolt);
            g.SmoothingMode = old;
        }
    }

    /// <summary>A card with a tone, a title, a detail line and action buttons: the busy view and errors.</summary>
    internal sealed class MessageCard : CardBase
    {
        private readonly Tone tone;
        private readonly string detail;
        private readonly List<FlatButton> actions = new List<FlatButton>();

        public MessageCard(Theme t, Tone tone, string title, string detail) : base(t)
        {
            this.tone = tone;
            this.detail = detail;
            Title = title;
        }

        public void AddAction(string text, ButtonKind kind, string glyph, Action action)
        {
            FlatButton b = new FlatButton(T, text, kind, glyph);
            b.Click += delegate { action(); };
            actions.Add(b);
            AddButton(b);
            ContentChanged();
        }

        private int DetailWidth(int width) { return Math.Max(T.S(100), width - Pad * 2); }

        public override int MeasureHeight(int width)
        {
            int h = Pad + TitleHeight + Ui.WrappedHeight(detail, T.Body, DetailWidth(width));
            if (actions.Count > 0) h += T.S(16) + actions.Max(b => b.Height);
            return h + Pad;
        }

        protected override void LayoutChildren()
        {
            int x = Pad;
            int y = Pad + TitleHeight + Ui.WrappedHeight(detail, T.Body, DetailWidth(Width)) + T.S(16);
            foreach (FlatButton b in actions)
            {
                b.Location = new Point(x, y);
                x += b.Width + T.S(8);
            }
        }

        protected override void PaintContent(Graphics g)
        {
            Ui.Fill(g, new RectangleF(T.S(8), Pad, T.S(4), Height - Pad * 2), T.F(2), Palette.Of(tone));
            Ui.Wrapped(g, detail, T.Body, Palette.Muted,
                new Rectangle(Pad, Pad + TitleHeight, DetailWidth(Width), Height));
        }
    }

    internal static class ControlTasks
    {
        /// <summary>
        /// Runs work on a pool thread and hands its result, or its exception, to done or failed on
        /// the control's UI thread. A result that arrives after the control is gone is dropped.
        /// Quiet work leaves the cursor alone.
        /// </summary>
        public static void RunAsync<T>(this Control control, Func<T> work, Action<T> done, Action<Exception> failed, bool quiet = false)
        {
            Form form = control.FindForm() ?? control as Form;
            if (!quiet && form != null) form.UseWaitCursor = true;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                T result = default(T);
                Exception error = null;
                try { result = work(); }
                catch (Exception ex) { error = ex; }
                MethodInvoker back = delegate
                {
                    if (control.IsDisposed) return;
                    if (!quiet && form != null) form.UseWaitCursor = false;
                    if (error != null) failed(error); else done(result);
                };
                try { if (!control.IsDisposed && control.IsHandleCreated) control.BeginInvoke(back); }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            });
        }
    }
}
