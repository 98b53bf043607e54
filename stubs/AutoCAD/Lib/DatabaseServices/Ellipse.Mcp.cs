// Stand-in for the CAD host's ellipse (Autodesk.AutoCAD.DatabaseServices.Ellipse): the start and end
// angles of an elliptical arc (the stand-in's parameters, 0 and 2π for a whole ellipse).
namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Ellipse
    {
        public double StartAngle => StartParam;
        public double EndAngle => EndParam;
    }
}
