/*
 * Samples one road cross-section at a chainage. Pavement points compare the design elevation
 * (subgrade level minus the template's design drop) with ground from the groundAt callback. Each
 * side is then extended outward along the fill or cut slope until the design line crosses the
 * ground, or it is replaced by a short wall when one matches that side and station. Both sides
 * append to the shared result.Points list, and each side takes its own area from the points whose
 * offset lies on its side of zero. Fill and cut totals come from trapezoids between offset-sorted
 * points, clipped at zero crossings by TrapezoidArea. Ditch cut is kept separately and never
 * enters those totals.
 */
using System.Globalization;
using System.Text;

namespace CadQuantityTakeoffToolbox.Features.Linear;

/// <summary>
/// 道路中心桩路基断面生成器。
/// 路面内逐点采样，再由两侧路面边缘按填/挖边坡外延直到与地面相交，按梯形累积得"填方 / 挖方"面积。
/// 路面边缘按 <see cref="CrossSectionState"/> 计入局部加宽（<see cref="RoadSectionTemplate.EdgeOffsetOf"/>）；
/// 边坡区命中 <see cref="RetainingWallRecord"/> 时边坡替换为短墙；挖方侧且边沟启用时附加边沟面积。
/// </summary>
public static class RoadSectionSampler
{
    /// <summary>按默认"正常"断面形态采样断面。</summary>
    /// <param name="template">道路断面模板；null 返回空结果。</param>
    /// <param name="station">桩号（沿线路，仅记录到结果）。</param>
    /// <param name="centerElevation">该桩号设计中心线高程。</param>
    /// <param name="groundAt">offset（右正左负，m）→ 地面高程；NaN = 无地面数据。</param>
    public static RoadSectionResult Sample(RoadSectionTemplate template, double station,
        double centerElevation, Func<double, double> groundAt)
    {
        // A null template only supplies the fallback crown slope of 0.02 for the state; the full
        // overload then returns an empty result for it.
        return Sample(template, station, centerElevation, groundAt, CrossSectionState.Normal(template?.CrownSlope ?? 0.02));
    }

    /// <summary>按断面形态状态采样断面（左侧用 Left*/-1，右侧用 Right*/+1）。</summary>
    public static RoadSectionResult Sample(RoadSectionTemplate template, double station,
        double centerElevation, Func<double, double> groundAt, CrossSectionState state)
    {
        // With null extras, AppendDitch returns at once, so no ditch area is added, and the wall
        // lookup receives a null list.
        return Sample(template, station, centerElevation, groundAt, state, null);
    }

    /// <summary>
    /// 在 <see cref="Sample(RoadSectionTemplate,double,double,Func{double,double},CrossSectionState)"/>
    /// 的基本路基之上叠加 <paramref name="extras"/>（可为 null，行为等同调用上一重载）：
    /// A. 边坡区先判定是否命中 <paramref name="extras"/>.<see cref="RoadExtras.RetainingWalls"/>，
    ///    命中则边坡替换为短墙；
    /// B. 挖方侧且 extras 启用 <see cref="RoadDitch"/> 时，附加边沟面积（单独累计，不改主断面面积）。
    /// </summary>
    public static RoadSectionResult Sample(RoadSectionTemplate template, double station,
        double centerElevation, Func<double, double> groundAt, CrossSectionState state,
        RoadExtras? extras)
    {
        // Station, elevation and state are set before the null check, so even an empty result
        // records what was asked for.
        RoadSectionResult result = new RoadSectionResult
        {
            Station = station,
            CenterElevation = centerElevation,
            State = state,
        };
        // With no template or ground callback the result has no points and zero areas, and Left
        // and Right are never assigned.
        if (template == null || groundAt == null)
        {
            return result;
        }

        double pavementThickness = template.PavementThickness;
        result.PavementThickness = pavementThickness;
        // Both local widenings are added to the full template width, e.g. HalfWidth 3.75 with
        // WidenLeft 0.5 gives 8.0.
        result.PavementWidth = 2.0 * template.HalfWidth + state.WidenLeft + state.WidenRight;
        // Sampling works at subgrade level, one pavement thickness below the centre design
        // elevation; the helpers' centerElevation parameter receives this value, not the pavement
        // top.
        double pavementElevation = centerElevation - pavementThickness;

        // 两侧路面边缘各自按断面形态（含局部加宽）取偏距。
        double leftEdge = template.EdgeOffsetOf(state, -1);
        double rightEdge = template.EdgeOffsetOf(state, 1);
        // The step is the wider edge divided by 20, clamped to 0.25–0.5 m: edge 7 gives 0.35, edge
        // 3 gives 0.25, and edge 12 gives 0.5.
        double step = Math.Max(0.25, Math.Min(0.5, Math.Max(leftEdge, rightEdge) / 20.0));

        // 生成路面内采样点：含路中心 0 点。
        int leftSteps = Math.Max(1, (int)Math.Round(leftEdge / step));
        // Each side gets at least one interval, and rounding lets the real spacing differ from
        // step, e.g. edge 3.6 with step 0.25 gives 14 intervals of about 0.257.
        int rightSteps = Math.Max(1, (int)Math.Round(rightEdge / step));
        // The left loop starts on the edge and stops one interval short of zero, so the centre
        // point is added exactly once.
        for (int i = 0; i < leftSteps; i++)
        {
            double offset = -leftEdge + i * (leftEdge / leftSteps);
            AddPoint(result, template, groundAt, offset, pavementElevation, onSlope: false, state);
        }
        AddPoint(result, template, groundAt, 0.0, pavementElevation, onSlope: false, state);
        // Starting at j = 1 avoids a second centre point, and the last iteration lands exactly on
        // the right edge.
        for (int j = 1; j <= rightSteps; j++)
        {
            double offset = j * (rightEdge / rightSteps);
            AddPoint(result, template, groundAt, offset, pavementElevation, onSlope: false, state);
        }

        // Both sides append slope or wall points to the shared result.Points; each later filters
        // by the sign of Offset, so the centre point counts in both side areas.
        result.Left = BuildSide(template, station, pavementElevation, groundAt, result, -1, state, extras);
        result.Right = BuildSide(template, station, pavementElevation, groundAt, result, 1, state, extras);

        // 面积：全部点按 Offset 排序后逐段累积梯形。
        List<RoadSectionPoint> sorted = new List<RoadSectionPoint>(result.Points);
        // Sorting merges pavement and side points into one left-to-right profile; order among
        // equal offsets does not matter because those segments are skipped below.
        sorted.Sort(delegate (RoadSectionPoint a, RoadSectionPoint b) { return a.Offset.CompareTo(b.Offset); });
        double fill = 0, cut = 0;
        for (int i = 1; i < sorted.Count; i++)
        {
            RoadSectionPoint prev = sorted[i - 1];
            RoadSectionPoint curr = sorted[i];
            double dx = Math.Abs(curr.Offset - prev.Offset);
            // Coincident offsets add no width and are skipped, e.g. a wall point when WallWidth is
            // zero.
            if (dx < 1e-9)
            {
                continue;
            }
            // Fill and cut are accumulated independently, so a segment crossing the ground splits
            // into a fill triangle and a cut triangle.
            fill += TrapezoidArea(prev.Difference, curr.Difference, dx, true);
            cut += TrapezoidArea(prev.Difference, curr.Difference, dx, false);
        }
        result.FillArea = fill;
        result.CutArea = cut;
        return result;
    }

    /// <summary>在路面内附加一个采样点（无地面数据时按贴设计处理，差值 0）。</summary>
    private static void AddPoint(RoadSectionResult result, RoadSectionTemplate template,
        Func<double, double> groundAt, double offset, double centerElevation, bool onSlope,
        CrossSectionState state)
    {
        double design = centerElevation - template.DesignDrop(offset, state);
        double ground = groundAt(offset);
        // Missing ground flags the point as outside instead of dropping it, so pavement sampling
        // always yields the same point count.
        bool outside = double.IsNaN(ground);
        if (outside)
        {
            ground = design; // 无数据视为贴设计，差值 0 ≈ 无面积
        }
        result.Points.Add(new RoadSectionPoint(offset, design, ground, onSlope, outside));
    }

    /// <summary>
    /// 单侧断面构造：路面边缘起按填/挖边坡每 <see cref="RoadSectionTemplate.SlopeStep"/> 外延一点，
    /// 与地面交汇处停止（最多 <see cref="RoadSectionTemplate.MaxSlopeRun"/>）；边坡区按
    /// <see cref="RetainingWalls.Find"/> 命中短墙则改走 <see cref="BuildWallSide"/>；
    /// 挖方侧 + extras 启用时附加边沟面积，再按本侧点累积面积与最大高度。
    /// </summary>
    private static RoadSectionSide BuildSide(RoadSectionTemplate template, double station,
        double centerElevation, Func<double, double> groundAt, RoadSectionResult result, int sign,
        CrossSectionState state, RoadExtras? extras)
    {
        // The edge offset is positive; multiplying by sign turns it into a left or right model
        // offset for the design and ground lookups.
        double edge = template.EdgeOffsetOf(state, sign);
        double edgeDesign = centerElevation - template.DesignDrop(sign * edge, state);
        double edgeGround = groundAt(sign * edge);
        if (double.IsNaN(edgeGround))
        {
            // With no ground at the edge, the difference is zero and the side is classed as fill,
            // because the >= test below holds with equality.
            edgeGround = edgeDesign;
        }
        // A wall match for this station and side replaces the slope and takes over the whole side
        // calculation.
        RetainingWallRecord? wall = RetainingWalls.Find(extras?.RetainingWalls, station, sign);
        if (wall != null)
        {
            return BuildWallSide(template, result, groundAt, sign, edge, edgeDesign, edgeGround, wall, extras);
        }

        var side = new RoadSectionSide { Sign = sign };
        // Fill or cut is decided once at the pavement edge and fixed for the whole slope; equality
        // counts as fill.
        side.IsFill = edgeDesign >= edgeGround;
        double slope = side.IsFill ? template.FillSlope : template.CutSlope;
        double run = 0, lastDifference = edgeDesign - edgeGround;
        bool foundGround = false;
        // The check comes before the increment, so the final run can pass MaxSlopeRun by up to one
        // SlopeStep.
        while (run < template.MaxSlopeRun)
        {
            run += template.SlopeStep;
            double offset = sign * (edge + run);
            // Slope is horizontal run per unit of rise, e.g. FillSlope 1.5 and run 3 drops the
            // design by 2 m; the 1e-6 floor avoids division by zero.
            double design = side.IsFill
                ? edgeDesign - run / Math.Max(slope, 1e-6)            // 填方：向外下斜
                : edgeDesign + run / Math.Max(slope, 1e-6);           // 挖方：向外上斜
            double ground = groundAt(offset);
            // Run already includes this step, so a stop for missing ground still counts it in
            // Width.
            if (double.IsNaN(ground))
            {
                break; // 无地面数据 → 停止
            }
            double difference = design - ground;
            // This reads as (fill and design at or below ground) or (cut and design at or above
            // ground); the toe is then put where the slope crosses the ground, interpolated within
            // this step, with design = ground there.
            if (side.IsFill && difference <= 0 || !side.IsFill && difference >= 0)
            {
                if (difference != 0) run -= template.SlopeStep * difference / (difference - lastDifference);
                offset = sign * (edge + run);
                design = side.IsFill ? edgeDesign - run / Math.Max(slope, 1e-6) : edgeDesign + run / Math.Max(slope, 1e-6);
                result.Points.Add(new RoadSectionPoint(offset, design, design, onSlope: true, outside: false));
                foundGround = true;
                break;
            }
            result.Points.Add(new RoadSectionPoint(offset, design, ground, onSlope: true, outside: false));
            lastDifference = difference;
        }
        // Truncated is set both when MaxSlopeRun is reached and when ground data runs out.
        side.Truncated = !foundGround;
        side.Width = edge + run;
        // Ditch points go to result.DitchPoints, not result.Points, so they do not change the side
        // area computed next; only Width may grow.
        AppendDitch(extras, result, side, sign, edge, edgeDesign);

        // 侧面积按本侧点（含路中心点）累积
        var slopeSort = new List<RoadSectionPoint>();
        foreach (var p in result.Points)
        {
            // Zero-offset points pass both filters, so the centre point appears in each side's
            // list, while the other side's slope points are excluded.
            if (sign < 0 && p.Offset <= 1e-9)
            {
                slopeSort.Add(p);
            }
            if (sign > 0 && p.Offset >= -1e-9)
            {
                slopeSort.Add(p);
            }
        }
        slopeSort.Sort(delegate (RoadSectionPoint a, RoadSectionPoint b) { return a.Offset.CompareTo(b.Offset); });
        double acc = 0, max = 0;
        for (int i = 1; i < slopeSort.Count; i++)
        {
            RoadSectionPoint prev = slopeSort[i - 1];
            RoadSectionPoint curr = slopeSort[i];
            double dx = Math.Abs(curr.Offset - prev.Offset);
            if (dx < 1e-9)
            {
                continue;
            }
            // Only this side's fill or cut sense is counted, so a cut pocket on a fill side adds
            // nothing here though it still counts in the main cut total.
            acc += TrapezoidArea(prev.Difference, curr.Difference, dx, side.IsFill);
            // MaxHeight is the largest absolute difference on the side, fill or cut, including the
            // pavement points.
            max = Math.Max(max, Math.Max(Math.Abs(prev.Difference), Math.Abs(curr.Difference)));
        }
        side.Area = acc;
        side.MaxHeight = max;
        return side;
    }

    /// <summary>短墙侧：在墙外缘加一个设计高程不变的点代替边坡，按本侧点累积面积；
    /// 最大高度取墙高（墙高为 0 时取本侧最大差值，至少为路面边缘设计与地面之差）。</summary>
    private static RoadSectionSide BuildWallSide(RoadSectionTemplate template, RoadSectionResult result,
        Func<double, double> groundAt, int sign, double edge, double edgeDesign, double edgeGround,
        RetainingWallRecord wall, RoadExtras? extras)
    {
        var side = new RoadSectionSide { Sign = sign };
        side.IsFill = edgeDesign >= edgeGround;
        side.HasWall = true;
        side.WallWidth = wall.WallWidth;
        // WallHeight comes from the record for the edge design-minus-ground difference, whereas
        // MaxHeight below uses wall.Height.
        side.WallHeight = wall.HeightAt(edgeDesign - edgeGround);
        double offset = sign * (edge + wall.WallWidth);
        double ground = groundAt(offset);
        if (double.IsNaN(ground))
        {
            // Missing ground at the wall face makes this point's difference zero.
            ground = edgeDesign;
        }
        // The wall point keeps the edge design elevation, so the design line runs flat to the wall
        // face instead of sloping.
        result.Points.Add(new RoadSectionPoint(offset, edgeDesign, ground, onSlope: false, outside: false));
        side.Width = edge + wall.WallWidth;

        // 短墙侧面积：按本侧点（含墙外缘点）累积梯形。
        var list = new List<RoadSectionPoint>();
        foreach (var p in result.Points)
        {
            if (sign < 0 && p.Offset <= 1e-9)
            {
                list.Add(p);
            }
            if (sign > 0 && p.Offset >= -1e-9)
            {
                list.Add(p);
            }
        }
        list.Sort(delegate (RoadSectionPoint a, RoadSectionPoint b) { return a.Offset.CompareTo(b.Offset); });
        // max starts from the edge difference, so the fallback height is never below it.
        double acc = 0, max = System.Math.Abs(edgeDesign - edgeGround);
        for (int i = 1; i < list.Count; i++)
        {
            RoadSectionPoint prev = list[i - 1];
            RoadSectionPoint curr = list[i];
            double dx = System.Math.Abs(curr.Offset - prev.Offset);
            if (dx < 1e-9)
            {
                continue;
            }
            acc += TrapezoidArea(prev.Difference, curr.Difference, dx, side.IsFill);
            max = System.Math.Max(max, System.Math.Max(System.Math.Abs(prev.Difference), System.Math.Abs(curr.Difference)));
        }
        side.Area = acc;
        // A positive wall Height overrides the measured maximum, e.g. Height 2.5 is reported even
        // where the ground differs by 3 m.
        side.MaxHeight = wall.Height > 1e-9 ? wall.Height : max;

        // 边沟附加：短墙侧也参与，自墙外缘起算。
        AppendDitch(extras, result, side, sign, edge + wall.WallWidth, edgeDesign);
        return side;
    }

    /// <summary>边沟：仅挖方侧 + extras.Ditch 启用时把边沟断面面积/点/沟口宽度合并入本侧与断面结果。</summary>
    private static void AppendDitch(RoadExtras? extras, RoadSectionResult result, RoadSectionSide side,
        int sign, double edge, double edgeDesign)
    {
        RoadDitch? ditch = extras?.Ditch;
        if (ditch == null || !ditch.Enabled)
        {
            return;
        }
        // On a fill side only a note is added; no ditch area or points are recorded.
        if (side.IsFill)
        {
            result.Notes.Add((sign < 0 ? "左" : "右") + "侧为填方，不设边沟（填方侧排水沟不产生挖方）");
            return;
        }
        // The ditch area is the ditch's own section area, not integrated from the sampled ground.
        double a = ditch.SectionArea;
        side.DitchCutArea = a;
        result.DitchCutArea += a;
        foreach (DitchPoint dp in ditch.BuildPoints(sign, edge, edgeDesign))
        {
            result.DitchPoints.Add(dp);
        }
        // Width only grows, e.g. edge 5 with extent 1.2 gives a mouth at 6.2, which leaves a width
        // of 8 unchanged.
        double mouth = edge + ditch.HorizontalExtent;
        if (mouth > side.Width)
        {
            side.Width = mouth;
        }
    }

    /// <summary>相邻两点差值（同向同号）梯形面积；异号 → 只取零交点之前同向的三角形部分。</summary>
    private static double TrapezoidArea(double differenceStart, double differenceEnd, double width, bool isFill)
    {
        // Negating for cut lets one formula serve both senses: a positive value means the wanted
        // side of the ground.
        double a = isFill ? differenceStart : -differenceStart;
        double b = isFill ? differenceEnd : -differenceEnd;
        if (a >= 0 && b >= 0)
        {
            return (a + b) / 2.0 * width;
        }
        if (a <= 0 && b <= 0)
        {
            // Values that are both zero or both on the other side give no area.
            return 0;
        }
        // 异号 → 按零交点取同向一侧的三角形面积
        if (a > 0)
        {
            // t is the share of the width before the zero crossing, e.g. a = 2, b = -1, width 3
            // gives t = 2/3 and area 1 × 3 × 2/3 = 2.
            double t = a / (a - b);
            return a / 2.0 * width * t;
        }
        else
        {
            // Mirrored case: the wanted part lies after the crossing, and t is the share from the
            // crossing to the segment end.
            double t = b / (b - a);
            return b / 2.0 * width * t;
        }
    }

    /// <summary>
    /// Points come in insertion order, not offset order: pavement left to right, then left-side
    /// points, then right-side points, with differences shown with an explicit sign.
    /// </summary>
    public static string DescribePoints(RoadSectionResult? section, int maxPoints = 8)
    {
        if (section == null)
        {
            return "";
        }
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < section.Points.Count && i < maxPoints; i++)
        {
            RoadSectionPoint p = section.Points[i];
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                "  偏距 {0,7:0.###}　设计 {1,9:0.###}　地面 {2,9:0.###}　差 {3,8:+0.###;-0.###;0}",
                p.Offset, p.Design, p.Ground, p.Difference));
        }
        if (section.Points.Count > maxPoints)
        {
            // The total line appears only when some points were left out.
            sb.AppendLine($"  …（共 {section.Points.Count} 点）");
        }
        return sb.ToString();
    }
}
