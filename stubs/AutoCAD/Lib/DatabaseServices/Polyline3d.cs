// Stand-in for the CAD host's 3D polyline (Autodesk.AutoCAD.DatabaseServices.Polyline3d): straight
// segments through vertex objects that the polyline owns. Vertices appended before the polyline is
// in a database join the database with it; enumerating the polyline gives the vertex ids.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum Poly3dType { SimplePoly = 0, QuadSplinePoly = 1, CubicSplinePoly = 2 }

    public partial class Polyline3d : Curve, IEnumerable<ObjectId>, IEnumerable
    {
        internal readonly List<PolylineVertex3d> Vertices = new List<PolylineVertex3d>();
        private bool _closed;

        public Polyline3d() { }
        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
        {
            PolyType = type;
            foreach (Point3d p in vertices) Vertices.Add(new PolylineVertex3d(p) { Parent = this });
            _closed = closed;
        }

        public Poly3dType PolyType { get; set; }
        public override bool Closed { get => _closed; set { Db?.TransactionManager.NoteOpenForWrite(this); _closed = value; } }

        public ObjectId AppendVertex(PolylineVertex3d vertex)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            vertex.Parent = this;
            Vertices.Add(vertex);
            if (Db != null && vertex.Db == null) Db.AddObject(vertex, ObjectId);
            return vertex.ObjectId;
        }

        private List<Point3d> Points => Vertices.Where(v => !v.IsErased).Select(v => v.Position).ToList();
        private int SegCount { get { int n = Points.Count; return n < 2 ? 0 : (_closed ? n : n - 1); } }

        public double Length { get { var p = Points; double s = 0; for (int i = 0; i < SegCount; i++) s += p[i].DistanceTo(p[(i + 1) % p.Count]); return s; } }
        public override double StartParam => 0;
        public override double EndParam => SegCount;
        public override Point3d GetPointAtParameter(double value)
        {
            var p = Points;
            if (p.Count == 0) return Point3d.Origin;
            if (SegCount == 0) return p[0];
            value = Math.Max(0, Math.Min(SegCount, value));
            int i = Math.Min(SegCount - 1, (int)Math.Floor(value));
            var a = p[i]; var b = p[(i + 1) % p.Count];
            return a + (b - a) * (value - i);
        }
        internal override IEnumerable<Point3d> Sample(int perSpan = 64)
        {
            var p = Points;
            foreach (var q in p) yield return q;
            if (_closed && p.Count > 0) yield return p[0];
        }
        public override void TransformBy(Matrix3d m)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            foreach (var v in Vertices) v.Position = m.Apply(v.Position);
        }

        public IEnumerator<ObjectId> GetEnumerator() => Vertices.Where(v => !v.IsErased).Select(v => v.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override IEnumerable<DBObject> OwnedObjects() => Vertices;
        internal override void RemoveOwned(DBObject child) { if (child is PolylineVertex3d v) Vertices.Remove(v); }

        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            if (_closed) f.Set("closed", true);
            f.Set("vertices", DwgFields.JoinList(Vertices.Where(v => !v.IsErased).Select(v => v.Handle.ToString())));
        }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            _closed = f.Bool("closed");
            Vertices.Clear();
            var list = f.Get("vertices");
            if (!string.IsNullOrEmpty(list))
                foreach (var h in DwgFields.SplitList(list))
                    if (f.Resolve?.Invoke(h) is PolylineVertex3d v) { v.Parent = this; Vertices.Add(v); }
            // hand-written drawings may give the vertex positions directly
            foreach (var p in f.Pts("points"))
            {
                var v = new PolylineVertex3d(p) { Parent = this };
                Vertices.Add(v);
                if (Db != null) Db.AddObject(v, ObjectId);
            }
        }
    }

    public partial class PolylineVertex3d : Entity
    {
        internal Polyline3d Parent;
        public PolylineVertex3d() { }
        public PolylineVertex3d(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        public override Extents3d GeometricExtents => new Extents3d(Position, Position);
        public override void TransformBy(Matrix3d m) => Position = m.Apply(Position);
        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); f.Set("position", Position); }
        protected internal override void LoadFields(DwgFields f) { base.LoadFields(f); Position = f.Pt("position"); }
    }
}
