// Part of the plain stand-in for AutoCAD's API: transactions (Commit keeps changes; Abort, or Dispose without
// Commit, rolls back every object modified or created in the transaction).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>Objects are live, single instances in their drawing, so GetObject always returns the same instance.
    /// The first time an object is opened ForWrite (or upgraded, or changed) in a transaction its fields are
    /// snapshotted; objects added to a drawing while the transaction runs are listed. Abort restores the snapshots
    /// and removes the added objects; Commit of a nested transaction hands both to the outer one, Commit of the
    /// outermost raises ObjectModified for each object whose state changed.</summary>
    public class Transaction : RXObject
    {
        internal readonly TransactionManager tm;
        internal readonly Transaction parent;
        bool ended;
        readonly Dictionary<DBObject, DBObject> snaps = new Dictionary<DBObject, DBObject>();
        readonly List<DBObject> snapOrder = new List<DBObject>();
        readonly List<DBObject> created = new List<DBObject>();
        readonly HashSet<DBObject> createdSet = new HashSet<DBObject>();
        readonly HashSet<DBObject> opened = new HashSet<DBObject>();

        internal Transaction(TransactionManager tm, Transaction parent) { this.tm = tm; this.parent = parent; }
        internal bool Active { get { return !ended; } }

        public DBObject GetObject(ObjectId id, OpenMode mode) { return GetObject(id, mode, false, false); }
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) { return GetObject(id, mode, openErased, false); }
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (ended) throw new InvalidOperationException("eNoActiveTransactions");
            DBObject o = Check(id, mode, openErased);
            o.openTr = this;
            opened.Add(o);
            if (mode == OpenMode.ForWrite) { Track(o, true); o.writeOpen = true; }
            return o;
        }

        internal static DBObject Check(ObjectId id, OpenMode mode, bool openErased)
        {
            if (id.IsNull) throw new ArgumentException("eNullObjectId");
            DBObject o = id.Obj;
            if (o == null) throw new InvalidOperationException("ePermanentlyErased");
            if (o.erased && !openErased) throw new InvalidOperationException("eWasErased");
            return o;
        }

        /// <summary>The transaction a change to o belongs to: an open-close transaction that opened it, else the top
        /// transaction of its drawing, else the (still running) transaction that opened it.</summary>
        internal static Transaction ActiveFor(DBObject o)
        {
            Transaction t = o.openTr != null && o.openTr.Active ? o.openTr : null;
            if (t is OpenCloseTransaction) return t;
            Database db = o.Database;
            return (db == null ? null : db.TransactionManager.Top) ?? t;
        }

        /// <summary>Snapshots o (once per transaction) so that a rollback can restore it.</summary>
        internal void Track(DBObject o, bool write)
        {
            opened.Add(o);
            if (write) { o.writeOpen = true; CommandLine.Undo.Before(o); }
            if (createdSet.Contains(o) || snaps.ContainsKey(o)) return;
            snaps[o] = ObjState.Copy(o, false); snapOrder.Add(o);
        }
        internal void Created(DBObject o)
        {
            if (createdSet.Add(o)) created.Add(o);
            opened.Add(o); o.writeOpen = true; o.openTr = this;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj == null) throw new ArgumentNullException("obj");
            if (add) Created(obj); else if (createdSet.Remove(obj)) created.Remove(obj);
        }

        public virtual void Commit()
        {
            if (ended) throw new InvalidOperationException("eNoActiveTransactions");
            EndInner();
            if (parent != null && parent.Active)
            {
                foreach (var o in snapOrder)
                    if (!parent.createdSet.Contains(o) && !parent.snaps.ContainsKey(o)) { parent.snaps[o] = snaps[o]; parent.snapOrder.Add(o); }
                foreach (var o in created) if (parent.createdSet.Add(o)) parent.created.Add(o);
                foreach (var o in opened) { parent.opened.Add(o); if (o.openTr == this) o.openTr = parent; }
            }
            else
            {
                foreach (var o in snapOrder)
                    if (o.stub != null && o.stub.Obj == o && !o.erased && !ObjState.Same(o, snaps[o])) o.stub.Db.RaiseModified(o);
                Close();
            }
            Finish();
        }

        public virtual void Abort()
        {
            if (ended) return;
            EndInner();
            for (int i = created.Count - 1; i >= 0; i--) { var o = created[i]; if (o.stub != null) o.stub.Db.Remove(o); }
            for (int i = snapOrder.Count - 1; i >= 0; i--)
            {
                var o = snapOrder[i]; bool was = o.erased;
                ObjState.Restore(o, snaps[o]);
                if (was != o.erased && o.stub != null) o.stub.Db.RaiseErased(o, o.erased);
            }
            if (parent != null && parent.Active) foreach (var o in opened) { if (o.openTr == this) o.openTr = parent; }
            else Close();
            Finish();
        }

        void EndInner()
        {
            // Transactions started after this one and still open end first (rolled back).
            Transaction t;
            while ((t = tm.Top) != null && t != this && tm.IsAbove(t, this)) t.Abort();
        }
        void Close()
        {
            foreach (var o in opened) { o.writeOpen = false; if (o.openTr == this) o.openTr = null; }
        }
        void Finish() { ended = true; snaps.Clear(); snapOrder.Clear(); created.Clear(); createdSet.Clear(); opened.Clear(); tm.Pop(this); }

        protected override void DeleteUnmanagedObject() { if (!ended) Abort(); }
    }

    /// <summary>A transaction of its own, not stacked with the others (same rollback rules).</summary>
    public sealed class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(TransactionManager tm) : base(tm, null) { }
    }

    public sealed class TransactionManager : RXObject
    {
        internal readonly Database db;
        readonly List<Transaction> stack = new List<Transaction>();
        internal TransactionManager(Database db) { this.db = db; }

        public Transaction StartTransaction() { var t = new Transaction(this, Top); stack.Add(t); return t; }
        public OpenCloseTransaction StartOpenCloseTransaction() { return new OpenCloseTransaction(this); }
        internal Transaction Top { get { return stack.Count == 0 ? null : stack[stack.Count - 1]; } }
        internal bool IsAbove(Transaction a, Transaction b) { int ia = stack.IndexOf(a), ib = stack.IndexOf(b); return ia >= 0 && ib >= 0 && ia > ib; }
        internal void Pop(Transaction t) { stack.Remove(t); }
    }
}
