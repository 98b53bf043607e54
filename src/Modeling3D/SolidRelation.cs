/*
 * Decides how two solids relate by trying tests from cheapest and most exact to least exact: an
 * extents gap test, then a separating-axis test when both solids reduce to convex polyhedra, then
 * closed-form cylinder tests, then the geometry kernel's interference check, and finally an
 * extents-only guess. Each path returns at once with a SolidRelationResult whose Method and Exact
 * fields record which test decided it. Gap, Depth, TrueDistance and PenetrationLength are set only
 * by the paths that can measure them. ConvexBody and CylinderBody values are built once in Between
 * and passed to every later helper.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>
/// 込表四种关系 —— 判不了就明说，永远不靠包围盒盖章「准确」。
/// 和 <see cref="SolidContact.Between"/> 的区别：那个是**面级**取证（从拓扑读法向、读坐标），
/// 这个是**体级**判定（确实存在共享表面/包含/相交），两件事都要，一件不能反过来顶。
/// </summary>
public static class SolidRelation
{
    /// <summary>
    /// Tolerance is in drawing units and widens every boundary: a gap or overlap within ±tolerance
    /// counts as Touching. useKernel=false skips the kernel path and goes straight from the
    /// cylinder checks to the extents fallback.
    /// </summary>
    public static SolidRelationResult Between(Solid3d a, Solid3d b, double tolerance = 1.0, bool useKernel = true)
    {
        // Guards run in order: null solid, no ObjectId, erased solid, unreadable extents. Each
        // returns Unsupported with Kind set and nothing measured, so callers must test Kind before
        // reading Gap or Depth.
        var result = new SolidRelationResult();
        if (a == null || b == null)
        {
            result.Kind = RelationKind.Unsupported; result.Note = "实体为空"; return result;
        }
        if (a.ObjectId.IsNull || b.ObjectId.IsNull)
        {
            result.Kind = RelationKind.Unsupported; result.Note = "实体未驻留数据库"; return result;
        }
        if (a.IsErased || b.IsErased)
        {
            // 被删了再量 = 垃圾进垃圾出；明说，别给 Separated 当成「已经分离」
            result.Kind = RelationKind.Unsupported; result.Note = "实体已被删除（IsErased）—— 判不了，不要当成「分离」"; return result;
        }

        // GeometricExtents can throw for some solids; the catch turns that into Unsupported
        // instead of letting one bad entity abort the caller.
        Extents3d boxA, boxB;
        try
        {
            boxA = a.GeometricExtents;
            boxB = b.GeometricExtents;
        }
        catch (Exception ex)
        {
            result.Kind = RelationKind.Unsupported; result.Note = "包围盒取不到：" + ex.Message; return result;
        }

        // ── 包围盒先分离 → 必然分离 ──
        var gapX = Math.Max(boxA.MinPoint.X - boxB.MaxPoint.X, boxB.MinPoint.X - boxA.MaxPoint.X);
        var gapY = Math.Max(boxA.MinPoint.Y - boxB.MaxPoint.Y, boxB.MinPoint.Y - boxA.MaxPoint.Y);
        var gapZ = Math.Max(boxA.MinPoint.Z - boxB.MaxPoint.Z, boxB.MinPoint.Z - boxA.MaxPoint.Z);
        // Only the largest per-axis gap is compared with tolerance. If any axis clears it, the
        // solids cannot meet, because each solid lies inside its own box.
        if (Math.Max(gapX, Math.Max(gapY, gapZ)) > tolerance)
        {
            var dx = Math.Max(0, gapX);
            var dy = Math.Max(0, gapY);
            var dz = Math.Max(0, gapZ);
            // Negative gaps are clamped to 0 first, so only separated axes count. With gapX=3,
            // gapY=4 and gapZ negative: √(9+16+0) = 5, and Axis becomes Y because 4 is the largest
            // gap.
            var euclid = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            result.Kind = RelationKind.Separated;
            result.Gap = euclid;
            result.TrueDistance = euclid;
            result.Axis = gapX >= gapY && gapX >= gapZ ? Vector3d.XAxis :
                          gapY >= gapZ ? Vector3d.YAxis : Vector3d.ZAxis;
            result.Method = "AABB";
            result.Exact = false;
            // The diagonal wording is chosen only when both X and Y are separated. A case
            // separated in X and Z alone gets the projected-gap note, although euclid still
            // includes both.
            result.Note = dx > 0 && dy > 0
                ? $"包围盒已分离（实体必然分离）：对角距离 {euclid:0.##}。实体是轴对齐盒时即真值，斜置/异形时是**下界**"
                : "包围盒已分离（实体必然分离）；距离即投影间隙";
            return result;
        }

        // ── 包围盒重叠 → 真判断 ──
        var convexA = TryBuildConvex(a, out var ba, out var whyA);
        var convexB = TryBuildConvex(b, out var bb, out var whyB);

        if (convexA && convexB)
        {
            // For two convex bodies whose face normals are all on X, Y or Z, the separating axes
            // are just the three world axes, so the box overlap is the exact answer. FromAabb
            // reports it with Exact=true.
            if (IsAxisAligned(ba) && IsAxisAligned(bb))
                return FromAabb(boxA, boxB, tolerance);   // 分离轴理论的直接结论，不是退化
            return Sat(ba, bb, tolerance);
        }

        // ── 圆柱/管 ──
        var isCyl1 = SolidCylinder.TryBuild(a, out var c1, out var why1);
        var isCyl2 = SolidCylinder.TryBuild(b, out var c2, out var why2);
        if (isCyl1 && isCyl2) return CylinderVsCylinder(c1, c2, tolerance);
        if (isCyl1 && convexB) return CylinderVsConvex(c1, bb, tolerance, bodyIsFirst: false);
        if (isCyl2 && convexA) return CylinderVsConvex(c2, ba, tolerance, bodyIsFirst: true);

        // ── 离散不出来 → 内核判定（覆盖非凸/带洞/曲面）──
        // 放在所有自研路径之后：它们覆盖的情形已经是确定值，不该把确定值换成内核的布尔结果。
        // 这里只做**相交/不相交**的补位。
        if (useKernel && TryKernelDecide(a, b, tolerance, out var viaKernel))
        {
            return viaKernel;
        }

        // The note lists only the reasons of the tests that failed: the reason of a solid that did
        // build as convex is replaced by an empty string. Cylinder reasons are added only when
        // neither solid was a cylinder.
        return AabbFallback(boxA, boxB, tolerance, (convexA ? "" : whyA) + " / " + (convexB ? "" : whyB) +
                (isCyl1 || isCyl2 ? "" : " / 圆柱：" + why1 + " " + why2));
    }

    /// <summary>
    /// 经 ACIS 内核判相交 —— 补自研离散化判不了的形体（非凸、挖孔、带洞、复杂曲面）。
    ///
    /// 分层理由：自研路线要的是**深度值**，SAT 给得出；内核给的是**布尔判定**，
    /// 不给深度。所以这里只接管**自研判不到**的情形。
    ///
    /// 内核无容差，「挨着」查不出 —— 相切由**面级**判定兜。
    /// 内核异常 / 不支持的实体类型 → 返回 false，退回自研路径。
    /// </summary>
    private static bool TryKernelDecide(Solid3d a, Solid3d b, double tolerance, out SolidRelationResult result)
    {
        // Every return true hands back a finished result. Only an exception returns false, and
        // then Between moves on to the extents fallback.
        result = null;
        try
        {
            // CheckInterference is a yes/no answer. Depth and Gap are set to NaN just below so
            // that code summing quantities cannot mistake a missing value for zero.
            var hits = a.CheckInterference(b);
            result = new SolidRelationResult
            {
                Method = "Kernel(ACIS)",
                Exact = true,
                Kind = hits ? RelationKind.Intersecting : RelationKind.Unsupported,
                Depth = double.NaN, Gap = double.NaN          // 内核不给，不能当 0 用
            };
            if (hits)
            {
                result.Note = "ACIS 内核判**相交**（覆盖非凸/带洞/曲面）。深度未给 —— 要深度请配合 SAT，或量交集体积";
                return true;
            }
            // 内核判**不相交**不代表「分离」：面贴面、线贴面时内核判 False。
            // 判成 Separated 会让调用方直接 return（跳过穿孔/关系判定）。
            // 所以**再叫一次面级判定**：面贴合就认 Touching。
            var contact = SolidContact.Between(a, b, tolerance);
            // Both a matched face pair and a non-negligible area are required. A zero-area pair
            // (edge or point contact) stays in the "not intersecting, cannot tell" branch.
            if (contact.Pairs > 0 && contact.Area > 1e-9)
            {
                result.Kind = RelationKind.Touching;
                result.Gap = 0;
                result.Note = $"ACIS 内核判不相交，但面级贴合面积 {contact.Area:0.###} → 判**相切**" +
                              "（内核只认体积交叠，贴面不算相交）";
                return true;
            }
            // 内核判不相交 + 面级没量到贴合 → 不改关系类型，明说判不了、净距未给：
            // 宁可说「不知」，不能让调用方把它当成已分离而跳过另一道判定。
            result.Note = contact.Skipped > 0
                ? $"ACIS 内核判**不相交**（覆盖非凸/带洞/曲面）。**净距未给**；" +
                  $"面级也算不出（{contact.Skipped} 个面被跳过）—— 无法确认是否贴着，不要当成" +
                  "「已分离无扣减」"
                : "ACIS 内核判**不相交**（覆盖非凸/带洞/曲面）。**净距未给** —— 要净距请走 SolidDistance；另外内核无容差，容差内相切也会判成不相交";
            // It still returns true with Kind left Unsupported. The kernel did decide, so Between
            // must not go on and replace this answer with the extents guess.
            return true;
        }
        catch
        {
            // Resets result so the caller never sees a half-filled object from the try block.
            result = null;
            return false;      // 不支持的实体类型 / 内核异常 → 退回自研路径
        }
    }

    // ---------- 相交/相切（SAT） ----------

    /// <summary>
    /// SAT —— 凸体的精确判定（分离轴理论）。
    ///
    /// 候选轴 = 两体的面法向 + 两体边方向的两两叉积：只用面法向会把边对边相离的情形误判成相交。
    /// 相离时投影间隙只是**下界**，真实最短距离另由 GJK 给出。
    /// </summary>
    static SolidRelationResult Sat(ConvexBody a, ConvexBody b, double tolerance)
    {
        // Exact=true holds for every outcome here. Gap, though, is a projected value; TrueDistance
        // carries the true separation.
        var result = new SolidRelationResult { Method = "SAT", Exact = true };
        var axes = CollectAxes(a, b);
        result.AxesTested = axes.Count;

        // bestOverlap tracks the thinnest overlap over all axes. Pushing the bodies apart along
        // that axis takes the least movement, which is why it becomes Depth.
        double bestOverlap = double.MaxValue;
        Vector3d bestAxis = Vector3d.ZAxis;

        foreach (var axis in axes)
        {
            Project(a.Vertices, axis, out var min1, out var max1);
            Project(b.Vertices, axis, out var min2, out var max2);
            // Overlap of the two projected intervals. Example: a projects to [0,5] and b to [7,9],
            // so overlap = 5 − 7 = −2; with tolerance 1 that is below −1, so the pair is Separated
            // with Gap 2.
            var overlap = Math.Min(max1, max2) - Math.Max(min1, min2);

            // The loop stops at the first axis that separates beyond tolerance, so Axis is the
            // first such axis found, not the widest gap.
            if (overlap < -tolerance)
            {
                result.Kind = RelationKind.Separated;
                result.Gap = -overlap;
                // 投影间隙是**下界**，不是真距离 —— 拿 GJK 补上真实最短距离
                result.TrueDistance = SolidDistance.Between(a, b);
                result.Axis = axis;
                result.Note = $"投影间隙 {result.Gap:0.##}（下界）；真实最短距离 {result.TrueDistance:0.##}（GJK）";
                return result;
            }
            if (overlap < bestOverlap)
            {
                bestOverlap = overlap;
                bestAxis = axis;
            }
        }

        result.Axis = bestAxis;
        // An overlap between −tolerance and +tolerance on every axis counts as contact. Because
        // bestOverlap can be slightly negative here, Depth is forced to 0 rather than copied.
        if (bestOverlap <= tolerance)
        {
            result.Kind = RelationKind.Touching;
            result.Depth = 0;
            result.Note = "所有候选轴都重叠，但最薄处不超容差（贴面/贴边/贴角）";
        }
        else
        {
            result.Kind = RelationKind.Intersecting;
            result.Depth = bestOverlap;
            result.Note = "所有候选轴都重叠：**体积相交**；Depth = 把两者推开所需的最短距离";
        }
        return result;
    }

    static List<Vector3d> CollectAxes(ConvexBody a, ConvexBody b)
    {
        // Axes are stored normalized and without near-parallel duplicates. Face normals go in
        // first, so they are never dropped by the cap that follows.
        var list = new List<Vector3d>(a.FaceNormals.Length + b.FaceNormals.Length + 16);
        static void Add(List<Vector3d> l, Vector3d v)
        {
            // Parallel edges give a zero cross product, which defines no axis, so it is skipped.
            if (v.Length < 1e-9) return;
            v = v.GetNormal();
            foreach (var e in l)
                if (Math.Abs(e.DotProduct(v)) > 0.9999) return;    // 去近重复
            l.Add(v);
        }
        foreach (var n in a.FaceNormals) Add(list, n);
        foreach (var n in b.FaceNormals) Add(list, n);
        foreach (var da in a.EdgeDirections)
            foreach (var db in b.EdgeDirections)
                if (list.Count < 200) Add(list, da.CrossProduct(db));

        return list;
    }

    static void Project(Point3d[] points, Vector3d axis, out double min, out double max)
    {
        // Starts min and max at the opposite extremes, so an empty array yields min > max. Callers
        // always pass at least four vertices, which TryBuildConvex enforces.
        min = double.MaxValue;
        max = double.MinValue;
        foreach (var p in points)
        {
            // The dot product of the point with the axis, written out. Axes are unit length, so
            // the value is a distance along the axis.
            var v = p.X * axis.X + p.Y * axis.Y + p.Z * axis.Z;
            if (v < min) min = v;
            if (v > max) max = v;
        }
    }

    /// <summary>把实体收成 <see cref="ConvexBody"/>；任一条不满足直接 false（留给 AABB 兜）。</summary>
    internal static bool TryBuildConvex(Solid3d solid, out ConvexBody body, out string why)
    {
        body = null;
        why = null;

        // The probe only collects skip counts from PlanarFaces. A single curved, curve-edged or
        // multi-loop face rules out the convex model.
        var probe = new ContactAreaResult();
        var faces = SolidContact.PlanarFaces(solid, probe);
        if (probe.Skipped > 0)
        {
            why = $"有 {probe.Skipped} 个面不是平面/直线边/无洞（曲面 {probe.SkippedNotPlanar} / " +
                  $"曲边 {probe.SkippedCurvedOrBroken} / 带洞 {probe.SkippedMultiLoop}）";
            return false;
        }
        if (faces.Count < 4)
        {
            why = $"平面面只有 {faces.Count} 个，不像多面体";
            return false;
        }

        // 顶点去重
        static (long, long, long) Key(Point3d p) => ((long)Math.Round(p.X / 1e-4),
            (long)Math.Round(p.Y / 1e-4), (long)Math.Round(p.Z / 1e-4));

        var verts = new List<Point3d>();
        var dict = new Dictionary<(long, long, long), int>();
        var normals = new List<Vector3d>();
        var edges = new List<Vector3d>();

        foreach (var f in faces)
        {
            normals.Add(f.Normal);
            var loop = f.Loop;
            for (int i = 0; i < loop.Length; i++)
            {
                var k = Key(loop[i]);
                // The dictionary value (the index) is never read; only membership matters. Edges
                // are gathered for every face loop, so each shared edge appears twice until
                // Dedupe.
                if (!dict.ContainsKey(k)) { dict[k] = verts.Count; verts.Add(loop[i]); }
                var d = loop[(i + 1) % loop.Length] - loop[i];
                if (d.Length > 1e-9) edges.Add(d.GetNormal());
            }
        }
        if (verts.Count < 4)
        {
            why = "顶点不足 4 个";
            return false;
        }

        // ── 凸性证法：所有顶点都得落在每个面平面的同一侧 ──
        foreach (var face in faces)
        {
            var n = face.Normal;
            var p = face.Center;
            double maxSide = double.MinValue;
            double minSide = double.MaxValue;
            foreach (var v in verts)
            {
                var d = v - p;
                var s = d.DotProduct(n);
                if (s > maxSide) maxSide = s;
                if (s < minSide) minSide = s;
            }
            // The 1e-3 band lets slightly noisy coordinates pass. Vertices may sit on either side
            // of a face plane by up to that much and the body still counts as convex.
            if (maxSide > 1e-3 && minSide < -1e-3)   // 既有顶点在此面外侧、又有顶点在内侧 → 非凸
            {
                why = "实体不是凸多面体（有顶点落在某个面的两侧：凹角/带洞/布尔差）";
                return false;
            }
        }

        // 法向朝外：和「多面体中心 → 该面中心」同向
        var centroid = Centroid(verts);
        var outN = new Vector3d[normals.Count];
        var outP = new Point3d[normals.Count];
        for (int i = 0; i < normals.Count; i++)
        {
            var face = faces[i];
            outP[i] = face.Center;
            var dir = centroid - face.Center;
            // A positive dot product means the normal points from the face toward the centroid,
            // that is inward, so it is negated. Later signed-distance tests depend on every normal
            // pointing outward.
            outN[i] = (dir.DotProduct(normals[i]) > 0) ? -normals[i] : normals[i];
        }

        body = new ConvexBody
        {
            Vertices = verts.ToArray(),
            FaceNormals = outN,
            FaceCenters = outP,
            EdgeDirections = Dedupe(edges),
            Box = solid.GeometricExtents,
        };
        return true;
    }

    static Point3d Centroid(List<Point3d> vertices)
    {
        double sx = 0, sy = 0, sz = 0;
        foreach (var p in vertices) { sx += p.X; sy += p.Y; sz += p.Z; }
        // Math.Max(1, …) avoids division by zero on an empty list. Callers have already rejected
        // fewer than four vertices.
        var n = Math.Max(1, vertices.Count);
        return new Point3d(sx / n, sy / n, sz / n);
    }

    static Vector3d[] Dedupe(List<Vector3d> dirs)
    {
        var list = new List<Vector3d>(dirs.Count);
        foreach (var d in dirs)
        {
            bool dup = false;
            foreach (var e in list)
                if (Math.Abs(e.DotProduct(d)) > 0.9999) { dup = true; break; }
            if (!dup) list.Add(d);
        }
        return list.ToArray();
    }

    // ---------- 圆柱/管 ----------

    static SolidRelationResult CylinderVsConvex(CylinderBody cylinder, ConvexBody body,
        double tolerance, bool bodyIsFirst)
    {
        // 轴对齐圆柱 vs 轴对齐体：走精确的轴向 + 径向间隙计算；
        // 非轴对齐凸体才要用胶囊模型近似。所以走轴对齐分支只在两条件都满足时成立。
        if (cylinder.IsAxisAligned && IsAxisAligned(body))
            return CylinderVsAlignedBox(cylinder, body.Box, tolerance);

        var result = CylinderVsConvexCapsule(cylinder, body, tolerance);
        result.Exact = false;     // 胶囊近似 —— 代价/影响要用的话得知道这是近似值
        // The capsule's own note is kept and this caveat is appended, so the reader sees both the
        // measured numbers and the approximation warning.
        result.Note = result.Note + "；凸体非轴对齐 → 用胶囊模型近似（端面处多算一个半径），可能误报相交";
        return result;
    }

    /// <summary>
    /// 轴对齐圆柱 vs 轴对齐体 —— 精确判定（这是管子最常见的形态：X 向的管）。
    /// 不能直接套 <see cref="FromAabb"/>：它算的是三轴区间的盒-盒关系，对管会**少算一个径向分量**
    /// （管的轴以外距离 = max(0, √(δy²+δz²) − R)），斜对角的间距会被当成 0 。
    /// </summary>
    static SolidRelationResult CylinderVsAlignedBox(CylinderBody cylinder, Extents3d box, double tolerance)
    {
        var result = new SolidRelationResult { Method = "Cyl-vs-Box", Exact = true };

        // 轴是 X/Y/Z 之一（轴对齐 → 有且仅有一轴），取分量最大的那轴
        var axis = cylinder.Axis;
        var ax = Math.Abs(axis.X); var ay = Math.Abs(axis.Y); var az = Math.Abs(axis.Z);
        // For an axis-aligned pipe one component is about 1. Ties go to X, then Y.
        int mainAxis = ax >= ay && ax >= az ? 0 : (ay >= az ? 1 : 2);

        // 轴向区间（沿主轴：管的区间 + 体在该轴上的区间）
        double segMin = Coord(cylinder.Start, mainAxis);
        double segMax = Coord(cylinder.End, mainAxis);
        // Start and End may come in either order along the main axis, so they are swapped to give
        // a proper interval.
        if (segMin > segMax) { var t = segMin; segMin = segMax; segMax = t; }
        double boxMin = CoordMin(box, mainAxis);
        double boxMax = CoordMax(box, mainAxis);

        // 轴向间隙 + 重叠长度
        double overlap = Math.Max(0, Math.Min(segMax, boxMax) - Math.Max(segMin, boxMin));
        // Negative axialGap means the pipe and box share that much axial length. Example: pipe X
        // [0,10], box X [5,20], overlap 5, axialGap −5.
        double axialGap = overlap > 0 ? -overlap : Math.Max(boxMin - segMax, segMin - boxMax);

        // 径向：轴线到体截面在两个垂直方向上的间距
        int perp1 = (mainAxis + 1) % 3, perp2 = (mainAxis + 2) % 3;
        double cy = Coord(cylinder.Start, perp1);
        double cz = Coord(cylinder.Start, perp2);
        // Each pair gives the axis's distance below the box's minimum and above its maximum.
        // Example: axis at y=0 with the box at Y [3,6] gives low 3, high −6, so perpGap1 = 3.
        double lowPerp1 = CoordMin(box, perp1) - cy, hiPerp1 = cy - CoordMax(box, perp1);
        double lowPerp2 = CoordMin(box, perp2) - cz, hiPerp2 = cz - CoordMax(box, perp2);
        double perpGap1 = Math.Max(lowPerp1, Math.Max(0, hiPerp1)), perpGap2 = Math.Max(lowPerp2, Math.Max(0, hiPerp2));
        // Continuing the example: Z span [−1,1] around z=0 gives perpGap2 = 0, so radialGap = √9 −
        // 1 = 2 for R = 1. The pipe is 2 units clear, which is Separated at tolerance 1.
        double radialGap = Math.Sqrt(perpGap1 * perpGap1 + perpGap2 * perpGap2) - cylinder.Radius;

        // Only positive gaps add to the distance. A pipe already sharing axial length with the box
        // is measured by its radial gap alone.
        double extGap = Math.Max(0, axialGap), radGap = Math.Max(0, radialGap);
        var euclid = Math.Sqrt(extGap * extGap + radGap * radGap);

        if (euclid > tolerance)
        {
            result.Kind = RelationKind.Separated;
            result.Gap = euclid;
            result.TrueDistance = euclid;
            result.Axis = mainAxis == 0 ? Vector3d.XAxis : (mainAxis == 1 ? Vector3d.YAxis : Vector3d.ZAxis);
            result.Note = $"轴向间隙 {axialGap:0.##} / 径向间隙 {radialGap:0.##} → 真实最短距离 {euclid:0.##}";
            return result;
        }

        var axialOver = Math.Max(0, -axialGap);
        if (axialOver > 0) result.PenetrationLength = axialOver;
        // The smaller of axial and radial penetration. Example: box Y [−0.5,6] gives radialGap = 0
        // − 1 = −1 and axialGap −5, so depth 1. That is Intersecting at tolerance 0.5, but
        // Touching at the default 1.0.
        var depth = Math.Min(-axialGap, -radialGap);
        if (depth > tolerance)
        {
            result.Kind = RelationKind.Intersecting;
            result.Depth = depth;
            result.Axis = mainAxis == 0 ? Vector3d.XAxis : (mainAxis == 1 ? Vector3d.YAxis : Vector3d.ZAxis);
            result.Note = $"相交：轴向穿入 {-axialGap:0.##} / 径向侵入 {-radialGap:0.##}，" +
                          $"深度取先挤穿的那一向 {depth:0.##}";
        }
        else
        {
            result.Kind = RelationKind.Touching;
            result.Note = $"相切（轴向 {axialGap:0.##} / 径向 {radialGap:0.##}，都在容差内）";
        }
        return result;
    }

    static double Coord(Point3d p, int axis) => axis == 0 ? p.X : (axis == 1 ? p.Y : p.Z);
    static double CoordMin(Extents3d b, int axis) => axis == 0 ? b.MinPoint.X : (axis == 1 ? b.MinPoint.Y : b.MinPoint.Z);
    static double CoordMax(Extents3d b, int axis) => axis == 0 ? b.MaxPoint.X : (axis == 1 ? b.MaxPoint.Y : b.MaxPoint.Z);

    /// <summary>
    /// 圆柱（胶囊） vs 凸体 —— 轴线段到凸体的距离（三分搜索）减半径，
    /// 得出侵入 / 相切 / 分离。
    /// </summary>
    static SolidRelationResult CylinderVsConvexCapsule(CylinderBody cylinder, ConvexBody body, double tolerance)
    {
        var result = new SolidRelationResult { Method = "Cyl-vs-Convex(胶囊近似)", Exact = true };

        var axisDist = SegmentDistanceToConvex(cylinder.Start, cylinder.End, body, out var closest, out var t);
        // Outside the body, SignedDistance is the largest plane distance, so axisDist is that
        // measure and not a true Euclidean distance. Subtracting R models the pipe as a capsule,
        // rounded at both ends.
        var surfGap = axisDist - cylinder.Radius;          // <0：表面已侵入；=0：切；>0：分离
        closest -= NearestFaceNormal(body, closest);       // 沿最近面外法向往体内移一单位 → 轴点指向凸体的方向

        if (surfGap < -tolerance)
        {
            result.Kind = RelationKind.Intersecting;
            // PenetrationLength is computed only in this branch. Touching and Separated results
            // leave it unset.
            result.Depth = -surfGap;                       // 表面沿最近点法向要推多远才脱出
            result.Axis = ClosestAxis(cylinder, closest, t);
            result.PenetrationLength = AxisLengthInside(cylinder, body);   // 侵入长度
            result.Note = $"圆柱表面侵入 {-surfGap:0.##}（轴到体 {axisDist:0.##}，R {cylinder.Radius:0.##}）；" +
                          "Depth 是侵入深度，不是分离位移";
        }
        else if (surfGap <= tolerance)
        {
            result.Kind = RelationKind.Touching;
            result.Axis = ClosestAxis(cylinder, closest, t);
            result.Note = "圆柱表面与凸体相切（间隙在容差内）";
        }
        else
        {
            result.Kind = RelationKind.Separated;
            result.Gap = surfGap;
            result.Axis = ClosestAxis(cylinder, closest, t);
            result.Note = $"真实最短间隙 {surfGap:0.##}（轴到体 {axisDist:0.##} − R {cylinder.Radius:0.##}），不是投影下界";
        }

        // Only the outer radius was used above, so a hollow pipe is judged as if solid. The note
        // records that.
        if (cylinder.IsHollow)
            result.Note += "；空心管按外径算（内壁不参与关系判定）" ;

        return result;
    }

    /// <summary>两圆柱：轴线线段距离 vs R₁+R₂ —— 管管相接是井道交叉的常态。</summary>
    static SolidRelationResult CylinderVsCylinder(CylinderBody a, CylinderBody b, double tolerance)
    {
        var result = new SolidRelationResult { Method = "Cyl-vs-Cyl", Exact = true };
        var axisDist = SegmentSegmentDistance(a.Start, a.End, b.Start, b.End, out var ca, out var cb);
        // Both radii come off the axis-to-axis distance. Example: axes 150 apart with R 50 and 80
        // give surfGap 20, which is Separated at tolerance 1.
        var surfGap = axisDist - a.Radius - b.Radius;
        if (surfGap < -tolerance)
        {
            result.Kind = RelationKind.Intersecting;
            result.Depth = -surfGap;
            result.Axis = AxisBetween(ca, cb);
            result.Note = $"两管相交：轴距 {axisDist:0.##} < R1+R2 {a.Radius + b.Radius:0.##}";
        }
        else if (surfGap <= tolerance)
        {
            result.Kind = RelationKind.Touching;
            result.Axis = AxisBetween(ca, cb);
            result.Note = "两圆柱表面相切";
        }
        else
        {
            result.Kind = RelationKind.Separated;
            result.Gap = surfGap;
            result.TrueDistance = surfGap;
            result.Axis = AxisBetween(ca, cb);
            result.Note = $"两管分离：轴距 {axisDist:0.##} − R1+R2 {a.Radius + b.Radius:0.##}";
        }
        return result;
    }

    /// <summary>
    /// 径向侵入长度 —— 胶囊轴上 <c>SD(q) ≤ 0</c> 的总长度。
    /// 沿 Start→End 分 64 段，每点测 <c>SD</c>；跨越体表面的那一段再二分 24 次找交点。
    /// </summary>
    static double AxisLengthInside(CylinderBody cylinder, ConvexBody body)
    {
        var normals = body.FaceNormals;
        var centers = body.FaceCenters;
        // For points inside, this is minus the depth to the nearest face. A value of 0 or below
        // marks a point on the axis that lies inside the body, regardless of the pipe radius.
        double SignedDistance(Point3d q)
        {
            double best = double.MinValue;
            for (int i = 0; i < normals.Length; i++)
            {
                var s = (q - centers[i]).DotProduct(normals[i]);
                if (s > best) best = s;
            }
            return best;
        }
        var a = cylinder.Start;
        var b = cylinder.End;
        var len = a.DistanceTo(b);
        // A zero-length axis has no length inside, so it returns 0 rather than dividing by
        // nothing.
        if (len < 1e-9) return 0.0;

        var n = 64;
        double total = 0.0;
        double prevU = 0.0;
        var prevIn = SignedDistance(a) <= 0.0;
        for (int i = 1; i <= n; i++)
        {
            var u = (double)i / n;
            var p = Lerp(a, b, u);
            var s = SignedDistance(p);
            var inside = s <= 0.0;
            // Whole sample intervals with both ends inside count in full. An interval that leaves
            // and re-enters the body between two samples is missed at this 1/64 spacing.
            if (inside && prevIn) { total += u - prevU; }
            else if (inside != prevIn)
            {
                double lo = prevU, hi = u;
                for (int it = 0; it < 24; it++)
                {
                    var mid = (lo + hi) / 2;
                    var s2 = SignedDistance(Lerp(a, b, mid));
                    // The bisection keeps lo on the same side as the previous sample. After 24
                    // halvings the crossing is located to within (1/64)/2^24 of the axis length.
                    if ((s2 <= 0.0) == prevIn) lo = mid; else hi = mid;
                }
                var boundary = (lo + hi) / 2;
                // Entering adds the part from the crossing to u; leaving adds the part from prevU
                // to the crossing.
                total += inside ? (u - boundary) : (boundary - prevU);
            }
            prevU = u; prevIn = inside;
        }
        // total is a fraction of the axis in [0,1], so multiplying by len gives drawing units.
        return total * len;
    }

    /// <summary>
    /// 圆柱轴线段距离凸体 + 最近点。
    ///
    /// <para>任一端点在体内 → 距离 0、最近点即该端点；
    /// 否则带符号距离沿线段是凸函数，在 [0,1] 上三分搜索 60 次取最小。</para>
    /// </summary>
    static double SegmentDistanceToConvex(Point3d a, Point3d b, ConvexBody body,
        out Point3d closest, out double param)
    {
        var normals = body.FaceNormals;
        var centers = body.FaceCenters;

        double SignedDistance(Point3d p)
        {
            double best = double.MinValue;
            for (int i = 0; i < normals.Length; i++)
            {
                var s = (p - centers[i]).DotProduct(normals[i]);
                if (s > best) best = s;
            }
            return best;     // <0：内部
        }

        var da = SignedDistance(a);
        var db = SignedDistance(b);

        // 端点之一在体内 → 最近点是那端
        if (da <= 0) { closest = a; param = 0; return 0; }
        if (db <= 0) { closest = b; param = 1; return 0; }

        // 轴段两端都在体外：三分搜索带符号距离的最小处
        var lo = 0.0;
        var hi = 1.0;
        for (int it = 0; it < 60; it++)
        {
            var m1 = lo + (hi - lo) / 3;
            var m2 = hi - (hi - lo) / 3;
            // Drops the third on the side with the larger value. After 60 rounds the interval is
            // (2/3)^60 of its start, which is negligible, and the midpoint is taken.
            if (SignedDistance(Lerp(a, b, m1)) <= SignedDistance(Lerp(a, b, m2))) hi = m2; else lo = m1;
        }
        param = (lo + hi) / 2;
        closest = Lerp(a, b, param);
        // Both endpoints were outside, so a midpoint that dips inside is clamped to 0. The
        // returned distance is therefore never negative.
        return Math.Max(0, SignedDistance(closest));
    }

    /// <summary>线段–线段最短距离（闭式解，Ericson 3.2.4）。</summary>
    static double SegmentSegmentDistance(Point3d p1, Point3d q1, Point3d p2, Point3d q2,
        out Point3d c1, out Point3d c2)
    {
        var d1 = q1 - p1;
        var d2 = q2 - p2;
        var r = p1 - p2;
        var a = d1.DotProduct(d1);
        var e = d2.DotProduct(d2);
        var f = d2.DotProduct(r);

        // Both segments have collapsed to points, so the point-to-point distance is the answer.
        if (a <= 1e-12 && e <= 1e-12) { c1 = p1; c2 = p2; return p1.DistanceTo(p2); }

        double s, t;
        if (a <= 1e-12) { s = 0; t = Clamp(f / e, 0, 1); }
        else
        {
            var c = d1.DotProduct(r);
            if (e <= 1e-12) { t = 0; s = Clamp(-c / a, 0, 1); }
            else
            {
                var b = d1.DotProduct(d2);
                var denom = a * e - b * b;
                // denom is 0 for parallel segments, and then s = 0 is an arbitrary valid pick; t
                // is derived from it. Solving t from s and then re-clamping s when t leaves [0,1]
                // keeps both closest points on their segments.
                s = denom > 1e-12 ? Clamp((b * f - c * e) / denom, 0, 1) : 0;
                t = (b * s + f) / e;
                if (t < 0) { t = 0; s = Clamp(-c / a, 0, 1); }
                else if (t > 1) { t = 1; s = Clamp((b - c) / a, 0, 1); }
            }
        }
        c1 = p1 + d1 * s;
        c2 = p2 + d2 * t;
        return c1.DistanceTo(c2);
    }

    static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);
    static Point3d Lerp(Point3d a, Point3d b, double t) =>
        new Point3d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);

    static Vector3d NearestFaceNormal(ConvexBody body, Point3d q)
    {
        double best = double.MinValue;
        var n = new Vector3d();
        for (int i = 0; i < body.FaceNormals.Length; i++)
        {
            var s = (q - body.FaceCenters[i]).DotProduct(body.FaceNormals[i]);
            if (s > best) { best = s; n = body.FaceNormals[i]; }
        }
        return n;
    }

    static Vector3d ClosestAxis(CylinderBody cylinder, Point3d closest, double t)
    {
        var onAxis = Lerp(cylinder.Start, cylinder.End, t);
        var v = closest - onAxis;
        // When the closest point lies on the axis itself, the offset is zero and the cylinder's
        // own axis is returned instead.
        return !(v.Length < 1e-9) ? v.GetNormal() : cylinder.Axis;
    }

    static Vector3d AxisBetween(Point3d a, Point3d b)
    {
        var v = b - a;
        // Crossing axes give coincident closest points, and then Z is returned as a placeholder
        // direction.
        return !(v.Length < 1e-9) ? v.GetNormal() : Vector3d.ZAxis;
    }

    static bool IsAxisAligned(ConvexBody body)
    {
        foreach (var n in body.FaceNormals)
        {
            var ax = Math.Abs(n.X); var ay = Math.Abs(n.Y); var az = Math.Abs(n.Z);
            // Every face normal must lie within about 0.8° of a world axis (component ≥ 0.9999).
            // One tilted face sends the pair to the general SAT path.
            if (Math.Max(ax, Math.Max(ay, az)) < 0.9999) return false;
        }
        return true;
    }

    static SolidRelationResult FromAabb(Extents3d a, Extents3d b, double tolerance)
    {
        var result = new SolidRelationResult { Method = "AABB", Exact = true, AxesTested = 3 };
        var dx = Math.Min(a.MaxPoint.X, b.MaxPoint.X) - Math.Max(a.MinPoint.X, b.MinPoint.X);
        var dy = Math.Min(a.MaxPoint.Y, b.MaxPoint.Y) - Math.Max(a.MinPoint.Y, b.MinPoint.Y);
        var dz = Math.Min(a.MaxPoint.Z, b.MaxPoint.Z) - Math.Max(a.MinPoint.Z, b.MinPoint.Z);
        var worst = Math.Min(dx, Math.Min(dy, dz));
        // Ties go to X, then Y. worst is the thinnest overlap, or the most negative gap if
        // separated.
        result.Axis = worst == dx ? Vector3d.XAxis : (worst == dy ? Vector3d.YAxis : Vector3d.ZAxis);

        if (worst < -tolerance)
        {
            var gx = Math.Max(0, -dx);
            var gy = Math.Max(0, -dy);
            var gz = Math.Max(0, -dz);
            var euclid = Math.Sqrt(gx * gx + gy * gy + gz * gz);
            result.Kind = RelationKind.Separated;
            result.Gap = euclid;
            result.TrueDistance = euclid;
            // Negative overlaps become gaps, and the diagonal note is used only when all three
            // axes are separated.
            result.Note = gx > 0 && gy > 0 && gz > 0
                ? $"轴对齐盒：三向都分离，对角距离 {euclid:0.##}（= √(gx²+gy²+gz²)）"
                : "轴对齐盒：某一向区间不重叠（真值 = 投影间隙）";
        }
        else if (worst <= tolerance)
        {
            result.Kind = RelationKind.Touching;
            result.Note = "轴对齐盒：最薄处不超容差";
        }
        else
        {
            result.Kind = RelationKind.Intersecting;
            result.Depth = worst;
            result.Note = "轴对齐盒：三向都正重叠（SAT 在轴对齐盒上就是 3 轴区间比较）";
        }
        return result;
    }

    static SolidRelationResult AabbFallback(Extents3d a, Extents3d b, double tolerance, string why)
    {
        // Reuses FromAabb's classification but overwrites its Method, Exact flag and note. Kind
        // and the measured numbers still come from the boxes alone.
        var result = FromAabb(a, b, tolerance);
        result.Method = "AABB-approx";
        result.Exact = false;
        result.Note = "判不了 SAT（" + why + "）→ 退回包围盒保守判定：可能误报相交，但不会漏报分离";
        return result;
    }
}
