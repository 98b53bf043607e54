/*
 * Lists the registered application names of the active drawing's extended data, with their
 * handles, in a fixed-size grid. Names and handles are read in one read-only transaction into two
 * lists that match by index. Both lists are sorted by name before the grid is filled. Two buttons
 * copy the selected names or all names to the clipboard and report the count on the command line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

using CadQuantityTakeoffToolbox.Features.Sdk;

using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace CadQuantityTakeoffToolbox.Features.General
{
    internal static class ListRegAppsCommand
    {
        [CadCommand("LCZCYY")]
        public static void Run()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null) { return; }

            Database db = doc.Database;
            Editor ed = doc.Editor;

            // These two lists match by index: handles[i] belongs to names[i].
            var names = new List<string>();
            var handles = new List<string>();

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                RegAppTable regAppTable = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
                foreach (ObjectId id in regAppTable)
                {
                    RegAppTableRecord rec = (RegAppTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    names.Add(rec.Name);
                    handles.Add(rec.Handle.ToString());
                }
                tr.Commit();
            }

            // The count is printed before the empty check, so a drawing with no names still
            // reports zero before the second message.
            ed.WriteMessage($"\n当前 DWG 共注册 {names.Count} 个 XData 应用名。");

            if (names.Count == 0)
            {
                ed.WriteMessage($"\n该 DWG 无任何 XData 注册应用。");
                return;
            }

            var sorted = names.OrderBy(n => n).ToList();
            // The names and handles are paired and sorted by the same name key. OrderBy is a
            // stable sort with the same comparer as the previous line, so sortedHandles[i] always
            // lines up with sorted[i].
            var sortedHandles = names.Zip(handles).OrderBy(x => x.First).Select(x => x.Second).ToList();

            using var form = new Form
            {
                Text = $"注册应用列表（{sorted.Count} 项）",
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false
            };
            var metrics = DialogStyle.Prepare(form);
            form.ClientSize = new Size(metrics.Dp(500), metrics.Dp(400));

            var grid = DialogStyle.CreateGrid();
            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            // Multi-select lets the copy button take several rows at once.
            grid.MultiSelect = true;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.ColumnCount = 3;
            grid.Columns[0].HeaderText = "序号"; grid.Columns[0].FillWeight = 12f;
            grid.Columns[1].HeaderText = "应用名"; grid.Columns[1].FillWeight = 58f;
            grid.Columns[2].HeaderText = "Handle"; grid.Columns[2].FillWeight = 30f;

            for (int i = 0; i < sorted.Count; i++)
            {
                grid.Rows.Add(i + 1, sorted[i], sortedHandles[i]);
            }

            var btnPanel = new Panel { Dock = DockStyle.Bottom, Height = metrics.Dp(42) };
            var btnCopy = DialogStyle.CreateButton("复制选中", metrics.Font);
            var btnCopyAll = DialogStyle.CreateButton("复制全部", metrics.Font);
            btnCopy.Click += (_, _) =>
            {
                // Only column 1, the application name, is copied, one name per line. Handles are
                // left out, and empty cells are skipped.
                var sel = grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Cells[1].Value?.ToString()).Where(s => !string.IsNullOrEmpty(s)).ToList();
                // With nothing selected the clipboard is left unchanged and no message is printed.
                if (sel.Count > 0)
                {
                    System.Windows.Forms.Clipboard.SetText(string.Join(Environment.NewLine, sel));
                    ed.WriteMessage($"\n已复制 {sel.Count} 项到剪贴板。");
                }
            };
            btnCopyAll.Click += (_, _) =>
            {
                // Copies the name-sorted list, not the grid's current row order, with one name per
                // line.
                System.Windows.Forms.Clipboard.SetText(string.Join(Environment.NewLine, sorted));
                ed.WriteMessage($"\n已复制全部 {sorted.Count} 项到剪贴板。");
            };
            btnPanel.Controls.AddRange(new Control[] { btnCopy, btnCopyAll });
            btnPanel.SizeChanged += (_, _) => DialogStyle.LayoutCentered(btnPanel.Width, metrics.Dp(6), new Control[] { btnCopy, btnCopyAll }, 18);

            form.Controls.Add(grid);
            form.Controls.Add(btnPanel);

            Application.ShowModalDialog(form);
        }
    }
}
