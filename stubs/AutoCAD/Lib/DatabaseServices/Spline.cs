// Stand-in for the CAD host's spline (Autodesk.AutoCAD.DatabaseServices.Spline): a clamped uniform
// B-spline of its control points (degree 3 by default); the parameter runs from 0 to 1.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Spline : Curve
    {
        private readonly List<Point3d> _ctrl = new List<Point3d>();
        private int _degree = 3;

        public Spline() { }
        /// <summary>
        /// The rational, closed and periodic flags, the knots, the weights and the tolerances are
        /// all ignored: the stub always evaluates on a clamped uniform knot vector, unlike AutoCAD,
        /// which uses the given knots and weights.
        /// </summary>
        public Spline(int degree, bool rational, bool closed, bool periodic, Point3dCollection controlPoints, DoubleCollection knots, DoubleCollection weights, double controlPointTolerance, double knotTolerance)
        {
            _degree = degree; foreach (Point3d p in controlPoints) _ctrl.Add(p);
        }

        public int Degree => _degree;
        public int NumControlPoints => _ctrl.Count;
        public Point3d GetControlPointAt(int index) => _ctrl[index];
        /// <summary>
        /// The parameter range is fixed at 0 to 1 in this stub, whereas AutoCAD's spline parameters
        /// follow its knot values.
        /// </summary>
        public override double StartParam => 0;
        public override double EndParam => 1;
        public override bool Closed { get => _ctrl.Count > 2 && _ctrl[0].DistanceTo(_ctrl[_ctrl.Count - 1]) < 1e-10 * Math.Max(1, _ctrl[0].GetAsVector().Length); set { } }

        /// <summary>De Boor evaluation on the clamped uniform knot vector.</summary>
        public override Point3d GetPointAtParameter(double value)
        {
            int n = _ctrl.Count;
            if (n == 0) return Point3d.Origin;
            int p = Math.Min(_degree, n - 1);
            if (p < 1) return _ctrl[0];
            int spans = n - p;
            var knots = new double[n + p + 1];
            for (int i = 0; i < knots.Length; i++) knots[i] = i <= p ? 0 : i >= n ? 1 : (double)(i - p) / spans;
            var t = Math.Max(0, Math.Min(1, value));
            int k = t >= 1 ? n - 1 : Math.Min(n - 1, p + (int)Math.Floor(t * spans));
            var d = new Point3d[p + 1];
            for (int j = 0; j <= p; j++) d[j] = _ctrl[j + k - p];
            for (int r = 1; r <= p; r++)
                for (int j = p; j >= r; j--)
                {
                    var den = knots[j + 1 + k - r] - knots[j + k - p];
                    var a = den == 0 ? 0 : (t - knots[j + k - p]) / den;
                    d[j] = d[j - 1] + (d[j] - d[j - 1]) * a;
                }
            return d[p];
        }

        public override void TransformBy(Matrix3d m)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            for (int i = 0; i < _ctrl.Count; i++) _ctrl[i] = m.Apply(_ctrl[i]);
            NotifyModified();
        }
        protected internal override void SaveFields(StandIn.DwgFields f) { base.SaveFields(f); f.Set("control", _ctrl); f.Set("degree", _degree); }
        protected internal override void LoadFields(StandIn.DwgFields f) { base.LoadFields(f); _ctrl.Clear(); _ctrl.AddRange(f.Pts("control")); _degree = f.Int("degree", 3); }
    }
}
