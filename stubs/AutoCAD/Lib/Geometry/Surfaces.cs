// Stand-in for the CAD host's geometry surfaces (Autodesk.AutoCAD.Geometry): the surface of a face
// of a boundary representation (a plane, a cylinder, or a faceted surface for other faces) with its
// parameter envelope and points and normals on it.
using System;
using System.Linq;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.Geometry
{
    public abstract partial class Surface : Entity3d
    {
        /// <summary>Parameter ranges (u, v) of the surface.</summary>
        public virtual Interval[] GetEnvelope() => new[] { new Interval(), new Interval() };
        internal virtual Point3d Evaluate(double u, double v) => Point3d.Origin;
        internal virtual Vector3d NormalAt(double u, double v) => Vector3d.ZAxis;
    }

    public abstract partial class PlanarEntity : Surface { }

    public partial class Plane : PlanarEntity
    {
        internal override Point3d Evaluate(double u, double v) => PointOnPlane + XAxisDir * u + YAxisDir * v;
        internal override Vector3d NormalAt(double u, double v) => Normal;
    }

    /// <summary>A right circular cylinder: u is the angle from the reference direction, v the height along the axis.</summary>
    public partial class Cylinder : Surface
    {
        private readonly Vector3d _ref;
        private readonly double _a0, _a1;
        internal Cylinder(FaceDef f)
        {
            Origin = f.CylOrigin; AxisOfSymmetry = f.CylAxis; Radius = f.CylRadius; _ref = f.CylRef;
            Height = new Interval(f.CylH0, f.CylH1, 1e-9); _a0 = f.CylA0; _a1 = f.CylA1;
        }
        public Point3d Origin { get; }
        public Vector3d AxisOfSymmetry { get; }
        public double Radius { get; }
        public Interval Height { get; }
        public override Interval[] GetEnvelope() => new[] { new Interval(_a0, _a1, 1e-12), Height };
        internal override Point3d Evaluate(double u, double v)
        {
            var y = AxisOfSymmetry.CrossProduct(_ref);
            return Origin + (_ref * Math.Cos(u) + y * Math.Sin(u)) * Radius + AxisOfSymmetry * v;
        }
        internal override Vector3d NormalAt(double u, double v)
        {
            var y = AxisOfSymmetry.CrossProduct(_ref);
            return _ref * Math.Cos(u) + y * Math.Sin(u);
        }
    }

    /// <summary>A curved face given by its facets: u picks the facet, v is unused.</summary>
    internal sealed class FacetedSurface : Surface
    {
        private readonly FaceDef _f;
        public FacetedSurface(FaceDef f) { _f = f; }
        public override Interval[] GetEnvelope() => new[] { new Interval(0, Math.Max(0, _f.Facets.Count - 1), 1e-12), new Interval(0, 0, 1e-12) };
        private (System.Collections.Generic.List<Point3d> Poly, Vector3d Normal) Facet(double u) => _f.Facets[Math.Max(0, Math.Min(_f.Facets.Count - 1, (int)Math.Round(u)))];
        internal override Point3d Evaluate(double u, double v) => _f.Facets.Count == 0 ? _f.Center : Shape.Centroid(Facet(u).Poly);
        internal override Vector3d NormalAt(double u, double v) => _f.Facets.Count == 0 ? _f.Normal : Facet(u).Normal;
    }

    /// <summary>The bounded surface of a face: its base surface, plane or cylinder.</summary>
    public partial class ExternalBoundedSurface : Surface
    {
        internal ExternalBoundedSurface(Surface baseSurface, FaceDef face) { BaseSurface = baseSurface; }
        public Surface BaseSurface { get; }
        public bool IsPlane => BaseSurface is Plane;
        public bool IsCylinder => BaseSurface is Cylinder;
        public bool IsSphere => false;
        public override Interval[] GetEnvelope() => BaseSurface.GetEnvelope();
        internal override Point3d Evaluate(double u, double v) => BaseSurface.Evaluate(u, v);
        internal override Vector3d NormalAt(double u, double v) => BaseSurface.NormalAt(u, v);
    }

    public partial class PointOnSurface : IDisposable
    {
        private readonly Surface _s;
        public PointOnSurface(Surface surface, Point2d parameter) { _s = surface; Parameter = parameter; }
        public Point2d Parameter { get; set; }
        public Point3d GetPoint(Point2d parameter) => _s.Evaluate(parameter.X, parameter.Y);
        public Point3d GetPoint() => GetPoint(Parameter);
        public Vector3d GetNormal(Point2d parameter) => _s.NormalAt(parameter.X, parameter.Y);
        public Vector3d GetNormal() => GetNormal(Parameter);
        public void Dispose() { }
    }

    public partial class Interval
    {
        /// <summary>An unbounded interval.</summary>
        public Interval() : this(double.NegativeInfinity, double.PositiveInfinity, 1e-12) { }
        public bool IsBounded => !double.IsInfinity(LowerBound) && !double.IsInfinity(UpperBound);
    }
}
