// Part of the CAD host stand-in: the host's PURGE command (command-line form: type, names, verify),
// which erases the block definitions no insert uses and, for All, the layers nothing is drawn on.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.StandIn
{
    public static partial class Builtins
    {
        private static void Purge()
        {
            var type = (CadSession.ReadAnswer("\n输入要清理的未使用对象的类型 [块(B)/图层(LA)/全部(A)]: ") ?? "").Trim().TrimStart('_').ToUpperInvariant();
            var names = (CadSession.ReadAnswer("\n输入要清理的名称 <*>: ") ?? "").Trim();
            CadSession.ReadAnswer("\n是否确认每个要清理的名称? [是(Y)/否(N)] <Y>: ");
            if (Doc == null || type.Length == 0) return;
            var pattern = new Regex("^" + Regex.Escape(names.Length == 0 ? "*" : names).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
            var db = Doc.Database;
            int blocks = 0, layers = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var live = db.AllObjects().Where(o => !o.IsErased).ToList();
                if (type == "A" || type == "B")
                {
                    // a block freed by an earlier purge is purged in the same run, as the host repeats it
                    for (bool again = true; again;)
                    {
                        again = false;
                        var used = live.OfType<BlockReference>().Where(r => !r.IsErased && !(r.Owner.Target?.IsErased ?? false)).Select(r => r.BlockTableRecord).ToList();
                        foreach (var b in live.OfType<BlockTableRecord>().Where(b => !b.IsErased && !b.IsLayout && pattern.IsMatch(b.Name) && !used.Contains(b.ObjectId)))
                        {
                            tr.GetObject(b.ObjectId, OpenMode.ForWrite).Erase();
                            foreach (var e in b.Entities.Where(x => !x.IsErased).ToList()) tr.GetObject(e.ObjectId, OpenMode.ForWrite).Erase();
                            blocks++; again = true;
                        }
                    }
                }
                if (type == "A" || type == "LA")
                {
                    var drawn = live.OfType<Entity>().Where(e => !e.IsErased).Select(e => e.Layer).ToList();
                    foreach (var l in live.OfType<LayerTableRecord>().Where(l => !l.IsErased && l.Name != "0" && l.ObjectId != db.Clayer && pattern.IsMatch(l.Name)
                                                                                 && !drawn.Contains(l.Name, StringComparer.OrdinalIgnoreCase)))
                    {
                        tr.GetObject(l.ObjectId, OpenMode.ForWrite).Erase();
                        layers++;
                    }
                }
                tr.Commit();
            }
            CadSession.WriteMessage("\n已删除 " + blocks + " 个块，" + layers + " 个图层。\n");
        }
    }
}
