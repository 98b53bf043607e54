// Stand-in for the CAD host's named layer states (Autodesk.AutoCAD.DatabaseServices.
// LayerStateManager): a state keeps, per layer, the properties its mask names (on, frozen, locked,
// plot, colour, linetype, line weight, transparency); it is an Xrecord under the named-object
// dictionary ACAD_LAYERSTATES, so it is saved with the drawing and undone with its transaction.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [Flags]
    public enum LayerStateMasks
    {
        None = 0, On = 1, Frozen = 2, Locked = 4, Plot = 8, NewViewport = 16, Color = 32, LineType = 64,
        LineWeight = 128, PlotStyle = 256, CurrentViewport = 512, Transparency = 1024, All = 0xFFFF,
    }

    public partial class LayerStateManager
    {
        private const string DictKey = "ACAD_LAYERSTATES";
        private readonly Database _db;
        internal LayerStateManager(Database db) { _db = db; }

        public string LastRestoredLayerState { get; private set; } = "";

        private DBDictionary States(bool create)
        {
            var nod = (DBDictionary)_db.NamedObjectsDictionaryId.Target;
            if (nod.Contains(DictKey)) return (DBDictionary)nod.GetAt(DictKey).Target;
            if (!create) return null;
            var d = new DBDictionary();
            nod.SetAt(DictKey, d);
            return d;
        }

        public bool HasLayerState(string name) => States(false)?.Contains(name) ?? false;

        /// <summary>
        /// includeHidden and includeXref are ignored here, so every stored state is listed, whereas
        /// AutoCAD leaves out hidden and xref states unless asked.
        /// </summary>
        public IEnumerable<string> GetLayerStateNames(bool includeHidden, bool includeXref) =>
            (States(false) ?? new DBDictionary()).Select(e => e.Key).ToList();

        public LayerStateMasks GetLayerStateMask(string name) =>
            (LayerStateMasks)Convert.ToInt32(Record(name).Data.AsArray()[0].Value);

        private Xrecord Record(string name)
        {
            var d = States(false);
            if (d == null || !d.Contains(name)) throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound, "eKeyNotFound: 图层状态 " + name);
            return (Xrecord)d.GetAt(name).Target;
        }

        private IEnumerable<LayerTableRecord> Layers() =>
            ((LayerTable)_db.LayerTableId.Target).Cast<ObjectId>().Select(i => (LayerTableRecord)i.Target);

        public void SaveLayerState(string name, LayerStateMasks mask, ObjectId viewportId)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: 图层状态名为空");
            var values = new List<TypedValue> { new TypedValue(90, (int)mask) };
            foreach (var l in Layers())
            {
                values.Add(new TypedValue(8, l.Name));
                values.Add(new TypedValue(70, (short)((l.IsOff ? 1 : 0) | (l.IsFrozen ? 2 : 0) | (l.IsLocked ? 4 : 0) | (l.IsPlottable ? 8 : 0))));
                values.Add(new TypedValue(1, l.Color.Encode()));
                values.Add(new TypedValue(6, l.LinetypeName));
                values.Add(new TypedValue(370, (short)l.LineWeight));
                values.Add(new TypedValue(440, (int)l.Transparency.Alpha));
            }
            var d = States(true);
            if (d.Contains(name)) ((Xrecord)d.GetAt(name).Target).Data = new ResultBuffer(values.ToArray());
            else d.SetAt(name, new Xrecord { Data = new ResultBuffer(values.ToArray()) });
        }

        /// <summary>
        /// restoreFlags and viewportId are ignored here, and viewport, plot style and new-viewport
        /// settings are never restored, unlike AutoCAD.
        /// </summary>
        public void RestoreLayerState(string name, ObjectId viewportId, int restoreFlags, LayerStateMasks mask)
        {
            var v = Record(name).Data.AsArray();
            var lt = (LayerTable)_db.LayerTableId.Target;
            for (int i = 1; i + 5 < v.Length; i += 6)
            {
                var layerName = Convert.ToString(v[i].Value);
                if (!lt.Has(layerName)) continue;
                var l = (LayerTableRecord)lt[layerName].Target;
                l.UpgradeOpen();
                int flags = Convert.ToInt32(v[i + 1].Value);
                if ((mask & LayerStateMasks.On) != 0) l.IsOff = (flags & 1) != 0;
                if ((mask & LayerStateMasks.Frozen) != 0) l.IsFrozen = (flags & 2) != 0;
                if ((mask & LayerStateMasks.Locked) != 0) l.IsLocked = (flags & 4) != 0;
                if ((mask & LayerStateMasks.Plot) != 0) l.IsPlottable = (flags & 8) != 0;
                if ((mask & LayerStateMasks.Color) != 0) l.Color = Color.Decode(Convert.ToString(v[i + 2].Value));
                if ((mask & LayerStateMasks.LineType) != 0 && _db.LinetypeNamed(Convert.ToString(v[i + 3].Value)) != ObjectId.Null) l.LinetypeName = Convert.ToString(v[i + 3].Value);
                if ((mask & LayerStateMasks.LineWeight) != 0) l.LineWeight = (LineWeight)Convert.ToInt32(v[i + 4].Value);
                if ((mask & LayerStateMasks.Transparency) != 0) l.Transparency = new Transparency((byte)Convert.ToInt32(v[i + 5].Value));
            }
            LastRestoredLayerState = name;
        }

        /// <summary>Whether every layer the state names still has the state's on/frozen/locked/plot flags.</summary>
        public bool CompareLayerStateToDb(string name, ObjectId viewportId)
        {
            var v = Record(name).Data.AsArray();
            var lt = (LayerTable)_db.LayerTableId.Target;
            for (int i = 1; i + 5 < v.Length; i += 6)
            {
                var layerName = Convert.ToString(v[i].Value);
                if (!lt.Has(layerName)) continue;
                var l = (LayerTableRecord)lt[layerName].Target;
                int flags = Convert.ToInt32(v[i + 1].Value);
                int now = (l.IsOff ? 1 : 0) | (l.IsFrozen ? 2 : 0) | (l.IsLocked ? 4 : 0) | (l.IsPlottable ? 8 : 0);
                if (flags != now) return false;
            }
            return true;
        }

        public void DeleteLayerState(string name)
        {
            var d = States(false);
            if (d == null || !d.Contains(name)) throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound, "eKeyNotFound: 图层状态 " + name);
            d.GetAt(name).Target.Erase();
            d.Remove(name);
        }
    }

    public partial class Database
    {
        /// <summary>
        /// Each access makes a fresh manager, so LastRestoredLayerState is empty again on the next
        /// access, whereas AutoCAD reports the drawing's last restored state.
        /// </summary>
        public LayerStateManager LayerStateManager => new LayerStateManager(this);
    }
}
