// Stand-in for the CAD host's table entity (Autodesk.AutoCAD.DatabaseServices.Table), the members the
// MCP table tools call: the style name, inserting rows and columns, recomputing the table block (the
// stand-in keeps its cells current, so it has nothing to redo), row height and column width for all
// rows/columns, and a cell's merge state.
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Table
    {
        public ObjectId TableStyle { get; set; }
        public string TableStyleName => TableStyle.Target is TableStyle s && s.Owner.Target is DBDictionary d
            ? d.FirstOrDefault(e => e.Value == TableStyle).Key ?? "Standard" : "Standard";

        public void SetRowHeight(double height) { Db?.TransactionManager.NoteOpenForWrite(this); for (int i = 0; i < RowHeights.Count; i++) RowHeights[i] = height; }
        public void SetColumnWidth(double width) { Db?.TransactionManager.NoteOpenForWrite(this); for (int i = 0; i < ColumnWidths.Count; i++) ColumnWidths[i] = width; }

        /// <summary>Inserts rows of the height before the row index (the row count appends).</summary>
        public void InsertRows(int row, double height, int rows)
        {
            if (row < 0 || row > RowHeights.Count || rows < 1) throw new Runtime.Exception(ErrorStatus.InvalidIndex, "eInvalidIndex: row " + row);
            Db?.TransactionManager.NoteOpenForWrite(this);
            for (int i = 0; i < rows; i++)
            {
                RowHeights.Insert(row, height);
                Texts.Insert(row, Enumerable.Repeat("", ColumnWidths.Count).ToList());
            }
        }

        /// <summary>Inserts columns of the width before the column index (the column count appends).</summary>
        public void InsertColumns(int column, double width, int columns)
        {
            if (column < 0 || column > ColumnWidths.Count || columns < 1) throw new Runtime.Exception(ErrorStatus.InvalidIndex, "eInvalidIndex: column " + column);
            Db?.TransactionManager.NoteOpenForWrite(this);
            for (int i = 0; i < columns; i++)
            {
                ColumnWidths.Insert(column, width);
                foreach (var r in Texts) r.Insert(column, "");
            }
        }

        public void RecomputeTableBlock(bool forceUpdate) { }
    }

    public partial class Cell
    {
        public bool IsMerged { get { CellRange r = null; return _table.IsMergedCell(_row, _column, ref r); } }
        public CellRange GetMergeRange() { CellRange r = null; return _table.IsMergedCell(_row, _column, ref r) ? r : CellRange.Create(_table, _row, _column, _row, _column); }
    }
}
