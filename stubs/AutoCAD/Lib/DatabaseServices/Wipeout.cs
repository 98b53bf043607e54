// Stand-in for the CAD host's wipeout entity (Autodesk.AutoCAD.DatabaseServices.Wipeout): a masking
// polygon that hides what lies under it; it keeps its boundary and reports its extents.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Wipeout : RasterImage
    {
        private List<Point3d> _boundary = new List<Point3d>();
        private Vector3d _normal = Vector3d.ZAxis;

        /// <summary>Sets the mask polygon (points in the plane of <paramref name="normal"/>).</summary>
        public void SetFrom(Point2dCollection points, Vector3d normal)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            _boundary = points.Select(p => new Point3d(p.X, p.Y, 0)).ToList();
            _normal = normal;
        }

        public override Extents3d GeometricExtents => ExtentsOf(_boundary);

        public override void TransformBy(Matrix3d transform)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            _boundary = _boundary.Select(transform.Apply).ToList();
        }

        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            f.Set("boundary", _boundary);
            if (_normal != Vector3d.ZAxis) f.Set("normal", _normal);
        }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            _boundary = f.Pts("boundary");
            _normal = f.Vec("normal", Vector3d.ZAxis);
        }
    }
}
