/*
 * Finds exact intersections between line, arc and polyline pieces, then uses them to trim or
 * extend drawing curves against boundary curves given by handle. EntityTrimCalc and
 * EntityExtendCalc follow the same path. They check the handles and pick point first. Then, inside
 * GeSafeRun, they open one transaction, resolve boundaries before targets, and for each target
 * read its curve, collect hits from GeIntersect and write the result back. The write-back either
 * edits the existing entity or appends new range entities through GeAddNew. Parameters run from 0
 * at a curve's start to 1 at its end. Per-target outcomes go into results or notes, and the
 * transaction is committed once at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.McpServer;

public sealed partial class McpToolEngine
{
    // 两个部件的参数都落在各自范围内才算相交。
    private static void GePieceX(GePiece a, GePiece b, List<GeHit> hits)
    {
        // Two straight pieces: solve A_a + p·u = A_b + q·v by Cramer's rule, with Cross read as
        // x1·y2 − y1·x2. Example: a (0,0)→(2,0), b (1,−1)→(1,1) gives p=(2,0), q=(0,2), det=4,
        // r=(1,−1), u=0.5, v=0.5, hit (1,0).
        if (!a.IsArc && !b.IsArc)
        {
            GeP2 p = a.B - a.A, q = b.B - b.A;
            double lp = p.Len, lq = q.Len;
            if (lp < GeomTolLen || lq < GeomTolLen) return; // 零长部件
            double det = GeP2.Cross(p, q);
            // The threshold is scaled by both lengths, so the test is on the sine of the angle
            // between the pieces and does not depend on their size; overlapping collinear pieces
            // therefore report no hit at all.
            if (Math.Abs(det) < GeomTolDet * lp * lq) return; // 真平行/共线
            GeP2 r = b.A - a.A;
            double u = GeP2.Cross(r, q) / det;
            double v = GeP2.Cross(r, p) / det;
            // u and v are fractions along each piece (0 at A, 1 at B), and GeInRange decides
            // whether each piece accepts its fraction.
            if (!GeInRange(a, u) || !GeInRange(b, v)) return;
            // SA and SB go through GeMapS so that callers can compare them with whole-curve
            // parameters such as c.Param(pick) and the 0..1 bounds.
            hits.Add(new GeHit { P = a.A + p * u, SA = GeMapS(a, u), SB = GeMapS(b, v) });
            return;
        }
        if (a.IsArc && b.IsArc)
        {
            // 两圆求交
            GeP2 d2 = b.C - a.C;
            double dc = d2.Len;
            // Concentric circles are skipped even when the radii are equal, so identical arcs
            // never intersect here.
            if (dc < GeomTolLen) return; // 同心：整圆或无交点
            if (dc > a.R + b.R + GeomTolLen) return;
            if (dc < Math.Abs(a.R - b.R) - GeomTolLen) return;
            // t is the distance from a.C along the centre line to the chord's foot, and h is half
            // the chord. Example: centres (0,0) and (8,0), both with R=5, give dc=8, t=4, h²=9,
            // h=3, so the hits are (4,±3).
            double t = (dc * dc + a.R * a.R - b.R * b.R) / (2 * dc);
            double h2 = a.R * a.R - t * t;
            // Tangency within tolerance can pass the two range checks above with h2 slightly
            // negative, so it is clamped to 0 here.
            double h = h2 <= 0 ? 0 : Math.Sqrt(h2); // 相切时两个返回值退化为同一点
            GeP2 ux = d2 * (1.0 / dc), foot = a.C + ux * t, perp = ux.Perp;
            // A near-zero h yields one point, so circle tangency never adds the same point twice.
            int n = h <= GeomTolLen ? 1 : 2;
            for (int k = 0; k < n; k++)
            {
                GeP2 P = n == 1 ? foot : k == 0 ? foot + perp * h : foot - perp * h;
                // A candidate must lie within the swept range of both arc pieces, not merely on
                // both circles.
                double fa = GeArcFrac(a, P), fb = GeArcFrac(b, P);
                if (!GeInRange(a, fa) || !GeInRange(b, fb)) continue;
                hits.Add(new GeHit { P = P, SA = GeMapS(a, fa), SB = GeMapS(b, fb) });
            }
            return;
        }
        // 直线 × 圆弧：代入圆方程化成一元二次。
        GePiece arcPc = a.IsArc ? a : b;
        GePiece linePc = a.IsArc ? b : a;
        GeP2 dir = linePc.B - linePc.A;
        double dl = dir.Len;
        if (dl < GeomTolLen) return;
        GeP2 u2 = dir * (1.0 / dl);
        GeP2 g = linePc.A - arcPc.C;
        double bb = 2 * GeP2.Dot(g, u2), cc = GeP2.Dot(g, g) - arcPc.R * arcPc.R;
        double disc = bb * bb - 4 * cc;
        // The tolerance grows with the radius, so a nearly tangent line with a slightly negative
        // discriminant counts as touching once, and disc is clamped to 0 below.
        double eps = 8e-6 * Math.Max(arcPc.R, GeomTolLen); // 判别式容差
        if (disc < -eps) return;
        if (disc < 0) disc = 0;
        double s = Math.Sqrt(disc);
        for (int k = 0; k < 2; k++) // 相切时两点重合，同一结果给两份
        {
            double dist = (k == 0 ? -bb - s : -bb + s) / 2; // 沿直线方向到交点的有向距离
            // dist is a length, and dividing by dl turns it into the line piece's fraction for
            // GeInRange and GeMapS.
            double tl = dist / dl;
            if (!GeInRange(linePc, tl)) continue;
            GeP2 P = linePc.A + u2 * dist;
            double fa = GeArcFrac(arcPc, P);
            if (!GeInRange(arcPc, fa)) continue;
            // SA always belongs to a and SB to b, whichever one is the arc, so the caller's
            // argument order holds in the hit.
            hits.Add(new GeHit
            {
                P = P,
                SA = a.IsArc ? GeMapS(a, fa) : GeMapS(a, tl),
                SB = a.IsArc ? GeMapS(b, tl) : GeMapS(b, fa),
            });
        }
    }

    // 有限曲线求交：无限直线是直线类部件的无限延长。
    private static List<GeHit> GeIntersect(GeCurve a, bool infA, GeCurve b, bool infB)
    {
        // Every piece of a is tested against every piece of b; the hits are neither sorted nor
        // deduplicated.
        var hits = new List<GeHit>();
        foreach (var pa in GePieces(a, infA))
        foreach (var pb in GePieces(b, infB))
            GePieceX(pa, pb, hits);
        return hits;
    }

    // 新建对象通用收尾：补默认属性 + 继承被编辑对象的图层与颜色。
    private static void GeAddNew(Transaction tr, BlockTableRecord space, Entity ent, GeCurve? src)
    {
        // Failures while applying defaults or copying layer and colour are swallowed, because
        // those properties are best effort; appending to the space and registering with the
        // transaction are what make the entity part of the drawing on commit.
        try { ent.SetDatabaseDefaults(); } catch { }
        if (src != null)
        {
            try { if (!string.IsNullOrEmpty(src.Layer)) ent.Layer = src.Layer; } catch { }
            try { ent.ColorIndex = src.ColorIndex; } catch { }
        }
        space.AppendEntity(ent);
        tr.AddNewlyCreatedDBObject(ent, true);
    }

    /// <summary>
    /// Returns the points of the sub-polyline between s0 and s1 (null for other kinds). It starts
    /// at At(s0), adds every vertex whose cumulative length over c.Length lies strictly inside the
    /// range, and ends at At(s1). Example: vertices (0,0),(10,0),(10,10), length 20, range
    /// 0.25–0.75: vertex 1 sits at 0.5 and is kept.
    /// </summary>
    private static List<GeP2>? GePolylineRangeVerts(GeCurve c, double s0, double s1)
    {
        if (c.Kind != GeKind.Polyline) return null;
        // eps is GeomTolLen expressed in parameter units, so a vertex lying on a cut point is not
        // added next to the cut point itself.
        double eps = GeomTolLen / Math.Max(c.Length, GeomTolLen), acc = 0;
        var pts = new List<GeP2> { c.At(s0) };
        // A closed polyline has a closing segment, so its segment count equals its vertex count
        // and the index wraps with % n.
        int n = c.Verts.Count, segs = c.Closed ? n : n - 1;
        for (int i = 0; i < segs; i++)
        {
            GeP2 v = c.Verts[i];
            double seg = (c.Verts[(i + 1) % n] - v).Len;
            double before = acc / c.Length;
            acc += seg;
            if (before > s0 + eps && before < s1 - eps) pts.Add(v);
        }
        GeP2 end = c.At(s1);
        // The end point is skipped when it coincides with the last kept point, which avoids a
        // zero-length final segment.
        if ((end - pts[pts.Count - 1]).Len > GeomTolLen) pts.Add(end);
        return pts;
    }

    /// <summary>
    /// Builds a new, unattached entity covering [s0,s1] of c. It returns null for degenerate spans
    /// and unsupported kinds, and the caller must still append it to a space.
    /// </summary>
    private static Entity? GeBuildRange(GeCurve c, double s0, double s1)
    {
        if (c.IsCircular) // 圆弧：角度参数平移即可，不重算圆心
        {
            // Example: A0=0, Sweep=π, range 0.25–0.75 gives a0=π/4 and sw=π/2, an arc from 45° to
            // 135° on the same centre and radius.
            double a0 = c.A0 + c.Sweep * s0, sw = (s1 - s0) * c.Sweep;
            if (sw <= GeomTolAng) return null;           // 退化：不写出 0 长度圆弧
            if (sw >= 2 * Math.PI - GeomTolAng) return null;     // 整圆：Arc 无法表达，交调用方报错
            return new Arc(GeP3(c.Center, c.Z), c.R, a0, a0 + sw) { Normal = Autodesk.AutoCAD.Geometry.Vector3d.ZAxis };
        }
        if (c.Kind == GeKind.Line)
        {
            GeP2 p = c.At(s0), q = c.At(s1);
            if ((q - p).Len <= GeomTolLen) return null;  // 退化：不写出 0 长度线段
            return new Line(GeP3(p, c.Z), GeP3(q, c.Z));
        }
        if (c.Kind == GeKind.Polyline)
        {
            var pts = GePolylineRangeVerts(c, s0, s1);
            if (pts == null || pts.Count < 2) return null;
            var pl = new Polyline { Elevation = c.Z };
            // Every vertex gets bulge 0 and width 0, so the rebuilt piece is always
            // straight-segmented.
            for (int i = 0; i < pts.Count; i++) pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
            // The piece is always open, even when the source polyline was closed.
            pl.Closed = false;
            return pl;
        }
        return null;
    }

    // 原地改端点（复用句柄，最不丢属性）；不支持就报「需重建」，绝不把直线偷偷换成多段线。
    private static string? GeApplyInPlace(Transaction tr, GeCurve c, double s0, double s1)
    {
        // Returns null on success; any returned text is both the reason given to the user and the
        // caller's signal to rebuild the range as a new entity instead.
        switch (c.Kind)
        {
            case GeKind.Line:
            {
                if (tr.GetObject(c.Id, OpenMode.ForWrite) is not Line ln) return "无法以写模式打开 Line";
                // Both endpoints are rewritten from At(s0) and At(s1), so the same call serves a
                // kept range at either end of the line.
                ln.StartPoint = GeP3(c.At(s0), c.Z);
                ln.EndPoint = GeP3(c.At(s1), c.Z);
                return null;
            }
            case GeKind.Arc:
            {
                if (tr.GetObject(c.Id, OpenMode.ForWrite) is not Arc ar) return "无法以写模式打开 Arc";
                double sw = (s1 - s0) * c.Sweep;
                if (sw <= GeomTolAng) return "修剪后圆弧角度为 0";
                if (sw >= 2 * Math.PI - GeomTolAng) return "修剪后圆弧变成整圆，Arc 无法表达";
                // As in GeBuildRange, the start angle shifts by Sweep·s0 and the end angle is
                // start + sw; angles outside that span are cut off.
                double a0 = c.A0 + c.Sweep * s0;
                ar.StartAngle = a0; ar.EndAngle = a0 + sw;
                return null;
            }
            case GeKind.Polyline:
                // Polylines are never edited in place; every path below returns a message, so the
                // caller always falls back to GeCreateRange.
                if (c.Closed) return "闭合多段线不支持原地改端点";
                if (tr.GetObject(c.Id, OpenMode.ForWrite) is not Polyline pl) return "无法以写模式打开 Polyline";
                int n = c.Verts.Count;
                double eps = GeomTolLen / Math.Max(c.Length, GeomTolLen);
                // The two checks pick out ranges that start at the first vertex and end within the
                // first segment, or end at the last vertex and start within the last segment, only
                // to choose the message.
                if (s0 <= eps && (c.Verts.Count < 2 || s1 * c.Length <= (c.Verts[1] - c.Verts[0]).Len + GeomTolLen)) return "折线原地修剪未实现（会产出补集），需重建";
                if (s1 >= 1 - eps && (c.Verts.Count < 2 || (1 - s0) * c.Length <= (c.Verts[n - 1] - c.Verts[n - 2]).Len + GeomTolLen)) return "折线原地修剪未实现（会产出补集），需重建";
                return "多段线中间段被剪，需重建";
            default:
                // Circles, and any kind without its own case, always need rebuilding.
                return "圆是闭合曲线，原地改区间表达不了（会退化成圆弧）";
        }
    }

    private static Entity? GeCreateRange(Transaction tr, BlockTableRecord space, GeCurve c, double s0, double s1)
    {
        // null means the range was degenerate or unbuildable; nothing is appended in that case.
        Entity? ent = GeBuildRange(c, s0, s1);
        if (ent == null) return null;
        GeAddNew(tr, space, ent, c);
        return ent;
    }

    private object GeSafeRun(Func<object> body)
    {
        // When body throws, the transaction opened inside it is disposed by its using without
        // Commit, which is why the failure text can say the drawing is unchanged.
        try { return RunInDoc(body); }
        catch (Exception ex) { return EditFail("engine", "几何编辑执行时抛异常：" + ex.Message, "事务未 Commit，已回滚，图面没有被改动；先 entity_get 复核句柄的当前几何"); }
    }

    /// <summary>
    /// GetD is given NaN as its default, so NaN in either coordinate means the caller supplied no
    /// point.
    /// </summary>
    private static bool GeHasPoint(double x, double y) => !double.IsNaN(x) && !double.IsNaN(y);

    // 精确几何必须有一个确定的点，不猜点。
    private static Dictionary<string, object?> GeNeedsPoint(string tool, string? hint)
        => EditFail("needs_point", tool + " 需要调用方给出点坐标：几何实现不猜点", hint ?? "把拾取位置算好后用 pointX/pointY（或 p1x/p1y、p2x/p2y）传进来");

    /// <summary>
    /// Sorts ascending and keeps a value only when it is more than tol from the last kept value.
    /// Example: [0.8, 0, 0.4] with tol 0.5 gives [0, 0.8], because 0.4 is dropped against 0.
    /// </summary>
    private static List<double> GeDedup(List<double> values, double tol)
    {
        var r = new List<double>();
        foreach (double v in values.OrderBy(x => x))
            if (r.Count == 0 || Math.Abs(v - r[r.Count - 1]) > tol) r.Add(v);
        return r;
    }

    // 边界句柄解析 + 类型校验：entity_trim / entity_extend 共用，避免同一段校验写两遍。
    private static Dictionary<string, object?>? GeResolveBoundaries(
        Transaction tr, Database db, List<string> handles, out List<GeCurve> curves)
    {
        // curves is assigned before any early return, so the out value is always an empty or
        // partial list rather than unset.
        curves = new();
        var missing = new List<string>();
        var ids = ResolveHandleIds(db, handles, missing);
        if (ids.Count == 0) return EditFail("not_found", "没有一个边界句柄可用", "missing: " + string.Join(",", missing));
        // All or nothing: a single unresolved boundary handle fails the whole call before any
        // geometry is read.
        if (missing.Count > 0) return EditFail("not_found", "部分边界句柄不可用：" + string.Join(",", missing), "句柄通常来自上一个工具，过期了要重新取");
        foreach (var id in ids)
        {
            GeCurve? g = GeReadCurve(tr, id, out string? ftool, out string? freason);
            // The first unreadable boundary aborts the call; the "unsupported" code gets the
            // GeUnsupported reply and every other code gets an EditFail.
            if (g == null) return ftool == "unsupported" ? GeUnsupported(freason) : EditFail(ftool ?? "engine", freason ?? "读取边界几何失败");
            curves.Add(g);
        }
        return null;
    }

    // 被编辑对象：显式句柄优先；缺省时取当前空间里除边界外的全部 Line/Arc。
    private static Dictionary<string, object?>? GeResolveTargets(
        Transaction tr, Database db, BlockTableRecord space,
        List<string> targetHandles, List<GeCurve> boundaries, out List<ObjectId> targetIds)
    {
        targetIds = new();
        if (targetHandles.Count > 0)
        {
            var missing = new List<string>();
            // With explicit targets, any missing handle fails the call, so a partial target list
            // is never edited.
            targetIds = ResolveHandleIds(db, targetHandles, missing);
            if (missing.Count > 0) return EditFail("not_found", "部分被编辑句柄不可用：" + string.Join(",", missing), "句柄通常来自上一个工具，过期了要重新取");
            if (targetIds.Count == 0) return EditFail("not_found", "没有一个被编辑句柄可用", "missing: " + string.Join(",", missing));
            return null;
        }
        // Without explicit targets, the whole current space is scanned, boundaries are skipped and
        // only Line and Arc entities are collected, so polylines and circles are edited only when
        // named.
        var bset = new HashSet<ObjectId>(boundaries.Select(b => b.Id));
        foreach (ObjectId id in space)
        {
            if (bset.Contains(id)) continue;
            if (tr.GetObject(id, OpenMode.ForRead) is Entity e && (e is Line || e is Arc)) targetIds.Add(id);
        }
        return null;
    }

    // 把 P 落在某条线上时取「线的 u 侧」的语义：u 为单位方向，保留侧是沿它最远的那个端点。
    private static bool GeCornerSide(GeCurve line, GeP2 P, GeP2 pick, out GeP2 u,
        out GeP2 keep, out GeP2 move, out double farDist, out string? why)
    {
        // Every out value is set up front so the false returns leave defined values. Example: line
        // (0,0)→(10,0), P=(4,0), pick (7,1) gives side 3, u=(1,0), pa=−4, pb=6, so keep (10,0),
        // move (0,0), farDist 6.
        u = new GeP2(0, 0); keep = new GeP2(0, 0); move = new GeP2(0, 0); farDist = 0; why = null;
        GeP2 a = line.Verts[0], b = line.Verts[1];
        GeP2 d = (b - a).Unit();
        // A unit vector has length 1, so a length under 0.5 can only come from a zero-length line.
        if (d.Len < 0.5) { why = "线长为 0，无法定方向"; return false; }
        double side = GeP2.Dot(pick - P, d);
        if (Math.Abs(side) <= GeomTolLen) // 拾取点投影落在交点上：选投影绝对值大的端点那一侧
        {
            double sa = GeP2.Dot(a - P, d), sb = GeP2.Dot(b - P, d);
            double pref = Math.Abs(sa) >= Math.Abs(sb) ? sa : sb;
            if (Math.Abs(pref) <= GeomTolLen) { why = "线段整体压在交点上，无法定保留侧"; return false; }
            u = pref > 0 ? d : new GeP2(-d.X, -d.Y);
        }
        else u = side > 0 ? d : new GeP2(-d.X, -d.Y);
        // pa and pb are the endpoints' signed distances from P along u; the larger one marks the
        // kept endpoint.
        double pa = GeP2.Dot(a - P, u), pb = GeP2.Dot(b - P, u);
        if (pa >= pb) { keep = a; move = b; farDist = pa; }
        else { keep = b; move = a; farDist = pb; }
        if (farDist <= GeomTolLen) { why = "线段整体在交点的反侧，该侧没有可保留的几何"; return false; }
        return true;
    }

    // 单条线改端点：把 move 端移到 newEnd，并报告这次是否属于延伸。
    private static bool GeTrimLineTo(Transaction tr, GeCurve line, GeP2 keep, GeP2 move,
        GeP2 newEnd, GeP2 P, GeP2 u, double targetDist, out GeP2 oldEnd, out bool extended)
    {
        // extended is true when targetDist is smaller than move's signed distance from P along u
        // by more than GeomTolLen.
        oldEnd = move; extended = false;
        if (tr.GetObject(line.Id, OpenMode.ForWrite) is not Line ln) return false;
        double movedDist = GeP2.Dot(move - P, u);
        extended = targetDist < movedDist - GeomTolLen;
        // The endpoint written is the one equal to Verts[0] when move matches it, and the end
        // point otherwise.
        if ((move - line.Verts[0]).Len <= GeomTolLen) ln.StartPoint = GeP3(newEnd, line.Z);
        else ln.EndPoint = GeP3(newEnd, line.Z);
        return true;
    }

    public object EntityTrimCalc(JsonElement args)
    {
        var boundaryHandles = ParseNameArray(args, "handles");
        var targetHandles = ParseNameArray(args, "targets");
        double px = GetD(args, "pointX", double.NaN), py = GetD(args, "pointY", double.NaN);
        // Both inputs are checked before any document or transaction is touched.
        if (boundaryHandles.Count == 0) return EditFail("invalid_input", "entity_trim_calc 需要 handles（至少一条边界）", "边界可以是 Line/Arc/Circle/Polyline（纯直线段）");
        if (!GeHasPoint(px, py)) return GeNeedsPoint("entity_trim_calc", "pointX/pointY 是判定「要剪掉哪一段」的拾取点，必须落在被剪曲线上");
        var pick = new GeP2(px, py);
        return GeSafeRun(() =>
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return EditFail("no_document", "没有打开的图纸");
            Database db = doc.Database;
            using Transaction tr = db.TransactionManager.StartTransaction();
            // Boundaries are resolved first so that implicit target collection can exclude them.
            var berr = GeResolveBoundaries(tr, db, boundaryHandles, out var boundaries);
            if (berr != null) return berr;
            // The current space is opened for write because rebuilt pieces are appended to it.
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            var terr = GeResolveTargets(tr, db, space, targetHandles, boundaries, out var targetIds);
            if (terr != null) return terr;
            if (targetIds.Count == 0) return EditFail("not_found", "没有可修剪的对象", "显式传 targets，或确认当前空间里有没被当边界的 Line/Arc");
            var results = new List<object>();
            var notes = new List<string>();

            foreach (ObjectId id in targetIds)
            {
                GeCurve? c = GeReadCurve(tr, id, out string? ctool, out string? creason);
                if (c == null)
                {
                    // Unsupported kinds are only noted, while other read failures become failed
                    // entries in results.
                    if (ctool == "unsupported") notes.Add(creason ?? "不支持的对象类型");
                    else results.Add(new { handle = id.Handle.ToString(), success = false, code = ctool ?? "engine", reason = creason ?? "读取几何失败" });
                    continue;
                }
                var hits = new List<GeHit>();
                foreach (GeCurve b in boundaries)
                {
                    if (b.Id == c.Id) continue; // 自边界会把 [0,1] 参数域退化成一个交点：不算数、也不报错
                    foreach (GeHit h in GeIntersect(c, false, b, false))
                        if (GeInRange(c, h.SA) && GeInRange(b, h.SB)) hits.Add(h);
                }
                if (hits.Count == 0) { results.Add(new { handle = c.Handle, success = false, code = "no_intersection", reason = "这条线和所有边界都没有交点（给更多边界、或边界先延长），图面没有被改动" }); continue; }
                // s0 and s1 start at the curve ends and tighten to the nearest hit below and above
                // the pick. Example: hits 0.3 and 0.7 with pick 0.5 give s0=0.3, s1=0.7; a single
                // hit at 0.3 with pick 0.1 gives s0=0, s1=0.3.
                double sPick = c.Param(pick), s0 = 0, s1 = 1;
                foreach (GeHit h in hits)
                {
                    double s = c.Kind == GeKind.Circle ? sPick : GeMapS(c, h.SA);
                    if (s < sPick && s > s0) s0 = s;
                    else if (s > sPick && s < s1) s1 = s;
                }
                double eps = (c.IsCircular || c.Kind == GeKind.Line ? GeomTolLen : 0) / Math.Max(c.Length, Math.Abs(sPick) * Math.Max(c.R, 1)) + 1e-9;
                // A pick within eps of either bound leaves no side to keep, so the target is
                // reported and left untouched.
                if (sPick <= s0 + eps || sPick >= s1 - eps) { results.Add(new { handle = c.Handle, success = false, code = "pick_on_intersection", curveParam = Rnd(sPick), reason = "拾取点落在交点上，两侧都没有可保留的一段（整条线都在边界上，该边界要先拆分）" }); continue; }
                // Example continued: 0.3/0.7 keeps [0,0.3] and [0.7,1]; 0/0.3 keeps only [0.3,1],
                // the side away from the pick.
                double[][] keep = s0 > 1e-9 && s1 < 1 - 1e-9
                    ? new[] { new[] { 0.0, s0 }, new[] { s1, 1.0 } } // 拾取点在中间：切成两条
                    : new[] { s0 > 1e-9 ? new[] { 0.0, s0 } : new[] { s1, 1.0 } }; // 拾取点在首/尾段：就地改端点
                string? warn = null;
                if (keep.Length == 1 && !c.Closed && c.Kind != GeKind.Polyline && (s1 - s0) / (sPick >= s1 ? s1 : 1 - s0) < AdjWarnRatio)
                    warn = $"修剪后只剩 {(s1 - s0):P0} 长的短线，确认拾取点和边界没选反（图面没有被改动）";
                if (keep.Length == 1 && !c.Closed && c.Kind == GeKind.Polyline) warn = "切掉了中间一段：折线按「首→交点」原地保留，产出补集一条对象留给你决定";
                Entity? outEnt = null; string? inPlaceErr = null;
                // Only a single span on an open, non-polyline curve tries an in-place edit,
                // rebuilding when that returns a message; two spans, closed curves and polylines
                // go straight to new entities.
                if (keep.Length == 1 && !c.Closed && c.Kind != GeKind.Polyline)
                {
                    inPlaceErr = GeApplyInPlace(tr, c, keep[0][0], keep[0][1]);
                    outEnt = inPlaceErr != null ? GeCreateRange(tr, space, c, keep[0][0], keep[0][1]) : (Entity)tr.GetObject(c.Id, OpenMode.ForRead);
                }
                else
                {
                    foreach (var pr in keep)
                    {
                        Entity? e = GeCreateRange(tr, space, c, pr[0], pr[1]);
                        // A span that builds to null adds no entry, so a target can end up with
                        // fewer results than kept spans.
                        if (e != null) results.Add(new { originalHandle = c.Handle, success = true, mode = "rebuilt", code = "rebuilt", producedHandle = e.Handle.ToString(), kind = GeKindText(c.Kind), curveParamRange = new[] { Rnd(pr[0]), Rnd(pr[1]) }, pickInsideKept = pr[0] < sPick && sPick < pr[1], curveLength = Rnd(c.Length), outsideBoundaries = hits.Count, nearestOutParam = Rnd(hits[0].SA) });
                    }
                    // Two kept spans, or a polyline's rebuilt span, replace the original, so the span
                    // with the pick goes with it.
                    if (keep.Length == 2 || c.Kind == GeKind.Polyline) tr.GetObject(c.Id, OpenMode.ForWrite).Erase();
                    continue;
                }
                if (outEnt == null)
                {
                    results.Add(new { handle = c.Handle, success = false, code = inPlaceErr ?? "in_place_unsupported", reason = (inPlaceErr ?? "原地修改不支持") + "，而且整句没产出可用的补集；图面没有被改动" });
                    continue;
                }
                // notes collects in-place messages, which explain why a new entity was produced.
                if (inPlaceErr != null) notes.Add(inPlaceErr); // 提示：原地改不动就部分重建，别被误读成整体失败
                results.Add(new { handle = c.Handle, success = true, mode = inPlaceErr == null ? "in_place" : "split_producing", code = inPlaceErr == null ? "in_place" : "split_producing", producedHandle = outEnt.Handle.ToString(), kind = GeKindText(c.Kind), curveParamRange = new[] { Rnd(keep[0][0]), Rnd(keep[0][1]) }, pickInsideKept = keep[0][0] < sPick && sPick < keep[0][1], curveLength = Rnd(c.Length), outsideBoundaries = hits.Count, nearestOutParam = Rnd(hits[0].SA), warning = warn, inPlaceNote = inPlaceErr });
            }
            // One Commit covers every target; any early return before it leaves the transaction
            // uncommitted, so nothing in the drawing changes.
            tr.Commit();
            // produced counts every results entry, failures included.
            return new { commit = true, intersectionFormula = "有限线/圆弧×有限线/圆弧：直线类用叉积求交（与最小算的 line_x 同一风格）；任一是圆弧：真两圆解析求交、直线×圆弧按 |d×(e−c)| = r 化成一元二次求交；Polyline 顶点线性内插（bulge 弧段不在内）", outputRule = "两个交点切两段并返回两个 handle；一个交点则删去拾取点一侧；圆（闭合）不被拾取点切开则无解、改用 break；纯直线段且拾取点落在中间时原地改端点并保留「首→拾取点」的非连续线，产出补集一条、不偷偷合并；Line/Arc 可原地改端点，Polyline 不支持原地改", pointMeaning = "和 boundary_calc 同一规则：点定位被切掉的那一段，交点用边界延长线（延伸后即落在其上）求出，永不靠顶点插值", produced = results.Count, results };
        });
    }

    public object EntityExtendCalc(JsonElement args)
    {
        var boundaryHandles = ParseNameArray(args, "handles");
        var targetHandles = ParseNameArray(args, "targets");
        double px = GetD(args, "pointX", double.NaN), py = GetD(args, "pointY", double.NaN);
        if (boundaryHandles.Count == 0) return EditFail("invalid_input", "entity_extend_calc 需要 handles（至少一条边界）", "边界可以是 Line/Arc/Circle/Polyline（纯直线段）");
        // The pick only chooses which end to extend; it need not lie on the curve.
        if (!GeHasPoint(px, py)) return GeNeedsPoint("entity_extend_calc", "pointX/pointY 决定延伸哪一端（取离它近的那端）");
        var pick = new GeP2(px, py);
        return GeSafeRun(() =>
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return EditFail("no_document", "没有打开的图纸");
            Database db = doc.Database;
            using Transaction tr = db.TransactionManager.StartTransaction();
            var berr = GeResolveBoundaries(tr, db, boundaryHandles, out var boundaries);
            if (berr != null) return berr;
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            var terr = GeResolveTargets(tr, db, space, targetHandles, boundaries, out var targetIds);
            if (terr != null) return terr;
            if (targetIds.Count == 0) return EditFail("not_found", "没有可延伸的对象", "显式传 targets，或确认当前空间里有没被当边界的 Line/Arc");
            var results = new List<object>(); var notes = new List<object>();
            foreach (ObjectId id in targetIds)
            {
                GeCurve? c = GeReadCurve(tr, id, out string? ctool, out string? creason);
                // Unreadable targets, circles and closed polylines are noted and skipped, since
                // they have no free end to move.
                if (c == null) { notes.Add(new { handle = id.Handle.ToString(), reason = ctool + "：" + creason }); continue; }
                if (c.Kind == GeKind.Circle) { notes.Add(new { handle = c.Handle, reason = "圆是闭合曲线，没有可延伸的端点" }); continue; }
                if (c.Kind == GeKind.Polyline && c.Closed) { notes.Add(new { handle = c.Handle, reason = "闭合多段线没有可延伸的端点" }); continue; }
                // On a tie the end, not the start, is extended.
                bool endIsEnd = (pick - c.At(1)).Len <= (pick - c.At(0)).Len;
                GeP2 best = new GeP2(0, 0); double bestDist = double.MaxValue;
                string? bestBy = null;
                foreach (GeCurve b in boundaries)
                {
                    if (b.Id == c.Id) continue;
                    // Both curves are treated as infinitely extended, so a boundary can be hit by
                    // the target's extension line beyond its own ends.
                    foreach (GeHit h in GeIntersect(c, true, b, true))
                    {
                        // 只取延伸方向上最近的解
                        double d;
                        // Arcs measure the arc length from the chosen end in the sweep direction.
                        // Example: A0=0, Sweep=π/2, R=10 and a hit at angle π, extending the end,
                        // give d=(π−π/2)·10≈15.71.
                        if (c.IsCircular)
                        {
                            double ang = Math.Atan2(h.P.Y - c.Center.Y, h.P.X - c.Center.X);
                            d = (endIsEnd ? GeNorm2Pi(ang - (c.A0 + c.Sweep)) : GeNorm2Pi(c.A0 - ang)) * c.R;
                        }
                        else
                        {
                            // For straight curves, hits beyond the end have SA>1 and hits before
                            // the start have SA<0; the overshoot times the length gives the
                            // extension. Example: length 10 and SA 1.3 give d=3.
                            double sa = h.SA;
                            if (endIsEnd) { if (sa <= 1) continue; d = (sa - 1) * c.Length; }
                            else { if (sa >= 0) continue; d = -sa * c.Length; }
                        }
                        // Hits at or behind the current endpoint are dropped, so extension never
                        // shortens the curve.
                        if (d <= GeomTolLen) continue; // 延伸只往延长线方向
                        if (c.IsCircular && c.Sweep + d / c.R >= 2 * Math.PI - GeomTolAng) continue;
                        // The nearest hit over all boundaries wins, and bestBy records which
                        // boundary it lay on.
                        if (d < bestDist) { bestDist = d; best = h.P; bestBy = b.Handle; }
                    }
                }
                if (bestBy == null) { notes.Add(new { handle = c.Handle, reason = "边界的延长线没有落在该端的延伸方向上" }); continue; }
                // A write failure for one target becomes a note and the loop goes on; the other
                // targets' edits are still committed.
                try
                {
                    if (c.Kind == GeKind.Line)
                    {
                        var ln = tr.GetObject(c.Id, OpenMode.ForWrite) as Line;
                        if (ln == null) { notes.Add(new { handle = c.Handle, reason = "无法以写模式打开 Line" }); continue; }
                        // The old endpoint is read before the write so the report can show both
                        // positions.
                        Point3d oldEnd = endIsEnd ? ln.EndPoint : ln.StartPoint;
                        if (endIsEnd) ln.EndPoint = GeP3(best, c.Z); else ln.StartPoint = GeP3(best, c.Z);
                        results.Add(new { handle = c.Handle, end = endIsEnd ? "end" : "start", by = bestBy, oldEnd = new[] { oldEnd.X, oldEnd.Y }, newEnd = best.Arr, byLength = bestDist });
                    }
                    else if (c.Kind == GeKind.Arc)
                    {
                        var ar = tr.GetObject(c.Id, OpenMode.ForWrite) as Arc;
                        if (ar == null) { notes.Add(new { handle = c.Handle, reason = "无法以写模式打开 Arc" }); continue; }
                        // dA is the angle added to the sweep. Extending the end sets EndAngle to
                        // start + newSweep, and extending the start lowers StartAngle by dA; e.g.
                        // d=15.71, R=10 adds π/2.
                        double dA = bestDist / c.R, newSweep = c.Sweep + dA;
                        if (newSweep >= 2 * Math.PI - GeomTolAng) { notes.Add(new { handle = c.Handle, reason = "延伸后圆弧闭合成整圆，Arc 无法表达" }); continue; }
                        double oldSA = ar.StartAngle, oldEA = ar.EndAngle;
                        Point3d oldEndP = endIsEnd ? ar.EndPoint : ar.StartPoint;
                        if (endIsEnd) ar.EndAngle = oldSA + newSweep; else ar.StartAngle = oldSA - dA;
                        Point3d newEndP = endIsEnd ? ar.EndPoint : ar.StartPoint;
                        results.Add(new { handle = c.Handle, end = endIsEnd ? "end" : "start", by = bestBy, oldEnd = new[] { oldEndP.X, oldEndP.Y }, newEnd = new[] { newEndP.X, newEndP.Y }, oldStartAngle = GeDeg(oldSA), oldEndAngle = GeDeg(oldEA), newStartAngle = GeDeg(ar.StartAngle), newEndAngle = GeDeg(ar.EndAngle), newSweepDeg = GeDeg(newSweep), byLength = bestDist });
                    }
                    else if (c.Kind == GeKind.Polyline)
                    {
                        var pl = tr.GetObject(c.Id, OpenMode.ForWrite) as Polyline;
                        if (pl == null) { notes.Add(new { handle = c.Handle, reason = "无法以写模式打开 Polyline" }); continue; }
                        // Only the first or last vertex moves, onto the hit on the extended end
                        // segment; all other vertices are left as they are.
                        int vn = pl.NumberOfVertices, vi = endIsEnd ? vn - 1 : 0;
                        Point3d oldEndP = pl.GetPoint3dAt(vi);
                        pl.SetPointAt(vi, new Point2d(best.X, best.Y));
                        results.Add(new { handle = c.Handle, end = endIsEnd ? "end" : "start", by = bestBy, vertexIndex = vi, oldEnd = new[] { oldEndP.X, oldEndP.Y }, newEnd = best.Arr, byLength = bestDist });
                    }
                }
                catch (Exception wex) { notes.Add(new { handle = c.Handle, reason = "写回失败：" + wex.Message }); }
            }
            // Committed even when every target was skipped, in which case only the notes carry
            // information.
            tr.Commit();
            return new { ok = true, boundaries = boundaries.Select(b => b.Handle).ToArray(), extended = results, skipped = notes, semantics = "边界按无限延长参与求交；在延伸方向上取最近的交点作为新端点", note = "圆弧类结果里同时给出角度（度）与弧长，便于断言" };
        });
    }
}
