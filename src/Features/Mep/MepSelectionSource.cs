/*
 * Sorts selected entities into pipe lengths and block references for takeoff, reading them through
 * the caller's transaction. FromSelection first records the drawing's unit description. For each
 * entity it then skips text, wipeouts and images, counts excluded layers, and lists block
 * references as equipment. Line and polyline lengths are converted to meters as pipes, and every
 * other type is skipped with a reason in Errors.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Features.Mep;

/// <summary>从 AutoCAD 选择集收集管道 + 块参照（只对写入的部分负责，不碰 UI）。</summary>
public static class MepSelectionSource
{
    public sealed class Result
    {
        public List<MepPipe> Pipes { get; } = new();          // Length 已从图形单位转成 米
        public List<string> BlockNames { get; } = new();      // 块名
        public List<MepBlockRef> Blocks { get; } = new();     // 块名+图层
        public List<string> Errors { get; } = new();          // 单位说明与跳过原因
        public int ExcludedCount { get; set; }                // 被排除图层无条件过滤的图元数
        public List<string> ErrorSummary(int maxDetail = 20) => TakeoffErrorSummary.Summarize(Errors, maxDetail);
        /// <summary>按排除规则实际跳过的图层名（去重）。</summary>
        public List<string> ExcludedLayers { get; } = new();
    }

    public static Result FromSelection(
        Database database, Transaction tr, IEnumerable<ObjectId> ids, MepRuleSet rules)
    {
        var res = new Result();
        // Null ids or rules return an empty result, without even the unit note.
        if (ids is null || rules is null) return res;

        // The factor comes from the drawing's INSUNITS. For example, a factor of 0.001 turns a
        // 5000-unit line into a 5 m pipe.
        double mPerUnit = TakeoffUnits.MetersPerUnit((int)database.Insunits);
        res.Errors.Add(TakeoffUnits.Describe((int)database.Insunits));
        foreach (var id in ids)
        {
            Entity? ent;
            // A failed read is recorded with its id, and the loop moves on to the next entity.
            try { ent = tr.GetObject(id, OpenMode.ForRead) as Entity; }
            catch (System.Exception ex) { res.Errors.Add($"读图元失败（{id}）：{ex.Message}"); continue; }
            if (ent is null) continue;

            var handle = id.Handle.ToString();

            // 文字、遮罩、光栅图像不作构件
            if (ent is Wipeout or RasterImage or DBText or MText)
                continue;

            // 无条件排除层：优先于所有识别规则。
            if (rules.IsExcluded(ent.Layer)) { res.ExcludedCount++; if (!res.ExcludedLayers.Contains(ent.Layer)) res.ExcludedLayers.Add(ent.Layer); continue; }

            // ---- 设备：块参照
            if (ent is BlockReference br)
            {
                // Block references go into both lists, name only and name with layer, and never
                // become pipes.
                res.BlockNames.Add(br.Name);
                res.Blocks.Add(new MepBlockRef(br.Name, br.Layer));
                continue;
            }

            // ---- 管道：直线/多段线
            double lenMeters;
            if (ent is Line line)
                lenMeters = line.Length * mPerUnit;
            else if (ent is Polyline pl)
                lenMeters = pl.Length * mPerUnit;
            else
            {
                res.Errors.Add($"跳过 {ent.GetType().Name}（{handle}）：" +
                               "只识别**直线/多段线**（管道）与**块参照**（设备）");
                continue;
            }
            // Zero-length lines or polylines are reported and left out rather than added as
            // zero-meter pipes.
            if (lenMeters <= 0) { res.Errors.Add($"跳过（{handle}）：长度为 0"); continue; }

            // The layer name becomes the pipe's spec and the entity handle its code, with one
            // piece for each entity.
            res.Pipes.Add(new MepPipe { Spec = ent.Layer, Code = handle, Length = lenMeters, Quantity = 1 });
        }
        return res;
    }
}
