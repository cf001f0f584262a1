/*
 * Links layout files (.mbtd) to the drawing through LISP calls. The command entry dispatches an
 * action word to helpers that create, list, check, reload and repoint link records kept through
 * MbtdLink. Each draw is bracketed by a handle seed: SEED or BEGIN records db.Handseed, and NEW or
 * END hand it to MbtdLink.Collect, then reset it so it serves one draw only. BEGIN swaps the
 * shared PlanState and UiMem values for the file's layout after taking an MbtdSnap; END, an
 * exception, or an Idle check once no command is running puts them back. MbtdWatch watches link
 * folders and, on Idle after a file event or a document activation, compares each file's HEAD id
 * and rev with the stored ones. It warns once per rev and reloads the drag-and-drop frame when its
 * file changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.Runtime;

namespace TorvoLia {
    // liên kết file bố trí (MBTD) với bản vẽ, do lisp gọi
    // (vnm-mbtd-link NEW/ERASE/LIST/CHECK/BACKUP/INFO/PATH...):
    // bản vẽ trữ mã đối tượng + rev của file .mbtd (NOD dictionary),
    // file có HEAD (rev; id) để biết đã sửa.
    internal class MbtdSnap {  // trạng thái MBTD lúc nạp liên kết (để trả lại khi vẽ lỗi/hủy)
        /// <summary>
        /// Each field mirrors one PlanState member; lot holds the same list reference as
        /// PlanState.LotPoly, not a copy of its points.
        /// </summary>
        private PgOpt opt; private bool editing; private bool hasLot;
        private PgFree edit; private PgPlan editPlan; private string editSig; private PgOpt editOpt0;
        private double ox, oy, ux, uy; private List<double[]> lot;
        /// <summary>
        /// Filled by Take with the UiMem value of every entry in Keys.
        /// </summary>
        private Dictionary<string, string> mem = new Dictionary<string, string>();
        /// <summary>
        /// Only these UiMem entries are saved and put back; any other entry keeps whatever value it
        /// has when Restore runs.
        /// </summary>
        internal static readonly string[] Keys = new string[] { "mbtd_furn", "mbtd_label", "mbtd_dim",
            "mbtd_axes", "mbtd_cut", "mbtd_elev", "mbtd_steps", "mbtd_cutn", "mbtd_cutmode", "mbtd_cutlist",
            "mbtd_elevn" };
        /// <summary>
        /// Reads the current PlanState and UiMem values so Restore can write the same values back
        /// later.
        /// </summary>
        internal static MbtdSnap Take() {
            var s = new MbtdSnap { opt = PlanState.Opt, editing = PlanState.Editing, edit = PlanState.Edit,
                editPlan = PlanState.EditPlan, editSig = PlanState.EditSig, editOpt0 = PlanState.EditOpt0,
                hasLot = PlanState.HasLot, ox = PlanState.Ox, oy = PlanState.Oy, ux = PlanState.Ux,
                uy = PlanState.Uy, lot = PlanState.LotPoly };
            foreach (var k in Keys) s.mem[k] = UiMem.Get(k);
            return s;
        }
        /// <summary>
        /// Writes every captured value back; a null UiMem value is stored as an empty string.
        /// </summary>
        internal void Restore() {
            PlanState.Opt = opt; PlanState.Editing = editing; PlanState.Edit = edit;
            PlanState.EditPlan = editPlan; PlanState.EditSig = editSig; PlanState.EditOpt0 = editOpt0;
            PlanState.HasLot = hasLot; PlanState.Ox = ox; PlanState.Oy = oy; PlanState.Ux = ux;
            PlanState.Uy = uy; PlanState.LotPoly = lot;
            foreach (var kv in mem) UiMem.Set(kv.Key, kv.Value ?? "");
        }
    }
    public class MbtdLinkCmds {  // LISP-only: vnm-mbtd-link
        /// <summary>
        /// Invariant culture keeps numbers in LISP strings and hex handle parsing independent of
        /// the machine's locale.
        /// </summary>
        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        /// <summary>
        /// Handle seed of the pending draw; -1 means none. seedDb ties it to one drawing, so a seed
        /// taken in another document is ignored.
        /// </summary>
        private static long seed = -1;
        private static Database seedDb;
        /// <summary>
        /// Non-null only between a BEGIN and the restore that follows it; napFree and napRec are
        /// set and cleared together with it.
        /// </summary>
        private static MbtdSnap snap;      // trang thai MBTD luc nap lien ket
        private static PgFree napFree;     // bo tri vua nap (de ghi lai lien ket khi ve)
        private static MbtdLinkRec napRec;

        // chuoi lisp an toan (thoat \ va ")
        private static string Q(string s) { return "\"" + (s ?? "").Replace("\\", "\\\\")
            .Replace("\"", "\\\"") + "\""; }
        /// <summary>
        /// Falls back to the input when GetFileName throws.
        /// </summary>
        private static string Name(string p) { try { return Path.GetFileName(p); }
            catch { return p; } }

        [LispFunction("vnm-mbtd-link")]
        public object Lisp(ResultBuffer args) {
            // Calls made before the license check passes get nil back.
            if (!Lic.LispOk("vnm-mbtd-link")) return null;
            // A null argument list acts as empty, so a missing action or key reads as "".
            TypedValue[] a = args == null ? new TypedValue[0] : args.AsArray();
            // The action is upper-cased, so "new" and "NEW" both match; the key keeps its case.
            string act = (a.Length > 0 ? Convert.ToString(a[0].Value, CI) : "").ToUpperInvariant();
            string key = a.Length > 1 ? Convert.ToString(a[1].Value, CI) : "";
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return null;
            Database db = doc.Database;
            try {
                switch (act) {
                    // SEED must come before drawing: NEW only records objects created after this
                    // handle value.
                    case "SEED": seedDb = db; seed = db.Handseed.Value; return "OK";
                    case "NEW": return New(doc);
                    case "LIST": return List(doc);
                    case "CHECK": return Check(doc, key);
                    case "BACKUP": return MbtdLink.Backup(doc);
                    // ERASE returns 0 when no record has the key, otherwise whatever
                    // MbtdLink.Erase returns.
                    case "ERASE": { var r = Find(db, key); return r == null ? (object)0 : MbtdLink.Erase(db, r); }
                    case "BEGIN": return Begin(doc, key);
                    case "END": return End(doc, key);
                    case "WATCH": return MbtdWatch.Check(doc);
                    case "FRAME": return MbtdWatch.Frame();
                    case "SAME": return Same(doc);
                    case "SAVEFILE": return SaveFile(doc, key);
                    case "INFO": { var r = Find(db, key); return r == null ? null : MbtdLink.Info(db, r); }
                    case "PATH": {
                        var r = Find(db, key);
                        string p2 = a.Length > 2 ? Convert.ToString(a[2].Value, CI) : "";
                        // PATH needs an existing record and an existing target file. It then
                        // rewrites the stored path and starts watching the new folder.
                        if (r == null || !File.Exists(p2)) return "Không có file";
                        r.Path = p2;
                        MbtdLink.Put(db, r);
                        MbtdWatch.Watch(p2);
                        return "OK";
                    }
                }
            } catch (System.Exception ex) {
                RibbonUi.Log("vnm-mbtd-link " + act + ": " + ex);
                // A failing BEGIN or END must not leave PlanState holding the loaded layout, so
                // the snapshot is restored before the error text is returned.
                if (act == "END" || act == "BEGIN") RestoreSnap();
                return "LỖI: " + ex.Message;
            }
            // Unknown actions return nil.
            return null;
        }

        /// <summary>
        /// Linear search; the first record whose key matches exactly (case-sensitive) wins.
        /// </summary>
        private static MbtdLinkRec Find(Database db, string key) {
            foreach (var r in MbtdLink.All(db)) if (r.Key == key) return r;
            return null;
        }

        // bố trí đang sửa đã có liên kết trong bản vẽ thì trả (khóa ngày-vẽ đường-dẫn)
        private static string Same(Document doc) {
            // Only a layout being edited, with a non-empty document id, can match a link.
            if (!PlanState.Editing || PlanState.Edit == null || PlanState.Edit.Doc == null
                || string.IsNullOrEmpty(PlanState.Edit.Doc.Id)) return null;
            string id = PlanState.Edit.Doc.Id;
            Database db = doc.Database;
            MbtdLinkRec best = null;
            // best is overwritten on each match, so the last live record in All's order is
            // returned.
            foreach (var r in MbtdLink.All(db))    // liên kết cuối cùng còn sống
                if (r.Id == id && Alive(db, r)) best = r;
            // Result is a LISP list (key drawn path) with each part quoted by Q; nil when nothing
            // matches.
            return best == null ? null : "(" + Q(best.Key) + " " + Q(best.Drawn) + " " + Q(best.Path) + ")";
        }

        /// <summary>
        /// Writes the edited layout over the linked file as UTF-8 without a BOM, keyed by the
        /// record's path rather than the frame's file.
        /// </summary>
        private static string SaveFile(Document doc, string key) {
            Database db = doc.Database;
            var r = Find(db, key);
            PgFree f = PlanState.Edit;
            if (r == null || f == null) return "Không có liên kết / bố trí.";
            // Layouts marked read-only are refused before anything is written.
            if (f.Doc != null && f.Doc.ReadOnly) return "Bố trí mở từ file của bản Dalmerix mới hơn (chỉ xem) — không lưu được.";
            File.WriteAllText(r.Path, PlanStore.Save(f, MbtdEdit.Extra(f), true), new System.Text.UTF8Encoding(false));
            MbEditor ed = MbtdEdit.Instance;
            // The frame's LastFile is set only when empty, so a file it already has open is not
            // replaced.
            if (ed != null && string.IsNullOrEmpty(ed.LastFile)) ed.LastFile = r.Path;
            return "OK";
        }

        // tạo file + liên kết ngay khi vẽ mặt bằng;
        // chỉ tạo file khi có đối tượng mới để liên kết.
        // forced: ghi đúng đường dẫn đó
        internal static string NewAt(Document doc, string path) { return New(doc, path); }

        /// <summary>
        /// The seed is reset before any other check, so every exit after the first test consumes
        /// it. A second NEW after a single draw returns "".
        /// </summary>
        private static string New(Document doc, string forced = null) {
            Database db = doc.Database;
            if (seed < 0 || !object.ReferenceEquals(seedDb, db)) return ""; // không có mốc (đã dùng hoặc bản vẽ khác)
            long before = seed;
            seed = -1;                  // một mốc cho một lần vẽ
            // Needs an editing session with a built plan; a machine-proposed plan only gets the
            // advice message.
            if (!PlanState.Editing || PlanState.Edit == null || PlanState.EditPlan == null)
                return "Phương án máy đề xuất: chưa liên kết file .mbtd "
                    + "(muốn sửa ở Dalmerix 3D / app rồi cập nhật bản vẽ: mở khung kéo thả → \"Từ phương án máy\" → vẽ).";
            PgFree f = PlanState.Edit;
            if (f.Doc != null && f.Doc.ReadOnly) return "Bố trí mở từ file của bản Dalmerix mới hơn (chỉ xem) — không lưu được, chưa liên kết với bản vẽ.";
            var ents = new Dictionary<string, string>();
            var views = new List<string>();
            // Collect fills ents and views from objects created since the seed value in before.
            MbtdLink.Collect(db, before, ents, views);
            // Nothing new was drawn: no file is written, and the seed is still spent.
            if (ents.Count == 0 && views.Count == 0) return "";   // không có đối tượng mới — không tạo file
            MbEditor ed = MbtdEdit.Instance;
            // Path order is forced, then the frame's LastFile, then DefaultPath. For example, a
            // relative "plan.mbtd" is not rooted, so DefaultPath is used.
            string path = forced ?? (ed != null ? ed.LastFile : null);
            if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path)
                || !Directory.Exists(Path.GetDirectoryName(path)))
                path = MbtdLink.DefaultPath(doc, f);
            File.WriteAllText(path, PlanStore.Save(f, MbtdEdit.Extra(f), true), new System.Text.UTF8Encoding(false));
            if (forced == null && ed != null && string.IsNullOrEmpty(ed.LastFile)) ed.LastFile = path;
            // The record keeps the layout id and rev as written; List, Check and MbtdWatch later
            // compare the file's HEAD against them.
            MbtdLinkRec r = new MbtdLinkRec {
                Path = path, Id = f.Doc.Id, Rev = f.Doc.Rev,
                Drawn = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CI),
                Ox = MbtdCmds.dOx, Oy = MbtdCmds.dOy, Ux = MbtdCmds.dUx, Uy = MbtdCmds.dUy,
                Lot = MbtdLink.LotStr(PlanState.LotPoly), Ents = ents, Views = views };
            MbtdLink.Put(db, r);
            MbtdWatch.Watch(path);
            // Marks this rev as already reported, so the watcher does not prompt about the file
            // just written.
            MbtdWatch.Told(db, r);
            return "Đã lưu bố trí vào \"" + path + "\" (lần sửa " + r.Rev.ToString(CI) + ") và liên kết với bản vẽ ("
                + ents.Count.ToString(CI) + " đối tượng, " + views.Count.ToString(CI) + " hình liên kết). "
                + "Sửa bố trí ở Dalmerix 3D / app / khung kéo thả, lưu file rồi gõ MBTDNAP để vẽ lại theo file.";
        }

        /// <summary>
        /// Builds one list per live record: (key path id drawnRev fileRev status drawn). fileRev is
        /// -1 when no HEAD is read.
        /// </summary>
        private static string List(Document doc) {
            Database db = doc.Database;
            var sb = new System.Text.StringBuilder("(");
            foreach (var r in MbtdLink.All(db)) {
                // Records with no surviving object or view are removed while listing, so LIST also
                // edits the drawing's link store.
                if (!Alive(db, r)) { MbtdLink.Remove(db, r.Key); continue; }   // mồ côi -> tự dọn
                MbtdHead h = MbtdLink.Head(r.Path);
                // Status order: no HEAD and no file, no HEAD but file present, different id, newer
                // file rev, else in step. For example, file rev 5 against drawn rev 3 with the
                // same id gives the newer-rev status.
                string st = h == null ? (File.Exists(r.Path) ? "hong" : "mat")
                    : h.Id != r.Id ? "khac" : h.Rev > r.Rev ? "moi" : "ok";
                sb.Append("(" + Q(r.Key) + " " + Q(r.Path) + " " + Q(r.Id) + " " + r.Rev.ToString(CI)
                    + " " + (h != null ? h.Rev : -1).ToString(CI) + " " + Q(st) + " " + Q(r.Drawn) + ")");
            }
            return sb.Append(")").ToString();
        }

        private static bool Alive(Database db, MbtdLinkRec r) {   // còn ít nhất 1 đối tượng được lưu hay hình liên kết còn sống
            // Entity keys are hex handle strings; for example, "2A3F" parses to 10815 and is
            // looked up as that handle.
            foreach (string hx in r.Ents.Keys) {
                long v;
                ObjectId id;
                // Unparseable keys and handles unknown to this database are skipped rather than
                // failing.
                if (long.TryParse(hx, NumberStyles.HexNumber, CI, out v)
                    && db.TryGetObjectId(new Handle(v), out id) && !id.IsErased) return true;
            }
            using (Transaction tr = db.TransactionManager.StartTransaction()) {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                // The && makes sure Enumerable, and its GetAt, only runs when the VNM_VIEWS entry
                // exists.
                bool any = nod.Contains("VNM_VIEWS") && Enumerable(r.Views, nod, tr);
                tr.Commit();
                return any;
            }
        }
        /// <summary>
        /// True when any name in ks is a key of VNM_VIEWS; an empty list gives false.
        /// </summary>
        private static bool Enumerable(List<string> ks, DBDictionary nod, Transaction tr) {
            var vd = (DBDictionary)tr.GetObject(nod.GetAt("VNM_VIEWS"), OpenMode.ForRead);
            foreach (string k in ks) if (vd.Contains(k)) return true;
            return false;
        }

        // (co-file id-khop rev-file rev-ve so-A so-E ten nguoi-sua luc-luu)
        private static string Check(Document doc, string key) {
            Database db = doc.Database;
            var r = Find(db, key);
            // An unknown key gives nil rather than a list.
            if (r == null) return null;
            MbtdHead h = MbtdLink.Head(r.Path);
            int nA, nE; string nm; MbtdLink.Diff(db, r, out nA, out nE, out nm);
            return "(" + (h != null ? "T" : "nil") + " " + (h != null && h.Id == r.Id ? "T" : "nil") + " "
                + (h != null ? h.Rev : -1).ToString(CI) + " " + r.Rev.ToString(CI) + " " + nA.ToString(CI) + " "
                + nE.ToString(CI) + " " + Q(nm) + " " + Q(h != null ? h.By : "") + " "
                + Q(h != null ? h.Saved : "") + ")";
        }

        private static string Begin(Document doc, string key) {
            Database db = doc.Database;
            var r = Find(db, key);
            if (r == null) return "Không có liên kết " + key;
            if (!File.Exists(r.Path)) return "Không thấy file " + r.Path;
            // PlanState.Load runs first because its Opt is passed to PlanStore.Load while parsing
            // the file.
            PlanState.Load();
            Dictionary<string, string> extra;
            string note;
            PgFree f = PlanStore.Load(File.ReadAllText(r.Path, System.Text.Encoding.UTF8), PlanState.Opt, out extra, out note);
            PgPlan p = PlanGen.FreeBuild(f);
            // Validation happens before any shared state is touched, so a refusal leaves the
            // current session as it was.
            if (PlanGen.EditHasErrors(p)) return "Bố trí trong file còn lỗi (khối chồng / ô trống) — mở bằng khung kéo thả / Dalmerix 3D sửa trước.";
            // Undoes a swap left over from an earlier BEGIN, so the new snapshot captures the real
            // state and not a previously loaded layout.
            RestoreSnap();                      // phòng lần trước còn sót
            snap = MbtdSnap.Take();
            napFree = f; napRec = r;
            // Opt and EditOpt0 are separate clones of the file's options, so later edits to Opt do
            // not change the baseline.
            PlanState.Opt = f.O.Clone();
            PlanState.Editing = true; PlanState.Edit = f; PlanState.EditPlan = p;
            PlanState.EditSig = PlanState.Sig(PlanState.Opt); PlanState.EditOpt0 = PlanState.Opt.Clone();
            PlanState.HasLot = true;
            // Placement comes from the record, as stored at NEW or by the last END.
            PlanState.Ox = r.Ox; PlanState.Oy = r.Oy; PlanState.Ux = r.Ux; PlanState.Uy = r.Uy;
            var lot = PlanStore.LotOf(f, extra);
            // The file's lot polygon is used only with at least 3 points and when it is not the
            // plain W by D rectangle (tolerance 1.0); otherwise the lot string saved in the record
            // is parsed.
            PlanState.LotPoly = (lot != null && lot.Count >= 3 && !PlanLot.IsRect(lot, f.O.W, f.O.D, 1.0))
                ? lot : MbtdLink.LotParse(r.Lot);
            MbtdEdit.ApplyExtra(extra, false);
            // The seed is set last, so END collects whatever the drawing command after this call
            // creates.
            seedDb = db; seed = db.Handseed.Value;   // đánh dấu mốc: END sẽ gom đối tượng mới vẽ
            EventHandler h = null;
            // Waits for an Idle moment with no command running, unhooks itself, and restores the
            // snapshot if END has not already done so. This covers a draw that is cancelled or
            // stops partway.
            h = (s, ea) => {
                var d = AcApp.DocumentManager.MdiActiveDocument;
                if (d != null && !string.IsNullOrEmpty(d.CommandInProgress)) return; // lệnh còn đang chạy
                AcApp.Idle -= h;
                if (snap != null) {
                    RibbonUi.Log("MBTDNAP: tra lai trang thai MBTD (lenh dung giua chung)");
                    RestoreSnap();
                }
            };
            AcApp.Idle += h;
            return "OK";
        }
        /// <summary>
        /// Safe to call repeatedly. The nap fields are cleared even when Restore throws, which is
        /// logged.
        /// </summary>
        private static void RestoreSnap() {
            if (snap != null) { try { snap.Restore(); } catch (System.Exception ex) { RibbonUi.Log("MbtdSnap: " + ex.Message); } }
            snap = null; napFree = null; napRec = null;
        }

        private static string End(Document doc, string key) {
            Database db = doc.Database;
            try {
                // END only accepts the key given to BEGIN, in the same drawing, with the seed
                // still pending.
                if (napRec == null || napRec.Key != key || seed < 0 || !object.ReferenceEquals(seedDb, db))
                    return "Chưa nạp (BEGIN).";
                var ents = new Dictionary<string, string>();
                var views = new List<string>();
                // Like NEW, the seed is spent right after collecting.
                MbtdLink.Collect(db, seed, ents, views);
                seed = -1;
                var r = napRec;
                // The stored handles and views are replaced, not merged, and the id and rev are
                // taken from the layout loaded at BEGIN.
                r.Ents = ents; r.Views = views; r.Rev = napFree.Doc.Rev;
                r.Id = napFree.Doc.Id; r.Drawn = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CI);
                // Without a current lot polygon, the record keeps its previous lot string.
                if (PlanState.LotPoly != null) r.Lot = MbtdLink.LotStr(PlanState.LotPoly);
                MbtdLink.Put(db, r);
                MbtdWatch.Told(db, r);   // đã vẽ theo bản này rồi — không nhắc lại
                return "Đã vẽ lại theo \"" + Path.GetFileName(r.Path) + "\" (lần sửa " + r.Rev.ToString(CI)
                    + "): " + ents.Count.ToString(CI) + " đối tượng, " + views.Count.ToString(CI) + " hình liên kết.";
            } finally {
                // Runs on every exit, including the "not loaded" return, so any END call ends a
                // pending BEGIN session.
                RestoreSnap();
            }
        }
    }
    // theo dõi liên kết MBTD.
    // Phát hiện bằng FileSystemWatcher (file đổi là biết) + soát khi kích hoạt
    // bản vẽ, việc soát chạy lúc Idle; cả file đang mở trong khung kéo thả.
    internal static class MbtdWatch {
        /// <summary>
        /// One watcher per folder; folder names compare case-insensitively and watchers are kept
        /// for the session.
        /// </summary>
        private static readonly Dictionary<string, FileSystemWatcher> ws = new Dictionary<string, FileSystemWatcher>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Key is database pointer plus link key, value is the highest file rev already reported;
        /// the lock guards it.
        /// </summary>
        private static readonly Dictionary<string, long> told = new Dictionary<string, long>(); // DocPtr|key -> lần file đã báo, tránh kêu lặp
        /// <summary>
        /// Watcher callbacks on other threads only set dirty and due; the real check happens on
        /// Idle.
        /// </summary>
        private static volatile bool dirty;
        private static DateTime due = DateTime.MinValue;
        private static TrayItem tray;
        private static string frameDir; private static string frameTold;

        internal static void Hook() {   // nối một lần
            DocumentCollection dm = AcApp.DocumentManager;
            // Activation asks for an immediate check; file events delay it by 1.5 s so bursts of
            // writes settle first.
            dm.DocumentActivated += delegate(object s, DocumentCollectionEventArgs e) { dirty = true; due = DateTime.Now; };
            AcApp.Idle += OnIdle;
            dirty = true;  // soát lần đầu sau khi nạp
        }
        /// <summary>
        /// For example, pointer 12345 and key "A1" give "12345|A1", so the same key in two open
        /// drawings is tracked separately.
        /// </summary>
        private static string K(Database db, MbtdLinkRec r) { return ((long)db.UnmanagedObject).ToString(CultureInfo.InvariantCulture) + "|" + r.Key; }

        internal static void Told(Database db, MbtdLinkRec r) { lock (told) told[K(db, r)] = r.Rev; }

        /// <summary>
        /// Returns quietly when the folder is missing or already watched; errors are logged, not
        /// thrown.
        /// </summary>
        internal static void Watch(string path) {   // theo dõi cả thư mục file (mạng có thể không báo — thì soát Idle lo)
            try {
                string dir = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                lock (ws) {
                    if (ws.ContainsKey(dir)) return;
                    var w = new FileSystemWatcher(dir, "*.mbtd") {
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite };
                    FileSystemEventHandler h = delegate { dirty = true; due = DateTime.Now.AddSeconds(1.5); };
                    w.Changed += h; w.Created += h;
                    // Renamed needs its own handler because it uses a different delegate type than
                    // Changed and Created.
                    w.Renamed += delegate { dirty = true; due = DateTime.Now.AddSeconds(1.5); };
                    w.EnableRaisingEvents = true;
                    ws[dir] = w;
                }
            } catch (System.Exception ex) { RibbonUi.Log("MbtdWatch: " + ex.Message); }
        }
        // Idle: soát liên kết bản vẽ và file đang mở trong khung kéo thả
        private static void OnIdle(object sender, EventArgs e) {
            // The frame's file folder is watched too; frameDir stops Watch being called on every
            // Idle for the same folder.
            MbEditor ed = MbtdEdit.Instance;
            if (ed != null && !string.IsNullOrEmpty(ed.LastFile)) {   // khung kéo thả đang mở file: theo dõi cả thư mục file đó
                try { string d0 = Path.GetDirectoryName(ed.LastFile);
                    if (!string.Equals(d0, frameDir, StringComparison.OrdinalIgnoreCase)) { frameDir = d0; Watch(ed.LastFile); }
                } catch { } }
            // Nothing runs until a change is flagged and its delay has passed.
            if (!dirty || DateTime.Now < due) return;
            Document d = AcApp.DocumentManager.MdiActiveDocument;
            if (d == null || !string.IsNullOrEmpty(d.CommandInProgress)) return;  // chờ rảnh (đừng kêu giữa lệnh)
            // The flag is cleared before checking, so a check that throws is not retried on every
            // Idle.
            dirty = false;
            try { Check(d); } catch (System.Exception ex) { RibbonUi.Log("MbtdWatch check: " + ex.Message); }
            try { Frame(); } catch (System.Exception ex) { RibbonUi.Log("MbtdWatch frame: " + ex.Message); }
        }
        // file bố trí vừa đổi mà khung kéo thả đang mở đúng file đó
        // -> nạp lại bản mới vào khung; khung có thay đổi chưa lưu thì không đụng — chỉ nhắc.
        internal static string Frame() {
            // Acts only when the frame's file HEAD has the frame layout's id and a higher rev.
            MbEditor ed = MbtdEdit.Instance;
            if (ed == null || string.IsNullOrEmpty(ed.LastFile) || ed.Edit == null || ed.Edit.Doc == null) return "";
            MbtdHead h = MbtdLink.Head(ed.LastFile);
            if (h == null || h.Id != ed.Edit.Doc.Id || h.Rev <= ed.Edit.Doc.Rev) return "";
            string key = ed.LastFile + "|" + h.Rev.ToString(CultureInfo.InvariantCulture);
            // frameTold holds "path|rev", so each new rev of a file is handled once even across
            // calls.
            if (key == frameTold) return ""; // đã soát bản này
            frameTold = key;
            string nm = Path.GetFileName(ed.LastFile);
            string by = string.IsNullOrEmpty(h.By) ? "" : " ở " + h.By;
            // A frame without unsaved changes is reloaded from disk (a null result from LoadFrom
            // means success); otherwise the user is only told about the change.
            if (!PlanStore.Changed(ed.Edit)) {
                string e1 = ed.LoadFrom(ed.LastFile, null);
                string m1 = e1 == null ? "Đã nạp lại \"" + nm + "\" — file vừa được sửa" + by + " (lần " + h.Rev.ToString(CultureInfo.InvariantCulture) + "). Ctrl+Z: về bố trí trước."
                    : "File \"" + nm + "\" vừa được sửa" + by + " nhưng không mở lại được: " + e1;
                ed.Say(m1, e1 != null); return m1; }
            string m2 = "File \"" + nm + "\" vừa được sửa" + by + " (lần " + h.Rev.ToString(CultureInfo.InvariantCulture) + ") trong khi khung còn thay đổi chưa lưu: \"Mở file…\" để lấy bản mới (bỏ thay đổi trong khung) hoặc \"Lưu file…\" để ghi đè.";
            ed.Say(m2, true);
            return m2;
        }
        internal static int Check(Document doc) {   // trả số liên kết phát hiện đã đổi
            int found = 0;
            Database db = doc.Database;
            List<MbtdLinkRec> recs;
            // Records are read under a document lock; the checks after that only read files.
            using (doc.LockDocument()) recs = MbtdLink.All(db);
            foreach (var r in recs) {
                Watch(r.Path);   // theo dõi thư mục file liên kết
                MbtdHead h = MbtdLink.Head(r.Path);
                // Skips missing HEADs, foreign ids and revs not newer than the drawn one.
                if (h == null || h.Id != r.Id || h.Rev <= r.Rev) continue;
                string kk = K(db, r);
                // A rev is reported once per drawing and link: with 4 already reported, a file at
                // rev 4 is skipped, while rev 5 is reported and 5 is stored.
                lock (told) { long done; if (told.TryGetValue(kk, out done) && done >= h.Rev) continue; told[kk] = h.Rev; }
                string by = string.IsNullOrEmpty(h.By) ? "" : ", " + h.By;
                string msg = "File bố trí \"" + Path.GetFileName(r.Path) + "\" đã sửa (lần "
                    + h.Rev.ToString(CultureInfo.InvariantCulture) + by + "); bản vẽ đang theo lần " + r.Rev.ToString(CultureInfo.InvariantCulture) + ".";
                doc.Editor.WriteMessage("\nDalmerix: " + msg + " Gõ MBTDNAP để vẽ lại theo file.\n");
                Bubble("Dalmerix — mặt bằng cần cập nhật", msg);
                found++;
                RibbonUi.Log("MbtdWatch: nhac " + r.Path + " lan " + h.Rev.ToString(CultureInfo.InvariantCulture) + " (ve lan " + r.Rev.ToString(CultureInfo.InvariantCulture) + ")");
            }
            return found;
        }
        /// <summary>
        /// The tray item is created on first use and reused afterwards; failures are only logged.
        /// </summary>
        private static void Bubble(string title, string text) {
            try {
                if (tray == null) {
                    tray = new TrayItem { ToolTipText = "Dalmerix — liên kết file bố trí .mbtd",
                        Icon = System.Drawing.SystemIcons.Information, Visible = true };
                    AcApp.StatusBar.TrayItems.Add(tray);
                    AcApp.StatusBar.Update();   // tạo cửa sổ bong bóng (HWND)
                }
                var b = new TrayItemBubbleWindow { Title = title, Text = text,
                    HyperText = "Cập nhật bản vẽ (MBTDNAP)", HyperLink = "MBTDNAP", IconType = IconType.Information };
                b.Closed += delegate(object s, TrayItemBubbleWindowClosedEventArgs a) {
                    try {
                        // Only a click on the link sends MBTDNAP; closing the bubble or letting it
                        // time out does nothing.
                        if (a.CloseReason != TrayItemBubbleWindowCloseReason.HyperlinkClicked) return;  // đóng/hết giờ thì thôi, không gửi lệnh
                        Document d = AcApp.DocumentManager.MdiActiveDocument;
                        // The trailing space works as Enter, so the command runs without a further
                        // keypress.
                        if (d != null) d.SendStringToExecute("MBTDNAP ", true, false, false);
                    } catch { } };
                tray.ShowBubbleWindow(b);
            } catch (System.Exception ex) { RibbonUi.Log("MbtdWatch bubble: " + ex.Message); }
        }
    }
}
