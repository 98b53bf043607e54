/*
 * Turns one parameterised component and its kind spec into a single AutoCAD solid, and records the
 * solid's volume and any warnings in a BuildResult instead of throwing. Build validates the input,
 * then dispatches on the spec's family to small helpers. These helpers draw a profile region in a
 * local XY plane (rectangle, circle, annulus, H outline, arch or free outline), then extrude,
 * sweep or loft it. Axis matrices built from the component's start point and direction then place
 * the result in world space. Most geometric failures fall back to a simpler shape or leave Entity
 * null, each with a warning. Every temporary cutter or union operand is disposed after its Boolean
 * step, so the caller owns only the returned Entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>
    /// 把一个参数化构件实例（见 Model3DComponent）变成一个 3D 实体，并给出实体体积与告警。
    /// 形体原则：
    ///   - 等截面体（墙、板、梁、柱）→ 截面轮廓拉伸
    ///   - 轴向体（箱涵、桩、管）→ 沿轴线拉伸，有折线时沿路径扫掠
    ///   - 渐变体 → 多截面放样
    /// </summary>
    public static class Model3DSolidFactory
    {
        /// <summary>构件建模结果：一个实体 + 体积 + 告警说明。</summary>
        public sealed class BuildResult
        {
            /// <summary>
            /// Stays null when validation fails or every geometry step for the family fails;
            /// callers must check for null before using it.
            /// </summary>
            public Entity Entity { get; set; }
            /// <summary>
            /// Created once per result and shared by every helper during one Build call, so
            /// warnings pile up in the order the steps ran.
            /// </summary>
            private readonly List<string> _warnings = new List<string>();
            public List<string> Warnings { get { return _warnings; } }
            /// <summary>实体体积（× 比例系数³），没有实体时为 0。</summary>
            public double SolidVolume { get; set; }
        }

        /// <summary>按构件规格建实体。面构件未传 OutlinePoints 时按 Width×Length 矩形兜底；点列不足/自交时告警。</summary>
        public static BuildResult Build(Model3DComponent c, Model3DKindSpec spec)
        {
            var result = new BuildResult();
            // A missing spec stops here with one warning, an empty Entity and SolidVolume 0.
            if (spec == null) { result.Warnings.Add("未知构件类型"); return result; }
            // Validate's message, when not null, becomes the only warning, and no geometry is
            // attempted.
            var problem = Model3DMath.Validate(c, spec);
            if (problem != null) { result.Warnings.Add(problem); return result; }
            // RotationAngle is in degrees; for example, 90 becomes π/2. Only the Section and Count
            // branches use it.
            double rot = c.RotationAngle * Math.PI / 180.0;
            switch (spec.Family)
            {
                case Model3DFamily.Section:
                {
                    // 轮廓在 XY 面 → 拉伸 VerticalSize，绕原点转 RotationAngle 后平移到基准位置。
                    var region = SectionRegion(c);
                    // The taper is 0, so this is a straight prism whose height is VerticalSize.
                    Solid3d slab = Extrude(result, region, c.VerticalSize, 0);
                    if (slab == null) break;
                    // In a Matrix3d product the right-hand factor acts first. The slab is rotated
                    // about the world origin while its outline is still centred there, then moved
                    // to (OriginX, OriginY, base). With 90°, a profile point (1,0) goes to (0,1)
                    // and then to (OriginX, OriginY+1).
                    slab.TransformBy(Matrix3d.Displacement(new Vector3d(c.OriginX, c.OriginY, c.BaseElevation ?? 0))
                        * Matrix3d.Rotation(rot, Vector3d.ZAxis, Point3d.Origin));
                    result.Entity = slab;
                    break;
                }
                case Model3DFamily.AxisRect:
                {
                    // 轮廓在局部 XY 面（X 沿轴）拉伸高度后由轴心线矩阵定位；有折线时沿路径扫掠。
                    var boxCulvert = string.Equals(c.SectionShape, "arch", StringComparison.OrdinalIgnoreCase);
                    // A Bottom anchor puts the axis on the underside. Any other anchor centres the
                    // section on the axis; for example, Height 2 gives an offset of −1.
                    double verticalOffset = spec.AxisAnchor == Model3DAxisAnchor.Bottom ? 0 : -c.Height / 2.0;
                    if (boxCulvert)
                    {
                        // 拱形截面：有折线→分段拱体合并，没有→直拱体
                        Solid3d arch = c.HasPath ? BuildArchPath(result, c) : BuildArch(result, c);
                        if (arch == null) break;
                        result.Entity = arch;
                        break;
                    }
                    if (IsHexSection(c))
                    {
                        // H 型钢截面：无折线→沿 Z 拉伸轴长再转到轴线方向；有折线→沿路径扫掠。
                        Region hRegion = HexRegion(c);
                        if (hRegion != null)
                        {
                            // With a path the H profile is swept with offset 0, so it stays
                            // centred on the path. Without one it is extruded straight along local
                            // Z for AxisLength.
                            Solid3d steel2 = c.HasPath
                                ? Extrude(result, hRegion, c, 0)
                                : Extrude(result, hRegion, c.AxisLength);
                            // AxisMatrixAlongZ turns the local Z extrusion onto the axis direction
                            // and moves it to AxisStart.
                            if (!c.HasPath && steel2 != null) steel2.TransformBy(AxisMatrixAlongZ(c));
                            if (steel2 == null) break;
                            result.Entity = steel2;
                            break;
                        }
                        // No break follows, so an H section whose region cannot be built goes on
                        // to the rectangular box code below.
                        result.Warnings.Add("H 截面参数不成立（翼缘厚/腹板宽超出范围），3D 退化为外包盒；重量仍按解析式算");
                    }
                    // The path profile lies in local X ∈ [−Height, 0] and Y ∈ [−Width/2, Width/2].
                    // When swept it is turned so that local −X points up, putting the box above
                    // the path. The straight profile instead runs along local X for AxisLength and
                    // is extruded upward by Height.
                    var profile = c.HasPath
                        ? RectRegion(-c.Height, -c.Width / 2.0, c.Height, c.Width)
                        : RectRegion(0, -c.Width / 2.0, c.AxisLength, c.Width);
                    Solid3d box = c.HasPath ? Extrude(result, profile, c, verticalOffset) : Extrude(result, profile, c.Height);
                    // The box is placed along the axis by AxisMatrix, then shifted vertically in
                    // world Z by verticalOffset.
                    if (!c.HasPath && box != null) box.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, verticalOffset)) * AxisMatrix(c));
                    if (box == null) break;
                    if (c.WallThickness > 0)
                    {
                        if (c.HasPath)
                        {
                            result.Warnings.Add("折线箱涵只按解析式算空腔，几何显示为实心");
                        }
                        else
                        {
                            // 带壁厚：外皮为 Width×Height，内腔按壁厚内缩后挖空。
                            double wt = c.WallThickness;
                            // The wall thickness is taken off both sides. Width 3, Height 2 and
                            // wall 0.3 give a 2.4 × 1.4 cavity. A cavity of zero or negative size
                            // is skipped, so the box stays solid.
                            double innerW = c.Width - 2 * wt;
                            double innerH = c.Height - 2 * wt;
                            if (innerW > 1e-6 && innerH > 1e-6)
                            {
                                // The cavity runs the full axis length, so the culvert ends are
                                // open.
                                var voidProfile = RectRegion(0, -innerW / 2.0, c.AxisLength, innerW);
                                Solid3d voidBox = Extrude(result, voidProfile, innerH);
                                if (voidBox != null)
                                {
                                    // The rightmost factor lifts the cavity by the wall thickness
                                    // in local Z. The cavity then gets the same axis placement and
                                    // offset as the outer box, so its floor sits wt above the box
                                    // floor.
                                    voidBox.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, verticalOffset)) * AxisMatrix(c)
                                        * Matrix3d.Displacement(new Vector3d(0, 0, wt)));
                                    // If the subtraction fails, the solid box is kept and only a
                                    // warning is added. The cavity solid is disposed either way.
                                    try { box.BooleanOperation(BooleanOperationType.BoolSubtract, voidBox); }
                                    catch (Exception vex) { result.Warnings.Add("箱涵内腔挖空失败（量仍按壁厚算）：" + vex.Message); }
                                    finally { try { voidBox.Dispose(); } catch { } }
                                }
                            }
                        }
                    }
                    // Openings are cut only after the cavity is removed, using the same vertical
                    // offset so that sill heights are measured from the box underside.
                    CutOpenings(result, box, c, verticalOffset);
                    result.Entity = box;
                    break;
                }
                case Model3DFamily.AxisRing:
                {
                    // 外径圆柱 − 内径圆柱（内径 0 时是实心）。有折线时沿路径扫掠圆环面域。
                    double outer = c.Diameter / 2.0;
                    double inner = c.InnerDiameter / 2.0;
                    if (c.HasPath)
                    {
                        // The annulus is centred on the origin, so the swept ring is centred on
                        // the path line and needs no vertical offset.
                        Solid3d stroke = Extrude(result, AnnulusRegion(outer, inner), c, 0);
                        if (stroke == null) break;
                        result.Entity = stroke;
                        break;
                    }
                    double axisLen = c.AxisLength;
                    // The straight cylinder is built along local Z from 0 to AxisLength, then
                    // turned onto the axis.
                    Solid3d cylinder = Extrude(result, CircleRegion(outer), axisLen);
                    if (cylinder == null) break;
                    // The same frame is applied to the bore cylinder below, so the inner and outer
                    // cylinders line up exactly before the subtraction.
                    Matrix3d axisFrame = AxisMatrixAlongZ(c);
                    cylinder.TransformBy(axisFrame);
                    // An inner radius of 1e-6 or less counts as zero, and the pipe stays solid.
                    if (inner > 1e-6)
                    {
                        Solid3d holeCyl = Extrude(result, CircleRegion(inner), axisLen);
                        if (holeCyl != null)
                        {
                            try
                            {
                                holeCyl.TransformBy(axisFrame);
                                cylinder.BooleanOperation(BooleanOperationType.BoolSubtract, holeCyl);
                            }
                            catch (Exception hex) { result.Warnings.Add("管壁挖空失败（按实心管显示，算量仍按壁厚算）：" + hex.Message); }
                            finally { try { holeCyl.Dispose(); } catch { } }
                        }
                    }
                    result.Entity = cylinder;
                    break;
                }
                case Model3DFamily.Plate:
                {
                    // 底面 XY 多段线（或矩形），向上拉伸厚度。
                    var region = c.HasOutline
                        ? RegionFromPoints(c.OutlinePoints)
                        : RectRegion(-c.Width / 2.0, -c.Length / 2.0, c.Width, c.Length);
                    // With no outline, the plate is a Width × Length rectangle centred on the
                    // component origin.
                    Solid3d plate = Extrude(result, region, c.Thickness);
                    if (plate == null) break;
                    // TopElevation wins when it is set. Otherwise the top is the base plus the
                    // thickness; base 10 and thickness 0.2 give a top of 10.2.
                    double top = c.TopElevation ?? ((c.BaseElevation ?? 0) + c.Thickness);
                    // The plate is lowered by its thickness from the top, so with the example
                    // above its underside lands at 10.0. Only a translation is applied here.
                    plate.TransformBy(Matrix3d.Displacement(new Vector3d(c.OriginX, c.OriginY, top - c.Thickness)));
                    result.Entity = plate;
                    break;
                }
                case Model3DFamily.Loft:
                {
                    // 各层截面按顶面比例缩放后沿高度放样，得到棱台体。
                    var loft = BuildLoftSolid(result, c);
                    if (loft == null) break;
                    result.Entity = loft;
                    break;
                }
                case Model3DFamily.Sphere:
                {
                    // 球体（CreateSphere 以原点为球心）上移半径后平移到基准位置。
                    double diameter = c.CrownDiameter > 0 ? c.CrownDiameter : c.Diameter;
                    Solid3d sphere = Sphere(result, diameter / 2.0);
                    if (sphere == null) break;
                    // CreateSphere centres the sphere on the origin. Lifting it by its radius puts
                    // its lowest point on the base elevation.
                    sphere.TransformBy(Matrix3d.Displacement(new Vector3d(c.OriginX, c.OriginY, (c.BaseElevation ?? 0) + diameter / 2.0)));
                    result.Entity = sphere;
                    break;
                }
                case Model3DFamily.Tree:
                {
                    // 树干圆柱（高 = 树高 × 0.65）+ 树冠球（球心在干顶），布尔并成单实体（合并失败只显示树干）。
                    double trunkHeight = c.Height * 0.65;
                    Solid3d trunk = Extrude(result, CircleRegion(c.Diameter / 2.0), trunkHeight);
                    if (trunk == null) break;
                    trunk.TransformBy(Matrix3d.Displacement(new Vector3d(c.OriginX, c.OriginY, c.BaseElevation ?? 0)));
                    // A crown diameter of zero or less still yields a sphere, because Sphere
                    // raises the radius to at least 1e-6.
                    Solid3d crown = Sphere(result, c.CrownDiameter / 2.0);
                    if (crown != null)
                    {
                        crown.TransformBy(Matrix3d.Displacement(new Vector3d(c.OriginX, c.OriginY, (c.BaseElevation ?? 0) + trunkHeight)));
                        try
                        {
                            trunk.BooleanOperation(BooleanOperationType.BoolUnite, crown);
                            // The crown is disposed whether or not the union succeeds. On failure only
                            // the trunk is returned.
                        }
                        catch (Exception tex) { result.Warnings.Add("树冠合并失败（只显示树干，算量仍按株）：" + tex.Message); }
                        finally { try { crown.Dispose(); } catch { } }
                    }
                    // The trunk is returned both when the union succeeds and when it fails.
                    result.Entity = trunk;
                    break;
                }
                case Model3DFamily.Count:
                {
                    // 计数件：给一个小盒子做示意占位。
                    var profile = RectRegion(-c.Width / 2.0, -c.Length / 2.0, c.Width, c.Length);
                    Solid3d marker = Extrude(result, profile, c.Height);
                    if (marker == null) break;
                    marker.TransformBy(Matrix3d.Displacement(new Vector3d(c.OriginX, c.OriginY, c.BaseElevation ?? 0))
                        * Matrix3d.Rotation(rot, Vector3d.ZAxis, Point3d.Origin));
                    result.Entity = marker;
                    break;
                }
            }
            // 实体体积按比例系数³换算。
            if (result.Entity is Solid3d vs)
            {
                // Scale is cubed because volume grows with the third power of length; a Scale of
                // 0.001 multiplies the volume by 1e-9. If MassProperties throws, SolidVolume keeps
                // its default of 0.
                try { result.SolidVolume = vs.MassProperties.Volume * Math.Pow(c.Scale, 3); }
                catch { }
            }
            return result;
        }

        #region 基础形体

        /// <summary>轴心线矩阵（局部 Z 对齐轴线）：先绕 Y 转、再绕 Z 偏航，最后平移到起点。</summary>
        public static Matrix3d AxisMatrixAlongZ(Model3DComponent c)
        {
            // Yaw and pitch come from AxisDirection, so the path's first segment takes precedence
            // over StartPoint/EndPoint.
            var angles = AxisYawPitch(c);
            double yaw = angles.Item1, pitch = angles.Item2;
            // Rotating local Z about Y by π/2 − pitch gives (cos pitch, 0, sin pitch). The yaw
            // rotation then turns this onto the axis direction, and the displacement moves local 0
            // to AxisStart. A horizontal axis (pitch 0) sends local Z to local X before the yaw.
            return Matrix3d.Displacement(AxisStart(c) - Point3d.Origin)
                * Matrix3d.Rotation(yaw, Vector3d.ZAxis, Point3d.Origin)
                * Matrix3d.Rotation(Math.PI / 2 - pitch, Vector3d.YAxis, Point3d.Origin);
        }

        /// <summary>矩形截面（XY 面，四角，CCW）。</summary>
        public static Region RectRegion(double x, double y, double width, double height)
        {
            // With positive width and height these corners run counter-clockwise. The region is
            // built by the same polyline path as a free outline.
            var pts = new List<double[]>
            {
                new[] { x, y },
                new[] { x + width, y },
                new[] { x + width, y + height },
                new[] { x, y + height },
            };
            return RegionFromPoints(pts);
        }

        /// <summary>
        /// 圆截面（圆心原点，XY 面），经 Region.CreateFromCurves 建面域。
        /// 产出多个 Region 时只留第一个、其余释放；用过的曲线一律释放。
        /// </summary>
        public static Region CircleRegion(double radius)
        {
            // The radius is raised to at least 1e-6, so zero or negative input still gives a tiny
            // circle rather than a degenerate curve.
            double r = Math.Max(1e-6, radius);
            var collection = new DBObjectCollection();
            collection.Add(new Circle(Point3d.Origin, Vector3d.ZAxis, r));
            try
            {
                // The returned region does not depend on the source curve, which is why the curve
                // can be disposed in the finally block.
                DBObjectCollection regions = Region.CreateFromCurves(collection);
                if (regions == null || regions.Count == 0) return null;
                var region = (Region)regions[0];
                // Only the first region is returned; any others are disposed so they do not leak.
                for (int i = 1; i < regions.Count; i++) regions[i].Dispose();
                return region;
            }
            finally
            {
                foreach (DBObject curve in collection) curve.Dispose();
            }
        }

        /// <summary>按点列建闭合多段线面域（XY 面内）。点不足 3 返回 null。</summary>
        public static Region RegionFromPoints(List<double[]> points)
        {
            if (points == null || points.Count < 3) return null;
            var pl = new Polyline();
            int index = 0;
            foreach (var p in points)
            {
                // Null entries and entries with fewer than two coordinates are skipped, and the
                // index counts only the vertices actually added.
                if (p == null || p.Length < 2) continue;
                pl.AddVertexAt(index++, new Point2d(p[0], p[1]), 0, 0, 0);
            }
            // The three-point minimum is checked again after skipping. For example, four entries
            // with two invalid ones give null, and the unused polyline is disposed.
            if (index < 3) { pl.Dispose(); return null; }
            pl.Closed = true;
            var collection = new DBObjectCollection();
            collection.Add(pl);
            try
            {
                // If CreateFromCurves throws, the exception reaches the caller, and the finally
                // block still disposes the polyline.
                DBObjectCollection regions = Region.CreateFromCurves(collection);
                if (regions == null || regions.Count == 0) return null;
                var region = (Region)regions[0];
                for (int i = 1; i < regions.Count; i++) regions[i].Dispose();
                return region;
            }
            finally
            {
                foreach (DBObject curve in collection) curve.Dispose();
            }
        }

        /// <summary>
        /// 面域沿 Z 拉伸成 Solid3d（可带锥角），面域用后释放；面域为空返回 null。
        /// </summary>
        public static Solid3d Extrude(Region region, double height, double taper = 0)
        {
            if (region == null) return null;
            // The using block disposes the input region on every path, so callers must not reuse a
            // region after passing it here.
            using (region)
            {
                var solid = new Solid3d();
                // If extrusion fails, the half-built solid is disposed before the exception is
                // rethrown.
                try { solid.Extrude(region, height, taper); }
                catch { solid.Dispose(); throw; }
                return solid;
            }
        }

        /// <summary>面域沿 Z 拉伸；面域为空返回 null 并告警（拉伸异常同样返回 null）。</summary>
        private static Solid3d Extrude(BuildResult result, Region region, double height, double taper = 0)
        {
            // The warning lists the two common reasons a region-building helper returns null.
            if (region == null) { result.Warnings.Add("轮廓无法生成面域：点列少于 3 点，或轮廓自交"); return null; }
            try
            {
                var solid = Extrude(region, height, taper);
                if (solid == null) result.Warnings.Add("拉伸失败：面域为空");
                return solid;
            }
            catch (Exception ex) { result.Warnings.Add("拉伸失败：" + ex.Message); return null; }
        }

        /// <summary>球体（CreateSphere 以原点为球心），失败返回 null 并告警。</summary>
        private static Solid3d Sphere(BuildResult result, double radius)
        {
            Solid3d s = null;
            // The radius floor matches CircleRegion's, so a zero crown or diameter still gives a
            // tiny sphere.
            try { s = new Solid3d(); s.CreateSphere(Math.Max(1e-6, radius)); return s; }
            catch (Exception ex) { try { s?.Dispose(); } catch { } result.Warnings.Add("球体生成失败：" + ex.Message); return null; }
        }

        #endregion

        #region 钢截面 + 沿路径扫掠

        /// <summary>截面形状为 H，或钢结构构件（类型以 steel 开头）且截面字段齐备（H×B×tw×tf）：按 H 型截面拉伸。</summary>
        public static bool IsHexSection(Model3DComponent c)
        {
            if (c == null) return false;
            if (string.Equals(c.SectionShape, "H", StringComparison.OrdinalIgnoreCase)) return true;
            // A null Kind is treated as an empty string, which never starts with "steel".
            if (!(c.Kind ?? string.Empty).StartsWith("steel", StringComparison.OrdinalIgnoreCase)) return false;
            return c.SectionHeight > 0 && c.FlangeWidth > 0 && c.WebThickness > 0 && c.FlangeThickness > 0;
        }

        /// <summary>H 型截面多段线面域（轮廓点见 Model3DHexSection）；参数不成立返回 null。</summary>
        public static Region HexRegion(Model3DComponent c)
        {
            if (c == null) return null;
            // The three-point check guards RegionFromPoints against a section whose dimensions
            // give too few outline points.
            var pts = Model3DHexSection.Points(c.SectionHeight, c.FlangeWidth, c.WebThickness, c.FlangeThickness);
            return pts.Count < 3 ? null : RegionFromPoints(pts);
        }

        /// <summary>优先级：钢截面（HexRegion）→ 轮廓点（OutlinePoints）→ 圆截面（Diameter）→ 矩形（Width×Length）。</summary>
        public static Region SectionRegion(Model3DComponent c)
        {
            if (IsHexSection(c))
            {
                Region hex = HexRegion(c);
                if (hex != null) return hex;
            }
            // When the H region cannot be built, the checks continue with the outline, then a
            // circle, then a rectangle.
            if (c.HasOutline) return RegionFromPoints(c.OutlinePoints);
            if (Model3DMath.IsCircle(c)) return CircleRegion(c.Diameter / 2.0);
            return RectRegion(-c.Width / 2.0, -c.Length / 2.0, c.Width, c.Length);
        }

        /// <summary>沿构件折线构建用于扫掠的 3D 多段线（≥2 点），否则返回 null。</summary>
        public static Polyline3d BuildPath(Model3DComponent c)
        {
            if (c == null || !c.HasPath) return null;
            var collection = new Point3dCollection();
            foreach (double[] pt in c.PathPoints)
            {
                if (pt == null || pt.Length < 2) continue;
                // A 2-D path point takes BaseElevation, or 0, as its Z.
                double z = pt.Length > 2 ? pt[2] : (c.BaseElevation ?? 0);
                collection.Add(new Point3d(pt[0], pt[1], z));
            }
            // The 3-D polyline is left open. Fewer than two usable points give null, which the
            // sweep caller turns into a warning.
            return collection.Count < 2 ? null : new Polyline3d(Poly3dType.SimplePoly, collection, false);
        }

        /// <summary>截面沿折线拉伸体：ExtrudeAlongPath 优先，失败 → CreateSweptSolid，仍不行 → 告警退化为逐段拉伸。</summary>
        private static Solid3d Extrude(BuildResult result, Region region, Model3DComponent c, double verticalOffset)
        {
            if (region == null) { result.Warnings.Add("轮廓无法生成面域（点列少于 3 点或自交）"); return null; }
            Polyline3d path = BuildPath(c);
            if (path == null) { region.Dispose(); result.Warnings.Add("折线路径点数不足（至少 2 点）"); return null; }
            // 轮廓先按首段方向对齐到路径起点，再竖向偏移 verticalOffset。
            var firstSeg = new Model3DComponent { StartPoint = c.PathPoints[0], EndPoint = c.PathPoints[1], BaseElevation = c.BaseElevation };
            Matrix3d alignProfile = Matrix3d.Displacement(new Vector3d(0, 0, verticalOffset))
                * AxisMatrixAlongZ(firstSeg);
            try
            {
                // After this transform, local Z of the profile follows the first segment. For a
                // horizontal segment, local X ∈ [−Height, 0] maps to world Z ∈ [0, Height], so a
                // rectangular profile stands on the path before verticalOffset is applied.
                region.TransformBy(alignProfile);
                var sweep = new Solid3d();
                try
                {
                    // The taper angle 0 keeps the cross-section constant along the path.
                    sweep.ExtrudeAlongPath(region, path, 0);
                }
                catch (Exception)
                {
                    // ExtrudeAlongPath 失败时改用 CreateSweptSolid。
                    try { sweep.CreateSweptSolid(region, path, new SweepOptions()); }
                    catch (Exception) { sweep.Dispose(); throw; }
                }
                // A solid with no unmanaged object is disposed, and the code falls through to the
                // segmented fallback without a warning. In every case the path and region are
                // disposed by the finally block.
                if (sweep.UnmanagedObject != IntPtr.Zero) return sweep;
                sweep.Dispose();
            }
            catch (Exception ex)
            {
                result.Warnings.Add("折线扫掠接口失败，已退化为逐段拉伸（量仍按折线总长算）：" + ex.Message);
            }
            finally { try { path.Dispose(); } catch { } try { region.Dispose(); } catch { } }
            // The segmented fallback always uses a Width × Height rectangle, whatever profile (H,
            // annulus) was being swept.
            return ExtrudeSegmented(result, c, verticalOffset);
        }

        /// <summary>逐段拉伸兜底：每段按矩形截面拉伸、沿段定位后合并。</summary>
        private static Solid3d ExtrudeSegmented(BuildResult result, Model3DComponent c, double verticalOffset)
        {
            Solid3d merged = null;
            var pts = c.PathPoints;
            for (int i = 1; i < pts.Count; i++)
            {
                var seg = new Model3DComponent { StartPoint = pts[i - 1], EndPoint = pts[i], BaseElevation = c.BaseElevation };
                // Each pair of consecutive path points is built as its own straight component, so
                // AxisMatrix orients each piece separately.
                double segLen = seg.AxisLength;
                if (segLen <= 1e-9) continue;
                // Coincident or nearly coincident points (length ≤ 1e-9) were skipped above. Each
                // remaining piece runs along local X for exactly its segment length.
                var profile = RectRegion(0, -c.Width / 2.0, segLen, c.Width);
                Solid3d piece = Extrude(result, profile, c.Height);
                if (piece == null) continue;
                // Each piece gets the same vertical offset as the swept version would.
                piece.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, verticalOffset)) * AxisMatrix(seg));
                if (merged == null) { merged = piece; continue; }
                try
                {
                    // If a union fails, the piece is disposed anyway, and the merged solid keeps
                    // only the pieces already joined.
                    merged.BooleanOperation(BooleanOperationType.BoolUnite, piece);
                }
                catch (Exception ex) { result.Warnings.Add("折线段合并失败（各段独立显示，量仍按总长算）：" + ex.Message); }
                finally { try { piece.Dispose(); } catch { } }
            }
            // The result is null when every segment was skipped or failed.
            return merged;
        }

        #endregion

        #region 圆环面域 / 拱形

        /// <summary>圆环面域：外圆 − 内圆，内径≤0 时为整圆；挖空失败时返回外圆。</summary>
        public static Region AnnulusRegion(double outerRadius, double innerRadius)
        {
            var outer = CircleRegion(outerRadius);
            if (outer == null) return null;
            // An inner radius of 1e-6 or less returns the full disk.
            if (innerRadius <= 1e-6) return outer;
            var inner = CircleRegion(innerRadius);
            if (inner == null) return outer;
            // A failed subtraction is ignored without a warning, so the caller gets the solid
            // outer disk.
            try { outer.BooleanOperation(BooleanOperationType.BoolSubtract, inner); }
            catch (Exception) { }
            finally { try { inner.Dispose(); } catch { } }
            return outer;
        }

        /// <summary>拱形截面（宽 width、高 height）：底边 + 两侧直边 + 半圆拱顶（12 段折线逼近）。</summary>
        public static Region ArchProfile(double width, double height)
        {
            double half = Math.Max(1e-6, width / 2.0);
            // The straight sides are the height minus the crown radius; width 4 and height 3 give
            // half 2, straight 1 and the crown top at 3. When the height is below half the width,
            // straight is 0 and the crown still rises to width/2.
            double straight = Math.Max(0, height - half);
            var pts = new List<double[]> { new[] { -half, 0.0 }, new[] { half, 0.0 }, new[] { half, straight } };
            const int segments = 12;
            // This loop adds only the 11 inner arc points, from θ = 15° to 165°; the arc's two end
            // points are the right straight-side top above and the left one added below.
            for (int i = 1; i < segments; i++)
            {
                double theta = Math.PI * i / segments;
                pts.Add(new[] { half * Math.Cos(theta), straight + half * Math.Sin(theta) });
            }
            // Closing back down the left side completes a counter-clockwise outline.
            pts.Add(new[] { -half, straight });
            return RegionFromPoints(pts);
        }

        /// <summary>拱形直体：拱形截面沿局部 Z 拉伸 AxisLength，再按轴线局部坐标系定位到起点。</summary>
        private static Solid3d BuildArch(BuildResult result, Model3DComponent c)
        {
            double length = c.AxisLength;
            Region profile = ArchProfile(c.Width, c.Height);
            Solid3d span = Extrude(result, profile, length);
            if (span == null) return null;
            // ArchFrame maps the profile's Y onto the up direction perpendicular to the axis and
            // its Z onto the axis. The displacement then puts the profile's origin, the centre of
            // the base edge, on AxisStart.
            span.TransformBy(Matrix3d.Displacement(AxisStart(c) - Point3d.Origin) * ArchFrame(c));
            return span;
        }

        /// <summary>拱形折线箱涵体：沿路径各段取 Width×Height 拱形截面逐段拉伸，合并成弯曲拱体。</summary>
        private static Solid3d BuildArchPath(BuildResult result, Model3DComponent c)
        {
            Solid3d merged = null;
            var pts = c.PathPoints;
            for (int i = 1; i < pts.Count; i++)
            {
                // Each segment is built as a straight arch without a path. Its width, height and
                // elevation are copied so that BuildArch and AxisStart see the same values as the
                // full component.
                var seg = new Model3DComponent { StartPoint = pts[i - 1], EndPoint = pts[i], Width = c.Width, Height = c.Height, SectionShape = "arch", BaseElevation = c.BaseElevation };
                Solid3d piece = BuildArch(result, seg);
                if (piece == null) continue;
                if (merged == null) { merged = piece; continue; }
                try
                {
                    merged.BooleanOperation(BooleanOperationType.BoolUnite, piece);
                }
                catch (Exception ex) { result.Warnings.Add("拱形分段合并失败（各段独立显示）：" + ex.Message); }
                finally { try { piece.Dispose(); } catch { } }
            }
            return merged;
        }

        #endregion

        #region 放样 / 洞口

        /// <summary>放样体：底、中、顶三层截面按比例缩放（底、中两层带随机抖动）后放样；放样失败退化为棱柱簇。</summary>
        private static Solid3d BuildLoftSolid(BuildResult result, Model3DComponent c)
        {
            var sections = new List<Entity>();
            try
            {
                List<double[]> outline = c.HasOutline
                    ? c.OutlinePoints
                    : new List<double[]>
                    {
                        new[] { -c.Width / 2.0, -c.Length / 2.0 },
                        new[] { c.Width / 2.0, -c.Length / 2.0 },
                        new[] { c.Width / 2.0, c.Length / 2.0 },
                        new[] { -c.Width / 2.0, c.Length / 2.0 },
                    };
                double topScale = c.TopScale <= 0 ? 0.55 : Math.Min(1.2, c.TopScale);
                // The generator is seeded with RandomSeed, so the same component always gets the
                // same jitter.
                var random = new Random(c.RandomSeed);
                double[] levels = { 0, 0.5, 1 };
                // With TopScale ≤ 0 the top scale becomes 0.55 and the middle scale (1 + 0.55) / 2
                // = 0.775. The top scale is capped at 1.2.
                double[] scales = { 1, (1 + topScale) / 2.0, topScale };
                for (int level = 0; level < levels.Length; level++)
                {
                    double scale = scales[level];
                    // The bottom and middle sections get ±8% jitter per vertex; the top section
                    // stays exact.
                    double jitter = level == levels.Length - 1 ? 0 : 0.08;
                    var pl = new Polyline { Closed = true };
                    int index = 0;
                    foreach (var p in outline)
                    {
                        if (p == null || p.Length < 2) continue;
                        // The factor lies in [0.92, 1.08) and scales x and y together, moving each
                        // vertex radially about the local origin before the component offset is
                        // added.
                        double factor = 1 + (random.NextDouble() - 0.5) * 2 * jitter;
                        pl.AddVertexAt(index++, new Point2d(p[0] * scale * factor + c.OriginX, p[1] * scale * factor + c.OriginY), 0, 0, 0);
                    }
                    if (index < 3) { pl.Dispose(); continue; }
                    // The three sections sit at the base elevation, at half the height and at the
                    // full height.
                    pl.Elevation = (c.BaseElevation ?? 0) + c.Height * levels[level];
                    sections.Add(pl);
                }
                if (sections.Count < 2) { result.Warnings.Add("放样截面不足（至少 2 个）"); return null; }
                var loft = new Solid3d();
                try
                {
                    // The lofted solid is independent of its section curves, which is why the
                    // finally block can dispose every section even after a successful loft.
                    loft.CreateLoftedSolid(sections.ToArray(), new Entity[0], null, new LoftOptions());
                    return loft;
                }
                catch (Exception ex)
                {
                    try { loft.Dispose(); } catch { }
                    result.Warnings.Add("放样接口失败，已退化为棱柱簇（不规则块体，量仍按棱台公式估）：" + ex.Message);
                    // If the loft fails, this block builds a fallback shape instead; exceptions
                    // from the section-building code above reach the outer catch and return null.
                    return BuildPrismCluster(result, c);
                }
            }
            catch (Exception ex) { result.Warnings.Add("放样失败：" + ex.Message); return null; }
            finally
            {
                // This runs on every exit, including the early return when there are too few
                // sections.
                foreach (var section in sections)
                {
                    try { section.Dispose(); } catch { }
                }
            }
        }

        /// <summary>棱柱簇：在外包范围中心附近随机放 5 个六边形棱柱并合并成不规则块体。</summary>
        private static Solid3d BuildPrismCluster(BuildResult result, Model3DComponent c)
        {
            // A fresh generator with the same seed restarts the sequence, so the cluster is
            // repeatable but does not continue the loft's jitter.
            var random = new Random(c.RandomSeed);
            List<double[]> outline = c.HasOutline
                ? c.OutlinePoints
                : new List<double[]>
                {
                    new[] { -c.Width / 2.0, -c.Length / 2.0 },
                    new[] { c.Width / 2.0, -c.Length / 2.0 },
                    new[] { c.Width / 2.0, c.Length / 2.0 },
                    new[] { -c.Width / 2.0, c.Length / 2.0 },
                };
            double minX = outline.Min(p => p[0]);
            double maxX = outline.Max(p => p[0]);
            double minY = outline.Min(p => p[1]);
            double maxY = outline.Max(p => p[1]);
            double centerX = (minX + maxX) / 2.0 + c.OriginX;
            double centerY = (minY + maxY) / 2.0 + c.OriginY;
            // The sizes use the outline's bounding box; a degenerate box is raised to 1e-6 so
            // later scaling stays positive.
            double sizeX = Math.Max(1e-6, maxX - minX);
            double sizeY = Math.Max(1e-6, maxY - minY);
            Solid3d merged = null;
            const int blocks = 5;
            for (int i = 0; i < blocks; i++)
            {
                // The five blocks are spread evenly (72° apart), each turned up to a further 0.6
                // rad.
                double angle = 2 * Math.PI * i / blocks + random.NextDouble() * 0.6;
                // The centre offset is at most 18% of the smaller bounding-box side; for a 4 × 2
                // outline that is up to 0.36.
                double offset = 0.18 * Math.Min(sizeX, sizeY) * random.NextDouble();
                // The radius is 32% to 50% of the smaller side; for a 4 × 2 outline that is 0.64
                // to 1.0.
                double radius = Math.Min(sizeX, sizeY) * (0.32 + random.NextDouble() * 0.18);
                double height = c.Height * (0.55 + random.NextDouble() * 0.45);
                double cx = centerX + offset * Math.Cos(angle);
                double cy = centerY + offset * Math.Sin(angle);
                var pts = new List<double[]>();
                for (int k = 0; k < 6; k++)
                {
                    // Each hexagon vertex is nudged up to 0.3 rad, so the blocks are irregular.
                    double vertexAngle = 2 * Math.PI * k / 6.0 + random.NextDouble() * 0.3;
                    pts.Add(new[] { cx + radius * Math.Cos(vertexAngle), cy + radius * Math.Sin(vertexAngle) });
                }
                Solid3d block = Extrude(result, RegionFromPoints(pts), height);
                if (block == null) continue;
                // The outline centre already includes OriginX/OriginY, so only the base elevation
                // is added here.
                block.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, c.BaseElevation ?? 0)));
                if (merged == null) { merged = block; continue; }
                try
                {
                    merged.BooleanOperation(BooleanOperationType.BoolUnite, block);
                }
                catch (Exception ex) { result.Warnings.Add("假山块体合并失败（各块独立显示）：" + ex.Message); }
                finally { try { block.Dispose(); } catch { } }
            }
            return merged;
        }

        /// <summary>按构件洞口（起点偏移、宽、高、窗台标高、连续个数）从实体上挖洞；折线构件只告警不开洞。</summary>
        private static void CutOpenings(BuildResult result, Solid3d solid, Model3DComponent c, double verticalOffset)
        {
            if (solid == null || c.Openings == null || c.Openings.Count == 0) return;
            if (c.HasPath)
            {
                result.Warnings.Add("折线墙的洞口只按解析式扣量，几何未开洞（折线扫掠后布尔不稳）");
                return;
            }
            foreach (Model3DOpening opening in c.Openings)
            {
                // Openings with zero or negative width or height are skipped without a warning.
                if (opening == null || opening.Width <= 0 || opening.Height <= 0) continue;
                // A count of zero or less still cuts one opening.
                int count = Math.Max(1, opening.Count);
                for (int i = 0; i < count; i++)
                {
                    // Repeated openings sit edge to edge along the axis: offset 2, width 1.5 and
                    // count 3 give spans [2, 3.5], [3.5, 5] and [5, 6.5]. Across the axis the
                    // cutter extends 1 unit beyond each face so that it passes fully through the
                    // wall.
                    var profile = RectRegion(opening.Offset + i * opening.Width, -c.Width / 2.0 - 1, opening.Width, c.Width + 2);
                    Solid3d cutter = Extrude(result, profile, opening.Height);
                    if (cutter == null) continue;
                    // The sill lift is applied first, in local Z, and then the same axis placement
                    // and vertical offset as the host box, so the sill is measured from the box
                    // underside.
                    cutter.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, verticalOffset)) * AxisMatrix(c)
                        * Matrix3d.Displacement(new Vector3d(0, 0, opening.SillElevation)));
                    try { solid.BooleanOperation(BooleanOperationType.BoolSubtract, cutter); }
                    catch (Exception ex) { result.Warnings.Add("洞口开洞失败（量已按解析式扣减）：" + ex.Message); }
                    finally { try { cutter.Dispose(); } catch { } }
                }
            }
        }

        #endregion

        #region 轴心线定位（箱涵/拱）

        /// <summary>轴线局部坐标系（不含平移）：局部 X = 水平侧向，Y = 与轴线正交的向上方向，Z = 轴线方向。</summary>
        private static Matrix3d ArchFrame(Model3DComponent c)
        {
            Vector3d dir = AxisDirection(c);
            Vector3d up = Vector3d.ZAxis;
            // This removes the axis component from world up, leaving the part of up that is
            // perpendicular to the axis.
            Vector3d v = up - dir * up.DotProduct(dir);
            // A vertical axis leaves nothing, so world X is used as the up reference instead.
            if (v.Length < 1e-9) v = Vector3d.XAxis;
            v = v.GetNormal();
            // For an axis along world X, v is world Z and w = Z × X is world Y, giving the frame
            // (Y, Z, X), which is right-handed.
            Vector3d w = v.CrossProduct(dir).GetNormal();
            // The matrix columns are w, v and dir, so local X, Y and Z map onto them with no
            // translation.
            return new Matrix3d(new[]
            {
                w.X, v.X, dir.X, 0,
                w.Y, v.Y, dir.Y, 0,
                w.Z, v.Z, dir.Z, 0,
                0, 0, 0, 1,
            });
        }

        /// <summary>轴心线起点：折线首点 → StartPoint → 原点坐标。</summary>
        public static Point3d AxisStart(Model3DComponent c)
        {
            if (c.HasPath)
            {
                // Only the first path point is read here; a missing Z falls back to BaseElevation,
                // or 0.
                double[] p = c.PathPoints[0];
                return new Point3d(p[0], p[1], p.Length > 2 ? p[2] : (c.BaseElevation ?? 0));
            }
            if (c.StartPoint != null && c.StartPoint.Length >= 2)
            {
                double z = c.StartPoint.Length > 2 ? c.StartPoint[2] : (c.BaseElevation ?? 0);
                return new Point3d(c.StartPoint[0], c.StartPoint[1], z);
            }
            return new Point3d(c.OriginX, c.OriginY, c.BaseElevation ?? 0);
        }

        /// <summary>轴心方向（单位向量）。</summary>
        public static Vector3d AxisDirection(Model3DComponent c)
        {
            if (c.HasPath)
            {
                double[] first = c.PathPoints[0], second = c.PathPoints[1];
                // If the first segment has no length or lacks coordinates, the code falls through
                // to StartPoint/EndPoint and finally to world X.
                if (first != null && second != null && first.Length >= 2 && second.Length >= 2)
                {
                    Point3d s = AxisStart(c);
                    // A 2-D end point takes the start point's Z, which makes that segment
                    // horizontal.
                    double z1 = second.Length > 2 ? second[2] : s.Z;
                    Vector3d d = new Point3d(second[0], second[1], z1) - s;
                    if (d.Length > 1e-9) return d.GetNormal();
                }
            }
            if (c.StartPoint != null && c.EndPoint != null && c.StartPoint.Length >= 2 && c.EndPoint.Length >= 2)
            {
                Point3d s = AxisStart(c);
                double z1 = c.EndPoint.Length > 2 ? c.EndPoint[2] : s.Z;
                Vector3d d = new Point3d(c.EndPoint[0], c.EndPoint[1], z1) - s;
                if (d.Length > 1e-9) return d.GetNormal();
            }
            // This default keeps the axis matrices defined for components that have no usable
            // direction.
            return Vector3d.XAxis;
        }

        /// <summary>轴心线矩阵（局部 X 对齐轴线）：先绕 Y 俯仰、再绕 Z 偏航，最后平移到起点。</summary>
        public static Matrix3d AxisMatrix(Model3DComponent c)
        {
            var angles = AxisYawPitch(c);
            double yaw = angles.Item1, pitch = angles.Item2;
            return Matrix3d.Displacement(AxisStart(c) - Point3d.Origin)
                * Matrix3d.Rotation(yaw, Vector3d.ZAxis, Point3d.Origin)
                * Matrix3d.Rotation(-pitch, Vector3d.YAxis, Point3d.Origin);
        }

        /// <summary>由轴心方向求偏航角（XY 面内）与俯仰角。</summary>
        private static (double Yaw, double Pitch) AxisYawPitch(Model3DComponent c)
        {
            Vector3d dir = AxisDirection(c);
            double yaw = Math.Atan2(dir.Y, dir.X);
            // Dir.Z is clamped to [−1, 1] so that rounding cannot make Asin return NaN. For
            // example, dir (0.6, 0, 0.8) gives yaw 0 and pitch ≈ 0.927 rad (53.13°); a vertical
            // axis gives yaw 0 and pitch π/2.
            double pitch = Math.Asin(Math.Max(-1.0, Math.Min(1.0, dir.Z)));
            return (yaw, pitch);
        }

        #endregion
    }
}
