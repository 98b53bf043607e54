/*
 * Runs the XEDIT command: the user selects entities, each entity's extended data is read into one
 * EntityXDataInfo, and an editing dialog is shown over that shared list. CSV export and handle
 * viewing run as dialog callbacks that read the same list. A locate request closes the dialog,
 * zooms to the requested entities and reopens it with the previous rows selected. On OK, the list
 * is compared with the dialog's initial values and only removed or changed applications are
 * written back in one transaction, followed by a command-line summary. HandleViewDialog lists
 * linked handles, and AppInputDialog collects one application name and value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using CadQuantityTakeoffToolbox.Features.Sdk
;
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.PluginKit;
using CadQuantityTakeoffToolbox.UI;
using System.Windows.Forms;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.Features.General
{
    /// <summary>实体XData查看与编辑工具
    /// 
    /// 功能：
    /// 1. 查看选中实体的XData
    /// 2. 编辑选中实体的XData（新增、修改、删除应用列）
    /// 3. 查看选中实体关联的句柄，并可双击反查图元
    /// 4. 导出XData到CSV
    /// 
    /// 命令：XEDIT
    /// </summary>
internal static class XDataEditCommand
{
    [CadCommand("XEDIT")]
    public static void Run()
    {
        var doc = AcApp.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        Editor ed = doc.Editor;

        PromptSelectionResult psr = CadPrompt.Select(ed, "要编辑 XData 的图元");
        if (psr.Status != PromptStatus.OK) return;

        // ── 1. 收集数据 ───────────────────────────────────────────
        List<EntityXDataInfo> entities = new();
        // This read-only transaction only snapshots handle, type and raw XData; nothing is
        // modified, and the later write happens in a separate transaction.
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            foreach (SelectedObject so in psr.Value)
            {
                var ent = (Entity)tr.GetObject(so.ObjectId, OpenMode.ForRead);
                var info = new EntityXDataInfo
                {
                    ObjectId   = so.ObjectId,
                    Handle     = ent.Handle.ToString(),
                    EntityType = ent.GetType().Name,
                    XDataRaw   = ent.XData
                };
                // Parsing fills AppValues, IsList and ListValues from XDataRaw, so these
                // dictionaries describe the drawing state as it was before the dialog opened.
                info.ParseXData();
                entities.Add(info);
            }
            tr.Commit();
        }

        // ── 2. 显示编辑窗口循环（支持定位后返回窗口）──────────
        List<string>? restoreSelectedHandles = null;

        bool needReopen;
        do
        {
            needReopen = false;

            // The same entities list is passed on every pass of the loop, so a reopened dialog
            // starts from the list's current contents rather than from the drawing.
            using (var dialog = new XDataEditDialog(entities, restoreSelectedHandles))
            {
                // Cleared right after construction so the remembered selection is applied to only
                // one reopened dialog.
                restoreSelectedHandles = null;

                dialog.OnViewHandles += (listValues) =>
                {
                    using var handleDialog = new HandleViewDialog(listValues);
                    handleDialog.ShowDialog();
                };

                dialog.OnExportCsv += () =>
                {
                    using var saveDialog = new SaveFileDialog
                    {
                        Filter    = "CSV 文件|*.csv",
                        FileName  = "XData导出.csv",
                        Title     = "导出 XData 到 CSV"
                    };
                    if (saveDialog.ShowDialog() != DialogResult.OK) return;

                    // Encoding.UTF8 makes StreamWriter emit a byte order mark before the header
                    // row.
                    using (var writer = new StreamWriter(saveDialog.FileName, false, System.Text.Encoding.UTF8))
                    {
                        // Columns are the distinct application names in first-seen order across
                        // all entities; an entity without a given application gets an empty cell.
                        var appNames = entities
                            .SelectMany(e => e.AppValues.Keys)
                            .Distinct()
                            .ToList();

                        writer.WriteLine("句柄,类型," + string.Join(",", appNames.Select(EscCsv)));

                        foreach (var e in entities)
                        {
                            var rowCols = new List<string>
                            {
                                EscCsv(e.Handle),
                                EscCsv(e.EntityType)
                            };
                            foreach (var name in appNames)
                            {
                                var val = e.AppValues.GetValueOrDefault(name, "");
                                rowCols.Add(EscCsv(val));
                            }
                            writer.WriteLine(string.Join(",", rowCols));
                        }
                    }

                    ed.WriteMessage($"\n✅ 已导出 {entities.Count} 个图元到 CSV。");
                };

                var result = dialog.ShowDialog();

                // A locate request takes priority over the dialog result: the selection is
                // remembered, the entities are located, and continue jumps to the loop condition
                // with needReopen true. The using block disposes this dialog before the next one
                // is built.
                if (dialog.LocateRequestHandles != null && dialog.LocateRequestHandles.Count > 0)
                {
                    restoreSelectedHandles = dialog.SelectedRowHandles;
                    needReopen = true;
                    EntityLocator.Locate(dialog.LocateRequestHandles);
                    continue;
                }

                if (result == DialogResult.OK)
                {
                    // ── 3. 确定编辑范围：所有应用·新增·删除 ──────────
                    var allApps    = entities.SelectMany(e => e.AppValues.Keys).Distinct().OrderBy(a => a).ToList();
                    // An application counts as removed only when no entity carries it any longer,
                    // for example when the original names are A and B but only A remains anywhere.
                    var removedApps = dialog.OriginalAppNames.Where(a => !allApps.Contains(a)).ToList();

                    // 统计
                    int changedEntities = 0;

                    // 新增的应用列 = 用户在编辑窗口添加的（allApps中不在原始应用列表中的）
                    var newlyAdded = allApps.Where(a => !dialog.OriginalAppNames.Contains(a)).ToList();

                    // 统计数据值
                    int totalValues = 0;
                    // Counts non-empty values across all entities for the summary, whether or not
                    // they changed.
                    foreach (var e in entities)
                        foreach (var kv in e.AppValues)
                            if (!string.IsNullOrEmpty(kv.Value)) totalValues++;

                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        // 确保所有应用存在 RegAppTable
                        foreach (var appName in allApps.Concat(removedApps))
                            XDataManager.EnsureRegApps(tr, new[] { appName });

                        int edited = 0;
                        var editedAppNames = new HashSet<string>();

                        foreach (var e in entities)
                        {
                            var ent = (Entity)tr.GetObject(e.ObjectId, OpenMode.ForWrite);
                            string handle = e.Handle;

                            // If the dialog kept no initial values for this handle, oldValues is
                            // null and every non-empty value is treated as new.
                            var oldValues = dialog.InitialAppValues.GetValueOrDefault(handle);
                            var newValues = e.AppValues;
                            bool entityChanged = false;

                            // ── 删除的应用：清空 XData ──────────────
                            foreach (var removedName in removedApps)
                            {
                                // Each removed application is written to every selected entity as
                                // a buffer holding only its 1001 name, with no data after it, and
                                // the entity is counted as changed even if it never had that
                                // application.
                                ent.XData = new ResultBuffer(new[] { new TypedValue(1001, removedName) });
                                entityChanged = true;
                            }

                            var toWrite = allApps;
                            foreach (var appName in toWrite)
                            {
                                // An application parsed only as a list has no AppValues entry, so
                                // it is skipped here unless a text value exists for it.
                                if (!newValues.ContainsKey(appName)) continue;
                                var val = newValues[appName] ?? "";
                                var oldVal = oldValues?.GetValueOrDefault(appName);

                                // Together with the next line, this decides what to write: old "A"
                                // and new "A" is skipped, no old value with new "" is skipped, and
                                // no old value with new "5" is written.
                                if (oldVal != null && oldVal == val) continue; // 没改，跳过
                                if (oldVal == null && string.IsNullOrEmpty(val)) continue;

                                bool isList = e.IsList.GetValueOrDefault(appName);
                                var listVals = e.ListValues.GetValueOrDefault(appName);

                                var rb = new ResultBuffer();
                                rb.Add(new TypedValue(1001, appName));

                                // A list is written back as 1002 "{", one 1005 entry per item and
                                // 1002 "}", which is the shape ParseXData recognises; otherwise
                                // the value becomes a single 1000 string.
                                if (isList && listVals != null && listVals.Count > 0)
                                {
                                    rb.Add(new TypedValue(1002, "{"));
                                    foreach (var lv in listVals) rb.Add(new TypedValue(1005, lv));
                                    rb.Add(new TypedValue(1002, "}"));
                                }
                                else
                                {
                                    rb.Add(new TypedValue(1000, val));
                                }

                                // Each assignment carries one application's buffer, so an entity
                                // with several changed applications receives one assignment per
                                // application.
                                ent.XData = rb;
                                entityChanged = true;
                                // edited counts individual application values written, while
                                // changedEntities counts entities touched at least once.
                                edited++;

                                // Only applications that had an old value count as edited columns;
                                // brand-new ones are reported through newlyAdded instead.
                                if (oldVal != null) editedAppNames.Add(appName);
                            }

                            if (entityChanged) changedEntities++;
                        }

                        tr.Commit();
                        ed.WriteMessage("\n────────────────────────────");
                        ed.WriteMessage($"\n  图元总数：{entities.Count}   修改图元：{changedEntities}");
                        ed.WriteMessage($"\n  新增列：{newlyAdded.Count}   删除列：{removedApps.Count}   编辑列：{editedAppNames.Count}");
                        ed.WriteMessage($"\n  数据值：{totalValues} 个   改动：{edited} 个");
                        ed.WriteMessage("\n────────────────────────────");
                    }
                }
                else
                {
                    ed.WriteMessage("\n❌ 已取消，未写入 DWG。");
                }
            }
        } while (needReopen);
    }

    /// <summary>导出CSV时的转义（含逗号/引号/换行则用双引号包裹）</summary>
    private static string EscCsv(string field)
    {
        // For example, a,b becomes "a,b" wrapped in quotes, and say "hi" becomes the quoted say
        // ""hi"" with its inner quotes doubled.
        if (field.Contains(',') || field.Contains('"') || field.Contains('\n'))
            return $"\"{field.Replace("\"", "\"\"")}\"";
        return field;
    }
}

}

namespace CadQuantityTakeoffToolbox.Features.General
{
    /// <summary>单个实体的XData信息</summary>
    internal class EntityXDataInfo
    {
        public ObjectId ObjectId { get; set; }
        public string Handle { get; set; }
        public string EntityType { get; set; }

        /// <summary>原始XData ResultBuffer</summary>
        public ResultBuffer? XDataRaw { get; set; }

        /// <summary>应用名 → 显示值</summary>
        public Dictionary<string, string> AppValues { get; set; } = new();

        /// <summary>应用名 → 是否为嵌套列表</summary>
        public Dictionary<string, bool> IsList { get; set; } = new();

        /// <summary>应用名 → 列表值（若IsList=true）</summary>
        public Dictionary<string, List<string>> ListValues { get; set; } = new();

        /// <summary>解析XData为应用名 → 值的字典</summary>
        public void ParseXData()
        {
            // All three dictionaries are cleared first, so calling ParseXData again rebuilds them
            // from XDataRaw instead of merging.
            AppValues.Clear();
            IsList.Clear();
            ListValues.Clear();

            if (XDataRaw == null) return;

          {
              string currentApp = "";
              bool inList = false;
              List<string> currentList = new();

              var enumerator = XDataRaw.GetEnumerator();
              while (enumerator.MoveNext())
              {
                  var tv = enumerator.Current;
                  // A 1001 entry starts a new application section and drops any list state left
                  // over from the previous application.
                  if (tv.TypeCode == 1001 && tv.Value != null)
                  {
                      currentApp = tv.Value.ToString();
                      inList = false;
                      currentList = new List<string>();
                  }
                  else if (tv.TypeCode == 1002)
                  {
                      // Braces mark a list; 1005 entries between them are collected, and on the
                      // closing brace the list is copied into ListValues and the buffer is cleared
                      // for reuse.
                      if ("{" == tv.Value?.ToString())  inList = true;
                      else if ("}" == tv.Value?.ToString())
                      {
                          inList = false;
                          if (!string.IsNullOrEmpty(currentApp))
                          {
                              IsList[currentApp] = true;
                              ListValues[currentApp] = new List<string>(currentList);
                              currentList.Clear();
                          }
                      }
                  }
                  else if (inList && tv.TypeCode == 1005)
                  {
                      // 1005 entries outside braces fail this condition and are ignored.
                      currentList.Add(tv.Value?.ToString() ?? "");
                  }
                  else if (!inList && tv.TypeCode == 1000 && !string.IsNullOrEmpty(currentApp))
                  {
                      // Only 1000 entries outside a list become display values; if an application
                      // has several, the last one wins. A later 1000 entry also resets IsList to
                      // false for an application that had a list.
                      AppValues[currentApp] = tv.Value?.ToString() ?? "";
                      IsList[currentApp] = false;
                  }
              }
          }
      }

    }
}

namespace CadQuantityTakeoffToolbox.Features.General
{
    /// <summary>句柄只读查看器
    /// 双击行跳转到对应CAD图元。
    /// </summary>
    internal class HandleViewDialog : FormDialog
    {
        public HandleViewDialog(List<string> handles)
            : base("关联句柄列表", null, null, new FormDialogOptions
            {
                ShowCancel = false,
                OkText = "关闭",
                Hint = "双击一行可反查图元。",
                ExtraHeightEm = 20f,
                ExtraContent = (DialogStyle.DialogMetrics metrics) =>
                {
                    ListBox list = new ListBox()
                    {
                        Font = metrics.Font
                    };

                    // A null handle list yields an empty ListBox instead of an exception.
                    foreach (var h in handles ?? new List<string>())
                        list.Items.Add(h);

                    // 双击反查图元
                    list.MouseDoubleClick += (_, __) =>
                    {
                        if (list.SelectedItem == null) return;
                        var handle = list.SelectedItem.ToString();

                        var doc = Autodesk.AutoCAD.ApplicationServices.Core
                            .Application.DocumentManager.MdiActiveDocument;
                        if (doc == null) return;

                        try
                        {
                            // Handles are shown as hexadecimal text, so the string is parsed as
                            // hex before the database lookup.
                            var h = new Autodesk.AutoCAD.DatabaseServices.Handle(
                                long.Parse(handle, System.Globalization.NumberStyles.HexNumber));
                            var id = doc.Database.GetObjectId(false, h, 0);
                            // A null or invalid id ends the double-click without locating
                            // anything.
                            if (id.IsNull || !id.IsValid) return;

                            var frm = list.FindForm();
                            // The viewer is hidden while the entity is located and shown again
                            // afterwards, provided it was not disposed in the meantime.
                            if (frm != null) frm.Opacity = 0;
                            EntityLocator.Locate(new List<string> { handle });
                            if (frm != null && !frm.IsDisposed)
                            {
                                frm.Opacity = 1;
                                frm.BringToFront();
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
}

namespace CadQuantityTakeoffToolbox.Features.General
{
    /// <summary>添加/编辑XData应用列的小对话框</summary>
    internal class AppInputDialog : FormDialog
    {
        /// <summary>
        /// Both properties fall back to an empty string when the field key is absent from Values.
        /// </summary>
        public string AppName  => Values.TryGetValue("name",  out var v) ? v : string.Empty;
        public string AppValue => Values.TryGetValue("value", out var v) ? v : string.Empty;

        public AppInputDialog(string? name, string? value)
            : base(string.IsNullOrEmpty(name) ? "添加应用列" : "编辑应用列",
                   new[]
                   {
                       ParamField.Text("name",  "名称",   name  ?? string.Empty),
                       ParamField.Text("value", "值",     value ?? string.Empty)
                   },
                   null,
                   new FormDialogOptions
                   {
                       Hint = "名称 = XData 的注册应用名（1001 组码），值写 1000 组码。",
                       MinWidthEm = 26f
                   })
        {
            // Returns true only for a name that is not blank or whitespace; otherwise it shows a
            // warning and returns false. The value field may be left empty.
            Validate = dialog =>
            {
                if (dialog.Values.TryGetValue("name", out var n) && !string.IsNullOrWhiteSpace(n))
                    return true;
                System.Windows.Forms.MessageBox.Show("名称不能为空。", "XData", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return false;
            };
        }
    }
}
