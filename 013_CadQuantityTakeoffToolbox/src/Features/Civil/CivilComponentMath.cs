/*
 * Converts one civil component's drawing-unit dimensions into metric take-off quantities. Validate
 * checks that the kind parses and the fields its kind needs are positive. Compute picks a formula
 * by kind, scaling lengths by s, areas by s² and volumes by s³, and multiplies volume and formwork
 * by the count. ToMember calls Compute and copies the results into a CivilMember with kind, code,
 * layer and per-kind width and height. Compute does not call Validate, so callers that want
 * rejection must call Validate first. The section, polygon and sump-pit helpers all work in
 * drawing units and leave scaling to their callers.
 */
using System;
using System.Collections.Generic;

namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>
/// 土建构件的尺寸 → 工程量。每个构件都经过<b>一次比例因子 s</b>（图纸单位→米）。
/// <para>
/// <b>真实世界量 = 图纸量 × s</b>：长度 ×s，面积 ×s²，体积 ×s³；个数不变。纯数学，不画图。
/// </para>
/// </summary>
public static class CivilComponentMath
{
    // ========================== 分类 ==========================

    /// <summary>板类（按轮廓面积平推出体积）？</summary>
    public static bool IsPlate(CivilComponentKind kind) =>
        kind is CivilComponentKind.Slab or CivilComponentKind.Raft or CivilComponentKind.Stair
            or CivilComponentKind.Canopy or CivilComponentKind.Earthwork or CivilComponentKind.SlabOpening
            or CivilComponentKind.Apron or CivilComponentKind.Step;

    /// <summary>是不是只用轴线算（梁/墙/后浇带/条形基础）——这些没有「面/轮廓」概念。</summary>
    public static bool IsAxis(CivilComponentKind kind) =>
        kind is CivilComponentKind.Wall or CivilComponentKind.Parapet or CivilComponentKind.Beam
            or CivilComponentKind.RingBeam or CivilComponentKind.Lintel
            or CivilComponentKind.PostCastStrip or CivilComponentKind.StripFoundation;

    /// <summary>这个构件「类型能不能识别、参数够不够」——算不算是个**完整**构件。</summary>
    public static string? Validate(CivilComponent? c, out CivilComponentKind kind)
    {
        // The out parameter must be set before the null return, so a null component reports Column
        // as its kind; callers should rely on the returned message, not on kind.
        kind = CivilComponentKind.Column;
        if (c is null) return "构件为空";
        if (!CivilComponentJson.TryParseKind(c.Kind, out kind))
            return "未知构件类型「" + c.Kind + "」";
        // Scale is read as the unit factor, so any non-positive Scale is reported as an
        // unrecognised unit.
        if (c.Scale <= 0) return "unit 不认识：" + c.Unit + "（可选 millimeter / meter / centimeter）";
        if (c.Quantity <= 0) return "quantity 必须 > 0";

        // Columns, foundations, pits and earthwork test VerticalSize here, while beams and walls
        // test Height directly below.
        var h = c.VerticalSize;
        switch (kind)
        {
            case CivilComponentKind.Column:
            case CivilComponentKind.TieColumn:
                // IsCircle is also true for any positive Diameter, so a column with a diameter is
                // checked as round even when width and length are given.
                if (IsCircle(c))
                    return c.Diameter > 0 && h > 0 ? null : "圆柱需要 diameter>0 且 height>0";
                if (c.HasOutline)
                    return h > 0 ? null : "多边形柱需要 outline_points（≥3 点）且 height>0";
                return c.Width > 0 && c.Length > 0 && h > 0 ? null : "矩形柱需要 width>0、length>0、height>0";

            case CivilComponentKind.Beam:
            case CivilComponentKind.RingBeam:
            case CivilComponentKind.Lintel:
                if (c.AxisLength <= 0) return "梁需要 start_point/end_point（或 length>0）";
                return (c.Width > 0 && c.Height > 0) ? null : "梁需要 width（梁宽）>0、height（梁高）>0";

            case CivilComponentKind.Wall:
            case CivilComponentKind.Parapet:
                if (c.AxisLength <= 0) return "墙需要 start_point/end_point（或 length>0）";
                if (c.Thickness <= 0) return "墙需要 thickness（墙厚）>0";
                return c.Height > 0 ? null : "墙需要 height（墙高）>0";

            case CivilComponentKind.Slab:
            case CivilComponentKind.Raft:
            case CivilComponentKind.Stair:
            case CivilComponentKind.Canopy:
            case CivilComponentKind.Apron:
            case CivilComponentKind.Step:
                if (!c.HasOutline) return "板类构件需要 outline_points 轮廓（≥3 点）";
                return c.Thickness > 0 ? null : "板类构件需要 thickness>0（楼梯给折算厚度）";

            case CivilComponentKind.SlabOpening:
                if (!c.HasOutline) return "洞口需要 outline_points 轮廓（≥3 点）";
                return c.Thickness > 0 ? null : "洞口需要 thickness（所在板厚）>0";

            case CivilComponentKind.Foundation:
            case CivilComponentKind.PileCap:
                // With an outline, width and length are ignored and only the height is required.
                if (c.HasOutline) return h > 0 ? null : "基础/承台需要 height>0";
                return c.Width > 0 && c.Length > 0 && h > 0 ? null : "基础/承台需要 width>0、length>0、height>0";

            case CivilComponentKind.StripFoundation:
                if (c.AxisLength <= 0) return "条形基础需要 start_point/end_point（或 length>0）";
                return (c.Width > 0 && c.Height > 0) ? null : "条形基础需要 width>0、height>0";

            case CivilComponentKind.Cushion:
                // A cushion with an outline is computed by the plate formula in Compute, and one
                // without an outline by the column formula, so each branch needs different fields.
                if (c.HasOutline)
                    return c.Thickness > 0 ? null : "垫层需要 thickness>0";
                return c.Width > 0 && c.Length > 0 && c.Thickness > 0 ? null : "垫层需要 width>0、length>0、thickness>0";

            case CivilComponentKind.Pile:
                // Piles are always treated as round; section_shape is not consulted.
                return (c.Diameter > 0 && c.AxisLength > 0) ? null : "桩需要 diameter>0 且 length>0（或 start/end）";

            case CivilComponentKind.SumpPit:
                if (c.Width <= 0 || c.Length <= 0) return "集水坑需要 width（坑口宽）>0、length（坑口长）>0";
                if (h <= 0) return "集水坑需要 height（坑深）>0";
                // Angles at or below 0.01 give zero inset in PitGeometry, while 90 is excluded
                // because the inset divides depth by tan of the angle.
                if (c.SlopeAngle < 0 || c.SlopeAngle >= 90) return "slope_angle 必须在 [0,90) 度";
                return null;

            case CivilComponentKind.PostCastStrip:
                if (c.AxisLength <= 0) return "后浇带需要 start_point/end_point（或 length>0）";
                if (c.Width <= 0) return "后浇带需要 width（带宽）>0";
                // The strip thickness is read from VerticalSize, not from Thickness.
                return c.VerticalSize > 0 ? null : "后浇带需要 thickness（带厚）>0";

            case CivilComponentKind.Earthwork:
                if (!c.HasOutline) return "土方需要 outline_points 开挖轮廓（≥3 点）";
                return h > 0 ? null : "土方需要 height（深度）>0（或给 top/base 由二者之差得出）";

            // Reached by any parsed kind that has no case above.
            default:
                return "未处理的构件类型";
        }
    }

    /// <summary>算工程量（米制）：长度 ×s，面积 ×s²，体积 ×s³，模板 ×s²；
    /// 体积与模板再乘个数。类型无法识别时返回全 0。</summary>
    public static CivilQuantities Compute(CivilComponent? c)
    {
        // A null component or an unparsed kind yields all-zero quantities rather than an error.
        var r = new CivilQuantities();
        if (c is null) return r;
        if (!CivilComponentJson.TryParseKind(c.Kind, out var kind)) return r;

        double s = c.Scale;                      // 图纸单位→米
        double s2 = s * s, s3 = s2 * s;          // 面积 ×s²，体积 ×s³
        double h = c.VerticalSize;               // 垂向尺寸（图纸单位）
        // Validate rejects Quantity ≤ 0, but Compute still clamps it here, so a zero or negative
        // count is computed as one piece.
        int n = Math.Max(1, c.Quantity);         // 个数：至少 1
        var k = kind;

        switch (k)
        {
            // ---------------- 柱 / 独立基础 / 承台 / 无轮廓垫层 ----------------
            case CivilComponentKind.Column:
            case CivilComponentKind.TieColumn:
            case CivilComponentKind.Foundation:
            case CivilComponentKind.PileCap:
            // The when guard sends only outline-less cushions here; a cushion with an outline
            // skips this case and matches the unguarded Cushion label in the plate group below.
            case CivilComponentKind.Cushion when !c.HasOutline:
            {
                // 体积 = 截面积 × 高 × 个数；模板 = 截面周长 × 高 × 个数（垫层无模板）。
                double sa = SectionArea(c) * s2;
                double sp = SectionPerimeter(c) * s;
                r.SectionArea = sa;
                r.Area = sa;
                r.Perimeter = sp;
                // sa already carries s², so only one more factor of s is applied through the
                // height.
                r.Volume = sa * h * s * n;
                r.Formwork = PerimeterFormwork(kind, sp, h * s) * n;
                break;
            }
            // ---- 桩 ----
            case CivilComponentKind.Pile:
            {
                // 桩：π·D²/4·s² × 长·s × 个数；不计模板。
                double length = c.AxisLength * s;
                // Pile formwork is left at zero, and Area stays zero so ToMember falls back to
                // SectionArea.
                double sa = Math.PI * c.Diameter * c.Diameter / 4 * s2;
                r.Length = length;
                r.SectionArea = sa;
                r.Perimeter = Math.PI * c.Diameter * s;
                r.Volume = sa * length * n;
                break;
            }
            // ---------------- 梁 ----------------
            case CivilComponentKind.Beam:
            case CivilComponentKind.RingBeam:
            case CivilComponentKind.Lintel:
            case CivilComponentKind.StripFoundation:
            {
                // 梁/条形基础：宽 × 高 × 长 × 个数；模板见 AxisFormwork。
                double length = c.AxisLength * s;
                double width = c.Width * s;
                double height = c.Height * s;
                r.Length = length;
                // The beam section is width × height in metres; SectionArea() is not used, and
                // Area is left at zero.
                r.SectionArea = width * height;
                r.Volume = width * height * length * n;
                // Example: a 0.3 wide, 0.6 high, 6 m beam gets (2 × 0.6 + 0.3) × 6 = 9 m² of
                // formwork per piece.
                r.Formwork = AxisFormwork(kind, width, height, length) * n;
                break;
            }
            // ---------------- 墙 ----------------
            case CivilComponentKind.Wall:
            case CivilComponentKind.Parapet:
            {
                double length = c.AxisLength * s;
                double width = c.Thickness * s;
                double height = c.Height * s;
                r.Length = length;
                r.Volume = length * width * height * n;
                // Wall formwork counts the two long faces only; end faces are not added, and Area
                // and Perimeter stay zero.
                r.Formwork = 2 * length * height * n;
                break;
            }
            // ---------------- 后浇带 ----------------
            case CivilComponentKind.PostCastStrip:
            {
                // 后浇带：长 × 带宽 × 带厚 × 个数；不计模板。
                double length = c.AxisLength * s;
                r.Length = length;
                // Each factor is scaled separately, so the product carries s³ in total.
                r.Volume = length * c.Width * s * (h * s) * n;
                break;
            }
            // ---------------- 板 / 土方 / 有轮廓垫层 ----------------
            case CivilComponentKind.Slab:
            case CivilComponentKind.Raft:
            case CivilComponentKind.Stair:
            case CivilComponentKind.Canopy:
            case CivilComponentKind.Earthwork:
            case CivilComponentKind.SlabOpening:
            case CivilComponentKind.Apron:
            case CivilComponentKind.Step:
            case CivilComponentKind.Cushion:
            {
                // 体积 = 轮廓面积 × 垂向尺寸 × 个数。
                double area = PolygonArea(c.OutlinePoints) * s2;
                double perim = PolygonPerimeter(c.OutlinePoints) * s;
                r.Area = area;
                r.Perimeter = perim;
                // A slab opening gets a positive volume here, just like a slab; nothing in this
                // method subtracts it.
                r.Volume = area * h * s * n;
                // Earthwork, openings, aprons, steps and cushions fall to PlateFormwork's default
                // and get zero formwork.
                r.Formwork = PlateFormwork(kind, area, perim, h * s) * n;
                break;
            }
            // ---------------- 集水坑 ----------------
            case CivilComponentKind.SumpPit:
            {
                // 集水坑：棱台体积 ×s³，模板 = 侧面积 ×s²。
                var p = PitGeometry(c);
                r.Volume = p.Volume * s3 * n;
                r.Formwork = p.LateralArea * s2 * n;
                // Area and Perimeter describe the pit mouth, not the bottom.
                r.Area = p.TopArea * s2;
                r.Perimeter = p.TopPerimeter * s;
                break;
            }
        }
        return r;
    }

    /// <summary>柱类模板 = 截面周长 × 高；垫层没有模板。</summary>
    private static double PerimeterFormwork(CivilComponentKind kind, double perimeter, double height)
    {
        // 垫层没有模板
        if (kind == CivilComponentKind.Cushion)
            return 0;
        // Both arguments arrive already in metres, so the product is in m².
        return perimeter * height;
    }

    /// <summary>梁的模板 = 长 × （两侧面 + 底面）；条形基础只算两侧面。</summary>
    private static double AxisFormwork(CivilComponentKind kind, double width, double height, double length)
    {
        // 条形基础：只算两侧面；其他都是两侧面 + 底面
        return kind == CivilComponentKind.StripFoundation
            ? 2 * height * length
            : (2 * height + width) * length;
    }

    /// <summary>板类模板：楼板/楼梯/雨篷按面积，筏板按周长 × 厚，其余为 0。</summary>
    private static double PlateFormwork(CivilComponentKind kind, double area, double perimeter, double thickness) =>
        kind switch
        {
            // 板：模板按水平投影面积（= 底面面积）计，不含板厚侧面。
            CivilComponentKind.Slab     => area,
            CivilComponentKind.Raft     => perimeter * thickness,
            CivilComponentKind.Stair    => area,
            CivilComponentKind.Canopy   => area,
            _                            => 0,
        };

    /// <summary>组装成 <see cref="CivilMember"/>：类型、编号、图层、个数，以及 <see cref="Compute"/> 算出的工程量（米制）。
    /// 构件为空或类型无法识别时返回 null。</summary>
    public static CivilMember? ToMember(CivilComponent? c, string layer = "")
    {
        if (c is null) return null;
        if (!CivilComponentJson.TryParseKind(c.Kind, out var kind)) return null;

        double s = c.Scale;
        var v = c.VerticalSize;
        int n = Math.Max(1, c.Quantity);
        // Compute parses the kind again and applies the same count clamp, so the per-piece values
        // and n here agree with q.
        var q = Compute(c);

        // A blank or whitespace code is replaced by the display title of the kind, so Code is
        // never empty.
        string code = string.IsNullOrWhiteSpace(c.Code) ? CivilComponentJson.KindTitle(CivilComponentJson.KindName(kind)) : c.Code;
        // A null layer is stored as an empty string.
        var m = new CivilMember { Code = code, Layer = layer ?? string.Empty, Quantity = n };
        switch (kind)
        {
            case CivilComponentKind.Column:     m.Kind = CivilKind.Column;  break;
            case CivilComponentKind.TieColumn:  m.Kind = CivilKind.TieColumn;  break;
            case CivilComponentKind.Wall:       m.Kind = CivilKind.Wall;    break;
            case CivilComponentKind.Parapet:    m.Kind = CivilKind.Parapet; break;
            case CivilComponentKind.Beam:       m.Kind = CivilKind.Beam;    break;
            case CivilComponentKind.RingBeam:   m.Kind = CivilKind.RingBeam; break;
            case CivilComponentKind.Lintel:     m.Kind = CivilKind.Lintel;  break;
            case CivilComponentKind.Slab:       m.Kind = CivilKind.Slab;    break;
            case CivilComponentKind.Raft:       m.Kind = CivilKind.Raft;    break;
            case CivilComponentKind.Stair:      m.Kind = CivilKind.Stair;   break;
            case CivilComponentKind.Canopy:     m.Kind = CivilKind.Canopy;  break;
            case CivilComponentKind.PostCastStrip: m.Kind = CivilKind.PostCastStrip; break;
            case CivilComponentKind.Foundation: m.Kind = CivilKind.Foundation; break;
            case CivilComponentKind.StripFoundation: m.Kind = CivilKind.StripFoundation; break;
            case CivilComponentKind.PileCap:    m.Kind = CivilKind.PileCap; break;
            case CivilComponentKind.Pile:       m.Kind = CivilKind.Pile; break;
            case CivilComponentKind.Cushion:    m.Kind = CivilKind.Cushion; break;
            case CivilComponentKind.Earthwork:  m.Kind = CivilKind.Earthwork; break;
            case CivilComponentKind.SumpPit:    m.Kind = CivilKind.SumpPit; break;
            case CivilComponentKind.SlabOpening:m.Kind = CivilKind.SlabOpening; break;
            case CivilComponentKind.Apron:      m.Kind = CivilKind.Apron;       break;
            case CivilComponentKind.Step:       m.Kind = CivilKind.Step;        break;
        }
        // Beams, strip foundations and piles get no Area from Compute, so their section area is
        // used instead; walls and post-cast strips keep zero.
        m.Area = q.Area > 0 ? q.Area : q.SectionArea;
        m.Perimeter = q.Perimeter;
        m.Length = q.Length;
        m.Volume = q.Volume;
        m.Formwork = q.Formwork;

        switch (kind)
        {
            // 柱/基础/承台/垫层：垂向尺寸当高（×s）。
            case CivilComponentKind.Column:
            case CivilComponentKind.TieColumn:
            case CivilComponentKind.Foundation:
            case CivilComponentKind.PileCap:
            case CivilComponentKind.Cushion:
                // VerticalSize is in drawing units, so it is scaled once to give metres.
                m.Height = v * s;
                break;
            // 梁：梁宽 = Width（Length 是纵向长度），梁高 = Height
            case CivilComponentKind.Beam:
            case CivilComponentKind.RingBeam:
            case CivilComponentKind.Lintel:
            case CivilComponentKind.StripFoundation:
                m.Width = c.Width * s;
                m.Height = c.Height * s;
                break;
            // 墙：墙厚 = Thickness，墙高 = Height
            case CivilComponentKind.Wall:
            case CivilComponentKind.Parapet:
                m.Width = c.Thickness * s;
                m.Height = c.Height * s;
                break;
            // 后浇带：Width = 带宽，Height = 带厚（统一 ×s）
            case CivilComponentKind.PostCastStrip:
                m.Width = c.Width * s;
                m.Height = v * s;
                break;
            // 桩：高 = 桩长
            case CivilComponentKind.Pile:
                // q.Length is already in metres, so it is not scaled again.
                m.Height = q.Length;
                break;
            // 板：高或厚 = 垂向尺寸（统一 ×s）
            default:
                // Covers the plate kinds, earthwork, openings and sump pits, whose height is the
                // depth or thickness in metres.
                m.Height = v * s;
                break;
        }
        // 散水/台阶：Volume 填面积。
        if (kind == CivilComponentKind.Apron || kind == CivilComponentKind.Step)
            m.Volume = q.Area;
        return m;
    }

    // ========================== 截面 ==========================

    /// <summary>圆形？——`section_shape=circle` 或 `diameter>0`。</summary>
    public static bool IsCircle(CivilComponent? c) =>
        c != null && (string.Equals(c.SectionShape, "circle", StringComparison.OrdinalIgnoreCase) || c.Diameter > 0);

    /// <summary>截面积（图纸单位²）。圆形：π·D²/4；有多边形轮廓：鞋带公式；否则 Width×Length。</summary>
    public static double SectionArea(CivilComponent? c)
    {
        if (c is null) return 0;
        // The circle test comes first, so a positive Diameter overrides both an outline and
        // width/length.
        if (IsCircle(c)) return Math.PI * c.Diameter * c.Diameter / 4;
        if (c.HasOutline) return PolygonArea(c.OutlinePoints);
        return c.Width * c.Length;
    }

    /// <summary>截面周长（图纸单位）。圆形：π·D；多边形轮廓：周长；否则 2·(Width+Length)。</summary>
    public static double SectionPerimeter(CivilComponent? c)
    {
        if (c is null) return 0;
        if (IsCircle(c)) return Math.PI * c.Diameter;
        if (c.HasOutline) return PolygonPerimeter(c.OutlinePoints);
        return 2 * (c.Width + c.Length);
    }

    /// <summary>闭合多边形面积（图纸单位²）——`S = ½·|Σ(x_i·y_{i+1} − x_{i+1}·y_i)|`（鞋带公式），
    /// 只用每个点的前两维；少于 3 点返回 0，坏点跳过。</summary>
    public static double PolygonArea(List<double[]> points)
    {
        // Fewer than three points cannot enclose an area, so zero is returned.
        if (points is null || points.Count < 3) return 0;
        double a = 0;
        for (int i = 0; i < points.Count; i++)
        {
            var p = points[i];
            // The modulo wraps the last point back to the first, so the polygon is closed without
            // repeating the start point; a repeated start point only adds a zero term.
            var q = points[(i + 1) % points.Count];
            if (p is null || q is null || p.Length < 2 || q.Length < 2) continue;
            // Example: the square (0,0),(2,0),(2,2),(0,2) gives terms 0, 4, 4 and 0, summing to 8,
            // so the area is 4.
            a += p[0] * q[1] - q[0] * p[1];
        }
        // Taking the absolute value makes the result the same for clockwise and counter-clockwise
        // outlines.
        return Math.Abs(a) / 2;
    }

    /// <summary>多边形周长（闭合只算一次）。</summary>
    public static double PolygonPerimeter(List<double[]> points)
    {
        // With exactly two points, the loop walks the segment there and back, so the result is
        // twice its length.
        if (points is null || points.Count < 2) return 0;
        double a = 0;
        for (int i = 0; i < points.Count; i++)
        {
            var p = points[i];
            var q = points[(i + 1) % points.Count];
            if (p is null || q is null || p.Length < 2 || q.Length < 2) continue;
            // Only the first two coordinates are used, so any height in a third coordinate does
            // not lengthen the perimeter.
            a += Math.Sqrt((q[0] - p[0]) * (q[0] - p[0]) + (q[1] - p[1]) * (q[1] - p[1]));
        }
        return a;
    }
    // =========================================================
    // 集水坑（棱台，图纸单位）
    public sealed class Pit
    {
        /// <summary>
        /// Every field is in drawing units; Compute applies s, s² or s³ as each one requires.
        /// </summary>
        public double Volume;
        public double LateralArea;
        public double TopArea;
        public double TopPerimeter;
        public double BottomWidth;
        public double BottomLength;
        public double Inset;
    }

    /// <summary>
    /// Treats the pit as a frustum whose mouth is Width × Length and whose sides slope inward at
    /// SlopeAngle to a depth of VerticalSize.
    /// </summary>
    public static Pit PitGeometry(CivilComponent? c)
    {
        var p = new Pit();
        if (c is null) return p;
        double dep = c.VerticalSize;
        // The angle is given in degrees and converted to radians for Math.Tan.
        double a = c.SlopeAngle * Math.PI / 180;
        // Example: depth 1000 at 45° gives an inset of 1000 / tan 45° = 1000 on each side.
        double deltaL = c.SlopeAngle > 0.01 ? dep / Math.Tan(a) : 0;   // 坑口内缩量
        // The bottom is clamped at zero so a large inset cannot give a negative base.
        double dLen = Math.Max(0, c.Width - 2 * deltaL);               // 坑底宽
        double dWid = Math.Max(0, c.Length - 2 * deltaL);              // 坑底长
        double s1 = c.Width * c.Length;
        double s2 = dLen * dWid;
        // This is the mid-depth section, whose sides are the averages of the top and bottom sides.
        double s3 = (c.Width + dLen) / 2.0 * ((c.Length + dWid) / 2.0);
        // Prismoidal formula: with a 3000×3000 mouth, depth 1000 and 45°, the bottom is 1000×1000,
        // and V = 1000/6 × (9e6 + 4 × 4e6 + 1e6) ≈ 4.33e9, which is 4.33 m³ at s = 0.001.
        p.Volume = dep / 6.0 * (s1 + 4 * s3 + s2);
        p.TopArea = s1;
        p.TopPerimeter = 2 * (c.Width + c.Length);
        p.BottomWidth = dLen;
        p.BottomLength = dWid;
        p.Inset = deltaL;
        // 侧面积 = (坑口周长 + 坑底周长)/2 × 边斜长；坑底周长 = 2(dLen + dWid)
        double slant = Math.Sqrt(dep * dep + deltaL * deltaL);
        double avgPerim = (p.TopPerimeter + 2 * (dLen + dWid)) / 2.0;
        // Continuing the example: the perimeters 12000 and 4000 average to 8000, and the slant is
        // about 1414.2, giving a lateral area of about 11.31e6, which is 11.31 m².
        p.LateralArea = avgPerim * slant;
        return p;
    }
}
