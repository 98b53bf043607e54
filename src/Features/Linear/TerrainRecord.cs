/*
 * Stores a terrain TIN as plain lists so it can be saved and later turned back into a TinSurface.
 * FromSurface copies a built surface's vertices and triangles, rounding the coordinates, and
 * records the build statistics and notes. ToSurface rebuilds the surface, dropping malformed
 * entries and computing a fresh convex hull. Describe and ToSummary report counts and the
 * elevation range for display and for API results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CadQuantityTakeoffToolbox.Features.Civil;

namespace CadQuantityTakeoffToolbox.Features.Linear;

/// <summary>
/// 已建立的地面模型（TIN）——纯数据：共享顶点表 + 三角形表，可重建成曲面。
/// </summary>
public sealed class TerrainRecord
{
    public const int CurrentVersion = 1;
    /// <summary>
    /// Defaults to CurrentVersion, so a freshly created record carries the current format number.
    /// </summary>
    public int Version { get; set; } = CurrentVersion;
    public string Id { get; set; } = "terrain";
    public string Name { get; set; } = "地面模型";
    public string Created { get; set; } = string.Empty;
    /// <summary>数据来源说明。</summary>
    public string Source { get; set; } = string.Empty;
    /// <summary>等高线加密步长。</summary>
    public double ContourStep { get; set; } = 2.0;
    /// <summary>从等高折线加密采样出的点数。</summary>
    public int ContourSamples { get; set; }
    /// <summary>独立高程点数。</summary>
    public int StandalonePoints { get; set; }
    /// <summary>共享顶点表：[x, y, z]。</summary>
    public List<double[]> Vertices { get; set; } = new();
    /// <summary>三角形：每条 [ia, ib, ic]（顶点表下标）。</summary>
    public List<int[]> Triangles { get; set; } = new();
    /// <summary>建立时的说明。</summary>
    public List<string> Notes { get; set; } = new();
    /// <summary>输入点总数（采样 + 独立）。</summary>
    public int InputPoints => ContourSamples + StandalonePoints;

    // ---------- 构建 ----------

    /// <summary>把表里的数据重建成 TIN 曲面（越界的三角形跳过）。</summary>
    public TinSurface ToSurface()
    {
        var vertices = new List<TinVertex>();
        // Entries shorter than three values are skipped, and values beyond the third are ignored.
        var source = Vertices ?? new List<double[]>();
        var map = new int[source.Count];
        for (int i = 0; i < source.Count; i++)
        {
            var v = source[i];
            map[i] = -1;
            if (v is { Length: >= 3 }) { map[i] = vertices.Count; vertices.Add(new TinVertex(v[0], v[1], v[2])); }
        }
        var triangles = new List<TinTriangle>();
        foreach (var tri in Triangles ?? new List<int[]>())
        {
            if (tri is not { Length: >= 3 }) continue;
            // A triangle with any index outside the kept vertices is dropped rather than raising
            // an error.
            if (tri[0] < 0 || tri[0] >= map.Length || map[tri[0]] < 0) continue;
            if (tri[1] < 0 || tri[1] >= map.Length || map[tri[1]] < 0) continue;
            if (tri[2] < 0 || tri[2] >= map.Length || map[tri[2]] < 0) continue;
            triangles.Add(new TinTriangle(map[tri[0]], map[tri[1]], map[tri[2]]));
        }
        // The hull is recomputed from the vertices' plan positions rather than being stored.
        var hull = TinSurface.ConvexHull(vertices.Select(vertex => vertex.ToPoint2D()).ToList());
        // A blank Name falls back to Id for the surface's name.
        return new TinSurface(string.IsNullOrWhiteSpace(Name) ? Id : Name, vertices, triangles, hull);
    }

    public static TerrainRecord FromSurface(string id, string name, TinSurface surface, GroundBuildResult build, double contourStep)
    {
        var record = new TerrainRecord
        {
            Id = string.IsNullOrWhiteSpace(id) ? "terrain" : id,
            Name = string.IsNullOrWhiteSpace(name) ? "地面模型" : name,
            Created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            ContourStep = contourStep,
            ContourSamples = build?.ContourSamples ?? 0,
            StandalonePoints = build?.StandalonePoints ?? 0,
        };
        if (build != null)
        {
            record.Notes.AddRange(build.Notes);
            record.Source = build.Describe();
        }
        // A null surface gives a record with metadata only and empty geometry.
        if (surface == null) return record;
        foreach (var v in surface.Vertices)
            record.Vertices.Add(new[] { Round(v.X), Round(v.Y), Round(v.Z) });
        foreach (var t in surface.Triangles)
            record.Triangles.Add(new[] { t.A, t.B, t.C });
        return record;
    }

    /// <summary>
    /// Rounds to four decimals, with midpoints away from zero, for example 12.345678 becomes
    /// 12.3457.
    /// </summary>
    private static double Round(double value) => Math.Round(value, 4, MidpointRounding.AwayFromZero);

    public string Describe()
    {
        // With no vertices the elevation range is reported as 0~0.
        double z0 = Vertices.Count > 0 ? Vertices.Min(v => v[2]) : 0;
        double z1 = Vertices.Count > 0 ? Vertices.Max(v => v[2]) : 0;
        return string.Format(CultureInfo.InvariantCulture,
            "{0}（{1}）：{2} 点 / {3} 面，高程 {4:0.###}~{5:0.###} m，等高线采样 {6} 点 + 独立点 {7} 个",
            Id, Name, Vertices?.Count ?? 0, Triangles?.Count ?? 0, z0, z1, ContourSamples, StandalonePoints);
    }

    public Dictionary<string, object> ToSummary() => new()
    {
        ["id"] = Id,
        ["name"] = Name,
        ["created"] = Created,
        ["vertex_count"] = Vertices?.Count ?? 0,
        ["triangle_count"] = Triangles?.Count ?? 0,
        ["contour_samples"] = ContourSamples,
        ["standalone_points"] = StandalonePoints,
        ["input_points"] = InputPoints,
        ["contour_step"] = ContourStep,
        ["min_z"] = Vertices != null && Vertices.Count > 0 ? Vertices.Min(v => v[2]) : 0.0,
        ["max_z"] = Vertices != null && Vertices.Count > 0 ? Vertices.Max(v => v[2]) : 0.0,
        ["source"] = Source,
    };
}
