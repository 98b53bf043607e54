// Stand-in for the CAD host's transparency (Autodesk.AutoCAD.Colors.Transparency): solid means fully
// opaque (alpha 255, or no alpha given).
namespace Autodesk.AutoCAD.Colors
{
    public partial struct Transparency
    {
        public bool IsSolid => !IsByAlpha || Alpha == 255;
        public bool IsByLayer => false;
        public bool IsByBlock => false;
    }
}
