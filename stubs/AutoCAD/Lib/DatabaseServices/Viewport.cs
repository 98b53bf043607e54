// Stand-in for the CAD host's paper-space viewport (Autodesk.AutoCAD.DatabaseServices.Viewport): a
// rectangle on a layout (centre, width, height in paper units) that shows model space around a view
// centre at a scale (paper units per model unit); its extents are the rectangle. It gets the next
// free number of its layout when appended.
using System;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Imitates a paper-space viewport: a rectangle of Width and Height centred on CenterPoint,
    /// whose CustomScale links ViewHeight to Height; StandardScale is worked out from that scale
    /// rather than stored.
    /// </summary>
    public enum StandardScaleType { ScaleToFit = 0, CustomScale = 1, Scale1To1 = 2, Scale1To2 = 3, Scale1To4 = 4, Scale1To5 = 5, Scale1To8 = 6, Scale1To10 = 7, Scale1To16 = 8, Scale1To20 = 9, Scale1To30 = 10, Scale1To40 = 11, Scale1To50 = 12, Scale1To100 = 13, Scale2To1 = 14, Scale4To1 = 15, Scale8To1 = 16, Scale10To1 = 17, Scale100To1 = 18 }

    public partial class Viewport : Entity
    {
        private Point3d _center;
        private double _width = 100, _height = 100, _scale = 1;
        private bool _on, _locked;
        private readonly System.Collections.Generic.List<string> _frozen = new System.Collections.Generic.List<string>();
        internal int NumberValue;

        public Point3d CenterPoint { get => _center; set { Db?.TransactionManager.NoteOpenForWrite(this); _center = value; } }
        public double Width { get => _width; set { Db?.TransactionManager.NoteOpenForWrite(this); _width = value; } }
        public double Height { get => _height; set { Db?.TransactionManager.NoteOpenForWrite(this); _height = value; } }
        public Point2d ViewCenter { get; set; }
        public Point3d ViewTarget { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        /// <summary>Model units shown over the viewport's height.</summary>
        public double ViewHeight { get => _scale == 0 ? _height : _height / _scale; set { if (value > 0) CustomScale = _height / value; } }
        public double CustomScale { get => _scale; set { if (value <= 0) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: scale"); Db?.TransactionManager.NoteOpenForWrite(this); _scale = value; } }
        /// <summary>
        /// StandardScale is not stored in this stub. The getter returns the first ScaleNToM member
        /// whose ratio matches CustomScale within 1e-9, so 0.25 reads back as Scale1To4, and any
        /// other scale reads as CustomScale. Setting ScaleToFit or CustomScale leaves the scale
        /// unchanged, unlike the host, where ScaleToFit fits the view.
        /// </summary>
        public StandardScaleType StandardScale
        {
            get
            {
                foreach (StandardScaleType t in Enum.GetValues(typeof(StandardScaleType)))
                {
                    var m = System.Text.RegularExpressions.Regex.Match(t.ToString(), @"^Scale(\d+)To(\d+)$");
                    if (m.Success && Math.Abs(double.Parse(m.Groups[1].Value) / double.Parse(m.Groups[2].Value) - _scale) < 1e-9) return t;
                }
                return StandardScaleType.CustomScale;
            }
            set
            {
                var m = System.Text.RegularExpressions.Regex.Match(value.ToString(), @"^Scale(\d+)To(\d+)$");
                if (m.Success) CustomScale = double.Parse(m.Groups[1].Value) / double.Parse(m.Groups[2].Value);
            }
        }
        public int Number { get { Numbered(); return NumberValue; } }
        public bool On { get => _on; set { Db?.TransactionManager.NoteOpenForWrite(this); _on = value; } }
        public bool Locked { get => _locked; set { Db?.TransactionManager.NoteOpenForWrite(this); _locked = value; } }
        public bool NonRectClipOn { get; set; }
        public ObjectId NonRectClipEntityId { get; set; }

        public ObjectIdCollection GetFrozenLayers() =>
            new ObjectIdCollection(_frozen.Select(n => Db?.LayerNamed(n) ?? ObjectId.Null).Where(i => !i.IsNull));
        public void FreezeLayersInViewport(System.Collections.IEnumerator layerIds)
        {
            while (layerIds.MoveNext()) if (layerIds.Current is ObjectId id && id.Target is LayerTableRecord r && !_frozen.Contains(r.Name)) _frozen.Add(r.Name);
        }
        public void ThawLayersInViewport(System.Collections.IEnumerator layerIds)
        {
            while (layerIds.MoveNext()) if (layerIds.Current is ObjectId id && id.Target is LayerTableRecord r) _frozen.Remove(r.Name);
        }

        public override Extents3d GeometricExtents => new Extents3d(
            new Point3d(_center.X - _width / 2, _center.Y - _height / 2, _center.Z), new Point3d(_center.X + _width / 2, _center.Y + _height / 2, _center.Z));
        public override void TransformBy(Matrix3d m)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            var s = m.GetScale();
            _center = m.Apply(_center); _width *= s; _height *= s;
        }

        /// <summary>Takes the next free number of its space when it is appended.</summary>
        internal void Numbered()
        {
            if (NumberValue > 0 || !(Owner.Target is BlockTableRecord b)) return;
            NumberValue = b.Entities.OfType<Viewport>().Where(v => v != this && !v.IsErased).Select(v => v.NumberValue).DefaultIfEmpty(1).Max() + 1;
        }

        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            f.Set("center", _center); f.Set("width", _width); f.Set("height", _height); f.Set("scale", _scale);
            f.Set("viewcenter", new Point3d(ViewCenter.X, ViewCenter.Y, 0));
            f.Set("number", NumberValue);
            if (_on) f.Set("on", true);
            if (_locked) f.Set("locked", true);
            if (_frozen.Count > 0) f.Set("frozen", DwgFields.JoinList(_frozen));
        }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            _center = f.Pt("center"); _width = f.Dbl("width", 100); _height = f.Dbl("height", 100); _scale = f.Dbl("scale", 1);
            var vc = f.Pt("viewcenter"); ViewCenter = new Point2d(vc.X, vc.Y);
            NumberValue = f.Int("number");
            _on = f.Bool("on"); _locked = f.Bool("locked");
            _frozen.Clear();
            var fr = f.Str("frozen"); if (!string.IsNullOrEmpty(fr)) _frozen.AddRange(DwgFields.SplitList(fr));
        }
    }
}
