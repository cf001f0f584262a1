using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TorvoLia
{
    /// <summary>Liên kết KẾT CẤU ↔ MẶT BẰNG:
    ///   block DALMERIX_... trong model space (không có XData VNM_CT) bị thêm / sửa / xoá trong một lệnh
    ///   → sau lệnh, chi tiết và bảng thép theo mặt bằng được vẽ lại.</summary>
    public class KcLink
    {
        static readonly HashSet<Database> hooked = new HashSet<Database>();
        static readonly Dictionary<Database, HashSet<string>> pending =
            new Dictionary<Database, HashSet<string>>();
        static readonly Dictionary<Database, HashSet<ObjectId>> fresh =
            new Dictionary<Database, HashSet<ObjectId>>();

        public static void Init()
        {// khởi động: gắn lắng nghe cho mọi bản vẽ đang mở và bản vẽ mở sau
            DocumentCollection dm = CoreApp.DocumentManager;
            foreach (Document d in dm) Hook(d);
            dm.DocumentCreated += (s, e) =>
            {
                try
                {
                    // Clears any state left under this Database before hooking, since Hook skips a
                    // Database it already holds.
                    if (e.Document != null) Forget(e.Document.Database);
                    Hook(e.Document);
                }
                catch (System.Exception ex) { RibbonUi.Log("KcLink.Hook: " + ex.Message); }
            };
            dm.DocumentToBeDestroyed += (s, e) =>
            { // quên kết nối ngay trước khi đóng bản vẽ
                try { if (e.Document != null) Forget(e.Document.Database); } catch { }
            };
        }
        /// <summary>Quên kết nối lắng nghe — file vừa mở nếu trùng địa chỉ Database
        /// sẽ bỏ qua Hook → mất kết nối, mặt bằng ngừng link.</summary>
        static void Forget(Database db)
        {
            if (db == null) return;
            hooked.Remove(db);
            fresh.Remove(db);
            pending.Remove(db);
            // quên luôn trạng thái theo bản vẽ ở Furnish / WcElev
            try { Furnish.Forget(db); } catch (System.Exception ex) { RibbonUi.Log("Forget Furnish: " + ex.Message); }
            try { WcElevCmds.Forget(db); } catch (System.Exception ex) { RibbonUi.Log("Forget WcElev: " + ex.Message); }
        }
        static void Hook(Document doc)
        {
            // Each Database is subscribed once, so a second Init or DocumentCreated adds no
            // duplicate handlers.
            if (doc == null || hooked.Contains(doc.Database)) return;
            Database db = doc.Database;
            hooked.Add(db);
            // Ghi nhận block Dalmerix mới / bị xoá / bị sửa — trong transaction AutoCAD, KHÔNG đụng được
            // đồ thị đối tượng ở đây. Kiểm tra sẽ thực hiện sau lệnh kết thúc (CommandEnded).
            db.ObjectAppended += (s, e) => { if (!Furnish.Importing) Mark(db, e.DBObject); };
            db.ObjectErased += (s, e) => { if (!Furnish.Importing) Mark(db, e.DBObject); };
            db.ObjectModified += (s, e) => { if (!Furnish.Importing) Mark(db, e.DBObject); };
            // Đánh dấu lệnh lịch sử (U/Undo/MREDO/REDO/OOPS) — lúc đó không ghi nhận block
            // và không tự đồng bộ ở CommandEnded
            doc.CommandWillStart += (s, e) =>
            {
                try
                {
                    string[] g = { "U", "UNDO", "REDO", "MREDO", "OOPS" };
                    // hist is shared by all drawings and reflects the command that started last.
                    hist = g.Contains((e.GlobalCommandName ?? "").ToUpperInvariant());
                }
                catch { hist = false; }
            };
            doc.CommandEnded += (s, e) => Ended(doc, e.GlobalCommandName);
            // A cancelled command still clears its recorded ids and may trigger a sync.
            doc.CommandCancelled += (s, e) => Ended(doc, e.GlobalCommandName);
        }
        static bool On()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser
                    .OpenSubKey(HostApplicationServices.Current.UserRegistryProductRootKey +
                                "\\FixedProfile\\General"))
                    return k == null || Convert.ToString(k.GetValue("VNM_LK_AUTO", "1")) != "0";
            }
            catch { return true; }
        }
        // lệnh không kích hoạt đồng bộ tự động
        static readonly HashSet<string> NoSync = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CN", "QLM", "QLD", "QLTH", "QLBE", "MAU", "GANID", "IDNHAN", "TIMID", "DSID", "RALOI", "DTR",
            "INBO", "KLM", "KLD", "KLTH", "KLDT", "TKM", "TKD", "TKTH", "CATTHEP", "TANG", "CNTANG", "LKBV", "KLKT"
        };

        static bool busy;
        static bool hist;
        static void Mark(Database db, DBObject o)
        {
            try
            {
                // While Sync redraws, busy is set, so objects it changes are not queued again and
                // cannot start another refresh.
                if (busy || hist) return;
                if (!(o is BlockReference)) return;
                HashSet<ObjectId> s;
                if (!fresh.TryGetValue(db, out s)) fresh[db] = s = new HashSet<ObjectId>();
                s.Add(o.ObjectId);
            }
            catch { }
        }
        static void Note(Database db, DBObject o)
        {
            if (busy || hist) return;
            BlockReference br = o as BlockReference;
            if (br == null) return;
            try
            {
                // Only Dalmerix blocks placed directly in model space without VNM_CT XData are
                // queued.
                if (br.OwnerId != SymbolUtilityServices.GetBlockModelSpaceId(db)) return;
                string n = br.Name ?? "";
                if (!n.StartsWith("DALMERIX_", StringComparison.OrdinalIgnoreCase)) return;
                using (ResultBuffer r = br.GetXDataForApplication("VNM_CT")) if (r != null) return;
                HashSet<string> p;
                if (!pending.TryGetValue(db, out p)) pending[db] = p =
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                p.Add(n);
            }
            catch { }
        }
        static void Ended(Document doc, string cmd)
        {
            try { EndedCore(doc, cmd); }
            catch (System.Exception ex) { RibbonUi.Log("KcLink.Ended " + cmd + ": " + ex.Message); }
        }
        static void EndedCore(Document doc, string cmd)
        {
            Database db = doc.Database;
            // (1) xét các block mới/sửa/xoá đã ghi nhận trong lệnh vừa xong
            HashSet<string> p;
            HashSet<ObjectId> s;
            if (fresh.TryGetValue(db, out s) && s.Count > 0)
            {
                // Copy then clear first, so the next command starts with an empty set even when
                // the checks below are skipped.
                List<ObjectId> ids = s.ToList(); s.Clear();
                if (!hist && !busy) try
                {
                    using (OpenCloseTransaction t = db.TransactionManager.StartOpenCloseTransaction())
                        foreach (ObjectId id in ids) if (!id.IsNull && id.IsValid)
                                try { Note(db, t.GetObject(id, OpenMode.ForRead, true)); } catch { }
                }
                catch { }
            }
            // (2) có block chờ → gọi đồng bộ qua LISP
            if (!pending.TryGetValue(db, out p) || p.Count == 0) return;
            string u = (cmd ?? "").ToUpperInvariant();
            // TrimStart('-') lets command-line forms such as "-CN" match the NoSync list. Pending
            // names are dropped rather than kept for a later command.
            if (hist || busy || NoSync.Contains(u.TrimStart('-')) || !On()) { p.Clear(); return; }
            // The redraw runs through LISP after the command finishes; vnm-kc-link below does the
            // work.
            try { doc.SendStringToExecute("(vnm:kc-auto)\n", true, false, false); } catch { }
        }

        // ── LISP util ──
        [LispFunction("vnm-kc-pending")]
        public object PendingNames(ResultBuffer args)
        {// danh sách tên block đang chờ, cách nhau dấu phẩy
            if (!Lic.LispOk("vnm-kc-pending")) return null;
            Document doc = CoreApp.DocumentManager.MdiActiveDocument;
            HashSet<string> p;
            // An empty string means no drawing or nothing queued; null means the license check
            // failed.
            if (doc == null || !pending.TryGetValue(doc.Database, out p)) return "";
            return string.Join(",", p);
        }
        [LispFunction("vnm-kc-link")]
        public object Sync(ResultBuffer args)
        {
            if (!Lic.LispOk("vnm-kc-link")) return null;
            Document doc = CoreApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            Database db = doc.Database;
            HashSet<string> p;
            if (!pending.TryGetValue(db, out p) || p.Count == 0) return 0;
            List<string> names = p.ToList();
            // The queue is emptied before the redraw, so blocks changed by the redraw itself start
            // a fresh queue.
            p.Clear();
            int n = 0;
            busy = true;
            try
            {
                if (Storage.Load(db, false) == null) return 0;
                Project pr = Cmds.Open(db);
                HashSet<string> ids = new HashSet<string>();
                bool wasStruc = false;
                bool wasBeams = false;
                bool wasBody = false;
                foreach (Mong m in pr.Items)
                {
                    string key = "DALMERIX_" + Acad.SafeName(m.Name);
                    // A block name matches an item when it equals the key or extends it after an
                    // underscore: for key DALMERIX_A, DALMERIX_A and DALMERIX_A_1 match but DALMERIX_AB does
                    // not.
                    if (names.Any(x => x.Equals(key, StringComparison.OrdinalIgnoreCase) ||
                                       x.StartsWith(key + "_", StringComparison.OrdinalIgnoreCase)))
                    {
                        ids.Add(m.Id);
                        // bảng xét đúng tập tên đang chờ
                        if (Defs.IsBeam(m.Type)) wasBeams = true;
                        else if (Defs.IsBody(m.Type)) wasBody = true;
                        else wasStruc = true;
                    }
                }
                if (ids.Count == 0) return 0;
                // dựng lại viền TRƯỚC; bảng sau mới đo đúng nét mới.
                if (wasStruc) { try { StripOutline.Rebuild(db, pr); } catch { } }
                // Details for the matched items are redrawn first; the schedule passes below use
                // an empty id set and are split by group.
                n = Cmds.RefreshDrawn(db, pr, ids, null);
                // Bảng tách theo nhóm: kết cấu, dầm, thân
                if (wasStruc) n += Cmds.RefreshDrawn(db, pr, new HashSet<string>(), false);
                if (wasBeams) n += Cmds.RefreshDrawn(db, pr, new HashSet<string>(), true);
                if (wasBody) n += Cmds.RefreshDrawn(db, pr, new HashSet<string>(), false, true);
                if (n > 0)
                    doc.Editor.WriteMessage("\nDalmerix: mặt bằng kết cấu đổi — đã vẽ lại {0} chi tiết / bảng thép theo mặt bằng (U để hoàn tác).", n);
            }
            catch (System.Exception ex) { RibbonUi.Log("vnm-kc-link: " + ex); }
            finally { busy = false; }
            // Total count of redrawn details and schedules; 0 when nothing matched or loading
            // failed.
            return n;
        }
    }
}
