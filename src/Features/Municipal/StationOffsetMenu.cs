/*
 * Computes station, offset and design elevation against a stored alignment in two modes chosen by
 * keyword. Realtime mode tracks the cursor through a point monitor and, on a click, inverts the
 * picked point. Forward mode turns a typed station and offset into plan coordinates. Both paths
 * end in DrawAnnotation, which adds a marker, an optional leader and a text label on one dedicated
 * layer in the current space. The vertical alignment is optional throughout: when it cannot be
 * built, the calculations proceed with a null vertical.
 */
using System;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Features.Linear;
using CadQuantityTakeoffToolbox.Features.Sdk;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

/// <summary>
/// ZHPC —— 桩号偏距计算。两种模式：
/// · 实时解算：拾点 → 里程 + 偏距 + 设计高程，可继续在图上标注
/// · 坐标正算：输入里程 + 偏距 → 平面坐标 + 设计高程
/// </summary>
internal static class StationOffsetMenu
{
    /// <summary>
    /// Every annotation entity goes on this layer, which DrawAnnotation ensures through
    /// AlignmentBuilder.EnsureLayer before drawing.
    /// </summary>
    private const string LabelLayer = "CADQTO-线路-里程标注";

    [CadCommand("ZHPC")]
    public static void Run()
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document == null) return;
        var editor = document.Editor;

        var record = AlignmentStore.PromptRecord(document, editor);
        if (record == null) return;
        var horizontal = record.BuildHorizontal(out var error);
        if (horizontal == null) { editor.WriteMessage("\n平曲线参数不成立：" + error + "\n"); return; }
        var vertical = record.BuildVertical(out var verticalError);
        // 竖曲线有问题就按平曲线解算、不带高程，不因为这个拒绝算桩号

        var mode = PromptKeyword(editor, "\n模式", "实时解算(R) 坐标正算(F)", defaultKeyword: "R");
        if (mode == null) return;
        // Any keyword other than F, including the R default, runs realtime mode.
        if (string.Equals(mode, "F", StringComparison.OrdinalIgnoreCase)) RunForward(document, editor, horizontal, vertical);
        else RunRealtime(document, editor, horizontal, vertical);
    }

    private static void RunRealtime(Document document, Editor editor, HorizontalAlignment horizontal, VerticalAlignment? vertical)
    {
        // NaN means nothing has been printed yet, so the first monitor event always writes. The
        // lambda captures these locals and updates them across events.
        double lastStation = double.NaN, lastOffset = double.NaN;
        PointMonitorEventHandler monitor = (_, args) =>
        {
            var point = args.Context.ComputedPoint;
            var result = StationOffset.Inverse(horizontal, vertical, new Pt2(point.X, point.Y), out double _);
            // 变化很小就不刷，避免控制台日志里塞一堆一样的数
            if (!double.IsNaN(lastStation) && Math.Abs(result.Station - lastStation) < 0.5 && Math.Abs(result.Offset - lastOffset) < 0.5) return;
            lastStation = result.Station; lastOffset = result.Offset;
            editor.WriteMessage($"\r{StationOffset.Format(result)}");
        };
        // The handler is attached only for the duration of GetPoint and removed in finally, so a
        // cancel or an exception cannot leave it firing on later prompts.
        editor.PointMonitor += monitor;
        try
        {
            var picked = editor.GetPoint("\n移动鼠标查看里程偏距，点击则在图上标注，Esc 退出");
            if (picked.Status != PromptStatus.OK) return;
            // The clicked point is inverted again rather than reusing the monitor's last result,
            // which can lag by up to 0.5 because of the skip threshold.
            var result = StationOffset.Inverse(horizontal, vertical, new Pt2(picked.Value.X, picked.Value.Y), out var distance);
            DrawAnnotation(document, result, picked.Value, distance);
            editor.WriteMessage($"\n{StationOffset.Format(result)}　垂距 {distance:0.###} m\n");
        }
        finally
        {
            editor.PointMonitor -= monitor;
        }
    }

    private static void RunForward(Document document, Editor editor, HorizontalAlignment horizontal, VerticalAlignment? vertical)
    {
        var station = AskDouble(editor, "\n里程（m）", horizontal.StartStation);
        // AskDouble returns NaN for a cancelled prompt, which ends the command here.
        if (double.IsNaN(station)) return;
        var offset = AskDouble(editor, "\n偏距（m，左负右正）", 0.0);
        if (double.IsNaN(offset)) return;
        var result = StationOffset.Forward(horizontal, vertical, station, offset);
        // The computed centre-line point is used as the annotation position, so DrawAnnotation
        // sees both points coincide and draws no leader in this mode.
        var at = new Point3d(result.Point.X, result.Point.Y, 0);
        DrawAnnotation(document, result, at, Math.Abs(offset));
        editor.WriteMessage($"\n{StationOffset.Format(result)}\n");
        // OnAlignment false means the typed station lay outside the alignment's range.
        if (!result.OnAlignment) editor.WriteMessage("　（注意：输入里程超出线路范围，已夹到端点）\n");
    }

    /// <summary>把结果落到图上：中线点一个小圆、有偏距时一条引线、里程+偏距+高程文字。</summary>
    private static void DrawAnnotation(Document document, StationOffsetPoint result, Point3d at, double distance)
    {
        try
        {
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                // Entities are appended to the current space, so the annotation lands in whichever
                // model or layout space is active.
                var space = (BlockTableRecord)transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite);
                var layer = AlignmentBuilder.EnsureLayer(transaction, document.Database, LabelLayer, 2);
                var center = new Point3d(result.Point.X, result.Point.Y, 0);
                // 偏距非零才画一条引线，零偏距画引线就是一个重叠的点
                if (center.DistanceTo(at) > 1e-6)
                {
                    var leader = new Line(at, center);
                    leader.SetDatabaseDefaults(); leader.Layer = layer;
                    space.AppendEntity(leader);
                    transaction.AddNewlyCreatedDBObject(leader, true);
                }
                // The marker radius of 0.4, the text height of 2.5 and the 1.2 label shift are
                // fixed drawing-unit sizes, independent of any scale.
                var marker = new Circle(center, Vector3d.ZAxis, 0.4);
                marker.SetDatabaseDefaults(); marker.Layer = layer;
                space.AppendEntity(marker);
                transaction.AddNewlyCreatedDBObject(marker, true);

                // The sign picks the side word and the absolute value is printed. An offset of
                // -3.25 reads 左3.25m, and anything within 1e-6 of zero reads 中线.
                var side = Math.Abs(result.Offset) < 1e-6 ? "中线" : result.Offset > 0 ? "右" : "左";
                // InvariantCulture keeps the decimal separator as '.' whatever the Windows locale
                // is.
                var label = new DBText
                {
                    Position = new Point3d(at.X + 1.2, at.Y + 1.2, 0),
                    Height = 2.5,
                    TextString = string.Format(CultureInfo.InvariantCulture, "{0}  {1}{2:0.###}m  H={3:0.###}",
                        AlignmentMath.FormatStation(result.Station), side, Math.Abs(result.Offset), result.Elevation),
                };
                label.SetDatabaseDefaults(); label.Layer = layer;
                space.AppendEntity(label);
                transaction.AddNewlyCreatedDBObject(label, true);
                transaction.Commit();
            }
        }
        catch (Exception ex)
        {
            // An exception skips Commit, so disposing the transaction discards any entities
            // already appended, and only this message remains.
            document.Editor.WriteMessage("\n标注失败：" + ex.Message + "\n");
        }
    }

    private static string? PromptKeyword(Editor editor, string prompt, string keywords, string defaultKeyword)
    {
        var options = new PromptKeywordOptions(prompt) { AllowNone = true };
        // Keyword entries are separated by single spaces, so a display text cannot itself contain
        // a space.
        foreach (var part in keywords.Split(' '))
        {
            // "实时解算(R)" 这种写法：显示全文，回车映射到括号里的简写
            var paren = part.IndexOf('(');
            if (paren < 0) options.Keywords.Add(part);
            else
            {
                // Example: 坐标正算(F) gives display text 坐标正算 and F as both the global and the local
                // name.
                var display = part[..paren];
                var global = part[(paren + 1)..].TrimEnd(')');
                options.Keywords.Add(global, global, display);
            }
        }
        options.Keywords.Default = defaultKeyword;
        var result = editor.GetKeywords(options);
        if (result.Status != PromptStatus.OK) return null;
        // Enter with AllowNone yields an empty string, which maps to the default. A null return
        // means the prompt was cancelled.
        return string.IsNullOrEmpty(result.StringResult) ? defaultKeyword : result.StringResult;
    }

    private static double AskDouble(Editor editor, string prompt, double defaultValue)
    {
        // UseDefaultValue lets Enter accept the default. Any status other than OK, such as Esc,
        // becomes NaN, which both callers treat as cancel.
        var options = new PromptDoubleOptions(prompt) { DefaultValue = defaultValue, UseDefaultValue = true, AllowNone = false };
        var result = editor.GetDouble(options);
        return result.Status == PromptStatus.OK ? result.Value : double.NaN;
    }
}
