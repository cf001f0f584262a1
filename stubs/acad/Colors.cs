// Part of the plain stand-in for AutoCAD's API: colours (ACI index, true colour, ByLayer/ByBlock) and transparency.
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.Colors
{
    /// <summary>
    /// AutoCAD's enum has further members after ByAci, such as ByPen, Foreground and None; this
    /// stub defines only these four.
    /// </summary>
    public enum ColorMethod { ByLayer = 0xC0, ByBlock = 0xC1, ByColor = 0xC2, ByAci = 0xC3 }

    /// <summary>
    /// Unlike AutoCAD's Color, this stub has no public Red, Green or Blue, no ColorValue and no
    /// colour-book names; the RGB bytes stay private and show only through ColorNameForDisplay.
    /// </summary>
    public sealed class Color
    {
        ColorMethod method; short index; byte r, g, b;

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            var c = new Color();
            if (colorMethod == ColorMethod.ByLayer || (colorMethod == ColorMethod.ByAci && colorIndex == 256)) { c.method = ColorMethod.ByLayer; c.index = 256; }
            else if (colorMethod == ColorMethod.ByBlock || (colorMethod == ColorMethod.ByAci && colorIndex == 0)) { c.method = ColorMethod.ByBlock; c.index = 0; }
            else if (colorMethod == ColorMethod.ByAci && colorIndex > 0 && colorIndex < 256) { c.method = ColorMethod.ByAci; c.index = colorIndex; }
            else throw new ArgumentException("eInvalidInput: colour index " + colorIndex);
            Aci.Rgb(c.index, out c.r, out c.g, out c.b);
            return c;
        }
        public static Color FromRgb(byte red, byte green, byte blue)
        { return new Color { method = ColorMethod.ByColor, r = red, g = green, b = blue, index = Aci.Nearest(red, green, blue) }; }

        public ColorMethod ColorMethod { get { return method; } }
        /// <summary>The ACI index (256 ByLayer, 0 ByBlock); for a true colour the nearest ACI colour.</summary>
        public short ColorIndex { get { return index; } }
        public bool IsByAci { get { return method == ColorMethod.ByAci; } }
        public bool IsByLayer { get { return method == ColorMethod.ByLayer; } }
        public bool IsByBlock { get { return method == ColorMethod.ByBlock; } }
        public string ColorNameForDisplay
        {
            get
            {
                switch (method)
                {
                    case ColorMethod.ByLayer: return "BYLAYER";
                    case ColorMethod.ByBlock: return "BYBLOCK";
                    case ColorMethod.ByColor: return r + "," + g + "," + b;
                    default: return index >= 1 && index <= 7 ? Aci.Names[index] : index.ToString(CultureInfo.InvariantCulture);
                }
            }
        }
        public override bool Equals(object o)
        { var c = o as Color; return c != null && c.method == method && c.index == index && c.r == r && c.g == g && c.b == b; }
        public override int GetHashCode() { return ((int)method << 24) ^ (index << 16) ^ (r << 8) ^ g ^ (b << 4); }
        public override string ToString() { return ColorNameForDisplay; }
    }

    /// <summary>The AutoCAD Color Index palette, built from its pattern: 1-9 fixed colours, 10-249 in 24 hues
    /// (even index full colour, odd index pale) at five brightness levels, 250-255 greys.</summary>
    static class Aci
    {
        internal static readonly string[] Names = { "", "red", "yellow", "green", "cyan", "blue", "magenta", "white" };
        static readonly byte[,] pal = Build();
        /// <summary>
        /// The palette is computed from the pattern rather than copied from AutoCAD's table, so
        /// some entries differ slightly: index 11 comes out as 255,128,128 here, where AutoCAD has
        /// 255,127,127.
        /// </summary>
        static byte[,] Build()
        {
            var p = new byte[256, 3];
            int[][] fix = { new[] { 0, 0, 0 }, new[] { 255, 0, 0 }, new[] { 255, 255, 0 }, new[] { 0, 255, 0 }, new[] { 0, 255, 255 },
                            new[] { 0, 0, 255 }, new[] { 255, 0, 255 }, new[] { 255, 255, 255 }, new[] { 128, 128, 128 }, new[] { 192, 192, 192 } };
            for (int i = 0; i < 10; i++) for (int k = 0; k < 3; k++) p[i, k] = (byte)fix[i][k];
            double[] lev = { 1.0, 0.8, 0.6, 0.5, 0.3 };
            for (int i = 10; i < 250; i++)
            {
                double h = (i / 10 - 1) * 15.0, v = lev[(i % 10) / 2], s = i % 2 == 0 ? 1.0 : 0.5;
                double[] c = Hsv(h, s, v);
                for (int k = 0; k < 3; k++) p[i, k] = (byte)Math.Round(c[k] * 255);
            }
            int[] grey = { 51, 91, 132, 173, 214, 255 };
            for (int i = 250; i < 256; i++) p[i, 0] = p[i, 1] = p[i, 2] = (byte)grey[i - 250];
            return p;
        }
        static double[] Hsv(double h, double s, double v)
        {
            double c = v * s, x = c * (1 - Math.Abs(h / 60 % 2 - 1)), m = v - c, r = 0, g = 0, b = 0;
            if (h < 60) { r = c; g = x; } else if (h < 120) { r = x; g = c; } else if (h < 180) { g = c; b = x; }
            else if (h < 240) { g = x; b = c; } else if (h < 300) { r = x; b = c; } else { r = c; b = x; }
            return new[] { r + m, g + m, b + m };
        }
        internal static void Rgb(short i, out byte r, out byte g, out byte b)
        {
            if (i < 1 || i > 255) { r = g = b = 255; return; }
            r = pal[i, 0]; g = pal[i, 1]; b = pal[i, 2];
        }
        internal static short Nearest(byte r, byte g, byte b)
        {
            short best = 7; int bd = int.MaxValue;
            for (short i = 1; i < 256; i++)
            {
                int dr = pal[i, 0] - r, dg = pal[i, 1] - g, db = pal[i, 2] - b, d = dr * dr + dg * dg + db * db;
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }
    }

    public enum TransparencyMethod { ByLayer = 0, ByBlock = 1, ByAlpha = 2 }

    public struct Transparency
    {
        TransparencyMethod method; byte alpha;
        public Transparency(byte alpha) { method = TransparencyMethod.ByAlpha; this.alpha = alpha; }
        public Transparency(TransparencyMethod method) { this.method = method; alpha = 255; }
        public byte Alpha { get { return method == TransparencyMethod.ByAlpha ? alpha : (byte)255; } }
        public bool IsByAlpha { get { return method == TransparencyMethod.ByAlpha; } }
        public bool IsByLayer { get { return method == TransparencyMethod.ByLayer; } }
        public bool IsByBlock { get { return method == TransparencyMethod.ByBlock; } }
        public override string ToString()
        { return IsByAlpha ? ((int)Math.Round(100 - alpha / 2.55)).ToString(CultureInfo.InvariantCulture) : method.ToString().ToUpperInvariant(); }
    }
}
