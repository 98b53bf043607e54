// Stand-in for unvell.ReoGrid's small value types: ranges, styles, borders, colours, and the
// exception raised when a merge crosses another merged range.
using System;
using System.Drawing;

namespace unvell.ReoGrid
{
    /// <summary>A block of cells: start row and column, and how many rows and columns it spans.</summary>
    public struct RangePosition
    {
        public RangePosition(int row, int col, int rows, int cols)
        {
            Row = row; Col = col; Rows = rows; Cols = cols;
        }

        public int Row { get; set; }
        public int Col { get; set; }
        public int Rows { get; set; }
        public int Cols { get; set; }
        public int EndRow => Row + Rows - 1;
        public int EndCol => Col + Cols - 1;

        public bool Contains(int row, int col) => row >= Row && row <= EndRow && col >= Col && col <= EndCol;

        public bool IntersectWith(RangePosition other) =>
            !(other.Row > EndRow || other.EndRow < Row || other.Col > EndCol || other.EndCol < Col);

        public bool Contains(RangePosition other) =>
            other.Row >= Row && other.EndRow <= EndRow && other.Col >= Col && other.EndCol <= EndCol;

        public override string ToString() =>
            Worksheet.Address(Row, Col) + ":" + Worksheet.Address(EndRow, EndCol);
    }

    public enum ReoGridHorAlign { General = 0, Left = 1, Center = 2, Right = 3, DistributedIndent = 4 }

    public enum ReoGridVerAlign { General = 0, Top = 1, Middle = 2, Bottom = 3 }

    public enum TextWrapMode { NoWrap = 0, WordBreak = 1, BreakAll = 2 }

    [Flags]
    public enum PlainStyleFlag : long
    {
        None = 0,
        FontName = 0x1,
        FontSize = 0x2,
        TextWrap = 0x4,
        HorizontalAlign = 0x8,
        VerticalAlign = 0x10,
    }

    /// <summary>Style values applied to a range; Flag names which of them count.</summary>
    public class WorksheetRangeStyle
    {
        public PlainStyleFlag Flag { get; set; }
        public string FontName { get; set; }
        public float FontSize { get; set; }
        public TextWrapMode TextWrapMode { get; set; }
        public ReoGridHorAlign HAlign { get; set; }
        public ReoGridVerAlign VAlign { get; set; }
    }

    [Flags]
    public enum BorderPositions
    {
        None = 0,
        Top = 1,
        Bottom = 2,
        Left = 4,
        Right = 8,
        InsideHorizontal = 16,
        InsideVertical = 32,
        Outside = Top | Bottom | Left | Right,
        InsideAll = InsideHorizontal | InsideVertical,
        All = Outside | InsideAll,
    }

    public enum BorderLineStyle { None = 0, Solid = 1, Dashed = 2, Dotted = 3, BoldSolid = 4 }

    public struct RangeBorderStyle
    {
        public Graphics.SolidColor Color { get; set; }
        public BorderLineStyle Style { get; set; }
    }

    /// <summary>Raised when a merge would cut through a range that is already merged.</summary>
    public class RangeIntersectionException : Exception
    {
        public RangeIntersectionException(RangePosition range)
            : base("range " + range + " intersects a merged range") { Range = range; }

        public RangePosition Range { get; }
    }
}

namespace unvell.ReoGrid.Graphics
{
    public struct SolidColor
    {
        public SolidColor(byte r, byte g, byte b) { R = r; G = g; B = b; A = 255; }

        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static SolidColor Black => new SolidColor(0, 0, 0);

        public Color ToColor() => Color.FromArgb(A, R, G, B);
    }
}
