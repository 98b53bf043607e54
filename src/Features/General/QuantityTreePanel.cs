/*
 * Shows a bill-of-quantities tree in a docked palette and lets users edit, reorder, import and
 * export it. The tree is stored as Xrecords in a named drawing dictionary, keyed by dotted WBS
 * codes such as 1.2.3. Most edits run in the document command context: they write Xrecords in a
 * transaction and then call Reload, which re-reads the dictionary into _nodes and re-renders the
 * list. Assignment writes a row's code, name and user parameters onto selected entities as XData.
 * Summarizing scans model space, groups entities by code|name, measures them and caches the totals
 * in _lastGroups for FillRow. One static panel backs the static entry points, so RefreshColumns,
 * ReloadTree and TryInsertRow do nothing or return false until ShowPanel has created it.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows;
using System.Windows.Forms;
using System.Drawing;
using FlowDirection = System.Windows.Forms.FlowDirection;
using static CadQuantityTakeoffToolbox.DialogStyle;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.Features.Sdk.Panels;
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.General;

public class QuantityTreePanel : TreeDataPanelBase<NodeData>
{
    /// <summary>
    /// XData application name under which the user-parameter pairs are written to and read from
    /// entities, separate from the ProjectCode and ComponentName string entries.
    /// </summary>
    private const string UserParamsApp = "UserParams";
    /// <summary>
    /// Column definitions for the current database, replaced by ApplyColumnSettings;
    /// BuildNodeBuffer uses them whenever a node record is serialized.
    /// </summary>
    private List<ColumnDef> _cols = new();
    /// <summary>
    /// Field name for each ListView column index, with deleted columns dropped, so a column index
    /// maps to a field only through this list.
    /// </summary>
    private List<string> _fieldByCol = new();

    static bool IsUserField(string field) => NodeData.IsUserField(field);
    /// <summary>
    /// Palette and panel are static singletons shared by the static entry points; both stay null
    /// until ShowPanel first runs.
    /// </summary>
    private static PaletteSet? _palette;
    private static QuantityTreePanel? _panel;
    public static void RefreshColumns()
    {
        if (_panel == null) return;
        // Invoke marshals onto the panel's UI thread. Columns are reloaded before the rows are
        // rebuilt so that cells line up with the new field map.
        _panel.Invoke(() =>
        {
            _panel.ApplyColumnSettings();
            _panel.Reload();
        });
    }
    /// <summary>外部请求重建树视图。</summary>
    public static void ReloadTree()
    {
        // Does nothing before the palette exists; otherwise runs Reload on the control's thread.
        if (_panel == null) return;
        _panel.Invoke(() => _panel.Reload());
    }
    private readonly ListView _list;
    /// <summary>
    /// In-memory copy of all node records, replaced wholesale by LoadTree; the base class renders
    /// from it through AllNodes.
    /// </summary>
    private List<NodeData> _nodes = new();
    // 汇总结果：(项目编码|名称) → (工程量总和, 条目数)
    private Dictionary<string, (double total, int cnt)>? _lastGroups;

    private readonly Label _lblTitle;
    private readonly Button _btnAssign, _btnDefine, _btnSum, _btnImport, _btnExport, _btnCompSum;
    private readonly Button _btnSettings, _btnTplOut, _btnTplIn, _btnReadBack, _btnEntityInfo;
    /// <summary>
    /// Document and database last bound by LoadTree; the dictionary reads and writes go through
    /// these, and both stay null until the panel is shown.
    /// </summary>
    private Document? _doc;
    private Database? _db;

    /// <summary>
    /// Extends a nine-digit all-digit feature code with a three-digit sequence one past the highest
    /// already used by a node code of that form; other input is returned unchanged, and empty gives
    /// empty. For 010101001 with nodes coded 010101001003 and 010101001007, maxSeq is 7 and the
    /// result is 010101001008. With no panel or no match the suffix is 001.
    /// </summary>
    public static string BuildFullCode(string featureCode)
    {
        if (string.IsNullOrEmpty(featureCode)) return "";
        if (featureCode.Length != 9 || !featureCode.All(char.IsDigit)) return featureCode;
        int maxSeq = 0;
        if (_panel?._nodes is { } nodes)
        {
            foreach (var n in nodes)
            {
                var code = n.Code ?? "";
                // Only codes exactly three characters longer than the feature code count, and
                // their suffix must parse as an integer.
                if (code.StartsWith(featureCode) && code.Length == featureCode.Length + 3
                    && int.TryParse(code.Substring(featureCode.Length, 3), out int seq))
                    maxSeq = Math.Max(maxSeq, seq);
            }
        }
        return featureCode + (maxSeq + 1).ToString("D3");
    }

    /// <summary>供调用方检查面板是否已打开。</summary>
    public static bool IsOpen => _panel != null;

    /// <summary>
    /// Returns false when no panel exists. Otherwise the insert is started and true is returned,
    /// possibly before the asynchronous save has finished.
    /// </summary>
    public static bool TryInsertRow(string code, string name, string feature,
                                    string unit, string conversionFactor)
    {
        if (_panel == null) return false;
        _panel.InsertItemFromLibrary(code, name, feature, unit, conversionFactor);
        return true;
    }

    /// <summary>
    /// Adds the library item as the next child of the selected row, or as a new top-level node when
    /// nothing is selected. It saves in command context and then selects the new row once the list
    /// has been rebuilt.
    /// </summary>
    private async void InsertItemFromLibrary(string fullCode, string name, string feature,
                                             string unit, string conversionFactor)
    {
        var target = CurrentNode();
        var parentWbs = target?.Wbs ?? "";
        // The WBS is computed from the stored keys before saving, so the same value can be used
        // afterwards to find the rendered row.
        var wbs = NextChildWbs(parentWbs);

        var nd = new NodeData
        {
            Wbs = wbs,
            Name = name,
            Code = fullCode,
            Feature = feature ?? "",
            Unit = unit ?? "",
            Conv = conversionFactor ?? "",
        };
        // Saving and reloading run inside the command context; the selection below runs after the
        // await, once Reload has repopulated the list.
        await Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
            .ExecuteInCommandContextAsync((_) =>
            {
                SaveNode(nd);
                Reload();
                return System.Threading.Tasks.Task.CompletedTask;
            }, null);

        var newItem = FindItemByWbs(wbs);
        if (newItem != null) { newItem.Selected = true; _list.EnsureVisible(newItem.Index); }
    }

    /// <summary>
    /// Builds the list, the title and three centred button rows, and wires each button and
    /// context-menu entry to its handler. It then hands the list and label to the base class, which
    /// renders the tree.
    /// </summary>
    public QuantityTreePanel()
    {
        _list = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            GridLines = true,
            HideSelection = false,
            OwnerDraw = true,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            MultiSelect = true,
            Font = DialogStyle.UiFont,
            BackColor = SystemColors.Window,
        };
        _nodes = new List<NodeData>();

        _lblTitle = new Label
        {
            Dock = DockStyle.Top,
            Height = 28,
            Text = "工程量清单",
            TextAlign = ContentAlignment.MiddleLeft,
            Font = DialogStyle.UiFontBold,
        };
        _btnAssign = new Button { Text = "构件赋值", Width = 120, Height = 31, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.White };
        _btnDefine = new Button { Text = "构件定义", Width = 120, Height = 31, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.White };
        _btnSum = new Button { Text = "一键汇总", Width = 120, Height = 31, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.White };
        _btnImport = new Button { Text = "导入Excel", Width = 120, Height = 31, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.White };
        _btnExport = new Button { Text = "导出Excel", Width = 120, Height = 31, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.White };
        _btnCompSum = new Button { Text = "构件汇总", Width = 120, Height = 31, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.White };
        _btnSettings = new Button { Text = "清单设置", Width = 120, Height = 31, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.White };
        _btnTplOut = new Button { Text = "参数导出", Width = 100, Height = 31, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.White };
        _btnTplIn = new Button { Text = "参数导入", Width = 100, Height = 31, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.White };
        _btnReadBack = new Button { Text = "读回参数", Width = 100, Height = 31, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.White };
        _btnEntityInfo = new Button { Text = "属性开关", Width = 100, Height = 31, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.White };

        // The base class receives these controls before SetupList calls AttachTreeEvents.
        TreeList = _list;
        TitleLabel = _lblTitle;
        var metrics = DialogMetrics.For(this);
        _lblTitle.Height = metrics.Dp(28);
        // The widths set above are overwritten here: captions longer than four characters (the two
        // Excel buttons) get 100 scaled units and the rest get 120. Heights and fonts follow the
        // display scaling.
        foreach (var b in new[] { _btnAssign, _btnDefine, _btnSum, _btnImport, _btnExport, _btnCompSum, _btnSettings, _btnTplOut, _btnTplIn, _btnReadBack, _btnEntityInfo })
        { b.Height = metrics.Dp(31); b.Width = metrics.Dp(b.Text.Length > 4 ? 100 : 120); b.Font = metrics.Font; }

        var row1 = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.LeftToRight };
        var row2 = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.LeftToRight };
        var row3 = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.LeftToRight };
        // Rows are placed by hand rather than docked; the 126-unit panel holds three rows whose
        // tops are 38 units apart.
        var btnPanel = new Panel { Dock = DockStyle.Bottom, Height = metrics.Dp(126) };
        btnPanel.Controls.Add(row3); btnPanel.Controls.Add(row2); btnPanel.Controls.Add(row1);
        // Centres each row on every resize and clamps to x=0 when the panel is narrower than the
        // row. For a 500-wide panel and a 380-wide row, x is 60.
        btnPanel.Resize += (_, _) =>
        {
            int w = btnPanel.ClientSize.Width;
            row1.Location = new Point(Math.Max(0, (w - row1.Width) / 2), metrics.Dp(4));
            row2.Location = new Point(Math.Max(0, (w - row2.Width) / 2), metrics.Dp(42));
            row3.Location = new Point(Math.Max(0, (w - row3.Width) / 2), metrics.Dp(80));
        };
        _btnAssign.Click += (_, _) => AssignToEntities();
        _btnDefine.Click += (_, _) => DefineComponents();
        _btnImport.Click += (_, _) => ImportCsv();
        _btnExport.Click += (_, _) => ExportCsv();
        _btnCompSum.Click += (_, _) => SummarizeByComponent();
        _btnSettings.Click += (_, _) => ProjectParameterManager.EditSettings();
        _btnTplOut.Click += (_, _) => ProjectParameterManager.ExportSharedParams();
        _btnTplIn.Click += (_, _) => ProjectParameterManager.ImportSharedParams();
        _btnReadBack.Click += (_, _) => ReadBackEntityParams();
        _btnEntityInfo.Click += (_, _) => PropertyPaletteHost.ShowSettings();
        _btnSum.Click += (_, _) => Summarize();
        row1.Controls.AddRange(new Control[] { _btnAssign, _btnDefine, _btnSum });
        row2.Controls.AddRange(new Control[] { _btnImport, _btnExport, _btnCompSum });
        row3.Controls.AddRange(new Control[] { _btnSettings, _btnTplOut, _btnTplIn, _btnReadBack, _btnEntityInfo });

        // Move, promote, demote and delete show a message when nothing is selected; adding a child
        // with no selection creates a top-level node.
        var ctxMenu = new ContextMenuStrip();
        ctxMenu.Items.Add("新增同级节点", null, (_, _) => AddSibling());
        ctxMenu.Items.Add("新增下级节点", null, (_, _) => AddChild());
        ctxMenu.Items.Add("编辑行数据", null, (_, _) => EditBillItem());
        ctxMenu.Items.Add(new ToolStripSeparator());
        ctxMenu.Items.Add("节点上移", null, (_, _) => MoveNode(-1));
        ctxMenu.Items.Add("节点下移", null, (_, _) => MoveNode(1));
        ctxMenu.Items.Add("节点升级", null, (_, _) => PromoteNodes());
        ctxMenu.Items.Add("节点降级", null, (_, _) => DemoteNodes());
        ctxMenu.Items.Add("定位关联图元", null, (_, _) =>
        {
            var nd = CurrentNode();
            if (nd != null) LocateComponentEntities(nd);
        });
        ctxMenu.Items.Add(new ToolStripSeparator());
        ctxMenu.Items.Add("删除节点", null, (_, _) => DeleteNode());
        _list.ContextMenuStrip = ctxMenu;
        SetupList();
        // WinForms docks the last-added controls first, so the title and the button panel take
        // their edges before the list, added first, fills the remaining space.
        Controls.Add(_list);
        Controls.Add(_lblTitle);
        Controls.Add(btnPanel);
    }

    /// <summary>
    /// Binds the panel to a document, re-reads every node Xrecord from the bill dictionary into
    /// _nodes, reloads the columns and re-renders. With no database the previous rows stay as they
    /// are. An exception while reading leaves _nodes as it was.
    /// </summary>
    private void LoadTree(Document? doc)
    {
        _doc = doc;
        _db = doc?.Database;
        if (_db == null) return;
        try
        {
            using var tr = _db.TransactionManager.StartTransaction();
            var treeDict = DictionaryManager.TryOpenForRead(tr, _db, "CadQuantityTakeoffToolbox.BillOfQuantities");
            // A missing dictionary empties the tree but skips the column reload.
            if (treeDict == null) { tr.Commit(); _nodes = new(); RenderTable(); return; }
            var nodeList = new List<NodeData>();
            foreach (DBDictionaryEntry entry in treeDict)
            {
                // Entries with a null object id and settings entries are skipped instead of being parsed.
                if (entry.Value.IsNull || !IsNodeKey(entry.Key)) continue;
                var xrec = (Xrecord)tr.GetObject(entry.Value, OpenMode.ForRead);
                nodeList.Add(ParseXrecord(xrec, entry.Key));
            }
            tr.Commit();
            _nodes = nodeList;
            ApplyColumnSettings();
            RenderTable();
        }
        catch { }
    }

    /// <summary>
    /// Creates a placeholder node as the next child of the selected row, or at top level when
    /// nothing is selected, then selects it and opens an in-place edit of its Name cell.
    /// </summary>
    private async void AddChild()
    {
        var parentWbs = CurrentNode()?.Wbs ?? "";
        var wbs = NextChildWbs(parentWbs);

        var nd = new NodeData { Wbs = wbs, Name = "新节点", Code = "" };
        await Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
            .ExecuteInCommandContextAsync((_) => { SaveNode(nd); Reload(); return System.Threading.Tasks.Task.CompletedTask; }, null);
        var newItem = FindItemByWbs(wbs);
        if (newItem != null) { newItem.Selected = true; _list.EnsureVisible(newItem.Index); BeginCellEdit(newItem, FindCol("Name")); }
    }

    /// <summary>
    /// Unlike AddChild, this requires a selection. The parent is the selected WBS with its last
    /// segment removed, so for 2.3.1 the new node is the next free child of 2.3, and for a
    /// top-level 2 it is the next top-level number.
    /// </summary>
    private async void AddSibling()
    {
        var nd = CurrentNode();
        if (nd == null) { MessageBox.Show("请先选中一个节点，再新增同级。", "清单树", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        var parentWbs = "";
        var lastDot = nd.Wbs.LastIndexOf('.');
        if (lastDot >= 0) parentWbs = nd.Wbs.Substring(0, lastDot);
        var wbs = NextChildWbs(parentWbs);

        var newNd = new NodeData { Wbs = wbs, Name = "新节点", Code = "" };
        await Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
            .ExecuteInCommandContextAsync((_) => { SaveNode(newNd); Reload(); return System.Threading.Tasks.Task.CompletedTask; }, null);
        var newItem = FindItemByWbs(wbs);
        if (newItem != null) { newItem.Selected = true; _list.EnsureVisible(newItem.Index); BeginCellEdit(newItem, FindCol("Name")); }
    }

    /// <summary>
    /// Rewrites each dictionary entry whose parsed WBS equals wbs with the new name and code,
    /// re-serialized with the current columns; a null code is stored as empty. OnEditCommit calls
    /// it inside the command context.
    /// </summary>
    private void UpdateNodeNameCode(string wbs, string newName, string newCode)
    {
        if (_db == null) return;
        using var tr = _db.TransactionManager.StartTransaction();
        var treeDict = DictionaryManager.TryOpenForWrite(tr, _db, "CadQuantityTakeoffToolbox.BillOfQuantities");
        if (treeDict != null)
            foreach (DBDictionaryEntry entry in treeDict)
            {
                if (entry.Value.IsNull) continue;
                var xrec = (Xrecord)tr.GetObject(entry.Value, OpenMode.ForWrite);
                var nd = ParseXrecord(xrec, entry.Key);
                if (nd.Wbs != wbs) continue;
                nd.Name = newName; nd.Code = newCode ?? "";
                xrec.Data = BuildNodeBuffer(nd, _cols);
            }
        tr.Commit();
    }

    /// <summary>
    /// Writes a single field. Known fields map to NodeData properties, with the Qty column stored
    /// as ManualQty, and any other name goes into Xtra as a user value. The whole record is then
    /// rebuilt from the parsed node, so untouched fields keep their stored values.
    /// </summary>
    private void UpdateNodeField(string wbs, string fieldName, string value)
    {
        if (_db == null) return;
        using var tr = _db.TransactionManager.StartTransaction();
        var treeDict = DictionaryManager.TryOpenForWrite(tr, _db, "CadQuantityTakeoffToolbox.BillOfQuantities");
        if (treeDict != null)
            foreach (DBDictionaryEntry entry in treeDict)
            {
                if (entry.Value.IsNull) continue;
                var xrec = (Xrecord)tr.GetObject(entry.Value, OpenMode.ForWrite);
                var nd = ParseXrecord(xrec, entry.Key);
                if (nd.Wbs != wbs) continue;
                switch (fieldName) {
                    case "Name": nd.Name = value; break;
                    case "Code": nd.Code = value; break;
                    case "Conv": nd.Conv = value; break;
                    case "Params": nd.Params = value; break;
                    case "Feature": nd.Feature = value; break;
                    case "Unit": nd.Unit = value; break;
                    case "Price": nd.Price = value; break;
                    case "Qty": nd.ManualQty = value; break;
                    // A null value becomes empty only for Xtra fields; the named properties take
                    // the value as given.
                    default: nd.Xtra[fieldName] = value ?? ""; break;
                }
                xrec.Data = BuildNodeBuffer(nd, _cols);
            }
        tr.Commit();
    }

    /// <summary>
    /// Edits five fields of the selected node through a form; cancelling, or an empty trimmed name,
    /// aborts without writing. The write goes to the stored record with the same WBS, in command
    /// context, followed by a reload.
    /// </summary>
    private async void EditBillItem()
    {
        var nd = CurrentNode();
        if (nd == null) return;
        using var dialog = new FormDialog("编辑清单项", new[]
        {
            ParamField.Text("name", "项目名称", nd.Name),
            ParamField.Text("code", "清单编码", nd.Code),
            ParamField.Multiline("feature", "项目特征", nd.Feature),
            ParamField.Text("unit", "计量单位", nd.Unit),
            ParamField.Text("price", "单价", nd.Price),
        }, null, new FormDialogOptions { Hint = "项目名称必填；清单编码在整份清单里唯一，用于汇总时归并同名清单。" });
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        // Only the WBS of this captured node is read inside the deferred callback, so a reload
        // that replaces _nodes does not change which record is updated.
        var target = nd;
        var name = Value(dialog, "name").Trim();
        var code = Value(dialog, "code").Trim();
        var feature = Value(dialog, "feature").Trim();
        var unit = Value(dialog, "unit").Trim();
        var price = Value(dialog, "price").Trim();
        // Name is the only required value; an empty code, feature, unit or price is written as an
        // empty string.
        if (name.Length == 0) return;

        await Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
            .ExecuteInCommandContextAsync((_) =>
            {
                if (_db == null) return System.Threading.Tasks.Task.CompletedTask;
                using (var tr = _db.TransactionManager.StartTransaction())
                {
                    var treeDict = DictionaryManager.TryOpenForWrite(tr, _db, "CadQuantityTakeoffToolbox.BillOfQuantities");
                    if (treeDict != null)
                        foreach (DBDictionaryEntry entry in treeDict)
                        {
                            if (entry.Value.IsNull) continue;
                            var xrec = (Xrecord)tr.GetObject(entry.Value, OpenMode.ForWrite);
                            var t = ParseXrecord(xrec, entry.Key);
                            if (t.Wbs != target.Wbs) continue;
                            t.Name = name;
                            t.Code = code;
                            t.Feature = feature;
                            t.Unit = unit;
                            t.Price = price;
                            xrec.Data = BuildNodeBuffer(t, _cols);
                        }
                    tr.Commit();
                    Reload();
                }
                return System.Threading.Tasks.Task.CompletedTask;
            }, null);
    }

    /// <summary>
    /// A missing key, a null dialog or a null value all read as empty, so callers can call Trim
    /// without null checks.
    /// </summary>
    private static string Value(FormDialog dialog, string key)
        => dialog != null && dialog.Values.TryGetValue(key, out var value) ? value ?? string.Empty : string.Empty;

    /// <summary>
    /// Swaps the selected node with its neighbour among its siblings: delta −1 moves it up and +1
    /// down. Siblings are the stored nodes with the same parent WBS, sorted by CompareWbs. For
    /// siblings 2.1, 2.2 and 2.3 with 2.2 selected and delta −1, wbsA is 2.2 and wbsB is 2.1.
    /// </summary>
    private async void MoveNode(int delta)
    {
        var nd = CurrentNode();
        if (nd == null) { MessageBox.Show("请先选中节点。", "清单树", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        string parentWbs = "";
        int lastDot = nd.Wbs.LastIndexOf('.');
        if (lastDot >= 0) parentWbs = nd.Wbs.Substring(0, lastDot);

        var sorted = new List<NodeData>();
        if (_db != null)
        {
            using var tr = _db.TransactionManager.StartTransaction();
            var treeDict = DictionaryManager.TryOpenForRead(tr, _db, "CadQuantityTakeoffToolbox.BillOfQuantities");
            if (treeDict != null)
                foreach (DBDictionaryEntry entry in treeDict)
                {
                    if (entry.Value.IsNull || !IsNodeKey(entry.Key)) continue;
                    var x = (Xrecord)tr.GetObject(entry.Value, OpenMode.ForRead);
                    var node = ParseXrecord(x, entry.Key);
                    string p = ""; int d = node.Wbs.LastIndexOf('.');
                    if (d >= 0) p = node.Wbs.Substring(0, d);
                    if (p == parentWbs) sorted.Add(node);
                }
            tr.Commit();
        }
        sorted.Sort((a, b) => CompareWbs(a.Wbs, b.Wbs));
        // idx is −1 when the selected WBS is not among the stored siblings; that case shares the
        // boundary message below.
        int idx = sorted.FindIndex(s => s.Wbs == nd.Wbs);
        int newIdx = idx + delta;
        if (idx < 0 || newIdx < 0 || newIdx >= sorted.Count)
        { MessageBox.Show(delta < 0 ? "已是最前节点，无法上移。" : "已是最后节点，无法下移。", "清单树", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

        string wbsA = nd.Wbs, wbsB = sorted[newIdx].Wbs;
        await Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
            .ExecuteInCommandContextAsync((_) =>
            {
                if (_db == null) return System.Threading.Tasks.Task.CompletedTask;
                using (var tr = _db.TransactionManager.StartTransaction())
                {
                    var treeDict = DictionaryManager.TryOpenForWrite(tr, _db, "CadQuantityTakeoffToolbox.BillOfQuantities");
                    if (treeDict != null)
                    {
                        // Renames are collected first and applied after enumeration ends. Each
                        // entry whose WBS is changed by SwapPrefix is recorded with its old key,
                        // new key and record.
                        var updates = new List<(string oldKey, string newKey, Xrecord xrec)>();
                        foreach (DBDictionaryEntry entry in treeDict)
                        {
                            if (entry.Value.IsNull) continue;
                            var xrec = (Xrecord)tr.GetObject(entry.Value, OpenMode.ForWrite);
                            var nd2 = ParseXrecord(xrec, entry.Key);
                            string newWbs = DictionaryManager.SwapPrefix(nd2.Wbs, wbsA, wbsB);
                            if (newWbs != nd2.Wbs) updates.Add((entry.Key, newWbs, xrec));
                        }
                        // All old keys are removed before any new key is set, so two keys that
                        // trade places do not collide; a new key still present after the removals
                        // is left unset.
                        foreach (var u in updates) if (treeDict.Contains(u.oldKey)) treeDict.Remove(u.oldKey);
                        foreach (var u in updates) if (!treeDict.Contains(u.newKey)) treeDict.SetAt(u.newKey, u.xrec);
                    }
                    tr.Commit();
                    Reload();
                }
                return System.Threading.Tasks.Task.CompletedTask;
            }, null);
    }

    /// <summary>
    /// Deletes each selected node with all its descendants, found in _nodes by WBS prefix, after a
    /// confirmation that shows both counts. Selecting 2 and 2.1, where 2 has descendants 2.1 and
    /// 2.1.1, counts 2 selected and 3 in total, because the set drops duplicates.
    /// </summary>
    private async void DeleteNode()
    {
        var selWbs = SelectedWbsList();
        if (selWbs.Count == 0) { MessageBox.Show("请先选中节点。", "清单树", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

        var toDel = new HashSet<string>();
        foreach (var w in selWbs)
        {
            toDel.Add(w);
            // The trailing dot keeps 2 from matching 20 or 21 as descendants.
            foreach (var nn in _nodes) if (nn.Wbs.StartsWith(w + ".", StringComparison.Ordinal)) toDel.Add(nn.Wbs);
        }

        var confirm = MessageBox.Show($"删除选中的 {selWbs.Count} 个节点（含子树共 {toDel.Count} 个）？", "清单树", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (confirm != DialogResult.Yes) return;

        await Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
            .ExecuteInCommandContextAsync((_) =>
            {
                if (_db == null) return System.Threading.Tasks.Task.CompletedTask;
                using (var tr = _db.TransactionManager.StartTransaction())
                {
                    var treeDict = DictionaryManager.TryOpenForWrite(tr, _db, "CadQuantityTakeoffToolbox.BillOfQuantities");
                    if (treeDict != null)
                    {
                        // Deepest keys are removed first. Once no node entries remain, the whole
                        // dictionary is removed even if settings entries are still in it.
                        foreach (var wbs in toDel.OrderByDescending(w => w.Count(c => c == '.')).ToList())
                            if (IsNodeKey(wbs) && treeDict.Contains(wbs)) treeDict.Remove(wbs);
                        bool hasNode = false;
                        foreach (DBDictionaryEntry e in treeDict) { if (IsNodeKey(e.Key)) { hasNode = true; break; } }
                        if (!hasNode) DictionaryManager.Remove(tr, _db, "CadQuantityTakeoffToolbox.BillOfQuantities");
                    }
                    tr.Commit();
                    Reload();
                }
                return System.Threading.Tasks.Task.CompletedTask;
            }, null);
    }

    /// <summary>
    /// Renames a node and its whole subtree inside an open dictionary. It returns null when the WBS
    /// is unchanged, a message when the new WBS is not dot-separated digits, and otherwise Rekey's
    /// result. Moving 2.1 to 3 maps 2.1 to 3 and 2.1.4 to 3.4, while 2.10 is untouched.
    /// </summary>
    private static string MoveNodeWbsInDict(DBDictionary treeDict, Transaction tr, string oldWbs, string newWbs)
    {
        if (newWbs == oldWbs) return null;
        if (!System.Text.RegularExpressions.Regex.IsMatch(newWbs, @"^\d+(\.\d+)*$"))
            return "WBS 编码格式不合法：" + newWbs + "\n应为纯数字层级，如 1、1.2、2.1.3";
        return DictionaryManager.Rekey(treeDict, tr,
            key => key == oldWbs ? newWbs :
                   key.StartsWith(oldWbs + ".", StringComparison.Ordinal) ? newWbs + key.Substring(oldWbs.Length) : key,
            IsNodeKey);
    }

    /// <summary>
    /// Used when the Wbs cell is edited. It runs its own transaction, reloads only when no error is
    /// returned, and returns null for an unchanged WBS or a missing dictionary.
    /// </summary>
    private string RenameNodeWbs(string oldWbs, string newWbs)
    {
        if (_db == null) return "数据库不可用";
        if (newWbs == oldWbs) return null;
        using var tr = _db.TransactionManager.StartTransaction();
        var treeDict = DictionaryManager.TryOpenForWrite(tr, _db, "CadQuantityTakeoffToolbox.BillOfQuantities");
        if (treeDict == null) { tr.Commit(); return null; }
        string err = MoveNodeWbsInDict(treeDict, tr, oldWbs, newWbs);
        tr.Commit();
        if (err == null) Reload();
        return err;
    }

    /// <summary>
    /// Promotes the selected nodes in one transaction, deepest first, so selected descendants are
    /// handled before their selected ancestors. Keys are re-read after each move because
    /// PromoteTarget works from the current set. A WBS no longer present is skipped uncounted, a
    /// null target counts as skipped, and the first error stops the loop while earlier moves are
    /// still committed.
    /// </summary>
    private async void PromoteNodes()
    {
        var targets = SelectedWbsList();
        if (targets.Count == 0) { MessageBox.Show("请先选中节点。", "清单树", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

        string errMsg = null; int done = 0, skipped = 0;
        await Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
            .ExecuteInCommandContextAsync((_) =>
            {
                if (_db == null) return System.Threading.Tasks.Task.CompletedTask;
                using (var tr = _db.TransactionManager.StartTransaction())
                {
                    var treeDict = DictionaryManager.TryOpenForWrite(tr, _db, "CadQuantityTakeoffToolbox.BillOfQuantities");
                    if (treeDict == null) { tr.Commit(); return System.Threading.Tasks.Task.CompletedTask; }
                    var ordered = targets.OrderByDescending(w => w.Count(c => c == '.')).ToList();
                    var all = DictionaryManager.GetKeys(treeDict, IsNodeKey);
                    foreach (var wbs in ordered)
                    {
                        if (!all.Contains(wbs)) continue;
                        string target = DictionaryManager.PromoteTarget(all, wbs);
                        if (target == null) { skipped++; continue; }
                        string err = MoveNodeWbsInDict(treeDict, tr, wbs, target);
                        if (err != null) { errMsg = err; break; }
                        done++;
                        all = DictionaryManager.GetKeys(treeDict, IsNodeKey);
                    }
                    tr.Commit();
                    Reload();
                }
                return System.Threading.Tasks.Task.CompletedTask;
            }, null);
        // Messages appear only after the await; when at least one node moved and nothing failed,
        // the reloaded tree is the only feedback.
        if (errMsg != null)
            MessageBox.Show(errMsg, "节点升级", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        else if (done == 0)
            MessageBox.Show(skipped > 0 ? "选中节点已是顶级，无法再升级。" : "没有可升级的节点。", "节点升级", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Mirrors PromoteNodes but uses DemoteTarget to pick each destination; when no node can move,
    /// the message says a preceding sibling is needed.
    /// </summary>
    private async void DemoteNodes()
    {
        var targets = SelectedWbsList();
        if (targets.Count == 0) { MessageBox.Show("请先选中节点。", "清单树", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

        string errMsg = null; int done = 0, skipped = 0;
        await Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
            .ExecuteInCommandContextAsync((_) =>
            {
                if (_db == null) return System.Threading.Tasks.Task.CompletedTask;
                using (var tr = _db.TransactionManager.StartTransaction())
                {
                    var treeDict = DictionaryManager.TryOpenForWrite(tr, _db, "CadQuantityTakeoffToolbox.BillOfQuantities");
                    if (treeDict == null) { tr.Commit(); return System.Threading.Tasks.Task.CompletedTask; }
                    var ordered = targets.OrderByDescending(w => w.Count(c => c == '.')).ToList();
                    var all = DictionaryManager.GetKeys(treeDict, IsNodeKey);
                    foreach (var wbs in ordered)
                    {
                        if (!all.Contains(wbs)) continue;
                        string target = DictionaryManager.DemoteTarget(all, wbs);
                        if (target == null) { skipped++; continue; }
                        string err = MoveNodeWbsInDict(treeDict, tr, wbs, target);
                        if (err != null) { errMsg = err; break; }
                        done++;
                        all = DictionaryManager.GetKeys(treeDict, IsNodeKey);
                    }
                    tr.Commit();
                    Reload();
                }
                return System.Threading.Tasks.Task.CompletedTask;
            }, null);
        if (errMsg != null)
            MessageBox.Show(errMsg, "节点降级", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        else if (done == 0)
            MessageBox.Show(skipped > 0 ? "选中节点没有可降级的位置（需有前兄弟）。" : "没有可降级的节点。", "节点降级", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Returns the distinct WBS values of the selected rows in selection order; rows without a
    /// NodeData tag are ignored.
    /// </summary>
    private List<string> SelectedWbsList()
    {
        var list = new List<string>();
        foreach (ListViewItem it in _list.SelectedItems)
            if (it.Tag is NodeData nd && !list.Contains(nd.Wbs)) list.Add(nd.Wbs);
        return list;
    }

    /// <summary>
    /// Re-reads the stored dictionary for the document that LoadTree last bound.
    /// </summary>
    private void Reload() => LoadTree(_doc);

    /// <summary>
    /// Collects the handles of model-space entities whose ProjectCode and ComponentName both equal
    /// the node's code and name (exact, case-sensitive) and passes them to EntityLocator.
    /// </summary>
    private void LocateComponentEntities(NodeData nd)
    {
        if (_db == null) return;
        var handles = new List<string>();
        using (var tr = _db.TransactionManager.StartTransaction())
        {
            EntityXDataScan.ForEachEntityInModelSpace(_db, tr, entity =>
            {
                if (XDataManager.ReadStringXData(entity, "ProjectCode") == nd.Code
                    && XDataManager.ReadStringXData(entity, "ComponentName") == nd.Name)
                    handles.Add(entity.Handle.ToString());
            });
            tr.Commit();
        }
        if (handles.Count == 0)
        {
            MessageBox.Show("该构件暂无关联图元（请先用「构件赋值」写入）。", "清单树", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        EntityLocator.Locate(handles, true);
    }

    private void SetupList()
    {
        // In a details ListView the row height follows the small image size, so this
        // one-pixel-wide list makes rows 26 pixels tall; the value is not DPI-scaled.
        _list.SmallImageList = new ImageList { ImageSize = new Size(1, 26), ColorDepth = ColorDepth.Depth32Bit };
        AttachTreeEvents();
    }

    /// <summary>
    /// Reloads the column definitions for the current database, rebuilds the field map and
    /// recreates the ListView columns. Hidden columns stay at width 0 so indexes still match
    /// _fieldByCol, while deleted ones are dropped from both.
    /// </summary>
    private void ApplyColumnSettings()
    {
        _cols = ProjectParameterManager.LoadColumns(_db);
        RebuildFieldMap();
        _list.Columns.Clear();
        foreach (var c in _cols)
            if (!c.Deleted) _list.Columns.Add(c.Name, c.Visible ? c.Width : 0);
    }

    private void RebuildFieldMap()
    {
        _fieldByCol = new List<string>();
        foreach (var c in _cols)
            if (!c.Deleted) _fieldByCol.Add(c.Field);
    }

    /// <summary>
    /// Out-of-range indexes map to the empty field name.
    /// </summary>
    private string FieldAt(int col) => col < 0 || col >= _fieldByCol.Count ? "" : _fieldByCol[col];
    /// <summary>
    /// Returns −1 when no non-deleted column has this field.
    /// </summary>
    private int FindCol(string field) => _fieldByCol.IndexOf(field);

    protected override List<NodeData> AllNodes => _nodes;
    protected override string GetNodeKey(NodeData nd) => nd.Wbs;
    /// <summary>
    /// Depth is the number of dots: 1 is depth 0 and 2.3.1 is depth 2.
    /// </summary>
    protected override int GetDepth(NodeData nd) => nd.Wbs.Count(c => c == '.');
    /// <summary>
    /// A node has children when any node's WBS begins with its own WBS followed by a dot.
    /// </summary>
    protected override bool HasChildNodes(NodeData nd) =>
        _nodes.Any(n => n.Wbs.StartsWith(nd.Wbs + "."));
    protected override string GetFieldAt(int col) => FieldAt(col);
    // 工程量/金额是派生列, 只读
    protected override bool IsFieldReadOnly(string field) => field is "Qty" or "Amount";
    /// <summary>
    /// Number columns with a formula are read-only whatever their field. Otherwise the core text
    /// fields and the Wbs column are editable, and any other field only if it is a user field.
    /// </summary>
    protected override bool CanEdit(NodeData nd, int col)
    {
        var f = FieldAt(col);
        foreach (var c in _cols) if (c.Field == f && c.DataType == "Number" && !string.IsNullOrEmpty(c.Formula)) return false;
        if (f is "Wbs" or "Code" or "Name" or "Unit" or "Conv" or "Feature" or "Price") return true;
        return IsUserField(f);
    }
    protected override string GetCellValue(NodeData nd, int col) => FieldValue(nd, FieldAt(col), _cols);
    protected override IComparer<NodeData> RowComparer =>
        Comparer<NodeData>.Create((a, b) => CompareWbs(a.Wbs, b.Wbs));
    protected override string FormatTitle(int nodeCount) => $"工程量清单（{nodeCount} 节点）";

    /// <summary>
    /// Persists an in-place edit. Renaming a node that has no code first prompts for one, and a
    /// null prompt result keeps the existing empty code. The Wbs column goes through RenameNodeWbs
    /// and shows any error. Other fields are written and copied onto the in-memory node, so the
    /// table re-renders without a full reload.
    /// </summary>
    protected override void OnEditCommit(NodeData nd, int col, string newValue)
    {
        var f = FieldAt(col); string cc = nd.Code;
        if (f == "Name" && string.IsNullOrEmpty(nd.Code))
        {
            var cv = PromptText("项目编码（汇总主键, 可留空跳过）:", "项目编码", "");
            if (cv != null) cc = cv;
        }
        var wbs = nd.Wbs; var field = f; var value = newValue; var code = cc;
        var node = nd;
        // The call is not awaited, and the callback sends its UI work back through Invoke.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
            .ExecuteInCommandContextAsync((_) =>
            {
                if (field == "Wbs") { string err = RenameNodeWbs(wbs, value); if (err != null) { this.Invoke(() => { MessageBox.Show(err, "清单树", MessageBoxButtons.OK, MessageBoxIcon.Warning); RenderTable(); }); } else this.Invoke(() => RenderTable()); return System.Threading.Tasks.Task.CompletedTask; }
                if (field == "Name") UpdateNodeNameCode(wbs, value, code);
                else UpdateNodeField(wbs, field, value);
                if (field == "Name") { node.Name = value; node.Code = code; }
                else if (field == "Code") node.Code = value;
                else if (field == "Conv") node.Conv = value;
                else if (field == "Feature") node.Feature = value;
                else if (field == "Unit") node.Unit = value;
                else if (field == "Price") node.Price = value;
                else node.Xtra[field] = value;
                this.Invoke(() => RenderTable());
                return System.Threading.Tasks.Task.CompletedTask;
            }, null);
    }

    /// <summary>
    /// The first field goes in the item text and the rest go in as subitems, so subitem indexes
    /// equal column indexes. With no columns configured, the row shows only the WBS.
    /// </summary>
    protected override ListViewItem BuildRow(NodeData nd)
    {
        var item = new ListViewItem(FieldValue(nd, _fieldByCol.Count > 0 ? _fieldByCol[0] : "Wbs", _cols)) { Tag = nd };
        for (int i = 1; i < _fieldByCol.Count; i++)
            item.SubItems.Add(FieldValue(nd, _fieldByCol[i], _cols));
        return item;
    }

    /// <summary>
    /// Overlays the cached summary. Qty is set when the code|name group total is positive, and
    /// Amount is total × price when the price also parses as positive. A total of 12.5 with price
    /// 40 gives Qty 12.5 and Amount 500.
    /// </summary>
    protected override void FillRow(ListViewItem it, NodeData nd)
    {
        if (_lastGroups == null) return;  // 未执行汇总
        // 工程量（缓存结果）
        double total = 0;
        if (_lastGroups.TryGetValue(nd.Code + "|" + nd.Name, out var entry)) total = entry.total;
        if (total > 0) SetCell(it, "Qty", total.ToString("0.###"));
        // 金额 = 工程量 × 单价（仅 单价 > 0 时）
        double price = double.TryParse(nd.Price, out var p) ? p : 0;
        if (total > 0 && price > 0) SetCell(it, "Amount", (total * price).ToString("0.##"));
    }

    /// <summary>
    /// Creates the palette and its single panel, docked left, on the first call and reuses them
    /// afterwards. Each call re-binds the panel to the active document and reloads it, so calling
    /// again after switching drawings shows that drawing's bill. Without an active document it
    /// returns at once.
    /// </summary>
    public static void ShowPanel()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        // The palette and its panel are created once and reused; a closed palette is shown again.
        if (_palette == null)
        {
            _panel = new QuantityTreePanel();
            _palette = new PaletteSet("工程量清单管理")
            {
                Style = PaletteSetStyles.ShowCloseButton
                    | PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.Snappable,
                MinimumSize = new Size(580, 400),
                Size = new Size(580, 620),
                DockEnabled = DockSides.Left,
            };
            _palette.Add("工程量清单管理", _panel);
            _palette.Visible = true;
            _palette.Dock = DockSides.Left;
        }
        if (!_palette.Visible) _palette.Visible = true;
        _panel.LoadTree(doc);
        _palette.Activate(0);
    }

    private void SetCell(ListViewItem it, string field, string text)
    {
        // Writes into an existing subitem by field. Index 0, a missing field (−1) and indexes
        // beyond the row's subitems are all skipped.
        int c = FindCol(field);
        if (c > 0 && c < it.SubItems.Count) it.SubItems[c].Text = text;
    }

    /// <summary>
    /// The first selected item counts as current even when several rows are selected.
    /// </summary>
    private ListViewItem? CurrentItem() => _list.SelectedItems.Count > 0 ? _list.SelectedItems[0] : null;
    private NodeData? CurrentNode() => CurrentItem()?.Tag as NodeData;
    private ListViewItem? FindItemByWbs(string wbs)
    {
        foreach (ListViewItem it in _list.Items)
            if (it.Tag is NodeData nd && nd.Wbs == wbs) return it;
        return null;
    }
    private static int WbsCompare(NodeData a, NodeData b) => CompareWbs(a.Wbs, b.Wbs);

    /// <summary>WBS 比较（委托统一实现）。</summary>
    internal static int CompareWbs(string a, string b) => DictionaryManager.ComparePath(a, b);

    /// <summary>
    /// These wrappers forward to NodeData with the same arguments.
    /// </summary>
    private static string FieldValue(NodeData nd, string field, List<ColumnDef> cols) => NodeData.FieldValue(nd, field, cols);
    private static string ComputeFormula(NodeData nd, string formula, List<ColumnDef> cols) => NodeData.ComputeFormula(nd, formula, cols);
    private static string RowValue(NodeData nd, string field, List<ColumnDef> cols) => NodeData.RowValue(nd, field, cols);
    private static string UserFieldValue(NodeData nd, string field, List<ColumnDef> cols) => NodeData.UserFieldValue(nd, field, cols);

    // ==================== 写工程量参数到图元（构件赋值）====================
    // 将当前清单节点的项目编码/名称及用户参数写入选中图元
    // 量纲: 单位可计算性校验, 工程量类型由单位反推(用户可在弹窗内覆盖)
    private void AssignToEntities()
    {
        // A selected row with both a code and a name is required: the code groups quantities and
        // the name matches entities.
        var nd = CurrentNode();
        if (nd == null)
        {
            MessageBox.Show("请先选中一行。", "构件赋值", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (string.IsNullOrEmpty(nd.Code) || string.IsNullOrEmpty(nd.Name))
        {
            MessageBox.Show("该行缺少项目编码或项目名称，请先填写。\n（项目编码是汇总主键, 项目名称是图元匹配键）",
                "构件赋值", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (_doc == null || _db == null) return;
        // 选图元
        var psr = _doc.Editor.GetSelection();
        if (psr.Status != PromptStatus.OK) return;
        var ids = psr.Value.GetObjectIds();
        if (ids.Length == 0) return;

        // ===== 量纲校验: 单位可计算性 =====
        var expected = QuantityDimensionCalculator.ExpectedDim(nd.Unit, nd.Conv);
        var bad = new List<string>();
        using (var tr = _db.TransactionManager.StartTransaction())
        {
            foreach (var id in ids)
            {
                // Null or erased ids are skipped rather than failing the check.
                if (id.IsNull || id.IsErased) continue;
                if (tr.GetObject(id, OpenMode.ForRead) is Entity e
                    && !QuantityDimensionCalculator.CanMeasure(expected, e))
                    bad.Add(e.Handle.ToString());
            }
            tr.Commit();
        }
        if (bad.Count > 0)
        {
            // Any dimension other than length, area or volume is labelled as a count.
            string dimName = expected switch { QuantityDimensionCalculator.DimKind.Length => "长度", QuantityDimensionCalculator.DimKind.Area => "面积", QuantityDimensionCalculator.DimKind.Volume => "体积", _ => "计数" };
            // At most five failing handles are listed, followed by an ellipsis when there are
            // more.
            MessageBox.Show($"量纲不正确：单位「{nd.Unit}」需要可测{dimName}的图元，但所选 {bad.Count} 个图元（句柄 {string.Join(",", bad.Take(5))}{(bad.Count > 5 ? "…" : "")}）只能测其他维度。\n请修改工程量单位，或在转换系数中补充量纲信息（如 2.5kg/m）。",
                "量纲校验", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // ===== 默认值 -> 弹窗确认 =====
        var qType = QuantityDimensionCalculator.DimToQuantityType(expected);
        string conv = nd.Conv ?? "";
        string attach = "";
        using var dialog = new FormDialog("构件赋值确认", new[]
        {
            ParamField.Choice("quantityType", "工程量类型", qType,
                "LengthSum", "AreaSum", "VolumeSum", "CountSum"),
            ParamField.Text("conv", "转换系数", conv),
            ParamField.Text("attach", "附加工程量", attach),
        },
        null, new FormDialogOptions { Hint = "计算:(主量+附加)×系数 · 附加默认图纸单位" });
        if (dialog.EditorOf("attach") is TextBox attachBox)
            new ToolTip().SetToolTip(attachBox, "如 2.0+1.5 或 {主量}*0.025（与图纸单位相同）"); // Mono 的 TextBox 没有 PlaceholderText
        if (dialog.ShowDialog() != DialogResult.OK) return;
        qType = Value(dialog, "quantityType");
        conv = Value(dialog, "conv").Trim();
        attach = Value(dialog, "attach").Trim();

        int n = 0;
        // A document lock is taken because this runs from a button click rather than inside a
        // command context.
        using (_doc.LockDocument())
        using (var tr = _db.TransactionManager.StartTransaction())
        {
            foreach (var id in ids)
            {
                if (id.IsNull || id.IsErased) continue;
                var entity = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                if (entity == null) continue;
                // Each entity is written in its own try block; a failing entity is skipped and not
                // counted in n, and the rest still commit. An empty conversion factor or extra
                // quantity is not written, so any value already on the entity stays.
                try
                {
                    XDataManager.WriteStringXData(entity, tr, "ProjectCode", nd.Code);
                    XDataManager.WriteStringXData(entity, tr, "ComponentName", nd.Name);
                    XDataManager.WriteStringXData(entity, tr, "QuantityType", qType);
                    if (!string.IsNullOrEmpty(conv))
                        XDataManager.WriteStringXData(entity, tr, "ConversionFactor", conv);
                    if (!string.IsNullOrEmpty(attach))
                        XDataManager.WriteStringXData(entity, tr, "AttachQuantity", attach);
                    WriteUserParamsXData(entity, tr, nd, _cols);
                    n++;
                }
                catch { /* 单个失败跳过, 不阻断批量 */ }
            }
            tr.Commit();
        }
        string dimLabel = expected switch { QuantityDimensionCalculator.DimKind.Length => "长度", QuantityDimensionCalculator.DimKind.Area => "面积", QuantityDimensionCalculator.DimKind.Volume => "体积", _ => "计数" };
        string mesg = $"已为 {n} 个图元写入参数：\n编码 {nd.Code} | 名称 {nd.Name}\n工程量类型 {qType}（由单位「{nd.Unit}」反推, 可修改）| 量纲 {dimLabel} 校验通过";
        if (!string.IsNullOrEmpty(attach)) mesg += $"\n附加工程量: {attach}（(主量+附加)×系数）";
        MessageBox.Show(mesg, "构件赋值", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // ==================== 用户参数 XData 读写 ====================
    /// <summary>将清单节点的用户参数写入图元 XData(独立 appname)。</summary>
    private static void WriteUserParamsXData(Entity entity, Transaction tr, NodeData nd, List<ColumnDef> cols)
    {
        // Collects only non-deleted user columns whose Nature is 2. Formula Number columns take
        // their computed value, others take the node's Xtra value, and IsMeasured defaults to 是
        // when the node has none. Empty values are left out.
        var pairs = new List<KeyValuePair<string, string>>();
        foreach (var c in cols)   // UserParams 快照来自清单列设置
        {
            if (c.Deleted || c.Nature != 2 || !IsUserField(c.Field)) continue;
            string val;
            if (c.DataType == "Number" && !string.IsNullOrEmpty(c.Formula))
                val = ComputeFormula(nd, c.Formula, cols);   // 计算列写公式值
            else if (nd.Xtra.TryGetValue(c.Field, out var xv))
                val = xv;
            else if (c.Field == "IsMeasured")
                val = "是";                                  // 是否计量默认 "是"
            else continue;
            if (!string.IsNullOrEmpty(val)) pairs.Add(new(c.Field, val));
        }
        // The pair list is written in one call under the UserParams application name, even when it
        // is empty.
        XDataManager.WritePairs(entity, tr, UserParamsApp, pairs);
    }

    /// <summary>读取图元上的用户参数快照(UserParams appname)。</summary>
    private static Dictionary<string, string> ReadUserParamsXData(Entity entity)
        => XDataManager.ReadPairs(entity, UserParamsApp);

    /// <summary>
    /// Measures all groups, caches the measured ones for FillRow, re-renders, and reports counts in
    /// the title and in a message; unmeasured groups are only counted.
    /// </summary>
    private void Summarize()
    {
        if (_db == null || _doc == null) return;
        var (measured, unmeasured) = MeasureAllGroups();
        _lastGroups = measured;
        RenderTable();
        int cntM = measured.Count, cntU = unmeasured.Count;
        string msg = $"汇总完成：{cntM} 组图元计算了工程量";
        if (cntU > 0) msg += $"；另有 {cntU} 组非计量材料（是否计量=否, 不进清单 Qty, 详见构件汇总）";
        _lblTitle.Text = msg;
        MessageBox.Show(msg + "。\n双击单元格可编辑数据。",
            "一键汇总", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// 按 (ProjectCode|ComponentName) 汇总图元, 返回 (measured 可计量组, unmeasured 非计量组).
    /// 「是否计量=否」的图元计入 unmeasured; 图元上的计量参数 (QuantityType/ConversionFactor)
    /// 优先于清单节点自带值.
    /// </summary>
    private (Dictionary<string, (double total, int cnt)> measured, Dictionary<string, (double total, int cnt)> unmeasured) MeasureAllGroups()
    {
        // Runs one pass over model space. For each entity with both a code and a name, the type
        // and factor come from its XData, falling back to the first node with the same code and
        // name. The value is measured, the extra quantity is added, and the sum is multiplied by
        // the factor. Zero results are dropped, and IsMeasured=否 sends the rest to the unmeasured
        // buckets.
        var measured = new Dictionary<string, (double total, int cnt)>();
        var unmeasured = new Dictionary<string, (double total, int cnt)>();
        if (_db == null) return (measured, unmeasured);
        using var tr = _db.TransactionManager.StartTransaction();
        // 带缓存: 同一图元同一量纲只测一次
        var cache = new Dictionary<(string h, int dim), double>();
        EntityXDataScan.ForEachEntityInModelSpace(_db, tr, entity =>
        {
            string code = XDataManager.ReadStringXData(entity, "ProjectCode");
            string name = XDataManager.ReadStringXData(entity, "ComponentName");
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(name)) return;
            string qtype = XDataManager.ReadStringXData(entity, "QuantityType");
            string convS = XDataManager.ReadStringXData(entity, "ConversionFactor");
            NodeData matched = null;
            // With neither a matching node nor XData, qtype stays empty and MeasureByType counts
            // the entity as 1.
            foreach (var t in _nodes) if (t.Code == code && t.Name == name) { matched = t; break; }
            // 图元无 QuantityType/ConversionFactor 时: 回退到清单节点自带值
            if (string.IsNullOrEmpty(qtype) && matched != null)
                qtype = QuantityDimensionCalculator.DimToQuantityType(
                    QuantityDimensionCalculator.ExpectedDim(matched.Unit, matched.Conv));
            if (string.IsNullOrEmpty(convS) && matched != null) convS = matched.Conv;
            // 计量/非计量: 是否计量=否 的图元不进清单 Qty, 只记入 unmeasured (构件汇总统计)
            string key = code + "|" + name;
            double v = MeasureByType(entity, qtype, cache);
            string attStr = XDataManager.ReadStringXData(entity, "AttachQuantity");
            // {主量} is replaced by the measured value before evaluation, so a length of 10 with
            // 2.0+{主量}*0.025 adds 2.25 and v becomes 12.25. A null result adds 0, and the step is
            // skipped when v is zero.
            if (!string.IsNullOrEmpty(attStr) && v != 0)
            {
                var (attVal, _) = DimensionalCalculator.Compute(attStr.Replace("{主量}", v.ToString("0.############"))) ?? (0.0, "");
                v += attVal;
            }
            // 转换系数: 工程量 × 转换系数
            if (!string.IsNullOrEmpty(convS) && v != 0)
            {
                var r = DimensionalCalculator.Compute(convS);
                if (r != null) v *= r.Value.Item1;
            }
            // Entities measuring zero, including those that cannot be measured, go into neither
            // group.
            if (v == 0) return;
            var bucket = XDataManager.ReadPairs(entity, UserParamsApp).TryGetValue("IsMeasured", out var im) && im == "否"
                ? unmeasured : measured;
            if (!bucket.TryGetValue(key, out var e)) e = (0, 0);
            e.total += v; e.cnt++;
            bucket[key] = e;
        });
        tr.Commit();
        return (measured, unmeasured);
    }

    /// <summary>按 QuantityType 量取几何(长度/面积/体积), 计数类返回 1; 不可测返回 0。</summary>
    private static double MeasureByType(Entity entity, string qtype,
                                        Dictionary<(string h, int dim), double> cache)
    {
        try
        {
            // Both the Sum and the bare type names are accepted. Anything else, including empty,
            // falls into the count branch and yields 1 without measuring.
            int dim = qtype switch
            {
                "LengthSum" or "Length" => 1,
                "AreaSum" or "Area" => 2,
                "VolumeSum" or "Volume" => 3,
                "CountSum" or "Count" => -1,
                _ => -1,
            };
            if (dim == -1) return 1.0;   // 计数: 每个图元计 1
            var h = entity.Handle.ToString();
            if (cache.TryGetValue((h, dim), out var hit)) return hit;
            // A null measurement becomes 0 and is cached like any other value, so each handle and
            // dimension pair is measured once; any exception returns 0.
            double v = QuantityMeasure.MeasureHandle(entity.Database, h, dim) ?? 0.0;
            cache[(h, dim)] = v;
            return v;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Merges groups across bill items by component name, keeping measured and unmeasured totals as
    /// separate rows, and lists the codes involved. Measured groups 010|Beam with 3 and 020|Beam
    /// with 5 become one Beam row of 8 with codes 010/020.
    /// </summary>
    private void SummarizeByComponent()
    {
        var (group, unmeasured) = MeasureAllGroups();
        if (group.Count + unmeasured.Count == 0) { MessageBox.Show("未找到带构件参数的图元。\n请先对清单行执行'构件赋值'。", "构件汇总", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

        // 跨清单项聚合: 同一构件出现在多个清单组合下时合并为一行(不重复/不遗漏), 并列出涉及的清单编码
        var agg = new Dictionary<(string name, bool measured), (double total, int cnt, HashSet<string> codes)>();
        void AddGroup(Dictionary<string, (double total, int cnt)> group, bool isMeasured)
        {
            foreach (var kv in group)
            {
                // Keys are split at the first bar; a key without a bar is taken as a name with an
                // empty code.
                int p = kv.Key.IndexOf('|');
                string code = p >= 0 ? kv.Key.Substring(0, p) : "";
                string name = p >= 0 ? kv.Key.Substring(p + 1) : kv.Key;
                var k2 = (name, isMeasured);
                if (!agg.TryGetValue(k2, out var e0)) e0 = (0, 0, new HashSet<string>());
                e0.total += kv.Value.total; e0.cnt += kv.Value.cnt; e0.codes.Add(code);
                agg[k2] = e0;
            }
        }
        AddGroup(group, true);
        AddGroup(unmeasured, false);
        // Rows are sorted by name with ordinal comparison.
        var sorted = agg.OrderBy(k => k.Key.name, StringComparer.Ordinal).ToList();

        using var dialog = new FormDialog($"按构件汇总（{agg.Count} 行, 跨清单项聚合; 含非计量材料）",
            null, null, new FormDialogOptions { ShowCancel = false, OkText = "关闭",
            Hint = "跨清单项聚合：同一构件出现在多个清单项时合并计量，右侧列出涉及的清单编码。",
            ExtraHeightEm = 22f, ExtraContent = m =>
        {
            var grid = CadQuantityTakeoffToolbox.DialogStyle.CreateGrid();
            grid.Dock = DockStyle.Fill; grid.ReadOnly = true;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.Columns.Add("Name", "构件名称"); grid.Columns.Add("Qty", "数量");
            grid.Columns.Add("Type", "类别"); grid.Columns.Add("Codes", "涉及清单项");
            foreach (var kv in sorted) grid.Rows.Add(kv.Key.name, kv.Value.total.ToString("0.###"),
                kv.Key.measured ? "计量" : "非计量材料", string.Join("/", kv.Value.codes));
            CadQuantityTakeoffToolbox.DialogStyle.DistributeColumnWidths(grid, 0, true);
            return grid;
        }});
        dialog.ShowDialog();
    }

    /// <summary>
    /// Imports name,code rows from a CSV under the selected node. The header, blank lines, lines
    /// with fewer than two cells and lines with an empty name are skipped, and only the first two
    /// cells are used.
    /// </summary>
    private void ImportCsv()
    {
        var selNode = CurrentNode();
        if (selNode == null)
        {
            MessageBox.Show("请先选中一个节点，再局部导入。", "导入", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var parentWbs = selNode.Wbs;

        using var dlg = new OpenFileDialog { Filter = "CSV 文件|*.csv", Title = "导入清单（局部，继承上级编号）" };
        if (dlg.ShowDialog() != DialogResult.OK) return;
        var lines = System.IO.File.ReadAllLines(dlg.FileName);
        // A header plus at least one data line is needed.
        if (lines.Length < 2) return;

        var imported = new List<NodeData>();
        foreach (var line in lines.Skip(1))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var parts = DataExchangeManager.ParseCsvLine(line, ',');
            if (parts.Length < 2) continue;
            var name = parts[0].Trim();
            var code = parts.Length > 1 ? parts[1].Trim() : "";
            if (name.Length == 0) continue;
            imported.Add(new NodeData { Name = name, Code = code });
        }
        if (imported.Count == 0) return;

        int childNum = 1;
        foreach (var ex in _nodes)
            if (ex.Wbs.StartsWith(parentWbs + ".", StringComparison.Ordinal)
                && int.TryParse(ex.Wbs.Substring(parentWbs.Length + 1), out var k) && k >= childNum)
                childNum = k + 1;
        // Numbering continues after the highest existing direct child. Under parent 2.3 with no
        // children the rows become 2.3.1, 2.3.2 and so on.
        foreach (var node in imported) { node.Wbs = $"{parentWbs}.{childNum++}"; }

        // With no document the lock is null, using skips it, and the save still runs.
        using (_doc?.LockDocument())
            SaveNodes(imported);
        Reload();

        MessageBox.Show($"已导入 {imported.Count} 行（继承编号 {imported[0].Wbs} ~ {imported[imported.Count-1].Wbs}）。",
            "导入完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Picks the next free child WBS from the keys stored in the dictionary rather than from
    /// _nodes. Without a database it returns 1 or parent.1, and a read failure falls back to an
    /// empty key set.
    /// </summary>
    private string NextChildWbs(string parentWbs)
    {
        if (_db == null) return parentWbs.Length > 0 ? parentWbs + ".1" : "1";
        var baseKeys = new HashSet<string>();
        try
        {
            using var tr = _db.TransactionManager.StartTransaction();
            var treeDict = DictionaryManager.TryOpenForRead(tr, _db, "CadQuantityTakeoffToolbox.BillOfQuantities");
            if (treeDict != null) baseKeys = DictionaryManager.GetKeys(treeDict, IsNodeKey);
            tr.Commit();
        }
        catch { }
        return DictionaryManager.NextChild(parentWbs, baseKeys);
    }

    /// <summary>
    /// Returns the code of the stored node whose WBS equals parentWbs. It returns empty when none
    /// matches, when there is no database, or when reading fails.
    /// </summary>
    private string FindParentCode(string parentWbs)
    {
        if (_db == null) return "";
        try
        {
            using var tr = _db.TransactionManager.StartTransaction();
            var treeDict = DictionaryManager.TryOpenForRead(tr, _db, "CadQuantityTakeoffToolbox.BillOfQuantities");
            if (treeDict != null)
                foreach (DBDictionaryEntry entry in treeDict)
                {
                    if (entry.Value.IsNull) continue;
                    var xrec = (Xrecord)tr.GetObject(entry.Value, OpenMode.ForRead);
                    var nd = ParseXrecord(xrec, entry.Key);
                    if (nd.Wbs == parentWbs) return nd.Code ?? "";
                }
            tr.Commit();
        }
        catch { }
        return "";
    }

    private void SaveNode(NodeData nd) => SaveNodes(new List<NodeData> { nd });

    // 节点条目（字典中非配置项）的键; 当前为 WBS 编码, 配置项 "_settings"
    private static bool IsNodeKey(string key) => key != "0_settings" && key != "_settings";

    /// <summary>
    /// Creates the dictionary if needed and writes each node as a new Xrecord under its WBS key;
    /// SetAt replaces any entry already at that key. The settings snapshot is ensured when there is
    /// at least one node, and an empty list still creates the dictionary.
    /// </summary>
    private void SaveNodes(List<NodeData> nodes)
    {
        if (_db == null) return;
        using var tr = _db.TransactionManager.StartTransaction();
        var treeDict = DictionaryManager.GetOrCreateForWrite(tr, _db, "CadQuantityTakeoffToolbox.BillOfQuantities");
        // 写入首个节点前确保配置快照入库
        if (nodes.Count > 0) ProjectParameterManager.EnsureParamsSettings(_db, tr);
        foreach (var nd in nodes)
        {
            var xrec = new Xrecord { Data = BuildNodeBuffer(nd, _cols) };
            treeDict.SetAt(nd.Wbs, xrec);
            tr.AddNewlyCreatedDBObject(xrec, true);
        }
        tr.Commit();
    }

    private static ResultBuffer BuildNodeBuffer(NodeData nd, List<ColumnDef> cols) => NodeData.BuildBuffer(nd, cols);

    private static string DataTypeOf(List<ColumnDef> cols, string field) => NodeData.DataTypeOf(cols, field);
    private static bool IsFormulaField(List<ColumnDef> cols, string field) => NodeData.IsFormulaField(cols, field);

    private static NodeData ParseXrecord(Xrecord xrec, string wbs) => NodeData.Parse(xrec, wbs);

    /// <summary>
    /// Reads user-parameter pairs from the selected entities and, after confirmation, copies them
    /// onto the stored node with the same code and name. Only user fields are applied, entity
    /// values override node values, and a node is rewritten only when a value differs. Entities
    /// without pairs are not offered; those without a code or name, or with no matching node, count
    /// as skipped.
    /// </summary>
    private void ReadBackEntityParams()
    {
        if (_doc == null || _db == null) return;
        var psr = _doc.Editor.GetSelection();
        if (psr.Status != PromptStatus.OK) return;
        var ids = psr.Value.GetObjectIds();
        if (ids.Length == 0) return;

        var toApply = new List<(string code, string name, Dictionary<string, string> paramPairs)>();
        var diffDesc = new System.Text.StringBuilder();
        using var tr = _db.TransactionManager.StartTransaction();
        foreach (var id in ids)
        {
            var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (e == null) continue;
            var code = XDataManager.ReadStringXData(e, "ProjectCode");
            var name = XDataManager.ReadStringXData(e, "ComponentName");
            var paramPairs = ReadUserParamsXData(e);
            if (paramPairs.Count > 0)
            {
                toApply.Add((code, name, paramPairs));
                diffDesc.AppendLine($"图元 {e.Handle}: {code}|{name} → {paramPairs.Count} 个参数");
            }
        }
        tr.Commit();

        if (toApply.Count == 0)
        {
            MessageBox.Show("所选图元无用户参数快照。\n（请先对该清单行执行'构件赋值'写入参数, 或选择带 UserParams 的外来图元）",
                "读回参数", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var confirm = MessageBox.Show($"读回 {toApply.Count} 个图元的参数:\n{diffDesc}\n\n按(项目编码|项目名称)匹配清单节点并写入？\n★ 实例参数随图元值覆盖节点值（实例参数差异化）",
            "读回参数", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (confirm != DialogResult.Yes) return;

        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
            .ExecuteInCommandContextAsync((_) =>
            {
                int applied = 0, skipped = 0;
                using (var tr2 = _db.TransactionManager.StartTransaction())
                {
                    var treeDict = DictionaryManager.TryOpenForWrite(tr2, _db, "CadQuantityTakeoffToolbox.BillOfQuantities");
                    if (treeDict != null)
                    {
                        // When several entities match one node, the re-parse reads the record
                        // already updated in this transaction, so later entities overwrite values
                        // set by earlier ones.
                        foreach (var (code, name, paramPairs) in toApply)
                        {
                            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(name))
                            { skipped++; continue; }
                            string targetWbs = null;
                            foreach (DBDictionaryEntry entry in treeDict)
                            {
                                if (entry.Value.IsNull || !IsNodeKey(entry.Key)) continue;
                                var entryRecord = (Xrecord)tr2.GetObject(entry.Value, OpenMode.ForRead);
                                var nd2 = ParseXrecord(entryRecord, entry.Key);
                                if (nd2.Code == code && nd2.Name == name) { targetWbs = entry.Key; break; }
                            }
                            if (targetWbs == null) { skipped++; continue; }
                            var xrec = (Xrecord)tr2.GetObject(treeDict.GetAt(targetWbs), OpenMode.ForWrite);
                            var nd = ParseXrecord(xrec, targetWbs);
                            bool changed = false;
                            foreach (var kv in paramPairs)
                            {
                                if (!IsUserField(kv.Key)) continue;
                                if (!nd.Xtra.TryGetValue(kv.Key, out var cur) || cur != kv.Value)
                                { nd.Xtra[kv.Key] = kv.Value; changed = true; }
                            }
                            if (changed)
                            {
                                xrec.Data = BuildNodeBuffer(nd, _cols);
                                applied++;
                            }
                        }
                    }
                    tr2.Commit();
                    Reload();
                    this.Invoke(() =>
                    {
                        MessageBox.Show($"已应用 {applied} 个节点（跳过 {skipped} 个未匹配）。\n实例参数值已随图元覆盖节点。",
                            "读回参数", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    });
                }
                return System.Threading.Tasks.Task.CompletedTask;
            }, null);
    }

    // ==================== 构件定义（几何参数提取）====================
    private void DefineComponents()
    {
        // Builds or updates bill nodes from entities that already carry a code and a name, grouped
        // by code|name. The first entity of a group supplies the conversion factor and the initial
        // parameters, and later ones add only missing parameter keys. Geometry keeps the largest
        // length, area and volume seen, not their sum.
        if (_doc == null || _db == null) return;
        var psr = _doc.Editor.GetSelection();
        if (psr.Status != PromptStatus.OK) return;
        var ids = psr.Value.GetObjectIds();
        if (ids.Length == 0) return;

        var groups = new Dictionary<string, (string code, string name, string conv,
                                             Dictionary<string, string> paramPairs, double len, double area, double vol)>();
        using var tr = _db.TransactionManager.StartTransaction();
        foreach (var id in ids)
        {
            var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (e == null) continue;
            var code = XDataManager.ReadStringXData(e, "ProjectCode");
            var name = XDataManager.ReadStringXData(e, "ComponentName");
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(name)) continue;
            var key = code + "|" + name;

            var geom = EntityXDataScan.ExtractGeometry(e);
            if (!groups.TryGetValue(key, out var agg))
            {
                var paramPairs = ReadUserParamsXData(e);
                groups[key] = (code, name, XDataManager.ReadStringXData(e, "ConversionFactor"),
                               paramPairs, geom.Length, geom.Area, geom.Volume);
                continue;
            }
            agg.len = Math.Max(agg.len, geom.Length);
            agg.area = Math.Max(agg.area, geom.Area);
            agg.vol = Math.Max(agg.vol, geom.Volume);
            foreach (var kv in ReadUserParamsXData(e))
                if (!agg.paramPairs.ContainsKey(kv.Key)) agg.paramPairs[kv.Key] = kv.Value;
            groups[key] = agg;
        }
        tr.Commit();

        if (groups.Count == 0)
        {
            MessageBox.Show("所选图元缺少构件参数（编码|名称）。\n请先对清单行执行'构件赋值'写入参数, 或选择带 XData 的外来图元（跨文件复制）。",
                "构件定义", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
            .ExecuteInCommandContextAsync((_) =>
            {
                int created = 0, updated = 0;
                using (var tr2 = _db.TransactionManager.StartTransaction())
                {
                    var treeDict = DictionaryManager.GetOrCreateForWrite(tr2, _db, "CadQuantityTakeoffToolbox.BillOfQuantities");
                    ProjectParameterManager.EnsureParamsSettings(_db, tr2);   // 确保配置快照入库
                    foreach (var kv in groups)
                    {
                        var (code, name, conv, paramPairs, len, area, vol) = kv.Value;
                        // 按 Code+Name 查找已有节点
                        string existingWbs = null; NodeData existingNd = null;
                        foreach (DBDictionaryEntry entry in treeDict)
                        {
                            if (entry.Value.IsNull || !IsNodeKey(entry.Key)) continue;
                            var entryRecord = (Xrecord)tr2.GetObject(entry.Value, OpenMode.ForRead);
                            var nd0 = ParseXrecord(entryRecord, entry.Key);
                            if (nd0.Code == code && nd0.Name == name)
                            { existingWbs = entry.Key; existingNd = nd0; break; }
                        }
                        // A new node is placed at the next free top-level WBS, computed for each
                        // group while this transaction is open.
                        var nd = existingNd ?? new NodeData
                        {
                            Wbs = NextChildWbs(""),
                            Code = code, Name = name, Conv = conv,
                        };
                        // Parameter values from entities overwrite those already on an existing
                        // node, and geometry values are then written over matching columns.
                        foreach (var p in paramPairs) if (IsUserField(p.Key)) nd.Xtra[p.Key] = p.Value;
                        WriteGeometryParams(nd, len, area, vol);
                        if (existingNd == null)
                        {
                            var xrec = new Xrecord { Data = BuildNodeBuffer(nd, _cols) };
                            treeDict.SetAt(nd.Wbs, xrec);
                            tr2.AddNewlyCreatedDBObject(xrec, true);
                            created++;
                        }
                        else
                        {
                            var xrec = (Xrecord)tr2.GetObject(treeDict.GetAt(existingWbs), OpenMode.ForWrite);
                            xrec.Data = BuildNodeBuffer(nd, _cols);
                            updated++;
                        }
                    }
                    tr2.Commit();
                    Reload();
                    this.Invoke(() =>
                    {
                        MessageBox.Show($"构件定义完成: 新建 {created} 个节点, 更新 {updated} 个。\n几何参数已提取（长度/面积/体积, 如有对应参数列自动写入）。\n执行'一键汇总'回填数量。",
                            "构件定义", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    });
                }
                return System.Threading.Tasks.Task.CompletedTask;
            }, null);
    }

    /// <summary>将几何参数写入节点的几何型参数列(名称含"长度"/"面积"/"体积")。</summary>
    private void WriteGeometryParams(NodeData nd, double length, double area, double vol)
    {
        // Only non-system, non-deleted Number columns are used, matched by a keyword in the field
        // name. A field containing several keywords takes the first match in the order length,
        // area, volume, and non-positive values leave the field unchanged.
        foreach (var c in _cols)
        {
            if (c.IsSystem || c.Deleted || c.DataType != "Number") continue;
            if (c.Field.Contains("长度") && length > 0) nd.Xtra[c.Field] = length.ToString("0.###");
            else if (c.Field.Contains("面积") && area > 0) nd.Xtra[c.Field] = area.ToString("0.###");
            else if (c.Field.Contains("体积") && vol > 0) nd.Xtra[c.Field] = vol.ToString("0.###");
        }
    }

    /// <summary>
    /// Exports each node in _nodes order using a fresh measurement rather than the cached summary.
    /// It writes a header of non-deleted column names and saves the file as UTF-8 with a byte-order
    /// mark.
    /// </summary>
    private void ExportCsv()
    {
        using var dlg = new System.Windows.Forms.SaveFileDialog { Filter = "CSV 文件|*.csv", Title = "导出工程量清单", FileName = "工程量清单.csv" };
        if (dlg.ShowDialog() != DialogResult.OK) return;
        var (measured, _) = MeasureAllGroups();
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(string.Join(",", _cols.Where(c => !c.Deleted).Select(c => DataExchangeManager.EscapeCsv(c.Name))));
        CollectBillRows(_nodes, measured, sb);
        int totalRows = _nodes.Count;
        System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), System.Text.Encoding.UTF8);
        MessageBox.Show($"已导出 {totalRows} 行。\n文件: {dlg.FileName}", "导出完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Qty and Amount follow the same rules as FillRow, and every other column uses FieldValue;
    /// each cell is escaped. Hidden columns are exported too, because only deleted ones are
    /// skipped.
    /// </summary>
    private void CollectBillRows(List<NodeData> nodes, Dictionary<string, (double total, int cnt)> groups,
        System.Text.StringBuilder sb)
    {
        foreach (var nd in nodes)
        {
            double total = 0;
            if (groups.TryGetValue(nd.Code + "|" + nd.Name, out var entry)) total = entry.total;
            double price = double.TryParse(nd.Price, out var p) ? p : 0;
            var cells = new List<string>();
            foreach (var c in _cols)
            {
                if (c.Deleted) continue;
                var val = c.Field switch
                {
                    "Qty" => total > 0 ? total.ToString("0.###") : "",
                    "Amount" => (total > 0 && price > 0) ? (total * price).ToString("0.##") : "",
                    _ => FieldValue(nd, c.Field, _cols),
                };
                cells.Add(val);
            }
            sb.AppendLine(string.Join(",", cells.Select(DataExchangeManager.EscapeCsv)));
        }
    }
}
