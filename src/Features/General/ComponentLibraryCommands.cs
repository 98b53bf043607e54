/*
 * The GJK command opens a modal dialog for viewing and editing the active drawing's component
 * library. Each component is a name plus a conversion factor that carries a unit. The list `comps`
 * and the grid rows start in the same order and are kept index-aligned: search only hides rows,
 * additions append to both, and deletion removes the same index from both. New components and
 * components picked from the Excel industry or project libraries are written to the drawing
 * dictionary as soon as they are added. Deletions are only queued in `deletedNames`. On Save, the
 * grid is re-read, names are checked for duplicates, and then deletions and per-component saves
 * run in AutoCAD command context.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

using RuntimeApplication = Autodesk.AutoCAD.ApplicationServices.Application;

namespace CadQuantityTakeoffToolbox.Features.General
{
    /// <summary>
    /// 构件库（对标 Revit 族库）：查看/编辑图纸级构件定义。
    /// 构件 = 构件名称（全局唯一=种类+规格综合）+ 转换系数（带单位, 量纲换算）。
    /// </summary>
    internal static class ComponentLibraryCommands
    {
        /// <summary>
        /// Registers the command name GJK; the public entry point only delegates to the dialog
        /// builder.
        /// </summary>
        [CadQuantityTakeoffToolbox.Features.Sdk.CadCommand("GJK")]
        public static void ComponentLibrary()
        {
            EditComponentsDialog();
        }

        private static void EditComponentsDialog()
        {
            // With no active document, the null-conditional yields null and the command exits
            // without showing any UI.
            var database = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
            if (database == null) { return; }
            // `comps` is shared by every handler below. Its index i must always describe grid row
            // i, because Delete uses the current row's index to find the component.
            var comps = ProjectParameterManager.LoadComponents(database);

            using var dlg = new Form
            {
                Text = "构件库（图纸级, 对标 Revit 族库）",
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.Sizable,
                MaximizeBox = false, MinimizeBox = false,
            };
            // Every size below goes through m.Px and m.Font, so the layout follows whatever
            // metrics Prepare returns for this form.
            var m = DialogStyle.Prepare(dlg);
            dlg.ClientSize = new Size(m.Px(57), m.Px(36));
            dlg.MinimumSize = new Size(m.Px(40), m.Px(26));

            var searchPanel = new Panel { Dock = DockStyle.Top, Height = m.Px(2.6f), Padding = new Padding(m.Px(0.5f)) };
            var txtSearch = new TextBox { Dock = DockStyle.Fill, Font = m.Font };
            new ToolTip().SetToolTip(txtSearch, "搜索构件（名称/转换系数）..."); // Mono 的 TextBox 没有 PlaceholderText
            searchPanel.Controls.Add(txtSearch);

            var grid = DialogStyle.CreateGrid();
            grid.Dock = DockStyle.Fill;
            grid.Font = m.Font;
            grid.Columns.Add("Name", "构件名称");
            grid.Columns.Add("Conv", "转换系数");
            foreach (var c in comps)
            {
                // The grid columns are Name then Conv, matching the order of the cell values added
                // here.
                grid.Rows.Add(c.Name, c.Get("Conv"));
            }
            DialogStyle.DistributeColumnWidths(grid, dlg.ClientSize.Width, forceRecompute: true);
            dlg.Controls.Add(grid);
            // Filtering only toggles Visible and never removes rows, so the row-to-`comps` index
            // alignment survives any search.
            txtSearch.TextChanged += (_, _) =>
            {
                // An empty or whitespace-only query makes `match` true, so every row becomes
                // visible again.
                var q = txtSearch.Text.Trim();
                foreach (DataGridViewRow row in grid.Rows)
                {
                    // The grid's placeholder row for new entries is left alone.
                    if (row.IsNewRow) { continue; }
                    var match = q.Length == 0;
                    if (!match)
                    {
                        foreach (DataGridViewCell cell in row.Cells)
                        {
                            // The query is a case-insensitive substring test against every cell.
                            // For example, "KG" matches a row whose factor is "0.617kg/m".
                            if ((cell.Value?.ToString() ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                match = true;
                                break;
                            }
                        }
                    }
                    row.Visible = match;
                }
            };

            // 底部按钮三行居中
            var btnHeight = m.Px(1.9f);
            var rowGap = m.Px(0.9f);
            // Each button row takes one button height plus one gap. With btnHeight 20 and rowGap
            // 10, rowStep is 30 and the panel is 100 high. Rows then start at y 10, 40 and 70, and
            // the last ends at 90, leaving a 10 margin.
            var rowStep = btnHeight + rowGap;
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = rowGap + rowStep * 3 };
            dlg.Controls.Add(bottom);
            // Local helper so all six buttons share the same font-based style and the same height.
            Button Btn(string text)
            {
                var b = DialogStyle.CreateButton(text, m.Font);
                b.Height = btnHeight;
                return b;
            }
            var btnNew = Btn("新建构件");
            var btnDel = Btn("删除构件");
            var btnIndustry = Btn("从行业库挑选");
            var btnProject = Btn("从项目库挑选");
            var btnSave = Btn("保存");
            // Save and Cancel close the dialog through DialogResult alone; only OK leads on to the
            // collection and save steps at the end.
            btnSave.DialogResult = DialogResult.OK;
            var btnCancel = Btn("取消");
            btnCancel.DialogResult = DialogResult.Cancel;
            bottom.Controls.AddRange(new Control[] { btnNew, btnDel, btnIndustry, btnProject, btnSave, btnCancel });

            // The three pairs of buttons are centred row by row with a spacing of 18.
            void PlaceButtons()
            {
                // Before the panel has been laid out its width can be 0, so the dialog's client
                // width is used instead.
                var width = bottom.ClientSize.Width > 0 ? bottom.ClientSize.Width : dlg.ClientSize.Width;
                DialogStyle.LayoutCentered(width, rowGap, new Control[] { btnNew, btnDel }, 18);
                DialogStyle.LayoutCentered(width, rowGap + rowStep, new Control[] { btnIndustry, btnProject }, 18);
                DialogStyle.LayoutCentered(width, rowGap + rowStep * 2, new Control[] { btnSave, btnCancel }, 18);
            }
            PlaceButtons();
            // Re-centring is hooked to both the panel's resize and the dialog's client-size
            // change, so the buttons stay centred however the size changes.
            bottom.Resize += (_, _) => PlaceButtons();
            dlg.ClientSizeChanged += (_, _) => PlaceButtons();
            // Column widths are redistributed once the user finishes dragging the dialog border.
            dlg.ResizeEnd += (_, _) => DialogStyle.DistributeColumnWidths(grid, 0, false);

            dlg.Controls.Add(searchPanel); // 最后添加 Top, WinForms 自动置顶

            dlg.AcceptButton = btnSave;
            dlg.CancelButton = btnCancel;

            // 新建：弹出输入框
            btnNew.Click += (_, _) =>
            {
                // Nested modal form for entering one new component; it closes only when a handler
                // sets its DialogResult.
                using var addDlg = new Form
                {
                    Text = "新建构件",
                    StartPosition = FormStartPosition.CenterParent,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false, MinimizeBox = false,
                };
                var dm = DialogStyle.Prepare(addDlg);
                var pad = dm.Px(1.2f);
                var fieldW = dm.Px(28);
                var rowH = dm.Px(2.4f);
                var lblName = new Label { Text = "构件名称（种类+规格综合, 全局唯一）", AutoSize = true, Font = dm.Font, Location = new Point(pad, pad) };
                var txtName = new TextBox { Location = new Point(pad, pad + dm.Px(1.9f)), Width = fieldW, Font = dm.Font };
                var lblConv = new Label { Text = "转换系数（带单位, 如 0.617kg/m / 78.5kg/m2）", AutoSize = true, Font = dm.Font, Location = new Point(pad, pad + rowH * 2) };
                var txtConv = new TextBox { Location = new Point(pad, pad + rowH * 2 + dm.Px(1.9f)), Width = fieldW, Font = dm.Font };
                var btnOK = DialogStyle.CreateButton("确定", dm.Font);
                var btnCan = DialogStyle.CreateButton("取消", dm.Font);
                btnCan.DialogResult = DialogResult.Cancel;
                var addBottomY = pad + rowH * 4;
                // The form width is the field width plus padding on both sides, and the buttons
                // sit four row heights below the top padding.
                DialogStyle.LayoutCentered(pad * 2 + fieldW, addBottomY, new Control[] { btnOK, btnCan }, 18);
                addDlg.ClientSize = new Size(pad * 2 + fieldW, addBottomY + btnOK.Height + pad);
                addDlg.Controls.AddRange(new Control[] { lblName, txtName, lblConv, txtConv, btnOK, btnCan });
                addDlg.AcceptButton = btnOK;
                addDlg.CancelButton = btnCan;
                // Checks run in order: name not empty, not already in the current list, not in the
                // project library, not in the industry library, factor not empty, factor has a
                // parsable unit. Each failure shows a warning and returns without setting
                // DialogResult, so the form stays open for correction.
                btnOK.Click += (_, _) =>
                {
                    var nm = ComponentLibraryExcel.NormalizeName(txtName.Text);
                    var conv = txtConv.Text.Trim();
                    if (nm.Length == 0) { MessageBox.Show("构件名称不能为空。", "构件库", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    // The check is an exact ordinal match on the normalized name against the
                    // in-memory list. That list includes components added in this session and
                    // excludes ones deleted but not yet saved.
                    if (comps.Any(component => component.Name == nm)) { MessageBox.Show("「" + nm + "」已存在于图纸构件库。\n构件名称全局唯一（对标 Revit 族名）, 请直接使用现有构件。", "构件库", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    // 唯一性硬约束: 与行业/项目构件库去重
                    if (ComponentLibraryExcel.Exists())
                    {
                        if (ComponentLibraryExcel.ReadProject().Any(component => component.Name == nm))
                        {
                            MessageBox.Show($"「{nm}」已存在于项目构件库（项目构件库）。\n请通过「从项目库挑选」加入当前图纸。", "构件库", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        if (ComponentLibraryExcel.ReadIndustry().Any(component => component.Name == nm))
                        {
                            MessageBox.Show($"「{nm}」已存在于行业构件库（行业构件库）。\n请通过「从行业库挑选」加入当前图纸。", "构件库", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                    }
                    if (conv.Length == 0) { MessageBox.Show("转换系数不能为空（需带单位, 如 0.617kg/m）。", "构件库", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    // 转换系数须带单位才可被量纲运算读取
                    if (CadQuantityTakeoffToolbox.Features.Sdk.Panels.QuantityDimensionCalculator.ParseConvUnit(conv).Length == 0) { MessageBox.Show("转换系数需带单位（如 0.617kg/m / 78.5kg/m2 / 850kg/m3）, 才能参与量纲运算。", "构件库", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    var data = new ProjectParameterManager.ComponentData { Name = nm };
                    data.Values["Conv"] = conv;
                    var unit = CadQuantityTakeoffToolbox.Features.Sdk.Panels.QuantityDimensionCalculator.ParseConvUnit(conv);
                    if (unit.Length > 0) { data.Values["Unit"] = unit; }
                    // 新建构件：写入图纸构件库, 同时追加到项目构件库, 并加入列表
                    SaveEditedComponents(new List<ProjectParameterManager.ComponentData> { data });
                    ComponentLibraryExcel.AppendToProject(new List<ProjectParameterManager.ComponentData> { data });
                    AddToDrawingFromLibrary(new List<ProjectParameterManager.ComponentData> { data });
                    // Setting DialogResult closes the entry form and ends its ShowDialog call.
                    addDlg.DialogResult = DialogResult.OK;
                };
                addDlg.ShowDialog();
            };

            // 删除
            var deletedNames = new List<string>();
            // Deletion only edits the in-memory list and grid and records the name. The drawing
            // dictionary entry is removed later, only if the main dialog is saved.
            btnDel.Click += (_, _) =>
            {
                if (grid.CurrentRow is null) { MessageBox.Show("请先选中一行。", "构件库", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // Because of the index alignment, the current row's index selects the matching
                // entry in `comps`.
                var idx = grid.CurrentRow.Index;
                // The grid's placeholder row for new entries has an index equal to comps.Count;
                // this guard ignores it along with any other out-of-range index.
                if (idx < 0 || idx >= comps.Count) { return; }
                var nm = comps[idx].Name;
                if (MessageBox.Show($"删除构件「{nm}」？\n（已赋值图元仍保留其 XData 快照, 仅构件库定义删除）", "构件库", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) { return; }
                // 删除构件：从当前列表移除, 保存时同步删除图纸构件库条目, 不改动 Excel
                comps.RemoveAt(idx);
                deletedNames.Add(nm);
                grid.Rows.RemoveAt(idx);
                DialogStyle.DistributeColumnWidths(grid, grid.ClientSize.Width, forceRecompute: true);
            };

            // 写入本图纸构件库字典（同名已存在则跳过）, 不写 Excel。
            void SaveEditedComponents(List<ProjectParameterManager.ComponentData> items)
            {
                // An empty batch returns without queuing any command-context work.
                if (items.Count == 0) { return; }
                // The write is passed to ExecuteInCommandContextAsync and the returned task is not
                // awaited, so this method returns without waiting for the dictionary to change.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.ExecuteInCommandContextAsync(
                    _ =>
                    {
                        // Any exception is swallowed. Because Commit is then never reached, the
                        // transaction is disposed uncommitted and none of the batch is written.
                        try
                        {
                            using (var tr = database.TransactionManager.StartTransaction())
                            {
                                var dict = DictionaryManager.GetOrCreateForWrite(tr, database, "CadQuantityTakeoffToolbox.ComponentLibrary");
                                foreach (var d in items)
                                {
                                    // A name already in the dictionary is skipped, so this path
                                    // never overwrites an existing entry's factor or unit.
                                    if (dict.Contains(d.Name)) { continue; }
                                    var values = new List<TypedValue>();
                                    var conv = d.Get("Conv");
                                    // The Xrecord holds Conv and, when a unit parses from it,
                                    // Unit, each added only when non-empty.
                                    if (!string.IsNullOrEmpty(conv)) { DictionaryManager.AppendPair(values, "Conv", conv, "Text"); }
                                    var unit = CadQuantityTakeoffToolbox.Features.Sdk.Panels.QuantityDimensionCalculator.ParseConvUnit(conv);
                                    if (unit.Length > 0) { DictionaryManager.AppendPair(values, "Unit", unit, "Text"); }
                                    var xrec = new Xrecord { Data = new ResultBuffer(values.ToArray()) };
                                    dict.SetAt(d.Name, xrec);
                                    // The new Xrecord is stored under the component name and then
                                    // registered with the transaction so it is committed with the
                                    // dictionary.
                                    tr.AddNewlyCreatedDBObject(xrec, true);
                                }
                                tr.Commit();
                            }
                        }
                        catch
                        {
                        }
                        return Task.CompletedTask;
                    }, null);
            }

            // 把构件加入当前列表（项目级/行业级共用；两库结构一致）
            void AddToDrawingFromLibrary(List<ProjectParameterManager.ComponentData> picked)
            {
                // Appending to `comps` and to the grid together preserves the index alignment that
                // Delete relies on.
                foreach (var c in picked)
                {
                    comps.Add(c);
                    grid.Rows.Add(c.Name, c.Get("Conv"));
                }
                // 刷新列表尺寸(列宽均分填满可用区)
                DialogStyle.DistributeColumnWidths(grid, grid.ClientSize.Width, forceRecompute: true);
            }

            // 挑选窗口（两库共用）
            List<ProjectParameterManager.ComponentData> PickDialog(string title, List<ProjectParameterManager.ComponentData> rows, string btnText)
            {
                // Shared picker for both libraries. It returns only rows that were checked and
                // were not already in the drawing list when it opened; on cancel it returns an
                // empty list.
                using var pick = new Form
                {
                    Text = title,
                    StartPosition = FormStartPosition.CenterParent,
                    FormBorderStyle = FormBorderStyle.Sizable,
                    MaximizeBox = false, MinimizeBox = false,
                };
                var pm = DialogStyle.Prepare(pick);
                pick.ClientSize = new Size(pm.Px(45), pm.Px(32));
                pick.MinimumSize = new Size(pm.Px(36), pm.Px(24));
                var g = DialogStyle.CreateGrid();
                g.Dock = DockStyle.Fill;
                g.Font = pm.Font;
                g.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Sel", HeaderText = "选择" });
                g.Columns.Add("Name", "构件名称");
                g.Columns.Add("Conv", "转换系数");
                // This is a snapshot of the names in the current list at the moment the picker
                // opens, compared ordinally.
                var existing = new HashSet<string>(comps.Select(x => x.Name), StringComparer.Ordinal);
                foreach (var c in rows)
                {
                    var present = existing.Contains(c.Name); // 已在当前图纸构件库则灰显且禁勾
                    // Rows already in the drawing start checked and read-only with a grey name, so
                    // they cannot be unchecked and look already chosen.
                    int idx = g.Rows.Add(present, c.Name, c.Get("Conv"));
                    g.Rows[idx].Cells["Sel"].ReadOnly = present;
                    if (present) { g.Rows[idx].Cells["Name"].Style.ForeColor = Color.Gray; }
                }
                DialogStyle.DistributeColumnWidths(g, pick.ClientSize.Width, forceRecompute: true);
                pick.Controls.Add(g);
                var btnHeight = pm.Px(1.9f);
                var pickGap = pm.Px(0.8f);    // 底部按钮距底边间距
                var pbottom = new Panel { Dock = DockStyle.Bottom, Height = btnHeight + pickGap * 2 };
                pick.Controls.Add(pbottom);
                var btnPickOk = DialogStyle.CreateButton(btnText, pm.Font);
                btnPickOk.Height = btnHeight;
                btnPickOk.Click += (_, _) => { pick.DialogResult = DialogResult.OK; };
                var btnPickCancel = DialogStyle.CreateButton("取消", pm.Font);
                btnPickCancel.Height = btnHeight;
                btnPickCancel.Click += (_, _) => { pick.DialogResult = DialogResult.Cancel; };
                pbottom.Controls.AddRange(new Control[] { btnPickOk, btnPickCancel });
                Action placePickButtons = () =>
                {
                    DialogStyle.LayoutCentered(pbottom.Width > 0 ? pbottom.Width : pick.ClientSize.Width, pickGap, new Control[] { btnPickOk, btnPickCancel }, 18);
                };
                placePickButtons();
                pbottom.SizeChanged += (_, _) => placePickButtons();
                pick.AcceptButton = btnPickOk;
                pick.CancelButton = btnPickCancel;
                // Cancel returns an empty list, which the callers treat the same as "nothing new
                // picked".
                if (RuntimeApplication.ShowModalDialog(pick) != DialogResult.OK) { return new List<ProjectParameterManager.ComponentData>(); }
                var picked = new List<ProjectParameterManager.ComponentData>();
                for (int i = 0; i < g.Rows.Count; i++)
                {
                    // A cell value that is null or false fails the `is true` test, so only
                    // explicitly checked rows count.
                    if (g.Rows[i].Cells["Sel"].Value is true)
                    {
                        // Pre-checked rows for components already present are dropped here, even
                        // though their checkbox is ticked.
                        if (!existing.Contains(g.Rows[i].Cells["Name"].Value?.ToString() ?? ""))
                        {
                            // The result is rebuilt from the grid cells, so each picked component
                            // carries only its name, trimmed factor and, if one parses, its unit.
                            var d = new ProjectParameterManager.ComponentData { Name = g.Rows[i].Cells["Name"].Value?.ToString() ?? "" };
                            var co = g.Rows[i].Cells["Conv"].Value?.ToString()?.Trim() ?? "";
                            if (co.Length > 0) { d.Values["Conv"] = co; }
                            var u = CadQuantityTakeoffToolbox.Features.Sdk.Panels.QuantityDimensionCalculator.ParseConvUnit(co);
                            if (u.Length > 0) { d.Values["Unit"] = u; }
                            picked.Add(d);
                        }
                    }
                }
                return picked;
            }

            // 从行业构件库挑选（勾选并加入项目与图纸）
            btnIndustry.Click += (_, _) =>
            {
                // Both library buttons need the Excel file; without it a warning shows the
                // expected path and nothing is read.
                if (!ComponentLibraryExcel.Exists())
                {
                    MessageBox.Show("未找到「构件库.xlsx」体外族文件。\n请从安装包/部署目录恢复该文件（与插件 DLL 同目录）。\n期望路径: " + ComponentLibraryExcel.ExcelPath, "构件库", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                ComponentLibraryExcel.EnsureTemplate();
                var industry = ComponentLibraryExcel.ReadIndustry(); // 读取行业库全部行
                if (industry.Count == 0) { MessageBox.Show("行业构件库无数据。\n文件位置: " + ComponentLibraryExcel.ExcelPath, "构件库", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                var picked = PickDialog("从行业构件库挑选", industry, "加入项目与图纸");
                // Cancelling the picker also lands here, because it returns an empty list.
                if (picked.Count == 0) { MessageBox.Show("未选择新的构件（勾选 或 均已在图纸中）。", "构件库", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // 行业→项目: 写入项目构件库(跨图纸共享); 同时同步当前图纸。
                ComponentLibraryExcel.AppendToProject(picked);
                SaveEditedComponents(picked);
                AddToDrawingFromLibrary(picked);
                MessageBox.Show($"已挑选 {picked.Count} 个构件。\n行业→项目: 已同步到「项目构件库」表(跨图纸共享);\n项目→图纸: 已写入当前图纸构件库。\n行业构件库位置: {ComponentLibraryExcel.ExcelPath}", "构件库", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            // === 从项目构件库挑选（勾选并加入图纸）===
            btnProject.Click += (_, _) =>
            {
                if (!ComponentLibraryExcel.Exists())
                {
                    MessageBox.Show("未找到「构件库.xlsx」体外族文件。\n请从安装包/部署目录恢复该文件（与插件 DLL 同目录）。\n期望路径: " + ComponentLibraryExcel.ExcelPath, "构件库", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                ComponentLibraryExcel.EnsureTemplate();
                var proj = ComponentLibraryExcel.ReadProject(); // 项目级 = 项目构件库 Excel（跨图纸共享）
                if (proj.Count == 0) { MessageBox.Show("项目构件库无数据。\n先在「从行业库挑选」中加入项目常用构件。\n文件位置: " + ComponentLibraryExcel.ExcelPath, "构件库", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                var picked = PickDialog("从项目构件库挑选", proj, "加入图纸");
                if (picked.Count == 0) { MessageBox.Show("未选择新的构件（勾选 或 均已在图纸中）。", "构件库", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                SaveEditedComponents(picked);
                AddToDrawingFromLibrary(picked);
                MessageBox.Show($"已挑选 {picked.Count} 个构件加入当前图纸。\n来源: 「项目构件库」表(项目级, 跨图纸共享)。\n如需新增项目构件, 请先「从行业库挑选」。", "构件库", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            // 显示后重新分配列宽
            dlg.Shown += (_, _) => DialogStyle.DistributeColumnWidths(grid, 0, false);
            // 刷新保存=「保存→关闭」, 置默认按钮=保存
            dlg.AcceptButton = btnSave;

            // New and picked components were already written when they were added. Cancelling here
            // discards only the queued deletions and any unsaved grid values.
            if (RuntimeApplication.ShowModalDialog(dlg) != DialogResult.OK) { return; }

            // 收集
            var toSave = new List<ProjectParameterManager.ComponentData>();
            // === 构件名称唯一性（硬约束）：重复名称不保存并中止 ===
            var seenNames = new HashSet<string>(StringComparer.Ordinal);
            // Values are read back from the grid rather than from `comps`, so cell edits are
            // included. Rows hidden by the search filter are included too, because Visible is not
            // checked.
            for (int i = 0; i < grid.Rows.Count; i++)
            {
                var nm = ComponentLibraryExcel.NormalizeName(grid.Rows[i].Cells["Name"].Value?.ToString() ?? "");
                // Rows whose normalized name is empty, such as the placeholder row for new
                // entries, are skipped and not saved.
                if (nm.Length == 0) { continue; }
                // A repeated name, for example two rows both normalizing to "A", shows a warning
                // and returns. Nothing is then saved, and the queued deletions are not applied
                // either.
                if (!seenNames.Add(nm))
                {
                    MessageBox.Show($"构件名称「{nm}」重复。\n构件名称是全局唯一主键（对标 Revit 族名）。", "构件库", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                var d = new ProjectParameterManager.ComponentData { Name = nm };
                var conv = (grid.Rows[i].Cells["Conv"].Value ?? "").ToString().Trim();
                if (conv.Length > 0) { d.Values["Conv"] = conv; }
                var unit = CadQuantityTakeoffToolbox.Features.Sdk.Panels.QuantityDimensionCalculator.ParseConvUnit(conv);
                if (unit.Length > 0) { d.Values["Unit"] = unit; } // 解析出单位才写 Unit（不写空值）
                toSave.Add(d);
            }
            // Deletions are applied first in their own transaction, then each collected component
            // is saved. The task is not awaited, so the summary message below can appear before
            // this work runs.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.ExecuteInCommandContextAsync(
                async _ =>
                {
                    if (deletedNames.Count > 0)
                    {
                        using (var tr = database.TransactionManager.StartTransaction())
                        {
                            var dict = DictionaryManager.GetOrCreateForWrite(tr, database, "CadQuantityTakeoffToolbox.ComponentLibrary");
                            foreach (var dn in deletedNames)
                            {
                                // A deleted name that is back in the saved set, for example
                                // re-added later from a library, is kept; so is a name the
                                // dictionary does not contain.
                                if (seenNames.Contains(dn) || !dict.Contains(dn)) { continue; }
                                // Remove detaches the entry from the dictionary and returns its
                                // id, which is then opened for write and erased so the Xrecord
                                // itself is deleted.
                                var id = dict.Remove(dn);
                                tr.GetObject(id, OpenMode.ForWrite).Erase();
                            }
                            tr.Commit();
                        }
                    }
                    foreach (var d in toSave)
                    {
                        ProjectParameterManager.SaveComponent(database, d);
                    }
                }, null);
            // The count reported is the number of grid rows collected for saving, not the number
            // of dictionary entries actually changed.
            MessageBox.Show($"构件库已保存 {toSave.Count} 个构件。\n构件名称全局唯一（对标 Revit 族名）; 转换系数带单位（如 0.617kg/m）, 参与量纲运算。\n清单行通过图元 XData 的 ComponentName 关联构件。", "构件库", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

    }
}
