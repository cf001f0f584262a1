/*
 * Runs a loopback TCP server inside AutoCAD that reads one JSON request per line, checks a
 * per-session token and the licence, and routes the named tool to a handler. Start binds the first
 * free port, publishes the port and token in a per-process JSON file, and starts AcceptLoop, which
 * gives each client its own Serve thread that feeds Handle and Dispatch. Handlers that read the
 * drawing run on the UI thread through UiCall and a hidden Control. Write tools pass through a
 * FIFO queue in RunLisp and register a Pending run in pend under a numeric id. They then send a
 * short LISP expression, and the LISP side calls back CodeOf, WrapOf, Empty and Ret with that id.
 * Start must run on the UI thread before any UiCall can succeed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TorvoLia {
    /// <summary>Cầu nối TCP cục bộ (JSON theo dòng) để trợ lý AI đọc và điều khiển AutoCAD:
    /// thông tin bản vẽ, layer, thực thể, chọn, chụp màn hình, chạy AutoLISP qua SendStringToExecute
    /// (kết quả trả về qua vnm-ai-ret) và đọc lại nhật ký dòng lệnh.</summary>
    internal static class AiBridge {
        /// <summary>
        /// Start tries these ports in ascending order and keeps the first one that binds, so up to
        /// twenty AutoCAD sessions on one machine can each get their own port.
        /// </summary>
        const int PortBase = 47820, PortCount = 20;          // 47820..47839
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        /// <summary>
        /// Folder shared with clients: it holds the on-flag that enables auto-start and one info
        /// file per running AutoCAD process.
        /// </summary>
        internal static string Dir {
            get {
                // DALMERIX_AI_DIR, when set, replaces the default folder for the flag and info files.
                string d = Environment.GetEnvironmentVariable("DALMERIX_AI_DIR");
                return string.IsNullOrEmpty(d)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorvoLia", "ai") : d;
            }
        }
        /// <summary>
        /// While this file exists, Hook starts the bridge at load. Start creates it and Stop(true)
        /// deletes it, so switching off persists across sessions.
        /// </summary>
        static string OnFlag { get { return Path.Combine(Dir, "bridge_autocad_on.flag"); } }

        /// <summary>
        /// Non-null exactly while the bridge is listening. AcceptLoop compares its own listener
        /// against this field to know when to exit.
        /// </summary>
        static TcpListener lis;
        static int port;
        /// <summary>
        /// 32 hex characters generated in Start and written only to the info file. Handle rejects
        /// every request whose "token" differs.
        /// </summary>
        static string token;
        static System.Windows.Forms.Control ui;          // SendString/đọc nhật ký phải ở luồng UI
        static string infoPath;
        /// <summary>
        /// Shared counter for run ids used by RunLisp0 and Undo0. It is always incremented under
        /// the pend lock, so concurrent runs get distinct ids.
        /// </summary>
        static int seq;
        /// <summary>
        /// Database currently watched by ArmGuard. It is only changed on the UI thread, through
        /// OnUi, together with the two handler fields below.
        /// </summary>
        static Database guardDb;
        static int extChanges;
        static ObjectEventHandler gAdd;
        static ObjectErasedEventHandler gErase;
        /// <summary>
        /// Transient clones currently drawn by Highlight. They are kept so that ClearHl can erase
        /// and dispose them later.
        /// </summary>
        static readonly List<Entity> hlEnts = new List<Entity>();

        internal static bool Running { get { return lis != null; } }
        internal static int Port { get { return port; } }

        /// <summary>
        /// Returns without doing anything when the flag file is missing or the licence check fails.
        /// Otherwise it defers Start to the next Idle event, when code runs on the UI thread. The
        /// handler unsubscribes itself first, so Start is attempted once, and any failure is logged
        /// instead of thrown.
        /// </summary>
        internal static void Hook() {
            if (!File.Exists(OnFlag)) return;            // cầu nối chưa được bật
            if (!Lic.Status(false).Ok) return;
            EventHandler h = null;
            h = delegate { Application.Idle -= h; try { Start(); } catch (System.Exception ex) { RibbonUi.Log("AiBridge.Start: " + ex.Message); } };
            Application.Idle += h;                       // Control phải khởi tạo trên luồng UI
        }

        /// <summary>
        /// Calling it again returns the existing port, so repeated starts are harmless.
        /// </summary>
        internal static int Start() {
            if (lis != null) return port;
            // The Control is created on the calling thread, and BeginInvoke in UiCall later
            // marshals work back to that thread. Reading Handle makes sure the window handle
            // exists before any BeginInvoke.
            if (ui == null) { ui = new System.Windows.Forms.Control(); ui.CreateControl(); IntPtr hh = ui.Handle; }
            for (int p = PortBase; p < PortBase + PortCount; p++) {
                try { var l = new TcpListener(IPAddress.Loopback, p); l.Start(); lis = l; port = p; break; }
                catch (SocketException) { }
            }
            // Reached only when all twenty ports were already taken, for example by other
            // sessions.
            if (lis == null) throw new InvalidOperationException("Không còn cổng trống " + PortBase + "…" + (PortBase + PortCount - 1));
            byte[] tk = new byte[16];
            using (var r = new System.Security.Cryptography.RNGCryptoServiceProvider()) r.GetBytes(tk);
            // 16 random bytes become 32 lowercase hex characters once BitConverter's dashes are
            // removed.
            token = BitConverter.ToString(tk).Replace("-", "").ToLowerInvariant();
            Directory.CreateDirectory(Dir);
            int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
            infoPath = Path.Combine(Dir, "bridge_autocad_" + pid + ".json");   // mỗi AutoCAD một tệp (PID trong tên)
            var info = new Dictionary<string, object>
                { {"app","autocad"}, {"pid",pid}, {"port",port}, {"token",token},
                  {"product","AutoCAD " + Application.Version}, {"dalmerix",Brand.Version},
                  {"started",DateTime.Now.ToString("s", CI)} };
            // Written as UTF-8 without a byte-order mark, so that plain JSON readers can parse it.
            // Clients find the port and the token here.
            File.WriteAllText(infoPath, AiJson.Write(info), new UTF8Encoding(false));
            // Recreating the flag makes the next AutoCAD load start the bridge automatically.
            try { File.WriteAllText(OnFlag, "1"); } catch { }
            // A background thread, so an accept that is still blocked does not keep the process
            // alive at exit.
            var th = new Thread(AcceptLoop) { IsBackground = true, Name = "DalmerixAiBridge" };
            th.Start();
            // On quit, OnQuit calls Stop(false), which removes the info file but keeps the flag.
            Application.QuitWillStart += OnQuit;
            RibbonUi.Log("AiBridge: nghe 127.0.0.1:" + port);
            return port;
        }

        /// <summary>
        /// Stopping the listener makes the blocked AcceptTcpClient throw, and clearing lis makes
        /// AcceptLoop exit. With off false, the flag stays and the bridge comes back at the next
        /// load.
        /// </summary>
        internal static void Stop(bool off) {
            try { if (lis != null) lis.Stop(); } catch { }
            lis = null;
            try { if (infoPath != null && File.Exists(infoPath)) File.Delete(infoPath); } catch { }
            if (off) { try { if (File.Exists(OnFlag)) File.Delete(OnFlag); } catch { } }   // tắt thật: lần sau không tự bật
            try { Application.QuitWillStart -= OnQuit; } catch { }
        }
        static void OnQuit(object s, EventArgs e) { Stop(false); }

        // ---------- TCP/JSON-lines ----------
        static void AcceptLoop() {
            // The listener is captured once. After a Stop and a later Start that installs a new
            // listener, this loop sees lis changed and ends, instead of serving alongside the new
            // one.
            TcpListener l = lis;
            while (l != null && ReferenceEquals(lis, l)) {
                TcpClient c;
                try { c = l.AcceptTcpClient(); } catch { break; }
                // Each client gets its own background thread, so a slow tool on one connection
                // does not block the accepts.
                var th = new Thread(() => Serve(c)) { IsBackground = true, Name = "DalmerixAiClient" };
                th.Start();
            }
        }
        /// <summary>
        /// Each non-blank line is one request and produces exactly one response line, in order. Any
        /// I/O or protocol exception ends this connection silently and disposes the client.
        /// </summary>
        static void Serve(TcpClient c) {
            try {
                using (c) {
                    var st = c.GetStream();
                    var enc = new UTF8Encoding(false);
                    var rd = new StreamReader(st, enc);
                    var wr = new StreamWriter(st, enc) { AutoFlush = true, NewLine = "\n" };
                    string line;
                    while ((line = rd.ReadLine()) != null) {
                        if (line.Trim() == "") continue;
                        wr.WriteLine(Handle(line));
                    }
                }
            } catch { }
        }

        /// <summary>
        /// Builds the response envelope. ok is true with a result, or false with error set to the
        /// exception message.
        /// </summary>
        static string Handle(string line) {
            var resp = new Dictionary<string, object>();
            object id = null;
            try {
                var msg = AiJson.Obj(AiJson.Parse(line));
                if (msg == null) throw new FormatException("yêu cầu không phải đối tượng JSON");
                // The id is copied before the token and licence checks, so a rejected request
                // still echoes its id. Only a parse failure leaves it null.
                id = AiJson.Get(msg, "id");
                resp["id"] = id;
                if (AiJson.Str(msg, "token", "") != token) throw new UnauthorizedAccessException("sai token");
                // The licence is checked on every request, not only at start, so a licence that
                // lapses mid-session is refused from then on.
                Lic.Info li = Lic.Status(false);                     // kiểm máy đã có bản quyền
                if (!li.Ok) throw new UnauthorizedAccessException("Dalmerix trên AutoCAD này chưa có bản quyền — " + li.Text
                    + " Gõ BQ trong AutoCAD để nhập mã kích hoạt.");
                string tool = AiJson.Str(msg, "tool", "");
                // A missing or non-object "args" becomes an empty dictionary, so the tool handlers
                // never receive null.
                var args = AiJson.Obj(AiJson.Get(msg, "args")) ?? new Dictionary<string, object>();
                resp["result"] = Dispatch(tool, args);
                resp["ok"] = true;
            } catch (System.Exception ex) {
                resp["ok"] = false; resp["error"] = ex.Message;
            }
            return AiJson.Write(resp);
        }

        // Gọi trực tiếp trong tiến trình (cùng kiểm bản quyền, cùng hàng đợi UI).
        internal static object Call(string tool, Dictionary<string, object> a) {
            Lic.Info li = Lic.Status(false);
            if (!li.Ok) throw new UnauthorizedAccessException("Dalmerix chưa có bản quyền — " + li.Text);
            return Dispatch(tool, a ?? new Dictionary<string, object>());
        }

        // ---------- điều phối: mọi đụng AutoCAD chạy trên luồng UI ----------
        static object Dispatch(string tool, Dictionary<string, object> a) {
            switch (tool) {
                case "ping": return UiCall(() => Ping(), 10000);
                case "info": return UiCall(() => Info(), 30000);
                case "layers": return UiCall(() => Layers(), 30000);
                case "entities": return UiCall(() => Entities(a), QueueWaitMs);
                case "selection": return UiCall(() => Selection(a), 30000);
                case "select": return UiCall(() => Select(a), 30000);
                case "screenshot": return UiCall(() => Screenshot(a), QueueWaitMs);
                // Unless "nogroup" is true, the code runs inside one UNDO group, so a single undo
                // reverts it.
                case "run_lisp": return RunLisp(AiJson.Str(a, "code", ""), a, !AiJson.Bool(a, "nogroup", false));
                case "command": return RunLisp(CommandExpr(a), a, true);
                // steps is clamped to 1..50. For example, 80 becomes 50 and 0 becomes 1.
                case "undo": return Undo((int)Math.Max(1, Math.Min(50, AiJson.Num(a, "steps", 1))));
                // Two Ctrl-C characters sent to the command line cancel the active command and any
                // nested prompt.
                case "cancel": return UiCall(() => { Doc.SendStringToExecute("\x03\x03", true, false, false); return "đã gửi Esc"; }, 10000);
                case "dalmerix_plan": return UiCall(() => AiDalmerix.Plan(a), QueueWaitMs);
                case "dalmerix_audit": return UiCall(() => AiDalmerix.Audit(a), 180000);
                case "dalmerix_audit_fix": {
                    // The fix code is only generated on the UI thread. It is run afterwards from
                    // this thread for the same reason as dalmerix_mbtd, with confirm forced so the
                    // Risky check is skipped.
                    string code = (string)UiCall(() => AiDalmerix.AuditFixCode(a), 30000);
                    // The run timeout is 120 s, and the caller's "agent" label is carried over so
                    // the run is queued and tagged under that name.
                    var r = new Dictionary<string, object>(); r["confirm"] = true; r["timeout"] = 120;
                    if (a.ContainsKey("agent")) r["agent"] = a["agent"];
                    return RunLisp(code, r, true);
                }
                case "dalmerix_mbtd_link": return UiCall(() => AiDalmerix.MbtdLinkInfo(), 30000);
                case "dalmerix_regulation": return UiCall(() => AiDalmerix.Regulation(a), QueueWaitMs);
                case "dalmerix_estimate": return UiCall(() => AiDalmerix.Estimate(a), QueueWaitMs);
                case "dalmerix_lib": return UiCall(() => AiDalmerix.Lib(a), 300000);
                case "dalmerix_mbtd_propose": return AiDalmerix.Propose(a);   // không qua luồng UI
                case "dalmerix_walls": return DalmerixRun(AiDalmerix.WallsCode(a), a, 180);
                case "dalmerix_opening": return DalmerixRun(AiDalmerix.OpenCode(a), a, 180);
                case "dalmerix_room": return DalmerixRun(AiDalmerix.RoomCode(a), a, 180);
                case "dalmerix_furnish": return DalmerixRun(AiDalmerix.FurnishCode(a), a, 300);
                case "dalmerix_dim": return DalmerixRun(AiDalmerix.DimCode(a), a, 180);
                case "dalmerix_section": return DalmerixRun(AiDalmerix.SectionCode(a), a, 600);
                case "dalmerix_stair": return DalmerixRun(AiDalmerix.StairCode(a), a, 180);
                case "dalmerix_insert": return DalmerixRun(AiDalmerix.InsertCode(a), a, 180);
                case "dalmerix_mbtd": {
                    string code = null;
                    // Mbtd runs on the UI thread and returns a layout result, plus drawing code
                    // through the out parameter. The closure copies that code into the outer
                    // variable for use after the call.
                    object layout = UiCall(() => { string c0; object r0 = AiDalmerix.Mbtd(a, out c0); code = c0; return r0; }, 120000);
                    if (code == null) return layout;                                                       // không có mã vẽ: trả kết quả luôn
                    // The drawing code runs with a 900 s default, and the layout result is
                    // attached to the run result under "layout".
                    var r = DalmerixRun(code, a, 900);
                    r["layout"] = layout;
                    return r; }
            }
            throw new ArgumentException("không có công cụ '" + tool + "'");
        }

        // Lệnh dựng của Dalmerix đi qua vnm:ai-do; chưa nạp VNM_AI.lsp thì báo lỗi thay vì chạy trơn.
        static Dictionary<string, object> DalmerixRun(string code, Dictionary<string, object> a, int timeoutSec) {
            var o = new Dictionary<string, object>();
            o["confirm"] = true;
            // A caller's "timeout" overrides the per-tool default, but RunLisp0 still clamps it to
            // 5..900 s. dalmerix_mbtd's 900 is therefore already the ceiling.
            o["timeout"] = AiJson.Num(a, "timeout", timeoutSec);
            if (a.ContainsKey("agent")) o["agent"] = a["agent"];
            var r = RunLisp("(if vnm:ai-do (vnm:ai-do (function (lambda () " + code + "))) (list \"ERR\" \"Dalmerix chưa nạp VNM_AI.lsp (bản Dalmerix cũ / chưa có bản quyền) — cài Dalmerix mới.\"))", o, true)
                    as Dictionary<string, object>;
            // The run result is passed to AiDalmerix.Post before it is returned. A null result is
            // replaced by an empty dictionary.
            AiDalmerix.Post(r);
            return r ?? new Dictionary<string, object>();
        }

        // Thời gian tối đa chờ trong hàng đợi lệnh vẽ / công cụ nặng.
        const int QueueWaitMs = 60000;

        // Chạy f trên luồng UI và chờ tối đa ms; quá hạn thì báo AutoCAD đang bận.
        static object UiCall(Func<object> f, int ms) {
            if (ui == null) throw new InvalidOperationException("cầu nối chưa sẵn sàng");
            object res = null; System.Exception err = null;
            var done = new ManualResetEvent(false);
            ui.BeginInvoke((System.Windows.Forms.MethodInvoker)(() => {
                try { res = f(); } catch (System.Exception ex) { err = ex; } finally { done.Set(); }
            }));
            if (!done.WaitOne(ms)) throw new TimeoutException("AutoCAD đang bận (quá " + (ms / 1000) + " s không trả lời)");
            if (err != null) throw err;
            return res;
        }
        /// <summary>
        /// Runs send on the UI thread once no command is active. UiCall's answer is false while
        /// CMDACTIVE is non-zero, and Active() returns -1 on failure, which also counts as busy; the
        /// send is retried every 300 ms for 20 s, then busy is thrown. A UI call that times out is
        /// abandoned, so its callback, if it runs later, no longer sends. giveUp runs before either throw.
        /// </summary>
        static void SendWhenIdle(Action send, string busy, Action giveUp) {
            // gate serialises the UI callback against the timeout path. sent is assigned inside
            // the lock, so when a timed-out call had in fact already sent, the catch sees sent
            // true and the loop ends without throwing.
            bool sent = false, abandoned = false; object gate = new object();
            DateTime t0 = DateTime.Now;
            while (!sent) {
                try {
                    sent = (bool)UiCall(() => {
                        lock (gate) {
                            // Once abandoned is set, a late-running callback refuses to send, so
                            // the same command cannot be sent twice after a timeout.
                            if (abandoned || Active() != 0) return false;   // đang có lệnh chạy → vòng ngoài thử lại
                            send();
                            return sent = true;
                        }
                    }, 15000);
                } catch (TimeoutException) {
                    lock (gate) abandoned = true;
                    if (!sent) { if (giveUp != null) giveUp(); throw; }
                }
                if (!sent) {
                    if ((DateTime.Now - t0).TotalSeconds > 20) {
                        if (giveUp != null) giveUp();
                        throw new InvalidOperationException(busy);
                    }
                    Thread.Sleep(300);
                }
            }
        }
        /// <summary>
        /// Throws when no drawing is open, so every tool that needs a document fails with a
        /// readable message instead of a null dereference.
        /// </summary>
        static Document Doc {
            get { Document d = Application.DocumentManager.MdiActiveDocument;
                  if (d == null) throw new InvalidOperationException("AutoCAD chưa mở bản vẽ nào"); return d; }
        }
        static object Var(string n) {           // getvar, lỗi thì null
            try { return Application.GetSystemVariable(n); } catch { return null; }
        }
        /// <summary>
        /// Returns the CMDACTIVE bit mask, where 0 means idle. When the read fails it returns -1,
        /// which callers treat as busy.
        /// </summary>
        static int Active() { try { return Convert.ToInt32(Application.GetSystemVariable("CMDACTIVE"), CI); } catch { return -1; } }
        /// <summary>
        /// Rounds to two decimals for compact JSON. For example, 1234.5678 becomes 1234.57.
        /// </summary>
        static double R(double v) { return Math.Round(v, 2); }
        static double[] P2(Point3d p) { return new double[] { R(p.X), R(p.Y) }; }
        static double[] P3(Point3d p) { return new double[] { R(p.X), R(p.Y), R(p.Z) }; }

        // ---------- công cụ ----------
        static object Ping() {
            var o = new Dictionary<string, object>();
            o["app"] = "autocad"; o["product"] = "AutoCAD " + Application.Version; o["dalmerix"] = Brand.Version;
            Document d = Application.DocumentManager.MdiActiveDocument;
            o["doc"] = d == null ? null : d.Name;
            try { if (d != null && d.IsNamedDrawing) o["path"] = d.Name; } catch { }
            o["busy"] = Active() != 0;
            return o;
        }

        static object Info() {
            Document doc = Doc;
            Database db = doc.Database;
            var o = new Dictionary<string, object>();
            o["doc"] = doc.Name;
            // DBMOD is 0 when the drawing has no unsaved changes. A missing value is read as 0, so
            // it also reports saved.
            o["saved"] = Convert.ToInt32(Var("DBMOD") ?? 0, CI) == 0;
            int titled = Convert.ToInt32(Var("DWGTITLED") ?? 0, CI);
            o["titled"] = titled == 1;                                  // 1 = có tên thật, 0 = Drawing1… chưa lưu bao giờ
            o["insunits"] = Var("INSUNITS");
            o["measurement"] = Var("MEASUREMENT");
            o["extmin"] = P2(db.Extmin);
            o["extmax"] = P2(db.Extmax);
            o["clayer"] = Var("CLAYER");
            o["ctab"] = Var("CTAB");
            o["dimscale"] = Var("DIMSCALE");
            o["ltscale"] = Var("LTSCALE");
            object vc = Var("VIEWCTR");
            // VIEWCTR is included only when it comes back as a Point3d. Otherwise view_center is
            // left out.
            if (vc is Point3d) o["view_center"] = P2((Point3d)vc);
            o["view_height"] = Var("VIEWSIZE");
            o["busy"] = Active() != 0;
            var docs = new List<object>();
            foreach (Document d in Application.DocumentManager) docs.Add(d.Name);
            o["open_documents"] = docs;
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction()) {
                var counts = new SortedDictionary<string, int>();
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                int total = 0;
                // Counts model-space objects by DXF class name taken from the ObjectId, without
                // opening each object.
                foreach (ObjectId id in ms) {
                    total++;
                    string cls = id.ObjectClass.DxfName;
                    int c; counts.TryGetValue(cls, out c); counts[cls] = c + 1;
                }
                o["model_entities"] = total;
                o["model_by_type"] = counts;
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                int nl = 0; foreach (ObjectId id in lt) nl++;
                o["layers"] = nl;
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                int nb = 0;
                foreach (ObjectId id in bt) {
                    var b = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    // Only named, local block definitions are counted: layouts, anonymous blocks
                    // and xref blocks are excluded.
                    if (!b.IsLayout && !b.IsAnonymous && !b.IsFromExternalReference) nb++;
                }
                o["block_definitions"] = nb;
                var layouts = new List<object>();
                DBDictionary ld = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry e in ld) layouts.Add(e.Key);
                o["layouts"] = layouts;
            }
            try {
                // Counts the PICKFIRST selection. If the query throws, "selected" is left out of
                // the result.
                PromptSelectionResult s = doc.Editor.SelectImplied();
                o["selected"] = s.Status == PromptStatus.OK ? s.Value.Count : 0;
            } catch { }
            return o;
        }

        /// <summary>
        /// Returns one entry per layer, with its state, colour, linetype and the number of
        /// model-space entities on it. Paper-space entities are not counted.
        /// </summary>
        static object Layers() {
            Database db = Doc.Database;
            var w = new List<object>();
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction()) {
                // tính số thực thể trên từng layer bằng một lượt quét model
                var cnt = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms) {
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null) continue;
                    int c; cnt.TryGetValue(e.Layer, out c); cnt[e.Layer] = c + 1;
                }
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId id in lt) {
                    var l = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    var d = new Dictionary<string, object>();
                    d["name"] = l.Name;
                    d["on"] = !l.IsOff;
                    d["frozen"] = l.IsFrozen;
                    d["locked"] = l.IsLocked;
                    d["plot"] = l.IsPlottable;
                    d["color"] = l.Color.ColorIndex;
                    d["lineweight"] = (int)l.LineWeight;              // đơn vị 1/100 mm; -1=ByLayer,-2=ByBlock,-3=Default
                    try { var lt2 = (LinetypeTableRecord)tr.GetObject(l.LinetypeObjectId, OpenMode.ForRead);
                          d["linetype"] = lt2.Name; } catch { }
                    // Alpha runs 0..255 and is turned into a percentage of transparency. For
                    // example, Alpha 153 gives 100 - 60 = 40. Non-alpha values such as ByLayer
                    // report 0.
                    try { d["transparency"] = l.Transparency.IsByAlpha
                        ? (int)Math.Round(100 - l.Transparency.Alpha / 2.55) : 0; } catch { }
                    int n; cnt.TryGetValue(l.Name, out n);
                    d["model_entities"] = n;
                    w.Add(d);
                }
            }
            return w;
        }

        // Ký tự đại diện kiểu AutoCAD (* ?, phân cách bằng dấu phẩy) → Regex
        static Regex Wild(string pat) {
            if (string.IsNullOrEmpty(pat)) return null;
            string[] parts = pat.Split(',');
            IEnumerable<string> rx = parts.Select(p => "^" + Regex.Escape(p.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$");
            return new Regex(string.Join("|", rx), RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Lists entities of model space, or of the current space, that pass every given filter,
        /// with per-type counts and paging. Filters that need no open object run first: handle,
        /// then type. Layer, block name, text and window are checked after opening the entity.
        /// </summary>
        static object Entities(Dictionary<string, object> a) {
            Database db = Doc.Database;
            Regex fl = Wild(AiJson.Str(a, "layer", null));
            Regex ft = Wild(AiJson.Str(a, "type", null));
            Regex fb = Wild(AiJson.Str(a, "block", null));
            string ftext = AiJson.Str(a, "text", null);
            // limit is clamped to 1..1000 with a default of 100, and offset is never negative.
            int limit = (int)Math.Min(1000, Math.Max(1, AiJson.Num(a, "limit", 100)));
            int offset = (int)Math.Max(0, AiJson.Num(a, "offset", 0));
            bool detail = AiJson.Bool(a, "detail", false);
            double[] win = null;
            List<object> wlist = AiJson.Arr(AiJson.Get(a, "window"));
            if (wlist != null && wlist.Count >= 4)
                win = wlist.Take(4).Select(x => Convert.ToDouble(x, CI)).ToArray();
            HashSet<string> handles = null;
            List<object> hl = AiJson.Arr(AiJson.Get(a, "handles"));
            // Handles are compared in upper case on both sides, so "1a" and "1A" match the same
            // entity.
            if (hl != null) handles = new HashSet<string>(hl.Select(x => Convert.ToString(x, CI).ToUpperInvariant()));
            string space = AiJson.Str(a, "space", "model");

            var items = new List<object>();
            var byType = new SortedDictionary<string, int>();
            int total = 0;
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction()) {
                ObjectId spaceId = space == "current"
                    ? db.CurrentSpaceId : SymbolUtilityServices.GetBlockModelSpaceId(db);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForRead);
                foreach (ObjectId id in ms) {
                    if (handles != null && !handles.Contains(id.Handle.ToString().ToUpperInvariant())) continue;
                    string type = id.ObjectClass.DxfName;
                    if (ft != null && !ft.IsMatch(type)) continue;
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null) continue;
                    if (fl != null && !fl.IsMatch(e.Layer)) continue;
                    if (fb != null) {
                        var br0 = e as BlockReference;
                        if (br0 == null || !fb.IsMatch(BlockName(tr, br0))) continue;
                    }
                    if (ftext != null) {
                        string tx = TextOf(e);
                        if (tx == null || tx.IndexOf(ftext, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    }
                    if (win != null) {
                        Extents3d ex;
                        // When a window is given, entities without geometric extents are skipped,
                        // because they cannot be placed.
                        try { ex = e.GeometricExtents; } catch { continue; }
                        // The bounding box only has to overlap the window. For a window
                        // 0,0,100,100, a line from -50,10 to 20,10 is kept, while one whose
                        // minimum X is 150 is dropped.
                        if (ex.MaxPoint.X < win[0] || ex.MinPoint.X > win[2] || ex.MaxPoint.Y < win[1] || ex.MinPoint.Y > win[3]) continue;
                    }
                    total++;
                    int c; byType.TryGetValue(type, out c); byType[type] = c + 1;
                    // total counts every match, but only matches offset+1 through offset+limit are
                    // described. For example, with offset 100, limit 50 and 180 matches, items
                    // 101..150 are returned and the note reports 30 more.
                    if (total > offset && items.Count < limit) items.Add(Desc(tr, e, detail));
                }
            }
            var o = new Dictionary<string, object>();
            o["total"] = total;
            o["returned"] = items.Count;
            o["offset"] = offset;
            o["by_type"] = byType;
            o["items"] = items;
            if (total > offset + items.Count) o["note"] = "còn " + (total - offset - items.Count) + " đối tượng — tăng offset hoặc lọc hẹp hơn";
            return o;
        }

        /// <summary>
        /// For a dynamic block the name of the base definition is used, so filtering by "DOOR" also
        /// matches its anonymous variants. If the definition cannot be opened, the reference's own
        /// Name is used.
        /// </summary>
        static string BlockName(Transaction tr, BlockReference br) {
            try {
                ObjectId bid = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
                return ((BlockTableRecord)tr.GetObject(bid, OpenMode.ForRead)).Name;
            } catch { return br.Name; }
        }
        /// <summary>
        /// For dimensions only the override text is returned, not the measured value. Entity types
        /// other than the three handled here return null, and the text filter then rejects them.
        /// </summary>
        static string TextOf(Entity e) {
            DBText t = e as DBText; if (t != null) return t.TextString;
            MText m = e as MText; if (m != null) return m.Text;
            Dimension d = e as Dimension; if (d != null) return d.DimensionText;
            return null;
        }

        /// <summary>
        /// Builds a JSON-ready description. Common fields come first, then fields specific to each
        /// type. Each type check is independent, so an entity can gain fields from more than one
        /// block.
        /// </summary>
        static Dictionary<string, object> Desc(Transaction tr, Entity e, bool detail) {
            var d = new Dictionary<string, object>();
            d["handle"] = e.Handle.ToString();
            d["type"] = e.GetRXClass().DxfName;
            d["layer"] = e.Layer;
            // Colour index 256 means ByLayer, so the key is omitted in that case.
            if (e.ColorIndex != 256) d["color"] = (int)e.ColorIndex;
            try { Extents3d g = e.GeometricExtents;
                  d["bbox"] = new double[] { R(g.MinPoint.X), R(g.MinPoint.Y), R(g.MaxPoint.X), R(g.MaxPoint.Y) }; } catch { }
            Line ln = e as Line;
            if (ln != null) { d["start"] = P2(ln.StartPoint); d["end"] = P2(ln.EndPoint); d["length"] = R(ln.Length); }
            Polyline pl = e as Polyline;
            if (pl != null) {
                d["closed"] = pl.Closed;
                d["vertices_count"] = pl.NumberOfVertices;
                d["length"] = R(pl.Length);
                if (pl.Closed) { try { d["area"] = R(pl.Area); } catch { } }
                // Vertices are listed only for polylines of up to 40 points, or up to 400 when
                // detail is set. Beyond that, only the count is given.
                if (pl.NumberOfVertices <= (detail ? 400 : 40)) {
                    var vs = new List<object>();
                    for (int i = 0; i < pl.NumberOfVertices; i++) {
                        Point2d p = pl.GetPoint2dAt(i);
                        double bulge = pl.GetBulgeAt(i);
                        // A straight segment gives [x, y]. An arc segment adds its bulge, rounded
                        // to four decimals, as a third element.
                        vs.Add(bulge == 0 ? (object)new double[] { R(p.X), R(p.Y) }
                               : new double[] { R(p.X), R(p.Y), Math.Round(bulge, 4) });
                    }
                    d["vertices"] = vs;
                }
                if (pl.ConstantWidth > 0) d["width"] = R(pl.ConstantWidth);
            }
            Circle ci = e as Circle;
            if (ci != null) { d["center"] = P2(ci.Center); d["radius"] = R(ci.Radius); }
            Arc ar = e as Arc;
            if (ar != null) { d["center"] = P2(ar.Center); d["radius"] = R(ar.Radius);
                              d["start_deg"] = R(ar.StartAngle * 180 / Math.PI);
                              d["end_deg"] = R(ar.EndAngle * 180 / Math.PI); }
            DBText t = e as DBText;
            if (t != null) { d["text"] = t.TextString; d["position"] = P2(t.Position); d["height"] = R(t.Height);
                             d["rotation_deg"] = R(t.Rotation * 180 / Math.PI); }
            MText mt = e as MText;
            if (mt != null) { d["text"] = mt.Text; d["position"] = P2(mt.Location); d["height"] = R(mt.TextHeight); }
            Dimension dm = e as Dimension;
            if (dm != null) {
                try { d["measurement"] = R(dm.Measurement); } catch { }
                if (!string.IsNullOrEmpty(dm.DimensionText)) d["text_override"] = dm.DimensionText;
            }
            Hatch h = e as Hatch;
            if (h != null) { d["pattern"] = h.PatternName; try { d["area"] = R(h.Area); } catch { } }
            Region rg = e as Region;
            if (rg != null) { try { d["area"] = R(rg.Area); } catch { } }
            BlockReference br = e as BlockReference;
            if (br != null) {
                d["block"] = BlockName(tr, br);
                d["position"] = P2(br.Position);
                d["rotation_deg"] = R(br.Rotation * 180 / Math.PI);
                d["scale"] = new double[] { Math.Round(br.ScaleFactors.X, 4), Math.Round(br.ScaleFactors.Y, 4) };
                if (br.IsDynamicBlock) {
                    var props = new Dictionary<string, object>();
                    foreach (DynamicBlockReferenceProperty p in br.DynamicBlockReferencePropertyCollection) {
                        if (p.PropertyName == "Origin") continue;
                        object v = p.Value;
                        // Double values are rounded to two decimals. Strings, shorts and ints pass
                        // through unchanged, and anything else is converted to text. The "Origin"
                        // property is skipped.
                        props[p.PropertyName] = v is double ? (object)R((double)v) : v == null ? null
                            : (v is string || v is short || v is int ? v : Convert.ToString(v, CI));
                    }
                    d["dynamic"] = props;
                }
                if (br.AttributeCollection.Count > 0) {
                    var attr = new Dictionary<string, object>();
                    foreach (ObjectId aid in br.AttributeCollection) {
                        var ar2 = tr.GetObject(aid, OpenMode.ForRead) as AttributeReference;
                        if (ar2 != null) attr[ar2.Tag] = ar2.TextString;
                    }
                    d["attributes"] = attr;
                }
            }
            // Xdata is grouped by application. Each group code 1001 starts a new group and closes
            // the previous one. Each group keeps at most 30 values, and each value is cut to 200
            // characters.
            if (detail && e.XData != null) {
                var xd = new List<object>();
                string app = null; var vals = new List<object>();
                foreach (TypedValue tv in e.XData.AsArray()) {
                    if (tv.TypeCode == 1001) {
                        if (app != null) xd.Add(new Dictionary<string, object> { { "app", app }, { "values", vals } });
                        app = (string)tv.Value; vals = new List<object>();
                    } else if (vals.Count < 30) {
                        string s = Convert.ToString(tv.Value, CI);
                        vals.Add(s.Length > 200 ? s.Substring(0, 200) + "…" : s);
                    }
                }
                if (app != null) xd.Add(new Dictionary<string, object> { { "app", app }, { "values", vals } });
                d["xdata"] = xd;
            }
            return d;
        }

        // Các đối tượng người dùng đang chọn sẵn (PICKFIRST).
        static object Selection(Dictionary<string, object> a) {
            Document doc = Doc;
            PromptSelectionResult s = doc.Editor.SelectImplied();
            var o = new Dictionary<string, object>();
            if (s.Status != PromptStatus.OK || s.Value == null) {
                o["count"] = 0;
                o["items"] = new List<object>();
                return o;
            }
            bool detail = AiJson.Bool(a, "detail", true);
            int limit = (int)AiJson.Num(a, "limit", 200);
            var items = new List<object>();
            using (Transaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction()) {
                foreach (ObjectId id in s.Value.GetObjectIds()) {
                    // At most limit items are described, 200 by default, but "count" still reports
                    // the full size of the selection.
                    if (items.Count >= limit) break;
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e != null) items.Add(Desc(tr, e, detail));
                }
            }
            o["count"] = s.Value.Count;
            o["items"] = items;
            return o;
        }

        // Chọn sẵn (PICKFIRST) các thực thể theo handle; zoom tới vùng bao nếu được yêu cầu.
        static object Select(Dictionary<string, object> a) {
            Document doc = Doc;
            Database db = doc.Database;
            var ids = new List<ObjectId>();
            List<object> hs = AiJson.Arr(AiJson.Get(a, "handles")) ?? new List<object>();
            foreach (object x in hs) {
                try {
                    var hd = new Handle(Convert.ToInt64(Convert.ToString(x, CI), 16));
                    ObjectId id;
                    if (db.TryGetObjectId(hd, out id) && !id.IsErased) ids.Add(id);
                } catch { }
            }
            // The document is locked while the implied selection is changed, because this runs
            // outside a command context.
            using (doc.LockDocument()) doc.Editor.SetImpliedSelection(ids.ToArray());
            if (AiJson.Bool(a, "zoom", false) && ids.Count > 0) {
                Extents3d box = new Extents3d();
                bool any = false;
                using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction()) {
                    foreach (ObjectId id in ids) {
                        Entity en = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (en == null) continue;
                        try {
                            if (!any) box = en.GeometricExtents; else box.AddExtents(en.GeometricExtents);
                            any = true;
                        } catch { }
                    }
                }
                if (any) {
                    using (doc.LockDocument())
                        ZoomTo(doc, box.MinPoint.X, box.MinPoint.Y, box.MaxPoint.X, box.MaxPoint.Y, 1.15);
                }
            }
            var o2 = new Dictionary<string, object>();
            o2["selected"] = ids.Count;
            o2["requested"] = hs.Count;
            return o2;
        }

        // ---------- zoom/chụp ----------
        static void ZoomTo(Document doc, double x0, double y0, double x1, double y1, double margin) {
            Editor ed = doc.Editor;
            using (ViewTableRecord vt = ed.GetCurrentView()) {
                // Each side is at least one drawing unit, so zooming on a single point or a
                // zero-length line still gives a usable view.
                double w = Math.Max(1, (x1 - x0) * margin), h = Math.Max(1, (y1 - y0) * margin);
                double vh = vt.Width / Math.Max(1e-9, vt.Height);
                if (w / h > vh) h = w / vh; else w = h * vh;     // giữ tỷ lệ khung nhìn
                vt.CenterPoint = new Point2d((x0 + x1) / 2, (y0 + y1) / 2);
                vt.Width = w; vt.Height = h;
                SetViewNoUndo(doc, vt);
            }
        }
        // Đổi khung nhìn không ghi vào undo, để "Hoàn tác" của người dùng không nhảy khung nhìn.
        static void SetViewNoUndo(Document doc, ViewTableRecord vt) {
            Database db = doc.Database;
            // Undo recording is switched back on in finally, even when SetCurrentView throws.
            db.DisableUndoRecording(true);
            try { doc.Editor.SetCurrentView(vt); }
            finally { db.DisableUndoRecording(false); }
        }

        /// <summary>
        /// The document lock is held for the whole zoom, capture and restore sequence.
        /// </summary>
        static object Screenshot(Dictionary<string, object> a) {   // zoom tạm rồi khôi phục khung nhìn
            Document doc = Doc;
            Editor ed = doc.Editor;
            using (doc.LockDocument()) return Shot(doc, ed, a);
        }
        /// <summary>
        /// Width is clamped to 200..2000 pixels and height to 150..2000. The view is changed only
        /// when zoom is "extents" or a four-number window is given, and the original view is
        /// restored afterwards.
        /// </summary>
        static object Shot(Document doc, Editor ed, Dictionary<string, object> a) {
            int w = (int)Math.Max(200, Math.Min(2000, AiJson.Num(a, "width", 1280)));
            int h = (int)Math.Max(150, Math.Min(2000, AiJson.Num(a, "height", 800)));
            string zoom = AiJson.Str(a, "zoom", "");
            List<object> wl = AiJson.Arr(AiJson.Get(a, "window"));
            ViewTableRecord orig = null;
            string b64 = null;
            if (zoom == "extents" || (wl != null && wl.Count >= 4)) {
                orig = ed.GetCurrentView();
                Database db = doc.Database;
                if (wl != null && wl.Count >= 4)
                    ZoomTo(doc, Convert.ToDouble(wl[0], CI), Convert.ToDouble(wl[1], CI),
                                Convert.ToDouble(wl[2], CI), Convert.ToDouble(wl[3], CI), 1.0);
                else {
                    db.UpdateExt(true);                                  // tính Extmin/Max trước khi zoom
                    ZoomTo(doc, db.Extmin.X, db.Extmin.Y, db.Extmax.X, db.Extmax.Y, 1.08);
                }
                Application.UpdateScreen();                              // vẽ lại khung nhìn mới trước khi chụp
            }
            // The view size and centre are read after any zoom and before the restore, so the
            // returned "view" describes the area shown in the image.
            double vw = 0, vh = 0; Point2d vcentre = default(Point2d);
            try {
                using (ViewTableRecord cur = ed.GetCurrentView()) {
                    vw = cur.Width; vh = cur.Height; vcentre = cur.CenterPoint;
                }
                using (System.Drawing.Bitmap shot = doc.CapturePreviewImage((uint)w, (uint)h)) {
                    // The scale factor never exceeds 1, so the image is only shrunk. Example: for
                    // a 1280 x 800 request and a 1600 x 1000 capture, sc is 0.8 and the output is
                    // 1280 x 800. Factors of 0.98 or more keep the capture unchanged.
                    double sc = Math.Min(1.0, Math.Min((double)w / shot.Width, (double)h / shot.Height));
                    System.Drawing.Bitmap outb = shot;
                    if (sc < 0.98) {
                        outb = new System.Drawing.Bitmap(Math.Max(1, (int)(shot.Width * sc)), Math.Max(1, (int)(shot.Height * sc)));
                        using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(outb)) {
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.DrawImage(shot, 0, 0, outb.Width, outb.Height);
                        }
                    }
                    using (var ms = new MemoryStream()) {
                        outb.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        b64 = Convert.ToBase64String(ms.ToArray());
                    }
                    w = outb.Width; h = outb.Height;
                    // Only a separately resized bitmap is disposed here. The captured one is
                    // disposed by its using block.
                    if (!ReferenceEquals(outb, shot)) outb.Dispose();
                }
            } finally {
                // The saved view is restored without an undo record and the screen is redrawn. A
                // failure in the restore is ignored so the image is still returned.
                if (orig != null) { try { SetViewNoUndo(doc, orig); Application.UpdateScreen(); } catch { } orig.Dispose(); }
            }
            return new Dictionary<string, object> {
                { "image_png_base64", b64 }, { "width", w }, { "height", h },
                { "view", new Dictionary<string, object> {
                    { "center", new double[] { R(vcentre.X), R(vcentre.Y) } },
                    { "width", R(vw) }, { "height", R(vh) } } } };
        }

        // ---------- chạy lệnh: AutoLISP qua SendStringToExecute ----------

        // (command ...) từ danh sách đối số → một biểu thức lisp.
        static string CommandExpr(Dictionary<string, object> a) {
            List<object> args = AiJson.Arr(AiJson.Get(a, "args"));
            if (args == null || args.Count == 0) throw new ArgumentException(
                "command cần args: danh sách chuỗi, vd. [\"_.LINE\", \"0,0\", \"1000,0\", \"\"]");
            var sb = new StringBuilder("(command");
            foreach (object x in args) {
                sb.Append(' ');
                if (x is double) sb.Append(((double)x).ToString("R", CI));   // số thực: giữ đủ độ chính xác
                else sb.Append(LispStr(Convert.ToString(x, CI)));
            }
            return sb.Append(')').ToString();
        }

        // Chuỗi LISP có thoát ký tự \ " và xuống dòng.
        static string LispStr(string s) {
            // Backslashes are escaped first, so the backslashes added for quotes are not doubled
            // again. Carriage returns are dropped. For example, a"b becomes "a\"b".
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "") + "\"";
        }

        // Xóa chú thích LISP (; đến cuối dòng và ;| … |;), giữ nguyên nội dung trong chuỗi.
        static string StripComments(string s) {
            var b = new StringBuilder(s.Length);
            bool inStr = false;
            for (int i = 0; i < s.Length; i++) {
                char ch = s[i];
                if (inStr) {
                    b.Append(ch);
                    // Inside a string, a backslash and the character after it are copied together,
                    // so an escaped quote does not end the string.
                    if (ch == '\\' && i + 1 < s.Length) b.Append(s[++i]);
                    else if (ch == '"') inStr = false;
                    continue;
                }
                if (ch == '"') { inStr = true; b.Append(ch); }
                else if (ch == ';') {
                    if (i + 1 < s.Length && s[i + 1] == '|') {                 // ;| khối |;
                        int e = s.IndexOf("|;", i + 2, StringComparison.Ordinal);
                        // A block comment with no closing |; swallows the rest of the text.
                        i = e < 0 ? s.Length : e + 1; b.Append(' ');
                    } else {
                        while (i < s.Length && s[i] != '\n') i++;              // đến hết dòng
                        b.Append('\n');
                    }
                } else b.Append(ch);
            }
            return b.ToString();
        }

        // Lệnh nguy hiểm — cần xác nhận (confirm = true).
        static readonly Regex Risky = new Regex(
            "\"_?\\.?-?(QSAVE|SAVEAS|SAVE|WBLOCK|QUIT|EXIT|CLOSE|CLOSEALL|PURGE|RECOVER|AUDIT|NEW|OPEN)\"" +
            "|\\bvla-(save|saveas|close|delete)\\b|\\bvl-file-(delete|rename)\\b|\\bstartapp\\b" +
            "|\"_?\\.?ERASE\"\\s+\"_?ALL\"",
            RegexOptions.IgnoreCase);

        // Hàng đợi FIFO cho lệnh ghi: mỗi run_lisp/command/undo chạy độc quyền tới khi xong;
        // giữa hai lệnh có thể giãn cách AiLabels.DelayMs.
        static readonly LinkedList<string> wq = new LinkedList<string>();
        static readonly object wqLock = new object();
        static DateTime wqLast = DateTime.MinValue;

        /// <summary>
        /// Ticket for one turn in the write queue. Disposing it leaves the queue, so callers hold
        /// it in a using block.
        /// </summary>
        sealed class WriteTurn : IDisposable {
            internal LinkedListNode<string> Node;
            internal int WaitedMs;
            public void Dispose() { LeaveWrite(this); }
        }

        /// <summary>
        /// Appends the caller to the queue and waits until its node is first. The 60 s budget
        /// covers the whole wait, not each wake-up. On timeout it removes itself, wakes the others
        /// so they recheck, and throws with the names of the callers still ahead. The command has
        /// not run at that point.
        /// </summary>
        static WriteTurn EnterWrite(string who) {                 // vào; phải Dispose (using)
            DateTime start = DateTime.Now;
            var t = new WriteTurn();
            lock (wqLock) {
                t.Node = wq.AddLast(who ?? "");
                while (!ReferenceEquals(wq.First, t.Node)) {
                    int remain = QueueWaitMs - (int)(DateTime.Now - start).TotalMilliseconds;
                    if (remain <= 0) {
                        var holders = new List<string>();
                        for (LinkedListNode<string> x = wq.First; x != null && !ReferenceEquals(x, t.Node); x = x.Next)
                            holders.Add(x.Value == "" ? "(không tên)" : x.Value);
                        wq.Remove(t.Node); t.Node = null;             // tự rút khỏi hàng
                        Monitor.PulseAll(wqLock);
                        throw new TimeoutException("Hàng đợi lệnh vẽ AutoCAD: đã chờ " + (QueueWaitMs / 1000) + " s, còn " + holders.Count
                            + " lệnh trước chưa xong (agent: " + string.Join(", ", holders.Distinct()) + ") — lệnh này CHƯA chạy, gọi lại sau.");
                    }
                    // Monitor.Wait releases wqLock while waiting. LeaveWrite and the timeout path
                    // wake every waiter with PulseAll.
                    Monitor.Wait(wqLock, remain);
                }
            }
            // Enforces the spacing from the end of the previous command. For example, with DelayMs
            // 500, if the previous command left 200 ms ago, this call sleeps 300 ms.
            if (AiLabels.On && AiLabels.DelayMs > 0) {            // giãn cách sau lệnh trước
                double gap = (DateTime.Now - wqLast).TotalMilliseconds;
                if (gap >= 0 && gap < AiLabels.DelayMs) Thread.Sleep(AiLabels.DelayMs - (int)gap);
            }
            t.WaitedMs = (int)(DateTime.Now - start).TotalMilliseconds;
            return t;
        }

        /// <summary>
        /// The List check covers a node that was already removed, so disposing the ticket twice
        /// does no harm. wqLast records the end time used by the spacing in EnterWrite.
        /// </summary>
        static void LeaveWrite(WriteTurn t) {
            lock (wqLock) {
                if (t.Node != null && t.Node.List != null) wq.Remove(t.Node);
                t.Node = null; wqLast = DateTime.Now;
                Monitor.PulseAll(wqLock);
            }
        }

        /// <summary>
        /// The Risky check runs before queueing, so a NEED_CONFIRM answer returns at once without
        /// waiting for a turn. The agent name and queue_wait_ms are added only for named agents,
        /// and the wait only when it is 100 ms or more.
        /// </summary>
        static object RunLisp(string code, Dictionary<string, object> a, bool group) {
            if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException("thiếu mã LISP (code)");
            if (!AiJson.Bool(a, "confirm", false) && Risky.IsMatch(code)) {
                var need = new Dictionary<string, object>();
                need["status"] = "NEED_CONFIRM";
                need["message"] = "Mã có thao tác lưu / đóng / xóa tệp / purge / xóa toàn bộ. "
                    + "Hỏi người dùng; đồng ý thì gọi lại với confirm = true.";
                return need;
            }
            string who = AiLabels.Clean(AiJson.Str(a, "agent", null));
            using (WriteTurn tn = EnterWrite(who)) {
                Dictionary<string, object> o = RunLisp0(code, a, group, who);
                if (who != null) {
                    o["agent"] = who;
                    if (tn.WaitedMs >= 100) o["queue_wait_ms"] = tn.WaitedMs;
                }
                return o;
            }
        }

        static Dictionary<string, object> RunLisp0(string code, Dictionary<string, object> a, bool group, string agent) {
            // The timeout is clamped to 5..900 s with a default of 120. For example, 2 gives 5 s
            // and 1200 gives 900 s.
            int tmo = (int)Math.Max(5, Math.Min(900, AiJson.Num(a, "timeout", 120))) * 1000;
            string id;
            Pending p = new Pending { Code = "(progn\n" + StripComments(code) + "\n)" };   // bỏ chú thích để không nuốt mã phía sau
            // The id and the registration share the pend lock, so the LISP callbacks can find this
            // run as soon as the command is sent.
            lock (pend) { id = (++seq).ToString(CI); pend[id] = p; }
            // Nhãn ghi vào nhật ký lệnh: marker '#id' để tìm lại đầu ra, kèm mã rút gọn.
            string label = System.Text.RegularExpressions.Regex.Replace(code.Trim(), @"\s+", " ");
            if (label.Length > 70) label = label.Substring(0, 70) + "…";
            string marker = "[Trợ lý AI] #" + id + ":";
            string tokStr = LispStr(id);
            // When grouped, an UNDO begin opens before the code runs and an UNDO end follows it,
            // with CMDECHO silenced around them. If vnm-ai-empty reports no change, one undo step
            // drops the empty group from the user's undo history.
            string ceSave = group ? " (setvar \"CMDECHO\" 0) (command \"_.UNDO\" \"_BE\") (setvar \"CMDECHO\" vnm-ai-ce)" : "";
            string ceFix = group ? " (setvar \"CMDECHO\" 0) (command \"_.UNDO\" \"_E\") (if (vnm-ai-empty " + LispStr(id)
                + ") (command \"_.UNDO\" 1)) (setvar \"CMDECHO\" vnm-ai-ce)" : "";
            // The wrapper saves CMDECHO and fetches the real code by id through vnm-ai-code. It
            // evaluates that code under vl-catch-all-apply, so a LISP error becomes data, and
            // leaves any command that is still active. It then reports "OK" or "ERR" with the
            // printed value through vnm-ai-ret.
            string wrap = "(progn (setq vnm-ai-ce (getvar \"CMDECHO\"))" + ceSave
                + " (setq vnm-ai-r (vl-catch-all-apply (function (lambda () (eval (read (vnm-ai-code " + tokStr + "))))))) "
                + "(if (> (getvar \"CMDACTIVE\") 0) (command))"   // kẹt giữa lệnh: thoát lệnh
                + ceFix + " (if (vl-catch-all-error-p vnm-ai-r) (vnm-ai-ret " + tokStr
                + " \"ERR\" (vl-catch-all-error-message vnm-ai-r)) (vnm-ai-ret " + tokStr
                + " \"OK\" (vl-prin1-to-string vnm-ai-r))) (princ))";
            p.Wrap = wrap;
            // chuỗi gửi đi chỉ lấy mã bọc theo id, mã thật được đọc qua vnm-ai-code
            string send = "(eval (read (cond ((vnm-ai-wrap " + tokStr + ")) (\"(princ)\"))))";
            // When the send gives up, the run is dropped from pend so it no longer counts as pending.
            SendWhenIdle(() => {
                Document D = Doc;
                // Watching starts just before the send, and CodeOf resets the counters when the
                // code is fetched, so the summary reflects the code itself.
                if (group) p.Watch(D.Database);        // nghe thay đổi ngay lúc phát lệnh
                D.Editor.WriteMessage("\n" + marker + " " + (agent != null ? "[" + agent + "] " : "") + label + "\n");
                D.SendStringToExecute(send + "\n", true, false, false);
            }, "AutoCAD đang chạy một lệnh khác (người dùng đang thao tác?) — thử lại sau", () => { lock (pend) { pend.Remove(id); } });
            var res = new Dictionary<string, object>();
            // On timeout the run stays in pend, so it can still finish and report later. The
            // caller gets WAITING together with the command-line output so far.
            if (!p.Done.WaitOne(tmo)) {                  // chưa xong (đang chờ người dùng nhập hoặc mã chạy lâu)
                res["status"] = "WAITING";
                res["message"] = "Chưa xong sau " + (tmo / 1000) + " s — AutoCAD có thể đang chờ "
                    + "người dùng nhập (chọn điểm / đối tượng) hoặc mã chạy lâu.";
                res["output"] = SafeLines(id);
                return res;
            }
            lock (pend) { pend.Remove(id); }
            res["status"] = p.Status;
            res["result"] = p.Text;
            res["output"] = SafeLines(id);
            if (group && p.Db0 != null) {                // tóm tắt thay đổi nếu có
                try {
                    var sum = (Dictionary<string, object>)UiCall(() => Summary(p), 15000);
                    // The change summary is attached only when something was added, modified or
                    // erased. A failed summary call is ignored.
                    if (AiJson.Num(sum, "added", 0) + AiJson.Num(sum, "modified", 0) + AiJson.Num(sum, "erased", 0) > 0)
                        res["changes"] = sum;
                } catch { }
            }
            if (agent != null && AiLabels.On) {          // gắn nhãn agent lên các đối tượng vừa thêm/sửa
                try {
                    // Added and Mod share the lock on Added, so both are copied from one
                    // consistent moment.
                    List<ObjectId> ad, md; lock (p.Added) { ad = p.Added.ToList(); md = p.Mod.ToList(); }
                    UiCall(() => { AiLabels.Show(agent, p.Db0, ad, md); return null; }, 15000);
                } catch (System.Exception ex) { RibbonUi.Log("AiLabels.Show: " + ex.Message); }
            }
            return res;
        }

        // Tóm tắt thực thể đã thêm/sửa/xóa trong một lần chạy (chỉ tính thực thể thuộc layout).
        static Dictionary<string, object> Summary(Pending p) {
            Database db = p.Db0;
            var o = new Dictionary<string, object>();
            var types = new Dictionary<string, object>();
            var hs = new List<object>();
            int added = 0, modified = 0;
            HashSet<ObjectId> seen = new HashSet<ObjectId>();
            List<ObjectId> aIds, mIds;
            lock (p.Added) { aIds = p.Added.ToList(); mIds = p.Mod.ToList(); }
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction()) {
                foreach (ObjectId id in aIds) {
                    if (!seen.Add(id)) continue;
                    if (!id.IsValid || id.IsErased) continue;
                    Entity e = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                    if (e == null || !InLayout(tr, e)) continue;
                    added++;
                    string type = e.GetRXClass().DxfName;
                    types[type] = (types.ContainsKey(type) ? Convert.ToInt32(types[type]) : 0) + 1;
                    if (hs.Count < 400) hs.Add(e.Handle.ToString());
                }
                foreach (ObjectId id in mIds) {
                    // An entity that was both added and then modified is counted only as added.
                    if (seen.Contains(id)) continue;     // đã tính là thêm mới
                    if (!id.IsValid || id.IsErased) continue;
                    Entity e = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                    if (e != null && InLayout(tr, e)) modified++;
                }
            }
            o["app"] = "autocad"; o["added"] = added; o["modified"] = modified; o["erased"] = p.Erased;
            o["types"] = types; o["handles"] = hs;
            return o;
        }
        // Thực thể nằm trực tiếp trong một layout (model hoặc paper), không phải trong định nghĩa block.
        static bool InLayout(Transaction tr, Entity e) {
            try {
                BlockTableRecord btr = tr.GetObject(e.OwnerId, OpenMode.ForRead, false) as BlockTableRecord;
                return btr != null && btr.IsLayout;
            } catch { return false; }
        }

        // ---------- highlight, giám sát thay đổi ----------
        static object OnUi(Func<object> f, int ms) {   // đang ở luồng UI thì chạy thẳng
            return (ui != null && !ui.InvokeRequired) ? f() : UiCall(f, ms);
        }

        // Tô sáng các thực thể bằng bản sao tạm (transient), không sửa bản vẽ.
        internal static int Highlight(IList<string> handles) {   // trả số đã tô sáng
            if (ui == null) return 0;
            return (int)OnUi(() => {
                ClearHl();
                Document doc = Doc;
                Database db = doc.Database;
                Autodesk.AutoCAD.GraphicsInterface.TransientManager tmgr = Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;
                using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction()) {
                    foreach (string h in handles.Take(3000)) {
                        ObjectId id;
                        try { if (!db.TryGetObjectId(new Handle(Convert.ToInt64(h, 16)), out id) || id.IsErased) continue; }
                        catch { continue; }
                        Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (e == null) continue;
                        Entity clone = null;
                        try { clone = e.Clone() as Entity; } catch { }
                        if (clone == null) continue;
                        try { clone.ColorIndex = 6; } catch { }   // 6 = Magenta
                        // An empty IntegerCollection draws the clone in all viewports. Each clone
                        // is recorded in hlEnts so that ClearHl can later erase it from the
                        // display.
                        tmgr.AddTransient(clone, Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.Highlight, 128, new IntegerCollection());
                        hlEnts.Add(clone);
                    }
                }
                try { doc.Editor.UpdateScreen(); } catch { }
                return hlEnts.Count;
            }, 15000);
        }

        internal static void ClearHighlight() {
            if (ui == null) return;
            try { OnUi(() => { ClearHl(); try { Doc.Editor.UpdateScreen(); } catch { } return null; }, 15000); }
            catch { }
        }

        /// <summary>
        /// Must run on the UI thread. Errors from erasing or disposing a clone are ignored, so the
        /// list is always emptied.
        /// </summary>
        static void ClearHl() {
            Autodesk.AutoCAD.GraphicsInterface.TransientManager tmgr = Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;
            foreach (Entity e in hlEnts) {
                try { tmgr.EraseTransient(e, new IntegerCollection()); } catch { }
                try { e.Dispose(); } catch { }
            }
            hlEnts.Clear();
        }

        // Đếm thay đổi bên ngoài: chỉ tính khi không có mã AI nào đang chạy.
        internal static void ArmGuard() {
            if (ui == null) return;
            try { OnUi(() => { Disarm0();
                guardDb = Doc.Database; extChanges = 0;
                gAdd = delegate(object s, ObjectEventArgs e) { GuardHit(e.DBObject); };
                gErase = delegate(object s, ObjectErasedEventArgs e) { GuardHit(e.DBObject); };
                guardDb.ObjectAppended += gAdd; guardDb.ObjectModified += gAdd; guardDb.ObjectErased += gErase;
                return null; }, 15000); }
            catch { }
        }
        /// <summary>
        /// Only entities count, and only while RunningCode is false, so changes made by the
        /// bridge's own LISP runs are not counted.
        /// </summary>
        static void GuardHit(DBObject o) { try { if (o is Entity && !RunningCode) extChanges++; } catch { } }
        // Có lần chạy nào đang nghe thay đổi (mã AI đang chạy).
        static bool RunningCode { get { lock (pend) { return pend.Values.Any(x => !ReferenceEquals(x.Db, null)); } } }
        internal static int ExternalChanges { get { return extChanges; } }

        internal static void DisarmGuard() {
            if (ui == null) return;
            try { OnUi(() => { Disarm0(); return null; }, 15000); }
            catch { }
        }
        static void Disarm0() {   // trên luồng UI
            Database db = guardDb; guardDb = null;
            if (db == null) return;
            try { db.ObjectAppended -= gAdd; db.ObjectModified -= gAdd; db.ObjectErased -= gErase; } catch { }
        }

        // Gỡ giám sát rồi hoàn tác n bước bằng lệnh UNDO.
        internal static void UndoSteps(int n) { Disarm0Safe(); Undo(n); }

        static void Disarm0Safe() { try { OnUi(() => { Disarm0(); return null; }, 15000); } catch { } }

        // Chọn và zoom tới các handle.
        internal static void ShowHandles(IList<string> handles) {
            if (ui == null) return;
            var a = new Dictionary<string, object>();
            a["handles"] = handles.Cast<object>().ToList();
            a["zoom"] = true;
            try { OnUi(() => Select(a), 15000); } catch { }
        }

        static object Undo(int n) {                  // gửi "_.UNDO n" qua hàng đợi lệnh ghi rồi chờ lệnh xong
            using (EnterWrite(null)) return Undo0(n);
        }

        /// <summary>
        /// The id only labels the command-line output and is never added to pend. The 300 ms pause
        /// lets UNDO start before polling. The loop then polls up to 75 times, stopping as soon as
        /// CMDACTIVE reads 0.
        /// </summary>
        static object Undo0(int n) {
            string id;
            lock (pend) { id = (++seq).ToString(CI); }
            string marker = "[Trợ lý AI] #" + id + ":";
            SendWhenIdle(() => {
                Document dd = Doc;
                dd.Editor.WriteMessage("\n" + marker + " UNDO " + n + "\n");
                dd.SendStringToExecute("_.UNDO " + n + " ", true, false, false);   // dấu cách cuối = Enter kết UNDO
            }, "AutoCAD đang chạy một lệnh khác — thử lại sau", null);
            Thread.Sleep(300);
            for (int i = 0; i < 75; i++) {                              // chờ CMDACTIVE == 0
                if ((bool)UiCall(() => (object)(Active() == 0), 5000)) break;
                Thread.Sleep(200);
            }
            var o = new Dictionary<string, object>();
            o["status"] = "OK"; o["output"] = SafeLines(id);
            return o;
        }

        /// <summary>
        /// Returns an empty list whenever reading the command line fails or times out.
        /// </summary>
        static List<string> SafeLines(string id) {
            try { return (List<string>)UiCall(() => LinesAfter(id), 10000); } catch { return new List<string>(); }
        }

        // Các dòng nhật ký lệnh nằm giữa marker đầu '#id:' và marker kết '#id xong'.
        static List<string> LinesAfter(string id) {
            string m0 = "[Trợ lý AI] #" + id + ":", m1 = "[Trợ lý AI] #" + id + " xong";
            try { Doc.Editor.WriteMessage("\n" + m1 + "\n"); } catch { }    // marker kết
            List<string> lines;
            try { lines = Autodesk.AutoCAD.Internal.Utils.GetLastCommandLines(400, true) ?? new List<string>(); }
            catch { return new List<string>(); }
            // If the end marker is found before the start marker, the lines are taken to be newest
            // first, and that slice is read in reverse.
            int i0 = lines.FindIndex(x => x.Contains(m0)), i1 = lines.FindIndex(x => x.Contains(m1));
            if (i0 < 0) return new List<string>();
            List<string> seg;
            if (i1 < 0) seg = new List<string>();
            else if (i1 > i0) seg = lines.Skip(i0 + 1).Take(i1 - i0 - 1).ToList();
            else seg = lines.Skip(i1 + 1).Take(i0 - i1 - 1).Reverse().ToList();      // thứ tự ngược: lật lại
            seg = seg.Select(x => x.Replace("\r", " ").Replace("\n", " ").TrimEnd())
                     .Where(x => x.Trim() != "" && !Regex.IsMatch(x.Trim(), @"^(Command|Lệnh|Lenh):?\s*$", RegexOptions.IgnoreCase)).ToList();
            if (seg.Count > 80) seg = seg.Skip(seg.Count - 80).ToList();                     // tối đa 80 dòng cuối
            // Each remaining line is cut to 300 characters.
            return seg.Select(x => x.Length > 300 ? x.Substring(0, 300) + "…" : x).ToList();
        }

        // Mã LISP của lần chạy (gọi từ vnm-ai-code); đặt lại bộ đếm thay đổi.
        internal static string CodeOf(string id) { Pending p; lock (pend) pend.TryGetValue(id, out p); if (p == null) return "(princ)"; p.Reset(); return p.Code; }
        // Biểu thức bọc của lần chạy (gọi từ vnm-ai-wrap).
        internal static string WrapOf(string id) { Pending p; lock (pend) pend.TryGetValue(id, out p); return p == null ? null : p.Wrap; }
        // Lần chạy không làm thay đổi gì (gọi từ vnm-ai-empty); ngừng nghe thay đổi.
        internal static bool Empty(string id) {
            Pending p; lock (pend) pend.TryGetValue(id, out p);
            if (p == null || p.Db == null) return false;
            p.Unwatch(); return p.Changes == 0;
        }
        // Nhận kết quả từ vnm-ai-ret và báo lần chạy đã xong.
        internal static void Ret(string id, string status, string text) {
            Pending p; lock (pend) pend.TryGetValue(id, out p);
            if (p == null) return;
            p.Unwatch();
            p.Status = status; p.Text = text != null && text.Length > 20000 ? text.Substring(0, 20000) + "…(cắt)" : text;
            p.Done.Set();
        }

        /// <summary>
        /// Maps run ids to their Pending state. It is read and written under its own lock by both
        /// the request threads and the LISP callbacks.
        /// </summary>
        static readonly Dictionary<string, Pending> pend = new Dictionary<string, Pending>();

        // Một lần chạy LISP đang chờ: mã, kết quả và các thay đổi ghi nhận được.
        class Pending {
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            public string Code, Wrap;
            public string Status, Text;
            public Database Db, Db0;            // Db: đang nghe; Db0: bản vẽ của lần chạy (giữ lại để tóm tắt)
            public int Changes;
            /// <summary>
            /// Entity ids appended during the run. This list and Mod are both guarded by locking
            /// this list.
            /// </summary>
            public readonly List<ObjectId> Added = new List<ObjectId>();
            // giữ tham chiếu handler để gỡ được bằng -=
            ObjectEventHandler onAdd, onMod; ObjectErasedEventHandler onErase;
            public readonly HashSet<ObjectId> Mod = new HashSet<ObjectId>();
            public int Erased;
            /// <summary>
            /// Db is cleared by Unwatch, but Db0 is kept so Summary and labelling can still open
            /// the drawing after the run.
            /// </summary>
            public void Watch(Database db) {
                Db = db; Db0 = db;
                onAdd = delegate(object s, ObjectEventArgs e) { Changes++;
                    try { if (e.DBObject is Entity) lock (Added) Added.Add(e.DBObject.ObjectId); } catch { } };
                onMod = delegate(object s, ObjectEventArgs e) { Changes++;
                    try { if (e.DBObject is Entity) lock (Added) Mod.Add(e.DBObject.ObjectId); } catch { } };
                // chỉ đếm thực thể bị xóa thuộc một layout
                var lay = new HashSet<ObjectId>();
                try { using (var tr = db.TransactionManager.StartOpenCloseTransaction()) {
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    foreach (ObjectId id in bt) { var btrr = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                        if (btrr != null && btrr.IsLayout) lay.Add(id); } } }
                catch { }
                onErase = delegate(object s, ObjectErasedEventArgs e) { Changes++;
                    // Erased is true for an erase and false for an unerase, so restoring an entity
                    // is not counted.
                    try { if (e.Erased && e.DBObject is Entity && (lay.Count == 0 || lay.Contains(e.DBObject.OwnerId))) Erased++; } catch { } };
                db.ObjectAppended += onAdd; db.ObjectModified += onMod; db.ObjectErased += onErase;
            }
            /// <summary>
            /// Db is cleared before the handlers are removed, so RunningCode and Empty treat the
            /// run as not watching from that point on.
            /// </summary>
            public void Unwatch() { Database db = Db; Db = null;
                if (db == null) return;
                try { db.ObjectAppended -= onAdd; db.ObjectModified -= onMod; db.ObjectErased -= onErase; } catch { } }
            public void Reset() { Changes = 0; Erased = 0; lock (Added) { Added.Clear(); Mod.Clear(); } }
        }
    }
}
