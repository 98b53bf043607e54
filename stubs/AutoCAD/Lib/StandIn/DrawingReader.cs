// Part of the CAD host stand-in: the plain text drawing format (see stubs/AutoCAD/README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.StandIn
{
    /// <summary>Record names of the drawing file, one per object class.</summary>
    public static partial class DxfNames
    {
        /// <summary>
        /// A 3D polyline is named POLYLINE3D here, while DXF names that entity POLYLINE, so not
        /// every record name in this table matches its DXF name.
        /// </summary>
        private static readonly Dictionary<Type, string> Names = new Dictionary<Type, string>
        {
            [typeof(Line)] = "LINE", [typeof(Polyline)] = "LWPOLYLINE", [typeof(Circle)] = "CIRCLE", [typeof(Arc)] = "ARC",
            [typeof(DBText)] = "TEXT", [typeof(MText)] = "MTEXT", [typeof(BlockReference)] = "INSERT",
            [typeof(AttributeReference)] = "ATTRIB", [typeof(AttributeDefinition)] = "ATTDEF", [typeof(DBPoint)] = "POINT",
            [typeof(DBDictionary)] = "DICTIONARY", [typeof(Xrecord)] = "XRECORD",
            [typeof(Solid3d)] = "3DSOLID", [typeof(Region)] = "REGION", [typeof(Face)] = "3DFACE", [typeof(Polyline3d)] = "POLYLINE3D",
            [typeof(BlockTableRecord)] = "BLOCK_RECORD", [typeof(LayerTableRecord)] = "LAYER", [typeof(TextStyleTableRecord)] = "STYLE",
            [typeof(LinetypeTableRecord)] = "LTYPE", [typeof(RegAppTableRecord)] = "APPID", [typeof(DimStyleTableRecord)] = "DIMSTYLE",
            [typeof(UcsTableRecord)] = "UCS", [typeof(ViewTableRecord)] = "VIEW", [typeof(ViewportTableRecord)] = "VPORT",
        };
        private static Dictionary<string, Type> _byName;

        public static string Of(Type t)
        {
            // A class missing from the table is named by its class name in upper case, which need
            // not be its DXF name.
            lock (Names) return Names.TryGetValue(t, out var n) ? n : t.Name.ToUpperInvariant();
        }
        /// <summary>Lets other stand-in files name their classes.</summary>
        public static void Register(Type t, string name) { lock (Names) { Names[t] = name; _byName = null; } }

        public static Type TypeOf(string name)
        {
            lock (Names)
            {
                if (_byName == null)
                {
                    _byName = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
                    foreach (var t in typeof(DBObject).Assembly.GetTypes().Where(t => typeof(DBObject).IsAssignableFrom(t) && !t.IsAbstract))
                    {
                        _byName[t.Name] = t;
                        _byName[Of(t)] = t;
                    }
                }
                return _byName.TryGetValue(name, out var type) ? type : null;
            }
        }
    }

    /// <summary>Hooks that add further default objects (layouts, styles) to a new drawing.</summary>
    public static partial class DefaultObjects
    {
        public static readonly List<Action<Database>> Builders = new List<Action<Database>>();
        internal static void Add(Database db) { foreach (var b in Builders) b(db); }
    }

    /// <summary>
    /// Reads the records of a drawing file into a database. A saved file names every object's
    /// handle and owner; a hand-written one may leave them out: entities then go to model space
    /// (or to the block opened by "BLOCK name=..." up to "ENDBLOCK"), table records to their table
    /// (an existing record of the same name is updated), and an XRECORD or DICTIONARY with
    /// dict=A/B and key=K to that path under the named-object dictionary.
    /// </summary>
    internal static partial class DrawingReader
    {
        public static void Read(Database db, DwgFields header, List<DwgFields> records)
        {
            var loaded = new List<KeyValuePair<DBObject, DwgFields>>();
            var defaultOwner = new Dictionary<DBObject, BlockTableRecord>();
            BlockTableRecord currentBlock = null;
            bool complete = header.Bool("complete");
            Func<string, DBObject> resolve = h => db.ByHandle(h);

            // 1. create every object with its handle
            foreach (var f in records)
            {
                f.Db = db; f.Resolve = resolve;
                if (f.Type == "ENDBLOCK") { currentBlock = null; continue; }
                if (f.Type == "BLOCK")
                {
                    var bt = (BlockTable)db.BlockTableId.Target;
                    var name = f.Str("name", "");
                    currentBlock = (BlockTableRecord)bt.Find(name);
                    if (currentBlock == null) { currentBlock = new BlockTableRecord { Name = name }; bt.Add(currentBlock); }
                    loaded.Add(new KeyValuePair<DBObject, DwgFields>(currentBlock, Without(f, "owner", "handle")));
                    continue;
                }
                var type = DxfNames.TypeOf(f.Type) ?? throw new FormatException("unknown drawing record: " + f.Type);
                if (!complete && !f.Has("owner") && typeof(SymbolTableRecord).IsAssignableFrom(type))
                {
                    var table = TableFor(db, type);
                    var name = f.Str("name", "");
                    var rec = table.Find(name);
                    if (rec == null)
                    {
                        rec = (SymbolTableRecord)Activator.CreateInstance(type, true);
                        rec.Name = name;
                        table.Add(rec);
                    }
                    loaded.Add(new KeyValuePair<DBObject, DwgFields>(rec, Without(f, "owner", "handle")));
                    continue;
                }
                var o = (DBObject)Activator.CreateInstance(type, true);
                if (f.Has("handle")) o.HandleValue = long.Parse(f.Get("handle"), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                db.Register(o);
                loaded.Add(new KeyValuePair<DBObject, DwgFields>(o, f));
                if (o is Entity && !f.Has("owner")) defaultOwner[o] = currentBlock;
            }
            header.Resolve = resolve;
            if (complete) db.SetRoots(header.Id("nod"));

            // 2. fields: table records first, so that names resolve for the rest
            foreach (var kv in loaded.Where(x => x.Key is SymbolTable || x.Key is SymbolTableRecord)) kv.Key.LoadFields(kv.Value);
            foreach (var kv in loaded.Where(x => !(x.Key is SymbolTable || x.Key is SymbolTableRecord))) kv.Key.LoadFields(kv.Value);

            // 3. ownership
            foreach (var kv in loaded)
            {
                var o = kv.Key; var f = kv.Value;
                if (defaultOwner.TryGetValue(o, out var block))
                {
                    block = block ?? db.ModelSpaceRecord;
                    // a hand-written drawing may use a layer it does not declare
                    var layer = ((Entity)o).Layer;
                    if (!db.LayerExists(layer)) ((LayerTable)db.LayerTableId.Target).Add(new LayerTableRecord { Name = layer });
                    o.Owner = block.ObjectId;
                    block.Adopt((Entity)o);
                    continue;
                }
                if (!f.Has("owner") && (o is Xrecord || o is DBDictionary) && f.Has("key"))
                {
                    var dict = PathDictionary(db, f.Str("dict", ""));
                    dict.SetAt(f.Str("key"), o);
                    continue;
                }
                switch (o.Owner.Target)
                {
                    case SymbolTable t when o is SymbolTableRecord r: t.Adopt(r); break;
                    case BlockTableRecord b when o is Entity e: b.Adopt(e); break;
                }
            }
        }

        private static DwgFields Without(DwgFields f, params string[] keys)
        {
            var copy = new DwgFields(f.Type) { Db = f.Db, Resolve = f.Resolve };
            foreach (var kv in f.Items) if (!keys.Contains(kv.Key)) copy.Items.Add(kv);
            return copy;
        }

        private static SymbolTable TableFor(Database db, Type recordType)
        {
            if (recordType == typeof(LayerTableRecord)) return (SymbolTable)db.LayerTableId.Target;
            if (recordType == typeof(TextStyleTableRecord)) return (SymbolTable)db.TextStyleTableId.Target;
            if (recordType == typeof(LinetypeTableRecord)) return (SymbolTable)db.LinetypeTableId.Target;
            if (recordType == typeof(RegAppTableRecord)) return (SymbolTable)db.RegAppTableId.Target;
            if (recordType == typeof(DimStyleTableRecord)) return (SymbolTable)db.DimStyleTableId.Target;
            if (recordType == typeof(UcsTableRecord)) return (SymbolTable)db.UcsTableId.Target;
            if (recordType == typeof(ViewTableRecord)) return (SymbolTable)db.ViewTableId.Target;
            if (recordType == typeof(ViewportTableRecord)) return (SymbolTable)db.ViewportTableId.Target;
            return (SymbolTable)db.BlockTableId.Target;
        }

        /// <summary>The dictionary at "A/B" under the named-object dictionary, made if missing.</summary>
        private static DBDictionary PathDictionary(Database db, string path)
        {
            var dict = (DBDictionary)db.NamedObjectsDictionaryId.Target;
            foreach (var part in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (dict.Contains(part)) dict = (DBDictionary)dict.GetAt(part).Target;
                else { var sub = new DBDictionary(); dict.SetAt(part, sub); dict = sub; }
            }
            return dict;
        }
    }
}
