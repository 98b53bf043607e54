/*
 * Finds small gaps between the ends of selected open curves and, after a confirmation dialog,
 * bridges each gap with a new line. Run prompts for a selection and a tolerance. DetectGaps
 * collects both endpoints of every curve with a unit tangent and pairs them greedily by distance,
 * angle and facing direction. RemoveAlreadyBridged then drops gaps whose two ends already match an
 * existing curve. CreateBridges draws the remaining lines on an auxiliary layer in one transaction
 * and tags each with string XData. The selected entities are only read, never modified.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Features.Sdk;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.Features.Mep;

/// <summary>
/// 管线断口补长：选择管线图元，检测端点距 &lt; 容差 且共线、互相朝向
/// 的相邻管段对，生成缺口直线（图层 CADQTO-GapBridge、XData 标记 Source=GapExtend）。
/// </summary>
internal static class GapExtendCommand
{
    public static void Run()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        var ed = doc.Editor;
        var db = doc.Database;

        var selOpts = new PromptSelectionOptions { MessageForAdding = "\n选择管线图元（建议按图层框选）" };
        var selRes = ed.GetSelection(selOpts);
        if (selRes.Status != PromptStatus.OK) return;

        var tolOpts = new PromptDoubleOptions("\n断口容差(图纸单位, 默认550): ")
        {
            DefaultValue = 550,
            AllowNegative = false,
            AllowZero = false,
        };
        var tolRes = ed.GetDouble(tolOpts);
        // Any non-OK result, including a cancelled prompt, falls back to 550 and the command
        // continues instead of stopping.
        double tol = tolRes.Status == PromptStatus.OK ? tolRes.Value : 550.0;

        var gaps = DetectGaps(selRes.Value.GetObjectIds(), db, tol);
        if (gaps.Count == 0)
        {
            ed.WriteMessage("\n未发现断口（端点距 < 容差 且 共线）。可调大容差后重试。");
            return;
        }

        // Each Length is the straight distance between the two paired endpoints, so this total
        // equals the combined length of the lines that will be drawn.
        double totalGap = gaps.Sum(g => g.Length);
        using (var preview = new Form
        {
            Text = "断口补长确认",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false,
            ClientSize = new Size(440, 150),
        })
        {
            DialogStyle.Prepare(preview);
            var info = new Label
            {
                Text = $"检测到 {gaps.Count} 个断口，总缺口 {totalGap:F2}（图纸单位）。\n" +
                       $"将在缺口处生成补接线：图层 QTO_GapBridge（青色），XData 标记 Source=GapExtend。\n" +
                       $"原图元不改动，生成后整体框选构件赋值即可计入补长。",
                Location = new Point(16, 16), AutoSize = true, MaximumSize = new Size(408, 0),
            };
            var bgen = new Button { Text = "生成补线", DialogResult = DialogResult.OK, Location = new Point(180, 96), Width = 110, BackColor = Color.White };
            var bcan = new Button { Text = "取消",     DialogResult = DialogResult.Cancel, Location = new Point(300, 96), Width = 110, BackColor = Color.White };
            preview.Controls.AddRange(new Control[] { info, bgen, bcan });
            preview.AcceptButton = bgen;
            DialogStyle.ScaleToDpi(preview);

            // Closing or cancelling the dialog returns before anything is written, and the using
            // block disposes the form in either case.
            if (preview.ShowDialog() != DialogResult.OK) return;
        }

        int created = CreateBridges(db, gaps);
        ed.WriteMessage($"\n✅ 已生成 {created} 条补接线（缺口 {totalGap:F2}），图层 QTO_GapBridge。可整体框选构件赋值。");
    }

    // ============================================================================
    // 核心
    // ============================================================================
    internal sealed class GapBridge
    {
        public Point3d P1 { get; }
        public Point3d P2 { get; }
        public double Length { get; }
        /// <summary>
        /// DetectGaps passes the earlier-listed endpoint as P1, its partner as P2, and their
        /// distance as Length.
        /// </summary>
        public GapBridge(Point3d p1, Point3d p2, double length) { P1 = p1; P2 = p2; Length = length; }
    }

    /// <summary>为每个断口创建直线（自动建 "CADQTO-GapBridge" 图层 + XData）。</summary>
    internal static int CreateBridges(Database database, IEnumerable<GapBridge> gaps)
    {
        if (database is null || gaps is null) return 0;
        int created = 0;
        // All lines are appended inside one transaction, so an exception before Commit leaves none
        // of them in the drawing.
        using (var tr = database.TransactionManager.StartTransaction())
        {
            var layerId = AuxLayerHelper.EnsureAuxLayer(database, tr, "CADQTO-GapBridge", 4);
            // The application name is registered before any XData under it is written to the lines
            // below.
            XDataManager.EnsureRegApps(tr, "CADQTO_SOURCE");

            var mSpace = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite)!;
            foreach (var g in gaps)
            {
                var ln = new Line(g.P1, g.P2) { LayerId = layerId };
                mSpace.AppendEntity(ln);
                tr.AddNewlyCreatedDBObject(ln, true);
                XDataManager.WriteStringXData(ln, tr, "CADQTO_SOURCE", "GapExtend");
                created++;
            }

            tr.Commit();
        }
        return created;
    }

    /// <summary>
    /// 给一组 curve id 找断口对：子端点距 < tolerance 且 childs 共线。
    /// 双条平行/槽钢桥架的"两条线端点都吻合"也天然 OK（每条各自配对）。
    /// </summary>
    internal static List<GapBridge> DetectGaps(
        ObjectId[] ids, Database database, double tolerance)
    {
        var gaps = new List<GapBridge>();
        // A zero or negative tolerance returns an empty list, since no distance could be strictly
        // below it.
        if (ids is null || ids.Length == 0 || tolerance <= 0) return gaps;

        // 1. 收集子端点（带切线方向 + 所属对象索引）
        var childs = new List<(Point3d P, Vector3d Tangent, bool IsEnd, int CurveIdx)>();
        using (var tr = database.TransactionManager.StartTransaction())
        {
            for (int i = 0; i < ids.Length; i++)
            {
                var id = ids[i];
                if (id.IsNull || id.IsErased) continue;
                var curve = tr.GetObject(id, OpenMode.ForRead) as Curve;
                // Non-curve entities fail the cast and closed curves have no free ends, so both
                // are skipped.
                if (curve is null || curve.Closed) continue;
                try
                {
                    var sp = curve.StartPoint;
                    var ep = curve.EndPoint;
                    // A curve whose start and end coincide within 1e-9 has no usable ends and adds
                    // no entries.
                    if (sp.DistanceTo(ep) < 1e-9) continue;       // 自闭合点
                    // 起点处的切线指向曲线内部
                    childs.Add((sp, SafeTangent(curve, curve.StartParam), false, i));
                    // 终点处的切线指向曲线外部
                    childs.Add((ep, SafeTangent(curve, curve.EndParam),   true,  i));
                }
                catch { /* skip degenerate */ }
            }
            tr.Commit();    // read-only
        }

        // 2. 配对：每个 child 找最近的另一根 curve 的 child，条件：
        //    (a) 距离 < tolerance
        //    (b) 两 child 的切线夹角 < 15°（允许方向偏差）
        //    (c) 两 child 互相朝向对方（对方位于本端点沿曲线向外的一侧）
        bool[] used = new bool[childs.Count];
        // Pairing is greedy in list order. Endpoint i takes the nearest still-unused partner after
        // it, and both are then marked used, so each endpoint joins at most one gap.
        for (int i = 0; i < childs.Count; i++)
        {
            if (used[i]) continue;
            int best = -1;
            // Starting at the tolerance with a strict comparison means a distance exactly equal to
            // the tolerance never qualifies.
            double bestD = tolerance;
            for (int j = i + 1; j < childs.Count; j++)
            {
                if (used[j]) continue;
                // The two ends of the same curve are never paired with each other, so a short
                // segment cannot bridge itself.
                if (childs[i].CurveIdx == childs[j].CurveIdx) continue;
                double d = childs[i].P.DistanceTo(childs[j].P);
                // Distances at or below 1e-6 count as already touching, so coincident endpoints
                // produce no bridge.
                if (d >= bestD || d <= 1e-6) continue;
                // (b) 共线夹角
                double ang = AngleBetween(childs[i].Tangent, childs[j].Tangent);
                // For example, tangents whose dot product is -0.99 give about 171.9°, which
                // AngleBetween folds to 8.1°, so the pair passes.
                if (ang >= 15) continue;
                var gapDir = (childs[j].P - childs[i].P).GetNormal();
                if (AngleBetween(childs[i].Tangent, gapDir) >= 15 || AngleBetween(childs[j].Tangent, gapDir) >= 15) continue;
                // (c) 端点方向必须相对
                if (!FacesEachOther(childs[i], childs[j])) continue;
                best = j; bestD = d;
            }
            if (best >= 0)
            {
                used[i] = used[best] = true;
                gaps.Add(new GapBridge(childs[i].P, childs[best].P, bestD));
            }
        }
        // 3. 去掉已有补接线（重复运行时不再把补接线当新管段）
        return RemoveAlreadyBridged(database, gaps);
    }

    private static List<GapBridge> RemoveAlreadyBridged(Database database, List<GapBridge> gaps)
    {
        // Only gaps whose ends exactly match an existing curve are removed. A second run therefore
        // does not redraw bridges it created before.
        if (gaps.Count == 0 || database is null) return gaps;
        // 收集当前空间所有开放曲线的端点对（用于判重）
        var existingEndpoints = new List<(Point3d P1, Point3d P2)>();
        // Any failure while scanning returns the gaps unfiltered.
        try
        {
            using var tr = database.TransactionManager.StartTransaction();
            var mSpace = (BlockTableRecord)tr.GetObject(database.CurrentSpaceId, OpenMode.ForRead);
            const int maxScan = 20000;
            foreach (ObjectId id in mSpace)
            {
                // The 20000 cap counts collected endpoint pairs rather than scanned entities, so
                // curves after the cap are not checked.
                if (existingEndpoints.Count >= maxScan) break;
                var curve = tr.GetObject(id, OpenMode.ForRead) as Curve;
                if (curve is null || curve.Closed) continue;
                try
                {
                    var sp = curve.StartPoint;
                    var ep = curve.EndPoint;
                    if (sp.DistanceTo(ep) > 1e-6)
                        existingEndpoints.Add((sp, ep));
                }
                catch { /* skip */ }
            }
            tr.Commit();
        }
        catch { return gaps; }

        if (existingEndpoints.Count == 0) return gaps;

        var filtered = new List<GapBridge>();
        foreach (var g in gaps)
        {
            bool dup = false;
            foreach (var (ep1, ep2) in existingEndpoints)
            {
                // An existing curve is a duplicate when its endpoints match the gap's ends within
                // 1e-6, in either order.
                if ((ep1.DistanceTo(g.P1) < 1e-6 && ep2.DistanceTo(g.P2) < 1e-6) ||
                    (ep1.DistanceTo(g.P2) < 1e-6 && ep2.DistanceTo(g.P1) < 1e-6))
                {
                    dup = true; break;
                }
            }
            if (!dup) filtered.Add(g);
        }
        return filtered;
    }

    /// <summary>两子端点是否"相对"：各自的对方都位于本端点沿曲线向外的一侧。</summary>
    private static bool FacesEachOther(
        (Point3d P, Vector3d Tangent, bool IsEnd, int CurveIdx) a,
        (Point3d P, Vector3d Tangent, bool IsEnd, int CurveIdx) b)
    {
        // Example: an end point at (0,0) with tangent (1,0) and a start point at (100,0) with
        // tangent (1,0) give dotA = 100 and dotB = -100, so both tests pass.
        double dotA = a.Tangent.DotProduct(b.P - a.P);
        double dotB = b.Tangent.DotProduct(a.P - b.P);
        bool aIsEnd = a.IsEnd;
        bool bIsEnd = b.IsEnd;
        // The stored flag is false for a start point and true for an end point. A start point
        // therefore needs the other point to lie against its tangent, and an end point needs it to
        // lie along its tangent.
        bool ok1 = aIsEnd ? dotA > 0 : dotA < 0;
        bool ok2 = bIsEnd ? dotB > 0 : dotB < 0;
        return ok1 && ok2;
    }

    private static Vector3d SafeTangent(Curve curve, double parameter)
    {
        try
        {
            var d = curve.GetFirstDerivative(parameter);
            // A near-zero derivative or a thrown exception yields the X axis, and the angle and
            // facing tests still run against it.
            return d.Length > 1e-12 ? d.GetNormal() : Vector3d.XAxis;
        }
        catch { return Vector3d.XAxis; }
    }

    /// <summary>两向量夹角（度，0~90，方向相反时取补角）。</summary>
    private static double AngleBetween(Vector3d a, Vector3d b)
    {
        // The dot product is clamped to [-1, 1] so that rounding on unit vectors cannot make Acos
        // return NaN.
        double degrees = Math.Acos(Math.Min(1, Math.Max(-1, a.DotProduct(b)))) * 180.0 / Math.PI;
        if (degrees > 90) degrees = 180 - degrees;    // dot<0 表示方向相反，绝对角度
        return degrees;
    }
}
