/*
 * Holds plain readings for one component: single B-rep faces, overall metrics, surface area split
 * by orientation, and a bounding-box position snapshot. Callers set the values. The only logic is
 * in derived properties, which compute size, planar-face count, elevations and plan position from
 * the stored data, and in ToString summaries for display.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>由 AcDbBrep 读出来的一个面</summary>
public sealed class SolidFaceRef
{
    /// <summary>面的子实体 Id</summary>
    public SubentityId Id { get; set; }
    /// <summary>法向</summary>
    public Vector3d Normal { get; set; }
    /// <summary>面中心</summary>
    public Point3d Center { get; set; }
    /// <summary>
    /// Only the Planar value is checked here, through IsPlanar.
    /// </summary>
    public SolidFaceKind Kind { get; set; }
    public int Index { get; set; }
    public double Area { get; set; }

    /// <summary>是不是平面</summary>
    public bool IsPlanar => Kind == SolidFaceKind.Planar;

    public override string ToString()
        => $"#{Index} {Kind} n=({Normal.X:F3},{Normal.Y:F3},{Normal.Z:F3}) c=({Center.X:F1},{Center.Y:F1},{Center.Z:F1})";
}

/// <summary>一个三维实体的几何读数。</summary>
public sealed class SolidMetrics
{
    /// <summary>包围盒</summary>
    public Extents3d Extents { get; set; }
    /// <summary>体积</summary>
    public double Volume { get; set; }
    /// <summary>表面积</summary>
    public double SurfaceArea { get; set; }
    /// <summary>质心</summary>
    public Point3d Centroid { get; set; }
    /// <summary>
    /// Recomputed from Extents on every read: min (0,0,0) and max (4,2,3) give (4,2,3).
    /// </summary>
    public Vector3d Size
        => new Vector3d(Extents.MaxPoint.X - Extents.MinPoint.X,
                        Extents.MaxPoint.Y - Extents.MinPoint.Y,
                        Extents.MaxPoint.Z - Extents.MinPoint.Z);
    /// <summary>读到的所有面</summary>
    public IReadOnlyList<SolidFaceRef> Faces { get; set; } = System.Array.Empty<SolidFaceRef>();
    /// <summary>平面个数</summary>
    public int PlanarFaceCount
    {
        // Counted afresh on every read; with the default empty Faces array the count is 0.
        get { int n = 0; foreach (var f in Faces) if (f.IsPlanar) n++; return n; }
    }

    /// <summary>诊断信息</summary>
    public string Diagnostic { get; set; } = "";

    /// <summary>
    /// Face and planar counts come from Faces, the size from Extents.
    /// </summary>
    public override string ToString()
        => $"尺寸 {Size.X:F1}×{Size.Y:F1}×{Size.Z:F1}，体积 {Volume:F4}，面 {Faces.Count}（平面 {PlanarFaceCount}）";
}

/// <summary>表面积按朝向拆开</summary>
public sealed class AreaBreakdown
{
    /// <summary>
    /// Total is stored on its own and is not summed from the parts here.
    /// </summary>
    public double Total { get; set; }
    public double Top { get; set; }
    public double Bottom { get; set; }
    public double Side { get; set; }
    public double End { get; set; }
    /// <summary>
    /// ToString labels Other as the sloped-face share.
    /// </summary>
    public double Other { get; set; }
    public int Faces { get; set; }
    /// <summary>底面+顶面</summary>
    public double Vertical => Top + Bottom;
    public override string ToString()
        => $"顶 {Top:F1} / 底 {Bottom:F1} / 侧 {Side:F1} / 端 {End:F1} / 斜 {Other:F1}（合计 {Total:F1}，{Faces} 面）";
}

/// <summary>一个构件的位置快照</summary>
public sealed class SolidPosition
{
    /// <summary>包围盒下限</summary>
    public Point3d Min { get; set; }
    /// <summary>上限</summary>
    public Point3d Max { get; set; }
    /// <summary>中心点</summary>
    public Point3d Center { get; set; }
    /// <summary>底标高</summary>
    public double BaseElevation => Min.Z;
    /// <summary>顶标高</summary>
    public double TopElevation => Max.Z;
    /// <summary>平面位置，取包围盒 XY 下限</summary>
    public Point2d Plan => new Point2d(Min.X, Min.Y);

    /// <summary>
    /// Center is printed as stored and is not derived from Min and Max here.
    /// </summary>
    public override string ToString()
        => $"底({Min.X:F1},{Min.Y:F1},{Min.Z:F1}) 中心({Center.X:F1},{Center.Y:F1},{Center.Z:F1}) 顶({Max.X:F1},{Max.Y:F1},{Max.Z:F1})";
}
