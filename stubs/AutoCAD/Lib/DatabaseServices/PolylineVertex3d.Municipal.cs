// Stand-in for the CAD host's 3D polyline vertex (Autodesk.AutoCAD.DatabaseServices.PolylineVertex3d):
// a vertex made on its own keeps its position until a polyline takes it in.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class PolylineVertex3d
    {
        public PolylineVertex3d(Point3d point)
        {
            var position = point;
            ReadPoint = () => position;
            WritePoint = p => position = p;
        }
    }
}
