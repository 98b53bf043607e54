/*
 * Converts municipal geometry the caller has already measured (road areas, pipe lengths, block
 * counts) into bill lines and audit details, without reading a drawing. Calculate walks roads,
 * then pipes, then blocks, and runs the matching Validate method on each. On failure it records a
 * message and skips the entity; otherwise it adds an entry to one shared accumulator. That
 * accumulator's lines and details fill the result at the end. Each data class carries a measured
 * value, a multiplier or count, and the rule that picked the bill item.
 */
using System.Collections.Generic;
using System.Linq;
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

/// <summary>市政计算结果：直接产出清单，算法不自己扫 CAD。</summary>
public sealed class MunicipalResult
{
    public List<TakeoffLine> Lines { get; } = new();

    /// <summary>单图元明细，用于审计清单而不改变汇总行。</summary>
    public List<TakeoffDetail> Details { get; } = new();

    /// <summary>
    /// Holds one message per skipped road, structure layer, pipe or block; a failure never stops
    /// the remaining inputs.
    /// </summary>
    public List<string> Errors { get; } = new();
}

/// <summary>
/// 市政工程量计算（道路 / 管道 / 构筑物）。
/// 几何事实（面积/长度/块数）由调用方从 CAD 读好，这里只把它们按规则变成清单——这样这一块可以脱离 AutoCAD 单测。
/// </summary>
public static class MunicipalCalculator
{
    public static MunicipalResult Calculate(
        MunicipalRuleSet rules,
        IEnumerable<MunicipalRoad> roads,
        IEnumerable<MunicipalPipe> pipes,
        IEnumerable<MunicipalBlock> blocks)
    {
        var result = new MunicipalResult();
        // A null rule set returns an empty result with no error message.
        if (rules == null) return result;

        var acc = new TakeoffAccumulator();

        // 道路
        foreach (var road in roads ?? Enumerable.Empty<MunicipalRoad>())
        {
            if (road == null) continue;
            var error = ValidateRoad(road);
            if (error != null) { result.Errors.Add($"跳过道路（{road.Code}）：{error}"); continue; }

            // ValidateRoad has already ensured that Rule is non-null, but Structure may still be
            // null or empty.
            var structure = road.Rule.Structure;
            if (structure == null || structure.Count == 0)
            {
                result.Errors.Add($"道路（{road.Code}）的规则「{road.Rule.LayerContains}」没有配置结构层"
                    + "（在 rules.json 的 roads[].structure 里加）");
                continue;
            }

            foreach (var sl in structure)
            {
                // A bad layer is skipped on its own, and the road's other layers are still
                // counted.
                var problem = ValidateLayer(sl, road);
                if (problem != null) { result.Errors.Add(problem); continue; }

                // Area layers take the area as it is, and volume layers multiply it by thickness
                // in metres. For example, area 120 m², thickness 0.2 m and Quantity 2 give 120 ×
                // 0.2 × 2 = 48, at three decimals.
                var amount = sl.ByArea ? road.Area : road.Area * sl.Thickness;
                acc.Add(sl.ItemCode, sl.ItemName, sl.Unit, amount * road.Quantity, 3, new TakeoffDetail
                {
                    Source = road.Code, Layer = road.Layer, Kind = "道路·" + sl.ItemName,
                    Note = sl.ByArea ? $"面积 {road.Area:F3} m²" : $"面积 {road.Area:F3} m² × 厚 {sl.Thickness:F3} m"
                });
            }
        }

        // 管道
        foreach (var p in pipes ?? Enumerable.Empty<MunicipalPipe>())
        {
            if (p == null) continue;
            var error = ValidatePipe(p);
            if (error != null) { result.Errors.Add($"跳过管道（{p.Code}）：{error}"); continue; }
            // The amount is length times quantity, and the note shows the multiplier only when it
            // exceeds 1.
            acc.Add(p.Rule.ItemCode, p.Rule.ItemName, p.Rule.Unit, p.Length * p.Quantity, 3, new TakeoffDetail
            {
                Source = p.Code, Layer = p.Layer, Kind = "管道", Note = $"长 {p.Length:F3} m" + (p.Quantity > 1 ? $"，×{p.Quantity}" : "")
            });
        }

        // 构筑物
        foreach (var b in blocks ?? Enumerable.Empty<MunicipalBlock>())
        {
            if (b == null) continue;
            var error = ValidateBlock(b);
            if (error != null) { result.Errors.Add($"跳过构筑物（{b.BlockName}）：{error}"); continue; }
            // Blocks use their count directly, with zero decimals and no quantity multiplier.
            acc.Add(b.Rule.ItemCode, b.Rule.ItemName, b.Rule.Unit, b.Count, 0, new TakeoffDetail
            {
                Source = b.BlockName, Layer = b.Layer, Kind = "构筑物", Note = "按块计数"
            });
        }

        result.Lines.AddRange(acc.Build());
        result.Details.AddRange(acc.Details);
        return result;
    }

    /// <summary>一层一层核对——少核一层（比如路面没厚度），这一层的量会静默丢失。</summary>
    public static string? ValidateLayer(MunicipalStructureLayer layer, MunicipalRoad road)
    {
        if (layer == null) return "结构层为空";
        if (string.IsNullOrWhiteSpace(layer.ItemCode)) return $"道路（{road?.Code}）的结构层「{layer.ItemName}」缺少清单编码";
        // Thickness is checked only for non-area layers, so area layers may leave it at zero.
        if (!layer.ByArea && layer.Thickness <= 0) return $"结构层「{layer.ItemName}」按 {layer.Unit} 计量但层厚 ≤ 0"
            + "（在 rules.json 里给 thickness，单位 m）";
        return null;
    }

    public static string? ValidateRoad(MunicipalRoad result)
    {
        // Checks run in order and return the first failure, so a bad quantity is reported ahead of
        // a missing rule or area.
        if (result == null) return "道路为空";
        if (result.Quantity <= 0) return "数量必须 > 0";
        if (result.Rule == null) return "图层没有对应的道路规则";
        if (result.Area <= 0) return "面积必须 > 0（轮廓应为闭合多段线）";
        return null;
    }

    public static string? ValidatePipe(MunicipalPipe point)
    {
        if (point == null) return "管道为空";
        if (point.Quantity <= 0) return "数量必须 > 0";
        if (point.Rule == null) return "图层没有对应的管道规则";
        if (point.Length <= 0) return "长度必须 > 0";
        return null;
    }

    public static string? ValidateBlock(MunicipalBlock b)
    {
        if (b == null) return "构筑物为空";
        if (b.Rule == null) return "块名没有对应的规则";
        if (b.Count <= 0) return "个数必须 > 0";
        return null;
    }
}

public sealed class MunicipalRoad
{
    public string Code { get; set; } = string.Empty;
    public string Layer { get; set; } = string.Empty;
    public double Area { get; set; }
    /// <summary>
    /// Quantity defaults to 1, so an unset value counts the road once.
    /// </summary>
    public int Quantity { get; set; } = 1;
    public MunicipalRoadRule? Rule { get; set; }
    /// <summary>
    /// The layer count shows 0 when either the rule or its structure is null.
    /// </summary>
    public override string ToString() => $"Road/{Code} A={Area:F3} ×{Quantity}（{Rule?.Structure?.Count ?? 0} 层）";
}

public sealed class MunicipalPipe
{
    public double Length { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Layer { get; set; } = string.Empty;
    public int Quantity { get; set; } = 1;
    public MunicipalPipeRule? Rule { get; set; }
    public override string ToString() => $"Pipe/{Code} L={Length:F3} ×{Quantity}";
}

public sealed class MunicipalBlock
{
    /// <summary>
    /// Count has no explicit default, so a block left at 0 fails ValidateBlock.
    /// </summary>
    public int Count { get; set; }
    public string BlockName { get; set; } = string.Empty;
    public string Layer { get; set; } = string.Empty;
    public MunicipalBlockRule? Rule { get; set; }
    public override string ToString() => $"Block/{BlockName} ×{Count}";
}
