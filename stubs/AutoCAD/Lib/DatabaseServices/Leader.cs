// Stand-in for the CAD host's leader (Autodesk.AutoCAD.DatabaseServices.Leader): a polyline of
// vertices ending at its annotation; the parameter runs one unit per segment.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Leader : Curve
    {
        private readonly List<Point3d> _v = new List<Point3d>();
        public Leader() { }
        public int NumVertices => _v.Count;
        public Point3d VertexAt(int index) => _v[index];
        public void AppendVertex(Point3d point) { Db?.TransactionManager.NoteOpenForWrite(this); _v.Add(point); }
        public void SetVertexAt(int index, Point3d point) { Db?.TransactionManager.NoteOpenForWrite(this); _v[index] = point; }
        public bool HasArrowHead { get; set; } = true;
        /// <summary>
        /// The stub only stores the id. In AutoCAD, setting it also ties the leader to that
        /// annotation object, so the leader's end follows the object.
        /// </summary>
        public ObjectId Annotation { get; set; }
        public override double StartParam => 0;
        public override double EndParam => System.Math.Max(0, _v.Count - 1);
        public override bool Closed { get => false; set { } }
        public override Point3d GetPointAtParameter(double value)
        {
            if (_v.Count == 0) return Point3d.Origin;
            if (_v.Count == 1) return _v[0];
            int i = (int)System.Math.Min(System.Math.Max(0, System.Math.Floor(value)), _v.Count - 2);
            return _v[i] + (_v[i + 1] - _v[i]) * (value - i);
        }
        internal override IEnumerable<Point3d> Sample(int perSpan = 64) => _v;
        public override double GetDistanceAtParameter(double value)
        {
            double d = 0;
            for (int i = 0; i + 1 < _v.Count && i < value; i++) d += _v[i].DistanceTo(_v[i + 1]) * System.Math.Min(1, value - i);
            return d;
        }
        public override void TransformBy(Matrix3d m) { Db?.TransactionManager.NoteOpenForWrite(this); for (int i = 0; i < _v.Count; i++) _v[i] = m.Apply(_v[i]); }
        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); f.Set("vertices", _v); }
        protected internal override void LoadFields(DwgFields f) { base.LoadFields(f); _v.Clear(); _v.AddRange(f.Pts("vertices")); }
    }
}
