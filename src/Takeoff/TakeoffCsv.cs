/*
 * result.csv of a trade: the fixed header, then one row per bill line with quoted text fields, the
 * quantity in invariant-culture fixed point at the line's Decimals and the count. Read takes such a
 * file back (a quoted field may hold commas and doubled quotes); the decimals of a line are the
 * digits after the point, and rows it cannot use are reported in Errors by line number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CadQuantityTakeoffToolbox.Takeoff;

/// <summary>读 result.csv 的结果：清单行 + 读不了的行的原因。</summary>
public sealed class TakeoffCsvReadResult
{
    public List<TakeoffLine> Lines { get; } = new List<TakeoffLine>();
    public List<string> Errors { get; } = new List<string>();
}

/// <summary>工程量清单 CSV（UTF-8，无 BOM）。列固定：清单编码,清单名称,单位,工程量,项数。</summary>
public static class TakeoffCsv
{
    public const string Header = "清单编码,清单名称,单位,工程量,项数";

    public static void Write(string path, IEnumerable<TakeoffLine> lines)
    {
        var sb = new StringBuilder();
        sb.AppendLine(Header);
        foreach (var l in lines ?? Enumerable.Empty<TakeoffLine>())
        {
            if (l == null) continue;
            sb.AppendLine($"{Esc(l.ItemCode)},{Esc(l.ItemName)},{Esc(l.Unit)},{l.Quantity.ToString("F" + Math.Max(0, l.Decimals), CultureInfo.InvariantCulture)},{l.Count}");
        }
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    public static TakeoffCsvReadResult Read(string path)
    {
        var result = new TakeoffCsvReadResult();
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            result.Errors.Add("文件不存在: " + path);
            return result;
        }
        string[] rows;
        try { rows = File.ReadAllLines(path, Encoding.UTF8); }
        catch (Exception ex) { result.Errors.Add("读取失败: " + ex.Message); return result; }

        for (var i = 0; i < rows.Length; i++)
        {
            var raw = rows[i];
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var cells = Split(raw);
            // 表头（首列是「清单编码」）跳过
            if (i == 0 && cells.Count > 0 && cells[0].Trim() == "清单编码") continue;
            var lineNo = i + 1;
            if (cells.Count < 4)
            {
                result.Errors.Add($"第 {lineNo} 行：列数不足（需要：{Header}）");
                continue;
            }
            var code = cells[0].Trim();
            if (code.Length == 0)
            {
                result.Errors.Add($"第 {lineNo} 行：清单编码为空");
                continue;
            }
            var qtyText = cells[3].Trim();
            if (!double.TryParse(qtyText, NumberStyles.Float, CultureInfo.InvariantCulture, out var qty))
            {
                result.Errors.Add($"第 {lineNo} 行（{code}）：工程量「{qtyText}」不是数字");
                continue;
            }
            var count = 0;
            if (cells.Count > 4 && cells[4].Trim().Length > 0 && !int.TryParse(cells[4].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
            {
                result.Errors.Add($"第 {lineNo} 行（{code}）：项数「{cells[4].Trim()}」不是整数");
                continue;
            }
            var dot = qtyText.IndexOf('.');
            var exp = qtyText.IndexOfAny(new[] { 'e', 'E' });
            var decimals = dot < 0 ? 0 : (exp > dot ? exp : qtyText.Length) - dot - 1;
            result.Lines.Add(new TakeoffLine
            {
                ItemCode = code,
                ItemName = cells[1].Trim(),
                Unit = cells[2].Trim(),
                Quantity = qty,
                Decimals = decimals,
                Count = count,
            });
        }
        if (result.Lines.Count == 0 && result.Errors.Count == 0)
            result.Errors.Add("文件里没有清单行: " + path);
        return result;
    }

    /// <summary>Quotes a field holding a comma, quote, CR or LF and doubles its quotes.</summary>
    internal static string Esc(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }

    /// <summary>Splits one CSV row; a quoted field keeps its commas and turns "" into ".</summary>
    internal static List<string> Split(string row)
    {
        var cells = new List<string>();
        var sb = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < row.Length; i++)
        {
            var ch = row[i];
            if (quoted)
            {
                if (ch == '"')
                {
                    if (i + 1 < row.Length && row[i + 1] == '"') { sb.Append('"'); i++; }
                    else quoted = false;
                }
                else sb.Append(ch);
            }
            else if (ch == '"') quoted = true;
            else if (ch == ',') { cells.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(ch);
        }
        cells.Add(sb.ToString());
        return cells;
    }
}
