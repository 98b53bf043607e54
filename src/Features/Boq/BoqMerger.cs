/*
 * Merges each trade's takeoff lines into BOQ rows and then checks those rows across trades. Merge
 * groups each source's lines by trimmed item code plus trimmed unit, case-insensitively. It sums
 * quantity and count within each group, rounds each group once, and sorts the rows by the trade's
 * position in the source list and then by code. The rows it returns are mutated objects built
 * during accumulation. They feed CrossTradeDuplicates, which groups by code, and
 * CrossTradeSameQuantity, which groups by unit plus formatted quantity. Both return text notes for
 * review. Merge enumerates sources twice, so the sequence must yield the same order both times.
 */
namespace CadQuantityTakeoffToolbox.Features.Boq;

using System;
using System.Collections.Generic;
using System.Linq;
using CadQuantityTakeoffToolbox.Takeoff;

/// <summary>
/// BOQ/结算材料清单的跨专业汇总算法。
///
/// 输入是各专业算量输出的材料清单（土建/安装/装饰等的 result.csv），每行一个材料 →
/// 在各专业内合并同编码同单位的材料，得到一份「专业 + 清单编码 + 清单名称 + 单位 + 合计工程量 + 项数」表。
/// </summary>
public static class BoqMerger
{
    /// <summary>
    /// 合并多个专业的工程量清单 → BOQ 行（在每个专业内部合并，不跨专业合并）。
    /// 分组键 = 清单编码（去首尾空白，不区分大小写）+ 单位
    ///        （同编码同单位才合；同编码不同单位算两行，工程量单位是结算条款的一部分）。
    /// 合并量化：求和后按各行 Decimals 的最大值再舍入一次，消掉浮点尾巴。
    /// 条目名称取该组首条的名称。
    /// 排序：专业按源顺序（先出现的专业行在前），同专业内按清单编码序。
    /// </summary>
    public static List<BoqRow> Merge(IEnumerable<BoqSource>? sources)
    {
        var rows = new List<BoqRow>();
        if (sources == null)
        {
            return rows;
        }

        // 每个专业内部按 (编码,单位) 聚合，聚合完再舍入。
        foreach (var src in sources)
        {
            // A source with null or empty Lines adds no rows, but its trade still takes a rank in
            // the sort pass below.
            if (src?.Lines == null || src.Lines.Count == 0)
            {
                continue;
            }

            // The comparer is case-insensitive, so codes or units that differ only in letter case
            // land in the same group.
            var groups = new Dictionary<string, BoqRow>(StringComparer.OrdinalIgnoreCase);
            // Records the first appearance of each key, so rows join the list in input order; the
            // later sort is stable, so that order still decides ties.
            var order = new List<string>();
            foreach (var line in src.Lines)
            {
                if (line == null || string.IsNullOrWhiteSpace(line.ItemCode))
                {
                    continue;
                }

                var key = line.ItemCode.Trim() + "\u0001" + (line.Unit ?? "").Trim();
                if (!groups.TryGetValue(key, out var row))
                {
                    // The group's name, unit and starting Decimals come from its first line; the
                    // code is stored trimmed, but the unit keeps the first line's spacing.
                    row = new BoqRow
                    {
                        Trade = src.Trade,
                        ItemCode = line.ItemCode.Trim(),
                        ItemName = line.ItemName,
                        Unit = line.Unit,
                        Quantity = 0,
                        Count = 0,
                        Decimals = line.Decimals,
                    };
                    groups[key] = row;
                    order.Add(key);
                }

                row.Quantity += line.Quantity;
                row.Count += line.Count;
                // Decimals becomes the largest value in the group; lines with 2 and 3 give 3.
                if (line.Decimals > row.Decimals)
                {
                    row.Decimals = line.Decimals;
                }
            }

            foreach (var key in order)
            {
                var row = groups[key];
                // Rounding happens once, after all lines are summed; in double, 0.1 + 0.2 sums to
                // 0.30000000000000004 before this step.
                row.Quantity = TakeoffAccumulator.Round(row.Quantity, row.Decimals);
                rows.Add(row);
            }
        }

        // 排序：专业按源给出的顺序（源列表顺序），同专业内按编码。
        var tradeOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // A trade's first appearance fixes its rank; a repeat with different case keeps the
        // earlier rank.
        foreach (var src in sources)
        {
            if (src != null && !string.IsNullOrWhiteSpace(src.Trade) && !tradeOrder.ContainsKey(src.Trade))
            {
                tradeOrder[src.Trade] = tradeOrder.Count;
            }
        }

        // Rows whose trade is null, blank or unranked sort last through int.MaxValue; rows with
        // the same code but different units keep their first-appearance order.
        return rows.OrderBy(r => tradeOrder.TryGetValue(r.Trade ?? "", out var t) ? t : int.MaxValue)
            .ThenBy(r => r.ItemCode, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// BOQ 去重仲裁：同一清单编码出现在两个及以上专业下 → 可能是重复计量。
    /// 返回说明文字，每组一行（编码 名称：各专业的量），供用户复核。
    ///
    /// 单位不同也照报，由用户复核（单位不同可能仍是同一材料但换算差，只标警告不下定论）。
    /// </summary>
    public static List<string> CrossTradeDuplicates(IEnumerable<BoqRow>? rows)
    {
        var notes = new List<string>();
        if (rows == null)
        {
            return notes;
        }

        // Groups by the row's code as stored, case-insensitively, across all trades; this method
        // does no trimming itself.
        foreach (var g in rows.Where(r => r != null && !string.IsNullOrWhiteSpace(r.ItemCode))
                      .GroupBy(r => r.ItemCode, StringComparer.OrdinalIgnoreCase))
        {
            // A code that appears twice in one trade with different units counts as one trade and
            // is not reported.
            var trades = g.Select(r => r.Trade ?? "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (trades.Count < 2)
            {
                continue;
            }

            // Lists every row of the group, including same-trade rows, formatted with the current
            // culture, e.g. "土建 12.500 m3 + 安装 3.000 m3".
            var detail = string.Join(" + ", g.Select(r => $"{r.Trade} {r.Quantity.ToString("F" + r.Decimals)} {r.Unit}"));
            // The name shown is the first row's name in the group.
            notes.Add($"{g.Key} {g.First().ItemName}：{detail}");
        }

        return notes;
    }

    /// <summary>
    /// BOQ 量差仲裁：单位相同、正工程量按各行 Decimals 格式化后完全相等的行出现在两个及以上专业下
    /// → 疑似重复计量。分组不看清单编码。
    /// 多组同时报：每组一行说明。
    /// </summary>
    public static List<string> CrossTradeSameQuantity(IEnumerable<BoqRow>? rows)
    {
        var notes = new List<string>();
        if (rows == null)
        {
            return notes;
        }

        // 按 (单位 + 数值按该行 Decimals 格式化后的字符串) 分组。
        foreach (var g in rows.Where(r => r != null && r.Quantity > 0)
                      .GroupBy(r => (r.Unit ?? "").Trim() + "\u0001" + r.Quantity.ToString("F" + r.Decimals,
                          System.Globalization.CultureInfo.InvariantCulture), StringComparer.OrdinalIgnoreCase))
        {
            var trades = g.Select(r => r.Trade ?? "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (trades.Count < 2)
            {
                continue;
            }

            // Each note joins every row of the group with " vs ", giving trade, code, name,
            // quantity and unit.
            var detail = string.Join(" vs ", g.Select(r => $"{r.Trade} {r.ItemCode} {r.ItemName} {r.Quantity.ToString("F" + r.Decimals)} {r.Unit}"));
            notes.Add(detail);
        }

        return notes;
    }
}
