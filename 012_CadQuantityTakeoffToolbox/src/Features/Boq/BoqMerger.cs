/*
 * Merges takeoff lines into bill-of-quantities rows and then scans those rows for suspected
 * cross-trade duplicates. Merge folds each source's lines on item code plus unit, rounds each
 * total once and orders rows by trade, then by code. The trade order is the order in which each
 * trade first appears in the sources. CrossTradeDuplicates groups rows by item code and
 * CrossTradeSameQuantity groups them by unit plus formatted quantity. Each returns readable
 * warning strings and neither changes the rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using CadQuantityTakeoffToolbox.Infrastructure;
using unvell.ReoGrid;
using unvell.ReoGrid.Data;

using CadQuantityTakeoffToolbox.Takeoff;
using CadQuantityTakeoffToolbox.Runtime;

namespace CadQuantityTakeoffToolbox.Features.Boq
{
    public static class BoqMerger
    {
        /// <summary>
        /// 合并 BOQ 源：每个专业内，项目编码（不区分大小写）+ 单位（去首尾空白）相同则合并，
        /// 累加 Quantity 和 Count。
        /// </summary>
        public static List<BoqRow> Merge(IEnumerable<BoqSource> sources)
        {
            List<BoqRow> merged = new List<BoqRow>();
            if (sources == null) return merged;
            foreach (BoqSource src in sources)
            {
                if (src == null || src.Lines == null || src.Lines.Count == 0) continue;
                // Each source gets its own map, so the same code in two sources of the same trade
                // stays as two rows. The comparer makes the whole key case-insensitive, and the
                // unit is part of that key.
                Dictionary<string, BoqRow> map = new Dictionary<string, BoqRow>(StringComparer.OrdinalIgnoreCase);
                List<string> order = new List<string>();
                foreach (TakeoffLine line in src.Lines)
                {
                    if (line == null || string.IsNullOrWhiteSpace(line.ItemCode)) continue;
                    string key = line.ItemCode.Trim() + "\u0001" + (line.Unit ?? "").Trim();
                    if (!map.TryGetValue(key, out BoqRow row))
                    {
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
                        map[key] = row;
                        order.Add(key);
                    }
                    row.Quantity += line.Quantity;
                    row.Count += line.Count;
                    // Decimals grows to the widest precision among the merged lines, and the
                    // rounding below uses that precision.
                    if (line.Decimals > row.Decimals) row.Decimals = line.Decimals;
                }
                foreach (string k in order)
                {
                    BoqRow row = map[k];
                    // Rounding is applied once per row, after every line has been summed, not line
                    // by line.
                    row.Quantity = Takeoff.TakeoffAccumulator.Round(row.Quantity, row.Decimals);
                    merged.Add(row);
                }
            }
            // 按专业在源中首次出现的顺序 + 编码排序
            Dictionary<string, int> tradeOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // The sources are enumerated a second time to number trades by first appearance:
            // trades A, B, A give A=0 and B=1. Blank trades get no number.
            foreach (BoqSource s in sources)
            {
                if (s == null || string.IsNullOrWhiteSpace(s.Trade)) continue;
                if (!tradeOrder.ContainsKey(s.Trade)) tradeOrder[s.Trade] = tradeOrder.Count;
            }
            // Rows whose trade has no number, including null or blank trades, sort last through
            // int.MaxValue. OrderBy is stable, so rows with the same trade and code but different
            // units keep their merge order.
            return merged.OrderBy(r => tradeOrder.TryGetValue(r.Trade ?? "", out int i) ? i : int.MaxValue)
                         .ThenBy(r => r.ItemCode, StringComparer.OrdinalIgnoreCase)
                         .ToList();
        }

        /// <summary>
        /// 跨专业重复检测。多个专业下出现同一项目编码的条目会被检测出。
        /// 返回可读的警告消息列表。
        /// </summary>
        public static List<string> CrossTradeDuplicates(IEnumerable<BoqRow> rows)
        {
            List<string> warnings = new List<string>();
            if (rows == null) return warnings;
            // Rows are grouped by the untrimmed ItemCode, ignoring case. When trades are compared
            // below, a null Trade counts as empty.
            Dictionary<string, List<BoqRow>> byCode =
                new Dictionary<string, List<BoqRow>>(StringComparer.OrdinalIgnoreCase);
            foreach (BoqRow r in rows)
            {
                if (r == null || string.IsNullOrWhiteSpace(r.ItemCode)) continue;
                if (!byCode.TryGetValue(r.ItemCode, out List<BoqRow> list))
                {
                    list = new List<BoqRow>();
                    byCode[r.ItemCode] = list;
                }
                list.Add(r);
            }
            foreach (var kv in byCode)
            {
                List<BoqRow> grp = kv.Value;
                List<string> trades = grp.Select(r => r.Trade ?? "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // A code needs at least two distinct trades to produce a warning; several rows
                // from one trade alone do not. Once a group warns, every row in it is listed, e.g.
                // 'C01 name：A 2.00 m3 + B 1.50 m3', with the name taken from the first row.
                if (trades.Count < 2) continue;
                string detail = string.Join(" + ", grp.Select(r => $"{r.Trade} {r.Quantity.ToString("F" + r.Decimals)} {r.Unit}"));
                warnings.Add($"{kv.Key} {grp.First().ItemName}：{detail}");
            }
            return warnings;
        }

        /// <summary>
        /// 跨专业"数量单位完全相同"的可疑重复——不看项目编码，比 CrossTradeDuplicates 更宽。
        /// 用户典型场景：同名同规格的构件在两个专业各自独立画了一次（建筑师画一遍 + 机电师又画一遍），
        /// 即便编码略有差异但同种构件就该只画一次。返回其所在专业的汇总。
        /// <para>
        /// 注意：可能误报同构件正需重复绘制的情况（如多楼栋重复构件）。纯提示信息，由审查者决断。
        /// </para>
        /// </summary>
        public static List<string> CrossTradeSameQuantity(IEnumerable<BoqRow> rows)
        {
            List<string> warnings = new List<string>();
            if (rows == null) return warnings;
            // 分组键：单位 + 数量（按该条目的 Decimals 格式化后再比较），再分专业
            var byQty =
                new Dictionary<string, List<BoqRow>>(StringComparer.OrdinalIgnoreCase);
            foreach (BoqRow r in rows)
            {
                // Rows with a zero or negative quantity never join a group.
                if (r == null || r.Quantity <= 0) continue;
                // Each quantity is formatted with its own row's Decimals before comparison, so 2.5
                // at one decimal ('2.5') and at two ('2.50') land in different groups. The
                // invariant culture keeps the key independent of the machine's locale.
                string key = (r.Unit ?? "").Trim() + "\u0001" +
                              r.Quantity.ToString("F" + r.Decimals, CultureInfo.InvariantCulture);
                if (!byQty.TryGetValue(key, out List<BoqRow> grp))
                {
                    grp = new List<BoqRow>();
                    byQty[key] = grp;
                }
                grp.Add(r);
            }
            foreach (KeyValuePair<string, List<BoqRow>> kv in byQty)
            {
                List<string> trades = kv.Value.Select(r => r.Trade ?? "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (trades.Count < 2) continue;
                // 至少涉及 2 个专业才提示
                string detail = string.Join(" vs ", kv.Value.Select(r => $"{r.Trade} {r.ItemCode} {r.ItemName} {r.Quantity.ToString("F" + r.Decimals)} {r.Unit}"));
                warnings.Add(detail);
            }
            return warnings;
        }
    }
}
