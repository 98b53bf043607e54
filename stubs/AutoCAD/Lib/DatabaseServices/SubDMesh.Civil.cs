// Stand-in for the CAD host's subdivision mesh (Autodesk.AutoCAD.DatabaseServices.SubDMesh): a
// vertex list and a face list in the host's encoding (count, then that many vertex indices);
// the subdivision level is kept but not applied.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class SubDMesh : Entity
    {
        private readonly Point3dCollection _vertices = new Point3dCollection();
        private readonly Int32Collection _faces = new Int32Collection();

        public int SmoothLevel { get; private set; }
        public int NumberOfVertices => _vertices.Count;
        public int NumberOfFaces { get { int n = 0; for (int i = 0; i < _faces.Count; i += _faces[i] + 1) n++; return n; } }
        public Point3dCollection Vertices => new Point3dCollection(_vertices.ToArray());
        public Int32Collection FaceArray { get { var copy = new Int32Collection(); foreach (var i in _faces) copy.Add(i); return copy; } }

        public void SetSubDMesh(Point3dCollection vertexArray, Int32Collection indexArray, int smoothLevel)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            _vertices.Clear(); foreach (Point3d p in vertexArray) _vertices.Add(p);
            _faces.Clear(); foreach (int i in indexArray) _faces.Add(i);
            SmoothLevel = smoothLevel;
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                if (_vertices.Count == 0) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidExtents);
                return new Extents3d(
                    new Point3d(_vertices.Min(p => p.X), _vertices.Min(p => p.Y), _vertices.Min(p => p.Z)),
                    new Point3d(_vertices.Max(p => p.X), _vertices.Max(p => p.Y), _vertices.Max(p => p.Z)));
            }
        }

        public override void TransformBy(Matrix3d m)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            for (int i = 0; i < _vertices.Count; i++) _vertices[i] = m.Apply(_vertices[i]);
        }

        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            f.Set("vertices", _vertices);
            f.Set("faces", string.Join(",", _faces.Select(i => i.ToString(CultureInfo.InvariantCulture))));
            if (SmoothLevel != 0) f.Set("level", SmoothLevel);
        }

        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            _vertices.Clear(); foreach (var p in f.Pts("vertices")) _vertices.Add(p);
            _faces.Clear();
            foreach (var s in (f.Str("faces", "") ?? "").Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
                _faces.Add(int.Parse(s, CultureInfo.InvariantCulture));
            SmoothLevel = f.Int("level");
        }
    }
}
