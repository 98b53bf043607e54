// Stand-in for the CAD host's database types (Autodesk.AutoCAD.DatabaseServices): in-memory objects.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Every object of a database. Its state is written to and read from <see cref="DwgFields"/>
    /// (SaveFields/LoadFields), which serves both the drawing file and a transaction's undo.
    /// </summary>
    public abstract partial class DBObject : GraphicsInterface.Drawable
    {
        internal Database Db;
        internal long HandleValue;
        internal ObjectId Owner;
        private bool _erased;
        // a new object is open for write until a transaction hands it out again
        private OpenMode _openMode = OpenMode.ForWrite;
        /// <summary>XData per registered application, in the order they were added.</summary>
        internal readonly List<KeyValuePair<string, List<TypedValue>>> XDataApps = new List<KeyValuePair<string, List<TypedValue>>>();
        internal ObjectId ExtDict;

        public ObjectId ObjectId => Db == null ? ObjectId.Null : new ObjectId(this);
        public override ObjectId Id => ObjectId;
        public Handle Handle => new Handle(HandleValue);
        public Database Database => Db;
        public ObjectId OwnerId { get => Owner; set => Owner = value; }
        public bool IsErased => _erased;
        public bool IsWriteEnabled => _openMode == OpenMode.ForWrite;
        public bool IsReadEnabled => true;
        public bool IsNotifyEnabled => false;
        public bool IsNewObject => Db == null;
        /// <summary>
        /// Always true in this stub; the host reports whether the object has been changed while it
        /// was open.
        /// </summary>
        public bool IsModified => true;
        public bool IsTransactionResident => Db != null;
        public bool IsPersistent => Db != null;
        public bool IsAProxy => false;
        public bool IsUndoing => false;
        public bool IsCancelling => false;
        public bool IsReallyClosing => false;
        public bool HasSaveVersionOverride => false;
        public ObjectId ExtensionDictionary => ExtDict;
        public string ClassName => GetRXClass().Name;

        public event ObjectEventHandler Modified;
        public event ObjectErasedEventHandler Erased;
        public event EventHandler Copied;

        internal void OpenedFor(OpenMode mode) { _openMode = mode; }

        public void UpgradeOpen()
        {
            if (_openMode == OpenMode.ForWrite) return;
            Db?.TransactionManager.NoteOpenForWrite(this);
            _openMode = OpenMode.ForWrite;
        }
        public void DowngradeOpen() { _openMode = OpenMode.ForRead; }
        /// <summary>
        /// Empty in this stub; the host switches an object open for notify to open for write.
        /// </summary>
        public void UpgradeFromNotify() { }
        public void DowngradeToNotify(bool wasWritable) { }

        /// <summary>Called after a change so that the database raises ObjectModified.</summary>
        internal void NotifyModified()
        {
            Modified?.Invoke(this, new ObjectEventArgs(this));
            Db?.RaiseModified(this);
        }

        public void Erase() => Erase(true);
        public void Erase(bool erasing)
        {
            if (_erased == erasing) return;
            Db?.TransactionManager.NoteOpenForWrite(this);
            _erased = erasing;
            Erased?.Invoke(this, new ObjectErasedEventArgs(this, erasing));
            Db?.RaiseErased(this, erasing);
        }
        internal void SetErasedQuietly(bool erased) => _erased = erased;

        // ---------- XData ----------

        /// <summary>All XData: for each application its 1001 name followed by its values.</summary>
        public ResultBuffer XData
        {
            get
            {
                if (XDataApps.Count == 0) return null;
                var rb = new ResultBuffer();
                foreach (var app in XDataApps)
                {
                    rb.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, app.Key));
                    foreach (var v in app.Value) rb.Add(v);
                }
                return rb;
            }
            set
            {
                if (value == null) return;
                Db?.TransactionManager.NoteOpenForWrite(this);
                string app = null; List<TypedValue> values = null;
                void Flush()
                {
                    if (app == null) return;
                    if (Db != null && !Db.RegAppExists(app)) throw new Runtime.Exception(ErrorStatus.RegappIdNotFound, "eRegappIdNotFound: " + app);
                    var idx = XDataApps.FindIndex(kv => string.Equals(kv.Key, app, StringComparison.OrdinalIgnoreCase));
                    if (idx >= 0) XDataApps.RemoveAt(idx);
                    // An application name with no values removes that application's XData.
                    if (values.Count > 0)
                    {
                        if (idx >= 0) XDataApps.Insert(idx, new KeyValuePair<string, List<TypedValue>>(app, values));
                        else XDataApps.Add(new KeyValuePair<string, List<TypedValue>>(app, values));
                    }
                }
                foreach (var tv in value)
                {
                    if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName)
                    {
                        Flush();
                        app = Convert.ToString(tv.Value); values = new List<TypedValue>();
                    }
                    else if (app != null) values.Add(tv);
                    else throw new Runtime.Exception(ErrorStatus.InvalidInput, "XData must start with a 1001 application name");
                }
                Flush();
                NotifyModified();
            }
        }

        public ResultBuffer GetXDataForApplication(string appName)
        {
            // A null application name asks for the XData of every application, as the host does.
            if (appName == null) return XData;
            foreach (var app in XDataApps)
                if (string.Equals(app.Key, appName, StringComparison.OrdinalIgnoreCase))
                {
                    var rb = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, app.Key));
                    foreach (var v in app.Value) rb.Add(v);
                    return rb;
                }
            return null;
        }

        // ---------- extension dictionary ----------

        public void CreateExtensionDictionary()
        {
            if (!ExtDict.IsNull && !ExtDict.IsErased) return;
            if (Db == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            Db.TransactionManager.NoteOpenForWrite(this);
            var dict = new DBDictionary();
            Db.AddObject(dict, ObjectId);
            ExtDict = dict.ObjectId;
        }
        public void ReleaseExtensionDictionary()
        {
            if (ExtDict.IsNull) return;
            ExtDict.Target.Erase();
            ExtDict = ObjectId.Null;
        }

        // ---------- copies ----------

        /// <summary>A copy that is not in any database, with the same fields.</summary>
        public virtual object Clone()
        {
            var f = new DwgFields(DxfNames.Of(GetType())) { Db = Db, Resolve = h => Db?.ByHandle(h) };
            SaveFields(f);
            var copy = (DBObject)Activator.CreateInstance(GetType(), true);
            copy.Db = null;
            copy.LoadFields(f);
            copy.HandleValue = 0; copy.Owner = ObjectId.Null; copy.ExtDict = ObjectId.Null;
            Copied?.Invoke(this, EventArgs.Empty);
            return copy;
        }
        /// <summary>
        /// Ignores owner, idMap and isPrimary in this stub and returns the plain Clone copy, which
        /// is in no database. The host adds the copy under owner and records each source and copy
        /// id pair in idMap.
        /// </summary>
        public DBObject DeepClone(DBObject owner, IdMapping idMap, bool isPrimary) => (DBObject)Clone();
        /// <summary>
        /// Does nothing in this stub; the host exchanges the ids of this object and the other one,
        /// with their XData and extension dictionaries as the flags ask.
        /// </summary>
        public void SwapIdWith(ObjectId otherId, bool swapXdata, bool swapExtDict) { }
        /// <summary>
        /// Does nothing in this stub; the host puts newObject in this object's place in the
        /// database, under the same id.
        /// </summary>
        public void HandOverTo(DBObject newObject, bool keepXData, bool keepExtDict) { }

        // ---------- fields ----------

        /// <summary>Writes this object's state. Subclasses call the base first.</summary>
        protected internal virtual void SaveFields(DwgFields f)
        {
            if (HandleValue != 0) f.Set("handle", Handle.ToString());
            if (!Owner.IsNull) f.Set("owner", Owner);
            if (!ExtDict.IsNull) f.Set("xdict", ExtDict);
            foreach (var app in XDataApps) f.Set("xdata:" + app.Key, DwgFields.EncodeValues(app.Value));
        }

        /// <summary>Reads the whole state back; every field that is absent takes its default.</summary>
        protected internal virtual void LoadFields(DwgFields f)
        {
            if (f.Has("owner")) Owner = f.Id("owner");
            ExtDict = f.Id("xdict");
            XDataApps.Clear();
            foreach (var kv in f.WithPrefix("xdata:"))
                XDataApps.Add(new KeyValuePair<string, List<TypedValue>>(kv.Key.Substring(6), f.DecodeValues(kv.Value)));
        }

        internal DwgFields Snapshot()
        {
            var f = new DwgFields(DxfNames.Of(GetType())) { Db = Db, Resolve = h => Db?.ByHandle(h) };
            SaveFields(f);
            return f;
        }
        internal void Restore(DwgFields f) { f.Db = Db; f.Resolve = h => Db?.ByHandle(h); LoadFields(f); }

        /// <summary>Objects this one owns (records of a table, entries of a dictionary, entities of a block).</summary>
        internal virtual IEnumerable<DBObject> OwnedObjects() => Enumerable.Empty<DBObject>();
        /// <summary>Drops a child that a transaction abort took back.</summary>
        internal virtual void RemoveOwned(DBObject child) { }

        public override string ToString() => GetType().Name + "(" + Handle + ")";
    }

    /// <summary>Maps ids of the source of a deep clone to the copies.</summary>
    public partial class IdMapping : DisposableWrapper, IEnumerable<IdPair>
    {
        private readonly List<IdPair> _pairs = new List<IdPair>();
        public void Add(IdPair pair) => _pairs.Add(pair);
        public IdPair this[ObjectId key] => _pairs.First(p => p.Key == key);
        public bool Contains(ObjectId key) => _pairs.Any(p => p.Key == key);
        public IEnumerator<IdPair> GetEnumerator() => _pairs.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _pairs.GetEnumerator();
    }
    public partial struct IdPair
    {
        public IdPair(ObjectId key, ObjectId value, bool isCloned) { Key = key; Value = value; IsCloned = isCloned; IsPrimary = true; IsOwnerXlated = true; }
        public ObjectId Key { get; }
        public ObjectId Value { get; }
        public bool IsCloned { get; }
        public bool IsPrimary { get; }
        public bool IsOwnerXlated { get; }
    }
    public enum DuplicateRecordCloning { NotApplicable = 0, Ignore = 1, Replace = 2, XrefMangleName = 3, MangleName = 4, Merge = 5 }
}
