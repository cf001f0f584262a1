/*
 * Declares a building's storeys and keeps the drawing in step with them. Each storey has a name, a
 * floor elevation, a rectangular plan region and an origin point for lining storeys up. The
 * project is loaded with Cmds.Open, the storey list is read and written with Storeys.Get and
 * Storeys.Set, and Storage.Save persists it. TANG and DNTANG edit the list in a modal form, -TANG
 * edits it from the command line, and CNTANG and vnm-tang-refresh only redraw. Refresh erases the
 * storey frames and column copies it drew before, then draws new frames and DTOOLREF_ copies of
 * multi-storey columns. CopyStorey duplicates what lies in one storey's region into another,
 * shifted by the difference between their origins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace TorvoLia
{
    // Khai bao tang nha nhieu tang: ten, cao do san, vung mat bang va diem goc doi chieu (Ox,Oy)
    // theo toa do the gioi cua tung tang.
    public class StoreyCmds
    {
        /// <summary>
        /// Xdata application name. Refresh attaches it to the frames it draws and erases anything
        /// carrying it, and CopyStorey skips entities that carry it, so frames are never
        /// duplicated.
        /// </summary>
        public const string App = "VNM_TANG";

        /// <summary>
        /// Sig formats with the "R" format under this culture, so the signature uses '.' as the
        /// decimal point whatever the user's locale.
        /// </summary>
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>
        /// Read on each use, so it always refers to the document active at that moment.
        /// </summary>
        private static Document Doc { get { return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; } }

        // Tra ve cho LISP danh sach cac tang: (ten cao_do_mm co_vung X0 Y0 X1 Y1 Ox Oy)
        [LispFunction("vnm-storeys")]
        public object LispStoreys(ResultBuffer args)
        {
            // When Lic.LispOk returns false, LISP gets nil and the project is not read.
            if (!Lic.LispOk("vnm-storeys")) return null;
            try
            {
                Project prj = Cmds.Open(Doc.Database);
                List<Storey> L = Storeys.Get(prj);
                // With no storeys, LISP receives nil rather than an empty list.
                if (L.Count == 0) return null;
                ResultBuffer r = new ResultBuffer();
                foreach (Storey t in L)
                {
                    r.Add(new TypedValue((int)LispDataType.ListBegin));
                    r.Add(new TypedValue((int)LispDataType.Text, t.Name));
                    // Elevation is multiplied by 1000 for the millimetre value LISP expects. For
                    // example, 3.6 becomes 3600.
                    r.Add(new TypedValue((int)LispDataType.Double, t.Elev * 1000));
                    r.Add(new TypedValue((int)LispDataType.Int32, t.HasRegion ? 1 : 0));
                    // All six coordinates are sent even when the region flag is 0, so every
                    // sublist has the same nine items.
                    foreach (double v in new double[] { t.X0, t.Y0, t.X1, t.Y1, t.Ox, t.Oy })
                        r.Add(new TypedValue((int)LispDataType.Double, v));
                    r.Add(new TypedValue((int)LispDataType.ListEnd));
                }
                return r;
            }
            catch (System.Exception ex) { RibbonUi.Log("vnm-storeys: " + ex); return null; }
        }

        [CommandMethod("TANG", CommandFlags.Modal)]
        public void Tang() { Manage(false); }

        [CommandMethod("DNTANG", CommandFlags.Modal)]
        public void DnTang() { Manage(true); }

        /// <summary>
        /// The arch flag is false for TANG and true for DNTANG. Nothing is stored unless the form
        /// reports Changed. The list is saved before the redraw, so a failed Refresh still leaves
        /// the new declaration stored; the failure is shown to the user and logged.
        /// </summary>
        private static void Manage(bool arch)
        {
            Document doc = Doc; Database db = doc.Database; Editor ed = doc.Editor;
            Project prj = Cmds.Open(db);
            StoreyForm f = new StoreyForm(prj, doc, arch);
            Application.ShowModalDialog(f);
            if (!f.Changed) return;
            Storeys.Set(prj, f.List);
            Storage.Save(db, prj);
            try
            {
                int n = Refresh(db, prj);
                ed.WriteMessage("\nĐã lưu {0} tầng; cập nhật khung mặt bằng, {1} cột đi qua tầng trên.",
                    f.List.Count, n);
                ed.Regen();
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nKhông cập nhật được khung tầng: " + ex.Message);
                RibbonUi.Log("TANG: " + ex);
            }
        }

        [CommandMethod("-TANG")]
        public void TangCmd()
        {
            Document doc = Doc; Database db = doc.Database; Editor ed = doc.Editor;
            Project prj = Cmds.Open(db);
            List<Storey> list = Storeys.Get(prj);
            // Compared with the final list when the loop ends. If it is unchanged and nothing was
            // copied, the drawing is not redrawn.
            string sig = Sig(list);                    // chu ky ban dau ⇒ khong doi thi khong lam moi
            bool reg = false;                          // da chep doi tuong ⇒ phai lam moi
            // Both lambdas are created on the first keyword. find captures the variable list, not
            // its value, so after list is reloaded at the end of each step it searches the fresh
            // list.
            Func<string, string> ask = null;
            Func<string, Storey> find = null;
            while (true)
            {
                PromptKeywordOptions o = new PromptKeywordOptions(
                    "\nTầng [Them/Vung/Kientruc/Chep/Xoa/Mau/Danhsach] <thoát>: ",
                    "Them Vung Kientruc Chep Xoa Mau Danhsach") { AllowNone = true };
                PromptResult r = ed.GetKeywords(o);
                // Enter or Esc at the keyword prompt ends the session.
                if (r.Status != PromptStatus.OK) break;
                if (ask == null) ask = m =>
                {
                    PromptResult rs = ed.GetString(new PromptStringOptions("\n" + m + ": ") { AllowSpaces = true });
                    return rs.Status == PromptStatus.OK ? rs.StringResult.Trim() : null;
                };
                if (find == null) find = n => list.FirstOrDefault(t => string.Equals(t.Name, n, StringComparison.OrdinalIgnoreCase));
                switch (r.StringResult)
                {
                    case "Them":
                        // A cancelled or empty name skips the step. A name matching an existing
                        // storey, ignoring case, updates that storey's elevation instead of adding
                        // a duplicate.
                        string name = ask("Tên tầng"); if (string.IsNullOrEmpty(name)) break;
                        PromptDoubleResult e = ed.GetDouble(new PromptDoubleOptions("\nCao độ sàn (m): ") { AllowNegative = true });
                        if (e.Status != PromptStatus.OK) break;
                        double elev = e.Value;
                        Storey ex = find(name);
                        if (ex == null) list.Add(ex = new Storey { Name = name });
                        ex.Elev = elev;
                        break;
                    case "Mau":
                        PromptIntegerResult hn = ed.GetInteger(new PromptIntegerOptions(
                            "\nSố tầng nổi <3>: ") { AllowNone = true, DefaultValue = 3, UseDefaultValue = true });
                        if (hn.Status != PromptStatus.OK) break;
                        // Only sample storeys whose names are not already declared are added.
                        // Existing storeys keep their values.
                        foreach (Storey t in Storeys.Sample(hn.Value, 3.6, 3.3))
                            if (find(t.Name) == null) list.Add(t);
                        break;
                    case "Vung":
                        // A cancelled answer is turned into an empty string so find receives a
                        // non-null name.
                        Storey tv = find(ask("Tên tầng") ?? "");
                        if (tv == null) { ed.WriteMessage("\nChưa có tầng này."); break; }
                        PickRegion(ed, tv);
                        break;
                    case "Chep":
                        // The target may have no region yet; CopyStorey then creates one for it.
                        // The source must already have a region.
                        Storey src = find(ask("Chép từ tầng") ?? ""), dst = find(ask("Sang tầng") ?? "");
                        if (src == null || dst == null || !src.HasRegion)
                        { ed.WriteMessage("\nCần tầng nguồn đã có vùng mặt bằng và tầng đích."); break; }
                        PromptKeywordOptions ko = new PromptKeywordOptions(
                            "\nChép cả cấu kiện (dầm, sàn, cột…) [Co/Khong] <Co>: ", "Co Khong") { AllowNone = true };
                        PromptResult kr = ed.GetKeywords(ko);
                        if (kr.Status != PromptStatus.OK && kr.Status != PromptStatus.None) break;
                        // Enter means copy everything, while cancel stops the step at the check above.
                        int n = CopyStorey(db, list, src, dst, kr.Status != PromptStatus.OK || kr.StringResult == "Co");
                        // Copying changes the drawing even when the declaration does not, so this
                        // flag forces the final redraw.
                        if (n > 0) reg = true;
                        ed.WriteMessage("\nĐã chép {0} đối tượng từ {1} sang {2}.", n, src.Name, dst.Name);
                        break;
                    case "Xoa":
                        Storey del = find(ask("Tên tầng") ?? "");
                        if (del == null) break;
                        list.Remove(del);
                        break;
                    case "Kientruc":
                        string k = ask("Tên tầng (* = mọi tầng)") ?? "";
                        // "*" applies the flag to every storey. Any other answer selects the
                        // storeys whose names match it, ignoring case.
                        List<Storey> ks = k == "*" ? list.ToList() : list.Where(t => string.Equals(t.Name, k, StringComparison.OrdinalIgnoreCase)).ToList();
                        if (ks.Count == 0) { ed.WriteMessage("\nChưa có tầng này."); break; }
                        PromptKeywordOptions ho = new PromptKeywordOptions(
                            "\nMặt bằng kiến trúc [Co/Khong] <Co>: ", "Co Khong") { AllowNone = true };
                        PromptResult hr = ed.GetKeywords(ho);
                        // <Enter> VAO day chinh la "Co"
                        if (hr.Status != PromptStatus.OK && hr.Status != PromptStatus.None) break;
                        // Enter (status None) and "Co" both set Arch to true, and "Khong" sets it
                        // to false.
                        foreach (Storey t in ks) t.Arch = hr.Status != PromptStatus.OK || hr.StringResult == "Co";
                        break;
                    case "Danhsach":
                        // Listed in elevation order, whatever the stored order.
                        foreach (Storey t in list.OrderBy(x => x.Elev))
                            ed.WriteMessage("\n  {0,-12} {1,8}  {2}{3}", t.Name, Dwg.FmtElev(t.Elev),
                                t.HasRegion ? "vùng " + Calc.I(t.X0) + "," + Calc.I(t.Y0) + " – " + Calc.I(t.X1) + "," + Calc.I(t.Y1) : "(chưa có vùng mặt bằng)",
                                t.Arch ? "  [kiến trúc]" : "");
                        break;
                }
                // LUU LIEN sau moi lenh
                if (Sig(list) != Sig(Storeys.Get(prj)))
                { Storeys.Set(prj, list); Storage.Save(db, prj); }
                // Reloaded so the next step starts from exactly what was stored.
                list = Storeys.Get(prj);
            }
            if (!reg && Sig(list) == sig) { ed.WriteMessage("\nKhai báo tầng không đổi — bản vẽ giữ nguyên."); return; }
            // Saved again before Refresh, because Refresh reads the storeys back from the project.
            Storeys.Set(prj, list);
            Storage.Save(db, prj);
            ed.WriteMessage("\nĐã cập nhật {0} cột đi qua tầng trên.", Refresh(db, prj));
        }

        // Chu ky khai bao tang: ten + cao do + vung/diem goc (neu co) + co kien truc, xep theo cao do.
        private static string Sig(IEnumerable<Storey> l)
        {
            // Storeys are sorted by elevation, fields are joined with ';' and storeys with '~'.
            // OrderBy is stable, so storeys with equal elevations keep their list order. "R"
            // round-trips each double, so any change to a value changes the string. For example,
            // storey "T1" at 3.6 m with no region and Arch set gives "T1;3.6;A".
            return string.Join("~", l.OrderBy(t => t.Elev).Select(t => t.Name + ";" + t.Elev.ToString("R", IC)
                + (t.HasRegion ? ";" + string.Join(";", new[] { t.X0, t.Y0, t.X1, t.Y1, t.Ox, t.Oy }.Select(v => v.ToString("R", IC))) : "")
                + (t.Arch ? ";A" : "")));
        }

        // Ve lai khung tang + cot cac tang tren
        [LispFunction("vnm-tang-refresh")]
        public object LispRefresh(ResultBuffer args)
        {
            if (!Lic.LispOk("vnm-tang-refresh")) return null;
            // LISP receives the number of column copies inserted, or nil on error.
            try { Database db = Doc.Database; return Refresh(db, Cmds.Open(db)); }
            catch (System.Exception ex) { RibbonUi.Log("vnm-tang-refresh: " + ex); return null; }
        }

        [CommandMethod("CNTANG")]
        public void CapNhat()
        {
            Document doc = Doc; Database db = doc.Database; Editor ed = doc.Editor;
            Project prj = Cmds.Open(db);
            // Refuses to redraw when no storey has a region, since there would be no frames to
            // draw.
            if (Storeys.Get(prj).Count(t => t.HasRegion) == 0) { ed.WriteMessage("\nChưa có tầng nào có vùng mặt bằng (lệnh TANG)."); return; }
            ed.WriteMessage("\nĐã cập nhật khung mặt bằng các tầng và {0} cột đi qua tầng trên.", Refresh(db, prj));
        }

        // Nhan vung chu nhat (2 diem), chuyen ve toa do the gioi.
        // Hoi tiep diem goc (giao truc 1-A) de doi chieu giua cac tang; Enter = goc duoi trai.
        internal static bool PickRegion(Editor ed, Storey t)
        {
            // If either corner prompt is cancelled, the method returns false and leaves t
            // unchanged.
            PromptPointResult p = ed.GetPoint("\nGóc thứ nhất vùng mặt bằng " + t.Name + ": ");
            if (p.Status != PromptStatus.OK) return false;
            PromptPointResult p2 = ed.GetCorner("\nGóc đối diện: ", p.Value);
            if (p2.Status != PromptStatus.OK) return false;
            // Picked points are in the user coordinate system. They are transformed to world
            // coordinates so regions from different views can be compared.
            Matrix3d ucs = ed.CurrentUserCoordinateSystem;
            Point3d a = p.Value.TransformBy(ucs), b = p2.Value.TransformBy(ucs);
            // Min and Max make X0 ≤ X1 and Y0 ≤ Y1 whatever order the corners were picked in. For
            // example, picks (10,50) and (0,0) give X0=0, X1=10, Y0=0, Y1=50.
            t.X0 = Math.Min(a.X, b.X); t.X1 = Math.Max(a.X, b.X);
            t.Y0 = Math.Min(a.Y, b.Y); t.Y1 = Math.Max(a.Y, b.Y);
            t.HasRegion = true;
            PromptPointOptions o = new PromptPointOptions(
                "\nĐiểm gốc để đối chiếu giữa các tầng (giao trục 1-A) <góc dưới trái>: ") { AllowNone = true };
            PromptPointResult g = ed.GetPoint(o);
            // Any status other than OK, cancel included, falls back to the lower-left corner as
            // the origin.
            if (g.Status == PromptStatus.OK)
            { Point3d pt = g.Value.TransformBy(ucs); t.Ox = pt.X; t.Oy = pt.Y; }
            else { t.Ox = t.X0; t.Oy = t.Y0; }   // <Enter> giu goc o mep trai-duoi
            return true;
        }

        // Cac khoi DALMERIX_ dat trong vung mat bang cua tang t
        public static HashSet<ObjectId> Placements(Database db, Storey t)
        {
            // Selection uses each block's insertion point, not its extents, tested with
            // t.Contains. Only block names starting with DALMERIX_, ignoring case, count.
            HashSet<ObjectId> s = new HashSet<ObjectId>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in Acad.ModelSpace(tr, db))
                    if (id.ObjectClass.DxfName != "INSERT") continue;
                    else
                    {
                        BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (br == null) continue;
                        string n = ((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)).Name;
                        if (n.StartsWith("DALMERIX_", StringComparison.OrdinalIgnoreCase) && t.Contains(br.Position.X, br.Position.Y))
                            s.Add(id);
                    }
                tr.Commit();
            }
            return s;
        }

        private static bool Tagged(Entity e, string app)
        {
            // True when the entity carries any xdata registered under app.
            using (ResultBuffer rb = e.GetXDataForApplication(app)) return rb != null;
        }

        // Chep cac doi tuong trong vung tang nguon sang tang dich, dich theo diem goc.
        // Tang dich chua co vung thi dat vung moi ben phai cac vung da co.
        internal static int CopyStorey(Database db, List<Storey> list, Storey src, Storey dst, bool all)
        {
            // The caller must pass a source that has a region. When the target has none, it gets a
            // copy of the source region placed to the right of every existing region. The gap is
            // the larger of 3000 and a quarter of the source width. For example, a source spanning
            // X 0–20000 with the rightmost region ending at 20000 gives a gap of 5000, so x0=25000
            // and d=25000.
            if (!dst.HasRegion)
            {
                double w = src.X1 - src.X0;
                double x0 = list.Where(t => t.HasRegion).Max(t => t.X1) + Math.Max(3000, 0.25 * w);
                double d = x0 - src.X0;
                dst.HasRegion = true;
                dst.X0 = src.X0 + d; dst.X1 = src.X1 + d; dst.Y0 = src.Y0; dst.Y1 = src.Y1;
                dst.Ox = src.Ox + d; dst.Oy = src.Oy;
            }
            // The offset is the difference between the two origins, so each object lands at the
            // same position relative to the target origin as it had relative to the source origin.
            Vector3d off = new Vector3d(dst.Ox - src.Ox, dst.Oy - src.Oy, 0);
            ObjectIdCollection ids = new ObjectIdCollection();
            ObjectId owner;
            // Block names of column items whose "nt" value is above 1. These are skipped, because
            // Refresh draws them on upper storeys as DTOOLREF_ copies instead.
            HashSet<string> realBn = new HashSet<string>(   // ten khoi cua cot lien tang
                Ctx.Prj.Items.Where(i => i.Type == "cot" && i.P.ContainsKey("nt") && i.P["nt"] > 1)
                 .Select(i => Acad.BlockName(i).ToUpperInvariant()));
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = Acad.ModelSpace(tr, db);
                owner = ms.ObjectId;
                foreach (ObjectId id in ms)
                {
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    // Storey frames and entities tagged with VNM_CT are never copied.
                    if (e == null || Tagged(e, App) || Tagged(e, "VNM_CT")) continue;
                    Extents3d ex;
                    // Entities whose extents cannot be computed are skipped.
                    try { ex = e.GeometricExtents; } catch { continue; }
                    double cx = (ex.MinPoint.X + ex.MaxPoint.X) / 2, cy = (ex.MinPoint.Y + ex.MaxPoint.Y) / 2;
                    // An entity belongs to the source when the centre of its extents lies in the
                    // source region.
                    if (!src.Contains(cx, cy)) continue;
                    // Entities wider than twice the region width plus 1 are skipped. For a region
                    // 20000 wide, that means anything wider than 40001.
                    if (ex.MaxPoint.X - ex.MinPoint.X > 2 * (src.X1 - src.X0) + 1) continue;
                    BlockReference prb = e as BlockReference;
                    if (prb != null && prb.Name.StartsWith("DTOOLREF_", StringComparison.OrdinalIgnoreCase)) continue;   // ban sao cot tang duoi: khong chep
                    if (prb != null && realBn.Contains(prb.Name.ToUpperInvariant())) continue;   // cot lien tang: khong chep
                    if (!all)
                    {
                        string l = e.Layer.ToUpperInvariant();
                        // Without "all", any layer whose name contains one of these fragments is
                        // left out, along with DALMERIX_ blocks.
                        if (new[] { "COT", "DAM", "-BT", "THEP", "MATBANG", "MB-", "HATCH", "VACH", "SAN", "THANG", "TUONG" }.Any(l.Contains)
                            || (prb != null && prb.Name.StartsWith("DALMERIX_", StringComparison.OrdinalIgnoreCase))) continue;
                    }
                    ids.Add(id);
                }
                tr.Commit();
            }
            // With nothing selected, no cloning is done and 0 is returned.
            if (ids.Count == 0) return 0;
            using (IdMapping map = new IdMapping())
            {
                // The clones are placed in model space at the original positions, then moved.
                db.DeepCloneObjects(ids, owner, map, false);
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Matrix3d m = Matrix3d.Displacement(off);
                    // Only primary clones, the objects listed in ids, are displaced. Objects they
                    // own move with their owner instead of being moved a second time.
                    foreach (IdPair pr in map)
                        if (pr.IsCloned && pr.IsPrimary)
                        {
                            Entity ce = tr.GetObject(pr.Value, OpenMode.ForWrite) as Entity;
                            if (ce != null) ce.TransformBy(m);
                        }
                    tr.Commit();
                }
            }
            // The count is the number of source entities selected, not the number of objects
            // cloned.
            return ids.Count;
        }

        /// <summary>
        /// Treats the entry after index k in the list as the storey above k. The order Storeys.Get
        /// returns therefore decides which storeys receive column copies.
        /// </summary>
        public static int Refresh(Database db, Project prj)
        {
            List<Storey> list = Storeys.Get(prj);
            int cut = 0;
            // Held for the whole redraw and disposed in finally, even when the transaction fails.
            IDisposable bq = Ctx.BodyMode(true);
            try
            {
            // Old frames and DTOOLREF_ copies are erased first, so running Refresh repeatedly does
            // not pile up duplicates.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = Acad.ModelSpace(tr, db);
                // The application is registered before xdata naming it is attached below.
                Acad.RegApp(tr, db, App);
                // Xoa khung tang va ban sao cot cu
                foreach (ObjectId id in ms)
                {
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null) continue;
                    BlockReference br = e as BlockReference;
                    if (Tagged(e, App) || (br != null && br.Name.StartsWith("DTOOLREF_", StringComparison.OrdinalIgnoreCase)))
                    { e.UpgradeOpen(); e.Erase(); }
                }
                // Frame titles sit 12 times this value below the region.
                double u = Ctx.G("sLay");
                // Tang do MBTD tu quan ly thi khong ve khung
                HashSet<string> mbtd = MbtdCmds.OwnStoreys(prj);
                // Storeys whose signature appears in MbtdCmds.OwnStoreys get no frame here.
                foreach (Storey t in list.Where(x => x.HasRegion && !mbtd.Contains(MbtdCmds.StoreySig(x))))
                {
                    Dwg g = new Dwg(u);
                    g.P(Dwg.Rect(t.X0, t.Y0, t.X1, t.Y1), true, "VUNG");
                    if (!t.Arch) g.Title((t.X0 + t.X1) / 2, t.Y0 - 12 * u, Storeys.Title(t));
                    // Each frame is tagged with App and the storey name, so the next Refresh finds
                    // and erases it. TagXd is cleared in finally so later output is not tagged.
                    Acad.TagXd = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, App),
                                                  new TypedValue((int)DxfCode.ExtendedDataAsciiString, t.Name));
                    try { Acad.Emit(tr, db, ms, g); }
                    finally { Acad.TagXd = null; }
                }
                // Keyed by upper-case block name. ToDictionary needs each column item's block name
                // to be unique.
                Dictionary<string, Mong> byBn = prj.Items.Where(i => i.Type == "cot")
                    .ToDictionary(i => Acad.BlockName(i).ToUpperInvariant(), i => i);
                List<Tuple<Mong, Point3d, double, Storey>> ghost = new List<Tuple<Mong, Point3d, double, Storey>>();
                // Bao ngoai cac cot that dang co (noi them 10mm)
                List<double[]> real = new List<double[]>();
                foreach (ObjectId id in ms)
                {
                    if (id.ObjectClass.DxfName != "INSERT") continue;
                    BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br == null || br.IsErased || !byBn.ContainsKey(br.Name.ToUpperInvariant())) continue;
                    double[] bd = null;
                    try { Extents3d ex = br.GeometricExtents; bd = new[] { ex.MinPoint.X - 10, ex.MinPoint.Y - 10, ex.MaxPoint.X + 10, ex.MaxPoint.Y + 10 }; } catch { }
                    real.Add(bd ?? new[] { br.Position.X - 50, br.Position.Y - 50, br.Position.X + 50, br.Position.Y + 50 });
                }
                Func<double, double, bool> insideReal = (x, y) => real.Any(b => x >= b[0] && x <= b[2] && y >= b[1] && y <= b[3]);
                // Moi cot lien tang: mot ban sao o moi tang tren co vung, moi vi tri chi 1 lan
                HashSet<string> doneAnchor = new HashSet<string>();
                foreach (ObjectId id in ms)
                {
                    if (id.ObjectClass.DxfName != "INSERT") continue;
                    BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    Mong mm;
                    if (br == null || br.IsErased || !byBn.TryGetValue(br.Name.ToUpperInvariant(), out mm)) continue;
                    // The "nt" value, with 1 as the minimum. A column spanning fewer than two
                    // storeys needs no copies.
                    int n = (int)Math.Max(1, mm.P.ContainsKey("nt") ? mm.P["nt"] : 1);
                    if (n < 2) continue;
                    // The column's base storey is the first storey in the list whose region
                    // contains its insertion point.
                    int k = list.FindIndex(x => x.Contains(br.Position.X, br.Position.Y));
                    if (k < 0) continue;
                    // For nt=3 in storey k, storeys k+1 and k+2 are tried. Storeys past the end of
                    // the list or without a region are skipped.
                    for (int j = 1; j < n && k + j < list.Count; j++) if (list[k + j].HasRegion)
                    {
                        // Keeps the column's offset from the origin. For example, a column at
                        // (1000,2000) with base origin (0,0) and upper origin (25000,0) gives
                        // q=(26000,2000).
                        Point3d q = new Point3d(br.Position.X - list[k].Ox + list[k + j].Ox,
                            br.Position.Y - list[k].Oy + list[k + j].Oy, 0);
                        // A real column at that spot also stops copies to the storeys above it.
                        if (insideReal(q.X, q.Y)) break;       // tang tren da co cot that o day
                        // The key is the storey index plus rounded coordinates, so two columns
                        // mapping to the same spot produce one copy.
                        if (doneAnchor.Add((k + j) + ":" + Math.Round(q.X) + "," + Math.Round(q.Y)))
                            ghost.Add(Tuple.Create(mm, q, br.Rotation, list[k + j]));
                    }
                }
                foreach (var g2 in ghost)
                {
                    // A DTOOLREF_ block is built from the column's footprint and inserted at q
                    // with the source rotation. Each insert adds one to the count.
                    ObjectId gi = Acad.DefineBlock(tr, db, "DTOOLREF_" + Acad.SafeName(g2.Item1.Name), Views.Footprint(g2.Item1, 0));
                    Acad.Insert(tr, db, gi, g2.Item2, g2.Item3); cut++;
                }
                tr.Commit();
            }
            }
            finally { if (bq != null) bq.Dispose(); }
            // The number of column copies inserted in this run.
            return cut;
        }
    }
}
