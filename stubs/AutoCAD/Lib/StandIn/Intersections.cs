// Part of the CAD host stand-in: curve intersections on sampled geometry.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.StandIn
{
    internal static partial class Intersections
    {
        /// <summary>Crossings of two curves in plan, found on their sampled segments.</summary>
        public static void Find(Curve a, Entity other, Intersect mode, Point3dCollection result)
        {
            if (!(other is Curve b)) return;
            var pa = Segments(a, mode == Intersect.ExtendThis || mode == Intersect.ExtendBoth);
            var pb = Segments(b, mode == Intersect.ExtendArgument || mode == Intersect.ExtendBoth);
            // Crossings are found in plan on sampled chords, so points on arcs come out
            // approximate; AutoCAD intersects the exact curves in 3D.
            foreach (var s in pa)
                foreach (var t in pb)
                    if (Cross(s.Item1, s.Item2, t.Item1, t.Item2, out var p) && !result.Cast<Point3d>().Any(q => q.DistanceTo(p) < 1e-6))
                        result.Add(p);
        }

        private static List<Tuple<Point3d, Point3d>> Segments(Curve c, bool extend)
        {
            var pts = c.Sample(128).ToList();
            // Only a Line is extended here; AutoCAD extends other curves too.
            if (extend && c is Line && pts.Count == 2)
            {
                var d = (pts[1] - pts[0]).GetNormal() * 1e7;
                pts = new List<Point3d> { pts[0] - d, pts[1] + d };
            }
            var list = new List<Tuple<Point3d, Point3d>>();
            for (int i = 0; i + 1 < pts.Count; i++) list.Add(Tuple.Create(pts[i], pts[i + 1]));
            return list;
        }

        private static bool Cross(Point3d a, Point3d b, Point3d c, Point3d d, out Point3d p)
        {
            p = default;
            double d1x = b.X - a.X, d1y = b.Y - a.Y, d2x = d.X - c.X, d2y = d.Y - c.Y;
            double den = d1x * d2y - d1y * d2x;
            if (Math.Abs(den) < 1e-15) return false;
            double t = ((c.X - a.X) * d2y - (c.Y - a.Y) * d2x) / den;
            double u = ((c.X - a.X) * d1y - (c.Y - a.Y) * d1x) / den;
            const double eps = 1e-9;
            if (t < -eps || t > 1 + eps || u < -eps || u > 1 + eps) return false;
            p = new Point3d(a.X + d1x * t, a.Y + d1y * t, a.Z + (b.Z - a.Z) * t);
            return true;
        }
    }
}
