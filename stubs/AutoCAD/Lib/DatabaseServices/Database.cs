// Stand-in for the CAD host's database types (Autodesk.AutoCAD.DatabaseServices): in-memory objects.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// A drawing held in memory: symbol tables, the named-object dictionary and every object by
    /// handle. ReadDwgFile/SaveAs use the stand-in's plain text format, whatever the file's
    /// extension.
    /// </summary>
    public partial class Database : DisposableWrapper
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _nextHandle = 1;
        private ObjectId _clayer;

        public Database() : this(true, true) { }
        /// <summary>
        /// The noDocument argument is ignored, so the database is never tied to a document. In
        /// AutoCAD, passing false associates the new database with the current document.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            if (buildDefaultDrawing) BuildDefaults();
        }

        public TransactionManager TransactionManager { get; }
        public string Filename { get; internal set; } = "";
        public string OriginalFileName => Filename;
        public ObjectId BlockTableId { get; private set; }
        public ObjectId LayerTableId { get; private set; }
        public ObjectId TextStyleTableId { get; private set; }
        public ObjectId LinetypeTableId { get; private set; }
        public ObjectId RegAppTableId { get; private set; }
        public ObjectId DimStyleTableId { get; private set; }
        public ObjectId UcsTableId { get; private set; }
        public ObjectId ViewTableId { get; private set; }
        public ObjectId ViewportTableId { get; private set; }
        public ObjectId NamedObjectsDictionaryId { get; private set; }
        public ObjectId GroupDictionaryId => NodEntry("ACAD_GROUP");
        public ObjectId LayoutDictionaryId => NodEntry("ACAD_LAYOUT");
        public ObjectId MLeaderStyleDictionaryId => NodEntry("ACAD_MLEADERSTYLE");
        public ObjectId TableStyleDictionaryId => NodEntry("ACAD_TABLESTYLE");
        public ObjectId VisualStyleDictionaryId => NodEntry("ACAD_VISUALSTYLE");
        public ObjectId CurrentSpaceId => TileMode ? ModelSpaceRecord.ObjectId : (CurrentPaperSpace ?? PaperSpaceRecord).ObjectId;
        public bool TileMode { get; set; } = true;

        // ---------- header variables ----------
        public UnitsValue Insunits { get; set; } = UnitsValue.Millimeters;
        public ObjectId Clayer { get => _clayer.IsNull ? LayerZero.ObjectId : _clayer; set => _clayer = value; }
        internal string ClayerName => Clayer.Target is LayerTableRecord r ? r.Name : "0";
        public ObjectId Textstyle { get; set; }
        public ObjectId Celtype { get; set; }
        public ObjectId Dimstyle { get; set; }
        public ObjectId Tablestyle { get; set; }
        public ObjectId MLeaderstyle { get; set; }
        public double Ltscale { get; set; } = 1.0;
        public double Textsize { get; set; } = 2.5;
        public double Dimscale { get; set; } = 1.0;
        public int Lunits { get; set; } = 2;
        public int Luprec { get; set; } = 4;
        public int Aunits { get; set; }
        public int Auprec { get; set; }
        public int Pdmode { get; set; }
        public double Pdsize { get; set; }
        public MeasurementValue Measurement { get; set; } = MeasurementValue.Metric;
        public Point2d Limmin { get; set; } = new Point2d(0, 0);
        public Point2d Limmax { get; set; } = new Point2d(420, 297);
        public Point2d Plimmin { get; set; }
        public Point2d Plimmax { get; set; } = new Point2d(12, 9);
        public Point3d Ucsorg { get; set; } = Point3d.Origin;
        public Vector3d Ucsxdir { get; set; } = Vector3d.XAxis;
        public Vector3d Ucsydir { get; set; } = Vector3d.YAxis;
        public ObjectId Ucsname { get; set; }
        public string FingerprintGuid { get; set; } = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
        public string VersionGuid { get; set; } = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
        /// <summary>
        /// Extmin and Extmax are recomputed from the non-erased model-space entities on every read.
        /// AutoCAD instead keeps them as stored header values that UpdateExt refreshes, which is
        /// why UpdateExt is empty here.
        /// </summary>
        public Point3d Extmin => ExtentsOfModel().MinPoint;
        public Point3d Extmax => ExtentsOfModel().MaxPoint;
        public void UpdateExt(bool bBestFit) { }

        public event ObjectEventHandler ObjectAppended;
        public event ObjectEventHandler ObjectModified;
        public event ObjectErasedEventHandler ObjectErased;
        internal void RaiseAppended(DBObject o) => ObjectAppended?.Invoke(this, new ObjectEventArgs(o));
        internal void RaiseModified(DBObject o) => ObjectModified?.Invoke(this, new ObjectEventArgs(o));
        internal void RaiseErased(DBObject o, bool erased) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(o, erased));

        // ---------- objects ----------

        /// <summary>Gives the object a handle and puts it in this database under the owner.</summary>
        internal void AddObject(DBObject o, ObjectId owner)
        {
            o.Db = this;
            if (o.HandleValue == 0 || _objects.ContainsKey(o.HandleValue)) o.HandleValue = _nextHandle++;
            else if (o.HandleValue >= _nextHandle) _nextHandle = o.HandleValue + 1;
            o.Owner = owner;
            _objects[o.HandleValue] = o;
            TransactionManager.NoteAdded(o);
        }

        internal DBObject ByHandle(string hex) =>
            long.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v) && _objects.TryGetValue(v, out var o) ? o : null;
        internal IEnumerable<DBObject> AllObjects() => _objects.Values.ToList();

        /// <summary>
        /// The createIfNotFound flag is ignored, so an unknown handle always throws. In AutoCAD,
        /// passing true creates an id for that handle.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int reserved)
        {
            if (_objects.TryGetValue(objHandle.Value, out var o)) return o.ObjectId;
            throw new Runtime.Exception(ErrorStatus.InvalidInput, "eUnknownHandle: " + objHandle);
        }
        public bool TryGetObjectId(Handle objHandle, out ObjectId id)
        {
            id = _objects.TryGetValue(objHandle.Value, out var o) ? o.ObjectId : ObjectId.Null;
            return !id.IsNull;
        }

        private T Table<T>(ObjectId id) where T : SymbolTable => (T)id.Target;
        internal BlockTableRecord ModelSpaceRecord => (BlockTableRecord)Table<BlockTable>(BlockTableId).Find(BlockTableRecord.ModelSpace);
        internal BlockTableRecord PaperSpaceRecord => (BlockTableRecord)Table<BlockTable>(BlockTableId).Find(BlockTableRecord.PaperSpace) ?? ModelSpaceRecord;
        internal LayerTableRecord LayerZero => (LayerTableRecord)Table<LayerTable>(LayerTableId).Find("0");
        internal TextStyleTableRecord TextStyleStandard => (TextStyleTableRecord)Table<TextStyleTable>(TextStyleTableId).Find("Standard");
        internal bool LayerExists(string name) => Table<LayerTable>(LayerTableId).Has(name);
        internal ObjectId LayerNamed(string name) => Table<LayerTable>(LayerTableId).Find(name)?.ObjectId ?? ObjectId.Null;
        internal ObjectId LinetypeNamed(string name) => Table<LinetypeTable>(LinetypeTableId).Find(name)?.ObjectId ?? ObjectId.Null;
        internal ObjectId BlockNamed(string name) => Table<BlockTable>(BlockTableId).Find(name)?.ObjectId ?? ObjectId.Null;
        internal bool RegAppExists(string name) => Table<RegAppTable>(RegAppTableId).Has(name);
        private ObjectId NodEntry(string key)
        {
            var nod = (DBDictionary)NamedObjectsDictionaryId.Target;
            return nod.Contains(key) ? nod.GetAt(key) : ObjectId.Null;
        }

        private Extents3d ExtentsOfModel()
        {
            var e = new Extents3d(); var any = false;
            foreach (var ent in ModelSpaceRecord.Entities)
            {
                if (ent.IsErased) continue;
                try { e.AddExtents(ent.GeometricExtents); any = true; } catch { }
            }
            // An empty model space gives both extents at the origin. AutoCAD reports an empty
            // drawing with inverted extents of about 1e20 and -1e20.
            return any ? e : new Extents3d(Point3d.Origin, Point3d.Origin);
        }

        // ---------- the default drawing ----------

        private T NewRoot<T>() where T : DBObject, new() { var t = new T(); AddObject(t, ObjectId.Null); return t; }
        private static T Named<T>(string name) where T : SymbolTableRecord, new() => new T { Name = name };

        private void BuildDefaults()
        {
            BlockTableId = NewRoot<BlockTable>().ObjectId;
            LayerTableId = NewRoot<LayerTable>().ObjectId;
            TextStyleTableId = NewRoot<TextStyleTable>().ObjectId;
            LinetypeTableId = NewRoot<LinetypeTable>().ObjectId;
            RegAppTableId = NewRoot<RegAppTable>().ObjectId;
            DimStyleTableId = NewRoot<DimStyleTable>().ObjectId;
            UcsTableId = NewRoot<UcsTable>().ObjectId;
            ViewTableId = NewRoot<ViewTable>().ObjectId;
            ViewportTableId = NewRoot<ViewportTable>().ObjectId;
            NamedObjectsDictionaryId = NewRoot<DBDictionary>().ObjectId;
            var bt = (BlockTable)BlockTableId.Target;
            bt.Add(Named<BlockTableRecord>(BlockTableRecord.ModelSpace));
            bt.Add(Named<BlockTableRecord>(BlockTableRecord.PaperSpace));
            ((LayerTable)LayerTableId.Target).Add(Named<LayerTableRecord>("0"));
            ((TextStyleTable)TextStyleTableId.Target).Add(Named<TextStyleTableRecord>("Standard"));
            var lt = (LinetypeTable)LinetypeTableId.Target;
            lt.Add(Named<LinetypeTableRecord>("ByBlock")); lt.Add(Named<LinetypeTableRecord>("ByLayer")); lt.Add(Named<LinetypeTableRecord>("Continuous"));
            ((RegAppTable)RegAppTableId.Target).Add(Named<RegAppTableRecord>("ACAD"));
            ((DimStyleTable)DimStyleTableId.Target).Add(Named<DimStyleTableRecord>("Standard"));
            ((ViewportTable)ViewportTableId.Target).Add(Named<ViewportTableRecord>("*Active"));
            var nod = (DBDictionary)NamedObjectsDictionaryId.Target;
            foreach (var key in new[] { "ACAD_GROUP", "ACAD_LAYOUT", "ACAD_MLEADERSTYLE", "ACAD_TABLESTYLE", "ACAD_VISUALSTYLE" })
                nod.SetAt(key, new DBDictionary());
            StandIn.DefaultObjects.Add(this);
            Textstyle = TextStyleStandard.ObjectId;
            Dimstyle = ((DimStyleTable)DimStyleTableId.Target)["Standard"];
        }

        // ---------- the drawing file ----------

        public void ReadDwgFile(string fileName, FileShare fileSharing, bool allowCPConversion, string password) => Read(fileName);
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password) => Read(fileName);
        /// <summary>
        /// This body is empty, unlike AutoCAD, which loads every object here and releases the file.
        /// Read has already done both.
        /// </summary>
        public void CloseInput(bool closeFile) { }
        public void Save() => SaveAs(Filename, DwgVersion.Current);
        /// <summary>
        /// The DWG version is ignored, and the same text format is written for every version.
        /// </summary>
        public void SaveAs(string fileName, DwgVersion version) => Write(fileName);
        public void SaveAs(string fileName, bool bBakAndRename, DwgVersion version, object security) => Write(fileName);
        public void DxfOut(string fileName, int precision, DwgVersion version) => Write(fileName);

        private void Write(string fileName)
        {
            var sb = new StringBuilder();
            sb.Append("CADSTANDIN 1\n");
            var header = new DwgFields("HEADER");
            header.Set("complete", true);
            header.Set("insunits", (int)Insunits);
            header.Set("clayer", ClayerName);
            header.Set("nod", NamedObjectsDictionaryId);
            header.Set("fingerprintguid", FingerprintGuid);
            sb.Append(header.ToLine()).Append('\n');
            foreach (var o in _objects.Values.Where(x => !x.IsErased).OrderBy(x => x.HandleValue))
            {
                var f = new DwgFields(DxfNames.Of(o.GetType()));
                o.SaveFields(f);
                sb.Append(f.ToLine()).Append('\n');
            }
            var dir = Path.GetDirectoryName(Path.GetFullPath(fileName));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(fileName, sb.ToString(), new UTF8Encoding(false));
            Filename = Path.GetFullPath(fileName);
        }

        private void Read(string fileName)
        {
            if (!File.Exists(fileName)) throw new Runtime.Exception(ErrorStatus.FileNotFound, "eFileNotFound: " + fileName);
            var lines = File.ReadAllLines(fileName, Encoding.UTF8)
                .Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#") && !l.StartsWith("CADSTANDIN")).ToList();
            var records = lines.Select(DwgFields.FromLine).Where(f => f != null).ToList();
            var header = records.FirstOrDefault(r => r.Type == "HEADER") ?? new DwgFields("HEADER");
            _objects.Clear(); _nextHandle = 1;
            if (!header.Bool("complete")) BuildDefaults();
            DrawingReader.Read(this, header, records.Where(r => r.Type != "HEADER").ToList());
            Insunits = (UnitsValue)header.Int("insunits", (int)UnitsValue.Millimeters);
            FingerprintGuid = header.Str("fingerprintguid", FingerprintGuid);
            if (header.Has("clayer") && LayerExists(header.Str("clayer"))) Clayer = LayerNamed(header.Str("clayer"));
            Filename = Path.GetFullPath(fileName);
        }

        internal void SetRoots(ObjectId nod)
        {
            foreach (var o in _objects.Values)
            {
                switch (o)
                {
                    case BlockTable _: BlockTableId = o.ObjectId; break;
                    case LayerTable _: LayerTableId = o.ObjectId; break;
                    case TextStyleTable _: TextStyleTableId = o.ObjectId; break;
                    case LinetypeTable _: LinetypeTableId = o.ObjectId; break;
                    case RegAppTable _: RegAppTableId = o.ObjectId; break;
                    case DimStyleTable _: DimStyleTableId = o.ObjectId; break;
                    case UcsTable _: UcsTableId = o.ObjectId; break;
                    case ViewTable _: ViewTableId = o.ObjectId; break;
                    case ViewportTable _: ViewportTableId = o.ObjectId; break;
                }
            }
            if (!nod.IsNull) NamedObjectsDictionaryId = nod;
        }

        internal void Register(DBObject o) => AddObject(o, o.Owner);
        internal long PeekHandle(long wanted) => wanted;
    }

    public enum MeasurementValue { English = 0, Metric = 1 }
}
