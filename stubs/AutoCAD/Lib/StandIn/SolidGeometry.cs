// Stand-in for the CAD host's solid modeller (curve handling): turns closed curves and chains of
// lines and arcs into planar profile loops, gives the vertices of a sweep path, and cuts a body's
// faces with a plane into the loops of a section.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.StandIn
{
    /// <summary>
    /// Reduces curves to planar loops, each in a local 2D frame, for building profiles: circles and
    /// bulged lightweight polylines keep their exact arcs, and other closed curves are sampled into
    /// straight-edged polygons whose plane comes from Newell's sum. Open curves are first joined
    /// end to end by Chains, and TryChainLoop then turns each closed chain into one loop.
    /// PathPoints reduces a sweep path to vertices with near-duplicates removed, and Section cuts a
    /// body's faceted faces with a plane and stitches the cut segments into straight-edged loops.
    /// </summary>
    internal static class SolidGeometry
    {
        /// <summary>Newell's sum (twice the area vector) of a closed 3D polygon.</summary>
        public static Vector3d Newell(IList<Point3d> pts)
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % pts.Count];
                x += (a.Y - b.Y) * (a.Z + b.Z); y += (a.Z - b.Z) * (a.X + b.X); z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new Vector3d(x, y, z);
        }

        private static double Tol(Point3d p) => 1e-8 * Math.Max(1, p.GetAsVector().Length);

        /// <summary>A closed curve as one loop in its plane.</summary>
        public static bool TryClosedLoop(Curve c, out Point3d origin, out Vector3d x, out Vector3d y, out PLoop loop)
        {
            origin = Point3d.Origin; x = Vector3d.XAxis; y = Vector3d.YAxis; loop = null;
            switch (c)
            {
                case Circle circle:
                    {
                        var cs = new Plane(circle.Center, circle.Normal).GetCoordinateSystem();
                        origin = circle.Center; x = cs.Xaxis; y = cs.Yaxis;
                        loop = PLoop.Circle(new V2(0, 0), circle.Radius);
                        return circle.Radius > 0;
                    }
                case Polyline pl:
                    {
                        int n = pl.NumberOfVertices;
                        if (n < 2) return false;
                        bool repeated = pl.GetPoint2dAt(0).GetDistanceTo(pl.GetPoint2dAt(n - 1)) <= 1e-10 * Math.Max(1, pl.GetPoint2dAt(0).GetDistanceTo(Point2d.Origin));
                        if (!pl.Closed && !repeated) return false;
                        // a last vertex repeating the first closes the loop by itself
                        int count = repeated ? n - 1 : n;
                        if (count < 2 || (count < 3 && Enumerable.Range(0, count).All(i => pl.GetBulgeAt(i) == 0))) return false;
                        var p = new V2[count]; var b = new double[count];
                        for (int i = 0; i < count; i++) { var q = pl.GetPoint2dAt(i); p[i] = new V2(q.X, q.Y); b[i] = pl.GetBulgeAt(i); }
                        origin = new Point3d(0, 0, pl.Elevation);
                        loop = new PLoop(p, b);
                        return Math.Abs(loop.SignedArea()) > 0;
                    }
                case Polyline3d p3:
                    {
                        var pts = p3.Vertices.ToList();
                        if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) <= Tol(pts[0])) pts.RemoveAt(pts.Count - 1);
                        else if (!p3.Closed) return false;
                        return PolygonLoop(pts, out origin, out x, out y, out loop);
                    }
                case Line _:
                case Arc _:
                    return false;
                default:
                    {
                        if (!c.Closed) return false;
                        // Closed splines, ellipses and other curves become a 64-point polygon
                        // here, whereas the AutoCAD modeller keeps the exact curve in the profile.
                        var pts = c.Sample(64).ToList();
                        if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) <= Tol(pts[0])) pts.RemoveAt(pts.Count - 1);
                        return PolygonLoop(pts, out origin, out x, out y, out loop);
                    }
            }
        }

        private static bool PolygonLoop(List<Point3d> pts, out Point3d origin, out Vector3d x, out Vector3d y, out PLoop loop)
        {
            origin = Point3d.Origin; x = Vector3d.XAxis; y = Vector3d.YAxis; loop = null;
            if (pts.Count < 3) return false;
            var n = Newell(pts);
            if (n.Length == 0) return false;
            var cs = new Plane(pts[0], n.GetNormal()).GetCoordinateSystem();
            origin = pts[0]; x = cs.Xaxis; y = cs.Yaxis;
            var o = origin; var ax = x; var ay = y;
            loop = new PLoop(pts.Select(p => new V2((p - o).DotProduct(ax), (p - o).DotProduct(ay))).ToArray(), new double[pts.Count]);
            return true;
        }

        /// <summary>Open curves joined end to end into closed chains; each item says whether the curve runs reversed.</summary>
        public static List<List<(Curve c, bool reversed)>> Chains(List<Curve> open)
        {
            var chains = new List<List<(Curve, bool)>>();
            var left = new List<Curve>(open);
            while (left.Count > 0)
            {
                var chain = new List<(Curve, bool)> { (left[0], false) };
                var start = left[0].StartPoint; var end = left[0].EndPoint;
                left.RemoveAt(0);
                bool grew = true;
                while (grew && end.DistanceTo(start) > Tol(start))
                {
                    grew = false;
                    for (int i = 0; i < left.Count; i++)
                    {
                        if (left[i].StartPoint.DistanceTo(end) <= Tol(end)) { chain.Add((left[i], false)); end = left[i].EndPoint; left.RemoveAt(i); grew = true; break; }
                        if (left[i].EndPoint.DistanceTo(end) <= Tol(end)) { chain.Add((left[i], true)); end = left[i].StartPoint; left.RemoveAt(i); grew = true; break; }
                    }
                }
                if (end.DistanceTo(start) <= Tol(start)) chains.Add(chain);
            }
            return chains;
        }

        public static bool TryChainLoop(List<(Curve c, bool reversed)> chain, out Point3d origin, out Vector3d x, out Vector3d y, out PLoop loop)
        {
            origin = Point3d.Origin; x = Vector3d.XAxis; y = Vector3d.YAxis; loop = null;
            var sample = chain.SelectMany(s => s.reversed ? s.c.Sample(16).Reverse() : s.c.Sample(16)).ToList();
            var n = Newell(sample);
            if (n.Length == 0) return false;
            n = n.GetNormal();
            var cs = new Plane(chain[0].c.StartPoint, n).GetCoordinateSystem();
            origin = cs.Origin; x = cs.Xaxis; y = cs.Yaxis;
            var o = origin; var ax = x; var ay = y;
            V2 To2(Point3d p) => new V2((p - o).DotProduct(ax), (p - o).DotProduct(ay));
            var pts = new List<V2>(); var bulges = new List<double>();
            foreach (var (c, rev) in chain)
            {
                var s = rev ? c.EndPoint : c.StartPoint;
                double bulge = 0;
                if (c is Arc arc)
                {
                    bulge = Math.Tan(arc.TotalAngle / 4) * (arc.Normal.DotProduct(n) >= 0 ? 1 : -1);
                    if (rev) bulge = -bulge;
                }
                pts.Add(To2(s)); bulges.Add(bulge);
            }
            loop = new PLoop(pts.ToArray(), bulges.ToArray());
            return pts.Count >= 2 && Math.Abs(loop.SignedArea()) > 0;
        }

        /// <summary>An arc entity for a profile arc of a region.</summary>
        public static Arc ArcFromProfile(Region region, V2 c, double r, double a0, double sw)
        {
            var center = region.World(c);
            var start = region.World(new V2(c.X + r * Math.Cos(a0), c.Y + r * Math.Sin(a0)));
            var end = region.World(new V2(c.X + r * Math.Cos(a0 + sw), c.Y + r * Math.Sin(a0 + sw)));
            var normal = region.Normal;
            if (sw < 0) { var t = start; start = end; end = t; }
            var cs = new Plane(center, normal).GetCoordinateSystem();
            double Ang(Point3d p) { var v = p - center; return Math.Atan2(v.DotProduct(cs.Yaxis), v.DotProduct(cs.Xaxis)); }
            return new Arc(center, normal, (start - center).Length, Ang(start), Ang(end));
        }

        /// <summary>The vertices of a sweep path; curved pieces are followed by short straight steps.</summary>
        public static List<Point3d> PathPoints(Entity path)
        {
            var pts = new List<Point3d>();
            switch (path)
            {
                case Polyline3d p3: pts.AddRange(p3.Vertices); if (p3.Closed && pts.Count > 0) pts.Add(pts[0]); break;
                case Line l: pts.Add(l.StartPoint); pts.Add(l.EndPoint); break;
                case Polyline pl when !pl.HasBulges:
                    for (int i = 0; i < pl.NumberOfVertices; i++) pts.Add(pl.GetPoint3dAt(i));
                    if (pl.Closed && pts.Count > 0) pts.Add(pts[0]);
                    break;
                // Curved paths other than bulge-free polylines are followed through 16 sampled
                // points joined by straight steps, whereas an AutoCAD sweep follows the exact
                // curve.
                case Curve c: pts.AddRange(c.Sample(16)); break;
                default: throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "path is not a curve");
            }
            var clean = new List<Point3d>();
            foreach (var p in pts) if (clean.Count == 0 || clean[clean.Count - 1].DistanceTo(p) > Tol(p)) clean.Add(p);
            return clean;
        }

        /// <summary>The loops where a plane cuts a body's faces, as a region in the plane (null when the plane misses the body).</summary>
        public static Region Section(SolidBody body, Plane plane)
        {
            var n = plane.Normal.GetNormal(); var c = n.DotProduct(plane.PointOnPlane.GetAsVector());
            var segs = new List<(Point3d a, Point3d b)>();
            var size = SolidBody.Size(body.LooseBounds());
            var tol = 1e-9 * Math.Max(1, size);
            foreach (var f in body.Faces())
                foreach (var (poly, fn) in f.Facets)
                {
                    if (Math.Abs(Math.Abs(fn.DotProduct(n)) - 1) < 1e-12) continue; // face lies parallel to the plane
                    var cross = new List<Point3d>();
                    for (int i = 0; i < poly.Count; i++)
                    {
                        var p = poly[i]; var q = poly[(i + 1) % poly.Count];
                        double dp = n.DotProduct(p.GetAsVector()) - c, dq = n.DotProduct(q.GetAsVector()) - c;
                        if (Math.Abs(dp) <= tol) { if (!cross.Any(x => x.DistanceTo(p) <= tol)) cross.Add(p); continue; }
                        if (dp * dq < 0 && Math.Abs(dq) > tol) { var x = p + (q - p) * (dp / (dp - dq)); if (!cross.Any(y => y.DistanceTo(x) <= tol)) cross.Add(x); }
                    }
                    // Cuts are taken through flat facets, so a curved face gives a run of straight
                    // segments, and the section has none of the arcs or circles that
                    // Solid3d.GetSection returns in AutoCAD.
                    if (cross.Count == 2) segs.Add((cross[0], cross[1]));
                }
            if (segs.Count == 0) return null;
            var cs = plane.GetCoordinateSystem();
            var o = plane.PointOnPlane; var ax = cs.Xaxis; var ay = cs.Yaxis;
            V2 To2(Point3d p) => new V2((p - o).DotProduct(ax), (p - o).DotProduct(ay));
            var loops = new List<PLoop>();
            var left = new List<(Point3d a, Point3d b)>(segs);
            var join = Math.Max(tol * 1000, 1e-7 * size);
            while (left.Count > 0)
            {
                var chain = new List<Point3d> { left[0].a, left[0].b };
                left.RemoveAt(0);
                bool grew = true;
                while (grew && chain[chain.Count - 1].DistanceTo(chain[0]) > join)
                {
                    grew = false;
                    var end = chain[chain.Count - 1];
                    for (int i = 0; i < left.Count; i++)
                    {
                        if (left[i].a.DistanceTo(end) <= join) { chain.Add(left[i].b); left.RemoveAt(i); grew = true; break; }
                        if (left[i].b.DistanceTo(end) <= join) { chain.Add(left[i].a); left.RemoveAt(i); grew = true; break; }
                    }
                }
                if (chain[chain.Count - 1].DistanceTo(chain[0]) <= join) chain.RemoveAt(chain.Count - 1);
                // drop points on a straight run
                var pts = chain.Select(To2).ToList();
                var simple = new List<V2>();
                for (int i = 0; i < pts.Count; i++)
                {
                    var a = pts[(i - 1 + pts.Count) % pts.Count]; var b = pts[i]; var d = pts[(i + 1) % pts.Count];
                    if (Math.Abs((b - a).Cross(d - b)) > 1e-12 * Math.Max(1e-30, (b - a).Length * (d - b).Length)) simple.Add(b);
                }
                if (simple.Count >= 3) loops.Add(new PLoop(simple.ToArray(), new double[simple.Count]));
            }
            if (loops.Count == 0) return null;
            return new Region(o, ax, ay, new Profile2(loops));
        }
    }
}
