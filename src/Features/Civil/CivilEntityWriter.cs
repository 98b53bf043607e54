/*
 * Turns a civil component into a styled, quantity-tagged drawing entity, and holds the command
 * menu table. Append validates the component and builds its geometry. It then rescales the
 * geometry from component scale to drawing units and makes sure the target layer exists with the
 * kind's style. Finally it adds the entity to the given space inside the caller's transaction and
 * attaches component XData and a quantity record. EnsureLayer and CurrentSpace prepare the layer
 * and the writable space that Append needs. Append never commits; the caller's transaction owns
 * every object it creates.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.Takeoff;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using AutocadTransaction = Autodesk.AutoCAD.DatabaseServices.Transaction;

namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>
/// Each entry carries a group title, an item label and a command name, and the command name repeats
/// the code shown in brackets in the label.
/// </summary>
internal static class MenuData
{
    public static readonly MenuEntry[] Entries =
    {
        new("1.建筑算量", "1.1从选中算量(TJ_XZ)", "TJ_XZ"),
        new("1.建筑算量", "1.2全图算量(TJ_QT)", "TJ_QT"),
        new("1.建筑算量", "1.3构件表算量(TJ_GJT)", "TJ_GJT"),
        new("1.建筑算量", "1.4规则库(TJ_GZ)", "TJ_GZ"),
        new("1.建筑算量", "1.5拉黑图层(TJ_LH)", "TJ_LH"),
        new("1.建筑算量", "1.6自检(TJ_ZJ)", "TJ_ZJ"),
        new("1.建筑算量", "1.7模型算量(TJ_M_SL)", "TJ_M_SL"),
        new("2.场地地形与土方", "2.1建立曲面(QM_JL)", "QM_JL"),
        new("2.场地地形与土方", "2.2曲面分析(QM_FX)", "QM_FX"),
        new("2.场地地形与土方", "2.3曲面土方(QM_TF)", "QM_TF"),
        new("2.场地地形与土方", "2.4曲面着色(QM_ZS)", "QM_ZS"),
        new("2.场地地形与土方", "2.5等高线(QM_DGX)", "QM_DGX"),
        new("2.场地地形与土方", "2.6假山体积(QM_JS)", "QM_JS"),
        new("2.场地地形与土方", "2.7放坡开挖(QM_FP)", "QM_FP"),
        new("2.场地地形与土方", "2.8土方(TJ_M_TF)", "TJ_M_TF"),
        new("2.场地地形与土方", "2.9方格网土方(FGWTF)", "FGWTF"),
        new("3.建筑建模", "3.1柱(TJ_M_ZHU)", "TJ_M_ZHU"),
        new("3.建筑建模", "3.2梁(TJ_M_LIANG)", "TJ_M_LIANG"),
        new("3.建筑建模", "3.3板(TJ_M_BAN)", "TJ_M_BAN"),
        new("3.建筑建模", "3.4墙(TJ_M_QIANG)", "TJ_M_QIANG"),
        new("3.建筑建模", "3.5楼梯(TJ_M_LOUTI)", "TJ_M_LOUTI"),
        new("3.建筑建模", "3.6构造柱(TJ_M_GZZ)", "TJ_M_GZZ"),
        new("3.建筑建模", "3.7圈梁(TJ_M_QL)", "TJ_M_QL"),
        new("3.建筑建模", "3.8过梁(TJ_M_GL)", "TJ_M_GL"),
        new("3.建筑建模", "3.9女儿墙(TJ_M_NEQ)", "TJ_M_NEQ"),
        new("3.建筑建模", "3.10雨篷(TJ_M_YP)", "TJ_M_YP"),
        new("3.建筑建模", "3.11散水(TJ_M_SS)", "TJ_M_SS"),
        new("3.建筑建模", "3.12台阶(TJ_M_TJ)", "TJ_M_TJ"),
        new("3.建筑建模", "3.13板洞(TJ_M_DK)", "TJ_M_DK"),
        new("3.建筑建模", "3.14集水坑(TJ_M_JSK)", "TJ_M_JSK"),
        new("3.建筑建模", "3.15后浇带(TJ_M_HJD)", "TJ_M_HJD"),
        new("3.建筑建模", "3.16通用构件(TJ_M)", "TJ_M"),
        new("4.建筑基础", "4.1独立基础(TJ_M_DJJC)", "TJ_M_DJJC"),
        new("4.建筑基础", "4.2条形基础(TJ_M_TXJC)", "TJ_M_TXJC"),
        new("4.建筑基础", "4.3桩承台(TJ_M_CT)", "TJ_M_CT"),
        new("4.建筑基础", "4.4桩(TJ_M_ZH)", "TJ_M_ZH"),
        new("4.建筑基础", "4.5筏板(TJ_M_FB)", "TJ_M_FB"),
        new("4.建筑基础", "4.6垫层(TJ_M_DC)", "TJ_M_DC"),
        new("6.结构钢筋", "6.1柱钢筋(TJ_G_ZHU)", "TJ_G_ZHU"),
        new("6.结构钢筋", "6.2梁钢筋(TJ_G_LIANG)", "TJ_G_LIANG"),
        new("6.结构钢筋", "6.3板钢筋(TJ_G_BAN)", "TJ_G_BAN"),
        new("6.结构钢筋", "6.4墙钢筋(TJ_G_QIANG)", "TJ_G_QIANG"),
        new("6.结构钢筋", "6.5钢筋预览(TJ_G_PREVIEW)", "TJ_G_PREVIEW"),
        new("6.结构钢筋", "6.6生成钢筋图(TJ_G_DRAW)", "TJ_G_DRAW"),
        new("7.结构钢构", "7.1钢柱(TJ_M_GZ)", "TJ_M_GZ"),
        new("7.结构钢构", "7.2钢梁(TJ_M_GLIANG)", "TJ_M_GLIANG"),
        new("7.结构钢构", "7.3钢支撑(TJ_M_GZC)", "TJ_M_GZC"),
        new("7.结构钢构", "7.4檩条(TJ_M_LT)", "TJ_M_LT"),
        new("7.结构钢构", "7.5钢构件算量(TJ_G_SL)", "TJ_G_SL")
    };
}

/// <summary>
/// Returned by Append. SolidVolume is in cubic metres and GeometryScale is the factor that was
/// applied to the built geometry.
/// </summary>
public sealed class CivilWriteResult
{
    public string Handle { get; set; } = string.Empty;
    public string Layer { get; set; } = string.Empty;
    public CivilQuantities? Quantities { get; set; }
    public double SolidVolume { get; set; }
    public double GeometryScale { get; set; } = 1.0;
    public List<string> Warnings { get; } = new();
}

public static class CivilEntityWriter
{
    /// <summary>
    /// Uses the layer registered for the kind's model entry; when no entry is found, builds a name
    /// from the kind's title instead.
    /// </summary>
    public static string DefaultLayer(CivilKind kind)
    {
        return CivilModelKinds.Find(CivilComponentJson.KindName(kind))?.Layer ?? $"土建-{CivilComponentJson.KindTitle(CivilComponentJson.KindName(kind))}";
    }

    public static CivilWriteResult Append(AutocadTransaction transaction, Database database, BlockTableRecord space, CivilComponent component, string? layer = null)
    {
        if (component is null) throw new System.ArgumentNullException(nameof(component));
        // Validate and Build both set kind through out, so the kind used from here on comes from
        // Build.
        CivilKind kind = default;
        var validation = CivilComponentMath.Validate(component, out kind);
        // Validate returns null when the component is acceptable and a message otherwise, which
        // becomes the exception text.
        if (validation is not null) throw new System.InvalidOperationException(validation);
        var build = CivilSolidFactory.Build(component, out kind);
        if (build.Entity is null) throw new System.InvalidOperationException(build.Warnings.Count > 0 ? string.Join("；", build.Warnings) : "几何生成失败");
        var metersPerUnit = TakeoffUnits.MetersPerUnit((int)database.Insunits);
        // Worked example: if MetersPerUnit returns 0.001 and Scale is 1, the factor is 1000 and
        // the geometry is enlarged a thousandfold.
        var geometryScale = component.Scale / metersPerUnit;
        // A factor within 1e-12 of one skips the transform, so unscaled geometry is left
        // untouched.
        if (System.Math.Abs(geometryScale - 1.0) > 1e-12)
        {
            build.Entity.TransformBy(Matrix3d.Scaling(geometryScale, Point3d.Origin));
        }
        // A non-blank caller layer wins over the kind's default layer.
        var targetLayer = string.IsNullOrWhiteSpace(layer) ? DefaultLayer(kind) : layer!;
        EnsureLayer(transaction, database, targetLayer, CivilComponentJson.KindName(kind));
        build.Entity.Layer = targetLayer;
        Model3DStyle.ApplyToEntity(build.Entity, Model3DStyle.For(CivilComponentJson.KindName(kind)));
        // The entity is added to the space and the transaction before XData and the tag are
        // attached, and before its handle is read for the result.
        space.AppendEntity(build.Entity);
        transaction.AddNewlyCreatedDBObject(build.Entity, true);
        // Overwrites Kind with the name derived from the built kind, so the stored JSON and the
        // unit lookup agree with the geometry.
        component.Kind = CivilComponentJson.KindName(kind);
        CivilXData.Attach(transaction, database, build.Entity, component.Kind, component.Code, CivilComponentJson.ToJson(component));
        var unit = QuantityTag.UnitForCivilKind(component.Kind);
        // Quantities come from the component's own dimensions, not from the rescaled solid, so
        // drawing units do not affect the tagged value.
        var q = CivilComponentMath.Compute(component);
        QuantityTag.Attach(transaction, build.Entity, new QuantityRecord
        {
            Type = QuantityTag.TypeForUnit(unit),
            Unit = unit,
            Value = QuantityTag.ValueFor(unit, q.Length, q.Area, q.Volume, 1.0),
            Measure = QuantityTag.MeasureForUnit(unit),
            Source = "component",
            Basis = $"{QuantityTag.TitleOf(QuantityTag.TypeForUnit(unit))} = 按构件几何与规则库计算"
        });
        // Stays zero when the entity is not a Solid3d or its mass properties throw.
        var solidVolume = 0.0;
        try
        {
            if (build.Entity is Solid3d solid)
            {
                // Cubing metersPerUnit converts drawing-unit volume to cubic metres; for example,
                // 1e9 cubic units at 0.001 metres per unit give 1.
                solidVolume = solid.MassProperties.Volume * metersPerUnit * metersPerUnit * metersPerUnit;
            }
        }
        catch
        {
            // Some converted shapes may not have mass properties. The declared quantities remain authoritative.
        }
        return new CivilWriteResult
        {
            Handle = build.Entity.Handle.ToString(),
            Layer = targetLayer,
            Quantities = q,
            SolidVolume = solidVolume,
            GeometryScale = geometryScale
        };
    }

    /// <summary>
    /// Blank names are ignored. An existing layer is restyled only when ShouldRecolor says so;
    /// otherwise a new layer is created with the kind's style.
    /// </summary>
    public static void EnsureLayer(AutocadTransaction transaction, Database database, string layer, string? kind = null)
    {
        if (string.IsNullOrWhiteSpace(layer)) return;
        var style = Model3DStyle.For(kind);
        var layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (layers.Has(layer))
        {
            var record = (LayerTableRecord)transaction.GetObject(layers[layer], OpenMode.ForRead);
            if (!Model3DStyle.ShouldRecolor(record)) return;
            // Upgrades to write only when a restyle is needed, so untouched layers stay read-only.
            record.UpgradeOpen();
            Model3DStyle.ApplyToLayer(record, style);
            return;
        }
        // The layer table is opened for write only on this path, where a new record must be added.
        layers.UpgradeOpen();
        var newRecord = new LayerTableRecord { Name = layer };
        Model3DStyle.ApplyToLayer(newRecord, style);
        layers.Add(newRecord);
        transaction.AddNewlyCreatedDBObject(newRecord, true);
    }

    /// <summary>
    /// Opened for write because Append appends entities to it.
    /// </summary>
    public static BlockTableRecord CurrentSpace(AutocadTransaction transaction, Database database) => (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
}
