// Stand-in for the CAD host's dimensions (Autodesk.AutoCAD.DatabaseServices.Dimension and the
// aligned, rotated, radial, diametric and ordinate kinds): the defining points of each kind, the
// measurement computed from them, the override text ("" shows the measurement, "<>" stands for it)
// and the dimension style. Exploding gives the dimension and extension lines and the text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class Dimension : Entity
    {
        private string _text = "";
        public string DimensionText { get => _text; set { Db?.TransactionManager.NoteOpenForWrite(this); _text = value ?? ""; } }
        public ObjectId DimensionStyle { get; set; }
        public string DimensionStyleName => DimensionStyle.Target is DimStyleTableRecord r ? r.Name : "Standard";
        public Point3d TextPosition { get; set; }
        public double TextRotation { get; set; }
        public abstract double Measurement { get; }
        /// <summary>Defining points, for extents, transforms and the drawing file.</summary>
        internal abstract Point3d[] Points { get; set; }

        /// <summary>The text shown: the override with "&lt;&gt;" replaced by the measurement (two decimals, as the style's DIMDEC default).</summary>
        public string FormatMeasurement()
        {
            // Only DIMDEC is applied: the measurement is printed in fixed decimals, ignoring the
            // style's unit format, DIMPOST and DIMLFAC, which AutoCAD also applies along with zero
            // suppression; with no style it uses two decimals.
            int dec = DimensionStyle.Target is DimStyleTableRecord r ? r.Dimdec : 2;
            var m = Measurement.ToString("F" + dec, CultureInfo.InvariantCulture);
            return string.IsNullOrEmpty(_text) ? m : _text.Replace("<>", m);
        }

        public override Extents3d GeometricExtents => ExtentsOf(Points);
        public override void TransformBy(Matrix3d m)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            Points = Points.Select(m.Apply).ToArray();
            TextPosition = m.Apply(TextPosition);
        }

        /// <summary>The lines between consecutive defining points, plus the text at the last one.</summary>
        public override void Explode(DBObjectCollection set)
        {
            // Lines join each pair of consecutive defining points and the text becomes a DBText,
            // whereas AutoCAD explodes a dimension into the lines, arrowheads and MText of its
            // drawn block, so the number and kinds of pieces differ.
            var p = Points;
            for (int i = 0; i + 1 < p.Length; i++)
            {
                if (p[i].DistanceTo(p[i + 1]) < 1e-12) continue;
                var l = new Line(p[i], p[i + 1]); l.SetPropertiesFrom(this); set.Add(l);
            }
            // Text height is DIMTXT alone, without DIMSCALE as AutoCAD applies it, and the text
            // ignores TextRotation.
            var t = new DBText { Position = TextPosition == Point3d.Origin ? p[p.Length - 1] : TextPosition, TextString = FormatMeasurement(), Height = DimensionStyle.Target is DimStyleTableRecord r ? r.Dimtxt : 2.5 };
            t.SetPropertiesFrom(this); set.Add(t);
        }

        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            f.Set("points", Points);
            if (_text.Length > 0) f.Set("text", _text);
            f.Set("dimstyle", DimensionStyle);
            if (TextPosition != Point3d.Origin) f.Set("textposition", TextPosition);
        }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            var pts = f.Pts("points");
            var cur = Points;
            for (int i = 0; i < cur.Length && i < pts.Count; i++) cur[i] = pts[i];
            Points = cur;
            _text = f.Str("text", "");
            DimensionStyle = f.Id("dimstyle");
            TextPosition = f.Pt("textposition");
        }
    }

    public partial class AlignedDimension : Dimension
    {
        public AlignedDimension() { }
        public AlignedDimension(Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimensionText, ObjectId dimensionStyle)
        { XLine1Point = xLine1Point; XLine2Point = xLine2Point; DimLinePoint = dimLinePoint; DimensionText = dimensionText; DimensionStyle = dimensionStyle; }
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d DimLinePoint { get; set; }
        public override double Measurement => XLine1Point.DistanceTo(XLine2Point);
        internal override Point3d[] Points { get => new[] { XLine1Point, XLine2Point, DimLinePoint }; set { XLine1Point = value[0]; XLine2Point = value[1]; DimLinePoint = value[2]; } }
    }

    public partial class RotatedDimension : Dimension
    {
        public RotatedDimension() { }
        public RotatedDimension(double rotation, Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimensionText, ObjectId dimensionStyle)
        { Rotation = rotation; XLine1Point = xLine1Point; XLine2Point = xLine2Point; DimLinePoint = dimLinePoint; DimensionText = dimensionText; DimensionStyle = dimensionStyle; }
        public double Rotation { get; set; }
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d DimLinePoint { get; set; }
        /// <summary>The distance between the extension points measured along the rotation direction.</summary>
        public override double Measurement => Math.Abs((XLine2Point - XLine1Point).DotProduct(new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0)));
        internal override Point3d[] Points { get => new[] { XLine1Point, XLine2Point, DimLinePoint }; set { XLine1Point = value[0]; XLine2Point = value[1]; DimLinePoint = value[2]; } }
        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); f.Set("rotation", Rotation); }
        protected internal override void LoadFields(DwgFields f) { base.LoadFields(f); Rotation = f.Dbl("rotation"); }
    }

    public partial class RadialDimension : Dimension
    {
        public RadialDimension() { }
        public RadialDimension(Point3d center, Point3d chordPoint, double leaderLength, string dimensionText, ObjectId dimensionStyle)
        { Center = center; ChordPoint = chordPoint; LeaderLength = leaderLength; DimensionText = dimensionText; DimensionStyle = dimensionStyle; }
        public Point3d Center { get; set; }
        public Point3d ChordPoint { get; set; }
        public double LeaderLength { get; set; }
        public override double Measurement => Center.DistanceTo(ChordPoint);
        internal override Point3d[] Points { get => new[] { Center, ChordPoint }; set { Center = value[0]; ChordPoint = value[1]; } }
        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); f.Set("leader", LeaderLength); }
        protected internal override void LoadFields(DwgFields f) { base.LoadFields(f); LeaderLength = f.Dbl("leader"); }
    }

    public partial class DiametricDimension : Dimension
    {
        public DiametricDimension() { }
        public DiametricDimension(Point3d chordPoint, Point3d farChordPoint, double leaderLength, string dimensionText, ObjectId dimensionStyle)
        { ChordPoint = chordPoint; FarChordPoint = farChordPoint; LeaderLength = leaderLength; DimensionText = dimensionText; DimensionStyle = dimensionStyle; }
        public Point3d ChordPoint { get; set; }
        public Point3d FarChordPoint { get; set; }
        public double LeaderLength { get; set; }
        public override double Measurement => ChordPoint.DistanceTo(FarChordPoint);
        internal override Point3d[] Points { get => new[] { ChordPoint, FarChordPoint }; set { ChordPoint = value[0]; FarChordPoint = value[1]; } }
        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); f.Set("leader", LeaderLength); }
        protected internal override void LoadFields(DwgFields f) { base.LoadFields(f); LeaderLength = f.Dbl("leader"); }
    }

    public partial class OrdinateDimension : Dimension
    {
        public OrdinateDimension() { }
        public OrdinateDimension(bool useXAxis, Point3d definingPoint, Point3d leaderEndPoint, string dimensionText, ObjectId dimensionStyle)
        { UsingXAxis = useXAxis; DefiningPoint = definingPoint; LeaderEndPoint = leaderEndPoint; DimensionText = dimensionText; DimensionStyle = dimensionStyle; }
        public bool UsingXAxis { get; set; }
        public bool UsingYAxis { get => !UsingXAxis; set => UsingXAxis = !value; }
        /// <summary>The origin of the ordinate system (the UCS origin by default).</summary>
        public Point3d Origin { get; set; }
        public Point3d DefiningPoint { get; set; }
        public Point3d LeaderEndPoint { get; set; }
        public override double Measurement => Math.Abs(UsingXAxis ? DefiningPoint.X - Origin.X : DefiningPoint.Y - Origin.Y);
        internal override Point3d[] Points { get => new[] { Origin, DefiningPoint, LeaderEndPoint }; set { Origin = value[0]; DefiningPoint = value[1]; LeaderEndPoint = value[2]; } }
        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); f.Set("xaxis", UsingXAxis); }
        protected internal override void LoadFields(DwgFields f) { base.LoadFields(f); UsingXAxis = f.Bool("xaxis"); }
    }
}
