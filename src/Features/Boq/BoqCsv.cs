/*
 * Writes merged BOQ rows as CSV. It emits the fixed header, then one line per row with quoted text
 * fields, the quantity in invariant-culture fixed-point at the row's Decimals, and the raw count.
 * It creates the target folder if needed and overwrites the file as UTF-8 without BOM.
 */
namespace CadQuantityTakeoffToolbox.Features.Boq;

using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// BOQ 汇总表（<see cref="BoqRow"/>）的 CSV 写出（UTF-8，无 BOM）。
/// 列固定：专业,清单编码,清单名称,单位,工程量,项数。
/// </summary>
public static class BoqCsv
{
    public const string Header = "专业,清单编码,清单名称,单位,工程量,项数";

    public static void Write(string path, IEnumerable<BoqRow> rows)
    {
        var sb = new StringBuilder();
        sb.AppendLine(Header);
        foreach (var r in rows ?? Enumerable.Empty<BoqRow>())
        {
            // Quantity 12.5 with Decimals 3 is written as "12.500"; Count is written unformatted.
            sb.AppendLine($"{Esc(r.Trade)},{Esc(r.ItemCode)},{Esc(r.ItemName)},{Esc(r.Unit)},{r.Quantity.ToString("F" + r.Decimals, CultureInfo.InvariantCulture)},{r.Count}");
        }

        // A bare file name has no directory part, so creation is skipped and the file goes to the
        // working directory.
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir!);
        }

        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    private static string Esc(string? s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return "";
        }
        // Quotes a field that holds a comma, quote, CR or LF and doubles its quotes, so a"b,c
        // becomes "a""b,c".
        return s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
            ? "\"" + s.Replace("\"", "\"\"") + "\""
            : s;
    }
}
