/*
 * Provides the AutoCAD commands for body-type structural items kept in a project stored inside the
 * drawing. The commands cover a modal manager dialog, adding and editing items from the command
 * line, detail drawings, and placing block footprints in model space, including automatic slab
 * panels built from axis lines and placed beams. Most commands follow the same path: open the
 * project from the active database, pick an item, record it in prj.Sel and save with Storage.Save,
 * then define a block with Acad.DefineBlock and insert references in short transactions. Work runs
 * inside a Ctx.BodyMode() (or Ctx.Mode) scope that lasts for the command. Every slab placement
 * goes through PlacePanels, which skips spots already holding a panel of the same item, so a
 * command can be repeated without stacking duplicates.
 */
using Autodesk.AutoCAD.ApplicationServices;
using System;
using System.Linq;

namespace TorvoLia
{
    public class BodyCmds
    {
        /// <summary>
        /// Reads MdiActiveDocument on every access; each command copies it once into a local doc
        /// and takes the database and editor from that copy.
        /// </summary>
        static Document Doc { get { return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; } }

        // ========== QUẢN LÝ ==========
        static void Manage(string type)
        {
            // Loads the project straight from the database, shares it through Ctx.Prj, shows
            // MainForm, and then either reverts or saves. After saving it syncs blocks, refreshes
            // already drawn details and runs the follow-up action the dialog chose.
            var doc = Doc; var db = doc.Database; var ed = doc.Editor;
            // The scope also covers the follow-up action, so Detail, DatFor and the other helpers
            // called at the end run inside a nested BodyMode.
            using (Ctx.BodyMode())
            {
                var prj = Storage.Load(db);
                // Ctx.Prj is the same object the dialog edits; on Discard it is replaced by a
                // fresh load, so the shared context keeps no unsaved edits.
                Ctx.Prj = prj;
                // OrigName keeps each item's name from before the dialog, as the baseline that
                // lets later code see which items the dialog renamed.
                foreach (var m in prj.Items) m.OrigName = m.Name; // mốc đổi tên
                // Resolution order is the explicit type, then the current item's type if it is a
                // body type, then the type of the first body item, then "cot". Example: type null,
                // current item not a body type, first body item a "san" gives want = "san".
                string want = type ?? (prj.Current != null && Defs.IsBody(prj.Current.Type) ? prj.Current.Type
                    : prj.Items.Where(i => Defs.IsBody(i.Type)).Select(i => i.Type).FirstOrDefault() ?? "cot");
                // If no item of the wanted type exists, one is created with the next free name and
                // selected, so the dialog always opens on that type; otherwise the first item of
                // that type is selected unless the current one already has it.
                if (!prj.Items.Any(i => i.Type == want))
                {
                    prj.Items.Add(Project.NewItem(want, prj.NextName(want)));
                    prj.Sel = prj.Items.Last().Id;
                }
                else if (prj.Current == null || prj.Current.Type != want)
                    prj.Sel = prj.Items.First(i => i.Type == want).Id;

                // đếm số lượng + snapshot để theo dõi thay đổi
                System.Collections.Generic.Dictionary<string, int> drawnQ;
                System.Collections.Generic.List<StripInst> strips;
                // Counts what is placed in the drawing before the dialog opens; drawnQ and strips
                // are handed to MainForm.
                Acad.CountPlacements(db, prj, out drawnQ, out strips);
                // Both snapshots are taken after the default item may have been added above, so
                // that item is part of the baseline Cmds.Changed compares against.
                var snapBefore = Cmds.Snapshot(prj);
                string snapGeomBefore = Cmds.SnapSettings(prj);

                var dlg = new MainForm(prj, drawnQ, strips, true);
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlg);
                // Discard reloads the stored project and returns. Nothing is saved, no block is
                // synced and no follow-up action runs.
                if (dlg.Discard)
                {
                    Ctx.Prj = Storage.Load(db);
                    ed.WriteMessage("\nĐã hủy thay đổi.");
                    return;
                }

                // The save comes first. A failed block sync is only reported, and the refresh step
                // and the follow-up action still run.
                Storage.Save(db, prj);
                try { Acad.SyncBlocks(db, prj); ed.Regen(); } catch (Exception ex) { ed.WriteMessage("\nKhông cập nhật được block: " + ex.Message); }

                // tự cập nhật bản vẽ đã có theo thay đổi
                try
                {
                    // Cmds.Changed compares the edited project with the two snapshots. Only when
                    // something changed does RefreshDrawn redraw the affected details and tables,
                    // and a regen follows only if it reports at least one updated object.
                    var changed = Cmds.Changed(prj, snapBefore, snapGeomBefore);
                    if (changed.Count > 0)
                    {
                        var ids = Cmds.RefreshDrawn(db, prj, changed, true, true);
                        if (ids > 0) { ed.WriteMessage("\nĐã tự cập nhật {0} chi tiết / bảng thống kê theo thay đổi.", ids); ed.Regen(); }
                    }
                }
                catch (Exception ex) { ed.WriteMessage("\nKhông tự cập nhật được chi tiết: " + ex.Message); RibbonUi.Log("RefreshDrawn than: " + ex); }

                // Read after saving, so the follow-up commands see the item selected in the dialog
                // through Cmds.Preselect; the finally block clears it even when the action throws.
                var modelTag = prj.Current;        // cấu kiện đang chọn
                Cmds.Preselect = modelTag;
                try
                {
                    // Act codes: "ct" details the current item's type, "ctn" draws the batch in
                    // BatchIds, "dat" places the current item's type, "luoi" opens the grid dialog
                    // and "kl" exports to Excel. Any other value, null included, does nothing.
                    switch (dlg.Act)
                    {
                        case "ct": if (modelTag != null) Detail(modelTag.Type); break;
                        // BatchIds are mapped to items in their given order; ids that no longer
                        // match an item are dropped instead of passing null on.
                        case "ctn": Cmds.DrawMany(doc, prj, dlg.BatchIds.Select(id => prj.Items.FirstOrDefault(i => i.Id == id)).Where(i => i != null).ToList()); break;
                        case "dat": if (modelTag != null) DatFor(modelTag.Type); break;
                        case "luoi": new UiCmds().LuoiDlg(); break;
                        case "kl": new Cmds().ExportExcel(true); break;
                    }
                }
                finally { Cmds.Preselect = null; }
            }
        }
        /// <summary>
        /// Has no command attribute; it opens the manager like QLTH.
        /// </summary>
        public void QuanLy() { Manage(null); }
        [Autodesk.AutoCAD.Runtime.CommandMethod("QLTH")]
        public void QLTH() { Manage(null); }
        /// <summary>
        /// QLC opens the manager on columns; a "cot" item is created if the project has none.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("QLC")]
        public void QLC() { Manage("cot"); }

        // ========== NHẬP NHANH ==========
        [Autodesk.AutoCAD.Runtime.CommandMethod("-TSC")]
        public void ThongSoChungDongLenh()
        {
            // Reads "name=value" pairs for project-wide parameters until an empty answer or a
            // cancel, then saves once, whichever way the loop ended.
            var doc = Doc; var db = doc.Database; var ed = doc.Editor;
            var prj = Cmds.Open(db);
            while (true)
            {
                var pr = ed.GetString(new Autodesk.AutoCAD.EditorInput.PromptStringOptions("\nThông số chung <tên=giá trị> (Enter: xong): ") { AllowSpaces = true });
                if (pr.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK || pr.StringResult.Trim() == "") break;
                string s = pr.StringResult;
                // eq <= 0 rejects both a missing '=' and a leading '=' with an empty name.
                // Everything after the first '=' becomes the value, including any later '='.
                int eq = s.IndexOf('=');
                if (eq <= 0) { ed.WriteMessage("\nViết dạng tên=giá trị."); continue; }
                string key = s.Substring(0, eq).Trim();
                string val = s.Substring(eq + 1).Trim();
                // Names match case-insensitively and are stored under the dictionary's own
                // spelling. A numeric name whose value will not parse falls to the text check, and
                // ends in the "no such parameter" message if the name is not also a text key.
                // Example: "H=3,5" fails the invariant-culture parse, because ',' is not a decimal
                // point there.
                string kn = Defs.ProjectN.Keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
                string ks = Defs.ProjectS.Keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
                double v;
                if (kn != null && double.TryParse(val, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out v)) prj.N[kn] = v;
                else if (ks != null) prj.S[ks] = val;
                else ed.WriteMessage("\nKhông có thông số chung \"{0}\".", key);
            }
            Storage.Save(db, prj);
            ed.WriteMessage("\nĐã lưu thông số chung.");
        }
        /// <summary>
        /// kws is a space-separated keyword list shown with '/', def is the default keyword, and
        /// type maps the chosen keyword to an item type. With kws null there is no prompt and def
        /// itself is passed to NextName and NewItem as the type.
        /// </summary>
        internal static void ScriptAdd(string kws, string def, Func<string, string> type)
        {
            var doc = Doc; var db = doc.Database; var ed = doc.Editor;
            var prj = Cmds.Open(db);
            string t = def;
            if (kws != null)
            {
                var pk = new Autodesk.AutoCAD.EditorInput.PromptKeywordOptions("\nLoại cấu kiện [" + kws.Replace(' ', '/') + "] <" + def + ">: ", kws) { AllowNone = true };
                var r = ed.GetKeywords(pk);
                // A cancel leaves without any change; Enter (status None) takes def.
                if (r.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK && r.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.None) return;
                t = type(r.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK ? r.StringResult : def);
            }
            // The proposed name comes from NextName for the chosen type. An empty answer, or one
            // that Acad.SafeName reduces to empty, takes this default.
            string def2 = prj.NextName(t);
            var pn = ed.GetString(new Autodesk.AutoCAD.EditorInput.PromptStringOptions("\nTên <" + def2 + ">: ") { AllowSpaces = false });
            if (pn.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
            string name = Acad.SafeName(pn.StringResult); if (name == "") name = def2;
            // Duplicate names are rejected before an item is created, so nothing is added or
            // saved.
            if (prj.Find(name) != null) { ed.WriteMessage("\nĐã có cấu kiện tên {0}.", name); return; }
            var it = Project.NewItem(t, name);
            // Parameters are read with no template, so only keys that NewItem already put on the
            // item are accepted. SyncSpans runs before the item is added, selected and saved.
            ReadParams(ed, it, null);
            Calc.SyncSpans(it);
            prj.Items.Add(it); prj.Sel = it.Id;
            Storage.Save(db, prj);
            ed.WriteMessage("\nĐã thêm {0} {1}.", Defs.Label[t].ToLower(), name);
        }
        /// <summary>
        /// Loops over "name=value" tokens without spaces. "sl" sets a manual quantity. Other names
        /// resolve to a numeric key in P or a text key in T, looked up on it first and then on the
        /// template def. A token that fits nothing prints the item's P and T names and the loop
        /// continues.
        /// </summary>
        static void ReadParams(Autodesk.AutoCAD.EditorInput.Editor ed, Mong it, Mong def)
        {
            while (true)
            {
                var pr = ed.GetString(new Autodesk.AutoCAD.EditorInput.PromptStringOptions("\nThông số <tên=giá trị> (Enter: xong): ") { AllowSpaces = false });
                if (pr.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) break;
                if (pr.StringResult.Trim() == "") return;
                // More than one '=' gives kv.Length > 2, so every branch below fails and the token
                // is reported as not understood.
                var kv = pr.StringResult.Split('=');
                string key = kv[0].Trim();
                double v;
                // "sl" needs a parsed value of at least 1 and is rounded. Example: "SL=2.6" sets
                // Qty 3 and turns QtyAuto off, while "sl=0.5" fails here and falls through to the
                // normal key lookup.
                if (kv.Length == 2 && string.Equals(key, "sl", StringComparison.OrdinalIgnoreCase)
                    && double.TryParse(kv[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out v) && v >= 1)
                { it.Qty = (int)Math.Round(v); it.QtyAuto = false; continue; }
                // The text key is resolved before key is reassigned below, so it still uses the
                // typed name.
                string kt = it.T.Keys.FirstOrDefault(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase))
                            ?? (def != null ? def.T.Keys.FirstOrDefault(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase)) : null);
                string k0 = key;
                // An exact ContainsKey match is preferred, so of two keys that differ only by case
                // the one typed exactly wins; otherwise the first case-insensitive match is used.
                key = it.P.ContainsKey(k0) ? k0 :
                    it.P.Keys.FirstOrDefault(x => string.Equals(x, k0, StringComparison.OrdinalIgnoreCase));
                // Falling back to the template's keys lets a parameter the item does not carry yet
                // be added to it.
                if (key == null && def != null)
                    key = def.P.ContainsKey(k0) ? k0 :
                        def.P.Keys.FirstOrDefault(x => string.Equals(x, k0, StringComparison.OrdinalIgnoreCase));
                // A number is tried first. If the name resolves in P and the value parses, it is
                // stored there; otherwise a matching text key takes the value. Example: "mac=B20"
                // does not parse and goes to T if "mac" is a text key.
                if (kv.Length == 2 && key != null && double.TryParse(kv[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out v)) { it.P[key] = v; continue; }
                // Commas in text values become spaces before trimming.
                if (kv.Length == 2 && kt != null) { it.T[kt] = kv[1].Replace(',', ' ').Trim(); continue; }
                ed.WriteMessage("\nKhông hiểu \"{0}\" (các thông số: {1}).", pr.StringResult,
                    string.Join(", ", it.P.Keys.Concat(it.T.Keys)));
            }
        }

        // ========== SỬA (DÒNG LỆNH) ==========
        [Autodesk.AutoCAD.Runtime.CommandMethod("-SUACK")]
        public void SuaDongLenh()
        {
            // Edits an existing item by name. The name passes through Acad.SafeName just as when
            // adding, so the lookup finds names created by ScriptAdd.
            var doc = Doc; var db = doc.Database; var ed = doc.Editor;
            var prj = Cmds.Open(db);
            var pn = ed.GetString(new Autodesk.AutoCAD.EditorInput.PromptStringOptions("\nTên cấu kiện cần sửa: ") { AllowSpaces = false });
            if (pn.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
            // The "not found" message echoes the raw input, not the sanitized name.
            var it = prj.Find(Acad.SafeName(pn.StringResult));
            if (it == null) { ed.WriteMessage("\nKhông có cấu kiện tên {0}.", pn.StringResult); return; }
            // The mode scope follows the item's type: Ctx.Mode() for beams, BodyMode for body
            // types, Ctx.Mode(false) otherwise. A fresh item of the same type named "_" is only a
            // template, so keys missing from an older item can be added.
            using (Defs.IsBeam(it.Type) ? Ctx.Mode() : Defs.IsBody(it.Type) ? Ctx.BodyMode() : Ctx.Mode(false))
            {
                ReadParams(ed, it, Project.NewItem(it.Type, "_"));
                Calc.SyncSpans(it);
                Storage.Save(db, prj);
            }
            ed.WriteMessage("\nĐã sửa {0} {1}.", Defs.Label[it.Type].ToLower(), it.Name);
        }

        // ========== CHI TIẾT ==========
        static void Detail(string type)
        {
            // type null offers every body item, otherwise only items of that type. The selection
            // is saved before the point prompt, so cancelling the point still leaves it saved.
            using (Ctx.BodyMode())
            {
                var doc = Doc; var db = doc.Database; var ed = doc.Editor;
                var prj = Cmds.Open(db);
                string noun = type == null ? "cấu kiện thân" : Defs.Label[type].ToLower();
                var it = Cmds.AskItem(ed, prj, i => type == null ? Defs.IsBody(i.Type) : i.Type == type, "Vẽ chi tiết " + noun);
                if (it == null) return;
                prj.Sel = it.Id; Storage.Save(db, prj);
                var pp = ed.GetPoint("\nChọn góc trên bên trái để đặt bản vẽ chi tiết " + Defs.Label[it.Type].ToLower() + " " + it.Name + ": ");
                if (pp.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
                // The picked point is in UCS and is moved to WCS before drawing. Drawing errors
                // are shown and logged but not rethrown.
                try { Cmds.DrawDetail(db, prj, it, pp.Value.TransformBy(ed.CurrentUserCoordinateSystem)); ed.WriteMessage("\nĐã vẽ chi tiết {0} {1}.", Defs.Label[it.Type].ToLower(), it.Name); }
                catch (Exception ex) { ed.WriteMessage("\nLỗi vẽ chi tiết: " + ex.Message); RibbonUi.Log("Than CT: " + ex); }
            }
        }
        // Chi tiết từng loại cấu kiện thân, hoặc chọn trong tất cả cấu kiện thân.
        [Autodesk.AutoCAD.Runtime.CommandMethod("CTTH")]
        public void ChiTiet() { Detail(null); }
        /// <summary>
        /// Each of these commands fixes one type for Detail; CTTH passes null to choose among all
        /// body items.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("CTC")]
        public void CTC() { Detail("cot"); }
        [Autodesk.AutoCAD.Runtime.CommandMethod("CTS")]
        public void CTS() { Detail("san"); }
        [Autodesk.AutoCAD.Runtime.CommandMethod("CTV")]
        public void CTV() { Detail("vach"); }
        [Autodesk.AutoCAD.Runtime.CommandMethod("CTLT")]
        public void CTLT() { Detail("lanhto"); }
        [Autodesk.AutoCAD.Runtime.CommandMethod("CTOV")]
        public void CTOV() { Detail("ovang"); }
        [Autodesk.AutoCAD.Runtime.CommandMethod("CTTB")]
        public void CTTB() { Detail("thang"); }
        [Autodesk.AutoCAD.Runtime.CommandMethod("CTBE")]
        public void CTBE() { Detail("be"); }

        // ========== ĐẶT ==========
        public void Dat() { DatCot(); }
        [Autodesk.AutoCAD.Runtime.CommandMethod("DCOT")]
        public void DCOT() { DatCot(); }
        /// <summary>
        /// Defines the column's block once, then loops an insert jig. Xoay turns the next column by
        /// 90°, Giaotruc fills axis crossings, and Ketthuc or a cancel ends the loop. Each accepted
        /// click commits its own insert.
        /// </summary>
        static void DatCot()
        {
            using (Ctx.BodyMode())
            {
            var doc = Doc; var db = doc.Database; var ed = doc.Editor;
            var prj = Cmds.Open(db);
            var it = Cmds.AskItem(ed, prj, i => i.Type == "cot", "Đặt cột");
            if (it == null) return;
            prj.Sel = it.Id; Storage.Save(db, prj);
            Acad.LoadLinetypes(db);
            Autodesk.AutoCAD.DatabaseServices.ObjectId blk;
            using (var tx = db.TransactionManager.StartTransaction())
            {
                // Length 0 is passed for this point-placed item. The definition is committed in
                // its own transaction so the later insert transactions can use it by ObjectId.
                blk = Acad.DefineBlock(tx, db, Acad.BlockName(it), Views.Footprint(it, 0));
                tx.Commit();
            }
            double rot = 0; int n = 0;
            while (true)
            {
                // A new temporary reference is built for each pass to preview the current
                // rotation. It is never added to the database, and every path below disposes it.
                var br = new Autodesk.AutoCAD.DatabaseServices.BlockReference(Autodesk.AutoCAD.Geometry.Point3d.Origin, blk) { Rotation = rot };
                var jig = new InsertJig(br, "\nTâm cột " + it.Name + " [Xoay/Giaotruc/Ketthuc]: ",
                    "Xoay Giaotruc Ketthuc");
                var r = ed.Drag(jig);
                if (r.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.Keyword)
                {
                    br.Dispose();
                    // Rotation steps through 0, 90, 180, 270 and back to 0 degrees, since it is
                    // taken modulo 2π. Columns placed at axis crossings are added to n.
                    if (r.StringResult == "Xoay") { rot = (rot + Math.PI / 2) % (2 * Math.PI); ed.WriteMessage("\nGóc xoay: {0}°", Math.Round(rot * 180 / Math.PI)); }
                    else if (r.StringResult == "Giaotruc") { n += AtAxes(ed, db, blk, rot); }
                    else break;
                    continue;
                }
                // Any status other than OK or a keyword, such as a cancel, ends placement.
                if (r.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) { br.Dispose(); break; }
                // The jig position is read before the preview reference is disposed.
                var pos = jig.Pos; br.Dispose();
                using (var tx = db.TransactionManager.StartTransaction())
                {
                    Acad.Insert(tx, db, blk, pos, rot);
                    tx.Commit();
                }
                n++;
            }
            ed.WriteMessage("\nĐã đặt {0} cột {1}. Số lượng cột tự đếm theo bản vẽ.", n, it.Name);
            }
        }
        // Đặt cột tại các giao điểm trục: chọn các đường trục (lớp *TRUC*) rồi đặt tại mọi giao điểm.
        static int AtAxes(Autodesk.AutoCAD.EditorInput.Editor ed, Autodesk.AutoCAD.DatabaseServices.Database db, Autodesk.AutoCAD.DatabaseServices.ObjectId blk, double rot)
        {
            // Places the block at every crossing of selected LINE entities on layers matching
            // "*TRUC*". Crossings within 1 unit of one already found, or of an existing reference
            // of the same block, are skipped. The return value is the number inserted.
            ed.WriteMessage("\nChọn các đường trục (KC-TRUC / KT-TRUC): ");
            var sel = ed.GetSelection(new Autodesk.AutoCAD.EditorInput.SelectionFilter(new[] {
                new Autodesk.AutoCAD.DatabaseServices.TypedValue((int)Autodesk.AutoCAD.DatabaseServices.DxfCode.Start, "LINE"),
                new Autodesk.AutoCAD.DatabaseServices.TypedValue((int)Autodesk.AutoCAD.DatabaseServices.DxfCode.LayerName, "*TRUC*") }));
            if (sel.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return 0;
            var lines = new System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d[]>();
            var existing = new System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d>();
            using (var tx = db.TransactionManager.StartTransaction())
            {
                // The as-cast skips any selected object that does not open as a Line.
                foreach (var oid in sel.Value.GetObjectIds())
                {
                    var ln = tx.GetObject(oid, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Line;
                    if (ln != null) lines.Add(new[] { ln.StartPoint, ln.EndPoint });
                }
                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId e in Acad.ModelSpace(tx, db))
                {
                    // The class is checked before opening, so only block references are opened.
                    if (e.ObjectClass.DxfName != "INSERT") continue;
                    var br = tx.GetObject(e, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.BlockReference;
                    if (br != null && br.BlockTableRecord == blk) existing.Add(br.Position);
                }
                tx.Commit();
            }
            var pts = new System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d>();
            for (int i = 0; i < lines.Count; i++)
                for (int j = i + 1; j < lines.Count; j++)
                {
                    Autodesk.AutoCAD.Geometry.Point3d p;
                    if (!Cross(lines[i], lines[j], out p)) continue;
                    // Three axes meeting at one point give three pair crossings, but only the
                    // first is kept, so one column goes there.
                    if (pts.Any(q => q.DistanceTo(p) < 1.0) || existing.Any(q => q.DistanceTo(p) < 1.0)) continue;
                    pts.Add(p);
                }
            using (var tx = db.TransactionManager.StartTransaction())
            {
                foreach (var p in pts) Acad.Insert(tx, db, blk, p, rot);
                tx.Commit();
            }
            ed.WriteMessage("\nĐã đặt {0} cột tại giao trục (bỏ qua chỗ đã có cột).", pts.Count);
            return pts.Count;
        }
        // Giao điểm 2 đoạn (trong khoảng cả hai đoạn).
        static bool Cross(Autodesk.AutoCAD.Geometry.Point3d[] a, Autodesk.AutoCAD.Geometry.Point3d[] b, out Autodesk.AutoCAD.Geometry.Point3d p)
        {
            // Intersects two segments in XY, ignoring Z, and leaves p at the origin when there is
            // no crossing. den is the cross product of the two directions; near zero means
            // parallel or collinear, so overlapping collinear segments give no point.
            p = Autodesk.AutoCAD.Geometry.Point3d.Origin;
            double x1 = a[0].X, y1 = a[0].Y, x2 = a[1].X, y2 = a[1].Y, x3 = b[0].X, y3 = b[0].Y, x4 = b[1].X, y4 = b[1].Y;
            double den = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
            if (Math.Abs(den) < 1e-9) return false;
            // t runs along a and u along b, and both must lie in [0, 1] with 1e-6 slack so
            // touching endpoints count. Example: a (0,0)-(10,0) and b (5,-5)-(5,5) give den = 100,
            // t = 50/100 = 0.5, u = 0.5 and p = (5,0).
            double t = ((x1 - x3) * (y3 - y4) - (y1 - y3) * (x3 - x4)) / den;
            double u = -((x1 - x2) * (y1 - y3) - (y1 - y2) * (x1 - x3)) / den;
            if (t < -1e-6 || t > 1 + 1e-6 || u < -1e-6 || u > 1 + 1e-6) return false;
            // The crossing is rebuilt from a's parameter, with Z forced to 0.
            p = new Autodesk.AutoCAD.Geometry.Point3d(x1 + t * (x2 - x1), y1 + t * (y2 - y1), 0);
            return true;
        }
        /// <summary>
        /// Linear items are placed with DatDoan, one segment per pair of clicks.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("DVACH")]
        public void DVACH() { DatDoan("vach"); }
        [Autodesk.AutoCAD.Runtime.CommandMethod("DLT")]
        public void DLT() { DatDoan("lanhto"); }
        [Autodesk.AutoCAD.Runtime.CommandMethod("DOVA")]
        public void DOVA() { DatDoan("ovang"); }

        [Autodesk.AutoCAD.Runtime.CommandMethod("DSAN")]
        public void DSAN() { DatSan(); }

        [Autodesk.AutoCAD.Runtime.CommandMethod("DTB")]
        public void DTB() { DatThang("thang"); }
        [Autodesk.AutoCAD.Runtime.CommandMethod("DBE")]
        public void DBE() { DatThang("be"); }

        // Đặt cấu kiện theo loại: cột/sàn/thang/bể chọn theo cấu kiện;
        // loại đoạn thì đặt thẳng vào bản vẽ.
        static void DatFor(string type)
        {
            // Dispatches placement by type; a type that matches no branch and is not linear does
            // nothing.
            if (type == "cot") DatCot();
            else if (type == "san") DatSan();
            else if (type == "thang" || type == "be") DatThang(type);
            else if (Defs.IsLinear(type)) DatDoan(type);
        }

        /// <summary>
        /// For linear items, each pair of clicks makes one segment. The length is rounded to whole
        /// units and segments under 100 are rejected. The block name depends on the item and the
        /// rounded length, and the block is inserted at the midpoint, turned to the segment's
        /// direction.
        /// </summary>
        static void DatDoan(string type)
        {
            using (Ctx.BodyMode())
            {
                var doc = Doc; var db = doc.Database; var ed = doc.Editor;
                var prj = Cmds.Open(db);
                string noun = Defs.Label[type].ToLower();
                var it = Cmds.AskItem(ed, prj, i => i.Type == type, "Đặt " + noun);
                if (it == null) return;
                prj.Sel = it.Id; Storage.Save(db, prj);
                Acad.LoadLinetypes(db);
                string p1Msg = type == "lanhto" ? "Mép ô cửa thứ nhất"
                    : type == "ovang" ? "Điểm đầu ô văng (dọc mép tường, vươn ra bên phải hướng bấm)"
                    : "Điểm đầu vách (tim)";
                string p2Msg = type == "lanhto" ? "Mép ô cửa thứ hai" : "Điểm cuối";
                int n = 0;
                while (true)
                {
                    // AllowNone lets Enter end the loop; the second prompt draws a rubber band
                    // from the first point.
                    var po = new Autodesk.AutoCAD.EditorInput.PromptPointOptions("\n" + p1Msg + " — " + noun + " " + it.Name + " (Enter để kết thúc): ") { AllowNone = true };
                    var p1 = ed.GetPoint(po);
                    if (p1.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) break;
                    var po2 = new Autodesk.AutoCAD.EditorInput.PromptPointOptions("\n" + p2Msg + ": "); po2.UseBasePoint = true; po2.BasePoint = p1.Value;
                    var p2 = ed.GetPoint(po2);
                    if (p2.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) break;
                    // Points from GetPoint are in UCS and are moved to WCS before measuring.
                    // Example: a (0,0), b (3000,4000) give L = 5000, ang ≈ 0.927 rad and an insert
                    // at (1500,2000).
                    var a = p1.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                    var b = p2.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                    double L = Math.Round(a.DistanceTo(b));
                    // A short segment only prints a message and asks again; the command continues.
                    if (L < 100) { ed.WriteMessage("\nĐoạn quá ngắn."); continue; }
                    double ang = Math.Atan2(b.Y - a.Y, b.X - a.X);
                    using (var tx = db.TransactionManager.StartTransaction())
                    {
                        var blk = Acad.DefineBlock(tx, db, Acad.StripBlockName(it, L), Views.Footprint(it, L));
                        Acad.Insert(tx, db, blk, new Autodesk.AutoCAD.Geometry.Point3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, 0), ang);
                        tx.Commit();
                    }
                    n++;
                    ed.WriteMessage("\n{0} {1} thứ {2}: L = {3} mm.", Defs.Label[type], it.Name, n, L);
                }
                if (n > 0) ed.WriteMessage("\nĐã đặt {0} {1} {2}. Khối lượng, chi tiết lấy theo chiều dài trên bản vẽ.", n, noun, it.Name);
            }
        }

        public void ChiTietNhieu() { Many(); }
        [Autodesk.AutoCAD.Runtime.CommandMethod("CTNT")]
        public void CTNT() { Many(); }
        /// <summary>
        /// Picks several body items with Cmds.AskMany and draws them all through Cmds.DrawMany.
        /// </summary>
        static void Many()
        {
            using (Ctx.BodyMode())
            {
                var doc = Doc; var db = doc.Database; var ed = doc.Editor;
                var prj = Cmds.Open(db);
                Cmds.DrawMany(doc, prj, Cmds.AskMany(ed, prj, i => Defs.IsBody(i.Type), "cấu kiện thân"));
            }
        }
        /// <summary>
        /// Each QL command opens the manager on one body type, creating a first item of that type
        /// if none exists.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("QLS")]
        public void QLS() { Manage("san"); }
        [Autodesk.AutoCAD.Runtime.CommandMethod("QLV")]
        public void QLV() { Manage("vach"); }
        [Autodesk.AutoCAD.Runtime.CommandMethod("QLBE")]
        public void QLBE() { Manage("be"); }
        [Autodesk.AutoCAD.Runtime.CommandMethod("QLLT")]
        public void QLLT() { Manage("lanhto"); }
        [Autodesk.AutoCAD.Runtime.CommandMethod("QLOV")]
        public void QLOV() { Manage("ovang"); }
        [Autodesk.AutoCAD.Runtime.CommandMethod("QLTB")]
        public void QLTB() { Manage("thang"); }
        /// <summary>
        /// A keyword that matches none of the listed names maps to "don". No mode scope is opened
        /// around this call.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("-QLM")] public void ThemMongDongLenh() {
            ScriptAdd("Don Bang Coc Giang Cocbt", "Don", k => k == "Bang" ? "bang" : k == "Coc" ? "coc" : k == "Giang" ? "giang" : k == "Cocbt" ? "cocbt" : "don"); }
        [Autodesk.AutoCAD.Runtime.CommandMethod("-QLD")] public void ThemDamDongLenh() {
            // The beam mode wraps the add; passing null keywords skips the type prompt, so the
            // item is always a "dam".
            using (Ctx.Mode()) { ScriptAdd(null, "dam", k => "dam"); } }
        [Autodesk.AutoCAD.Runtime.CommandMethod("-QLTH")] public void ThemDongLenh()
        {
            // The using covers only the single ScriptAdd call; the keyword mapping falls back to
            // "cot".
            using (Ctx.BodyMode())
            ScriptAdd("Cot San Vach Lanhto Ovang Thang Be", "Cot", k =>
                k == "San" ? "san" : k == "Vach" ? "vach" : k == "Lanhto" ? "lanhto" : k == "Ovang" ? "ovang" : k == "Thang" ? "thang" : k == "Be" ? "be" : "cot");
        }

        // Sàn: đặt ô sàn trong bản vẽ (chọn hai điểm góc hoặc theo giao trục);
        // sàn công xôn đặt theo từng đoạn trục gối.
        static void DatSan()
        {
            // Places slab panels. A kieu 2 slab is placed as strips along picked support lines;
            // any other slab is placed by two UCS corners, or over a whole axis grid with the
            // Giaotruc keyword. Every panel goes through PlacePanels.
            using (Ctx.BodyMode())
            {
            var doc = Doc; var db = doc.Database; var ed = doc.Editor;
            var prj = Cmds.Open(db);
            var it = Cmds.AskItem(ed, prj, i => i.Type == "san", "Đặt sàn");
            if (it == null) return;
            prj.Sel = it.Id; Storage.Save(db, prj);
            Acad.LoadLinetypes(db);
            int n = 0;
            if (it.P["kieu"] == 2)  // công xôn: từng dải sàn chìa theo từng đoạn trục gối
            {
                while (true)
                {
                    var po = new Autodesk.AutoCAD.EditorInput.PromptPointOptions("\nĐiểm đầu trục gối sàn công xôn " + it.Name + " (sàn vươn ra bên phải hướng bấm, Enter để kết thúc): ") { AllowNone = true };
                    var p1 = ed.GetPoint(po);
                    if (p1.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) break;
                    var po2 = new Autodesk.AutoCAD.EditorInput.PromptPointOptions("\nĐiểm cuối trục gối: "); po2.UseBasePoint = true; po2.BasePoint = p1.Value;
                    var p2 = ed.GetPoint(po2);
                    if (p2.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) break;
                    var a = p1.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                    var b = p2.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                    double L = Math.Round(a.DistanceTo(b));
                    // Segments under 300 are rejected here, the same minimum PlacePanels applies
                    // to both panel sides.
                    if (L < 300) { ed.WriteMessage("\nĐoạn quá ngắn."); continue; }
                    // Cell layout is {centre X, centre Y, size along local x, size along local y,
                    // rotation}. Here local x takes the item's Lx, local y the support length, and
                    // the rotation follows the support line.
                    n += PlacePanels(db, it, new System.Collections.Generic.List<double[]> {
                        new[] { (a.X + b.X) / 2, (a.Y + b.Y) / 2, it.P["Lx"], L, Math.Atan2(b.Y - a.Y, b.X - a.X) } });
                }
                ed.WriteMessage("\nĐã đặt {0} sàn công xôn {1}.", n, it.Name);
                return;
            }
            // Mọi sàn khác: mỗi ô đặt qua hai điểm góc chéo theo hệ toạ độ hiện tại.
            while (true)
            {
                var po = new Autodesk.AutoCAD.EditorInput.PromptPointOptions("\nGóc thứ nhất ô sàn " + it.Name + " (giao trục) [Giaotruc] <Enter: kết thúc>: ", "Giaotruc");
                po.AllowNone = true;
                var p1 = ed.GetPoint(po);
                // The keyword fills grid cells through SanGiaoTruc and then asks for a corner
                // again.
                if (p1.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.Keyword) { n += SanGiaoTruc(ed, db, it); continue; }
                if (p1.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) break;
                var p2 = ed.GetCorner("\nGóc đối diện: ", p1.Value);
                if (p2.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) break;
                // CurrentUserCoordinateSystem maps UCS to WCS. Sizes come from UCS differences, so
                // the panel aligns with UCS X, and its rotation is the WCS angle of that axis.
                // Example: a UCS turned 30° with corners (0,0) and (4000,3000) gives a 4000×3000
                // panel at rotation 30°.
                var w2u = ed.CurrentUserCoordinateSystem; // UCS → WCS (điểm ta nhận từ Editor nằm trong UCS)
                var ux = Autodesk.AutoCAD.Geometry.Vector3d.XAxis.TransformBy(w2u); // phương trục X của ô theo WCS
                var a = p1.Value; var b = p2.Value;
                // The midpoint is built in UCS with Z set to 0 and only then moved to WCS.
                var mid = new Autodesk.AutoCAD.Geometry.Point3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, 0).TransformBy(w2u);
                n += PlacePanels(db, it, new System.Collections.Generic.List<double[]> {
                    new[] { mid.X, mid.Y, Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y), Math.Atan2(ux.Y, ux.X) } });
            }
            ed.WriteMessage("\nĐã đặt {0} ô sàn {1}. Khối lượng tính theo nhịp từng ô; chi tiết vẽ theo nhịp gặp nhiều nhất.", n, it.Name);
            }
        }
        // Sàn cả khung trục: chọn các trục bao toàn bộ các ô sàn → đặt 1 ô sàn tại mọi ô lưới trục chưa có sàn.
        static int SanGiaoTruc(Autodesk.AutoCAD.EditorInput.Editor ed, Autodesk.AutoCAD.DatabaseServices.Database db, Mong it)
        {
            // Places one panel in each cell of a grid of selected axis lines. Only lines longer
            // than 1 are used, and at least 4 are needed. The direction, positions and cells are
            // derived below, and PlacePanels skips cells already filled.
            ed.WriteMessage("\nChọn các đường trục (KC-TRUC / KT-TRUC) bao các ô sàn: ");
            var sel = ed.GetSelection(new Autodesk.AutoCAD.EditorInput.SelectionFilter(new[] {
                new Autodesk.AutoCAD.DatabaseServices.TypedValue((int)Autodesk.AutoCAD.DatabaseServices.DxfCode.Start, "LINE"),
                new Autodesk.AutoCAD.DatabaseServices.TypedValue((int)Autodesk.AutoCAD.DatabaseServices.DxfCode.LayerName, "*TRUC*") }));
            if (sel.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return 0;
            var lines = new System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d[]>();
            using (var tx = db.TransactionManager.StartTransaction())
            {
                foreach (var oid in sel.Value.GetObjectIds())
                {
                    var ln = tx.GetObject(oid, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Line;
                    if (ln != null && ln.Length > 1) lines.Add(new[] { ln.StartPoint, ln.EndPoint });
                }
                tx.Commit();
            }
            if (lines.Count < 4) { ed.WriteMessage("\nCần ít nhất 2 trục mỗi phương."); return 0; }
            // angOf folds a direction into [0, π), so a line drawn right to left counts the same
            // as left to right. diff is the smaller angle between two such directions: diff(179°,
            // 1°) = min(178°, 2°) = 2°.
            Func<Autodesk.AutoCAD.Geometry.Point3d[], double> angOf = g =>
            { double z = Math.Atan2(g[1].Y - g[0].Y, g[1].X - g[0].X) % Math.PI; return z < 0 ? z + Math.PI : z; };
            Func<double, double, double> diff = (x, y) => { double q = Math.Abs(x - y) % Math.PI; return Math.Min(q, Math.PI - q); };
            // The grid direction is the line angle closest to horizontal. Example: lines at 178°
            // and 88° are 2° and 88° from horizontal, so th = 178°, which the next step turns into
            // -2°.
            double th = lines.Select(angOf).OrderBy(v => Math.Min(v, Math.PI - v)).First();
            if (th > Math.PI / 2) th -= Math.PI; // đưa góc phương lưới về gần 0
            // (ux, uy) runs along the grid and (vx, vy) across it; lines more than 1° off either
            // direction are ignored.
            double ux = Math.Cos(th), uy = Math.Sin(th), vx = -uy, vy = ux, tol = 1 * Math.PI / 180;
            // vị trí các trục mỗi phương theo hệ (u, v) của lưới
            var xs = new System.Collections.Generic.List<double>();
            var ys = new System.Collections.Generic.List<double>();
            foreach (var g in lines)
            {
                double ga = angOf(g);
                // A line along u adds its across position (v) to ys, and a line along v adds its u
                // position to xs. Rounding to 0.1 lets Distinct merge repeated axes.
                if (diff(ga, th) < tol) ys.Add(Math.Round(g[0].X * vx + g[0].Y * vy, 1));
                else if (diff(ga, th + Math.PI / 2) < tol) xs.Add(Math.Round(g[0].X * ux + g[0].Y * uy, 1));
            }
            xs = xs.Distinct().OrderBy(v => v).ToList();
            ys = ys.Distinct().OrderBy(v => v).ToList();
            var cells = new System.Collections.Generic.List<double[]>();
            // Cells lie between consecutive positions, and the centre is converted back to world
            // as cu·u + cv·v. Example: th = 0, xs {0, 6000}, ys {0, 4000} give one 6000×4000 cell
            // centred at (3000, 2000).
            for (int i = 0; i + 1 < xs.Count; i++)
                for (int j = 0; j + 1 < ys.Count; j++)
                {
                    double lx = xs[i + 1] - xs[i], ly = ys[j + 1] - ys[j];
                    // Gaps under 500 in either direction, such as two close parallel lines,
                    // produce no cell.
                    if (lx < 500 || ly < 500) continue;
                    double cu = (xs[i] + xs[i + 1]) / 2, cv = (ys[j] + ys[j + 1]) / 2;
                    cells.Add(new[] { cu * ux + cv * vx, cu * uy + cv * vy, lx, ly, th });
                }
            if (cells.Count == 0) { ed.WriteMessage("\nKhông có ô lưới nào (cần ≥ 2 trục mỗi phương, hai phương vuông góc)."); return 0; }
            int added = PlacePanels(db, it, cells);
            // The grid angle is mentioned only when it is more than 1° from zero.
            ed.WriteMessage("\nĐã đặt {0}/{1} ô (bỏ qua ô đã có sàn {2}){3}.", added, cells.Count, it.Name,
                Math.Abs(th) > tol ? ", lưới xoay " + Math.Round(th * 180 / Math.PI, 1) + "°" : "");
            return added;
        }
        // Sàn tự động: chọn vùng mặt bằng kết cấu (trục + dầm) → ô sàn theo các vùng kín dầm
        // (chưa có dầm thì theo ô lưới trục); mỗi cỡ ô một loại sàn.
        [Autodesk.AutoCAD.Runtime.CommandMethod("SANTD", Autodesk.AutoCAD.Runtime.CommandFlags.UsePickSet)]
        public void SanTuDong()
        {
            // Automatic slabs. Collects placed beams and axis lines in the selection, finds the
            // regions closed by beams (or the axis cells when no beams are placed), drops regions
            // that already hold a panel, and groups the rest by size. Each size reuses or creates
            // a slab item before placing its panels.
            using (Ctx.BodyMode())
            {
            var doc = Doc; var db = doc.Database; var ed = doc.Editor;
            var prj = Cmds.Open(db);
            ed.WriteMessage("\nChọn vùng mặt bằng kết cấu (các trục và dầm bao các ô sàn; Enter = cả bản vẽ): ");
            var sel = ed.GetSelection();
            // An Error status from the selection prompt switches to SelectAll over the whole
            // drawing; any other non-OK status ends the command.
            if (sel.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.Error) sel = ed.SelectAll();
            if (sel.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
            var sel_ids = new System.Collections.Generic.HashSet<Autodesk.AutoCAD.DatabaseServices.ObjectId>(sel.Value.GetObjectIds());
            // The template slab is the current item if it is a non-cantilever slab (kieu < 2),
            // otherwise the first such slab. It may be null, in which case thickness defaults to
            // 100.
            var it = (prj.Current != null && prj.Current.Type == "san" && prj.Current.P["kieu"] < 2 ? prj.Current : null)
                   ?? prj.Items.FirstOrDefault(i => i.Type == "san" && i.P["kieu"] < 2);
            var dp = new Autodesk.AutoCAD.EditorInput.PromptDistanceOptions("\nChiều dày sàn <" + Calc.I(it != null ? it.P["t"] : 100) + ">: ")
            { AllowNone = true, AllowNegative = false, AllowZero = false };
            var dr = ed.GetDistance(dp);
            if (dr.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK && dr.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.None) return;
            // A typed distance is rounded; Enter (None) keeps the default thickness.
            double th = dr.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK ? Math.Round(dr.Value) : (it != null ? it.P["t"] : 100);

            var edges = new System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d[]>();
            var dy = new System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d[]>(); // đoạn dầm theo WCS (tự nhận ô sàn)
            var panels = new System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d>();
            System.Collections.Generic.Dictionary<string, int> q;
            System.Collections.Generic.List<StripInst> seg;
            // Placements are counted only over the selection. Each joined beam body that is
            // selected and has spans becomes one world segment along its own axis at offset 0,
            // from the smaller of 0 and G.xs to the larger of S.L and G.xe.
            Acad.CountPlacements(db, prj, out q, out seg, sel_ids);
            foreach (var by in BeamJoin.Bodies(prj, seg.Where(s => s.Sel && s.Spans != null).ToList()))
            {
                double x0, y0, x9, y9;
                by.World(Math.Min(0, by.G.xs), 0, out x0, out y0);
                by.World(Math.Max(by.S.L, by.G.xe), 0, out x9, out y9);
                dy.Add(new[] { new Autodesk.AutoCAD.Geometry.Point3d(x0, y0, 0), new Autodesk.AutoCAD.Geometry.Point3d(x9, y9, 0) });
            }
            // These panel block prefixes, one per slab item, are built the same way PlacePanels
            // builds its prefix, so a panel of any slab item blocks a new region.
            var flatNames = prj.Items.Where(i => i.Type == "san").Select(i => ("DALMERIX_" + Acad.SafeName(i.Name) + "_P").ToUpperInvariant()).ToList();
            using (var tx = db.TransactionManager.StartTransaction())
            {
                foreach (var oid in sel_ids)
                {
                    var ln = tx.GetObject(oid, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Line;
                    // Axis lines are taken only from the selection, by a case-insensitive "TRUC"
                    // in the layer name.
                    if (ln != null && ln.Length > 1 && ln.Layer.ToUpperInvariant().Contains("TRUC")) edges.Add(new[] { ln.StartPoint, ln.EndPoint });
                }
                // Existing panels are searched in all of model space, not just the selection.
                foreach (var oid in Acad.ModelSpace(tx, db))
                {
                    if (oid.ObjectClass.DxfName != "INSERT") continue;
                    var br = tx.GetObject(oid, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.BlockReference;
                    if (br == null) continue;
                    var br2 = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tx.GetObject(br.BlockTableRecord, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    string bn = br2.Name.ToUpperInvariant();
                    if (flatNames.Any(f => bn.StartsWith(f))) panels.Add(br.Position);
                }
                tx.Commit();
            }
            // Beams close the regions when any exist, otherwise axes do, while all lines of both
            // kinds give the grid positions.
            var gridEdges = dy.Count > 0 ? dy : edges;
            if (gridEdges.Count < 4) { ed.WriteMessage("\nKhông thấy đủ trục / dầm trong vùng chọn (cần ít nhất 2 trục mỗi phương)."); return; }
            ed.WriteMessage(dy.Count > 0 ? "\nNhận {0} dầm: ô sàn theo các vùng kín dầm." : "\nChưa có dầm đặt bằng lệnh DD: ô sàn theo ô lưới trục ({0} trục).", gridEdges.Count);
            string skip;
            var cells = SlabCells(edges.Concat(dy).ToList(), gridEdges, out skip)
                .Where(c => !panels.Any(q2 => Math.Abs(q2.X - c[0]) < 50 && Math.Abs(q2.Y - c[1]) < 50)).ToList();
            if (cells.Count == 0) { ed.WriteMessage("\nKhông có ô sàn mới nào{0}.", skip); return; }
            // Gom theo kích thước ô (làm tròn 10 mm): mỗi cỡ ô một loại sàn.
            var made = new System.Collections.Generic.List<string>();
            var madeQty = new System.Collections.Generic.List<string>();
            int added = 0;
            // The group key is short side by long side, rounded to 10. Example: 5995×3004 and
            // 3000×6000 both key as "3000x6000" (599.5 rounds to even, 600). The largest groups
            // come first, so they take the first new names.
            foreach (var g in cells.GroupBy(c2 => Math.Round(Math.Min(c2[2], c2[3]) / 10) * 10 + "x" + Math.Round(Math.Max(c2[2], c2[3]) / 10) * 10)
                                  .OrderByDescending(g2 => g2.Count()))
            {
                double shortSide = Math.Round(Math.Min(g.First()[2], g.First()[3]) / 10) * 10;
                double longSide = Math.Round(Math.Max(g.First()[2], g.First()[3]) / 10) * 10;
                // Reuse needs a non-cantilever slab whose thickness is within 1 and whose short
                // and long sides are within 11 of the group's, whichever of Lx or Ly holds each.
                var sl = prj.Items.FirstOrDefault(i => i.Type == "san" && i.P["kieu"] < 2 && Math.Abs(i.P["t"] - th) < 1
                    && Math.Abs(Math.Min(i.P["Lx"], i.P["Ly"]) - shortSide) < 11 && Math.Abs(Math.Max(i.P["Lx"], i.P["Ly"]) - longSide) < 11);
                if (sl == null)
                {
                    sl = Project.NewItem("san", prj.NextName("san"));
                    // A new slab copies every parameter of the template, then takes the thickness,
                    // Lx = short side and Ly = long side. kieu is 1 when long/short ≥ 2 (3000×6000
                    // gives 1) and 0 otherwise, and its quantity is left to the drawing count.
                    if (it != null) foreach (var kv in it.P) sl.P[kv.Key] = kv.Value;
                    sl.P["t"] = th; sl.P["Lx"] = shortSide; sl.P["Ly"] = longSide;
                    sl.P["kieu"] = longSide / shortSide >= 2 ? 1 : 0;
                    sl.QtyAuto = true; sl.Qty = 0; // số lượng = số ô vẽ trong bản vẽ
                    prj.Items.Add(sl); made.Add(sl.Name);
                }
                // Ô có cạnh ngắn khác phương với Lx của loại sàn thì đổi cạnh và xoay 90°.
                bool xShortItem = sl.P["Lx"] <= sl.P["Ly"];
                var gCells = g.Select(c => c[2] <= c[3] != xShortItem ? new[] { c[0], c[1], c[3], c[2], c[4] + Math.PI / 2 } : c).ToList();
                int nGrp = PlacePanels(db, sl, gCells);
                added += nGrp;
                madeQty.Add(sl.Name + " (" + Calc.I(shortSide) + "x" + Calc.I(longSide) + ") × " + nGrp);
            }
            // One save after all groups persists every slab item created above.
            Storage.Save(db, prj);
            ed.WriteMessage("\nĐã vẽ {0} ô sàn dày {1}: {2}.{3}{4}", added, Calc.I(th), string.Join(", ", madeQty),
                made.Count > 0 ? " Loại sàn mới: " + string.Join(", ", made) + " (sửa thép trong QLS)." : "", skip);
            }
        }
        // Chia mặt bằng thành các vùng kín dầm theo lưới trục: vùng có mép hở thì bỏ qua
        // (thiếu dầm bao), vùng không phải chữ nhật thì bỏ qua.
        static System.Collections.Generic.List<double[]> SlabCells(
            System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d[]> coords,
            System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d[]> edges, out string skip)
        {
            // coords supply the grid positions in each direction, and edges are the segments that
            // must close each cell side. Neighbouring cells with no closing segment between them
            // are joined with union-find. A joined region touching the grid border through a
            // missing side is open and skipped, as is one that is not rectangular. The rest come
            // back as {cx, cy, lx, ly, th}.
            var cells = new System.Collections.Generic.List<double[]>(); skip = "";
            Func<Autodesk.AutoCAD.Geometry.Point3d[], double> angOf = g =>
            { double z = Math.Atan2(g[1].Y - g[0].Y, g[1].X - g[0].X) % Math.PI; return z < 0 ? z + Math.PI : z; };
            Func<double, double, double> diff = (x, y) => { double q = Math.Abs(x - y) % Math.PI; return Math.Min(q, Math.PI - q); };
            // Phương lưới lấy theo các đường bao (dầm hoặc trục).
            double th = edges.Select(angOf).OrderBy(v => Math.Min(v, Math.PI - v)).First();
            if (th > Math.PI / 2) th -= Math.PI; // đưa góc phương lưới về gần 0
            double ux = Math.Cos(th), uy = Math.Sin(th), vx = -uy, vy = ux, tol = 1 * Math.PI / 180;

            // Mỗi đường theo một phương: { vị trí theo phương vuông góc, đầu, cuối theo phương dọc }.
            Func<System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d[]>, bool, System.Collections.Generic.List<double[]>> axes =
                (L, alongU) => L.Where(g => diff(angOf(g), alongU ? th : th + Math.PI / 2) < tol)
                 .Select(g => { double au = g[0].X * ux + g[0].Y * uy, av = g[0].X * vx + g[0].Y * vy,
                                bu = g[1].X * ux + g[1].Y * uy, bv = g[1].X * vx + g[1].Y * vy;
                    return alongU ? new[] { (av + bv) / 2, Math.Min(au, bu), Math.Max(au, bu) }
                                  : new[] { (au + bu) / 2, Math.Min(av, bv), Math.Max(av, bv) }; })
                 .ToList();
            // Sorted values are kept only if more than 30 past the last kept one. Example: 0, 20,
            // 45, 6000 give 0, 45, 6000, since 20 merges into 0 but 45 is 45 past it.
            Func<System.Collections.Generic.IEnumerable<double>, System.Collections.Generic.List<double>> pos = vs =>
            { var r = new System.Collections.Generic.List<double>(); foreach (var v in vs.OrderBy(v => v))
                    if (r.Count == 0 || v - r[r.Count - 1] > 30) r.Add(v); return r; };
            // xs are the u positions of lines running along v; ys are the v positions of lines
            // running along u.
            var xs = pos(axes(coords, false).Select(s => s[0]));
            var ys = pos(axes(coords, true).Select(s => s[0]));
            if (xs.Count < 2 || ys.Count < 2)
            {
                skip = " (cần ít nhất 2 trục / dầm mỗi phương, hai phương vuông góc)";
                return cells;
            }

            // dx holds closing segments between columns of cells, dy those between rows.
            var dx = axes(edges, false); var dy = axes(edges, true);
            // Cạnh ô có dầm phủ kín từ a đến b tại vị trí c.
            Func<System.Collections.Generic.List<double[]>, double, double, double, bool> wallFree =
                (S, c, a, b) => { double q = a + 50; foreach (var s in S.Where(s => Math.Abs(s[0] - c) < 40 && s[2] > a && s[1] < b).OrderBy(s => s[1]))
                    { if (s[1] > q) return false; q = Math.Max(q, s[2]); } return q >= b - 50; };
            // Cell (i, j) has index i·ny + j.
            int nx = xs.Count - 1, ny = ys.Count - 1, N = nx * ny;
            // Ô liền nhau không có dầm ngăn thì gộp thành một vùng; ô ở mép lưới thiếu dầm bao là vùng hở.
            var par = System.Linq.Enumerable.Range(0, N).ToArray();
            var open = new bool[N];
            Func<int, int> find = null; find = i => par[i] != i ? par[i] = find(par[i]) : i;
            for (int i = 0; i < nx; i++) for (int j = 0; j < ny; j++)
            {
                int c = i * ny + j;
                // An uncovered west side marks the first column open, or else joins the cell to
                // its western neighbour. The east side is tested only in the last column, since
                // inside the grid it is the next column's west side. Rows are handled the same
                // way.
                if (!wallFree(dx, xs[i], ys[j], ys[j + 1])) { if (i == 0) open[c] = true; else par[find(c)] = find((i - 1) * ny + j); }
                if (i == nx - 1 && !wallFree(dx, xs[i + 1], ys[j], ys[j + 1])) open[c] = true;
                if (!wallFree(dy, ys[j], xs[i], xs[i + 1])) { if (j == 0) open[c] = true; else par[find(c)] = find(i * ny + j - 1); }
                if (j == ny - 1 && !wallFree(dy, ys[j + 1], xs[i], xs[i + 1])) open[c] = true;
            }
            int skipHole = 0, skipOdd = 0;
            // Cells are grouped by their root, one group per joined region.
            foreach (var g in Enumerable.Range(0, N).GroupBy(i => find(i)))
            {
                var comp = g.ToList();
                if (comp.Any(c => open[c])) { skipHole++; continue; }
                // Because the cells are distinct, the region is a rectangle exactly when its count
                // equals its bounding box area. An L of 3 cells has a 2×2 box of 4 and is skipped
                // as odd.
                int i0 = comp.Min(c => c / ny), i1 = comp.Max(c => c / ny), j0 = comp.Min(c => c % ny), j1 = comp.Max(c => c % ny);
                if (comp.Count != (i1 - i0 + 1) * (j1 - j0 + 1)) { skipOdd++; continue; }
                // Region sizes run between its outer positions; two cells joined across xs 0,
                // 3000, 6000 give lx = 6000.
                double lx = xs[i1 + 1] - xs[i0], ly = ys[j1 + 1] - ys[j0];
                // Regions under 500 on a side are dropped without being counted as skipped.
                if (lx < 500 || ly < 500) continue;
                double cu = (xs[i0] + xs[i1 + 1]) / 2, cv = (ys[j0] + ys[j1 + 1]) / 2;
                cells.Add(new[] { cu * ux + cv * vx, cu * uy + cv * vy, lx, ly, th });
            }
            if (skipHole + skipOdd > 0) skip = "; bỏ qua " + (skipHole > 0 ? skipHole + " vùng hở (thiếu dầm bao)" : "")
                + (skipHole > 0 && skipOdd > 0 ? ", " : "") + (skipOdd > 0 ? skipOdd + " vùng không chữ nhật (vẽ tay bằng DSAN)" : "");
            return cells;
        }
        // Đặt nhiều ô sàn cùng cỡ/loại, bỏ qua ô đã có sàn tại đó; trả về số ô vừa đặt.
        static int PlacePanels(Autodesk.AutoCAD.DatabaseServices.Database db, Mong it, System.Collections.Generic.List<double[]> cells)
        {
            // Collects the insertion points of panel references of this item, found by block-name
            // prefix, then places the cells in one transaction. Sizes are rounded, cells under 300
            // on a side are skipped, and the block is defined per item and size.
            var existing = new System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d>();
            string pref = ("DALMERIX_" + Acad.SafeName(it.Name) + "_P").ToUpperInvariant();
            int added = 0;
            using (var tx = db.TransactionManager.StartTransaction())
            {
                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId oid in Acad.ModelSpace(tx, db))
                {
                    if (oid.ObjectClass.DxfName != "INSERT") continue;
                    var br = tx.GetObject(oid, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.BlockReference;
                    if (br == null) continue;
                    var btr = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tx.GetObject(br.BlockTableRecord, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    if (btr.Name.ToUpperInvariant().StartsWith(pref)) existing.Add(br.Position);
                }
                foreach (var c in cells)
                {
                    double lx = Math.Round(c[2]), ly = Math.Round(c[3]);
                    if (lx < 300 || ly < 300) continue;
                    var at = new Autodesk.AutoCAD.Geometry.Point3d(c[0], c[1], 0);
                    // A cell within 1 unit of an existing or just placed panel is skipped.
                    if (existing.Any(q => q.DistanceTo(at) < 1)) continue;
                    var blk = Acad.DefineBlock(tx, db, Acad.PanelBlockName(it, lx, ly), Views.Footprint(Acad.WithPanel(it, lx, ly), 0));
                    Acad.Insert(tx, db, blk, at, c[4]);
                    // Recording each new point also stops duplicate cells within the same batch.
                    added++; existing.Add(at);
                }
                tx.Commit();
            }
            return added;
        }

        /// <summary>
        /// Places stairs or tanks like DatCot but without axis placement: one block per item,
        /// rotated in 90° steps, one committed insert per click.
        /// </summary>
        static void DatThang(string type)
        {
            bool be = type == "be"; string noun = be ? "bể" : "thang";
            using (Ctx.BodyMode())
            {
            var doc = Doc; var db = doc.Database; var ed = doc.Editor;
            var prj = Cmds.Open(db);
            var it = Cmds.AskItem(ed, prj, i => i.Type == type, "Đặt " + noun);
            if (it == null) return;
            prj.Sel = it.Id; Storage.Save(db, prj);
            Acad.LoadLinetypes(db);
            Autodesk.AutoCAD.DatabaseServices.ObjectId blk;
            using (var tx = db.TransactionManager.StartTransaction())
            {
                blk = Acad.DefineBlock(tx, db, Acad.BlockName(it), Views.Footprint(it, 0));
                tx.Commit();
            }
            double rot = 0; int n = 0;
            while (true)
            {
                var br = new Autodesk.AutoCAD.DatabaseServices.BlockReference(Autodesk.AutoCAD.Geometry.Point3d.Origin, blk) { Rotation = rot };
                // The prompt depends on the item: a tank asks for its centre; for a stair,
                // StairShop.On and loai 6 choose between the flight start, a round stair's centre
                // and the stair origin.
                string what = be ? "\nTâm bể " + it.Name : !StairShop.On(it.P) ? "\nĐiểm đầu vế thang " + it.Name + " (giữa bề rộng)"
                    : it.P["loai"] == 6 ? "\nTâm thang tròn " + it.Name : "\nGốc thang " + it.Name + " — mép ngoài chân bậc đầu (như lệnh THANG)";
                var jig = new InsertJig(br, what + " [Xoay/Ketthuc]: ", "Xoay Ketthuc");
                var r = ed.Drag(jig);
                if (r.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.Keyword)
                {
                    br.Dispose();
                    // Any keyword other than Xoay ends placement.
                    if (r.StringResult != "Xoay") break;
                    rot = (rot + Math.PI / 2) % (2 * Math.PI);
                    continue;
                }
                if (r.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) { br.Dispose(); break; }
                var pos = jig.Pos; br.Dispose();
                using (var tx = db.TransactionManager.StartTransaction())
                {
                    Acad.Insert(tx, db, blk, pos, rot);
                    tx.Commit();
                }
                n++;
            }
            ed.WriteMessage(be ? "\nĐã đặt {0} bể {1}. Số bể tự đếm theo bản vẽ." : "\nĐã đặt {0} thang {1}. Số vế tự đếm theo bản vẽ.", n, it.Name);
            }
        }

        // ========== KHỐI LƯỢNG / THÉP CAD ==========
        [Autodesk.AutoCAD.Runtime.CommandMethod("KLTH", Autodesk.AutoCAD.Runtime.CommandFlags.UsePickSet)]
        public void KLTH() { KhoiLuong(); }
        // Khối lượng: xuất ra Excel.
        public void KhoiLuong() { using (Ctx.BodyMode()) new Cmds().ExportExcel(true); }
        /// <summary>
        /// Both commands use the pick set and run their Cmds routine inside the body mode with
        /// argument true.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("TKTH", Autodesk.AutoCAD.Runtime.CommandFlags.UsePickSet)]
        public void TKTH() { ThepCad(); }
        public void ThepCad() { using (Ctx.BodyMode()) new Cmds().ThepCadCore(true); }
    }
}
