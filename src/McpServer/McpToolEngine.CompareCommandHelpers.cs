/*
 * Compares two lists of drawing entity records and provides the shared helpers that command-line
 * editing tools run through. Each record's anchor is hashed into a 3D grid whose cells are at
 * least one tolerance wide. CmpPair pairs every current record with the nearest unused record of
 * the same layer and type within tolerance, then compares the text fingerprints from
 * CmpFingerprint and CmpProps to split pairs into unchanged and modified. CmpBrief and CmpModified
 * turn the results into capped output lists. The remaining helpers parse JSON input, resolve hex
 * handles and run work on the AutoCAD main thread through the Idle event, where callers treat a
 * null string as success and any other string as an error text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.McpServer;

public sealed partial class McpToolEngine
{
    // ---------------- 同名比对：几何指纹 / 属性指纹 + 空间桶配对 ----------------

    // 几何指纹：Line/Circle/Arc 二维语义；Polyline 纳入顶点、bulge、闭合与标高；
    // 文字类取插入点 + 规范化内容；块取归一块名 + 插入点、旋转、缩放；
    // 标注取锚点 + 测量值 + 标注文字；其余实体类型取类型名 + anchor。
    private static string CmpFingerprint(Entity ent, string mode)
    {
        // Every number is written with six decimals in the invariant culture, so the '.' separator
        // never collides with the ',' and '|' delimiters. Two entities fingerprint equal only when
        // every field agrees after rounding, e.g. radii 2.5000004 and 2.4999996 both give
        // "2.500000".
        var sb = new StringBuilder();
        var inv = NumberFormatInfo.InvariantInfo;
        if (ent is Line ln)
        {
            CmpAppendPt(sb, ln.StartPoint);
            sb.Append('|');
            CmpAppendPt(sb, ln.EndPoint);
        }
        else if (ent is Arc arc)
        {
            // Angles go in as stored, so arcs with the same center and radius but a different
            // sweep get different fingerprints.
            CmpAppendPt(sb, arc.Center);
            sb.Append('|').Append(arc.Radius.ToString("F6", inv));
            sb.Append('|').Append(arc.StartAngle.ToString("F6", inv));
            sb.Append('|').Append(arc.EndAngle.ToString("F6", inv));
        }
        else if (ent is Circle cir)
        {
            CmpAppendPt(sb, cir.Center);
            sb.Append('|').Append(cir.Radius.ToString("F6", inv));
        }
        else if (ent is Polyline pl)
        {
            // Vertices are written in index order, so the same outline drawn from another start
            // vertex or in reverse direction gets a different fingerprint and pairs as modified.
            int n = pl.NumberOfVertices;
            sb.Append("n=").Append(n).Append(";closed=").Append(pl.Closed ? 1 : 0);
            for (int i = 0; i < n; i++)
            {
                var pt = pl.GetPoint2dAt(i);
                sb.Append(';').Append(pt.X.ToString("F6", inv)).Append(',').Append(pt.Y.ToString("F6", inv));
                double b = pl.GetBulgeAt(i);
                // 用绝对地板做「有没有 bulge」判据，不用图纸单位 tolerance。
                if (Math.Abs(b) > GeomTolDet)
                {
                    sb.Append(",b=").Append(b.ToString("F6", inv));
                }
            }
            sb.Append(";elev=").Append(pl.Elevation.ToString("F6", inv));
        }
        else if (ent is DBText txt && ent is not AttributeReference)
        {
            // Text is compared after CmpNorm, so edits that only change line breaks or runs of
            // spaces give equal fingerprints, while a height change still differs.
            CmpAppendPt(sb, txt.Position);
            sb.Append('|').Append(CmpNorm(txt.TextString));
            sb.Append('|').Append(txt.Height.ToString("F6", inv));
        }
        else if (ent is MText mtx)
        {
            CmpAppendPt(sb, mtx.Location);
            sb.Append('|').Append(CmpNorm(mtx.Text));
            sb.Append('|').Append(mtx.TextHeight.ToString("F6", inv));
        }
        else if (ent is AttributeReference att)
        {
            // The normalized tag leads the string, so two attributes at the same point with the
            // same value but different tags stay distinct.
            sb.Append("tag=").Append(CmpNorm(att.Tag)).Append('|');
            CmpAppendPt(sb, att.Position);
            sb.Append('|').Append(CmpNorm(att.TextString));
        }
        else if (ent is BlockReference bref)
        {
            // 块取归一块名 + 插入点、旋转与各轴缩放；不指纹 attribute 值。
            sb.Append("blk=").Append(CmpBlockName(bref.Name));
            // Because CmpBlockName collapses anonymous names, two references at the same position,
            // rotation and scale fingerprint equal even when they use different anonymous
            // definitions such as "*U5" and "*U6".
            CmpAppendPt(sb, bref.Position);
            sb.Append('|').Append(bref.Rotation.ToString("F6", inv));
            var sc = bref.ScaleFactors;
            sb.Append('|').Append(sc.X.ToString("F6", inv)).Append(',').Append(sc.Y.ToString("F6", inv)).Append(',').Append(sc.Z.ToString("F6", inv));
        }
        else if (ent is Dimension dim)
        {
            // 标注锚点 + 测量值 + 标注文字。
            CmpAppendPt(sb, CmpAnchor(ent));
            // The measured value is included, so a dimension whose anchor stays put but whose
            // measured length changed still differs; its text is normalized like other text.
            sb.Append("|meas=").Append(dim.Measurement.ToString("F6", inv));
            sb.Append('|').Append(CmpNorm(dim.DimensionText));
        }
        else
        {
            // 其他 Entity 子类型：类型名 + anchor。
            sb.Append("type=").Append(ent.GetType().Name);
            // For these types only the type name and anchor are compared, so a change that leaves
            // the anchor in place gives the same fingerprint and counts as unchanged in the
            // geometry pass.
            CmpAppendPt(sb, CmpAnchor(ent));
        }
        return sb.ToString();
    }

    // 属性指纹：颜色 / 线型 / 线宽。某个属性不可读则令牌写 '?'。
    private static string CmpProps(Entity ent)
    {
        var sb = new StringBuilder();
        // Each property is read in its own try, so a failed read only turns its own token into '?'
        // and the other two still compare. Two entities that both fail on the same property
        // compare equal on it.
        try { sb.Append("c=").Append(ent.Color.ColorIndex); } catch { sb.Append("c=?"); }
        try { sb.Append("|lt=").Append(CmpNorm(ent.Linetype)); } catch { sb.Append("|lt=?"); }
        try { sb.Append("|lw=").Append(ent.LineWeight.ToString()); } catch { sb.Append("|lw=?"); }
        return sb.ToString();
    }

    // 匿名块名归一：以 '*' 开头的块名只保留 '*' 及紧随其后的字母，
    // 使 "*U5" / "*U6" 这类同一批匿名块实例归并为同一块名。
    private static string CmpBlockName(string name)
    {
        // Example: "*U5" keeps '*' and the letter run "U" and returns "*U"; "*" alone returns "*".
        // A name without a leading '*' comes back only normalized.
        string s = CmpNorm(name);
        if (s.Length == 0 || s[0] != '*') return s;
        int p = 1;
        while (p < s.Length && char.IsLetter(s[p])) p++;
        return s.Substring(0, p);
    }

    private static void CmpAppendPt(StringBuilder sb, Point3d p)
    {
        var inv = NumberFormatInfo.InvariantInfo;
        // Z is always written, so two entities that differ only in elevation get different
        // fingerprints.
        sb.Append(p.X.ToString("F6", inv)).Append(',').Append(p.Y.ToString("F6", inv)).Append(',').Append(p.Z.ToString("F6", inv));
    }

    // 回车 / 换行 / 制表符与空格折成单空格，连续空白只留 1 个；trim 首尾。
    private static string CmpNorm(string s)
    {
        // Null and empty input both give "", so a missing text and an empty one fingerprint the
        // same.
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        bool ws = false;
        // Any run of CR, LF, tab or space becomes one space before the final Trim: "  A\r\n B "
        // builds " A B " and trims to "A B". Other whitespace characters are kept as they are.
        foreach (char ch in s)
        {
            if (ch == '\r' || ch == '\n' || ch == '\t')
            {
                if (!ws) { sb.Append(' '); ws = true; }
                continue;
            }
            if (ch == ' ')
            {
                if (!ws) { sb.Append(' '); ws = true; }
                continue;
            }
            sb.Append(ch);
            ws = false;
        }
        return sb.ToString().Trim();
    }

    // anchor 空间哈希 3D 桶 + 图层 + 图元类型闸门；同图层同类型 anchor 最近者配对，指纹相等则 Unchanged；
    // 否则归 Modified（属性 pass 记 "property"，几何 pass 记 "geometry"）。未配对的归 Added / Removed。
    private static CmpPairResult CmpPair(List<CmpRec> cur, List<CmpRec> other, double tolerance, string mode)
    {
        var res = new CmpPairResult();
        // The cell edge is never smaller than the tolerance, so any candidate within tolerance
        // lies at most one cell away on each axis. This is why the search below only visits the
        // 3×3×3 block around the current cell.
        double cell = Math.Max(tolerance, GeomTolAng);
        var buckets = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        // Only the other list is bucketed, and buckets hold indices into it, so otherUsed marks a
        // record as consumed wherever it is reached from.
        for (int i = 0; i < other.Count; i++)
        {
            string k = CmpBucketKey(other[i], cell);
            if (!buckets.TryGetValue(k, out List<int>? lst))
            {
                lst = new List<int>();
                buckets[k] = lst;
            }
            lst.Add(i);
        }
        var otherUsed = new bool[other.Count];
        // Squared distances avoid a square root per candidate. With tolerance 0.01, tolSq is
        // 0.0001, so an anchor 0.008 away (d = 0.000064) qualifies and one 0.011 away does not.
        double tolSq = tolerance * tolerance;
        foreach (var c in cur)
        {
            // Example with cell 0.5: an anchor at (1.2, -0.3, 0) floors to 2, -1 and 0, giving the
            // key "2,-1,0". Its neighbours range over x 1..3, y -2..0 and z -1..1.
            string key = CmpBucketKey(c, cell);
            int best = -1;
            double bestDist = double.MaxValue;
            for (int dz = -1; dz <= 1; dz++)
            for (int dy = -1; dy <= 1; dy++)
            for (int dx = -1; dx <= 1; dx++)
            {
                string nk = CmpShiftKey(key, dx, dy, dz);
                if (!buckets.TryGetValue(nk, out List<int>? lst)) continue;
                foreach (int idx in lst)
                {
                    // Matching is greedy in the order of cur. A record claimed by an earlier
                    // current entity is skipped, so a later one may take a farther candidate or
                    // end up Added.
                    if (otherUsed[idx]) continue;
                    CmpRec cand = other[idx];
                    // 图层与类型都相同才参与最近匹配。
                    if (!string.Equals(c.Layer, cand.Layer, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.Equals(c.Type, cand.Type, StringComparison.Ordinal)) continue;
                    // Only anchor distance chooses the partner; fingerprints play no part until
                    // the pair is judged below.
                    double d = CmpDistSq(c.Anchor, cand.Anchor);
                    if (d > tolSq) continue;
                    // Strict less-than keeps the first candidate met among equal distances, so
                    // ties go by dz, dy, dx loop order and then by lower index within a bucket.
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = idx;
                    }
                }
            }
            // No same-layer, same-type candidate within tolerance means the current entity has no
            // counterpart and is reported as Added.
            if (best < 0)
            {
                res.Added.Add(c);
                continue;
            }
            // The partner is marked used at once, so it is never paired with a second current
            // entity.
            otherUsed[best] = true;
            CmpRec o = other[best];
            if (string.Equals(c.Fingerprint, o.Fingerprint, StringComparison.Ordinal))
            {
                // property pass 复核同名对的属性指纹（颜色/线型/线宽）是否变了
                if (mode == "property" && !string.Equals(c.Props, o.Props, StringComparison.Ordinal))
                    res.Modified.Add(new CmpModifiedPair { Cur = c, Other = o, Reason = "property" });
                else
                    res.Unchanged++;
            }
            else
            {
                // The reason follows the mode without checking which part changed, so in the
                // property pass a geometry difference is also labelled "property".
                string reason = mode == "property" ? "property" : "geometry";
                res.Modified.Add(new CmpModifiedPair { Cur = c, Other = o, Reason = reason });
            }
        }
        // Every other record not claimed by a current one lands in Removed, in its original order.
        for (int i = 0; i < other.Count; i++)
        {
            if (!otherUsed[i]) res.Removed.Add(other[i]);
        }
        return res;
    }

    private static double CmpDistSq(Point3d a, Point3d b)
    {
        double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
        return dx * dx + dy * dy + dz * dz;
    }

    private static string CmpBucketKey(CmpRec r, double cell)
    {
        // Floor rather than a plain cast keeps negative coordinates in their own cell. -0.3 / 0.5
        // floors to -1, while a cast alone would give 0 and merge it with the cell of +0.3.
        return string.Create(CultureInfo.InvariantCulture, $"{(long)Math.Floor(r.Anchor.X / cell)},{(long)Math.Floor(r.Anchor.Y / cell)},{(long)Math.Floor(r.Anchor.Z / cell)}");
    }

    private static string CmpShiftKey(string key, int dx, int dy, int dz)
    {
        // Parses the three integers back out of a key built by CmpBucketKey and offsets them;
        // "2,-1,0" shifted by (1,1,-1) becomes "3,0,-1".
        var p = key.Split(',');
        long x = long.Parse(p[0], CultureInfo.InvariantCulture) + dx;
        long y = long.Parse(p[1], CultureInfo.InvariantCulture) + dy;
        long z = long.Parse(p[2], CultureInfo.InvariantCulture) + dz;
        return string.Create(CultureInfo.InvariantCulture, $"{x},{y},{z}");
    }

    private static List<object> CmpBrief(List<CmpRec> src, int limit, out bool truncated)
    {
        // truncated is true only when the list is longer than limit; the first limit records are
        // kept in list order.
        truncated = src.Count > limit;
        int n = Math.Min(src.Count, limit);
        var arr = new List<object>(n);
        for (int i = 0; i < n; i++)
        {
            var r = src[i];
            arr.Add(new
            {
                handle = r.Handle,
                layer = r.Layer,
                type = r.Type,
                anchor = new[] { CmpRound(r.Anchor.X), CmpRound(r.Anchor.Y), CmpRound(r.Anchor.Z) },
            });
        }
        return arr;
    }

    private static List<object> CmpModified(List<CmpModifiedPair> src, int limit, out bool truncated)
    {
        truncated = src.Count > limit;
        int n = Math.Min(src.Count, limit);
        var arr = new List<object>(n);
        for (int i = 0; i < n; i++)
        {
            var m = src[i];
            // before 是被比对图的指纹、after 是当前图的指纹。
            arr.Add(new
            {
                handle = m.Cur.Handle,
                layer = m.Cur.Layer,
                type = m.Cur.Type,
                reason = m.Reason,
                before = m.Other.Fingerprint,
                after = m.Cur.Fingerprint,
            });
        }
        return arr;
    }

    private static double CmpRound(double v)
    {
        return Math.Round(v, 6, MidpointRounding.AwayFromZero);
    }

    private static bool CmpLayerMatch(string layer, List<string> patterns)
    {
        foreach (var p in patterns)
        {
            // Null or empty patterns are skipped, so a list holding only empty patterns matches
            // nothing, like an empty list.
            if (string.IsNullOrEmpty(p)) continue;
            if (CmpGlob(p, layer)) return true;
        }
        return false;
    }

    // 不区分大小写通配（* 匹配任意字符序列，? 匹配单字符）
    private static bool CmpGlob(string pattern, string text)
    {
        // Uses single-star backtracking: star and match remember the last '*' and where it began
        // consuming text, and on a mismatch the star absorbs one more character. Trace "A*B" on
        // "axb": 'A' matches 'a', '*' is recorded, 'B' fails on 'x', the star takes 'x', then 'B'
        // matches 'b' and the result is true.
        int p = 0, t = 0, star = -1, match = -1;
        while (t < text.Length)
        {
            if (p < pattern.Length && (pattern[p] == '?' || char.ToUpperInvariant(pattern[p]) == char.ToUpperInvariant(text[t])))
            {
                p++; t++;
            }
            else if (p < pattern.Length && pattern[p] == '*')
            {
                star = p; match = t; p++;
            }
            else if (star >= 0)
            {
                p = star + 1; match = match + 1; t = match;
            }
            else return false;
        }
        while (p < pattern.Length && pattern[p] == '*') p++;
        return p == pattern.Length;
    }

    // ---------------- 图元编辑工具的公共辅助 ----------------

    // 统一失败包。kind 让调用方能分「状态问题（先做别的）」与「输入问题（重填）」。
    private static Dictionary<string, object?> EditFail(string kind, string message, string? hint = null)
    {
        // ok is always false here. hint is left out when null or empty, so callers see it only
        // when there is something to suggest.
        var fail = new Dictionary<string, object?> { ["ok"] = false, ["kind"] = kind, ["message"] = message };
        if (!string.IsNullOrEmpty(hint)) fail["hint"] = hint;
        return fail;
    }

    private static string Pt(double x, double y)
    {
        // Formats "x,y" with the round-trip "R" format in the invariant culture, so the text
        // parses back to the same doubles and never uses a decimal comma that would clash with the
        // separator.
        return $"{x.ToString("R", CultureInfo.InvariantCulture)},{y.ToString("R", CultureInfo.InvariantCulture)}";
    }

    // 读取字符串数组：字符串项原样收下，数字项转成文本，其余类型跳过。
    private static List<string> ParseNameArray(JsonElement args, string key)
    {
        var list = new List<string>();
        // A missing key or a non-array value yields an empty list. Number items keep their raw
        // JSON text, so 12 becomes "12", while booleans, nulls and objects are dropped.
        if (args.TryGetProperty(key, out JsonElement el) && el.ValueKind == JsonValueKind.Array)
        {
            foreach (var v in el.EnumerateArray())
            {
                if (v.ValueKind == JsonValueKind.String) list.Add(v.GetString()!);
                else if (v.ValueKind == JsonValueKind.Number) list.Add(v.ToString());
            }
        }
        return list;
    }

    // 字符串取值：非字符串值也转 ToString 容错。缺省返回 null。
    private static string? GetRawString(JsonElement args, string key)
    {
        // A missing key returns null, but a present non-string value returns its JSON text, so a
        // number 7 comes back as "7".
        if (!args.TryGetProperty(key, out JsonElement el)) return null;
        if (el.ValueKind != JsonValueKind.String) return el.ToString();
        return el.GetString();
    }

    // 按一串十六进制句柄解析成图元 id 列表；解析不到或已删除的句柄记入 missing 供调用方诊断。
    private static List<ObjectId> ResolveHandleIds(Database db, IEnumerable<string?> handles, List<string> missing)
    {
        var ids = new List<ObjectId>();
        // A null sequence counts as empty. Blank entries are skipped without being recorded, while
        // text that isn't valid hex goes into missing as given; "1A" parses to 26.
        foreach (var raw in handles ?? Enumerable.Empty<string?>())
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            if (!long.TryParse(raw.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long hv))
            {
                missing.Add(raw);
                continue;
            }
            // TryGetObjectId leaves an unknown handle as a null id; a null or erased id goes to
            // missing.
            db.TryGetObjectId(new Handle(hv), out ObjectId id);
            if (id.IsNull || id.IsErased) missing.Add(raw);
            else ids.Add(id);
        }
        return ids;
    }

    private static bool OnAutoCadUiThread()
    {
        // Treats any single-threaded-apartment thread as the AutoCAD main thread; only the
        // apartment state is checked.
        return Thread.CurrentThread.GetApartmentState() == ApartmentState.STA;
    }

    // 已在主线程则直接执行；否则把 work 挂到 AutoCAD 的 Idle 事件上，在主线程执行一次并等待结果。
    // 超时或执行异常时返回错误文本。
    private static string RunOnUiThread(Func<string> work, int timeoutMs)
    {
        // Running work directly on the main thread avoids waiting for an Idle event that this same
        // thread would have to raise.
        if (OnAutoCadUiThread()) return work();

        string? result = null;
        Exception? failure = null;
        bool handled = false;
        // gate and handled let work run at most once, even if Idle fires again before the handler
        // removes itself.
        object gate = new();
        var done = new ManualResetEventSlim(false);
        EventHandler? handler = null;
        handler = (_, _) =>
        {
            // Idle 事件可能重入：只允许第一次进入执行，执行完再摘除。
            lock (gate) { if (handled) return; handled = true; }
            try { result = work(); }
            catch (Exception ex) { failure = ex; }
            finally
            {
                try { Application.Idle -= handler!; } catch { }
                // done is set in finally, so the waiting thread is released whether work returned
                // or threw.
                done.Set();
            }
        };
        Application.Idle += handler;
        // On timeout before the work has started, the handler is unsubscribed and a timeout text
        // is returned instead of a result; work already started is waited for.
        if (!done.Wait(timeoutMs))
        {
            bool started;
            lock (gate) { started = handled; handled = true; }
            if (!started)
            {
                try { Application.Idle -= handler!; } catch { }
                return "等待 AutoCAD 空闲超时（" + timeoutMs + "ms），主线程没拿到执行机会";
            }
            done.Wait();
        }
        // An exception from work becomes a message string rather than propagating. A null result
        // passes through unchanged, which callers read as success.
        if (failure != null) return "主线程执行时抛异常：" + failure.Message;
        return result!;
    }

    // 在主线程把给定句柄设为当前文档的隐含选择集；PICKFIRST=0 时拒绝并返回提示。成功返回 null。
    private string TryPickFirst(List<string> handles, int timeoutMs)
    {
        // Returns null on success and an error text otherwise, including the timeout and exception
        // texts from RunOnUiThread.
        return RunOnUiThread(() =>
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return "没有打开的图纸";

            object? pf = null;
            // If PICKFIRST can't be read, pf stays null and the selection is attempted anyway;
            // only an explicit 0 blocks it.
            try { pf = Application.GetSystemVariable("PICKFIRST"); } catch { }
            if (pf != null && Convert.ToInt32(pf) == 0)
                return "PICKFIRST=0，隐含选择会被命令静默忽略；先 sysvar_set PICKFIRST 1";

            var db = doc.Database;
            var missing = new List<string>();
            var ids = new List<ObjectId>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Handles are resolved inside a transaction that is committed right after. If at
                // least one resolves, the selection is set and unresolved handles are dropped
                // without a report.
                ids = ResolveHandleIds(db, handles, missing);
                tr.Commit();
            }
            // The missing list reaches the caller, joined with commas, only when no handle
            // resolves.
            if (ids.Count == 0) return "没有一个句柄能解析成图元（missing: " + string.Join(",", missing) + "）";

            doc.Editor.SetImpliedSelection(ids.ToArray());
            return null!;
        }, timeoutMs);
    }

    // 在主线程清掉当前隐含选择集。成功返回 null。
    private string TryClearPickFirst(int timeoutMs)
    {
        return RunOnUiThread(() =>
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return "没有打开的图纸";
            // The selection is cleared only after an active document is confirmed.
            ClearImpliedSelection();
            return null!;
        }, timeoutMs);
    }

    // 在主线程一次性把当前模型空间所有图元的句柄拍下来，用于命令前后的对比：
    // 命令回到空闲不等于它承诺的那件事发生了。
    private bool TrySnapshotHandles(int timeoutMs, out List<string>? handles, out string? error)
    {
        handles = null;
        error = null;
        List<string>? snap = null;
        // The lambda fills snap through the closure and returns null, so a null err means the
        // snapshot ran. An exception from SnapshotHandles becomes an error text instead of
        // escaping on the main thread.
        string err = RunOnUiThread(() =>
        {
            try
            {
                snap = SnapshotHandles();
                return null!;
            }
            catch (Exception ex)
            {
                return "读取模型空间句柄失败：" + ex.Message;
            }
        }, timeoutMs);
        if (err != null)
        {
            error = err;
            return false;
        }
        // A null snapshot becomes an empty list, so whenever this returns true, handles is not
        // null.
        handles = snap ?? new List<string>();
        return true;
    }

    // 构造 command_script 的入参，把命令行逻辑交给 CommandScript，再把结果整理成统一的包。
    private Dictionary<string, object?> SendLines(List<string> lines, bool force, int gapMs, int timeoutMs, bool esc)
    {
        // Serializing an anonymous object gives CommandScript a JsonElement shaped like a tool
        // call, with the booleans turned into 1 or 0.
        var args = JsonSerializer.SerializeToElement(new
        {
            lines,
            timeoutMs,
            gapMs,
            esc = esc ? 1 : 0,
            force = force ? 1 : 0,
        });
        object scriptObj;
        try { scriptObj = CommandScript(args); }
        catch (Exception ex) { return EditFail("engine", "命令脚本抛异常：" + ex.Message, "先用 entity_cancel_command 或 ui_send_keys {ESC} 把命令行清场"); }
        // Any result other than a Dictionary<string, object?> is reported as an engine failure.
        var script = scriptObj as Dictionary<string, object?>;
        if (script is null) return EditFail("engine", "command_script 返回了非预期结构");

        bool ok = script.TryGetValue("ok", out var okObj) && okObj is true || (okObj is bool b && b);
        var res = new Dictionary<string, object?> { ["ok"] = ok };
        // 把脚本返回的 data 各项摊进包里。
        if (script.TryGetValue("data", out var detail) && detail is Dictionary<string, object?> d)
            foreach (var kv in d) res[kv.Key] = kv.Value;
        // On failure the script's error text wins. Otherwise the message uses a lastPrompt entry
        // that exists only if data supplied one; a missing or non-string entry leaves the prompt
        // part empty.
        if (!ok)
        {
            script.TryGetValue("error", out var scriptError);
            res["kind"] = "command_not_quiescent";
            res["message"] = scriptError as string
                ?? "命令未回到命令行就绪，停在提示：" + (res.TryGetValue("lastPrompt", out var lp) ? lp as string : "");
        }
        return res;
    }

    // 把驱动已捕获的 trace 摊平进结果包：调用方能看见每一步发了什么、停在哪个提示。
    private static Dictionary<string, object?> CmdOutcome(CmdDriver driver, bool ok, string? kind = null,
        string? message = null, string? hint = null, object? extra = null)
    {
        // lines holds the "sent" entry of each trace step in order, and the full trace is returned
        // beside it.
        var lines = driver.Trace.Select(step => step["sent"]).ToList();
        var outcome = new Dictionary<string, object?>
        {
            ["ok"] = ok,
            ["command"] = driver.Command,
            ["lines"] = lines,
            ["elapsedMs"] = driver.ElapsedMs,
            ["lastPrompt"] = driver.LastPrompt,
            ["trace"] = driver.Trace,
        };
        // 有一步没发出时，即便命令回到空闲也判失败。
        if (ok && !driver.AllSent)
        {
            // This path replaces any kind, message and hint the caller passed, so an unsent step
            // can never be reported as a success.
            ok = false; outcome["ok"] = false; kind = "command_not_sent";
            message = "有一步输入没能发出（发送前 CAD 不空闲），结果不可信";
            hint = "先 entity_cancel_command / ui_send_keys {ESC} 清场，再重跑";
        }
        if (!ok)
        {
            // Defaults apply only when the caller left kind or message null: kind becomes
            // "command_failed" and the message names the last prompt.
            outcome["kind"] = kind ?? "command_failed";
            outcome["message"] = message ?? "命令没有确认结束，停在提示：" + driver.LastPrompt;
            if (!string.IsNullOrEmpty(hint)) outcome["hint"] = hint;
        }
        // extra is placed under "data" only when given; its contents are not merged into the top
        // level.
        if (extra != null) outcome["data"] = extra;
        return outcome;
    }

    // 命令回到空闲只证明「回到命令行」，不证明几何被改动，给结果盖上「未核实」标记。
    private static Dictionary<string, object?> MarkGeometryUnverified(Dictionary<string, object?> extra)
    {
        // The dictionary is changed in place and returned, so the call can be nested directly as
        // CmdOutcome's extra.
        extra["geometricEffect"] = "unverified";
        extra["geometricNote"] = "命令已确认回到「命令:」，但几何是否真的被改动，命令行无法证明；需要断言请用 entity_get / entity_measure 复核";
        return extra;
    }

    // 命令行工具前置体检：读取 pointX/pointY；在主线程调用会死锁，直接拦掉；按需要求 handles。
    private Dictionary<string, object?>? PrecheckCommandTool(string tool, JsonElement args,
        List<string>? handles, bool requireHandles, out double x, out double y)
    {
        // Both coordinates are read first, so the out parameters are set on every return path. NaN
        // is the default so RequirePoints can later reject an absent coordinate.
        x = GetD(args, "pointX", double.NaN);
        y = GetD(args, "pointY", double.NaN);
        // The thread check runs before the handle check, so a call on the main thread reports
        // wrong_thread even when handles are also missing.
        if (OnAutoCadUiThread())
            return EditFail("wrong_thread", tool + " 走命令行脚本，必须在**非主线程**执行，当前在主线程",
                "该工具名要像 command_script 一样在 ExecuteTool 与 McpHttpServer 两处豁免 RunInDoc；否则轮询空闲与发命令会互相等待");
        // Handles are checked only when requireHandles is set, and both null and an empty list are
        // rejected. Null is returned when every check passes.
        if (requireHandles)
        if (handles is null || handles.Count == 0)
            return EditFail("invalid_input", tool + " 需要 handles（至少一个）",
                "先用 entity_query / entity_get 拿到句柄");
        return null;
    }

    // 只接受显式坐标：任一坐标缺省（NaN）即拒绝。
    private Dictionary<string, object?>? RequirePoints(string tool, params double[] coordinates)
    {
        // Any NaN rejects the call, while passing no coordinates at all gives an empty array and
        // passes.
        if (coordinates.Any(double.IsNaN))
            return EditFail("needs_point", tool + " 需要调用方给出点坐标：引擎不猜点（不推算交点/圆心/最近端点）",
                "把要拾取的位置算好再用 pointX/pointY 之类参数传进来");
        return null;
    }
}
