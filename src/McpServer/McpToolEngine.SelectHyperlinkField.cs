/*
 * Selects drawing objects in the current space of the active document by rectangle, polygon,
 * fence, last-created or previous selection, and also reads and writes entity hyperlinks, checks
 * field codes and lists extension-dictionary Xrecords. Each public method checks its JSON argument
 * first and returns an invalid_input object on bad input without touching the drawing. Only then
 * does it hand the drawing work to RunInDoc as a lambda. Every selection method passes its
 * PromptSelectionResult to SopPack, which builds one result dictionary. Failures are returned, not
 * thrown, as objects with ok=false, a kind and usually a hint.
 */
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using apps = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.McpServer;

public sealed partial class McpToolEngine
{
    // -- 选择集快照：把一次 PromptSelectionResult 压成"句柄列表 + 计数 + 截断标记" ----
    // count 是真实数量，handles 被 limit 截断；status=Error 单独语义（见下方 hint）
    static Dictionary<string, object?> SopPack(string op, string space, PromptSelectionResult? res, int limit)
    {
        // The status is the enum name, or the literal "null" when there is no result object. A
        // null res then falls through with zero handles and still reports ok=true.
        var status = res?.Status.ToString() ?? "null";
        // Cancel is checked first and is the only status that makes SopPack report ok=false. Error
        // still reports ok=true and is explained only by the hint further down.
        if (res is not null && res.Status == PromptStatus.Cancel)
        {
            // 这些 API 不弹交互框：Cancel 通常意味着 CAD 正在别的命令里
            return new Dictionary<string, object?>
            {
                ["ok"] = false, ["kind"] = "engine", ["op"] = op, ["space"] = space, ["status"] = status,
                ["count"] = 0, ["message"] = "选择被取消（PromptStatus.Cancel）",
                ["hint"] = "这些 API 不弹交互框，坐标全来自参数；Cancel 通常意味着 CAD 正在别的命令里（或提示符未回到「命令:」），先 ui_close_all_windows / command_script 空回车确认",
            };
        }
        var handles = new List<string>();
        if (res?.Value is { } set)
        {
            ObjectId[]? arr;
            // If GetObjectIds throws, the exception is swallowed and the set is treated as empty,
            // so the caller gets count 0 instead of an error.
            try { arr = set.GetObjectIds(); } catch { arr = null; }
            if (arr is not null)
            {
                foreach (var id in arr)
                {
                    // Null ids are skipped, so count is the number of usable handles, not the raw
                    // array length.
                    if (!id.IsNull) handles.Add(id.Handle.ToString());
                }
            }
        }
        // Example: 250 handles with limit 200 gives count=250, truncated=true, returned=200 and
        // the first 200 handles in selection order. Exactly 200 handles is not truncated.
        var truncated = handles.Count > limit;
        var r = new Dictionary<string, object?>
        {
            ["ok"] = true, ["op"] = op, ["space"] = space, ["status"] = status,
            ["count"] = handles.Count, ["truncated"] = truncated,
            ["handles"] = truncated ? handles.Take(limit).ToArray() : handles.ToArray(),
        };
        if (truncated) { r["returned"] = limit; r["hint"] = "count 是真实数量，handles 被 limit 截断；扩大 limit（上限 5000）或缩小范围再选"; }
        else if (handles.Count == 0)
        {
            // This hint is only reached when nothing was returned. It separates Error (the
            // selection never ran) from None or a null result (it ran and found nothing).
            r["hint"] = res is not null && res.Status == PromptStatus.Error
                ? "status=Error **不等于空集**：窗口可能不在当前视口内、或与视口的屏幕尺度不匹配，选择根本没有执行。用 entity_query {bounds} 交叉确认（与视图无关），或先 view_zoom/entity_zoom_window 到该区域再试"
                : "count=0：范围内确实没有对象（status=None = 选过了但没选中）；注意这些 API 只看**当前空间**";
        }
        return r;
    }

    /// <summary>
    /// Every RunInDoc lambda returns this before it touches the editor or database when no document
    /// is active.
    /// </summary>
    static object SopNoDoc() => new { ok = false, kind = "no_document", message = "没有打开的图纸" };

    // ---- SelectWindow / CrossingWindow ---------------------------------------
    public object SelectWindow(JsonElement args)
    {
        // All four corners must be numeric. If even one is missing, the whole call is rejected
        // before the document is touched.
        if (!SopNum(args, "minx", out var minx) || !SopNum(args, "miny", out var miny) ||
            !SopNum(args, "maxx", out var maxx) || !SopNum(args, "maxy", out var maxy))
            return new
            {
                ok = false, kind = "invalid_input", message = "缺少窗口角点：需要 minx / miny / maxx / maxy",
                hint = "例如 {minx:0,miny:0,maxx:10000,maxy:8000,crossing:false}",
            };
        var crossing = SopFlag(args, "crossing", false);
        // The limit defaults to 200 and is clamped to 1..5000, so 0 becomes 1 and 9999 becomes
        // 5000. Every selection method repeats the same clamp.
        var limit = Math.Clamp(SopInt(args, "limit", 200), 1, 5000);
        var op = crossing ? "crossingWindow" : "window";
        return RunInDoc(() =>
        {
            var doc = apps.DocumentManager.MdiActiveDocument;
            if (doc is null) return (object)SopNoDoc();
            var ed = doc.Editor;
            // The corners are normalised so that swapped input still forms a valid window. For
            // example, minx=100 and maxx=0 give p1.X=0 and p2.X=100. Z is forced to 0.
            var p1 = new Point3d(Math.Min(minx, maxx), Math.Min(miny, maxy), 0);
            var p2 = new Point3d(Math.Max(minx, maxx), Math.Max(miny, maxy), 0);
            PromptSelectionResult res;
            string? usedAlias = null;
            try
            {
                res = crossing ? ed.SelectCrossingWindow(p1, p2) : ed.SelectWindow(p1, p2);
                // Only an Error status triggers the retry. A None result (nothing inside the
                // window) is kept as it is.
                if (res is not null && res.Status == PromptStatus.Error)
                {
                    // 矩形版 SelectWindow 要求框被视口完整包含 —— 换多边形版选同一个矩形
                    var pts = new Point3dCollection();
                    // The four vertices run lower-left, lower-right, upper-right, upper-left. This
                    // traces exactly the same rectangle, so the polygon call covers the same area
                    // and keeps the window or crossing choice.
                    pts.Add(new Point3d(p1.X, p1.Y, 0));
                    pts.Add(new Point3d(p2.X, p1.Y, 0));
                    pts.Add(new Point3d(p2.X, p2.Y, 0));
                    pts.Add(new Point3d(p1.X, p2.Y, 0));
                    res = crossing ? ed.SelectCrossingPolygon(pts) : ed.SelectWindowPolygon(pts);
                    // usedAlias marks that the fallback ran. op still reports window or
                    // crossingWindow, so the caller sees the operation it asked for.
                    usedAlias = crossing ? "crossingPolygon" : "windowPolygon";
                }
            }
            catch (Exception ex)
            {
                return new
                {
                    ok = false, kind = "engine", op, message = $"窗口选择失败：{ex.Message}",
                    hint = "eLockViolation 意味着调用线程没拿到文档锁 —— 本方法内部已由 RunInDoc 加锁，若仍报锁冲突，说明调用方在另一个线程里持有了同一文档",
                };
            }
            // space is always reported as "current", because these editor calls only look at the
            // current space.
            var r = SopPack(op, "current", res, limit);
            if (usedAlias is not null)
            {
                r["fallback"] = usedAlias;
                r["fallbackNote"] = $"矩形版 SelectWindow 返回 Error（该 API 要求矩形被视口完整包含），已自动改用 {usedAlias} 选同一个矩形；结果可信。若 status 仍是 Error，用 entity_query {{bounds}} 交叉确认。";
            }
            // The corners are echoed after normalisation, so they may differ from the order in
            // which they were passed.
            r["corner1"] = new[] { p1.X, p1.Y };
            r["corner2"] = new[] { p2.X, p2.Y };
            return r;
        });
    }

    // ---- 任意多边形围选 / 栅选 ----
    public object SelectPolygon(JsonElement args)
    {
        // SopPoints supplies both the point list and an error text. err is only read when
        // SopPoints fails.
        if (!SopPoints(args, "points", out var pts, out var err))
            return new { ok = false, kind = "invalid_input", message = err!, hint = "points 是顶点表：[[0,0],[100,0],[100,50]]" };
        // A polygon needs at least three vertices. The fence method below accepts two.
        if (pts.Count < 3) return new { ok = false, kind = "invalid_input", message = $"多边形至少需要 3 个顶点，收到 {pts.Count}", hint = "两点请用 SelectWindow（矩形窗选）" };
        var crossing = SopFlag(args, "crossing", false);
        var limit = Math.Clamp(SopInt(args, "limit", 200), 1, 5000);
        var op = crossing ? "crossingPolygon" : "windowPolygon";
        return RunInDoc(() =>
        {
            var doc = apps.DocumentManager.MdiActiveDocument;
            if (doc is null) return (object)SopNoDoc();
            var ed = doc.Editor;
            PromptSelectionResult res;
            try
            {
                // With using var, the point collection lives only inside the try block and is
                // disposed once the selection call has returned.
                using var pts3 = SopToCollection(pts);
                res = crossing ? ed.SelectCrossingPolygon(pts3) : ed.SelectWindowPolygon(pts3);
            }
            catch (Exception ex)
            {
                return new
                {
                    ok = false, kind = "engine", op, message = $"多边形围选失败：{ex.Message}",
                    hint = "自相交的多边形会让 CAD 抛 eInvalidInput —— 先把顶点按顺序整理成简单多边形",
                };
            }
            var r = SopPack(op, "current", res, limit);
            // vertices reports how many points were supplied, not how many objects were selected.
            r["vertices"] = pts.Count;
            return r;
        });
    }

    /// <summary>
    /// Fence selection takes objects crossed by the open polyline through the given points. There
    /// is no crossing flag and no fallback when the result is Error.
    /// </summary>
    public object SelectFence(JsonElement args)
    {
        if (!SopPoints(args, "points", out var pts, out var err))
            return new { ok = false, kind = "invalid_input", message = err!, hint = "points 是折线顶点表：[[0,0],[100,100]]" };
        if (pts.Count < 2) return new { ok = false, kind = "invalid_input", message = $"栅选至少需要 2 个顶点，收到 {pts.Count}", hint = "一个点无法构成栅栏" };
        var limit = Math.Clamp(SopInt(args, "limit", 200), 1, 5000);
        return RunInDoc(() =>
        {
            var doc = apps.DocumentManager.MdiActiveDocument;
            if (doc is null) return (object)SopNoDoc();
            var ed = doc.Editor;
            PromptSelectionResult res;
            try
            {
                using var ptsF = SopToCollection(pts);
                res = ed.SelectFence(ptsF);
            }
            catch (Exception ex)
            {
                // Unlike the polygon path, a failure here carries no hint, only the exception
                // message.
                return new { ok = false, kind = "engine", op = "fence", message = $"栅选失败：{ex.Message}" };
            }
            var r = SopPack("fence", "current", res, limit);
            r["vertices"] = pts.Count;
            return r;
        });
    }

    /// <summary>
    /// Only limit is read from the argument. The result depends entirely on the document state.
    /// </summary>
    public object SelectLast(JsonElement args)
    {
        var limit = Math.Clamp(SopInt(args, "limit", 200), 1, 5000);
        return RunInDoc(() =>
        {
            var doc = apps.DocumentManager.MdiActiveDocument;
            if (doc is null) return (object)SopNoDoc();
            PromptSelectionResult res;
            try { res = doc.Editor.SelectLast(); }
            catch (Exception ex) { return new { ok = false, kind = "engine", op = "last", message = $"SelectLast 失败：{ex.Message}" }; }
            var r = SopPack("last", "current", res, limit);
            r["note"] = "SelectLast 取的是数据库里最后创建的实体，不一定是「你刚看到」的那个（绘制顺序 ≠ 创建顺序）";
            return r;
        });
    }

    /// <summary>
    /// Like SelectLast, only limit is read from the argument. The previous selection set belongs to
    /// the editor session.
    /// </summary>
    public object SelectPrevious(JsonElement args)
    {
        var limit = Math.Clamp(SopInt(args, "limit", 200), 1, 5000);
        return RunInDoc(() =>
        {
            var doc = apps.DocumentManager.MdiActiveDocument;
            if (doc is null) return (object)SopNoDoc();
            PromptSelectionResult res;
            try { res = doc.Editor.SelectPrevious(); }
            catch (Exception ex) { return new { ok = false, kind = "engine", op = "previous", message = $"SelectPrevious 失败：{ex.Message}" }; }
            var r = SopPack("previous", "current", res, limit);
            r["note"] = "「上一选择集」是 CAD 会话状态，可能来自界面上的手工选择，也可能为空（此时 count=0）";
            return r;
        });
    }

    // ---- 超链接 ----
    public object EntityHyperlinkGet(JsonElement args)
    {
        // A missing handle becomes an empty string. Checking it is left to SopTryId, which also
        // supplies the kind and message on failure.
        var handle = GetS(args, "handle", "");
        return RunInDoc(() =>
        {
            var doc = apps.DocumentManager.MdiActiveDocument;
            if (doc is null) return (object)SopNoDoc();
            var db = doc.Database;
            // When the lookup fails, the kind from SopTryId is passed through unchanged.
            if (!SopTryId(db, handle, out var id, out var kind, out var message))
                return new { ok = false, kind, message };
            using var tr = db.TransactionManager.StartTransaction();
            Entity ent;
            // The object failing to open and the object not being an Entity (cast failure) are
            // both reported as not_found.
            try { ent = (Entity)tr.GetObject(id, OpenMode.ForRead); }
            catch (Exception ex) { return new { ok = false, kind = "not_found", message = $"句柄不是可读实体：{ex.Message}" }; }
            var items = new List<object>();
            try
            {
                // Each property read is wrapped in SopSafe, so one unreadable property does not
                // drop the item. An exception from the collection itself aborts the whole call
                // with kind engine.
                var links = ent.Hyperlinks;
                for (var i = 0; i < links.Count; i++)
                {
                    var link = links[i];
                    items.Add(new
                    {
                        name = SopSafe(() => link.Name),
                        description = SopSafe(() => link.Description),
                        subLocation = SopSafe(() => link.SubLocation),
                        displayString = SopSafe(() => link.DisplayString),
                        nestedLevel = SopSafeInt(() => link.NestedLevel),
                    });
                }
            }
            catch (Exception ex)
            {
                // Returning here disposes the transaction without a commit. The object was only
                // opened for read, so nothing is lost.
                return new { ok = false, kind = "engine", handle, message = $"读超链接失败：{ex.Message}" };
            }
            tr.Commit();
            // An entity without links is still ok=true with an empty list. The hint is null
            // whenever links exist.
            return new { ok = true, handle, count = items.Count, items, hint = items.Count == 0 ? "该实体没有超链接（不是错误）" : null };
        });
    }

    public object EntityHyperlinkSet(JsonElement args)
    {
        var handle = GetS(args, "handle", "");
        // replace defaults to true, which clears the existing links before adding the new ones.
        // False appends to whatever is already there.
        var replace = SopFlag(args, "replace", true);
        // The whole argument must be an object with a links array. All parsing happens before
        // RunInDoc, so bad input never opens a transaction.
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty("links", out var links) || links.ValueKind != JsonValueKind.Array)
            return new
            {
                ok = false, kind = "invalid_input", message = "links 必须是数组",
                hint = "[{\"name\":\"https://example.com\",\"description\":\"清单\",\"subLocation\":\"page=2\"}]",
            };
        var parsed = new List<(string Name, string? Description, string? SubLocation)>();
        var index = 0;
        // Each item may be an object with name, description and subLocation, or a bare string
        // taken as the name. Any other JSON kind leaves the name null and fails below.
        foreach (var item in links.EnumerateArray())
        {
            string? name = null;
            string? description = null;
            string? subLocation = null;
            if (item.ValueKind == JsonValueKind.Object)
            {
                name = SopRawStr(item, "name");
                description = SopRawStr(item, "description");
                subLocation = SopRawStr(item, "subLocation");
            }
            else if (item.ValueKind == JsonValueKind.String)
            {
                name = item.GetString();
            }
            // The first blank name rejects the whole request, and the index names its position.
            // For example, links ["a", ""] fails with links[1], and nothing is written.
            if (string.IsNullOrWhiteSpace(name))
                return new
                {
                    ok = false, kind = "invalid_input", message = $"links[{index}].name 为空",
                    hint = "name 是必填的链接目标（URL / 文件路径 / 图纸名）；空 name 的链接在 CAD 里不可点击",
                };
            // Only the name is trimmed; description and subLocation are kept exactly as sent. An
            // empty links array passes this loop and, with replace, clears every link.
            parsed.Add((name.Trim(), description, subLocation));
            index++;
        }
        return RunInDoc(() =>
        {
            var doc = apps.DocumentManager.MdiActiveDocument;
            if (doc is null) return (object)SopNoDoc();
            var db = doc.Database;
            if (!SopTryId(db, handle, out var id, out var kind, out var message))
                return new { ok = false, kind, message };
            using (var tr = db.TransactionManager.StartTransaction())
            {
                Entity ent;
                // Opening for write can fail on a locked or non-entity object. This is reported as
                // kind engine, unlike the readers, which use not_found.
                try { ent = (Entity)tr.GetObject(id, OpenMode.ForWrite); }
                catch (Exception ex) { return new { ok = false, kind = "engine", handle, message = $"打开实体失败：{ex.Message}" }; }
                try
                {
                    var coll = ent.Hyperlinks;
                    // The clear happens inside the same transaction as the adds, so a failure
                    // below rolls both back together.
                    if (replace) coll.Clear();
                    foreach (var p in parsed)
                    {
                        var link = new HyperLink { Name = p.Name };
                        // An empty description or subLocation is never assigned, so the new
                        // HyperLink keeps its default value for that property.
                        if (!string.IsNullOrEmpty(p.Description)) link.Description = p.Description;
                        if (!string.IsNullOrEmpty(p.SubLocation)) link.SubLocation = p.SubLocation;
                        coll.Add(link);
                    }
                }
                catch (Exception ex)
                {
                    // Returning before Commit disposes the transaction, which aborts it. The clear
                    // and any links already added are discarded, so the write is all or nothing.
                    return new
                    {
                        ok = false, kind = "engine", handle, message = $"写超链接失败：{ex.Message}",
                        hint = "name 里不要放换行；subLocation 只对支持分段的超链接（如 PDF/网页锚点）有意义",
                    };
                }
                tr.Commit();
            }
            // A second transaction reads the links back after the commit. The returned items
            // therefore show what the entity actually stores, not an echo of the input.
            var items = new List<object>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // If the object no longer opens as an Entity, items stays empty and count is 0.
                if (tr.GetObject(id, OpenMode.ForRead) is Entity ent)
                {
                    var coll = ent.Hyperlinks;
                    for (var i = 0; i < coll.Count; i++)
                    {
                        var link = coll[i];
                        items.Add(new
                        {
                            name = SopSafe(() => link.Name),
                            description = SopSafe(() => link.Description),
                            subLocation = SopSafe(() => link.SubLocation),
                        });
                    }
                }
                tr.Commit();
            }
            // The mismatch hint is only given when replace is true. When appending, count includes
            // the old links, so a difference from requested is expected.
            return new
            {
                ok = true, handle, requested = parsed.Count, replace, count = items.Count, items,
                hint = items.Count != parsed.Count && replace ? "回读条数与请求条数不一致：CAD 可能合并了重复链接，或该实体类型只保留一条超链接" : null,
            };
        });
    }

    // ---- 字段 ----
    public object EntityFieldGet(JsonElement args)
    {
        var handle = GetS(args, "handle", "");
        var which = GetS(args, "which", "");
        // A blank which becomes "text". Otherwise the value is trimmed and lower-cased, so " ALL "
        // becomes "all".
        var mode = string.IsNullOrWhiteSpace(which) ? "text" : which.Trim().ToLowerInvariant();
        if (mode != "text" && mode != "all")
            return new
            {
                ok = false, kind = "invalid_input", message = $"which 只能是 text / all，收到：{mode}",
                hint = "本工具只读实体上的文字字段；all 与 text 当前等价（保留语义位）",
            };
        // The read itself happens in EntityFieldGetInDoc, which receives only the handle. The mode
        // is never passed on, so text and all behave the same.
        return RunInDoc(() => EntityFieldGetInDoc(handle));
    }

    public object EntityFieldSet(JsonElement args)
    {
        var handle = GetS(args, "handle", "");
        var fieldCode = GetS(args, "fieldCode", "");
        if (string.IsNullOrWhiteSpace(fieldCode))
            return new
            {
                ok = false, kind = "invalid_input", message = "缺少 fieldCode",
                hint = "例如 %<\\AcVar Filename \\f 2>% 或 %<\\AcExpr 1+1>%；不确定格式就先 field_get 一个现成字段，把 expressions[0] 抄过来改",
            };
        var expr = fieldCode.Trim();
        // The code counts as wrapped only if it both starts with %< and ends with >%. "%<\AcExpr
        // 1+1>%" gives bare "\AcExpr 1+1" and expr unchanged. A bare "\AcExpr 1+1" is wrapped into
        // that same form.
        var wrapped = expr.StartsWith("%<", StringComparison.Ordinal) && expr.EndsWith(">%", StringComparison.Ordinal);
        var bare = wrapped ? expr.Substring(2, expr.Length - 4) : expr;
        if (!wrapped) expr = "%<" + bare + ">%";
        // This check runs after unwrapping, so "%<>%" passes the earlier blank test but is
        // rejected here.
        if (bare.Length == 0)
            return new { ok = false, kind = "invalid_input", message = "fieldCode 去掉包装后是空的" };
        // Both the wrapped expression and the bare inner text are passed on to
        // EntityFieldSetInDoc.
        return RunInDoc(() => EntityFieldSetInDoc(handle, expr, bare));
    }

    // ---- 扩展字典 / Xrecord ----
    public object EntityXrecordGet(JsonElement args)
    {
        // key is optional. A blank key lists every entry; otherwise only that entry is decoded.
        var handle = GetS(args, "handle", "");
        var key = GetS(args, "key", "");
        return RunInDoc(() =>
        {
            var doc = apps.DocumentManager.MdiActiveDocument;
            if (doc is null) return (object)SopNoDoc();
            var db = doc.Database;
            if (!SopTryId(db, handle, out var id, out var kind, out var message))
                return new { ok = false, kind, message };
            using var tr = db.TransactionManager.StartTransaction();
            Entity ent;
            try { ent = (Entity)tr.GetObject(id, OpenMode.ForRead); }
            catch (Exception ex) { return new { ok = false, kind = "not_found", message = $"句柄不是可读实体：{ex.Message}" }; }
            // An entity without an extension dictionary is a success with zero items, not an
            // error.
            if (ent.ExtensionDictionary.IsNull)
            {
                tr.Commit();
                return new
                {
                    ok = true, handle, hasExtensionDictionary = false, count = 0, items = new object[0],
                    hint = "该实体没有扩展字典（不是错误）；写第一条时 xrecord_set 会自动 CreateExtensionDictionary",
                };
            }
            var dict = (DBDictionary)tr.GetObject(ent.ExtensionDictionary, OpenMode.ForRead);
            if (!string.IsNullOrWhiteSpace(key))
            {
                // The key is trimmed before the lookup, so surrounding spaces in the request do
                // not cause a miss.
                var name = key.Trim();
                if (!dict.Contains(name))
                {
                    var keys = new List<string>();
                    // On a miss, all existing entry names are returned so the caller can retry
                    // with a valid key.
                    foreach (DBDictionaryEntry entry in dict) keys.Add(entry.Key);
                    tr.Commit();
                    return new
                    {
                        ok = false, kind = "not_found", message = $"扩展字典里没有键：{name}", keys = keys.ToArray(),
                        hint = "用 key 留空来看全部条目名",
                    };
                }
                var entryId = dict.GetAt(name);
                if (tr.GetObject(entryId, OpenMode.ForRead) is not Xrecord xrec)
                {
                    // The entry is opened a second time here only to read its type name for the
                    // message.
                    var type = entryId.IsNull ? "null" : tr.GetObject(entryId, OpenMode.ForRead).GetType().Name;
                    tr.Commit();
                    return new
                    {
                        ok = false, kind = "unsupported", handle, key = name, type, message = $"该键对应的不是 Xrecord，而是 {type}",
                        hint = "子字典请用 key 逐层下钻（本工具只解 Xrecord 的 ResultBuffer）",
                    };
                }
                // Decoding is left to SopDecodeResultBuffer. count is the length of the list it
                // returns.
                var values = SopDecodeResultBuffer(xrec.Data);
                tr.Commit();
                return new
                {
                    ok = true, handle, hasExtensionDictionary = true, key = name, count = values.Count, values,
                    hint = values.Count == 0 ? "这条 Xrecord 是空的（0 个组码）" : null,
                };
            }
            var items = new List<object>();
            foreach (DBDictionaryEntry entry in dict)
            {
                var entryId = entry.Value;
                var type = "?";
                // valueCount stays -1 for entries that are not Xrecords, which separates them from
                // an empty Xrecord, whose count is 0.
                var valueCount = -1;
                var preview = new List<string>();
                try
                {
                    // The false argument means erased objects are not opened. Such an entry lands
                    // in the catch below instead of being listed as normal.
                    var obj = tr.GetObject(entryId, OpenMode.ForRead, false);
                    type = obj is null ? "null" : obj.GetType().Name;
                    if (obj is Xrecord xr)
                    {
                        valueCount = SopDecodeResultBuffer(xr.Data).Count;
                        var shown = 0;
                        // An Xrecord with no data gets an empty preview while still being counted.
                        if (xr.Data is not null)
                        {
                            foreach (TypedValue tv in xr.Data)
                            {
                                // The preview is capped at five values. An Xrecord with 12 values
                                // gives valueCount=12 and five "code=text" strings.
                                if (shown >= 5) break;
                                preview.Add($"{tv.TypeCode}={SopTvText(tv)}");
                                shown++;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one entry does not stop the listing. That entry gets the
                    // exception type name, valueCount -1 and whatever preview was collected before
                    // the failure.
                    type = $"unreadable({ex.GetType().Name})";
                }
                items.Add(new
                {
                    name = entry.Key, type, handle = entryId.IsNull ? null : entryId.Handle.ToString(), valueCount, preview,
                });
            }
            tr.Commit();
            return new
            {
                ok = true, handle, hasExtensionDictionary = true, count = items.Count, items,
                hint = "preview 只给前 5 条组码；要完整内容请传 key",
            };
        });
    }
}
