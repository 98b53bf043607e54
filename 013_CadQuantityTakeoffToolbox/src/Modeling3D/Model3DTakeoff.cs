/*
 * Turns 3D components into takeoff lines in two passes over the same list. The first pass totals,
 * for each host code, the length taken up by hosted components whose spec deducts host length. The
 * second pass finds each component's spec, validates it, asks itemFor for its list item, computes
 * its quantities and picks the one that matches the unit. It then subtracts the hosted total from
 * hosts measured in m and feeds the result to a TakeoffAccumulator. Any component that fails a
 * step is recorded in Unmatched instead. MatchRule picks a rule by the longest specification
 * keyword, and Find looks up a spec by its normalized kind.
 */
namespace CadQuantityTakeoffToolbox.Modeling3D;

using CadQuantityTakeoffToolbox.Takeoff;

/// <summary>构件 → 算量行（纯业务，AutoCAD / IFC 复用）。</summary>
public static class Model3DTakeoff
{
    /// <summary>itemFor 把构件 + 它的规格/材质/施工做法 映射成清单项（中文走 ShapeCode，别走类型码）。</summary>
    public static Model3DTakeoffResult Build(IEnumerable<Model3DItem> items, IReadOnlyList<Model3DKindSpec> specs,
        Func<Model3DComponent, Model3DItemRule> itemFor)
    {
        var result = new Model3DTakeoffResult();
        var acc = new TakeoffAccumulator();
        // The list is built once because it is walked twice, and a null input becomes an empty
        // list.
        var all = items?.ToList() ?? Enumerable.Empty<Model3DItem>().ToList();

        // 算量扣配件：计价软件中配件的长度不计入管道工程量，按"管顺序挨排后的配件扣净"。
        // 先按宿主编号汇总配件占用的长度，再从同宿主主体的长度里扣掉。
        var consumedByHost = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // This pass neither validates components nor looks up their rules. A hosted component
        // therefore still reduces its host's length even if the second pass later reports it as
        // unmatched.
        foreach (var it in all)
        {
            var c = it?.Component;
            if (c == null || string.IsNullOrWhiteSpace(c.HostCode)) continue;
            var spec = Find(specs, c.Kind);
            if (spec == null || !spec.DeductsHostLength) continue;   // 挨排配件才扣（计价软件独立组件不扣，按长度另计）

            var length = c.Length > 0 ? c.Length : c.Diameter;    // 图纸量法：截面取直径，阀门取额定口径
            if (length <= 0) continue;
            // A missing key leaves cur at 0, so the first hosted part starts the total for its
            // host.
            consumedByHost.TryGetValue(c.HostCode, out var cur);
            // Example: a valve with Length 0, Diameter 0.1, Scale 1 and Quantity 2 takes 0.1 × 1 ×
            // 2 = 0.2 from its host. A Quantity of 0 or less still counts as one.
            consumedByHost[c.HostCode] = cur + length * c.Scale * Math.Max(1, c.Quantity);
        }

        foreach (var it in all)
        {
            var c = it?.Component;
            if (c == null) continue;

            var spec = Find(specs, c.Kind);
            if (spec == null) { result.Unmatched.Add($"{c.Code}：未知构件类型 {c.Kind}"); continue; }

            // Validation runs before the rule lookup, so a malformed component is reported for its
            // geometry rather than for a missing list item.
            var problem = Model3DMath.Validate(c, spec);
            if (problem != null) { result.Unmatched.Add($"{c.Code}：{problem}"); continue; }

            var rule = itemFor?.Invoke(c);
            if (rule == null || string.IsNullOrWhiteSpace(rule.ItemCode))
            {
                result.Unmatched.Add($"{c.Code}：{spec.Title}没有配清单项（在 rules.json 的 model 段加一条）");
                continue;
            }

            var quantities = Model3DMath.Compute(c, spec);
            // The rule's unit overrides the spec's unit. The chosen unit then decides which of the
            // computed quantities becomes the line value.
            var unit = string.IsNullOrWhiteSpace(rule.Unit) ? spec.Unit : rule.Unit;
            var value = Model3DMath.QuantityFor(quantities, unit);

            // Deduction applies only to lines in m, and only when this component's code matches a
            // host key, compared without case. Example: a 5.0 m pipe with 0.2 consumed gives 4.8,
            // and the result is floored at 0.
            if (unit.Trim().ToLowerInvariant() == "m"
                && !string.IsNullOrWhiteSpace(c.Code)
                && consumedByHost.TryGetValue(c.Code, out var consumed))
            {
                var before = value;
                value = Math.Max(0, value - consumed);
                // A note is written only when something was actually removed.
                if (value < before) result.Notes.Add($"{c.Code} 扣配件占用 {Model3DJson.N(before - value)} m");
            }

            // The accumulator receives the unrounded value, while the detail row carries the value
            // rounded away from zero to the unit's decimals.
            acc.Add(rule.ItemCode, rule.ItemName, unit, value, Model3DMath.DecimalsFor(unit),
                new TakeoffDetail
                {
                    ItemCode = rule.ItemCode,
                    ItemName = rule.ItemName,
                    Unit = unit,
                    Quantity = Math.Round(value, Model3DMath.DecimalsFor(unit), MidpointRounding.AwayFromZero),
                    Decimals = Model3DMath.DecimalsFor(unit),
                    Source = c.Kind + " " + c.Code,
                    Layer = it.Layer ?? string.Empty,
                    Kind = spec.Kind,
                    Note = string.IsNullOrWhiteSpace(c.Specification) ? string.Empty : c.Specification
                });

            // The per-kind totals use the computed quantities before any host deduction. All four
            // measures are added whatever unit the line uses.
            Add(result.VolumeByKind, spec.Kind, quantities.Volume);
            Add(result.AreaByKind, spec.Kind, quantities.Area);
            Add(result.LengthByKind, spec.Kind, quantities.Length);
            Add(result.CountByKind, spec.Kind, quantities.Count);
        }

        result.Lines.AddRange(acc.Build());
        result.Details.AddRange(acc.Details);
        return result;
    }

    // ------------------------------------------------------------------
    // 清单项匹配：规格多选按「最长包含」优先（DN100/DN150 都能正确扣）。
    // ------------------------------------------------------------------

    /// <summary>
    /// SpecificationContains 支持 "|" 分隔的多个包含词，构件规格含任一关键词即匹配（"Ø110|DN110/Φ83|DN80" 无需绕开特判）；
    /// 多条规则可 Kind 相同、规格词不同（真实清单表里这是常态）。选最长命中的那条——
    /// tmp_pipe_dn50/dn100 拼多段规格在 DN100 时 DN50 的词也 Contains，不取最长就会单价写错。
    /// 无 SpecificationContains 的规则作兜底（只取第一条）。
    /// </summary>
    public static Model3DItemRule? MatchRule(IEnumerable<Model3DItemRule?> rules, Model3DComponent? c)
    {
        // Returns null when no rule qualifies, including when rules exist only for other kinds.
        if (rules == null || c == null) return null;
        Model3DItemRule? best = null;
        var bestLen = -1;
        var spec = c.Specification ?? string.Empty;
        foreach (var r in rules)
        {
            if (r == null || string.IsNullOrWhiteSpace(r.ItemCode)) continue;
            if (!string.Equals(r.Kind, c.Kind, StringComparison.OrdinalIgnoreCase)) continue;

            if (string.IsNullOrWhiteSpace(r.SpecificationContains))
            {
                // Only the first catch-all rule is kept, and only while no keyword rule has
                // matched. Once a keyword rule wins, bestLen is positive, so a later catch-all
                // cannot replace it.
                if (bestLen < 0) { best = r; bestLen = 0; }        // 兜底规则优先级最低，但必须存在
                continue;
            }

            var len = LongestContained(spec, r.SpecificationContains);
            // A strictly greater length keeps the earlier rule when two lengths tie. Example: the
            // specification "DN100" against the rules "DN10" (length 4) and "DN100" (length 5)
            // picks the second.
            if (len > 0 && len > bestLen)
            {
                best = r;
                bestLen = len;
            }
        }
        return best;
    }

    /// <summary>
    /// Returns the length of the longest "|"-separated alternative found in text, ignoring case, or
    /// 0 when none is found. Example: "PE DN110" against "Ø110|DN110" gives 5.
    /// </summary>
    private static int LongestContained(string text, string alternatives)
    {
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(alternatives)) return 0;
        var best = 0;
        foreach (var alt in alternatives.Split('|'))
        {
            var t = alt.Trim();
            if (t.Length == 0 || t.Length <= best) continue;        // 短于当前最优的无需检验；空串跳过（IndexOf 恒为 0）
            if (text.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) best = t.Length;
        }
        return best;
    }

    public static Model3DKindSpec? Find(IReadOnlyList<Model3DKindSpec>? specs, string? kind)
    {
        if (specs == null || string.IsNullOrWhiteSpace(kind)) return null;
        // Example: " Axis-Rect " becomes "axis_rect". The spec kinds themselves are not
        // normalized, only compared without case, and the first match wins.
        var key = kind.Trim().ToLowerInvariant().Replace('-', '_').Replace(" ", "_");
        foreach (var s in specs)
            if (string.Equals(s.Kind, key, StringComparison.OrdinalIgnoreCase)) return s;
        return null;
    }

    /// <summary>
    /// A missing key starts from 0, so the first value becomes the total.
    /// </summary>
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
