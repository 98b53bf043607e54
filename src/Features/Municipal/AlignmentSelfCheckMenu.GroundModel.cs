/*
 * Runs a fixed sequence of self-checks for the terrain layer, each reported through Ok or Fail
 * under a stable key. CheckGroundModel drives the sequence: exact interpolation on a planar TIN,
 * ground sampling by station and offset, contour sampling, the save-and-reload round trip, empty
 * input, spike detection, and finally fill volume. Every test surface comes from BuildPlanarTin, a
 * regular grid whose heights follow a known linear function. Because of that, the expected answer
 * at any point is the function itself. The one straight alignment built by BuildStraightAlignment
 * is shared by the ground-sampling and earthwork checks.
 */
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Features.Civil;
using CadQuantityTakeoffToolbox.Features.Linear;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

/// <summary>
/// 平纵联动 + 土方的自检命令。
/// </summary>
internal static partial class AlignmentSelfCheckMenu
{
    /// <summary>
    /// Stops early when the straight alignment cannot be built, because every later step needs it.
    /// In that case the sampling, contour, round-trip and earthwork checks never report.
    /// </summary>
    private static void CheckGroundModel()
    {
        // ---- 1. 精确性：平面 TIN，ZAt 须与解析解重合到浮点误差 ----
        const double gridMinX = -100;
        const double gridMaxX = 100;
        const double gridMinY = -20;
        const double gridMaxY = 220;
        const double gridStep = 20;
        // A TIN built on a linear function is itself that plane, so any triangle must interpolate
        // it exactly; this makes the function the analytical answer.
        Func<double, double, double> planarElevation = (x, y) => 100 + 0.05 * x + 0.02 * y;

        TinSurface planar = BuildPlanarTin(gridMinX, gridMaxX, gridMinY, gridMaxY, gridStep, planarElevation);

        // A fixed seed makes the random probes the same on every run, so a failure can be
        // reproduced.
        var random = new Random(20261128);
        double worstInterior = 0;
        for (int sample = 0; sample < 20; sample++)
        {
            // Probes are drawn from x in [-90, 90] and y in [-10, 210], which stays 10 m inside
            // the grid [-100, 100] × [-20, 220], so every probe falls inside the hull.
            double x = -90 + random.NextDouble() * 180;
            double y = -10 + random.NextDouble() * 220;
            double error = Math.Abs(planar.ZAt(x, y) - planarElevation(x, y));
            worstInterior = Math.Max(worstInterior, error);
        }
        Ok("gm.tin.planar.exact", worstInterior < 1e-9, $"20 个随机点最大误差 {worstInterior.ToString("0.##########E+0", CultureInfo.InvariantCulture)} m");

        double worstVertex = 0;
        foreach (TinVertex vertex in planar.Vertices)
        {
            worstVertex = Math.Max(worstVertex, Math.Abs(planar.ZAt(vertex.X, vertex.Y) - vertex.Z));
        }
        // Vertices use a tighter bound (1e-12) than interior probes (1e-9), since at a vertex the
        // barycentric weights are 1, 0 and 0.
        Ok("gm.tin.vertex.exact", worstVertex < 1e-12, $"{planar.Vertices.Count} 个顶点最大误差 {worstVertex.ToString("0.##########E+0", CultureInfo.InvariantCulture)} m");

        // 跨边界连续性：每条内部边两侧的三角形须插出同一个值。
        CheckTinEdgeContinuity();

        // The probe point lies 100 m beyond the largest X at mid-height in Y, outside every
        // triangle, so ZAt must give NaN rather than an extrapolated or zero height.
        double outside = planar.ZAt(planar.Stats.MaxX + 100, (planar.Stats.MinY + planar.Stats.MaxY) / 2);
        Ok("gm.tin.outside.nan", double.IsNaN(outside), $"凸包外 100 m 处 ZAt = {outside.ToString("0.###", CultureInfo.InvariantCulture)}");

        // 退化三角形：三个点落在同一直线上，外心在无穷远。
        var collinear = new List<TinVertex>
        {
            new(0, 0, 1), new(10, 0, 1), new(0, 10, 1),
            new(100, 0, 5), new(110, 0, 5), new(120, 0, 5),
        };
        // The second triangle's three vertices all lie on y = 0, so it has zero area; the first is
        // an ordinary triangle with Z = 1 at every corner.
        var degenerateTins = new List<TinTriangle> { new(0, 1, 2), new(3, 4, 5) };
        TinSurface degenerate = new("退化", collinear, degenerateTins);
        // The point (105, 0) lies on the collinear triangle and must yield NaN. The point (2, 2)
        // lies inside the sound triangle and must yield exactly 1.
        double degenerateOutside = degenerate.ZAt(105, 0);
        double normalInside = degenerate.ZAt(2, 2);
        Ok("gm.tin.degenerate.rejected", double.IsNaN(degenerateOutside) && Near(normalInside, 1, 1e-12),
            $"退化区 ZAt={degenerateOutside.ToString("0.###", CultureInfo.InvariantCulture)}，正常区 ZAt={normalInside.ToString("0.###", CultureInfo.InvariantCulture)}");

        // ---- 2. 平面偏移 + 桩号 ----
        HorizontalAlignment? alignment = BuildStraightAlignment();
        if (alignment == null)
        {
            Fail("gm.ground.forward", "直线上构造成失败");
            return;
        }
        // A single break record makes station 100 correspond to old station 80.5; the sampled
        // stations 80.5 and 100 sit right at that break.
        StationConverter converter = StationConverter.Create(0, new[]
        {
            new StationBreakRecord { NewStation = 100, OldStation = 80.5 },
        });
        // This TIN spans y from -40 to 240 with z = 95 + 0.02x + 0.001y, so heights vary along and
        // across the line.
        TinSurface shifted = BuildPlanarTin(-100, 100, -40, 240, 20, (x, y) => 95 + 0.02 * x + 0.001 * y);
        GroundModel model = GroundModel.FromTin(shifted, alignment, converter, "自检地形");

        double worstForward = 0;
        foreach (double station in new[] { 20, 80.5, 100, 150 })
        {
            foreach (double offset in new[] { -5.0, 0, 5 })
            {
                // Each of the 4 stations × 3 offsets gives 12 pairs. The expected value samples
                // the TIN directly at the world point, so model.At must resolve the same point
                // through the same converter.
                Pt2 world = StationOffset.Forward(alignment, null, station, offset, converter).Point;
                double expected = shifted.ZAt(world.X, world.Y);
                worstForward = Math.Max(worstForward, Math.Abs(model.At(station, offset) - expected));
            }
        }
        Ok("gm.ground.forward", worstForward < 1e-12,
            $"12 组 (桩号,偏距) 最大偏差 {worstForward.ToString("0.##########E+0", CultureInfo.InvariantCulture)} m");

        // 反算：RoadEarthwork 走（station, offset）取地面高，说明符号必须对得上。
        // 右偏 +5 → 世界坐标 +X；左偏 −5 → −X。
        Pt2 right = model.WorldOf(50, 5);
        Pt2 left = model.WorldOf(50, -5);
        double rightElevation = model.At(50, 5);
        double leftElevation = model.At(50, -5);
        // The alignment runs along +Y, so an offset of +5 lands near x = 5 and −5 near x = −5. The
        // height difference is then 0.02 × 10 = 0.2 m; the y term cancels because both points
        // share the same station.
        bool signOk = right.X > left.X + 9.9 && left.X < 0 && Near(rightElevation - leftElevation, 0.2, 1e-9);
        Ok("gm.ground.offset.sign", signOk,
            $"右偏 +5 → X={right.X:0.###}（{rightElevation:0.####}），" +
            $"左偏 −5 → X={left.X:0.###}（{leftElevation:0.####}）");

        // ---- 3. 等高线采样 ----
        var contour = new GroundContour { Elevation = 95, Closed = true };
        foreach (Point2D corner in new[] { new Point2D(0, 0), new Point2D(40, 0), new Point2D(40, 40), new Point2D(0, 40) })
        {
            contour.Points.Add(corner);
        }
        // A closed 40 m square has a 160 m perimeter; at a 2 m step that gives 80 samples, hence
        // the ≥ 80 threshold. With one contour at 95, every vertex must come out at 95.
        GroundBuildResult contourResult = GroundTinBuilder.Build("等高线", new[] { contour }, null, new GroundBuildOptions { ContourStep = 2 });
        bool flat = contourResult.Surface != null
                    && contourResult.Surface.Vertices.All(vertex => Near(vertex.Z, 95, 1e-12));
        Ok("gm.contour.sample", contourResult.Ok && flat && contourResult.ContourSamples >= 80,
            $"周长 {contour.Length:0.#} m / 步长 2 m → 采样 {contourResult.ContourSamples} 点，" +
            $"全部 {contourResult.Surface?.Stats.MinZ:0.###}~{contourResult.Surface?.Stats.MaxZ:0.###} m");

        // ---- 3.5 TIN 上图再读 ----
        CheckTerrainRoundtrip(planar);

        // 退化输入不能让 TIN 静默地插出 Z=0
        GroundBuildResult empty = GroundTinBuilder.Build("空地形", null, null, null);
        // Passing no input must produce a failure with a message and no surface, rather than a
        // surface that silently reads as zero.
        Ok("gm.terrain.empty", !empty.Ok && !string.IsNullOrEmpty(empty.Error) && empty.Surface == null,
            empty.Error ?? "（没有报错，这是错的）");

        // 异常点识别：相邻两点高差约 90 m（阈值 50 m），但平面靠得很近
        var strays = new List<TinVertex>
        {
            new(0, 0, 100), new(10, 0, 100.5), new(10.5, 0, 190),
        };
        // The points (10, 0) and (10.5, 0) are 0.5 m apart in plan but differ by 89.5 m in height,
        // which exceeds the threshold of 50.
        List<GroundAnomaly> anomalies = GroundTinBuilder.FindAnomalies(strays, 50, 20);
        Ok("gm.anomaly.detected", anomalies.Count >= 1 && anomalies[0].HeightJump > 50,
            anomalies.Count == 0 ? "没有识别出尖刺" : anomalies[0].Describe());

        // ---- 4. 土方体积：结果必须贴着解析解 ----
        CheckTinEarthwork(alignment, null);
    }

    /// <summary>
    /// 相邻三角形共用一条边时，沿这条边两个三角形对同一点的插值必须一致——
    /// 这是 TIN 区别于"最近点取值"最显眼的性质，也是断面取值连续的前提。
    /// </summary>
    private static void CheckTinEdgeContinuity()
    {
        // Uses a 10 × 10 grid of 10 m cells on the same plane, so any two triangles sharing an
        // edge must agree along it.
        TinSurface surface = BuildPlanarTin(0, 100, 0, 100, 10, (x, y) => 100 + 0.05 * x + 0.02 * y);
        // 同一条边被两个三角形各指一次：用边上的整点对来收集。
        var edgeTriangles = new Dictionary<(int, int), List<int>>();
        // Every triangle adds its three edges. An interior edge collects two owners; a hull edge
        // collects only one.
        for (int index = 0; index < surface.Triangles.Count; index++)
        {
            TinTriangle tri = surface.Triangles[index];
            AddEdge(edgeTriangles, tri.A, tri.B, index);
            AddEdge(edgeTriangles, tri.B, tri.C, index);
            AddEdge(edgeTriangles, tri.C, tri.A, index);
        }
        // Starting at −1 makes the check fail when no shared edge is found, since the condition
        // requires worst ≥ 0.
        double worst = -1;
        int compared = 0;
        foreach (KeyValuePair<(int Low, int High), List<int>> edge in edgeTriangles)
        {
            // Edges with one owner lie on the boundary and have nothing to compare against.
            if (edge.Value.Count != 2)
            {
                continue;
            }
            TinVertex p = surface.Vertices[edge.Key.Low];
            TinVertex q = surface.Vertices[edge.Key.High];
            // 11 等分，取开区间内的 10 个点（避开端点）
            for (int sample = 1; sample <= 10; sample++)
            {
                // Fractions run from 1/11 to 10/11, so no sample falls on a vertex, where
                // continuity would hold trivially.
                double fraction = sample / 11.0;
                double x = p.X + (q.X - p.X) * fraction;
                double y = p.Y + (q.Y - p.Y) * fraction;
                double first = InterpolateInTriangle(surface, edge.Value[0], x, y);
                double second = InterpolateInTriangle(surface, edge.Value[1], x, y);
                worst = Math.Max(worst, Math.Abs(first - second));
            }
            compared++;
            if (compared >= 8)
            {
                break; // 抽样 8 条公共边
            }
        }
        Ok("gm.tin.edge.continuous", worst >= 0 && worst < 1e-9,
            $"{compared} 条公共边 最大差 {worst:0.##########E+0} m");
    }

    /// <summary>
    /// Sorts the two vertex indices into the key, so edge (3, 7) from one triangle and (7, 3) from
    /// its neighbour land in the same list.
    /// </summary>
    private static void AddEdge(Dictionary<(int, int), List<int>> edges, int first, int second, int triangle)
    {
        (int, int) key = first < second ? (first, second) : (second, first);
        if (!edges.TryGetValue(key, out List<int>? owners))
        {
            edges[key] = owners = new List<int>();
        }
        owners.Add(triangle);
    }

    /// <summary>按指定三角形内的重心坐标插值（探针故意落在公共边上，不走 ZAt）。</summary>
    private static double InterpolateInTriangle(TinSurface tin, int triangleIndex, double x, double y)
    {
        TinTriangle tri = tin.Triangles[triangleIndex];
        TinVertex a = tin.Vertices[tri.A];
        TinVertex b = tin.Vertices[tri.B];
        TinVertex c = tin.Vertices[tri.C];
        // The denominator is twice the signed area of the triangle; a zero-area triangle has no
        // valid weights, so the method returns NaN instead of dividing.
        double denominator = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
        if (Math.Abs(denominator) < 1e-15)
        {
            return double.NaN;
        }
        // Example with a = (0, 0), b = (10, 0), c = (0, 10) and the point (5, 5) on edge bc: the
        // denominator is 100, w1 = 0, w2 = 0.5 and w3 = 0.5. Only b and c contribute, which is why
        // both neighbours can agree on a shared edge.
        double w1 = ((b.Y - c.Y) * (x - c.X) + (c.X - b.X) * (y - c.Y)) / denominator;
        double w2 = ((c.Y - a.Y) * (x - c.X) + (a.X - c.X) * (y - c.Y)) / denominator;
        double w3 = 1 - w1 - w2;
        return a.Z * w1 + b.Z * w2 + c.Z * w3;
    }

    /// <summary>编解码 + 切块拼接 + 写入内存图形数据库再读回，三步都要过。</summary>
    private static void CheckTerrainRoundtrip(TinSurface surface)
    {
        // The source surface is the 11 × 13-vertex planar grid, 143 vertices and 240 triangles, so
        // the JSON is large enough to need splitting.
        TerrainRecord record = TerrainRecord.FromSurface("selftest", "自检地形", surface, new GroundBuildResult { ContourSamples = 7, StandalonePoints = 3 }, 2);

        // 纯内存：编解码 + 切块、按序拼回，逐字节一致
        string json = TerrainRecordCodec.ToJson(record);
        List<string> chunks = TerrainRecordCodec.Split(json);
        string joined = TerrainRecordCodec.Join(chunks);
        bool codec = TerrainRecordCodec.TryFromJson(joined, out TerrainRecord roundtripped, out string codecError)
                     && roundtripped != null
                     && roundtripped.Vertices.Count == surface.Vertices.Count
                     && roundtripped.Triangles.Count == surface.Triangles.Count;
        // Requiring more than one chunk ensures that Split actually cut the text. The ordinal
        // comparison proves that Join restores it exactly.
        Ok("gm.terrain.codec.chunks", codec && chunks.Count > 1 && string.Equals(joined, json, StringComparison.Ordinal),
            codec ? $"{chunks.Count} 块 / {json.Length} 字符，拼接逐字节一致" : "编解码失败：" + codecError);

        // 真实上图再读：写进内存数据库，凭 XData 找回来
        TerrainRecord? readBack = null;
        string failure = string.Empty;
        try
        {
            // Database(true, true) creates a default drawing with no document, so the write never
            // touches the open drawing.
            using var database = new Database(true, true);
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                // The commit must happen before ReadAll, so that the read sees the record written
                // here.
                TerrainStore.Write(transaction, database, record);
                transaction.Commit();
            }
            // A fresh database should contain only this one record, so any other count is reported
            // as a failure.
            List<TerrainRecord> all = TerrainStore.ReadAll(database);
            if (all.Count == 1)
            {
                readBack = all[0];
            }
            else
            {
                failure = "读回 " + all.Count + " 条（期望 1 条）";
            }
        }
        catch (Exception ex)
        {
            // Any exception is turned into the failure text, so an API error shows up as a failed
            // check instead of aborting the whole sequence.
            failure = ex.GetType().Name + ": " + ex.Message;
        }
        if (readBack == null)
        {
            Fail("gm.terrain.roundtrip", failure);
            return;
        }
        // Rebuilding the surface checks the decoded data itself, not just the counts. Height range
        // and plan area must match within 1 mm.
        TinSurface parsed = readBack.ToSurface();
        double minZDelta = Math.Abs(parsed.Stats.MinZ - surface.Stats.MinZ);
        double maxZDelta = Math.Abs(parsed.Stats.MaxZ - surface.Stats.MaxZ);
        double areaDelta = Math.Abs(parsed.Stats.PlanArea - surface.Stats.PlanArea);
        Ok("gm.terrain.roundtrip", readBack.Vertices.Count == surface.Vertices.Count
                                    && readBack.Triangles.Count == surface.Triangles.Count
                                    && minZDelta < 0.001 && maxZDelta < 0.001 && areaDelta < 0.001,
            $"顶点 {readBack.Vertices.Count}/{surface.Vertices.Count}，" +
            $"三角面 {readBack.Triangles.Count}/{surface.Triangles.Count}，" +
            $"高程差 {minZDelta:0.#######}/{maxZDelta:0.#######}，面积差 {areaDelta:0.#######} m²");
    }

    /// <summary>
    /// 自诊断：斜平面地形上逐断面求和的填方须贴着解析解；
    /// 另加一块较窄的 TIN，验证"断面超出地面覆盖"会被如实报告。
    /// </summary>
    private static void CheckTinEarthwork(HorizontalAlignment alignment, RoadSectionTemplate? templateProbe)
    {
        // Unless a template is passed in, uses a flat-crowned section with a 1:1.5 fill slope and
        // a 1:1 cut slope.
        RoadSectionTemplate template = templateProbe ?? new RoadSectionTemplate
        {
            HalfWidth = 5,
            CrownSlope = 0,
            ShoulderWidth = 1,
            ShoulderSlope = 0,
            FillSlope = 1.5,
            CutSlope = 1.0,
            MaxSlopeRun = 30,
            SlopeStep = 0.25,
        };

        // 设计：高程 100 的水平纵断面。
        string? designError;
        // A single PI at elevation 100 with zero grade gives a level design line; on failure the
        // error text is reported.
        VerticalAlignment? design = VerticalAlignment.FromPi(0, 100, new[] { new VerticalPi(300, 100, 0) }, 0, out designError);
        if (design == null)
        {
            Fail("gm.earthwork.tin.volume", designError!);
            return;
        }

        // ---- 主算例：覆盖整条线路，平面坡面 z = 95 + 0.02·x ----
        TinSurface surface = BuildPlanarTin(-100, 100, -40, 240, 20, (x, y) => 95 + 0.02 * x);
        // The ground z = 95 + 0.02x does not vary with y, so every section along the +Y line has
        // the same cross profile and the same area.
        GroundModel model = GroundModel.FromTin(surface, alignment, null, "斜坡地形");
        RoadEarthworkResult result = RoadEarthwork.Run(template, alignment, design,
            (station, offset) => model.At(station, offset), 20, null);

        // All the analytical terms below use the template's edge offset as the half width w.
        double halfWidth = template.EdgeOffset;
        double grade = 0.02;
        double subgradeH = 5;                     // 线路 x = 0 处填 5 m
        // The ground is linear across the section, so the average fill over the width is the
        // centreline fill of 5 m, and the core area is 2w × 5.
        double centre = 2 * halfWidth * subgradeH;
        double upperEdge = subgradeH + grade * halfWidth;
        double lowerEdge = subgradeH - grade * halfWidth;
        // On the −x side the ground falls outward at 0.02 while the fill slope falls at 1/1.5. The
        // toe closes at (1/1.5 − 0.02) per metre, so the triangle area is H²/(2·rate), with edge
        // height H = 5 + 0.02w.
        double upSlope = upperEdge * upperEdge / (2 * (1.0 / template.FillSlope - grade));
        // On the +x side the ground rises outward, so the closing rate is 1/1.5 + 0.02 and the
        // edge height is 5 − 0.02w.
        double downSlope = lowerEdge * lowerEdge / (2 * (1.0 / template.FillSlope + grade));
        // The constant section area times 200 m of length gives the expected fill.
        double expectedFill = (centre + upSlope + downSlope) * 200;
        // The error is relative: a 0.5 % tolerance on fill. Cut must stay under 0.1 % of fill
        // because the whole section is in fill.
        double fillDelta = Math.Abs(result.TotalFill - expectedFill) / expectedFill;
        Ok("gm.earthwork.tin.volume",
            fillDelta < 0.005 && result.TotalCut < result.TotalFill * 1e-3,
            $"填方 {result.TotalFill:0.###} vs 解析 {expectedFill:0.###} m³（差 {fillDelta * 100:0.###}%），" +
            $"挖方 {result.TotalCut:0.###}（{result.TotalCut / Math.Max(result.TotalFill, 1) * 100:0.####}%）");

        // ---- 窄块：只覆盖 y ≤ 100 的地形，超出部分必须如实算成"缺失"而不 clamp ----
        TinSurface narrow = BuildPlanarTin(-100, 100, -40, 100, 20, (x, y) => 95 + 0.02 * x);
        // This TIN stops at y = 100, so later stations have no ground. The check requires some
        // sections to be missing, but not all of them.
        GroundModel narrowModel = GroundModel.FromTin(narrow, alignment, null, "半覆盖地形");
        RoadEarthworkResult partial = RoadEarthwork.Run(template, alignment, design,
            (station, offset) => narrowModel.At(station, offset), 20, null);
        Ok("gm.earthwork.tin.missing",
            partial.MissingGroundSections > 0 && partial.MissingGroundSections < partial.Sections.Count,
            $"缺失断面 {partial.MissingGroundSections} / {partial.Sections.Count}，填方 {partial.TotalFill:0.#} m³");

        // ---- 实测覆盖率 ----
        GroundCoverage fullCoverage = model.MeasureCoverage(20, halfWidth);
        // Coverage is probed with the same 20 m interval and half width as the earthwork run. The
        // full surface must report a rate of exactly 1, while the narrow one reports misses.
        GroundCoverage partialCoverage = narrowModel.MeasureCoverage(20, halfWidth);
        Ok("gm.coverage.rate",
            Near(fullCoverage.Rate, 1.0, 1e-9) && partialCoverage.Rate < 0.9 && partialCoverage.Misses > 0,
            $"全覆盖 {fullCoverage.Rate * 100:0.#}%，半覆盖 {partialCoverage.Rate * 100:0.#}%" +
            $"（缺 {partialCoverage.Misses} 个探针）");
    }

    /// <summary>
    /// 规则离散点 TIN：顶点 (x ∈ [minX,maxX] step, y ∈ [minY,maxY] step, elevationAt(x,y))，
    /// 每个方格两三角、轴同向、不退化。
    /// </summary>
    private static TinSurface BuildPlanarTin(double minX, double maxX, double minY, double maxY, double step,
        Func<double, double, double> elevationAt)
    {
        // Counts are rounded and kept at least 1. For example, −100 to 100 at step 20 gives 10
        // columns and 11 vertices per row; the last vertex is minX + columns × step, not
        // necessarily maxX.
        int columns = Math.Max(1, (int)Math.Round((maxX - minX) / step));
        int rows = Math.Max(1, (int)Math.Round((maxY - minY) / step));
        // Vertices are stored row by row, so the vertex at (column, row) has index row × (columns
        // + 1) + column.
        int IndexOf(int column, int row) => row * (columns + 1) + column;

        var vertices = new List<TinVertex>();
        for (int row = 0; row <= rows; row++)
        {
            for (int column = 0; column <= columns; column++)
            {
                double x = minX + column * step;
                double y = minY + row * step;
                vertices.Add(new TinVertex(x, y, elevationAt(x, y)));
            }
        }
        var tins = new List<TinTriangle>();
        for (int column = 0; column < columns; column++)
        {
            for (int row = 0; row < rows; row++)
            {
                // Each cell is split along the diagonal from (column, row) to (column + 1, row +
                // 1). Both triangles list their corners counter-clockwise with Y up, so neither
                // has zero or negative area.
                tins.Add(new TinTriangle(IndexOf(column, row), IndexOf(column + 1, row), IndexOf(column + 1, row + 1)));
                tins.Add(new TinTriangle(IndexOf(column, row), IndexOf(column + 1, row + 1), IndexOf(column, row + 1)));
            }
        }
        return new TinSurface("自检平面", vertices, tins);
    }

    /// <summary>沿 +Y 方向、起点在原点的直线线路。</summary>
    private static HorizontalAlignment? BuildStraightAlignment()
    {
        // Starts at the origin with PIs on x = 0 at y = 100, 200 and 300. The error text is
        // discarded; the caller sees only null on failure.
        return HorizontalAlignment.FromPi(0, new Pt2(0, 0), 0, new List<AlignmentPi>
        {
            new(new Pt2(0, 100), 0, 0),
            new(new Pt2(0, 200), 0, 0),
            new(new Pt2(0, 300), 0, 0),
        }, 0, out string? _);
    }
}
