// Stand-in for unvell.ReoGrid.Worksheet: a sheet of cells held in memory (data, styles, borders,
// merged ranges, column widths and row heights), with row/column insertion and deletion, the
// clipboard, and snapshots that the control's undo and redo restore.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace unvell.ReoGrid
{
    public class Worksheet
    {
        public const int DefaultRows = 200, DefaultCols = 100;
        internal const ushort DefaultColumnWidth = 70, DefaultRowHeight = 20;

        internal Dictionary<(int Row, int Col), Cell> CellMap = new Dictionary<(int, int), Cell>();
        internal List<RangePosition> Merged = new List<RangePosition>();
        internal Dictionary<int, ushort> ColumnWidths = new Dictionary<int, ushort>();
        internal Dictionary<int, ushort> RowHeights = new Dictionary<int, ushort>();
        private RangePosition _selection = new RangePosition(0, 0, 1, 1);
        private static string _clipboardFallback;

        public Worksheet(string name)
        {
            Name = name;
            Cells = new CellCollection(this);
            ColumnHeaders = new ColumnHeaderCollection(this);
            RowHeaders = new RowHeaderCollection(this);
        }

        /// <summary>Raised after any change that the view must repaint.</summary>
        internal event Action Changed;
        /// <summary>Raised before a user edit, so the control can keep an undo snapshot.</summary>
        internal event Action BeforeEdit;
        internal ReoGridControl Owner;

        public string Name { get; set; }
        public int RowCount { get; set; } = DefaultRows;
        public int ColumnCount { get; set; } = DefaultCols;
        public CellCollection Cells { get; }
        public ColumnHeaderCollection ColumnHeaders { get; }
        public RowHeaderCollection RowHeaders { get; }

        internal void NoteChanged() => Changed?.Invoke();
        internal void NoteBeforeEdit() => BeforeEdit?.Invoke();

        public object this[int row, int col]
        {
            get => CellMap.TryGetValue((row, col), out var c) ? c.InnerData : null;
            set
            {
                var c = GetOrCreate(row, col);
                c.InnerData = value is string s && s.Length == 0 ? null : value;
                NoteChanged();
            }
        }

        public object this[string address]
        {
            get { var (r, c) = ParseAddress(address); return this[r, c]; }
            set { var (r, c) = ParseAddress(address); this[r, c] = value; }
        }

        public T GetCellData<T>(int row, int col)
        {
            var data = this[row, col];
            if (data == null) return default;
            if (typeof(T) == typeof(string)) return (T)(object)Cell.Format(data);
            if (data is T t) return t;
            return (T)Convert.ChangeType(data, typeof(T), CultureInfo.InvariantCulture);
        }

        internal Cell GetOrCreate(int row, int col)
        {
            if (row < 0 || col < 0) throw new ArgumentOutOfRangeException(row < 0 ? nameof(row) : nameof(col));
            if (!CellMap.TryGetValue((row, col), out var c))
            {
                c = new Cell(this, row, col);
                CellMap[(row, col)] = c;
            }
            if (row >= RowCount) RowCount = row + 1;
            if (col >= ColumnCount) ColumnCount = col + 1;
            return c;
        }

        // ── selection and extents ──

        public RangePosition SelectionRange
        {
            get => Owner?.ViewSelection(this) ?? _selection;
            set { _selection = value; Owner?.SelectInView(this, value); }
        }

        /// <summary>From A1 to the last row and column that hold data (one empty cell on an empty sheet).</summary>
        public RangePosition UsedRange
        {
            get
            {
                int maxRow = -1, maxCol = -1;
                foreach (var kv in CellMap)
                {
                    if (kv.Value.InnerData == null) continue;
                    maxRow = Math.Max(maxRow, kv.Key.Row);
                    maxCol = Math.Max(maxCol, kv.Key.Col);
                }
                foreach (var m in Merged)
                {
                    maxRow = Math.Max(maxRow, m.EndRow);
                    maxCol = Math.Max(maxCol, m.EndCol);
                }
                return new RangePosition(0, 0, maxRow + 1, maxCol + 1);
            }
        }

        // ── styles and borders ──

        public void SetRangeStyles(RangePosition range, WorksheetRangeStyle style)
        {
            ForEachCell(range, c =>
            {
                if (style.Flag.HasFlag(PlainStyleFlag.FontName)) c.Style.FontName = style.FontName;
                if (style.Flag.HasFlag(PlainStyleFlag.FontSize)) c.Style.FontSize = style.FontSize;
                if (style.Flag.HasFlag(PlainStyleFlag.TextWrap)) c.Style.TextWrapMode = style.TextWrapMode;
                if (style.Flag.HasFlag(PlainStyleFlag.HorizontalAlign)) c.Style.HAlign = style.HAlign;
                if (style.Flag.HasFlag(PlainStyleFlag.VerticalAlign)) c.Style.VAlign = style.VAlign;
            });
            NoteChanged();
        }

        public void SetRangeBorders(RangePosition range, BorderPositions positions, RangeBorderStyle style)
        {
            bool on = style.Style != BorderLineStyle.None;
            ForEachCell(range, c =>
            {
                var sides = BorderPositions.None;
                if (c.Row == range.Row ? positions.HasFlag(BorderPositions.Top) : positions.HasFlag(BorderPositions.InsideHorizontal)) sides |= BorderPositions.Top;
                if (c.Row == range.EndRow ? positions.HasFlag(BorderPositions.Bottom) : positions.HasFlag(BorderPositions.InsideHorizontal)) sides |= BorderPositions.Bottom;
                if (c.Column == range.Col ? positions.HasFlag(BorderPositions.Left) : positions.HasFlag(BorderPositions.InsideVertical)) sides |= BorderPositions.Left;
                if (c.Column == range.EndCol ? positions.HasFlag(BorderPositions.Right) : positions.HasFlag(BorderPositions.InsideVertical)) sides |= BorderPositions.Right;
                // Each side is only on or off here, and the cell keeps one colour for all its
                // sides, so Solid, Dashed, Dotted and BoldSolid all look alike; ReoGrid keeps the
                // line style and colour of every side.
                c.Borders = on ? c.Borders | sides : c.Borders & ~sides;
                c.BorderColor = style.Color;
            });
            NoteChanged();
        }

        private void ForEachCell(RangePosition range, Action<Cell> action)
        {
            for (int r = range.Row; r <= range.EndRow; r++)
                for (int c = range.Col; c <= range.EndCol; c++)
                    action(GetOrCreate(r, c));
        }

        // ── merged ranges ──

        /// <summary>Merges the range; a range crossing another merged range is refused.</summary>
        public RangePosition MergeRange(RangePosition range)
        {
            if (range.Rows < 1 || range.Cols < 1) throw new ArgumentException("range is empty");
            foreach (var m in Merged.ToList())
            {
                if (!m.IntersectWith(range)) continue;
                if (!range.Contains(m)) throw new RangeIntersectionException(range);
                UnmergeRange(m);
            }
            var head = GetOrCreate(range.Row, range.Col);
            head.Rowspan = range.Rows;
            head.Colspan = range.Cols;
            ForEachCell(range, c =>
            {
                if (c == head) return;
                c.Rowspan = 0; c.Colspan = 0; c.InnerData = null;
            });
            Merged.Add(range);
            NoteChanged();
            return range;
        }

        public void UnmergeRange(RangePosition range)
        {
            foreach (var m in Merged.Where(m => m.IntersectWith(range)).ToList())
            {
                Merged.Remove(m);
                for (int r = m.Row; r <= m.EndRow; r++)
                    for (int c = m.Col; c <= m.EndCol; c++)
                        if (CellMap.TryGetValue((r, c), out var cell)) { cell.Rowspan = 1; cell.Colspan = 1; }
            }
            NoteChanged();
        }

        /// <summary>The merged range holding the cell, if any.</summary>
        internal RangePosition? MergedRangeAt(int row, int col)
        {
            foreach (var m in Merged) if (m.Contains(row, col)) return m;
            return null;
        }

        // ── rows and columns ──

        public void InsertRows(int row, int count) => Shift(row, count, rows: true);
        public void DeleteRows(int row, int count) => Shift(row, -count, rows: true);
        public void InsertColumns(int col, int count) => Shift(col, count, rows: false);
        public void DeleteColumns(int col, int count) => Shift(col, -count, rows: false);

        /// <summary>Moves everything at or after <paramref name="at"/> by <paramref name="delta"/> rows or
        /// columns; a negative delta first drops the deleted band (and merges touching it).</summary>
        private void Shift(int at, int delta, bool rows)
        {
            if (delta == 0) return;
            int Pos(int r, int c) => rows ? r : c;
            bool Deleted(int p) => delta < 0 && p >= at && p < at - delta;

            // a deleted band that cuts a merged range unmerges it
            var merged = new List<RangePosition>();
            foreach (var m in Merged)
            {
                int start = rows ? m.Row : m.Col, end = rows ? m.EndRow : m.EndCol;
                if (delta < 0 && end >= at && start < at - delta)
                {
                    for (int r = m.Row; r <= m.EndRow; r++)
                        for (int c = m.Col; c <= m.EndCol; c++)
                            if (CellMap.TryGetValue((r, c), out var cell)) { cell.Rowspan = 1; cell.Colspan = 1; }
                    continue;
                }
                var n = m;
                if (start >= at) { if (rows) n.Row += delta; else n.Col += delta; }
                else if (end >= at && delta > 0) { if (rows) n.Rows += delta; else n.Cols += delta; }
                merged.Add(n);
            }

            var moved = new Dictionary<(int, int), Cell>();
            foreach (var kv in CellMap)
            {
                int p = Pos(kv.Key.Row, kv.Key.Col);
                if (Deleted(p)) continue;
                var cell = kv.Value;
                if (p >= at) { if (rows) cell.Row += delta; else cell.Column += delta; }
                moved[(cell.Row, cell.Column)] = cell;
            }
            CellMap = moved;
            Merged = merged;
            foreach (var m in Merged)
            {
                // inserting inside a merged range widens it
                var head = GetOrCreate(m.Row, m.Col);
                head.Rowspan = m.Rows; head.Colspan = m.Cols;
            }

            var sizes = rows ? RowHeights : ColumnWidths;
            var shifted = sizes.Where(kv => !Deleted(kv.Key))
                .ToDictionary(kv => kv.Key >= at ? kv.Key + delta : kv.Key, kv => kv.Value);
            if (rows) { RowHeights = shifted; RowCount = Math.Max(1, RowCount + delta); }
            else { ColumnWidths = shifted; ColumnCount = Math.Max(1, ColumnCount + delta); }
            NoteChanged();
        }

        // ── clipboard ──

        /// <summary>Copies the selection as tab-separated text.</summary>
        public bool Copy()
        {
            var sel = SelectionRange;
            // Only the shown text is copied in this stub, so a later paste brings back no styles,
            // borders or merges; ReoGrid also puts its own cell data on the clipboard, and pasting
            // that into a grid keeps them.
            var sb = new StringBuilder();
            for (int r = sel.Row; r <= sel.EndRow; r++)
            {
                if (r > sel.Row) sb.Append("\r\n");
                for (int c = sel.Col; c <= sel.EndCol; c++)
                {
                    if (c > sel.Col) sb.Append('\t');
                    sb.Append(Cell.Format(this[r, c]));
                }
            }
            _clipboardFallback = sb.ToString();
            try { System.Windows.Forms.Clipboard.SetText(_clipboardFallback.Length == 0 ? " " : _clipboardFallback); } catch { }
            return true;
        }

        /// <summary>Pastes tab-separated text at the top-left cell of the selection.</summary>
        public bool Paste()
        {
            string text = null;
            try { if (System.Windows.Forms.Clipboard.ContainsText()) text = System.Windows.Forms.Clipboard.GetText(); } catch { }
            text ??= _clipboardFallback;
            if (text == null) return false;
            NoteBeforeEdit();
            var sel = SelectionRange;
            var lines = text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                var parts = lines[i].Split('\t');
                for (int j = 0; j < parts.Length; j++)
                    this[sel.Row + i, sel.Col + j] = parts[j];
            }
            return true;
        }

        /// <summary>Copies the selection, then clears its cells.</summary>
        public bool Cut(bool byAction = true)
        {
            Copy();
            if (byAction) NoteBeforeEdit();
            var sel = SelectionRange;
            for (int r = sel.Row; r <= sel.EndRow; r++)
                for (int c = sel.Col; c <= sel.EndCol; c++)
                    if (CellMap.TryGetValue((r, c), out var cell)) cell.InnerData = null;
            NoteChanged();
            return true;
        }

        /// <summary>Clears the sheet back to an empty one of the default size.</summary>
        public void Reset()
        {
            CellMap.Clear();
            Merged.Clear();
            ColumnWidths.Clear();
            RowHeights.Clear();
            RowCount = DefaultRows;
            ColumnCount = DefaultCols;
            _selection = new RangePosition(0, 0, 1, 1);
            NoteChanged();
        }

        // ── snapshots (undo/redo) ──

        internal Snapshot TakeSnapshot() => new Snapshot
        {
            Cells = CellMap.Values.Select(c => c.CopyTo(this)).ToList(),
            Merged = Merged.ToList(),
            ColumnWidths = new Dictionary<int, ushort>(ColumnWidths),
            RowHeights = new Dictionary<int, ushort>(RowHeights),
            RowCount = RowCount,
            ColumnCount = ColumnCount,
        };

        internal void Restore(Snapshot s)
        {
            CellMap = s.Cells.Select(c => c.CopyTo(this)).ToDictionary(c => (c.Row, c.Column));
            Merged = s.Merged.ToList();
            ColumnWidths = new Dictionary<int, ushort>(s.ColumnWidths);
            RowHeights = new Dictionary<int, ushort>(s.RowHeights);
            RowCount = s.RowCount;
            ColumnCount = s.ColumnCount;
            NoteChanged();
        }

        internal sealed class Snapshot
        {
            public List<Cell> Cells;
            public List<RangePosition> Merged;
            public Dictionary<int, ushort> ColumnWidths, RowHeights;
            public int RowCount, ColumnCount;
        }

        // ── addresses ──

        internal static string ColumnName(int col)
        {
            var s = "";
            for (int n = col + 1; n > 0; n = (n - 1) / 26) s = (char)('A' + (n - 1) % 26) + s;
            return s;
        }

        internal static string Address(int row, int col) => ColumnName(col) + (row + 1).ToString(CultureInfo.InvariantCulture);

        /// <summary>"B6" → (5, 1).</summary>
        internal static (int Row, int Col) ParseAddress(string address)
        {
            int i = 0, col = 0;
            address = (address ?? "").Trim().ToUpperInvariant().Replace("$", "");
            while (i < address.Length && address[i] >= 'A' && address[i] <= 'Z') col = col * 26 + (address[i++] - 'A' + 1);
            if (col == 0 || i == address.Length || !int.TryParse(address.Substring(i), NumberStyles.None, CultureInfo.InvariantCulture, out var row) || row < 1)
                throw new ArgumentException("invalid cell address: " + address);
            return (row - 1, col - 1);
        }

        // ── collections ──

        public class CellCollection
        {
            private readonly Worksheet _sheet;
            internal CellCollection(Worksheet sheet) { _sheet = sheet; }
            public Cell this[int row, int col] => _sheet.GetOrCreate(row, col);
        }

        public class ColumnHeader
        {
            private readonly Worksheet _sheet;
            private readonly int _col;
            internal ColumnHeader(Worksheet sheet, int col) { _sheet = sheet; _col = col; }
            public ushort Width
            {
                get => _sheet.ColumnWidths.TryGetValue(_col, out var w) ? w : DefaultColumnWidth;
                set { _sheet.ColumnWidths[_col] = value; _sheet.NoteChanged(); }
            }
        }

        public class RowHeader
        {
            private readonly Worksheet _sheet;
            private readonly int _row;
            internal RowHeader(Worksheet sheet, int row) { _sheet = sheet; _row = row; }
            public ushort Height
            {
                get => _sheet.RowHeights.TryGetValue(_row, out var h) ? h : DefaultRowHeight;
                set { _sheet.RowHeights[_row] = value; _sheet.NoteChanged(); }
            }
        }

        public class ColumnHeaderCollection
        {
            private readonly Worksheet _sheet;
            internal ColumnHeaderCollection(Worksheet sheet) { _sheet = sheet; }
            public ColumnHeader this[int col] => new ColumnHeader(_sheet, col);
        }

        public class RowHeaderCollection
        {
            private readonly Worksheet _sheet;
            internal RowHeaderCollection(Worksheet sheet) { _sheet = sheet; }
            public RowHeader this[int row] => new RowHeader(_sheet, row);
        }
    }
}
