/*
 * Implements the SUMMARY command, which scans either the whole drawing or a user selection for
 * entities carrying XData and shows the result in a two-tab dialog. Run gathers object ids,
 * ScanXData reduces them to one XDataEntry per entity that has at least one application name, and
 * a LINQ grouping turns those entries into per-application XDataAppStat rows. The dialog does no
 * CAD work itself: it raises OnLocate, OnDetail and OnExport, and Run wires these to
 * EntityLocator.LocateOne, ShowXDataDetail and ExportXDataOverview. Closing the dialog with Retry
 * (the rescan button) restarts the whole cycle from the range prompt, and any other result ends
 * the command.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Zuby.ADGV;
using unvell.ReoGrid;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using CadQuantityTakeoffToolbox.Features.Sdk;

namespace CadQuantityTakeoffToolbox.Features.General
{
    internal static class XDataSummaryCommand
    {
        /// <summary>
        /// One row of the entity list: AppNames holds each application name once, in order of first
        /// appearance, and KeyValueCount counts the XData values that are not application names or
        /// group codes 1002 to 1005.
        /// </summary>
        private class XDataEntry
        {
            public string Handle { get; set; }
            public string EntityType { get; set; }
            public List<string> AppNames { get; set; }
            public int KeyValueCount { get; set; }
        }
        /// <summary>
        /// One row of the statistics tab; SampleHandles joins at most the first five handles found
        /// for the application.
        /// </summary>
        private class XDataAppStat
        {
            public string App { get; set; }
            public int Count { get; set; }
            public string SampleHandles { get; set; }
        }

        [CadCommand("SUMMARY")]
        public static void Run()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var database = doc.Database;

            // Each pass re-prompts for the range and rescans, so a rescan sees edits made since
            // the last pass.
            while (true)
            {
                // Escape or any non-OK status ends the command without showing anything.
                var r = ed.GetKeywords("\n选择汇总范围 [全图(A)/选中(S)]", new[] { "A", "S" });
                if (r.Status != PromptStatus.OK) return;

                ObjectId[] ids;
                if (r.StringResult == "A")
                {
                    // GetAllEntityIds yields lazily and needs this transaction open, so ToArray
                    // must run inside the block before the transaction is disposed.
                    using var tr = database.TransactionManager.StartTransaction();
                    var bt = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForRead);
                    // Passing true also collects entities inside block definitions, not only those
                    // in model and paper space.
                    ids = GetAllEntityIds(tr, bt, true).ToArray();
                }
                else
                {
                    var sel = ed.GetSelection();
                    if (sel.Status != PromptStatus.OK) return;
                    ids = sel.Value.GetObjectIds();
                }

                var entries = ScanXData(ed, database, ids);
                // An empty result ends the command here, so the dialog never opens with empty
                // tables.
                if (entries.Count == 0)
                {
                    ed.WriteMessage("\n❌ 未找到含 XData 的图元。");
                    return;
                }

                // Because AppNames has no duplicates per entity, Count is the number of entities
                // using the app. Example: H1 with [A, B] and H2 with [A] give A: 2, "H1, H2" and
                // B: 1, "H1", ordered by count descending, then by name.
                var stat = entries
                    .SelectMany(e => e.AppNames.Select(a => (App: a, e.Handle)))
                    .GroupBy(x => x.App)
                    .Select(g => new XDataAppStat
                    {
                        App = g.Key,
                        Count = g.Count(),
                        SampleHandles = string.Join(", ", g.Take(5).Select(x => x.Handle))
                    })
                    .OrderByDescending(s => s.Count).ThenBy(s => s.App).ToList();

                // The view is captured before the dialog opens and restored after it closes,
                // together with an emptied implied selection, so whatever the callbacks changed is
                // undone on each pass.
                var currentView = ed.GetCurrentView();
                using var dlg = new XDataOverviewDialog(entries, stat);
                dlg.OnLocate += handle => EntityLocator.LocateOne(handle);
                dlg.OnDetail += handle => ShowXDataDetail(doc, handle);
                dlg.OnExport += () => ExportXDataOverview(doc, entries);

                // Blocks until the dialog closes; the rescan button yields Retry, and the close
                // button and Escape yield Cancel.
                var result = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlg);
                doc.Editor.SetImpliedSelection(Array.Empty<ObjectId>());
                doc.Editor.SetCurrentView(currentView);
                if (result != DialogResult.Retry) break;
            }
        }

        /// <summary>
        /// Skips block records from external references and dependent records; with includeBlocks
        /// false, only layout records (model and paper space) are walked.
        /// </summary>
        private static IEnumerable<ObjectId> GetAllEntityIds(Transaction tr, BlockTable bt, bool includeBlocks)
        {
            foreach (ObjectId btrId in bt)
            {
                var btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                if (btr.IsFromExternalReference || btr.IsDependent) continue;
                if (!btr.IsLayout && !includeBlocks) continue;
                foreach (ObjectId id in btr) yield return id;
            }
        }

        /// <summary>
        /// Reads every id in one shared transaction and returns entries only for entities that have
        /// at least one application name. An object that throws while being read is skipped
        /// silently, and the counter still advances so the progress meter stays in step.
        /// </summary>
        private static List<XDataEntry> ScanXData(Editor ed, Database database, ObjectId[] ids)
        {
            var entries = new List<XDataEntry>();
            var pm = new ProgressMeter();
            pm.Start("扫描 XData");
            pm.SetLimit(ids.Length);
            int i = 0;
            using (var tr = database.TransactionManager.StartTransaction())
            {
                foreach (var id in ids)
                {
                    try
                    {
                        // The counter is bumped here because continue skips the shared increment
                        // after the try.
                        if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) { i++; continue; }
                        var rb = e.XData;
                        if (rb != null)
                        {
                            var apps = new List<string>();
                            int kv = 0;
                            foreach (TypedValue tv in rb)
                            {
                                // Group code 1001 names the registered application that owns the
                                // values after it. Codes 1002 (brace control), 1003 (layer name),
                                // 1004 (binary chunk) and 1005 (handle) are left out of the value
                                // count. Example: [1001 APP, 1000 "x", 1002 "{", 1040 2.5, 1002
                                // "}"] gives apps [APP] and kv 2.
                                if (tv.TypeCode == 1001 && tv.Value != null)
                                {
                                    var app = tv.Value.ToString();
                                    if (!apps.Contains(app)) apps.Add(app);
                                }
                                else if (tv.TypeCode != 1002 && tv.TypeCode != 1003
                                      && tv.TypeCode != 1004 && tv.TypeCode != 1005) kv++;
                            }
                            // An entity whose XData holds no 1001 value is not listed at all.
                            if (apps.Count > 0)
                                entries.Add(new XDataEntry
                                {
                                    Handle = e.Handle.ToString(),
                                    EntityType = e.GetType().Name,
                                    AppNames = apps,
                                    KeyValueCount = kv
                                });
                        }
                    }
                    catch { }
                    i++;
                    // The meter advances once per 50 ids, not once per id.
                    if (i % 50 == 0) pm.MeterProgress();
                }
                tr.Commit();
            }
            pm.Stop();
            return entries;
        }

        /// <summary>
        /// Builds a text dump of every XData group code for one entity and shows it in a modal
        /// form. A handle that resolves to nothing or to a non-entity returns inside the try, so no
        /// form appears, while an exception instead appends a failure line and the form still
        /// opens.
        /// </summary>
        private static void ShowXDataDetail(Document doc, string handleStr)
        {
            var database = doc.Database;
            var lines = new List<string> { $"句柄: {handleStr}" };
            try
            {
                // The handle string comes from Handle.ToString(), which is hexadecimal, so it is
                // parsed back with HexNumber; bad text throws into the catch below.
                var h = new Handle(long.Parse(handleStr, NumberStyles.HexNumber));
                // Passing false means an erased object's id is not returned.
                var id = database.GetObjectId(false, h, 0);
                if (id.IsNull || !id.IsValid) return;
                using (var tr = database.TransactionManager.StartTransaction())
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) return;
                    lines.Add($"类型: {e.GetType().Name}");
                    lines.Add("--- XData 组码详情 ---");
                    if (e.XData != null)
                        foreach (TypedValue tv in e.XData)
                            lines.Add($"  组码 {tv.TypeCode}: {tv.Value}");
                    tr.Commit();
                }
            }
            catch { lines.Add("(读取失败)"); }

            using (var form = new Form { Text = "XData 详情 - " + handleStr })
            {
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                var m = DialogStyle.Prepare(form);
                form.ClientSize = new Size(m.Dp(620), m.Dp(400));
                form.MinimumSize = new Size(m.Dp(400), m.Dp(260));
                var tb = new TextBox
                {
                    Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
                    Dock = DockStyle.Fill,
                    Text = string.Join("\r\n", lines),
                    Font = new System.Drawing.Font("Consolas", 9.5f),
                    WordWrap = false,
                };
                var copy = new Button { Text = "复制全部", Dock = DockStyle.Bottom, Height = m.Dp(32), Font = m.Font };
                // Clipboard failures are swallowed so the button never raises an error dialog.
                copy.Click += (_, _) => { try { Clipboard.SetText(tb.Text); } catch { } };
                // The filled text box is added before the bottom-docked button, so the button
                // claims its strip first and the text box fills the rest.
                form.Controls.Add(tb);
                form.Controls.Add(copy);
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form);
            }
        }

        /// <summary>XData 总览导出为 Excel 文件</summary>
        private static void ExportXDataOverview(Document doc, List<XDataEntry> entries)
        {
            // The default file name carries the current time to the minute, so repeated exports in
            // different minutes do not collide.
            using var save = new SaveFileDialog
            {
                Filter = "Excel 工作簿 (*.xlsx)|*.xlsx",
                FileName = $"XData总览_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
                Title = "导出 XData 总览",
            };
            if (save.ShowDialog() != DialogResult.OK) return;

            try
            {
                // The ReoGrid control is never shown; it only holds the sheet until Save writes
                // it, and is disposed afterwards.
                using (var grid = new unvell.ReoGrid.ReoGridControl())
                {
                    var sheet = grid.CurrentWorksheet;
                    var headers = new[] { "序号", "句柄", "类型", "XData 应用名", "键值对数量" };
                    // Row 0 holds the headers, so data row r is written to sheet row r + 1; every
                    // cell, including the numbers, is written as text.
                    for (int c = 0; c < headers.Length; c++) sheet[0, c] = headers[c];
                    for (int r = 0; r < entries.Count; r++)
                    {
                        int row = r + 1;
                        sheet[row, 0] = (r + 1).ToString();
                        sheet[row, 1] = entries[r].Handle;
                        sheet[row, 2] = entries[r].EntityType;
                        sheet[row, 3] = string.Join(", ", entries[r].AppNames);
                        sheet[row, 4] = entries[r].KeyValueCount.ToString();
                    }
                    grid.Save(save.FileName);
                }
                doc.Editor.WriteMessage($"\n✅ 已导出 {entries.Count} 行到: {save.FileName}");
            }
            catch (System.Exception ex)
            {
                // Failures are reported in a message box, while success is reported on the command
                // line.
                MessageBox.Show("导出失败: " + ex.Message, "XData 总览", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Shows the entity list and per-application statistics in two filterable grids. Buttons
        /// and double-clicks only raise events carrying a handle string; Run decides what they do.
        /// </summary>
        private class XDataOverviewDialog : ToolboxDialog
        {
            public event Action<string>? OnLocate;
            public event Action<string>? OnDetail;
            public event Action? OnExport;
            /// <summary>
            /// These fields are set but never read after the constructor; the grids read from the
            /// DataTables.
            /// </summary>
            private readonly List<XDataEntry> _entries;
            private readonly List<XDataAppStat> _stat;
            private readonly AdvancedDataGridView _grid;
            private readonly AdvancedDataGridView _statGrid;
            private readonly System.Data.DataTable _dt = new();
            private readonly System.Data.DataTable _statDt = new();

            public XDataOverviewDialog(List<XDataEntry> entries, List<XDataAppStat> stat)
            {
                _entries = entries;
                _stat = stat;
                Text = "XData 总览";
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
                StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
                var m = DialogStyle.Prepare(this);
                ClientSize = new System.Drawing.Size(m.Dp(820), m.Dp(500));
                MinimumSize = new System.Drawing.Size(m.Dp(600), m.Dp(380));

                // ── 标签页：图元清单 + 应用统计 ──
                var tabs = new System.Windows.Forms.TabControl { Dock = System.Windows.Forms.DockStyle.Fill };
                var tabEntries = new System.Windows.Forms.TabPage("图元清单");
                var tabStat = new System.Windows.Forms.TabPage("应用统计");
                tabs.TabPages.Add(tabEntries);
                tabs.TabPages.Add(tabStat);

                // ── 图元清单表格 ──
                _grid = new AdvancedDataGridView
                {
                    Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false, RowHeadersVisible = false,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    MultiSelect = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                    AutoGenerateColumns = false, FilterAndSortEnabled = true,
                };
                // All columns are strings, so grid sorting is textual: "10" sorts before "9" in
                // the No and KV columns.
                _dt.Columns.Add("No", typeof(string));
                _dt.Columns.Add("Handle", typeof(string));
                _dt.Columns.Add("Type", typeof(string));
                _dt.Columns.Add("AppNames", typeof(string));
                _dt.Columns.Add("KV", typeof(string));
                _grid.Columns.AddRange(new[]
                {
                    new DataGridViewTextBoxColumn { Name = "No", DataPropertyName = "No", HeaderText = "序号", FillWeight = 8 },
                    new DataGridViewTextBoxColumn { Name = "Handle", DataPropertyName = "Handle", HeaderText = "句柄", FillWeight = 16 },
                    new DataGridViewTextBoxColumn { Name = "Type", DataPropertyName = "Type", HeaderText = "类型", FillWeight = 22 },
                    new DataGridViewTextBoxColumn { Name = "AppNames", DataPropertyName = "AppNames", HeaderText = "XData 应用名", FillWeight = 40 },
                    new DataGridViewTextBoxColumn { Name = "KV", DataPropertyName = "KV", HeaderText = "键值对", FillWeight = 14 },
                });
                // Binding before filling means rows appear in the grid as they are added to the
                // table.
                _grid.DataSource = new BindingSource { DataSource = _dt };
                for (int i = 0; i < entries.Count; i++)
                    _dt.Rows.Add((i + 1).ToString(), entries[i].Handle, entries[i].EntityType,
                        string.Join(", ", entries[i].AppNames), entries[i].KeyValueCount.ToString());
                // Header double-clicks report RowIndex -1 and are ignored; column 1 is the handle.
                // CellAt reads the displayed row, so after sorting or filtering it still returns
                // the handle of the row that was clicked.
                _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) OnLocate?.Invoke(CellAt(e.RowIndex, 1)); };
                tabEntries.Controls.Add(_grid);

                // ── 应用统计表格 ──
                _statGrid = new AdvancedDataGridView
                {
                    Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false, RowHeadersVisible = false,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                    AutoGenerateColumns = false, FilterAndSortEnabled = true,
                };
                _statDt.Columns.Add("App", typeof(string));
                _statDt.Columns.Add("Count", typeof(string));
                _statDt.Columns.Add("Samples", typeof(string));
                _statGrid.Columns.AddRange(new[]
                {
                    new DataGridViewTextBoxColumn { Name = "App", DataPropertyName = "App", HeaderText = "应用名", FillWeight = 30 },
                    new DataGridViewTextBoxColumn { Name = "Count", DataPropertyName = "Count", HeaderText = "图元数", FillWeight = 15 },
                    new DataGridViewTextBoxColumn { Name = "Samples", DataPropertyName = "Samples", HeaderText = "示例句柄", FillWeight = 55 },
                });
                _statGrid.DataSource = new BindingSource { DataSource = _statDt };
                foreach (var st in stat)
                    _statDt.Rows.Add(st.App, st.Count.ToString(), st.SampleHandles);
                tabStat.Controls.Add(_statGrid);

                // ── 底部按钮 ──
                var bottom = new FlowLayoutPanel
                {
                    Dock = System.Windows.Forms.DockStyle.Bottom,
                    Height = m.Dp(44), Padding = new System.Windows.Forms.Padding(m.Dp(10), m.Dp(6), m.Dp(10), m.Dp(4)),
                    FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight, WrapContents = true, AutoSize = false,
                };
                var lbl = new System.Windows.Forms.Label
                {
                    Text = $"共 {entries.Count} 个含 XData 图元 | {stat.Count} 个应用",
                    AutoSize = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                    Font = m.Font, Margin = new System.Windows.Forms.Padding(0, m.Dp(8), m.Dp(12), 0)
                };
                var btnLoc = new System.Windows.Forms.Button { Text = "定位", Width = m.Dp(90), Height = m.Dp(30), Font = m.Font };
                btnLoc.Click += (_, _) => { var h = SelectedHandle(); if (h != null) OnLocate?.Invoke(h); };
                var btnDetail = new System.Windows.Forms.Button { Text = "查看详情", Width = m.Dp(90), Height = m.Dp(30), Font = m.Font };
                btnDetail.Click += (_, _) => { var h = SelectedHandle(); if (h != null) OnDetail?.Invoke(h); };
                var btnExport = new System.Windows.Forms.Button { Text = "导出 Excel", Width = m.Dp(100), Height = m.Dp(30), Font = m.Font };
                btnExport.Click += (_, _) => OnExport?.Invoke();
                // Setting DialogResult makes this button close the dialog with Retry, which sends
                // Run back to the range prompt.
                var btnRefresh = new System.Windows.Forms.Button { Text = "重新扫描", Width = m.Dp(100), Height = m.Dp(30), Font = m.Font, DialogResult = System.Windows.Forms.DialogResult.Retry };
                var btnClose = new System.Windows.Forms.Button { Text = "关闭", Width = m.Dp(80), Height = m.Dp(30), Font = m.Font, DialogResult = System.Windows.Forms.DialogResult.Cancel };
                bottom.Controls.AddRange(new System.Windows.Forms.Control[] { lbl, btnLoc, btnDetail, btnExport, btnRefresh, btnClose });
                // Escape closes the dialog with the close button's Cancel result.
                CancelButton = btnClose;

                // The tabs are added before the bottom panel so the panel docks first and the tabs
                // fill the remaining space.
                Controls.Add(tabs);
                Controls.Add(bottom);
            }

            /// <summary>
            /// Returns the handle of SelectedRows[0] only; when several rows are selected the rest
            /// are ignored. Selections on the statistics tab never count.
            /// </summary>
            private string? SelectedHandle()
            {
                if (_grid.SelectedRows.Count > 0) return CellAt(_grid.SelectedRows[0].Index, 1);
                return null;
            }
            /// <summary>
            /// Reads only the entity grid; an out-of-range row or a null cell yields an empty
            /// string rather than an exception.
            /// </summary>
            private string CellAt(int row, int col)
            {
                if (row < 0 || row >= _grid.Rows.Count) return "";
                var v = _grid.Rows[row].Cells[col].Value;
                return v == null ? "" : v.ToString()!;
            }
        }
    }
}
