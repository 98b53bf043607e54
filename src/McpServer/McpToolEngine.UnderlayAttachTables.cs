/*
 * Tool results are anonymous objects carrying ok, kind, message and hint, not exceptions, so a
 * caller can tell bad input, a missing file, no open drawing and engine failures apart.
 * UnderlayAttach checks its JSON arguments before any drawing work. It then adds, in one
 * transaction, a definition to the named-object sub-dictionary for the underlay type and a
 * reference in the current space that points at it. UnderlayDetach finds a definition by that same
 * name and dictionary key, erases its references, then removes and erases the definition. The
 * static tables are shared lookups for the rest of the class.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Core;
using Acap = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcDocument = Autodesk.AutoCAD.ApplicationServices.Document;

namespace CadQuantityTakeoffToolbox.McpServer
{
    public sealed partial class McpToolEngine
    {
        /// <summary>
        /// Lookups ignore case, so the mixed-case "PolarAngle" entry matches "POLARANGLE" or any
        /// other spelling.
        /// </summary>
        private static readonly HashSet<string> WritableSysvars = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "INSUNITS","MEASUREMENT","LUNITS","LUPREC","AUNITS","AUPREC",
            "DIMASSOC","OSMODE","ORTHOMODE","POLARMODE","PolarAngle","GRIDMODE","SNAPMODE",
            "DYNMODE","PICKADD","PICKDRAG","SELECTIONPREVIEW","ISOLINES","FACETRES",
            "ANNOALLVISIBLE","CANNOSCALE","ATTDIA","CMDDIA","CMDECHO",
            "PDMODE","PDSIZE","MIRRTEXT","TEXTSIZE","DIMSCALE","LTSCALE","PSLTSCALE","CELWEIGHT",
        };
        // 单位名 → 米
        private static readonly Dictionary<string, double> UnitToMeter = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["mm"] = 0.001, ["cm"] = 0.01, ["m"] = 1.0, ["inch"] = 0.0254, ["in"] = 0.0254, ["feet"] = 0.3048, ["ft"] = 0.3048,
        };
        /// <summary>
        /// A ConcurrentDictionary, so it can be read and updated from several threads without an
        /// outer lock.
        /// </summary>
        private static readonly ConcurrentDictionary<long, string> _lastSavePath = new ConcurrentDictionary<long, string>();
        // canonical kind 白名单
        private static readonly HashSet<string> KnownKinds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "column","tie_column","beam","ring_beam","lintel","slab","raft","wall","parapet","stair","canopy","post_cast_strip",
            "foundation","strip_foundation","pile_cap","pile","cushion","earthwork","sump_pit","slab_opening","apron","step",
        };
        /// <summary>
        /// The SpreadsheetML main, relationship and package-relationship namespaces from the Open
        /// XML standard, used to build qualified element and attribute names.
        /// </summary>
        private static readonly XNamespace XlMain = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace XlRel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace XlPkgRel = "http://schemas.openxmlformats.org/package/2006/relationships";
        // 颜色名常规化表（含中英）
        private static readonly Dictionary<string, int> AciColorNames = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["red"]=1,["yellow"]=2,["green"]=3,["cyan"]=4,["blue"]=5,["magenta"]=6,["white"]=7,
            ["红"]=1,["黄"]=2,["绿"]=3,["青"]=4,["蓝"]=5,["洋红"]=6,["品红"]=6,["白"]=7,
        };
        // 图层隔离会话快照：按 Document 记录。
        private static readonly object _layerIsoLock = new object();
        /// <summary>
        /// A plain Dictionary is not thread-safe by itself; it is paired with _layerIsoLock just
        /// above.
        /// </summary>
        private static readonly Dictionary<IntPtr, LayerIsoSnapshot> _layerIsoSnapshots = new Dictionary<IntPtr, LayerIsoSnapshot>();
        /// <summary>
        /// Runs read and stores its result under key in a.fields; if read throws, an entry holding
        /// the key and the exception message goes into a.unreadable instead, so one bad field does
        /// not stop the others.
        /// </summary>
        private static void CaptureField(string key, Func<object> read, ref LayerReadState a) { try { a.fields[key] = read(); } catch (Exception ex) { a.unreadable.Add(new { field = key, reason = ex.Message }); } }

        #region underlay_attach / underlay_detach（底图附着，当前空间）

        // 只附第 0 页/图纸项。

        public object UnderlayAttach(JsonElement args)
        {
            // A missing or null argument becomes an empty string; kind is trimmed and lower-cased,
            // so " PDF " passes the check below.
            string kind = (GetS(args, "kind", "") ?? "").Trim().ToLowerInvariant();
            string path = (GetS(args, "path", "") ?? "").Trim();
            string name = (GetS(args, "name", "") ?? "").Trim();
            // With no x, y or scale given, the underlay sits at 0,0 at scale 1.
            double x = GetD(args, "x", 0), y = GetD(args, "y", 0), scale = GetD(args, "scale", 1);
            // All argument checks run before RunInDoc, so bad input never opens a transaction.
            if (kind != "pdf" && kind != "dwf" && kind != "dgn") return new { ok = false, kind = "invalid_input", message = "kind 只支持 pdf / dwf / dgn，收到：" + kind, hint = "{\"kind\":\"pdf\",\"path\":\"D:\\\\图\\\\A1.pdf\"}" };
            if (string.IsNullOrEmpty(path)) return new { ok = false, kind = "invalid_input", message = "缺少 path（底图文件绝对路径）" };
            if (!File.Exists(path)) return new { ok = false, kind = "not_found", message = "文件不存在：" + path, hint = "底图必须是本机/可访问共享路径；DWF 请确认是 dwf 而不是 dwfx" };
            // Zero or negative scale is rejected because the one value is used for all three scale
            // axes.
            if (scale <= 0) return new { ok = false, kind = "invalid_input", message = "scale 必须大于 0" };
            return RunInDoc<object>(() =>
            {
                var doc = Acap.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
                var db = doc.Database;
                // A missing name defaults to the file name without extension, e.g. a path ending
                // in A1.pdf gives "A1". UnderlayDetach must later be given this same name.
                if (string.IsNullOrEmpty(name)) name = Path.GetFileNameWithoutExtension(path);
                // This pdf/dwf/else choice is repeated for the dictionary key type, the definition
                // and the reference; all four must stay in step.
                var host = kind == "pdf" ? UnderlayHost.PdfHost : kind == "dwf" ? UnderlayHost.DwfHost : UnderlayHost.DgnHost;
                UnderlayFile file;
                // GetFile is passed an empty password.
                try { file = host.GetFile(path, ""); }
                catch (Exception ex) { return new { ok = false, kind = "engine", message = "解析底图文件失败：" + ex.Message, hint = "加密 PDF 需要密码（本工具暂不支持）；文件损坏也会走到这里" }; }
                if (file == null || file.Items == null || file.Items.Count == 0) return new { ok = false, kind = "engine", message = "底图文件里没有可用的页/图纸项", hint = "PDF 是否只有矢量无页面？DWF 是否实际为 DWFx？换文件试试" };
                // Only the first item is attached; availableItems in the result reports how many
                // there were.
                var item = file.Items[0];
                // The transaction is disposed in finally, and every early return inside skips
                // Commit, so a failure undoes all of its changes.
                var tr = db.TransactionManager.StartTransaction();
                try
                {
                    string key;
                    // The key names the sub-dictionary of the named-object dictionary that holds
                    // definitions of this type.
                    try { key = UnderlayDefinition.GetDictionaryKey(kind == "pdf" ? typeof(PdfDefinition) : kind == "dwf" ? typeof(DwfDefinition) : typeof(DgnDefinition)); }
                    catch (Exception ex) { return new { ok = false, kind = "unsupported", message = "API 不可用：UnderlayDefinition.GetDictionaryKey 抛出 " + ex.Message, hint = "该版本可能不支持 " + kind + " 底图" }; }
                    // Passing true, unlike the false probe in UnderlayDetach, allows the
                    // dictionary to be created on first use.
                    var subId = EnsureSubDictionary(tr, db, key, true);
                    if (subId.IsNull) return new { ok = false, kind = "engine", message = "无法取得/创建底图定义字典：" + key };
                    var sub = (DBDictionary)tr.GetObject(subId, OpenMode.ForWrite);
                    // A duplicate name is refused before any definition object is built.
                    if (sub.Contains(name)) return new { ok = false, kind = "invalid_input", message = "已有同名底图定义：" + name, hint = "用 underlay_list 看现有名字，或传 name 指定另一个" };
                    UnderlayDefinition def;
                    if (kind == "pdf") def = new PdfDefinition();
                    else if (kind == "dwf") def = new DwfDefinition();
                    else def = new DgnDefinition();
                    try
                    {
                        def.SourceFileName = path;
                        def.SetUnderlayItem(path, path, item);
                        def.Load("");
                    }
                    catch (Exception ex) { def.Dispose(); return new { ok = false, kind = "engine", message = "底图定义初始化失败：" + ex.Message, hint = "GetFile 能读但 Load 失败，通常是权限或字体/编解码缺失" }; }
                    // SetAt adds the definition to the database and gives it its ObjectId.
                    // AddNewlyCreatedDBObject registers it with the transaction. Both are needed
                    // before the reference below can point at it.
                    sub.SetAt(name, def);
                    tr.AddNewlyCreatedDBObject(def, true);
                    UnderlayReference r;
                    if (kind == "pdf") r = new PdfReference();
                    else if (kind == "dwf") r = new DwfReference();
                    else r = new DgnReference();
                    r.DefinitionId = def.ObjectId;
                    // The Z coordinate and rotation are always zero; only X, Y and a uniform scale
                    // can be set.
                    r.Position = new Point3d(x, y, 0);
                    r.ScaleFactors = new Scale3d(scale, scale, scale);
                    r.Rotation = 0;
                    // The current space is used, so the reference lands in paper space when a
                    // layout is active.
                    var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    ms.AppendEntity(r);
                    tr.AddNewlyCreatedDBObject(r, true);
                    // The handle is read after AppendEntity, because a handle is assigned once the
                    // entity is in the database.
                    var handle = r.Handle.ToString();
                    tr.Commit();
                    return new
                    {
                        ok = true, kind, name, path, handle, verified = false, dictionaryKey = key,
                        availableItems = file.Items.Count, usedItem = item.Name, scale,
                        assumption = "只附着第 0 页/图纸项；多页 PDF 需要逐页附着时另建定义",
                        hint = "实机请确认底图位置与比例；比例不对先用 scale 试，再核对 PDF 页面单位",
                    };
                }
                finally { tr.Dispose(); }
            });
        }

        public object UnderlayDetach(JsonElement args)
        {
            string name = (GetS(args, "name", "") ?? "").Trim();
            // An empty name stops here, before any document work.
            if (string.IsNullOrEmpty(name)) return new { ok = false, kind = "invalid_input", message = "缺少 name（underlay_list 里的名字）", hint = "name 是定义名（默认取文件名去扩展名），不是文件路径" };
            return RunInDoc<object>(() =>
            {
                var doc = Acap.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
                var db = doc.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Each tuple's Item1 is the kind label reported back; its Item2 is the
                    // definition type used to look up the dictionary key.
                    foreach (var k in UnderlayKinds())
                    {
                        string dictKey;
                        // A kind whose key cannot be obtained is skipped rather than ending the
                        // search.
                        try { dictKey = UnderlayDefinition.GetDictionaryKey(k.Item2); } catch { continue; }
                        // Passing false keeps the probe from creating empty dictionaries in
                        // drawings that have none.
                        var subId = EnsureSubDictionary(tr, db, dictKey, false);   // 探测不分配
                        if (subId.IsNull || subId.IsErased) continue;
                        var sub = (DBDictionary)tr.GetObject(subId, OpenMode.ForWrite);
                        string foundKey = null; var defId = ObjectId.Null;
                        foreach (var e in sub)
                        {
                            // The match ignores case, but the stored spelling is kept, so asking
                            // for "a1" removes and reports "A1".
                            if (string.Equals(e.Key, name, StringComparison.OrdinalIgnoreCase)) { foundKey = e.Key; defId = e.Value; break; }
                        }
                        if (foundKey == null) continue;
                        // References are erased before the definition, so none is left pointing at
                        // an erased definition.
                        var refs = CollectDefReferences(tr, db, defId, false);
                        foreach (var rid in refs)
                        {
                            var ent = tr.GetObject(rid, OpenMode.ForWrite, false) as Entity;
                            if (ent != null) ent.Erase();
                        }
                        sub.Remove(foundKey);
                        var def = tr.GetObject(defId, OpenMode.ForWrite, false) as UnderlayDefinition;
                        if (def != null) def.Erase();
                        // Commit and return inside the loop mean only the first kind, in
                        // UnderlayKinds order, whose dictionary holds the name is removed.
                        tr.Commit();
                        return new { ok = true, kind = k.Item1, name = foundKey, removedReferences = refs.Count, hint = "定义已删；若图面还有残留显示，REGEN 一次" };
                    }
                    // No commit happens on this path, so disposing the transaction leaves the
                    // drawing unchanged.
                    return new { ok = false, kind = "not_found", message = "没有这个底图定义：" + name, hint = "underlay_list 看现有的 pdf/dwf/dgn 定义名" };
                }
            });
        }
        #endregion

        internal static string ComposeKey(string type, long a, long b, long c, long d)
        {
            // Joins the parts with '|', e.g. ComposeKey("Line", 1, 2, 3, 4) gives "Line|1|2|3|4";
            // a negative part keeps its minus sign.
            return type + "|" + a.ToString() + "|" + b.ToString() + "|" + c.ToString() + "|" + d.ToString();
        }

        /// <summary>
        /// Keys ignore case, so "Floor1" and "FLOOR1" address the same snapshot.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SceneSnapshotData> SceneSnapshots = new ConcurrentDictionary<string, SceneSnapshotData>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps DXF entity names to class names, e.g. "LWPOLYLINE" to "Polyline" and "INSERT" to
        /// "BlockReference"; lookups ignore case.
        /// </summary>
        private static readonly Dictionary<string, string> SelTypeAlias = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["LWPOLYLINE"] = "Polyline", ["POLYLINE2D"] = "Polyline2d", ["POLYLINE3D"] = "Polyline3d",
            ["INSERT"] = "BlockReference", ["TEXT"] = "DBText", ["MTEXT"] = "MText", ["POINT"] = "DBPoint",
            ["SOLID"] = "Solid", ["3DFACE"] = "Face", ["LEADER"] = "Leader", ["MLEADER"] = "MLeader",
            ["ATTRIB"] = "AttributeReference", ["ATTDEF"] = "AttributeDefinition", ["HATCH"] = "Hatch",
            ["SPLINE"] = "Spline", ["ELLIPSE"] = "Ellipse", ["CIRCLE"] = "Circle", ["ARC"] = "Arc",
            ["LINE"] = "Line", ["RAY"] = "Ray", ["XLINE"] = "Xline", ["REGION"] = "Region",
            ["3DSOLID"] = "Solid3d", ["WIPEOUT"] = "Wipeout", ["IMAGE"] = "RasterImage", ["VIEWPORT"] = "Viewport",
        };

        /// <summary>
        /// Each key has its own stack, so the most recently pushed VwSnapshot comes off first. It
        /// is a plain Dictionary, not a concurrent one.
        /// </summary>
        private static readonly Dictionary<string, Stack<VwSnapshot>> VwPrevStack = new Dictionary<string, Stack<VwSnapshot>>(StringComparer.OrdinalIgnoreCase);
    }
}
