// Stand-in for the CAD host's old-style 2D polyline (Autodesk.AutoCAD.DatabaseServices.Polyline2d):
// straight segments through vertex objects that the polyline owns, all at the polyline's
// elevation; enumerating the polyline gives the vertex ids.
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
        internal readonly List<Vertex2d> Vertices = new List<Vertex2d>();
        private bool _closed;

        public Polyline2d() { }

        public double Elevation { get; set; }
        public override bool Closed { get => _closed; set { Db?.TransactionManager.NoteOpenForWrite(this); _closed = value; } }

        public ObjectId AppendVertex(Vertex2d vertex)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            Vertices.Add(vertex);
            if (Db != null && vertex.Db == null) Db.AddObject(vertex, ObjectId);
            return vertex.ObjectId;
        }

        private List<Point3d> Points => Vertices.Where(v => !v.IsErased).Select(v => new Point3d(v.Position.X, v.Position.Y, Elevation)).ToList();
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

        public IEnumerator<ObjectId> GetEnumerator() => Vertices.Where(v => !v.IsErased).Select(v => v.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override IEnumerable<DBObject> OwnedObjects() => Vertices;
        internal override void RemoveOwned(DBObject child) { if (child is Vertex2d v) Vertices.Remove(v); }

        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            if (_closed) f.Set("closed", true);
            if (Elevation != 0) f.Set("elevation", Elevation);
            f.Set("vertices", DwgFields.JoinList(Vertices.Where(v => !v.IsErased).Select(v => v.Handle.ToString())));
        }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            _closed = f.Bool("closed");
            Elevation = f.Dbl("elevation");
            Vertices.Clear();
            var list = f.Get("vertices");
            if (!string.IsNullOrEmpty(list))
                foreach (var h in DwgFields.SplitList(list))
                    if (f.Resolve?.Invoke(h) is Vertex2d v) Vertices.Add(v);
            // hand-written drawings may give the vertex positions directly
            foreach (var p in f.Pts("points"))
            {
                var v = new Vertex2d(new Point3d(p.X, p.Y, Elevation), 0, 0, 0, 0);
                Vertices.Add(v);
                if (Db != null) Db.AddObject(v, ObjectId);
            }
        }
    }

    public partial class Vertex2d : Entity
    {
        public Vertex2d() { }
        public Vertex2d(Point3d position, double bulge, double startWidth, double endWidth, double tangent) { Position = position; Bulge = bulge; }
        public Point3d Position { get; set; }
        public double Bulge { get; set; }
        public override Extents3d GeometricExtents => new Extents3d(Position, Position);
        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); f.Set("position", Position); if (Bulge != 0) f.Set("bulge", Bulge); }
        protected internal override void LoadFields(DwgFields f) { base.LoadFields(f); Position = f.Pt("position"); Bulge = f.Dbl("bulge"); }
    }
}
