// Stand-in for the CAD host's spline (Autodesk.AutoCAD.DatabaseServices.Spline), made from fit
// points: the stand-in keeps the fit points and uses them as the control points of its B-spline
// (so the curve starts and ends on them and follows them between).
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Spline
    {
        private readonly System.Collections.Generic.List<Point3d> _fit = new System.Collections.Generic.List<Point3d>();

        public Spline(Point3dCollection fitPoints, int order, double fitTolerance)
        {
            _degree = System.Math.Max(1, order);
            foreach (Point3d p in fitPoints) { _fit.Add(p); _ctrl.Add(p); }
        }
        public int NumFitPoints => _fit.Count;
        public Point3d GetFitPointAt(int index) => _fit[index];
    }
}
