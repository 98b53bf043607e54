// Stand-in for the CAD host's colour type (Autodesk.AutoCAD.Colors).
using System;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByBlock = 193, ByLayer = 192, ByColor = 194, ByAci = 195, ByPen = 196, Foreground = 197, LayerOff = 198, LayerFrozen = 199, None = 200 }

    public sealed partial class Color : IEquatable<Color>
    {
        private Color(ColorMethod method, short index, byte r, byte g, byte b) { ColorMethod = method; ColorIndex = index; Red = r; Green = g; Blue = b; }
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer || (ColorMethod == ColorMethod.ByAci && ColorIndex == 256);
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock || (ColorMethod == ColorMethod.ByAci && ColorIndex == 0);
        public bool IsByAci => ColorMethod == ColorMethod.ByAci;
        public bool IsByColor => ColorMethod == ColorMethod.ByColor;
        public System.Drawing.Color ColorValue => ColorMethod == ColorMethod.ByColor ? System.Drawing.Color.FromArgb(Red, Green, Blue) : AciToRgb(ColorIndex);
        public string ColorNameForDisplay => IsByLayer ? "ByLayer" : IsByBlock ? "ByBlock" : ColorMethod == ColorMethod.ByColor ? $"{Red},{Green},{Blue}" : ColorIndex.ToString();
        public string ColorName => ColorNameForDisplay;

        public static Color FromColorIndex(ColorMethod method, short index)
        {
            if (method == ColorMethod.ByLayer) return new Color(method, 256, 0, 0, 0);
            if (method == ColorMethod.ByBlock) return new Color(method, 0, 0, 0, 0);
            return new Color(ColorMethod.ByAci, index, 0, 0, 0);
        }
        public static Color FromRgb(byte r, byte g, byte b) => new Color(ColorMethod.ByColor, -1, r, g, b);
        public static Color FromColor(System.Drawing.Color c) => FromRgb(c.R, c.G, c.B);
        /// <summary>
        /// This ignores the colour book and reads the name as an index, falling back to 7; AutoCAD
        /// looks the name up in the book.
        /// </summary>
        public static Color FromNames(string colorName, string bookName) => FromColorIndex(ColorMethod.ByAci, short.TryParse(colorName, out var i) ? i : (short)7);

        /// <summary>Text form kept in drawing files: "256" (ByLayer), "0", an index, or "r,g,b".</summary>
        public string Encode() => ColorMethod == ColorMethod.ByColor ? $"{Red},{Green},{Blue}" : IsByLayer ? "256" : IsByBlock ? "0" : ColorIndex.ToString();
        public static Color Decode(string s)
        {
            if (string.IsNullOrEmpty(s)) return FromColorIndex(ColorMethod.ByLayer, 256);
            var parts = s.Split(',');
            if (parts.Length == 3) return FromRgb(byte.Parse(parts[0]), byte.Parse(parts[1]), byte.Parse(parts[2]));
            var i = short.Parse(s);
            return i == 256 ? FromColorIndex(ColorMethod.ByLayer, 256) : i == 0 ? FromColorIndex(ColorMethod.ByBlock, 0) : FromColorIndex(ColorMethod.ByAci, i);
        }

        /// <summary>
        /// Only a few indexes get their own colour here and the rest give white, unlike AutoCAD,
        /// which maps each of the 255 indexes to its own RGB value.
        /// </summary>
        private static System.Drawing.Color AciToRgb(short i)
        {
            switch (i)
            {
                case 1: return System.Drawing.Color.Red;
                case 2: return System.Drawing.Color.Yellow;
                case 3: return System.Drawing.Color.Lime;
                case 4: return System.Drawing.Color.Cyan;
                case 5: return System.Drawing.Color.Blue;
                case 6: return System.Drawing.Color.Magenta;
                case 8: return System.Drawing.Color.Gray;
                case 9: return System.Drawing.Color.LightGray;
                default: return System.Drawing.Color.White;
            }
        }

        public bool Equals(Color o) => o is not null && o.ColorMethod == ColorMethod && o.ColorIndex == ColorIndex && o.Red == Red && o.Green == Green && o.Blue == Blue;
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() => ((int)ColorMethod << 16) ^ ColorIndex ^ (Red << 8) ^ Green ^ (Blue << 4);
        public override string ToString() => ColorNameForDisplay;
    }

    public partial struct EntityColor
    {
        public EntityColor(ColorMethod method, short index) { ColorMethod = method; ColorIndex = index; }
        /// <summary>
        /// The red, green and blue values are dropped here, unlike AutoCAD, which keeps them.
        /// </summary>
        public EntityColor(byte r, byte g, byte b) { ColorMethod = ColorMethod.ByColor; ColorIndex = -1; }
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
    }

    public partial struct Transparency
    {
        public Transparency(byte alpha) { Alpha = alpha; IsByAlpha = true; }
        public byte Alpha { get; }
        public bool IsByAlpha { get; }
    }
}
