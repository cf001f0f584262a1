// Part of the plain stand-in for AutoCAD's API: dictionaries, Xrecords and the draw order table.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct DBDictionaryEntry
    {
        readonly string key; readonly ObjectId value;
        public DBDictionaryEntry(string key, ObjectId value) { this.key = key; this.value = value; }
        public string Key { get { return key; } }
        public ObjectId Value { get { return value; } }
    }

    /// <summary>Named entries (keys case-insensitive), in the order they were set; erased objects are left out.</summary>
    public class DBDictionary : DBObject, IEnumerable
    {
        internal List<DBDictionaryEntry> entries = new List<DBDictionaryEntry>();

        int Find(string key) { return entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase) && !e.Value.IsErased); }
        internal ObjectId Lookup(string key) { int i = Find(key); return i < 0 ? ObjectId.Null : entries[i].Value; }

        public int Count { get { return entries.Count(e => !e.Value.IsErased); } }
        public bool Contains(string key) { return Find(key) >= 0; }
        public ObjectId GetAt(string key) { int i = Find(key); if (i < 0) throw new KeyNotFoundException("eKeyNotFound: " + key); return entries[i].Value; }

        /// <summary>Adds value under key (putting it into the drawing when it is not yet); an object already under
        /// key is erased and replaced.</summary>
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            if (newValue == null) throw new ArgumentNullException("newValue");
            if (stub == null) throw new InvalidOperationException("eNoDatabase");
            AssertWriteEnabled();
            ObjectId id = newValue.stub == null ? stub.Db.AddObject(newValue, ObjectId) : newValue.ObjectId;
            newValue.ownerId = ObjectId;
            int i = Find(searchKey);
            if (i >= 0)
            {
                var old = entries[i].Value.Obj;
                if (old != null && old != newValue) old.Erase();
                entries[i] = new DBDictionaryEntry(entries[i].Key, id);
            }
            else entries.Add(new DBDictionaryEntry(searchKey, id));
            return id;
        }
        /// <summary>Takes the entry out (the object itself stays, without an owner).</summary>
        public ObjectId Remove(string key)
        {
            int i = Find(key);
            if (i < 0) throw new KeyNotFoundException("eKeyNotFound: " + key);
            AssertWriteEnabled();
            var id = entries[i].Value; entries.RemoveAt(i);
            return id;
        }
        internal override void Unlink(ObjectId id) { entries.RemoveAll(e => e.Value == id); }

        public IEnumerator<DBDictionaryEntry> GetEnumerator() { return entries.Where(e => !e.Value.IsErased).ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Xrecord : DBObject
    {
        internal List<TypedValue> data = new List<TypedValue>();
        public ResultBuffer Data
        {
            get { return data.Count == 0 ? null : new ResultBuffer(data.ToArray()); }
            set { AssertWriteEnabled(); data = value == null ? new List<TypedValue>() : value.AsArray().ToList(); }
        }
    }

    /// <summary>The drawing order of a block's entities (first drawn first). Entities the table does not name come
    /// after those it names, in the block's order.</summary>
    public sealed class DrawOrderTable : DBObject
    {
        internal ObjectId blockId;
        internal List<ObjectId> order = new List<ObjectId>();

        public ObjectIdCollection GetFullDrawOrder(byte honorSortentsMask)
        {
            var o = new ObjectIdCollection();
            foreach (var id in Full()) o.Add(id);
            return o;
        }
        List<ObjectId> Full()
        {
            var btr = blockId.Obj as BlockTableRecord;
            var live = btr == null ? new List<ObjectId>() : btr.ents.Where(id => !id.IsErased).ToList();
            var set = new HashSet<ObjectId>(live);
            var l = order.Where(id => set.Remove(id)).ToList();
            l.AddRange(live.Where(id => set.Contains(id)));
            return l;
        }
        public void MoveToTop(ObjectIdCollection objectIds)
        {
            AssertWriteEnabled();
            var f = Full(); var ids = objectIds.List.Where(f.Contains).ToList();
            f.RemoveAll(ids.Contains); f.AddRange(ids); order = f;
        }
        public void MoveToBottom(ObjectIdCollection objectIds)
        {
            AssertWriteEnabled();
            var f = Full(); var ids = objectIds.List.Where(f.Contains).ToList();
            f.RemoveAll(ids.Contains); f.InsertRange(0, ids); order = f;
        }
        /// <summary>Puts the given entities in the given order, in the places they held among themselves.</summary>
        public void SetRelativeDrawOrder(ObjectIdCollection objectIds)
        {
            AssertWriteEnabled();
            var f = Full(); var ids = objectIds.List.Where(f.Contains).Distinct().ToList();
            var slots = ids.Select(id => f.IndexOf(id)).OrderBy(i => i).ToList();
            for (int k = 0; k < ids.Count; k++) f[slots[k]] = ids[k];
            order = f;
        }
    }
}
