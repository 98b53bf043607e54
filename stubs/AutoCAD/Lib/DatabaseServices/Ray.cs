// Stand-in for the CAD host's ray (Autodesk.AutoCAD.DatabaseServices.Ray): a half-infinite line from
// its base point along its unit direction; the parameter is the distance from the base. It has no
// finite extents.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Ray : Curve
    {
        public Point3d BasePoint { get; set; }
        public Vector3d UnitDir { get; set; } = Vector3d.XAxis;
        public Point3d SecondPoint { get => BasePoint + UnitDir; set => UnitDir = (value - BasePoint).GetNormal(); }
        public override double StartParam => 0;
        public override double EndParam => 1e100;
        public override bool Closed { get => false; set { } }
        public override Point3d GetPointAtParameter(double value) => BasePoint + UnitDir * value;
        public override double GetDistanceAtParameter(double value) => value;
        public override Extents3d GeometricExtents => throw new Runtime.Exception(Runtime.ErrorStatus.InvalidExtents, "eInvalidExtents: a ray is infinite");
        public override void TransformBy(Matrix3d m) { Db?.TransactionManager.NoteOpenForWrite(this); var s = m.Apply(SecondPoint); BasePoint = m.Apply(BasePoint); UnitDir = (s - BasePoint).GetNormal(); }
        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); f.Set("base", BasePoint); f.Set("dir", UnitDir); }
        protected internal override void LoadFields(DwgFields f) { base.LoadFields(f); BasePoint = f.Pt("base"); UnitDir = f.Vec("dir", Vector3d.XAxis); }
    }
}
