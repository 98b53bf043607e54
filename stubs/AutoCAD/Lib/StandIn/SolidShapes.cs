// Stand-in for the CAD host's solid modeller (primitive bodies): a prism (a profile extruded along
// an affine frame, cut by two planes: plain extrusions and the mitred pieces of a sweep), a ruled
// loft between two profiles of the same structure (tapered extrusions and lofts), an ellipsoid (a
// sphere after any affine transform) and a profile turned about an axis (cones, tori and revolved
// bodies). Each knows its exact volume and first moments,
// point membership, the intervals a line spends inside it, its exact extents and its faces.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.StandIn
{
    /// <summary>Volume and first moments (∫x dV, ∫y dV, ∫z dV).</summary>
    internal struct Mass
    {
        public double V, Mx, My, Mz;
        public Mass(double v, double mx, double my, double mz) { V = v; Mx = mx; My = my; Mz = mz; }
        public static Mass operator +(Mass a, Mass b) => new Mass(a.V + b.V, a.Mx + b.Mx, a.My + b.My, a.Mz + b.Mz);
        public static Mass operator -(Mass a, Mass b) => new Mass(a.V - b.V, a.Mx - b.Mx, a.My - b.My, a.Mz - b.Mz);
        public static Mass operator *(Mass a, double s) => new Mass(a.V * s, a.Mx * s, a.My * s, a.Mz * s);
    }

    /// <summary>An affine frame: world = O + u·E1 + v·E2 + t·E3.</summary>
    internal struct Frame3
    {
        public Point3d O; public Vector3d E1, E2, E3;
        public Frame3(Point3d o, Vector3d e1, Vector3d e2, Vector3d e3) { O = o; E1 = e1; E2 = e2; E3 = e3; }
        public Point3d World(double u, double v, double t) => O + E1 * u + E2 * v + E3 * t;
        public double Det => E1.DotProduct(E2.CrossProduct(E3));
        public Frame3 Transformed(Matrix3d m) => new Frame3(m.Apply(O), m.Apply(E1), m.Apply(E2), m.Apply(E3));

        /// <summary>Local (u, v, t) of a world point.</summary>
        public void Local(Point3d p, out double u, out double v, out double t)
        {
            var d = p - O; var det = Det;
            u = d.DotProduct(E2.CrossProduct(E3)) / det;
            v = E1.DotProduct(d.CrossProduct(E3)) / det;
            t = E1.DotProduct(E2.CrossProduct(d)) / det;
        }
        public void LocalDir(Vector3d d, out double u, out double v, out double t)
        {
            var det = Det;
            u = d.DotProduct(E2.CrossProduct(E3)) / det;
            v = E1.DotProduct(d.CrossProduct(E3)) / det;
            t = E1.DotProduct(E2.CrossProduct(d)) / det;
        }
        public string Encode() => Shape.P(O) + ";" + Shape.P(E1) + ";" + Shape.P(E2) + ";" + Shape.P(E3);
        public static Frame3 Decode(string[] s, int at) => new Frame3(Shape.ParseP(s[at]), Shape.ParseV(s[at + 1]), Shape.ParseV(s[at + 2]), Shape.ParseV(s[at + 3]));
    }

    /// <summary>A face of a body: its loops (arcs as fine polygons), outward normal when planar, exact area.</summary>
    internal sealed class FaceDef
    {
        public List<List<Point3d>> Loops = new List<List<Point3d>>();
        public bool Planar = true;
        public Vector3d Normal;
        public double Area;
        public Point3d Center;
        /// <summary>Set for a circular-cylinder face: axis origin, unit axis, radius, height range, angle range.</summary>
        public Point3d CylOrigin; public Vector3d CylAxis, CylRef; public double CylRadius, CylH0, CylH1, CylA0, CylA1; public bool IsCylinder;
        /// <summary>Convex planar pieces covering the face (for booleans), each with its outward normal.</summary>
        public List<(List<Point3d> Poly, Vector3d Normal)> Facets = new List<(List<Point3d>, Vector3d)>();
        /// <summary>For a face of an extruded profile: which end (-1 start, +1 end, 0 side) and, for a straight side, its loop and segment.</summary>
        public int Cap, Loop = -1, Seg = -1, SegCount = 1;
    }

    internal abstract class Shape
    {
        public abstract Shape Transformed(Matrix3d m);
        public abstract bool Contains(Point3d p);
        public abstract Extents3d Bounds();
        public abstract Mass ExactMass();
        public abstract List<FaceDef> Faces();
        /// <summary>Parameter intervals of the line p + s·d inside the body, sorted and disjoint.</summary>
        public abstract List<(double, double)> Intervals(Point3d p, Vector3d d, double sMin, double sMax);
        /// <summary>Half-spaces n·x ≤ c when the body is a convex polyhedron, else null.</summary>
        public virtual List<(Vector3d N, double C)> ConvexPlanes() => null;
        /// <summary>Whether the body is convex (polyhedral or not).</summary>
        public virtual bool IsConvex => false;
        /// <summary>Outward faces of a convex body, arcs followed closely by straight edges; null when not convex.</summary>
        public virtual List<List<Point3d>> ConvexHullFaces(int perCircle = 4096) => null;
        public abstract string Encode();

        // ---------- shared helpers ----------
        internal static string D(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        internal static string P(Point3d p) => D(p.X) + "," + D(p.Y) + "," + D(p.Z);
        internal static string P(Vector3d p) => D(p.X) + "," + D(p.Y) + "," + D(p.Z);
        internal static double[] Nums(string s) => s.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        internal static Point3d ParseP(string s) { var a = Nums(s); return new Point3d(a[0], a[1], a[2]); }
        internal static Vector3d ParseV(string s) { var a = Nums(s); return new Vector3d(a[0], a[1], a[2]); }

        public static Shape Decode(string s)
        {
            var kind = s[0];
            var body = s.Substring(2, s.Length - 3);
            var parts = body.Split(';');
            switch (kind)
            {
                case 'P':
                    {
                        var f = Frame3.Decode(parts, 0);
                        var t0 = Nums(parts[4]); var t1 = Nums(parts[5]);
                        return new PrismShape(f, Profile2.Decode(parts[6]), t0[0], t0[1], t0[2], t1[0], t1[1], t1[2]);
                    }
                case 'L':
                    return new LoftShape(Frame3.Decode(parts, 0), Profile2.Decode(parts[4]), Profile2.Decode(parts[5]));
                case 'S':
                    return new EllipsoidShape(Frame3.Decode(parts, 0));
                case 'R':
                    return new RevolvedShape(Frame3.Decode(parts, 0), Profile2.Decode(parts[5]), Nums(parts[4])[0]);
            }
            throw new FormatException("unknown body " + kind);
        }

        /// <summary>Even-odd pairing of sorted crossings into inside intervals.</summary>
        internal static List<(double, double)> Pair(List<double> xs)
        {
            var r = new List<(double, double)>();
            for (int i = 0; i + 1 < xs.Count; i += 2) if (xs[i + 1] > xs[i]) r.Add((xs[i], xs[i + 1]));
            return r;
        }

        internal static List<(double, double)> Clip(List<(double, double)> iv, double lo, double hi)
        {
            var r = new List<(double, double)>();
            foreach (var (a, b) in iv)
            {
                var x = Math.Max(a, lo); var y = Math.Min(b, hi);
                if (y > x) r.Add((x, y));
            }
            return r;
        }

        /// <summary>Intervals by sampling membership along the line and refining each change by bisection.</summary>
        internal List<(double, double)> SampledIntervals(Point3d p, Vector3d d, double sMin, double sMax, int steps = 160)
        {
            var r = new List<(double, double)>();
            double h = (sMax - sMin) / steps; bool prev = Contains(p + d * sMin); double start = sMin;
            for (int i = 1; i <= steps; i++)
            {
                double s = sMin + h * i; bool cur = Contains(p + d * s);
                if (cur != prev)
                {
                    double a = s - h, b = s;
                    for (int k = 0; k < 40; k++) { var m = (a + b) / 2; if (Contains(p + d * m) == prev) a = m; else b = m; }
                    var x = (a + b) / 2;
                    if (cur) start = x; else r.Add((start, x));
                    prev = cur;
                }
            }
            if (prev) r.Add((start, sMax));
            return r;
        }

        /// <summary>Splits a planar polygon with holes into triangles (ear clipping after bridging the holes).</summary>
        internal static List<List<Point3d>> Triangulate(List<List<Point3d>> loops, Vector3d normal)
        {
            var n = normal.GetNormal();
            var ax = n.GetPerpendicularVector().GetNormal(); var ay = n.CrossProduct(ax);
            var o = loops[0][0];
            List<V2> To2(List<Point3d> l) => l.Select(p => new V2((p - o).DotProduct(ax), (p - o).DotProduct(ay))).ToList();
            var outer2 = To2(loops[0]); var outer3 = new List<Point3d>(loops[0]);
            if (SignedArea(outer2) < 0) { outer2.Reverse(); outer3.Reverse(); }
            // holes, rightmost first, each bridged to a visible outer vertex
            var holes = loops.Skip(1).Select(h => (h2: To2(h), h3: new List<Point3d>(h))).ToList();
            foreach (var h in holes) if (SignedArea(h.h2) > 0) { h.h2.Reverse(); h.h3.Reverse(); }
            foreach (var h in holes.OrderByDescending(h => h.h2.Max(p => p.X)))
            {
                int hi = 0; for (int i = 1; i < h.h2.Count; i++) if (h.h2[i].X > h.h2[hi].X) hi = i;
                var hp = h.h2[hi];
                int best = -1; double bestD = double.MaxValue;
                for (int i = 0; i < outer2.Count; i++)
                {
                    var q = outer2[i]; if (q.X < hp.X - 1e-12) continue;
                    var dist = (q - hp).Length;
                    if (dist < bestD && SegmentClear(outer2, h.h2, hp, q)) { bestD = dist; best = i; }
                }
                if (best < 0) for (int i = 0; i < outer2.Count; i++) { var dist = (outer2[i] - hp).Length; if (dist < bestD) { bestD = dist; best = i; } }
                var n2 = new List<V2>(); var n3 = new List<Point3d>();
                for (int i = 0; i <= best; i++) { n2.Add(outer2[i]); n3.Add(outer3[i]); }
                for (int k = 0; k <= h.h2.Count; k++) { n2.Add(h.h2[(hi + k) % h.h2.Count]); n3.Add(h.h3[(hi + k) % h.h3.Count]); }
                for (int i = best; i < outer2.Count; i++) { n2.Add(outer2[i]); n3.Add(outer3[i]); }
                outer2 = n2; outer3 = n3;
            }
            var tris = new List<List<Point3d>>();
            if (loops.Count == 1 && IsConvex2(outer2))
            {
                // a convex loop is one convex piece already
                tris.Add(outer3);
                return tris;
            }
            var idx = Enumerable.Range(0, outer2.Count).ToList();
            int guard = 0;
            while (idx.Count > 3 && guard++ < 100000)
            {
                bool clipped = false;
                for (int k = 0; k < idx.Count; k++)
                {
                    int a = idx[(k - 1 + idx.Count) % idx.Count], b = idx[k], c = idx[(k + 1) % idx.Count];
                    var pa = outer2[a]; var pb = outer2[b]; var pc = outer2[c];
                    var cr = (pb - pa).Cross(pc - pb);
                    if (cr <= 1e-14 * Math.Max(1e-30, (pb - pa).Length * (pc - pb).Length)) { if (Math.Abs(cr) <= 1e-14 * Math.Max(1e-30, (pb - pa).Length * (pc - pb).Length) && (pb - pa).Dot(pc - pb) > 0) { idx.RemoveAt(k); clipped = true; break; } continue; }
                    bool ear = true;
                    foreach (var j in idx)
                    {
                        if (j == a || j == b || j == c) continue;
                        var pj = outer2[j];
                        if ((pj - pa).Length < 1e-12 || (pj - pb).Length < 1e-12 || (pj - pc).Length < 1e-12) continue;
                        if (InTri(pj, pa, pb, pc)) { ear = false; break; }
                    }
                    if (!ear) continue;
                    tris.Add(new List<Point3d> { outer3[a], outer3[b], outer3[c] });
                    idx.RemoveAt(k); clipped = true; break;
                }
                if (!clipped) break;
            }
            if (idx.Count == 3) tris.Add(new List<Point3d> { outer3[idx[0]], outer3[idx[1]], outer3[idx[2]] });
            return tris;
        }

        private static bool IsConvex2(List<V2> poly)
        {
            for (int i = 0; i < poly.Count; i++)
            {
                var a = poly[i]; var b = poly[(i + 1) % poly.Count]; var c = poly[(i + 2) % poly.Count];
                if ((b - a).Cross(c - b) < -1e-12 * Math.Max(1e-30, (b - a).Length * (c - b).Length)) return false;
            }
            return true;
        }

        private static bool SegmentClear(List<V2> outer, List<V2> hole, V2 a, V2 b)
        {
            bool Cross(List<V2> poly)
            {
                for (int i = 0; i < poly.Count; i++)
                {
                    var p = poly[i]; var q = poly[(i + 1) % poly.Count];
                    if ((p - a).Length < 1e-12 || (q - a).Length < 1e-12 || (p - b).Length < 1e-12 || (q - b).Length < 1e-12) continue;
                    var d1 = (b - a).Cross(p - a); var d2 = (b - a).Cross(q - a);
                    var d3 = (q - p).Cross(a - p); var d4 = (q - p).Cross(b - p);
                    if (d1 * d2 < 0 && d3 * d4 < 0) return true;
                }
                return false;
            }
            return !Cross(outer) && !Cross(hole);
        }

        private static bool InTri(V2 p, V2 a, V2 b, V2 c)
        {
            var d1 = (b - a).Cross(p - a); var d2 = (c - b).Cross(p - b); var d3 = (a - c).Cross(p - c);
            return d1 >= -1e-14 && d2 >= -1e-14 && d3 >= -1e-14;
        }

        internal static double SignedArea(List<V2> poly)
        {
            double a = 0; for (int i = 0; i < poly.Count; i++) a += poly[i].Cross(poly[(i + 1) % poly.Count]); return a / 2;
        }

        /// <summary>Area vector (normal × area) of a closed 3D polygon (Newell).</summary>
        internal static Vector3d AreaVector(IList<Point3d> pts)
        {
            var s = new Vector3d(0, 0, 0);
            for (int i = 0; i < pts.Count; i++) s += pts[i].GetAsVector().CrossProduct(pts[(i + 1) % pts.Count].GetAsVector());
            return s * 0.5;
        }

        internal static Point3d Centroid(IList<Point3d> pts)
        {
            double x = 0, y = 0, z = 0; foreach (var p in pts) { x += p.X; y += p.Y; z += p.Z; }
            return new Point3d(x / pts.Count, y / pts.Count, z / pts.Count);
        }

        /// <summary>A planar face from its loops (outer first) with the given outward normal; facets by triangulation.</summary>
        internal static FaceDef PlanarFace(List<List<Point3d>> loops, Vector3d outward)
        {
            var f = new FaceDef { Loops = loops, Planar = true };
            var av = new Vector3d(0, 0, 0);
            var outerAv = AreaVector(loops[0]);
            var n = outerAv.Length > 0 ? outerAv.GetNormal() : outward.GetNormal();
            if (n.DotProduct(outward) < 0) n = -n;
            double area = Math.Abs(outerAv.DotProduct(n));
            for (int i = 1; i < loops.Count; i++) area -= Math.Abs(AreaVector(loops[i]).DotProduct(n));
            f.Normal = n; f.Area = area;
            f.Center = Centroid(loops[0]);
            foreach (var tri in Triangulate(loops, n)) f.Facets.Add((tri, n));
            return f;
        }
    }

    /// <summary>A profile extruded along E3 of its frame, between the planes t = c0 + a0·u + b0·v and t = c1 + a1·u + b1·v.</summary>
    internal sealed class PrismShape : Shape
    {
        public readonly Frame3 F; public readonly Profile2 Prof;
        public readonly double C0, A0, B0, C1, A1, B1;

        public PrismShape(Frame3 f, Profile2 prof, double c0, double a0, double b0, double c1, double a1, double b1)
        { F = f; Prof = prof; C0 = c0; A0 = a0; B0 = b0; C1 = c1; A1 = a1; B1 = b1; }

        /// <summary>A straight extrusion of the profile by E3 (t from 0 to 1).</summary>
        public static PrismShape Extrusion(Frame3 f, Profile2 prof) => new PrismShape(f, prof, 0, 0, 0, 1, 0, 0);

        public double T0(double u, double v) => C0 + A0 * u + B0 * v;
        public double T1(double u, double v) => C1 + A1 * u + B1 * v;

        public override Shape Transformed(Matrix3d m) => new PrismShape(F.Transformed(m), Prof, C0, A0, B0, C1, A1, B1);

        public override bool Contains(Point3d p)
        {
            F.Local(p, out var u, out var v, out var t);
            return t >= T0(u, v) && t <= T1(u, v) && Prof.Contains(u, v);
        }

        public override Mass ExactMass()
        {
            var m = Prof.Moments(); var det = Math.Abs(F.Det);
            double dc = C1 - C0, da = A1 - A0, db = B1 - B0;
            double vol = dc * m[0] + da * m[1] + db * m[2];
            double iu = dc * m[1] + da * m[3] + db * m[4];
            double iv = dc * m[2] + da * m[4] + db * m[5];
            double Sq(double c, double a, double b) => c * c * m[0] + a * a * m[3] + b * b * m[5] + 2 * a * c * m[1] + 2 * b * c * m[2] + 2 * a * b * m[4];
            double it = (Sq(C1, A1, B1) - Sq(C0, A0, B0)) / 2;
            var o = F.O.GetAsVector();
            var first = o * vol + F.E1 * iu + F.E2 * iv + F.E3 * it;
            return new Mass(vol * det, first.X * det, first.Y * det, first.Z * det);
        }

        private Point3d At(V2 q, bool top) => F.World(q.X, q.Y, top ? T1(q.X, q.Y) : T0(q.X, q.Y));

        public override Extents3d Bounds()
        {
            var e = new Extents3d();
            foreach (var loop in Prof.Loops)
                for (int i = 0; i < loop.Count; i++)
                    foreach (var top in new[] { false, true })
                    {
                        e.AddPoint(At(loop.P[i], top));
                        if (loop.B[i] == 0) continue;
                        // world coordinate along each axis is K + A cosθ + B sinθ over the arc: add its extremes
                        loop.Arc(i, out var c, out var r, out var a0, out var sw);
                        var pc = At(c, top);
                        var px = At(c + new V2(r, 0), top) - pc; var py = At(c + new V2(0, r), top) - pc;
                        for (int axis = 0; axis < 3; axis++)
                        {
                            double A = axis == 0 ? px.X : axis == 1 ? px.Y : px.Z, B = axis == 0 ? py.X : axis == 1 ? py.Y : py.Z;
                            var th = Math.Atan2(B, A);
                            foreach (var cand in new[] { th, th + Math.PI })
                                if (InSweep(cand, a0, sw)) e.AddPoint(pc + px * Math.Cos(cand) + py * Math.Sin(cand));
                        }
                    }
            return e;
        }

        internal static bool InSweep(double a, double a0, double sw)
        {
            var rel = (a - a0) * Math.Sign(sw);
            rel %= 2 * Math.PI; if (rel < 0) rel += 2 * Math.PI;
            return rel <= Math.Abs(sw) + 1e-12;
        }

        public override List<(double, double)> Intervals(Point3d p, Vector3d d, double sMin, double sMax)
        {
            F.Local(p, out var u, out var v, out var t);
            F.LocalDir(d, out var du, out var dv, out var dt);
            List<(double, double)> iv;
            var dl = Math.Sqrt(du * du + dv * dv);
            if (dl < 1e-14) iv = Prof.Contains(u, v) ? new List<(double, double)> { (sMin, sMax) } : new List<(double, double)>();
            else iv = Pair(Prof.Crossings(new V2(u, v), new V2(du, dv)));
            // t(s) - T0(u(s), v(s)) ≥ 0 and T1(...) - t(s) ≥ 0, both linear in s
            double lo = sMin, hi = sMax;
            void Half(double k0, double k1) // k0 + k1 s ≥ 0
            {
                if (Math.Abs(k1) < 1e-300) { if (k0 < 0) { lo = 1; hi = 0; } return; }
                var s = -k0 / k1; if (k1 > 0) lo = Math.Max(lo, s); else hi = Math.Min(hi, s);
            }
            Half(t - T0(u, v), dt - (A0 * du + B0 * dv));
            Half(T1(u, v) - t, (A1 * du + B1 * dv) - dt);
            return hi > lo ? Clip(iv, lo, hi) : new List<(double, double)>();
        }

        public override bool IsConvex => Prof.IsConvexSingle();

        public override List<List<Point3d>> ConvexHullFaces(int perCircle = 4096)
        {
            if (!Prof.IsConvexSingle()) return null;
            var poly = Prof.Loops[0].Polygon(perCircle);
            var bottom = poly.Select(q => At(q, false)).ToList();
            var top = poly.Select(q => At(q, true)).ToList();
            var axis = F.E1.CrossProduct(F.E2) * Math.Sign(F.Det);
            var faces = new List<List<Point3d>>();
            if (AreaVector(bottom).DotProduct(axis) > 0) bottom.Reverse();
            if (AreaVector(top).DotProduct(axis) < 0) top.Reverse();
            faces.Add(bottom); faces.Add(top);
            var centre = Centroid(bottom.Concat(top).ToList());
            for (int i = 0; i < poly.Count; i++)
            {
                int j = (i + 1) % poly.Count;
                var quad = new List<Point3d> { At(poly[i], false), At(poly[j], false), At(poly[j], true), At(poly[i], true) };
                var av = AreaVector(quad);
                if (av.Length == 0) continue;
                if (av.DotProduct(Centroid(quad) - centre) < 0) quad.Reverse();
                faces.Add(quad);
            }
            return faces;
        }

        public override List<(Vector3d N, double C)> ConvexPlanes()
        {
            if (Prof.HasArcs || !Prof.IsConvexSingle()) return null;
            return Faces().Select(f => (f.Normal, f.Normal.DotProduct(f.Loops[0][0].GetAsVector()))).ToList();
        }

        public override List<FaceDef> Faces()
        {
            var faces = new List<FaceDef>();
            var sign = Math.Sign(F.Det); // +1 when E1, E2, E3 is right-handed
            var axisOut = F.E1.CrossProduct(F.E2); // points along +t for a right-handed frame
            var polys = Prof.Polygons;
            // caps: bottom faces -t, top faces +t
            var bottom = polys.Select(pl => pl.Select(q => At(q, false)).ToList()).ToList();
            var top = polys.Select(pl => pl.Select(q => At(q, true)).ToList()).ToList();
            foreach (var (loops, outward) in new[] { (bottom, -axisOut * sign), (top, axisOut * sign) })
            {
                // split into outer loops with their holes
                foreach (var group in GroupLoops(loops, polys))
                {
                    var f = PlanarFace(group, outward);
                    f.Cap = ReferenceEquals(loops, bottom) ? -1 : 1;
                    faces.Add(f);
                }
            }
            // the exact cap area (arcs included) replaces the polygon area
            if (faces.Count > 0)
            {
                foreach (var f in faces.Take(faces.Count / 2)) f.Area = CapArea(f, false);
                foreach (var f in faces.Skip(faces.Count / 2)) f.Area = CapArea(f, true);
            }
            // side faces: one per straight segment, one per run of arcs on the same circle
            for (int li = 0; li < Prof.Loops.Count; li++)
            {
                var loop = Prof.Loops[li];
                for (int i = 0; i < loop.Count; i++)
                {
                    var a = loop.P[i]; var b = loop.P[(i + 1) % loop.Count];
                    if (loop.B[i] == 0)
                    {
                        var quad = new List<Point3d> { At(a, false), At(b, false), At(b, true), At(a, true) };
                        // outward is to the right of the segment in the profile (material on the left)
                        var e = b - a; var right = new V2(e.Y, -e.X);
                        var outward = (F.E1 * right.X + F.E2 * right.Y);
                        var n = AreaVector(quad);
                        if (n.Length < 1e-300) continue;
                        if (n.DotProduct(outward) < 0) quad.Reverse();
                        var f = PlanarFace(new List<List<Point3d>> { quad }, outward);
                        f.Loop = li; f.Seg = i;
                        faces.Add(f);
                        continue;
                    }
                    int count = 1;
                    loop.Arc(i, out var c0, out var r0, out _, out _);
                    while (i + count < loop.Count && loop.B[i + count] != 0)
                    {
                        loop.Arc(i + count, out var c1, out var r1, out _, out _);
                        if ((c1 - c0).Length > 1e-9 * Math.Max(1, r0) || Math.Abs(r1 - r0) > 1e-9 * Math.Max(1, r0)) break;
                        count++;
                    }
                    var arcFace = ArcFace(loop, i, count);
                    arcFace.Loop = li; arcFace.Seg = i; arcFace.SegCount = count;
                    faces.Add(arcFace);
                    i += count - 1;
                }
            }
            return faces;
        }

        private double CapArea(FaceDef f, bool top)
        {
            // area of the cap = profile area of the loops in this face × |∂x/∂u × ∂x/∂v| on the cap plane
            var a = top ? A1 : A0; var b = top ? B1 : B0;
            var j = (F.E1 + F.E3 * a).CrossProduct(F.E2 + F.E3 * b).Length;
            // profile loops belonging to this face: match by first point
            double area = 0;
            foreach (var loop in Prof.Loops)
            {
                var p = At(loop.P[0], top);
                if (f.Loops.Any(l => l.Any(q => q.DistanceTo(p) < 1e-9 * Math.Max(1, p.GetAsVector().Length)))) area += loop.SignedArea();
            }
            return Math.Abs(area) * j;
        }

        /// <summary>The side face along arcs i .. i+count-1 of a loop (all on one circle).</summary>
        private FaceDef ArcFace(PLoop loop, int first, int count)
        {
            loop.Arc(first, out var c, out var r, out var a0, out _);
            var f = new FaceDef { Planar = false };
            var bottomLine = new List<Point3d>(); var topLine = new List<Point3d>();
            double area = 0, sweep = 0;
            for (int i = first; i < first + count; i++)
            {
                loop.Arc(i, out _, out _, out _, out var sw);
                sweep += sw;
                // the same points as the profile's polygon (Profile2.Polygons), so faces and membership agree
                int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(sw) / (2 * Math.PI) * 256));
                var pts = new List<V2>();
                for (int k = 0; k <= n; k++) pts.Add(loop.At(i, (double)k / n));
                for (int k = 0; k < n; k++)
                {
                    var q = new List<Point3d> { At(pts[k], false), At(pts[k + 1], false), At(pts[k + 1], true), At(pts[k], true) };
                    var mid = loop.At(i, (k + 0.5) / n); var radial = (mid - c) * Math.Sign(sw);
                    var outward = F.E1 * radial.X + F.E2 * radial.Y;
                    var av = AreaVector(q);
                    if (av.DotProduct(outward) < 0) q.Reverse();
                    if (av.Length > 0) f.Facets.Add((q, av.GetNormal() * Math.Sign(av.DotProduct(outward))));
                }
                for (int k = i == first ? 0 : 1; k <= n; k++) { bottomLine.Add(At(pts[k], false)); topLine.Add(At(pts[k], true)); }
                // exact side area: ∫ |x_θ × x_t| dθ dt with t between the cut planes (Gauss over the sweep)
                for (int g = 0; g < Gauss.X.Length; g++)
                    for (int piece = 0; piece < 16; piece++)
                    {
                        double t0 = piece / 16.0, t1 = (piece + 1) / 16.0;
                        var tt = t0 + (t1 - t0) * (Gauss.X[g] + 1) / 2; var w = Gauss.W[g] * (t1 - t0) / 2;
                        var q = loop.At(i, tt); var tan = loop.Tangent(i, tt);
                        var len = T1(q.X, q.Y) - T0(q.X, q.Y);
                        var xs = F.E1 * tan.X + F.E2 * tan.Y;
                        area += xs.CrossProduct(F.E3).Length * len * w;
                    }
            }
            topLine.Reverse();
            f.Loops.Add(bottomLine.Concat(topLine).ToList());
            f.Area = area;
            var midp = loop.At(first, 0.5); f.Center = F.World(midp.X, midp.Y, (T0(midp.X, midp.Y) + T1(midp.X, midp.Y)) / 2);
            // a true circular cylinder when E1, E2 are orthogonal of equal length and E3 is perpendicular to both
            double l1 = F.E1.Length, l2 = F.E2.Length;
            if (Math.Abs(l1 - l2) < 1e-9 * l1 && Math.Abs(F.E1.DotProduct(F.E2)) < 1e-9 * l1 * l2
                && Math.Abs(F.E1.DotProduct(F.E3)) < 1e-9 * l1 * F.E3.Length && Math.Abs(F.E2.DotProduct(F.E3)) < 1e-9 * l2 * F.E3.Length)
            {
                f.IsCylinder = true;
                f.CylAxis = F.E3.GetNormal(); f.CylRadius = r * l1; f.CylRef = F.E1.GetNormal();
                f.CylOrigin = F.World(c.X, c.Y, T0(c.X, c.Y));
                f.CylH0 = 0; f.CylH1 = (T1(c.X, c.Y) - T0(c.X, c.Y)) * F.E3.Length;
                f.CylA0 = Math.Min(a0, a0 + sweep); f.CylA1 = Math.Max(a0, a0 + sweep);
            }
            return f;
        }

        /// <summary>Groups cap loops into faces: each outer (ccw) loop with the holes directly inside it.</summary>
        internal static List<List<List<Point3d>>> GroupLoops(List<List<Point3d>> loops3, List<List<V2>> loops2)
        {
            var groups = new List<List<List<Point3d>>>();
            var outers = new List<int>();
            for (int i = 0; i < loops2.Count; i++) if (SignedArea(loops2[i]) > 0) outers.Add(i);
            var byOuter = outers.ToDictionary(i => i, i => new List<List<Point3d>> { loops3[i] });
            for (int i = 0; i < loops2.Count; i++)
            {
                if (outers.Contains(i)) continue;
                // the smallest outer loop containing the hole
                int best = -1; double bestA = double.MaxValue;
                foreach (var o in outers)
                    if (Profile2.PointInPolygon(loops2[o], loops2[i][0]) && SignedArea(loops2[o]) < bestA) { best = o; bestA = SignedArea(loops2[o]); }
                if (best >= 0) byOuter[best].Add(loops3[i]);
            }
            foreach (var o in outers) groups.Add(byOuter[o]);
            return groups;
        }

        public override string Encode() => "P[" + F.Encode() + ";" + D(C0) + "," + D(A0) + "," + D(B0) + ";" + D(C1) + "," + D(A1) + "," + D(B1) + ";" + Prof.Encode() + "]";
    }

    /// <summary>A ruled body between profile P0 at t = 0 and profile P1 at t = 1 (same loops and vertex counts).</summary>
    internal sealed class LoftShape : Shape
    {
        public readonly Frame3 F; public readonly Profile2 P0, P1;
        public LoftShape(Frame3 f, Profile2 p0, Profile2 p1) { F = f; P0 = p0; P1 = p1; }

        public override Shape Transformed(Matrix3d m) => new LoftShape(F.Transformed(m), P0, P1);

        public override bool Contains(Point3d p)
        {
            F.Local(p, out var u, out var v, out var t);
            if (t < 0 || t > 1) return false;
            return P0.Lerp(P1, t).Contains(u, v);
        }

        public override Mass ExactMass()
        {
            // area and first moments of a section are cubic at most in t, so Simpson's rule is exact
            Mass At(double t)
            {
                var m = P0.Lerp(P1, t).Moments();
                var o = F.O.GetAsVector();
                var first = o * m[0] + F.E1 * m[1] + F.E2 * m[2] + F.E3 * (t * m[0]);
                return new Mass(m[0], first.X, first.Y, first.Z);
            }
            var s = (At(0) + At(0.5) * 4 + At(1)) * (1.0 / 6);
            return s * Math.Abs(F.Det);
        }

        public override Extents3d Bounds()
        {
            var e = new Extents3d();
            foreach (var (prof, t) in new[] { (P0, 0.0), (P1, 1.0) })
                foreach (var poly in prof.Polygons) foreach (var q in poly) e.AddPoint(F.World(q.X, q.Y, t));
            return e;
        }

        public override List<(double, double)> Intervals(Point3d p, Vector3d d, double sMin, double sMax)
            => SampledIntervals(p, d, sMin, sMax);

        public override bool IsConvex => P0.IsConvexSingle() && P1.IsConvexSingle() && Faces().All(f => f.Planar);

        public override List<(Vector3d N, double C)> ConvexPlanes()
        {
            if (P0.HasArcs || P1.HasArcs || !IsConvex) return null;
            return Faces().Select(f => (f.Normal, f.Normal.DotProduct(f.Loops[0][0].GetAsVector()))).ToList();
        }

        /// <summary>
        /// In this stub, a side loop that has arcs becomes one curved face built from flat quads
        /// and triangles, and its area is the sum of their areas, so it is approximate. A side loop
        /// with no arcs becomes separate planar faces, and a quad that is not flat is split into
        /// two triangles. The host modeller describes a lofted side with exact surfaces.
        /// </summary>
        public override List<FaceDef> Faces()
        {
            var faces = new List<FaceDef>();
            var sign = Math.Sign(F.Det);
            var axisOut = F.E1.CrossProduct(F.E2);
            var b = P0.Polygons.Select(pl => pl.Select(q => F.World(q.X, q.Y, 0)).ToList()).ToList();
            var t = P1.Polygons.Select(pl => pl.Select(q => F.World(q.X, q.Y, 1)).ToList()).ToList();
            foreach (var g in PrismShape.GroupLoops(b, P0.Polygons)) faces.Add(PlanarFace(g, -axisOut * sign));
            foreach (var g in PrismShape.GroupLoops(t, P1.Polygons)) faces.Add(PlanarFace(g, axisOut * sign));
            for (int k = 0; k < P0.Loops.Count; k++)
            {
                var pb = P0.Loops[k].Polygon(); var pt = P1.Loops[k].Polygon();
                if (pb.Count != pt.Count) continue;
                var l0 = P0.Loops[k];
                bool arcs = l0.B.Any(x => x != 0);
                var curved = new FaceDef { Planar = false };
                for (int i = 0; i < pb.Count; i++)
                {
                    int j = (i + 1) % pb.Count;
                    var quad = new List<Point3d> { F.World(pb[i].X, pb[i].Y, 0), F.World(pb[j].X, pb[j].Y, 0), F.World(pt[j].X, pt[j].Y, 1), F.World(pt[i].X, pt[i].Y, 1) };
                    var e = pb[j] - pb[i]; var right = new V2(e.Y, -e.X);
                    var outward = F.E1 * right.X + F.E2 * right.Y;
                    var av = AreaVector(quad);
                    if (av.Length < 1e-300) continue;
                    if (av.DotProduct(outward) < 0) quad.Reverse();
                    var n = av.GetNormal();
                    bool planar = Math.Abs((quad[3] - quad[0]).DotProduct(n)) < 1e-9 * Math.Max(1, (quad[3] - quad[0]).Length) && Math.Abs((quad[2] - quad[0]).DotProduct(n)) < 1e-9 * Math.Max(1, (quad[2] - quad[0]).Length);
                    if (arcs) { foreach (var tri in planar ? new List<List<Point3d>> { quad } : Split(quad)) curved.Facets.Add((tri, AreaVector(tri).GetNormal())); curved.Area += av.Length; continue; }
                    if (planar) faces.Add(PlanarFace(new List<List<Point3d>> { quad }, outward));
                    else foreach (var tri in Split(quad)) faces.Add(PlanarFace(new List<List<Point3d>> { tri }, outward));
                }
                if (arcs && curved.Facets.Count > 0)
                {
                    curved.Loops.Add(curved.Facets.SelectMany(x => x.Poly).ToList());
                    curved.Center = Centroid(curved.Loops[0]);
                    faces.Add(curved);
                }
            }
            return faces;
        }

        private static List<List<Point3d>> Split(List<Point3d> q) => new List<List<Point3d>> { new List<Point3d> { q[0], q[1], q[2] }, new List<Point3d> { q[0], q[2], q[3] } };

        public override string Encode() => "L[" + F.Encode() + ";" + P0.Encode() + ";" + P1.Encode() + "]";
    }

    /// <summary>The unit ball under the frame: world = O + u·E1 + v·E2 + t·E3 with u² + v² + t² ≤ 1.</summary>
    internal sealed class EllipsoidShape : Shape
    {
        public readonly Frame3 F;
        public EllipsoidShape(Frame3 f) { F = f; }
        public override Shape Transformed(Matrix3d m) => new EllipsoidShape(F.Transformed(m));
        public override bool Contains(Point3d p) { F.Local(p, out var u, out var v, out var t); return u * u + v * v + t * t <= 1; }
        public override Mass ExactMass()
        {
            var v = 4.0 / 3 * Math.PI * Math.Abs(F.Det);
            return new Mass(v, F.O.X * v, F.O.Y * v, F.O.Z * v);
        }
        public override Extents3d Bounds()
        {
            double Half(Func<Vector3d, double> c) => Math.Sqrt(c(F.E1) * c(F.E1) + c(F.E2) * c(F.E2) + c(F.E3) * c(F.E3));
            var h = new Vector3d(Half(x => x.X), Half(x => x.Y), Half(x => x.Z));
            return new Extents3d(F.O - h, F.O + h);
        }
        public override List<(double, double)> Intervals(Point3d p, Vector3d d, double sMin, double sMax)
        {
            F.Local(p, out var u, out var v, out var t);
            F.LocalDir(d, out var du, out var dv, out var dt);
            double a = du * du + dv * dv + dt * dt, b = 2 * (u * du + v * dv + t * dt), c = u * u + v * v + t * t - 1;
            var disc = b * b - 4 * a * c;
            if (a == 0 || disc <= 0) return new List<(double, double)>();
            var sq = Math.Sqrt(disc);
            return Clip(new List<(double, double)> { ((-b - sq) / (2 * a), (-b + sq) / (2 * a)) }, sMin, sMax);
        }
        public override bool IsConvex => true;
        /// <summary>
        /// The ellipsoid comes back as one curved face made of a 48 by 24 grid of flat facets in
        /// this stub. Its area is exact only when all three frame axes have the same length, and is
        /// the sum of the facet areas otherwise. The host modeller's sphere face is an exact
        /// spherical surface whose area is exact.
        /// </summary>
        public override List<FaceDef> Faces()
        {
            var f = new FaceDef { Planar = false };
            int nu = 48, nv = 24;
            Point3d S(int i, int j)
            {
                double th = 2 * Math.PI * i / nu, ph = Math.PI * j / nv - Math.PI / 2;
                return F.World(Math.Cos(ph) * Math.Cos(th), Math.Cos(ph) * Math.Sin(th), Math.Sin(ph));
            }
            for (int i = 0; i < nu; i++)
                for (int j = 0; j < nv; j++)
                {
                    var q = new List<Point3d> { S(i, j), S(i + 1, j), S(i + 1, j + 1), S(i, j + 1) };
                    if (j == 0) q.RemoveAt(0); else if (j == nv - 1) q.RemoveAt(2);
                    var av = AreaVector(q);
                    var outward = Centroid(q) - F.O;
                    if (av.DotProduct(outward) < 0) q.Reverse();
                    if (av.Length > 0) f.Facets.Add((q, av.GetNormal() * Math.Sign(av.DotProduct(outward))));
                }
            // area: exact for a sphere (equal axes), else the facet sum
            double l1 = F.E1.Length, l2 = F.E2.Length, l3 = F.E3.Length;
            f.Area = Math.Abs(l1 - l2) < 1e-9 * l1 && Math.Abs(l1 - l3) < 1e-9 * l1 ? 4 * Math.PI * l1 * l1 : f.Facets.Sum(x => AreaVector(x.Poly).Length);
            f.Loops.Add(new List<Point3d> { S(0, nv / 2) });
            f.Center = F.O;
            return new List<FaceDef> { f };
        }
        public override string Encode() => "S[" + F.Encode() + "]";
    }

    /// <summary>A profile in (r, z) turned about E3 from E1 towards E2 by the angle: world = O + E1·r cos φ + E2·r sin φ + E3·z.</summary>
    internal sealed class RevolvedShape : Shape
    {
        public readonly Frame3 F; public readonly Profile2 Prof; public readonly double Angle;
        public RevolvedShape(Frame3 f, Profile2 prof, double angle) { F = f; Prof = prof; Angle = Math.Min(angle, 2 * Math.PI); }

        private Point3d At(V2 q, double phi) => F.World(q.X * Math.Cos(phi), q.X * Math.Sin(phi), q.Y);

        public override Shape Transformed(Matrix3d m) => new RevolvedShape(F.Transformed(m), Prof, Angle);

        public override bool Contains(Point3d p)
        {
            F.Local(p, out var a, out var b, out var z);
            var phi = Math.Atan2(b, a);
            return (phi < 0 ? phi + 2 * Math.PI : phi) <= Angle && Prof.Contains(Math.Sqrt(a * a + b * b), z);
        }

        public override Mass ExactMass()
        {
            // Pappus: dV = r dr dz dφ, so V = φ∫r, ∫x = sin φ ∫r², ∫y = (1 - cos φ) ∫r², ∫z = φ∫rz in the frame
            var m = Prof.Moments(); var det = Math.Abs(F.Det);
            double vol = Angle * m[1];
            var first = F.O.GetAsVector() * vol + F.E1 * (Math.Sin(Angle) * m[3]) + F.E2 * ((1 - Math.Cos(Angle)) * m[3]) + F.E3 * (Angle * m[4]);
            return new Mass(vol * det, first.X * det, first.Y * det, first.Z * det);
        }

        public override Extents3d Bounds()
        {
            // along each world axis a profile point's circle is K + A cos φ + B sin φ: its ends and its extremes within the turn
            var phis = new[] { Math.Atan2(F.E2.X, F.E1.X), Math.Atan2(F.E2.Y, F.E1.Y), Math.Atan2(F.E2.Z, F.E1.Z) }
                .SelectMany(t => new[] { t, t + Math.PI }).Concat(new[] { 0, Angle }).Where(t => PrismShape.InSweep(t, 0, Angle)).ToList();
            var e = new Extents3d();
            foreach (var poly in Prof.Polygons) foreach (var q in poly) foreach (var phi in phis) e.AddPoint(At(q, phi));
            return e;
        }

        public override List<(double, double)> Intervals(Point3d p, Vector3d d, double sMin, double sMax)
        {
            // the line meets the cone an edge of the profile sweeps where its ρ(s)² equals the edge's r(s)² (quadratic
            // in s), and the ends of a part turn; between those points it is inside or out as a probe finds
            F.Local(p, out var a0, out var b0, out var z0);
            F.LocalDir(d, out var da, out var db, out var dz);
            double A = da * da + db * db, B = 2 * (a0 * da + b0 * db), C = a0 * a0 + b0 * b0;
            var xs = new List<double> { sMin, sMax, -b0 / db, (a0 * Math.Sin(Angle) - b0 * Math.Cos(Angle)) / (db * Math.Cos(Angle) - da * Math.Sin(Angle)) };
            foreach (var poly in Prof.Polygons)
                for (int i = 0; i < poly.Count; i++)
                {
                    V2 q = poly[i], e = poly[(i + 1) % poly.Count] - q;
                    if (e.Y == 0) { xs.Add((q.Y - z0) / dz); continue; }
                    double t0 = (z0 - q.Y) / e.Y, t1 = dz / e.Y, al = q.X + e.X * t0, be = e.X * t1;
                    double qa = A - be * be, qb = B - 2 * al * be, qc = C - al * al, disc = qb * qb - 4 * qa * qc;
                    var roots = Math.Abs(qa) <= 1e-12 * (A + be * be) ? new[] { -qc / qb } : disc < 0 ? new double[0] : new[] { (-qb - Math.Sqrt(disc)) / (2 * qa), (-qb + Math.Sqrt(disc)) / (2 * qa) };
                    xs.AddRange(roots.Where(s => t0 + t1 * s >= -1e-9 && t0 + t1 * s <= 1 + 1e-9));
                }
            xs = xs.Where(s => s >= sMin && s <= sMax).Distinct().OrderBy(s => s).ToList();
            var r = new List<(double, double)>();
            for (int i = 0; i + 1 < xs.Count; i++)
            {
                if (!Contains(p + d * ((xs[i] + xs[i + 1]) / 2))) continue;
                if (r.Count > 0 && r[r.Count - 1].Item2 == xs[i]) r[r.Count - 1] = (r[r.Count - 1].Item1, xs[i + 1]); else r.Add((xs[i], xs[i + 1]));
            }
            return r;
        }

        /// <summary>
        /// Each curved face here is a set of flat quads, with 64 angular steps per full turn
        /// between neighbouring profile points. Its area is the sum of the quad areas, so it is
        /// approximate. The host modeller gives a revolved body exact surfaces of revolution, such
        /// as cones, tori and spheres, with exact areas.
        /// </summary>
        public override List<FaceDef> Faces()
        {
            var faces = new List<FaceDef>();
            // the ends of a part turn: the profile at φ = 0 facing back and at φ = Angle facing on
            if (Angle < 2 * Math.PI)
                foreach (var (phi, outward) in new[] { (0.0, -F.E2), (Angle, F.E2 * Math.Cos(Angle) - F.E1 * Math.Sin(Angle)) })
                    foreach (var g in PrismShape.GroupLoops(Prof.Polygons.Select(pl => pl.Select(q => At(q, phi)).ToList()).ToList(), Prof.Polygons))
                        faces.Add(PlanarFace(g, outward));
            // a curved face per loop: quads between neighbouring profile points and neighbouring angles
            int n = Math.Max(2, (int)Math.Ceiling(Angle / (2 * Math.PI) * 64));
            foreach (var poly in Prof.Polygons)
            {
                var f = new FaceDef { Planar = false };
                for (int i = 0; i < poly.Count; i++)
                {
                    var a = poly[i]; var e = poly[(i + 1) % poly.Count] - a;
                    for (int j = 0; j < n; j++)
                    {
                        double p0 = Angle * j / n, p1 = Angle * (j + 1) / n, pm = (p0 + p1) / 2;
                        var q = new List<Point3d> { At(a, p0), At(a + e, p0), At(a + e, p1), At(a, p1) }.Distinct().ToList();
                        // outward is to the right of the profile's edge (material on its left)
                        var outward = (F.E1 * Math.Cos(pm) + F.E2 * Math.Sin(pm)) * e.Y - F.E3 * e.X;
                        var av = AreaVector(q);
                        if (q.Count < 3 || av.Length <= 0) continue;
                        if (av.DotProduct(outward) < 0) q.Reverse();
                        f.Facets.Add((q, av.GetNormal() * Math.Sign(av.DotProduct(outward))));
                        f.Area += av.Length;
                    }
                }
                if (f.Facets.Count == 0) continue;
                f.Loops.Add(poly.Select(q => At(q, 0)).ToList());
                f.Center = Centroid(f.Loops[0]);
                faces.Add(f);
            }
            return faces;
        }

        public override string Encode() => "R[" + F.Encode() + ";" + D(Angle) + ";" + Prof.Encode() + "]";
    }
}
