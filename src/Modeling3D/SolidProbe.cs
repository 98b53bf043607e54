/*
 * Measures Solid3d entities for quantity takeoff by combining the entity's own extents and mass
 * properties with a walk over its BREP faces. ReadFaces is the core: it opens a Brep on the
 * solid's ObjectId and turns each usable face into a SolidFaceRef with kind, oriented normal,
 * reference point, enumeration index and area. Measure, AreaByOrientation and FindFace each call
 * it again, while PickFace, PickFaces, OutermostFaces and SpanAlong work on a list read once, so
 * one BREP pass can serve many direction queries. PrincipalSize derives an equivalent box from
 * principal moments instead of geometry.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using BrepFace = Autodesk.AutoCAD.BoundaryRepresentation.Face;
using Surface = Autodesk.AutoCAD.Geometry.Surface;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>
/// 实体探针。质量属性（体积 / 质心）走 Solid3d 的现成接口；
/// 面的种类、法向、中心与面积需下钻到 BREP 读取。
/// </summary>
public static class SolidProbe
{
    /// <summary>
    /// 读实体的包围盒、质量属性、表面积与各面；读取失败的部分写入 Diagnostic。
    /// </summary>
    public static SolidMetrics Measure(Solid3d solid)
    {
        if (solid == null)
        {
            return new SolidMetrics { Diagnostic = "实体为空" };
        }

        if (solid.IsErased)
        {
            return new SolidMetrics { Diagnostic = "实体已被删除（IsErased）" };
        }

        SolidMetrics result = new SolidMetrics();

        // Extents, mass properties and faces are read in separate guarded steps, so one failing
        // part still leaves the others filled and only appends a tagged reason to Diagnostic.
        try
        {
            result.Extents = solid.GeometricExtents;
        }
        catch (System.Exception ex)
        {
            result.Extents = new Extents3d();
            result.Diagnostic += "Extents:" + ex.Message + "; ";
        }

        try
        {
            Solid3dMassProperties mass = solid.MassProperties;
            result.Volume = mass.Volume;
            result.Centroid = mass.Centroid;
            // SurfaceArea sits inside the mass-properties block, so when MassProperties throws,
            // neither it nor Centroid is set.
            result.SurfaceArea = solid.Area;
        }
        catch (System.Exception ex)
        {
            result.Volume = 0;
            result.Diagnostic += "MassProperties:" + ex.Message + "; ";
        }

        string bodyDiag;
        result.Faces = ReadFaces(solid, out bodyDiag);
        if (!string.IsNullOrEmpty(bodyDiag))
        {
            result.Diagnostic += "Faces:" + bodyDiag + "; ";
        }

        return result;
    }

    /// <summary>
    /// 读实体的面积<b>按朝向分档</b>。面法向与 <paramref name="vertical"/> 的夹角 ≤ <paramref name="toleranceDegrees"/>
    /// 的算<b>顶</b>，≥ 180-该值的算<b>底</b>，近似垂直的算<b>侧面</b>，其余算其他；
    /// 法向与 <paramref name="axis"/> 平行（或反平行）的面优先算<b>端面</b>。
    /// </summary>
    public static AreaBreakdown AreaByOrientation(
        Solid3d solid, Vector3d vertical,
        Vector3d? axis = null, double toleranceDegrees = 1.0)
    {
        AreaBreakdown result = new AreaBreakdown();
        if (solid == null)
        {
            return result;
        }

        // A zero-length vertical falls back to world Z, and a zero-length axis is ignored, so both
        // dot products below use unit vectors.
        Vector3d vert = vertical.Length < 1e-9 ? Vector3d.ZAxis : vertical.GetNormal();
        Vector3d? ax = null;
        if (axis != null && axis.Value.Length > 1e-9)
        {
            ax = axis.Value.GetNormal();
        }

        // With the default 1 degree, cos is about 0.99985 and sinTol about 0.01745; a face tilted
        // 45 degrees gets cosVert about 0.707 and lands in Other.
        double cos = System.Math.Cos(toleranceDegrees * System.Math.PI / 180.0);
        double sinTol = System.Math.Sin(toleranceDegrees * System.Math.PI / 180.0);

        IReadOnlyList<SolidFaceRef> faces = ReadFaces(solid);
        foreach (SolidFaceRef face in faces)
        {
            double area = face.Area;
            // Faces whose area read failed come back from ReadFaces with area 0 and are dropped
            // here, so they count in neither Total nor Faces.
            if (area <= 1e-12)
            {
                continue;
            }

            result.Total += area;
            result.Faces++;

            Vector3d normal = face.Normal;
            // Only a failed or degenerate normal reaches this branch; its area still counts toward
            // Total.
            if (normal.Length < 1e-9)
            {
                result.Other += area;
                continue;
            }
            normal = normal.GetNormal();

            double cosVert = normal.DotProduct(vert);

            // 先判端面 —— 法向与主轴平行的那一组；再判顶 / 底（法向≈±垂直轴）
            if (ax != null && System.Math.Abs(normal.DotProduct(ax.Value)) >= cos)
            {
                result.End += area;
            }
            else if (cosVert >= cos) { result.Top += area; }
            else if (cosVert <= -cos) { result.Bottom += area; }
            else if (System.Math.Abs(cosVert) <= sinTol) { result.Side += area; }
            else { result.Other += area; }
        }

        return result;
    }

    /// <summary>
    /// 读实体的面：每个面的子实体 Id、种类、法向、参考点、序号与面积。
    /// </summary>
    public static IReadOnlyList<SolidFaceRef> ReadFaces(Solid3d solid)
    {
        string error;
        return ReadFaces(solid, out error);
    }

    /// <summary>
    /// 带诊断文本的版本：<paramref name="error"/> 在读出面时为 null，否则是
    /// <c>异常类型 + 消息</c>，或说明实体为空 / 未驻留数据库 / 没有可用面的文字。
    /// </summary>
    public static IReadOnlyList<SolidFaceRef> ReadFaces(Solid3d solid, out string error)
    {
        error = null;
        List<SolidFaceRef> result = new List<SolidFaceRef>();
        if (solid == null)
        {
            error = "实体为空";
            return result;
        }

        // The Brep is built from a subentity path on the database object, so a solid that was
        // never added to a database yields no faces.
        if (solid.ObjectId.IsNull)
        {
            error = "实体未驻留数据库（ObjectId 为空）";
            return result;
        }

        try
        {
            // 用 FullSubentityPath 构造 BREP
            FullSubentityPath path = new FullSubentityPath(
                new ObjectId[] { solid.ObjectId },
                new SubentityId(SubentityType.Null, System.IntPtr.Zero));

            using (Brep brep = new Brep(path))
            {
                // Index advances for skipped faces too, so it is the face's position in the BREP
                // enumeration, not its position in the returned list.
                int index = 0;
                foreach (BrepFace face in brep.Faces)
                {
                    Surface surface = face.Surface;
                    if (surface == null)
                    {
                        index++;
                        continue;
                    }

                    SolidFaceKind kind = KindOf(surface);
                    Vector3d normal = NormalAt(face, surface, out Point3d center);
                    SubentityId id;
                    try
                    {
                        id = face.SubentityPath.SubentId;
                    }
                    catch
                    {
                        index++;
                        continue;
                    }

                    double area = 0.0;
                    // An area read that throws leaves 0 and still adds the face.
                    try { area = face.GetArea(); } catch { }
                    SolidFaceRef fref = new SolidFaceRef
                    {
                        Id = id,
                        Normal = normal,
                        Center = center,
                        Kind = kind,
                        Index = index,
                        Area = area,
                    };
                    result.Add(fref);
                    index++;
                }
            }
        }
        catch (System.Exception ex)
        {
            // Faces added before the exception are kept and returned alongside the error text.
            error = ex.GetType().Name + ": " + ex.Message;
        }

        // Runs only when nothing failed, so an exception message is never replaced by this one.
        if (result.Count == 0 && error == null)
        {
            // 读完了却一个面也没有，也要有句人话
            error = "BREP 遍历到 0 个可用面";
        }
        return result;
    }

    /// <summary>
    /// 找端面：在法向与 <paramref name="direction"/> 同向的平面面中，取中心沿该方向投影最大的那个。
    /// 没有就返回 null。
    /// </summary>
    public static SolidFaceRef FindFace(Solid3d solid, Vector3d direction, double toleranceDegrees = 2.0)
    {
        IReadOnlyList<SolidFaceRef> faces = ReadFaces(solid);
        return PickFace(faces, direction, toleranceDegrees);
    }

    /// <summary>同 FindFace 但从一批预读的面里挑（避免重复解析 BREP）。</summary>
    public static SolidFaceRef PickFace(IReadOnlyList<SolidFaceRef> faces, Vector3d direction, double toleranceDegrees = 2.0)
    {
        if (faces == null || faces.Count == 0)
        {
            return null;
        }

        Vector3d dir = direction;
        if (dir.Length < 1e-9)
        {
            return null;
        }

        dir = dir.GetNormal();
        // The default 2 degrees gives cos about 0.99939; a face passes when the dot product of its
        // normal with dir reaches that value.
        double cos = System.Math.Cos(toleranceDegrees * System.Math.PI / 180.0);

        SolidFaceRef best = null;
        double bestScore = double.NegativeInfinity;
        foreach (SolidFaceRef f in faces)
        {
            if (!f.IsPlanar)
            {
                continue;
            }

            if (f.Normal.DotProduct(dir) < cos)
            {
                continue;
            }

            // 打分：沿 dir 方向的中心投影最大的端面
            double score = f.Center.X * dir.X + f.Center.Y * dir.Y + f.Center.Z * dir.Z;
            // Strict greater-than means that among equal projections the first face in the list
            // wins.
            if (score > bestScore)
            {
                bestScore = score;
                best = f;
            }
        }

        return best;
    }

    /// <summary>
    /// 实体的概略位置：世界坐标包围盒（GeometricExtents）的最小点、最大点与中心。
    /// </summary>
    public static SolidPosition GetPosition(Solid3d solid)
    {
        // If reading the extents throws, Min, Max and Center keep whatever SolidPosition starts
        // with.
        SolidPosition result = new SolidPosition();
        if (solid == null)
        {
            return result;
        }

        try
        {
            Extents3d extents = solid.GeometricExtents;
            result.Min = extents.MinPoint;
            result.Max = extents.MaxPoint;
            result.Center = new Point3d(
                (extents.MinPoint.X + extents.MaxPoint.X) / 2.0,
                (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0,
                (extents.MinPoint.Z + extents.MaxPoint.Z) / 2.0);
        }
        catch
        {
            // 取不到包围盒 → 忽略，沿用默认值
        }
        return result;
    }

    private static SolidFaceKind KindOf(Surface surface)
    {
        try
        {
            // The wrapper's IsPlane and IsCylinder flags are tried first, then the plain Plane and
            // Cylinder types; any exception, or neither match, yields Other.
            ExternalBoundedSurface bounded = surface as ExternalBoundedSurface;
            if (bounded != null)
            {
                if (bounded.IsPlane)
                {
                    return SolidFaceKind.Planar;
                }
                if (bounded.IsCylinder)
                {
                    return SolidFaceKind.Cylindrical;
                }
            }

            if (surface is Plane)
            {
                return SolidFaceKind.Planar;
            }

            if (surface is Cylinder)
            {
                return SolidFaceKind.Cylindrical;
            }
        }
        catch { }

        return SolidFaceKind.Other;
    }

    /// <summary>从面取法向和该面上的一个参考点；法向按面相对曲面的朝向翻转。</summary>
    private static Vector3d NormalAt(BrepFace face, Surface surface, out Point3d point)
    {
        // Origin and world Z are what a caller gets if every read below throws, with Z still
        // flipped by the orientation check.
        point = Point3d.Origin;
        Vector3d normal = Vector3d.ZAxis;
        try
        {
            ExternalBoundedSurface bounded = surface as ExternalBoundedSurface;
            Interval[] bounds;
            if (bounded != null && bounded.IsPlane)
            {
                Plane plane = bounded.BaseSurface as Plane;
                if (plane != null)
                {
                    normal = plane.Normal;
                    // PointOnPlane is a point of the infinite plane and need not lie inside the
                    // face.
                    point = plane.PointOnPlane;
                    if (!face.IsOrientToSurface)
                    {
                        // This branch returns directly, so the flip at the end is not applied a
                        // second time.
                        normal = normal.Negate();
                    }
                    return normal;
                }
            }

            // 非平面：取参数域中点处的法向与点
            bounds = surface.GetEnvelope();
            if (bounds != null && bounds.Length >= 2)
            {
                // Takes the middle of each parameter interval; for example u in [0, 2π] and v in
                // [0, 10] give the point (π, 5).
                double u = bounds[0].LowerBound + bounds[0].Length / 2.0;
                double v = bounds[1].LowerBound + bounds[1].Length / 2.0;
                Point2d uv = new Point2d(u, v);
                PointOnSurface onSurface = new PointOnSurface(surface, uv);
                normal = onSurface.GetNormal(uv);
                point = onSurface.GetPoint(uv);
            }
        }
        catch { }

        if (!face.IsOrientToSurface)
        {
            normal = normal.Negate();
        }
        return normal;
    }

    /// <summary>挑出法向与方向同向的全部平面面，按中心沿该方向的投影升序排列。</summary>
    public static IReadOnlyList<SolidFaceRef> PickFaces(IReadOnlyList<SolidFaceRef> faces, Vector3d direction, double toleranceDegrees = 2.0)
    {
        List<SolidFaceRef> result = new List<SolidFaceRef>();
        if (faces == null || faces.Count == 0)
        {
            return result;
        }

        Vector3d dir = direction;
        if (dir.Length < 1e-9)
        {
            return result;
        }

        dir = dir.GetNormal();
        double cos = System.Math.Cos(toleranceDegrees * System.Math.PI / 180.0);

        foreach (SolidFaceRef f in faces)
        {
            if (!f.IsPlanar)
            {
                continue;
            }

            // Same unit-normal tolerance test as PickFace, but every match is kept instead of only
            // the farthest one.
            if (f.Normal.DotProduct(dir) >= cos)
            {
                result.Add(f);
            }
        }

        // 按 dir 方向投影排序，近端在前
        result.Sort((a, b) => (a.Center.X * dir.X + a.Center.Y * dir.Y + a.Center.Z * dir.Z)
            .CompareTo(b.Center.X * dir.X + b.Center.Y * dir.Y + b.Center.Z * dir.Z));

        return result;
    }

    /// <summary>取沿方向最远、与最远面共面（容差随 <paramref name="span"/> 缩放）的那一组端面。</summary>
    public static IReadOnlyList<SolidFaceRef> OutermostFaces(IReadOnlyList<SolidFaceRef> faces, Vector3d direction, double span, double toleranceDegrees = 2.0)
    {
        IReadOnlyList<SolidFaceRef> sorted = PickFaces(faces, direction, toleranceDegrees);
        if (sorted.Count == 0)
        {
            return sorted;
        }

        // sorted is non-empty here, which means direction passed PickFaces' length check and can
        // be normalised.
        Vector3d dir = direction.GetNormal();
        double maxProj = Project(sorted[sorted.Count - 1], dir);
        // The coplanarity tolerance is one millionth of span, with a floor of 1e-6; a span of 5000
        // gives 0.005.
        double coplanarEps = System.Math.Max(1e-6, System.Math.Abs(span) * 1e-6);

        List<SolidFaceRef> anchor = new List<SolidFaceRef>();
        // Walks back from the farthest face and stops at the first one more than coplanarEps from
        // the maximum, so the result is in descending projection order.
        for (int i = sorted.Count - 1; i >= 0; i--)
        {
            double proj = Project(sorted[i], dir);
            // Each face is compared with the farthest projection, not with its neighbour, so a
            // chain of small steps cannot drift past the tolerance.
            if (System.Math.Abs(proj - maxProj) > coplanarEps)
            {
                break;
            }

            anchor.Add(sorted[i]);
        }

        return anchor;
    }

    private static double Project(SolidFaceRef face, Vector3d dir)
    {
        return face.Center.X * dir.X + face.Center.Y * dir.Y + face.Center.Z * dir.Z;
    }

    /// <summary>算一批平面面的中心在 dir 方向的跨长。</summary>
    public static double SpanAlong(IReadOnlyList<SolidFaceRef> faces, Vector3d direction)
    {
        if (faces == null || faces.Count == 0)
        {
            return 0.0;
        }

        Vector3d dir = direction.GetNormal();
        double minProj = double.PositiveInfinity;
        double maxProj = double.NegativeInfinity;
        foreach (SolidFaceRef f in faces)
        {
            // Only planar faces count; if none are planar both bounds stay infinite and the result
            // is 0.
            if (!f.IsPlanar)
            {
                continue;
            }

            double proj = f.Center.X * dir.X + f.Center.Y * dir.Y + f.Center.Z * dir.Z;
            if (proj < minProj)
            {
                minProj = proj;
            }

            if (proj > maxProj)
            {
                maxProj = proj;
            }
        }

        // Centres projecting to 10 and 250 give a span of 240; a single planar face gives 0.
        return double.IsInfinity(minProj) ? 0.0 : System.Math.Max(0.0, maxProj - minProj);
    }

    /// <summary>
    /// 由主惯性矩反推等效长方体的三边。对 L×W×H 的长方体，体积 V = L·W·H，
    /// I1 = V·(W²+H²)/12, I2 = V·(L²+H²)/12, I3 = V·(L²+W²)/12，
    /// 反解得 L² = 12·(I2+I3−I1)/V/2, W² = 12·(I1+I3−I2)/V/2, H² = 12·(I1+I2−I3)/V/2；
    /// 负值或极小值截断为 0。
    /// </summary>
    public static Vector3d PrincipalSize(Solid3d solid, out double volume)
    {
        volume = 0.0;
        if (solid == null)
        {
            return new Vector3d(0, 0, 0);
        }

        try
        {
            Solid3dMassProperties mp = solid.MassProperties;
            volume = mp.Volume;
            Vector3d m = mp.PrincipalMoments;
            // Checked before dividing by volume; an empty or inverted volume returns zeros while
            // volume still reports the value read.
            if (volume <= 1e-12)
            {
                return new Vector3d(0, 0, 0);
            }

            double i1 = m.X;
            double i2 = m.Y;
            double i3 = m.Z;
            // For a 2×3×4 box, V = 24 and the moments are 50, 40 and 26, so k = 0.5 and lSq =
            // 0.5·(40+26−50)/2 = 4, giving 2; likewise 9 gives 3 and 16 gives 4.
            double k = 12.0 / volume;
            double lSq = k * (i2 + i3 - i1) / 2.0;
            double wSq = k * (i1 + i3 - i2) / 2.0;
            double hSq = k * (i1 + i2 - i3) / 2.0;

            // The three sizes follow the order of the moments as MassProperties returns them;
            // nothing here sorts them.
            return new Vector3d(
                SafeSqrt(lSq),
                SafeSqrt(wSq),
                SafeSqrt(hSq));
        }
        catch { }
        return new Vector3d(0, 0, 0);
    }

    private static double SafeSqrt(double v)
    {
        // Squares at or below 1e-12, including negative ones from rounding or non-box shapes,
        // become 0 instead of producing NaN.
        return v > 1e-12 ? System.Math.Sqrt(v) : 0.0;
    }
}

/// <summary>两个实体之间关系的判定结果。</summary>
public sealed class SolidRelationResult
{
    /// <summary>关系种类：分离 / 相切 / 相交 / 判不了。</summary>
    public RelationKind Kind { get; set; }

    /// <summary>分离时的净距；NaN 表示未给出。</summary>
    public double Gap { get; set; }

    /// <summary>相交时的深度；NaN 表示未给出。</summary>
    public double Depth { get; set; }

    public double? PenetrationLength { get; set; }

    public double? TrueDistance { get; set; }

    /// <summary>
    /// Method and Note start empty, so ToString never inserts a null into its text.
    /// </summary>
    public string Method { get; set; } = string.Empty;

    public Vector3d Axis { get; set; }

    public int AxesTested { get; set; }

    public bool Exact { get; set; }

    public string Note { get; set; } = string.Empty;

    /// <summary>
    /// Gap and Depth are printed with two decimals; a NaN value switches to the "not given" wording
    /// instead of printing NaN.
    /// </summary>
    public override string ToString()
    {
        switch (Kind)
        {
            case RelationKind.Separated:
                return double.IsNaN(Gap) ? $"分离（{Method}，净距未给）" : $"分离 {Gap:F2}（{Method}）";
            case RelationKind.Touching:
                return $"相切（{Method}）";
            case RelationKind.Intersecting:
                return double.IsNaN(Depth) ? $"相交（{Method}，深度未给）" : $"相交 深 {Depth:F2}（{Method}）";
            // Every kind other than the three named ones, including any added later, prints Note.
            default:
                return $"判不了：{Note}";
        }
    }
}

/// <summary>凸体：顶点、各面的法向与中心、边线方向，以及包围盒。</summary>
internal sealed class ConvexBody
{
    /// <summary>
    /// The arrays have no initialisers and stay null until a caller assigns them; Box is a struct
    /// and starts with default extents.
    /// </summary>
    public Point3d[] Vertices;
    public Vector3d[] FaceNormals;
    public Point3d[] FaceCenters;
    public Vector3d[] EdgeDirections;
    // 包围盒
    public Extents3d Box;
}
