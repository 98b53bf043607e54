/*
 * Runs a fixed set of alignment checks against the limits row for one design speed and turns each
 * shortfall into a CheckIssue. Run looks up the row, calls each Check method in turn, and every
 * check appends to the same result's Issues list. Run then sorts the issues by station and rule id
 * and calls Recount. When no vertical alignment is given, the vertical checks add nothing:
 * GradeSegments returns an empty list and the vertical-curve checks return early. BuildCsv writes
 * a finished result as comma-separated text, with one header row and one row per issue.
 */
using System.Globalization;
using System.Text;
using CadQuantityTakeoffToolbox.Features.Civil;

namespace CadQuantityTakeoffToolbox.Features.Linear;

/// <summary>设计指标检查（JTG D20 一般值）。</summary>
public static class DesignCheck
{
    /// <summary>
    /// Rule ids link each issue to its entry in Rules through FindRule, and they are the secondary
    /// sort key for issues at the same station. Both comparisons are ordinal, so case matters.
    /// </summary>
    public const string RuleMinRadius = "min-radius";
    public const string RuleMinSpiral = "min-spiral";
    public const string RuleMaxGrade = "max-grade";
    public const string RuleMinGradeLength = "min-grade-length";
    public const string RuleVerticalCurveRadius = "vertical-curve-radius";
    public const string RuleFlatInsideVertical = "flat-inside-vertical";
    public const string RuleMinTangentBetween = "min-tangent-between";

    /// <summary>规范指标表。TableVerified=false 表示条款或表值待核。</summary>
    public static readonly IReadOnlyList<DesignCheckRule> Rules = new List<DesignCheckRule>
    {
        new() { RuleId = RuleMinRadius, RuleName = "最小平曲线半径", Unit = "m", Clause = "JTG D20-2017 表 7.3.2（一般值）", TableVerified = true },
        new() { RuleId = RuleMinSpiral, RuleName = "最小缓和曲线长", Unit = "m", Clause = "JTG D20-2017 缓和曲线最小长度（表值待核）", TableVerified = false },
        new() { RuleId = RuleMaxGrade, RuleName = "最大纵坡", Unit = "%", Clause = "JTG D20-2017 8.2（纵坡）", TableVerified = true },
        new() { RuleId = RuleMinGradeLength, RuleName = "最小坡长", Unit = "m", Clause = "JTG D20-2017 8.2（坡长）", TableVerified = true },
        new() { RuleId = RuleVerticalCurveRadius, RuleName = "竖曲线最小半径", Unit = "m", Clause = "JTG D20-2017 竖曲线最小半径（表值待核）", TableVerified = false },
        new() { RuleId = RuleFlatInsideVertical, RuleName = "平包竖", Unit = "m", Clause = "JTG D20-2017 平纵线形组合（条款待核）", TableVerified = false },
        new() { RuleId = RuleMinTangentBetween, RuleName = "曲线间最小直线长", Unit = "m", Clause = "JTG D20-2017 曲线间直线长度（同向 6V / 反向 2V）", TableVerified = true }
    };

    /// <summary>
    /// Needs an exact ordinal match on the id and returns null for an unknown id. Every check below
    /// looks up one of the ids defined above, so each of those ids needs a matching entry in Rules.
    /// </summary>
    public static DesignCheckRule? FindRule(string ruleId) =>
        Rules.FirstOrDefault(rule => string.Equals(rule.RuleId, ruleId, StringComparison.Ordinal));

    /// <summary>按设计速度列出的 JTG D20-2017 一般值。</summary>
    public static readonly IReadOnlyList<DesignCheckLimits> Table = new List<DesignCheckLimits>
    {
        new() { Speed = 40, MinRadius = 100, MinSpiral = 35, MaxGrade = 0.09, MinGradeLength = 120, ConvexVerticalRadius = 450, ConcaveVerticalRadius = 450 },
        new() { Speed = 60, MinRadius = 200, MinSpiral = 50, MaxGrade = 0.08, MinGradeLength = 150, ConvexVerticalRadius = 1400, ConcaveVerticalRadius = 1000 },
        new() { Speed = 80, MinRadius = 400, MinSpiral = 70, MaxGrade = 0.06, MinGradeLength = 200, ConvexVerticalRadius = 3000, ConcaveVerticalRadius = 2000 },
        new() { Speed = 100, MinRadius = 700, MinSpiral = 85, MaxGrade = 0.05, MinGradeLength = 250, ConvexVerticalRadius = 6500, ConcaveVerticalRadius = 3000 },
        new() { Speed = 120, MinRadius = 1000, MinSpiral = 100, MaxGrade = 0.04, MinGradeLength = 300, ConvexVerticalRadius = 11000, ConcaveVerticalRadius = 4000 }
    };

    /// <summary>
    /// Run uses this only to list the accepted speeds in its error message. The speeds come out in
    /// table row order.
    /// </summary>
    public static IEnumerable<double> SupportedSpeeds => Table.Select(row => row.Speed);

    /// <summary>找不到规范表值时返回 false，不回落到默认值。</summary>
    public static bool TryGetLimits(double designSpeed, out DesignCheckLimits? limits)
    {
        // A speed matches only within 1e-6 km/h, so only exact table speeds pass. For example, 60
        // finds the 60 row, but 65 finds nothing; it is never rounded to a neighbouring row or
        // interpolated.
        limits = Table.FirstOrDefault(row => Math.Abs(row.Speed - designSpeed) < 1e-6);
        return limits is not null;
    }

    public static bool IsSupportedSpeed(double designSpeed) => TryGetLimits(designSpeed, out _);

    /// <summary>
    /// Preconditions are a non-null horizontal alignment and a design speed found in the table; if
    /// either fails, Run throws before any check runs. The vertical alignment may be null, in which
    /// case only the plan checks can produce issues.
    /// </summary>
    public static DesignCheckResult Run(HorizontalAlignment horizontal, VerticalAlignment? vertical, double designSpeed)
    {
        if (horizontal is null)
        {
            throw new ArgumentNullException(nameof(horizontal));
        }

        // When TryGetLimits returns true, limits is never null, so the second test only narrows
        // the nullable type for the code below.
        if (!TryGetLimits(designSpeed, out var limits) || limits is null)
        {
            throw new ArgumentException(
                $"设计速度 {designSpeed.ToString("0.##", CultureInfo.InvariantCulture)} km/h 不在规范表内，"
                + $"只支持 {string.Join(" / ", SupportedSpeeds.Select(speed => speed.ToString("0", CultureInfo.InvariantCulture)))} km/h",
                nameof(designSpeed));
        }

        // Every check appends to this one result. The order of the calls below does not affect the
        // output, because the list is sorted afterwards.
        var result = new DesignCheckResult { DesignSpeed = designSpeed };
        CheckMinRadius(horizontal, limits, result);
        CheckMinSpiral(horizontal, limits, result);
        CheckMaxGrade(vertical, limits, result);
        CheckMinGradeLength(vertical, limits, result);
        CheckVerticalCurveRadius(vertical, limits, result);
        CheckFlatInsideVertical(horizontal, vertical, result);
        CheckMinTangentBetween(horizontal, limits, result);
        // Issues are sorted by station, then by rule id. Two issues at the same station therefore
        // come out in ordinal id order; for example, max-grade comes before min-grade-length.
        result.Issues.Sort((left, right) =>
        {
            var station = left.Station.CompareTo(right.Station);
            return station != 0 ? station : string.CompareOrdinal(left.RuleId, right.RuleId);
        });
        // This call comes after the sort and after every Add, so whatever Recount derives from
        // Issues sees the complete, final list.
        result.Recount();
        return result;
    }

    // ------------------------------------------------------------------ 检查实现

    private static void CheckMinRadius(HorizontalAlignment horizontal, DesignCheckLimits limits, DesignCheckResult result)
    {
        // Only curves with HasCurve are tested. The 1e-9 slack keeps a radius equal to the limit
        // from failing through rounding. For example, at 80 km/h a radius of 350 m is below 400 m,
        // so an error is raised at StationQz with a 50 m shortfall.
        foreach (var curve in horizontal.Curves)
        {
            if (!curve.HasCurve || curve.Radius >= limits.MinRadius - 1e-9)
            {
                continue;
            }

            result.Issues.Add(new CheckIssue
            {
                RuleId = RuleMinRadius,
                RuleName = FindRule(RuleMinRadius)!.RuleName,
                Severity = CheckSeverity.Error,
                Station = curve.StationQz,
                Actual = curve.Radius,
                Limit = limits.MinRadius,
                Unit = "m",
                Clause = FindRule(RuleMinRadius)!.Clause,
                Message = string.Format(
                    CultureInfo.InvariantCulture,
                    "JD{0} 圆曲线半径 {1:0.###} m 小于 {2:0.##} km/h 的一般值 {3:0.###} m（差 {4:0.###} m）",
                    curve.Index,
                    curve.Radius,
                    limits.Speed,
                    limits.MinRadius,
                    limits.MinRadius - curve.Radius)
            });
        }
    }

    private static void CheckMinSpiral(HorizontalAlignment horizontal, DesignCheckLimits limits, DesignCheckResult result)
    {
        foreach (var curve in horizontal.Curves)
        {
            if (!curve.HasCurve)
            {
                continue;
            }

            // 取 R/9 与表值的较大者
            var fromRadius = curve.Radius / 9.0;
            // For example, at 80 km/h R = 900 m gives R/9 = 100 m, which exceeds the 70 m table
            // value, so 100 m is required. R = 450 m gives 50 m, so the 70 m table value governs
            // instead.
            var required = Math.Max(fromRadius, limits.MinSpiral);
            // Every table value is positive, so a curve with SpiralLength 0 always fails this
            // test. Its message then adds a note that the curve has no spiral.
            if (curve.SpiralLength >= required - 1e-6)
            {
                continue;
            }

            // Limit records the requirement the curve was actually tested against, which may be
            // R/9 rather than the table value, and the CSV shows that figure.
            result.Issues.Add(new CheckIssue
            {
                RuleId = RuleMinSpiral,
                RuleName = FindRule(RuleMinSpiral)!.RuleName,
                Severity = CheckSeverity.Error,
                Station = curve.StationZh,
                Actual = curve.SpiralLength,
                Limit = required,
                Unit = "m",
                Clause = FindRule(RuleMinSpiral)!.Clause,
                Message = string.Format(
                    CultureInfo.InvariantCulture,
                    "JD{0} 缓和曲线长 {1:0.###} m 小于所需 {2:0.###} m（R/9 = {3:0.###} m，{4:0.##} km/h 表值 {5:0.###} m{6}）",
                    curve.Index,
                    curve.SpiralLength,
                    required,
                    fromRadius,
                    limits.Speed,
                    limits.MinSpiral,
                    curve.SpiralLength < 1e-9 ? "；该曲线未设缓和曲线" : string.Empty)
            });
        }
    }

    private static void CheckMaxGrade(VerticalAlignment? vertical, DesignCheckLimits limits, DesignCheckResult result)
    {
        // Grades are compared by magnitude, so +7% and -7% are treated the same. Grade and limit
        // are both fractions here; they are converted to percent only when the issue is filled in.
        foreach (var segment in GradeSegments(vertical))
        {
            var grade = Math.Abs(segment.Grade);
            // For example, at 60 km/h a grade of -0.085 gives 0.085, which is above 0.08, so it is
            // reported as 8.5% against 8%.
            if (grade <= limits.MaxGrade + 1e-9)
            {
                continue;
            }

            result.Issues.Add(new CheckIssue
            {
                RuleId = RuleMaxGrade,
                RuleName = FindRule(RuleMaxGrade)!.RuleName,
                Severity = CheckSeverity.Error,
                Station = segment.StationStart,
                Actual = grade * 100.0,
                Limit = limits.MaxGrade * 100.0,
                Unit = "%",
                Clause = FindRule(RuleMaxGrade)!.Clause,
                Message = string.Format(
                    CultureInfo.InvariantCulture,
                    "坡段 {0} ~ {1}（长 {2:0.###} m）纵坡 {3:0.###}% 大于 {4:0.##} km/h 的 {5:0.###}%",
                    AlignmentMath.FormatStation(segment.StationStart),
                    AlignmentMath.FormatStation(segment.StationEnd),
                    segment.StationEnd - segment.StationStart,
                    grade * 100.0,
                    limits.Speed,
                    limits.MaxGrade * 100.0)
            });
        }
    }

    private static void CheckMinGradeLength(VerticalAlignment? vertical, DesignCheckLimits limits, DesignCheckResult result)
    {
        foreach (var segment in GradeSegments(vertical))
        {
            // The length is the station difference between consecutive grade-change points. For
            // example, at 100 km/h, points at 1000 and 1200 give 200 m, which is below 250 m and
            // so fails.
            var length = segment.StationEnd - segment.StationStart;
            if (length >= limits.MinGradeLength - 1e-6)
            {
                continue;
            }

            result.Issues.Add(new CheckIssue
            {
                RuleId = RuleMinGradeLength,
                RuleName = FindRule(RuleMinGradeLength)!.RuleName,
                Severity = CheckSeverity.Error,
                Station = segment.StationStart,
                Actual = length,
                Limit = limits.MinGradeLength,
                Unit = "m",
                Clause = FindRule(RuleMinGradeLength)!.Clause,
                Message = string.Format(
                    CultureInfo.InvariantCulture,
                    "坡段 {0} ~ {1} 长 {2:0.###} m 小于 {3:0.##} km/h 的 {4:0.###} m（坡差 {5:+0.###;-0.###;0}%）",
                    AlignmentMath.FormatStation(segment.StationStart),
                    AlignmentMath.FormatStation(segment.StationEnd),
                    length,
                    limits.Speed,
                    limits.MinGradeLength,
                    segment.Grade * 100.0)
            });
        }
    }

    private static void CheckVerticalCurveRadius(VerticalAlignment? vertical, DesignCheckLimits limits, DesignCheckResult result)
    {
        if (vertical is null)
        {
            return;
        }

        foreach (var curve in vertical.Curves)
        {
            // A grade change below 1e-12 in magnitude counts as no break at all, so that point
            // needs no curve and raises no issue.
            var change = Math.Abs(curve.GradeChange);
            if (change < 1e-12)
            {
                continue;
            }

            // A negative grade change selects the convex limit and a positive one selects the
            // concave limit; at 80 km/h that is 3000 m or 2000 m.
            var convex = curve.GradeChange < 0;
            var required = convex ? limits.ConvexVerticalRadius : limits.ConcaveVerticalRadius;
            var shape = convex ? "凸形" : "凹形";

            // A point without a curve never gets a radius error. At most it gets a Warning,
            // recorded with Actual = 0. For example, a grade change of 0.03 gives a warning, while
            // a change of 0.004 gives nothing.
            if (!curve.HasCurve)
            {
                // 坡度差达到 0.5% 却未设竖曲线时给出警告
                if (change >= 0.005)
                {
                    result.Issues.Add(new CheckIssue
                    {
                        RuleId = RuleVerticalCurveRadius,
                        RuleName = FindRule(RuleVerticalCurveRadius)!.RuleName,
                        Severity = CheckSeverity.Warning,
                        Station = curve.Station,
                        Actual = 0,
                        Limit = required,
                        Unit = "m",
                        Clause = FindRule(RuleVerticalCurveRadius)!.Clause,
                        Message = string.Format(
                            CultureInfo.InvariantCulture,
                            "变坡点 {0}（{1}）坡度差 {2:0.###}% 但未设竖曲线；{3:0.##} km/h 的{4}竖曲线最小半径 {5:0.###} m",
                            curve.Index,
                            AlignmentMath.FormatStation(curve.Station),
                            change * 100.0,
                            limits.Speed,
                            shape,
                            required)
                    });
                }

                continue;
            }

            // For example, at 100 km/h a curve with R = 5000 m is an error if convex, because it
            // is below 6500 m. The same radius passes if the curve is concave, because the limit
            // is then 3000 m.
            if (curve.Radius >= required - 1e-6)
            {
                continue;
            }

            result.Issues.Add(new CheckIssue
            {
                RuleId = RuleVerticalCurveRadius,
                RuleName = FindRule(RuleVerticalCurveRadius)!.RuleName,
                Severity = CheckSeverity.Error,
                Station = curve.Station,
                Actual = curve.Radius,
                Limit = required,
                Unit = "m",
                Clause = FindRule(RuleVerticalCurveRadius)!.Clause,
                Message = string.Format(
                    CultureInfo.InvariantCulture,
                    "变坡点 {0}（{1}）{2}竖曲线 R={3:0.###} m 小于 {4:0.##} km/h 的 {5:0.###} m（坡度差 {6:0.###}%，竖曲线长 {7:0.###} m）",
                    curve.Index,
                    AlignmentMath.FormatStation(curve.Station),
                    shape,
                    curve.Radius,
                    limits.Speed,
                    required,
                    change * 100.0,
                    curve.Length)
            });
        }
    }

    /// <summary>
    /// Only vertical curves with HasCurve are compared, and each is compared against every plan
    /// curve that also has one. There are no speed-dependent limits here, so this check takes no
    /// limits row.
    /// </summary>
    private static void CheckFlatInsideVertical(HorizontalAlignment horizontal, VerticalAlignment? vertical, DesignCheckResult result)
    {
        if (vertical is null)
        {
            return;
        }

        foreach (var curve in vertical.Curves)
        {
            if (!curve.HasCurve)
            {
                continue;
            }

            // Plan curves are scanned in list order. A tolerance of 1e-3 lets a vertical curve
            // whose ends coincide with StationZh or StationHz still count as inside.
            foreach (var planCurve in horizontal.Curves)
            {
                if (!planCurve.HasCurve)
                {
                    continue;
                }

                // 竖曲线整体落在平曲线 ZH~HZ 之内 = 平包竖
                if (curve.StationStart >= planCurve.StationZh - 1e-3 && curve.StationEnd <= planCurve.StationHz + 1e-3)
                {
                    result.Issues.Add(new CheckIssue
                    {
                        RuleId = RuleFlatInsideVertical,
                        RuleName = FindRule(RuleFlatInsideVertical)!.RuleName,
                        Severity = CheckSeverity.Warning,
                        Station = curve.Station,
                        Actual = curve.Length,
                        Limit = planCurve.CurveLength,
                        Unit = "m",
                        Clause = FindRule(RuleFlatInsideVertical)!.Clause,
                        Message = string.Format(
                            CultureInfo.InvariantCulture,
                            "变坡点 {0} 的竖曲线 {1}~{2}（长 {3:0.###} m）完全落在 JD{4} 平曲线{5}~{6}（长 {7:0.###} m）之内，请单独核查视距与排水",
                            curve.Index,
                            AlignmentMath.FormatStation(curve.StationStart),
                            AlignmentMath.FormatStation(curve.StationEnd),
                            curve.Length,
                            planCurve.Index,
                            AlignmentMath.FormatStation(planCurve.StationZh),
                            AlignmentMath.FormatStation(planCurve.StationHz),
                            planCurve.CurveLength)
                    });
                    // The loop stops at the first enclosing plan curve, so each vertical curve
                    // yields at most one warning even if plan spans overlap.
                    break;
                }
            }
        }
    }

    private static void CheckMinTangentBetween(HorizontalAlignment horizontal, DesignCheckLimits limits, DesignCheckResult result)
    {
        // Only real curves are kept, and neighbours are paired in Curves order. An entry without a
        // curve that sits between two curves therefore does not stop those two from being
        // compared.
        var curves = horizontal.Curves.Where(curve => curve.HasCurve).ToList();
        for (var i = 0; i + 1 < curves.Count; i++)
        {
            var current = curves[i];
            var next = curves[i + 1];
            var between = next.StationZh - current.StationHz;
            // A negative gap, where the next curve starts before the current one ends, is skipped.
            // A gap of exactly zero is still tested, and it always fails.
            if (between < 0)
            {
                continue;
            }

            // Direction is taken from the sign of TurnAngle; a zero angle has sign 0 and matches
            // only another zero. For example, at 60 km/h same-direction curves need 6 × 60 = 360 m
            // and opposite ones need 120 m, so a 200 m tangent fails only for same-direction
            // curves.
            var sameDirection = Math.Sign(current.TurnAngle) == Math.Sign(next.TurnAngle);
            var required = (sameDirection ? 6.0 : 2.0) * limits.Speed;
            if (between >= required - 1e-6)
            {
                continue;
            }

            // The issue is placed at the middle of the tangent. For example, StationHz 1000 and
            // the next StationZh 1200 put it at station 1100.
            result.Issues.Add(new CheckIssue
            {
                RuleId = RuleMinTangentBetween,
                RuleName = FindRule(RuleMinTangentBetween)!.RuleName,
                Severity = CheckSeverity.Error,
                Station = current.StationHz + between / 2.0,
                Actual = between,
                Limit = required,
                Unit = "m",
                Clause = FindRule(RuleMinTangentBetween)!.Clause,
                Message = string.Format(
                    CultureInfo.InvariantCulture,
                    "JD{0} 与 JD{1} 为{2}曲线，中间直线 {3:0.###} m 小于要求 {4:0.###} m（{5}V）",
                    current.Index,
                    next.Index,
                    sameDirection ? "同向" : "反向",
                    between,
                    required,
                    sameDirection ? "6" : "2")
            });
        }
    }

    /// <summary>
    /// Splits the profile into straight grade runs between grade-change points. Each run ending at
    /// a point uses that point's GradeIn, and the final run to EndStation uses the last point's
    /// GradeOut. Runs no longer than 1e-6 are dropped, so a point at StartStation adds no run. For
    /// example, a start at 0, points at 300 and 700, and an end at 1000 give 0–300, 300–700 and
    /// 700–1000. With no points at all, the list is empty.
    /// </summary>
    private static List<(double StationStart, double StationEnd, double Grade)> GradeSegments(VerticalAlignment? vertical)
    {
        var segments = new List<(double, double, double)>();
        if (vertical is null || vertical.Curves.Count == 0)
        {
            return segments;
        }

        var start = vertical.StartStation;
        foreach (var curve in vertical.Curves)
        {
            if (curve.Station - start > 1e-6)
            {
                segments.Add((start, curve.Station, curve.GradeIn));
            }

            start = curve.Station;
        }

        if (vertical.EndStation - start > 1e-6)
        {
            segments.Add((start, vertical.EndStation, vertical.Curves[^1].GradeOut));
        }

        return segments;
    }

    // ------------------------------------------------------------------ CSV 导出

    public static string BuildCsv(DesignCheckResult? result)
    {
        var builder = new StringBuilder();
        // The header is always written, so a null result produces a header-only CSV.
        builder.AppendLine("规则编号,规则名称,级别,桩号,实测值,限值,单位,条款,说明");
        if (result is null)
        {
            return builder.ToString();
        }

        foreach (var issue in result.Issues)
        {
            // Numbers use invariant culture with at most three decimals, so no comma decimal
            // separator can split a field. All text fields go through Quote.
            builder.AppendLine(string.Join(",", new[]
            {
                Quote(issue.RuleId),
                Quote(issue.RuleName),
                Quote(issue.SeverityName),
                Quote(AlignmentMath.FormatStation(issue.Station)),
                issue.Actual.ToString("0.###", CultureInfo.InvariantCulture),
                issue.Limit.ToString("0.###", CultureInfo.InvariantCulture),
                Quote(issue.Unit),
                Quote(issue.Clause),
                Quote(issue.Message)
            }));
        }

        return builder.ToString();
    }

    /// <summary>
    /// A field containing a comma, a quote or a line break is wrapped in quotes, with inner quotes
    /// doubled; for example, a"b becomes "a""b". Any other text passes through unchanged, and null
    /// becomes an empty field.
    /// </summary>
    private static string Quote(string? text)
    {
        var value = text ?? string.Empty;
        if (value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0)
        {
            return value;
        }

        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
