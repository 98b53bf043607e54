/*
 * Runs the LDTF command. It picks a stored road line, builds its plan and profile, fills a
 * cross-section template from prompts and picks a ground source. It then computes cut and fill at
 * a chosen station spacing, prints a summary and saves a CSV table. AskDouble and PromptKeyword
 * return NaN or null on cancel, and each step returns at once on that, so cancelling any prompt
 * ends the command with nothing computed or written. Every ground source reaches the calculation
 * as a function of station and offset; only the terrain source also keeps a GroundModel for the
 * coverage report.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using CadQuantityTakeoffToolbox.Features.Linear;
using CadQuantityTakeoffToolbox.Features.Sdk;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

/// <summary>
/// 路基土方（LDTF）。流程：
/// 挑平面线 → 纵断面 → 断面模板逐项问 →
/// 地面线来源（水平 / 横坡 / 地面模型）→ 桩距 → 算 → 控制台汇总 + CSV。
/// </summary>
internal static class RoadEarthworkMenu
{
    [CadCommand("LDTF")]
    public static void Run()
    {
        Document? document = Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }

        Editor editor = document.Editor;
        // Stops when no road line is chosen. Both the plan and the profile below must build before
        // any template prompt is shown.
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
        if (profile is null)
        {
            editor.WriteMessage($"\n纵断面不可用：{profileError}\n");
            return;
        }

        // ---- 断面模板 ----
        RoadSectionTemplate template = new();
        editor.WriteMessage($"\n断面模板（当前：{template.Describe()}）\n");

        // Each template prompt offers the current template value as its default, so pressing Enter
        // keeps it. A NaN reply means the user cancelled.
        double halfWidth = AskDouble(editor, "\n路面半幅宽（m）", template.HalfWidth, value => value > 0, "必须大于 0");
        if (double.IsNaN(halfWidth))
        {
            return;
        }
        template.HalfWidth = halfWidth;

        // Shown and entered in percent but stored as a ratio: a stored 0.02 is offered as 2, and
        // typing 1.5 stores 0.015.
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

        // The side slopes are the n of 1:n, so zero and negative values are refused.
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

        // ---- 地面来源 ----
        string? groundMode = PromptKeyword(editor, "\n地面线来源", "水平(H) 横坡(S) 地面模型(T)", "H");
        if (groundMode is null)
        {
            return;
        }

        // Stays null unless the terrain source is chosen. A non-null value later turns on the
        // coverage report.
        GroundModel? groundModel = null;
        // Ground elevation at a given station and lateral offset. Every branch below either
        // assigns it or returns, so it is always set when the calculation runs.
        System.Func<double, double, double> roadGround;
        if (string.Equals(groundMode, "T", StringComparison.OrdinalIgnoreCase))
        {
            TerrainRecord? terrain = TerrainStore.PromptRecord(document, editor);
            if (terrain is null)
            {
                return;
            }
            Civil.TinSurface? surface = terrain.ToSurface();
            // A surface with no triangles cannot give any ground elevation, so the command stops
            // before any computation.
            if (surface is null || surface.Triangles.Count == 0)
            {
                editor.WriteMessage($"\n地形 {terrain.Id} 里没有三角面（数据可能坏了），请重跑 DMTJ\n");
                return;
            }
            groundModel = GroundModel.FromTin(surface, horizontal, null, terrain.Id);
            // The lambda captures groundModel, which is non-null here, and the same object is
            // reused for the coverage check.
            roadGround = (station, offset) => groundModel.At(station, offset);
            editor.WriteMessage($"\n{groundModel.Describe()}\n");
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
            // Ground changes linearly with offset. With 95 m at the centre and 2%, an offset of
            // +10 gives 95.2 and -10 gives 94.8.
            roadGround = (station, offset) => centerGround + offset * slope;
            editor.WriteMessage($"\n地面：横坡 {crossSlopePercent:0.##}%，中心高程 {centerGround:0.###}\n");
        }
        else
        {
            double flatElevation = AskDouble(editor, "\n地面高程（m）", 95, _ => true, null);
            if (double.IsNaN(flatElevation))
            {
                return;
            }
            // Flat ground ignores both station and offset.
            roadGround = (station, offset) => flatElevation;
            editor.WriteMessage($"\n地面：水平 {flatElevation:0.###}\n");
        }

        // Spacing must be greater than 0.5 m, so 0.5 itself is refused.
        double spacing = AskDouble(editor, "\n桩距（m）", 20, value => value > 0.5, "至少 0.5 m");
        if (double.IsNaN(spacing))
        {
            return;
        }

        // 地面线覆盖诊断：只对地面模型来源做。
        if (groundModel is not null)
        {
            // Coverage is measured with the spacing and the template edge offset chosen above.
            GroundCoverage coverage = groundModel.MeasureCoverage(spacing, template.EdgeOffset);
            editor.WriteMessage($"\n地面覆盖：{coverage.Describe()}\n");
        }

        // Built only after the template prompts, since it takes the edited crown slope and half
        // width. It reaches the calculation only when HasAny is true; otherwise null is passed.
        CrossSectionProfile crossSections = alignment.BuildCrossSections(horizontal, template.CrownSlope, template.HalfWidth);
        if (crossSections.HasAny)
        {
            editor.WriteMessage($"\n超高/加宽：{crossSections.CurveIndices.Count()} 个交点参与，关键桩号 {crossSections.KeyStations.Count()} 个（已强制插入取样）\n");
            foreach (string warning in crossSections.Warnings)
            {
                editor.WriteMessage($"⚠ {warning}\n");
            }
        }

        RoadExtras extras = alignment.BuildRoadExtras();
        // A null wall list counts as zero walls, and a null pavement as zero thickness.
        int wallCount = alignment.RetainingWalls?.Count ?? 0;
        double pavementThickness = alignment.Pavement?.TotalThickness ?? 0;
        editor.WriteMessage($"\n边沟：{(extras.HasDitch ? "启用" : "未启用")}　挡墙：{wallCount} 段　" +
                            $"结构层：{pavementThickness:0.###} m\n");
        if (extras.HasAny)
        {
            editor.WriteMessage($"{extras.Describe()}\n");
            // Wall problems are listed only when the extras are in use.
            foreach (string problem in Linear.RetainingWalls.FindProblems(alignment.RetainingWalls!))
            {
                editor.WriteMessage($"⚠ {problem}\n");
            }
        }

        RoadEarthworkResult result = RoadEarthwork.Run(template, horizontal, profile, roadGround, spacing, null,
            crossSections.HasAny ? crossSections : null, extras);

        // ---- 输出 ----
        editor.WriteMessage($"\n{new string('─', 60)}\n");
        editor.WriteMessage($"{result.Summary()}\n");
        // The total shown never drops below 1, so an empty result prints 0 / 1.
        int total = Math.Max(1, result.Sections.Count);
        editor.WriteMessage(result.MissingGroundSections > 0
            ? $"\n⚠ 地面缺失断面 {result.MissingGroundSections} / {total} 个" +
              $"（地形没覆盖到，这些断面按不填不挖处理 —— 填方/挖方都偏小）\n"
            : $"\n地面缺失断面 0 / {total} 个（全线都有地面数据）\n");
        if (result.Warnings.Count > 0)
        {
            foreach (string warning in result.Warnings)
            {
                editor.WriteMessage($"⚠ {warning}\n");
            }
        }

        editor.WriteMessage("\n前 5 个断面：\n");
        foreach (RoadSectionResult section in result.Sections.Take(5))
        {
            editor.WriteMessage($"  {section.Describe()}\n");
        }

        // ExportCsv returns either the written path or a failure message in parentheses, and both
        // are printed after the same label.
        string? csvPath = ExportCsv(alignment, result);
        editor.WriteMessage($"\n土方表：{csvPath}\n");
    }

    private static string? ExportCsv(AlignmentRecord record, RoadEarthworkResult result)
    {
        try
        {
            // The table goes under the user's local application data folder. CreateDirectory does
            // nothing when the folder already exists.
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CadQto", "线路表");
            Directory.CreateDirectory(folder);
            // A null road name falls back to a fixed default. Characters that Windows file names
            // do not allow become underscores, so A/B:1 becomes A_B_1.
            string safeName = record.Name ?? "线路";
            foreach (char ch in new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' })
            {
                safeName = safeName.Replace(ch, '_');
            }
            // The timestamp goes down to the second, so each run writes its own file and earlier
            // tables are kept.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            string path = Path.Combine(folder, $"{safeName}_路基土方_{stamp}.csv");
            // UTF8Encoding(true) writes a byte order mark, which lets spreadsheet programs read
            // the Chinese text as UTF-8.
            File.WriteAllText(path, RoadEarthwork.BuildCsv(result), new UTF8Encoding(true));
            return path;
        }
        catch (Exception ex)
        {
            // Any failure while writing is caught and returned as text instead of being thrown.
            return $"（写文件失败：{ex.Message}）";
        }
    }

    private static string? PromptKeyword(Editor editor, string prompt, string keywords, string defaultKeyword)
    {
        // AllowNone lets the user just press Enter, and an empty reply is replaced by
        // defaultKeyword below.
        PromptKeywordOptions options = new(prompt) { AllowNone = true };
        // Each space-separated entry is either a bare keyword or display text followed by a letter
        // in brackets. 水平(H) adds H as both the global and the local name, with 水平 as the display
        // text.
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
        options.Keywords.Default = defaultKeyword;
        PromptResult result = editor.GetKeywords(options);
        // Cancel returns null, which every caller treats as ending the command.
        if (result.Status != PromptStatus.OK)
        {
            return null;
        }
        return string.IsNullOrEmpty(result.StringResult) ? defaultKeyword : result.StringResult;
    }

    private static double AskDouble(Editor editor, string prompt, double defaultValue, System.Func<double, bool> validate, string? error)
    {
        while (true)
        {
            // UseDefaultValue makes Enter return defaultValue, and AllowNone false refuses an
            // empty reply otherwise.
            PromptDoubleResult result = editor.GetDouble(new PromptDoubleOptions(prompt)
            {
                DefaultValue = defaultValue,
                UseDefaultValue = true,
                AllowNone = false
            });
            // Any non-OK status, such as Esc, returns NaN. Callers test for it with double.IsNaN.
            if (result.Status != PromptStatus.OK)
            {
                return double.NaN;
            }
            // An invalid value prints the error and asks again. The method therefore returns
            // either a value the check accepts or NaN.
            if (validate is null || validate(result.Value))
            {
                return result.Value;
            }
            editor.WriteMessage($"\n{error}");
        }
    }
}
