// Stand-in for the CAD host's spline (Autodesk.AutoCAD.DatabaseServices.Spline) made from fit
// points: the curve runs through the fit points, piecewise straight between them (the stand-in has
// no NURBS kernel), so lengths, extents and enclosed area follow the fit polygon.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Spline : Curve
    {
        private readonly List<Point3d> _fit = new List<Point3d>();
        private bool _closed;

        public Spline() { }
        public Spline(Point3dCollection fitPoints, bool periodic, KnotParameterizationEnum knotParam, int degree, double fitTolerance)
        {
            foreach (Point3d p in fitPoints) _fit.Add(p);
            _closed = periodic;
            Degree = degree;
            FitTolerance = fitTolerance;
        }

        public int Degree { get; private set; } = 3;
        public double FitTolerance { get; private set; }
        public int NumFitPoints => _fit.Count;
        public Point3d GetFitPointAt(int index) => _fit[index];
        public override bool Closed { get => _closed || (_fit.Count > 2 && _fit[0].IsEqualTo(_fit[_fit.Count - 1])); set { } }

        private int SegCount => _fit.Count < 2 ? 0 : (_closed ? _fit.Count : _fit.Count - 1);
        public override double StartParam => 0;
        public override double EndParam => SegCount;
        public override Point3d GetPointAtParameter(double value)
        {
            if (_fit.Count == 0) return Point3d.Origin;
            if (SegCount == 0) return _fit[0];
            value = Math.Max(0, Math.Min(SegCount, value));
            int i = Math.Min(SegCount - 1, (int)Math.Floor(value));
            var a = _fit[i]; var b = _fit[(i + 1) % _fit.Count];
            return a + (b - a) * (value - i);
        }
        internal override IEnumerable<Point3d> Sample(int perSpan = 64)
        {
            foreach (var p in _fit) yield return p;
            if (_closed && _fit.Count > 0) yield return _fit[0];
        }
        public override void TransformBy(Matrix3d m)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            for (int i = 0; i < _fit.Count; i++) _fit[i] = m.Apply(_fit[i]);
        }

        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            f.Set("fitpoints", _fit);
            if (_closed) f.Set("periodic", true);
            f.Set("degree", Degree);
            if (FitTolerance != 0) f.Set("fittolerance", FitTolerance);
        }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            _fit.Clear();
            _fit.AddRange(f.Pts("fitpoints"));
            _closed = f.Bool("periodic");
            Degree = f.Int("degree", 3);
            FitTolerance = f.Dbl("fittolerance");
        }
    }
}
