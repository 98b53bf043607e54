/*
 * Runs the drawing self-checks. It builds screen transforms, cross-section sheets and longitudinal
 * profile drawings from small fixed inputs. It then compares transformed coordinates, scale
 * factors, counts of note-tagged primitives, label text and layout sizes against values worked out
 * by hand. Each result goes to Ok or Fail under a "dw." key, with a detail string that puts the
 * actual values beside the expected ones. The checks run in a fixed order, and when an alignment
 * or profile cannot be built the method records one failure and returns, which skips every later
 * check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using CadQuantityTakeoffToolbox.Features.Linear;

namespace CadQuantityTakeoffToolbox.Features.Municipal;
	internal static partial class AlignmentSelfCheckMenu
	{
		#region 断面图 / 纵断面图：build、转换、底料 / 文字 / 表格

        /// <summary>
        /// Tolerances differ by check: coordinates use 1e-9 or 1e-12, while a value read back from
        /// a label is compared within 0.01 because the label text is rounded.
        /// </summary>
        private static void CheckDrawings()
        {
            // -------------------------------------------- 转换往返 + 手算点
            var geom = new DrawingTransform(200, 200, -15, 90, 4, 4);
            // 手算：x=0 → 4+(0-(-15))*5=79；x=15 → 154；z=100 → 4+(100-90)*5=54；z=95 → 29。
            var atCentre = geom.ToScreen(0, 100);
            // The model point equal to the transform's own minimum offset and elevation must land
            // exactly on the 4, 4 screen margin.
            var atMinimum = geom.ToScreen(-15, 90);
            var atRight = geom.ToScreen(15, 95);
            Ok("dw.transform.forward",
                Near(atCentre.X, 79, 0.000000001) && Near(atCentre.Y, 54, 0.000000001)
                && Near(atMinimum.X, 4, 0.000000001) && Near(atMinimum.Y, 4, 0.000000001)
                && Near(atRight.X, 154, 0.000000001) && Near(atRight.Y, 29, 0.000000001),
                $"({atCentre.X:0.###},{atCentre.Y:0.###}) ({atMinimum.X:0.###},{atMinimum.Y:0.###}) " +
                $"({atRight.X:0.###},{atRight.Y:0.###})　期望 (79,54) (4,4) (154,29)");

            // Inverting the hand-calculated screen point (79, 54) must give back offset 0 and
            // elevation 100.
            bool okBack = geom.TryToModel(new Pt2(79, 54), out double backOffset, out double backElevation)
                          && Near(backOffset, 0, 1e-9) && Near(backElevation, 100, 1e-9);
            // Five offsets times three elevations give the 15 round trips named in the message.
            // worst keeps the largest absolute error on either axis, and s is reused across
            // iterations through ref.
            double worst = 0;
            Pt2 s = default;
            foreach (double a in new[] { -15, -3.7, 0, 8.25, 15 })
            {
                foreach (double z in new[] { 90, 93.125, 100 })
                {
                    geom.TryToScreen(a, z, out s);
                    geom.TryToModel(s, out double roundOffset, out double roundElevation);
                    worst = Math.Max(worst, Math.Abs(roundOffset - a));
                    worst = Math.Max(worst, Math.Abs(roundElevation - z));
                }
            }
            Ok("dw.transform.inverse", okBack && worst < 1e-9,
                $"手算点反算 ({backOffset:0.####},{backElevation:0.####})，15 组往返最大误差 " +
                worst.ToString("0.##########E+0", CultureInfo.InvariantCulture));

            // ------------------------------------ 比例与竖向夸大
            var normal = new DrawingTransform(200, 200, 0, 0, 0, 0);
            // At 1:2000 across and 1:200 up, a metre is 1000/2000 = 0.5 mm wide and 1000/200 = 5
            // mm high. The exaggeration is therefore 5 / 0.5 = 10, and with zero origin and
            // margins the point (1, 1) maps to (0.5, 5).
            var exag = new DrawingTransform(2000, 200, 0, 0, 0, 0);
            Ok("dw.scale.aspect",
                Near(normal.MillimetresPerHorizontalMetre, 5, 1e-12)
                && Near(normal.MillimetresPerVerticalMetre, 5, 1e-12)
                && Near(exag.MillimetresPerHorizontalMetre, 0.5, 1e-12)
                && Near(exag.MillimetresPerVerticalMetre, 5, 1e-12)
                && Near(exag.VerticalExaggeration, 10, 1e-12)
                && Near(exag.ToScreen(1, 1).X, 0.5, 1e-12) && Near(exag.ToScreen(1, 1).Y, 5, 1e-12),
                $"1:200 → 横 {normal.MillimetresPerHorizontalMetre:0.###} 竖 {normal.MillimetresPerVerticalMetre:0.###} mm/m；" +
                $"1:2000/1:200 → 横 {exag.MillimetresPerHorizontalMetre:0.###} 竖 {exag.MillimetresPerVerticalMetre:0.###} mm/m（放大 {exag.VerticalExaggeration:0.##} 倍）");

            // ------------------------------------ 断面图：网格 / 图元 / 文字
            var flat = BuildHandSection(new[] { 0, 2, 4, 6, 8, 10.0 }, design: 100, ground: 95);
            // Six offsets from 0 to 10, with design 100 and ground 95 at every one; the test
            // expects one vertical grid line per offset and three horizontal lines.
            var sheet = SectionDrawing.Build(flat, new SectionDrawingOptions());
            Ok("dw.section.grid.count",
                sheet.CountOf("grid-v") == 6 && sheet.CountOf("grid-h") == 3,
                $"竖 {sheet.CountOf("grid-v")} 条（期望 6）、横 {sheet.CountOf("grid-h")} 条（期望 3）");
            // Besides the grid, the sheet must carry exactly one frame, one ground line and one
            // design line, plus at least two texts and some hatching (solid triangles); Describe
            // supplies the breakdown for the report.
            Ok("dw.section.primitives",
                sheet.Primitives.Count > 10
                && sheet.CountOfKind(PrimitiveKind.Polyline) > 0
                && sheet.CountOfKind(PrimitiveKind.Text) >= 2
                && sheet.CountOfKind(PrimitiveKind.Solid) > 0
                && sheet.CountOf("frame") == 1 && sheet.CountOf("ground-line") == 1 && sheet.CountOf("design-line") == 1,
                sheet.Describe());
            // 标准断面模板：设计高 100、地面 95，全填。
            var template = new RoadSectionTemplate
            {
                HalfWidth = 5,
                CrownSlope = 0,
                ShoulderWidth = 1,
                ShoulderSlope = 0,
                FillSlope = 1.5,
                CutSlope = 1
            };
            // Constant ground 95 under design 100 puts the whole section in fill 5 m deep. With
            // zero crown and shoulder slopes, the left toe lies 5 + 1 + 1.5 × 5 = 13.5 m from the
            // centre, which is the width checked below.
            var ground5 = RoadSectionSampler.Sample(template, 0, 100, offset => 95);
            var sheet5 = SectionDrawing.Build(ground5, new SectionDrawingOptions());
            string header = sheet5.FirstText("header");
            // The header must start with the station K0+000.000 and show zero cut. Its fill figure
            // after "填 " must also match FillArea within 0.01.
            bool parsed = TryParseTrailingNumber(header, "填 ", out double shownFill);
            Ok("dw.section.text.content",
                header.StartsWith("K0+000.000", StringComparison.Ordinal) && header.Contains("挖 0.00")
                && parsed && Near(shownFill, ground5.FillArea, 0.01),
                $"\"{header}\"（断面填方面积 {ground5.FillArea.ToString("0.####", CultureInfo.InvariantCulture)} m²）");
            // Left-side offsets are negative, so the left toe label must start with a minus offset
            // and also give an elevation.
            string toe = sheet5.FirstText("toe-left");
            Ok("dw.section.toe.annotation",
                sheet5.CountOf("toe-left") == 1 && toe.StartsWith("偏距 -", StringComparison.Ordinal)
                && toe.Contains("高 ") && Near(ground5.Left.Width, 13.5, 0.01),
                $"\"{toe}\"（左坡脚宽 {ground5.Left.Width.ToString("0.###", CultureInfo.InvariantCulture)} m）");

            // 填挖影线：地面斜穿设计面，一侧填、一侧挖。
            var cutFill = RoadSectionSampler.Sample(template, 0, 100, offset => 100 + offset * 0.5);
            // Ground here is 100 + 0.5 × offset: at offset -4 it is 98, below the design, and at
            // +4 it is 102, above it. The left side must therefore produce fill hatching, the
            // right side cut hatching, and each area must exceed 1 m².
            var cutFillSheet = SectionDrawing.Build(cutFill, new SectionDrawingOptions());
            Ok("dw.section.fill.cut.hatch",
                cutFillSheet.CountOf("fill-hatch") > 0 && cutFillSheet.CountOf("cut-hatch") > 0
                && cutFill.FillArea > 1 && cutFill.CutArea > 1,
                $"填填充 {cutFillSheet.CountOf("fill-hatch")} 个三角，挖填充 {cutFillSheet.CountOf("cut-hatch")} 个" +
                $"（填 {cutFill.FillArea:0.##} m² / 挖 {cutFill.CutArea:0.##} m²）");

            // 超图幅：固定图框装不下时告警。
            var tight = new SectionDrawingOptions { FrameWidth = 40, FrameHeight = 25, Margin = 2 };
            // The same 13.5 m-per-side fill section is drawn into a 40 × 25 frame with a margin of
            // 2. Overflow must show on both the sheet and its single frame, and the message
            // singles out the case where no warning came back.
            var over = SectionDrawing.Build(ground5, tight);
            Ok("dw.section.overflow.detected",
                over.Overflow && over.Frames.Count == 1 && over.Frames[0].Overflow && over.Warnings.Count > 0,
                over.Warnings.Count == 0 ? "没有报超界（这是错的）" : over.Warnings[0]);

            // 空断面 / 空表不崩，不出图元。
            var blank = SectionDrawing.Build(null, new SectionDrawingOptions());
            // A null section and an empty list must both yield zero primitives, and the empty list
            // must yield no frames either.
            var blankSheet = SectionDrawing.BuildSheet(new List<RoadSectionResult>(), new SectionDrawingOptions());
            Ok("dw.empty.section",
                blank.Primitives.Count == 0 && blankSheet.Primitives.Count == 0 && blankSheet.Frames.Count == 0,
                $"空断面 {blank.Primitives.Count} 个图元，空列表 {blankSheet.Primitives.Count} 个图元");

            // ------------------------------- 自动分页
            var many = new List<RoadSectionResult>();
            // Eleven identical fill sections at 20 m spacing, covering stations 0 to 200.
            for (int i = 0; i < 11; i++) many.Add(RoadSectionSampler.Sample(template, i * 20.0, 100, _ => 95));
            var paged = SectionDrawing.BuildSheet(many, new SectionDrawingOptions());
            // Rows are counted as the distinct Row values across all frames.
            int rows = Enumerable.Distinct(Enumerable.Select(paged.Frames, frame => frame.Row)).Count();
            // Eleven frames in 6 rows means two columns, since ceiling(11 / 2) = 6. The eleventh
            // frame (index 10) therefore sits alone at row 5, column 0, and the 250 × 480 mm sheet
            // size depends on the default options.
            Ok("dw.layout.columns",
                paged.Frames.Count == 11 && rows == 6
                && Near(paged.Width, 250, 1e-9) && Near(paged.Height, 480, 1e-9)
                && paged.Frames[10].Row == 5 && paged.Frames[10].Column == 0,
                $"11 个断面 → {rows} 行，图幅 {paged.Width:0.#}×{paged.Height:0.#} mm");

            // ------------------------------------ 纵断面图：线 / 网格 / 图元
            var vGentle = BuildProfile(new List<VerticalPi>
            {
                new VerticalPi(200, 103, 5000),
                new VerticalPi(500, 101, 0),
                new VerticalPi(1000, 101, 0)
            });
            var hLine = BuildStraightAlignment(1000);
            // A failed build of either alignment fails this check and returns, so no later check
            // runs.
            if (vGentle == null || hLine == null) { Fail("dw.profile.grade.label", "纵/平曲线构造失败"); return; }
            var groundPts = ProfileDrawing.SampleGround(hLine, _ => 95, 20);
            var profOpts = new ProfileDrawingOptions();
            var profile = ProfileDrawing.Build(hLine, vGentle, groundPts, profOpts, name: "自检纵断面");
            var gradeText = profile.FirstText("grade-label");
            // The first grade runs from station 0 at elevation 100 to the PI at 200 and 103. That
            // gives i = 3 / 200 = +1.5% over L = 200, printed with three decimals and two spaces
            // between the parts.
            Ok("dw.profile.grade.label",
                string.Equals(gradeText, "i=+1.500%  L=200.000", StringComparison.Ordinal),
                $"\"{gradeText}\"（期望 \"i=+1.500%  L=200.000\"：坡度 1.5%、坡长 200 m）");
            // Over the 1000 m line, 51 ticks means one every 20 m with both ends counted. The 11
            // station labels and 11 vertical grid lines mean one every 100 m.
            Ok("dw.profile.station.ticks",
                profile.CountOf("station-tick") == 51 && profile.CountOf("station-label") == 11
                && profile.CountOf("grid-v") == 11,
                $"刻度 {profile.CountOf("station-tick")} 个（期望 51）、" +
                $"桩号标注 {profile.CountOf("station-label")} 个（期望 11）、" +
                $"竖网格 {profile.CountOf("grid-v")} 条（期望 11）");
            var design = profile.ByNote("design-line");
            var grounds = profile.ByNote("ground-line");
            // The design line starts at 100 and the ground at 95, so the design must start more
            // than 1 mm higher on screen. Each of the three PIs must get a pi-line, but only the
            // PI at 200, the one with a non-zero third value, gets a vertical curve.
            Ok("dw.profile.ground.vs.design",
                design.Count == 1 && grounds.Count == 1
                && design[0].Points.Count > 2 && grounds[0].Points.Count > 2
                && design[0].Points[0].Y > grounds[0].Points[0].Y + 1
                && profile.CountOf("frame") == 1 && profile.CountOf("pi-line") == 3
                && profile.CountOf("vertical-curve") == 1,
                $"设计线 {design.Count} 条 / 地面线 {grounds.Count} 条，" +
                $"起点 Y 设计 {(design.Count > 0 ? design[0].Points[0].Y : double.NaN):0.##} vs 地面 {(grounds.Count > 0 ? grounds[0].Points[0].Y : double.NaN):0.##} mm");

            // ------------------------------------ 超高示意带 / 变坡点表格
            var align = BuildDemoAlignment();
            if (align == null) { Fail("dw.profile.super.band", "构造失败"); return; }
            // The test expects the record with CurveIndex 1 to mark the point at StationQz of
            // Curves[0] as superelevated, and the band label to show its rate 4.0 as "4.0%".
            var cross = CrossSectionProfile.Build(align, 0.02, 5.0, new List<SuperElevationRecord>
            {
                new SuperElevationRecord { CurveIndex = 1, Rate = 4.0 }
            }, null);
            var vSimple = VerticalAlignment.FromPi(0, 100, new List<VerticalPi> { new VerticalPi(400, 103, 0) }, 0, out _);
            var groundPts2 = ProfileDrawing.SampleGround(align, _ => 95, 20);
            var profile2 = ProfileDrawing.Build(align, vSimple, groundPts2, profOpts, cross, name: "超高纵断面");
            Ok("dw.profile.super.band",
                profile2.CountOf("super-band") >= 2
                && profile2.FirstText("super-band-label").Contains("4.0%") && cross.HasAny
                && cross.At(align.Curves[0].StationQz).Slope.HasSuperElevation,
                $"示意带 {profile2.CountOf("super-band")} 个三角，" +
                $"标注 \"{profile2.FirstText("super-band-label")}\"");

            var manyPis = new List<VerticalPi>
            {
                new VerticalPi(100, 102.0, 1000),
                new VerticalPi(200, 103.5, 1000),
                new VerticalPi(300, 104.5, 1000),
                new VerticalPi(400, 104.8, 1000),
                new VerticalPi(600, 105.5, 1000),
            };
            var vMany = BuildProfile(manyPis);
            if (vMany == null) { Fail("dw.profile.table.rows", "纵曲线构造失败"); return; }
            var tableSheet = ProfileDrawing.Build(hLine, vMany, ProfileDrawing.SampleGround(hLine, _ => 95, 20),
                                                  profOpts, name: "要素表");
            // Four of the five PIs must carry a curve, one more than the three table rows
            // expected. The table is therefore capped at TableRows, and its first row must begin
            // with "变坡点".
            int curves = Enumerable.Count(vMany.Curves, curve => curve.HasCurve);
            Ok("dw.profile.table.rows",
                curves == 4 && tableSheet.CountOf("table-row") == 3
                && tableSheet.CountOf("table-header") == 1 && tableSheet.CountOf("table-frame") == 1
                && tableSheet.FirstText("table-row").StartsWith("变坡点", StringComparison.Ordinal),
                $"竖曲线 {curves} 个 → 表格 {tableSheet.CountOf("table-row")} 行（上限 {profOpts.TableRows}），告警 {tableSheet.Warnings.Count} 条");

            // 超图幅：装不下时给告警，不崩。
            var profSmall = ProfileDrawing.Build(hLine, vGentle, groundPts, profOpts,
                                                 null, null, "超界纵断面");
            // Uses the same default options as the first profile. The first null fills the
            // cross-section-profile slot used by the superelevation drawing, and the check expects
            // overflow flagged with at least one warning.
            Ok("dw.profile.overflow.detected",
                profSmall.Overflow && profSmall.Warnings.Count > 0,
                profSmall.Warnings.Count == 0 ? "没有报超界（这是错的）" : profSmall.Warnings[0]);
		}

        /// <summary>
        /// Every point shares one design elevation and one ground elevation, so the section is a
        /// flat band of constant depth at station 0.
        /// </summary>
        private static RoadSectionResult BuildHandSection(IEnumerable<double> offsets, double design, double ground)
        {
            var result = new RoadSectionResult { Station = 0, CenterElevation = design };
            foreach (double offset in offsets)
                result.Points.Add(new RoadSectionPoint(offset, design, ground));
            return result;
        }

        /// <summary>
        /// Finds the first ordinal occurrence of key and parses, with invariant culture, the run of
        /// digits, dots and minus signs right after it; for "填 12.34 m²" with key "填 " it reads
        /// 12.34. Returns false with value 0 when the text is empty, the key is absent, or the run
        /// is empty or unparsable, such as "1-2".
        /// </summary>
        private static bool TryParseTrailingNumber(string text, string key, out double value)
        {
            value = 0;
            if (string.IsNullOrEmpty(text)) return false;
            int at = text.IndexOf(key, StringComparison.Ordinal);
            if (at < 0) return false;
            at += key.Length;
            // A comma or a space ends the run, so a grouped figure such as 1,234 is read only up
            // to the comma.
            int end = at;
            while (end < text.Length && (char.IsDigit(text[end]) || text[end] == '.' || text[end] == '-')) end++;
            return double.TryParse(text.Substring(at, end - at), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Starts at the origin with both PIs on x = 0 and zero radius, so the line runs straight
        /// along +Y with no curve; length places the first PI.
        /// </summary>
        private static HorizontalAlignment BuildStraightAlignment(double length)
        {
            var pis = new List<AlignmentPi>
            {
                new AlignmentPi(new Pt2(0, length), 0, 0),
                new AlignmentPi(new Pt2(0, length + 100), 0, 0)
            };
            return HorizontalAlignment.FromPi(0, new Pt2(0, 0), 0, pis, 0, out _);
        }

        /// <summary>
        /// Every profile built here starts at station 0 and elevation 100, the start point the
        /// grade and design-line checks rely on; the trailing out value is discarded.
        /// </summary>
        private static VerticalAlignment BuildProfile(List<VerticalPi> pis)
        {
            return VerticalAlignment.FromPi(0, 100, pis, 0, out _);
        }
        #endregion
    }
