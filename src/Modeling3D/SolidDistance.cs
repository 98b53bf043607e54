/*
 * Computes the shortest distance between two convex point sets with a GJK-style loop on their
 * Minkowski difference A−B, whose distance from the origin equals the distance between the bodies.
 * Between seeds a one-point simplex and repeatedly finds the simplex point closest to the origin.
 * It then adds the support point in the direction of the origin until no further progress is made.
 * The ClosestOn helpers handle the segment, triangle and tetrahedron cases, and Support scans the
 * vertex lists.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>
/// 两个凸体之间的最近距离（GJK）。
///
/// 只在确认两个体都是凸的时候用。距离为 0 表示相交或接触。
/// </summary>
internal static class SolidDistance
{
    public static double Between(ConvexBody a, ConvexBody b)
    {
        // NaN rather than 0 marks missing input, since 0 already means touching or overlapping.
        if (a?.Vertices == null || b?.Vertices == null) return double.NaN;

        var start = new Vector3d(1, 0, 0);
        // A Minkowski-difference point is the support of a minus the support of b in the opposite
        // direction; +X only picks the first one.
        var d = Support(a, start) - Support(b, -start);
        var simplex = new List<Vector3d> { d };
        var closest = d;

        for (int i = 0; i < 64; i++)
        {
            closest = ClosestToOrigin(simplex);
            double dist = closest.Length;
            if (dist < 1e-7) return 0;

            var dir = -closest;   // 往原点走
            var p = Support(a, dir) - Support(b, -dir);

            // If the new point gets no closer to the origin along the search direction than the
            // current closest point, the current distance is final; the 1e-9 slack absorbs
            // rounding.
            if (p.DotProduct(closest) >= dist * dist - 1e-9) return dist;   // 收敛

            simplex.Add(p);
            // At most four points are kept, the oldest dropped first, so the simplex never grows
            // past a tetrahedron.
            if (simplex.Count > 4) simplex.RemoveAt(0);
        }
        // After 64 rounds without convergence the last estimate is returned.
        return closest.Length;
    }

    /// <summary>沿给定方向取点积最大的顶点（支持点）</summary>
    static Point3d Support(ConvexBody body, Vector3d direction)
    {
        var points = body.Vertices;
        // Vertices must be non-empty because points[0] is read first; each call scans every
        // vertex.
        var best = points[0];
        double bestDot = double.MinValue;
        foreach (var p in points)
        {
            double dot = p.X * direction.X + p.Y * direction.Y + p.Z * direction.Z;
            if (dot > bestDot) { bestDot = dot; best = p; }
        }
        return best;
    }

    static Vector3d ClosestToOrigin(List<Vector3d> points)
    {
        switch (points.Count)
        {
            case 0: return default;
            case 1: return points[0];
            case 2: return ClosestOnSegment(points[0], points[1]);
            case 3: return ClosestOnTriangle(points[0], points[1], points[2]);
            default: return ClosestOnTetrahedron(points[0], points[1], points[2], points[3]);
        }
    }

    static Vector3d ClosestOnSegment(Vector3d a, Vector3d b)
    {
        var ab = b - a;
        double den = ab.DotProduct(ab);
        if (den < 1e-12) return a;
        // t is the origin's projection parameter, clamped to the segment: a=(-1,1,0) and b=(1,1,0)
        // give t=0.5 and the point (0,1,0).
        double t = -a.DotProduct(ab) / den;
        if (t < 0) t = 0; else if (t > 1) t = 1;
        return a + ab * t;
    }

    static Vector3d ClosestOnTriangle(Vector3d a, Vector3d b, Vector3d c)
    {
        var best = ClosestOnSegment(a, b);
        double bestLen = best.Length;

        // Edge and vertex candidates cover every case where the origin's projection falls outside
        // the triangle.
        foreach (var p in new[] { ClosestOnSegment(b, c), ClosestOnSegment(c, a), a, b, c })
        {
            double len = p.Length;
            if (len < bestLen) { best = p; bestLen = len; }
        }

        var normal = (b - a).CrossProduct(c - a);
        double den = normal.DotProduct(normal);
        if (den > 1e-12)
        {
            // Foot of the perpendicular from the origin to the triangle's plane; it counts only
            // when it lies inside the triangle.
            var onPlane = normal * (a.DotProduct(normal) / den);
            if (ContainsPoint(a, b, c, normal, onPlane))
            {
                double len = onPlane.Length;
                if (len < bestLen) { best = onPlane; bestLen = len; }
            }
        }
        return best;
    }

    static Vector3d ClosestOnTetrahedron(Vector3d a, Vector3d b, Vector3d c, Vector3d d)
    {
        var faces = new[]
        {
            (a, b, c, d), (a, b, d, c), (a, c, d, b), (b, c, d, a),
        };

        bool inside = true;
        var best = ClosestOnTriangle(a, b, c);
        double bestLen = best.Length;

        foreach (var (f1, f2, f3, opposite) in faces)
        {
            var normal = (f2 - f1).CrossProduct(f3 - f1);
            if (normal.Length < 1e-12) continue;
            // The origin is inside only if it lies strictly on the opposite vertex's side of every
            // non-degenerate face; lying on a face plane counts as outside.
            if ((opposite - f1).DotProduct(normal) * -f1.DotProduct(normal) <= 0) inside = false;

            var p = ClosestOnTriangle(f1, f2, f3);
            double len = p.Length;
            if (len < bestLen) { best = p; bestLen = len; }
        }
        // A zero vector for the inside case makes Between return 0.
        return inside ? Vector3d.Zero : best;
    }

    static bool ContainsPoint(Vector3d a, Vector3d b, Vector3d c, Vector3d normal, Vector3d p)
    {
        double test = (b - a).CrossProduct(p - a).DotProduct(normal);
        double test2 = (c - b).CrossProduct(p - b).DotProduct(normal);
        double test3 = (a - c).CrossProduct(p - c).DotProduct(normal);
        // Accepts all three signs non-negative or all non-positive, so either winding of the
        // triangle works.
        return (test >= -1e-9) && (test2 >= -1e-9) && (test3 >= -1e-9) ||
               (test <= 1e-9) && (test2 <= 1e-9) && (test3 <= 1e-9);
    }
}
