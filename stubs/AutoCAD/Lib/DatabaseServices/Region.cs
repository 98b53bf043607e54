// Stand-in for the CAD host's region entity (Autodesk.AutoCAD.DatabaseServices.Region): a planar
// area bounded by loops of lines and arcs, kept as a profile in its plane's frame. Its area is
// exact; regions are made from closed curves (CreateFromCurves) and combined when one lies inside
// or apart from the other.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum BooleanOperationType { BoolUnite = 0, BoolIntersect = 1, BoolSubtract = 2 }

    public partial class Region : Entity
    {
        internal Point3d O = Point3d.Origin;
        internal Vector3d X = Vector3d.XAxis, Y = Vector3d.YAxis;
        internal Profile2 Prof = new Profile2();

        public Region() { }
        internal Region(Point3d o, Vector3d x, Vector3d y, Profile2 prof) { O = o; X = x; Y = y; Prof = prof.Orient(); }

        internal bool IsEmpty => Prof.Loops.Count == 0;
        public bool IsNull => IsEmpty;
        public Vector3d Normal => X.CrossProduct(Y).GetNormal();
        public override bool IsPlanar => true;
        public override Plane GetPlane() => new Plane(O, Normal);

        public double Area => Math.Abs(Prof.Area()) * X.CrossProduct(Y).Length;

        public double Perimeter
        {
            get
            {
                double p = 0;
                foreach (var poly in Prof.Polygons)
                    for (int i = 0; i < poly.Count; i++) p += (World(poly[(i + 1) % poly.Count]) - World(poly[i])).Length;
                return p;
            }
        }

        internal Point3d World(V2 q) => O + X * q.X + Y * q.Y;

        public override Extents3d GeometricExtents
        {
            get
            {
                if (IsEmpty) throw new Runtime.Exception(ErrorStatus.InvalidExtents);
                // a prism of zero height has the profile's exact extents (arcs included)
                return PrismShape.Extrusion(new Frame3(O, X, Y, new Vector3d(0, 0, 0)), Prof).Bounds();
            }
        }

        public override void TransformBy(Matrix3d m)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            O = m.Apply(O); X = m.Apply(X); Y = m.Apply(Y);
            NotifyModified();
        }

        /// <summary>Regions from closed curves: one region per closed loop (lines and arcs end to end also close a loop).</summary>
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curveSegments)
        {
            var result = new DBObjectCollection();
            var open = new List<Curve>();
            foreach (DBObject o in curveSegments)
            {
                if (o is Region r) { result.Add((Region)r.Clone()); continue; }
                if (!(o is Curve c)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "not a curve: " + o?.GetType().Name);
                if (SolidGeometry.TryClosedLoop(c, out var origin, out var x, out var y, out var loop))
                    result.Add(new Region(origin, x, y, new Profile2(new[] { loop })));
                else open.Add(c);
            }
            foreach (var chain in SolidGeometry.Chains(open))
                if (SolidGeometry.TryChainLoop(chain, out var origin, out var x, out var y, out var loop))
                    result.Add(new Region(origin, x, y, new Profile2(new[] { loop })));
            if (result.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: no closed loop");
            return result;
        }

        /// <summary>
        /// Combines with a coplanar region when one lies inside the other or they lie apart; the other
        /// region is left empty, as the host does.
        /// </summary>
        public void BooleanOperation(BooleanOperationType operation, Region otherRegion)
        {
            if (otherRegion == null) throw new Runtime.Exception(ErrorStatus.NullPtr);
            Db?.TransactionManager.NoteOpenForWrite(this);
            var other = MapLoops(otherRegion);
            var otherProf = new Profile2(other).Orient();
            // Only nested or separate regions are combined. Each loop is judged by 64 sample
            // points, and partly overlapping regions throw eNotImplementedYet below, whereas
            // AutoCAD computes the shared and remaining areas of the overlap.
            bool otherInside = other.All(l => l.Polygon(64).All(p => Prof.Contains(p.X, p.Y)));
            bool thisInside = Prof.Loops.All(l => l.Polygon(64).All(p => otherProf.Contains(p.X, p.Y)));
            bool apart = !other.Any(l => l.Polygon(64).Any(p => Prof.Contains(p.X, p.Y))) && !Prof.Loops.Any(l => l.Polygon(64).Any(p => otherProf.Contains(p.X, p.Y)));
            switch (operation)
            {
                case BooleanOperationType.BoolSubtract:
                    if (otherInside) foreach (var l in otherProf.Loops) { var h = l.Clone(); h.Reverse(); Prof.Loops.Add(h); }
                    else if (thisInside) Prof = new Profile2();
                    else if (!apart) throw new Runtime.Exception(ErrorStatus.NotImplementedYet, "overlapping region subtraction");
                    break;
                case BooleanOperationType.BoolUnite:
                    if (thisInside) Prof = otherProf;
                    else if (apart) Prof.Loops.AddRange(otherProf.Loops);
                    else if (!otherInside) throw new Runtime.Exception(ErrorStatus.NotImplementedYet, "overlapping region union");
                    break;
                default:
                    if (otherInside) Prof = otherProf;
                    else if (apart) Prof = new Profile2();
                    else if (!thisInside) throw new Runtime.Exception(ErrorStatus.NotImplementedYet, "overlapping region intersection");
                    break;
            }
            Prof = new Profile2(Prof.Loops).Orient();
            otherRegion.Prof = new Profile2();
            NotifyModified();
        }

        /// <summary>The other region's loops in this region's frame (bulges flip when the frames' handedness differs).</summary>
        private List<PLoop> MapLoops(Region other)
        {
            var n = Normal;
            if (!other.Normal.IsParallelTo(n) || Math.Abs((other.O - O).DotProduct(n)) > 1e-6 * Math.Max(1, (other.O - O).Length))
                throw new Runtime.Exception(ErrorStatus.NonPlanarEntity, "regions are not coplanar");
            var frame = new Frame3(O, X, Y, n);
            bool flip = other.X.CrossProduct(other.Y).DotProduct(X.CrossProduct(Y)) < 0;
            var list = new List<PLoop>();
            foreach (var l in other.Prof.Loops)
            {
                var p = l.P.Select(q => { frame.Local(other.World(q), out var u, out var v, out _); return new V2(u, v); }).ToArray();
                list.Add(new PLoop(p, l.B.Select(b => flip ? -b : b).ToArray()));
            }
            return list;
        }

        public override void Explode(DBObjectCollection entitySet)
        {
            foreach (var loop in Prof.Loops)
                for (int i = 0; i < loop.Count; i++)
                {
                    var a = World(loop.P[i]); var b = World(loop.P[(i + 1) % loop.Count]);
                    if (loop.B[i] == 0) { var l = new Line(a, b); l.SetPropertiesFrom(this); entitySet.Add(l); continue; }
                    loop.Arc(i, out var c, out var r, out var a0, out var sw);
                    var arc = SolidGeometry.ArcFromProfile(this, c, r, a0, sw); arc.SetPropertiesFrom(this); entitySet.Add(arc);
                }
        }

        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            f.Set("origin", O); f.Set("xaxis", X); f.Set("yaxis", Y);
            if (!IsEmpty) f.Set("profile", Prof.Encode());
        }

        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            O = f.Pt("origin"); X = f.Vec("xaxis", Vector3d.XAxis); Y = f.Vec("yaxis", Vector3d.YAxis);
            var p = f.Str("profile");
            Prof = string.IsNullOrEmpty(p) ? new Profile2() : Profile2.Decode(p).Orient();
        }
    }
}
