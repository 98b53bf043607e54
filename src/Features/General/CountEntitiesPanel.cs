/*
 * A counting panel that replaces the base refresh. In one read transaction it walks the stored
 * ids, removes erased ones from both _ids and the table, and rewrites each surviving row with its
 * type label, layer, colour text and whole-number quantity.
 */
using System;
using System.Windows.Forms;
using CadQuantityTakeoffToolbox.Features.Sdk.Panels;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows;
using CadQuantityTakeoffToolbox.Features.Sdk;

namespace CadQuantityTakeoffToolbox.Features.General
{
    public class CountEntitiesPanel : QuantityPanelBase
    {
        public CountEntitiesPanel(QuantityPanelConfig config) : base(config) { }

        protected override void OnRefresh(object s, EventArgs e)
        {
            // With no document or no ids there is nothing to refresh, so no transaction is
            // started.
            if (_doc == null || _ids.Count == 0) return;
            using (var tr = _db.TransactionManager.StartTransaction())
            {
                // The loop runs backwards so that RemoveAt(i) cannot shift entries that have not
                // been visited yet.
                for (int i = _ids.Count - 1; i >= 0; i--)
                {
                    ObjectId id = _ids[i];
                    if (id.IsNull || id.IsErased || id.IsEffectivelyErased)
                    {
                        _ids.RemoveAt(i);
                        // A failure to remove the row is swallowed so the remaining ids still
                        // refresh.
                        try { RemoveRowByHandle(id.Handle.ToString()); } catch { }
                        continue;
                    }
                    var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    // Objects that are not entities are skipped but stay in _ids.
                    if (entity == null) continue;
                    double qty = _cfg.GetQuantity?.Invoke(entity) ?? 0;
                    string handle = id.Handle.ToString();
                    string type = _cfg.TypeLabel?.Invoke(entity) ?? entity.GetType().Name;
                    string layer = entity.Layer ?? "?";
                    int ci = entity.ColorIndex;
                    // ColorIndex 0 shows as "ByBlock" and 256 as "ByLayer". Any other index shows
                    // as its number, so 1 gives "1".
                    string color = ci == 0 ? "ByBlock" : ci == 256 ? "ByLayer" : ci.ToString();
                    string qtyText = $"{qty:F0}";
                    UpdateRowByHandle(handle, type, layer, color, qtyText);
                }
                tr.Commit();
            }
        }
    }
}
