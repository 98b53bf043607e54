/*
 * Edits the active drawing for takeoff work: each public method takes a JSON argument and returns
 * either a JSON string or an envelope object that carries ok plus results, or else a kind, message
 * and hint. The geometry methods (boolean, slice, explode and purge) each run inside RunInDoc with
 * their own transaction. They commit only on success, so an early return or a thrown step leaves
 * the transaction disposed and nothing written. ClashCheck only forwards its arguments through
 * ToolboxBridge to the clash tool of another package. The change-set methods share _changeDepth
 * and _changeId and send UNDO Begin, Mark, End or Back through CommandScript, so ChangeBegin must
 * come before ChangeCommit or ChangeRollback.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AutoCadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.McpServer;

public sealed partial class McpToolEngine
{
    // ---- Region / Solid 布尔（GB 建模：墙 − 门／窗／洞口） ----
    private string BooleanOp(JsonElement args, bool solid)
    {
        // Exceptions from any step are caught below and reported as ok false with the exception
        // message. This includes a handle whose object is not the type the branch casts to.
        try
        {
            return RunInDoc(() =>
            {
                var doc = AutoCadApplication.DocumentManager.MdiActiveDocument; var db = doc.Database;
                // Any operation value other than subtract or intersect falls back to union after
                // lowercasing: "Subtract" selects subtraction, while "xor" or a missing value
                // unites.
                var opRaw = GetS(args, "operation", "union").ToLowerInvariant();
                var op = opRaw == "subtract" ? BooleanOperationType.BoolSubtract
                       : opRaw == "intersect" ? BooleanOperationType.BoolIntersect
                       : BooleanOperationType.BoolUnite;
                var handles = ParseHandles(args);
                using var t = db.TransactionManager.StartTransaction();
                // Unresolvable handles are dropped and order is kept, so the first resolvable
                // handle becomes the target; with handles a, bad, c the target is a and only c is
                // applied to it.
                var ids = handles.Select(h => HandleToId(db, h)).Where(id => !id.IsNull).ToList();
                // Returning here without Commit leaves the transaction to be disposed, so the
                // drawing is not changed.
                if (ids.Count < 2)
                {
                    // Tells bad handles apart from too few handles: 3 given with 2 unresolved
                    // gives missing 2 and kind not_found, while a single valid handle gives
                    // missing 0 and kind invalid_input.
                    var missing = handles.Count - ids.Count;
                    return JsonSerializer.Serialize(new Dictionary<string, object?>
                    {
                        ["ok"] = false,
                        ["kind"] = missing > 0 ? "not_found" : "invalid_input",
                        ["retryable"] = false,
                        ["message"] = missing > 0
                            ? $"给了 {handles.Count} 个句柄，其中 {missing} 个认不出来，只剩 {ids.Count} 个可用（布尔至少需要 2 个）"
                            : $"布尔至少需要 2 个句柄，实际给了 {handles.Count} 个",
                        ["handles"] = handles,
                        ["resolved"] = ids.Count,
                        ["hint"] = "句柄是 16 进制串（不含 0x）。先用 entity query 取有效句柄。",
                    });
                }
                var erased = 0;
                if (solid)
                {
                    var target = (Solid3d)t.GetObject(ids[0], OpenMode.ForWrite);
                    var operands = new List<Entity>();
                    foreach (var id in ids.Skip(1))
                    {
                        var tool = (Solid3d)t.GetObject(id, OpenMode.ForWrite);
                        operands.Add(tool);
                        // Operands fold into the target one at a time in input order, so subtract
                        // with handles A, B, C leaves A minus B minus C in A.
                        target.BooleanOperation(op, tool);
                    }
                    // BooleanOperation 不会擦掉旧操作数：结果折进 target 后，自己把操作数擦掉。
                    target.TransformBy(Matrix3d.Identity);
                    // Flags the changed target so its new graphics are recorded with the
                    // transaction.
                    target.RecordGraphicsModified(true);
                    foreach (var operand in operands)
                    {
                        try
                        {
                            // The IsErased check skips operands that are already gone. The empty
                            // catch keeps one failed erase from stopping the rest, and erased
                            // counts only the erases that succeed.
                            if (!operand.IsErased)
                            {
                                operand.Erase();
                                erased++;
                            }
                        }
                        catch (Exception) { }
                    }
                }
                else
                {
                    // The region branch mirrors the solid branch; every handle must resolve to a
                    // Region, or the cast throws to the outer catch.
                    var target = (Region)t.GetObject(ids[0], OpenMode.ForWrite);
                    var operands = new List<Entity>();
                    foreach (var id in ids.Skip(1))
                    {
                        var tool = (Region)t.GetObject(id, OpenMode.ForWrite);
                        operands.Add(tool);
                        target.BooleanOperation(op, tool);
                    }
                    // 同 solid：折进 target 后必须擦掉操作数，否则它拦在正下方。
                    target.TransformBy(Matrix3d.Identity);
                    target.RecordGraphicsModified(true);
                    foreach (var operand in operands)
                    {
                        try
                        {
                            if (!operand.IsErased)
                            {
                                operand.Erase();
                                erased++;
                            }
                        }
                        catch (Exception) { }
                    }
                }
                // Only a solid result gets a handle and volume; for regions the response holds
                // just ok and operandsErased. Volume failures are swallowed, so a result whose
                // mass properties cannot be computed is still committed.
                var resp = new Dictionary<string, object?>{ ["ok"] = true };
                resp["operandsErased"] = erased;
                try
                {
                    if (t.GetObject(ids[0], OpenMode.ForRead) is Solid3d r)
                    {
                        resp["handle"] = r.Handle.ToString();
                        try { resp["volume"] = r.MassProperties.Volume; } catch { }
                    }
                }
                catch { }
                // Commit comes after the reads, so the response reflects the modified target
                // within the same transaction.
                t.Commit();
                return JsonSerializer.Serialize(resp);
            });
        }
        catch (Exception ex) { return JsonSerializer.Serialize(new { ok = false, error = ex.Message }); }
    }

    public string RegionBoolean(JsonElement args) => BooleanOp(args, false);
    public string SolidBoolean(JsonElement args) => BooleanOp(args, true);

    // ---- 体积碰撞检测（clash_check） ----
    // 转交 general 功能包里的 clash_check 工具执行，不另建通道。
    public string ClashCheck(JsonElement args)
    {
        // A null result is treated as the clash tool being unavailable and becomes a not_found
        // envelope.
        var raw = ToolboxBridge.ApiCallByToolName("cadqto_general_clash_check", args.GetRawText());
        if (raw is null)
        {
            return JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["ok"] = false, ["kind"] = "not_found", ["retryable"] = false,
                ["message"] = "general 功能包未加载，clash 无法执行",
                ["hint"] = "cadqto doctor 的功能包列表里应有 cadqto.general",
            });
        }
        // ApiCallByToolName 返回 Dictionary<string, object?>；成功包的 data 在析出后自己补个 ok。
        if (raw is Dictionary<string, object?> d && d.TryGetValue("ok", out var ok) && ok is true
            && d.TryGetValue("data", out var data) && data is Dictionary<string, object?> inner)
        {
            // Only the inner data is returned, flattened and with ok added; other fields of the
            // outer envelope are dropped. For example, {ok:true,data:{clashes:[...]}} becomes
            // {clashes:[...],ok:true}.
            inner["ok"] = true;
            return JsonSerializer.Serialize(inner);
        }
        // Any other result, including a failure envelope, is serialized unchanged.
        return JsonSerializer.Serialize(raw);
    }

    // ---- 平面剖切 Solid3d ----
    public string SolidSlice(JsonElement args)
    {
        return RunInDoc(() =>
        {
            var doc = AutoCadApplication.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            using var t = db.TransactionManager.StartTransaction();
            try
            {
                var id = HandleToId(db, GetS(args, "handle", ""));
                // Throws instead of returning, so the catch below builds the error envelope and
                // the uncommitted transaction writes nothing.
                if (id.IsNull)
                    throw new ArgumentException("handle not found");
                var pt = GetP3(args, "point", "px", "py");
                var normal = GetV(args, "normal", new Vector3d(0, 0, 1));
                // A zero-length normal is rejected before GetNormal, because a zero vector cannot
                // be scaled to unit length. The normal defaults to +Z, so a horizontal cut needs
                // only a point.
                if (normal.Length < GeomTolAng)
                    throw new ArgumentException("normal cannot be zero");
                normal = normal.GetNormal();
                var keep = GetS(args, "keep", "both").ToLowerInvariant();
                if (keep != "both" && keep != "positive" && keep != "negative")
                    throw new ArgumentException("keep must be both|positive|negative");

                var solid = (Solid3d)t.GetObject(id, OpenMode.ForWrite);
                var plane = new Plane(pt, normal);
                // Slice with true keeps one side in the original solid and returns the other as a
                // new solid that is not yet in the database. The code reports the original as
                // positive and the returned piece as negative, and the returned piece can be null.
                var negSolid = solid.Slice(plane, true);
                var model = (BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForRead);
                var ms = (BlockTableRecord)t.GetObject(model[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                if (negSolid is not null)
                {
                    // The returned piece is added to model space first, so it has a handle and can
                    // be erased later in the keep=positive branch.
                    ms.AppendEntity(negSolid);
                    t.AddNewlyCreatedDBObject(negSolid, true);
                }

                // 剖切后两半各自的体积
                double vPos = 0;
                // Volumes are read before either half is erased, so both are reported whatever
                // keep says. Cutting a 10-unit solid in half with keep=positive still gives
                // positiveVolume 5, negativeVolume 5 and totalVolume 10. A half whose volume
                // cannot be read stays at 0.
                try
                {
                    var massPos = solid.MassProperties;
                    vPos = massPos.Volume;
                }
                catch { }
                double vNeg = 0;
                if (negSolid is not null)
                {
                    try
                    {
                        var massNeg = negSolid.MassProperties;
                        vNeg = massNeg.Volume;
                    }
                    catch { }
                }

                // keep=positive with no returned piece changes nothing, while keep=negative erases
                // the original whether or not a negative piece exists.
                if (keep == "positive" && negSolid is not null)
                {
                    negSolid.Erase();
                    // Nulling negSolid keeps negativeHandle out of the response.
                    negSolid = null;
                }
                else if (keep == "negative")
                {
                    solid.Erase();
                }
                t.Commit();

                var resp = new Dictionary<string, object?>
                {
                    ["ok"] = true,
                    ["keep"] = keep,
                    ["positiveVolume"] = vPos,
                    ["negativeVolume"] = vNeg,
                    ["totalVolume"] = vPos + vNeg,
                    ["plane"] = new Dictionary<string, object?>
                    {
                        ["point"] = P3(pt),
                        ["normal"] = new[] { normal.X, normal.Y, normal.Z },
                    },
                };
                // Handles are read after commit from the objects still held, and each is included
                // only for a half that remains.
                if (keep != "negative" && !solid.IsErased)
                    resp["positiveHandle"] = solid.Handle.ToString();
                if (negSolid is not null && !negSolid.IsErased)
                    resp["negativeHandle"] = negSolid.Handle.ToString();
                return JsonSerializer.Serialize(resp);
            }
            catch (Exception ex)
            {
                // The error envelope is tagged with the operation name, so callers can tell slice
                // failures apart from other errors.
                var resp = McpHttpServer.ErrorEnvelope(ex);
                resp["operation"] = "slice";
                return JsonSerializer.Serialize(resp);
            }
        });
    }

    // ---- 分解 / 清理 ----
    public string Explode(JsonElement args)
    {
        return RunInDoc(() =>
        {
            var doc = AutoCadApplication.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            using var t = db.TransactionManager.StartTransaction();
            var id = HandleToId(db, GetS(args, "handle", ""));
            // Returns before any write, so the transaction is disposed without a commit.
            if (id.IsNull) return JsonSerializer.Serialize(new { ok = false, error = "bad handle" });
            var ent = (Entity)t.GetObject(id, OpenMode.ForWrite);
            var col = new DBObjectCollection();
            // Explode fills col with new entities that are not yet in the database and leaves the
            // source as it is. Each piece must therefore be appended to model space and registered
            // with the transaction.
            ent.Explode(col);
            var ms = (BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForRead);
            var space = (BlockTableRecord)t.GetObject(ms[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            var handles = new List<string>();
            foreach (DBObject o in col)
            {
                // Every piece is cast to Entity, so a non-entity result would throw.
                var e = (Entity)o;
                space.AppendEntity(e);
                t.AddNewlyCreatedDBObject(e, true);
                // Returned handles are lowercase hex strings.
                handles.Add(e.Handle.ToString().ToLowerInvariant());
            }
            // The source is erased only after all pieces are appended, and the pieces always go to
            // model space.
            ent.Erase();
            t.Commit();
            return JsonSerializer.Serialize(new { ok = true, created = handles });
        });
    }

    public string Purge(JsonElement args)
    {
        return RunInDoc(() =>
        {
            var doc = AutoCadApplication.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            using var t = db.TransactionManager.StartTransaction();
            var ids = new ObjectIdCollection();
            // Purge only filters the ids it is given: offer every layer, block, text style and linetype.
            foreach (var tableId in new[] { db.LayerTableId, db.BlockTableId, db.TextStyleTableId, db.LinetypeTableId })
                foreach (ObjectId rid in (SymbolTable)t.GetObject(tableId, OpenMode.ForRead)) ids.Add(rid);
            // Whatever ids Purge leaves in the collection are then erased one by one.
            db.Purge(ids);
            var removed = 0;
            foreach (ObjectId id in ids)
            {
                // Each erase is isolated, so an object that cannot be erased is skipped and not
                // counted in purged.
                try { t.GetObject(id, OpenMode.ForWrite).Erase(); removed++; } catch { }
            }
            t.Commit();
            return JsonSerializer.Serialize(new { ok = true, purged = removed });
        });
    }

    // ---- 变更集（UNDO Begin/End 配对）——回滚方案的核心 ----
    private object? SendUndo(string option)
    {
        // Builds the script as JSON text and parses it back, because CommandScript takes a
        // JsonElement. UNDO and its option are sent as two separate command lines.
        var script = JsonSerializer.Serialize(new
        {
            lines = new[] { "_.UNDO", option },
            timeoutMs = 10000,
            gapMs = 200,
        });
        return CommandScript(JsonSerializer.Deserialize<JsonElement>(script));
    }

    // 外层 ok 必须为真；data.quiescent 明确为 false 时也算失败。
    private static bool ScriptOk(object? result)
    {
        // Anything that is not a dictionary envelope, including null, counts as failure.
        if (result is not Dictionary<string, object?> d) return false;
        if (!(d.TryGetValue("ok", out var ok) && ok is bool b && b)) return false;
        // A missing data block or a missing quiescent key still counts as success; only an
        // explicit false fails, so {ok:true,data:{quiescent:false}} returns false.
        if (d.TryGetValue("data", out var data) && data is Dictionary<string, object?> dd
            && dd.TryGetValue("quiescent", out var q) && q is bool qb && !qb)
            return false;
        return true;
    }

    // 从脚本结果的 data 里抽出诊断字段，随变更集信封一起返回给调用方。
    private static object? UndoScriptDiagnostics(object? result)
    {
        // Returns null when there is no data dictionary; each listed key that is absent becomes
        // null in the anonymous object.
        if (result is not Dictionary<string, object?> env) return null;
        if (!(env.TryGetValue("data", out var data) && data is Dictionary<string, object?> d))
            return null;
        return new
        {
            quiescent = d.TryGetValue("quiescent", out var q) ? q : null,
            activeCommand = d.TryGetValue("activeCommand", out var ac) ? ac : null,
            lastPrompt = d.TryGetValue("lastPrompt", out var lp) ? lp : null,
            elapsedMs = d.TryGetValue("elapsedMs", out var em) ? em : null,
            promptBefore = d.TryGetValue("promptBefore", out var pb) ? pb : null,
            dispatched = d.TryGetValue("dispatched", out var dp) ? dp : null,
            dispatchWarning = d.TryGetValue("dispatchWarning", out var dw) ? dw : null,
        };
    }

    /// <summary>
    /// Nested begins reuse the existing id and send nothing, so _changeDepth is only ever 0 or 1,
    /// and a single commit or rollback closes everything opened since the first begin.
    /// </summary>
    public object? ChangeBegin(JsonElement args)
    {
        if (AutoCadApplication.DocumentManager.MdiActiveDocument is null)
            return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
        // 重入防护：已经开着变更集就不再发 UNDO Begin。
        if (_changeDepth > 0)
            return new
            {
                ok = true,
                changeId = _changeId,
                alreadyOpen = true,
                hint = "变更集已开；直接继续写，结束时 change_commit 或 change_rollback",
            };
        // State changes only after the script reports success, so a failed begin leaves depth at 0
        // and a retry sends UNDO Begin again.
        var result = SendUndo("_BEgin");
        // UNDO Back returns to a mark, not to the group start, so rollback needs a mark set here.
        if (ScriptOk(result)) result = SendUndo("_Mark");
        if (!ScriptOk(result))
            return new
            {
                ok = false,
                kind = "engine",
                message = "UNDO Begin 没有被接受（变更集未建立）",
                script = UndoScriptDiagnostics(result),
                // 变更集没建起来就严禁继续写 —— 回滚将无锚点
                hint = "**不要继续写操作** —— 没有标记就回滚不了，只有 undo 一条路。先 cadqto command active 确认 CAD 空闲，再重试 change_begin",
            };
        // The id is "chg-" plus the first 10 hex digits of a new GUID without dashes, for example
        // chg-3f2a9c01be.
        _changeId = "chg-" + Guid.NewGuid().ToString("N")[..10];
        _changeDepth = 1;
        return new
        {
            ok = true,
            changeId = _changeId,
            script = UndoScriptDiagnostics(result),
            hint = "commit 保留改动；rollback 回到 begin 之前",
        };
    }

    public object? ChangeCommit(JsonElement args)
    {
        if (AutoCadApplication.DocumentManager.MdiActiveDocument is null)
            return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
        if (_changeDepth == 0)
            return new { ok = false, kind = "no_change", message = "没有打开的变更集", hint = "先 change_begin" };
        // The id is captured before the state is cleared, so the response can still name the
        // closed change set.
        var id = _changeId;
        var result = SendUndo("_End");
        // On failure, depth and id stay set, so commit or rollback can be retried against the same
        // change set.
        if (!ScriptOk(result))
            return new
            {
                ok = false,
                kind = "engine",
                message = "UNDO End 没有被接受",
                script = UndoScriptDiagnostics(result),
                hint = "变更集仍处于打开状态（_changeDepth 未清零），可以重试 change_commit 或改用 change_rollback",
            };
        _changeDepth = 0;
        _changeId = null;
        return new { ok = true, changeId = id, committed = true, script = UndoScriptDiagnostics(result) };
    }

    public object? ChangeRollback(JsonElement args)
    {
        if (AutoCadApplication.DocumentManager.MdiActiveDocument is null)
            return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
        if (_changeDepth == 0)
            return new { ok = false, kind = "no_change", message = "没有打开的变更集", hint = "先 change_begin" };
        var id = _changeId;
        // Back is sent first; if it is not accepted, depth and id stay set, as with a failed
        // commit.
        var result = SendUndo("_Back");
        if (!ScriptOk(result))
            return new
            {
                ok = false,
                kind = "engine",
                message = "UNDO Back 没有被接受",
                script = UndoScriptDiagnostics(result),
                hint = "变更集仍处于打开状态（_changeDepth 未清零）。**不要假设已经回滚** —— 先 entity_list 核对现场，再决定是重试回滚还是手工清理",
            };
        // 回退之后再补一次 UNDO End 闭合组；闭合失败时在信封里如实报告。
        var endRes = SendUndo("_End");
        // State is cleared even when End fails, because Back has already succeeded. groupClosed
        // carries the End result to the caller, and the script diagnostics in the response come
        // from End, not from Back.
        var groupClosed = ScriptOk(endRes);
        _changeDepth = 0;
        _changeId = null;
        return new
        {
            ok = true,
            changeId = id,
            rolledBack = true,
            groupClosed,
            script = UndoScriptDiagnostics(endRes),
            hint = groupClosed
                ? "图纸已回到 change_begin 之前，UNDO 组已闭合；建议用 entity_list 或 scene_diff 复核一次"
                : "**图纸已回退，但 UNDO 组闭合失败**（groupClosed=false）。回滚结果本身有效，但后续 undo / 手动 Ctrl+Z 的行为可能不符合预期，建议保存后重开图纸",
        };
    }
}
