// Stand-in for the CAD host's geometry types (Autodesk.AutoCAD.Geometry): plain double math.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public sealed partial class Tolerance
    {
        public Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }
        public double EqualVector { get; }
        public double EqualPoint { get; }
        public static Tolerance Global { get; set; } = new Tolerance(1e-10, 1e-10);
    }

    public partial struct Point2d : IEquatable<Point2d>
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public Point2d(double[] xy) { X = xy[0]; Y = xy[1]; }
        public double X { get; }
        public double Y { get; }
        public static Point2d Origin => new Point2d(0, 0);
        public double this[int i] => i == 0 ? X : Y;
        public double GetDistanceTo(Point2d p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y));
        public Vector2d GetVectorTo(Point2d p) => new Vector2d(p.X - X, p.Y - Y);
        public Vector2d GetAsVector() => new Vector2d(X, Y);
        public Point3d Convert3d() => new Point3d(X, Y, 0);
        public Point3d Convert3d(Plane plane) => plane.Origin + plane.XAxisDir * X + plane.YAxisDir * Y;
        public bool IsEqualTo(Point2d p) => GetDistanceTo(p) <= Tolerance.Global.EqualPoint;
        public bool IsEqualTo(Point2d p, Tolerance t) => GetDistanceTo(p) <= t.EqualPoint;
        public Point2d Add(Vector2d v) => this + v;
        public Point2d Subtract(Vector2d v) => this - v;
        public Point2d TransformBy(Matrix2d m) => m.Apply(this);
        public double[] ToArray() => new[] { X, Y };
        public static Point2d operator +(Point2d p, Vector2d v) => new Point2d(p.X + v.X, p.Y + v.Y);
        public static Point2d operator -(Point2d p, Vector2d v) => new Point2d(p.X - v.X, p.Y - v.Y);
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Point2d operator *(Point2d p, double s) => new Point2d(p.X * s, p.Y * s);
        public static bool operator ==(Point2d a, Point2d b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Point2d a, Point2d b) => !(a == b);
        public bool Equals(Point2d o) => this == o;
        public override bool Equals(object o) => o is Point2d p && this == p;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 31);
        public override string ToString() => "(" + X.ToString(CultureInfo.InvariantCulture) + "," + Y.ToString(CultureInfo.InvariantCulture) + ")";
    }

    public partial struct Vector2d : IEquatable<Vector2d>
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public static Vector2d XAxis => new Vector2d(1, 0);
        public static Vector2d YAxis => new Vector2d(0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y);
        public double Angle { get { var a = Math.Atan2(Y, X); return a < 0 ? a + 2 * Math.PI : a; } }
        public Vector2d GetNormal() { var l = Length; return l == 0 ? this : new Vector2d(X / l, Y / l); }
        public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;
        public double GetAngleTo(Vector2d v) { var d = Length * v.Length; return d == 0 ? 0 : Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(v) / d))); }
        public Vector2d GetPerpendicularVector() => new Vector2d(-Y, X);
        public Vector3d Convert3d() => new Vector3d(X, Y, 0);
        public bool IsZeroLength() => Length <= Tolerance.Global.EqualVector;
        public bool IsParallelTo(Vector2d v) => Math.Abs(X * v.Y - Y * v.X) <= Tolerance.Global.EqualVector * Math.Max(1, Length * v.Length);
        public Vector2d Negate() => new Vector2d(-X, -Y);
        public Vector2d RotateBy(double angle) => new Vector2d(X * Math.Cos(angle) - Y * Math.Sin(angle), X * Math.Sin(angle) + Y * Math.Cos(angle));
        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Vector2d operator -(Vector2d a) => new Vector2d(-a.X, -a.Y);
        public static Vector2d operator *(Vector2d a, double s) => new Vector2d(a.X * s, a.Y * s);
        public static Vector2d operator *(double s, Vector2d a) => new Vector2d(a.X * s, a.Y * s);
        public static Vector2d operator /(Vector2d a, double s) => new Vector2d(a.X / s, a.Y / s);
        public static bool operator ==(Vector2d a, Vector2d b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vector2d a, Vector2d b) => !(a == b);
        public bool Equals(Vector2d o) => this == o;
        public override bool Equals(object o) => o is Vector2d v && this == v;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 31);
        public override string ToString() => new Point2d(X, Y).ToString();
    }

    public partial struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(double[] xyz) { X = xyz[0]; Y = xyz[1]; Z = xyz.Length > 2 ? xyz[2] : 0; }
        public Point3d(Plane plane, Point2d p) { var q = p.Convert3d(plane); X = q.X; Y = q.Y; Z = q.Z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
        public double DistanceTo(Point3d p) => (this - p).Length;
        public Vector3d GetVectorTo(Point3d p) => p - this;
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public Point2d Convert2d() => new Point2d(X, Y);
        public Point2d Convert2d(Plane plane) { var v = this - plane.Origin; return new Point2d(v.DotProduct(plane.XAxisDir), v.DotProduct(plane.YAxisDir)); }
        public bool IsEqualTo(Point3d p) => DistanceTo(p) <= Tolerance.Global.EqualPoint;
        public bool IsEqualTo(Point3d p, Tolerance t) => DistanceTo(p) <= t.EqualPoint;
        public Point3d Add(Vector3d v) => this + v;
        public Point3d Subtract(Vector3d v) => this - v;
        public Point3d MultiplyBy(double s) => new Point3d(X * s, Y * s, Z * s);
        public Point3d DivideBy(double s) => new Point3d(X / s, Y / s, Z / s);
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public Point3d OrthoProject(Plane plane) { var n = plane.Normal; return this - n * (this - plane.Origin).DotProduct(n); }
        public Point3d Project(Plane plane, Vector3d dir)
        {
            var n = plane.Normal; var d = dir.DotProduct(n);
            if (Math.Abs(d) < 1e-15) return OrthoProject(plane);
            return this + dir * ((plane.Origin - this).DotProduct(n) / d);
        }
        public double[] ToArray() => new[] { X, Y, Z };
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator *(Point3d p, double s) => new Point3d(p.X * s, p.Y * s, p.Z * s);
        public static Point3d operator *(Matrix3d m, Point3d p) => m.Apply(p);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public bool Equals(Point3d o) => this == o;
        public override bool Equals(object o) => o is Point3d p && this == p;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 31) ^ (Z.GetHashCode() * 17);
        public override string ToString() => "(" + X.ToString(CultureInfo.InvariantCulture) + "," + Y.ToString(CultureInfo.InvariantCulture) + "," + Z.ToString(CultureInfo.InvariantCulture) + ")";
        /// <summary>
        /// The provider is ignored here, so the coordinates always come out in the invariant
        /// culture, whereas the host formats them with the provider it is given.
        /// </summary>
        public string ToString(IFormatProvider provider) => ToString();
    }

    public partial struct Vector3d : IEquatable<Vector3d>
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(double[] xyz) { X = xyz[0]; Y = xyz[1]; Z = xyz.Length > 2 ? xyz[2] : 0; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double LengthSqrd => X * X + Y * Y + Z * Z;
        public Vector3d GetNormal() { var l = Length; return l == 0 ? this : new Vector3d(X / l, Y / l, Z / l); }
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double GetAngleTo(Vector3d v) { var d = Length * v.Length; return d == 0 ? 0 : Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(v) / d))); }
        public double GetAngleTo(Vector3d v, Vector3d reference)
        {
            var a = GetAngleTo(v);
            return CrossProduct(v).DotProduct(reference) < 0 ? 2 * Math.PI - a : a;
        }
        public Vector3d GetPerpendicularVector()
        {
            var n = GetNormal();
            var helper = Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? YAxis : ZAxis;
            return helper.CrossProduct(n).GetNormal();
        }
        public Point3d GetAsPoint() => new Point3d(X, Y, Z);
        public Vector2d Convert2d() => new Vector2d(X, Y);
        public Vector2d Convert2d(Plane plane) => new Vector2d(DotProduct(plane.XAxisDir), DotProduct(plane.YAxisDir));
        public bool IsZeroLength() => Length <= Tolerance.Global.EqualVector;
        public bool IsZeroLength(Tolerance t) => Length <= t.EqualVector;
        public bool IsParallelTo(Vector3d v) => CrossProduct(v).Length <= Tolerance.Global.EqualVector * Math.Max(1, Length * v.Length);
        public bool IsParallelTo(Vector3d v, Tolerance t) => CrossProduct(v).Length <= t.EqualVector * Math.Max(1, Length * v.Length);
        public bool IsPerpendicularTo(Vector3d v) => Math.Abs(DotProduct(v)) <= Tolerance.Global.EqualVector * Math.Max(1, Length * v.Length);
        public bool IsCodirectionalTo(Vector3d v) => IsParallelTo(v) && DotProduct(v) > 0;
        public bool IsEqualTo(Vector3d v) => (this - v).Length <= Tolerance.Global.EqualVector;
        public bool IsEqualTo(Vector3d v, Tolerance t) => (this - v).Length <= t.EqualVector;
        public Vector3d Negate() => -this;
        public Vector3d MultiplyBy(double s) => this * s;
        public Vector3d DivideBy(double s) => this / s;
        public Vector3d Add(Vector3d v) => this + v;
        public Vector3d Subtract(Vector3d v) => this - v;
        public Vector3d TransformBy(Matrix3d m) => m.Apply(this);
        public Vector3d RotateBy(double angle, Vector3d axis) => Matrix3d.Rotation(angle, axis, Point3d.Origin).Apply(this);
        public Vector3d OrthoProject(Vector3d planeNormal) { var n = planeNormal.GetNormal(); return this - n * DotProduct(n); }
        public double AngleOnPlane(Plane plane) { var v = Convert2d(plane); return v.Angle; }
        public double[] ToArray() => new[] { X, Y, Z };
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator *(double s, Vector3d a) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator *(Matrix3d m, Vector3d v) => m.Apply(v);
        public static Vector3d operator /(Vector3d a, double s) => new Vector3d(a.X / s, a.Y / s, a.Z / s);
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public bool Equals(Vector3d o) => this == o;
        public override bool Equals(object o) => o is Vector3d v && this == v;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 31) ^ (Z.GetHashCode() * 17);
        public override string ToString() => new Point3d(X, Y, Z).ToString();
    }

    public partial struct Scale3d
    {
        public Scale3d(double s) { X = s; Y = s; Z = s; }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public override string ToString() => new Point3d(X, Y, Z).ToString();
    }

    public partial class Interval
    {
        public Interval(double lower, double upper, double tolerance) { LowerBound = lower; UpperBound = upper; Tolerance = tolerance; }
        public double LowerBound { get; }
        public double UpperBound { get; }
        public double Tolerance { get; }
        public double Length => UpperBound - LowerBound;
        public bool Contains(double v) => v >= LowerBound - Tolerance && v <= UpperBound + Tolerance;
    }

    public partial class Point3dCollection : System.Collections.ObjectModel.Collection<Point3d>, IDisposable
    {
        /// <summary>
        /// Dispose frees nothing in this stub; in the host the collection holds native storage that
        /// Dispose releases.
        /// </summary>
        public void Dispose() { }
        public Point3dCollection() { }
        public Point3dCollection(Point3d[] points) { foreach (var p in points) Add(p); }
        public Point3d[] ToArray() { var a = new Point3d[Count]; CopyTo(a, 0); return a; }
    }

    public partial class Point2dCollection : System.Collections.ObjectModel.Collection<Point2d>
    {
        public Point2dCollection() { }
        public Point2dCollection(Point2d[] points) { foreach (var p in points) Add(p); }
        public Point2d[] ToArray() { var a = new Point2d[Count]; CopyTo(a, 0); return a; }
    }

    public partial class IntegerCollection : System.Collections.ObjectModel.Collection<int>
    {
        public IntegerCollection() { }
        public IntegerCollection(int[] values) { foreach (var v in values) Add(v); }
    }

    public partial class DoubleCollection : System.Collections.ObjectModel.Collection<double>
    {
        public DoubleCollection() { }
        public DoubleCollection(double[] values) { foreach (var v in values) Add(v); }
    }
}
