// Stand-in for the CAD host's entity hyperlinks (Autodesk.AutoCAD.DatabaseServices.HyperLink and the
// entity's HyperLinkCollection): the links are the entity's XData of the application PE_URL
// (name, description and sub-location per link), as the host keeps them.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class HyperLink
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string SubLocation { get; set; } = "";
        /// <summary>What the host shows for the link: its description, or its name when there is none.</summary>
        public string DisplayString => string.IsNullOrEmpty(Description) ? Name : Description;
        /// <summary>
        /// These values are fixed in this stub. In AutoCAD they describe a link reached through
        /// nested block references, so they need not be 0 and true.
        /// </summary>
        public int NestedLevel => 0;
        public bool IsOutermostContainer => true;
    }

    public partial class HyperLinkCollection
    {
        internal const string App = "PE_URL";
        private readonly Entity _owner;
        private readonly List<HyperLink> _links = new List<HyperLink>();

        internal HyperLinkCollection(Entity owner)
        {
            _owner = owner;
            var rb = owner.GetXDataForApplication(App);
            if (rb == null) return;
            var v = rb.AsArray().Skip(1).Select(t => System.Convert.ToString(t.Value)).ToList();
            for (int i = 0; i + 2 < v.Count; i += 3) _links.Add(new HyperLink { Name = v[i], Description = v[i + 1], SubLocation = v[i + 2] });
        }

        public int Count => _links.Count;
        public HyperLink this[int index] => _links[index];
        public void Add(HyperLink link) { _links.Add(link); Save(); }
        public void Insert(int index, HyperLink link) { _links.Insert(index, link); Save(); }
        public void RemoveAt(int index) { _links.RemoveAt(index); Save(); }
        public void Clear() { _links.Clear(); Save(); }

        private void Save()
        {
            var db = _owner.Database;
            if (db != null && !db.RegAppExists(App))
            {
                var t = (RegAppTable)db.RegAppTableId.Target;
                t.Add(new RegAppTableRecord { Name = App });
            }
            var rb = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, App));
            foreach (var l in _links)
            {
                rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, l.Name ?? ""));
                rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, l.Description ?? ""));
                rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, l.SubLocation ?? ""));
            }
            _owner.XData = rb;
        }
    }

    public abstract partial class Entity
    {
        public HyperLinkCollection Hyperlinks => new HyperLinkCollection(this);

        /// <summary>Whether a field object is attached to the entity (extension dictionary ACAD_FIELD).</summary>
        public bool HasFields => !ExtDict.IsNull && ExtDict.Target is DBDictionary d && !d.IsErased && d.Contains("ACAD_FIELD");

        public ObjectId GetField() => GetField("TEXT");
        public ObjectId GetField(string propertyName)
        {
            if (!HasFields) return ObjectId.Null;
            var fields = (DBDictionary)((DBDictionary)ExtDict.Target).GetAt("ACAD_FIELD").Target;
            return fields.Contains(propertyName) ? fields.GetAt(propertyName) : ObjectId.Null;
        }
    }
}
