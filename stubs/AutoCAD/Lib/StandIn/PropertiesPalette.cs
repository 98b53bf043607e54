// Part of the CAD host stand-in: the Properties palette's dynamic properties (OPM). A plug-in adds
// IDynamicProperty rows per object class through the OPM bridge (stubs/OPMNetExt, xOPM); the
// PROPERTIES command lists, for each picked object, the rows of its class and base classes that the
// property enables for it, with their current values.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows.OPM;

namespace Autodesk.AutoCAD.StandIn
{
    public static class PropertiesPalette
    {
        private static readonly Dictionary<RXClass, Manager> Managers = new Dictionary<RXClass, Manager>();

        /// <summary>The property manager of an object class (what the bridge hands out).</summary>
        public static IPropertyManager2 ManagerOf(RXClass rxClass)
        {
            lock (Managers)
            {
                if (!Managers.TryGetValue(rxClass, out var m)) Managers[rxClass] = m = new Manager();
                return m;
            }
        }

        private sealed class Manager : IPropertyManager2
        {
            internal readonly List<IDynamicProperty> Rows = new List<IDynamicProperty>();
            public void AddProperty(object pProp) { if (pProp is IDynamicProperty p && !Rows.Contains(p)) Rows.Add(p); }
            public void RemoveProperty(object pProp) { if (pProp is IDynamicProperty p) Rows.Remove(p); }
        }

        /// <summary>The rows shown for an object: name and value, for the rows that are enabled for it.</summary>
        public static List<KeyValuePair<string, string>> RowsFor(DBObject o)
        {
            var result = new List<KeyValuePair<string, string>>();
            var ptr = o.ObjectId.OldIdPtr;
            for (var cls = o.GetRXClass(); cls != null; cls = cls.MyParent)
            {
                List<IDynamicProperty> rows;
                lock (Managers) rows = Managers.TryGetValue(cls, out var m) ? m.Rows.ToList() : new List<IDynamicProperty>();
                foreach (var p in rows)
                {
                    p.IsPropertyEnabled(ptr, out int enabled);
                    if (enabled == 0) continue;
                    p.GetDisplayName(out var name);
                    object value = null;
                    p.GetCurrentValueData(ptr, ref value);
                    result.Add(new KeyValuePair<string, string>(name, Convert.ToString(value)));
                }
            }
            return result;
        }

        internal static void Command()
        {
            var doc = ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var r = doc.Editor.GetSelection();
            if (r.Status != EditorInput.PromptStatus.OK) return;
            foreach (var id in r.Value.GetObjectIds())
            {
                CadSession.WriteMessage(id.ObjectClass.DxfName + " " + id.Handle + "\n");
                foreach (var row in RowsFor(id.GetObject(OpenMode.ForRead)))
                    CadSession.WriteMessage("  " + row.Key + " = " + row.Value + "\n");
            }
        }
    }
}
