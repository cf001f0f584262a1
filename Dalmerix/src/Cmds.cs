/*
 * Implements the foundation commands and the shared commands that work with the project stored in
 * the active drawing. Most commands follow the same order: open the project, ask for one item,
 * save it as the selection, then draw blocks or details inside their own transactions. Pad
 * footings and pile caps are dragged in as fixed blocks. Strips and tie beams are placed segment
 * by segment through Place, and each segment length is baked into its block. The quantity export
 * and the rebar table are shared with beams and body members. They build one model per run and
 * write it to a workbook or to drawing tables, while the rename, refresh and sample commands
 * resync blocks and redraw the drawn details.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = System.Exception;

namespace TorvoLia
{
    /// <summary>Lệnh MÓNG (đặt móng, móng băng, giằng, chi tiết, khối lượng, bảng thép) và lệnh chung
    /// (đổi tên, cập nhật, bản vẽ mẫu); phần khối lượng / bảng thép dùng chung cho dầm và thân.</summary>
    public partial class Cmds
    {
        /// <summary>
        /// Read on every access, so each command works on whichever document is active when it
        /// starts.
        /// </summary>
        static Document Doc { get { return Application.DocumentManager.MdiActiveDocument; } }

        /// <summary>
        /// Only types "don" and "coc" count as point items; DatMong offers only these, while strips
        /// and ties go through Place with a length.
        /// </summary>
        static bool IsPoint(Mong i) { return i.Type == "don" || i.Type == "coc"; }

        // ========== ĐẶT ==========
        /// <summary>DM — đặt móng đơn / đài cọc: tâm cột (cổ móng) theo chuột; Xoay quay 90°.</summary>
        public void DatMong()
        {
            // Both Ctx scopes below are disposed when the command ends, including on the early
            // returns.
            Document doc = Doc; var db = doc.Database; var ed = doc.Editor;
            using (Ctx.BodyMode(false))
            using (Ctx.Mode(false))
            {
                var prj = Open(db);
                var it = AskItem(ed, prj, IsPoint, "Đặt móng đơn / đài cọc");
                if (it == null) return;
                // The chosen item is stored as the selection before anything is drawn, so a
                // cancelled placement still keeps the choice.
                prj.Sel = it.Id; Storage.Save(db, prj);
                Acad.LoadLinetypes(db);
                ObjectId blk;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // The block is defined once with length 0 and reused for every insertion in
                    // the loop below.
                    blk = Acad.DefineBlock(tr, db, Acad.BlockName(it), Views.Footprint(it, 0));
                    tr.Commit();
                }
                // rot is kept across iterations, so every later insertion uses the last chosen
                // angle; n counts only the insertions that were committed.
                double rot = 0; int n = 0;
                while (true)
                {
                    // A fresh preview reference is built each pass and is never added to the
                    // database, so every branch below disposes it.
                    var br = new BlockReference(Point3d.Origin, blk) { Rotation = rot };
                    var jig = new InsertJig(br, "\nTâm cột (cổ móng) " + it.Name + " [Xoay/Ketthuc]: ", "Xoay Ketthuc");
                    var r = ed.Drag(jig);
                    if (r.Status == PromptStatus.Keyword)
                    {
                        br.Dispose();
                        // Any keyword other than Xoay (the only other one is Ketthuc) ends the
                        // loop.
                        if (r.StringResult != "Xoay") break;
                        // Each Xoay adds a quarter turn modulo a full turn: 0 → 90° → 180° → 270°,
                        // and a fourth press wraps back to about 0°.
                        rot = (rot + Math.PI / 2) % (2 * Math.PI);
                        ed.WriteMessage("\nGóc xoay: {0}°", Math.Round(rot * 180 / Math.PI));
                        continue;
                    }
                    if (r.Status != PromptStatus.OK) { br.Dispose(); break; }
                    var pos = jig.Pos; br.Dispose();
                    // Each footing is committed in its own transaction, so footings already placed
                    // stay if a later prompt is cancelled.
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        Acad.Insert(tr, db, blk, pos, rot);
                        tr.Commit();
                    }
                    n++;
                }
                ed.WriteMessage("\nĐã đặt {0} {1} {2}. Số lượng móng tự đếm theo bản vẽ.", n, Defs.Label[it.Type].ToLower(), it.Name);
            }
        }

        /// <summary>MBA — vẽ đoạn móng băng từ hai điểm đầu mút; xong thì vẽ lại đường bao, cắt chỗ giao.</summary>
        public void MongBang()
        {
            Document doc = Doc; var db = doc.Database; var ed = doc.Editor;
            using (Ctx.BodyMode(false))
            using (Ctx.Mode(false))
            {
                var prj = Open(db);
                // Only items of type "bang" are offered.
                var it = AskItem(ed, prj, i => i.Type == "bang", "Vẽ móng băng");
                if (it == null) return;
                prj.Sel = it.Id; Storage.Save(db, prj);
                Acad.LoadLinetypes(db);
                int n = 0;
                while (true)
                {
                    // AllowNone lets Enter end the loop cleanly; the second point below has no
                    // AllowNone, so Enter there also ends it.
                    var p1 = ed.GetPoint(new PromptPointOptions("\nĐiểm đầu móng băng " + it.Name + " (đầu mút trên tim móng, Enter để kết thúc): ") { AllowNone = true });
                    if (p1.Status != PromptStatus.OK) break;
                    var po2 = new PromptPointOptions("\nĐiểm cuối: ") { UseBasePoint = true, BasePoint = p1.Value };
                    var p2 = ed.GetPoint(po2);
                    if (p2.Status != PromptStatus.OK) break;
                    // Both points are converted from the current UCS to world coordinates before
                    // the length and angle are measured.
                    var a = p1.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                    var b = p2.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                    // The length is rounded to whole units before the check and is used as the
                    // block length, so 2999.6 becomes 3000.
                    double L = Math.Round(a.DistanceTo(b));
                    // Segments under 100 are rejected and the user is asked for a new first point;
                    // nothing is placed or counted.
                    if (L < 100) { ed.WriteMessage("\nĐoạn quá ngắn."); continue; }
                    Place(db, it, a, b, L);
                    n++;
                    ed.WriteMessage("\nMóng băng {0} đoạn {1}: L = {2} mm.", it.Name, n, L);
                }
                // The outline rebuild and the summary run only when at least one segment was
                // placed.
                if (n == 0) return;
                // Outlines are redrawn without asking; the strips are already placed if this fails.
                try { StripOutline.Rebuild(db, prj); }
                catch (Exception ex) { ed.WriteMessage("\nKhông vẽ lại được đường bao móng băng: " + ex.Message); RibbonUi.Log("MBA outline: " + ex); }
                ed.WriteMessage("\nĐã vẽ {0} đoạn móng băng {1}; đã vẽ lại đường bao, cắt chỗ giao nhau. Khối lượng, chi tiết lấy theo chiều dài trên bản vẽ.", n, it.Name);
            }
        }

        /// <summary>GM — vẽ giằng móng nối tâm các cột / móng liên tiếp; mỗi đầu bớt "tru" (nửa cổ cột).</summary>
        public void Giang()
        {
            Document doc = Doc; var db = doc.Database; var ed = doc.Editor;
            using (Ctx.BodyMode(false))
            using (Ctx.Mode(false))
            {
                var prj = Open(db);
                var it = AskItem(ed, prj, i => i.Type == "giang", "Vẽ giằng móng");
                if (it == null) return;
                prj.Sel = it.Id; Storage.Save(db, prj);
                Acad.LoadLinetypes(db);
                // tru is read once per command, so a change to the item's parameters only takes
                // effect on the next run.
                double tru = it.P["tru"];
                int n = 0;
                for (;;)
                {
                    var p1 = ed.GetPoint(new PromptPointOptions("\nTâm cột / móng đầu giằng " + it.Name + " (Enter để kết thúc): ") { AllowNone = true });
                    if (p1.Status != PromptStatus.OK) break;
                    // last is kept in the picked (UCS) coordinates and is converted again on every
                    // segment; each new point chains from the previous one.
                    Point3d last = p1.Value;
                    for (;;)
                    {
                        // Enter here only ends the current tie line; the outer loop then asks for
                        // a new starting centre.
                        var p2 = ed.GetPoint(new PromptPointOptions("\nTâm cột / móng tiếp theo (Enter: giằng khác): ") { UseBasePoint = true, BasePoint = last, AllowNone = true });
                        if (p2.Status != PromptStatus.OK) break;
                        var a = last.TransformBy(ed.CurrentUserCoordinateSystem);
                        var b = p2.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                        // last moves forward before the length check, so a rejected short segment
                        // still becomes the start of the next one.
                        last = p2.Value;
                        // The clear length between the two necks: centre to centre less tru at each end.
                        double L = Math.Round(a.DistanceTo(b) - 2 * tru);
                        if (L < 100) { ed.WriteMessage("\nĐoạn quá ngắn."); continue; }
                        Place(db, it, a, b, L);
                        n++;
                        ed.WriteMessage("\nGiằng {0} đoạn {1}: L = {2} mm.", it.Name, n, L);
                    }
                }
                // Unlike MongBang, no outline is rebuilt after drawing ties.
                if (n > 0) ed.WriteMessage("\nĐã vẽ {0} đoạn giằng {1}. Khối lượng, chi tiết tính trên cả tuyến giằng đã vẽ.", n, it.Name);
            }
        }

        /// <summary>Đặt một đoạn (block chiều dài L) giữa hai điểm a, b theo hướng a → b.</summary>
        static void Place(Database db, Mong it, Point3d a, Point3d b, double L)
        {
            // One transaction per segment, so each segment is committed before the next prompt.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The block name is derived from the item and L, so segments of equal length share
                // one block definition.
                var blk = Acad.DefineBlock(tr, db, Acad.StripBlockName(it, L), Views.Footprint(it, L));
                // The block is inserted at the midpoint with rotation atan2(dy, dx); e.g. a=(0,0),
                // b=(0,3000) gives insertion point (0,1500), rotation π/2. Z is forced to 0.
                Acad.Insert(tr, db, blk, new Point3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, 0), Math.Atan2(b.Y - a.Y, b.X - a.X));
                tr.Commit();
            }
        }

        // ========== CHI TIẾT ==========
        /// <summary>CTM — vẽ chi tiết một móng.</summary>
        public void ChiTiet()
        {
            Document doc = Doc; var db = doc.Database; var ed = doc.Editor;
            using (Ctx.BodyMode(false))
            using (Ctx.Mode(false))
            {
                var prj = Open(db);
                // Any foundation type can be detailed, unlike the placement commands, which each
                // take one type.
                var it = AskItem(ed, prj, i => Defs.IsFoundation(i.Type), "Vẽ chi tiết móng");
                if (it == null) return;
                prj.Sel = it.Id; Storage.Save(db, prj);    // giữ lựa chọn: lần sau chỉ Enter
                var pt = ed.GetPoint("\nChọn góc trên bên trái để đặt bản vẽ chi tiết " + Defs.Label[it.Type].ToLower() + " " + it.Name + ": ");
                if (pt.Status != PromptStatus.OK) return;
                // The corner is converted to world coordinates; a failure in drawing is reported
                // and logged, and the command continues without rethrowing.
                try { DrawDetail(db, prj, it, pt.Value.TransformBy(ed.CurrentUserCoordinateSystem)); ed.WriteMessage("\nĐã vẽ chi tiết {0} {1}.", Defs.Label[it.Type].ToLower(), it.Name); }
                catch (Exception ex) { ed.WriteMessage("\nLỗi CTM: " + ex.Message); RibbonUi.Log("CTM: " + ex); }
            }
        }

        /// <summary>CTMN — vẽ chi tiết nhiều móng, xếp từ trên xuống.</summary>
        public void ChiTietNhieu()
        {
            Document doc = Doc; var db = doc.Database;
            using (Ctx.BodyMode(false))
            using (Ctx.Mode(false))
            {
                var prj = Open(db);
                // Selection and drawing of several items are delegated to AskMany and DrawMany,
                // with the same selection filter as ChiTiet.
                DrawMany(doc, prj, AskMany(doc.Editor, prj, i => Defs.IsFoundation(i.Type), "móng"));
            }
        }

        // ========== KHỐI LƯỢNG / THÉP ==========
        /// <summary>KLM — khối lượng móng ra Excel.</summary>
        public void KhoiLuong() { using (Ctx.BodyMode(false)) ExportExcel(false); }

        /// <summary>TKM — bảng thống kê thép móng vẽ vào bản vẽ.</summary>
        public void ThepCad() { using (Ctx.BodyMode(false)) ThepCadCore(false); }

        /// <summary>
        /// Rebar table of the current part (foundation, beams, or body members when Ctx.Body is set),
        /// for the selection or the whole drawing, placed by its top-left corner. With kcThepTH set the
        /// summary of all parts by diameter goes beside it.
        /// </summary>
        public void ThepCadCore(bool beams)
        {
            Document doc = Doc; var db = doc.Database; var ed = doc.Editor;
            var prj = Open(db);
            // Style codes: 2 when Ctx.Body is set (this takes precedence over beams), 1 for beams,
            // 0 for foundations; 3 is used below for the summary by diameter.
            short style = (short)(Ctx.Body ? 2 : beams ? 1 : 0);
            HashSet<ObjectId> scope;
            // AskScope may leave scope null, which the code treats as the whole drawing; a false
            // return cancels the command.
            if (!AskScope(ed, out scope)) return;
            try
            {
                // A null table means there is nothing to count, and the user is not asked for a
                // point.
                var d = TableOf(db, prj, style, scope);
                if (d == null) { ed.WriteMessage("\nChưa có cốt thép nào để thống kê (chưa đặt cấu kiện hay nhập số lượng)."); return; }
                var pt = ed.GetPoint("\nChọn góc trên bên trái để đặt bảng thống kê thép: ");
                if (pt.Status != PromptStatus.OK) return;
                var at = pt.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                // EmitTable returns the width of the table it drew, which is used to place the
                // summary table beside it.
                double w = EmitTable(db, d, style, scope != null, at);
                string what = style == 2 ? "cấu kiện thân" : style == 1 ? "dầm" : "móng";
                ed.WriteMessage("\nĐã vẽ bảng thống kê thép {0}{1}.", what, scope != null ? " (vùng chọn)" : "");
                if (Ctx.G("kcThepTH") > 0)
                {
                    var s = TableOf(db, prj, 3, scope);
                    // The summary is top-aligned with the first table, to its right, after a gap
                    // that scales with a value of the summary table; it is skipped when there is
                    // nothing to summarise.
                    if (s != null) { EmitTable(db, s, 3, scope != null, new Point3d(at.X + w + 20 * s.S, at.Y, 0)); ed.WriteMessage("\nĐã vẽ bảng tổng hợp cốt thép."); }
                }
            }
            catch (Exception ex) { ed.WriteMessage("\nLỗi vẽ bảng thép: " + ex.Message); RibbonUi.Log("ThepCad: " + ex); }
        }

        /// <summary>
        /// Quantities of the current part (foundation, beams, or body members when Ctx.Body is set) to
        /// an .xlsx: sheet "Khối lượng" by section and sheet "Thống kê thép". An existing workbook is
        /// continued below its rows; members it already lists are skipped unless it is rewritten.
        /// </summary>
        public void ExportExcel(bool beams)
        {
            Document doc = Doc; var db = doc.Database; var ed = doc.Editor;
            var prj = Open(db);
            // Ctx.Body is read before Ctx.Mode changes anything; kind also names the default file
            // and the key under which the path is remembered.
            bool body = Ctx.Body;
            string kind = body ? "Than" : beams ? "Dam" : "Mong";
            HashSet<ObjectId> scope;
            if (!AskScope(ed, out scope)) return;
            using (Ctx.Mode(beams || body))
            {
                // Beams and body members share the same model mode; the foundation export builds
                // the model with that mode off.
                QModel m = BuildModel(db, prj, null, beams || body, scope);
                if (m.Gs.Count == 0) { ed.WriteMessage("\nChưa có khối lượng nào (chưa đặt cấu kiện hay nhập số lượng)."); return; }
                string file = AskXlsx(ed, db, prj, kind, SafeFile(Ctx.GS("name")) + "_KhoiLuong" + kind + ".xlsx");
                if (file == null) { ed.WriteMessage("\nĐã hủy xuất Excel."); return; }
                // An existing workbook is read first, so new rows can be appended below its
                // current content.
                XOld old = File.Exists(file) ? XOld.Read(file) : null;
                var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (old != null)
                {
                    // Names already in the old workbook are collected, starting with those listed
                    // in its rebar sheet.
                    var have = old.Names();
                    // Groups without steel (the crossing deductions) are listed only in "Khối lượng", as lines "<kind> <label>: …".
                    XOld.Sheet ql;
                    if (old.Sheets.TryGetValue("Khối lượng", out ql))
                        have.UnionWith(m.Gs.Where(g => ql.RowsXml.Contains(">" + Xlsx.Esc(Defs.Label[g.It.Type] + " " + g.Label + ": ")) || ql.RowsXml.Contains(">" + Xlsx.Esc(g.Label + ": "))).Select(g => g.Label));
                    // Duplicates are compared case-insensitively, because have was built with that
                    // comparer, or by the group labels themselves.
                    var dup = m.Gs.Select(g => g.Label).Where(have.Contains).Distinct().ToList();
                    if (dup.Count > 0)
                    {
                        var k = ed.GetKeywords(new PromptKeywordOptions("\nFile đã có " + dup.Count + " cấu kiện này (" + string.Join(", ", dup.Take(6)) + (dup.Count > 6 ? ", …" : "")
                            + "). [Ghitiep/Ghide] <Ghide>: ", "Ghitiep Ghide") { AllowNone = true });
                        // Enter (status None) falls through to the default; any other non-OK
                        // status cancels without writing.
                        if (k.Status != PromptStatus.OK && k.Status != PromptStatus.None) return;
                        // Ghitiep keeps the old workbook and skips the duplicate groups; the
                        // default Ghide clears old, so the file is rewritten from scratch.
                        if (k.Status == PromptStatus.OK && k.StringResult == "Ghitiep") skip.UnionWith(dup);
                        else old = null;
                    }
                }
                // When every group is already in the file, nothing is written and the file is not
                // opened.
                if (skip.Count > 0 && m.Gs.All(g => skip.Contains(g.Label))) { ed.WriteMessage("\nFile đã có đủ các cấu kiện này — không ghi thêm."); return; }
                try
                {
                    // The folder is created first, because the chosen path may point to a folder
                    // that does not exist yet.
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    WriteXlsx(file, old, m, skip, kind);
                }
                catch (Exception ex) { ed.WriteMessage("\nKhông ghi được file: {0}. File có đang mở trong Excel không?", ex.Message); return; }
                // The path is remembered only after a successful write.
                RememberXlsx(db, prj, kind, file);
                var gs = m.Gs.Where(g => !skip.Contains(g.Label)).ToList();
                // The sum takes lines whose part code starts with the prefix, but not prefix+"L";
                // so "BT" includes a code like "BTM" and excludes "BTL", and only groups written
                // this time are counted.
                Func<string, double> sum = code => m.Secs.SelectMany(s => s.Lines).Where(l => l.Pt.Code.StartsWith(code) && l.Pt.Code != code + "L" && gs.Contains(l.Gr)).Sum(l => l.T);
                ed.WriteMessage("\nĐã xuất khối lượng {0}{1}: {2} nhóm cấu kiện — bê tông {3:0.000} m³, ván khuôn {4:0.00} m², cốt thép {5:0.0} kg{6}.\n  {7}",
                    m.Label.ToLower(), scope != null ? " (vùng chọn)" : "", gs.Count, sum("BT"), sum("VK"),
                    gs.Sum(g => g.R.Bars.Sum(b => b.KgPer) * g.N), skip.Count > 0 ? " (ghi tiếp, bỏ " + skip.Count + " nhóm đã có)" : "", file);
                // The workbook is opened only outside script mode, and any error from starting it
                // is ignored.
                if (!ScriptMode()) try { System.Diagnostics.Process.Start(file); } catch { }
            }
        }

        /// <summary>Ghi hai sheet: khối lượng theo mục (công thức SUM, số CK × KL 1 CK) và thống kê thép theo cấu kiện.</summary>
        static void WriteXlsx(string file, XOld old, QModel m, HashSet<string> skip, string kind)
        {
            // The same subtitle, with project name, part, scope note and export time, heads both
            // sheets.
            string sub = "Công trình: " + Ctx.GS("name") + " — phần " + m.Label.ToLower() + (m.FromSel ? " (vùng chọn)" : "")
                + " — xuất lúc " + DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            var q = new XSheet { Name = "Khối lượng", Cols = new[] { 6.0, 62, 8, 8, 9, 9, 9, 12, 13 }, Freeze = 4 };
            // With an old workbook, each sheet's base comes from it, so new rows continue below
            // the existing ones.
            q.Base = old != null ? old.BaseFor(q.Name) : 0;
            int t1 = q.Add(Xlsx.V("BẢNG KHỐI LƯỢNG " + m.Label, 6)); q.Merges.Add("A" + t1 + ":I" + t1);
            int t2 = q.Add(Xlsx.V(sub, 13)); q.Merges.Add("A" + t2 + ":I" + t2);
            q.Add();
            q.Add(new[] { "STT", "Nội dung công việc / diễn giải", "Đơn vị", "Số CK", "Dài (m)", "Rộng (m)", "Cao (m)", "KL 1 CK", "Tổng KL" }.Select(v => Xlsx.V(v, 2)).ToArray());
            int ns = 0;
            foreach (var s in m.Secs)
            {
                var lines = s.Lines.Where(l => !skip.Contains(l.Gr.Label)).ToList();
                if (lines.Count == 0) continue;
                // The row numbers assume each Add takes exactly one row: a header at row 5 with 3
                // lines puts those lines at rows 6–8, and the header gets SUM(I6:I8).
                int head = q.Next, a = head + 1, b = head + lines.Count;
                q.Add(Xlsx.V(KtXlsx.Roman(ns), 14), Xlsx.V(s.Title, 7), Xlsx.V(s.Unit, 14), Xlsx.V(null, 7), Xlsx.V(null, 7),
                    Xlsx.V(null, 7), Xlsx.V(null, 7), Xlsx.V(null, 7), Xlsx.Fm("SUM(I" + a + ":I" + b + ")", lines.Sum(l => l.T), 8));
                // ns counts only sections that still have lines after skipping, so numbering has
                // no gaps.
                ns++;
                int k = 0;
                foreach (var l in lines)
                {
                    int r = q.Next;
                    // A part without Dims gets empty cells in all three dimension columns; an
                    // index past the array or a null entry also gives an empty cell.
                    var d = l.Pt.Dims ?? new double?[0];
                    Func<int, XC> dim = i => Xlsx.V(i < d.Length && d[i].HasValue ? (object)d[i].Value : null, 3);
                    // Lines with part code "COC" omit the type label in front of the group label;
                    // every other line shows it.
                    q.Add(Xlsx.V(++k, 5), Xlsx.V((l.Pt.Code == "COC" ? "" : Defs.Label[l.Gr.It.Type] + " ") + l.Gr.Label + ": " + l.Pt.Name), Xlsx.V(s.Unit, 10),
                        Xlsx.V(l.N, 5), dim(0), dim(1), dim(2), Xlsx.V(l.Pt.V, 3), Xlsx.Fm("D" + r + "*H" + r, l.T, 3));
                }
            }
            q.Add();
            q.Add(Xlsx.V("Khối lượng tính theo số cấu kiện đặt trên bản vẽ (hoặc số nhập tay); chưa kể hao hụt.", 9));

            var t = new XSheet { Name = "Thống kê thép", Cols = new[] { 26.0, 9, 40, 7, 11, 10, 10, 12, 13 }, Freeze = 4 };
            t.Base = old != null ? old.BaseFor(t.Name) : 0;
            int u1 = t.Add(Xlsx.V("THỐNG KÊ CỐT THÉP " + m.Label, 6)); t.Merges.Add("A" + u1 + ":I" + u1);
            int u2 = t.Add(Xlsx.V(sub, 13)); t.Merges.Add("A" + u2 + ":I" + u2);
            t.Add();
            t.Add(new[] { "Cấu kiện", "Số hiệu", "Quy cách", "Ø (mm)", "Chiều dài (mm)", "SL / 1 CK", "SL CK", "Tổng dài (m)", "Khối lượng (kg)" }.Select(v => Xlsx.V(v, 2)).ToArray());
            int first = t.Next;
            var byDia = new SortedDictionary<int, double>();
            // Only groups that are not skipped, have a count above zero and have at least one bar
            // are listed.
            foreach (var g in m.Gs.Where(g => !skip.Contains(g.Label) && g.N > 0 && g.R.Bars.Count > 0))
            {
                bool top = true;
                foreach (var b in g.R.Bars)
                {
                    int r = t.Next;
                    double kg = Math.Round(b.KgPer * g.N, 2), cur;
                    // Each diameter accumulates its kg rounded to 2 decimals; the sorted
                    // dictionary lists the diameters in ascending order below.
                    byDia.TryGetValue(b.D, out cur); byDia[b.D] = cur + kg;
                    // The member name sits on its first bar row only; XOld.Names reads it back.
                    t.Add(Xlsx.V(top ? g.Label : null, 1), Xlsx.V(b.Mk, 10), Xlsx.V(b.Name ?? b.Lab), Xlsx.V(b.D, 5), Xlsx.V(b.Len, 5), Xlsx.V(b.N, 5), Xlsx.V(g.N, 5),
                        Xlsx.Fm("E" + r + "*F" + r + "*G" + r + "/1000", b.Len / 1000.0 * b.N * g.N, 4),
                        Xlsx.Fm("ROUND(H" + r + "*0.00617*D" + r + "^2,2)", kg, 4));
                    top = false;
                }
            }
            int last = t.Last;
            // The total and per-diameter rows appear only when at least one bar row was written.
            if (last >= first)
            {
                t.Add(Xlsx.V("TỔNG CỘNG (kg)", 7), Xlsx.V(null, 7), Xlsx.V(null, 7), Xlsx.V(null, 7), Xlsx.V(null, 7), Xlsx.V(null, 7), Xlsx.V(null, 7), Xlsx.V(null, 7),
                    Xlsx.Fm("SUM(I" + first + ":I" + last + ")", byDia.Values.Sum(), 11));
                foreach (var kv in byDia)
                    t.Add(Xlsx.V("Thép Ø" + kv.Key + " (kg)", 1), Xlsx.V(null), Xlsx.V(null), Xlsx.V(kv.Key, 5), Xlsx.V(null), Xlsx.V(null), Xlsx.V(null), Xlsx.V(null),
                        Xlsx.Fm("SUMIF(D" + first + ":D" + last + "," + kv.Key + ",I" + first + ":I" + last + ")", kv.Value, 4));
            }
            t.Add();
            t.Add(Xlsx.V("Thép Ø ≤ 10: " + Ctx.GS("thep1") + "; thép Ø > 10: " + Ctx.GS("thep2") + ". Chưa kể hao hụt, nối buộc, con kê.", 9));
            // Both sheets are saved together, merged into the old workbook when one is kept.
            Xlsx.Save(file, old, q, t);
        }

        // ========== CHUNG ==========
        /// <summary>TEN — đổi tên cấu kiện của đối tượng chọn (ký hiệu hoặc chi tiết), hoặc theo tên gõ vào.</summary>
        public void DoiTen()
        {
            Document doc = Doc; var db = doc.Database; var ed = doc.Editor;
            var prj = Open(db);
            Mong it = null;
            // A pre-selected entity is tried first; the first selected object that maps to an item
            // wins.
            var imp = ed.SelectImplied();
            if (imp.Status == PromptStatus.OK && imp.Value != null)
                foreach (ObjectId id in imp.Value.GetObjectIds()) { it = ItemOfEntity(db, prj, id); if (it != null) break; }
            if (it == null)
            {
                var r = ed.GetString(new PromptStringOptions("\nTên cấu kiện cần đổi <Enter: chọn trên bản vẽ>: ") { AllowSpaces = false });
                if (r.Status != PromptStatus.OK) return;
                string s = r.StringResult.Trim();
                // A typed name is looked up; an empty answer falls back to picking an entity.
                if (s != "")
                {
                    it = prj.Find(s);
                    if (it == null) { ed.WriteMessage("\nKhông có cấu kiện tên {0}.", s); return; }
                }
                else
                {
                    var pe = ed.GetEntity("\nChọn ký hiệu hoặc chi tiết của cấu kiện: ");
                    if (pe.Status != PromptStatus.OK) return;
                    it = ItemOfEntity(db, prj, pe.ObjectId);
                    if (it == null) { ed.WriteMessage("\nĐối tượng chọn không thuộc cấu kiện nào."); return; }
                }
            }
            var pn = ed.GetString(new PromptStringOptions("\nTên mới cho " + Defs.Label[it.Type].ToLower() + " " + it.Name + ": ") { AllowSpaces = false });
            if (pn.Status != PromptStatus.OK) return;
            string nm = Acad.SafeName(pn.StringResult);
            // A name that is blank, or that SafeName reduces to "_", is refused.
            if (pn.StringResult.Trim() == "" || nm == "_") { ed.WriteMessage("\nTên không được để trống."); return; }
            // Ordinal comparison, so a change only in letter case still counts as a new name.
            if (string.Equals(nm, it.Name, StringComparison.Ordinal)) { ed.WriteMessage("\nTên không đổi."); return; }
            var other = prj.Find(nm);
            // Finding the item itself is allowed, so renaming to a name that Find matches to the
            // same item passes.
            if (other != null && other != it) { ed.WriteMessage("\nĐã có cấu kiện tên {0}.", nm); return; }
            string old = it.Name;
            // SyncBlocks renames the DALMERIX_ blocks from OrigName to the new name and redraws their labels.
            it.OrigName = old; it.Name = nm;
            // The new name is saved before the blocks are synced, so it persists even if the sync
            // below fails.
            Storage.Save(db, prj);
            int nd = 0;
            try
            {
                Acad.SyncBlocks(db, prj);
                // Only the renamed item's details are redrawn; nd stays 0 if the refresh throws.
                nd = RefreshDrawn(db, prj, new HashSet<string> { it.Id }, null);
                ed.Regen();
            }
            catch (Exception ex) { ed.WriteMessage("\nKhông cập nhật được block / chi tiết: " + ex.Message); RibbonUi.Log("TEN: " + ex); }
            ed.WriteMessage("\nĐã đổi tên {0} {1} → {2}{3}.", Defs.Label[it.Type].ToLower(), old, nm, nd > 0 ? "; vẽ lại " + nd + " chi tiết" : "");
        }

        /// <summary>CN — cập nhật ký hiệu (block), đường bao móng băng / dầm, mọi chi tiết và bảng thép đã vẽ theo thông số hiện tại.</summary>
        public void CapNhat()
        {
            Document doc = Doc; var db = doc.Database; var ed = doc.Editor;
            var prj = Open(db);
            try
            {
                Acad.SyncBlocks(db, prj);
                // Each outline rebuild is tried only when items of that kind exist; a failure is
                // reported and the remaining steps still run.
                if (prj.Items.Any(i => i.Type == "bang"))
                    try { StripOutline.Rebuild(db, prj); } catch (Exception e1) { ed.WriteMessage("\nKhông vẽ lại được đường bao móng băng: " + e1.Message); }
                if (prj.Items.Any(i => Defs.IsBeam(i.Type)))
                    try { BeamOutline.Rebuild(db, prj); } catch (Exception e2) { ed.WriteMessage("\nKhông vẽ lại được đường bao dầm: " + e2.Message); }
                // Three refresh passes run with different arguments, and their counts of redrawn
                // details and tables are summed.
                int n = RefreshDrawn(db, prj, new HashSet<string>(prj.Items.Select(i => i.Id)), false);
                n += RefreshDrawn(db, prj, new HashSet<string>(), true);
                n += RefreshDrawn(db, prj, new HashSet<string>(), false, true);
                ed.Regen();
                // The reported symbol count is the total number of items, not the number of blocks
                // that changed.
                ed.WriteMessage("\nĐã cập nhật ký hiệu {0} cấu kiện, vẽ lại {1} chi tiết / bảng thống kê.", prj.Items.Count, n);
            }
            catch (Exception ex) { ed.WriteMessage("\nLỗi CN: " + ex.Message); RibbonUi.Log("CN: " + ex); }
        }

        /// <summary>
        /// MAU — sample drawing from the project grid: axes, pad footings at every crossing, tie beams
        /// between them, the details of both and the foundation rebar table. Missing sample items are
        /// created with default parameters.
        /// </summary>
        public void Mau()
        {
            Document doc = Doc; var db = doc.Database; var ed = doc.Editor;
            using (Ctx.BodyMode(false))
            using (Ctx.Mode(false))
            {
                var prj = Open(db);
                // The first pad footing and the first tie beam are reused; missing ones are
                // created with a generated name and default parameters.
                var pad = prj.Items.FirstOrDefault(i => i.Type == "don");
                var tie = prj.Items.FirstOrDefault(i => i.Type == "giang");
                var made = new List<string>();
                if (pad == null) { pad = Project.NewItem("don", prj.NextName("don")); prj.Items.Add(pad); made.Add(pad.Name); }
                if (tie == null) { tie = Project.NewItem("giang", prj.NextName("giang")); prj.Items.Add(tie); made.Add(tie.Name); }
                // Saved before the point prompt, so newly created sample items stay in the project
                // even if the command is cancelled.
                Storage.Save(db, prj);
                var pr = ed.GetPoint(new PromptPointOptions("\nĐiểm đặt bản vẽ mẫu — giao trục " + Views.AxisNum(0) + "-" + Views.AxisChu(0) + " <0,0>: ") { AllowNone = true });
                if (pr.Status != PromptStatus.OK && pr.Status != PromptStatus.None) return;
                // Enter places the sample at the world origin.
                var at = pr.Status == PromptStatus.OK ? pr.Value.TransformBy(ed.CurrentUserCoordinateSystem) : Point3d.Origin;
                try
                {
                    // The quick plan draws the grid, a pad at the crossings and ties in both
                    // directions.
                    var o = new QuickPlanOpt { Xs = prj.GridX, Ys = prj.GridY, Grid = true, Point = pad, Beam = tie, BeamH = true, BeamV = true };
                    ed.WriteMessage("\n" + QuickPlan.Run(db, prj, o, at));
                    // Details go right of the plan, top-aligned with it; the rebar table below them.
                    var gb = Views.Grid(Views.ParseSp(prj.GridX), Views.ParseSp(prj.GridY), Views.GridExt(prj)).Bounds();
                    // x starts right of the grid bounds plus a gap; y starts at their top, both
                    // offset by the picked point.
                    var x = at.X + gb.X1 + 20 * Ctx.G("sLay");
                    double y = at.Y + gb.Y1;
                    // Each DrawDetail returns a y value; the next detail starts there minus a gap,
                    // so pad and tie details stack downward.
                    foreach (var it in new[] { pad, tie }) y = DrawDetail(db, prj, it, new Point3d(x, y, 0)) - 20 * Ctx.G("sDet");
                    var tb = TableOf(db, prj, 0, null);
                    // The foundation rebar table goes below the last detail, unless TableOf finds
                    // nothing to list.
                    if (tb != null) EmitTable(db, tb, 0, false, new Point3d(x, y, 0));
                    ed.Regen();
                    ed.WriteMessage("\nĐã tạo bản vẽ mẫu: mặt bằng móng, chi tiết {0}, {1} và bảng thống kê thép{2}.", pad.Name, tie.Name,
                        made.Count > 0 ? " (cấu kiện mẫu mới: " + string.Join(", ", made) + " — sửa trong QLM)" : "");
                }
                catch (Exception ex) { ed.WriteMessage("\nLỗi MAU: " + ex.Message); RibbonUi.Log("MAU: " + ex); }
            }
        }
    }
}
