// Stand-in for the CAD host's database types (Autodesk.AutoCAD.DatabaseServices): in-memory objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }
    public enum AttachmentPoint
    {
        TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6,
        BottomLeft = 7, BottomCenter = 8, BottomRight = 9, BaseLeft = 10, BaseCenter = 11, BaseRight = 12,
        BaseAlign = 13, BottomAlign = 14, MiddleAlign = 15, TopAlign = 16, BaseFit = 17, BottomFit = 18,
        MiddleFit = 19, TopFit = 20, BaseMid = 21, BottomMid = 22, MiddleMid = 23, TopMid = 24,
    }
    public enum FlowDirection { LeftToRight = 1, RightToLeft = 2, TopToBottom = 3, BottomToTop = 4, ByStyle = 5 }

    /// <summary>Single-line text. Extents assume characters as wide as WidthFactor × height.</summary>
    public partial class DBText : Entity
    {
        public Point3d Position { get; set; }
        private Point3d _alignmentPoint;
        /// <summary>
        /// For a justification other than left (and than aligned or fitted between two points),
        /// Position follows it as the host's AdjustAlignment puts it: the left baseline's insertion.
        /// </summary>
        public Point3d AlignmentPoint
        {
            get => _alignmentPoint;
            set
            {
                _alignmentPoint = value;
                int h = (int)HorizontalMode, v = (int)VerticalMode;
                if (IsDefaultAlignment || HorizontalMode == TextHorizontalMode.TextAlign || HorizontalMode == TextHorizontalMode.TextFit) return;
                Position = value - Dir * (TextWidth * (h == 2 ? 1 : h == 0 ? 0 : 0.5)) - Up * (Height * (h == 4 || v == 2 ? 0.5 : v == 3 ? 1 : 0));
            }
        }
        public string TextString { get; set; } = "";
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1.0;
        public double Oblique { get; set; }
        public ObjectId TextStyleId { get; set; }
        public string TextStyleName => TextStyleId.Target is TextStyleTableRecord r ? r.Name : "Standard";
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        /// <summary>The justification as one value: it reads and sets HorizontalMode and VerticalMode together.</summary>
        public AttachmentPoint Justify
        {
            get
            {
                int h = (int)HorizontalMode, v = (int)VerticalMode;
                if (h <= 2) return v == 0 ? (AttachmentPoint)(10 + h) : (AttachmentPoint)((3 - v) * 3 + h + 1);
                return (AttachmentPoint)(13 + (h == 3 ? 0 : h == 5 ? 1 : 2) * 4 + v);
            }
            set
            {
                int a = (int)value;
                if (a <= 9) { HorizontalMode = (TextHorizontalMode)((a - 1) % 3); VerticalMode = (TextVerticalMode)(3 - (a - 1) / 3); }
                else if (a <= 12) { HorizontalMode = (TextHorizontalMode)(a - 10); VerticalMode = TextVerticalMode.TextBase; }
                else { int k = a - 13; HorizontalMode = k / 4 == 0 ? TextHorizontalMode.TextAlign : k / 4 == 1 ? TextHorizontalMode.TextFit : TextHorizontalMode.TextMid; VerticalMode = (TextVerticalMode)(k % 4); }
            }
        }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }
        public bool IsMirroredInX { get; set; }
        public bool IsMirroredInY { get; set; }
        public bool IsDefaultAlignment => HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase;
        public void AdjustAlignment(Database db) => AlignmentPoint = IsDefaultAlignment ? Position : AlignmentPoint;
        public void CorrectSpelling() { }
        /// <summary>
        /// Width is estimated as characters × height × WidthFactor × 0.8, so "ABCD" at height 2.5
        /// gives 8. The host measures the font's glyphs instead, and Oblique plays no part here.
        /// </summary>
        internal double TextWidth => TextString.Length * Height * WidthFactor * 0.8;
        private Vector3d Dir => new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0);
        private Vector3d Up => new Vector3d(-Math.Sin(Rotation), Math.Cos(Rotation), 0);
        public override Extents3d GeometricExtents
        {
            get
            {
                Vector3d dir = Dir, up = Up; var p = Position;
                return ExtentsOf(new[] { p, p + dir * TextWidth, p + up * Height, p + dir * TextWidth + up * Height });
            }
        }
        public override void TransformBy(Matrix3d m)
        {
            var dir = m.Apply(Dir);
            Height *= m.GetScale(); Rotation = Math.Atan2(dir.Y, dir.X);
            Position = m.Apply(Position); AlignmentPoint = m.Apply(AlignmentPoint);
        }
        public override void Explode(DBObjectCollection set) => set.Add((DBText)Clone());
        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            f.Set("position", Position); f.Set("text", TextString); f.Set("height", Height);
            if (Rotation != 0) f.Set("rotation", Rotation);
            if (WidthFactor != 1) f.Set("widthfactor", WidthFactor);
            if (!IsDefaultAlignment) { f.Set("halign", (int)HorizontalMode); f.Set("valign", (int)VerticalMode); f.Set("alignment", AlignmentPoint); }
            f.Set("style", TextStyleId);
        }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            Position = f.Pt("position"); TextString = f.Str("text", ""); Height = f.Dbl("height", 2.5); Rotation = f.Dbl("rotation");
            WidthFactor = f.Dbl("widthfactor", 1); HorizontalMode = (TextHorizontalMode)f.Int("halign"); VerticalMode = (TextVerticalMode)f.Int("valign");
            AlignmentPoint = f.Pt("alignment", Position); TextStyleId = f.Id("style");
        }
    }

    /// <summary>Multi-line text; Text is Contents without formatting codes.</summary>
    public partial class MText : Entity
    {
        public Point3d Location { get; set; }
        public string Contents { get; set; } = "";
        public string Text => StripFormatting(Contents);
        public double TextHeight { get; set; } = 2.5;
        /// <summary>
        /// The setter ignores its value, and the getter gives TextHeight times the line count, so
        /// 2.5 with 3 lines gives 7.5. In the host, Height sets and reads the height of the text
        /// frame.
        /// </summary>
        public double Height { get => TextHeight * Math.Max(1, Text.Split('\n').Length); set { } }
        public double Width { get; set; }
        public double ActualWidth => Math.Max(Width, Text.Split('\n').Max(l => l.Length) * TextHeight * 0.8);
        public double ActualHeight => Height;
        public double Rotation { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public FlowDirection FlowDirection { get; set; } = FlowDirection.LeftToRight;
        public ObjectId TextStyleId { get; set; }
        public string TextStyleName => TextStyleId.Target is TextStyleTableRecord r ? r.Name : "Standard";
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public Vector3d Direction => new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0);
        public double LineSpacingFactor { get; set; } = 1.0;
        public bool BackgroundFill { get; set; }
        public double BackgroundScaleFactor { get; set; } = 1.5;
        public bool UseBackgroundColor { get; set; }
        /// <summary>
        /// ContentsRTF and SetContentsRtf pass Contents through unchanged here, while the host
        /// converts between its formatting codes and RTF.
        /// </summary>
        public string ContentsRTF => Contents;
        public void SetContentsRtf(string rtf) => Contents = rtf;
        public static string StripFormatting(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Escaped backslashes and braces stay as text.
            s = s.Replace("\\\\", "\u0001").Replace("\\{", "\u0002").Replace("\\}", "\u0003");
            s = s.Replace("\\P", "\n").Replace("\\~", " ");
            s = Regex.Replace(s, @"\\[ACcFfHhQqTtWw][^;]*;", "");
            s = Regex.Replace(s, @"\\[LlOoKk]", "");
            s = s.Replace("{", "").Replace("}", "");
            return s.Replace("\u0001", "\\").Replace("\u0002", "{").Replace("\u0003", "}");
        }
        public override Extents3d GeometricExtents
        {
            get
            {
                var w = ActualWidth; var h = Height; var p = Location;
                return ExtentsOf(new[] { p, p + new Vector3d(w, 0, 0), p - new Vector3d(0, h, 0), p + new Vector3d(w, -h, 0) });
            }
        }
        public override void TransformBy(Matrix3d m) { Location = m.Apply(Location); TextHeight *= m.GetScale(); Width *= m.GetScale(); }
        public override void Explode(DBObjectCollection set)
        {
            int i = 0;
            foreach (var line in Text.Split('\n'))
                set.Add(new DBText { Position = Location - new Vector3d(0, TextHeight * (1 + 1.5 * i++), 0), TextString = line, Height = TextHeight, Layer = Layer });
        }
        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            f.Set("location", Location); f.Set("contents", Contents); f.Set("height", TextHeight);
            if (Width != 0) f.Set("width", Width);
            if (Rotation != 0) f.Set("rotation", Rotation);
            if (Attachment != AttachmentPoint.TopLeft) f.Set("attachment", (int)Attachment);
            f.Set("style", TextStyleId);
        }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            Location = f.Pt("location"); Contents = f.Str("contents", ""); TextHeight = f.Dbl("height", 2.5); Width = f.Dbl("width");
            Rotation = f.Dbl("rotation"); Attachment = (AttachmentPoint)f.Int("attachment", (int)AttachmentPoint.TopLeft); TextStyleId = f.Id("style");
        }
    }

    public partial class DBPoint : Entity
    {
        public DBPoint() { }
        public DBPoint(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }
        public override Extents3d GeometricExtents => new Extents3d(Position, Position);
        public override void TransformBy(Matrix3d m) => Position = m.Apply(Position);
        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); f.Set("position", Position); }
        protected internal override void LoadFields(DwgFields f) { base.LoadFields(f); Position = f.Pt("position"); }
    }

    /// <summary>An insert of a block definition; its extents and explosion follow the block's entities.</summary>
    public partial class BlockReference : Entity
    {
        internal readonly List<AttributeReference> Attributes = new List<AttributeReference>();
        private ObjectId _block;
        public BlockReference() { }
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; _block = blockTableRecord; }
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public ObjectId BlockTableRecord { get => _block; set => _block = value; }
        public ObjectId DynamicBlockTableRecord => _block;
        /// <summary>
        /// Always null here. The host gives the anonymous block that a changed dynamic block insert
        /// uses.
        /// </summary>
        public ObjectId AnonymousBlockTableRecord => ObjectId.Null;
        public string Name => _block.Target is BlockTableRecord b ? b.Name : "";
        public bool IsDynamicBlock => _block.Target is BlockTableRecord b && b.IsDynamicBlock;
        public AttributeCollection AttributeCollection => new AttributeCollection(this);
        public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection { get; } = new DynamicBlockReferencePropertyCollection();
        public Matrix3d BlockTransform
        {
            get
            {
                var origin = _block.Target is BlockTableRecord b ? b.Origin : Point3d.Origin;
                var s = ScaleFactors;
                var scale = new Matrix3d(new double[] { s.X, 0, 0, 0, 0, s.Y, 0, 0, 0, 0, s.Z, 0, 0, 0, 0, 1 });
                return Matrix3d.Displacement(Position.GetAsVector()) * Matrix3d.Rotation(Rotation, Normal, Point3d.Origin) * scale
                       * Matrix3d.Displacement(-origin.GetAsVector());
            }
            // Setting BlockTransform does nothing here. The host moves, rotates and scales the
            // insert to match the matrix.
            set { }
        }
        /// <summary>
        /// ResetBlock and ConvertToStaticBlock do nothing here. The host resets dynamic properties
        /// to their defaults or turns the insert into a plain block.
        /// </summary>
        public void ResetBlock() { }
        public void ConvertToStaticBlock() { }
        public override Extents3d GeometricExtents
        {
            get
            {
                var pts = new List<Point3d>();
                if (_block.Target is BlockTableRecord b)
                    foreach (var e in b.Entities.Where(x => !x.IsErased && !(x is AttributeDefinition)))
                    {
                        try
                        {
                            var ext = e.GeometricExtents; ext.TransformBy(BlockTransform);
                            pts.Add(ext.MinPoint); pts.Add(ext.MaxPoint);
                        }
                        catch { }
                    }
                foreach (var a in Attributes) { try { var ext = a.GeometricExtents; pts.Add(ext.MinPoint); pts.Add(ext.MaxPoint); } catch { } }
                if (pts.Count == 0) pts.Add(Position);
                return ExtentsOf(pts);
            }
        }
        public override void TransformBy(Matrix3d m)
        {
            var dir = m.Apply(new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0));
            Position = m.Apply(Position);
            var s = m.GetScale(); ScaleFactors = new Scale3d(ScaleFactors.X * s, ScaleFactors.Y * s, ScaleFactors.Z * s);
            Rotation = Math.Atan2(dir.Y, dir.X);
            foreach (var a in Attributes) a.TransformBy(m);
        }
        public override void Explode(DBObjectCollection set)
        {
            if (!(_block.Target is BlockTableRecord b)) return;
            foreach (var e in b.Entities.Where(x => !x.IsErased && !(x is AttributeDefinition)))
            {
                var copy = e.GetTransformedCopy(BlockTransform);
                if (copy.Layer == "0") copy.Layer = Layer;
                set.Add(copy);
            }
        }
        public void ExplodeToOwnerSpace()
        {
            var set = new DBObjectCollection(); Explode(set);
            var owner = (BlockTableRecord)Owner.Target;
            foreach (Entity e in set) owner.AppendEntity(e);
        }
        internal void AppendAttributeInternal(AttributeReference a) { a.OwnerRef = this; Attributes.Add(a); }
        public ObjectId AppendAttribute(AttributeReference a)
        {
            if (Db == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            Db.AddObject(a, ObjectId);
            Attributes.Add(a);
            return a.ObjectId;
        }
        internal override IEnumerable<DBObject> OwnedObjects() => Attributes;
        internal override void RemoveOwned(DBObject child) { if (child is AttributeReference a) Attributes.Remove(a); }
        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            f.Set("block", _block); f.Set("position", Position);
            if (Rotation != 0) f.Set("rotation", Rotation);
            if (ScaleFactors.X != 1 || ScaleFactors.Y != 1 || ScaleFactors.Z != 1) f.Set("scale", new Point3d(ScaleFactors.X, ScaleFactors.Y, ScaleFactors.Z));
            var withHandles = Attributes.Where(a => !a.IsErased).ToList();
            if (withHandles.Count > 0) f.Set("attributes", DwgFields.JoinList(withHandles.Select(a => a.Handle.ToString())));
        }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            _block = f.Has("block") ? f.Id("block") : (Db?.BlockNamed(f.Str("name", "")) ?? ObjectId.Null);
            Position = f.Pt("position"); Rotation = f.Dbl("rotation");
            var s = f.Pt("scale", new Point3d(1, 1, 1)); ScaleFactors = new Scale3d(s.X, s.Y, s.Z);
            Attributes.Clear();
            var list = f.Get("attributes");
            if (!string.IsNullOrEmpty(list))
                foreach (var h in DwgFields.SplitList(list)) if (f.Resolve?.Invoke(h) is AttributeReference a) Attributes.Add(a);
            // hand-written inserts may give attribute values as attr:TAG=value
            foreach (var kv in f.WithPrefix("attr:"))
            {
                var a = new AttributeReference { Tag = kv.Key.Substring(5), TextString = kv.Value, Position = Position, Layer = Layer };
                if (Db != null) { Db.AddObject(a, ObjectId); Attributes.Add(a); }
            }
        }
    }

    public partial class AttributeCollection : IEnumerable<ObjectId>, IEnumerable
    {
        private readonly BlockReference _owner;
        internal AttributeCollection(BlockReference owner) { _owner = owner; }
        public int Count => _owner.Attributes.Count(a => !a.IsErased);
        public ObjectId this[int i] => _owner.Attributes.Where(a => !a.IsErased).ElementAt(i).ObjectId;
        public ObjectId AppendAttribute(AttributeReference a) => _owner.AppendAttribute(a);
        public IEnumerator<ObjectId> GetEnumerator() => _owner.Attributes.Where(a => !a.IsErased).Select(a => a.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class AttributeReference : DBText
    {
        internal BlockReference OwnerRef;
        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }
        public bool IsConstant { get; set; }
        public bool IsMTextAttribute { get; set; }
        public MText MTextAttribute { get; set; }
        public void SetAttributeFromBlock(AttributeDefinition def, Matrix3d blockTransform)
        {
            Tag = def.Tag; TextString = def.TextString; Height = def.Height; Rotation = def.Rotation; Invisible = def.Invisible;
            Position = blockTransform.Apply(def.Position); Layer = def.Layer;
        }
        /// <summary>
        /// Does nothing here. The host updates the attribute from its definition under the given
        /// block transform.
        /// </summary>
        public void SetAttributeFromBlock(Matrix3d blockTransform) { }
        /// <summary>
        /// Does nothing here, so an attribute's MText never follows its settings as it does in the
        /// host.
        /// </summary>
        public void UpdateMTextAttribute() { }
        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); f.Set("tag", Tag); if (Invisible) f.Set("invisible", true); }
        protected internal override void LoadFields(DwgFields f) { base.LoadFields(f); Tag = f.Str("tag", ""); Invisible = f.Bool("invisible"); }
    }

    public partial class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        public string Prompt { get; set; } = "";
        public bool Invisible { get; set; }
        public bool Constant { get; set; }
        public bool Verifiable { get; set; }
        public bool Preset { get; set; }
        public bool IsMTextAttributeDefinition { get; set; }
        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); f.Set("tag", Tag); f.Set("prompt", Prompt); if (Invisible) f.Set("invisible", true); }
        protected internal override void LoadFields(DwgFields f) { base.LoadFields(f); Tag = f.Str("tag", ""); Prompt = f.Str("prompt", ""); Invisible = f.Bool("invisible"); }
    }

    public partial class DynamicBlockReferencePropertyCollection : List<DynamicBlockReferenceProperty> { }
    public partial class DynamicBlockReferenceProperty
    {
        public string PropertyName { get; set; } = "";
        public object Value { get; set; }
        public bool ReadOnly { get; set; }
        public string Description { get; set; } = "";
        /// <summary>
        /// Always empty here, while the host lists the values the property may take.
        /// </summary>
        public object[] GetAllowedValues() => Array.Empty<object>();
    }
}
