/*
 * Lets the user pick drawing entities, shows their cost parameters in an editable grid, and writes
 * them back to each entity as extended data under the FZZJCS application name. Run reads each
 * selected entity's current values into a CostEntityData list that both the command and
 * CostParamsDialog share. The dialog edits that list in place and raises events, and Run's
 * handlers do the drawing work: they rewrite XData, reload values from XData, or reopen the
 * attribute-name editor. The attribute names come from a text file next to the add-in assembly and
 * decide which columns appear and which keys are written. A second small command, BMAP, opens the
 * property palette.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using CadQuantityTakeoffToolbox;
using CadQuantityTakeoffToolbox.Features.Sdk;
using Exception = System.Exception;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace CadQuantityTakeoffToolbox.Features.General;

// ================================================================
// FZZJCS - 图元：写入造价参数 (Cost Parameters)
// ================================================================
internal static class CostParamsCommand
{
    /// <summary>
    /// Sits in the same folder as the executing assembly and holds one attribute name per line,
    /// read and written as UTF-8.
    /// </summary>
    private const string CostParamsFileName = "CADQTO_CostParams.txt";
    private const string CostParamsAppName = "FZZJCS";
    /// <summary>
    /// Used when the names file is missing or has no non-blank lines, and by the reset button in
    /// the name manager.
    /// </summary>
    private static readonly string[] DefaultAttrNames = { "清单序号", "编码", "名称", "特征", "单位", "工程量" };

    [CadCommand("FZZJCS")]
    public static void Run()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        var ed = doc.Editor;

        // Loaded before the selection prompt; the grid columns and the written keys both follow
        // this list.
        var attrNames = LoadAttrNames();

        var selResult = ed.GetSelection();
        if (selResult.Status != PromptStatus.OK) return;

        // The dialog and all three event handlers share this list, so an edit in the grid and a
        // reload from XData both change these same objects.
        var entityData = new List<CostEntityData>();
        using (var tr = doc.TransactionManager.StartTransaction())
        {
            foreach (SelectedObject selObj in selResult.Value)
            {
                // The transaction is not committed because it only reads; the ObjectIds are kept
                // so later transactions can reopen the entities.
                var entity = (Entity)tr.GetObject(selObj.ObjectId, OpenMode.ForRead);
                var values = ReadEntityCostValues(entity);
                entityData.Add(new CostEntityData
                {
                    ObjectId = selObj.ObjectId,
                    Handle = entity.Handle.ToString(),
                    EntityType = entity.GetType().Name,
                    Values = values
                });
            }
        }

        using (var dialog = new CostParamsDialog(entityData, attrNames))
        {
            dialog.OnManageAttrs += () =>
            {
                // The name manager saves each change to the file as it happens, so reading the
                // file again here picks up the edited list.
                ManageAttrNames(doc);
                var updated = LoadAttrNames();
                // The new columns are passed back to the dialog, so later writes use the updated
                // names.
                dialog.UpdateColumns(updated);
                ed.WriteMessage("\n✅ 属性名列表已更新。");
            };

            dialog.OnWriteXData += (List<CostEntityData> data, List<string> attrs) =>
            {
                // The dialog calls SyncGridToData before raising this event, so data already holds
                // the grid's current cell text.
                WriteCostXData(doc, data, attrs);
                ed.WriteMessage($"\n✅ 已为 {data.Count} 个图元写入造价参数。");
            };

            dialog.OnRefreshData += () =>
            {
                // Reload from XData
                using (var tr = doc.TransactionManager.StartTransaction())
                {
                    // Values from XData replace each entity's dictionary, so grid edits that were
                    // not written are dropped here.
                    foreach (var item in entityData)
                    {
                        var entity = (Entity)tr.GetObject(item.ObjectId, OpenMode.ForRead);
                        item.Values = ReadEntityCostValues(entity);
                    }
                }
                ed.WriteMessage("\n✅ 数据已刷新。");
            };

            Application.ShowModalDialog(dialog);
        }
    }

    private static List<string> LoadAttrNames()
    {
        // The result is null-forgiven on the assumption that the assembly location always has a
        // directory.
        var loaded = Path.Combine(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!,
            CostParamsFileName);

        if (!File.Exists(loaded))
            return new List<string>(DefaultAttrNames);

        // Lines are trimmed and blank lines are dropped, so a file that has only whitespace falls
        // back to the defaults.
        var lines = File.ReadAllLines(loaded, System.Text.Encoding.UTF8)
            .Select(l => l.Trim()).Where(l => !string.IsNullOrEmpty(l)).ToList();

        // A new list is returned each time, so the name manager can add to it or clear it without
        // touching the static default array.
        return lines.Count > 0 ? lines : new List<string>(DefaultAttrNames);
    }

    private static void SaveAttrNames(List<string> names)
    {
        var path = Path.Combine(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!,
            CostParamsFileName);
        // Overwrites the whole file with the list in its current order, one name per line.
        File.WriteAllLines(path, names, System.Text.Encoding.UTF8);
    }

    private static void ManageAttrNames(Document doc)
    {
        using (var dialog = new AttrNameManagerDialog(LoadAttrNames()))
        {
            Application.ShowModalDialog(dialog);
        }
    }

    // ---- XData 读写 ----

    private static Dictionary<string, string> ReadEntityCostValues(Entity entity)
    {
        var result = new Dictionary<string, string>();
        // Returns an empty dictionary for an entity that has no FZZJCS data, so its grid cells
        // show as empty.
        var rb = entity.GetXDataForApplication(CostParamsAppName);
        if (rb == null) return result;

        // The first pass reads a pair layout: a 1001 value that is not the app name sets a pending
        // key, and the next 1000 or 1040 value fills it and clears the key again.
        string currentAttrName = "";
        foreach (TypedValue tv in rb)
        {
            if (tv.TypeCode == 1001 && tv.Value != null)
            {
                // Any 1001 resets the pending key, so a key left without a value never carries
                // into the next group.
                currentAttrName = "";
                if (tv.Value.ToString() != CostParamsAppName)
                    currentAttrName = tv.Value.ToString()!;
            }
            else if (currentAttrName != "")
            {
                if (tv.TypeCode == 1000 || tv.TypeCode == 1040)
                {
                    // A value read here is kept in preference to a value for the same key from the
                    // dictionary format below.
                    result[currentAttrName] = tv.Value?.ToString() ?? "";
                    currentAttrName = "";
                }
            }
        }

        // Also parse dictionary format, joining the 1000 strings a long one is split over
        var joined = new System.Text.StringBuilder();
        // Every 1000 string is appended to one buffer, and parsing is tried after each append
        // until the joined text starts with '{' and ends with '}'. For example, the chunks
        // {"a":"1", and "b":"2"} fail the check after the first append and parse after the second.
        foreach (TypedValue tv in rb)
        {
            if (tv.TypeCode == 1000 && tv.Value != null)
            {
                string raw = joined.Append(tv.Value).ToString();
                if (raw.StartsWith("{") && raw.EndsWith("}"))
                {
                    try
                    {
                        // Quoted strings are read in order and taken as key, value pairs. For
                        // example, "名称":"A" gives the key 名称 and the value A.
                        var parts = ReadQuotedStrings(raw);
                        // A trailing key with no value is skipped because the loop needs both i
                        // and i+1 in range.
                        for (int i = 0; i + 1 < parts.Count; i += 2)
                        {
                            string key = parts[i];
                            string val = parts[i + 1];
                            // If a key appears twice, its first value wins.
                            if (!result.ContainsKey(key))
                                result[key] = val;
                        }
                    }
                    catch { }
                }
            }
        }

        return result;
    }

    private static void WriteCostXData(Document doc, List<CostEntityData> data, List<string> attrNames)
    {
        using (var tr = doc.TransactionManager.StartTransaction())
        {
            // Makes sure the FZZJCS application is registered before XData that names it is
            // assigned.
            XDataManager.EnsureRegApps(tr, new[] { CostParamsAppName });

            foreach (var item in data)
            {
                // Opening for write requires each entity to still exist and be writable within
                // this transaction.
                var entity = (Entity)tr.GetObject(item.ObjectId, OpenMode.ForWrite);

                // Only names in attrNames are written, each one present even when empty; a key
                // that was read earlier but is not in the list is left out of the new text.
                var jsonParts = new List<string>();
                foreach (var attrName in attrNames)
                {
                    // For example, the Values {名称: A} with names [名称, 单位] gives
                    // {"名称":"A","单位":""}.
                    string val = item.Values.GetValueOrDefault(attrName, "");
                    jsonParts.Add($"\"{EscapeJson(attrName)}\":\"{EscapeJson(val)}\"");
                }
                string json = "{" + string.Join(",", jsonParts) + "}";

                var rbItems = new List<TypedValue>
                {
                    new TypedValue(1001, CostParamsAppName)
                };
                // One XData string holds at most 255 bytes, so a longer json is split over several
                // 1000 strings, which the reader joins again.
                foreach (var chunk in XDataManager.ChunkByBytes(json, 250))
                    rbItems.Add(new TypedValue(1000, chunk));
                // Assigning a buffer led by the FZZJCS 1001 code rebuilds that application's XData
                // group from the current values.
                entity.XData = new ResultBuffer(rbItems.ToArray());
            }

            // All entities are written in one transaction, so nothing is saved unless the loop
            // finishes for every item.
            tr.Commit();
        }
    }

    /// <summary>
    /// Splits text into its double-quoted strings, turning a backslash followed by any character
    /// into that character alone. For example, {"k":"a\"b"} gives k and a"b; text outside quotes,
    /// such as the colon, commas and braces, is ignored.
    /// </summary>
    private static List<string> ReadQuotedStrings(string s)
    {
        var list = new List<string>();
        var sb = new System.Text.StringBuilder();
        bool inStr = false;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // A quote outside a string starts a new one and clears the buffer left over from the
            // last string.
            if (!inStr) { if (c == '"') { inStr = true; sb.Clear(); } }
            else if (c == '\\' && i + 1 < s.Length) sb.Append(s[++i]);
            else if (c == '"') { inStr = false; list.Add(sb.ToString()); }
            else sb.Append(c);
        }
        // If the text ends inside a string, that unterminated string is not added.
        return list;
    }

    private static string EscapeJson(string s)
    {
        // Backslashes are doubled before quotes are escaped, so the backslash added for each quote
        // is not doubled again. For example, a"b\ becomes a\"b\\, which ReadQuotedStrings reads
        // back as a"b\.
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    // ---- 数据类 ----
    private class CostEntityData
    {
        /// <summary>
        /// Used by the write and refresh handlers to reopen the entity in later transactions.
        /// </summary>
        public ObjectId ObjectId { get; set; }
        /// <summary>
        /// The hex handle string also serves as the key that links a grid row back to its data
        /// item.
        /// </summary>
        public string Handle { get; set; }
        public string EntityType { get; set; }
        public Dictionary<string, string> Values { get; set; } = new();
    }

    // ================================================================
    // CostParamsDialog
    // ================================================================
    private class CostParamsDialog : ToolboxDialog
    {
        /// <summary>
        /// Column 0 holds the handle, column 1 the entity type, and column i+2 holds attribute
        /// _attrNames[i].
        /// </summary>
        private readonly DataGridView _dgv;
        private readonly List<CostEntityData> _entities;
        /// <summary>
        /// Not readonly, because UpdateColumns swaps in a new list after the names are edited.
        /// </summary>
        private List<string> _attrNames;

        /// <summary>
        /// The dialog does no drawing work itself; it raises these events, and the command's
        /// handlers run while the modal dialog is still open.
        /// </summary>
        public event Action? OnManageAttrs;
        public event Action<List<CostEntityData>, List<string>>? OnWriteXData;
        public event Action? OnRefreshData;

        public CostParamsDialog(List<CostEntityData> entities, List<string> attrNames)
        {
            _entities = entities;
            _attrNames = attrNames;
            Text = "造价参数管理";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(850, 500);

            _dgv = new DataGridView
            {
                Location = new Point(10, 10),
                Size = new Size(830, 380),
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.CellSelect
            };
            BuildColumns();

            foreach (var item in entities)
            {
                int ri = _dgv.Rows.Add(new object[] { item.Handle, item.EntityType });
                var row = _dgv.Rows[ri];
                // Cells are filled from the constructor's attrNames, which at this point is the
                // same list as _attrNames.
                for (int i = 0; i < attrNames.Count; i++)
                {
                    string val = item.Values.GetValueOrDefault(attrNames[i], "");
                    row.Cells[i + 2].Value = val;
                }
            }

            // A finished cell edit is copied into the item at once, with the row matched by the
            // handle in column 0 and the key taken from the column header. The handle and type
            // columns are skipped.
            _dgv.CellEndEdit += (_, e) =>
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 2) return;
                string handle = _dgv.Rows[e.RowIndex].Cells[0].Value?.ToString() ?? "";
                string attrName = _dgv.Columns[e.ColumnIndex].HeaderText;
                string val = _dgv.Rows[e.RowIndex].Cells[e.ColumnIndex].Value?.ToString() ?? "";
                var item = entities.FirstOrDefault(x => x.Handle == handle);
                if (item != null) item.Values[attrName] = val;
            };

            var btnManage = new Button { Text = "管理属性", Location = new Point(10, 405), Size = new Size(100, 30) };
            btnManage.Click += (_, _) => OnManageAttrs?.Invoke();

            var btnRefresh = new Button { Text = "刷新数据", Location = new Point(120, 405), Size = new Size(100, 30) };
            btnRefresh.Click += (_, _) =>
            {
                // The handler has already replaced each item's Values with the data read from
                // XData, so the grid is rebuilt from those values.
                OnRefreshData?.Invoke();
                // The rows are rebuilt from the reloaded values, so the grid shows them.
                _dgv.Rows.Clear();
                foreach (var item in _entities)
                {
                    int ri = _dgv.Rows.Add(new object[] { item.Handle, item.EntityType });
                    for (int i = 0; i < _attrNames.Count; i++)
                        _dgv.Rows[ri].Cells[i + 2].Value = item.Values.GetValueOrDefault(_attrNames[i], "");
                }
            };

            var btnWrite = new Button { Text = "写入 XData", Location = new Point(230, 405), Size = new Size(100, 30) };
            btnWrite.Click += (_, _) =>
            {
                // Copies every cell into the data items before the write, as a backstop in case an
                // edit has not come through CellEndEdit.
                SyncGridToData();
                OnWriteXData?.Invoke(_entities, _attrNames);
            };

            var btnClose = new Button { Text = "关闭", DialogResult = DialogResult.Cancel, Location = new Point(750, 405), Size = new Size(80, 30) };
            CancelButton = btnClose;

            var lblInfo = new Label
            {
                Text = $"图元数: {entities.Count} | 属性数: {attrNames.Count} | 可直接编辑单元格",
                Location = new Point(10, 445),
                Size = new Size(600, 20)
            };

            Controls.AddRange(new Control[] { _dgv, btnManage, btnRefresh, btnWrite, btnClose, lblInfo });
        }

        public void UpdateColumns(List<string> newAttrNames)
        {
            // SyncGridToData runs after the names are swapped but before the columns are cleared,
            // because it reads the old column headers from the grid and not from _attrNames.
            _attrNames = newAttrNames;
            SyncGridToData();
            // Clearing the columns also removes the rows, so the loop below adds one row per
            // entity again.
            _dgv.Columns.Clear();
            BuildColumns();

            foreach (var item in _entities)
            {
                int ri = _dgv.Rows.Add(new object[] { item.Handle, item.EntityType });
                var row = _dgv.Rows[ri];
                for (int i = 0; i < newAttrNames.Count; i++)
                {
                    // A name that is new to the list shows as empty until it is edited, and values
                    // for removed names stay in the dictionaries but are no longer shown.
                    string val = item.Values.GetValueOrDefault(newAttrNames[i], "");
                    row.Cells[i + 2].Value = val;
                }
            }
        }

        private void BuildColumns()
        {
            // Adding the two fixed columns first keeps the attribute columns starting at index 2.
            _dgv.Columns.Add("Handle", "句柄");
            _dgv.Columns.Add("Type", "类型");
            // Each attribute name is used as both the column name and the header text, and the
            // header text is what edits use as the dictionary key.
            foreach (var name in _attrNames)
                _dgv.Columns.Add(name, name);
        }

        private void SyncGridToData()
        {
            foreach (DataGridViewRow row in _dgv.Rows)
            {
                // Skipped for safety, although AllowUserToAddRows is false so the grid has no
                // new-row placeholder.
                if (row.IsNewRow) continue;
                string handle = row.Cells[0].Value?.ToString() ?? "";
                var item = _entities.FirstOrDefault(e => e.Handle == handle);
                if (item == null) continue;
                // Every attribute column is copied, empty cells included, so a cleared cell stores
                // an empty string instead of keeping its old value.
                for (int ci = 2; ci < _dgv.Columns.Count; ci++)
                {
                    string attrName = _dgv.Columns[ci].HeaderText;
                    string val = row.Cells[ci].Value?.ToString() ?? "";
                    item.Values[attrName] = val;
                }
            }
        }
    }

    // ================================================================
    // AttrNameManagerDialog
    // ================================================================
    private class AttrNameManagerDialog : ToolboxDialog
    {
        private readonly ListBox _listBox;
        /// <summary>
        /// This is the list passed in by the caller, and every add, delete or reset changes it and
        /// then saves the whole list to the names file.
        /// </summary>
        private readonly List<string> _names;

        public AttrNameManagerDialog(List<string> names)
        {
            _names = names;
            Text = "管理属性名";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(350, 350);

            _listBox = new ListBox
            {
                Location = new Point(15, 15),
                Size = new Size(320, 180),
            };
            RefreshList();

            var txtName = new TextBox { Location = new Point(15, 205), Size = new Size(200, 23) };

            var btnAdd = new Button { Text = "添加", Location = new Point(225, 203), Size = new Size(50, 25) };
            btnAdd.Click += (_, _) =>
            {
                string n = txtName.Text.Trim();
                if (string.IsNullOrEmpty(n)) { MessageBox.Show("请输入属性名。", "提示"); return; }
                // The check is exact and case-sensitive, and it stops two columns having the same
                // header and dictionary key.
                if (_names.Contains(n)) { MessageBox.Show("属性名已存在。", "提示"); return; }
                _names.Add(n);
                SaveAttrNames(_names);
                RefreshList();
                txtName.Clear();
            };

            var btnDel = new Button { Text = "删除选中", Location = new Point(15, 240), Size = new Size(100, 30) };
            btnDel.Click += (_, _) =>
            {
                if (_listBox.SelectedIndex < 0) return;
                // The list box shows _names in the same order, so the selected index also indexes
                // _names.
                int idx = _listBox.SelectedIndex;
                _names.RemoveAt(idx);
                SaveAttrNames(_names);
                RefreshList();
            };

            var btnReset = new Button { Text = "恢复默认", Location = new Point(125, 240), Size = new Size(100, 30) };
            btnReset.Click += (_, _) =>
            {
                if (MessageBox.Show("恢复默认属性名列表？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    _names.Clear();
                    // Copies the defaults into the list, so later edits do not change the static
                    // array.
                    _names.AddRange(DefaultAttrNames);
                    SaveAttrNames(_names);
                    RefreshList();
                }
            };

            var btnClose = new Button { Text = "关闭", DialogResult = DialogResult.Cancel, Location = new Point(240, 280), Size = new Size(80, 30) };
            CancelButton = btnClose;

            Controls.AddRange(new Control[] { _listBox, txtName, btnAdd, btnDel, btnReset, btnClose });
        }

        /// <summary>
        /// Fills the list box again from _names after each change, so it stays in step with the
        /// list by index.
        /// </summary>
        private void RefreshList()
        {
            _listBox.Items.Clear();
            foreach (var n in _names) _listBox.Items.Add(n);
        }
    }
}

// ================================================================
// BMAP - 属性面板菜单
// ================================================================
internal static class PropertyPaletteMenu
{
    /// <summary>
    /// BMAP only hands off to PropertyPaletteCommands.PropertyPalette.
    /// </summary>
    [CadCommand("BMAP")]
    public static void Run()
    {
        PropertyPaletteCommands.PropertyPalette();
    }
}
