// Stand-in for unvell.ReoGrid.Cell: one cell of a worksheet with its data, the text it shows, its
// style and, for the top-left cell of a merged range, the span of that range.
using System;
using System.Globalization;

namespace unvell.ReoGrid
{
    public class Cell
    {
        internal Cell(Worksheet sheet, int row, int col)
        {
            Worksheet = sheet; Row = row; Column = col; Style = new CellStyle(sheet);
        }

        internal Worksheet Worksheet { get; }
        public int Row { get; internal set; }
        public int Column { get; internal set; }
        public CellStyle Style { get; private set; }

        internal object InnerData;
        internal int Rowspan = 1, Colspan = 1;
        internal BorderPositions Borders;
        internal Graphics.SolidColor BorderColor;

        public object Data
        {
            get => InnerData;
            set => Worksheet[Row, Column] = value;
        }

        /// <summary>The data as the sheet shows it: numbers in the invariant culture, empty cells as "".</summary>
        public string DisplayText => Format(InnerData);

        /// <summary>True for the top-left cell of a merged range.</summary>
        public bool IsMergedCell => Rowspan > 1 || Colspan > 1;

        public int GetRowspan() => Rowspan;
        public int GetColspan() => Colspan;

        internal static string Format(object data)
        {
            switch (data)
            {
                case null: return "";
                case double d: return d.ToString("G15", CultureInfo.InvariantCulture);
                case float f: return f.ToString(CultureInfo.InvariantCulture);
                case decimal m: return m.ToString(CultureInfo.InvariantCulture);
                case IFormattable fm: return fm.ToString(null, CultureInfo.InvariantCulture);
                default: return data.ToString();
            }
        }

        internal Cell CopyTo(Worksheet sheet)
        {
            var c = new Cell(sheet, Row, Column)
            {
                InnerData = InnerData, Rowspan = Rowspan, Colspan = Colspan,
                Borders = Borders, BorderColor = BorderColor,
            };
            c.Style = Style.CopyTo(sheet);
            return c;
        }
    }

    /// <summary>The style of one cell; a change repaints the sheet.</summary>
    public class CellStyle
    {
        private readonly Worksheet _sheet;
        private ReoGridHorAlign _hAlign;
        private ReoGridVerAlign _vAlign;

        internal CellStyle(Worksheet sheet) { _sheet = sheet; }

        public ReoGridHorAlign HAlign
        {
            get => _hAlign;
            set { _hAlign = value; _sheet?.NoteChanged(); }
        }

        public ReoGridVerAlign VAlign
        {
            get => _vAlign;
            set { _vAlign = value; _sheet?.NoteChanged(); }
        }

        public string FontName { get; set; }
        public float FontSize { get; set; }
        public TextWrapMode TextWrapMode { get; set; }

        internal CellStyle CopyTo(Worksheet sheet) => new CellStyle(sheet)
        {
            _hAlign = _hAlign, _vAlign = _vAlign, FontName = FontName, FontSize = FontSize, TextWrapMode = TextWrapMode,
        };
    }
}
