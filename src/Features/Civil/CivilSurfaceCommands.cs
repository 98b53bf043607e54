/*
 * Implements the terrain takeoff commands. Each command runs inside Model3DCommandHelpers.Run and
 * first captures the implied selection, then reads a parameter dialog. It then resolves its source
 * entities from that preselection, from a scan of the whole drawing, or from a prompt. The
 * geometry goes to the surface engines (TinDelaunay, SurfaceVolume, SurfaceMeshVolume,
 * SurfaceGrading), and the results are printed or written back through CivilSurfaceIO. A stored
 * surface is always found again through the surface name on a mesh or 3D face, mostly via
 * PickSurface. A unit scale of 1 or 0.001 is passed to every read and write. Static fields carry
 * the last-used entries from one run to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Modeling3D;
using Autodesk.AutoCAD.EditorInput;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>
/// 土建地形命令簇。
///
/// 入口：建立曲面 → 曲面分析 → 曲面土方 → 曲面着色 → 等高线 → 假山体积；
/// 另有「放坡开挖」——基坑底轮廓一键出坡面网格，有现状地形时算挖填方。
///
/// 1. 曲面写成一个网格对象（SubDMesh）；面数超过上限时按面数目标重采样展示，统计仍按完整三角网。
/// 2. 读回曲面按图元上的曲面名查找。
/// 3. 坐标口径：米（默认）/毫米。
/// </summary>
public static class CivilSurfaceCommands
{
    private const string Prefix = "[地形] ";

    /// <summary>
    /// Builds a triangulated surface from preselected or all candidate entities and writes it as
    /// one mesh. Statistics and the attached quantity record always come from the full
    /// triangulation, while the mesh written to the drawing may be a coarser resample.
    /// </summary>
    public static void Create(FeatureContext context)
    {
        Model3DCommandHelpers.Run(context, Prefix, "建立曲面", (doc, ed) =>
        {
            // The preselection is read before the dialog opens, and everything below uses this
            // captured array.
            var preselected = CaptureImplied(ed);
            using var input = Model3DCommandHelpers.Input(context, Prefix, "QM_JL", "建立曲面",
                ParamField.Text("name", "曲面名称", _lastName),
                ParamField.Choice("unit", "图形单位", "米(m)", "米(m)", "毫米(mm)"),
                ParamField.Choice("filter", "剔除畸形三角形", "是(Yes)", "是(Yes)", "否(No)"),
                ParamField.Number("max_faces", "展示面数上限（0=全部）", _lastMaxFaces, "mm"),
                ParamField.Flag("summary", "图面写统计文字", true));

            // Storing the entries back into the statics makes them the dialog defaults on the next
            // run of this command.
            _lastName = input.Text("name", _lastName);
            var unitScale = UnitScale(input);
            var filter = input.Choice("filter", "是(Yes)/否(No)", "Yes");
            // Zero disables the face limit, because the resample branch below requires
            // _lastMaxFaces > 0.
            _lastMaxFaces = input.Integer("max_faces", _lastMaxFaces);
            var summary = input.Flag("summary", true);

            var sourceIds = preselected;
            var boundary = new List<Point2D>();
            // 若预选里有闭合多段线 → 当「边界」，不参与采样
            if (sourceIds is not null)
            {
                foreach (var id in sourceIds)
                {
                    // Only the first closed polyline that yields at least 3 boundary points is
                    // used; one with fewer points is cleared and the search moves on, and the
                    // break stops at the first usable one.
                    if (CivilSurfaceIO.IsClosedPolyline(doc, id))
                    {
                        var flagged = false;
                        boundary = CivilSurfaceIO.ReadBoundary(doc, id, unitScale, out flagged);
                        if (boundary.Count < 3)
                        {
                            boundary.Clear();
                            continue;
                        }
                        // When the out flag comes back false the ring is still used as the
                        // boundary; the user only gets a notice that it was joined end to start.
                        if (!flagged)
                        {
                            ed.WriteMessage("\n[地形] 边界未闭合，已按选择顺序首尾相连");
                        }
                        sourceIds = sourceIds.Where(s => s != id).ToArray();
                        break;
                    }
                }
                if (boundary.Count >= 3)
                {
                    ed.WriteMessage($"\n{Prefix}已用预选中的闭合多段线作边界（{boundary.Count} 点）");
                }
            }

            // ★ 自动找：没预选时取「全图候选图元」
            if (sourceIds is null)
            {
                // The whole-drawing fallback happens only without a preselection, so in that case
                // there is never a boundary, since boundaries are only looked for among
                // preselected ids.
                sourceIds = CivilSurfaceIO.CollectAllIds(doc);
                ed.WriteMessage($"\n{Prefix}没有预选：自动取全图候选图元 {sourceIds.Length} 个" +
                                "（只想用一部分点，请先选中再运行本命令）");
            }

            var source = CivilSurfaceIO.Collect(doc, sourceIds, unitScale);
            // The description names the boundary this command clips by.
            if (boundary.Count >= 3)
            {
                source.Boundary.Clear();
                source.Boundary.AddRange(boundary);
            }
            foreach (var note in source.Notes)
            {
                ed.WriteMessage("\n  · " + note);
            }
            ed.WriteMessage("\n[地形] " + source.Describe());
            // The boundary is not sampled: its vertices take the height the whole survey gives
            // there (the boundary elevation points the clip note asks for), and a vertex the survey
            // does not cover is left out.
            if (boundary.Count >= 3)
            {
                var whole = TinDelaunay.Build(_lastName, source.Points).Surface;
                foreach (var corner in boundary)
                {
                    var z = whole?.ZAt(corner.X, corner.Y) ?? double.NaN;
                    if (!double.IsNaN(z)) source.Points.Add(new SurveyPoint(corner.X, corner.Y, z));
                }
            }
            // With fewer than 3 points the command ends after the description line, and nothing is
            // written to the drawing.
            if (source.Points.Count < 3)
            {
                return;
            }

            // When filtering is off, TinBuildOptions keeps its own defaults for minimum angle and
            // edge ratio.
            var options = new TinBuildOptions();
            // ★ 剔除畸形三角形：最小角 10°、最大边长比 10
            if (filter == "Yes")
            {
                options.MinAngleDegrees = 10.0;
                options.MaxEdgeRatio = 10.0;
            }
            // The boundary goes in only when it has at least 3 points, so a cleared or never-found
            // boundary becomes null.
            var build = TinDelaunay.Build(
                _lastName, source.Points,
                boundary.Count >= 3 ? boundary : null,
                options);
            foreach (var note in build.Notes)
            {
                ed.WriteMessage("\n  · " + note);
            }
            // A failed build returns before any mesh, record or summary is written.
            if (!build.Ok)
            {
                ed.WriteMessage("\n[地形] 构网失败：" + string.Join("；", build.Notes));
                return;
            }

            var surface = build.Surface;
            ed.WriteMessage("\n[地形] " + surface.Describe());

            // ★ 超过 _lastMaxFaces 三角面：按面数目标反推步长重采样，仅用于展示
            var emitted = surface;
            // The limit is compared against the full triangle count, and the full surface stays
            // the one used for statistics.
            if (_lastMaxFaces > 0 && surface.Triangles.Count > _lastMaxFaces)
            {
                // The step is chosen so the plan area holds about max/2 square cells, which gives
                // roughly max triangles at two per cell. For example, 10000 m² with a limit of
                // 20000 gives sqrt(10000 / 10000) = 1 m. The division is integer division, so
                // Math.Max keeps a limit of 1 from dividing by zero.
                var targetStep = Math.Sqrt(surface.Stats.PlanArea / Math.Max(1, _lastMaxFaces / 2));
                emitted = surface.Resample(targetStep);
                ed.WriteMessage($"\n  三角面 {surface.Triangles.Count} 超过上限 {_lastMaxFaces}：" +
                                $"展示用 {targetStep:F2} m 网格（{emitted.Triangles.Count} 面），统计仍按完整三角网");
            }

            // These figures come from surface, not emitted, so the recorded plan area does not
            // depend on the resampling.
            var stats = surface.Stats;
            var basis = new QuantityRecord
            {
                Type = "Area",
                Unit = "m2",
                Measure = "plan",
                Source = "surface",
                Value = stats.PlanArea,
                ItemName = $"{_lastName}·投影面积",
                Basis = "水平投影面积（清单常用口径）",
                Note = $"坡面面积 {stats.SurfaceArea:F2} m²；坡度系数 {stats.SlopeFactor:F4}；" +
                       $"高程 {stats.MinZ:F2}~{stats.MaxZ:F2} m",
            };
            // The mesh geometry comes from emitted, but the quantity record attached to it carries
            // the full-surface values built above.
            var meshId = CivilSurfaceIO.WriteMesh(doc, emitted, _lastName, unitScale,
                "地形曲面", out var writtenVertices, basis);
            // A null id means the mesh was not created; the command stops before writing the
            // summary text.
            if (meshId.IsNull)
            {
                ed.WriteMessage($"\n{Prefix}网格创建失败（面数 {emitted.Triangles.Count}）");
                return;
            }
            ed.WriteMessage($"\n  已写 1 个网格对象（SubDMesh）：顶点 {writtenVertices}，" +
                            $"三角面 {emitted.Triangles.Count}，图层「地形曲面」");
            if (summary)
            {
                var detailed = surface.Stats;
                var detail = $"{_lastName}\n投影 {detailed.PlanArea:F2} m²｜曲面 {detailed.SurfaceArea:F2} m²" +
                             $"（系数 {detailed.SlopeFactor:F4}）\n高程 {detailed.MinZ:F2}~{detailed.MaxZ:F2} m" +
                             $"｜平均坡度 {detailed.MeanSlopeDegrees:F1}°";
                // The text is anchored left of the surface by 2% of its X extent, at its lowest Y
                // and Z. For X from 0 to 500 that is 0 − 500 × 0.02 = −10. The unit scale is
                // passed along with the anchor.
                CivilSurfaceIO.WriteSummary(doc, detail, detailed.MinX - (detailed.MaxX - detailed.MinX) * 0.02,
                    detailed.MinY, detailed.MinZ, 400.0, unitScale, null);
            }

            ed.WriteMessage("\n  下一步：10.3曲面土方（相对设计标高/两期）或 10.5等高线");
        });
    }

    /// <summary>
    /// Reads back an existing surface, prints its statistics, and can draw contours. An interval of
    /// zero or less silently skips the contours instead of reporting an error.
    /// </summary>
    public static void Analyze(FeatureContext context)
    {
        Model3DCommandHelpers.Run(context, Prefix, "曲面分析", (doc, ed) =>
        {
            var preselected = CaptureImplied(ed);
            using var input = Model3DCommandHelpers.Input(context, Prefix, "QM_FX", "曲面分析",
                ParamField.Choice("unit", "图形单位", "米(m)", "米(m)", "毫米(mm)"),
                ParamField.Flag("contour", "同时生成等高线", false),
                ParamField.Number("interval", "等高距", 1.0, "mm"));

            var unitScale = UnitScale(input);
            var alsoContour = input.Flag("contour", false);
            var interval = input.Number("interval", 1.0);

            var surface = PickSurface(doc, ed, unitScale, out _, preselected);
            if (surface is null)
            {
                return;
            }
            PrintStats(ed, surface);
            if (alsoContour && interval > 0.0)
            {
                // The result is a list of segments. The level count below counts distinct raw Z
                // values, without the rounding that the contour command uses.
                var count = surface.Contours(interval);
                var drawn = CivilSurfaceIO.DrawContours(doc, count, unitScale);
                ed.WriteMessage($"\n  等高线：{drawn} 段（{count.Select(s => s.Z).Distinct().Count()} 条，" +
                                "图层 地形-等高线）");
            }
        });
    }

    /// <summary>
    /// Computes cut and fill either between one surface and a flat design level, or between an
    /// existing and a design surface. The volumes, colouring and zero lines are then reported or
    /// drawn from the shared result.
    /// </summary>
    public static void Earthwork(FeatureContext context)
    {
        Model3DCommandHelpers.Run(context, Prefix, "曲面土方", (doc, ed) =>
        {
            var preselected = CaptureImplied(ed);
            using var input = Model3DCommandHelpers.Input(context, Prefix, "QM_TF", "曲面土方",
                ParamField.Choice("mode", "计算方式", "相对设计标高(Plane)", "相对设计标高(Plane)", "两期曲面(Two)"),
                ParamField.Number("base_z", "设计标高（相对基准）", 0.0, "mm"),
                ParamField.Choice("unit", "图形单位", "米(m)", "米(m)", "毫米(mm)"),
                ParamField.Number("cut_factor", "挖方系数", 1.0, "mm"),
                ParamField.Number("fill_factor", "填方系数", 1.0, "mm"),
                ParamField.Number("grid_step", "两期网格兜底步长", 1.0, "mm"),
                ParamField.Flag("zero_line", "画挖填零线", true),
                ParamField.Flag("colorize", "按挖填着色", true));

            // Choice returns the short key, so any value other than "Two" falls into the
            // design-level branch.
            var mode = input.Choice("mode", "相对设计标高(Plane)/两期曲面(Two)", "Plane");
            var refZ = input.Number("base_z", 0.0);
            var unitScale = UnitScale(input);
            // A factor or step of zero or less falls back to 1.0. For example, a cut factor of
            // −0.5 becomes 1.0, while 1.2 is kept.
            var options = new SurfaceVolumeOptions
            {
                CutFactor = input.Number("cut_factor", 1.0) is var cutFactor && cutFactor > 0 ? cutFactor : 1.0,
                FillFactor = input.Number("fill_factor", 1.0) is var fillFactor && fillFactor > 0 ? fillFactor : 1.0,
                GridStep = input.Number("grid_step", 1.0) is var grid && grid > 0 ? grid : 1.0,
            };
            var drawZero = input.Flag("zero_line", true);
            var colorize = input.Flag("colorize", true);

            SurfaceVolumeResult result;
            if (mode == "Two")
            {
                ed.WriteMessage("\n[地形] 先选**现状**（一期）曲面：");
                // Only this first pick can be satisfied by the preselection; the design surface
                // pick is always prompted, because it passes no preselected ids.
                var cut = PickSurface(doc, ed, unitScale, out _, preselected);
                if (cut is null)
                {
                    return;
                }
                ed.WriteMessage("\n[地形] 再选**设计**（二期）曲面：");
                var fill = PickSurface(doc, ed, unitScale, out var designFaceIds);
                if (fill is null)
                {
                    return;
                }
                result = SurfaceVolume.Between(cut, fill, options);
                if (colorize && designFaceIds.Count > 0)
                {
                    // Equal triangle counts select per-face difference colouring with a 0.05
                    // threshold argument. Otherwise the design faces are coloured against the
                    // existing surface's mean elevation, used as a flat reference.
                    var painted = cut.Triangles.Count == fill.Triangles.Count
                        ? CivilSurfaceIO.ColorizeByDifference(doc, cut, fill, designFaceIds, 0.05)
                        : CivilSurfaceIO.ColorizeByCutFill(doc, fill, designFaceIds, cut.Stats.MeanZ);
                    ed.WriteMessage($"\n  着色 {painted} 个面（红=填 / 蓝=挖 / 黄=基本持平）");
                }
            }
            else
            {
                var surface = PickSurface(doc, ed, unitScale, out var faceIds, preselected);
                if (surface is null)
                {
                    return;
                }
                // The design level is passed as entered and is not multiplied by the unit scale
                // here.
                result = SurfaceVolume.ToPlane(surface, refZ, options);
                if (colorize && faceIds.Count > 0)
                {
                    var painted = CivilSurfaceIO.ColorizeByCutFill(doc, surface, faceIds, refZ);
                    ed.WriteMessage($"\n  着色 {painted} 个面（红=填 / 蓝=挖）");
                }
            }

            ed.WriteMessage($"\n[地形] 土方：" + result.Describe());
            foreach (var note in result.Notes)
            {
                ed.WriteMessage("\n  · " + note);
            }
            // Zero lines are drawn only when requested and present. The "no zero line" notice
            // depends only on the count, so it appears even when drawing was switched off.
            if (drawZero && result.ZeroLines.Count > 0)
            {
                var drawn = CivilSurfaceIO.DrawZeroLines(doc, result.ZeroLines, unitScale);
                ed.WriteMessage($"\n  零线：{drawn} 段（图层 地形-挖填零线）");
            }
            else if (result.ZeroLines.Count == 0)
            {
                ed.WriteMessage("\n  没有零线（整个曲面在基准同一侧）");
            }
        });
    }

    /// <summary>
    /// Recolours the faces of an existing surface, either by elevation or by cut and fill against
    /// an entered base level. It stops when the surface has no face ids to paint.
    /// </summary>
    public static void Colorize(FeatureContext context)
    {
        Model3DCommandHelpers.Run(context, Prefix, "曲面着色", (doc, ed) =>
        {
            var preselected = CaptureImplied(ed);
            using var input = Model3DCommandHelpers.Input(context, Prefix, "QM_ZS", "曲面着色",
                ParamField.Choice("mode", "着色方式", "按高程(Elevation)", "按高程(Elevation)", "按挖填(CutFill)"),
                ParamField.Number("base_z", "基准标高（挖填用）", 0.0, "mm"),
                ParamField.Choice("unit", "图形单位", "米(m)", "米(m)", "毫米(mm)"));

            var mode = input.Choice("mode", "按高程(Elevation)/按挖填(CutFill)", "Elevation");
            var baseZ = input.Number("base_z", 0.0);
            var unitScale = UnitScale(input);

            var surface = PickSurface(doc, ed, unitScale, out var faceIds, preselected);
            if (surface is null || faceIds.Count == 0)
            {
                return;
            }

            // Any mode other than "CutFill" falls back to elevation colouring.
            var painted = mode == "CutFill"
                ? CivilSurfaceIO.ColorizeByCutFill(doc, surface, faceIds, baseZ)
                : CivilSurfaceIO.ColorizeByElevation(doc, surface, faceIds);
            ed.WriteMessage($"\n{Prefix}已着色 {painted} 个面（{(mode == "CutFill" ? "红=填/蓝=挖" : "蓝→红 按高程递减")}）");
        });
    }

    /// <summary>
    /// Draws contour segments at a fixed interval on an existing surface. The interval is checked
    /// before any pick, so a bad value never prompts for a surface.
    /// </summary>
    public static void Contours(FeatureContext context)
    {
        Model3DCommandHelpers.Run(context, Prefix, "等高线", (doc, ed) =>
        {
            var preselected = CaptureImplied(ed);
            using var input = Model3DCommandHelpers.Input(context, Prefix, "QM_DGX", "等高线",
                ParamField.Number("interval", "等高距", 1.0, "mm"),
                ParamField.Choice("unit", "图形单位", "米(m)", "米(m)", "毫米(mm)"));

            var interval = input.Number("interval", 1.0);
            var unitScale = UnitScale(input);
            if (interval <= 0)
            {
                ed.WriteMessage("\n[地形] 等高距必须 > 0");
                return;
            }
            var surface = PickSurface(doc, ed, unitScale, out _, preselected);
            if (surface is null)
            {
                return;
            }
            var contours = surface.Contours(interval);
            if (contours.Count == 0)
            {
                ed.WriteMessage("\n[地形] 没有等高线（曲面太平或等高距太大）");
                return;
            }
            var drawn = CivilSurfaceIO.DrawContours(doc, contours, unitScale);
            // Rounding to 3 decimals merges levels that differ only by floating-point noise.
            // Because contours is non-empty here, First and Last always have an element.
            var levels = contours.Select(c => Math.Round(c.Z, 3)).Distinct().OrderBy(z => z).ToList();
            ed.WriteMessage($"\n{Prefix}等高线：{drawn} 段 / {levels.Count} 条，" +
                            $"标高 {levels.First():F2}~{levels.Last():F2} m，图层「地形-等高线」");
            ed.WriteMessage("\n  提示：线段未连接；需要多段线可在 CAD 里用 PEDIT/JOIN 连接，或直接按段算长度");
        });
    }

    /// <summary>
    /// Reports a rockery volume by one of three routes: a closed mesh, a surface down to a ground
    /// level, or an empirical prism estimate from entered plan area, height and factor. The
    /// estimate mode needs no entity at all.
    /// </summary>
    public static void MeshVolume(FeatureContext context)
    {
        Model3DCommandHelpers.Run(context, Prefix, "假山体积", (doc, ed) =>
        {
            var preselected = CaptureImplied(ed);
            using var input = Model3DCommandHelpers.Input(context, Prefix, "QM_JS", "假山体积",
                ParamField.Choice("mode", "计算方式", "闭合网格(Closed)", "闭合网格(Closed)", "曲面到地面(Plane)", "投影估算(Estimate)"),
                ParamField.Number("base_z", "地面标高", 0.0, "mm"),
                ParamField.Number("plan_area", "投影面积（估算用）", 0.0, "mm"),
                ParamField.Number("height", "高度（估算用）", 0.0, "mm"),
                ParamField.Number("factor", "经验系数", 0.6, "mm"),
                ParamField.Choice("unit", "图形单位", "米(m)", "米(m)", "毫米(mm)"));

            var mode = input.Choice("mode", "闭合网格(Closed)/曲面到地面(Plane)/投影估算(Estimate)", "Closed");
            var baseZ = input.Number("base_z", 0.0);
            var planArea = input.Number("plan_area", 0.0);
            var height = input.Number("height", 0.0);
            var factor = input.Number("factor", 0.6);
            var unitScale = UnitScale(input);

            MeshVolumeResult result;
            if (mode == "Estimate")
            {
                // Only this route uses the entered plan area, height and factor; the other two
                // ignore them.
                result = SurfaceMeshVolume.PrismEstimate(planArea, height, factor);
            }
            else if (mode == "Plane")
            {
                var surface = PickSurface(doc, ed, unitScale, out _, preselected);
                if (surface is null)
                {
                    return;
                }
                result = SurfaceMeshVolume.WithBase(surface, baseZ);
            }
            else
            {
                // Closed mode does not use the captured preselection and always asks for a
                // selection, which may mix meshes and 3D faces.
                var prompt = ed.GetSelection(new PromptSelectionOptions
                {
                    MessageForAdding = "\n[地形] 选择闭合网格（网格 MESH 或一组三维面 3DFACE，可多选）: ",
                });
                if (prompt.Status != PromptStatus.OK)
                {
                    return;
                }
                // These triangles are read straight from the selected ids, so they need no surface
                // name, unlike the other modes.
                var triangles = CivilSurfaceIO.ReadTriangles(doc, prompt.Value.GetObjectIds(), unitScale);
                result = SurfaceMeshVolume.Closed(triangles);
            }

            ed.WriteMessage("\n[地形] 假山/景石体积：" + result.Describe());
            foreach (var note in result.Notes)
            {
                ed.WriteMessage("\n  · " + note);
            }
            // The warning depends on the flag the volume engine sets on the result, not on the
            // mode chosen here.
            if (result.IsEstimate)
            {
                ed.WriteMessage("\n  ⚠ 这是**估算**（方法 " + result.Method + "），不能直接进结算；要精确值请用三维扫描网格或曲面+地面标高");
            }
        });
    }

    /// <summary>
    /// 放坡开挖。
    /// 参数 → 基坑底闭合多段线（预选/全图唯一/点选）→ 现状地形（预选/全图唯一/点选）→ 出坡面网格；
    /// 有现状地形才算挖方、做 daylight 校核；画放坡线和开挖边界。
    /// </summary>
    public static void Grading(FeatureContext context)
        => Model3DCommandHelpers.Run(context, Prefix, "放坡开挖", (doc, ed) =>
        {
            // The preselection is later searched twice, once for the outline polyline and once for
            // a named terrain entity, so a single selection can supply both.
            var preselected = CaptureImplied(ed);
            using var input = Model3DCommandHelpers.Input(context, Prefix, "QM_FP", "放坡开挖",
                ParamField.Number("bottom_z", "坑底标高 (m)", _lastBottomZ, "mm"),
                ParamField.Number("bench_height", "每级坡高 (m)", _lastBenchHeight, "mm"),
                ParamField.Number("slope", "坡率 1:m（m=水平/垂直）", _lastSlope, "mm"),
                ParamField.Number("bench_width", "坡顶平台宽 (m)", _lastBenchWidth, "mm"),
                ParamField.Number("levels", "最多级数", 8, "mm"),
                ParamField.Number("max_distance", "最大水平外扩 (m)", 80, "mm"),
                ParamField.Number("step", "体积采样步长 (m)", 0.5, "mm"),
                ParamField.Choice("unit", "图形单位", "米(m)", "米(m)", "毫米(mm)"),
                ParamField.Flag("draw", "写放坡曲面（网格）", true));

            // Bottom level, bench height, slope and bench width persist across runs. Levels,
            // maximum distance and step restart from 8, 80 and 0.5 every time.
            _lastBottomZ = input.Number("bottom_z", _lastBottomZ);
            _lastBenchHeight = input.Number("bench_height", _lastBenchHeight);
            _lastSlope = input.Number("slope", _lastSlope);
            _lastBenchWidth = input.Number("bench_width", _lastBenchWidth);
            // Math.Max runs before the cast, so the result is at least 1 and fractions are
            // truncated. For example, 2.7 gives 2 and 0.4 gives 1.
            var maxLevels = (int)Math.Max(1, input.Number("levels", 8));
            var maxDistance = input.Number("max_distance", 80);
            var step = input.Number("step", 0.5);
            var unitScale = UnitScale(input);
            var drawSurface = input.Flag("draw", true);

            var outlineId = ResolveOutlineId(doc, ed, preselected);
            if (outlineId.IsNull)
            {
                ed.WriteMessage("\n[地形] 没有可用的闭合多段线，已取消");
                return;
            }
            // An outline picked at the prompt is not checked for closure, so an open polyline
            // arrives here with a false flag and is joined end to start with a notice.
            var outline = CivilSurfaceIO.ReadBoundary(doc, outlineId, unitScale, out var closedFlag);
            if (outline.Count < 3)
            {
                ed.WriteMessage("\n[地形] 轮廓点数不足 3，已取消");
                return;
            }
            if (!closedFlag)
            {
                ed.WriteMessage("\n[地形] 轮廓未闭合，已按选择顺序首尾相连");
            }

            // 现状地形：预选 → 全图唯一曲面 → 点选；没有就只出几何、不算量
            var terrain = ResolveTerrain(doc, ed, preselected, unitScale, out var terrainName, out var terrainNote);
            if (terrainNote is not null)
            {
                ed.WriteMessage("\n[地形] " + terrainNote);
            }
            if (terrain is not null)
            {
                ed.WriteMessage($"\n{Prefix}现状地形「{terrainName}」：{terrain.Triangles.Count} 面");
            }
            else
            {
                ed.WriteMessage("\n[地形] 没有可用地形：只出放坡几何，不算挖填方、不做 daylight 校核");
            }

            // The list holds one bench built from the current entries; the number of levels
            // generated is left to SurfaceGrading together with MaxLevels.
            var benches = new List<GradingBench>
            {
                new GradingBench
                {
                    Height = _lastBenchHeight,
                    Slope = _lastSlope,
                    BenchWidth = _lastBenchWidth,
                },
            };
            var report = SurfaceGrading.Run(terrain, outline, _lastBottomZ, benches,
                new GradingOptions
                {
                    Step = step,
                    MaxDistance = maxDistance,
                    MaxLevels = maxLevels,
                });
            // A missing or empty grading surface stops the command before any ring or mesh is
            // drawn.
            if (report.Surface is null || report.Surface.Triangles.Count == 0)
            {
                ed.WriteMessage("\n[地形] 放坡失败：" + string.Join("；", report.Notes));
                return;
            }
            ed.WriteMessage("\n[地形] " + report.Describe());

            // 几何上下文（线/边界）
            var drawnLines = 0;
            foreach (var ring in report.Rings)
            {
                // Bottom rings are not redrawn. Daylight rings go to the excavation-boundary layer
                // with 1 as the last argument, and every other kind goes to the slope-line layer
                // with 8.
                if (ring.Kind == "Bottom")
                {
                    continue;
                }
                var isBoundary = ring.Kind == "Daylight";
                drawnLines += CivilSurfaceIO.DrawRing(doc, ring.Points, ring.Z, unitScale,
                    isBoundary ? "地形-开挖边界" : "地形-放坡线",
                    isBoundary ? 1 : 8);
            }
            // The boundary figure is the number of daylight points, not a line count.
            ed.WriteMessage($"\n  坡线/平台线 {drawnLines} 条（图层「地形-放坡线」）" +
                            $"，开挖边界 {report.DayLight.Count} 点（图层「地形-开挖边界」）");

            // 曲面产出
            if (drawSurface)
            {
                // The message for a null volume says no terrain was given; in that case the
                // recorded value is 0.
                var volume = report.Volume;
                var basis = new QuantityRecord
                {
                    Type = "Volume",
                    Unit = "m3",
                    Measure = "volume",
                    Source = "grading",
                    Value = volume?.Cut ?? 0.0,
                    ItemCode = "010101003",
                    ItemName = "挖基坑土方",
                    Basis = "设计面（坑底+坡面+平台）到现状地形，网格采样",
                    Note = volume is null ? "无现状地形：只出几何，未算量"
                        : $"填方 {volume.Fill:F2} m³（{volume.FillArea:F2} m²）" +
                          $"；采样步长 {step:F2} m（精度约 1%）",
                };
                // The mesh name is the same fixed string on every run, unlike the user-chosen name
                // in the surface build command.
                var surfaceId = CivilSurfaceIO.WriteMesh(doc, report.Surface, "放坡开挖", unitScale,
                    "地形曲面", out var vertices, basis);
                if (!surfaceId.IsNull)
                {
                    ed.WriteMessage($"\n  已写放坡曲面：1 个网格对象，顶点 {vertices} / 三角面 {report.Surface.Triangles.Count}");
                }
            }

            // The volume lines are printed whether or not the mesh was written.
            if (report.Volume is not null)
            {
                ed.WriteMessage($"\n  挖方 {report.Volume.Cut:F2} m³（{report.Volume.CutArea:F2} m²）" +
                                $"｜填方 {report.Volume.Fill:F2} m³（{report.Volume.FillArea:F2} m²）" +
                                $"\n  挖方口径：设计面（坑底+坡面+平台）到现状地形，按 {step:F2} m 网格采样" +
                                $"（精度约 1%）");
            }
            // At most the first five notes are shown.
            foreach (var note in report.Notes.Take(5))
            {
                ed.WriteMessage("\n  · " + note);
            }
        });

    /// <summary>
    /// Finds the pit outline: the first closed polyline in the preselection, otherwise the only
    /// closed polyline in the drawing, otherwise a prompt. A cancelled prompt returns
    /// ObjectId.Null.
    /// </summary>
    private static ObjectId ResolveOutlineId(Document doc, Editor ed, ObjectId[]? preselected)
    {
        if (preselected is not null)
        {
            foreach (var id in preselected)
            {
                if (CivilSurfaceIO.IsClosedPolyline(doc, id))
                {
                    return id;
                }
            }
        }
        var outlines = CivilSurfaceIO.FindClosedPolylines(doc);
        if (outlines.Count == 1)
        {
            ed.WriteMessage("\n[地形] 图里只有 1 条闭合多段线，自动作为坑底轮廓");
            return outlines[0];
        }
        // The prompt text depends on how many closed polylines exist. With none or several, the
        // user is asked in either case.
        var prompt = new PromptEntityOptions(outlines.Count > 1
            ? $"\n{Prefix}图里有 {outlines.Count} 条闭合多段线，选择基坑底轮廓: "
            : "\n[地形] 选择基坑底轮廓（闭合多段线）: ");
        prompt.SetRejectMessage("\n需要闭合多段线");
        prompt.AddAllowedClass(typeof(Polyline), false);
        var result = ed.GetEntity(prompt);
        return result.Status == PromptStatus.OK ? result.ObjectId : ObjectId.Null;
    }

    /// <summary>
    /// 现状地形解析：预选里的曲面 → 图上唯一曲面 → 点选（回车=不用地形）。
    /// note 只为提示用户，不算错误。
    /// </summary>
    private static TinSurface? ResolveTerrain(Document doc, Editor ed, ObjectId[]? preselected,
        double unitScale, out string? name, out string? note)
    {
        // The name is first set by the selection lookup and is overwritten or cleared on every
        // later path, so callers never see a stale value.
        note = null;
        var fromSelection = ReadTerrainFromSelection(doc, preselected, unitScale, out name);
        if (fromSelection is not null)
        {
            return fromSelection;
        }

        var names = CivilSurfaceIO.ListSurfaceNames(doc);
        if (names.Count == 0)
        {
            name = null;
            note = "图上没有曲面（要先有现状地形才做 daylight 与挖填方）";
            return null;
        }
        if (names.Count == 1)
        {
            name = names[0];
            note = $"图里只有一张曲面「{name}」，自动作为现状地形";
            // The note is set before reading, so the caller shows it even if ReadSurface comes
            // back null.
            return CivilSurfaceIO.ReadSurface(doc, name, out _, unitScale);
        }

        var prompt = new PromptEntityOptions($"\n{Prefix}图里有 {names.Count} 张曲面，选择现状地形（回车=不用地形）: ")
        {
            AllowNone = true,
        };
        prompt.SetRejectMessage("\n需要网格（MESH）或三维面（3DFACE）");
        prompt.AddAllowedClass(typeof(SubDMesh), false);
        prompt.AddAllowedClass(typeof(Face), false);
        var result = ed.GetEntity(prompt);
        // Pressing Enter (AllowNone) or cancelling both end here as "no terrain", with a note
        // telling the user it was not used.
        if (result.Status != PromptStatus.OK)
        {
            note = $"有 {names.Count} 张曲面但你没选地形，按「无地形」处理（不算量）";
            return null;
        }
        string? pickedName = null;
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            if (tr.GetObject(result.ObjectId, OpenMode.ForRead) is Entity entity)
            {
                pickedName = CivilSurfaceIO.NameOf(entity);
            }
            tr.Commit();
        }
        // A picked entity without a surface name returns null with no note, and name is left as
        // set by the selection lookup.
        if (string.IsNullOrWhiteSpace(pickedName))
        {
            return null;
        }
        name = pickedName;
        return CivilSurfaceIO.ReadSurface(doc, pickedName!, out _, unitScale);
    }

    /// <summary>预选里的曲面（网格或三维面）→ 按曲面名读回。</summary>
    private static TinSurface? ReadTerrainFromSelection(Document doc, ObjectId[]? ids,
        double unitScale, out string? name)
    {
        // Only the first mesh or 3D face with a non-blank surface name counts; other preselected
        // entities are skipped. The name is read inside a committed read transaction before
        // ReadSurface is called.
        name = null;
        if (doc is null || ids is null || ids.Length == 0)
        {
            return null;
        }
        string? foundName = null;
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            foreach (var id in ids)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity entity)
                {
                    continue;
                }
                if (entity is not SubDMesh && entity is not Face)
                {
                    continue;
                }
                var surfaceName = CivilSurfaceIO.NameOf(entity);
                if (string.IsNullOrWhiteSpace(surfaceName))
                {
                    continue;
                }
                foundName = surfaceName;
                break;
            }
            tr.Commit();
        }
        if (string.IsNullOrWhiteSpace(foundName))
        {
            return null;
        }
        name = foundName;
        return CivilSurfaceIO.ReadSurface(doc, foundName!, out _, unitScale);
    }

    /// <summary>取预选集；没有预选时返回 null。</summary>
    internal static ObjectId[]? CaptureImplied(Editor ed)
    {
        // A successful but empty selection is also turned into null, so callers only need one null
        // check.
        var selection = ed.SelectImplied();
        if (selection.Status == PromptStatus.OK && selection.Value is not null && selection.Value.Count > 0)
        {
            return selection.Value.GetObjectIds();
        }
        return null;
    }

    /// <summary>
    /// Maps the unit choice to a factor. The "mm" key, in any case, gives 0.001 and anything else
    /// gives 1.0. A drawing value of 2500 mm times 0.001 is 2.5 m.
    /// </summary>
    internal static double UnitScale(ParamInput input)
    {
        var unit = input.Choice("unit", "米(m)/毫米(mm)", "m");
        return string.Equals(unit, "mm", StringComparison.OrdinalIgnoreCase) ? 0.001 : 1.0;
    }

    /// <summary>
    /// 选曲面的统一入口：预选优先 → 没有就提示选中（网格 (SubDMesh) 或一组三维面）。
    /// </summary>
    internal static TinSurface? PickSurface(Document doc, Editor ed, double unitScale,
        out List<ObjectId> faceIds, ObjectId[]? preselected = null)
    {
        // faceIds starts empty so every early return hands back an empty list; on success
        // ReadSurface replaces it.
        faceIds = new List<ObjectId>();

        // Nothing is picked at all if the drawing holds no named surface.
        var existingNames = CivilSurfaceIO.ListSurfaceNames(doc);
        if (existingNames.Count == 0)
        {
            ed.WriteMessage("\n[地形] 图上没有曲面（先用 10.1建立曲面）");
            return null;
        }
        var objectId = ObjectId.Null;
        // The first preselected mesh or 3D face is taken even if it carries no surface name. In
        // that case the command fails below with a message rather than trying the next entity.
        if (preselected is not null && preselected.Length > 0)
        {
            using var tr = doc.Database.TransactionManager.StartTransaction();
            foreach (var id in preselected)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is Entity entity)
                {
                    if (entity is SubDMesh || entity is Face)
                    {
                        objectId = id;
                        break;
                    }
                }
            }
            tr.Commit();
        }

        if (objectId.IsNull)
        {
            // The prompt lists at most six existing surface names.
            var prompt = new PromptEntityOptions($"\n{Prefix}选择曲面（点网格或任一三角面；已有：{string.Join("、", existingNames.Take(6))}）: ");
            prompt.SetRejectMessage("\n需要网格（MESH）或三维面（3DFACE）");
            prompt.AddAllowedClass(typeof(SubDMesh), false);
            prompt.AddAllowedClass(typeof(Face), false);
            var result = ed.GetEntity(prompt);
            if (result.Status != PromptStatus.OK)
            {
                return null;
            }
            objectId = result.ObjectId;
        }

        string? surfaceName = null;
        var fromMesh = false;
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            if (tr.GetObject(objectId, OpenMode.ForRead) is Entity entity)
            {
                surfaceName = CivilSurfaceIO.NameOf(entity);
                // The mesh-or-faces distinction only changes the wording of the read-back message.
                fromMesh = entity is SubDMesh;
            }
            tr.Commit();
        }
        if (string.IsNullOrWhiteSpace(surfaceName))
        {
            ed.WriteMessage("\n[地形] 这个图元没有曲面标记（不是本插件建的）");
            return null;
        }

        // The surface is looked up by name, so the picked entity only supplies the name. The face
        // ids returned are those that ReadSurface finds under that name.
        var surface = CivilSurfaceIO.ReadSurface(doc, surfaceName!, out faceIds, unitScale);
        if (surface is null)
        {
            ed.WriteMessage($"\n{Prefix}曲面「{surfaceName}」读不回来（图元被删了？）");
            return null;
        }
        ed.WriteMessage(fromMesh
            ? $"\n{Prefix}读回曲面「{surfaceName}」：网格 1 个对象，{surface.Vertices.Count} 顶点 / {surface.Triangles.Count} 面"
            : $"\n{Prefix}读回曲面「{surfaceName}」：{faceIds.Count} 个三维面");
        return surface;
    }

    /// <summary>
    /// Prints the surface statistics to the command line. SlopeBands is indexed in parallel with
    /// SlopeBandNames, so both must have the same length.
    /// </summary>
    internal static void PrintStats(Editor ed, TinSurface surface)
    {
        var stats = surface.Stats;
        ed.WriteMessage("\n[地形] " + surface.Describe());
        ed.WriteMessage($"\n  投影面积 {stats.PlanArea:F2} m²｜曲面面积 {stats.SurfaceArea:F2} m²" +
                        $"｜坡度系数 {stats.SlopeFactor:F4}（园林按坡面算时乘它）");
        ed.WriteMessage($"\n  高程 {stats.MinZ:F2}~{stats.MaxZ:F2} m（均值 {stats.MeanZ:F2}）" +
                        $"｜平均坡度 {stats.MeanSlopeDegrees:F1}°（最大 {stats.MaxSlopeDegrees:F1}°）");
        ed.WriteMessage("\n  坡度分级：" + string.Join("、",
            TinSurfaceStats.SlopeBandNames.Select((name, i) => $"{name} {stats.SlopeBands[i]:F1} m²")));
    }

    // 最近一次参数
    private static string _lastName = "地形曲面";
    private static bool _lastColorize = true;
    /// <summary>
    /// These statics are shared by every call in the session and are not saved with the drawing.
    /// </summary>
    private static int _lastMaxFaces = 20000;

    // 放坡开挖的上次参数
    private static double _lastBottomZ = -6.0;
    private static double _lastBenchHeight = 3.0;
    private static double _lastSlope = 1.5;
    private static double _lastBenchWidth = 1.5;
}
