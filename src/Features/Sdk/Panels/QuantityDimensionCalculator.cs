/*
 * Classifies unit strings, conversion formulas and AutoCAD entities into the DimKind categories,
 * maps each category to a quantity Type name and a display name, and converts between DimKind and
 * DimensionalCalculator.DimVector. ExpectedDim combines the unit and formula tests: a mass unit
 * takes its dimension from the formula's denominator. The tests are substring or type checks, so
 * branch order decides the answer when several match.
 */
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadQuantityTakeoffToolbox.Features.Sdk.Panels;

/// <summary>工程量量纲计算器 — 解析单位字符串 + 几何对象识别 + Type 转换。</summary>
public static class QuantityDimensionCalculator
{
    /// <summary>
    /// Only Length, Area and Volume have their own Type and display names; Mass shares Count's in
    /// DimToQuantityType and DimName.
    /// </summary>
    public enum DimKind { Count, Length, Area, Volume, Mass }

    /// <summary>从单位字符串解析量纲分类。"m" → Length, "m²" → Area, "m³" → Volume</summary>
    public static DimKind ParseUnitDim(string unit)
    {
        // Null or empty gives Count. The text is trimmed and lowercased, and the volume test runs
        // before area, which runs before length and mass, so "mm3" is Volume and "kg/m2" is Area,
        // not Mass.
        if (string.IsNullOrEmpty(unit)) return DimKind.Count;
        var u = unit.Trim().ToLowerInvariant();
        if (u.Contains("m3") || u.Contains("m³") || u.Contains("立方")) return DimKind.Volume;
        if (u.Contains("m2") || u.Contains("m²") || u.Contains("平方")) return DimKind.Area;
        // Any unit starting with "m" counts as length, including "mm", and so do "cm", "dm", "km"
        // and "公里".
        if (u.StartsWith("m") || u == "cm" || u == "dm" || u == "km" || u.Contains("米") || u.Contains("延米") || u.Contains("公里")) return DimKind.Length;
        // Only the bare unit "t" is taken as tonnes; Mass is reached only after the length and
        // area tests fail.
        if (u.Contains("kg") || u.Contains("千克") || u == "t" || u.Contains("吨")) return DimKind.Mass;
        // Anything unmatched, such as a piece-count unit, falls back to Count.
        return DimKind.Count;
    }

    /// <summary>从换算公式解析量纲: "kg/m" → Length, "kg/m²" → Area, "kg/m³" → Volume</summary>
    public static DimKind ParseConvDim(string conv)
    {
        // Unlike ParseUnitDim, null or empty gives Length. Only text after a "/" counts: "7.85
        // t/m3" is Volume, "kg/mm" contains "/m" and is Length, and a formula with no "/m" is
        // Count.
        if (string.IsNullOrEmpty(conv)) return DimKind.Length;
        var u = conv.ToLowerInvariant();
        if (u.Contains("/m3") || u.Contains("/m³")) return DimKind.Volume;
        if (u.Contains("/m2") || u.Contains("/m²")) return DimKind.Area;
        if (u.Contains("/m")) return DimKind.Length;
        return DimKind.Count;
    }

    /// <summary>从换算公式提取分子单位: "1 kg/m" → "kg"</summary>
    public static string ParseConvUnit(string conv)
    {
        if (string.IsNullOrEmpty(conv)) return "";
        // Needs a number, optional spaces, a run of Latin letters or micro signs, then "/":
        // "2.5t/m3" gives "t", while "kg/m" without a leading number gives "".
        var m = Regex.Match(conv, @"[\d.]+\s*([a-zA-Zµμ]+)\s*/");
        return m.Success ? m.Groups[1].Value : "";
    }

    /// <summary>综合量纲检测: 如果 Unit 解析为 Mass，退回 Conv 量纲</summary>
    public static DimKind ExpectedDim(string unit, string conv)
    {
        var dim = ParseUnitDim(unit);
        // Example: unit "t" with formula "7.85 t/m3" is Mass by unit, so the formula decides and
        // the result is Volume; unit "m2" returns Area whatever the formula.
        return dim == DimKind.Mass ? ParseConvDim(conv) : dim;
    }

    /// <summary>量纲 → 工程量 Type 名称</summary>
    public static string DimToQuantityType(DimKind dim) => dim switch
    {
        DimKind.Length => "LengthSum",
        DimKind.Area => "AreaSum",
        DimKind.Volume => "VolumeSum",
        _ => "CountSum"
    };

    /// <summary>几何对象的量纲分类</summary>
    public static DimKind EntityDim(Entity entity)
    {
        // Solids give Volume; regions, circles, ellipses and closed polylines give Area; open
        // polylines, lines, arcs and splines give Length; any other entity gives Count.
        if (entity is Solid3d) return DimKind.Volume;
        if (entity is Region) return DimKind.Area;
        if (entity is Polyline pl) return pl.Closed ? DimKind.Area : DimKind.Length;
        if (entity is Circle) return DimKind.Area;
        if (entity is Ellipse) return DimKind.Area;
        if (entity is Line || entity is Arc || entity is Spline) return DimKind.Length;
        return DimKind.Count;
    }

    /// <summary>期望量纲 → 几何测量函数匹配检测</summary>
    public static bool CanMeasure(DimKind expect, Entity entity)
    {
        // Count and Mass expectations accept any entity. For Length the test is wider than
        // EntityDim: circles, ellipses and closed polylines pass both the Area and the Length
        // check.
        if (expect == DimKind.Count) return true;
        if (expect == DimKind.Volume) return entity is Solid3d;
        if (expect == DimKind.Area)
            return entity is Region || entity is Circle || entity is Ellipse || (entity is Polyline pl && pl.Closed);
        if (expect == DimKind.Length)
            return entity is Line || entity is Arc || entity is Spline || entity is Polyline || entity is Circle || entity is Ellipse;
        return true;
    }

    /// <summary>量纲显示名</summary>
    public static string DimName(DimKind dim) => dim switch
    {
        DimKind.Length => "长度",
        DimKind.Area => "面积",
        DimKind.Volume => "体积",
        _ => "计数"
    };

    // ═══ 本模块量纲 ⇄ DimensionalCalculator.DimVector 桥接 ═══

    /// <summary>本模块量纲枚举 → DimVector (Mass, Length, Time)。</summary>
    public static Sdk.Panels.DimensionalCalculator.DimVector ToVector(DimKind kind) => kind switch
    {
        DimKind.Mass => new Sdk.Panels.DimensionalCalculator.DimVector(1, 0, 0),
        DimKind.Length => new Sdk.Panels.DimensionalCalculator.DimVector(0, 1, 0),
        DimKind.Area => new Sdk.Panels.DimensionalCalculator.DimVector(0, 2, 0),
        DimKind.Volume => new Sdk.Panels.DimensionalCalculator.DimVector(0, 3, 0),
        _ => new Sdk.Panels.DimensionalCalculator.DimVector(0, 0, 0),
    };

    /// <summary>DimVector (Mass, Length, Time) → 本模块量纲枚举。</summary>
    public static DimKind FromVector(Sdk.Panels.DimensionalCalculator.DimVector dimension)
    {
        // Only the five exact vectors map back; anything else, such as (0,4,0), (1,-1,0) or any
        // nonzero Time, becomes Count.
        if (dimension.Mass == 0 && dimension.Length == 0 && dimension.Time == 0) return DimKind.Count;
        if (dimension.Mass == 1 && dimension.Length == 0 && dimension.Time == 0) return DimKind.Mass;
        if (dimension.Mass == 0 && dimension.Length == 1 && dimension.Time == 0) return DimKind.Length;
        if (dimension.Mass == 0 && dimension.Length == 2 && dimension.Time == 0) return DimKind.Area;
        if (dimension.Mass == 0 && dimension.Length == 3 && dimension.Time == 0) return DimKind.Volume;
        return DimKind.Count;
    }
}
