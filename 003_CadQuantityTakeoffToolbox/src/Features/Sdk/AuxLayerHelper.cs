/*
 * Looks up the named layer in the caller's transaction and returns its id, or adds a new layer
 * with that ACI color when it is absent.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;

namespace CadQuantityTakeoffToolbox.Features.Sdk;

// 确保辅助图层存在：已有则直接返回，否则按给定颜色新建。
public static class AuxLayerHelper
{
    public static ObjectId EnsureAuxLayer(Database database, Transaction tr, string name, short colorIndex)
    {
        var layerTable = (LayerTable)tr.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (layerTable.Has(name))
        {
            return layerTable[name];
        }

        // The table is opened for read first, so the common path where the layer exists never
        // needs write access.
        layerTable.UpgradeOpen();
        var record = new LayerTableRecord
        {
            Name = name,
            Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex),
        };
        layerTable.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
        return record.Id;
    }
}
