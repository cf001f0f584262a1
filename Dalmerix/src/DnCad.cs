/*
 * Reads storeys, rooms, equipment blocks and doors from the model space into DnFloor lists, builds
 * faded background copies of each floor as blocks, and draws annotation text, polylines and
 * generated symbol blocks. ReadFloors runs first and fills each DnFloor from KT_ROOM labels,
 * inserts and KT_OPENING blocks found inside the storey boxes. EnsureCopy then uses those floors
 * to deep-clone plottable geometry into a per-system, per-floor block, and Place inserts that
 * block offset from the plan with a title. Every entity this code creates is tagged through Put
 * with XData under App, and Get, Copies, EraseWhere and Tagged find it again by that tag. Prepare
 * creates the DN- layers, the registered application and the text style, so it has to run inside
 * the transaction before anything is tagged or placed on those layers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;

namespace TorvoLia
{
    /// <summary>Cydatec DN tren mat bang: doc tang/phong/thiet bi, chep nen, ve ky hieu</summary>
    public static class DnCad
    {
        /// <summary>
        /// Registered application name for all XData written by Put; Prepare registers it, and
        /// EnsureCopy skips any entity that already carries it, so generated objects are not copied
        /// back into a background.
        /// </summary>
        public const string App = "VNM_DN";
        /// <summary>
        /// System codes: L, O and A are the electrical ones (see ElecSys and IsElec), C and T are
        /// the water systems; SysOrder and SysTitle map these same letters.
        /// </summary>
        public const string SysL = "L", SysO = "O", SysA = "A", SysC = "C", SysT = "T";
        /// <summary>
        /// Note text height in drawing units per unit of scale S; TitleSpot reserves note space
        /// from it, and the OC_KN symbol uses it as a rectangle edge coordinate.
        /// </summary>
        public const double NoteH = 2.2;
        /// <summary>
        /// Note width in characters, used by TitleSpot as the minimum width of the title block
        /// whenever notes are reserved.
        /// </summary>
        public const int NoteW = 24;
        public static readonly string[] ElecSys = { SysL, SysO, SysA };
        public static bool IsElec(string s) { return s == SysL || s == SysO || s == SysA; }
        public static int SysOrder(string s)
        {
            // Sort key for systems: L=0, O=1, A=2, C=3, and every other string, T included, shares
            // 4.
            return s == SysL ? 0 : s == SysO ? 1 : s == SysA ? 2 : s == SysC ? 3 : 4;
        }

        /// <summary>
        /// Invariant culture for every number written to or read from XData and text, so a decimal
        /// comma locale cannot change the stored form.
        /// </summary>
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>
        /// Formats with at most three decimals: 1.23456 gives "1.235", 2.0 gives "2". These strings
        /// are what Place stores in XData and what Num parses back.
        /// </summary>
        public static string N(double v) { return v.ToString("0.###", IC); }
        /// <summary>
        /// Returns 0 for null, empty or unparsable text, so a missing XData field in Copies reads
        /// as coordinate 0 rather than failing.
        /// </summary>
        public static double Num(string s) { double x; return double.TryParse(s, NumberStyles.Float, IC, out x) ? x : 0; }

        public static string SysTitle(string sys)
        {
            // Any code other than L, O, A or C, including T and unknown codes, gets the drainage
            // title.
            return sys == SysL ? "CHIẾU SÁNG" : sys == SysO ? "Ổ CẮM VÀ THIẾT BỊ ĐIỆN" : sys == SysA ? "ĐIỀU HÒA" : sys == SysC ? "CẤP NƯỚC" : "THOÁT NƯỚC";
        }

        // ------- lop -------

        // ten, mau, net, kieu net, in, do trong suot
        static readonly object[][] Lay =
        {
            new object[] { "DN-NEN",       (short)8, 9,  null, true, 65 },
            new object[] { "DN-NEN-TUONG", (short)8, 13, null, true, 50 },
            new object[] { "DN-NEN-CHU",   (short)8, 13, null, true, 35 },
            new object[] { "DN-D-THIETBI", (short)1, 25, null, true },
            new object[] { "DN-D-TUDIEN",  (short)6, 35, null, true },
            new object[] { "DN-D-DAY",     (short)6, 18, null, true },
            new object[] { "DN-D-DAYOC",   (short)3, 18, "ACAD_ISO02W100", true },
            new object[] { "DN-CHU",       (short)7, 18, null, true },
            new object[] { "DN-N-LANH",    (short)5, 35, null, true },
            new object[] { "DN-N-NONG",    (short)1, 35, "ACAD_ISO02W100", true },
            new object[] { "DN-N-XI",      (short)30, 50, null, true },
            new object[] { "DN-N-RUA",     (short)3, 35, "ACAD_ISO02W100", true },
            new object[] { "DN-N-MUA",     (short)4, 35, "ACAD_ISO10W100", true },
            new object[] { "DN-N-TRUC",    (short)6, 35, null, true },
            new object[] { "DN-N-THIETBI", (short)7, 25, null, true },
            new object[] { "DN-DH-ONG",    (short)4, 25, "ACAD_ISO10W100", true },
            new object[] { "DN-SODO",      (short)7, 25, null, true },
            new object[] { "DN-SODO-DAM",  (short)7, 50, null, true },
            new object[] { "DN-BANG",      (short)7, 18, null, true },
        };

        /// <summary>
        /// Converts a transparency percentage into an alpha byte: 65 gives round(255 × 35 / 100) =
        /// round(89.25) = 89, and 0 gives 255, which is fully opaque.
        /// </summary>
        static Transparency Alpha(int pct)
        {
            return new Transparency((byte)Math.Round(255.0 * (100 - pct) / 100));
        }
        /// <summary>
        /// Runs Prepare in its own transaction and commits it, for callers that do not already hold
        /// a transaction.
        /// </summary>
        public static void FadeLayers(Database db)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            { Prepare(tr, db); tr.Commit(); }
        }

        public static string PipeLayer(string sys)
        {
            // Maps a pipe system code to its layer: C to DN-N-LANH, N, X, M and H to their own
            // layers, and anything else, T included, to DN-N-RUA.
            return sys == SysC ? "DN-N-LANH" : sys == "N" ? "DN-N-NONG" : sys == "X" ? "DN-N-XI"
                 : sys == "M" ? "DN-N-MUA" : sys == "H" ? "DN-N-TRUC" : "DN-N-RUA";
        }

        /// <summary>
        /// Can be called repeatedly: it only adds what is missing, except that existing faded
        /// layers get their transparency set when they have none. EnsureCopy calls it on every
        /// rebuild.
        /// </summary>
        public static void Prepare(Transaction tr, Database db)
        {
            // Each linetype is tried from acadiso.lin and then acad.lin; if both loads fail the
            // error is swallowed, and layers that ask for that linetype keep the default because
            // of the Has check further down.
            foreach (string lt in new[] { "ACAD_ISO02W100", "ACAD_ISO10W100" })
            {
                LinetypeTable ltt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                if (!ltt.Has(lt))
                    try { db.LoadLineTypeFile(lt, "acadiso.lin"); }
                    catch { try { db.LoadLineTypeFile(lt, "acad.lin"); } catch { } }
            }
            LayerTable layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            LinetypeTable ltable = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
            foreach (var d in Lay)
            {
                string name = (string)d[0];
                // Only the first three Lay entries have a sixth element, the transparency
                // percentage; for every other layer fade is 0 and no transparency is set.
                int fade = d.Length > 5 ? (int)d[5] : 0;
                if (layers.Has(name))
                {
                    // lop da co: chi dat do trong suot neu ban ve chua thiet lap
                    if (fade > 0)
                    {
                        LayerTableRecord exl = (LayerTableRecord)tr.GetObject(layers[name], OpenMode.ForRead);
                        // Transparency is written only when the layer has none by alpha or is
                        // fully opaque (alpha 255), so a value the user already set on the layer
                        // is kept.
                        if (!exl.Transparency.IsByAlpha || exl.Transparency.Alpha == 255)
                        {
                            exl.UpgradeOpen();
                            exl.Transparency = Alpha(fade);
                            // Under that same condition the wall background layer is brought from
                            // 0.18 to 0.13 lineweight; other properties of an existing layer are
                            // left as they are.
                            if (name == "DN-NEN-TUONG" && exl.LineWeight == LineWeight.LineWeight018)
                                exl.LineWeight = LineWeight.LineWeight013;
                        }
                    }
                    // Existing layers never get their colour, linetype or plot flag changed here.
                    continue;
                }
                // The layer table is upgraded to write once; later iterations find it already
                // write-enabled.
                if (!layers.IsWriteEnabled)
                    layers.UpgradeOpen();
                LayerTableRecord l = new LayerTableRecord();
                l.Name = name;
                l.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)d[1]);
                // The stored int is cast straight to the LineWeight enum, whose values are
                // hundredths of a millimetre, so 25 is 0.25 mm.
                l.LineWeight = (LineWeight)d[2];
                l.IsPlottable = (bool)d[4];
                string lp = d[3] as string;
                // If the linetype could not be loaded the layer keeps the continuous default.
                if (lp != null && ltable.Has(lp)) l.LinetypeObjectId = ltable[lp];
                layers.Add(l); tr.AddNewlyCreatedDBObject(l, true);
                // Transparency is set after the record is added to the layer table.
                if (fade > 0) l.Transparency = Alpha(fade);
            }
            RegAppTable ra = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            // The application has to be registered before Put can attach XData under App.
            if (!ra.Has(DnCad.App)) { ra.UpgradeOpen(); RegAppTableRecord r = new RegAppTableRecord(); r.Name = DnCad.App; ra.Add(r); tr.AddNewlyCreatedDBObject(r, true); }
            TextStyleTable ts = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            // Creates the DALMERIX style on arial.ttf with a 0.8 width factor when it is missing;
            // an existing style of that name is left unchanged.
            if (!ts.Has("DALMERIX")) { ts.UpgradeOpen(); TextStyleTableRecord s = new TextStyleTableRecord(); s.Name = "DALMERIX"; s.FileName = "arial.ttf"; s.XScale = 0.8; ts.Add(s); tr.AddNewlyCreatedDBObject(s, true); }
        }

        public static ObjectId TextStyle(Transaction tr, Database db)
        {
            TextStyleTable ts = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            // Falls back to the drawing's current text style when Prepare has not created
            // DALMERIX.
            return ts.Has("DALMERIX") ? ts["DALMERIX"] : db.Textstyle;
        }

        /// <summary>
        /// Replaces the App XData on the entity with a 1001 header followed by one 1000 string per
        /// value, null becoming "". Other applications' XData on the entity stays in place.
        /// </summary>
        public static void Put(Entity e, params string[] v)
        {
            using (ResultBuffer rb = new ResultBuffer(new TypedValue(1001, App)))
            {
                foreach (string s in v) rb.Add(new TypedValue(1000, s ?? ""));
                e.XData = rb;
            }
        }
        /// <summary>
        /// Returns null when the entity has no App data; otherwise it returns the 1000 strings in
        /// their stored order, so index i matches the i-th value given to Put.
        /// </summary>
        public static string[] Get(Entity e)
        {
            using (ResultBuffer rb = e.GetXDataForApplication(App))
                return rb == null ? null : rb.AsArray().Where(t => t.TypeCode == 1000).Select(t => (string)t.Value).ToArray();
        }
        /// <summary>
        /// Reads an index with no bounds error: a null array or an index past the end gives "".
        /// </summary>
        static string At(string[] a, int i) { return a == null || i >= a.Length ? "" : a[i]; }

        // ------- doc mat bang -------

        /// <summary>doc tung tang, phong (KT_ROOM), thiet bi (block) va cua trong vung cac tang</summary>
        public static List<DnFloor> ReadFloors(Database db, out string why)
        {
            // Works in three steps: storeys become DnFloor boxes, model space MText and inserts
            // are sorted into rooms, items and doors by the floor that contains them, and then
            // each floor is post-processed and empty floors are dropped. why is set only on
            // failure, and the returned list may be empty.
            why = null;
            List<DnFloor> floors = new List<DnFloor>();
            Project proj = Cmds.Open(db);
            List<Storey> all = Storeys.Get(proj);
            // Only storeys with a plan region take part, sorted from lowest to highest elevation;
            // their order becomes each DnFloor's initial Index.
            List<Storey> ready = all.Where(s => s.HasRegion).OrderBy(s => s.Elev).ToList();
            if (ready.Count == 0) { why = "Chưa khai báo tầng có vùng mặt bằng (lệnh TANG, hoặc vẽ bằng MBTD — tự khai báo)."; return floors; }
            for (int i = 0; i < ready.Count; i++)
            {
                Storey s = ready[i];
                int k = all.IndexOf(s);
                // Floor height comes from the entry after this storey in the full storey list
                // (which also holds storeys without a region), scaled by 1000: elevations 3.0 and
                // 6.3 give 3300. The last storey, and any computed height of 1000 or less, fall
                // back to 3300.
                double h = k + 1 < all.Count ? (all[k + 1].Elev - s.Elev) * 1000 : 3300;
                floors.Add(new DnFloor { Index = i, Name = s.Name, Elev = s.Elev * 1000, H = h > 1000 ? h : 3300,
                    X0 = s.X0, Y0 = s.Y0, X1 = s.X1, Y1 = s.Y1, Ox = s.Ox, Oy = s.Oy });
            }
            // A point belongs to the first floor in elevation order whose box contains it, edges
            // included; points outside every box give null and are ignored by the readers.
            Func<DnPt, DnFloor> floorAt = p => floors.FirstOrDefault(f => p.X >= f.X0 && p.X <= f.X1 && p.Y >= f.Y0 && p.Y <= f.Y1);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    string cls = id.ObjectClass.DxfName;
                    // The DXF class name is checked from the ObjectId, so other entity types are
                    // skipped without being opened.
                    if (cls != "MTEXT" && cls != "INSERT") continue;
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    // Entities on DN- layers are this code's own output and are never read back as
                    // rooms or equipment.
                    if (e == null || e.Layer.StartsWith("DN-", StringComparison.OrdinalIgnoreCase)) continue;
                    // An error on one entity is logged and that entity skipped, so a single bad
                    // object cannot abort the whole read.
                    try
                    {
                        if (cls == "MTEXT") ReadRoom(tr, db, (MText)e, floorAt);
                        else ReadInsert(tr, db, (BlockReference)e, floorAt);
                    }
                    catch (Exception x) { RibbonUi.Log("DN doc " + cls + ": " + x.Message); }
                }
                tr.Commit();
            }
            // Post-processing runs only after every entity has been assigned, so it sees the
            // complete rooms, items and doors of its floor.
            foreach (DnFloor f in floors) { f.DropOverlaps(); f.Link(); }
            floors = floors.Where(f => f.Rooms.Count > 0).ToList();
            // Floors without rooms are removed and the survivors renumbered 0, 1, 2… so Index
            // matches the list position.
            for (int i = 0; i < floors.Count; i++) floors[i].Index = i;
            if (floors.Count == 0) why = "Không tìm thấy phòng (nhãn phòng KT_ROOM) trong vùng các tầng.";
            return floors;
        }
        /// <summary>
        /// KT_ROOM XData holds the boundary entity's handle as a 1005 value and label strings as
        /// 1000 values; the second string, when not blank, is the room name.
        /// </summary>
        static void ReadRoom(Transaction tr, Database db, MText m, Func<DnPt, DnFloor> floorAt)
        {
            using (ResultBuffer rb = m.GetXDataForApplication("KT_ROOM"))
            {
                if (rb == null) return;
                string hid = null; List<string> texts = new List<string>();
                foreach (TypedValue tv in rb.AsArray())
                {
                    if (tv.TypeCode == 1005) hid = Convert.ToString(tv.Value, IC);
                    else if (tv.TypeCode == 1000) texts.Add(Convert.ToString(tv.Value, IC));
                }
                if (hid == null) return;
                ObjectId rid;
                // The handle is stored as hex text; a malformed handle or one that is not in the
                // database ends the read for this label.
                try { rid = db.GetObjectId(false, new Handle(Convert.ToInt64(hid, 16)), 0); }
                catch { return; }
                if (rid.IsNull || rid.IsErased) return;
                Entity reg = tr.GetObject(rid, OpenMode.ForRead) as Entity;
                if (reg == null) return;
                List<DnPt> pts = Loop(reg);
                // A boundary that cannot be traced, or has fewer than three points, has no area
                // and is skipped.
                if (pts == null || pts.Count < 3) return;
                DnPt c = DnGeo.Centroid(pts);
                // The floor is chosen by the boundary's centroid, not by where the label sits.
                DnFloor f = floorAt(c);
                if (f == null) return;
                // Without a usable second string the name is the first line of the MText's plain
                // text.
                string name = texts.Count > 1 && texts[1].Trim() != "" ? texts[1].Trim() : FirstLine(m.Text);
                DnRoom rm = new DnRoom { Name = name, Kind = DnText.RoomKind(name), Poly = pts };
                try
                {
                    // The label box is optional; if the extents cannot be computed, LabelBox stays
                    // unset.
                    Extents3d ex = ((Entity)m).GeometricExtents; rm.LabelBox = new[] { ex.MinPoint.X, ex.MinPoint.Y, ex.MaxPoint.X, ex.MaxPoint.Y };
                }
                catch { }
                // A room is treated as a duplicate when an existing room's area is within 0.01 of
                // this one's (the raw area divided by 1e6) and their centroids lie within 50
                // units, as happens when two labels point at the same boundary.
                if (f.Rooms.Any(x => Math.Abs(x.Area - Math.Abs(DnGeo.Area(pts)) / 1e6) < 0.01 && DnGeo.Centroid(x.Poly).Dist(c) < 50)) return;
                f.Rooms.Add(rm);
            }
        }
        /// <summary>
        /// Carriage returns become line feeds, so both CRLF and bare CR count as a line break.
        /// </summary>
        static string FirstLine(string s) { s = (s ?? "").Replace("\r", "\n"); int i = s.IndexOf('\n'); return (i >= 0 ? s.Substring(0, i) : s).Trim(); }

        /// <summary>cac diem cua doi tuong 2D khep kin (PLINE hoac REGION)</summary>
        public static List<DnPt> Loop(Entity e)
        {
            // For polylines every vertex is taken, and an arc segment (|bulge| > 1e-3) adds its
            // midpoint from DnGeo.ArcMid so curved walls keep a rough shape. The last vertex's
            // bulge counts only when the polyline is closed.
            if (e is Polyline p)
            {
                List<DnPt> pts = new List<DnPt>();
                for (int i = 0; i < p.NumberOfVertices; i++)
                {
                    Point2d pt = p.GetPoint2dAt(i);
                    pts.Add(new DnPt(pt.X, pt.Y));
                    double b = p.GetBulgeAt(i);
                    if (Math.Abs(b) > 1e-3 && (i < p.NumberOfVertices - 1 || p.Closed))
                    {
                        Point2d q = p.GetPoint2dAt((i + 1) % p.NumberOfVertices);
                        DnPt m = new DnPt(pt.X, pt.Y), n = new DnPt(q.X, q.Y);
                        pts.Add(DnGeo.ArcMid(m, n, b));
                    }
                }
                // A closing vertex repeated within 1 unit of the first is dropped, so an
                // explicitly closed outline is not doubled.
                if (pts.Count > 1 && pts[0].Dist(pts[pts.Count - 1]) < 1) pts.RemoveAt(pts.Count - 1);
                return pts;
            }
            // Regions have no vertex list, so they are exploded into segments, the segments are
            // chained into loops, and the loop with the largest absolute area is returned; null
            // means no loop closed.
            if (e is Region reg)
            {   // vung nhieu vong: lay vong co dien tich lon nhat
                List<DnPt[]> segs = new List<DnPt[]>();
                Explode(reg, segs, 0);
                List<List<DnPt>> loops = Chain(segs);
                return loops.Count == 0 ? null : loops.OrderByDescending(l => Math.Abs(DnGeo.Area(l))).First();
            }
            return null;
        }
        /// <summary>
        /// Nested regions are exploded recursively, but not more than four levels below the first
        /// call. Lines become one segment each, arcs become 6 chords, and any other curve becomes a
        /// single chord from start to end. Every exploded object is disposed here because none of
        /// them is added to the database.
        /// </summary>
        static void Explode(Entity e, List<DnPt[]> segs, int depth)
        {
            if (depth > 4) return;
            using (DBObjectCollection segC = new DBObjectCollection())
            {
                try { e.Explode(segC); } catch { return; }
                foreach (DBObject o in segC)
                    try
                    {
                        if (o is Region rg) Explode(rg, segs, depth + 1);
                        else if (o is Line ln) segs.Add(new[] { new DnPt(ln.StartPoint.X, ln.StartPoint.Y), new DnPt(ln.EndPoint.X, ln.EndPoint.Y) });
                        else if (o is Curve c)
                        {   // cung tron/spline: chia thanh doan
                            double a = c.StartParam, b = c.EndParam;
                            int steps = o is Arc ? 6 : 1;
                            // prev is only used once k > 0, after the first point has been
                            // computed.
                            DnPt prev = default(DnPt);
                            for (int k = 0; k <= steps; k++)
                            {
                                Point3d p = c.GetPointAtParameter(a + (b - a) * k / steps);
                                DnPt cur = new DnPt(p.X, p.Y);
                                if (k > 0) segs.Add(new[] { prev, cur });
                                prev = cur;
                            }
                        }
                    }
                    finally { o.Dispose(); }
            }
        }
        /// <summary>
        /// Chains greedily: it takes the first unused segment and keeps adding any segment with an
        /// endpoint within 1 unit of the tail, flipping it when needed, until the chain closes or
        /// nothing attaches. Four square sides give A,B,C,D,A, and the closing A is removed; a loop
        /// that does not close within 1 unit, or has three or fewer points (for example A,B,A), is
        /// dropped.
        /// </summary>
        static List<List<DnPt>> Chain(List<DnPt[]> segs)
        {
            List<DnPt[]> left = new List<DnPt[]>(segs);
            List<List<DnPt>> loops = new List<List<DnPt>>();
            while (left.Count > 0)
            {
                DnPt[] first = left[0]; left.RemoveAt(0);
                List<DnPt> loop = new List<DnPt> { first[0], first[1] };
                bool ext = true;
                while (ext && loop[0].Dist(loop[loop.Count - 1]) > 1)
                {
                    ext = false;
                    DnPt tail = loop[loop.Count - 1];
                    for (int i = 0; i < left.Count; i++)
                    {
                        if (left[i][0].Dist(tail) < 1) { loop.Add(left[i][1]); left.RemoveAt(i); ext = true; break; }
                        if (left[i][1].Dist(tail) < 1) { loop.Add(left[i][0]); left.RemoveAt(i); ext = true; break; }
                    }
                }
                if (loop.Count > 3 && loop[0].Dist(loop[loop.Count - 1]) <= 1)
                {
                    loop.RemoveAt(loop.Count - 1);
                    loops.Add(loop);
                }
            }
            return loops;
        }

        // ------- doc thiet bi (block) -------
        static string BlockName(Transaction tr, BlockReference br)
        {
            // Dynamic block references point at an anonymous definition, so the name is read from
            // DynamicBlockTableRecord; if that fails the reference's own name is used.
            try { BlockTableRecord b = (BlockTableRecord)tr.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead); return b.Name; }
            catch { return br.Name; }
        }

        static void ReadInsert(Transaction tr, Database db, BlockReference br, Func<DnPt, DnFloor> floorAt)
        {
            // A KT_OPENING reference is read as a door or window and never as equipment.
            using (ResultBuffer op = br.GetXDataForApplication("KT_OPENING")) { if (op != null) { ReadDoor(tr, db, br, op, floorAt); return; } }
            string bname = BlockName(tr, br);
            // Anonymous block names (starting with *) are skipped unless the reference is dynamic.
            if (bname.StartsWith("DALMERIX_DN_", StringComparison.OrdinalIgnoreCase) || bname.StartsWith("*")) { if (bname.StartsWith("*") && !br.IsDynamicBlock) return; }
            string kind = null;
            // The second value of VNM_NT XData, when it is a string, is passed on as a type hint.
            using (ResultBuffer nt = br.GetXDataForApplication("VNM_NT"))
                if (nt != null) { TypedValue[] a = nt.AsArray(); if (a.Length > 1) kind = a[1].Value as string; }
            // An empty type from DnText.ItemType means the block is not equipment and is ignored.
            string itype = DnText.ItemType(bname, kind);
            if (itype == "") return;
            double x0, y0, x1, y1;
            // The size is measured on the block definition, so it is taken before any rotation or
            // scale; blocks without measurable geometry are ignored.
            if (!Furnish.Extents(db, br.BlockTableRecord, out x0, out y0, out x1, out y1)) return;
            Matrix3d m = br.BlockTransform;
            // The centre of the definition box, moved through the block transform, is used both
            // for choosing the floor and as the item position.
            Point3d c = new Point3d((x0 + x1) / 2, (y0 + y1) / 2, 0).TransformBy(m);
            DnPt p = new DnPt(c.X, c.Y);
            DnFloor f = floorAt(p);
            if (f == null) return;
            // huong mat sau va kich thuoc theo phep bien doi cua block
            Vector3d vx = new Vector3d(1, 0, 0).TransformBy(m), vy = new Vector3d(0, 1, 0).TransformBy(m);
            // Back is the unit vector of the block's local Y axis. W and D are the definition
            // sizes scaled by that axis's length: a 600 × 400 box inserted at X scale 1.5 gives W
            // = 900, D = 400.
            DnItem it = new DnItem
            {
                Type = itype, Name = bname, C = p, Back = new DnPt(vy.X, vy.Y).Unit,
                W = (x1 - x0) * vx.Length, D = (y1 - y0) * vy.Length
            };
            // For L-shaped kitchen blocks Side starts at 1 and flips once if a property whose
            // letters and digits read LATTRAIPHAI equals 1, and once more if the block's X axis
            // points against the item's Along direction, as in a mirrored insert.
            if (itype == "TUBEP" && br.IsDynamicBlock && DnText.Plain(bname).Contains("CHU L"))
            {   // bep chu L: phia theo tham so LatTraiPhai
                int sd = 1;
                try
                {
                    var pc = br.DynamicBlockReferencePropertyCollection;
                    foreach (DynamicBlockReferenceProperty pr in pc)
                    {
                        string pn = new string(DnText.Plain(pr.PropertyName).Where(char.IsLetterOrDigit).ToArray());
                        if (pn == "LATTRAIPHAI" && Convert.ToInt32(pr.Value, IC) == 1) sd = -sd;
                    }
                }
                catch { }
                DnPt al = it.Along;
                if (vx.X * al.X + vx.Y * al.Y < 0) sd = -sd;
                it.Side = sd;
            }
            f.Items.Add(it);
        }

        // ------- doc cua -------
        static void ReadDoor(Transaction tr, Database db, BlockReference br, ResultBuffer op, Func<DnPt, DnFloor> floorAt)
        {
            // KT_OPENING reals in order: offset along the opening, width and wall thickness; fewer
            // than three reals means the opening cannot be placed.
            List<double> v = op.AsArray().Where(t => t.TypeCode == 1040).Select(t => Convert.ToDouble(t.Value, IC)).ToList();
            if (v.Count < 3) return;
            double at = v[0], w = v[1], th = v[2], ox = 0, oy = 0, oa = 0;
            // KT_FOOT reals give a local origin x, y and an angle in degrees, converted to radians
            // here; without them the opening sits at the block origin with no rotation.
            using (ResultBuffer ft = br.GetXDataForApplication("KT_FOOT"))
                if (ft != null) { var fv = ft.AsArray().Where(t => t.TypeCode == 1040).Select(t => Convert.ToDouble(t.Value, IC)).ToList(); if (fv.Count >= 3) { ox = fv[0]; oy = fv[1]; oa = fv[2] * Math.PI / 180; } }
            Matrix3d m = br.BlockTransform;
            // Maps a point in opening coordinates (x along, y across) through the foot rotation
            // and offset, then through the block transform. With at = 500, w = 900 and no foot, A
            // is block point (500, 0) and B is (1400, 0).
            Func<double, double, DnPt> W = (x, y) =>
            {
                double wx = ox + x * Math.Cos(oa) - y * Math.Sin(oa), wy = oy + x * Math.Sin(oa) + y * Math.Cos(oa);
                Point3d pt = new Point3d(wx, wy, 0).TransformBy(m);
                return new DnPt(pt.X, pt.Y);
            };
            DnPt A = W(at, 0), B = W(at + w, 0);
            Vector3d vt = new Vector3d(0, 1, 0).TransformBy(m);
            // Thickness is scaled by the block's Y axis length and never falls below 80. The
            // opening counts as a window when its layer name contains CUA-SO.
            DnDoor d = new DnDoor { A = A, B = B, T = Math.Max(80, th * vt.Length), Window = ((Entity)br).Layer.ToUpperInvariant().Contains("CUA-SO"), Name = BlockName(tr, br) };
            using (ResultBuffer kd = br.GetXDataForApplication("KT_DOOR"))
                if (kd != null)
                {
                    List<string> tv = kd.AsArray().Where(t => t.TypeCode == 1000).Select(t => Convert.ToString(t.Value, IC)).ToList();
                    // A window is also detected from the last string of KT_DOOR data when at least
                    // three strings are present.
                    if (tv.Count >= 3 && DnText.Plain(tv[tv.Count - 1]).Contains("CUA SO")) d.Window = true;
                }
            if (DnText.Plain(d.Name).Contains("CUA SO")) d.Window = true;
            // The floor is chosen from the midpoint of A and B.
            DnFloor f = floorAt(d.Mid);
            if (f == null) return;
            // Windows get no swing analysis, so their N and Hinge keep whatever DnDoor sets by
            // default.
            if (!d.Window) Swing(tr, br, d);
            f.Doors.Add(d);
        }
        /// <summary>doc cung mo cua trong block: huong mo va phia ban le</summary>
        static void Swing(Transaction tr, BlockReference br, DnDoor d)
        {
            Matrix3d m = br.BlockTransform;
            List<DnPt> hinges = new List<DnPt>(); List<double> sides = new List<double>();
            BlockTableRecord b = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
            DnPt nw = d.Nw;
            DnPt axis = d.Mid;
            Action<Point3d, Point3d> take = (cen, mid) =>
            {
                Point3d hc = cen.TransformBy(m), hm = mid.TransformBy(m);
                hinges.Add(new DnPt(hc.X, hc.Y));
                sides.Add(DnPt.Dot(new DnPt(hm.X, hm.Y) - axis, nw));
            };
            // Hidden entities are skipped; the entities are opened from the definition, so their
            // points are in block coordinates and go through the block transform in take.
            foreach (ObjectId id in b)
            {
                Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (e == null || !e.Visible) continue;
                if (e is Arc ar && ar.Radius >= 250) take(ar.Center, ar.GetPointAtParameter((ar.StartParam + ar.EndParam) / 2));
                else if (e is Polyline pl)
                    for (int i = 0; i < pl.NumberOfVertices - (pl.Closed ? 0 : 1); i++)
                        if (pl.GetSegmentType(i) == SegmentType.Arc) { var a = pl.GetArcSegmentAt(i); if (a.Radius >= 250) take(new Point3d(a.Center.X, a.Center.Y, 0), pl.GetPointAtParameter(i + 0.5)); }
            }
            // With no qualifying arc, N and Hinge are left as they were.
            if (hinges.Count == 0) return;
            double bal = sides.Sum();
            // A zero sum counts as the positive side, so N equals Nw.
            d.N = nw * (bal >= 0 ? 1 : -1);                  // huong mo
            bool atA = hinges.Any(h => h.Dist(d.A) < d.W * 0.35), atB = hinges.Any(h => h.Dist(d.B) < d.W * 0.35);
            // Hinge codes: 0 near A, 1 near B, 2 when arcs sit near both ends (a double door), and
            // -1 when no arc centre is near either end.
            d.Hinge = atA && atB ? 2 : atA ? 0 : atB ? 1 : -1;
        }

        // ------- ban chep nen -------
        public class Copy { public ObjectId Id; public string Sys, Floor; public double Dx, Dy, X0, Y0, X1, Y1; }

        /// <summary>
        /// Lists every model space insert tagged "NEN", reading its fields in the order Place
        /// writes them: system, floor name, floor box X0 Y0 X1 Y1, then offsets dx and dy.
        /// </summary>
        public static List<Copy> Copies(Transaction tr, Database db)
        {
            List<Copy> r = new List<Copy>();
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                // Only inserts are opened, which skips most of model space cheaply.
                if (id.ObjectClass.DxfName != "INSERT") continue;
                Entity e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                string[] v = Get(e);
                if (v == null || At(v, 0) != "NEN") continue;
                r.Add(new Copy { Id = id, Sys = At(v, 1), Floor = At(v, 2), X0 = Num(At(v, 3)), Y0 = Num(At(v, 4)), X1 = Num(At(v, 5)), Y1 = Num(At(v, 6)), Dx = Num(At(v, 7)), Dy = Num(At(v, 8)) });
            }
            return r;
        }

        // ===== nen: chep doi tuong that cua ban ve vao mot block cho moi tang =====
        static bool Plottable(Transaction tr, ObjectId layerId, Dictionary<ObjectId, bool> cache)
        {
            bool v;
            if (cache.TryGetValue(layerId, out v)) return v;
            LayerTableRecord l = (LayerTableRecord)tr.GetObject(layerId, OpenMode.ForRead);
            v = l.IsPlottable && !l.IsOff && !l.IsFrozen && !l.Name.StartsWith("DN-", StringComparison.OrdinalIgnoreCase) && l.Name.ToUpperInvariant() != "DEFPOINTS";
            cache[layerId] = v; return v;
        }
        /// <summary>
        /// %%U and %%O toggle codes are removed before the prefix test, so underlined titles still
        /// match.
        /// </summary>
        static bool IsTitle(Entity e)
        {
            string s = (e is MText mt) ? mt.Text : (e is DBText dt) ? dt.TextString : null;
            if (s == null) return false;
            s = System.Text.RegularExpressions.Regex.Replace(s, @"%%[UuOo]", "");
            string u = DnText.Plain(s);
            return u.StartsWith("MAT BANG") || u.StartsWith("TL 1") || u.StartsWith("TI LE");
        }

        /// <summary>
        /// Returns the existing copy for this system and floor unless refresh is set. A rebuild
        /// keeps the old offset, refills the old block and keeps its insert. A new copy gets dx = 0
        /// and a dy taken from another copy of the same system or from the lowest point of the
        /// drawing.
        /// </summary>
        public static Copy EnsureCopy(Transaction tr, Database db, DnFloor f, string sys, List<Copy> all, double S, bool refresh)
        {
            Copy ex = all.FirstOrDefault(c => c.Sys == sys && c.Floor == f.Name);
            if (ex != null && !refresh) return ex;
            Prepare(tr, db);
            double dx = 0, dy;
            if (ex != null) { dx = ex.Dx; dy = ex.Dy; }
            else
            {
                Copy other = all.FirstOrDefault(c => c.Sys == sys);
                // dy = other.Dy + other.Y1 − f.Y1 puts this floor's shifted top edge at the same Y
                // as the other copy's shifted top edge, so copies of one system line up along
                // their tops.
                if (other != null) dy = other.Dy + (other.Y1 - f.Y1);
                else
                {   // dat duoi diem thap nhat cua ban ve
                    // Scans visible entities for the lowest Y, skipping extents below -1e8 or
                    // taller than 1e7, and entities whose extents throw.
                    double minY = double.MaxValue;
                    BlockTableRecord msr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    foreach (ObjectId id0 in msr)
                    {
                        Entity e0 = tr.GetObject(id0, OpenMode.ForRead) as Entity;
                        if (e0 == null || !e0.Visible) continue;
                        try
                        {
                            Extents3d ex0 = e0.GeometricExtents;
                            if (ex0.MinPoint.Y > -1e+8 && ex0.MaxPoint.Y - ex0.MinPoint.Y < 1e+7) minY = Math.Min(minY, ex0.MinPoint.Y);
                        }
                        catch { }
                    }
                    // If nothing could be measured the floor's own bottom is used.
                    if (minY == double.MaxValue) minY = f.Y0;
                    // Puts the copy's top 40·S below the lowest point: minY = -5000, S = 100 and
                    // f.Y1 = 20000 give dy = -29000, so the top lands at -9000.
                    dy = minY - 40 * S - f.Y1;
                }
            }
            DnCmds.Trace("DN nen dy " + N(dy));

            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            // One block per system and floor; the floor name is made plain and safe, with spaces
            // turned into underscores.
            string bname = "DALMERIX_DN_NEN_" + sys + "_" + Acad.SafeName(DnText.Plain(f.Name)).Replace(' ', '_');
            BlockTableRecord b;
            if (bt.Has(bname))
            {   // xoa noi dung cu, giu INSERT cu
                b = (BlockTableRecord)tr.GetObject(bt[bname], OpenMode.ForWrite);
                // Every entity inside the old block is erased, but the block record and its insert
                // stay, so the insert's position and tag survive the rebuild.
                foreach (ObjectId id in b) { DBObject o = tr.GetObject(id, OpenMode.ForWrite); o.Erase(); }
            }
            else
            {
                bt.UpgradeOpen();
                b = new BlockTableRecord(); b.Name = bname; b.Origin = Point3d.Origin;
                bt.Add(b); tr.AddNewlyCreatedDBObject(b, true);
            }

            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            using (ObjectIdCollection ids = new ObjectIdCollection())
            {
                Dictionary<ObjectId, bool> cache = new Dictionary<ObjectId, bool>();
                Entity title = null;
                HashSet<string> mark = MarkViews(tr, db);
                List<double[]> occ = new List<double[]>(); List<Tuple<ObjectId, double[], bool>> cands = new List<Tuple<ObjectId, double[], bool>>();
                foreach (ObjectId id0 in ms)
                {
                    Entity e = tr.GetObject(id0, OpenMode.ForRead) as Entity;
                    // Viewports and OLE frames are never copied, nor are invisible entities.
                    if (e == null || !e.Visible || e is Autodesk.AutoCAD.DatabaseServices.Viewport || e is Ole2Frame) continue;
                    if (!Plottable(tr, e.LayerId, cache)) continue;
                    // Entities tagged by this code are left out, so one background never copies
                    // another copy, symbol or title.
                    using (ResultBuffer dn = e.GetXDataForApplication(DnCad.App)) { if (dn != null) continue; }   // doi tuong DN
                    Extents3d bb; if (!VisExtents(tr, db, e, out bb)) continue;
                    // The entity's whole box must lie within the floor box grown by 50 units.
                    if (bb.MinPoint.X < f.X0 - 50 || bb.MaxPoint.X > f.X1 + 50 || bb.MinPoint.Y < f.Y0 - 50 || bb.MaxPoint.Y > f.Y1 + 50) continue;
                    if (IsTitle(e))
                    {   // tieu de ban ve: lay chu cao nhat
                        // Drawing titles are not copied; only the tallest one is kept, for Place
                        // to position the new title.
                        if (title == null || TextH(e) > TextH(title)) title = e;
                    }
                    else if (IsOpeningTag(e)) continue;   // nhan cua "D01 800 X 2100"
                    else
                    {
                        // Entities tagged with a section view name found by MarkViews, cut marks,
                        // callouts and opening tags are left out of the copy.
                        string mark0 = ViewOf(e);
                        if (mark0 != null && mark.Contains(mark0)) continue;   // thuoc view mat cat
                        using (ResultBuffer c = e.GetXDataForApplication("VNM_CUTMARK")) { if (c != null) continue; }   // dau cat
                        if (IsCalloutPart(e, e.Layer)) continue;   // chi dan
                        Circle cir = e as Circle;
                        // The third tuple item flags circles with radius 250 to 900; only these
                        // can widen the copy frame below.
                        cands.Add(Tuple.Create(id0, new[] { bb.MinPoint.X, bb.MinPoint.Y, bb.MaxPoint.X, bb.MaxPoint.Y }, cir != null && cir.Radius >= 250 && cir.Radius <= 900));
                    }
                }
                // khung chep: bao cac phong + 400, mo rong theo cac vong tron gan do
                double fx0 = f.Rooms.Min(r => r.X0) - 400, fy0 = f.Rooms.Min(r => r.Y0) - 400, fx1 = f.Rooms.Max(r => r.X1) + 400, fy1 = f.Rooms.Max(r => r.Y1) + 400;
                // Flagged circles within 7000 of the room frame widen it to cover them plus 400.
                // Without any such circle, the frame is grown by 2600 on every side instead.
                List<Tuple<ObjectId, double[], bool>> near = cands.Where(c => c.Item3 && c.Item2[2] > fx0 - 7000 && c.Item2[0] < fx1 + 7000 && c.Item2[3] > fy0 - 7000 && c.Item2[1] < fy1 + 7000).ToList();
                if (near.Count > 0) { fx0 = Math.Min(fx0, near.Min(c => c.Item2[0]) - 400); fy0 = Math.Min(fy0, near.Min(c => c.Item2[1]) - 400); fx1 = Math.Max(fx1, near.Max(c => c.Item2[2]) + 400); fy1 = Math.Max(fy1, near.Max(c => c.Item2[3]) + 400); }
                else { fx0 -= 2600; fy0 -= 2600; fx1 += 2600; fy1 += 2600; }
                foreach (Tuple<ObjectId, double[], bool> ca in cands)
                {
                    double ccx = (ca.Item2[0] + ca.Item2[2]) / 2, ccy = (ca.Item2[1] + ca.Item2[3]) / 2;
                    // A candidate is copied when the centre of its box lies inside the frame; its
                    // box also goes to occ, which TitleSpot uses as occupied space.
                    if (ccx < fx0 || ccx > fx1 || ccy < fy0 || ccy > fy1) continue;
                    ids.Add(ca.Item1); occ.Add(ca.Item2);
                }
                DnCmds.Trace("DN nen chep " + ids.Count);
                if (ids.Count > 0)
                {
                    using (IdMapping map = new IdMapping())
                    {
                        // Deep clones the chosen entities into the floor block; the IdMapping
                        // pairs link each source to its clone.
                        db.DeepCloneObjects(ids, b.ObjectId, map, false);
                        DnCmds.Trace("DN nen da chep");
                        foreach (IdPair p in map)
                        {
                            // Only primary clones that land directly in the block are restyled;
                            // objects cloned along with them, or nested deeper, are skipped.
                            if (!p.IsCloned || !p.IsPrimary) continue;
                            Entity ne = tr.GetObject(p.Value, OpenMode.ForWrite, false) as Entity;
                            if (ne == null || ne.OwnerId != b.ObjectId) continue;
                            string lo = ne.Layer.ToUpperInvariant();
                            try
                            {
                                MText mtx = ne as MText; bool txt = false;
                                // A room label MText keeps only its first paragraph (the text
                                // before \P) and goes to DN-NEN-CHU.
                                if (mtx != null) { using (ResultBuffer rb = mtx.GetXDataForApplication("KT_ROOM")) { if (rb != null) { txt = true; string s = mtx.Contents; int nl = s.IndexOf("\\P", StringComparison.Ordinal); if (nl > 0) mtx.Contents = s.Substring(0, nl); } } }
                                // Source layers whose names contain TUONG, COT or VACH go to
                                // DN-NEN-TUONG; everything else goes to DN-NEN.
                                ne.Layer = txt ? "DN-NEN-CHU" : (lo.Contains("TUONG") || lo.Contains("COT") || lo.Contains("VACH")) ? "DN-NEN-TUONG" : "DN-NEN";
                                // Colour, lineweight and transparency are set ByLayer so the
                                // DN-NEN layer settings from Prepare control the faded look.
                                ne.Transparency = new Transparency(TransparencyMethod.ByLayer);
                                ne.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
                                ne.LineWeight = LineWeight.ByLayer;
                                // XData of the copy is cleared so readers looking for KT_ROOM,
                                // VNM_VIEW or other tags do not take the copy for the original.
                                StripX(ne);
                            }
                            catch { }
                        }
                    }
                }
                // pha cac block da chep thanh doi tuong don
                List<ObjectId> atomic = new List<ObjectId>();
                // Inserts are collected first because exploding them adds entities to the same
                // block that is being enumerated.
                foreach (ObjectId id in b) if (id.ObjectClass.DxfName == "INSERT") atomic.Add(id);
                int fl = 0;
                foreach (ObjectId id in atomic)
                {
                    BlockReference br = tr.GetObject(id, OpenMode.ForWrite) as BlockReference;
                    if (br == null) continue;
                    try
                    {
                        // Each copied insert is replaced by its exploded geometry; its
                        // sub-entities keep DN-NEN-TUONG when the insert itself was placed there.
                        // A failure is traced and leaves that insert in place.
                        fl += Flatten(tr, b, br, br.Layer == "DN-NEN-TUONG" ? "DN-NEN-TUONG" : "DN-NEN", cache, 0);
                        br.Erase();
                    }
                    catch (Exception x) { DnCmds.Trace("DN nen pha block: " + x.Message); }
                }
                DnCmds.Trace("DN nen sua xong, pha " + atomic.Count + " block -> " + fl + " net");

                // The clone set's boxes (occ) and the kept title go to Place for positioning the
                // title.
                Copy res = Place(tr, db, f, sys, all, S, ex, b, dx, dy, title, occ);
                return res;
            }
        }

        /// <summary>dat INSERT cua ban nen va ghi tieu de</summary>
        static Copy Place(Transaction tr, Database db, DnFloor f, string sys, List<Copy> all, double S, Copy ex,
            BlockTableRecord btr, double dx, double dy, Entity title, List<double[]> occ)
        {
            // Inserts the floor block at (dx, dy) or reuses the old insert, tags it, and writes
            // the title. If TitleSpot finds free space, the title is a multi-line MText plus a
            // scale line; otherwise both are centred DBText at the old title or below the floor.
            BlockReference r;
            if (ex != null)
            {
                r = (BlockReference)tr.GetObject(ex.Id, OpenMode.ForWrite);
                // The existing insert is flagged as modified so it redraws with the refilled block
                // content.
                r.RecordGraphicsModified(true);
            }
            else
            {
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                r = new BlockReference(new Point3d(dx, dy, 0), btr.ObjectId);
                r.Layer = "DN-NEN";
                ms.AppendEntity(r); tr.AddNewlyCreatedDBObject(r, true);
                // The new background insert is moved to the bottom of the draw order so the
                // symbols drawn later show above it.
                Order(tr, db, r.ObjectId, true);   // dua xuong duoi
            }
            // The tag order here must match what Copies reads: "NEN", system, floor, box, dx, dy.
            Put(r, "NEN", sys, f.Name, N(f.X0), N(f.Y0), N(f.X1), N(f.Y1), N(dx), N(dy));
            Copy out_ = new Copy { Id = r.ObjectId, Sys = sys, Floor = f.Name, Dx = dx, Dy = dy, X0 = f.X0, Y0 = f.Y0, X1 = f.X1, Y1 = f.Y1 };
            // New copies are added to the caller's list, so a later EnsureCopy in the same run can
            // align to them.
            if (ex == null) all.Add(out_); else { ex.Dx = dx; ex.Dy = dy; }

            // bo tieu de cu
            EraseWhere(tr, db, a => At(a, 0) == "TEN" && At(a, 1) == sys && At(a, 2) == f.Name);
            // Old titles tagged "TEN" for this system and floor have been erased just before, so a
            // rebuild does not leave duplicate titles.
            string name = "MẶT BẰNG " + SysTitle(sys) + " " + f.Name.ToUpper(CultureInfo.GetCultureInfo("vi-VN")), sub = "TL 1:" + N(S);
            // Number of note lines to leave room for under the title: 4 for L, 7 for O, 4 for A,
            // and none for the other systems.
            int tn = sys == SysL ? 4 : sys == SysO ? 7 : sys == SysA ? 4 : 0;
            double[] tat; double th; List<string> tl;
            // TitleSpot works in floor coordinates, so its point is shifted by dx and dy onto the
            // copy.
            if (occ != null && occ.Count > 0 && TitleSpot(occ, name, S, tn, out tat, out th, out tl))
            {
                MText mt = new MText();
                // Backslashes in the text are doubled so MText does not read them as format codes;
                // lines are joined with \P paragraph breaks.
                mt.Contents = string.Join("\\P", tl.Select(l => l.Replace("\\", "\\\\")));
                mt.TextHeight = th; mt.Location = new Point3d(tat[0] + dx, tat[1] + dy, 0); mt.Attachment = AttachmentPoint.TopLeft;
                mt.Layer = "DN-CHU"; mt.TextStyleId = TextStyle(tr, db);
                Add(tr, db, mt); Put(mt, "TEN", sys, f.Name);
                double hgt = th + (tl.Count - 1) * th * 5 / 3.0 + 1.2 * th;
                DBText sbt = Text(tr, db, sub, new DnPt(tat[0] + dx, tat[1] + dy - hgt), th * 0.65, 0, "DN-CHU", 0);
                Put(sbt, "TEN", sys, f.Name);
                return out_;
            }
            // Without a free spot, the text height comes from the old title or is 5·S.
            double ht = title != null ? TextH(title) : 5 * S;
            DnPt cn;
            if (title != null)
            { Extents3d e = title.GeometricExtents; cn = new DnPt((e.MinPoint.X + e.MaxPoint.X) / 2, (e.MinPoint.Y + e.MaxPoint.Y) / 2); }
            else cn = new DnPt((f.X0 + f.X1) / 2, f.Y0 + 6 * S);
            DBText t1 = Text(tr, db, name, new DnPt(cn.X + dx, cn.Y + dy), ht, 0, "DN-CHU", 1);
            Put(t1, "TEN", sys, f.Name);
            // The scale line sits 1.6 title heights lower and is 0.6 times as tall.
            DBText t2 = Text(tr, db, sub, new DnPt(cn.X + dx, cn.Y + dy - ht * 1.6), ht * 0.6, 0, "DN-CHU", 1);
            Put(t2, "TEN", sys, f.Name);
            return out_;
        }

        /// <summary>tim cho trong o phan duoi ban ve de dat tieu de (va ghi chu)</summary>
        static bool TitleSpot(List<double[]> occ, string name, double S, int noteN, out double[] at, out double th, out List<string> lines)
        {
            at = null; th = 0; lines = null;
            double pitch = 2 * S, margin = 1.5 * S;
            double dxa = occ.Min(b => b[0]), dya = occ.Min(b => b[1]), dxb = occ.Max(b => b[2]), dyb = occ.Max(b => b[3]);
            DnBoard board = new DnBoard();
            foreach (double[] b in occ) board.Add(b[0], b[1], b[2], b[3]);
            foreach (double H in new[] { 4 * S, 3.5 * S, 3 * S })
            {
                for (int N = 1; N <= 3; N++)
                {
                    List<string> lines2 = Split(name, N);
                    double tw = lines2.Max(l => l.Length) * 0.56 * H, th2 = (lines2.Count * 1.7 + 0.8) * H;
                    // Room for notes: with 4 notes at S = 100 the width becomes at least 24 × 0.56
                    // × 2.2 × 100 = 2956.8, and the height grows by 5 × 1.45 × 220 + 80 = 1675.
                    if (noteN > 0) { tw = Math.Max(tw, NoteW * 0.56 * NoteH * S); th2 += (noteN + 1) * 1.45 * NoteH * S + 0.8 * S; }
                    // Layouts wider than the occupied box are skipped before any grid search.
                    if (tw > dxb - dxa) continue;
                    for (double y = dya; y + th2 <= dya + 0.45 * (dyb - dya); y += pitch)
                        for (double x = dxa; x + tw <= dxb; x += pitch)
                            if (board.Free(new[] { x - margin, y - margin, x + tw + margin, y + th2 + margin }))
                            { at = new[] { x, y + th2 }; th = H; lines = lines2; return true; }
                }
            }
            return false;
        }
        /// <summary>
        /// Wraps words greedily into at most n lines, each aiming at s.Length / n + 1 characters.
        /// "AB CD EF" with n = 2 gives limit 5 and the lines "AB CD" and "EF". Once n − 1 lines are
        /// full, the rest goes on the last line however long it is. A single word or n ≤ 1 returns
        /// the text unchanged.
        /// </summary>
        static List<string> Split(string s, int n)
        {
            string[] w = s.Split(' ');
            List<string> r = new List<string>();
            if (n <= 1 || w.Length < 2) { r.Add(s); return r; }
            int limit = s.Length / n + 1;
            string cur = "";
            foreach (string x in w)
            {
                if (cur.Length > 0 && cur.Length + 1 + x.Length > limit && r.Count < n - 1) { r.Add(cur); cur = x; }
                else cur = cur.Length == 0 ? x : cur + " " + x;
            }
            if (cur.Length > 0) r.Add(cur);
            return r;
        }

        /// <summary>cac view mat cat (MCAT) cua ban ve - khong chep vao nen</summary>
        static HashSet<string> MarkViews(Transaction tr, Database db)
        {
            HashSet<string> out_ = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!nod.Contains("VNM_VIEWS")) return out_;
            foreach (DBDictionaryEntry ent in (DBDictionary)tr.GetObject(nod.GetAt("VNM_VIEWS"), OpenMode.ForRead))
            {
                Xrecord xr = tr.GetObject(ent.Value, OpenMode.ForRead) as Xrecord;
                if (xr == null || xr.Data == null) continue;
                using (ResultBuffer rb = xr.Data)
                    foreach (TypedValue tv in rb) { if (tv.TypeCode == 1) { if (Convert.ToString(tv.Value, IC) == "MCAT") out_.Add(ent.Key); break; } }
            }
            return out_;
        }
        /// <summary>
        /// Returns the first 1000 string of the entity's VNM_VIEW XData, or null, for matching
        /// against MarkViews.
        /// </summary>
        static string ViewOf(Entity e)
        {
            using (ResultBuffer rb = e.GetXDataForApplication("VNM_VIEW"))
            {
                if (rb == null) return null;
                foreach (TypedValue tv in rb) if (tv.TypeCode == 1000) return Convert.ToString(tv.Value, IC);
            }
            return null;
        }

        /// <summary>khung bao hien thi; block dong lay theo hinh hoc trong block</summary>
        static bool VisExtents(Transaction tr, Database db, Entity e, out Extents3d bb)
        {
            bb = new Extents3d();
            BlockReference br = e as BlockReference;
            if (br != null && br.IsDynamicBlock)
            {
                double x0, y0, x1, y1;
                if (Furnish.Extents(db, br.BlockTableRecord, out x0, out y0, out x1, out y1))
                {
                    Matrix3d m = br.BlockTransform; bool first = true;
                    foreach (Point3d p in new[] { new Point3d(x0, y0, 0), new Point3d(x1, y0, 0), new Point3d(x1, y1, 0), new Point3d(x0, y1, 0) })
                    {
                        Point3d q = p.TransformBy(m);
                        if (first) { bb = new Extents3d(q, q); first = false; } else bb.AddPoint(q);
                    }
                    return true;
                }
            }
            try { bb = e.GeometricExtents; return true; } catch { return false; }
        }

        static bool IsOpeningTag(Entity e)
        {
            DBText t = e as DBText;
            string s = t != null ? t.TextString : (e is MText mt ? mt.Text : null);
            if (s == null) return false;
            // Matches size tags after DnText.Plain: "D01 800 X 2100" reads D, 01, then 800 X 2100,
            // with spaces optional around X and 2 to 5 digits per size.
            return System.Text.RegularExpressions.Regex.IsMatch(DnText.Plain(s), @"^[A-Z]{1,3}\d{0,3}[A-Z]? ?\d{2,5} ?X ?\d{2,5}$");
        }
        /// <summary>
        /// Gives 0 for any entity that is not MText or DBText.
        /// </summary>
        static double TextH(Entity e) { return e is MText mt ? mt.TextHeight : e is DBText dt ? dt.Height : 0; }

        /// <summary>pha block: chep cac doi tuong in duoc vao block nen, bo chi dan va dau cat</summary>
        static int Flatten(Transaction tr, BlockTableRecord btr, BlockReference br, string lay, Dictionary<ObjectId, bool> cache, int depth)
        {
            int n = 0;
            using (DBObjectCollection dc = new DBObjectCollection())
            {
                try { br.Explode(dc); } catch { return 0; }
                foreach (DBObject o in dc)
                {
                    Entity e = o as Entity;
                    bool ok = e != null && e.Visible && !(e is AttributeDefinition || e is AttributeReference) && Plottable(tr, e.LayerId, cache);
                    if (ok)
                    {
                        LayerTableRecord lp = tr.GetObject(e.LayerId, OpenMode.ForRead) as LayerTableRecord;
                        // The layer name is read from the layer record because an exploded entity
                        // that is not in the database cannot resolve its layer name from the layer
                        // id.
                        if (IsCalloutPart(e, lp != null ? lp.Name : "") || HasApp(e, "VNM_CUTMARK")) ok = false;
                    }
                    BlockReference child = ok ? o as BlockReference : null;
                    if (child != null)
                    {
                        if (depth < 5) n += Flatten(tr, btr, child, lay, cache, depth + 1);
                        ok = false;
                    }
                    if (!ok) { o.Dispose(); continue; }
                    LayerTableRecord lr = tr.GetObject(e.LayerId, OpenMode.ForRead) as LayerTableRecord;
                    string ln = lr != null ? lr.Name.ToUpperInvariant() : "";
                    Database db = btr.Database;
                    // The ByBlock check is made before the entity is appended, while its linetype
                    // still points at the source.
                    bool bylt = e.LinetypeId == SymbolUtilityServices.GetLinetypeByBlockId(db);
                    btr.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); n++;
                    e.Layer = (ln.Contains("TUONG") || ln.Contains("COT") || ln.Contains("VACH")) ? "DN-NEN-TUONG" : lay;
                    e.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
                    e.LineWeight = LineWeight.ByLayer;
                    e.Transparency = new Transparency(TransparencyMethod.ByLayer);
                    // Linetype ByBlock becomes ByLayer, since the exploded entity no longer has a
                    // block to inherit from.
                    if (bylt) e.LinetypeId = SymbolUtilityServices.GetLinetypeByLayerId(db);
                    StripX(e);
                }
            }
            return n;
        }
        static bool IsCalloutPart(Entity e, string layer)
        {
            if (e == null) return false;
            // Callout parts are recognised either by VNM_CALLOUT XData or by sitting on the
            // KT-CHIDAN layer.
            if (HasApp(e, "VNM_CALLOUT")) return true;
            return string.Equals(layer, "KT-CHIDAN", StringComparison.OrdinalIgnoreCase);
        }
        static bool HasApp(Entity e, string app)
        {
            // Any exception while reading XData counts as not tagged.
            try { using (ResultBuffer rb = e.GetXDataForApplication(app)) return rb != null; } catch { return false; }
        }
        static void StripX(Entity e)   // xoa XData khoi doi tuong chep de doc lai khong nham
        {
            HashSet<string> apps = new HashSet<string>();
            // Application names are collected first; writing a buffer with only the 1001 name then
            // clears that application's data from the entity.
            using (ResultBuffer rb = e.XData) { if (rb == null) return; foreach (TypedValue tv in rb.AsArray()) if (tv.TypeCode == 1001) apps.Add((string)tv.Value); }
            foreach (string a in apps) using (ResultBuffer rb = new ResultBuffer(new TypedValue(1001, a))) e.XData = rb;
        }

        /// <summary>
        /// Moves one model space entity to the bottom or top of the draw order; any failure is
        /// ignored and the order is left unchanged.
        /// </summary>
        static void Order(Transaction tr, Database db, ObjectId id, bool bottom)
        {
            try
            {
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                DrawOrderTable dot = (DrawOrderTable)tr.GetObject(ms.DrawOrderTableId, OpenMode.ForWrite);
                using (ObjectIdCollection c = new ObjectIdCollection { id }) { if (bottom) dot.MoveToBottom(c); else dot.MoveToTop(c); }
            }
            catch { }
        }

        // ------- xoa / duyet doi tuong DN -------
        public static int EraseWhere(Transaction tr, Database db, Func<string[], bool> pred)
        {
            // Erases every model space entity whose App tag matches pred and returns the count;
            // entities opened for read are upgraded only when they match.
            int n = 0;
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (e == null) continue;
                string[] v = Get(e);
                if (v != null && pred(v)) { e.UpgradeOpen(); e.Erase(); n++; }
            }
            return n;
        }
        /// <summary>cac doi tuong VNM_DN trong model space kem du lieu</summary>
        public static IEnumerable<Tuple<Entity, string[]>> Tagged(Transaction tr, Database db)
        {
            // Lazy iterator: entities are opened in the caller's transaction while enumerating, so
            // the sequence has to be consumed before that transaction ends.
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (e == null) continue;
                string[] v = Get(e);
                if (v != null) yield return Tuple.Create(e, v);
            }
        }

        // ------- tao doi tuong -------
        public static BlockTableRecord Ms(Transaction tr, Database db)
        {
            // Opens model space for write, as Add needs it for AppendEntity.
            return (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        }
        static T Add<T>(Transaction tr, Database db, T e) where T : Entity
        {
            BlockTableRecord ms = Ms(tr, db);
            ms.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true);
            return e;
        }
        /// <summary>
        /// align 1 centres the text, 0 left-aligns it, and any other value right-aligns it, all
        /// vertically middle. Position and AlignmentPoint both get p, and AdjustAlignment, which
        /// runs only after the text is in the database, recomputes the final position.
        /// </summary>
        public static DBText Text(Transaction tr, Database db, string s, DnPt p, double h, double rot, string layer, int align)
        {
            DBText t = new DBText(); t.TextString = s; t.Height = h; t.Rotation = rot; t.Layer = layer; t.TextStyleId = TextStyle(tr, db); t.WidthFactor = 0.8;
            t.HorizontalMode = align == 1 ? TextHorizontalMode.TextCenter : align == 0 ? TextHorizontalMode.TextLeft : TextHorizontalMode.TextRight;
            t.VerticalMode = TextVerticalMode.TextVerticalMid;
            t.Position = new Point3d(p.X, p.Y, 0); t.AlignmentPoint = new Point3d(p.X, p.Y, 0);
            Add(tr, db, t); t.AdjustAlignment(db);
            return t;
        }
        /// <summary>
        /// Missing bulges count as 0 (straight segments); a linetype scale is set only when it is
        /// positive.
        /// </summary>
        public static Polyline Poly(Transaction tr, Database db, IList<DnPt> pts, IList<double> bulge, string layer, bool closed = false, double ltScale = 0)
        {
            Polyline p = new Polyline { Layer = layer, Closed = closed };
            for (int i = 0; i < pts.Count; i++) p.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), bulge != null && i < bulge.Count ? bulge[i] : 0, 0, 0);
            if (ltScale > 0) p.LinetypeScale = ltScale;
            return Add(tr, db, p);
        }
        public static Line Ln(Transaction tr, Database db, DnPt a, DnPt b, string layer)
        {
            Line l = new Line(new Point3d(a.X, a.Y, 0), new Point3d(b.X, b.Y, 0)) { Layer = layer };
            return Add(tr, db, l);
        }
        /// <summary>
        /// Inserts the generated symbol block at p, rotated by rot radians and scaled uniformly by
        /// S, so symbol units become drawing units.
        /// </summary>
        public static BlockReference Sym(Transaction tr, Database db, string code, DnPt p, double rot, double S, string layer)
        {
            ObjectId bid = SymBlock(tr, db, code);
            BlockReference br = new BlockReference(new Point3d(p.X, p.Y, 0), bid);
            br.Rotation = rot; br.ScaleFactors = new Scale3d(S); br.Layer = layer;
            return Add(tr, db, br);
        }

        /// <summary>
        /// Builds the symbol block the first time a code is used and returns the existing one
        /// afterwards, so changes to the geometry below do not reach drawings that already hold the
        /// block. Unknown codes get a circle of radius 1.5.
        /// </summary>
        public static ObjectId SymBlock(Transaction tr, Database db, string code)   // don vi = mm o ti le 1:1, ve tai S
        {
            string name = "DALMERIX_DN_" + code;
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (bt.Has(name)) return bt[name];
            bt.UpgradeOpen();
            BlockTableRecord b = new BlockTableRecord(); b.Name = name; b.Origin = Point3d.Origin;
            ObjectId id = bt.Add(b); tr.AddNewlyCreatedDBObject(b, true);
            SymG g = new SymG(tr, b);
            switch (code)
            {
                case "DEN_OP": g.Circle(0, 0, 1.8); g.X(0, 0, 1.8); break;
                case "DEN_AM": g.Circle(0, 0, 1.25); g.Dot(0, 0, 0.45); break;
                case "DEN_AM90": g.Circle(0, 0, 1.0); g.Dot(0, 0, 0.38); break;
                case "DEN_CHUM": g.Circle(0, 0, 2.6); g.X(0, 0, 2.6); g.Circle(0, 0, 1.0); break;
                case "DEN_THA": g.Circle(0, 0, 1.8); g.L(-1.8, 0, 1.8, 0); g.L(0, -1.8, 0, 1.8); g.Dot(0, 0, 0.4); break;
                case "DEN_OPCA": g.Circle(0, 0, 1.8); g.Circle(0, 0, 2.3); g.X(0, 0, 1.8); break;
                case "DEN_GUONG": g.Rect(-2.6, 0.2, 2.6, 1.2); g.L(-2.6, 0.7, 2.6, 0.7); break;
                case "DEN_TUONG": g.Arc(0, 0, 1.6, 0, Math.PI); g.L(-1.6, 0, 1.6, 0); g.HalfDisc(0, 0, 1.6); break;
                case "DEN_TUYP": g.Rect(-6, -0.6, 6, 0.6); g.L(-6, -1.2, -6, 1.2); g.L(6, -1.2, 6, 1.2); break;
                case "QUAT_TRAN": g.Circle(0, 0, 2.4); g.Circle(0, 0, 0.5); for (int i = 0; i < 3; i++) g.Blade(Math.PI / 2 + i * 2 * Math.PI / 3, 0.5, 2.3); break;
                case "QUAT_HUT": g.Rect(-1.8, -1.8, 1.8, 1.8); g.Circle(0, 0, 1.4); for (int i = 0; i < 4; i++) { double a2 = Math.PI / 4 + i * Math.PI / 2; g.L(0, 0, 1.3 * Math.Cos(a2), 1.3 * Math.Sin(a2)); } break;
                case "CT1": case "CT2": case "CT3": case "CT_DAO": case "CT2_DAO": case "CT3_DAO": case "CT_BNL":
                    // Switch symbols start at a dot at (0, 0.9) with a 2.6-long stem at 60°: l2 =
                    // 1.3 and h2 = 0.9 + 2.252 = 3.152. CT2 and CT3 add 2 or 3 ticks, the others
                    // one, spaced 0.55 back from the tip and 0.8 long, offset opposite Perp.
                    double pih = 0.9; g.Dot(0, pih, 0.55); double dl = 60 * Math.PI / 180, l2 = 2.6 * Math.Cos(dl), h2 = pih + 2.6 * Math.Sin(dl);
                    g.L(0, pih, l2, h2);
                    int cn = code == "CT2" || code == "CT2_DAO" ? 2 : code == "CT3" || code == "CT3_DAO" ? 3 : 1;
                    DnPt d = new DnPt(Math.Cos(dl), Math.Sin(dl)), dp = d.Perp;
                    for (int i = 0; i < cn; i++) { DnPt v = new DnPt(l2, h2) - d * (0.55 * i); g.L(v.X, v.Y, v.X - dp.X * 0.8, v.Y - dp.Y * 0.8); }
                    // _DAO codes add a mirrored stem to (−l2, h2) with its own short tick.
                    if (code.EndsWith("_DAO")) { double x4 = -l2, y4 = h2; g.L(0, pih, x4, y4); g.L(x4, y4, x4 - 0.8 * Math.Sin(dl), y4 + 0.8 * Math.Cos(dl) * -1); }
                    // CT_BNL adds a circle of radius 0.5 just past the stem tip.
                    if (code == "CT_BNL") g.Circle(l2 + d.X * 0.5, h2 + d.Y * 0.5, 0.5);
                    break;
                case "OC": case "OC_CAO": case "OC_KN": case "OC_R":
                    g.Arc(0, 0, 1.6, 0, Math.PI); g.L(-1.6, 0, 1.6, 0);
                    g.L(-0.55, 1.5, -0.55, 2.4); g.L(0.55, 1.5, 0.55, 2.4);
                    if (code == "OC_CAO") g.L(-1.3, 0.8, 1.3, 0.8);
                    // The OC_KN rectangle uses NoteH (2.2) as its right edge, so changing NoteH
                    // also changes this symbol.
                    if (code == "OC_KN") g.Rect(-2.2, 0, NoteH, 2.8);
                    if (code == "OC_R") g.HalfDisc(0, 0, 1.6);
                    break;
                case "DH":
                    g.Rect(-4.5, 0, 4.5, 2.4); g.L(-4, 1.6, 4, 1.6); g.L(-4, 1.9, 4, 1.9); break;
                case "BNL":
                    g.Rect(-2, 0, 2, 3.6); g.Circle(0, 1.8, 1.2); g.Zig(-0.8, 1.8, 0.8, 1.8, 4, 0.4); break;
                case "TD":
                    g.Rect(-3, 0, 3, 2); g.Tri(-3, 0, 3, 0, 3, 2); break;
                case "TDT":
                    g.Rect(-3.6, 0, 3.6, 2.4); g.Rect(-3, 0.4, 3, 2); g.Tri(-3, 0.4, 3, 0.4, 3, 2); g.Tri(-3, 0.4, -3, 2, 3, 2); break;
                case "CTO":
                    g.Rect(-2, 0, 2, 2.8); g.Circle(0, 1.6, 0.8); break;
                case "DNG":
                    g.Rect(-4, 0, 4, 3); g.Circle(-1.4, 1.5, 1.2); g.X(-1.4, 1.5, 1); g.L(1, 0.6, 1, 2.4); g.L(1.8, 0.6, 1.8, 2.4); g.L(2.6, 0.6, 2.6, 2.4); g.L(3.4, 0.6, 3.4, 2.4);
                    break;
                case "TRUC": g.Circle(0, 0, 1.5); g.Dot(0, 0, 0.4); break;
                case "PHEU": g.Circle(0, 0, 1.5); g.L(-1.05, -0.5, 1.05, -0.5); g.L(-1.05, 0.5, 1.05, 0.5); g.L(-0.5, -1.05, -0.5, 1.05); g.L(0.5, -1.05, 0.5, 1.05); break;
                case "VAN": g.Tri(-1.2, -0.8, -1.2, 0.8, 0, 0, false); g.Tri(1.2, -0.8, 1.2, 0.8, 0, 0, false); g.L(0, 0, 0, 1); g.L(-0.5, 1, 0.5, 1); break;
                case "DCL": g.Circle(0, 0, 0.6); break;
                case "DCN": g.Dot(0, 0, 0.6); break;
                case "DT": g.Circle(0, 0, 0.8); g.X(0, 0, 0.8); break;
                case "HG": g.Rect(-3, -3, 3, 3); g.L(-3, -3, 3, 3); g.L(-3, 3, 3, -3); break;
                default: g.Circle(0, 0, 1.5); break;
            }
            return id;
        }

        /// <summary>
        /// Draws primitives straight into one block definition; each goes on layer 0 with ByBlock
        /// colour and lineweight, so the insert's layer and colour decide how the symbol looks.
        /// </summary>
        class SymG
        {
            readonly Transaction tr; readonly BlockTableRecord b;
            public SymG(Transaction t, BlockTableRecord btr) { tr = t; b = btr; }
            void Add(Entity e)
            {
                e.Layer = "0"; e.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0); e.LineWeight = LineWeight.ByBlock;
                b.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true);
            }
            public void L(double x0, double y0, double x1, double y1) { Add(new Line(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0))); }
            public void Circle(double x, double y, double r) { Add(new Circle(new Point3d(x, y, 0), Vector3d.ZAxis, r)); }
            public void Arc(double x, double y, double r, double a0, double a1) { Add(new Arc(new Point3d(x, y, 0), r, a0, a1)); }
            public void X(double x, double y, double r)
            {
                // 0.7071 ≈ 1/√2, so the ends of both diagonals lie on the circle of radius r.
                double k = r * 0.7071;
                L(x - k, y - k, x + k, y + k); L(x - k, y + k, x + k, y - k);
            }
            public void Rect(double x0, double y0, double x1, double y1)
            {
                Polyline p = new Polyline { Closed = true };
                p.AddVertexAt(0, new Point2d(x0, y0), 0, 0, 0); p.AddVertexAt(1, new Point2d(x1, y0), 0, 0, 0);
                p.AddVertexAt(2, new Point2d(x1, y1), 0, 0, 0); p.AddVertexAt(3, new Point2d(x0, y1), 0, 0, 0);
                Add(p);
            }
            /// <summary>
            /// The boundary is added to the block first because AppendLoop needs a
            /// database-resident object id; the hatch is solid and not associative, and the
            /// boundary stays as its outline.
            /// </summary>
            void Fill(Polyline bound)
            {
                Add(bound);
                Hatch h = new Hatch(); Add(h);
                h.SetHatchPattern(HatchPatternType.PreDefined, "SOLID"); h.Associative = false;
                using (ObjectIdCollection bc = new ObjectIdCollection { bound.ObjectId })
                    h.AppendLoop(HatchLoopTypes.Default, bc);
                h.EvaluateHatch(true);
            }
            public void Dot(double x, double y, double r)   // cham dac
            {
                Polyline p = new Polyline { Closed = true };
                // Two vertices with bulge 1 form two half circles, giving a filled disc of radius
                // r.
                p.AddVertexAt(0, new Point2d(x - r, y), 1, 0, 0);
                p.AddVertexAt(1, new Point2d(x + r, y), 1, 0, 0);
                Fill(p);
            }
            public void HalfDisc(double x, double y, double r)   // nua hinh tron dac
            {
                Polyline p = new Polyline { Closed = true };
                // Bulge 1 from (x+r, y) to (x−r, y) arcs counterclockwise over the top, and the
                // closing segment runs back along the diameter, so the filled half lies above y.
                p.AddVertexAt(0, new Point2d(x + r, y), 1, 0, 0);
                p.AddVertexAt(1, new Point2d(x - r, y), 0, 0, 0);
                Fill(p);
            }
            public void Tri(double x0, double y0, double x1, double y1, double x2, double y2, bool fill = true)
            {
                Polyline p = new Polyline { Closed = true };
                p.AddVertexAt(0, new Point2d(x0, y0), 0, 0, 0); p.AddVertexAt(1, new Point2d(x1, y1), 0, 0, 0); p.AddVertexAt(2, new Point2d(x2, y2), 0, 0, 0);
                if (fill) Fill(p); else Add(p);
            }
            public void Blade(double a, double r0, double r1)
            {
                // Each blade runs from r0 along the angle to two tip points 0.35 to either side at
                // r1; the 0.4 bulge on the tip edge rounds the end.
                DnPt d = new DnPt(Math.Cos(a), Math.Sin(a)), p = d.Perp;
                Polyline pl = new Polyline { Closed = true };
                DnPt s = d * r0, t1 = d * r1 + p * 0.35, t2 = d * r1 - p * 0.35;
                pl.AddVertexAt(0, new Point2d(s.X, s.Y), 0, 0, 0); pl.AddVertexAt(1, new Point2d(t1.X, t1.Y), 0.4, 0, 0); pl.AddVertexAt(2, new Point2d(t2.X, t2.Y), 0, 0, 0);
                Add(pl);
            }
            public void Zig(double x0, double y0, double x1, double y1, int n, double amp)
            {
                Polyline p = new Polyline();
                // Places 2n + 1 vertices evenly along the segment; inner vertices alternate +amp
                // and −amp on Y while both ends stay on the line, so n = 4 gives 9 vertices.
                for (int k = 0; k <= n * 2; k++)
                {
                    double t = k / (2.0 * n);
                    p.AddVertexAt(k, new Point2d(x0 + (x1 - x0) * t, y0 + (y1 - y0) * t + (k == 0 || k == n * 2 ? 0 : k % 2 == 1 ? amp : -amp)), 0, 0, 0);
                }
                Add(p);
            }
        }
    }
}
