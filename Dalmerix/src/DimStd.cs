/*
 * Keeps one project-wide dimension standard and stamps it onto AutoCAD dimension styles and placed
 * dimensions. Read merges the key=value pairs stored in a named-objects Xrecord over the built-in
 * defaults. TextStyle and Tick then find or create the text style and the tick block that the
 * settings refer to. Apply writes the values onto a dimstyle record and ApplyTo writes them onto
 * one dimension's overrides. The two LISP entry points run that sequence inside a single
 * transaction and commit it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;

namespace TorvoLia
{
    // Dim standard: one Xrecord in the named objects dictionary holds the project's Dim parameters.
    // A block-drawn tick serves as the arrowhead of straight dims.
    public class DimStd
    {
        public const string Key = "VNM_DIMCHUAN";
        public const string TickName = "_ArchTick";

        /// <summary>
        /// Fallback values used for every key the stored record does not supply. "mark" and "font"
        /// act as switches that are on when above zero, and "dec" is truncated to an int when
        /// applied.
        /// </summary>
        public static readonly Dictionary<string, double> Defaults = new Dictionary<string, double>
        {
            { "txt", 2.5 }, { "mark", 0 }, { "asz", 1.5 }, { "tw", 0.5 },
            { "exo", 1.0 }, { "exe", 2.0 }, { "gap", 0.8 }, { "dle", 2.0 },
            { "dec", 0.0 }, { "font", 0.0 }
        };

        /// <summary>
        /// Always returns a fresh copy, so callers may edit the result without changing Defaults. A
        /// stored string such as "txt=3.5;mark=1" overrides txt and mark and leaves the other
        /// defaults untouched. Keys that are not in Defaults are added as well.
        /// </summary>
        public static Dictionary<string, double> Read(Transaction tr, Database db)
        {
            Dictionary<string, double> s = new Dictionary<string, double>(Defaults);
            try
            {
                DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (!nod.Contains(Key)) return s;
                Xrecord xr = tr.GetObject(nod.GetAt(Key), OpenMode.ForRead) as Xrecord;
                if (xr == null || xr.Data == null) return s;
                foreach (TypedValue v in xr.Data.AsArray())
                {
                    // Only string items carry settings; items of any other type are ignored.
                    if (!(v.Value is string)) continue;
                    foreach (string pair in ((string)v.Value).Split(';'))
                    {
                        int eq = pair.IndexOf('=');
                        double n;
                        // eq > 0 skips pairs with no key, such as "=5", and pairs with no '='.
                        // Invariant culture keeps "3.5" parsing the same under a comma-decimal
                        // locale.
                        if (eq > 0 && double.TryParse(pair.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out n))
                            s[pair.Substring(0, eq).Trim()] = n;
                    }
                }
            }
            catch { }
            return s;
        }

        // True when the standard asks for the SHX font or the drawing has no KT-TEXT style.
        public static bool KtShx(Database db)
        {
            try
            {
                // The open-close transaction makes this usable when the caller holds no
                // transaction of its own.
                using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    Dictionary<string, double> s = Read(tr, db);
                    TextStyleTable st = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                    return s["font"] > 0 || !st.Has("KT-TEXT");
                }
            }
            catch { return false; }
        }

        // The Dim text style: project SHX pair when present, Arial otherwise.
        public static ObjectId TextStyle(Transaction tr, Database db, Dictionary<string, double> s, ObjectId fallback)
        {
            bool shx = s["font"] > 0;
            string name = shx ? "KT-DIM-SHX" : "KT-TEXT";
            string file = shx ? "romans.shx" : "arial.ttf";
            TextStyleTable st = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            // An existing style is returned as-is; its font file is not checked or changed.
            if (st.Has(name)) return st[name];
            try
            {
                st.UpgradeOpen();
                TextStyleTableRecord rec = new TextStyleTableRecord { Name = name, FileName = file };
                ObjectId id = st.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
                return id;
            }
            catch { return fallback; }
        }

        // Block unit tick scaled by dimasz; the polyline width carries the tick weight.
        public static ObjectId Tick(Transaction tr, Database db, Dictionary<string, double> s)
        {
            // The block is drawn in unit size and scaled by the arrow size, so the width is tw
            // divided by asz. With the defaults, 0.5 / 1.5 = 0.333, which scales back to 0.5. A
            // negative tw becomes 0, and asz is clamped to at least 0.1 so it never divides by
            // zero.
            double arrow = Math.Max(0, s["tw"]) / Math.Max(0.1, s["asz"]);
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord rec;
            if (bt.Has(TickName))
            {
                rec = (BlockTableRecord)tr.GetObject(bt[TickName], OpenMode.ForRead);
            }
            else
            {
                bt.UpgradeOpen();
                rec = new BlockTableRecord { Name = TickName, Origin = Point3d.Origin };
                bt.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
            }
            List<ObjectId> old = new List<ObjectId>();
            foreach (ObjectId oid in rec) old.Add(oid);
            // The block is reused untouched only when it holds exactly one two-vertex polyline. It
            // must also have the expected width and the diagonal from (-0.5,-0.5) to (0.5,0.5).
            // Anything else is erased and redrawn, so a change to tw or asz updates every
            // dimension that uses the block.
            if (old.Count == 1)
            {
                Polyline pl = tr.GetObject(old[0], OpenMode.ForRead) as Polyline;
                if (pl != null && pl.NumberOfVertices == 2 && Math.Abs(pl.GetStartWidthAt(0) - arrow) < 1e-6 && Math.Abs(pl.GetEndWidthAt(0) - arrow) < 1e-6
                    && pl.GetPoint2dAt(0).GetDistanceTo(new Point2d(-0.5, -0.5)) < 1e-9
                    && pl.GetPoint2dAt(1).GetDistanceTo(new Point2d(0.5, 0.5)) < 1e-9)
                    return rec.ObjectId;
            }
            rec.UpgradeOpen();
            foreach (ObjectId oid in old) tr.GetObject(oid, OpenMode.ForWrite).Erase();
            Polyline tk = new Polyline();
            tk.AddVertexAt(0, new Point2d(-0.5, -0.5), 0, arrow, arrow);
            tk.AddVertexAt(1, new Point2d( 0.5,  0.5), 0, arrow, arrow);
            // Layer 0 and ByBlock properties make the tick take the colour, linetype and
            // lineweight of the dimension that inserts it.
            tk.Layer = "0";
            tk.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
            tk.Linetype = "ByBlock";
            tk.LineWeight = LineWeight.ByBlock;
            rec.AppendEntity(tk);
            tr.AddNewlyCreatedDBObject(tk, true);
            return rec.ObjectId;
        }

        // Every persisted Dim setting onto one dimstyle record.
        public static void Apply(DimStyleTableRecord ds, Dictionary<string, double> s, ObjectId txtStyle, ObjectId tick)
        {
            ds.Dimtxt = s["txt"];
            ds.Dimexo = s["exo"];
            ds.Dimexe = s["exe"];
            ds.Dimgap = s["gap"];
            ds.Dimdec = (int)s["dec"];
            ds.Dimadec = (int)s["dec"];
            // Dimtsz must be 0, or AutoCAD draws its own oblique ticks instead of the Dimblk
            // arrowhead.
            ds.Dimtsz = 0;
            ds.Dimasz = s["asz"];
            // With Dimsah off, the single Dimblk block is used at both ends.
            ds.Dimsah = false;
            // When mark is on, a null Dimblk gives the default arrowhead, and the dimension line
            // stops at the extension lines. Otherwise the tick is used, and the line runs dle past
            // them.
            if (s["mark"] > 0) { ds.Dimblk = ObjectId.Null; ds.Dimdle = 0; }
            else { ds.Dimblk = tick; ds.Dimdle = s["dle"]; }
            // Colour index 256 is ByLayer, so dimension parts follow their layer.
            ds.Dimclrd = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            ds.Dimclre = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            ds.Dimclrt = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            ds.Dimlwd = LineWeight.ByLayer;
            ds.Dimlwe = LineWeight.ByLayer;
            // A null style id leaves the record's current text style in place.
            if (!txtStyle.IsNull) ds.Dimtxsty = txtStyle;
        }

        // The same settings onto a placed dimension's own overrides.
        public static void ApplyTo(Dimension dim, Dictionary<string, double> s, ObjectId txtStyle, ObjectId tick, bool exo)
        {
            dim.Dimtxt = s["txt"];
            // Extension-line offset is written only when the caller asks for it, so existing
            // offsets can be preserved.
            if (exo) dim.Dimexo = s["exo"];
            dim.Dimexe = s["exe"];
            dim.Dimgap = s["gap"];
            dim.Dimdec = (int)s["dec"];
            dim.Dimtsz = 0;
            dim.Dimasz = s["asz"];
            dim.Dimsah = false;
            dim.Dimtad = 1;      // text above the line
            dim.Dimtih = false;
            dim.Dimtoh = false;
            if (s["mark"] > 0) { dim.Dimblk = ObjectId.Null; dim.Dimdle = 0; }
            else { dim.Dimblk = tick; dim.Dimdle = s["dle"]; }
            dim.Dimclrd = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            dim.Dimclre = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            dim.Dimclrt = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            // Dimadec and the lineweights that Apply sets are not written here.
            if (!txtStyle.IsNull) dim.TextStyleId = txtStyle;
        }

        // LISP hook: stamp the project standard onto one dimension.
        [LispFunction("vnm-dim-apply")]
        public object ApplyOne(ResultBuffer args)
        {
            if (!Lic.LispOk("vnm-dim-apply")) return null;
            ObjectId id = ObjectId.Null;
            bool exo = false;
            int i = 0;
            // The first argument must be an entity name (code 5006). The second makes exo true
            // unless it is nil (5019). With a single argument, exo stays false.
            if (args != null) foreach (TypedValue v in args) { if (i == 0 && v.TypeCode == 5006) id = (ObjectId)v.Value; if (i == 1) exo = !(v.TypeCode == 5019); i++; }
            if (id.IsNull) return null;
            try
            {
                Database db = id.Database;
                bool ok = false;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Dimension dim = tr.GetObject(id, OpenMode.ForRead) as Dimension;
                    if (dim != null)
                    {
                        Dictionary<string, double> s = Read(tr, db);
                        // The tick block is only built or checked when ticks are in use.
                        ObjectId tickId = s["mark"] > 0 ? ObjectId.Null : Tick(tr, db, s);
                        ObjectId ts = TextStyle(tr, db, s, ObjectId.Null);
                        dim.UpgradeOpen();
                        ApplyTo(dim, s, ts, tickId, exo);
                        ok = true;
                    }
                    // The transaction commits even when the entity is not a dimension, but the
                    // result is then nil.
                    tr.Commit();
                }
                // Returns T on success and nil on any failure, which is logged.
                return ok ? (object)true : null;
            }
            catch (System.Exception ex) { RibbonUi.Log("vnm-dim-apply: " + ex); return null; }
        }

        // LISP hook: build or update the dimstyle named by scale, stamp the project standard onto it
        // and make it current; optionally restamp every dimension in model space on unlocked layers.
        [LispFunction("vnm-dim-std")]
        public object Std(ResultBuffer args)
        {
            if (!Lic.LispOk("vnm-dim-std")) return null;
            double scale = 100;
            bool exo = false;
            int i = 0;
            if (args != null) foreach (TypedValue v in args)
            {
                // The scale may come as a real, a short or a long integer. Any other type keeps
                // the default of 100.
                if (i == 0 && (v.TypeCode == 5001 || v.TypeCode == 5003 || v.TypeCode == 5010))
                    scale = Convert.ToDouble(v.Value, CultureInfo.InvariantCulture);
                if (i == 1) exo = !(v.TypeCode == 5019);
                i++;
            }
            try
            {
                Database db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                int n = 0;
                // The name uses the rounded scale while Dimscale keeps the exact value. 50.4 gives
                // "DALMERIX_1-50", and banker's rounding turns 100.5 into "DALMERIX_1-100".
                string styleName = "DALMERIX_1-" + Math.Round(scale).ToString(CultureInfo.InvariantCulture);
                // This runs before the transaction starts, so it works on the database outside
                // this transaction.
                NameMigrate.Ensure(db);
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Dictionary<string, double> s = Read(tr, db);
                    ObjectId ts = TextStyle(tr, db, s, ObjectId.Null);
                    DimStyleTableRecord ds = null;
                    DimStyleTable dsTab = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
                    // A new record is filled in completely before it is added to the table.
                    bool fresh = !dsTab.Has(styleName);
                    if (fresh) { dsTab.UpgradeOpen(); ds = new DimStyleTableRecord { Name = styleName }; }
                    else ds = (DimStyleTableRecord)tr.GetObject(dsTab[styleName], OpenMode.ForWrite);
                    ds.Dimscale = scale;     // keyed by scale
                    ds.Dimtad = 1;      // text above the dim line
                    ds.Dimtih = false;  // horizontal dims too
                    ds.Dimtoh = false;
                    ds.Dimlunit = 2;    // decimal units
                    ds.Dimzin = 8;      // suppress trailing zeros
                    ds.Dimtmove = 2;    // text moves without moving the dimension line
                    ds.Dimatfit = 3;
                    // Dimlfac 1 keeps measured lengths unscaled, so the drawing-scale factor lives
                    // only in Dimscale.
                    ds.Dimlfac = 1;
                    // The tick is refreshed even when mark is on, where Apply then uses the
                    // default arrowhead instead.
                    ObjectId tickId = Tick(tr, db, s);
                    Apply(ds, s, ts, tickId);
                    ObjectId did = fresh ? dsTab.Add(ds) : ds.ObjectId;
                    if (fresh) tr.AddNewlyCreatedDBObject(ds, true);
                    // Setting Dimstyle picks the current style, and SetDimstyleData copies the
                    // record's values into the database's current dimension variables so new
                    // dimensions match it.
                    db.Dimstyle = did;
                    db.SetDimstyleData(ds);
                    // Restamping visits only entities directly in model space. Dimensions on
                    // locked layers are skipped, and each one stamped always gets the offset.
                    if (exo)
                    {
                        BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                        foreach (ObjectId oid in ms)
                        {
                            Dimension dim = tr.GetObject(oid, OpenMode.ForRead) as Dimension;
                            if (dim == null) continue;
                            LayerTableRecord lyr = (LayerTableRecord)tr.GetObject(dim.LayerId, OpenMode.ForRead);
                            if (lyr.IsLocked) continue;
                            dim.UpgradeOpen();
                            ApplyTo(dim, s, ts, tickId, true);
                            n++;
                        }
                    }
                    tr.Commit();
                }
                // Returns the LISP list (style-name count), where count is the number of
                // dimensions restamped. On error it returns the message string rather than nil.
                return new ResultBuffer(new TypedValue(5005, styleName), new TypedValue(5010, n));
            }
            catch (System.Exception ex) { RibbonUi.Log("vnm-dim-std: " + ex); return "vnm-dim-std: " + ex.Message; }
        }
    }
}
