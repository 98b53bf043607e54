/*
 * Turns per-curve superelevation and widening records into a station-sorted list of runoff
 * transitions over a horizontal alignment, then answers cross-slope and extra-width queries at any
 * station. Build checks each record against the alignment's curves and merges a curve's widening
 * into its superelevation runoff. It then adds widening-only runoffs, sorts by start station and
 * warns about overlaps, collecting every problem as a deduplicated warning instead of throwing. At
 * picks the runoff with the strongest ramp or widening ratio at a station and interpolates from
 * the crown slope toward that runoff's full slopes, with RampRatio, WidenRatio and Ease shaping
 * the transition.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CadQuantityTakeoffToolbox.Features.Linear
{
    /// <summary>
    /// 路线逐桩横断面状态：横坡 + 路面加宽显式展宽。
    ///
    /// 由路线平面曲线要素（R/Ls）与各交点的超高、加宽参数构造。
    /// </summary>
    public sealed class CrossSectionProfile
    {
        /// <summary>
        /// Runoffs are kept sorted by StartStation once Build finishes; DetectOverlaps and the
        /// tie-breaking in At both rely on that order.
        /// </summary>
        private readonly List<Runoff> _runoffs = new List<Runoff>();
        private readonly List<string> _warnings = new List<string>();

        /// <summary>
        /// Normal cross slope used outside every runoff and as the value each ramp starts from;
        /// Build overwrites the 0.02 default with its crownSlope argument.
        /// </summary>
        public double CrownSlope { get; private set; } = 0.02;
        public IReadOnlyList<string> Warnings => _warnings;
        public bool HasAny => _runoffs.Count > 0;

        /// <summary>有超高或加宽设置的曲线序号（1 起，升序）。</summary>
        public IEnumerable<int> CurveIndices =>
            _runoffs.Select(runoff => runoff.CurveIndex).Distinct().OrderBy(index => index);

        /// <summary>超高/加宽的全部关键桩号（各过渡段起止、满超高/满加宽区间端点）。</summary>
        public IEnumerable<double> KeyStations
        {
            get
            {
                // Yields stations in runoff order without sorting or removing repeats, so callers
                // that need a clean list must sort and dedupe it themselves.
                foreach (Runoff runoff in _runoffs)
                {
                    if (runoff.HasSuperElevation)
                    {
                        yield return runoff.StartStation;
                        yield return runoff.FullStart;
                        yield return runoff.FullEnd;
                        yield return runoff.EndStation;
                    }

                    if (runoff.WidenWidth > 1e-9)
                    {
                        yield return runoff.WidenStart;
                        yield return runoff.WidenFullStart;
                        yield return runoff.WidenFullEnd;
                        yield return runoff.WidenEnd;
                    }
                }
            }
        }

        public static CrossSectionProfile Build(
            HorizontalAlignment alignment,
            double crownSlope,
            double halfWidth,
            IEnumerable<SuperElevationRecord> superElevations,
            IEnumerable<WideningRecord> widenings)
        {
            // A null alignment gives an empty profile that reports the normal crown slope at every
            // station; every record skipped below leaves a warning instead of throwing.
            var profile = new CrossSectionProfile { CrownSlope = crownSlope };
            if (alignment is null)
            {
                return profile;
            }

            // 防御性兜底：null 集合与 null 记录
            var supers = (superElevations ?? Enumerable.Empty<SuperElevationRecord>())
                .Where(record => record is not null)
                .ToList();
            var widens = (widenings ?? Enumerable.Empty<WideningRecord>())
                .Where(record => record is not null)
                .ToList();

            // Widening records are indexed first so each superelevation runoff can absorb its
            // curve's widening; for a repeated curve index the later record overwrites the earlier
            // one.
            var widenByCurve = new Dictionary<int, WideningRecord>();
            foreach (WideningRecord record in widens)
            {
                if (widenByCurve.ContainsKey(record.CurveIndex))
                {
                    profile.Warn($"交点 {record.CurveIndex} 的加宽参数重复，取后一条");
                }

                widenByCurve[record.CurveIndex] = record;
            }

            // Curve indices that already got a runoff through superelevation, so the widening-only
            // pass below does not add a second runoff for them.
            var covered = new HashSet<int>();
            foreach (SuperElevationRecord record in supers)
            {
                AlignmentCurve? curve = alignment.Curves.FirstOrDefault(item => item.Index == record.CurveIndex);
                if (curve is null)
                {
                    profile.Warn($"超高：交点序号 {record.CurveIndex} 不存在（有效范围 1~{alignment.Curves.Count}）");
                    continue;
                }

                if (!curve.HasCurve)
                {
                    profile.Warn($"超高：交点 {record.CurveIndex} 未设平曲线，超高无意义，已忽略");
                    continue;
                }

                // A zero rate is rejected here, so the curve is not marked covered and can still
                // get a widening-only runoff below.
                if (Math.Abs(record.Rate) < 1e-9)
                {
                    profile.Warn($"超高：交点 {record.CurveIndex} 超高横坡为 0，已忽略");
                    continue;
                }

                widenByCurve.TryGetValue(record.CurveIndex, out WideningRecord? widen);
                profile._runoffs.Add(profile.CreateRunoff(curve, record, widen, halfWidth, profile.CrownSlope));
                covered.Add(record.CurveIndex);
            }

            // 仅有加宽、无超高的曲线
            foreach (KeyValuePair<int, WideningRecord> pair in widenByCurve)
            {
                if (covered.Contains(pair.Key))
                {
                    continue;
                }

                AlignmentCurve? curve = alignment.Curves.FirstOrDefault(item => item.Index == pair.Key);
                if (curve is null)
                {
                    profile.Warn($"加宽：交点序号 {pair.Key} 不存在（有效范围 1~{alignment.Curves.Count}）");
                    continue;
                }

                if (!curve.HasCurve)
                {
                    profile.Warn($"加宽：交点 {pair.Key} 未设平曲线，加宽无意义，已忽略");
                    continue;
                }

                // A widening record without a positive width is dropped on curves with radius
                // above 250; on tighter curves it is kept and CreateRunoff estimates the width
                // through WideningEstimate.ByWheelbase.
                if (pair.Value.Width <= 1e-9 && curve.Radius > 250.0)
                {
                    continue;
                }

                profile._runoffs.Add(profile.CreateRunoff(curve, null, pair.Value, halfWidth, profile.CrownSlope));
            }

            // Sorting must come before DetectOverlaps, which only compares neighbouring runoffs.
            profile._runoffs.Sort((left, right) => left.StartStation.CompareTo(right.StartStation));
            profile.DetectOverlaps();
            return profile;
        }

        /// <summary>计算指定桩号的横断面状态。</summary>
        public CrossSectionState At(double station)
        {
            if (_runoffs.Count == 0)
            {
                return CrossSectionState.Normal(CrownSlope);
            }

            // 选当前影响最强的过渡段（重叠段保守取较大者）
            Runoff? dominant = null;
            // Strength is the larger of the ramp and widening ratios; the strict greater-than
            // means that on a tie the earlier runoff in station order wins. Overlapping runoffs
            // are never blended: the stronger one alone sets both the slopes and the extra width.
            double dominantRatio = 0.0;
            foreach (Runoff runoff in _runoffs)
            {
                double ratio = RampRatio(runoff, station);
                double runoffWidenRatio = WidenRatio(runoff, station);
                double strength = Math.Max(ratio, runoffWidenRatio);
                if (strength > dominantRatio)
                {
                    dominantRatio = strength;
                    dominant = runoff;
                }
            }

            if (dominant is null || dominantRatio <= 1e-12)
            {
                return CrossSectionState.Normal(CrownSlope);
            }

            // Slopes move from the crown slope toward the runoff's full slopes by the eased ramp
            // ratio; for a widening-only runoff the ratio is 0, so both sides keep the crown
            // slope. Example: crown 0.02, full right slope 0.06 and t 0.5 give a right slope of
            // 0.04.
            double t = RampRatio(dominant, station);
            double leftSlope = Lerp(CrownSlope, dominant.LeftSlope, t);
            double rightSlope = Lerp(CrownSlope, dominant.RightSlope, t);

            double leftWidth = 0.0;
            double rightWidth = 0.0;
            double widenRatio = WidenRatio(dominant, station);
            // Extra width goes only to the side chosen in CreateRunoff, scaled by the widening
            // ratio; for example a width of 1.2 m at ratio 0.25 adds 0.3 m.
            if (widenRatio > 1e-12 && dominant.WidenWidth > 1e-9)
            {
                if (dominant.WidenOnRight)
                {
                    rightWidth = dominant.WidenWidth * widenRatio;
                }
                else
                {
                    leftWidth = dominant.WidenWidth * widenRatio;
                }
            }

            return new CrossSectionState(new CrossSlope(leftSlope, rightSlope), leftWidth, rightWidth);
        }

        /// <summary>指定桩号是否处于超高过渡中（不含满超高段）。</summary>
        public bool IsInRunoff(double station)
        {
            // Only the ramp portions count: the ratio must lie strictly between 0 and 1, so
            // stations on the full-superelevation plateau or outside the runoff give false, and
            // widening-only runoffs are ignored.
            foreach (Runoff runoff in _runoffs)
            {
                if (!runoff.HasSuperElevation)
                {
                    continue;
                }

                if (station >= runoff.StartStation - 1e-6 && station <= runoff.EndStation + 1e-6)
                {
                    double ratio = RampRatio(runoff, station);
                    if (ratio > 1e-9 && ratio < 1.0 - 1e-9)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        // ---------- 构造辅助 ----------

        private Runoff CreateRunoff(
            AlignmentCurve curve,
            SuperElevationRecord? superRecord,
            WideningRecord? widenRecord,
            double halfWidth,
            double crownSlope)
        {
            // Builds one runoff for a curve from either or both records; a section left unset
            // keeps zero values, which RampRatio and WidenRatio read as no effect through
            // HasSuperElevation and WidenWidth.
            var runoff = new Runoff { CurveIndex = curve.Index };
            double spiral = curve.SpiralLength;
            // A zero or negative turn angle is treated as turning the other way.
            int turnSign = curve.TurnAngle > 0 ? 1 : -1;

            // ---- 超高 ----
            if (superRecord is not null && Math.Abs(superRecord.Rate) > 1e-9)
            {
                double magnitude = Math.Abs(superRecord.Rate) / 100.0;
                // Spin combines the sign of the rate with the turn direction. Example: rate 6 on a
                // curve with positive TurnAngle gives spin +1, so RightSlope 0.06 and LeftSlope
                // -0.06; rate -6 on the same curve swaps them.
                int spin = superRecord.Rate > 0 ? turnSign : -turnSign; // +1：右侧横坡为正
                runoff.RightSlope = spin > 0 ? magnitude : -magnitude;
                runoff.LeftSlope = spin > 0 ? -magnitude : magnitude;
                runoff.Shape = superRecord.Shape;
                runoff.HasSuperElevation = true;

                // Length priority: an explicit runoff length, else the spiral length, else an
                // estimate from half width, rate and crown slope.
                double runoffLength = superRecord.RunoffLength > 1e-6
                    ? superRecord.RunoffLength
                    : spiral > 1e-6
                        ? spiral
                        : EstimateRunoffLength(halfWidth, magnitude, crownSlope);
                double lead = Math.Max(0.0, superRecord.LeadIn);

                // The ramp runs from ZH (less any lead-in) to full superelevation at ZH plus the
                // runoff length, capped at HY, and mirrors this on the exit side. Example: ZH
                // 1000, HY 1060, YH 1200, HZ 1260, runoff length 60 and no lead-in give 1000,
                // 1060, 1200, 1260.
                runoff.StartStation = curve.StationZh - lead;
                runoff.FullStart = Math.Min(curve.StationZh + runoffLength, curve.StationHy);
                runoff.FullEnd = Math.Max(curve.StationYh, curve.StationHz - runoffLength);
                runoff.EndStation = curve.StationHz + lead;

                // Without a spiral ZH equals HY, so with no lead-in the ramp has zero length and
                // is pushed back onto the tangent by the full runoff length. Example: ZH = HY =
                // 1000 with an estimated length of 105 puts StartStation at 895.
                if (runoff.FullStart - runoff.StartStation < 1e-6)
                {
                    runoff.StartStation = runoff.FullStart - runoffLength;
                    Warn($"交点 {curve.Index} 无缓和曲线，超高过渡向前延伸 {runoffLength:0.#} m 到直线段");
                }

                if (runoff.EndStation - runoff.FullEnd < 1e-6)
                {
                    runoff.EndStation = runoff.FullEnd + runoffLength;
                    Warn($"交点 {curve.Index} 无缓和曲线，超高过渡向后延伸 {runoffLength:0.#} m 到直线段");
                }
            }

            // ---- 加宽 ----
            double widenWidth = widenRecord is null
                ? 0.0
                : widenRecord.Width > 1e-6
                    ? widenRecord.Width
                    : WideningEstimate.ByWheelbase(curve.Radius, WideningEstimate.DefaultWheelbase, WideningEstimate.DefaultRearOverhang);
            // Width priority is a positive recorded width, else the ByWheelbase estimate for the
            // curve radius; widenRecord is non-null inside this block because a null record yields
            // zero width.
            if (widenWidth > 1e-9)
            {
                runoff.WidenWidth = widenWidth;
                runoff.WidenShape = widenRecord!.Shape;
                // Widening goes to the side with the larger slope; with no superelevation both
                // slopes are 0 and it defaults to the right.
                runoff.WidenOnRight = runoff.RightSlope >= runoff.LeftSlope;

                // Transition length is the recorded value, else the larger of the spiral length
                // and a zero-rate estimate (crown slope only, at least 15 m). There is no lead-in
                // here, but the same extension onto the tangent applies when the curve has no
                // spiral.
                double transition = widenRecord.TransitionLength > 1e-6
                    ? widenRecord.TransitionLength
                    : Math.Max(spiral, EstimateRunoffLength(halfWidth, 0.0, crownSlope));
                runoff.WidenStart = curve.StationZh;
                runoff.WidenFullStart = Math.Min(curve.StationZh + transition, curve.StationHy);
                runoff.WidenFullEnd = Math.Max(curve.StationYh, curve.StationHz - transition);
                runoff.WidenEnd = curve.StationHz;

                if (runoff.WidenFullStart - runoff.WidenStart < 1e-6)
                {
                    runoff.WidenStart = runoff.WidenFullStart - transition;
                    Warn($"交点 {curve.Index} 无缓和曲线，加宽过渡向前延伸 {transition:0.#} m");
                }

                if (runoff.WidenEnd - runoff.WidenFullEnd < 1e-6)
                {
                    runoff.WidenEnd = runoff.WidenFullEnd + transition;
                    Warn($"交点 {curve.Index} 无缓和曲线，加宽过渡向后延伸 {transition:0.#} m");
                }
            }

            return runoff;
        }

        private void DetectOverlaps()
        {
            // Only warns: overlaps stay in the list and are settled per station in At. Because the
            // list is sorted by StartStation, only neighbouring pairs are checked.
            for (int index = 1; index < _runoffs.Count; index++)
            {
                Runoff previous = _runoffs[index - 1];
                Runoff current = _runoffs[index];
                if (current.StartStation < previous.EndStation - 1e-6)
                {
                    Warn($"交点 {previous.CurveIndex} 与 {current.CurveIndex} 的超高过渡重叠 " +
                        $"({AlignmentMath.FormatStation(current.StartStation)} < {AlignmentMath.FormatStation(previous.EndStation)})，" +
                        $"重叠段取超高程度较大者");
                }
            }
        }

        // ---------- 过渡比例函数 ----------

        private static double RampRatio(Runoff runoff, double station)
        {
            if (!runoff.HasSuperElevation)
            {
                return 0.0;
            }

            if (runoff.FullStart - runoff.StartStation < 1e-9 && runoff.FullEnd - runoff.StartStation < 1e-9)
            {
                return 1.0; // 过渡区间长度为零：视为满超高
            }

            // Bounds are exclusive, so the exact start and end stations give 0. Example:
            // StartStation 100, FullStart 150 and station 125 give a raw ratio of 0.5, which Ease
            // leaves at 0.5 for both shapes; Math.Max below keeps the division finite on a
            // zero-length ramp.
            if (station <= runoff.StartStation || station >= runoff.EndStation)
            {
                return 0.0;
            }

            if (station < runoff.FullStart)
            {
                return Ease((station - runoff.StartStation) / Math.Max(runoff.FullStart - runoff.StartStation, 1e-9), runoff.Shape);
            }

            if (station <= runoff.FullEnd)
            {
                return 1.0;
            }

            // The exit ramp mirrors the entry one, falling to 0 as the station nears EndStation.
            return Ease((runoff.EndStation - station) / Math.Max(runoff.EndStation - runoff.FullEnd, 1e-9), runoff.Shape);
        }

        private static double WidenRatio(Runoff runoff, double station)
        {
            // Same ramp, plateau and ramp shape as RampRatio, but read from the widening stations
            // and shape and without the zero-length shortcut.
            if (runoff.WidenWidth <= 1e-9)
            {
                return 0.0;
            }

            if (station <= runoff.WidenStart || station >= runoff.WidenEnd)
            {
                return 0.0;
            }

            if (station < runoff.WidenFullStart)
            {
                return Ease((station - runoff.WidenStart) / Math.Max(runoff.WidenFullStart - runoff.WidenStart, 1e-9), runoff.WidenShape);
            }

            if (station <= runoff.WidenFullEnd)
            {
                return 1.0;
            }

            return Ease((runoff.WidenEnd - station) / Math.Max(runoff.WidenEnd - runoff.WidenFullEnd, 1e-9), runoff.WidenShape);
        }

        private static double Ease(double ratio, RunoffShape shape)
        {
            // Clamping to 0..1 stops out-of-range inputs from overshooting; any shape other than
            // Smooth stays linear. Example for Smooth: 0.25 becomes 0.25·0.25·2.5 = 0.15625, while
            // 0.5 stays 0.5.
            ratio = Math.Max(0.0, Math.Min(1.0, ratio));
            if (shape != RunoffShape.Smooth)
            {
                return ratio;
            }

            // 平滑过渡：smoothstep，两端斜率为 0
            return ratio * ratio * (3.0 - 2.0 * ratio);
        }

        private static double Lerp(double from, double to, double ratio)
        {
            return from + (to - from) * ratio;
        }

        /// <summary>无曲线参数时按超高渐变率估算过渡长度（Ls = B·Δi/P，最小 15 m）。</summary>
        private static double EstimateRunoffLength(double halfWidth, double rate, double crownSlope, double gradient = 0.005714285714285714)
        {
            // Δi is the full slope change from crown slope to superelevation. Example: half width
            // 7.5, rate 0.06 and crown 0.02 give Δi 0.08 and 7.5·0.08/gradient ≈ 105 m; results
            // under 15 m are raised to 15.
            double deltaI = Math.Abs(crownSlope) + Math.Abs(rate);
            if (deltaI < 1e-9)
            {
                return 15.0;
            }

            return Math.Max(15.0, halfWidth * deltaI / gradient);
        }

        private void Warn(string message)
        {
            // Identical messages are kept once, so repeated extension or overlap notices for the
            // same curve do not repeat in the list; the check is a linear scan.
            if (!_warnings.Contains(message))
            {
                _warnings.Add(message);
            }
        }

        /// <summary>
        /// Mutable per-curve record with separate superelevation stations (ramp up, plateau, ramp
        /// down) and widening stations; LeftSlope and RightSlope are the full-superelevation slopes
        /// as decimals.
        /// </summary>
        private sealed class Runoff
        {
            public int CurveIndex;
            public double StartStation;
            public double FullStart;
            public double FullEnd;
            public double EndStation;
            public double LeftSlope;
            public double RightSlope;
            public RunoffShape Shape;
            public bool HasSuperElevation;
            public double WidenStart;
            public double WidenFullStart;
            public double WidenFullEnd;
            public double WidenEnd;
            public double WidenWidth;
            public bool WidenOnRight;
            public RunoffShape WidenShape;
        }
    }
}
