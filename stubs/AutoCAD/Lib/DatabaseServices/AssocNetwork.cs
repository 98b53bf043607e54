// Stand-in for the CAD host's associative network (Autodesk.AutoCAD.DatabaseServices.AssocNetwork):
// the actions of a drawing (such as parametric constraint groups), kept under the named-object
// dictionary key the caller gives (ACAD_ASSOCNETWORK).
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class AssocNetwork : DBObject
    {
        private readonly List<ObjectId> _actions = new List<ObjectId>();
        public ObjectIdCollection GetActions => new ObjectIdCollection(_actions.Where(a => !a.IsNull && !a.IsErased));

        public void AddAction(ObjectId actionId, bool isOwner)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            _actions.Add(actionId);
        }

        /// <summary>The network under the key (null when there is none and createIfDoesNotExist is false).</summary>
        public static ObjectId GetInstanceFromDatabase(Database database, bool createIfDoesNotExist, string dictionaryKey)
        {
            var nod = (DBDictionary)database.NamedObjectsDictionaryId.Target;
            if (nod.Contains(dictionaryKey)) return nod.GetAt(dictionaryKey);
            return createIfDoesNotExist ? nod.SetAt(dictionaryKey, new AssocNetwork()) : ObjectId.Null;
        }

        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); f.Set("actions", DwgFields.JoinList(_actions.Where(a => !a.IsNull).Select(a => a.Handle.ToString()))); }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            _actions.Clear();
            var s = f.Str("actions");
            if (!string.IsNullOrEmpty(s)) foreach (var h in DwgFields.SplitList(s)) { var o = f.Resolve?.Invoke(h); if (o != null) _actions.Add(o.ObjectId); }
        }
    }

    /// <summary>A parametric constraint group (an action of the associative network).</summary>
    public partial class Assoc2dConstraintGroup : DBObject { }
}
