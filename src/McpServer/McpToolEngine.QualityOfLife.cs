/*
 * Adds five drawing-quality and metadata tools to the McpToolEngine partial class, plus JSON
 * argument helpers. The tools are zero-length curve detection, duplicate-entity grouping, reading
 * and writing drawing summary properties, and exporting block attributes to CSV. Each public
 * method reads its arguments first, then runs its work through RunInDoc against the active
 * document. Problems are returned as anonymous objects carrying ok = false and a kind, not thrown.
 * The scanning tools resolve the requested spaces with SelResolveSpaces and walk entities with
 * SelCollect inside one transaction, which is committed before returning. The Sop* helpers turn
 * JSON values into numbers, integers, flags, object handles and Point3d lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using AcDbApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.McpServer
{
    public sealed partial class McpToolEngine
    {
        // ------------------------------------------------------------------
        //  质量优化五项
        //
        //   1) qa_zero_length             零长度曲线 —— 报量软件里"线段本身为零"是第一批废数据
        //   2) qa_duplicate               图层 + 几何 + 关键性质 都相同的重复实体
        //   3) drawing_properties_get/set 图纸属性读写（标题/作者/自定义属性）
        //   4) attribute_export_csv       全图块属性导出 CSV（给 Excel 做明细表）
        //
        //  均返回结构化 JSON（含 ok / kind），不向外抛异常（管线错误另由 RunInDoc 包成 engine）。
        // ------------------------------------------------------------------

        // ==================================================================
        //  1) qa_zero_length —— 零长度 / 退化曲线
        //
        //  判定口径（所有曲线一律用参数法）：
        //    · GetDistanceAtParameter(EndParam) - GetDistanceAtParameter(StartParam) 的绝对值 ≤ 容差
        //    · 读不出长度（参数失败）的曲线不算零长度，单独计入 unmeasurable。
        //
        //  只扫曲线（Curve），块、文字等不在本工具范围内——它们不是"线段本身为零"。
        // ==================================================================
        public object QaZeroLength(JsonElement args)
        {
            // Defaults to the current space when the caller gives none; the resolved value goes to
            // SelResolveSpaces inside the document call.
            var space = SelStr(args, "space", "current");
            // Caps only how many hits are returned in items; count still reports every hit found.
            var limit = SelLimit(args, 200);

            // Argument parsing stays outside RunInDoc; everything that touches the database runs
            // inside it.
            return RunInDoc<object>(() =>
            {
                var doc = AcDbApp.DocumentManager.MdiActiveDocument;
                // With no active document there is nothing to scan, so the method returns a
                // structured no_document result.
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
                var db = doc.Database;

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // An unknown space name stops the scan before any entity is read and comes
                    // back as invalid_input.
                    if (!SelResolveSpaces(db, tr, space, out var spaces, out var spaceErr))
                        return (object)new { ok = false, kind = "invalid_input", message = spaceErr };

                    // 命中记录：handle / 类型 / 层 / 来源（模型空间 或 布局名）
                    var hits = new List<object>();
                    // scannedCurves counts every Curve that was seen; unmeasurable counts the
                    // curves whose length could not be read, which are left out of hits.
                    int scannedCurves = 0, unmeasurable = 0;

                    foreach (var sp in spaces)
                    foreach (var (oid, ent) in SelCollect(tr, sp.Id, null))
                    {
                        // Blocks, text and other non-curve entities are skipped and do not count
                        // toward scannedCurves.
                        if (!(ent is Curve c)) continue;
                        scannedCurves++;

                        // 量曲线长度：参数法，异常时按"退化"处理而非抛出
                        double len;
                        // Length is the distance at EndParam minus the distance at StartParam. A
                        // curve whose parameters cannot be evaluated lands in the catch.
                        try
                        {
                            var start = c.GetDistanceAtParameter(c.StartParam);
                            var end   = c.GetDistanceAtParameter(c.EndParam);
                            len = end - start;
                        }
                        catch
                        {
                            unmeasurable++;
                            continue;   // 读不出来的退化曲线不硬判为零长度
                        }

                        // The negated "greater than" form also treats a NaN length as zero-length.
                        // For example, len = NaN fails the > test, so the curve is reported. The
                        // threshold is GeomTolAng.
                        if (!(Math.Abs(len) > GeomTolAng))
                        {
                            hits.Add(new
                            {
                                handle   = oid.Handle.ToString(),
                                type     = ent.GetType().Name,
                                layer    = ent.Layer,
                                space    = sp.Name
                            });
                        }
                    }

                    // Nothing is modified, but the transaction is committed so it closes normally.
                    tr.Commit();

                    // With limit 200 and 350 hits, truncated is true, count is 350 and items holds
                    // the first 200 in scan order.
                    var truncated = hits.Count > limit;
                    return new
                    {
                        ok = true,
                        count = hits.Count,
                        scannedCurves,
                        unmeasurable,
                        truncated,
                        items = truncated ? hits.Take(limit).ToArray() : hits.ToArray(),
                        hint = hits.Count == 0
                            ? $"没有零长度曲线（扫描了 {scannedCurves} 条曲线）"
                            : "修法：删除，或把端点吸附到真实坐标后重画；unmeasurable>0 表示有退化曲线读不出长度，需人工看"
                    };
                }
            });
        }

        // ==================================================================
        //  2) qa_duplicate —— 重复实体
        //
        //  两个实体"同"的判据（全部满足）：
        //    ① 同层（Layer 字符串逐字符相等）
        //    ② 同几何：包围盒（GeometricExtents）在容差内一致
        //              —— 比"类型相同"强，能防止文字 A 和重叠在同位置的多段线 B 被当成重复
        //    ③ 关键性质逐类型：
        //         · Line：端点集一致（顺序不同视为一致）
        //         · Circle / Arc / Text / MText / Block / Polyline：中心或位置 + 关键尺寸/内容
        //         · 其他：落到 ③'
        //    ③' 其他类型只比包围盒，标注 which="extents_only"
        //
        //  实体只和同桶里的其他实体比较，不会自己重自己。
        // ==================================================================
        public object QaDuplicate(JsonElement args)
        {
            // Reads "tolerance" with GeomTolLen as the default. The value serves both as the
            // bucket offset and as the pairwise comparison limit.
            double tol = GetD(args, "tolerance", GeomTolLen);
            // Raises a tolerance at or below GeomTolAng to GeomTolAng. The negated test also
            // replaces a NaN tolerance.
            if (!(tol > GeomTolAng)) tol = GeomTolAng;
            string space = SelStr(args, "space", "model");
            string wantLayer = SelStr(args, "layer");
            var limit = SelLimit(args, 200);

            return RunInDoc<object>(() =>
            {
                var doc = AcDbApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
                var db = doc.Database;

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    if (!SelResolveSpaces(db, tr, space, out var spaces, out var spaceErr))
                        return (object)new { ok = false, kind = "invalid_input", message = spaceErr };

                    // 按（层 × 类型 × 包围盒量化）分桶，桶内两两精查，避免 O(n²) 全图扫描
                    double q = Math.Max(tol * 4, 1e-4);   // 量化格大一点，减少误判为桶外
                    // Keys are compared ordinally, so two layers whose names differ only in case
                    // go to different buckets, even though the layer filter below ignores case.
                    var buckets = new Dictionary<string, List<_DupHit>>(StringComparer.Ordinal);
                    int scanned = 0;

                    foreach (var sp in spaces)
                    foreach (var (oid, ent) in SelCollect(tr, sp.Id, null))
                    {
                        // The layer filter ignores case. An empty or missing layer argument scans
                        // every layer.
                        if (!string.IsNullOrEmpty(wantLayer) &&
                            !string.Equals(ent.Layer, wantLayer, StringComparison.OrdinalIgnoreCase))
                            continue;

                        Extents3d ext;
                        // Entities whose extents cannot be read are skipped and are not counted in
                        // scanned.
                        try { ext = ent.GeometricExtents; }
                        catch { continue; }   // 退化对象读不出包围盒，交给 qa_zero_length 栏目

                        scanned++;

                        // 中心 ± 容差覆盖到的格都入桶，跨格边的重复也能落进同一桶
                        double cx = (ext.MinPoint.X + ext.MaxPoint.X) / 2, cy = (ext.MinPoint.Y + ext.MaxPoint.Y) / 2;
                        var hit = new _DupHit(oid, ent, ext, sp.Name);
                        var keys = new HashSet<string>(StringComparer.Ordinal);
                        // Each corner of the centre ± tol box is quantized with q = max(4·tol,
                        // 1e-4). With tol = 0.01 (q = 0.04) and cx = 1.02, x gives 1.01/0.04 → 25
                        // and 1.03/0.04 → 26. The entity therefore joins both neighbouring cells,
                        // and a near copy whose centre rounds to either cell still shares a bucket
                        // with it.
                        foreach (var dx in new[] { -tol, tol })
                        foreach (var dy in new[] { -tol, tol })
                            keys.Add(ent.Layer + "►" + ent.GetRXClass().Name.ToLowerInvariant() + "►" +
                                Math.Round((cx + dx) / q).ToString(CultureInfo.InvariantCulture) + "|" +
                                Math.Round((cy + dy) / q).ToString(CultureInfo.InvariantCulture));

                        // The same _DupHit value, with its one _sig, is added to every bucket it
                        // keys into. This is what lets the reported set below recognise a group
                        // seen again in another bucket.
                        foreach (var key in keys)
                        {
                            if (!buckets.TryGetValue(key, out var lst))
                                buckets[key] = lst = new List<_DupHit>();
                            lst.Add(hit);
                        }
                    }

                    // 桶内两两精查
                    // 成员完全相同的组只报告一次
                    var reported  = new HashSet<string>(StringComparer.Ordinal);
                    var groups    = new List<object>();

                    // A pair that shares several buckets is examined once per bucket. The
                    // duplicate groups this produces are collapsed by the reported set.
                    foreach (var lst in buckets.Values)
                    {
                        // A bucket holding a single entity cannot contain a duplicate.
                        if (lst.Count < 2) continue;

                        // Each entity acts in turn as an anchor. Its group is the anchor plus
                        // every other bucket member that matches it directly, so matching is not
                        // chained: if A matches B and B matches C, A's group need not contain C.
                        for (int i = 0; i < lst.Count; i++)
                        {
                            var members = new List<_DupHit>();
                            string how = "geometry";
                            for (int j = 0; j < lst.Count; j++)
                            {
                                if (i == j) continue;
                                // The extents check runs first and is cheaper than the per-type
                                // property check. It compares X and Y only.
                                if (!ExtWithin(lst[i].Ext, lst[j].Ext, tol)) continue;
                                if (!KeyPropsEqual(lst[i].Ent, lst[j].Ent, tol, out var pairHow)) continue;
                                // how keeps the basis of the last matching pair. A group mixing
                                // matches of both kinds reports whichever came last.
                                how = pairHow;

                                // 全部入组，方便一次性把一个桶里的互相重复的实体全展示出来
                                members.Add(lst[j]);
                            }
                            if (members.Count == 0) continue;

                            // The anchor goes first, so count includes it. probes is taken from
                            // this list, so the anchor is always listed.
                            members.Insert(0, lst[i]);

                            // The key is built from sorted _sig values, so it does not depend on
                            // member order. When B anchors the same set A anchored, the key
                            // repeats and the group is skipped.
                            var key = string.Join("|", members.Select(m => m._sig).OrderBy(s => s, StringComparer.Ordinal));
                            if (!reported.Add(key)) continue;

                            var ext = lst[i].Ext;
                            // The extents shown are the anchor's. probes lists at most 8 members
                            // even when count is larger.
                            groups.Add(new
                            {
                                layer = lst[i].Ent.Layer,
                                type  = lst[i].TypeName,
                                count = members.Count,
                                which = how,
                                minX   = ext.MinPoint.X, minY = ext.MinPoint.Y,
                                maxX   = ext.MaxPoint.X, maxY = ext.MaxPoint.Y,
                                probes = members.Take(8).Select(m => new
                                {
                                    handle = m.Id.Handle.ToString(),
                                    space  = m.SpaceName
                                }).ToArray()
                            });
                        }
                    }

                    tr.Commit();

                    // As with hits in qa_zero_length, groupCount reports every group and only the
                    // returned array is cut to limit.
                    var truncated = groups.Count > limit;
                    return new
                    {
                        ok = true,
                        scanned,
                        groupCount = groups.Count,
                        truncated,
                        wantLayer,
                        tolerance = tol,
                        groups = truncated ? groups.Take(limit).ToArray() : groups.ToArray()
                    };
                }
            });
        }

        // ---- 重复判定：几何容差内包围盒 + 关键性质 ----

        private readonly struct _DupHit
        {
            /// <summary>
            /// A fresh GUID per hit gives each scanned entity an identity that survives being
            /// copied into several bucket lists.
            /// </summary>
            public readonly string _sig;
            public readonly ObjectId Id;
            public readonly Entity Ent;
            public readonly Extents3d Ext;
            public readonly string TypeName;
            public readonly string SpaceName;
            /// <summary>
            /// TypeName keeps the RX class name with its original case. The bucket key uses a
            /// lowercased copy of the same name.
            /// </summary>
            public _DupHit(ObjectId id, Entity e, Extents3d x, string space)
            { _sig = Guid.NewGuid().ToString("N"); Id = id; Ent = e; Ext = x; TypeName = e.GetRXClass().Name; SpaceName = space; }
        }

        /// <summary>
        /// Compares only X and Y of both corners, so two entities at different elevations with the
        /// same plan extents pass this test.
        /// </summary>
        private static bool ExtWithin(Extents3d a, Extents3d b, double tol) =>
            Math.Abs(a.MinPoint.X - b.MinPoint.X) <= tol &&
            Math.Abs(a.MinPoint.Y - b.MinPoint.Y) <= tol &&
            Math.Abs(a.MaxPoint.X - b.MaxPoint.X) <= tol &&
            Math.Abs(a.MaxPoint.Y - b.MaxPoint.Y) <= tol;

        /// <summary>
        /// Unlike ExtWithin, this test includes Z.
        /// </summary>
        private static bool PtNear(Point3d a, Point3d b, double tol) =>
            Math.Abs(a.X - b.X) <= tol &&
            Math.Abs(a.Y - b.Y) <= tol &&
            Math.Abs(a.Z - b.Z) <= tol;

        // 关键性质匹配：返回 true 时 how 说明依据（geometry / extents_only）
        private static bool KeyPropsEqual(Entity a, Entity b, double tol, out string how)
        {
            // Entities in one bucket share an RX class name, so each type test below normally sees
            // two entities of the same type.
            how = "geometry";

            // A line is matched either end to end, or with its start and end swapped. For example,
            // (0,0)→(5,0) matches (5,0)→(0,0).
            if (a is Line la && b is Line lb)
            {
                // 端点集比较：同向或反向都算同一条线段
                return (PtNear(la.StartPoint, lb.StartPoint, tol) && PtNear(la.EndPoint, lb.EndPoint, tol)) ||
                       (PtNear(la.StartPoint, lb.EndPoint, tol) && PtNear(la.EndPoint, lb.StartPoint, tol));
            }

            // Circles match on centre and radius, both within tol.
            if (a is Circle ca && b is Circle cb)
            {
                return PtNear(ca.Center, cb.Center, tol) && Math.Abs(ca.Radius - cb.Radius) <= tol;
            }

            // Arc start and end angles are compared with the same tol used for lengths.
            if (a is Arc arca && b is Arc arcb)
            {
                return PtNear(arca.Center, arcb.Center, tol) &&
                       Math.Abs(arca.Radius - arcb.Radius) <= tol &&
                       Math.Abs(arca.StartAngle - arcb.StartAngle) <= tol &&
                       Math.Abs(arca.EndAngle   - arcb.EndAngle)   <= tol;
            }

            // Text must match exactly, case included, with null treated as empty, and the position
            // must be within tol.
            if (a is DBText dta && b is DBText dtb)
            {
                return string.Equals(dta.TextString ?? "", dtb.TextString ?? "", StringComparison.Ordinal) &&
                       PtNear(dta.Position, dtb.Position, tol);
            }

            // MText compares its raw Contents string, so the same visible text with different
            // inline formatting codes does not match.
            if (a is MText mta && b is MText mtb)
            {
                return string.Equals(mta.Contents ?? "", mtb.Contents ?? "", StringComparison.Ordinal) &&
                       PtNear(mta.Location, mtb.Location, tol);
            }

            // A name that throws on read becomes null. Two unreadable names compare equal, so such
            // references match on position alone.
            if (a is BlockReference bra && b is BlockReference brb)
            {
                // 块名（忽略大小写）+ 插入点都相同才算重复；块名读不出来按 null 比较
                string na; try { na = bra.Name; } catch { na = null; }
                string nb; try { nb = brb.Name; } catch { nb = null; }
                return string.Equals(na, nb, StringComparison.OrdinalIgnoreCase) &&
                       PtNear(bra.Position, brb.Position, tol);
            }

            // 多段线：顶点数相同，且前 200 个顶点逐一在容差内
            if (a is Polyline pla && b is Polyline plb)
            {
                // The vertex count check covers polylines of any size. The per-vertex check that
                // follows stops at 200.
                if (pla.NumberOfVertices != plb.NumberOfVertices) return false;
                // Vertices are compared by index, so the same outline stored starting at a
                // different vertex or in reverse does not match. Bulges are not compared.
                for (int i = 0, n = Math.Min(pla.NumberOfVertices, 200); i < n; i++)
                {
                    var pa = pla.GetPoint2dAt(i);
                    var pb = plb.GetPoint2dAt(i);
                    if (Math.Abs(pa.X - pb.X) > tol || Math.Abs(pa.Y - pb.Y) > tol) return false;
                }
                return true;
            }

            // 其他类型：包围盒一致即视为重复
            how = "extents_only";
            // Any type not handled above counts as a duplicate once ExtWithin has passed. The
            // caller reports this as extents_only.
            return true;
        }

        // ==================================================================
        //  3a) drawing_properties_get —— 读图纸摘要属性
        //
        //  DatabaseSummaryInfo 里这些是"图纸属性"面板可见的真实字段：
        //    Title / Subject / Author / Keywords / Comments / LastSavedBy / RevisionNumber
        //  另含 HyperlinkBase 与 自定义属性字典
        //
        //  SummaryInfo 读不出来时返回 engine 错误；自定义属性读失败只返回已读到的部分
        // ==================================================================
        public object DrawingPropertiesGet(JsonElement args)
        {
            // Only reads summary data, so no transaction is opened.
            return RunInDoc<object>(() =>
            {
                var doc = AcDbApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
                var db = doc.Database;

                DatabaseSummaryInfo info;
                // A failure to read SummaryInfo is the only path that returns ok = false once a
                // document is present.
                try { info = db.SummaryInfo; }
                catch (Exception e) { return new { ok = false, kind = "engine", message = "读 SummaryInfo 失败：" + e.Message }; }

                // Custom properties are read on their own. If their enumeration fails, the
                // standard fields are still returned.
                var custom = SelReadCustomProps(info);

                return (object)new
                {
                    ok = true,
                    title = info.Title, subject = info.Subject,
                    author = info.Author, keywords = info.Keywords,
                    comments = info.Comments, lastSavedBy = info.LastSavedBy,
                    revisionNumber = info.RevisionNumber,
                    hyperlinkBase = info.HyperlinkBase,
                    customCount = custom.Count, custom
                };
            });
        }

        // ==================================================================
        //  3b) drawing_properties_set —— 写图纸摘要属性
        //
        //  支持逐字段更新：传哪个就改哪个，没传的保持原值（不清空）。
        //  custom 是一个 {属性名: 值} 对象，逐项更新；{"A": null} 表示删掉 A。
        //
        //  实现要点：
        //    · DatabaseSummaryInfo 只读——需要改就用 DatabaseSummaryInfoBuilder，
        //      用 builder 新建一份再 db.SummaryInfo = builder.ToDatabaseSummaryInfo()
        //    · 自定义属性通过 builder.CustomPropertyTable 逐项增删
        //    · 写完不 SaveAs——用户的图纸必须留在用户自己手上保存
        // ==================================================================
        public object DrawingPropertiesSet(JsonElement args)
        {
            return RunInDoc<object>(() =>
            {
                var doc = AcDbApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
                var db = doc.Database;

                // The current summary seeds the builder below and serves as the fallback when the
                // read-back after writing fails.
                DatabaseSummaryInfo cur;
                try { cur = db.SummaryInfo; }
                catch (Exception e) { return new { ok = false, kind = "engine", message = "读 SummaryInfo 失败：" + e.Message }; }

                // ---- 保留原值 ----
                string title    = cur.Title    ?? "";
                string subject  = cur.Subject  ?? "";
                string author   = cur.Author   ?? "";
                string keywords = cur.Keywords ?? "";
                string comments = cur.Comments ?? "";

                // ---- 组装要改的字段 ----
                // 没传的字段保持原值
                title    = SelStr(args, "title", title);
                // Each field is passed its current value as the fallback, so a field missing from
                // args keeps what the drawing already has.
                subject  = SelStr(args, "subject", subject);
                author   = SelStr(args, "author", author);
                keywords = SelStr(args, "keywords", keywords);
                comments = SelStr(args, "comments", comments);

                // ---- 以原值为底创建新 Builder ----
                var sb = new DatabaseSummaryInfoBuilder(cur);

                // Property setters that reject a value turn into an engine result before anything
                // has been written to the database.
                try
                {
                    sb.Title             = title;
                    sb.Subject           = subject;
                    sb.Author            = author;
                    sb.Keywords          = keywords;
                    sb.Comments          = comments;
                    // LastSavedBy / RevisionNumber / HyperlinkBase 这三个系统维护的不碰
                    // CustomPropertyTable 是一个独立集合，逐项写进去
                }
                catch (System.Exception e) { return new { ok = false, kind = "engine", message = "SummaryInfo 有非法字符/禁用词：" + e.Message }; }

                // ---- 自定义属性逐项更新 ----
                // custom = { "工程代号": "快速-SW091-5", "制图人": null } —— null 值表示删
                IDictionary table;
                // The custom table comes from the builder, so the edits below land on the copy
                // that is written back, not on cur.
                try { table = sb.CustomPropertyTable; }
                catch (Exception e) { return new { ok = false, kind = "engine", message = "读自定义属性表失败：" + e.Message }; }

                // custAdded counts keys that did not exist before, custRemoved counts deletions of
                // existing keys, and custFailed counts empty names plus writes the table rejected.
                int custAdded = 0, custRemoved = 0, custFailed = 0;
                // Tracks which keys exist while the custom map is applied, so a null on a missing
                // key is a no-op, not a removal.
                var custAfterKeys = new HashSet<string>(StringComparer.Ordinal);

                // custom must be a JSON object. Any other shape, or no custom at all, leaves the
                // custom table untouched.
                if (args.ValueKind == JsonValueKind.Object &&
                    args.TryGetProperty("custom", out var custMap) &&
                    custMap.ValueKind == JsonValueKind.Object)
                {
                    // 枚举表里现有的 key 组成集合（CustomPropertyTable 是 IDictionary）
                    foreach (DictionaryEntry it in table)
                        custAfterKeys.Add(it.Key == null ? "" : it.Key.ToString());

                    foreach (var kv in custMap.EnumerateObject())
                    {
                        var key = kv.Name;
                        // An empty property name is never written and counts as a failure.
                        if (string.IsNullOrEmpty(key)) { custFailed++; continue; }

                        // If the custom object lists the same key twice, the later entry sees the
                        // key-set state left by the earlier one.
                        bool haveKey = custAfterKeys.Contains(key);

                        // null 值 = 删
                        if (kv.Value.ValueKind == JsonValueKind.Null)
                        {
                            // Deleting a key that is not present changes nothing and is not
                            // counted.
                            if (haveKey) { table.Remove(key); custAfterKeys.Remove(key); custRemoved++; }
                            continue;
                        }

                        // 其他值：统一字符串化后写入
                        var val = kv.Value.ValueKind == JsonValueKind.String ?
                            (kv.Value.GetString() ?? "") : kv.Value.ToString();

                        try
                        {
                            // Non-string JSON values are stored as their JSON text; for example,
                            // 12.5 becomes "12.5".
                            table[key] = val;           // 已有则覆盖，没有则新增
                            // Overwriting an existing key is not counted as an addition.
                            if (haveKey) custAfterKeys.Remove(key); else custAdded++;
                        }
                        catch
                        {
                            // 某些元数据键（系统保底字段）设不了，静默计失败，不阻塞其余字段落盘
                            custFailed++;
                        }
                    }
                }

                // ---- 落盘图纸摘要 ----
                try
                {
                    // The builder produces a new summary object, which replaces the database's
                    // summary in one assignment. The drawing is not saved here.
                    db.SummaryInfo = sb.ToDatabaseSummaryInfo();
                }
                catch (Exception e)
                {
                    return new
                    {
                        ok = false,
                        kind = "engine",
                        message = "写 SummaryInfo 失败：" + e.Message +
                            "。一般是字符串过长或含禁用字符；并在 AutoCAD 菜单【格式 → 图形特性】里手工改一下，" +
                            "然后重试/重画量单表就能通过。"
                    };
                }

                // ---- 回读头尾印证 ----
                DatabaseSummaryInfo after;
                // If the read-back fails, the response shows the values from before the write.
                try { after = db.SummaryInfo; }
                catch { after = cur; }

                // customAfter comes from the re-read summary, so it shows what the drawing
                // actually holds after the assignment.
                var afterTable = SelReadCustomProps(after);

                return (object)new
                {
                    ok = true,
                    title = after.Title, subject = after.Subject,
                    author = after.Author, keywords = after.Keywords,
                    comments = after.Comments,
                    custAdded, custRemoved,
                    custFailed,
                    customAfter = afterTable
                };
            });
        }

        // 自定义属性表 → Dictionary<string,object>，逐项 key/value
        private static Dictionary<string, object> SelReadCustomProps(DatabaseSummaryInfo info)
        {
            // Keys are compared ordinally, and a repeated key keeps the last value enumerated.
            var dict = new Dictionary<string, object>(StringComparer.Ordinal);
            try
            {
                var table = info.CustomProperties;
                if (table == null) return dict;
                // CustomProperties is walked as an enumerator with MoveNext and Entry. An
                // exception part way through keeps the entries already copied.
                while (table.MoveNext())
                {
                    var de = table.Entry;
                    var k = de.Key == null ? "" : de.Key.ToString();
                    // Entries with a null or empty key are left out of the result.
                    if (k.Length == 0) continue;
                    dict[k] = de.Value;
                }
            }
            catch { /* 读不出来就返回当前已读到的部分 */ }
            return dict;
        }

        // ==================================================================
        //  4) attribute_export_csv —— 图纸内所有块（含外部参照）属性导出 CSV
        //
        //  规则：
        //    · 扫描范围：model（模型空间）默认；scope:all 连布局一起扫。
        //    · 每个块引用写出块定义里的常量属性（source=definition）和引用上的属性值（source=reference）。
        //    · CSV 按 RFC 4180：含逗号/双引号/换行时用双引号包住，双引号内部用双双写法。
        //    · UTF-8 带 BOM 编码（方便 Excel 识别）。
        //    · 写前先确认目录存在；写后读回文件长度，0 字节视为失败。
        // ==================================================================
        public object AttributeExportCsv(JsonElement args)
        {
            // path is required. blockName is optional, and when empty every block reference is
            // exported.
            string path      = SelStr(args, "path");
            string blockName = SelStr(args, "blockName");
            // scope is trimmed and lowercased, so " ALL " is accepted as all.
            string scope     = (SelStr(args, "scope", "model") ?? "model").Trim().ToLowerInvariant();

            // The path and scope checks run before RunInDoc, so bad input never touches the
            // document.
            if (string.IsNullOrWhiteSpace(path))
                return new { ok = false, kind = "invalid_input", message = "缺少 path", hint = "绝对路径，例如 D:\\out\\attrs.csv" };
            if (scope != "model" && scope != "all")
                return new { ok = false, kind = "invalid_input", message = "scope 只能是 model / all，收到：" + scope };

            // ---- 预检文件路径：扩展变量 → 绝对化 → 非法字符直接挡 ----
            string full;
            try
            {
                // Environment variables such as %TEMP% are expanded and surrounding quotes are
                // stripped. GetFullPath then resolves a relative path against the process's
                // current directory.
                var expanded = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
                full = System.IO.Path.GetFullPath(expanded);
            }
            catch (Exception e) { return new { ok = false, kind = "invalid_input", message = "path 不合法：" + e.Message }; }

            // A bare file name resolves to a full path, so dir is normally non-empty. A missing
            // directory is reported, not created.
            var dir = System.IO.Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                return new { ok = false, kind = "not_found", message = "目录不存在：" + dir, hint = "本工具不自动建目录（写错盘符时静默建目录比报错更难发现）" };

            // Everything from here on needs the open drawing and runs through RunInDoc.
            return RunInDoc<object>(() =>
            {
                var doc = AcDbApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
                var db = doc.Database;

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // scope model maps to the model space and scope all to the all value passed to
                    // SelResolveSpaces.
                    if (!SelResolveSpaces(db, tr, scope == "model" ? "model" : "all", out var spaces, out var spaceErr))
                        return (object)new { ok = false, kind = "invalid_input", message = spaceErr };

                    int rowCount = 0, blockRefsSkipped = 0;
                    int totalBlockRefs = 0, filteredBlockRefs = 0;

                    try
                    {
                        // FileMode.Create truncates an existing file. FileShare.Read lets other
                        // programs read the file while it is being written.
                        using (var sw = new StreamWriter(
                            new FileStream(full, FileMode.Create, FileAccess.Write, FileShare.Read),
                            new UTF8Encoding(encoderShouldEmitUTF8Identifier: true)))   // BOM
                        {
                            sw.NewLine = "\r\n";   // CSV 按规范用 CRLF
                            // The header is always written, so even an export with no matching
                            // blocks produces a non-empty file.
                            sw.WriteLine("handle,block,space,layer,tag,value,source,insertX,insertY");

                            foreach (var sp in spaces)
                            foreach (var (oid, ent) in SelCollect(tr, sp.Id, null))
                            {
                                if (!(ent is BlockReference br)) continue;
                                totalBlockRefs++;

                                string n;
                                // For a dynamic block the name comes from its
                                // DynamicBlockTableRecord rather than the reference's own Name.
                                // Any failure leaves n null so the fallback below can run.
                                try { n = br.IsDynamicBlock ? ((BlockTableRecord)tr.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead)).Name : br.Name; } catch { n = null; }
                                if (string.IsNullOrEmpty(n))
                                {
                                    // Falls back to the name of the reference's own block record,
                                    // and to "?" if that also fails.
                                    try { n = ((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)).Name; } catch { n = "?"; }
                                }

                                // 块名过滤（忽略大小写）
                                if (!string.IsNullOrWhiteSpace(blockName) &&
                                    !string.Equals((n ?? "").Trim(), blockName.Trim(), StringComparison.OrdinalIgnoreCase))
                                    continue;

                                // filteredBlockRefs counts references that passed the name filter,
                                // whether or not they end up writing any rows.
                                filteredBlockRefs++;

                                // 块引用的实际块定义里带的属性定义（ATTRIBUTES）
                                BlockTableRecord? defBtr = null;
                                // The definition is opened from br.BlockTableRecord, which for a
                                // dynamic block may be a different record from the one whose name
                                // was used above.
                                try { defBtr = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord; } catch { }

                                var ins = br.Position;

                                // 先写块定义里的常量属性
                                int blockWritten = 0;
                                // Definition rows come before reference rows for each block
                                // reference, and both kinds share the same handle, block, space,
                                // layer and insertion point columns.
                                if (defBtr != null)
                                {
                                    foreach (var adOid in defBtr)
                                    {
                                        var adDef = tr.GetObject(adOid, OpenMode.ForRead, false) as AttributeDefinition;
                                        // Only constant attribute definitions are written here.
                                        // Non-constant ones appear only through the reference's
                                        // attribute values below.
                                        if (adDef == null || !adDef.Constant) continue;   // constant 是图纸固定属性，非逐实例文本
                                        sw.WriteLine(string.Join(",", new[] {
                                            AttrCsvQuote(oid.Handle.ToString()), AttrCsvQuote(n), AttrCsvQuote(sp.Name),
                                            AttrCsvQuote(ent.Layer), AttrCsvQuote(adDef.Tag), AttrCsvQuote(adDef.TextString),
                                            "definition", ins.X.ToString("R", CultureInfo.InvariantCulture),
                                            ins.Y.ToString("R", CultureInfo.InvariantCulture) }));
                                        rowCount++; blockWritten++;
                                    }
                                }

                                // 再写块引用上挂的真实属性值
                                foreach (ObjectId arId in br.AttributeCollection)
                                {
                                    AttributeReference? ar;
                                    // An attribute that cannot be opened is skipped without
                                    // stopping the export.
                                    try { ar = tr.GetObject(arId, OpenMode.ForRead, false) as AttributeReference; }
                                    catch { continue; }   // 已被删除
                                    // Erased attribute references are skipped.
                                    if (ar == null || ar.IsErased) continue;

                                    sw.WriteLine(string.Join(",", new[] {
                                        AttrCsvQuote(oid.Handle.ToString()), AttrCsvQuote(n), AttrCsvQuote(sp.Name),
                                        AttrCsvQuote(ent.Layer), AttrCsvQuote(ar.Tag), AttrCsvQuote(ar.TextString),
                                        "reference", ins.X.ToString("R", CultureInfo.InvariantCulture),
                                        ins.Y.ToString("R", CultureInfo.InvariantCulture) }));
                                    rowCount++; blockWritten++;
                                }

                                // 这个块引用既没有常量属性也没有属性值
                                if (blockWritten == 0) blockRefsSkipped++;
                            }
                            // Flushes before the using block disposes the writer, so the length
                            // check after it sees the written bytes.
                            sw.Flush();
                        }
                    }
                    catch (IOException ioe)
                    {
                        // On an I/O error the transaction is still committed, and whatever had
                        // already reached the file stays on disk.
                        tr.Commit();
                        return new { ok = false, kind = "io", path = full, message = "写文件失败：" + ioe.Message,
                            hint = "文件可能正被 Excel 打开，或路径无写权限" };
                    }
                    catch (Exception e)
                    {
                        tr.Commit();
                        return new { ok = false, kind = "engine", message = "导出过程中断：" + e.Message, path = full };
                    }

                    // Reached only after the writer has been disposed without error.
                    tr.Commit();

                    // ---- 回读签收 ----
                    long actualLen = -1;
                    // The length is read from the file system, not from a counter, so it reflects
                    // what actually landed on disk.
                    try { actualLen = new FileInfo(full).Length; }
                    catch (Exception e) { return new { ok = false, kind = "io", path = full, message = "回读文件失败：" + e.Message }; }
                    // A successful write includes the BOM and the header, so a length of 0 or less
                    // can only mean the content did not reach the file.
                    if (actualLen <= 0) return new { ok = false, kind = "io", path = full, rows = rowCount, message = "文件写完后是 0 字节，视为失败", hint = "检查磁盘空间与杀毒软件拦截；换个目录重试" };

                    return (object)new
                    {
                        ok = true, path = full,
                        rows = rowCount, bytes = actualLen,
                        blocksSeen = totalBlockRefs, blockMatched = filteredBlockRefs,
                        blocksWithoutAttributes = blockRefsSkipped, encoding = "UTF-8 BOM",
                        hint = blockRefsSkipped > 0
                            ? $"{blockRefsSkipped} 个块引用没有任何属性（不算错误：普通块本来就没属性）"
                            : null
                    };
                }
            });
        }

        // RFC 4180 字段转义
        private static string AttrCsvQuote(string s)
        {
            // Null and empty values both become an empty field.
            if (string.IsNullOrEmpty(s)) return "";
            // For example, He said "hi", ok contains a comma and quotes, so it becomes "He said
            // ""hi"", ok" with the inner quotes doubled. A value with none of these characters is
            // written as is.
            bool need = s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0;
            return need ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        }

        // ==================================================================
        //  入参取值 / Handle 解析 / 点解析

        private static bool SopNum(JsonElement args, string key, out double value)
        {
            // value is reset to 0, so a caller that ignores the return value reads 0 for a missing
            // or unparsable key.
            value = 0.0;
            if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(key, out var v)) return false;
            switch (v.ValueKind)
            {
                // A JSON number is read directly with GetDouble.
                case JsonValueKind.Number: value = v.GetDouble(); return true;
                // Numeric strings are accepted too. NumberStyles.Any with the invariant culture
                // allows group separators, so "1,000" parses as 1000.
                case JsonValueKind.String: return double.TryParse(v.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out value);
                default: return false;
            }
        }

        private static int SopInt(JsonElement args, string key, int def)
        {
            // Missing, NaN or out-of-range values, including infinities, fall back to def.
            if (!SopNum(args, key, out var d) || double.IsNaN(d) || d < int.MinValue || d > int.MaxValue) return def;
            // Math.Round uses banker's rounding here, so 2.5 becomes 2 and 3.5 becomes 4.
            return (int)Math.Round(d);
        }

        private static bool SopFlag(JsonElement args, string key, bool def)
        {
            // A missing key, or args that are not an object, yields def.
            if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(key, out var v)) return def;
            // A number counts as true when it is non-zero. Only the listed strings are recognised,
            // compared after trimming and lowercasing. JSON null and any other kind return def.
            return v.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => v.GetDouble() != 0,
                JsonValueKind.String => (v.GetString() ?? "").Trim().ToLowerInvariant() switch
                {
                    "true" or "1" or "yes" => true, "false" or "0" or "no" => false, _ => def
                },
                _ => def,
            };
        }

        private static bool SopTryId(Database db, string raw, out ObjectId id, out string kind, out string? message)
        {
            // kind starts as invalid_input and is changed to not_found only when the handle parses
            // but resolves to nothing or to an erased object.
            id = ObjectId.Null; kind = "invalid_input"; message = null;
            var s = (raw ?? "").Trim();
            if (s.Length == 0) { message = "缺少 handle"; return false; }
            long n;
            // The handle must be bare hex digits. For example, 32A parses as 810, while a 0x
            // prefix fails.
            if (!long.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out n)) { message = "handle 需要十六进制，例如 32A"; return false; }
            // Failure to resolve and a null id are both reported as not_found.
            if (!db.TryGetObjectId(new Handle(n), out id) || id.IsNull) { kind = "not_found"; message = "没有这个句柄：" + s; return false; }
            if (id.IsErased) { kind = "not_found"; message = "句柄对应的对象已被删除：" + s; return false; }
            return true;
        }

        private static bool SopPointAt(JsonElement e, out Point3d p)
        {
            p = default;
            if (e.ValueKind == JsonValueKind.Array)
            {
                // The array form requires actual JSON numbers, not numeric strings, in its first
                // two slots.
                var ai = e.EnumerateArray().ToArray();
                // Fewer than two elements, or a non-numeric x or y, rejects the point.
                if (ai.Length < 2 || ai[0].ValueKind != JsonValueKind.Number || ai[1].ValueKind != JsonValueKind.Number) return false;
                // z is used only when the third element is a number. Otherwise z is 0, and
                // elements after the third are ignored.
                double z = ai.Length >= 3 && ai[2].ValueKind == JsonValueKind.Number ? ai[2].GetDouble() : 0.0;
                p = new Point3d(ai[0].GetDouble(), ai[1].GetDouble(), z); return true;
            }
            if (e.ValueKind == JsonValueKind.Object)
            {
                // The object form goes through SopNum, so x and y may also be numeric strings.
                if (!SopNum(e, "x", out var x) || !SopNum(e, "y", out var y)) return false;
                // The result of the z lookup is ignored, because SopNum leaves z at 0 when it is
                // missing or cannot be parsed.
                SopNum(e, "z", out var z); p = new Point3d(x, y, z); return true;
            }
            return false;
        }

        private static bool SopPoints(JsonElement args, string key, out List<Point3d> pts, out string? error)
        {
            pts = new List<Point3d>(); error = null;
            // The key must hold a JSON array. An empty array succeeds with no points.
            if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(key, out var arr) || arr.ValueKind != JsonValueKind.Array)
            { error = $"缺少 {key}（点数组）"; return false; }
            int i = 0;
            // Parsing stops at the first bad element and the error names its index. pts keeps the
            // points parsed before it.
            foreach (var e in arr.EnumerateArray()) { if (!SopPointAt(e, out var p)) { error = $"{key}[{i}] 不是合法点：[x,y] / [x,y,z] / {{x,y,z}}"; return false; } pts.Add(p); i++; }
            return true;
        }

        private static Point3dCollection SopToCollection(List<Point3d> pts)
        {
            // Copies the points in list order into a new Point3dCollection.
            var pc = new Point3dCollection(); foreach (var pt in pts) pc.Add(pt); return pc;
        }
    }
}
