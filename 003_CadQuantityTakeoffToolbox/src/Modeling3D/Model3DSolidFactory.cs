/*
 * Turns one component's parameters into an editable AutoCAD solid, or into a null Entity plus
 * warning strings. Build first validates the input, then picks a construction by the spec's
 * Family. The constructions are extruded or swept regions, lofted profiles, spheres, and boolean
 * unions or subtractions. Every helper that takes a Region or a temporary solid disposes of it
 * itself, so callers must not reuse one after passing it in. The first failing step writes a
 * warning and returns null rather than throwing. Build then reads the finished solid's volume and
 * scales it by the cube of the component's Scale.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>
/// 三维实体工厂：用 Solid3d/Region 的原语把二维轮廓+标高直接拉伸为可编辑三维实体，不解析 SAT。
/// 参数不足或生成失败时 Entity 为空并附警告，由调用方退化为外包盒。
/// </summary>
public static class Model3DSolidFactory
{
    /// <summary>
    /// Build returns this result. A null Entity means the construction stopped early, and Warnings
    /// then holds at least one reason. Warnings can also collect non-fatal notes when Entity is
    /// set.
    /// </summary>
    public sealed class BuildResult
    {
        /// <summary>
        /// Holds the finished solid, which is a Solid3d in every branch of Build. It stays null
        /// when validation or any required construction step fails.
        /// </summary>
        public Entity Entity { get; set; }
        /// <summary>实体几何体积（mm³），以 MassProperties 为准。</summary>
        public double SolidVolume { get; set; }
        /// <summary>
        /// Build and every *OrWarn helper append to this list, so one result can gather several
        /// messages from a single call.
        /// </summary>
        public List<string> Warnings { get; } = new();
    }

    /// <summary>
    /// The spec chooses the construction family, and the component supplies dimensions, origin,
    /// elevations, path and outline. Nothing is thrown for geometry failures: each failing branch
    /// returns early with a warning and a null Entity. Failed boolean steps leave a usable but
    /// simpler solid and add a warning.
    /// </summary>
    public static BuildResult Build(Model3DComponent c, Model3DKindSpec spec)
    {
        var result = new BuildResult();
        // A null spec or a non-null validation message stops the build before any geometry is
        // created, so no database objects need disposing on these paths.
        if (spec is null) { result.Warnings.Add("未知构件类型"); return result; }
        var validation = Model3DMath.Validate(c, spec);
        if (validation is not null) { result.Warnings.Add(validation); return result; }

        // RotationAngle is in degrees and is used only by the Plate and Rotated branches. For
        // example, 90 becomes π/2.
        double rotation = c.RotationAngle * Math.PI / 180.0;
        switch (spec.Family)
        {
            case Model3DFamily.Plate:
            {
                // SectionRegion tries an H section, then outline points, then a circle, then a
                // Width × Length rectangle. Extrusion height is VerticalSize.
                var base2d = SectionRegion(c);
                var solid0 = ExtrudeOrWarn(result, base2d, c.VerticalSize);
                if (solid0 is null) return result;
                // The right-hand factor is applied first, so the solid turns about the world
                // origin and is then moved to the origin point and base elevation.
                solid0.TransformBy(
                    Matrix3d.Displacement(new Vector3d(c.OriginX, c.OriginY, c.BaseElevation ?? 0))
                    * Matrix3d.Rotation(rotation, Vector3d.ZAxis, Point3d.Origin));
                result.Entity = solid0;
                break;
            }
            case Model3DFamily.Linear:
            {
                // An arch section takes precedence over the H and rectangle paths. The comparison
                // ignores case.
                var archOpen = string.Equals(c.SectionShape, "arch", StringComparison.OrdinalIgnoreCase);
                // With a non-Bottom anchor the body is centred vertically on the axis. For
                // example, Height 600 gives extrudeBase −300, so the body spans −300..300 about
                // the axis.
                double extrudeBase = spec.AxisAnchor == Model3DAxisAnchor.Bottom ? 0 : -c.Height / 2.0;
                if (archOpen)
                {
                    var archSolid = c.HasPath
                        ? ArchAlongPathOrWarn(result, c)
                        : ArchStraightOrWarn(result, c);
                    if (archSolid is null) return result;
                    result.Entity = archSolid;
                    break;
                }
                // If an H section is requested but HexRegion yields null, the code adds the
                // warning below and falls through to the plain rectangle.
                if (IsHexSection(c))
                {
                    var hex = HexRegion(c);
                    if (hex is not null)
                    {
                        Solid3d hexSolid;
                        if (c.HasPath)
                        {
                            hexSolid = SweepOrWarn(result, hex, c, 0);
                        }
                        else
                        {
                            hexSolid = ExtrudeOrWarn(result, hex, c.AxisLength);
                            hexSolid?.TransformBy(AxisMatrixAlongZ(c));
                        }
                        if (hexSolid is null) return result;
                        result.Entity = hexSolid;
                        break;
                    }
                    result.Warnings.Add("H 截面参数不成立（翼缘厚/腹板宽超出范围），3D 退化为外包盒；重量仍按解析式算");
                }
                // For a straight member the rectangle runs along local X for the axis length and is
                // centred on the axis across its width. Extruding it by Height gives the body, which
                // AxisMatrix then lays along the axis. For a path the Width × Height section is swept.
                var rect = c.HasPath
                    ? RectRegion(-c.Height, -c.Width / 2.0, c.Height, c.Width)
                    : RectRegion(0, -c.Width / 2.0, c.AxisLength, c.Width);
                Solid3d solid;
                if (c.HasPath)
                {
                    // For a path, the rectangle is swept, and extrudeBase lifts it the same way it
                    // lifts the straight body.
                    solid = SweepOrWarn(result, rect, c, extrudeBase);
                }
                else
                {
                    solid = ExtrudeOrWarn(result, rect, c.Height);
                    solid?.TransformBy(
                        Matrix3d.Displacement(new Vector3d(0, 0, extrudeBase))
                        * AxisMatrix(c));
                }
                if (solid is null) return result;
                // A hollow box section is cut only for straight members. Swept members keep the
                // solid body and get a warning.
                if (c.WallThickness > 0)
                {
                    if (c.HasPath)
                    {
                        result.Warnings.Add("折线箱涵只按解析式算空腔，几何显示为实心");
                    }
                    else
                    {
                    double w = c.WallThickness;
                    // For example, Width 2000, Height 1500 and wall 200 give a 1600 × 1100 cavity.
                    // A wall of half the width or more gives no cavity at all.
                    double inW = c.Width - 2 * w;
                    double inH = c.Height - 2 * w;
                    if (inW > 1e-6 && inH > 1e-6)
                    {
                        // The cavity runs the full axis length, so the box is open at both ends.
                        var innerBase = RectRegion(0, -inW / 2.0, c.AxisLength, inW);
                        var inner = ExtrudeOrWarn(result, innerBase, inH);
                        if (inner is not null)
                        {
                            // The cavity is lifted and then laid along the axis like the body.
                            inner.TransformBy(
                                Matrix3d.Displacement(new Vector3d(0, 0, extrudeBase + w))
                                * AxisMatrix(c));
                            // The inner solid is disposed whether or not the subtraction succeeds.
                            // On failure the body stays solid.
                            try { solid.BooleanOperation(BooleanOperationType.BoolSubtract, inner); }
                            catch (Exception ex) { result.Warnings.Add("箱涵内腔挖空失败（量仍按壁厚算）：" + ex.Message); }
                            finally { TryDispose(inner); }
                        }
                    }
                    }
                }
                // Openings are cut after the cavity so that they pass through the hollowed body.
                CutOpenings(result, solid, c, extrudeBase);
                result.Entity = solid;
                break;
            }
            case Model3DFamily.Tube:
            {
                // Diameters become radii. For example, 300 and 260 give 150 and 130.
                double outer = c.Diameter / 2.0;
                double inner = c.InnerDiameter / 2.0;
                // A tube on a path sweeps an annulus in one step. A straight tube instead extrudes
                // a circle and subtracts a second cylinder.
                if (c.HasPath)
                {
                    var tube = SweepOrWarn(result, AnnulusRegion(outer, inner), c, 0);
                    if (tube is null) return result;
                    result.Entity = tube;
                    break;
                }
                // The circle extrudes along +Z, and AxisMatrixAlongZ turns that Z onto the axis
                // and moves it to the axis start. The same matrix is reused for the inner cylinder
                // so the two stay coaxial.
                double len0 = c.AxisLength;
                var solidT = ExtrudeOrWarn(result, CircleRegion(outer), len0);
                if (solidT is null) return result;
                var alignT = AxisMatrixAlongZ(c);
                solidT.TransformBy(alignT);
                // A zero or tiny inner radius leaves the tube as a solid rod without a warning.
                if (inner > 1e-6)
                {
                    var innerRegion = CircleRegion(inner);
                    var innerSolid = ExtrudeOrWarn(result, innerRegion, len0);
                    if (innerSolid is not null)
                    {
                        try
                        {
                            innerSolid.TransformBy(alignT);
                            solidT.BooleanOperation(BooleanOperationType.BoolSubtract, innerSolid);
                        }
                        catch (Exception ex) { result.Warnings.Add("管壁挖空失败（按实心管显示，算量仍按壁厚算）：" + ex.Message); }
                        // The inner cylinder is disposed whether or not the subtraction succeeds.
                        finally { TryDispose(innerSolid); }
                    }
                }
                result.Entity = solidT;
                break;
            }
            case Model3DFamily.Slab:
            {
                // Outline points are local to the origin. No rotation is applied to slabs, only a
                // displacement.
                var outline = c.HasOutline
                    ? RegionFromPoints(c.OutlinePoints)
                    : RectRegion(-c.Width / 2.0, -c.Length / 2.0, c.Width, c.Length);
                var solid = ExtrudeOrWarn(result, outline, c.Thickness);
                if (solid is null) return result;
                // TopElevation wins when set. Otherwise the top is base plus thickness. For
                // example, base 100 and thickness 200 give topZ 300, and the slab spans 100..300.
                double topZ = c.TopElevation ?? ((c.BaseElevation ?? 0) + c.Thickness);
                solid.TransformBy(Matrix3d.Displacement(new Vector3d(c.OriginX, c.OriginY, topZ - c.Thickness)));
                result.Entity = solid;
                break;
            }
            case Model3DFamily.Irregular:
            {
                // 不规则块体：顶底放样（梯台过渡的不规则假山块）
                var loft = LoftOrWarn(result, c);
                if (loft is null) return result;
                result.Entity = loft;
                break;
            }
            case Model3DFamily.Sphere:
            {
                // A CrownDiameter of zero or less falls back to Diameter.
                double radius = c.CrownDiameter > 0 ? c.CrownDiameter / 2.0 : c.Diameter / 2.0;
                var sphere = SphereOrWarn(result, radius);
                if (sphere is null) return result;
                // The centre is lifted by the radius so that the sphere's bottom touches the base
                // elevation.
                sphere.TransformBy(Matrix3d.Displacement(new Vector3d(c.OriginX, c.OriginY, (c.BaseElevation ?? 0) + radius)));
                result.Entity = sphere;
                break;
            }
            case Model3DFamily.Cylinder:
            {
                // 树：树干圆柱 + 树冠球体
                double trunkH = c.Height * 0.65;
                // The trunk is 65% of Height. For example, Height 5000 gives a 3250 trunk.
                var trunk = ExtrudeOrWarn(result, CircleRegion(c.Diameter / 2.0), trunkH);
                if (trunk is null) return result;
                trunk.TransformBy(Matrix3d.Displacement(new Vector3d(c.OriginX, c.OriginY, c.BaseElevation ?? 0)));
                var crown = SphereOrWarn(result, c.CrownDiameter / 2.0);
                if (crown is not null)
                {
                    // The crown centre sits at the trunk top, so the lower half of the crown
                    // overlaps the trunk and the union joins them.
                    crown.TransformBy(Matrix3d.Displacement(new Vector3d(c.OriginX, c.OriginY, (c.BaseElevation ?? 0) + trunkH)));
                    try
                    {
                        trunk.BooleanOperation(BooleanOperationType.BoolUnite, crown);
                    }
                    catch (Exception ex) { result.Warnings.Add("树冠合并失败（只显示树干，算量仍按株）：" + ex.Message); }
                    // The crown is disposed whether or not the union succeeds.
                    finally { TryDispose(crown); }
                }
                result.Entity = trunk;
                break;
            }
            case Model3DFamily.Rotated:
            {
                // Rotated：长方体
                var rect = RectRegion(-c.Width / 2.0, -c.Length / 2.0, c.Width, c.Length);
                // The box is centred on the origin in XY, rotated about the world origin, and then
                // moved, as in the Plate branch.
                var solid = ExtrudeOrWarn(result, rect, c.Height);
                if (solid is null) return result;
                solid.TransformBy(Matrix3d.Displacement(new Vector3d(c.OriginX, c.OriginY, c.BaseElevation ?? 0))
                                  * Matrix3d.Rotation(rotation, Vector3d.ZAxis, Point3d.Origin));
                result.Entity = solid;
                break;
            }
        }

        // Volume is read only from a Solid3d. Any exception from MassProperties leaves SolidVolume
        // at 0.
        if (result.Entity is Solid3d s)
        {
            // Volume scales with the cube of Scale. For example, Scale 2 multiplies the model
            // volume by 8.
            try { result.SolidVolume = s.MassProperties.Volume * Math.Pow(c.Scale, 3); } catch { }
        }
        return result;
    }

    /// <summary>轴对齐矩形面域（点列顺序生成闭合 Polyline，AutoCAD 的 Region 要求首尾闭合）。</summary>
    public static Region RectRegion(double x, double y, double width, double height)
    {
        // The corners are listed counter-clockwise starting from (x, y), so width and height run
        // along +X and +Y.
        return RegionFromPoints(new List<double[]>
        {
            new[] { x, y },
            new[] { x + width, y },
            new[] { x + width, y + height },
            new[] { x, y + height },
        });
    }

    public static Region CircleRegion(double radius)
    {
        // The radius is clamped to at least 1e-6 so that a zero or negative diameter still yields
        // a tiny circle rather than an invalid one.
        var curves = new DBObjectCollection
        {
            new Circle(Point3d.Origin, Vector3d.ZAxis, Math.Max(1e-6, radius))
        };
        try
        {
            var regions = Region.CreateFromCurves(curves);
            if (regions is null || regions.Count == 0) return null;
            var first = (Region)regions[0];
            // Only the first region is returned. Any extra regions are disposed so that they do
            // not leak.
            for (int i = 1; i < regions.Count; i++) ((DBObject)regions[i]).Dispose();
            return first;
        }
        finally
        {
            // The source curve is disposed in every case, including the early null return.
            foreach (DBObject o in curves) o.Dispose();
        }
    }

    public static Region RegionFromPoints(List<double[]> points)
    {
        // Fewer than three input points cannot enclose an area, so no Polyline is created.
        if (points is null || points.Count < 3) return null;
        var polyOwned = new Polyline();
        int vertexCount = 0;
        foreach (var p in points)
        {
            // Malformed points are skipped, and the vertex index only advances on accepted points,
            // so the polyline has no gaps.
            if (p is null || p.Length < 2) continue;
            polyOwned.AddVertexAt(vertexCount++, new Point2d(p[0], p[1]), 0, 0, 0);
        }
        if (vertexCount < 3) { polyOwned.Dispose(); return null; }
        // A polyline that is not closed does not yield a region.
        polyOwned.Closed = true; // 必须闭合：Region.CreateFromCurves 要求首尾闭合
        var curves = new DBObjectCollection { polyOwned };
        try
        {
            var regions = Region.CreateFromCurves(curves);
            if (regions is null || regions.Count == 0) return null;
            var first = (Region)regions[0];
            for (int i = 1; i < regions.Count; i++) ((DBObject)regions[i]).Dispose();
            return first;
        }
        finally
        {
            foreach (DBObject o in curves) o.Dispose();
        }
    }

    /// <summary>
    /// Takes ownership of the region: it is disposed in every case, whether extrusion succeeds or
    /// throws. A null region returns null.
    /// </summary>
    public static Solid3d Extrude(Region region, double height, double taper = 0)
    {
        if (region is null) return null;
        try
        {
            // If extrusion throws, the half-built solid is disposed before the exception is
            // rethrown to the caller.
            var solid = new Solid3d();
            try { solid.Extrude(region, height, taper); }
            catch { solid.Dispose(); throw; }
            return solid;
        }
        finally
        {
            region.Dispose();
        }
    }

    /// <summary>拉伸并把失败原因写进 result.Warnings（静默失败会让用户对着空块发懵）。</summary>
    private static Solid3d ExtrudeOrWarn(BuildResult result, Region region, double height, double taper = 0)
    {
        // Turns a null region or an extrusion exception into a warning and a null result. The
        // region is still consumed by Extrude when it is not null.
        if (region is null)
        {
            result.Warnings.Add("轮廓无法生成面域：点列少于 3 点，或轮廓自交");
            return null;
        }
        try
        {
            var solid = Extrude(region, height, taper);
            if (solid is null) result.Warnings.Add("拉伸失败：面域为空");
            return solid;
        }
        catch (Exception ex)
        {
            result.Warnings.Add("拉伸失败：" + ex.Message);
            return null;
        }
    }

    private static Solid3d SphereOrWarn(BuildResult result, double radius)
    {
        Solid3d sphere = null;
        try
        {
            sphere = new Solid3d();
            // The radius gets the same 1e-6 floor as CircleRegion.
            sphere.CreateSphere(Math.Max(1e-6, radius));
            return sphere;
        }
        catch (Exception ex)
        {
            TryDispose(sphere);
            result.Warnings.Add("球体生成失败：" + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Exceptions from Dispose are swallowed so that cleanup in finally blocks cannot hide the
    /// original result or warning.
    /// </summary>
    private static void TryDispose(IDisposable obj)
    {
        try { obj?.Dispose(); } catch { }
    }

    /// <summary>
    /// 是否按 H 截面生成 3D：截面形状为 H；或 kind 以 steel 开头且截面高、翼缘宽、
    /// 腹板厚、翼缘厚均大于 0。
    /// </summary>
    public static bool IsHexSection(Model3DComponent c)
    {
        if (c is null) return false;
        // An explicit "H" shape is accepted even when dimensions are missing. HexRegion may then
        // return null, and callers fall back to other sections.
        if (string.Equals(c.SectionShape, "H", StringComparison.OrdinalIgnoreCase)) return true;
        if (!(c.Kind ?? string.Empty).StartsWith("steel", StringComparison.OrdinalIgnoreCase)) return false;
        return c.SectionHeight > 0 && c.FlangeWidth > 0 && c.WebThickness > 0 && c.FlangeThickness > 0;
    }

    /// <summary>按 (H,B,tw,tf) 生成 H 截面面域。</summary>
    public static Region HexRegion(Model3DComponent c)
    {
        // The point list comes from Model3DHexSection.Points. Fewer than three points means no
        // region.
        if (c is null) return null;
        var pts = Model3DHexSection.Points(
            c.SectionHeight,
            c.FlangeWidth,
            c.WebThickness,
            c.FlangeThickness);
        if (pts.Count < 3) return null;
        return RegionFromPoints(pts);
    }

    /// <summary>截面面域：H 截面优先，其次截面轮廓点列，再次圆形，否则长方形（宽×长）。</summary>
    public static Region SectionRegion(Model3DComponent c)
    {
        // A failed H region does not stop the build; the outline, circle or rectangle choice is
        // tried next.
        if (IsHexSection(c))
        {
            var hex = HexRegion(c);
            if (hex is not null) return hex;
        }
        if (c.HasOutline) return RegionFromPoints(c.OutlinePoints);
        return Model3DMath.IsCircle(c)
            ? CircleRegion(c.Diameter / 2.0)
            : RectRegion(-c.Width / 2.0, -c.Length / 2.0, c.Width, c.Length);
    }

    /// <summary>路径点 → Polyline3d；z 缺失时用 BaseElevation 兜底；不足 2 点返回 null。</summary>
    public static Polyline3d BuildPath(Model3DComponent c)
    {
        // Returns null when there is no path. SweepOrWarn then warns and gives up.
        if (c is null || !c.HasPath) return null;
        var pts = new Point3dCollection();
        foreach (var p in c.PathPoints)
        {
            if (p is null || p.Length < 2) continue;
            // Two-value points take the base elevation, or 0, as their Z.
            double z = p.Length > 2 ? p[2] : (c.BaseElevation ?? 0);
            pts.Add(new Point3d(p[0], p[1], z));
        }
        // Malformed points are skipped before this count, so a path can still fail here after
        // passing HasPath.
        if (pts.Count < 2) return null;
        return new Polyline3d(Poly3dType.SimplePoly, pts, false);
    }

    /// <summary>
    /// 沿折线路径扫掠：轮廓先对齐到路径第一段方向，ExtrudeAlongPath 失败时改用
    /// Solid3d.CreateSweptSolid；仍失败则退化为逐段拉伸。
    /// </summary>
    private static Solid3d SweepOrWarn(BuildResult result, Region profile, Model3DComponent c, double verticalOffset)
    {
        // Consumes both the profile and the built path: they are disposed in the finally block
        // whether the sweep succeeds or not.
        if (profile is null)
        {
            result.Warnings.Add("轮廓无法生成面域（点列少于 3 点或自交）");
            return null;
        }
        // A missing path disposes the profile at once, because the finally block below is not
        // reached on this return.
        var path = BuildPath(c);
        if (path is null)
        {
            profile.Dispose();
            result.Warnings.Add("折线路径点数不足（至少 2 点）");
            return null;
        }
        // A temporary component built from the first two path points, so AxisMatrixAlongZ turns
        // the profile's normal onto the first segment.
        var axisRow = new Model3DComponent
        {
            StartPoint = c.PathPoints[0],
            EndPoint = c.PathPoints[1],
            BaseElevation = c.BaseElevation,
        };
        // 轮廓先对齐到路径第一段方向，再整体上抬 verticalOffset
        var xform = Matrix3d.Displacement(new Vector3d(0, 0, verticalOffset))
                    * AxisMatrixAlongZ(axisRow);
        try
        {
            // The profile is moved before sweeping so that it lies perpendicular to the path at
            // its start.
            profile.TransformBy(xform);
            var solid = new Solid3d();
            try
            {
                solid.ExtrudeAlongPath(profile, path, 0);
            }
            catch (Exception)
            {
                try
                {
                    // The second attempt uses CreateSweptSolid with default options. If it also
                    // throws, the solid is disposed and the outer catch records the warning.
                    solid.CreateSweptSolid(profile, path, new SweepOptions());
                }
                catch (Exception)
                {
                    solid.Dispose();
                    throw;
                }
            }
            // A solid whose unmanaged object is null is treated as empty. It is discarded, and the
            // segment fallback runs.
            if (solid.UnmanagedObject != IntPtr.Zero) return solid;
            solid.Dispose();
        }
        catch (Exception ex)
        {
            result.Warnings.Add("折线扫掠接口失败，已退化为逐段拉伸（量仍按折线总长算）：" + ex.Message);
        }
        finally { TryDispose(path); TryDispose(profile); }
        // Reached only when the sweep did not return. The fallback builds Width × Height
        // rectangular pieces, whatever the profile's shape was.
        return SegmentSweepOrWarn(result, c, verticalOffset);
    }

    /// <summary>把折线每一段拉成直体再布尔合并；全部失败时返回 null。</summary>
    private static Solid3d SegmentSweepOrWarn(BuildResult result, Model3DComponent c, double verticalOffset)
    {
        // Each segment becomes a temporary component so that AxisLength and AxisMatrix can be
        // reused per segment.
        Solid3d whole = null;
        var pts = c.PathPoints;
        for (int i = 1; i < pts.Count; i++)
        {
            var seg = new Model3DComponent
            {
                StartPoint = pts[i - 1],
                EndPoint = pts[i],
                BaseElevation = c.BaseElevation,
            };
            double L = seg.AxisLength;
            // Zero-length segments, such as repeated points, are skipped.
            if (L <= 1e-9) continue;
            var region = RectRegion(0, -c.Width / 2.0, L, c.Width);
            var piece = ExtrudeOrWarn(result, region, c.Height);
            if (piece is null) continue;
            piece.TransformBy(
                Matrix3d.Displacement(new Vector3d(0, 0, verticalOffset))
                * AxisMatrix(seg));
            // The first good piece becomes the accumulator. Each later piece is united into it and
            // then disposed.
            if (whole is null) whole = piece;
            else
            {
                try
                {
                    whole.BooleanOperation(BooleanOperationType.BoolUnite, piece);
                }
                catch (Exception ex) { result.Warnings.Add("折线段合并失败（各段独立显示，量仍按总长算）：" + ex.Message); }
                // A piece is disposed whether or not the union succeeds.
                finally { TryDispose(piece); }
            }
        }
        return whole;
    }

    /// <summary>环形截面（管道）：外圆面域挖掉内圆面域。</summary>
    public static Region AnnulusRegion(double outerRadius, double innerRadius)
    {
        // A null outer circle means no annulus at all.
        var outer = CircleRegion(outerRadius);
        if (outer is null) return null;
        // An inner radius of 1e-6 or less returns the full disk as a solid section.
        if (innerRadius <= 1e-6) return outer;
        var inner = CircleRegion(innerRadius);
        if (inner is null) return outer;
        try
        {
            // If the subtraction throws, the error is ignored and the full disk is returned.
            outer.BooleanOperation(BooleanOperationType.BoolSubtract, inner);
        }
        catch (Exception) { }
        finally
        {
            TryDispose(inner);
        }
        return outer;
    }

    /// <summary>拱形截面面域：下半矩形 + 半圆弧（宽 width，总高 height）。</summary>
    public static Region ArchProfile(double width, double height)
    {
        // The half-width is the arch radius. For example, width 2000 and height 1500 give r 1000.
        double r = Math.Max(1e-6, width / 2.0);
        // The rise is the straight wall below the arc. For example, 1500 − 1000 gives 500. A
        // height below the radius clamps the rise to 0, so the arc starts at the base.
        double rise = Math.Max(0, height - r);
        const int steps = 12;
        var pts = new List<double[]>
        {
            new[] { -r, 0.0 },
            new[] { r, 0.0 },
            new[] { r, rise },
        };
        // Interior arc points at 15° steps, i = 1..11. The arc ends meet the wall tops at (r,
        // rise) and (−r, rise), which are added separately.
        for (int i = 1; i < steps; i++)
        {
            double a = Math.PI * i / steps;
            pts.Add(new[] { r * Math.Cos(a), rise + r * Math.Sin(a) });
        }
        pts.Add(new[] { -r, rise });
        return RegionFromPoints(pts);
    }

    /// <summary>
    /// 直线拱形：拱形截面沿轴长拉伸后对齐到轴方向并移到轴起点；失败返回 null。
    /// </summary>
    private static Solid3d ArchStraightOrWarn(BuildResult result, Model3DComponent c)
    {
        // The profile is in XY with its base on y = 0, and it is extruded along +Z by the axis
        // length.
        double len = c.AxisLength;
        var profile = ArchProfile(c.Width, c.Height);
        var solid = ExtrudeOrWarn(result, profile, len);
        if (solid is null) return null;
        // The displacement is the left-hand factor, so it is applied after ProfileToAxis.
        solid.TransformBy(Matrix3d.Displacement(AxisStart(c) - Point3d.Origin) * ProfileToAxis(c));
        return solid;
    }

    /// <summary>拱形沿折线路径：每段对齐方向后布尔合并。</summary>
    private static Solid3d ArchAlongPathOrWarn(BuildResult result, Model3DComponent c)
    {
        // Each segment becomes a temporary arch component and is built straight. Failed pieces are
        // skipped, and later pieces are united into the first.
        Solid3d whole = null;
        var pts = c.PathPoints;
        for (int i = 1; i < pts.Count; i++)
        {
            // Only width, height and shape are copied, so the segment solids are not affected by
            // openings or wall thickness.
            var seg = new Model3DComponent
            {
                StartPoint = pts[i - 1],
                EndPoint = pts[i],
                BaseElevation = c.BaseElevation,
                Width = c.Width,
                Height = c.Height,
                SectionShape = "arch",
            };
            var piece = ArchStraightOrWarn(result, seg);
            if (piece is null) continue;
            if (whole is null) whole = piece;
            else
            {
                try
                {
                    whole.BooleanOperation(BooleanOperationType.BoolUnite, piece);
                }
                catch (Exception ex) { result.Warnings.Add("拱形分段合并失败（各段独立显示）：" + ex.Message); }
                finally { TryDispose(piece); }
            }
        }
        return whole;
    }

    /// <summary>以轴方向为局部 Z、世界 Z 在轴垂面上的投影为局部 Y 构造变换矩阵（轴竖直时改用 X 轴）。</summary>
    private static Matrix3d ProfileToAxis(Model3DComponent c)
    {
        // The local Z maps to the axis. The local Y maps to world up projected onto the plane
        // perpendicular to the axis, so the arch crown points upward on sloped axes.
        var axis = AxisDirection(c);
        var seedCand = Vector3d.ZAxis;
        // Removes the axis component from world Z. For example, an axis along +X leaves (0, 0, 1).
        var y = seedCand - axis * seedCand.DotProduct(axis);
        // A vertical axis leaves no projection, so world X is used as the up direction instead.
        if (y.Length < 1e-9) y = Vector3d.XAxis;
        y = y.GetNormal();
        // For an axis along +X with y = Z, Z × X gives local x = (0, 1, 0).
        var x = y.CrossProduct(axis).GetNormal();
        // The columns are the local x, y and axis directions.
        return new Matrix3d(new double[]
        {
            x.X, y.X, axis.X, 0,
            x.Y, y.Y, axis.Y, 0,
            x.Z, y.Z, axis.Z, 0,
            0, 0, 0, 1,
        });
    }

    /// <summary>洞口开洞：按洞口偏移、宽、高与窗台标高沿长度轴挖去矩形洞，多樘依次排开；
    /// 开洞失败只报警，不影响壳体与量。仅直线构件；折线构件的洞口只算量不开。</summary>
    private static void CutOpenings(BuildResult result, Solid3d solid, Model3DComponent c, double verticalOffset)
    {
        // No openings, or no solid, means nothing to do and no warning.
        if (solid is null || c.Openings is null || c.Openings.Count == 0) return;
        if (c.HasPath)
        {
            result.Warnings.Add("折线墙的洞口只按解析式扣量，几何未开洞（折线扫掠后布尔不稳）");
            return;
        }
        foreach (var o in c.Openings)
        {
            // Openings with a non-positive width or height are skipped silently.
            if (o is null || o.Width <= 0 || o.Height <= 0) continue;
            // A Count of zero or less still cuts one opening.
            int count = Math.Max(1, o.Count);
            for (int i = 0; i < count; i++)
            {
                // Repeated openings are placed edge to edge along the axis. For example, Offset
                // 500, Width 900 and Count 2 give cuts starting at 500 and 1400.
                double x = o.Offset + i * o.Width;
                // The cut is 1 unit wider than the wall on each side, so it passes fully through
                // the thickness.
                var region = RectRegion(x, -c.Width / 2.0 - 1.0, o.Width, c.Width + 2.0);
                var cut = ExtrudeOrWarn(result, region, o.Height);
                if (cut is null) continue;
                // The sill elevation is measured from the same base as the body, then laid along
                // the axis with the body's AxisMatrix.
                cut.TransformBy(
                    Matrix3d.Displacement(new Vector3d(0, 0, o.SillElevation + verticalOffset))
                    * AxisMatrix(c));
                try { solid.BooleanOperation(BooleanOperationType.BoolSubtract, cut); }
                catch (Exception ex) { result.Warnings.Add("洞口开洞失败（量已按解析式扣减）：" + ex.Message); }
                finally { TryDispose(cut); }
            }
        }
    }

    /// <summary>
    /// 顶底放样：把轮廓按底、中、顶三道截面等比缩放（顶部按 TopScale），分别放到 BaseElevation
    /// 至 BaseElevation+Height 的相应标高，用 Solid3d.CreateLoftedSolid 直接建实体。
    /// 放样接口失败时退化为棱柱簇；其他失败返回 null 并把原因写进 result.Warnings。
    /// </summary>
    private static Solid3d LoftOrWarn(BuildResult result, Model3DComponent c)
    {
        // Holds the closed Polylines used as loft sections. They are disposed in the finally block
        // on every exit, including after a successful loft.
        var profileRegions = new List<Entity>();
        try
        {
            var outline = c.HasOutline
                ? c.OutlinePoints
                : new List<double[]>
                {
                    new[] { -c.Width / 2.0, -c.Length / 2.0 },
                    new[] { c.Width / 2.0, -c.Length / 2.0 },
                    new[] { c.Width / 2.0, c.Length / 2.0 },
                    new[] { -c.Width / 2.0, c.Length / 2.0 },
                };
            // 底(bottom)/中层(mid)/顶(top) 三道截面，不规则块体按 RandomSeed 加水平微扰（顶面不扰动）。
            double topScale = c.TopScale <= 0 ? 0.55 : Math.Min(1.2, c.TopScale);
            // A fixed seed makes the perturbation repeatable for the same component.
            var rand = new Random(c.RandomSeed);
            var steps = new[] { 0.0, 0.5, 1.0 };
            // With the default topScale 0.55, the three sections scale by 1, 0.775 and 0.55 at
            // heights base, base + H/2 and base + H.
            var scales = new[] { 1.0, (1.0 + topScale) / 2.0, topScale };
            for (int ri = 0; ri < steps.Length; ri++)
            {
                double s = scales[ri];
                // The top section still draws one random number per vertex but with zero
                // amplitude, so it keeps its exact scaled shape.
                double jitterAmp = ri == steps.Length - 1 ? 0.0 : 0.08;
                var poly = new Polyline { Closed = true };
                int idx = 0;
                foreach (var p in outline)
                {
                    if (p is null || p.Length < 2) continue;
                    // With amplitude 0.08 the factor lies in [0.92, 1.08). It scales both
                    // coordinates of a vertex equally, so each vertex moves radially from the
                    // outline's local origin.
                    double jitter = 1.0 + (rand.NextDouble() - 0.5) * 2.0 * jitterAmp;
                    poly.AddVertexAt(idx++, new Point2d(p[0] * s * jitter + c.OriginX, p[1] * s * jitter + c.OriginY), 0, 0, 0);
                }
                // Sections with fewer than three valid vertices are dropped. The loft needs at
                // least two sections.
                if (idx < 3) { poly.Dispose(); continue; }
                poly.Elevation = (c.BaseElevation ?? 0) + c.Height * steps[ri];
                profileRegions.Add(poly);
            }
            if (profileRegions.Count < 2)
            {
                result.Warnings.Add("放样截面不足（至少 2 个）");
                return null;
            }
            // The polylines are passed as cross sections with no guides and no path, using default
            // loft options.
            var loftSolid = new Solid3d();
            try
            {
                loftSolid.CreateLoftedSolid(
                    profileRegions.ToArray(),
                    Array.Empty<Entity>(),
                    null,
                    new LoftOptions());
                return loftSolid;
            }
            catch (Exception ex)
            {
                // 放样接口失败时用棱柱簇近似不规则块体（量仍按棱台公式估）。
                try { loftSolid.Dispose(); } catch { }
                result.Warnings.Add("放样接口失败，已退化为棱柱簇（不规则块体，量仍按棱台公式估）：" + ex.Message);
                return BlockClusterOrWarn(result, c);
            }
        }
        catch (Exception ex)
        {
            result.Warnings.Add("放样失败：" + ex.Message);
            return null;
        }
        finally
        {
            // TryDispose keeps one failing Dispose from skipping the remaining sections.
            foreach (var e in profileRegions) TryDispose(e);
        }
    }

    /// <summary>
    /// 不规则块体的棱柱簇近似：在外包范围内按 RandomSeed 生成 5 个六棱柱（同构件可复现），
    /// 半径取短边的 0.32~0.5、中心偏移不超过短边的 18%、高度 ∈ [0.55H, H]，布尔合并后返回。
    /// </summary>
    private static Solid3d BlockClusterOrWarn(BuildResult result, Model3DComponent c)
    {
        // A new Random with the same seed as the loft makes the cluster repeatable for the
        // component.
        var rand = new Random(c.RandomSeed);
        double minX, maxX, minYLocal, maxYLocal;
        if (c.HasOutline)
        {
            minX = c.OutlinePoints.Min(p => p[0]);
            maxX = c.OutlinePoints.Max(p => p[0]);
            minYLocal = c.OutlinePoints.Min(p => p[1]);
            maxYLocal = c.OutlinePoints.Max(p => p[1]);
        }
        else
        {
            minX = -c.Width / 2.0; maxX = c.Width / 2.0;
            minYLocal = -c.Length / 2.0; maxYLocal = c.Length / 2.0;
        }
        // The cluster centre is the outline's bounding-box centre shifted by the origin, so the
        // blocks are placed in world XY directly.
        double cx = (minX + maxX) / 2.0 + c.OriginX;
        double cy = (minYLocal + maxYLocal) / 2.0 + c.OriginY;
        double spanX = Math.Max(1e-6, maxX - minX);
        double spanY = Math.Max(1e-6, maxYLocal - minYLocal);
        int blockCount = 5;
        Solid3d union = null;
        for (int i = 0; i < blockCount; i++)
        {
            // Five blocks are spread roughly evenly around the centre, each with up to 0.6 rad of
            // random extra angle.
            double angle = (2.0 * Math.PI * i) / blockCount + rand.NextDouble() * 0.6;
            double offLocal = 0.18 * Math.Min(spanX, spanY) * rand.NextDouble(); // 中心偏移 ≤ 18% 短边
            double bw = Math.Min(spanX, spanY) * (0.32 + rand.NextDouble() * 0.18); // 半径 ∈ [0.32,0.5]·短边
            double bh = c.Height * (0.55 + rand.NextDouble() * 0.45); // 高 ∈ [0.55,1.0]·H
            double blockXLocal = cx + offLocal * Math.Cos(angle);
            double blockYLocal = cy + offLocal * Math.Sin(angle);
            var blockOutline = new List<double[]>();
            for (int k = 0; k < 6; k++) // 六边形近似圆形截面，比长方体更"山石化"
            {
                // Each hexagon vertex gets up to 0.3 rad of angular jitter, so the blocks are
                // irregular but keep their radius.
                double a = (2.0 * Math.PI * k) / 6.0 + rand.NextDouble() * 0.3;
                blockOutline.Add(new[]
                {
                    blockXLocal + bw * Math.Cos(a),
                    blockYLocal + bw * Math.Sin(a),
                });
            }
            var block = ExtrudeOrWarn(result, RegionFromPoints(blockOutline), bh);
            if (block is null) continue; // 失败已写 warnings，跳过这一块
            // Each block stands on the base elevation. Blocks differ only in height, 0.55 to 1.0
            // of Height.
            block.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, c.BaseElevation ?? 0)));
            if (union is null) union = block;
            else
            {
                try
                {
                    union.BooleanOperation(BooleanOperationType.BoolUnite, block);
                }
                catch (Exception ex)
                {
                    result.Warnings.Add("假山块体合并失败（各块独立显示）：" + ex.Message);
                }
                finally { TryDispose(block); }
            }
        }
        return union;
    }

    /// <summary>轴起点：路径首点优先，其次 StartPoint，否则用中心 + BaseElevation。</summary>
    public static Point3d AxisStart(Model3DComponent c)
    {
        // Path points take precedence over StartPoint. Missing Z values default to the base
        // elevation, or 0.
        if (c.HasPath)
        {
            var p0 = c.PathPoints[0];
            return new Point3d(p0[0], p0[1], p0.Length > 2 ? p0[2] : (c.BaseElevation ?? 0));
        }
        if (c.StartPoint is not null && c.StartPoint.Length >= 2)
        {
            double z = c.StartPoint.Length > 2 ? c.StartPoint[2] : (c.BaseElevation ?? 0);
            return new Point3d(c.StartPoint[0], c.StartPoint[1], z);
        }
        // With neither a path nor a valid start point, the axis starts at the origin point at base
        // elevation.
        return new Point3d(c.OriginX, c.OriginY, c.BaseElevation ?? 0);
    }

    /// <summary>轴方向（单位向量）：有路径时用第一段折线，否则端点完整时用端点差，再否则默认 +X。</summary>
    public static Vector3d AxisDirection(Model3DComponent c)
    {
        // Uses the first path segment when it has a non-zero length. Otherwise it falls back to
        // the endpoints, then to +X.
        if (c.HasPath)
        {
            var p0 = c.PathPoints[0];
            var p1 = c.PathPoints[1];
            if (p0 is not null && p1 is not null && p0.Length >= 2 && p1.Length >= 2)
            {
                var s = AxisStart(c);
                // A two-value second point takes the start point's Z, so its segment is
                // horizontal.
                double z1 = p1.Length > 2 ? p1[2] : s.Z;
                var d = new Point3d(p1[0], p1[1], z1) - s;
                if (d.Length > 1e-9) return d.GetNormal();
            }
        }
        if (c.StartPoint is not null && c.EndPoint is not null && c.StartPoint.Length >= 2 && c.EndPoint.Length >= 2)
        {
            var s = AxisStart(c);
            double z = c.EndPoint.Length > 2 ? c.EndPoint[2] : s.Z;
            var d = new Point3d(c.EndPoint[0], c.EndPoint[1], z) - s;
            if (d.Length > 1e-9) return d.GetNormal();
        }
        // The +X default means a component with no usable direction is laid along world X.
        return Vector3d.XAxis;
    }

    /// <summary>
    /// 把沿 XY 截面拉伸的实体对齐到轴对齐的线状构件方向：截面在 XY 平面、Z 为拉伸高度，
    /// 先旋到轴经度（绕 Z）再按轴纬度（绕 Y）翻倒。
    /// </summary>
    public static Matrix3d AxisMatrix(Model3DComponent c)
    {
        // Applied right to left: the tilt by −elevation about Y lifts local +X to the axis slope,
        // the heading turns it about Z, and the result is moved to the axis start.
        var (heading, elevation) = HeadingAndElevation(c);
        return Matrix3d.Displacement(AxisStart(c) - Point3d.Origin)
               * Matrix3d.Rotation(heading, Vector3d.ZAxis, Point3d.Origin)
               * Matrix3d.Rotation(-elevation, Vector3d.YAxis, Point3d.Origin);
    }

    /// <summary>
    /// 沿 Z 拉伸的实体对齐到轴方向：截面在 XY 平面、拉伸方向沿局部 Z，截面原点放在轴起点。
    /// 与 AxisMatrix 的区别是绕 Y 的旋转角为 Π/2−elevation。
    /// </summary>
    public static Matrix3d AxisMatrixAlongZ(Model3DComponent c)
    {
        var (heading, elevation) = HeadingAndElevation(c);
        // The tilt π/2 − elevation turns local +Z, the extrusion direction, onto the axis. For
        // example, a horizontal axis tilts by π/2, so Z ends along the heading.
        return Matrix3d.Displacement(AxisStart(c) - Point3d.Origin)
               * Matrix3d.Rotation(heading, Vector3d.ZAxis, Point3d.Origin)
               * Matrix3d.Rotation(Math.PI / 2.0 - elevation, Vector3d.YAxis, Point3d.Origin);
    }

    private static (double heading, double elevation) HeadingAndElevation(Model3DComponent c)
    {
        var dir = AxisDirection(c);
        // The heading is the plan angle from +X. For a vertical axis, X and Y are both 0, and
        // Atan2 gives 0.
        double heading = Math.Atan2(dir.Y, dir.X);
        // Z is clamped to [−1, 1] so that rounding just past ±1 does not make Asin return NaN.
        double elevation = Math.Asin(Math.Max(-1, Math.Min(1, dir.Z)));
        return (heading, elevation);
    }
}
