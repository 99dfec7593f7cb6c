using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>
    /// A white card in the window's grid. A card measures its height for a width in
    /// MeasureHeight, places its child controls in LayoutChildren and draws the rest in
    /// PaintContent; the base draws the background, the border and the title.
    /// </summary>
    internal class CardBase : Control
    {
        private string title;
        private string titleNote;

        public CardBase(Theme t)
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            T = t;
            Span = 12;
            BackColor = Palette.Page;
            ForeColor = Palette.Text;
            Font = t.Body;
        }

        public Theme T { get; private set; }

        /// <summary>Columns out of 12 that the card takes in a wide window.</summary>
        public int Span { get; set; }

        public string Title
        {
            get { return title; }
            set { title = value; Invalidate(); }
        }

        /// <summary>Muted text beside the title.</summary>
        public string TitleNote
        {
            get { return titleNote; }
            set { titleNote = value; Invalidate(); }
        }

        public int Pad { get { return T.S(20); } }

        /// <summary>The room the title takes above the content, 0 without a title.</summary>
        public int TitleHeight
        {
            get { return string.IsNullOrEmpty(title) ? 0 : Ui.Measure("Ag", T.Title).Height + T.S(12); }
        }

        public void AddButton(FlatButton b)
        {
            Controls.Add(b);
        }

        public virtual int MeasureHeight(int width)
        {
            return Pad * 2 + TitleHeight;
        }

        protected virtual void LayoutChildren() { }

        protected virtual void PaintContent(Graphics g) { }

        /// <summary>
        /// For cards whose data changed: the window lays the grid out again when the height the
        /// card needs is no longer the height it has.
        /// </summary>
        protected void ContentChanged()
        {
            if (Width > 0 && MeasureHeight(Width) != Height)
            {
                AppWindow w = FindForm() as AppWindow;
                if (w != null) w.Relayout();
            }
            LayoutChildren();
            Invalidate();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            LayoutChildren();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Ui.Fill(g, r, T.F(10), Palette.Card);
            Ui.Outline(g, r, T.F(10), Palette.Border);
            if (!string.IsNullOrEmpty(title))
            {
                int w = Ui.Measure(title, T.Title).Width;
                Ui.TextFit(g, title, T.Title, Palette.Text, Pad, Pad, Width - Pad * 2);
                if (!string.IsNullOrEmpty(titleNote))
                {
                    int x = Pad + w + T.S(10);
                    int y = Pad + (Ui.Measure("Ag", T.Title).Height - Ui.Measure("Ag", T.Small).Height) / 2 + T.S(1);
                    Ui.TextFit(g, titleNote, T.Small, Palette.Muted, x, y, Width - Pad - x);
                }
            }
            PaintContent(g);
        }
    }
}
