/*
 * Runs the DMTX command, which draws a sheet of scaled cross sections with fill and cut figures
 * into the current drawing. It repeats the LDTF inputs, with the template prompts optional, then
 * asks for scales, frame size, sections per row and an insertion point. RoadEarthwork.Run computes
 * the sections, and SectionDrawing.BuildSheet lays them out in sheet millimetres with formatted
 * station labels. WriteSheet then converts those millimetres to drawing units and writes
 * everything in one transaction. Cancelling any prompt ends the command, and an empty section list
 * ends it before anything is drawn.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Features.Linear;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

/// <summary>
/// DMTX —— 断面图出图。
///
/// 把每个断面的地面线 / 设计线 / 各条轮廓线从"数字"变成"图上的线"，
/// 由程序画进图纸，并且每份都带上比例与填挖数。
/// </summary>
internal static class SectionDrawingMenu
{
    [CadCommand("DMTX")]
    public static void Run()
    {
        Document? document = Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }

        Editor editor = document.Editor;
        Database database = document.Database;

        AlignmentRecord? alignment = AlignmentStore.PromptRecord(document, editor);
        if (alignment is null)
        {
            return;
        }

        HorizontalAlignment? horizontal = alignment.BuildHorizontal(out string? planError);
        if (horizontal is null)
        {
            editor.WriteMessage($"\n平曲线参数不成立：{planError}\n");
            return;
        }
        VerticalAlignment? profile = alignment.BuildVertical(out string? profileError);

        // ---- 断面模板（与 LDTF 同一套，保证出图上的数和土方表上的数一致）----
        RoadSectionTemplate template = new();
        // D keeps the template defaults. K asks for each value with the same prompts and limits as
        // LDTF.
        string? templateMode = PromptKeyword(editor, "\n断面模板：默认(D) 逐项输入(K)",
            "默认(D) 逐项(K)", "D");
        if (templateMode is null)
        {
            return;
        }
        if (string.Equals(templateMode, "K", StringComparison.OrdinalIgnoreCase))
        {
            // As in LDTF, slopes are entered in percent and stored as ratios, and each prompt
            // defaults to the current template value.
            double halfWidth = AskDouble(editor, "\n路面半幅宽（m）", template.HalfWidth, value => value > 0, "必须大于 0");
            if (double.IsNaN(halfWidth))
            {
                return;
            }
            template.HalfWidth = halfWidth;
            double crownPercent = AskDouble(editor, "\n路拱横坡（%）", template.CrownSlope * 100, value => value >= 0, "不能为负");
            if (double.IsNaN(crownPercent))
            {
                return;
            }
            template.CrownSlope = crownPercent / 100;
            double shoulderWidth = AskDouble(editor, "\n土路肩宽（m）", template.ShoulderWidth, value => value >= 0, "不能为负");
            if (double.IsNaN(shoulderWidth))
            {
                return;
            }
            template.ShoulderWidth = shoulderWidth;
            double shoulderPercent = AskDouble(editor, "\n路肩横坡（%）", template.ShoulderSlope * 100, value => value >= 0, "不能为负");
            if (double.IsNaN(shoulderPercent))
            {
                return;
            }
            template.ShoulderSlope = shoulderPercent / 100;
            double fillSlopeN = AskDouble(editor, "\n填方边坡 1:n 的 n", template.FillSlope, value => value > 0, "必须大于 0");
            if (double.IsNaN(fillSlopeN))
            {
                return;
            }
            template.FillSlope = fillSlopeN;
            double cutSlopeN = AskDouble(editor, "\n挖方边坡 1:n 的 n", template.CutSlope, value => value > 0, "必须大于 0");
            if (double.IsNaN(cutSlopeN))
            {
                return;
            }
            template.CutSlope = cutSlopeN;
        }
        // Printed in both modes, so the template behind the sheet is on record.
        editor.WriteMessage($"\n断面模板：{template.Describe()}\n");

        // ---- 地面来源（与 LDTF 同源，才能保证"和土方表同一套数"）----
        string? groundMode = PromptKeyword(editor, "\n地面线来源", "水平(H) 横坡(S) 地面模型(T)", "H");
        if (groundMode is null)
        {
            return;
        }
        // Ground elevation as a function of station and offset, built from the same three sources
        // as in LDTF.
        System.Func<double, double, double> roadGround;
        if (string.Equals(groundMode, "T", StringComparison.OrdinalIgnoreCase))
        {
            TerrainRecord? terrain = TerrainStore.PromptRecord(document, editor);
            if (terrain is null)
            {
                return;
            }
            Civil.TinSurface? surface = terrain.ToSurface();
            if (surface is null || surface.Triangles.Count == 0)
            {
                editor.WriteMessage($"\n地形 {terrain.Id} 里没有三角面（数据可能坏了），请重跑 DMTJ\n");
                return;
            }
            // The model is only captured by the lambda. No coverage report is made here.
            var model = GroundModel.FromTin(surface, horizontal, null, terrain.Id);
            roadGround = (station, offset) => model.At(station, offset);
            editor.WriteMessage($"\n{model.Describe()}\n");
        }
        else if (string.Equals(groundMode, "S", StringComparison.OrdinalIgnoreCase))
        {
            double centerGround = AskDouble(editor, "\n中心线处地面高程（m）", 95, _ => true, null);
            if (double.IsNaN(centerGround))
            {
                return;
            }
            double crossSlopePercent = AskDouble(editor, "\n地面横坡（%，正=右侧高）", 0, _ => true, null);
            if (double.IsNaN(crossSlopePercent))
            {
                return;
            }
            double slope = crossSlopePercent / 100;
            // With 95 m at the centre and a 2% slope, this gives 95.2 at offset +10 and 94.8 at
            // -10.
            roadGround = (station, offset) => centerGround + offset * slope;
        }
        else
        {
            double elevation = AskDouble(editor, "\n地面高程（m）", 95, _ => true, null);
            if (double.IsNaN(elevation))
            {
                return;
            }
            // Flat ground ignores station and offset.
            roadGround = (station, offset) => elevation;
        }

        // Must be greater than 0.5 m.
        double spacing = AskDouble(editor, "\n桩距（m）", 20, value => value > 0.5, "至少 0.5 m");
        if (double.IsNaN(spacing))
        {
            return;
        }

        // ---- 图面 ----
        var options = new SectionDrawingOptions();
        // Scales are entered as denominators, so 100 means 1:100. Values below 20 are refused.
        double horizontalScale = AskDouble(editor, "\n横比例 1:", options.HorizontalScale, value => value >= 20, "比例分母至少 20");
        if (double.IsNaN(horizontalScale))
        {
            return;
        }
        options.HorizontalScale = horizontalScale;
        double verticalScale = AskDouble(editor, "\n竖比例 1:", options.VerticalScale, value => value >= 20, "比例分母至少 20");
        if (double.IsNaN(verticalScale))
        {
            return;
        }
        options.VerticalScale = verticalScale;
        // Frame sizes are in sheet millimetres, the same unit WriteSheet converts from.
        double frameWidth = AskDouble(editor, "\n图框宽（mm）", options.FrameWidth, value => value > 40, "至少 40 mm");
        if (double.IsNaN(frameWidth))
        {
            return;
        }
        options.FrameWidth = frameWidth;
        double frameHeight = AskDouble(editor, "\n图框高（mm）", options.FrameHeight, value => value > 30, "至少 30 mm");
        if (double.IsNaN(frameHeight))
        {
            return;
        }
        options.FrameHeight = frameHeight;
        // Asked as a double and checked for 1 to 10 before rounding. Math.Round rounds halves to
        // even, so 2.5 becomes 2 and 3.5 becomes 4.
        double columns = AskDouble(editor, "\n每行断面数", options.Columns, value => value >= 1 && value <= 10, "1~10");
        if (double.IsNaN(columns))
        {
            return;
        }
        options.Columns = (int)System.Math.Round(columns);

        // A cancelled point prompt ends the command.
        Point3d? insert = AskPoint(editor, "\n图面左下角插入点");
        if (insert is null)
        {
            return;
        }

        // The converter feeds both the calculation and the station labels on the sheet.
        StationConverter converter = alignment.CreateConverter();
        CrossSectionProfile profileLines = alignment.BuildCrossSections(horizontal, template.CrownSlope, template.HalfWidth);
        RoadEarthworkResult earthwork = RoadEarthwork.Run(template, horizontal, profile, roadGround, spacing, converter,
            profileLines.HasAny ? profileLines : null, null);
        // With no sections, nothing is laid out or written.
        if (earthwork.Sections.Count == 0)
        {
            editor.WriteMessage("\n没有取到任何断面，未出图\n");
            return;
        }

        // Each label converts the station to its display value before formatting it.
        DrawingSheet sheet = SectionDrawing.BuildSheet(earthwork.Sections, options, $"{alignment.Name} 横断面图",
            station => AlignmentMath.FormatStation(converter.ToDisplay(station)));

        // ---- 写图 ----
        editor.WriteMessage($"\n{new string('─', 60)}\n");
        // The totals are printed before the write, so they appear even when writing fails
        // afterwards.
        editor.WriteMessage($"断面 {earthwork.Sections.Count} 个　桩距 {spacing:0.###} m　" +
                            $"填方 {earthwork.TotalFill:0.###} m³　挖方 {earthwork.TotalCut:0.###} m³\n");
        if (earthwork.MissingGroundSections > 0)
        {
            editor.WriteMessage($"⚠ 地面缺失断面 {earthwork.MissingGroundSections} 个（图上按不填不挖画，量偏小）\n");
        }
        // More than 60 sections only triggers a warning, and the drawing still goes ahead.
        if (earthwork.Sections.Count > 60)
        {
            editor.WriteMessage($"⚠ 断面 {earthwork.Sections.Count} 个，图元会超过 2 万个（出图较慢）；" +
                                "要少出一部分请加大桩距\n");
        }

        // writeResult is null when an exception occurred during the write, and the report below is
        // skipped then and when the write reported a failure.
        WriteSheet(document, editor, sheet, insert.Value, out DrawingWriteResult? writeResult);
        if (writeResult is null || !writeResult.Ok)
        {
            return;
        }
        editor.WriteMessage($"图面：{sheet.Describe()}\n");
        editor.WriteMessage($"已出图元 {writeResult.EntityCount} 个，范围 {writeResult.DescribeBounds()}（图纸毫米）\n");
        // At most six layer names are listed, with an ellipsis when there are more.
        editor.WriteMessage($"图层 {writeResult.Layers.Count} 个：{string.Join("、", writeResult.Layers.Take(6))}" +
                            $"{(writeResult.Layers.Count > 6 ? " …" : "")}\n");
        // At most five sheet warnings are printed, followed by a count of the rest. With 8
        // warnings, 5 are shown and then a line for 3 more.
        foreach (string warning in sheet.Warnings.Take(5))
        {
            editor.WriteMessage($"⚠ {warning}\n");
        }
        if (sheet.Warnings.Count > 5)
        {
            editor.WriteMessage($"⚠ …另有 {sheet.Warnings.Count - 5} 条提示\n");
        }
        if (writeResult.Skipped > 0)
        {
            editor.WriteMessage($"{writeResult.Skipped} 个退化图元被跳过\n");
        }
    }

    /// <summary>把一张图面写进图纸。图面毫米 × (0.001 / 本图每单位米数) = 图形单位。</summary>
    internal static void WriteSheet(Document document, Editor editor, DrawingSheet sheet, Point3d insertPoint,
        out DrawingWriteResult? written)
    {
        // Starts as null, so an exception before DrawingWriter returns leaves the caller with
        // null.
        written = null;
        Database database = document.Database;
        // If the drawing unit is the metre and MetersPerUnit gives 1, the factor is 0.001, so a
        // 400 mm frame becomes 0.4 units. A millimetre drawing where it gives 0.001 has a factor
        // of 1.
        double drawingUnitsPerSheetMm = 0.001 / TakeoffUnits.MetersPerUnit((int)database.Insunits);
        try
        {
            // All entities are written inside one transaction, so they are added together or not
            // at all.
            using var transaction = database.TransactionManager.StartTransaction();
            written = DrawingWriter.Write(transaction, database, sheet,
                new Linear.Pt2(insertPoint.X, insertPoint.Y), drawingUnitsPerSheetMm, "CADQTO-");
            // On a reported failure the method returns without Commit, and disposing the
            // transaction discards what was added.
            if (!written.Ok)
            {
                editor.WriteMessage($"\n出图失败：{written.Error}\n");
                return;
            }
            transaction.Commit();
        }
        catch (System.Exception ex)
        {
            // Exceptions are reported with their type name, and written is reset to null for the
            // caller.
            editor.WriteMessage($"\n出图失败：{ex.GetType().Name}：{ex.Message}\n");
            written = null;
        }
    }

    private static Point3d? AskPoint(Editor editor, string prompt)
    {
        // AllowNone false means Enter does not return a point. Any status other than OK gives
        // null.
        PromptPointResult result = editor.GetPoint(new PromptPointOptions(prompt) { AllowNone = false });
        return result.Status == PromptStatus.OK ? result.Value : null;
    }

    internal static string? PromptKeyword(Editor editor, string prompt, string keywords, string defaultValue)
    {
        // An entry such as 默认(D) adds D as the global and local name, with 默认 as the display text.
        // An empty reply falls back to defaultKeyword, and cancel gives null.
        PromptKeywordOptions options = new(prompt) { AllowNone = true };
        foreach (string entry in keywords.Split(' '))
        {
            int bracket = entry.IndexOf('(');
            if (bracket < 0)
            {
                options.Keywords.Add(entry);
            }
            else
            {
                string global = entry.Substring(0, bracket);
                string local = entry.Substring(bracket + 1).TrimEnd(')');
                options.Keywords.Add(local, local, global);
            }
        }
        options.Keywords.Default = defaultValue;
        PromptResult result = editor.GetKeywords(options);
        if (result.Status != PromptStatus.OK)
        {
            return null;
        }
        return string.IsNullOrEmpty(result.StringResult) ? defaultValue : result.StringResult;
    }

    internal static double AskDouble(Editor editor, string prompt, double defaultValue, System.Func<double, bool> validate, string? rejectMessage = null)
    {
        while (true)
        {
            // Loops until the check passes or the user cancels, which returns NaN. Pressing Enter
            // gives defaultValue.
            PromptDoubleResult result = editor.GetDouble(new PromptDoubleOptions(prompt)
            {
                DefaultValue = defaultValue,
                UseDefaultValue = true,
                AllowNone = false
            });
            if (result.Status != PromptStatus.OK)
            {
                return double.NaN;
            }
            if (validate is null || validate(result.Value))
            {
                return result.Value;
            }
            // A null error text falls back to a generic message, so the user always sees why the
            // value was refused.
            editor.WriteMessage($"\n{rejectMessage ?? "取值不合法"}");
        }
    }
}
