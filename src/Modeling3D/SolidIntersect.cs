/*
 * Measures how much two solids overlap by intersecting clones of them and reading the result's
 * mass-property volume. It also reports the largest face area among the faces SolidProbe.ReadFaces
 * returns.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>
/// 用内核布尔求交，读交集的真实体积
/// </summary>
public static class SolidIntersect
{
    /// <summary>a 与 b 的交叠体积。没交上或失败都返回 0</summary>
    public static double Volume(Solid3d a, Solid3d b, out bool ok)
    {
        // ok separates a real zero overlap (true) from null input or failure (false), since both
        // return 0.
        ok = false;
        if (a == null || b == null) return 0;
        Solid3d work = null, other = null;
        try
        {
            // 拉副本，不动原件
            work = a.Clone() as Solid3d;
            other = b.Clone() as Solid3d;
            if (work == null || other == null) return 0;

            work.BooleanOperation(BooleanOperationType.BoolIntersect, other);

            // 交集为空时包围盒退化成一个点
            var ext = work.GeometricExtents;
            // An empty intersection collapses the extents to a point, which counts as a successful
            // zero.
            if (ext.MaxPoint.DistanceTo(ext.MinPoint) < 1e-9) { ok = true; return 0; }

            double v = System.Math.Abs(work.MassProperties.Volume);
            ok = true;
            return v;
        }
        catch
        {
            return 0;
        }
        finally
        {
            // Both clones are disposed on every path; the calls here never modify the original
            // solids.
            work?.Dispose();
            other?.Dispose();
        }
    }

    /// <summary>面积最大的那个面的面积</summary>
    public static double MaxFaceArea(Solid3d solid)
    {
        if (solid == null) return 0;
        double max = 0;
        try
        {
            foreach (var f in SolidProbe.ReadFaces(solid))
                if (f.Area > max) max = f.Area;
        }
        catch { }
        // Any exception stops the scan, and the largest area found so far, or 0, is returned.
        return max;
    }
}
