/*
 * Turns survey points into a TinSurface in a fixed pipeline. It merges near-coincident points,
 * optionally drops points outside the boundary and checks count limits. It then triangulates with
 * Bowyer–Watson, clips triangles by centroid against the boundary, and optionally rejects slivers
 * by minimum angle or edge ratio. TinBuildOptions drives each step, and TinBuildResult collects
 * the surface, per-step counts and user-facing Notes; without a usable boundary, the surface
 * outline is the convex hull of the vertices. SampleContour separately produces extra SurveyPoints
 * along a polyline that can be fed back into Build.
 */
namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>
/// Bare Delaunay triangulation (z-less): rebuild a triangulated irregular network (TIN — triangulated irregular network) from a survey point cloud.
/// Design principles:
/// 1) Pure algorithm + pure data, no CAD / MCP dependency → unit-testable.
/// 2) Incremental Bowyer–Watson, O(n²) worst case, good enough for ≤20k survey points.
/// 3) Deterministic: same input → same index numbers (matters for cut/fill contour comparison later).
/// </summary>
public sealed class TinBuildOptions
{
    /// <summary>Merge tolerance (m): points closer than this are merged.</summary>
    public double MergeTolerance { get; set; } = 0.001;

    /// <summary>Whether to clip triangles outside boundary (centroid outside polygon).</summary>
    public bool ClipToBoundary { get; set; } = true;

    /// <summary>
    /// Reject point count cap (input after merging). When exceeded, build fails with Notes explaining;
    /// prevents unresponsive tool on very large sites. Recommend decimation or keeping only special points.
    /// </summary>
    public int MaxPoints { get; set; } = 20_000;

    /// <summary>
    /// Reject this triangle when its smallest interior angle (degrees) is less than this and record Notes. Sliver triangles yield slopes near 90° on contours and severe error in cut/fill outline; 0.5° filters outright artifacts while keeping denser TIN.
    /// </summary>
    public double MinAngleDegrees { get; set; } = 0.0;

    /// <summary>Additional reject: ratio of longest to shortest edge; normal surveys ≲ 2, inputs ≥10 usually extension artifacts.</summary>
    public double MaxEdgeRatio { get; set; } = 0.0;

    /// <summary>Keep input points outside boundary (triangles are still clipped when ClipToBoundary is on).</summary>
    public bool KeepOutsidePoints { get; set; }
}

public sealed class TinBuildResult
{
    public TinSurface? Surface { get; set; }
    public List<string> Notes { get; } = [];

    /// <summary>Original input count (before merge/dedupe/boundary clip).</summary>
    public int InputPoints { get; set; }

    /// <summary>Input points merged as same position (merge tolerance).</summary>
    public int MergedDuplicates { get; set; }

    /// <summary>Input points outside boundary (dropped before triangulation).</summary>
    public int DroppedOutside { get; set; }

    /// <summary>Triangles clipped outside boundary (centroid not in polygon).</summary>
    public int ClippedTriangles { get; set; }

    /// <summary>Triangles rejected by anti-ill-conditioning filter (min angle / edge ratio).</summary>
    public int RejectedTriangles { get; set; }

    /// <summary>
    /// A build counts as successful only when a surface exists with at least one triangle. The
    /// early exits for too few or too many points leave Surface null.
    /// </summary>
    public bool Ok => Surface != null && Surface.Triangles.Count > 0;
}

public static class TinDelaunay
{
    /// <summary>SurveyPoint (x,y,z) overload: internally converted to TinVertex.</summary>
    public static TinBuildResult Build(
        string name,
        IEnumerable<SurveyPoint> points,
        IReadOnlyList<Point2D>? boundary = null,
        TinBuildOptions? options = null)
    {
        var verts = (points ?? Enumerable.Empty<SurveyPoint>())
            .Where(p => p != null)
            .Select(p => new TinVertex(p.X, p.Y, p.Z))
            .ToList();
        return Build(name, verts, boundary, options);
    }

    public static TinBuildResult Build(
        string name,
        IEnumerable<TinVertex> points,
        IReadOnlyList<Point2D>? boundary = null,
        TinBuildOptions? options = null)
    {
        options ??= new TinBuildOptions();
        var result = new TinBuildResult();

        var input = points?.ToList() ?? [];
        result.InputPoints = input.Count;
        // The tolerance is floored at 1e-9, so a zero or negative setting cannot divide by zero in
        // the merge keys below.
        var tol = Math.Max(1e-9, options.MergeTolerance);

        // 1) Merge nearly coincident points: key: (x/tol, y/tol) → first occurrence
        var merged = new List<TinVertex>();
        var seen = new HashSet<(long, long)>();
        foreach (var v in input)
        {
            // Points snap to a grid of cell size tol, and the first point in each cell wins,
            // keeping its Z. For example, with tol 0.001, (10.0004, 5.0) and (10.0001, 5.0) both
            // round to key (10000, 5000), so the second is counted as a duplicate.
            var key = ((long)Math.Round(v.X / tol), (long)Math.Round(v.Y / tol));
            if (!seen.Add(key))
            {
                result.MergedDuplicates++;
                continue;
            }
            merged.Add(v);
        }
        if (result.MergedDuplicates > 0)
        {
            result.Notes.Add($"合并重合点 {result.MergedDuplicates} 个（容差 {tol * 1000:F1} mm）");
        }

        // 2) Drop points outside boundary if KeepOutsidePoints off (boundary as plane clip)
        if (boundary is { Count: >= 3 } && !options.KeepOutsidePoints)
        {
            // After this drop every vertex passes PointInPolygon, yet step 5 can still remove
            // triangles whose centroid falls outside a concave boundary.
            var inside = merged.Where(v => TinSurface.PointInPolygon(v.X, v.Y, boundary, tol)).ToList();
            result.DroppedOutside = merged.Count - inside.Count;
            merged = inside;
            if (result.DroppedOutside > 0)
            {
                result.Notes.Add($"边界外剔除 {result.DroppedOutside} 个点");
            }
        }

        // The check runs after merging and boundary dropping, so, for example, five input points
        // that merge into two still fail with Surface left null.
        if (merged.Count < 3)
        {
            result.Notes.Add("有效高程点不足 3 个，构不成三角网");
            return result;
        }
        // 3) Too many points → synchronous algorithm locks CAD; tell caller to decimate first
        if (merged.Count > options.MaxPoints)
        {
            result.Notes.Add($"点数 {merged.Count} 超过上限 {options.MaxPoints}：请先抽稀（保留特征点）再建网");
            return result;
        }

        // 4) Bowyer–Watson
        var work = new List<TinVertex>(merged);
        var tris = Triangulate(work);

        // 5) Boundary clip: remove triangles whose centroid is outside; keep count
        var kept = new List<TinTriangle>(tris.Count);
        if (boundary is { Count: >= 3 } && options.ClipToBoundary)
        {
            foreach (var t in tris)
            {
                // Only the centroid is tested: a triangle straddling the boundary is kept whole
                // when its centroid is inside and dropped whole when it is not.
                var a = work[t.A]; var b = work[t.B]; var c = work[t.C];
                var cx = (a.X + b.X + c.X) / 3.0;
                var cy = (a.Y + b.Y + c.Y) / 3.0;
                if (TinSurface.PointInPolygon(cx, cy, boundary, tol))
                {
                    kept.Add(t);
                }
                else
                {
                    result.ClippedTriangles++;
                }
            }
            if (result.ClippedTriangles > 0)
            {
                result.Notes.Add($"边界裁剪掉 {result.ClippedTriangles} 个三角形（边界上补高程点可减小边缘误差）");
            }
        }
        else
        {
            kept.AddRange(tris);
        }

        // 5b) Drop ill-conditioned triangles on user options (still clip degenerates first)
        //     Sliver triangles fit one plane yet contours show 90° walls due to slope discontinuity; warn about this in Notes.
        if (options.MinAngleDegrees > 0 || options.MaxEdgeRatio > 0)
        {
            var filtered = new List<TinTriangle>(kept.Count);
            foreach (var t in kept)
            {
                var a = work[t.A]; var b = work[t.B]; var c = work[t.C];
                // Near-zero-area triangles are rejected whenever this pass runs, even if neither
                // threshold would catch them, and each rejected triangle is counted once.
                if (IsDegenerate(a, b, c))
                {
                    result.RejectedTriangles++;
                    continue;
                }
                if (options.MinAngleDegrees > 0 && MinAngleDegrees(a, b, c) < options.MinAngleDegrees)
                {
                    result.RejectedTriangles++;
                    continue;
                }
                if (options.MaxEdgeRatio > 0 && MaxEdgeRatio(a, b, c) > options.MaxEdgeRatio)
                {
                    result.RejectedTriangles++;
                    continue;
                }
                filtered.Add(t);
            }
            kept = filtered;
            if (result.RejectedTriangles > 0)
            {
                result.Notes.Add($"剔除畸形三角形 {result.RejectedTriangles} 个（最小角 {options.MinAngleDegrees}° / 边长比 {options.MaxEdgeRatio}）");
            }
        }

        // A boundary with fewer than three points is ignored here, as in the earlier steps. In
        // that case the convex hull of all vertices, including any left without triangles, becomes
        // the outline.
        var polygon = boundary is { Count: >= 3 }
            ? boundary
            : (IReadOnlyList<Point2D>)TinSurface.ConvexHull(work.Select(v => v.ToPoint2D()).ToList());

        result.Surface = new TinSurface(name, work, kept, polygon);
        // With zero kept triangles a surface is still returned, but Ok stays false and a note is
        // added.
        if (kept.Count == 0)
        {
            result.Notes.Add("没有生成任何三角面（点可能全部共线）");
        }
        return result;
    }

    // ----------------------------------------------------------------------
    // Bowyer–Watson core (2D)
    // ----------------------------------------------------------------------
    /// <summary>Working triangle with cached circumcircle; removed triangles are flagged instead of deleted.</summary>
    private struct WorkTriangle
    {
        /// <summary>
        /// The squared radius is stored so the in-circle test compares squared distances without a
        /// square root.
        /// </summary>
        public int A, B, C;
        public double CenterX, CenterY, Radius2;
        public bool Removed;
    }

    /// <summary>
    /// Incremental insertion: each input vertex removes every live triangle whose circumcircle
    /// contains it. Edges used by only one removed triangle form the cavity outline, and each
    /// outline edge is joined to the new vertex. Vertices go in input order, so the same input
    /// always yields the same triangles in the same order.
    /// </summary>
    private static List<TinTriangle> Triangulate(List<TinVertex> vertices)
    {
        var n = vertices.Count;
        // 1) Bounding box → super triangle
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var v in vertices)
        {
            if (v.X < minX) minX = v.X;
            if (v.X > maxX) maxX = v.X;
            if (v.Y < minY) minY = v.Y;
            if (v.Y > maxY) maxY = v.Y;
        }
        // The span is floored at 1 and padded tenfold so the helper triangle encloses every point.
        // For example, points in a 0–100 box give span 100, pad 1000 and helper corners
        // (-1950,-950), (2050,-950) and (50,2050).
        var span = Math.Max(Math.Max(maxX - minX, maxY - minY), 1.0);
        var midX = (minX + maxX) / 2.0;
        var midY = (minY + maxY) / 2.0;
        var pad = span * 10.0;

        // super triangle vertices (not in input array, appended)
        var s0 = new TinVertex(midX - 2 * pad, midY - pad, 0.0);
        var s1 = new TinVertex(midX + 2 * pad, midY - pad, 0.0);
        var s2 = new TinVertex(midX, midY + 2 * pad, 0.0);

        // work triangle array: O(1) removal by flag
        var work = new List<WorkTriangle>();

        var origSize = n;
        // AddWork computes the circumcircle once, at creation. A triangle with collinear corners
        // gets no circle and is born removed, so it never takes part in later tests or the output.
        void AddWork(int a, int b, int c)
        {
            var tri = new WorkTriangle { A = a, B = b, C = c };
            if (!Circumcircle(vertices[tri.A], vertices[tri.B], vertices[tri.C],
                out tri.CenterX, out tri.CenterY, out tri.Radius2))
            {
                // degenerate triangle: mark removed immediately
                tri.Removed = true;
            }
            work.Add(tri);
        }
        var output = new List<TinTriangle>();
        var superBase = origSize;
        vertices.Add(s0); vertices.Add(s1); vertices.Add(s2);
        AddWork(superBase, superBase + 1, superBase + 2);

        var edges = new Dictionary<long, (int A, int B, int Count)>();
        var badIdx = new List<int>();

        for (var v = 0; v < origSize; v++)
        {
            var px = vertices[v].X;
            var py = vertices[v].Y;
            badIdx.Clear();

            for (var i = 0; i < work.Count; i++)
            {
                var t = work[i];
                if (t.Removed) continue;
                var dx = px - t.CenterX;
                var dy = py - t.CenterY;
                // Points on the circle, within a small margin scaled by the squared radius, count
                // as inside. For example, the four corners of a grid square are cocircular, so the
                // fourth corner removes the triangle made by the other three.
                if (dx * dx + dy * dy <= t.Radius2 + 1e-12 * Math.Max(1.0, t.Radius2))
                {
                    badIdx.Add(i);
                }
            }
            if (badIdx.Count == 0)
            {
                continue; // point lies in no circumcircle; skipped
            }

            // outline edges of removed triangles
            edges.Clear();
            foreach (var bi in badIdx)
            {
                var t = work[bi];
                AddEdge(t.A, t.B, edges);
                AddEdge(t.B, t.C, edges);
                AddEdge(t.C, t.A, edges);
                // The replacement keeps only the corners and the Removed flag, since removed
                // triangles are never tested again. The list only grows, so earlier indices stay
                // valid.
                work[bi] = new WorkTriangle { A = t.A, B = t.B, C = t.C, Removed = true };
            }
            // connect v to outline edges on outline
            foreach (var e in edges.Values)
            {
                if (e.Count == 1)
                {
                    AddWork(e.A, e.B, v);
                }
            }
        }

        // 6) drop triangles touching a super triangle vertex
        foreach (var t in work)
        {
            if (t.Removed) continue;
            if (t.A >= superBase || t.B >= superBase || t.C >= superBase) continue;
            output.Add(new TinTriangle(t.A, t.B, t.C));
        }
        // truncate super triangle
        vertices.RemoveRange(superBase, 3);
        return output;
    }

    /// <summary>Count an undirected edge; edges seen once form the outline of the cavity.</summary>
    private static void AddEdge(int a, int b, Dictionary<long, (int A, int B, int Count)> edges)
    {
        // The key orders the two indices so that (a,b) and (b,a) match; the value keeps the
        // endpoints as first added and counts occurrences.
        var key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
        if (edges.TryGetValue(key, out var e))
        {
            edges[key] = (e.A, e.B, e.Count + 1);
            return;
        }
        edges[key] = (a, b, 1);
    }

    private static bool Circumcircle(TinVertex a, TinVertex b, TinVertex c,
        out double centerX, out double centerY, out double radius2)
    {
        centerX = centerY = radius2 = 0;
        var dax = b.X - a.X; var day = b.Y - a.Y;
        var dbx = c.X - a.X; var dby = c.Y - a.Y;
        // den is twice the cross product of the two edge vectors from a, which is four times the
        // signed area. Below 1e-12 the corners are treated as collinear and no circle is returned.
        var den = 2.0 * (dax * dby - day * dbx);
        if (Math.Abs(den) < 1e-12) return false;
        var da2 = dax * dax + day * day;
        var db2 = dbx * dbx + dby * dby;
        // The center is found relative to a: for example, a=(0,0), b=(2,0), c=(0,2) give den 8,
        // center (1,1) and radius² 2.
        centerX = a.X + (dby * da2 - day * db2) / den;
        centerY = a.Y + (dax * db2 - dbx * da2) / den;
        var rx = centerX - a.X; var ry = centerY - a.Y;
        radius2 = rx * rx + ry * ry;
        return true;
    }

    /// <summary>Near-zero area triangle (collinear/duplicate points), below 1e-12 in plan area.</summary>
    private static bool IsDegenerate(TinVertex a, TinVertex b, TinVertex c)
    {
        return TinSurface.PlanAreaOf(a, b, c) < 1e-12;
    }

    /// <summary>Smallest interior angle in triangle (degrees). Sliver triangle from outline extension is often common culprit; contour polylines there show impossible 90° walls.</summary>
    public static double MinAngleDegrees(TinVertex a, TinVertex b, TinVertex c)
    {
        // Example: a right isosceles triangle has angles of 90°, 45° and 45°, so the result is 45.
        var a1 = AngleAt(a, b, c);
        var a2 = AngleAt(b, c, a);
        var a3 = AngleAt(c, a, b);
        return Math.Min(a1, Math.Min(a2, a3)) * 180.0 / Math.PI;
    }

    /// <summary>Angle at <paramref name="vertex"/>, between edges to p and q (standard acos(u·v/|u||v|)).</summary>
    private static double AngleAt(TinVertex vertex, TinVertex p, TinVertex q)
    {
        var ux = p.X - vertex.X;
        var uy = p.Y - vertex.Y;
        var vx = q.X - vertex.X;
        var vy = q.Y - vertex.Y;
        var lu = Math.Sqrt(ux * ux + uy * uy);
        var lv = Math.Sqrt(vx * vx + vy * vy);
        // A zero-length edge gives a 0° angle, so a triangle with coincident corners always fails
        // any positive MinAngleDegrees.
        if (lu < 1e-12 || lv < 1e-12)
        {
            return 0;
        }

        var cos = (ux * vx + uy * vy) / (lu * lv);
        // Rounding can push the cosine just past ±1, where Math.Acos returns NaN; clamping keeps
        // collinear edges at exactly 0 or π.
        if (cos > 1.0) cos = 1.0;
        if (cos < -1.0) cos = -1.0;
        return Math.Acos(cos);
    }

    /// <summary>Ratio of longest to shortest edge; normal TIN ≲ 2; very large values indicate thin triangles.</summary>
    public static double MaxEdgeRatio(TinVertex a, TinVertex b, TinVertex c)
    {
        var d1 = Distance(a, b);
        var d2 = Distance(b, c);
        var d3 = Distance(c, a);
        double shortest = Math.Min(d1, Math.Min(d2, d3));
        double longest = Math.Max(d1, Math.Max(d2, d3));

        // A zero-length edge yields double.MaxValue, so any positive MaxEdgeRatio rejects it.
        // Edges 3, 4, 5 give 5/3 ≈ 1.67.
        return shortest < 1e-12 ? double.MaxValue : longest / shortest;
    }

    private static double Distance(TinVertex a, TinVertex b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    // ----------------------------------------------------------------------
    // Contour-line synthesis: sample uniformly along polyline, same elevation
    // ----------------------------------------------------------------------
    /// <summary>Synthesize points along a polyline at fixed step, all with elevation z: thickens the boundary in the TIN to suppress artificial walls/cliffs at the edge.</summary>
    public static List<SurveyPoint> SampleContour(IEnumerable<Point2D> polyline, double elevation, double step)
    {
        var output = new List<SurveyPoint>();
        // A null or empty polyline yields no points. A single point also yields none, because the
        // trailing end point is added only when there are two or more points.
        var pts = polyline != null ? polyline.ToList() : [];
        if (pts.Count == 0)
        {
            return output;
        }
        for (var i = 1; i < pts.Count; i++)
        {
            var a = pts[i - 1];
            var b = pts[i];
            // Zero-length segments from repeated vertices are skipped entirely, so their start
            // point is not emitted twice.
            var len = a.DistanceTo(b);
            if (len < 1e-9)
            {
                continue;
            }
            output.Add(new SurveyPoint(a.X, a.Y, elevation));
            // step <= 0 keeps only corners (smooth slope mode: avoid diluting input corner constraints)
            if (step <= 1e-9)
            {
                continue;
            }
            // Example: a 10 m segment with step 3 emits its start plus points at 3, 6 and 9 m; its
            // end becomes the next segment's start, or is added once after the loop. The t >= 1
            // check stops a sample landing exactly on the end when len is a multiple of step.
            var segs = (int)Math.Floor(len / step);
            for (var s = 1; s <= segs; s++)
            {
                var t = (s * step) / len;
                if (t >= 1) break;
                output.Add(new SurveyPoint(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, elevation));
            }
        }
        if (pts.Count > 1)
        {
            var last = pts[^1];
            output.Add(new SurveyPoint(last.X, last.Y, elevation));
        }
        return output;
    }

}
