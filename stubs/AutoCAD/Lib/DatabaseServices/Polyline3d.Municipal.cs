// Stand-in for the CAD host's 3D polyline (Autodesk.AutoCAD.DatabaseServices.Polyline3d): appending
// a vertex object adds its position as the polyline's next vertex.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Polyline3d
    {
        public ObjectId AppendVertex(PolylineVertex3d vertexToAppend)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            _pts.Add(vertexToAppend.Position);
            return ObjectId.Null;
        }
    }
}
