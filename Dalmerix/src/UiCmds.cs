using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = System.Exception;

namespace TorvoLia
{
    /// <summary>Lệnh có hộp thoại: QLM (quản lý móng), LUOI / LUOIKT (lưới trục) và hộp chọn file dùng chung.</summary>
    public class UiCmds
    {
        static Document Doc { get { return Application.DocumentManager.MdiActiveDocument; } }

        /// <summary>Bộ layer cho lưới trục ("KC" / "KT"); null = giữ theo dự án.</summary>
        public static string PresetLay;

        /// <summary>
        /// Common dialogs are owned by the AutoCAD window, so they never open behind it.
        /// </summary>
        public static DialogResult ShowDlg(CommonDialog dlg)
        {
            IWin32Window owner = KtUiBridge.OwnerWin();
            return owner != null ? dlg.ShowDialog(owner) : dlg.ShowDialog();
        }

        static readonly bool mono = Type.GetType("Mono.Runtime") != null;

        /// <summary>
        /// Draws c into bmp at r as it shows on screen. .NET's DrawToBitmap draws the children too; Mono's paints
        /// only c's client area (no frame or border) at r's corner, so there each visible child is drawn on top at
        /// its offset, bottom of the z-order first, cut to c's client area. Under a hidden c (a dialog run without
        /// showing it) every child reads hidden, so then all are drawn.
        /// </summary>
        public static void Snap(Control c, Bitmap bmp, Rectangle r)
        {
            c.DrawToBitmap(bmp, r);
            if (!mono) return;
            using (var g = Graphics.FromImage(bmp))
            {
                g.SetClip(Rectangle.Intersect(r, new Rectangle(r.Location, c.ClientSize)));
                for (int i = c.Controls.Count - 1; i >= 0; i--)
                {
                    var k = c.Controls[i];
                    if ((!k.Visible && c.Visible) || k.Width <= 0 || k.Height <= 0) continue;
                    using (var kb = new Bitmap(k.Width, k.Height))
                    { Snap(k, kb, new Rectangle(Point.Empty, k.Size)); g.DrawImageUnscaled(kb, r.X + k.Left, r.Y + k.Top); }
                }
            }
        }

        /// <summary>QLM — hộp thoại QUẢN LÝ MÓNG: loại móng, thông số, số lượng; sau đó vẽ / đặt / thống kê.</summary>
        public void Main()
        {
            Document doc = Doc; var db = doc.Database; var ed = doc.Editor;
            using (Ctx.BodyMode(false))
            using (Ctx.Mode(false))
            {
                var prj = Cmds.Open(db);
                foreach (var i in prj.Items) i.OrigName = i.Name;      // tên lúc mở — để biết móng nào bị đổi tên
                // A foundation type is added only when there is none, so the dialog never opens empty.
                if (!prj.Items.Any(i => Defs.IsFoundation(i.Type)))
                { prj.Items.Add(Project.NewItem("don", prj.NextName("don"))); prj.Sel = prj.Items.Last().Id; }
                else if (prj.Current == null || !Defs.IsFoundation(prj.Current.Type))
                    prj.Sel = prj.Items.First(i => Defs.IsFoundation(i.Type)).Id;

                Dictionary<string, int> counts; List<StripInst> strips;
                Acad.CountPlacements(db, prj, out counts, out strips, null);
                // Snapshots are taken before the dialog edits prj, so Changed compares with them after saving.
                var snap = Cmds.Snapshot(prj);
                var snapSet = Cmds.SnapSettings(prj);

                var dlg = new MainForm(prj, counts, strips, false);
                Application.ShowModalDialog(dlg);
                if (dlg.Discard)
                {
                    Ctx.Prj = Storage.Load(db, true);                // huỷ: trả lại bản đã lưu
                    ed.WriteMessage("\nĐã hủy thay đổi."); return;
                }
                Storage.Save(db, prj);
                try { Acad.SyncBlocks(db, prj); ed.Regen(); }
                catch (Exception e2) { ed.WriteMessage("\nKhông cập nhật được block: " + e2.Message); }
                try
                {
                    var changed = Cmds.Changed(prj, snap, snapSet);
                    if (changed.Count > 0)
                    {
                        int n = Cmds.RefreshDrawn(db, prj, changed, false);
                        if (n > 0) { ed.WriteMessage("\nĐã tự cập nhật {0} chi tiết / bảng thống kê theo thay đổi.", n); ed.Regen(); }
                    }
                }
                catch (Exception e3) { ed.WriteMessage("\nKhông tự cập nhật được chi tiết: " + e3.Message); RibbonUi.Log("RefreshDrawn mong: " + e3); }
                var pre = prj.Current;
                // Preselect is cleared in finally, so only the follow-up started here sees it.
                Cmds.Preselect = pre;
                try
                {
                    var c = new Cmds();
                    switch (dlg.Act)
                    {
                        case "ct": c.ChiTiet(); break;
                        case "ctn": Cmds.DrawMany(doc, prj, dlg.BatchIds.Select(id => prj.Items.FirstOrDefault(i => i.Id == id)).Where(i => i != null).ToList()); break;
                        case "dat":
                            if (pre == null) break;
                            if (pre.Type == "bang") c.MongBang();
                            else if (pre.Type == "giang") c.Giang();
                            else c.DatMong();
                            break;
                        case "luoi": LuoiDlg(); break;
                        case "kl": c.KhoiLuong(); break;
                    }
                }
                finally { Cmds.Preselect = null; }
            }
        }

        /// <summary>LUOI / LUOIKT — lưới trục: hộp thoại GridForm (chạy script: hỏi khoảng cách trục trên dòng lệnh),
        /// rồi chọn giao trục đầu và vẽ.</summary>
        public void LuoiDlg()
        {
            Document doc = Doc; var db = doc.Database; var ed = doc.Editor;
            var prj = Cmds.Open(db);
            // The preset goes into the project before the dialog is built, so its layer choice shows it.
            if (!string.IsNullOrEmpty(PresetLay)) prj.S["gLay"] = PresetLay;
            if (Cmds.ScriptMode())
            {
                Func<string, string, string> ask = (m, def) =>
                {
                    var r = ed.GetString(new PromptStringOptions("\n" + m + " <" + def + ">: ") { AllowSpaces = true });
                    if (r.Status != PromptStatus.OK) return null;
                    return r.StringResult.Trim() == "" ? def : r.StringResult.Trim();
                };
                string gx = ask("Khoảng cách trục số (phương X)", prj.GridX); if (gx == null) return;
                string gy = ask("Khoảng cách trục chữ (phương Y)", prj.GridY); if (gy == null) return;
                if (Views.ParseSp(gx).Length == 0 && Views.ParseSp(gy).Length == 0) { ed.WriteMessage("\nNhập ít nhất một khoảng cách trục."); return; }
                prj.GridX = gx; prj.GridY = gy;
            }
            else
            {
                var f = new GridForm(prj);
                Application.ShowModalDialog(f);
                if (!f.Ok) { ed.WriteMessage("\nĐã hủy vẽ lưới trục."); return; }
            }
            Storage.Save(db, prj);
            var pt = ed.GetPoint(new PromptPointOptions("\nChọn vị trí giao trục " + Views.AxisNum(0) + "-" + Views.AxisChu(0)
                + (prj.HasOrigin ? " <điểm đã dùng lần trước>" : "") + ": ") { AllowNone = prj.HasOrigin });
            Point3d at;
            if (pt.Status == PromptStatus.OK) at = pt.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            else if (pt.Status == PromptStatus.None && prj.HasOrigin) at = new Point3d(prj.OriginX, prj.OriginY, 0);
            else return;
            double[] xs = Views.ParseSp(prj.GridX), ys = Views.ParseSp(prj.GridY);
            try
            {
                Cmds.DrawGrid(db, prj, xs, ys, at);
                prj.OriginX = at.X; prj.OriginY = at.Y; prj.HasOrigin = true;
                Storage.Save(db, prj);
                ed.WriteMessage("\nĐã vẽ lưới {0} × {1} trục ({2} → {3}, {4} → {5}).", xs.Length + 1, ys.Length + 1,
                    Views.AxisNum(0), Views.AxisNum(xs.Length), Views.AxisChu(0), Views.AxisChu(ys.Length));
            }
            catch (Exception ex) { ed.WriteMessage("\nLỗi vẽ lưới trục: " + ex.Message); RibbonUi.Log("LUOI: " + ex); }
        }
    }
}
