/*
 * Runs the municipal pipe-trench takeoff. It reads trench parameters from a dialog into
 * session-wide static fields, picks an existing-ground TIN, and scans the drawing for pipe and
 * manhole components. TryBuildPipe turns each pipe into a TrenchPipe in metres, and each manhole
 * is attached to the nearest pipe within a distance limit. TrenchEarthwork.Run computes sections
 * for each pipe against a terrain sampler that converts metres back to drawing units. Results are
 * printed, summed by Merge and optionally written as a quantity-tagged mesh by WriteTrenchMesh.
 * The static fields must be refreshed from the dialog before TryBuildPipe runs, because it reads
 * them as per-pipe defaults.
 */
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using CadQuantityTakeoffToolbox.Features.Civil;
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

/// <summary>
/// 管道沟槽土方：沿管线按里程采样，用现状地形取每个桩号的地面标高，
/// 求断面（放坡两腰 + 砂垫层 / 工作面 + 基础 + 沟底宽），
/// 体积 = 断面积 × 里程差，检查井按所在管线一并计入。
/// </summary>
internal static class MunicipalTrenchCommands
{
    private const string Prefix = "[市政] ";

    // 口径参数（会话内记住上次输入）
    private static double _slope = 0.33;
    private static double _startDepth = 1.5;
    private static double _workingSpace = 0.3;
    private static double _sandExtra = 0.2;
    private static double _deduct = 0.2;
    private static double _step = 2.0;
    private static double _sandThickness = 0.2;
    private static bool _writeMesh = true;

    /// <summary>同槽系数（1=不合槽）。</summary>
    private static double _coexist = 1.0;

    /// <summary>
    /// Sand width, foundation thickness and bottom width start at 0, which the dialog labels as
    /// automatic or none. TryBuildPipe uses them only when a component's Props lack their own
    /// value.
    /// </summary>
    private static double _sandWidth;
    private static double _foundation;
    private static double _bottomWidth;

    /// <summary>检查井位单侧工作面。</summary>
    private static double _manholeSpace = 0.3;

    /// <summary>分层回填「层名:厚」，末层 0 厚表示到地面。</summary>
    private static string _layerSpec = string.Empty;

    /// <summary>
    /// Runs the whole pipeline inside the helper's command wrapper. It returns early with a message
    /// when there is no terrain, no pipe component, or no pipe that could be built.
    /// </summary>
    public static void Run(FeatureContext context)
    {
        Model3DCommandHelpers.Run(context, Prefix, "管道沟槽土方", (doc, ed) =>
        {
            // The dialog object is disposed at the end of the lambda. Its initial values are the
            // current static fields, so each run offers the last inputs as defaults.
            using var input = Model3DCommandHelpers.Input(context, Prefix, "GWTWF", "管道沟槽土方", new ParamField[]
            {
                ParamField.Choice("baseline", "构件标高基准", "管中心(Center)", new[] { "管中心(Center)", "管内底(Invert)" }),
                ParamField.Choice("unit", "图纸单位（老构件兜底）", "毫米(mm)", new[] { "毫米(mm)", "米(m)" }),
                ParamField.Number("slope", "放坡系数 1:m（0=直槽）", _slope, "mm"),
                ParamField.Number("start_depth", "放坡起点深 (m)", _startDepth, "mm"),
                ParamField.Number("space", "无垫层单侧工作面 (m)", _workingSpace, "mm"),
                ParamField.Number("sand_extra", "垫层每边放宽 (m)", _sandExtra, "mm"),
                ParamField.Number("deduct", "回填扣管阈值 (m)", _deduct, "mm"),
                ParamField.Number("step", "断面间距 (m)", _step, "mm"),
                ParamField.Number("sand_thickness", "砂垫层厚 (m，0=无)", _sandThickness, "mm"),
                ParamField.Number("sand_width", "砂垫层宽 (m，0=自动)", _sandWidth, "mm"),
                ParamField.Number("foundation", "基础厚 (m，0=无)", _foundation, "mm"),
                ParamField.Number("bottom_width", "沟底宽 (m，0=按垫层/工作面)", _bottomWidth, "mm"),
                ParamField.Number("coexist", "同槽系数（1=不合槽；2管0.9/3管0.8）", _coexist, "mm"),
                ParamField.Number("manhole_ws", "井位单侧工作面 (m)", _manholeSpace, "mm"),
                ParamField.Text("layers", "分层回填（层名:厚，末层 0=到地面）", _layerSpec),
                ParamField.Flag("mesh", "生成三维沟槽面", _writeMesh)
            });

            var baseline = input.Choice("baseline", "管中心(Center)/管内底(Invert)", "Center");
            // This fallback scale applies only to components whose own Unit is neither millimeter
            // nor meter (see ScaleOf). Choosing "mm" gives 0.001, and anything else gives 1.0.
            var unitScale = string.Equals(input.Choice("unit", "米(m)/毫米(mm)", "m"),
                "mm",
                StringComparison.OrdinalIgnoreCase)
                ? 0.001
                : 1.0;

            // Writing the answers back into the static fields is what makes them persist for the
            // next run in the same session. It is also what TryBuildPipe reads as defaults.
            _slope = input.Number("slope", _slope);
            _startDepth = input.Number("start_depth", _startDepth);
            _workingSpace = input.Number("space", _workingSpace);
            _sandExtra = input.Number("sand_extra", _sandExtra);
            _deduct = input.Number("deduct", _deduct);
            _step = input.Number("step", _step);
            _sandThickness = input.Number("sand_thickness", _sandThickness);
            _sandWidth = input.Number("sand_width", _sandWidth);
            _foundation = input.Number("foundation", _foundation);
            _bottomWidth = input.Number("bottom_width", _bottomWidth);
            _coexist = input.Number("coexist", _coexist);
            _manholeSpace = input.Number("manhole_ws", _manholeSpace);
            _layerSpec = input.Text("layers", _layerSpec);
            _writeMesh = input.Flag("mesh", _writeMesh);
            var useInvert = string.Equals(baseline, "Invert", StringComparison.OrdinalIgnoreCase);

            // —— 现状地形（选一张曲面，用来按桩号取地面标高）——
            var terrain = ResolveTerrain(doc, ed);
            // A null terrain covers three cases: no surfaces at all, a cancelled pick, or a picked
            // entity without a surface name.
            if (terrain == null)
            {
                ed.WriteMessage("\n[市政] 没有可用的现状地形：先用 土建 → 地形曲面 → 10.1 建立曲面");
                return;
            }
            ed.WriteMessage($"\n{Prefix}现状地形：{terrain.Triangles.Count} 面（只用于取每个桩号的地面标高）");

            // —— 构件 ——
            var items = Model3DCommandHelpers.Scan(doc, "CADQTO_MUNICIPAL");
            // Kind is matched case-insensitively. Scanned components of any other kind are
            // ignored.
            var pipes = items.Where(item => string.Equals(item.Component.Kind, "pipe", StringComparison.OrdinalIgnoreCase)).ToList();
            var manholes = items.Where(item => string.Equals(item.Component.Kind, "manhole", StringComparison.OrdinalIgnoreCase)).ToList();
            if (pipes.Count == 0)
            {
                ed.WriteMessage("\n[市政] 图上没有市政管道（先用 4.2 管道建模）");
                return;
            }

            // Only the coexist factor and the manhole working space are normalised here. The other
            // values reach the rule exactly as typed.
            var rule = new TrenchRule
            {
                SlopeRatio = _slope,
                SlopeStartDepth = _startDepth,
                WorkingSpace = _workingSpace,
                SandWidthExtra = _sandExtra,
                DeductPipeDiameter = _deduct,
                // 同槽系数：≤0 按 1（不合槽）
                CoexistFactor = _coexist <= 0 ? 1.0 : _coexist,
                // 井位单侧工作面，负值按 0
                ManholeWorkingSpace = Math.Max(0.0, _manholeSpace)
            };
            var options = new TrenchOptions { SampleStep = _step };
            ed.WriteMessage($"\n{Prefix}{rule.Describe()}｜标高按{(useInvert ? "管内底" : "管中心")}｜断面间距 {_step:F2} m");
            ed.WriteMessage($"\n  管道 {pipes.Count} 条，检查井 {manholes.Count} 座");

            var layers = TrenchEarthwork.ParseLayers(_layerSpec);
            var parsed = new List<(Model3DComponent Comp, TrenchPipe Pipe, double Scale)>();
            foreach (var item in pipes)
            {
                // A pipe that cannot be built is reported by its code and the reason, then left
                // out of all totals. Skipping it does not stop the other pipes.
                if (!TryBuildPipe(item.Component, unitScale, useInvert, out var pipe, out var scale, out var why))
                {
                    ed.WriteMessage($"\n  · {item.Component.Code}：{why}（已跳过）");
                    continue;
                }
                pipe.Layers = layers.Select(layer => new TrenchLayer
                {
                    Name = layer.Name,
                    ItemCode = layer.ItemCode,
                    Thickness = layer.Thickness,
                    SurroundsPipe = layer.SurroundsPipe,
                    Basis = layer.Basis
                }).ToList();
                parsed.Add((item.Component, pipe, scale));
            }
            if (parsed.Count == 0)
            {
                ed.WriteMessage("\n[市政] 没有可计算的管道");
                return;
            }

            // 井和管道同一条里程轴：只认走得出管线的井，坐标单位按管道折算后再归到各条管上。
            var assigned = 0;
            // d receives, through ref, the distance ProjectStation reports for the manhole. The
            // nearest pipe is chosen by comparing that value, and the same variable is reused for
            // every pipe and every manhole.
            var d = 0.0;
            foreach (var item in manholes)
            {
                var comp = item.Component;
                var best = -1;
                var bestDist = double.MaxValue;
                // Manhole coordinates use the manhole's own unit scale, so they land in metres
                // like the pipe paths they are compared with.
                var nodeScale = ScaleOf(comp, unitScale);
                for (var i = 0; i < parsed.Count; i++)
                {
                    var sta = TrenchEarthwork.ProjectStation(parsed[i].Pipe,
                        comp.OriginX * nodeScale, comp.OriginY * nodeScale, ref d);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = i;
                    }
                }

                // The acceptance radius is twice the nearest pipe's outer diameter, but never less
                // than 2 m. For example, OD 1.2 m gives 2.4 m, while OD 0.6 m gives 2.0 m.
                var maxDist = Math.Max(2.0, best >= 0 ? parsed[best].Pipe.OuterDiameter * 2.0 : 2.0);
                if (best < 0 || bestDist > maxDist)
                {
                    continue;
                }

                // Plan sizes are taken from the manhole diameter with a 0.3 m floor in both
                // directions. A missing base elevation stays null instead of becoming 0.
                parsed[best].Pipe.Manholes.Add(new TrenchManhole
                {
                    Code = comp.Code,
                    X = comp.OriginX * nodeScale,
                    Y = comp.OriginY * nodeScale,
                    AlongSize = Math.Max(0.3, comp.Diameter * nodeScale),
                    AcrossSize = Math.Max(0.3, comp.Diameter * nodeScale),
                    BottomZ = comp.BaseElevation.HasValue ? comp.BaseElevation.Value * nodeScale : null
                });
                assigned++;
            }
            if (assigned < manholes.Count)
            {
                ed.WriteMessage($"\n  · {manholes.Count - assigned} 座井没归到任何管道（距管线太远），未计入沟槽");
            }

            // grand starts empty and collects only pipes that produced sections. MaxDepth is taken
            // as the largest value, not a sum.
            var grand = new TrenchResult();
            var skipped = 0;
            foreach (var one in parsed)
            {
                var pipe = one.Pipe;
                var scale = one.Scale; // 把水平坐标折成米
                // The sampler receives coordinates in metres, divides them by scale to query the
                // drawing-unit surface, and scales the height back to metres. For example, with
                // scale 0.001, x = 12.5 m queries 12500, and a surface z of 45000 returns 45.0.
                // NaN, meaning no surface at that point, is passed through unscaled.
                var result = TrenchEarthwork.Run(
                    // 管道坐标已折成米：先折回图纸单位取地面标高，再折成米
                    (x, y) =>
                    {
                        var z = terrain.ZAt(x / scale, y / scale);
                        return double.IsNaN(z) ? z : z * scale;
                    }, pipe, rule, options);
                // A run with no sections counts as skipped, and its notes are printed as the
                // reason. Such a pipe adds nothing to the totals and gets no mesh.
                if (result.Sections.Count == 0)
                {
                    ed.WriteMessage($"\n  · {one.Comp.Code}：{string.Join("；", result.Notes)}（已跳过）");
                    skipped++;
                    continue;
                }
                ed.WriteMessage($"\n{Prefix}{one.Comp.Code}：{result.Describe()}");
                // At most 12 segment lines and 3 notes are printed per pipe, to keep the command
                // line short. Merge still receives all segments.
                foreach (var seg in result.Segments.Take(12))
                {
                    ed.WriteMessage($"\n    {seg.Describe()}");
                }
                if (result.Segments.Count > 12)
                {
                    ed.WriteMessage($"\n    … 另有 {result.Segments.Count - 12} 段（见 CSV/明细）");
                }
                foreach (var v in result.Notes.Take(3))
                {
                    ed.WriteMessage($"\n    · {v}");
                }

                // Merge runs before the optional mesh, so totals do not depend on whether the mesh
                // is written.
                Merge(grand, result);
                if (_writeMesh)
                {
                    WriteTrenchMesh(doc, one.Comp.Code, result, one.Scale, ed);
                }
            }

            ed.WriteMessage($"\n{Prefix}── 合计 ──");
            ed.WriteMessage($"\n  沟槽长度 {grand.TotalLength:F2} m｜挖方 {grand.Cut:F2} m³"
                + $"（其中井身 {grand.ManholeCut:F2} m³）");
            ed.WriteMessage($"\n  砂垫层 {grand.Sand:F2} m³｜基础 {grand.Foundation:F2} m³"
                + $"｜管道占 {grand.Pipe:F2} m³｜回填 {grand.Backfill:F2} m³"
                + $"｜余土 {grand.Surplus:F2} m³");
            ed.WriteMessage($"\n  最大槽深 {grand.MaxDepth:F2} m"
                + (skipped > 0 ? $"｜{skipped} 条管未出量" : ""));
            if (grand.Layers.Count > 0)
            {
                ed.WriteMessage("\n  ── 分层回填 ──");
                foreach (var layer in grand.Layers)
                {
                    ed.WriteMessage($"\n  {layer.Name,-14} {layer.Volume,10:F2} m³"
                        + (string.IsNullOrWhiteSpace(layer.ItemCode) ? "" : $"（{layer.ItemCode}）"));
                }

                // 分层量按层带梯形算，和回填总量的扣减口径不同，差几个百分点是预期；超过 3% 才提示。
                var layered = grand.Layers.Sum(layer => layer.Volume);
                var gap = Math.Abs(layered - grand.Backfill);
                // The Backfill guard avoids dividing by zero. For example, layers summing to 103.5
                // m³ against 100 m³ of backfill give 3.5% and trigger the message, while 102 m³
                // does not.
                if (grand.Backfill > 1e-6 && gap / grand.Backfill > 0.03)
                {
                    ed.WriteMessage($"\n  · 分层合计 {layered:F2} 与回填总量 {grand.Backfill:F2} 差 {gap:F2} m³"
                        + $"（{gap / grand.Backfill:P1}）"
                        + "：层带按梯形算，垫层/基础宽度不同会带来小差，超过 3% 请核对层厚");
                }
            }
            ed.WriteMessage("\n  口径：断面积 × 长度（平均断面法）；井按实（井边到井边剔除，井身按基坑棱台单算）");
        });
    }

    /// <summary>构件 JSON → TrenchPipe（实际单位，坐标按 scale 折成米）。</summary>
    private static bool TryBuildPipe(Model3DComponent component, double fallbackScale, bool useInvert,
        out TrenchPipe pipe, out double scale, out string error)
    {
        // The out parameters get placeholder values so that the early returns compile. Callers
        // read pipe only when the method returns true.
        pipe = null!;
        error = null!;
        // Every coordinate and thickness below is multiplied by this scale, so the TrenchPipe is
        // expressed in metres.
        scale = ScaleOf(component, fallbackScale);
        var od = component.Diameter * scale;
        // A zero or negative diameter rejects the component before any path is read.
        if (od <= 1e-9)
        {
            error = "外径为 0";
            return false;
        }

        // 中心线（管中心标高；用户选了管内底就整线抬半管径）
        var path = new List<(double X, double Y, double Z)>();
        if (component.HasPath)
        {
            foreach (var point in component.PathPoints!)
            {
                // Path points with fewer than three ordinates are dropped individually. The pipe
                // fails only if fewer than two points remain.
                if (point == null || point.Length < 3)
                {
                    continue;
                }
                path.Add((point[0] * scale, point[1] * scale, point[2] * scale));
            }
        }
        else if (component.StartPoint != null && component.EndPoint != null
                 && component.StartPoint.Length >= 3 && component.EndPoint.Length >= 3)
        {
            // 没有 pipe_path（老构件）：直线两端，槽按直段算
            path.Add((component.StartPoint[0] * scale, component.StartPoint[1] * scale, component.StartPoint[2] * scale));
            path.Add((component.EndPoint[0] * scale, component.EndPoint[1] * scale, component.EndPoint[2] * scale));
        }
        // Fewer than two points cannot form a centreline. This covers an empty path as well as
        // missing or short start and end points.
        if (path.Count < 2)
        {
            error = "没有中心线";
            return false;
        }

        // 管内底标高 → 管中心标高
        if (useInvert)
        {
            // Each point is raised by half the outer diameter. For example, an invert of 10.00 m
            // with OD 0.6 m becomes a centre elevation of 10.30 m.
            for (var i = 0; i < path.Count; i++)
            {
                path[i] = (path[i].X, path[i].Y, path[i].Z + od * 0.5);
            }
        }

        // Per-component Props values take precedence over the dialog defaults for sand, foundation
        // and bottom width. Props are in the component's unit; the dialog values are already metres.
        pipe = new TrenchPipe
        {
            Code = component.Code,
            OuterDiameter = od,
            SandThickness = PropOr(component, "sand_thickness", _sandThickness / scale) * scale,
            SandWidth = PropOr(component, "sand_width", _sandWidth / scale) * scale,
            FoundationThickness = PropOr(component, "foundation_thickness", _foundation / scale) * scale,
            BottomWidth = PropOr(component, "trench_bottom_width", _bottomWidth / scale) * scale,
            Path = path
        };
        return true;
    }

    private static double ScaleOf(Model3DComponent component, double fallbackScale)
    {
        // The null-conditional lets a null component fall through to the fallback scale. The unit
        // names are matched case-insensitively.
        var unit = component?.Unit;
        if (string.Equals(unit, "millimeter", StringComparison.OrdinalIgnoreCase))
        {
            return 0.001;
        }
        if (string.Equals(unit, "meter", StringComparison.OrdinalIgnoreCase))
        {
            return 1.0;
        }
        return fallbackScale;
    }

    /// <summary>构件 Props 里的可选数值字段（老构件没有就走默认）。</summary>
    private static double PropOr(Model3DComponent component, string key, double fallback)
    {
        // Parsing uses the invariant culture, so "0.25" reads the same under any locale. A missing
        // key, a null Props dictionary or unparsable text all return the fallback.
        return component.Props != null && component.Props.TryGetValue(key, out var text)
               && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;
    }

    /// <summary>选现状地形曲面（TIN）。只有一张就直接用；多张时让用户点。</summary>
    private static TinSurface? ResolveTerrain(Document doc, Editor ed)
    {
        // With no surfaces the method returns null without prompting, which the caller reports as
        // no terrain.
        var names = CivilSurfaceIO.ListSurfaceNames(doc);
        if (names.Count == 0)
        {
            return null;
        }

        if (names.Count == 1)
        {
            ed.WriteMessage($"\n{Prefix}图里只有一张曲面「{names[0]}」，自动作为现状地形");
            return CivilSurfaceIO.ReadSurface(doc, names[0], out _);
        }

        // The pick is limited to SubDMesh and Face entities, which matches the reject message.
        var options = new PromptEntityOptions($"\n{Prefix}图里有 {names.Count} 张曲面，选择现状地形: ");
        options.SetRejectMessage("\n需要网格（MESH）或三维面（3DFACE）");
        options.AddAllowedClass(typeof(SubDMesh), false);
        options.AddAllowedClass(typeof(Face), false);
        var result = ed.GetEntity(options);
        if (result.Status != PromptStatus.OK)
        {
            return null;
        }

        string? name = null;
        // The transaction only reads the picked entity to get its surface name. The surface itself
        // is read afterwards, outside the transaction.
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            if (tr.GetObject(result.ObjectId, OpenMode.ForRead, false) is Entity entity)
            {
                name = CivilSurfaceIO.NameOf(entity);
            }

            tr.Commit();
        }
        // An entity whose name is blank yields null, the same as a cancelled pick.
        return string.IsNullOrWhiteSpace(name) ? null : CivilSurfaceIO.ReadSurface(doc, name!, out _);
    }

    private static void WriteTrenchMesh(Document doc, string code, TrenchResult result, double unitScale, Editor ed)
    {
        // The mesh is built from the computed result, not the drawing. With no triangles nothing
        // is written and no quantities are attached.
        var triangles = TrenchEarthwork.BuildSurfaceTriangles(result);
        if (triangles.Count == 0)
        {
            return;
        }

        var surface = TinSurface.FromTriangles("沟槽-" + code, triangles);
        if (surface == null || surface.Triangles.Count == 0)
        {
            return;
        }

        // 挖方 = 断面积 × 长度；
        // 回填 = 挖方 − 垫层 − 基础 − 管道（管径 ≥ 阈值才扣，见 TrenchRule.DeductPipeDiameter）。
        var quantities = new List<QuantityRecord>
        {
            new()
            {
                // Cut, backfill and surplus are always attached, even when zero. Sand and layers
                // are added only when positive.
                Type = "Volume", Unit = "m3", Measure = "volume", Source = "trench",
                Value = result.Cut, ItemCode = "040101002", ItemName = "挖沟槽土方",
                Basis = "断面积 × 长度（平均断面法）；井按棱台单算后并入",
                Note = $"含井身 {result.ManholeCut:F2} m³；最大槽深 {result.MaxDepth:F2} m"
            },
            new()
            {
                Type = "Volume", Unit = "m3", Measure = "volume", Source = "trench",
                Value = result.Backfill, ItemCode = "040103001", ItemName = "填方",
                Basis = "挖方 − 砂垫层 − 基础 − 管道占体积（管径 ≥ 阈值才扣）",
                Note = $"管道占 {result.Pipe:F2} m³；基础 {result.Foundation:F2} m³"
            },
            new()
            {
                Type = "Volume", Unit = "m3", Measure = "volume", Source = "trench",
                Value = result.Surplus, ItemCode = "040103002", ItemName = "余方弃置",
                Basis = "（挖方 − 回填）× 松散系数"
            },
        };
        if (result.Sand > 1e-9)
        {
            quantities.Add(new QuantityRecord
            {
                Type = "Volume", Unit = "m3", Measure = "volume", Source = "trench",
                Value = result.Sand, ItemName = "砂垫层", Basis = "垫层宽 × 厚 × 长度"
            });
        }

        // 分层回填：各层体积单独出量
        foreach (var layer in result.Layers)
        {
            // Layers with a volume at or below 1e-9 get no quantity record, so empty bands do not
            // appear in the bill.
            if (layer.Volume <= 1e-9)
            {
                continue;
            }

            quantities.Add(new QuantityRecord
            {
                Type = "Volume", Unit = "m3", Measure = "volume", Source = "trench",
                Value = layer.Volume, ItemCode = layer.ItemCode, ItemName = layer.Name,
                Basis = layer.Basis ?? "分层回填（管顶以上按层厚，余量归最后一层）"
            });
        }

        const string layerName = "市政-管道沟槽";
        // unitScale is the pipe's metre scale, handed to WriteMesh together with the metre-based
        // surface.
        var objectId = CivilSurfaceIO.WriteMesh(doc, surface, "沟槽-" + code, unitScale, layerName,
            out _);
        // Quantities are attached only when the mesh was actually created.
        if (!objectId.IsNull)
        {
            CivilSurfaceIO.AttachQuantities(doc, objectId, quantities);
        }
        if (!objectId.IsNull)
        {
            ed.WriteMessage($"\n    三维沟槽：1 个网格（左右坡面 + 槽底，{triangles.Count} 三角），图层「{layerName}」");
        }
    }

    /// <summary>
    /// Adds one pipe's result into the running total in place. Volumes and length are summed, and
    /// MaxDepth keeps the larger value.
    /// </summary>
    private static void Merge(TrenchResult total, TrenchResult one)
    {
        total.TotalLength += one.TotalLength;
        total.Cut += one.Cut;
        total.Sand += one.Sand;
        total.Foundation += one.Foundation;
        total.Pipe += one.Pipe;
        total.Backfill += one.Backfill;
        total.ManholeCut += one.ManholeCut;
        total.Surplus += one.Surplus;
        total.MaxDepth = Math.Max(total.MaxDepth, one.MaxDepth);
        total.Segments.AddRange(one.Segments);
        foreach (var layer in one.Layers)
        {
            // 同名层跨管道累加，只输出一条总量
            var existing = total.Layers.FirstOrDefault(item => string.Equals(item.Name, layer.Name,
                StringComparison.OrdinalIgnoreCase));
            // A layer's ItemCode and Basis come from the first pipe that contributed that layer
            // name. Later pipes only add volume.
            if (existing == null)
            {
                existing = new TrenchLayerTotal { Name = layer.Name, ItemCode = layer.ItemCode, Basis = layer.Basis };
                total.Layers.Add(existing);
            }

            existing.Volume += layer.Volume;
        }

        foreach (var note in one.Notes)
        {
            // Notes are deduplicated by exact text, so the same note from several pipes appears
            // once.
            if (!total.Notes.Contains(note))
            {
                total.Notes.Add(note);
            }
        }
    }
}
