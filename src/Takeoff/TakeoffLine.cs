/*
 * One bill line of a takeoff: an item code with its name and unit, the summed quantity rounded to
 * Decimals, and how many contributions were summed into it. TakeoffAccumulator builds these lines,
 * TakeoffCsv writes and reads them as result.csv, and the BOQ merge sums them across trades.
 */
using System.Globalization;

namespace CadQuantityTakeoffToolbox.Takeoff;

/// <summary>工程量清单的一行：清单编码 + 名称 + 单位 + 工程量（已舍入）+ 项数。</summary>
public sealed class TakeoffLine
{
    public string ItemCode { get; set; } = string.Empty;
    public string ItemName { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;

    /// <summary>工程量，已按 <see cref="Decimals"/> 舍入。</summary>
    public double Quantity { get; set; }

    /// <summary>舍入位数（m3/m2/m 一般 3 位，按个/台计 0 位）。</summary>
    public int Decimals { get; set; } = 3;

    /// <summary>汇入这一行的构件（明细）条数。</summary>
    public int Count { get; set; }

    /// <summary>
    /// For example "010502001 矩形柱 1.500 m3（2 项）"; the quantity is written with Decimals digits.
    /// </summary>
    public override string ToString() =>
        $"{ItemCode} {ItemName} {Quantity.ToString("F" + Decimals, CultureInfo.InvariantCulture)} {Unit}（{Count} 项）";
}
