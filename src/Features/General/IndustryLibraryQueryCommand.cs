/*
 * Runs a modal dialog for browsing and searching industry bill-of-quantities libraries and for
 * inserting a chosen item into the quantity list panel. The entry point checks that the library
 * store is available, builds the form, loads the library list and wires every control event to one
 * LibraryDialogState instance, which holds all shared state for that dialog. Selection cascades
 * from region to industry to library: picking a library downloads it if needed and builds a lazily
 * expanded category tree. Tree selection and keyword search both fill the grid through ShowItems,
 * and double-clicking a row hands it to the current insert sink.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using CadQuantityTakeoffToolbox;

namespace CadQuantityTakeoffToolbox.Features.General
{
    internal static class IndustryLibraryQueryCommand
    {
        /// <summary>
        /// Public entry point; each call builds and shows a fresh modal dialog with its own state
        /// object.
        /// </summary>
        public static void Run()
        {
            ShowIndustryLibraryDialog();
        }

        private static void ShowIndustryLibraryDialog()
        {
            // All controls and handlers share this one state object, so every event handler sees
            // the same combos, grid, tree and cached category map.
            var state = new LibraryDialogState();
            // A non-null result is the message to show when the store can't be used; the dialog is
            // not built at all in that case.
            string unavailable = IndustryLibraryDb.CheckAvailable();
            if (unavailable != null)
            {
                MessageBox.Show(unavailable, "行业清单库", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            state.dialog = new Form { Text = "行业清单检索（369 库 / 23 万条 · 目录树浏览）", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.Sizable, MaximizeBox = false, ClientSize = new Size(1344, 660) };
            try
            {
                DialogStyle.Prepare(state.dialog);
                Font uiFont = DialogStyle.UiFont;
                // MaximumSize pins the filter panel at 320 pixels wide, matching the grid's left
                // offset, so resizing widens only the grid.
                var leftPanel = new Panel { Dock = DockStyle.Left, Width = 320, MaximumSize = new Size(320, 99999), Padding = new Padding(12, 12, 12, 8), BackColor = Color.FromArgb(248, 249, 251) };
                // Each filter row sits 40 pixels below the previous one; the tree at y = 178
                // starts below the fourth row, which begins at 134.
                int y = 14;
                var lblProv = new Label { Text = "地区:", Location = new Point(8, y + 4), AutoSize = true, Font = uiFont };
                state.cmbProv = new ComboBox { Location = new Point(56, y), Size = new Size(220, 28), DropDownStyle = ComboBoxStyle.DropDownList, Font = uiFont };
                y += 40;
                var lblInd = new Label { Text = "行业:", Location = new Point(8, y + 4), AutoSize = true, Font = uiFont };
                state.cmbInd = new ComboBox { Location = new Point(56, y), Size = new Size(220, 28), DropDownStyle = ComboBoxStyle.DropDownList, Font = uiFont };
                y += 40;
                var lblLib = new Label { Text = "专业:", Location = new Point(8, y + 4), AutoSize = true, Font = uiFont };
                var cmbLib = new ComboBox { Location = new Point(56, y), Size = new Size(220, 32), DropDownStyle = ComboBoxStyle.DropDownList, Font = uiFont };
                cmbLib.DisplayMember = "Display";
                state.cmbLib = cmbLib;
                // The drop-down list is wider than the 220-pixel box so long library names can be
                // read in the list.
                state.cmbLib.DropDownWidth = 520;
                y += 40;
                var lblKw = new Label { Text = "搜索:", Location = new Point(8, y + 4), AutoSize = true, Font = uiFont };
                state.txtKw = new TextBox { Location = new Point(56, y), Size = new Size(220, 28), Font = uiFont };
                leftPanel.Controls.AddRange(new Control[] { lblProv, state.cmbProv, lblInd, state.cmbInd, lblLib, state.cmbLib, lblKw, state.txtKw });
                state.dialog.Controls.Add(leftPanel);

                state.grid = DialogStyle.CreateGrid();
                state.grid.Location = new Point(320, 0);
                // The grid fills everything right of the panel, with a floor of 800 pixels; at the
                // initial 1344 width this gives 1024.
                state.grid.Size = new Size(Math.Max(800, state.dialog.ClientSize.Width - 320), state.dialog.ClientSize.Height);
                state.grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                state.grid.MultiSelect = false;
                state.grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                state.grid.Columns.Add("Sec", "章节号");
                state.grid.Columns.Add("Code", "编码");
                state.grid.Columns.Add("Name", "项目名称");
                state.grid.Columns.Add("Feature", "项目特征");
                state.grid.Columns.Add("Unit", "单位");
                state.grid.Columns.Add("CalcRule", "计算规则");
                state.grid.Columns.Add("WorkDesc", "工作内容");
                // Relative weights for the seven columns in the order added above; they sum to 14
                // and are turned into pixel widths by ApplyColumnWidths.
                state.colWeights = new double[] { 1.5, 1.2, 3d, 2.5, 0.8, 2.5, 2.5 };
                state.ApplyColumnWidths(state.grid.Width - 4);
                state.dialog.Controls.Add(state.grid);

                state.tree = new TreeView { Location = new Point(8, 178), Size = new Size(304, Math.Max(200, state.dialog.ClientSize.Height - 178)), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, Font = uiFont, HideSelection = false, ShowLines = true, BorderStyle = BorderStyle.None, BackColor = Color.White };
                leftPanel.Controls.Add(state.tree);
                try
                {
                    // If the library list fails to load, the dialog is never shown, and the
                    // finally block still disposes the form.
                    state.libs = IndustryLibraryDb.LoadLibraries();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("加载库列表失败: " + ex.Message, "行业清单库", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                state.dialog.Tag = state.libs;
                state._busyCascade = false;
                // Groups used only to prefix industry names in the industry combo; industries not
                // listed here appear without a group.
                state.indGroups = new (string Group, string[] Industries)[]
                {
                    ("建设工程", new[] { "建筑", "市政", "城轨", "地铁", "园林", "广东建筑" }),
                    ("交通工程", new[] { "公路", "铁路", "水运", "民航" }),
                    ("能源工程", new[] { "电力", "煤炭", "矿山", "石化", "冶金" }),
                    ("水利工程", new[] { "水利", "水工" }),
                    ("通信工程", new[] { "通信" }),
                    ("其他", new[] { "管廊" }),
                };
                state.filteredLibs = new List<LibraryInfo>();
                // Handlers are attached before FillProvinces so its selection of the first region
                // fires OnProvinceChanged, which fills the industry and library combos for the
                // first display.
                state.cmbProv.SelectedIndexChanged += state.OnProvinceChanged;
                state.cmbInd.SelectedIndexChanged += state.OnIndustryChanged;
                state.cmbLib.SelectedIndexChanged += state.OnLibraryChanged;
                state.cmbInd.Items.Clear();
                state.FillProvinces();
                // Industry is usable only once some region is selected; an empty library list
                // leaves no region and keeps it disabled.
                state.cmbInd.Enabled = state.SelectedProvince().Length > 0;
                state.treeCache = null;
                state.rootNodes = null;
                // An empty library id tells OnAfterSelect not to query until a library has been
                // opened.
                state.currentLibId = "";
                state.tree.BeforeExpand += state.OnBeforeExpand;
                state.tree.AfterSelect += state.OnAfterSelect;
                state.txtKw.KeyDown += state.OnKeywordKeyDown;
                state.grid.CellDoubleClick += state.OnGridCellDoubleClick;
                state.dialog.Resize += state.OnDialogResize;
                state.dialog.ResizeEnd += state.OnDialogResize;
                state.dialog.Shown += state.OnShown;
                state.grid.SizeChanged += state.OnGridSizeChanged;
                // Scaling runs after all controls exist so every child, including the grid and
                // tree, is scaled together before the dialog is shown.
                DialogStyle.ScaleToDpi(state.dialog, 0f);
                state.dialog.ShowDialog();
            }
            finally
            {
                // The form is disposed here whether ShowDialog returned normally or the method
                // left early after a load failure.
                if (state.dialog != null)
                {
                    state.dialog.Dispose();
                }
            }
        }

        /// <summary>
        /// Maps short region names to their full forms so libraries tagged either way fall under
        /// one combo entry; null or empty input is returned unchanged.
        /// </summary>
        internal static string NormalizeProvince(string parsed)
        {
            if (string.IsNullOrEmpty(parsed))
            {
                return parsed;
            }
            switch (parsed)
            {
                case "广东":
                    return "广东省";
                case "内蒙古":
                    return "内蒙古自治区";
                default:
                    return parsed;
            }
        }

        /// <summary>
        /// Returns a sort key for the region combo: lower keys come first, 全国 always first at 0,
        /// and any unlisted name gets 999 so it sorts after all listed ones, then by ordinal name.
        /// </summary>
        internal static int ProvinceOrder(string parsed)
        {
            parsed = NormalizeProvince(parsed);
            switch (parsed)
            {
                case "全国": return 0;
                case "北京市": return 11;
                case "天津市": return 12;
                case "河北省": return 13;
                case "山西省": return 14;
                case "内蒙古自治区": return 15;
                case "辽宁省": return 21;
                case "吉林省": return 22;
                case "黑龙江省": return 23;
                case "上海市": return 31;
                case "江苏省": return 32;
                case "浙江省": return 33;
                case "安徽省": return 34;
                case "福建省": return 35;
                case "江西省": return 36;
                case "山东省": return 37;
                case "河南省": return 41;
                case "湖北省": return 42;
                case "湖南省": return 43;
                case "广东省": return 44;
                case "广西壮族自治区": return 45;
                case "海南省": return 46;
                case "重庆市": return 50;
                case "四川省": return 51;
                case "贵州省": return 52;
                case "云南省": return 53;
                case "西藏自治区": return 54;
                case "陕西省": return 61;
                case "甘肃省": return 62;
                case "青海省": return 63;
                case "宁夏回族自治区": return 64;
                case "新疆维吾尔自治区": return 65;
                case "厦门市": return 355;
                case "深圳市": return 445;
                default: return 999;
            }
        }

        /// <summary>
        /// Prefers a parenthesised year, so "名称(2013)" gives 2013; failing that, the first bare
        /// 19xx or 20xx digit run is used, so "GB50500-2013" gives 2013. Names with neither give 0
        /// and so sort after all dated ones in FillLibraries.
        /// </summary>
        internal static int ExtractYear(string name)
        {
            Match m = Regex.Match(name, "\\((19|20)\\d{2}\\)");
            if (m.Success && m.Groups[1].Success)
            {
                return int.Parse(m.Value.Trim('(', ')'));
            }
            m = Regex.Match(name, "(19|20)\\d{2}");
            if (m.Success)
            {
                return int.Parse(m.Value);
            }
            return 0;
        }

        /// <summary>
        /// Uses 1024-based units with one decimal: 1572864 gives "1.5 MB", 2048 gives "2.0 KB", 500
        /// gives "500 B".
        /// </summary>
        internal static string FormatSize(long bytes)
        {
            if (bytes >= 1048576L)
            {
                return $"{bytes / 1048576d:0.0} MB";
            }
            if (bytes >= 1024L)
            {
                return $"{bytes / 1024d:0.0} KB";
            }
            return $"{bytes} B";
        }

        /// <summary>
        /// Holds every control and cache of one dialog and implements the cascade, tree loading,
        /// search, insert and resize handlers that operate on them.
        /// </summary>
        private sealed class LibraryDialogState
        {
            public double[] colWeights;
            public DataGridView grid;
            public ComboBox cmbInd;
            public ComboBox cmbProv;
            public List<LibraryInfo> libs;
            public (string Group, string[] Industries)[] indGroups;
            public ComboBox cmbLib;
            public List<LibraryInfo> filteredLibs;
            public TreeView tree;
            /// <summary>
            /// Set while one combo handler refills the others, so the SelectedIndexChanged events
            /// those refills raise return at once instead of re-running the cascade.
            /// </summary>
            public bool _busyCascade;
            /// <summary>
            /// Maps a parent category id to its children for the open library; the empty-string key
            /// holds the top-level categories. Null means no library tree is loaded.
            /// </summary>
            public Dictionary<string, List<CategoryNode>> treeCache;
            public List<TreeNode> rootNodes;
            public string currentLibId;
            public Form dialog;
            public TextBox txtKw;

            /// <summary>
            /// Splits totalWidth by the column weights, flooring each share and giving the rounding
            /// leftover to the code column. Example with 1020: shares 109, 87, 218, 182, 58, 182,
            /// 182 sum to 1018, so the code column gets 87 + 2 = 89.
            /// </summary>
            internal void ApplyColumnWidths(int totalWidth)
            {
                double sum = 0d;
                foreach (double w in colWeights)
                {
                    sum += w;
                }
                var widths = new int[colWeights.Length];
                int used = 0;
                for (int i = 0; i < colWeights.Length; i++)
                {
                    int w = (int)Math.Floor(totalWidth * colWeights[i] / sum);
                    widths[i] = w;
                    used += w;
                }
                widths[1] += totalWidth - used;
                // Auto sizing is switched off so the grid keeps the computed widths instead of
                // recalculating its own.
                grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                for (int k = 0; k < grid.Columns.Count && k < widths.Length; k++)
                {
                    grid.Columns[k].MinimumWidth = 40;
                    grid.Columns[k].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                    grid.Columns[k].Width = widths[k];
                }
                grid.Invalidate();
            }

            /// <summary>
            /// Industry entries may be shown as "group / industry"; this strips the group so the
            /// result compares equal to LibraryInfo.Industry, e.g. "交通工程 / 公路" gives "公路". No
            /// selection gives "".
            /// </summary>
            internal string SelectedIndustry()
            {
                if (cmbInd.SelectedIndex < 0)
                {
                    return "";
                }
                string text = cmbInd.Text;
                int sep = text.IndexOf(" / ");
                if (sep < 0)
                {
                    return text.Trim();
                }
                return text.Substring(sep + 3).Trim();
            }

            internal string SelectedProvince()
            {
                return cmbProv.SelectedItem as string ?? "";
            }

            internal void FillIndustries()
            {
                cmbInd.Items.Clear();
                string prov = SelectedProvince();
                cmbInd.Enabled = prov.Length > 0;
                if (prov.Length > 0)
                {
                    // Distinct industries of the libraries in the chosen region, compared after
                    // region normalisation and sorted by ordinal string order.
                    foreach (string ind in libs.Where(x => NormalizeProvince(x.Province) == prov).Select(x => x.Industry).Distinct().OrderBy(x => x, StringComparer.Ordinal))
                    {
                        // When no group lists the industry, FirstOrDefault yields a default tuple
                        // whose Group is null, so the plain industry name is added.
                        var group = indGroups.FirstOrDefault(g => g.Industries.Contains(ind));
                        cmbInd.Items.Add(group.Group != null ? group.Group + " / " + ind : ind);
                    }
                    if (cmbInd.Items.Count > 0)
                    {
                        // Selecting the first industry raises OnIndustryChanged; during a province
                        // change the busy flag makes it return immediately.
                        cmbInd.SelectedIndex = 0;
                    }
                }
                FillLibraries();
            }

            internal void FillProvinces()
            {
                cmbProv.Items.Clear();
                // Regions come from the loaded libraries after normalisation, ordered by
                // ProvinceOrder and then by ordinal name for equal keys.
                foreach (string prov in libs.Select(x => NormalizeProvince(x.Province)).Distinct().OrderBy(x => ProvinceOrder(x)).ThenBy(x => x, StringComparer.Ordinal))
                {
                    cmbProv.Items.Add(prov);
                }
                cmbProv.Enabled = true;
                if (cmbProv.Items.Count > 0)
                {
                    cmbProv.SelectedIndex = 0;
                }
            }

            /// <summary>
            /// Rebuilds the library combo for the current region and industry without selecting an
            /// entry, so no library opens until the user picks one. With either filter empty the
            /// list is emptied and the combo disabled.
            /// </summary>
            internal void FillLibraries()
            {
                cmbLib.Items.Clear();
                cmbLib.Text = "";
                string prov = SelectedProvince();
                string ind = SelectedIndustry();
                cmbLib.Enabled = prov.Length > 0 && ind.Length > 0;
                // Newest libraries first by the year found in their names, then by ordinal name;
                // filteredLibs mirrors the combo's items in the same order.
                filteredLibs = prov.Length > 0 && ind.Length > 0
                    ? libs.Where(x => NormalizeProvince(x.Province) == prov && x.Industry == ind)
                          .OrderByDescending(x => ExtractYear(x.Name))
                          .ThenBy(x => x.Name, StringComparer.Ordinal)
                          .ToList()
                    : new List<LibraryInfo>();
                foreach (LibraryInfo lib in filteredLibs)
                {
                    cmbLib.Items.Add(lib);
                }
            }

            internal void ClearResults()
            {
                tree.Nodes.Clear();
                grid.Rows.Clear();
            }

            /// <summary>
            /// Refills industries and libraries under the busy flag, then clears the tree and grid
            /// because they belonged to the previous region's library.
            /// </summary>
            internal void OnProvinceChanged(object sender, EventArgs e)
            {
                if (_busyCascade)
                {
                    return;
                }
                _busyCascade = true;
                FillIndustries();
                FillLibraries();
                _busyCascade = false;
                ClearResults();
            }

            internal void OnIndustryChanged(object sender, EventArgs e)
            {
                if (_busyCascade)
                {
                    return;
                }
                _busyCascade = true;
                FillLibraries();
                _busyCascade = false;
                ClearResults();
            }

            /// <summary>
            /// A cleared library combo yields an empty id and only clears the results; a real
            /// selection opens that library.
            /// </summary>
            internal void OnLibraryChanged(object sender, EventArgs e)
            {
                if (_busyCascade)
                {
                    return;
                }
                string libId = SelectedLibraryId();
                if (libId.Length > 0)
                {
                    OpenLibrary(libId);
                    return;
                }
                ClearResults();
            }

            internal string SelectedLibraryId()
            {
                var lib = cmbLib.SelectedItem as LibraryInfo;
                if (lib == null)
                {
                    return "";
                }
                return lib.Id;
            }

            /// <summary>
            /// Tree, category cache and current id are reset before the download check, so
            /// declining or failing a download leaves an empty tree with the new id recorded. An id
            /// not found in libs goes straight to LoadTree.
            /// </summary>
            internal void OpenLibrary(string libId)
            {
                tree.Nodes.Clear();
                treeCache = null;
                rootNodes = null;
                currentLibId = libId;
                LibraryInfo lib = libs.FirstOrDefault(x => x.Id == libId);
                if (lib != null && !lib.IsDownloaded)
                {
                    grid.Rows.Clear();
                    dialog.Text = $"行业清单检索 — 库「{lib.Name}」未下载（{FormatSize(lib.Size)}）";
                    if (MessageBox.Show($"清单库「{lib.Name}」尚未下载（{FormatSize(lib.Size)}）。\n\n点击「是」立即下载到本地缓存（无需二次弹窗）。", "按需加载", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    {
                        return;
                    }
                    // After a successful download the library is marked downloaded, so the tree
                    // loads at once without asking again.
                    if (DownloadLibrary(lib))
                    {
                        LoadTree(libId);
                        return;
                    }
                    dialog.Text = "行业清单检索 — 下载失败: " + lib.Name;
                    return;
                }
                LoadTree(libId);
            }

            /// <summary>
            /// Groups all categories by parent id, then creates only the top-level nodes; deeper
            /// levels are built on demand in OnBeforeExpand. Any load error is reported and leaves
            /// the tree empty.
            /// </summary>
            internal void LoadTree(string libId)
            {
                try
                {
                    List<CategoryNode> categories = IndustryLibraryDb.LoadCategories(libId);
                    treeCache = new Dictionary<string, List<CategoryNode>>();
                    foreach (CategoryNode cat in categories)
                    {
                        // Null and empty parent ids both map to the "" key, so either form counts
                        // as a top-level category.
                        string parent = string.IsNullOrEmpty(cat.ParentId) ? "" : cat.ParentId;
                        if (!treeCache.TryGetValue(parent, out var children))
                        {
                            treeCache[parent] = children = new List<CategoryNode>();
                        }
                        children.Add(cat);
                    }
                    var knownIds = new HashSet<string>(categories.Select(c => c.Id));
                    rootNodes = new List<TreeNode>();
                    if (treeCache.TryGetValue("", out var roots))
                    {
                        foreach (CategoryNode cat in roots)
                        {
                            rootNodes.Add(CreateNode(cat));
                        }
                    }
                    // Categories whose parent id matches no loaded category are also shown at top
                    // level, so they stay reachable from the tree.
                    foreach (KeyValuePair<string, List<CategoryNode>> pair in treeCache)
                    {
                        if (pair.Key != "" && !knownIds.Contains(pair.Key))
                        {
                            foreach (CategoryNode cat in pair.Value)
                            {
                                rootNodes.Add(CreateNode(cat));
                            }
                        }
                    }
                    tree.Nodes.AddRange(rootNodes.ToArray());
                    if (rootNodes.Count > 0)
                    {
                        // Expanding the first root raises BeforeExpand, which builds its children
                        // immediately.
                        rootNodes[0].Expand();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("加载目录树失败: " + ex.Message, "行业清单库", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            /// <summary>
            /// Label is the name prefixed by the section number unless the name already starts with
            /// it, e.g. section "0101" and name "土石方" give "0101  土石方"; an empty name shows just
            /// the section number.
            /// </summary>
            internal TreeNode CreateNode(CategoryNode cell)
            {
                string text = string.IsNullOrEmpty(cell.Name) ? cell.SectionNumber : cell.Name;
                if (!string.IsNullOrEmpty(cell.SectionNumber) && !text.StartsWith(cell.SectionNumber))
                {
                    text = cell.SectionNumber + "  " + text;
                }
                var node = new TreeNode(text) { Tag = cell };
                if (treeCache != null && treeCache.ContainsKey(cell.Id))
                {
                    // A blank placeholder child makes the node show an expand glyph;
                    // OnBeforeExpand swaps it for the real children.
                    node.Nodes.Add(new TreeNode(""));
                }
                return node;
            }

            /// <summary>
            /// Every expansion clears the node's children and rebuilds them from the cache,
            /// removing the placeholder on the first expansion. Nodes without a category tag, or
            /// expansion with no loaded cache, are left as they are.
            /// </summary>
            internal void OnBeforeExpand(object sender, TreeViewCancelEventArgs e)
            {
                var cat = e.Node.Tag as CategoryNode;
                if (cat != null && treeCache != null)
                {
                    e.Node.Nodes.Clear();
                    if (treeCache.TryGetValue(cat.Id, out var children))
                    {
                        foreach (CategoryNode child in children)
                        {
                            e.Node.Nodes.Add(CreateNode(child));
                        }
                    }
                }
            }

            internal void OnAfterSelect(object sender, TreeViewEventArgs e)
            {
                var cat = e.Node?.Tag as CategoryNode;
                if (cat != null && currentLibId.Length > 0)
                {
                    // Shows at most 1000 items of the selected category; the title records the
                    // category name and its full tree path.
                    ShowItems(IndustryLibraryDb.QueryItemsByCategory(currentLibId, cat.Id, 1000), $"目录: {cat.Name}（{e.Node.FullPath}）");
                }
            }

            /// <summary>
            /// Each row's Tag keeps the full BillItem so the double-click handler can use fields,
            /// such as the factor, that have no grid column.
            /// </summary>
            internal void ShowItems(List<BillItem> items, string note)
            {
                grid.Rows.Clear();
                if (!string.IsNullOrEmpty(note))
                {
                    dialog.Text = $"行业清单检索 — {note}（{items.Count} 条）";
                }
                foreach (BillItem item in items)
                {
                    int row = grid.Rows.Add(item.SectionNumber, item.ProjectCode, item.ProjectName, item.ProjectFeature, item.Unit, item.CalculationRule, item.WorkDesc);
                    grid.Rows[row].Tag = item;
                }
            }

            /// <summary>
            /// A keyword made only of digits searches by code, anything else by name, with up to
            /// 300 results. With no library selected the id is empty and the note marks the search
            /// as covering all libraries.
            /// </summary>
            internal void RunSearch()
            {
                string kw = txtKw.Text.Trim();
                if (kw.Length == 0)
                {
                    ShowItems(new List<BillItem>(), "请输入关键词");
                    return;
                }
                try
                {
                    bool byCode = kw.All(char.IsDigit);
                    List<BillItem> items = byCode ? IndustryLibraryDb.Search(SelectedLibraryId(), kw, null, 300) : IndustryLibraryDb.Search(SelectedLibraryId(), null, kw, 300);
                    string note = "搜索[" + (byCode ? "编码" : "名称") + "]: " + kw + (SelectedLibraryId().Length == 0 ? "（全部库）" : "");
                    // LastUndownloadedLibHits is read right after the Search call, so it reflects
                    // this search; the hint is added only when nothing was found.
                    if (items.Count == 0 && IndustryLibraryDb.LastUndownloadedLibHits > 0)
                    {
                        note += $"\u3000⚠ 另有 {IndustryLibraryDb.LastUndownloadedLibHits} 个规范库名称含「{kw}」但尚未下载, 请在左侧选对应规范后点下载查看";
                    }
                    ShowItems(items, note);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("检索失败: " + ex.Message, "行业清单库", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            internal void OnKeywordKeyDown(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    RunSearch();
                    // Marks the Enter as handled so it is not passed on to the text box as a key
                    // press after the search runs.
                    e.SuppressKeyPress = true;
                }
            }

            internal void OnGridCellDoubleClick(object sender, DataGridViewCellEventArgs e)
            {
                // Header clicks give a row index of -1 and are ignored, as are rows with an empty
                // code cell.
                if (e.RowIndex < 0 || e.RowIndex >= grid.Rows.Count || grid.Rows[e.RowIndex].Cells[1].Value == null)
                {
                    return;
                }
                try
                {
                    var item = grid.Rows[e.RowIndex].Tag as BillItem;
                    // Rows without a BillItem tag are rebuilt from the code, name, feature and
                    // unit cells, so such items carry no factor data.
                    if (item == null)
                    {
                        item = new BillItem();
                        item.ProjectCode = grid.Rows[e.RowIndex].Cells[1].Value?.ToString() ?? "";
                        item.ProjectName = grid.Rows[e.RowIndex].Cells[2].Value?.ToString() ?? "";
                        item.ProjectFeature = grid.Rows[e.RowIndex].Cells[3].Value?.ToString() ?? "";
                        item.Unit = grid.Rows[e.RowIndex].Cells[4].Value?.ToString() ?? "";
                    }
                    // Without a current sink the library code is used unchanged as the full code.
                    string fullCode = GeneralSink.Current?.BuildFullCode(item.ProjectCode) ?? item.ProjectCode;
                    string codeNote = item.ProjectCode.Length == 9 && item.ProjectCode.All(char.IsDigit)
                        ? "\n编码 = 特征码(" + item.ProjectCode + ") + 顺序码(自动生成, 项目内唯一)\n"
                        : "\n编码 = " + item.ProjectCode + "（行业编码, 本身完整, 直接使用）\n";
                    // The factor question is asked only for geometry factors whose text parses as
                    // a number.
                    bool hasFactor = item.FactorType == "geometry" && !string.IsNullOrEmpty(item.Factor) && double.TryParse(item.Factor, out _);
                    string factorNote = "";
                    if (hasFactor)
                    {
                        string question = $"⚠\uFE0F 该清单项规范计算规则含系数：×{item.Factor}\n\n"
                            + $"规则原文：{item.FactorSource}\n"
                            + $"（对应编码 {item.ProjectCode}）\n\n"
                            + "是否应用该系数到转换系数？\n[是] = 插入清单时自动填入转换系数 ×" + item.Factor
                            + "\n[否] = 不应用，按图元直接测量值计算";
                        if (MessageBox.Show(question, "规范系数提醒", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                        {
                            // Copying the factor into ConversionFactor is what makes TryInsert
                            // receive it; answering No leaves ConversionFactor as it was.
                            item.ConversionFactor = item.Factor;
                            factorNote = $"\n✔ 已应用规范系数 ×{item.Factor}（{item.FactorSource}）\n";
                        }
                        else
                        {
                            factorNote = "\n（未应用规范系数 ×" + item.Factor + "，按直接测量值计算）\n";
                        }
                    }
                    if (MessageBox.Show("将插入工程量清单:\n\n完整编码: " + fullCode + "\n项目名称: " + item.ProjectName + "\n计量单位: " + item.Unit + "\n" + (string.IsNullOrEmpty(item.ProjectFeature) ? "" : "项目特征: " + item.ProjectFeature + "\n") + codeNote + factorNote + "\n插入到当前清单管理面板选中节点下?", "插入工程量清单", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        IQuantityTreeSink sink = GeneralSink.Current;
                        // Inserting needs an open sink; otherwise the user is told how to open the
                        // quantity list panel.
                        if (sink == null || !sink.IsOpen)
                        {
                            MessageBox.Show("请先打开「工程量清单管理」面板（BIM算量 → 工程量清单管理）再插入。\n或直接运行命令 GCLQDGL。\n\n（该面板由「BIM算量」功能包提供；若未安装，请在桌面端「功能包」页安装。）", "插入清单", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else if (sink.TryInsert(fullCode, item.ProjectName, item.ProjectFeature, item.Unit, item.ConversionFactor))
                        {
                            MessageBox.Show("已插入清单项!\n完整编码: " + fullCode, "插入清单", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("插入清单失败: " + ex.Message, "行业清单库", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            /// <summary>
            /// Grid width minus 4 leaves room for the border; widths of 50 or less, as when the
            /// dialog is very small, are skipped.
            /// </summary>
            internal void OnDialogResize(object sender, EventArgs e)
            {
                int width = grid.Width - 4;
                if (width > 50)
                {
                    ApplyColumnWidths(width);
                }
            }

            internal void OnShown(object sender, EventArgs e)
            {
                // Posted with BeginInvoke so the widths are computed after the Shown event
                // finishes, using the grid size after layout and DPI scaling.
                dialog.BeginInvoke(new Action(() => OnDialogResize(null, EventArgs.Empty)));
            }

            internal void OnGridSizeChanged(object sender, EventArgs e)
            {
                OnDialogResize(null, EventArgs.Empty);
            }

            /// <summary>
            /// Downloads, decrypts and verifies a library, then stores it in the cache directory.
            /// Runs synchronously on the UI thread with a 120-second timeout, so Refresh is called
            /// first to paint the progress title. Any failure shows a warning and returns false.
            /// </summary>
            internal bool DownloadLibrary(LibraryInfo lib)
            {
                try
                {
                    dialog.Text = $"正在下载: {lib.Name}（{FormatSize(lib.Size)}）...";
                    dialog.Refresh();
                    Directory.CreateDirectory(IndustryLibraryDb.CacheDir);
                    using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) })
                    {
                        string url = IndustryLibraryDb.DownloadUrl(lib.File);
                        byte[] data = http.GetByteArrayAsync(url).GetAwaiter().GetResult();
                        byte[] plain = LibCrypto.DecryptBytes(data);
                        // The hash check runs only when the library lists a hash; it compares the
                        // lowercase hex SHA-256 of the decrypted bytes.
                        if (lib.Sha256.Length > 0)
                        {
                            using (SHA256 sha = SHA256.Create())
                            {
                                if (BitConverter.ToString(sha.ComputeHash(plain)).Replace("-", "").ToLowerInvariant() != lib.Sha256)
                                {
                                    throw new InvalidOperationException("SHA256 校验失败");
                                }
                            }
                        }
                        // The bytes are written exactly as downloaded, under the library's file
                        // name in the cache directory.
                        File.WriteAllBytes(Path.Combine(IndustryLibraryDb.CacheDir, lib.File), data);
                        IndustryLibraryDb.RefreshDownloadState();
                        // Setting the flag on this shared LibraryInfo lets later OpenLibrary calls
                        // for it skip the download prompt.
                        lib.IsDownloaded = true;
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("下载失败: " + ex.Message, "行业清单库", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
        }
    }
}
