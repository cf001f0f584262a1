/*
 * Lays out shop drawing sheets from page frames marked in Model space. Collect pairs each closed
 * polyline on the page layer with a '|'-separated label inside it, and SheetPacker.Pack groups the
 * resulting boxes into sheets of the chosen paper. DanTrang then takes one of two paths. It can
 * build one paper-space layout per sheet, plus a leading index layout, through Make. Or, for the
 * model variant, MakeModel moves and scales the Model content of each frame into sheet blocks
 * placed above the drawing. Both paths draw the same frame, title strip (TitleStrip) and index
 * table (IndexTable), read settings from the project's S store through Get, and write the chosen
 * settings and generated names back with Storage.Save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices.Filters;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace TorvoLia
{
    /// <summary>DTRK/DTRKM — dàn bản vẽ shop theo khung trang đã gạch</summary>
    public class SheetShop
    {
        /// <summary>
        /// Width of the title strip on the right edge of every sheet; it is copied into the Paper's
        /// TbR before packing and sets x0 in TitleStrip, and IndexTable keeps the same 90 as a
        /// literal when it sizes the table.
        /// </summary>
        const double TW = 90;
        /// <summary>
        /// Matched case-insensitively in Collect and MakeModel; MakeModel erases every Model entity
        /// on this layer, so the page marks are gone after a DTRKM run.
        /// </summary>
        public const string PageLayer = "VNM_TRANG";

        /// <summary>Thông tin 1 tờ để in ra khung tên và bảng danh mục</summary>
        public class Info { public string Title = "", No = "", Scale = "", Paper = "", CanCu = "", Rev = ""; }

        /// <summary>
        /// Each command works on whichever document is active when it runs.
        /// </summary>
        static Document Doc { get { return Application.DocumentManager.MdiActiveDocument; } }

        /// <summary>
        /// sdRevs holds records separated by '~', each with fields separated by ';' (code, date,
        /// description). For example "A;x;y~~B;z" yields ["A","x","y"] and ["B","z"], because blank
        /// records are dropped. Callers treat the last record as the latest revision. When the key
        /// is missing or empty, the default is a single record dated today.
        /// </summary>
        static List<string[]> Revs(Project prj)
        {
            var g = Get(prj, "sdRevs", "P01;" + DateTime.Now.ToString("dd/MM/yyyy") + ";Trình duyệt lần 1");
            return g.Split('~').Where(q => q.Trim() != "").Select(q => q.Split(';')).ToList();
        }

        /// <summary>
        /// Falls back to def only when the key is absent or its value is null or empty; a
        /// whitespace-only value is returned unchanged.
        /// </summary>
        static string Get(Project prj, string k, string def)
        {
            string v;
            if (!prj.S.TryGetValue(k, out v) || string.IsNullOrEmpty(v)) return def;
            return v;
        }

        #region Gạch khung trang
        /// <summary>
        /// The two commands differ only in the model flag passed to DanTrang.
        /// </summary>
        [CommandMethod("DTRK", CommandFlags.Modal)]
        public void DanTrangKhung() { DanTrang(false); }
        [CommandMethod("DTRKM", CommandFlags.Modal)]
        public void DanTrangModel() { DanTrang(true); }

        /// <summary>
        /// Prompts run in a fixed order: paper, prefix, first number, set name. Cancelling any
        /// prompt returns before anything is changed, and pressing Enter keeps the stored or
        /// default value.
        /// </summary>
        static void DanTrang(bool model)
        {
            var doc = Doc; var db = doc.Database; var ed = doc.Editor;
            // prj seeds every prompt default here and receives the chosen paper, prefix and set
            // name once a run succeeds.
            var prj = Cmds.Open(db);
            var paperN = Get(prj, "sdPaper", "A1"); var prefix = Get(prj, "sdPrefix", "SD-KC-");
            var setName = Get(prj, "sdBo", "BẢN VẼ SHOP KẾT CẤU");
            int first = 1;
            var pk = ed.GetKeywords(new PromptKeywordOptions("\nKhổ giấy [A1/A2] <" + paperN + ">: ", "A1 A2") { AllowNone = true });
            // None means Enter was pressed, which keeps the stored paper; any other non-OK status
            // aborts.
            if (pk.Status == PromptStatus.OK) paperN = pk.StringResult; else if (pk.Status != PromptStatus.None) return;
            // AllowSpaces is false, so a space ends the input, and a blank answer keeps the
            // current prefix.
            var ppr = ed.GetString(new PromptStringOptions("\nTiền tố số hiệu <" + prefix + ">: ") { AllowSpaces = false });
            if (ppr.Status != PromptStatus.OK) return;
            if (ppr.StringResult.Trim() != "") prefix = ppr.StringResult.Trim();
            // The prompt itself enforces the range 1–999. The index sheet is numbered first-1, so
            // first=1 gives an index number ending in "00".
            var pf = ed.GetInteger(new PromptIntegerOptions("\nSố tờ bắt đầu <1>: ") { AllowNone = true, LowerLimit = 1, UpperLimit = 999 });
            if (pf.Status == PromptStatus.OK) first = pf.Value; else if (pf.Status != PromptStatus.None) return;
            var pn = ed.GetString(new PromptStringOptions("\nTên bộ bản vẽ <" + setName + ">: ") { AllowSpaces = true });
            if (pn.Status != PromptStatus.OK) return;
            if (pn.StringResult.Trim() != "") setName = pn.StringResult.Trim();
            var baseP = Paper.Of(paperN);
            // A new Paper is built from the looked-up one so that TbR can be set to TW without
            // touching the object Paper.Of returned.
            var p = new Paper { Name = baseP.Name, W = baseP.W, H = baseP.H, Media = baseP.Media, TbR = TW };

            // Boxes arrive sorted by the order field of their labels, and each Tag holds the
            // label's split fields.
            var boxes = Collect(db);
            // Keeps the raw label fields per box so that the optional sixth field (index 5, the
            // reference drawing) can be read after packing.
            var meta = boxes.ToDictionary(b => b, b => (string[])b.Tag);
            if (boxes.Count == 0)
            {
                ed.WriteMessage("\nKhông có khung trang (đa tuyến kín trên lớp VNM_TRANG kèm dòng chữ thứ tự|tỉ lệ|cờ|nhóm|tên).");
                return;
            }
            // Only the values "1" and "2" enable the 1000 argument to Pack in place of -1; "2"
            // additionally sets the last flag.
            var xk = Get(prj, "sdXepKin", "").Trim();
            var packKin = xk == "1" || xk == "2";
            var xo = new List<string>();
            // xo collects notices from the packer, which are printed after the run finishes.
            var sheets = SheetPacker.Pack(boxes, p, xo, false, packKin ? 1000 : -1, false, xk == "2");
            var infos = new List<Info>();
            for (int i = 0; i < sheets.Count; i++)
            {
                var s = sheets[i];
                // For example, prefix "SD-KC-", first=1 and i=2 give "SD-KC-03". The "00" format
                // pads to two digits, and numbers of 100 or more print in full.
                s.No = prefix + (first + i).ToString("00");
                var boxTitles = s.Boxes.Select(b => b.Title).Distinct().ToList();
                // A single distinct box title is used as it is; otherwise Join merges the titles.
                s.Title = boxTitles.Count == 1 ? boxTitles[0] : Join(s.Boxes.Select(b => b.Group).Distinct().ToList(), boxTitles);
                // When all boxes share one scale, the sheet reads "1:" plus that scale, such as
                // "1:25"; mixed scales get the fixed text instead.
                var scs = s.Boxes.Select(b => b.Scale).Distinct().ToList();
                // Labels with a sixth field contribute it as the reference drawing; distinct
                // non-empty values are joined with "; ", and the project-wide sdCanCu is used only
                // when none exist.
                var cans = s.Boxes.Select(c => meta[c].Length > 5 ? meta[c][5] : "").Distinct().Where(c => c != "").ToList();
                infos.Add(new Info
                {
                    Title = s.Title,
                    No = s.No,
                    Scale = scs.Count == 1 ? "1:" + scs[0] : "Như hình",
                    Paper = p.Name,
                    CanCu = cans.Count > 0 ? string.Join("; ", cans) : Get(prj, "sdCanCu", ""),
                });
            }
            var revl = Revs(prj);
            // The latest revision code is the first field of the last record. It is empty only
            // when sdRevs holds nothing but blank records, for example "~".
            var latest = revl.Count > 0 ? revl[revl.Count - 1][0] : "";
            foreach (var inf in infos) inf.Rev = latest;
            if (model)
            {
                // In the model branch the index sheet is an Info of its own, numbered first-1 like
                // the index layout in the other branch.
                var ix = new Info { Title = "DANH MỤC BẢN VẼ — " + setName, No = prefix + (first - 1).ToString("00"), Scale = "—", Paper = p.Name, CanCu = Get(prj, "sdCanCu", ""), Rev = latest };
                List<string> names;
                int left;
                // The document is locked because MakeModel writes to the database; it returns one
                // descriptor string per sheet, index first.
                using (doc.LockDocument()) names = MakeModel(db, p, sheets, infos, ix, prj, setName, out left);
                // Descriptors are joined with '~', which does not otherwise appear in the
                // descriptor format.
                prj.S["dtrm"] = string.Join("~", names);
                prj.S["sdPaper"] = p.Name; prj.S["sdPrefix"] = prefix; prj.S["sdBo"] = setName;
                Storage.Save(db, prj);
                ed.WriteMessage("\nĐã ghép trong Model {0} tờ khổ {1} (kèm danh mục {2}).", sheets.Count, p.Name, ix.No);
                foreach (var n in names) ed.WriteMessage("\nTO " + n);
                // left is MakeModel's count of entities whose centre fell inside no frame.
                if (left > 0) ed.WriteMessage("\n  Lưu ý: {0} đối tượng Model không thuộc khung trang nào (giữ nguyên chỗ cũ).", left);
                foreach (var s in xo) ed.WriteMessage("\n  Lưu ý: " + s);
                return;
            }
            var names2 = new List<string>();
            using (doc.LockDocument())
            {
                var lm = LayoutManager.Current;
                // Model is made current first, so none of the layouts about to be deleted is the
                // active one.
                lm.CurrentLayout = "Model";
                string old;
                // "dtr" lists the layouts created by the previous run, so rerunning replaces them
                // instead of piling up new ones.
                prj.S.TryGetValue("dtr", out old);
                if (!string.IsNullOrEmpty(old))
                    foreach (var n in old.Split('~').Where(q => q != ""))
                        try { if (lm.LayoutExists(n)) lm.DeleteLayout(n); } catch { }
                // The index layout comes first, gets no sheet (s is null) and receives infos, so
                // Make draws the index table on it.
                var ixName = prefix + (first - 1).ToString("00");
                names2.Add(ixName);
                Make(db, lm, ixName, p, null, new Info { Title = "DANH MỤC BẢN VẼ — " + setName, No = ixName, Scale = "—", Paper = p.Name, CanCu = Get(prj, "sdCanCu", ""), Rev = latest }, prj, infos, setName);
                // sheets[i] and infos[i] were built in the same order, so the index pairs each
                // sheet with its title block data.
                for (int i = 0; i < sheets.Count; i++)
                {
                    names2.Add(sheets[i].No);
                    Make(db, lm, sheets[i].No, p, sheets[i], infos[i], prj, null, setName);
                }
                // Make leaves each new layout current, so Model is restored at the end.
                lm.CurrentLayout = "Model";
            }
            // These names are what the next run deletes through "dtr".
            prj.S["dtr"] = string.Join("~", names2);
            prj.S["sdPaper"] = p.Name; prj.S["sdPrefix"] = prefix; prj.S["sdBo"] = setName;
            Storage.Save(db, prj);
            // names2[0] is always the index layout.
            ed.WriteMessage("\nĐã dàn {0} tờ khổ {1} (kèm danh mục {2}): {3}.", sheets.Count, p.Name, names2[0], string.Join(", ", names2));
            foreach (var s in xo) ed.WriteMessage("\n  Lưu ý: " + s);
        }

        /// <summary>Gộp tên các khung trên cùng một tờ thành tên tờ (tối đa 150 ký tự)</summary>
        static string Join(List<string> groups, List<string> titles)
        {
            // tx keeps each title up to its first " — ", and it holds the distinct parts after
            // that separator, with "" for titles that have none. For example, "PLAN A — L2" and
            // "PLAN B — L2" give tx ["PLAN A","PLAN B"] and it ["L2"].
            var tx = titles.Select(s => { int cut = s.IndexOf(" — ", StringComparison.Ordinal); return cut >= 0 ? s.Substring(0, cut) : s; }).ToList();
            var it = titles.Select(s => { int cut = s.IndexOf(" — ", StringComparison.Ordinal); return cut >= 0 ? s.Substring(cut + " — ".Length) : ""; }).Distinct().ToList();
            // pfx returns the leading whole words shared by every string, plus a trailing space,
            // or "". It stops before the last word of the first string and requires every string
            // to have a word after the shared run. For ["PLAN A","PLAN B"]: at n=0 both start with
            // "PLAN", so n becomes 1; then n<1 fails and "PLAN " is returned.
            Func<List<string>, string> pfx = l => { var ws = l[0].Split(' '); int n = 0; while (n < ws.Length - 1 && l.All(s => { var w = s.Split(' '); return w.Length > n + 1 && w[n] == ws[n]; })) n++; return n == 0 ? "" : string.Join(" ", ws.Take(n)) + " "; };
            string s;
            // When every title shares one suffix, the common prefix is written once. For example,
            // "PLAN A — L2" and "PLAN B — L2" become "PLAN " + "A, B" + " — L2", which is "PLAN A,
            // B — L2".
            if (it.Count == 1 && it[0] != "")
            { var p = pfx(tx); s = p + string.Join(", ", tx.Select(h => h.Substring(p.Length))) + " — " + it[0]; }
            else
            {
                const string sep = " — ";
                var gs = new List<string>();
                // Titles are grouped by head, and each group lists its distinct suffixes. For
                // example, "PLAN A — L1", "PLAN A — L2" and "SECTION X" give "PLAN A — L1, L2" and
                // "SECTION X". A title with no separator fails the c >= 0 test, so its group is
                // just the head.
                foreach (var g in tx.Distinct())
                {
                    var sub = titles.Where(x => { int c = x.IndexOf(sep, StringComparison.Ordinal); return c >= 0 && x.Substring(0, c) == g; })
                        .Select(x => { int c = x.IndexOf(sep, StringComparison.Ordinal); return c >= 0 ? x.Substring(c + sep.Length) : ""; })
                        .Where(x => x != "").Distinct().ToList();
                    gs.Add(sub.Count == 0 ? g : g + sep + string.Join(", ", sub));
                }
                var p = pfx(gs);
                // The first group is kept whole and the shared prefix is removed from the rest.
                // For ["PLAN A — L1","PLAN B — L2"], pfx gives "PLAN ", so the result is "PLAN A —
                // L1; B — L2".
                s = gs[0] + (gs.Count > 1 ? "; " + string.Join("; ", gs.Skip(1).Select(x => x.Substring(p.Length))) : "");
            }
            // Longer names are cut to 147 characters plus "…", 148 in total.
            return s.Length > 150 ? s.Substring(0, 147) + "…" : s;
        }
        #endregion

        #region Thu nhận khung trang
        /// <summary>
        /// Collects closed polylines (by their extents) and DBText/MText labels (by insertion
        /// point) from the page layer in Model space, then pairs each ring with the first label
        /// inside it. A label such as "2|50|PN|G|T" gives order 2, scale 50, Plan and NewSheet set,
        /// group "G" and title "T".
        /// </summary>
        static List<SheetBox> Collect(Database db)
        {
            var rings = new List<Extents3d>();
            var texts = new List<Tuple<Point3d, string>>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in Acad.ModelSpace(tr, db))
                {
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null || !string.Equals(e.Layer, PageLayer, StringComparison.OrdinalIgnoreCase)) continue;
                    var pl = e as Polyline;
                    var dt = e as DBText;
                    var mt = e as MText;
                    // Only closed polylines count as frames; open ones on the layer are ignored.
                    // MText contributes its plain text, without formatting codes.
                    if (pl != null && pl.Closed) rings.Add(pl.GeometricExtents);
                    else if (dt != null) texts.Add(Tuple.Create(dt.Position, dt.TextString));
                    else if (mt != null) texts.Add(Tuple.Create(mt.Location, mt.Text));
                }
                tr.Commit();
            }
            var tmp = new List<Tuple<double, SheetBox>>();
            foreach (var r in rings)
            {
                // The test is inclusive, and the first match wins, so one label inside overlapping
                // rings is shared by all of them.
                var t = texts.FirstOrDefault(q => q.Item1.X >= r.MinPoint.X && q.Item1.X <= r.MaxPoint.X
                    && q.Item1.Y >= r.MinPoint.Y && q.Item1.Y <= r.MaxPoint.Y);
                if (t == null) continue;
                var f = t.Item2.Split('|');
                // Rings with no label, fewer than five fields or a non-numeric order are skipped
                // silently.
                if (f.Length < 5) continue;
                double idx, sc;
                if (!double.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out idx)) continue;
                // A missing, unparsable, zero or negative scale falls back to 25.
                if (!double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out sc) || sc <= 0) sc = 25;
                var b = new SheetBox
                {
                    X0 = r.MinPoint.X, Y0 = r.MinPoint.Y, X1 = r.MaxPoint.X, Y1 = r.MaxPoint.Y,
                    Scale = sc, Plan = f[2].Contains("P"), NewSheet = f[2].Contains("N"),
                    Group = f[3], Title = f[4], Tag = f
                };
                tmp.Add(Tuple.Create(idx, b));
            }
            // OrderBy is stable, so rings with equal order values keep the order in which they
            // were read; Order is then renumbered 0..n-1 with no gaps.
            var ordered = tmp.OrderBy(q => q.Item1).Select(q => q.Item2).ToList();
            for (int i = 0; i < ordered.Count; i++) ordered[i].Order = i;
            return ordered;
        }
        #endregion

        #region Chèn Model của tệp bản vẽ khác
        /// <summary>
        /// Reads another drawing into a side database and inserts its Model space into the current
        /// one, shifted by an optional Y offset.
        /// </summary>
        [CommandMethod("-CHENMODEL", CommandFlags.Modal)]
        public void ChenModel()
        {
            var doc = Doc; var db = doc.Database; var ed = doc.Editor;
            var pf = ed.GetString(new PromptStringOptions("\nTệp bản vẽ: ") { AllowSpaces = true });
            if (pf.Status != PromptStatus.OK) return;
            var pd = ed.GetDouble(new PromptDoubleOptions("\nDời theo Y <0>: ") { AllowNone = true });
            if (pd.Status != PromptStatus.OK && pd.Status != PromptStatus.None) return;
            double dy = pd.Status == PromptStatus.OK ? pd.Value : 0;
            using (doc.LockDocument())
            using (var tmp = new Database(false, true))
            {
                // Surrounding quotes are trimmed so that a pasted quoted path works.
                // CloseInput(true) loads the whole file and releases it before Insert.
                tmp.ReadDwgFile(pf.StringResult.Trim('"'), FileOpenMode.OpenForReadAndAllShare, true, "");
                tmp.CloseInput(true);
                // The displacement moves only along Y; dy is 0 when Enter was pressed at the
                // offset prompt.
                db.Insert(Matrix3d.Displacement(new Vector3d(0, dy, 0)), tmp, true);
            }
            ed.WriteMessage("\nĐã chèn Model của {0}.", pf.StringResult);
        }
        #endregion

        #region Block có vùng cắt (xclip) trên Model
        /// <summary>
        /// Follows the xclip chain ExtensionDictionary → ACAD_FILTER → SPATIAL; a missing link at
        /// any step means the reference is not clipped and null is returned.
        /// </summary>
        static SpatialFilter FilterOf(Transaction tr, BlockReference br)
        {
            if (br.ExtensionDictionary.IsNull) return null;
            var xd = tr.GetObject(br.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
            if (xd == null || !xd.Contains("ACAD_FILTER")) return null;
            var af = tr.GetObject(xd.GetAt("ACAD_FILTER"), OpenMode.ForRead) as DBDictionary;
            if (af == null || !af.Contains("SPATIAL")) return null;
            return tr.GetObject(af.GetAt("SPATIAL"), OpenMode.ForRead) as SpatialFilter;
        }

        /// <summary>Vùng cắt chuyển về không gian định nghĩa block</summary>
        static Extents3d ClipBoxDef(SpatialFilter f)
        {
            // The boundary points are 2D clip-space coordinates. m applies
            // ClipSpaceToWorldCoordinateSystemTransform first, then OriginalInverseBlockTransform,
            // which brings them into block-definition coordinates.
            var pts = f.Definition.GetPoints();
            var m = f.OriginalInverseBlockTransform * f.ClipSpaceToWorldCoordinateSystemTransform;
            var ext = new Extents3d();
            bool any = false;
            foreach (Point2d p in pts)
            {
                var q = new Point3d(p.X, p.Y, 0).TransformBy(m);
                // The first point seeds the box, so no starting value is mixed into the extents;
                // with no points the empty Extents3d is returned.
                if (any) ext.AddPoint(q); else { ext = new Extents3d(q, q); any = true; }
            }
            return ext;
        }

        /// <summary>Extents dùng để phân mảnh Model.
        /// Với block có vùng cắt: lấy theo vùng cắt.</summary>
        internal static Extents3d? VisualExtents(Transaction tr, Entity e)
        {
            // For a clipped reference, the definition-space clip box is mapped to world by
            // BlockTransform, so only the visible part counts. Any exception yields null, and
            // callers then skip the entity.
            try
            {
                var br = e as BlockReference;
                var f = br != null ? FilterOf(tr, br) : null;
                if (f != null)
                {
                    var box = ClipBoxDef(f);
                    box.TransformBy(br.BlockTransform);
                    return box;
                }
                return e.GeometricExtents; // có thể lỗi với thực thể rỗng
            }
            catch { return null; }
        }

        static bool Overlap(Extents3d a, Extents3d b)
        {
            // Closed-interval overlap in X and Y only; boxes that merely touch count as
            // overlapping, and Z is ignored.
            return a.MinPoint.X <= b.MaxPoint.X && a.MaxPoint.X >= b.MinPoint.X
                && a.MinPoint.Y <= b.MaxPoint.Y && a.MaxPoint.Y >= b.MinPoint.Y;
        }

        /// <summary>Block có vùng cắt: chép các thực thể chạm vùng cắt sang block mới
        /// và gán block mới cho tham chiếu.</summary>
        static void Lighten(Transaction tr, Database db, BlockReference br, ref int seq)
        {
            // Definition entities whose extents meet the clip box are copied into a new block, and
            // only this reference is pointed at it; the original definition and any other
            // references are left as they were.
            var f = FilterOf(tr, br);
            if (f == null) return;
            var box = ClipBoxDef(f);
            var be = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
            var ids = new ObjectIdCollection();
            foreach (ObjectId id in be)
            {
                var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (e == null) continue;
                // An entity whose extents throw is left out of the copy.
                try { if (Overlap(e.GeometricExtents, box)) ids.Add(id); } catch { }
            }
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            string nm;
            // seq is incremented before formatting, so the first candidate ends in "0001". The
            // loop skips names already in the table, and seq is shared with the VNM_TL_ notes in
            // MakeModel.
            do { nm = "VNM_TRANG_" + (++seq).ToString("0000"); } while (bt.Has(nm));
            var nb = new BlockTableRecord { Name = nm, Origin = be.Origin };
            var nid = bt.Add(nb);
            tr.AddNewlyCreatedDBObject(nb, true);
            // When nothing overlaps, the new block stays empty.
            if (ids.Count > 0) db.DeepCloneObjects(ids, nid, new IdMapping(), false);
            // MakeModel already opened the reference for write, so UpgradeOpen runs only when it
            // is still read-only.
            if (!br.IsWriteEnabled) br.UpgradeOpen();
            br.BlockTableRecord = nid;
        }

        /// <summary>Ghép các tờ ngay trong Model: mỗi tờ là 1 block VNM_TO_… (khung, khung tên)
        /// chèn phía trên bản vẽ, xếp theo hàng ngang; phần Model trong từng khung được dời và thu phóng vào tờ.
        /// Mỗi thực thể thuộc về khung chứa điểm giữa của nó.</summary>
        static List<string> MakeModel(Database db, Paper p, List<Sheet> sheets, List<Info> infos, Info ixInfo, Project prj, string setName, out int left)
        {
            // Works in two passes inside one transaction. The first pass records the centre of
            // every Model entity and erases the page marks. The second pass builds one sheet block
            // per sheet, starting with the index sheet, and moves and scales every entity whose
            // centre lies in a frame of that sheet into place on it. Whatever no frame claims is
            // erased and counted in left.
            var names = new List<string>();
            left = 0;
            int seq = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = Acad.ModelSpace(tr, db);
                // Toàn bộ Model hiện có (trừ đánh dấu trang) với điểm giữa của từng thực thể
                var all = new List<Tuple<ObjectId, Point3d>>();
                double maxY = double.MinValue, minX = double.MaxValue;
                foreach (ObjectId id in ms)
                {
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null) continue;
                    if (string.Equals(e.Layer, PageLayer, StringComparison.OrdinalIgnoreCase))
                    { e.UpgradeOpen(); e.Erase(); continue; }
                    // Entities whose extents cannot be computed are neither moved nor erased.
                    var ext = VisualExtents(tr, e); // block có vùng cắt: chỉ lấy phần trong vùng cắt
                    if (!ext.HasValue) continue;
                    var box = ext.Value;
                    all.Add(Tuple.Create(id, new Point3d((box.MinPoint.X + box.MaxPoint.X) / 2, (box.MinPoint.Y + box.MaxPoint.Y) / 2, 0)));
                    maxY = Math.Max(maxY, box.MaxPoint.Y);
                    minX = Math.Min(minX, box.MinPoint.X);
                }
                // The commit still applies the page-mark erasures made above.
                if (all.Count == 0) { tr.Commit(); return names; }
                // Sheets are placed 100000 units above the topmost entity, starting at the
                // leftmost X.
                double baseY = maxY + 100000;
                // used makes sure each entity is moved once, by the first frame in sheet order
                // whose bounds contain its centre.
                var used = new HashSet<ObjectId>();
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                // Tỉ lệ chủ đạo của tờ: tỉ lệ có nhiều khung nhất, bằng nhau thì lấy tỉ lệ lớn hơn
                Func<Sheet, double> baseScale = s =>
                {
                    if (s == null || s.Boxes.Count == 0) return 0;
                    // The most common scale wins, and ties go to the larger value. For boxes 50,
                    // 50, 25, 25, 100, scales 50 and 25 tie with two each, so 50 is chosen.
                    return s.Boxes.GroupBy(b => b.Scale).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key).First().Key;
                };
                // The index sheet borrows the first sheet's main scale, or 25 when there are no
                // sheets.
                double bt0 = sheets.Count > 0 ? baseScale(sheets[0]) : 25;
                // s = -1 is the index sheet; 0..Count-1 are the packed sheets.
                for (int s = -1; s < sheets.Count; s++)
                {
                    var sh = s < 0 ? null : sheets[s];
                    var inf = s < 0 ? ixInfo : infos[s];
                    double ssc = s < 0 ? bt0 : baseScale(sh);
                    // If the name is taken, the first free suffix _1, _2, … is appended.
                    string nm = "VNM_TO_" + Acad.SafeName(inf.No);
                    if (bt.Has(nm))
                    {
                        int i = 1;
                        while (bt.Has(nm + "_" + i)) i++;
                        nm += "_" + i;
                    }
                    var nb = new BlockTableRecord { Name = nm };
                    var nid = bt.Add(nb);
                    tr.AddNewlyCreatedDBObject(nb, true);
                    var f = new Dwg();
                    // The sheet is drawn in paper units at the origin, and the reference's uniform
                    // scale ssc enlarges it to model units. A sheet 800 wide at ssc 50 spans
                    // 40000.
                    f.P(Dwg.Rect(0, 0, p.W, p.H), true, "BANG", null);
                    f.P(Dwg.Rect(20, 10, p.W - 10, p.H - 10), true, "KHUNG", null);
                    TitleStrip(f, p, inf, prj);
                    if (s < 0) IndexTable(f, p, infos, setName); // tờ đầu kèm danh mục cả bộ
                    Acad.Emit(tr, db, nb, f);
                    var br = new BlockReference(new Point3d(minX, baseY, 0), nid)
                    {
                        ScaleFactors = new Scale3d(ssc),
                        Layer = "0",
                    };
                    ms.AppendEntity(br);
                    tr.AddNewlyCreatedDBObject(br, true);
                    // VNM_TRANGM is registered before XData is attached to the reference.
                    Acad.RegApp(tr, db, "VNM_TRANGM");
                    br.XData = SheetCmds.SetTag("TOK", inf.No, inf.Title, p.Name, ssc);
                    // Descriptor format is "No:x0,y0,x1,y1:scale|Title", in model units, with
                    // invariant culture and at most two decimals. For example, minX 0, baseY
                    // 100000, W 800, H 600 and ssc 50 give "…:0,100000,40000,130000:50|…".
                    names.Add(string.Format(CultureInfo.InvariantCulture, "{0}:{1:0.##},{2:0.##},{3:0.##},{4:0.##}:{5:0.##}|{6}",
                        inf.No, minX, baseY, minX + p.W * ssc, baseY + p.H * ssc, ssc, inf.Title));
                    // Dời và thu phóng phần Model của từng khung vào tờ
                    if (sh != null)
                    {
                        bool multi = sh.Boxes.Select(q => q.Scale).Distinct().Count() > 1;
                        foreach (var box in sh.Boxes)
                        {
                            // sc2 converts the frame's scale to the sheet's. With ssc 50 and a box
                            // at 1:25, sc2 = 2, so the content doubles and still plots at 1:25 on
                            // a 1:50 sheet. mat scales about the frame's lower-left corner mp,
                            // then moves mp to pp, the frame's packed paper position times ssc.
                            double sc2 = ssc / box.Scale;
                            var mp = new Point3d(box.X0, box.Y0, 0);
                            var pp = new Point3d(minX + box.PX * ssc, baseY + box.PY * ssc, 0); // vị trí khung trên tờ
                            var mat = Matrix3d.Displacement(pp - mp) * Matrix3d.Scaling(sc2, mp);
                            foreach (var it in all)
                            {
                                if (used.Contains(it.Item1)) continue;
                                var c = it.Item2;
                                // The centre test is inclusive, so an entity centred on a shared
                                // edge goes to the frame visited first.
                                if (c.X < box.X0 || c.X > box.X1 || c.Y < box.Y0 || c.Y > box.Y1) continue;
                                used.Add(it.Item1);
                                var ent = (Entity)tr.GetObject(it.Item1, OpenMode.ForWrite);
                                ent.TransformBy(mat);
                                var br2 = ent as BlockReference;
                                // Lighten works in block-definition coordinates, so calling it
                                // after the transform still finds the right clip region.
                                if (br2 != null) Lighten(tr, db, br2, ref seq);
                            }
                            if (multi)
                            {
                                var f2 = new Dwg();
                                f2.T(0, 0, "TỈ LỆ 1:" + box.Scale, 2.5, 'r', 't', 0, "TEXT");
                                string nm2;
                                do { nm2 = "VNM_TL_" + (++seq).ToString("0000"); } while (bt.Has(nm2));
                                var nb2 = new BlockTableRecord { Name = nm2 };
                                var nid2 = bt.Add(nb2);
                                tr.AddNewlyCreatedDBObject(nb2, true);
                                Acad.Emit(tr, db, nb2, f2);
                                var br3 = new BlockReference(new Point3d(pp.X + box.PW * ssc, pp.Y - ssc, 0), nid2)
                                {
                                    ScaleFactors = new Scale3d(ssc),
                                    Layer = "0",
                                };
                                ms.AppendEntity(br3);
                                tr.AddNewlyCreatedDBObject(br3, true);
                            }
                        }
                    }
                    // The next sheet starts after this one's width plus a 30-unit paper gap, both
                    // at this sheet's scale, so sheets of different scales never overlap.
                    minX += p.W * ssc + 30 * ssc;
                }
                // Thực thể còn sót ngoài mọi khung → xem như ngoài bản vẽ, gỡ khỏi Model
                foreach (var it in all.Where(it => !used.Contains(it.Item1)))
                {
                    // Leftover entities are erased and counted.
                    tr.GetObject(it.Item1, OpenMode.ForWrite).Erase();
                    left++;
                }
                tr.Commit();
            }
            return names;
        }
        #endregion

        #region Layout
        static void Make(Database db, LayoutManager lm, string name, Paper p, Sheet s, Info inf, Project prj, List<Info> index, string setName)
        {
            // Any layout with the same name is replaced. The new one is made current before its
            // transaction starts, and it stays current after Make returns.
            if (lm.LayoutExists(name)) lm.DeleteLayout(name);
            var id = lm.CreateLayout(name);
            lm.CurrentLayout = name;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var lay = (Layout)tr.GetObject(id, OpenMode.ForWrite);
                try
                {
                    var pv = PlotSettingsValidator.Current;
                    var ps = new PlotSettings(false);
                    // Settings are copied from the layout, changed, then copied back. If a setter
                    // throws, the error is logged and the partial settings are still applied at
                    // lay.CopyFrom(ps).
                    ps.CopyFrom(lay);
                    try
                    {
                        SheetCmds.SetPdfMedia(pv, ps, p);
                        pv.SetPlotPaperUnits(ps, PlotPaperUnit.Millimeters);
                        pv.SetPlotRotation(ps, PlotRotation.Degrees000);
                        pv.SetPlotType(ps, Autodesk.AutoCAD.DatabaseServices.PlotType.Layout);
                        pv.SetUseStandardScale(ps, true);
                        pv.SetStdScaleType(ps, StdScaleType.StdScale1To1);
                        // A missing monochrome.ctb is ignored and leaves the current style sheet
                        // as it is.
                        try { pv.SetCurrentStyleSheet(ps, "monochrome.ctb"); } catch { }
                    }
                    catch (System.Exception e) { RibbonUi.Log("DTRK plot: " + e.Message); }
                    lay.CopyFrom(ps);
                }
                catch (System.Exception e) { RibbonUi.Log("DTRK plot settings: " + e.Message); }
                var psr = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForWrite);
                foreach (ObjectId vid in psr)
                {
                    var v = tr.GetObject(vid, OpenMode.ForRead) as Viewport;
                    // Viewport number 1 is the layout's paper-space viewport; every other
                    // viewport, such as the default one created with the layout, is erased.
                    if (v != null && v.Number != 1) { v.UpgradeOpen(); v.Erase(); }
                }
                {
                    var f = new Dwg();
                    // The frame geometry matches MakeModel: the outer sheet, then an inner frame
                    // with a 20 margin on the left and 10 elsewhere.
                    f.P(Dwg.Rect(0, 0, p.W, p.H), true, "BANG", null);
                    f.P(Dwg.Rect(20, 10, p.W - 10, p.H - 10), true, "KHUNG", null);
                    TitleStrip(f, p, inf, prj);
                    if (index != null) IndexTable(f, p, index, setName);
                    Acad.Emit(tr, db, psr, f);
                    if (s != null)
                    {
                        var vp = Acad.LayerName("VP");
                        foreach (var b in s.Boxes)
                        {
                            var v = new Viewport();
                            psr.AppendEntity(v);
                            tr.AddNewlyCreatedDBObject(v, true);
                            v.Layer = vp;
                            // Each viewport sits at the box's packed paper position and size and
                            // looks straight down Z at the centre of the box's Model extents.
                            v.CenterPoint = new Point3d(b.PX + b.PW / 2, b.PY + b.PH / 2, 0);
                            v.Width = b.PW;
                            v.Height = b.PH;
                            v.ViewDirection = Vector3d.ZAxis;
                            v.ViewTarget = Point3d.Origin;
                            v.ViewCenter = new Point2d((b.X0 + b.X1) / 2, (b.Y0 + b.Y1) / 2);
                            // CustomScale is paper units per model unit, so a box at 1:25 gives
                            // 0.04.
                            v.CustomScale = 1.0 / b.Scale;
                            // A failure to switch the viewport on is ignored, and the viewport is
                            // still locked afterwards.
                            try { v.On = true; } catch { }
                            v.Locked = true;
                            if (s.Boxes.Select(q => q.Scale).Distinct().Count() > 1) ScaleNote(tr, db, psr, b);
                        }
                    }
                    tr.Commit();
                }
            }
        }

        /// <summary>Ghi chú TỈ LỆ 1:x riêng cho từng viewport khi bản vẽ dùng nhiều tỉ lệ</summary>
        static void ScaleNote(Transaction tr, Database db, BlockTableRecord psr, SheetBox b)
        {
            var f = new Dwg();
            // The text anchor is the viewport's right edge, one unit below its bottom, with
            // right/top alignment, the same spot as the notes in MakeModel.
            f.T(b.PX + b.PW, b.PY - 1, "TỈ LỆ 1:" + b.Scale, 2.5, 'r', 't', 0, "TEXT");
            Acad.Emit(tr, db, psr, f);
        }

        static List<string> Wrap(string s, double w, double h, int max)
        {
            // Estimates the characters per line from width and text height, with a minimum of 8.
            // For w = 86 and h = 3, 86 / 1.86 ≈ 46.2, so 46 characters fit.
            int n = Math.Max(8, (int)(w / (0.62 * h)));
            var o = new List<string>();
            // Null input becomes an empty list.
            s = (s ?? "").Trim();
            while (s.Length > 0 && o.Count < max)
            {
                if (s.Length <= n) { o.Add(s); break; }
                int b = s.LastIndexOf(' ', n);
                // LastIndexOf searches back from index n. If the space lies before n/2, or there
                // is none (-1), the line is cut hard at n instead.
                if (b < n / 2) b = n;
                o.Add(s.Substring(0, b).TrimEnd());
                s = s.Substring(b).TrimStart();
                // When the last allowed line is reached with text still left, that line ends with
                // "…".
                if (o.Count == max && s.Length > 0) o[max - 1] = o[max - 1].TrimEnd() + "…";
            }
            return o;
        }

        static void TitleStrip(Dwg d, Paper p, Info inf, Project prj)
        {
            // The strip runs from y = 10 up to top = H-10, inside the frame's right edge. y climbs
            // as each band is added, so bands stack bottom-up in call order, and the notes then
            // fill down from the top into whatever height is left.
            double x1 = p.W - 10, x0 = x1 - TW;
            double y = 10, top = p.H - 10, w = TW - 4, xl = x0 + 2;
            d.L(x0, y, x0, top, "KHUNG");
            Action<double> hl = yy => d.L(x0, yy, x1, yy, "BANG");
            Action<string, double> lab = (t, yy) => d.T(xl, yy - 3.2, t, 1.8, 'l', 'b', 0, "TEXT");
            // box puts label at the band's top, writes the wrapped value starting 5 + th below it
            // with a line pitch of 1.55·th, then moves y to the band top and adds its separator.
            Action<string, string, double, double, int, bool> box = (label, val, h, th, lines, bold) =>
            {
                double b = y + h;
                lab(label, b);
                var lines2 = Wrap(val, w, th, lines); // nội dung dài tự xuống dòng
                double yy = b - 5 - th;
                foreach (var l in lines2) { d.T(xl + 1, yy, l, th, 'l', 'b', 0, "TEXT", bold); yy -= th * 1.55; }
                y = b;
                hl(y);
            };
            box("SỐ HIỆU BẢN VẼ", inf.No, 15, 4.2, 1, true);
            var revs = Revs(prj);
            string rev = inf.Rev;
            // The date comes from sdNgay if it is set, otherwise from the latest revision's date
            // field, otherwise today.
            string date = Get(prj, "sdNgay", revs.Count > 0 && revs[revs.Count - 1].Length > 1 ? revs[revs.Count - 1][1] : DateTime.Now.ToString("dd/MM/yyyy"));
            double c2 = x0 + 45;
            // Two 9-high rows, each split at c2 = x0+45 into a left and a right label/value pair.
            foreach (var pr in new[] { new[] { "NGÀY", date, "PHIÊN BẢN", rev }, new[] { "TỈ LỆ", inf.Scale, "KHỔ GIẤY", inf.Paper } })
            {
                double b = y + 9;
                d.L(c2, y, c2, b, "BANG");
                d.T(xl, b - 3, pr[0], 1.6, 'l', 'b', 0, "TEXT");
                d.T(xl + 1, y + 1.6, pr[1], 2.6, 'l', 'b', 0, "TEXT", true);
                d.T(c2 + 2, b - 3, pr[2], 1.6, 'l', 'b', 0, "TEXT");
                d.T(c2 + 3, y + 1.6, pr[3], 2.6, 'l', 'b', 0, "TEXT", true);
                y = b;
                hl(y);
            }
            box("TÊN BẢN VẼ", inf.Title, 24, 3.0, 4, true);
            double sp = x0 + 26, sk = x0 + 62;
            // Three 8-high signature rows with column lines at x0+26 and x0+62; the names come
            // from sdDuyet, sdKt and sdVe.
            foreach (var pr in new[] { new[] { "DUYỆT", Get(prj, "sdDuyet", "") }, new[] { "KIỂM TRA", Get(prj, "sdKt", "") }, new[] { "NGƯỜI VẼ", Get(prj, "sdVe", "") } })
            {
                double b = y + 8;
                d.L(sp, y, sp, b, "BANG");
                d.L(sk, y, sk, b, "BANG");
                d.T(xl, y + 2.5, pr[0], 2.0, 'l', 'b', 0, "TEXT");
                d.T(sp + 2, y + 2.5, pr[1], 2.4, 'l', 'b', 0, "TEXT");
                y = b;
                hl(y);
            }
            // Sheets at least 590 high get a 70-high stamp box; smaller sheets get 48.
            double sh = p.H >= 590 ? 70 : 48; // khổ lớn: ô dấu duyệt cao hơn
            lab("Ý KIẾN, DẤU DUYỆT CỦA PMU / TVGS", y + sh);
            y += sh;
            hl(y);
            double rh = 5.5, c1 = x0 + 14, c3 = c1 + 20;
            int rows = 4;
            for (int k = 0; k < rows; k++) // 4 phiên bản mới nhất
            {
                // The four newest revisions are shown with the latest at the bottom: k = 3 maps to
                // revs[Count-1] at y. With fewer than four records, the top rows stay blank.
                int ri = revs.Count - rows + k; double yy = y + (rows - 1 - k) * rh;
                if (ri >= 0)
                {
                    var v = revs[ri];
                    d.T(xl, yy + 1.6, v[0], 2.0, 'l', 'b', 0, "TEXT");
                    if (v.Length > 1) d.T(c1 + 1.5, yy + 1.6, v[1], 2.0, 'l', 'b', 0, "TEXT");
                    if (v.Length > 2) d.T(c3 + 1.5, yy + 1.6, Wrap(v[2], x1 - c3 - 3, 2.0, 1).FirstOrDefault() ?? "", 2.0, 'l', 'b', 0, "TEXT");
                }
                if (k > 0) d.L(x0, yy + rh, x1, yy + rh, "BANG");
            }
            // The header row sits above the four data rows, and the column lines at c1 and c3 run
            // through both.
            double ty = y + rows * rh;
            d.L(x0, ty, x1, ty, "BANG");
            d.T(xl, ty + 1.8, "PB", 1.8, 'l', 'b', 0, "TEXT", true);
            d.T(c1 + 1.5, ty + 1.8, "NGÀY", 1.8, 'l', 'b', 0, "TEXT", true);
            d.T(c3 + 1.5, ty + 1.8, "NỘI DUNG PHIÊN BẢN", 1.8, 'l', 'b', 0, "TEXT", true);
            d.L(c1, y, c1, ty + rh, "BANG");
            d.L(c3, y, c3, ty + rh, "BANG");
            y = ty + rh;
            hl(y);
            // These six bands plus the ones below them add up to 215.5 + sh above y = 10, so on a
            // tall sheet y reaches 295.5 before the notes.
            box("BẢN VẼ CĂN CỨ (BVTC)", inf.CanCu, 18, 2.3, 3, false);
            box("ĐƠN VỊ THIẾT KẾ", Get(prj, "sdTk", ""), 15, 2.6, 2, true);
            box("HẠNG MỤC", Get(prj, "sdHangMuc", ""), 15, 2.8, 2, true);
            box("DỰ ÁN", Get(prj, "sdDuAn", Ctx.GS("name")), 22, 2.8, 3, true);
            box("CHỦ ĐẦU TƯ", Get(prj, "sdCdt", ""), 17, 2.8, 2, true);
            box("ĐƠN VỊ LẬP SHOP DRAWING", Get(prj, "sdNhaThau", ""), 20, 3.0, 2, true);
            // The notes block appears only when more than 12 units remain above the last band.
            if (top - y > 12) lab("GHI CHÚ", top);
            var notes = Get(prj, "sdGhiChu", "");
            if (notes != "" && top - y > 12)
            {
                double th = 2.0, yy = top - 6 - th;
                // sdGhiChu holds notes separated by '~'. Each note wraps to at most 20 lines, its
                // continuation lines are indented further, and output stops once the next line
                // would drop within 2 units of the last band.
                foreach (var raw in notes.Split('~'))
                {
                    var lines = Wrap(raw.Trim(), w - 2, th, 20);
                    for (int i = 0; i < lines.Count && yy > y + 2; i++)
                    {
                        d.T(xl + (i == 0 ? 1 : 3.5), yy, lines[i], th, 'l', 'b', 0, "TEXT");
                        yy -= th * 1.55;
                    }
                    yy -= th * 0.5;
                }
            }
        }

        static void IndexTable(Dwg d, Paper p, List<Info> sheets, string setName)
        {
            // The table spans from 35 to W-115, which leaves the 10 margin, the 90 strip and a 15
            // gap on the right. It starts 40 below the paper's top edge.
            double x0 = 35, x1 = p.W - 10 - 90 - 15;
            double top = p.H - 10 - 30;
            double rh = 8;
            double[] w = { 14, 56, 0, 24, 16, 22 };
            // The title column takes the remaining width. With W = 800 the span is 650 and the
            // fixed columns sum to 132, so the title column gets 518.
            w[2] = (x1 - x0) - w.Sum(); // cột tên giãn để hết bề ngang
            var x = new List<double> { x0 };
            foreach (double v in w) x.Add(x[x.Count - 1] + v);
            d.T((x[0] + x[6]) / 2, top + 12, "DANH MỤC BẢN VẼ", 6.0, 'c', 'b', 0, "TEXT", true);
            d.T((x[0] + x[6]) / 2, top + 4, setName, 4.0, 'c', 'b', 0, "TEXT", true);
            var head = new[] { "STT", "SỐ HIỆU", "TÊN BẢN VẼ", "TỈ LỆ", "KHỔ", "PHIÊN BẢN" };
            // Rows fit between top and 25 above the paper bottom, minus one for the header. With H
            // = 600: top = 560, 535 / 8 ≈ 66, so there are 65 sheet rows.
            int cap = (int)((top - 10 - 15) / rh) - 1;
            int shown = Math.Min(sheets.Count, cap);
            int rows = shown + 1;
            double bot = top - rh * rows;
            // The top line, the line under the header and the bottom line go on KHUNG; the lines
            // between data rows go on BANG.
            for (int r = 0; r <= rows; r++)
                d.L(x[0], top - r * rh, x[6], top - r * rh, r <= 1 || r == rows ? "KHUNG" : "BANG");
            // Only the two outer vertical lines go on KHUNG; both values come from the same x
            // list, so the equality tests are exact.
            foreach (double v in x) d.L(v, top, v, bot, v == x[0] || v == x[6] ? "KHUNG" : "BANG");
            for (int c = 0; c < 6; c++) d.T((x[c] + x[c + 1]) / 2, top - rh / 2, head[c], 2.6, 'c', 'm', 0, "TEXT", true);
            for (int k = 0; k < shown; k++)
            {
                var s = sheets[k];
                // Row k is centred at 1.5 + k row heights below the top, because the header takes
                // the first row.
                double yy = top - rh * (k + 1.5);
                d.T((x[0] + x[1]) / 2, yy, (k + 1).ToString(), 2.6, 'c', 'm');
                d.T((x[1] + x[2]) / 2, yy, s.No, 2.6, 'c', 'm');
                // Tên tối đa 1 dòng, không đè sang ô bên
                d.T(x[2] + 2, yy, Wrap(s.Title, w[2] - 4, 2.6, 1).FirstOrDefault() ?? "", 2.6, 'l', 'm');
                d.T((x[3] + x[4]) / 2, yy, s.Scale, 2.6, 'c', 'm');
                d.T((x[4] + x[5]) / 2, yy, s.Paper, 2.6, 'c', 'm');
                d.T((x[5] + x[6]) / 2, yy, s.Rev, 2.6, 'c', 'm');
            }
            // Sheets beyond the capacity are not listed; a line below the table gives their count
            // instead.
            if (sheets.Count > shown) d.T(x[0], bot - 6, "(còn " + (sheets.Count - shown) + " tờ không đủ chỗ trong danh mục)", 2.6, 'l', 'b');
        }
        #endregion
    }
}
