/*
 * Runs the ZDMX command, which draws a profile sheet for a stored alignment at a point the user
 * picks. The horizontal alignment is required, while the vertical alignment may be null and is
 * passed on as null. Each ground source (flat, cross-slope or terrain model) becomes one function
 * from station to elevation, so sampling and drawing work the same for all three. Every prompt
 * gives null or NaN when cancelled, and the command then returns before anything is drawn. After
 * writing, it prints a summary of length, samples, superelevation, entities, layers and warnings.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using CadQuantityTakeoffToolbox.Features.Linear;
using CadQuantityTakeoffToolbox.Features.Sdk;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

// ZDMX - 线路纵断面图
//
// 只录了平曲线时纵曲线为空，只画地面线；有纵曲线时再画设计线和坡度标注。
// 差别只在传进 ProfileDrawing.Build 的 vertical 参数。

internal static class ProfileDrawingMenu
{
    [CadCommand("ZDMX")]
    public static void Run()
    {
        // With no active drawing there is nothing to read records from or draw into, so the
        // command returns without a message.
        Document doc = AcadApp.DocumentManager.MdiActiveDocument;
        if (doc is null) { return; }
        Editor ed = doc.Editor;

        AlignmentRecord? record = AlignmentStore.PromptRecord(doc, ed);
        if (record is null) { return; }

        // Without a valid horizontal alignment there are no stations to sample, so this is the
        // only alignment failure that stops the command.
        HorizontalAlignment? alignment = record.BuildHorizontal(out string horizontalError);
        if (alignment is null)
        {
            ed.WriteMessage($"\n平曲线参数不成立：{horizontalError}\n");
            return;
        }

        // 纵曲线是可选的：没录就只画地面线。
        VerticalAlignment? vertical = record.BuildVertical(out string verticalError);
        // A missing vertical alignment is only warned about; vertical stays null all the way into
        // ProfileDrawing.Build.
        if (vertical is null)
        {
            ed.WriteMessage($"\n⚠ 纵曲线不成立（{verticalError}）：只画地面线，没有设计线和坡度标注\n");
        }

        // 地面线来源：水平、横坡或地形模型。
        string? groundSource = SectionDrawingMenu.PromptKeyword(
            ed, "\n地面线来源", "水平(H) 横坡(S) 地面模型(T)", defaultValue: "H");
        if (groundSource is null) { return; }

        // 地形模型(T)：取 DMTJ 留下的三角网，沿中线取高程。
        Func<double, double> groundAt;
        // The comparison ignores case, so "t" also picks the terrain model; any answer other than
        // T or S falls through to flat ground, including the default H.
        if (string.Equals(groundSource, "T", StringComparison.OrdinalIgnoreCase))
        {
            TerrainRecord? terrain = TerrainStore.PromptRecord(doc, ed);
            if (terrain is null) { return; }
            var bridge = terrain.ToSurface();
            // A terrain with no triangles would return no elevation anywhere, so it is rejected
            // before the model is built.
            if (bridge is null || bridge.Triangles.Count == 0)
            {
                ed.WriteMessage($"\n地形 {terrain.Id} 里没有三角面（数据可能坏了），请重跑 DMTJ\n");
                return;
            }
            var model = GroundModel.FromTin(bridge, alignment, null, terrain.Id);
            // The lambda captures model, so every sampled station queries the same terrain model
            // built once here.
            groundAt = station => model.At(station, 0);
            ed.WriteMessage($"\n{model.Describe()}\n");
        }
        else if (string.Equals(groundSource, "S", StringComparison.OrdinalIgnoreCase))
        {
            // 地面横坡(S)：纵断面沿中线取值，横坡不影响中线高程。
            double centerGround = SectionDrawingMenu.AskDouble(ed, "\n中心线处地面高程（m）", defaultValue: 95, validate: _ => true);
            if (double.IsNaN(centerGround)) { return; }
            double crossSlope = SectionDrawingMenu.AskDouble(ed, "\n地面横坡（%，正=右侧高）", defaultValue: 0, validate: _ => true);
            if (double.IsNaN(crossSlope)) { return; }
            // Every station gets the same ground, for example 95 m at station 0 and at station
            // 1000.
            groundAt = _ => centerGround;
            ed.WriteMessage($"\n地面：中线高程 {centerGround:0.###}（横坡 {crossSlope:0.##}% 不影响中线）\n");
        }
        else
        {
            double elevation = SectionDrawingMenu.AskDouble(
                ed, "\n地面高程（m）", defaultValue: 95, validate: _ => true);
            if (double.IsNaN(elevation)) { return; }
            groundAt = _ => elevation;
        }

        // A smaller step gives more ground samples over the same length; this value goes straight
        // to ProfileDrawing.SampleGround.
        double step = SectionDrawingMenu.AskDouble(
            ed, "\n地面线采样间距（m）", defaultValue: 20,
            validate: v => v > 0.5, rejectMessage: "至少 0.5 m");
        if (double.IsNaN(step)) { return; }

        // The fresh options object supplies each prompt's default, and a field is overwritten only
        // after its answer passes validation.
        var options = new ProfileDrawingOptions();
        double hs = SectionDrawingMenu.AskDouble(
            ed, "\n横比例 1:", options.HorizontalScale,
            v => v >= 100,
            rejectMessage: "比例分母至少 100");
        if (double.IsNaN(hs)) { return; }
        options.HorizontalScale = hs;

        double vs = SectionDrawingMenu.AskDouble(
            ed, "\n竖比例 1:", options.VerticalScale,
            v => v >= 20, rejectMessage: "比例分母至少 20");
        if (double.IsNaN(vs)) { return; }
        options.VerticalScale = vs;

        double w = SectionDrawingMenu.AskDouble(
            ed, "\n图幅宽（mm，A3=420）", options.Width,
            v => v > 100, rejectMessage: "至少 100 mm");
        if (double.IsNaN(w)) { return; }
        options.Width = w;

        double h = SectionDrawingMenu.AskDouble(
            ed, "\n图幅高（mm，A3=200）", options.Height,
            v => v > 80, rejectMessage: "至少 80 mm");
        if (double.IsNaN(h)) { return; }
        options.Height = h;

        // A cancelled pick gives null, which ends the command before any sampling is done.
        Point3d? origin = AskPoint(ed, "\n图面左下角插入点");
        if (origin is null) { return; }

        StationConverter converter = record.CreateConverter();
        var samples = ProfileDrawing.SampleGround(alignment, groundAt, step);

        // 超高示意图带：有纵曲线也一样能出来，不依赖坡度判断。
        CrossSectionProfile cross = record.BuildCrossSections(alignment, 0.02, 5);

        // 图名只写线路名，不带数据库 id。
        DrawingSheet sheet = ProfileDrawing.Build(
            alignment, vertical, samples, options,
            cross.HasAny ? cross : null,
            converter, record.Name + " 纵断面图");

        ed.WriteMessage("\n" + new string('─', 60) + "\n");
        string verticalNote = vertical is null
            ? "无纵曲线"
            : $"竖曲线 {vertical.Curves.Count} 个变坡点";
        // Total length is EndStation minus StartStation; for example, 1200 minus 200 prints 1000
        // m.
        ed.WriteMessage($"全长 {alignment.EndStation - alignment.StartStation:0.###} m　地面采样 {samples.Count} 点　{verticalNote}\n");
        if (cross.HasAny)
        {
            ed.WriteMessage($"超高：{cross.CurveIndices.Count()} 个交点参与，"
                + "示意图带已画在图下方\n");
        }
        // Superelevation warnings print before the sheet is written, so they appear even if
        // writing fails.
        foreach (string warning in cross.Warnings) { ed.WriteMessage($"⚠ {warning}\n"); }

        // A null written result, or one that reports a failure, ends the command before the sheet
        // report is printed.
        SectionDrawingMenu.WriteSheet(doc, ed, sheet, origin.Value, out DrawingWriteResult? written);
        if (written is null || !written.Ok) { return; }

        ed.WriteMessage($"图面：{sheet.Describe()}\n");
        ed.WriteMessage($"已出图元 {written.EntityCount} 个，范围 {written.DescribeBounds()}（图纸毫米）\n");
        // Only the first six layer names are listed, with " …" added when there are more; nine
        // layers print as count 9, six names and the ellipsis.
        ed.WriteMessage($"图层 {written.Layers.Count} 个：" +
            $"{string.Join("、", written.Layers.Take(6))}"
            + (written.Layers.Count > 6 ? " …" : "") + "\n");
        // Sheet warnings are also capped at six lines.
        foreach (string warning in sheet.Warnings.Take(6)) { ed.WriteMessage($"⚠ {warning}\n"); }
        if (written.Skipped > 0) { ed.WriteMessage($"{written.Skipped} 个退化图元被跳过\n"); }
    }

    /// <summary>
    /// AllowNone is false, so an empty Enter is not accepted as an answer; any status other than
    /// OK, such as a cancel, becomes null.
    /// </summary>
    private static Point3d? AskPoint(Editor editor, string prompt)
    {
        var options = new PromptPointOptions(prompt) { AllowNone = false };
        PromptPointResult result = editor.GetPoint(options);
        return result.Status == PromptStatus.OK ? result.Value : null;
    }
}
