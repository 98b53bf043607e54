/*
 * What RoadSectionSampler produces for one chainage: the sampled points (offset, design and ground
 * elevation), the two sides with their fill/cut sense, width to the toe, area and walls, the fill
 * and cut areas of the whole section, and the roadside ditch kept apart from them. Difference is
 * design minus ground, so a positive value is fill and a negative one is cut.
 */
using System.Globalization;

namespace CadQuantityTakeoffToolbox.Features.Linear;

/// <summary>断面上的一个取样点：偏距（左负右正）、设计高程、地面高程。</summary>
public sealed class RoadSectionPoint
{
    public RoadSectionPoint(double offset, double design, double ground, bool onSlope = false, bool outside = false)
    {
        Offset = offset;
        Design = design;
        Ground = ground;
        OnSlope = onSlope;
        Outside = outside;
    }

    public double Offset { get; }

    public double Design { get; }

    public double Ground { get; }

    /// <summary>是否边坡上的点（路面/路肩内的点为 false）。</summary>
    public bool OnSlope { get; }

    /// <summary>该点没有地面数据（地面按设计高程处理）。</summary>
    public bool Outside { get; }

    /// <summary>设计 − 地面：正为填、负为挖。</summary>
    public double Difference => Design - Ground;
}

/// <summary>断面的一侧（左 Sign = −1，右 Sign = +1）。</summary>
public sealed class RoadSectionSide
{
    public int Sign { get; set; }

    /// <summary>路基边缘处设计不低于地面即为填方侧。</summary>
    public bool IsFill { get; set; }

    /// <summary>中线到坡脚（或墙外缘、沟外缘）的水平距离（m）。</summary>
    public double Width { get; set; }

    /// <summary>本侧按本侧填/挖方向累积的面积（m²）。</summary>
    public double Area { get; set; }

    /// <summary>本侧最大填挖高度（m）。</summary>
    public double MaxHeight { get; set; }

    /// <summary>边坡放到最大长度仍未与地面相交（或地面数据中断）。</summary>
    public bool Truncated { get; set; }

    public bool HasWall { get; set; }

    public double WallWidth { get; set; }

    public double WallHeight { get; set; }

    /// <summary>本侧边沟挖方面积（m²，不计入 Area）。</summary>
    public double DitchCutArea { get; set; }
}

/// <summary>一个桩号的路基断面计算结果。</summary>
public sealed class RoadSectionResult
{
    public double Station { get; set; }

    /// <summary>中线设计高程（路面顶）。</summary>
    public double CenterElevation { get; set; }

    public CrossSectionState State { get; set; }

    /// <summary>路面宽（两侧半幅 + 加宽，不含路肩）。</summary>
    public double PavementWidth { get; set; }

    public double PavementThickness { get; set; }

    public List<RoadSectionPoint> Points { get; } = new List<RoadSectionPoint>();

    public RoadSectionSide? Left { get; set; }

    public RoadSectionSide? Right { get; set; }

    public double FillArea { get; set; }

    public double CutArea { get; set; }

    /// <summary>边沟挖方面积（两侧之和，不计入 CutArea）。</summary>
    public double DitchCutArea { get; set; }

    public List<DitchPoint> DitchPoints { get; } = new List<DitchPoint>();

    public List<string> Notes { get; } = new List<string>();

    /// <summary>取样点里有地面缺失的点（缺失处按不填不挖处理）。</summary>
    public bool HasMissingGround => Points.Exists(point => point.Outside);

    public string Describe()
    {
        string text = string.Format(CultureInfo.InvariantCulture,
            "{0}　设计 {1:0.###}　填 {2:0.##} m²　挖 {3:0.##} m²　左 {4} {5:0.##} m　右 {6} {7:0.##} m",
            AlignmentMath.FormatStation(Station), CenterElevation, FillArea, CutArea,
            SideText(Left), Left?.Width ?? 0, SideText(Right), Right?.Width ?? 0);
        if (DitchCutArea > 1e-9)
        {
            text += string.Format(CultureInfo.InvariantCulture, "　边沟 {0:0.##} m²", DitchCutArea);
        }
        if (HasMissingGround)
        {
            text += "　（地面缺失）";
        }
        return text;
    }

    private static string SideText(RoadSectionSide? side)
        => side is null ? "-" : side.HasWall ? "墙" : side.IsFill ? "填" : "挖";
}
