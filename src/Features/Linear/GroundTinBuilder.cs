/*
 * Turns contour polylines and standalone spot heights into one triangulated ground surface, and
 * reports what happened to the points. Build filters the contours and samples each one at the
 * configured step. It appends the spot heights after those samples and runs the height-jump check
 * on the combined list. It then passes the same list to TinDelaunay.Build, with the merge, size
 * and quality limits copied from GroundBuildOptions. Jump anomalies only add warnings, while empty
 * input or a failed triangulation sets Error, and GroundBuildResult derives Ok, Coverage and a
 * summary line from what it collected.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CadQuantityTakeoffToolbox.Features.Civil;

namespace CadQuantityTakeoffToolbox.Features.Linear
{
    /// <summary>一处高程跳变：某点与其平面最近邻的高差超过限值。</summary>
    public sealed class GroundAnomaly
    {
        public int Index { get; set; }
        public int NeighborIndex { get; set; }
        public double HeightJump { get; set; }
        public double PlanDistance { get; set; }
        public TinVertex Point { get; set; }
        public TinVertex Neighbor { get; set; }

        public string Describe()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "点 {0} {1} 与最近邻 {2} {3} 相距 {4:0.###} m 但高差 {5:0.###} m",
                Index, Point, NeighborIndex, Neighbor, PlanDistance, HeightJump);
        }
    }

    /// <summary>一次建网的选项。</summary>
    public sealed class GroundBuildOptions
    {
        /// <summary>重合判定容差（米）。</summary>
        public double MergeTolerance { get; set; } = 0.001;
        /// <summary>跳变判定：相邻点高差上限（米）。</summary>
        public double HeightJumpLimit { get; set; } = 50d;
        /// <summary>异常检测的邻点搜索半径（米）。</summary>
        public double AnomalySearchRadius { get; set; } = 20d;
        /// <summary>等高线采样步长（米）。0=只取折线顶点。</summary>
        public double ContourStep { get; set; } = 2d;
        /// <summary>最小内角（度）。</summary>
        public double MinAngleDegrees { get; set; }
        /// <summary>最长边比例上限。</summary>
        public double MaxEdgeRatio { get; set; }
        /// <summary>采样点上限。</summary>
        public int MaxPoints { get; set; } = 20000;
    }

    /// <summary>一次建网的全部结果：曲面、点的去向、做得对不对的证据。</summary>
    public sealed class GroundBuildResult
    {
        public TinSurface? Surface { get; set; }
        /// <summary>由等高线生成的样本点（含顶点）数。</summary>
        public int ContourSamples { get; set; }
        /// <summary>独立给出的高程点数。</summary>
        public int StandalonePoints { get; set; }
        /// <summary>送进三角剖分的点数（= ContourSamples + StandalonePoints）。</summary>
        public int InputPoints => ContourSamples + StandalonePoints;
        /// <summary>去重后曲面的顶点数。</summary>
        public int MergedVertices { get; set; }
        /// <summary>高程跳变异常清单。</summary>
        public List<GroundAnomaly> Anomalies { get; } = new List<GroundAnomaly>();
        public List<string> Notes { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        public string? Error { get; set; }
        /// <summary>
        /// All three conditions must hold: a result with a surface but zero triangles, or with an
        /// Error set, is not Ok.
        /// </summary>
        public bool Ok => string.IsNullOrEmpty(Error) && Surface != null && Surface.Triangles.Count > 0;

        /// <summary>覆盖率：曲面平面面积 ÷ 曲面包络矩形面积，上限 1.0。</summary>
        public double Coverage
        {
            get
            {
                if (Surface == null) return 0;
                double w = Surface.Stats.MaxX - Surface.Stats.MinX;
                double h = Surface.Stats.MaxY - Surface.Stats.MinY;
                double box = w * h;
                // The negated comparison also returns 0 when the box area is NaN; extents of 100 m
                // by 50 m give a 5000 m² box, so a plan area of 3500 m² yields 0.7, and the Min
                // clamp keeps the rate at most 1.
                return !(box > 1e-12) ? 0 : Math.Min(1d, Surface.Stats.PlanArea / box);
            }
        }

        public string Describe()
        {
            // Error is checked before the surface, so a failed build reports its stored message.
            if (!string.IsNullOrEmpty(Error)) return "建网失败：" + Error;
            if (Surface == null) return "建网失败：没有曲面";
            var s = Surface.Stats;
            return string.Format(CultureInfo.InvariantCulture,
                "采样点 {0}（等高线 {1} + 点 {2}，去重后 {3}），三角形 {4}，高程 {5:0.###}~{6:0.###} m，覆盖率 {7:0.#}%",
                InputPoints, ContourSamples, StandalonePoints, MergedVertices, s.TriangleCount, s.MinZ, s.MaxZ, Coverage * 100d);
        }
    }

    /// <summary>
    /// 地面网建网服务——没有 AutoCAD，可单测。
    /// 把“等高线 + 高程点”样本池丢进 <see cref="TinDelaunay"/>，外加建网前跳变检测。
    /// </summary>
    public static class GroundTinBuilder
    {
        /// <summary>
        /// 用等高线与高程点建地面网。
        /// 等高线按 <paramref name="options"/>.ContourStep 加密成点，与高程点一起去重、剖分。
        /// </summary>
        public static GroundBuildResult Build(string name, IEnumerable<GroundContour> contours, IEnumerable<TinVertex> points, GroundBuildOptions? options = null)
        {
            options ??= new GroundBuildOptions();
            var result = new GroundBuildResult();

            // Null contours and contours with fewer than two points are dropped here, so they
            // count toward neither the samples nor the contour note.
            var cs = (contours ?? Enumerable.Empty<GroundContour>()).Where(c => c != null && c.Points.Count >= 2).ToList();
            var standalone = (points ?? Enumerable.Empty<TinVertex>()).ToList();
            if (cs.Count == 0 && standalone.Count == 0)
            {
                result.Error = "没有可用的高程数据：既没有等高线，也没有高程点";
                return result;
            }

            // 等高线 → 样本点
            var samples = new List<TinVertex>();
            foreach (var c in cs)
            {
                var drawn = TinDelaunay.SampleContour(c.ToPolyline(), c.Elevation, options.ContourStep);
                result.ContourSamples += drawn.Count;
                foreach (var p in drawn) samples.Add(new TinVertex(p.X, p.Y, p.Z));
            }
            result.StandalonePoints = standalone.Count;

            // Contour samples come first and spot heights follow, so anomaly indices below
            // ContourSamples point at contour samples and the rest point at standalone points in
            // their given order.
            var all = new List<TinVertex>(samples.Count + standalone.Count);
            all.AddRange(samples);
            all.AddRange(standalone);

            // ContourStep=0 只取折线顶点，日志留注脚
            if (options.ContourStep <= 1e-9 && cs.Count > 0) result.Notes.Add("等高线采样步长为 0：只取折线顶点（弯道处会失真）");
            if (cs.Count > 0) result.Notes.Add($"等高线 {cs.Count} 条，按 {options.ContourStep:0.###} m 采样出 {result.ContourSamples} 点");
            if (standalone.Count > 0) result.Notes.Add($"独立高程点 {standalone.Count} 个");

            // 异常不算致命，只记警告
            var anomalies = FindAnomalies(all, options.HeightJumpLimit, options.AnomalySearchRadius);
            result.Anomalies.AddRange(anomalies);
            if (anomalies.Count > 0)
                result.Warnings.Add($"发现 {anomalies.Count} 处高程异常（相邻点高差 > {options.HeightJumpLimit:0.#} m），多半是把文字坐标当成了标高：" + anomalies[0].Describe());

            var built = TinDelaunay.Build(name, all, null, new TinBuildOptions
            {
                MergeTolerance = options.MergeTolerance,
                MaxPoints = options.MaxPoints,
                MinAngleDegrees = options.MinAngleDegrees,
                MaxEdgeRatio = options.MaxEdgeRatio,
                ClipToBoundary = false
            });
            result.Notes.AddRange(built.Notes);
            if (!built.Ok)
            {
                // When the triangulator leaves no notes, the reason falls back to an empty mesh;
                // the message also carries the input count.
                var why = built.Notes.Count > 0 ? string.Join("；", built.Notes) : "三角网为空";
                result.Error = $"建网失败（{all.Count} 个输入点）：{why}";
                return result;
            }
            result.Surface = built.Surface;
            result.MergedVertices = built.Surface!.Vertices.Count;
            if (built.MergedDuplicates > 0) result.Notes.Add($"重合点合并 {built.MergedDuplicates} 个（等高线首尾相接处必然重合）");
            return result;
        }

        /// <summary>
        /// 跳变检测——建网前做：找每点的平面最近邻，高差超过 <paramref name="limit"/> 即记为异常。
        /// 邻接用平面网格索引，O(n·k)；最近邻在搜索半径之外的点不管。
        /// </summary>
        public static List<GroundAnomaly> FindAnomalies(IReadOnlyList<TinVertex>? points, double limit = 50d, double searchRadius = 20d)
        {
            var found = new List<GroundAnomaly>();
            // Fewer than two points, or a non-positive limit or radius, return an empty list
            // instead of failing.
            if (points == null || points.Count < 2 || limit <= 0 || searchRadius <= 0) return found;

            // Cells are as wide as the search radius, so every point within the radius lies in the
            // point's own cell or in one of the eight cells around it.
            double cell = searchRadius;
            var index = new Dictionary<(long, long), List<int>>();
            for (int i = 0; i < points.Count; i++)
            {
                // Math.Floor keeps negative coordinates in the right cell: with a 20 m cell, X =
                // 45 maps to column 2 and X = -5 maps to column -1, where a plain cast would give
                // 0.
                var key = ((long)Math.Floor(points[i].X / cell), (long)Math.Floor(points[i].Y / cell));
                if (!index.TryGetValue(key, out var bucket)) index[key] = bucket = new List<int>();
                bucket.Add(i);
            }

            for (int i = 0; i < points.Count; i++)
            {
                var p = points[i];
                long cx = (long)Math.Floor(p.X / cell), cy = (long)Math.Floor(p.Y / cell);
                double best = double.MaxValue;
                int nearest = -1;
                for (long dx = -1; dx <= 1; dx++)
                    for (long dy = -1; dy <= 1; dy++)
                        if (index.TryGetValue((cx + dx, cy + dy), out var bucket))
                            foreach (var j in bucket)
                            {
                                // Only the point itself is skipped; a coincident point at another
                                // index is a valid neighbour at distance 0.
                                if (j == i) continue;
                                double ddx = points[j].X - p.X, ddy = points[j].Y - p.Y;
                                double d = Math.Sqrt(ddx * ddx + ddy * ddy);
                                if (d < best) { best = d; nearest = j; }
                            }
                // The nearest point found in the 3×3 block can still lie farther away than the
                // radius, because the block reaches diagonally beyond it; such points are skipped
                // instead of compared.
                if (nearest < 0 || best > searchRadius) continue;
                double jump = Math.Abs(points[nearest].Z - p.Z);
                // With a limit of 50, a point at Z 12 whose nearest neighbour 3 m away sits at Z
                // 1350 jumps 1338 m and is recorded; two points that are each other's nearest
                // neighbour are recorded twice, once from each side.
                if (jump <= limit) continue;
                found.Add(new GroundAnomaly { Index = i, NeighborIndex = nearest, HeightJump = jump, PlanDistance = best, Point = p, Neighbor = points[nearest] });
            }
            return found;
        }

        /// <summary>量一下一条等高线能采出多少点（建网前估规模用）。</summary>
        public static int EstimateSampleCount(GroundContour? contour, double step)
        {
            // The contour is fully sampled just to count the points, so this costs as much as
            // sampling it; a null contour counts as zero.
            return contour == null ? 0 : TinDelaunay.SampleContour(contour.ToPolyline(), contour.Elevation, step).Count;
        }
    }
}
