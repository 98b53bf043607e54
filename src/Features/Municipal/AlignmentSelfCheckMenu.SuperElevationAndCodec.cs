/*
 * Self-checks for the road geometry code: each check builds small fixed alignments, runs the real
 * geometry, cross-section, earthwork, record-splitting and station/offset routines on them, and
 * reports every expectation through Ok with a tag, a pass condition and a detail string; Fail
 * reports setup that could not be built. The horizontal fixtures share one layout: a straight
 * start heading north from the origin, a single curve at the point (0,300) and an end point 300
 * away at a bearing 30° east of north, so the line turns right. Checks share no state, so they can
 * run in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CadQuantityTakeoffToolbox.Features.Linear;

namespace CadQuantityTakeoffToolbox.Features.Municipal
{
    internal static partial class AlignmentSelfCheckMenu
    {
        /// <summary>
        /// Vertical curve must be tangent at both ends: matching elevation and grade there.
        /// </summary>
        private static void CheckVerticalTangency()
        {
            // Start elevation is 100 at station 0, so the grade into the first PI is (103-100)/300
            // = +0.01 and the grade out is (101-103)/(700-300) = -0.005; the curve therefore joins
            // a rising grade to a falling one.
            List<VerticalPi> pis = new List<VerticalPi>
            {
                new VerticalPi(300.0, 103.0, 5000.0),
                new VerticalPi(700.0, 101.0, 0.0)
            };
            VerticalAlignment v = VerticalAlignment.FromPi(0.0, 100.0, pis, 0.0, out string message);
            // A null alignment means the PI list was rejected, and message holds the reason, so
            // the check stops before touching Curves.
            if (v == null)
            {
                Fail("t.create", message);
                return;
            }
            VerticalCurve curve = v.Curves[0];
            // Probes sit 1e-6 outside each curve end, so v.ElevationAt reads the adjoining
            // straight grade there, while the clamped station keeps curve.ElevationAt inside its
            // own range; matching values prove the elevation has no step at the join.
            double a = curve.StationStart - 0.000001;
            double b = curve.StationEnd + 0.000001;
            double ca = curve.ElevationAt(Math.Max(curve.StationStart, Math.Min(curve.StationEnd, a)));
            double va = v.ElevationAt(a);
            double cb = curve.ElevationAt(Math.Max(curve.StationStart, Math.Min(curve.StationEnd, b)));
            double vb = v.ElevationAt(b);
            // A 1e-6 station gap at a grade of about 0.01 changes the elevation by only about
            // 1e-8, well inside the 1e-6 tolerance, so any real mismatch will show.
            Ok("t.高程衔接@" + AlignmentMath.FormatStation(a), Near(ca, va, 1e-6), $"{ca:0.######} vs {va:0.######}");
            Ok("t.高程衔接@" + AlignmentMath.FormatStation(b), Near(cb, vb, 1e-6), $"{cb:0.######} vs {vb:0.######}");
            Ok("t.起点坡度=i1", Near(curve.GradeAt(curve.StationStart), curve.GradeIn, 1e-9), curve.GradeAt(curve.StationStart).ToString("0.#######", CultureInfo.InvariantCulture));
            Ok("t.终点坡度=i2", Near(curve.GradeAt(curve.StationEnd), curve.GradeOut, 1e-9), curve.GradeAt(curve.StationEnd).ToString("0.#######", CultureInfo.InvariantCulture));
            // On a parabolic vertical curve the grade changes linearly with station, so at the PI
            // station it must be the mean of the two tangent grades: (0.01 + -0.005)/2 = 0.0025.
            Ok("t.中点坡度=(i1+i2)/2", Near(curve.GradeAt(curve.Station), (curve.GradeIn + curve.GradeOut) / 2.0, 1e-9), curve.GradeAt(curve.Station).ToString("0.#######", CultureInfo.InvariantCulture));
        }

        private static void CheckSuperElevation()
        {
            HorizontalAlignment ha = BuildDemoAlignment();
            if (ha == null)
            {
                Fail("se.create", "构造失败");
                return;
            }
            AlignmentCurve c = ha.Curves.FirstOrDefault(delegate (AlignmentCurve item) { return item.HasCurve; });
            if (c == null)
            {
                Fail("se.create", "没有曲线");
                return;
            }
            double crown = 0.02;
            double half = 5.0;
            // Rate is given in percent (4.0) and read back as a decimal slope (0.04), while crown
            // is already a decimal; the last argument is the widening list, left null here.
            CrossSectionProfile full = CrossSectionProfile.Build(ha, crown, half,
                new List<SuperElevationRecord>
                {
                    new SuperElevationRecord { CurveIndex = c.Index, Rate = 4.0 }
                }, null);

            // 转弯方向：交点相对前进方向的偏角为 +30°（右转）。
            Ok("se.turn.is.right", c.TurnAngle > 0, c.TurnDescription);

            // 缓和段起点：横断面必须是普通双坡。
            CrossSectionState zh = full.At(c.StationZh);
            Ok("se.at.zh.is.crown",
               Near(zh.Slope.Left, crown, 1e-6) && Near(zh.Slope.Right, crown, 1e-6),
               zh.Describe());

            // 圆曲线起点：整幅 +4%，左侧负值。
            CrossSectionState hy = full.At(c.StationHy);
            // A positive slope falls away from the centre line, so at full superelevation the
            // right side (inside of the right turn) falls 4% and the left side rises into the
            // curve at -4%.
            Ok("se.at.hy.right=+4%", Near(hy.Slope.Right, 0.04, 1e-6), (hy.Slope.Right * 100.0).ToString("0.####", CultureInfo.InvariantCulture) + "%");
            Ok("se.at.hy.left=-4%", Near(hy.Slope.Left, -0.04, 1e-6), (hy.Slope.Left * 100.0).ToString("0.####", CultureInfo.InvariantCulture) + "%");
            Ok("se.at.hy.is.super", hy.Slope.HasSuperElevation, null);

            // 缓和段中段：约一半超高。
            double mid = (c.StationZh + c.StationHy) / 2.0;
            CrossSectionState rmid = full.At(mid);
            // Halfway through the runoff the right slope should sit near (0.02 + 0.04)/2 = 0.03;
            // the looser 0.002 tolerance allows for a runoff that is not quite linear.
            Ok("se.runoff.mid.is.half", Near(rmid.Slope.Right, (crown + 0.04) / 2.0, 0.002), (rmid.Slope.Right * 100.0).ToString("0.####", CultureInfo.InvariantCulture) + "%");
            Ok("se.runoff.mid.in.runoff", full.IsInRunoff(mid), null);

            // QZ：整幅超高。
            CrossSectionState qz = full.At(c.StationQz);
            Ok("se.at.qz.full", Near(qz.Slope.Right, 0.04, 1e-6), null);

            // HZ：回到普通双坡。
            CrossSectionState hz = full.At(c.StationHz);
            Ok("se.at.hz.is.crown",
               Near(hz.Slope.Left, crown, 1e-6) && Near(hz.Slope.Right, crown, 1e-6),
               hz.Describe());

            // 用标准横断面模板验证：左侧边缘抬高、右侧边缘降低、中线不变。
            RoadSectionTemplate template = new RoadSectionTemplate
            {
                HalfWidth = half,
                CrownSlope = crown,
                ShoulderWidth = 1.0,
                ShoulderSlope = 0.03
            };
            // The same template is measured once with the normal crown state and once with the
            // full-superelevation state at HY, so any change in edge elevation comes only from the
            // slope.
            CrossSectionState normalState = CrossSectionState.Normal(crown);
            const double designElevation = 100.0;
            // DesignDrop is subtracted from a fixed design elevation, so a smaller drop reads as a
            // higher edge; offsets -half and +half are the left and right edges of the
            // carriageway.
            double normalLeftDrop = designElevation - template.DesignDrop(-half, normalState);
            double normalRightDrop = designElevation - template.DesignDrop(half, normalState);
            double superLeftDrop = designElevation - template.DesignDrop(-half, hy);
            double superRightDrop = designElevation - template.DesignDrop(half, hy);
            Ok("se.left.edge.raised", superLeftDrop > normalLeftDrop + 1e-6, $"{normalLeftDrop:0.###} → {superLeftDrop:0.###}");
            Ok("se.right.edge.lowered", superRightDrop < normalRightDrop - 1e-6, $"{normalRightDrop:0.###} → {superRightDrop:0.###}");
            // At offset 0 the drop must be zero whatever the slopes are, which shows
            // superelevation rotates the section about the centre line.
            Ok("se.center.unchanged", Near(designElevation - template.DesignDrop(0, hy), designElevation, 1e-9), null);

            // 反向超高只翻号。
            CrossSectionState rev = CrossSectionProfile.Build(ha, crown, half,
                new List<SuperElevationRecord>
                {
                    new SuperElevationRecord { CurveIndex = c.Index, Rate = -4.0 }
                }, null).At(c.StationHy);
            // A negative rate must mirror the +4% case exactly: left +0.04 and right -0.04.
            Ok("se.reverse.flips.sign", Near(rev.Slope.Left, 0.04, 1e-6) && Near(rev.Slope.Right, -0.04, 1e-6), rev.Describe());

            // 没有缓和段时必须给出警告。
            HorizontalAlignment ha2 = BuildPlainCurveAlignment();
            // The plain-curve fixture has no spiral, so the runoff cannot sit between ZH and HY;
            // the profile is expected to warn and to start the ramp on the tangent, which is why a
            // point 5 before ZH must already be superelevated.
            if (ha2 != null)
            {
                AlignmentCurve c2 = ha2.Curves.First(delegate (AlignmentCurve item) { return item.HasCurve; });
                CrossSectionProfile p2 = CrossSectionProfile.Build(ha2, crown, half,
                    new List<SuperElevationRecord>
                    {
                        new SuperElevationRecord { CurveIndex = c2.Index, Rate = 4.0 }
                    }, null);
                Ok("se.no.spiral.warns", p2.Warnings.Count > 0, p2.Warnings.Count == 0 ? "" : p2.Warnings[0]);
                Ok("se.no.spiral.has.ramp", p2.At(c2.StationZh - 5.0).Slope.HasSuperElevation, p2.At(c2.StationZh - 5.0).Describe());
            }

            // 记录索引对不上：必须警告，不能崩。
            CrossSectionProfile p3 = CrossSectionProfile.Build(ha, crown, half,
                new List<SuperElevationRecord>
                {
                    new SuperElevationRecord { CurveIndex = 99, Rate = 4.0 }
                }, null);
            Ok("se.bad.index.warns", p3.Warnings.Count > 0, null);

            // 超高改变了土石方面积。
            string profileMessage;
            // A single PI at station 2000, elevation 100 with a zero third argument gives a level
            // profile at 100; against flat ground at 95 every section is a 5 m fill, so any change
            // in fill area comes from the cross-section slopes alone.
            VerticalAlignment flatProfile = VerticalAlignment.FromPi(0, 100,
                new List<VerticalPi> { new VerticalPi(2000, 100, 0) }, 0, out profileMessage);
            Func<double, double, double> flatGround = delegate (double station, double offset) { return 95.0; };
            RoadEarthworkResult normal = RoadEarthwork.Run(template, ha, flatProfile, flatGround, 10.0, null, null, null);
            RoadEarthworkResult super = RoadEarthwork.Run(template, ha, flatProfile, flatGround, 10.0, null, full, null);
            // Math.Max(1, count) keeps the average at zero instead of dividing by zero when Run
            // returns no sections.
            double normalAvg = normal.Sections.Sum(delegate (RoadSectionResult section) { return section.FillArea; }) / Math.Max(1, normal.Sections.Count);
            double superAvg = super.Sections.Sum(delegate (RoadSectionResult section) { return section.FillArea; }) / Math.Max(1, super.Sections.Count);
            Ok("se.area.changes", Math.Abs(normalAvg - superAvg) > 0.001,
               $"正常 {normalAvg:0.####} vs 超高 {superAvg:0.####}");
        }

        private static void CheckWidening()
        {
            HorizontalAlignment ha = BuildDemoAlignment();
            if (ha == null)
            {
                Fail("wd.create", "构造失败");
                return;
            }
            AlignmentCurve c = ha.Curves.FirstOrDefault(delegate (AlignmentCurve item) { return item.HasCurve; });
            if (c == null)
            {
                Fail("wd.create", "没有曲线");
                return;
            }
            double width = 1.2;
            // Only widening is supplied and superelevation is null, which lets the final check
            // confirm the slopes stay uniform when only widening is set.
            CrossSectionProfile p = CrossSectionProfile.Build(ha, 0.02, 5.0, null,
                new List<WideningRecord> { new WideningRecord { CurveIndex = c.Index, Width = width } });

            CrossSectionState qz = p.At(c.StationQz);
            // All 1.2 of widening goes to the right side, the inside of this right-hand curve, and
            // the left stays at 0.
            Ok("wd.full.right", Near(qz.WidenRight, width, 1e-6), qz.WidenRight.ToString("0.####", CultureInfo.InvariantCulture));
            Ok("wd.full.left.is.zero", Near(qz.WidenLeft, 0, 1e-9), null);
            Ok("wd.has.widening", qz.HasWidening, null);

            // 100 before ZH lies on the straight approach, outside any transition, so both
            // widenings must be zero there.
            CrossSectionState outside = p.At(c.StationZh - 100.0);
            Ok("wd.outside.is.zero", outside.WidenLeft + outside.WidenRight < 1e-9, outside.Describe());

            double mid = (c.StationZh + c.StationHy) / 2.0;
            CrossSectionState half = p.At(mid);
            // Halfway through the ZH–HY transition the widening should be about 1.2/2 = 0.6, again
            // with a 0.002 tolerance.
            Ok("wd.transition.mid.is.half", Near(half.WidenRight, width / 2.0, 0.002), half.WidenRight.ToString("0.####", CultureInfo.InvariantCulture));

            // 用标准横断面模板验证：右侧边线外移到 5 + 1.2 + 1 = 7.2，左侧边线不变。
            RoadSectionTemplate template = new RoadSectionTemplate { HalfWidth = 5.0, ShoulderWidth = 1.0 };
            // The second argument picks the side: 1 for right, -1 for left. The right edge is half
            // width 5 plus widening 1.2 plus shoulder 1 = 7.2, and the left edge is 5 + 1 = 6.
            double rightEdgeOffset = template.EdgeOffsetOf(qz, 1);
            Ok("wd.edge.offset", Near(rightEdgeOffset, 5.0 + width + 1.0, 1e-9), rightEdgeOffset.ToString("0.###", CultureInfo.InvariantCulture));
            Ok("wd.other.edge.unchanged", Near(template.EdgeOffsetOf(qz, -1), 6.0, 1e-9), null);

            // 面积：计入加宽后填方面积变大。
            Func<double, double, double> flatGround = delegate (double station, double offset) { return 95.0; };
            VerticalAlignment flatProfile;
            string profileMessage;
            flatProfile = VerticalAlignment.FromPi(0, 100,
                new List<VerticalPi> { new VerticalPi(2000, 100, 0) }, 0, out profileMessage);
            RoadEarthworkResult withoutWd = RoadEarthwork.Run(template, ha, flatProfile, flatGround, 10.0, null, null, null);
            RoadEarthworkResult withWd = RoadEarthwork.Run(template, ha, flatProfile, flatGround, 10.0, null, p, null);
            // Sections are matched to QZ within 0.01; if either run has no section that close, a
            // or b is null and the check fails with the "QZ section not found" detail rather than
            // throwing.
            RoadSectionResult a = withoutWd.Sections.FirstOrDefault(delegate (RoadSectionResult section) { return Near(section.Station, c.StationQz, 0.01); });
            RoadSectionResult b = withWd.Sections.FirstOrDefault(delegate (RoadSectionResult section) { return Near(section.Station, c.StationQz, 0.01); });
            Ok("wd.area.grows", a != null && b != null && b.FillArea > a.FillArea + 0.001,
               a == null || b == null ? "未取到 QZ 断面" : $"加宽前 {a.FillArea:0.###} → 加宽后 {b.FillArea:0.###}");

            // 只设加宽、不设超高时横坡保持一致。
            Ok("wd.without.super.ok", p.HasAny && p.At(c.StationQz).Slope.IsUniform, null);
        }

        // ------------------------------------------------------------------ fixtures

        private static HorizontalAlignment BuildDemoAlignment()
        {
            // The second point lies 300 from the curve point at 30° east of north: (300·sin30°,
            // 300 + 300·cos30°) ≈ (150, 559.8). Radius 300 with a 60 spiral on the first point
            // produces the spiral transitions that the ZH/HY checks rely on.
            List<AlignmentPi> pis = new List<AlignmentPi>
            {
                new AlignmentPi(new Pt2(0, 300), 300, 60),
                new AlignmentPi(new Pt2(300.0 * Math.Sin(AlignmentMath.DegToRad(30.0)), 300 + 300.0 * Math.Cos(AlignmentMath.DegToRad(30.0))), 0, 0)
            };
            // Arguments are start station 0, start point at the origin, then the PI list; the
            // build message is discarded, so callers must check for null.
            return HorizontalAlignment.FromPi(0, new Pt2(0, 0), 0, pis, 0, out string _);
        }

        /// <summary>
        /// Identical to the demo line except the spiral is 0, which yields a simple circular curve
        /// with no transition length.
        /// </summary>
        private static HorizontalAlignment BuildPlainCurveAlignment()
        {
            List<AlignmentPi> pis = new List<AlignmentPi>
            {
                new AlignmentPi(new Pt2(0, 300), 300, 0),
                new AlignmentPi(new Pt2(300.0 * Math.Sin(AlignmentMath.DegToRad(30.0)), 300 + 300.0 * Math.Cos(AlignmentMath.DegToRad(30.0))), 0, 0)
            };
            return HorizontalAlignment.FromPi(0, new Pt2(0, 0), 0, pis, 0, out string _);
        }

        // ------------------------------------------------------------------ record codec

        private static void CheckRecordCodec()
        {
            // 往返。
            string msg;
            // A short two-point record must survive ToJson then TryFromJson with its curve count
            // and its non-ASCII name intact.
            string json = AlignmentRecordCodec.ToJson(new AlignmentRecord
            {
                Id = "test",
                Name = "自检线路",
                Curves = new List<AlignmentPiRecord>
                {
                    new AlignmentPiRecord { X = 0, Y = 300, Radius = 500, Spiral = 80 },
                    new AlignmentPiRecord { X = 150, Y = 560, Radius = 0 }
                }
            });
            AlignmentRecord back;
            // back?.Name keeps the detail string from throwing when parsing fails and back is
            // null.
            Ok("r.roundtrip", AlignmentRecordCodec.TryFromJson(json, out back, out msg) && back != null && back.Curves.Count == 2 && back.Name == "自检线路", back?.Name);

            // 长线路必须拆块，且每块都不超过单值上限。
            AlignmentRecord big = new AlignmentRecord { Id = "long", Name = string.Concat(Enumerable.Repeat("长线路", 40)) }; // 加中文名，保证字节数大于字符数
            // 100 points plus a 120-character CJK name (40 × 3 characters, 3 UTF-8 bytes each, so
            // 360 bytes) make the JSON well over the 2000-byte limit and make its byte count
            // differ from its character count.
            for (int i = 0; i < 100; i++)
            {
                big.Curves.Add(new AlignmentPiRecord { X = i * 100.0, Y = i * 50.0, Radius = 300, Spiral = 60 });
            }
            string bigJson = AlignmentRecordCodec.ToJson(big);

            // 先确认它确实超过了单值上限（否则这条自检没意义）。
            List<string> chunks = AlignmentRecordCodec.Split(bigJson, 2000);
            Ok("r.chunks.multi（确实超了单值上限）", chunks.Count > 1, chunks.Count + " 块");
            Ok("r.chunks.each<=2000", chunks.All(delegate (string chunk) { return System.Text.Encoding.UTF8.GetByteCount(chunk) <= 2000; }), chunks.Count == 0 ? "" : chunks.Max(delegate (string chunk) { return System.Text.Encoding.UTF8.GetByteCount(chunk); }) + " 字节");

            string joined = AlignmentRecordCodec.Join(chunks);
            // Ordinal comparison means Join must restore the exact original text, with nothing
            // trimmed or re-encoded.
            Ok("r.chunks.join.eq", string.Equals(joined, bigJson, StringComparison.Ordinal), $"长度 {joined.Length} vs {bigJson.Length}");

            // 拆分不能把一个字符切碎（否则回读会乱）。
            bool utf8Valid = true;
            foreach (string chunk in chunks)
            {
                // Encoding a chunk to UTF-8 and decoding it back only gives the same string if the
                // chunk has no character cut in half; a broken surrogate pair would come back as a
                // replacement character and fail the comparison.
                if (!string.Equals(System.Text.Encoding.UTF8.GetString(System.Text.Encoding.UTF8.GetBytes(chunk)), chunk, StringComparison.Ordinal))
                {
                    utf8Valid = false;
                    break;
                }
            }
            Ok("r.chunks.valid.utf8", utf8Valid, null);

            AlignmentRecord backBig;
            // The detail shows -1 when parsing fails, so a null record is told apart from a wrong
            // count.
            Ok("r.chunks.roundtrip.json", AlignmentRecordCodec.TryFromJson(joined, out backBig, out msg) && backBig != null && backBig.Curves.Count == 100, "交点 " + (backBig != null ? backBig.Curves.Count : -1));
        }

        // ------------------------------------------------------------------ station / offset

        private static void CheckStationOffset()
        {
            // Same layout as the demo line but with radius 500 and spiral 80, so the probe
            // stations test a different curve.
            List<AlignmentPi> pis = new List<AlignmentPi>
            {
                new AlignmentPi(new Pt2(0, 300), 500, 80),
                new AlignmentPi(new Pt2(300.0 * Math.Sin(AlignmentMath.DegToRad(30.0)), 300 + 300.0 * Math.Cos(AlignmentMath.DegToRad(30.0))), 0, 0)
            };
            HorizontalAlignment ha = HorizontalAlignment.FromPi(0, new Pt2(0, 0), 0, pis, 0, out string message);
            if (ha == null)
            {
                Fail("so.create", message);
                return;
            }

            // Vertical PIs at 200 (elevation 103) and 500 (elevation 101) give the profile a grade
            // change, so Forward must look up a real profile elevation.
            VerticalAlignment v = VerticalAlignment.FromPi(0, 100,
                new List<VerticalPi>
                {
                    new VerticalPi(200, 103, 5000),
                    new VerticalPi(500, 101, 0)
                }, 0, out string _);

            // 往返：反算 (正算 (station, offset)) 得回 (station, offset)，距离 = |offset|。
            double[] stations = { 30.0, 200.0, 400.0 };
            double[] offsets = { 0.0, 5.0, -3.0 };
            // Nine station/offset pairs, each checked three ways; a 0.002 tolerance allows for the
            // iterative inverse search.
            foreach (double station in stations)
            {
                foreach (double offset in offsets)
                {
                    StationOffsetPoint forward = StationOffset.Forward(ha, v, station, offset, null);
                    StationOffsetPoint backPoint = StationOffset.Inverse(ha, v, forward.Point, out double distance, null);
                    // Tags read like "30/+5", "200/-3" or "400/0": the format string puts an
                    // explicit sign on nonzero offsets and writes zero bare.
                    string tag = station.ToString("0.#", CultureInfo.InvariantCulture) + "/" + offset.ToString("+0.#;-0.#;0", CultureInfo.InvariantCulture);
                    Ok("so.station@" + tag, Near(backPoint.Station, station, 0.002), AlignmentMath.FormatStation(backPoint.Station));
                    Ok("so.offset@" + tag, Near(backPoint.Offset, offset, 0.002), backPoint.Offset.ToString("0.####", CultureInfo.InvariantCulture));
                    // The returned distance is from the given point to its foot on the centre
                    // line, so after a forward step it must equal the absolute offset.
                    Ok("so.distance@" + tag, Near(distance, Math.Abs(offset), 0.002), distance.ToString("0.####", CultureInfo.InvariantCulture));
                }
            }

            // 桩号不变的情况下，+5 在 -5 的正东方。
            StationOffsetPoint left = StationOffset.Forward(ha, v, 100.0, 5.0, null);
            StationOffsetPoint right = StationOffset.Forward(ha, v, 100.0, -5.0, null);
            // At a fixed station the +5 point must have the larger X than the -5 point, which
            // fixes the sign convention for offsets on this northward-starting line.
            Ok("so.right.east.of.left", left.Point.X > right.Point.X,
               left.Point.X.ToString("0.###", CultureInfo.InvariantCulture) + " vs " + right.Point.X.ToString("0.###", CultureInfo.InvariantCulture));

            // 中桩高程 = 竖曲线设计高程。
            StationOffsetPoint onCenter = StationOffset.Forward(ha, v, 100.0, 0.0, null);
            // With zero offset the point's elevation must match the profile at that station
            // exactly (1e-9), so Forward adds nothing of its own to the elevation on the centre
            // line.
            Ok("so.elevation.follows.profile", Near(onCenter.Elevation, v.ElevationAt(100.0), 1e-9), onCenter.Elevation.ToString("0.###", CultureInfo.InvariantCulture));
        }
    }
}
