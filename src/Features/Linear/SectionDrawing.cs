/*
 * Turns road cross-section results into framed drawing primitives on a DrawingSheet. Build places
 * one section on a sheet the size of one frame, and BuildSheet tiles many sections in rows from
 * the top of the sheet; both hand each frame to AppendFrame. AppendFrame measures an
 * offset/elevation window from the section points and builds a DrawingTransform anchored at the
 * frame's inner margin. It then appends primitives in a fixed order: border, grid, ground and
 * design lines, optional fill/cut triangles, dashed centre line and notes. Each DrawingFrame
 * records the start index and count of its primitives, so frames must be appended to a sheet one
 * after another. Content larger than its frame is flagged with a warning and never clipped.
 */
namespace CadQuantityTakeoffToolbox.Features.Linear;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// 断面图：把成批断面排成整张图，在每个图框内绘制网格、地面线、设计线、填挖区、中线与标注。
/// </summary>
public static class SectionDrawing
{
    /// <summary>
    /// Every primitive is tagged with one of these layer names, so the border, grid, lines, fill
    /// and cut hatching, centre line and notes each land on their own layer.
    /// </summary>
    private const string LayerFrame = "断面-图框";
    private const string LayerGrid = "断面-网格";
    private const string LayerGround = "断面-地面线";
    private const string LayerDesign = "断面-设计线";
    private const string LayerFill = "断面-填方";
    private const string LayerCut = "断面-挖方";
    private const string LayerCenter = "断面-中线";
    private const string LayerNote = "断面-标注";

    /// <summary>
    /// 生成单个断面的图。
    /// </summary>
    public static DrawingSheet Build(
        RoadSectionResult section,
        SectionDrawingOptions options,
        double frameLeft = 0,
        double frameBottom = 0,
        string? frameName = null,
        Func<double, string>? stationText = null)
    {
        // A null options object falls back to defaults; Validate then runs on whichever options
        // are used, before any value is read from them.
        if (options is null)
        {
            options = new SectionDrawingOptions();
        }

        options.Validate();
        // A caller-supplied formatter replaces AlignmentMath.FormatStation for both the sheet name
        // and the frame header.
        Func<double, string> formatStation = stationText ?? (station => AlignmentMath.FormatStation(station));
        DrawingSheet sheet = new()
        {
            Name = frameName ?? (section is null ? string.Empty : formatStation(section.Station)),
            Width = options.FrameWidth,
            Height = options.FrameHeight
        };
        AppendFrame(sheet, section, options, frameLeft, frameBottom, 0, 0, sheet.Name, formatStation);
        return sheet;
    }

    /// <summary>
    /// 按行依次把成批断面排成整张图。
    /// </summary>
    public static DrawingSheet BuildSheet(
        IReadOnlyList<RoadSectionResult> sections,
        SectionDrawingOptions options,
        string? name = null,
        Func<double, string>? stationText = null)
    {
        if (options is null)
        {
            options = new SectionDrawingOptions();
        }

        options.Validate();
        Func<double, string> formatStation = stationText ?? (station => AlignmentMath.FormatStation(station));
        DrawingSheet sheet = new() { Name = name ?? "断面图" };
        int count = sections is null ? 0 : sections.Count;
        // Columns below 1 are treated as 1, so the divisions below never divide by zero.
        int columns = Math.Max(1, options.Columns);
        // Rows are the ceiling of count over columns: 7 sections in 3 columns give 3 rows, and the
        // last row holds a single frame.
        int rows = count == 0 ? 0 : (count + columns - 1) / columns;
        // Width always covers every column plus the gaps between them, even when there are fewer
        // sections than columns; 3 frames 400 wide with a gap of 10 give 1220.
        sheet.Width = columns * options.FrameWidth + Math.Max(0, columns - 1) * options.ColumnGap;
        // With no sections the sheet keeps one frame's height, so it is never zero-sized.
        sheet.Height = rows == 0
            ? options.FrameHeight
            : rows * options.FrameHeight + (rows - 1) * options.RowGap;
        for (int index = 0; index < count; index += 1)
        {
            int row = index / columns;
            int column = index % columns;
            // The sheet's y axis grows upward, so row 0 sits at the top: with 3 rows, FrameHeight
            // 280 and RowGap 20, the height is 880 and the row bottoms are 600, 300 and 0.
            double frameBottom = sheet.Height - (row + 1) * options.FrameHeight - row * options.RowGap;
            double frameLeft = column * (options.FrameWidth + options.ColumnGap);
            // A null entry still takes its grid slot; AppendFrame records it as an empty frame
            // named by its 1-based position.
            RoadSectionResult? section = sections![index];
            string frameName = section is null ? "（空断面 " + (index + 1) + "）" : formatStation(section.Station);
            AppendFrame(sheet, section, options, frameLeft, frameBottom, row, column, frameName, formatStation);
        }

        return sheet;
    }

    /// <summary>
    /// 构造断面图框中使用的变换。
    /// </summary>
    public static DrawingTransform CreateTransform(RoadSectionResult section, SectionDrawingOptions options,
        double frameLeft = 0, double frameBottom = 0)
    {
        if (options is null)
        {
            options = new SectionDrawingOptions();
        }

        options.Validate();
        (double minimumOffset, _, double minimumVertical, _) = MeasureWindow(section);
        return new DrawingTransform(
            options.HorizontalScale,
            options.VerticalScale,
            minimumOffset,
            minimumVertical,
            frameLeft + options.Margin,
            frameBottom + options.Margin);
    }

    /// <summary>
    /// Appends one frame's primitives and its DrawingFrame record; the frame's primitive range
    /// starts at the current end of sheet.Primitives, so calls must not interleave.
    /// </summary>
    private static void AppendFrame(
        DrawingSheet sheet,
        RoadSectionResult? section,
        SectionDrawingOptions options,
        double frameLeft,
        double frameBottom,
        int row,
        int column,
        string frameName,
        Func<double, string> formatStation)
    {
        // This is the index of the first primitive this frame adds; PrimitiveCount is later
        // measured from it.
        int start = sheet.Primitives.Count;
        // An empty section still gets a frame record, so row and column positions stay in order,
        // but it has zero primitives (not even a border) and adds a warning.
        if (section is null || section.Points is null || section.Points.Count == 0)
        {
            sheet.Frames.Add(new DrawingFrame
            {
                Name = frameName,
                Row = row,
                Column = column,
                Left = frameLeft,
                Bottom = frameBottom,
                Width = options.FrameWidth,
                Height = options.FrameHeight,
                PrimitiveStart = start,
                PrimitiveCount = 0
            });
            sheet.Warnings.Add(frameName + "：断面没有取样点，已跳过（不出空图框）");
            return;
        }

        (double minimumOffset, double maximumOffset, double minimumVertical, double maximumVertical) = MeasureWindow(section);
        // A band of text height plus 2 is kept free at the top of the content area for the header
        // line.
        double textReserve = options.TextHeight + 2.0;
        double contentLeft = frameLeft + options.Margin;
        double contentBottom = frameBottom + options.Margin;
        double contentRight = frameLeft + options.FrameWidth - options.Margin;
        double contentTop = frameBottom + options.FrameHeight - options.Margin - textReserve;
        // The transform maps (minimumOffset, minimumVertical) to (contentLeft, contentBottom) and
        // scales by the option ratios; everything below is placed through it.
        DrawingTransform transform = new(
            options.HorizontalScale,
            options.VerticalScale,
            minimumOffset,
            minimumVertical,
            contentLeft,
            contentBottom);

        // 1. 图框。
        sheet.Primitives.Add(DrawPrimitive.MakePolyline(new[]
        {
            new Pt2(frameLeft, frameBottom),
            new Pt2(frameLeft + options.FrameWidth, frameBottom),
            new Pt2(frameLeft + options.FrameWidth, frameBottom + options.FrameHeight),
            new Pt2(frameLeft, frameBottom + options.FrameHeight)
        }, true, LayerFrame, "frame"));

        // 2. 网格（按网格间距的整数倍取线）。
        foreach (double offset in GridValues(minimumOffset, maximumOffset, options.GridSpacing))
        {
            // Only the X of a vertical grid line matters, so any elevation can be passed; grid
            // lines span the whole content area, not just the data extent.
            double x = transform.ToScreen(offset, minimumVertical).X;
            sheet.Primitives.Add(DrawPrimitive.MakeLine(new Pt2(x, contentBottom), new Pt2(x, contentTop), LayerGrid, "grid-v"));
        }

        foreach (double vertical in GridValues(minimumVertical, maximumVertical, options.GridSpacing))
        {
            double y = transform.ToScreen(minimumOffset, vertical).Y;
            sheet.Primitives.Add(DrawPrimitive.MakeLine(new Pt2(contentLeft, y), new Pt2(contentRight, y), LayerGrid, "grid-h"));
        }

        // Points are copied and sorted by offset, so lines and hatching run left to right without
        // reordering section.Points.
        List<RoadSectionPoint> ordered = new(section.Points);
        ordered.Sort((first, second) => first.Offset.CompareTo(second.Offset));

        // 3. 地面线、设计线。
        List<Pt2> groundLine = new(ordered.Count);
        foreach (RoadSectionPoint point in ordered)
        {
            groundLine.Add(transform.ToScreen(point.Offset, point.Ground));
        }

        // A single point cannot form a polyline, so a one-point section gets no ground or design
        // line.
        if (groundLine.Count >= 2)
        {
            sheet.Primitives.Add(DrawPrimitive.MakePolyline(groundLine, false, LayerGround, "ground-line"));
        }

        List<Pt2> designLine = new(ordered.Count);
        foreach (RoadSectionPoint point in ordered)
        {
            designLine.Add(transform.ToScreen(point.Offset, point.Design));
        }

        if (designLine.Count >= 2)
        {
            sheet.Primitives.Add(DrawPrimitive.MakePolyline(designLine, false, LayerDesign, "design-line"));
        }

        // 4. 填挖区（独立层）。
        if (options.DrawHatch)
        {
            // Hatching reads the same sorted list, so its strips match the drawn lines segment for
            // segment.
            AppendHatch(sheet, ordered, transform);
        }

        // 5. 中线、桩号与面积标注。
        AppendCenterLine(sheet, transform, contentBottom, contentTop, options);
        // Invariant culture keeps the decimal point independent of the machine's locale.
        string header = string.Format(CultureInfo.InvariantCulture, "{0}  填 {1:0.00} 挖 {2:0.00}",
            formatStation(section.Station), section.FillArea, section.CutArea);
        // The header sits 1.2 above contentTop, inside the reserved text band.
        sheet.Primitives.Add(DrawPrimitive.MakeText(new Pt2(contentLeft, contentTop + 1.2),
            header, options.TextHeight, 0, LayerNote, "header"));
        // The left toe is noted at a negative offset and the right toe at a positive one.
        AppendToeNote(sheet, transform, section.Left, -1, options, "toe-left");
        AppendToeNote(sheet, transform, section.Right, +1, options, "toe-right");
        // The scale note is anchored 22 units in from the right content edge, with a text height
        // of at least 1.4.
        sheet.Primitives.Add(DrawPrimitive.MakeText(new Pt2(contentRight - 22, contentBottom + 1.0),
            string.Format(CultureInfo.InvariantCulture, "横 1:{0:0.##}  竖 1:{1:0.##}",
                options.HorizontalScale, options.VerticalScale),
            Math.Max(1.4, options.TextHeight * 0.8), 0, LayerNote, "scale-note"));

        // 6. 内容超出图框时不裁剪，标记图框并汇总为提醒。
        double requiredWidth = (maximumOffset - minimumOffset) * transform.MillimetresPerHorizontalMetre;
        double requiredHeight = (maximumVertical - minimumVertical) * transform.MillimetresPerVerticalMetre;
        double availableWidth = contentRight - contentLeft;
        double availableHeight = contentTop - contentBottom;
        bool overflow = requiredWidth > availableWidth + 1e-6 || requiredHeight > availableHeight + 1e-6;
        DrawingFrame frame = new()
        {
            Name = frameName,
            Row = row,
            Column = column,
            Left = frameLeft,
            Bottom = frameBottom,
            Width = options.FrameWidth,
            Height = options.FrameHeight,
            PrimitiveStart = start,
            PrimitiveCount = sheet.Primitives.Count - start,
            Overflow = overflow
        };
        if (overflow)
        {
            frame.OverflowNote = string.Format(CultureInfo.InvariantCulture,
                "{0} 内容超出图框：需要 {1:0.#}×{2:0.#} mm，可用 {3:0.#}×{4:0.#} mm（偏距 {5:0.##}~{6:0.##} m，高程 {7:0.###}~{8:0.###} m）",
                frameName, requiredWidth, requiredHeight, availableWidth, availableHeight,
                minimumOffset, maximumOffset, minimumVertical, maximumVertical);
            // The sheet-level flag stays set once any frame overflows, and each overflowing frame
            // also adds its note to the warnings.
            sheet.Overflow = true;
            sheet.Warnings.Add(frame.OverflowNote);
        }

        // Frames are added in call order, so Frames follows the order of the input sections.
        sheet.Frames.Add(frame);
    }

    /// <summary>
    /// 按相邻取样点的填挖差生成填方/挖方填充，差值变号处线性求交；两端差值都为零的区段不画。
    /// </summary>
    private static void AppendHatch(DrawingSheet sheet, List<RoadSectionPoint> ordered, DrawingTransform transform)
    {
        // Each pair of neighbouring sorted points forms one strip between the design and ground
        // lines; a positive Difference is drawn on the fill layer and a negative one on the cut
        // layer.
        for (int index = 1; index < ordered.Count; index++)
        {
            RoadSectionPoint start = ordered[index - 1];
            RoadSectionPoint end = ordered[index];
            double width = end.Offset - start.Offset;
            // Points at the same offset give a strip with no width, and it is skipped.
            if (Math.Abs(width) < 1e-9)
            {
                continue;
            }

            double startDifference = start.Difference;
            double endDifference = end.Difference;
            // When both ends are within 1e-9 of zero, the strip is skipped.
            if (Math.Abs(startDifference) < 1e-9 && Math.Abs(endDifference) < 1e-9)
            {
                continue;
            }

            // When the signs are opposite, the strip is split where Difference crosses zero by
            // linear interpolation. With Differences 2 and -1 over offsets 0 to 3, the fraction is
            // 2/3 and the split falls at offset 2. The split point uses the design elevation there
            // as both top and bottom, so each part tapers to a point.
            if (startDifference * endDifference < 0)
            {
                double fraction = startDifference / (startDifference - endDifference);
                double crossOffset = start.Offset + width * fraction;
                double crossElevation = start.Design + (end.Design - start.Design) * fraction;
                AppendHatchQuad(
                    sheet,
                    transform,
                    start.Offset,
                    start.Design,
                    start.Ground,
                    crossOffset,
                    crossElevation,
                    crossElevation,
                    startDifference > 0);
                AppendHatchQuad(
                    sheet,
                    transform,
                    crossOffset,
                    crossElevation,
                    crossElevation,
                    end.Offset,
                    end.Design,
                    end.Ground,
                    endDifference > 0);
            }
            else
            {
                // When both ends share a sign, or one end is zero, the sign of the sum picks the
                // layer, so 0 and -0.5 give cut.
                AppendHatchQuad(sheet, transform, start.Offset, start.Design, start.Ground, end.Offset, end.Design, end.Ground,
                    startDifference + endDifference > 0);
            }
        }
    }

    /// <summary>
    /// Splits the quadrilateral between design and ground into two triangles along the
    /// startTop–endBottom diagonal; triangles with an Area of 1e-6 or less, such as the pointed end
    /// at a crossing, are dropped.
    /// </summary>
    private static void AppendHatchQuad(DrawingSheet sheet, DrawingTransform transform,
        double startOffset, double startDesign, double startGround,
        double endOffset, double endDesign, double endGround, bool isFill)
    {
        Pt2 startTop = transform.ToScreen(startOffset, startDesign);
        Pt2 endTop = transform.ToScreen(endOffset, endDesign);
        Pt2 startBottom = transform.ToScreen(startOffset, startGround);
        Pt2 endBottom = transform.ToScreen(endOffset, endGround);
        string layer = isFill ? LayerFill : LayerCut;
        string note = isFill ? "fill-hatch" : "cut-hatch";
        DrawPrimitive first = DrawPrimitive.MakeTriangle(startTop, endTop, endBottom, layer, note);
        if (first.Area > 1e-6)
        {
            sheet.Primitives.Add(first);
        }

        DrawPrimitive second = DrawPrimitive.MakeTriangle(startTop, endBottom, startBottom, layer, note);
        if (second.Area > 1e-6)
        {
            sheet.Primitives.Add(second);
        }
    }

    private static void AppendCenterLine(DrawingSheet sheet, DrawingTransform transform, double bottom, double top, SectionDrawingOptions options)
    {
        // Offset 0 is always inside the window because MeasureWindow starts its offset range at 0,
        // so the centre line falls within the measured extent.
        double x = transform.ToScreen(0, transform.MinVertical).X;
        // Dash and gap are floored at 0.5, so the loop always advances and ends; the last dash is
        // cut off at top.
        double dashLength = Math.Max(0.5, options.CenterDashLength);
        double dashGap = Math.Max(0.5, options.CenterDashGap);
        double y = bottom;
        while (y < top - 1e-9)
        {
            double dashEnd = Math.Min(y + dashLength, top);
            sheet.Primitives.Add(DrawPrimitive.MakeLine(new Pt2(x, y), new Pt2(x, dashEnd), LayerCenter, "center-line"));
            y = dashEnd + dashGap;
        }
    }

    /// <summary>
    /// 坡脚位置注记：偏距与最大高度。
    /// </summary>
    private static void AppendToeNote(DrawingSheet sheet, DrawingTransform transform,
        RoadSectionSide? side, int sign, SectionDrawingOptions options, string note)
    {
        // Nothing is drawn for a missing side or for a side with no width.
        if (side is null || side.Width <= 1e-9)
        {
            return;
        }

        double offset = sign * side.Width;
        double height = side.MaxHeight;
        Pt2 anchor = transform.ToScreen(offset, transform.MinVertical);
        string text = string.Format(CultureInfo.InvariantCulture, "偏距 {0:0.00}  高 {1:0.00}", offset, height);
        double textHeight = Math.Max(1.4, options.TextHeight * 0.85);
        // Left notes start 0.5 right of the toe and right notes start 20 left of it, so both run
        // toward the centre; the text stays at least 2 above the transform's OriginY.
        double textLeft = sign < 0 ? anchor.X + 0.5 : anchor.X - 20;
        double textBottom = Math.Max(anchor.Y, transform.OriginY + 2);
        sheet.Primitives.Add(DrawPrimitive.MakeText(new Pt2(textLeft, textBottom), text, textHeight, 0, LayerNote, note));
    }

    /// <summary>
    /// 计算单个断面图框的测量窗口。
    /// </summary>
    private static (double MinimumOffset, double MaximumOffset, double MinimumVertical, double MaximumVertical) MeasureWindow(RoadSectionResult? section)
    {
        // The offset range starts at 0, so the window always includes the centre line. The
        // vertical range starts inverted, so the first finite point sets it. Points with NaN or
        // infinite values are ignored.
        double minimumOffset = 0;
        double maximumOffset = 0;
        double minimumVertical = double.MaxValue;
        double maximumVertical = double.MinValue;
        if (section?.Points is not null)
        {
            foreach (RoadSectionPoint point in section.Points)
            {
                if (!IsFinite(point.Offset) || !IsFinite(point.Design) || !IsFinite(point.Ground))
                {
                    continue;
                }

                minimumOffset = Math.Min(minimumOffset, point.Offset);
                maximumOffset = Math.Max(maximumOffset, point.Offset);
                minimumVertical = Math.Min(minimumVertical, Math.Min(point.Design, point.Ground));
                maximumVertical = Math.Max(maximumVertical, Math.Max(point.Design, point.Ground));
            }
        }

        // With no finite point, the window becomes a 1 m band around CenterElevation.
        if (minimumVertical > maximumVertical)
        {
            double center = section is null ? 0 : section.CenterElevation;
            minimumVertical = center - 0.5;
            maximumVertical = center + 0.5;
        }

        // Offsets collapse to zero width only when every finite point is at offset 0 or there are
        // none; the window is then widened to −1…1.
        if (maximumOffset - minimumOffset < 1e-6)
        {
            minimumOffset -= 1;
            maximumOffset += 1;
        }

        // A flat profile gets a 1 m vertical band, so the scale and grid have a non-empty range.
        if (maximumVertical - minimumVertical < 1e-6)
        {
            minimumVertical -= 0.5;
            maximumVertical += 0.5;
        }

        return (minimumOffset, maximumOffset, minimumVertical, maximumVertical);
    }

    /// <summary>
    /// 区间内网格间距整数倍的取值。
    /// </summary>
    private static IEnumerable<double> GridValues(double minimum, double maximum, double spacing)
    {
        // Zero, negative or NaN spacing and non-finite bounds yield no values; the negated
        // comparison also catches a NaN spacing.
        if (!(spacing > 1e-9) || !IsFinite(minimum) || !IsFinite(maximum))
        {
            yield break;
        }

        if (maximum < minimum - 1e-12)
        {
            yield break;
        }

        // Indices are rounded inward with a 1e-9 allowance: minimum −7.3, maximum 12 and spacing 5
        // give indices −1 to 2, so lines fall at −5, 0, 5 and 10.
        int firstIndex = (int)Math.Ceiling(minimum / spacing - 1e-9);
        int lastIndex = (int)Math.Floor(maximum / spacing + 1e-9);
        for (int index = firstIndex; index <= lastIndex; index++)
        {
            yield return index * spacing;
        }
    }

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
