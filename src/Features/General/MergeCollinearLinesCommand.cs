/*
 * Joins fragmented straight lines in the active drawing. Selected Lines, and Polylines with no arc
 * segment, are turned into LineSeg records. MergeCollinear groups records that are nearly parallel
 * and lie on the same carrier line, then sweeps each group for runs that overlap or nearly touch.
 * Run writes each run of two or more as one new Line. Each collected polyline is replaced by Lines
 * for its segments, while a source Line is erased only when it took part in a merge. Reading uses
 * one transaction and all writing a second one, which is aborted as a whole if any source cannot
 * be erased.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using CadQuantityTakeoffToolbox.Features.Sdk;
using DocumentNamespace = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.Features.General;

/// <summary>
/// 共线拼接：合并平行且延长线重合/相邻的直线段为长线。
/// </summary>
/// <remarks>
/// 本命令对选中对象按方向分组（平行且反向视为同一方向），将相邻/重叠的直线
/// 合并为最外侧的长线。仅靠共线性 + 距离判断，适用于批量清理碎片线。
///
/// 可选择的对象类型：
///   • 直线（Line）
///   • 多段线（Polyline）— 仅含直线段的多段线会被分解后参与拼接
/// </remarks>
internal static class MergeCollinearLinesCommand
{
    [CadCommand("ZXPJ")]
    public static void Run()
    {
        Document? document = DocumentNamespace.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        Editor editor = document.Editor;
        Database database = document.Database;

        PromptSelectionOptions selectionOptions = new PromptSelectionOptions
            { MessageForAdding = "\n选择表格框线（直线/多段线）" };
        PromptSelectionResult selectionResult = editor.GetSelection(selectionOptions);
        if (selectionResult.Status != PromptStatus.OK) return;

        PromptDoubleOptions toleranceOptions = new PromptDoubleOptions(
            "\n拼接容差(图纸单位, 默认0.01): ")
            { DefaultValue = 0.01, AllowNegative = false, AllowZero = false };
        PromptDoubleResult toleranceResult = editor.GetDouble(toleranceOptions);
        // Any result other than OK falls back to 0.01 and the command still goes on, so the
        // tolerance is always positive.
        double tolerance = toleranceResult.Status == PromptStatus.OK
            ? toleranceResult.Value
            : 0.01;

        List<LineSeg> segs = new List<LineSeg>();
        List<ObjectId> polylines = new List<ObjectId>();
        int skippedArcPolylines = 0;

        using (Transaction transaction = database.TransactionManager.StartTransaction())
        {
            foreach (SelectedObject selected in selectionResult.Value)
            {
                DBObject? raw = transaction.GetObject(selected.ObjectId, OpenMode.ForRead);

                if (raw is Line line)
                {
                    // Zero-length Lines are dropped here, so they never reach LineSeg.From's
                    // X-axis fallback.
                    if (line.StartPoint.DistanceTo(line.EndPoint) <= 1e-9) continue;
                    segs.Add(LineSeg.From(line.StartPoint, line.EndPoint, line.ObjectId,
                        false, line.LayerId, line.Linetype, line.ColorIndex));
                    continue;
                }

                if (raw is Polyline polyline)
                {
                    // A polyline with any arc is left untouched and not erased, because its arcs
                    // could not be rebuilt as Lines.
                    if (HasArcSegment(polyline))
                    {
                        skippedArcPolylines++;
                        continue;
                    }
                    polylines.Add(polyline.ObjectId);
                    // An open polyline with n vertices has n-1 segments, and a closed one adds the
                    // segment from the last vertex back to the first. For example, 4 closed
                    // vertices give 4 segments.
                    int segmentCount = polyline.Closed ? polyline.NumberOfVertices : polyline.NumberOfVertices - 1;
                    for (int index = 0; index < segmentCount; index++)
                    {
                        // Segments that are neither line nor arc are not turned into records, but
                        // the polyline is still in the erase list.
                        if (polyline.GetSegmentType(index) != SegmentType.Line) continue;
                        LineSegment3d part = polyline.GetLineSegmentAt(index);
                        segs.Add(LineSeg.From(part.StartPoint, part.EndPoint,
                            polyline.ObjectId, true, polyline.LayerId,
                            polyline.Linetype, polyline.ColorIndex));
                    }
                }
            }
            transaction.Commit();
        }

        // A single polyline is enough to go on, since it is still exploded into Lines even when
        // nothing merges.
        if (segs.Count < 2 && polylines.Count == 0)
        {
            editor.WriteMessage("\n选择中不足两条直线段（多段线须为纯直线段）。");
            return;
        }

        List<MergeResult> merges = MergeCollinear(segs, tolerance);
        // LineSeg overrides no equality, so this set matches the exact record instances returned
        // in the merges.
        HashSet<LineSeg> mergedSegs = new HashSet<LineSeg>(merges
            .SelectMany(result => result.MergedSegs));

        int createdCount = 0;
        int erasedCount = 0;
        int failedEraseCount = 0;

        using (Transaction cadTransaction = database.TransactionManager.StartTransaction())
        {
            BlockTableRecord modelSpace = (BlockTableRecord)cadTransaction.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);

            // Every collected polyline is erased, because all its segments are re-created below,
            // either inside a merged line or one by one. Source Lines are erased only when merged,
            // and unmerged Lines stay as they were.
            HashSet<ObjectId> toErase = new HashSet<ObjectId>(polylines);
            toErase.UnionWith(merges
                .SelectMany(result => result.MergedSegs)
                .Where(s => !s.FromPolyline)
                .Select(s => s.SourceId));

            // Each new line takes the layer, linetype and colour of the first segment of its run.
            foreach (MergeResult merge in merges)
            {
                Line newLine = new Line(merge.Start, merge.End);
                newLine.LayerId = merge.LayerId;
                newLine.Linetype = merge.Linetype;
                newLine.ColorIndex = merge.ColorIndex;
                modelSpace.AppendEntity(newLine);
                cadTransaction.AddNewlyCreatedDBObject(newLine, true);
                createdCount++;
            }

            // Polyline segments that joined no merge still need their own Line, or they would
            // vanish with the erased polyline.
            foreach (LineSeg seg in segs.Where(s =>
                         s.FromPolyline && !mergedSegs.Contains(s)))
            {
                Line newLine = new Line(seg.A, seg.B);
                newLine.LayerId = seg.LayerId;
                newLine.Linetype = seg.Linetype;
                newLine.ColorIndex = seg.ColorIndex;
                modelSpace.AppendEntity(newLine);
                cadTransaction.AddNewlyCreatedDBObject(newLine, true);
                createdCount++;
            }

            // Any exception, for example on a locked layer, only counts as a failure so that all
            // sources are tried before deciding.
            foreach (ObjectId id in toErase)
            {
                try
                {
                    DBObject? raw = cadTransaction.GetObject(id, OpenMode.ForWrite);
                    if (raw is not Entity entity || entity.IsErased) continue;
                    entity.Erase();
                    erasedCount++;
                }
                catch
                {
                    failedEraseCount++;
                }
            }
            if (failedEraseCount > 0)
            {
                // Aborting also discards the lines appended above, so a partial failure leaves the
                // drawing unchanged.
                cadTransaction.Abort();
                editor.WriteMessage(
                    $"\n⚠️ 有 {failedEraseCount} 个源对象无法删除（可能位于锁定图层），已取消共线拼接。");
                return;
            }
            cadTransaction.Commit();
        }

        editor.WriteMessage(
            $"\n✅ 共线拼接: 合并 {merges.Count} 组（{merges.Sum(result => result.MergedSegs.Count)} 段 → {merges.Count} 根长线），" +
            $"生成 {createdCount} 根直线，删除 {erasedCount} 根源对象。" +
            (skippedArcPolylines > 0
                ? $"\n⚠️ 跳过含弧段的多段线 {skippedArcPolylines} 条（无法转为直线）。"
                : ""));
    }

    /// <summary>
    /// 按共线性分组并合并重叠的线段（纯函数）。
    /// </summary>
    internal static List<MergeResult> MergeCollinear(List<LineSeg> segs, double tolerance)
    {
        List<MergeResult> results = new List<MergeResult>();
        // With fewer than two segments nothing can merge, so an empty list comes back.
        if (segs is null || segs.Count < 2 || tolerance < 0) return results;

        List<CollinearGroup> groups = new List<CollinearGroup>();
        foreach (LineSeg seg in segs)
        {
            CollinearGroup? target = null;
            foreach (CollinearGroup group in groups)
            {
                // Grouping is first-fit. A segment joins the first group whose direction is within
                // 0.5 degrees and whose carrier line, through Origin along Dir, lies within
                // tolerance of both of its endpoints.
                if (AngleBetween(group.Dir, seg.Dir) >= 0.5) continue;
                if (PerpDist(seg.A, group.Origin, group.Dir) > tolerance) continue;
                if (PerpDist(seg.B, group.Origin, group.Dir) > tolerance) continue;
                target = group;
                break;
            }
            if (target is null)
            {
                // The first segment of a group fixes Origin and Dir for good, so later members are
                // measured against that line and not against an average.
                target = new CollinearGroup { Dir = seg.Dir, Origin = seg.A };
                groups.Add(target);
            }
            target.Segs.Add(seg);
        }

        foreach (CollinearGroup group in groups)
        {
            // Each endpoint is projected onto the group's line as a signed distance from Origin.
            // The items are sorted by their lower value, so a single forward sweep can join
            // intervals.
            List<(LineSeg Seg, double Min, double Max)> items = group.Segs
                .Select(s => (s, (s.A - group.Origin).DotProduct(group.Dir),
                    (s.B - group.Origin).DotProduct(group.Dir)))
                .OrderBy(x => Math.Min(x.Item2, x.Item3))
                .ToList();

            double curStart = Math.Min(items[0].Item2, items[0].Item3);
            double curEnd = Math.Max(items[0].Item2, items[0].Item3);
            List<LineSeg> curSegs = new List<LineSeg> { items[0].Item1 };

            for (int index = 1; index < items.Count; index++)
            {
                double start = Math.Min(items[index].Item2, items[index].Item3);
                double end = Math.Max(items[index].Item2, items[index].Item3);
                // A gap up to tolerance still joins. With tolerance 0.01, intervals [0,5],
                // [5.005,10] and [12,15] give the run 0..10, then 12..15 on its own.
                if (start <= curEnd + tolerance)
                {
                    curEnd = Math.Max(curEnd, end);
                    curSegs.Add(items[index].Item1);
                    continue;
                }
                // The current run is passed on, and EmitMerge keeps it only if it holds two or
                // more segments. The interval that broke the run then starts a new one.
                EmitMerge(results, group, curStart, curEnd, curSegs);
                curStart = start;
                curEnd = end;
                curSegs = new List<LineSeg> { items[index].Item1 };
            }
            // The last open run of the group is flushed here.
            EmitMerge(results, group, curStart, curEnd, curSegs);
        }
        return results;
    }

    /// <summary>
    /// Gives the distance from point to the infinite line through origin. Direction must be unit
    /// length, otherwise the projection is scaled wrongly.
    /// </summary>
    internal static double PerpDist(Point3d point, Point3d origin, Vector3d direction)
    {
        Vector3d relative = point - origin;
        Vector3d projection = relative.DotProduct(direction) * direction;
        return (relative - projection).Length;
    }

    /// <summary>
    /// The result is in degrees and folded into 0..90, so opposite directions count as parallel.
    /// The dot product is clamped so that rounding just past ±1 cannot make Acos return NaN. Both
    /// vectors are taken as unit length.
    /// </summary>
    private static double AngleBetween(Vector3d a, Vector3d b)
    {
        double angle = Math.Acos(Math.Min(1.0, Math.Max(-1.0, a.DotProduct(b)))) * 180.0 / Math.PI;
        return angle > 90 ? 180 - angle : angle;
    }

    private static bool HasArcSegment(Polyline pl)
    {
        // HasArcSegment counts segments the same way as the collection loop in Run, including the
        // closing segment of a closed polyline.
        int segmentCount = pl.Closed ? pl.NumberOfVertices : pl.NumberOfVertices - 1;
        for (int index = 0; index < segmentCount; index++)
            if (pl.GetSegmentType(index) == SegmentType.Arc) return true;
        return false;
    }

    /// <summary>
    /// LineSeg holds one straight piece with its source object and style. FromPolyline decides
    /// whether the source is erased only when merged or always replaced.
    /// </summary>
    internal sealed class LineSeg
    {
        public Point3d A;
        public Point3d B;
        public Vector3d Dir;
        public ObjectId SourceId;
        public bool FromPolyline;
        public ObjectId LayerId;
        public string? Linetype;
        public int ColorIndex;

        public static LineSeg From(Point3d a, Point3d b, ObjectId source, bool fromPl,
            ObjectId layer, string? ltype, int color)
        {
            Vector3d raw = b - a;
            // The direction is flipped to point toward +X, or toward +Y when nearly vertical, so
            // the same line drawn either way gets one direction. Near-vertical lines can still end
            // up opposite, which AngleBetween folds back.
            if (raw.X < 0 || (Math.Abs(raw.X) < 1e-9 && raw.Y < 0)) raw = -raw;
            // A vector of length 1e-9 or less falls back to the X axis so that Dir is always a
            // unit vector.
            Vector3d dir = raw.Length > 1e-9 ? raw.GetNormal() : Vector3d.XAxis;
            return new LineSeg
            {
                A = a, B = b, Dir = dir, SourceId = source,
                FromPolyline = fromPl, LayerId = layer, Linetype = ltype, ColorIndex = color
            };
        }
    }

    /// <summary>
    /// MergeResult describes one new line: its endpoints on the group's carrier line, the records
    /// it replaces, and the style copied from the first of them.
    /// </summary>
    internal sealed class MergeResult
    {
        public Point3d Start;
        public Point3d End;
        public List<LineSeg> MergedSegs = new List<LineSeg>();
        public ObjectId LayerId;
        public string? Linetype;
        public int ColorIndex;
    }

    /// <summary>
    /// CollinearGroup holds segments that share one carrier line: Origin is the first member's A
    /// point and Dir is its direction.
    /// </summary>
    private sealed class CollinearGroup
    {
        public List<LineSeg> Segs = new List<LineSeg>();
        public Vector3d Dir;
        public Point3d Origin;
    }

    private static void EmitMerge(List<MergeResult> results, CollinearGroup group,
        double start, double end, IReadOnlyList<LineSeg> segs)
    {
        // A run of one segment is left as it is, so single pieces never produce a new line.
        if (segs.Count < 2) return;
        // After sorting, segs[0] is the segment with the lowest projected start, and its style is
        // the one carried over.
        LineSeg first = segs[0];
        results.Add(new MergeResult
        {
            Start = group.Origin + group.Dir * start,
            End = group.Origin + group.Dir * end,
            MergedSegs = new List<LineSeg>(segs),
            LayerId = first.LayerId,
            Linetype = first.Linetype,
            ColorIndex = first.ColorIndex
        });
    }
}
