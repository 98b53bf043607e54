/*
 * Builds a road vertical profile from a start point and a list of grade-change points with
 * optional vertical curve radii, then answers design elevation and grade queries at any station.
 * FromPi validates station order and works out the straight grade between consecutive points. It
 * fills in each point's curve elements: length R·|ω|, tangent half of that, external T²/2R. The
 * last point always gets a zero grade change and runs on as the tail. ElevationAt and GradeAt
 * first look for a curve containing the station and otherwise follow the straight grade of the
 * segment, extrapolating past either end; Sample, Describe and DescribeStations turn this into
 * sample points, a curve-element log and a CSV table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CadQuantityTakeoffToolbox.Features.Linear
{
    /// <summary>变坡点。施工图标注：变坡点桩号、高程、竖曲线半径 R。</summary>
    public sealed class VerticalPi
    {
        public double Station { get; set; }
        public double Elevation { get; set; }

        /// <summary>竖曲线半径 R，m；0 = 不设竖曲线（折线变坡）。</summary>
        public double CurveRadius { get; set; }

        public VerticalPi() { }
        public VerticalPi(double station, double elevation, double curveRadius = 0)
        {
            Station = station;
            Elevation = elevation;
            CurveRadius = curveRadius;
        }
    }

    /// <summary>
    /// 纵曲线要素（对齐 公路路线设计规范 竖曲线要素计算式）。
    /// Ltan = R·|Δi|/2，E = Ltan²/(2R)，变坡点前后各量 Ltan 的桩号为竖曲线起终点。
    /// </summary>
    public sealed class VerticalCurve
    {
        public int Index;
        public double Station;          // 变坡点桩号
        public double Elevation;        // 变坡点高程
        public double GradeIn;          // 变坡点前纵坡（小数，0.015 = 1.5%，上坡正、下坡负）
        public double GradeOut;         // 变坡点后纵坡
        public double GradeChange;      // ω = i2 - i1
        public double Radius;           // R；0 = 不设竖曲线
        public double Tangent;          // L_tan
        public double Length;           // 竖曲线长 L_ω
        public double External;         // E
        public double StationStart;     // 竖曲线起点桩号
        public double StationEnd;       // 竖曲线终点桩号
        public double ElevationStart;   // 起点高程（按前坡切线推算）
        public double ElevationEnd;     // 终点高程（按后坡切线推算）

        /// <summary>
        /// Length is only set when a radius and a non-zero grade change were given, so a zero
        /// length marks a plain grade break.
        /// </summary>
        public bool HasCurve => Length > 1e-9;
        /// <summary>
        /// A positive ω gets the sag label and a negative one the crest label; without a curve the
        /// no-curve label is used.
        /// </summary>
        public string Kind => HasCurve ? (GradeChange > 0 ? "凹曲线" : GradeChange < 0 ? "凸曲线" : "无竖曲线") : "无竖曲线";

        /// <summary>竖曲线内任一桩号的设计高程（圆曲线近似：y = y0 + i1·x + ω·x²/(2·Lω)）。</summary>
        public double ElevationAt(double station)
        {
            if (!HasCurve)
            {
                // Without a curve the point's own elevation is returned whatever the station;
                // VerticalAlignment only calls this for stations inside a curve's range.
                return Elevation;
            }

            // x is the distance into the curve, clamped to [0, Length] so stations outside get the
            // curve's end values. Example: ElevationStart 102, GradeIn 0.02, ω -0.04 and Length
            // 200 at x 100 give 102 + 2 - 0.04·10000/400 = 103, the tangent elevation 104 less the
            // external of 1.
            double x = Math.Max(0.0, Math.Min(Length, station - StationStart));
            return ElevationStart + GradeIn * x + GradeChange * x * x / (2.0 * Length);
        }

        /// <summary>竖曲线内任一桩号的纵坡。</summary>
        public double GradeAt(double station)
        {
            if (!HasCurve)
            {
                return GradeOut;
            }

            // The grade changes linearly from GradeIn at the start to GradeIn + ω = GradeOut at
            // the end; for example 0.02 to -0.02 over 200 m passes 0 at the point itself.
            double x = Math.Max(0.0, Math.Min(Length, station - StationStart));
            return GradeIn + GradeChange * (x / Length);
        }
    }

    /// <summary>
    /// 纵断面（ZDM）。由变坡点列表（含竖曲线半径）构建，供桩号→设计高程查询与逐桩纵断面采样。
    /// </summary>
    public sealed class VerticalAlignment
    {
        /// <summary>
        /// One entry per grade-change point, in the increasing station order FromPi enforces;
        /// lookups scan it linearly.
        /// </summary>
        private readonly List<VerticalCurve> _curves = new List<VerticalCurve>();

        public double StartStation { get; private set; }
        public double StartElevation { get; private set; }
        public double EndStation { get; private set; }
        public IReadOnlyList<VerticalCurve> Curves => _curves;

        /// <summary>起点纵坡（首个变坡点前的坡度；无变坡点时为 0）。</summary>
        public double StartGrade => _curves.Count > 0 ? _curves[0].GradeIn : 0.0;

        /// <summary>总爬升（终点高程 - 起点高程）。</summary>
        public double TotalRise => ElevationAt(EndStation) - StartElevation;

        /// <summary>指定桩号的设计高程（竖曲线段内按竖曲线推算、直坡段按坡度推算；超出首尾按首尾坡度线性外推）。</summary>
        public double ElevationAt(double station)
        {
            if (_curves.Count == 0)
            {
                return StartElevation;
            }

            // Curve ranges take precedence; FromPi rejects overlapping curves, so only at a shared
            // end point can two match, and then the earlier one wins.
            foreach (VerticalCurve curve in _curves)
            {
                if (curve.HasCurve && station >= curve.StationStart && station <= curve.StationEnd)
                {
                    return curve.ElevationAt(station);
                }
            }

            // Before the first point the first incoming grade is extended backward; since that
            // grade is computed from the start point, the line passes through StartElevation at
            // StartStation.
            if (station <= _curves[0].Station)
            {
                VerticalCurve first = _curves[0];
                return first.Elevation + first.GradeIn * (station - first.Station);
            }

            for (int index = 1; index < _curves.Count; index++)
            {
                if (station <= _curves[index].Station)
                {
                    VerticalCurve prev = _curves[index - 1];
                    VerticalCurve next = _curves[index];
                    if (Math.Abs(next.Station - prev.Station) < 1e-12)
                    {
                        return next.Elevation;
                    }

                    // Between two points the elevation follows next's incoming grade from prev.
                    // Example: prev at 200 with elevation 104, next at 500 with GradeIn -0.02, and
                    // station 400 give 104 - 4 = 100.
                    return prev.Elevation + next.GradeIn * (station - prev.Station);
                }
            }

            // Past the last point its outgoing grade is extended, which FromPi set equal to its
            // incoming grade.
            VerticalCurve last = _curves[_curves.Count - 1];
            return last.Elevation + last.GradeOut * (station - last.Station);
        }

        /// <summary>指定桩号的纵坡（竖曲线段内按竖曲线推算，直坡段取该段坡度，超出首尾取首尾坡度）。</summary>
        public double GradeAt(double station)
        {
            if (_curves.Count == 0)
            {
                return 0.0;
            }

            // Mirrors the search order of ElevationAt so grade and elevation agree at every
            // station; at a point without a curve the incoming grade is reported.
            foreach (VerticalCurve curve in _curves)
            {
                if (curve.HasCurve && station >= curve.StationStart && station <= curve.StationEnd)
                {
                    return curve.GradeAt(station);
                }
            }

            if (station <= _curves[0].Station)
            {
                return _curves[0].GradeIn;
            }

            for (int index = 1; index < _curves.Count; index++)
            {
                if (station <= _curves[index].Station)
                {
                    return _curves[index].GradeIn;
                }
            }

            return _curves[_curves.Count - 1].GradeOut;
        }

        /// <summary>
        /// 由起点 + 变坡点序列构建纵断面，并生成各竖曲线要素（公路路线设计规范 竖曲线要素计算式）。
        /// 最后一个变坡点之后是末段直坡段（不设竖曲线）。
        /// </summary>
        public static VerticalAlignment FromPi(
            double startStation,
            double startElevation,
            IEnumerable<VerticalPi> pis,
            double tailLength,
            out string? error)
        {
            // On any validation failure error is set and null is returned, so callers must check
            // error before using the result.
            error = null;
            var list = (pis ?? Enumerable.Empty<VerticalPi>()).Where(pi => pi is not null).ToList();
            if (list.Count == 0)
            {
                error = "至少需要一个变坡点";
                return null!;
            }

            // The start point acts as the first vertex, so the first grade-change point must lie
            // strictly after it, and each later point must be more than 1e-6 beyond the one
            // before.
            if (list[0].Station <= startStation + 1e-9)
            {
                error = "首个变坡点桩号 " + AlignmentMath.FormatStation(list[0].Station) +
                    " 必须大于起点 " + AlignmentMath.FormatStation(startStation);
                return null!;
            }

            for (int index = 1; index < list.Count; index++)
            {
                if (list[index].Station <= list[index - 1].Station + 1e-6)
                {
                    error = $"变坡点 {index + 1} 桩号未递增：{AlignmentMath.FormatStation(list[index].Station)} " +
                        $"≤ {AlignmentMath.FormatStation(list[index - 1].Station)}（请检查是否敲反）";
                    return null!;
                }
            }

            // EndStation extends the last point by the tail length; a negative tail counts as
            // zero.
            var vertical = new VerticalAlignment
            {
                StartStation = startStation,
                StartElevation = startElevation,
                EndStation = list[list.Count - 1].Station + Math.Max(0.0, tailLength)
            };

            // Prepending the start point gives n+1 vertices and n grades, so grades[i] is the
            // grade arriving at point i.
            var stations = new List<double> { startStation };
            var elevations = new List<double> { startElevation };
            stations.AddRange(list.Select(pi => pi.Station));
            elevations.AddRange(list.Select(pi => pi.Elevation));
            for (int index = 1; index < stations.Count; index++)
            {
                if (stations[index] - stations[index - 1] < 1e-9)
                {
                    error = "桩号 " + AlignmentMath.FormatStation(stations[index]) + " 处跨度为 0";
                    return null!;
                }
            }

            var grades = new List<double>();
            for (int index = 1; index < stations.Count; index++)
            {
                // Example: start 0 at 100, a point at 200 with elevation 104 and a point at 500
                // with elevation 98 give grades 0.02 and -0.02.
                grades.Add((elevations[index] - elevations[index - 1]) / (stations[index] - stations[index - 1]));
            }

            for (int index = 0; index < list.Count; index++)
            {
                VerticalPi pi = list[index];
                double gradeIn = grades[index];
                // The last point has no following grade, so it reuses its incoming grade; its ω is
                // 0 and it never gets a vertical curve.
                double gradeOut = index + 1 < grades.Count ? grades[index + 1] : gradeIn;
                var curve = new VerticalCurve
                {
                    Index = index + 1,
                    Station = pi.Station,
                    Elevation = pi.Elevation,
                    GradeIn = gradeIn,
                    GradeOut = gradeOut,
                    GradeChange = gradeOut - gradeIn,
                    Radius = pi.CurveRadius
                };

                if (pi.CurveRadius > 1e-9 && Math.Abs(curve.GradeChange) > 1e-12)
                {
                    // Example with R 5000 and grades 0.02 then -0.02: ω -0.04, Length 200, Tangent
                    // 100, External 100²/10000 = 1, and the curve runs from 100 (elevation 102) to
                    // 300 (elevation 102).
                    curve.Length = pi.CurveRadius * Math.Abs(curve.GradeChange);
                    curve.Tangent = curve.Length / 2.0;
                    curve.External = curve.Tangent * curve.Tangent / (2.0 * pi.CurveRadius);
                    curve.StationStart = curve.Station - curve.Tangent;
                    curve.StationEnd = curve.Station + curve.Tangent;
                    curve.ElevationStart = curve.Elevation - curve.GradeIn * curve.Tangent;
                    curve.ElevationEnd = curve.Elevation + curve.GradeOut * curve.Tangent;
                    // Only the start side of the curve is checked against the route start.
                    if (curve.StationStart < vertical.StartStation - 1e-6)
                    {
                        error = $"变坡点 {index + 1} 的竖曲线超出起点：" +
                            $"起点桩号 {AlignmentMath.FormatStation(curve.StationStart)} 早于路线起点";
                        return null!;
                    }
                }

                vertical._curves.Add(curve);
            }

            // Curves are in station order, so checking neighbours is enough to reject overlaps;
            // curves that touch within 1e-6 are allowed. A point without a curve occupies just
            // its own station, and only where the grade changes there (the last point never does).
            for (int index = 1; index < vertical._curves.Count; index++)
            {
                VerticalCurve prev = vertical._curves[index - 1];
                VerticalCurve curve = vertical._curves[index];
                double prevEnd = prev.HasCurve ? prev.StationEnd : prev.Station;
                double curveStart = curve.HasCurve ? curve.StationStart : curve.Station;
                bool prevBreaks = prev.HasCurve || Math.Abs(prev.GradeChange) > 1e-12;
                bool curveBreaks = curve.HasCurve || Math.Abs(curve.GradeChange) > 1e-12;
                if (prevBreaks && curveBreaks && prevEnd > curveStart + 1e-6)
                {
                    error = $"竖曲线 {prev.Index} 与 {curve.Index} 重叠：" +
                        $"{AlignmentMath.FormatStation(prevEnd)} > {AlignmentMath.FormatStation(curveStart)}";
                    return null!;
                }
            }

            return vertical;
        }

        /// <summary>按间距均匀采样 + 竖曲线起终点强制采样，返回桩号 + 高程（纵断面图节点）。</summary>
        public List<(double Station, double Elevation)> Sample(double interval, bool includeCritical = true)
        {
            var stations = new List<double>();
            // A non-positive interval falls back to 20 m steps.
            double step = interval <= 1e-6 ? 20.0 : interval;
            double station = StartStation;
            // Example: StartStation 0, EndStation 50 and step 20 give 0, 20 and 40 here, then 50
            // from the line below.
            while (station < EndStation - 1e-9)
            {
                stations.Add(station);
                station += step;
            }

            stations.Add(EndStation);
            // Critical stations (each point and each curve's ends) are added so the sampled
            // polyline hits the exact curve boundaries.
            if (includeCritical)
            {
                foreach (VerticalCurve curve in _curves)
                {
                    stations.Add(curve.Station);
                    if (curve.HasCurve)
                    {
                        stations.Add(curve.StationStart);
                        stations.Add(curve.StationEnd);
                    }
                }
            }

            // Stations outside the profile range are dropped; after sorting, any value within 1e-6
            // of the last kept one is skipped, so a critical station landing on a grid point
            // appears once.
            var sorted = stations.Where(s => s >= StartStation - 1e-9 && s <= EndStation + 1e-9)
                .OrderBy(s => s).ToList();
            var result = new List<(double, double)>(sorted.Count);
            double previous = double.NaN;
            foreach (double value in sorted)
            {
                if (!double.IsNaN(previous) && Math.Abs(value - previous) < 1e-6)
                {
                    continue;
                }

                result.Add((value, ElevationAt(value)));
                previous = value;
            }

            return result;
        }

        /// <summary>构建参数日志（纵曲线要素计算表，施工图复核用）。</summary>
        public List<string> Describe()
        {
            // The header shows start, end and total rise; TotalRise uses ElevationAt(EndStation),
            // so it includes the tail.
            var lines = new List<string>
            {
                $"纵曲线：起点 {AlignmentMath.FormatStation(StartStation)} 高程 {StartElevation:0.###}　" +
                    $"终点 {AlignmentMath.FormatStation(EndStation)} 高程 {ElevationAt(EndStation):0.###}　" +
                    $"总爬升 {TotalRise:+0.###;-0.###;0} m"
            };

            foreach (VerticalCurve curve in _curves)
            {
                // Grades are printed as signed percentages with three decimals, and the custom
                // format prints zero without a sign.
                string head = $"变坡点 {curve.Index}  {AlignmentMath.FormatStation(curve.Station)}  高程 {curve.Elevation:0.###}  " +
                    $"i1={curve.GradeIn * 100.0:+0.000;-0.000;0}%" +
                    $"  i2={curve.GradeOut * 100.0:+0.000;-0.000;0}%" +
                    $"  ω={curve.GradeChange * 100.0:+0.000;-0.000;0}%";
                // Each point adds one line, plus two more (elements and curve range) when it has a
                // vertical curve.
                if (!curve.HasCurve)
                {
                    lines.Add(head + "　不设竖曲线");
                    continue;
                }

                lines.Add(head + "  " + curve.Kind);
                lines.Add($"      R={curve.Radius:0.###}  T={curve.Tangent:0.###}  L={curve.Length:0.###}  E={curve.External:0.####}");
                lines.Add($"      竖曲线 {AlignmentMath.FormatStation(curve.StationStart)} ~ {AlignmentMath.FormatStation(curve.StationEnd)}　" +
                    $"起 {curve.ElevationStart:0.###} → 终 {curve.ElevationEnd:0.###}");
            }

            return lines;
        }

        /// <summary>纵断面桩号/设计高程表（CSV 文本）。</summary>
        public string DescribeStations(double interval)
        {
            var sb = new StringBuilder();
            sb.AppendLine("桩号,高程(m),坡度(%),竖曲线");
            // Rows follow Sample with critical stations included; numbers use the invariant
            // culture so the CSV decimal separator does not depend on the machine locale.
            foreach ((double station, double elevation) in Sample(interval))
            {
                // The curve column names the first curve whose range contains the station, so a
                // station on a curve end is labelled with that curve.
                VerticalCurve? curve = _curves.FirstOrDefault(c => c.HasCurve && station >= c.StationStart && station <= c.StationEnd);
                sb.AppendLine(string.Join(",",
                    AlignmentMath.FormatStation(station),
                    elevation.ToString("0.000", CultureInfo.InvariantCulture),
                    (GradeAt(station) * 100.0).ToString("0.000", CultureInfo.InvariantCulture),
                    curve == null ? "" : curve.Index + " " + curve.Kind));
            }

            return sb.ToString();
        }
    }
}
