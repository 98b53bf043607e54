/*
 * Sorts selected entities into municipal takeoff records through the caller's transaction: closed
 * outlines on a road layer become roads (plan area in m²), lines and open polylines on a pipe layer
 * become pipes (length in m), and block references with a block rule become structures (one each).
 * Text, wipeouts and images are skipped, excluded layers are counted, and every entity that no rule
 * takes is tallied by layer or block name, so the takeoff can suggest rules instead of dropping it
 * silently.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

/// <summary>从 AutoCAD 选择集收集道路轮廓 / 管线 / 构筑物块（按规则匹配，不碰 UI）。</summary>
public static class MunicipalSelectionSource
{
    public sealed class Result
    {
        public List<MunicipalRoad> Roads { get; } = new();      // Area 已从图形单位换成 m²
        public List<MunicipalPipe> Pipes { get; } = new();      // Length 已换成 m
        public List<MunicipalBlock> Blocks { get; } = new();
        public List<string> Errors { get; } = new();            // 单位说明与跳过原因
        public int ExcludedCount { get; set; }                  // 被排除图层过滤的图元数
        /// <summary>按排除规则实际跳过的图层名（去重）。</summary>
        public List<string> ExcludedLayers { get; } = new();
        /// <summary>有闭合轮廓却没有道路规则的图层 → 个数。</summary>
        public Dictionary<string, int> NoRuleClosedLayers { get; } = new();
        /// <summary>有线（直线/开口多段线）却没有管道规则的图层 → 条数。</summary>
        public Dictionary<string, int> NoRuleOpenLayers { get; } = new();
        /// <summary>没有规则的块名 → 个数。</summary>
        public Dictionary<string, int> NoRuleBlocks { get; } = new();
        public List<string> ErrorSummary(int maxDetail = 20) => TakeoffErrorSummary.Summarize(Errors, maxDetail);
    }

    public static Result FromSelection(Database database, Transaction tr, IEnumerable<ObjectId> ids, MunicipalRuleSet rules)
    {
        var res = new Result();
        if (ids is null || rules is null) return res;

        double mPerUnit = TakeoffUnits.MetersPerUnit((int)database.Insunits);
        res.Errors.Add(TakeoffUnits.Describe((int)database.Insunits));
        foreach (var id in ids)
        {
            Entity? ent;
            try { ent = tr.GetObject(id, OpenMode.ForRead) as Entity; }
            catch (System.Exception ex) { res.Errors.Add($"读图元失败（{id}）：{ex.Message}"); continue; }
            if (ent is null) continue;

            var handle = id.Handle.ToString();

            // 文字、遮罩、光栅图像不作构件
            if (ent is Wipeout or RasterImage or DBText or MText)
                continue;

            // 无条件排除层：优先于所有识别规则。
            if (rules.IsExcluded(ent.Layer))
            {
                res.ExcludedCount++;
                if (!res.ExcludedLayers.Contains(ent.Layer)) res.ExcludedLayers.Add(ent.Layer);
                continue;
            }

            // ---- 构筑物：块参照（按块名计数）
            if (ent is BlockReference br)
            {
                var name = EffectiveName(tr, br);
                var blockRule = rules.BlockFor(name, br.Layer);
                if (blockRule is null) { Tally(res.NoRuleBlocks, name); continue; }
                res.Blocks.Add(new MunicipalBlock { BlockName = name, Layer = br.Layer, Count = 1, Rule = blockRule });
                continue;
            }

            if (ent is not Curve curve)
            {
                res.Errors.Add($"跳过 {ent.GetType().Name}（{handle}）：只识别**闭合轮廓**（道路）、**直线/多段线**（管道）与**块参照**（构筑物）");
                continue;
            }

            // ---- 道路：闭合轮廓（按面积）
            if (curve.Closed)
            {
                var roadRule = rules.RoadFor(ent.Layer);
                if (roadRule is null) { Tally(res.NoRuleClosedLayers, ent.Layer); continue; }
                double area = curve.Area * mPerUnit * mPerUnit;
                if (area <= 0) { res.Errors.Add($"跳过（{handle}）：闭合轮廓面积为 0"); continue; }
                res.Roads.Add(new MunicipalRoad { Code = handle, Layer = ent.Layer, Area = area, Quantity = 1, Rule = roadRule });
                continue;
            }

            // ---- 管道：直线 / 开口多段线（按长度）
            var pipeRule = rules.PipeFor(ent.Layer);
            if (pipeRule is null)
            {
                // 开口线落在道路图层上：多半是没闭合的道路轮廓
                if (rules.RoadFor(ent.Layer) is not null)
                    res.Errors.Add($"跳过（{handle}）：图层「{ent.Layer}」是道路图层，但轮廓没有闭合（用 PEDIT 闭合后再算）");
                Tally(res.NoRuleOpenLayers, ent.Layer);
                continue;
            }
            double length = (curve.GetDistanceAtParameter(curve.EndParam) - curve.GetDistanceAtParameter(curve.StartParam)) * mPerUnit;
            if (length <= 0) { res.Errors.Add($"跳过（{handle}）：长度为 0"); continue; }
            res.Pipes.Add(new MunicipalPipe { Code = handle, Layer = ent.Layer, Length = length, Quantity = 1, Rule = pipeRule });
        }
        return res;
    }

    /// <summary>动态块取定义名（匿名块名不能匹配规则）。</summary>
    private static string EffectiveName(Transaction tr, BlockReference br)
    {
        if (br.IsDynamicBlock && tr.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead) is BlockTableRecord btr)
            return btr.Name;
        return br.Name;
    }

    private static void Tally(Dictionary<string, int> counts, string key)
    {
        key ??= string.Empty;
        counts[key] = counts.TryGetValue(key, out var n) ? n + 1 : 1;
    }
}
