// Part of the plain stand-in for AutoCAD's API: DBObject, the base of every object stored in a drawing.
//
// How subclasses (entities, records, dictionaries...) work with this base -- no per-class save/clone code:
//  * Keep all state in plain instance fields: numbers, strings, enums, bools, structs (Point3d, Matrix3d,
//    ObjectId, Transparency...), List<T>, arrays, the Geometry collections, Colors.Color, small plain classes.
//    ObjState copies these fields by reflection for Clone(), for rolling back a transaction (the object is
//    snapshotted when first opened ForWrite / upgraded in a transaction), for DeepCloneObjects /
//    WblockCloneObjects and for SaveAs / ReadDwgFile (text). Mark caches [NonSerialized] to leave them out.
//  * An ObjectId field naming an object whose OwnerId is this object is a sub-object: cloning this object
//    clones it too (e.g. a BlockReference's AttributeReferences, the extension dictionary). Any other
//    ObjectId field is a reference: translated when cloning into another drawing (symbol table records are
//    looked up by name or brought along), counted by Purge, kept as a handle in a saved file.
//  * To put a sub-object into the drawing call Database.AddObject(child, ownerId) (gives the handle, the
//    owner, raises ObjectAppended, and ties it to the running transaction for rollback).
//  * Setters may call AssertWriteEnabled(): it records the object for rollback if it was not opened ForWrite
//    in the running transaction (the stand-in does not throw eNotOpenForWrite).
//  * Entities override Entity.Describe() (what LIST prints), GeometricExtents, TransformBy and Explode.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class DBObject : Drawable
    {
        [NonSerialized] internal DbStub stub;
        [NonSerialized] internal bool writeOpen;
        [NonSerialized] internal Transaction openTr;      // transaction that opened it last
        internal ObjectId ownerId;
        internal bool erased;
        internal ObjectId extDict;
        internal List<TypedValue> xdata;                 // flat XData: 1001 app name, then its values, per app

        public ObjectId ObjectId { get { return stub == null ? ObjectId.Null : new ObjectId(stub); } }
        public Handle Handle { get { return new Handle(stub == null ? 0 : stub.Handle); } }
        public ObjectId OwnerId { get { return ownerId; } }
        public Database Database { get { return stub == null ? null : stub.Db; } }
        public bool IsErased { get { return erased; } }
        public bool IsWriteEnabled { get { return stub == null || writeOpen; } }
        internal bool IsEffectivelyErased
        {
            get
            {
                DBObject o = this;
                for (int n = 0; o != null && n < 64; n++) { if (o.erased) return true; o = o.ownerId.Obj; }
                return false;
            }
        }

        /// <summary>Records the object for rollback in the running transaction (see the comment at the top).</summary>
        protected internal void AssertWriteEnabled()
        {
            if (stub == null) return;
            CommandLine.Undo.Before(this);
            Transaction t = Transaction.ActiveFor(this);
            if (t != null) t.Track(this, true);
        }

        public void UpgradeOpen() { AssertWriteEnabled(); writeOpen = true; }

        public void Erase()
        {
            if (erased) return;
            AssertWriteEnabled();
            erased = true;
            if (stub != null) stub.Db.RaiseErased(this, true);
        }

        /// <summary>A copy of this object that is not in any drawing (same field values; no owner, no extension dictionary).</summary>
        public virtual object Clone()
        {
            var c = (DBObject)ObjState.Copy(this, true);
            c.ownerId = ObjectId.Null; c.extDict = ObjectId.Null; c.erased = false;
            return c;
        }

        // ---- extension dictionary ----
        public ObjectId ExtensionDictionary { get { return extDict.IsValid && !extDict.IsErased ? extDict : ObjectId.Null; } }
        public void CreateExtensionDictionary()
        {
            if (!ExtensionDictionary.IsNull) return;
            if (stub == null) throw new InvalidOperationException("eNoDatabase");
            AssertWriteEnabled();
            extDict = stub.Db.AddObject(new DBDictionary(), ObjectId);
        }

        // ---- XData ----
        public ResultBuffer XData
        {
            get { return xdata == null || xdata.Count == 0 ? null : new ResultBuffer(xdata.ToArray()); }
            set
            {
                if (value == null) return;
                var groups = Groups(value.AsArray(), true);
                Database db = Database;
                if (db != null)
                {
                    var ra = db.RegAppTableId.Obj as RegAppTable;
                    foreach (var g in groups)
                        if (ra == null || !ra.Has((string)g[0].Value)) throw new InvalidOperationException("eRegAppIdNotFound: " + g[0].Value);
                }
                AssertWriteEnabled();
                var cur = xdata == null ? new List<List<TypedValue>>() : Groups(xdata.ToArray(), false);
                foreach (var g in groups)
                {
                    int at = cur.FindIndex(c => string.Equals((string)c[0].Value, (string)g[0].Value, StringComparison.OrdinalIgnoreCase));
                    if (g.Count == 1) { if (at >= 0) cur.RemoveAt(at); }
                    else if (at >= 0) cur[at] = g; else cur.Add(g);
                }
                var flat = new List<TypedValue>();
                foreach (var c in cur) flat.AddRange(c);
                xdata = flat.Count == 0 ? null : flat;
            }
        }

        public ResultBuffer GetXDataForApplication(string applicationName)
        {
            if (xdata == null) return null;
            foreach (var g in Groups(xdata.ToArray(), false))
                if (string.Equals((string)g[0].Value, applicationName, StringComparison.OrdinalIgnoreCase)) return new ResultBuffer(g.ToArray());
            return null;
        }

        static List<List<TypedValue>> Groups(TypedValue[] items, bool strict)
        {
            var o = new List<List<TypedValue>>();
            foreach (var tv in items)
            {
                if (tv.TypeCode == 1001) { o.Add(new List<TypedValue> { new TypedValue(1001, Convert.ToString(tv.Value)) }); continue; }
                if (o.Count == 0) { if (strict) throw new ArgumentException("eBadDxfSequence: XData must start with a 1001 group"); continue; }
                o[o.Count - 1].Add(tv);
            }
            return o;
        }

        // ---- containers (overridden by the owners of lists of sub-objects) ----
        /// <summary>Adds a new object (already given its handle, owned by this one) to this container's list.</summary>
        internal virtual void Adopt(DBObject child) { }
        /// <summary>Drops a removed object from this container's list.</summary>
        internal virtual void Unlink(ObjectId id) { }
    }

    public class ObjectEventArgs : EventArgs
    {
        readonly DBObject o;
        public ObjectEventArgs(DBObject obj) { o = obj; }
        public DBObject DBObject { get { return o; } }
    }
    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);

    public class ObjectErasedEventArgs : EventArgs
    {
        readonly DBObject o; readonly bool erased;
        public ObjectErasedEventArgs(DBObject obj, bool erased) { o = obj; this.erased = erased; }
        public DBObject DBObject { get { return o; } }
        public bool Erased { get { return erased; } }
    }
    public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);
}
