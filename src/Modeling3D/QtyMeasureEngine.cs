/*
 * Turns one entity plus its tag into a quantity in metres. It first measures what the geometry
 * offers: volume and surface area for a Solid3d, area for a Region, and length plus closed area
 * for a Curve. It then picks the mode, which is the tag's own, or on Auto the one the entity type
 * suggests, and multiplies the measured value by the tag's quantity. Every failure leaves Ok false
 * with a Why instead of a count of 1. Drawing units are converted through the drawing's INSUNITS,
 * so areas scale by the factor squared and volumes by the factor cubed.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>量算结果。Why 是算不出来的原因 —— 必须有。</summary>
public sealed class QtyMeasureResult
{
    public bool Ok { get; set; }
    public double Value { get; set; }
    /// <summary>「个」「m2」「m3」。</summary>
    public string Unit { get; set; } = string.Empty;
    /// <summary>量取依据，如「按件计数」。</summary>
    public string Basis { get; set; } = string.Empty;
    /// <summary>
    /// Stays null on success and is set on every path where Measure returns with Ok false.
    /// </summary>
    public string? Why { get; set; }
    public QtyMeasure Mode { get; set; }

    public override string ToString() => Ok ? $"{Value:0.###} {Unit}（{Basis}）" : "算不出量：" + Why;
}

/// <summary>
/// 把一个图元的几何换算成工程量。
///
/// 两条铁律：
///   ① 单位先换算到米，按「无量纲倍数」折算；
///      直接拿数据库单位的数值当米用，在毫米图纸上算出来的体积会差 10⁹。
///   ② 量不出来就如实说「Why」，不退化成数量 1。
/// </summary>
public static class QtyMeasureEngine
{
    /// <summary>这些单位一律按「件」计，不量体积。</summary>
    private static readonly HashSet<string> CountUnits = new(StringComparer.OrdinalIgnoreCase)
    {
        "个", "台", "座", "樘", "组", "株", "棵", "套", "块", "只", "根", "件", "处", "系统", "站", "段",
    };

    /// <summary>
    /// Trims the unit and compares it ignoring case; null counts as empty, which is not a count
    /// unit.
    /// </summary>
    public static bool IsCountUnit(string? unit) => CountUnits.Contains((unit ?? string.Empty).Trim());

    public static QtyMeasureResult Measure(Entity? entity, QtyTag? tag)
    {
        var result = new QtyMeasureResult();
        if (entity == null) { result.Why = "没有图元"; return result; }
        tag ??= new QtyTag();

        // The tag quantity multiplies every measured value. Zero, negative and NaN quantities all
        // become 0 here and end the measurement with a Why.
        double number = tag.Quantity > 0 ? tag.Quantity : 0;
        if (number <= 0) { result.Why = "数量必须 > 0"; return result; }

        // 口径换算，绝不写死毫米
        double metersPerUnit = Takeoff.TakeoffUnits.MetersPerUnit((int)entity.Database.Insunits);

        // All three stay 0 unless the entity case below fills them, so a 0 later means the chosen
        // mode has nothing to report.
        double volume = 0;
        double area = 0;
        double length = 0;
        QtyMeasure intrinsic = QtyMeasure.Count;
        string measureWhy = string.Empty;

        switch (entity)
        {
            case Solid3d solid:
            {
                intrinsic = QtyMeasure.Volume;
                if (TryMass(solid, metersPerUnit, out var v, out var a, out var why))
                {
                    volume = v; area = a;
                    length = BoundingLength(solid) * metersPerUnit;
                }
                else measureWhy = why;
                break;
            }
            case Region region:
            {
                intrinsic = QtyMeasure.Area;
                if (TryRegionArea(region, metersPerUnit, out var a, out var why))
                {
                    area = a;
                    // Thickness is stored in drawing units. On a millimetre drawing, a 10 m²
                    // region with thickness 200 gives 200 × 0.001 = 0.2 m and therefore 2 m³.
                    double thickness = tag.Thickness * metersPerUnit;
                    if (thickness > 0) volume = area * thickness;
                    else if (tag.Mode == QtyMeasure.Volume || tag.Mode == QtyMeasure.Auto)
                        measureWhy = "Region 没有体积，要先填「厚度」";
                }
                else measureWhy = why;
                break;
            }
            case Curve curve:
            {
                if (TryCurve(curve, metersPerUnit, out var d, out var a, out var closed, out var why))
                {
                    length = d;
                    area = a;
                    // A closed curve whose area reads as zero, or fails to read, is treated as a
                    // length rather than an area.
                    intrinsic = closed && area > 0 ? QtyMeasure.Area : QtyMeasure.Length;
                }
                else measureWhy = why;
                break;
            }
            default:
                intrinsic = QtyMeasure.Count;
                break;
        }

        var mode = tag.Mode == QtyMeasure.Auto ? intrinsic : tag.Mode;
        result.Mode = mode;

        // 口径是「件」，或自动口径下单位是件类单位 → 按件计数。
        if (mode == QtyMeasure.Count || (tag.Mode == QtyMeasure.Auto && IsCountUnit(tag.Unit)))
        {
            result.Ok = true;
            result.Value = number;
            result.Unit = string.IsNullOrWhiteSpace(tag.Unit) ? "个" : tag.Unit.Trim();
            result.Basis = "按件计数";
            return result;
        }

        switch (mode)
        {
            case QtyMeasure.Volume:
                // A measuring error recorded above takes priority over the generic reason, so the
                // user sees the underlying exception text.
                if (volume <= 0) { result.Why = string.IsNullOrEmpty(measureWhy) ? "取不到体积（实体可能不是闭合体）" : measureWhy; return result; }
                // Example: a 2000 × 500 × 300 mm solid gives 3e8 mm³ × 1e-9 = 0.3 m³, and with
                // quantity 4 the result is 1.2 m³.
                result.Value = volume * number;
                result.Unit = "m3";
                result.Basis = "体积 = 实体体积（MassProperties）";
                break;

            case QtyMeasure.Area:
                if (area <= 0) { result.Why = string.IsNullOrEmpty(measureWhy) ? "取不到面积（Solid 的表面积读不出 / 曲线未闭合）" : measureWhy; return result; }
                result.Value = area * number;
                result.Unit = "m2";
                result.Basis = entity is Region ? "面积 = Region 面积" : entity is Curve ? "面积 = 闭合曲线围合面积" : "面积 = 实体表面积（Solid3d.Area）";
                break;

            case QtyMeasure.Length:
                if (length <= 0) { result.Why = string.IsNullOrEmpty(measureWhy) ? "取不到长度（该实体类型没有长度）" : measureWhy; return result; }
                result.Value = length * number;
                result.Unit = "m";
                // Only Solid3d and Curve entities fill length, so Length on a Region always ends
                // in the failure branch above.
                result.Basis = entity is Solid3d ? "长度 = 包围盒最长边" : "长度 = 曲线长度";
                break;

            // Reached for any resolved mode other than Volume, Area or Length, and reports the tag
            // quantity as a count.
            default:
                result.Ok = true;
                result.Value = number;
                result.Unit = string.IsNullOrWhiteSpace(tag.Unit) ? "个" : tag.Unit.Trim();
                result.Basis = "按件计数";
                return result;
        }

        result.Ok = true;
        return result;
    }

    /// <summary>体积 + 表面积。失败有 why 兜底 —— 不能抛给命令行。表面积读不出时记 0。</summary>
    private static bool TryMass(Solid3d solid, double metersPerUnit, out double volume, out double area, out string? why)
    {
        volume = 0; area = 0; why = null;
        try
        {
            var mass = solid.MassProperties;          // 体积三次量纲
            double k3 = metersPerUnit * metersPerUnit * metersPerUnit;
            double k2 = metersPerUnit * metersPerUnit;
            volume = mass.Volume * k3;
            // A failure to read the surface area does not fail the solid. The area stays 0, and
            // only an Area-mode request will then report it.
            try { area = solid.Area * k2; } catch { area = 0; }
            return true;
        }
        catch (System.Exception exception)
        {
            why = "实体不是有效的闭合体（布尔可能失败过）：" + exception.Message;
            return false;
        }
    }

    private static bool TryRegionArea(Region region, double metersPerUnit, out double area, out string? why)
    {
        area = 0; why = null;
        try { area = region.Area * metersPerUnit * metersPerUnit; return true; }
        catch (System.Exception exception) { why = "Region 面积读不出来：" + exception.Message; return false; }
    }

    private static bool TryCurve(Curve curve, double metersPerUnit, out double length, out double area, out bool closed, out string? why)
    {
        length = 0; area = 0; closed = false; why = null;
        try
        {
            // The distance at the end parameter is the full curve length measured from its start.
            length = curve.GetDistanceAtParameter(curve.EndParam) * metersPerUnit;
            closed = curve.Closed;
            if (closed)
            {
                try { area = curve.Area * metersPerUnit * metersPerUnit; } catch { area = 0; }
            }
            return true;
        }
        catch (System.Exception exception)
        {
            why = "曲线长度读不出来：" + exception.Message;
            return false;
        }
    }

    private static double BoundingLength(Solid3d solid)
    {
        try
        {
            var e = solid.GeometricExtents;
            double dx = e.MaxPoint.X - e.MinPoint.X;
            double dy = e.MaxPoint.Y - e.MinPoint.Y;
            double dz = e.MaxPoint.Z - e.MinPoint.Z;
            // Returns the longest of the three axis-aligned extents in drawing units. The caller
            // converts it to metres, and any failure reads as 0.
            return Math.Max(dx, Math.Max(dy, dz));
        }
        catch { return 0; }
    }
}
