// Stand-in for the CAD host's solid modeller (bodies and booleans): a body is a tree of boolean
// operations over primitive shapes. Its volume and centroid are exact where the tree reduces to
// intersections of convex polyhedra, of shapes lying inside convex ones, or of shapes apart from
// each other (inclusion–exclusion over the tree); otherwise they come from a fine numeric
// integration (exact intervals along a grid of lines). Its faces are the primitives' faces cut by
// the other primitives' planes and kept where the body changes from inside to outside across them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.StandIn
{
    internal enum BodyOp { Leaf, Union, Subtract, Intersect, Disjoint }

    internal sealed class SolidBody
    {
        public BodyOp Op;
        public Shape Leaf;
        public List<SolidBody> Kids = new List<SolidBody>();

        private Extents3d? _bounds;
        private List<FaceDef> _faces;

        public static SolidBody Of(Shape s) => new SolidBody { Op = BodyOp.Leaf, Leaf = s };
        public static SolidBody Combine(BodyOp op, params SolidBody[] kids) => new SolidBody { Op = op, Kids = kids.ToList() };

        public IEnumerable<Shape> Leaves() => Op == BodyOp.Leaf ? new[] { Leaf } : Kids.SelectMany(k => k.Leaves());

        public SolidBody Transformed(Matrix3d m) => Op == BodyOp.Leaf ? Of(Leaf.Transformed(m)) : new SolidBody { Op = Op, Kids = Kids.Select(k => k.Transformed(m)).ToList() };

        public bool Contains(Point3d p) => Contains(p, null, false);

        /// <summary>Membership with one shape's answer given (a point just inside or outside a face of that shape).</summary>
        private bool Contains(Point3d p, Shape given, bool givenValue)
        {
            switch (Op)
            {
                case BodyOp.Leaf: return ReferenceEquals(Leaf, given) ? givenValue : Leaf.Contains(p);
                case BodyOp.Union: case BodyOp.Disjoint: return Kids.Any(k => k.Contains(p, given, givenValue));
                case BodyOp.Subtract: return Kids[0].Contains(p, given, givenValue) && !Kids.Skip(1).Any(k => k.Contains(p, given, givenValue));
                default: return Kids.All(k => k.Contains(p, given, givenValue));
            }
        }

        // ---------------- extents ----------------

        public Extents3d Bounds()
        {
            if (_bounds != null) return _bounds.Value;
            Extents3d e;
            if (Op == BodyOp.Leaf) e = Leaf.Bounds();
            else if (Op == BodyOp.Union || Op == BodyOp.Disjoint) { e = Kids[0].Bounds(); foreach (var k in Kids.Skip(1)) e.AddExtents(k.Bounds()); }
            else
            {
                // subtract / intersect: from the faces that remain
                var pts = Faces().SelectMany(f => f.Facets.SelectMany(x => x.Poly)).ToList();
                if (pts.Count == 0) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidExtents);
                e = new Extents3d(); foreach (var p in pts) e.AddPoint(p);
            }
            _bounds = e;
            return e;
        }

        /// <summary>Coarse box: the box of the leaves that can contribute (for pruning).</summary>
        public Extents3d LooseBounds()
        {
            switch (Op)
            {
                case BodyOp.Leaf: return Leaf.Bounds();
                case BodyOp.Subtract: return Kids[0].LooseBounds();
                case BodyOp.Intersect:
                    {
                        var e = Kids[0].LooseBounds();
                        foreach (var k in Kids.Skip(1)) e = Meet(e, k.LooseBounds());
                        return e;
                    }
                default:
                    {
                        var e = Kids[0].LooseBounds(); foreach (var k in Kids.Skip(1)) e.AddExtents(k.LooseBounds()); return e;
                    }
            }
        }

        internal static Extents3d Meet(Extents3d a, Extents3d b)
        {
            var min = new Point3d(Math.Max(a.MinPoint.X, b.MinPoint.X), Math.Max(a.MinPoint.Y, b.MinPoint.Y), Math.Max(a.MinPoint.Z, b.MinPoint.Z));
            var max = new Point3d(Math.Min(a.MaxPoint.X, b.MaxPoint.X), Math.Min(a.MaxPoint.Y, b.MaxPoint.Y), Math.Min(a.MaxPoint.Z, b.MaxPoint.Z));
            if (max.X < min.X) max = new Point3d(min.X, max.Y, max.Z);
            if (max.Y < min.Y) max = new Point3d(max.X, min.Y, max.Z);
            if (max.Z < min.Z) max = new Point3d(max.X, max.Y, min.Z);
            return new Extents3d(min, max);
        }

        internal static bool Apart(Extents3d a, Extents3d b, double tol)
            => a.MaxPoint.X < b.MinPoint.X - tol || b.MaxPoint.X < a.MinPoint.X - tol
            || a.MaxPoint.Y < b.MinPoint.Y - tol || b.MaxPoint.Y < a.MinPoint.Y - tol
            || a.MaxPoint.Z < b.MinPoint.Z - tol || b.MaxPoint.Z < a.MinPoint.Z - tol;

        internal static double Size(Extents3d e) => (e.MaxPoint - e.MinPoint).Length;

        // ---------------- mass ----------------

        private Mass? _first;
        private double[] _second;

        /// <summary>Volume and first moments: exact where the tree allows, else numeric.</summary>
        public Mass MassProps()
        {
            if (_first != null) return _first.Value;
            var budget = 4096;
            var exact = Exact(this, new List<SolidBody>(), ref budget);
            if (exact == null) { var n = Numeric(this); _second = n.second; exact = n.m; }
            _first = exact;
            return exact.Value;
        }

        /// <summary>Second moments (∫xx, ∫yy, ∫zz, ∫xy, ∫yz, ∫zx), numeric.</summary>
        public double[] SecondMoments() => _second ??= Numeric(this).second;

        /// <summary>∫ over (e ∩ every body in c); null when some part cannot be done exactly.</summary>
        private static Mass? Exact(SolidBody e, List<SolidBody> c, ref int budget)
        {
            if (--budget < 0) return null;
            switch (e.Op)
            {
                case BodyOp.Disjoint:
                    {
                        var s = new Mass();
                        foreach (var k in e.Kids) { var m = Exact(k, c, ref budget); if (m == null) return null; s += m.Value; }
                        return s;
                    }
                case BodyOp.Union:
                    {
                        // fold: U(a, b, ...) = U(U(a, b), ...)
                        SolidBody acc = e.Kids[0];
                        Mass? total = Exact(acc, c, ref budget);
                        if (total == null) return null;
                        for (int i = 1; i < e.Kids.Count; i++)
                        {
                            var y = Exact(e.Kids[i], c, ref budget); if (y == null) return null;
                            var both = Exact(acc, With(c, e.Kids[i]), ref budget); if (both == null) return null;
                            total = total.Value + y.Value - both.Value;
                            acc = Combine(BodyOp.Union, acc, e.Kids[i]);
                        }
                        return total;
                    }
                case BodyOp.Subtract:
                    {
                        var x = e.Kids[0];
                        var total = Exact(x, c, ref budget); if (total == null) return null;
                        // A − B − C = A − (B ∪ C)
                        var cut = e.Kids.Count == 2 ? e.Kids[1] : Combine(BodyOp.Union, e.Kids.Skip(1).ToArray());
                        var both = Exact(x, With(c, cut), ref budget); if (both == null) return null;
                        return total.Value - both.Value;
                    }
                case BodyOp.Intersect:
                    return Exact(e.Kids[0], With(c, e.Kids.Skip(1).ToArray()), ref budget);
                default:
                    {
                        var composite = c.FindIndex(b => b.Op != BodyOp.Leaf);
                        if (composite >= 0)
                        {
                            var z = c[composite];
                            var rest = c.Where((_, i) => i != composite).ToList();
                            rest.Add(e);
                            return Exact(z, rest, ref budget);
                        }
                        var leaves = new List<Shape> { e.Leaf };
                        leaves.AddRange(c.Select(b => b.Leaf));
                        if (leaves.Count > 1)
                        {
                            // a profile with holes or a concave outline: its convex pieces instead
                            for (int i = 0; i < leaves.Count; i++)
                            {
                                var pieces = Pieces(leaves[i]);
                                if (pieces == null) continue;
                                return Exact(pieces, leaves.Where((_, k) => k != i).Select(Of).ToList(), ref budget);
                            }
                        }
                        return Base(leaves);
                    }
            }
        }

        /// <summary>
        /// A prism whose profile has holes (outline minus holes) or a concave straight outline (its
        /// triangles side by side), as a tree of simpler prisms of the same extent; null when the
        /// profile is already one convex loop or has concave arcs.
        /// </summary>
        private static SolidBody Pieces(Shape shape)
        {
            if (!(shape is PrismShape p)) return null;
            PrismShape Part(Profile2 prof) => new PrismShape(p.F, prof, p.C0, p.A0, p.B0, p.C1, p.A1, p.B1);
            if (p.Prof.Loops.Count > 1)
            {
                var polys = p.Prof.Polygons;
                var outers = new List<SolidBody>();
                foreach (var o in Enumerable.Range(0, p.Prof.Loops.Count).Where(i => Shape.SignedArea(polys[i]) > 0))
                {
                    var outer = Of(Part(new Profile2(new[] { p.Prof.Loops[o].Clone() })));
                    var holes = Enumerable.Range(0, p.Prof.Loops.Count)
                        .Where(h => Shape.SignedArea(polys[h]) < 0 && Profile2.PointInPolygon(polys[o], polys[h][0]))
                        .Select(h => { var l = p.Prof.Loops[h].Clone(); l.Reverse(); return Of(Part(new Profile2(new[] { l }))); })
                        .ToList();
                    outers.Add(holes.Count == 0 ? outer : Combine(BodyOp.Subtract, outer, holes.Count == 1 ? holes[0] : Combine(BodyOp.Disjoint, holes.ToArray())));
                }
                return outers.Count == 1 ? outers[0] : Combine(BodyOp.Disjoint, outers.ToArray());
            }
            if (p.Prof.IsConvexSingle() || p.Prof.HasArcs) return null;
            var loop = p.Prof.Loops[0];
            var tris = Shape.Triangulate(new List<List<Point3d>> { loop.P.Select(q => new Point3d(q.X, q.Y, 0)).ToList() }, Vector3d.ZAxis);
            if (tris.Count < 2) return null;
            return Combine(BodyOp.Disjoint, tris.Select(t =>
            {
                var tri = new PLoop(t.Select(q => new V2(q.X, q.Y)).ToArray(), new double[t.Count]);
                if (tri.SignedArea() < 0) tri.Reverse();
                return Of(Part(new Profile2(new[] { tri })));
            }).ToArray());
        }

        private static List<SolidBody> With(List<SolidBody> c, params SolidBody[] more) { var l = new List<SolidBody>(c); l.AddRange(more); return l; }

        /// <summary>∫ over the intersection of leaves, when it can be done exactly.</summary>
        private static Mass? Base(List<Shape> leaves)
        {
            leaves = leaves.Distinct().ToList();
            var boxes = leaves.Select(l => l.Bounds()).ToList();
            var tol = 1e-9 * boxes.Max(Size);
            for (int i = 0; i < leaves.Count; i++)
                for (int j = i + 1; j < leaves.Count; j++)
                    if (Apart(boxes[i], boxes[j], -tol)) return new Mass();
            // drop a convex shape that holds another shape of the set
            bool dropped = true;
            while (dropped && leaves.Count > 1)
            {
                dropped = false;
                for (int i = 0; i < leaves.Count && !dropped; i++)
                {
                    if (!leaves[i].IsConvex) continue;
                    for (int j = 0; j < leaves.Count && !dropped; j++)
                    {
                        if (i == j) continue;
                        if (Inside(leaves[j], leaves[i])) { leaves.RemoveAt(i); dropped = true; }
                    }
                }
            }
            if (leaves.Count == 1) return leaves[0].ExactMass();
            var planes = leaves.Select(l => l.ConvexPlanes()).ToList();
            if (planes.All(p => p != null)) return ConvexPoly.Clip(planes.SelectMany(p => p).ToList(), leaves.Select(l => l.Bounds()).Aggregate(Meet)).Mass();
            // one convex body with arcs (followed by fine straight edges) cut by convex polyhedra; further
            // convex bodies with arcs cut it along their faces followed a little less finely
            if (planes.Count(p => p == null) >= 1)
            {
                var curved = leaves[planes.FindIndex(p => p == null)];
                bool several = planes.Count(p => p == null) > 1;
                var hull = curved.ConvexHullFaces(several ? 1024 : 4096);
                for (int i = 0; i < leaves.Count; i++)
                {
                    if (planes[i] != null || ReferenceEquals(leaves[i], curved)) continue;
                    var other = leaves[i].ConvexHullFaces(512);
                    planes[i] = other?.Select(f => { var n = Shape.AreaVector(f).GetNormal(); return (n, n.DotProduct(f[0].GetAsVector())); }).ToList();
                }
                if (hull != null && planes.Where((p, i) => !ReferenceEquals(leaves[i], curved)).All(p => p != null))
                {
                    var poly = new ConvexPoly { Faces = hull };
                    var cutTol = 1e-12 * Math.Max(1, Size(curved.Bounds()));
                    foreach (var pl in planes.Where(p => p != null).SelectMany(p => p))
                    {
                        poly = poly.Cut(pl.N, pl.C, cutTol);
                        if (poly.Faces.Count == 0) break;
                    }
                    return poly.Mass();
                }
            }
            return null;
        }

        /// <summary>Whether shape a lies inside convex shape b (every boundary sample of a is in b, allowing a tiny tolerance).</summary>
        internal static bool Inside(Shape a, Shape b)
        {
            var ea = a.Bounds(); var eb = b.Bounds();
            var tol = 1e-9 * Math.Max(Size(ea), Size(eb));
            if (ea.MinPoint.X < eb.MinPoint.X - tol || ea.MinPoint.Y < eb.MinPoint.Y - tol || ea.MinPoint.Z < eb.MinPoint.Z - tol
                || ea.MaxPoint.X > eb.MaxPoint.X + tol || ea.MaxPoint.Y > eb.MaxPoint.Y + tol || ea.MaxPoint.Z > eb.MaxPoint.Z + tol) return false;
            var planes = b.ConvexPlanes();
            foreach (var f in a.Faces())
                foreach (var (poly, _) in f.Facets)
                    foreach (var p in poly)
                    {
                        if (planes != null) { if (planes.Any(pl => pl.N.DotProduct(p.GetAsVector()) > pl.C + tol)) return false; }
                        else if (!b.Contains(p) && !NearInside(b, p, tol)) return false;
                    }
            return true;
        }

        private static bool NearInside(Shape b, Point3d p, double tol)
        {
            foreach (var d in new[] { Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, -Vector3d.XAxis, -Vector3d.YAxis, -Vector3d.ZAxis })
                if (b.Contains(p + d * tol)) return true;
            return false;
        }

        // ---------------- numeric integration ----------------

        public List<(double, double)> Intervals(Point3d p, Vector3d d, double sMin, double sMax)
        {
            switch (Op)
            {
                case BodyOp.Leaf: return Leaf.Intervals(p, d, sMin, sMax);
                case BodyOp.Union: case BodyOp.Disjoint:
                    {
                        var r = Kids[0].Intervals(p, d, sMin, sMax);
                        foreach (var k in Kids.Skip(1)) r = Merge(r, k.Intervals(p, d, sMin, sMax), (a, b) => a || b);
                        return r;
                    }
                case BodyOp.Subtract:
                    {
                        var r = Kids[0].Intervals(p, d, sMin, sMax);
                        foreach (var k in Kids.Skip(1)) { if (r.Count == 0) break; r = Merge(r, k.Intervals(p, d, sMin, sMax), (a, b) => a && !b); }
                        return r;
                    }
                default:
                    {
                        var r = Kids[0].Intervals(p, d, sMin, sMax);
                        foreach (var k in Kids.Skip(1)) { if (r.Count == 0) break; r = Merge(r, k.Intervals(p, d, sMin, sMax), (a, b) => a && b); }
                        return r;
                    }
            }
        }

        private static List<(double, double)> Merge(List<(double, double)> a, List<(double, double)> b, Func<bool, bool, bool> op)
        {
            var xs = a.SelectMany(x => new[] { x.Item1, x.Item2 }).Concat(b.SelectMany(x => new[] { x.Item1, x.Item2 })).Distinct().OrderBy(x => x).ToList();
            bool In(List<(double, double)> l, double s) => l.Any(x => s > x.Item1 && s < x.Item2);
            var r = new List<(double, double)>();
            for (int i = 0; i + 1 < xs.Count; i++)
            {
                var m = (xs[i] + xs[i + 1]) / 2;
                if (!op(In(a, m), In(b, m))) continue;
                if (r.Count > 0 && Math.Abs(r[r.Count - 1].Item2 - xs[i]) < 1e-15) r[r.Count - 1] = (r[r.Count - 1].Item1, xs[i + 1]);
                else r.Add((xs[i], xs[i + 1]));
            }
            return r;
        }

        /// <summary>Midpoint rule over a grid across the box, exact intervals along each line of the grid.</summary>
        private static (Mass m, double[] second) Numeric(SolidBody b)
        {
            var e = b.LooseBounds();
            var ext = e.MaxPoint - e.MinPoint;
            // lines run along the axis in which the box is thinnest
            int axis = ext.X <= ext.Y && ext.X <= ext.Z ? 0 : ext.Y <= ext.Z ? 1 : 2;
            Vector3d dir = axis == 0 ? Vector3d.XAxis : axis == 1 ? Vector3d.YAxis : Vector3d.ZAxis;
            Vector3d ua = axis == 0 ? Vector3d.YAxis : Vector3d.XAxis;
            Vector3d va = axis == 2 ? Vector3d.YAxis : Vector3d.ZAxis;
            double lu = ua.DotProduct(ext), lv = va.DotProduct(ext), ld = dir.DotProduct(ext);
            double[] sec = new double[6];
            if (lu <= 0 || lv <= 0 || ld <= 0) return (new Mass(), sec);
            int nu = Math.Max(8, (int)Math.Round(300 * Math.Sqrt(lu / lv))), nv = Math.Max(8, (int)Math.Round(300 * Math.Sqrt(lv / lu)));
            double du = lu / nu, dv = lv / nv, cell = du * dv;
            double s0 = dir.DotProduct(e.MinPoint.GetAsVector()) - 1e-9 * ld, s1 = s0 + ld * (1 + 2e-9);
            var acc = new double[10];
            for (int i = 0; i < nu; i++)
                for (int j = 0; j < nv; j++)
                {
                    double cu = ua.DotProduct(e.MinPoint.GetAsVector()) + (i + 0.5) * du, cv = va.DotProduct(e.MinPoint.GetAsVector()) + (j + 0.5) * dv;
                    var origin = Point3d.Origin + ua * cu + va * cv;
                    foreach (var (a, c) in b.Intervals(origin, dir, s0, s1))
                    {
                        double len = c - a, m1 = (c * c - a * a) / 2, m2 = (c * c * c - a * a * a) / 3;
                        // coordinates: (cu, cv) across, s along
                        acc[0] += len; acc[1] += cu * len; acc[2] += cv * len; acc[3] += m1;
                        acc[4] += cu * cu * len; acc[5] += cv * cv * len; acc[6] += m2;
                        acc[7] += cu * cv * len; acc[8] += cv * m1; acc[9] += cu * m1;
                    }
                }
            for (int k = 0; k < acc.Length; k++) acc[k] *= cell;
            // back to x, y, z
            var first = ua * acc[1] + va * acc[2] + dir * acc[3];
            double X2 = 0, Y2 = 0, Z2 = 0, XY = 0, YZ = 0, ZX = 0;
            // second moments in (u, v, s) → world axes (the three are a permutation of x, y, z)
            var comp = new Dictionary<(int, int), double>
            {
                [(0, 0)] = acc[4], [(1, 1)] = acc[5], [(2, 2)] = acc[6], [(0, 1)] = acc[7], [(1, 2)] = acc[8], [(0, 2)] = acc[9],
            };
            int Idx(Vector3d v) => v.X != 0 ? 0 : v.Y != 0 ? 1 : 2;
            var map = new[] { Idx(ua), Idx(va), Idx(dir) };
            foreach (var kv in comp)
            {
                int p = map[kv.Key.Item1], q = map[kv.Key.Item2];
                if (p > q) (p, q) = (q, p);
                if (p == q) { if (p == 0) X2 = kv.Value; else if (p == 1) Y2 = kv.Value; else Z2 = kv.Value; }
                else if (p == 0 && q == 1) XY = kv.Value; else if (p == 1 && q == 2) YZ = kv.Value; else ZX = kv.Value;
            }
            sec = new[] { X2, Y2, Z2, XY, YZ, ZX };
            return (new Mass(acc[0], first.X, first.Y, first.Z), sec);
        }

        // ---------------- faces ----------------

        public List<FaceDef> Faces()
        {
            if (_faces != null) return _faces;
            if (Op == BodyOp.Leaf) return _faces = Leaf.Faces();
            var leaves = Leaves().ToList();
            var size = Size(LooseBounds());
            var eps = 1e-7 * Math.Max(size, 1e-12);
            var tol = 1e-9 * Math.Max(size, 1e-12);
            var result = new List<FaceDef>();
            var accepted = new Dictionary<(long, long, long, long), List<(List<Point3d> poly, Vector3d n)>>();
            (long, long, long, long) PlaneKey(Vector3d nn, Point3d at) =>
                ((long)Math.Round(nn.X * 1e6), (long)Math.Round(nn.Y * 1e6), (long)Math.Round(nn.Z * 1e6), (long)Math.Round(nn.DotProduct(at.GetAsVector()) / Math.Max(tol * 1000, 1e-300)));
            var leafFaces = leaves.Select(l => l.Faces()).ToList();
            var leafBoxes = leaves.Select(l => l.Bounds()).ToList();
            for (int li = 0; li < leaves.Count; li++)
            {
                foreach (var face in leafFaces[li])
                {
                    var fb = new Extents3d(); foreach (var x in face.Facets.SelectMany(f => f.Poly)) fb.AddPoint(x);
                    var others = Enumerable.Range(0, leaves.Count).Where(k => k != li && !Apart(leafBoxes[k], fb, tol)).ToList();
                    if (others.Count == 0)
                    {
                        // the face meets no other shape: it is kept whole or dropped whole
                        var probe = face.Facets.Count > 0 ? Shape.Centroid(face.Facets[0].Poly) : face.Center;
                        var n0 = face.Facets.Count > 0 ? face.Facets[0].Normal : face.Normal;
                        bool inBehind = Contains(probe - n0 * eps, leaves[li], true), inFront = Contains(probe + n0 * eps, leaves[li], false);
                        if (inBehind && !inFront) result.Add(face);
                        else if (!inBehind && inFront) result.Add(Flip(face));
                        continue;
                    }
                    foreach (var (poly, n) in face.Facets)
                    {
                        var pieces = new List<List<Point3d>> { poly };
                        foreach (var k in others)
                        {
                            var next = new List<List<Point3d>>();
                            foreach (var piece in pieces)
                            {
                                var pb = new Extents3d(); foreach (var x in piece) pb.AddPoint(x);
                                if (Apart(leafBoxes[k], pb, tol)) { next.Add(piece); continue; }
                                next.AddRange(leaves[k].IsConvex ? SplitConvex(piece, n, ConvexCut(leaves[k], leafFaces[k]), tol) : SplitAll(piece, n, leafFaces[k], pb, tol));
                            }
                            pieces = next;
                        }
                        foreach (var piece in pieces)
                        {
                            var av = Shape.AreaVector(piece);
                            if (av.Length <= tol * tol) continue;
                            var c = Shape.Centroid(piece);
                            bool inBehind = Contains(c - n * eps, leaves[li], true), inFront = Contains(c + n * eps, leaves[li], false);
                            if (inBehind == inFront) continue;
                            var outward = inBehind ? n : -n;
                            var loop = inBehind ? piece : Enumerable.Reverse(piece).ToList();
                            var key = PlaneKey(outward, c);
                            if (!accepted.TryGetValue(key, out var onPlane)) accepted[key] = onPlane = new List<(List<Point3d> poly, Vector3d n)>();
                            if (onPlane.Any(a => (a.n - outward).Length < 1e-9 && Math.Abs(outward.DotProduct(c - a.poly[0])) < tol && InConvex(a.poly, a.n, c))) continue;
                            onPlane.Add((loop, outward));
                            // A cut piece becomes its own planar face even where it lies on a
                            // curved face, so a cut cylinder comes back as many flat faces;
                            // AutoCAD's modeller keeps the trimmed face on its curved surface.
                            var f = new FaceDef { Planar = true, Normal = outward, Area = av.Length, Center = c };
                            f.Loops.Add(loop); f.Facets.Add((loop, outward));
                            result.Add(f);
                        }
                    }
                }
            }
            return _faces = result;
        }

        /// <summary>The supporting planes of a convex shape (its own, or those of its facets).</summary>
        private static List<(Vector3d N, double C)> ConvexCut(Shape shape, List<FaceDef> faces)
            => shape.ConvexPlanes() ?? faces.SelectMany(f => f.Facets).Select(f => (f.Normal, f.Normal.DotProduct(f.Poly[0].GetAsVector()))).ToList();

        /// <summary>A convex polygon cut into its part inside a convex shape and the parts outside it.</summary>
        private static List<List<Point3d>> SplitConvex(List<Point3d> poly, Vector3d n, List<(Vector3d N, double C)> planes, double tol)
        {
            var result = new List<List<Point3d>>();
            var rest = poly;
            foreach (var pl in planes)
            {
                if (Math.Abs(Math.Abs(pl.N.DotProduct(n)) - 1) < 1e-12) continue; // parallel: no cut
                var (below, above) = ConvexPoly.SplitPolygon(rest, pl.N, pl.C, tol);
                if (above != null && below != null) result.Add(above);
                else if (above != null) { result.Add(above); rest = null; break; }
                rest = below;
            }
            if (rest != null) result.Add(rest);
            return result;
        }

        /// <summary>A convex polygon cut by the planes of the facets of a shape that reach it.</summary>
        private static List<List<Point3d>> SplitAll(List<Point3d> poly, Vector3d n, List<FaceDef> faces, Extents3d around, double tol)
        {
            var pieces = new List<List<Point3d>> { poly };
            foreach (var (fp, fn) in faces.SelectMany(f => f.Facets))
            {
                if (Math.Abs(Math.Abs(fn.DotProduct(n)) - 1) < 1e-12) continue;
                var fb = new Extents3d(); foreach (var x in fp) fb.AddPoint(x);
                if (Apart(fb, around, tol)) continue;
                var c = fn.DotProduct(fp[0].GetAsVector());
                var next = new List<List<Point3d>>();
                foreach (var piece in pieces)
                {
                    var (below, above) = ConvexPoly.SplitPolygon(piece, fn, c, tol);
                    if (below != null) next.Add(below);
                    if (above != null) next.Add(above);
                }
                pieces = next;
            }
            return pieces;
        }

        private static FaceDef Flip(FaceDef f)
        {
            var g = new FaceDef { Planar = f.Planar, Normal = -f.Normal, Area = f.Area, Center = f.Center };
            g.Loops = f.Loops.Select(l => Enumerable.Reverse(l).ToList()).ToList();
            g.Facets = f.Facets.Select(x => (Enumerable.Reverse(x.Poly).ToList(), -x.Normal)).ToList();
            return g;
        }

        private static bool InConvex(List<Point3d> poly, Vector3d n, Point3d p)
        {
            for (int i = 0; i < poly.Count; i++)
            {
                var a = poly[i]; var b = poly[(i + 1) % poly.Count];
                if ((b - a).CrossProduct(p - a).DotProduct(n) < -1e-12 * Math.Max(1, (b - a).Length * (p - a).Length)) return false;
            }
            return true;
        }

        // ---------------- persistence ----------------

        public string Encode()
        {
            switch (Op)
            {
                case BodyOp.Leaf: return Leaf.Encode();
                default:
                    var sb = new StringBuilder();
                    sb.Append(Op == BodyOp.Union ? 'U' : Op == BodyOp.Subtract ? 'M' : Op == BodyOp.Intersect ? 'I' : 'D');
                    foreach (var k in Kids) sb.Append('(').Append(k.Encode()).Append(')');
                    return sb.ToString();
            }
        }

        public static SolidBody Decode(string s)
        {
            int pos = 0;
            return Parse(s, ref pos);
        }

        private static SolidBody Parse(string s, ref int pos)
        {
            char c = s[pos];
            if (c == 'P' || c == 'L' || c == 'S' || c == 'R')
            {
                int end = s.IndexOf(']', pos);
                var leaf = Shape.Decode(s.Substring(pos, end - pos + 1));
                pos = end + 1;
                return Of(leaf);
            }
            var op = c == 'U' ? BodyOp.Union : c == 'M' ? BodyOp.Subtract : c == 'I' ? BodyOp.Intersect : BodyOp.Disjoint;
            pos++;
            var b = new SolidBody { Op = op };
            while (pos < s.Length && s[pos] == '(')
            {
                pos++;
                b.Kids.Add(Parse(s, ref pos));
                pos++; // ')'
            }
            return b;
        }
    }

    /// <summary>A convex polyhedron as a list of faces (polygons counter-clockwise seen from outside).</summary>
    internal sealed class ConvexPoly
    {
        public List<List<Point3d>> Faces = new List<List<Point3d>>();

        /// <summary>The intersection of half-spaces n·x ≤ c, started from a box around the given extents.</summary>
        public static ConvexPoly Clip(List<(Vector3d N, double C)> planes, Extents3d around)
        {
            var size = SolidBody.Size(around);
            var pad = new Vector3d(1, 1, 1) * (size * 0.01 + 1e-9);
            var min = around.MinPoint - pad; var max = around.MaxPoint + pad;
            var poly = Box(min, max);
            var tol = 1e-12 * Math.Max(1, size);
            foreach (var (n, c) in planes)
            {
                poly = poly.Cut(n, c, tol);
                if (poly.Faces.Count == 0) break;
            }
            return poly;
        }

        private static ConvexPoly Box(Point3d a, Point3d b)
        {
            Point3d P(int i) => new Point3d((i & 1) == 0 ? a.X : b.X, (i & 2) == 0 ? a.Y : b.Y, (i & 4) == 0 ? a.Z : b.Z);
            var p = new ConvexPoly();
            int[][] f = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
            foreach (var face in f) p.Faces.Add(face.Select(P).ToList());
            return p;
        }

        /// <summary>Keeps the part with n·x ≤ c.</summary>
        public ConvexPoly Cut(Vector3d n, double c, double tol)
        {
            // a plane that nothing lies beyond changes nothing (and adds no face on it)
            if (!Faces.Any(f => f.Any(p => n.DotProduct(p.GetAsVector()) - c > tol))) return this;
            var r = new ConvexPoly(); var capPts = new List<Point3d>();
            foreach (var face in Faces)
            {
                var (below, _) = SplitPolygon(face, n, c, tol);
                if (below == null) continue;
                r.Faces.Add(below);
                foreach (var p in below) if (Math.Abs(n.DotProduct(p.GetAsVector()) - c) <= tol * 10) capPts.Add(p);
            }
            if (r.Faces.Count == 0) return r;
            // cap polygon on the plane, ordered around its centre, facing +n
            if (capPts.Count >= 3)
            {
                var ctr = Shape.Centroid(capPts);
                var far = capPts.OrderByDescending(p => (p - ctr).Length).First();
                var ax = (far - ctr).GetNormal(); var ay = n.GetNormal().CrossProduct(ax);
                var sorted = capPts.OrderBy(p => Math.Atan2((p - ctr).DotProduct(ay), (p - ctr).DotProduct(ax))).ToList();
                var ordered = new List<Point3d>();
                foreach (var p in sorted) if (ordered.Count == 0 || ordered[ordered.Count - 1].DistanceTo(p) > tol * 100) ordered.Add(p);
                while (ordered.Count > 1 && ordered[0].DistanceTo(ordered[ordered.Count - 1]) <= tol * 100) ordered.RemoveAt(ordered.Count - 1);
                if (ordered.Count >= 3 && Shape.AreaVector(ordered).Length > tol * tol) r.Faces.Add(ordered);
            }
            return r;
        }

        /// <summary>Splits a convex polygon by the plane n·x = c into the parts below and above (null when empty).</summary>
        public static (List<Point3d> below, List<Point3d> above) SplitPolygon(List<Point3d> poly, Vector3d n, double c, double tol)
        {
            var below = new List<Point3d>(); var above = new List<Point3d>();
            int cnt = poly.Count;
            var d = poly.Select(p => n.DotProduct(p.GetAsVector()) - c).ToArray();
            bool anyBelow = d.Any(x => x < -tol), anyAbove = d.Any(x => x > tol);
            if (!anyAbove) return (poly, null);
            if (!anyBelow) return (null, poly);
            for (int i = 0; i < cnt; i++)
            {
                var p = poly[i]; var q = poly[(i + 1) % cnt]; double dp = d[i], dq = d[(i + 1) % cnt];
                if (dp <= tol) below.Add(p);
                if (dp >= -tol) above.Add(p);
                if ((dp < -tol && dq > tol) || (dp > tol && dq < -tol))
                {
                    var t = dp / (dp - dq); var x = p + (q - p) * t;
                    below.Add(x); above.Add(x);
                }
            }
            return (below.Count >= 3 ? below : null, above.Count >= 3 ? above : null);
        }

        public Mass Mass()
        {
            if (Faces.Count < 4) return new Mass();
            var all = Faces.SelectMany(f => f).ToList();
            var o = Shape.Centroid(all);
            double v = 0; var m = new Vector3d(0, 0, 0);
            foreach (var f in Faces)
                for (int i = 1; i + 1 < f.Count; i++)
                {
                    var a = f[0] - o; var b = f[i] - o; var c = f[i + 1] - o;
                    var tv = a.DotProduct(b.CrossProduct(c)) / 6;
                    v += tv;
                    m += (a + b + c) * (tv / 4);
                }
            var first = o.GetAsVector() * v + m;
            return new Mass(v, first.X, first.Y, first.Z);
        }
    }
}
