/*
 * Computes construction quantities for parametric 3D components and gathers them into bill lines
 * with one traceable detail per component. Build walks the items twice. The first pass sums
 * hosted-accessory lengths per host code. The second pass resolves each component's kind with
 * Find, screens it through Validate, asks the itemFor delegate for a bill rule, then calls Compute
 * and QuantityFor to pick the length, area, volume or count that matches the item unit. Compute
 * dispatches on the geometry family. It multiplies lengths by the component Scale, areas by its
 * square, and totals by the copy count. Derived items, notes and per-kind totals are collected
 * along the way, and every line and detail comes out of one TakeoffAccumulator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>
/// 3D 建模到工程量的"几何→量"纯数学通路（design/3D_AXIS_MODELING.md 阶段 E）。
/// 给 AI 的是构件数据（棍子/轴线/轮廓/竖向尺寸）和用途；体积面积按主流构件
/// 计算规则由引擎从几何算出来，AI 既不用建实体也不用定义积分规则 —— 换作业
/// 类型只需换 kinds.json 里的规则条。无 CAD 依赖。
///
/// 几何族（开放集合的 9 族能力，design/3D_KIND_IMMUNITY.md）：
///   Section   截面拉伸：圆、矩形或配轮廓点截面沿高度拉伸（柱、墙体截面、板-由 Width×Length 给）
///   AxisRect  轴线扫掠：矩形截面沿水平轴线拉伸（梁、圈梁）
///   AxisRing  轴线环带扫掠：外径−内径圆环沿轴线拉伸（圆柱形保温）
///   Plate     板/面拉伸：厚度拉伸，面优先由轮廓点给（散水、楼地面）
///   Sphere    简化包络：球/冠幅圆（乔木树冠）
///   Tree      复合辅助量：树干圆柱 + 树冠包络（无标准算法时的最保守估算）
///   Count     整件计数：高度×宽度×长度包络（不规则石 / 门窗樘 / 基座）
///   Panel     复杂门窗：高度×宽度为洞口，框料与玻璃/扇板按厚度累成体积，面积取洞口
///   Loft      截面放样：底面轮廓与缩放顶面截面线性过渡（过渡段/收口）
/// </summary>
public static class Model3DMath {
    /// <summary>
    /// 构件拉伸高度：显式取动作 > 按种类取（板/面的拉伸是厚度，其余取高度）。
    /// </summary>
    public static double ResolveExtrudeHeight(Model3DComponent c, Model3DKindSpec spec) {
        if (c is null) return 0;
        // An explicit ExtrudeHeight in the spec wins over the family default, and a null spec
        // falls to the default branch and reads Height. Example: a Plate kind with no override
        // extrudes by Thickness, while every other family extrudes by Height.
        switch (spec?.ExtrudeHeight ?? Model3DExtrudeHeight.Height) {
            case Model3DExtrudeHeight.Thickness: return c.Thickness;
            case Model3DExtrudeHeight.VerticalSize: return c.VerticalSize;
            case Model3DExtrudeHeight.AxisLength: return c.AxisLength;
            default: return spec?.Family == Model3DFamily.Plate ? c.Thickness : c.Height;
        }
    }

    /// <summary>报表导出四舍五入：极小数保留六位小数，避免 0.001 变 0（design/3D_KIND_IMMUNITY.md）。</summary>
    public static double RoundForReport(double value) {
        // Magnitudes strictly between 0 and 0.01 keep six decimals and everything else keeps
        // three, both rounding halves away from zero. For example, 0.0012345 becomes 0.001235
        // while 12.3456 becomes 12.346. Zero takes the three-decimal branch.
        var abs = Math.Abs(value);
        return abs > 0 && abs < 0.01
            ? Math.Round(value, 6, MidpointRounding.AwayFromZero)
            : Math.Round(value, 3, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// 建模返回前的几何合法性校验（阶段 J4）：把单位不认识、数量≤0、保温厚为负、
    /// 轮廓退化、缺必需几何等"能完成建模却会让工程量悄悄失真"的情况拦下
    /// （design/3D_KIND_IMMUNITY.md）。返回说明文字，null=合法。
    /// </summary>
    public static string? Validate(Model3DComponent c, Model3DKindSpec spec) {
        // Checks run in a fixed order and only the first failure is returned, so a component with
        // both a bad unit and zero quantity reports only the unit. The generic checks (unit,
        // quantity, insulation, outline) apply to every family before the family-specific ones.
        if (c is null) return "构件为空";
        if (spec is null) return $"未知构件类型「{c?.Kind}」";
        if (!Model3DComponent.TryUnitScale(c.Unit, out _)) {
            return $"unit 不认识「{c.Unit}」（可选 mm / cm / m / inch / feet，或 毫米/厘米/米）";
        }
        if (c.Quantity <= 0) return "quantity 必须 > 0";
        if (c.InsulationThickness < 0) return "insulation_thickness 不能为负（不需要保温就别填）";
        // Collinear, repeated or too few usable points give a shoelace area of at most 1e-9, and
        // this rejects the component in every family, including families that never read the
        // outline.
        if (c.HasOutline && PolygonArea(c.OutlinePoints) <= 1e-9) {
            return "outline_points 轮廓退化（面积≈0）：检查点是否共线或重复";
        }
        // The height is resolved through the same extrude rule Compute uses, so the family checks
        // test the dimension that will actually be extruded.
        var h = ResolveExtrudeHeight(c, spec);
        switch (spec.Family) {
            case Model3DFamily.Section:
                // A positive Diameter makes the section circular even when width, length or an
                // outline are also given, so the circle branch takes precedence over the other
                // two.
                if (IsCircle(c)) {
                    // The negated comparisons also reject NaN, which a plain less-or-equal test
                    // would let through.
                    if (!(c.Diameter > 0) || !(h > 0)) return "圆形截面需要 diameter>0 且竖向尺寸>0";
                } else if (c.HasOutline) {
                    if (!(h > 0)) return "多边形截面需要 outline_points（≥3 点）且竖向尺寸>0";
                } else if (!(c.Width > 0) || !(c.Length > 0) || !(h > 0)) {
                    return "矩形截面需要 width>0、length>0、竖向尺寸>0";
                }
                return null;
            case Model3DFamily.AxisRect:
                // A non-positive AxisLength is reported as missing axis endpoints.
                if (c.AxisLength <= 0) return "需要 start_point/end_point（轴线）";
                if (!(SectionWidthOf(c, spec) > 0) || !(h > 0)) {
                    return "需要截面宽>0、竖向尺寸>0";
                }
                return null;
            case Model3DFamily.AxisRing:
                if (c.AxisLength <= 0) return "需要 start_point/end_point（轴线）";
                if (c.Diameter <= 0) return "需要 diameter（外径）>0";
                if (c.WallThickness < 0) return "wall_thickness 不能为负";
                // The wall must be under half the outer diameter: a diameter of 0.2 allows any
                // wall thickness below 0.1. The extrude height is not checked for this family.
                if (c.WallThickness * 2 >= c.Diameter) return "wall_thickness 必须小于外径的一半";
                return null;
            case Model3DFamily.Plate:
                // A plate needs either an outline or both rectangle sides; the thickness then
                // comes through the resolved extrude height.
                if (!c.HasOutline && (!(c.Width > 0) || !(c.Length > 0))) {
                    return "需要 outline_points 轮廓（≥3 点），或 width×length 矩形";
                }
                if (!(h > 0)) return "需要 thickness（厚度）>0";
                return null;
            case Model3DFamily.Sphere:
                if (!(c.Diameter > 0)) return "需要 diameter>0";
                return null;
            // All three sizes are required because Compute builds both the trunk cylinder and the
            // crown envelope from them.
            case Model3DFamily.Tree:
                if (c.Height <= 0) return "乔木需要 height（树高）>0";
                if (c.Diameter <= 0) return "乔木需要 diameter（胸径）>0";
                if (!(c.CrownDiameter > 0)) return "乔木需要 crown_diameter（冠幅）>0";
                return null;
            case Model3DFamily.Count:
                // The bounding box reads Height directly rather than the resolved extrude height.
                if (!(c.Width > 0) || !(c.Length > 0) || !(c.Height > 0)) {
                    return "需要 width>0、length>0、height>0（外包盒）";
                }
                return null;
            case Model3DFamily.Panel:
                // For openings, Length carries the wall depth that Compute multiplies into the
                // frame volume.
                if (c.Width <= 0 || c.Height <= 0) return "门窗口需要 width（洞口宽）>0、height（洞口高）>0";
                if (!(c.Length > 0)) return "门窗口需要 length（墙厚）>0";
                return null;
            case Model3DFamily.Loft:
                if (!c.HasOutline && (!(c.Width > 0) || !(c.Length > 0))) {
                    return "放样体需要 outline_points 底面轮廓，或 width×length";
                }
                // Loft height is read from Height directly, not through ResolveExtrudeHeight.
                if (!(c.Height > 0)) return "放样体需要 height（体高）>0";
                return null;
            default:
                // A family value with no case is reported instead of silently producing zero
                // quantities.
                return "未处理的几何族";
        }
    }

    /// <summary>单个构件的几何 → 工程量。</summary>
    public static Model3DQuantities Compute(Model3DComponent c, Model3DKindSpec spec) {
        // A null component or spec returns the all-zero result, with Count still zero because the
        // copy line below is skipped.
        var result = new Model3DQuantities();
        if (c is null || spec is null) {
            return result;
        }
        // Lengths are multiplied by Scale and areas by its square. With Scale 0.001, a 400 by 400
        // section becomes 0.4 by 0.4, giving an area of 0.16.
        var scale = c.Scale;
        var area2 = scale * scale;
        // A Quantity below 1 counts as one copy here, though Build never reaches this point with
        // such input because Validate rejects it first. Volume, Area, Length and Formwork are
        // multiplied by copies, while Perimeter and SectionArea stay per piece.
        var copies = Math.Max(1, c.Quantity);
        var extrude = ResolveExtrudeHeight(c, spec) * scale;

        switch (spec.Family) {
            case Model3DFamily.Section: {
                // Example: a 0.4 by 0.4 column, 3 high, with two copies gives section 0.16,
                // perimeter 1.6, volume 0.96 and Length 6. Under PerimeterTimesHeight the formwork
                // is 1.6 × 3 × 2 = 9.6.
                var sectionArea = SectionArea(c) * area2;
                var perimeter = SectionPerimeter(c) * scale;
                result.SectionArea = sectionArea;
                result.Perimeter = perimeter;
                result.Volume = sectionArea * extrude * copies;
                result.Length = extrude * copies;
                result.Formwork = Formwork(spec.FormworkBasis, new FormworkInput {
                    Perimeter = perimeter, Height = extrude, Area = sectionArea,
                }) * copies;
                // The scaled Width is passed as the width and the extrude height as the height;
                // the unit length is the extrude height, except that the Face basis (one
                // elevation) runs along the width, giving width × height.
                result.Area = AreaByBasis(spec.AreaBasis, c.Width * scale, extrude,
                    spec.AreaBasis == Model3DAreaBasis.Face ? c.Width * scale : extrude, perimeter, sectionArea) * copies;
                break;
            }
            case Model3DFamily.AxisRect: {
                var length = c.AxisLength * scale;
                var sectionWidth = SectionWidthOf(c, spec) * scale;
                // This is the scaled raw Height, not the resolved extrude height; the area basis
                // and formwork use it.
                var height = c.Height * scale;
                result.Length = length * copies;
                result.Perimeter = AxisSectionPerimeter(c, spec) * scale;
                result.SectionArea = AxisSectionArea(c, spec) * area2;
                var openingArea = c.OpeningArea * area2;
                // Openings are removed as opening area times section width, clamped at zero.
                // Example: a beam 0.2 wide, 0.5 high and 6 long with an opening of 1.0 gives 0.1 ×
                // 6 − 1.0 × 0.2 = 0.4.
                result.Volume = Math.Max(0, result.SectionArea * length - openingArea * sectionWidth) * copies;
                // The opening area is subtracted once from the area-basis result, which is also
                // clamped at zero; the projected and outline bases measure horizontal or sectional
                // areas, which a wall opening does not cut.
                var flatBasis = spec.AreaBasis == Model3DAreaBasis.Projected || spec.AreaBasis == Model3DAreaBasis.Outline;
                result.Area = Math.Max(0, AreaByBasis(spec.AreaBasis, sectionWidth, height, length,
                    result.Perimeter, result.SectionArea) - (flatBasis ? 0 : openingArea)) * copies;
                result.Formwork = Formwork(spec.FormworkBasis, new FormworkInput {
                    Length = length, Width = sectionWidth, Height = height, OpeningArea = openingArea,
                }) * copies;
                break;
            }
            case Model3DFamily.AxisRing: {
                var length = c.AxisLength * scale;
                var outer = c.Diameter * scale;
                var inner = c.InnerDiameter * scale;
                result.Length = length * copies;
                // Perimeter is the outer circumference, and the section is the annulus between the
                // outer and inner diameters. Outer 0.2 and inner 0.1 give π/4 × 0.03 ≈ 0.02356.
                result.Perimeter = Math.PI * outer;
                result.SectionArea = Math.PI / 4 * (outer * outer - inner * inner);
                result.Volume = result.SectionArea * length * copies;
                result.Area = AreaByBasis(spec.AreaBasis, outer, outer, length,
                    result.Perimeter, result.SectionArea) * copies;
                break;
            }
            case Model3DFamily.Plate: {
                // The outline takes precedence over width by length, and Diameter is never read
                // here. Example: a 2 by 3 rectangle, 0.1 thick, gives area 6 and volume 0.6 per
                // copy.
                var area = OutlineArea(c) * area2;
                var perimeter = OutlinePerimeter(c) * scale;
                result.Area = area * copies;
                result.Perimeter = perimeter;
                result.Volume = area * extrude * copies;
                result.Formwork = Formwork(spec.FormworkBasis, new FormworkInput {
                    Area = area, Perimeter = perimeter, Thickness = extrude,
                }) * copies;
                break;
            }
            case Model3DFamily.Sphere: {
                // CrownDiameter is used when positive, otherwise Diameter. Area is the full sphere
                // surface πd² and volume is πd³/6, so d = 2 gives an area of 12.566 and a volume
                // of 4.189.
                var diameter = (c.CrownDiameter > 0 ? c.CrownDiameter : c.Diameter) * scale;
                result.Area = Math.PI * diameter * diameter * copies;
                result.Volume = Math.PI * diameter * diameter * diameter / 6 * copies;
                result.Perimeter = Math.PI * diameter;
                result.SectionArea = Math.PI * diameter * diameter / 4;
                break;
            }
            case Model3DFamily.Tree: {
                var trunkDiameter = c.Diameter * scale;
                var crownDiameter = c.CrownDiameter * scale;
                // The trunk is a cylinder of Diameter over 0.65 of the height, and the crown adds
                // 0.6 of a sphere of the crown diameter; Area is the crown's plan circle. Example:
                // height 5, diameter 0.2 and crown 3 give 0.102 + 8.482 ≈ 8.584.
                var trunkHeight = c.Height * scale * 0.65;
                var volume = Math.PI * trunkDiameter * trunkDiameter / 4 * trunkHeight
                    + Math.PI * crownDiameter * crownDiameter * crownDiameter / 6 * 0.6;
                result.Volume = volume * copies;
                result.Area = Math.PI * crownDiameter * crownDiameter / 4 * copies;
                result.SectionArea = Math.PI * trunkDiameter * trunkDiameter / 4;
                result.Perimeter = Math.PI * crownDiameter;
                break;
            }
            case Model3DFamily.Count: {
                var width = c.Width * scale;
                var length = c.Length * scale;
                var height = c.Height * scale;
                result.Volume = width * length * height * copies;
                // The Face basis reports one elevation (width by height); every other basis
                // reports the plan (width by length).
                result.Area = spec.AreaBasis == Model3DAreaBasis.Face
                    ? width * height * copies
                    : width * length * copies;
                result.SectionArea = width * length;
                result.Perimeter = 2 * (width + length);
                break;
            }
            case Model3DFamily.Panel: {
                var width = c.Width * scale;
                var height = c.Height * scale;
                var depth = c.Length * scale;
                // Frame, leaf and glass sizes are given in millimetres and are converted by
                // dividing by 1000, not by the component Scale.
                var frameWidth = spec.PanelFrameWidthMillimeter / 1000.0;
                var leafThickness = spec.PanelLeafThicknessMillimeter / 1000.0;
                var glassThickness = spec.PanelGlassThicknessMillimeter / 1000.0;
                // 不变量：不能有负洞口（框宽超过半短边就钳到短边一半、内板剩 0）。
                frameWidth = Math.Min(frameWidth, Math.Min(width, height) / 2 - 1e-6);
                // The 1e-6 margin keeps the inner opening strictly positive, and any negative
                // clamp result is raised to 0.
                if (frameWidth < 0) frameWidth = 0;
                var hasGlass = spec.Infill == Model3DPanelInfill.Glass;
                var innerWidth = Math.Max(0, width - 2 * frameWidth);
                // Glass infill gets a top and a bottom frame member, so the inner height loses two
                // frame widths; other infills lose one and count a single horizontal member in the
                // frame volume.
                var innerHeight = Math.Max(0, height - frameWidth - (hasGlass ? frameWidth : 0));
                var framePerimeterVolume = (2 * frameWidth * height + ((hasGlass ? 2 : 1) * innerWidth * frameWidth)) * depth;
                var insertThickness = spec.Infill == Model3DPanelInfill.Glass
                    ? glassThickness
                    : spec.Infill == Model3DPanelInfill.Leaf ? leafThickness : 0;
                // Example: a 1.0 by 2.0 glazed opening with a 50 mm frame, 6 mm glass and depth
                // 0.2 has an inner opening of 0.9 by 1.9. The frame is (0.2 + 0.09) × 0.2 = 0.058
                // and the glass is 0.9 × 1.9 × 0.006 = 0.01026. An infill that is neither glass
                // nor leaf adds no insert volume.
                var insertVolume = innerWidth * innerHeight * insertThickness;
                result.Volume = (framePerimeterVolume + insertVolume) * copies;
                // Area, perimeter and section always describe the whole opening, regardless of the
                // frame width.
                result.Area = width * height * copies;
                result.Perimeter = 2 * (width + height);
                result.SectionArea = width * height;
                result.Length = depth * copies;
                break;
            }
            case Model3DFamily.Loft: {
                var baseArea = OutlineArea(c) * area2;
                // A non-positive TopScale falls back to 0.55. The volume follows the prismoidal
                // rule h/6 × (bottom + 4 × middle + top), where topSection holds the mid-height
                // area at the averaged scale and baseSection holds the top area. Example: base 1,
                // height 2 and TopScale 0.55 give a middle scale of 0.775 and 2/6 × (1 + 2.4025 +
                // 0.3025) = 1.235.
                var topScale = c.TopScale <= 0 ? 0.55 : c.TopScale;
                var middleScale = (1 + topScale) / 2;
                var baseSection = baseArea * topScale * topScale;
                var topSection = baseArea * middleScale * middleScale;
                var loftHeight = c.Height * scale;
                result.SectionArea = baseArea;
                result.Perimeter = OutlinePerimeter(c) * scale;
                result.Volume = loftHeight / 6 * (baseArea + 4 * topSection + baseSection) * copies;
                result.Area = baseArea * copies;
                result.Length = loftHeight * copies;
                break;
            }
        }
        // Count is set to the copy count for every family that passed the null check.
        result.Count = copies;

        return result;
    }

    /// <summary>
    /// Developed is the rectangle girth times the unit length, Face is one elevation, Lateral and
    /// Surface use the supplied perimeter, and Projected is the plan strip. Any other basis falls
    /// back to the section area with no length factor.
    /// </summary>
    private static double AreaByBasis(Model3DAreaBasis basis, double width, double height,
        double unitLength, double perimeter, double sectionArea) => basis switch {
            Model3DAreaBasis.Developed => 2 * (width + height) * unitLength,
            Model3DAreaBasis.Face => unitLength * height,
            Model3DAreaBasis.Lateral or Model3DAreaBasis.Surface => perimeter * unitLength,
            Model3DAreaBasis.Projected => unitLength * width,
            _ => sectionArea,
        };

    /// <summary>矩形截面的边数据口径取值（沿轴长度/周长/模板基长共用）。</summary>
    public static double SectionWidthOf(Model3DComponent c, Model3DKindSpec spec) =>
        c is null ? 0 : spec?.SectionWidth == Model3DSectionWidth.Thickness ? c.Thickness : c.Width;

    /// <summary>轴线型截面面积：圆 / 矩形 / 弧形；带壁厚时为外框减内框。</summary>
    public static double AxisSectionArea(Model3DComponent c) => AxisSectionArea(c, null);

    public static double AxisSectionArea(Model3DComponent c, Model3DKindSpec spec) {
        if (c is null) return 0;
        var width = SectionWidthOf(c, spec);
        // The circle test comes first, so a positive diameter overrides both the arch shape and
        // the wall thickness.
        if (IsCircle(c)) return Math.PI * c.Diameter * c.Diameter / 4;
        if (string.Equals(c.SectionShape, "arch", StringComparison.OrdinalIgnoreCase)) {
            // arch = 方框 + 半圆顶：width×(height − w/2) + π·(w/2)² / 2。
            // 带壁厚时为空心拱：外框面积减内框面积。
            var ArchArea = (double w, double i) => {
                // Example: width 2 and height 3 give radius 1, a straight part of 2, and an area
                // of 4 + π/2 ≈ 5.571. A height at or below half the width leaves only the half
                // disc.
                var r = w / 2;
                var rect = Math.Max(0, i - r); // 矩形部分高度（弧起始约在尺寸线>w/2 处）
                return w * rect + Math.PI * r * r / 2;
            };
            if (c.WallThickness > 0) {
                // The inner arch loses a wall from each side but only one wall from the height,
                // and the difference is clamped at zero.
                var innerWidth = Math.Max(0, width - 2 * c.WallThickness);
                var innerHeight = Math.Max(0, c.Height - c.WallThickness);
                return Math.Max(0, ArchArea(width, c.Height) - ArchArea(innerWidth, innerHeight));
            }
            return ArchArea(width, c.Height);
        }
        if (c.WallThickness > 0) {
            var innerWidth = Math.Max(0, width - 2 * c.WallThickness);
            // A hollow rectangle loses a wall on all four sides. Width 0.4, height 0.6 and wall
            // 0.05 give 0.24 − 0.3 × 0.5 = 0.09.
            var innerHeight = Math.Max(0, c.Height - 2 * c.WallThickness);
            return width * c.Height - innerWidth * innerHeight;
        }
        return width * c.Height;
    }

    /// <summary>轴线型截面外周长（弧形顶外弧用半圆周长近似）。</summary>
    public static double AxisSectionPerimeter(Model3DComponent c) => AxisSectionPerimeter(c, null);

    public static double AxisSectionPerimeter(Model3DComponent c, Model3DKindSpec spec) {
        if (c is null) return 0;
        var width = SectionWidthOf(c, spec);
        if (IsCircle(c)) return Math.PI * c.Diameter;
        if (string.Equals(c.SectionShape, "arch", StringComparison.OrdinalIgnoreCase)) {
            // arch = 方框 + 半圆顶：周长 = 2·rect(墙段) + π·(w/2)。
            var r = width / 2;
            // The perimeter sums the two straight sides and the half circle, ignoring wall
            // thickness. Width 2 and height 3 give 2 × 2 + π ≈ 7.142.
            var rect = Math.Max(0, c.Height - r);
            return 2 * rect + Math.PI * r;
        }
        // A rectangle reports its outer girth even when it has a wall thickness.
        return 2 * (width + c.Height);
    }

    /// <summary>构件是否按圆截面计算（显式圆形，或只给了直径的简易轴线杆按圆截面算）。</summary>
    public static bool IsCircle(Model3DComponent c) =>
        c is not null && (string.Equals(c.SectionShape, "circle", StringComparison.OrdinalIgnoreCase) || c.Diameter > 0);

    /// <summary>模板量按 spec 的 formworkBasis 公式。</summary>
    public static double Formwork(Model3DFormworkBasis basis, in FormworkInput i) => basis switch {
        Model3DFormworkBasis.PerimeterTimesHeight => i.Perimeter * i.Height,
        Model3DFormworkBasis.TwoHeightPlusWidthTimesLength => (2 * i.Height + i.Width) * i.Length,
        Model3DFormworkBasis.TwoHeightTimesLength => 2 * i.Height * i.Length,
        Model3DFormworkBasis.TwoSidesMinusOpenings => Math.Max(0, 2 * i.Length * i.Height - 2 * i.OpeningArea),
        Model3DFormworkBasis.PlateArea => i.Area,
        Model3DFormworkBasis.PerimeterTimesThickness => i.Perimeter * i.Thickness,
        Model3DFormworkBasis.LateralArea => i.LateralArea,
        _ => 0,
    };

    /// <summary>截面积（圆 / 轮廓 / 矩形）。</summary>
    public static double SectionArea(Model3DComponent c) {
        // Precedence is circle, then outline, then width by length. Results are in raw component
        // units, and Compute applies the scale.
        if (c is null) return 0;
        if (IsCircle(c)) return Math.PI * c.Diameter * c.Diameter / 4;
        if (c.HasOutline) return PolygonArea(c.OutlinePoints);
        return c.Width * c.Length;
    }

    /// <summary>截面周长（圆 / 轮廓 / 矩形）。</summary>
    public static double SectionPerimeter(Model3DComponent c) {
        if (c is null) return 0;
        if (IsCircle(c)) return Math.PI * c.Diameter;
        if (c.HasOutline) return PolygonPerimeter(c.OutlinePoints);
        return 2 * (c.Width + c.Length);
    }

    /// <summary>底面积（轮廓 / 矩形）。</summary>
    public static double OutlineArea(Model3DComponent c) {
        // Unlike SectionArea, a diameter is ignored here; only the outline or width by length
        // counts.
        if (c is null) return 0;
        return c.HasOutline ? PolygonArea(c.OutlinePoints) : c.Width * c.Length;
    }

    /// <summary>底边周长（轮廓 / 矩形）。</summary>
    public static double OutlinePerimeter(Model3DComponent c) {
        if (c is null) return 0;
        return c.HasOutline ? PolygonPerimeter(c.OutlinePoints) : 2 * (c.Width + c.Length);
    }

    /// <summary>多边形面积（鞋带公式，点 [0]=x [1]=y，按出现顺序首尾相连）。</summary>
    public static double PolygonArea(List<double[]> points) {
        // The shoelace sum's absolute value makes winding direction irrelevant. For points (0,0),
        // (2,0), (2,2), (0,2) the sum is 8, giving an area of 4.
        if (points is null || points.Count < 3) return 0;
        double sum = 0;
        for (var i = 0; i < points.Count; i++) {
            var a = points[i];
            var b = points[(i + 1) % points.Count];
            // A null or short point is skipped without linking its neighbours, so the edges
            // through it drop out of the sum.
            if (a is null || b is null || a.Length < 2 || b.Length < 2) continue;
            sum += a[0] * b[1] - b[0] * a[1];
        }
        return Math.Abs(sum) / 2;
    }

    /// <summary>多边形周长（首尾相连）。</summary>
    public static double PolygonPerimeter(List<double[]> points) {
        // The last point always connects back to the first, so two points count their segment
        // twice.
        if (points is null || points.Count < 2) return 0;
        double sum = 0;
        for (var i = 0; i < points.Count; i++) {
            var a = points[i];
            var b = points[(i + 1) % points.Count];
            if (a is null || b is null || a.Length < 2 || b.Length < 2) continue;
            sum += Math.Sqrt((b[0] - a[0]) * (b[0] - a[0]) + (b[1] - a[1]) * (b[1] - a[1]));
        }
        return sum;
    }

    /// <summary>按清单项单位取工程量（长度 / 面积 / 体积，其余按件数）。</summary>
    public static double QuantityFor(Model3DQuantities q, string unit) {
        // The unit is lower-cased and its superscripts and Chinese area or volume words are
        // folded, so "M³" and "立方米" both become "m3".
        var u = (unit ?? string.Empty).Trim().ToLowerInvariant().Replace("²", "2").Replace("³", "3")
            .Replace("平方米", "m2").Replace("立方米", "m3");
        // Any unit not listed, including blank, returns the piece count.
        return u switch {
            "延长米" or "延米" or "m" or "米" => q.Length,
            "m2" or "平米" => q.Area,
            "m3" or "方" => q.Volume,
            _ => q.Count,
        };
    }

    /// <summary>清单项量的显示小数位：按单位定分辨率（m³/m²/m 三位，其余取整）。</summary>
    public static int DecimalsFor(string unit) =>
        // The Chinese length, area and volume names that QuantityFor accepts get 3 decimals too.
        (unit ?? string.Empty).Trim().ToLowerInvariant().Replace("²", "2").Replace("³", "3")
            .Replace("平方米", "m2").Replace("立方米", "m3") switch {
            "m" or "m2" or "m3" or "延长米" or "延米" or "米" or "平米" or "方" => 3,
            _ => 0,
        };

    /// <summary>
    /// Members a basis does not read can stay at their default of 0; each Compute branch fills only
    /// the members its formwork bases need.
    /// </summary>
    public readonly struct FormworkInput {
        public double Length { get; init; }
        public double Width { get; init; }
        public double Height { get; init; }
        public double Thickness { get; init; }
        public double Area { get; init; }
        public double Perimeter { get; init; }
        public double OpeningArea { get; init; }
        public double LateralArea { get; init; }
    }
}

/// <summary>构件 → 清单项 映射。规则来自 rules.json 的 <c>"model"</c> 段。</summary>
public sealed class Model3DItemRule {
    /// <summary>构件类型（kind），不区分大小写匹配。</summary>
    public string? Kind { get; set; }

    /// <summary>清单项编码。</summary>
    public string? ItemCode { get; set; }

    /// <summary>清单项名称（仅作报表展示）。</summary>
    public string? ItemName { get; set; }

    /// <summary>工程量单位（缺省取 kind 定义里的单位）。</summary>
    public string? Unit { get; set; }

    /// <summary>
    /// 规格包含匹配（可选，按规格取项）：提供时该条只匹配规格文字含此子串
    /// 的构件，因此同一 kind 可拆成一组规则各取各项（如钢筋量=直钢筋项+弯钩钢筋项
    /// +箍筋弯钩项，design/3D_ALGO_OBSERVATIONS.md §4）。缺省（null）=不看规格。
    /// </summary>
    public string? SpecificationContains { get; set; }
}

/// <summary>带图层/句柄出处的建模构件（句柄由适配器从 CAD 对象填，不进 json）。</summary>
public sealed class Model3DItem {
    /// <summary>
    /// Build skips any item whose Component is null.
    /// </summary>
    public Model3DComponent Component { get; set; }
    public string Layer { get; set; } = string.Empty;
    /// <summary>
    /// The handle is copied into every detail produced for this component, including derived ones.
    /// </summary>
    public string Handle { get; set; } = string.Empty;
}

/// <summary>建模工程量结果。</summary>
public sealed class Model3DTakeoffResult {
    /// <summary>
    /// Lines hold the accumulator's per-item aggregates, and Details hold one entry per component
    /// and per derived item.
    /// </summary>
    public List<TakeoffLine> Lines { get; } = new();
    public List<TakeoffDetail> Details { get; } = new();

    /// <summary>按 kind 的量汇总（报表抬头用）。</summary>
    public Dictionary<string, double> VolumeByKind { get; } = new();
    /// <summary>
    /// Every kind-keyed total is keyed by the spec's Kind string with the default case-sensitive
    /// comparer.
    /// </summary>
    public Dictionary<string, double> AreaByKind { get; } = new();
    public Dictionary<string, double> LengthByKind { get; } = new();
    public Dictionary<string, int> CountByKind { get; } = new();

    /// <summary>没配 rules 映射或几何不合法的构件——提示建清单项接管（不阻断成品）。</summary>
    public List<string> Unmatched { get; } = new();

    /// <summary>说明：配件扣减、保温分层提示等，随报表一起写。</summary>
    public List<string> Notes { get; } = new();

    /// <summary>派生量按规则 key 汇总（J1，无 key 退 kind）。</summary>
    public Dictionary<string, double> DerivedByKey { get; } = new();
}

/// <summary>
/// 建模工程量的纯逻辑（阶段 E2）：构件 → 量，量按清单项同名聚合，
/// 每个构件一条出量明细（handle 可点）。无 CAD 依赖（design/3D_AXIS_MODELING.md）。
/// </summary>
public static class Model3DTakeoff {
    public static Model3DTakeoffResult Build(IEnumerable<Model3DItem> items, IReadOnlyList<Model3DKindSpec> specs,
        Func<Model3DComponent, Model3DItemRule?> itemFor) {
        var result = new Model3DTakeoffResult();
        var accumulator = new TakeoffAccumulator();
        // Items are listed once because they are walked twice: first for host deductions, then for
        // quantities.
        var all = items?.ToList() ?? new List<Model3DItem>();
        // 寄宿配件的长度扣给宿主（按 kind 的 DeductsHostLength 开关，design/3D_ALGO_OBSERVATIONS.md §1）
        var hostLengthDeduction = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // Deductions are summed per host code before any host is processed, so list order does not
        // matter. Accessories count even if their own validation or rule lookup later fails.
        foreach (var item in all) {
            var c = item?.Component;
            if (c is null || string.IsNullOrWhiteSpace(c.HostCode)) continue;
            var kind = Find(specs, c.Kind);
            if (kind is null || !kind.DeductsHostLength) continue;
            // 配件量 = 长度（无长度取直径）× 比例 × 数量（design/3D_ALGO_OBSERVATIONS.md §5.4）
            var deduct = c.Length > 0 ? c.Length : c.Diameter;
            if (deduct <= 0) continue;
            hostLengthDeduction.TryGetValue(c.HostCode!, out var acc);
            hostLengthDeduction[c.HostCode!] = acc + deduct * c.Scale * Math.Max(1, c.Quantity);
        }
        foreach (var item in all) {
            var c = item?.Component;
            if (c is null) continue;
            var kind = Find(specs, c.Kind);
            // Unknown kinds, invalid geometry and missing bill rules are reported in that order,
            // and each skips quantities, derived items and kind totals.
            if (kind is null) {
                result.Unmatched.Add($"{c.Code}：未知构件类型 {c.Kind}");
                continue;
            }
            var error = Model3DMath.Validate(c, kind);
            if (error is not null) {
                // 几何异常阻断后果，不静默偷换
                result.Unmatched.Add($"{c.Code}：{error}");
                continue;
            }
            // A null itemFor delegate leaves every valid component unmatched.
            var itemRule = itemFor?.Invoke(c);
            if (itemRule is null || string.IsNullOrWhiteSpace(itemRule.ItemCode)) {
                result.Unmatched.Add($"{c.Code}：{kind.Title}没有配清单项（在 rules.json 的 model 段加一条）");
                continue;
            }
            var q = Model3DMath.Compute(c, kind);
            // The rule's unit overrides the kind's default unit and decides which quantity
            // QuantityFor returns.
            var unit = string.IsNullOrWhiteSpace(itemRule.Unit) ? kind.Unit : itemRule.Unit!;
            var qty = Model3DMath.QuantityFor(q, unit);

            // 寄宿配件的长度扣宿主项
            if (unit.Trim().ToLowerInvariant() is "m" or "米" or "延长米" or "延米" && !string.IsNullOrWhiteSpace(c.Code) &&
                hostLengthDeduction.TryGetValue(c.Code!, out var deducted)) {
                var original = qty;
                qty = Math.Max(0, qty - deducted);
                if (qty < original) result.Notes.Add($"{c.Code} 扣配件占用 {Model3DJson.N(original - qty)} m");
            }

            var itemDecimals = Model3DMath.DecimalsFor(unit);
            // The accumulator receives the unrounded quantity, while the detail's Quantity is
            // rounded separately to the unit's decimals.
            accumulator.Add(itemRule.ItemCode!, itemRule.ItemName, unit, qty, itemDecimals, new TakeoffDetail {
                ItemCode = itemRule.ItemCode!,
                ItemName = itemRule.ItemName,
                Unit = unit,
                Quantity = Math.Round(qty, itemDecimals, MidpointRounding.AwayFromZero),
                Decimals = itemDecimals,
                Source = $"{c.Kind} {c.Code}",
                Handle = item.Handle,
                Layer = item.Layer ?? string.Empty,
                Kind = kind.Kind,
                Note = string.IsNullOrWhiteSpace(c.Specification) ? string.Empty : c.Specification!,
            });

            // 材料报告：按规则派生清单量。保温层、带模板的混凝土柱/墙等按条件增项
            // （design/3D_AXIS_MODELING.md，Model3DDerived.cs）
            foreach (var d in kind.Derived ?? Enumerable.Empty<Model3DDerivedSpec>()) {
                // Derived entries without an item code are skipped, Applies decides per component,
                // and values at or below 1e-9 produce no line.
                if (d is null || string.IsNullOrWhiteSpace(d.ItemCode)) continue;
                if (!Model3DDerived.Applies(d, c)) continue;
                var value = Model3DDerived.Value(c, kind, d.Kind);
                if (value <= 1e-9) continue;
                // A derived item without a unit is billed in m2, which also fixes its decimals.
                var dUnit = string.IsNullOrWhiteSpace(d.Unit) ? "m2" : d.Unit!;
                var dDecimals = Model3DMath.DecimalsFor(dUnit);
                var insT = c.InsulationThickness;
                accumulator.Add(d.ItemCode!, d.ItemName, dUnit, value, dDecimals, new TakeoffDetail {
                    ItemCode = d.ItemCode!,
                    ItemName = d.ItemName,
                    Unit = dUnit,
                    Quantity = Math.Round(value, dDecimals, MidpointRounding.AwayFromZero),
                    Decimals = dDecimals,
                    Source = $"{c.Kind} {c.Code}",
                    Handle = item.Handle,
                    Layer = item.Layer ?? string.Empty,
                    Kind = kind.Kind,
                    // 保温层明细备注保温厚度（design/3D_SCAFFOLD_METHODS.md §1.8）
                    Note = d.RequiresInsulation && insT > 0d ? $"δ={Model3DJson.N(insT)}mm"
                        : (string.IsNullOrWhiteSpace(c.Specification) ? string.Empty : c.Specification!),
                });
                // Derived totals are keyed by the rule key, or by the derived kind name when no
                // key is set.
                Add(result.DerivedByKey, d.Key ?? d.Kind.ToString(), value);
                // 保温层超分层施工厚度告警：本引擎按一层计
                if (d.Kind == Model3DDerivedKind.InsulationVolume && insT > 100d) {
                    result.Notes.Add($"{c.Code} 保温 δ={Model3DJson.N(insT)}mm > {Model3DJson.N(100)}mm，" +
                        $"规范要求分层施工（分层不改变总体积，但保护层面积需按层累加）");
                }
            }
            // Kind totals add Compute's raw figures, so they ignore host deductions and the bill
            // unit.
            Add(result.VolumeByKind, kind.Kind, q.Volume);
            Add(result.AreaByKind, kind.Kind, q.Area);
            Add(result.LengthByKind, kind.Kind, q.Length);
            Add(result.CountByKind, kind.Kind, q.Count);
        }

        // Lines and details are taken from the accumulator only after every item has been added.
        result.Lines.AddRange(accumulator.Build());
        result.Details.AddRange(accumulator.Details);
        return result;
    }

    /// <summary>找构件的清单项规则（支持规格取项）：先按 kind 匹配；配了
    /// SpecificationContains 的规则须规格文字含其中某个子串（`a|b` 交替写法）才命中，
    /// 命中子串最长者优先，同长取先出现的规则。无 SpecificationContains 的 kind
    /// 泛型规则作兜底（design/3D_KIND_IMMUNITY.md 开放集合）。</summary>
    public static Model3DItemRule? MatchRule(IEnumerable<Model3DItemRule> rules, Model3DComponent c) {
        // Example: for the specification "bent hook bar", a generic rule, a rule with "hook"
        // (length 4) and one with "bent hook|x" (length 9) resolve to the last one.
        if (rules is null || c is null) return null;
        Model3DItemRule? best = null;
        var bestScore = -1;
        var spec = c.Specification ?? string.Empty;
        foreach (var rule in rules) {
            if (rule is null || string.IsNullOrWhiteSpace(rule.ItemCode)) continue;
            if (!string.Equals(rule.Kind, c.Kind, StringComparison.OrdinalIgnoreCase)) continue;
            var contains = rule.SpecificationContains;
            if (string.IsNullOrWhiteSpace(contains)) {
                // Only the first generic rule is kept, and only while nothing has matched. Any
                // specific hit of length 1 or more outranks it.
                if (bestScore < 0) { best = rule; bestScore = 0; } // 泛型兜底规则（最低优先）
                continue;
            }
            var len = LongestContained(spec, contains);
            // The strict comparison keeps the earlier rule when two specific hits have equal
            // length.
            if (len > 0 && len > bestScore) { best = rule; bestScore = len; }
        }
        return best;
    }

    /// <summary>交替串里命中 spec 的最长长度（|分隔；0=均未命中）。</summary>
    private static int LongestContained(string spec, string alternatives) {
        // A blank specification never matches a specific rule, so only a generic rule can apply.
        if (string.IsNullOrWhiteSpace(spec) || string.IsNullOrWhiteSpace(alternatives)) return 0;
        var best = 0;
        foreach (var part in alternatives.Split('|')) {
            var needle = part.Trim();
            // Alternatives are trimmed, empty ones are ignored, and needles no longer than the
            // current best are skipped before searching, which is case-insensitive.
            if (needle.Length == 0 || needle.Length <= best) continue;
            if (spec.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) best = needle.Length;
        }
        return best;
    }

    /// <summary>按 kind 名查构件类型定义。</summary>
    public static Model3DKindSpec? Find(IReadOnlyList<Model3DKindSpec> specs, string kind) {
        if (specs is null || string.IsNullOrWhiteSpace(kind)) return null;
        // Only the requested name is normalised: "Ring-Beam" becomes "ring_beam". Spec kinds are
        // compared case-insensitively but otherwise as written, and the first match wins.
        var key = kind.Trim().ToLowerInvariant().Replace('-', '_').Replace(" ", "_");
        foreach (var spec in specs) {
            if (string.Equals(spec.Kind, key, StringComparison.OrdinalIgnoreCase)) return spec;
        }
        return null;
    }

    /// <summary>
    /// A missing key starts from zero.
    /// </summary>
    private static void Add(Dictionary<string, double> map, string key, double value) {
        map.TryGetValue(key, out var current);
        map[key] = current + value;
    }

    /// <summary>
    /// The integer overload holds the per-kind piece counts.
    /// </summary>
    private static void Add(Dictionary<string, int> map, string key, int value) {
        map.TryGetValue(key, out var current);
        map[key] = current + value;
    }
}
