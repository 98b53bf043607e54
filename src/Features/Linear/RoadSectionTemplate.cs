/*
 * The standard road cross-section template that RoadSectionSampler and RoadEarthwork read: half
 * carriageway width with crown slope, earth shoulder with its own slope, fill and cut side slopes
 * (the n of 1:n), the outward stepping of the side slopes, and the pavement layers whose total
 * thickness lowers the formation. Slopes are stored as ratios (0.02 = 2%), a positive cross slope
 * falls away from the centre line, and offsets are negative to the left and positive to the right.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace CadQuantityTakeoffToolbox.Features.Linear;

/// <summary>
/// 道路标准横断面模板：半幅路面 + 土路肩 + 填/挖边坡，另可带路面结构层（结构层总厚把路基顶面压低）。
/// </summary>
public sealed class RoadSectionTemplate
{
    /// <summary>路面半幅宽（m，不含路肩与加宽）。</summary>
    public double HalfWidth { get; set; } = 5.0;

    /// <summary>路拱横坡（小数，0.02 = 2%，自中线向外下降为正）。</summary>
    public double CrownSlope { get; set; } = 0.02;

    /// <summary>土路肩宽（m）。</summary>
    public double ShoulderWidth { get; set; } = 1.0;

    /// <summary>路肩横坡（小数，向外下降为正）。</summary>
    public double ShoulderSlope { get; set; } = 0.03;

    /// <summary>填方边坡 1:n 的 n。</summary>
    public double FillSlope { get; set; } = 1.5;

    /// <summary>挖方边坡 1:n 的 n。</summary>
    public double CutSlope { get; set; } = 1.0;

    /// <summary>边坡外延的水平步长（m）。</summary>
    public double SlopeStep { get; set; } = 0.5;

    /// <summary>边坡最多外延的水平距离（m）；到此仍未与地面相交即记为截断。</summary>
    public double MaxSlopeRun { get; set; } = 60.0;

    /// <summary>路面结构层；null 或总厚 0 表示设计线即路基顶面。</summary>
    public PavementStructure? PavementLayers { get; set; }

    /// <summary>路面结构层总厚（m）。</summary>
    [JsonIgnore]
    public double PavementThickness => PavementLayers?.TotalThickness ?? 0.0;

    /// <summary>不加宽时路基边缘（路肩外缘）到中线的距离。</summary>
    [JsonIgnore]
    public double EdgeOffset => HalfWidth + ShoulderWidth;

    /// <summary>
    /// 路基边缘偏距（正值）：半幅 + 该侧加宽 + 路肩；<paramref name="sign"/> 负为左、正为右。
    /// </summary>
    public double EdgeOffsetOf(CrossSectionState state, int sign)
        => HalfWidth + (sign < 0 ? state.WidenLeft : state.WidenRight) + ShoulderWidth;

    /// <summary>
    /// 偏距处设计面相对中线的下降量（m）：路面内按该侧横坡，路肩内再按路肩横坡；中线处恒为 0，
    /// 超高侧（横坡为负）得到负值即抬高。
    /// </summary>
    public double DesignDrop(double offset, CrossSectionState state)
    {
        double distance = Math.Abs(offset);
        double slope = offset < 0 ? state.Slope.Left : state.Slope.Right;
        double pavementEdge = HalfWidth + (offset < 0 ? state.WidenLeft : state.WidenRight);
        if (distance <= pavementEdge)
        {
            return distance * slope;
        }
        return pavementEdge * slope + (distance - pavementEdge) * ShoulderSlope;
    }

    /// <summary>复制一份（结构层对象共用，模板本身的改动互不影响）。</summary>
    public RoadSectionTemplate Clone() => (RoadSectionTemplate)MemberwiseClone();

    public string Describe()
    {
        string text = string.Format(CultureInfo.InvariantCulture,
            "半幅 {0:0.###} m，路拱 {1:0.##}%，土路肩 {2:0.###} m@{3:0.##}%，填方 1:{4:0.##}，挖方 1:{5:0.##}",
            HalfWidth, CrownSlope * 100, ShoulderWidth, ShoulderSlope * 100, FillSlope, CutSlope);
        if (PavementThickness > 1e-9)
        {
            text += string.Format(CultureInfo.InvariantCulture, "，结构层 {0:0.###} m", PavementThickness);
        }
        return text;
    }
}
