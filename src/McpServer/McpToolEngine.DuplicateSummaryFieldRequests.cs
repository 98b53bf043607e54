/*
 * Implements drawing tools that each take the active document, do their work inside AutoCAD
 * transactions and return anonymous result objects carrying ok, kind, message and hint rather than
 * throwing. The duplicate finder puts each entity into a bucket keyed by type and quantized
 * bounding box, then compares each entity only with entities in neighbouring buckets, and reports
 * pairs without deleting them. The other tools rewrite summary info and custom properties, add
 * hyperlinks to one entity, list field expressions in a text entity, or overwrite a text entity
 * with a field expression. Writes are committed first and then read back in a separate
 * transaction, so each reply shows what the database actually holds. The nested classes keep each
 * operation's inputs in fields that their methods read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
namespace CadQuantityTakeoffToolbox.McpServer;
public sealed partial class McpToolEngine
{
private sealed partial class DuplicateSearch
{
    /// <summary>
    /// Collects entities from the resolved spaces, filtered by layer, buckets them by quantized
    /// extents, and tests only same-bucket-neighbourhood pairs for extent closeness and then key
    /// properties. The result counts scanned entities, entities without extents, pairs that passed
    /// the extent test, and confirmed duplicate pairs, the last capped at limit.
    /// </summary>
    internal object Find()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return new
        {
            ok = false,
            kind = "no_document",
            message = "没有打开的图纸"
        };
        var db = doc.Database;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // SelResolveSpaces fails with a message that is returned as invalid_input before any
            // entity is read.
            if (!SelResolveSpaces(db, tr, space, out var spaces, out var spErr))
                return new
                {
                    ok = false,
                    kind = "invalid_input",
                    message = spErr
                };
            var ents = new List<(ObjectId Id, Entity E, string Type, Extents3d Ext)>();
            var extentsMissing = 0;
            foreach (var s in spaces)
                foreach (var (id, ent) in SelCollect(tr, s.Item1, null))
                {
                    // A blank wantLayer disables the filter; otherwise layer names are compared
                    // trimmed and case-insensitively, so " walls" matches "WALLS".
                    if (!string.IsNullOrWhiteSpace(wantLayer)
                        && !string.Equals(ent.Layer, wantLayer.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                    Extents3d ex;
                    try
                    {
                        // Objects without geometry throw here; they are counted in extentsMissing
                        // and left out of the comparison instead of aborting the scan.
                        ex = ent.GeometricExtents;
                    }
                    catch
                    {
                        extentsMissing++;
                        continue;
                    }
                    ents.Add((id, ent, ent.GetType().Name, ex));
                }
            // The cap is checked after collection, so scanned reports the full count that exceeded
            // it; the transaction is committed because nothing was modified.
            if (ents.Count > 50000)
            {
                tr.Commit();
                return new
                {
                    ok = false,
                    kind = "too_large",
                    message = $"待扫描实体 {ents.Count} 个，超过上限 {50000}",
                    hint = "用 layer 收窄（先 select_count 看各图层数量），或分空间跑（space='model'）",
                    scanned = ents.Count
                };
            }
            // 空间分桶：键 = 类型 + 量化包围盒，按 3^4 邻域查找候选。
            var buckets = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            for (var i = 0; i < ents.Count; i++)
            {
                var e = ents[i];
                // Only X and Y of the min and max corners go into the key, so Z differences never
                // separate two entities into different buckets.
                var bk = BucketKey(e.Type, Quantize(e.Ext.MinPoint.X), Quantize(e.Ext.MinPoint.Y), Quantize(e.Ext.MaxPoint.X),
                    Quantize(e.Ext.MaxPoint.Y));
                if (!buckets.TryGetValue(bk, out var lst)) buckets[bk] = lst = new List<int>();
                lst.Add(i);
            }

            var pairs = new HashSet<long>();
            var dupes = new List<object>();
            var candidates = 0;
            for (var i = 0; i < ents.Count; i++)
            {
                var a = ents[i];
                var b = (Quantize(a.Ext.MinPoint.X), Quantize(a.Ext.MinPoint.Y), Quantize(a.Ext.MaxPoint.X), Quantize(a.Ext.MaxPoint.Y));
                // Two extents within tol of each other can still round to adjacent grid cells, so
                // every key offset by -1, 0 or +1 on each of the four quantized coordinates is
                // probed, which is 81 lookups per entity.
                for (var dx = -1; dx <= 1; dx++)
                for (var dy = -1; dy <= 1; dy++)
                for (var dxx = -1; dxx <= 1; dxx++)
                for (var dyy = -1; dyy <= 1; dyy++)
                {
                    var bk = BucketKey(a.Type, b.Item1 + dx, b.Item2 + dy, b.Item3 + dxx, b.Item4 + dyy);
                    if (!buckets.TryGetValue(bk, out var nb)) continue;
                    foreach (var j in nb)
                    {
                        // Only partners with a higher index are taken, so each unordered pair is
                        // examined once, from its lower index, and an entity is never paired with
                        // itself.
                        if (j <= i) continue;
                        var c = ents[j];
                        if (!string.Equals(a.Type, c.Type, StringComparison.OrdinalIgnoreCase)) continue;
                        // candidates counts pairs whose extents agree within tol, before
                        // KeyPropsEqual is applied, so it is always at least the number of
                        // reported duplicates.
                        if (!ExtWithin(a.Ext, c.Ext, tol)) continue;
                        candidates++;
                        if (!KeyPropsEqual(a.E, c.E, tol, out var layer)) continue;
                        // i goes into the high 32 bits and j into the low 32, which is unique
                        // because both indexes are non-negative and stay under the 50000 cap; for
                        // example i=3, j=7 gives 12884901895.
                        var pk = ((long)i << 32) ^ (uint)j; // i<j 已保证
                        // The set drops a pair that is reached again through another neighbour
                        // key, so a pair is never reported twice.
                        if (!pairs.Add(pk)) continue;
                        dupes.Add(new
                        {
                            a = a.Id.Handle.ToString(),
                            b = c.Id.Handle.ToString(),
                            type = a.Type,
                            layer = a.E.Layer,
                            keyMatch = layer
                        });
                    }
                }
            }

            tr.Commit();
            // count keeps the full number of duplicates even when pairs is cut to the first limit
            // entries.
            var truncated = dupes.Count > limit;
            return new
            {
                ok = true,
                tolerance = tol,
                space,
                scanned = ents.Count,
                extentsMissing,
                candidatePairs = candidates,
                count = dupes.Count,
                truncated,
                pairs = truncated ? dupes.Take(limit).ToArray() : dupes.ToArray(),
                hint = dupes.Count == 0
                    ? $"没有发现重复（扫描 {ents.Count} 个实体；extentsMissing>0 表示有无几何对象未参与）"
                    : "只读报告，不会删除。确认后用 entity_erase 逐对处理，或 qa_overkill 走 CAD 自己的重叠算法"
            };
        }
    }

    /// <summary>
    /// Maps a coordinate to an integer grid cell of size tol, rounding halves away from zero; with
    /// tol=1, 2.5 gives 3 and -2.5 gives -3.
    /// </summary>
    internal long Quantize(double v) => (long)Math.Round(v / tol, MidpointRounding.AwayFromZero);
}
private sealed class SummaryInfoWrite
{
    /// <summary>
    /// Request object holding title, subject, author, keywords, comments and an optional custom
    /// object.
    /// </summary>
    public JsonElement args;

    /// <summary>
    /// Stages every supplied field in a builder seeded from the current summary info, writes the
    /// builder back in a single assignment, then reads the summary again for the reply.
    /// </summary>
    internal object Apply()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return new
        {
            ok = false,
            kind = "no_document",
            message = "没有打开的图纸"
        };
        var db = doc.Database;
        DatabaseSummaryInfoBuilder builder;
        try
        {
            // Seeding from the existing summary keeps fields that the request does not mention.
            builder = new DatabaseSummaryInfoBuilder(db.SummaryInfo);
        }
        catch (Exception ex)
        {
            return new
            {
                ok = false,
                kind = "engine",
                message = $"打开摘要信息失败：{ex.Message}"
            };
        }

        var changed = new List<string>();
        SopApply("title", builder, changed);
        SopApply("subject", builder, changed);
        SopApply("author", builder, changed);
        SopApply("keywords", builder, changed);
        SopApply("comments", builder, changed);
        var customKeys = 0;
        if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("custom", out var custom) &&
            custom.ValueKind == JsonValueKind.Object)
            foreach (var kv in custom.EnumerateObject())
            {
                // Non-string JSON values are stored as their raw JSON text, so 42 becomes "42" and
                // true becomes "true".
                var s = kv.Value.ValueKind == JsonValueKind.String ? kv.Value.GetString() : kv.Value.ToString();
                try
                {
                    builder.CustomPropertyTable[kv.Name] = s;
                    customKeys++;
                }
                catch (Exception ex)
                {
                    // Returning here also drops custom keys that were already staged, because
                    // nothing reaches the database until the assignment below.
                    return new
                    {
                        ok = false,
                        kind = "invalid_input",
                        message = $"自定义字段写入失败（{kv.Name}）：{ex.Message}",
                        hint = "自定义字段名不能为空，长度和字符有系统限制"
                    };
                }
            }

        // A request that carries none of the five standard keys and no custom entries is rejected
        // instead of rewriting the summary unchanged.
        if (changed.Count == 0 && customKeys == 0)
            return new
            {
                ok = false,
                kind = "invalid_input",
                message = "没有可写字段",
                hint = "至少给一个：title / subject / author / keywords / comments / custom"
            };
        try
        {
            // Assigning the built summary is the only step that changes the drawing; on failure
            // nothing from this request has been applied.
            db.SummaryInfo = builder.ToDatabaseSummaryInfo();
        }
        catch (Exception ex)
        {
            return new
            {
                ok = false,
                kind = "engine",
                message = $"写摘要信息失败：{ex.Message}",
                hint = "图纸只读或文件被占用时无法写入；先确认 DWGREADONLY 与文件权限"
            };
        }

        // If the read-back throws, back stays default and custom is reported empty; readBackOk
        // tells the caller that the returned values are not from the drawing.
        DatabaseSummaryInfo back = default;
        var readOk = false;
        try
        {
            back = db.SummaryInfo;
            readOk = true;
        }
        catch
        {
        }

        var custOut = readOk ? SelReadCustomProps(back) : new Dictionary<string, object?>();
        return new
        {
            ok = true,
            changed,
            customSet = customKeys,
            readBackOk = readOk,
            title = back.Title,
            subject = back.Subject,
            author = back.Author,
            keywords = back.Keywords,
            comments = back.Comments,
            custom = custOut,
            hint = "写摘要信息不会改图形；保存用 _.QSAVE（不改 SAVETIME 的自动保存策略）"
        };
    }

    /// <summary>
    /// Copies one standard key from args into the builder when SelStr returns a value and records
    /// the key in changed; a missing key leaves both untouched.
    /// </summary>
    internal void SopApply(string key, DatabaseSummaryInfoBuilder builder, List<string> changed)
    {
        var s = SelStr(args, key);
        if (s == null) return;
        switch (key)
        {
            case "title":
                builder.Title = s;
                break;
            case "subject":
                builder.Subject = s;
                break;
            case "author":
                builder.Author = s;
                break;
            case "keywords":
                builder.Keywords = s;
                break;
            case "comments":
                builder.Comments = s;
                break;
        }

        changed.Add(key);
    }
}
private sealed class HyperlinkAddRequest
{
    public string handle;
    public bool replace;
    /// <summary>
    /// Hyperlinks to add, as name, description and sub-location tuples.
    /// </summary>
    public List<(string Name, string Desc, string Sub)> parsed;

    /// <summary>
    /// Adds the parsed hyperlinks to one entity, optionally clearing its existing ones first,
    /// commits, and then lists every hyperlink the entity holds in a new transaction.
    /// </summary>
    internal object Apply()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return SopNoDoc();
        var db = doc.Database;
        if (!SopTryId(db, handle, out var id, out var errCode, out var errMsg))
            return new
            {
                ok = false,
                kind = errCode,
                message = errMsg
            };

        using (var tr = db.TransactionManager.StartTransaction())
        {
            Entity? e;
            try
            {
                // The cast throws for a handle whose object is not an Entity, and that case is
                // reported as an engine error.
                e = (Entity)tr.GetObject(id, OpenMode.ForWrite);
            }
            catch (Exception ex)
            {
                return new
                {
                    ok = false,
                    kind = "engine",
                    handle,
                    message = $"打开实体失败：{ex.Message}"
                };
            }

            try
            {
                var col = e.Hyperlinks;
                // With replace false the new links are appended, so the read-back also includes
                // links the entity already had.
                if (replace) col.Clear();
                foreach (var (nm, ds, su) in parsed)
                {
                    var h = new HyperLink { Name = nm };
                    // Empty description or sub-location values are left unset instead of being
                    // written as empty strings.
                    if (!string.IsNullOrEmpty(ds)) h.Description = ds;
                    if (!string.IsNullOrEmpty(su)) h.SubLocation = su;
                    col.Add(h);
                }
            }
            catch (Exception ex)
            {
                // Returning before Commit lets the transaction be disposed uncommitted, so the
                // clear and any links already added are abandoned together.
                return new
                {
                    ok = false,
                    kind = "engine",
                    handle,
                    message = $"写超链接失败：{ex.Message}",
                    hint = "name 里不要放换行；subLocation 只对支持分段的超链接（如 PDF/网页锚点）有意义"
                };
            }

            tr.Commit();
        }

        // 回读
        var arr = new List<object>();
        // A separate read transaction after the commit shows what the database stored, not the
        // in-memory collection.
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (e != null)
            {
                var col = e.Hyperlinks;
                for (var i = 0; i < col.Count; i++)
                {
                    var h = col[i];
                    arr.Add(new
                    {
                        name = SopSafe(() => h.Name),
                        description = SopSafe(() => h.Description),
                        subLocation = SopSafe(() => h.SubLocation)
                    });
                }
            }

            tr.Commit();
        }

        return new
        {
            ok = true,
            handle,
            requested = parsed.Count,
            replace,
            count = arr.Count,
            items = arr,
            hint = arr.Count == parsed.Count || !replace
                    ? null
                    : "回读条数与请求条数不一致：CAD 可能合并了重复链接，或该实体类型只保留一条超链接"
        };
    }
}
private sealed class FieldGetRequest
{
    public string handle;

    /// <summary>
    /// Reports whether one entity carries a field: an object-level field read through GetField, and
    /// field expressions found in DBText or MText content, all inside one read-only transaction.
    /// </summary>
    internal object Read()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return SopNoDoc();
        var db = doc.Database;
        if (!SopTryId(db, handle, out var id, out var errCode, out var errMsg))
            return new
            {
                ok = false,
                kind = errCode,
                message = errMsg
            };

        using (var tr = db.TransactionManager.StartTransaction())
        {
            Entity? ent;
            try
            {
                // A non-entity object makes the cast throw, and that is reported as not_found.
                ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
            }
            catch (Exception ex)
            {
                return new
                {
                    ok = false,
                    kind = "not_found",
                    message = $"句柄不是可读实体：{ex.Message}"
                };
            }

            // AutoCAD 字段：对象级字段（HasFields + GetField）与文字里的字段表达式（% <\AcVar...>
            // %）是两回事。后者可用 Field.FindField 在 DBText/MText 的 Contents/TextString
            // 里定位。读取保持在只读事务里，不为求值临时开写权限。
            var hasObjField = false;
            object? objField = null;
            try
            {
                hasObjField = ent.HasFields;
                if (hasObjField)
                {
                    var fid = ent.GetField();
                    // A null or erased field id is treated as no field, and hasObjField is reset
                    // to false.
                    if (!fid.IsNull && !fid.IsErased)
                    {
                        string? code = null;
                        string? fieldErr = null;
                        try
                        {
                            // Only the field code is read, and a failure is returned in codeError
                            // instead of failing the whole call.
                            code = ((Field)tr.GetObject(fid, OpenMode.ForRead)).GetFieldCode();
                        }
                        catch (Exception ex)
                        {
                            fieldErr = ex.Message;
                        }

                        objField = new
                        {
                            code,
                            codeError = fieldErr,
                            valueUnavailable =
                                    "字段求值需要写权限，在只读上下文里会触发 eNotOpenForWrite 内部错误（2026-11-22 实测会让 CAD 弹框卡死）。当前显示值请读 text 字段。"
                        };
                    }
                    else
                        hasObjField = false;
                }
            }
            catch (Exception ex)
            {
                objField = new
                {
                    error = ex.Message
                };
            }

            string? txt = null;
            var entType = ent.GetType().Name;
            if (ent is DBText dt)
                txt = SopSafe(() => dt.TextString);
            else if (ent is MText mt)
                txt = SopSafe(() => mt.Contents);

            var exprs = new List<string>();
            var probe = "none";

            // Scanning is skipped unless the text contains the "%<" opener, so plain text reports
            // detection "none".
            if (!string.IsNullOrEmpty(txt) && txt.IndexOf("%<", StringComparison.Ordinal) >= 0)
            {
                var ok = true;
                try
                {
                    var pos = 0;
                    while (pos < txt.Length && exprs.Count < 50)
                    {
                        var s = 0;
                        var e = 0;
                        // FindField returns the start and end offsets of the next field found from
                        // pos; the loop stops when none is found or after 50 expressions.
                        if (!Field.FindField(txt, pos, ref s, ref e)) break;
                        // Offsets outside the string are recorded as a placeholder entry showing s
                        // and e instead of throwing in Substring.
                        if (e > s && s >= 0 && e <= txt.Length)
                            exprs.Add(txt.Substring(s, e - s));
                        else
                            exprs.Add($"%<位置越界 s={s} e={e}>%");
                        // Advancing to at least s + 1 guarantees progress even when e does not
                        // move past the start.
                        pos = Math.Max(e, s + 1);
                    }

                    probe = "Field.FindField";
                }
                catch
                {
                    ok = false;
                    probe = "fallback";
                }

                if (!ok)
                {
                    // 手写扫描：只认 %<...>%，不碰 TextString 的其它部分
                    var p = 0;
                    // Scans for "%<" then the first ">%" after it and keeps the span including
                    // both markers; in "A %<\AcVar Date>% B" that is "%<\AcVar Date>%". Scanning
                    // stops at an opener with no closer.
                    while (p < txt.Length && exprs.Count < 50)
                    {
                        var i = txt.IndexOf("%<", p, StringComparison.Ordinal);
                        if (i < 0) break;
                        var j = txt.IndexOf(">%", i + 2, StringComparison.Ordinal);
                        if (j < 0) break;
                        exprs.Add(txt.Substring(i, j + 2 - i));
                        p = j + 2;
                    }
                }
            }

            // hasField is true when either the object-level field or at least one text expression
            // was found.
            var hasAny = hasObjField || exprs.Count > 0;
            tr.Commit();
            return new
            {
                ok = true,
                handle,
                type = entType,
                hasField = hasAny,
                hasFieldObject = hasObjField,
                expressionCount = exprs.Count,
                expressions = exprs,
                field = objField,
                detection = probe,
                text = txt,
                hint = hasAny
                        ? "expressions 是文字里的字段表达式（%<\\AcVar ...>%）；field 是绑定在实体对象属性上的字段。改字段值请改它引用的源数据，不要直接改这里的字符串"
                        : "没有发现字段：该实体不是文字实体，或文字里确实没有 %<...>% 表达式，也可能字段在块属性里（先用 attribute_export_csv 找属性句柄）"
            };
        }
    }
}
private sealed class FieldGetDbTextReader
{
    public DBText dt;

    /// <summary>
    /// Returns the text of the DBText held in dt.
    /// </summary>
    internal string ReadText()
    {
        return dt.TextString;
    }
}
private sealed class FieldGetMTextReader
{
    public MText mt;

    /// <summary>
    /// Returns the contents of the MText held in mt.
    /// </summary>
    internal string ReadContents()
    {
        return mt.Contents;
    }
}
private sealed class FieldSetRequest
{
    public string handle;
    /// <summary>
    /// Field code checked by constructing a Field from it before anything is written.
    /// </summary>
    public string bare;
    /// <summary>
    /// Exact string written into the text entity and echoed back in the reply.
    /// </summary>
    public string expr;

    /// <summary>
    /// Checks that bare parses as a Field, overwrites the whole text of one DBText or MText with
    /// expr, commits, then reads the text back and counts the fields that FindField finds in it.
    /// </summary>
    internal object Write()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return SopNoDoc();
        var db = doc.Database;
        if (!SopTryId(db, handle, out var id, out var errCode, out var errMsg))
            return new
            {
                ok = false,
                kind = errCode,
                message = errMsg
            };

        var writeMode = "expression_only";

        // 先用 Field 类解析 bare：坏字段代码在这里挡掉，别等写进 db 再删。
        using (var tr = db.TransactionManager.StartTransaction())
        {
            try
            {
                // The Field is only constructed and disposed; a constructor exception rejects the
                // request before the entity is opened for write.
                using (new Field(bare))
                {
                }
            }
            catch (Exception ex)
            {
                return new
                {
                    ok = false,
                    kind = "invalid_input",
                    message = $"fieldCode 无法被 CAD 解析：{ex.Message}",
                    fieldCode = expr,
                    hint = "字段代码形如 \\AcVar <变量名> \\f \"<格式>\" ；先 field_get 一个同类字段抄结构，再改参数"
                };
            }

            Entity? e;
            try
            {
                // The false argument refuses erased objects, and the as cast returns null for
                // non-entities, which is handled just below.
                e = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
            }
            catch (Exception ex)
            {
                return new
                {
                    ok = false,
                    kind = "engine",
                    handle,
                    message = $"打开实体失败：{ex.Message}"
                };
            }

            if (e == null)
                return new
                {
                    ok = false,
                    kind = "invalid_input",
                    message = $"句柄不是实体：{handle}"
                };

            try
            {
                if (e is DBText dt)
                {
                    dt.TextString = expr; // 整条覆盖：原内容里的普通文字一并没了
                }
                else if (e is MText mt)
                {
                    mt.Contents = expr;
                }
                else
                {
                    // This return happens before Commit, so the transaction is disposed
                    // uncommitted, and nothing was changed on this path anyway.
                    return new
                    {
                        ok = false,
                        kind = "invalid_input",
                        message = $"该实体不是文字实体（{e.GetType().Name}），无法承载字段表达式",
                        hint = "字段只能挂在 DBText / MText / 属性的文字内容上；块属性请用 attribute_* 工具，块属性值本身也可以是字段"
                    };
                }
            }
            catch (Exception ex)
            {
                // An exception from the assignment also leaves the transaction uncommitted, so the
                // original text is kept.
                return new
                {
                    ok = false,
                    kind = "engine",
                    handle,
                    message = $"写入字段表达式失败：{ex.Message}",
                    hint = "文字可能被锁定（图层锁定/对象锁定），或该文字是只读的块属性"
                };
            }

            tr.Commit();
        }

        // 回读：确认 CAD 真把它当字段表达式
        string? rendered = null;
        var recognized = false;
        var exprs = 0;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // The object is opened again in a new transaction, so the read-back reflects the
            // committed value.
            var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (e is DBText dt2)
                rendered = SopSafe(() => dt2.TextString);
            else if (e is MText mt2)
                rendered = SopSafe(() => mt2.Contents);

            if (!string.IsNullOrEmpty(rendered))
                try
                {
                    var pos = 0;
                    while (pos < rendered.Length && exprs < 50)
                    {
                        var s = 0;
                        var e2 = 0;
                        // Each FindField hit increments exprs and sets recognized; the same
                        // progress and 50-entry cap as the reader apply.
                        if (!Field.FindField(rendered, pos, ref s, ref e2)) break;
                        exprs++;
                        recognized = true;
                        pos = Math.Max(e2, s + 1);
                    }
                }
                catch
                {
                    // A parser exception clears recognized but leaves exprs with the count reached
                    // so far.
                    recognized = false;
                }

            tr.Commit();
        }

        return new
        {
            ok = true,
            handle,
            written = expr,
            verified = writeMode,
            recognizedByParser = recognized,
            fieldCount = exprs,
            readBack = rendered,
            hint = recognized
                    ? "表达式已是字段，具体值由 CAD 重生成/重算（RE）后显示；改显示格式请改 fieldCode 里的 \\f 参数"
                    : "写进去了但 CAD 解析器没识别成字段：检查 %< >% 包装和 \\AcVar 拼写；此回包只保证字符串已写入，不保证是有效字段"
        };
    }
}
private sealed class FieldSetDbTextReader
{
    public DBText dt2;

    /// <summary>
    /// Returns the text of the DBText held in dt2.
    /// </summary>
    internal string ReadText()
    {
        return dt2.TextString;
    }
}
private sealed class FieldSetMTextReader
{
    public MText mt2;

    /// <summary>
    /// Returns the contents of the MText held in mt2.
    /// </summary>
    internal string ReadContents()
    {
        return mt2.Contents;
    }
}
private sealed partial class XrecordWriteValues
{
    public string handle;
    public List<TypedValue> tv;
    public string key;
    public List<int> codes;
    public int valueCount;
}
}
