/*
 * Exercises the alignment design checker with hand-built geometry and passes each expectation to
 * Ok under a case name. CheckDesignCheck builds horizontal alignments with BuildCurveAlignment or
 * BuildTwoCurveAlignment and builds profiles from vertical PIs. It runs DesignCheck.Run at 80 km/h
 * and picks out issues by rule id with FindIssue. Later cases reuse earlier objects: radCurve and
 * steepProfile feed the mixed run, whose counts, CSV text and pending-rule list are checked, and
 * radCurve is reused for the rejected-speed case. A failed construction records one failure and
 * returns, which skips every later case, while Describe builds the detail text for an issue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using CadQuantityTakeoffToolbox.Features.Linear;
using CB = CadQuantityTakeoffToolbox.Features.Linear;

namespace CadQuantityTakeoffToolbox.Features.Municipal
{
    internal static partial class AlignmentSelfCheckMenu
    {
        // ---------- 技术条件符合性复核项 ----------
        // 线路不合规必须报出来，报不出来比报错更糟

        private static void CheckDesignCheck()
        {
            // R=50 with no spiral must break the 400 m general minimum at 80 km/h; radCurveOk is
            // the passing twin, with R=500 and an 80 m spiral.
            CB.HorizontalAlignment radCurve = BuildCurveAlignment(radius: 50, spiral: 0, turnDegrees: 30, firstLeg: 400);
            CB.HorizontalAlignment radCurveOk = BuildCurveAlignment(radius: 500, spiral: 80, turnDegrees: 30, firstLeg: 400);
            // A null alignment is treated as a build failure, and returning here also stops later
            // cases that reuse radCurve from running on a null object.
            if (radCurve == null || radCurveOk == null) { Fail("ck.radius.error", "构造失败"); return; }

            // R = 50 < 一般值 400，应报 error.min-radius
            CB.CheckIssue radIssue = FindIssue(CB.DesignCheck.Run(radCurve, null, 80), "min-radius");
            // The issue must carry the actual radius 50, the limit 400 and a clause reference; a
            // null Clause is compared as an empty string, so the case fails instead of throwing.
            Ok("ck.radius.error",
                radIssue != null
                    && radIssue.Severity == CB.CheckSeverity.Error
                    && Near(radIssue.Actual, 50, 1e-9)
                    && Near(radIssue.Limit, 400, 1e-9)
                    && (radIssue.Clause ?? string.Empty).Contains("7.3.2"),
                radIssue == null ? "R=50 在 80 km/h 下没有报出 min-radius" : Describe(radIssue));
            // Only min-radius is looked up, so other rules that fire on radCurveOk do not affect
            // this case.
            Ok("ck.radius.pass",
                FindIssue(CB.DesignCheck.Run(radCurveOk, null, 80), "min-radius") == null,
                "R=500 ≥ 400 不该报");

            // 边界：R 恰等于一般值 400 不应报（判据严格小于）
            CB.HorizontalAlignment radBoundary = BuildCurveAlignment(radius: 400, spiral: 100, turnDegrees: 30, firstLeg: 400);
            // A null build fails only this case instead of aborting the method as the paired cases
            // do.
            Ok("ck.radius.boundary",
                radBoundary != null && FindIssue(CB.DesignCheck.Run(radBoundary, null, 80), "min-radius") == null,
                "R=400 恰好等于 80 km/h 的一般值，判为合规");

            // 回旋线：Ls = 20 < 限值 70 应报 error.min-spiral；R=800 时 R/9 = 88.889，Ls=100 合规
            CB.HorizontalAlignment spiralCurve = BuildCurveAlignment(radius: 500, spiral: 20, turnDegrees: 30, firstLeg: 400);
            CB.HorizontalAlignment spiralCurveOk = BuildCurveAlignment(radius: 800, spiral: 100, turnDegrees: 30, firstLeg: 400);
            if (spiralCurve == null || spiralCurveOk == null) { Fail("ck.spiral.error", "构造失败"); return; }
            // At R=500, R/9 = 55.6 is below 70, so the 70 m value is the limit the issue must
            // report for Ls=20.
            CB.CheckIssue spiralIssue = FindIssue(CB.DesignCheck.Run(spiralCurve, null, 80), "min-spiral");
            // The limit is compared with a looser tolerance (1e-6) than the actual length (1e-9).
            Ok("ck.spiral.error",
                spiralIssue != null
                    && spiralIssue.Severity == CB.CheckSeverity.Error
                    && Near(spiralIssue.Actual, 20, 1e-9)
                    && Near(spiralIssue.Limit, 70, 1e-6),
                spiralIssue == null ? "Ls=20 没有报 min-spiral" : Describe(spiralIssue));
            Ok("ck.spiral.pass",
                FindIssue(CB.DesignCheck.Run(spiralCurveOk, null, 80), "min-spiral") == null,
                "R=800 时 R/9=88.889，Ls=100 满足");

            // 纵坡 10% > 6% 应报 error.max-grade，3% 纵坡不该报错
            CB.VerticalAlignment steepProfile = BuildProfile(new List<CB.VerticalPi>
            {
                new CB.VerticalPi(station: 300, elevation: 130, curveRadius: 0),
            });
            // Each profile has one PI at station 300; the expected 10% matches a 30 m rise over
            // 300 m from elevation 100, and the 109 m PI gives 9/300 = 3%.
            CB.VerticalAlignment mildProfile = BuildProfile(new List<CB.VerticalPi>
            {
                new CB.VerticalPi(station: 300, elevation: 109, curveRadius: 0),
            });
            // A null profile aborts the rest of the method under the grade case name.
            if (steepProfile == null || mildProfile == null) { Fail("ck.grade.error", "纵曲线构造失败"); return; }
            // A straight 1000 m alignment keeps horizontal rules from adding their own issues to
            // the result.
            CB.CheckIssue gradeIssue = FindIssue(
                CB.DesignCheck.Run(BuildStraightAlignment(1000), steepProfile, 80), "max-grade");
            Ok("ck.grade.error",
                gradeIssue != null
                    && gradeIssue.Severity == CB.CheckSeverity.Error
                    && Near(gradeIssue.Actual, 10, 1e-6)
                    && Near(gradeIssue.Limit, 6, 1e-6),
                gradeIssue == null ? "10% 纵坡没有报 max-grade" : Describe(gradeIssue));
            CB.DesignCheckResult gradeOk = CB.DesignCheck.Run(BuildStraightAlignment(1000), mildProfile, 80);
            // Besides having no max-grade issue, the mild profile must produce no errors at all,
            // so its 300 m first grade must also clear the 200 m grade-length value.
            Ok("ck.grade.pass",
                FindIssue(gradeOk, "max-grade") == null && gradeOk.ErrorCount == 0,
                $"3% 纵坡不该报错（错误 {gradeOk.ErrorCount} 条）");

            #region 极限最小纵坡长度
            // 极限最小纵坡长度：坡长 < L_slmin 应报 error.min-grade-length
            // 坡长 L_slmin 是两变坡点的水平投影长，station 差就是它
            CB.VerticalAlignment glProfile = CB.VerticalAlignment.FromPi(
                startStation: 0, startElevation: 100,
                new List<CB.VerticalPi> { new CB.VerticalPi(station: 100, elevation: 103, curveRadius: 0) },
                tailLength: 300, out _);
            // Built with FromPi directly so that the 300 m tail can be set: the first grade runs
            // from station 0 to the PI at 100, only 100 m against the 200 m limit, while the 300 m
            // tail grade passes.
            if (glProfile == null) { Fail("ck.gradelen.error", "纵曲线构造失败"); return; }
            // All min-grade-length issues are collected, so a second report for the same grade
            // makes the count 2 and fails the case.
            List<CB.CheckIssue> glIssues = CB.DesignCheck.Run(BuildStraightAlignment(1000), glProfile, 80)
                .Issues.Where(issue => issue.RuleId == "min-grade-length").ToList();
            // The issue must sit at the upstream end of the short grade, which here is station 0.
            Ok("ck.gradelen.error",
                glIssues.Count == 1
                    && Near(glIssues[0].Actual, 100, 1e-6)        // 两变坡点的水平投影长
                    && Near(glIssues[0].Limit, 200, 1e-9)         // 一般值
                    && Near(glIssues[0].Station, 0, 1e-9),        // 上游变坡点 = 算式桩 0
                $"坡长 100 m 应报 1 条（实报 {glIssues.Count} 条）"
                    + (glIssues.Count > 0 ? $"；{Describe(glIssues[0])}" : string.Empty));

            // 末段长度为 0 不算违规
            CB.VerticalAlignment zeroTailProfile = BuildProfile(new List<CB.VerticalPi>
            {
                new CB.VerticalPi(station: 300, elevation: 103, curveRadius: 0),
            });
            // With one PI at 300, the only grade shorter than 200 m is the zero-length tail, so
            // any min-grade-length issue here means that empty segment was counted; a null build
            // also fails the case.
            Ok("ck.gradelen.no.zerotail",
                zeroTailProfile != null
                    && FindIssue(CB.DesignCheck.Run(BuildStraightAlignment(1000), zeroTailProfile, 80), "min-grade-length") == null,
                "tailLength=0 时末段长度为 0，那不是违规");
            #endregion

            // 凸形竖曲线 R = 1000 < 3000 应报 error.vertical-curve-radius
            CB.VerticalAlignment crestProfile = BuildProfile(new List<CB.VerticalPi>
            {
                new CB.VerticalPi(station: 300, elevation: 103, curveRadius: 0),
                new CB.VerticalPi(station: 600, elevation: 106, curveRadius: 1000),
                new CB.VerticalPi(station: 900, elevation: 107.5, curveRadius: 0),
            });
            // From elevation 100 the grades are 3/300 = 1%, 3/300 = 1% and 1.5/300 = 0.5%, so the
            // grade falls at station 600, and the l value of 1000 set there must come back as the
            // crest radius.
            if (crestProfile == null) { Fail("ck.vradius.error", "纵曲线构造失败"); return; }
            CB.CheckIssue vradiusIssue = FindIssue(
                CB.DesignCheck.Run(BuildStraightAlignment(1000), crestProfile, 80), "vertical-curve-radius");
            // Besides the numbers, the message must name the curve as crest.
            Ok("ck.vradius.error",
                vradiusIssue != null
                    && vradiusIssue.Severity == CB.CheckSeverity.Error
                    && Near(vradiusIssue.Actual, 1000, 1e-9)
                    && Near(vradiusIssue.Limit, 3000, 1e-9)
                    && vradiusIssue.Message.Contains("凸形"),
                vradiusIssue == null ? "凸形竖曲线 R=1000 没有报 vradius" : Describe(vradiusIssue));

            // 平包竖：竖曲线落在平曲线内，只报一条警告
            CB.HorizontalAlignment flatCurve = BuildCurveAlignment(radius: 800, spiral: 100, turnDegrees: 30, firstLeg: 400);
            // The crest at station 500 has grades of 1% and 0.25%, so with R=5000 its curve is
            // only 5000 × 0.0075 = 37.5 m long, about 481 to 519, and the case expects this to lie
            // within the horizontal curve that follows the 400 m first leg.
            CB.VerticalAlignment flatProfile = BuildProfile(new List<CB.VerticalPi>
            {
                new CB.VerticalPi(station: 300, elevation: 103, curveRadius: 0),
                new CB.VerticalPi(station: 500, elevation: 105, curveRadius: 5000),
                new CB.VerticalPi(station: 700, elevation: 105.5, curveRadius: 0),
            });
            if (flatCurve == null || flatProfile == null) { Fail("ck.flatinside.warning", "构造失败"); return; }
            CB.DesignCheckResult flatResult = CB.DesignCheck.Run(flatCurve, flatProfile, 80);
            // Exactly one issue is allowed: the 200 m grade between stations 300 and 500 equals
            // the 200 m general value and must not be reported, and R=5000 clears the 3000 crest
            // minimum.
            Ok("ck.flatinside.warning",
                flatResult.Issues.Count == 1
                    && flatResult.Issues[0].RuleId == "flat-inside-vertical"
                    && flatResult.Issues[0].Severity == CB.CheckSeverity.Warning
                    && flatResult.WarningCount == 1
                    && flatResult.ErrorCount == 0,
                flatResult.Issues.Count == 0
                    ? "没有报平包竖"
                    : $"共 {flatResult.Issues.Count} 条（错误 {flatResult.ErrorCount} / 警告 {flatResult.WarningCount}）："
                        + string.Join("；", flatResult.Issues.Select(issue => issue.RuleId)));

            // 同向曲线间直线 300 m < 6V = 480 应报 error.min-tangent-between，500 m 合规
            CB.HorizontalAlignment shortTangent = BuildTwoCurveAlignment(straightLength: 300, radius: 500, spiral: 80, turnDegrees: 30);
            CB.HorizontalAlignment longTangent = BuildTwoCurveAlignment(straightLength: 500, radius: 500, spiral: 80, turnDegrees: 30);
            if (shortTangent == null || longTangent == null) { Fail("ck.tangent.error", "构造失败"); return; }
            CB.CheckIssue tangentIssue = FindIssue(CB.DesignCheck.Run(shortTangent, null, 80), "min-tangent-between");
            // Actual must equal the 300 m straight within 1e-6, and the message must call the
            // curves same-direction.
            Ok("ck.tangent.error",
                tangentIssue != null
                    && tangentIssue.Severity == CB.CheckSeverity.Error
                    && Near(tangentIssue.Actual, 300, 1e-6)
                    && Near(tangentIssue.Limit, 480, 1e-9)
                    && tangentIssue.Message.Contains("同向"),
                tangentIssue == null ? "同向曲线间 300 m 直线没有报 min-tangent" : Describe(tangentIssue));
            Ok("ck.tangent.pass",
                FindIssue(CB.DesignCheck.Run(longTangent, null, 80), "min-tangent-between") == null,
                "同向曲线间 500 m ≥ 6V=480，不该报");

            // 各级别计数要和逐条手数一致
            CB.DesignCheckResult mixed = CB.DesignCheck.Run(radCurve, steepProfile, 80);
            // mixed pairs the R=50 curve with the 10% profile, two independent errors, hence
            // ErrorCount >= 2; the tallies are recounted from Issues to compare with the result's
            // own counters and to confirm that the three levels cover every issue.
            int errorCount = mixed.Issues.Count(issue => issue.Severity == CB.CheckSeverity.Error);
            int warningCount = mixed.Issues.Count(issue => issue.Severity == CB.CheckSeverity.Warning);
            int infoCount = mixed.Issues.Count(issue => issue.Severity == CB.CheckSeverity.Info);
            Ok("ck.severity.counts",
                mixed.ErrorCount == errorCount
                    && mixed.WarningCount == warningCount
                    && mixed.InfoCount == infoCount
                    && mixed.ErrorCount + mixed.WarningCount + mixed.InfoCount == mixed.Issues.Count
                    && mixed.ErrorCount >= 2
                    && mixed.HasError,
                $"错误 {mixed.ErrorCount}（手数 {errorCount}）/ 警告 {mixed.WarningCount}（手数 {warningCount}）/ 提示 {mixed.InfoCount}（手数 {infoCount}），共 {mixed.Issues.Count} 条");

            // CSV：表头含各列名，数据行数等于问题条数
            List<string> csvLines = CB.DesignCheck.BuildCsv(mixed).Split('\n')
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)
                .ToList();
            // Splitting on '\n' and trimming removes any '\r' and drops blank lines, so a trailing
            // newline adds no row; the first remaining line is taken as the header.
            string header = csvLines[0];
            // The line count must equal the header plus one row for each issue in mixed.
            Ok("ck.csv.header",
                header.Contains("规则")
                    && header.Contains("级别")
                    && header.Contains("桩号")
                    && header.Contains("实测")
                    && header.Contains("限值")
                    && header.Contains("条款")
                    && csvLines.Count == mixed.Issues.Count + 1,
                $"表头 = {header}；数据 {csvLines.Count - 1} 行（问题 {mixed.Issues.Count} 条）");

            // 未核对过规范表的规则要进待核清单，核对过的不进
            CB.DesignCheckRule spiralRule = CB.DesignCheck.FindRule("min-spiral");
            CB.DesignCheckRule radiusRule = CB.DesignCheck.FindRule("min-radius");
            // Rule lookup does not depend on a run, but PendingRules is read from mixed, so
            // min-spiral must be listed there and the verified min-radius must not; the unverified
            // rule's Clause must carry the pending marker.
            Ok("ck.table.pending",
                spiralRule != null
                    && !spiralRule.TableVerified
                    && (spiralRule.Clause ?? string.Empty).Contains("待核")
                    && radiusRule != null
                    && radiusRule.TableVerified
                    && mixed.PendingRules.Contains("min-spiral")
                    && !mixed.PendingRules.Contains("min-radius"),
                "待核清单 = " + string.Join("、", mixed.PendingRules));

            // 不在规范表档次里的设计速度要拒绝
            bool speedRejected = false;
            // Only ArgumentException counts as a rejection; any other exception escapes the
            // method.
            try
            {
                CB.DesignCheck.Run(radCurve, null, 70);
            }
            catch (ArgumentException)
            {
                speedRejected = true;
            }
            // limits starts at its default and is passed as out; TryGetLimits must return false
            // for 70, IsSupportedSpeed must agree, and it must accept 80.
            CB.DesignCheckLimits limits = default;
            Ok("ck.speed.rejected",
                speedRejected
                    && !CB.DesignCheck.IsSupportedSpeed(70)
                    && CB.DesignCheck.IsSupportedSpeed(80)
                    && !CB.DesignCheck.TryGetLimits(70, out limits),
                "70 km/h 不在规范表档次里，应抛异常而不是取整到 60/80");

            // 全部合规的线路一条都不该报
            CB.HorizontalAlignment cleanCurve = BuildTwoCurveAlignment(straightLength: 700, radius: 800, spiral: 100, turnDegrees: 30);
            // Every value clears its limit: 700 m between the curves against 480, R=800 against
            // 400, Ls=100 against 88.889, grades of 0.75%, 0.33% and -0.17% over 400, 600 and 600
            // m, and R=5000 at the station-1000 crest against 3000. Because no issue of any
            // severity is allowed, that crest curve must also stay outside the horizontal curves.
            CB.VerticalAlignment cleanProfile = BuildProfile(new List<CB.VerticalPi>
            {
                new CB.VerticalPi(station: 400, elevation: 103, curveRadius: 0),
                new CB.VerticalPi(station: 1000, elevation: 105, curveRadius: 5000),
                new CB.VerticalPi(station: 1600, elevation: 104, curveRadius: 0),
            });
            if (cleanCurve == null || cleanProfile == null) { Fail("ck.compliant.clean", "构造失败"); return; }
            CB.DesignCheckResult cleanResult = CB.DesignCheck.Run(cleanCurve, cleanProfile, 80);
            // The detail text lists every reported issue through Describe.
            Ok("ck.compliant.clean",
                cleanResult.Issues.Count == 0,
                $"合规线路报了 {cleanResult.Issues.Count} 条：" + string.Join("；", cleanResult.Issues.Select(Describe)));
        }

        /// <summary>
        /// 直线 + 单圆曲线（可带回旋线）的线路，供技术条件符合性的单曲线用例直接喂 DesignCheck
        /// </summary>
        private static CB.HorizontalAlignment BuildCurveAlignment(
            double radius, double spiral, double turnDegrees, double firstLeg)
        {
            // Azimuth is measured from +Y toward +X (X uses Sin and Y uses Cos), so azimuth 0 runs
            // up the Y axis to pi1 at (0, firstLeg), and the line turns right by turnDegrees
            // toward pi2, 500 m further on.
            double delta = CB.AlignmentMath.DegToRad(turnDegrees);
            CB.Pt2 pi1 = new CB.Pt2(0, firstLeg);
            CB.Pt2 pi2 = new CB.Pt2(pi1.X + 500 * Math.Sin(delta), pi1.Y + 500 * Math.Cos(delta));
            // The last PI has radius 0 and closes the alignment; FromPi's out value is discarded,
            // so callers see a failure only through the returned alignment.
            return CB.HorizontalAlignment.FromPi(
                startStation: 0, startPoint: new CB.Pt2(0, 0), startAzimuth: 0,
                pis: new List<CB.AlignmentPi>
                {
                    new CB.AlignmentPi(pi1, radius: radius, spiral: spiral),
                    new CB.AlignmentPi(pi2, radius: 0, spiral: 0),
                },
                tailLength: 0, out _);
        }

        /// <summary>
        /// 两个同向曲线，中间夹一段长 straightLength 的直线，供曲线间最小直线长度的用例
        /// </summary>
        private static CB.HorizontalAlignment BuildTwoCurveAlignment(
            double straightLength, double radius, double spiral, double turnDegrees)
        {
            // Both curves turn right by turnDegrees, since the legs run at azimuths 0, Δ and 2Δ.
            double delta = CB.AlignmentMath.DegToRad(turnDegrees);
            // t = T1 + T2, the two curves' tangent lengths, sets the extra PI spacing beyond
            // straightLength; for R=500, Ls=80 at 30° it is 2 × 174.109 = 348.22.
            double t = 2 * BuildCurveAlignment(radius, spiral, turnDegrees, 400).Curves[0].Tangent;
            CB.Pt2 pi1 = new CB.Pt2(0, 400);
            double d1 = straightLength + t;
            CB.Pt2 pi2 = new CB.Pt2(pi1.X + d1 * Math.Sin(delta), pi1.Y + d1 * Math.Cos(delta));
            double delta2 = 2.0 * delta;
            // pi3 lies 400 m past pi2 on azimuth 2Δ, and with radius 0 it ends the alignment.
            CB.Pt2 pi3 = new CB.Pt2(pi2.X + 400 * Math.Sin(delta2), pi2.Y + 400 * Math.Cos(delta2));
            return CB.HorizontalAlignment.FromPi(
                startStation: 0, startPoint: new CB.Pt2(0, 0), startAzimuth: 0,
                pis: new List<CB.AlignmentPi>
                {
                    new CB.AlignmentPi(pi1, radius: radius, spiral: spiral),
                    new CB.AlignmentPi(pi2, radius: radius, spiral: spiral),
                    new CB.AlignmentPi(pi3, radius: 0, spiral: 0),
                },
                tailLength: 0, out _);
        }

        /// <summary>
        /// Returns the first issue whose RuleId matches by ordinal comparison, or null when none
        /// does; later issues with the same id are ignored.
        /// </summary>
        private static CB.CheckIssue FindIssue(CB.DesignCheckResult result, string ruleId)
        {
            return result.Issues.FirstOrDefault(
                issue => string.Equals(issue.RuleId, ruleId, StringComparison.Ordinal));
        }

        /// <summary>
        /// Shows the rule id, severity name, formatted station, and the actual and limit values to
        /// at most three decimals, followed by the unit and clause.
        /// </summary>
        private static string Describe(CB.CheckIssue issue)
        {
            return $"{issue.RuleId} [{issue.SeverityName}] {CB.AlignmentMath.FormatStation(issue.Station)} "
                + $"实测 {issue.Actual:0.###} 限值 {issue.Limit:0.###} {issue.Unit}（{issue.Clause}）";
        }
    }
}
