/*
 * Holds the result of summing tagged entities per bill item. Each line covers one item code with
 * net, gross and deducted amounts, plus the measures, sources and notes that fed it. The result
 * also carries integer counters filled by the summing code. Lines matched to the bill and Unmapped
 * lines are kept apart, and Csv writes both.
 */
using System.Text;
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Modeling3D;

// ================================================================
//  体量汇总 —— 把「图元 → 工程量 → 清单」这条链接起来
// ================================================================

/// <summary>一行工程量汇总 ≈ 一条清单工程量。</summary>
public sealed class QuantitySummaryLine
{
    public string ItemCode { get; set; } = string.Empty;
    public string ItemName { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    /// <summary>合计数量（已按符号计入扣减）。</summary>
    public double Value { get; set; }
    /// <summary>正向量之和。</summary>
    public double Gross { get; set; }
    /// <summary>扣减绝对值之和。</summary>
    public double Deducted { get; set; }
    /// <summary>参与计数的图元数。</summary>
    public int Count { get; set; }
    /// <summary>量取口径：volume/plan/surface/length/count。</summary>
    public SortedSet<string> Measures { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>数据来源：premeasured/solid/extrusion/curve/catalog。</summary>
    public SortedSet<string> Sources { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>是否含 v1 遗留记录（无法重算体积，只复制了旧值）。</summary>
    public bool Legacy { get; set; }
    /// <summary>备注（如「实体重算=-0.258 ≠ 旧存值=-0.257」）。</summary>
    public SortedSet<string> Notes { get; } = new(StringComparer.OrdinalIgnoreCase);

    public string MeasureText => string.Join("/", Measures);
    public string SourceText => string.Join("/", Sources);
    public string NoteText => string.Join("；", Notes);

    /// <summary>
    /// Value is printed with three fixed decimals in invariant culture, so 2 gives 2.000.
    /// </summary>
    public override string ToString()
        => $"{ItemCode} {ItemName} {Value.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)} {Unit}" +
           $"（{Count} 个图元，{MeasureText}，{SourceText}" + (Legacy ? "，遗留" : "") + "）";
}

/// <summary>汇总结果。把「没汇总进去的东西」单独摆出来 —— 那才是审计的信息量所在。</summary>
public sealed class QuantitySummaryResult
{
    public List<QuantitySummaryLine> Lines { get; } = new();
    /// <summary>清单里没有的编码。</summary>
    public List<QuantitySummaryLine> Unmapped { get; } = new();
    public List<string> Notes { get; } = new();

    public int Tagged { get; set; }
    public int TaggedV2 { get; set; }
    public int TaggedLegacy { get; set; }
    public int ZeroValue { get; set; }
    public int LegacyValue { get; set; }
    public int TypeMissing { get; set; }
    public int CodeMissing { get; set; }
    public int DuplicateIds { get; set; }
    public int NoGlobalId { get; set; }
    /// <summary>
    /// Counts legacy lines in both Lines and Unmapped, unlike TotalOf, which sums Lines only.
    /// </summary>
    public int LegacyLines => Lines.Count(line => line.Legacy) + Unmapped.Count(line => line.Legacy);
    public int RefMissing { get; set; }
    public int AreaUndetermined { get; set; }
    public int DeductedLines { get; set; }
    public double DeductedTotal { get; set; }

    /// <summary>
    /// Sums the Value of matched Lines whose unit equals the given one, ignoring case; Unmapped
    /// lines never count toward the total.
    /// </summary>
    public double TotalOf(string unit)
        => Lines.Where(line => string.Equals(line.Unit, unit, StringComparison.OrdinalIgnoreCase)).Sum(line => line.Value);

    public string Csv()
    {
        var csv = new StringBuilder();
        // The header's column order must match the field order written by Append.
        csv.AppendLine("清单编码,清单名称,单位,工程量,毛量,扣减,图元数,量取口径,数据来源,遗留,说明");
        foreach (var line in Lines) Append(csv, line);
        foreach (var line in Unmapped) Append(csv, line);
        return csv.ToString();
    }

    /// <summary>
    /// Numbers use invariant culture with up to three decimals, so 1.23456 gives 1.235 and 2 gives
    /// 2. Legacy prints its marker or leaves the field empty.
    /// </summary>
    private static void Append(StringBuilder csv, QuantitySummaryLine line)
        => csv.AppendLine($"{TakeoffCsv.Esc(line.ItemCode)},{TakeoffCsv.Esc(line.ItemName)},{TakeoffCsv.Esc(line.Unit)},{line.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)},{line.Gross.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)},{line.Deducted.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)},{line.Count},{TakeoffCsv.Esc(line.MeasureText)},{TakeoffCsv.Esc(line.SourceText)},{(line.Legacy ? "遗留" : "")},{TakeoffCsv.Esc(line.NoteText)}");
}
