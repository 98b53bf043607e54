/*
 * Takeoff lines and details as plain dictionaries with camel-case keys, the shape the feature API
 * routes put into their JSON replies ("lines", "details").
 */
using System.Collections.Generic;
using System.Linq;

namespace CadQuantityTakeoffToolbox.Takeoff;

/// <summary>算量结果 → API 返回的 JSON 对象。</summary>
public static class TakeoffApiJson
{
    public static List<Dictionary<string, object>> Lines(IEnumerable<TakeoffLine> lines)
        => (lines ?? Enumerable.Empty<TakeoffLine>()).Where(l => l != null).Select(l => new Dictionary<string, object>
        {
            ["itemCode"] = l.ItemCode,
            ["itemName"] = l.ItemName,
            ["unit"] = l.Unit,
            ["quantity"] = TakeoffAccumulator.Round(l.Quantity, l.Decimals),
            ["decimals"] = l.Decimals,
            ["count"] = l.Count,
        }).ToList();

    public static List<Dictionary<string, object>> Details(IEnumerable<TakeoffDetail> details)
        => (details ?? Enumerable.Empty<TakeoffDetail>()).Where(d => d != null).Select(d => new Dictionary<string, object>
        {
            ["itemCode"] = d.ItemCode,
            ["itemName"] = d.ItemName,
            ["unit"] = d.Unit,
            ["quantity"] = TakeoffAccumulator.Round(d.Quantity, d.Decimals),
            ["source"] = d.Source,
            ["layer"] = d.Layer,
            ["kind"] = d.Kind,
            ["note"] = d.Note,
            ["handle"] = d.Handle,
        }).ToList();
}
