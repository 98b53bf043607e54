/*
 * One contribution to a bill line: the item it went to, its own rounded quantity, and where it came
 * from (source code, layer, kind, a note on the geometry and the entity handle when it has one).
 * TakeoffAccumulator fills the item fields when the detail is added; TakeoffDetailCsv writes them.
 */
namespace CadQuantityTakeoffToolbox.Takeoff;

/// <summary>出量明细：一个构件（或派生项）对某清单项的一次贡献，能追溯到图元。</summary>
public sealed class TakeoffDetail
{
    public string ItemCode { get; set; } = string.Empty;
    public string ItemName { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public double Quantity { get; set; }
    public int Decimals { get; set; } = 3;

    /// <summary>来源：构件编号、管道编号、块名……</summary>
    public string Source { get; set; } = string.Empty;
    public string Layer { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    /// <summary>说明：尺寸、长度、按块计数等。</summary>
    public string Note { get; set; } = string.Empty;
    /// <summary>图元句柄（十六进制）；纯数据算量没有图元时为空。</summary>
    public string Handle { get; set; } = string.Empty;
}
