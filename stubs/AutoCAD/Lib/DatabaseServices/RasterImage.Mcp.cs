// Stand-in for the CAD host's raster image entity (Autodesk.AutoCAD.DatabaseServices.RasterImage):
// an image definition shown in a parallelogram (origin, U and V vectors); its extents are the
// parallelogram's.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class RasterImage : Entity
    {
        private CoordinateSystem3d _orientation = new CoordinateSystem3d(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public ObjectId ImageDefId { get; set; }
        public bool ShowImage { get; set; } = true;
        public CoordinateSystem3d Orientation { get => _orientation; set { Db?.TransactionManager.NoteOpenForWrite(this); _orientation = value; } }

        /// <summary>Links the image to its definition (the definition counts it as a reference).</summary>
        public void AssociateRasterDef(RasterImageDef imageDef) { ImageDefId = imageDef.ObjectId; }

        public override Extents3d GeometricExtents => ExtentsOf(new[]
        {
            _orientation.Origin, _orientation.Origin + _orientation.Xaxis, _orientation.Origin + _orientation.Yaxis,
            _orientation.Origin + _orientation.Xaxis + _orientation.Yaxis,
        });
        public override void TransformBy(Matrix3d m)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            var o = m.Apply(_orientation.Origin);
            _orientation = new CoordinateSystem3d(o, m.Apply(_orientation.Origin + _orientation.Xaxis) - o, m.Apply(_orientation.Origin + _orientation.Yaxis) - o);
        }
        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            f.Set("imagedef", ImageDefId); f.Set("origin", _orientation.Origin); f.Set("u", _orientation.Xaxis); f.Set("v", _orientation.Yaxis);
            if (!ShowImage) f.Set("show", false);
        }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            ImageDefId = f.Id("imagedef");
            _orientation = new CoordinateSystem3d(f.Pt("origin"), f.Vec("u", Vector3d.XAxis), f.Vec("v", Vector3d.YAxis));
            ShowImage = f.Bool("show", true);
        }
    }
}
