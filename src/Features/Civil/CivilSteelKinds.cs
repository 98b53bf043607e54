/*
 * Turns H-section steel members into takeoff quantities. TryReadPayload pulls section sizes,
 * length and count from a text payload through ReadRaw and ReadNumber, and Summarize groups the
 * resulting items by kind title and specification, summing item counts, metres and kilograms.
 * Weight is SectionAreaMm2 converted to m², times length in metres, times the fixed density, times
 * quantity. Specs holds the four steel member kinds, and Find resolves a kind key to its spec,
 * which supplies the grouping title. The area, perimeter and weight functions do not call
 * ValidateSection, so they clamp or fall back on bad input themselves; all sizes and lengths are
 * in millimetres.
 */
using System.Globalization;
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.Civil;

// 钢结构工程量种类（接《工程量计算规范》GB 50854-2013 D.6 钢结构）。
// 梁、支撑、檩条按起点-终点路径；截面按 H 型钢参数给定，密度 7850 kg/m³。
public static class CivilSteelKinds
{
    // 钢结构标注 XData 应用名（H 型钢参数）。
    public const string AppId = "CADQTO_STEEL";

    // 钢材密度 7850 kg/m³，用于截面重量 = 截面面积 × 长度 × 密度。
    public const double DensityKgPerM3 = 7850.0;

    // 钢结构几何合法性校验：返回错误描述，null 表示合法可用。
    public static string ValidateSection(
        double sectionHeight, double flangeWidth, double webThickness, double flangeThickness)
    {
        // Dimensions are checked in turn and only the first failure is reported; any zero or
        // negative h, b, tw or tf fails here.
        if (sectionHeight <= 0) return "截面高 h 必须大于 0";
        if (flangeWidth <= 0) return "翼缘宽 b 必须大于 0";
        if (webThickness <= 0) return "腹板厚 tw 必须大于 0";
        if (flangeThickness <= 0) return "翼缘厚 tf 必须大于 0";
        // The flanges must leave some web: with h = 400 and tf = 13, 2·tf = 26 passes, but tf =
        // 200 gives 400 ≥ 400 and is rejected.
        if (flangeThickness * 2.0 >= sectionHeight)
        {
            return $"翼缘厚 tf×2（{flangeThickness * 2.0:0.##}）必须小于截面高 h（{sectionHeight:0.##}），否则没有腹板";
        }

        // The web must be thinner than the flange width; tw equal to b is rejected as well.
        if (webThickness >= flangeWidth)
        {
            return $"腹板厚 tw（{webThickness:0.##}）必须小于翼缘宽 b（{flangeWidth:0.##}）";
        }

        // Null, not an empty string, signals a valid section, so callers test the result for null.
        return null;
    }

    // 按 H 型钢公式算一个截面面积 mm²：上下翼缘 2·b·tf，腹板 (h-2·tf)·tw。
    public static double SectionAreaMm2(
        double sectionHeight, double flangeWidth, double webThickness, double flangeThickness)
    {
        // Non-positive height or width gives zero area, so WeightKg yields 0 kg for such an item
        // instead of failing.
        if (sectionHeight <= 0 || flangeWidth <= 0)
        {
            return 0.0;
        }

        // A missing thickness falls back to the solid bounding rectangle h·b, matching the 2·(h+b)
        // outline used by SectionPerimeterMm.
        if (flangeThickness <= 0 || webThickness <= 0)
        {
            return sectionHeight * flangeWidth;
        }

        // For H 400×200×8×13: flanges 2·200·13 = 5200, web (400−26)·8 = 2992, area 8192 mm². The
        // clamp keeps the web term from going negative when 2·tf exceeds h, since no validation
        // runs here.
        double web = Math.Max(0.0, sectionHeight - 2.0 * flangeThickness);
        return 2.0 * flangeWidth * flangeThickness + web * webThickness;
    }

    // 截面周长 mm，供防火涂料/油漆按面用：H 型为 4·b+2·h-2·tw，缺厚度时按 2·(h+b) 外包。
    public static double SectionPerimeterMm(
        double sectionHeight, double flangeWidth, double webThickness, double flangeThickness)
    {
        // Same guards as SectionAreaMm2, so area and perimeter fall back on the same inputs.
        if (sectionHeight <= 0 || flangeWidth <= 0)
        {
            return 0.0;
        }

        if (flangeThickness <= 0 || webThickness <= 0)
        {
            return 2.0 * (sectionHeight + flangeWidth);
        }

        // For H 400×200×8×13 this gives 800 + 800 − 16 = 1584 mm.
        return 4.0 * flangeWidth + 2.0 * sectionHeight - 2.0 * webThickness;
    }

    // 钢件重量 kg：截面面积 × 长度 × 密度 × 数量。
    public static double WeightKg(
        double sectionHeight, double flangeWidth, double webThickness, double flangeThickness,
        double length, int quantity = 1)
    {
        // Dividing by 1e6 turns mm² into m²; 8192 mm² becomes 0.008192 m².
        double areaM2 = SectionAreaMm2(sectionHeight, flangeWidth, webThickness, flangeThickness) / 1.0e6;
        // A negative length counts as zero; 6000 mm becomes 6 m.
        double lengthM = Math.Max(0.0, length) / 1000.0;
        // A quantity below 1 still counts as one piece. Continuing the example: 0.008192 × 6 ×
        // 7850 ≈ 385.84 kg for one piece.
        return areaM2 * lengthM * DensityKgPerM3 * Math.Max(1, quantity);
    }

    // 按「构件种类 + 规格型号」汇总钢材工程量（GB 50854-2013 D.6 需按型号提供项目特征）。
    public static TakeoffSummary Summarize(IEnumerable<TakeoffItem> items)
    {
        var summary = new TakeoffSummary();
        // Rows are looked up by a case-insensitive key, so kinds or specifications differing only
        // in letter case merge into one row.
        var index = new Dictionary<string, TakeoffRow>(StringComparer.OrdinalIgnoreCase);
        // A null item sequence yields a summary with no rows.
        foreach (var item in items ?? Enumerable.Empty<CivilSteelKinds.TakeoffItem>())
        {
            // A known kind groups under its spec Title; an unknown kind groups under its own
            // string, and a null kind under the empty title.
            string title = Find(item.Kind)?.Title ?? item.Kind ?? string.Empty;
            string spec = item.Specification ?? string.Empty;
            string key = title + "|" + spec;
            if (!index.TryGetValue(key, out var row))
            {
                // The row keeps the Kind of the first item that created it.
                row = new TakeoffRow { Kind = item.Kind, Title = title, Specification = spec };
                index[key] = row;
                summary.Rows.Add(row);
            }

            // Count rises by one per item, while length and weight are multiplied by the item's
            // quantity, clamped to at least 1.
            int quantity = Math.Max(1, item.Quantity);
            row.Count += 1;
            row.LengthM += Math.Max(0.0, item.LengthMm) / 1000.0 * quantity;
            row.WeightKg += WeightKg(
                item.SectionHeight, item.FlangeWidth, item.WebThickness, item.FlangeThickness, item.LengthMm, quantity);
        }

        // Output order depends only on title and specification, compared ordinally, not on input
        // order.
        summary.Rows.Sort((a, b) =>
        {
            int order = string.CompareOrdinal(a.Title, b.Title);
            return order != 0 ? order : string.CompareOrdinal(a.Specification, b.Specification);
        });
        return summary;
    }

    // 按 HATCH 纯文本载荷（钢结构标注 recipe）解析 H 型钢参数；解析失败返回 false。
    public static bool TryReadPayload(string payload, string kind, string code, out TakeoffItem item)
    {
        // The item is filled even when parsing fails, so callers get whatever fields were found
        // alongside a false result.
        item = new TakeoffItem
        {
            Kind = kind ?? string.Empty,
            Code = code ?? string.Empty,
            Specification = ReadRaw(payload, "specification"),
            SectionHeight = CivilSteelKinds.ReadNumber(payload, "section_height"),
            FlangeWidth = CivilSteelKinds.ReadNumber(payload, "flange_width"),
            WebThickness = CivilSteelKinds.ReadNumber(payload, "web_thickness"),
            FlangeThickness = CivilSteelKinds.ReadNumber(payload, "flange_thickness"),
            LengthMm = CivilSteelKinds.ReadNumber(payload, "length_mm"),
            Quantity = (int)Math.Max(1.0, CivilSteelKinds.ReadNumber(payload, "quantity"))
        };
        // Only height, width and length must be positive; missing thicknesses read as 0 and later
        // fall back to the bounding rectangle. An absent quantity reads 0 and becomes 1, and a
        // fractional 2.7 truncates to 2.
        return item.SectionHeight > 0 && item.FlangeWidth > 0 && item.LengthMm > 0;
    }

    // 按载荷里的 "字段":数值 解析数字；缺失返回 0。
    public static double ReadNumber(string payload, string field)
    {
        string raw = ReadRaw(payload, field);
        // Invariant culture keeps '.' as the decimal point; an empty or unparseable raw value
        // gives 0, the same as a missing field.
        return double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out double result) ? result : 0.0;
    }

    // 按载荷里的 "字段":“文本” 或 "字段":数值 读出原始字符串；缺失返回空串。
    public static string ReadRaw(string payload, string field)
    {
        if (string.IsNullOrEmpty(payload))
        {
            return string.Empty;
        }

        // The field name is matched with its surrounding double quotes, case-insensitively, at its
        // first occurrence anywhere in the payload.
        string key = "\"" + field + "\"";
        int at = payload.IndexOf(key, StringComparison.OrdinalIgnoreCase);
        if (at < 0)
        {
            return string.Empty;
        }

        // The value begins after the first colon that follows the key.
        int colon = payload.IndexOf(':', at + key.Length);
        if (colon < 0)
        {
            return string.Empty;
        }

        int start = colon + 1;
        while (start < payload.Length && char.IsWhiteSpace(payload[start]))
        {
            start++;
        }

        // A quoted value runs to the next double quote with no escape handling, so
        // {"specification":"H400x200"} yields H400x200.
        if (start < payload.Length && payload[start] == '"')
        {
            int end = payload.IndexOf('"', start + 1);
            // With no closing quote the value is an empty string.
            return end > start ? payload.Substring(start + 1, end - start - 1) : string.Empty;
        }

        // An unquoted value runs to the next comma or closing brace and is trimmed, so
        // {"length_mm": 6000 } yields 6000.
        int comma = start;
        while (comma < payload.Length && payload[comma] != ',' && payload[comma] != '}')
        {
            comma++;
        }

        return payload.Substring(start, comma - start).Trim();
    }

    // H 型轮廓的 12 个外框顶点。
    public static List<double[]> HProfilePoints(
        double sectionHeight, double flangeWidth, double webThickness, double flangeThickness)
    {
        // Delegates to the 3D modeling code, passing the parameters in the same h, b, tw, tf
        // order.
        return Model3DHexSection.Points(sectionHeight, flangeWidth, webThickness, flangeThickness);
    }

    // 钢构件种类规格（钢柱按截面拉伸，梁/支撑/檩条按轴向路径）。
    public static readonly IReadOnlyList<Model3DKindSpec> Specs = new List<Model3DKindSpec>
    {
        new()
        {
            // Only steel_column is a Section member placed by origin, base elevation and height;
            // the other three are AxisRect members placed by start and end points with
            // SupportsPath set. Every kind reports in kg.
            Kind = "steel_column",
            Title = "钢柱",
            Family = Model3DFamily.Section,
            AreaBasis = Model3DAreaBasis.Lateral,
            Unit = "kg",
            Layer = "土建-钢结构-钢柱",
            Fields = "origin_x,origin_y,base_elevation,section_height,flange_width,web_thickness,flange_thickness,height,specification",
            VolumeFormula = "H 截面面积 × 柱高",
            AreaFormula = "截面周长 × 柱高（防火涂料/油漆用）",
            Note = "清单 010603 钢柱按 t；损耗与栓接另计"
        },
        new()
        {
            Kind = "steel_beam",
            Title = "钢梁",
            Family = Model3DFamily.AxisRect,
            AreaBasis = Model3DAreaBasis.Lateral,
            Unit = "kg",
            Layer = "土建-钢结构-钢梁",
            SupportsPath = true,
            Fields = "start_point,end_point,section_height,flange_width,web_thickness,flange_thickness,specification",
            VolumeFormula = "H 截面面积 × 梁长",
            AreaFormula = "截面周长 × 梁长",
            Note = "清单 010604 钢梁按 t；3D 为外包盒（与广联达口径一致）"
        },
        new()
        {
            Kind = "steel_brace",
            Title = "钢支撑",
            Family = Model3DFamily.AxisRect,
            AreaBasis = Model3DAreaBasis.Lateral,
            Unit = "kg",
            Layer = "土建-钢结构-支撑",
            SupportsPath = true,
            Fields = "start_point,end_point,section_height,flange_width,web_thickness,flange_thickness,specification",
            VolumeFormula = "H 截面面积 × 长度",
            AreaFormula = "截面周长 × 长度",
            Note = "清单 010606 钢支撑/钢拉条按 t；斜撑按两点之间长度"
        },
        new()
        {
            Kind = "steel_purlin",
            Title = "檩条",
            Family = Model3DFamily.AxisRect,
            AreaBasis = Model3DAreaBasis.Lateral,
            Unit = "kg",
            Layer = "土建-钢结构-檩条",
            SupportsPath = true,
            Fields = "start_point,end_point,section_height,flange_width,web_thickness,flange_thickness,specification",
            VolumeFormula = "截面面积 × 长度（C/Z 型按 H 近似）",
            AreaFormula = "截面周长 × 长度",
            Note = "清单 010607 钢檩条按 t；C/Z 型冷弯件按等效 H 参数填"
        }
    };

    /// <summary>
    /// Linear case-insensitive scan over Specs; an unknown or null kind gives null, which Summarize
    /// turns into a fallback title.
    /// </summary>
    public static Model3DKindSpec? Find(string kind)
    {
        foreach (var spec in Specs)
        {
            if (string.Equals(spec.Kind, kind, StringComparison.OrdinalIgnoreCase))
            {
                return spec;
            }
        }

        return null;
    }

    /// <summary>
    /// Sizes and length are in millimetres. As a struct its default has null strings and zero
    /// numbers, which Summarize and the calculations treat as empty or zero.
    /// </summary>
    public struct TakeoffItem
    {
        public string Kind;
        public string Code;
        public string Specification;
        public double SectionHeight;
        public double FlangeWidth;
        public double WebThickness;
        public double FlangeThickness;
        public double LengthMm;
        public int Quantity;
    }

    public sealed class TakeoffSummary
    {
        public List<TakeoffRow> Rows { get; } = new();
        /// <summary>
        /// Totals are recomputed from Rows on every read, so they follow rows added or changed
        /// after Summarize.
        /// </summary>
        public int Count => Rows.Sum(r => r.Count);
        public double LengthM => Rows.Sum(r => r.LengthM);
        public double WeightKg => Rows.Sum(r => r.WeightKg);
    }

    /// <summary>
    /// Count is the number of items merged into the row, not pieces; LengthM and WeightKg already
    /// include each item's quantity.
    /// </summary>
    public sealed class TakeoffRow
    {
        public string Kind { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Specification { get; set; } = string.Empty;
        public int Count { get; set; }
        public double LengthM { get; set; }
        public double WeightKg { get; set; }
    }
}
