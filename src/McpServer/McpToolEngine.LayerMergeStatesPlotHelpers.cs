/*
 * Moves every entity on one layer of the active drawing's layouts onto another layer, then erases
 * the emptied source layer in a separate transaction when nothing blocks it. It also flattens the
 * layer filter tree into rows, and saves, restores, lists or deletes named layer states by trying
 * a fixed list of ObjectId candidates until one verifiably works. Each public tool validates its
 * JSON input first and only then hands a lambda to RunInDoc, returning an anonymous result object
 * with ok, kind and message instead of throwing. The Plot helpers at the end read loosely typed
 * JSON numbers and booleans, open layouts by name, parse scale text and match paper names against
 * the plot device's media list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Geometry;
using GeoPoint = Autodesk.AutoCAD.Geometry.Point3d;
using GeoVector = Autodesk.AutoCAD.Geometry.Vector3d;
using GeoArc = Autodesk.AutoCAD.Geometry.CircularArc3d;
using GeoLine = Autodesk.AutoCAD.Geometry.LineSegment3d;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.LayerManager;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.Runtime;
using Configuration = System.Configuration;
using Environment = System.Environment;
using Exception = System.Exception;
using Form = System.Windows.Forms.Form;
using IO = System.IO;
using Marshal = System.Runtime.InteropServices.Marshal;
using SysTimer = System.Threading.Timer;
using Win32 = System.Windows.Forms;

namespace CadQuantityTakeoffToolbox.McpServer
{
    /// <summary>图层状态揉核：UI 线程上 db 的增删改查 + 绘图设备校验本机打印机/纸张。归图层状态这一条线的代码。</summary>
    public sealed partial class McpToolEngine
    {
        /// <summary>
        /// Returns an error before touching the drawing when from or to is missing, blank or names
        /// the same layer ignoring case, so "Wall" to "WALL" is rejected. Entity moves and the
        /// source layer delete run in two transactions, so a failed delete never undoes moves
        /// already committed; every result after the moves carries moved and failed so the caller
        /// can see partial work.
        /// </summary>
        public object LayerMerge(JsonElement args)
        {
            bool fromProp;
            var from = (ReadStr(args, "from", out fromProp) ?? "").Trim();
            bool toProp;
            var to = (ReadStr(args, "to", out toProp) ?? "").Trim();
            if (!fromProp || from.Length == 0 || !toProp || to.Length == 0)
                return new { ok = false, kind = "invalid_input", message = "需要 from 与 to",
                    hint = "{\"from\":\"WALL-OLD\",\"to\":\"WALL\"}" };
            if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
                return new { ok = false, kind = "invalid_input", message = "from 与 to 是同一个图层" };
            // deleteSource defaults to true; an explicit value must be accepted by TryReadBool or
            // the whole call fails as invalid_input.
            bool deleteSource = true;
            if (args.TryGetProperty("deleteSource", out _))
            {
                bool flag; string flagError;
                if (!TryReadBool(args, "deleteSource", out flag, out flagError))
                    return new { ok = false, kind = "invalid_input", message = flagError };
                deleteSource = flag;
            }
            return RunInDoc<object>(() =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
                var db = doc.Database;
                int moved = 0;
                var failed = new List<object>();
                try
                {
                    // The existence checks run inside this transaction before any write, and
                    // returning from inside the using leaves it uncommitted, so a missing layer
                    // changes nothing.
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                        if (!lt.Has(from))
                            return new { ok = false, kind = "not_found", message = "没有源图层：" + from };
                        if (!lt.Has(to))
                            return new { ok = false, kind = "not_found", message = "没有目标图层：" + to,
                                hint = "先用 layer_create 建目标图层，或用 layer_set 改名" };
                        // Only layout block records (model space and paper space layouts) are
                        // walked here, so entities inside block definitions stay on the source
                        // layer; the usage check before deleting catches that case.
                        foreach (ObjectId spaceId in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                        {
                            var space = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForRead);
                            if (!space.IsLayout) continue;
                            foreach (ObjectId id in space)
                            {
                                Entity ent;
                                // A read failure is logged with its handle and skipped rather than
                                // aborting the walk, so one unreadable object costs only its own
                                // row in failed.
                                try { ent = (Entity)tr.GetObject(id, OpenMode.ForRead); }
                                catch (Exception e)
                                {
                                    failed.Add(new { handle = id.Handle.ToString(), reason = e.Message });
                                    continue;
                                }
                                // Layer names compare ignoring case, consistent with the
                                // case-insensitive checks made on from and to above.
                                if (!string.Equals(ent.Layer, from, StringComparison.OrdinalIgnoreCase)) continue;
                                try
                                {
                                    // The entity is reopened for write only after it matched, so
                                    // non-matching entities are never upgraded; a write failure is
                                    // recorded with its exception type and the walk continues,
                                    // which is why moved can be smaller than the number of
                                    // matching entities.
                                    var w = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                                    w.Layer = to;
                                    moved++;
                                }
                                catch (Exception e)
                                {
                                    failed.Add(new { handle = id.Handle.ToString(),
                                        reason = e.GetType().Name + ": " + e.Message });
                                }
                            }
                        }
                        // Commit runs once after all spaces, so every successful move lands
                        // together; an exception before this point goes to the catch below with
                        // the counts gathered so far.
                        tr.Commit();
                    }
                }
                catch (Exception ex)
                {
                    // moved and failed here describe work attempted before the exception, and the
                    // transaction was not committed.
                    return new { ok = false, kind = "engine", message = "移动实体失败：" + ex.Message,
                        moved = moved, failed = failed };
                }
                // With deleteSource false the tool stops after the moves and reports the source
                // layer as kept.
                if (!deleteSource)
                    return new { ok = true, from = from, to = to, moved = moved, failed = failed,
                        deleted = false, hint = "deleteSource=false，源图层保留" };
                try
                {
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        // Each early return below leaves this second transaction uncommitted, so a
                        // refused delete still reports ok true with the committed move counts plus
                        // a reason.
                        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                        if (!lt.Has(from))
                            return new { ok = true, from = from, to = to, moved = moved,
                                failed = failed, deleted = false, reason = "源图层已不存在" };
                        // Layer 0 is compared ignoring case and always refused, even when the
                        // moves left it empty.
                        if (string.Equals(from, "0", StringComparison.OrdinalIgnoreCase))
                            return new { ok = true, from = from, to = to, moved = moved,
                                failed = failed, deleted = false, reason = "图层 0 不能删除" };
                        // The current layer cannot be erased, so a from equal to CLAYER is refused
                        // with a hint to switch the current layer to the target first.
                        string cur = CurrentLayerName(tr, db);
                        if (string.Equals(from, cur, StringComparison.OrdinalIgnoreCase))
                            return new { ok = true, from = from, to = to, moved = moved,
                                failed = failed, deleted = false,
                                reason = "源图层是当前层，删不掉；先把 CLAYER 换到 " + to };
                        // This pass walks every block table record, block definitions included,
                        // and stops at the first entity still on from; for example, if one block
                        // definition holds a line on WALL-OLD, usedBy becomes 1, both loops break
                        // and the layer is kept.
                        int usedBy = 0;
                        foreach (ObjectId spaceId in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                        {
                            var space = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForRead);
                            foreach (ObjectId id in space)
                            {
                                // Opening with openErased false and casting with as skips erased
                                // objects and non-entities instead of failing on them.
                                var ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                                if (ent != null && string.Equals(ent.Layer, from,
                                    StringComparison.OrdinalIgnoreCase)) { usedBy++; break; }
                            }
                            if (usedBy > 0) break;
                        }
                        if (usedBy > 0)
                            return new { ok = true, from = from, to = to, moved = moved,
                                failed = failed, deleted = false,
                                reason = "仍有实体引用该图层（多半在块定义里），未删除" };
                        var rec = (LayerTableRecord)tr.GetObject(lt[from], OpenMode.ForWrite);
                        // Layers that come from an external reference are reported and kept rather
                        // than erased.
                        if (rec.IsDependent)
                            return new { ok = true, from = from, to = to, moved = moved,
                                failed = failed, deleted = false,
                                reason = "该图层来自外部参照（xdep），本地不能删除" };
                        // Erase and Commit are the only writes in this transaction, so deleted is
                        // true only when both succeeded.
                        rec.Erase();
                        tr.Commit();
                        return new { ok = true, from = from, to = to, moved = moved, failed = failed,
                            deleted = true };
                    }
                }
                catch (Exception ex)
                {
                    // A failure while deleting still returns ok true, because the moves from the
                    // first transaction are already committed; the reason names the exception and
                    // the hint says the source layer remains, now empty.
                    return new { ok = true, from = from, to = to, moved = moved, failed = failed,
                        deleted = false,
                        reason = "删除源图层失败：" + ex.GetType().Name + ": " + ex.Message,
                        hint = "实体已经搬到 " + to + "，源图层保留为空图层" };
                }
            });
        }
        /// <summary>
        /// Appends the filter and then its nested filters depth first, so rows come out in
        /// pre-order with a depth field that lets a caller rebuild the tree; for a root with
        /// children A and B, each holding one child, the rows are root 0, A 1, A's child 2, B 1,
        /// B's child 2.
        /// </summary>
        private static void WalkLayerFilter(LayerFilter filter, int depth, System.Collections.Generic.List<object> sink)
        {
            // Recursion stops past depth 8, so at most nine levels (depth 0 to 8) appear, and no
            // new row is added once sink holds 500; a null filter adds nothing.
            if (filter == null || depth > 8 || sink.Count >= 500) return;
            string name = null, expression = null;
            bool idFilter = false, proxy = false;
            // Each property is read in its own guard, so a getter that throws leaves only that
            // field at its default (null or false) and the row is still emitted.
            try { name = filter.Name; } catch { }
            try { expression = filter.FilterExpression; } catch { }
            try { idFilter = filter.IsIdFilter; } catch { }
            try { proxy = filter.IsProxy; } catch { }
            // If NestedFilters throws, children stays null and childCount is 0, so the row is
            // emitted but no descent happens.
            int nested = 0;
            LayerFilterCollection children = null;
            try
            {
                children = filter.NestedFilters;
                nested = children != null ? children.Count : 0;
            }
            catch { }
            sink.Add(new
            {
                depth = depth,
                name = name,
                expression = expression,
                isIdFilter = idFilter,
                isProxy = proxy,
                childCount = nested
            });
            if (children == null) return;
            for (int i = 0; i < nested; i++)
            {
                LayerFilter child = null;
                // A child whose indexer throws is skipped and the loop moves on to its siblings.
                try { child = children[i]; } catch { continue; }
                WalkLayerFilter(child, depth + 1, sink);
            }
        }
        /// <summary>
        /// Flattens the active drawing's whole layer filter tree into one list of rows through
        /// WalkLayerFilter starting at depth 0; no input fields are read.
        /// </summary>
        public object LayerFilterList(JsonElement args)
        {
            return RunInDoc<object>(() =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
                var db = doc.Database;
                try
                {
                    LayerFilterTree tree = db.LayerFilters;
                    LayerFilter root = tree.Root;
                    // A null root is treated as an empty tree and returns ok with count 0 rather
                    // than an error.
                    if (root == null)
                        return new { ok = true, count = 0, items = new System.Collections.Generic.List<object>(),
                            hint = "过滤器树为空（该图纸未创建过图层过滤器）" };
                    var linear = new System.Collections.Generic.List<object>();
                    WalkLayerFilter(root, 0, linear);
                    return new { ok = true, count = linear.Count, items = linear };
                }
                catch (Exception ex)
                {
                    // Any exception reading the tree is reported as unsupported with the exception
                    // type, rather than as bad input.
                    return new { ok = false, kind = "unsupported",
                        message = "LayerFilters 读取失败：" + ex.GetType().Name + ": " + ex.Message,
                        hint = "2027 有 Database.LayerFilters（LayerFilterTree）这个公开属性，但运行期读不到；需要的话改用 AcLayer.dll 的 LayerManagerControl（需要 UI 上下文），本工具暂不提供" };
                }
            });
        }

        // 依次尝试的 ObjectId 候选：从空 id 到当前视口、当前空间、布局里的视口实体、视口表的第一条。
        private static System.Collections.Generic.List<LayerStateCandidate> LayerStateCandidates(Database db)
        {
            // Each Resolve is a deferred lambda, so nothing is looked up until the caller invokes
            // it, and a lambda that throws just marks that candidate as failed in the caller's
            // loop; list order is the order of attempts.
            return new System.Collections.Generic.List<LayerStateCandidate>
            {
                new LayerStateCandidate { Label = "ObjectId.Null", Resolve = () => ObjectId.Null },
                new LayerStateCandidate { Label = "db.CurrentViewportTableRecordId",
                    Resolve = () => db.CurrentViewportTableRecordId },
                new LayerStateCandidate { Label = "db.CurrentSpaceId", Resolve = () => db.CurrentSpaceId },
                new LayerStateCandidate { Label = "当前布局的第一个 Viewport 实体", Resolve = () =>
                {
                    // The viewport lookup opens its own short transaction and hands back only the
                    // ObjectId, which stays usable after the transaction is disposed.
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        // Uses the current layout's block, so when that block holds no Viewport
                        // entity this candidate throws instead of returning a null id.
                        var layoutId = LayoutManager.Current.GetLayoutId(LayoutManager.Current.CurrentLayout);
                        var layout = (Layout)tr.GetObject(layoutId, OpenMode.ForRead);
                        var space = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                        foreach (ObjectId id in space)
                            if (tr.GetObject(id, OpenMode.ForRead) is Viewport)
                                return id;
                        throw new InvalidOperationException("当前布局里没有 Viewport 实体");
                    }
                } },
                new LayerStateCandidate { Label = "db.ViewportTableId 的第一条 ViewportTableRecord", Resolve = () =>
                {
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        // Returns the first record the table enumerates, or throws when the table
                        // is empty so the caller moves on.
                        var table = (ViewportTable)tr.GetObject(db.ViewportTableId, OpenMode.ForRead);
                        foreach (ObjectId id in table)
                            return id;
                        throw new InvalidOperationException("ViewportTable 里没有记录");
                    }
                } }
            };
        }

        // ---- layer_state_try_manage -------------
        // LayerStateManager.SaveLayerState / RestoreLayerState(string, ObjectId, int, LayerStateMasks)
        // / DeleteLayerState 的工具版。ObjectId 参数按候选依次尝试，第一个成功的即返回。
        public object LayerStateTryManage(JsonElement args)
        {
            // action is trimmed and lowercased, so " Save " and "SAVE" both select save; name is
            // only trimmed and keeps its case.
            bool hasAction;
            string action = (ReadStr(args, "action", out hasAction) ?? "").Trim().ToLowerInvariant();
            bool hasName;
            string name = (ReadStr(args, "name", out hasName) ?? "").Trim();
            if (!hasAction || action.Length == 0)
                return new { ok = false, kind = "invalid_input", message = "缺少 action",
                    hint = "save / restore / list / delete" };
            // All input is checked before RunInDoc; list is the only action that needs no name.
            if (action != "save" && action != "restore" && action != "list" && action != "delete")
                return new { ok = false, kind = "invalid_input", message = "未知 action：" + action,
                    hint = "save / restore / list / delete" };
            if (action != "list" && (!hasName || name.Length == 0))
                return new { ok = false, kind = "invalid_input", message = action + " 需要 name" };
            return RunInDoc<object>(() =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
                var db = doc.Database;
                var lsm = db.LayerStateManager;
                if (action == "list")
                {
                    var names = new System.Collections.Generic.List<string>();
                    // Names arrive as objects and are stringified, and a null entry becomes an
                    // empty string so count matches the manager's list.
                    foreach (object n in lsm.GetLayerStateNames(true, false))
                    {
                        names.Add(n?.ToString() ?? "");
                    }
                    return new { ok = true, action = action, count = names.Count, items = names };
                }
                // These checks make the actions strict: restore and delete require an existing
                // state, and save refuses an existing name, so save never overwrites.
                if ((action == "restore" || action == "delete") && !lsm.HasLayerState(name))
                    return new { ok = false, kind = "not_found",
                        message = "没有这个图层状态：" + name, hint = "先用 action=list 看现有状态名" };
                if (action == "save" && lsm.HasLayerState(name))
                    return new { ok = false, kind = "invalid_input", message = "图层状态已存在：" + name,
                        hint = "先 action=delete 删掉，或换一个 name（同名覆盖的行为各版本不一致，不赌）" };
                // tried collects one row per failed candidate in candidate order and is returned
                // only when every candidate fails.
                var tried = new System.Collections.Generic.List<object>();
                var candidates = LayerStateCandidates(db);
                // Every candidate is tried with the same action, and the first that both runs
                // without throwing and passes the after-call check returns; a silent no-op is
                // turned into an exception so the loop moves on to the next id.
                foreach (var c in candidates)
                {
                    string label = c.Label;
                    try
                    {
                        ObjectId param = c.Resolve();
                        switch (action)
                        {
                            case "save":
                                // Saves the nine listed layer properties under name, passing the
                                // candidate id as the ObjectId argument.
                                lsm.SaveLayerState(name,
                                    LayerStateMasks.On | LayerStateMasks.Frozen | LayerStateMasks.Locked
                                    | LayerStateMasks.Plot | LayerStateMasks.Color | LayerStateMasks.LineType
                                    | LayerStateMasks.LineWeight | LayerStateMasks.PlotStyle
                                    | LayerStateMasks.Transparency, param);
                                // A save that reports success but leaves no state under name
                                // counts as this candidate failing.
                                if (!lsm.HasLayerState(name))
                                    throw new InvalidOperationException("SaveLayerState 没有抛异常，但 HasLayerState(name) 仍为 false —— 状态没有真正写入");
                                break;
                            case "restore":
                                // 恢复后 LastRestoredLayerState 等于 name 视为已恢复；恢复前就等于 name 时
                                // 无法区分，再用 CompareLayerStateToDb 给出旁证。
                                string lastBefore = lsm.LastRestoredLayerState;
                                // Restores with the mask the state was saved with, so only the
                                // properties recorded in that state are applied.
                                var savedMask = lsm.GetLayerStateMask(name);
                                lsm.RestoreLayerState(name, param, 0, savedMask);
                                string lastAfter = lsm.LastRestoredLayerState;
                                // Traced for name "B": before "A" and after "B" gives
                                // restoreMarked true; before "B" and after anything else gives
                                // priorMarkMatched true and a CompareLayerStateToDb check; before
                                // "A" and after "A" fails both and throws, so the next candidate
                                // is tried.
                                bool restoreMarked = string.Equals(lastAfter, name, StringComparison.Ordinal);
                                bool priorMarkMatched = !restoreMarked &&
                                    string.Equals(lastBefore, name, StringComparison.Ordinal);
                                bool? dbMatchesState = null;
                                if (priorMarkMatched)
                                {
                                    // dbMatchesState stays null when the comparison throws or was
                                    // not needed, so the result tells "not checked" apart from
                                    // "checked and false".
                                    try { dbMatchesState = lsm.CompareLayerStateToDb(name, param); } catch { }
                                }
                                if (!restoreMarked && !priorMarkMatched)
                                    throw new InvalidOperationException(
                                        "RestoreLayerState 没有抛异常，但 LastRestoredLayerState=\"" + lastAfter +
                                        "\"（期望 \"" + name + "\"），未真正恢复");
                                // 可见状态要 REGEN 才看见，落地后做一次。
                                bool regenDone = false;
                                { try { doc.Editor.Regen(); regenDone = true; } catch { } }
                                // A Regen failure is swallowed and shows only as regenerated
                                // false; verified mirrors restoreMarked, so a restore accepted
                                // through priorMarkMatched returns verified false with the weaker
                                // hint.
                                return new { ok = true, action = action, name = name, workingCandidate = c.Label,
                                    mask = (int)savedMask, viewportId = param.IsNull ? "Null" : param.Handle.ToString(),
                                    verified = restoreMarked, dbMatchesState = dbMatchesState, regenerated = regenDone,
                                    hint = restoreMarked ? "已 REGEN；若屏幕仍未变化，再执行一次 REGEN"
                                        : "调用未报错，但无法独立证实已恢复（LastRestoredLayerState 不具区分度）；dbMatchesState 为 true 时可信" };
                            case "delete":
                                // Delete is confirmed by re-checking HasLayerState; a state still
                                // present counts as this candidate failing.
                                lsm.DeleteLayerState(name);
                                if (lsm.HasLayerState(name))
                                    throw new InvalidOperationException("DeleteLayerState 没有抛异常，但 HasLayerState(name) 仍为 true —— 没有真正删除");
                                return new { ok = true, action = action, name = name,
                                    workingCandidate = c.Label };
                            default:
                                continue;
                        }
                        // Only save reaches this return, after its break; regenerated is always
                        // false here because save does no Regen.
                        return new { ok = true, action = action, name = name, workingCandidate = c.Label,
                            mask = 1519, viewportId = param.IsNull ? "Null" : param.Handle.ToString(),
                            regenerated = false };
                    }
                    catch (Exception ex)
                    {
                        // The label was read before Resolve, so even a candidate whose lookup
                        // throws is named in tried with its exception type and message.
                        tried.Add(new { candidate = label, error = ex.GetType().Name + ": " + ex.Message });
                    }
                }
                // Reached only when every candidate threw; tried then lists each candidate's error
                // in the order attempted.
                return new { ok = false, kind = "unsupported", action = action, name = name,
                    tried = tried,
                    hint = "全部候选都失败。这是 ObjectId 语义不明导致的能力缺口，不是参数错；请把 "
                        + "tried[].error 原文带回去，可以用 -LAYERSTATE 命令在 CAD 里手工完成同样的操作" };
            });
        }
        /// <summary>
        /// Builds the common failure shape used by the plot helpers; hint is null when not given.
        /// </summary>
        private static object PlotFail(string kind, string message, string hint = null)
        {
            return new { ok = false, kind = kind, message = message, hint = hint };
        }
        /// <summary>
        /// Accepts a JSON number or a numeric string parsed with the invariant culture; with
        /// NumberStyles.Any the string "1,500" reads as 1500. Returns false with value 0 when the
        /// key is missing, of another kind, or unparsable.
        /// </summary>
        private static bool PlotTryD(JsonElement args, string key, out double value)
        {
            value = 0.0;
            JsonElement node;
            if (!args.TryGetProperty(key, out node)) return false;
            if (node.ValueKind == JsonValueKind.Number) { value = node.GetDouble(); return true; }
            if (node.ValueKind == JsonValueKind.String
                && double.TryParse(node.GetString(), NumberStyles.Any,
                    CultureInfo.InvariantCulture, out value))
                return true;
            return false;
        }
        private static bool PlotTryB(JsonElement args, string key, out bool value)
        {
            value = false;
            JsonElement node;
            if (!args.TryGetProperty(key, out node)) return false;
            switch (node.ValueKind)
            {
                case JsonValueKind.True: value = true; return true;
                case JsonValueKind.False: value = false; return true;
                // A number counts as true when its magnitude exceeds GeomTolAng, so 0 is false and
                // 1 or -1 is true.
                case JsonValueKind.Number: value = Math.Abs(node.GetDouble()) > GeomTolAng; return true;
                case JsonValueKind.String:
                    // Strings are trimmed and lowercased, so " Yes " is true and "N" is false; any
                    // other text returns false with value false, so callers must check the return
                    // value to tell "no" from "unreadable".
                    var s = (node.GetString() ?? "").Trim().ToLowerInvariant();
                    if (s == "1" || s == "true" || s == "yes" || s == "y") { value = true; return true; }
                    if (s == "0" || s == "false" || s == "no" || s == "n") { value = false; return true; }
                    return false;
                default: return false;
            }
        }

        /// <summary>
        /// Returns "" when the getter returns null and null only when it throws, so the two cases
        /// stay distinguishable in a result.
        /// </summary>
        private static string PlotSafeStr(Func<string> get)
        {
            try { return get() ?? ""; } catch { return null; }
        }
        /// <summary>
        /// These wrappers turn a throwing getter into null so one unreadable property does not
        /// abort a whole report.
        /// </summary>
        private static double? PlotSafeNum(Func<double> get)
        {
            try { return get(); } catch { return null; }
        }
        private static bool? PlotSafeBool(Func<bool> get)
        {
            try { return get(); } catch { return null; }
        }

        /// <summary>
        /// Runs action and appends one step row either way, recording the exception type and
        /// message on failure; the bool result lets the caller stop a sequence after the first
        /// failed step without the exception escaping.
        /// </summary>
        private static bool PlotStep(System.Collections.Generic.List<object> steps, string name, Action action)
        {
            try
            {
                action();
                steps.Add(new { step = name, ok = true });
                return true;
            }
            catch (Exception ex)
            {
                steps.Add(new { step = name, ok = false, error = ex.GetType().Name + ": " + ex.Message });
                return false;
            }
        }

        // 按名字打开布局，名字为空时取当前布局。
        // 失败返回 null，原因写在 error 里。
        private static Layout PlotOpenLayout(Transaction tr, string name, OpenMode mode, out string error,
            out ObjectId layoutId)
        {
            // Both out values start cleared, so on any failure layoutId is ObjectId.Null.
            error = null;
            layoutId = ObjectId.Null;
            if (string.IsNullOrWhiteSpace(name))
                name = LayoutManager.Current.CurrentLayout;
            try
            {
                // LayoutExists is checked before GetLayoutId, so an unknown name yields a readable
                // error; any other failure, such as a failing open, is caught and reported through
                // error.
                if (!LayoutManager.Current.LayoutExists(name))
                {
                    error = "没有这个布局：" + name;
                    return null;
                }
                layoutId = LayoutManager.Current.GetLayoutId(name);
                return (Layout)tr.GetObject(layoutId, mode);
            }
            catch (Exception e)
            {
                error = "取布局失败：" + e.Message;
                return null;
            }
        }

        // 解析比例："1:100"、"1/100" 取分子分母；单个数 ≥1 视为 1:n，<1 视为 n:1。
        private static bool PlotParseScale(string raw, out double numerator, out double denominator)
        {
            numerator = 0;
            denominator = 0;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            // Full-width colon and slash are normalised first, so "1：50" reads as 1 and 50.
            var text = raw.Trim().Replace('：', ':').Replace('／', '/');
            // Only the first separator splits, and sep > 0 requires text before it, so ":100"
            // skips this branch, fails the whole-number parse and returns false; "1:" fails on the
            // empty denominator.
            int sep = text.IndexOfAny(new[] { ':', '/' });
            if (sep > 0)
            {
                if (!double.TryParse(text.Substring(0, sep), NumberStyles.Any,
                        CultureInfo.InvariantCulture, out numerator)) return false;
                if (!double.TryParse(text.Substring(sep + 1), NumberStyles.Any,
                        CultureInfo.InvariantCulture, out denominator)) return false;
                // Both parts must be positive, so "1/0" and "-1:100" are rejected even though they
                // parse.
                return numerator > 0 && denominator > 0;
            }
            double whole;
            if (!double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out whole)
                || whole <= 0) return false;
            // Traced: "200" gives 1 and 200, "0.5" gives 0.5 and 1, and "0" or a negative value
            // has already returned false.
            if (whole >= 1) { numerator = 1; denominator = whole; }
            else { numerator = whole; denominator = 1; }
            return true;
        }

        // 校验纸张名：先精确匹配规范名，再匹配本地化名，大小写不敏感；之后按包含关系模糊匹配。
        // 取不到纸张列表时原样返回，匹配不到回 null。
        private static string PlotResolveMediaName(PlotSettingsValidator validator,
            PlotSettings settings, string wanted)
        {
            // Blank input returns null, the same value as no match.
            if (string.IsNullOrWhiteSpace(wanted)) return null;
            StringCollection list = null;
            try { list = validator.GetCanonicalMediaNameList(settings); } catch { }
            // When the media list cannot be read or is empty the wanted name is returned
            // unchecked, so a non-null result here is not proof of validation.
            if (list == null || list.Count == 0) return wanted;
            // The exact passes compare the untrimmed wanted string, while the fuzzy passes below
            // use a trimmed needle.
            foreach (string canonical in list)
                if (string.Equals(canonical, wanted, StringComparison.OrdinalIgnoreCase))
                    return canonical;
            foreach (string canonical in list)
            {
                string local = null;
                try { local = validator.GetLocaleMediaName(settings, canonical); } catch { }
                if (local != null && string.Equals(local, wanted, StringComparison.OrdinalIgnoreCase))
                    return canonical;
            }
            // 模糊匹配放在精确匹配之后
            var needle = wanted.Trim();
            foreach (string canonical in list)
                if (canonical.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                    return canonical;
            foreach (string canonical in list)
            {
                string local = null;
                // Localized names are fetched per entry, and a lookup that throws just skips that
                // entry.
                try { local = validator.GetLocaleMediaName(settings, canonical); } catch { }
                if (local != null && local.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                    return canonical;
            }
            return null;
        }

        /// <summary>
        /// Returns the device's canonical media names as an array, or an empty array when the list
        /// is null or cannot be read, so callers can always enumerate the result.
        /// </summary>
        private static string[] PlotMediaNames(PlotSettingsValidator validator, PlotSettings settings)
        {
            try
            {
                var list = validator.GetCanonicalMediaNameList(settings);
                if (list == null) return new string[0];
                var arr = new string[list.Count];
                list.CopyTo(arr, 0);
                return arr;
            }
            catch { return new string[0]; }
        }
    }
}
