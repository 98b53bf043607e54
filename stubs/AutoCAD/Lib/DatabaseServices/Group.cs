// Stand-in for the CAD host's group (Autodesk.AutoCAD.DatabaseServices.Group): a named set of
// entities kept in the drawing's ACAD_GROUP dictionary. Erasing the group leaves its entities; an
// erased entity drops out of the groups it was in.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Group : DBObject
    {
        private readonly List<ObjectId> _members = new List<ObjectId>();

        public Group() { }
        public Group(string description, bool selectable) { Description = description; Selectable = selectable; }

        public string Description { get; set; } = "";
        public bool Selectable { get; set; } = true;

        public void Append(ObjectId id)
        {
            if (!(id.Target is Entity)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: not an entity");
            Db?.TransactionManager.NoteOpenForWrite(this);
            if (!_members.Contains(id)) _members.Add(id);
        }

        /// <summary>The member entities still in the drawing, in the order they were added.</summary>
        public ObjectId[] GetAllEntityIds() => _members.Where(id => id.Target is Entity e && !e.IsErased).ToArray();

        /// <summary>The number of members gone from the drawing; with drop they are taken out.</summary>
        internal int ErasedMembers(bool drop)
        {
            var gone = _members.Count(id => !(id.Target is Entity e) || e.IsErased);
            if (drop && gone > 0) { Db?.TransactionManager.NoteOpenForWrite(this); _members.RemoveAll(id => !(id.Target is Entity e) || e.IsErased); }
            return gone;
        }

        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            f.Set("description", Description);
            f.Set("selectable", Selectable);
            f.Set("members", DwgFields.JoinList(_members.Where(id => !id.IsNull).Select(id => id.Handle.ToString())));
        }

        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            Description = f.Str("description", "");
            Selectable = f.Bool("selectable", true);
            _members.Clear();
            var list = f.Str("members", "");
            if (list.Length > 0)
                foreach (var h in DwgFields.SplitList(list))
                    if (f.Resolve?.Invoke(h) is Entity e) _members.Add(e.ObjectId);
        }
    }
}
