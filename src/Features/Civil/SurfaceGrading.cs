/*
 * Builds an excavation pit model from a floor outline. The floor is triangulated first. The
 * outline is then offset outward level by level, and each level adds a triangle strip between the
 * previous ring and the new one. This stops when a level's slope crosses the terrain or a level or
 * distance cap is reached. The current ring and its per-vertex elevations are the state carried
 * between levels, and every offset assumes the ring is counter-clockwise, so orientation is
 * normalised first. All collected triangles become one surface, which is grid-sampled against the
 * terrain for cut and fill; problems are appended to the result's notes instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>
/// 坑底轮廓 + 边坡 → 放坡开挖体（土方每天先算这个）。
///
/// 装配：把坑底轮廓按边坡比例沿水平向外逐级展开（可带马道），直到与现状
/// 地形相交（daylight），得到坑底 + 边坡的三角网，
/// 然后和现状地形在<b>同一套格子</b>上算挖填方。
///
/// <code>
/// var bottom = new[] { new Point2D(0,0), new Point2D(20,0), new Point2D(20,15), new Point2D(0,15) };
/// var bench  = new[] { new GradingBench { Height = 3, Slope = 0.33 } };
/// var excav  = SurfaceGrading.Run(terrain, bottom, bottomZ: -5, bench);
/// Console.WriteLine($"坑底 {excav.BottomArea:F0} m²  开挖方 {excav.Volume.Cut:F1} m³");
/// </code>
/// </summary>
public static class SurfaceGrading
{
    /// <summary>
    /// <paramref name="terrain"/> 为 null 时只做放坡几何（坑底+边坡），不算挖方、不校核 daylight。
    /// </summary>
    public static GradingResult Run(
        TinSurface? terrain,
        IReadOnlyList<Point2D> bottom,
        double bottomZ,
        IReadOnlyList<GradingBench> benches,
        GradingOptions? options = null)
    {
        // Every limit used below (vertex cap, level cap, distance cap, miter limit, sampling step)
        // comes from this object, so defaults apply when none is passed.
        options ??= new GradingOptions();
        var result = new GradingResult();

        // Fewer than three points cannot enclose an area, so the result is returned empty apart
        // from the note.
        if (bottom == null || bottom.Count < 3)
        {
            result.Notes.Add("坑底轮廓至少 3 个点");
            return result;
        }
        if (bottom.Count > options.MaxVertices)
        {
            result.Notes.Add($"坑底顶点 {bottom.Count} 超过上限 {options.MaxVertices}，先简化轮廓");
            return result;
        }
        // With no bench list, one default bench serves every level; a short list is stretched by
        // the index clamp inside the loop.
        if (benches == null || benches.Count == 0)
            benches = new[] { new GradingBench() };

        // 全流程统一逆时针 —— OffsetRing 的外扩方向依赖这个约定
        var ring = NormalizeCounterClockwise(bottom.Select(p => new Point2D(p.X, p.Y)).ToList());
        // ringZ holds one elevation per ring vertex and must stay the same length as ring, because
        // AddStrip and the daylight search pair them index by index.
        var ringZ = new List<double>(ring.Count);
        for (int i = 0; i < ring.Count; i++) ringZ.Add(bottomZ);

        // The area is taken after orientation is normalised, so Abs only guards the sign; the 20
        // by 15 floor gives 300.
        result.BottomArea = Math.Abs(SignedArea(ring));
        result.Rings.Add(new GradingRing { Kind = "Bottom", Z = bottomZ, Offset = 0, Points = ring.ToList() });

        // ---- 坑底 ----
        // 先把坑底三角化，后面每一级的条带都接在坑底边上
        var allTriangles = BottomTriangles(ring, bottomZ, out string bottomNote);
        if (bottomNote != null) result.Notes.Add(bottomNote);

        double distance = 0;        // 累计外扩距离
        int level = 0;

        while (level < options.MaxLevels)
        {
            // The last bench repeats for deeper levels: with two benches, levels 0 and 1 use their
            // own and level 2 onward reuses benches[1].
            var bench = benches[Math.Min(level, benches.Count - 1)];
            // The horizontal run is height times slope ratio, clamped at zero; Height 3 and Slope
            // 0.33 give 0.99 m.
            double run = Math.Max(0, bench.Height * bench.Slope);   // 这一级的水平距
            // The cap is checked before offsetting, so a level that would pass MaxDistance is
            // never built.
            if (distance + run > options.MaxDistance)
            {
                result.Notes.Add($"外扩 {distance + run:F2} m 超过上限 {options.MaxDistance:F2} m，停止放坡");
                break;
            }

            var outer = OffsetRing(ring, run, options.MiterLimit);
            // Only vertex 0 is read because every ring reaching this point has one uniform
            // elevation, either bottomZ or a previous crest.
            double outerZ0 = ringZ[0] + bench.Height;

            // 沿坡脚→坡顶找 daylight：坡脚低于地面、坡顶高于地面时在两者之间二分
            var daylightPoints = new List<Point2D>(ring.Count);
            var daylightZs = new List<double>(ring.Count);
            int hitPoints = 0;
            bool hit = false;

            // Without terrain, hit stays false and the loop keeps expanding until a level or
            // distance cap stops it.
            if (terrain != null)
            {
                for (int i = 0; i < ring.Count; i++)
                {
                    var toe = ring[i];
                    var crest = outer[i];
                    // t is the fraction of the toe-to-crest line where the slope meets ground,
                    // with 0 at the toe and 1 at the crest.
                    double t = DayLightParam(toe, crest, ringZ[i], outerZ0, terrain, out double hz, out bool reached);
                    if (reached)
                    {
                        hit = true;
                        hitPoints++;
                    }
                    else
                    {
                        // A vertex whose slope never meets ground is closed at the crest, with
                        // full run and crest elevation.
                        hz = outerZ0;
                    }
                    // The point is interpolated at t; toe (0,0), crest (1,0) and t 0.25 give
                    // (0.25,0).
                    daylightPoints.Add(new Point2D(toe.X + (crest.X - toe.X) * t, toe.Y + (crest.Y - toe.Y) * t));
                    daylightZs.Add(hz);
                }
            }

            // One vertex reaching ground ends grading: a strip joins the toe ring to the mixed
            // daylight/crest ring and the loop stops.
            if (hit)
            {
                // 坡段 = 坡脚环 + 交线环
                AddStrip(allTriangles, ring, ringZ, daylightPoints, daylightZs);
                result.Rings.Add(new GradingRing { Kind = "Daylight", Z = outerZ0, Offset = distance + run, Points = daylightPoints });
                result.DayLight.AddRange(daylightPoints);
                result.ReachedGround = true;
                // MaxOffset records the full offset of this level, even where daylight points stop
                // short of the crest.
                result.MaxOffset = distance + run;
                level++;
                result.Levels = level;
                if (hitPoints < ring.Count)
                    result.Notes.Add($"{ring.Count - hitPoints} 个顶点未与地面相交，交线已按最远点收口（检查地形覆盖是否完整）");
                break;
            }

            // 没碰到地面：纯边坡一级，一直往外展开
            AddStrip(allTriangles, ring, ringZ, outer, Repeat(outerZ0, ring.Count));
            // With no contact, the full slope strip at crest elevation is recorded as a Slope
            // ring.
            result.Rings.Add(new GradingRing { Kind = "Slope", Z = outerZ0, Offset = distance + run, Points = outer });

            // The crest ring and its uniform elevation become the toe ring of the next level.
            ring = outer;
            ringZ = Repeat(outerZ0, ring.Count);
            distance += run;
            level++;
            result.Levels = level;

            // Checked before the berm so no flat berm is added after the last permitted level.
            if (level >= options.MaxLevels) break;

            // 马道：水平放宽，不抬高
            if (bench.BenchWidth > 1e-6)
            {
                // A berm keeps the crest elevation, so ringZ is left as is; OffsetRing returns the
                // same vertex count, keeping ringZ aligned.
                var berm = OffsetRing(ring, bench.BenchWidth, options.MiterLimit);
                AddStrip(allTriangles, ring, ringZ, berm, Repeat(outerZ0, berm.Count));
                result.Rings.Add(new GradingRing { Kind = "Bench", Z = outerZ0, Offset = distance + bench.BenchWidth, Points = berm });
                ring = berm;
                distance += bench.BenchWidth;
            }
        }

        if (!result.ReachedGround)
        {
            result.Notes.Add("没放到地面：级数/外扩上限到了，或地形没覆盖到坡脚 —— 结果只能当「未封口」的中间稿");
        }
        // Keeps the larger of the daylight offset and the accumulated distance, so an unclosed run
        // still reports how far it expanded.
        result.MaxOffset = Math.Max(result.MaxOffset, distance);

        // ---- 合成开挖面 ----
        result.Surface = TinSurface.FromTriangles("放坡开挖", allTriangles, 0.001);

        // Volume needs both terrain and at least one triangle; an empty surface with terrain
        // present adds no note here.
        if (terrain != null && result.Surface != null && result.Surface.Triangles.Count > 0)
        {
            result.Volume = SampleVolume(result.Surface, terrain, options.Step);
        }
        else if (terrain == null)
        {
            result.Notes.Add("没有提供现状地形：只做了放坡几何，未算挖填方、也未做 daylight 校核");
        }

        return result;
    }

    /// <summary>
    /// 多边形逐顶点平行偏移（miter join）。
    /// 假设 <paramref name="ring"/> 逆时针（<see cref="SignedArea"/> 为正），右手法向即外侧。
    /// 尖角处 miter 长度封顶 <paramref name="miterLimit"/> 倍偏距，避免钉子状尖刺。
    /// </summary>
    public static List<Point2D> OffsetRing(
        IReadOnlyList<Point2D> ring, double distance, double miterLimit = 4.0)
    {
        // For three or more points, the output has exactly one vertex per input vertex, which the
        // daylight search and AddStrip depend on.
        var result = new List<Point2D>(ring?.Count ?? 0);
        if (ring == null || ring.Count < 3) return result;
        // A near-zero distance returns a plain copy of the ring.
        if (Math.Abs(distance) < 1e-12)
        {
            result.AddRange(ring);
            return result;
        }

        int n = ring.Count;
        for (int i = 0; i < n; i++)
        {
            // Neighbours wrap around, so vertex 0 uses the last vertex as its predecessor.
            var a = ring[(i - 1 + n) % n];
            var b = ring[i];
            var c = ring[(i + 1) % n];

            var e1 = Normalize(b - a);     // 进入顶点的边
            var e2 = Normalize(c - b);     // 离开顶点的边
            // Consecutive duplicate points make a zero-length edge; that vertex is copied unmoved
            // so the count is kept.
            if (e1 == null || e2 == null)
            {
                result.Add(b);
                continue;
            }

            // 右手法向（逆时针多边形的外侧）
            var n1 = new Point2D(e1.Value.Y, -e1.Value.X);
            var n2 = new Point2D(e2.Value.Y, -e2.Value.X);

            // Each normal rotates its edge direction (x,y) to (y,-x). Their sum points along the
            // corner bisector and is near zero only when the edges reverse.
            var u = n1 + n2;
            double ul = Math.Sqrt(u.X * u.X + u.Y * u.Y);

            Point2D vertex;
            if (ul < 1e-9)
            {
                // 180° 折返（边 A→B 紧接 B→A）：没有唯一交点，按进入边的法向偏移
                vertex = b + n1 * distance;
            }
            else
            {
                var un = new Point2D(u.X / ul, u.Y / ul);
                // cos is the cosine between the bisector and an edge normal, and moving
                // distance/cos keeps the vertex at the offset distance from both edges; a square
                // corner has cos about 0.707, so distance 1 moves it about 1.414.
                double cos = un.X * n1.X + un.Y * n1.Y;
                // The floor on cos keeps the division finite at near-reversal corners.
                if (cos < 1e-6) cos = 1e-6;
                // The move is capped at miterLimit times the offset, never below once; with the
                // default 4 and offset 1, a needle corner moves at most 4.
                double d = Math.Min(distance / cos, Math.Abs(distance) * Math.Max(1.0, miterLimit));
                vertex = b + un * d;
            }
            result.Add(vertex);
        }

        return result;
    }

    /// <summary>
    /// 沿坡脚→坡顶直线搜索 daylight 点：坡脚低于地面、坡顶不低于地面时交点在两者之间，二分求出。
    /// 坡脚已不低于地面 → 返回 0；坡顶仍低于地面或地面缺失 → 返回 1 且 <c>reached</c> 为 false。
    /// </summary>
    private static double DayLightParam(
        Point2D inner, Point2D outer, double zInner, double zOuter, TinSurface terrain,
        out double zHit, out bool reached)
    {
        // These defaults describe the unreached case: closed at the crest elevation.
        zHit = zOuter;
        reached = false;

        // The g values are design minus ground, so negative means below ground; a NaN from ZAt is
        // treated as no ground.
        double gInner = zInner - terrain.ZAt(inner.X, inner.Y);
        if (double.IsNaN(gInner)) return 1.0;
        if (gInner >= 0)
        {
            // 坡脚已高出地面（或贴地）：交点就在坡脚
            zHit = zInner;
            reached = true;
            return 0.0;
        }

        double gOuter = zOuter - terrain.ZAt(outer.X, outer.Y);
        if (double.IsNaN(gOuter) || gOuter < 0) return 1.0;     // 坡顶仍在地面以下

        // 坡脚在地面下、坡顶在地面上：两者之间一定有交点
        reached = true;
        // Bisection keeps lo below ground and hi at or above it; 40 halvings narrow the bracket to
        // under 1e-12 of the toe-crest length.
        double lo = 0.0, hi = 1.0;
        for (int iter = 0; iter < 40; iter++)
        {
            double mid = (lo + hi) * 0.5;
            double px = inner.X + (outer.X - inner.X) * mid;
            double py = inner.Y + (outer.Y - inner.Y) * mid;
            double pz = zInner + (zOuter - zInner) * mid;
            double gz = terrain.ZAt(px, py);
            double d = double.IsNaN(gz) ? double.NaN : pz - gz;
            // A sample with no ground is treated as above ground, which pulls the result toward
            // the toe.
            if (double.IsNaN(d)) { hi = mid; continue; }   // 地面没覆盖到
            if (d < 0) lo = mid; else hi = mid;
        }
        double t = (lo + hi) * 0.5;
        zHit = zInner + (zOuter - zInner) * t;
        return t;
    }

    /// <summary>把坑底环三角化成三角片。</summary>
    private static List<(double, double, double)[]> BottomTriangles(
        List<Point2D> ring, double z, out string? note)
    {
        note = null;
        var triangles = new List<(double, double, double)[]>();
        // Every floor vertex gets the same elevation, and the ring is also passed as the boundary
        // with clipping on, so triangles outside a concave outline are dropped.
        var pts = ring.Select(p => new SurveyPoint(p.X, p.Y, z, "", "")).ToList();
        var built = TinDelaunay.Build("坑底", pts, ring,
            new TinBuildOptions { ClipToBoundary = true, MinAngleDegrees = 0, MaxEdgeRatio = 0 });
        if (built.Surface == null || built.Surface.Triangles.Count == 0)
        {
            note = "坑底三角化失败（轮廓退化？）";
            return triangles;
        }
        // Indexed triangles are flattened to coordinate triples, the same form the slope strips
        // use, so all can go into one list.
        foreach (var t in built.Surface.Triangles)
        {
            var va = built.Surface.Vertices[t.A];
            var vb = built.Surface.Vertices[t.B];
            var vc = built.Surface.Vertices[t.C];
            triangles.Add(new[]
            {
                (va.X, va.Y, va.Z), (vb.X, vb.Y, vb.Z), (vc.X, vc.Y, vc.Z),
            });
        }
        return triangles;
    }

    /// <summary>
    /// 两条环之间的三角条带：每条边出两个三角形，
    /// 外环顶点与内环顶点重合时只出一个。
    /// </summary>
    private static void AddStrip(
        List<(double, double, double)[]> triangles,
        IReadOnlyList<Point2D> inner, IReadOnlyList<double> innerZ,
        IReadOnlyList<Point2D> outer, IReadOnlyList<double> outerZ)
    {
        // The shortest of the four lists sets the count, so mismatched lengths cannot index past
        // an end.
        int n = Math.Min(Math.Min(inner.Count, outer.Count), Math.Min(innerZ.Count, outerZ.Count));
        if (n < 3) return;

        for (int i = 0; i < n; i++)
        {
            // The wrap from the last vertex to vertex 0 closes the strip around the ring.
            int j = (i + 1) % n;
            var ia = (inner[i].X, inner[i].Y, innerZ[i]);
            var ib = (inner[j].X, inner[j].Y, innerZ[j]);
            var ob = (outer[j].X, outer[j].Y, outerZ[j]);
            var oa = (outer[i].X, outer[i].Y, outerZ[i]);

            // Each quad inner i, inner j, outer j, outer i is split along the diagonal from inner
            // i to outer j. When outer j equals inner j in all three coordinates, the first
            // triangle would be degenerate and is skipped.
            if (ob != ib) triangles.Add(new[] { ia, ib, ob });
            // When outer j or outer i equals inner i in all three coordinates, the second triangle
            // would be degenerate and is skipped.
            if (ob != ia && oa != ia) triangles.Add(new[] { ia, ob, oa });
        }
    }

    /// <summary>
    /// 把设计面 <paramref name="design"/> 和现状 <paramref name="terrain"/> 在同一格子上逐格取高差：
    /// 地面高于设计面计挖方、低于设计面计填方。
    /// 设计面以外的格子跳过；地形没覆盖到的格子计数后提示。
    /// </summary>
    public static SurfaceVolumeResult SampleVolume(TinSurface design, TinSurface terrain, double step = 0.5)
    {
        var result = new SurfaceVolumeResult { Method = "grid-sampling" };
        if (design == null || terrain == null) return result;
        // The sampling grid covers the design surface's plan bounding box.
        var stats = design.Stats;
        double w = stats.MaxX - stats.MinX, h = stats.MaxY - stats.MinY;
        if (w <= 0 || h <= 0) return result;

        // A step that is zero, negative or tiny falls back to 0.5 m.
        if (step <= 1e-6) step = 0.5;
        // 格子数上限 400 万
        if (w / step * (h / step) > 4_000_000)
        {
            // The step is enlarged to give about four million cells; a 4000 by 2000 m box at 0.5 m
            // would need 32 million, so the step becomes sqrt(8e6/4e6), about 1.41 m.
            step = Math.Sqrt(w * h / 4_000_000);
            result.Notes.Add($"采样步长自动放大到 {step:F2} m（格子数上限）");
        }
        result.GridStep = step;
        double areaEach = step * step;

        double cut = 0, fill = 0, cutArea = 0, fillArea = 0;
        int holes = 0;
        // Samples sit at cell centres, half a step in from the minimum corner, and each stands for
        // a full step-by-step cell.
        for (double y = stats.MinY + step * 0.5; y < stats.MaxY; y += step)
        {
            for (double x = stats.MinX + step * 0.5; x < stats.MaxX; x += step)
            {
                double zDesign = design.ZAt(x, y);
                if (double.IsNaN(zDesign)) continue;        // 曲面以外
                double zTerrain = terrain.ZAt(x, y);
                if (double.IsNaN(zTerrain)) { holes++; continue; }   // 地形没覆盖到这里

                double delta = zTerrain - zDesign;          // 正=地面在曲面上面=挖，负=地面在曲面下面=填
                if (delta > 0) { cut += delta * areaEach; cutArea += areaEach; }
                else if (delta < 0) { fill += -delta * areaEach; fillArea += areaEach; }
            }
        }

        result.Cut = cut;
        result.Fill = fill;
        result.CutArea = cutArea;
        result.FillArea = fillArea;
        // Uncovered samples add nothing to cut or fill; they are only counted in this note.
        if (holes > 0)
            result.Notes.Add($"{holes} 个采样点落在地形范围外（地形没覆盖全放坡区，挖方可能偏小）");
        return result;
    }

    /// <summary>环的外包矩形对角线长度。</summary>
    public static double OuterExtent(IReadOnlyList<Point2D> ring)
    {
        // Empty or null input gives 0; for a 20 by 15 box the result is 25.
        if (ring == null || ring.Count == 0) return 0;
        double minX = ring.Min(p => p.X), maxX = ring.Max(p => p.X);
        double minY = ring.Min(p => p.Y), maxY = ring.Max(p => p.Y);
        double dx = maxX - minX, dy = maxY - minY;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Reverses the passed list in place; Run hands it a fresh copy.
    /// </summary>
    private static List<Point2D> NormalizeCounterClockwise(List<Point2D> ring)
    {
        if (SignedArea(ring) < 0) ring.Reverse();
        return ring;
    }

    /// <summary>多边形有向面积（逆时针为正）。</summary>
    public static double SignedArea(IReadOnlyList<Point2D> ring)
    {
        // Shoelace formula: (0,0),(20,0),(20,15),(0,15) sums to 600 and returns 300, positive
        // because the order is counter-clockwise.
        if (ring == null || ring.Count < 3) return 0;
        double area = 0;
        for (int i = 0; i < ring.Count; i++)
        {
            var a = ring[i];
            var b = ring[(i + 1) % ring.Count];
            area += a.X * b.Y - b.X * a.Y;
        }
        return area / 2;
    }

    private static Point2D? Normalize(Point2D vector)
    {
        double len = Math.Sqrt(vector.X * vector.X + vector.Y * vector.Y);
        // Returns null for near-zero vectors, which OffsetRing treats as duplicate points.
        if (len < 1e-12) return null;
        return new Point2D(vector.X / len, vector.Y / len);
    }

    private static List<double> Repeat(double value, int count)
    {
        var list = new List<double>(count);
        for (int i = 0; i < count; i++) list.Add(value);
        return list;
    }
}
