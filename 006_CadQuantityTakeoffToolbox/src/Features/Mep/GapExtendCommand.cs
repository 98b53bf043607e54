/*
 * Finds short gaps between the ends of selected open curves that run roughly in line, and closes
 * each gap with a new Line in model space. Run takes a selection and a tolerance, calls
 * DetectGaps, and shows the gap count and total length in a modal form. Only after OK does it call
 * CreateBridges. DetectGaps collects every endpoint with its tangent in one read transaction and
 * pairs endpoints greedily with their nearest qualifying partner. RemoveAlreadyBridged then drops
 * any gap whose two points are already the ends of an existing open curve, and the selected
 * entities are only ever read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Features.Sdk;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.Features.Mep
{
    /// <summary>
    /// 断口补长：沿用户选中的管线图元检测断口（一条线的端点与另一条线的端点靠近、
    /// 容差内、且近似共线同向），在断口处自动生成补接线。
    /// 补线画在图层 CADQTO-GapBridge，XData 标记 CADQTO_SOURCE=GapExtend，
    /// 不修改原图元——原图元各自仍为独立图元（可能按图层分管线类型），
    /// 用户生成补线后整体框选该管线全部图元赋值构件即可（保持原类型+补长计入）。
    /// </summary>
    internal static class GapExtendCommand
    {
        public static void Run()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            // With no active document there is no editor to prompt, so the command does nothing.
            if (doc == null) return;
            var editor = doc.Editor;
            var db = doc.Database;

            var selOpts = new PromptSelectionOptions { MessageForAdding = "\n选择管线图元（建议按图层框选）" };
            var sel = editor.GetSelection(selOpts);
            // Any status other than OK ends the command before anything is written.
            if (sel.Status != PromptStatus.OK) return;

            var tolOpts = new PromptDoubleOptions("\n断口容差(图纸单位, 默认550): ") { DefaultValue = 550 };
            tolOpts.AllowNegative = false;
            tolOpts.AllowZero = false;
            var tolResult = editor.GetDouble(tolOpts);
            // Any non-OK result, including a cancelled prompt, falls back to 550 instead of
            // aborting. The tolerance is therefore always positive and acts as an exclusive upper
            // bound on endpoint distance.
            double tolerance = tolResult.Status == PromptStatus.OK ? tolResult.Value : 550d;

            var gaps = DetectGaps(sel.Value.GetObjectIds(), db, tolerance);
            if (gaps.Count == 0)
            {
                editor.WriteMessage("\n未发现断口（端点距 < 容差 且 共线）。可调大容差后重试。");
                return;
            }

            // Straight gap distances are summed: gaps of 120 and 300.5 show as 420.50.
            double totalGap = gaps.Sum(g => g.Length);
            using var confirm = new Form
            {
                Text = "断口补长确认",
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ClientSize = new System.Drawing.Size(440, 150),
            };
            DialogStyle.Prepare(confirm);
            var info = new Label
            {
                Text = string.Format(
                    CultureInfo.CurrentCulture,
                    "检测到 {0} 个断口，总缺口 {1:F2}（图纸单位）。\n" +
                    "将在缺口处生成补接线：图层 QTO_GapBridge（青色），XData 标记 Source=GapExtend。\n" +
                    "原图元不改动，生成后整体框选构件赋值即可计入补长。",
                    gaps.Count, totalGap),
                Location = new System.Drawing.Point(16, 16),
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(408, 0),
            };
            var ok = new Button { Text = "生成补线", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(180, 96), Width = 110, BackColor = System.Drawing.Color.White };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(300, 96), Width = 110, BackColor = System.Drawing.Color.White };
            confirm.Controls.AddRange(new Control[] { info, ok, cancel });
            confirm.AcceptButton = ok;
            DialogStyle.ScaleToDpi(confirm);
            // Closing the form any way other than OK leaves the drawing untouched.
            if (confirm.ShowDialog() != DialogResult.OK) return;

            // The count equals gaps.Count here, since CreateBridges only returns early on null
            // arguments.
            int made = CreateBridges(db, gaps);
            editor.WriteMessage(string.Format(CultureInfo.CurrentCulture,
                "\n✅ 已生成 {0} 条补接线（缺口 {1:F2}），图层 QTO_GapBridge。可整体框选构件赋值。",
                made, totalGap));
        }

        /// <summary>一处断口：两侧端点与缺口长度。</summary>
        internal sealed class GapBridge
        {
            public Point3d P1 { get; }
            public Point3d P2 { get; }
            /// <summary>
            /// Length is the P1 to P2 distance as measured by DetectGaps; the constructor does not
            /// check it.
            /// </summary>
            public double Length { get; }
            public GapBridge(Point3d p1, Point3d p2, double length) { P1 = p1; P2 = p2; Length = length; }
        }

        /// <summary>
        /// 在模型空间写补接线：
        /// · 确保图层 CADQTO-GapBridge（青色 ACI 4）存在；
        /// · 每条补线 XData 登记 CADQTO_SOURCE = "GapExtend"；
        /// · 不动原图元。
        /// </summary>
        internal static int CreateBridges(Database database, IEnumerable<GapBridge> gaps)
        {
            if (database == null || gaps == null) return 0;
            int made = 0;
            using (var tr = database.TransactionManager.StartTransaction())
            {
                // The layer is ensured inside the same transaction, so layerId is usable by the
                // lines appended below.
                var layerId = Features.Sdk.AuxLayerHelper.EnsureAuxLayer(
                    database, tr, "CADQTO-GapBridge", 4 /* 青色 = ACI 4 */);

                // 登记 XData 应用名（CADQTO_SOURCE），让补线能被识别为「由算量工具生成」。
                XDataManager.EnsureRegApps(tr, new[] { "CADQTO_SOURCE" });

                // Bridges always go to model space, while RemoveAlreadyBridged reads the current
                // space.
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);
                foreach (var g in gaps)
                {
                    var bridge = new Line(g.P1, g.P2)
                    {
                        LayerId = layerId,
                    };
                    ms.AppendEntity(bridge);
                    // Each line is appended and registered with the transaction before its XData
                    // is written; the regapp was registered earlier in this same transaction.
                    tr.AddNewlyCreatedDBObject(bridge, true);
                    // 写 CADQTO_SOURCE = GapExtend 标记，区分 Annotation/BimComponent 等来源。
                    XDataManager.WriteStringXData(bridge, tr, "CADQTO_SOURCE", "GapExtend");
                    made++;
                }
                // Without this commit nothing persists. An exception in the loop disposes the
                // transaction uncommitted and discards every bridge from this run.
                tr.Commit();
            }
            return made;
        }

        /// <summary>
        /// 在选中管线集合中各端点两两检测断口（不同图元、端点距离在容差内且不重合、
        /// 切线夹角小于 15°、两端相互朝向），每个端点取最近的一个配对。
        /// 两端已被现有直线精确连接的断口被过滤，不重复补。
        /// </summary>
        internal static List<GapBridge> DetectGaps(ObjectId[] ids, Database database, double tolerance)
        {
            var gaps = new List<GapBridge>();
            // A null or empty selection, or a non-positive tolerance, yields no gaps without
            // opening a transaction.
            if (ids == null || ids.Length == 0 || tolerance <= 0) return gaps;

            // Each kept curve adds two entries. Index is the curve's position among kept curves,
            // and it stops a curve pairing with itself.
            var ends = new List<(Point3d Point, Vector3d Tangent, bool IsEnd, int Index)>();
            using (var tr = database.TransactionManager.StartTransaction())
            {
                int idx = 0;
                foreach (var id in ids)
                {
                    if (id.IsNull || id.IsErased) continue;
                    // Non-curves and closed curves have no free ends, so they contribute nothing.
                    if (tr.GetObject(id, OpenMode.ForRead) is not Curve curve || curve.Closed) continue;
                    try
                    {
                        var start = curve.StartPoint;
                        var end = curve.EndPoint;
                        // Open curves whose start and end coincide are skipped before idx
                        // advances.
                        if (start.DistanceTo(end) < 1e-9) continue;

                        // The first derivative follows increasing parameter, so the start tangent
                        // points into the curve and the end tangent points out of it.
                        var startTan = SafeTangent(curve, curve.StartParam); // 离开起点的方向
                        var endTan = SafeTangent(curve, curve.EndParam);     // 进入终点的方向
                        ends.Add((start, startTan, false, idx));
                        ends.Add((end, endTan, true, idx));
                    }
                    catch { /* 跳过异常图元 */ }
                    idx++;
                }
                tr.Commit();
            }

            // Marks endpoints already used, so each endpoint joins at most one gap.
            var paired = new bool[ends.Count];
            for (int i = 0; i < ends.Count; i++)
            {
                if (paired[i]) continue;
                int best = -1;
                // Starting at the tolerance means only distances below it are accepted, and the
                // bound shrinks to the nearest match found so far.
                double bestGap = tolerance; // 只收敛容差内的最近配对
                // Each pair is tried once. Earlier endpoints choose first, so the pairing depends
                // on selection order.
                for (int j = i + 1; j < ends.Count; j++)
                {
                    if (paired[j] || ends[i].Index == ends[j].Index) continue;
                    double d = ends[i].Point.DistanceTo(ends[j].Point);
                    // 端点重合视为已相连，不算断口。
                    if (d >= bestGap || d <= 1e-6) continue;
                    // AngleBetween folds to 0-90°, so parallel and opposite tangents both pass.
                    if (AngleBetween(ends[i].Tangent, ends[j].Tangent) >= 15.0) continue;
                    var gapDir = (ends[j].Point - ends[i].Point).GetNormal();
                    // Both tangents must lie along the gap line, which rejects side-by-side lines
                    // offset sideways. For example, ends at (0,0) and (100,0) on horizontal lines
                    // give a gapDir of (1,0) and angles of 0.
                    if (AngleBetween(ends[i].Tangent, gapDir) >= 15.0 || AngleBetween(ends[j].Tangent, gapDir) >= 15.0) continue;
                    if (!FacesEachOther(ends[i], ends[j])) continue;
                    best = j;
                    bestGap = d;
                }
                if (best >= 0)
                {
                    paired[i] = paired[best] = true;
                    // P1 is always the earlier endpoint i, and the recorded length is the winning
                    // distance.
                    gaps.Add(new GapBridge(ends[i].Point, ends[best].Point, bestGap));
                }
            }
            return RemoveAlreadyBridged(database, gaps);
        }

        /// <summary>
        /// 移除当前空间中已有开放曲线两端恰好连接的断口（避免重复补接）。
        /// 最多读取 20000 条曲线；读取失败时原样返回。
        /// </summary>
        static List<GapBridge> RemoveAlreadyBridged(Database database, List<GapBridge> gaps)
        {
            if (gaps.Count == 0 || database == null) return gaps;
            var allLines = new List<(Point3d S, Point3d E)>();
            try
            {
                using (var tr = database.TransactionManager.StartTransaction())
                {
                    // The current space is read, which is model space only when model space is
                    // active.
                    var ms = (BlockTableRecord)tr.GetObject(database.CurrentSpaceId, OpenMode.ForRead);
                    foreach (var id in ms)
                    {
                        // Reading stops after 20000 curves, so later curves cannot mark a gap as
                        // bridged.
                        if (allLines.Count >= 20000) break;
                        if (tr.GetObject(id, OpenMode.ForRead) is not Curve c || c.Closed) continue;
                        try
                        {
                            var s = c.StartPoint; var e = c.EndPoint;
                            if (s.DistanceTo(e) > 1e-6) allLines.Add((s, e));
                        }
                        catch { }
                    }
                    tr.Commit();
                }
            }
            catch { return gaps; }
            if (allLines.Count == 0) return gaps;

            var keep = new List<GapBridge>();
            foreach (var g in gaps)
            {
                bool dup = false;
                foreach (var (S, E) in allLines)
                {
                    // Both ends must match within 1e-6 in either orientation. A longer curve that
                    // merely spans the gap does not count.
                    if ((S.DistanceTo(g.P1) < 1e-6 && E.DistanceTo(g.P2) < 1e-6) ||
                        (S.DistanceTo(g.P2) < 1e-6 && E.DistanceTo(g.P1) < 1e-6))
                    {
                        dup = true; break;
                    }
                }
                if (!dup) keep.Add(g);
            }
            return keep;
        }

        /// <summary>
        /// 两端点须相互朝向：终点端的切线要指向对方，起点端的切线要背离对方。
        /// 用于过滤并排平行管线之间的误配对。
        /// </summary>
        static bool FacesEachOther(
            (Point3d Point, Vector3d Tangent, bool IsEnd, int Index) a,
            (Point3d Point, Vector3d Tangent, bool IsEnd, int Index) b)
        {
            // Worked example: A ends at (100,0) with tangent (1,0), and B starts at (150,0) with
            // tangent (1,0). aK = 50 > 0 suits A's end, and bK = -50 < 0 suits B's start, so the
            // result is true.
            double aK = a.Tangent.DotProduct(b.Point - a.Point);
            double bK = b.Tangent.DotProduct(a.Point - b.Point);
            // An end's tangent leaves the curve, so it must point toward the partner. A start's
            // tangent enters the curve, so it must point away from the partner.
            bool aOk = a.IsEnd ? aK > 0 : aK < 0;
            bool bOk = b.IsEnd ? bK > 0 : bK < 0;
            return aOk && bOk;
        }

        /// <summary>曲线在指定参数处的单位切线；参数越界或曲线退化时返回 +X（交由调用方处理）。</summary>
        private static Vector3d SafeTangent(Curve curve, double parameter)
        {
            try
            {
                var d = curve.GetFirstDerivative(parameter);
                var norm = d.Length;
                // A zero-length derivative falls back to +X, the same value returned when the call
                // throws.
                return norm <= 1e-12 ? Vector3d.XAxis : d.GetNormal();
            }
            catch { return Vector3d.XAxis; }
        }

        private static double AngleBetween(Vector3d a, Vector3d b)
        {
            // The cosine is clamped because rounding on unit vectors can push the dot product
            // slightly outside [-1, 1], which would make Acos return NaN.
            double cos = Math.Min(1, Math.Max(-1, a.DotProduct(b)));
            double deg = Math.Acos(cos) * 180 / Math.PI;
            // Folding makes 170° count as 10°, so opposite-running tangents pass the 15° test.
            return deg > 90 ? 180 - deg : deg; // 不区分方向正负，取 0-90
        }
    }
}
