using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadQuantityTakeoffToolbox.Features.Sdk
{
    // Returns the id of the named layer, creating it with the given color index if it does not exist.
    public static class AuxLayerHelper
    {
        /// <summary>
        /// The caller's transaction must be active, since the layer table is upgraded to write only
        /// when the layer has to be added. An existing layer is returned with its colour unchanged.
        /// </summary>
        public static ObjectId EnsureAuxLayer(Database database, Transaction tr, string name, short colorIndex)
        {
            LayerTable layerTable = (LayerTable)tr.GetObject(database.LayerTableId, OpenMode.ForRead);
            if (layerTable.Has(name))
                return layerTable[name];

            layerTable.UpgradeOpen();
            LayerTableRecord layer = new LayerTableRecord
            {
                Name = name,
                Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex),
            };
            layerTable.Add(layer);
            tr.AddNewlyCreatedDBObject(layer, true);
            return layer.Id;
        }
    }
}
