/*
 * Holds the cross slope of each side of the centre line and the widening on each side at one
 * section. It also holds per-curve superelevation and widening parameters, and a wheelbase formula
 * for estimating curve widening. The slope and state structs are immutable values. The two records
 * are plain settable classes that name their curve by CurveIndex and share the RunoffShape
 * setting.
 */
namespace CadQuantityTakeoffToolbox.Features.Linear;

using System;
using System.Globalization;

/// <summary>
/// 横断面两侧横坡。
/// </summary>
public readonly struct CrossSlope
{
    /// <summary>
    /// 路中线左侧横坡。
    /// </summary>
    public readonly double Left;

    /// <summary>
    /// 路中线右侧横坡。
    /// </summary>
    public readonly double Right;

    /// <summary>
    /// Slopes are stored as given ratios, so 0.02 is shown by Describe as 2%.
    /// </summary>
    public CrossSlope(double left, double right)
    {
        Left = left;
        Right = right;
    }

    /// <summary>
    /// 左右两侧相同的坡度。
    /// </summary>
    public static CrossSlope Uniform(double slope) => new(slope, slope);

    /// <summary>
    /// 左右两侧坡度是否相同。
    /// </summary>
    public bool IsUniform => Math.Abs(Left - Right) < 1e-12;

    /// <summary>
    /// 是否出现超高（任一侧坡度为负）。
    /// </summary>
    public bool HasSuperElevation => Left < -1e-9 || Right < -1e-9;

    /// <summary>
    /// 坡度文本（百分比）。
    /// </summary>
    public string Describe() =>
        string.Format(CultureInfo.InvariantCulture, "左 {0:0.##}% / 右 {1:0.##}%", Left * 100.0, Right * 100.0);
}

/// <summary>
/// 横断面上的综合状态（坡度 + 两侧加宽）。
/// </summary>
public readonly struct CrossSectionState
{
    /// <summary>
    /// 路中线两侧坡度。
    /// </summary>
    public readonly CrossSlope Slope;

    /// <summary>
    /// 左侧加宽量（m，≥ 0）。
    /// </summary>
    public readonly double WidenLeft;

    /// <summary>
    /// 右侧加宽量（m，≥ 0）。
    /// </summary>
    public readonly double WidenRight;

    public CrossSectionState(CrossSlope slope, double widenLeft, double widenRight)
    {
        Slope = slope;
        // Negative widening is clamped to 0, so both widths are always non-negative.
        WidenLeft = Math.Max(0.0, widenLeft);
        WidenRight = Math.Max(0.0, widenRight);
    }

    /// <summary>
    /// 普通横断面：统一路拱坡度、不加宽。
    /// </summary>
    public static CrossSectionState Normal(double crownSlope) => new(CrossSlope.Uniform(crownSlope), 0, 0);

    /// <summary>
    /// 是否有加宽。
    /// </summary>
    public bool HasWidening => WidenLeft + WidenRight > 1e-9;

    /// <summary>
    /// 横断面状态文本。
    /// </summary>
    public string Describe()
    {
        // The widening text is appended only when the combined widening exceeds 1e-9.
        string text = Slope.Describe();
        if (HasWidening)
        {
            text += $"\u3000加宽 左 {WidenLeft:0.##} / 右 {WidenRight:0.##}";
        }

        return text;
    }
}

/// <summary>
/// 某一曲线的超高参数。
/// </summary>
public sealed class SuperElevationRecord
{
    /// <summary>
    /// 该记录作用于第几条曲线（顺序编号，从 1 开始）。
    /// </summary>
    public int CurveIndex { get; set; }

    /// <summary>
    /// 超高横坡（绝对值，无量纲，如 0.04）。
    /// </summary>
    public double Rate { get; set; }

    /// <summary>
    /// 超高缓和段长度（m）。
    /// </summary>
    public double RunoffLength { get; set; }

    /// <summary>
    /// 引入长度（m）。
    /// </summary>
    public double LeadIn { get; set; }

    /// <summary>
    /// 缓和形状。
    /// </summary>
    public RunoffShape Shape { get; set; }
}

/// <summary>
/// 某一曲线的加宽参数。
/// </summary>
public sealed class WideningRecord
{
    /// <summary>
    /// 该记录作用于第几条曲线（顺序编号）。
    /// </summary>
    public int CurveIndex { get; set; }

    /// <summary>
    /// 总加宽量（m）。
    /// </summary>
    public double Width { get; set; }

    /// <summary>
    /// 加宽过渡段长度（m）。
    /// </summary>
    public double TransitionLength { get; set; }

    /// <summary>
    /// 缓和形状。
    /// </summary>
    public RunoffShape Shape { get; set; }
}

/// <summary>
/// 曲线加宽量估算。
/// </summary>
public static class WideningEstimate
{
    /// <summary>
    /// 默认设计车辆轴距（m）。
    /// </summary>
    public const double DefaultWheelbase = 8;

    /// <summary>
    /// 默认后悬长度（m）。
    /// </summary>
    public const double DefaultRearOverhang = 4;

    /// <summary>
    /// 轴距法加宽：(轴距² + 后悬²) / (2R)；半径过小时返回 0。
    /// </summary>
    public static double ByWheelbase(double radius, double wheelbase = DefaultWheelbase, double rearOverhang = DefaultRearOverhang)
    {
        // Radii of 1e-6 or less, including negative ones, return 0 instead of dividing by a
        // near-zero radius.
        if (radius <= 1e-6)
        {
            return 0;
        }

        // With the defaults 8 and 4, a 50 m radius gives (64 + 16) / 100 = 0.8 m and a 200 m
        // radius gives 0.2 m.
        return (wheelbase * wheelbase + rearOverhang * rearOverhang) / (2.0 * radius);
    }
}
