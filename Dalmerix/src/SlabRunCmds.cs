/*
 * Builds continuous plan-wide slab reinforcement from placed slab panels and keeps the generated
 * text lines inside the drawing. The MBTS command collects panel instances, groups them by storey,
 * and asks for a plan name and a top-layer mode for each group. It passes the panels and grid axes
 * to SlabRun.Build and records the result as a "san" item whose "nguon" is "@name". The result
 * lines are stored as an Xrecord in the DICT sub-dictionary, and the project is saved. LoadEmb
 * reloads every stored record into SlabShop's cache, and SaveEmb writes one record and updates
 * that cache. After all groups are handled, touched details are redrawn and newly created plans
 * can be placed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Ap = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using ADb = Autodesk.AutoCAD.DatabaseServices;

namespace TorvoLia
{
    public class SlabRunCmds
    {
        /// <summary>
        /// Key of the sub-dictionary in the named objects dictionary; each entry's key is a plan
        /// name and its value an Xrecord of text lines.
        /// </summary>
        public const string DICT = "VNM_SANMB";

        /// <summary>
        /// Looked up on every access, so it is the document active at the time of the call.
        /// </summary>
        private static Document Doc { get { return Ap.DocumentManager.MdiActiveDocument; } }

        /// <summary>
        /// Clears the cache first, so records no longer in the drawing don't survive; if DICT is
        /// absent or is not a dictionary, the cache stays empty. Non-Xrecord entries and empty
        /// Xrecords are skipped, and each value is turned into a string in stored order. Opens
        /// objects read-only in the caller's transaction.
        /// </summary>
        internal static void LoadEmb(Transaction tr, DBDictionary nod)
        {
            SlabShop.ClearEmb();
            if (!nod.Contains(DICT)) return;
            DBDictionary dict = tr.GetObject(nod.GetAt(DICT), OpenMode.ForRead) as DBDictionary;
            if (dict == null) return;
            foreach (DBDictionaryEntry en in dict)
            {
                Xrecord xr = tr.GetObject(en.Value, OpenMode.ForRead) as Xrecord;
                if (xr == null || xr.Data == null) continue;
                SlabShop.SetEmb(en.Key, xr.Data.AsArray().Select(tv => Convert.ToString(tv.Value)));
            }
        }

        /// <summary>
        /// Erases only the Xrecord and leaves SlabShop's cache untouched until the next LoadEmb.
        /// Commits even when neither the dictionary nor the entry exists.
        /// </summary>
        private static void RemoveEmb(ADb.Database db, string name)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (nod.Contains(DICT))
                {
                    DBDictionary dict = (DBDictionary)tr.GetObject(nod.GetAt(DICT), OpenMode.ForWrite);
                    if (dict.Contains(name)) tr.GetObject(dict.GetAt(name), OpenMode.ForWrite).Erase();
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Creates DICT and the entry on first use, otherwise replaces the Xrecord's data as a
        /// whole. Each line becomes one Text value, so LoadEmb reads the lines back in the same
        /// order. The cache is updated only after the commit.
        /// </summary>
        private static void SaveEmb(ADb.Database db, string name, List<string> lines)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                DBDictionary dict;
                if (nod.Contains(DICT)) dict = (DBDictionary)tr.GetObject(nod.GetAt(DICT), OpenMode.ForWrite);
                else { dict = new DBDictionary(); nod.SetAt(DICT, dict); tr.AddNewlyCreatedDBObject(dict, true); }
                Xrecord xr;
                if (dict.Contains(name)) xr = (Xrecord)tr.GetObject(dict.GetAt(name), OpenMode.ForWrite);
                else { xr = new Xrecord(); dict.SetAt(name, xr); tr.AddNewlyCreatedDBObject(xr, true); }
                using (ResultBuffer rb = new ResultBuffer(lines.Select(s => new TypedValue((int)DxfCode.Text, s)).ToArray()))
                    xr.Data = rb;
                tr.Commit();
            }
            SlabShop.SetEmb(name, lines);
        }

        /// <summary>
        /// UsePickSet lets objects selected before the command start feed the GetSelection call.
        /// </summary>
        [CommandMethod("MBTS", CommandFlags.UsePickSet)]
        public void MBTS()
        {
            using (Ctx.BodyMode(true))
            {
            Document doc = Doc;
            ADb.Database db = doc.Database; Editor ed = doc.Editor;
            Project prj = Cmds.Open(db);

            ed.WriteMessage("\nChọn vùng các ô sàn (DSAN / SANTD) cần bố trí thép liền mạch theo mặt bằng (Enter = cả bản vẽ): ");
            PromptSelectionResult ss = ed.GetSelection();
            // An Error status from the selection prompt, which the prompt offers via Enter, falls
            // back to the whole drawing; cancel or any other non-OK status ends the command.
            if (ss.Status == PromptStatus.Error) ss = ed.SelectAll();
            if (ss.Status != PromptStatus.OK) return;
            var idsSel = new HashSet<ADb.ObjectId>(ss.Value.GetObjectIds());

            Dictionary<string, int> counts;
            List<StripInst> inst;
            Acad.CountPlacements(db, prj, out counts, out inst, idsSel);
            // Only panel instances count; other placements returned by CountPlacements are
            // ignored.
            var slabs = inst.Where(s => s.Panel).ToList();
            if (slabs.Count == 0) { ed.WriteMessage("\nKhông có ô sàn nào trong vùng chọn (đặt ô sàn bằng DSAN / SANTD trước)."); return; }
            var allSts = Storeys.Get(prj);
            var done = new HashSet<string>(); var made = new List<Mong>();
            var covAll = SlabShop.Covered(prj);
            // Groups panels by the storey at their insertion point; panels outside every storey
            // share the key "" and are handled with no storey.
            foreach (var g in slabs.GroupBy(s => { Storey z = Storeys.At(allSts, s.X, s.Y); return z != null ? z.Name : ""; }).OrderBy(g => g.Key))
            {
                Storey st = g.Key == "" ? null : allSts.First(x => x.Name == g.Key);
                // Finds the existing plan name that most panels of this group already belong to,
                // matching stored positions within less than 1 unit on X and Y, so a rerun
                // proposes the same name.
                var cov = g.Select(s => covAll.FirstOrDefault(c => Math.Abs(c.Item1 - s.X) < 1 && Math.Abs(c.Item2 - s.Y) < 1))
                           .Where(c => c != null).GroupBy(c => c.Item3).OrderByDescending(x => x.Count()).FirstOrDefault();
                Func<string, bool> free = nm => !prj.Items.Any(i => string.Equals(i.Name, nm, StringComparison.OrdinalIgnoreCase));
                string sg = cov != null ? cov.Key : (st != null ? Acad.SafeName(st.Name.ToUpper(CultureInfo.CurrentCulture)) : "MBS1");
                // Only a freshly made default is made unique. With storey T1 taken, this tries
                // "SÀN T1", then "SÀN T1 2", "SÀN T1 3"; without a storey it tries "MBS2", "MBS3",
                // and so on.
                if (cov == null && !free(sg))
                {
                    string header = st != null ? "SÀN " + sg : "MBS";
                    int k = st != null ? 1 : 2;
                    while (true) { sg = (st != null && k == 1) ? header : header + (st != null ? " " : "") + k;
                        if (free(sg)) break; k++; }
                }
                var pr = ed.GetString(new PromptStringOptions("\nTên mặt bằng thép sàn" +
                    (st == null ? " (" + g.Count() + " ô)" : " (" + st.Name + ", " + g.Count() + " ô)") + " <" + sg + ">: ") { AllowSpaces = true });
                if (pr.Status != PromptStatus.OK) return;
                // A blank reply takes the proposed default.
                string name = Acad.SafeName(string.IsNullOrWhiteSpace(pr.StringResult) ? sg : pr.StringResult.Trim());
                Mong existed = prj.Items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
                // An existing name may be reused only by a "san" item whose "nguon" starts with
                // "@", the form this command writes; otherwise the group is skipped.
                if (existed != null && (existed.Type != "san" || !existed.TS("nguon").StartsWith("@")))
                {
                    ed.WriteMessage("\nTên {0} đã dùng cho cấu kiện khác — chạy lại với tên khác.", name); continue; }
                // Lists other plans that already hold some of these panels, because the steel in
                // those panels would be counted in both plans.
                var sameOther = g.Select(s => covAll.FirstOrDefault(c => Math.Abs(c.Item1 - s.X) < 1 && Math.Abs(c.Item2 - s.Y) < 1))
                                 .Where(c => c != null && !string.Equals(c.Item3, name, StringComparison.OrdinalIgnoreCase))
                                 .Select(c => c.Item3).Distinct().ToList();
                if (sameOther.Count > 0)
                    ed.WriteMessage("\nLưu ý: có ô đã thuộc mặt bằng {0} — thép các ô đó sẽ tính hai lần; chạy lại MBTS cho {0} không chọn các ô này.", string.Join(", ", sameOther));

                // Stored mbLop selects the default: above 0.5 gives Hailop, -0.5 to 0.5 gives Mu,
                // and anything lower or absent gives Theosan.
                double mbopt = existed != null && existed.P.ContainsKey("mbLop") ? existed.P["mbLop"] : -1;
                string mac = mbopt > 0.5 ? "Hailop" : (mbopt > -0.5 ? "Mu" : "Theosan");
                var kw = new PromptKeywordOptions("\nThép lớp trên [Theosan/Mu/Hailop] (theo từng loại sàn / thép mũ tại gối / lưới 2 lớp chạy suốt, không thép mũ) <" + mac + ">: ",
                    "Theosan Mu Hailop") { AllowNone = true };
                var mr = ed.GetKeywords(kw);
                if (mr.Status != PromptStatus.OK && mr.Status != PromptStatus.None) return;
                string mbh = mr.Status == PromptStatus.OK && !string.IsNullOrEmpty(mr.StringResult) ? mr.StringResult : mac;
                // Hailop maps to 1, Mu to 0 and Theosan to -1; only 0 or 1 overrides each panel's
                // "lop", while -1 keeps each slab type's own value.
                double lotop = mbh == "Hailop" ? 1 : (mbh == "Mu" ? 0 : -1);

                var pans = new List<SlabRun.Pan>();
                foreach (StripInst s in g)
                {
                    Mong p0 = prj.Items.FirstOrDefault(i => i.Type == "san" && string.Equals(i.Name, s.Name, StringComparison.OrdinalIgnoreCase));
                    if (p0 == null) continue;
                    // Copies the type's parameters, so sizes set for this instance don't change
                    // the shared type; instances with no matching type are dropped.
                    var P = new Dictionary<string, double>(p0.P);
                    P["Lx"] = Math.Round(s.L); P["Ly"] = Math.Round(s.W);
                    if (lotop >= 0) P["lop"] = lotop;
                    pans.Add(new SlabRun.Pan { Item = p0.Name, P = P, X = s.X, Y = s.Y, Rot = s.Rot, L = s.L, W = s.W });
                }
                List<SlabRun.Axis> ax = null, ay = null;
                // Axes exist only when the storey has a region or the project has an origin;
                // otherwise null is passed.
                bool axOk = (st != null && st.HasRegion) || prj.HasOrigin;
                if (axOk)
                {
                    double ox = (st != null && st.HasRegion) ? st.Ox : prj.OriginX, oy = (st != null && st.HasRegion) ? st.Oy : prj.OriginY;
                    double c = ox; ax = new List<SlabRun.Axis> { new SlabRun.Axis { Name = Views.AxisNum(0), At = c } };
                    // Axes accumulate from the origin: origin 0 with spacings 3000 and 4000 gives
                    // axes at 0, 3000 and 7000.
                    foreach (double v in Views.ParseSp(prj.GridX)) { c += v; ax.Add(new SlabRun.Axis { Name = Views.AxisNum(ax.Count), At = c }); }
                    double r2 = oy; ay = new List<SlabRun.Axis> { new SlabRun.Axis { Name = Views.AxisChu(0), At = r2 } };
                    foreach (double v in Views.ParseSp(prj.GridY)) { r2 += v; ay.Add(new SlabRun.Axis { Name = Views.AxisChu(ay.Count), At = r2 }); }
                }
                var r = SlabRun.Build(pans, st != null ? st.Name : name, ax, ay, Views.AxisNum, Views.AxisChu,
                                      st != null ? st.Elev : double.NaN);
                // Nothing is saved for a group in which no panel was used.
                if (r.Used == 0) { ed.WriteMessage("\n{0}: {1}.", name, r.Msg); continue; }

                if (existed == null)
                {
                    // pans[0].Item is taken from the item's own Name, so the exact comparison
                    // finds it; every parameter except mbId and _qa is copied.
                    Mong ex0 = prj.Items.First(i => i.Type == "san" && i.Name == pans[0].Item);
                    existed = Project.NewItem("san", name);
                    foreach (System.Collections.Generic.KeyValuePair<string, double> kv in ex0.P) if (kv.Key != "mbId" && kv.Key != "_qa") existed.P[kv.Key] = kv.Value;
                    prj.Items.Add(existed); made.Add(existed);
                }
                // Read before the overwrite so a renamed plan can drop its old embedded record.
                string oldName = existed.TS("nguon");
                existed.T["nguon"] = "@" + name; Calc.SyncSpans(existed);
                existed.QtyAuto = false; existed.Qty = 1;
                existed.P["kieu"] = 0;
                existed.P["mbLop"] = lotop;
                // Folds every character of every line into a 64-bit value by XOR and then
                // multiply. Reduced modulo 1000000007, the result is exact as a double, and a
                // change in the lines normally shows up as a new mbV.
                ulong hh = 14695981039346656037ul;
                foreach (string ln in r.Lines) { string cs = ln; for (int qw = 0; qw < cs.Length; qw++) { char ch = cs[qw]; hh = hh ^ (ulong)ch; hh = hh * 1099511628211ul; } }
                existed.P["mbV"] = (double)(hh % 1000000007ul);
                // The new record is written before the old one is removed, so a rename never
                // leaves the plan without stored lines.
                SaveEmb(db, name, r.Lines);
                if (oldName.StartsWith("@") && !string.Equals(oldName.Substring(1), name, StringComparison.OrdinalIgnoreCase)) RemoveEmb(db, oldName.Substring(1));
                // done gathers the plan item and each source panel type so the refresh below
                // redraws their details.
                Storage.Save(db, prj); done.Add(existed.Id);
                foreach (string pnm in pans.Select(q => q.Item).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    Mong pm = prj.Items.FirstOrDefault(i => i.Type == "san" && string.Equals(i.Name, pnm, StringComparison.OrdinalIgnoreCase));
                    if (pm != null) done.Add(pm.Id);
                }
                ed.WriteMessage("\n{0}: gộp {1} ô sàn{2} → {3}.", name, r.Used, r.Skipped > 0 ? " (bỏ " + r.Skipped + " ô công xôn / chồng nhau)" : "", r.Msg);
            }
            if (done.Count == 0) return;
            int nR = 0;
            // Refresh errors are only logged and don't stop the command.
            try { nR = Cmds.RefreshDrawn(db, prj, done, null, true); } catch (System.Exception ex) { RibbonUi.Log("MBTS refresh: " + ex); }
            if (nR > 0) ed.WriteMessage("\nĐã vẽ lại {0} chi tiết thép sàn theo mặt bằng mới.", nR);
            // Only plans created in this run are offered a placement point; the point is converted
            // from the current UCS to world coordinates.
            foreach (Mong gm in made)
            {
                var ppr = ed.GetPoint(new PromptPointOptions("\nGóc trên bên trái đặt mặt bằng thép sàn " + gm.Name + " <Enter: không vẽ — vẽ sau bằng CTS>: ") { AllowNone = true });
                if (ppr.Status != PromptStatus.OK) continue;
                try { Cmds.DrawDetail(db, prj, gm, ppr.Value.TransformBy(ed.CurrentUserCoordinateSystem)); }
                catch (System.Exception ex) { ed.WriteMessage("\nLỗi vẽ chi tiết: " + ex.Message); RibbonUi.Log("MBTS CT: " + ex); }
            }
            ed.WriteMessage("\nThống kê thép (TKTH / KLTH): các ô sàn đã gộp chỉ còn bê tông, ván khuôn — thép tính theo mặt bằng.");
            }
        }
    }
}
