/*
 * Re-measures a stored quantity record against the entity's current geometry, so a changed shape
 * yields a changed value. The measure name comes from the record, either set explicitly or
 * inferred from its Type. Each measure accepts certain entity types, and anything else goes to
 * Fallback, which returns the stored value with Measured false and a reason. Unit conversion
 * prefers a unit found in the entity's JSON payload over the drawing's INSUNITS. Any exception
 * during measuring also ends in Fallback instead of reaching the caller.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>实时测量的结果。Why 是"为什么没量出"，面板要把它摆出来，不能让你以为还是旧值。</summary>
public sealed class LiveQuantity
{
    public double Value { get; set; }
    /// <summary>
    /// 「量出来的」还是「退回存储值」。退回存储值表示几何变了但量没跟着变——
    /// 这种单据按旧口径传给接收端，正是要拦住的。
    /// </summary>
    public bool Measured { get; set; }
    /// <summary>量算口径：volume / surface / plan / length / count。</summary>
    public string Measure { get; set; } = "volume";
    /// <summary>没量出来/退回存储值时的原因，面板照实显示。</summary>
    public string? Why { get; set; }
}

/// <summary>
/// 把当前图元按口径现量一遍：几何变了，量能跟着变。
/// </summary>
public static class QuantityLive
{
    /// <summary>实时量一条工程量记录。Measure 决定口径，认不出就退回存储值并如实说明。</summary>
    public static LiveQuantity Evaluate(Entity? entity, QuantityRecord record)
    {
        // The measure is resolved before the null check, so even an empty result carries a measure
        // name; a null record reports volume.
        var result = new LiveQuantity { Measure = record is null ? "volume" : MeasureOf(record) };
        if (entity == null || record is null) { result.Why = "图元或记录为空"; return result; }

        try
        {
            switch (result.Measure)
            {
                case "count":
                    // Count always yields 1 for a single entity, whatever the stored value is.
                    result.Value = 1;
                    result.Measured = true;
                    return result;

                case "volume":
                    if (entity is Solid3d solid)
                    {
                        double meters = MetersPerUnit(entity.Database, entity);
                        // Volume scales by the factor cubed, so 1e9 mm³ at 0.001 m per unit gives
                        // exactly 1 m³.
                        result.Value = solid.MassProperties.Volume * meters * meters * meters;
                        result.Measured = true;
                        return result;
                    }
                    return Fallback(entity, record, result, "「体积」只能从三维实体量，这个图元不是 Solid3d");

                case "surface":
                    if (entity is Solid3d s2)
                    {
                        double meters = MetersPerUnit(entity.Database, entity);
                        result.Value = s2.Area * meters * meters;   // 实体真实表面积，含洞口内壁
                        result.Measured = true;
                        // Here Why is set on a successful measurement as a caveat, so a non-null
                        // Why does not mean Measured is false.
                        result.Why = "表面积取自 Solid3d.Area（含洞口内壁，不等于模板面积）";
                        return result;
                    }
                    return Fallback(entity, record, result, "「表面积」只能从三维实体量");

                case "plan":
                {
                    double meters = MetersPerUnit(entity.Database, entity);
                    if (entity is Region region)
                    {
                        result.Value = region.Area * meters * meters;
                        result.Measured = true;
                        return result;
                    }
                    if (entity is Curve curve && curve.Closed)
                    {
                        // Area is taken as an absolute value. If reading it throws, the code moves
                        // on to the bounding-box estimate.
                        try { result.Value = Math.Abs(curve.Area) * meters * meters; result.Measured = true; return result; }
                        catch { }
                    }
                    // 没有面域/闭合轮廓时，退回包围盒的水平投影——算不出来就如实说
                    if (entity is Entity e0)
                    {
                        try
                        {
                            var ext = e0.GeometricExtents;
                            // Uses bounding-box width × depth on X and Y only, so a 3 × 2 box in
                            // metre units gives 6 m² whatever its height or shape.
                            result.Value = (ext.MaxPoint.X - ext.MinPoint.X) * (ext.MaxPoint.Y - ext.MinPoint.Y) * meters * meters;
                            result.Measured = true;
                            result.Why = "水平投影按包围盒计算（粗口径，扣减/异形请用面域）";
                            return result;
                        }
                        catch { }
                    }
                    return Fallback(entity, record, result, "「投影面积」量不出来");
                }

                case "length":
                {
                    double meters = MetersPerUnit(entity.Database, entity);
                    if (entity is Curve curve)
                    {
                        result.Value = Math.Abs(curve.GetDistanceAtParameter(curve.EndParam)) * meters;
                        result.Measured = true;
                        return result;
                    }
                    // 实体：取最长主向跨度。
                    if (entity is Solid3d sld)
                    {
                        // The span is the largest of the face spans along X, Y and Z as SolidProbe
                        // reports them, then converted to metres.
                        var faces = SolidProbe.ReadFaces(sld);
                        double maxSpan = Math.Max(SolidProbe.SpanAlong(faces, Vector3d.XAxis),
                                         Math.Max(SolidProbe.SpanAlong(faces, Vector3d.YAxis),
                                                  SolidProbe.SpanAlong(faces, Vector3d.ZAxis)));
                        result.Value = maxSpan * meters;
                        result.Measured = true;
                        result.Why = "实体长度取最长主向跨度（斜置构件该值偏大）";
                        return result;
                    }
                    return Fallback(entity, record, result, "「长度」只能从曲线/实体量");
                }

                default:
                    return Fallback(entity, record, result, "不认识的口径「" + result.Measure + "」");
            }
        }
        catch (System.Exception exception)
        {
            // The exception type name is included so the panel shows what failed, not just the
            // message.
            return Fallback(entity, record, result, "实时测量异常：" + exception.GetType().Name + " " + exception.Message);
        }
    }

    /// <summary>单位 → 米的倍数。优先载荷里的 unit，拿不到才拿图元所在图纸的 INSUNITS。</summary>
    public static double MetersPerUnit(Database database, Entity entity)
    {
        // A payload unit that is present and not blank always overrides INSUNITS, even when it is
        // a name MetersPerUnitOfName does not recognise.
        string? unit = PayloadUnit(entity);
        if (!string.IsNullOrWhiteSpace(unit)) return MetersPerUnitOfName(unit);
        return MetersPerUnitOfDrawing(database);
    }

    /// <summary>单位名称 → 米。</summary>
    public static double MetersPerUnitOfName(string? unit)
    {
        // Matching ignores case after trimming, so " MM " gives 0.001. Any unrecognised name, such
        // as feet, also gives 0.001.
        switch ((unit ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "m": case "meter": case "metre": case "米": return 1.0;
            case "cm": case "centimeter": case "厘米": return 0.01;
            case "mm": case "millimeter": case "毫米": return 0.001;
            default: return 0.001;   // 载荷没写或写怪了 → 按默认单位毫米
        }
    }

    /// <summary>ACAD INSUNITS → 米。枚举值是数据库里实际存的那个整数。</summary>
    public static double MetersPerUnitOfDrawing(Database database)
    {
        // A null database and a failure reading Insunits both give the millimetre factor 0.001.
        if (database == null) return 0.001;
        try
        {
            switch (database.Insunits)
            {
                case UnitsValue.Meters: return 1.0;
                case UnitsValue.Centimeters: return 0.01;
                case UnitsValue.Millimeters: return 0.001;
                case UnitsValue.Kilometers: return 1000.0;
                case UnitsValue.Inches: return 0.0254;
                case UnitsValue.Feet: return 0.3048;
                case UnitsValue.Yards: return 0.9144;
                case UnitsValue.Miles: return 1609.344;
                default: return 0.001;   // Unitless / 未知 → 毫米
            }
        }
        catch { return 0.001; }
    }

    /// <summary>从载荷里找 unit（"mm" | "m"），找不到 null。</summary>
    private static string? PayloadUnit(Entity entity)
    {
        // Only the first application that has a record is consulted. If that payload lacks unit or
        // is not valid JSON, the method returns null without trying the remaining applications.
        foreach (string app in CadData.PayloadApps)
        {
            if (Model3DXData.TryRead(entity, app, out var record))
            {
                try { return (JsonNode.Parse(record!.Payload) as JsonObject)?["unit"]?.ToString(); }
                catch { return null; }
            }
        }
        return null;
    }

    /// <summary>记录 Measure → 口径；显式值优先，旧值留空时按 Type 推断。</summary>
    private static string MeasureOf(QuantityRecord record)
    {
        string explicitMeasure = (record.Measure ?? string.Empty).Trim().ToLowerInvariant();
        if (explicitMeasure.Length > 0) return explicitMeasure;   // legacy 及未知口径也交给 Evaluate 落入 Fallback
        // Type is matched case-sensitively. For example, AreaSum gives plan, and an empty or
        // unknown Type gives volume.
        return (record.Type ?? string.Empty).Trim() switch
        {
            "Length" or "LengthSum" => "length",
            "Area" or "AreaSum" => "plan",
            "Count" or "CountSum" => "count",
            _ => "volume",
        };
    }

    private static LiveQuantity Fallback(Entity entity, QuantityRecord record, LiveQuantity result, string why)
    {
        result.Measured = false;
        result.Value = record.Value;
        // The legacy warning is added only when the stored value is non-zero; a stored 0 is
        // returned as 0 with just the reason.
        result.Why = Math.Abs(record.Value) > 1e-12 ? why + "；退回存储值（遗留，几何变了它不会跟着变）" : why;
        return result;
    }
}
