// Stand-in for the CAD host's database types (Autodesk.AutoCAD.DatabaseServices): in-memory objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A named-record table: records are looked up by name, case-insensitively.</summary>
    public abstract partial class SymbolTable : DBObject, IEnumerable<ObjectId>, IEnumerable
    {
        internal readonly List<SymbolTableRecord> Records = new List<SymbolTableRecord>();

        public ObjectId this[string name]
        {
            get
            {
                var r = Find(name);
                if (r == null) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "eKeyNotFound: " + name);
                return r.ObjectId;
            }
        }
        public bool Has(string name) => Find(name) != null;
        public bool Has(ObjectId id) => id.Target is SymbolTableRecord r && Records.Contains(r) && !r.IsErased;
        internal SymbolTableRecord Find(string name) =>
            Records.FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        public ObjectId Add(SymbolTableRecord record)
        {
            if (record == null) throw new ArgumentNullException(nameof(record));
            if (string.IsNullOrEmpty(record.Name) && !(record is BlockTableRecord b && b.IsAnonymousCandidate))
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: empty name");
            // A name already in the table throws DuplicateKey in this stub, whereas AutoCAD raises
            // eDuplicateRecordName.
            if (Has(record.Name)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, "eDuplicateKey: " + record.Name);
            Db.TransactionManager.NoteOpenForWrite(this);
            Db.AddObject(record, ObjectId);
            Records.Add(record);
            return record.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() => Records.Where(r => !r.IsErased).Select(r => r.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public SymbolTableEnumerator IncludingErased => new SymbolTableEnumerator(Records.Select(r => r.ObjectId).ToList());
        internal override IEnumerable<DBObject> OwnedObjects() => Records;
        internal override void RemoveOwned(DBObject child) { if (child is SymbolTableRecord r) Records.Remove(r); }
        internal void Adopt(SymbolTableRecord r) { if (!Records.Contains(r)) Records.Add(r); }
    }

    public sealed partial class SymbolTableEnumerator : IEnumerable<ObjectId>, IEnumerator<ObjectId>
    {
        private readonly List<ObjectId> _ids; private int _i = -1;
        internal SymbolTableEnumerator(List<ObjectId> ids) { _ids = ids; }
        public ObjectId Current => _ids[_i];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_i < _ids.Count;
        public void Reset() => _i = -1;
        public void Dispose() { }
        public IEnumerator<ObjectId> GetEnumerator() => _ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _ids.GetEnumerator();
    }

    public abstract partial class SymbolTableRecord : DBObject
    {
        private string _name = "";
        public string Name
        {
            get => _name;
            set
            {
                // Renaming a record to a name another record in the same table already has throws
                // DuplicateKey in this stub, whereas AutoCAD raises eDuplicateRecordName.
                if (Owner.Target is SymbolTable t && t.Find(value) is SymbolTableRecord other && other != this)
                    throw new Runtime.Exception(ErrorStatus.DuplicateKey, "eDuplicateKey: " + value);
                _name = value ?? "";
            }
        }
        public bool IsDependent => _name.Contains("|");
        /// <summary>
        /// IsResolved is fixed at true in this stub, unlike AutoCAD, where a record that depends on
        /// an external reference reports false when that reference did not resolve.
        /// </summary>
        public bool IsResolved => true;
        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); f.Set("name", _name); }
        protected internal override void LoadFields(DwgFields f) { base.LoadFields(f); _name = f.Str("name", ""); }
    }

    public sealed partial class BlockTable : SymbolTable { }
    public sealed partial class LayerTable : SymbolTable
    {
        /// <summary>
        /// GenerateUsageData does nothing in this stub, unlike AutoCAD, where it works out which
        /// layers are in use so that LayerTableRecord.IsUsed can report it.
        /// </summary>
        public void GenerateUsageData() { }
    }
    public sealed partial class TextStyleTable : SymbolTable { }
    public sealed partial class LinetypeTable : SymbolTable { }
    public sealed partial class RegAppTable : SymbolTable { }
    public sealed partial class DimStyleTable : SymbolTable { }
    public sealed partial class UcsTable : SymbolTable { }
    public sealed partial class ViewTable : SymbolTable { }
    public sealed partial class ViewportTable : SymbolTable { }

    public sealed partial class RegAppTableRecord : SymbolTableRecord { }

    public sealed partial class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsLocked { get; set; }
        public bool IsPlottable { get; set; } = true;
        public bool IsHidden { get; set; }
        /// <summary>
        /// IsUsed is fixed at true in this stub, unlike AutoCAD, where it tells whether anything
        /// references the layer once LayerTable.GenerateUsageData has run.
        /// </summary>
        public bool IsUsed => true;
        public ObjectId LinetypeObjectId { get => Db?.LinetypeNamed(LinetypeName) ?? ObjectId.Null; set { if (value.Target is SymbolTableRecord r) LinetypeName = r.Name; } }
        internal string LinetypeName { get; set; } = "Continuous";
        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
        public string Description { get; set; } = "";
        public Transparency Transparency { get; set; }
        public string PlotStyleName { get; set; } = "Normal";
        public bool ViewportVisibilityDefault { get; set; }
        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            f.Set("color", Color.Encode());
            if (IsOff) f.Set("off", true);
            if (IsFrozen) f.Set("frozen", true);
            if (IsLocked) f.Set("locked", true);
            if (!IsPlottable) f.Set("plot", false);
            if (LinetypeName != "Continuous") f.Set("linetype", LinetypeName);
            if (LineWeight != LineWeight.ByLineWeightDefault) f.Set("lineweight", (int)LineWeight);
            if (Description.Length > 0) f.Set("description", Description);
        }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            Color = Color.Decode(f.Str("color", "7"));
            IsOff = f.Bool("off"); IsFrozen = f.Bool("frozen"); IsLocked = f.Bool("locked"); IsPlottable = f.Bool("plot", true);
            LinetypeName = f.Str("linetype", "Continuous");
            LineWeight = (LineWeight)f.Int("lineweight", (int)LineWeight.ByLineWeightDefault);
            Description = f.Str("description", "");
        }
    }

    public sealed partial class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = "txt";
        public string BigFontFileName { get; set; } = "";
        public double TextSize { get; set; }
        public double XScale { get; set; } = 1.0;
        public double ObliquingAngle { get; set; }
        public double PriorSize { get; set; } = 2.5;
        public bool IsShapeFile { get; set; }
        public bool IsVertical { get; set; }
        public Autodesk.AutoCAD.GraphicsInterface.FontDescriptor Font { get; set; }
        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); f.Set("font", FileName); if (TextSize != 0) f.Set("size", TextSize); if (XScale != 1) f.Set("xscale", XScale); }
        protected internal override void LoadFields(DwgFields f) { base.LoadFields(f); FileName = f.Str("font", "txt"); TextSize = f.Dbl("size"); XScale = f.Dbl("xscale", 1); }
    }

    public sealed partial class LinetypeTableRecord : SymbolTableRecord
    {
        public string AsciiDescription { get; set; } = "";
        public string Comments { get => AsciiDescription; set => AsciiDescription = value; }
        public double PatternLength { get; set; }
        public int NumDashes { get; set; }
        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); if (AsciiDescription.Length > 0) f.Set("description", AsciiDescription); }
        protected internal override void LoadFields(DwgFields f) { base.LoadFields(f); AsciiDescription = f.Str("description", ""); }
    }

    public sealed partial class DimStyleTableRecord : SymbolTableRecord
    {
        public double Dimscale { get; set; } = 1.0;
        public double Dimtxt { get; set; } = 2.5;
        public double Dimasz { get; set; } = 2.5;
        public int Dimdec { get; set; } = 2;
        public ObjectId Dimtxsty { get; set; }
        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); f.Set("dimscale", Dimscale); f.Set("dimtxt", Dimtxt); }
        protected internal override void LoadFields(DwgFields f) { base.LoadFields(f); Dimscale = f.Dbl("dimscale", 1); Dimtxt = f.Dbl("dimtxt", 2.5); }
    }

    public sealed partial class UcsTableRecord : SymbolTableRecord
    {
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; } = Vector3d.XAxis;
        public Vector3d YAxis { get; set; } = Vector3d.YAxis;
        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); f.Set("origin", Origin); f.Set("xaxis", XAxis); f.Set("yaxis", YAxis); }
        protected internal override void LoadFields(DwgFields f) { base.LoadFields(f); Origin = f.Pt("origin"); XAxis = f.Vec("xaxis", Vector3d.XAxis); YAxis = f.Vec("yaxis", Vector3d.YAxis); }
    }

    public abstract partial class AbstractViewTableRecord : SymbolTableRecord
    {
        public Point2d CenterPoint { get; set; }
        public double Height { get; set; } = 100;
        public double Width { get; set; } = 100;
        public Point3d Target { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double ViewTwist { get; set; }
        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); f.Set("center", new Point3d(CenterPoint.X, CenterPoint.Y, 0)); f.Set("height", Height); f.Set("width", Width); }
        protected internal override void LoadFields(DwgFields f) { base.LoadFields(f); var c = f.Pt("center"); CenterPoint = new Point2d(c.X, c.Y); Height = f.Dbl("height", 100); Width = f.Dbl("width", 100); }
    }
    public sealed partial class ViewTableRecord : AbstractViewTableRecord { }
    public sealed partial class ViewportTableRecord : AbstractViewTableRecord { }

    /// <summary>A block definition (model space, paper space, or a named block) holding entities.</summary>
    public partial class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        internal readonly List<Entity> Entities = new List<Entity>();
        internal bool IsAnonymousCandidate => false;

        public Point3d Origin { get; set; }
        public string Comments { get; set; } = "";
        public bool IsLayout => Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) || Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);
        public bool IsAnonymous => Name.StartsWith("*", StringComparison.Ordinal) && !IsLayout;
        public bool IsFromExternalReference { get; set; }
        public bool IsFromOverlayReference { get; set; }
        public bool IsDynamicBlock { get; set; }
        public bool HasAttributeDefinitions => Entities.Any(e => e is AttributeDefinition && !e.IsErased);
        public bool Explodable { get; set; } = true;
        public string PathName { get; set; } = "";
        public ObjectId LayoutId { get; set; }
        public UnitsValue Units { get; set; }
        public BlockScaling BlockScaling { get; set; }

        public ObjectId AppendEntity(Entity entity)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            // An entity that already belongs to a database throws InvalidInput in this stub,
            // whereas AutoCAD reports eAlreadyInDb.
            if (entity.Db != null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "entity already in a database");
            if (Db == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            Db.TransactionManager.NoteOpenForWrite(this);
            Db.AddObject(entity, ObjectId);
            Entities.Add(entity);
            Db.RaiseAppended(entity);
            return entity.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() => Entities.Where(e => !e.IsErased).Select(e => e.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public SymbolTableEnumerator IncludingErased => new SymbolTableEnumerator(Entities.Select(e => e.ObjectId).ToList());
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity) =>
            new ObjectIdCollection(Db == null ? Enumerable.Empty<ObjectId>() :
                Db.AllObjects().OfType<BlockReference>().Where(r => !r.IsErased && r.BlockTableRecord == ObjectId).Select(r => r.ObjectId));
        /// <summary>
        /// The collection is always empty in this stub, unlike AutoCAD, which lists the anonymous
        /// blocks made from a dynamic block definition.
        /// </summary>
        public ObjectIdCollection GetAnonymousBlockIds() => new ObjectIdCollection();
        /// <summary>
        /// UpdateAnonymousBlocks does nothing in this stub, unlike AutoCAD, which brings a dynamic
        /// block's anonymous blocks in line with their definition.
        /// </summary>
        public void UpdateAnonymousBlocks() { }

        internal override IEnumerable<DBObject> OwnedObjects() => Entities;
        internal override void RemoveOwned(DBObject child) { if (child is Entity e) Entities.Remove(e); }
        internal void Adopt(Entity e) { if (!Entities.Contains(e)) Entities.Add(e); }

        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            if (Origin != Point3d.Origin) f.Set("base", Origin);
            if (Comments.Length > 0) f.Set("comments", Comments);
            if (IsDynamicBlock) f.Set("dynamic", true);
            if (IsFromExternalReference) { f.Set("xref", PathName); f.Set("xrefstatus", (int)XrefStatus); }
        }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            Origin = f.Pt("base");
            Comments = f.Str("comments", "");
            IsDynamicBlock = f.Bool("dynamic");
            IsFromExternalReference = f.Has("xref");
            PathName = f.Str("xref", "");
            XrefStatus = (XrefStatus)f.Int("xrefstatus");
        }
    }
    public enum BlockScaling { Any = 0, Uniform = 1 }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public partial struct FontDescriptor
    {
        public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily)
        { TypeFace = typeFace; Bold = bold; Italic = italic; CharacterSet = characterSet; PitchAndFamily = pitchAndFamily; }
        public string TypeFace { get; }
        public bool Bold { get; }
        public bool Italic { get; }
        public int CharacterSet { get; }
        public int PitchAndFamily { get; }
    }
}
