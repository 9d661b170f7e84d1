// Stand-in for Eto.Drawing (Eto UI toolkit, not served here): the value types the dialogs use, mapped to System.Drawing.
using SD = System.Drawing;

namespace Eto.Drawing
{
    public struct Size
    {
        public int Width, Height;
        public Size(int width, int height) { Width = width; Height = height; }
        internal SD.Size ToSD() => new SD.Size(Width, Height);
    }

    public struct Padding
    {
        public int Left, Top, Right, Bottom;
        public Padding(int all) : this(all, all, all, all) { }
        public Padding(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public static implicit operator Padding(int all) => new Padding(all);
    }

    public struct Color
    {
        public float R, G, B, A;
        public Color(float red, float green, float blue, float alpha = 1f) { R = red; G = green; B = blue; A = alpha; }
        internal SD.Color ToSD() => SD.Color.FromArgb((int)(A * 255), (int)(R * 255), (int)(G * 255), (int)(B * 255));
        internal static Color FromSD(SD.Color c) => new Color(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f);
    }

    public static class Colors
    {
        public static Color Gray => new Color(128 / 255f, 128 / 255f, 128 / 255f);
        public static Color Red => new Color(1, 0, 0);
        public static Color Green => new Color(0, 128 / 255f, 0);
    }

    public enum FontStyle { None = 0 }

    public enum SystemFont { Default, Bold }

    public class Font
    {
        internal readonly SD.Font Native;
        public Font(SystemFont systemFont, float size = 0)
        {
            var basis = SD.SystemFonts.DefaultFont;
            Native = new SD.Font(basis.FontFamily, size > 0 ? size : basis.Size, systemFont == SystemFont.Bold ? SD.FontStyle.Bold : SD.FontStyle.Regular);
        }
        public Font(string family, float size, FontStyle style = FontStyle.None)
        {
            Native = new SD.Font(family, size, (SD.FontStyle)(int)style);
        }
    }
}
