// Stand-in for the CAD host's 3D solid (Autodesk.AutoCAD.DatabaseServices.Solid3d), the primitives
// and the slice the MCP tools call: a frustum (cylinder) and a wedge are extruded profiles
// centred on the origin as the host makes them; a cone (a frustum with a zero top radius), a torus
// and a revolved body are profiles turned about an axis; a slice cuts the body with the half-space
// on the plane's negative side.
using System;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Solid3d
    {
        private static Region RegionOfPolygon(params Point2d[] pts)
        {
            var pl = new Polyline();
            for (int i = 0; i < pts.Length; i++) pl.AddVertexAt(i, pts[i], 0, 0, 0);
            pl.Closed = true;
            return (Region)Region.CreateFromCurves(new DBObjectCollection { pl })[0];
        }

        /// <summary>A frustum along Z centred on the origin: base radii x/y, top radius (x direction); equal radii make a cylinder.</summary>
        public void CreateFrustum(double height, double xRadius, double yRadius, double topXRadius)
        {
            if (height <= 0 || xRadius <= 0 || yRadius <= 0 || topXRadius < 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: frustum size");
            // a cone: the triangle of its half section turned about Z (the y radius by the frame)
            if (topXRadius == 0) { Set(SolidBody.Of(new RevolvedShape(new Frame3(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis * (yRadius / xRadius), Vector3d.ZAxis),
                new Profile2(new[] { new PLoop(new[] { new V2(0, -height / 2), new V2(xRadius, -height / 2), new V2(0, height / 2) }, new double[3]) }), 2 * Math.PI))); return; }
            Curve baseCurve = xRadius == yRadius
                ? (Curve)new Circle(new Point3d(0, 0, -height / 2), Vector3d.ZAxis, xRadius)
                : new Ellipse(new Point3d(0, 0, -height / 2), Vector3d.ZAxis, new Vector3d(Math.Max(xRadius, yRadius), 0, 0).RotateBy(xRadius >= yRadius ? 0 : Math.PI / 2, Vector3d.ZAxis), Math.Min(xRadius, yRadius) / Math.Max(xRadius, yRadius), 0, 2 * Math.PI);
            var r = (Region)Region.CreateFromCurves(new DBObjectCollection { baseCurve })[0];
            Extrude(r, height, Math.Atan((xRadius - topXRadius) / height));
        }

        /// <summary>A wedge centred on the origin: the box of the sizes cut by the plane from the top of the -X end to the bottom of the +X end.</summary>
        public void CreateWedge(double xLen, double yLen, double zLen)
        {
            if (xLen <= 0 || yLen <= 0 || zLen <= 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: wedge size");
            // the triangle in the XZ plane, drawn in XY and turned up about X
            var r = RegionOfPolygon(new Point2d(-xLen / 2, -zLen / 2), new Point2d(xLen / 2, -zLen / 2), new Point2d(-xLen / 2, zLen / 2));
            Extrude(r, yLen, 0);
            TransformBy(Matrix3d.Rotation(Math.PI / 2, Vector3d.XAxis, Point3d.Origin));
            TransformBy(Matrix3d.Displacement(new Vector3d(0, yLen / 2, 0)));
        }

        /// <summary>A torus about Z centred on the origin: the circle of the minor radius at the major radius turned a full turn.</summary>
        public void CreateTorus(double majorRadius, double minorRadius)
        {
            if (minorRadius <= 0 || majorRadius <= minorRadius) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: torus size");
            Set(SolidBody.Of(new RevolvedShape(new Frame3(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis), new Profile2(new[] { PLoop.Circle(new V2(majorRadius, 0), minorRadius) }), 2 * Math.PI)));
        }

        /// <summary>The profile turned about the axis (in its plane, not crossing it) by the angle, from the start angle on.</summary>
        public void CreateRevolvedSolid(Entity revEnt, Point3d axisPoint, Vector3d axisDir, double revAngle, double startAngle, RevolveOptions revolveOptions)
        {
            var region = revEnt as Region ?? RegionOf(revEnt);
            Vector3d z = axisDir.GetNormal(), n = region.Normal, x = z.CrossProduct(n);
            var m = region.Prof.Moments();
            if (region.IsEmpty || revAngle == 0 || Math.Abs(n.DotProduct(z)) > 1e-9 || Math.Abs((axisPoint - region.O).DotProduct(n)) > 1e-9 * Math.Max(1, (axisPoint - region.O).Length))
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: no angle, or the axis is not in the profile's plane");
            // r is measured towards the profile; a mirrored (u, v) → (r, z) turns the arcs the other way
            if ((region.World(new V2(m[1] / m[0], m[2] / m[0])) - axisPoint).DotProduct(x) < 0) x = -x;
            bool flip = region.X.DotProduct(x) * region.Y.DotProduct(z) - region.Y.DotProduct(x) * region.X.DotProduct(z) < 0;
            var prof = new Profile2(region.Prof.Loops.Select(l => new PLoop(l.P.Select(q => { var d = region.World(q) - axisPoint; return new V2(d.DotProduct(x), d.DotProduct(z)); }).ToArray(),
                l.B.Select(b => flip ? -b : b).ToArray()))).Orient();
            if (prof.Polygons.SelectMany(p => p).Any(q => q.X < -1e-9 * Math.Max(1, q.Length))) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: the profile crosses the axis");
            var frame = new Frame3(axisPoint, x, z.CrossProduct(x) * Math.Sign(revAngle), z);
            Set(SolidBody.Of(new RevolvedShape(frame, prof, Math.Abs(revAngle))).Transformed(Matrix3d.Rotation(startAngle, z, axisPoint)));
        }

        /// <summary>
        /// Cuts the solid with the plane: this solid keeps the part on the side the normal points to;
        /// with getNegHalfToo the other part comes back as a new solid (null when the plane misses the body).
        /// </summary>
        public Solid3d Slice(Plane plane, bool getNegHalfToo)
        {
            if (Model == null) throw new Runtime.Exception(ErrorStatus.NullPtr, "eNullPtr: empty solid");
            var b = Model.Bounds();
            double size = (b.MaxPoint - b.MinPoint).Length * 4 + 1;
            var cs = plane.GetCoordinateSystem();
            // the half-space on the negative side: a box standing on the plane, reaching past the body
            var half = new Solid3d();
            half.CreateBox(size, size, size);
            var frame = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                cs.Origin + cs.Zaxis * (-size / 2), cs.Xaxis, cs.Yaxis, cs.Zaxis);
            half.TransformBy(frame);
            var neg = SolidBody.Combine(BodyOp.Intersect, Model, half.Model);
            var pos = SolidBody.Combine(BodyOp.Subtract, Model, half.Model);
            double vNeg = neg.MassProps().V, vPos = pos.MassProps().V;
            if (vNeg <= 1e-12 || vPos <= 1e-12) return null;
            Set(pos);
            if (!getNegHalfToo) return null;
            var other = new Solid3d();
            other.SetPropertiesFrom(this);
            other.Model = neg;
            return other;
        }
    }

    public partial struct Solid3dMassProperties
    {
        public Extents3d Extents { get; internal set; }

        private double[] Second => _second == null || Volume == 0 ? new double[6] : _second();

        /// <summary>Moments of inertia about the world axes (density 1).</summary>
        public Vector3d MomentsOfIntertia { get { var s = Second; return new Vector3d(s[1] + s[2], s[2] + s[0], s[0] + s[1]); } }
        /// <summary>Products of inertia about the world axes: ∫xy, ∫yz, ∫zx.</summary>
        public Vector3d ProductsOfIntertia { get { var s = Second; return new Vector3d(s[3], s[4], s[5]); } }
        public Vector3d RadiiOfGyration
        {
            get
            {
                if (Volume == 0) return new Vector3d(0, 0, 0);
                var m = MomentsOfIntertia;
                return new Vector3d(Math.Sqrt(Math.Abs(m.X) / Volume), Math.Sqrt(Math.Abs(m.Y) / Volume), Math.Sqrt(Math.Abs(m.Z) / Volume));
            }
        }
    }

    public partial class RevolveOptions { }

    public partial class LoftOptions
    {
        /// <summary>Straight sides between sections (the stand-in's lofts always are).</summary>
        public bool Ruled { get; set; } = true;
    }
}
