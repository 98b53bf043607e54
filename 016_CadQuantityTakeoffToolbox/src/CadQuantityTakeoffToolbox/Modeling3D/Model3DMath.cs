/*
 * Checks a component's dimensions against the rules of its geometry family and turns valid
 * components into quantities in metres, square metres and cubic metres. Validate returns null or a
 * reason, and it should run first, because Compute assumes valid input and simply returns zeros
 * for null arguments. Compute multiplies drawing-unit lengths by the component's Scale and areas
 * by Scale squared. It uses the shared area and perimeter helpers, which all work in drawing
 * units. QuantityFor and DecimalsFor then pick one computed quantity and a rounding precision from
 * a bill unit string.
 */
using System;
using System.Collections.Generic;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>
    /// 3D 构件体量数学。纯静态、不依赖 AutoCAD。
    ///
    /// 设计原则：**只有入口（MCP 脚本 / 对话框）认 unit**，进到这里全部是 SI（米、平方米、立方米），
    /// 不然每个公式都要挂一个乘子，改一行就差 1000 倍。入口乘完换算一次：mm→m = 0.001。
    /// </summary>
    public static class Model3DMath
    {
        /// <summary>按几何族校验构件尺寸。通过返回 null，否则返回原因。</summary>
        public static string Validate(Model3DComponent c, Model3DKindSpec spec)
        {
            if (c == null) return "构件为空";
            if (spec == null) return "未知构件类型「" + c.Kind + "」";
            // A Scale of zero or less is read as an unrecognised unit, so it is rejected before
            // any size check.
            if (c.Scale <= 0) return "unit 不认识：" + c.Unit + "（可选 millimeter / meter / centimeter）";
            if (c.Quantity <= 0) return "quantity 必须 > 0";

            // Section checks use VerticalSize for the height, not Height.
            double tall = c.VerticalSize;
            switch (spec.Family)
            {
                case Model3DFamily.Section:
                    // IsCircle is also true when Diameter > 0, so any section with a diameter set
                    // is checked as a circle, whatever its SectionShape.
                    if (IsCircle(c))
                        return c.Diameter > 0 && tall > 0 ? null : "圆形截面需要 diameter>0 且 height>0";
                    // Only the vertical size is checked here; the outline points themselves are
                    // not inspected.
                    if (c.HasOutline)
                        return tall > 0 ? null : "多边形截面需要 outline_points（≥3 点）且 height>0";
                    return c.Width > 0 && c.Length > 0 && tall > 0 ? null : "矩形截面需要 width>0、length>0、height>0";

                case Model3DFamily.AxisRect:
                    if (c.AxisLength <= 0) return "需要 start_point/end_point（轴线）";
                    return c.Width > 0 && c.Height > 0 ? null : "需要 width>0、height>0";

                case Model3DFamily.AxisRing:
                    if (c.AxisLength <= 0) return "需要 start_point/end_point（轴线）";
                    if (c.Diameter <= 0) return "需要 diameter（外径）>0";
                    if (c.WallThickness < 0) return "wall_thickness 不能为负";
                    // The wall must be thinner than the radius so the bore stays open. For
                    // example, diameter 100 with wall 50 fails because 100 >= 100.
                    if (c.WallThickness * 2 >= c.Diameter) return "wall_thickness 必须小于外径的一半";
                    return null;

                case Model3DFamily.Plate:
                    if (!c.HasOutline && !(c.Width > 0 && c.Length > 0))
                        return "需要 outline_points 轮廓（≥3 点），或 width×length 矩形";
                    return c.Thickness > 0 ? null : "需要 thickness（厚度）>0";

                case Model3DFamily.Sphere:
                    return c.Diameter > 0 ? null : "需要 diameter>0";

                case Model3DFamily.Tree:
                    if (c.Height <= 0) return "乔木需要 height（树高）>0";
                    if (c.Diameter <= 0) return "乔木需要 diameter（胸径）>0";
                    return c.CrownDiameter > 0 ? null : "乔木需要 crown_diameter（冠幅）>0";

                case Model3DFamily.Count:
                    return c.Width > 0 && c.Length > 0 && c.Height > 0 ? null : "需要 width>0、length>0、height>0（外包盒）";

                case Model3DFamily.Loft:
                    if (!c.HasOutline && !(c.Width > 0 && c.Length > 0))
                        return "放样体需要 outline_points 底面轮廓，或 width×length";
                    return c.Height > 0 ? null : "放样体需要 height（体高）>0";

                default:
                    return "未处理的几何族";
            }
        }

        /// <summary>造完体后的量（SI）。轴线矩形族的体积与面积已扣洞口。</summary>
        public static Model3DQuantities Compute(Model3DComponent c, Model3DKindSpec spec)
        {
            var q = new Model3DQuantities();
            // No validation happens here, so invalid sizes give zero or negative quantities rather
            // than an error.
            if (c == null || spec == null) return q;

            // s converts drawing units to metres, and s2 converts areas. For example, a 2000 × 500
            // mm rectangle with s = 0.001 gives 2 m × 0.5 m = 1 m².
            double s = c.Scale, s2 = s * s;
            // A quantity below 1 counts as one piece.
            int n = Math.Max(1, c.Quantity);
            double tall = c.VerticalSize * s;

            switch (spec.Family)
            {
                case Model3DFamily.Section:
                    double sectionArea = SectionArea(c) * s2;
                    double sectionPerimeter = SectionPerimeter(c) * s;
                    q.SectionArea = sectionArea;
                    q.Perimeter = sectionPerimeter;
                    // For example, a 400 × 400 mm column 3000 mm tall with n = 2 gives 0.16 m² × 3
                    // m × 2 = 0.96 m³ and a length of 6 m.
                    q.Volume = sectionArea * tall * n;
                    q.Length = tall * n;
                    // Width goes in as the horizontal size, Length as the height and the vertical
                    // size as the length. So Developed gives 2(w+l)×tall, and any basis not named
                    // in AreaFor returns the section area.
                    q.Area = AreaFor(spec.AreaBasis, c.Width * s, c.Length * s, tall, sectionPerimeter, sectionArea) * n;
                    break;

                case Model3DFamily.AxisRect:
                    double axisLen = c.AxisLength * s;
                    double axisWidth = c.Width * s;
                    double axisHeight = c.Height * s;
                    q.Length = axisLen * n;
                    q.Perimeter = AxisSectionPerimeter(c) * s;
                    q.SectionArea = AxisSectionArea(c) * s2;
                    // 洞口扣墙：面积扣洞口面积，体积扣 洞口面积×墙厚
                    double openA = c.OpeningArea * s2;
                    // For example, a wall 0.2 m wide and 3 m high along a 5 m axis with a 1.8 m²
                    // opening gives 0.6 × 5 − 1.8 × 0.2 = 2.64 m³ per piece.
                    q.Volume = Math.Max(0, q.SectionArea * axisLen - openA * axisWidth) * n;
                    // The opening face area is taken off once for each piece, but not from the
                    // projected or outline bases, which measure horizontal or sectional areas.
                    bool flatBasis = spec.AreaBasis == Model3DAreaBasis.Projected || spec.AreaBasis == Model3DAreaBasis.Outline;
                    // With the Face basis, the same wall gives 5 × 3 − 1.8 = 13.2 m² per piece;
                    // the Max keeps large openings from making the area negative.
                    q.Area = Math.Max(0, AreaFor(spec.AreaBasis, axisWidth, axisHeight, axisLen, q.Perimeter, q.SectionArea) - (flatBasis ? 0 : openA)) * n;
                    break;

                case Model3DFamily.AxisRing:
                    double ringLen = c.AxisLength * s;
                    double d = c.Diameter * s;
                    double inner = c.InnerDiameter * s;
                    q.Length = ringLen * n;
                    q.Perimeter = Math.PI * d;
                    // The section is an annulus. For example, d = 0.1 m and inner = 0.09 m give
                    // π(0.01 − 0.0081)/4 ≈ 0.001492 m².
                    q.SectionArea = Math.PI * (d * d - inner * inner) / 4d;
                    q.Volume = q.SectionArea * ringLen * n;
                    // The outer diameter is passed as both the horizontal size and the height, so
                    // Lateral gives πd × axis length.
                    q.Area = AreaFor(spec.AreaBasis, d, d, ringLen, q.Perimeter, q.SectionArea) * n;
                    break;

                case Model3DFamily.Plate:
                    // Plates leave Length at zero, so a bill unit of m picks 0 for them.
                    double pArea = OutlineArea(c) * s2;
                    double pPerimeter = OutlinePerimeter(c) * s;
                    q.Area = pArea * n;
                    q.Perimeter = pPerimeter;
                    q.Volume = pArea * tall * n;
                    break;

                case Model3DFamily.Sphere:
                    // CrownDiameter, when set, takes priority over Diameter. For example, d = 1 m
                    // gives a surface of 3.1416 m² and a volume of 0.5236 m³ per piece.
                    double sd = (c.CrownDiameter > 0 ? c.CrownDiameter : c.Diameter) * s;
                    q.Area = Math.PI * sd * sd * n;
                    q.Volume = Math.PI * sd * sd * sd / 6d * n;
                    q.Perimeter = Math.PI * sd;
                    q.SectionArea = Math.PI * sd * sd / 4d;
                    break;

                case Model3DFamily.Tree:
                    double trunk = c.Diameter * s, crown = c.CrownDiameter * s, th = c.Height * s;
                    // 圆柱主干 + 球形树冠折减（简化体量）
                    double trunkVol = Math.PI * trunk * trunk / 4d * (th * 0.65);
                    double crownVol = Math.PI * crown * crown * crown / 6d * 0.6;
                    q.Volume = (trunkVol + crownVol) * n;
                    q.Area = Math.PI * crown * crown / 4d * n; // 水平投影（冠幅）
                    q.SectionArea = Math.PI * trunk * trunk / 4d;
                    q.Perimeter = Math.PI * crown; // 水平投影冠周
                    break;

                case Model3DFamily.Count:
                    double w = c.Width * s, l = c.Length * s, h = c.Height * s;
                    // The bounding box gives the volume. Length stays zero, so counted items are
                    // normally billed by piece.
                    q.Volume = w * l * h * n;
                    q.Area = w * l * n; // 底面积
                    q.SectionArea = w * l; // 平面投影 宽×长
                    q.Perimeter = 2 * (w + l);
                    break;

                case Model3DFamily.Loft:
                    // 底面轮廓（可带洞心：围墙宝瓶等）
                    double baseArea = OutlineArea(c) * s2;
                    // A TopScale of zero or less falls back to 0.55. The top and mid-height areas
                    // scale with the square of the linear ratio.
                    double topRatio = c.TopScale <= 0 ? 0.55 : c.TopScale;
                    double mid = (1 + topRatio) / 2;
                    double topArea = baseArea * topRatio * topRatio;
                    double midArea = baseArea * mid * mid;
                    double h2 = c.Height * s;
                    q.SectionArea = baseArea;
                    q.Perimeter = OutlinePerimeter(c) * s;
                    // For example, base 4 m², ratio 0.5 (top 1 m², mid 2.25 m²) and height 2 m
                    // give 2/6 × (4 + 9 + 1) ≈ 4.667 m³.
                    q.Volume = h2 / 6d * (baseArea + 4 * midArea + topArea) * n; // 拟柱体·辛普森
                    q.Area = baseArea * n; // 底面积（不扣洞、组价约定）
                    q.Length = h2 * n;
                    break;
            }

            // Count is set for every family, including one the switch does not handle, which
            // otherwise keeps all-zero quantities.
            q.Count = n;
            return q;
        }

        /// <summary>按面积口径取面积。</summary>
        static double AreaFor(Model3DAreaBasis basis, double horizontal, double height, double length, double perimeter, double sectionArea)
            => basis == Model3DAreaBasis.Developed ? 2 * (horizontal + height) * length
             : basis == Model3DAreaBasis.Face ? length * height
             : basis == Model3DAreaBasis.Lateral ? perimeter * length
             : basis == Model3DAreaBasis.Surface ? perimeter * length // 挖方侧壁 = 周长×深
             : basis == Model3DAreaBasis.Projected ? length * horizontal // 墙体水平投影 = 长×宽（模型中心线×墙厚）
             : sectionArea; // planform

        /// <summary>轴线构件的断面积（图形单位，未乘 unit 系数）。</summary>
        public static double AxisSectionArea(Model3DComponent c)
        {
            // The checks run in order: circle, then arch, then hollow rectangle, then solid
            // rectangle. For example, an arch of width 2 and height 3 gives r = 1 and a straight
            // part of 2, so the area is 2 × 2 + π/2 ≈ 5.571.
            if (c == null) return 0;
            if (IsCircle(c)) return Math.PI * c.Diameter * c.Diameter / 4d;
            if (string.Equals(c.SectionShape, "arch", StringComparison.OrdinalIgnoreCase))
            {
                double rr = c.Width / 2, cyl = Math.Max(0, c.Height - rr);
                return c.Width * cyl + Math.PI * rr * rr / 2;
            }
            if (c.WallThickness > 0)
            {
                // 外包尺寸 − 内孔尺寸（空心矩形截面）
                double iw = Math.Max(0, c.Width - 2 * c.WallThickness);
                // The inner sizes are clamped at zero, so a wall thicker than half a side yields
                // the full solid rectangle.
                double ih = Math.Max(0, c.Height - 2 * c.WallThickness);
                return c.Width * c.Height - iw * ih;
            }
            return c.Width * c.Height;
        }

        /// <summary>
        /// The arch perimeter counts the two straight sides and the half-circle but not the bottom
        /// edge. A hollow rectangle uses its outer perimeter only.
        /// </summary>
        public static double AxisSectionPerimeter(Model3DComponent c)
        {
            if (c == null) return 0;
            if (IsCircle(c)) return Math.PI * c.Diameter;
            if (string.Equals(c.SectionShape, "arch", StringComparison.OrdinalIgnoreCase))
            {
                double rr = c.Width / 2, cyl = Math.Max(0, c.Height - rr);
                return 2 * cyl + Math.PI * rr;
            }
            return 2 * (c.Width + c.Height);
        }

        /// <summary>
        /// The shape name is compared ignoring case.
        /// </summary>
        public static bool IsCircle(Model3DComponent c) => c != null
            && (string.Equals(c.SectionShape, "circle", StringComparison.OrdinalIgnoreCase) || c.Diameter > 0);

        /// <summary>
        /// A circle takes priority over an outline, and an outline over the Width × Length
        /// rectangle.
        /// </summary>
        public static double SectionArea(Model3DComponent c)
        {
            if (c == null) return 0;
            if (IsCircle(c)) return Math.PI * c.Diameter * c.Diameter / 4d;
            if (c.HasOutline) return PolygonArea(c.OutlinePoints);
            return c.Width * c.Length;
        }

        public static double SectionPerimeter(Model3DComponent c)
        {
            if (c == null) return 0;
            if (IsCircle(c)) return Math.PI * c.Diameter;
            if (c.HasOutline) return PolygonPerimeter(c.OutlinePoints);
            return 2 * (c.Width + c.Length);
        }

        /// <summary>
        /// An outline takes priority over the Width × Length rectangle; there is no circle case
        /// here.
        /// </summary>
        public static double OutlineArea(Model3DComponent c)
            => c == null ? 0 : (c.HasOutline ? PolygonArea(c.OutlinePoints) : c.Width * c.Length);

        public static double OutlinePerimeter(Model3DComponent c)
            => c == null ? 0 : (c.HasOutline ? PolygonPerimeter(c.OutlinePoints) : 2 * (c.Width + c.Length));

        /// <summary>
        /// This is the shoelace formula. The modulo closes the polygon from the last point back to
        /// the first, and Abs makes the point order irrelevant. Null or short points drop the edges
        /// touching them. For example, (0,0), (2,0), (2,1), (0,1) gives 2.
        /// </summary>
        public static double PolygonArea(List<double[]> points)
        {
            if (points == null || points.Count < 3) return 0;
            double s = 0;
            for (int i = 0; i < points.Count; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Count];
                if (a == null || b == null || a.Length < 2 || b.Length < 2) continue;
                s += a[0] * b[1] - b[0] * a[1];
            }
            return Math.Abs(s) / 2d;
        }

        /// <summary>
        /// The closing edge is included, so two points 3 apart give 6.
        /// </summary>
        public static double PolygonPerimeter(List<double[]> points)
        {
            if (points == null || points.Count < 2) return 0;
            double s = 0;
            for (int i = 0; i < points.Count; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Count];
                if (a == null || b == null || a.Length < 2 || b.Length < 2) continue;
                s += Math.Sqrt((b[0] - a[0]) * (b[0] - a[0]) + (b[1] - a[1]) * (b[1] - a[1]));
            }
            return s;
        }

        /// <summary>从 <see cref="Model3DQuantities"/> 按清单单位挑出量（画图返回/报表兜底用）。</summary>
        public static double QuantityFor(Model3DQuantities q, string unit)
        {
            // Units are normalised by trimming, lower-casing, turning superscript ² and ³ into
            // digits, and mapping the Chinese square and cubic metre names to m2 and m3. For
            // example, "M²" becomes "m2" and picks Area, while a null or unknown unit falls back
            // to Count.
            string u = (unit ?? string.Empty).Trim().ToLowerInvariant()
                .Replace("²", "2").Replace("³", "3")
                .Replace("平方米", "m2").Replace("立方米", "m3");
            switch (u)
            {
                case "延长米": case "延米": case "m": case "米": return q.Length;
                case "m2": case "平米": return q.Area;
                case "m3": case "方": return q.Volume;
                default: return q.Count; // 台/座/株/樘/个
            }
        }

        /// <summary>按清单单位给该取几位小数：m、m²、m³ 取 3 位，其余（台/座/株等件数）取 0 位。</summary>
        public static int DecimalsFor(string unit)
        {
            // Length, area and volume units, in ASCII form or as the Chinese names that QuantityFor
            // accepts, get 3 decimals; any other unit rounds to 0 decimals.
            string u = (unit ?? string.Empty).Trim().ToLowerInvariant().Replace("²", "2").Replace("³", "3")
                .Replace("平方米", "m2").Replace("立方米", "m3");
            // For example, "m³" gives 3, while a piece unit or an empty unit gives 0.
            return (u == "m" || u == "m2" || u == "m3" || u == "延长米" || u == "延米" || u == "米"
                || u == "平米" || u == "方") ? 3 : 0;
        }
    }
}
