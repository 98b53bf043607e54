/*
 * What the MCP constraint tools read of the constraint engine's drawing state: ExportJson lists the
 * parametric constraint groups of the drawing's associative network (ACAD_ASSOCNETWORK) as
 * {ok, count, groups:[{handle}]}; a drawing without a network has no groups.
 */
using System.Collections.Generic;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadQuantityTakeoffToolbox.ConstraintEngine
{
    public class ConstraintEngineBridge
    {
        private const string AssocNetworkKey = "ACAD_ASSOCNETWORK";

        public string ExportJson(Database db)
        {
            var groups = new List<object>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // false: reading must not create a network in a drawing that has none.
                var netId = AssocNetwork.GetInstanceFromDatabase(db, false, AssocNetworkKey);
                if (!netId.IsNull)
                {
                    var net = (AssocNetwork)tr.GetObject(netId, OpenMode.ForRead);
                    foreach (ObjectId aid in net.GetActions)
                        if (tr.GetObject(aid, OpenMode.ForRead) is Assoc2dConstraintGroup)
                            groups.Add(new { handle = aid.Handle.ToString() });
                }
                tr.Commit();
            }
            return JsonSerializer.Serialize(new { ok = true, count = groups.Count, groups });
        }
    }
}
