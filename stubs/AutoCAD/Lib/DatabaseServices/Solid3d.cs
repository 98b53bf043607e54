// Stand-in for the CAD host's 3D solid (Autodesk.AutoCAD.DatabaseServices.Solid3d): a body made by
// extruding a region (straight or tapered), sweeping it along a path, lofting closed sections, a
// sphere, and boolean unions, subtractions and intersections of these. Volume, centroid, extents,
// faces and sections are computed from the body (StandIn/SolidBody.cs); an empty solid has none.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Solid3d : Entity
    {
        internal SolidBody Model;

        public Solid3d() { }

        public bool IsNull => Model == null;
        public override bool IsPlanar => false;

        private void Set(SolidBody body)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            Model = body;
            NotifyModified();
        }

        // ---------- creation ----------

        /// <summary>Extrudes the region along its normal by height; a taper angle narrows (positive) or widens the sides.</summary>
        public void Extrude(Region region, double height, double taperAngle)
        {
            if (region == null || region.IsEmpty) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: empty region");
            if (height == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: zero height");
            var n = region.Normal;
            var frame = new Frame3(region.O, region.X, region.Y, n * height);
            if (taperAngle == 0) { Set(SolidBody.Of(PrismShape.Extrusion(frame, region.Prof))); return; }
            // the top profile is the base moved inwards by height·tan(taper), in profile units
            var delta = Math.Abs(height) * Math.Tan(taperAngle) / region.X.Length;
            var top = region.Prof.Offset(delta);
            if (Math.Abs(top.Area()) <= 0 || Math.Sign(top.Area()) != Math.Sign(region.Prof.Area()))
                throw new Runtime.Exception(ErrorStatus.GeneralModelingFailure, "eGeneralModelingFailure: taper too steep");
            Set(SolidBody.Of(new LoftShape(frame, region.Prof, top)));
        }

        /// <summary>Sweeps the region (placed at the path start) along the path; the profile turns with the path at mitred joints.</summary>
        public void ExtrudeAlongPath(Region region, Curve path, double taperAngle)
        {
            // A nonzero taper throws here, while AutoCAD's ExtrudeAlongPath applies the taper
            // along the path; only an untapered sweep is built.
            if (taperAngle != 0) throw new Runtime.Exception(ErrorStatus.NotImplementedYet, "tapered sweep");
            Sweep(region, path);
        }

        /// <summary>
        /// The sweep options are ignored in this stub, unlike AutoCAD, which applies them to the
        /// sweep; the profile always stays square to the path.
        /// </summary>
        public void CreateSweptSolid(Entity sweepEntity, Entity pathEntity, SweepOptions sweepOptions)
        {
            var region = sweepEntity as Region ?? RegionOf(sweepEntity);
            Sweep(region, pathEntity);
        }

        private static Region RegionOf(Entity e)
        {
            if (!(e is Curve c)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: profile is not a closed curve");
            var regions = Region.CreateFromCurves(new DBObjectCollection { c });
            return (Region)regions[0];
        }

        private void Sweep(Region region, Entity path)
        {
            if (region == null || region.IsEmpty) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: empty profile");
            var pts = SolidGeometry.PathPoints(path);
            if (pts.Count < 2) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: path too short");
            var dirs = new List<Vector3d>();
            for (int i = 0; i + 1 < pts.Count; i++) dirs.Add((pts[i + 1] - pts[i]).GetNormal());
            var o = region.O; var e1 = region.X; var e2 = region.Y;
            var pieces = new List<SolidBody>();
            for (int i = 0; i < dirs.Count; i++)
            {
                var d = dirs[i];
                var ns = i == 0 ? d : (dirs[i - 1] + d).GetNormal();
                var ne = i == dirs.Count - 1 ? d : (d + dirs[i + 1]).GetNormal();
                var frame = new Frame3(o, e1, e2, d);
                // t where o + u·e1 + v·e2 + t·d meets the plane through p with normal m: linear in u, v
                (double c, double a, double b) Cut(Point3d p, Vector3d m)
                {
                    var den = d.DotProduct(m);
                    return ((p - o).DotProduct(m) / den, -e1.DotProduct(m) / den, -e2.DotProduct(m) / den);
                }
                var t0 = Cut(pts[i], ns); var t1 = Cut(pts[i + 1], ne);
                pieces.Add(SolidBody.Of(new PrismShape(frame, region.Prof, t0.c, t0.a, t0.b, t1.c, t1.a, t1.b)));
                if (i + 1 < dirs.Count)
                {
                    // turn the profile's frame about the joint by the smallest rotation from d to the next direction
                    var next = dirs[i + 1];
                    var axis = d.CrossProduct(next);
                    if (axis.Length > 1e-12)
                    {
                        var rot = Matrix3d.Rotation(d.GetAngleTo(next), axis.GetNormal(), pts[i + 1]);
                        o = rot.Apply(o); e1 = rot.Apply(e1); e2 = rot.Apply(e2);
                    }
                }
            }
            Set(pieces.Count == 1 ? pieces[0] : SolidBody.Combine(BodyOp.Disjoint, pieces.ToArray()));
        }

        /// <summary>Lofts parallel closed sections (same number of vertices) in order; the sides are ruled.</summary>
        public void CreateLoftedSolid(Entity[] crossSectionCurves, Entity[] guideCurves, Entity pathCurve, LoftOptions options)
        {
            // Guide curves, the path curve and the loft options are ignored here, and the sections
            // must be parallel, with matching vertex counts and the same winding; AutoCAD's loft
            // uses the guides, path and options and also lofts sections that are not parallel.
            if (crossSectionCurves == null || crossSectionCurves.Length < 2) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: at least two sections");
            var regions = crossSectionCurves.Select(e => e as Region ?? RegionOf(e)).ToList();
            var n = regions[0].Normal;
            var cells = new List<SolidBody>();
            for (int k = 0; k + 1 < regions.Count; k++)
            {
                var a = regions[k]; var b = regions[k + 1];
                if (!b.Normal.IsParallelTo(n)) throw new Runtime.Exception(ErrorStatus.NotImplementedYet, "lofting sections that are not parallel");
                var dist = (b.O - a.O).DotProduct(n);
                if (Math.Abs(dist) < 1e-12) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: sections in one plane");
                var frame = new Frame3(a.O, a.X, a.Y, n * dist);
                bool flip = b.X.CrossProduct(b.Y).DotProduct(a.X.CrossProduct(a.Y)) < 0;
                // section b in section a's frame (t = 1 on b's plane)
                var mapped = new Profile2();
                foreach (var l in b.Prof.Loops)
                {
                    var p = l.P.Select(q => { frame.Local(b.World(q), out var u, out var v, out _); return new V2(u, v); }).ToArray();
                    mapped.Loops.Add(new PLoop(p, l.B.Select(x => flip ? -x : x).ToArray()));
                }
                // sections keep the vertex order they were drawn in; both run the same way round
                var p0 = new Profile2(a.Prof.Loops.Select(l => l.Clone()));
                if (!p0.SameStructure(mapped)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: sections differ in vertex count");
                if (Math.Sign(mapped.Loops[0].SignedArea()) != Math.Sign(p0.Loops[0].SignedArea()))
                    throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: sections run opposite ways");
                cells.Add(SolidBody.Of(new LoftShape(frame, p0, mapped)));
            }
            Set(cells.Count == 1 ? cells[0] : SolidBody.Combine(BodyOp.Disjoint, cells.ToArray()));
        }

        public void CreateSphere(double radius)
        {
            if (radius <= 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: radius");
            Set(SolidBody.Of(new EllipsoidShape(new Frame3(Point3d.Origin, Vector3d.XAxis * radius, Vector3d.YAxis * radius, Vector3d.ZAxis * radius))));
        }

        // ---------- booleans ----------

        /// <summary>Unites, subtracts or intersects the other solid into this one; the other solid is left empty.</summary>
        public void BooleanOperation(BooleanOperationType operation, Solid3d solid)
        {
            if (solid == null) throw new Runtime.Exception(ErrorStatus.NullPtr);
            if (ReferenceEquals(solid, this)) throw new Runtime.Exception(ErrorStatus.InvalidInput);
            var other = solid.Model;
            SolidBody result;
            switch (operation)
            {
                case BooleanOperationType.BoolUnite: result = Model == null ? other : other == null ? Model : SolidBody.Combine(BodyOp.Union, Model, other); break;
                case BooleanOperationType.BoolSubtract: result = Model == null || other == null ? Model : SolidBody.Combine(BodyOp.Subtract, Model, other); break;
                default:
                    result = Model == null || other == null ? null : SolidBody.Combine(BodyOp.Intersect, Model, other);
                    if (result != null && SolidBody.Apart(Model.LooseBounds(), other.LooseBounds(), 0)) result = null;
                    if (result != null && result.MassProps().V <= 1e-12 * Math.Max(Model.MassProps().V, other.MassProps().V)) result = null;
                    break;
            }
            Set(result);
            solid.Set(null);
        }

        /// <summary>Whether the two solids share volume (touching faces do not count).</summary>
        public bool CheckInterference(Solid3d otherSolid)
        {
            if (Model == null || otherSolid?.Model == null) return false;
            if (SolidBody.Apart(Model.LooseBounds(), otherSolid.Model.LooseBounds(), 0)) return false;
            var both = SolidBody.Combine(BodyOp.Intersect, Model, otherSolid.Model);
            return both.MassProps().V > 1e-9 * Math.Min(Model.MassProps().V, otherSolid.Model.MassProps().V);
        }

        // ---------- measures ----------

        public Solid3dMassProperties MassProperties
        {
            get
            {
                if (Model == null) return new Solid3dMassProperties();
                var m = Model.MassProps();
                return new Solid3dMassProperties(m, () => Model.SecondMoments()) { Extents = GeometricExtents };
            }
        }

        /// <summary>Surface area.</summary>
        public double Area => Model == null ? 0 : Model.Faces().Sum(f => f.Area);

        public override Extents3d GeometricExtents
        {
            get
            {
                if (Model == null) return new Extents3d(Point3d.Origin, Point3d.Origin);
                try { return Model.Bounds(); }
                catch (Runtime.Exception) { return new Extents3d(Point3d.Origin, Point3d.Origin); }
            }
        }

        public override void TransformBy(Matrix3d transform)
        {
            if (Model != null) Set(Model.Transformed(transform));
        }

        /// <summary>The section of the solid by the plane, or null when the plane misses it.</summary>
        public Region GetSection(Plane plane) => Model == null ? null : SolidGeometry.Section(Model, plane);

        // ---------- face editing (a solid that is one extruded profile) ----------

        internal List<FaceDef> FaceList() => Model == null ? new List<FaceDef>() : Model.Faces();

        /// <summary>Moves faces of an extruded profile: an end face moves its cutting plane, a side face moves its edge of the profile.</summary>
        public void TransformFaces(SubentityId[] faceSubentIds, Matrix3d matrix)
        {
            // Faces can be moved here only when the solid is a single extruded profile, and curved
            // side faces throw eNotApplicable; AutoCAD moves faces of combined and curved solids
            // as well.
            var prism = EditablePrism();
            var faces = prism.Faces();
            var prof = prism.Prof.Clone();
            double c0 = prism.C0, a0 = prism.A0, b0 = prism.B0, c1 = prism.C1, a1 = prism.A1, b1 = prism.B1;
            foreach (var id in faceSubentIds ?? new SubentityId[0])
            {
                int index = (int)id.IndexPtr.ToInt64() - 1;
                if (id.Type != SubentityType.Face || index < 0 || index >= faces.Count) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: face id");
                var face = faces[index];
                if (face.Cap != 0)
                {
                    bool top = face.Cap > 0;
                    // three points of the end plane, moved, give the new plane t = c + a·u + b·v
                    var pts = new[] { new V2(0, 0), new V2(1, 0), new V2(0, 1) }
                        .Select(q => matrix.Apply(prism.F.World(q.X, q.Y, top ? prism.T1(q.X, q.Y) : prism.T0(q.X, q.Y)))).ToArray();
                    var loc = pts.Select(p => { prism.F.Local(p, out var u, out var v, out var t); return (u, v, t); }).ToArray();
                    var plane = PlaneThrough(loc);
                    if (top) (c1, a1, b1) = plane; else (c0, a0, b0) = plane;
                    continue;
                }
                // a straight side face: move the two ends of its profile segment
                if (face.Seg < 0) throw new Runtime.Exception(ErrorStatus.NotApplicable, "eNotApplicable: curved face cannot be moved");
                var loop = prof.Loops[face.Loop];
                foreach (var vi in new[] { face.Seg, (face.Seg + 1) % loop.Count })
                {
                    var w = matrix.Apply(prism.F.World(loop.P[vi].X, loop.P[vi].Y, 0));
                    prism.F.Local(w, out var u, out var v, out _);
                    loop.P[vi] = new V2(u, v);
                }
            }
            var edited = new PrismShape(prism.F, prof, c0, a0, b0, c1, a1, b1);
            if (edited.ExactMass().V <= 0) throw new Runtime.Exception(ErrorStatus.GeneralModelingFailure, "eGeneralModelingFailure: face moved through the body");
            Set(SolidBody.Of(edited));
        }

        private static (double c, double a, double b) PlaneThrough((double u, double v, double t)[] p)
        {
            // solve t = c + a u + b v through three points
            double u1 = p[1].u - p[0].u, v1 = p[1].v - p[0].v, t1 = p[1].t - p[0].t;
            double u2 = p[2].u - p[0].u, v2 = p[2].v - p[0].v, t2 = p[2].t - p[0].t;
            double det = u1 * v2 - u2 * v1;
            if (Math.Abs(det) < 1e-300) throw new Runtime.Exception(ErrorStatus.GeneralModelingFailure, "eGeneralModelingFailure: end face turned edge-on");
            double a = (t1 * v2 - t2 * v1) / det, b = (u1 * t2 - u2 * t1) / det;
            return (p[0].t - a * p[0].u - b * p[0].v, a, b);
        }

        private PrismShape EditablePrism()
        {
            if (Model == null) throw new Runtime.Exception(ErrorStatus.NullPtr, "eNullPtr: empty solid");
            if (Model.Op != BodyOp.Leaf || !(Model.Leaf is PrismShape prism))
                throw new Runtime.Exception(ErrorStatus.NotApplicable, "eNotApplicable: faces of a combined body cannot be moved");
            return prism;
        }

        /// <summary>Moves each face along its outward normal by the distance.</summary>
        public void OffsetFaces(SubentityId[] faceSubentIds, double offsetDistance)
        {
            // Offsetting goes through the single-prism face editing below, so a combined body
            // throws eNotApplicable in this stub, unlike AutoCAD, which offsets faces of any
            // solid.
            var faces = FaceList();
            foreach (var id in faceSubentIds ?? new SubentityId[0])
            {
                int index = (int)id.IndexPtr.ToInt64() - 1;
                if (index < 0 || index >= faces.Count) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: face id");
                if (faces[index].Planar) TransformFaces(new[] { id }, Matrix3d.Displacement(faces[index].Normal * offsetDistance));
                else OffsetArcFace(faces[index], offsetDistance);
                faces = FaceList();
            }
        }

        /// <summary>A curved side face moves outwards by moving its arcs' ends away from their centre (same sweep, larger radius).</summary>
        private void OffsetArcFace(FaceDef face, double distance)
        {
            var prism = EditablePrism();
            if (face.Seg < 0) throw new Runtime.Exception(ErrorStatus.NotApplicable, "eNotApplicable: face cannot be offset");
            var prof = prism.Prof.Clone();
            var loop = prof.Loops[face.Loop];
            loop.Arc(face.Seg, out var c, out _, out _, out var sw);
            // outwards is away from the centre on a counter-clockwise arc (material inside)
            var d = distance / prism.F.E1.Length * Math.Sign(sw);
            var moved = new HashSet<int>();
            for (int k = 0; k <= face.SegCount; k++)
            {
                int vi = (face.Seg + k) % loop.Count;
                if (!moved.Add(vi)) continue;
                var dir = (loop.P[vi] - c).Unit;
                loop.P[vi] = loop.P[vi] + dir * d;
            }
            var edited = new PrismShape(prism.F, prof.Orient(), prism.C0, prism.A0, prism.B0, prism.C1, prism.A1, prism.B1);
            if (edited.ExactMass().V <= 0) throw new Runtime.Exception(ErrorStatus.GeneralModelingFailure, "eGeneralModelingFailure: offset swallowed the face");
            Set(SolidBody.Of(edited));
        }

        /// <summary>Extrudes planar faces outwards by height and unites the new parts with the solid.</summary>
        public void ExtrudeFaces(SubentityId[] faceSubentIds, double height, double taper)
        {
            var faces = FaceList();
            var body = Model ?? throw new Runtime.Exception(ErrorStatus.NullPtr, "eNullPtr: empty solid");
            foreach (var id in faceSubentIds ?? new SubentityId[0])
            {
                int index = (int)id.IndexPtr.ToInt64() - 1;
                if (index < 0 || index >= faces.Count) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: face id");
                var f = faces[index];
                if (!f.Planar) throw new Runtime.Exception(ErrorStatus.NotApplicable, "eNotApplicable: curved face");
                var cs = new Plane(f.Loops[0][0], f.Normal).GetCoordinateSystem();
                var o = cs.Origin; var ax = cs.Xaxis; var ay = cs.Yaxis;
                var prof = new Profile2(f.Loops.Select(l => new PLoop(l.Select(p => new V2((p - o).DotProduct(ax), (p - o).DotProduct(ay))).ToArray(), new double[l.Count]))).Orient();
                var region = new Region(o, ax, ay, prof);
                var part = new Solid3d();
                part.Extrude(region, height, taper);
                body = SolidBody.Combine(BodyOp.Union, body, part.Model);
            }
            Set(body);
        }

        // ---------- persistence ----------

        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            if (Model != null) f.Set("body", Model.Encode());
        }

        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            var s = f.Str("body");
            Model = string.IsNullOrEmpty(s) ? null : SolidBody.Decode(s);
        }
    }

    /// <summary>Mass properties of a solid (density 1).</summary>
    public partial struct Solid3dMassProperties
    {
        private readonly Func<double[]> _second;
        private readonly double _mx, _my, _mz;

        internal Solid3dMassProperties(Mass m, Func<double[]> second)
        {
            Volume = m.V; _mx = m.Mx; _my = m.My; _mz = m.Mz; _second = second;
            Centroid = m.V == 0 ? Point3d.Origin : new Point3d(m.Mx / m.V, m.My / m.V, m.Mz / m.V);
        }

        public double Volume { get; }
        public Point3d Centroid { get; }

        /// <summary>Principal moments of inertia about the centroid, in ascending order.</summary>
        public Vector3d PrincipalMoments
        {
            get
            {
                if (_second == null || Volume == 0) return new Vector3d(0, 0, 0);
                var s = _second();
                var c = Centroid; var v = Volume;
                // central second moments
                double xx = s[0] - v * c.X * c.X, yy = s[1] - v * c.Y * c.Y, zz = s[2] - v * c.Z * c.Z;
                double xy = s[3] - v * c.X * c.Y, yz = s[4] - v * c.Y * c.Z, zx = s[5] - v * c.Z * c.X;
                var inertia = new[,] { { yy + zz, -xy, -zx }, { -xy, zz + xx, -yz }, { -zx, -yz, xx + yy } };
                var e = Eigen(inertia);
                Array.Sort(e);
                return new Vector3d(e[0], e[1], e[2]);
            }
        }

        /// <summary>Eigenvalues of a symmetric 3×3 matrix (Jacobi rotations).</summary>
        private static double[] Eigen(double[,] a)
        {
            a = (double[,])a.Clone();
            for (int sweep = 0; sweep < 60; sweep++)
            {
                double off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]);
                if (off < 1e-15 * (Math.Abs(a[0, 0]) + Math.Abs(a[1, 1]) + Math.Abs(a[2, 2]) + 1e-300)) break;
                for (int p = 0; p < 2; p++)
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (a[p, q] == 0) continue;
                        double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        double t = Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                        if (theta == 0) t = 1;
                        double cs = 1 / Math.Sqrt(t * t + 1), sn = t * cs;
                        for (int k = 0; k < 3; k++)
                        {
                            double akp = a[k, p], akq = a[k, q];
                            a[k, p] = cs * akp - sn * akq; a[k, q] = sn * akp + cs * akq;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double apk = a[p, k], aqk = a[q, k];
                            a[p, k] = cs * apk - sn * aqk; a[q, k] = sn * apk + cs * aqk;
                        }
                    }
            }
            return new[] { a[0, 0], a[1, 1], a[2, 2] };
        }
    }

    /// <summary>Options of a sweep (the stand-in sweeps with the profile square to the path).</summary>
    public partial class SweepOptions { }

    /// <summary>Options of a loft (the stand-in lofts with ruled sides).</summary>
    public partial class LoftOptions { }
}
