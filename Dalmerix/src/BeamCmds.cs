using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = System.Exception;

namespace TorvoLia
{
    public class BeamCmds
    {
        static Document Doc { get { return Application.DocumentManager.MdiActiveDocument; } }

        /// <summary>QLD — hộp thoại QUẢN LÝ DẦM: toàn bộ công việc của việc phát sinh dầm trên 1 cửa sổ.</summary>
        public void QuanLy()
        {
            Document doc = Doc; var db = doc.Database; var ed = doc.Editor;
            var prj = Storage.Load(db, true);
            Ctx.Prj = prj;                                           // dự án hiện hành
            // OrigName keeps the name as it was when opened, so BeamJoin.Bodies can still match
            // placements drawn under a name that the dialog later changes.
            foreach (var i in prj.Items) i.OrigName = i.Name;        // tên lúc mở — để biết dầm nào bị đổi tên
            if (!prj.Items.Any(i => Defs.IsBeam(i.Type)))            // chỉ thêm loại mặc định khi CHƯA có dầm nào
            { prj.Items.Add(Project.NewItem("dam", prj.NextName("dam"))); prj.Sel = prj.Items.Last().Id; }
            else if (prj.Current == null || !Defs.IsBeam(prj.Current.Type))
                prj.Sel = prj.Items.First(i => Defs.IsBeam(i.Type)).Id;     // giữ dầm đang dùng

            Dictionary<string, int> counts; List<StripInst> beams;
            Acad.CountPlacements(db, prj, out counts, out beams, null);
            // Both snapshots must be taken before the dialog edits prj, because Cmds.Changed
            // compares against them after the save.
            var snap = Cmds.Snapshot(prj);                       // so sánh để tự cập nhật chi tiết đã vẽ
            var snapSet = Cmds.SnapSettings(prj);

            var dlg = new MainForm(prj, counts, beams, true);
            Application.ShowModalDialog(dlg);
            // Discard replaces Ctx.Prj with a fresh load and returns before Save. Nothing from the
            // dialog is written and no follow-up action runs.
            if (dlg.Discard)
            {
                Ctx.Prj = Storage.Load(db, true);                // huỷ: trả lại bản đã lưu
                ed.WriteMessage("\nĐã hủy thay đổi."); return;
            }
            // Saving comes before the block and detail updates, so the project is kept even if
            // those steps throw. Their errors are only reported.
            Storage.Save(db, prj);
            try { Acad.SyncBlocks(db, prj); AutoOutline(doc, prj); ed.Regen(); }
            catch (Exception e2) { ed.WriteMessage("\nKhông cập nhật được block: " + e2.Message); }
            // This is a separate try so that a failed detail refresh does not stop the follow-up
            // action chosen in the dialog.
            try
            {
                var changed = Cmds.Changed(prj, snap, snapSet);
                if (changed.Count > 0)
                {
                    int n = Cmds.RefreshDrawn(db, prj, changed, true, false);
                    if (n > 0) { ed.WriteMessage("\nĐã tự cập nhật {0} chi tiết / bảng thống kê theo thay đổi.", n); ed.Regen(); }
                }
            }
            catch (Exception e3) { ed.WriteMessage("\nKhông tự cập nhật được chi tiết: " + e3.Message); RibbonUi.Log("RefreshDrawn: " + e3); }
            var pre = prj.Current;
            // Preselect is cleared in finally, so only the follow-up command started here sees it,
            // even when that command throws.
            Cmds.Preselect = pre;
            try
            {
                switch (dlg.Act)
                {
                    case "ct": ChiTiet(); break;
                    // Batch ids that match no item are dropped instead of being passed on as null.
                    case "ctn": Cmds.DrawMany(doc, prj, dlg.BatchIds.Select(id => prj.Items.FirstOrDefault(i => i.Id == id)).Where(i => i != null).ToList()); break;
                    case "dat": Dat(); break;
                    case "mbd": MatBang(); break;
                    case "kl": new Cmds().ExportExcel(true); break;
                }
            }
            finally { Cmds.Preselect = null; }
        }

        /// <summary>DAM — đặt dầm lên mặt bằng: bấm cột đỡ đầu + cột mỗi gối, Enter kết thúc.</summary>
        public void Dat()
        {
            Document doc = Doc; var db = doc.Database; var ed = doc.Editor;
            var prj = Cmds.Open(db);
            var it = Cmds.AskItem(ed, prj, i => Defs.IsBeam(i.Type), "Dầm");
            if (it == null) return;
            prj.Sel = it.Id; Storage.Save(db, prj);
            Acad.LoadLinetypes(db);
            int placed = 0;
            try { DatLoop(ed, db, it, ref placed); }
            finally { if (placed > 0) AutoOutline(doc, prj); }   // tự vẽ, không hỏi
        }

        static void DatLoop(Editor ed, Database db, Mong it, ref int placed)
        {
            for (;;)
            {
                var opt = new PromptPointOptions("\nGối đầu (tâm cột) của dầm " + it.Name + " (Enter để kết thúc): ");
                opt.AllowNone = true;
                var res = ed.GetPoint(opt);
                if (res.Status != PromptStatus.OK) break;
                // GetPoint returns UCS coordinates. Supports are stored in WCS, but last stays in
                // UCS because BasePoint expects UCS.
                Point3d start = res.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                Point3d last = res.Value;
                var pts = new List<Point3d> { start };
                for (;;)
                {
                    var po = new PromptPointOptions("\nGối tiếp theo (Enter để kết thúc dầm, " + (pts.Count - 1) + " nhịp): ");
                    po.UseBasePoint = true; po.BasePoint = last; po.AllowNone = true;
                    var r = ed.GetPoint(po);
                    if (r.Status != PromptStatus.OK) break;
                    last = r.Value;
                    pts.Add(r.Value.TransformBy(ed.CurrentUserCoordinateSystem));
                }
                // Pressing Enter right after the first support gives no span. The loop then asks
                // for a new beam instead of ending.
                if (pts.Count < 2) continue;
                // hướng dầm: vectơ gối đầu → gối thứ hai; nhịp = khoảng chiếu theo hướng đó
                Vector3d dir = (pts[1] - pts[0]).GetNormal();
                double rot = Math.Atan2(dir.Y, dir.X);
                var spans = new List<double>(); double prev = 0;
                for (int i = 1; i < pts.Count; i++)
                {
                    double t = (pts[i] - pts[0]).DotProduct(dir);
                    // A support less than 100 units beyond the last accepted one, or behind it, is
                    // skipped and does not move prev. Example: supports projected at 0, 60, 6000
                    // and 11500 give spans 6000 and 5500.
                    if (t - prev > 100) { spans.Add(Math.Round(t - prev)); prev = t; }
                }
                // Every support was skipped, so nothing is placed.
                if (spans.Count == 0) continue;
                using (var tr = db.TransactionManager.StartTransaction())
                { BeamPlan.Place(tr, db, it, spans.ToArray(), start, rot); tr.Commit(); }
                // placed counts only committed beams, and it decides whether AutoOutline runs.
                placed++;
                ed.WriteMessage("\nĐã đặt dầm {0}: {1} nhịp ({2}).", it.Name, spans.Count, BeamCalc.SpansKey(spans.ToArray()).Replace(" ", " + "));
            }
        }

        /// <summary>CTD — chi tiết dầm: vẽ bản vẽ chi tiết của một dầm.</summary>
        public void ChiTiet()
        {
            Document doc = Doc; var db = doc.Database; var ed = doc.Editor;
            var prj = Cmds.Open(db);
            var it = Cmds.AskItem(ed, prj, i => Defs.IsBeam(i.Type), "Vẽ chi tiết dầm");
            if (it == null) return;
            prj.Sel = it.Id; Storage.Save(db, prj);    // giữ lựa chọn: lần sau chỉ Enter là vẽ dầm này
            var pt = ed.GetPoint("\nChọn góc trên bên trái để đặt bản vẽ chi tiết dầm: ");
            if (pt.Status != PromptStatus.OK) return;
            try { Cmds.DrawDetail(db, prj, it, pt.Value.TransformBy(ed.CurrentUserCoordinateSystem)); ed.WriteMessage("\nĐã vẽ chi tiết dầm {0}.", it.Name); }
            catch (Exception ex) { ed.WriteMessage("\nLỗi CTD: " + ex.Message); RibbonUi.Log("CTD: " + ex); }
        }

        /// <summary>GDA — vẽ lại đường bao dầm, cắt chỗ giao nhau và chỗ cột; báo phần bê tông / ván khuôn
        /// ở chỗ giao nhau (tự trừ khi xuất khối lượng KLD).</summary>
        public void GiaoDam()
        {
            Document doc = Doc; var db = doc.Database; var ed = doc.Editor;
            var prj = Cmds.Open(db);
            try
            {
                Acad.SyncBlocks(db, prj);          // vẽ dầm mới / khối cũ thiếu
                int n = BeamOutline.Rebuild(db, prj);
                ed.Regen();
                ed.WriteMessage("\nĐã vẽ lại đường bao dầm ({0} đoạn nét), đã cắt chỗ giao nhau và chỗ cột.", n);
                var m = Cmds.BuildModel(db, prj, null, true, null);
                // Concrete is in mm3 and Form in mm2, hence the division by 1e9 and 1e6 to get m3
                // and m2.
                if (m.BJoin != null)
                    ed.WriteMessage("\nGiao nhau dầm: {0} chỗ — trừ bê tông {1:0.000} m3, ván khuôn {2:0.00} m2 (tự trừ khi xuất khối lượng KLD).",
                        m.BJoin.Count, m.BJoin.Concrete / 1e9, m.BJoin.Form / 1e6);
            }
            catch (Exception ex) { ed.WriteMessage("\nLỗi GDA: " + ex.Message); RibbonUi.Log("GDA: " + ex); }
        }

        /// <summary>Sau mỗi lần sửa/đặt dầm: vẽ lại đường bao, cắt chỗ giao nhau và chỗ cột. Lỗi chỉ được báo —
        /// việc chính (lưu, vẽ chi tiết) đã xong.</summary>
        static void AutoOutline(Document doc, Project prj)
        {
            try { BeamOutline.Rebuild(doc.Database, prj); }
            catch (Exception e) { doc.Editor.WriteMessage("\nKhông cắt được chỗ giao dầm: " + e.Message); RibbonUi.Log("BeamOutline: " + e); }
        }

        /// <summary>CTDN — chi tiết NHIỀU dầm: chọn nhiều dầm rồi vẽ chi tiết cho cả loạt.</summary>
        public void ChiTietNhieu()
        {
            Document doc = Doc; var db = doc.Database;
            var prj = Cmds.Open(db);
            var ids = Cmds.AskMany(doc.Editor, prj, i => Defs.IsBeam(i.Type), "dầm");
            Cmds.DrawMany(doc, prj, ids);
        }

        public void ThepCad()
        {
            new Cmds().ThepCadCore(true);
        }

        /// <summary>KLD — xuất khối lượng ra Excel.</summary>
        public void KhoiLuong()
        {
            new Cmds().ExportExcel(true);
        }

        /// <summary>MBD — vẽ mặt bằng dầm: trục + cột tại giao trục + dầm chạy giữa chúng.</summary>
        public void MatBang()
        {
            Document doc = Doc; var db = doc.Database;
            var prj = Storage.Load(db, true);
            Ctx.Prj = prj;
            if (!prj.Items.Any(i => Defs.IsBeam(i.Type))) { prj.Items.Add(Project.NewItem("dam", prj.NextName("dam"))); Storage.Save(db, prj); }
            var dlg = new BeamPlanForm(prj);
            // Only OK goes on. The default item added above is already saved either way.
            if (Application.ShowModalDialog(dlg) != System.Windows.Forms.DialogResult.OK) return;
            RunPlan(doc, prj, dlg.Opt);
        }

        /// <summary>-MBD — mặt bằng dầm bằng dòng lệnh (nhắc từng câu, không mở hộp thoại).</summary>
        [CommandMethod("-MBD")]
        public void MatBangCmd()
        {
            Document doc = Doc; var db = doc.Database; var ed = doc.Editor;
            var prj = Storage.Load(db, true);
            Ctx.Prj = prj;
            if (!prj.Items.Any(i => Defs.IsBeam(i.Type)))
            { prj.Items.Add(Project.NewItem("dam", prj.NextName("dam"))); Storage.Save(db, prj); }

            // ask returns null on cancel, which aborts the command, and returns the default for a
            // blank answer.
            Func<string, string, string> ask = (m, def) =>
            {
                var o = new PromptStringOptions("\n" + m + " <" + def + ">: "); o.AllowSpaces = true;
                var r = ed.GetString(o);
                if (r.Status != PromptStatus.OK) return null;
                return r.StringResult.Trim() == "" ? def : r.StringResult.Trim();
            };
            var opt = new BeamPlanOpt();
            if ((opt.Xs = ask.Invoke("Khoảng cách trục số", prj.GridX)) == null) return;
            if ((opt.Ys = ask.Invoke("Khoảng cách trục chữ", prj.GridY)) == null) return;
            string nh = ask.Invoke("Dầm theo trục chữ (. = không)",
                prj.Items.Where(i => Defs.IsBeam(i.Type)).Select(i => i.Name).FirstOrDefault() ?? ".");
            if (nh == null) return;
            string nv = ask.Invoke("Dầm theo trục số (. = không)", nh);
            if (nv == null) return;
            // Names match case-insensitively. A name that matches no beam, such as ".", leaves
            // BeamH or BeamV null.
            opt.BeamH = prj.Items.FirstOrDefault(i => Defs.IsBeam(i.Type) && string.Equals(i.Name, nh, StringComparison.OrdinalIgnoreCase));
            opt.BeamV = prj.Items.FirstOrDefault(i => Defs.IsBeam(i.Type) && string.Equals(i.Name, nv, StringComparison.OrdinalIgnoreCase));
            string g = ask.Invoke("Vẽ lưới trục [Co/Khong]", "Co");
            if (g == null) return;
            // Only an answer starting with K, in either case, turns the grid off.
            opt.Grid = !g.ToUpperInvariant().StartsWith("K");
            RunPlan(doc, prj, opt);
        }

        static void RunPlan(Document doc, Project prj, BeamPlanOpt o)
        {
            var ed = doc.Editor;
            // Enter is allowed only when a previous origin exists. It reuses OriginX/OriginY at Z
            // 0 with no UCS transform.
            var pt = ed.GetPoint(new PromptPointOptions("\nChọn vị trí giao trục " + Views.AxisNum(0) + "-" + Views.AxisChu(0) + (prj.HasOrigin ? " <điểm đã dùng lần trước>" : "") + ": ") { AllowNone = prj.HasOrigin });
            Point3d ins;
            if (pt.Status == PromptStatus.OK) ins = pt.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            else if (pt.Status == PromptStatus.None && prj.HasOrigin) ins = new Point3d(prj.OriginX, prj.OriginY, 0);
            else return;
            // AutoOutline runs only when Run returns without throwing.
            try { ed.WriteMessage("\n" + BeamPlan.Run(doc.Database, prj, o, ins)); AutoOutline(doc, prj); }
            catch (Exception ex) { ed.WriteMessage("\nLỗi MBD: " + ex.Message); RibbonUi.Log("MBD: " + ex); }
        }
    }
}
