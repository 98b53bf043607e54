/*
 * Gives three volume measures. One is a signed-tetrahedron sum over loose triangles, one is a grid
 * integration of a surface against a horizontal base plane, and one is an
 * area-times-height-times-factor estimate. Each returns a MeshVolumeResult whose flags and notes
 * say how far the number can be relied on. The closed-mesh path also counts how often each edge is
 * used, through quantised coordinate keys, to judge whether the triangles form a closed shell.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>
/// 三维网格体积：把任意曲面 FACE 几何当成实体算体积（山/坡体积、微地形造型）。
///
/// 两条独立路径，别搞混：
/// 1. <see cref="Closed"/>：三角形自身是封闭壳体时用「散度定理」算体积 ——
///    V = Σ 有向四面体体积（带符号，外法向为正）。要求统一朝向。
/// 2. <see cref="WithBase"/>：曲面 + 基准平面时用格网积分算体积。
/// </summary>
public static class SurfaceMeshVolume
{
    /// <summary>
    /// 散度定理体积。三角形按有向四面体（O→A→B→C）带符号求和：
    /// 外法向的贡献为正，朝内的为负；
    /// 取绝对值得到实体体积。网格必须是封闭壳体（每条边恰好两个三角形）。
    /// </summary>
    public static MeshVolumeResult Closed(IEnumerable<(double X, double Y, double Z)[]> triangles)
    {
        var result = new MeshVolumeResult { Method = "closed-divergence" };
        var list = (triangles ?? Enumerable.Empty<(double, double, double)[]>())
            .Where(t => t != null && t.Length >= 3).ToList();
        if (list.Count == 0)
        {
            result.Notes.Add("没有三角形");
            return result;
        }

        // 邻接计数：每条边应该被正好两个三角形共享
        var edges = new Dictionary<(long, long, long, long, long, long), int>();

        double signed = 0, signedNeg = 0;
        double surface = 0;
        double ox = list.Average(t => (t[0].X + t[1].X + t[2].X) / 3.0);
        double oy = list.Average(t => (t[0].Y + t[1].Y + t[2].Y) / 3.0);
        double oz = list.Average(t => (t[0].Z + t[1].Z + t[2].Z) / 3.0);
        double zMin = double.MaxValue, zMax = double.MinValue;

        foreach (var t in list)
        {
            var a = t[0]; var b = t[1]; var c = t[2];
            // The scalar triple product a·(b×c) over six is the signed volume of the tetrahedron
            // from the mean of the triangle centroids; a=(1,0,0), b=(0,1,0), c=(0,0,1) gives 1/6.
            var sa = (X: a.X - ox, Y: a.Y - oy, Z: a.Z - oz);
            var sb = (X: b.X - ox, Y: b.Y - oy, Z: b.Z - oz);
            var sc = (X: c.X - ox, Y: c.Y - oy, Z: c.Z - oz);
            double v = (sa.X * (sb.Y * sc.Z - sb.Z * sc.Y)
                      - sa.Y * (sb.X * sc.Z - sb.Z * sc.X)
                      + sa.Z * (sb.X * sc.Y - sb.Y * sc.X)) / 6.0;
            // Positive and negative parts are summed separately, and each negative one is counted
            // as a mixed-orientation triangle.
            if (v >= 0) signed += v; else { signedNeg += -v; result.MixedOrientationTriangles++; }

            surface += TinSurface.Area3DOf(
                new TinVertex(a.X, a.Y, a.Z),
                new TinVertex(b.X, b.Y, b.Z),
                new TinVertex(c.X, c.Y, c.Z));

            foreach (var p in new[] { a, b, c })
            {
                if (p.Z < zMin) zMin = p.Z;
                if (p.Z > zMax) zMax = p.Z;
            }

            AddEdge(edges, a, b);
            AddEdge(edges, b, c);
            AddEdge(edges, c, a);
        }

        result.TriangleCount = list.Count;
        result.MinZ = zMin;
        result.MaxZ = zMax;
        // 边不是恰好被两个三角形用到 = 开放边（网格不闭合）
        result.OpenEdges = edges.Values.Count(count => count != 2);
        // Closed only when every edge key was seen exactly twice; an edge used by one or by three
        // triangles counts as open.
        result.IsClosed = result.OpenEdges == 0;
        result.SurfaceArea = surface;

        double totalSigned = signed + signedNeg;
        // The ratio of net to gross volume is 1 when all parts share a sign and near 0 when they
        // cancel; 10 positive and 1 negative give 9/11, about 0.82, which is flagged.
        double orientedRatio = totalSigned > 1e-12 ? Math.Abs(signed - signedNeg) / totalSigned : 0;

        // Taking the absolute net value makes a consistently inward-facing closed mesh still give
        // a positive volume.
        result.Volume = Math.Round(Math.Abs(signed - signedNeg), 6);

        if (!result.IsClosed)
        {
            result.Notes.Add($"网格不闭合（{result.OpenEdges} 条开放边）：体积按封闭化近似，需要精确值请用曲面+地面标高");
        }
        if (orientedRatio < 0.9)
        {
            result.Notes.Add($"三角形朝向不一致（正负体积相差仅 {orientedRatio * 100:F0}%）：散度定理结果不可信，" +
                             "建议用 `surface-to-plane`（曲面到地面）或统一网格朝向");
            result.IsEstimate = true;
        }
        return result;
    }

    /// <summary>
    /// 曲面到基准面的体积：基准面以上的体积减去基准面以下的体积。
    /// 这是土方结算的主口径 —— 山形、微地形、回填量都走它。
    /// </summary>
    public static MeshVolumeResult WithBase(TinSurface surface, double baseZ, SurfaceVolumeOptions? options = null)
    {
        var result = new MeshVolumeResult { Method = "surface-to-plane" };
        if (surface == null || surface.Triangles.Count == 0)
        {
            result.Notes.Add("曲面为空");
            return result;
        }

        // 复用格网积分
        var vol = SurfaceVolume.ToPlane(surface, baseZ, options);
        result.Volume = Math.Round(Math.Max(0, vol.Fill - vol.Cut), 6);
        result.SurfaceArea = surface.Stats.SurfaceArea;
        result.TriangleCount = surface.Triangles.Count;
        // The base elevation is included so the reported Z range reaches down to the plane.
        result.MinZ = Math.Min(surface.Stats.MinZ, baseZ);
        result.MaxZ = surface.Stats.MaxZ;
        result.IsClosed = false;
        if (vol.Cut > 1e-9)
            result.Notes.Add($"有 {vol.Cut:F2} m³ 低于基准面 {baseZ:F2}（已从体积里扣掉）");
        if (result.Volume <= 0)
            result.Notes.Add("曲面整体低于基准面：体积为 0（假山/堆体应在地面之上）");
        return result;
    }

    /// <summary>
    /// 经验系数估算：
    /// 柱体系数约 0.9、锥体约 0.33、穹顶约 0.5。
    /// </summary>
    public static MeshVolumeResult PrismEstimate(double planArea, double height, double factor = 0.6)
    {
        var result = new MeshVolumeResult { Method = "prism-estimate", IsEstimate = true };
        if (planArea <= 0 || height <= 0)
        {
            result.Notes.Add("投影面积或高度无效");
            return result;
        }
        if (factor <= 0 || factor > 1)
        {
            result.Notes.Add($"系数 {factor} 不在 (0,1]：锥体≈0.33、穹顶≈0.5、柱体≈0.9");
            // Out-of-range factors are clamped into [0.2, 1]: 1.5 becomes 1, while 0 or -0.1
            // becomes 0.2.
            factor = Math.Min(Math.Max(factor, 0.2), 1.0);
        }
        // A 100 m² plan at 5 m height with the default 0.6 gives 300 m³.
        result.Volume = Math.Round(planArea * height * factor, 6);
        result.SurfaceArea = Math.Round(planArea, 6);
        result.IsEstimate = true;
        result.Notes.Add($"经验系数 {factor}：仅用于方案估算；结算请用三维网格或曲面+地面标高");
        return result;
    }

    private static void AddEdge(Dictionary<(long, long, long, long, long, long), int> edges, (double X, double Y, double Z) a, (double X, double Y, double Z) b)
    {
        var key = EdgeKeyOf(a, b);
        // TryGetValue leaves count at 0 for a new key, so the first use stores 1.
        edges.TryGetValue(key, out int count);
        edges[key] = count + 1;
    }

    // 坐标量化到 1e-4，避免浮点小差异把同一条边算成两条
    internal static (long, long, long, long, long, long) EdgeKeyOf((double X, double Y, double Z) p, (double X, double Y, double Z) q)
    {
        var p0 = ((long)Math.Round(p.X * 10000), (long)Math.Round(p.Y * 10000), (long)Math.Round(p.Z * 10000));
        var q0 = ((long)Math.Round(q.X * 10000), (long)Math.Round(q.Y * 10000), (long)Math.Round(q.Z * 10000));
        // The quantised endpoints are ordered by tuple comparison, so a-b and b-a give the same
        // key; 1.23456 becomes 12346 before comparing.
        var min = p0.CompareTo(q0) <= 0 ? p0 : q0;
        var max = p0.CompareTo(q0) <= 0 ? q0 : p0;
        return (min.Item1, min.Item2, min.Item3, max.Item1, max.Item2, max.Item3);
    }
}

/// <summary>三维网格体积结果。</summary>
public sealed class MeshVolumeResult
{
    public double Volume { get; set; }
    public double SurfaceArea { get; set; }
    public bool IsClosed { get; set; }
    public int OpenEdges { get; set; }
    public int MixedOrientationTriangles { get; set; }
    public bool IsEstimate { get; set; }
    public double MinZ { get; set; }
    public double MaxZ { get; set; }
    public int TriangleCount { get; set; }

    public string Describe()
    {
        // The estimate flag takes precedence, so an estimated result never shows its closed state
        // or open-edge count.
        return $"体积 {Volume:F3} m³（表面积 {SurfaceArea:F2} m²，{TriangleCount} 面，方法 {Method}" +
               (IsEstimate ? "，**估算**" : IsClosed ? "，闭合" : $"，开放边 {OpenEdges}") + "）";
    }
    public string Method { get; set; } = string.Empty;
    public List<string> Notes { get; } = new();
}
