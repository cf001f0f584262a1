/*
 * Serves the LISP function vnm-mbtd-plancopy, which works on the storeys in MbtdCmds.DrawnStoreys
 * and on model space of the active drawing. BOTTOM reports the lowest Y among visible entity
 * extents, and REGION returns a storey's bounding box as a LISP list string. COPY gathers the
 * plottable entities inside a storey's box, filters them by XData tags, layers and mode letters,
 * deep-clones them into a named block definition and inserts one reference at a given offset. The
 * helpers test layers, tags, titles, views and extents, and strip XData from the clones.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace TorvoLia
{
    public class PlanSetCmds
    {
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>
        /// Formats with at most three decimals and no trailing zeros, so 12.5 gives "12.5" and
        /// 3.14159 gives "3.142".
        /// </summary>
        private static string N(double v) { return v.ToString("0.###", IC); }

        [LispFunction("vnm-mbtd-plancopy")]
        public object PlanCopy(ResultBuffer args)
        {
            // When the license check fails, it returns nil to LISP and does nothing.
            if (!Lic.LispOk("vnm-mbtd-plancopy")) return null;
            try
            {
                // Arguments are positional: 0 is the command name and 1 is the storey index (or
                // the left window bound for BOTTOM), followed by values specific to each command.
                var a = args == null ? new TypedValue[0] : args.AsArray();
                string cmd = a.Length > 0 ? Convert.ToString(a[0].Value, IC).ToUpperInvariant() : "";
                var doc = Application.DocumentManager.MdiActiveDocument;
                var db = doc.Database;
                // A missing or nil argument reads as 0, so COPY with no offsets inserts the copy
                // at the origin.
                Func<int, double> num = i => i < a.Length && a[i].Value != null ? Convert.ToDouble(a[i].Value, IC) : 0;
                // The document lock is needed because COPY writes to the database from a LISP
                // call.
                using (doc.LockDocument())
                {
                    // BOTTOM needs both window bounds. With fewer than three arguments, NaN is
                    // passed and the whole drawing width is searched.
                    if (cmd == "BOTTOM") return Bottom(db, a.Length > 2 ? num(1) : double.NaN, a.Length > 2 ? num(2) : double.NaN);
                    var st = MbtdCmds.DrawnStoreys;
                    // The index is rounded, so 1.6 selects storey 2. An out-of-range index, or a
                    // storey without a region, yields nil.
                    int idx = (int)Math.Round(num(1));
                    if (st == null || idx < 0 || idx >= st.Count || !st[idx].HasRegion) return null;
                    Storey t = st[idx];
                    if (cmd == "REGION")
                        return "(" + N(t.X0) + " " + N(t.Y0) + " " + N(t.X1) + " " + N(t.Y1) + ")";
                    if (cmd == "COPY")
                    {
                        // Argument 2 is the set name (default MB), 3 and 4 are the x and y
                        // offsets, and 5 holds the mode letters.
                        string setName = a.Length > 2 ? Convert.ToString(a[2].Value, IC) : "MB";
                        string mode = a.Length > 5 ? Convert.ToString(a[5].Value, IC).ToUpperInvariant() : "";
                        return Copy(db, t, setName, num(3), num(4), mode);
                    }
                }
                // An unknown command falls through to nil.
                return null;
            }
            catch (System.Exception ex)
            {
                // Errors are logged and returned to LISP as nil instead of being raised.
                RibbonUi.Log("vnm-mbtd-plancopy: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Keeps the minimum lower Y over the extents that SheetShop.VisualExtents gives for each
        /// visible model-space entity.
        /// </summary>
        private static object Bottom(Database db, double x0, double x1)
        {
            double y = double.MaxValue;
            bool win = !double.IsNaN(x0) && !double.IsNaN(x1);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in space)
                {
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null || !e.Visible) continue;
                    // An entity whose extents throw is skipped, and the scan carries on.
                    try
                    {
                        var ext = SheetShop.VisualExtents(tr, e);
                        if (ext == null) continue;
                        Extents3d x = ext.Value;
                        // With a window, an entity is kept when its X range overlaps [x0, x1] at
                        // all, not only when it lies fully inside.
                        if (win && (x.MaxPoint.X < x0 || x.MinPoint.X > x1)) continue;
                        // Extents reaching below -1e8, or taller than 1e7, are ignored so that
                        // such huge boxes do not drag the result down.
                        if (x.MinPoint.Y > -1e8 && x.MaxPoint.Y - x.MinPoint.Y < 1e7)
                            y = Math.Min(y, x.MinPoint.Y);
                    }
                    catch { }
                }
                tr.Commit();
            }
            // Returns null when nothing qualified; otherwise the Y is boxed as a double for LISP.
            return y == double.MaxValue ? null : (object)y;
        }

        /// <summary>
        /// Mode letters switch on optional content. D keeps KT_OPENING entities, T keeps
        /// KT_DOOR_LABEL and VNM_DOORTAG ones, and R keeps KT_ROOM. L keeps VNM_LVTAG, S keeps
        /// VNM_CUTMARK entities and those of live views, and F keeps layers starting with
        /// KT-NOITHAT.
        /// </summary>
        private static string Copy(Database db, Storey t, string set, double dx, double dy, string mode)
        {
            bool wD = mode.Contains('D'), wT = mode.Contains('T'), wR = mode.Contains('R');
            bool wL = mode.Contains('L'), wS = mode.Contains('S'), wF = mode.Contains('F');
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                // Caches the plottability of each layer for the duration of this scan.
                var ploc = new Dictionary<ObjectId, bool>();
                var live = MarkViews(tr, db);
                // Holds door tags that were hidden but copied under T, so that their clones can be
                // shown.
                var openedDoors = new HashSet<ObjectId>();
                using (var coll = new ObjectIdCollection())
                {
                    foreach (ObjectId id in space)
                    {
                        var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (e == null || e is Viewport || e is Ole2Frame) continue;
                        if (!Plottable(tr, e.LayerId, ploc)) continue;
                        bool dim = Has(e, "KT_DOOR_LABEL") || Has(e, "VNM_DOORTAG");
                        // Invisible entities are normally dropped, but hidden door tags are kept
                        // when T is set.
                        if (!e.Visible && !(dim && wT)) continue;
                        Extents3d x;
                        if (!VisExtents(tr, db, e, out x)) continue;
                        // The whole extents must fit inside the storey box widened by 50 units on
                        // each side, so entities lying partly outside are left out.
                        if (x.MinPoint.X < t.X0 - 50 || x.MaxPoint.X > t.X1 + 50) continue;
                        if (x.MinPoint.Y < t.Y0 - 50 || x.MaxPoint.Y > t.Y1 + 50) continue;
                        // Callouts are never copied, whatever the mode.
                        if (Has(e, "VNM_CALLOUT")) continue;
                        if (Has(e, "VNM_CUTMARK") && !wS) continue;
                        if (dim && !wT) continue;
                        if (Has(e, "KT_ROOM") && !wR) continue;
                        if (Has(e, "VNM_LVTAG") && !wL) continue;
                        if (Has(e, "KT_OPENING") && !wD) continue;
                        if (!wF && e.Layer.ToUpperInvariant().StartsWith("KT-NOITHAT", StringComparison.Ordinal)) continue;
                        if (IsTitle(e)) continue;
                        string v = ViewOf(e);
                        // Entities tagged with a view name that MarkViews found live are left out
                        // unless S is set.
                        if (v != null && live.Contains(v) && !wS) continue;
                        coll.Add(id);
                        if (dim && !e.Visible) openedDoors.Add(id);
                    }
                    // When nothing matched, no block is made and nil is returned.
                    if (coll.Count == 0) { tr.Commit(); return null; }
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                    string baseName = "DALMERIX_MB_" + Acad.SafeName(set).Replace(' ', '_');
                    string name = baseName;
                    int k = 1;
                    BlockTableRecord def = null;
                    // An unreferenced, non-erased definition with the wanted name is emptied and
                    // reused. Otherwise suffixes start at _2, e.g. DALMERIX_MB_MB, DALMERIX_MB_MB_2,
                    // DALMERIX_MB_MB_3.
                    while (bt.Has(name))
                    {
                        var b0 = (BlockTableRecord)tr.GetObject(bt[name], OpenMode.ForRead);
                        bool used;
                        // Only direct references are counted. Any reference rules the definition
                        // out for reuse, so existing inserts keep their content.
                        using (var refs = b0.GetBlockReferenceIds(true, false)) used = refs.Count > 0;
                        if (!used && !b0.IsErased)
                        {
                            b0.UpgradeOpen();
                            // Objects are opened with erased ones allowed, and only the live ones
                            // are erased, so the reused definition is empty before the new clones
                            // arrive.
                            foreach (ObjectId chunk in b0) { var obe = tr.GetObject(chunk, OpenMode.ForWrite, true); if (!obe.IsErased) obe.Erase(); }
                            def = b0;
                            break;
                        }
                        name = baseName + "_" + (++k).ToString(IC);
                    }
                    if (def == null)
                    {
                        // With the origin at the world origin, the clones keep their model
                        // coordinates and the reference's insertion point acts as the offset.
                        def = new BlockTableRecord { Name = name, Origin = Point3d.Origin };
                        bt.Add(def); tr.AddNewlyCreatedDBObject(def, true);
                    }
                    using (var map = new IdMapping())
                    {
                        // Clones go directly into the definition; with deferTranslation false,
                        // their IDs are translated right away.
                        db.DeepCloneObjects(coll, def.ObjectId, map, false);
                        foreach (IdPair p in map)
                        {
                            // Only primary clones are adjusted, meaning those made from entries of
                            // coll, not objects cloned along with them.
                            if (!p.IsCloned || !p.IsPrimary) continue;
                            var nw = tr.GetObject(p.Value, OpenMode.ForWrite, false) as Entity;
                            if (nw == null || nw.OwnerId != def.ObjectId) continue;
                            // Hidden door tags are made visible, and every clone loses its XData
                            // so the copies no longer match the tag filters above. A failure on
                            // one entity is ignored.
                            try { if (openedDoors.Contains(p.Key)) nw.Visible = true; StripX(nw); }
                            catch { }
                        }
                    }
                    var space2 = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    // An offset of 0,0 would place the copy exactly over the source storey.
                    var br = new BlockReference(new Point3d(dx, dy, 0), def.ObjectId) { Layer = "0" };
                    space2.AppendEntity(br); tr.AddNewlyCreatedDBObject(br, true);
                    tr.Commit();
                    // Returns the new reference's handle as its hex string.
                    return br.Handle.ToString();
                }
            }
        }

        private static bool Has(Entity e, string app)
        {
            // True when the entity carries XData registered under the given application name.
            using (var rb = e.GetXDataForApplication(app)) return rb != null;
        }

        private static bool Plottable(Transaction tr, ObjectId layerId, Dictionary<ObjectId, bool> cache)
        {
            bool v;
            if (cache.TryGetValue(layerId, out v)) return v;
            var l = (LayerTableRecord)tr.GetObject(layerId, OpenMode.ForRead);
            // A layer qualifies only if it is plottable, on and thawed, is not prefixed DN- in any
            // case, and is not DEFPOINTS.
            v = l.IsPlottable && !l.IsOff && !l.IsFrozen
                && !l.Name.StartsWith("DN-", StringComparison.OrdinalIgnoreCase)
                && l.Name.ToUpperInvariant() != "DEFPOINTS";
            cache[layerId] = v; return v;
        }

        private static bool IsTitle(Entity e)
        {
            string s = e is MText ? ((MText)e).Text : (e is DBText ? ((DBText)e).TextString : null);
            if (s == null) return false;
            // The %%U and %%O underline and overline codes are removed before DnText.Plain, so an
            // underlined heading still matches.
            string p = DnText.Plain(Regex.Replace(s, "%%[UuOo]", ""));
            return p.StartsWith("MAT BANG") || p.StartsWith("TL 1")
                || p.StartsWith("DIEN TICH SAN") || p.StartsWith("(DIEN TICH SAN");
        }

        private static HashSet<string> MarkViews(Transaction tr, Database db)
        {
            var live = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            // Without the VNM_VIEWS dictionary, no view counts as live.
            if (!nod.Contains("VNM_VIEWS")) return live;
            var d = (DBDictionary)tr.GetObject(nod.GetAt("VNM_VIEWS"), OpenMode.ForRead);
            foreach (DBDictionaryEntry de in d)
            {
                var xr = tr.GetObject(de.Value, OpenMode.ForRead) as Xrecord;
                if (xr == null || xr.Data == null) continue;
                using (var rb = xr.Data)
                {
                    foreach (TypedValue v in rb)
                        if (v.TypeCode == 1)
                        {
                            // Only the first group-code 1 value of each Xrecord is checked, and
                            // the entry's key is live when that value equals MCAT.
                            if (Convert.ToString(v.Value, IC) == "MCAT") live.Add(de.Key);
                            break;
                        }
                }
            }
            return live;
        }

        private static string ViewOf(Entity e)
        {
            using (var rbX = e.GetXDataForApplication("VNM_VIEW"))
            {
                if (rbX != null)
                    foreach (TypedValue tv in rbX)
                        if (tv.TypeCode == 1000) return Convert.ToString(tv.Value, IC);
            }
            return null;
        }

        private static bool VisExtents(Transaction tr, Database db, Entity e, out Extents3d r)
        {
            r = new Extents3d();
            var br = e as BlockReference;
            double dx0, dy0, dx1, dy1;
            // For a dynamic block, Furnish.Extents supplies a box in block coordinates. Its four
            // corners are transformed by BlockTransform and an axis-aligned box is grown around
            // them, so a rotated block gets the box that encloses its rotated outline.
            if (br != null && br.IsDynamicBlock && Furnish.Extents(db, br.BlockTableRecord, out dx0, out dy0, out dx1, out dy1))
            {
                var m = br.BlockTransform;
                bool F = true;
                foreach (Point3d c in new[] { new Point3d(dx0, dy0, 0), new Point3d(dx1, dy0, 0), new Point3d(dx1, dy1, 0), new Point3d(dx0, dy1, 0) })
                {
                    var p = c.TransformBy(m);
                    if (F) { r = new Extents3d(p, p); F = false; }
                    else r.AddPoint(p);
                }
                return true;
            }
            try
            {
                // Other entities use GeometricExtents; if that throws, false makes Copy skip the
                // entity.
                r = e.GeometricExtents;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// First collects every application name, then assigns, for each one, XData holding only
        /// that name, which AutoCAD treats as removing that application's data.
        /// </summary>
        private static void StripX(Entity e)
        {
            var apps = new HashSet<string>();
            using (var rb = e.XData)
            {
                if (rb == null) return;
                foreach (TypedValue v in rb.AsArray())
                    if (v.TypeCode == 1001) apps.Add((string)v.Value);
            }
            foreach (var a in apps)
            {
                var nrb = new ResultBuffer(new TypedValue(1001, a));
                // Each buffer is disposed right after its assignment, even if the assignment
                // throws.
                try { e.XData = nrb; } finally { nrb.Dispose(); }
            }
        }
    }
}
