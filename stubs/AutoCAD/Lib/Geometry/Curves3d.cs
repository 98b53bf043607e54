// Stand-in for the CAD host's geometry types (Autodesk.AutoCAD.Geometry): plain double math.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public abstract partial class Entity3d : IDisposable
    {
        public void Dispose() { }
    }

    public abstract partial class Curve3d : Entity3d
    {
        public abstract Point3d StartPoint { get; }
        public abstract Point3d EndPoint { get; }
        public abstract double GetLength();
    }

    public partial class Line3d : Curve3d
    {
        public Line3d(Point3d p, Vector3d dir) { PointOnLine = p; Direction = dir; }
        public Line3d(Point3d a, Point3d b) { PointOnLine = a; Direction = b - a; }
        public Point3d PointOnLine { get; protected set; }
        public Vector3d Direction { get; protected set; }
        public override Point3d StartPoint => PointOnLine;
        public override Point3d EndPoint => PointOnLine + Direction;
        public override double GetLength() => double.PositiveInfinity;
        public Point3d GetClosestPointTo(Point3d p)
        {
            var d = Direction; var l2 = d.LengthSqrd;
            if (l2 == 0) return PointOnLine;
            return PointOnLine + d * ((p - PointOnLine).DotProduct(d) / l2);
        }
    }

    public partial class LineSegment3d : Line3d
    {
        public LineSegment3d(Point3d a, Point3d b) : base(a, b) { }
        public override double GetLength() => Direction.Length;
        public double Length => Direction.Length;
        public Point3d MidPoint => PointOnLine + Direction * 0.5;
    }

    public partial class CircularArc3d : Curve3d
    {
        public CircularArc3d(Point3d center, Vector3d normal, double radius) : this(center, normal, normal.GetPerpendicularVector(), radius, 0, 2 * Math.PI) { }
        public CircularArc3d(Point3d center, Vector3d normal, Vector3d refVec, double radius, double startAngle, double endAngle)
        {
            Center = center; Normal = normal.GetNormal(); ReferenceVector = refVec.GetNormal(); Radius = radius; StartAngle = startAngle; EndAngle = endAngle;
        }
        public CircularArc3d(Point3d start, Point3d mid, Point3d end)
        {
            // centre of the circle through three points
            var a = start; var b = mid; var c = end;
            var ab = b - a; var ac = c - a; var n = ab.CrossProduct(ac);
            var denom = 2 * n.LengthSqrd;
            var center = a + (n.CrossProduct(ab) * ac.LengthSqrd + ac.CrossProduct(n) * ab.LengthSqrd) / denom;
            Center = center; Normal = n.GetNormal(); Radius = (a - center).Length; ReferenceVector = (a - center).GetNormal();
            StartAngle = 0; EndAngle = ReferenceVector.GetAngleTo((c - center).GetNormal(), Normal);
        }
        public Point3d Center { get; }
        public Vector3d Normal { get; }
        public Vector3d ReferenceVector { get; }
        public double Radius { get; }
        public double StartAngle { get; }
        public double EndAngle { get; }
        private Point3d At(double ang)
        {
            var y = Normal.CrossProduct(ReferenceVector);
            return Center + ReferenceVector * (Radius * Math.Cos(ang)) + y * (Radius * Math.Sin(ang));
        }
        public override Point3d StartPoint => At(StartAngle);
        public override Point3d EndPoint => At(EndAngle);
        public override double GetLength() => Radius * Math.Abs(EndAngle - StartAngle);
    }
}
