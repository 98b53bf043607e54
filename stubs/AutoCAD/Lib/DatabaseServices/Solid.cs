// Stand-in for the CAD host's 2D solid (Autodesk.AutoCAD.DatabaseServices.Solid): a filled
// triangle or quadrilateral given by three or four corner points; a triangle repeats its third
// corner as the fourth, as the host does.
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Solid : Entity
    {
        private readonly Point3d[] _corners = new Point3d[4];

        public Solid() { }
        public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3) : this(pointer1, pointer2, pointer3, pointer3) { }
        public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3, Point3d pointer4)
        {
            _corners[0] = pointer1; _corners[1] = pointer2; _corners[2] = pointer3; _corners[3] = pointer4;
        }

        public Point3d GetPointAt(short index) => _corners[index];
        public void SetPointAt(short index, Point3d value) { Db?.TransactionManager.NoteOpenForWrite(this); _corners[index] = value; }

        public override Extents3d GeometricExtents
        {
            get
            {
                var e = new Extents3d(_corners[0], _corners[0]);
                foreach (var p in _corners.Skip(1)) e.AddPoint(p);
                return e;
            }
        }
        public override void TransformBy(Matrix3d m) { for (int i = 0; i < 4; i++) _corners[i] = m.Apply(_corners[i]); }
        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); f.Set("corners", _corners); }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            var pts = f.Pts("corners");
            for (int i = 0; i < 4 && i < pts.Count; i++) _corners[i] = pts[i];
        }
    }
}
