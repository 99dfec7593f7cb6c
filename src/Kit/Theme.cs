using System;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    internal enum Tone { Neutral, Info, Good, Warn, Bad }

    internal enum ButtonKind { Primary, Secondary, Link }

    internal enum MarkStyle { Power }

    internal static class Palette
    {
        public static readonly Color Page = Color.FromArgb(243, 244, 248);
        public static readonly Color Card = Color.White;
        public static readonly Color Text = Color.FromArgb(28, 31, 38);
        public static readonly Color Muted = Color.FromArgb(96, 102, 116);
        public static readonly Color Faint = Color.FromArgb(160, 165, 176);
        public static readonly Color Border = Color.FromArgb(222, 225, 232);
        public static readonly Color Track = Color.FromArgb(236, 238, 243);
        public static readonly Color Indigo = Color.FromArgb(79, 70, 229);
        public static readonly Color Amber = Color.FromArgb(217, 140, 20);
        public static readonly Color Green = Color.FromArgb(22, 150, 90);
        public static readonly Color Blue = Color.FromArgb(37, 110, 220);
        public static readonly Color Red = Color.FromArgb(210, 50, 50);
        public static readonly Color[] Series =
        {
            Indigo, Color.FromArgb(14, 165, 180), Amber, Green, Color.FromArgb(200, 80, 160), Color.FromArgb(120, 130, 150)
        };

        /// <summary>The strong colour of a tone, for text, icons and stripes.</summary>
        public static Color Of(Tone tone)
        {
            switch (tone)
            {
                case Tone.Info: return Blue;
                case Tone.Good: return Green;
                case Tone.Warn: return Amber;
                case Tone.Bad: return Red;
                default: return Muted;
            }
        }

        /// <summary>The pale colour of a tone, for chip and banner backgrounds.</summary>
        public static Color Soft(Tone tone)
        {
            Color c = Of(tone);
            // One part colour to seven parts white keeps the strong colour readable on top.
            return Color.FromArgb((c.R + 7 * 255) / 8, (c.G + 7 * 255) / 8, (c.B + 7 * 255) / 8);
        }
    }

    /// <summary>
    /// Fonts and the screen's scale. Every size in the Kit and the app is written in design units
    /// for 96 DPI and goes through S or F.
    /// </summary>
    internal sealed class Theme
    {
        private readonly float scale;

        public Theme(float dpi)
        {
            scale = dpi > 0 ? dpi / 96f : 1f;
            Body = new Font("Segoe UI", 9.75f);
            BodyBold = new Font("Segoe UI", 9.75f, FontStyle.Bold);
            Small = new Font("Segoe UI", 8.25f);
            Label = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            Title = new Font("Segoe UI", 11.25f, FontStyle.Bold);
            Value = new Font("Segoe UI", 21.75f, FontStyle.Bold);
            Heading = new Font("Segoe UI", 14.25f, FontStyle.Bold);
            // A font that is not installed is silently replaced, so the glyph font is looked up by
            // name: without it the private-use glyph codes would draw as boxes.
            using (InstalledFontCollection fonts = new InstalledFontCollection())
            {
                string name = new[] { "Segoe Fluent Icons", "Segoe MDL2 Assets" }
                    .FirstOrDefault(n => fonts.Families.Any(f => f.Name == n));
                if (name != null) Icons = new Font(name, 10.5f);
            }
        }

        public Font Body { get; private set; }
        public Font BodyBold { get; private set; }
        public Font Small { get; private set; }
        public Font Label { get; private set; }
        public Font Title { get; private set; }
        public Font Value { get; private set; }
        public Font Heading { get; private set; }
        /// <summary>Null when no icon font is installed; glyphs are then left out.</summary>
        public Font Icons { get; private set; }

        public int S(int v) { return (int)Math.Round(v * scale); }
        public float F(float v) { return v * scale; }
    }
}
