/*
 * Decides whether a Solid3d can be treated as a cylinder and, if so, fills a CylinderBody with an
 * axis segment, radius, extents and two flags. It walks the solid's B-rep faces and keeps the
 * largest cylindrical radius together with that face's axis, origin and height interval. It builds
 * the segment ends from that height interval or, failing that, from the bounding box along the
 * dominant world axis. Every rejection returns false, leaves body null and puts a reason message
 * in why.
 */
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Modeling3D;

internal static class SolidCylinder
{
    /// <summary>判断一个实体是否能当作圆柱来比较距离</summary>
    public static bool TryBuild(Solid3d solid, out CylinderBody body, out string why)
    {
        body = null;
        why = null;
        if (solid == null) { why = "实体为空"; return false; }

        // 从 BREP 里读圆柱面：半径 + 轴向 + 原点
        double maxR = 0, minR = 0;
        Vector3d axis = default;
        Point3d origin = default;
        Interval capHeight = null;
        int count = 0;
        try
        {
            // A path with a Null subentity id stands for the whole solid, so the Brep covers every
            // face; any exception here is caught and reported through why.
            var path = new FullSubentityPath(new ObjectId[] { solid.ObjectId }, new SubentityId(SubentityType.Null, System.IntPtr.Zero));
            using (var brep = new Brep(path))
            using (var res = brep.Faces.GetEnumerator())
            {
                while (res.MoveNext())
                {
                    var surf = res.Current.Surface as ExternalBoundedSurface;
                    if (surf == null || !surf.IsCylinder) continue;
                    // count rises for every cylindrical face, even one whose base surface is not a
                    // Cylinder, so the radius check after the loop is still needed.
                    count++;
                    var cyl = surf.BaseSurface as Cylinder;
                    if (cyl == null) continue;
                    // A new largest radius demotes the previous largest to minR: radii 50 then 30
                    // give maxR=50 and minR=30, and any nonzero minR later marks the body hollow.
                    if (cyl.Radius > maxR + 1e-9) { minR = maxR; maxR = cyl.Radius; axis = cyl.AxisOfSymmetry; origin = cyl.Origin; capHeight = cyl.Height; }
                    else if (cyl.Radius > minR && maxR - cyl.Radius > 1e-9) { minR = cyl.Radius; }
                }
            }
        }
        catch (System.Exception ex) { why = "BREP 读取失败：" + ex.Message; return false; }

        if (count == 0) { why = "没有圆柱面（不是圆柱/圆台）"; return false; }
        if (maxR <= 1e-9) { why = "圆柱半径退化"; return false; }
        if (axis.Length < 1e-9) { why = "圆柱轴方向退化"; return false; }
        axis = axis.GetNormal();

        Extents3d box;
        try { box = solid.GeometricExtents; }
        catch (System.Exception ex) { why = "包围盒取不到：" + ex.Message; return false; }

        Point3d s, e;
        if (capHeight != null && capHeight.IsBounded)
        {
            s = origin + axis * capHeight.LowerBound;
            e = origin + axis * capHeight.UpperBound;
        }
        else
        {
            // 没有轴向高度时按轴的主方向取包围盒两端
            double dx = System.Math.Abs(axis.X), dy = System.Math.Abs(axis.Y), dz = System.Math.Abs(axis.Z);
            // Runs the segment through the box centre along the dominant world axis; axis (0.2,
            // 0.9, 0.1) has Y dominant, so the ends are the box's min and max Y.
            double px = (box.MinPoint.X + box.MaxPoint.X) / 2, py = (box.MinPoint.Y + box.MaxPoint.Y) / 2, pz = (box.MinPoint.Z + box.MaxPoint.Z) / 2;
            if (dx >= dy && dx >= dz) { s = new Point3d(box.MinPoint.X, py, pz); e = new Point3d(box.MaxPoint.X, py, pz); }
            else if (dy >= dz)        { s = new Point3d(px, box.MinPoint.Y, pz); e = new Point3d(px, box.MaxPoint.Y, pz); }
            else                      { s = new Point3d(px, py, box.MinPoint.Z); e = new Point3d(px, py, box.MaxPoint.Z); }
        }

        if (s.DistanceTo(e) < 1e-9)
        {
            why = "圆柱高度退化（不像圆柱，像圆片）";
            return false;
        }

        // Orders the ends so Start is nearer the box minimum corner, independent of axis sign; a
        // height 0 to 3 along (0,0,-1) from z=3 gives Start at z=3, so they swap.
        if ((s - box.MinPoint).Length > (e - box.MinPoint).Length)
        { var t = s; s = e; e = t; }

        // IsAxisAligned needs one component of the unit axis to be at least 0.9999, roughly within
        // 0.8 degrees of a world axis.
        double ax = System.Math.Abs(axis.X), ay = System.Math.Abs(axis.Y), az = System.Math.Abs(axis.Z);
        body = new CylinderBody
        {
            Start = s,
            End = e,
            Axis = axis,
            Radius = maxR,
            Box = box,
            IsHollow = minR > 1e-9,
            IsAxisAligned = System.Math.Max(ax, System.Math.Max(ay, az)) >= 0.9999,
        };
        return true;
    }
}
