/*
 * Runs programmatic self-checks over three areas: the CSV tables exported from a horizontal and
 * vertical alignment, single road cross-section fill and cut areas, and the volumes and roadside
 * ditch geometry swept along a straight line. Each check builds small inputs whose answers can be
 * worked out by hand, runs the production code on them, and reports a named pass or fail through
 * Ok or Fail. Where the inputs cannot be built, the check calls Fail and returns early, so later
 * steps never receive a null alignment. The checks share no state and can run in any order.
 */
using System.Globalization;

using CadQuantityTakeoffToolbox.Features.Linear;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

/// <summary>
/// 线路设计的程序化自检：
/// 表格生成 + 路基土方（<see cref="RoadEarthwork"/>）的几何 / 土方校验。
/// </summary>
internal static partial class AlignmentSelfCheckMenu
{
    /// <summary>
    /// Smoke test for the four table builders: it checks headers and rough row counts only, not
    /// individual values.
    /// </summary>
    private static void CheckTables()
    {
        // The second point lies 300 units from the first along a bearing 30° off the +Y axis (x =
        // 150, y ≈ 559.81), so the line turns once at the first point, which carries the non-zero
        // 500 and 80 arguments.
        List<AlignmentPi> pis = new()
        {
            new AlignmentPi(new Pt2(0,   300), 500, 80),
            new AlignmentPi(new Pt2(300 * Math.Sin(AlignmentMath.DegToRad(30)), 300 + 300 * Math.Cos(AlignmentMath.DegToRad(30))), 0, 0),
        };
        HorizontalAlignment? hz = HorizontalAlignment.FromPi(0, new Pt2(0, 0), 0, pis, 0.0, out string? hzError);
        VerticalAlignment? vz = VerticalAlignment.FromPi(0, 100, new List<VerticalPi>
        {
            new VerticalPi(200, 103, 5000),
            new VerticalPi(500, 101, 0),
        }, 0, out _);
        // Both builders report failure by returning null; the table builders below need non-null
        // inputs.
        if (hz == null || vz == null)
        {
            Fail("tb.create", "构造失败");
            return;
        }

        string direct = AlignmentTables.BuildDirectCurveCsv(hz);
        Ok("tb.direct.header", direct.StartsWith("交点号,交点桩号", StringComparison.Ordinal));
        Ok("tb.direct.has.jd", direct.Contains("JD1"));
        Ok("tb.direct.has.zh", direct.Contains("ZH桩号"));

        string station = AlignmentTables.BuildStationCsv(hz, 20.0);
        Ok("tb.station.header", station.StartsWith("桩号,X,Y", StringComparison.Ordinal));
        // Deliberately loose: any output with more than five newline-separated lines passes,
        // whatever the row spacing produces.
        Ok("tb.station.rows", station.Split('\n').Length > 5);

        string vert = AlignmentTables.BuildVerticalCsv(vz);
        Ok("tb.vertical.header", vert.StartsWith("变坡点号", StringComparison.Ordinal));
        Ok("tb.vertical.rows", vert.Split('\n').Length >= 3);

        string elev = AlignmentTables.BuildElevationCsv(vz, 20.0);
        Ok("tb.elevation.header", elev.StartsWith("桩号,高程", StringComparison.Ordinal));

        // Four results are expected, one for each of the four builders checked individually above.
        List<(string fileNameSuffix, string content)> all = AlignmentTables.BuildAll(hz, vz, 20.0);
        Ok("tb.all.count=4", all.Count == 4, all.Count.ToString(CultureInfo.InvariantCulture));
    }

    private static void CheckRoadEarthwork()
    {
        // Flat crown and flat shoulders make each section a rectangle plus two triangles: the
        // formation half-width is 5 + 1 = 6 m, fill slopes run 1.5 horizontal per 1 vertical, and
        // cut slopes run 1:1.
        RoadSectionTemplate template = new()
        {
            HalfWidth = 5.0, CrownSlope = 0.0, ShoulderWidth = 1.0, ShoulderSlope = 0.0,
            FillSlope = 1.5, CutSlope = 1.0,
        };

        // 填方单断面
        RoadSectionResult fill = RoadSectionSampler.Sample(template, 0.0, 100.0, _ => 95.0);
        // Design 100 over ground 95 gives height 5: a 12 × 5 = 60 rectangle plus two triangles of
        // ½ × 5 × 7.5 = 18.75 each, for 97.5. Each side is therefore 30 + 18.75 = 48.75. The 0.8
        // tolerance allows for sampling error.
        Ok("s.fill.area=97.5", Near(fill.FillArea, 97.5, 0.8), fill.FillArea.ToString("0.###", CultureInfo.InvariantCulture));
        Ok("s.fill.cut=0", Near(fill.CutArea, 0.0, 1e-6), fill.CutArea.ToString("0.####", CultureInfo.InvariantCulture));
        Ok("s.fill.symmetric", Near(fill.Left.Area, fill.Right.Area, 1e-6));
        Ok("s.fill.left=48.75", Near(fill.Left.Area, 48.75, 0.6), $"area={fill.Left.Area:0.####} width={fill.Left.Width:0.###} maxH={fill.Left.MaxHeight:0.###}");

        // 挖方单断面
        RoadSectionResult cut = RoadSectionSampler.Sample(template, 0.0, 100.0, _ => 105.0);
        // Ground 105 gives cut depth 5: 12 × 5 = 60 plus two triangles of ½ × 5 × 5 = 12.5, for
        // 85.
        Ok("s.cut.area=85", Near(cut.CutArea, 85.0, 0.8), cut.CutArea.ToString("0.###", CultureInfo.InvariantCulture));
        Ok("s.cut.fill=0", Near(cut.FillArea, 0.0, 1e-6));

        // 半挖半填
        RoadSectionResult cross = RoadSectionSampler.Sample(template, 0.0, 100.0, offset => 100.0 + offset * 0.5);
        // Ground rises 0.5 per metre of offset, so it lies below the design level at negative
        // offsets (fill) and above it at positive offsets (cut). Left is therefore the
        // negative-offset side.
        Ok("s.slope.left.is.fill", cross.Left.IsFill, cross.Left.IsFill ? "填" : "挖");
        Ok("s.slope.right.is.cut", !cross.Right.IsFill, cross.Right.IsFill ? "填" : "挖");
        Ok("s.slope.both.have.area", cross.FillArea > 0 && cross.CutArea > 0, $"填 {cross.FillArea:0.##} 挖 {cross.CutArea:0.##}");

        // 全段扫描
        List<AlignmentPi> pis = new()
        {
            new AlignmentPi(new Pt2(0, 100), 0, 0),
            new AlignmentPi(new Pt2(0, 200), 0, 0),
            new AlignmentPi(new Pt2(0, 300), 0, 0),
        };
        // Three collinear points along +Y give a straight line with no curves.
        HorizontalAlignment? hz = HorizontalAlignment.FromPi(0, new Pt2(0, 0), 0, pis, 0.0, out string? hzError);
        if (hz == null) { Fail("s.alignment", hzError); return; }

        // A single point at elevation 100 keeps the design level at 100, so every station repeats
        // the 97.5 fill section above.
        VerticalAlignment? vz = VerticalAlignment.FromPi(0, 100, new List<VerticalPi> { new VerticalPi(300, 100.0, 0.0) }, 0, out _);
        RoadEarthworkResult result = RoadEarthwork.Run(template, hz!, vz!, (_, __) => 95.0, 20.0);

        Ok("s.length=200", Near(result.Length, 200.0, 1e-6), result.Length.ToString("0.###", CultureInfo.InvariantCulture));
        Ok("s.volume=19500", Near(result.TotalFill, 19_500.0, 200.0), result.TotalFill.ToString("0.###", CultureInfo.InvariantCulture));  // 200 × 97.5 = 19500
        Ok("s.no.cut", Near(result.TotalCut, 0.0, 1e-6));
        // A 200 m line sampled every 20 m gives 10 intervals, or 11 stations counting both ends.
        Ok("s.rows.count>=11", result.Rows.Count >= 11, result.Rows.Count.ToString(CultureInfo.InvariantCulture));

        string csv = RoadEarthwork.BuildCsv(result);
        Ok("s.csv.header", csv.StartsWith("桩号,填方面积", StringComparison.Ordinal));
        Ok("s.csv.has.total", csv.Contains("合计"));
    }

    /// <summary>
    /// 边沟断面子功能自检（<see cref="RoadDitch"/>）。
    /// </summary>
    /// <remarks>
    /// ① 梯形沟：底宽 0.6 深 0.6 坡 1:1 → 面积 0.72、口宽 1.8、折点 (−6,100) (−6.6,99.4) (−7.2,99.4) (−7.8,100)；
    ///    矩形沟 → 面积 0.36、口宽 0.6；三角形沟 → 面积 0.36、口宽 1.2。
    /// ② 边沟挖方单独计，路基挖方不变。 ③ 有沟时坡脚外移到 7.8。
    /// ④ 深度 = 0 时与无沟断面逐位一致。
    /// </remarks>
    private static void CheckDitches()
    {
        RoadSectionTemplate template = ExtrasTemplate();
        // Trapezoid with 1:1 sides: top width 0.6 + 0.6 + 0.6 = 1.8, area (0.6 + 1.8) / 2 × 0.6 =
        // 0.72.
        RoadDitch ditch = new() { BottomWidth = 0.6, Depth = 0.6, InnerSlope = 1, OuterSlope = 1 };
        Ok("dt.section.area", Near(ditch.SectionArea, 0.72, 1e-12) && Near(ditch.TopWidth, 1.8, 1e-12) && Near(ditch.HorizontalExtent, 1.8, 1e-12) && ditch.Enabled,
            $"沟身 {ditch.SectionArea:0.######} m²（期望 0.72）、沟口宽 {ditch.TopWidth:0.###}（期望 1.8）");
        // Side −1 places the ditch on the negative-offset side, starting at offset 6 and elevation
        // 100.
        List<DitchPoint> points = ditch.BuildPoints(-1, 6.0, 100.0);
        // The points run outward: inner lip, down 0.6 over 0.6 horizontal, across the 0.6 bottom,
        // then back up to the outer lip at 7.8.
        bool ok = points.Count == 4
                  && Near(points[0].Offset, -6.0, 1e-12) && Near(points[0].Elevation, 100.0, 1e-12)
                  && Near(points[1].Offset, -6.6, 1e-12) && Near(points[1].Elevation, 99.4, 1e-12)
                  && Near(points[2].Offset, -7.2, 1e-12) && Near(points[2].Elevation, 99.4, 1e-12)
                  && Near(points[3].Offset, -7.8, 1e-12) && Near(points[3].Elevation, 100.0, 1e-12);
        Ok("dt.ditch.points", ok, string.Join(" ", points.ConvertAll(point => point.ToString())) + "　期望 -6/100 -6.6/99.4 -7.2/99.4 -7.8/100");

        // 矩形 / 三角形沟
        RoadDitch rectangular = new() { Shape = DitchShape.Rectangular, BottomWidth = 0.6, Depth = 0.6, InnerSlope = 2, OuterSlope = 2 };
        // The rectangular ditch ignores its slopes (0.6 × 0.6 = 0.36, top width 0.6). The
        // triangular ditch ignores its bottom width (½ × 1.2 × 0.6 = 0.36, top width 0.6 + 0.6).
        RoadDitch triangular = new() { Shape = DitchShape.Triangular, BottomWidth = 0.6, Depth = 0.6, InnerSlope = 1, OuterSlope = 1 };
        Ok("dt.ditch.shapes",
            Near(rectangular.SectionArea, 0.36, 1e-12) && Near(rectangular.TopWidth, 0.6, 1e-12)
            && Near(triangular.SectionArea, 0.36, 1e-12) && Near(triangular.TopWidth, 1.2, 1e-12),
            $"矩形 {rectangular.SectionArea:0.####} m²（期望 0.36）／三角形 {triangular.SectionArea:0.####} m²（期望 0.36）");

        // 挖方断面：边沟挖方单独计入 DitchCutArea，路基挖方不变
        RoadExtras extras = new() { Ditch = ditch };
        // Baseline section without extras, used by the separation check and by the zero-depth
        // check further down.
        RoadSectionResult withoutDitch = RoadSectionSampler.Sample(template, 0.0, 100.0, _ => 105.0);
        RoadSectionResult withDitch = RoadSectionSampler.Sample(template, 0.0, 100.0, _ => 105.0,
            state: CrossSectionState.Normal(0.0), extras: extras);
        // The ditch cut is reported only in DitchCutArea. Two sides give 2 × 0.72 = 1.44 and 2 × 4
        // points, while the roadbed CutArea must stay the same as the no-ditch section.
        Ok("dt.ditch.cut.separate",
            Near(withDitch.CutArea, withoutDitch.CutArea, 1e-12) && Near(withDitch.DitchCutArea, 1.44, 1e-12) && withDitch.DitchPoints.Count == 8
            && Near(withoutDitch.DitchCutArea, 0.0, 1e-12),
            $"路基挖 {withDitch.CutArea:0.###}（无沟 {withoutDitch.CutArea:0.###}）、边沟挖 {withDitch.DitchCutArea:0.###}（期望 1.44 = 0.72×2 侧）、折点 {withDitch.DitchPoints.Count} 个");

        // 坡脚外移：无沟约 7 m，有沟 7.8 m
        RoadSectionResult shortCut = RoadSectionSampler.Sample(template, 0.0, 100.0, _ => 101.0);
        RoadSectionResult ditchedCut = RoadSectionSampler.Sample(template, 0.0, 100.0, _ => 101.0,
            state: CrossSectionState.Normal(0.0), extras: extras);
        // The 7.0 tolerance is loose. With the ditch, the width must be exactly 6 + 1.8 = 7.8, the
        // ditch's outer lip.
        Ok("dt.ditch.width.outward",
            Near(shortCut.Right.Width, 7.0, 0.3) && Near(ditchedCut.Right.Width, 7.8, 1e-9),
            $"无沟坡脚 {shortCut.Right.Width:0.###} m → 有沟 {ditchedCut.Right.Width:0.###} m（期望 7.8）");

        // 填方断面不设边沟；半挖半填只在挖方一侧设沟
        RoadSectionResult fill = RoadSectionSampler.Sample(template, 0.0, 100.0, _ => 95.0);
        RoadSectionResult fillDitch = RoadSectionSampler.Sample(template, 0.0, 100.0, _ => 95.0,
            state: CrossSectionState.Normal(0.0), extras: extras);
        // A full-fill section takes no ditch: fill area and width must match the no-ditch result.
        // The expected two notes match the two sides where the ditch is skipped.
        Ok("dt.ditch.fill.side.skip",
            Near(fillDitch.DitchCutArea, 0.0, 1e-12) && fillDitch.DitchPoints.Count == 0 && fillDitch.Notes.Count == 2
            && Near(fillDitch.FillArea, fill.FillArea, 1e-12) && Near(fillDitch.Left.Width, fill.Left.Width, 1e-12),
            $"填方断面边沟挖方 {fillDitch.DitchCutArea:0.####}、note {fillDitch.Notes.Count} 条、填方 {fillDitch.FillArea:0.###}（无沟 {fill.FillArea:0.###}）");
        RoadSectionResult sideCross = RoadSectionSampler.Sample(template, 0.0, 100.0, offset => 100.0 + offset * 0.5,
            state: CrossSectionState.Normal(0.0), extras: extras);
        // Only the cut side takes a ditch: one side's 0.72 and 4 points, with one note for the
        // skipped fill side.
        Ok("dt.ditch.one.side",
            Near(sideCross.DitchCutArea, 0.72, 1e-12) && sideCross.DitchPoints.Count == 4 && sideCross.Notes.Count == 1,
            $"半填半挖：边沟挖 {sideCross.DitchCutArea:0.###} m²（期望 0.72 = 单侧）、折点 {sideCross.DitchPoints.Count} 个、note {sideCross.Notes.Count} 条");

        // 深度 0 的沟不启用，与无沟断面逐位一致
        RoadDitch shallow = new() { BottomWidth = 0.6, Depth = 0, InnerSlope = 1, OuterSlope = 1 };
        RoadSectionResult shallowDitch = RoadSectionSampler.Sample(template, 0.0, 100.0, _ => 105.0,
            state: CrossSectionState.Normal(0.0), extras: new RoadExtras { Ditch = shallow });
        // BitEqual requires identical doubles, not a tolerance, so a zero-depth ditch must leave
        // every computed value unchanged and report Enabled as false.
        Ok("dt.ditch.none",
            BitEqual(shallowDitch.CutArea, withoutDitch.CutArea) && BitEqual(shallowDitch.FillArea, withoutDitch.FillArea)
            && BitEqual(shallowDitch.Left.Width, withoutDitch.Left.Width) && BitEqual(shallowDitch.Right.Width, withoutDitch.Right.Width)
            && shallowDitch.Points.Count == withoutDitch.Points.Count && shallowDitch.DitchCutArea == 0.0 && !shallow.Enabled,
            $"深度 0 的沟：挖 {shallowDitch.CutArea:0.############} vs 基线 {withoutDitch.CutArea:0.############}");

        // 全线土方：边沟挖方 = 1.44 × 200 = 288；路基挖方两次一致
        HorizontalAlignment? hz = StraightAlignment();
        VerticalAlignment? vz = SimpleProfile();
        if (hz == null || vz == null)
        {
            Fail("dt.volume", "构造直线失败");
            return;
        }
        // Both runs use identical inputs, so the roadbed cut must match exactly. The ditch adds
        // 1.44 × 200 = 288 on top of it in TotalCutWithDitch.
        RoadEarthworkResult main = RoadEarthwork.Run(template, hz, vz, (_, __) => 101.0, 20.0);
        RoadEarthworkResult combined = RoadEarthwork.Run(template, hz, vz, (_, __) => 101.0, 20.0, sectionExtras: extras);
        Ok("dt.ditch.volume",
            Near(combined.TotalDitchCut, 288.0, 1e-6) && BitEqual(combined.TotalCut, main.TotalCut)
            && Near(combined.TotalCutWithDitch, main.TotalCut + 288.0, 1e-6),
            $"边沟挖方 {combined.TotalDitchCut:0.###} m³（期望 288 = 1.44×200 m）、路基挖方 {combined.TotalCut:0.###}（无沟 {main.TotalCut:0.###}）");
    }
}
