/*
 * Commands that draw a foundation plan. MatBang collects options through a dialog, while -MBM asks
 * for each option at the command line. Both load the drawing's project, store it in Ctx.Prj and
 * pass a QuickPlanOpt to RunQuick. RunQuick gets the position of grid intersection 1-A and calls
 * QuickPlan.Run. GiaoBang rebuilds the strip-footing outlines through StripOutline.Rebuild.
 */
namespace TorvoLia
{
    using System;
    using System.Linq;
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.EditorInput;
    using Autodesk.AutoCAD.Geometry;
    using Autodesk.AutoCAD.Runtime;
    using Autodesk.AutoCAD.Windows;

    /// <summary>
    /// Vẽ mặt bằng móng: qua hộp thoại (MatBang) hoặc dòng lệnh thuần (-MBM).
    /// Móng băng (có thể tách đoạn tại giao trục), móng tại giao trục và giằng móng.
    /// </summary>
    public class PlanCmds
    {
        /// <summary>
        /// This is resolved again on every access, so each command works on the drawing that is
        /// active when it runs.
        /// </summary>
        private static Document Doc
        {
            get { return Application.DocumentManager.MdiActiveDocument; }
        }

        public void MatBang()
        {
            var doc = Doc;
            var db = doc.Database;
            var ed = doc.Editor;
            var prj = Storage.Load(db, createIfMissing: true);
            // Đưa dự án vào Ctx ngay.
            Ctx.Prj = prj;

            var dlg = new QuickPlanForm(prj);
            // Any result other than OK ends the command with nothing drawn.
            if (Application.ShowModalDialog(dlg) != System.Windows.Forms.DialogResult.OK)
                return; // huỷ

            RunQuick(doc, prj, dlg.Opt);
        }

        /// <summary>Dòng lệnh thuần: -MBM.</summary>
        [CommandMethod("-MBM")]
        public void MatBangCmd()
        {
            var doc = Doc;
            var db = doc.Database;
            var ed = doc.Editor;
            var prj = Storage.Load(db, createIfMissing: true);
            Ctx.Prj = prj;

            // Shows the default in angle brackets. Empty or blank input returns the default, and
            // other input comes back trimmed. A cancelled prompt returns null, and every caller
            // then returns, so nothing is drawn.
            Func<string, string, string> S = (msg, def) =>
            {
                var pso = new PromptStringOptions("\n" + msg + " <" + def + ">: ") { AllowSpaces = true };
                var pr = ed.GetString(pso);
                if (pr.Status != PromptStatus.OK) return null;
                return pr.StringResult.Trim() == "" ? def : pr.StringResult.Trim();
            };
            // "." returns null. The types argument is a pipe-separated list, so "don|coc" matches
            // either type. Names are compared case-insensitively and the first match wins. An
            // unknown name also gives null, which behaves the same as ".".
            Func<string, string, Mong> M = (name, types) =>
            {
                if (name == ".") return null;
                return prj.Items.FirstOrDefault(i => types.Split('|').Contains(i.Type)
                    && string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
            };

            var opt = new QuickPlanOpt();
            // Khoảng cách thay đổi giữa các trục: chuỗi "6,4,5,4".
            opt.Xs = S("Khoảng cách trục 1, 2, 3...", prj.GridX);
            if (opt.Xs == null) return;
            opt.Ys = S("Khoảng cách trục A, B, C...", prj.GridY);
            if (opt.Ys == null) return;

            // The default is the name of the project's first "bang" item, or "." when there is
            // none.
            string bName = S("Móng băng (. = không)",
                prj.Items.Where(i => i.Type == "bang").Select(i => i.Name).FirstOrDefault() ?? ".");
            if (bName == null) return;
            opt.Strip = M(bName, "bang");
            // The direction, split and axis questions are asked only when a strip item was found.
            if (opt.Strip != null)
            {
                var ph = S("Phương móng băng [Ca/Dung/Ngang]", "Ca");
                if (ph == null) return;
                ph = ph.ToUpperInvariant();
                // Only the first letter of the upper-cased answer is checked. "Ca" sets both
                // StripV and StripH. "dung" gives StripV only and "Ngang" gives StripH only. Any
                // other letter sets neither.
                opt.StripV = ph.StartsWith("C") || ph.StartsWith("D");
                opt.StripH = ph.StartsWith("C") || ph.StartsWith("N");
                var ch = S("Chia đoạn [Lientuc/Tungnhip]", "Lientuc");
                if (ch == null) return;
                // Only an answer starting with T turns Continuous off.
                opt.Continuous = !ch.ToUpperInvariant().StartsWith("T");
                opt.Axes = S("Chỉ các trục (. = tất cả)", ".");
                if (opt.Axes == null) return;
                // "." is stored as an empty string.
                if (opt.Axes == ".") opt.Axes = "";
            }

            string pName = S("Móng tại giao trục (. = không)", ".");
            if (pName == null) return;
            opt.Point = M(pName, "don|coc");

            string gName = S("Giằng móng (. = không)", ".");
            if (gName == null) return;
            opt.Beam = M(gName, "giang");
            // At the command line, beams are always enabled in both directions.
            opt.BeamH = opt.BeamV = true;

            RunQuick(doc, prj, opt);
        }

        // Hỏi vị trí giao trục 1-A; Enter dùng lại điểm đã lưu trong dự án.
        public static void RunQuick(Document doc, Project prj, QuickPlanOpt o)
        {
            var ed = doc.Editor;
            var db = doc.Database;
            // Enter is accepted only when the project already has an origin saved.
            var ppo = new PromptPointOptions(
                "\nChọn vị trí giao trục 1-A" + (prj.HasOrigin ? " <điểm đã dùng lần trước>" : "") + ": ")
            { AllowNone = prj.HasOrigin };
            var ppr = ed.GetPoint(ppo);
            Point3d origin;
            if (ppr.Status == PromptStatus.OK)
                origin = ppr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            else if (ppr.Status == PromptStatus.None && prj.HasOrigin)
                origin = new Point3d(prj.OriginX, prj.OriginY, 0);
            else
                return;
            // The summary text from QuickPlan.Run is printed. If it fails, the user sees the
            // message and the full exception goes to the log.
            try { ed.WriteMessage("\n" + QuickPlan.Run(db, prj, o, origin)); }
            catch (System.Exception ex) { ed.WriteMessage("\nLỗi MBM: " + ex.Message); RibbonUi.Log("MBM: " + ex); }
        }

        /// <summary>
        /// GMB — vẽ lại đường bao móng băng rồi cắt các chỗ giao nhau.
        /// </summary>
        public void GiaoBang()
        {
            var doc = Doc;
            var prj = Storage.Load(doc.Database, createIfMissing: true);
            Ctx.Prj = prj;
            try
            {
                // n is the count returned by Rebuild and is reported to the user.
                int n = StripOutline.Rebuild(doc.Database, prj);
                doc.Editor.WriteMessage(
                    "\nĐã vẽ lại đường bao móng băng ({0} đoạn nét), các chỗ giao nhau đã được cắt.", n);
            }
            catch (System.Exception ex) { doc.Editor.WriteMessage("\nLỗi GMB: " + ex.Message); RibbonUi.Log("GMB: " + ex); }
        }

    }
}
