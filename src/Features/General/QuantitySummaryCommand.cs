/*
 * Runs HZTJ on the active document. It scans tagged objects through QuantitySummary.Scan and
 * prints a per-item table of mapped lines, then up to 12 unmapped lines. Next come per-unit
 * totals, with current and legacy records kept apart, then diagnostics and notes. Last, it writes
 * the result's CSV to the data directory. A scan failure stops the command before anything else is
 * printed. A CSV write failure is only reported, after all console output is done.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using CadQuantityTakeoffToolbox.Features.Sdk;
using Newtonsoft.Json;
using CadQuantityTakeoffToolbox.Modeling3D;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.Features.General;

/// <summary>
/// HZTJ —— 一键汇总。把图纸上每个已标记工程量的图元算出来，按清单编码汇总，
/// 列出需要注意的问题，并把明细导出为 CSV。
/// </summary>
internal static class QuantitySummaryCommand
{
    [CadCommand("HZTJ")]
    public static void Run()
    {
        Document doc = AcApp.DocumentManager.MdiActiveDocument;
        // With no active document the command returns without any message.
        if (doc == null) return;
        Editor ed = doc.Editor;

        QuantitySummaryResult result;
        // Scan exceptions are caught so the failure appears on the command line with its exception
        // type, instead of escaping the command.
        try
        {
            result = QuantitySummary.Scan(doc, null);
        }
        catch (System.Exception ex)
        {
            ed.WriteMessage("\n[HZTJ] 汇总失败：" + ex.GetType().Name + " " + ex.Message);
            return;
        }

        ed.WriteMessage($"\n[HZTJ] 带工程量记录的图元：{result.Tagged} 个"
                      + $"（Q2 {result.TaggedV2} / 遗留 {result.TaggedLegacy}）");

        // The hint is printed only when both lists are empty. Diagnostics still follow, since
        // counts such as missing types can explain the empty result.
        if (result.Lines.Count == 0 && result.Unmapped.Count == 0)
        {
            ed.WriteMessage("\n  没有可汇总的记录。可能的原因：");
            ed.WriteMessage("\n    ① 还没建模（模型命令会写 typeId）；");
            ed.WriteMessage("\n    ② 类型没挂清单编码 → 跑 QTOTYPELIST 看哪个类型缺编码，再 QTOTYPECODES；");
            ed.WriteMessage("\n    ③ 老图只有 QuantityType → 跑 QTOUPGRADETYPES 升级。");
            PrintDiagnostics(ed, result);
            return;
        }

        ed.WriteMessage("\n  清单编码   清单名称             净量         毛量        扣减      单位  图元  口径");
        // Names are clipped by Trim and padded to 18 characters so the columns line up. Quantities
        // use three decimals, and legacy rows get a suffix.
        foreach (QuantitySummaryLine l in result.Lines)
            ed.WriteMessage($"\n  {l.ItemCode,-10} {Trim(l.ItemName, 18),-18} {l.Value,12:F3} {l.Gross,12:F3} {l.Deducted,10:F3} {l.Unit,-5} {l.Count,4}  {l.MeasureText}"
                          + (l.Legacy ? "  [遗留]" : string.Empty));

        if (result.Unmapped.Count > 0)
        {
            ed.WriteMessage("\n  —— 未套清单（量已算出，缺项目编码）——");
            // Only the first 12 unmapped lines are shown. For example, 15 unmapped lines print 12
            // rows and then a note of 3 more.
            foreach (QuantitySummaryLine l in result.Unmapped.Take(12))
                ed.WriteMessage($"\n  {string.Empty,-10} {Trim(l.ItemName, 18),-18} {l.Value,12:F3} {l.Gross,12:F3} {l.Deducted,10:F3} {l.Unit,-5} {l.Count,4}  {l.MeasureText}"
                              + (l.Legacy ? "  [遗留]" : string.Empty));
            if (result.Unmapped.Count > 12)
                ed.WriteMessage($"\n  …… 还有 {result.Unmapped.Count - 12} 条（导出 CSV 看全部）");
        }

        // 合计：按单位分组，同一单位的量加起来，不同单位分行列出。
        foreach (var g in result.Lines.Where(line => !line.Legacy).GroupBy(line => line.Unit))
            ed.WriteMessage($"\n  合计（Q2）：{g.Key} {g.Sum(line => line.Value):F3}");
        // Legacy totals are grouped by unit and joined onto a single line. Unmapped lines are
        // never counted in either total, because both totals read only result.Lines.
        var legacySummary = result.Lines.Where(line => line.Legacy).GroupBy(line => line.Unit)
            .Select(group => $"{group.Key} {group.Sum(line => line.Value):F3}").ToList();
        if (legacySummary.Count > 0)
            ed.WriteMessage("\n  合计（遗留，口径不同，不可与上行相加）：" + string.Join("，", legacySummary));

        PrintDiagnostics(ed, result);
        foreach (string n in result.Notes)
            ed.WriteMessage("\n  · " + n);

        try
        {
            string dir = BoqCommand.DataDir();
            Directory.CreateDirectory(dir);
            // The timestamp goes down to the second. FileMode.Create overwrites a file made within
            // the same second, and FileShare.Read lets others read while it is written.
            string file = Path.Combine(dir, $"一键汇总_{System.DateTime.Now:yyyyMMdd_HHmmss}.csv");
            // UTF8Encoding(true) writes a byte-order mark, so readers that check for one detect
            // the Chinese text as UTF-8.
            using (FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (StreamWriter sw = new StreamWriter(fs, new UTF8Encoding(true)))
                sw.Write(result.Csv());
            ed.WriteMessage("\n[HZTJ] 明细已写入 " + file);
        }
        catch (System.Exception ex)
        {
            ed.WriteMessage("\n[HZTJ] 明细写入失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Each tuple holds a count, a description and a suggested command. Rows with a count of zero
    /// or less are skipped. The deduction summary prints even when no warning row did.
    /// </summary>
    private static void PrintDiagnostics(Editor ed, QuantitySummaryResult result)
    {
        (int count, string text, string fix)[] diagnostics =
        {
            (result.TypeMissing, "typeId 在类型库不存在", "QTOINITTYPES"),
            (result.CodeMissing, "编码清单库未收录", "QTOCATALOG / 换外部库"),
            (result.LegacyValue, "记录算不出几何量（已跳过，未按 0 计）", "检查几何/编码"),
            (result.RefMissing, "扣减关系指向的实体找不到（未扣）", "重跑 QTODEDUCT"),
            (result.AreaUndetermined, "接触面积算不出（按毛量保留，面积偏大）", "曲面/圆洞属已知边界"),
            (result.DuplicateIds, "多个图元共用同一 globalId", "QTOFIXIDS"),
        };
        // The flag makes the warning header print once, just before the first nonzero row.
        bool any = false;
        foreach ((int count, string text, string fix) d in diagnostics)
        {
            if (d.count <= 0) continue;
            if (!any) ed.WriteMessage("\n  —— 需要注意 ——");
            any = true;
            ed.WriteMessage($"\n  ⚠ {d.text}：{d.count}（{d.fix}）");
        }
        if (result.DeductedLines > 0)
            ed.WriteMessage($"\n  已扣减 {result.DeductedLines} 行，扣减量合计 {result.DeductedTotal:F3}（各单位混合，仅供参考）");
    }

    /// <summary>
    /// Null becomes empty. Longer text is cut to max - 1 characters plus an ellipsis, so a
    /// 20-character name with max 18 becomes 17 characters and "…".
    /// </summary>
    private static string Trim(string text, int max)
    {
        string s = text ?? string.Empty;
        return s.Length <= max ? s : s.Substring(0, System.Math.Max(0, max - 1)) + "…";
    }
}
