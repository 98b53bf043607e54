/*
 * Turns modelled 3D components into bill lines, per-component audit details and per-kind totals.
 * Build first sweeps all items to total the length that fittings occupy on their host components.
 * A second pass validates each component, asks the caller's lookup for a bill item, computes
 * quantities and subtracts fitting length from linear hosts. It then feeds the result to one
 * accumulator. MatchRule supplies a longest-substring rule lookup, and Find normalizes kind names
 * for both passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>
/// 3D 实体 → 工程量。
/// </summary>
public static class Model3DTakeoff
{
    /// <summary>
    /// 从构件算出清单行和审计明细。<paramref name="itemFor"/> 由调用方给配置；
    /// 调用方应通过 <see cref="MatchRule"/> 做"子串 + 最长命中"匹配。
    /// </summary>
    public static Model3DTakeoffResult Build(
        IEnumerable<Model3DItem> items,
        IReadOnlyList<Model3DKindSpec> specs,
        Func<Model3DComponent, Model3DItemRule?> itemFor)
    {
        var result = new Model3DTakeoffResult();
        var acc = new TakeoffAccumulator();
        var list = (items ?? Enumerable.Empty<Model3DItem>()).ToList();

        // 配件占用的管道长度：阀门建在管道上，它的长度应该从宿主里扣掉，计一次
        var hostDeduction = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // This first pass maps each host code to its total occupied length, matched
        // case-insensitively. It counts every item that has a host code and a deducting kind,
        // whether or not that item later passes validation or rule matching.
        foreach (var item in list)
        {
            var c = item?.Component;
            if (c == null || string.IsNullOrWhiteSpace(c.HostCode)) continue;
            var spec = Find(specs, c.Kind);
            if (spec == null || !spec.DeductsHostLength) continue;
            // Span is the length, or the diameter when length is not positive. For example, Length
            // 0, Diameter 0.1, Scale 1 and Quantity 0 adds 0.1, because quantity is floored at 1.
            var span = c.Length > 0 ? c.Length : c.Diameter;
            if (span <= 0) continue;
            hostDeduction.TryGetValue(c.HostCode, out var cur);
            hostDeduction[c.HostCode] = cur + span * c.Scale * Math.Max(1, c.Quantity);
        }

        foreach (var item in list)
        {
            var c = item?.Component;
            if (c == null) continue;

            var spec = Find(specs, c.Kind);
            if (spec == null)
            {
                result.Unmatched.Add($"{c.Code}：未知构件类型 {c.Kind}");
                continue;
            }

            var problem = Model3DMath.Validate(c, spec);
            if (problem != null) { result.Unmatched.Add($"{c.Code}：{problem}"); continue; }

            // If itemFor is null, every component that passes validation is reported as having no
            // bill item.
            var rule = itemFor?.Invoke(c);
            if (rule == null || string.IsNullOrWhiteSpace(rule.ItemCode))
            {
                result.Unmatched.Add($"{c.Code}：{spec.Title}没有配清单项（在 rules.json 的 model 段加一条）");
                continue;
            }

            var quantities = Model3DMath.Compute(c, spec);
            // The rule's unit overrides the spec's default and selects which computed quantity
            // becomes the amount.
            var unit = string.IsNullOrWhiteSpace(rule.Unit) ? spec.Unit : rule.Unit;
            var amount = Model3DMath.QuantityFor(quantities, unit);

            // 配件扣管道：只对线型构件（单位 m）做，按片/座模型扣不合逻辑
            if (unit.Trim().ToLowerInvariant() == "m"
                && !string.IsNullOrWhiteSpace(c.Code)
                && hostDeduction.TryGetValue(c.Code, out var sub))
            {
                var before = amount;
                // The result is clamped at zero. A 10 m pipe with two 0.3 m valves gives 9.4 m,
                // and a note is written only when the amount actually fell.
                amount = Math.Max(0, amount - sub);
                if (amount < before)
                    result.Notes.Add($"{c.Code} 扣配件占用 {Model3DJson.N(before - amount)} m");
            }

            // The detail row is rounded half away from zero to the unit's decimals, while the
            // accumulator receives the unrounded amount.
            var decimals = Model3DMath.DecimalsFor(unit);
            acc.Add(rule.ItemCode, rule.ItemName, unit, amount, decimals, new TakeoffDetail
            {
                ItemCode = rule.ItemCode,
                ItemName = rule.ItemName,
                Unit = unit,
                Quantity = Math.Round(amount, decimals, MidpointRounding.AwayFromZero),
                Decimals = decimals,
                Source = c.Kind + " " + c.Code,
                Layer = item!.Layer ?? string.Empty,
                Kind = spec.Kind,
                Note = string.IsNullOrWhiteSpace(c.Specification) ? string.Empty : c.Specification
            });

            // Per-kind totals use the raw computed quantities, so LengthByKind excludes host
            // deductions.
            Add(result.VolumeByKind, spec.Kind, quantities.Volume);
            Add(result.AreaByKind, spec.Kind, quantities.Area);
            Add(result.LengthByKind, spec.Kind, quantities.Length);
            Add(result.CountByKind, spec.Kind, quantities.Count);
        }

        result.Lines.AddRange(acc.Build());
        result.Details.AddRange(acc.Details);
        return result;
    }

    /// <summary>按规格关键词在一批清单项里挑一条：子串匹配，同规格下命中最长的那条胜出。</summary>
    public static Model3DItemRule? MatchRule(IEnumerable<Model3DItemRule> rules, Model3DComponent c)
    {
        if (rules == null || c == null) return null;
        Model3DItemRule? best = null;
        var bestLen = -1;
        var spec = c.Specification ?? string.Empty;
        foreach (var r in rules)
        {
            if (r == null || string.IsNullOrWhiteSpace(r.ItemCode)) continue;
            // Kind is compared case-insensitively but without the dash and space normalization
            // that Find applies.
            if (!string.Equals(r.Kind, c.Kind, StringComparison.OrdinalIgnoreCase)) continue;
            // A rule with no specification filter acts as a fallback. It is taken only while
            // nothing has been chosen and scores 0, so any later substring hit replaces it. Among
            // hits, only a strictly longer match wins, and ties keep the earlier rule.
            if (string.IsNullOrWhiteSpace(r.SpecificationContains)) { if (bestLen < 0) { best = r; bestLen = 0; } continue; }
            var len = LongestContained(spec, r.SpecificationContains);
            if (len > 0 && len > bestLen) { best = r; bestLen = len; }
        }
        return best;
    }

    /// <summary>按 | 拆出备选串，取规格里命中的最长串长度，没命中返回 0。</summary>
    private static int LongestContained(string text, string alternatives)
    {
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(alternatives)) return 0;
        var best = 0;
        // For example, "DN|DN100" scored against "dn100 steel" gives 5, since matching ignores
        // case. Alternatives no longer than the current best are skipped without searching.
        foreach (var raw in alternatives.Split('|'))
        {
            var a = raw.Trim();
            if (a.Length == 0 || a.Length <= best) continue;
            if (text.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0) best = a.Length;
        }
        return best;
    }

    public static Model3DKindSpec? Find(IReadOnlyList<Model3DKindSpec> specs, string kind)
    {
        if (specs == null || string.IsNullOrWhiteSpace(kind)) return null;
        // For example, " Axis-Rect " becomes axis_rect. Spec kinds are compared as stored, and the
        // first match wins.
        var key = kind.Trim().ToLowerInvariant().Replace('-', '_').Replace(" ", "_");
        foreach (var s in specs) if (string.Equals(s.Kind, key, StringComparison.OrdinalIgnoreCase)) return s;
        return null;
    }

    private static void Add(Dictionary<string, double> map, string key, double value)
    { map.TryGetValue(key, out var c); map[key] = c + value; }

    private static void Add(Dictionary<string, int> map, string key, int value)
    { map.TryGetValue(key, out var c); map[key] = c + value; }
}
