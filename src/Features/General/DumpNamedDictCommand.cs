/*
 * Reads the active drawing's named objects dictionary in one read-only transaction and builds one
 * row per top-level entry: its name, its kind, and a one-line preview. The preview is the
 * sub-dictionary's keys or the Xrecord's typed values. The rows are shown sorted by name in a
 * modal grid. Double-clicking a row or pressing the detail button passes only the row's name
 * string to ShowDictDetail. That method reopens the dictionary by that key in a new transaction
 * and shows a recursive, indented text tree in a second dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Features.Sdk;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace CadQuantityTakeoffToolbox.Features.General;

internal static class DumpNamedDictCommand
{
    [CadCommand("DUMPDICT")]
    public static void Run()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        // With no active document there is no database to read, so the command quietly does
        // nothing.
        if (doc == null) return;

        var db = doc.Database;
        var ed = doc.Editor;

        // Rows are collected as plain strings so the grid can be filled after the transaction has
        // ended.
        var entries = new List<DictEntry>();

        using (var tr = db.TransactionManager.StartTransaction())
        {
            var namedObjDict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            foreach (DBDictionaryEntry entry in namedObjDict)
            {
                var obj = tr.GetObject(entry.Value, OpenMode.ForRead);
                if (obj is DBDictionary subDict)
                {
                    var preview = BuildSubDictPreview(subDict, tr);
                    entries.Add(new DictEntry
                    {
                        Name = entry.Key,
                        Type = $"子字典({subDict.Count})",
                        Detail = preview,
                    });
                }
                else if (obj is Xrecord record)
                {
                    entries.Add(new DictEntry
                    {
                        Name = entry.Key,
                        Type = "Xrecord",
                        Detail = FormatXrecordInline(record),
                    });
                }
                else
                {
                    // Any other object type is listed by its .NET class name with a dash as its
                    // content.
                    entries.Add(new DictEntry { Name = entry.Key, Type = obj?.GetType().Name ?? "未知", Detail = "—" });
                }
            }
            // Only reads were made, so committing just ends the transaction cleanly before any UI
            // opens.
            tr.Commit();
        }

        // An empty dictionary is reported on the command line, and no dialog is shown.
        if (entries.Count == 0)
        {
            ed.WriteMessage("\n命名对象字典为空。");
            return;
        }

        ed.WriteMessage($"\n命名对象字典共 {entries.Count} 个条目。");

        // 排序并创建对话框
        var sorted = entries.OrderBy(e => e.Name).ToList();

        using var form = new Form
        {
            Text = $"命名对象字典（{sorted.Count} 项）",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.Sizable,
            MinimizeBox = true,
            MaximizeBox = true,
        };
        var metrics = DialogStyle.Prepare(form);
        form.ClientSize = new System.Drawing.Size(metrics.Dp(900), metrics.Dp(640));
        form.MinimumSize = new System.Drawing.Size(metrics.Dp(520), metrics.Dp(360));

        var grid = DialogStyle.CreateGrid();
        grid.Dock = DockStyle.Fill;
        grid.ReadOnly = true;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.ColumnCount = 4;
        grid.Columns[0].HeaderText = "序号";
        grid.Columns[0].FillWeight = 10;
        grid.Columns[1].HeaderText = "字典名";
        grid.Columns[1].FillWeight = 35;
        grid.Columns[2].HeaderText = "类型";
        grid.Columns[2].FillWeight = 20;
        grid.Columns[3].HeaderText = "内容";
        grid.Columns[3].FillWeight = 35;

        for (int i = 0; i < sorted.Count; i++)
        {
            // The first column is a one-based position in the sorted list, not an index into the
            // dictionary.
            grid.Rows.Add(i + 1, sorted[i].Name, sorted[i].Type, sorted[i].Detail);
        }

        grid.CellDoubleClick += (_, e) =>
        {
            // A double-click on the header row gives RowIndex -1, so it is ignored.
            if (e.RowIndex < 0) return;
            // Column 1 holds the dictionary key, which is the only link back to the database
            // object.
            var dictName = grid.Rows[e.RowIndex].Cells[1].Value?.ToString();
            if (string.IsNullOrEmpty(dictName)) return;
            ShowDictDetail(db, dictName);
        };

        var bottomPanel = new Panel { Dock = DockStyle.Bottom, Height = metrics.Dp(42) };
        var btnDetail = DialogStyle.CreateButton("查看详情", metrics.Font);
        btnDetail.Click += (_, _) =>
        {
            if (grid.CurrentRow == null) return;
            var dictName = grid.CurrentRow.Cells[1].Value?.ToString();
            if (!string.IsNullOrEmpty(dictName)) ShowDictDetail(db, dictName);
        };
        bottomPanel.Controls.Add(btnDetail);
        // The button is re-centred every time the bottom panel is resized.
        bottomPanel.SizeChanged += (_, _) =>
        {
            DialogStyle.LayoutCentered(bottomPanel.Width, metrics.Dp(6), new Control[] { btnDetail }, 18);
        };

        form.Controls.Add(grid);
        form.Controls.Add(bottomPanel);
        Application.ShowModalDialog(form);
    }

    private static void ShowDictDetail(Database db, string dictName)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        var lines = new List<string>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var namedObjDict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            // If the key is gone because the drawing changed after the grid was built, the method
            // returns without showing a dialog.
            if (!namedObjDict.Contains(dictName))
            {
                tr.Commit();
                return;
            }
            var obj = tr.GetObject(namedObjDict.GetAt(dictName), OpenMode.ForRead);
            // For other object types, nothing is added to lines, so the empty check below skips
            // the dialog.
            if (obj is DBDictionary subDict)
            {
                lines.Add($"{dictName}");
                // Top-level children are indented four spaces under the name line, and each deeper
                // level adds four more.
                CollectDictTree(subDict, tr, lines, "    ");
            }
            else if (obj is Xrecord xrec)
            {
                lines.Add($"{dictName}");
                // Xrecord fields at the top level use a two-space indent, but inside the tree they
                // get four spaces more than their key.
                AppendXrecordFields(xrec, lines, "  ");
            }
            tr.Commit();
        }

        if (lines.Count == 0) return;

        using var form = new Form();
        form.Text = $"详情: {dictName}";
        form.StartPosition = FormStartPosition.CenterScreen;
        form.FormBorderStyle = FormBorderStyle.Sizable;
        form.MinimizeBox = true;
        form.MaximizeBox = true;
        var metrics = DialogStyle.Prepare(form);
        form.ClientSize = new System.Drawing.Size(metrics.Dp(750), metrics.Dp(520));
        form.MinimumSize = new System.Drawing.Size(metrics.Dp(420), metrics.Dp(300));

        var tb = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            Dock = DockStyle.Fill,
            Text = string.Join(Environment.NewLine, lines),
            Font = new System.Drawing.Font("Consolas", 10),
        };
        form.Controls.Add(tb);
        form.ShowDialog();
    }

    private static void CollectDictTree(DBDictionary dictionary, Transaction tr, List<string> lines, string indent)
    {
        foreach (DBDictionaryEntry entry in dictionary)
        {
            // An entry with a null object id cannot be opened, so only its key is printed.
            if (entry.Value.IsNull)
            {
                lines.Add(indent + entry.Key);
                continue;
            }

            var obj = tr.GetObject(entry.Value, OpenMode.ForRead);
            if (obj is DBDictionary subDict)
            {
                lines.Add(indent + entry.Key);
                // Recursion follows nested dictionaries until it reaches an entry that is not a
                // dictionary, and the same transaction is reused for every level.
                CollectDictTree(subDict, tr, lines, indent + "    ");
            }
            else if (obj is Xrecord xrec)
            {
                lines.Add(indent + entry.Key);
                AppendXrecordFields(xrec, lines, indent + "    ");
            }
            else
            {
                lines.Add(indent + entry.Key);
            }
        }
    }

    private static void AppendXrecordFields(Xrecord xrec, List<string> lines, string indent)
    {
        // Data returns a result buffer, which the using declaration disposes when the method ends.
        using var data = xrec.Data;
        // If Data is null, the conditional cast yields null, and the next line replaces it with an
        // empty list.
        var values = (data as System.Collections.IEnumerable)?.Cast<TypedValue>().ToList();
        values ??= new List<TypedValue>();

        if (values.Count == 0) return;

        foreach (var tv in values)
        {
            // Each typed value becomes one line, its DXF type code followed by its value, such as
            // "1 text".
            lines.Add($"{indent}{tv.TypeCode} {tv.Value}");
        }
    }

    private static string BuildSubDictPreview(DBDictionary subDict, Transaction tr)
    {
        var keys = new List<string>();
        foreach (DBDictionaryEntry entry in subDict)
        {
            keys.Add(entry.Key);
        }
        // Only the direct keys are listed, joined by single spaces. Nested contents are left to
        // the detail view.
        return string.Join(" ", keys);
    }

    private static string FormatXrecordInline(Xrecord xrec)
    {
        using var data = xrec.Data;
        var values = (data as System.Collections.IEnumerable)?.Cast<TypedValue>().ToList();
        values ??= new List<TypedValue>();
        // An Xrecord with no data gets an empty Content cell.
        if (values.Count == 0) return "";
        return string.Join(" ", values.Select(t => $"{t.TypeCode} {t.Value}"));
    }

    /// <summary>
    /// Holds one grid row's three display strings.
    /// </summary>
    private class DictEntry
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Detail { get; set; }
    }
}
