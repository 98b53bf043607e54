/*
 * Derives the bars of a modelled member from the reinforcement rule it carries (柱/梁/板/墙 per
 * 22G101-1, as set by the TJ_G_* commands or the modelling panels). Each physical bar becomes one
 * CivilRebarBar in millimetres, placed in the member's own coordinates: column and wall bars run
 * vertically, beam bars along the axis, slab bars both ways across the outline at the given
 * spacing; stirrups carry a closed centre line inset by the cover, so their cut length is
 * 2(a+b) − 8c plus two 135° hooks. Lengths are takeoff lengths: anchorage and lap are not added.
 */
namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>按构件上的配筋规则生成钢筋（几何布置，不做配筋设计）。</summary>
public static class CivilRebarDeriver
{
    /// <summary>构件 → 钢筋（每根一条）；没有规则、规则不全或构件不配筋时为空表。</summary>
    public static List<CivilRebarBar> Derive(CivilComponent component)
    {
        var bars = new List<CivilRebarBar>();
        var rule = component?.RebarRule;
        if (component == null || rule == null || rule.IsEmpty) return bars;
        // A non-null result from Validate means the member cannot be reinforced, so the empty list
        // is returned; the same call supplies the kind used by the switch, and kinds not named in
        // it also give an empty list.
        if (CivilComponentMath.Validate(component, out var kind) != null) return bars;
        // k turns member units into millimetres: Scale 1 gives k = 1000, so a width of 0.4 becomes
        // 400 mm.
        var k = component.Scale * 1000.0; // 构件单位 → mm
        var code = string.IsNullOrWhiteSpace(component.Code) ? "构件" : component.Code;
        switch (kind)
        {
            case CivilKind.Column:
            case CivilKind.TieColumn:
            case CivilKind.KzColumn:
                Column(component, rule, k, code, bars);
                break;
            case CivilKind.Beam:
            case CivilKind.RingBeam:
            case CivilKind.Lintel:
                Beam(component, rule, k, code, bars);
                break;
            case CivilKind.Slab:
            case CivilKind.Cushion:
            case CivilKind.Canopy:
            case CivilKind.Apron:
                Slab(component, rule, k, code, bars);
                break;
            case CivilKind.Wall:
            case CivilKind.Parapet:
                Wall(component, rule, k, code, bars);
                break;
        }
        return bars;
    }

    /// <summary>一行说明：构件、配筋、根数、下料长与重量、预览根数。</summary>
    public static string Describe(CivilComponent component, int drawn)
    {
        var bars = Derive(component);
        var rule = component?.RebarRule;
        var code = string.IsNullOrWhiteSpace(component?.Code) ? "（未编号）" : component!.Code;
        var title = CivilComponentJson.KindTitle(component?.Kind);
        if (bars.Count == 0) return $"{code}（{title}）没有可生成的钢筋";
        // Total cut length in metres: each bar's cut length in mm divided by 1000, times its
        // BarCount raised to at least 1. For example, a 3200 mm bar with BarCount 0 adds 3.2 m.
        var length = bars.Sum(b => CivilRebarMath.CutLengthMm(b) / 1000.0 * Math.Max(1, b.BarCount));
        var weight = bars.Sum(CivilRebarMath.WeightKg);
        // drawn comes from the caller and is printed as given; it is not checked against the
        // number of derived bars.
        return $"{code}（{title}）{rule}：{bars.Count} 根，下料 {length:F3} m，重 {weight:F3} kg；已显示 {drawn} 根";
    }

    // ---------------------------------------------------------------- 柱

    private static void Column(CivilComponent c, CivilRebarRule rule, double k, string code, List<CivilRebarBar> bars)
    {
        var cover = rule.EffectiveCover;
        var bottom = (c.BaseElevation ?? 0) * k;
        var height = c.VerticalSize * k;
        // Place rotates an offset in the section frame by the member's rotation, then shifts it by
        // the origin in mm, so every column bar is laid out about (0, 0) first.
        var angle = c.RotationAngle * Math.PI / 180.0;
        var circle = CivilComponentMath.IsCircle(c);
        // A circular column uses its diameter for both section sizes, so the dense zone below also
        // takes the diameter as its long side.
        var width = (circle ? c.Diameter : c.Width) * k;
        var length = (circle ? c.Diameter : c.Length) * k;
        (double X, double Y) Place(double x, double y) =>
            (c.OriginX * k + x * Math.Cos(angle) - y * Math.Sin(angle), c.OriginY * k + x * Math.Sin(angle) + y * Math.Cos(angle));

        if (rule.VerticalDiameter > 0 && rule.VerticalCount > 0)
        {
            var d = rule.VerticalDiameter;
            // The distance from the outer face to a bar centre is cover plus stirrup diameter (a
            // negative value counts as 0) plus half the bar. With cover 25, stirrup 8 and bar 20
            // it is 43, so a 500×500 column places its bars on a 414×414 rectangle.
            var inset = cover + Math.Max(0, rule.StirrupDiameter) + d / 2.0;
            var points = circle
                ? OnCircle(width / 2.0 - inset, rule.VerticalCount)
                : OnRectangle(width - 2 * inset, length - 2 * inset, rule.VerticalCount);
            var i = 0;
            foreach (var (x, y) in points)
            {
                var (px, py) = Place(x, y);
                bars.Add(Straight(code, $"{code}-纵筋{++i}", d, rule, height,
                    new[] { px, py, bottom }, new[] { px, py, bottom + height }));
            }
        }

        if (rule.StirrupDiameter > 0 && rule.StirrupSpacing > 0)
        {
            var spacing = rule.StirrupSpacing;
            // The dense spacing is used only when it is positive and tighter than the normal
            // spacing. Otherwise both are equal, denseZone is 0 and the stirrups are evenly
            // spaced.
            var dense = rule.StirrupSpacingDense > 0 && rule.StirrupSpacingDense < spacing ? rule.StirrupSpacingDense : spacing;
            // 柱端加密区：max(柱净高/6, 截面长边, 500)
            var denseZone = dense < spacing ? Math.Max(height / 6.0, Math.Max(Math.Max(width, length), 500)) : 0;
            var i = 0;
            // Trace for height 3000, spacing 200, dense 100 and a 500×500 section: the zone is
            // 500, so stations fall at 50, 150 … 450, then 550, 750 … 2350, then 2550, 2650 …
            // 2950.
            foreach (var z in Stations(height, spacing, dense, denseZone))
            {
                // The stirrup records the full section as its outer size. Only the centre line set
                // below is inset by the cover.
                var bar = Stirrup(code, $"{code}-箍筋{++i}", rule, width, length, circle);
                var (cx, cy) = Place(0, 0);
                bar.CenterX = cx; bar.CenterY = cy; bar.Elevation = bottom + z;
                if (!circle)
                {
                    // The centre-line rectangle is inset by the cover only. The ring repeats its
                    // first corner to close. Circular stirrups get a centre and elevation but no
                    // centre-line points.
                    double a = width / 2.0 - cover, b = length / 2.0 - cover;
                    bar.CenterlinePoints = new[] { (-a, -b), (a, -b), (a, b), (-a, b), (-a, -b) }
                        .Select(p => { var (x, y) = Place(p.Item1, p.Item2); return new[] { x, y, bottom + z }; }).ToList();
                }
                bars.Add(bar);
            }
        }
    }

    // ---------------------------------------------------------------- 梁

    private static void Beam(CivilComponent c, CivilRebarRule rule, double k, string code, List<CivilRebarBar> bars)
    {
        var cover = rule.EffectiveCover;
        // A null axis means missing endpoints or endpoints that coincide in plan; in that case the
        // beam gets no bars.
        var axis = Axis(c, k);
        if (axis == null) return;
        var (sx, sy, ux, uy, length) = axis.Value;
        var width = c.Width * k;
        var depth = c.Height * k;
        // If there is no top elevation, the z of the start point is used, or 0 when the point has
        // only x and y.
        var top = (c.TopElevation ?? (c.StartPoint is { Length: > 2 } ? c.StartPoint[2] : 0)) * k;
        var ds = Math.Max(0, rule.StirrupDiameter);
        // across is measured to the left of the axis direction: the unit vector is turned 90°
        // before it is scaled.
        double[] At(double along, double across, double z) => new[] { sx + ux * along - uy * across, sy + uy * along + ux * across, z };

        void Layer(int count, int d, double z, string name)
        {
            if (count <= 0 || d <= 0) return;
            // half is the offset from the axis to the outermost bar centre. With width 300, cover
            // 25, stirrup 8 and bar 20 it is 107, so three bars sit at −107, 0 and 107.
            var half = width / 2.0 - cover - ds - d / 2.0;
            for (var i = 0; i < count; i++)
            {
                // A single bar sits on the axis, which also avoids dividing by count − 1 = 0.
                var across = count == 1 ? 0 : -half + 2 * half * i / (count - 1);
                bars.Add(Straight(code, $"{code}-{name}{i + 1}", d, rule, length, At(0, across, z), At(length, across, z)));
            }
        }
        Layer(rule.TopCount, rule.TopDiameter, top - cover - ds - rule.TopDiameter / 2.0, "上部筋");
        Layer(rule.BottomCount, rule.BottomDiameter, top - depth + cover + ds + rule.BottomDiameter / 2.0, "下部筋");

        if (rule.StirrupDiameter > 0 && rule.StirrupSpacing > 0)
        {
            var spacing = rule.StirrupSpacing;
            var dense = rule.StirrupSpacingDense > 0 && rule.StirrupSpacingDense < spacing ? rule.StirrupSpacingDense : spacing;
            // 梁端加密区：一级抗震 max(2hb, 500)，二～四级 max(1.5hb, 500)
            var factor = string.Equals(rule.SeismicLevel, "一级", StringComparison.Ordinal) ? 2.0 : 1.5;
            // Example: depth 600 at any level other than exactly "一级" gives max(900, 500) = 900 mm
            // of dense zone at each end. A null level also gets the 1.5 factor.
            var denseZone = dense < spacing ? Math.Max(factor * depth, 500) : 0;
            double a = width / 2.0 - cover, zTop = top - cover, zBottom = top - depth + cover;
            var i = 0;
            foreach (var along in Stations(length, spacing, dense, denseZone))
            {
                var bar = Stirrup(code, $"{code}-箍筋{++i}", rule, width, depth, false);
                // The stirrup's centre and elevation are taken on the axis at mid-depth. Its
                // centre line is inset by the cover on all four sides.
                var centre = At(along, 0, top - depth / 2.0);
                bar.CenterX = centre[0]; bar.CenterY = centre[1]; bar.Elevation = centre[2];
                bar.CenterlinePoints = new List<double[]>
                {
                    At(along, -a, zBottom), At(along, a, zBottom), At(along, a, zTop), At(along, -a, zTop), At(along, -a, zBottom),
                };
                bars.Add(bar);
            }
        }
    }

    // ---------------------------------------------------------------- 板

    private static void Slab(CivilComponent c, CivilRebarRule rule, double k, string code, List<CivilRebarBar> bars)
    {
        if (!c.HasOutline) return;
        var cover = rule.EffectiveCover;
        // Null points and points with fewer than two values are dropped. The rest are shifted by
        // the origin and then scaled to mm.
        var outline = c.OutlinePoints!.Where(p => p != null && p.Length >= 2)
            .Select(p => ((c.OriginX + p[0]) * k, (c.OriginY + p[1]) * k)).ToList();
        var thickness = c.VerticalSize * k;
        // When TopElevation is missing, the top is base (0 if unset) plus the vertical size.
        var top = (c.TopElevation ?? ((c.BaseElevation ?? 0) + c.VerticalSize)) * k;
        var bottom = top - thickness;

        void Mesh(int d, double spacing, double z, string name)
        {
            // Each layer lays X bars and then Y bars at the same z, numbering each direction from
            // 1.
            if (d <= 0 || spacing <= 0) return;
            var i = 0;
            // X 向筋（沿 x 铺，y 方向按间距排）与 Y 向筋
            foreach (var (y, x1, x2) in ScanLines(outline, spacing, cover, alongX: true))
                bars.Add(Straight(code, $"{code}-{name}X{++i}", d, rule, x2 - x1, new[] { x1, y, z }, new[] { x2, y, z }));
            i = 0;
            foreach (var (x, y1, y2) in ScanLines(outline, spacing, cover, alongX: false))
                bars.Add(Straight(code, $"{code}-{name}Y{++i}", d, rule, y2 - y1, new[] { x, y1, z }, new[] { x, y2, z }));
        }
        // The bottom mesh is always attempted. The top mesh follows only when SlabWithTop is set.
        // Each sits cover plus half a bar inside its face.
        Mesh(rule.SlabBottomDiameter, rule.SlabBottomSpacing, bottom + cover + rule.SlabBottomDiameter / 2.0, "底筋");
        if (rule.SlabWithTop)
            Mesh(rule.SlabTopDiameter, rule.SlabTopSpacing, top - cover - rule.SlabTopDiameter / 2.0, "面筋");
    }

    // ---------------------------------------------------------------- 墙

    private static void Wall(CivilComponent c, CivilRebarRule rule, double k, string code, List<CivilRebarBar> bars)
    {
        var cover = rule.EffectiveCover;
        var axis = Axis(c, k);
        if (axis == null) return;
        var (sx, sy, ux, uy, length) = axis.Value;
        var thickness = c.Thickness * k;
        var height = c.Height * k;
        var bottom = (c.BaseElevation ?? (c.StartPoint is { Length: > 2 } ? c.StartPoint[2] : 0)) * k;
        double[] At(double along, double across, double z) => new[] { sx + ux * along - uy * across, sy + uy * along + ux * across, z };
        // 双层双向：两侧各一层
        var horizontalDiameter = rule.StirrupDiameter > 0 ? rule.StirrupDiameter : rule.VerticalDiameter;
        // Side −1 is the face to the right of the axis direction and +1 the face to its left.
        // Horizontal bars use the stirrup diameter if it is set, otherwise the vertical diameter.
        foreach (var side in new[] { -1, 1 })
        {
            var face = side < 0 ? "内侧" : "外侧";
            if (rule.VerticalDiameter > 0 && rule.VerticalSpacing > 0)
            {
                // Vertical bars sit cover plus half a bar inside each face. Horizontal bars lie
                // inboard of them. With thickness 200, cover 15, vertical 10 and horizontal 8,
                // verticals are at ±90 and horizontals at ±71.
                var across = side * (thickness / 2.0 - cover - rule.VerticalDiameter / 2.0);
                var i = 0;
                // The first station is half a spacing in. For length 3000 and spacing 200 this
                // gives 100, 300 … 2900, which is 15 bars per face.
                foreach (var along in Stations(length, rule.VerticalSpacing, rule.VerticalSpacing, 0, rule.VerticalSpacing / 2.0))
                    bars.Add(Straight(code, $"{code}-{face}竖向筋{++i}", rule.VerticalDiameter, rule, height,
                        At(along, across, bottom), At(along, across, bottom + height)));
            }
            if (horizontalDiameter > 0 && rule.HorizontalSpacing > 0)
            {
                var across = side * (thickness / 2.0 - cover - rule.VerticalDiameter - horizontalDiameter / 2.0);
                var i = 0;
                foreach (var z in Stations(height, rule.HorizontalSpacing, rule.HorizontalSpacing, 0, rule.HorizontalSpacing / 2.0))
                    bars.Add(Straight(code, $"{code}-{face}水平筋{++i}", horizontalDiameter, rule, length - 2 * cover,
                        At(cover, across, bottom + z), At(length - cover, across, bottom + z)));
            }
        }
    }

    // ---------------------------------------------------------------- 共用

    private static CivilRebarBar Straight(string member, string barCode, int diameter, CivilRebarRule rule, double length, double[] start, double[] end)
        => new()
        {
            MemberCode = member, BarCode = barCode, BarShape = "straight", Diameter = diameter,
            SteelGrade = rule.SteelGrade, ConcreteCover = rule.EffectiveCover, StraightLength = Math.Max(0, length),
            StartHook = "none", EndHook = "none", StartPoint = start, EndPoint = end, BarCount = 1,
        };

    /// <summary>
    /// The caller sets the stirrup's centre, elevation and any centre-line points. Here it gets
    /// only the section size, the spacing and two 135° hooks.
    /// </summary>
    private static CivilRebarBar Stirrup(string member, string barCode, CivilRebarRule rule, double width, double height, bool circle)
        => new()
        {
            MemberCode = member, BarCode = barCode, BarShape = circle ? "circular" : "stirrup",
            Diameter = rule.StirrupDiameter, SteelGrade = rule.SteelGrade, ConcreteCover = rule.EffectiveCover,
            OuterWidth = width, OuterHeight = height, BarSpacing = rule.StirrupSpacing,
            StartHook = "135", EndHook = "135", BarCount = 1,
        };

    /// <summary>轴线起点、单位方向与长度（mm）；没有轴线时为 null。</summary>
    private static (double X, double Y, double Ux, double Uy, double Length)? Axis(CivilComponent c, double k)
    {
        if (c.StartPoint is not { Length: >= 2 } s || c.EndPoint is not { Length: >= 2 } e) return null;
        double dx = (e[0] - s[0]) * k, dy = (e[1] - s[1]) * k;
        var plan = Math.Sqrt(dx * dx + dy * dy);
        // Coincident endpoints in plan give no direction to normalise, so the member is treated as
        // having no axis.
        if (plan < 1e-9) return null;
        // The length comes from AxisLength scaled to mm. The plan distance computed above only
        // normalises the direction.
        return (s[0] * k, s[1] * k, dx / plan, dy / plan, c.AxisLength * k);
    }

    /// <summary>
    /// 沿长度的布筋位置：起步 first（缺省 50），两端 denseZone 内按 dense 间距、中间按 spacing，终点留同样的起步距离。
    /// </summary>
    private static IEnumerable<double> Stations(double length, double spacing, double dense, double denseZone, double first = 50)
    {
        if (length <= 0 || spacing <= 0) yield break;
        // Capping the start at half the length keeps one station on short runs: length 80 gives a
        // single station at 40.
        first = Math.Min(first, length / 2.0);
        for (var s = first; s <= length - first + 1e-6;)
        {
            yield return s;
            // The station just placed decides the next step, so the last dense step can carry past
            // the zone edge before normal spacing starts.
            var inDense = s < denseZone - 1e-6 || s > length - denseZone + 1e-6;
            s += inDense ? dense : spacing;
        }
    }

    /// <summary>矩形截面周边布 n 根：先四角，余下按边长比例分到四边。</summary>
    private static List<(double X, double Y)> OnRectangle(double width, double length, int count)
    {
        double a = Math.Max(0, width) / 2.0, b = Math.Max(0, length) / 2.0;
        var points = new List<(double, double)>();
        // Fewer than four bars are spaced evenly around the perimeter from (−a, −b). With a = b =
        // 100 and two bars, s = 0 and 400 give (−100, −100) and (100, 100).
        if (count < 4)
        {
            // 不足四根：沿周边等分
            var perimeter = 4 * (a + b);
            for (var i = 0; i < count; i++) points.Add(OnPerimeter(a, b, perimeter * i / count));
            return points;
        }
        points.AddRange(new[] { (-a, -b), (a, -b), (a, b), (-a, b) });
        var rest = count - 4;
        // 两条 x 向边各分 nx 根，两条 y 向边各分 ny 根（单数根时多出的一根放在第一条边上）
        var nxTotal = (int)Math.Round(rest * a / Math.Max(a + b, 1e-9));
        var nyTotal = rest - nxTotal;
        void Side(int n, Func<double, (double, double)> at)
        {
            // Points fall at t = i/(n+1), so they are evenly spaced between the corners and never
            // land on one.
            for (var i = 1; i <= n; i++) points.Add(at((double)i / (n + 1)));
        }
        Side((nxTotal + 1) / 2, t => (-a + 2 * a * t, -b));
        Side(nxTotal / 2, t => (-a + 2 * a * t, b));
        Side((nyTotal + 1) / 2, t => (a, -b + 2 * b * t));
        Side(nyTotal / 2, t => (-a, -b + 2 * b * t));
        return points;
    }

    /// <summary>
    /// Distance s is walked counter-clockwise from (−a, −b): bottom edge, right, top, then left.
    /// </summary>
    private static (double X, double Y) OnPerimeter(double a, double b, double s)
    {
        if (s < 2 * a) return (-a + s, -b);
        s -= 2 * a;
        if (s < 2 * b) return (a, -b + s);
        s -= 2 * b;
        if (s < 2 * a) return (a - s, b);
        return (-a, b - (s - 2 * a));
    }

    private static List<(double X, double Y)> OnCircle(double radius, int count)
    {
        var points = new List<(double, double)>();
        for (var i = 0; i < count; i++)
        {
            // The first bar lies on the local +x axis; Place then applies the column's rotation.
            var t = 2 * Math.PI * i / count;
            points.Add((radius * Math.Cos(t), radius * Math.Sin(t)));
        }
        return points;
    }

    /// <summary>
    /// 按间距扫描轮廓：每条扫描线与轮廓的交段（两端各缩保护层）。alongX 时返回 (y, x1, x2)，否则 (x, y1, y2)。
    /// 起步距离为半个间距。
    /// </summary>
    private static IEnumerable<(double At, double From, double To)> ScanLines(List<(double X, double Y)> outline, double spacing, double cover, bool alongX)
    {
        // For the Y direction the coordinates are swapped, so the same horizontal scan serves.
        // Results then read as (x, y1, y2).
        var pts = outline.Select(p => alongX ? p : (p.Y, p.X)).ToList();
        if (pts.Count < 3) yield break;
        double min = pts.Min(p => p.Item2), max = pts.Max(p => p.Item2);
        // Lines start half a spacing above the lowest point and stay below the highest. A span of
        // 0 to 3000 at spacing 200 gives lines at 100 … 2900.
        for (var v = min + spacing / 2.0; v < max; v += spacing)
        {
            var crossings = new List<double>();
            for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
            {
                var (x1, y1) = pts[j];
                var (x2, y2) = pts[i];
                // The half-open test counts a vertex that lies exactly on the line once and skips
                // horizontal edges, which keeps the crossing count even.
                if ((y1 > v) != (y2 > v)) crossings.Add(x1 + (v - y1) * (x2 - x1) / (y2 - y1));
            }
            crossings.Sort();
            // Sorted crossings pair into inside segments, so a concave outline can give several
            // bars on one line. Each is shortened by the cover at both ends and dropped if nothing
            // is left.
            for (var i = 0; i + 1 < crossings.Count; i += 2)
            {
                double from = crossings[i] + cover, to = crossings[i + 1] - cover;
                if (to - from > 1e-6) yield return (v, from, to);
            }
        }
    }
}
