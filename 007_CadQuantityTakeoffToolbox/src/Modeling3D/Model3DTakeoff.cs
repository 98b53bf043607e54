/*
 * Converts 3D components into bill lines through the same TakeoffAccumulator the other takeoffs
 * use. Build makes two passes. The first sums, per host code, the length occupied by components
 * whose kind deducts host length. The second resolves each component's spec, validates it, picks a
 * rule through itemFor, computes quantities and keeps the one matching the unit. It then subtracts
 * host deductions for metre quantities and feeds both the accumulator and the per-kind totals.
 * MatchRule is one possible itemFor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>
    /// 3D 构件 → 清单量。复用 <see cref="TakeoffAccumulator"/> 的聚合口径，
    /// 所以它出来的清单能直接进「工程量汇总」那一套（清除重画、表格粘贴都吃它）。
    /// </summary>
    public static class Model3DTakeoff
    {
        public static Model3DTakeoffResult Build(
            IEnumerable<Model3DItem> items,
            IReadOnlyList<Model3DKindSpec> specs,
            Func<Model3DComponent, Model3DItemRule> itemFor)
        {
            var result = new Model3DTakeoffResult();
            var acc = new TakeoffAccumulator();

            // Materialised once because it is walked twice.
            var all = (items ?? Enumerable.Empty<Model3DItem>()).ToList();

            // 先把「被宿主」的构件长度攒起来（阀门 → 管道），再计清单，否则顺序敏感。
            var hostDeducted = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in all)
            {
                var c = item?.Component;
                if (c == null || string.IsNullOrWhiteSpace(c.HostCode)) continue;
                var spec = Find(specs, c.Kind);
                if (spec == null || !spec.DeductsHostLength) continue;
                // Length falls back to diameter. For example, a valve with Length 0, Diameter 0.1,
                // Scale 1 and Quantity 2 takes 0.2 off host PIPE-1. A Quantity below 1 counts as
                // 1.
                var len = c.Length > 0 ? c.Length : c.Diameter;
                if (len <= 0) continue;
                hostDeducted.TryGetValue(c.HostCode, out var cur);
                hostDeducted[c.HostCode] = cur + len * c.Scale * Math.Max(1, c.Quantity);
            }

            foreach (var item in all)
            {
                var c = item?.Component;
                if (c == null) continue;

                var spec = Find(specs, c.Kind);
                // Each failure below records the code in Unmatched and skips the component, so it
                // adds nothing to the bill or to the per-kind totals.
                if (spec == null)
                {
                    result.Unmatched.Add($"{c.Code}：未知构件类型 {c.Kind}");
                    continue;
                }

                var problem = Model3DMath.Validate(c, spec);
                if (problem != null)
                {
                    result.Unmatched.Add($"{c.Code}：{problem}");
                    continue;
                }

                // A null itemFor leaves every valid component unmatched, and a rule with a blank
                // ItemCode counts as no rule.
                var rule = itemFor != null ? itemFor(c) : null;
                if (rule == null || string.IsNullOrWhiteSpace(rule.ItemCode))
                {
                    result.Unmatched.Add($"{c.Code}：{spec.Title}没有配清单项（在 rules.json 的 model 段加一条）");
                    continue;
                }

                var quantities = Model3DMath.Compute(c, spec);
                // The rule's unit wins over the spec's. It decides which computed quantity is
                // taken and how many decimals apply.
                var unit = string.IsNullOrWhiteSpace(rule.Unit) ? spec.Unit : rule.Unit;
                var value = Model3DMath.QuantityFor(quantities, unit);

                // 阀门等宿主构件：本构件的长度从宿主长度里挖掉（按轴线长度口径）。
                if (unit.Trim().ToLowerInvariant() == "m"
                    && !string.IsNullOrWhiteSpace(c.Code)
                    && hostDeducted.TryGetValue(c.Code, out var deducted))
                {
                    // Applies only to unit m and only when this component's code was named as a
                    // host. For example, 5.0 m with 0.2 deducted gives 4.8 plus a note, and the
                    // value never goes below 0.
                    var before = value;
                    value = Math.Max(0, value - deducted);
                    if (value < before)
                    {
                        result.Notes.Add($"{c.Code} 扣配件占用 {Model3DJson.N(before - value)} m");
                    }
                }

                var decimals = Model3DMath.DecimalsFor(unit);
                // The rounded value goes only into the detail row; the accumulator receives the
                // unrounded value together with decimals.
                var rounded = Math.Round(value, decimals, MidpointRounding.AwayFromZero);

                acc.Add(rule.ItemCode, rule.ItemName, unit, value, decimals,
                    new TakeoffDetail
                    {
                        ItemCode = rule.ItemCode,
                        ItemName = rule.ItemName,
                        Unit = unit,
                        Quantity = rounded,
                        Decimals = decimals,
                        Source = $"{c.Kind} {c.Code}",
                        Layer = item.Layer ?? string.Empty,
                        Kind = spec.Kind,
                        Note = string.IsNullOrWhiteSpace(c.Specification) ? string.Empty : c.Specification,
                    });

                // Totals take all four raw quantities, before any host deduction and regardless of
                // unit.
                Add(result.VolumeByKind, spec.Kind, quantities.Volume);
                Add(result.AreaByKind, spec.Kind, quantities.Area);
                Add(result.LengthByKind, spec.Kind, quantities.Length);
                Add(result.CountByKind, spec.Kind, quantities.Count);
            }

            result.Lines.AddRange(acc.Build());
            result.Details.AddRange(acc.Details);
            return result;
        }

        /// <summary>按构件的种类 + 规格挑清单项（rules.json 的 model 段）。</summary>
        public static Model3DItemRule MatchRule(IEnumerable<Model3DItemRule> rules, Model3DComponent c)
        {
            if (rules == null || c == null) return null;
            Model3DItemRule best = null;
            var bestScore = -1;

            // 按命中的最长备选词挑规则，
            // 否则「外墙 / 内墙 / 隔墙」三条会被当成同一个匹配（外墙规格也含「墙」）
            var specText = c.Specification ?? string.Empty;

            foreach (var rule in rules)
            {
                // Kind is compared ignoring case but without Find's normalisation.
                if (rule == null || string.IsNullOrWhiteSpace(rule.ItemCode)) continue;
                if (!string.Equals(rule.Kind, c.Kind, StringComparison.OrdinalIgnoreCase)) continue;

                if (string.IsNullOrWhiteSpace(rule.SpecificationContains))
                {
                    // A rule with no specification filter is a fallback. The first one is taken
                    // only while nothing has matched, and any later filtered match scoring above 0
                    // replaces it.
                    if (bestScore < 0) { best = rule; bestScore = 0; }
                    continue;
                }

                var longest = LongestContained(specText, rule.SpecificationContains);
                // The comparison is strictly greater, so on a tie the earlier rule keeps the
                // match. With DefaultItems, DN100 scores 5 on the DN100 rule, while DN25 falls
                // back to the unfiltered pipe rule.
                if (longest > 0 && longest > bestScore)
                {
                    best = rule;
                    bestScore = longest;
                }
            }

            return best;
        }

        /// <summary>规则里用 | 分隔的备选词，命中最长的那个（0 = 没命中）</summary>
        private static int LongestContained(string text, string alternatives)
        {
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(alternatives)) return 0;
            var best = 0;
            foreach (var raw in alternatives.Split('|'))
            {
                var t = raw.Trim();
                // Skips alternatives no longer than the current best. For text 外墙240 against 外墙|墙,
                // 外墙 scores 2 and 墙 is never tried.
                if (t.Length == 0 || t.Length <= best) continue;
                if (text.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) best = t.Length;
            }
            return best;
        }

        public static Model3DKindSpec Find(IReadOnlyList<Model3DKindSpec> specs, string kind)
        {
            if (specs == null || string.IsNullOrWhiteSpace(kind)) return null;
            // Lower-cases the name and turns - and spaces into _, so "Cable-Tray" becomes
            // cable_tray. The first spec with that Kind wins.
            var key = kind.Trim().ToLowerInvariant().Replace('-', '_').Replace(" ", "_");
            foreach (var s in specs)
            {
                if (string.Equals(s.Kind, key, StringComparison.OrdinalIgnoreCase)) return s;
            }
            return null;
        }

        private static void Add(Dictionary<string, double> map, string key, double value)
        {
            map.TryGetValue(key, out var cur);
            map[key] = cur + value;
        }

        private static void Add(Dictionary<string, int> map, string key, int value)
        {
            map.TryGetValue(key, out var cur);
            map[key] = cur + value;
        }

    }
}
