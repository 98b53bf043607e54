/*
 * Turns a subclass's flat list of nodes into an owner-drawn, collapsible table with in-place cell
 * editing. A subclass supplies the nodes, their dotted keys, depth, cell text and row items,
 * assigns TreeList and TitleLabel, calls AttachTreeEvents once and then RenderTable. The Collapsed
 * key set is shared by three paths: the click handler toggles keys in it, RenderTable hides every
 * node under a collapsed key, and the level-column painter draws a plus or minus box from it.
 * Double-clicking a cell opens a TextBox over it; Enter or losing focus commits through
 * OnEditCommit, Esc discards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.Sdk.Panels
{
    /// <summary>
    /// 数据面板基类：层级表格的通用机制，供各类数据视图复用。
    ///
    /// 提供的通用能力：
    ///   1) 表格渲染：按层级键折叠、层级列缩进与展开/收起标记；
    ///   2) 自绘表头与单元格（选中高亮、只读列浅灰底、列格线）；
    ///   3) 原地编辑：双击触发，DPI 校正过的编辑框定位；
    ///      Enter / 失焦提交（值非空且变化才提交），Esc 取消。
    ///
    /// 子类自治的部分（数据条目类型、行构造、字段语义）。
    /// </summary>
    public abstract class TreeDataPanelBase<TNode> : UserControl where TNode : class
    {
        /// <summary>
        /// Set by the subclass before AttachTreeEvents runs; the event handlers dereference it
        /// without a null check, and only RenderTable tolerates null.
        /// </summary>
        protected ListView TreeList;
        /// <summary>
        /// Optional: RenderTable writes the title only when this is non-null.
        /// </summary>
        protected Label TitleLabel;

        // 折叠状态：稳定键集合（node key）
        protected readonly HashSet<string> Collapsed = new HashSet<string>();

        // 抽象契约

        /// <summary>当前视图的全部数据条目（表格体唯一数据源）。</summary>
        protected abstract List<TNode> AllNodes { get; }


        /// <summary>节点的稳定键（含层级标签，如 "1.2.3"），用于折叠/层级行键的匹配。</summary>
        protected abstract string GetNodeKey(TNode node);

        /// <summary>节点的层级深度（用于层级列缩进）。</summary>
        protected abstract int GetDepth(TNode node);

        /// <summary>第 col 列对应的字段名。</summary>
        protected abstract string GetFieldAt(int col);

        /// <summary>取单元格显示值。</summary>
        protected abstract string GetCellValue(TNode node, int col);

        /// <summary>编辑提交统一入口：直接落值，不再经二次弹窗。</summary>
        protected abstract void OnEditCommit(TNode node, int col, string newValue);

        /// <summary>构造一行（已含所有列）。</summary>
        protected abstract ListViewItem BuildRow(TNode node);

        // 虚拟成员

        /// <summary>层级列的索引；默认 0。</summary>
        protected virtual int LevelColumn => 0;

        /// <summary>是否是容器行（可折叠），影响行前"展开/收起"标记；默认无。</summary>
        protected virtual bool HasChildNodes(TNode node) => false;

        /// <summary>该字段是否只读；只读列以浅灰底色绘制。默认 false。</summary>
        protected virtual bool IsFieldReadOnly(string field) => false;

        /// <summary>按列判定能否编辑。默认全部允许。</summary>
        protected virtual bool CanEdit(TNode node, int col) => true;

        /// <summary>行构造后的附加处理；默认无操作。</summary>
        protected virtual void FillRow(ListViewItem it, TNode node) { }

        /// <summary>渲染时的行排序；null = 按原出现顺序</summary>
        protected virtual System.Collections.Generic.IComparer<TNode>? RowComparer => null;

        /// <summary>标题条文案；默认 "N 行"。</summary>
        protected virtual string FormatTitle(int nodeCount) => $"{nodeCount} 行";

        // 事件挂载

        /// <summary>挂载表格的通用事件（由子类 InitializeComponent/构造里调用一次）。</summary>
        protected void AttachTreeEvents()
        {
            // ListView raises DrawColumnHeader, DrawItem and DrawSubItem only when its OwnerDraw
            // is true, which is not set here.
            TreeList.DrawColumnHeader += OnDrawColumnHeader;
            // An empty DrawItem handler leaves each row's pixels to OnDrawSubItem, which fills
            // every cell's background itself.
            TreeList.DrawItem += (_, _) => { /* no-op，由 DrawColumnHeader/DrawSubItem 绘制 */ };
            TreeList.DrawSubItem += OnDrawSubItem;

            // A single click handles the collapse box and a double click opens the cell editor.
            TreeList.MouseClick += OnListMouseClick;
            TreeList.MouseDoubleClick += OnListDoubleClick;
        }

        // DPI 比例缓存（第一次算到 dpiScale 后写到此处，避免每次都重新计算）。
        private float _dpiScale = -1f;

        // 绘制
        private void OnDrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            // 表头深灰底 + 白字
            using (var headerBg = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(0x50, 0x50, 0x50)))
                e.Graphics.FillRectangle(headerBg, e.Bounds);
            // Header text is centred and cut with an ellipsis when the column is narrower than the
            // caption.
            TextRenderer.DrawText(e.Graphics, e.Header.Text, DialogStyle.UiFontBold,
                e.Bounds, System.Drawing.Color.White,
                TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter
                | TextFormatFlags.EndEllipsis);
        }

        /// <summary>
        /// Paints one cell: a background by selection, then read-only state, a one-pixel right
        /// border, then either the indented toggle box plus node key for the level column or the
        /// plain subitem text.
        /// </summary>
        private void OnDrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            var it = e.Item;
            if (it == null) return;

            // Rows whose Tag is not a TNode still paint, with depth 0, no toggle and empty key
            // text.
            var node = it.Tag as TNode;
            bool selected = it.Selected;
            // Read-only shading is decided per column through GetFieldAt, not per node.
            bool readOnly = IsFieldReadOnly(GetFieldAt(e.ColumnIndex));

            // 背景（只读列浅灰）
            using (var bgBrush = new System.Drawing.SolidBrush(
                selected ? System.Drawing.SystemColors.Highlight
                         : readOnly ? System.Drawing.Color.FromArgb(248, 248, 248)
                         : System.Drawing.Color.White))
                e.Graphics.FillRectangle(bgBrush, e.Bounds);

            // 列分隔线（仅右侧）
            e.Graphics.DrawLine(System.Drawing.Pens.LightGray,
                e.Bounds.Right - 1, e.Bounds.Top, e.Bounds.Right - 1, e.Bounds.Bottom);

            var fg = selected ? System.Drawing.SystemColors.HighlightText : System.Drawing.SystemColors.ControlText;

            if (e.ColumnIndex == LevelColumn)
            {
                // The indent grows one toggle width per level: at scale 1, depth 2 gives toggleX =
                // 4 + 2 × 14 = 32 px and a 14 px box centred vertically. OnListMouseClick repeats
                // this formula so its hit zone lines up with the drawn box.
                int depth = node == null ? 0 : GetDepth(node);
                int toggleSize = Dp(14);
                int toggleX = Dp(4) + depth * toggleSize;
                bool hasChild = node != null && HasChildNodes(node);

                var rect = new System.Drawing.Rectangle(
                    e.Bounds.Left + toggleX,
                    e.Bounds.Top + (e.Bounds.Height - toggleSize) / 2,
                    toggleSize, toggleSize);

                if (hasChild && node != null)
                {
                    e.Graphics.DrawRectangle(System.Drawing.Pens.Gray, rect);
                    e.Graphics.DrawLine(System.Drawing.Pens.Gray,
                        rect.Left + Dp(3), rect.Top + rect.Height / 2,
                        rect.Right - Dp(3), rect.Top + rect.Height / 2);
                    // The horizontal bar is always drawn; adding the vertical bar for a collapsed
                    // key turns the minus into a plus.
                    if (Collapsed.Contains(GetNodeKey(node)))
                        e.Graphics.DrawLine(System.Drawing.Pens.Gray,
                            rect.Left + rect.Width / 2, rect.Top + Dp(3),
                            rect.Left + rect.Width / 2, rect.Bottom - Dp(3));
                }

                // The level column shows the node key rather than the subitem text, starting 3
                // scaled pixels right of the box; Math.Max keeps the width from going negative in
                // a narrow column.
                string text = node == null ? "" : GetNodeKey(node);
                int textX = rect.Right + Dp(3);
                var textRect = new System.Drawing.Rectangle(
                    textX, e.Bounds.Top, Math.Max(0, e.Bounds.Right - textX), e.Bounds.Height);
                TextRenderer.DrawText(e.Graphics, text, it.Font, textRect, fg,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.Left
                    | TextFormatFlags.EndEllipsis);
                // Returning here keeps the level cell from being drawn again by the generic text
                // path below.
                return;
            }

            // 普通列
            string cellText = it.SubItems[e.ColumnIndex].Text ?? "";
            TextRenderer.DrawText(e.Graphics, cellText, it.Font, e.Bounds, fg,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Left
                | TextFormatFlags.EndEllipsis);
        }

        // 表格点击：折叠箭头
        private void OnListMouseClick(object sender, MouseEventArgs e)
        {
            // A click toggles only when it is a left click on a TNode row, inside the level column
            // and within the horizontal span of the box; the vertical position is not checked.
            if (e.Button != MouseButtons.Left) return;
            var hit = TreeList.HitTest(e.X, e.Y);
            var node = hit.Item?.Tag as TNode;
            if (node == null) return;
            if (hit.SubItem == null) return;
            // hit.SubItem only confirms that a cell was hit; the column index itself comes from
            // ColFromX.
            if (ColFromX(hit.Item!, e.X) != LevelColumn) return;

            int depth = GetDepth(node);
            var rect = CellBounds(hit.Item!, LevelColumn);
            int toggleX = rect.Left + Dp(4) + depth * Dp(14);
            if (e.X < toggleX || e.X > toggleX + Dp(14)) return;
            // Leaf nodes ignore clicks in the empty toggle area.
            if (!HasChildNodes(node)) return;
            string key = GetNodeKey(node);
            // Flipping the key's membership and rebuilding every row makes the node's descendants
            // appear or disappear.
            if (Collapsed.Contains(key)) Collapsed.Remove(key);
            else Collapsed.Add(key);
            RenderTable();
        }

        private void OnListDoubleClick(object sender, MouseEventArgs e)
        {
            var hit = TreeList.HitTest(e.X, e.Y);
            if (hit.Item == null || hit.SubItem == null) return;
            // Whether editing happens is left to BeginCellEdit, which checks the Tag, CanEdit and
            // any editor already open.
            BeginCellEdit(hit.Item, ColFromX(hit.Item, e.X));
        }

        // 编辑（双击）

        // 编辑状态
        private System.Windows.Forms.TextBox? _editBox;
        /// <summary>
        /// State of the single open editor: the row and column being edited, plus a reentry guard
        /// for CommitCellEdit.
        /// </summary>
        private ListViewItem? _editItem;
        private int _editCol;
        private bool _editBusy;

        /// <summary>在指定行的指定列里显示一个就地编辑框。</summary>
        protected void BeginCellEdit(ListViewItem item, int col)
        {
            // Returns quietly for non-node rows, for columns the subclass refuses, or while
            // another editor is open, so at most one TextBox exists at a time.
            var node = item?.Tag as TNode;
            if (node == null) return;
            if (!CanEdit(node, col)) return;
            if (_editBox != null) return; // 已经有一个在编辑中，先忽略新进来的双击

            // The box starts from GetCellValue rather than the drawn subitem text and covers the
            // rectangle computed from the column widths.
            var rect = CellBounds(item, col);

            var tb = new System.Windows.Forms.TextBox
            {
                Text = GetCellValue(node, col),
                Location = rect.Location,
                Size = new System.Drawing.Size(rect.Width, rect.Height),
                BorderStyle = BorderStyle.FixedSingle,
            };
            // 编辑框挂在表格上。
            _editBox = tb;
            _editItem = item;
            _editCol = col;
            // Added as a child of TreeList, because rect is in the list's client coordinates and
            // must place the box over the cell.
            TreeList.Controls.Add(_editBox);
            _editBox.BringToFront();
            _editBox.Focus();
            _editBox.SelectAll();
            _editBox.KeyDown += (s, e) =>
            {
                // SuppressKeyPress keeps Enter and Esc from reaching the TextBox as characters
                // after they have been handled.
                if (e.KeyCode == Keys.Enter) { CommitCellEdit(); e.Handled = true; e.SuppressKeyPress = true; }
                else if (e.KeyCode == Keys.Escape) { CancelCellEdit(); e.Handled = true; e.SuppressKeyPress = true; }
            };
            // Clicking elsewhere commits, just as Enter does.
            _editBox.LostFocus += (_, _) => CommitCellEdit();

        }

        /// <summary>
        /// Reads the trimmed text, removes and disposes the box, then calls OnEditCommit only if
        /// the text is non-empty and differs from GetCellValue; changing "3" to " 3 " trims back to
        /// "3" and commits nothing. An empty entry therefore never clears a cell.
        /// </summary>
        private void CommitCellEdit()
        {
            if (_editBox == null || !(_editItem?.Tag is TNode node)) return;
            var box = _editBox;
            int col = _editCol;
            // 先把标志位清掉，避免 _editBox.Parent.Controls.Remove 触发 LostFocus 重入
            _editBox = null;
            _editItem = null;
            // Blocks a nested commit entered while the body below is still running; the finally
            // block always clears it again.
            if (_editBusy) return;
            _editBusy = true;
            try
            {
                string newVal = (box.Text ?? "").Trim();
                if (box.Parent != null) box.Parent.Controls.Remove(box);
                box.Dispose();
                string oldVal = GetCellValue(node, col);
                if (newVal.Length == 0 || newVal == oldVal) return;
                OnEditCommit(node, col, newVal);
            }
            finally { _editBusy = false; }
        }

        /// <summary>
        /// Discards the typed text without calling OnEditCommit.
        /// </summary>
        private void CancelCellEdit()
        {
            if (_editBox == null) return;
            var box = _editBox;
            // 先清状态，避免移除编辑框时触发的 LostFocus 把取消变成提交
            _editBox = null;
            _editItem = null;
            if (box.Parent != null) box.Parent.Controls.Remove(box);
            box.Dispose();
        }

        // 单元格坐标 / 命中

        /// <summary>渲染整张表格</summary>
        protected void RenderTable()
        {
            // Does nothing until the subclass has created TreeList.
            if (TreeList == null) return;

            // BeginUpdate and EndUpdate wrap the whole clear-and-refill so the list repaints once.
            TreeList.BeginUpdate();
            TreeList.Items.Clear();

            var data = AllNodes;
            // List.Sort reorders the list that AllNodes returns in place, so if that is the
            // subclass's own storage its order changes for good.
            if (RowComparer != null) data.Sort(RowComparer);
            foreach (var d in data)
            {
                bool hidden = false;
                string p = GetNodeKey(d);
                foreach (var c in Collapsed)
                    if (p.StartsWith(c + ".")) { hidden = true; break; }
                if (hidden) continue;
                // Painting, toggling and editing read the node back from the row's Tag, so
                // BuildRow has to put the node there; FillRow then adds any extras.
                var it = BuildRow(d);
                FillRow(it, d);
                TreeList.Items.Add(it);
            }

            TreeList.EndUpdate();
            // The count covers all nodes, including those hidden by collapse.
            if (TitleLabel != null) TitleLabel.Text = FormatTitle(data.Count);
        }

        /// <summary>根据横坐标计算所在的列索引</summary>
        protected int ColFromX(ListViewItem item, int x)
        {
            // Walks the column widths from the row's left edge; a point past the last column maps
            // to the last column. With widths 100 and 80, x = left + 150 gives column 1.
            var r = item.GetBounds(ItemBoundsPortion.Entire);
            int left = r.Left;
            for (int c = 0; c < TreeList.Columns.Count; c++)
            {
                left += TreeList.Columns[c].Width;
                if (x < left) return c;
            }
            return TreeList.Columns.Count - 1;
        }

        /// <summary>把设计时约定的像素坐标按系统 DPI 缩放（设计尺寸基于 96 dpi）。</summary>
        private int Dp(int designPixels)
        {
            // 第一次算到 dpiScale 后写到实例字段，避免每次都重新计算。
            if (_dpiScale < 0f) _dpiScale = DialogStyle.DpiScale(this);
            // The scale is read once and cached, which is why _dpiScale starts below zero. Results
            // are at least 1 pixel: at scale 1.5, Dp(14) = 21 and Dp(4) = 6.
            return Math.Max(1, (int)Math.Round(designPixels * _dpiScale));
        }

        /// <summary>
        /// 计算某单元格的编辑矩形。
        /// </summary>
        protected System.Drawing.Rectangle CellBounds(ListViewItem item, int col)
        {
            // Same width walk as ColFromX; a column index beyond the list gets a fixed width of
            // 80, and its left edge stops after the last column.
            var r = item.GetBounds(ItemBoundsPortion.Entire);
            int left = r.Left;
            for (int i = 0; i < col && i < TreeList.Columns.Count; i++)
                left += TreeList.Columns[i].Width;
            int width = col < TreeList.Columns.Count
                ? TreeList.Columns[col].Width
                : 80;
            return new System.Drawing.Rectangle(left, r.Top, width, r.Height);
        }

        // 统一文本输入弹窗：构造简单的字段集合 + 统一的 FormDialog。
        protected static string? PromptText(string prompt, string title, string defaultValue = "")
        {
            // Builds a one-field dialog, with a default label when prompt is null. On OK it
            // returns the trimmed text, which can be empty; on cancel, or if the "value" key is
            // absent, it returns null.
            var fields = new[]
            {
                ParamField.Text("value", prompt ?? "名称", defaultValue ?? string.Empty),
            };
            var opts = new FormDialogOptions { MinWidthEm = 24f };
            using var dlg = new FormDialog(title, fields, options: opts);
            if (dlg.ShowDialog() != DialogResult.OK) return null;
            return dlg.Values.TryGetValue("value", out var v) ? v.Trim() : null;
        }
    }
}
