/*
 * BoqSource carries a trade label and its parsed takeoff lines into BoqMerger.Merge. Merge creates
 * each BoqRow, mutates it while summing, and then hands it to BoqCsv and the cross-trade checks.
 */
namespace CadQuantityTakeoffToolbox.Features.Boq;

using System.Collections.Generic;
using CadQuantityTakeoffToolbox.Takeoff;

/// <summary>
/// 跨专业 BOQ/结算材料清单的一块源数据：
/// 某专业（土建/安装/装饰/…）的工程量清单文件 + 其解析出的行。
/// </summary>
public sealed class BoqSource
{
    /// <summary>
    /// 专业标识（人话，如「土建」「安装」「装饰」），来自材料目录名或调用方给出。
    /// 这是 BOQ 表「专业」列的值，也是跨专业仲裁时的分组维度。
    /// </summary>
    public string Trade { get; set; }

    /// <summary>源文件路径（各专业 result.csv），用于报告里说明「这条工程量来自哪份」。</summary>
    public string Path { get; set; }

    /// <summary>
    /// Defaults to an empty list; Merge skips a source whose Lines is null or empty.
    /// </summary>
    public List<TakeoffLine> Lines { get; set; } = new();
}

/// <summary>
/// BOQ/结算材料清单的一行：某专业内汇总后的材料工程量。
/// </summary>
public sealed class BoqRow
{
    /// <summary>
    /// 专业标识（人话），来自 <see cref="BoqSource.Trade"/>；同一编码若多个专业都有量 →
    /// 每个专业各一行，并由 <see cref="BoqMerger.CrossTradeDuplicates"/> 报出供复核。
    /// </summary>
    public string Trade { get; set; }

    /// <summary>
    /// 清单编码，分组的主键；同编码同单位才合并（见
    /// <see cref="BoqMerger"/>），同编码不同单位 → 保留两行。
    /// </summary>
    public string ItemCode { get; set; }

    /// <summary>
    /// 条目名称（人话，如「C30 砼」「HRB400 钢筋」「腻子」），取该组首条的名称。
    /// </summary>
    public string ItemName { get; set; }

    /// <summary>
    /// Taken from the group's first line without trimming; grouping compares units trimmed and
    /// case-insensitively.
    /// </summary>
    public string Unit { get; set; }

    /// <summary>合并后的工程量（同编码同单位求和；舍入到最大 Decimals）。</summary>
    public double Quantity { get; set; }

    /// <summary>
    /// Sum of the contributing lines' Count values, not the number of lines merged.
    /// </summary>
    public int Count { get; set; }

    /// <summary>舍入位数（同 <see cref="TakeoffLine.Decimals"/>）。</summary>
    public int Decimals { get; set; } = 3;

    /// <summary>
    /// Formats the quantity with the current culture at Decimals fixed-point digits.
    /// </summary>
    public override string ToString() =>
        $"[{Trade}] {ItemCode} {ItemName} {Quantity.ToString("F" + Decimals)} {Unit}（{Count} 项）";
}
