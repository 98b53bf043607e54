// Stand-in for the CAD host's helix (Autodesk.AutoCAD.DatabaseServices.Helix): a spiral about its
// axis (axis point, axis vector) from its start point, rising by its height over its turns at the
// start point's radius; the parameter runs from 0 to 1.
using System;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Helix : Curve
    {
        private Point3d _axisPoint, _start;
        private Vector3d _axis = Vector3d.ZAxis;

        public Point3d AxisPoint => _axisPoint;
        public Vector3d AxisVector => _axis;
        public override Point3d StartPoint { get => _start; set { Db?.TransactionManager.NoteOpenForWrite(this); _start = value; } }
        public double Height { get; set; } = 1;
        public double Turns { get; set; } = 1;
        /// <summary>
        /// BaseRadius is only derived here, from the start point's distance to the axis, and cannot
        /// be set; there is no top radius, unlike AutoCAD's Helix.
        /// </summary>
        public double BaseRadius => ((_start - _axisPoint) - _axis * (_start - _axisPoint).DotProduct(_axis)).Length;
        public bool Twist { get; set; } = true;

        public void SetAxisPoint(Point3d axisPoint, bool moveStartPoint)
        {
            if (moveStartPoint) _start += axisPoint - _axisPoint;
            _axisPoint = axisPoint;
        }
        public void SetAxisVector(Vector3d axisVector) => _axis = axisVector.Length > 0 ? axisVector.GetNormal() : Vector3d.ZAxis;
        /// <summary>
        /// CreateHelix only checks the radius here, and points are computed on demand, unlike
        /// AutoCAD, where this call builds the curve.
        /// </summary>
        public void CreateHelix() { if (BaseRadius <= 0) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: the start point lies on the axis"); }

        public override double StartParam => 0;
        public override double EndParam => 1;
        public override bool Closed { get => false; set { } }
        public override Point3d GetPointAtParameter(double t)
        {
            var radial = (_start - _axisPoint) - _axis * (_start - _axisPoint).DotProduct(_axis);
            var angle = 2 * Math.PI * Turns * t * (Twist ? 1 : -1);
            return _axisPoint + _axis * ((_start - _axisPoint).DotProduct(_axis) + Height * t) + radial.RotateBy(angle, _axis);
        }
        public override void TransformBy(Matrix3d m)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            var s = m.GetScale();
            _axisPoint = m.Apply(_axisPoint); _start = m.Apply(_start); _axis = m.Apply(_axis).GetNormal(); Height *= s;
        }
        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); f.Set("axispoint", _axisPoint); f.Set("start", _start); f.Set("axis", _axis); f.Set("height", Height); f.Set("turns", Turns); }
        protected internal override void LoadFields(DwgFields f) { base.LoadFields(f); _axisPoint = f.Pt("axispoint"); _start = f.Pt("start"); _axis = f.Vec("axis", Vector3d.ZAxis); Height = f.Dbl("height", 1); Turns = f.Dbl("turns", 1); }
    }
}
