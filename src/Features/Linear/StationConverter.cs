/*
 * Converts between continuous chainage and displayed stations across station breaks, and between
 * station/offset and plan coordinates. Create sorts break records by OldStation and drops
 * zero-value ones. It turns each break into a continuous location by removing the start station
 * and all earlier deltas. ToDisplay, ToContinuous, IsInGap and Describe all walk that ascending
 * list, adding a break's delta once the walk passes its location. StationOffset takes a converter,
 * using Identity when none is given, and changes displayed stations into alignment chainage before
 * projecting. It converts the matched chainage back to a displayed station for its result.
 */
namespace CadQuantityTakeoffToolbox.Features.Linear;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// 一条断链记录：断链点的新桩号与旧桩号。
/// </summary>
public sealed class StationBreakRecord
{
    /// <summary>
    /// 断链点的新桩号。
    /// </summary>
    public double NewStation { get; set; }

    /// <summary>
    /// 断链点的旧桩号。
    /// </summary>
    public double OldStation { get; set; }

    /// <summary>
    /// 断链量。正值是长链、负值是短链。
    /// </summary>
    public double Value => NewStation - OldStation;

    /// <summary>
    /// 是否是长链。
    /// </summary>
    public bool IsLongChain => Value > 0;

    /// <inheritdoc/>
    public override string ToString()
    {
        // Breaks within 1e-9 of zero are labelled as none; otherwise the sign of Value picks long
        // or short.
        string kind = Math.Abs(Value) < 1e-9
            ? "无断链"
            : IsLongChain ? "长链" : "短链";
        return $"{AlignmentMath.FormatStation(NewStation)} = {AlignmentMath.FormatStation(OldStation)}（{kind} {Math.Abs(Value):0.###}m）";
    }
}

/// <summary>
/// 断链里程转换：连续里程 ↔ 表面桩号。经过断链点后表面桩号整体偏移累计断链量。
/// </summary>
public sealed class StationConverter
{
    /// <summary>
    /// This is the display station at continuous chainage 0.
    /// </summary>
    private readonly double _startStation;

    /// <summary>
    /// 断链序列，按连续里程升序；每项为断链点处的连续里程与断链量。
    /// </summary>
    private readonly List<(double Location, double Delta)> _breaks;

    /// <summary>
    /// 起桩桩号。
    /// </summary>
    public double StartStation => _startStation;

    /// <summary>
    /// 断链数量。
    /// </summary>
    public int Count => _breaks.Count;

    /// <summary>
    /// 全部断链量之和。
    /// </summary>
    public double TotalDelta => _breaks.Sum(item => item.Delta);

    /// <summary>
    /// The list is stored as given; Create and Identity pass freshly built lists that nothing else
    /// holds.
    /// </summary>
    private StationConverter(double startStation, List<(double Location, double Delta)> breaks)
    {
        _startStation = startStation;
        _breaks = breaks;
    }

    /// <summary>
    /// 由断链记录构建转换器。
    /// </summary>
    public static StationConverter Create(double startStation, IEnumerable<StationBreakRecord> breaks)
    {
        // A null sequence counts as empty; null records and zero-value breaks are dropped, and the
        // rest are ordered by OldStation.
        List<StationBreakRecord> ordered = (breaks ?? Enumerable.Empty<StationBreakRecord>())
            .Where(item => item is not null && Math.Abs(item.Value) > 1e-9)
            .OrderBy(item => item.OldStation)
            .ToList();
        if (ordered.Count == 0)
        {
            return new StationConverter(startStation, new List<(double Location, double Delta)>());
        }

        List<(double Location, double Delta)> chain = new();
        double accumulated = 0;
        foreach (StationBreakRecord item in ordered)
        {
            // OldStation is the display value reached just before the break, so subtracting the
            // start and all earlier deltas gives its continuous chainage. For example, start 1000
            // with break 1520 = 1500 (+20) gives location 500, and then 1990 = 2000 (−10) gives
            // 2000 − 1000 − 20 = 980.
            double location = item.OldStation - startStation - accumulated;
            chain.Add((location, item.Value));
            accumulated += item.Value;
        }

        return new StationConverter(startStation, chain);
    }

    /// <summary>
    /// 连续里程 → 表面桩号。
    /// </summary>
    public double ToDisplay(double continuous)
    {
        // Adds the delta of every break lying more than 1e-9 before the chainage; at a break's own
        // location the pre-break value is returned. With the example breaks, 500 gives 1500, 600
        // gives 1620 and 1000 gives 2010.
        double accumulated = 0;
        foreach ((double location, double delta) in _breaks)
        {
            if (continuous > location + 1e-9)
            {
                accumulated += delta;
            }
        }

        return _startStation + continuous + accumulated;
    }

    /// <summary>
    /// 表面桩号 → 连续里程。
    /// </summary>
    public double ToContinuous(double display)
    {
        // Walks the breaks in order and stops at the first whose pre-break display value is not
        // below the input, undoing only the deltas before it. With the example breaks, 1620 passes
        // the first break (1500) and stops at the second (2000), giving 600. A value such as 1995,
        // which ToDisplay produces for both 975 and 985, resolves to the earlier 975.
        double accumulated = 0;
        foreach ((double location, double delta) in _breaks)
        {
            double locationDisplay = _startStation + location + accumulated;
            if (display <= locationDisplay + 1e-9)
            {
                return display - _startStation - accumulated;
            }

            accumulated += delta;
        }

        // Past the last break, every delta has been removed.
        return display - _startStation - accumulated;
    }

    /// <summary>
    /// 表面桩号是否落在短链引入的缺失范围。
    /// </summary>
    public bool IsInGap(double display)
    {
        // Only negative breaks are tested; positive ones just add to the running offset, so later
        // display values line up.
        double accumulated = 0;
        foreach ((double location, double delta) in _breaks)
        {
            if (delta >= 0)
            {
                accumulated += delta;
                continue;
            }

            double locationDisplay = _startStation + location + accumulated;
            // The tested range lies strictly between the pre-break value plus delta and the
            // pre-break value. For 1990 = 2000 it runs from 1990 to 2000 exclusive, so 1995
            // returns true and 1990 and 2000 do not.
            double gapStart = locationDisplay + delta;
            if (display > gapStart + 1e-9 && display < locationDisplay - 1e-9)
            {
                return true;
            }

            accumulated += delta;
        }

        return false;
    }

    /// <summary>
    /// 断链清单文本，末行为累计断链量。
    /// </summary>
    public List<string> Describe()
    {
        List<string> lines = new();
        // With no breaks, the list is a single line.
        if (_breaks.Count == 0)
        {
            lines.Add("无断链");
            return lines;
        }

        double accumulated = 0;
        int index = 0;
        foreach ((double location, double delta) in _breaks)
        {
            index++;
            // Each line shows the break's continuous location and the display value just before
            // it.
            double locationDisplay = _startStation + location + accumulated;
            lines.Add(string.Format(
                CultureInfo.InvariantCulture,
                "{0}. 连续 {1:0.###} m 处\u3000表面 {2}\u3000{3} {4:0.###} m",
                index, location, AlignmentMath.FormatStation(locationDisplay),
                delta > 0 ? "长链" : "短链", Math.Abs(delta)));
            accumulated += delta;
        }

        // The custom format prints an explicit sign, as in +10 or -10, and a plain 0 when the
        // total is zero.
        lines.Add(string.Format(
            CultureInfo.InvariantCulture,
            "累计断链量 {0:+0.###;-0.###;0} m（总里程 = 末桩 − 起桩 {1:+0.###;-0.###;0}）",
            TotalDelta, 0.0 - TotalDelta));
        return lines;
    }

    /// <summary>
    /// 恒等转换器（无断链）。
    /// </summary>
    public static readonly StationConverter Identity = new(0, new List<(double Location, double Delta)>());
}

/// <summary>
/// 桩号↔偏距坐标折算的计算结果。
/// </summary>
public readonly struct StationOffsetPoint
{
    /// <summary>
    /// 表面桩号。
    /// </summary>
    public readonly double Station;

    /// <summary>
    /// 偏距（m）：路中线右侧为正，左侧为负。
    /// </summary>
    public readonly double Offset;
    /// <summary>
    /// Forward returns the centre-line point moved by Offset along the right normal; Inverse
    /// returns the matched centre-line point itself.
    /// </summary>
    public readonly Pt2 Point;
    /// <summary>
    /// This is the design elevation at the matched chainage from the vertical alignment, or 0 when
    /// none is given; the offset does not change it.
    /// </summary>
    public readonly double Elevation;
    /// <summary>
    /// This is the centre-line azimuth at the matched chainage.
    /// </summary>
    public readonly double Azimuth;

    /// <summary>
    /// 是否落在平面线元范围内。
    /// </summary>
    public readonly bool OnAlignment;

    public StationOffsetPoint(double station, double offset, Pt2 point, double elevation, double azimuth, bool onAlignment)
    {
        Station = station;
        Offset = offset;
        Point = point;
        Elevation = elevation;
        Azimuth = azimuth;
        OnAlignment = onAlignment;
    }

    /// <inheritdoc/>
    public override string ToString() =>
        $"{AlignmentMath.FormatStation(Station)}\u3000偏距 {Offset:+0.###;-0.###;0}\u3000" +
        $"X={Point.X:0.###} Y={Point.Y:0.###} 高程={Elevation:0.###}";
}

/// <summary>
/// 桩号↔偏距坐标折算（正算：桩号+偏距→坐标+高程；反算：坐标→桩号+偏距）。
/// </summary>
public static class StationOffset
{
    /// <summary>
    /// The coarse sample spacing is total length / 500 but never below this floor: a 3000 m line is
    /// sampled every 6 m and a 600 m line every 2 m.
    /// </summary>
    private const double CoarseStepFloor = 2.0;
    /// <summary>
    /// Each ternary step keeps two thirds of the interval; a starting span of four coarse steps (8
    /// m at the floor) falls below 1e-6 after about 40 steps, so the early break usually ends the
    /// loop first.
    /// </summary>
    private const int RefineIterations = 50;

    /// <summary>
    /// 正算：表面桩号 + 偏距 → 坐标与设计高程。里程超出线元范围时夹紧到端点。
    /// </summary>
    public static StationOffsetPoint Forward(HorizontalAlignment horizontal, VerticalAlignment? vertical,
        double station, double offset, StationConverter? converter = null)
    {
        // Unlike Inverse, a null alignment throws here.
        if (horizontal is null)
        {
            throw new ArgumentNullException(nameof(horizontal));
        }

        converter ??= StationConverter.Identity;
        // The display station goes through the converter and is then clamped to the alignment. The
        // returned Station is the clamped chainage shown again, so an out-of-range request reports
        // the end station with OnAlignment false.
        double continuous = converter.ToContinuous(station);
        double clamped = Math.Max(horizontal.StartStation, Math.Min(horizontal.EndStation, continuous));
        AlignmentPoint center = horizontal.At(clamped);
        Pt2 normal = AlignmentMath.RightNormal(center.Azimuth);
        // The offset is applied along the right normal of the centre-line azimuth, so positive
        // offsets lie right of the line.
        Pt2 point = center.Point + normal * offset;
        double elevation = vertical?.ElevationAt(clamped) ?? 0.0;
        return new StationOffsetPoint(converter.ToDisplay(clamped), offset, point, elevation, center.Azimuth, Math.Abs(clamped - continuous) < 1e-9);
    }

    /// <summary>
    /// 反算：平面坐标 → 表面桩号与偏距（右正左负）。先粗扫各线元，再三分法细化，最后比较相邻线元的衔接端点。
    /// </summary>
    public static StationOffsetPoint Inverse(HorizontalAlignment horizontal, VerticalAlignment? vertical, Pt2 target, out double distance, StationConverter? converter = null)
    {
        // With no alignment or no elements, distance stays double.MaxValue and the default point
        // is returned.
        distance = double.MaxValue;
        if (horizontal is null || horizontal.Elements.Count == 0)
        {
            return default;
        }

        converter ??= StationConverter.Identity;
        double total = horizontal.TotalLength;
        double coarseStep = Math.Max(CoarseStepFloor, total / 500.0);
        AlignmentElement bestElement = horizontal.Elements[0];
        double bestFraction = 0.0;
        double bestDistance = double.MaxValue;
        foreach (AlignmentElement element in horizontal.Elements)
        {
            // Each element is sampled from its start at coarseStep spacing, with the last sample
            // clamped to its end and at least two samples per element. Only a strictly nearer
            // sample replaces the best, so ties keep the earlier element.
            for (int index = 0; index <= Math.Max(1, (int)Math.Ceiling(element.Length / coarseStep)); index++)
            {
                double fraction = Math.Min(index * coarseStep, element.Length);
                AlignmentPoint sample = element.At(element.StartStation + fraction);
                double value = sample.Point.DistanceTo(target);
                if (value < bestDistance)
                {
                    bestDistance = value;
                    bestElement = element;
                    bestFraction = fraction;
                }
            }
        }

        // Refinement searches two coarse steps either side of the best sample, clipped to that
        // element.
        double low = Math.Max(0.0, bestFraction - coarseStep * 2);
        double high = Math.Min(bestElement.Length, bestFraction + coarseStep * 2);
        for (int iteration = 0; iteration < RefineIterations; iteration++)
        {
            if (high - low < 1e-6)
            {
                break;
            }

            double third = (high - low) / 3.0;
            double left = low + third;
            double right = high - third;
            AlignmentPoint leftPoint = bestElement.At(bestElement.StartStation + left);
            AlignmentPoint rightPoint = bestElement.At(bestElement.StartStation + right);
            // The third farther from the target is dropped; on a tie, the right third goes.
            if (leftPoint.Point.DistanceTo(target) <= rightPoint.Point.DistanceTo(target))
            {
                high = right;
            }
            else
            {
                low = left;
            }
        }

        // The final station is the midpoint of the last interval.
        double finalFraction = (low + high) / 2.0;
        double finalStation = bestElement.StartStation + finalFraction;
        AlignmentPoint final = bestElement.At(finalStation);
        distance = final.Point.DistanceTo(target);

        // 相邻线元的衔接端点再比较一次，取距离更近者。
        foreach (AlignmentElement element in horizontal.Elements)
        {
            if (ReferenceEquals(element, bestElement))
            {
                continue;
            }

            bool coincidesWithStart = Math.Abs(element.StartStation - bestElement.EndStation) <= 1e-6;
            bool coincidesWithEnd = Math.Abs(element.EndStation - bestElement.StartStation) <= 1e-6;
            if (!coincidesWithStart && !coincidesWithEnd)
            {
                continue;
            }

            double fraction = coincidesWithStart ? 0.0 : element.Length;
            AlignmentPoint candidate = element.At(element.StartStation + fraction);
            double candidateDistance = candidate.Point.DistanceTo(target);
            if (candidateDistance < distance - 1e-9)
            {
                distance = candidateDistance;
                finalStation = element.StartStation + fraction;
                final = candidate;
            }
        }

        Pt2 normal = AlignmentMath.RightNormal(final.Azimuth);
        // The offset is the target's projection onto the right normal at the matched point,
        // positive to the right; any separation along the tangent is ignored.
        double offset = (target.X - final.Point.X) * normal.X + (target.Y - final.Point.Y) * normal.Y;
        double elevation = vertical?.ElevationAt(finalStation) ?? 0.0;
        // This only checks the matched station against the alignment's station range.
        bool onAlignment = finalStation >= horizontal.StartStation - 1e-6
                        && finalStation <= horizontal.EndStation + 1e-6;
        return new StationOffsetPoint(converter.ToDisplay(finalStation), offset, final.Point, elevation, final.Azimuth, onAlignment);
    }

    /// <summary>
    /// 批量反算：逐点调用反算，返回每点独立结果。
    /// </summary>
    /// <param name="horizontal">线路平面线形。</param>
    /// <param name="vertical">线路纵断面。</param>
    /// <param name="targets">目标点集。</param>
    /// <returns>逐点反算结果。</returns>
    public static List<StationOffsetPoint> InverseMany(HorizontalAlignment horizontal, VerticalAlignment? vertical,
        IEnumerable<Pt2> targets)
    {
        List<StationOffsetPoint> results = new();
        if (targets is null)
        {
            return results;
        }

        foreach (Pt2 target in targets)
        {
            // No converter is passed, so each station goes through Identity, whose start is 0, and
            // equals the alignment chainage; the distance is discarded.
            results.Add(Inverse(horizontal, vertical, target, out _));
        }

        return results;
    }

    /// <summary>
    /// 复核行文案：桩号 + 偏距 + 坐标 + 高程。
    /// </summary>
    public static string Format(StationOffsetPoint value)
    {
        // Offsets within 1e-6 of zero are labelled as on the centre line, and the magnitude is
        // printed after the side word.
        string side = Math.Abs(value.Offset) < 1e-6 ? "中线" : value.Offset > 0 ? "右" : "左";
        return string.Format(
            CultureInfo.InvariantCulture,
            "里程 {0}\u3000偏距 {1}{2:0.###} m\u3000X={3:0.###} Y={4:0.###} 高程={5:0.###}",
            AlignmentMath.FormatStation(value.Station),
            side,
            Math.Abs(value.Offset),
            value.Point.X,
            value.Point.Y,
            value.Elevation);
    }
}
