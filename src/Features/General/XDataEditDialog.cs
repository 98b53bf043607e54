/*
 * Shows the XData of a set of AutoCAD entities as an editable grid: one row per EntityXDataInfo,
 * two fixed columns for handle and type, then one column per app name. The constructor snapshots
 * the starting names and values, builds the grid through RebuildTable and FillTable, and wires
 * cell events that write each edit straight back into the entity's AppValues, IsList and
 * ListValues dictionaries. The column and row commands change those dictionaries or the entity
 * list first and then redraw the grid from them, so the data is always redrawn rather than read
 * back from the grid. Locating entities, viewing list values and CSV export are passed to the
 * caller through properties and events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using FlowDirection = System.Windows.Forms.FlowDirection;


namespace CadQuantityTakeoffToolbox.Features.General
{
    /// <summary>
    /// Modal editor over a caller-supplied entity list; edits change the passed EntityXDataInfo
    /// objects and list directly, while InitialAppValues and OriginalAppNames keep the copies taken
    /// at construction.
    /// </summary>
    class XDataEditDialog : ToolboxDialog
    {
        /// <summary>
        /// Same list object the caller passed in, so adding or deleting data rows also changes the
        /// caller's list.
        /// </summary>
        private readonly List<EntityXDataInfo> _entities;
        private readonly Database _db;
        /// <summary>
        /// Sorted app names; the invariant throughout is that grid column i + 2 shows
        /// _allAppNames[i], so every change to this list must be followed by RebuildTable.
        /// </summary>
        private List<string> _allAppNames;
        private DataGridView _dgv;
        /// <summary>
        /// Created lazily by LinkFont only when a list-valued cell is drawn, and disposed with the
        /// form.
        /// </summary>
        private Font _linkFont;
        /// <summary>
        /// Set by clicking a data cell and read by DeleteAppColumn and EditAppColumn; it is not
        /// cleared after a delete or rename, so it can still hold a name that is no longer in
        /// _allAppNames.
        /// </summary>
        private string _selectedAppName;

        // 列出在进入应用前的元数据集属性键名
        public List<string> OriginalAppNames { get; private set; }

        /// <summary>
        /// Underlined copy of the form font, used for the clickable list cells.
        /// </summary>
        private Font LinkFont => _linkFont ??= new Font(Font, FontStyle.Underline);

        /// <summary>
        /// Raised by a click on a list-valued cell, with that cell's stored handle list.
        /// </summary>
        public event Action<List<string>> OnViewHandles;
        public event Action OnExportCsv;
        // 新增属性，暴露 view 的结果
        public List<string> LocateRequestHandles { get;private set; }
        public List<string> SelectedRowHandles { get; private set; }

        /// <summary>
        /// Only the first handle is used: the grid scrolls to the first row whose handle cell
        /// matches it exactly and makes that row's handle cell current; an unmatched handle leaves
        /// the grid as it is.
        /// </summary>
        public void SelectRowsByHandles(List<string> handles)
        {
            if (handles == null || handles.Count == 0) return;
            string target = handles[0];
            for (int i = 0; i < _dgv.Rows.Count; i++)
            {
                string rowHandle = _dgv.Rows[i].Cells[0].Value?.ToString() ?? "";
                if (rowHandle == target)
                {
                    _dgv.FirstDisplayedScrollingRowIndex = i;
                    _dgv.CurrentCell = _dgv.Rows[i].Cells[0];
                    return;
                }
            }
        }

        /// <summary>
        /// Per-handle copy of each entity's AppValues at construction; if two entities share a
        /// handle, the later one's values replace the earlier.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> InitialAppValues { get; private set; } = new Dictionary<string, Dictionary<string, string>>();


        public XDataEditDialog(List<EntityXDataInfo> entities, List<string> selectedHandles = null)
        {
            _entities = entities;
            // With an empty list there is no entity to take the database from, so _db stays null.
            _db = entities.Count > 0 ? entities[0].ObjectId.Database : null;
            _allAppNames = entities.SelectMany(e => e.AppValues.Keys).Distinct().OrderBy(a => a).ToList();
            OriginalAppNames = new List<string>(_allAppNames);   // 保存原始应用名
            foreach (var entity in _entities)
            {
                // A new dictionary is built for each entity, so later edits to entity.AppValues do
                // not reach this snapshot.
                InitialAppValues[entity.Handle] = new Dictionary<string, string>(entity.AppValues);
            }


            var initialMetrics = DialogStyle.Prepare(this);
            int tableColumns = 2 + _allAppNames.Count;
            // In the values passed to Dp, width is max(1100, 120 + 90 × columns): with 10 apps (12
            // columns) 120 + 1080 = 1200 wins, with 5 apps (7 columns) 750 loses to 1100.
            int desiredTableWidth = Math.Max(initialMetrics.Dp(1100), initialMetrics.Dp(120) + tableColumns * initialMetrics.Dp(90));
            Text = "XData 编辑器";
            ClientSize = new Size(desiredTableWidth, initialMetrics.Dp(660));
            MinimumSize = new Size(initialMetrics.Dp(1050), initialMetrics.Dp(520));
            StartPosition = FormStartPosition.CenterScreen;


            _dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = false,
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                MultiSelect = true,
                AllowUserToResizeColumns = true,
                AllowUserToResizeRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BorderStyle = BorderStyle.None,
                BackgroundColor = Color.White,
                GridColor = Color.FromArgb(220, 220, 220),
                RowTemplate = { Height = initialMetrics.Dp(22) },
                Font = initialMetrics.Font
            };


            // The grid must exist before RebuildTable, which adds its columns and fills its rows.
            RebuildTable();



            if (selectedHandles != null && selectedHandles.Count > 0)
            {
                // Runs on Load, after the grid has been added to the form at the end of this
                // constructor, so scrolling to the row works on a shown grid.
                Load += (_, _) => SelectRowsByHandles(selectedHandles);
            }

            // Header clicks (row −1) are ignored, so only a click on a data cell chooses the
            // column for the column commands; a click in the handle or type column clears the
            // choice.
            _dgv.CellMouseClick += (_, e) =>
            {
                if (e.RowIndex < 0) return;
                if (e.ColumnIndex >= 2)
                {
                    int appIndex = e.ColumnIndex - 2;
                    _selectedAppName = appIndex >= 0 && appIndex < _allAppNames.Count ? _allAppNames[appIndex] : null;
                }
                else
                {
                    _selectedAppName = null;
                }
            };

            // A list-valued cell shows a count and is read-only; clicking it hands the stored
            // handle list to OnViewHandles. The entity is found by the row's handle text rather
            // than by row index, so sorting the grid does not mismatch rows.
            _dgv.CellClick += (_, e) =>
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 2) return;
                int appIndex = e.ColumnIndex - 2;
                if (appIndex < 0 || appIndex >= _allAppNames.Count) return;
                string handle = _dgv.Rows[e.RowIndex].Cells[0].Value?.ToString() ?? "";
                string appName = _allAppNames[appIndex];
                var entity = _entities.FirstOrDefault(entity => entity.Handle == handle);
                if (entity == null) return;
                if (entity.IsList.TryGetValue(appName, out var isList) && isList && entity.ListValues.TryGetValue(appName, out var handles) && handles.Count > 0)
                {
                    OnViewHandles?.Invoke(handles);
                }
            };

            // Writes a finished edit back to the entity and marks the app as a plain value,
            // dropping any list stored for it.
            _dgv.CellEndEdit += (_, e) =>
            {
                int appIndex = e.ColumnIndex - 2;
                if (appIndex < 0 || appIndex >= _allAppNames.Count) return;
                string handle = _dgv.Rows[e.RowIndex].Cells[0].Value?.ToString() ?? "";
                var entity = _entities.FirstOrDefault(entity => entity.Handle == handle);
                if (entity == null) return;
                string appName = _allAppNames[appIndex];
                string newValue = _dgv.Rows[e.RowIndex].Cells[e.ColumnIndex].Value?.ToString() ?? "";
                // FillTable shows an empty value as the text "null"; leaving that placeholder in
                // place keeps the stored value empty, while typing "null" over a non-empty value
                // stores the literal text.
                if (newValue == "null" && string.IsNullOrEmpty(entity.AppValues.GetValueOrDefault(appName, ""))) newValue = "";
                entity.AppValues[appName] = newValue;
                entity.IsList[appName] = false;
                entity.ListValues[appName] = new List<string>();
            };

            _dgv.CellBeginEdit += (_, e) =>
            {
                if (e.ColumnIndex == 0 || e.ColumnIndex == 1)
                {
                    MessageBox.Show("该列数据不可编辑。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    e.Cancel = true;
                }
            };
            _dgv.RowHeaderMouseDoubleClick += (_, e) => LocateRow(e.RowIndex);
            _dgv.CellDoubleClick += (_, e) =>
            {
                if (e.RowIndex >= 0 && e.ColumnIndex == 0) LocateRow(e.RowIndex);
            };
            var displayMetrics = initialMetrics;

            var btnBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = displayMetrics.Dp(54),
                AutoSize = false,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(0, displayMetrics.Dp(8), 0, displayMetrics.Dp(8))
            };
            // Centres the buttons by setting the left padding to half the free width, e.g. a
            // 1000-pixel bar with 940 pixels of buttons and margins gets 30; when the buttons are
            // wider than the bar, Max keeps the padding at 0.
            btnBar.SizeChanged += (_, _) =>
            {
                int width = btnBar.Controls.Cast<Control>().Sum(control => control.Width + control.Margin.Horizontal);
                btnBar.Padding = new Padding(Math.Max(0, (btnBar.Width - width) / 2), displayMetrics.Dp(8), 0, displayMetrics.Dp(8));
            };

            // Each button is at least its design width in Dp values, or wider when the measured
            // text plus 20 needs more room.
            Button MakeButton(string text, int designWidth, EventHandler click)
            {
                var button = new Button
                {
                    Text = text,
                    Width = Math.Max(displayMetrics.Dp(designWidth), DialogStyle.MeasureTextWidth(text, displayMetrics.Font) + displayMetrics.Dp(20)),
                    Height = displayMetrics.Dp(36),
                    Margin = new Padding(displayMetrics.Dp(6), 0, displayMetrics.Dp(6), 0),
                    TextAlign = ContentAlignment.MiddleCenter,
                    FlatStyle = FlatStyle.Flat,
                    Font = displayMetrics.Font
                };
                button.FlatAppearance.BorderColor = Color.FromArgb(180, 180, 180);
                button.Click += click;
                return button;
            }

            btnBar.Controls.Add(MakeButton("图元反查", 110, (_, _) => { if (_dgv.CurrentCell != null) LocateRow(_dgv.CurrentCell.RowIndex); }));
            btnBar.Controls.Add(MakeButton("添加应用列", 110, (_, _) => AddAppColumn()));
            btnBar.Controls.Add(MakeButton("删除应用列", 110, (_, _) => DeleteAppColumn()));
            btnBar.Controls.Add(MakeButton("编辑应用列", 110, (_, _) => EditAppColumn()));
            btnBar.Controls.Add(MakeButton("添加数据行", 110, (_, _) => AddDataRow()));
            btnBar.Controls.Add(MakeButton("删除数据行", 110, (_, _) => DeleteDataRow()));
            btnBar.Controls.Add(MakeButton("编辑数据行", 110, (_, _) => EditSelectedCells()));
            // Export only raises OnExportCsv; the export itself is left to the event's
            // subscribers.
            btnBar.Controls.Add(MakeButton("导出 CSV", 110, (_, _) => OnExportCsv?.Invoke()));

            var actionBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = displayMetrics.Dp(50),
                AutoSize = false,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(0, displayMetrics.Dp(6), 0, displayMetrics.Dp(6))
            };
            // Same centring rule as the button bar, with 6 instead of 8 for top and bottom
            // padding.
            actionBar.SizeChanged += (_, _) =>
            {
                int width = actionBar.Controls.Cast<Control>().Sum(control => control.Width + control.Margin.Horizontal);
                actionBar.Padding = new Padding(Math.Max(0, (actionBar.Width - width) / 2), displayMetrics.Dp(6), 0, displayMetrics.Dp(6));
            };
            var okButton = new Button
            {
                Text = "确定",
                Width = displayMetrics.Dp(140),
                Height = displayMetrics.Dp(36),
                Margin = new Padding(displayMetrics.Dp(6), 0, displayMetrics.Dp(6), 0),
                TextAlign = ContentAlignment.MiddleCenter,
                FlatStyle = FlatStyle.Flat,
                Font = displayMetrics.Font,
                DialogResult = DialogResult.OK,
                BackColor = Color.FromArgb(24, 95, 165),
                ForeColor = Color.White
            };
            var cancelButton = new Button
            {
                Text = "取消",
                Width = displayMetrics.Dp(140),
                Height = displayMetrics.Dp(36),
                Margin = new Padding(displayMetrics.Dp(6), 0, displayMetrics.Dp(6), 0),
                TextAlign = ContentAlignment.MiddleCenter,
                FlatStyle = FlatStyle.Flat,
                Font = displayMetrics.Font,
                DialogResult = DialogResult.Cancel
            };
            actionBar.Controls.Add(okButton);
            actionBar.Controls.Add(cancelButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;

            // Docking lays out controls from the last added to the first, so actionBar takes the
            // very bottom, btnBar sits above it, and the Fill grid, added first, takes the space
            // that remains.
            Controls.Add(_dgv);
            Controls.Add(btnBar);
            Controls.Add(actionBar);
            Disposed += (_, _) => _linkFont?.Dispose();
        }



        /// <summary>
        /// Rebuilds columns from _allAppNames and then rows; it is needed whenever the set or order
        /// of app names changes, while FillTable alone serves when only values change.
        /// </summary>
        void RebuildTable()
        {
            _dgv.Columns.Clear();
            _dgv.Rows.Clear();
            float dpiScale = DialogStyle.DpiScale(this);
            // Local helper that scales design pixels by the DPI factor and never returns less than
            // 1, e.g. 55 at a factor of 1.5 gives 83.
            int Min(int designPixels) => Math.Max(1, (int)Math.Round(designPixels * dpiScale));
            _dgv.Columns.Add("Handle", "句柄"); _dgv.Columns["Handle"].ReadOnly = true; _dgv.Columns["Handle"].FillWeight = 6f; _dgv.Columns["Handle"].MinimumWidth = Min(55);
            _dgv.Columns["Handle"].DefaultCellStyle.ForeColor = Color.FromArgb(160, 160, 160);
            _dgv.Columns.Add("Type", "类型"); _dgv.Columns["Type"].ReadOnly = true; _dgv.Columns["Type"].FillWeight = 8f; _dgv.Columns["Type"].MinimumWidth = Min(65);
            _dgv.Columns["Type"].DefaultCellStyle.ForeColor = Color.FromArgb(160, 160, 160);
            // Columns are named by the app name, so Columns[app] finds them; with 3 apps the fill
            // weights total 6 + 8 + 30 = 44, giving the handle column 6/44 of the width unless its
            // minimum is larger.
            foreach (var app in _allAppNames)
            {
                _dgv.Columns.Add(app, app);
                _dgv.Columns[app].ReadOnly = false;
                _dgv.Columns[app].FillWeight = 10f; _dgv.Columns[app].MinimumWidth = Min(80);
            }
            FillTable();
        }

        void FillTable()
        {
            // Only rows are cleared here; the columns are assumed to already match _allAppNames.
            _dgv.Rows.Clear();
            foreach (var e in _entities)
            {
                int row = _dgv.Rows.Add();
                var r = _dgv.Rows[row];
                r.Cells[0].Value = e.Handle;
                r.Cells[1].Value = e.EntityType;
                for (int i = 0; i < _allAppNames.Count; i++)
                {
                    string app = _allAppNames[i];
                    // An app counts as a list only when IsList is true and a non-empty list is
                    // stored; an empty list falls back to the plain value display.
                    if (e.IsList.TryGetValue(app, out var isList) && isList && e.ListValues.TryGetValue(app, out var handles) && handles.Count > 0)
                    {
                        r.Cells[i + 2].Value = $"查看 {handles.Count} 个";
                        r.Cells[i + 2].Style.ForeColor = Color.FromArgb(24, 95, 165);
                        r.Cells[i + 2].Style.Font = LinkFont;
                        r.Cells[i + 2].ReadOnly = true;
                    }
                    else
                    {
                        string v = e.AppValues.GetValueOrDefault(app, "");
                        // Empty or missing values show the grey text "null", which CellEndEdit
                        // turns back into an empty value when left unchanged.
                        r.Cells[i + 2].Value = string.IsNullOrEmpty(v) ? "null" : v;
                        r.Cells[i + 2].Style.ForeColor = string.IsNullOrEmpty(v) ? Color.FromArgb(160, 160, 160) : Color.FromArgb(51, 51, 51);
                        r.Cells[i + 2].ReadOnly = false;
                    }                    
                }
            }
        }
        #region
        /// <summary>
        /// Adds one app to every entity with the same trimmed value, then re-sorts the names so the
        /// new column falls into alphabetical place.
        /// </summary>
        void AddAppColumn()
        {
            var first = _entities.FirstOrDefault();
            using var inputForm = new AppInputDialog("", "");
            if (inputForm.ShowDialog() == DialogResult.OK)
            {
                string newName = inputForm.AppName.Trim();
                // An empty or all-blank name, or one already in use, closes the dialog without changes.
                if (string.IsNullOrEmpty(newName) || _allAppNames.Contains(newName)) return;
                foreach (var e in _entities)
                {
                    e.AppValues[newName] = inputForm.AppValue.Trim();
                    e.IsList[newName] = false;
                    e.ListValues[newName] = new List<string>();
                }
                _allAppNames.Add(newName);
                _allAppNames.Sort();
                RebuildTable();
            }
        }

        /// <summary>
        /// Removes the chosen app from all three dictionaries of every entity after a yes/no
        /// confirmation.
        /// </summary>
        void DeleteAppColumn()
        {
            if (string.IsNullOrEmpty(_selectedAppName))
            {
                MessageBox.Show("请先点击要删除的应用列中的单元格。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Reached when the chosen name is no longer a column, for example after a delete or
            // rename when no new cell has been clicked.
            if (!_allAppNames.Contains(_selectedAppName))
            {
                MessageBox.Show("句柄列和类型列不可删除。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string toRemove = _selectedAppName;
            if (MessageBox.Show($"删除列 \"{toRemove}\"？", "确认", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            foreach (var e in _entities)
            {
                e.AppValues.Remove(toRemove);
                e.IsList.Remove(toRemove);
                e.ListValues.Remove(toRemove);
            }
            _allAppNames.Remove(toRemove);
            RebuildTable();
        }



        /// <summary>
        /// Renames an app by moving each entity's value, list flag and list under the new key;
        /// entities without the old key are skipped.
        /// </summary>
        void EditAppColumn()
        {
            if (string.IsNullOrEmpty(_selectedAppName))
            {
                MessageBox.Show("请先点击要编辑的应用列中的单元格。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_selectedAppName == "Handle" || _selectedAppName == "Type" || !_allAppNames.Contains(_selectedAppName))
            {
                MessageBox.Show("句柄列和类型列不可编辑。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string oldName = _selectedAppName;
            using var inputForm = new AppInputDialog(oldName, "");
            if (inputForm.ShowDialog() == DialogResult.OK)
            {
                string newName = inputForm.AppName.Trim();
                // An empty name, an unchanged name, or one that would clash with an existing
                // column ends the rename with no change.
                if (string.IsNullOrEmpty(newName) || newName == oldName || _allAppNames.Contains(newName)) return;
                foreach (var e in _entities)
                {
                    if (e.AppValues.TryGetValue(oldName, out var val))
                    {
                        e.AppValues[newName] = val;
                        e.AppValues.Remove(oldName);
                    }
                    if (e.IsList.TryGetValue(oldName, out var isList))
                    {
                        e.IsList[newName] = isList;
                        e.IsList.Remove(oldName);
                    }
                    if (e.ListValues.TryGetValue(oldName, out var list))
                    {
                        e.ListValues[newName] = list;
                        e.ListValues.Remove(oldName);
                    }
                }
                _allAppNames.Remove(oldName);
                _allAppNames.Add(newName);
                _allAppNames.Sort();
                RebuildTable();
            }
        }
  
        /// <summary>
        /// Asks for a selection in the active drawing and adds each picked entity not already
        /// listed, comparing handles without regard to case.
        /// </summary>
        void AddDataRow()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var ps = new PromptSelectionOptions { MessageForAdding = "\n框选要添加的图元（支持多选）" };
            var sr = ed.GetSelection(ps);
            if (sr.Status != PromptStatus.OK) return;
            int added = 0;
            using (var t = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in sr.Value.GetObjectIds())
                {
                    // The transaction only reads the entities, so committing it writes nothing to
                    // the drawing.
                    var ent = (Entity)t.GetObject(id, OpenMode.ForRead);
                    string handle = ent.Handle.ToString();
                    if (_entities.Any(e => e.Handle.Equals(handle, StringComparison.OrdinalIgnoreCase))) continue;
                    var info = new EntityXDataInfo
                    {
                        ObjectId = id,
                        Handle = handle,
                        EntityType = ent.GetType().Name,
                        XDataRaw = ent.XData
                    };
                    info.ParseXData();
                    _entities.Add(info);
                    added++;
                }
                t.Commit();
            }
            ed.WriteMessage($"\n✅ 已添加 {added} 个图元。");
            // App names are recomputed from every entity's AppValues keys, so the new entities'
            // apps appear as columns and the names stay sorted.
            _allAppNames = _entities.SelectMany(e => e.AppValues.Keys).Distinct().OrderBy(a => a).ToList();
            RebuildTable();
        }

        void DeleteDataRow()
        {
            // Each selected row's entity is found by the handle in the row's first cell, so the
            // grid's current sort order does not matter.
            var rows = _dgv.SelectedCells.Cast<DataGridViewCell>().Select(control => control.RowIndex).Distinct().OrderByDescending(i => i).ToList();
            if (rows.Count == 0) return;
            foreach (int row in rows)
            {
                if (row >= 0 && row < _dgv.Rows.Count)
                    _entities.RemoveAll(en => en.Handle == (_dgv.Rows[row].Cells[0].Value?.ToString() ?? ""));
            }
            // Recomputing the names drops any column whose app only the deleted entities held.
            _allAppNames = _entities.SelectMany(e => e.AppValues.Keys).Distinct().OrderBy(a => a).ToList();
            RebuildTable();
        }

        /// <summary>
        /// Opens the value dialog once and writes the result to every selected cell's entity, under
        /// the app of the first selected cell's column, clearing any list stored for that app.
        /// </summary>
        void EditSelectedCells()
        {
            var cells = _dgv.SelectedCells;
            if (cells.Count == 0) return;
            foreach (DataGridViewCell cell in cells)
            {
                // One handle or type cell in the selection cancels the whole edit.
                if (cell.ColumnIndex == 0 || cell.ColumnIndex == 1)
                {
                    MessageBox.Show("句柄列和类型列不可编辑。请只选择数据列。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            int appIndex = cells[0].ColumnIndex - 2;
            if (appIndex < 0 || appIndex >= _allAppNames.Count) return;
            string appName = _allAppNames[appIndex];
            // The dialog opens with the current value of the first selected cell's entity, or
            // empty when none is found.
            string initial = _entities.FirstOrDefault(e => e.Handle == _dgv.Rows[cells[0].RowIndex].Cells[0].Value?.ToString())?.AppValues.GetValueOrDefault(appName, "") ?? "";
            using var inputForm = new AppInputDialog(appName, initial);
            if (inputForm.ShowDialog() == DialogResult.OK)
            {
                // Unlike AddAppColumn, this value is stored without trimming.
                string newValue = inputForm.AppValue;
                foreach (DataGridViewCell cell in cells)
                {
                    string handle = _dgv.Rows[cell.RowIndex].Cells[0].Value?.ToString() ?? "";
                    var entity = _entities.FirstOrDefault(e => e.Handle == handle);
                    if (entity != null)
                    {
                        entity.AppValues[appName] = newValue;
                        entity.IsList[appName] = false;
                        entity.ListValues[appName] = new List<string>();
                    }
                }
                // Only values changed, so FillTable refreshes the cells without rebuilding
                // columns.
                FillTable();
            }
        }
        #endregion

        /// <summary>
        /// Collects the distinct, non-empty handles of every row touched by the current selection,
        /// falling back to rowIndex only when nothing is selected, then closes the dialog.
        /// </summary>
        void LocateRow(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= _dgv.Rows.Count) return;
            var selectedHandles = new List<string>();
            var rows = _dgv.SelectedCells.Cast<DataGridViewCell>().Select(control => control.RowIndex).Distinct().ToList();
            if (rows.Count == 0) rows.Add(rowIndex);
            foreach (int row in rows)
            {
                if (row >= 0 && row < _dgv.Rows.Count)
                {
                    string handle = _dgv.Rows[row].Cells[0].Value?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(handle) && !selectedHandles.Contains(handle))
                        selectedHandles.Add(handle);
                }
            }
            if (selectedHandles.Count == 0) return;
            // Both properties receive the same list object.
            SelectedRowHandles = selectedHandles;
            LocateRequestHandles = selectedHandles;   // 仅设置属性
            // Closing the modal dialog turns result None into Cancel; the caller tells a locate
            // request apart by LocateRequestHandles, which it reads before the result.
            DialogResult = DialogResult.None;         // 保持对话框不自动关闭
            Close();                                  // 显式关闭
        }


    }
}
