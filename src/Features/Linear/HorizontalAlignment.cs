/*
 * Builds a road centreline from a start station, point and azimuth plus a list of intersection
 * points, then answers point lookups and produces samples and reports. FromPi runs in four passes:
 * it computes each point's curve parameters through ComputeElements, rejects curves that overlap
 * in station, then walks the points appending line, spiral, arc and spiral elements while carrying
 * the current station, point and azimuth, and finally adds an optional tail line. At clamps a
 * station and asks the elements in order. Sample and SampleByTolerance gather stations, add the
 * curve key stations, clamp, de-duplicate and sort them, then evaluate At.
 */
#nullable enable
using System.Globalization;
using System.Text;

namespace CadQuantityTakeoffToolbox.Features.Linear;

/// <summary>
/// 连续平曲线：首尾以<b>任意桩号 + 任意坐标/方位</b>起止。
/// 相邻 JD 间记录<b>一个</b>单曲线（Ls/R 值仅适用于该段）；
/// 各区间拼装为若干 <see cref="AlignmentElement"/>（直线/缓和/圆曲线，中间段可带前/后缓和），
/// 桩号全局连续无重叠。
/// </summary>
public sealed class HorizontalAlignment
{
    public double StartStation { get; private set; }
    public Pt2 StartPoint { get; private set; }
    /// <summary>
    /// Normalized by FromPi, and used as the direction of the first element laid out from
    /// StartPoint.
    /// </summary>
    public double StartAzimuth { get; private set; }

    /// <summary>
    /// Appended only in increasing station order, each element starting at the previous one's end
    /// station, so At can scan them in order.
    /// </summary>
    private readonly List<AlignmentElement> _elements = [];
    /// <summary>
    /// One record per intersection point, including points that get no curve, so Index runs 1..n
    /// with no gaps.
    /// </summary>
    private readonly List<AlignmentCurve> _curves = [];

    public IReadOnlyList<AlignmentElement> Elements => _elements;
    public IReadOnlyList<AlignmentCurve> Curves => _curves;

    /// <summary>
    /// With no elements the end falls back to the start, so TotalLength is 0.
    /// </summary>
    public double EndStation => _elements.Count > 0 ? _elements[^1].EndStation : StartStation;
    public double TotalLength => EndStation - StartStation;
    /// <summary>
    /// Counts spirals and arcs together, i.e. every element that is not a straight line.
    /// </summary>
    public double TotalCurveLength => _elements.Where(e => e.Kind != AlignmentElementKind.Line)
        .Sum(e => e.Length);

    /// <summary>按桩号取中线点（含方位角/半径）。超界会夹到端点。</summary>
    public AlignmentPoint At(double station)
    {
        // An empty alignment still answers with the start point and azimuth, and passes 0 as the
        // radius argument.
        if (_elements.Count == 0) return new AlignmentPoint(StartPoint, StartAzimuth, 0);
        // Clamps to the covered range, e.g. start 1000 and end 1500 turn a request for 1600 into
        // 1500.
        double s = Math.Max(StartStation, Math.Min(EndStation, station));
        // The first element in station order that reports containing s answers.
        foreach (var e in _elements)
            if (e.Contains(s)) return e.At(s);
        // Fallback for a clamped station that no element claims; it snaps to whichever end of the
        // alignment it is at or before.
        return s <= StartStation ? _elements[0].At(StartStation) : _elements[^1].At(EndStation);
    }

    public Pt2 PointAt(double station) => At(station).Point;

    /// <summary>
    /// 顺序采样：覆盖全线 + 各单曲线的主桩（ZH/HY/QZ/YH/HZ）。
    /// <paramref name="interval"/> ≤ 0 时退 20 m。
    /// </summary>
    public List<(double Station, AlignmentPoint Point)> Sample(double interval, bool includeCritical = true)
    {
        var stations = new List<double>();
        // A zero, negative or tiny interval falls back to 20 m.
        double step = interval <= 1e-6 ? 20.0 : interval;
        // Stops just short of the end so the end station is not duplicated, e.g. 0 to 50 at 20 m
        // gives 0, 20, 40, then 50 is added below.
        for (double s = StartStation; s < EndStation - 1e-9; s += step) stations.Add(s);
        stations.Add(EndStation);
        if (includeCritical)
        {
            // 元素端点（如 BC/CE）作为细分关键桩，确保每段均有采样点
            foreach (var e in _elements) stations.Add(e.StartStation);
            foreach (var c in _curves)
            {
                if (!c.HasCurve) continue;
                stations.Add(c.StationZh); stations.Add(c.StationHy); stations.Add(c.StationQz);
                stations.Add(c.StationYh); stations.Add(c.StationHz);
            }
        }
        // Clamps the stations, merges any within 1e-6 of an already kept one (the first occurrence
        // wins), sorts them, then evaluates each.
        return stations.Select(s => Math.Max(StartStation, Math.Min(EndStation, s)))
            .Distinct(new StationComparer(1e-6))
            .OrderBy(s => s).ToList()
            .Select(s => (s, At(s))).ToList();
    }

    /// <summary>
    /// 由"任意桩号起 → 各交点 PI → 任意末桩/坐标止"构建（连续平曲线）。
    /// 区间 i：P(i−1)→Pi(i) 为直线段段 i；末一个交点后有直线（末段）。
    /// </summary>
    public static HorizontalAlignment? FromPi(
        double startStation, Pt2 startPoint, double startAzimuth,
        IEnumerable<AlignmentPi> pis, double tailLength, out string? error)
    {
        error = null;
        // Null entries are dropped silently rather than reported.
        var list = (pis ?? Enumerable.Empty<AlignmentPi>()).Where(p => p != null).ToList();
        if (list.Count == 0) { error = "至少需要一个交点（PI）"; return null; }
        if (tailLength < 0) { error = "末端直线长度不能为负"; return null; }

        // Radius 0 is allowed and means the point gets no curve.
        for (int i = 0; i < list.Count; i++)
            if (list[i].Radius < 0) { error = $"交点 {i + 1} 半径不能为负（{list[i].Radius}）"; return null; }

        var alignment = new HorizontalAlignment
        {
            StartStation = startStation,
            StartPoint = startPoint,
            StartAzimuth = AlignmentMath.NormalizeAzimuth(startAzimuth),
        };

        // 1) 曲线参数 → 各单曲线记录
        var curves = new List<AlignmentCurve>();
        // Running station measured along the straight legs between points, less each earlier
        // curve's J (2T − L), which is what each PiStation records.
        double station = startStation;
        Pt2 prev = startPoint;
        for (int i = 0; i < list.Count; i++)
        {
            var pi = list[i];
            double az = AlignmentMath.AzimuthBetween(prev, pi.Point);
            if (double.IsNaN(az)) { error = $"交点 {i + 1} 与前一点重合"; return null; }
            // E.g. start station 1000 and a first point 300 m away give PiStation 1300.
            double tangentIn = prev.DistanceTo(pi.Point);
            station += tangentIn;

            // 转角：相邻 PI 方位角差（转角系统带符号 [-π,π)）；末交点无前向边
            double azOut = i + 1 < list.Count ? AlignmentMath.AzimuthBetween(pi.Point, list[i + 1].Point) : az;
            if (i + 1 < list.Count && double.IsNaN(azOut)) { error = $"交点 {i + 2} 与交点 {i + 1} 重合"; return null; }
            // Signed turn whose sign gives the side of the bend and later the sign of the radius.
            double turn = i + 1 < list.Count ? AlignmentMath.NormalizeSigned(azOut - az) : 0;

            var curve = new AlignmentCurve
            {
                Index = i + 1,
                Pi = pi.Point,
                PiStation = station,
                TurnAngle = turn,
                Radius = pi.Radius,
                SpiralLength = pi.Spiral,
            };
            // Curve parameters are computed only for inner points with a positive radius.
            if (i + 1 < list.Count && pi.Radius > 0)
            {
                // A near-zero turn leaves the point without curve parameters, like a zero radius.
                if (Math.Abs(turn) < 1e-9) { curve.TurnAngle = 0; }
                else
                {
                    // Turns within 1e-6 rad of π are rejected here, before ComputeElements runs.
                    if (Math.Abs(turn) >= Math.PI - 1e-6) { error = $"交点 {i + 1} 转角 {AlignmentMath.RadToDeg(Math.Abs(turn)):0.##}° 接近 180°，回头曲线不支持"; return null; }
                    if (!ComputeElements(curve, out error)) return null;
                }
            }
            curves.Add(curve);
            station -= curve.Shortfall;
            prev = pi.Point;
        }

        // 2) 单曲线桩号不得相互重叠（& 首段须在起点之后）
        double minZh = startStation;
        // Each curve's ZH (PiStation − Tangent) must not fall before the start station or before
        // the end (ZH + L) of the previous curve. E.g. start 0 with PiStation 100 and T 120 gives
        // ZH −20, which is rejected.
        for (int i = 0; i < curves.Count; i++)
        {
            var c = curves[i];
            if (!c.HasCurve) continue;
            double zh = c.PiStation - c.Tangent;
            if (zh < minZh - 1e-6) { error = $"交点 {c.Index} 的曲线与前一段重叠：ZH 桩号 {AlignmentMath.FormatStation(zh)} 落在 {AlignmentMath.FormatStation(minZh)} 之前（前一段结束于此）"; return null; }
            minZh = zh + c.CurveLength;
        }

        // 3) 沿交点构建元素（严格桩号序）
        double sLine = startStation;
        Pt2 cur = startPoint;
        double heading = alignment.StartAzimuth;
        for (int i = 0; i < curves.Count; i++)
        {
            var curve = curves[i];
            bool last = i == curves.Count - 1;

            if (!curve.HasCurve)
            {
                // The last point ends the loop, and step 4 continues from the current point and
                // direction.
                if (last) break; // 后续结束 → 末段直线+可选末尾段
                double span = cur.DistanceTo(curve.Pi);
                if (span > 1e-9)
                {
                    alignment._elements.Add(AlignmentElement.Line(sLine, cur, heading, span));
                    sLine += span;
                    cur = curve.Pi;
                }
                // For a point without a curve, the direction turns straight onto the next leg.
                if (i + 1 < curves.Count) heading = AlignmentMath.AzimuthBetween(curve.Pi, curves[i + 1].Pi);
                continue;
            }

            // 圆半径符号：与转角同向
            double rSigned = Math.Sign(curve.TurnAngle) * curve.Radius;
            double j = 1.0 / rSigned;

            double zhStation = curve.PiStation - curve.Tangent;
            // The tangent before the curve runs from the current station up to PiStation −
            // Tangent, and it is skipped if that gap is not positive.
            double straight = zhStation - sLine;
            if (straight > 1e-9)
            {
                alignment._elements.Add(AlignmentElement.Line(sLine, cur, heading, straight));
                sLine += straight;
                cur = AlignmentMath.Offset(cur, heading, straight);
            }
            curve.StationZh = sLine;
            curve.Zh = cur;

            if (curve.SpiralLength > 1e-9)
            {
                // The entry spiral runs from curvature 0 to j over Ls, and its end point and
                // azimuth become HY and the start of the arc, so the arc continues tangentially.
                var entrySpiral = AlignmentElement.Spiral(sLine, cur, heading, 0, j, curve.SpiralLength);
                alignment._elements.Add(entrySpiral);
                curve.StationHy = sLine + curve.SpiralLength;
                curve.Hy = entrySpiral.At(curve.StationHy).Point;
                sLine = curve.StationHy;
                cur = curve.Hy;
                heading = entrySpiral.At(curve.StationHy).Azimuth;
            }
            else { curve.StationHy = sLine; curve.Hy = cur; }

            // Arc length is L − 2Ls = R(θ − 2β0). E.g. R 500, Ls 100 and θ 0.6 rad give β0 0.1, L
            // 400 and an arc of 200.
            double lc = curve.CurveLength - 2 * curve.SpiralLength;
            if (lc > 1e-9)
            {
                var arc = AlignmentElement.Arc(sLine, cur, heading, rSigned, lc);
                alignment._elements.Add(arc);
                sLine += lc;
                cur = arc.At(sLine).Point;
                heading = arc.At(sLine).Azimuth;
            }
            curve.StationYh = sLine;
            curve.Yh = cur;

            if (curve.SpiralLength > 1e-9)
            {
                // The exit spiral ramps curvature back from j to 0, leaving heading as the direction
                // for the next straight.
                var exitSpiral = AlignmentElement.Spiral(sLine, cur, heading, j, 0, curve.SpiralLength);
                alignment._elements.Add(exitSpiral);
                sLine += curve.SpiralLength;
                cur = exitSpiral.At(sLine).Point;
                heading = exitSpiral.At(sLine).Azimuth;
            }
            curve.StationHz = sLine;
            curve.Hz = cur;
            // QZ sits halfway along L from ZH. Its point is looked up through At, which already
            // covers this curve's elements.
            curve.StationQz = curve.StationZh + curve.CurveLength / 2;
            curve.Qz = alignment.At(curve.StationQz).Point;
        }

        // 4) 沿最后一个交点方向的末段直线（任意终点/末桩设计）
        double end = alignment._elements.Count > 0 ? alignment._elements[^1].EndStation : startStation;
        // The tail runs from the current point along the last direction. Without a tail, an
        // alignment must already have some elements.
        if (tailLength > 1e-9)
        {
            alignment._elements.Add(AlignmentElement.Line(end, cur, heading, tailLength));
        }
        else if (alignment._elements.Count == 0)
        {
            error = "没有任何元素：请检查交点与半径设置"; return null;
        }

        // Curves are attached only on success, so a failed build never leaves partial curve data
        // behind.
        alignment._curves.AddRange(curves);
        return alignment;
    }

    /// <summary>
    /// Fills p, q, β0, T, L, E and J for one curve. E.g. R 500, Ls 100 and θ 0.6 give p ≈ 0.833, q
    /// ≈ 49.983, T ≈ 204.91, L = 400, E ≈ 24.25 and J ≈ 9.82.
    /// </summary>
    private static bool ComputeElements(AlignmentCurve curve, out string? error)
    {
        error = null;
        double r = curve.Radius, ls = curve.SpiralLength;
        double theta = Math.Abs(curve.TurnAngle);
        if (r <= 0) { error = $"交点 {curve.Index} 半径必须大于 0"; return false; }
        if (ls < 0) { error = $"交点 {curve.Index} 缓和曲线长不能为负"; return false; }

        double beta0 = 0;
        double p = 0, q = 0;
        if (ls > 1e-9)
        {
            p = ls * ls / (24 * r) - Math.Pow(ls, 4) / (2688 * Math.Pow(r, 3));
            q = ls / 2 - Math.Pow(ls, 3) / (240 * r * r);
            // 总缓和曲线角 β0 = Ls/(2R)
            beta0 = ls / (2 * r);
            // 需要 2·β0 < θ（否则无圆曲线段）
            if (2 * beta0 >= theta - 1e-9)
            {
                error = $"交点 {curve.Index} 缓和曲线过长：β0={AlignmentMath.RadToDeg(beta0):0.###}° ×2" +
                        $" ≥ 转角 {AlignmentMath.RadToDeg(theta):0.###}°，圆曲线段将为负";
                return false;
            }
        }

        // 切线长 T = (R + p)·tan(θ/2) + q，转角系统 θ ∈ (0, π)
        double half = theta * 0.5;
        // tan(θ/2) grows without bound near θ = π, so turns within about 2e-4 rad of π are
        // rejected here.
        if (half > Math.PI / 2 - 1e-4)
        {
            error = $"交点 {curve.Index} 转角 {AlignmentMath.RadToDeg(theta):0.####}° 过大（接近回头），" +
                    "单曲线无法布置：切线长将趋于无穷";
            return false;
        }
        double tan = (r + p) * Math.Tan(half) + q;
        // 曲线全长 L = R·(θ − 2β0) + 2Ls
        double L = r * (theta - 2 * beta0) + 2 * ls;
        // 外距 E = (R + p)/cos(θ/2) − R
        double ext = (r + p) / Math.Cos(half) - r;
        // 切曲差 J = 2T − L
        double js = 2 * tan - L;

        curve.P = p;
        curve.Q = q;
        curve.SpiralAngle = beta0;
        curve.Tangent = tan;
        curve.CurveLength = L;
        curve.External = ext;
        curve.Shortfall = js;
        return true;
    }

    /// <summary>
    /// 起伏度自适应采样：每个元素按 <paramref name="chordTolerance"/> 给出最大允许弦长
    /// （<paramref name="maxSegment"/> 为元素内弦长上限）。
    /// 均匀采样在圆/缓和上等价于自适应。
    /// </summary>
    public List<(double Station, AlignmentPoint Point)> SampleByTolerance(
        double chordTolerance, double maxSegment = 20, bool includeCritical = true)
    {
        var stations = new List<double>();
        // Unlike Sample, an empty alignment yields no samples at all.
        if (_elements.Count == 0) return [];
        foreach (var e in _elements)
        {
            double seg = e.SegmentLengthFor(chordTolerance, maxSegment);
            // Each element gets at least one step, with offsets capped at its length so the last
            // sample lands on its end. E.g. length 45 and step 20 give 0, 20, 40, 45.
            int n = (int)Math.Ceiling(e.Length / seg);
            if (n < 1) n = 1;
            for (int i = 0; i <= n; i++)
            {
                double off = Math.Min(i * seg, e.Length);
                stations.Add(e.StartStation + off);
            }
        }
        if (includeCritical)
        {
            foreach (var c in _curves)
            {
                if (!c.HasCurve) continue;
                stations.Add(c.StationZh); stations.Add(c.StationHy); stations.Add(c.StationQz);
                stations.Add(c.StationYh); stations.Add(c.StationHz);
            }
        }
        // Sorted first, so dropping stations within 1e-6 of the last kept one removes every
        // near-duplicate.
        var ordered = stations.Select(s => Math.Max(StartStation, Math.Min(EndStation, s)))
            .OrderBy(s => s).ToList();
        var result = new List<(double, AlignmentPoint)>(ordered.Count);
        double prev = double.NaN;
        foreach (double s in ordered)
        {
            if (!double.IsNaN(prev) && Math.Abs(s - prev) < 1e-6) continue;
            result.Add((s, At(s)));
            prev = s;
        }
        return result;
    }

    /// <summary>给定允许弦高误差，推荐的（各元素中最紧的）段长。</summary>
    public double TightestSegment(double chordTolerance, double maxSegment = 20)
        => _elements.Count == 0 ? maxSegment
            : _elements.Min(e => e.SegmentLengthFor(chordTolerance, maxSegment));

    /// <summary>文本描述：起点、各曲线参数、元素范围。</summary>
    public List<string> Describe()
    {
        var lines = new List<string>
        {
            $"平曲线：起点 {AlignmentMath.FormatStation(StartStation)}　终点 {AlignmentMath.FormatStation(EndStation)}　全长 {TotalLength:0.###} m（曲线段 {TotalCurveLength:0.###} m）" +
            $"　方位角 {AlignmentMath.RadToDeg(StartAzimuth):0.####}°",
        };
        if (_curves.Count == 0) { lines.Add("（无交点）"); return lines; }
        foreach (var c in _curves)
        {
            string jd = $"JD{c.Index}  {AlignmentMath.FormatStation(c.PiStation)}  {c.TurnDescription}";
            // A point without a curve gets only its header line.
            if (!c.HasCurve) { lines.Add(jd + "　不设曲线"); continue; }
            lines.Add($"{jd}  R={c.Radius:0.###}  Ls={c.SpiralLength:0.###}");
            lines.Add($"      p={c.P:0.####}  q={c.Q:0.####}  β0={AlignmentMath.RadToDeg(c.SpiralAngle):0.####}°" +
                      $"  T={c.Tangent:0.###}  L={c.CurveLength:0.###}  E={c.External:0.###}  J={c.Shortfall:0.###}");
            lines.Add($"      ZH {AlignmentMath.FormatStation(c.StationZh)}  HY {AlignmentMath.FormatStation(c.StationHy)}" +
                      $"  QZ {AlignmentMath.FormatStation(c.StationQz)}  YH {AlignmentMath.FormatStation(c.StationYh)}" +
                      $"  HZ {AlignmentMath.FormatStation(c.StationHz)}");
        }
        return lines;
    }

    /// <summary>逐桩坐标表（CSV 表头 + 全行，用于落盘与复核）。</summary>
    public string DescribeStations(double interval)
    {
        var sb = new StringBuilder();
        sb.AppendLine("桩号,X,Y,方位角(度),半径(m)");
        // Uses Sample with key stations included. Numbers are written with the invariant culture
        // so the decimal separator is always '.', and an infinite radius prints as ∞.
        foreach (var (s, p) in Sample(interval))
            sb.AppendLine(string.Join(",", [
                AlignmentMath.FormatStation(s),
                p.Point.X.ToString("0.000", CultureInfo.InvariantCulture),
                p.Point.Y.ToString("0.000", CultureInfo.InvariantCulture),
                AlignmentMath.RadToDeg(p.Azimuth).ToString("0.0000", CultureInfo.InvariantCulture),
                double.IsInfinity(p.Radius) ? "∞" : p.Radius.ToString("0.###", CultureInfo.InvariantCulture),
            ]));
        return sb.ToString();
    }

    /// <summary>
    /// The constant hash sends every pair to Equals, because tolerance-equal values could otherwise
    /// hash apart. The cost is quadratic comparisons.
    /// </summary>
    private sealed class StationComparer(double tolerance) : IEqualityComparer<double>
    {
        public bool Equals(double a, double b) => Math.Abs(a - b) <= tolerance;
        public int GetHashCode(double value) => 0;
    }
}
