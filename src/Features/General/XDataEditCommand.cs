/*
 * The XEDIT command reads the extended data of the selected entities, shows it in an editable
 * table dialog, and writes changed entries back to the drawing. Selection leads to one
 * EntityXDataInfo per entity, whose ParseXData splits the raw buffer into plain values and handle
 * lists per application name. The same entities list is handed to the dialog and, after it closes
 * with OK, each entity's AppValues is compared with the dialog's InitialAppValues to decide what
 * to write in a second transaction. A locate request closes the dialog, zooms to the handles and
 * reopens it with the previous row selection restored. HandleViewDialog and AppInputDialog are the
 * small helper dialogs for viewing list handles and entering one column.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using DialogStyle = CadQuantityTakeoffToolbox.DialogStyle;
using EntityLocator = CadQuantityTakeoffToolbox.Features.Sdk.EntityLocator;
using FormDialog = CadQuantityTakeoffToolbox.FormDialog;
using FormDialogOptions = CadQuantityTakeoffToolbox.FormDialogOptions;
using Modeling3D = CadQuantityTakeoffToolbox.Modeling3D;
using XDataManager = CadQuantityTakeoffToolbox.XDataManager;

namespace CadQuantityTakeoffToolbox.Features.General;

/// <summary>
/// 图元属性 XEDIT 命令 —— 弹窗查看/修改图元的 XData。
/// </summary>
internal static class XDataEditCommand
{
    [Sdk.CadCommand("XEDIT")]
    public static void Run()
    {
        var doc = AcadApp.DocumentManager.MdiActiveDocument;
        // Without an active document there is no database or editor to work with, so the command
        // ends silently.
        if (doc == null) return;

        var ed = doc.Editor;
        var result = ed.GetSelection();
        // A cancelled or failed selection ends the command before any transaction is opened.
        if (result.Status != PromptStatus.OK) return;

        // ========== 1. 读取 XData ==========
        var entities = new List<EntityXDataInfo>();
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            foreach (SelectedObject sel in result.Value)
            {
                // Entities are opened only for reading here, and the whole XData buffer (every
                // application) is kept in XDataRaw for parsing.
                var ent = (Entity)tr.GetObject(sel.ObjectId, OpenMode.ForRead);
                var info = new EntityXDataInfo
                {
                    ObjectId = sel.ObjectId,
                    Handle = ent.Handle.ToString(),
                    EntityType = ent.GetType().Name,
                    XDataRaw = ent.XData,
                };
                // Parsing fills AppValues, IsList and ListValues, which the dialog and the write
                // step both rely on.
                info.ParseXData();
                entities.Add(info);
            }
            tr.Commit();
        }

        // ========== 2. 弹窗编辑（FormDialog）==========
        List<string>? restoreRows = null;
        // Each pass builds a fresh dialog over the same entities; the loop repeats only after a
        // locate request and ends on cancel or after writing.
        while (true)
        {
            var shouldRelocate = false;
            using var dialog = new XDataEditDialog(entities, restoreRows);
            // Cleared at once so a later pass restores rows only when a new locate request sets it
            // again.
            restoreRows = null;
            dialog.OnViewHandles += listValues =>
            {
                using var viewDlg = new HandleViewDialog(listValues);
                viewDlg.ShowDialog();
            };
            // Columns are every application name found in any entity, in first-seen order, unlike
            // the sorted list used for writing.
            dialog.OnExportCsv += () =>
            {
                using var sfd = new SaveFileDialog
                {
                    Filter = "CSV 文件|*.csv",
                    FileName = $"XData导出_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                    Title = "导出 XData 到 CSV",
                };
                if (sfd.ShowDialog() != DialogResult.OK) return;

                // The chosen file is overwritten, not appended, and written as UTF-8.
                using var sw = new StreamWriter(sfd.FileName, false, System.Text.Encoding.UTF8);
                // 标题行 — 句柄、类型，之后每个应用名一列
                var allAppNames = entities
                    .SelectMany(e => e.AppValues.Keys)
                    .Distinct().ToList();
                sw.WriteLine("句柄,类型," + string.Join(",", allAppNames.Select(EscCsv)));
                foreach (var e in entities)
                {
                    var row = new List<string> { EscCsv(e.Handle), EscCsv(e.EntityType) };
                    foreach (var an in allAppNames)
                    {
                        // An entity without a value for an application gets an empty cell, so
                        // every row has the same column count as the header.
                        row.Add(EscCsv(e.AppValues.GetValueOrDefault(an, "")));
                    }
                    sw.WriteLine(string.Join(",", row));
                }
                doc.Editor.WriteMessage($"\n✅ 已导出 {entities.Count} 个图元到 CSV。");
            };

            var dr = dialog.ShowDialog();
            // A locate request wins over the dialog result: the dialog is closed so the drawing
            // can be seen, then the loop reopens it.
            if (dialog.LocateRequestHandles is { Count: > 0 } list)
            {
                restoreRows = dialog.SelectedRowHandles;
                shouldRelocate = true;
                EntityLocator.Locate(dialog.LocateRequestHandles, false);
                continue;
            }
            // Any result other than OK leaves the drawing untouched.
            if (dr != DialogResult.OK)
            {
                ed.WriteMessage("\n❌ 已取消，未写入 DWG。");
                break;
            }

            // 所有应用名快照（表格中剩余的）
            var allApps = entities
                .SelectMany(e => e.AppValues.Keys)
                .Distinct()
                .OrderBy(a => a)
                .ToList();

            // 删除的应用名
            var deletedApps = dialog.OriginalAppNames.Where(a => !allApps.Contains(a)).ToList();

            // 统计
            int total = entities.Count, modified = 0, valueCount = 0, editedEntries = 0;
            // New names are those in the table now but absent when the dialog opened; they are
            // only counted for the summary.
            var newApps = allApps.Where(a => !dialog.OriginalAppNames.Contains(a)).ToList();
            var editedApps = new HashSet<string>();
            // valueCount includes every non-empty value, changed or not.
            foreach (var e in entities)
                foreach (var kv in e.AppValues)
                    if (!string.IsNullOrEmpty(kv.Value)) valueCount++;

            // ========== 3. 写入 XData ==========
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // 注册应用名
                foreach (var appName in allApps.Concat(deletedApps))
                    XDataManager.EnsureRegApps(tr, appName);

                foreach (var info in entities)
                {
                    // Every entity is opened for write, even one that ends up with no change.
                    var ent = (Entity)tr.GetObject(info.ObjectId, OpenMode.ForWrite);
                    var h = info.Handle;
                    // If the dialog has no initial values for this handle, origValues is null and
                    // every application is treated as new.
                    var origValues = dialog.InitialAppValues.GetValueOrDefault(h);
                    var currentValues = info.AppValues;
                    var anyChanges = false;

                    // 清除已删除的应用名 → 只写应用名，清空其数据
                    foreach (var name in deletedApps)
                    {
                        // A buffer holding only the application name replaces that application's
                        // data with nothing, removing its entries; this runs for each entity, so
                        // each entity counts as modified when any column was deleted.
                        var rb = new ResultBuffer(new TypedValue(1001, name));
                        ent.XData = rb;
                        anyChanges = true;
                    }

                    // 逐 app 比较：新增 / 编辑 / 不变
                    foreach (var appName in allApps)
                    {
                        // An application this entity does not carry is left as it is in the
                        // drawing.
                        if (!currentValues.ContainsKey(appName)) continue;
                        var currentVal = currentValues[appName] ?? "";
                        var origVal = origValues?.GetValueOrDefault(appName);

                        if (origVal != null && origVal == currentVal)
                            continue; // 值未改 → 跳过

                        // A new column whose cell stays empty is not written, so no empty entries
                        // are created.
                        if (origVal == null && string.IsNullOrEmpty(currentVal))
                            continue; // 新列但仍为空 → 跳过

                        // 写入
                        bool isList = info.IsList.GetValueOrDefault(appName);
                        var listValues = info.ListValues.GetValueOrDefault(appName);

                        // 构建 XData 属性
                        var rb = new ResultBuffer();
                        rb.Add(new TypedValue(1001, appName));

                        // List items come from ListValues as parsed; an application with no items
                        // falls back to a single 1000 value holding currentVal.
                        if (isList && listValues != null && listValues.Count > 0)
                        {
                            // The braces and 1005 handle entries match the layout ParseXData reads
                            // back as a list.
                            rb.Add(new TypedValue(1002, "{"));
                            foreach (var lv in listValues)
                                rb.Add(new TypedValue(1005, lv));
                            rb.Add(new TypedValue(1002, "}"));
                        }
                        else
                        {
                            rb.Add(new TypedValue(1000, currentVal));
                        }

                        // Assigning a buffer that starts with one application name replaces only
                        // that application's data on the entity.
                        ent.XData = rb;
                        anyChanges = true;
                        editedEntries++;
                        // Only columns that existed before count as edited; newly filled columns
                        // add to editedEntries alone.
                        if (origVal != null) editedApps.Add(appName);
                    }

                    if (anyChanges) modified++;
                }

                // If anything throws before this commit, the transaction is disposed uncommitted
                // and none of the writes are kept.
                tr.Commit();
            }

            // ========== 4. 结果 ==========
            ed.WriteMessage("\n────────────────────────────");
            ed.WriteMessage($"\n  图元总数：{total}   修改图元：{modified}");
            ed.WriteMessage($"\n  新增列：{newApps.Count}   删除列：{deletedApps.Count}   编辑列：{editedApps.Count}");
            ed.WriteMessage($"\n  数据值：{valueCount} 个   改动：{editedEntries} 个");
            ed.WriteMessage("\n────────────────────────────");
            break;
        }
    }

    /// <summary>
    /// Quotes a field only when it holds a comma, quote or newline, doubling inner quotes: a"b,c
    /// becomes "a""b,c".
    /// </summary>
    private static string EscCsv(string field)
    {
        if (field.Contains(',') || field.Contains('"') || field.Contains('\n'))
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        return field;
    }
}

// ========================================================================
// 数据模型
// ========================================================================

internal class EntityXDataInfo
{
    /// <summary>
    /// Identifies the entity for reopening it in the write transaction.
    /// </summary>
    public ObjectId ObjectId { get; set; }
    public string Handle { get; set; } = "";
    public string EntityType { get; set; } = "";
    public ResultBuffer? XDataRaw { get; set; }
    /// <summary>
    /// Per application name, the last 1000 string value found outside a list.
    /// </summary>
    public Dictionary<string, string> AppValues { get; set; } = new();
    public Dictionary<string, bool> IsList { get; set; } = new();
    /// <summary>
    /// Per application name, the 1005 handle strings found between the braces.
    /// </summary>
    public Dictionary<string, List<string>> ListValues { get; set; } = new();

    /// <summary>
    /// Walks the buffer once with the current application and an in-list flag. For 1001 A, 1000 x,
    /// 1001 B, 1002 {, 1005 1F, 1005 2A, 1002 }, it yields AppValues {A: x}, IsList {A: false, B:
    /// true} and ListValues {B: [1F, 2A]}.
    /// </summary>
    public void ParseXData()
    {
        AppValues.Clear();
        IsList.Clear();
        ListValues.Clear();

        // With no XData the three dictionaries stay empty, so the entity shows no values.
        if (XDataRaw == null) return;

        string? currentApp = null;
        bool inList = false;
        var currentListItems = new List<string>();

        foreach (TypedValue tv in XDataRaw)
        {
            // A new application name resets the list state so items never carry over between
            // applications.
            if (tv.TypeCode == 1001 && tv.Value != null)
            {
                currentApp = tv.Value.ToString();
                inList = false;
                currentListItems = new List<string>();
            }
            else if (tv.TypeCode == 1002)
            {
                if ("{" == tv.Value?.ToString()) { inList = true; continue; }
                if ("}" == tv.Value?.ToString())
                {
                    inList = false;
                    // A list closed before any application name is dropped.
                    if (string.IsNullOrEmpty(currentApp)) continue;
                    IsList[currentApp] = true;
                    // A copy is stored because the working list is cleared and reused for the next
                    // list.
                    ListValues[currentApp] = new List<string>(currentListItems);
                    currentListItems.Clear();
                    continue;
                }
            }
            else if (inList && tv.TypeCode == 1005)
            {
                // 1005 entries count only inside braces; elsewhere they are ignored.
                currentListItems.Add(tv.Value?.ToString() ?? "");
            }
            else if (!inList && tv.TypeCode == 1000 && !string.IsNullOrEmpty(currentApp))
            {
                // Later 1000 values overwrite earlier ones; values inside braces and other group
                // codes are skipped.
                AppValues[currentApp] = tv.Value?.ToString() ?? "";
                IsList[currentApp] = false;
            }
        }
    }
}

// ========================================================================
// 关联句柄列表弹窗
// ========================================================================

internal class HandleViewDialog : CadQuantityTakeoffToolbox.FormDialog
{
    /// <summary>
    /// Has no Cancel button; OK closes it and the list is only for viewing and locating.
    /// </summary>
    public HandleViewDialog(List<string> handles) : base("关联句柄列表", null, null, new CadQuantityTakeoffToolbox.FormDialogOptions
    {
        ShowCancel = false,
        OkText = "关闭",
        Hint = "双击一行可反查图元。",
        ExtraHeightEm = 20f,
        ExtraContent = metrics =>
        {
            var list = new ListBox
            {
                Font = metrics.Font
            };
            // A null handle list gives an empty list box.
            foreach (var h in handles ?? new List<string>())
            {
                list.Items.Add(h);
            }
            list.MouseDoubleClick += (_, __) =>
            {
                if (list.SelectedItem == null) return;
                var handle = list.SelectedItem.ToString() ?? "";
                var doc = AcadApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                try
                {
                    // Handles are parsed as hexadecimal; a text that does not parse throws and
                    // ends the handler through the empty catch, with no message.
                    var h = new Autodesk.AutoCAD.DatabaseServices.Handle(
                        long.Parse(handle, System.Globalization.NumberStyles.HexNumber));
                    // Passing false asks for the existing id only, so an unknown handle gives an
                    // id that fails the check below instead of a new one.
                    var id = doc.Database.GetObjectId(false, h, 0);
                    if (id.IsNull || !id.IsValid) return;
                    var parentForm = list.FindForm();
                    // The form is made fully transparent while locating so the drawing can be
                    // seen. It is shown again only if it still exists.
                    var prevOpacity = parentForm?.Opacity ?? 1d;
                    if (parentForm != null) parentForm.Opacity = 0;
                    try
                    {
                        EntityLocator.Locate(new List<string> { handle }, false);
                    }
                    finally
                    {
                        if (parentForm != null && !parentForm.IsDisposed)
                        {
                            parentForm.Opacity = prevOpacity;
                            parentForm.BringToFront();
                        }
                    }
                }
                catch { }
            };
            return list;
        }
    })
    {
    }
}

// ========================================================================
// 应用列输入弹窗
// ========================================================================

internal class AppInputDialog : CadQuantityTakeoffToolbox.FormDialog
{
    /// <summary>
    /// Empty when the field is missing, as for AppValue.
    /// </summary>
    public string AppName => Values.TryGetValue("name", out var v) ? v : string.Empty;
    public string AppValue => Values.TryGetValue("value", out var v) ? v : string.Empty;

    /// <summary>
    /// An empty name opens the dialog as "add column", any other name as "edit column".
    /// </summary>
    public AppInputDialog(string name, string value) : base(
        string.IsNullOrEmpty(name) ? "添加应用列" : "编辑应用列",
        new CadQuantityTakeoffToolbox.Modeling3D.ParamField[]
        {
            CadQuantityTakeoffToolbox.Modeling3D.ParamField.Text("name", "名称", name ?? string.Empty),
            CadQuantityTakeoffToolbox.Modeling3D.ParamField.Text("value", "值", value ?? string.Empty),
        },
        null,
        new CadQuantityTakeoffToolbox.FormDialogOptions
        {
            Hint = "名称 = XData 的注册应用名（1001 组码），值写 1000 组码。",
            MinWidthEm = 26f,
        })
    {
        // A name that is empty or whitespace only is refused with a warning and false is returned;
        // the value may be empty.
        Validate = dialog =>
        {
            if (dialog.Values.TryGetValue("name", out var v) && !string.IsNullOrWhiteSpace(v))
            {
                return true;
            }
            MessageBox.Show("名称不能为空。", "XData", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        };
    }
}
