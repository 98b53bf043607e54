/*
 * Hosts one docked AutoCAD palette listing quantity text entities whose recomputed value differs
 * from the text in the drawing, and lets the user write the new text back. ShowPanel creates or
 * reuses the palette and hands a list of DiffRow objects to Load, which keeps them in _rows and
 * rebuilds the grid from them. The buttons then grow, shrink or locate that list. BuildDiffRow
 * re-reads one text entity, recomputes its quantity from the linked handles, and returns a row
 * only when the text would change or the recompute failed. AcceptAll_Click writes each acceptable
 * row inside a command-context transaction, then MarkUpdated re-runs BuildDiffRow on every written
 * row to confirm it and redraws the grid.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows;
using CadQuantityTakeoffToolbox;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.Features.Sdk.Panels;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using FlowDirection = System.Windows.Forms.FlowDirection;

namespace CadQuantityTakeoffToolbox.Features.General
{
    /// <summary>
    /// UpdateCompare panel: shows only rows whose text will actually change.
    /// Writes directly into the bound DBText/MText objects on accept.
    /// </summary>
    public class UpdateComparePanel : UserControl
    {
        /// <summary>
        /// Shared across calls to ShowPanel so only one palette exists while it is visible; after
        /// the user closes it, the next ShowPanel builds a fresh palette and panel.
        /// </summary>
        private static PaletteSet _palette;
        /// <summary>
        /// The panel inside _palette; while the palette is still visible, ShowPanel reloads this
        /// panel with new rows instead of creating another.
        /// </summary>
        private static UpdateComparePanel _panel;

        /// <summary>
        /// Document the rows came from; AcceptAll_Click refuses to write when a different drawing
        /// is active, and several handlers return early while it is null.
        /// </summary>
        private Document _doc;
        private Database _db;

        /// <summary>
        /// One compared text entity. Rows with Acceptable set are written back by AcceptAll_Click;
        /// rows with neither Acceptable nor Updated are shown greyed out with a dash as delta.
        /// </summary>
        public class DiffRow
        {
            public ObjectId ObjectId;
            /// <summary>Text entity handle (stable for grouping).</summary>
            public string Handle;
            /// <summary>
            /// Quantity type read from the entity's XData; types ending in ".Formula" get the
            /// expression written in front of the result, and an empty type means the row cannot be
            /// edited or rebuilt.
            /// </summary>
            public string TypeExpr;
            public string OldText;
            public string NewText;
            public double OldValue;
            public double NewValue;
            /// <summary>Unit for the raw-number columns.</summary>
            public string Unit;

            /// <summary>
            /// Handles of the entities the quantity is measured from, read from the "LinkedHandles"
            /// XData and passed to the recompute.
            /// </summary>
            public List<string> Handles;
            /// <summary>
            /// True when the recompute succeeded and produced different text; only such rows are
            /// written on accept.
            /// </summary>
            public bool Acceptable;
            /// <summary>
            /// Set by MarkUpdated when the written text re-checks with no remaining difference; the
            /// delta column then shows 0.00 and the row is not greyed.
            /// </summary>
            public bool Updated;
        }

        /// <summary>
        /// Five columns, filled in order by ReloadGrid and AddRowToGrid: handle, old quantity,
        /// current quantity, delta and unit. Each grid row's Tag holds its DiffRow, which every
        /// handler uses to get from the grid back to the data.
        /// </summary>
        private readonly DataGridView _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            ReadOnly = true,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            ColumnCount = 5,
            BackgroundColor = SystemColors.Window,
            GridColor = SystemColors.ControlDark
        };

        private readonly Label _lblTitle = new Label
        {
            Dock = DockStyle.Top,
            Height = 28,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("SimSun", 11f, FontStyle.Bold)
        };

        // Action buttons
        private readonly Button _btnAdd = new Button { Text = "添加图元", Width = 100, Height = 30, BackColor = Color.White };
        private readonly Button _btnDelete = new Button { Text = "删除图元", Width = 100, Height = 30, BackColor = Color.White };
        private readonly Button _btnLocate = new Button { Text = "定位图元", Width = 100, Height = 30, BackColor = Color.White };
        private readonly Button _btnLocateData = new Button { Text = "定位数据", Width = 100, Height = 30, BackColor = Color.White };
        private readonly Button _btnEdit = new Button { Text = "编辑工程量", Width = 110, Height = 30, BackColor = Color.White };
        private readonly Button _btnAccept = new Button { Text = "全部接受", Width = 110, Height = 30, BackColor = Color.White };

        // Options
        private readonly CheckBox _chkKeepSelect = new CheckBox
        {
            Text = "定位图元时保持选中",
            Width = 200,
            Height = 24,
            Checked = false,
        };

        /// <summary>
        /// Kept in step with the grid: each handler that adds or removes a DiffRow here also adds
        /// or removes its grid row, and ReloadGrid rebuilds the grid from this list alone.
        /// </summary>
        private readonly List<DiffRow> _rows = new List<DiffRow>();

        public UpdateComparePanel()
        {
            _grid.DefaultCellStyle.BackColor = SystemColors.Window;
            _grid.DefaultCellStyle.ForeColor = SystemColors.WindowText;
            _grid.DefaultCellStyle.SelectionBackColor = SystemColors.Highlight;
            _grid.DefaultCellStyle.SelectionForeColor = SystemColors.HighlightText;
            // Fill weights are relative: the three quantity columns each get 26 of 102 parts in
            // total, the handle and unit columns 12 each.
            _grid.Columns[0].HeaderText = "句柄";
            _grid.Columns[0].FillWeight = 12;
            _grid.Columns[1].HeaderText = "原工程量";
            _grid.Columns[1].FillWeight = 26;
            _grid.Columns[2].HeaderText = "现工程量";
            _grid.Columns[2].FillWeight = 26;
            _grid.Columns[3].HeaderText = "变化量";
            _grid.Columns[3].FillWeight = 26;
            _grid.Columns[4].HeaderText = "单位";
            _grid.Columns[4].FillWeight = 12;
            _grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            foreach (DataGridViewColumn col in _grid.Columns)
            {
                col.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }

            // Double-click zooms to the one text entity of that row, also selecting it when the
            // keep-selected box is ticked; any failure of the locate is swallowed so a stale row
            // cannot throw out of the UI event.
            _grid.CellDoubleClick += (s, e) =>
            {
                // Clicks on the header row give a negative row index.
                if (e.RowIndex < 0) return;
                if (!(_grid.Rows[e.RowIndex].Tag is DiffRow r)) return;
                try
                {
                    // An erased or null id has no entity left to locate, so the user is told the
                    // text is gone instead.
                    if (r.ObjectId.IsNull || r.ObjectId.IsErased)
                    {
                        MessageBox.Show("该工程量文字已删除。", "更新对比", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    var list = new List<string> { r.Handle };
                    if (_chkKeepSelect.Checked)
                        EntityLocator.LocateAndSelect(list, true);
                    else
                        EntityLocator.Locate(list, true);
                }
                catch { }
            };

            // Button layout
            var buttonPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 72,
                ColumnCount = 3,
                RowCount = 2,
                Padding = new Padding(4)
            };
            // Three equal columns by two equal rows hold the six buttons; the middle column takes
            // 33.34 so the widths add up to 100 percent.
            buttonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            buttonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));
            buttonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            buttonPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            buttonPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

            _btnAdd.Click += AddSelected_Click;
            _btnDelete.Click += DeleteSelected_Click;
            _btnLocate.Click += LocateSelected_Click;
            _btnLocateData.Click += LocateData_Click;
            _btnEdit.Click += EditQuantityText_Click;
            _btnAccept.Click += AcceptAll_Click;
            foreach (var btn in new[] { _btnAdd, _btnDelete, _btnLocate, _btnLocateData, _btnEdit, _btnAccept })
                btn.Dock = DockStyle.Fill;

            // Top row: add, delete, locate entity; bottom row: locate data, edit quantity, accept
            // all.
            buttonPanel.Controls.Add(_btnAdd, 0, 0);
            buttonPanel.Controls.Add(_btnDelete, 1, 0);
            buttonPanel.Controls.Add(_btnLocate, 2, 0);
            buttonPanel.Controls.Add(_btnLocateData, 0, 1);
            buttonPanel.Controls.Add(_btnEdit, 1, 1);
            buttonPanel.Controls.Add(_btnAccept, 2, 1);

            // Options row
            var optionsPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 28,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Padding(0, -10, 0, 0)
            };
            optionsPanel.Controls.Add(_chkKeepSelect);

            // Docked to the bottom and holding both the buttons and the options row. Inside it
            // buttonPanel is added last, so WinForms docks it first and it sits above the options
            // row.
            var topPanel = new Panel { Dock = DockStyle.Bottom, Height = 110 };
            topPanel.Controls.Add(optionsPanel);
            topPanel.Controls.Add(buttonPanel);

            // Docking is laid out from the last-added control back to the first, so the bottom
            // panel and the title claim their space before the grid, added first, fills what is
            // left.
            Controls.Add(_grid);
            Controls.Add(_lblTitle);
            Controls.Add(topPanel);
        }

        /// <summary>Shows the panel (multi-select version).</summary>
        public static void ShowPanel(List<DiffRow> rows, Document doc)
        {
            // A closed palette is not reused: a new panel and palette replace the old ones, and
            // the new palette is docked on the left and registered with
            // QuantityPanelBase.TrackPalette.
            if (_palette == null || !_palette.Visible)
            {
                _panel = new UpdateComparePanel();
                _palette = new PaletteSet("更新对比")
                {
                    Style = PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowCloseButton | PaletteSetStyles.ShowTabForSingle,
                    MinimumSize = new Size(520, 300),
                    Size = new Size(620, 480),
                    DockEnabled = DockSides.Left
                };
                _palette.Add("更新对比", _panel);
                _palette.Visible = true;
                _palette.Dock = DockSides.Left;
                QuantityPanelBase.TrackPalette(_palette);
            }
            // Runs on every call, so a second call while the palette is open replaces the rows
            // shown rather than adding to them.
            _panel.Load(rows, doc);
            _palette.Activate(0);
        }

        /// <summary>
        /// Replaces the panel's rows and document and redraws everything. The DiffRow objects are
        /// shared with the caller's list, so later changes by MarkUpdated show there too. A null
        /// doc leaves _db null, which makes the add, locate-data and accept handlers return early.
        /// </summary>
        private void Load(List<DiffRow> rows, Document doc)
        {
            _rows.Clear();
            _rows.AddRange(rows);
            _doc = doc;
            _db = doc?.Database;

            ReloadGrid();

            var acceptableCount = rows.Count(result => result.Acceptable);
            // Example: 5 rows of which 3 are acceptable give 共 5 处变化 (可接受 3 处, 失效 2 处); the same
            // title is rebuilt after add and delete.
            _lblTitle.Text = $"共 {rows.Count} 处变化 (可接受 {acceptableCount} 处, 失效 {rows.Count - acceptableCount} 处)";
        }

        /// <summary>
        /// Removes the unit from the result part of a text for display, leaving any expression
        /// before " = " untouched. With unit "m2", "3.00*2.00 = 6.00m2" becomes "3.00*2.00 = 6.00"
        /// and "6.00m2" becomes "6.00". A null or empty text or unit returns the text as given.
        /// </summary>
        private static string StripUnit(string text, string unit)
        {
            if (string.IsNullOrEmpty(text)) return text;
            if (string.IsNullOrEmpty(unit)) return text;
            string eq = " = ";
            // Only the first " = " splits the text; an equals sign without spaces around it does
            // not count, so such text has the unit removed everywhere.
            int idx = text.IndexOf(eq);
            if (idx < 0) return text.Replace(unit, "");
            string left = text.Substring(0, idx);
            string right = text.Substring(idx + eq.Length).Replace(unit, "");
            return left + eq + right;
        }

        /// <summary>变化量: +34.17 / -1.23 / 0.00</summary>
        private static string FormatDelta(double delta)
        {
            // Invariant culture keeps a dot as the decimal separator whatever the Windows locale;
            // rounding to two places means a delta of 0.004 prints as +0.00.
            string s = delta.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            return delta > 0 ? "+" + s : s;  // 0.00 / -1.23 already have sign
        }

        private void EditQuantityText_Click(object sender, EventArgs e)
        {
            if (_grid.SelectedRows.Count == 0)
            {
                MessageBox.Show("请先选择一行再编辑。", "更新对比", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // With several rows selected, only SelectedRows[0] is edited.
            DataGridViewRow row = _grid.SelectedRows[0];
            if (!(row.Tag is DiffRow r) || r.ObjectId.IsNull) return;

            if (string.IsNullOrEmpty(r.TypeExpr))
            {
                MessageBox.Show("该行无工程量类型信息。", "更新对比", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // PendingImport is set to this row's text entity before the command string is queued,
            // since SendStringToExecute runs the command only after this handler returns.
            string cmd = XDataManager.TargetEditorCommand(r.TypeExpr);
            XDataManager.PendingImport = r.ObjectId;
            try
            {
                // The trailing space acts as Enter on the AutoCAD command line, ending the command
                // name.
                _doc?.SendStringToExecute(cmd + " ", false, false, false);
            }
            catch { }
        }

        private void LocateSelected_Click(object sender, EventArgs e)
        {
            var selected = _grid.SelectedRows.Cast<DataGridViewRow>().Where(row => row.Tag is DiffRow).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("请先选择一行。", "更新对比", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Rows whose handle is empty are dropped, so a selection made only of such rows does
            // nothing.
            List<string> handles = selected.Select(row => ((DiffRow)row.Tag).Handle).Where(handle => !string.IsNullOrEmpty(handle)).ToList();
            if (handles.Count == 0) return;
            try
            {
                if (_chkKeepSelect.Checked)
                    EntityLocator.LocateAndSelect(handles, true);
                else
                    EntityLocator.Locate(handles, true);
            }
            catch { }
        }

        private void LocateData_Click(object sender, EventArgs e)
        {
            // Select the rows that belong to the entities picked in the drawing.
            if (_doc == null || _rows.Count == 0) return;
            // SelectImplied reads the entities already picked in the drawing without prompting;
            // with nothing picked there is nothing to match.
            var sel = _doc.Editor.SelectImplied();
            if (sel?.Value == null) return;

            // A hash set keeps each row's membership check fast however many entities are picked.
            var ids = new HashSet<ObjectId>(sel.Value.GetObjectIds());
            bool first = true;
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (!(row.Tag is DiffRow r)) continue;
                if (ids.Contains(r.ObjectId))
                {
                    // Matching rows are marked selected, and the first match is made the current
                    // cell so the grid scrolls to it.
                    row.Selected = true;
                    if (first)
                    {
                        _grid.CurrentCell = row.Cells[0];
                        first = false;
                    }
                }
            }
        }

        // =================================================================
        // 添加图元 - 追加新的工程量文字
        // =================================================================
        private void AddSelected_Click(object sender, EventArgs e)
        {
            // Adding measures geometry, so it needs the database set by Load.
            if (_doc == null || _db == null) return;

            // GetSelection prompts the user to pick entities; a cancelled prompt leaves the list
            // unchanged.
            var sel = _doc.Editor.GetSelection();
            if (sel.Status != PromptStatus.OK || sel.Value == null) return;

            // cache measured quantities so the same entity is not measured repeatedly
            var cache = new Dictionary<(string HandleText, int Dim), double>();
            // Local memo of measurements keyed by entity handle and dimension, so texts that share
            // a linked entity measure it once per click; a null result is not cached and is
            // measured again next time.
            double? Measure(string handle, int dim)
            {
                if (cache.TryGetValue((handle, dim), out double cached)) return cached;
                var measured = QuantityMeasure.MeasureHandle(_db, handle, dim);
                if (measured == null) return null;
                cache[(handle, dim)] = measured.Value;
                return measured;
            }

            // Collect already-existing text handles to avoid duplicates
            var existingHandles = new HashSet<ObjectId>(_rows.Select(r => r.ObjectId));
            int addedCount = 0;

            // Ids already in _rows are skipped, so adding never creates a second row for the same
            // text.
            foreach (ObjectId selectedId in sel.Value.GetObjectIds())
            {
                // Skip if already exists
                if (existingHandles.Contains(selectedId)) continue;

                try
                {
                    // BuildDiffRow returns null for entities that are not DBText or MText, have no
                    // quantity type, or whose recomputed text equals the current one, so picking
                    // unchanged or unrelated entities adds nothing; an exception for one entity
                    // skips only that entity.
                    DiffRow newRow = BuildDiffRow(selectedId, Measure);
                    if (newRow == null) continue;

                    _rows.Add(newRow);
                    existingHandles.Add(selectedId);
                    AddRowToGrid(newRow);
                    addedCount++;
                }
                catch { }
            }

            // The title and message change only when something was added; an add that finds
            // nothing stays silent.
            if (addedCount > 0)
            {
                int acceptable = _rows.Count(result => result.Acceptable);
                _lblTitle.Text = $"共 {_rows.Count} 处变化 (可接受 {acceptable} 处, 失效 {_rows.Count - acceptable} 处)";
                MessageBox.Show($"已追加 {addedCount} 处工程量文字。", "更新对比", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        // =================================================================
        // 删除图元 - 从列表移除选中行
        // =================================================================
        private void DeleteSelected_Click(object sender, EventArgs e)
        {
            // Removes the selected rows from the list and grid only; the text entities in the
            // drawing are left as they are.
            var selectedRows = _grid.SelectedRows.Cast<DataGridViewRow>().ToList();
            if (selectedRows.Count == 0) return;

            foreach (DataGridViewRow row in selectedRows)
            {
                // Remove from _rows list
                if (row.Tag is DiffRow diffRow)
                {
                    _rows.Remove(diffRow);
                }
                // Remove from grid
                if (!row.IsNewRow)
                {
                    _grid.Rows.Remove(row);
                }
            }

            // Update title
            int acceptable = _rows.Count(result => result.Acceptable);
            // Recounted from _rows so the title stays right whichever mix of acceptable and failed
            // rows was removed.
            _lblTitle.Text = $"共 {_rows.Count} 处变化 (可接受 {acceptable} 处, 失效 {_rows.Count - acceptable} 处)";
        }

        // =================================================================
        // 构建 DiffRow - 从工程量文字构建比对行
        // =================================================================
        private DiffRow BuildDiffRow(ObjectId textId, Func<string, int, double?> measure)
        {
            // Reads one text entity in a short read transaction, then recomputes from the copied
            // values. Returns null when the entity is not text, has no quantity type, or its
            // result is unchanged; a non-acceptable row with NewValue 0 when the recompute fails;
            // otherwise an acceptable row holding the text to write. Callers pass their own
            // measure function so one cache serves many rows.
            using (var t = _db.TransactionManager.StartTransaction())
            {
                var ent = t.GetObject(textId, OpenMode.ForRead) as Entity;
                if (ent == null) return null;

                string typeExpr = XDataManager.GetQuantityType(ent);
                string unit = XDataManager.GetQuantityUnit(ent);
                // MText.Text is the text without formatting codes, so the comparison below works
                // on visible characters for both text kinds.
                string oldText = ent is DBText dbt ? dbt.TextString : (ent is MText mt ? mt.Text : null);
                List<string> handles = XDataManager.ReadLinkedHandles(ent, "LinkedHandles");
                // Everything needed is copied into locals before the commit, so nothing below
                // touches the opened entity.
                t.Commit();

                if (oldText == null || string.IsNullOrEmpty(typeExpr)) return null;

                // The unit as the old text spells it ("m²" or "m2") is compared and formatted.
                string cleanUnit = QuantityUpdateCommand.DisplayUnit(unit, oldText);
                // Item1 tells whether the recompute succeeded; Item2 is shown as the new text on
                // failure and put before " = " for formula types on success; Item3 is the new
                // numeric value.
                var recompute = QuantityUpdateCommand.RecomputeText(typeExpr, handles, measure, oldText);
                // The decimal count is taken from the old text and used to format the new result.
                int decimals = QuantityUpdateCommand.DetectDecimals(oldText, cleanUnit);
                string newText = QuantityUpdateCommand.FormatWithDecimals(recompute.Item3, decimals, cleanUnit);

                // Only the part after the first '=' is the result: for "3.00*2.00 = 6.00m2"
                // oldResult is "6.00m2", and text without '=' is used whole.
                string oldResult = oldText.Contains('=') ?
                    oldText.Substring(oldText.IndexOf('=') + 1).Trim() : oldText.Trim();
                // Parsed old value, used for the delta column.
                double oldValue = QuantityUpdateCommand.TryParseResult(oldResult, cleanUnit);

                // A failed recompute is still returned so the user sees which texts have gone
                // invalid; it never reaches the equality check below.
                if (!recompute.Item1)
                {
                    return new DiffRow
                    {
                        ObjectId = textId,
                        Handle = textId.Handle.ToString(),
                        TypeExpr = typeExpr,
                        OldText = oldText,
                        NewText = recompute.Item2,
                        OldValue = oldValue,
                        NewValue = 0,
                        Unit = cleanUnit,
                        Handles = handles,
                        Acceptable = false
                    };
                }

                // When the formatted new result equals the old result text exactly, the text would
                // not change, so no row is made; any difference in spacing or unit spelling counts
                // as a change.
                if (oldResult == newText) return null;

                // Formula types are written as expression, " = ", result; other types get the
                // result alone, replacing the whole old text.
                string writeText = typeExpr.EndsWith(".Formula") ? recompute.Item2 + " = " + newText : newText;

                return new DiffRow
                {
                    ObjectId = textId,
                    Handle = textId.Handle.ToString(),
                    TypeExpr = typeExpr,
                    OldText = oldText,
                    NewText = writeText,
                    OldValue = oldValue,
                    NewValue = recompute.Item3,
                    Unit = cleanUnit,
                    Handles = handles,
                    Acceptable = true
                };
            }
        }

        // =================================================================
        // 添加行到表格
        // =================================================================
        private void AddRowToGrid(DiffRow row)
        {
            // Formats one row as ReloadGrid does, to append without redrawing the whole grid.
            // Example: NewValue 12.8 and OldValue 12.5 give +0.30.
            double delta = row.NewValue - row.OldValue;
            string oldDisplay = StripUnit(row.OldText, row.Unit);
            string newDisplay = StripUnit(row.NewText, row.Unit);
            string deltaStr = row.Updated ? "0.00" : (row.Acceptable ? FormatDelta(delta) : "—");

            int rowIndex = _grid.Rows.Add(row.Handle, oldDisplay, newDisplay, deltaStr, row.Unit);
            _grid.Rows[rowIndex].Tag = row;

            // Failed rows not marked Updated are greyed on a near-white background.
            if (!row.Acceptable && !row.Updated)
            {
                _grid.Rows[rowIndex].DefaultCellStyle.ForeColor = SystemColors.GrayText;
                _grid.Rows[rowIndex].DefaultCellStyle.BackColor = Color.FromArgb(250, 250, 250);
            }
        }

        // =================================================================
        // 全部接受 - 写回所有可接受的变化
        // =================================================================
        private void AcceptAll_Click(object sender, EventArgs e)
        {
            // The acceptable rows are captured before the async write, and this same list is later
            // passed to MarkUpdated.
            var acceptable = _rows.Where(result => result.Acceptable).ToList();
            if (acceptable.Count == 0)
            {
                MessageBox.Show("没有可接受的行 (失效行无法更新)。", "更新对比", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (_doc == null || _db == null) return;
            // Writing to _db while another drawing is active is refused; the user must switch back
            // first.
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument != _doc)
            {
                MessageBox.Show("已切换图纸, 请切回原图纸后再接受。", "更新对比", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Run the entity writes in a command context so the transaction
            // has a proper document context.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.ExecuteInCommandContextAsync(async a =>
            {
                try
                {
                    // All rows are written in one transaction; a row whose open or write throws is
                    // skipped while the others still commit.
                    using (var t = _db.TransactionManager.StartTransaction())
                    {
                        int count = 0;
                        foreach (var r in acceptable)
                        {
                            try
                            {
                                // DBText takes the string as its TextString; for MText the string
                                // becomes the Contents.
                                var obj = t.GetObject(r.ObjectId, OpenMode.ForWrite);
                                if (obj is DBText dbt) dbt.TextString = r.NewText;
                                else if (obj is MText mt) mt.Contents = r.NewText;
                                // count tallies each row whose object opened for write, and is the
                                // number the message reports.
                                count++;
                            }
                            catch { }
                        }
                        t.Commit();
                        // Invoke runs the grid refresh and message on the thread that owns the
                        // panel; MarkUpdated runs only after the commit, so its re-measure reads
                        // the written text.
                        Invoke(new Action(() =>
                        {
                            MarkUpdated(acceptable);
                            MessageBox.Show($"已更新 {count} 处工程量文字。\n✅ 已重新测量校验，可手动关闭本面板。", "更新对比", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }));
                    }
                }
                catch (Exception ex)
                {
                    // A failure outside the per-row catch, such as starting or committing the
                    // transaction, is reported with its message, and MarkUpdated is not called.
                    Invoke(new Func<DialogResult>(() =>
                        MessageBox.Show("写入失败: " + ex.Message, "更新对比", MessageBoxButtons.OK, MessageBoxIcon.Error)));
                }
            }, null);
        }

        /// <summary>
        /// Each row first takes its written text as the new old text, then BuildDiffRow reads the
        /// entity again. Null, meaning no difference remains or the entity no longer qualifies,
        /// marks the row Updated and counts it in checkFail, which the title reports as updated; a
        /// returned row means a difference remains, so the row takes the fresh new text, stays
        /// acceptable and counts in checkOk.
        /// </summary>
        private void MarkUpdated(List<DiffRow> accepted)
        {
            // Re-measure against the current geometry so the panel reflects the
            // actual post-update values; rows without a remaining difference are marked Updated.
            var cache = new Dictionary<(string HandleText, int Dim), double>();
            // Same memo as in AddSelected_Click, shared by all rows of this check so a linked
            // entity is measured once per dimension.
            Func<string, int, double?> measure = (handle, dim) =>
            {
                if (cache.TryGetValue((handle, dim), out double cached)) return cached;
                var v = QuantityMeasure.MeasureHandle(_db, handle, dim);
                if (v == null) return null;
                cache[(handle, dim)] = v.Value;
                return v;
            };

            // Each accepted row whose re-check completes lands in exactly one of the two counters.
            int checkFail = 0, checkOk = 0;
            foreach (var r in accepted)
            {
                // Optimistically treat the just-accepted value as the new baseline.
                r.OldText = r.NewText;
                // Example: a row written as 12.50 that now measures 12.80 ends with OldValue 12.5
                // and NewValue 12.8, shown as +0.30 and ready to accept again.
                r.OldValue = r.NewValue;
                try
                {
                    var fresh = BuildDiffRow(r.ObjectId, measure);
                    if (fresh == null)
                    {
                        r.Acceptable = false;
                        r.Updated = true;
                        checkFail++;
                    }
                    else
                    {
                        r.NewText = fresh.NewText;
                        r.NewValue = fresh.NewValue;
                        r.Acceptable = true;
                        r.Updated = false;
                        checkOk++;
                    }
                }
                catch
                {
                    // A row whose check throws is neither acceptable nor updated, so it shows
                    // greyed with a dash as delta.
                    r.Acceptable = false;
                    r.Updated = false;
                }
            }

            // The grid is rebuilt from _rows, which holds these same objects, so the changed flags
            // and texts appear without re-adding rows.
            ReloadGrid();
            // Example: three rows written, two check clean and one measures differently, giving
            // 已更新 2 处, 校验发现 1 处新差异.
            _lblTitle.Text = checkOk > 0
                ? $"已更新 {checkFail} 处, 校验发现 {checkOk} 处新差异 (图元已变, 可再次接受)"
                : $"已更新 {checkFail} 处, 校验通过, 全部完成 (可手动关闭面板)";
        }

        private void ReloadGrid()
        {
            // Rebuilds every grid row from _rows, attaching each DiffRow as the row's Tag; any
            // grid selection is lost.
            _grid.Rows.Clear();
            foreach (var r in _rows)
            {
                string oldDisplay = StripUnit(r.OldText, r.Unit);
                string newDisplay = StripUnit(r.NewText, r.Unit);
                // Delta column: 0.00 for updated rows, the signed difference for acceptable rows,
                // and a dash for failed rows, which have no new value.
                string deltaStr = r.Updated ? "0.00" : (r.Acceptable ? FormatDelta(r.NewValue - r.OldValue) : "—");
                int rowIndex = _grid.Rows.Add(r.Handle, oldDisplay, newDisplay, deltaStr, r.Unit);
                _grid.Rows[rowIndex].Tag = r;

                if (!r.Acceptable && !r.Updated)
                {
                    _grid.Rows[rowIndex].DefaultCellStyle.ForeColor = SystemColors.GrayText;
                    _grid.Rows[rowIndex].DefaultCellStyle.BackColor = Color.FromArgb(250, 250, 250);
                }
            }
        }
    }
}
