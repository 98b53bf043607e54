/*
 * Computes cut and fill earthwork from survey elevation points against a design level and writes
 * the results to the drawing. The triangulated command takes the current selection, or every id in
 * the drawing, and collects points at the chosen unit scale. It then builds a Delaunay surface,
 * integrates volume to the design plane, and writes faces, optional colouring, zero lines,
 * messages and a summary. The grid command is handed entirely to EarthworkGridCommand. Static
 * fields carry the last name and design level across runs as the next form's defaults.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using CadQuantityTakeoffToolbox.Features.Civil;
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

/// <summary>
/// 两种土方算量（对齐 CASS 地形模块 ⑪ 三角网 / ⑫ 方格网）。
/// </summary>
internal static class MunicipalEarthworkCommands
{
    private const string Prefix = "[市政] ";

    // ------------------------------------------------------------------ 三角网法（⑪）

    public static void TinMethod(PluginKit.FeatureContext context) =>
        Model3DCommandHelpers.Run(context, Prefix, "三角网法土方", (doc, ed) =>
        {
            // Taken before the form, so the objects already selected when the command starts are
            // the ones read; null leads to a scan of the whole drawing.
            var captured = CaptureImplied(ed);
            using var input = Model3DCommandHelpers.Input(context, Prefix, "SZTIN",
                "三角网法土方",
                ParamField.Text("name", "成果名称", _lastName),
                ParamField.Choice("unit", "图形单位", "米(m)", "米(m)", "毫米(mm)"),
                ParamField.Number("base_z", "设计标高（高于它=填方）", _lastBaseZ, "mm"),
                ParamField.Flag("color", "挖填红蓝着色（CASS 口径）", _lastColor),
                ParamField.Flag("zero", "画挖填零线", _lastZeroLine));

            // Name and design level are written back to the static cache for the next run; the two
            // flags go into locals only, so the cache keeps its initial true.
            _lastName = input.Text("name", _lastName);
            var unitScale = UnitScale(input);
            _lastBaseZ = input.Number("base_z", _lastBaseZ);
            var doColor = input.Flag("color", _lastColor);
            var doZeroLine = input.Flag("zero", _lastZeroLine);

            // ① 收集高程点——先吃选中，没有再全图扫一遍
            var ids = captured ?? CivilSurfaceIO.CollectAllIds(doc);
            // Null and empty both stop the command with a hint.
            if (ids == null || ids.Length == 0)
            {
                ed.WriteMessage($"\n{Prefix}没有找到高程点（先选中高程文字/点/等高线再运行）");
                return;
            }

            var collected = CivilSurfaceIO.Collect(doc, ids, unitScale);
            ed.WriteMessage("\n" + Prefix + collected.Describe());
            // Three points are the minimum for one triangle.
            if (collected.Points.Count < 3)
            {
                ed.WriteMessage($"\n{Prefix}有效高程点不足 3 个，无法构网");
                return;
            }

            // ② 构网
            var built = TinDelaunay.Build(
                _lastName, collected.Points, collected.Boundary.Count >= 3 ? collected.Boundary : null,
                new TinBuildOptions());
            // A null Surface means triangulation failed, and its Notes are joined into the
            // message. The boundary passed above is used only with at least three vertices, since
            // fewer cannot enclose an area.
            if (built.Surface is null)
            {
                ed.WriteMessage($"\n{Prefix}构网失败：" + string.Join("；", built.Notes));
                return;
            }
            var surface = built.Surface;

            // ③ 体积
            var result = SurfaceVolume.ToPlane(surface, _lastBaseZ);

            // ④ 图面成果：逐面 + 着色 + 零线
            var faces = CivilSurfaceIO.WriteFaces(doc, surface, _lastName, unitScale, "地形曲面", false,
                new QuantityRecord
                {
                    Type = "Area", Unit = "m2", Measure = "face", Source = "surface",
                    Role = "part", ItemName = _lastName + "·曲面面积",
                    Basis = "三角面片坡面面积（多片相加 = 整张曲面）",
                });

            // Colouring recolours the written faces, so it is skipped when WriteFaces returned
            // none.
            if (doColor && faces.Count > 0)
                CivilSurfaceIO.ColorizeByCutFill(doc, surface, faces, _lastBaseZ);

            // Stays 0 when zero lines are off or none exist, and the message then reports 0
            // segments drawn.
            var zeroSegs = 0;
            if (doZeroLine && result.ZeroLines.Count > 0)
                zeroSegs = CivilSurfaceIO.DrawZeroLines(doc, result.ZeroLines, unitScale, _lastBaseZ);

            // ⑤ 结果回显
            ed.WriteMessage(
                $"\n{Prefix}{_lastName}：三角面 {surface.Triangles.Count}，" +
                $"投影 {result.Area:F2} m²，设计标高 {_lastBaseZ:F3} m");
            ed.WriteMessage(
                $"\n  挖方 {result.Cut:F3} m³（{result.CutArea:F2} m²）｜" +
                $"填方 {result.Fill:F3} m³（{result.FillArea:F2} m²）｜净方 {result.Net:F3} m³");
            ed.WriteMessage(
                $"\n  零线 {result.ZeroLines.Count} 段 / {result.ZeroLineLength:F2} m" +
                $"（{zeroSegs} 段已画到图层「地形-挖填零线」）");
            // At most four notes are echoed.
            foreach (var note in result.Notes.Take(4))
                ed.WriteMessage("\n  · " + note);

            // The summary is anchored at the surface's minimum X and Y at the design level, and
            // carries one cut record and one fill record built from the values printed above.
            CivilSurfaceIO.WriteSummary(doc,
                $"{_lastName}（三角网法）\n挖 {result.Cut:F2} m³｜填 {result.Fill:F2} m³\n" +
                $"投影 {result.Area:F2} m²｜零线 {result.ZeroLineLength:F1} m",
                surface.Stats.MinX, surface.Stats.MinY, _lastBaseZ, 400, unitScale, new[]
            {
                new QuantityRecord
                {
                    Type = "Volume", Unit = "m3", Measure = "volume", Source = "grading",
                    Value = result.Cut, ItemCode = "040101001", ItemName = "挖一般土方",
                    Basis = $"三角网法：相对设计标高 {_lastBaseZ:F3} m，逐三角形棱柱积分",
                    Note = $"挖方面积 {result.CutArea:F2} m²；投影 {result.Area:F2} m²",
                },
                new QuantityRecord
                {
                    Type = "Volume", Unit = "m3", Measure = "volume", Source = "grading",
                    Value = result.Fill, ItemCode = "040103001", ItemName = "填方",
                    Basis = $"三角网法：设计标高 {_lastBaseZ:F3} m 以上回填",
                    Note = $"填方面积 {result.FillArea:F2} m²",
                },
            });

            ed.WriteMessage("\n  ★ 这是 CASS/飞时达口径的**图面成果**（逐面着色 + 零线）。" +
                            "要做三维曲面分析/两期土方，用 土建 → 地形曲面。");
        });

    // ------------------------------------------------------------------ 方格网法（⑫）

    public static void GridMethod(PluginKit.FeatureContext context) =>
        EarthworkGridCommand.Run();

    // ------------------------------------------------------------------ helpers

    /// <summary>吃 SelectImplied；没有返回 null 表示全图扫一遍。</summary>
    private static ObjectId[]? CaptureImplied(Editor ed)
    {
        // Only an OK status with at least one id counts; anything else returns null.
        var res = ed.SelectImplied();
        if (res.Status == PromptStatus.OK && res.Value is { Count: > 0 })
            return res.Value.GetObjectIds();
        return null;
    }

    /// <summary>用户选单位制，不猜：3752 这种数 AutoCAD 不能说「是米还是毫米」。</summary>
    private static double UnitScale(ParamInput input)
    {
        // Any choice other than "mm" (compared ignoring case) gives 1.0, so "m" stays metres and
        // 0.001 maps e.g. 3752 mm to 3.752 m.
        var unit = input.Choice("unit", "米(m)/毫米(mm)", "m");
        return string.Equals(unit, "mm", StringComparison.OrdinalIgnoreCase) ? 0.001 : 1.0;
    }

    /// <summary>会话级缓存——跨命令记住上一次的填写（CASS 的习惯）。</summary>
    private static string _lastName = "土方曲面";
    /// <summary>
    /// Starts at 0, so the first run's design level is 0 until one is entered.
    /// </summary>
    private static double _lastBaseZ; // m
    private static bool _lastColor = true;
    private static bool _lastZeroLine = true;
}
