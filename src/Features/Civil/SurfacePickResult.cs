/*
 * Gathers picked survey points and an optional boundary, with public counters tallying each
 * point's source kind, and renders the tallies as one summary line.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Features.Civil;

internal sealed class SurfacePickResult
{
    public List<SurveyPoint> Points { get; } = [];
    public List<Point2D> Boundary { get; } = [];
    public int TextPoints;
    public int PointEntities;
    public int PolylineVertices;
    public int FaceVertices;
    public int BlockPoints;
    public double UnitScale { get; set; } = 1.0;
    public List<string> Notes { get; } = [];

    public string Describe()
    {
        return $"高程文字 {TextPoints} / 点实体 {PointEntities} / 多段线顶点 {PolylineVertices} / 块插入点 {BlockPoints} / 3D 面顶点 {FaceVertices}，合计 {Points.Count} 个点"
            + (Boundary.Count >= 3 ? $"，边界 {Boundary.Count} 点" : "，无边界（按凸包）");
    }
}
