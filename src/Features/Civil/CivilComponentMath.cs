/*
 * Validates civil components and turns their raw dimensions into takeoff quantities. Validate
 * checks one component against the rules for its kind and returns a reason or null. Compute
 * multiplies each raw dimension by c.Scale, area terms by its square and pit volume by its cube,
 * and multiplies every total by the quantity. ToMember packs those results into a CivilMember, and
 * callers can pass already computed quantities to skip a second Compute. Shared helpers handle
 * cross sections, polygon outlines and the sloped pit frustum.
 */
using System;
using System.Collections.Generic;
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>
/// 土建构件的几何与工程量。轴向构件用「截面 × 轴长」，
/// 板类用「轮廓面积 × 厚」，坑类按四棱台计。
/// </summary>
public static class CivilComponentMath
{
    /// <summary>板类：用面积 × 厚计量。</summary>
    public static bool IsPlate(CivilKind kind) => kind is CivilKind.Slab or CivilKind.Raft
        or CivilKind.Stair or CivilKind.Canopy or CivilKind.Earthwork or CivilKind.SlabOpening
            or CivilKind.Apron or CivilKind.Step;

    /// <summary>
    /// Axis members are measured along a line, from start/end points or a length, rather than from
    /// an outline.
    /// </summary>
    public static bool IsAxis(CivilKind kind) => kind is CivilKind.Beam or CivilKind.RingBeam
        or CivilKind.Lintel or CivilKind.Wall or CivilKind.Parapet or CivilKind.PostCastStrip or CivilKind.StripFoundation;

    /// <summary>
    /// 校验一个构件；不能造就返回原因，能造返回 null。
    /// </summary>
    public static string? Validate(CivilComponent? c, out CivilKind kind)
    {
        // The out parameter must be set before the early null return, so it starts as Column even
        // when the result is an error.
        kind = CivilKind.Column;
        if (c == null) return "构件为空";
        if (!CivilComponentJson.TryParseKind(c.Kind, out kind))
            return $"未知构件类型「{c.Kind}」";
        if (!CadQuantityTakeoffToolbox.Modeling3D.Model3DComponent.TryUnitScale(c.Unit, out _))
            return $"unit 不认识「{c.Unit}」（可选 mm / cm / m / inch / feet，或 毫米/厘米/米）";
        // Compute and ToMember clamp the quantity to at least 1, but validation rejects zero and
        // negative quantities outright.
        if (c.Quantity <= 0) return "quantity 必须 > 0";
        // This runs for every kind that has an outline, before the kind-specific checks. The area
        // is measured in raw units before scaling, so three collinear points are rejected here.
        if (c.HasOutline && PolygonArea(c.OutlinePoints) <= 1e-9) return "outline_points 轮廓退化（面积≈0）：检查点是否共线或重复";

        // 少边界条件就不造。
        var height = c.VerticalSize;
        // Every case returns. A component passes only when the dimensions its Compute branch reads
        // are positive.
        switch (kind)
        {
            case CivilKind.Column:
            case CivilKind.TieColumn:
                if (IsCircle(c))
                    return c.Diameter > 0 && height > 0 ? null : "圆柱需要 diameter>0 且 height>0";
                if (c.HasOutline)
                    return height > 0 ? null : "多边形柱需要 outline_points（≥3 点）且 height>0";
                return c.Width > 0 && c.Length > 0 && height > 0
                    ? null
                    : "矩形柱需要 width>0、length>0、height>0";
            case CivilKind.Beam:
            case CivilKind.RingBeam:
            case CivilKind.Lintel:
                if (c.AxisLength <= 0) return "梁需要 start_point/end_point（或 length>0）";
                // The check is written as !(x > 0), so a NaN width or height also fails.
                if (!(c.Width > 0) || !(c.Height > 0)) return "梁需要 width（梁宽）>0、height（梁高）>0";
                return null;
            case CivilKind.Wall:
            case CivilKind.Parapet:
                if (c.AxisLength <= 0) return "墙需要 start_point/end_point（或 length>0）";
                if (c.Thickness <= 0) return "墙需要 thickness（墙厚）>0";
                if (!(c.Height > 0)) return "墙需要 height（墙高）>0";
                return null;
            case CivilKind.Slab:
            case CivilKind.Raft:
            case CivilKind.Stair:
            case CivilKind.Canopy:
            case CivilKind.Apron:
            case CivilKind.Step:
                if (!c.HasOutline) return "板类构件需要 outline_points 轮廓（≥3 点）";
                if (!(c.Thickness > 0)) return "板类构件需要 thickness>0（楼梯给折算厚度）";
                return null;
            case CivilKind.SlabOpening:
                if (!c.HasOutline) return "洞口需要 outline_points 轮廓（≥3 点）";
                if (!(c.Thickness > 0)) return "洞口需要 thickness（所在板厚）>0";
                return null;
            case CivilKind.Foundation:
            case CivilKind.PileCap:
                if (c.HasOutline) return height > 0 ? null : "基础/承台需要 height>0";
                return c.Width > 0 && c.Length > 0 && height > 0
                    ? null
                    : "基础/承台需要 width>0、length>0、height>0";
            case CivilKind.StripFoundation:
                if (c.AxisLength <= 0) return "条形基础需要 start_point/end_point（或 length>0）";
                return c.Width > 0 && c.Height > 0 ? null : "条形基础需要 width>0、height>0";
            case CivilKind.Cushion:
                if (c.HasOutline)
                    return c.Thickness > 0 ? null : "垫层需要 thickness>0";
                return c.Width > 0 && c.Length > 0 && c.Thickness > 0
                    ? null
                    : "垫层需要 width>0、length>0、thickness>0";
            case CivilKind.Pile:
                return c.Diameter > 0 && c.AxisLength > 0 ? null : "桩需要 diameter>0 且 length>0（或 start/end）";
            case CivilKind.SumpPit:
                if (c.Width <= 0 || c.Length <= 0) return "集水坑需要 width（坑口宽）>0、length（坑口长）>0";
                if (height <= 0) return "集水坑需要 height（坑深）>0";
                // The angle must stay below 90 because PitGeometry divides depth by tan(angle).
                return c.SlopeAngle < 0 || c.SlopeAngle >= 90.0 ? "slope_angle 必须在 [0,90) 度" : null;
            case CivilKind.PostCastStrip:
                if (c.AxisLength <= 0) return "后浇带需要 start_point/end_point（或 length>0）";
                if (c.Width <= 0) return "后浇带需要 width（带宽）>0";
                return c.VerticalSize > 0 ? null : "后浇带需要 thickness（带厚）>0";
            case CivilKind.Earthwork:
                if (!c.HasOutline) return "土方需要 outline_points 开挖轮廓（≥3 点）";
                return height > 0
                    ? null
                    : "土方需要 height（深度）>0（或给 top/base 由二者之差得出）";
            default:
                return "未处理的构件类型";
        }
    }

    /// <summary>算一个构件的几何量。</summary>
    public static CivilQuantities Compute(CivilComponent c)
    {
        var m = new CivilQuantities();
        // A null component or an unknown kind yields an all-zero result. Compute does not call
        // Validate itself, so it works with whatever dimensions are present.
        if (c == null || !CivilComponentJson.TryParseKind(c.Kind, out var kind)) return m;
        // Worked example for a rectangular column of 0.6 × 0.6 × 3.0 with scale 1 and quantity 8:
        // the area is 0.36 and the volume is 0.36 × 3 × 8 = 8.64.
        var scale = c.Scale; var s2 = scale * scale; var s3 = scale * scale * scale;
        var height = c.VerticalSize; var q = Math.Max(1, c.Quantity);

        switch (kind)
        {
            case CivilKind.Column:
            case CivilKind.TieColumn:
            case CivilKind.Foundation:
            case CivilKind.PileCap:
            {
                // 混凝土量 = 截面积 × 高 × 数量；模板 = 外周 × 高。
                double area = SectionArea(c) * s2, perimeter = SectionPerimeter(c) * scale;
                m.SectionArea = area; m.Area = area; m.Perimeter = perimeter;
                m.Volume = area * height * scale * q;
                // Formwork is worked out by Model3DMath from the basis configured for this kind.
                // Only the final result is multiplied by the count.
                m.Formwork = Model3DMath.Formwork(BasisOf(kind), new Model3DMath.FormworkInput { Perimeter = perimeter, Height = height * scale, Area = area }) * q;
                break;
            }
            case CivilKind.Pile:
            {
                var length = c.AxisLength * scale; var sec = Math.PI * c.Diameter * c.Diameter / 4.0 * s2;
                m.Length = length; m.SectionArea = sec; m.Perimeter = Math.PI * c.Diameter * scale;
                // Formwork is left at its default here.
                m.Volume = sec * length * q; // 桩不报模板
                break;
            }
            // 轴向构件：梁/圈梁/过梁/条形基础 = 截面×轴长；墙/女儿墙 = 墙厚×墙高×轴长，扣洞。
            case CivilKind.Beam:
            case CivilKind.RingBeam:
            case CivilKind.Lintel:
            case CivilKind.StripFoundation:
            {
                var len = c.AxisLength * scale; var width = c.Width * scale; var h = c.Height * scale;
                m.Length = len; m.SectionArea = width * h; m.Volume = width * h * len * q;
                m.Formwork = Model3DMath.Formwork(BasisOf(kind), new Model3DMath.FormworkInput { Length = len, Width = width, Height = h }) * q;
                break;
            }
            case CivilKind.Wall:
            case CivilKind.Parapet:
            {
                var len = c.AxisLength * scale; var th = c.Thickness * scale; var h = c.Height * scale;
                var open = c.OpeningArea * s2;
                // The opening is taken off through the full wall thickness, and the result is
                // clamped at zero. Example: length 8, thickness 0.2, height 3 and an opening of 2
                // give 4.8 − 0.4 = 4.4.
                m.Length = len; m.Volume = Math.Max(0, len * th * h - open * th) * q;
                // 模板按净面 = 墙面 − 扣掉的洞。
                m.Formwork = Model3DMath.Formwork(BasisOf(kind), new Model3DMath.FormworkInput { Length = len, Height = h, OpeningArea = open }) * q;
                break;
            }
            case CivilKind.PostCastStrip:
            {
                var len = c.AxisLength * scale;
                // This branch sets no formwork.
                m.Length = len; m.Volume = len * c.Width * scale * c.VerticalSize * scale * q;
                break;
            }

            case CivilKind.Slab:
            case CivilKind.Raft:
            case CivilKind.Stair:
            case CivilKind.Canopy:
            case CivilKind.Earthwork:
            case CivilKind.SlabOpening:
            case CivilKind.Apron:
            case CivilKind.Step:
            {
                var area = PolygonArea(c.OutlinePoints) * s2;
                var perimeter = PolygonPerimeter(c.OutlinePoints) * scale;
                m.Area = area; m.Perimeter = perimeter;
                m.Volume = area * height * scale * q;
                // For plate kinds the vertical size serves as the thickness that is passed to the
                // formwork rule.
                m.Formwork = Model3DMath.Formwork(BasisOf(kind), new Model3DMath.FormworkInput { Area = area, Perimeter = perimeter, Thickness = height * scale }) * q;
                break;
            }
            case CivilKind.Cushion:
            {
                if (c.HasOutline)
                {
                    var area = PolygonArea(c.OutlinePoints) * s2; var perimeter = PolygonPerimeter(c.OutlinePoints) * scale;
                    m.Area = area; m.Perimeter = perimeter; m.Volume = area * c.Thickness * scale * q;
                    m.Formwork = Model3DMath.Formwork(BasisOf(CivilKind.Cushion), new Model3DMath.FormworkInput { Area = area, Perimeter = perimeter, Thickness = c.Thickness * scale }) * q;
                }
                else
                {
                    var area = SectionArea(c) * s2; // 垫层只有长宽，按平面算
                    m.Area = area; m.Perimeter = SectionPerimeter(c) * scale;
                    m.Volume = area * c.Thickness * scale * q;
                    // Without an outline, no Area is passed to the formwork rule, only the
                    // perimeter and the thickness.
                    m.Formwork = Model3DMath.Formwork(BasisOf(CivilKind.Cushion), new Model3DMath.FormworkInput { Perimeter = SectionPerimeter(c) * scale, Thickness = c.Thickness * scale }) * q;
                }
                break;
            }

            case CivilKind.SumpPit:
            {
                var p = PitGeometry(c);
                // Pit geometry comes back in raw units, so the volume is scaled by the cube and
                // the lateral area by the square.
                m.Volume = p.Volume * s3 * q;
                // 坑口四棱台侧面，不含坑底板。
                m.Formwork = Model3DMath.Formwork(BasisOf(kind), new Model3DMath.FormworkInput { LateralArea = p.LateralArea * s2 }) * q;
                m.Area = p.TopArea * s2; m.Perimeter = p.TopPerimeter * scale;
                break;
            }
        }
        return m;
    }

    /// <summary>
    /// A kind whose name is missing from CivilModelKinds gets the None basis.
    /// </summary>
    private static Model3DFormworkBasis BasisOf(CivilKind kind)
        => CivilModelKinds.Find(CivilComponentJson.KindName(kind))?.FormworkBasis ?? Model3DFormworkBasis.None;

    /// <summary>编辑器构件 → 下游用的 <see cref="CivilMember"/>。</summary>
    public static CivilMember? ToMember(CivilComponent c, string layer = "", CivilQuantities? measured = null)
    {
        // The result is null, not an empty member, when the kind cannot be parsed.
        if (c == null || !CivilComponentJson.TryParseKind(c.Kind, out var kind)) return null;
        var scale = c.Scale; var h = c.VerticalSize; var q = Math.Max(1, c.Quantity);
        // If the caller passes measured quantities, they are used as given and Compute is not run.
        var m = measured ?? Compute(c);

        var member = new CivilMember
        {
            Kind = kind,
            Code = string.IsNullOrWhiteSpace(c.Code) ? CivilComponentJson.KindTitle(CivilComponentJson.KindName(kind)) : c.Code,
            Layer = layer ?? string.Empty, Quantity = q,
            // 面积按「轮廓面积」回填（圆/方柱就是截面积），轴向构件按截面积。
            Area = m.Area > 0 ? m.Area : m.SectionArea,
            Perimeter = m.Perimeter, Length = m.Length, Volume = m.Volume, Formwork = m.Formwork,
        };

        // The reported Height depends on the kind. Axis members report their section width and
        // height, walls report thickness as Width, and plate kinds fall to default and report the
        // vertical size.
        switch (kind)
        {
            case CivilKind.Column:
            case CivilKind.TieColumn:
            case CivilKind.Foundation:
            case CivilKind.PileCap:
            case CivilKind.Cushion:
                member.Height = h * scale;
                break;
            case CivilKind.Pile:
                member.Height = m.Length; // 桩的成品长就是桩长
                break;
            case CivilKind.Beam:
            case CivilKind.RingBeam:
            case CivilKind.Lintel:
            case CivilKind.StripFoundation:
                member.Width = c.Width * scale; member.Height = c.Height * scale;
                break;
            case CivilKind.Wall:
            case CivilKind.Parapet:
                member.Width = c.Thickness * scale; member.Height = c.Height * scale;
                break;
            case CivilKind.PostCastStrip:
                member.Width = c.Width * scale; member.Height = h * scale; break;
            default:
                member.Height = h * scale; break;
        }

        // 散水/台阶按面积报量，体积栏填面积。
        if (kind is CivilKind.Apron or CivilKind.Step) member.Volume = m.Area;
        return member;
    }

    /// <summary>圆 or 长方形？输出上标什么形状。</summary>
    public static bool IsCircle(CivilComponent? c)
        => c != null && (string.Equals(c.SectionShape, "circle", StringComparison.OrdinalIgnoreCase) || c.Diameter > 0);

    /// <summary>
    /// The order of precedence is circle, then outline, then width × length. Any positive diameter
    /// makes IsCircle true, so it wins even when outline points are present.
    /// </summary>
    public static double SectionArea(CivilComponent c)
    {
        if (c == null) return 0;
        if (IsCircle(c)) return Math.PI * c.Diameter * c.Diameter / 4.0;
        if (c.HasOutline) return PolygonArea(c.OutlinePoints);
        return c.Width * c.Length;
    }
    public static double SectionPerimeter(CivilComponent c)
    {
        if (c == null) return 0;
        if (IsCircle(c)) return Math.PI * c.Diameter;
        if (c.HasOutline) return PolygonPerimeter(c.OutlinePoints);
        return 2 * (c.Width + c.Length);
    }

    /// <summary>序号无关的鞋带公式。</summary>
    public static double PolygonArea(List<double[]>? points)
    {
        // Null or short points (fewer than two coordinates) are skipped, which drops both edges
        // that touch them. Example for the square (0,0),(2,0),(2,2),(0,2): the terms are 0 + 4 + 4
        // + 0 = 8, giving an area of 4.
        if (points == null || points.Count < 3) return 0;
        double s = 0;
        for (int i = 0; i < points.Count; i++)
        {
            var a = points[i]; var b = points[(i + 1) % points.Count];
            if (a == null || b == null || a.Length < 2 || b.Length < 2) continue;
            s += a[0] * b[1] - b[0] * a[1];
        }
        // Taking the absolute value makes clockwise and counter-clockwise outlines give the same
        // area.
        return Math.Abs(s) / 2.0;
    }
    public static double PolygonPerimeter(List<double[]>? points)
    {
        // The ring is closed, so the last-to-first edge is counted too. Two points (0,0) and (3,4)
        // therefore give 5 + 5 = 10.
        if (points == null || points.Count < 2) return 0;
        double s = 0;
        for (int i = 0; i < points.Count; i++)
        {
            var a = points[i]; var b = points[(i + 1) % points.Count];
            if (a == null || b == null || a.Length < 2 || b.Length < 2) continue;
            s += Math.Sqrt((b[0] - a[0]) * (b[0] - a[0]) + (b[1] - a[1]) * (b[1] - a[1]));
        }
        return s;
    }

    /// <summary>坑的几何：本级尺寸当坑口，放坡向下收口。</summary>
    public static Pit PitGeometry(CivilComponent c)
    {
        var p = new Pit();
        if (c == null) return p;
        var depth = c.VerticalSize;
        var angle = c.SlopeAngle * Math.PI / 180.0;
        // Slopes at or below 0.01 degrees count as vertical walls, which avoids dividing by a
        // tangent near zero.
        var inset = c.SlopeAngle > 0.01 ? depth / Math.Tan(angle) : 0;
        // The bottom width and length never fall below zero, even when the slope inset would
        // close the pit off.
        double bw = Math.Max(0, c.Width - 2 * inset), bl = Math.Max(0, c.Length - 2 * inset);
        var ta = c.Width * c.Length; var ba = bw * bl;
        var mid = (c.Width + bw) / 2.0 * ((c.Length + bl) / 2.0);
        // The prismoidal formula is exact for a frustum. Example with a 4 × 4 top, depth 1 and
        // slope 45°: inset 1, bottom 2 × 2, middle 3 × 3 = 9, so the volume is 1/6 × (16 + 36 + 4)
        // ≈ 9.33.
        p.Volume = depth / 6.0 * (ta + 4 * mid + ba);
        p.TopArea = ta; p.TopPerimeter = 2 * (c.Width + c.Length);
        p.BottomWidth = bw; p.BottomLength = bl; p.Inset = inset;
        // 四个斜面：中截面周长 × 斜高
        var slantH = Math.Sqrt(depth * depth + inset * inset);
        // In the same example the perimeters are 16 at the top and 8 at the bottom, so the middle
        // perimeter is 12. The slant height is √2, which gives a lateral area of about 16.97.
        var midPerimeter = (p.TopPerimeter + 2 * (bw + bl)) / 2.0;
        p.LateralArea = midPerimeter * slantH;
        return p;
    }

    /// <summary>
    /// These are the pit results in raw, unscaled units. Callers apply the scale themselves.
    /// </summary>
    public sealed class Pit
    {
        public double Volume;
        public double LateralArea;
        public double TopArea;
        public double TopPerimeter;
        public double BottomWidth;
        public double BottomLength;
        public double Inset;
    }
}
