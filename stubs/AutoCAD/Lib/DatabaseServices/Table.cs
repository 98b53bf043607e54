// Stand-in for the CAD host's table entity (Autodesk.AutoCAD.DatabaseServices.Table): a grid of text
// cells with column widths, row heights and merged ranges, placed by its top-left corner; its extents
// are the grid's. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Table : Entity
    {
        // The stand-in's default cell size for rows and columns that were never sized.
        internal const double DefaultColumnWidth = 60.0, DefaultRowHeight = 10.0;
        internal readonly List<double> ColumnWidths = new List<double>();
        internal readonly List<double> RowHeights = new List<double>();
        internal readonly List<List<string>> Texts = new List<List<string>>();
        internal readonly List<CellRange> Merges = new List<CellRange>();
        private Point3d _position;

        public Table() { }

        /// <summary>Top-left corner of the table; rows go down (−Y), columns go right.</summary>
        public Point3d Position { get => _position; set { Db?.TransactionManager.NoteOpenForWrite(this); _position = value; } }
        public ColumnsCollection Columns => new ColumnsCollection(this);
        public RowsCollection Rows => new RowsCollection(this);
        public CellCollection Cells => new CellCollection(this);
        public double Width => ColumnWidths.Sum();
        public double Height => RowHeights.Sum();

        public void SetSize(int rows, int columns)
        {
            if (rows < 1 || columns < 1) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: table size " + rows + "x" + columns);
            Db?.TransactionManager.NoteOpenForWrite(this);
            Resize(RowHeights, rows, DefaultRowHeight);
            Resize(ColumnWidths, columns, DefaultColumnWidth);
            while (Texts.Count > rows) Texts.RemoveAt(Texts.Count - 1);
            while (Texts.Count < rows) Texts.Add(new List<string>());
            foreach (var row in Texts)
            {
                while (row.Count > columns) row.RemoveAt(row.Count - 1);
                while (row.Count < columns) row.Add("");
            }
            Merges.RemoveAll(m => m.BottomRow >= rows || m.RightColumn >= columns);
        }

        private static void Resize(List<double> list, int count, double def)
        {
            while (list.Count > count) list.RemoveAt(list.Count - 1);
            while (list.Count < count) list.Add(def);
        }

        /// <summary>Merges the range into one cell; a range that overlaps another merged range or leaves the grid is refused.</summary>
        public void MergeCells(CellRange range)
        {
            if (range.TopRow < 0 || range.LeftColumn < 0 || range.BottomRow >= RowHeights.Count || range.RightColumn >= ColumnWidths.Count
                || range.TopRow > range.BottomRow || range.LeftColumn > range.RightColumn)
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: merge range outside the table");
            if (Merges.Any(m => m.TopRow <= range.BottomRow && range.TopRow <= m.BottomRow && m.LeftColumn <= range.RightColumn && range.LeftColumn <= m.RightColumn))
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: merge ranges overlap");
            Db?.TransactionManager.NoteOpenForWrite(this);
            Merges.Add(range);
        }

        /// <summary>True when the cell lies in a merged range; the range is returned in <paramref name="range"/>.</summary>
        public bool IsMergedCell(int row, int column, ref CellRange range)
        {
            foreach (var m in Merges)
                if (row >= m.TopRow && row <= m.BottomRow && column >= m.LeftColumn && column <= m.RightColumn) { range = m; return true; }
            return false;
        }

        internal void CheckCell(int row, int column)
        {
            if (row < 0 || row >= Texts.Count || column < 0 || column >= ColumnWidths.Count)
                throw new Runtime.Exception(ErrorStatus.InvalidIndex, "eInvalidIndex: cell " + row + "," + column);
        }

        /// <summary>
        /// The extents here are the axis-aligned box from the corner, Width to the right and Height
        /// downward, with no table direction taken into account.
        /// </summary>
        public override Extents3d GeometricExtents =>
            ExtentsOf(new[] { _position, _position + new Vector3d(Width, -Height, 0) });

        /// <summary>
        /// This stub only moves the top-left corner and multiplies every column width and row
        /// height by the matrix scale, so the grid always stays aligned with X and Y. AutoCAD also
        /// turns the table's direction when the matrix rotates it.
        /// </summary>
        public override void TransformBy(Matrix3d m)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            var s = m.GetScale();
            _position = m.Apply(_position);
            for (int i = 0; i < ColumnWidths.Count; i++) ColumnWidths[i] *= s;
            for (int i = 0; i < RowHeights.Count; i++) RowHeights[i] *= s;
        }

        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            f.Set("position", _position);
            f.Set("widths", DwgFields.JoinList(ColumnWidths.Select(DwgFields.D)));
            f.Set("heights", DwgFields.JoinList(RowHeights.Select(DwgFields.D)));
            // the cells' texts, row by row
            f.Set("cells", DwgFields.JoinList(Texts.SelectMany(r => r)));
            if (Merges.Count > 0)
                f.Set("merges", DwgFields.JoinList(Merges.Select(m => m.TopRow + "," + m.LeftColumn + "," + m.BottomRow + "," + m.RightColumn)));
        }

        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            _position = f.Pt("position");
            ColumnWidths.Clear(); RowHeights.Clear(); Texts.Clear(); Merges.Clear();
            double Num(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(f.Get("widths"))) ColumnWidths.AddRange(DwgFields.SplitList(f.Get("widths")).Select(Num));
            if (!string.IsNullOrEmpty(f.Get("heights"))) RowHeights.AddRange(DwgFields.SplitList(f.Get("heights")).Select(Num));
            // a hand-written table may give rows= and columns= instead of the sizes
            int rows = RowHeights.Count > 0 ? RowHeights.Count : f.Int("rows");
            int cols = ColumnWidths.Count > 0 ? ColumnWidths.Count : f.Int("columns");
            if (rows > 0 && cols > 0)
            {
                Resize(RowHeights, rows, f.Dbl("rowheight", DefaultRowHeight));
                Resize(ColumnWidths, cols, f.Dbl("columnwidth", DefaultColumnWidth));
                var cells = f.Get("cells") is string c && c.Length > 0 ? DwgFields.SplitList(c) : new List<string>();
                for (int r = 0; r < rows; r++)
                    Texts.Add(Enumerable.Range(0, cols).Select(k => r * cols + k < cells.Count ? cells[r * cols + k] : "").ToList());
            }
            if (f.Get("merges") is string ms && ms.Length > 0)
                foreach (var item in DwgFields.SplitList(ms))
                {
                    var p = item.Split(',').Select(x => int.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                    Merges.Add(new CellRange(p[0], p[1], p[2], p[3]));
                }
        }
    }

    /// <summary>An inclusive block of cells: top row, left column, bottom row, right column.</summary>
    public partial class CellRange
    {
        internal CellRange(int topRow, int leftColumn, int bottomRow, int rightColumn)
        { TopRow = topRow; LeftColumn = leftColumn; BottomRow = bottomRow; RightColumn = rightColumn; }
        public int TopRow { get; }
        public int LeftColumn { get; }
        public int BottomRow { get; }
        public int RightColumn { get; }
        public static CellRange Create(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn) =>
            new CellRange(topRow, leftColumn, bottomRow, rightColumn);
    }

    public partial class Cell
    {
        private readonly Table _table; private readonly int _row, _column;
        internal Cell(Table table, int row, int column) { table.CheckCell(row, column); _table = table; _row = row; _column = column; }
        public string TextString
        {
            get => _table.Texts[_row][_column];
            set { _table.Database?.TransactionManager.NoteOpenForWrite(_table); _table.Texts[_row][_column] = value ?? ""; }
        }
    }

    public partial class CellCollection
    {
        private readonly Table _table;
        internal CellCollection(Table table) { _table = table; }
        public Cell this[int row, int column] => new Cell(_table, row, column);
    }

    public partial class Column
    {
        private readonly Table _table; private readonly int _index;
        internal Column(Table table, int index) { _table = table; _index = index; }
        public double Width
        {
            get => _table.ColumnWidths[_index];
            set { _table.Database?.TransactionManager.NoteOpenForWrite(_table); _table.ColumnWidths[_index] = value; }
        }
    }

    public partial class Row
    {
        private readonly Table _table; private readonly int _index;
        internal Row(Table table, int index) { _table = table; _index = index; }
        public double Height
        {
            get => _table.RowHeights[_index];
            set { _table.Database?.TransactionManager.NoteOpenForWrite(_table); _table.RowHeights[_index] = value; }
        }
    }

    public partial class ColumnsCollection
    {
        private readonly Table _table;
        internal ColumnsCollection(Table table) { _table = table; }
        public int Count => _table.ColumnWidths.Count;
        public Column this[int index] => index >= 0 && index < Count ? new Column(_table, index) : throw new Runtime.Exception(ErrorStatus.InvalidIndex);
    }

    public partial class RowsCollection
    {
        private readonly Table _table;
        internal RowsCollection(Table table) { _table = table; }
        public int Count => _table.RowHeights.Count;
        public Row this[int index] => index >= 0 && index < Count ? new Row(_table, index) : throw new Runtime.Exception(ErrorStatus.InvalidIndex);
    }
}
