// Stand-in for the CAD host's 3D polyline (Autodesk.AutoCAD.DatabaseServices.Polyline3d): straight
// segments through 3D vertices, open or closed; the parameter counts the vertices.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum Poly3dType { SimplePoly = 0, QuadSplinePoly = 1, CubicSplinePoly = 2 }

    public partial class Polyline3d : Curve
    {
        private readonly List<Point3d> _pts = new List<Point3d>();
        private bool _closed;

        public Polyline3d() { }
        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
        {
            PolyType = type;
            foreach (Point3d p in vertices) _pts.Add(p);
            _closed = closed;
        }

        public Poly3dType PolyType { get; set; }
        internal IReadOnlyList<Point3d> Vertices => _pts;
        public override bool Closed { get => _closed; set { Db?.TransactionManager.NoteOpenForWrite(this); _closed = value; } }
        public override bool IsPlanar
        {
            get
            {
                if (_pts.Count < 4) return true;
                var n = SolidGeometry.Newell(_pts);
                if (n.Length == 0) return true;
                n = n.GetNormal();
                return _pts.All(p => Math.Abs((p - _pts[0]).DotProduct(n)) <= 1e-9 * Math.Max(1, (p - _pts[0]).Length));
            }
        }

        private int SegCount => _pts.Count < 2 ? 0 : _closed ? _pts.Count : _pts.Count - 1;
        public override double StartParam => 0;
        public override double EndParam => SegCount;
        public override Point3d GetPointAtParameter(double value)
        {
            if (_pts.Count == 0) return Point3d.Origin;
            if (SegCount == 0) return _pts[0];
            // An out-of-range parameter is clamped to the nearest end here, unlike AutoCAD, which
            // throws eInvalidInput for a parameter outside the curve.
            var t = Math.Max(0, Math.Min(SegCount, value));
            int i = Math.Min(SegCount - 1, (int)Math.Floor(t));
            var a = _pts[i]; var b = _pts[(i + 1) % _pts.Count];
            return a + (b - a) * (t - i);
        }
        public override double GetDistanceAtParameter(double value)
        {
            double d = 0; var t = Math.Max(0, Math.Min(SegCount, value));
            for (int i = 0; i < SegCount && i < t; i++)
            {
                var a = _pts[i]; var b = _pts[(i + 1) % _pts.Count];
                d += (b - a).Length * Math.Min(1, t - i);
            }
            return d;
        }
        public override double GetParameterAtDistance(double dist)
        {
            double d = 0;
            for (int i = 0; i < SegCount; i++)
            {
                var l = (_pts[(i + 1) % _pts.Count] - _pts[i]).Length;
                if (d + l >= dist) return i + (l == 0 ? 0 : (dist - d) / l);
                d += l;
            }
            // A distance past the curve's length gives EndParam here, and a negative distance
            // gives a negative parameter; AutoCAD throws eInvalidInput for a distance outside the
            // curve.
            return SegCount;
        }
        internal override IEnumerable<Point3d> Sample(int perSpan = 64)
        {
            foreach (var p in _pts) yield return p;
            if (_closed && _pts.Count > 0) yield return _pts[0];
        }
        public double Length => GetDistanceAtParameter(SegCount);
        public override double Area => _pts.Count < 3 ? 0 : SolidGeometry.Newell(_pts).Length / 2;
        public override Extents3d GeometricExtents => ExtentsOf(_pts);
        public override void TransformBy(Matrix3d m)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            for (int i = 0; i < _pts.Count; i++) _pts[i] = m.Apply(_pts[i]);
            NotifyModified();
        }
        public override void ReverseCurve() { Db?.TransactionManager.NoteOpenForWrite(this); _pts.Reverse(); }

        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            f.Set("vertices", _pts);
            if (_closed) f.Set("closed", true);
            if (PolyType != Poly3dType.SimplePoly) f.Set("polytype", (int)PolyType);
        }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            _pts.Clear(); _pts.AddRange(f.Pts("vertices"));
            _closed = f.Bool("closed");
            PolyType = (Poly3dType)f.Int("polytype");
        }
    }
}
