// 项目模型树面板（MXXS）：按专业 → 构件类型列出模型空间里带建模 XData 的构件（ModelTreeCatalog.Scan），
// 双击构件或点「定位」在图上选中并缩放到它。
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.Modeling3D;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.Features.General
{
    /// <summary>
    /// Builds its controls in the constructor and fills the tree at once; later rebuilds happen
    /// only through Reload.
    /// </summary>
    internal sealed class ModelTreePanel : UserControl
    {
        private readonly TreeView _tree;
        private readonly Label _status;

        public ModelTreePanel()
        {
            Dock = DockStyle.Fill;
            Font = DialogStyle.UiFont;
            var m = DialogStyle.DialogMetrics.For(this);

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = m.Dp(38), Padding = new Padding(m.Dp(2)) };
            var refresh = new Button { Text = "刷新", AutoSize = true };
            var locate = new Button { Text = "定位", AutoSize = true };
            bar.Controls.Add(refresh);
            bar.Controls.Add(locate);
            _status = new Label { Dock = DockStyle.Bottom, Height = m.Dp(24), TextAlign = ContentAlignment.MiddleLeft };
            _tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false, FullRowSelect = true };

            refresh.Click += (_, _) => Reload();
            locate.Click += (_, _) => LocateSelected();
            // Only leaf rows, whose Tag is a ModelTreeRow, trigger locating; double-clicking a
            // group node just expands or collapses it as TreeView normally does.
            _tree.NodeMouseDoubleClick += (_, e) => { if (e.Node?.Tag is ModelTreeRow) LocateSelected(); };

            // The Fill tree is added before the top bar and bottom status label, so WinForms docks
            // those two first and the tree takes the space left between them.
            Controls.Add(_tree);
            Controls.Add(bar);
            Controls.Add(_status);
            // The tree is filled at once, from the drawing that is active when the panel is
            // created.
            Reload();
        }

        /// <summary>重新扫描当前图纸，重建树。</summary>
        internal void Reload()
        {
            var db = Application.DocumentManager.MdiActiveDocument?.Database;
            // With no active document the list is empty, so the tree is cleared and the status
            // shows the no-components text.
            var rows = db == null ? new List<ModelTreeRow>() : ModelTreeCatalog.Scan(db);
            _tree.BeginUpdate();
            _tree.Nodes.Clear();
            // GroupBy keeps the order in which Scan returns rows, so groups are not sorted; each
            // header shows its count, so a kind with 3 rows reads Key（3）.
            foreach (var discipline in rows.GroupBy(r => r.Discipline))
            {
                var dNode = _tree.Nodes.Add(discipline.Key + "（" + discipline.Count() + "）");
                foreach (var kind in discipline.GroupBy(r => r.KindTitle))
                {
                    var kNode = dNode.Nodes.Add(kind.Key + "（" + kind.Count() + "）");
                    foreach (var row in kind)
                        kNode.Nodes.Add(new TreeNode(row.Display) { Tag = row });
                }
                // Only discipline nodes are expanded; kind nodes stay collapsed.
                dNode.Expand();
            }
            _tree.EndUpdate();
            _status.Text = rows.Count == 0 ? "当前图纸没有建模构件" : $"共 {rows.Count} 个构件";
        }

        /// <summary>所选节点下的全部构件句柄（选中构件行时就是它自己）。</summary>
        internal List<string> SelectedHandles()
        {
            var handles = new List<string>();
            // Group nodes carry no Tag, so selecting a discipline collects the handles of every
            // row under all its kinds, while selecting a row collects just its own handle.
            void Collect(TreeNode node)
            {
                if (node.Tag is ModelTreeRow row) handles.Add(row.Handle);
                foreach (TreeNode child in node.Nodes) Collect(child);
            }
            if (_tree.SelectedNode != null) Collect(_tree.SelectedNode);
            return handles;
        }

        private void LocateSelected()
        {
            var handles = SelectedHandles();
            // With nothing selected the drawing is left untouched.
            if (handles.Count == 0) return;
            EntityLocator.Locate(handles, true);
        }
    }
}
