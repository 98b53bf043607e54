using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace CadQuantityTakeoffToolbox.Features.General
{
    /// <summary>
    /// 清单参数管理与参数组件管理共用的 Database 级定义存储。
    /// </summary>
    ///
    /// <remarks>
    /// <para>BIM 参数管理显式创建自定义参数和参数组件。
    /// 条目 <c>"0_settings"</c> 保存列定义并继续承载 GUID、实例/类型分组、数据类型和描述；
    /// 独立参数组件使用 <see cref="ComponentDictKey"/>。</para>
    /// </remarks>
    public static class ProjectParameterManager
    {
        public const string ParamsDictKey = "CadQuantityTakeoffToolbox.Params";
        public const string ComponentDictKey = "CadQuantityTakeoffToolbox.ComponentLibrary";
        public const string TreeDictKey = "CadQuantityTakeoffToolbox.BillOfQuantities";
        public const string SettingsKey = "0_settings";
        public const string LegacySettingsKey = "_settings";  // 旧的无序键, 渐进废弃
        // 系统参数固定顺序(客户需求不可移动): Wbs→Code→Name→Feature→Unit→Conv→Qty→Price→Amount
        public static readonly string[] SysFieldOrder =
            { "Wbs", "Code", "Name", "Feature", "Unit", "Conv", "Qty", "Price", "Amount" };

        // 数据类型下拉显示：通用类型「文本/整数/数值」，类型专属类型另列
        public static readonly Dictionary<string, string> DataTypeDisplayToValue = new Dictionary<string, string>
        {
            { "文本", "Text" }, { "整数", "Integer" }, { "数值", "Number" }
        };
        public static readonly Dictionary<string, string> DataTypeValueToDisplay =
            DataTypeDisplayToValue.ToDictionary(kv => kv.Value, kv => kv.Key);

        public static List<ColumnDef> DefaultColumns()
        {
            return new List<ColumnDef>
            {
                // 系统参数(客户固定顺序: WBS→编码→名称→特征→单位→转换系数→工程量→综合单价→合价, 不可移动)
                // 类型/实例遵循 Revit: 系统参数恒类型参数(Nature=0); 不可改 DataType
                new ColumnDef { Name="WBS编码", Field="Wbs",    IsSystem=true, Visible=true, Deleted=false, Guid=NewGuid(), DataType="Text", Nature=0, Group="系统参数", Width=130 },
                new ColumnDef { Name="项目编码", Field="Code",   IsSystem=true, Visible=true, Deleted=false, Guid=NewGuid(), DataType="Text", Nature=0, Group="系统参数", Width=100 },
                new ColumnDef { Name="项目名称", Field="Name",   IsSystem=true, Visible=true, Deleted=false, Guid=NewGuid(), DataType="Text", Nature=0, Group="系统参数", Width=130 },
                new ColumnDef { Name="项目特征", Field="Feature", IsSystem=true, Visible=true, Deleted=false, Guid=NewGuid(), DataType="Text", Nature=0, Group="系统参数", Width=100 },
                new ColumnDef { Name="单位",     Field="Unit",    IsSystem=true, Visible=true, Deleted=false, Guid=NewGuid(), DataType="Text", Nature=0, Group="系统参数", Width=70 },
                new ColumnDef { Name="转换系数", Field="Conv",    IsSystem=true, Visible=true, Deleted=false, Guid=NewGuid(), DataType="Text", Nature=0, Group="系统参数", Width=90 },
                new ColumnDef { Name="工程数量", Field="Qty",     IsSystem=true, Visible=true, Deleted=false, Guid=NewGuid(), DataType="Number", Nature=0, Group="系统参数", Width=90 },
                new ColumnDef { Name="综合单价", Field="Price",   IsSystem=true, Visible=true, Deleted=false, Guid=NewGuid(), DataType="Number", Nature=0, Group="系统参数", Width=80 },
                new ColumnDef { Name="合价",     Field="Amount",  IsSystem=true, Visible=true, Deleted=false, Guid=NewGuid(), DataType="Number", Nature=0, Group="系统参数", Width=90 },
                new ColumnDef { Name="是否计量", Field="IsMeasured", IsSystem=true, Visible=true, Deleted=false, Guid=NewGuid(), DataType="Text", Nature=2, Group="系统参数", Width=70 },
            };
        }

        /// <summary>生成新的参数 GUID。</summary>
        public static string NewGuid() => System.Guid.NewGuid().ToString("D");

        /// <summary>从 Database 读取列定义；使用独立事务。</summary>
        public static List<ColumnDef> LoadColumns(Database database)
        {
            var fallback = DefaultColumns();
            if (database == null) return fallback;
            try
            {
                using (var tr = database.TransactionManager.StartTransaction())
                {
                    var dict = DictionaryManager.TryOpenForWrite(tr, database, ParamsDictKey);
                    if (dict == null || !dict.Contains(SettingsKey))
                    {
                        var oldTreeDict = DictionaryManager.TryOpenForWrite(tr, database, TreeDictKey);
                        if (oldTreeDict != null && oldTreeDict.Contains(SettingsKey))
                        {
                            dict = DictionaryManager.GetOrCreateForWrite(tr, database, ParamsDictKey);
                            var old = (Xrecord)tr.GetObject(oldTreeDict.GetAt(SettingsKey), OpenMode.ForRead);
                            var copy = new Xrecord { Data = old.Data };
                            tr.AddNewlyCreatedDBObject(copy, true);
                            dict.SetAt(SettingsKey, copy);
                            oldTreeDict.Remove(SettingsKey);
                            if (oldTreeDict.Contains(LegacySettingsKey)) oldTreeDict.Remove(LegacySettingsKey);
                        }
                    }
                    if (dict == null || !dict.Contains(SettingsKey)) { tr.Commit(); return fallback; }
                    // 清理旧键(若存在): 只读 settings, 移除 _settings
                    if (dict.Contains(LegacySettingsKey))
                        dict.Remove(LegacySettingsKey);
                    var settingsXr = (Xrecord)tr.GetObject(dict.GetAt(SettingsKey), OpenMode.ForRead);
                    var vals = settingsXr.Data?.Cast<TypedValue>().ToList() ?? new List<TypedValue>();
                    tr.Commit();
                    // 检测版本: 首项为 __ver 标记时, 次项为版本号
                    // v3 增加参数分组和公式两个持久化字段。
                    int recLen = 6, idx = 0;  // 无版本标记: 6 个字段
                    if (vals.Count >= 2 && vals[0].TypeCode == 1000
                        && (vals[0].Value?.ToString() == "__ver") )
                    {
                        int ver = vals[1].TypeCode == 1070 ? Convert.ToInt32(vals[1].Value) : 1;
                        recLen = ver >= 3 ? 11 : 9;
                        idx = 2;  // 跳过版本标记
                    }
                    // 按存储顺序解析; 旧系统字段无字段标识时, 只在
                    // 系统槽位内按客户固定顺序归一化。
                    int sysIdx = 0;
                    var cols = new List<ColumnDef>();
                    for (int i = idx; i + recLen - 1 < vals.Count; i += recLen)
                    {
                        var nm = vals[i].Value?.ToString() ?? "";
                        var sys = vals[i+1].TypeCode == 1070 && Convert.ToInt32(vals[i+1].Value) == 1;
                        var vis = vals[i+2].TypeCode == 1070 && Convert.ToInt32(vals[i+2].Value) == 1;
                        var del = vals[i+3].TypeCode == 1070 && Convert.ToInt32(vals[i+3].Value) == 1;
                        var fld = vals[i+4].Value?.ToString() ?? "";
                        var guid = vals[i+5].Value?.ToString() ?? "";
                        string dt = "Text";
                        int nat = !sys ? 1 : 0; // 默认: 用户=类型参数(1), 系统=类型(0, 不可改)
                        string desc = "";
                        string grp = "", formula = "";
                        if (recLen >= 9)
                        {
                            dt = vals[i+6].Value?.ToString() ?? "Text";
                            nat = vals[i+7].TypeCode == 1070 ? Convert.ToInt32(vals[i+7].Value) : (!sys ? 1 : 0);
                            desc = vals[i+8].Value?.ToString() ?? "";
                        }
                        if (recLen >= 11)
                        {
                            grp = vals[i+9].Value?.ToString() ?? "";
                            formula = vals[i+10].Value?.ToString() ?? "";
                        }
                        if (string.IsNullOrEmpty(grp))
                            grp = sys ? "系统参数" : (nat == 2 ? "实例参数" : "类型参数");
                        if (string.IsNullOrEmpty(fld))
                            fld = sys ? (sysIdx < SysFieldOrder.Length ? SysFieldOrder[sysIdx] : "Name")
                                      : nm;  // 用户参数: 默认按名称作字段
                        if (sys) sysIdx++;
                        cols.Add(new ColumnDef
                        {
                            Name = nm, Field = fld, IsSystem = sys,
                            Visible = vis, Deleted = del, Guid = guid,
                            DataType = dt, Nature = nat, Description = desc,
                            Group = grp, Formula = formula,
                            // 宽度沿用 DefaultColumns 同字段定义, 缺省 100
                            Width = (fallback.FirstOrDefault(t => t.Field == fld) ?.Width) ?? 100,
                        });
                    }
                    return cols.Count > 0 ? cols : fallback;
                }
            }
            catch { return fallback; }
        }

        /// <summary>写入列定义（独立事务）。</summary>
        public static void SaveColumns(Database database, List<ColumnDef> cols)
        {
            if (database == null) return;
            using (var tr = database.TransactionManager.StartTransaction())
            {
                var dict = DictionaryManager.GetOrCreateForWrite(tr, database, ParamsDictKey);
                if (dict.Contains(LegacySettingsKey)) dict.Remove(LegacySettingsKey);
                Xrecord xr;
                if (dict.Contains(SettingsKey))
                    xr = (Xrecord)tr.GetObject(dict.GetAt(SettingsKey), OpenMode.ForWrite);
                else
                {
                    xr = new Xrecord();
                    tr.AddNewlyCreatedDBObject(xr, true);
                    dict.SetAt(SettingsKey, xr);
                }
                xr.Data = BuildSettingsBuffer(cols);
                tr.Commit();
            }
        }

        public static void EnsureParamsSettings(Database database, Transaction tr)
        {
            if (database == null) return;
            var dict = DictionaryManager.GetOrCreateForWrite(tr, database, ParamsDictKey);
            if (dict.Contains(SettingsKey)) return;
            if (dict.Contains(LegacySettingsKey)) dict.Remove(LegacySettingsKey);
            var xr = new Xrecord { Data = BuildSettingsBuffer(DefaultColumns()) };
            tr.AddNewlyCreatedDBObject(xr, true);
            dict.SetAt(SettingsKey, xr);
        }

        public static ResultBuffer BuildSettingsBuffer(List<ColumnDef> cols)
        {
            var tvs = new List<TypedValue>();
            tvs.Add(new TypedValue(1000, "__ver"));
            tvs.Add(new TypedValue(1070, 3)); // 版本标记: 3 = 新 11 字段格式
            foreach (var ci in cols)
            {
                tvs.Add(new TypedValue(1000, ci.Name ?? ""));
                tvs.Add(new TypedValue(1070, ci.IsSystem ? 1 : 0));
                tvs.Add(new TypedValue(1070, ci.Visible ? 1 : 0));
                tvs.Add(new TypedValue(1070, ci.Deleted ? 1 : 0));
                tvs.Add(new TypedValue(1000, ci.Field ?? ""));
                tvs.Add(new TypedValue(1000, string.IsNullOrEmpty(ci.Guid) ? NewGuid() : ci.Guid));
                tvs.Add(new TypedValue(1000, string.IsNullOrEmpty(ci.DataType) ? "Text" : ci.DataType));
                tvs.Add(new TypedValue(1070, ci.Nature));
                tvs.Add(new TypedValue(1000, ci.Description ?? ""));
                tvs.Add(new TypedValue(1000, string.IsNullOrEmpty(ci.Group)
                    ? (ci.Nature == 2 ? "实例参数" : ci.IsSystem ? "系统参数" : "类型参数") : ci.Group));
                tvs.Add(new TypedValue(1000, ci.Formula ?? ""));
            }
            return new ResultBuffer(tvs.ToArray());
        }

        /// <summary>
        /// 清理已删除字段在所有树节点中的遗留数据, 并按改名重写字段名。
        /// deletedFields 为待永久清除的字段名; renames 为 (旧字段, 新字段) 对。
        /// </summary>
        public static void PurgeDeletedFields(Database database, List<string> deletedFields,
            List<(string oldField, string newField)> renames)
        {
            if (database == null) return;
            if (deletedFields == null || deletedFields.Count == 0)
                if (renames == null || renames.Count == 0) return;

            using (var tr = database.TransactionManager.StartTransaction())
            {
                var dict = DictionaryManager.TryOpenForWrite(tr, database, TreeDictKey);
                if (dict == null) { tr.Commit(); return; }
                foreach (DBDictionaryEntry de in dict)
                {
                    if (de.Value.IsNull) continue;
                    if (de.Key == SettingsKey) continue;  // 跳过参数设置条目
                    if (de.Key == LegacySettingsKey) continue;  // 跳过参数设置条目
                    var xr = (Xrecord)tr.GetObject(de.Value, OpenMode.ForWrite);
                    var pairs = DictionaryManager.ReadPairs(xr);
                    var newPairs = new List<(string, string)>();
                    bool changed = false;
                    foreach (var (field, val) in pairs)
                    {
                        var f = field;
                        if (deletedFields != null && deletedFields.Contains(field))
                        { changed = true; continue; }  // 跳过已删除
                        // 处理改名
                        if (renames != null)
                        {
                            foreach (var (oldF, newF) in renames)
                                if (field == oldF) { f = newF; changed = true; break; }
                        }
                        newPairs.Add((f, val));
                    }
                    if (changed)
                    {
                        var tvs = new List<TypedValue>();
                        foreach (var (f, v) in newPairs)
                            DictionaryManager.AppendPair(tvs, f, v);
                        xr.Data = new ResultBuffer(tvs.ToArray());
                    }
                }
                tr.Commit();
            }
        }

        /// <summary>打开 BIM 参数管理对话框。</summary>
        public static void EditSettings()
        {
            var db = AcadApp.DocumentManager.MdiActiveDocument?.Database;
            if (db == null) return;
            var cols = LoadColumns(db);
            DataGridView grid = null;
            var pendingDeleteFields = new List<string>(); // 待清除的已删除字段名
            using (var dlg = new Form { Text="BIM参数管理", StartPosition=FormStartPosition.CenterScreen,
                FormBorderStyle=FormBorderStyle.FixedDialog, MaximizeBox=false, MinimizeBox=false })
            {
                var metrics = CadQuantityTakeoffToolbox.DialogStyle.Prepare(dlg);
                dlg.ClientSize = new System.Drawing.Size(metrics.Dp(760), metrics.Dp(480));
                dlg.MinimumSize = new System.Drawing.Size(metrics.Dp(760), metrics.Dp(480));

                // 表格
                grid = CadQuantityTakeoffToolbox.DialogStyle.CreateGrid();
                grid.Dock = DockStyle.Fill;
                grid.Columns.Add("No", "序号");
                grid.Columns.Add("Name", "参数名");
                var cbGroup = new DataGridViewComboBoxColumn { Name="Group", HeaderText="参数分组" };
                cbGroup.Items.AddRange(new object[] { "系统参数", "用户参数" });
                grid.Columns.Add(cbGroup);
                var cbNature = new DataGridViewComboBoxColumn { Name="Type", HeaderText="参数类型" };
                cbNature.Items.AddRange(new object[] { "类型参数", "实例参数" });
                grid.Columns.Add(cbNature);
                var cbDataType = new DataGridViewComboBoxColumn { Name="DataType", HeaderText="数据类型" };
                cbDataType.Items.AddRange(new object[] { "文本", "整数", "数值" });
                grid.Columns.Add(cbDataType);
                grid.Columns.Add(new DataGridViewCheckBoxColumn { Name="Enable", HeaderText="启用" });
                grid.Columns.Add(new DataGridViewCheckBoxColumn { Name="Hide", HeaderText="隐藏" });
                // 描述以单元格 Tooltip 显示
                grid.CellToolTipTextNeeded += (s, e) =>
                {
                    if (e.RowIndex < 0 || e.RowIndex >= cols.Count) return;
                    var desc = cols[e.RowIndex].Description;
                    if (!string.IsNullOrEmpty(desc)) e.ToolTipText = "描述: " + desc;
                };

                void AddRow(int index, ColumnDef column)
                {
                    var nat = column.IsSystem ? "系统参数" : "用户参数";
                    var typ = column.Nature == 2 ? "实例参数" : "类型参数";
                    var dt0 = string.IsNullOrEmpty(column.DataType) ? "Text" : column.DataType;
                    var dtd = DataTypeValueToDisplay.TryGetValue(dt0, out var d0) ? d0 : dt0;
                    // 类型专属类型(Length/Area/Volume/YesNo 等)另列入下拉, 单元格值须在下拉项中
                    if (!cbDataType.Items.Contains(dtd)) cbDataType.Items.Add(dtd);
                    int r = grid.Rows.Add(index + 1, column.Name, nat, typ, dtd, !column.Deleted,
                        !column.Visible && !column.Deleted);
                    // 只读/可编辑按行设置
                    grid.Rows[r].Cells["No"].ReadOnly = true;
                    grid.Rows[r].Cells["Name"].ReadOnly = column.IsSystem;
                    grid.Rows[r].Cells["Group"].ReadOnly = true;
                    grid.Rows[r].Cells["Type"].ReadOnly = column.IsSystem;
                    grid.Rows[r].Cells["DataType"].ReadOnly = column.IsSystem;
                    if (column.IsSystem) grid.Rows[r].Cells["Enable"].ReadOnly = true;
                }

                void RefreshGrid()
                {
                    grid.Rows.Clear();
                    for (int i = 0; i < cols.Count; i++) AddRow(i, cols[i]);
                    // 按对话框宽度分配列宽
                    CadQuantityTakeoffToolbox.DialogStyle.DistributeColumnWidths(grid, dlg.ClientSize.Width, true);
                }

                // 重建表格前把表格中的编辑(名称/类型/数据类型/启用/隐藏)写回 cols, 以免丢失
                void KeepEdits()
                {
                    for (int i = 0; i < cols.Count; i++)
                    {
                        var cells = grid.Rows[i].Cells;
                        var nm = (cells["Name"].Value ?? "").ToString().Trim();
                        if (nm.Length > 0) cols[i].Name = nm;
                        if (!cols[i].IsSystem) cols[i].Nature = (cells["Type"].Value ?? "").ToString().Contains("实例") ? 2 : 1;
                        var dtd = (cells["DataType"].Value ?? "").ToString();
                        if (dtd.Length > 0) cols[i].DataType = DataTypeDisplayToValue.TryGetValue(dtd, out var dv) ? dv : dtd;
                        bool en = (bool)cells["Enable"].Value, hd = (bool)cells["Hide"].Value;
                        cols[i].Visible = en && !hd;
                        cols[i].Deleted = !en;
                    }
                }

                RefreshGrid();
                dlg.Controls.Add(grid);

                // 底部按钮区
                var bottom = new Panel { Dock = DockStyle.Bottom, Height = 92 };
                dlg.Controls.Add(bottom);

                // 按钮（第一行：新增类型/新增实例/删除/上移/下移，第二行：保存/取消）
                var btnNewType = CadQuantityTakeoffToolbox.DialogStyle.CreateButton("新增类型参数");
                var btnNewInstance = CadQuantityTakeoffToolbox.DialogStyle.CreateButton("新增实例参数");
                var btnDel = CadQuantityTakeoffToolbox.DialogStyle.CreateButton("删除用户参数");
                var btnUp = CadQuantityTakeoffToolbox.DialogStyle.CreateButton("用户参数上移");
                var btnDown = CadQuantityTakeoffToolbox.DialogStyle.CreateButton("用户参数下移");
                var ok = CadQuantityTakeoffToolbox.DialogStyle.CreateButton("保存");
                ok.DialogResult = DialogResult.OK;
                var cancel = CadQuantityTakeoffToolbox.DialogStyle.CreateButton("取消");
                cancel.DialogResult = DialogResult.Cancel;
                bottom.Controls.AddRange(new Control[] { btnNewType, btnNewInstance, btnDel, btnUp, btnDown, ok, cancel });

                // 按钮居中(随 bottom 宽度自适应)
                Action placeButtons = () =>
                {
                    int W = bottom.ClientSize.Width > 0 ? bottom.ClientSize.Width : dlg.ClientSize.Width;
                    CadQuantityTakeoffToolbox.DialogStyle.LayoutCentered(W, 6, new Control[] { btnNewType, btnNewInstance, btnDel, btnUp, btnDown }, 18);
                    CadQuantityTakeoffToolbox.DialogStyle.LayoutCentered(W, 50, new Control[] { ok, cancel }, 18);
                };
                placeButtons();
                bottom.Resize += (s, e) => placeButtons();
                dlg.ClientSizeChanged += (s, e) => placeButtons();
                // 调整窗口尺寸结束后重算列宽
                dlg.ResizeEnd += (s, e) => CadQuantityTakeoffToolbox.DialogStyle.DistributeColumnWidths(grid, 0, false);

                dlg.AcceptButton = ok;

                // 新增参数公共流程: 类型(1)/实例(2)
                void AddNewParam(int nature, string title)
                {
                    KeepEdits();
                    var input = PromptNewParam(title);
                    if (input == null) return;
                    var nm = input.Value.nm;
                    var dtDisplay = input.Value.dataType;
                    var dtDesc = DataTypeDisplayToValue.TryGetValue(dtDisplay, out var dd) ? dd : dtDisplay;
                    var descVal = input.Value.desc;
                    // 参数名唯一：与现有字段重名则拒绝（含系统与用户）
                    if (cols.Any(c => c.Field == nm || c.Name == nm))
                    {
                        MessageBox.Show("参数名「" + nm + "」已存在。", "BIM参数管理", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    cols.Add(new ColumnDef { Name=nm, Field=nm, IsSystem=false, Visible=true,
                        Deleted=false, Guid=NewGuid(), DataType=dtDesc,
                        Nature = nature,  // 1=类型参数, 2=实例参数
                        Description=descVal, Group="用户参数", Width=100 });
                    RefreshGrid();
                    // 选中新行并进入编辑
                    grid.Rows[grid.Rows.Count - 1].Selected = true;
                    grid.CurrentCell = grid.Rows[grid.Rows.Count - 1].Cells["Name"];
                    grid.BeginEdit(true);
                }

                btnNewType.Click += (s, e) => AddNewParam(1, "");
                btnNewInstance.Click += (s, e) => AddNewParam(2, "");

                // 删除
                btnDel.Click += (s, e) =>
                {
                    if (grid.CurrentRow == null) { MessageBox.Show("请先选中一行。", "BIM参数管理", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                    var row = grid.CurrentRow.Index;
                    if (row < 0 || row >= cols.Count) return;
                    if (cols[row].IsSystem) { MessageBox.Show("系统参数不可删除。", "BIM参数管理", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    KeepEdits();
                    pendingDeleteFields.Add(cols[row].Field);
                    cols.RemoveAt(row);
                    RefreshGrid();
                };
                btnUp.Click += (s, e) => { KeepEdits(); MoveUserParam(cols, grid, -1); };
                btnDown.Click += (s, e) => { KeepEdits(); MoveUserParam(cols, grid, 1); };
                dlg.Shown += (s, e) => CadQuantityTakeoffToolbox.DialogStyle.DistributeColumnWidths(grid, 0, false);

            show:  // 参数名重复时回到此处, 对话框带着编辑重新打开
                if (AcadApp.ShowModalDialog(dlg) != DialogResult.OK) return;

                // 收集结果
                var newCols = new List<ColumnDef>();
                // 变更检测: 统计改名 (旧字段名 → 新字段名)
                var renames = new List<(string oldField, string newField)>();
                var seenNames = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 0; i < cols.Count; i++)
                {
                    var en = (bool)grid.Rows[i].Cells["Enable"].Value;
                    var hd = (bool)grid.Rows[i].Cells["Hide"].Value;
                    var nm = (grid.Rows[i].Cells["Name"].Value ?? cols[i].Name).ToString().Trim();
                    if (nm.Length == 0) nm = cols[i].Name;
                    // 参数名唯一校验
                    if (!seenNames.Add(nm))
                    {
                        MessageBox.Show("参数名「" + nm + "」重复, 请改名后重新保存。", "BIM参数管理", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        goto show;
                    }
                    var typ = (grid.Rows[i].Cells["Type"].Value ?? "类型参数").ToString();
                    int nat = cols[i].IsSystem ? cols[i].Nature : (typ.Contains("实例") ? 2 : 1);
                    // 数据类型列: 显示值反查存储值(缺失→文本)
                    var dtd = (grid.Rows[i].Cells["DataType"].Value ?? "文本").ToString();
                    if (string.IsNullOrEmpty(dtd)) dtd = "文本";
                    var dt = DataTypeDisplayToValue.TryGetValue(dtd, out var dd) ? dd : dtd;
                    var grp = cols[i].IsSystem
                        ? (cols[i].Group.Length > 0 ? cols[i].Group : "系统参数")
                        : (cols[i].Group.Length > 0 ? cols[i].Group : "用户参数");
                    var c = new ColumnDef { Name = nm, Field = cols[i].Field, IsSystem = cols[i].IsSystem,
                        Visible = en && !hd, Deleted = !en, Guid = cols[i].Guid,
                        DataType = dt, Nature = nat, Description = cols[i].Description,
                        Group = grp, Formula = cols[i].Formula,
                        Width = cols[i].Width };
                    // 用户参数改名: 字段名随名称同步(Field = 新名), 成对记录改名以便清单数据迁移
                    if (!c.IsSystem && c.Field != nm) { renames.Add((c.Field, nm)); c.Field = nm; }
                    newCols.Add(c);
                }

                // 先保存列定义
                AcadApp.DocumentManager.ExecuteInCommandContextAsync(async _ =>
                {
                    try
                    {
                        SaveColumns(db, newCols);
                        // 清理已删除字段及改名残留的树节点数据
                        PurgeDeletedFields(db, pendingDeleteFields, renames);
                        // 刷新清单面板列头以与字段定义同步
                        QuantityTreePanel.RefreshColumns();
                    }
                    catch (Exception ex) { MessageBox.Show("保存失败: " + ex.Message, "BIM参数管理", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                    await System.Threading.Tasks.Task.CompletedTask;
                }, null);

                MessageBox.Show("清单参数已保存。\n"
                    + "启用不勾选 = 该参数不显示不导出（定义保留, 可重新启用）;\n"
                    + "隐藏 = 面板不显示, 数据仍在, 导出仍含。\n"
                    + "系统参数不可删除, 位置固定。\n"
                    + "删除用户参数 = 该参数所有节点数据一并清理, 不可恢复。\n"
                    + "用户参数改名 = 自动重写全部节点数据（单事务, 安全）,"
                    + " 已赋值的图元需重新赋值刷新。",
                    "BIM参数管理", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        // 弹窗输入新参数，返回 (名称, 数据类型显示值, 描述) 或 null（取消）
        static (string nm, string dataType, string desc)? PromptNewParam(string title)
        {
            var fields = new[] {
                CadQuantityTakeoffToolbox.Modeling3D.ParamField.Text("name", "参数名", string.Empty),
                CadQuantityTakeoffToolbox.Modeling3D.ParamField.ReadOnly("group", "分组", "用户参数"),
                CadQuantityTakeoffToolbox.Modeling3D.ParamField.Choice("dataType", "数据类型", "文本", new[] { "文本", "数值" }),
                CadQuantityTakeoffToolbox.Modeling3D.ParamField.Text("description", "描述", string.Empty),
            };
            var options = new CadQuantityTakeoffToolbox.FormDialogOptions
            {
                Hint = "文本写 1000 组码、数值写 1040 组码；新建参数分组恒为「用户参数」。",
                MinWidthEm=26f,
            };
            using (var dialog = new CadQuantityTakeoffToolbox.FormDialog(title, fields, null, options))
            {
                dialog.Validate = d =>
                {
                    if (d.Values.TryGetValue("name", out var value) && !string.IsNullOrWhiteSpace(value))
                        return true;
                    MessageBox.Show("参数名不能为空。", "BIM参数管理", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                };
                if (dialog.ShowDialog() != DialogResult.OK) return null;
                var nm = (dialog.Values.TryGetValue("name", out var name) ? name : string.Empty).Trim();
                if (nm.Length == 0) return null;
                var dtDisplay = dialog.Values.TryGetValue("dataType", out var data) ? data : "文本";
                var descVal = dialog.Values.TryGetValue("description", out var desc) ? desc.Trim() : string.Empty;
                return (nm, dtDisplay, descVal);
            }
        }

        // 用户参数上下移: 仅在用户参数段内交换（系统参数位置固定）,下一次保存生效
        static void MoveUserParam(List<ColumnDef> cols, DataGridView grid, int delta)
        {
            if (grid.CurrentRow == null) return;
            int i = grid.CurrentRow.Index;
            if (i < 0 || i >= cols.Count) return;
            if (cols[i].IsSystem) { MessageBox.Show("系统参数位置固定, 请选择用户参数。", "BIM参数管理", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            int j = i + delta;
            while (j >= 0 && j < cols.Count && cols[j].IsSystem) j += delta;
            if (j < 0 || j >= cols.Count) { MessageBox.Show(delta < 0 ? "已是第一个用户参数。" : "已是最后一个用户参数。", "BIM参数管理", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            (cols[i], cols[j]) = (cols[j], cols[i]);
            // 重建表格
            grid.Rows.Clear();
            for (int k = 0; k < cols.Count; k++)
            {
                var cc = cols[k];
                var nat = cc.IsSystem ? "系统参数" : "用户参数";
                var typ = cc.Nature == 2 ? "实例参数" : "类型参数";
                var dt0 = string.IsNullOrEmpty(cc.DataType) ? "Text" : cc.DataType;
                var dtd = DataTypeValueToDisplay.TryGetValue(dt0, out var d0) ? d0 : dt0;
                int r = grid.Rows.Add(k + 1, cc.Name, nat, typ, dtd, !cc.Deleted, !cc.Visible && !cc.Deleted);
                grid.Rows[r].Cells["No"].ReadOnly = true;
                grid.Rows[r].Cells["Name"].ReadOnly = cc.IsSystem;
                grid.Rows[r].Cells["Group"].ReadOnly = true;
                grid.Rows[r].Cells["Type"].ReadOnly = cc.IsSystem;
                grid.Rows[r].Cells["DataType"].ReadOnly = cc.IsSystem;
                if (cc.IsSystem) grid.Rows[r].Cells["Enable"].ReadOnly = true;
            }
            grid.Rows[j].Selected = true; grid.CurrentCell = grid.Rows[j].Cells["No"];
            // 重新分配列宽
            CadQuantityTakeoffToolbox.DialogStyle.DistributeColumnWidths(grid, 0, true);
        }

        // ============ 参数组件库（与参数并列） ============

        public class ComponentData
        {
            public string Name;
            public Dictionary<string, string> Values = new Dictionary<string, string>();
            public string Get(string field) => Values.TryGetValue(field, out var v) ? v : "";
        }
        public static List<ComponentData> LoadComponents(Database database)
        {
            var result = new List<ComponentData>();
            if (database == null) return result;
            try
            {
                using (var tr = database.TransactionManager.StartTransaction())
                {
                    var dict = DictionaryManager.TryOpenForRead(tr, database, ComponentDictKey);
                    if (dict != null)
                    {
                        foreach (DBDictionaryEntry de in dict)
                        {
                            if (de.Value.IsNull) continue;
                            var xr = (Xrecord)tr.GetObject(de.Value, OpenMode.ForRead);
                            var comp = new ComponentData { Name = de.Key };
                            foreach (var (field, val) in DictionaryManager.ReadPairs(xr))
                                comp.Values[field] = val;
                            result.Add(comp);
                        }
                    }
                    tr.Commit();
                }
            }
            catch { }
            return result;
        }
        /// <summary>按名称查找已保存组件（找不到返回 null）。</summary>
        public static ComponentData FindComponent(Database database, string name)
        {
            if (database == null || string.IsNullOrEmpty(name)) return null;
            try
            {
                using (var tr = database.TransactionManager.StartTransaction())
                {
                    var dict = DictionaryManager.TryOpenForRead(tr, database, ComponentDictKey);
                    if (dict != null && dict.Contains(name))
                    {
                        var xr = (Xrecord)tr.GetObject(dict.GetAt(name), OpenMode.ForRead);
                        var comp = new ComponentData { Name = name };
                        foreach (var (field, val) in DictionaryManager.ReadPairs(xr))
                            comp.Values[field] = val;
                        tr.Commit();
                        return comp;
                    }
                    tr.Commit();
                }
            }
            catch { }
            return null;
        }
        public static void SaveComponent(Database database, ComponentData component)
        {
            if (database == null || component == null || string.IsNullOrEmpty(component.Name)) return;
            var cols = LoadColumns(database);
            using (var tr = database.TransactionManager.StartTransaction())
            {
                SaveComponent(database, tr, component, cols);
                tr.Commit();
            }
        }
        public static void SaveComponent(Database database, Transaction tr,
            ComponentData component, List<ColumnDef> cols)
        {
            if (database == null || tr == null || component == null || string.IsNullOrEmpty(component.Name)) return;
            {
                var dict = DictionaryManager.GetOrCreateForWrite(tr, database, ComponentDictKey);
                var tvs = new List<TypedValue>();
                string T(string field) {
                    string dt = "Text";
                    foreach (var c in cols) if (c.Field == field) { dt = c.DataType; break; }
                    return dt;
                }
                void Put(string field, string fieldValue)
                {
                    if (string.IsNullOrEmpty(fieldValue)) return;
                    DictionaryManager.AppendPair(tvs, field, fieldValue, T(field));
                }
                Put("Feature", component.Get("Feature"));
                Put("Unit", component.Get("Unit"));
                Put("Price", component.Get("Price"));
                Put("Conv", component.Get("Conv"));
                Put("Params", component.Get("Params"));
                foreach (var de in component.Values)
                {
                    if (de.Key == "Feature" || de.Key == "Unit" || de.Key == "Price" ||
                        de.Key == "Conv" || de.Key == "Params") continue;
                    Put(de.Key, de.Value);
                }
                var Xr = new Xrecord { Data = new ResultBuffer(tvs.ToArray()) };
                dict.SetAt(component.Name, Xr);
                tr.AddNewlyCreatedDBObject(Xr, true);
            }
        }
        public static void DeleteComponent(Database database, string name)
        {
            if (database == null || string.IsNullOrEmpty(name)) return;
            using (var tr = database.TransactionManager.StartTransaction())
            {
                var dict = DictionaryManager.TryOpenForWrite(tr, database, ComponentDictKey);
                if (dict != null)
                {
                    if (dict.Contains(name))
                        dict.Remove(name);
                    if (dict.Count == 0)
                        DictionaryManager.Remove(tr, database, ComponentDictKey);
                }
                tr.Commit();
            }
        }

        // ================= 共享参数导出/导入（Revit 兼容）=================
        // 与 Revit 共享参数文件同格式（*META、*GROUP、*PARAM 分段, 制表符分隔），便于与 Revit 互传。

        /// <summary>字符串 DataType → Revit 共享参数 DATATYPE 码。</summary>
        static string ToRevitDataType(string dt)
        {
            switch ((dt ?? "").Trim().ToUpperInvariant())
            {
                case "NUMBER": return "NUMBER";
                case "LENGTH":  return "LENGTH";
                case "AREA":    return "AREA";
                case "VOLUME":  return "VOLUME";
                case "YESNO":   return "YESNO";
                case "INTEGER": return "INTEGER";
                default:        return "TEXT";
            }
        }

        /// <summary>Revit 共享参数 DATATYPE 码 → 字符串 DataType。</summary>
        static string FromRevitDataType(string dt)
        {
            switch ((dt ?? "").Trim().ToUpperInvariant())
            {
                case "NUMBER": return "Number";
                case "INTEGER": return "Number";
                case "LENGTH": return "Length";
                case "AREA": return "Area";
                case "VOLUME": return "Volume";
                case "YESNO":   return "YesNo";
                default: return "Text";
            }
        }

        /// <summary>导出用户参数为 Revit 共享参数文本（UTF-16, 与 Revit 同编码）。</summary>
        public static void ExportSharedParams()
        {
            var db = AcadApp.DocumentManager.MdiActiveDocument?.Database;
            if (db == null) return;
            var cols = LoadColumns(db).Where(c => !c.IsSystem && !c.Deleted).ToList();
            using (var dlg = new SaveFileDialog { Filter = "共享参数文件|*.txt", Title = "导出共享参数（Revit 兼容）",
                FileName = "CADQTO共享参数.txt" })
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("# This is a Revit shared parameter file.");
                sb.AppendLine("# Do not edit manually.");
                sb.AppendLine("*META\tVERSION\tMINVERSION");
                sb.AppendLine("META\t2\t1");
                sb.AppendLine("*GROUP\tID\tNAME");
                sb.AppendLine("GROUP\t1\t类型参数");
                sb.AppendLine("GROUP\t2\t实例参数");
                sb.AppendLine("*PARAM\tGUID\tNAME\tDATATYPE\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE");
                int count = 0;
                foreach (var c in cols)
                {
                    var guid = string.IsNullOrEmpty(c.Guid) ? NewGuid() : c.Guid;
                    var nat = c.Nature == 2 ? 2 : 1;
                    sb.Append($"PARAM\t{guid}\t{c.Name}\t{ToRevitDataType(c.DataType)}\t{nat}\t1\t{c.Description ?? ""}\t1\r\n");
                    count++;
                }
                System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), System.Text.Encoding.Unicode);
                MessageBox.Show($"已导出 {count} 个用户参数（Revit 兼容格式, UTF-16）。\n文件: {dlg.FileName}\nRevit 中: 管理 → 共享参数 → 浏览 选择此文件即可读取。", "共享参数", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>从 Revit 共享参数文本导入参数（同名或同 GUID 即跳过）。</summary>
        public static void ImportSharedParams()
        {
            var db = AcadApp.DocumentManager.MdiActiveDocument?.Database;
            if (db == null) return;
            using (var dlg = new OpenFileDialog { Filter = "共享参数文件|*.txt;*.csv", Title = "导入共享参数（支持 Revit 导出文件）", Multiselect = false })
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                var cols = LoadColumns(db);
                int added = 0, skipped = 0;
                try
                {
                    var groups = new Dictionary<int, string>(); // GROUP ID → NAME
                    using (var reader = new System.IO.StreamReader(dlg.FileName, System.Text.Encoding.UTF8, true))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            var raw = line.Trim();
                            if (raw.Length == 0 || raw.StartsWith("#")) continue;
                            var parts = raw.Split('\t');
                            var head = parts[0].Trim().ToUpperInvariant();
                            if (head == "*META" || head == "META") continue; // 版本头, 非参数
                            if (head == "*GROUP" || head == "GROUP")
                            {
                                if (parts.Length >= 3 && int.TryParse(parts[1].Trim(), out int gid))
                                    groups[gid] = parts[2].Trim();
                            }
                            else if (head == "*PARAM" || head == "PARAM")
                            {
                                if (parts.Length < 3) continue;
                                if (parts[1].Trim().Equals("GUID", StringComparison.OrdinalIgnoreCase)) continue; // 防标题行当参数
                                var guid = parts[1].Trim();
                                var nm = parts[2].Trim();
                                if (nm.Length == 0) continue;
                                bool dup = cols.Any(c => c.Field == nm || c.Name == nm
                                    || (c.Guid == guid && c.Guid.Length > 0));
                                if (dup) { skipped++; continue; }
                                var dtype = parts.Length > 3 ? parts[3].Trim() : "TEXT";
                                int grpId = 1;
                                // Revit 导出列序: *PARAM GUID NAME DATATYPE DATACATEGORY GROUP VISIBLE...
                                // 用 GROUP ID 反查(是类型参数还是实例参数)
                                int grpIdx = 4;
                                if (dtype.ToUpperInvariant() == "FAMILYTYPE") grpIdx = 5; // DATACATEGORY 列出现时
                                if (parts.Length > 4)
                                {
                                    // 扫描字段找 GROUP ID(整数)
                                    for (int k = grpIdx; k < parts.Length; k++)
                                    {
                                        if (int.TryParse(parts[k].Trim(), out int gid))
                                        {
                                            grpId = gid;
                                            break;
                                        }
                                    }
                                }
                                int nat = groups.TryGetValue(grpId, out var gn) && gn.Contains("实例") ? 2 : 1;
                                cols.Add(new ColumnDef { Name = nm, Field = nm, IsSystem = false, Visible = true, Deleted = false, Guid = guid, DataType = FromRevitDataType(dtype), Nature = nat, Width = 100 });
                                added++;
                            }
                            else
                            {
                                // 自有格式: 名称\t类型\t描述\tGUID; 首行可能是标题, 必须校验
                                var nm = parts.Length > 0 ? parts[0].Trim() : "";
                                if (nm.Length == 0 || nm == "参数名" || nm == "Name") continue;
                                bool dup = cols.Any(c => c.Field == nm || c.Name == nm);
                                if (dup) { skipped++; continue; }
                                var guid = parts.Length > 3 && parts[3].Trim().Length > 0 ? parts[3].Trim() : NewGuid();
                                cols.Add(new ColumnDef { Name = nm, Field = nm, IsSystem = false, Visible = true, Deleted = false, Guid = guid, Width = 100 });
                                added++;
                            }
                        }
                    }
                }
                catch (Exception ex) { MessageBox.Show("导入失败: " + ex.Message, "共享参数", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                if (added == 0) { MessageBox.Show($"未导入新参数（{skipped} 个同名/同 GUID 已存在）。", "共享参数", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                try
                {
                    SaveColumns(db, cols);
                    QuantityTreePanel.RefreshColumns();
                }
                catch (Exception ex) { MessageBox.Show("导入保存失败: " + ex.Message, "共享参数", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                MessageBox.Show($"已导入 {added} 个参数（跳过 {skipped} 个同名/同 GUID）。\n参数名唯一: 与现有参数同名或同 GUID 即视为同一参数, 不重复创建。\n支持 Revit 共享参数文件直接导入。", "共享参数", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
