// Stand-in for the CAD host's 3D solid (Autodesk.AutoCAD.DatabaseServices.Solid3d): the box primitive,
// centred on the origin with its edges along the axes, as the host builds it.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Solid3d
    {
        public void CreateBox(double xLen, double yLen, double zLen)
        {
            if (xLen <= 0 || yLen <= 0 || zLen <= 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: box size");
            var rect = new PLoop(new[] { new V2(0, 0), new V2(1, 0), new V2(1, 1), new V2(0, 1) }, new double[4]);
            var frame = new Frame3(new Point3d(-xLen / 2, -yLen / 2, -zLen / 2), Vector3d.XAxis * xLen, Vector3d.YAxis * yLen, Vector3d.ZAxis * zLen);
            Set(SolidBody.Of(PrismShape.Extrusion(frame, new Profile2(new[] { rect }))));
        }
    }
}
