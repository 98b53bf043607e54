// Stand-in for the CAD host's old-style 2D polyline (Autodesk.AutoCAD.DatabaseServices.Polyline2d):
// straight segments through its vertices at the polyline's elevation. Enumerating the polyline
// gives ids of vertex objects (Vertex2d) that show the vertex positions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Polyline2d : Curve, IEnumerable<ObjectId>, IEnumerable
    {
        private readonly List<Point2d> _pts = new List<Point2d>();
        private bool _closed;

        public Polyline2d() { }

        public double Elevation { get; set; }
        public override bool Closed { get => _closed; set { Db?.TransactionManager.NoteOpenForWrite(this); _closed = value; } }

        public ObjectId AppendVertex(Vertex2d vertex)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            _pts.Add(new Point2d(vertex.Position.X, vertex.Position.Y));
            return ObjectId.Null;
        }

        private Point3d At(int i) => new Point3d(_pts[i].X, _pts[i].Y, Elevation);
        private int SegCount => _pts.Count < 2 ? 0 : (_closed ? _pts.Count : _pts.Count - 1);

        public double Length { get { double s = 0; for (int i = 0; i < SegCount; i++) s += At(i).DistanceTo(At((i + 1) % _pts.Count)); return s; } }
        public override double StartParam => 0;
        public override double EndParam => SegCount;
        public override Point3d GetPointAtParameter(double value)
        {
            if (_pts.Count == 0) return Point3d.Origin;
            if (SegCount == 0) return At(0);
            value = Math.Max(0, Math.Min(SegCount, value));
            int i = Math.Min(SegCount - 1, (int)Math.Floor(value));
            var a = At(i); var b = At((i + 1) % _pts.Count);
            return a + (b - a) * (value - i);
        }
        internal override IEnumerable<Point3d> Sample(int perSpan = 64)
        {
            for (int i = 0; i < _pts.Count; i++) yield return At(i);
            if (_closed && _pts.Count > 0) yield return At(0);
        }

        /// <summary>Ids of vertex objects showing the vertices (owned by this polyline, not stored on their own).</summary>
        public IEnumerator<ObjectId> GetEnumerator() =>
            Enumerable.Range(0, _pts.Count).Select(i => new Vertex2d(At(i), 0, 0, 0, 0) { Db = Db, Owner = ObjectId }.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            f.Set("vertices", _pts.Select(p => new Point3d(p.X, p.Y, 0)));
            if (_closed) f.Set("closed", true);
            if (Elevation != 0) f.Set("elevation", Elevation);
        }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            _pts.Clear(); _pts.AddRange(f.Pts("vertices").Select(p => new Point2d(p.X, p.Y)));
            _closed = f.Bool("closed");
            Elevation = f.Dbl("elevation");
        }
    }

    public partial class Vertex2d : Entity
    {
        public Vertex2d() { }
        public Vertex2d(Point3d position, double bulge, double startWidth, double endWidth, double tangent) { Position = position; Bulge = bulge; }
        public Point3d Position { get; set; }
        public double Bulge { get; set; }
        public override Extents3d GeometricExtents => new Extents3d(Position, Position);
    }
}
