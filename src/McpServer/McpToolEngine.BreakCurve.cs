/*
 * Breaks one curve, found by handle in the active drawing, at two points and reports what was
 * kept, created and removed as an anonymous result object. Both points become parameters along the
 * curve, 0 at the start and 1 at the end, and are sorted. The pair then picks a case: a circle
 * becomes an arc, a same-point break splits the curve in two, a break spanning the whole curve
 * erases it, and a break at one end or in the middle shortens it. Each case first tries to edit
 * the original in place so it keeps its handle; otherwise it builds new entities and erases the
 * original. All edits share one transaction, which is committed only on success.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.McpServer;

// 直接操作 AutoCAD AcDb 的 MCP 工具集。
public sealed partial class McpToolEngine
{
    #region 打断曲线（节点加点再删段）

    private static object BreakCurve(string handle, GeP2 b1, GeP2 b2)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return EditFail("no_document", "没有打开的图纸", null);
        var db = doc.Database;
        // Every early return before Commit lets the using declaration dispose the transaction,
        // which aborts it and discards any entity already added or trimmed in it.
        using var tr = db.TransactionManager.StartTransaction();
        var missing = new List<string>();
        var ids = ResolveHandleIds(db, [handle], missing);
        if (ids.Count == 0) return EditFail("not_found", "句柄不可用：" + string.Join(",", missing), null);
        var curve = GeReadCurve(tr, ids[0], out var code, out var why);
        if (curve == null) return code == "unsupported" ? (object)GeUnsupported(why!) : EditFail(code!, why, null);
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        // Turns the length tolerance into parameter units; Math.Max keeps a zero-length curve from
        // dividing by zero and caps the result at 1. For a curve 100 long, len is GeomTolLen /
        // 100.
        var len = GeomTolLen / Math.Max(curve.Length, GeomTolLen);
        var p1 = curve.Param(b1);
        var p2 = curve.Param(b2);
        // Sorting makes the result independent of the order the two points are passed in; every
        // case below assumes p1 <= p2.
        if (p1 > p2) { (p1, p2) = (p2, p1); }
        // Points closer than two tolerances in parameter count as one point.
        var coincident = p2 - p1 <= len * 2;

        if (curve.Kind == GeKind.Circle)
        {
            if (coincident) return EditFail("invalid_input", "圆上的两个打断点重合，打断后什么也不剩", "两点要分开；圆不能靠同点打断切成两段");
            // kept holds the sweep between the two points, which is the part removed and reported
            // as removedSweepDeg; rest is what stays. With Sweep = 2π, p1 = 0.25 and p2 = 0.5,
            // kept is π/2 and rest is 3π/2.
            var kept = (p2 - p1) * curve.Sweep;
            var rest = GeomTwoPi - kept;
            if (rest <= GeomTolAng || rest >= 2 * Math.PI - 1e-9) return EditFail("invalid_input", "两个打断点在圆上几乎重合，打断后几何退化", null);
            // The arc starts at the second break point and runs rest radians forward to the first,
            // so it covers everything outside the gap; in the example it starts at A0 + π.
            var a0 = curve.A0 + curve.Sweep * p2;
            var arc = new Autodesk.AutoCAD.DatabaseServices.Arc(GeP3(curve.Center, curve.Z), curve.R, a0, a0 + rest) { Normal = Vector3d.ZAxis };
            GeAddNew(tr, space, arc, curve);
            (tr.GetObject(curve.Id, OpenMode.ForWrite) as Entity)?.Erase();
            tr.Commit();
            return new
            {
                ok = true,
                kept = new { handle = arc.Handle.ToString(), from = curve.At(p2).Arr, to = curve.At(p1).Arr, note = "原 Circle 已删除，新句柄指向留下的圆弧" },
                created = Array.Empty<object>(),
                removed = new { handle = curve.Handle, kind = "Circle→Arc" },
                removedSweepDeg = GeDeg(kept),
                keptSweepDeg = GeDeg(rest),
                conventionNote = "Circle→Arc: kept.handle is a NEW handle (the input circle is erased — see removed[]), and created[] is intentionally empty because the surviving curve is reported in kept. entity_trim reports the SAME conversion differently (new Arc in created[], old circle in erased[]). The asymmetry is a known design difference, not a bug.",
            };
        }

        if (coincident)
        {
            // 两点重合：不删任何几何，只在这一点把曲线切成前后两段。
            var bornCreated = GeCreateRange(tr, space, curve, p1, 1);
            if (bornCreated == null) return EditFail("engine", "同点打断时无法生成后半段", null);
            var coincidentInPlace = GeApplyInPlace(tr, curve, 0, p1);
            // A non-null result from GeApplyInPlace is the reason the in-place edit failed, so the
            // front half is rebuilt as a new entity and the original erased, which gives the kept
            // part a new handle.
            if (coincidentInPlace != null)
            {
                var newFront = GeBuildRange(curve, 0, p1);
                if (newFront == null) return EditFail("engine", "同点打断时无法生成前半段：" + coincidentInPlace, null);
                GeAddNew(tr, space, newFront, curve);
                (tr.GetObject(curve.Id, OpenMode.ForWrite) as Entity)?.Erase();
                tr.Commit();
                return new
                {
                    ok = true,
                    kept = new { handle = newFront.Handle.ToString(), from = curve.At(0).Arr, to = curve.At(p1).Arr },
                    created = new object[] { new { handle = bornCreated.Handle.ToString(), from = curve.At(p1).Arr, to = curve.At(1).Arr } },
                    removed = new { handle = curve.Handle, reason = "原实体被重建（多段线无法原地截断）" },
                    samePointBreak = true,
                };
            }
            tr.Commit();
            return new
            {
                ok = true,
                kept = new { handle = curve.Handle, from = curve.At(0).Arr, to = curve.At(p1).Arr },
                created = new object[] { new { handle = bornCreated.Handle.ToString(), from = curve.At(p1).Arr, to = curve.At(1).Arr } },
                removed = (object?)null,
                samePointBreak = true,
                note = "两点重合：只在一点切开，不删除任何几何",
            };
        }

        // A break point within len of an end counts as at that end; with p1 = 0 and p2 = 1 neither
        // end is kept and the whole curve is erased.
        var trimHead = p1 > len;
        var trimTail = p2 < 1 - len;
        if (!trimHead && !trimTail)
        {
            (tr.GetObject(curve.Id, OpenMode.ForWrite) as Entity)?.Erase();
            tr.Commit();
            return new
            {
                ok = true,
                kept = (object?)null,
                created = Array.Empty<object>(),
                removed = new { handle = curve.Handle, reason = "两个打断点覆盖了整条曲线" },
            };
        }
        // p1 is at the start, so only the tail from p2 to the end is kept.
        if (!trimHead)
        {
            var inPlace = GeApplyInPlace(tr, curve, p2, 1);
            if (inPlace != null)
            {
                var newTail = GeBuildRange(curve, p2, 1);
                if (newTail == null) return EditFail("engine", "尾段无法重建：" + inPlace, null);
                GeAddNew(tr, space, newTail, curve);
                (tr.GetObject(curve.Id, OpenMode.ForWrite) as Entity)?.Erase();
                tr.Commit();
                return new
                {
                    ok = true,
                    kept = new { handle = newTail.Handle.ToString(), from = curve.At(p2).Arr, to = curve.At(1).Arr },
                    created = Array.Empty<object>(),
                    removed = new { handle = curve.Handle, reason = "原实体被重建（" + inPlace + "）" },
                };
            }
            tr.Commit();
            return new
            {
                ok = true,
                kept = new { handle = curve.Handle, from = curve.At(p2).Arr, to = curve.At(1).Arr },
                created = Array.Empty<object>(),
                removed = (object?)null,
            };
        }
        // p2 is at the end, so only the head from the start to p1 is kept.
        if (!trimTail)
        {
            var inPlace = GeApplyInPlace(tr, curve, 0, p1);
            if (inPlace != null)
            {
                var newHead = GeBuildRange(curve, 0, p1);
                if (newHead == null) return EditFail("engine", "头段无法重建：" + inPlace, null);
                GeAddNew(tr, space, newHead, curve);
                (tr.GetObject(curve.Id, OpenMode.ForWrite) as Entity)?.Erase();
                tr.Commit();
                return new
                {
                    ok = true,
                    kept = new { handle = newHead.Handle.ToString(), from = curve.At(0).Arr, to = curve.At(p1).Arr },
                    created = Array.Empty<object>(),
                    removed = new { handle = curve.Handle, reason = "原实体被重建（" + inPlace + "）" },
                };
            }
            tr.Commit();
            return new
            {
                ok = true,
                kept = new { handle = curve.Handle, from = curve.At(0).Arr, to = curve.At(p1).Arr },
                created = Array.Empty<object>(),
                removed = (object?)null,
            };
        }

        // 中段：原地收头保留句柄，另建一个新实体放尾段。
        var hInPlace = GeApplyInPlace(tr, curve, 0, p1);
        // Both points lie inside the curve: the head 0..p1 stays as the original or a rebuilt
        // copy, the tail p2..1 becomes a new entity, and the span between them is reported as the
        // gap.
        if (hInPlace != null)
        {
            var head = GeBuildRange(curve, 0, p1);
            var tailB = GeBuildRange(curve, p2, 1);
            if (head == null || tailB == null) return EditFail("engine", "打断重建失败：" + hInPlace, null);
            GeAddNew(tr, space, head, curve);
            GeAddNew(tr, space, tailB, curve);
            (tr.GetObject(curve.Id, OpenMode.ForWrite) as Entity)?.Erase();
            tr.Commit();
            return new
            {
                ok = true,
                kept = new { handle = head.Handle.ToString(), from = curve.At(0).Arr, to = curve.At(p1).Arr },
                created = new object[] { new { handle = tailB.Handle.ToString(), from = curve.At(p2).Arr, to = curve.At(1).Arr } },
                removed = new { handle = curve.Handle, reason = "原实体被重建（" + hInPlace + "）" },
                gap = new { from = curve.At(p1).Arr, to = curve.At(p2).Arr },
            };
        }
        // If creating the tail fails here, returning without Commit also undoes the head trim
        // already applied in place.
        var bornMid = GeCreateRange(tr, space, curve, p2, 1);
        if (bornMid == null) return EditFail("engine", "尾段无法新建为同类实体", null);
        tr.Commit();
        // gapLength scales the parameter span by the curve length: for a curve 200 long with p1 =
        // 0.25 and p2 = 0.5 it is 50.
        return new
        {
            ok = true,
            kept = new { handle = curve.Handle, from = curve.At(0).Arr, to = curve.At(p1).Arr },
            created = new object[] { new { handle = bornMid.Handle.ToString(), from = curve.At(p2).Arr, to = curve.At(1).Arr } },
            removed = (object?)null,
            gap = new { from = curve.At(p1).Arr, to = curve.At(p2).Arr },
            gapLength = (p2 - p1) * curve.Length,
        };
    }

    #endregion
}
