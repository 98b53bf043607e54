/*
 * Shows a flat node list as an owner-drawn, indented tree in a ListView, with expand/collapse
 * boxes and in-place text editing of cells. Subclasses supply the nodes, keys, depths and rows.
 * RenderTable rebuilds every row from AllNodes and hides any node whose key starts with a
 * collapsed key plus ".", so the hierarchy lives in dotted keys. AttachTreeEvents must run after
 * TreeList exists. Expander clicks toggle entries in Collapsed and re-render, while a double-click
 * puts one TextBox over a cell and hands its committed text to OnEditCommit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.Sdk.Panels
{
    /// <summary>
    /// 公共树表格/面板基类。
    ///
    /// 自绘 ListView + 展开/折叠 + 单元格编辑（双击）+ 文本输入对话框助手方法。
    /// 子类 override 少量 abstract 方法即可接入：
    ///   <see cref="AllNodes"/>, <see cref="GetNodeKey"/>, <see cref="GetFieldAt"/>, <see cref="GetCellValue"/>, <see cref="OnEditCommit"/>, <see cref="BuildRow"/>。
    /// </summary>
    public abstract class TreeDataPanelBase<TNode> : UserControl where TNode : class
    {
        protected ListView TreeList;
        protected Label TitleLabel;

        /// <summary>
        /// Holds the keys of nodes whose descendants are hidden. Entries survive every RenderTable
        /// call and change only through expander clicks or subclass code, and a key that no longer
        /// exists simply matches nothing.
        /// </summary>
        protected readonly HashSet<string> Collapsed = new HashSet<string>();
        private TextBox _editor;
        private ListViewItem _editItem;
        private int _editSubItem;
        /// <summary>
        /// Set while a commit runs, so a nested CommitEdit call returns without committing a second
        /// time.
        /// </summary>
        private bool _commitLock;
        /// <summary>
        /// -1 means the scale has not been measured yet; Scale fetches it on first use and caches
        /// it.
        /// </summary>
        private float _dpiScale = -1;

        protected abstract List<TNode> AllNodes { get; }
        protected abstract string GetNodeKey(TNode node);
        protected abstract int GetDepth(TNode node);
        protected abstract string GetFieldAt(int col);
        protected abstract string GetCellValue(TNode node, int col);
        protected abstract void OnEditCommit(TNode node, int col, string newValue);
        protected abstract ListViewItem BuildRow(TNode node);
        /// <summary>
        /// Index of the column that draws the node key with indentation and the expander, and the
        /// only column where clicks toggle collapse.
        /// </summary>
        protected virtual int LevelColumn { get { return 0; } }
        protected virtual bool HasChildNodes(TNode node) { return false; }
        protected virtual bool IsFieldReadOnly(string field) { return false; }
        protected virtual bool CanEdit(TNode node, int col) { return true; }
        protected virtual void FillRow(ListViewItem it, TNode node) { }
        protected virtual IComparer<TNode> RowComparer { get { return null; } }
        protected virtual string FormatTitle(int nodeCount) { return nodeCount + " 行"; }

        // ==================== 事件绑定 ====================

        protected void AttachTreeEvents()
        {
            TreeList.DrawColumnHeader += (b, c) =>
            {
                using (var br = new SolidBrush(Color.FromArgb(80, 80, 80)))
                    c.Graphics.FillRectangle(br, c.Bounds);
                TextRenderer.DrawText(c.Graphics, c.Header.Text, DialogStyle.UiFontBold, c.Bounds, Color.White, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
            // Left empty so that all painting happens per cell in DrawSubItem.
            TreeList.DrawItem += (b, c) => { };
            TreeList.DrawSubItem += DrawSubItem;
            TreeList.MouseClick += OnTreeMouseClick;
            TreeList.MouseDoubleClick += OnTreeDoubleClick;
        }

        private void DrawSubItem(object b, DrawListViewSubItemEventArgs c)
        {
            var it = c.Item;
            if (it == null) return;
            var n = it.Tag as TNode;
            bool sel = it.Selected;
            // Read-only fields get a light grey background unless the row is selected.
            bool rf = IsFieldReadOnly(GetFieldAt(c.ColumnIndex));
            using (var br = new SolidBrush(sel ? SystemColors.Highlight : (rf ? Color.FromArgb(248, 248, 248) : Color.White)))
                c.Graphics.FillRectangle(br, c.Bounds);
            c.Graphics.DrawLine(Pens.LightGray, c.Bounds.Right - 1, c.Bounds.Top, c.Bounds.Right - 1, c.Bounds.Bottom);
            var fg = sel ? SystemColors.HighlightText : SystemColors.ControlText;

            // Box side is Scale(14) and indent is Scale(4) + depth × side. At scale 1.0 and depth
            // 2 the box spans x 32 to 46 from the cell's left edge, and OnTreeMouseClick's hit
            // range uses the same formula.
            if (c.ColumnIndex == LevelColumn)
            {
                int depth = n == null ? 0 : GetDepth(n);
                int eb = Scale(14);
                int xOff = Scale(4) + depth * eb;
                bool expandable = n != null && HasChildNodes(n);
                var er = new Rectangle(c.Bounds.Left + xOff, c.Bounds.Top + (c.Bounds.Height - eb) / 2, eb, eb);
                if (expandable)
                {
                    c.Graphics.DrawRectangle(Pens.Gray, er);
                    // The horizontal stroke alone draws "−"; a collapsed node also gets the
                    // vertical stroke, which makes "+".
                    c.Graphics.DrawLine(Pens.Gray, er.Left + Scale(3), er.Top + er.Height / 2, er.Right - Scale(3), er.Top + er.Height / 2);
                    if (n != null && Collapsed.Contains(GetNodeKey(n)))
                        c.Graphics.DrawLine(Pens.Gray, er.Left + er.Width / 2, er.Top + Scale(3), er.Left + er.Width / 2, er.Bottom - Scale(3));
                }
                // The level column shows the node key rather than the sub-item text.
                string txt = n == null ? "" : GetNodeKey(n);
                int tx = er.Right + Scale(3);
                // Math.Max keeps the width non-negative when deep indentation pushes the text
                // start past the column's right edge.
                var tb = new Rectangle(tx, c.Bounds.Top, Math.Max(0, c.Bounds.Right - tx), c.Bounds.Height);
                TextRenderer.DrawText(c.Graphics, txt, it.Font, tb, fg, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
            else
            {
                var txt = it.SubItems[c.ColumnIndex].Text ?? "";
                TextRenderer.DrawText(c.Graphics, txt, it.Font, c.Bounds, fg, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
        }

        private void OnTreeMouseClick(object b, MouseEventArgs c)
        {
            if (c.Button != MouseButtons.Left) return;
            var hti = TreeList.HitTest(c.X, c.Y);
            var n = hti.Item?.Tag as TNode;
            if (n == null) return;
            var sub = hti.SubItem;
            if (sub == null) return;
            // Only the horizontal position is tested; any click in the row's height within the
            // expander's x span counts.
            if (ColFromX(hti.Item, c.X) != LevelColumn) return;
            int depth = GetDepth(n);
            var ib = hti.Item.GetBounds(ItemBoundsPortion.Entire);
            int exL = ib.Left + Scale(4) + depth * Scale(14);
            // The clickable span is inclusive at both ends, from exL to exL + Scale(14).
            if (c.X < exL || c.X > exL + Scale(14)) return;
            if (!HasChildNodes(n)) return;
            string k = GetNodeKey(n);
            // Toggles the collapsed state, then rebuilds the whole list so descendants appear or
            // vanish.
            if (Collapsed.Contains(k)) Collapsed.Remove(k); else Collapsed.Add(k);
            RenderTable();
        }

        private void OnTreeDoubleClick(object b, MouseEventArgs c)
        {
            var hti = TreeList.HitTest(c.X, c.Y);
            if (hti.Item == null || hti.SubItem == null) return;
            // The column comes from ColFromX, which walks the column widths, and not from the
            // hit-test sub-item.
            BeginCellEdit(hti.Item, ColFromX(hti.Item, c.X));
        }

        protected void BeginCellEdit(ListViewItem item, int col)
        {
            var n = item?.Tag as TNode;
            if (n == null) return;
            if (!CanEdit(n, col)) return;
            // Only one editor exists at a time, so a double-click during an edit is ignored.
            if (_editor != null) return;

            var rect = CellBounds(item, col);
            // The editor is seeded from GetCellValue, the same value CommitEdit later compares
            // against.
            _editor = new TextBox { Text = GetCellValue(n, col), Location = rect.Location, Size = new Size(rect.Width, rect.Height), BorderStyle = BorderStyle.FixedSingle };
            _editItem = item; _editSubItem = col;
            TreeList.Controls.Add(_editor);
            _editor.BringToFront(); _editor.Focus(); _editor.SelectAll();
            _editor.KeyDown += OnEditorKeyDown;
            // Losing focus commits, so clicking elsewhere saves the edit.
            _editor.LostFocus += (b, c) => CommitEdit();
        }

        private void CommitEdit()
        {
            if (_editor == null || _editItem == null) return;
            var n = _editItem.Tag as TNode; if (n == null) return;
            var ed = _editor; var col = _editSubItem;
            // The fields are cleared before the editor is removed and disposed, so a LostFocus
            // raised during removal finds _editor null and returns.
            _editor = null; _editItem = null;
            if (_commitLock) return;
            _commitLock = true;
            try
            {
                string txt = ed.Text == null ? "" : ed.Text.Trim();
                if (ed.Parent != null) ed.Parent.Controls.Remove(ed);
                ed.Dispose();
                string oldV = GetCellValue(n, col);
                // Empty or unchanged input is dropped, so the editor cannot clear a cell. Example:
                // typing "  12 " over "12" trims to "12", matches, and commits nothing.
                if (txt.Length == 0 || txt == oldV) return;
                // Nothing here re-renders after the commit, so refreshing the display is left to
                // OnEditCommit.
                OnEditCommit(n, col, txt);
            }
            finally { _commitLock = false; }
        }

        private void CancelEdit()
        {
            if (_editor == null) return;
            var ed = _editor;
            // Escape discards the text without calling OnEditCommit. The fields are nulled first
            // so the LostFocus handler's CommitEdit does nothing.
            _editor = null; _editItem = null;
            if (ed.Parent != null) ed.Parent.Controls.Remove(ed);
            ed.Dispose();
        }

        private void OnEditorKeyDown(object s, KeyEventArgs b)
        {
            // SuppressKeyPress keeps Enter and Escape from being processed further by the TextBox.
            if (b.KeyCode == Keys.Enter) { CommitEdit(); b.Handled = true; b.SuppressKeyPress = true; }
            else if (b.KeyCode == Keys.Escape) { CancelEdit(); b.Handled = true; b.SuppressKeyPress = true; }
        }

        // ==================== RenderTable ====================

        protected void RenderTable()
        {
            if (TreeList == null) return;
            TreeList.BeginUpdate();
            TreeList.Items.Clear();
            var nodes = AllNodes;
            // The list returned by AllNodes is sorted in place, so a subclass's backing list keeps
            // the new order.
            if (RowComparer != null) nodes.Sort(RowComparer);
            foreach (var n in nodes)
            {
                bool hidden = false;
                string key = GetNodeKey(n);
                foreach (var k in Collapsed)
                    if (key.StartsWith(k + ".")) { hidden = true; break; }
                if (hidden) continue;
                var it = BuildRow(n);
                FillRow(it, n);
                TreeList.Items.Add(it);
            }
            TreeList.EndUpdate();
            // The title counts all nodes, including hidden ones.
            if (TitleLabel != null) TitleLabel.Text = FormatTitle(nodes.Count);
        }

        /// <summary>
        /// Adds column widths from the item's left edge until x falls inside one; an x past the
        /// last column maps to the last column.
        /// </summary>
        protected int ColFromX(ListViewItem item, int x)
        {
            var ib = item.GetBounds(ItemBoundsPortion.Entire);
            int cx = ib.Left;
            for (int i = 0; i < TreeList.Columns.Count; i++)
            {
                cx += TreeList.Columns[i].Width;
                if (x < cx) return i;
            }
            return TreeList.Columns.Count - 1;
        }

        private int Scale(int px)
        {
            if (_dpiScale < 0) _dpiScale = DialogStyle.DpiScale(this);
            // Rounds to the nearest int, with a floor of 1 so no drawn size becomes zero. At scale
            // 1.5, 14 becomes 21, and 3 gives 4.5, which Math.Round's to-even rule turns into 4.
            return Math.Max(1, (int)Math.Round(px * _dpiScale));
        }

        protected Rectangle CellBounds(ListViewItem item, int col)
        {
            var ib = item.GetBounds(ItemBoundsPortion.Entire);
            int x = ib.Left;
            for (int i = 0; i < col && i < TreeList.Columns.Count; i++) x += TreeList.Columns[i].Width;
            // Falls back to a width of 80 when col is past the last column.
            int w = col < TreeList.Columns.Count ? TreeList.Columns[col].Width : 80;
            return new Rectangle(x, ib.Top, w, ib.Height);
        }

        /// <summary>
        /// Shows a one-field form dialog. Returns the trimmed text, or null on cancel or when the
        /// value is missing. A null prompt falls back to a default label.
        /// </summary>
        protected static string PromptText(string prompt, string title, string defaultValue = "")
        {
            var dlg = title;
            var fields = new[] { ParamField.Text("value", prompt ?? "名称", defaultValue ?? string.Empty) };
            using (var form = new FormDialog(dlg, fields, null, new FormDialogOptions { MinWidthEm = 24f }))
            {
                if (form.ShowDialog() != DialogResult.OK) return null;
                string v;
                return form.Values.TryGetValue("value", out v) ? v.Trim() : null;
            }
        }
    }
}
