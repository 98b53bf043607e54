/*
 * Lists every entry of the active drawing's named object dictionary in a sortable grid and can
 * open a detail window for any entry. Run reads the dictionary in one read-only transaction and
 * turns each entry into a DictEntry row. Sub-dictionaries show their child keys, Xrecords show
 * their values on one line, and other objects show only their type name. Double-clicking a row or
 * pressing the detail button passes the entry's name to ShowDictDetail. ShowDictDetail opens a
 * fresh transaction, looks the entry up again by that name and writes an indented tree into a
 * read-only text box.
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
    internal static class DumpNamedDictCommand
    {
        /// <summary>
        /// One grid row, built while the transaction is open so that no database object is touched
        /// after the commit.
        /// </summary>
        private class DictEntry
        {
            public string Name { get; set; }
            public string Type { get; set; }
            public string Detail { get; set; }
        }

        [CadCommand("DUMPDICT")]
        public static void Run()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // With no active document there is nothing to read, so the command ends quietly.
            if (doc is null) { return; }

            Database db = doc.Database;
            Editor ed = doc.Editor;

            var rows = new List<DictEntry>();

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The named object dictionary is only read, so a read-only open is enough and the
                // commit does not change the drawing.
                DBDictionary namedDict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);

                foreach (DBDictionaryEntry entry in namedDict)
                {
                    DBObject obj = tr.GetObject(entry.Value, OpenMode.ForRead);
                    // Entries fall into three cases: a nested dictionary, an Xrecord holding raw
                    // typed values, or any other object, which shows only its type name.
                    if (obj is DBDictionary subDict)
                    {
                        string preview = BuildSubDictPreview(subDict, tr);
                        // The type label carries the child count, so a sub-dictionary with three
                        // keys shows 3 in parentheses, and the preview lists those keys.
                        rows.Add(new DictEntry { Name = entry.Key, Type = $"子字典({subDict.Count})", Detail = preview });
                    }
                    else if (obj is Xrecord xrec)
                    {
                        rows.Add(new DictEntry { Name = entry.Key, Type = "Xrecord", Detail = FormatXrecordInline(xrec) });
                    }
                    else
                    {
                        // If the object comes back null, the fallback label is used instead of a
                        // type name.
                        rows.Add(new DictEntry { Name = entry.Key, Type = obj?.GetType().Name ?? "未知", Detail = "—" });
                    }
                }

                tr.Commit();
            }

            if (rows.Count == 0)
            {
                ed.WriteMessage("\n命名对象字典为空。");
                return;
            }

            ed.WriteMessage($"\n命名对象字典共 {rows.Count} 个条目。");

            // Rows are sorted by name with the default string comparison, and row numbers are
            // assigned after sorting, so numbering follows alphabetical order, not the
            // dictionary's own order.
            var sorted = rows.OrderBy(e => e.Name).ToList();

            var form = new Form
            {
                Text = $"命名对象字典（{sorted.Count} 项）",
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.Sizable,
                MinimizeBox = true,
                MaximizeBox = true
            };
            // The pixel sizes are passed through metrics.Dp, so the window keeps its proportions
            // when the display is scaled.
            var metrics = DialogStyle.Prepare(form);
            form.ClientSize = new Size(metrics.Dp(900), metrics.Dp(640));
            form.MinimumSize = new Size(metrics.Dp(520), metrics.Dp(360));

            var grid = DialogStyle.CreateGrid();
            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.ColumnCount = 4;
            // The fill weights add up to 100, so each column takes that percentage of the width:
            // 10, 35, 20 and 35.
            grid.Columns[0].HeaderText = "序号"; grid.Columns[0].FillWeight = 10f;
            grid.Columns[1].HeaderText = "字典名"; grid.Columns[1].FillWeight = 35f;
            grid.Columns[2].HeaderText = "类型"; grid.Columns[2].FillWeight = 20f;
            grid.Columns[3].HeaderText = "内容"; grid.Columns[3].FillWeight = 35f;

            for (int i = 0; i < sorted.Count; i++)
            {
                grid.Rows.Add(i + 1, sorted[i].Name, sorted[i].Type, sorted[i].Detail);
            }

            // A header double-click gives RowIndex -1 and is ignored. Column 1 holds the entry
            // name, which is the key used for the detail lookup.
            grid.CellDoubleClick += (_, e) =>
            {
                if (e.RowIndex < 0) { return; }
                string dictName = grid.Rows[e.RowIndex].Cells[1].Value?.ToString();
                if (string.IsNullOrEmpty(dictName)) { return; }
                ShowDictDetail(db, dictName);
            };

            var btnPanel = new Panel { Dock = DockStyle.Bottom, Height = metrics.Dp(42) };
            var btnDetail = DialogStyle.CreateButton("查看详情", metrics.Font);
            btnDetail.Click += (_, _) =>
            {
                if (grid.CurrentRow is null) { return; }
                string dictName = grid.CurrentRow.Cells[1].Value?.ToString();
                if (!string.IsNullOrEmpty(dictName))
                {
                    ShowDictDetail(db, dictName);
                }
            };
            btnPanel.Controls.Add(btnDetail);
            // The button is re-centred whenever the panel resizes, so it stays in the middle as
            // the form is stretched.
            btnPanel.SizeChanged += (_, _) =>
            {
                DialogStyle.LayoutCentered(btnPanel.Width, metrics.Dp(6), new Control[] { btnDetail }, 18);
            };

            form.Controls.Add(grid);
            form.Controls.Add(btnPanel);

            using (form)
            {
                Application.ShowModalDialog(form);
            }
        }

        /// <summary>
        /// The grid's transaction has already ended, so this re-opens the dictionary and finds the
        /// entry by name. If the entry no longer exists, no window appears.
        /// </summary>
        private static void ShowDictDetail(Database db, string dictName)
        {
            if (Application.DocumentManager.MdiActiveDocument is null) { return; }

            var lines = new List<string>();

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary namedDict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (!namedDict.Contains(dictName))
                {
                    // Committing a read-only transaction before the early return ends it cleanly
                    // without changing anything.
                    tr.Commit();
                    return;
                }

                DBObject targetObj = tr.GetObject(namedDict[dictName], OpenMode.ForRead);

                if (targetObj is DBDictionary subDict)
                {
                    lines.Add(dictName);
                    // Children start four spaces in, and each further nesting level adds four more
                    // spaces in CollectDictTree.
                    CollectDictTree(subDict, tr, lines, indent: "    ");
                }
                else if (targetObj is Xrecord xrec)
                {
                    lines.Add(dictName);
                    // A top-level Xrecord has its values indented by two spaces under its name.
                    AppendXrecordFields(xrec, lines, "  ");
                }

                tr.Commit();
            }

            // Entries that are neither dictionaries nor Xrecords add no lines, so no window opens
            // for them.
            if (lines.Count == 0) { return; }

            var form = new Form ();
            form.Text = "详情: " + dictName;
            form.StartPosition = FormStartPosition.CenterParent;
            form.FormBorderStyle = FormBorderStyle.Sizable;
            form.MinimizeBox = true;
            form.MaximizeBox = true;
            using (form)
            {
                var metrics = DialogStyle.Prepare(form);
                form.ClientSize = new Size(metrics.Dp(750), metrics.Dp(520));
                form.MinimumSize = new Size(metrics.Dp(420), metrics.Dp(300));
                var txtContent = new TextBox
                {
                    Text = string.Join(Environment.NewLine, lines),
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Both,
                    Dock = DockStyle.Fill,
                    Font = new Font("Consolas", 10)
                };
                form.Controls.Add(txtContent);
                form.ShowDialog();
            }
        }

        /// <summary>
        /// Recursively walks a dictionary in its stored order and adds one line per key. Children
        /// go one level deeper with four more spaces, so an Xrecord under a sub-dictionary gets its
        /// values at eight spaces.
        /// </summary>
        private static void CollectDictTree(DBDictionary dictionary, Transaction tr, List<string> lines, string indent)
        {
            foreach (DBDictionaryEntry entry in dictionary)
            {
                // An entry with a null object id cannot be opened, so only its key is listed.
                if (entry.Value.IsNull)
                {
                    lines.Add($"{indent}{entry.Key}");
                    continue;
                }

                DBObject obj = tr.GetObject(entry.Value, OpenMode.ForRead);
                if (obj is DBDictionary subDict)
                {
                    lines.Add($"{indent}{entry.Key}");
                    CollectDictTree(subDict, tr, lines, indent + "    ");
                }
                else if (obj is Xrecord xrec)
                {
                    lines.Add($"{indent}{entry.Key}");
                    AppendXrecordFields(xrec, lines, indent + "    ");
                }
                else
                {
                    lines.Add($"{indent}{entry.Key}");
                }
            }
        }

        /// <summary>
        /// Adds one line per typed value as the type code followed by the value. For example, code
        /// 1 with value "abc" becomes "1 abc". A null or empty Data adds nothing.
        /// </summary>
        private static void AppendXrecordFields(Xrecord xrec, List<string> lines, string indent)
        {
            using ResultBuffer buffer = xrec.Data;
            List<TypedValue> values = buffer?.Cast<TypedValue>().ToList() ?? new List<TypedValue>();

            if (values.Count == 0) { return; }

            foreach (TypedValue tv in values)
            {
                lines.Add($"{indent}{tv.TypeCode} {tv.Value}");
            }
        }

        /// <summary>
        /// Returns only the immediate child keys joined by single spaces. Deeper levels are left to
        /// the detail view.
        /// </summary>
        private static string BuildSubDictPreview(DBDictionary subDict, Transaction tr)
        {
            var children = new List<string>();
            foreach (DBDictionaryEntry child in subDict)
            {
                children.Add(child.Key);
            }
            return string.Join(" ", children);
        }

        /// <summary>
        /// Puts all of an Xrecord's typed values on one line as code-value pairs. Null or empty
        /// data gives an empty string.
        /// </summary>
        private static string FormatXrecordInline(Xrecord xrec)
        {
            using ResultBuffer buffer = xrec.Data;
            List<TypedValue> values = buffer?.Cast<TypedValue>().ToList() ?? new List<TypedValue>();
            if (values.Count == 0) { return ""; }

            var parts = values.Select(t => $"{t.TypeCode} {t.Value}");
            return string.Join(" ", parts);
        }
    }
}
