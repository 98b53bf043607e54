// Stand-in for unvell.ReoGrid.ReoGridControl: a Windows Forms control that holds a workbook of
// worksheets, loads and saves it as .xlsx, shows the current sheet in a grid (column letters, row
// numbers, alignment, merged ranges shown by their top-left cell), lets the user edit and select
// cells, and undoes and redoes edits and actions by sheet snapshots.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using unvell.ReoGrid.Actions;

namespace unvell.ReoGrid
{
    public class ReoGridControl : UserControl
    {
        private readonly List<Worksheet> _sheets = new List<Worksheet>();
        private readonly Stack<(Worksheet Sheet, Worksheet.Snapshot Snap)> _undo = new Stack<(Worksheet, Worksheet.Snapshot)>();
        private readonly Stack<(Worksheet Sheet, Worksheet.Snapshot Snap)> _redo = new Stack<(Worksheet, Worksheet.Snapshot)>();
        private readonly DataGridView _view;
        private Worksheet _current;
        private bool _syncing;

        public ReoGridControl()
        {
            _view = new DataGridView
            {
                Dock = DockStyle.Fill,
                VirtualMode = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = true,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                RowHeadersWidth = 50,
                BackgroundColor = SystemColors.Window,
            };
            _view.CellValueNeeded += (s, e) =>
            {
                if (_current == null) return;
                e.Value = Cell.Format(_current[e.RowIndex, e.ColumnIndex]);
            };
            _view.CellValuePushed += (s, e) =>
            {
                if (_current == null) return;
                PushUndo(_current);
                var text = e.Value?.ToString() ?? "";
                _current[e.RowIndex, e.ColumnIndex] =
                    double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) && text.Trim().Length > 0
                        ? d : (object)text;
            };
            _view.CellFormatting += (s, e) =>
            {
                if (_current == null || e.RowIndex < 0 || e.ColumnIndex < 0) return;
                if (!_current.CellMap.TryGetValue((e.RowIndex, e.ColumnIndex), out var c)) return;
                // Only alignment reaches the grid in this stub: font name, size, wrap and borders
                // are kept on the cell but never drawn, while ReoGrid paints all of them.
                e.CellStyle.Alignment = ToAlignment(c.Style.HAlign, c.Style.VAlign);
                // A cell covered by a merge has Rowspan 0 and is only shaded here, and the head
                // cell keeps its single width and height, unlike ReoGrid, which paints a merged
                // range as one cell.
                if (c.Rowspan == 0) e.CellStyle.BackColor = SystemColors.ControlLight;
            };
            _view.ColumnWidthChanged += (s, e) =>
            {
                if (!_syncing && _current != null) _current.ColumnWidths[e.Column.Index] = (ushort)e.Column.Width;
            };
            Controls.Add(_view);
            AddSheet(new Worksheet("Sheet1"));
            CurrentWorksheet = _sheets[0];
        }

        public WorksheetCollection Worksheets => new WorksheetCollection(this);

        public Worksheet CurrentWorksheet
        {
            get => _current;
            set
            {
                if (value == null || !_sheets.Contains(value)) return;
                _current = value;
                RefreshView();
            }
        }

        // ── files ──

        /// <summary>Replaces the workbook with the sheets of an .xlsx file.</summary>
        public void Load(string path)
        {
            var sheets = XlsxFile.Read(path);
            if (sheets.Count == 0) sheets.Add(new Worksheet("Sheet1"));
            foreach (var ws in _sheets) ws.Owner = null;
            _sheets.Clear();
            foreach (var ws in sheets) AddSheet(ws);
            _undo.Clear();
            _redo.Clear();
            _current = _sheets[0];
            RefreshView();
        }

        /// <summary>Writes every worksheet to an .xlsx file.</summary>
        public void Save(string path) => XlsxFile.Write(path, _sheets);

        private void AddSheet(Worksheet ws)
        {
            ws.Owner = this;
            ws.Changed += () => { if (ws == _current) ScheduleRefresh(); };
            ws.BeforeEdit += () => PushUndo(ws);
            _sheets.Add(ws);
        }

        // ── undo / redo ──

        public void DoAction(BaseWorksheetAction action)
        {
            var ws = _current;
            PushUndo(ws);
            action.Worksheet = ws;
            action.Do();
        }

        public void Undo()
        {
            if (_undo.Count == 0) return;
            var (ws, snap) = _undo.Pop();
            _redo.Push((ws, ws.TakeSnapshot()));
            ws.Restore(snap);
        }

        public void Redo()
        {
            if (_redo.Count == 0) return;
            var (ws, snap) = _redo.Pop();
            _undo.Push((ws, ws.TakeSnapshot()));
            ws.Restore(snap);
        }

        private void PushUndo(Worksheet ws)
        {
            _undo.Push((ws, ws.TakeSnapshot()));
            _redo.Clear();
        }

        // ── view ──

        private bool _refreshPending;

        /// <summary>Repaints once after a burst of changes, and not at all before the control is shown.</summary>
        private void ScheduleRefresh()
        {
            if (!IsHandleCreated || _refreshPending) return;
            _refreshPending = true;
            BeginInvoke(new Action(() => { _refreshPending = false; RefreshView(); }));
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            RefreshView();
        }

        private void RefreshView()
        {
            if (_current == null || !IsHandleCreated) return;
            _syncing = true;
            try
            {
                var ws = _current;
                if (_view.ColumnCount != ws.ColumnCount) _view.ColumnCount = ws.ColumnCount;
                if (_view.RowCount != ws.RowCount) _view.RowCount = ws.RowCount;
                for (int c = 0; c < _view.ColumnCount; c++)
                {
                    var col = _view.Columns[c];
                    col.HeaderText = Worksheet.ColumnName(c);
                    col.SortMode = DataGridViewColumnSortMode.NotSortable;
                    int w = ws.ColumnHeaders[c].Width;
                    if (col.Width != w) col.Width = Math.Max(5, w);
                }
                for (int r = 0; r < _view.RowCount; r++)
                {
                    var row = _view.Rows[r];
                    row.HeaderCell.Value = (r + 1).ToString();
                    int h = ws.RowHeaders[r].Height;
                    if (row.Height != h) row.Height = Math.Max(5, h);
                }
                _view.Invalidate();
            }
            finally { _syncing = false; }
        }

        internal RangePosition? ViewSelection(Worksheet ws)
        {
            if (ws != _current || _view.SelectedCells.Count == 0) return null;
            int r0 = int.MaxValue, c0 = int.MaxValue, r1 = -1, c1 = -1;
            foreach (DataGridViewCell cell in _view.SelectedCells)
            {
                r0 = Math.Min(r0, cell.RowIndex); c0 = Math.Min(c0, cell.ColumnIndex);
                r1 = Math.Max(r1, cell.RowIndex); c1 = Math.Max(c1, cell.ColumnIndex);
            }
            return new RangePosition(r0, c0, r1 - r0 + 1, c1 - c0 + 1);
        }

        internal void SelectInView(Worksheet ws, RangePosition range)
        {
            if (ws != _current) return;
            _view.ClearSelection();
            for (int r = range.Row; r <= range.EndRow && r < _view.RowCount; r++)
                for (int c = range.Col; c <= range.EndCol && c < _view.ColumnCount; c++)
                    _view[c, r].Selected = true;
        }

        private static DataGridViewContentAlignment ToAlignment(ReoGridHorAlign h, ReoGridVerAlign v)
        {
            int col = h == ReoGridHorAlign.Center ? 1 : h == ReoGridHorAlign.Right ? 2 : 0;
            int row = v == ReoGridVerAlign.Top ? 0 : v == ReoGridVerAlign.Middle ? 1 : 2;
            var table = new[,]
            {
                { DataGridViewContentAlignment.TopLeft, DataGridViewContentAlignment.TopCenter, DataGridViewContentAlignment.TopRight },
                { DataGridViewContentAlignment.MiddleLeft, DataGridViewContentAlignment.MiddleCenter, DataGridViewContentAlignment.MiddleRight },
                { DataGridViewContentAlignment.BottomLeft, DataGridViewContentAlignment.BottomCenter, DataGridViewContentAlignment.BottomRight },
            };
            return table[row, col];
        }

        /// <summary>The workbook's sheets, by index or by name.</summary>
        public class WorksheetCollection : IEnumerable<Worksheet>
        {
            private readonly ReoGridControl _owner;
            internal WorksheetCollection(ReoGridControl owner) { _owner = owner; }
            public int Count => _owner._sheets.Count;
            public Worksheet this[int index] => _owner._sheets[index];
            public Worksheet this[string name] => _owner._sheets.FirstOrDefault(s => s.Name == name);
            public IEnumerator<Worksheet> GetEnumerator() => _owner._sheets.ToList().GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}

namespace unvell.ReoGrid.Actions
{
    /// <summary>An undoable change to the current worksheet, run through ReoGridControl.DoAction.</summary>
    public abstract class BaseWorksheetAction
    {
        public Worksheet Worksheet { get; internal set; }
        public abstract void Do();
    }

    public class MergeRangeAction : BaseWorksheetAction
    {
        public MergeRangeAction(RangePosition range) { Range = range; }
        public RangePosition Range { get; }
        public override void Do() => Worksheet.MergeRange(Range);
    }
}
