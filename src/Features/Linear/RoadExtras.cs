/*
 * The additions a road section can carry beyond the bare template: a roadside ditch (trapezoid,
 * rectangle or triangle, set back from the formation edge by a gap), retaining walls by station
 * range and side, and the pavement structure whose three layers make up the pavement thickness.
 * The ditch only counts on a cut side and its area is kept apart from the roadbed cut. All three
 * are stored with the alignment record as JSON, so their derived values are JsonIgnore'd.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace CadQuantityTakeoffToolbox.Features.Linear;

/// <summary>
/// 边沟断面：底宽、沟深、内/外侧坡 1:n，离路基边缘留 <see cref="ShoulderGap"/>。
/// 矩形沟不看边坡，三角形沟不看底宽。
/// </summary>
public sealed class RoadDitch
{
    public DitchShape Shape { get; set; } = DitchShape.Trapezoid;

    public double BottomWidth { get; set; } = 0.6;

    public double Depth { get; set; } = 0.6;

    /// <summary>内侧（靠路基）坡 1:n 的 n。</summary>
    public double InnerSlope { get; set; } = 1.0;

    /// <summary>外侧坡 1:n 的 n。</summary>
    public double OuterSlope { get; set; } = 1.0;

    /// <summary>路基边缘到沟内口的水平距离（m）。</summary>
    public double ShoulderGap { get; set; }

    [JsonIgnore]
    public double EffectiveBottomWidth => Shape == DitchShape.Triangle ? 0.0 : Math.Max(0.0, BottomWidth);

    [JsonIgnore]
    public double EffectiveInnerSlope => Shape == DitchShape.Rectangle ? 0.0 : Math.Max(0.0, InnerSlope);

    [JsonIgnore]
    public double EffectiveOuterSlope => Shape == DitchShape.Rectangle ? 0.0 : Math.Max(0.0, OuterSlope);

    /// <summary>沟口宽。</summary>
    [JsonIgnore]
    public double TopWidth => EffectiveBottomWidth + Depth * (EffectiveInnerSlope + EffectiveOuterSlope);

    /// <summary>沟身断面积（m²）。</summary>
    [JsonIgnore]
    public double SectionArea => Enabled ? (EffectiveBottomWidth + TopWidth) / 2.0 * Depth : 0.0;

    /// <summary>路基边缘到沟外口的水平距离。</summary>
    [JsonIgnore]
    public double HorizontalExtent => Math.Max(0.0, ShoulderGap) + TopWidth;

    /// <summary>沟深为 0 或沟口宽为 0 的沟不设。</summary>
    [JsonIgnore]
    public bool Enabled => Depth > 1e-9 && TopWidth > 1e-9;

    /// <summary>
    /// 沟的折点，自内口向外：内口、内侧沟底、外侧沟底、外口（三角形沟沟底只一个点）。
    /// </summary>
    public List<DitchPoint> BuildPoints(int sign, double edgeOffset, double edgeElevation)
    {
        var points = new List<DitchPoint>();
        if (!Enabled)
        {
            return points;
        }
        double side = sign < 0 ? -1.0 : 1.0;
        double inner = edgeOffset + Math.Max(0.0, ShoulderGap);
        double bottomStart = inner + Depth * EffectiveInnerSlope;
        double bottomEnd = bottomStart + EffectiveBottomWidth;
        double bottom = edgeElevation - Depth;
        points.Add(new DitchPoint(side * inner, edgeElevation, "ditch-inner"));
        points.Add(new DitchPoint(side * bottomStart, bottom, "ditch-bottom"));
        if (EffectiveBottomWidth > 1e-9)
        {
            points.Add(new DitchPoint(side * bottomEnd, bottom, "ditch-bottom-outer"));
        }
        points.Add(new DitchPoint(side * (inner + TopWidth), edgeElevation, "ditch-outer"));
        return points;
    }

    /// <summary>参数与沟形是否成立；成立返回 null。</summary>
    public string? Validate()
    {
        if (Depth <= 1e-9) return "边沟深度必须大于 0";
        if (BottomWidth < 0 || InnerSlope < 0 || OuterSlope < 0 || ShoulderGap < 0) return "边沟尺寸与坡率不能为负";
        if (Shape == DitchShape.Rectangle && BottomWidth <= 1e-9) return "矩形边沟底宽必须大于 0";
        if (Shape == DitchShape.Triangle && InnerSlope + OuterSlope <= 1e-9) return "三角形边沟至少一侧要有坡";
        if (TopWidth <= 1e-9) return "梯形边沟底宽与坡率不能同时为 0";
        return null;
    }

    public static string ShapeName(DitchShape shape) => shape switch
    {
        DitchShape.Rectangle => "矩形",
        DitchShape.Triangle => "三角形",
        _ => "梯形",
    };

    public string Describe() => string.Format(CultureInfo.InvariantCulture,
        "{0}边沟 底宽 {1:0.###} 深 {2:0.###} 坡 1:{3:0.##}/1:{4:0.##}，沟身 {5:0.###} m²",
        ShapeName(Shape), EffectiveBottomWidth, Depth, EffectiveInnerSlope, EffectiveOuterSlope, SectionArea);
}

/// <summary>路面结构层：面层 + 基层 + 底基层（m）。</summary>
public sealed class PavementStructure
{
    public double SurfaceThickness { get; set; }

    public double BaseThickness { get; set; }

    public double SubbaseThickness { get; set; }

    [JsonIgnore]
    public double TotalThickness => SurfaceThickness + BaseThickness + SubbaseThickness;

    /// <summary>厚度是否成立；成立返回 null。</summary>
    public string? Validate()
    {
        if (SurfaceThickness < 0 || BaseThickness < 0 || SubbaseThickness < 0) return "结构层厚度不能为负";
        if (TotalThickness > 3.0) return $"结构层总厚 {TotalThickness:0.###} m 超过 3 m，厚度单位应为 m";
        return null;
    }

    public string Describe() => string.Format(CultureInfo.InvariantCulture,
        "结构层 面 {0:0.###} + 基 {1:0.###} + 底基 {2:0.###} = {3:0.###} m",
        SurfaceThickness, BaseThickness, SubbaseThickness, TotalThickness);
}

/// <summary>断面附加设施：边沟、挡墙、路面结构层（可全为空）。</summary>
public sealed class RoadExtras
{
    public RoadDitch? Ditch { get; set; }

    public List<RetainingWallRecord>? RetainingWalls { get; set; }

    public PavementStructure? Pavement { get; set; }

    public bool HasDitch => Ditch is not null && Ditch.Enabled;

    public bool HasWalls => RetainingWalls is not null && RetainingWalls.Count > 0;

    public bool HasPavement => Pavement is not null && Pavement.TotalThickness > 1e-9;

    public bool HasAny => HasDitch || HasWalls || HasPavement;

    public string Describe()
    {
        var parts = new List<string>();
        if (HasDitch) parts.Add(Ditch!.Describe());
        if (HasWalls)
        {
            parts.Add(string.Format(CultureInfo.InvariantCulture, "挡墙 {0} 段 共 {1:0.###} m",
                RetainingWalls!.Count, Linear.RetainingWalls.TotalLength(RetainingWalls)));
        }
        if (HasPavement) parts.Add(Pavement!.Describe());
        return parts.Count == 0 ? "无附加设施" : string.Join("；", parts);
    }
}
