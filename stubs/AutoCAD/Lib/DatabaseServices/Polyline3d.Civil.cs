// Stand-in for the CAD host's 3D polyline (Autodesk.AutoCAD.DatabaseServices.Polyline3d):
// enumerating it gives the ids of its vertices, as the host's old-style polylines do.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Polyline3d : IEnumerable
    {
        private readonly List<PolylineVertex3d> _vertexObjects = new List<PolylineVertex3d>();

        public IEnumerator GetEnumerator()
        {
            while (_vertexObjects.Count < _pts.Count)
            {
                var index = _vertexObjects.Count;
                _vertexObjects.Add(new PolylineVertex3d
                {
                    Db = Db, Owner = ObjectId,
                    ReadPoint = () => _pts[index],
                    WritePoint = p => { Db?.TransactionManager.NoteOpenForWrite(this); _pts[index] = p; },
                });
            }
            return _vertexObjects.Take(_pts.Count).Select(v => v.ObjectId).ToList().GetEnumerator();
        }
    }
}
