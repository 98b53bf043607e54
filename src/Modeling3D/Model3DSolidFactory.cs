/*
 * Builds one AutoCAD solid from a component and its kind spec. Build checks the input, picks a
 * construction branch by spec.Family, shapes a profile region in local coordinates, then extrudes,
 * sweeps, lofts or creates a sphere, and moves the result into world coordinates with one matrix.
 * Each shape step goes through an OrWarn helper. That helper turns a null region or an AutoCAD
 * exception into a text entry in BuildResult.Warnings and returns null, so a branch either falls
 * back to a simpler shape or returns with no entity. Regions passed to Extrude are always disposed
 * by it, and temporary cutter or part solids are disposed after each boolean. The axis helpers at
 * the end derive start point, direction, azimuth and elevation for every linear member.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>
/// 把一个三维构件定义变成一张 AutoCAD 实体。
/// 造不出来的部分会退化成更简单的形体，并把原因写进 Warnings——
/// 不会悄悄留下一个 0 体积的「空图」。
///
/// 坐标约定：z 轴朝上；轴线沿构件起点→终点。任何实体先在局部坐标
/// 造好，最后用一张仿射矩阵一次性变到世界坐标（平移 × 绕 z 转方位角
/// × 绕 y 转仰角）。
/// </summary>
public static class Model3DSolidFactory
{
    /// <summary>构建结果。Warnings 是「为什么退化了」——评审链路要能传
    /// 报出来，不能只留一个 0 体积。</summary>
    public sealed class BuildResult
    {
        /// <summary>
        /// Null when the input check fails, the spec is missing, or the chosen shape could not be
        /// built; the caller then has only Warnings to go on.
        /// </summary>
        public Entity? Entity { get; set; }

        /// <summary>实体体积：取实体的 MassProperties 体积并按比例的三次方
        /// 换算；实体不是 Solid3d 或体积取不到时本字段保持 0。
        /// </summary>
        public double SolidVolume { get; set; }

        /// <summary>
        /// Entries are appended in the order the steps ran, so a fallback warning follows the
        /// warning of the step it replaced; one build can collect several.
        /// </summary>
        public List<string> Warnings { get; } = new();
    }

    /// <summary>
    /// 构建入口。spec 为空（未知构件类型）时交给调用方走占位路径。
    /// </summary>
    public static BuildResult Build(Model3DComponent component, Model3DKindSpec? spec)
    {
        var result = new BuildResult();
        // A missing spec stops here before any geometry is made, leaving Entity null and
        // SolidVolume 0.
        if (spec == null)
        {
            result.Warnings.Add("未知构件类型");
            return result;
        }

        // 输入守卫：形状不完整时直接返回带警告的结果
        var guard = Model3DMath.Validate(component, spec);
        // Validate returns a message when the shape is incomplete and null when building may
        // proceed; the message is passed through unchanged.
        if (guard != null)
        {
            result.Warnings.Add(guard);
            return result;
        }

        // 方位角按构件属性转——它是构件自己的属性。
        var headingRadians = component.RotationAngle * Math.PI / 180.0;

        // Each case either sets Entity and breaks, or returns early; the volume step after the
        // switch runs only for cases that break out.
        switch (spec.Family)
        {
            case Model3DFamily.Section:
            {
                // 拉伸高度取兜底链（见 ResolveExtrudeHeight）
                var height = Model3DMath.ResolveExtrudeHeight(component, spec);
                // SectionRegion may yield an H section, an outline, a circle or a rectangle; a
                // null here reaches ExtrudeOrWarn and becomes a warning.
                var region = SectionRegion(component);

                // 边坡按高递缩：收分 = 高 ÷ tan(边坡角)；顶面不够缩时
                // 底面取最小 1 的矩形
                var extrudeAngle = 0.0;
                // Tapering needs a slope above 0.01 degrees and a positive height. Example: height
                // 2 and slope 45° give tan 1 and an inset of 2, so a 10 × 8 footprint shrinks to 6
                // × 4, while a footprint 3 wide would reach −1 and is held at 1. The section
                // region is dropped and replaced by that shrunk rectangle centred on the local
                // origin, and the negated complement of the slope angle in radians becomes the
                // extrusion taper, so the sides widen back to the footprint at the top.
                if (spec.TaperFromSlope && component.SlopeAngle > 0.01 && height > 0)
                {
                    var inset = height / Math.Tan(component.SlopeAngle * Math.PI / 180.0);
                    var innerWidth = Math.Max(1.0, component.Width - 2 * inset);
                    var innerLength = Math.Max(1.0, component.Length - 2 * inset);
                    region?.Dispose();
                    region = RectRegion(-innerWidth / 2, -innerLength / 2, innerWidth, innerLength);
                    extrudeAngle = -(90.0 - component.SlopeAngle) * Math.PI / 180.0;
                }

                var solid = ExtrudeOrWarn(result, region, height, extrudeAngle);
                if (solid == null) return result;

                // Top-anchored kinds hang from TopElevation: top 10 with height 3 puts the base at
                // 7. Without TopElevation the expression reduces to BaseElevation (or 0), the same
                // as the bottom-anchored branch.
                var baseZ = spec.VerticalAnchor == Model3DVerticalAnchor.Top
                    ? (component.TopElevation ?? (component.BaseElevation ?? 0) + height) - height
                    : (component.BaseElevation ?? 0);

                // The heading rotation runs first, about the local origin; the displacement then
                // moves the solid to the origin point and base level.
                solid.TransformBy(
                    Matrix3d.Displacement(new Vector3d(component.OriginX, component.OriginY, baseZ))
                    * Matrix3d.Rotation(headingRadians, Vector3d.ZAxis, Point3d.Origin));
                result.Entity = solid;
                break;
            }

            case Model3DFamily.AxisRect:
            {
                // 拱涵有自己的形状（半圆拱 + 直墙），先判；折线逐段铺开合并
                if (string.Equals(component.SectionShape, "arch", StringComparison.OrdinalIgnoreCase))
                {
                    // With a path and a wall thickness the arch is shown solid; the warning is the
                    // only record that the quantities include a cavity.
                    if (component.HasPath && component.WallThickness > 0)
                        result.Warnings.Add("折线拱形只按解析式算空腔，几何显示为实心");
                    // A path builds one straight arch per segment and unites them; otherwise a
                    // single straight arch runs from the axis start along the axis.
                    var archSolid = component.HasPath
                        ? ArchAlongPathOrWarn(result, component)
                        : ArchStraightOrWarn(result, component);
                    if (archSolid == null) return result;
                    result.Entity = archSolid;
                    break;
                }

                // 钢构件按 H 截面挤出；截面参数不成立就退化成外包盒
                if (Model3DSolidFactory.IsHexSection(component))
                {
                    // HexRegion returns null when the section yields fewer than three valid
                    // vertices, which sends this branch on to the bounding-box fallback below with
                    // a warning.
                    var hex = HexRegion(component);
                    if (hex != null)
                    {
                        Solid3d? hexSolid;
                        if (component.HasPath)
                        {
                            // With a path the H profile is swept with no vertical offset, so the
                            // section centre follows the path points.
                            hexSolid = SweepOrWarn(result, hex, component, 0);
                        }
                        else
                        {
                            // Without a path the H profile is extruded along local z by the axis
                            // length, and AxisMatrixAlongZ turns local z onto the start→end axis.
                            hexSolid = ExtrudeOrWarn(result, hex, component.AxisLength, 0);
                            hexSolid?.TransformBy(AxisMatrixAlongZ(component));
                        }
                        if (hexSolid == null) return result;
                        result.Entity = hexSolid;
                        break;
                    }
                    result.Warnings.Add("H 截面参数不成立（翼缘厚/腹板宽超出范围），3D 退化为外包盒；重量仍按解析式算");
                }

                var axisLength = component.AxisLength;
                var sectionWidth = Model3DMath.SectionWidthOf(component, spec);

                // 截面高取拉伸高度兜底链；竖向锚点决定截面底相对轴线的偏移
                var sectionHeight = Model3DMath.ResolveExtrudeHeight(component, spec);
                // For a straight member the box lies along local x from 0 to the axis length and is
                // centred across local y; it is later extruded upward along local z, so AxisMatrix
                // (local x = axis) is the matching placement. For a path the section height × width
                // is swept; AxisMatrixAlongZ turns local −x up.
                var box = component.HasPath
                    ? RectRegion(-sectionHeight, -sectionWidth / 2, sectionHeight, sectionWidth)
                    : RectRegion(0, -sectionWidth / 2, axisLength, sectionWidth);
                // Offset of the section bottom from the axis: BaseLevel sits the section on the
                // axis, Inverted hangs it fully below, and any other anchor centres it. With a
                // height of 2 these give 0, −2 and −1.
                var bottom = spec.AxisAnchor == Model3DAxisAnchor.Bottom ? 0
                    : spec.AxisAnchor == Model3DAxisAnchor.Top ? -sectionHeight
                    : -sectionHeight / 2;

                Solid3d? pathSolid;
                if (component.HasPath)
                {
                    // The same bottom offset goes to the sweep, which applies it in world z after
                    // placing the profile at the path start.
                    pathSolid = SweepOrWarn(result, box, component, bottom);
                }
                else
                {
                    pathSolid = ExtrudeOrWarn(result, box, sectionHeight);
                    // The displacement on the left applies after AxisMatrix, so the bottom offset
                    // shifts the already placed solid along world z.
                    pathSolid?.TransformBy(
                        Matrix3d.Displacement(new Vector3d(0, 0, bottom)) * AxisMatrix(component));
                }
                if (pathSolid == null) return result;

                // 壁厚：外包框里挖掉内腔；挖空失败就按实心显示（算量仍按壁厚算）
                if (component.WallThickness > 0)
                {
                    if (component.HasPath)
                    {
                        result.Warnings.Add("折线箱涵只按解析式算空腔，几何显示为实心");
                    }
                    else
                    {
                        var thickness = component.WallThickness;
                        var innerWidth = sectionWidth - 2 * thickness;
                        var innerHeight = sectionHeight - 2 * thickness;
                        // The cavity keeps a wall on both sides, top and bottom: width 2, height
                        // 1.5 and wall 0.2 give an inner 1.6 × 1.1. If either inner size is not
                        // positive the member stays solid without a warning.
                        if (innerWidth > 1e-6 && innerHeight > 1e-6)
                        {
                            // The inner box spans the full axis length, so the subtraction opens
                            // both ends and leaves a tube rather than a closed box.
                            var innerBox = RectRegion(0, -innerWidth / 2, axisLength, innerWidth);
                            var innerSolid = ExtrudeOrWarn(result, innerBox, innerHeight);
                            if (innerSolid != null)
                            {
                                // Lifting by bottom + thickness leaves one wall thickness of floor
                                // under the cavity.
                                innerSolid.TransformBy(
                                    Matrix3d.Displacement(new Vector3d(0, 0, bottom + thickness)) * AxisMatrix(component));
                                try
                                {
                                    // BooleanOperation changes pathSolid in place; the cutter is
                                    // disposed in finally whether or not the subtraction
                                    // succeeded.
                                    pathSolid.BooleanOperation(BooleanOperationType.BoolSubtract, innerSolid);
                                }
                                catch (Exception ex)
                                {
                                    result.Warnings.Add($"箱涵内腔挖空失败（量仍按壁厚算）：{ex.Message}");
                                }
                                finally
                                {
                                    try { innerSolid.Dispose(); } catch { }
                                }
                            }
                        }
                    }
                }

                // Openings are cut after the cavity so they pass through the hollow walls; with a
                // path, CutOpenings only records a warning.
                CutOpenings(result, pathSolid, component, bottom, sectionWidth);
                result.Entity = pathSolid;
                break;
            }

            case Model3DFamily.AxisRing:
            {
                // Diameters are halved to radii; an inner radius at or below 1e-6 gives a solid
                // bar in both branches.
                var outerRadius = component.Diameter / 2;
                var innerRadius = component.InnerDiameter / 2;

                Solid3d? pipe;
                if (component.HasPath)
                {
                    // 沿设计管线扫掠；挖空与否取决于内径
                    pipe = SweepOrWarn(result, AnnulusRegion(outerRadius, innerRadius), component, 0);
                    if (pipe == null) return result;
                    result.Entity = pipe;
                    break;
                }

                var axisLength = component.AxisLength;
                // The circle is extruded along local z by the axis length, and the same
                // AxisMatrixAlongZ is reused for the inner cylinder so both share one axis.
                pipe = ExtrudeOrWarn(result, CircleRegion(outerRadius), axisLength);
                if (pipe == null) return result;

                var alongZ = AxisMatrixAlongZ(component);
                pipe.TransformBy(alongZ);

                // 有内径时挖内孔；失败就按实心管显示
                if (innerRadius > 1e-6)
                {
                    var innerPipe = ExtrudeOrWarn(result, CircleRegion(innerRadius), axisLength);
                    if (innerPipe != null)
                    {
                        try
                        {
                            // The inner cylinder is placed inside the try, so a failing transform
                            // is reported with the same warning as a failing subtraction.
                            innerPipe.TransformBy(alongZ);
                            pipe.BooleanOperation(BooleanOperationType.BoolSubtract, innerPipe);
                        }
                        catch (Exception ex)
                        {
                            result.Warnings.Add($"管壁挖空失败（按实心管显示，算量仍按壁厚算）：{ex.Message}");
                        }
                        finally
                        {
                            try { innerPipe.Dispose(); } catch { }
                        }
                    }
                }

                result.Entity = pipe;
                break;
            }

            case Model3DFamily.Plate:
            {
                // 板状构件：轮廓优先、否则外包矩形；按厚度拉伸，顶面对齐顶标高
                var thickness = spec.ExtrudeHeight == Model3DExtrudeHeight.Thickness
                    ? component.Thickness
                    : Model3DMath.ResolveExtrudeHeight(component, spec);
                // Outline points are used as given, and the whole slab is then shifted by
                // OriginX/OriginY, so outline coordinates are relative to the origin; slabs get no
                // heading rotation.
                var region = component.HasOutline
                    ? RegionFromPoints(component.OutlinePoints)
                    : RectRegion(-component.Width / 2, -component.Length / 2, component.Width, component.Length);
                var solid = ExtrudeOrWarn(result, region, thickness);
                if (solid == null) return result;

                // The slab is positioned by its top: TopElevation 5 with thickness 0.2 puts the
                // bottom at 4.8. Without TopElevation the top is BaseElevation + thickness, so the
                // bottom lands on BaseElevation.
                var topZ = component.TopElevation ?? (component.BaseElevation ?? 0) + thickness;
                solid.TransformBy(
                    Matrix3d.Displacement(new Vector3d(component.OriginX, component.OriginY, topZ - thickness)));
                result.Entity = solid;
                break;
            }

            case Model3DFamily.Loft:
            {
                var solid = LoftOrWarn(result, component);
                if (solid == null) return result;
                result.Entity = solid;
                break;
            }

            case Model3DFamily.Sphere:
            {
                // CrownDiameter wins when positive, otherwise Diameter is used. The centre is
                // lifted by the radius so the sphere rests on the base level: radius 1 at base 10
                // puts the centre at 11.
                var radius = component.CrownDiameter > 0 ? component.CrownDiameter / 2 : component.Diameter / 2;
                var ball = SphereOrWarn(result, radius);
                if (ball == null) return result;
                ball.TransformBy(
                    Matrix3d.Displacement(new Vector3d(component.OriginX, component.OriginY, (component.BaseElevation ?? 0) + radius)));
                result.Entity = ball;
                break;
            }

            // 树冠 + 树干：圆柱树干（半径 = 直径/2，高 = 总高 × 0.65）
            // + 在树干顶部合并的球形树冠
            case Model3DFamily.Tree:
            {
                // A total height of 5 gives a trunk of 5 × 0.65 = 3.25; the crown sphere is
                // centred at that height, so its lower half overlaps the trunk.
                var trunkHeight = component.Height * 0.65;

                var trunk = ExtrudeOrWarn(result, CircleRegion(component.Diameter / 2), trunkHeight);
                if (trunk == null) return result;
                trunk.TransformBy(
                    Matrix3d.Displacement(new Vector3d(component.OriginX, component.OriginY,
                        component.BaseElevation ?? 0)));

                // A failed crown leaves the trunk alone as the entity; a failed union keeps the
                // trunk and records a warning.
                var top = SphereOrWarn(result, component.CrownDiameter / 2);
                if (top != null)
                {
                    top.TransformBy(
                        Matrix3d.Displacement(new Vector3d(component.OriginX, component.OriginY,
                            (component.BaseElevation ?? 0) + trunkHeight)));
                    try
                    {
                        trunk.BooleanOperation(BooleanOperationType.BoolUnite, top);
                    }
                    catch (Exception ex)
                    {
                        result.Warnings.Add($"树冠合并失败（只显示树干，算量仍按株）：{ex.Message}");
                    }
                    finally
                    {
                        try { top.Dispose(); } catch { }
                    }
                }
                result.Entity = trunk;
                break;
            }

            case Model3DFamily.Panel:
            {
                var width = component.Width;
                var height = component.Height;
                var length = component.Length;
                // Millimetre sizes from the spec are divided by 1000 and by Scale, the factor
                // whose cube converts the volume at the end. The frame is capped just under half
                // the smaller of width and height so the two side members never meet: 60 mm at
                // Scale 1 in a 0.9 × 2.1 opening gives 0.06 and an inner width of 0.78.
                var frameWidth = Math.Min(
                    spec.PanelFrameWidthMillimeter / 1000.0 / component.Scale,
                    Math.Min(width, height) / 2 - 1e-9);
                if (frameWidth < 0) frameWidth = 0;
                // Only glass panels get a bottom rail; doors run their side members down to the
                // floor. In the example the inner height is 2.1 − 0.06 = 2.04 for a door and 1.98
                // for glass.
                var hasBottom = spec.Infill == Model3DPanelInfill.Glass;
                var innerWidth = Math.Max(0, width - 2 * frameWidth);
                var innerHeight = Math.Max(0,
                    height - frameWidth - (hasBottom ? frameWidth : 0));
                // Infill other than Glass or Leaf gives zero thickness, and then only the frame is
                // built.
                var leafThick = spec.Infill == Model3DPanelInfill.Glass
                    ? spec.PanelGlassThicknessMillimeter / 1000.0 / component.Scale
                    : spec.Infill == Model3DPanelInfill.Leaf
                        ? spec.PanelLeafThicknessMillimeter / 1000.0 / component.Scale
                        : 0;

                var panel = (Solid3d?)null;

                // 每根框料单独合并进总体
                void AddPart(Region region, double partHeight, double offsetZ)
                {
                    // Each part is extruded from z = 0 and lifted by offsetZ. The first successful
                    // part becomes the panel body, later parts are united into it, and each added
                    // part is disposed after the attempt.
                    var part = ExtrudeOrWarn(result, region, partHeight);
                    if (part == null) return;
                    if (Math.Abs(offsetZ) > 1e-9)
                        part.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, offsetZ)));

                    if (panel == null)
                    {
                        panel = part;
                        return;
                    }
                    try
                    {
                        panel.BooleanOperation(BooleanOperationType.BoolUnite, part);
                    }
                    catch (Exception ex)
                    {
                        result.Warnings.Add($"门窗口合并失败（部分框料独立显示）：{ex.Message}");
                    }
                    finally
                    {
                        try { part.Dispose(); } catch { }
                    }
                }

                // 左右立框
                var x0 = -width / 2;
                // Side members run the full height and the full depth (length) of the panel,
                // centred on local y.
                AddPart(RectRegion(x0, -length / 2, frameWidth, length), height, 0);
                AddPart(RectRegion(x0 + width - frameWidth, -length / 2, frameWidth, length), height, 0);
                // 上横框
                AddPart(RectRegion(x0 + frameWidth, -length / 2, innerWidth, length),
                    frameWidth, height - frameWidth);
                // 下横框——仅玻璃窗；截面 = 左右立框之间的宽
                if (hasBottom)
                    AddPart(RectRegion(x0 + frameWidth, -length / 2, innerWidth, length),
                        frameWidth, 0);

                // 玻璃/门板：框内居中的薄板
                if (leafThick > 0 && innerWidth > 0 && innerHeight > 0)
                {
                    // The infill is centred in depth at y = 0 and starts above the bottom rail for
                    // glass, or at floor level for doors.
                    AddPart(RectRegion(x0 + frameWidth, -leafThick / 2, innerWidth, leafThick),
                        innerHeight, hasBottom ? frameWidth : 0);
                }

                // Null here means every part failed, and each failure has already left a warning.
                if (panel == null) return result;
                // Same placement order as the plan extrusion: heading about the local origin
                // first, then the move to the origin point and base level.
                panel.TransformBy(
                    Matrix3d.Displacement(new Vector3d(component.OriginX, component.OriginY, component.BaseElevation ?? 0))
                    * Matrix3d.Rotation(headingRadians, Vector3d.ZAxis, Point3d.Origin));

                result.Entity = panel;
                break;
            }

            case Model3DFamily.Count:
            {
                // The box is centred on the origin in plan, with Width along local x and Length
                // along local y, and rises Height from the base level.
                var region = RectRegion(-component.Width / 2, -component.Length / 2, component.Width, component.Length);
                var solid = ExtrudeOrWarn(result, region, component.Height);
                if (solid == null) return result;

                solid.TransformBy(
                    Matrix3d.Displacement(new Vector3d(component.OriginX, component.OriginY, component.BaseElevation ?? 0))
                    * Matrix3d.Rotation(headingRadians, Vector3d.ZAxis, Point3d.Origin));
                result.Entity = solid;
                break;
            }
        }

        // 体积取实体自身的 MassProperties（按比例换算）；取不到时保持 0
        if (result.Entity is Solid3d builtSolid)
        {
            try
            {
                // The volume is read in drawing units and multiplied by Scale cubed: volume 2.0 at
                // Scale 0.5 gives 0.25. A failure while reading it keeps SolidVolume at 0 without
                // a warning.
                result.SolidVolume = builtSolid.MassProperties.Volume * Math.Pow(component.Scale, 3);
            }
            catch
            {
            }
        }
        return result;
    }

    // ===================================================================
    // 轮廓/面域
    // ===================================================================

    /// <summary>以 (x, y) 为角、宽 width、高 height 的矩形面域。</summary>
    public static Region RectRegion(double x, double y, double width, double height)
    {
        // Corners run counter-clockwise for positive sizes; negative sizes still give a closed
        // rectangle, traversed the other way.
        var points = new List<double[]>
        {
            new[] { x, y },
            new[] { x + width, y },
            new[] { x + width, y + height },
            new[] { x, y + height }
        };
        return RegionFromPoints(points);
    }

    /// <summary>半径 radius 的圆面域。</summary>
    public static Region CircleRegion(double radius)
    {
        // The radius is held at 1e-6 or more, so a zero or negative diameter still yields a tiny
        // circle.
        var circle = new Circle(Point3d.Origin, Vector3d.ZAxis, Math.Max(1e-6, radius));
        var curves = new DBObjectCollection { circle };
        try
        {
            // CreateFromCurves may return several regions; the first is kept and the others are
            // disposed. The source curves are always disposed in finally, since the region no
            // longer needs them.
            var regions = Region.CreateFromCurves(curves);
            if (regions == null || regions.Count == 0) return null!;

            var region = (Region)regions[0];
            for (var i = 1; i < regions.Count; i++) regions[i].Dispose();
            return region;
        }
        finally
        {
            foreach (DBObject curve in curves) curve.Dispose();
        }
    }

    /// <summary>闭合点列 → 面域。&lt;3 点或自交返回 null（调用方决定降级）。</summary>
    public static Region? RegionFromPoints(List<double[]>? points)
    {
        // Entries that are null or have fewer than two values are skipped, and the vertex count is
        // checked again after skipping. A null return is left to the caller, usually turned into a
        // warning by ExtrudeOrWarn.
        if (points == null || points.Count < 3) return null;

        var polyline = new Polyline();
        var index = 0;
        foreach (var p in points)
        {
            if (p == null || p.Length < 2) continue;
            // Zero bulge and widths make every edge a straight segment; any third value in a point
            // is ignored.
            polyline.AddVertexAt(index++, new Point2d(p[0], p[1]), 0, 0, 0);
        }
        if (index < 3)
        {
            polyline.Dispose();
            return null;
        }
        // Closing the polyline joins the last vertex back to the first, so callers need not repeat
        // the first point.
        polyline.Closed = true;

        var curves = new DBObjectCollection { polyline };
        try
        {
            var regions = Region.CreateFromCurves(curves);
            if (regions == null || regions.Count == 0) return null!;

            var region = (Region)regions[0];
            for (var i = 1; i < regions.Count; i++) regions[i].Dispose();
            return region;
        }
        finally
        {
            foreach (DBObject curve in curves) curve.Dispose();
        }
    }

    // ===================================================================
    // 挤出 / 兜底
    // ===================================================================

    /// <summary>把面域沿 z 挤出（局部，截面在 xy 平面）。taper 为锥角（弧度），
    /// 0 = 直挤出。</summary>
    public static Solid3d? Extrude(Region? region, double height, double taper = 0)
    {
        // Extrude takes ownership of the region: it is disposed in finally whether the extrusion
        // succeeds or throws, so callers must not reuse a region after passing it here.
        if (region == null) return null;
        try
        {
            var solid = new Solid3d();
            // The region is extruded by height along its normal; a taper of 0 gives a straight
            // prism.
            try { solid.Extrude(region, height, taper); }
            catch { solid.Dispose(); throw; }
            return solid;
        }
        finally
        {
            region.Dispose();
        }
    }

    private static Solid3d? ExtrudeOrWarn(BuildResult result, Region? region, double height, double taper = 0)
    {
        // 点列不足 3 点 / 自交 / 退化轮廓都会让面域为 null——记警告，
        // 不让空体进图。
        if (region == null)
        {
            // A null region is reported here rather than in Extrude, so a missing profile always
            // produces a text entry.
            result.Warnings.Add("轮廓无法生成面域：点列少于 3 点，或轮廓自交");
            return null;
        }

        try
        {
            // AutoCAD exceptions are caught and turned into a warning, so callers see only a solid
            // or null.
            var solid = Extrude(region, height, taper);
            if (solid == null) result.Warnings.Add("拉伸失败：面域为空");
            return solid;
        }
        catch (Exception ex)
        {
            result.Warnings.Add($"拉伸失败：{ex.Message}");
            return null;
        }
    }

    private static Solid3d? SphereOrWarn(BuildResult result, double radius)
    {
        Solid3d? sphere = null;
        try
        {
            sphere = new Solid3d();
            // The sphere is centred at the origin and callers translate it; the 1e-6 floor keeps a
            // zero crown diameter from giving a zero radius.
            sphere.CreateSphere(Math.Max(1e-6, radius));
            return sphere;
        }
        catch (Exception ex)
        {
            try { sphere?.Dispose(); } catch { }
            result.Warnings.Add($"球体生成失败：{ex.Message}");
            return null;
        }
    }

    /// <summary>是否按钢 H 截面造型：SectionShape 为 "H"，或钢构件带齐
    /// 截面高、翼缘宽、腹板厚、翼缘厚。</summary>
    public static bool IsHexSection(Model3DComponent? c)
    {
        if (c == null) return false;
        // An explicit "H" in any letter case always counts; the steel inference needs Kind to
        // start with "steel" and all four section sizes to be positive.
        if (string.Equals(c.SectionShape, "H", StringComparison.OrdinalIgnoreCase)) return true;
        // 钢构件不写 SectionShape 时，用钢尺寸字段推断
        var isSteel = (c.Kind ?? string.Empty).StartsWith("steel", StringComparison.OrdinalIgnoreCase);
        return isSteel
            && c.SectionHeight > 0 && c.FlangeWidth > 0
            && c.WebThickness > 0 && c.FlangeThickness > 0;
    }

    /// <summary>造 H 截面面域（局部坐标 xy 平面，顶点取自
    /// <see cref="Model3DHexSection.Points"/>）。</summary>
    public static Region? HexRegion(Model3DComponent? c)
    {
        if (c == null) return null;
        // Section height, flange width, web thickness and flange thickness are passed in that
        // order; the polygon lies in the local xy plane.
        var points = Model3DHexSection.Points(
            c.SectionHeight, c.FlangeWidth, c.WebThickness, c.FlangeThickness);
        return points.Count < 3 ? null : RegionFromPoints(points);
    }

    /// <summary>构件自己的截面面域——H 钢截面优先，其次轮廓，再次
    /// 圆形（diameter），最后外包矩形。</summary>
    public static Region SectionRegion(Model3DComponent c)
    {
        // An H section that cannot be built falls through to the outline, then the circle or the
        // rectangle.
        if (IsHexSection(c))
        {
            var hex = HexRegion(c);
            if (hex != null) return hex;
        }

        if (c.HasOutline) return RegionFromPoints(c.OutlinePoints)!;

        // The rectangle is centred on the local origin with Width on x and Length on y, the same
        // footprint the Box case uses.
        return Model3DMath.IsCircle(c)
            ? CircleRegion(c.Diameter / 2)
            : RectRegion(-c.Width / 2, -c.Length / 2, c.Width, c.Length);
    }

    /// <summary>设计折线路径 → 世界坐标 Polyline3d。
    /// 有效点数不足 2 返回 null（调用方按「无路径」处理）。</summary>
    public static Polyline3d? BuildPath(Model3DComponent c)
    {
        if (c == null || !c.HasPath) return null;
        var points = new Point3dCollection();
        foreach (var p in c.PathPoints!)
        {
            if (p == null || p.Length < 2) continue;
            // Points without a z take BaseElevation (or 0), so a flat path runs at base level;
            // malformed entries are skipped before the two-point check.
            points.Add(new Point3d(p[0], p[1], p.Length > 2 ? p[2] : c.BaseElevation ?? 0));
        }
        if (points.Count < 2) return null;
        // SimplePoly gives straight segments between the points, and the path is left open.
        return new Polyline3d(Poly3dType.SimplePoly, points, false);
    }

    /// <summary>轮廓面域沿构件设计路径扫掠（先试 ExtrudeAlongPath，再试
    /// CreateSweptSolid）；都失败时退化为逐段直挤出合并（折线只是显示
    /// 退化，量仍按总长算）。</summary>
    private static Solid3d? SweepOrWarn(
        BuildResult result, Region? profile, Model3DComponent c, double verticalOffset)
    {
        // The profile is owned from here on and is disposed on every exit, including the early
        // return for a missing path.
        if (profile == null)
        {
            result.Warnings.Add("轮廓无法生成面域（点列少于 3 点或自交）");
            return null;
        }
        var path = BuildPath(c);
        if (path == null)
        {
            profile.Dispose();
            result.Warnings.Add("折线路径点数不足（至少 2 点）");
            return null;
        }

        // 剖面先按首段方向摆到路径起点——扫掠从那个摆位出发，路径是
        // 世界坐标的折线
        var firstSegment = new Model3DComponent
        {
            StartPoint = c.PathPoints![0],
            EndPoint = c.PathPoints[1],
            BaseElevation = c.BaseElevation
        };
        // A temporary component holding only the first two path points makes AxisMatrixAlongZ turn
        // local z onto the first segment and move the profile to the path start; the vertical
        // offset then applies in world z.
        var toAxis = Matrix3d.Displacement(new Vector3d(0, 0, verticalOffset)) * AxisMatrixAlongZ(firstSegment);
        try
        {
            // The profile has to sit at the path start, perpendicular to the first segment, before
            // either sweep call.
            profile.TransformBy(toAxis);
            var swept = new Solid3d();
            try
            {
                // ExtrudeAlongPath with taper 0 is tried first; CreateSweptSolid with default
                // options is tried only if it throws. If both throw, the solid is disposed and the
                // second exception reaches the outer catch.
                swept.ExtrudeAlongPath(profile, path, 0);
            }
            catch (Exception)
            {
                try
                {
                    swept.CreateSweptSolid(profile, path, new SweepOptions());
                }
                catch (Exception)
                {
                    swept.Dispose();
                    throw;
                }
            }
            // A solid with no unmanaged object is disposed, and the code falls through to the
            // segment fallback without a warning. The finally block still runs after the return,
            // but it disposes only the path and profile, which the swept solid no longer needs.
            if (swept.UnmanagedObject != System.IntPtr.Zero) return swept;
            swept.Dispose();
        }
        catch (Exception ex)
        {
            result.Warnings.Add($"折线扫掠接口失败，已退化为逐段拉伸（量仍按折线总长算）：{ex.Message}");
        }
        finally
        {
            try { path.Dispose(); } catch { }
            try { profile.Dispose(); } catch { }
        }

        // Reached only when no swept solid was returned.
        return SegmentSweepOrWarn(result, c, verticalOffset);
    }

    /// <summary>逐段直挤出合并的退化路径（扫掠接口不可用时）。</summary>
    private static Solid3d? SegmentSweepOrWarn(
        BuildResult result, Model3DComponent c, double verticalOffset)
    {
        Solid3d? merged = null;
        var path = c.PathPoints!;

        // Each consecutive pair of path points becomes one straight piece. Pieces shorter than
        // 1e-9 are skipped, and if every piece is skipped the result is null.
        for (var i = 1; i < path.Count; i++)
        {
            var segment = new Model3DComponent
            {
                StartPoint = path[i - 1],
                EndPoint = path[i],
                BaseElevation = c.BaseElevation
            };
            var segmentLength = segment.AxisLength;
            if (segmentLength <= 1e-9) continue;

            // Every piece uses a Width × Height rectangle laid along local x, whatever profile the
            // caller was sweeping; it is extruded upward along local z and placed with AxisMatrix.
            var region = RectRegion(0, -c.Width / 2, segmentLength, c.Width);
            var solid = ExtrudeOrWarn(result, region, c.Height);
            if (solid == null) continue;

            solid.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, verticalOffset))
                              * AxisMatrix(segment));

            if (merged == null) { merged = solid; continue; }
            try
            {
                merged.BooleanOperation(BooleanOperationType.BoolUnite, solid);
            }
            catch (Exception ex)
            {
                result.Warnings.Add($"折线段合并失败（各段独立显示，量仍按总长算）：{ex.Message}");
            }
            finally
            {
                try { solid.Dispose(); } catch { }
            }
        }

        return merged;
    }

    /// <summary>内外两圆之差的环面面域（外圆减内孔）；内半径近 0 或挖孔
    /// 失败时返回外圆。</summary>
    public static Region? AnnulusRegion(double outerRadius, double innerRadius)
    {
        // A near-zero inner radius returns the full disk at once; otherwise the inner circle is
        // subtracted from the outer region in place.
        var outer = CircleRegion(outerRadius);
        if (outer == null) return null;
        if (innerRadius <= 1e-6) return outer;

        var inner = CircleRegion(innerRadius);
        if (inner == null) return outer;
        try
        {
            outer.BooleanOperation(BooleanOperationType.BoolSubtract, inner);
            return outer;
        }
        catch (Exception) { return outer; }
        finally
        {
            try { inner.Dispose(); } catch { }
        }
    }

    /// <summary>拱涵截面轮廓（局部 xy 平面，底宽 width × 总高 height）：
    /// 拱底两点 + 右侧拱脚 + 15° 分点的半圆拱 + 左侧拱脚——半圆半径 = width/2，
    /// 直墙段高 = height − width/2。</summary>
    public static Region ArchProfile(double width, double height)
    {
        // Example: width 2 and height 3 give radius 1 and straight legs of 2, so the crown peaks
        // at y = 3. A height below the radius clamps the legs to 0 and the profile becomes a half
        // disk.
        var radius = Math.Max(1e-6, width / 2);
        var legHeight = Math.Max(0, height - radius);
        var points = new List<double[]>
        {
            new[] { -radius, 0.0 },
            new[] { radius, 0.0 },
            new[] { radius, legHeight }
        };
        // i from 1 to 11 gives the crown points at 15° to 165° in 15° steps, measured from the
        // right side.
        for (var i = 1; i < 12; i++)
        {
            var theta = Math.PI * i / 12.0;
            points.Add(new[]
            {
                radius * Math.Cos(theta),
                legHeight + radius * Math.Sin(theta)
            });
        }
        // RegionFromPoints closes the polyline, so the last edge runs from this point back to (−r,
        // 0).
        points.Add(new[] { -radius, legHeight });
        return RegionFromPoints(points)!;
    }

    /// <summary>直墙拱涵：截面挤出 axisLength，再变换到轴线方向。
    /// 壁厚 &gt; 0 时挖去内拱得空心。</summary>
    private static Solid3d? ArchStraightOrWarn(BuildResult result, Model3DComponent c)
    {
        var length = c.AxisLength;
        // Profile y is the arch height, and the extrusion runs along local z by the axis length.
        var profile = ArchProfile(c.Width, c.Height);
        var outer = ExtrudeOrWarn(result, profile, length);
        if (outer == null) return null;
        // The rotation from ProfileToAxis is applied first, then the move to the axis start.
        outer.TransformBy(Matrix3d.Displacement(AxisStart(c) - Point3d.Origin) * ProfileToAxis(c));

        if (c.WallThickness > 0)
        {
            var innerWidth = c.Width - 2 * c.WallThickness;
            // The inner arch keeps a wall on the sides and crown only and stands on the same base
            // line: width 3, height 3 and wall 0.3 give an inner 2.4 × 2.7.
            var innerHeight = c.Height - c.WallThickness;
            if (innerWidth > 1e-6 && innerHeight > 1e-6)
            {
                var innerProfile = ArchProfile(innerWidth, innerHeight);
                var inner = ExtrudeOrWarn(result, innerProfile, length);
                if (inner != null)
                {
                    inner.TransformBy(Matrix3d.Displacement(AxisStart(c) - Point3d.Origin) * ProfileToAxis(c));
                    try
                    {
                        outer.BooleanOperation(BooleanOperationType.BoolSubtract, inner);
                        outer.TransformBy(Matrix3d.Identity);
                    }
                    catch (Exception ex)
                    {
                        result.Warnings.Add($"拱涵内拱挖空失败（量仍按壁厚解析算）：{ex.Message}");
                    }
                    finally
                    {
                        try { inner.Dispose(); } catch { }
                    }
                }
            }
        }
        return outer;
    }

    /// <summary>折线拱涵：逐段铺开合并（折线只是显示退化，量按解析式总和算）。</summary>
    private static Solid3d? ArchAlongPathOrWarn(BuildResult result, Model3DComponent c)
    {
        Solid3d? merged = null;
        for (var i = 1; i < c.PathPoints!.Count; i++)
        {
            // Each segment copies only the two points, Width, Height, the shape and BaseElevation.
            // WallThickness is not copied, so every segment is built solid, which matches the
            // warning Build writes for walled arches on a path.
            var segment = new Model3DComponent
            {
                StartPoint = c.PathPoints[i - 1],
                EndPoint = c.PathPoints[i],
                Width = c.Width,
                Height = c.Height,
                SectionShape = "arch",
                BaseElevation = c.BaseElevation
            };
            var part = ArchStraightOrWarn(result, segment);
            if (part == null) continue;
            if (merged == null) { merged = part; continue; }
            try
            {
                merged.BooleanOperation(BooleanOperationType.BoolUnite, part);
            }
            catch (Exception ex)
            {
                result.Warnings.Add($"拱形分段合并失败（各段独立显示）：{ex.Message}");
            }
            finally
            {
                try { part.Dispose(); } catch { }
            }
        }
        return merged;
    }

    /// <summary>截面到构件轴线的旋转矩阵：由轴向、世界 z 在垂直于轴向
    /// 平面上的投影（轴向竖直时取 x 轴）及二者叉积组成。</summary>
    private static Matrix3d ProfileToAxis(Model3DComponent c)
    {
        var axis = AxisDirection(c);
        var worldZ = Vector3d.ZAxis;
        // candidate is world z with its component along the axis removed, the "up" direction
        // across the section. For a vertical axis it vanishes and world x is used instead; normal
        // = candidate × axis completes three mutually perpendicular unit vectors.
        var candidate = worldZ - axis * worldZ.DotProduct(axis);
        if (candidate.Length < 1e-9) candidate = Vector3d.XAxis;
        candidate = candidate.GetNormal();
        var normal = candidate.CrossProduct(axis).GetNormal();
        // The columns hold normal, candidate and axis with no translation, so the matrix is a pure
        // rotation taking local x, y and z onto them.
        return new Matrix3d(new double[]
        {
            normal.X,     candidate.X,  axis.X,       0,
            normal.Y,     candidate.Y,  axis.Y,       0,
            normal.Z,     candidate.Z,  axis.Z,       0,
            0,            0,            0,            1
        });
    }

    /// <summary>直线箱涵/管涵的洞口开孔——一个洞 = 一块横向穿透截面的
    /// 布尔减除盒（局部坐标上：x 从 Offset 起、横向比截面宽多出两侧、
    /// z 从洞底标高 SillElevation 起往上一个洞高）。开孔失败只记警告，
    /// 量已按解析式扣减。</summary>
    private static void CutOpenings(
        BuildResult result,
        Solid3d? pipeSolid,
        Model3DComponent c,
        double verticalOffset,
        double sectionWidth)
    {
        // Nothing is cut without a solid or openings; with a path only a warning is written.
        if (pipeSolid == null || c.Openings == null || c.Openings.Count == 0) return;

        // 折线墙的洞口只按解析式扣量，几何不开洞
        if (c.HasPath)
        {
            result.Warnings.Add("折线墙的洞口只按解析式扣量，几何未开洞（折线扫掠后布尔不稳）");
            return;
        }

        foreach (var opening in c.Openings)
        {
            // Openings with non-positive width or height are skipped silently; a Count below 1 is
            // treated as one.
            if (opening == null || opening.Width <= 0 || opening.Height <= 0) continue;

            var count = Math.Max(1, opening.Count);
            // Repeated openings sit side by side with no gap: Offset 2, Width 1.5 and Count 3 cut
            // at x = 2, 3.5 and 5 along the axis.
            for (var i = 0; i < count; i++)
            {
                // 横向两侧各多出 1.0——洞必须完全穿透截面宽
                var cutter = RectRegion(
                    opening.Offset + i * opening.Width,
                    -sectionWidth / 2 - 1.0,
                    opening.Width,
                    sectionWidth + 2.0);
                var cutterSolid = ExtrudeOrWarn(result, cutter, opening.Height);
                if (cutterSolid == null) continue;

                // The cutter is placed with AxisMatrix like the straight member, then raised in
                // world z by the sill plus the same bottom offset, so SillElevation is measured
                // from the section bottom.
                cutterSolid.TransformBy(
                    Matrix3d.Displacement(new Vector3d(0, 0, opening.SillElevation + verticalOffset)) * AxisMatrix(c));
                try
                {
                    pipeSolid.BooleanOperation(BooleanOperationType.BoolSubtract, cutterSolid);
                }
                catch (Exception ex)
                {
                    result.Warnings.Add($"洞口开洞失败（量已按解析式扣减）：{ex.Message}");
                }
                finally
                {
                    try { cutterSolid.Dispose(); } catch { }
                }
            }
        }
    }

    /// <summary>在底、中、顶三个高度各放一个按比例收缩并随机抖动的截面，
    /// 用 CreateLoftedSolid 放样成一个实体；放样接口失败时退化为棱柱簇。
    /// </summary>
    private static Solid3d? LoftOrWarn(BuildResult result, Model3DComponent c)
    {
        // Profiles are collected here so the finally block can dispose every polyline on every
        // path; the lofted solid no longer needs them.
        var profiles = new List<Entity>();
        try
        {
            var basePoints = c.HasOutline
                ? c.OutlinePoints!
                : new List<double[]>
                {
                    new[] { -c.Width / 2, -c.Length / 2 },
                    new[] { c.Width / 2, -c.Length / 2 },
                    new[] { c.Width / 2, c.Length / 2 },
                    new[] { -c.Width / 2, c.Length / 2 }
                };

            // A top scale at or below 0 falls back to 0.55 and is capped at 1.2; with 0.55 the
            // three levels scale by 1, 0.775 and 0.55.
            var topScale = c.TopScale <= 0 ? 0.55 : Math.Min(1.2, c.TopScale);
            // The same seed always yields the same jitter, so rebuilding a component gives the
            // same shape.
            var rng = new Random(c.RandomSeed);
            var zLevels = new[] { 0.0, 0.5, 1.0 };
            var scales = new[] { 1.0, (1 + topScale) / 2, topScale };

            for (var i = 0; i < zLevels.Length; i++)
            {
                var scale = scales[i];
                // The bottom and middle rings get ±8% jitter, and the top ring gets none.
                var jitter = i == zLevels.Length - 1 ? 0.0 : 0.08;

                var polyline = new Polyline { Closed = true };
                var index = 0;
                foreach (var p in basePoints)
                {
                    if (p == null || p.Length < 2) continue;
                    // One factor per vertex, between 0.92 and 1.08, scales both coordinates,
                    // moving the vertex along its line from the local origin before the origin
                    // offset is added.
                    var amp = 1 + (rng.NextDouble() - 0.5) * 2 * jitter;
                    polyline.AddVertexAt(index++,
                        new Point2d(p[0] * scale * amp + c.OriginX, p[1] * scale * amp + c.OriginY),
                        0, 0, 0);
                }
                if (index < 3) { polyline.Dispose(); continue; }

                // Each ring is a flat polyline at its own elevation: base, base + Height/2 and
                // base + Height.
                polyline.Elevation = (c.BaseElevation ?? 0) + c.Height * zLevels[i];
                profiles.Add(polyline);
            }

            // Fewer than two rings means the outline had too few valid points.
            if (profiles.Count < 2)
            {
                result.Warnings.Add("放样截面不足（至少 2 个）");
                return null;
            }

            var loft = new Solid3d();
            try
            {
                // The rings are lofted in list order, bottom to top, with no guide curves.
                loft.CreateLoftedSolid(profiles.ToArray(), new Entity[0], null, new LoftOptions());
                return loft;
            }
            catch (Exception ex)
            {
                try
                {
                    loft.Dispose();
                }
                catch
                {
                }
                // 放样接口不可用时退化为「棱柱簇」——几个错开的六棱柱
                // 合并成不规则块体，而不是单个外包盒。
                result.Warnings.Add($"放样接口失败，已退化为棱柱簇（不规则块体，量仍按棱台公式估）：{ex.Message}");
                // The cluster fallback runs inside the catch, so any exception it throws reaches
                // the outer catch and becomes a loft failure warning.
                return BlockClusterOrWarn(result, c);
            }
        }
        catch (Exception ex)
        {
            result.Warnings.Add($"放样失败：{ex.Message}");
            return null;
        }
        finally
        {
            foreach (var profile in profiles)
            {
                try { profile.Dispose(); } catch { }
            }
        }
    }

    /// <summary>放样接口不可用时的形状保底——N 个错开、错位、错尺寸的
    /// 六棱柱做布尔合并成近似不规则块体，确定性随 RandomSeed。</summary>
    private static Solid3d? BlockClusterOrWarn(BuildResult result, Model3DComponent c)
    {
        // A fresh Random with the same seed as the loft makes the cluster repeatable for each
        // component.
        var rng = new Random(c.RandomSeed);
        // The cluster is sized from the outline's bounding box, or from Width × Length centred on
        // the origin, and is centred at that box's middle plus the origin.
        var minX = (c.HasOutline ? c.OutlinePoints!.Select(p => p[0]).Min() : -c.Width / 2);
        var maxX = (c.HasOutline ? c.OutlinePoints!.Select(p => p[0]).Max() : c.Width / 2);
        var minY = (c.HasOutline ? c.OutlinePoints!.Select(p => p[1]).Min() : -c.Length / 2);
        var maxY = (c.HasOutline ? c.OutlinePoints!.Select(p => p[1]).Max() : c.Length / 2);
        var cx = (minX + maxX) / 2 + c.OriginX;
        var cy = (minY + maxY) / 2 + c.OriginY;
        // Sizes are floored at 1e-6 so a flat outline still gives positive block radii.
        var width = Math.Max(1e-6, maxX - minX);
        var length = Math.Max(1e-6, maxY - minY);

        Solid3d? merged = null;
        var clusterCount = 5;
        for (var i = 0; i < clusterCount; i++)
        {
            // 错位：每块独立中心略偏移，平面尺寸略不同，柱体高略不同
            var theta = 2 * Math.PI * i / clusterCount + rng.NextDouble() * 0.6;
            // Example with a 10 × 6 box: the smaller side is 6, so centres wander up to 1.08 from
            // the middle, block radii range from 1.92 to 3.0, and heights from 0.55 to 1.0 of
            // Height. Block directions step 72° apart plus up to 0.6 rad.
            var offsetRadius = 0.18 * Math.Min(width, length) * rng.NextDouble();
            var blockRadius = Math.Min(width, length) * (0.32 + rng.NextDouble() * 0.18);
            var blockZScale = c.Height * (0.55 + rng.NextDouble() * 0.45);
            var blockX = cx + offsetRadius * Math.Cos(theta);
            var blockY = cy + offsetRadius * Math.Sin(theta);

            const int sides = 6;  // 六棱柱，顶点角度带随机扰动
            var blockPoints = new List<double[]>();
            for (var k = 0; k < sides; k++)
            {
                // Vertex angles step 60° plus less than 0.3 rad, which is smaller than the step,
                // so the vertices stay in angular order and the hexagon never crosses itself.
                var angle = 2 * Math.PI * k / sides + rng.NextDouble() * 0.3;
                blockPoints.Add(new[]
                {
                    blockX + blockRadius * Math.Cos(angle),
                    blockY + blockRadius * Math.Sin(angle)
                });
            }
            var blockRegion = RegionFromPoints(blockPoints);
            var block = ExtrudeOrWarn(result, blockRegion!, blockZScale);
            if (block == null) continue;

            // Blocks are built in world plan coordinates at z = 0, so they only need lifting to
            // the base level.
            block.TransformBy(
                Matrix3d.Displacement(new Vector3d(0, 0, c.BaseElevation ?? 0)));

            if (merged == null) { merged = block; continue; }
            try
            {
                merged.BooleanOperation(BooleanOperationType.BoolUnite, block);
            }
            catch (Exception ex)
            {
                result.Warnings.Add($"假山块体合并失败（各块独立显示）：{ex.Message}");
            }
            finally
            {
                try { block.Dispose(); } catch { }
            }
        }

        return merged;
    }

    // ===================================================================
    // 轴向坐标系
    // ===================================================================

    /// <summary>构件起点（有路径 → 首个路径点；否则 start_point / 原点；
    /// 高程兜底 base_elevation）。</summary>
    public static Point3d AxisStart(Model3DComponent c)
    {
        // Precedence: first path point, then StartPoint, then the origin; any missing z falls back
        // to BaseElevation or 0.
        if (c.HasPath)
        {
            var p0 = c.PathPoints![0];
            return new Point3d(p0[0], p0[1], p0.Length > 2 ? p0[2] : (c.BaseElevation ?? 0));
        }
        if (c.StartPoint != null && c.StartPoint.Length >= 2)
        {
            var z = c.StartPoint.Length > 2 ? c.StartPoint[2] : (c.BaseElevation ?? 0);
            return new Point3d(c.StartPoint[0], c.StartPoint[1], z);
        }
        return new Point3d(c.OriginX, c.OriginY, c.BaseElevation ?? 0);
    }

    /// <summary>构件轴向（start→end 的单位向量；有路径取第一段方向——
    /// 只用于扫掠之前的局部摆位，沿路径的走向由扫掠本身做）；
    /// 无法确定时取 x 轴。</summary>
    public static Vector3d AxisDirection(Model3DComponent c)
    {
        // With a path the direction runs from the first path point to the second. If those
        // coincide or are malformed, StartPoint→EndPoint is tried next, then world x.
        if (c.HasPath)
        {
            // 折线按首段方向
            var p0 = c.PathPoints![0];
            var p1 = c.PathPoints[1];
            if (p0 != null && p1 != null && p0.Length >= 2 && p1.Length >= 2)
            {
                var start = AxisStart(c);
                var z1 = p1.Length > 2 ? p1[2] : start.Z;
                var v = new Point3d(p1[0], p1[1], z1) - start;
                if (v.Length > 1e-9) return v.GetNormal();
            }
        }
        if (c.StartPoint != null && c.EndPoint != null &&
            c.StartPoint.Length >= 2 && c.EndPoint.Length >= 2)
        {
            var start = AxisStart(c);
            var z1 = c.EndPoint.Length > 2 ? c.EndPoint[2] : start.Z;
            var v = new Point3d(c.EndPoint[0], c.EndPoint[1], z1) - start;
            if (v.Length > 1e-9) return v.GetNormal();
        }
        // World x is also the result when start and end coincide, so a zero-length member is laid
        // along x.
        return Vector3d.XAxis;
    }

    /// <summary>把「平移 × 绕 z 转 azimuth × 绕 y 转仰角」
    /// 合成单一变换矩阵（局部 x 为轴向）。</summary>
    public static Matrix3d AxisMatrix(Model3DComponent c)
    {
        // Read right to left: tilt about y by the negative elevation first, which turns local x up
        // toward the axis, then turn about z by the azimuth, then move to the axis start. Local x
        // ends on the axis, and local y stays horizontal.
        var (azimuth, elevation) = HeadingAndElevation(c);
        return Matrix3d.Displacement(AxisStart(c) - Point3d.Origin)
               * Matrix3d.Rotation(azimuth, Vector3d.ZAxis, Point3d.Origin)
               * Matrix3d.Rotation(-elevation, Vector3d.YAxis, Point3d.Origin);
    }

    /// <summary>局部 z 为轴向（截面在 xy 平面、沿 z 挤出的实体）的变换矩阵。</summary>
    public static Matrix3d AxisMatrixAlongZ(Model3DComponent c)
    {
        var (azimuth, elevation) = HeadingAndElevation(c);
        // Tilting about y by π/2 − elevation turns local z onto the axis before the azimuth turn;
        // for a horizontal axis this 90° tilt brings local z onto local x.
        return Matrix3d.Displacement(AxisStart(c) - Point3d.Origin)
               * Matrix3d.Rotation(azimuth, Vector3d.ZAxis, Point3d.Origin)
               * Matrix3d.Rotation(Math.PI / 2 - elevation, Vector3d.YAxis, Point3d.Origin);
    }

    private static (double azimuth, double elevation) HeadingAndElevation(Model3DComponent c)
    {
        var axis = AxisDirection(c);
        // Example: axis (0.6, 0, 0.8) gives azimuth 0 and elevation asin 0.8 ≈ 53.13°; axis (0, 1,
        // 0) gives azimuth 90° and elevation 0.
        var azimuth = Math.Atan2(axis.Y, axis.X);
        // The z component is clamped to [−1, 1] so rounding on a unit vector cannot push Asin out
        // of its domain and return NaN.
        var elevation = Math.Asin(Math.Max(-1, Math.Min(1, axis.Z)));
        return (azimuth, elevation);
    }
}
