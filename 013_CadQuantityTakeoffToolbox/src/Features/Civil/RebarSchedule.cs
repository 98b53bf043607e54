/*
 * Groups per-bar rebar records by steel grade and diameter into schedule rows, summing counts,
 * lengths in metres and weights. Unit weight per metre, cut length and bar weight come from
 * CivilRebarMath.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CadQuantityTakeoffToolbox.Features.Civil
{
    /// <summary>把"每根钢筋一条图元"的 CivilRebarBar 清单，聚合成"按钢筋规格算"的钢筋表。</summary>
    public static class RebarSchedule
    {
        /// <summary>
        /// 按 (钢种, 直径) 聚合：根数 = Σ BarCount（缺失按 1），长度/重量 = 单根下料长 × 根数。
        /// 输出按钢种、直径升序排列。
        /// </summary>
        public static List<RebarScheduleRow> Build(IEnumerable<CivilRebarBar> bars)
        {
            var map = new Dictionary<string, RebarScheduleRow>(StringComparer.OrdinalIgnoreCase);
            foreach (var bar in bars ?? Enumerable.Empty<CivilRebarBar>())
            {
                if (bar == null || bar.Diameter <= 0) { continue; }

                // A blank grade falls back to HRB400, and other grades are trimmed and
                // upper-cased, so "hrb400 " and "HRB400" share one row.
                var grade = string.IsNullOrWhiteSpace(bar.SteelGrade) ? "HRB400" : bar.SteelGrade.Trim().ToUpperInvariant();
                var key = grade + "|" + bar.Diameter;
                if (!map.TryGetValue(key, out var row))
                {
                    row = new RebarScheduleRow
                    {
                        Grade = grade,
                        Diameter = bar.Diameter,
                        UnitWeightKgPerM = CivilRebarMath.UnitWeightKgPerM(bar.Diameter),
                    };
                    map[key] = row;
                }

                // A BarCount of zero or less counts as one bar. Example: two 12 mm bars with a
                // 2500 mm cut length and BarCount 3 and 0 give Count 4 and TotalLengthMeter 2.5×3
                // + 2.5×1 = 10.
                var count = Math.Max(1, bar.BarCount);
                row.Count += count;
                row.TotalLengthMeter += CivilRebarMath.CutLengthMm(bar) / 1000.0 * count;
                row.TotalWeightKg += CivilRebarMath.WeightKg(bar);
            }

            return map.Values
                .OrderBy(r => r.Grade, StringComparer.Ordinal)
                .ThenBy(r => r.Diameter)
                .Select(r =>
                {
                    // Rounding to three decimals happens once, after all bars are summed, and
                    // changes the rows in place.
                    r.TotalLengthMeter = Math.Round(r.TotalLengthMeter, 3);
                    r.TotalWeightKg = Math.Round(r.TotalWeightKg, 3);
                    return r;
                })
                .ToList();
        }
    }
}
