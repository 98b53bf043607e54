// Stand-in for the CAD host's spline (Autodesk.AutoCAD.DatabaseServices.Spline) made from fit
// points: the fit points serve as the control points of the stand-in's B-spline, so the curve runs
// through the first and last point and close to the others.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Spline
    {
        public Spline(Point3dCollection fitPoints, bool periodic, KnotParameterizationEnum knotParam, int degree, double fitTolerance)
        {
            _degree = degree;
            foreach (Point3d p in fitPoints) _ctrl.Add(p);
        }
    }
}
