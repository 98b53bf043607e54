/*
 * Plain data types for a triangulated surface. A vertex is a mutable X/Y/Z struct, a triangle is
 * three indices into its surface's vertex list, and a contour segment is a flat line at one
 * elevation. The statistics holder keeps bounding box, areas, slope figures and five slope-band
 * areas whose order matches the band name table.
 */
using System;

namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>
/// 一个 TIN 顶点（局部坐标，米）。
/// </summary>
public struct TinVertex
{
    /// <summary>
    /// Fields are public and mutable; since this is a struct, a vertex read out of a list is a
    /// copy, and editing it leaves the list unchanged.
    /// </summary>
    public double X;
    public double Y;
    public double Z;

    public TinVertex(double x, double y, double z) { X = x; Y = y; Z = z; }

    public Point2D ToPoint2D() => new(X, Y);

    public override string ToString() => $"({X:F3},{Y:F3},{Z:F3})";
}

/// <summary>一个 TIN 三角形，索引指向所属曲面的顶点列表（0-based）。</summary>
public struct TinTriangle
{
    /// <summary>
    /// Indices are 0-based into the owning surface's vertex list and are not range-checked here.
    /// </summary>
    public int A;
    public int B;
    public int C;

    public TinTriangle(int a, int b, int c) { A = a; B = b; C = c; }

    public bool Contains(int vertex) => A == vertex || B == vertex || C == vertex;
}

/// <summary>
/// 等高线的一段直线：Z 是这段等高线的高程。
/// </summary>
public struct ContourSegment
{
    public double Z;
    public double X1, Y1, X2, Y2;

    public ContourSegment(double z, double x1, double y1, double x2, double y2)
    {
        Z = z; X1 = x1; Y1 = y1; X2 = x2; Y2 = y2;
    }

    /// <summary>
    /// Plan length only, with Z ignored; (0,0) to (3,4) gives 5.
    /// </summary>
    public double Length => Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1));
}

/// <summary>
/// TIN 曲面统计。
/// </summary>
public sealed class TinSurfaceStats
{
    // ===== 规模 =====
    public int VertexCount;
    public int TriangleCount;

    // ===== Axis-Aligned Bounding Box =====
    public double MinX;
    public double MinY;
    public double MaxX;
    public double MaxY;
    public double MinZ;
    public double MaxZ;
    public double MeanZ;

    // ===== 面积 =====
    /// <summary>
    /// 平面投影面积。
    /// </summary>
    public double PlanArea;

    /// <summary>
    /// 曲面真实表面积：每个三角形按 3D 坐标直接算面积，反映地形起伏因素。
    /// </summary>
    public double SurfaceArea;

    // ===== 坡度（三角形法向倾斜角） =====
    public double MeanSlopeDegrees;
    public double MaxSlopeDegrees;

    /// <summary>TIN 是否有开放边界。</summary>
    public bool HasBoundary;

    /// <summary>表面积与投影面积之比（投影面积为 0 时取 1）。</summary>
    public double SlopeFactor => !(PlanArea > 1e-12) ? 1 : SurfaceArea / PlanArea;

    /// <summary>各坡度带面积（m²）：0-5°、5-15°、15-25°、25-35°、&gt;35°。</summary>
    public double[] SlopeBands = new double[5];

    /// <summary>
    /// Name i labels SlopeBands[i], so both arrays must stay five long and in the same order.
    /// </summary>
    public static readonly string[] SlopeBandNames = new[] { "0-5°", "5-15°", "15-25°", "25-35°", ">35°" };
}
