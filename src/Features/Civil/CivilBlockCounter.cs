/*
 * Counts block references against a rule set, one unit per reference. Each reference is passed to
 * rules.BlockFor. A match feeds a TakeoffAccumulator and a trace keyed by name, layer and item,
 * and a miss is tallied under a name@layer signature. After the loop the trace is sorted by count,
 * and all misses are folded into at most one error message.
 */
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>
/// 块参照按「块名子串 × 图层子串」计数（业务逻辑与 CAD 解耦，可单独测）。
///
/// 真实图纸里块名带方向字母后缀（JHYQMTG1 / JHYQMTG2）且「铝合金门禁N × 铝合金门禁-凸出」同块同名会混——
/// 按块名+图层双键才分得清；匹配顺序 = JSON 里 blocks 的顺序（把更具体的规则放前面）。
/// </summary>
public static class CivilBlockCounter
{
    /// <summary>
    /// Layer may be null, and the name-only overload passes null for every reference.
    /// </summary>
    public readonly struct BlockRef
    {
        public string Name { get; }
        public string Layer { get; }
        public BlockRef(string name, string layer) { Name = name; Layer = layer; }
    }

    public sealed class Result
    {
        public List<TakeoffLine> Lines { get; } = new();
        public List<string> Errors { get; } = new();
        /// <summary>逐块计数明细（已计入清单的），算量报表第 5 节用。</summary>
        public List<TakeoffDetail> Details { get; } = new();
        /// <summary>逐块匹配留痕的文字行：块名@图层 ×个数 → 清单项。</summary>
        public List<string> Detail { get; } = new();
    }

    /// <summary>不带图层的计数。</summary>
    public static Result Count(CivilRuleSet rules, IEnumerable<string> blockNames)
        => Count(rules, (blockNames ?? Enumerable.Empty<string>()).Select(n => new BlockRef(n, null)));

    /// <summary>
    /// 块参照按「块名子串 × 图层子串」计数。
    ///
    /// 真实图纸里："铝合金门禁N"（块名）放在「铝合金门禁」（主图层），
    ///             "铝合金门禁N"（块名）也放在「铝合金门禁-凸出」副图层（X=叠加层），
    ///             "JHYQMTG1/JHYQMTG2"（块名带方向字母）放在「铝合金门禁-文字块」。
    /// 只按块名子串匹配会把叠加层的门禁重复计 → 工程量虚报。
    /// </summary>
    public static Result Count(CivilRuleSet rules, IEnumerable<BlockRef> blocks)
    {
        var result = new Result();
        // With no rules, nothing is counted and no error is reported.
        if (rules == null) return result;

        var acc = new TakeoffAccumulator();
        // 未匹配计数：块名×图层 → 个数。
        var unmatched = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // 匹配结果也留痕（块名×图层 → 落到哪个清单项及个数）。
        var matched = new Dictionary<(string Name, string Layer, string ItemName), (string Item, int Count)>();

        foreach (var blk in blocks ?? Enumerable.Empty<BlockRef>())
        {
            // Blank names are dropped silently and do not appear among the unmatched.
            if (string.IsNullOrWhiteSpace(blk.Name)) continue;
            var rule = rules.BlockFor(blk.Name, blk.Layer);
            if (rule == null)
            {
                // Without a layer the signature is the bare name, so input without layers reports
                // "DoorA" rather than "DoorA@".
                var sig = string.IsNullOrWhiteSpace(blk.Layer) ? blk.Name : blk.Name + "@" + blk.Layer;
                unmatched[sig] = unmatched.TryGetValue(sig, out var u) ? u + 1 : 1;
                continue;
            }
            // count 是块参照的个数（每块 1 个）——算进 Lines，Details 不带条数避免算量表重复显示×1
            acc.Add(rule.ItemCode, rule.ItemName, rule.Unit, 1, decimals: 0,
                new TakeoffDetail { Source = blk.Name, Layer = blk.Layer, Kind = "块计数", Note = "按块计数" });

            // The trace key keeps name, layer and item as separate fields, so the report loop below
            // reads them back directly.
            var key = (Name: blk.Name, Layer: blk.Layer ?? "?", ItemName: rule.ItemName);
            // A null layer is stored as "?". The item stored in the value is the same as the key's
            // ItemName, so in practice the value works as a counter.
            matched[key] = matched.TryGetValue(key, out var m) ? (m.Item, m.Count + 1) : (rule.ItemName, 1);
        }

        // 逐块留痕：块名@图层 ×个数 → 清单项，按个数从多到少
        foreach (var kv in matched.OrderByDescending(kv => kv.Value.Count))
        {
            // The key holds the block name and layer as separate fields.
            result.Detail.Add($"块「{kv.Key.Name}」@{kv.Key.Layer} ×{kv.Value.Count} → {kv.Value.Item}");
        }

        // A single unmatched signature gets its own message that includes its count.
        if (unmatched.Count == 1)
        {
            var only = unmatched.First();
            result.Errors.Add($"块「{only.Key}」×{only.Value} 没有计数规则" +
                              "（在 rules.json 的 blocks 里加一条 blockContains）");
        }
        else if (unmatched.Count > 1)
        {
            // 合并成一条，免得每种块单独报一次淹没真正该报的错
            var names = unmatched.OrderByDescending(kv => kv.Value).ToList();
            // Example: with 8 unmatched signatures, the six most frequent are listed and "…等 8 种"
            // is appended. The reported total sums the counts of all signatures, not only the six
            // shown.
            var sample = string.Join("、", names.Take(6).Select(kv => $"{kv.Key}×{kv.Value}"));
            var more = names.Count > 6 ? $"…等 {names.Count} 种" : "";
            result.Errors.Add(
                $"有 {names.Count} 种块名没有计数规则" +
                $"（共 {names.Sum(kv => kv.Value)} 个块参照未参与算量）：{sample}{more}" +
                $"（在 rules.json 的 blocks 里加一条 blockContains）");
        }

        result.Lines.AddRange(acc.Build());
        result.Details.AddRange(acc.Details);
        return result;
    }
}
