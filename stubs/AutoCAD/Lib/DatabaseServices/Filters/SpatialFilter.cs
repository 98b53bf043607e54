// Stand-in for the CAD host's spatial clip of a block reference (Autodesk.AutoCAD.DatabaseServices.
// Filters.SpatialFilter): the clip boundary (points in the block's plane), kept in the reference's
// extension dictionary under ACAD_FILTER/SPATIAL.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices.Filters
{
    public partial struct SpatialFilterDefinition
    {
        public SpatialFilterDefinition(Point2dCollection points, Vector3d normal, double elevation, double frontClip, double backClip, bool enabled)
        {
            _points = points?.Cast<Point2d>().ToArray() ?? new Point2d[0];
            Normal = normal; Elevation = elevation; FrontClip = frontClip; BackClip = backClip; Enabled = enabled;
        }
        private readonly Point2d[] _points;
        public Point2dCollection GetPoints() { var c = new Point2dCollection(); foreach (var p in _points ?? new Point2d[0]) c.Add(p); return c; }
        public Vector3d Normal { get; }
        public double Elevation { get; }
        public double FrontClip { get; }
        public double BackClip { get; }
        public bool Enabled { get; }
    }

    public partial class SpatialFilter : DBObject
    {
        private SpatialFilterDefinition _definition;
        public SpatialFilterDefinition Definition { get => _definition; set { Db?.TransactionManager.NoteOpenForWrite(this); _definition = value; } }

        /// <summary>
        /// Only the boundary and the enabled flag are stored, so on load the normal is the Z axis
        /// and the elevation and clips are zero, whereas an AutoCAD drawing keeps them.
        /// </summary>
        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            f.Set("boundary", _definition.GetPoints().Cast<Point2d>().Select(p => new Point3d(p.X, p.Y, 0)));
            f.Set("enabled", _definition.Enabled);
        }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            var pts = new Point2dCollection();
            foreach (var p in f.Pts("boundary")) pts.Add(new Point2d(p.X, p.Y));
            _definition = new SpatialFilterDefinition(pts, Vector3d.ZAxis, 0, 0, 0, f.Bool("enabled", true));
        }
    }
}
