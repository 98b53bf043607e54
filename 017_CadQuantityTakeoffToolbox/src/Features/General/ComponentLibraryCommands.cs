/*
 * Shows a modal component library dialog for the active drawing, with a searchable grid of
 * component names and conversion factors backed by a parallel list loaded from the drawing. New
 * components, and components picked from the industry or project sheets of the external workbook,
 * are written to the drawing dictionary right away through a queued command-context call and are
 * also appended to the list and grid. Deleting removes an entry from the list and grid, and from
 * the drawing dictionary through a queued command-context call. On Save, every grid row is normalized and checked for duplicate names, then each one is saved through the
 * parameter manager. Cancel skips that final pass but keeps any writes already made.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using CadQuantityTakeoffToolbox.Features.Sdk.Panels;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace CadQuantityTakeoffToolbox.Features.General;

/// <summary>
/// 构件库（图纸级, 对标 Revit 族库）。
/// 构件名称全局唯一（对标 Revit 族名）; 转换系数带单位（kg/m / kg/m2 / kg/m3）, 参与量纲运算。
/// 可从体外构件库（构件库.xlsx 的行业/项目表）挑选构件: 行业→项目→图纸;
/// 图纸构件库存于图纸字典 CadQuantityTakeoffToolbox.ComponentLibrary。
/// </summary>
internal static class ComponentLibraryCommands
{
    /// <summary>
    /// Public entry point that only opens the dialog; all of the work happens in the private method
    /// below.
    /// </summary>
    public static void ComponentLibrary()
    {
        EditComponentsDialog();
    }

    /// <summary>
    /// The whole dialog is built inside one method so that the local functions and lambdas share
    /// the database, the comps list and the grid by closure. The comps list and the grid rows must
    /// stay in the same order, because deletion maps a grid row index straight to a comps index.
    /// </summary>
    private static void EditComponentsDialog()
    {
        // Returns without showing any UI when no document is active. The database captured here is
        // the one used by every later write, including the writes queued from inside the dialog.
        var database = AcadApp.DocumentManager.MdiActiveDocument?.Database;
        if (database == null) return;

        // This list is the dialog's working copy. Creating and picking append to it, deleting
        // removes from it, and the duplicate and already-present checks read it.
        var comps = ProjectParameterManager.LoadComponents(database);
        var dialog = new Form
        {
            Text = "构件库（图纸级, 对标 Revit 族库）",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.Sizable,
            MaximizeBox = false,
            MinimizeBox = false
        };
        // The finally block disposes the main form however the method exits, including the early
        // returns after Save.
        try
        {
        // 对话框按显示器 DPI 缩放
        var m = DialogStyle.Prepare(dialog);
        dialog.ClientSize = new Size(m.Px(57f), m.Px(36f));
        dialog.MinimumSize = new Size(m.Px(40f), m.Px(26f));

        // 顶栏: 搜索（构件名称/转换系数）
        var topPanel = new Panel { Dock = DockStyle.Top, Height = m.Px(2.6f), Padding = new Padding(m.Px(0.5f)) };
        var txtSearch = new TextBox { Dock = DockStyle.Fill, Font = m.Font };
        txtSearch.PlaceholderText = "搜索构件（名称/转换系数）...";
        topPanel.Controls.Add(txtSearch);

        var grid = DialogStyle.CreateGrid();
        grid.Dock = DockStyle.Fill;
        grid.Font = m.Font;
        grid.Columns.Add("Name", "构件名称");
        grid.Columns.Add("Conv", "转换系数");
        foreach (var c in comps)
            grid.Rows.Add(c.Name, c.Get("Conv"));
        DialogStyle.DistributeColumnWidths(grid, dialog.ClientSize.Width, cascade: true);
        dialog.Controls.Add(grid);

        // 搜索: 隐藏不含关键字的行
        txtSearch.TextChanged += (s, e) =>
        {
            // An empty or whitespace query shows every row. Otherwise a row stays visible when any
            // of its cells contains the text, ignoring case, so typing "kg/m" also keeps rows
            // whose factor ends in kg/m2 or kg/m3.
            string q = txtSearch.Text.Trim();
            foreach (DataGridViewRow row in grid.Rows)
            {
                // Skips the uncommitted new-row placeholder, which holds no component.
                if (row.IsNewRow) continue;
                bool match = q.Length == 0 || row.Cells.OfType<DataGridViewCell>().Any(
                    cell => (cell.Value?.ToString() ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
                // Rows are hidden rather than removed, so row indices still match comps indices
                // while a filter is active.
                row.Visible = match;
            }
        };

        // 底栏: 按钮区（DPI 缩放）: 构件维护一行 / 挑选一行 / 保存一行; 位置随对话框宽度变化
        int btnHeight = m.Px(1.9f);
        int rowGap = m.Px(0.9f);        // 底栏顶缘与首行按钮的间距（随 DPI 缩放）
        // The bottom panel holds a top gap plus three button rows. For example, with btnHeight 19
        // and rowGap 9 pixels, rowStep is 28 and the panel height is 9 + 28 × 3 = 93 pixels.
        int rowStep = btnHeight + rowGap; // 每行按钮高度 + 行距

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = rowGap + rowStep * 3 };
        dialog.Controls.Add(bottom);

        // Local helper so that all six buttons share the scaled font and the same row height.
        Button MakeBtn(string text)
        {
            var b = DialogStyle.CreateButton(text, m.Font);
            b.Height = btnHeight;
            return b;
        }
        var btnNew = MakeBtn("新建构件");
        var btnDel = MakeBtn("删除构件");
        var btnIndustry = MakeBtn("从行业库挑选");
        var btnProject = MakeBtn("从项目库挑选");
        var btnSave = MakeBtn("保存");
        // Save and Cancel close the dialog through DialogResult. Only Save's OK result lets the
        // final save pass run.
        btnSave.DialogResult = DialogResult.OK;
        var btnCancel = MakeBtn("取消");
        btnCancel.DialogResult = DialogResult.Cancel;
        bottom.Controls.AddRange(new Control[] { btnNew, btnDel, btnIndustry, btnProject, btnSave, btnCancel });

        // 按钮区宽度: 优先用底栏 ClientSize.Width, 尚未布局时退回对话框宽度。
        Action PlaceButtons = () =>
        {
            // Before the panel is laid out, its client width can be zero, so the dialog's client
            // width is used instead to give the centering a real width.
            int w = bottom.ClientSize.Width;
            if (w <= 0) w = dialog.ClientSize.Width;
            // Each pair is centered across the same width at its own top offset: the first row at
            // rowGap, the second one rowStep lower, the third two steps lower. The same spacing
            // argument is passed for all three rows.
            DialogStyle.LayoutCentered(w, rowGap, new Control[] { btnNew, btnDel }, 18);
            DialogStyle.LayoutCentered(w, rowGap + rowStep, new Control[] { btnIndustry, btnProject }, 18);
            DialogStyle.LayoutCentered(w, rowGap + rowStep * 2, new Control[] { btnSave, btnCancel }, 18);
        };
        PlaceButtons();
        // Layout is recomputed both when the panel resizes and when the dialog's client size
        // changes, so the buttons stay centered while the form is dragged.
        bottom.Resize += (s, e) => PlaceButtons();
        // 缩放/拖拽后重算按钮位置与列宽。
        dialog.ClientSizeChanged += (s, e) => PlaceButtons();
        // Column widths are redistributed only when a drag ends, with the same arguments used when
        // the form is first shown.
        dialog.ResizeEnd += (s, e) => DialogStyle.DistributeColumnWidths(grid, 0, cascade: false);

        // The top panel is added after the fill-docked grid. WinForms docks the controls added
        // later first, so the search bar and the bottom panel claim their edges before the grid
        // fills the remaining space.
        dialog.Controls.Add(topPanel);
        dialog.AcceptButton = btnSave;
        dialog.CancelButton = btnCancel;

        // 新建构件（名称重复校验 + 转换系数必填）。
        // 构件名称全局唯一（对标 Revit 族名）:
        //   建新前查 图纸构件库 + 项目构件库 + 行业构件库, 任一存在同名则给出提示并拦截。
        btnNew.Click += (s, e) =>
        {
            // The using declaration disposes the add form when the click handler ends.
            using var addDlg = new Form
            {
                Text = "新建构件", StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false
            };
            var m2 = DialogStyle.Prepare(addDlg);
            // Controls sit in one fixed column. The name box is 1.9 units below its label, the
            // factor label is two lineGaps down, and the buttons are four lineGaps down. The
            // client height is therefore okY plus the button height plus the margin.
            int margin = m2.Px(1.2f), fieldWidth = m2.Px(28f), lineGap = m2.Px(2.4f);
            var nl = new Label { Text = "构件名称（种类+规格综合, 全局唯一）", AutoSize = true, Font = m2.Font, Location = new Point(margin, margin) };
            var txtName = new TextBox { Location = new Point(margin, margin + m2.Px(1.9f)), Width = fieldWidth, Font = m2.Font };
            var cl = new Label { Text = "转换系数（带单位, 如 0.617kg/m / 78.5kg/m2）", AutoSize = true, Font = m2.Font, Location = new Point(margin, margin + lineGap * 2) };
            var txtConv = new TextBox { Location = new Point(margin, margin + lineGap * 2 + m2.Px(1.9f)), Width = fieldWidth, Font = m2.Font };
            var okB = DialogStyle.CreateButton("确定", m2.Font);
            var cancelB = DialogStyle.CreateButton("取消", m2.Font);
            cancelB.DialogResult = DialogResult.Cancel;
            int okY = margin + lineGap * 4;
            DialogStyle.LayoutCentered(margin * 2 + fieldWidth, okY, new Control[] { okB, cancelB }, 18);
            addDlg.ClientSize = new Size(margin * 2 + fieldWidth, okY + okB.Height + margin);
            addDlg.Controls.AddRange(new Control[] { nl, txtName, cl, txtConv, okB, cancelB });
            addDlg.AcceptButton = okB;
            addDlg.CancelButton = cancelB;
            okB.Click += (s2, e2) =>
            {
                // The name is normalized with the same function used by the final save pass, so
                // the uniqueness checks compare the name in the form it will be stored.
                string name = ComponentLibraryExcel.NormalizeName(txtName.Text);
                string conv = txtConv.Text.Trim();
                if (name.Length == 0) { MessageBox.Show("构件名称不能为空。", "构件库", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                // 唯一性校验: 图纸构件库 + 项目构件库 + 行业构件库
                if (comps.Any(cell => cell.Name == name))
                { MessageBox.Show("「" + name + "」已存在于图纸构件库。\n构件名称全局唯一（对标 Revit 族名）, 请直接使用现有构件。", "构件库", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                // The workbook sheets are checked only when the workbook exists. The checks use
                // exact, case-sensitive equality in the order drawing, project, industry, so a
                // name found in several places is reported for the first one.
                if (ComponentLibraryExcel.Exists())
                {
                    if (ComponentLibraryExcel.ReadProject().Any(cell => cell.Name == name))
                    { MessageBox.Show($"「{name}」已存在于项目构件库（项目构件库）。\n请通过「从项目库挑选」加入当前图纸。", "构件库", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    if (ComponentLibraryExcel.ReadIndustry().Any(cell => cell.Name == name))
                    { MessageBox.Show($"「{name}」已存在于行业构件库（行业构件库）。\n请通过「从行业库挑选」加入当前图纸。", "构件库", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                }
                // Name checks run before factor checks, so a missing factor is reported only for
                // an otherwise new name.
                if (conv.Length == 0)
                { MessageBox.Show("转换系数不能为空（需带单位, 如 0.617kg/m）。", "构件库", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                // Rejects any factor for which ParseConvUnit finds no unit, so only factors that
                // carry a unit reach the write below.
                if (QuantityDimensionCalculator.ParseConvUnit(conv).Length == 0)
                { MessageBox.Show("转换系数需带单位（如 0.617kg/m / 78.5kg/m2 / 850kg/m3）, 才能参与量纲运算。", "构件库", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                var d = new ProjectParameterManager.ComponentData { Name = name };
                d.Values["Conv"] = conv;
                // After the check above, uAdd is never empty here, so every new component gets a
                // Unit value.
                string uAdd = QuantityDimensionCalculator.ParseConvUnit(conv);
                if (uAdd.Length > 0) d.Values["Unit"] = uAdd;
                // 写入图纸构件库 + 项目构件库; 行业库只读不写
                SaveComponentsToDrawing(new List<ProjectParameterManager.ComponentData> { d });
                ComponentLibraryExcel.AppendToProject(new List<ProjectParameterManager.ComponentData> { d }); // 新建构件同时计入项目构件库
                AppendPickedToUI(new List<ProjectParameterManager.ComponentData> { d });
                // Setting DialogResult closes the add form. Every failed check returns earlier and
                // leaves the form open so the input can be corrected.
                addDlg.DialogResult = DialogResult.OK;
            };
            addDlg.ShowDialog();
        };
        btnDel.Click += (s, e) =>
        {
            // 无当前行 → 提示
            if (grid.CurrentRow == null) { MessageBox.Show("请先选中一行。", "构件库", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // CurrentRow.Index doubles as the comps index, relying on the grid and the list
            // staying aligned. An index outside the list returns without a message.
            int r = grid.CurrentRow.Index;
            if (r < 0 || r >= comps.Count) return;
            string name = comps[r].Name;
            if (MessageBox.Show($"删除构件「{name}」？\n（已赋值图元仍保留其 XData 快照, 仅构件库定义删除）", "构件库", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // The list entry and the grid row are removed together, which keeps the indices of the
            // remaining rows aligned.
            comps.RemoveAt(r);
            grid.Rows.RemoveAt(r);
            RemoveComponentFromDrawing(name);
            DialogStyle.DistributeColumnWidths(grid, grid.ClientSize.Width, cascade: true);
        };

        // 挑选对话框: 列出来源构件库的全部构件, 勾选后加入;
        // 已在图纸构件库中的构件默认勾选、灰显且不可改。
        System.Func<string, List<ProjectParameterManager.ComponentData>, string, List<ProjectParameterManager.ComponentData>> pickDialog = (title, rows, btnText) =>
        {
            // Returns only the rows that are checked and not already in the drawing, rebuilding
            // each ComponentData from the grid cells. A cancelled picker returns an empty list,
            // which the callers treat the same as picking nothing.
            using var pick = new Form
            {
                Text = title, StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.Sizable, MaximizeBox = false, MinimizeBox = false
            };
            var m3 = DialogStyle.Prepare(pick);
            pick.ClientSize = new Size(m3.Px(45f), m3.Px(32f));
            pick.MinimumSize = new Size(m3.Px(36f), m3.Px(24f));
            var pickGrid = DialogStyle.CreateGrid();
            pickGrid.Dock = DockStyle.Fill;
            pickGrid.Font = m3.Font;
            pickGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Sel", HeaderText = "选择" });
            pickGrid.Columns.Add("Name", "构件名称");
            pickGrid.Columns.Add("Conv", "转换系数");
            // Snapshots the names present when the picker opens, using ordinal comparison. The
            // snapshot drives both the locked, pre-checked rows and the filter applied on return.
            var existingNames = new HashSet<string>(comps.Select(x => x.Name), StringComparer.Ordinal);
            foreach (var t in rows)
            {
                bool exists = existingNames.Contains(t.Name);
                // The checkbox starts checked for names already present, and ReadOnly stops the
                // user from clearing it. The filter on return drops those rows anyway, so they
                // never come back as new picks.
                int i = pickGrid.Rows.Add(exists, t.Name, t.Get("Conv"));
                pickGrid.Rows[i].Cells["Sel"].ReadOnly = exists;
                if (exists) pickGrid.Rows[i].Cells["Name"].Style.ForeColor = Color.Gray; // 已加入行灰显
            }
            DialogStyle.DistributeColumnWidths(pickGrid, pick.ClientSize.Width, cascade: true);
            pick.Controls.Add(pickGrid);
            int pickBtnH = m3.Px(1.9f);
            int pickGap = m3.Px(0.8f);
            // The bottom panel is one button tall, with a gap above and below.
            var pbottom = new Panel { Dock = DockStyle.Bottom, Height = pickBtnH + pickGap * 2 };
            pick.Controls.Add(pbottom);
            var btnPickOk = DialogStyle.CreateButton(btnText, m3.Font);
            btnPickOk.Height = pickBtnH;
            btnPickOk.Click += (s, e) => pick.DialogResult = DialogResult.OK;
            var btnPickCancel = DialogStyle.CreateButton("取消", m3.Font);
            btnPickCancel.Height = pickBtnH;
            btnPickCancel.Click += (s, e) => pick.DialogResult = DialogResult.Cancel;
            pbottom.Controls.AddRange(new Control[] { btnPickOk, btnPickCancel });

            // Uses the same zero-width fallback as the main dialog: until the panel is laid out,
            // the form's client width is used.
            Action placePickButtons = () => DialogStyle.LayoutCentered(pbottom.Width > 0 ? pbottom.Width : pick.ClientSize.Width, pickGap, new Control[] { btnPickOk, btnPickCancel }, 18);
            placePickButtons();
            pbottom.SizeChanged += (s, e) => placePickButtons();
            pick.AcceptButton = btnPickOk;
            pick.CancelButton = btnPickCancel;
            if (AcadApp.ShowModalDialog(pick) != DialogResult.OK) return new List<ProjectParameterManager.ComponentData>();
            var picked = new List<ProjectParameterManager.ComponentData>();
            for (int i = 0; i < pickGrid.Rows.Count; i++)
            {
                var sel = pickGrid.Rows[i].Cells["Sel"].Value;
                // Only a cell whose value is the boolean true counts as picked. Null or false
                // values, such as rows never touched, fail the pattern test.
                if (sel is bool b && b && !existingNames.Contains(pickGrid.Rows[i].Cells["Name"].Value?.ToString() ?? ""))
                {
                    var name = pickGrid.Rows[i].Cells["Name"].Value?.ToString() ?? "";
                    var c = new ProjectParameterManager.ComponentData { Name = name };
                    // For example, a Conv cell holding " 78.5kg/m2 " is trimmed to "78.5kg/m2" and
                    // stored along with whatever unit ParseConvUnit derives from it. An empty
                    // factor leaves Conv unset.
                    var conv = pickGrid.Rows[i].Cells["Conv"].Value?.ToString()?.Trim() ?? "";
                    if (conv.Length > 0) c.Values["Conv"] = conv;
                    string u = QuantityDimensionCalculator.ParseConvUnit(conv);
                    if (u.Length > 0) c.Values["Unit"] = u;
                    picked.Add(c);
                }
            }
            return picked;
        };
        btnIndustry.Click += (s, e) =>
        {
            // When the workbook is missing, both pick buttons stop here with a warning naming the
            // expected path, before any template or read call.
            if (!ComponentLibraryExcel.Exists())
            {
                MessageBox.Show(
                    "未找到「构件库.xlsx」体外族文件。\n请从安装包/部署目录恢复该文件（与插件 DLL 同目录）。\n期望路径: " + ComponentLibraryExcel.ExcelPath,
                    "构件库", MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
            }
            ComponentLibraryExcel.EnsureTemplate();
            var industry = ComponentLibraryExcel.ReadIndustry();
            if (industry.Count == 0)
            {
                MessageBox.Show("行业构件库无数据。\n文件位置: " + ComponentLibraryExcel.ExcelPath, "构件库", MessageBoxButtons.OK, MessageBoxIcon.Information); return;
            }
            var picked = pickDialog("从行业构件库挑选", industry, "加入项目与图纸");
            // An empty result covers three cases: the picker was cancelled, nothing was checked,
            // or only already-present rows were checked. All three get the same message, and
            // nothing is written.
            if (picked.Count == 0) { MessageBox.Show("未选择新的构件（勾选 或 均已在图纸中）。", "构件库", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Industry picks are appended to the project sheet first and then written to the
            // drawing, so they reach both stores.
            ComponentLibraryExcel.AppendToProject(picked); // 行业→项目: 写入构件库.xlsx 的项目表
            SaveComponentsToDrawing(picked); // 项目→图纸: 写入当前图纸构件库
            AppendPickedToUI(picked);
            MessageBox.Show($"已挑选 {picked.Count} 个构件。\n行业→项目: 已同步到「项目构件库」表(跨图纸共享);\n项目→图纸: 已写入当前图纸构件库。\n行业构件库位置: {ComponentLibraryExcel.ExcelPath}", "构件库", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        btnProject.Click += (s, e) =>
        {
            if (!ComponentLibraryExcel.Exists())
            {
                MessageBox.Show(
                    "未找到「构件库.xlsx」体外族文件。\n请从安装包/部署目录恢复该文件（与插件 DLL 同目录）。\n期望路径: " + ComponentLibraryExcel.ExcelPath,
                    "构件库", MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
            }
            ComponentLibraryExcel.EnsureTemplate();
            var project = ComponentLibraryExcel.ReadProject();
            if (project.Count == 0)
            {
                MessageBox.Show("项目构件库无数据。\n先在「从行业库挑选」中加入项目常用构件。\n文件位置: " + ComponentLibraryExcel.ExcelPath, "构件库", MessageBoxButtons.OK, MessageBoxIcon.Information); return;
            }
            var picked = pickDialog("从项目构件库挑选", project, "加入图纸");
            if (picked.Count == 0) { MessageBox.Show("未选择新的构件（勾选 或 均已在图纸中）。", "构件库", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Project picks are written only to the drawing, because their source sheet already
            // holds them.
            SaveComponentsToDrawing(picked); // 项目→图纸: 写入当前图纸构件库
            AppendPickedToUI(picked);
            MessageBox.Show($"已挑选 {picked.Count} 个构件加入当前图纸。\n来源: 「项目构件库」表(项目级, 跨图纸共享)。\n如需新增项目构件, 请先「从行业库挑选」。", "构件库", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        dialog.AcceptButton = btnSave;
        // Columns are redistributed once the form has been shown and has its real size.
        dialog.Shown += (s, e) => DialogStyle.DistributeColumnWidths(grid, 0, cascade: false);

        // 写入当前图纸的构件库字典（已存在的同名构件不覆盖）
        void SaveComponentsToDrawing(List<ProjectParameterManager.ComponentData> items)
        {
            // An empty list returns before any command-context work is queued.
            if (items.Count == 0) return;
            // The write is queued into the document's command context instead of running inside
            // the dialog event. The returned task is not awaited, so the caller continues at once.
            AcadApp.DocumentManager.ExecuteInCommandContextAsync(_ =>
            {
                try
                {
                    using (var tr = database.TransactionManager.StartTransaction())
                    {
                        // All items go into one transaction on the named dictionary, which is
                        // committed once at the end.
                        var dict = DictionaryManager.GetOrCreateForWrite(tr, database, "CadQuantityTakeoffToolbox.ComponentLibrary");
                        foreach (var d in items)
                        {
                            // Existing keys are skipped, not overwritten, so a name already in the
                            // dictionary keeps its stored factor.
                            if (dict.Contains(d.Name)) continue;
                            var values = new List<TypedValue>();
                            string conv = d.Get("Conv");
                            // The record holds Conv only when a factor is present. Unit is derived
                            // again from Conv here rather than read from the item's own Unit
                            // value.
                            if (!string.IsNullOrEmpty(conv)) DictionaryManager.AppendPair(values, "Conv", conv, "Text");
                            string unit = QuantityDimensionCalculator.ParseConvUnit(conv);
                            if (unit.Length > 0) DictionaryManager.AppendPair(values, "Unit", unit, "Text");
                            var xrec = new Xrecord { Data = new ResultBuffer(values.ToArray()) };
                            // The Xrecord is registered with the transaction and then keyed by
                            // component name in the dictionary.
                            tr.AddNewlyCreatedDBObject(xrec, true);
                            dict.SetAt(d.Name, xrec);
                        }
                        tr.Commit();
                    }
                }
                catch
                {
                }
                // The lambda does its work synchronously and returns a completed task to fit the
                // callback signature.
                return Task.CompletedTask;
            }, null);
        }

        // 从当前图纸的构件库字典中删除指定构件
        void RemoveComponentFromDrawing(string name)
        {
            AcadApp.DocumentManager.ExecuteInCommandContextAsync(_ =>
            {
                try
                {
                    using (var tr = database.TransactionManager.StartTransaction())
                    {
                        var dict = DictionaryManager.GetOrCreateForWrite(tr, database, "CadQuantityTakeoffToolbox.ComponentLibrary");
                        if (dict.Contains(name))
                        {
                            var id = dict.Remove(name);
                            tr.GetObject(id, OpenMode.ForWrite).Erase();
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

        // 将挑选的构件追加到列表（同时追加到 comps, 供保存）
        void AppendPickedToUI(List<ProjectParameterManager.ComponentData> picked)
        {
            // Items are appended to comps and to the grid in the same order, preserving the
            // row-to-list alignment that deletion relies on.
            foreach (var t in picked)
            {
                comps.Add(t);
                grid.Rows.Add(t.Name, t.Get("Conv"));
            }
            DialogStyle.DistributeColumnWidths(grid, grid.ClientSize.Width, cascade: true);
        }

        // Everything below runs only after Save. Cancel or closing the form returns here, and any
        // writes already made by creating or picking stay in place.
        if (AcadApp.ShowModalDialog(dialog) != DialogResult.OK) return;

        // 唯一性校验: 构件名称不得重复
        var names = new HashSet<string>(StringComparer.Ordinal);
        var toSave = new List<ProjectParameterManager.ComponentData>();
        // The final pass reads the grid rather than comps, so it includes rows currently hidden by
        // the search filter.
        for (int i = 0; i < grid.Rows.Count; i++)
        {
            var name = ComponentLibraryExcel.NormalizeName(grid.Rows[i].Cells["Name"].Value?.ToString() ?? "");
            // Rows whose normalized name is empty are skipped rather than rejected.
            if (name.Length == 0) continue;
            // Names are normalized before the ordinal duplicate check. The first duplicate aborts
            // the whole pass before any save is queued, so nothing is written.
            if (!names.Add(name)) { MessageBox.Show($"构件名称「{name}」重复。\n构件名称是全局唯一主键（对标 Revit 族名）。", "构件库", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            var c = new ProjectParameterManager.ComponentData { Name = name };
            var conv = (grid.Rows[i].Cells["Conv"].Value ?? "").ToString().Trim();
            if (conv.Length > 0) c.Values["Conv"] = conv;
            string u = QuantityDimensionCalculator.ParseConvUnit(conv);
            if (u.Length > 0) c.Values["Unit"] = u;
            toSave.Add(c);
        }

        // Each collected component is saved through ProjectParameterManager inside the command
        // context. This call is not awaited here either.
        AcadApp.DocumentManager.ExecuteInCommandContextAsync(async _ =>
        {
            foreach (var c in toSave)
                ProjectParameterManager.SaveComponent(database, c);
        }, null);
        // The count reports how many rows were prepared for saving, not a result returned by the
        // saves.
        MessageBox.Show($"构件库已保存 {toSave.Count} 个构件。\n构件名称全局唯一（对标 Revit 族名）; 转换系数带单位（如 0.617kg/m）, 参与量纲运算。\n清单行通过图元 XData 的 ComponentName 关联构件。", "构件库", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        finally { if (dialog != null) dialog.Dispose(); } // 构件库对话框用完即释
    }
}
