/*
 * Writes a sample component sheet and reads one back into CivilMember objects. Each data row is
 * split into seven columns, its kind is mapped from a Chinese or English word, the blank or bad
 * numbers become 0, and the row is checked by CivilCalculator.Validate. Bad rows are reported with
 * their line number and skipped, so valid members and errors can come back together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>
/// Ok is true only when no errors were recorded, even if some members were read.
/// </summary>
public sealed class CivilCsvResult
{
    public List<CivilMember> Members { get; } = new List<CivilMember>();
    public List<string> Errors { get; } = new List<string>();
    public bool Ok => this.Errors.Count == 0;
}

public static class CivilCsv
{
    /// <summary>
    /// The reader relies on this column order. Columns beyond the seventh are ignored.
    /// </summary>
    public const string Header = "类型,编号,长(m),宽(m),高或厚(m),面积(m2),数量";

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
        // The file is written as UTF-8 without a byte-order mark, after creating any missing
        // parent directory.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        return path;
    }

    public static CivilCsvResult ReadMembers(string path)
    {
        var result = new CivilCsvResult();
        if (!File.Exists(path))
        {
            result.Errors.Add("构件表不存在: " + path);
            return result;
        }

        var lines = File.ReadAllLines(path);
        // Reading starts at index 1, so the first line is always skipped as the header, whatever
        // it contains.
        for (int index = 1; index < lines.Length; index++)
        {
            var raw = lines[index];
            if (string.IsNullOrWhiteSpace(raw)) continue;
            if (raw.TrimStart().StartsWith("#", StringComparison.Ordinal)) continue;

            int lineNo = index + 1;
            // A plain split with no quoting means a comma inside a code shifts every later column.
            var parts = raw.Split(',');
            if (parts.Length < 7)
            {
                result.Errors.Add($"第 {lineNo} 行：列数不足（需要 7 列：{Header}）");
                continue;
            }

            if (!TryKind(parts[0], out var kind))
            {
                result.Errors.Add($"第 {lineNo} 行：未知构件类型「{parts[0].Trim()}」（应为 柱/梁/板/墙）");
                continue;
            }

            var member = new CivilMember
            {
                Kind = kind,
                Code = parts[1].Trim(),
                Length = Num(parts[2]),
                Width = Num(parts[3]),
                Height = Num(parts[4]),
                Area = Num(parts[5]),
                Quantity = (int)Math.Max(1, Math.Round(Num(parts[6]))),
            };

            // 校验规则只有 CivilCalculator 一份。
            var why = CivilCalculator.Validate(member);
            if (why != null)
            {
                result.Errors.Add($"第 {lineNo} 行（{member.Code}）：{why}");
                continue;
            }
            result.Members.Add(member);
        }

        // A file with only a header, blank lines or comments is reported as an error rather than
        // an empty success.
        if (result.Members.Count == 0 && result.Errors.Count == 0)
            result.Errors.Add("构件表里没有有效数据行");
        return result;
    }

    private static bool TryKind(string cell, out CivilKind kind)
    {
        // Matching trims the cell and is case-insensitive. It also accepts foundation and cushion
        // words that the template does not mention.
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
        var t = (cell ?? string.Empty).Trim();
        if (t.Length == 0) return 0;
        // Numbers are parsed with the invariant culture, so a dot is the decimal separator.
        // Unparseable text silently becomes 0.
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }
}
