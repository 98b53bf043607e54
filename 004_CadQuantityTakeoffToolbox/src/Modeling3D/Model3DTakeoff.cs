/*
 * Converts drawn 3D components into takeoff lines in two passes over the same list. The first pass
 * sums, for each host code, the length of fittings whose kind spec deducts host length. The second
 * pass finds each component's spec, validates it, resolves its item rule through the caller's
 * callback, computes its quantities, and picks the one that matches the unit. It then subtracts
 * hosted length from metre-based hosts and adds the result to an accumulator. Problems are
 * collected as Unmatched messages. MatchRule can serve as that callback, and Find normalises kind
 * names.
 */
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Modeling3D;

public static class Model3DTakeoff
{
    /// <summary>
    /// 把绘制好的构件清单换算成量。一种几何、多个清单项的项目（土建梁板柱墙）
    /// 也在这里算成功——几何只造一次，换算在这里按 rules.json 分桶。
    /// </summary>
    public static Model3DTakeoffResult Build(
        IEnumerable<Model3DItem> items,
        IReadOnlyList<Model3DKindSpec> specs,
        Func<Model3DComponent, Model3DItemRule> itemFor)
    {
        var result = new Model3DTakeoffResult();
        var acc = new TakeoffAccumulator();
        // Materialised once because the items are walked twice, and a null sequence becomes an
        // empty list.
        var list = items?.ToList() ?? [];

        // 关联件长度扣减：算一遍每个宿主挂了多少配件长度（阀门/法兰/弯头）。
        // 这是量上的扣减——从宿主长度里扣掉配件占用的长度，而不是几何求交。
        var hostedLength = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var it in list)
        {
            var c = it?.Component; if (c is null || string.IsNullOrWhiteSpace(c.HostCode)) continue;
            var spec = Find(specs, c.Kind); if (spec is null || !spec.DeductsHostLength) continue;
            // A fitting with no length falls back to its diameter. Example: Length 0, Diameter
            // 0.1, Scale 1 and Quantity 2 add 0.2 to the host's total.
            var l = c.Length > 0 ? c.Length : c.Diameter;
            if (l <= 0) continue;
            // A count below 1 still counts as one. Host codes are matched case-insensitively
            // through the dictionary comparer.
            hostedLength[c.HostCode] = (hostedLength.TryGetValue(c.HostCode, out var l0) ? l0 : 0) + l * c.Scale * Math.Max(1, c.Quantity);
        }

        foreach (var item in list)
        {
            var c = item?.Component; if (c is null) continue;
            var spec = Find(specs, c.Kind);
            // Spec lookup, validation and rule lookup each record one message and skip the
            // component, so it adds neither lines nor per-kind totals. A null callback gives no
            // rule, so every valid component ends up in Unmatched.
            if (spec is null) { result.Unmatched.Add($"{c.Code}：未知构件类型 {c.Kind}"); continue; }

            var problem = Model3DMath.Validate(c, spec);
            if (problem != null) { result.Unmatched.Add($"{c.Code}：{problem}"); continue; }

            var rule = itemFor?.Invoke(c);
            if (rule is null || string.IsNullOrWhiteSpace(rule.ItemCode))
            { result.Unmatched.Add($"{c.Code}：{spec.Title}没有配清单项（在 rules.json 的 model 段加一条）"); continue; }

            var quantities = Model3DMath.Compute(c, spec);
            // The rule's unit overrides the spec's default, and that unit decides which computed
            // quantity is billed.
            var unit = string.IsNullOrWhiteSpace(rule.Unit) ? spec.Unit : rule.Unit;
            var qty = Model3DMath.QuantityFor(quantities, unit);

            // 扣除挂在它上面的配件长度（只管数量为 m 的清单项：管道本体）
            if (unit.Trim().ToLowerInvariant() == "m" && !string.IsNullOrWhiteSpace(c.Code)
                && hostedLength.TryGetValue(c.Code, out var deduct))
            {
                // Only items billed in "m" are reduced, and never below zero. Example: a quantity
                // of 5 with 0.6 of hosted fittings becomes 4.4, and a note records 0.6.
                var before = qty;
                qty = Math.Max(0, qty - deduct);
                if (qty < before) result.Notes.Add($"{c.Code} 扣配件占用 {Model3DJson.N(before - qty)} m");
            }

            // The accumulator receives the unrounded quantity, while the detail stores it rounded
            // away from zero to the unit's decimals.
            var decimals = Model3DMath.DecimalsFor(unit);
            acc.Add(rule.ItemCode, rule.ItemName, unit, qty, decimals,
                new TakeoffDetail
                {
                    ItemCode = rule.ItemCode, ItemName = rule.ItemName, Unit = unit,
                    Quantity = Math.Round(qty, decimals, MidpointRounding.AwayFromZero),
                    Decimals = decimals,
                    Source = $"{c.Kind} {c.Code}", Layer = item.Layer ?? string.Empty,
                    Kind = spec.Kind,
                    Note = string.IsNullOrWhiteSpace(c.Specification) ? string.Empty : c.Specification,
                });

            // The per-kind totals add up all four computed quantities, not only the billed one,
            // and they ignore the hosted-length deduction.
            Add(result.VolumeByKind, spec.Kind, quantities.Volume);
            Add(result.AreaByKind, spec.Kind, quantities.Area);
            Add(result.LengthByKind, spec.Kind, quantities.Length);
            Add(result.CountByKind, spec.Kind, quantities.Count);
        }

        result.Lines.AddRange(acc.Build());
        result.Details.AddRange(acc.Details);
        return result;
    }

    /// <summary>
    /// 按构件绑清单项——**规格最具体的那条胜出**。
    /// 管道常有多套清单（法兰连接/承插连接），规格是唯一能分开它们的字段。
    /// 黑板柱只有一条清单，各规格都配它；铝栏杆 0.8/1.2/1.5 三条，哪条都不能忙活。
    /// </summary>
    public static Model3DItemRule MatchRule(IEnumerable<Model3DItemRule> rules, Model3DComponent c)
    {
        if (rules == null || c == null) return null;
        Model3DItemRule best = null;
        var bestScore = -1;
        var spec0 = c.Specification ?? string.Empty;
        foreach (var r in rules)
        {
            if (r == null || string.IsNullOrWhiteSpace(r.ItemCode)) continue;
            if (!string.Equals(r.Kind, c.Kind, StringComparison.OrdinalIgnoreCase)) continue;
            // A rule without a specification filter scores 0 and serves only as a fallback; the
            // first such rule claims that slot. Any rule whose fragment appears in the
            // specification beats the fallback. Among those, the longest fragment wins, and ties
            // go to the earlier rule. Example: a floor_finish specified as 大理石 scores 3 on the
            // stone rule and beats the plain rule.
            if (string.IsNullOrWhiteSpace(r.SpecificationContains)) { if (bestScore < 0) { best = r; bestScore = 0; } continue; }
            var s = LongestContained(spec0, r.SpecificationContains);
            if (s > 0 && s > bestScore) { best = r; bestScore = s; }
        }
        return best;
    }
    /// <summary>最长命中——"柔性铸铁管" 同时含 "铸铁管/铸铁管件"，长路权重。0=没命中。</summary>
    static int LongestContained(string text, string alternatives)
    {
        // Alternatives are split on '|' and trimmed. The score is the character length of the
        // longest alternative found in the text, ignoring case.
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(alternatives)) return 0;
        var best = 0;
        foreach (var part in alternatives.Split('|'))
        { var t = part.Trim(); if (t.Length > 0 && t.Length > best && text.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) best = t.Length; }
        return best;
    }

    public static Model3DKindSpec Find(IReadOnlyList<Model3DKindSpec> specs, string kind)
    {
        if (specs is null || string.IsNullOrWhiteSpace(kind)) return null;
        // 容"-"和"_"混用——清单里两种写法都有见过
        var k = kind.Trim().ToLowerInvariant().Replace('-', '_').Replace(" ", "_");
        // The lookup key is trimmed, lower-cased, and has hyphens and spaces turned into
        // underscores, so "Wall-Finish" finds "wall_finish". Spec kinds are compared ignoring case
        // but are not normalised.
        foreach (var s in specs)
            if (string.Equals(s.Kind, k, StringComparison.OrdinalIgnoreCase)) return s;
        return null;
    }

    static void Add(Dictionary<string, double> map, string key, double value)
    {
        // A missing key reads as 0, so the first value becomes the total.
        map.TryGetValue(key, out var v); map[key] = v + value;
    }

    static void Add(Dictionary<string, int> map, string key, int value)
    {
        map.TryGetValue(key, out var v); map[key] = v + value;
    }
}
