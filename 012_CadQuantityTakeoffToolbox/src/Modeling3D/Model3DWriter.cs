/*
 * Validates a component against its kind spec, builds its solid entity, makes sure the target
 * layer exists, appends the entity to the given space, and tags it with XData holding the
 * component's JSON. The result carries the handle, layer, computed quantities and any geometry
 * warnings. Every database step runs in the caller's transaction, which the caller must commit.
 * Append throws InvalidOperationException for a null spec, a validation message or a failed build,
 * and each of these is checked before any entity is appended.
 */
using AcDb = Autodesk.AutoCAD.DatabaseServices;
using AcGe = Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Modeling3D;

public sealed class Model3DWriteResult
{
    public string Handle { get; set; } = string.Empty;

    public string Layer { get; set; } = string.Empty;

    public Model3DQuantities? Quantities { get; set; }

    public double SolidVolume { get; set; }

    public List<string> Warnings { get; } = new List<string>();
}

/// <summary>
/// 三维专业工具共用的建模落库器：校验 -> 生成几何 -> 建图层 -> 加入空间 -> 挂 XData。
/// </summary>
public static class Model3DWriter
{
    public static string DefaultLayer(Model3DKindSpec spec)
    {
        // The null-conditional lets a null spec fall back to the fixed default layer name instead
        // of throwing.
        if (!string.IsNullOrWhiteSpace(spec?.Layer)) return spec.Layer;
        return "三维构件";
    }

    public static Model3DWriteResult Append(
        AcDb.Transaction transaction, AcDb.Database database,
        AcDb.BlockTableRecord space, Model3DComponent component, Model3DKindSpec spec,
        string appId, string? layer = null)
    {
        if (component is null) throw new ArgumentNullException(nameof(component));
        if (spec is null) throw new InvalidOperationException("未知构件类型：" + component.Kind);
        string error = Model3DMath.Validate(component, spec);
        // Validate signals success by returning null, so any non-null message aborts the write.
        if (error != null) throw new InvalidOperationException(error);

        Model3DSolidFactory.BuildResult built = Model3DSolidFactory.Build(component, spec);
        // When there is no entity, the build warnings become the exception text, joined with a
        // full-width semicolon.
        if (built.Entity == null) throw new InvalidOperationException(built.Warnings.Count > 0 ? string.Join("；", built.Warnings) : "几何生成失败");
        // A non-blank explicit layer wins over the spec's layer.
        string ownLayer = string.IsNullOrWhiteSpace(layer) ? DefaultLayer(spec) : layer!;
        EnsureLayer(transaction, database, ownLayer);
        built.Entity.Layer = ownLayer;

        // The entity must be in the database before Attach writes XData and before its Handle is
        // read below, because a handle is assigned only when the object is added.
        space.AppendEntity(built.Entity);
        transaction.AddNewlyCreatedDBObject(built.Entity, true);

        // The stored kind is overwritten with the spec's kind, so the XData kind and the
        // serialized JSON both use the spec's value.
        component.Kind = spec.Kind;
        Model3DXData.Attach(transaction, database, built.Entity, appId, component.Kind, component.Code, Model3DJson.ToJson(component));

        var result = new Model3DWriteResult
        {
            Handle = built.Entity.Handle.ToString(),
            Layer = ownLayer,
            Quantities = Model3DMath.Compute(component, spec),
            SolidVolume = built.SolidVolume,
        };
        result.Warnings.AddRange(built.Warnings);
        return result;
    }

    public static void EnsureLayer(AcDb.Transaction transaction, AcDb.Database database, string layer)
    {
        if (string.IsNullOrWhiteSpace(layer)) return;
        var table = (AcDb.LayerTable)transaction.GetObject(database.LayerTableId, AcDb.OpenMode.ForRead);
        if (table.Has(layer)) return;
        // The table is opened for read first and upgraded only when the layer is missing, so
        // existing layers cost no write open.
        table.UpgradeOpen();
        var record = new AcDb.LayerTableRecord { Name = layer };
        table.Add(record);
        transaction.AddNewlyCreatedDBObject(record, true);
    }

    public static AcDb.BlockTableRecord CurrentSpace(AcDb.Transaction transaction, AcDb.Database database)
        => (AcDb.BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, AcDb.OpenMode.ForWrite);
}
