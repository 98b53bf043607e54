/*
 * Suggests a pipe insulation thickness from a medium name and a diameter. The name is mapped
 * through a case-insensitive alias table to a canonical medium. The Defaults rows for that medium
 * are then scanned in list order, and the first row whose upper diameter bound is not below the
 * diameter wins. SupportedMediums lists the canonical names found in Defaults.
 */
using System;
using System.Collections.Generic;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>
    /// 构件建模标准 TC3D-S：管道保温厚度基线表 —— **输入辅助，不进算量口径**。
    /// 按介质与管径查建议厚度，用于绝热清单的输入校核。
    /// </summary>
    public static class Model3DInsulationTable
    {
        /// <summary>
        /// MaxDiameterMillimeter is an inclusive upper bound. Each medium's rows are listed in
        /// ascending bound order, ending with double.MaxValue.
        /// </summary>
        public sealed class Row
        {
            public string Medium { get; set; }
            public double MaxDiameterMillimeter { get; set; }
            public double ThicknessMillimeter { get; set; }
            public string Basis { get; set; }
        }

        /// <summary>介质别名（归一到表里的取值）。含中文别名，是给用户看的文本。</summary>
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["hot_water"] = "hot_water", ["热水"] = "hot_water", ["热水管"] = "hot_water", ["供暖"] = "hot_water",
            ["chilled_water"] = "chilled_water", ["冷冻水"] = "chilled_water", ["冷水"] = "chilled_water", ["空调水"] = "chilled_water",
            ["steam"] = "steam", ["蒸汽"] = "steam", ["蒸汽管"] = "steam"
        };

        /// <summary>典型介质—管径—厚度默认值（输入辅助）。</summary>
        public static readonly IReadOnlyList<Row> Defaults = new List<Row>
        {
            new Row { Medium = "hot_water", MaxDiameterMillimeter = 50, ThicknessMillimeter = 35, Basis = "热水 60–95℃ / DN≤50（常见 30–40）" },
            new Row { Medium = "hot_water", MaxDiameterMillimeter = 150, ThicknessMillimeter = 45, Basis = "热水 60–95℃ / DN65–150（常见 40–50）" },
            new Row { Medium = "hot_water", MaxDiameterMillimeter = double.MaxValue, ThicknessMillimeter = 55, Basis = "热水 60–95℃ / DN≥200（常见 50–60）" },
            new Row { Medium = "chilled_water", MaxDiameterMillimeter = 50, ThicknessMillimeter = 30, Basis = "冷冻水 7–12℃ / DN≤50（常见 25–30，需防结露校核）" },
            new Row { Medium = "chilled_water", MaxDiameterMillimeter = 150, ThicknessMillimeter = 35, Basis = "冷冻水 7–12℃ / DN65–150（常见 30–40）" },
            new Row { Medium = "chilled_water", MaxDiameterMillimeter = double.MaxValue, ThicknessMillimeter = 45, Basis = "冷冻水 7–12℃ / DN≥200（常见 40–50）" },
            new Row { Medium = "steam", MaxDiameterMillimeter = 50, ThicknessMillimeter = 60, Basis = "蒸汽 100–200℃ / DN≤50（常见 50–70）" },
            new Row { Medium = "steam", MaxDiameterMillimeter = 150, ThicknessMillimeter = 80, Basis = "蒸汽 100–200℃ / DN65–150（常见 70–90）" },
            new Row { Medium = "steam", MaxDiameterMillimeter = double.MaxValue, ThicknessMillimeter = 95, Basis = "蒸汽 100–200℃ / DN≥200（常见 80–110）" }
        };

        /// <summary>
        /// 按介质与外径查建议厚度（顺序取第一条匹配窗口）。
        /// </summary>
        public static bool TrySuggest(string? medium, double diameterMillimeter, out double thickness, out string? basis)
        {
            // The outputs are reset first, so every false return leaves 0 and null.
            thickness = 0.0;
            basis = null;
            if (string.IsNullOrWhiteSpace(medium)) return false;

            string canon;
            // The name is trimmed and matched case-insensitively against the aliases. An unlisted
            // name returns false.
            if (!Aliases.TryGetValue(medium.Trim(), out canon!)) return false;

            // A zero, negative or NaN diameter is treated as 0, which selects the smallest row.
            var diam = diameterMillimeter > 0 ? diameterMillimeter : 0.0;
            // Example: hot_water with 100 skips the ≤50 row and stops at the ≤150 row, giving 45.
            // Exactly 150 also gives 45, because the bound is inclusive.
            foreach (var row in Defaults)
            {
                if (!string.Equals(row.Medium, canon, StringComparison.OrdinalIgnoreCase)) continue;
                if (diam > row.MaxDiameterMillimeter) continue;
                thickness = row.ThicknessMillimeter;
                basis = row.Basis;
                return true;
            }
            // Every alias maps to a medium that ends with a double.MaxValue row, so a recognised
            // medium never reaches this line.
            return false;
        }

        /// <summary>已收录的介质列表。</summary>
        public static IEnumerable<string> SupportedMediums()
        {
            // Yields each canonical medium once, in first-appearance order and lazily. Aliases are
            // not included.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in Defaults)
            {
                if (seen.Add(row.Medium)) yield return row.Medium;
            }
        }
    }
}
