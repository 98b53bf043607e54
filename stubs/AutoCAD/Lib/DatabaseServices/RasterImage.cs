// Stand-in for the CAD host's raster image entity (Autodesk.AutoCAD.DatabaseServices.RasterImage):
// an entity type the takeoff code recognises and skips; the base of Wipeout.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class RasterImage : Entity
    {
    }
}
