// Part of the plain stand-in for AutoCAD's API: deep / wblock cloning with id mapping, Insert, Wblock and Purge.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed partial class Database
    {
        /// <summary>Copies objects of this drawing into owner (a block, usually); their sub-objects come along, references
        /// among the copied objects point at the copies, other references stay.</summary>
        public void DeepCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, bool deferTranslation)
        {
            var c = new Cloner(this, this, mapping, DuplicateRecordCloning.Ignore);
            foreach (ObjectId i in identifiers) c.Primary(i, id);
            c.Translate();
        }

        /// <summary>Copies objects of this drawing into owner of another drawing. What they refer to comes along: layers,
        /// linetypes, styles and the blocks of nested references are found by name in the destination or copied there
        /// (with Replace a block of the same name is overwritten; other records of the same name are kept).</summary>
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            if (id.Database == null) throw new ArgumentException("eNullObjectId");
            var c = new Cloner(this, id.Database, mapping, cloning);
            foreach (ObjectId i in identifiers) c.Primary(i, id);
            c.Translate();
        }

        /// <summary>Copies the model space of fromDatabase into this drawing's model space, moved by transform.</summary>
        public void Insert(Matrix3d transform, Database fromDatabase, bool preserveSourceDatabase)
        {
            var sms = SymbolUtilityServices.GetBlockModelSpaceId(fromDatabase).Obj as BlockTableRecord;
            if (sms == null) throw new ArgumentException("eNoDatabase");
            var ids = new ObjectIdCollection();
            foreach (ObjectId i in sms) ids.Add(i);
            var map = new IdMapping();
            fromDatabase.WblockCloneObjects(ids, SymbolUtilityServices.GetBlockModelSpaceId(this), map, DuplicateRecordCloning.Ignore, false);
            foreach (IdPair p in map)
            {
                var e = p.IsPrimary && p.IsCloned ? p.Value.Obj as Entity : null;
                if (e != null) e.TransformBy(transform);
            }
        }

        /// <summary>A new drawing holding a copy of this whole drawing (same handles).</summary>
        public Database Wblock()
        {
            var db = new Database(false, true);
            db.ReadText(ToText());
            return db;
        }

        /// <summary>Keeps in ids only the objects nothing refers to (and that AutoCAD lets go: not layer 0 / Defpoints,
        /// the ByLayer / ByBlock / Continuous linetypes, Standard styles, layout blocks, the ACAD application).</summary>
        public void Purge(ObjectIdCollection ids)
        {
            var refd = new HashSet<ObjectId> { H.clayer, H.celtype, H.textstyle, H.dimstyle, H.dim.dimblk, H.dim.dimtxsty };
            foreach (var o in Objects())
            {
                if (o.IsEffectivelyErased) continue;
                foreach (var r in ObjState.Ids(o))
                {
                    var t = r.Obj;
                    if (t == null || t.ownerId == o.ObjectId || OwnedBy(o, r)) continue;
                    refd.Add(r);
                }
            }
            var keep = new[] { "0", "Defpoints", "ByLayer", "ByBlock", "Continuous", "Standard", "ACAD" };
            foreach (var i in ids.List.ToList())
            {
                var rec = i.Obj as SymbolTableRecord;
                bool fixedRec = rec != null && (keep.Contains(rec.name, StringComparer.OrdinalIgnoreCase) || (rec is BlockTableRecord && ((BlockTableRecord)rec).IsLayout));
                if (refd.Contains(i) || fixedRec || i.IsErased) ids.Remove(i);
            }
        }
        /// <summary>o is (through its owners) owned by the object with id r.</summary>
        static bool OwnedBy(DBObject o, ObjectId r)
        {
            for (int n = 0; o != null && n < 16; n++) { if (o.ownerId == r) return true; o = o.ownerId.Obj; }
            return false;
        }
    }

    sealed class Cloner
    {
        readonly Database src, dst; readonly IdMapping map; readonly DuplicateRecordCloning drc; readonly bool cross;
        readonly List<DBObject> made = new List<DBObject>();
        readonly HashSet<DBObject> ownerSet = new HashSet<DBObject>();   // copies whose owner was set here

        internal Cloner(Database src, Database dst, IdMapping map, DuplicateRecordCloning drc)
        { this.src = src; this.dst = dst; this.map = map; this.drc = drc; cross = src != dst; }

        internal void Primary(ObjectId id, ObjectId owner)
        {
            var o = id.Obj;
            if (o == null || o.erased || map.Contains(id)) return;
            var ownerObj = owner.Obj;
            if (cross && o is SymbolTableRecord && ownerObj is SymbolTable) { Record((SymbolTableRecord)o, true); return; }
            if (ownerObj != null) ownerObj.AssertWriteEnabled();
            var nid = Copy(o, owner, true);
            ownerSet.Add(nid.Obj);
            if (ownerObj != null) ownerObj.Adopt(nid.Obj);
        }

        /// <summary>A copy of o in dst owned by owner, and copies of o's own sub-objects.</summary>
        ObjectId Copy(DBObject o, ObjectId owner, bool primary)
        {
            var c = ObjState.Copy(o, true);
            c.erased = false;
            var nid = dst.AddObject(c, owner, false);
            map.Add(new IdPair(o.ObjectId, nid, true, primary));
            made.Add(c);
            foreach (var sid in ObjState.Ids(o))
            {
                var so = sid.Obj;
                if (so != null && !so.erased && so.ownerId == o.ObjectId && !map.Contains(sid)) Copy(so, nid, false);
            }
            return nid;
        }

        /// <summary>The record of dst standing for rec: the one of the same name, or a copy (see WblockCloneObjects).</summary>
        ObjectId Record(SymbolTableRecord rec, bool primary)
        {
            var table = (SymbolTable)TableOf(dst, rec).Obj;
            var btr = rec as BlockTableRecord;
            string name = rec.name;
            if (btr != null && btr.IsAnonymous && !btr.IsLayout)
            {
                int n = 1; while (table.Has("*U" + n)) n++;
                name = "*U" + n;
            }
            var ex = table.Lookup(name);
            if (!ex.IsNull)
            {
                var eb = ex.Obj as BlockTableRecord;
                if (drc == DuplicateRecordCloning.Replace && btr != null && !eb.IsLayout) { Replace(btr, eb, primary); return ex; }
                map.Add(new IdPair(rec.ObjectId, ex, false, primary));
                return ex;
            }
            table.AssertWriteEnabled();
            var nid = Copy(rec, table.ObjectId, primary);
            ((SymbolTableRecord)nid.Obj).name = name;
            ownerSet.Add(nid.Obj);
            table.Adopt(nid.Obj);
            return nid;
        }

        /// <summary>Overwrites block ex with a copy of rec: ex keeps its id (so references to it show the new content),
        /// its old entities are erased.</summary>
        void Replace(BlockTableRecord rec, BlockTableRecord ex, bool primary)
        {
            ex.AssertWriteEnabled();
            foreach (var id in ex.ents.ToList()) { var e = id.Obj; if (e != null && !e.erased) e.Erase(); }
            var xd = ex.extDict.Obj; if (xd != null && !xd.erased) xd.Erase();
            var c = ObjState.Copy(rec, true);
            string name = ex.name; ObjectId owner = ex.ownerId, layout = ex.layoutId;
            ObjState.Restore(ex, c);
            ex.name = name; ex.ownerId = owner; ex.layoutId = layout; ex.erased = false;
            map.Add(new IdPair(rec.ObjectId, ex.ObjectId, true, primary));
            made.Add(ex); ownerSet.Add(ex);
            foreach (var sid in ObjState.Ids(rec))
            {
                var so = sid.Obj;
                if (so != null && !so.erased && so.ownerId == rec.ObjectId && !map.Contains(sid)) Copy(so, ex.ObjectId, false);
            }
        }

        static ObjectId TableOf(Database db, SymbolTableRecord r)
        {
            if (r is BlockTableRecord) return db.BlockTableId;
            if (r is LayerTableRecord) return db.LayerTableId;
            if (r is LinetypeTableRecord) return db.LinetypeTableId;
            if (r is TextStyleTableRecord) return db.TextStyleTableId;
            if (r is DimStyleTableRecord) return db.DimStyleTableId;
            if (r is RegAppTableRecord) return db.RegAppTableId;
            return db.ViewTableId;
        }

        ObjectId X(ObjectId v)
        {
            if (v.IsNull) return v;
            IdPair p;
            if (map.TryGet(v, out p)) return p.Value;
            if (!cross || v.Database != src) return v;
            var o = v.Obj;
            if (o == null || o.erased) return ObjectId.Null;
            var rec = o as SymbolTableRecord;
            return rec != null ? Record(rec, false) : ObjectId.Null;
        }

        /// <summary>Points every id held by the copies at the copy (or at dst's record); lists lose ids left without a copy.</summary>
        internal void Translate()
        {
            for (int i = 0; i < made.Count; i++)
            {
                var c = made[i];
                ObjState.Xlate(c, X, ownerSet.Contains(c));
                foreach (var f in ObjState.Fields(c.GetType()))
                    if (f.FieldType == typeof(List<ObjectId>)) { var l = (List<ObjectId>)f.GetValue(c); if (l != null) l.RemoveAll(x => x.IsNull); }
                var en = c as Entity;
                if (en != null) en.Bind(dst);
                // XData handles (1005) of copied objects point at the copies, as AutoCAD translates them
                if (c.xdata != null)
                    for (int k = 0; k < c.xdata.Count; k++)
                    {
                        ObjectId hid; IdPair hp; long hv;
                        if (c.xdata[k].TypeCode == 1005 && long.TryParse(Convert.ToString(c.xdata[k].Value), System.Globalization.NumberStyles.HexNumber, null, out hv)
                            && src.TryGetObjectId(new Handle(hv), out hid) && map.TryGet(hid, out hp) && hp.IsCloned)
                            c.xdata[k] = new TypedValue(1005, hp.Value.Handle.ToString());
                    }
                // the applications of the copied XData come along too
                if (cross && c.xdata != null)
                {
                    var ra = dst.RegAppTableId.Obj as RegAppTable;
                    foreach (var tv in c.xdata)
                        if (ra != null && tv.TypeCode == 1001 && !ra.Has((string)tv.Value)) { ra.AssertWriteEnabled(); ra.Add(new RegAppTableRecord { Name = (string)tv.Value }); }
                }
            }
        }
    }
}
