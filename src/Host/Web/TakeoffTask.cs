/*
 * Holds a takeoff job's per-drawing results: item lines, counts, timing and diagnostics. Summary
 * merges the item lines of every finished drawing into one list keyed by item code.
 */
using System.Text.Json;

namespace CadQuantityTakeoffToolbox.Host.Web;

public sealed class TakeoffLineDto
{
    public string ItemCode { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string Unit { get; set; } = "";
    public double Quantity { get; set; }
    public int Count { get; set; }
}

public sealed class DwgResult
{
    public string Source { get; set; } = "";
    public string Status { get; set; } = "pending"; // pending|running|done|failed
    public string? Error { get; set; }
    public List<TakeoffLineDto> Items { get; set; } = new();
    public int SelectedCount { get; set; }
    public int MemberCount { get; set; }
    public double ElapsedMs { get; set; }
    public List<string> Diagnostics { get; set; } = new();
}

public sealed class TakeoffTask
{
    public string Id { get; set; } = "";
    public string Status { get; set; } = "pending"; // pending|running|done|failed
    public int Total { get; set; }
    public int Done { get; set; }
    public int Failed { get; set; }
    public DateTime StartedAt { get; set; } = DateTime.Now;
    public DateTime? FinishedAt { get; set; }
    public List<DwgResult> Drawings { get; set; } = new();

    /// <summary>按构件码聚合多张图纸的汇总。</summary>
    public List<TakeoffLineDto> Summary()
    {
        // Codes match without regard to case, so "BEAM" and "beam" merge into one line that keeps
        // the code, name and unit of the first one seen.
        var byCode = new Dictionary<string, TakeoffLineDto>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        // Only drawings with status "done" are counted; pending, running and failed drawings add
        // nothing.
        foreach (var it in Drawings.Where(d => d.Status == "done").SelectMany(d => d.Items))
        {
            if (!byCode.TryGetValue(it.ItemCode, out var t))
            {
                t = new TakeoffLineDto { ItemCode = it.ItemCode, ItemName = it.ItemName, Unit = it.Unit };
                byCode[it.ItemCode] = t; order.Add(it.ItemCode);
            }
            // Quantities and counts add up: two drawings giving 2.5 and 1.5 of a code sum to 4.0.
            t.Quantity += it.Quantity; t.Count += it.Count;
        }
        // The order list returns lines in first-seen order, which the dictionary alone does not
        // promise.
        return order.Select(c => byCode[c]).ToList();
    }
}
