/*
 * Turns collected pipe segments and block references into takeoff lines through a MepRuleSet.
 * Pipes are looked up by their Spec and added as length times quantity; blocks are looked up by
 * name and layer and add one per reference. Matched items all feed one TakeoffAccumulator, whose
 * lines and details are copied into the result. Unmatched items are grouped and reported twice: as
 * Errors text and as UnmatchedPipeLayers or UnmatchedBlocks entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Features.Mep;

/// <summary>把采集到的管道/设备应用规则算成清单行的结果。
/// 块按 <see cref="MepBlockRef"/>（块名+图层）计数。</summary>
public sealed class MepResult
{
    public List<TakeoffLine> Lines { get; } = new List<TakeoffLine>();
    /// <summary>
    /// Pipe-layer messages are added before block messages.
    /// </summary>
    public List<string> Errors { get; } = new List<string>();
    public List<TakeoffDetail> Details { get; } = new List<TakeoffDetail>();
    /// <summary>有长度却没规则的图层（图层 + 段数 + 长度），与 <see cref="Errors"/> 同源，供界面直接渲染。</summary>
    public List<UnmatchedLayer> UnmatchedPipeLayers { get; } = new List<UnmatchedLayer>();
    /// <summary>有计数却没规则的块（块名 + 图层 + 次数），与 <see cref="Errors"/> 同源，供界面直接渲染。</summary>
    public List<UnmatchedBlock> UnmatchedBlocks { get; } = new List<UnmatchedBlock>();
}

/// <summary>一条没规则的管道图层。</summary>
public sealed class UnmatchedLayer
{
    public string Layer { get; set; }
    /// <summary>
    /// Sum of Quantity over the unmatched pipes, not the number of MepPipe objects.
    /// </summary>
    public int Segments { get; set; }
    /// <summary>
    /// Sum of Length × Quantity over those pipes.
    /// </summary>
    public double Meters { get; set; }
}

/// <summary>一条没规则的块。</summary>
public sealed class UnmatchedBlock
{
    public string Name { get; set; }
    /// <summary>
    /// Null when the reference had no layer, because empty layers are turned into null.
    /// </summary>
    public string Layer { get; set; }
    public int Count { get; set; }
}

public static class MepCalculator
{
    /// <summary>按块名计数（无图层）。规则命中则累计 1，否则记入 Errors 需补规则。</summary>
    public static MepResult Calculate(MepRuleSet rules, IEnumerable<MepPipe> pipes, IEnumerable<string> blockNames)
    {
        // Each name becomes a MepBlockRef with a null layer, so unmatched entries are keyed by
        // name alone.
        return Calculate(rules, pipes, (blockNames ?? Enumerable.Empty<string>()).Select(name => new MepBlockRef(name, null)));
    }

    /// <summary>按块名+图层计数。同一块名在不同图层视为两个不同块（如同一管径两种保温做法）。</summary>
    public static MepResult Calculate(MepRuleSet rules, IEnumerable<MepPipe> pipes, IEnumerable<MepBlockRef> blocks)
    {
        var result = new MepResult();
        // Null rules give an empty result with no errors, not a list of unmatched items.
        if (rules == null) return result;

        var accumulator = new TakeoffAccumulator();
        // Keyed case-insensitively by Spec; the pair holds the segment count and the total meters.
        var unmatchedLayers = new Dictionary<string, KeyValuePair<int, double>>(StringComparer.OrdinalIgnoreCase);
        foreach (var pipe in pipes ?? Enumerable.Empty<MepPipe>())
        {
            // A pipe with non-positive length or quantity is dropped silently; it is neither
            // counted nor reported.
            if (pipe == null || pipe.Length <= 0 || pipe.Quantity <= 0) continue;
            var rule = rules.PipeFor(pipe.Spec);
            if (rule == null)
            {
                // 不把管道长度算进清单（命不中规则就该停），但同一图层只记一次带总数的错误。
                var prev = unmatchedLayers.TryGetValue(pipe.Spec, out var existing) ? existing : new KeyValuePair<int, double>(0, 0);
                // Example: unmatched pipes on "ws" (2.5 m × 2) and "WS" (1.0 m × 1) merge into one
                // entry with 3 segments and 6.000 m.
                unmatchedLayers[pipe.Spec] = new KeyValuePair<int, double>(prev.Key + pipe.Quantity, prev.Value + pipe.Length * pipe.Quantity);
                continue;
            }
            accumulator.Add(rule.ItemCode, rule.ItemName, rule.Unit, pipe.Length * pipe.Quantity, 3,
                new TakeoffDetail { Source = pipe.Code, Layer = pipe.Spec, Kind = "管道", Note = $"长 {pipe.Length:F3} m" + (pipe.Quantity > 1 ? $"，×{pipe.Quantity}" : "") });
        }
        // Layers are reported in descending order of unmatched length.
        foreach (var layer in unmatchedLayers.OrderByDescending(x => x.Value.Value))
        {
            result.Errors.Add($"管道图层「{layer.Key}」×{layer.Value.Key} 段，共 {layer.Value.Value:F3} m 没有规则" + "（在 rules.json 的 pipes 里加一条 layerContains）");
            result.UnmatchedPipeLayers.Add(new UnmatchedLayer { Layer = layer.Key, Segments = layer.Value.Key, Meters = layer.Value.Value });
        }

        var unmatchedBlocks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var unmatchedBlockRefs = new Dictionary<string, MepBlockRef>(StringComparer.OrdinalIgnoreCase);
        foreach (var block in blocks ?? Enumerable.Empty<MepBlockRef>())
        {
            if (string.IsNullOrWhiteSpace(block.Name)) continue;
            var rule = rules.BlockFor(block.Name, block.Layer);
            if (rule == null)
            {
                // An empty layer keys by name alone, otherwise by name@layer, so the same block
                // name on two layers is reported twice.
                var key = string.IsNullOrEmpty(block.Layer) ? block.Name : block.Name + "@" + block.Layer;
                unmatchedBlocks[key] = unmatchedBlocks.TryGetValue(key, out var count) ? count + 1 : 1;
                // Keeps the first reference seen for each key, so the UI entry shows its own name
                // and layer rather than the combined key.
                if (!unmatchedBlockRefs.ContainsKey(key)) unmatchedBlockRefs[key] = block;
            }
            else
            {
                accumulator.Add(rule.ItemCode, rule.ItemName, rule.Unit, 1, 0, new TakeoffDetail { Source = block.Name, Layer = block.Layer, Kind = "设备", Note = "按块计数" });
            }
        }
        // Unlike pipe layers, block entries are not sorted.
        foreach (var block in unmatchedBlocks)
        {
            result.Errors.Add($"块「{block.Key}」×{block.Value} 没有计数规则" + "（在 rules.json 的 blocks 里加一条 blockContains）");
            var blockRef = unmatchedBlockRefs[block.Key];
            result.UnmatchedBlocks.Add(new UnmatchedBlock { Name = blockRef.Name, Layer = string.IsNullOrEmpty(blockRef.Layer) ? null : blockRef.Layer, Count = block.Value });
        }

        result.Lines.AddRange(accumulator.Build());
        result.Details.AddRange(accumulator.Details);
        return result;
    }
}
