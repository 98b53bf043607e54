// Stand-in for the CAD host's database types (Autodesk.AutoCAD.DatabaseServices): in-memory objects
// whose lengths, areas and extents are computed from their geometry.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum Intersect { OnBothOperands = 0, ExtendThis = 1, ExtendArgument = 2, ExtendBoth = 3 }

    /// <summary>
    /// A curve over a parameter range. The base class works on a fine sampling of the curve;
    /// line, arc, circle and polyline override it with exact formulas.
    /// </summary>
    public abstract partial class Curve : Entity
    {
        public abstract Point3d GetPointAtParameter(double value);
        public abstract double StartParam { get; }
        public abstract double EndParam { get; }
        public virtual Point3d StartPoint { get => GetPointAtParameter(StartParam); set => throw new Runtime.Exception(ErrorStatus.NotApplicable); }
        public virtual Point3d EndPoint { get => GetPointAtParameter(EndParam); set => throw new Runtime.Exception(ErrorStatus.NotApplicable); }
        public virtual bool Closed { get => StartPoint.IsEqualTo(EndPoint); set { } }
        public virtual bool IsPeriodic => false;
        public virtual Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public virtual double Thickness { get; set; }

        /// <summary>Points along the curve, parameter-ordered, for the numeric methods.</summary>
        internal virtual IEnumerable<Point3d> Sample(int perSpan = 64)
        {
            int n = Math.Max(2, perSpan * 4);
            for (int i = 0; i <= n; i++) yield return GetPointAtParameter(StartParam + (EndParam - StartParam) * i / n);
        }

        public virtual double GetDistanceAtParameter(double value)
        {
            double d = 0; var prev = GetPointAtParameter(StartParam); int n = 512;
            for (int i = 1; i <= n; i++)
            {
                var p = GetPointAtParameter(StartParam + (value - StartParam) * i / n);
                d += prev.DistanceTo(p); prev = p;
            }
            return d;
        }
        public virtual double GetParameterAtDistance(double dist)
        {
            double lo = StartParam, hi = EndParam;
            for (int i = 0; i < 60; i++) { var mid = (lo + hi) / 2; if (GetDistanceAtParameter(mid) < dist) lo = mid; else hi = mid; }
            return (lo + hi) / 2;
        }
        public Point3d GetPointAtDist(double value) => GetPointAtParameter(GetParameterAtDistance(value));
        public double GetDistAtPoint(Point3d point) => GetDistanceAtParameter(GetParameterAtPoint(point));
        public virtual double GetParameterAtPoint(Point3d point)
        {
            var t = ClosestParameter(point);
            if (GetPointAtParameter(t).DistanceTo(point) > 1e-6 * Math.Max(1, point.GetAsVector().Length))
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "point not on curve");
            return t;
        }
        internal virtual double ClosestParameter(Point3d point)
        {
            double best = StartParam, bestD = double.MaxValue; int n = 400;
            for (int i = 0; i <= n; i++)
            {
                var t = StartParam + (EndParam - StartParam) * i / n;
                var d = GetPointAtParameter(t).DistanceTo(point);
                if (d < bestD) { bestD = d; best = t; }
            }
            double step = (EndParam - StartParam) / n;
            for (int k = 0; k < 40; k++)
            {
                step /= 2;
                foreach (var t in new[] { best - step, best + step })
                {
                    if (t < StartParam || t > EndParam) continue;
                    var d = GetPointAtParameter(t).DistanceTo(point);
                    if (d < bestD) { bestD = d; best = t; }
                }
            }
            return best;
        }
        /// <summary>
        /// The extend argument is ignored in this stub, so the point is always found on the curve's
        /// own parameter range. AutoCAD extends the curve when extend is true.
        /// </summary>
        public Point3d GetClosestPointTo(Point3d givenPoint, bool extend) => GetPointAtParameter(ClosestParameter(givenPoint));
        /// <summary>
        /// The direction argument is ignored in this stub, and the call falls back to the plain
        /// closest point. AutoCAD measures the closest point as seen along the given direction, by
        /// projecting the curve onto a plane normal to it.
        /// </summary>
        public Point3d GetClosestPointTo(Point3d givenPoint, Vector3d direction, bool extend) => GetClosestPointTo(givenPoint, extend);
        public virtual Vector3d GetFirstDerivative(double value)
        {
            double h = Math.Max(1e-7, (EndParam - StartParam) * 1e-7);
            double a = Math.Max(StartParam, value - h), b = Math.Min(EndParam, value + h);
            return (GetPointAtParameter(b) - GetPointAtParameter(a)) / (b - a);
        }
        public Vector3d GetFirstDerivative(Point3d point) => GetFirstDerivative(GetParameterAtPoint(point));
        public Vector3d GetSecondDerivative(double value)
        {
            double h = Math.Max(1e-5, (EndParam - StartParam) * 1e-5);
            return (GetFirstDerivative(Math.Min(EndParam, value + h)) - GetFirstDerivative(Math.Max(StartParam, value - h))) / (2 * h);
        }

        /// <summary>Enclosed area of the closed curve (or of the curve closed by its chord).</summary>
        public virtual double Area => Math.Abs(PlanarArea(Sample().ToList(), Normal));
        internal static double PlanarArea(IList<Point3d> pts, Vector3d normal)
        {
            var sum = new Vector3d(0, 0, 0);
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i].GetAsVector(); var b = pts[(i + 1) % pts.Count].GetAsVector();
                sum += a.CrossProduct(b);
            }
            return sum.DotProduct(normal.GetNormal()) / 2;
        }

        /// <summary>
        /// For curves that keep this base version, the box comes from sampled points lying on the
        /// curve. It can therefore be slightly smaller than AutoCAD's exact extents, never larger.
        /// </summary>
        public override Extents3d GeometricExtents => ExtentsOf(Sample());

        public virtual DBObjectCollection GetOffsetCurves(double offsetDist) => throw new Runtime.Exception(ErrorStatus.NotApplicable);
        /// <summary>
        /// Circle, Arc and Polyline do not override this, so splitting them by parameters or by
        /// points throws NotApplicable in this stub. AutoCAD splits those curves. Only Line gives
        /// pieces here.
        /// </summary>
        public virtual DBObjectCollection GetSplitCurves(DoubleCollection parameters) => throw new Runtime.Exception(ErrorStatus.NotApplicable);
        public DBObjectCollection GetSplitCurves(Point3dCollection points) =>
            GetSplitCurves(new DoubleCollection(points.Cast<Point3d>().Select(ClosestParameter).OrderBy(x => x).ToArray()));
        public virtual void ReverseCurve() => throw new Runtime.Exception(ErrorStatus.NotApplicable);
        /// <summary>
        /// For curves without an override, this stub gives only the straight segment from start
        /// point to end point. AutoCAD returns a geometry curve of the same shape as the entity.
        /// </summary>
        public virtual Curve3d GetGeCurve() => new LineSegment3d(StartPoint, EndPoint);

        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
            => Intersections.Find(this, entityPointer, intersectType, points);
        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, long thisGraphicSystemMarker, long otherGraphicSystemMarker)
            => Intersections.Find(this, entityPointer, intersectType, points);
        /// <summary>
        /// The projectionPlane argument is not passed on, so this overload finds the same
        /// intersections as the ones without a plane. AutoCAD first projects both entities onto
        /// that plane.
        /// </summary>
        public void IntersectWith(Entity entityPointer, Intersect intersectType, Plane projectionPlane, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
            => Intersections.Find(this, entityPointer, intersectType, points);

        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            if (Thickness != 0) f.Set("thickness", Thickness);
            if (Normal != Vector3d.ZAxis) f.Set("normal", Normal);
        }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            Thickness = f.Dbl("thickness");
            Normal = f.Vec("normal", Vector3d.ZAxis);
        }
    }

    public partial class Line : Curve
    {
        private Point3d _start, _end;
        public Line() { }
        public Line(Point3d pointer1, Point3d pointer2) { _start = pointer1; _end = pointer2; }
        public override Point3d StartPoint { get => _start; set { Db?.TransactionManager.NoteOpenForWrite(this); _start = value; } }
        public override Point3d EndPoint { get => _end; set { Db?.TransactionManager.NoteOpenForWrite(this); _end = value; } }
        public double Length => _start.DistanceTo(_end);
        public Vector3d Delta => _end - _start;
        public double Angle { get { var a = Math.Atan2(_end.Y - _start.Y, _end.X - _start.X); return a < 0 ? a + 2 * Math.PI : a; } }
        public override bool Closed { get => false; set { } }
        public override double StartParam => 0;
        public override double EndParam => Length;
        public override Point3d GetPointAtParameter(double value) => Length == 0 ? _start : _start + (_end - _start) * (value / Length);
        public override double GetDistanceAtParameter(double value) => value;
        public override double GetParameterAtDistance(double dist) => dist;
        internal override double ClosestParameter(Point3d p) => Math.Max(0, Math.Min(Length, Length == 0 ? 0 : (p - _start).DotProduct((_end - _start).GetNormal())));
        public override Vector3d GetFirstDerivative(double value) => _end - _start;
        internal override IEnumerable<Point3d> Sample(int perSpan = 64) { yield return _start; yield return _end; }
        public override double Area => 0;
        public override Extents3d GeometricExtents => ExtentsOf(new[] { _start, _end });
        public override void TransformBy(Matrix3d m) { Db?.TransactionManager.NoteOpenForWrite(this); _start = m.Apply(_start); _end = m.Apply(_end); }
        public override void ReverseCurve() { var t = _start; _start = _end; _end = t; }
        public override Curve3d GetGeCurve() => new LineSegment3d(_start, _end);
        public override DBObjectCollection GetOffsetCurves(double d)
        {
            var dir = (_end - _start).GetNormal(); var off = Normal.CrossProduct(dir) * -d;
            var c = new DBObjectCollection(); var l = new Line(_start + off, _end + off); l.SetPropertiesFrom(this); c.Add(l); return c;
        }
        public override DBObjectCollection GetSplitCurves(DoubleCollection ps)
        {
            var c = new DBObjectCollection(); double prev = 0;
            foreach (var t in ps.Where(t => t > 0 && t < Length).Concat(new[] { Length }))
            { var l = new Line(GetPointAtParameter(prev), GetPointAtParameter(t)); l.SetPropertiesFrom(this); c.Add(l); prev = t; }
            return c;
        }
        public override void Explode(DBObjectCollection set) => set.Add((Line)Clone());
        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); f.Set("start", _start); f.Set("end", _end); }
        protected internal override void LoadFields(DwgFields f) { base.LoadFields(f); _start = f.Pt("start"); _end = f.Pt("end"); }
    }

    public partial class Circle : Curve
    {
        private Point3d _center; private double _radius;
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { _center = center; Normal = normal; _radius = radius; }
        public Point3d Center { get => _center; set { Db?.TransactionManager.NoteOpenForWrite(this); _center = value; } }
        public double Radius { get => _radius; set { Db?.TransactionManager.NoteOpenForWrite(this); _radius = value; } }
        public double Diameter { get => 2 * _radius; set => Radius = value / 2; }
        public double Circumference { get => 2 * Math.PI * _radius; set => Radius = value / (2 * Math.PI); }
        public override bool Closed { get => true; set { } }
        public override bool IsPeriodic => true;
        public override double StartParam => 0;
        public override double EndParam => 2 * Math.PI;
        private Vector3d XDir => new Plane(_center, Normal).GetCoordinateSystem().Xaxis;
        public override Point3d GetPointAtParameter(double a)
        {
            var cs = new Plane(_center, Normal).GetCoordinateSystem();
            return _center + cs.Xaxis * (_radius * Math.Cos(a)) + cs.Yaxis * (_radius * Math.Sin(a));
        }
        public override double GetDistanceAtParameter(double value) => value * _radius;
        public override double GetParameterAtDistance(double dist) => _radius == 0 ? 0 : dist / _radius;
        public override double Area => Math.PI * _radius * _radius;
        /// <summary>
        /// The box is always a square in the X–Y directions at the centre's Z, whatever the Normal.
        /// For a tilted circle, AutoCAD's extents follow the circle's real orientation in 3D.
        /// </summary>
        public override Extents3d GeometricExtents =>
            new Extents3d(new Point3d(_center.X - _radius, _center.Y - _radius, _center.Z), new Point3d(_center.X + _radius, _center.Y + _radius, _center.Z));
        public override void TransformBy(Matrix3d m)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            _radius *= m.GetScale(); _center = m.Apply(_center); Normal = m.Apply(Normal).GetNormal();
        }
        public override DBObjectCollection GetOffsetCurves(double d)
        {
            var c = new DBObjectCollection(); if (_radius + d > 0) { var o = new Circle(_center, Normal, _radius + d); o.SetPropertiesFrom(this); c.Add(o); }
            return c;
        }
        public override Curve3d GetGeCurve() => new CircularArc3d(_center, Normal, _radius);
        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); f.Set("center", _center); f.Set("radius", _radius); }
        protected internal override void LoadFields(DwgFields f) { base.LoadFields(f); _center = f.Pt("center"); _radius = f.Dbl("radius"); }
    }

    public partial class Arc : Curve
    {
        private Point3d _center; private double _radius, _start, _end;
        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle) : this(center, Vector3d.ZAxis, radius, startAngle, endAngle) { }
        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
        { _center = center; Normal = normal; _radius = radius; _start = Norm(startAngle); _end = Norm(endAngle); }
        private static double Norm(double a) { a %= 2 * Math.PI; return a < 0 ? a + 2 * Math.PI : a; }
        public Point3d Center { get => _center; set { Db?.TransactionManager.NoteOpenForWrite(this); _center = value; } }
        public double Radius { get => _radius; set { Db?.TransactionManager.NoteOpenForWrite(this); _radius = value; } }
        public double StartAngle { get => _start; set { Db?.TransactionManager.NoteOpenForWrite(this); _start = Norm(value); } }
        public double EndAngle { get => _end; set { Db?.TransactionManager.NoteOpenForWrite(this); _end = Norm(value); } }
        public double TotalAngle { get { var t = _end - _start; return t <= 0 ? t + 2 * Math.PI : t; } }
        public double Length => _radius * TotalAngle;
        public override bool Closed { get => false; set { } }
        public override double StartParam => _start;
        public override double EndParam => _start + TotalAngle;
        public override Point3d GetPointAtParameter(double a)
        {
            var cs = new Plane(_center, Normal).GetCoordinateSystem();
            return _center + cs.Xaxis * (_radius * Math.Cos(a)) + cs.Yaxis * (_radius * Math.Sin(a));
        }
        public override double GetDistanceAtParameter(double value) => (value - StartParam) * _radius;
        public override double GetParameterAtDistance(double dist) => StartParam + (_radius == 0 ? 0 : dist / _radius);
        /// <summary>Area between the arc and its chord.</summary>
        public override double Area { get { var t = TotalAngle; return _radius * _radius * (t - Math.Sin(t)) / 2; } }
        public override void TransformBy(Matrix3d m)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            var s = m.Apply(StartPoint); var e = m.Apply(EndPoint); var mid = m.Apply(GetPointAtParameter(StartParam + TotalAngle / 2));
            _center = m.Apply(_center); _radius *= m.GetScale(); Normal = m.Apply(Normal).GetNormal();
            if (m.Determinant() < 0) { Normal = -Normal; }
            var cs = new Plane(_center, Normal).GetCoordinateSystem();
            double Ang(Point3d p) { var v = p - _center; return Norm(Math.Atan2(v.DotProduct(cs.Yaxis), v.DotProduct(cs.Xaxis))); }
            _start = Ang(s); _end = Ang(e);
            if (m.Determinant() < 0) { var t = _start; _start = Ang(e); _end = Ang(s); }
        }
        public override void ReverseCurve() { }
        public override Curve3d GetGeCurve() => new CircularArc3d(_center, Normal, new Plane(_center, Normal).GetCoordinateSystem().Xaxis, _radius, _start, _start + TotalAngle);
        public override DBObjectCollection GetOffsetCurves(double d)
        {
            var c = new DBObjectCollection(); if (_radius + d > 0) { var o = new Arc(_center, Normal, _radius + d, _start, _end); o.SetPropertiesFrom(this); c.Add(o); }
            return c;
        }
        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); f.Set("center", _center); f.Set("radius", _radius); f.Set("start", _start); f.Set("end", _end); }
        protected internal override void LoadFields(DwgFields f) { base.LoadFields(f); _center = f.Pt("center"); _radius = f.Dbl("radius"); _start = f.Dbl("start"); _end = f.Dbl("end"); }
    }

    public enum SegmentType { Line = 0, Arc = 1, Coincident = 2, Point = 3, Empty = 4 }
    public enum Poly2dType { SimplePoly = 0, FitCurvePoly = 1, QuadSplinePoly = 2, CubicSplinePoly = 3 }

    /// <summary>Lightweight polyline: 2D vertices with bulges at an elevation.</summary>
    public partial class Polyline : Curve
    {
        internal partial struct Vtx { public Point2d P; public double Bulge, StartWidth, EndWidth; }
        private readonly List<Vtx> _v = new List<Vtx>();
        private bool _closed;
        public Polyline() { }
        public Polyline(int vertices) { }

        public int NumberOfVertices => _v.Count;
        public override bool Closed { get => _closed; set { Db?.TransactionManager.NoteOpenForWrite(this); _closed = value; } }
        public double Elevation { get; set; }
        public double ConstantWidth { get; set; }
        public bool Plinegen { get; set; }
        public bool HasBulges => _v.Any(v => v.Bulge != 0);
        public bool IsOnlyLines => !HasBulges;
        public bool HasWidth => ConstantWidth != 0 || _v.Any(v => v.StartWidth != 0 || v.EndWidth != 0);

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            _v.Insert(index, new Vtx { P = pt, Bulge = bulge, StartWidth = startWidth, EndWidth = endWidth });
        }
        public void RemoveVertexAt(int index) { Db?.TransactionManager.NoteOpenForWrite(this); _v.RemoveAt(index); }
        public Point2d GetPoint2dAt(int index) => _v[index].P;
        public Point3d GetPoint3dAt(int index) => To3d(_v[index].P);
        public double GetBulgeAt(int index) => _v[index].Bulge;
        public void SetBulgeAt(int index, double bulge) { var v = _v[index]; v.Bulge = bulge; _v[index] = v; }
        public void SetPointAt(int index, Point2d pt) { Db?.TransactionManager.NoteOpenForWrite(this); var v = _v[index]; v.P = pt; _v[index] = v; }
        public double GetStartWidthAt(int index) => _v[index].StartWidth;
        public double GetEndWidthAt(int index) => _v[index].EndWidth;
        public void SetStartWidthAt(int index, double w) { var v = _v[index]; v.StartWidth = w; _v[index] = v; }
        public void SetEndWidthAt(int index, double w) { var v = _v[index]; v.EndWidth = w; _v[index] = v; }
        /// <summary>
        /// The reuse argument is ignored in this stub: the first vertices entries are always kept
        /// and the rest removed. AutoCAD removes every vertex when reuse is false.
        /// </summary>
        public void Reset(bool reuse, int vertices) { _v.RemoveRange(Math.Min(vertices, _v.Count), _v.Count - Math.Min(vertices, _v.Count)); }
        /// <summary>
        /// The body is empty in this stub, so no vertices or properties are taken from the entity
        /// and transferId has no effect. AutoCAD converts a 2D polyline into this lightweight
        /// polyline.
        /// </summary>
        public void ConvertFrom(Entity entity, bool transferId) { }

        private Point3d To3d(Point2d p) => new Point3d(p.X, p.Y, Elevation);
        private int SegCount => _v.Count < 2 ? 0 : (_closed ? _v.Count : _v.Count - 1);
        public SegmentType GetSegmentType(int index)
        {
            if (index >= SegCount) return SegmentType.Empty;
            var a = _v[index].P; var b = _v[(index + 1) % _v.Count].P;
            if (a.IsEqualTo(b)) return SegmentType.Coincident;
            return _v[index].Bulge == 0 ? SegmentType.Line : SegmentType.Arc;
        }
        public LineSegment3d GetLineSegmentAt(int index) => new LineSegment3d(To3d(_v[index].P), To3d(_v[(index + 1) % _v.Count].P));
        public LineSegment2d GetLineSegment2dAt(int index) => new LineSegment2d(_v[index].P, _v[(index + 1) % _v.Count].P);
        public CircularArc3d GetArcSegmentAt(int index)
        {
            Arc2(index, out var c, out var r, out var a0, out var sweep);
            return new CircularArc3d(To3d(c), sweep >= 0 ? Vector3d.ZAxis : -Vector3d.ZAxis, Vector3d.XAxis, r,
                sweep >= 0 ? a0 : -a0, sweep >= 0 ? a0 + sweep : -a0 - sweep);
        }

        /// <summary>Centre, radius, start angle and signed sweep of a bulged segment.</summary>
        private void Arc2(int i, out Point2d center, out double radius, out double a0, out double sweep)
        {
            var a = _v[i].P; var b = _v[(i + 1) % _v.Count].P; var bulge = _v[i].Bulge;
            sweep = 4 * Math.Atan(bulge);
            var chord = a.GetDistanceTo(b);
            radius = chord / (2 * Math.Abs(Math.Sin(sweep / 2)));
            var mid = new Point2d((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            var dir = (b - a).GetNormal(); var left = new Vector2d(-dir.Y, dir.X);
            // the centre lies left of the chord for a counter-clockwise bulge under a half circle
            center = mid + left * (Math.Sign(bulge) * radius * Math.Cos(Math.Abs(sweep) / 2));
            a0 = Math.Atan2(a.Y - center.Y, a.X - center.X);
        }

        private double SegLength(int i)
        {
            var a = _v[i].P; var b = _v[(i + 1) % _v.Count].P;
            if (_v[i].Bulge == 0) return a.GetDistanceTo(b);
            Arc2(i, out _, out var r, out _, out var sweep);
            return r * Math.Abs(sweep);
        }
        private Point2d SegPoint(int i, double t)
        {
            var a = _v[i].P; var b = _v[(i + 1) % _v.Count].P;
            if (_v[i].Bulge == 0) return a + (b - a) * t;
            Arc2(i, out var c, out var r, out var a0, out var sweep);
            var ang = a0 + sweep * t;
            return new Point2d(c.X + r * Math.Cos(ang), c.Y + r * Math.Sin(ang));
        }

        public double Length { get { double s = 0; for (int i = 0; i < SegCount; i++) s += SegLength(i); return s; } }
        public override double StartParam => 0;
        public override double EndParam => SegCount;
        public override Point3d StartPoint { get => _v.Count == 0 ? Point3d.Origin : To3d(_v[0].P); set => SetPointAt(0, new Point2d(value.X, value.Y)); }
        public override Point3d EndPoint
        {
            get => _v.Count == 0 ? Point3d.Origin : _closed ? To3d(_v[0].P) : To3d(_v[_v.Count - 1].P);
            set => SetPointAt(_v.Count - 1, new Point2d(value.X, value.Y));
        }
        public override Point3d GetPointAtParameter(double value)
        {
            if (SegCount == 0) return _v.Count == 0 ? Point3d.Origin : To3d(_v[0].P);
            value = Math.Max(0, Math.Min(SegCount, value));
            int i = Math.Min(SegCount - 1, (int)Math.Floor(value));
            return To3d(SegPoint(i, value - i));
        }
        public override double GetDistanceAtParameter(double value)
        {
            value = Math.Max(0, Math.Min(SegCount, value));
            double d = 0; int i = 0;
            for (; i < Math.Floor(value) && i < SegCount; i++) d += SegLength(i);
            if (i < SegCount) d += SegLength(i) * (value - i);
            return d;
        }
        public override double GetParameterAtDistance(double dist)
        {
            double d = 0;
            for (int i = 0; i < SegCount; i++)
            {
                var l = SegLength(i);
                if (d + l >= dist) return i + (l == 0 ? 0 : (dist - d) / l);
                d += l;
            }
            return SegCount;
        }
        internal override double ClosestParameter(Point3d p)
        {
            double best = 0, bestD = double.MaxValue;
            for (int i = 0; i < SegCount; i++)
            {
                double t;
                if (_v[i].Bulge == 0)
                {
                    var a = _v[i].P; var b = _v[(i + 1) % _v.Count].P; var ab = b - a; var l2 = ab.DotProduct(ab);
                    t = l2 == 0 ? 0 : Math.Max(0, Math.Min(1, (new Point2d(p.X, p.Y) - a).DotProduct(ab) / l2));
                }
                else
                {
                    t = 0; double bd = double.MaxValue;
                    for (int k = 0; k <= 256; k++) { var q = SegPoint(i, k / 256.0); var dd = q.GetDistanceTo(new Point2d(p.X, p.Y)); if (dd < bd) { bd = dd; t = k / 256.0; } }
                }
                var dist = To3d(SegPoint(i, t)).DistanceTo(p);
                if (dist < bestD) { bestD = dist; best = i + t; }
            }
            return best;
        }
        internal override IEnumerable<Point3d> Sample(int perSpan = 64)
        {
            if (_v.Count == 0) yield break;
            yield return To3d(_v[0].P);
            for (int i = 0; i < SegCount; i++)
            {
                int n = _v[i].Bulge == 0 ? 1 : perSpan;
                for (int k = 1; k <= n; k++) yield return To3d(SegPoint(i, (double)k / n));
            }
        }
        /// <summary>Exact area: the vertex polygon plus or minus each bulge's circular segment.</summary>
        public override double Area
        {
            get
            {
                if (_v.Count < 2) return 0;
                double poly = 0;
                for (int i = 0; i < _v.Count; i++)
                {
                    var a = _v[i].P; var b = _v[(i + 1) % _v.Count].P;
                    poly += a.X * b.Y - b.X * a.Y;
                }
                poly /= 2;
                double arcs = 0;
                for (int i = 0; i < SegCount; i++)
                {
                    if (_v[i].Bulge == 0) continue;
                    Arc2(i, out _, out var r, out _, out var sweep);
                    var seg = r * r * (Math.Abs(sweep) - Math.Sin(Math.Abs(sweep))) / 2;
                    arcs += Math.Sign(sweep) * seg;
                }
                return Math.Abs(poly + arcs);
            }
        }
        public override Extents3d GeometricExtents => ExtentsOf(Sample(32));
        /// <summary>
        /// Only ConstantWidth is scaled; per-vertex start and end widths and the Normal keep their
        /// old values. AutoCAD transforms these as well.
        /// </summary>
        public override void TransformBy(Matrix3d m)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            bool mirror = m.Determinant() < 0;
            for (int i = 0; i < _v.Count; i++)
            {
                var p = m.Apply(To3d(_v[i].P));
                var v = _v[i]; v.P = new Point2d(p.X, p.Y); if (mirror) v.Bulge = -v.Bulge; _v[i] = v;
                if (i == 0) Elevation = p.Z;
            }
            ConstantWidth *= m.GetScale();
        }
        public override void ReverseCurve()
        {
            var rev = new List<Vtx>();
            int n = _v.Count;
            for (int i = n - 1; i >= 0; i--)
            {
                var v = _v[i];
                var prevIdx = _closed ? (i - 1 + n) % n : i - 1;
                v.Bulge = prevIdx >= 0 ? -_v[prevIdx].Bulge : 0;
                rev.Add(v);
            }
            _v.Clear(); _v.AddRange(rev);
        }
        public override void Explode(DBObjectCollection set)
        {
            for (int i = 0; i < SegCount; i++)
            {
                Curve c;
                if (_v[i].Bulge == 0) c = new Line(To3d(_v[i].P), To3d(_v[(i + 1) % _v.Count].P));
                else
                {
                    Arc2(i, out var ctr, out var r, out var a0, out var sweep);
                    c = sweep > 0 ? new Arc(To3d(ctr), r, a0, a0 + sweep) : new Arc(To3d(ctr), r, a0 + sweep, a0);
                }
                c.SetPropertiesFrom(this);
                set.Add(c);
            }
        }
        /// <summary>
        /// Every vertex of the result gets bulge 0 and no widths, so arc segments come back as
        /// straight edges. AutoCAD offsets bulged segments into arcs and can return several curves
        /// for one polyline.
        /// </summary>
        public override DBObjectCollection GetOffsetCurves(double d)
        {
            // straight-segment offset: each edge moved, neighbouring edges joined at their crossing
            var c = new DBObjectCollection();
            var pts = _v.Select(v => v.P).ToList();
            if (pts.Count < 2) return c;
            double sign = PlanarArea(pts.Select(p => new Point3d(p.X, p.Y, 0)).ToList(), Vector3d.ZAxis) >= 0 ? 1 : -1;
            int segs = SegCount;
            var lines = new List<(Point2d a, Point2d b)>();
            for (int i = 0; i < segs; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % pts.Count]; var dir = (b - a).GetNormal();
                var off = new Vector2d(dir.Y, -dir.X) * d * sign;
                lines.Add((a + off, b + off));
            }
            var res = new Polyline();
            int count = _closed ? segs : segs + 1;
            for (int i = 0; i < count; i++)
            {
                Point2d p;
                if (!_closed && i == 0) p = lines[0].a;
                else if (!_closed && i == segs) p = lines[segs - 1].b;
                else p = Cross(lines[(i - 1 + segs) % segs], lines[i % segs]);
                res.AddVertexAt(res.NumberOfVertices, p, 0, 0, 0);
            }
            res.Closed = _closed; res.Elevation = Elevation; res.SetPropertiesFrom(this);
            c.Add(res);
            return c;
        }
        private static Point2d Cross((Point2d a, Point2d b) l1, (Point2d a, Point2d b) l2)
        {
            var d1 = l1.b - l1.a; var d2 = l2.b - l2.a; var den = d1.X * d2.Y - d1.Y * d2.X;
            if (Math.Abs(den) < 1e-12) return l1.b;
            var t = ((l2.a.X - l1.a.X) * d2.Y - (l2.a.Y - l1.a.Y) * d2.X) / den;
            return l1.a + d1 * t;
        }

        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            f.Set("vertices", DwgFields.JoinList(_v.Select(v => DwgFields.D(v.P.X) + "," + DwgFields.D(v.P.Y)
                + (v.Bulge != 0 || v.StartWidth != 0 || v.EndWidth != 0 ? "," + DwgFields.D(v.Bulge) : "")
                + (v.StartWidth != 0 || v.EndWidth != 0 ? "," + DwgFields.D(v.StartWidth) + "," + DwgFields.D(v.EndWidth) : ""))));
            if (_closed) f.Set("closed", true);
            if (Elevation != 0) f.Set("elevation", Elevation);
            if (ConstantWidth != 0) f.Set("width", ConstantWidth);
        }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            _v.Clear();
            var text = f.Get("vertices");
            if (!string.IsNullOrEmpty(text))
                foreach (var item in DwgFields.SplitList(text))
                {
                    var c = item.Split(',').Select(s => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                    _v.Add(new Vtx { P = new Point2d(c[0], c[1]), Bulge = c.Length > 2 ? c[2] : 0, StartWidth = c.Length > 3 ? c[3] : 0, EndWidth = c.Length > 4 ? c[4] : 0 });
                }
            _closed = f.Bool("closed");
            Elevation = f.Dbl("elevation");
            ConstantWidth = f.Dbl("width");
        }
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    public partial class LineSegment2d
    {
        public LineSegment2d(Point2d a, Point2d b) { StartPoint = a; EndPoint = b; }
        public Point2d StartPoint { get; }
        public Point2d EndPoint { get; }
        public double Length => StartPoint.GetDistanceTo(EndPoint);
        public Point2d MidPoint => new Point2d((StartPoint.X + EndPoint.X) / 2, (StartPoint.Y + EndPoint.Y) / 2);
    }
}
