// Stand-in for the CAD host's 3D face (Autodesk.AutoCAD.DatabaseServices.Face): four corners, the
// last equal to the third for a triangle.
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Face : Entity
    {
        private readonly Point3d[] _corners = new Point3d[4];

        public Face() { }
        public Face(Point3d pt0, Point3d pt1, Point3d pt2, Point3d pt3, bool edge0Visible, bool edge1Visible, bool edge2Visible, bool edge3Visible)
        {
            _corners[0] = pt0; _corners[1] = pt1; _corners[2] = pt2; _corners[3] = pt3;
        }

        public Point3d GetVertexAt(short vertexIndex) => _corners[vertexIndex];

        public void SetVertexAt(short vertexIndex, Point3d point)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            _corners[vertexIndex] = point;
        }

        public override Extents3d GeometricExtents => new Extents3d(
            new Point3d(_corners.Min(p => p.X), _corners.Min(p => p.Y), _corners.Min(p => p.Z)),
            new Point3d(_corners.Max(p => p.X), _corners.Max(p => p.Y), _corners.Max(p => p.Z)));

        public override void TransformBy(Matrix3d m)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            for (int i = 0; i < 4; i++) _corners[i] = m.Apply(_corners[i]);
        }

        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); f.Set("vertices", _corners); }

        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            var pts = f.Pts("vertices");
            for (int i = 0; i < 4; i++) _corners[i] = i < pts.Count ? pts[i] : (pts.Count > 0 ? pts[pts.Count - 1] : Point3d.Origin);
        }
    }
}
