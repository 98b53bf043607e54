// Stand-in for the CAD host's 3D face (Autodesk.AutoCAD.DatabaseServices.Face): setting a corner
// and moving the face.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Face
    {
        public void SetVertexAt(short index, Point3d point)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            _v[index] = point;
        }

        public override void TransformBy(Matrix3d m)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            for (int i = 0; i < 4; i++) _v[i] = m.Apply(_v[i]);
        }
    }
}
