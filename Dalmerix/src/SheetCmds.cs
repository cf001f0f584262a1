/*
 * Lays drawing content out on numbered drawing sheets for the DTR (structural), DTRKT
 * (architectural) and DTRDN (electrical and plumbing) commands, and adds an INBO print command and
 * a Lisp hook that captures the print dialog. Start reads the mode's options from the project
 * store, then takes changes from the form or from command-line prompts, and calls Run. Run gathers
 * figure boxes, packs them into sheets with SheetPacker, then numbers and titles each sheet. It
 * then builds the set in one of two ways: RunModel puts scaled block copies above the drawing in
 * model space, and MakeLayout makes one paper-space layout per sheet with locked viewports. Both
 * paths draw the frame, title block and optional index table through Dwg and Acad.Emit. Options
 * are written back under mode-prefixed keys, and the layout names are saved joined by '~' so the
 * next run of the same mode can delete them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices.Filters;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace TorvoLia
{
    public class SheetCmds
    {
        /// <summary>
        /// XData application name on every sheet-frame and figure block reference that RunModel
        /// inserts. RunModel erases earlier sets by finding this name together with a matching kind
        /// string.
        /// </summary>
        public const string SetApp = "VNM_TRANGM";
        /// <summary>
        /// Suffix of the layer that RelabelOnPaper moves an original scale label onto, so that
        /// layer can be frozen in the figure's viewports.
        /// </summary>
        internal const string OldTlSuffix = "$TL";

        /// <summary>
        /// Read on every access, so each command works on whichever drawing is active at the time.
        /// </summary>
        static Document Doc { get { return AcadApp.DocumentManager.MdiActiveDocument; } }

        /// <summary>
        /// Options for one run: defaults here, overwritten by Load from the project store and then
        /// by the form or the prompts.
        /// </summary>
        public class Opt
        {
            public string Paper = "A3";
            public string Prefix = "KC-", Ve = "", Kt = "";
            public int Start = 1;
            public bool Plans = true, Details = true, Tables = true, Index = true, Replace = true, Dense = true, Model;
            /// <summary>Arch = dàn trang kiến trúc (DTRKT); cũng bật khi dàn trang điện nước.</summary>
            public bool Arch;
            /// <summary>Dn = dàn trang điện nước (DTRDN).</summary>
            public bool Dn;
            /// <summary>
            /// Storage key with a mode prefix, checked Dn first because Dn runs also have Arch set.
            /// For example K("Paper") gives "dtrPaper", "dtktPaper" or "dtdnPaper". K("") gives the
            /// bare prefix, under which Run keeps the list of layouts it made.
            /// </summary>
            public string K(string k) { return (Dn ? "dtdn" : Arch ? "dtkt" : "dtr") + k; }
            /// <summary>
            /// Kind strings written as the second XData item by SetTag. RunModel only erases
            /// references whose kind matches the current mode, so a set made by another mode stays
            /// in place.
            /// </summary>
            public string KindTo { get { return Dn ? "TOD" : (Arch ? "TOA" : "TO"); } }
            public string KindHinh { get { return Dn ? "HINHD" : (Arch ? "HINHA" : "HINH"); } }
            public string Cmd { get { return Dn ? "DTRDN" : (Arch ? "DTRKT" : "DTR"); } }
            public string IndexTitle { get { return Dn ? "DANH MỤC BẢN VẼ ĐIỆN NƯỚC" : (Arch ? "DANH MỤC BẢN VẼ KIẾN TRÚC" : "DANH MỤC BẢN VẼ KẾT CẤU"); } }
            public string DefPrefix { get { return Dn ? "DN-" : (Arch ? "KT-" : "KC-"); } }
        }
        /// <summary>
        /// Arch is forced on when dn is set. Paper and Prefix are only taken when the stored value
        /// is non-empty, while Ve and Kt are taken even when empty. Model turns on only for "1".
        /// The other flags turn off only for "0", so any other stored text, empty included, leaves
        /// them true.
        /// </summary>
        static Opt Load(Project prj, bool arch, bool dn = false)
        {
            var o = new Opt { Arch = arch || dn, Dn = dn }; o.Prefix = o.DefPrefix;
            string v;
            if (prj.S.TryGetValue(o.K("Paper"), out v) && v != "") o.Paper = v;
            if (prj.S.TryGetValue(o.K("Prefix"), out v) && v != "") o.Prefix = v;
            if (prj.S.TryGetValue(o.K("Ve"), out v)) o.Ve = v;
            if (prj.S.TryGetValue(o.K("Kt"), out v)) o.Kt = v;
            if (prj.S.TryGetValue(o.K("Model"), out v)) o.Model = v == "1";
            if (prj.S.TryGetValue(o.K("Dense"), out v)) o.Dense = v != "0";
            if (prj.S.TryGetValue(o.K("Plans"), out v)) o.Plans = v != "0";
            if (prj.S.TryGetValue(o.K("Details"), out v)) o.Details = v != "0";
            if (prj.S.TryGetValue(o.K("Tables"), out v)) o.Tables = v != "0";
            if (prj.S.TryGetValue(o.K("Index"), out v)) o.Index = v != "0";
            return o;
        }

        /// <summary>
        /// The three commands differ only in the arch and dn flags they pass to Start, which select
        /// the collector, the keys, the prefix and the kind strings.
        /// </summary>
        [CommandMethod("DTR")]
        public void DanTrang() { Start(false); }
        /// <summary>Dàn trang riêng cho bản vẽ kiến trúc.</summary>
        [CommandMethod("DTRKT")]
        public void DanTrangKT() { Start(true); }
        /// <summary>Dàn trang riêng cho bản vẽ điện nước: nền mờ, số hiệu DN-, danh mục điện nước.</summary>
        [CommandMethod("DTRDN")]
        public void DanTrangDN() { Start(true, true); }
        static void Start(bool arch, bool dn = false)
        {
            var doc = Doc; var db = doc.Database; var ed = doc.Editor;
            var prj = Cmds.Open(db); var o = Load(prj, arch, dn);
            // In script mode the options come from command-line prompts; otherwise the modal form
            // decides, and a cancelled form returns before anything is collected or saved.
            if (!Cmds.ScriptMode())
            {
                if (!ShowForm(o)) return;
            }
            else
            {
                // AllowNone lets Enter keep the loaded value, because only an OK status assigns;
                // "A4D" is the portrait A4 choice named in the prompt.
                var kw = ed.GetKeywords(new PromptKeywordOptions("\nKhổ giấy [A4D/A4/A3/A2/A1] (A4D = A4 đứng) <" + o.Paper + ">: ", "A4D A4 A3 A2 A1") { AllowNone = true });
                if (kw.Status == PromptStatus.OK) o.Paper = kw.StringResult;
                var pr = ed.GetString(new PromptStringOptions("\nTiền tố số hiệu <" + o.Prefix + ">: ") { AllowSpaces = false });
                // A blank or all-space answer keeps the previous prefix; spaces cannot be typed
                // because AllowSpaces is false.
                if (pr.Status == PromptStatus.OK && pr.StringResult.Trim() != "") o.Prefix = pr.StringResult.Trim();
                var md = ed.GetKeywords(new PromptKeywordOptions("\nDàn trên [Layout/Model] <" + (o.Model ? "Model" : "Layout") + ">: ", "Layout Model") { AllowNone = true });
                if (md.Status == PromptStatus.OK) o.Model = md.StringResult == "Model";
                var de = ed.GetKeywords(new PromptKeywordOptions("\nXếp kín tối đa [Co/Khong] <" + (o.Dense ? "Co" : "Khong") + ">: ", "Co Khong") { AllowNone = true });
                if (de.Status == PromptStatus.OK) o.Dense = de.StringResult == "Co";
            }
            Run(doc, prj, o);
        }

        /// <summary>
        /// Returns the form's Ok flag after the modal dialog closes; false makes Start stop before
        /// Run.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool ShowForm(Opt o)
        {
            var f = new SheetForm(o);
            AcadApp.ShowModalDialog(f);
            return f.Ok;
        }

        // ---------------- dàn trang ----------------
        static void Run(Document doc, Project prj, Opt o)
        {
            var db = doc.Database; var ed = doc.Editor;
            var paper = Paper.Of(o.Paper);
            // A positive project number dtrTbR replaces the paper with a copy whose right title
            // strip is that many mm wide, and it also stops the architectural portrait/wide paper
            // pair below.
            double ov; bool fixedTb = prj.N.TryGetValue("dtrTbR", out ov) && ov > 0;
            if (fixedTb) paper = new Paper { Name = paper.Name, W = paper.W, H = paper.H, Media = paper.Media, TbR = ov };
            Paper wide = null;
            // Architectural runs, except Dn, without a fixed strip get a portrait paper and a wide
            // paper from StripPair, and the wide one switches packing to PackOriented.
            if (o.Arch && !o.Dn && !fixedTb) Paper.StripPair(o.Paper, out paper, out wide);
            var problems = new List<string>();
            // Layer fading for Dn is best effort: a failure is only logged and the layout goes on.
            if (o.Dn) try { DnCad.FadeLayers(db); } catch (System.Exception ex) { RibbonUi.Log("DTRDN nen mo: " + ex.Message); }
            // Architectural modes use SheetArch's collector, which reports problems through the
            // list; the structural collector below reports none.
            var boxes = o.Arch ? SheetArch.Collect(db, prj, o, problems) : Collect(db, prj, o);
            foreach (var m in problems) ed.WriteMessage("\n" + m);
            // With nothing to lay out the command stops here, before options are saved or any
            // layout is touched.
            if (boxes.Count == 0) { ed.WriteMessage(o.Dn ? "\nKhông có hình điện nước để dàn trang (chạy DNBT, DNCN, DNTN, DNSD, DNSN, DNTK, DNCT, DNTM trước)." : (o.Arch ? "\nKhông có hình kiến trúc để dàn trang (mặt bằng MBTD / vùng tầng TANG, hình có tên MẶT BẰNG…, MẶT CẮT…, MẶT ĐỨNG…, CHI TIẾT…, bảng thống kê)." : "\nKhông có nội dung để dàn trang (chưa có vùng mặt bằng tầng — lệnh TANG — hay chi tiết, bảng thép do add-in vẽ).")); return; }
            var notes = new List<string>();
            // These four flags go into the store now but reach the drawing only when Storage.Save
            // runs at the end of either branch.
            prj.S[o.K("Plans")] = o.Plans ? "1" : "0";
            prj.S[o.K("Details")] = o.Details ? "1" : "0";
            prj.S[o.K("Tables")] = o.Tables ? "1" : "0";
            prj.S[o.K("Index")] = o.Index ? "1" : "0";
            double gv;
            // Type grouping is structural-only and is turned on by a positive project number
            // dtrGopLoai.
            bool gop = !o.Arch && !o.Dn && prj.N.TryGetValue("dtrGopLoai", out gv) && gv > 0;
            if (gop) SheetPacker.MarkPlanScaleRuns(boxes);
            // Dense passes 1000 in the place where SheetPacker.Back is passed otherwise. The last
            // two Pack flags are mutually exclusive here: the first is set only when grouping is
            // off, the second only when it is on.
            var sheets = wide != null ? SheetPacker.PackOriented(boxes, paper, wide, notes, o.Dense ? 1000 : SheetPacker.Back)
                : SheetPacker.Pack(boxes, paper, notes, true, o.Dense ? 1000 : SheetPacker.Back, !o.Arch && !o.Dn && !gop, gop);
            // With grouping on, two other strategies are tried on freshly collected boxes, and any
            // one giving fewer sheets replaces the result along with its boxes and notes. The
            // first variant marks plan scale runs and packs with both flags off. The second packs
            // without marking, with the first flag on, and adds a note comparing counts. For
            // example, grouping gives 9 sheets, variant one 8 and variant two 7: the final set has
            // 7 sheets, and the note cites 9 against 7 because nLoai keeps the first count.
            if (wide == null && gop) { int nLoai = sheets.Count, bw = o.Dense ? 1000 : SheetPacker.Back; var variants = new[] { new[] { false, false }, new[] { true, false } }; foreach (var v in variants) { var t2 = Collect(db, prj, o); var p2 = new List<string>(); if (!v[0]) SheetPacker.MarkPlanScaleRuns(t2); var s2 = SheetPacker.Pack(t2, paper, p2, true, bw, v[0], v[1]); if (s2.Count < sheets.Count) { if (v[0]) p2.Add("dtrGopLoai: gộp loại cấu kiện ra " + nLoai + " tờ, tách loại " + s2.Count + " tờ — dùng cách tách loại (ít tờ hơn)"); sheets = s2; boxes = t2; notes.Clear(); notes.AddRange(p2); } } RibbonUi.Log("DTR gop loai: " + nLoai + " -> " + sheets.Count + " to"); }
            for (int i = 0; i < sheets.Count; i++)
            {
                // Sheet numbers are the prefix plus a two-digit counter from Start: prefix "KC-"
                // and Start 1 give KC-01, KC-02 and so on. The index sheet takes "00" separately,
                // and a counter past 99 gives three digits.
                sheets[i].No = o.Prefix + (o.Start + i).ToString("00");
                sheets[i].Title = o.Arch ? SheetArch.TitleOf(sheets[i]) : SheetPacker.TitleOf(sheets[i]);
            }
            // Callouts are filled only after numbering because they take the sheet numbers;
            // writing needs the document lock, and a failure is only logged.
            if (o.Arch && !o.Dn)
                try { int nc; using (doc.LockDocument()) nc = SheetArch.FillCallouts(db, sheets); if (nc > 0) ed.WriteMessage("\nĐã ghi số tờ vào " + nc + " chỉ dẫn chi tiết (XEM BẢN VẼ " + o.Prefix + "…)."); }
                catch (System.Exception ex) { RibbonUi.Log("DTRKT chi dan: " + ex.Message); }
            var made = new List<string>();
            // Model branch: it writes its own options and saves, but leaves the stored layout list
            // alone because no layouts are made.
            if (o.Model)
            {
                int nCopy;
                using (doc.LockDocument()) RunModel(db, prj, o, paper, sheets, made, out nCopy);
                prj.S[o.K("Paper")] = o.Paper; prj.S[o.K("Prefix")] = o.Prefix; prj.S[o.K("Ve")] = o.Ve; prj.S[o.K("Kt")] = o.Kt; prj.S[o.K("Model")] = "1"; prj.S[o.K("Dense")] = o.Dense ? "1" : "0";
                Storage.Save(db, prj);
                ed.WriteMessage("\nĐã dàn {0} tờ khổ {1} trên Model, phía trên bản vẽ ({2}{3} hình, {4} đối tượng chép vào khối hình — bản gốc giữ nguyên): {5}.", sheets.Count, paper.Label, o.Index ? ("kèm tờ danh mục " + o.Prefix + "00, ") : "", boxes.Count, nCopy, string.Join(", ", made));
                foreach (var p in notes) ed.WriteMessage("\n  Lưu ý: " + p);
                ed.WriteMessage("\nIn: lệnh INBO → Model. Sửa hình xong thì " + o.Cmd + " lại (bộ tờ cũ trên Model được thay).");
                return;
            }
            LayoutManager lm = null;
            using (doc.LockDocument())
            {
                lm = LayoutManager.Current;
                // keyV holds the '~'-joined layouts made by the last run of this mode. With
                // Replace each one still present is deleted, and a failure on one does not stop
                // the others.
                string keyV; prj.S.TryGetValue(o.K(""), out keyV);
                // Model is made current here and again after the loop, so the user ends on Model
                // whatever layout MakeLayout left current.
                lm.CurrentLayout = "Model";
                if (o.Replace && !string.IsNullOrEmpty(keyV)) { foreach (var n in keyV.Split(new[] { '~' }).Where(n => n != "")) { try { if (lm.LayoutExists(n)) lm.DeleteLayout(n); } catch { } } }
                // The index sheet comes first and receives the whole sheet list as its table rows;
                // other sheets pass null so that no table is drawn.
                if (o.Index) { var ino = o.Prefix + "00"; made.Add(ino); MakeLayout(db, lm, ino, paper, null, o.IndexTitle, ino, "", o, sheets); }
                // A sheet's own Paper, set by oriented packing, overrides the run's paper for that
                // layout.
                foreach (var s in sheets) { made.Add(s.No); MakeLayout(db, lm, s.No, s.Paper ?? paper, s, s.Title, s.No, ScaleText(s), o, null); }
                lm.CurrentLayout = "Model";
            }
            // Names saved here, index included, are the ones the Replace step above deletes on the
            // next run.
            prj.S[o.K("")] = string.Join("~", made);
            prj.S[o.K("Paper")] = o.Paper; prj.S[o.K("Prefix")] = o.Prefix; prj.S[o.K("Ve")] = o.Ve; prj.S[o.K("Kt")] = o.Kt; prj.S[o.K("Model")] = "0"; prj.S[o.K("Dense")] = o.Dense ? "1" : "0";
            Storage.Save(db, prj);
            ed.WriteMessage("\nĐã dàn {0} trang khổ {1} ({2}{3}): {4}.", sheets.Count, paper.Label, o.Index ? ("kèm trang danh mục " + o.Prefix + "00, ") : "", boxes.Count + " hình", string.Join(", ", made));
            foreach (var p in notes) ed.WriteMessage("\n  Lưu ý: " + p);
            ed.WriteMessage("\nIn cả bộ ra PDF: lệnh INBO.");
        }

        /// <summary>
        /// One text of a figure: R is its extents as minX, minY, maxX, maxY; S the string; H the
        /// height; C whether it is horizontally centred.
        /// </summary>
        sealed class FigText { public double[] R; public string S; public double H; public bool C; }
        /// <summary>
        /// Per-figure data for detecting headings and notes. HL holds horizontal lines as y, left
        /// x, right x. Y0 is the lowest bottom of any non-text entity, and 1e18 means none was
        /// seen.
        /// </summary>
        sealed class FigInfo { public List<FigText> Texts = new List<FigText>(); public List<double[]> HL = new List<double[]>(); public double Y0 = 1e18; }

        // Gom mặt bằng, chi tiết và bảng thống kê để đưa lên trang.
        static List<SheetBox> Collect(Database db, Project prj, Opt o)
        {
            var boxes = new List<SheetBox>();
            // Each storey with a region that is not an architectural storey becomes one plan box,
            // padded by 2 sLay units on the sides and top and 22 at the bottom. For example, pad
            // 100 on a storey spanning y 0 to 10000 gives Y0 -2200 and Y1 10200.
            if (o.Plans)
            {
                // The sLay value read for the padding and scale depends on the body mode set by
                // this scope.
                using (Ctx.BodyMode(true))
                {
                    double pad = Ctx.G("sLay");
                    var arch = MbtdCmds.OwnStoreys(prj);
                    foreach (var s in Storeys.Get(prj).Where(x => x.HasRegion && !MbtdCmds.ArchStorey(x, arch)))
                        boxes.Add(new SheetBox { X0 = s.X0 - 2 * pad, Y0 = s.Y0 - 22 * pad, X1 = s.X1 + 2 * pad, Y1 = s.Y1 + 2 * pad, Scale = pad, Plan = true, Title = Storeys.Title(s) });
                }
            }
            // Figures gathered below, all keyed by the figure key: detail boxes, table boxes, sort
            // order, slab scale overrides, details that are really schedules, axis cut positions
            // and text/line data.
            var by = new Dictionary<string, SheetBox>();
            var tabBy = new Dictionary<string, SheetBox>();
            var order = new Dictionary<string, double[]>();
            var tabSize = new Dictionary<string, double>();
            var tabKeep = new HashSet<string>();
            var tabCuts = new Dictionary<string, HashSet<double>>();
            var info = new Dictionary<string, FigInfo>();
            // Layer name used, together with any layer ending in "TRUC", to recognise axis lines
            // that mark cut positions.
            var lyr = Acad.LayerName("TRUC");
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in Acad.ModelSpace(tr, db))
                {
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null) continue;
                    string key = null; bool tab = false;
                    string iid = null; int rep = -1; double px = 0, py = 0; short style = 0;
                    // Detail XData gives item id, x and y of the anchor, and an optional short
                    // repeat index. For example id "c1" at 1234.6, 50.2 with no repeat gives key
                    // "c1|1235|50|-1". With fewer than five items the whole entity is skipped,
                    // without even looking at table XData.
                    using (var x = e.GetXDataForApplication("VNM_CT"))
                    {
                        if (x != null && o.Details)
                        {
                            var a = x.AsArray();
                            if (a.Length < 5) continue;
                            iid = Convert.ToString(a[1].Value);
                            Convert.ToString(a[2].Value);
                            px = Convert.ToDouble(a[3].Value); py = Convert.ToDouble(a[4].Value);
                            if (a.Length > 5 && a[5].Value is short) rep = (short)a[5].Value;
                            key = iid + "|" + Math.Round(px) + "|" + Math.Round(py) + "|" + rep;
                        }
                    }
                    // Tables are keyed by "T|" and every XData value after the application name,
                    // in invariant culture; the first of those, when short, is the style.
                    if (key == null && o.Tables)
                    {
                        using (var x = e.GetXDataForApplication("VNM_TK"))
                        {
                            if (x != null)
                            {
                                var a = x.AsArray(); tab = true;
                                if (a.Length > 1 && a[1].Value is short) style = (short)a[1].Value;
                                key = "T|" + string.Join("|", a.Skip(1).Select(v => Convert.ToString(v.Value, CultureInfo.InvariantCulture)));
                                if (a.Length > 4) { px = Convert.ToDouble(a[3].Value); py = Convert.ToDouble(a[4].Value); }
                            }
                        }
                    }
                    if (key == null) continue;
                    // A detail figure holding a "THỐNG KÊ CỐT THÉP" text is marked as a schedule,
                    // which later drops it when Tables is off and treats it as a table in attach.
                    if (!tab && IsSchedTitle(e)) tabKeep.Add(key);
                    var line = e as Line;
                    // A vertical line (x span under 0.5, y span over 1) on an axis layer records
                    // its rounded x as a cut position for the figure.
                    if (!tab && line != null && Math.Abs(line.StartPoint.X - line.EndPoint.X) < 0.5 && Math.Abs(line.StartPoint.Y - line.EndPoint.Y) > 1)
                        if (e.Layer == lyr || e.Layer.EndsWith("TRUC", StringComparison.OrdinalIgnoreCase))
                        {
                            HashSet<double> cs;
                            if (!tabCuts.TryGetValue(key, out cs)) tabCuts[key] = cs = new HashSet<double>();
                            cs.Add(Math.Round(line.StartPoint.X));
                        }
                    Extents3d ext;
                    // Entities without extents add nothing to any box, text list or line list.
                    try { ext = e.GeometricExtents; } catch (System.Exception) { continue; }
                    var d = tab ? tabBy : by;
                    SheetBox b;
                    // The first entity of a key creates the box and its title; later entities only
                    // widen it to the union of extents.
                    if (!d.TryGetValue(key, out b))
                    {
                        b = new SheetBox { X0 = ext.MinPoint.X, Y0 = ext.MinPoint.Y, X1 = ext.MaxPoint.X, Y1 = ext.MaxPoint.Y, Tag = key };
                        if (tab)
                        {
                            // Table scale is read in the mode chosen by a positive style; style 3
                            // gets the summary title.
                            using (Ctx.Mode(style > 0)) b.Scale = Ctx.G("sDet");
                            b.Title = style == 3 ? "BẢNG TỔNG HỢP CỐT THÉP" : "THỐNG KÊ CỐT THÉP";
                        }
                        else
                        {
                            var m = prj.Items.FirstOrDefault(i => i.Id == iid);
                            // A detail whose item is not in the project stores no box, so each
                            // later entity of that key tries again and is skipped again.
                            if (m == null) continue;
                            // A slab with SlabShop turned on records the sLay scale, which is
                            // applied after the loop unless the figure turned out to be a
                            // schedule.
                            using (Ctx.Mode(Defs.UsesD(m.Type))) { b.Scale = Ctx.G("sDet"); if (m.Type == "san" && SlabShop.On(m.P)) tabSize[key] = Ctx.G("sLay"); }
                            b.Group = Defs.Label[m.Type].ToUpper(CultureInfo.CurrentCulture) + "|" + m.Name;
                            b.Title = Defs.Label[m.Type] + " " + m.Name + (rep >= 0 ? " — hình " + (rep + 1) : "");
                        }
                        // Sort order is kept from the first entity seen: higher anchors first,
                        // then left to right, then by repeat index.
                        d[key] = b; order[key] = new[] { -py, px, rep };
                    }
                    else
                    {
                        b.X0 = Math.Min(b.X0, ext.MinPoint.X); b.Y0 = Math.Min(b.Y0, ext.MinPoint.Y);
                        b.X1 = Math.Max(b.X1, ext.MaxPoint.X); b.Y1 = Math.Max(b.Y1, ext.MaxPoint.Y);
                    }
                    FigInfo fi;
                    if (!info.TryGetValue(key, out fi)) info[key] = fi = new FigInfo();
                    var txt = e as DBText; var mtxt = e as MText;
                    // Texts go to the text list, and every other entity lowers Y0, so Y0 ends as
                    // the bottom of the drawn geometry.
                    if (txt != null || mtxt != null)
                        fi.Texts.Add(new FigText { R = new[] { ext.MinPoint.X, ext.MinPoint.Y, ext.MaxPoint.X, ext.MaxPoint.Y },
                            S = txt != null ? txt.TextString : mtxt.Text,
                            H = txt != null ? txt.Height : mtxt.TextHeight,
                            C = txt != null ? txt.HorizontalMode == TextHorizontalMode.TextCenter || txt.HorizontalMode == TextHorizontalMode.TextMid
                                            : mtxt.Attachment == AttachmentPoint.TopCenter || mtxt.Attachment == AttachmentPoint.MiddleCenter || mtxt.Attachment == AttachmentPoint.BottomCenter });
                    else fi.Y0 = Math.Min(fi.Y0, ext.MinPoint.Y);
                    // Horizontal lines (y span under 0.5, x span over 1) are kept for underline
                    // and table row detection.
                    if (line != null && Math.Abs(line.StartPoint.Y - line.EndPoint.Y) < 0.5
                        && Math.Abs(line.StartPoint.X - line.EndPoint.X) > 1)
                        fi.HL.Add(new[] { line.StartPoint.Y, Math.Min(line.StartPoint.X, line.EndPoint.X), Math.Max(line.StartPoint.X, line.EndPoint.X) });
                }
                tr.Commit();
            }
            // With Tables off, detail figures found to be schedules are removed, since table XData
            // was not read at all.
            if (!o.Tables) foreach (var k in tabKeep) by.Remove(k);
            foreach (var kv in tabSize) { SheetBox sb; if (!tabKeep.Contains(kv.Key) && by.TryGetValue(kv.Key, out sb) && kv.Value > 0) sb.Scale = kv.Value; }
            foreach (var kv in tabCuts) { SheetBox bx; if (by.TryGetValue(kv.Key, out bx)) bx.Cuts = kv.Value.OrderBy(v => v).ToList(); }
            // Every box gets a margin of 3 scale units; at scale 25 that is 75 drawing units on
            // each side, or 3 mm on paper.
            foreach (var b in by.Values.Concat(tabBy.Values))
            {
                double m = 3 * b.Scale;
                b.X0 -= m; b.Y0 -= m; b.X1 += m; b.Y1 += m;
            }
            // Attaches text rectangles and layout hints. Non-table figures without cuts get none.
            // Tables get their horizontal lines, and, when kcBangTach is positive, TotY is set to
            // the top of the highest "TỔNG KHỐI LƯỢNG" text.
            Action<string, SheetBox, bool> attach = delegate(string key, SheetBox b, bool table)
            {
                FigInfo fi;
                if (!info.TryGetValue(key, out fi) || (b.Cuts == null && !table)) return;
                double S = b.Scale;
                b.Texts = fi.Texts.Select(q => q.R).ToList();
                if (table)
                {
                    b.HLines = fi.HL;
                    if (Ctx.G("kcBangTach") > 0)
                    {
                        var tot = fi.Texts.Where(q => q.S != null && q.S.ToUpperInvariant().Contains("TỔNG KHỐI LƯỢNG")).ToList();
                        if (tot.Count > 0) b.TotY = tot.Max(q => q.R[3]);
                    }
                    return;
                }
                // Texts whose top is no higher than half a scale unit above the geometry bottom
                // count as lying below the figure. If one starts with "GHI CHÚ", a notes band is
                // recorded halfway between the top of those texts and the geometry bottom, widened
                // by 3 scale units each side.
                var cot = fi.Texts.Where(q => q.R[3] <= fi.Y0 + .5 * S).ToList();
                if (fi.Y0 < 1e17 && cot.Any(q => q.S.TrimStart().StartsWith("GHI CHÚ", StringComparison.OrdinalIgnoreCase)))
                {
                    b.NotesY = (cot.Max(q => q.R[3]) + fi.Y0) / 2;
                    b.NotesX0 = cot.Min(q => q.R[0]) - 3 * S;
                    b.NotesX1 = cot.Max(q => q.R[2]) + 3 * S;
                }
                // Headings are centred texts at least 4.5 scale units high with six or more
                // characters that have an underline. The underline must sit within 2.5 units below
                // to 0.5 above the text bottom, have its centre within 0.15 of the text width plus
                // one unit, and be at least half the text width long. The stored rectangle covers
                // text and line plus 0.6 units. At scale 20 the text must be at least 90 high.
                foreach (var t in fi.Texts.Where(q => q.C && q.H >= 4.5 * S && q.S.Trim().Length >= 6))
                {
                    double w = t.R[2] - t.R[0], cx = (t.R[0] + t.R[2]) / 2;
                    var dt = .6 * S; var l = fi.HL.FirstOrDefault(z => z[0] <= t.R[1] + .5 * S && z[0] >= t.R[1] - 2.5 * S
                        && Math.Abs((z[1] + z[2]) / 2 - cx) <= .15 * w + S && z[2] - z[1] >= .5 * w);
                    if (l != null) { if (b.Heads == null) b.Heads = new List<double[]>();
                        b.Heads.Add(new[] { Math.Min(t.R[0], l[1]) - dt, Math.Min(t.R[1], l[0]) - dt, Math.Max(t.R[2], l[2]) + dt, t.R[3] + dt }); }
                }
            };
            // Detail figures listed as schedules are attached as tables.
            foreach (var kv in by) attach(kv.Key, kv.Value, tabKeep.Contains(kv.Key));
            foreach (var kv in tabBy) attach(kv.Key, kv.Value, true);
            // Final order: details by their recorded order, with the "T|4|" tables moved in front,
            // each starting a new sheet with the first detail also forced onto a new sheet, and
            // then the other tables. Order records each box's index in this list.
            boxes.AddRange(by.OrderBy(k => order[k.Key][0]).ThenBy(k => order[k.Key][1]).ThenBy(k => order[k.Key][2]).Select(k => k.Value));
            var notesBoxes = tabBy.Where(k => k.Key.StartsWith("T|4|")).OrderBy(k => order[k.Key][1]).Select(k => k.Value).ToList();
            foreach (var gb in notesBoxes) { gb.NewSheet = true; gb.Title = "GHI CHÚ CHUNG"; gb.HLines = null; gb.Texts = null; }
            if (notesBoxes.Count > 0 && boxes.Count > 0) boxes[0].NewSheet = true;
            boxes.InsertRange(0, notesBoxes);
            boxes.AddRange(tabBy.Where(k => !k.Key.StartsWith("T|4|")).OrderBy(k => order[k.Key][0]).ThenBy(k => order[k.Key][1]).Select(k => k.Value));
            for (int i = 0; i < boxes.Count; i++) boxes[i].Order = i;
            return boxes;
        }
        static bool IsSchedTitle(Entity e)
        {
            // True when a single-line or multiline text contains "THỐNG KÊ CỐT THÉP" in any letter
            // case.
            var s = e as DBText != null ? ((DBText)e).TextString : (e as MText != null ? ((MText)e).Text : null);
            return s != null && s.ToUpperInvariant().Contains("THỐNG KÊ CỐT THÉP");
        }
        /// <summary>
        /// Builds the same key as Collect from an entity's own XData, whatever the option flags;
        /// RunModel uses it to match model entities to the boxes they belong to.
        /// </summary>
        static string KeyOf(Entity e)
        {
            using (var x = e.GetXDataForApplication("VNM_CT"))
                if (x != null)
                {
                    var a = x.AsArray(); if (a.Length < 5) return null; int rep = a.Length > 5 && a[5].Value is short ? (short)a[5].Value : -1;
                    return Convert.ToString(a[1].Value) + "|" + Math.Round(Convert.ToDouble(a[3].Value)) + "|" + Math.Round(Convert.ToDouble(a[4].Value)) + "|" + rep;
                }
            using (var x = e.GetXDataForApplication("VNM_TK"))
                if (x != null) return "T|" + string.Join("|", x.AsArray().Skip(1).Select(v => Convert.ToString(v.Value, CultureInfo.InvariantCulture)));
            return null;
        }

        /// <summary>Thẻ XData trên tờ và hình: loại, số hiệu, tên, khổ giấy, tỉ lệ.</summary>
        internal static ResultBuffer SetTag(string kind, string no, string title, string paper, double k)
        {
            // Tag layout: application name, kind, sheet number, title cut to 240 characters, paper
            // name, and the scale as a real value with code 1040.
            return new ResultBuffer(new TypedValue(1001, SetApp), new TypedValue(1000, kind),
                new TypedValue(1000, no ?? ""), new TypedValue(1000, Fit(title, 240)), new TypedValue(1000, paper ?? ""), new TypedValue(1040, k));
        }
        /// <summary>Đổi nhãn tỉ lệ 1/từ → 1/sang trên một chữ TL.</summary>
        static void RelabelTl(Entity ce, string from, string to)
        {
            // Matches a whole label such as "TL 1:25" or "TỈ LỆ: 1/25", in any case. For
            // single-line text the prefix and trailing spaces are kept and only the denominator
            // changes. Multiline text is tested on its plain text but rewritten in its formatted
            // contents, where every "1:from" not followed by a digit is replaced. With from 25 and
            // to 100, "TL 1:25" becomes "TL 1:100", while "1:250" is left alone.
            var rx = new Regex(@"^(\s*(TL|TỈ LỆ|TI LE)\s*:?\s*1\s*[:/]\s*)" + Regex.Escape(from) + @"(\s*)$", RegexOptions.IgnoreCase);
            var t = ce as DBText;
            if (t != null) { if (rx.IsMatch(t.TextString)) t.TextString = rx.Replace(t.TextString, "${1}" + to + "${3}"); return; }
            var m = ce as MText;
            if (m != null && rx.IsMatch(m.Text)) m.Contents = Regex.Replace(m.Contents, @"(1\s*[:/]\s*)" + Regex.Escape(from) + @"(?![0-9])", "${1}" + to);
        }
        /// <summary>Tỉ lệ chiếm đa số trên tờ (bằng nhau thì lấy tỉ lệ lớn hơn).</summary>
        internal static double SheetScale(Sheet s)
        {
            // Most frequent box scale on the sheet, with ties going to the larger scale: scales
            // 25, 25, 50, 50, 100 give 50. A null or empty sheet gives 0.
            if (s == null || s.Boxes.Count == 0) return 0;
            return s.Boxes.GroupBy(b => b.Scale).OrderByDescending(gq => gq.Count()).ThenByDescending(gq => gq.Key).First().Key;
        }
        // Các mảnh của hình; chưa chia thì cả hình là một mảnh.
        static List<double[]> PartsOf(SheetBox b)
        {
            // A part holds x0, y0, x1, y1 in model units, a paper offset dx, dy, and a seventh
            // value that RunModel reads as a flag. An unsplit box gets one part with zero offset,
            // stored on the box itself.
            if (b.Parts == null) b.Parts = new List<double[]> { new[] { b.X0, b.Y0, b.X1, b.Y1, 0, 0, 0 } };
            return b.Parts;
        }

        // ---------------- dàn trên Model ----------------
        static double[] ExtOf(Transaction tr, ObjectId id, Dictionary<ObjectId, double[]> cache)
        {
            // Nulls are cached too, so an entity whose extents fail is only asked once.
            double[] r;
            if (cache.TryGetValue(id, out r)) return r;
            var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (e != null) { try { var ex = e.GeometricExtents; r = new[] { ex.MinPoint.X, ex.MinPoint.Y, ex.MaxPoint.X, ex.MaxPoint.Y }; } catch { } }
            cache[id] = r;
            return r;
        }
        /// <summary>
        /// True when rectangle r lies inside q enlarged by tol on every side.
        /// </summary>
        static bool In(double[] r, double[] q, double tol) { return r[0] >= q[0] - tol && r[2] <= q[2] + tol && r[1] >= q[1] - tol && r[3] <= q[3] + tol; }
        /// <summary>Cắt khối hình theo khung chữ nhật bằng bộ lọc không gian (như XCLIP).</summary>
        static void Clip(Transaction tr, BlockReference br, double x0, double y0, double x1, double y1)
        {
            // Two corner points define the rectangle in the block reference's own coordinates; the
            // front and back clip values of ±1e300 leave depth unclipped. The filter is stored
            // under ACAD_FILTER/SPATIAL in the extension dictionary, the place XCLIP uses.
            var pl = new Point2dCollection(); pl.Add(new Point2d(x0, y0)); pl.Add(new Point2d(x1, y1));
            var f = new SpatialFilter();
            f.Definition = new SpatialFilterDefinition(pl, Vector3d.ZAxis, 0, 1e300, -1e300, true);
            if (br.ExtensionDictionary.IsNull) br.CreateExtensionDictionary();
            var ext = (DBDictionary)tr.GetObject(br.ExtensionDictionary, OpenMode.ForWrite);
            DBDictionary filters;
            if (ext.Contains("ACAD_FILTER")) filters = (DBDictionary)tr.GetObject(ext.GetAt("ACAD_FILTER"), OpenMode.ForWrite);
            else { filters = new DBDictionary(); ext.SetAt("ACAD_FILTER", filters); tr.AddNewlyCreatedDBObject(filters, true); }
            filters.SetAt("SPATIAL", f); tr.AddNewlyCreatedDBObject(f, true);
        }
        /// <summary>
        /// Builds the set in model space as blocks. It erases the previous set of this mode and
        /// sorts the remaining entities into figure boxes. Then, for each sheet, it inserts a frame
        /// block scaled by the sheet scale and a block of copied entities per figure or per part.
        /// The copies are made with DeepCloneObjects, so the originals are not moved. Everything
        /// happens in one transaction, committed only at the end.
        /// </summary>
        static void RunModel(Database db, Project prj, Opt o, Paper p, List<Sheet> sheets, List<string> names, out int nCopy)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
            // The application has to be registered before SetTag's XData can be attached.
            Acad.RegApp(tr, db, SetApp);
            var ms = Acad.ModelSpace(tr, db);
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            var usedDef = new HashSet<ObjectId>();
            // Xóa bộ tờ cũ; ghi tâm và khóa hình của mọi thực thể còn lại để xếp vào hình.
            var pos = new List<Tuple<ObjectId, Point3d, string>>();
            double topY = double.MinValue, leftX = double.MaxValue;
            // One pass over model space erases old sheets and figures of this mode when Replace is
            // on, remembering their block definitions. Every other entity with visual extents
            // widens the top and left bounds. Only untagged entities are recorded, with their
            // centre and figure key, as copy sources.
            foreach (ObjectId id in ms)
            {
                var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (e == null) continue;
                string iid = null;
                bool vnm = false;
                using (var t = e.GetXDataForApplication(SetApp)) if (t != null)
                { var a = t.AsArray(); if (a.Length > 1) iid = Convert.ToString(a[1].Value); vnm = true; }
                if (vnm && o.Replace)
                {
                    if (iid == o.KindTo || iid == o.KindHinh)
                    {
                        var br = e as BlockReference; if (br != null) usedDef.Add(br.BlockTableRecord);
                        e.UpgradeOpen(); e.Erase(); continue;
                    }
                }
                var ext = SheetShop.VisualExtents(tr, e);
                if (!ext.HasValue) continue;
                var q = ext.Value;
                topY = Math.Max(topY, q.MaxPoint.Y); leftX = Math.Min(leftX, q.MinPoint.X);
                if (!vnm) pos.Add(Tuple.Create(id, new Point3d((q.MinPoint.X + q.MaxPoint.X) / 2, (q.MinPoint.Y + q.MaxPoint.Y) / 2, 0), KeyOf(e)));
            }
            // For a part of a split figure the owning whole box is used, so all parts share one
            // source list.
            Func<SheetBox, SheetBox> whole = delegate(SheetBox b) { return b.Whole ?? b; };
            var all = sheets.SelectMany(s => s.Boxes).ToList();
            var keyBy = new Dictionary<string, SheetBox>();
            var srcA = new Dictionary<SheetBox, ObjectIdCollection>();
            foreach (var b in all)
            {
                var k = b.Tag as string; if (k != null) keyBy[k] = whole(b);
                if (!srcA.ContainsKey(whole(b))) srcA[whole(b)] = new ObjectIdCollection();
            }
            // Candidate hosts for centre lookup, smallest area first, so an entity inside nested
            // boxes goes to the innermost one; boxes tagged with a SheetArch figure are left out
            // because they take their own ids.
            var wholes = all.Select(whole).Distinct().Where(b => !(b.Tag is SheetArch.Fig)).OrderBy(b => (b.X1 - b.X0) * (b.Y1 - b.Y0)).ToList();
            var scaleBy = new Dictionary<SheetBox, ObjectId>();
            var chExt = new Dictionary<ObjectId, double[]>();
            int nCopyL = 0;
            // All parts of each split figure, used to tell whether an entity belongs wholly to
            // some other part.
            var cutSpans = all.Where(b => b.Whole != null).GroupBy(b => b.Whole).ToDictionary(gq => gq.Key, gq => gq.SelectMany(PartsOf).ToList());
            // An entity is given to at most one box: SheetArch figures first claim the ids they
            // list, and the rest are handed out below.
            var used = new HashSet<ObjectId>(pos.Select(it => it.Item1));
            foreach (var b in all)
            {
                var fg = b.Tag as SheetArch.Fig;
                if (fg == null) continue;
                foreach (var id in fg.Ids) if (used.Remove(id)) srcA[b].Add(id);
            }
            foreach (var it in pos)
            {
                if (!used.Contains(it.Item1)) continue;
                SheetBox host = null;
                // An entity without a key, or with a key that has a box, or any entity in
                // architectural mode, gets a host. That is the keyed box if one is found,
                // otherwise the smallest box containing its centre. A keyed entity with no box in
                // structural mode is not copied.
                if (it.Item3 == null || keyBy.TryGetValue(it.Item3, out host) || o.Arch)
                {
                    if (host == null)
                        host = wholes.FirstOrDefault(b => it.Item2.X >= b.X0 && it.Item2.X <= b.X1 && it.Item2.Y >= b.Y0 && it.Item2.Y <= b.Y1);
                    if (host != null) srcA[whole(host)].Add(it.Item1);
                }
            }
            // Block definitions of erased references are removed once nothing references them;
            // failures are ignored so one locked definition does not stop the run.
            foreach (ObjectId bid in usedDef)
            {
                try
                {
                    var def = (BlockTableRecord)tr.GetObject(bid, OpenMode.ForWrite);
                    if (def.GetBlockReferenceIds(true, false).Count == 0) def.Erase();
                }
                catch { }
            }
            // An empty drawing puts the set at the origin.
            if (topY == double.MinValue) { topY = 0; leftX = 0; }
            // Bộ tờ đặt phía trên bản vẽ, mỗi hàng tối đa 8 tờ; tờ danh mục đứng đầu.
            var allSheets = new List<Sheet>(); if (o.Index) allSheets.Add(null); allSheets.AddRange(sheets);
            // The set starts well above the drawing: topY plus 20 times the first sheet's scale
            // (at least 25) plus 20000. For example, topY 5000 and scale 100 give baseY 27000.
            double rowStep = sheets.Count > 0 ? SheetScale(sheets[0]) : 25;
            double baseY = topY + 20 * Math.Max(rowStep, 25) + 20000;
            double curX = leftX, rowH = 0; int col = 0, seq = 0;
            // Block names are prefix plus a four-digit counter shared by all names, skipping any
            // already in the table.
            Func<string, string> bname = delegate(string pre) { string nm; do { nm = pre + (++seq).ToString("0000"); } while (bt.Has(nm)); return nm; };
            var pW = p;
            foreach (var s in allSheets)
            {
            // The index sheet, which is null here, uses the run's paper; other sheets may carry
            // their own.
            p = (s != null && s.Paper != null) ? s.Paper : pW;
            double sc = s == null ? rowStep : SheetScale(s);
            string no = s == null ? (o.Prefix + "00") : s.No, title = s == null ? o.IndexTitle : s.Title;
            // Eight sheets per row; the next row starts higher by the tallest frame of the row
            // plus 40 mm at the current sheet's scale.
            if (col == 8) { col = 0; curX = leftX; baseY += rowH + 40 * sc; rowH = 0; }
            names.Add(no);
                // Frame and title are drawn in paper millimetres and inserted scaled by sc, so one
                // paper mm equals sc drawing units.
                var br2 = new BlockTableRecord(); br2.Name = bname("VNM_TO_" + Acad.SafeName(no) + "_");
                var def2 = br2;
                var sid = bt.Add(def2); tr.AddNewlyCreatedDBObject(def2, true);
                var d = new Dwg(1);
                d.P(Dwg.Rect(0, 0, p.W, p.H), true, "BANG");
                d.P(Dwg.Rect(20, 10, p.W - 10, p.H - 10), true, "KHUNG");
                var tsr = new List<double>();
                // Distinct scales on the sheet; with more than one, figures lacking a scale label
                // get one added below them.
                if (s != null) foreach (var bb in s.Boxes) if (tsr.IndexOf(bb.Scale) < 0) tsr.Add(bb.Scale);
                TitleAny(d, p, title, no, s == null ? "" : ScaleText(s), o, s == null ? sheets.Count + 1 : 0);
                if (s == null) IndexTable(d, p, sheets, p.Size, o.IndexTitle);
                Acad.Emit(tr, db, def2, d, 0, 0);
                var br = new BlockReference(new Point3d(curX, baseY, 0), sid); br.ScaleFactors = new Scale3d(sc); br.Layer = "0";
                ms.AppendEntity(br); tr.AddNewlyCreatedDBObject(br, true);
                br.XData = SetTag(o.KindTo, no, title, p.Name, sc);
                if (s != null)
                {
                    bool tlOn = tsr.Count > 1;
                    foreach (var b in s.Boxes)
                    {
                    // Ratio between sheet scale and figure scale: on a 1:100 frame a 1:25 figure
                    // is enlarged 4 times to print at its own scale.
                    double k = sc / b.Scale;
                    // Each call makes a new block definition, deep-clones the ids into it, and
                    // moves the copies so the base point lands on the block origin. When the
                    // figure's scale label has been changed to another "1:" value, its labels are
                    // rewritten in the copy. The cloned count goes into nCopy.
                    Func<ObjectIdCollection, Point3d, ObjectId> lift = delegate(ObjectIdCollection ids, Point3d bas)
                    {
                        // Mỗi lần chép tạo một định nghĩa khối riêng chứa bản sao các đối tượng.
                        var src = new BlockTableRecord();
                        src.Name = bname("VNM_TRANGM_");
                        src.Origin = Point3d.Origin;
                        var def = src;
                        var defId = bt.Add(def); tr.AddNewlyCreatedDBObject(src, true);
                        using (var map = new IdMapping())
                        {
                            db.DeepCloneObjects(ids, defId, map, false);
                            var mv = Matrix3d.Displacement(Point3d.Origin - bas);
                            string from = b.ScaleLabel0 != null && b.ScaleLabel != null && b.ScaleLabel0 != b.ScaleLabel && b.ScaleLabel.StartsWith("1:")
                                ? b.ScaleLabel0.Substring(2) : null;
                            foreach (IdPair pr in map)
                                if (pr.IsCloned && pr.IsPrimary && pr.Value.IsValid)
                                {
                                    var e = tr.GetObject(pr.Value, OpenMode.ForWrite) as Entity;
                                    if (e != null && e.OwnerId == defId) { try { e.TransformBy(mv); } catch { } if (from != null) RelabelTl(e, from, b.ScaleLabel.Substring(2)); }
                                }
                        }
                        nCopyL += ids.Count;
                        return defId;
                    };
                    if (b.Whole == null)
                    {
                        // A figure with no source entities is skipped; the definition is cached
                        // per box so a repeated box reuses it.
                        var ids = srcA[b]; if (ids.Count == 0) continue;
                        ObjectId ch;
                        if (!scaleBy.TryGetValue(b, out ch)) scaleBy[b] = ch = lift(ids, new Point3d(b.X0, b.Y0, 0));
                        // PX and PY are the figure's paper position in mm, so multiplying by sc
                        // places it inside the frame.
                        var bm = new BlockReference(new Point3d(curX + b.PX * sc, baseY + b.PY * sc, 0), ch);
                        bm.ScaleFactors = new Scale3d(k); bm.Layer = "0";
                        ms.AppendEntity(bm); tr.AddNewlyCreatedDBObject(bm, true);
                        bm.XData = SetTag(o.KindHinh, no, b.Title, p.Name, sc);
                    }
                    else
                    foreach (var pt in PartsOf(b))
                    {
                    // Parts smaller than 1 mm on paper in either direction are dropped.
                    if ((pt[2] - pt[0]) / b.Scale < 1 || (pt[3] - pt[1]) / b.Scale < 1) continue;
                    var ids = new ObjectIdCollection();
                    var tol = .05 * b.Scale;
                    foreach (ObjectId eid in srcA[b.Whole])
                    {
                        var r = ExtOf(tr, eid, chExt);
                        if (r == null) continue;
                        if (r[2] < pt[0] || r[0] > pt[2] || r[3] < pt[1] || r[1] > pt[3]) continue;
                        // An overlapping entity is copied when it lies fully inside this part. It
                        // is also copied when the part's flag is not positive and the entity lies
                        // fully inside no other part, so entities that cross a cut appear in every
                        // such part they touch.
                        if (In(r, pt, tol) || (!(pt[6] > 0) && !cutSpans[b.Whole].Any(q => !object.ReferenceEquals(q, pt) && In(r, q, tol)))) ids.Add(eid);
                    }
                    if (ids.Count == 0) continue;
                    var defId = lift(ids, new Point3d(pt[0], pt[1], 0));
                    // The part's own offset moves it on paper. The block base is the part's
                    // lower-left corner, so the clip rectangle runs from the origin to the part
                    // size.
                    var br3 = new BlockReference(new Point3d(curX + b.PX * sc + (pt[0] + pt[4] - b.X0) * k, baseY + b.PY * sc + (pt[1] + pt[5] - b.Y0) * k, 0), defId);
                    br3.ScaleFactors = new Scale3d(k); br3.Layer = "0";
                    ms.AppendEntity(br3); tr.AddNewlyCreatedDBObject(br3, true);
                    br3.XData = SetTag(o.KindHinh, no, b.Title, p.Name, sc);
                    Clip(tr, br3, 0, 0, pt[2] - pt[0], pt[3] - pt[1]);
                    }
                    if (tlOn && b.ScaleLabel == null)
                    {
                        // Tờ có nhiều tỉ lệ: ghi tỉ lệ dưới hình chưa có nhãn TL.
                        var tn = new BlockTableRecord(); tn.Name = bname("VNM_TRANGM_");
                        var tdef = tn;
                        var tid = bt.Add(tdef); tr.AddNewlyCreatedDBObject(tdef, true);
                        var td = new Dwg(1); td.T(0, 0, "TỈ LỆ 1:" + b.Scale, 2.5, 'r', 't', 0, "TEXT", false);
                        Acad.Emit(tr, db, tdef, td, 0, 0);
                        // The added label is right-aligned at the figure's right edge, 1 mm below
                        // its bottom.
                        var tr2 = new BlockReference(new Point3d(curX + (b.PX + b.PW) * sc, baseY + (b.PY - 1) * sc, 0), tid);
                        tr2.ScaleFactors = new Scale3d(sc); tr2.Layer = "0";
                        ms.AppendEntity(tr2); tr.AddNewlyCreatedDBObject(tr2, true);
                        tr2.XData = SetTag(o.KindHinh, no, "", p.Name, sc);
                    }
                    }
                }
                // Next frame to the right, with a 30 mm gap at this sheet's scale.
                curX += p.W * sc + 30 * sc;
                rowH = Math.Max(rowH, p.H * sc); col++;
            }
            nCopy = nCopyL;
            tr.Commit();
            }
        }

        // ---------------- layout ----------------
        static void MakeLayout(Database db, LayoutManager lm, string name, Paper p, Sheet s, string title, string no, string scale, Opt o, List<Sheet> index)
        {
            // An existing layout of the same name is replaced, and the new layout is made current
            // so its paper space can be filled.
            if (lm.LayoutExists(name)) lm.DeleteLayout(name);
            var id = lm.CreateLayout(name); lm.CurrentLayout = name;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var lay = (Layout)tr.GetObject(id, OpenMode.ForWrite);
                try
                {
                    // Each plot step records its name in ph for the log. If a step fails, the
                    // settings reached so far are still copied to the layout, and a missing
                    // monochrome.ctb is ignored.
                    var psv = PlotSettingsValidator.Current;
                    var ps = new PlotSettings(false);
                    ps.CopyFrom(lay);
                    string ph = "media";
                    try
                    {
                        SetPdfMedia(psv, ps, p);
                        ph = "units"; psv.SetPlotPaperUnits(ps, PlotPaperUnit.Millimeters);
                        ph = "rot"; psv.SetPlotRotation(ps, PlotRotation.Degrees000);
                        ph = "type"; psv.SetPlotType(ps, PlotType.Layout);
                        ph = "std"; psv.SetUseStandardScale(ps, true); psv.SetStdScaleType(ps, StdScaleType.StdScale1To1);
                        ph = "ctb"; try { psv.SetCurrentStyleSheet(ps, "monochrome.ctb"); } catch { }
                        // Bản điện nước in cả độ trong suốt để nền mờ vẫn mờ khi in.
                        ph = "transp"; ps.PlotTransparency = o.Dn;
                        ph = "copy"; lay.CopyFrom(ps);
                    }
                    catch (System.Exception ex) { RibbonUi.Log("DTR plot step " + ph + ": " + ex.Message); lay.CopyFrom(ps); }
                }
                catch (System.Exception ex) { RibbonUi.Log("DTR plot settings: " + ex.Message); }
                var br = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForWrite);
                // All viewports except number 1, the paper-space viewport, are erased, so only the
                // viewports made below show model content.
                foreach (ObjectId vid in br) { var vp0 = tr.GetObject(vid, OpenMode.ForRead) as Viewport; if (vp0 != null && vp0.Number != 1) { vp0.UpgradeOpen(); vp0.Erase(); } }
                var d = new Dwg(1);
                d.P(Dwg.Rect(0, 0, p.W, p.H), true, "BANG");
                d.P(Dwg.Rect(20, 10, p.W - 10, p.H - 10), true, "KHUNG");
                TitleAny(d, p, title, no, scale, o, index == null ? 0 : index.Count + 1);
                if (index != null) IndexTable(d, p, index, p.Size, o.IndexTitle);
                Acad.Emit(tr, db, br, d, 0, 0);
                if (s != null)
                {
                    string vpLayer = Acad.LayerName("VP");
                    foreach (var b in s.Boxes)
                    {
                        // Mỗi mảnh của hình có một cảnh riêng.
                        var parts = new List<Viewport>();
                        // Split figures get one viewport per part, unsplit ones a single viewport
                        // over the whole box.
                        var pl = b.Whole != null ? PartsOf(b) : new List<double[]> { new[] { b.X0, b.Y0, b.X1, b.Y1, 0d, 0d, 0d } };
                        foreach (var q in pl)
                        {
                        // Part size in paper mm: 5000 units wide at scale 50 gives 100 mm.
                        double w = (q[2] - q[0]) / b.Scale, h = (q[3] - q[1]) / b.Scale;
                        if (w < 1 || h < 1) continue; // quá nhỏ — bỏ
                        // Paper corner of the part: the figure position plus the part's offset
                        // from the box corner, converted to mm.
                        double px = b.PX + (q[0] + q[4] - b.X0) / b.Scale, py = b.PY + (q[1] + q[5] - b.Y0) / b.Scale;
                        var vp = new Viewport();
                        br.AppendEntity(vp); tr.AddNewlyCreatedDBObject(vp, true);
                        vp.Layer = vpLayer;
                        vp.CenterPoint = new Point3d(px + w / 2, py + h / 2, 0);
                        vp.Width = w; vp.Height = h;
                        vp.ViewDirection = Vector3d.ZAxis; vp.ViewTarget = Point3d.Origin;
                        // The view is centred on the part in model space, at 1 unit per scale
                        // units, so a scale of 50 shows 1:50.
                        vp.ViewCenter = new Point2d((q[0] + q[2]) / 2, (q[1] + q[3]) / 2);
                        vp.CustomScale = 1 / b.Scale;
                        try { vp.On = true; } catch { }
                        vp.Locked = true;
                        parts.Add(vp);
                        }
                        // Chú thích TL của hình ghi lại theo tỉ lệ thực của cảnh.
                        try { RelabelOnPaper(tr, db, br, b, parts); } catch (System.Exception ex) { RibbonUi.Log("DTR doi chu TL tren Layout: " + ex.Message); }
                    }
                }
                tr.Commit();
            }
        }

        /// <summary>Chép chú thích TL của hình lên Layout với tỉ lệ thực của cảnh (vd 1/25 thành 1/100).
        /// Bản gốc chuyển sang lớp có hậu tố $TL và lớp đó bị đóng băng trong các cảnh của hình.</summary>
        static void RelabelOnPaper(Transaction tr, Database db, BlockTableRecord psr, SheetBox b, List<Viewport> vps)
        {
            // Runs only for unsplit figures whose scale labels both start with "1:" and differ,
            // and only when viewports were made.
            if (b.Whole != null || vps == null || vps.Count == 0 || b.ScaleLabel0 == null || b.ScaleLabel == null || b.ScaleLabel0 == b.ScaleLabel || !b.ScaleLabel.StartsWith("1:") || !b.ScaleLabel0.StartsWith("1:")) return;
            string from = b.ScaleLabel0.Substring(2), to = b.ScaleLabel.Substring(2);
            var rx = new Regex(@"^\s*(TL|TỈ LỆ|TI LE)\s*:?\s*1\s*[:/]\s*" + Regex.Escape(from) + @"\s*$", RegexOptions.IgnoreCase);
            var dynFig = b.Tag as SheetArch.Fig;
            var dynSet = dynFig == null ? null : new HashSet<ObjectId>(dynFig.Ids);
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // Maps model points onto paper: scale by 1/Scale about the box corner, then move that
            // corner to PX, PY. With X0 1000, PX 30 and scale 25, model x 1500 lands at 50.
            var disp = Matrix3d.Displacement(new Vector3d(b.PX - b.X0, b.PY - b.Y0, 0)) * Matrix3d.Scaling(1.0 / b.Scale, new Point3d(b.X0, b.Y0, 0));
            var ms = Acad.ModelSpace(tr, db); var ids = new List<ObjectId>();
            foreach (ObjectId id in ms) ids.Add(id);
            foreach (var id in ids)
            {
                // A SheetArch figure only relabels texts from its own id list.
                if (dynSet != null && !dynSet.Contains(id)) continue;
                var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (e == null || e is AttributeDefinition) continue;
                DBText t = e as DBText; MText m0 = e as MText;
                Point3d loc; string txt;
                if (t != null) { loc = t.Position; txt = t.TextString ?? ""; }
                else if (m0 != null) { loc = m0.Location; txt = m0.Text ?? ""; }
                else continue;
                // Only texts whose anchor lies inside the box and whose whole string is a scale
                // label are copied.
                if (loc.X < b.X0 || loc.X > b.X1 || loc.Y < b.Y0 || loc.Y > b.Y1 || !rx.IsMatch(txt)) continue;
                string lay = e.Layer;
                // A text already on a $TL layer comes from an earlier run: its copy goes back to
                // the base layer when that layer exists, and the original stays where it is.
                bool twin = lay.EndsWith(OldTlSuffix, StringComparison.Ordinal);
                var cl = e.Clone() as Entity;
                if (cl == null) continue;
                // Bản chép không mang XData của bản gốc.
                try { var xd0 = cl.XData; if (xd0 != null) using (xd0) { var keep = new HashSet<string>(); foreach (var v0 in xd0.AsArray()) if (v0.TypeCode == 1001) keep.Add((string)v0.Value); foreach (var a0 in keep) using (var b0 = new ResultBuffer(new TypedValue(1001, a0))) cl.XData = b0; } } catch { }
                cl.TransformBy(disp);
                psr.AppendEntity(cl); tr.AddNewlyCreatedDBObject(cl, true);
                if (twin)
                {
                    string gl = lay.Substring(0, lay.Length - OldTlSuffix.Length);
                    if (lt.Has(gl)) cl.Layer = gl;
                }
                RelabelTl(cl, from, to);
                // The original goes to the $TL twin of its layer, made with the base layer's
                // colour, lineweight, plottability, linetype and transparency. That layer is
                // frozen in every viewport of the figure, so only the relabelled paper copy shows.
                string target = twin ? lay : lay + OldTlSuffix;
                ObjectId tl;
                if (lt.Has(target)) tl = lt[target];
                else
                {
                    var baseRec = (LayerTableRecord)tr.GetObject(lt[lay], OpenMode.ForRead);
                    var lr = new LayerTableRecord { Name = target, Color = baseRec.Color,
                                      LineWeight = baseRec.LineWeight, IsPlottable = baseRec.IsPlottable,
                                      LinetypeObjectId = baseRec.LinetypeObjectId };
                    try { lr.Transparency = baseRec.Transparency; } catch { }
                    if (!lt.IsWriteEnabled) lt.UpgradeOpen();
                    tl = lt.Add(lr); tr.AddNewlyCreatedDBObject(lr, true);
                }
                if (!twin) { e.UpgradeOpen(); e.LayerId = tl; }
                foreach (var vp in vps) if (!vp.IsLayerFrozenInViewport(tl)) vp.FreezeLayersInViewport(new List<ObjectId> { tl }.GetEnumerator());
            }
        }

        /// <summary>Đặt giấy PDF theo mã khổ (tùy máy cách gọi tên khổ khác nhau: A1 / A1_Full_bleed / ISO_full_bleed_A1 / …).</summary>
        internal static void SetPdfMedia(PlotSettingsValidator psv, PlotSettings ps, Paper p)
        {
            // Media is picked in order: exact canonical name, then a name with "full_bleed"
            // containing "_" + paper name + "_", then any name containing that. If none matches,
            // the device default stays.
            psv.SetPlotConfigurationName(ps, "DWG To PDF.pc3", null);
            psv.RefreshLists(ps);
            var names = psv.GetCanonicalMediaNameList(ps).Cast<string>().ToList();
            string pick = names.FirstOrDefault(m => m == p.Media)
                       ?? names.FirstOrDefault(m => m.IndexOf("full_bleed", StringComparison.OrdinalIgnoreCase) >= 0 && m.Contains("_" + p.Name + "_"))
                       ?? names.FirstOrDefault(m => m.Contains("_" + p.Name + "_"));
            if (pick != null) psv.SetCanonicalMediaName(ps, pick);
        }

        static void TitleBlock(Dwg d, Paper p, string title, string no, string scale, Opt o, int nIndex)
        {
            // Fixed 180 × 50 mm block at the bottom right inside the 10 mm margin; on a 420 mm
            // wide sheet it spans x 230 to 410. Row lines sit at 48, 32 and 21 mm.
            double r = p.W - 10, l = r - 180, b = 10, t = b + 50;
            d.P(Dwg.Rect(l, b, r, t), true, "KHUNG");
            double y1 = t - 12, y2 = y1 - 16, y3 = y2 - 11;           // hàng công trình 12 / hàng tên bản vẽ 16 / hàng người vẽ 11
            d.L(l, y1, r, y1, "BANG"); d.L(l, y2, r, y2, "BANG"); d.L(l, y3, r, y3, "BANG");
            const double cw = 32;                                      // cột nhãn
            double x2 = l + cw;
            d.L(x2, b, x2, t, "BANG");
            d.T(l + 2, y1 + 4.5, "CÔNG TRÌNH", 2.2, 'l', 'b', 0, "TEXT", false);
            d.T(x2 + 2, y1 + 4, Fit(Ctx.GS("name"), 50), 3.5, 'l', 'b', 0, "TEXT", true);
            d.T(l + 2, y2 + 6.5, "TÊN BẢN VẼ", 2.2, 'l', 'b', 0, "TEXT", false);
            // Titles over 52 characters take two smaller lines, the second cut to fit.
            var tl = Wrap(title, 52);
            if (tl.Count == 1) d.T(x2 + 2, y2 + 6, tl[0], 3.2, 'l', 'b', 0, "TEXT", true);
            else { d.T(x2 + 2, y2 + 9, tl[0], 3.0, 'l', 'b', 0, "TEXT", true); d.T(x2 + 2, y2 + 3, tl[1], 3.0, 'l', 'b', 0, "TEXT", true); }
            double x3 = x2 + 74;
            d.L(x3, y3, x3, y2, "BANG");
            d.L(x3 + 30, y3, x3 + 30, y2, "BANG");
            d.T(l + 2, y3 + 4.0, "NGƯỜI VẼ", 2.2, 'l', 'b', 0, "TEXT", false);
            d.T(x2 + 2, y3 + 3.5, o.Ve, 3.0, 'l', 'b', 0, "TEXT", false);
            d.T(x3 + 2, y3 + 4.0, "KIỂM TRA", 2.2, 'l', 'b', 0, "TEXT", false);
            d.T(x3 + 32, y3 + 3.5, o.Kt, 3.0, 'l', 'b', 0, "TEXT", false);
            // Bottom row columns after the 32 mm label column: scale 30, date label 18, date 34,
            // number label 22, then the number.
            double xa = x2 + 30, xb = xa + 18, xc = xb + 34, xd = xc + 22;
            foreach (double x in new[] { xa, xb, xc, xd }) d.L(x, b, x, y3, "BANG");
            d.T(l + 2, b + 4.0, "TỈ LỆ", 2.2, 'l', 'b', 0, "TEXT", false);
            d.T(x2 + 2, b + 3.5, scale, 3.0, 'l', 'b', 0, "TEXT", false);
            d.T(xa + 2, b + 4.0, "NGÀY", 2.2, 'l', 'b', 0, "TEXT", false);
            d.T(xb + 2, b + 3.5, DateTime.Now.ToString("dd/MM/yyyy"), 3.0, 'l', 'b', 0, "TEXT", false);
            d.T(xc + 2, b + 4.0, "SỐ HIỆU", 2.2, 'l', 'b', 0, "TEXT", false);
            d.T(xd + 2, b + 3.0, no, 4.0, 'l', 'b', 0, "TEXT", true);
        }

        static void TitleAny(Dwg d, Paper p, string title, string no, string scale, Opt o, int nIndex)
        {
            // Strip papers with a right width use the vertical strip, strip papers with a bottom
            // height use the band, and all others the fixed block.
            if (p.Strip && p.TbR > 0) { TitleStrip(d, p, title, no, scale, o); return; }
            if (p.Strip && p.TbB > 0) { TitleBand(d, p, title, no, scale, o); return; }
            TitleBlock(d, p, title, no, scale, o, nIndex);
        }

        /// <summary>Bảng tên dọc cạnh phải tờ, rộng TbR mm, chiếm hết chiều cao.</summary>
        static void TitleStrip(Dwg d, Paper p, string title, string no, string scale, Opt o)
        {
            double x1 = p.W - 10, x0 = x1 - p.TbR, b = 10, t = p.H - 10, x = x0 + 2, c = (x0 + x1) / 2, w = x1 - x0;
            // Characters per line come from the strip width at 2.184 mm each: a 60 mm strip gives
            // 25.
            int nw = (int)((w - 4) / 2.184);
            d.L(x0, b, x0, t, "KHUNG");
            Action<double> hz = delegate(double yy) { d.L(x0, yy, x1, yy, "BANG"); };
            double y = t;
            // Top sections are laid out downward from the frame top; end marks where they stop.
            d.T(x, y - 3.5, "ĐƠN VỊ THIẾT KẾ", 2.0, 'l', 'b', 0, "TEXT", false); y -= 26; hz(y);
            d.T(x, y - 3.5, "CÔNG TRÌNH", 2.0, 'l', 'b', 0, "TEXT", false);
            var nm = WrapN(Ctx.GS("name"), nw, 4);
            for (int i = 0; i < nm.Count; i++) d.T(c, y - 8.5 - i * 4.4, nm[i], 2.8, 'c', 'b', 0, "TEXT", true);
            y -= 28; hz(y);
            d.T(x, y - 3.5, "CHỦ ĐẦU TƯ", 2.0, 'l', 'b', 0, "TEXT", false); y -= 14; hz(y);
            d.T(x, y - 3.5, "NGƯỜI VẼ", 2.0, 'l', 'b', 0, "TEXT", false);   d.T(c, y - 9, Fit(o.Ve, nw), 2.8, 'c', 'b', 0, "TEXT", false); y -= 12; hz(y);
            d.T(x, y - 3.5, "KIỂM TRA", 2.0, 'l', 'b', 0, "TEXT", false);   d.T(c, y - 9, Fit(o.Kt, nw), 2.8, 'c', 'b', 0, "TEXT", false); y -= 12; hz(y);
            double end = y;
            // khu dưới: số hiệu, ngày, tỉ lệ
            y = b;
            d.T(x, y + 13, "SỐ HIỆU", 2.0, 'l', 'b', 0, "TEXT", false); d.T(c, y + 3.5, no, 5.0, 'c', 'b', 0, "TEXT", true);
            y += 17; hz(y);
            d.T(x, y + 7, "NGÀY", 2.0, 'l', 'b', 0, "TEXT", false); d.T(x1 - 2, y + 2.2, DateTime.Now.ToString("dd/MM/yyyy"), 2.6, 'r', 'b', 0, "TEXT", false); y = y + 10.5; hz(y);
            d.T(x, y + 7, "TỈ LỆ", 2.0, 'l', 'b', 0, "TEXT", false); d.T(x1 - 2, y + 2.2, scale, 2.8, 'r', 'b', 0, "TEXT", true); y += 10.5; hz(y);
            // giữa: tên bản vẽ, không chạm phần người vẽ/kiểm tra phía trên
            var tl = WrapN(title, nw, 7);
            // Title box height is at least 30 mm or 9 mm plus 4.6 per line. It is cut to stay 4 mm
            // under the upper sections, but not below 14, and the lines are centred vertically in
            // it.
            double h2 = Math.Max(30, 9 + tl.Count * 4.6);
            if (y + h2 > end - 4) h2 = Math.Max(14, end - 4 - y);
            d.T(x, y + h2 - 3.5, "TÊN BẢN VẼ", 2.0, 'l', 'b', 0, "TEXT", false);
            double baseY = y + h2 - 9.5 - (h2 - 9 - tl.Count * 4.6) / 2;
            for (int i = 0; i < tl.Count; i++) d.T(c, baseY - i * 4.6, tl[i], 2.8, 'c', 'b', 0, "TEXT", true);
            y += h2; hz(y);
        }

        /// <summary>Bảng tên ngang ở chân tờ, cao TbB mm.</summary>
        static void TitleBand(Dwg d, Paper p, string title, string no, string scale, Opt o)
        {
            // Band columns take 24, 38, 16 and 11 percent of the width from the left frame line,
            // and the sheet number fills the rest.
            double X0 = 20, x1 = p.W - 10, b = 10, t = b + p.TbB, cy = (b + t) / 2;
            d.L(X0, t, x1, t, "KHUNG");
            double w = x1 - X0, p1 = X0 + w * .24, p2 = p1 + w * .38, p3 = p2 + w * .16, p4 = p3 + w * .11;
            foreach (double x in new[] { p1, p2, p3, p4 }) d.L(x, b, x, t, "BANG");
            d.L(p2, cy, p4, cy, "BANG");
            d.T(X0 + 2, t - 3.5, "CÔNG TRÌNH", 2.0, 'l', 'b', 0, "TEXT", false);
            var nm = WrapN(Ctx.GS("name"), (int)((p1 - X0 - 4) / 2.2), 3);
            for (int i = 0; i < nm.Count; i++) d.T((X0 + p1) / 2, t - 10 - i * 4.2, nm[i], 2.8, 'c', 'b', 0, "TEXT", true);
            d.T(p1 + 2, t - 3.5, "TÊN BẢN VẼ", 2.0, 'l', 'b', 0, "TEXT", false);
            var tl = WrapN(title, (int)((p2 - p1 - 4) / 2.3), 3);
            for (int i = 0; i < tl.Count; i++) d.T((p1 + p2) / 2, t - 10.5 - i * 4.6, tl[i], 3.0, 'c', 'b', 0, "TEXT", true);
            d.T(p2 + 2, t - 3.5, "NGƯỜI VẼ", 2.0, 'l', 'b', 0, "TEXT", false);
            d.T((p2 + p3) / 2, cy + 2, Fit(o.Ve, 16), 2.6, 'c', 'b', 0, "TEXT", false);
            d.T(p2 + 2, cy - 3.5, "KIỂM TRA", 2.0, 'l', 'b', 0, "TEXT", false);
            d.T((p2 + p3) / 2, b + 2.5, Fit(o.Kt, 16), 2.6, 'c', 'b', 0, "TEXT", false);
            d.T(p3 + 2, t - 3.5, "TỈ LỆ", 2.0, 'l', 'b', 0, "TEXT", false);
            d.T((p3 + p4) / 2, cy + 2, scale, 2.8, 'c', 'b', 0, "TEXT", true);
            d.T(p3 + 2, cy - 3.5, "NGÀY", 2.0, 'l', 'b', 0, "TEXT", false);
            d.T((p3 + p4) / 2, b + 2.5, DateTime.Now.ToString("dd/MM/yyyy"), 2.4, 'c', 'b', 0, "TEXT", false);
            d.T(p4 + 2, t - 3.5, "SỐ HIỆU", 2.0, 'l', 'b', 0, "TEXT", false);
            d.T((p4 + x1) / 2, cy - 3.5, no, 5.0, 'c', 'b', 0, "TEXT", true);
        }

        /// <summary>Ngắt chuỗi thành tối đa maxLines dòng, mỗi dòng tối đa n ký tự; dòng cuối bị cắt nếu dài.</summary>
        static List<string> WrapN(string s, int n, int maxLines)
        {
            // Breaks at the last space, semicolon or comma at or before n. A break before n/3
            // becomes a hard cut at n, and the last allowed line is cut by Fit. "MẶT BẰNG TẦNG 1"
            // with n 10 gives "MẶT BẰNG" and "TẦNG 1". n is raised to at least 4, and empty input
            // returns one empty line.
            var r = new List<string>(); s = (s ?? "").Trim();
            if (n < 4) n = 4;
            while (s.Length > 0 && r.Count < maxLines)
            {
                if (s.Length <= n || r.Count == maxLines - 1) { r.Add(Fit(s, n)); break; }
                int cut = s.LastIndexOfAny(new[] { ' ', ';', ',' }, n);
                if (cut < n / 3) cut = n;
                r.Add(s.Substring(0, cut).TrimEnd(' ', ';', ','));
                s = s.Substring(cut).Trim(' ', ';', ',');
            }
            if (r.Count == 0) r.Add("");
            return r;
        }
        /// <summary>
        /// Longer strings keep n−1 characters plus an ellipsis, so the result is never over n
        /// characters.
        /// </summary>
        static string Fit(string s, int n) { s = s ?? ""; return s.Length > n ? s.Substring(0, n - 1) + "…" : s; }
        /// <summary>
        /// Two lines at most: the break rule is as in WrapN but with an n/2 threshold, and only the
        /// second line is cut.
        /// </summary>
        static List<string> Wrap(string s, int n)
        {
            s = (s ?? "").Trim();
            if (s.Length <= n) return new List<string> { s };
            int cut = s.LastIndexOfAny(new[] { ' ', ';', ',' }, n);
            if (cut < n / 2) cut = n;
            return new List<string> { s.Substring(0, cut).TrimEnd(), Fit(s.Substring(cut).Trim(' ', ';', ','), n) };
        }

        internal static string ScaleText(Sheet s)
        {
            // A box without a label falls back to "1:" plus its scale in invariant culture; more
            // than one distinct label gives "Như hình".
            var labs = s.Boxes.Select(b => b.ScaleLabel ?? ("1:" + b.Scale.ToString(CultureInfo.InvariantCulture))).Distinct().ToList();
            return labs.Count == 1 ? labs[0] : "Như hình";
        }

        /// <summary>
        /// Row count includes the header at a 4.5 mm minimum. On A3 (420 × 297) the usable height
        /// is 197 mm above the title block and 247 mm beside it, the side width is 187 and the full
        /// width 360. 40 rows fit full width at 4.925 mm. 50 rows go beside the title block at 4.94
        /// mm. 60 rows split into two columns of 30 and 29 sheets at 6.35 mm. A side width under
        /// 120 always uses full width.
        /// </summary>
        static void IndexTable(Dwg d, Paper p, List<Sheet> sheets, string paperName, string head)
        {
            double x0 = 35;
            double yTop = p.H - 10 - 25;              // mép trên bảng, chừa chỗ cho tiêu đề
            double aw = p.W - 20 - 10 - 30;           // bề rộng dùng được
            double ahNorm = yTop - (10 + 50) - 5;     // chiều cao phía trên khối tên
            double ahBig = yTop - 10 - 5;             // chiều cao xuống sát mép dưới (bảng đặt bên cạnh khối tên)
            double awSide = p.W - 10 - 180 - 8 - x0;  // bề rộng bên trái khối tên
            if (p.Strip) { aw -= p.TbR; ahNorm = yTop - 10 - p.TbB - 5; ahBig = ahNorm; awSide = aw; }
            int rows = sheets.Count + 1;
            bool two = rows * 4.5 > ahNorm && awSide >= 120 && rows * 4.5 <= ahBig;
            d.T(x0 + (two ? awSide : Math.Min(aw, 286)) / 2, yTop + 10, head, 5.0, 'c', 'b', 0, "TEXT", true);
            if (rows * 4.5 <= ahNorm || awSide < 120) { Tab(d, x0, yTop, aw, sheets, 0, sheets.Count, Math.Max(4.5, Math.Min(8.0, ahNorm / rows)), paperName); return; }
            if (rows * 4.5 <= ahBig) { Tab(d, x0, yTop, awSide, sheets, 0, sheets.Count, Math.Max(4.5, Math.Min(8.0, ahBig / rows)), paperName); return; }
            // The left column takes the odd sheet when the count is odd, and both columns share
            // one row height so the rows line up.
            int h1 = (sheets.Count + 1) / 2;          // cột trái lấy nhiều tờ hơn
            double cw = (aw - 8) / 2;
            double rh = Math.Max(4.5, Math.Min(8.0, ahNorm / (h1 + 1)));
            Tab(d, x0, yTop, cw, sheets, 0, h1, rh, paperName);
            Tab(d, x0 + cw + 8, yTop, cw, sheets, h1, sheets.Count - h1, rh, paperName);
        }

        static void Tab(Dwg d, double x0, double y, double avail, List<Sheet> sheets, int i0, int n, double rh, string paperName)
        {
            // Widths of 286 mm or more use fixed columns totalling 286; narrower tables give the
            // title column whatever is left after 70 mm, but at least 40.
            double[] tmpl = avail >= 286 ? new[] { 15.0, 28, 200, 18, 25 } : new[] { 12.0, 24, Math.Max(40, avail - 70), 14, 20 };
            var col = new List<double> { x0 };
            foreach (double c in tmpl) col.Add(col[col.Count - 1] + c);
            string[] head = { "STT", "SỐ HIỆU", "TÊN BẢN VẼ", "KHỔ", "TỈ LỆ" };
            int lines = n + 1;
            // Rows 6.5 mm or taller use 2.5 mm text, and titles are cut to the title width divided
            // by 0.73 of the text height, at most 110 characters.
            double ft = rh >= 6.5 ? 2.5 : 2;
            double y2 = y - rh * lines;
            int maxTitle = Math.Min(110, (int)(tmpl[2] / (ft * .73)));
            // The top line, the line under the header, the bottom line and the two outer verticals
            // are drawn on KHUNG, all others on BANG.
            for (int i = 0; i <= lines; i++) d.L(col[0], y - i * rh, col[5], y - i * rh, (i == 0 || i == 1 || i == lines) ? "KHUNG" : "BANG");
            foreach (double x in col) d.L(x, y, x, y2, (x == col[0] || x == col[5]) ? "KHUNG" : "BANG");
            for (int c = 0; c < 5; c++) d.T((col[c] + col[c + 1]) / 2, y - rh / 2, head[c], ft, 'c', 'm', 0, "TEXT", true);
            for (int i = 0; i < n; i++)
            {
                Sheet s = sheets[i0 + i];
                // Text sits in the middle of row i + 1, below the header row.
                double yy = y - rh * (i + 1.5);
                d.T((col[0] + col[1]) / 2, yy, (i0 + i + 1).ToString(), ft, 'c', 'm', 0, "TEXT", false);
                d.T((col[1] + col[2]) / 2, yy, s.No, ft, 'c', 'm', 0, "TEXT", false);
                d.T(col[2] + 2, yy, Fit(s.Title, maxTitle), ft, 'l', 'm', 0, "TEXT", false);
                // Every row shows the same paper name passed in, not the sheet's own paper.
                d.T((col[3] + col[4]) / 2, yy, paperName, ft, 'c', 'm', 0, "TEXT", false);
                d.T((col[4] + col[5]) / 2, yy, ScaleText(s), ft, 'c', 'm', 0, "TEXT", false);
            }
        }

        // ---------------- in bộ ----------------
        [CommandMethod("INBO")]
        public void InBo() { SheetPrint.Run(Doc); }

        [LispFunction("vnm-inbo-snap")]
        public object InboSnap(ResultBuffer args)
        {
            // Arguments are an optional PNG path and an optional "Model". Model sheets are shown
            // only when asked for and when some exist.
            if (!Lic.LispOk("vnm-inbo-snap")) return null;
            var a = args == null ? new TypedValue[0] : args.AsArray();
            string png = a.Length > 0 ? Convert.ToString(a[0].Value) : null;
            var db = Doc.Database;
            var prj = Cmds.Open(db);
            var lay = SheetPrint.Layouts(db);
            var mod = SheetPrint.ModelSheets(db, prj);
            var o = new SheetPrint.Opt { Model = a.Length > 1 && Convert.ToString(a[1].Value) == "Model" && mod.Count > 0, Pdf = "x.pdf" };
            using (var f = new PrintForm(o, lay, mod, delegate(bool m) { return "x.pdf"; }))
            {
                // The form is shown off-screen and events are pumped once so it is drawn before
                // its image is captured.
                f.StartPosition = FormStartPosition.Manual; f.Location = new Point(-4000, -4000);
                f.ShowInTaskbar = false;
                f.Show(); System.Windows.Forms.Application.DoEvents();
                if (png != null)
                {
                    using (var bmp = new Bitmap(f.Width, f.Height)) { UiCmds.Snap(f, bmp, new Rectangle(0, 0, f.Width, f.Height)); bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png); }
                }
            }
            // Reports layout and model sheet counts plus the names in the chosen list, each marked
            // with '-' when its On flag is false.
            return lay.Count + " / " + mod.Count + " (" + string.Join(", ", (o.Model ? mod : lay).Select(p => p.Name + (p.On ? "" : "-")).ToArray()) + ")";
        }
    }
}
