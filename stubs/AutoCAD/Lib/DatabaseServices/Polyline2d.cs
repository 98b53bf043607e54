// Stand-in for the CAD host's old-style 2D polyline (Autodesk.AutoCAD.DatabaseServices.Polyline2d):
// straight segments through its vertices at one elevation (bulges are kept, not drawn as arcs);
// enumerating it gives the ids of its Vertex2d sub-entities.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Polyline2d : Curve, IEnumerable
    {
        private readonly List<Point3d> _pts = new List<Point3d>();
        private readonly List<Vertex2d> _vertexObjects = new List<Vertex2d>();
        private bool _closed;

        public Polyline2d() { }
        /// <summary>
        /// The startWidth, endWidth and bulges arguments are ignored by this stub, so every vertex
        /// gets no width and no bulge, unlike AutoCAD, which gives the new vertices those widths
        /// and bulges.
        /// </summary>
        public Polyline2d(Poly2dType type, Point3dCollection vertices, double elevation, bool closed,
            double startWidth, double endWidth, DoubleCollection bulges)
        {
            PolyType = type;
            foreach (Point3d p in vertices) _pts.Add(new Point3d(p.X, p.Y, elevation));
            Elevation = elevation;
            _closed = closed;
        }

        public Poly2dType PolyType { get; set; }
        public double Elevation { get; set; }
        public override bool Closed { get => _closed; set { Db?.TransactionManager.NoteOpenForWrite(this); _closed = value; } }

        private int SegCount => _pts.Count < 2 ? 0 : _closed ? _pts.Count : _pts.Count - 1;
        public override double StartParam => 0;
        public override double EndParam => SegCount;
        public override Point3d GetPointAtParameter(double value)
        {
            if (_pts.Count == 0) return Point3d.Origin;
            if (SegCount == 0) return _pts[0];
            // A parameter outside StartParam to EndParam is clamped to the nearest end here,
            // whereas AutoCAD throws eInvalidInput for it.
            var t = System.Math.Max(0, System.Math.Min(SegCount, value));
            int i = System.Math.Min(SegCount - 1, (int)System.Math.Floor(t));
            var a = _pts[i]; var b = _pts[(i + 1) % _pts.Count];
            return a + (b - a) * (t - i);
        }
        internal override IEnumerable<Point3d> Sample(int perSpan = 64)
        {
            foreach (var p in _pts) yield return p;
            if (_closed && _pts.Count > 0) yield return _pts[0];
        }
        public override Extents3d GeometricExtents => ExtentsOf(_pts);
        public override void TransformBy(Matrix3d m)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            for (int i = 0; i < _pts.Count; i++) _pts[i] = m.Apply(_pts[i]);
        }

        public IEnumerator GetEnumerator()
        {
            while (_vertexObjects.Count < _pts.Count)
            {
                var index = _vertexObjects.Count;
                _vertexObjects.Add(new Vertex2d
                {
                    Db = Db, Owner = ObjectId,
                    ReadPoint = () => _pts[index],
                    WritePoint = p => { Db?.TransactionManager.NoteOpenForWrite(this); _pts[index] = p; },
                });
            }
            return _vertexObjects.Take(_pts.Count).Select(v => v.ObjectId).ToList().GetEnumerator();
        }

        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            f.Set("vertices", _pts);
            if (_closed) f.Set("closed", true);
            if (Elevation != 0) f.Set("elevation", Elevation);
        }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            Elevation = f.Dbl("elevation");
            _pts.Clear(); _pts.AddRange(f.Pts("vertices").Select(p => new Point3d(p.X, p.Y, Elevation)));
            _closed = f.Bool("closed");
        }
    }
}
