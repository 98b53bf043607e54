// Stand-in for the CAD host's ellipse (Autodesk.AutoCAD.DatabaseServices.Ellipse): centre, major
// axis vector, ratio of minor to major radius and a parameter range; the parameter is the
// eccentric angle, so a full ellipse runs from 0 to 2π.
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Ellipse : Curve
    {
        private Point3d _center; private Vector3d _major = Vector3d.XAxis; private double _ratio = 1, _start, _end = 2 * Math.PI;

        public Ellipse() { }
        public Ellipse(Point3d center, Vector3d unitNormal, Vector3d majorAxis, double radiusRatio, double startAngle, double endAngle)
        {
            _center = center; Normal = unitNormal; _major = majorAxis; _ratio = radiusRatio; _start = startAngle; _end = endAngle;
            if (_end <= _start) _end += 2 * Math.PI;
        }

        public Point3d Center { get => _center; set { Db?.TransactionManager.NoteOpenForWrite(this); _center = value; } }
        public Vector3d MajorAxis => _major;
        public Vector3d MinorAxis => Normal.CrossProduct(_major).GetNormal() * (_major.Length * _ratio);
        public double RadiusRatio { get => _ratio; set { Db?.TransactionManager.NoteOpenForWrite(this); _ratio = value; } }
        public double MajorRadius => _major.Length;
        public double MinorRadius => _major.Length * _ratio;
        public override double StartParam => _start;
        public override double EndParam => _end;
        public override bool Closed { get => Math.Abs(_end - _start - 2 * Math.PI) < 1e-12; set { } }
        public override Point3d GetPointAtParameter(double value) => _center + _major * Math.Cos(value) + MinorAxis * Math.Sin(value);
        /// <summary>A full ellipse's area is π·a·b; a partial one closes with its chord (base class).</summary>
        public override double Area => Closed ? Math.PI * MajorRadius * MinorRadius : base.Area;
        public override void TransformBy(Matrix3d m)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            _center = m.Apply(_center); _major = m.Apply(_major); Normal = m.Apply(Normal).GetNormal();
            NotifyModified();
        }
        protected internal override void SaveFields(StandIn.DwgFields f)
        {
            base.SaveFields(f);
            f.Set("center", _center); f.Set("major", _major); f.Set("ratio", _ratio); f.Set("start", _start); f.Set("end", _end);
        }
        protected internal override void LoadFields(StandIn.DwgFields f)
        {
            base.LoadFields(f);
            _center = f.Pt("center"); _major = f.Vec("major", Vector3d.XAxis); _ratio = f.Dbl("ratio", 1); _start = f.Dbl("start"); _end = f.Dbl("end", 2 * Math.PI);
        }
    }
}
