/*
 * Runs a fixed series of hand-calculated checks against the horizontal and vertical alignment code
 * and reports pass and fail totals. Run clears the shared result lines and both counters, calls
 * every Check method in a set order, then appends a summary line. It echoes the text to the active
 * drawing's command line and writes it to a file. Each check builds small alignments or single
 * elements from known numbers and hands a labelled comparison to Ok. The chord-error helpers
 * sample an element and measure the largest sagitta between neighbouring samples.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using CadQuantityTakeoffToolbox.Features.Linear;
using CadQuantityTakeoffToolbox.Features.Sdk;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

/// <summary>
/// 道路线形内部数值自检：用手算结果逐项核对
/// HorizontalAlignment / VerticalAlignment 的内部数值，汇总通过与失败的项数并写入结果文件。
/// </summary>
internal static partial class AlignmentSelfCheckMenu
{
    /// <summary>
    /// Pass and fail totals for one run; Run zeroes them before any check and reads them for the
    /// closing RESULT line.
    /// </summary>
    private static int _pass;
    private static int _fail;

    /// <summary>
    /// Entry point for the XLZJ command; it can be run repeatedly because all shared state is reset
    /// first.
    /// </summary>
    [CadCommand("XLZJ")]
    public static void Run()
    {
        // Clearing the lines and counters first keeps results from an earlier run out of this
        // report.
        Lines.Clear();
        _pass = 0;
        _fail = 0;

        // The checks share one try block, so the first exception skips every later check and is
        // counted once under the "unhandled" label.
        try
        {
            CheckHorizontalElements();
            CheckSpiralCurvature();
            CheckArcGeometry();
            CheckDegenerateCircular();
            CheckChainContinuity();
            CheckStationSampling();
            CheckToleranceSampling();
            CheckBulgeRendering();
            CheckRecordCodec();
            CheckStationOffset();
            CheckTables();
            CheckSuperElevation();
            CheckWidening();
            CheckGroundModel();
            CheckDrawings();
            CheckStationBreaks();
            CheckRoadEarthwork();
            CheckDitches();
            CheckRetainingWalls();
            CheckPavement();
            CheckVertical();
            CheckVerticalTangency();
            CheckDesignCheck();
            CheckDeviceAuth();
        }
        catch (Exception ex)
        {
            Fail("unhandled", ex.GetType().Name + ": " + ex.Message);
        }

        // The summary is added last, so it is always the final line of both the command-line echo
        // and the file.
        var summary = $"RESULT pass={_pass} fail={_fail}";
        Lines.Add(summary);
        var text = string.Join(Environment.NewLine, Lines);

        // With no active document the editor messages are skipped, but the result file is still
        // written.
        var doc = Application.DocumentManager.MdiActiveDocument;
        doc?.Editor.WriteMessage(Environment.NewLine + text + Environment.NewLine);
        var outPath = WriteResultFile(text);
        doc?.Editor.WriteMessage("结果已写入：" + outPath + Environment.NewLine);
    }

    private static void CheckHorizontalElements()
    {
        // 算例：ZD(0,0) → PI1(0,300)，R=500，Ls=80，转角 30°。
        var zd = new Pt2(0d, 0d);
        // PI1 is 300 m due north of the start (azimuth 0 along +Y), so its station is 0 + 300 =
        // 300.
        var pi1 = new Pt2(0d, 300d);
        var alpha = AlignmentMath.DegToRad(30d);
        // PI2 lies 300 m beyond PI1 on a heading rotated 30° toward +X, giving a 30° right
        // deflection at PI1.
        var pi2 = new Pt2(300d * Math.Sin(alpha), 300d + 300d * Math.Cos(alpha));

        var pis = new List<AlignmentPi>
        {
            new(pi1, 500d, 80d),
            new(pi2, 0d, 0d)
        };

        var alignment = HorizontalAlignment.FromPi(0d, zd, 0d, pis, 0d, out var error);
        if (alignment == null)
        {
            Fail("h.create", error);
            return;
        }

        var curve = alignment.Curves[0];
        Ok("h.turn=30°", Near(AlignmentMath.RadToDeg(Math.Abs(curve.TurnAngle)), 30d, 1e-6), AlignmentMath.RadToDeg(curve.TurnAngle).ToString("0.######", CultureInfo.InvariantCulture));
        // Spiral shift p = Ls²/(24R) − Ls⁴/(2688R³) = 0.533333 − 0.000122 = 0.533211 for Ls=80,
        // R=500.
        Ok("h.p", Near(curve.P, 0.533211d, 1e-5), curve.P.ToString("0.######", CultureInfo.InvariantCulture));
        // q = Ls/2 − Ls³/(240R²) = 40 − 0.008533 = 39.991467.
        Ok("h.q", Near(curve.Q, 39.991467d, 1e-5), curve.Q.ToString("0.######", CultureInfo.InvariantCulture));
        // β0 = Ls/(2R) = 0.08 rad = 4.583662°.
        Ok("h.beta0=4.583662°", Near(AlignmentMath.RadToDeg(curve.SpiralAngle), 4.583662d, 1e-5), AlignmentMath.RadToDeg(curve.SpiralAngle).ToString("0.######", CultureInfo.InvariantCulture));
        // T = (R+p)·tan(α/2) + q = 500.533211 × 0.267949 + 39.991467 ≈ 174.109.
        Ok("h.T=174.108939", Near(curve.Tangent, 174.108939d, 1e-3), curve.Tangent.ToString("0.#####", CultureInfo.InvariantCulture));
        Ok("h.L=341.7994", Near(curve.CurveLength, 341.7994d, 1e-3), curve.CurveLength.ToString("0.#####", CultureInfo.InvariantCulture));
        Ok("h.E=18.1907", Near(curve.External, 18.1907d, 1e-3), curve.External.ToString("0.#####", CultureInfo.InvariantCulture));
        Ok("h.J=2T-L", Near(curve.Shortfall, curve.Tangent * 2d - curve.CurveLength, 1e-9));

        // ZH = K_PI1 − T，HZ = ZH + L。
        Ok("h.ZH", Near(curve.StationZh, 300d - curve.Tangent, 1e-6), AlignmentMath.FormatStation(curve.StationZh));
        // With T ≈ 174.108939, ZH ≈ 125.891061.
        Ok("h.HZ", Near(curve.StationHz, curve.StationZh + curve.CurveLength, 1e-6), AlignmentMath.FormatStation(curve.StationHz));
    }

    private static void CheckSpiralCurvature()
    {
        // 缓和曲线：曲率沿弧长线性增长，是曲线测设与直线的差别所在（直线曲率恒为 0）。
        var element = AlignmentElement.Spiral(0d, new Pt2(0d, 0d), 0d, 0d, 1d / 500d, 80d);
        Ok("s.k0=0", Near(element.At(0d).Curvature, 0d, 1e-12));
        Ok("s.kEnd=1/500", Near(element.At(80d).Curvature, 1d / 500d, 1e-12), element.At(80d).Curvature.ToString("0.######", CultureInfo.InvariantCulture));
        // Linear curvature growth puts exactly half the end curvature at the midpoint: 0.5 × 1/500
        // = 1/1000.
        Ok("s.kMid=1/1000", Near(element.At(40d).Curvature, 1d / 1000d, 1e-12), element.At(40d).Curvature.ToString("0.######", CultureInfo.InvariantCulture));

        // 缓和曲线总偏角 β0 = Ls / (2R)，终点方位 az0 + β0。
        const double beta0 = 80d / (2d * 500d);
        // β0 = 80 / 1000 = 0.08 rad; the start azimuth is 0, so the normalised end azimuth equals
        // β0.
        Ok("s.azEnd=β0", Near(AlignmentMath.NormalizeSigned(element.At(80d).Azimuth), beta0, 1e-9), AlignmentMath.NormalizeSigned(element.At(80d).Azimuth).ToString("0.########", CultureInfo.InvariantCulture));

        // 缓和曲线终点的横向偏移近似为 y ≈ Ls²/6R。
        var end = element.At(80d).Point;
        // 6400 / 3000 ≈ 2.1333 m. The next series term, Ls⁴/(336R³), is about 0.00098 m, so the 1
        // mm tolerance is met with little margin.
        const double p = 80d * 80d / (6d * 500d);
        Ok("s.y≈Ls²/6R（偏差<1mm）", Near(end.X, p, 1e-3), $"{end.X:0.######} vs {p:0.######}");
    }

    private static void CheckArcGeometry()
    {
        // 圆曲线上每个采样点到圆心的距离恒为 R——这是几何保真的最直观判据。
        var p0 = new Pt2(0d, 0d);
        const double radius = 500d;
        var element = AlignmentElement.Arc(0d, p0, 0d, radius, 100d);
        // Starting north at the origin and turning right, the centre lies one radius to the east.
        var center = new Pt2(radius, 0d);
        // Sampling at the start, quarter, middle and end catches drift that grows along the arc.
        foreach (var frac in new[] { 0d, 0.25d, 0.5d, 1d })
        {
            var point = element.At(100d * frac);
            var dist = point.Point.DistanceTo(center);
            Ok($"a.r@{frac * 100d:0}%", Near(dist, radius, 1e-6), dist.ToString("0.#######", CultureInfo.InvariantCulture));
        }

        // 半径 +500（右转）于 p0=(0,0)、az0=0 时，圆心在 (500,0)，终点方位角 = L/R = 0.2 rad。
        Ok("a.azEnd=0.2", Near(AlignmentMath.NormalizeSigned(element.At(100d).Azimuth), 0.2d, 1e-9), AlignmentMath.NormalizeSigned(element.At(100d).Azimuth).ToString("0.########", CultureInfo.InvariantCulture));

        // 反向圆弧（左转 R=−500）圆心在 (−500,0)。
        var left = AlignmentElement.Arc(0d, p0, 0d, -radius, 100d);
        // A negative radius turns left, so the centre moves to the west side.
        var centerLeft = new Pt2(-radius, 0d);
        Ok("a.left.center", Near(left.At(50d).Point.DistanceTo(centerLeft), radius, 1e-6));
    }

    private static void CheckDegenerateCircular()
    {
        // 无缓和曲线（R=400，Ls=0）：切线长必为 R·tan(α/2)、弧长为 R·α、p=q=0。
        var alpha = AlignmentMath.DegToRad(40d);
        // PI2 is 500 m from PI1 at a 40° deflection. Hand values: T = 400·tan20° ≈ 145.59, L = 400
        // × 0.69813 ≈ 279.25, E = 400/cos20° − 400 ≈ 25.67.
        var pi2 = new Pt2(500d * Math.Sin(alpha), 500d + 500d * Math.Cos(alpha));
        var pis2 = new List<AlignmentPi>
        {
            new(new Pt2(0d, 500d), 400d, 0d),
            new(pi2, 0d, 0d),
        };
        var a2 = HorizontalAlignment.FromPi(0d, new Pt2(0d, 0d), 0d, pis2, 0d, out var err2);
        if (a2 == null)
        {
            Fail("c.create", err2);
            return;
        }
        var c2 = a2.Curves[0];
        Ok("c.T=0.5α·R·tan", Near(c2.Tangent, 400d * Math.Tan(alpha / 2d), 1e-6), c2.Tangent.ToString("0.#####", CultureInfo.InvariantCulture));
        Ok("c.L=Rα", Near(c2.CurveLength, 400d * alpha, 1e-6), c2.CurveLength.ToString("0.#####", CultureInfo.InvariantCulture));
        Ok("c.E", Near(c2.External, 400d / Math.Cos(alpha / 2d) - 400d, 1e-6), c2.External.ToString("0.#####", CultureInfo.InvariantCulture));
        Ok("c.p=q=0", Near(c2.P, 0d, 1e-12) && Near(c2.Q, 0d, 1e-12));
    }

    private static void CheckChainContinuity()
    {
        // 三个交点：R=300 缓和 50、R=250 缓和 40，起点桩号 1000。
        var pis = new List<AlignmentPi>
        {
            new(new Pt2(0d, 200d), 300d, 50d),
            new(new Pt2(400d, 600d), 250d, 40d),
            new(new Pt2(900d, 500d), 0d, 0d),
        };
        // The start station of 1000 checks that station offsets carry through a chain of two
        // spiral curves.
        var alignment = HorizontalAlignment.FromPi(1000d, new Pt2(0d, 0d), 0d, pis, 50d, out var error);
        if (alignment == null)
        {
            Fail("k.create", error);
            return;
        }

        // 相邻元素首尾相接、方位角不跳变是所有后续计算（点号、桩号表、采样）的前提。
        var maxGap = 0d;
        // Starting at i = 1 compares each element with its predecessor. With one element or none,
        // the maximum stays 0.
        for (var i = 1; i < alignment.Elements.Count; i++)
        {
            var a = alignment.Elements[i - 1];
            var b = alignment.Elements[i];
            var endA = a.At(a.EndStation);
            var startB = b.At(b.StartStation);
            maxGap = Math.Max(maxGap, endA.Point.DistanceTo(startB.Point));
        }
        // 1e-6 m is 0.001 mm.
        Ok("k.元素首尾相接(<0.001mm)", maxGap < 1e-6, maxGap.ToString("0.########", CultureInfo.InvariantCulture));

        var maxAzGap = 0d;
        for (var i = 1; i < alignment.Elements.Count; i++)
        {
            var a = alignment.Elements[i - 1];
            var b = alignment.Elements[i];
            var azA = a.At(a.EndStation).Azimuth;
            var azB = b.At(b.StartStation).Azimuth;
            // NormalizeSigned keeps a wrap across 0/2π from reading as a jump of nearly 2π.
            maxAzGap = Math.Max(maxAzGap, Math.Abs(AlignmentMath.NormalizeSigned(azB - azA)));
        }
        Ok("k.方位角连续(<1e-7rad)", maxAzGap < 1e-7d, maxAzGap.ToString("0.#########", CultureInfo.InvariantCulture));
        Ok("k.全长>0", alignment.TotalLength > 500d, alignment.TotalLength.ToString("0.###", CultureInfo.InvariantCulture));
        Ok("k.曲线段累计", alignment.TotalCurveLength > 0d, alignment.TotalCurveLength.ToString("0.###", CultureInfo.InvariantCulture));
    }

    private static void CheckStationSampling()
    {
        // 每个关键桩号（ZH/HY/QZ/YH/HZ、起点、终点）都必须出现在采样集合里，坐标才能反查到。
        var pis = new List<AlignmentPi>
        {
            new(new Pt2(0d, 300d), 500d, 80d),
            new(new Pt2(300d * Math.Sin(AlignmentMath.DegToRad(30d)), 300d + 300d * Math.Cos(AlignmentMath.DegToRad(30d))), 0d, 0d),
        };
        var alignment = HorizontalAlignment.FromPi(0d, new Pt2(0d, 0d), 0d, pis, 0d, out var error);
        if (alignment == null)
        {
            Fail("n.create", error);
            return;
        }

        // Item1 of each sample is its station. Duplicate stations count as unsorted because the
        // test below requires strictly increasing values.
        var stations = alignment.Sample(20d, true).Select(s => s.Item1).ToList();
        var sorted = true;
        for (var i = 1; i < stations.Count; i++)
        {
            if (stations[i] <= stations[i - 1])
            {
                sorted = false;
                break;
            }
        }
        Ok("", sorted);
        // An empty sample list makes this indexing throw, which Run records as "unhandled".
        Ok("n.首点=起点", Near(stations[0], alignment.StartStation, 1e-9));
        Ok("n.末点=终点", Near(stations[stations.Count - 1], alignment.EndStation, 1e-9));

        var curve = alignment.Curves[0];
        Ok("n.含ZH", stations.Any(s => Near(s, curve.StationZh, 1e-6)));
        Ok("n.含HY", stations.Any(s => Near(s, curve.StationHy, 1e-6)));
        Ok("n.含QZ", stations.Any(s => Near(s, curve.StationQz, 1e-6)));
        Ok("n.含YH", stations.Any(s => Near(s, curve.StationYh, 1e-6)));
        Ok("n.含HZ", stations.Any(s => Near(s, curve.StationHz, 1e-6)));
    }

    private static void CheckToleranceSampling()
    {
        // 固定 10 m 采样在 R=50 的圆弧上弦中误差超过 100 mm；按容差 e 取弦长 L = √(8·e·R)，
        // 误差不超过 e。
        var radius = AlignmentElement.Arc(0d, new Pt2(0d, 0d), 0d, 50d, 100d);
        // The middle ordinate of chord c on radius R is about c²/(8R): 100 / 400 = 0.25 m, i.e.
        // 250 mm for a 10 m step at R=50.
        const double fixedStep = 10d;
        var fixedError = MaxChordError(radius, fixedStep);
        Ok("e.固定10m@R50超100mm（说明固定间距不可用）", fixedError > 0.1d, $"{fixedError * 1000d:0.#} mm");

        const double tolerance = 1.0d / 1000d;
        var adaptiveError = MaxChordErrorByTolerance(radius, tolerance);
        // The 1.15 factor allows for the c²/(8R) formula being an approximation, so a measured
        // error slightly over e still passes.
        Ok("e.容差1mm@R50达标", adaptiveError <= tolerance * 1.15d, $"{adaptiveError * 1000d:0.####} mm");

        // √(8eR) 在 R=50、e=1 mm 时约为 0.632 m，段长上限为 20 m。
        var step = radius.SegmentLengthFor(tolerance, 20d);
        var expected = Math.Sqrt(8d * tolerance * 50d);
        Ok("e.段长≈√(8eR)", Near(step, expected, expected * 0.01d), $"{step:0.####} vs {expected:0.####}");

        // 大半径圆弧的段长应自动变长，说明段长不是被压成固定值。
        var element = AlignmentElement.Arc(0d, new Pt2(0d, 0d), 0d, 5000d, 200d);
        // At R=5000 the expected step is √40 ≈ 6.32 m, about ten times the R=50 step and so above
        // the 5× threshold.
        Ok("e.段长随√R变大（大半径不该被压密）", element.SegmentLengthFor(tolerance, 20d) > step * 5d,
            $"{element.SegmentLengthFor(tolerance, 20d):0.###} vs {step:0.###}");

        // 直线无容差需求：返回上限。
        var line = AlignmentElement.Line(0d, new Pt2(0d, 0d), 0d, 100d);
        Ok("e.直线取段长上限", Near(line.SegmentLengthFor(tolerance, 20d), 20d, 1e-9), line.SegmentLengthFor(tolerance, 20d).ToString("0.###", CultureInfo.InvariantCulture));
    }

    // 以 step 为弦长采样整条元素，测量最大弦中误差：弧上每对相邻采样点的真实中点到弦的距离。
    // 注意必须用弧上的真实中间点，而不是弦的几何中点。
    private static double MaxChordError(AlignmentElement element, double step)
    {
        var stations = new List<double>();
        // At least one segment is used. Stations past the end are clamped to Length, so the last
        // segment may be shorter; for example, step 0.632 on 100 m gives 159 segments.
        var count = Math.Max(1, (int)Math.Ceiling(element.Length / step));
        for (var i = 0; i <= count; i++)
        {
            stations.Add(element.StartStation + Math.Min(i * step, element.Length));
        }

        return MaxMidDeviation(element, stations);
    }

    // 按成品的 SegmentLengthFor(tolerance) 采样整条元素，测量最大弦中误差（同上）。
    private static double MaxChordErrorByTolerance(AlignmentElement element, double tolerance)
    {
        var step = element.SegmentLengthFor(tolerance, 20d);
        var stations = new List<double>();
        var count = Math.Max(1, (int)Math.Ceiling(element.Length / step));
        for (var i = 0; i <= count; i++)
        {
            stations.Add(element.StartStation + Math.Min(i * step, element.Length));
        }
        return MaxMidDeviation(element, stations);
    }

    // 测量每对相邻采样点的弧上真实中点到弦的距离，取最大值。这是真实的弦中误差。
    private static double MaxMidDeviation(AlignmentElement element, List<double> stations)
    {
        var max = 0d;
        for (var i = 1; i < stations.Count; i++)
        {
            var hi = stations[i];
            var lo = stations[i - 1];
            // Skips zero-length pairs that clamping can create, since a degenerate chord gives no
            // meaningful sagitta.
            if (hi - lo < 1e-9)
            {
                continue;
            }

            var start = element.At(lo).Point;
            var end = element.At(hi).Point;
            // The arc point at the mid-station is used because the chord's own midpoint lies on
            // the chord and would always measure 0.
            var mid = element.At((lo + hi) / 2d).Point;
            max = Math.Max(max, DistanceToChord(mid, start, end));
        }

        return max;
    }

    private static double DistanceToChord(Pt2 point, Pt2 start, Pt2 end)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);
        // For a near-zero chord, the plain distance to the start point stands in for the
        // perpendicular distance.
        if (length < 1e-12)
        {
            return point.DistanceTo(start);
        }

        // The cross product of the point offset with the chord vector, divided by chord length, is
        // the perpendicular distance to the chord's line.
        return Math.Abs((point.X - start.X) * dy - (point.Y - start.Y) * dx) / length;
    }

    private static void CheckBulgeRendering()
    {
        // bulge（LWPOLYLINE 组码 42）=tan(θ/4)，θ 为方位角变化（右转为负）。
        var arc = AlignmentElement.Arc(0d, new Pt2(0d, 0d), 0d, 500d, 100d);
        var p0 = arc.At(0d).Point;
        var pm = arc.At(5d).Point;
        var p1 = arc.At(10d).Point;
        var bulge = AlignmentMath.BulgeOf(p0, pm, p1);
        // θ = 10 / 500 = 0.02 rad over the 10 m arc, so the expected |bulge| is tan(0.005) ≈
        // 0.00500004.
        var expected = Math.Tan(10d / 500d / 4d);
        Ok("b.右转bulge为负", bulge < 0d, bulge.ToString("0.########", CultureInfo.InvariantCulture));
        Ok("b.|bulge|=tan(θ/4)", Near(Math.Abs(bulge), expected, 1e-9), $"{Math.Abs(bulge):0.########} vs {expected:0.########}");

        // 反向圆弧（半径 −500）应是正 bulge。
        var arcLeft = AlignmentElement.Arc(0d, new Pt2(0d, 0d), 0d, -500d, 100d);
        Ok("b.左转bulge为正", AlignmentMath.BulgeOf(arcLeft.At(0d).Point, arcLeft.At(5d).Point, arcLeft.At(10d).Point) > 0d);

        // 直线元素的方位角恒定，bulge 为 0。
        var line = AlignmentElement.Line(0d, new Pt2(0d, 0d), 0d, 100d);
        Ok("b.直线bulge=0", Near(AlignmentMath.BulgeOf(line.At(0d).Point, line.At(50d).Point, line.At(100d).Point), 0d, 1e-12));

        // 几何保真：弧上一点到三点圆弧的误差应远小于到折线（弦）的距离，说明圆弧段比折线段更准。
        var arcPointM = arc.At(2.5d).Point;
        // The circle through three points on the arc is the arc's own circle, so its error at
        // another arc point stays near rounding level.
        var (circleCenter, circleRadius) = CircleThrough(p0, pm, p1);
        var bulgeError = Math.Abs(arcPointM.DistanceTo(circleCenter) - circleRadius);
        // At 2.5 m into a 10 m chord on R=500, the offset is about 2.5 × 7.5 / 1000 = 0.01875 m,
        // above the 10 mm checked below.
        var chordError = DistanceToChord(arcPointM, p0, p1);
        Ok("b.圆弧段误差远小于折线", bulgeError < chordError / 5d, $"圆弧 {bulgeError * 1000d:0.######} mm vs 折线 {chordError * 1000d:0.######} mm");
        Ok("b.折线在R500/10m下确实有可见误差(>10mm)", chordError > 0.01d, $"{chordError * 1000d:0.##} mm");
    }

    private static (Pt2 Center, double Radius) CircleThrough(Pt2 first, Pt2 middle, Pt2 last)
    {
        // d is twice the signed cross product of the three points; it is zero when they are
        // collinear.
        var d = 2d * (first.X * (middle.Y - last.Y) + middle.X * (last.Y - first.Y) + last.X * (first.Y - middle.Y));
        if (Math.Abs(d) < 1e-12)
        {
            // Collinear points have no finite circle, so an infinite radius is returned and any
            // distance comparison against it fails.
            return (new Pt2(0d, 0d), double.PositiveInfinity);
        }

        var f1 = first.X * first.X + first.Y * first.Y;
        var f2 = middle.X * middle.X + middle.Y * middle.Y;
        var f3 = last.X * last.X + last.Y * last.Y;
        var cx = (f1 * (middle.Y - last.Y) + f2 * (last.Y - first.Y) + f3 * (first.Y - middle.Y)) / d;
        var cy = (f1 * (last.X - middle.X) + f2 * (first.X - last.X) + f3 * (middle.X - first.X)) / d;
        var center = new Pt2(cx, cy);
        // The radius is measured from the computed centre to the first point; the other two points
        // are equidistant up to rounding.
        return (center, center.DistanceTo(first));
    }

    private static void CheckVertical()
    {
        // R=5000、前坡 1%、后坡 -0.5%：竖曲线长 L=75 m，切线长 T=37.5 m，E=T²/(2R)=0.140625 m。
        var pvis = new List<VerticalPi>
        {
            new(300d, 103d, 5000d),
            new(700d, 101d, 0d),
        };
        // The start is at station 0 with elevation 100. Grade in = (103 − 100) / 300 = 1%; grade
        // out = (101 − 103) / 400 = −0.5%.
        var vertical = VerticalAlignment.FromPi(0d, 100d, pvis, 0d, out var error);
        if (vertical == null)
        {
            Fail("v.create", error);
            return;
        }

        var curve = vertical.Curves[0];
        Ok("v.i1=1%", Near(curve.GradeIn, 0.01d, 1e-12), (curve.GradeIn * 100d).ToString("0.####", CultureInfo.InvariantCulture));
        Ok("v.i2=-0.5%", Near(curve.GradeOut, -0.005d, 1e-12), (curve.GradeOut * 100d).ToString("0.####", CultureInfo.InvariantCulture));
        // ω = i2 − i1 = −0.005 − 0.01 = −0.015. A negative change is a crest, hence the convex
        // kind checked next.
        Ok("v.ω=-1.5%", Near(curve.GradeChange, -0.015d, 1e-12));
        Ok("v.凸曲线", curve.Kind == "凸曲线", curve.Kind);
        // L = R·|ω| = 5000 × 0.015 = 75, T = L/2 = 37.5, E = 37.5² / 10000 = 0.140625, and the
        // curve runs from 300 ± 37.5.
        Ok("v.L=75", Near(curve.Length, 75d, 1e-9), curve.Length.ToString("0.####", CultureInfo.InvariantCulture));
        Ok("v.T=37.5", Near(curve.Tangent, 37.5d, 1e-9), curve.Tangent.ToString("0.####", CultureInfo.InvariantCulture));
        Ok("v.E=0.140625", Near(curve.External, 0.140625d, 1e-9), curve.External.ToString("0.######", CultureInfo.InvariantCulture));
        Ok("v.竖曲线起点=262.5", Near(curve.StationStart, 262.5d, 1e-9), AlignmentMath.FormatStation(curve.StationStart));
        Ok("v.竖曲线终点=337.5", Near(curve.StationEnd, 337.5d, 1e-9), AlignmentMath.FormatStation(curve.StationEnd));

        // 变坡点处凸曲线比切线低：103 − 0.140625 = 102.859375。
        Ok("v.变坡点低于切线", Near(vertical.ElevationAt(300d), 102.859375d, 1e-9), vertical.ElevationAt(300d).ToString("0.######", CultureInfo.InvariantCulture));

        // 坡段上高程按坡度线性变化：S=100 处 100 + 1 = 101。
        Ok("v.坡段S=100", Near(vertical.ElevationAt(100d), 101d, 1e-9), vertical.ElevationAt(100d).ToString("0.######", CultureInfo.InvariantCulture));
        // S=500 lies beyond the curve end at 337.5, so it is on the −0.5% tangent: 103 − 0.5 × 200
        // / 100 = 102.
        var end = 103d - 0.5d * 200d / 100d;
        Ok("v.坡段S=500", Near(vertical.ElevationAt(500d), end, 1e-9), vertical.ElevationAt(500d).ToString("0.######", CultureInfo.InvariantCulture));
    }
}
