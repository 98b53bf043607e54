// Stand-in for the CAD host's database (Autodesk.AutoCAD.DatabaseServices.Database): the text DXF
// export of the header variables, and Insert, which copies another drawing's model space into a new
// block definition of this drawing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Database
    {
        /// <summary>Writes a text DXF file holding the HEADER section (the stand-in keeps no DXF entity writer).</summary>
        public void DxfOut(string fileName, int precision, bool dataOnly)
        {
            var sb = new StringBuilder();
            void Pair(int code, string value) => sb.Append(code.ToString().PadLeft(3)).Append('\n').Append(value).Append('\n');
            Pair(0, "SECTION"); Pair(2, "HEADER");
            Pair(9, "$ACADVER"); Pair(1, "AC1032");
            Pair(9, "$INSUNITS"); Pair(70, ((int)Insunits).ToString());
            Pair(9, "$CLAYER"); Pair(8, ClayerName);
            Pair(9, "$FINGERPRINTGUID"); Pair(2, FingerprintGuid);
            Pair(9, "$VERSIONGUID"); Pair(2, VersionGuid);
            Pair(0, "ENDSEC"); Pair(0, "EOF");
            File.WriteAllText(fileName, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Copies the model space of <paramref name="dataBase"/> into a new block definition named
        /// <paramref name="blockName"/>, with the layers, registered applications and blocks it uses.
        /// </summary>
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            var bt = (BlockTable)BlockTableId.Target;
            if (bt.Has(blockName)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, "eDuplicateKey: " + blockName);
            var map = new Dictionary<DBObject, DBObject>();
            // symbol table records the entities name: the one of the same name here, else a copy
            foreach (var rec in dataBase.AllObjects().OfType<SymbolTableRecord>().Where(r => !r.IsErased && !(r is BlockTableRecord)))
            {
                var table = rec.Owner.Target is SymbolTable t ? TableLike(t) : null;
                if (table == null) continue;
                var mine = table.Find(rec.Name);
                if (mine == null) { mine = (SymbolTableRecord)CopyOf(rec, _ => null); table.Add(mine); }
                map[rec] = mine;
            }
            // named blocks first (a block may insert an earlier one), then model space as the new block
            foreach (var src in dataBase.AllObjects().OfType<BlockTableRecord>().Where(b => !b.IsErased && !b.IsLayout))
            {
                var mine = bt.Find(src.Name) as BlockTableRecord;
                if (mine == null)
                {
                    mine = new BlockTableRecord { Name = src.Name, Origin = src.Origin };
                    bt.Add(mine);
                    map[src] = mine;
                    CopyEntities(src, mine, map);
                }
                else map[src] = mine;
            }
            var block = new BlockTableRecord { Name = blockName };
            bt.Add(block);
            CopyEntities(dataBase.ModelSpaceRecord, block, map);
            return block.ObjectId;
        }

        private SymbolTable TableLike(SymbolTable source)
        {
            switch (source)
            {
                case LayerTable _: return (SymbolTable)LayerTableId.Target;
                case RegAppTable _: return (SymbolTable)RegAppTableId.Target;
                case TextStyleTable _: return (SymbolTable)TextStyleTableId.Target;
                case LinetypeTable _: return (SymbolTable)LinetypeTableId.Target;
                case DimStyleTable _: return (SymbolTable)DimStyleTableId.Target;
                default: return null;
            }
        }

        private void CopyEntities(BlockTableRecord from, BlockTableRecord to, Dictionary<DBObject, DBObject> map)
        {
            foreach (var e in from.Entities.Where(x => !x.IsErased).ToList())
            {
                var copy = (Entity)CopyOf(e, o => o != null && map.TryGetValue(o, out var m) ? m : null);
                to.AppendEntity(copy);
                map[e] = copy;
                if (e is BlockReference br && copy is BlockReference cbr)
                    foreach (var a in br.Attributes.Where(x => !x.IsErased)) cbr.AppendAttribute((AttributeReference)CopyOf(a, _ => null));
            }
        }

        /// <summary>A copy of an object of another drawing, its references translated by <paramref name="translate"/>.</summary>
        private static DBObject CopyOf(DBObject source, Func<DBObject, DBObject> translate)
        {
            var f = source.Snapshot();
            f.Items.RemoveAll(kv => kv.Key == "handle" || kv.Key == "owner" || kv.Key == "xdict" || kv.Key == "attributes");
            f.Db = null;
            f.Resolve = h => translate(source.Database?.ByHandle(h));
            var copy = (DBObject)Activator.CreateInstance(source.GetType(), true);
            copy.LoadFields(f);
            return copy;
        }
    }
}
