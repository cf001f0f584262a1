// Part of the plain stand-in for AutoCAD's API: object identity (ObjectId, Handle) and the id/object collections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// OpenMode here has only ForRead and ForWrite, while AutoCAD's enum also has ForNotify (2).
    /// </summary>
    public enum OpenMode { ForRead = 0, ForWrite = 1 }

    /// <summary>One slot of a drawing's handle table: the object stays reachable through it while it lives;
    /// Obj is null once the object was removed (created in a transaction that was rolled back).</summary>
    sealed class DbStub
    {
        internal readonly Database Db; internal readonly long Handle; internal DBObject Obj; internal Type Type;
        internal DbStub(Database db, long handle) { Db = db; Handle = handle; }
    }

    public struct ObjectId : IComparable<ObjectId>
    {
        internal readonly DbStub S;
        internal ObjectId(DbStub s) { S = s; }
        public static ObjectId Null { get { return new ObjectId(); } }
        public bool IsNull { get { return S == null; } }
        public bool IsValid { get { return S != null && S.Obj != null; } }
        public bool IsErased { get { return S != null && (S.Obj == null || S.Obj.erased); } }
        internal bool IsEffectivelyErased { get { return S != null && (S.Obj == null || S.Obj.IsEffectivelyErased); } }
        public Database Database { get { return S == null ? null : S.Db; } }
        public Handle Handle { get { return new Handle(S == null ? 0 : S.Handle); } }
        public RXClass ObjectClass { get { return S == null || S.Type == null ? null : RXClass.Of(S.Type); } }
        internal DBObject Obj { get { return S == null ? null : S.Obj; } }

        /// <summary>Opens the object through the drawing's top transaction (or directly when none is active).</summary>
        public DBObject GetObject(OpenMode mode) { return GetObject(mode, false); }
        /// <summary>
        /// A null id throws InvalidOperationException in this stub, where AutoCAD throws its own
        /// Runtime.Exception with eNullObjectId. With no active transaction, AutoCAD throws
        /// eNoActiveTransactions, while this stub falls back to Transaction.Check.
        /// </summary>
        public DBObject GetObject(OpenMode mode, bool openErased)
        {
            if (S == null) throw new InvalidOperationException("eNullObjectId");
            Transaction t = S.Db.TransactionManager.Top;
            if (t != null) return t.GetObject(this, mode, openErased);
            return Transaction.Check(this, mode, openErased);
        }

        public static bool operator ==(ObjectId a, ObjectId b) { return a.S == b.S; }
        public static bool operator !=(ObjectId a, ObjectId b) { return a.S != b.S; }
        public override bool Equals(object o) { return o is ObjectId && ((ObjectId)o).S == S; }
        public override int GetHashCode() { return S == null ? 0 : S.Handle.GetHashCode() ^ S.Db.GetHashCode(); }
        public int CompareTo(ObjectId o) { return (S == null ? 0 : S.Handle).CompareTo(o.S == null ? 0 : o.S.Handle); }
        /// <summary>
        /// This prints the handle in decimal, so handle 2F gives "(47)". AutoCAD prints the id's
        /// internal pointer value instead, so the text differs between the two.
        /// </summary>
        public override string ToString() { return "(" + (S == null ? 0 : S.Handle) + ")"; }
    }

    public struct Handle
    {
        readonly long v;
        public Handle(long value) { v = value; }
        public long Value { get { return v; } }
        public override string ToString() { return v.ToString("X", CultureInfo.InvariantCulture); }
        public static bool operator ==(Handle a, Handle b) { return a.v == b.v; }
        public static bool operator !=(Handle a, Handle b) { return a.v != b.v; }
        public override bool Equals(object o) { return o is Handle && ((Handle)o).v == v; }
        public override int GetHashCode() { return v.GetHashCode(); }
    }

    public sealed class ObjectIdCollection : DisposableWrapper, IList
    {
        readonly List<ObjectId> items = new List<ObjectId>();
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) { if (ids != null) items.AddRange(ids); }
        public int Count { get { return items.Count; } }
        public ObjectId this[int i] { get { return items[i]; } set { items[i] = value; } }
        public int Add(ObjectId id) { items.Add(id); return items.Count - 1; }
        public bool Contains(ObjectId id) { return items.Contains(id); }
        public int IndexOf(ObjectId id) { return items.IndexOf(id); }
        public void Remove(ObjectId id) { items.Remove(id); }
        public void RemoveAt(int i) { items.RemoveAt(i); }
        public void Clear() { items.Clear(); }
        public void CopyTo(ObjectId[] a, int i) { items.CopyTo(a, i); }
        public IEnumerator<ObjectId> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
        internal List<ObjectId> List { get { return items; } }
        object IList.this[int i] { get { return items[i]; } set { items[i] = (ObjectId)value; } }
        int IList.Add(object v) { return Add((ObjectId)v); }
        bool IList.Contains(object v) { return v is ObjectId && items.Contains((ObjectId)v); }
        int IList.IndexOf(object v) { return v is ObjectId ? items.IndexOf((ObjectId)v) : -1; }
        void IList.Insert(int i, object v) { items.Insert(i, (ObjectId)v); }
        void IList.Remove(object v) { if (v is ObjectId) items.Remove((ObjectId)v); }
        bool IList.IsFixedSize { get { return false; } }
        bool IList.IsReadOnly { get { return false; } }
        void ICollection.CopyTo(Array a, int i) { ((ICollection)items).CopyTo(a, i); }
        bool ICollection.IsSynchronized { get { return false; } }
        object ICollection.SyncRoot { get { return this; } }
    }

    public sealed class DBObjectCollection : DisposableWrapper, IList
    {
        readonly List<DBObject> items = new List<DBObject>();
        public int Count { get { return items.Count; } }
        public DBObject this[int i] { get { return items[i]; } set { items[i] = value; } }
        public int Add(DBObject o) { items.Add(o); return items.Count - 1; }
        public bool Contains(DBObject o) { return items.Contains(o); }
        public int IndexOf(DBObject o) { return items.IndexOf(o); }
        public void Remove(DBObject o) { items.Remove(o); }
        public void RemoveAt(int i) { items.RemoveAt(i); }
        public void Clear() { items.Clear(); }
        public IEnumerator<DBObject> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
        object IList.this[int i] { get { return items[i]; } set { items[i] = (DBObject)value; } }
        int IList.Add(object v) { return Add((DBObject)v); }
        bool IList.Contains(object v) { return items.Contains(v as DBObject); }
        int IList.IndexOf(object v) { return items.IndexOf(v as DBObject); }
        void IList.Insert(int i, object v) { items.Insert(i, (DBObject)v); }
        void IList.Remove(object v) { items.Remove(v as DBObject); }
        bool IList.IsFixedSize { get { return false; } }
        bool IList.IsReadOnly { get { return false; } }
        void ICollection.CopyTo(Array a, int i) { ((ICollection)items).CopyTo(a, i); }
        bool ICollection.IsSynchronized { get { return false; } }
        object ICollection.SyncRoot { get { return this; } }
    }

    /// <summary>
    /// AutoCAD's enum also has mangle-name members such as XrefMangleName and MangleName, while
    /// this one stops at Replace.
    /// </summary>
    public enum DuplicateRecordCloning { NotApplicable = 0, Ignore = 1, Replace = 2 }

    public struct IdPair
    {
        ObjectId key, value; bool cloned, primary;
        public IdPair(ObjectId key, ObjectId value, bool isCloned, bool isPrimary)
        { this.key = key; this.value = value; cloned = isCloned; primary = isPrimary; }
        public ObjectId Key { get { return key; } }
        public ObjectId Value { get { return value; } }
        public bool IsCloned { get { return cloned; } }
        public bool IsPrimary { get { return primary; } }
    }

    /// <summary>The source-to-copy map a DeepCloneObjects / WblockCloneObjects call fills.</summary>
    public sealed class IdMapping : DisposableWrapper, IEnumerable
    {
        readonly Dictionary<ObjectId, IdPair> map = new Dictionary<ObjectId, IdPair>();
        readonly List<ObjectId> order = new List<ObjectId>();
        public IdPair this[ObjectId key] { get { IdPair p; if (!map.TryGetValue(key, out p)) throw new KeyNotFoundException("eKeyNotFound"); return p; } }
        public bool Contains(ObjectId key) { return map.ContainsKey(key); }
        internal void Add(IdPair pair) { if (!map.ContainsKey(pair.Key)) order.Add(pair.Key); map[pair.Key] = pair; }
        internal bool TryGet(ObjectId key, out IdPair p) { return map.TryGetValue(key, out p); }
        public IEnumerator<IdPair> GetEnumerator() { foreach (var k in order) yield return map[k]; }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
