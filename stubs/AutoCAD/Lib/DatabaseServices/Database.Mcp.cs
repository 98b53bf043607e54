// Stand-in for the CAD host's database (Autodesk.AutoCAD.DatabaseServices.Database), the members
// the MCP tools call: external references (attaching copies the referenced drawing's model space
// into the xref block, reloading reads it again, unloading empties it, binding makes it an ordinary
// block, detaching erases it and its references), writing a block out as a drawing (Wblock),
// reading a drawing in (DxfIn: the stand-in's text format), purging (the ids no object references
// stay in the collection), loading linetypes by name from the host's standard acad.lin set, the
// current UCS and the current viewport record; AUDIT (entities on a layer the drawing lacks, group
// members gone from the drawing).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Database
    {
        public DwgVersion OriginalFileVersion => DwgVersion.Current;
        public ObjectId CurrentViewportTableRecordId => ((ViewportTable)ViewportTableId.Target)["*Active"];

        public CoordinateSystem3d Ucs
        {
            get => new CoordinateSystem3d(Ucsorg, Ucsxdir, Ucsydir);
            set { Ucsorg = value.Origin; Ucsxdir = value.Xaxis.GetNormal(); Ucsydir = value.Yaxis.GetNormal(); }
        }

        // ---------- linetypes ----------

        /// <summary>The linetypes of the host's acad.lin / acadiso.lin (name → description).</summary>
        private static readonly Dictionary<string, string> StandardLinetypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["BORDER"] = "Border __ __ . __ __ . __ __ . __ __ . __ __ .", ["CENTER"] = "Center ____ _ ____ _ ____ _ ____ _ ____",
            ["DASHDOT"] = "Dash dot __ . __ . __ . __ . __ . __ . __", ["DASHED"] = "Dashed __ __ __ __ __ __ __ __ __ __",
            ["DIVIDE"] = "Divide ____ . . ____ . . ____ . . ____", ["DOT"] = "Dot . . . . . . . . . . . . . . . .",
            ["HIDDEN"] = "Hidden __ __ __ __ __ __ __ __ __ __", ["PHANTOM"] = "Phantom ______  __  __  ______  __  __",
            ["CENTER2"] = "Center (.5x) ___ _ ___ _ ___ _ ___ _", ["DASHED2"] = "Dashed (.5x) _ _ _ _ _ _ _ _ _ _ _ _",
            ["HIDDEN2"] = "Hidden (.5x) _ _ _ _ _ _ _ _ _ _ _ _", ["ACAD_ISO02W100"] = "ISO dash __ __ __ __ __ __ __ __",
            ["ACAD_ISO04W100"] = "ISO long-dash dot ____ . ____ . ____", ["ACAD_ISO10W100"] = "ISO dash dot __ . __ . __ . __",
        };

        public void LoadLineTypeFile(string ltName, string fileName)
        {
            var table = (LinetypeTable)LinetypeTableId.Target;
            var names = ltName == "*" ? StandardLinetypes.Keys.ToList() : new List<string> { ltName };
            foreach (var n in names)
            {
                if (!StandardLinetypes.TryGetValue(n, out var desc))
                    throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound, "eUndefinedLineType: " + n + " 不在 " + fileName + " 里");
                if (table.Has(n)) continue;
                table.Add(new LinetypeTableRecord { Name = n.ToUpperInvariant(), AsciiDescription = desc });
            }
        }

        // ---------- purge ----------

        /// <summary>Keeps in ids only the objects nothing in the drawing uses (layers, linetypes, styles, blocks).</summary>
        public void Purge(ObjectIdCollection ids)
        {
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in AllObjects().OfType<Entity>().Where(x => !x.IsErased))
            {
                used.Add("L:" + e.Layer); used.Add("T:" + e.Linetype);
                if (e is BlockReference br && br.BlockTableRecord.Target is BlockTableRecord b) used.Add("B:" + b.Name);
                if (e is DBText t && t.TextStyleId.Target is TextStyleTableRecord ts) used.Add("S:" + ts.Name);
            }
            foreach (var l in AllObjects().OfType<LayerTableRecord>().Where(x => !x.IsErased)) used.Add("T:" + l.LinetypeName);
            used.Add("L:0"); used.Add("L:" + ClayerName); used.Add("S:Standard");
            foreach (var id in ids.Cast<ObjectId>().ToList())
            {
                var o = id.Target;
                bool inUse = o == null || o.IsErased
                    || (o is LayerTableRecord lr && used.Contains("L:" + lr.Name))
                    || (o is LinetypeTableRecord lt && (used.Contains("T:" + lt.Name) || lt.Name.StartsWith("By", StringComparison.OrdinalIgnoreCase) || lt.Name == "Continuous"))
                    || (o is BlockTableRecord br2 && (br2.IsLayout || used.Contains("B:" + br2.Name)))
                    || (o is TextStyleTableRecord tr && used.Contains("S:" + tr.Name))
                    || (o is DimStyleTableRecord dr && dr.Name == "Standard");
                if (inUse) ids.Remove(id);
            }
        }

        // ---------- audit ----------

        /// <summary>
        /// Counts the errors AUDIT finds: entities whose layer is missing from the layer table, and
        /// group members that are no longer in the drawing. With fixErrors the missing layers are
        /// made and the groups cleaned. echo writes the count to the command line.
        /// </summary>
        public void Audit(bool fixErrors, bool echo)
        {
            var layers = (LayerTable)LayerTableId.Target;
            var missing = AllObjects().OfType<Entity>().Where(e => !e.IsErased && !string.IsNullOrEmpty(e.Layer) && !layers.Has(e.Layer))
                .Select(e => e.Layer).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            int errors = missing.Count;
            foreach (var g in AllObjects().OfType<Group>().Where(x => !x.IsErased)) errors += g.ErasedMembers(fixErrors);
            if (fixErrors) foreach (var name in missing) layers.Add(new LayerTableRecord { Name = name });
            if (echo) CadSession.WriteMessage("\n找到 " + errors + " 个错误，已修复 " + (fixErrors ? errors : 0) + " 个\n");
        }

        // ---------- block out / drawing in ----------

        /// <summary>A new drawing whose model space holds copies of the block's entities.</summary>
        public Database Wblock(ObjectId blockId)
        {
            if (!(blockId.Target is BlockTableRecord src)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: not a block");
            var tmp = Path.Combine(Path.GetTempPath(), "cadstandin_wblock_" + Guid.NewGuid().ToString("N") + ".dwg");
            var copy = new Database(true, true);
            var bt = (BlockTable)copy.BlockTableId.Target;
            // the block's entities, through a temporary drawing whose model space they are
            var holder = new Database(true, true);
            foreach (var e in src.Entities.Where(x => !x.IsErased))
            {
                var f = e.Snapshot();
                f.Items.RemoveAll(kv => kv.Key == "handle" || kv.Key == "owner" || kv.Key == "xdict");
                var c = (Entity)Activator.CreateInstance(e.GetType(), true);
                f.Db = null; f.Resolve = _ => null;
                c.LoadFields(f);
                if (!holder.LayerExists(c.Layer)) ((LayerTable)holder.LayerTableId.Target).Add(new LayerTableRecord { Name = c.Layer });
                holder.ModelSpaceRecord.AppendEntity(c);
            }
            holder.SaveAs(tmp, DwgVersion.Current);
            copy.ReadDwgFile(tmp, FileShare.Read, true, null);
            try { File.Delete(tmp); } catch { }
            copy.Filename = "";
            return copy;
        }

        public void DxfIn(string fileName, string logFilename) => ReadDwgFile(fileName, FileShare.Read, true, null);

        /// <summary>The whole drawing in the stand-in's file format (what UNDO BEgin keeps).</summary>
        internal string TextImage()
        {
            var tmp = Path.Combine(Path.GetTempPath(), "cadstandin_undo_" + Guid.NewGuid().ToString("N") + ".dwg");
            var keep = Filename;
            try { Write(tmp); return File.ReadAllText(tmp); }
            finally { Filename = keep; try { File.Delete(tmp); } catch { } }
        }

        /// <summary>Puts the drawing back as the image holds it.</summary>
        internal void LoadTextImage(string image)
        {
            var tmp = Path.Combine(Path.GetTempPath(), "cadstandin_undo_" + Guid.NewGuid().ToString("N") + ".dwg");
            var keep = Filename;
            try { File.WriteAllText(tmp, image, new System.Text.UTF8Encoding(false)); Read(tmp); }
            finally { Filename = keep; try { File.Delete(tmp); } catch { } }
        }

        // ---------- external references ----------

        public ObjectId AttachXref(string fileName, string blockName)
        {
            var bt = (BlockTable)BlockTableId.Target;
            if (bt.Has(blockName)) throw new Runtime.Exception(Runtime.ErrorStatus.DuplicateKey, "eDuplicateKey: " + blockName);
            var btr = new BlockTableRecord { Name = blockName, PathName = fileName, IsFromExternalReference = true };
            bt.Add(btr);
            LoadXref(btr);
            return btr.ObjectId;
        }

        /// <summary>Fills the xref block with the referenced drawing's model space (FileNotFound when it cannot be read).</summary>
        internal void LoadXref(BlockTableRecord btr)
        {
            foreach (var e in btr.Entities.ToList()) e.Erase();
            btr.XrefDatabase = null;
            var path = btr.PathName;
            if (!Path.IsPathRooted(path) && !string.IsNullOrEmpty(Filename)) path = Path.Combine(Path.GetDirectoryName(Filename) ?? "", path);
            if (!File.Exists(path)) { btr.XrefStatus = XrefStatus.FileNotFound; return; }
            var xdb = new Database(false, true);
            xdb.ReadDwgFile(path, FileShare.Read, true, null);
            var tempName = "*XREF_" + Guid.NewGuid().ToString("N");
            var tempId = Insert(tempName, xdb, true);
            var temp = (BlockTableRecord)tempId.Target;
            foreach (var e in temp.Entities.Where(x => !x.IsErased).ToList())
            {
                temp.RemoveOwned(e);
                e.Owner = btr.ObjectId;
                btr.Adopt(e);
            }
            temp.Erase();
            btr.XrefDatabase = xdb;
            btr.XrefStatus = XrefStatus.Resolved;
        }

        public void ReloadXrefs(ObjectIdCollection xrefIds)
        {
            foreach (ObjectId id in xrefIds)
                if (id.Target is BlockTableRecord b && b.IsFromExternalReference) { TransactionManager.NoteOpenForWrite(b); LoadXref(b); }
        }

        public void UnloadXrefs(ObjectIdCollection xrefIds)
        {
            foreach (ObjectId id in xrefIds)
                if (id.Target is BlockTableRecord b && b.IsFromExternalReference)
                {
                    TransactionManager.NoteOpenForWrite(b);
                    foreach (var e in b.Entities.ToList()) e.Erase();
                    b.XrefDatabase = null;
                    b.XrefStatus = XrefStatus.Unloaded;
                }
        }

        /// <summary>Makes the xrefs ordinary blocks; bind (not insert) names them XREF$0$NAME as the host does.</summary>
        public void BindXrefs(ObjectIdCollection xrefIds, bool insertBind)
        {
            foreach (ObjectId id in xrefIds)
                if (id.Target is BlockTableRecord b && b.IsFromExternalReference)
                {
                    TransactionManager.NoteOpenForWrite(b);
                    if (b.XrefStatus != XrefStatus.Resolved) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: xref " + b.Name + " is not loaded");
                    b.IsFromExternalReference = false;
                    b.XrefDatabase = null;
                    b.XrefStatus = XrefStatus.NotAnXref;
                    if (!insertBind) b.Name = b.Name + "$0$" + b.Name;
                }
        }

        public void DetachXref(ObjectId xrefId)
        {
            if (!(xrefId.Target is BlockTableRecord b) || !b.IsFromExternalReference) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: not an xref");
            foreach (var r in AllObjects().OfType<BlockReference>().Where(x => !x.IsErased && x.BlockTableRecord == xrefId)) r.Erase();
            foreach (var e in b.Entities.ToList()) e.Erase();
            b.Erase();
        }
    }
}
