/*
 * Places one component's solid in a drawing inside a transaction the caller opens and commits.
 * Append validates the component against its kind spec, builds the entity through
 * Model3DSolidFactory and makes sure the target layer exists. It then adds the entity to the given
 * space, attaches the XData payload, and returns a Model3DWriteResult with the handle, layer,
 * computed quantities and build warnings.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>
/// Quantities are computed from the component's parameters by Model3DMath.Compute, while
/// SolidVolume is the value reported by the solid build; the two are kept separately.
/// </summary>
public sealed class Model3DWriteResult
{
    public string Handle { get; set; } = string.Empty;

    public string Layer { get; set; } = string.Empty;

    public Model3DQuantities? Quantities { get; set; }

    public double SolidVolume { get; set; }

    public List<string> Warnings { get; } = new List<string>();
}

/// <summary>
/// 把构件写进当前空间并挂 XData；<see cref="Model3DCommandHelpers.Write"/> 是它的薄包装。
/// 事务由调用方开启，再进 <see cref="Append"/>。
/// </summary>
public static class Model3DWriter
{
    public static string DefaultLayer(Model3DKindSpec spec)
    {
        // A null spec or a blank spec layer falls back to the fixed layer name.
        if (!string.IsNullOrWhiteSpace(spec?.Layer))
        {
            return spec!.Layer!;
        }
        return "三维构件";
    }

    /// <summary>先验尺寸、求实体、写图层、追加到空间；成功后挂 XData（类型+编码+构件 JSON）。</summary>
    public static Model3DWriteResult Append(Transaction transaction, Database database, BlockTableRecord space,
        Model3DComponent component, Model3DKindSpec spec, string appId, string? layer = null)
    {
        if (component == null)
        {
            throw new ArgumentNullException(nameof(component));
        }
        // A null spec is reported as an unknown kind, naming the component's Kind.
        if (spec == null)
        {
            throw new InvalidOperationException("未知构件类型：" + component.Kind);
        }
        var invalid = Model3DMath.Validate(component, spec);
        if (invalid != null)
        {
            throw new InvalidOperationException(invalid);
        }

        var build = Model3DSolidFactory.Build(component, spec);
        if (build.Entity == null)
        {
            // The build warnings become the error text, joined with full-width semicolons, or a
            // generic message is used when there are none.
            throw new InvalidOperationException(build.Warnings.Count > 0
                ? string.Join("；", build.Warnings)
                : "几何生成失败");
        }

        // An explicit layer argument takes precedence over the spec's layer.
        var layerName = string.IsNullOrWhiteSpace(layer) ? DefaultLayer(spec) : layer!;
        EnsureLayer(transaction, database, layerName);
        build.Entity.Layer = layerName;
        space.AppendEntity(build.Entity);
        // The entity is added and registered before its Handle is read, because a handle is
        // assigned only once the object is in the database.
        transaction.AddNewlyCreatedDBObject(build.Entity, true);

        // Kind is overwritten with the spec's Kind before serializing, so the stored JSON and the
        // XData kind both match the spec that built the solid.
        component.Kind = spec.Kind;
        Model3DXData.Attach(
            transaction,
            database,
            build.Entity,
            appId,
            component.Kind,
            component.Code,
            Model3DJson.ToJson(component));

        var result = new Model3DWriteResult
        {
            Handle = build.Entity.Handle.ToString(),
            Layer = layerName,
            Quantities = Model3DMath.Compute(component, spec),
            SolidVolume = build.SolidVolume,
        };
        result.Warnings.AddRange(build.Warnings);
        return result;
    }

    public static void EnsureLayer(Transaction transaction, Database database, string layer)
    {
        if (string.IsNullOrWhiteSpace(layer))
        {
            return;
        }
        var table = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (table.Has(layer))
        {
            return;
        }
        // The table is opened for write only when a new layer is needed, and apart from its name
        // the new layer keeps default properties.
        table.UpgradeOpen();
        var record = new LayerTableRecord { Name = layer };
        table.Add(record);
        transaction.AddNewlyCreatedDBObject(record, true);
    }

    public static BlockTableRecord CurrentSpace(Transaction transaction, Database database)
    {
        // The space is opened for write because Append adds the entity to it.
        return (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
    }
}
