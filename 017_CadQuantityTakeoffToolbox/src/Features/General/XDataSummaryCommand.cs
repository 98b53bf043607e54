/*
 * Collects extended data from drawing entities and shows it in a dialog with two tabs. Run asks
 * for a scope and gathers object ids, either from every block table record or from a user
 * selection. It passes them to ScanXData, which keeps only entities that carry at least one
 * application name. Run groups the resulting entries per application and hands both lists to
 * XDataOverviewDialog, whose locate, detail and export events call back into EntityLocator,
 * ShowXDataDetail and ExportXDataOverview. The dialog's rescan button returns Retry, which makes
 * Run start again from the scope prompt with a fresh scan.
 */
using System.Data;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using CadQuantityTakeoffToolbox.Core;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.PluginKit;
using unvell.ReoGrid;
using Zuby.ADGV;
using F = System.Windows.Forms;

namespace CadQuantityTakeoffToolbox.Features.General;

/// <summary>
/// SUMMARY 命令：扫描已选中（或全图）图元的 XData（扩展数据），
/// 按应用名（注册的 App Name）分组汇总并展示其内容。
/// </summary>
internal static class XDataSummaryCommand
{
    /// <summary>
    /// Each pass of the loop below is a full cycle of prompt, scan and dialog, and only a Retry
    /// result from the dialog starts another pass.
    /// </summary>
    [CadCommand("SUMMARY")]
    public static void Run()
    {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        // Without an active document there is nothing to scan, so the command ends silently.
        if (doc == null) return;
        Editor ed = doc.Editor;
        Database db = doc.Database;

        while (true)
        {
            PromptResult pr = ed.GetKeywords("\n选择汇总范围 [全图(A)/选中(S)]",
                new[] { "A", "S" });
            // Cancelling the keyword prompt ends the whole command, including when the prompt
            // comes back after a rescan.
            if (pr.Status != PromptStatus.OK) return;

            ObjectId[] ids;
            // Only the result "A" scans the whole drawing; any other keyword goes to the selection
            // branch.
            if (pr.StringResult == "A")
            {
                using Transaction tr0 = db.TransactionManager.StartTransaction();
                BlockTable bt = (BlockTable)tr0.GetObject(db.BlockTableId, OpenMode.ForRead);
                // ToArray runs the lazy iterator while tr0 is still open, because the iterator
                // reads block table records through that transaction and would fail if enumerated
                // after the using block. Passing true takes entities from block definitions as
                // well as from layouts.
                ids = GetAllEntityIds(tr0, bt, true).ToArray();
            }
            else
            {
                PromptSelectionResult sel = CadPrompt.Select(ed, "要查看 XData 的图元");
                if (sel.Status != PromptStatus.OK) return;
                ids = sel.Value.GetObjectIds();
            }

            List<XDataEntry> entries = ScanXData(ed, db, ids);
            // An empty result ends the command with a message instead of opening an empty dialog.
            // Otherwise the query below makes one pair per application name and entry, then groups
            // the pairs by name. For example, an application found on 7 entities gives Count 7 and
            // the first five of their handles joined by ", ". Rows are ordered by count
            // descending, then by name. Because ScanXData keeps each name once per entity, Count
            // is a number of entities, not of occurrences.
            if (entries.Count == 0) { ed.WriteMessage("\n❌ 未找到含 XData 的图元。"); return; }

            // 按应用名（注册的 App Name）分组统计
            List<XDataAppStat> stat = entries
                .SelectMany(e => e.AppNames.Select(a => new { App = a, e.Handle }))
                .GroupBy(x => x.App)
                .Select(group => new XDataAppStat
                {
                    App = group.Key,
                    Count = group.Count(),
                    SampleHandles = string.Join(", ", group.Take(5).Select(x => x.Handle))
                })
                .OrderByDescending(s => s.Count)
                .ThenBy(s => s.App)
                .ToList();

            // The view is saved here because locating can change it, and it is restored after the
            // dialog closes, right after the implied selection is cleared.
            ViewTableRecord view = ed.GetCurrentView();
            using var dlg = new XDataOverviewDialog(entries, stat);
            dlg.OnLocate += h => EntityLocator.LocateOne(h);
            // These handlers run while the modal dialog is open and receive the handle text read
            // from the grid's second column.
            dlg.OnDetail += (string handleStr) => ShowXDataDetail(doc, handleStr);
            dlg.OnExport += () => ExportXDataOverview(doc, entries);

            var r = Application.ShowModalDialog(dlg);
            doc.Editor.SetImpliedSelection(Array.Empty<ObjectId>());
            doc.Editor.SetCurrentView(view);
            // The rescan button carries DialogResult.Retry; closing or cancelling gives another
            // result and leaves the loop.
            if (r != F.DialogResult.Retry) break;
        }
    }

    // ─── XData 扫描 ───

    private class XDataEntry
    {
        /// <summary>
        /// Hexadecimal text from Handle.ToString; ShowXDataDetail parses it back with
        /// NumberStyles.HexNumber.
        /// </summary>
        public string Handle { get; set; } = "";
        public string EntityType { get; set; } = "";
        /// <summary>
        /// Each application name appears once per entity, in the order it was first met in the
        /// XData.
        /// </summary>
        public List<string> AppNames { get; set; } = new();
        /// <summary>
        /// Counts every item whose type code is neither 1001 nor 1002 to 1005, summed across all
        /// applications on the entity.
        /// </summary>
        public int KeyValueCount { get; set; }
    }

    /// <summary>按应用名（注册的 App Name）分组的统计行。</summary>
    private class XDataAppStat
    {
        public string App { get; set; } = "";
        public int Count { get; set; }
        /// <summary>
        /// Up to five handles, comma separated, in the order the entries were scanned.
        /// </summary>
        public string SampleHandles { get; set; } = "";
    }

    /// <summary>
    /// Reads every id inside one read-only transaction and returns an entry only for entities whose
    /// XData holds at least one 1001 item. Ids that are not entities, have no XData or throw while
    /// being read are skipped without a message, so the result can be shorter than ids or empty.
    /// </summary>
    private static List<XDataEntry> ScanXData(Editor ed, Database database, ObjectId[] ids)
    {
        var result = new List<XDataEntry>();
        var progress = new ProgressMeter();
        progress.Start("扫描 XData");
        progress.SetLimit(ids.Length);

        using (var tr = database.TransactionManager.StartTransaction())
        {
            int processed = 0;
            foreach (ObjectId id in ids)
            {
                try
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity ent)
                    {
                        processed++;
                        continue;
                    }

                    ResultBuffer? xdata = ent.XData;
                    if (xdata != null)
                    {
                        var appNames = new List<string>();
                        int kvCount = 0;
                        foreach (TypedValue tv in xdata)
                        {
                            // The value of a 1001 item is taken as an application name; later
                            // repeats of the same name are kept only once.
                            if (tv.TypeCode == 1001 && tv.Value != null)
                            {
                                string app = tv.Value.ToString() ?? "";
                                if (!appNames.Contains(app)) appNames.Add(app);
                            }
                            else if (tv.TypeCode != 1002 && tv.TypeCode != 1003
                                     && tv.TypeCode != 1004 && tv.TypeCode != 1005)
                            {
                                // For a buffer holding one 1001 item, one 1000 item and one 1040
                                // item, only the last two reach this line, so kvCount ends at 2.
                                kvCount++;
                            }
                        }
                        // XData that has no 1001 item yields no entry.
                        if (appNames.Count > 0)
                        {
                            result.Add(new XDataEntry
                            {
                                Handle = ent.Handle.ToString(),
                                EntityType = ent.GetType().Name,
                                AppNames = appNames,
                                KeyValueCount = kvCount
                            });
                        }
                    }
                }
                catch { }
                // Every id that reaches here is counted, including ones whose read threw, and the
                // meter advances once per 50 of them.
                processed++;
                if (processed % 50 == 0) progress.MeterProgress();
            }
            // The transaction only read objects, so committing just ends it.
            tr.Commit();
        }

        progress.Stop();
        return result;
    }

    // ─── 详情弹窗：列出某图元全部 XData 组码与值 ───

    private static void ShowXDataDetail(Document doc, string handleStr)
    {
        // Finds the entity from its hex handle text and lists every XData item as its type code
        // and value in a resizable read-only text window. A null or invalid id, or an object that
        // is not an entity, returns without showing anything. A parse or read error instead adds a
        // failure line, and the window still opens; this is what happens with the empty text
        // CellAt returns for a missing row.
        Database db = doc.Database;
        var lines = new List<string> { $"句柄: {handleStr}" };
        try
        {
            // For example, "1A3F" parses to 6719.
            long hval = long.Parse(handleStr,
                System.Globalization.NumberStyles.HexNumber);
            var handle = new Handle(hval);
            // The false argument asks for no new id to be created when the handle is not found.
            ObjectId id = db.GetObjectId(false, handle, 0);
            if (id.IsNull || !id.IsValid) return;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity ent) return;
                lines.Add($"类型: {ent.GetType().Name}");
                lines.Add("--- XData 组码详情 ---");

                ResultBuffer? xdata = ent.XData;
                if (xdata != null)
                {
                    // Items are listed in buffer order, so each application name line is followed
                    // by that application's own values.
                    foreach (TypedValue tv in xdata)
                        lines.Add($"  组码 {tv.TypeCode}: {tv.Value}");
                }
                tr.Commit();
            }
        }
        catch { lines.Add("(读取失败)"); }

        using var f = new F.Form
        {
            Text = $"XData 详情 - {handleStr}",
            FormBorderStyle = F.FormBorderStyle.Sizable,
            StartPosition = F.FormStartPosition.CenterScreen
        };
        DialogStyle.DialogMetrics m = DialogStyle.Prepare(f);
        f.ClientSize = new System.Drawing.Size(m.Dp(620), m.Dp(400));
        f.MinimumSize = new System.Drawing.Size(m.Dp(400), m.Dp(260));

        var tb = new F.TextBox
        {
            Multiline = true, ReadOnly = true,
            ScrollBars = F.ScrollBars.Both,
            Dock = F.DockStyle.Fill,
            Text = string.Join("\r\n", lines),
            Font = new System.Drawing.Font("Consolas", 9.5f),
            WordWrap = false
        };
        var bt = new F.Button
        {
            Text = "复制全部", Dock = F.DockStyle.Bottom,
            Height = m.Dp(32), Font = m.Font
        };
        // Clipboard errors are swallowed so that a failed copy does not end the command.
        bt.Click += (_, _) => { try { F.Clipboard.SetText(tb.Text); } catch { } };
        f.Controls.Add(tb);
        f.Controls.Add(bt);
        Application.ShowModalDialog(f);
    }

    // ─── 导出到 Excel ───

    private static void ExportXDataOverview(Document doc, List<XDataEntry> entries)
    {
        // Writes the scan results to an xlsx file in scan order, not the grid's filtered or sorted
        // view. Row 0 holds the five headers, and entry i goes to row i+1 with its number, handle,
        // type, joined application names and value count, all written as text. Cancelling the save
        // dialog writes nothing.
        using var dlg = new F.SaveFileDialog
        {
            Filter = "Excel 工作簿 (*.xlsx)|*.xlsx",
            FileName = $"XData总览_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
            Title = "导出 XData 总览"
        };
        if (dlg.ShowDialog() != F.DialogResult.OK) return;
        try
        {
            // 用 ReoGrid 控件做临时 worksheet 来写入 xlsx（项目已有依赖）
            using var grid = new ReoGridControl();
            Worksheet sheet = grid.CurrentWorksheet;

            string[] headers = { "序号", "句柄", "类型", "XData 应用名", "键值对数量" };
            for (int c = 0; c < headers.Length; c++)
                sheet[0, c] = headers[c];

            for (int i = 0; i < entries.Count; i++)
            {
                int row = i + 1;
                sheet[row, 0] = (i + 1).ToString();
                sheet[row, 1] = entries[i].Handle;
                sheet[row, 2] = entries[i].EntityType;
                sheet[row, 3] = string.Join(", ", entries[i].AppNames);
                sheet[row, 4] = entries[i].KeyValueCount.ToString();
            }

            grid.Save(dlg.FileName);
            doc.Editor.WriteMessage($"\n✅ 已导出 {entries.Count} 行到: {dlg.FileName}");
        }
        catch (System.Exception ex)
        {
            // Any failure while filling or saving is shown in a warning box instead of propagating
            // into the command.
            F.MessageBox.Show("导出失败: " + ex.Message, "XData 总览",
                F.MessageBoxButtons.OK, F.MessageBoxIcon.Warning);
        }
    }

    // ─── 遍历块表记录中的图元 ───

    private static IEnumerable<ObjectId> GetAllEntityIds(Transaction tr, BlockTable bt, bool includeBlocks)
    {
        // Ids are yielded lazily, so the caller must finish enumerating inside the transaction
        // that tr belongs to. Records from external references, or dependent on them, are skipped.
        // With includeBlocks false, only layout records are walked.
        foreach (ObjectId btrId in bt)
        {
            var btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
            if (btr.IsFromExternalReference || btr.IsDependent) continue;
            if (!btr.IsLayout && !includeBlocks) continue;

            foreach (ObjectId entId in btr)
                yield return entId;
        }
    }

    // ─── 总览弹窗 ───

    private class XDataOverviewDialog : ToolboxDialog
    {
        /// <summary>
        /// _grid holds one row per entry and is the only grid that locate and detail read from;
        /// _statGrid is for display only.
        /// </summary>
        private readonly AdvancedDataGridView _grid;
        private readonly AdvancedDataGridView _statGrid;
        /// <summary>
        /// Each grid is bound to its DataTable through a BindingSource. Because AutoGenerateColumns
        /// is false, only the declared columns show, and each is matched to a table column by
        /// DataPropertyName, so the two sets of names must stay identical.
        /// </summary>
        private readonly System.Data.DataTable _dt = new();
        private readonly System.Data.DataTable _statDt = new();
        private readonly List<XDataEntry> _entries;
        private readonly List<XDataAppStat> _stat;

        /// <summary>
        /// Events fire only when subscribed; Run wires all three before showing the dialog.
        /// </summary>
        public event Action<string>? OnLocate;
        public event Action<string>? OnDetail;
        public event Action? OnExport;

        public XDataOverviewDialog(List<XDataEntry> entries, List<XDataAppStat> stat)
        {
            _entries = entries;
            _stat = stat;
            Text = "XData 总览";
            FormBorderStyle = F.FormBorderStyle.Sizable;
            StartPosition = F.FormStartPosition.CenterScreen;

            DialogStyle.DialogMetrics m = DialogStyle.Prepare(this);
            ClientSize = new System.Drawing.Size(m.Dp(820), m.Dp(500));
            MinimumSize = new System.Drawing.Size(m.Dp(600), m.Dp(380));

            // ─── Tabs ───
            var tabs = new F.TabControl { Dock = F.DockStyle.Fill };

            // Tab 1: 图元清单（详单）
            var page1 = new F.TabPage("图元清单");
            // Tab 2: 应用统计（按 XData 应用名分组）
            var page2 = new F.TabPage("应用统计");
            tabs.TabPages.Add(page1);
            tabs.TabPages.Add(page2);

            // ── 图元清单表格：一行 = 一个图元 ──
            _grid = new AdvancedDataGridView
            {
                Dock = F.DockStyle.Fill,
                ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                RowHeadersVisible = false, SelectionMode = F.DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                AutoSizeColumnsMode = F.DataGridViewAutoSizeColumnsMode.Fill,
                AutoGenerateColumns = false,
                FilterAndSortEnabled = true,
                Columns = {
                    new F.DataGridViewTextBoxColumn { Name="No",      DataPropertyName="No",      HeaderText="序号",     FillWeight=8  },
                    new F.DataGridViewTextBoxColumn { Name="Handle",  DataPropertyName="Handle",  HeaderText="句柄",     FillWeight=16 },
                    new F.DataGridViewTextBoxColumn { Name="Type",    DataPropertyName="Type",    HeaderText="类型",     FillWeight=22 },
                    new F.DataGridViewTextBoxColumn { Name="AppNames",     DataPropertyName="AppNames",     HeaderText="XData 应用名", FillWeight=40 },
                    new F.DataGridViewTextBoxColumn { Name="KV",      DataPropertyName="KV",      HeaderText="键值对",   FillWeight=14 }
                }
            };
            _dt.Columns.Add("No", typeof(string));
            _dt.Columns.Add("Handle", typeof(string));
            _dt.Columns.Add("Type", typeof(string));
            _dt.Columns.Add("AppNames", typeof(string));
            _dt.Columns.Add("KV", typeof(string));
            _grid.DataSource = new F.BindingSource { DataSource = _dt };
            // The No column numbers entries from 1 in scan order and keeps that number when the
            // user sorts or filters.
            for (int i = 0; i < entries.Count; i++)
                _dt.Rows.Add((i + 1).ToString(), entries[i].Handle, entries[i].EntityType,
                    string.Join(", ", entries[i].AppNames), entries[i].KeyValueCount.ToString());
            _grid.CellDoubleClick += (s, e) =>
            {
                // A double-click on a column header has RowIndex -1 and is ignored. For any other
                // cell, the handle is read from column 1 of the row as currently displayed, so
                // sorting keeps it matched to its row.
                if (e.RowIndex >= 0) OnLocate?.Invoke(CellAt(e.RowIndex, 1));
            };
            page1.Controls.Add(_grid);

            // ── 应用统计表格：按 XData 应用名分组去重 ──
            _statGrid = new AdvancedDataGridView
            {
                Dock = F.DockStyle.Fill,
                ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                RowHeadersVisible = false, SelectionMode = F.DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = F.DataGridViewAutoSizeColumnsMode.Fill,
                AutoGenerateColumns = false,
                FilterAndSortEnabled = true,
                Columns = {
                    new F.DataGridViewTextBoxColumn { Name="App",      DataPropertyName="App",      HeaderText="应用名",   FillWeight=30 },
                    new F.DataGridViewTextBoxColumn { Name="Count",    DataPropertyName="Count",    HeaderText="图元数",   FillWeight=15 },
                    new F.DataGridViewTextBoxColumn { Name="Samples",  DataPropertyName="Samples",  HeaderText="示例句柄", FillWeight=55 }
                }
            };
            _statDt.Columns.Add("App", typeof(string));
            _statDt.Columns.Add("Count", typeof(string));
            _statDt.Columns.Add("Samples", typeof(string));
            _statGrid.DataSource = new F.BindingSource { DataSource = _statDt };
            foreach (XDataAppStat s in stat)
                _statDt.Rows.Add(s.App, s.Count.ToString(), s.SampleHandles);
            page2.Controls.Add(_statGrid);

            // ─── 底部区域 ───

            var pnl = new F.FlowLayoutPanel
            {
                Dock = F.DockStyle.Bottom,
                Height = m.Dp(44),
                Padding = new F.Padding(m.Dp(10), m.Dp(6), m.Dp(10), m.Dp(4)),
                FlowDirection = F.FlowDirection.LeftToRight,
                WrapContents = true,
                AutoSize = false
            };

            var lblInfo = new F.Label
            {
                Text = $"共 {entries.Count} 个含 XData 图元 | {stat.Count} 个应用",
                AutoSize = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Font = m.Font, Margin = new F.Padding(0, m.Dp(8), m.Dp(12), 0)
            };

            var btLocate = new F.Button
            {
                Text = "定位", Width = m.Dp(90), Height = m.Dp(30), Font = m.Font
            };
            // Locate and detail use only the entity grid's selection, whichever tab is showing;
            // with no row selected they do nothing.
            btLocate.Click += (_, _) => { string? h = SelectedHandle(); if (h != null) OnLocate?.Invoke(h); };

            var btDetail = new F.Button
            {
                Text = "查看详情", Width = m.Dp(90), Height = m.Dp(30), Font = m.Font
            };
            btDetail.Click += (_, _) => { string? h = SelectedHandle(); if (h != null) OnDetail?.Invoke(h); };

            var btExport = new F.Button
            {
                Text = "导出 Excel", Width = m.Dp(100), Height = m.Dp(30), Font = m.Font
            };
            btExport.Click += (_, _) => OnExport?.Invoke();

            // A button with a DialogResult closes the modal form and returns that value to Run,
            // which rescans on Retry.
            var btRetry = new F.Button
            {
                Text = "重新扫描", Width = m.Dp(100), Height = m.Dp(30), Font = m.Font,
                DialogResult = F.DialogResult.Retry
            };

            var btCancel = new F.Button
            {
                Text = "关闭", Width = m.Dp(80), Height = m.Dp(30), Font = m.Font,
                DialogResult = F.DialogResult.Cancel
            };

            pnl.Controls.AddRange(new F.Control[]
            {
                lblInfo, btLocate, btDetail, btExport, btRetry, btCancel
            });
            // Pressing Escape triggers the close button.
            CancelButton = btCancel;

            // Docking is laid out in reverse add order, so the bottom panel, added last, takes its
            // strip first and the tabs fill the rest.
            Controls.Add(tabs);
            Controls.Add(pnl);
        }

        /// <summary>
        /// With MultiSelect on, only the first item in SelectedRows is used.
        /// </summary>
        private string? SelectedHandle()
        {
            if (_grid.SelectedRows.Count > 0)
                return CellAt(_grid.SelectedRows[0].Index, 1);
            return null;
        }

        private string CellAt(int row, int col)
        {
            // Out-of-range rows and null cells give an empty string, which ShowXDataDetail cannot
            // parse and reports as a read failure.
            if (row < 0 || row >= _grid.Rows.Count || _grid.Rows[row].Cells[col].Value == null)
                return "";
            return _grid.Rows[row].Cells[col].Value!.ToString()!;
        }
    }
}
