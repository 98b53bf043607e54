/*
 * Turns a list of 3D components into bill-of-quantities lines and per-kind totals. Build makes two
 * passes. The first sums, for each host code, the length taken up by fittings whose kind deducts
 * host length. The second validates each component, asks the itemFor callback for its rule,
 * computes its quantities, subtracts the fitting length from hosts billed in m, and passes the
 * quantity and its decimals to a TakeoffAccumulator. Components that fail a step are reported in
 * Unmatched rather than stopping the run. MatchRule can serve as itemFor, choosing a rule by kind
 * and the longest matching specification substring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>
    /// 一条「构件 → 清单项」的规则。
    /// </summary>
    public sealed class Model3DItemRule
    {
        public string Kind { get; set; }
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public string Unit { get; set; }
        /// <summary>规格子串过滤：空=收；非空=管子规格（如 "DN25|DN32"，按 | 分隔，含即收）。
        /// 同一 Kind 下可挂多条规则，靠它分到不同清单项。</summary>
        public string SpecificationContains { get; set; }
    }

    /// <summary>
    /// Pairs a component with the layer it came from. Layer is copied into the detail rows and
    /// defaults to empty.
    /// </summary>
    public sealed class Model3DItem
    {
        public Model3DComponent Component { get; set; }
        public string Layer { get; set; } = string.Empty;
        public string Handle { get; set; } = string.Empty;
    }

    public sealed class Model3DTakeoffResult
    {
        /// <summary>
        /// Lines come from the accumulator's Build, and Details from its recorded details, once
        /// every component has been processed.
        /// </summary>
        public List<TakeoffLine> Lines { get; } = new List<TakeoffLine>();
        public List<TakeoffDetail> Details { get; } = new List<TakeoffDetail>();
        /// <summary>按构件类型汇总的体积（m³）。</summary>
        public Dictionary<string, double> VolumeByKind { get; } = new Dictionary<string, double>();
        /// <summary>按构件类型汇总的面积（m²）。</summary>
        public Dictionary<string, double> AreaByKind { get; } = new Dictionary<string, double>();
        /// <summary>
        /// Lengths are in metres. CountByKind adds each component's piece count n.
        /// </summary>
        public Dictionary<string, double> LengthByKind { get; } = new Dictionary<string, double>();
        public Dictionary<string, int> CountByKind { get; } = new Dictionary<string, int>();
        /// <summary>
        /// Each entry reads "code：reason" and covers unknown kinds, failed validation and missing
        /// rules.
        /// </summary>
        public List<string> Unmatched { get; } = new List<string>();
        public List<string> Notes { get; } = new List<string>();
    }

    /// <summary>
    /// 3D 建模的算量。ItemCode 由规则（itemFor）给出。
    /// </summary>
    public static class Model3DTakeoff
    {
        public static Model3DTakeoffResult Build(IEnumerable<Model3DItem> items,
                                                 IReadOnlyList<Model3DKindSpec> specs,
                                                 Func<Model3DComponent, Model3DItemRule> itemFor)
        {
            var r = new Model3DTakeoffResult();
            var acc = new TakeoffAccumulator();

            // 扣配件：先统计每个宿主被配件占去的长度，再在算宿主时从它的长度里减掉。
            var list = (items ?? Enumerable.Empty<Model3DItem>()).ToList();
            // Host codes are matched ignoring case.
            var consumed = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var it in list)
            {
                var c = it?.Component;
                if (c == null || string.IsNullOrWhiteSpace(c.HostCode)) continue;
                var sp = Find(specs, c.Kind);
                if (sp == null || !sp.DeductsHostLength) continue;
                // For example, two valves with diameter 100 mm and Scale 0.001 add 0.1 × 2 = 0.2 m
                // to their host.
                double len = c.Length > 0 ? c.Length : c.Diameter; // 线配件用长，点配件用直径
                if (len <= 0) continue;
                double used0; consumed.TryGetValue(c.HostCode, out used0);
                consumed[c.HostCode] = used0 + len * c.Scale * Math.Max(1, c.Quantity);
            }

            foreach (var it in list)
            {
                var c = it?.Component;
                if (c == null) continue;
                var spec = Find(specs, c.Kind);
                if (spec == null) { r.Unmatched.Add(c.Code + "：未知构件类型 " + c.Kind); continue; }
                var v = Model3DMath.Validate(c, spec);
                if (v != null) { r.Unmatched.Add(c.Code + "：" + v); continue; }

                // 1) 规则按 Kind 定项
                var rule = itemFor != null ? itemFor(c) : null;
                if (rule == null || string.IsNullOrWhiteSpace(rule.ItemCode))
                {
                    r.Unmatched.Add(c.Code + "：" + spec.Title + "没有配清单项（在 rules.json 的 model 段加一条）");
                    continue;
                }

                var q = Model3DMath.Compute(c, spec);
                // The rule's unit overrides the spec's unit when set.
                string unit = string.IsNullOrWhiteSpace(rule.Unit) ? spec.Unit : rule.Unit;
                double qty = Model3DMath.QuantityFor(q, unit);
                // 扣配件：此宿主只按【净长】计；配件全长 ≥ 宿主时按 0 计。
                if (unit.Trim().ToLowerInvariant() == "m" && !string.IsNullOrWhiteSpace(c.Code)
                    && consumed.TryGetValue(c.Code, out double used))
                {
                    double before = qty;
                    qty = Math.Max(0, qty - used); // 扣清剩 0 也合法（管子几乎完全被配件占着）
                    if (qty < before) r.Notes.Add(c.Code + " 扣配件占用 " + Model3DJson.FormatNumber(before - qty) + " m");
                }
                int dec = Model3DMath.DecimalsFor(unit);
                // The accumulator receives the unrounded quantity with its decimals, while the
                // detail row stores it rounded half away from zero.
                acc.Add(rule.ItemCode, rule.ItemName, unit, qty, dec,
                        new TakeoffDetail
                        {
                            ItemCode = rule.ItemCode,
                            ItemName = rule.ItemName,
                            Unit = unit,
                            Quantity = Math.Round(qty, dec, MidpointRounding.AwayFromZero),
                            Decimals = dec,
                            Source = c.Kind + " " + c.Code, // 谁出的量（明细/可追溯）
                            Layer = it.Layer ?? string.Empty,
                            Kind = spec.Kind,
                            Note = string.IsNullOrWhiteSpace(c.Specification) ? string.Empty : c.Specification,
                        });

                // The per-kind totals use the raw computed quantities, before any fitting
                // deduction and whatever the bill unit.
                Add(r.VolumeByKind, spec.Kind, q.Volume);
                Add(r.AreaByKind, spec.Kind, q.Area);
                Add(r.LengthByKind, spec.Kind, q.Length);
                Add(r.CountByKind, spec.Kind, q.Count);
            }

            r.Lines.AddRange(acc.Build());
            r.Details.AddRange(acc.Details);
            return r;
        }

        /// <summary>**规格匹配**。先按 Kind 筛，再按规格子串定分量；
        /// 命中的子串越长越优先；都没命中时取该 Kind 的第一条通用规则。</summary>
        public static Model3DItemRule MatchRule(IEnumerable<Model3DItemRule> rules, Model3DComponent c)
        {
            // A bestScore of −1 means nothing has been chosen. A generic rule scores 0 and is
            // taken only if nothing has been chosen yet, so the first generic rule wins among
            // generics. Any substring hit above 0 beats it, and ties keep the earlier rule. For
            // example, the specification "DN25 pipe" with the patterns "DN2" and "DN25|DN32"
            // scores 3 and 4, so the second rule wins. If only specific rules exist and none hits,
            // the result is null.
            if (rules == null || c == null) return null;
            Model3DItemRule best = null;
            int bestScore = -1;
            string spec = c.Specification ?? string.Empty;
            foreach (var r in rules)
            {
                if (r == null || string.IsNullOrWhiteSpace(r.ItemCode)) continue;
                if (!string.Equals(r.Kind, c.Kind, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.IsNullOrWhiteSpace(r.SpecificationContains))
                {
                    if (bestScore < 0) { best = r; bestScore = 0; } // 通用规则（兜底）
                    continue;
                }
                int score = MatchScore(spec, r.SpecificationContains);
                if (score > 0 && score > bestScore) { best = r; bestScore = score; }
            }
            return best;
        }
        /// <summary>
        /// The pattern is split on '|' and each token is trimmed. The length of the longest token
        /// found case-insensitively in the text is returned, or 0 if none is found.
        /// </summary>
        static int MatchScore(string specText, string pattern)
        {
            if (string.IsNullOrWhiteSpace(specText) || string.IsNullOrWhiteSpace(pattern)) return 0;
            int longest = 0;
            foreach (var tok in pattern.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = tok.Trim();
                if (t.Length == 0) continue;
                if (t.Length > longest && specText.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0)
                    longest = t.Length;
            }
            return longest; // >0 表示命中，长度越大越具体
        }

        /// <summary>
        /// The kind is lower-cased and '-' and spaces become '_' before a case-insensitive
        /// comparison. For example, "Axis-Rect" looks up "axis_rect", and the first matching spec
        /// is returned.
        /// </summary>
        public static Model3DKindSpec Find(IReadOnlyList<Model3DKindSpec> specs, string kind)
        {
            if (specs == null || string.IsNullOrWhiteSpace(kind)) return null;
            string k = kind.Trim().ToLowerInvariant().Replace('-', '_').Replace(" ", "_");
            foreach (var s in specs) if (string.Equals(s.Kind, k, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }
        /// <summary>
        /// A missing key starts at zero.
        /// </summary>
        static void Add(Dictionary<string, double> d, string k, double v)
        { double x; d.TryGetValue(k, out x); d[k] = x + v; }
        static void Add(Dictionary<string, int> d, string k, int v)
        { int x; d.TryGetValue(k, out x); d[k] = x + v; }
    }
}
