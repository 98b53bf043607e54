// Stand-in for the CAD host's database types (Autodesk.AutoCAD.DatabaseServices): in-memory objects.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A graphical object in a block (model space, paper space or a block definition).</summary>
    public abstract partial class Entity : DBObject
    {
        private string _layer = "0";
        private Color _color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        private string _linetype = "ByLayer";

        public string Layer
        {
            get => _layer;
            set
            {
                if (Db != null && !Db.LayerExists(value)) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "eKeyNotFound: layer " + value);
                Db?.TransactionManager.NoteOpenForWrite(this);
                _layer = value;
            }
        }
        public ObjectId LayerId
        {
            get => Db?.LayerNamed(_layer) ?? ObjectId.Null;
            set { if (value.Target is LayerTableRecord r) Layer = r.Name; }
        }
        public Color Color { get => _color; set { Db?.TransactionManager.NoteOpenForWrite(this); _color = value ?? Color.FromColorIndex(ColorMethod.ByLayer, 256); } }
        public int ColorIndex
        {
            get => _color.IsByLayer ? 256 : _color.IsByBlock ? 0 : _color.ColorIndex;
            set => Color = value == 256 ? Color.FromColorIndex(ColorMethod.ByLayer, 256) : value == 0 ? Color.FromColorIndex(ColorMethod.ByBlock, 0) : Color.FromColorIndex(ColorMethod.ByAci, (short)value);
        }
        public EntityColor EntityColor => new EntityColor(_color.ColorMethod, _color.ColorIndex);
        public string Linetype { get => _linetype; set => _linetype = value; }
        public ObjectId LinetypeId { get => Db?.LinetypeNamed(_linetype) ?? ObjectId.Null; set { if (value.Target is SymbolTableRecord r) _linetype = r.Name; } }
        public double LinetypeScale { get; set; } = 1.0;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public bool Visible { get; set; } = true;
        public Transparency Transparency { get; set; }
        public string PlotStyleName { get; set; } = "ByLayer";
        public string Material { get; set; } = "ByLayer";
        public ObjectId MaterialId { get; set; }
        public ObjectId BlockId => Owner;
        public string BlockName => Owner.Target is BlockTableRecord b ? b.Name : "";
        public bool CastShadows { get; set; }
        public bool ReceiveShadows { get; set; }
        public virtual bool IsPlanar => true;
        /// <summary>
        /// Every entity reports itself as planar in the world XY plane here, whereas AutoCAD's
        /// GetPlane gives the entity's own plane and throws for a non-planar one.
        /// </summary>
        public virtual Plane GetPlane() => new Plane(Point3d.Origin, Vector3d.ZAxis);

        /// <summary>Extent of the entity; one without geometry throws eInvalidExtents.</summary>
        public virtual Extents3d GeometricExtents => throw new Runtime.Exception(ErrorStatus.InvalidExtents);
        public Extents3d? Bounds { get { try { return GeometricExtents; } catch { return null; } } }

        public virtual void TransformBy(Matrix3d transform) => throw new Runtime.Exception(ErrorStatus.NotApplicable, GetType().Name + " cannot be transformed");
        public Entity GetTransformedCopy(Matrix3d transform)
        {
            var copy = (Entity)Clone();
            copy.TransformBy(transform);
            return copy;
        }
        public virtual void Explode(DBObjectCollection entitySet) => throw new Runtime.Exception(ErrorStatus.NotApplicable, GetType().Name + " cannot be exploded");

        /// <summary>
        /// Highlight, Unhighlight, Draw and List do nothing in this stub, whereas AutoCAD changes
        /// the display or writes to the command line.
        /// </summary>
        public void Highlight() { }
        public void Unhighlight() { }
        public void Draw() { }
        public void RecordGraphicsModified(bool setModified) { if (setModified) NotifyModified(); }
        public void List() { }

        public void SetDatabaseDefaults() => SetDatabaseDefaults(HostApplicationServices.WorkingDatabase);
        /// <summary>
        /// Only layer, colour and linetype are set, with colour and linetype fixed to ByLayer,
        /// whereas AutoCAD takes the current colour, linetype, linetype scale, lineweight and more
        /// from the database.
        /// </summary>
        public void SetDatabaseDefaults(Database db)
        {
            if (db == null) return;
            _layer = db.ClayerName;
            _color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            _linetype = "ByLayer";
        }
        public void SetPropertiesFrom(Entity other)
        {
            _layer = other._layer; _color = other._color; _linetype = other._linetype;
            LineWeight = other.LineWeight; LinetypeScale = other.LinetypeScale; Visible = other.Visible;
        }

        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            f.Set("layer", _layer);
            if (!_color.IsByLayer) f.Set("color", _color.Encode());
            if (_linetype != "ByLayer") f.Set("linetype", _linetype);
            if (LineWeight != LineWeight.ByLayer) f.Set("lineweight", (int)LineWeight);
            if (LinetypeScale != 1.0) f.Set("ltscale", LinetypeScale);
            if (!Visible) f.Set("visible", false);
        }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            _layer = f.Str("layer", "0");
            _color = Color.Decode(f.Str("color", "256"));
            _linetype = f.Str("linetype", "ByLayer");
            LineWeight = (LineWeight)f.Int("lineweight", (int)LineWeight.ByLayer);
            LinetypeScale = f.Dbl("ltscale", 1.0);
            Visible = f.Bool("visible", true);
        }

        /// <summary>Extents of a set of points, for subclasses.</summary>
        protected static Extents3d ExtentsOf(IEnumerable<Point3d> points)
        {
            var e = new Extents3d(); var any = false;
            foreach (var p in points) { e.AddPoint(p); any = true; }
            if (!any) throw new Runtime.Exception(ErrorStatus.InvalidExtents);
            return e;
        }
    }
}
