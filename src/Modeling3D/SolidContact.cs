/*
 * Computes the contact area between two solids by turning every planar face of each into an outer
 * loop plus hole loops and projecting them into a 2D frame on the face plane. For every pair of
 * parallel, coplanar faces, it intersects the two outer loops in the first face's frame using
 * Sutherland–Hodgman clipping, then subtracts the hole overlaps. Between collects the faces of
 * both solids through CollectPlanarFaces, then runs Overlap on each pair. One ContactAreaResult is
 * passed through the whole run and collects area, skip counters, patches and the note. Clipping
 * needs at least one convex polygon in each pair; otherwise the pair yields NaN and is counted as
 * skipped, so skips only lower Area.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>
/// 一块接触面：一个实体的平面面和另一个实体的共面平面面重叠的部分。
/// </summary>
public sealed class ContactPatch
{
    /// <summary>重叠区外边界折点（世界坐标）。</summary>
    public Point3d[] Loop { get; set; } = Array.Empty<Point3d>();

    /// <summary>与重叠区相交的洞环（世界坐标），跟 <see cref="Loop"/> 同面。</summary>
    public Point3d[][] Holes { get; set; } = Array.Empty<Point3d[]>();

    /// <summary>接触面法向。</summary>
    public Vector3d Normal { get; set; }

    /// <summary>外边界重叠的毛面积（扣洞之前）。</summary>
    public double GrossArea { get; set; }

    /// <summary>洞重叠面积之和。</summary>
    public double HoleArea { get; set; }

    /// <summary>真正的接触面积：毛面积 − 洞重叠面积，不小于 0。</summary>
    public double Area => Math.Max(0, GrossArea - HoleArea);

    /// <summary>接触点数量。</summary>
    public int Vertices => Loop?.Length ?? 0;

    /// <summary>接触面外边界折点的平均点。</summary>
    public Point3d Centroid
    {
        // Averages the outer-loop vertices without area weighting. The square
        // (0,0,0),(2,0,0),(2,2,0),(0,2,0) gives (1,1,0), but extra vertices along one edge pull
        // the point toward that edge.
        get
        {
            // An empty or null loop returns the origin instead of dividing by zero.
            if (Loop == null || Loop.Length == 0)
            {
                return Point3d.Origin;
            }

            double x = 0;
            double y = 0;
            double z = 0;
            foreach (Point3d pt in Loop)
            {
                x += pt.X;
                y += pt.Y;
                z += pt.Z;
            }
            int count = Loop.Length;
            return new Point3d(x / count, y / count, z / count);
        }
    }

    /// <summary>供报告使用的简短描述。</summary>
    public override string ToString()
        => $"{Area:F2}（{Vertices} 点{(HoleArea > 1e-9 ? $"，洞扣 {HoleArea:F2}" : "")}）";
}

/// <summary>接触计算结果。<see cref="Area"/> 为 0 既可能是"真的没接触"也可能是"因为跳过了面"，
/// 所以要同时看 <see cref="Skipped"/>。</summary>
public sealed class ContactAreaResult
{
    /// <summary>各对共面面重叠部分（扣洞后）的面积之和。</summary>
    public double Area { get; set; }

    /// <summary>实际参与计算的共面面对数。</summary>
    public int Pairs { get; set; }

    /// <summary>没算进去的面数。</summary>
    public int Skipped { get; set; }

    /// <summary>跳过的非平面面数。</summary>
    public int SkippedNotPlanar { get; set; }

    /// <summary>跳过的"边串不成环或面积核对不上"的面数。</summary>
    public int SkippedCurvedOrBroken { get; set; }

    /// <summary>跳过的"有洞"的面数。</summary>
    public int SkippedMultiLoop { get; set; }

    /// <summary>观察：一个面上最多有几个环（外环 + 全部洞）。不是 skip 计数。</summary>
    public int MaxLoopsPerFace { get; set; }

    /// <summary>观察：一共见过几个洞环。</summary>
    public int HolesSeen { get; set; }

    /// <summary>因两个多边形都不是凸多边形、算不出正确交面积而跳过的面数（每对记 2）。</summary>
    public int SkippedNonConvex { get; set; }

    /// <summary>共面候选对数（算交面积之前的计数）。</summary>
    public int Candidates { get; set; }

    /// <summary>观察：薄片双面共界面被去重的次数。</summary>
    public int ThinDoubleCounted { get; set; }

    /// <summary>此计算是不是"没跳过任何面"的完整结果。不完整时 <see cref="Area"/> 是下界。</summary>
    public bool Complete => Skipped == 0;

    /// <summary>每一块参与计算的接触 patch。</summary>
    public List<ContactPatch> Patches { get; } = new();

    /// <inheritdoc />
    public override string ToString()
        => $"接触 {Area:F4}（{Pairs} 对）{(Skipped > 0 ? $"，跳过 {Skipped} 面" : string.Empty)}";

    /// <summary>给日志用的说明。</summary>
    public string Note { get; set; } = string.Empty;
}

/// <summary>一个平面面：法向、形心、外环、洞环，以及外环在它自己的投影平面上的坐标。</summary>
internal sealed class ContactFacePoly
{
    /// <summary>
    /// Unit normal of the outer loop from NewellNormal; it is also the third axis of the projection
    /// frame.
    /// </summary>
    public Vector3d Normal;
    /// <summary>
    /// Vertex average of the outer loop; Between measures its distance along the normal to test
    /// whether two faces are coplanar.
    /// </summary>
    public Point3d Center;
    public Point3d[] Loop;
    /// <summary>
    /// U[i] and V[i] are dot products of the Loop points with AxisU and AxisV. OverlapOuterLoops
    /// may reverse both arrays in place to make them counter-clockwise, after which their order no
    /// longer follows Loop.
    /// </summary>
    public double[] U;
    public double[] V;
    /// <summary>
    /// AxisU, AxisV and Normal form a right-handed orthonormal frame built in Project, so a loop
    /// that runs counter-clockwise about Normal has positive signed area.
    /// </summary>
    public Vector3d AxisU;
    public Vector3d AxisV;

    /// <summary>洞环（内环）：跟 <see cref="Loop"/> 同面。</summary>
    public Point3d[][] Holes = Array.Empty<Point3d[]>();
}

/// <summary>
/// 两个实体接触面
/// 面积计算：接触面 = 一个实体的平面面与另一个实体的平面面共面且重叠部分的总面积。
///
/// 面积按每个面的投影平面计算：投影平面上的坐标量与模型单位一致，叉积面积直接得到面积。
/// </summary>
public static class SolidContact
{
    /// <summary>计算两个实体之间的接触面积（按共面外环的面交扣洞后求和）。</summary>
    public static ContactAreaResult Between(Solid3d a, Solid3d b, double tolerance = 1.0)
    {
        // Early returns leave Area at 0 with only Note set, so an empty result must be read
        // together with its note.
        ContactAreaResult result = new();
        // Null checks come first because the later ObjectId and IsErased checks dereference both
        // solids.
        if (a == null || b == null)
        {
            result.Note = "实体为空";
            return result;
        }

        // 未入库或已删除的实体 → 不算，别让旧数据当成结果。
        if (a.ObjectId.IsNull || b.ObjectId.IsNull)
        {
            result.Note = "实体未驻留数据库";
            return result;
        }
        if (a.IsErased || b.IsErased)
        {
            result.Note = "实体已被删除（IsErased）—— 面积不可信，不要当成 0 接触";
            return result;
        }

        // Both solids feed the same result, so skip counters from A and B add together.
        List<ContactFacePoly> faceA = CollectPlanarFaces(a, result);
        List<ContactFacePoly> faceB = CollectPlanarFaces(b, result);

        // Cosine of 2 degrees, about 0.99939. Taking the absolute dot product lets opposite
        // normals match, which is the usual case for two touching solids.
        double cosLimit = Math.Cos(0.03490658503988659); // 2 度
        // Holds each counted pair's two face centers and second-face normal and area, so
        // AlreadyCounted can spot the same interface when it is reached again.
        var accepted = new List<AcceptedFacePair>();
        foreach (ContactFacePoly polyA in faceA)
        {
            foreach (ContactFacePoly polyB in faceB)
            {
                // 法向平行（同向或反向）
                if (Math.Abs(polyA.Normal.DotProduct(polyB.Normal)) < cosLimit)
                {
                    continue;
                }

                // 共面：沿法向的距离不超过容差
                if (Math.Abs((polyB.Center - polyA.Center).DotProduct(polyA.Normal)) > tolerance)
                {
                    continue;
                }

                // Counted before the overlap is computed, so Candidates includes pairs that later
                // turn out to be NaN, zero or duplicates.
                result.Candidates++;
                // NaN means some loop pair in this face pair had no convex polygon to clip with;
                // the patch is null when the gross overlap is negligible.
                double o = Overlap(polyA, polyB, tolerance, out ContactPatch singlePatch);
                if (double.IsNaN(o))
                {
                    // 双非凸 → 跳过不算：宁偏小别错算。
                    result.Skipped += 2; // 两个多边形都没进计算
                    result.SkippedNonConvex += 2;
                    continue;
                }

                // Parallel, coplanar faces that only sit side by side clip to an empty or sliver
                // polygon and are dropped here without counting as a pair.
                if (o <= 1e-9)
                {
                    continue;
                }

                // 薄片类实体（厚度 ≤ tolerance）的两个平面会把同一块界面各算一次，只算一次。
                if (AlreadyCounted(accepted, polyA.Center, polyB.Normal, polyB.Center, o, cosLimit, tolerance))
                {
                    // A face pair that matches an accepted one in normal, plane, place and area
                    // counts as the same interface. Example: a plate no thicker than the
                    // tolerance, where top and bottom both lie within tolerance of face A and clip
                    // to the same area.
                    result.ThinDoubleCounted++;
                    continue;
                }

                accepted.Add(new AcceptedFacePair
                {
                    Center = polyA.Center, OtherNormal = polyB.Normal, OtherCenter = polyB.Center, Area = o,
                });

                if (singlePatch != null)
                {
                    result.Patches.Add(singlePatch);
                }
                // Adds the net overlap, which is gross minus hole overlap clamped at zero, once
                // per accepted pair.
                result.Area += o;
                result.Pairs++;
            }
        }

        // Skipped also counts solids whose Brep walk threw an exception, and that case has no
        // category counter, so the listed categories can sum to less than Skipped.
        result.Note = result.Skipped == 0
            ? (result.HolesSeen > 0
                ? $"面积完整（全部平面/直线边；{result.HolesSeen} 个内环已按洞扣减）"
                : "全部面都是平面/直线边/无洞，面积完整")
            : $"有 {result.Skipped} 个面没计入（曲面 {result.SkippedNotPlanar} / 曲边或断链 {result.SkippedCurvedOrBroken} / 带洞 {result.SkippedMultiLoop} / 双非凸 {result.SkippedNonConvex}）—— 接触面积只会偏小";
        if (result.ThinDoubleCounted > 0)
        {
            result.Note += $"；{result.ThinDoubleCounted} 个薄片双面已去重（厚度 ≤ 容差，同一界面只算一次）";
        }

        return result;
    }

    /// <summary>同一块界面（法向平行、共面、面积相同）是否已经计过一次。</summary>
    internal static bool AlreadyCounted(List<AcceptedFacePair> accepted, Point3d center,
        Vector3d otherNormal, Point3d otherCenter, double area,
        double cosLimit, double tolerance)
    {
        // All tests must pass against one accepted entry. They repeat Between's parallel and
        // coplanar tests, but compare two B faces with each other.
        foreach (AcceptedFacePair p in accepted)
        {
            Vector3d acceptedNormal = p.OtherNormal;
            if (Math.Abs(acceptedNormal.DotProduct(otherNormal)) < cosLimit)
                continue;
            // Distance is measured along the new face's normal, so parallel faces more than
            // tolerance apart stay distinct interfaces.
            if (Math.Abs((otherCenter - p.OtherCenter).DotProduct(otherNormal)) > tolerance)
                continue;
            // Faces at different places within the plane, on either solid, are distinct
            // interfaces.
            Vector3d offset = otherCenter - p.OtherCenter;
            if ((offset - offset.DotProduct(otherNormal) * otherNormal).Length > tolerance)
                continue;
            offset = center - p.Center;
            if ((offset - offset.DotProduct(otherNormal) * otherNormal).Length > tolerance)
                continue;
            // The area tolerance is relative with a floor: for area 500 the two areas must agree
            // within 0.0005; for tiny areas they must agree within 1e-9.
            if (Math.Abs(p.Area - area) > Math.Max(1e-9, Math.Abs(area) * 1e-6))
                continue;
            return true;
        }
        return false;
    }

    /// <summary>提取实体的平面面（供诊断使用）。</summary>
    internal static List<ContactFacePoly> PlanarFaces(Solid3d solid, ContactAreaResult stats)
        => CollectPlanarFaces(solid, stats);

    /// <summary>两个共面面的重叠面积（扣洞），同时给出重叠 patch。</summary>
    internal static double OverlapOf(ContactFacePoly a, ContactFacePoly b, double tolerance, out ContactPatch patch)
        => Overlap(a, b, tolerance, out patch);

    /// <summary>两个共面面的重叠面积（扣洞）。</summary>
    internal static double OverlapOf(ContactFacePoly a, ContactFacePoly b, double tolerance)
        => Overlap(a, b, tolerance, out _);

    /// <summary>
    /// 把实体的每个平面面提取成外环 + 洞环。非平面、边串不成环、或者扣洞后的面积
    /// 跟 Brep 自己量的面积对不上的面都跳过并计数。
    /// </summary>
    private static List<ContactFacePoly> CollectPlanarFaces(Solid3d solid, ContactAreaResult result)
    {
        var polys = new List<ContactFacePoly>();
        // An exception while opening or walking the Brep ends this solid. Faces already collected
        // are kept, and one skip with no category is counted.
        try
        {
            using Brep brep = new(new FullSubentityPath(new[] { solid.ObjectId },
                new SubentityId(SubentityType.Null, IntPtr.Zero)));
            // Faces are handled independently; each continue records one skip and moves on to the
            // next face.
            foreach (var face in brep.Faces)
            {
                // Only plane surfaces pass; cylinders, spheres and other curved faces are counted
                // under SkippedNotPlanar.
                if (!IsPlanar(face.Surface))
                {
                    result.Skipped++;
                    result.SkippedNotPlanar++;
                    continue;
                }

                var loops = new List<Point3d[]>();
                bool corrupt = false;
                foreach (var loop in face.Loops)
                {
                    // Edges are reduced to their end vertices, so an arc becomes a straight chord;
                    // the Brep area check further down is what rejects such faces.
                    var edges = new List<(Point3d a, Point3d b)>();
                    foreach (var edge in loop.Edges)
                    {
                        edges.Add((edge.Vertex1.Point, edge.Vertex2.Point));
                    }
                    var pts = new List<Point3d>();
                    // A loop with no edges fails and marks the whole face corrupt.
                    bool ok = edges.Count > 0;
                    if (ok)
                    {
                        // 边的顺序和方向不固定：从第一条边开始，逐条找首尾相接的边串成环。
                        var used = new bool[edges.Count];
                        // The first edge seeds the chain with both endpoints. Each later step
                        // appends the far end of an unused edge that touches the current tail.
                        pts.Add(edges[0].a);
                        pts.Add(edges[0].b);
                        used[0] = true;
                        for (int step = 1; step < edges.Count && ok; step++)
                        {
                            Point3d cur = pts[pts.Count - 1];
                            int next = -1;
                            bool reversed = false;
                            // Greedy first match within 1e-6: at a vertex shared by more than two
                            // edges, the lowest-index unused edge wins.
                            for (int e = 0; e < edges.Count; e++)
                            {
                                if (used[e]) continue;
                                if (cur.DistanceTo(edges[e].a) <= 1e-6) { next = e; reversed = false; break; }
                                if (cur.DistanceTo(edges[e].b) <= 1e-6) { next = e; reversed = true; break; }
                            }
                            // No unused edge touches the tail, so the loop is open and the whole
                            // face is rejected.
                            if (next < 0)
                            {
                                ok = false;
                                break;
                            }
                            used[next] = true;
                            pts.Add(reversed ? edges[next].a : edges[next].b);
                        }
                        // A closed chain ends where it began. For a square with 4 edges, the chain
                        // holds 5 points, and this drops the repeat, leaving 4.
                        if (ok && pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) <= 1e-6)
                        {
                            pts.RemoveAt(pts.Count - 1);
                        }
                    }
                    if (!ok)
                    {
                        corrupt = true;
                        break;
                    }
                    // A loop with one closed edge, such as a circle whose two vertices coincide,
                    // shrinks to one point here and is dropped without marking the face corrupt.
                    if (pts.Count >= 3)
                    {
                        loops.Add(pts.ToArray());
                    }
                }

                // This also catches faces whose loops were all dropped, such as a disc bounded by
                // a single circle.
                if (corrupt || loops.Count == 0)
                {
                    result.Skipped++;
                    result.SkippedCurvedOrBroken++;
                    continue;
                }

                // 面积最大的环是外边界，其它环是洞。
                int outer = 0;
                // The outer loop is the one with the largest 3D area; starting at -1 makes loop 0
                // win even when every area is zero.
                double outerArea = -1;
                for (int i = 0; i < loops.Count; i++)
                {
                    double ar = LoopArea3D(loops[i]);
                    if (ar > outerArea)
                    {
                        outerArea = ar;
                        outer = i;
                    }
                }
                if (loops.Count > result.MaxLoopsPerFace)
                {
                    result.MaxLoopsPerFace = loops.Count;
                }
                // Counts every non-outer loop, including loops of faces that the area check later
                // rejects.
                result.HolesSeen += loops.Count - 1;
                Point3d[] outerLoop = loops[outer];
                var holes = new List<Point3d[]>(loops.Count - 1);
                for (int i = 0; i < loops.Count; i++)
                {
                    if (i != outer)
                    {
                        holes.Add(loops[i]);
                    }
                }

                // Normal and Center come from the outer loop only; the hole loops share its plane
                // and reuse its frame.
                var poly = new ContactFacePoly
                {
                    Normal = NewellNormal(outerLoop),
                    Center = Centroid(outerLoop),
                    Loop = outerLoop,
                    Holes = holes.ToArray(),
                };
                // Must run before the area check, which reads U, V, AxisU and AxisV.
                Project(poly);

                // 核对：外环面积减洞面积（都在外环的投影平面上量）应等于 Brep 量出的面积，
                // 差太多说明环没提对，宁可跳过也不错算。
                double netArea = Math.Abs(SignedArea(poly.U, poly.V));
                foreach (Point3d[] h in poly.Holes)
                {
                    // Holes are projected onto the outer loop's axes so that all areas are
                    // measured in one frame.
                    double[] hu = ProjectOnto(h, poly.AxisU);
                    double[] hv = ProjectOnto(h, poly.AxisV);
                    netArea -= Math.Abs(SignedArea(hu, hv));
                }
                // Holes totalling more than the outer loop would make the value negative; it is
                // clamped so the comparison below still works.
                if (netArea < 0)
                {
                    netArea = 0;
                }
                double brepArea = 0;
                // If Brep cannot measure the face, brepArea stays 0, the check below is bypassed,
                // and the face is accepted on its polygon alone.
                try { brepArea = face.GetArea(); } catch { }

                // The allowed mismatch is 0.5% with a 1e-6 floor. A face with Brep area 100 is
                // rejected when the polygon area is off by more than 0.5, which is how arcs
                // replaced by chords are caught.
                if (brepArea > 1e-9
                    && Math.Abs(netArea - brepArea) > Math.Max(1e-6, brepArea * 5e-3))
                {
                    result.Skipped++;
                    result.SkippedCurvedOrBroken++;
                    continue;
                }
                polys.Add(poly);
            }
        }
        catch
        {
            result.Skipped++;
        }
        return polys;
    }

    private static bool IsPlanar(Autodesk.AutoCAD.Geometry.Surface surface)
    {
        // Both bounded surfaces that report IsPlane and bare Plane objects count as planar.
        return (surface is ExternalBoundedSurface bounded && bounded.IsPlane) || surface is Plane;
    }

    /// <summary>
    /// Newell's method sums edge cross terms, which keeps it stable for non-convex loops. For
    /// (0,0,0),(1,0,0),(1,1,0),(0,1,0), z sums to 2 and x, y stay 0, giving +Z.
    /// </summary>
    private static Vector3d NewellNormal(IReadOnlyList<Point3d> pts)
    {
        double x = 0;
        double y = 0;
        double z = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            Point3d a = pts[i];
            Point3d b = pts[(i + 1) % pts.Count];
            x += (a.Y - b.Y) * (a.Z + b.Z);
            y += (a.Z - b.Z) * (a.X + b.X);
            z += (a.X - b.X) * (a.Y + b.Y);
        }
        var n = new Vector3d(x, y, z);
        // A degenerate loop (collinear or repeated points) falls back to +Z instead of a zero
        // vector.
        return n.Length < 1e-12 ? Vector3d.ZAxis : n.GetNormal();
    }

    /// <summary>空间多边形环的面积：面积 = |Σ cross(p_i − p_0, p_i+1 − p_0)| / 2。</summary>
    private static double LoopArea3D(IReadOnlyList<Point3d> loop)
    {
        if (loop.Count < 3)
            return 0;
        // Fans triangles from the first vertex and sums the vectors before taking the length, so
        // the opposite-signed triangles of a non-convex loop cancel correctly.
        Point3d o = loop[0];
        Vector3d s = default;
        for (int i = 1; i < loop.Count - 1; i++)
            s += (loop[i] - o).CrossProduct(loop[i + 1] - o);
        return s.Length / 2.0;
    }

    /// <summary>
    /// Plain vertex average; its only caller passes loops that have at least three points.
    /// </summary>
    private static Point3d Centroid(IReadOnlyList<Point3d> pts)
    {
        double x = 0;
        double y = 0;
        double z = 0;
        foreach (Point3d pt in pts)
        {
            x += pt.X;
            y += pt.Y;
            z += pt.Z;
        }
        int n = pts.Count;
        return new Point3d(x / n, y / n, z / n);
    }

    private static void Project(ContactFacePoly poly)
    {
        Vector3d n = poly.Normal;
        // The helper must not be near the normal or the cross product collapses, so Z is used
        // unless the face is near horizontal, when X is used. For n = +Z this gives u = −Y and v =
        // +X.
        Vector3d helper = Math.Abs(n.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis;
        Vector3d u = helper.CrossProduct(n).GetNormal();
        Vector3d v = n.CrossProduct(u).GetNormal();
        poly.AxisU = u;
        poly.AxisV = v;
        int count = poly.Loop.Length;
        poly.U = new double[count];
        poly.V = new double[count];
        for (int i = 0; i < count; i++)
        {
            Point3d offset = poly.Loop[i];
            // Coordinates are dot products with the world points, not offsets from Center, so the
            // plane's offset along the normal is dropped here and restored by ToWorld.
            poly.U[i] = offset.X * u.X + offset.Y * u.Y + offset.Z * u.Z;
            poly.V[i] = offset.X * v.X + offset.Y * v.Y + offset.Z * v.Z;
        }
    }

    /// <summary>
    /// 求两个共面面的重叠：先求外环的交（毛面积），再减去两边各自的洞与对方外环的重叠。
    /// 算不出正确交面积（双非凸）时返回 NaN。
    /// </summary>
    private static double Overlap(ContactFacePoly a, ContactFacePoly b, double tolerance, out ContactPatch patch)
    {
        // patch stays null when NaN is returned and when the gross overlap is negligible.
        patch = null;

        // outU and outV hold the clipped outer polygon in a's frame and become the patch outline.
        double gross = OverlapOuterLoops(a, b, tolerance, out double[] outU, out double[] outV);
        if (double.IsNaN(gross))
        {
            return double.NaN;
        }

        var patch_holes = new List<Point3d[]>();
        double holesArea = 0;

        // A hole of a is subtracted only where it overlaps b's outer loop, since outside b there
        // was no contact to remove.
        foreach (Point3d[] hole in a.Holes)
        {
            double ov = HoleOverlap(hole, a.AxisU, a.AxisV, b, tolerance);
            // One hole pair that cannot be clipped makes the whole face pair NaN.
            if (double.IsNaN(ov))
            {
                return double.NaN;
            }
            if (ov > 1e-9)
            {
                holesArea += ov;
                patch_holes.Add(hole);
            }
        }
        foreach (Point3d[] hole in b.Holes)
        {
            // b's holes are also projected into a's frame and tested against a's outer loop, so
            // every area is in the same frame as gross.
            double ov = HoleOverlap(hole, a.AxisU, a.AxisV, a, tolerance);
            if (double.IsNaN(ov))
            {
                return double.NaN;
            }
            if (ov > 1e-9)
            {
                holesArea += ov;
                patch_holes.Add(hole);
            }
        }

        // Where a hole of a and a hole of b coincide, that region was subtracted once for each
        // face above, so it is added back once.
        foreach (Point3d[] ha in a.Holes)
        {
            foreach (Point3d[] hb in b.Holes)
            {
                double both = HoleOverlap(ha, a.AxisU, a.AxisV, new ContactFacePoly { Loop = hb }, tolerance);
                if (double.IsNaN(both))
                {
                    return double.NaN;
                }
                holesArea -= both;
            }
        }

        // Clamped at zero; for example, gross 10 with hole overlaps 4 and 3 gives 3.
        double net = gross - holesArea;
        if (net < 0)
        {
            net = 0;
        }

        // The patch keeps the hole loops as extracted, in world coordinates, not clipped to the
        // overlap.
        if (gross > 1e-9)
        {
            patch = new ContactPatch
            {
                Loop = ToWorld(outU, outV, a),
                Holes = patch_holes.ToArray(),
                Normal = a.Normal,
                GrossArea = gross,
                HoleArea = holesArea,
            };
        }
        return net;
    }

    /// <summary>洞环与另一面外环的重叠面积；两者都不是凸多边形时返回 NaN。</summary>
    private static double HoleOverlap(Point3d[] hole,
        Vector3d axisU, Vector3d axisV,
        ContactFacePoly other, double tolerance)
    {
        // Both loops go into the given frame and are forced counter-clockwise, because Clip needs
        // a counter-clockwise clipper.
        double[] hu = ProjectOnto(hole, axisU);
        double[] hv = ProjectOnto(hole, axisV);
        double[] ou = ProjectOnto(other.Loop, axisU);
        double[] ov = ProjectOnto(other.Loop, axisV);
        EnsureCounterClockwise(hu, hv);
        EnsureCounterClockwise(ou, ov);

        // Whichever polygon is convex becomes the clipper and the other becomes the subject, since
        // Sutherland–Hodgman is exact only with a convex clipper.
        if (IsConvex(hu, hv, tolerance))
            return Math.Abs(SignedArea(Clip(ou, ov, hu, hv)));
        if (IsConvex(ou, ov, tolerance))
            return Math.Abs(SignedArea(Clip(hu, hv, ou, ov)));
        return double.NaN;
    }

    /// <summary>
    /// 两个外环在 a 的投影平面上的交面积，并输出交多边形。至少一个是凸多边形才能算，否则返回 NaN。
    /// </summary>
    private static double OverlapOuterLoops(ContactFacePoly a, ContactFacePoly b,
        double tolerance, out double[] outU, out double[] outV)
    {
        outU = Array.Empty<double>();
        outV = Array.Empty<double>();

        // b's outer loop is projected fresh onto a's axes on every call, while a reuses its stored
        // U and V.
        double[] bu = ProjectOnto(b.Loop, a.AxisU);
        double[] bv = ProjectOnto(b.Loop, a.AxisV);
        // These reverse the stored U and V arrays in place. The change persists on the face for
        // later pairs, and a later call finds the arrays already counter-clockwise.
        EnsureCounterClockwise(a);
        EnsureCounterClockwise(b);
        EnsureCounterClockwise(bu, bv);

        // The tolerance also serves as the convexity threshold, so near-straight corners are
        // ignored.
        bool ac = IsConvex(a.U, a.V, tolerance);
        bool bc = IsConvex(bu, bv, tolerance);

        // Containment shortcuts: if every vertex of one loop lies inside the other, convex loop,
        // the overlap is the inner loop itself and no clipping is done.
        if (ac && AllInside(bu, bv, a.U, a.V)) { outU = bu; outV = bv; return Math.Abs(SignedArea(bu, bv)); }
        if (bc && AllInside(a.U, a.V, bu, bv)) { outU = a.U; outV = a.V; return Math.Abs(SignedArea(a.U, a.V)); }

        // Otherwise the convex loop clips the other; when both are convex, a is the clipper.
        if (ac)
        {
            var p = Clip(bu, bv, a.U, a.V);
            Store(p, out outU, out outV);
            return Math.Abs(SignedArea(p));
        }
        if (bc)
        {
            var p = Clip(a.U, a.V, bu, bv);
            Store(p, out outU, out outV);
            return Math.Abs(SignedArea(p));
        }

        // Neither loop is convex, so no exact clip is available.
        return double.NaN;
    }

    private static void Store(List<(double u, double v)> poly, out double[] u, out double[] v)
    {
        // A null list yields empty arrays.
        int n = poly?.Count ?? 0;
        u = new double[n];
        v = new double[n];
        for (int i = 0; i < n; i++)
        {
            u[i] = poly[i].u; v[i] = poly[i].v;
        }
    }

    /// <summary>把投影平面上的 (u,v) 坐标换回世界坐标。</summary>
    private static Point3d[] ToWorld(double[] u, double[] v, ContactFacePoly plane)
    {
        if (u == null || v == null || u.Length == 0)
            return Array.Empty<Point3d>();
        Vector3d n = plane.Normal;
        // d is the plane's distance from the origin along the normal. For a face at z = 5 with
        // normal +Z, u = −Y and v = X, the point (u,v) = (−3, 2) maps back to (2, 3, 5).
        double d = plane.Center.X * n.X + plane.Center.Y * n.Y + plane.Center.Z * n.Z;
        Vector3d au = plane.AxisU, av = plane.AxisV;
        var pts = new Point3d[u.Length];
        for (int i = 0; i < u.Length; i++)
        {
            pts[i] = new Point3d(
                u[i] * au.X + v[i] * av.X + d * n.X,
                u[i] * au.Y + v[i] * av.Y + d * n.Y,
                u[i] * au.Z + v[i] * av.Z + d * n.Z);
        }
        return pts;
    }

    /// <summary>(sx, sy) 的全部顶点是否都在逆时针凸多边形 (cx, cy) 内（含边上）。</summary>
    private static bool AllInside(double[] sx, double[] sy, double[] cx, double[] cy)
    {
        int n = cx.Length;
        for (int e = 0; e < n; e++)
        {
            int f = (e + 1) % n;
            double ex = cx[e], ey = cy[e];
            double dx = cx[f] - ex, dy = cy[f] - ey;
            for (int t = 0; t < sx.Length; t++)
            {
                // This is the cross product of the edge with the vertex offset. A negative value
                // means the vertex is right of a counter-clockwise edge, so outside; the 1e-6
                // slack lets vertices on the edge count as inside.
                if (dx * (sy[t] - ey) - dy * (sx[t] - ex) < -1e-6) return false;
            }
        }
        return true;
    }

    /// <summary>把点投影到一根轴上。</summary>
    private static double[] ProjectOnto(Point3d[] points, Vector3d axis)
    {
        var r = new double[points.Length];
        for (int i = 0; i < points.Length; i++)
        {
            Point3d p = points[i];
            r[i] = p.X * axis.X + p.Y * axis.Y + p.Z * axis.Z;
        }
        return r;
    }

    private static void EnsureCounterClockwise(double[] xs, double[] ys)
    {
        // Reverses both arrays together so the points stay paired; the caller's arrays are changed
        // in place.
        if (SignedArea(xs, ys) < 0) { Array.Reverse(xs); Array.Reverse(ys); }
    }

    /// <summary>把面的 (U,V) 坐标调成逆时针顺序。</summary>
    private static void EnsureCounterClockwise(ContactFacePoly poly)
    {
        if (SignedArea(poly.U, poly.V) < 0) { Array.Reverse(poly.U); Array.Reverse(poly.V); }
    }

    private static bool IsConvex(double[] xs, double[] ys, double tolerance)
    {
        int n = xs.Length;
        // Fewer than 3 points is never convex, which sends the caller to its fallback or to NaN.
        if (n < 3) return false;
        int sign = 0;
        for (int e = 0; e < n; e++)
        {
            int f = (e + 1) % n, g = (e + 2) % n;
            // This is the turn at vertex f. Turns whose cross value is no larger than tolerance
            // squared are treated as straight; with tolerance 1.0, that means any value up to 1.0.
            double cross = (xs[f] - xs[e]) * (ys[g] - ys[f]) - (ys[f] - ys[e]) * (xs[g] - xs[f]);
            if (Math.Abs(cross) <= tolerance * tolerance) continue;
            int dir = Math.Sign(cross);
            // All remaining turns must share one sign; either sign is accepted, so a clockwise
            // convex polygon also passes.
            if (sign == 0) sign = dir;
            else if (sign != dir) return false;
        }
        return true;
    }

    /// <summary>Sutherland–Hodgman 裁剪：用逆时针凸多边形 (cx, cy) 裁剪多边形 (sx, sy)。</summary>
    private static List<(double u, double v)> Clip(
        double[] sx, double[] sy, double[] cx, double[] cy)
    {
        // Starts from the subject polygon and cuts it by one clip edge at a time; an empty result
        // stops the loop early.
        var result = new List<(double, double)>(sx.Length);
        for (int i = 0; i < sx.Length; i++)
            result.Add((sx[i], sy[i]));

        int m = cx.Length;
        for (int e = 0; e < m && result.Count > 0; e++)
        {
            // The edge runs from (ex, ey) to (nx, ny); with a counter-clockwise clipper, the
            // inside is to its left.
            var clip = (nx: cx[(e + 1) % m], ny: cy[(e + 1) % m], ex: cx[e], ey: cy[e]);
            var next = new List<(double, double)>(result.Count + 2);
            int n = result.Count;
            for (int j = 0; j < n; j++)
            {
                (double, double) cur = result[j];
                (double, double) prev = result[(j + n - 1) % n];
                // Each subject edge has four cases: in→in keeps cur; out→in adds the crossing,
                // then cur; in→out adds only the crossing; out→out adds nothing. The square
                // (0,0)–(2,2) cut by the edge (1,0)→(1,2) keeps x ≤ 1, so area 2.
                bool is_curr_in = IsInside(cur, clip), is_prev_in = IsInside(prev, clip);
                if (is_curr_in)
                {
                    if (!is_prev_in)
                        next.Add(Intersect(prev, cur, (clip.ex, clip.ey), (clip.nx, clip.ny)));
                    next.Add(cur);
                }
                else if (is_prev_in)
                {
                    next.Add(Intersect(prev, cur, (clip.ex, clip.ey), (clip.nx, clip.ny)));
                }
            }
            result = next;
        }
        return result;
    }

    private static (double, double) Intersect(
        (double u, double v) p1, (double u, double v) p2,
        (double u, double v) q1, (double u, double v) q2)
    {
        double a1 = p2.u - p1.u, b1 = p2.v - p1.v;
        double a2 = q2.u - q1.u, b2 = q2.v - q1.v;
        // den is the 2D cross product of the two directions; near zero means the lines are
        // parallel.
        double den = a1 * b2 - b1 * a2;
        if (Math.Abs(den) < 1e-12) return p2; // 几乎平行 —— 直接取线段终点
        // t is the parameter along p1→p2 where the infinite clip line is crossed, so the result is
        // p1 + t(p2 − p1).
        double t = ((q1.u - p1.u) * b2 - (q1.v - p1.v) * a2) / den;
        return (p1.u + t * a1, p1.v + t * b1);
    }

    private static double SignedArea(double[] xs, double[] ys)
    {
        // Fewer than 3 points gives 0, so degenerate polygons never add area.
        if (xs == null || ys == null || xs.Length < 3) return 0;
        double sum = 0;
        for (int i = 0; i < xs.Length; i++)
        {
            int j = (i + 1) % xs.Length;
            // Shoelace term; for (0,0),(2,0),(2,2),(0,2), the terms sum to 8, giving +4 in this
            // counter-clockwise order and −4 when reversed.
            sum += xs[i] * ys[j] - xs[j] * ys[i];
        }
        return sum / 2.0;
    }

    /// <summary>多边形的有符号面积（shoelace），逆时针为正。</summary>
    private static double SignedArea(IReadOnlyList<(double u, double v)> polygon)
    {
        // An empty clip result gives 0 here, which drops a non-overlapping pair.
        if (polygon == null || polygon.Count < 3)
            return 0;
        double sum = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            (double u, double v) p = polygon[i];
            (double u, double v) q = polygon[(i + 1) % polygon.Count];
            sum += p.u * q.v - q.u * p.v;
        }
        return sum / 2.0;
    }

    /// <summary>点是否位于裁剪边（从 (ex, ey) 到 (nx, ny)）的左侧；落在边上（容差 1e-6 内）也算内侧。</summary>
    private static bool IsInside((double u, double v) p, in
        (double nx, double ny, double ex, double ey) e)
    {
        // The same left-of-edge test as AllInside, with the same 1e-6 slack.
        return (e.nx - e.ex) * (p.v - e.ey) - (e.ny - e.ey) * (p.u - e.ex) >= -1e-6;
    }

    /// <summary>已计入的共面面对（用于薄片双面去重）。</summary>
    internal struct AcceptedFacePair
    {
        /// <summary>
        /// Center of the first face, and normal, center and net area of the second face in an
        /// accepted pair; these four are all that deduplication compares.
        /// </summary>
        public Point3d Center;
        public Vector3d OtherNormal;
        public Point3d OtherCenter;
        public double Area;
    }
}
