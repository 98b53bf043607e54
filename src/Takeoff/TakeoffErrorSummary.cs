/*
 * Shortens a takeoff's per-object messages for the log: repeated messages are listed once with how
 * many times they came, in the order they first came, and past maxDetail distinct messages the rest
 * are counted in one closing line.
 */
using System;
using System.Collections.Generic;

namespace CadQuantityTakeoffToolbox.Takeoff;

/// <summary>错误/跳过原因汇总：同一原因合并计数，超出条数的只给总数。</summary>
public static class TakeoffErrorSummary
{
    public static List<string> Summarize(IEnumerable<string> errors, int maxDetail = 20)
    {
        var order = new List<string>();
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var e in errors ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(e)) continue;
            if (counts.TryGetValue(e, out var n)) counts[e] = n + 1;
            else { counts[e] = 1; order.Add(e); }
        }
        var list = new List<string>();
        var shown = Math.Max(0, maxDetail);
        for (var i = 0; i < order.Count && i < shown; i++)
        {
            var n = counts[order[i]];
            list.Add(n > 1 ? $"{order[i]}（×{n}）" : order[i]);
        }
        if (order.Count > shown)
        {
            var rest = 0;
            for (var i = shown; i < order.Count; i++) rest += counts[order[i]];
            list.Add($"……另有 {order.Count - shown} 种原因、{rest} 条未列出");
        }
        return list;
    }
}
