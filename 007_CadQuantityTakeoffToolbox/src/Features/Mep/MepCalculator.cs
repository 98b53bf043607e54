/*
 * Turns pipe segments and block references into bill lines, counting only what the MepRuleSet
 * covers. Pipes are matched by spec through PipeFor, and their length times quantity goes into a
 * TakeoffAccumulator. Blocks are matched by name and layer through BlockFor, and each one adds one
 * unit. Anything without a rule stays out of the bill; it is grouped, reported as an Error string
 * and listed in UnmatchedPipeLayers or UnmatchedBlocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Features.Mep
{
    /// <summary>安装工程量计算结果</summary>
    public sealed class MepResult
    {
        /// <summary>
        /// Filled from the accumulator's Build after both pipes and blocks have been added.
        /// </summary>
        public List<TakeoffLine> Lines { get; } = new List<TakeoffLine>();
        /// <summary>
        /// One message per unmatched pipe spec and per unmatched block key, each naming the
        /// rules.json section to extend.
        /// </summary>
        public List<string> Errors { get; } = new List<string>();
        public List<TakeoffDetail> Details { get; } = new List<TakeoffDetail>();
        /// <summary>没配规则的管道图层 —— 长度被算出来了，但没进清单</summary>
        public List<UnmatchedLayer> UnmatchedPipeLayers { get; } = new List<UnmatchedLayer>();
        /// <summary>没配计数规则的块 —— 个数被点出来了，但没进清单</summary>
        public List<UnmatchedBlock> UnmatchedBlocks { get; } = new List<UnmatchedBlock>();
    }

    /// <summary>
    /// Layer holds the pipe's Spec. Segments sums Quantity rather than counting MepPipe objects, so
    /// one pipe with Quantity 3 adds 3.
    /// </summary>
    public sealed class UnmatchedLayer
    {
        public string Layer { get; set; }
        public int   Segments { get; set; }
        public double Meters { get; set; }
    }

    /// <summary>
    /// Count is the number of references that shared the same case-insensitive name and layer key.
    /// </summary>
    public sealed class UnmatchedBlock
    {
        public string Name { get; set; }
        public string Layer { get; set; }
        public int   Count { get; set; }
    }

    /// <summary>
    /// 安装工程量计算器（纯逻辑，不依赖任何 CAD SDK）。
    ///
    /// 设计边界：**只算规则里写明的东西**，不猜。
    /// 没被规则覆盖的图层、没配计数的块，进 <see cref="MepResult.Errors"/>。
    /// </summary>
    public static class MepCalculator
    {
        public static MepResult Calculate(
            MepRuleSet rules,
            IEnumerable<MepPipe> pipes,
            IEnumerable<string> blockNames)
        {
            // Each name becomes an MepBlockRef with no layer, so BlockFor is asked to match on the
            // name alone.
            return Calculate(rules, pipes, (blockNames ?? Enumerable.Empty<string>()).Select(count => new MepBlockRef(count)));
        }

        public static MepResult Calculate(
            MepRuleSet rules,
            IEnumerable<MepPipe> pipes,
            IEnumerable<MepBlockRef> blocks)
        {
            var result = new MepResult();
            // With no rules, neither input is enumerated and the result is empty, with no errors
            // either.
            if (rules == null) return result;

            var acc = new TakeoffAccumulator();

            // ── 管道：按规格分发到清单项 ──
            var unmatchedLayer = new Dictionary<string, KeyValuePair<int, double>>(StringComparer.OrdinalIgnoreCase);
            foreach (var pipe in pipes ?? Enumerable.Empty<MepPipe>())
            {
                // A zero or negative length or quantity drops the pipe entirely; it appears
                // neither in the bill nor among the unmatched.
                if (pipe == null || pipe.Length <= 0 || pipe.Quantity <= 0) continue;

                var rule = rules.PipeFor(pipe.Spec);
                if (rule == null)
                {
                    // Totals per spec: two pipes on the same spec, 2.5 m ×2 and 1.0 m ×1, give 3
                    // segments and 6.0 m.
                    var cur = unmatchedLayer.TryGetValue(pipe.Spec, out var u) ? u : new KeyValuePair<int, double>(0, 0);
                    unmatchedLayer[pipe.Spec] = new KeyValuePair<int, double>(cur.Key + pipe.Quantity, cur.Value + pipe.Length * pipe.Quantity);
                    continue;
                }

                // Length times count, so 2.5 m ×2 gives 5.0. The 3 sits where Model3DTakeoff
                // passes its decimals.
                acc.Add(rule.ItemCode, rule.ItemName, rule.Unit, pipe.Length * pipe.Quantity, 3,
                    // 管道编号（PIPE-107·墙外给水入户……）是图元贴的真标识，
                    // 清单里就该让人能按它对回图纸上的那根管线
                    new TakeoffDetail { Source = pipe.Code, Layer = pipe.Spec, Kind = "管道",
                        Note = "长 " + pipe.Length.ToString("F3") + " m" + (pipe.Quantity > 1 ? $"，×{pipe.Quantity}" : "") });
            }

            // The largest uncovered length comes first, so the biggest gap heads the error list.
            foreach (var kv in unmatchedLayer.OrderByDescending(x => x.Value.Value))
            {
                result.Errors.Add($"管道图层「{kv.Key}」×{kv.Value.Key} 段，共 {kv.Value.Value:F3} m 没有规则"
                    + "（在 rules.json 的 pipes 里加一条 layerContains）");
                result.UnmatchedPipeLayers.Add(new UnmatchedLayer { Layer = kv.Key, Segments = kv.Value.Key, Meters = kv.Value.Value });
            }

            // ── 设备：按块计数（名 + 图层 双匹配） ──
            // 同一个「风机盘管」块在管线图层（卖清单不算）和设备图层（要算）上各摆一份，
            // 按块名算就会把两份都过掉；带上图层才能只算设备图层上的那份。
            var unmatchedBlocks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var unmatchedBlockRefs = new Dictionary<string, MepBlockRef>(StringComparer.OrdinalIgnoreCase);
            foreach (var block in blocks ?? Enumerable.Empty<MepBlockRef>())
            {
                if (string.IsNullOrWhiteSpace(block.Name)) continue;
                var rule = rules.BlockFor(block.Name, block.Layer);
                if (rule == null)
                {
                    // Uses the same Name@Layer shape as MepBlockRef.ToString. The keys ignore
                    // case, so differently cased names on one layer merge, and the first reference
                    // seen supplies the reported name and layer.
                    var key = string.IsNullOrEmpty(block.Layer) ? block.Name : block.Name + "@" + block.Layer;
                    unmatchedBlocks[key] = unmatchedBlocks.TryGetValue(key, out var c) ? c + 1 : 1;
                    if (!unmatchedBlockRefs.ContainsKey(key)) unmatchedBlockRefs[key] = block;
                    continue;
                }
                // Each matched reference adds exactly 1, with 0 decimals.
                acc.Add(rule.ItemCode, rule.ItemName, rule.Unit, 1, 0, new TakeoffDetail
                {
                    Source = block.Name, Layer = block.Layer, Kind = "设备", Note = "按块计数",
                });
            }

            foreach (var kv in unmatchedBlocks)
            {
                result.Errors.Add($"块「{kv.Key}」×{kv.Value} 没有计数规则"
                    + "（在 rules.json 的 blocks 里加一条 blockContains）");
                var blockRef = unmatchedBlockRefs[kv.Key];
                result.UnmatchedBlocks.Add(new UnmatchedBlock { Name = blockRef.Name, Layer = string.IsNullOrEmpty(blockRef.Layer) ? null : blockRef.Layer, Count = kv.Value });
            }

            result.Lines.AddRange(acc.Build());
            result.Details.AddRange(acc.Details);
            return result;
        }
    }

    /// <summary>一条带规格的管段（米）</summary>
    public sealed class MepPipe
    {
        public double Length { get; set; }
        public string Spec { get; set; } = string.Empty;
        /// <summary>回指源图元的工程编号（PIPE-107 …），没有给空</summary>
        public string Code { get; set; } = string.Empty;
        public int Quantity { get; set; } = 1;
    }
}
