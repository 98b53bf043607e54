// Stand-in for the CAD host's database types (Autodesk.AutoCAD.DatabaseServices): in-memory objects.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Groups changes: objects opened for write are remembered as they were, so Abort (or Dispose
    /// without Commit) puts them back and takes out the objects the transaction added.
    /// </summary>
    public partial class Transaction : DisposableWrapper
    {
        internal readonly TransactionManager Manager;
        internal readonly Dictionary<DBObject, DwgFields> Snapshots = new Dictionary<DBObject, DwgFields>();
        internal readonly List<DBObject> Added = new List<DBObject>();
        private bool _done;

        internal Transaction(TransactionManager manager) { Manager = manager; }
        public TransactionManager TransactionManager => Manager;

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (_done) throw new Runtime.Exception(ErrorStatus.NotApplicable, "transaction already ended");
            return id.GetObject(mode, openErased, forceOpenOnLockedLayer);
        }
        public ObjectIdCollection GetAllObjects() => new ObjectIdCollection(Snapshots.Keys.Concat(Added).Select(o => o.ObjectId));

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            if (!add && obj.Db != null) obj.Erase();
            // a new object stays open for write until the transaction ends, as the host has it
            if (add) obj.OpenedFor(OpenMode.ForWrite);
        }

        public virtual void Commit()
        {
            if (_done) throw new Runtime.Exception(ErrorStatus.NotApplicable, "transaction already ended");
            _done = true;
            var outer = Manager.Remove(this);
            if (outer != null)
            {
                foreach (var kv in Snapshots) if (!outer.Snapshots.ContainsKey(kv.Key)) outer.Snapshots[kv.Key] = kv.Value;
                outer.Added.AddRange(Added);
            }
            foreach (var o in Snapshots.Keys) { o.OpenedFor(OpenMode.ForRead); o.NotifyModified(); }
            foreach (var o in Added) o.OpenedFor(OpenMode.ForRead);
        }

        public virtual void Abort()
        {
            if (_done) return;
            _done = true;
            Manager.Remove(this);
            for (int i = Added.Count - 1; i >= 0; i--)
            {
                var o = Added[i];
                if (o.Owner.Target != null) o.Owner.Target.RemoveOwned(o);
                o.SetErasedQuietly(true);
                Snapshots.Remove(o);
            }
            foreach (var kv in Snapshots)
            {
                kv.Key.SetErasedQuietly(kv.Value.Get("$erased") == "1");
                kv.Key.Restore(kv.Value);
                kv.Key.OpenedFor(OpenMode.ForRead);
            }
        }

        protected override void DeleteUnmanagedObject() { if (!_done) Abort(); }
    }

    /// <summary>A transaction outside the manager's stack (same undo behaviour).</summary>
    public partial class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(TransactionManager manager) : base(manager) { }
    }

    public partial class TransactionManager : RXObject
    {
        internal readonly Database Db;
        private readonly List<Transaction> _stack = new List<Transaction>();
        internal TransactionManager(Database db) { Db = db; }

        public Transaction StartTransaction() { var t = new Transaction(this); _stack.Add(t); return t; }
        public OpenCloseTransaction StartOpenCloseTransaction() { var t = new OpenCloseTransaction(this); _stack.Add(t); return t; }
        public Transaction TopTransaction => _stack.LastOrDefault(t => !(t is OpenCloseTransaction));
        public int NumberOfActiveTransactions => _stack.Count(t => !(t is OpenCloseTransaction));

        public DBObject GetObject(ObjectId id, OpenMode mode) => id.GetObject(mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => id.GetObject(mode, openErased, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer) => id.GetObject(mode, openErased, forceOpenOnLockedLayer);
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) => (_stack.LastOrDefault() ?? throw new Runtime.Exception(ErrorStatus.NotApplicable, "no transaction")).AddNewlyCreatedDBObject(obj, add);
        /// <summary>
        /// These three do nothing here. In the host they queue, flush and switch graphics updates
        /// to the screen.
        /// </summary>
        public void QueueForGraphicsFlush() { }
        public void FlushGraphics() { }
        public void EnableGraphicsFlush(bool doIt) { }

        internal Transaction Remove(Transaction t)
        {
            var i = _stack.LastIndexOf(t);
            if (i >= 0) _stack.RemoveAt(i);
            return i > 0 ? _stack[i - 1] : null;
        }

        /// <summary>Remembers the object as it is, once per transaction, before it changes.</summary>
        internal void NoteOpenForWrite(DBObject o)
        {
            var t = _stack.LastOrDefault();
            if (t == null || o.Db == null || t.Snapshots.ContainsKey(o) || t.Added.Contains(o)) return;
            var snap = o.Snapshot();
            snap.Set("$erased", o.IsErased);
            t.Snapshots[o] = snap;
        }

        internal void NoteAdded(DBObject o) => _stack.LastOrDefault()?.Added.Add(o);
    }
}
