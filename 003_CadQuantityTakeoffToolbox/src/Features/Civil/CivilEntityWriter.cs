/*
 * Writes a validated civil component into a drawing as a solid. Append checks the component,
 * builds the geometry, makes sure the target layer exists, and adds the entity to the given space
 * inside the caller's transaction. It then attaches XData holding the component's kind, code and
 * JSON. CurrentSpace opens the active space for write so it can be passed to Append.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>
/// 土建构件写入器：将构件生成为 SOLID 并附加 XData，供工具箱服务层复用。
/// </summary>
public static class CivilEntityWriter
{
    public static string DefaultLayer(CivilComponentKind kind) => "土建-" + CivilComponentJson.KindTitle(CivilComponentJson.KindName(kind));

    /// <summary>在给定事务和空间中写入构件实体（SOLID + XData）。</summary>
    public static CivilWriteResult Append(
        Transaction transaction,
        Database database,
        BlockTableRecord space,
        CivilComponent component,
        string? layer = null)
    {
        if (component is null)
        {
            throw new ArgumentNullException(nameof(component));
        }

        // Validation runs before any geometry is built, so an invalid component throws with the
        // validator's message and nothing is added to the database.
        var v = CivilComponentMath.Validate(component, out var kind);
        if (v is not null)
        {
            throw new InvalidOperationException(v);
        }

        // Build overwrites the kind from Validate; this value sets both the default layer and the
        // kind name that is stored.
        var built = CivilSolidFactory.Build(component, out kind);
        if (built.Entity is null)
        {
            // Warnings are joined with full-width semicolons; if there are none, a generic
            // geometry-failure message is used.
            throw new InvalidOperationException(built.Warnings.Count > 0 ? string.Join("；", built.Warnings) : "几何生成失败");
        }

        var layerName = string.IsNullOrWhiteSpace(layer) ? DefaultLayer(kind) : layer;
        EnsureLayer(transaction, database, layerName);
        built.Entity.Layer = layerName;
        space.AppendEntity(built.Entity);
        transaction.AddNewlyCreatedDBObject(built.Entity, true);

        // Kind is set to the normalized name before serializing, so the JSON in XData matches the
        // kind passed alongside it.
        component.Kind = CivilComponentJson.KindName(kind);
        CivilXData.Attach(transaction, database, built.Entity, component.Kind, component.Code, CivilComponentJson.ToJson(component));

        return new CivilWriteResult
        {
            Handle = built.Entity.Handle.ToString(),
            Layer = layerName,
            Quantities = CivilComponentMath.Compute(component),
            SolidVolume = built.SolidVolume
        };
    }

    public static void EnsureLayer(Transaction transaction, Database database, string layer)
    {
        if (string.IsNullOrWhiteSpace(layer))
        {
            return;
        }

        // The table is opened for read and upgraded only when the layer is missing.
        var table = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (table.Has(layer))
        {
            return;
        }

        table.UpgradeOpen();
        var record = new LayerTableRecord { Name = layer };
        table.Add(record);
        transaction.AddNewlyCreatedDBObject(record, true);
    }

    public static BlockTableRecord CurrentSpace(Transaction transaction, Database database)
        => (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
}
