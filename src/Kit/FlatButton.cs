/*
 * A custom-painted button that sizes itself from its text, an optional icon glyph and the theme,
 * and repaints whenever its look could change. The property setters, SetTheme and text changes all
 * run SizeToContent and then Invalidate. Mouse and key handlers keep the hover and down flags that
 * OnPaint reads to pick each kind's colours. SizeToContent and OnPaint use the same padding and
 * glyph gap, so the drawn content fits the measured size.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>
    /// A flat, self-sizing button: filled for Primary, outlined for Secondary, plain coloured text
    /// for Link. It takes focus with Tab and clicks with Space or Enter as well as the mouse.
    /// </summary>
    internal sealed class FlatButton : Control
    {
        /// <summary>
        /// SizeToContent returns early while this is null, but OnPaint reads it without a check.
        /// </summary>
        private Theme theme;
        private ButtonKind kind;
        private string glyph;
        private bool compact;
        /// <summary>
        /// Hover and down only choose paint colours; the click itself comes from the base Control
        /// or from OnKeyDown.
        /// </summary>
        private bool hover;
        private bool down;

        public FlatButton(Theme t, string text, ButtonKind kind, string glyph)
        {
            // Selectable lets Focus() and Tab reach this control, and ResizeRedraw repaints it
            // whenever its size changes.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
            // The theme and glyph are set before Text, because a change to Text runs
            // SizeToContent.
            theme = t;
            this.kind = kind;
            this.glyph = glyph;
            Text = text;
            TabStop = true;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.PushButton;
            // Buttons sit on white cards and the white header.
            BackColor = Palette.Card;
            Font = t.Body;
            // Setting Text to an empty string raises no change event, so the size is computed here
            // as well.
            SizeToContent();
        }

        public ButtonKind Kind
        {
            get { return kind; }
            // All kinds share one size, so a new kind only needs a repaint.
            set { if (kind == value) return; kind = value; Invalidate(); }
        }

        public string Glyph
        {
            get { return glyph; }
            set { if (glyph == value) return; glyph = value; SizeToContent(); Invalidate(); }
        }

        /// <summary>Less padding, for buttons inside table rows.</summary>
        public bool Compact
        {
            get { return compact; }
            set { if (compact == value) return; compact = value; SizeToContent(); Invalidate(); }
        }

        public void SetTheme(Theme t)
        {
            theme = t;
            Font = t.Body;
            SizeToContent();
            Invalidate();
        }

        /// <summary>
        /// Without an icon font the glyph is neither measured nor drawn, so it takes no width.
        /// </summary>
        private bool ShowsGlyph { get { return theme.Icons != null && !string.IsNullOrEmpty(glyph); } }

        private void SizeToContent()
        {
            if (theme == null) return;
            int pad = theme.S(compact ? 8 : 14);
            int w = string.IsNullOrEmpty(Text) ? 0 : Ui.Measure(Text, theme.Body).Width;
            // The gap between glyph and text is added only when there is text, so a glyph-only
            // button keeps even padding on both sides.
            if (ShowsGlyph) w += Ui.Measure(glyph, theme.Icons).Width + (w > 0 ? theme.S(8) : 0);
            Size = new Size(w + pad * 2, theme.S(compact ? 28 : 34));
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            SizeToContent();
            Invalidate();
        }

        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        /// <summary>
        /// Clearing down here stops the pressed colour from staying after the pointer leaves with
        /// the button held.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; down = false; Invalidate(); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button shows the pressed look.
            if (e.Button != MouseButtons.Left) return;
            down = true;
            // Taking focus on press lets a later Space or Enter act on this button.
            Focus();
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            down = false;
            Invalidate();
        }

        // Space and Enter would otherwise be taken by the form before the button sees them.
        protected override bool IsInputKey(Keys keyData)
        {
            return keyData == Keys.Space || keyData == Keys.Enter || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode != Keys.Space && e.KeyCode != Keys.Enter) return;
            // SuppressKeyPress also stops the KeyPress that would follow this key.
            e.Handled = true;
            e.SuppressKeyPress = true;
            // A disabled button still takes the key but raises no Click.
            if (Enabled) OnClick(EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The half-pixel inset keeps the one-pixel outline inside the control's bounds.
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            float radius = theme.F(6);
            Color fore;
            if (!Enabled)
            {
                fore = Palette.Faint;
                // A disabled Link keeps no fill, only faint text.
                if (kind != ButtonKind.Link) Ui.Fill(g, r, radius, Palette.Track);
            }
            else if (kind == ButtonKind.Primary)
            {
                fore = Color.White;
                // Down is tested before hover, so a held press shows the darker colour even under
                // the pointer.
                Ui.Fill(g, r, radius, down ? ControlPaint.Dark(Palette.Indigo, 0.1f) : hover ? ControlPaint.Light(Palette.Indigo, 0.2f) : Palette.Indigo);
            }
            else if (kind == ButtonKind.Secondary)
            {
                fore = Palette.Text;
                Ui.Fill(g, r, radius, down ? Palette.Border : hover ? Palette.Track : Palette.Card);
                Ui.Outline(g, r, radius, Palette.Border);
            }
            else
            {
                fore = hover ? ControlPaint.Dark(Palette.Indigo, 0.1f) : Palette.Indigo;
                if (hover || down) Ui.Fill(g, r, radius, Palette.Track);
            }

            // Same padding as SizeToContent, so the glyph and text start where they were measured.
            int pad = theme.S(compact ? 8 : 14);
            int x = pad;
            if (ShowsGlyph)
            {
                Size gs = Ui.Measure(glyph, theme.Icons);
                Ui.TextAt(g, glyph, theme.Icons, fore, x, (Height - gs.Height) / 2);
                x += gs.Width + theme.S(8);
            }
            if (!string.IsNullOrEmpty(Text))
                Ui.TextAt(g, Text, theme.Body, fore, x, (Height - Ui.Measure(Text, theme.Body).Height) / 2);
            // ShowFocusCues is false until keyboard cues are shown, so a mouse click alone draws
            // no focus rectangle.
            if (Focused && ShowFocusCues)
                ControlPaint.DrawFocusRectangle(g, new Rectangle(2, 2, Width - 4, Height - 4));
        }
    }
}
