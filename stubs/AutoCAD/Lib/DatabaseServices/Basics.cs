// Stand-in for the CAD host's database types (Autodesk.AutoCAD.DatabaseServices): in-memory objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }
    public enum FileOpenMode { OpenForReadAndReadShare = 1, OpenForReadAndWriteNoShare = 2, OpenForReadAndAllShare = 3, OpenTryForReadShare = 4 }
    public enum DwgVersion { Current = 33, AC1015 = 23, AC1018 = 25, AC1021 = 27, AC1024 = 29, AC1027 = 31, AC1032 = 33, Newest = 33, MC0To0 = 0 }
    public enum UnitsValue
    {
        Undefined = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7,
        MicroInches = 8, Mils = 9, Yards = 10, Angstroms = 11, Nanometers = 12, Microns = 13, Decimeters = 14,
        Dekameters = 15, Hectometers = 16, Gigameters = 17, Astronomical = 18, LightYears = 19, Parsecs = 20,
    }
    public enum LineWeight
    {
        LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9, LineWeight013 = 13, LineWeight015 = 15, LineWeight018 = 18,
        LineWeight020 = 20, LineWeight025 = 25, LineWeight030 = 30, LineWeight035 = 35, LineWeight040 = 40, LineWeight050 = 50,
        LineWeight053 = 53, LineWeight060 = 60, LineWeight070 = 70, LineWeight080 = 80, LineWeight090 = 90, LineWeight100 = 100,
        LineWeight106 = 106, LineWeight120 = 120, LineWeight140 = 140, LineWeight158 = 158, LineWeight200 = 200, LineWeight211 = 211,
        ByLayer = -1, ByBlock = -2, ByLineWeightDefault = -3,
    }

    public enum DxfCode
    {
        Invalid = -9999, XDictionary = -6, PReactors = -5, Operator = -4, XDataStart = -3, FirstEntityId = -2, HeaderId = -2, End = -1,
        Start = 0, Text = 1, XRefPath = 1, ShapeName = 2, BlockName = 2, AttributeTag = 2, SymbolTableName = 2, MlineStyleName = 2,
        SymbolTableRecordName = 2, AttributePrompt = 3, DimStyleName = 3, LinetypeProse = 3, TextFontFile = 3, Description = 3,
        DimPostString = 3, TextBigFontFile = 4, DimensionAlternativePrefixSuffix = 4, CLShapeName = 4, SymbolTableRecordComments = 4,
        Handle = 5, DimensionBlock = 5, LinetypeName = 6, DimBlk1 = 6, TextStyleName = 7, DimBlk2 = 7, LayerName = 8, CLShapeText = 9,
        XCoordinate = 10, YCoordinate = 20, ZCoordinate = 30, Elevation = 38, Thickness = 39, Real = 40, TxtSize = 40,
        TxtStyleXScale = 41, ViewWidth = 41, TxtStylePSize = 42, ViewLensLength = 42, ViewFrontClip = 43, ViewBackClip = 44,
        ShapeXOffset = 44, ShapeYOffset = 45, ViewHeight = 45, ShapeScale = 46, PixelScale = 47, LinetypeScale = 48, DashLength = 49,
        MlineOffset = 49, LinetypeElement = 49, Angle = 50, ViewportSnapAngle = 50, ViewportTwist = 51, Visibility = 60,
        LayerLinetype = 6, Color = 62, HasSubentities = 66, ViewportVisibility = 67, ViewportActive = 68, ViewportNumber = 69,
        Int16 = 70, ViewMode = 71, TxtStyleFlags = 71, RegAppFlags = 71, CircleSides = 72, LinetypeAlign = 72, ViewportZoom = 73,
        LinetypePdc = 73, ViewportIcon = 74, ViewportSnap = 75, ViewportGrid = 76, ViewportSnapStyle = 77, ViewportSnapPair = 78,
        Int32 = 90, VertexIdentifier = 91, Subclass = 100, EmbeddedObjectStart = 101, ControlString = 102, DimVarHandle = 105,
        UcsOrg = 110, UcsOrientationX = 111, UcsOrientationY = 112, XReal = 140, ViewBrightness = 141, ViewContrast = 142,
        Int64 = 160, XInt16 = 170, NormalX = 210, NormalY = 220, NormalZ = 230, XXInt16 = 270, Int8 = 280, RenderMode = 281,
        Bool = 290, XTextString = 300, BinaryChunk = 310, ArbitraryHandle = 320, SoftPointerId = 330, HardPointerId = 340,
        SoftOwnershipId = 350, HardOwnershipId = 360, LineWeight = 370, PlotStyleNameType = 380, PlotStyleNameId = 390,
        ExtendedInt16 = 400, LayoutName = 410, ColorRgb = 420, ColorName = 430, Alpha = 440, GradientObjType = 450,
        GradientPatType = 451, GradientTintType = 452, GradientColCount = 453, GradientAngle = 460, GradientShift = 461,
        GradientTintVal = 462, GradientColVal = 463, GradientName = 470, Comment = 999,
        ExtendedDataAsciiString = 1000, ExtendedDataRegAppName = 1001, ExtendedDataControlString = 1002,
        ExtendedDataLayerName = 1003, ExtendedDataBinaryChunk = 1004, ExtendedDataHandle = 1005, ExtendedDataXCoordinate = 1010,
        ExtendedDataWorldXCoordinate = 1011, ExtendedDataWorldXDisp = 1012, ExtendedDataWorldXDir = 1013,
        ExtendedDataYCoordinate = 1020, ExtendedDataWorldYCoordinate = 1021, ExtendedDataWorldYDisp = 1022,
        ExtendedDataWorldYDir = 1023, ExtendedDataZCoordinate = 1030, ExtendedDataWorldZCoordinate = 1031,
        ExtendedDataWorldZDisp = 1032, ExtendedDataWorldZDir = 1033, ExtendedDataReal = 1040, ExtendedDataDist = 1041,
        ExtendedDataScale = 1042, ExtendedDataInteger16 = 1070, ExtendedDataInteger32 = 1071, ExtendedInt32 = 1071,
    }

    /// <summary>A database handle: the object's number, shown in hexadecimal.</summary>
    public partial struct Handle : IEquatable<Handle>
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
        public static bool operator ==(Handle a, Handle b) => a.Value == b.Value;
        public static bool operator !=(Handle a, Handle b) => a.Value != b.Value;
        public bool Equals(Handle o) => Value == o.Value;
        public override bool Equals(object o) => o is Handle h && h.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public static Handle Parse(string hex) => new Handle(long.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture));
    }

    /// <summary>Points at an object of a database; two ids are equal when they name the same object.</summary>
    public partial struct ObjectId : IEquatable<ObjectId>, IComparable<ObjectId>
    {
        internal readonly DBObject Target;
        internal ObjectId(DBObject target) { Target = target; }
        public static ObjectId Null => default;
        public bool IsNull => Target == null;
        public bool IsValid => Target != null;
        public bool IsErased => Target != null && Target.IsErased;
        /// <summary>
        /// Only the object's own erased flag counts in this stub; in AutoCAD an object is also
        /// effectively erased when an owner above it is erased.
        /// </summary>
        public bool IsEffectivelyErased => IsErased;
        public bool IsResident => Target != null;
        public bool IsWellBehaved => Target != null;
        public Database Database => Target?.Database;
        /// <summary>
        /// This is always the same database as Database here, whereas AutoCAD gives the drawing
        /// that an xref-bound object came from.
        /// </summary>
        public Database OriginalDatabase => Target?.Database;
        public Handle Handle => Target == null ? default : Target.Handle;
        public RXClass ObjectClass => Target == null ? null : RXClass.GetClass(Target.GetType());
        /// <summary>
        /// This is built from the handle's number in this stub, while in AutoCAD it is the address
        /// of the native object id, so values here are small and repeat across databases that share
        /// handles.
        /// </summary>
        public IntPtr OldIdPtr => new IntPtr(Handle.Value);
        public long OldId => Handle.Value;
        public DBObject GetObject(OpenMode mode) => GetObject(mode, false, false);
        public DBObject GetObject(OpenMode mode, bool openErased) => GetObject(mode, openErased, false);
        /// <summary>
        /// This gives the object straight away, with no transaction needed and
        /// forceOpenOnLockedLayer ignored; AutoCAD opens it through the top transaction, throws
        /// when none is active, and refuses write access on a locked layer unless forced. Write
        /// opens are only noted with the database's transaction manager, when there is one.
        /// </summary>
        public DBObject GetObject(OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (Target == null) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            if (Target.IsErased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased);
            var tm = Target.Database?.TransactionManager;
            if (tm != null && mode == OpenMode.ForWrite) tm.NoteOpenForWrite(Target);
            Target.OpenedFor(mode);
            return Target;
        }
        /// <summary>
        /// These obsolete opens behave exactly like GetObject here, with no Close needed; in
        /// AutoCAD they open the object outside any transaction, and it must be closed again.
        /// </summary>
        [Obsolete] public DBObject Open(OpenMode mode) => GetObject(mode);
        [Obsolete] public DBObject Open(OpenMode mode, bool openErased) => GetObject(mode, openErased);
        [Obsolete] public DBObject Open(OpenMode mode, bool openErased, bool forceOpenOnLockedLayer) => GetObject(mode, openErased);
        public static bool operator ==(ObjectId a, ObjectId b) => ReferenceEquals(a.Target, b.Target);
        public static bool operator !=(ObjectId a, ObjectId b) => !ReferenceEquals(a.Target, b.Target);
        public static bool operator <(ObjectId a, ObjectId b) => a.Handle.Value < b.Handle.Value;
        public static bool operator >(ObjectId a, ObjectId b) => a.Handle.Value > b.Handle.Value;
        public bool Equals(ObjectId o) => ReferenceEquals(Target, o.Target);
        public override bool Equals(object o) => o is ObjectId id && ReferenceEquals(Target, id.Target);
        public override int GetHashCode() => Target == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Target);
        public int CompareTo(ObjectId o) => Handle.Value.CompareTo(o.Handle.Value);
        /// <summary>
        /// This shows the handle's number in decimal, unlike AutoCAD, which shows the native id's
        /// value.
        /// </summary>
        public override string ToString() => "(" + Handle.Value + ")";
    }

    public partial class ObjectIdCollection : IList<ObjectId>, IList, IDisposable
    {
        private readonly List<ObjectId> _items = new List<ObjectId>();
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) { _items.AddRange(ids); }
        public ObjectIdCollection(IEnumerable<ObjectId> ids) { _items.AddRange(ids); }
        public ObjectId this[int i] { get => _items[i]; set => _items[i] = value; }
        object IList.this[int i] { get => _items[i]; set => _items[i] = (ObjectId)value; }
        public int Count => _items.Count;
        public bool IsReadOnly => false;
        public bool IsFixedSize => false;
        public bool IsSynchronized => false;
        public object SyncRoot => this;
        public int Add(ObjectId id) { _items.Add(id); return _items.Count - 1; }
        void ICollection<ObjectId>.Add(ObjectId id) => _items.Add(id);
        int IList.Add(object v) => Add((ObjectId)v);
        public void AddRange(IEnumerable<ObjectId> ids) => _items.AddRange(ids);
        public void Clear() => _items.Clear();
        public bool Contains(ObjectId id) => _items.Contains(id);
        bool IList.Contains(object v) => v is ObjectId id && _items.Contains(id);
        public void CopyTo(ObjectId[] a, int i) => _items.CopyTo(a, i);
        void ICollection.CopyTo(Array a, int i) => ((ICollection)_items).CopyTo(a, i);
        public int IndexOf(ObjectId id) => _items.IndexOf(id);
        int IList.IndexOf(object v) => v is ObjectId id ? _items.IndexOf(id) : -1;
        public void Insert(int i, ObjectId id) => _items.Insert(i, id);
        void IList.Insert(int i, object v) => _items.Insert(i, (ObjectId)v);
        public bool Remove(ObjectId id) => _items.Remove(id);
        void IList.Remove(object v) { if (v is ObjectId id) _items.Remove(id); }
        public void RemoveAt(int i) => _items.RemoveAt(i);
        public IEnumerator<ObjectId> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
        public void Dispose() { }
    }

    public partial class DBObjectCollection : System.Collections.ObjectModel.Collection<DBObject>, IDisposable
    {
        public void Dispose() { }
    }

    /// <summary>One (code, value) pair of XData, an Xrecord or a selection filter.</summary>
    public partial struct TypedValue : IEquatable<TypedValue>
    {
        public TypedValue(int typeCode) { TypeCode = (short)typeCode; Value = null; }
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
        public bool Equals(TypedValue o) => TypeCode == o.TypeCode && Equals(Value, o.Value);
        public override bool Equals(object o) => o is TypedValue t && Equals(t);
        public override int GetHashCode() => TypeCode ^ (Value?.GetHashCode() ?? 0);
        public static bool operator ==(TypedValue a, TypedValue b) => a.Equals(b);
        public static bool operator !=(TypedValue a, TypedValue b) => !a.Equals(b);
        public override string ToString() => "(" + TypeCode + "," + Convert.ToString(Value, CultureInfo.InvariantCulture) + ")";
    }

    public partial class ResultBuffer : DisposableWrapper, IEnumerable<TypedValue>, IEnumerable
    {
        private readonly List<TypedValue> _values = new List<TypedValue>();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { if (values != null) _values.AddRange(values); }
        public void Add(TypedValue value) => _values.Add(value);
        public void Add(object value) => _values.Add((TypedValue)value);
        public TypedValue[] AsArray() => _values.ToArray();
        public ResultBufferEnumerator GetEnumerator() => new ResultBufferEnumerator(_values);
        IEnumerator<TypedValue> IEnumerable<TypedValue>.GetEnumerator() => _values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _values.GetEnumerator();
        public ResultBufferEnumerator GetEnumeratorTyped() => new ResultBufferEnumerator(_values);
        internal ResultBuffer CloneBuffer() => new ResultBuffer(_values.ToArray());
        public override string ToString() => string.Join(",", _values);
    }

    public sealed partial class ResultBufferEnumerator : IEnumerator<TypedValue>
    {
        private readonly List<TypedValue> _values; private int _i = -1;
        internal ResultBufferEnumerator(List<TypedValue> values) { _values = values; }
        public TypedValue Current => _values[_i];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_i < _values.Count;
        public void Reset() => _i = -1;
        public void Dispose() { }
    }

    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);
    public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);
    public partial class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(DBObject dbObject) { DBObject = dbObject; }
        public DBObject DBObject { get; }
    }
    public partial class ObjectErasedEventArgs : EventArgs
    {
        public ObjectErasedEventArgs(DBObject dbObject, bool erased) { DBObject = dbObject; Erased = erased; }
        public DBObject DBObject { get; }
        public bool Erased { get; }
    }

    /// <summary>Which working database new objects default to.</summary>
    public abstract partial class HostApplicationServices
    {
        private static Database _working;
        public static Database WorkingDatabase
        {
            get => _working ?? ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
            set => _working = value;
        }
        public static HostApplicationServices Current { get; } = new DefaultServices();
        /// <summary>
        /// This only checks the name as given, resolved against the process's current folder, and
        /// ignores the database and hint; AutoCAD also searches its support paths and the drawing's
        /// folder.
        /// </summary>
        public virtual string FindFile(string fileName, Database database, FindFileHint hint) =>
            System.IO.File.Exists(fileName) ? System.IO.Path.GetFullPath(fileName) : throw new Runtime.Exception(ErrorStatus.FileNotFound);
        private sealed class DefaultServices : HostApplicationServices { }
    }
    public enum FindFileHint { Default = 0, FontFile = 1, CompiledShapeFile = 2, TrueTypeFontFile = 3, EmbeddedImageFile = 4, XRefDrawing = 5, PatternFile = 6, ArxApplication = 7, FontMapFile = 8, UnderlayFile = 9 }

    public static partial class SymbolUtilityServices
    {
        public const string LayerZeroName = "0";
        public static ObjectId GetBlockModelSpaceId(Database db) => db.ModelSpaceRecord.ObjectId;
        public static ObjectId GetBlockPaperSpaceId(Database db) => db.PaperSpaceRecord.ObjectId;
        public static ObjectId GetLayerZeroId(Database db) => db.LayerZero.ObjectId;
        public static ObjectId GetLinetypeContinuousId(Database db) => db.LinetypeNamed("Continuous");
        public static ObjectId GetLinetypeByLayerId(Database db) => db.LinetypeNamed("ByLayer");
        public static ObjectId GetLinetypeByBlockId(Database db) => db.LinetypeNamed("ByBlock");
        public static ObjectId GetTextStyleStandardId(Database db) => db.TextStyleStandard.ObjectId;
        public static bool IsBlockModelSpaceName(string name) => string.Equals(name, BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase);
        public static bool IsBlockPaperSpaceName(string name) => name != null && name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);
        public static bool IsLayerZeroName(string name) => name == "0";
        public static void ValidateSymbolName(string name, bool allowVerticalBar)
        {
            if (string.IsNullOrEmpty(name) || name.IndexOfAny("<>/\\\":;?*=`".ToCharArray()) >= 0 || (!allowVerticalBar && name.Contains("|")))
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "invalid symbol name: " + name);
        }
        public static string RepairSymbolName(string name, bool allowVerticalBar)
        {
            var chars = name.ToCharArray();
            for (int i = 0; i < chars.Length; i++) if ("<>/\\\":;?*=`".IndexOf(chars[i]) >= 0 || (!allowVerticalBar && chars[i] == '|')) chars[i] = '_';
            return new string(chars);
        }
    }
}
