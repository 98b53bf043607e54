/*
 * Turns a horizontal alignment, an optional vertical alignment, ground samples and optional
 * superelevation into a DrawingSheet of layered primitives and warnings, with no CAD calls. Build
 * is the single entry point. It clips both lines to the horizontal alignment's station range and
 * finds one elevation range shared by both. It then stacks the layout bands upward from the bottom
 * margin and passes one DrawingTransform to every drawing step, so everything lands in the same
 * sheet millimetres. SampleGround can prepare the ground list that Build takes; problems that
 * still allow a sheet become warnings, and only a plotting area under 10 mm throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CadQuantityTakeoffToolbox.Features.Linear
{
    /// <summary>
    /// 路线纵断面图排图（纯几何，不依赖 CAD）。
    ///
    /// <para>排图逻辑：</para>
    /// <list type="number">
    /// <item>按设定比例建立 <see cref="DrawingTransform"/>；</item>
    /// <item>画图框、网格、地面线（外部提供）和设计线；</item>
    /// <item>在图上画变坡点、竖曲线要素、坡度、里程桩和超高段；</item>
    /// <item>底部画竖曲线要素表（变坡点 / 桩号 / 高程 / R / T / E）。</item>
    /// </list>
    /// </summary>
    public static class ProfileDrawing
    {
        // 图层名
        private const string LayerFrame = "纵断面-图框";
        private const string LayerGrid = "纵断面-网格";
        private const string LayerGround = "纵断面-地面线";
        private const string LayerDesign = "纵断面-设计线";
        private const string LayerNote = "纵断面-标注";
        private const string LayerTable = "纵断面-要素表";
        private const string LayerSuper = "纵断面-超高";

        // ================================================================ 主入口

        public static DrawingSheet Build(
            HorizontalAlignment horizontal,
            VerticalAlignment vertical,
            IReadOnlyList<(double Station, double Elevation)> ground,
            ProfileDrawingOptions options,
            CrossSectionProfile superElevation = null,
            StationConverter converter = null,
            string name = null)
        {
            // Missing options fall back to defaults, and Validate runs before any option is read,
            // so every later layout calculation sees checked values. A null converter is replaced
            // by StationConverter.Identity so ToDisplay can be called on every label without a
            // null test.
            options ??= new ProfileDrawingOptions();
            options.Validate();
            converter ??= StationConverter.Identity;

            // The sheet is created before any check so that the early returns below still hand
            // back a named, sized sheet that carries the reason in Warnings.
            var sheet = new DrawingSheet
            {
                Name = name ?? "纵断面图",
                Width = options.Width,
                Height = options.Height,
            };

            if (horizontal is null)
            {
                sheet.Warnings.Add("缺少平曲线，无法出纵断面图");
                return sheet;
            }

            // 绘图区间：以平曲线为准（纵断面最长只能和平曲线一样长）
            double startStation = horizontal.StartStation;
            double endStation = horizontal.EndStation;
            double length = endStation - startStation;
            // A length under 1e-6 m stops here, and so does a reversed range where EndStation is
            // below StartStation, since its length is negative.
            if (length < 1e-6)
            {
                sheet.Warnings.Add("线路长度为 0，无法出纵断面图");
                return sheet;
            }

            // ------------------------------------------------------------------
            // 1. 采样纵曲线；缺失则只画地面线
            // ------------------------------------------------------------------
            var designSamples = new List<(double Station, double Elevation)>();
            if (vertical is not null)
            {
                // Only finite elevations inside the horizontal range, widened by 1e-6 m at each
                // end, are kept, so the design line never runs past the sheet's station range.
                foreach (var sample in vertical.Sample(options.DesignInterval, true))
                {
                    if (!IsFinite(sample.Elevation)) continue;
                    if (sample.Station < startStation - 1e-6
                        || sample.Station > endStation + 1e-6) continue;
                    designSamples.Add(sample);
                }
            }

            // The warning about a longer vertical alignment only reports the clipping; samples
            // beyond the horizontal end were already dropped above.
            if (vertical is null)
            {
                sheet.Warnings.Add("没有纵曲线，只画地面线（设计线缺失）");
            }
            else if (vertical.EndStation > endStation + 1e-6)
            {
                sheet.Warnings.Add(
                    $"纵曲线终点 {AlignmentMath.FormatStation(converter.ToDisplay(vertical.EndStation))} "
                    + $"超出平曲线终点 {AlignmentMath.FormatStation(converter.ToDisplay(endStation))}，"
                    + "超出部分未画（以平曲线长度为准）");
            }

            // 地面线按桩号排序
            var groundSamples = new List<(double Station, double Elevation)>();
            if (ground is not null)
            {
                foreach (var sample in ground)
                {
                    // The range test is negated so that a NaN station, for which every comparison
                    // is false, is dropped as well. Non-finite elevations are kept here and later
                    // split the ground line into separate runs.
                    if (!(sample.Station >= startStation - 1e-6
                        && sample.Station <= endStation + 1e-6)) continue;
                    groundSamples.Add(sample);
                }
            }
            // Sorting lets ground samples arrive in any order, because the polylines below join
            // them by ascending station.
            groundSamples.Sort((first, second) => first.Station.CompareTo(second.Station));

            if (groundSamples.Count == 0)
            {
                sheet.Warnings.Add("没有地面线采样点，图上的地面线为空");
            }

            // ------------------------------------------------------------------
            // 2. 竖向范围（设计线、地面线的并集，避免线冲出图框）
            // ------------------------------------------------------------------
            double minVertical = double.MaxValue;
            double maxVertical = double.MinValue;
            // Extend grows one elevation range from design and ground samples alike and ignores
            // non-finite values, so both lines share the same vertical scale.
            void Extend(double value)
            {
                if (!IsFinite(value)) return;
                if (value < minVertical) minVertical = value;
                if (value > maxVertical) maxVertical = value;
            }
            foreach (var sample in designSamples) Extend(sample.Elevation);
            foreach (var sample in groundSamples) Extend(sample.Elevation);
            // Because the range starts at MaxValue/MinValue, min stays above max only when no
            // finite sample exists. The range then becomes 1 m centred on the vertical start
            // elevation, or on 0 when there is no vertical alignment.
            if (minVertical > maxVertical)
            {
                double around = vertical?.StartElevation ?? 0.0;
                minVertical = around - 0.5;
                maxVertical = around + 0.5;
            }
            // A perfectly flat profile would give a zero-height range, so it is widened by 0.5 m
            // each way; for example, all samples at 100 give a range of 99.5 to 100.5.
            if (maxVertical - minVertical < 1e-6)
            {
                minVertical -= 0.5;
                maxVertical += 0.5;
            }

            // ------------------------------------------------------------------
            // 3. 版面分区（从下往上：要素表 → 里程标尺 → 超高度带 → 绘图区）
            // ------------------------------------------------------------------
            int rows = options.TableRows;
            // Bands stack upward from the bottom margin: table, a 2 mm gap, ruler, superelevation
            // band, then the plotting area. The table reserves one extra row for its header. For
            // example, 5 rows of 6 mm with a 10 mm margin put the table top at 46 and the ruler
            // bottom at 48.
            double tableHeight = (rows + 1) * options.TableRowHeight;
            double tableBottom = options.Margin;
            double tableTop = tableBottom + tableHeight;

            double rulerBottom = tableTop + 2.0;                         // 标尺区下沿
            double rulerTop = rulerBottom + options.RulerHeight;         // 标尺区上沿
            double superBottom = rulerTop;                               // 超高度带
            double superTop = superBottom + options.SuperBandHeight;

            double leftX = options.Margin;
            double rightX = options.Width - options.Margin;
            double bottomY = superTop;
            // The top of the plotting area leaves HeaderHeight under the top margin for the header
            // text; its bottom sits directly on the superelevation band.
            double topY = options.Height - options.Margin - options.HeaderHeight;
            // Fewer than 10 mm of plotting height throws instead of warning, so no partial sheet
            // is returned in that case.
            if (topY - bottomY < 10.0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(options.Height),
                    $"图幅太矮：绘图区只剩 {(topY - bottomY).ToString("0.#", CultureInfo.InvariantCulture)} mm");
            }

            // Every later station/elevation point goes through this one transform. It is built
            // from the start station, the minimum elevation and the plotting area's lower-left
            // corner.
            var transform = new DrawingTransform(
                options.HorizontalScale,
                options.VerticalScale,
                startStation,
                minVertical,
                leftX,
                bottomY);

            // ------------------------------------------------------------------
            // 4. 图框、网格、地面线、设计线
            // ------------------------------------------------------------------
            sheet.Primitives.Add(DrawPrimitive.MakePolyline(
                new[]
                {
                    new Pt2(0, 0),
                    new Pt2(options.Width, 0),
                    new Pt2(options.Width, options.Height),
                    new Pt2(0, options.Height),
                },
                closed: true,
                layer: LayerFrame,
                tag: "frame"));

            // Vertical grid lines fall on whole multiples of GridStation, not on offsets from the
            // start station. A start at 105 with 20 m spacing gives lines at 120, 140 and so on.
            // Only the X of the transformed point is used.
            foreach (double station in Multiples(
                startStation,
                endStation,
                options.GridStation))
            {
                double screen = transform.ToScreen(station, minVertical).X;
                sheet.Primitives.Add(DrawPrimitive.MakeLine(
                    new Pt2(screen, bottomY),
                    new Pt2(screen, topY),
                    layer: LayerGrid,
                    tag: "grid-v"));
            }
            // Horizontal grid lines sit on whole multiples of GridElevation inside the elevation
            // range. Each is labelled with its elevation to two decimals, at a text height of no
            // less than 1.4 mm.
            foreach (double elevation in Multiples(
                minVertical, maxVertical, options.GridElevation))
            {
                double screen = transform.ToScreen(startStation, elevation).Y;
                sheet.Primitives.Add(DrawPrimitive.MakeLine(
                    new Pt2(leftX, screen),
                    new Pt2(rightX, screen),
                    layer: LayerGrid,
                    tag: "grid-h"));
                sheet.Primitives.Add(DrawPrimitive.MakeText(
                    new Pt2(leftX + 0.6, screen + 0.4),
                    elevation.ToString("0.00", CultureInfo.InvariantCulture),
                    Math.Max(1.4, options.TextHeight * 0.72),
                    0.0, LayerGrid, "elevation-label"));
            }

            // 地面线按连续段落画（无效高程处断开，不连线）
            foreach (var run in SplitRuns(groundSamples))
            {
                // A run of one finite point between gaps cannot form a polyline and is left out.
                if (run.Count < 2) continue;
                var points = new List<Pt2>(run.Count);
                foreach (var sample in run)
                {
                    points.Add(transform.ToScreen(sample.Station, sample.Elevation));
                }
                sheet.Primitives.Add(DrawPrimitive.MakePolyline(
                    points, closed: false, layer: LayerGround, tag: "ground-line"));
            }

            // Non-finite design elevations were already filtered out, so the design line is a
            // single continuous polyline, drawn only when it has at least two points.
            if (designSamples.Count >= 2)
            {
                var points = new List<Pt2>(designSamples.Count);
                foreach (var sample in designSamples)
                {
                    if (!IsFinite(sample.Elevation)) continue;
                    points.Add(transform.ToScreen(sample.Station, sample.Elevation));
                }
                if (points.Count >= 2)
                {
                    sheet.Primitives.Add(DrawPrimitive.MakePolyline(
                        points, closed: false, layer: LayerDesign, tag: "design-line"));
                }
            }

            // ------------------------------------------------------------------
            // 5. 纵曲线：变坡点引出线 + 曲线要素 + 坡度标注
            // ------------------------------------------------------------------
            if (vertical is not null)
            {
                foreach (VerticalCurve curve in vertical.Curves)
                {
                    // PIs lying beyond the horizontal end get neither a leader nor a label.
                    if (curve.Station > endStation + 1e-9) continue;

                    // The PI elevation is capped at the range top, so the leader drawn from the
                    // plotting area's bottom up to the PI never rises above the computed range.
                    Pt2 piScreen = transform.ToScreen(
                        curve.Station,
                        Math.Min(curve.Elevation, maxVertical));
                    sheet.Primitives.Add(DrawPrimitive.MakeLine(
                        new Pt2(piScreen.X, bottomY),
                        piScreen,
                        layer: LayerNote,
                        tag: "pi-line"));

                    // Only PIs with HasCurve get the R/T/E text, placed 16 mm left of and 4 mm
                    // above the PI point.
                    if (curve.HasCurve)
                    {
                        string info = string.Format(
                            CultureInfo.InvariantCulture,
                            "R={0:0.#} T={1:0.##} E={2:0.##}",
                            curve.Radius,
                            curve.Tangent,
                            curve.External);
                        sheet.Primitives.Add(DrawPrimitive.MakeText(
                            new Pt2(piScreen.X - 16, piScreen.Y + 4),
                            info,
                            Math.Max(1.4, options.TextHeight * 0.8),
                            0.0, LayerNote, "vertical-curve"));
                    }
                }

                // Each grade segment is clipped to the horizontal end; segments that start at or
                // past the end, or end up shorter than 1e-6 m, get no label. For example, a grade
                // of 0.025 from 300 to 700 prints "i=+2.500%  L=400.000" near station 500.
                foreach (var segment in GradeSegments(vertical))
                {
                    if (segment.Item1 > endStation - 1e-9) continue;
                    double segmentEnd = Math.Min(segment.Item2, endStation);
                    if (segmentEnd - segment.Item1 < 1e-6) continue;
                    double mid = (segment.Item1 + segmentEnd) / 2.0;
                    string labelText = string.Format(
                        CultureInfo.InvariantCulture,
                        "i={0}%  L={1:0.000}",
                        (segment.Item3 * 100.0).ToString(
                            "+0.000;-0.000;0.000", CultureInfo.InvariantCulture),
                        segmentEnd - segment.Item1);
                    // The label is anchored on the design line at the segment midpoint, using
                    // ElevationAt rather than the sampled points.
                    Pt2 at = transform.ToScreen(mid, vertical.ElevationAt(mid));
                    sheet.Primitives.Add(DrawPrimitive.MakeText(
                        new Pt2(at.X - 4, at.Y + 2),
                        labelText,
                        options.TextHeight,
                        0.0, LayerNote, "grade-label"));
                }
            }

            // ------------------------------------------------------------------
            // 6. 里程标尺区
            // ------------------------------------------------------------------
            sheet.Primitives.Add(DrawPrimitive.MakeLine(
                new Pt2(leftX, rulerBottom), new Pt2(rightX, rulerBottom),
                layer: LayerNote, tag: "ruler-line"));
            sheet.Primitives.Add(DrawPrimitive.MakeLine(
                new Pt2(leftX, rulerTop), new Pt2(rightX, rulerTop),
                layer: LayerNote, tag: "ruler-line"));

            // Ticks run every StationTick from the start station and always finish on the end
            // station. Only ticks at whole multiples of StationLabel, measured from the start, get
            // a station text, rotated by π/2.
            foreach (double station in Ticks(startStation, endStation,
                options.StationTick))
            {
                double screen = transform.ToScreen(station, minVertical).X;
                sheet.Primitives.Add(DrawPrimitive.MakeLine(
                    new Pt2(screen, rulerBottom),
                    new Pt2(screen, rulerBottom + 3.0),
                    layer: LayerNote, tag: "station-tick"));

                if (!IsLabelStation(
                    startStation, station, options.StationLabel)) continue;
                sheet.Primitives.Add(DrawPrimitive.MakeText(
                    new Pt2(screen + 0.8, rulerBottom + 4.0),
                    AlignmentMath.FormatStation(converter.ToDisplay(station)),
                    Math.Max(1.4, options.TextHeight * 0.8),
                    Math.PI / 2.0,
                    LayerNote, "station-label"));
            }

            // ------------------------------------------------------------------
            // 7. 超高度带（超高段条带，标注最大超高 %）
            // ------------------------------------------------------------------
            AppendSuperBand(sheet, superElevation,
                startStation, endStation,
                options, transform, superBottom, superTop);

            // ------------------------------------------------------------------
            // 8. 图头标注（比例与版面摘要）
            // ------------------------------------------------------------------
            string headerText = string.Format(
                CultureInfo.InvariantCulture,
                "纵断面图　{0} ~ {1}　横 1:{2:0.##}　竖 1:{3:0.##}（竖向放大 {4:0.##} 倍）",
                AlignmentMath.FormatStation(converter.ToDisplay(startStation)),
                AlignmentMath.FormatStation(converter.ToDisplay(endStation)),
                options.HorizontalScale,
                options.VerticalScale,
                options.HorizontalScale / options.VerticalScale);
            // The exaggeration in the header is HorizontalScale divided by VerticalScale; for
            // example, 1:2000 horizontal and 1:200 vertical print 10. The text sits one text
            // height below the top margin, at 1.2 times the text height.
            sheet.Primitives.Add(DrawPrimitive.MakeText(
                new Pt2(leftX, options.Height - options.Margin - options.TextHeight),
                headerText,
                options.TextHeight * 1.2,
                0.0, LayerNote, "header"));

            // ------------------------------------------------------------------
            // 9. 竖曲线要素表
            // ------------------------------------------------------------------
            AppendElementTable(sheet, vertical, options, converter,
                leftX, rightX, tableBottom, tableTop, endStation);

            // ------------------------------------------------------------------
            // 10. 绘图区溢出校验（内容超出 = 比例/范围设置不当）
            // ------------------------------------------------------------------
            double neededWidth = length * transform.MillimetresPerHorizontalMetre;
            double neededHeight = (maxVertical - minVertical)
                * transform.MillimetresPerVerticalMetre;
            double availableWidth = rightX - leftX;
            double availableHeight = topY - bottomY;
            // The needed width is the full length at the horizontal scale, and the needed height
            // is the full elevation range at the vertical scale. If either exceeds the plotting
            // area by more than 1e-6 mm, Overflow is set and a warning is added, but every
            // primitive already added stays on the sheet.
            if (neededWidth > availableWidth + 1e-6
                || neededHeight > availableHeight + 1e-6)
            {
                sheet.Overflow = true;
                sheet.Warnings.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "纵断面内容超出绘图区：需要 {0:0.#}×{1:0.#} mm，"
                    + "可用 {2:0.#}×{3:0.#} mm（全长 {4:0.###} m，"
                    + "高程 {5:0.###}~{6:0.###} m）；请加大图幅或降比例",
                    neededWidth, neededHeight,
                    availableWidth, availableHeight,
                    length, minVertical, maxVertical));
            }

            return sheet;
        }

        // ================================================================ 地面线采样

        /// <summary>
        /// 从中桩高程采样函数生成地面线（图上画中桩处地面线）。
        /// 采样间隔就是图上地面线的折线精度。
        /// </summary>
        public static List<(double Station, double Elevation)> SampleGround(
            HorizontalAlignment horizontal,
            Func<double, double> centerGroundAt,
            double interval)
        {
            // An empty list comes back when either input is null, and an interval of 1e-6 or less
            // falls back to 20 m.
            var result = new List<(double, double)>();
            if (horizontal is null || centerGroundAt is null) return result;
            const double minimalInterval = 1e-6;
            double step = interval <= minimalInterval
                ? 20.0
                : interval;

            // Stations step from the start and stop just short of the end, then the end is added
            // once. So 0 to 45 at 20 m gives 0, 20, 40, 45, and 0 to 40 gives 0, 20, 40 with no
            // duplicate end.
            for (double station = horizontal.StartStation;
                station < horizontal.EndStation - 1e-9;
                station += step)
            {
                // centerGroundAt is called once per station and its value is stored as it is; a
                // non-finite result later breaks the drawn ground line at that station.
                result.Add((station, centerGroundAt(station)));
            }
            // 终点必须采样（否则末段地面线缺失）
            result.Add((
                horizontal.EndStation,
                centerGroundAt(horizontal.EndStation)));
            return result;
        }

        /// <summary>
        /// 纵坡段列表（相邻变坡点之间的坡段）：(起始桩号, 结束桩号, 纵坡)。
        /// </summary>
        private static List<(double, double, double)> GradeSegments(
            VerticalAlignment vertical)
        {
            // Each segment runs from the previous PI, or from the alignment start, to the next PI,
            // and takes that PI's GradeIn; the tail after the last PI takes its GradeOut. With
            // start 0, PIs at 300 and 700 and end 1000, this gives 0–300, 300–700 and 700–1000.
            // Curves are walked in list order, and a PI that is not beyond the cursor adds no
            // segment but still moves the cursor. With no curves there are no segments and
            // therefore no grade labels.
            var result = new List<(double, double, double)>();
            if (vertical is null || vertical.Curves.Count == 0) return result;

            var curves = vertical.Curves;
            double cursor = vertical.StartStation;
            foreach (VerticalCurve curve in curves)
            {
                if (curve.Station > cursor + 1e-9)
                {
                    result.Add((cursor, curve.Station, curve.GradeIn));
                }
                cursor = curve.Station;
            }
            if (vertical.EndStation > cursor + 1e-9)
            {
                result.Add((cursor, vertical.EndStation, curves[curves.Count - 1].GradeOut));
            }
            return result;
        }

        // ================================================================ 超高度带

        private static void AppendSuperBand(
            DrawingSheet sheet,
            CrossSectionProfile superElevation,
            double startStation,
            double endStation,
            ProfileDrawingOptions options,
            DrawingTransform transform,
            double bandBottom,
            double bandTop)
        {
            // Without superelevation data the band area stays empty.
            if (superElevation is null || !superElevation.HasAny) return;

            // 按 SuperSample 间隔采样，连续有超高的桩号合并为一段
            double step = Math.Max(1.0, options.SuperSample);
            // start stays NaN while outside a superelevated stretch and so doubles as the "inside
            // a stretch" flag. peak collects the largest absolute left or right slope in the
            // current stretch. Sampling never uses steps shorter than 1 m.
            double start = double.NaN;
            double end = double.NaN;
            double peak = 0.0;
            var segments = new List<(double Start, double End, double Peak)>();

            // Samples are taken at start + k·step up to the end. A stretch spans from its first to
            // its last superelevated sample and closes at the first sample without superelevation.
            for (double station = startStation; station <= endStation + 1e-9; station += step)
            {
                double evaluated = Math.Min(station, endStation);
                CrossSectionState state = superElevation.At(evaluated);
                if (state.Slope.HasSuperElevation)
                {
                    if (double.IsNaN(start)) start = evaluated;
                    end = evaluated;
                    peak = Math.Max(peak,
                        Math.Max(Math.Abs(state.Slope.Left),
                                 Math.Abs(state.Slope.Right)));
                }
                else if (!double.IsNaN(start))
                {
                    segments.Add((start, end, peak));
                    start = double.NaN;
                    peak = 0.0;
                }
            }
            // A stretch still open when sampling finishes is closed here.
            if (!double.IsNaN(start)) segments.Add((start, end, peak));

            foreach (var segment in segments)
            {
                // A stretch seen at only one sample has zero length and gets neither band nor
                // label.
                if (segment.End - segment.Start < 1e-9) continue;
                // Only X is used, so the elevation passed to ToScreen has no effect here.
                double left = transform.ToScreen(segment.Start, transform.MinVertical).X;
                double right = transform.ToScreen(segment.End, transform.MinVertical).X;

                // 用两个三角形填一个矩形条带（条带只表示“此桩号附近有超高”）
                var corners = new[]
                {
                    new Pt2(left, bandBottom),
                    new Pt2(right, bandBottom),
                    new Pt2(right, bandTop),
                    new Pt2(left, bandTop),
                };
                // The rectangle is split along its diagonal into two triangles, and a triangle
                // whose Area is not above 1e-6 is not added.
                DrawPrimitive first = DrawPrimitive.MakeTriangle(
                    corners[0], corners[1], corners[2], LayerSuper, "super-band");
                DrawPrimitive second = DrawPrimitive.MakeTriangle(
                    corners[0], corners[2], corners[3], LayerSuper, "super-band");
                if (first.Area > 1e-6) sheet.Primitives.Add(first);
                if (second.Area > 1e-6) sheet.Primitives.Add(second);

                // The label shows the peak as a percentage with one decimal; for example, a peak
                // of 0.04 prints "i=4.0%". It is shifted 6 mm left of the stretch centre.
                sheet.Primitives.Add(DrawPrimitive.MakeText(
                    new Pt2((left + right) / 2.0 - 6, bandBottom + 1.0),
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "i={0:0.0}%",
                        segment.Peak * 100.0),
                    Math.Max(1.4, options.TextHeight * 0.8),
                    0.0, LayerSuper, "super-band-label"));
            }
        }

        // ================================================================ 要素表

        /// <summary>
        /// 底部竖曲线要素表（变坡点 / 桩号 / 高程 / R / T / E），每个竖曲线一行。
        /// </summary>
        private static void AppendElementTable(
            DrawingSheet sheet,
            VerticalAlignment vertical,
            ProfileDrawingOptions options,
            StationConverter converter,
            double left,
            double right,
            double bottom,
            double top,
            double endStation)
        {
            // The frame and header line are drawn even when no rows follow, so the table area is
            // always outlined.
            sheet.Primitives.Add(DrawPrimitive.MakePolyline(
                new[]
                {
                    new Pt2(left, bottom),
                    new Pt2(right, bottom),
                    new Pt2(right, top),
                    new Pt2(left, top),
                },
                closed: true,
                layer: LayerTable,
                tag: "table-frame"));

            double rowHeight = options.TableRowHeight;
            // The header takes the top row; data rows are placed from the bottom upward.
            double headerY = top - rowHeight;
            sheet.Primitives.Add(DrawPrimitive.MakeLine(
                new Pt2(left, headerY), new Pt2(right, headerY),
                layer: LayerTable, tag: "table-line"));
            sheet.Primitives.Add(DrawPrimitive.MakeText(
                new Pt2(left + 2, headerY + 1.2),
                "竖曲线要素表（变坡点 / 桩号 / 高程 / R / T / E）",
                Math.Max(1.4, options.TextHeight * 0.8),
                0.0, LayerTable, "table-header"));

            // Returns after the header when there is no vertical alignment or TableRows allows no
            // rows.
            if (vertical is null || options.TableRows <= 0)
            {
                sheet.Warnings.Add(vertical is null
                    ? "没有纵曲线，竖曲线要素表为空"
                    : "要素表行数设为 0，竖曲线要素表为空");
                return;
            }

            // Only PIs with HasCurve that lie within the horizontal end become rows, in the order
            // of vertical.Curves.
            var rows = new List<VerticalCurve>();
            foreach (VerticalCurve curve in vertical.Curves)
            {
                if (!curve.HasCurve) continue;
                if (curve.Station > endStation + 1e-9) continue;
                rows.Add(curve);
            }
            if (rows.Count == 0)
            {
                sheet.Warnings.Add("全线未设竖曲线，要素表为空（变坡点处为直接相交）");
                return;
            }
            // Rows beyond TableRows are dropped after a warning; the first ones in list order are
            // kept.
            if (rows.Count > options.TableRows)
            {
                sheet.Warnings.Add(
                    $"竖曲线 {rows.Count} 个，"
                    + $"要素表只列前 {options.TableRows} 个（其余见 XLDC 导出表）");
            }

            int count = Math.Min(rows.Count, options.TableRows);
            for (int i = 0; i < count; i++)
            {
                // Row i goes to bottom + (count − 1 − i)·rowHeight + 1.2, so the first curve is
                // highest. With 3 rows of 6 mm, the first sits 13.2 mm above the bottom and the
                // last 1.2 mm above it.
                VerticalCurve curve = rows[i];
                // 从上往下排
                double y = bottom + (count - 1 - i) * rowHeight + 1.2;
                string text = string.Format(
                    CultureInfo.InvariantCulture,
                    "变坡点{0}  {1}  H={2:0.000}  R={3:0.#}  T={4:0.###}  E={5:0.###}",
                    curve.Index,
                    AlignmentMath.FormatStation(converter.ToDisplay(curve.Station)),
                    curve.Elevation,
                    curve.Radius,
                    curve.Tangent,
                    curve.External);
                sheet.Primitives.Add(DrawPrimitive.MakeText(
                    new Pt2(left + 2, y),
                    text,
                    Math.Max(1.4, options.TextHeight * 0.8),
                    0.0, LayerTable, "table-row"));
            }
        }

        // ================================================================ helpers

        /// <summary>按段落把地面线连续段拆分（高程为无效值处断开）。</summary>
        private static List<List<(double Station, double Elevation)>> SplitRuns(
            List<(double Station, double Elevation)> samples)
        {
            // A non-finite elevation closes the current run and is itself discarded. Consecutive
            // gaps create no empty runs, and the order of the sorted input is kept.
            var runs = new List<List<(double, double)>>();
            var current = new List<(double, double)>();
            foreach (var sample in samples)
            {
                if (!IsFinite(sample.Elevation))
                {
                    if (current.Count > 0)
                    {
                        runs.Add(current);
                        current = new List<(double, double)>();
                    }
                    continue;
                }
                current.Add(sample);
            }
            if (current.Count > 0) runs.Add(current);
            return runs;
        }

        /// <summary>[minimum, maximum] 区间内间隔的倍数。</summary>
        private static IEnumerable<double> Multiples(
            double minimum,
            double maximum,
            double spacing)
        {
            // A spacing that is not above 1e-9, including NaN, yields nothing. Index bounds are
            // rounded inward with a 1e-9 slack: 102.3 to 118.7 at 5 gives indices 21 to 23, that
            // is 105, 110 and 115. The indices are int, so each bound divided by spacing must fit
            // in int.
            if (!(spacing > 1e-9)) yield break;
            int first = (int)Math.Ceiling(minimum / spacing - 1e-9);
            int last = (int)Math.Floor(maximum / spacing + 1e-9);
            for (int index = first; index <= last; index++)
                yield return index * spacing;
        }

        /// <summary>桩号刻度（自起点等间隔，末尾补终点）。</summary>
        private static IEnumerable<double> Ticks(
            double start, double end, double step)
        {
            // A step that is not above 1e-6, or a range whose end lies before its start, yields
            // nothing.
            if (!(step > 1e-6) || end < start - 1e-12) yield break;
            int index = 0;
            while (true)
            {
                double station = start + index * step;
                if (station > end + 1e-9) break;
                yield return station;
                index++;
            }
            // last is the final regular tick, and the end is appended only if it lies more than
            // 1e-6 beyond it. So 0 to 45 at 20 gives 0, 20, 40, 45, while 0 to 40 gives 0, 20, 40.
            double last = start + (index - 1) * step;
            if (end - last > 1e-6) yield return end;
        }

        /// <summary>桩号是否需要标注（按距起点的 spacing 倍数判断）。</summary>
        private static bool IsLabelStation(
            double start, double station, double spacing)
        {
            if (!(spacing > 1e-6)) return false;
            // A tick is labelled when its distance from the start is within 1e-6 of a whole
            // multiple of spacing. With start 100 and spacing 50, station 150 gives 1.0 and is
            // labelled, while 120 gives 0.4 and is not. The end tick is labelled only if it falls
            // on such a multiple.
            double offset = (station - start) / spacing;
            return Math.Abs(offset - Math.Round(offset)) < 1e-6;
        }

        /// <summary>
        /// NaN and both infinities count as invalid; this is the one test for usable elevations
        /// throughout the drawing.
        /// </summary>
        private static bool IsFinite(double value) =>
            !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
