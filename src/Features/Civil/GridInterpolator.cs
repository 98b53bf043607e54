using System;

namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>
/// 网格插值器：把高程点云插值为任意 XY 位置的 Z。
///
/// 算法：反距离加权 + K 最近邻（IDW-KNN）：
///   z(q) = Σ_i w_i · z_i / Σ_i w_i，其中 w_i = 1 / d(q, p_i)^p
/// 当查询点恰好落到点云上（d≈0）时直接返回该点 Z。
/// </summary>
public class GridInterpolator
{
    private readonly PointSpatialIndex _index;
    private readonly SurveyPointCloud _cloud;
    private readonly int _k;
    private readonly double _power;
    private readonly double _maxRadius;

    /// <param name="cloud">点云</param>
    /// <param name="k">近邻数（默认 10）</param>
    /// <param name="power">距离幂（默认 2）</param>
    /// <param name="maxRadius">最大搜索半径（平面距离）；最近点超出该距离时直接返回最近点 Z 并标记为钳制（0 表示不限）</param>
    public GridInterpolator(SurveyPointCloud cloud, int k = 10, double power = 2.0, double maxRadius = 0.0)
    {
        _cloud = cloud ?? throw new ArgumentNullException(nameof(cloud));
        _index = new PointSpatialIndex(cloud.Points, 0.0);
        // k below 1 is raised to 1, so at least the nearest point is always requested.
        _k = Math.Max(1, k);
        // Zero or negative powers fall back to 2, keeping weights decreasing with distance.
        _power = power > 0 ? power : 2.0;
        _maxRadius = maxRadius;
    }

    /// <summary>插值一个 (X, Y) 的 Z 值。</summary>
    public (double Z, bool Clamped) Interpolate(double x, double y)
    {
        var neighbors = _index.FindKNearest(x, y, _k);
        if (neighbors.Count == 0)
        {
            // An empty index yields NaN flagged as clamped, so callers must check for NaN.
            return (double.NaN, true);
        }

        // 若最近点几乎重合，直接返回
        if (neighbors[0].Distance < 1e-9)
        {
            return (neighbors[0].Point.Z, false);
        }

        // 钳制：最近点超出最大半径时直接取最近点 Z
        if (_maxRadius > 0 && neighbors[0].Distance > _maxRadius)
        {
            return (neighbors[0].Point.Z, true);
        }

        double weightSum = 0.0;
        double weightedZ = 0.0;
        foreach (var n in neighbors)
        {
            // The distance floor keeps the division finite; e.g. with p = 2, distances 1 and 2
            // give weights 1 and 0.25.
            var d = Math.Max(n.Distance, 1e-9);
            var w = 1.0 / Math.Pow(d, _power);
            weightSum += w;
            weightedZ += w * n.Point.Z;
        }

        if (weightSum <= 0)
        {
            return (neighbors[0].Point.Z, false);
        }

        return (weightedZ / weightSum, false);
    }

    /// <summary>便捷：仅返回 (x, y) 处的插值 Z 值。</summary>
    public double Sample(double x, double y) => Interpolate(x, y).Z;

    /// <summary>把本插值器包装为可注入到切/填方计算的 <see cref="ElevationField"/>。</summary>
    public ElevationField ToField() => new(Sample);

    /// <summary>恒定高程字段（设计面常见场景：水平板）。</summary>
    public static ElevationField ConstantField(double elevation) =>
        new((_, _) => elevation);

    /// <summary>线性坡面字段：z(x, y) = baseZ + slpX · (x - baseX) + slpY · (y - baseY)。</summary>
    public static ElevationField SlopeField(double baseX, double baseY, double baseZ, double slpX, double slpY) =>
        new((x, y) => baseZ + slpX * (x - baseX) + slpY * (y - baseY));
}
