/*
 * Restores and deletes named UCS records, converts a point between two frames given by an origin
 * and two axes, and detaches, unloads or binds xref block definitions. Each public tool checks its
 * JSON input first. Drawing work then runs inside a RunInDoc callback against the active document,
 * and the result is an anonymous object with ok, kind, message and hint fields. Lookups happen in
 * short transactions that are committed and disposed before the database-level call runs, and a
 * fresh transaction then reads the state back, so success is reported from what the drawing
 * actually holds. Private helpers find xref block records, check axis pairs and read frames from
 * JSON.
 */
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Windows;
using CadQuantityTakeoffToolbox.McpServer;
using ACApp = Autodesk.AutoCAD.ApplicationServices.Application;
using System.Runtime.InteropServices;

namespace CadQuantityTakeoffToolbox.McpServer;

public sealed partial class McpToolEngine
{
    /// <summary>坐标系参数校验，返回正交单位轴与错误文本。</summary>
    private static bool VwOrthonormal(Vector3d xIn, Vector3d yIn, out Vector3d x, out Vector3d y, out string? why)
    {
        // The outputs are assigned before any early return because out parameters must be set on
        // every path, so a caller that gets false still sees the world axes and a reason.
        x = Vector3d.XAxis; y = Vector3d.YAxis; why = null;
        if (xIn.Length < GeomTolAng) { why = "xAxis 长度为 0"; return false; }
        if (yIn.Length < GeomTolAng) { why = "yAxis 长度为 0"; return false; }
        x = xIn.GetNormal();
        var yN = yIn.GetNormal();
        // Both vectors are normalized here, so the dot product is the cosine of their angle, and
        // the absolute value also rejects axes that point opposite ways; for example xIn=(1,0,0)
        // and yIn=(1,0.01,0) give a dot of about 0.99995 and are refused.
        if (Math.Abs(x.DotProduct(yN)) > 0.999) // ~2.5°
        { why = "xAxis 与 yAxis 近似平行（夹角 < ~2.5°）"; return false; }
        // 去掉 yAxis 在 xAxis 上的分量后归一化，得到与 x 垂直的 y
        y = (yIn - x * x.DotProduct(yIn)).GetNormal();
        // Worked example: xIn=(2,0,0) and yIn=(1,1,0) give x=(1,0,0); subtracting the projection
        // (1,0,0) from yIn leaves (0,1,0), so y=(0,1,0); neither input needs unit length or a
        // right angle.
        return true;
    }

    /// <summary>外部参照块表记录：只有 FromExternalReference 的块才是 XREF 定义。</summary>
    private static bool TryFindXrefBtr(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.Database db,
        string name, out ObjectId foundId, out string foundName, out int refCount)
    {
        // These defaults are what a caller sees when no match is found: a null id, an empty name
        // and a zero count.
        foundId = ObjectId.Null; foundName = ""; refCount = 0;
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId id in bt)
        {
            BlockTableRecord btr;
            // A record that fails to open is skipped, so one bad entry does not abort the scan.
            try { btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead); } catch { continue; }
            if (!btr.IsFromExternalReference) continue;
            // Matching ignores case, and the first match wins; foundName keeps the drawing's own
            // spelling, which is the one callers report and reuse.
            if (!string.Equals(btr.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
            foundId = id; foundName = btr.Name;
            // The reference count is taken at lookup time, before any detach or unload, so callers
            // report the number as it was before the operation.
            refCount = btr.GetBlockReferenceIds(true, true).Count;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the names of all xref definitions when filterName is null or whitespace, otherwise
    /// only those whose names match it ignoring case; XrefDetach uses a non-empty result to show
    /// that a detach did not take effect.
    /// </summary>
    private static List<string> CollectXrefNames(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.Database db, string? filterName)
    {
        var xrNames = new List<string>();
        var bt2 = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId id in bt2)
        {
            BlockTableRecord btr; try { btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead); } catch { continue; }
            if (!btr.IsFromExternalReference) continue;
            if (string.IsNullOrWhiteSpace(filterName) || string.Equals(btr.Name, filterName, StringComparison.OrdinalIgnoreCase))
                xrNames.Add(btr.Name);
        }
        return xrNames;
    }

    /// <summary>
    /// 遍历所有块表记录里的 RasterImage / UnderlayReference，匹配 ImageDefId / DefinitionId。
    /// 要逐个块开读，所以枚举代价是 O(块数×实体数)。
    /// </summary>
    private static List<ObjectId> CollectDefReferences(
        Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.Database db,
        ObjectId defId, bool raster)
    {
        // Every non-xref block record, including layout blocks, is scanned. Entities are compared
        // by definition id: raster selects RasterImage.ImageDefId, otherwise
        // UnderlayReference.DefinitionId. If nothing refers to defId, the list comes back empty.
        var refs = new List<ObjectId>();
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId btid in bt)
        {
            BlockTableRecord btr;
            try { btr = (BlockTableRecord)tr.GetObject(btid, OpenMode.ForRead); } catch { continue; }
            if (btr.IsFromExternalReference) continue; // 参照定义本身不算"参照实体"
            foreach (ObjectId eid in btr)
            {
                Entity? ent;
                // The as-cast turns non-entity objects into null and open failures are skipped, so
                // only readable entities are tested.
                try { ent = tr.GetObject(eid, OpenMode.ForRead) as Entity; } catch { continue; }
                if (ent == null) continue;
                if (raster)
                {
                    if (ent is RasterImage ri && ri.ImageDefId == defId) refs.Add(eid);
                }
                else
                {
                    if (ent is UnderlayReference ur && ur.DefinitionId == defId) refs.Add(eid);
                }
            }
        }
        return refs;
    }

    /// <summary>
    /// Returns the id stored under key in the named objects dictionary. A missing key gives
    /// ObjectId.Null when create is false; when create is true, the dictionary is opened for write
    /// so SetAt can add a new sub-dictionary. The addition persists only if the caller commits tr.
    /// </summary>
    private static ObjectId EnsureSubDictionary(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.Database db, string key, bool create)
    {
        var ndict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, create ? OpenMode.ForWrite : OpenMode.ForRead);
        if (ndict.Contains(key)) return ndict.GetAt(key);
        if (!create) return ObjectId.Null;
        var sub = new DBDictionary();
        var sid = ndict.SetAt(key, sub);
        // Registering the new dictionary with the transaction puts it under the transaction's
        // ownership alongside the SetAt entry.
        tr.AddNewlyCreatedDBObject(sub, true);
        return sid;
    }

    // ---------------------------------------------------------------- ucs_named_restore / ucs_named_delete

    public object UcsNamedRestore(JsonElement args)
    {
        // A missing property or a whitespace-only name is refused before any document is touched.
        var name = GetS(args, "name", null)?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(name)) return new { ok = false, kind = "invalid_input", message = "缺少 name" };

        return RunInDoc<object>(() =>
        {
            // state carries the origin and axes requested by the record and, later, the values
            // read back from the database; UcsReadbackMatches receives both through it.
            var state = new UcsReadback();
            var doc = ACApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开图纸" };
            var db = doc.Database;
            var ed = doc.Editor;
            // before 快照：切换前从数据库读一次原点
            Point3d beforeO = db.Ucsorg;

            // select，用事务里现取的 id（不跨事务句柄）
            ObjectId ucsId;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var tbl = (UcsTable)tr.GetObject(db.UcsTableId, OpenMode.ForRead);
                // Checking Has first lets a missing name return not_found instead of reaching the
                // indexer.
                if (!tbl.Has(name)) return new { ok = false, kind = "not_found", message = "没有这个 UCS：" + name, hint = "ucs_named_list 看现有名字" };
                ucsId = tbl[name];
                var rec = (UcsTableRecord)tr.GetObject(ucsId, OpenMode.ForRead);
                // The record's values are copied out while the transaction is open, so they stay
                // usable after it is disposed as the target for the read-back check and the db.Ucs
                // retry.
                state.origin = rec.Origin; state.xAxis = rec.XAxis; state.yAxis = rec.YAxis;
                tr.Commit();
            }

            // 切换路径：view.SetUcs(ucsId) + SetCurrentView 是主路径；
            // fallback 两条：db.Ucsname、Editor.Command。
            string path = "view.SetUcs";
            // lastErr holds the view.SetUcs failure, and path names the route that last took
            // effect; it is returned as via.
            Exception? lastErr = null;
            bool set = false;
            try
            {
                // The view is read, changed and written back, because SetUcs changes only the
                // local view object until SetCurrentView applies it.
                var v = ed.GetCurrentView();
                v.SetUcs(ucsId);
                ed.SetCurrentView(v);
                set = true;
            }
            catch (Exception ex) { lastErr = ex; path = "view.SetUcs(failed)"; }
            // The fallbacks are nested, so each runs only when the one before it throws; if all
            // three throw, the tool returns unsupported with all three messages joined.
            if (!set)
            {
                // fallback1：直接设 db.Ucsname
                try { db.Ucsname = ucsId; path = "db.Ucsname"; set = true; }
                catch (Exception exName)
                {
                    // fallback2：经 Editor.Command("_.UCS","_R",name) 让 AutoCAD 命令引擎切换
                    try { ed.Command("_.UCS", "_R", name); path = "Editor.Command"; set = true; }
                    catch (Exception exCmd)
                    {
                        return new
                        {
                            ok = false,
                            kind = "unsupported",
                            message = "设置当前 UCS 失败：view.SetUcs → " + (lastErr?.Message ?? "?") + "；db.Ucsname → " + exName.Message + "；Editor.Command → " + exCmd.Message,
                            hint = "三条托管/命令入口都被上下文拒绝；请人工执行 _.UCS R 或在模型空间下重试",
                        };
                    }
                }
            }
            // Viewport refresh errors are ignored. The check always reads db.Ucsorg, Ucsxdir and
            // Ucsydir, because set=true only means that no exception was thrown.
            try { ed.UpdateTiledViewportsFromDatabase(); } catch { }
            state.nowOrigin = db.Ucsorg; state.nowX = db.Ucsxdir; state.nowY = db.Ucsydir;
            bool applied = UcsReadbackMatches(ref state);
            if (!applied)
            {
                // 读回不一致时再直接写 db.Ucs 一次并重新读回
                try
                {
                    // The retry builds the frame from the record's stored origin and axes, and the
                    // suffix makes via read, for example, "view.SetUcs+db.Ucs".
                    db.Ucs = new CoordinateSystem3d(state.origin, state.xAxis, state.yAxis);
                    path += "+db.Ucs";
                    try { ed.UpdateTiledViewportsFromDatabase(); } catch { }
                    state.nowOrigin = db.Ucsorg; state.nowX = db.Ucsxdir; state.nowY = db.Ucsydir;
                    applied = UcsReadbackMatches(ref state);
                }
                catch (Exception ex)
                {
                    // The retry's error is kept only when nothing failed earlier, so firstError is
                    // always the earliest failure.
                    if (lastErr == null) lastErr = ex;
                }
            }
            // ok follows the read-back comparison, not the path taken; origin and the axes are the
            // read-back values, beforeOrigin is the snapshot, and currentUcsId is the handle of
            // db.Ucsname or null.
            return new
            {
                ok = applied,
                kind = applied ? (string?)null : "unsupported",
                message = applied ? (string?)null : "设置未生效：读回的 UCS 基点/轴向与请求不一致。实测 SetUcs+SetCurrentView 不抛异常但 db.Ucsorg 不变；db.Ucsname / db.Ucs 直接 eInvalidContext。",
                hint = applied ? (string?)null : "本版本的当前 UCS 无法通过托管 API 切换；可先用 -UCS 命令手工切换，或在模型空间（TILEMODE=1）下重试",
                name,
                via = path,
                origin = VwPt(state.nowOrigin),
                xAxis = VwVec(state.nowX),
                yAxis = VwVec(state.nowY),
                beforeOrigin = VwPt(beforeO),
                currentUcsId = db.Ucsname.IsNull ? null : db.Ucsname.Handle.ToString(),
                firstError = lastErr?.Message,
            };
        });
    }

    /// <summary>
    /// Erases one named UCS record, refusing a record whose geometry matches the world system and
    /// refusing the current UCS.
    /// </summary>
    public object UcsNamedDelete(JsonElement args)
    {
        var name = GetS(args, "name", null)?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(name)) return new { ok = false, kind = "invalid_input", message = "缺少 name" };

        return RunInDoc<object>(() =>
        {
            var doc = ACApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开图纸" };
            var db = doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var tbl = (UcsTable)tr.GetObject(db.UcsTableId, OpenMode.ForWrite);
                if (!tbl.Has(name)) return new { ok = false, kind = "not_found", message = "没有这个 UCS：" + name };
                var id = tbl[name];
                var rec = (UcsTableRecord)tr.GetObject(id, OpenMode.ForWrite);
                // The world check tests the record's origin and axes, not its name, so any record
                // whose geometry matches the world system is refused whatever it is called.
                if (VwIsWorldUcs(rec.Origin, rec.XAxis, rec.YAxis))
                    return new { ok = false, kind = "invalid_input", message = "这条记录是世界坐标系（原点 0、轴同 WCS），拒绝删除", hint = "世界 UCS 是图形基准，删掉会让所有坐标解释变化" };
                // The current UCS is compared by object id against db.Ucsname.
                if (!db.Ucsname.IsNull && db.Ucsname == id)
                    return new { ok = false, kind = "invalid_input", message = "这是当前 UCS，正在用，不能删除", hint = "先切到别的 UCS（或世界坐标系）再删" };
                // Every early return above leaves the using block without a commit, so a refusal
                // erases nothing.
                rec.Erase();
                tr.Commit(); // 提交后才回报成功
                return new { ok = true, name, deleted = true };
            }
        });
    }

    /// <summary>
    /// 点变换（pure math）。底层调用 Autodesk.AutoCAD.Geometry.Matrix3d.AlignCoordinateSystem（AutoCAD 托管 API）：
    /// 传入 origin + 2 个轴做右手系，输出变换后的点坐标和 4x4 矩阵。
    /// </summary>
    public object UcsTransform(JsonElement args)
    {
        // This tool is pure math: it needs no open document and does not go through RunInDoc.
        var pIn = VwPoint3(args, "point", 0d);
        if (pIn == null) return new { ok = false, kind = "invalid_input", message = "缺少 point:[x,y,z]" };

        var fromE = VwCoordSys(args, "from");
        var toE   = VwCoordSys(args, "to");
        if (fromE == null || toE == null) return new { ok = false, kind = "invalid_input", message = "from / to 里的 origin/xAxis/yAxis 必须是 3 个数的数组", hint = "缺省整块表示 WCS；例如 {point:[1,2,0],to:{origin:[10,0,0],xAxis:[1,0,0],yAxis:[0,1,0]}}" };
        var oFr = fromE.Value.Origin; var xFr = fromE.Value.X; var yFr = fromE.Value.Y;
        var oTo = toE.Value.Origin;   var xTo = toE.Value.X;   var yTo = toE.Value.Y;
        // A from or to object that is present but lacks origin, xAxis or yAxis, or holds a
        // malformed one, yields null fields here.
        if (oFr == null || xFr == null || yFr == null || oTo == null || xTo == null || yTo == null)
            return new { ok = false, kind = "invalid_input", message = "from/to 里任一 origin/xAxis/yAxis 不完整" };

        // Each axis pair is orthonormalized first, so callers may pass unscaled or slightly skewed
        // axes; z is then taken as x cross y, which makes both frames right-handed.
        if (!VwOrthonormal(xFr.Value, yFr.Value, out var xA, out var yA, out var whyA)) return new { ok = false, kind = "invalid_input", message = "from 的轴向无效：" + whyA };
        if (!VwOrthonormal(xTo.Value, yTo.Value, out var xB, out var yB, out var whyB)) return new { ok = false, kind = "invalid_input", message = "to 的轴向无效：" + whyB };
        var zA = xA.CrossProduct(yA);
        var zB = xB.CrossProduct(yB);
        Matrix3d m;
        // The matrix moves the from frame onto the to frame; for example, point (1,2,0) with from
        // as WCS and to at origin (10,0,0) with WCS axes becomes (11,2,0).
        m = Matrix3d.AlignCoordinateSystem(oFr.Value, xA, yA, zA, oTo.Value, xB, yB, zB);
        var outPt = pIn.Value.TransformBy(m);
        // matrix returns the 16 values of m, and the axes returned are the orthonormalized ones
        // actually used, not the raw input.
        return new
        {
            ok = true,
            // 结果点 x/y/z（Matrix3d.AlignCoordinateSystem + Point3d.TransformBy 实算）
            result = new[] { outPt.X, outPt.Y, outPt.Z },
            matrix = m.ToArray(),
            fromAxes = new { x = VwVec(xA), y = VwVec(yA), z = VwVec(zA) },
            toAxes = new { x = VwVec(xB), y = VwVec(yB), z = VwVec(zB) },
        };
    }

    /// <summary>读 args.from / args.to 里 nested 的 {origin,xAxis,yAxis}（各为 3 个 double 的数组）。缺省整块时按 WCS。</summary>
    private static VwSys? VwCoordSys(JsonElement args, string key)
    {
        // A missing key, or a value that is not an object, means WCS.
        if (!args.TryGetProperty(key, out var o) || o.ValueKind != JsonValueKind.Object)
            return new VwSys { Origin = Point3d.Origin, X = Vector3d.XAxis, Y = Vector3d.YAxis };
        return new VwSys { Origin = VwPoint3(o, "origin", 0d), X = VwVector3(o, "xAxis"), Y = VwVector3(o, "yAxis") };
    }

    // --------------------------------------------------------------- xref

    /// <summary>
    /// 删除一张图里已附着的外部参照。
    /// DetachXref 接受 xref 块表记录的 ObjectId，拆除引用与定义；失败时给出明确错误而不是静默。
    /// </summary>
    public object XrefDetach(JsonElement args)
    {
        // The name is trimmed and must be non-empty.
        var name = GetS(args, "name", null)?.Trim() ?? "";
        if (string.IsNullOrEmpty(name)) return new { ok = false, kind = "invalid_input", message = "缺少 name（要删除的外部参照名）", hint = "先调 xref_list 看已附着的外部参照名" };
        return RunInDoc<object>(() =>
        {
            var doc = ACApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
            var db = doc.Database;
            ObjectId xrefBtrId; string foundName; int refCount;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The lookup runs in its own read transaction, and only the id, name and count
                // leave it, so DetachXref runs with no transaction open.
                if (!TryFindXrefBtr(tr, db, name, out xrefBtrId, out foundName, out refCount))
                    return new { ok = false, kind = "not_found", message = "没有这个外部参照：" + name, hint = "xref_list 看已附着的名字（区分大小写无要求，但要完全一致）" };
                tr.Commit(); // 只读查询无改动；避免 Dispose 时隐式回滚
            }
            // DetachXref 直接拆引用+定义
            try { db.DetachXref(xrefBtrId); }
            catch (Exception ex)
            {
                // The failure result carries the found name so the caller can retry with the exact
                // spelling.
                return new
                {
                    ok = false,
                    kind = "engine",
                    name = foundName,
                    message = "DetachXref 失败：" + ex.Message,
                    hint = "常见原因：该参照是别人嵌套进来的（非本图直接附着），或文件被占用；可先用 xref_unload 卸载再试",
                };
            }
            // 回报前再检查块表已无同名 xref 记录
            using (var tr2 = db.TransactionManager.StartTransaction())
            {
                // 仍在表中则 DetachXref 虽未抛异常却没真拆——不回报成功
                bool stillPresent = CollectXrefNames(tr2, db, foundName).Count > 0;
                tr2.Commit();
                if (stillPresent)
                    return new
                    {
                        ok = false,
                        kind = "engine",
                        name = foundName,
                        message = "DetachXref 未抛异常，但重新检查时定义仍在块表里",
                        hint = "这是异常状态，请 UNDO 回退后改用命令行 XREF → 拆离 手工确认",
                    };
            }
            // removedReferences is the direct-reference count taken before the detach.
            return new { ok = true, name = foundName, removedReferences = refCount, hint = "引用与定义都已删除；如需回退用 undo" };
        });
    }

    /// <summary>
    /// 卸载一张图里已附着的外部参照（定义仍留在块表，只把 xref 记录置为 Unloaded 状态）。
    /// </summary>
    public object XrefUnload(JsonElement args)
    {
        // The name is trimmed and must be non-empty; exactly one xref is unloaded per call.
        var name = GetS(args, "name", null)?.Trim() ?? "";
        if (string.IsNullOrEmpty(name)) return new { ok = false, kind = "invalid_input", message = "缺少 name", hint = "xref_unload 一次只卸一个，避免误伤整张图的参照" };
        return RunInDoc<object>(() =>
        {
            var doc = ACApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
            var db = doc.Database;
            ObjectId btrId; string foundName; int refCount;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // As in detach, the lookup transaction is committed and closed before UnloadXrefs
                // runs.
                if (!TryFindXrefBtr(tr, db, name, out btrId, out foundName, out refCount))
                    return new { ok = false, kind = "not_found", message = "没有这个外部参照：" + name, hint = "xref_list 核对名字" };
                tr.Commit();
            }
            // UnloadXrefs 以 ObjectIdCollection 批量执行
            var ids = new ObjectIdCollection();
            // The collection holds only the one matched definition.
            ids.Add(btrId);
            try { db.UnloadXrefs(ids); }
            catch (Exception ex)
            {
                return new
                {
                    ok = false,
                    kind = "engine",
                    name = foundName,
                    message = "UnloadXrefs 失败：" + ex.Message,
                    hint = "若该参照被其它参照嵌套依赖，CAD 会拒绝卸载 —— 先卸父参照",
                };
            }
            // 回报前读回卸载状态与路径
            bool isUnloaded = false;
            string pathName = "";
            using (var trv = db.TransactionManager.StartTransaction())
            {
                // The record is reopened after the unload. If it cannot be cast, unloaded stays
                // false and path stays empty while ok is still true, so callers should read the
                // unloaded field.
                var btrV = trv.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                if (btrV != null) { isUnloaded = btrV.IsUnloaded; pathName = btrV.PathName ?? ""; }
                trv.Commit();
            }
            return new { ok = true, name = foundName, unloaded = isUnloaded, references = refCount, path = pathName, hint = "定义仍在块表里；要恢复用 xref_reload" };
        });
    }

    /// <summary>
    /// 把外部参照绑定进本图：insert=0 走「绑定(Bind)」，非 0 走「插入(Insert)」；原参照定义消失。
    /// </summary>
    public object XrefBind(JsonElement args)
    {
        // Unlike detach and unload, an empty name is allowed here and selects every xref in the
        // drawing.
        var name = GetS(args, "name", null)?.Trim() ?? "";
        // Any non-zero insert value selects insert mode; the flag is passed straight to BindXrefs.
        bool renameExternal = GetI(args, "insert", 0) != 0;

        return RunInDoc<object>(() =>
        {
            var doc = ACApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
            var db = doc.Database;
            var foundNames = new List<string>();
            var bindIds = new ObjectIdCollection();
            // 先做只读枚举（确定目标 + 同名过滤），事务 Commit 后 Dispose；避免读事务在写动词执行期间仍持有
            var nonXrefNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId id in bt)
                {
                    BlockTableRecord btr; try { btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead); } catch { continue; }
                    // Layout and anonymous blocks are left out of both the snapshot and the bind
                    // targets.
                    if (btr.IsLayout || btr.IsAnonymous) continue;
                    nonXrefNames.Add(btr.Name);
                    if (!btr.IsFromExternalReference) continue;
                    // With a name given, only the xref matching it, ignoring case, is bound;
                    // otherwise every xref is.
                    if (!string.IsNullOrWhiteSpace(name) && !string.Equals(btr.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                    bindIds.Add(id);
                    foundNames.Add(btr.Name);
                }
                tr.Commit(); // 只读枚举；Commit 结束句柄作用域
            }
            // An empty collection is reported as not_found before BindXrefs is called, with a
            // message that depends on whether a name was given.
            if (bindIds.Count == 0)
                return new { ok = false, kind = "not_found", message = string.IsNullOrWhiteSpace(name) ? "图纸里没有外部参照" : "没有这个外部参照：" + name, hint = "xref_list 核对名字；已绑定的参照不再是 xref，也不会出现在这里" };
            // 第二个参数：true = 插入(Insert)，false = 绑定(Bind)
            try { db.BindXrefs(bindIds, renameExternal); }
            catch (Exception ex)
            {
                return new
                {
                    ok = false,
                    kind = "engine",
                    count = bindIds.Count,
                    message = "BindXrefs 失败：" + ex.Message,
                    hint = "绑定要求参照已解析（resolved=true）；未解析的先 xref_path_fix 修路径",
                };
            }
            // 诊断：绑定后块表里新出现的普通块名；绑定命名由引擎完成，工具不重建块
            var newBlockNames = new List<string>();
            // After binding, any non-layout, non-anonymous name missing from the snapshot is
            // listed; a name that existed before, such as one the engine reuses, is not listed.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId id in bt)
                {
                    BlockTableRecord btr; try { btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead); } catch { continue; }
                    if (btr.IsLayout || btr.IsAnonymous) continue;
                    if (nonXrefNames.Contains(btr.Name)) continue;
                    newBlockNames.Add(btr.Name);
                }
                tr.Commit();
            }
            // count equals the number of definitions passed to BindXrefs, because foundNames and
            // bindIds are filled together.
            return new
            {
                ok = true,
                mode = renameExternal ? "insert" : "bind",
                boundXrefs = foundNames,
                count = foundNames.Count,
                newBlockNames,
                hint = "绑定后原参照定义已消失，同名块以 newBlockNames 为准",
            };
        });
    }
}
