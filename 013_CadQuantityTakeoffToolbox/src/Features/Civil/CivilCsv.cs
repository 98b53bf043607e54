/*
 * Writes a starter member-table CSV and reads one back into CivilMember objects. The reader skips
 * the first line as the header, along with blank and #-prefixed lines, and splits each row on
 * commas. It maps the first cell to a kind, parses the numbers with the invariant culture and
 * validates each member. Bad rows are recorded as errors with their file line number and do not
 * stop the other rows from loading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>读构件表 CSV 的结果：有效构件与逐行错误。</summary>
public sealed class CivilCsvResult
{
    /// <summary>
    /// Ok reflects errors only, so Members can still hold valid rows when Ok is false.
    /// </summary>
    public bool Ok => Errors.Count == 0;
    public List<CivilMember> Members { get; } = new();
    public List<string> Errors { get; } = new();
}

/// <summary>构件表 CSV 的读写。<br/>
/// 首行是表头，之后每行一个构件，按列位置读取前 7 列；以 # 开头的行是批注。
/// </summary>
public static class CivilCsv
{
    /// <summary>表头（与 <see cref="CivilMember"/> 的属性一一对应），读写都按这个列顺序。</summary>
    public const string Header = "类型,编号,长(m),宽(m),高或厚(m),面积(m2),数量";

    /// <summary>
    /// Creates the parent directory if needed and overwrites any existing file; the returned path
    /// is the one passed in.
    /// </summary>
    public static string WriteTemplate(string path)
    {
        var sb = new StringBuilder();
        sb.AppendLine(Header);
        sb.AppendLine("# 类型：柱/梁/板/墙（或 column/beam/slab/wall）；板只用「面积」和「高或厚」；编号里不要放逗号");
        sb.AppendLine("柱,KZ1,0.6,0.6,3.0,,8");
        sb.AppendLine("梁,KL1,6.0,0.3,0.6,,12");
        sb.AppendLine("板,B1,,,0.12,120.5,1");
        sb.AppendLine("墙,Q1,8.0,0.2,3.0,,1");
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The text is written as UTF-8 without a byte-order mark.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        return path;
    }

    public static CivilCsvResult ReadMembers(string path)
    {
        var r = new CivilCsvResult();
        if (!File.Exists(path)) { r.Errors.Add("构件表不存在: " + path); return r; }

        var allLines = File.ReadAllLines(path);
        // Starting at index 1 skips the first line whatever it contains, so a file without a
        // header loses its first row.
        for (int i = 1; i < allLines.Length; i++)
        {
            var raw = allLines[i];
            if (string.IsNullOrWhiteSpace(raw)) continue;
            if (raw.TrimStart().StartsWith("#", StringComparison.Ordinal)) continue;   // 批注行
            // The index is zero-based, so one is added to report a one-based line number.
            int lineNo = i + 1;

            // The split is a plain comma split with no quote handling, so a comma inside a cell
            // shifts the columns; cells after the seventh are ignored.
            var cells = raw.Split(',');
            if (cells.Length < 7)
            {
                r.Errors.Add($"第 {lineNo} 行：列数不足（需要 7 列：{Header}）");
                continue;
            }
            if (!TryKind(cells[0], out var kind))
            {
                r.Errors.Add($"第 {lineNo} 行：未知构件类型「{cells[0].Trim()}」（应为 柱/梁/板/墙）");
                continue;
            }

            // Blank or unparsable numbers become 0. The count is rounded with Math.Round's default
            // round-half-to-even and then floored at 1, so "2.5" gives 2 and "0" gives 1.
            var m = new CivilMember
            {
                Kind = kind,
                Code = cells[1].Trim(),
                Length = Num(cells[2]),   // 墙/梁的长用「长」
                Width = Num(cells[3]),    // 墙厚 / 柱宽
                Height = Num(cells[4]),   // 柱/墙的高，板的「厚」
                Area = Num(cells[5]),     // 板的面积
                Quantity = (int)Math.Max(1, Math.Round(Num(cells[6]))),
            };
            // A non-null message rejects the row; the message is logged with the row's code and
            // the member is dropped.
            string? why = CivilCalculator.Validate(m);
            if (why != null) { r.Errors.Add($"第 {lineNo} 行（{m.Code}）：{why}"); continue; }
            r.Members.Add(m);
        }

        // Reports a file that held only a header, comments or blank lines.
        if (r.Members.Count == 0 && r.Errors.Count == 0) r.Errors.Add("构件表里没有有效数据行");
        return r;
    }

    private static bool TryKind(string cell, out CivilKind kind)
    {
        // The cell is trimmed and lower-cased, so English names match in any case.
        switch ((cell ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "column": case "col": case "柱": kind = CivilKind.Column; return true;
            case "beam": case "梁": kind = CivilKind.Beam; return true;
            case "slab": case "板": kind = CivilKind.Slab; return true;
            case "wall": case "墙": kind = CivilKind.Wall; return true;
            case "base": case "基础": case "foundation": kind = CivilKind.Foundation; return true;
            case "垫层": case "cushion": kind = CivilKind.Cushion; return true;
            default: kind = CivilKind.Column; return false;
        }
    }

    private static double Num(string cell)
    {
        var s = (cell ?? string.Empty).Trim();
        if (s.Length == 0) return 0;
        // NumberStyles.Float accepts signs, decimals and exponents but not thousands separators,
        // and any text that fails to parse is read as 0 without an error.
        if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return 0;
        return v;
    }
}
