// Stand-in for the CAD host's database types (Autodesk.AutoCAD.DatabaseServices): in-memory objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; m_value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
        public ObjectId m_value;
    }

    /// <summary>Keyed container of objects (the named-object dictionary, extension dictionaries, ...).</summary>
    public partial class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>, IEnumerable
    {
        internal readonly List<KeyValuePair<string, DBObject>> Entries = new List<KeyValuePair<string, DBObject>>();

        /// <summary>
        /// Only stored, and only TreatElementsAsHard is saved. Nothing in this stub reads either
        /// one, whereas in AutoCAD they govern how entries are owned and how duplicate keys are
        /// merged when a dictionary is cloned into another drawing.
        /// </summary>
        public bool TreatElementsAsHard { get; set; }
        public DuplicateRecordCloning MergeStyle { get; set; } = DuplicateRecordCloning.Ignore;
        public int Count => Live.Count();
        private IEnumerable<KeyValuePair<string, DBObject>> Live => Entries.Where(e => !e.Value.IsErased);
        private KeyValuePair<string, DBObject>? FindEntry(string key)
        {
            foreach (var e in Live) if (string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase)) return e;
            return null;
        }

        public bool Contains(string key) => FindEntry(key) != null;
        public bool Contains(ObjectId id) => Live.Any(e => e.Value.ObjectId == id);
        public ObjectId GetAt(string key)
        {
            var e = FindEntry(key);
            if (e == null) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "eKeyNotFound: " + key);
            return e.Value.Value.ObjectId;
        }
        public string NameAt(ObjectId id)
        {
            foreach (var e in Live) if (e.Value.ObjectId == id) return e.Key;
            throw new Runtime.Exception(ErrorStatus.KeyNotFound);
        }

        /// <summary>Adds or replaces an entry; the object joins this dictionary's database.</summary>
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            if (newValue == null) throw new ArgumentNullException(nameof(newValue));
            if (Db == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            Db.TransactionManager.NoteOpenForWrite(this);
            var existing = FindEntry(searchKey);
            if (existing != null)
            {
                if (ReferenceEquals(existing.Value.Value, newValue)) return newValue.ObjectId;
                existing.Value.Value.Erase();
                Entries.Remove(existing.Value);
            }
            if (newValue.Db == null) Db.AddObject(newValue, ObjectId);
            else newValue.Owner = ObjectId;
            Entries.Add(new KeyValuePair<string, DBObject>(searchKey, newValue));
            NotifyModified();
            return newValue.ObjectId;
        }

        public ObjectId Remove(string key)
        {
            var e = FindEntry(key);
            if (e == null) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "eKeyNotFound: " + key);
            Db?.TransactionManager.NoteOpenForWrite(this);
            Entries.Remove(e.Value);
            return e.Value.Value.ObjectId;
        }
        public void Remove(ObjectId id)
        {
            var idx = Entries.FindIndex(x => x.Value.ObjectId == id);
            if (idx < 0) throw new Runtime.Exception(ErrorStatus.KeyNotFound);
            Db?.TransactionManager.NoteOpenForWrite(this);
            Entries.RemoveAt(idx);
        }
        public void SetName(string oldName, string newName)
        {
            var e = FindEntry(oldName);
            if (e == null) throw new Runtime.Exception(ErrorStatus.KeyNotFound);
            if (Contains(newName)) throw new Runtime.Exception(ErrorStatus.DuplicateKey);
            var i = Entries.IndexOf(e.Value);
            Entries[i] = new KeyValuePair<string, DBObject>(newName, e.Value.Value);
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator() => Live.Select(e => new DBDictionaryEntry(e.Key, e.Value.ObjectId)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        internal override IEnumerable<DBObject> OwnedObjects() => Entries.Select(e => e.Value);
        internal override void RemoveOwned(DBObject child) => Entries.RemoveAll(e => ReferenceEquals(e.Value, child));

        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            var live = Entries.Where(e => !e.Value.IsErased && e.Value.HandleValue != 0).ToList();
            if (live.Count > 0) f.Set("entries", DwgFields.JoinList(live.Select(e => e.Key + "=" + e.Value.Handle)));
            if (TreatElementsAsHard) f.Set("hard", true);
        }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            TreatElementsAsHard = f.Bool("hard");
            Entries.Clear();
            var text = f.Get("entries");
            if (string.IsNullOrEmpty(text)) return;
            foreach (var item in DwgFields.SplitList(text))
            {
                var eq = item.LastIndexOf('=');
                if (eq <= 0) continue;
                var target = f.Resolve?.Invoke(item.Substring(eq + 1));
                if (target != null) Entries.Add(new KeyValuePair<string, DBObject>(item.Substring(0, eq), target));
            }
        }
    }

    /// <summary>Arbitrary data kept in a dictionary: a list of typed values.</summary>
    public partial class Xrecord : DBObject
    {
        private List<TypedValue> _data = new List<TypedValue>();
        public ResultBuffer Data
        {
            get => _data.Count == 0 ? null : new ResultBuffer(_data.ToArray());
            set { Db?.TransactionManager.NoteOpenForWrite(this); _data = value == null ? new List<TypedValue>() : value.AsArray().ToList(); NotifyModified(); }
        }
        /// <summary>
        /// Only stored, and never saved. In AutoCAD it decides whether object ids inside the data
        /// are translated when the xrecord is cloned.
        /// </summary>
        public bool XlateReferences { get; set; } = true;
        public ResultBuffer GetFromRbChain() => Data;
        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); if (_data.Count > 0) f.Set("data", DwgFields.EncodeValues(_data)); }
        protected internal override void LoadFields(DwgFields f) { base.LoadFields(f); _data = f.Values("data"); }
    }
}
