/*
 * Runs a local HTTP service on the loopback interface that browser chat panels call to talk to a
 * chat backend. Run takes a named mutex so only one instance serves, binds the first free port in
 * a small range, and publishes the port and a random token in agent.json. Each connection gets its
 * own thread: Serve parses one request by hand, checks the token and dispatches on the path.
 * Sessions live in a shared dictionary keyed by the panel's session string. /chat streams backend
 * events as SSE while Record folds them into the session's display log, and Save persists that log
 * with ChatStore. A monitor thread exits the process after three idle hours.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TorvoLia
{
    // Chat-Ai v2 — dịch vụ chat của DalmeRixAi.exe ("Ai serve").
    // Trình duyệt (bảng chat trong AutoCAD/SketchUp) gọi:
    //   POST /chat     {session, app, text}   -> SSE: start / delta / tool / info / error / done
    //   POST /reset    {session}
    //   POST /stop     {session}
    //   POST /settings {backend, model, api_key}
    //   GET  /status
    internal static class ChatServer
    {
        /// <summary>
        /// Run tries PortBase through PortBase+9 in order and keeps the first port that binds;
        /// panels learn which one from agent.json.
        /// </summary>
        private const int PortBase = 47850; // .. 47859

        // ── Phiên: một backend Claude / một người dùng bảng ─
        private class Session
        {
            /// <summary>
            /// Busy is set and cleared by request threads without the sessions lock, and is read by
            /// the monitor and other requests, so it is volatile.
            /// </summary>
            public string Key;
            public string App;
            public string Doc;
            public IChatBackend Backend;   // ClaudeCli / ClaudeApi / DemoBackend
            public string Kind;            // backend đã dùng lúc tạo — đổi cài đặt thì tạo lại
            public volatile bool Busy;
            /// <summary>
            /// Entries are dictionaries whose "r" field marks the role: "u" user, "a" assistant
            /// text, "t" tool call, "n" note. Once the session is published, every read or change
            /// locks the list itself.
            /// </summary>
            public List<object> Log = new List<object>();  // nhật ký hiển thị (để lưu + trả /history)
            public string Recap;   // tóm tắt lịch sử cần đưa vào tin kế
            public string MemSent; // văn bản quy ước Bộ nhớ đã gửi trong hội thoại hiện tại (chỉ gửi lại khi đổi)
        }
        /// <summary>
        /// Every access goes through lock(sessions). The key is the panel's session string, and
        /// Rekey can move an entry to a new key.
        /// </summary>
        private static readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();

        /// <summary>
        /// Holds 32 lowercase hex characters from 16 random bytes. Every request except OPTIONS
        /// must present this value.
        /// </summary>
        private static string token;
        private static int port;
        private static AiSettings settings;
        /// <summary>
        /// Refreshed by each non-OPTIONS request and at the end of each chat. The monitor compares
        /// it against three hours to decide on exit.
        /// </summary>
        private static DateTime last = DateTime.Now;

        internal static string InfoPath { get { return Path.Combine(Bridges.Dir, "agent.json"); } }

        // ── Vòng đời tiến trình ──
        // Hai tiến trình Ai serve cạnh tranh cổng vẫn là lỗi nguy hiểm nên giữ
        // mutex để bắt; mỗi tab/app mở phiên riêng.
        internal static int Run(string[] args)
        {
            bool created;
            // Setting DALMERIX_AI_DIR switches to a separate mutex name, so a test instance and the
            // normal one do not block each other.
            var mutex = new System.Threading.Mutex(true,
                "Local\\DalmerixAiServe" + (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DALMERIX_AI_DIR")) ? "" : "_test"),
                out created);
            // If the mutex already existed, another serve process owns it, so this one returns 0
            // without touching agent.json and the running instance's port and token stay valid.
            if (!created) { Program.Log("serve: đã có tiến trình khác"); return 0; }
            // Adds TLS 1.2 to the protocols the .NET ServicePointManager stack allows for outgoing
            // HTTPS, keeping any that were already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            settings = AiSettings.Load();
            ChatStore.Clean();

            TcpListener lst = null;
            // The loop stops at the first successful bind because lst becomes non-null. A
            // SocketException from a port already in use is swallowed and the next port is tried.
            for (int p = PortBase; p < PortBase + 10 && lst == null; p++)
            {
                // Listening only on IPAddress.Loopback means only processes on this machine can
                // connect.
                try { var l = new TcpListener(IPAddress.Loopback, p); l.Start(); lst = l; port = p; }
                catch (SocketException) { }
            }
            if (lst == null) { Program.Log("serve: hết cổng"); return 1; }

            var rnd = new byte[16];
            using (var r = new System.Security.Cryptography.RNGCryptoServiceProvider()) r.GetBytes(rnd);
            // BitConverter yields text like "0A-1B-…"; removing the dashes and lowercasing gives
            // "0a1b…".
            token = BitConverter.ToString(rnd).Replace("-", "").ToLowerInvariant();

            Directory.CreateDirectory(Bridges.Dir);
            var info = new Dictionary<string, object> {
                { "pid", Process.GetCurrentProcess().Id }, { "port", port }, { "token", token },
                { "exe", typeof(ChatServer).Assembly.Location }, { "version", "0.7" },
                { "started", DateTime.Now.ToString("s") }
            };
            // UTF8Encoding(false) writes no byte-order mark, so JSON readers don't see a stray
            // leading character.
            File.WriteAllText(InfoPath, AiJson.Write(info), new UTF8Encoding(false));
            Program.Log("serve: 127.0.0.1:" + port);

            // Giám sát: tự thoát khi đã rảnh 3 giờ
            var mon = new Thread(() => {
                // Runs once a minute for the life of the process; the thread is a background
                // thread, so it never keeps the process alive by itself.
                while (true)
                {
                    Thread.Sleep(60000);
                    // Giữ ghi đè: file "agent.json" có thể bị dọn — tạo lại để bảng vẫn thấy cổng.
                    try { if (!File.Exists(InfoPath)) { Directory.CreateDirectory(Bridges.Dir);
                        File.WriteAllText(InfoPath, AiJson.Write(info), new UTF8Encoding(false)); } } catch {}
                    // A session still streaming a reply blocks exit regardless of how old last is.
                    bool busy; lock (sessions) busy = sessions.Values.Any(s => s.Busy);
                    // Example: the last request is at 09:00 and nothing follows, so the first
                    // check after 12:00 exits. Cleanup first deletes agent.json and disposes the
                    // backends.
                    if (!busy && (DateTime.Now - last).TotalHours > 3)
                    {
                        Program.Log("serve: rảnh 3 giờ — thoát"); Cleanup(); Environment.Exit(0);
                    }
                }
            }) { IsBackground = true };
            mon.Start();

            // Each client is served on its own background thread, so a long /chat stream does not
            // hold up other requests. The loop ends only if AcceptTcpClient throws.
            while (true)
            {
                TcpClient c;
                try { c = lst.AcceptTcpClient(); } catch { break; }
                var t = new Thread(() => Serve(c)) { IsBackground = true };
                t.Start();
            }
            Cleanup();
            // Keeps the mutex reachable until here so it is not collected, and with it released,
            // while the server still runs.
            GC.KeepAlive(mutex);
            return 0;
        }

        /// <summary>
        /// Deletes agent.json so panels stop finding this port, then disposes every backend under
        /// the lock. Each failure is swallowed so one bad backend does not stop the rest.
        /// </summary>
        private static void Cleanup()
        {
            try { File.Delete(InfoPath); } catch { }
            lock (sessions) foreach (var s in sessions.Values) { try { s.Backend.Dispose(); } catch { } }
        }

        // ── HTTP ──
        private static void Serve(TcpClient c)
        {
            // Handles exactly one request per connection; replies send Connection: close and the
            // using disposes the client. Any exception is logged and the connection dropped
            // without a reply.
            try
            {
                using (c)
                {
                    var ns = c.GetStream();
                    string head = ReadLine(ns);
                    // A connection closed before any byte, or one whose first line is empty, ends
                    // without a response.
                    if (string.IsNullOrEmpty(head)) return;
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    string h;
                    // Headers are read up to the blank line. A repeated header keeps its last
                    // value, and lines with no colon or a leading colon are ignored.
                    while (!string.IsNullOrEmpty(h = ReadLine(ns)))
                    {
                        int k = h.IndexOf(':');
                        if (k > 0) headers[h.Substring(0, k).Trim()] = h.Substring(k + 1).Trim();
                    }
                    var parts = head.Split(' ');
                    // Example: "POST /chat?x=1 HTTP/1.1" gives method "POST", and the query cut
                    // below leaves path "/chat".
                    string method = parts[0], path = parts.Length > 1 ? parts[1] : "/";
                    int q = path.IndexOf('?'); if (q >= 0) path = path.Substring(0, q);

                    string body = "";
                    string clen; if (headers.TryGetValue("Content-Length", out clen))
                    {
                        // A non-numeric Content-Length makes int.Parse throw; the outer catch logs
                        // it and the client gets no response.
                        int n = int.Parse(clen);
                        using (var ms = new MemoryStream())
                        {
                            var buf = new byte[8192];
                            // Reads in chunks of at most 8192 bytes until n bytes arrive. If the
                            // peer closes early, the body is simply shorter.
                            while (ms.Length < n)
                            {
                                int r = ns.Read(buf, 0, (int)Math.Min(buf.Length, n - ms.Length));
                                if (r <= 0) break;
                                ms.Write(buf, 0, r);
                            }
                            // GetBuffer avoids a copy, but its array can be longer than the data,
                            // so only the first Length bytes are decoded.
                            body = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                        }
                    }

                    // CORS preflight is answered before the token check because browsers send
                    // preflight without custom headers; Write adds the allow headers.
                    if (method == "OPTIONS") { Write(ns, 204, "text/plain", ""); return; }
                    // Updated before the token check, so even rejected requests count as activity
                    // for the idle timer.
                    last = DateTime.Now;

                    Dictionary<string, object> j = null;
                    // A body that fails to parse leaves j null.
                    try { j = AiJson.Obj(AiJson.Parse(body == "" ? "{}" : body)); } catch { }
                    string tk; headers.TryGetValue("X-Dalmerix-Token", out tk);
                    // A token in the JSON body is checked first. The X-Dalmerix-Token header is used
                    // only when the body has none.
                    if (AiJson.Str(j, "token", tk ?? "") != token) { Json(ns, 403, Err("sai token")); return; }

                    // Every route except /chat replies with one JSON document through Json; /chat
                    // writes its own SSE stream.
                    switch (path)
                    {
                        case "/chat": Chat(ns, j); break;
                        case "/upload": Json(ns, 200, Upload(j)); break;
                        case "/stop":
                            { Session s2; lock (sessions) sessions.TryGetValue(AiJson.Str(j, "session", ""), out s2);
                              if (s2 != null) s2.Backend.Stop(); Json(ns, 200, Ok()); break; }
                        case "/reset": Reset(AiJson.Str(j, "session", "")); Json(ns, 200, Ok()); break;
                        case "/history": Json(ns, 200, History(j)); break;
                        case "/rekey": Json(ns, 200, Rekey(j)); break;
                        case "/note": Json(ns, 200, Note(j)); break;
                        case "/tool": Json(ns, 200, RunTool(j)); break;
                        case "/status": Json(ns, 200, Status()); break;
                        case "/settings": Json(ns, 200, SetSettings(j)); break;
                        case "/ping": Json(ns, 200, Ok()); break;
                        default: Json(ns, 404, Err("không có " + path)); break;
                    }
                }
            }
            catch (Exception ex) { Program.Log("serve: " + ex.Message); }
        }

        /// <summary>
        /// Reads one byte at a time so bytes after the header block stay in the stream for the body
        /// loop. CR is dropped and LF ends the line. After 16000 bytes the line is cut and the rest
        /// is left for the next call. Null is returned only at end of stream with nothing read.
        /// </summary>
        private static string ReadLine(Stream s)
        {
            var bytes = new List<byte>();
            int b;
            while ((b = s.ReadByte()) >= 0)
            {
                if (b == '\n') break;
                if (b == '\r') continue;
                bytes.Add((byte)b);
                if (bytes.Count > 16000) break;
            }
            if (b < 0 && bytes.Count == 0) return null;
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        /// <summary>
        /// Status text is "OK" for 200, "No Content" for 204 and "Error" for any other code, e.g.
        /// "HTTP/1.1 403 Error". Content-Length counts UTF-8 bytes, not characters.
        /// </summary>
        private static void Write(Stream s, int code, string type, string body)
        {
            var b = Encoding.UTF8.GetBytes(body);
            string head = "HTTP/1.1 " + code + " " + (code == 200 ? "OK" : code == 204 ? "No Content" : "Error") +
                "\r\nContent-Type: " + type + "; charset=utf-8\r\nContent-Length: " + b.Length +
                "\r\nAccess-Control-Allow-Origin: *\r\nAccess-Control-Allow-Headers: Content-Type, X-Dalmerix-Token" +
                "\r\nAccess-Control-Allow-Methods: GET, POST, OPTIONS\r\nCache-Control: no-cache\r\nConnection: close\r\n\r\n";
            var hb = Encoding.ASCII.GetBytes(head);
            s.Write(hb, 0, hb.Length); s.Write(b, 0, b.Length); s.Flush();
        }
        private static void Json(Stream s, int code, object o) { Write(s, code, "application/json", AiJson.Write(o)); }
        private static Dictionary<string, object> Ok() { return new Dictionary<string, object> { { "ok", true } }; }
        private static Dictionary<string, object> Err(string m) { return new Dictionary<string, object> { { "ok", false }, { "error", m } }; }

        // ── Phiên: tạo / lấy ──
        // app == null: chỉ tra cứu, không tạo phiên mới.
        private static Session Get(string key, string app, string doc)
        {
            // Lookup and creation share one lock, so two requests with the same key cannot build
            // two backends. An existing session is returned even if its Kind differs from current
            // settings; SetSettings is what drops idle sessions on such a change. ChatStore
            // loading and Restore run while this lock is held.
            lock (sessions)
            {
                Session s;
                if (sessions.TryGetValue(key, out s))
                {
                    // Only a non-empty doc replaces the stored one.
                    if (!string.IsNullOrEmpty(doc)) s.Doc = doc;
                    return s;
                }
                if (app == null) return null;
                string kind = settings.Effective();   // -> api | demo | CLI (chưa có gì thì "none")
                // With no usable backend, Get returns null: Chat then reports a setup error and
                // Note returns ok silently.
                if (kind == "none") return null;
                // Any kind other than "api" or "demo" builds a ClaudeCli backend.
                IChatBackend b =
                    kind == "api" ? (IChatBackend)new ClaudeApi(app, settings) :
                    kind == "demo" ? new DemoBackend(app) :
                    (IChatBackend)new ClaudeCli(app, settings);
                s = new Session { Key = key, App = app, Kind = kind, Backend = b, Doc = doc };
                var log = ChatStore.Load(key);   // khôi phục nhật ký — ngữ cảnh cho lần nối Claude đầu tiên
                if (log != null)
                {
                    s.Log = AiJson.Arr(AiJson.Get(log, "log")) ?? new List<object>();
                    // Chat prepends a recap left in s.Recap to the next message once and then
                    // clears it.
                    string recap = ChatStore.Recap(s.Log);
                    var state = AiJson.Get(log, "state");
                    // Giữ hội thoại: cùng kiểu backend thì khôi phục trạng thái đã lưu;
                    // không được thì gửi tóm tắt kèm tin nhắn đầu tiên.
                    if (state != null && AiJson.Str(log, "kind", "") == kind)
                    {
                        try { b.Restore(state, recap); }
                        catch { s.Recap = recap; }
                    }
                    else s.Recap = recap;
                    // The doc sent by the request wins; the saved doc only fills an empty one.
                    if (string.IsNullOrEmpty(s.Doc)) s.Doc = AiJson.Str(log, "doc", "");
                    Program.Log("chat " + key + ": mở lại lịch sử " + s.Log.Count + " mục" +
                        (s.Recap != null ? " (tóm tắt)" : ""));
                }
                sessions[key] = s;
                return s;
            }
        }

        // ── /reset: lưu nhật ký vào lịch sử rồi mới huỷ phiên ──
        private static void Reset(string key)
        {
            Session s;
            // Removing under the lock makes the next request with this key build a fresh session.
            // Archive runs even for a key with no live session.
            lock (sessions) { sessions.TryGetValue(key, out s); sessions.Remove(key); }
            ChatStore.Archive(key);
            if (s != null) { try { s.Backend.Dispose(); } catch { } }
        }

        // ── Lưu nhật ký + phiên Claude (để chat không mất khi đóng bảng / đóng CAD) ──
        private static void Save(Session s)
        {
            // When Persist says no for this key, nothing is written.
            if (!ChatStore.Persist(s.Key)) return;
            object state = null;
            // If Snapshot fails, the log is saved with a null state; Get then falls back to
            // sending a recap, because it restores only when state is present.
            try { state = s.Backend.Snapshot(); } catch { }
            // A shallow copy taken under the lock gives ChatStore a stable list while Record may
            // keep appending.
            List<object> snap; lock (s.Log) snap = s.Log.ToList();
            ChatStore.Save(s.Key, s.App, s.Doc, s.Kind, state, snap);
        }

        // ── Chat: SSE ──
        private static void Record(Session s, Dictionary<string, object> e, Dictionary<string, Dictionary<string, object>> tools)
        {
            // Folds one streamed event into the display log; start, info and done events are not
            // recorded.
            lock (s.Log)
            {
                switch (AiJson.Str(e, "t", ""))
                {
                    case "delta":
                        {
                            // Consecutive deltas merge: "Hel" then "lo" become one entry "Hello".
                            // A tool or error entry in between starts a new assistant entry.
                            var last = s.Log.Count > 0 ? AiJson.Obj(s.Log[s.Log.Count - 1]) : null;
                            if (last != null && AiJson.Str(last, "r", "") == "a")
                                last["text"] = AiJson.Str(last, "text", "") + AiJson.Str(e, "text", "");
                            else s.Log.Add(new Dictionary<string, object> { { "r", "a" }, { "text", AiJson.Str(e, "text", "") } });
                            break;
                        }
                    case "tool":
                        {
                            string id = AiJson.Str(e, "id", "");
                            Dictionary<string, object> m;
                            // tools is created per /chat call and keyed by tool id, so later
                            // events for the same id update one entry. An entry created by an
                            // event with no name shows "?".
                            if (!tools.TryGetValue(id, out m)) { m = new Dictionary<string, object> { { "r", "t" }, { "name", "?" } }; tools[id] = m; s.Log.Add(m); }
                            if (e.ContainsKey("name")) m["name"] = AiJson.Str(e, "name", "?");
                            var inp = AiJson.Obj(AiJson.Get(e, "input"));
                            if (inp != null)
                            {
                                // Code input is shown as raw code, any other input as JSON.
                                // Example: a 2000-character argument keeps its first 1500
                                // characters plus "…".
                                string arg = inp.ContainsKey("code") ? AiJson.Str(inp, "code", "") : AiJson.Write(inp);
                                m["arg"] = arg.Length > 1500 ? arg.Substring(0, 1500) + "…" : arg;
                            }
                            string st = AiJson.Str(e, "state", "");
                            // An empty or "run" state leaves the result fields alone; any other
                            // state stores the output and the image flag.
                            if (st != "" && st != "run") { m["state"] = st; m["out"] = AiJson.Str(e, "out", ""); if (AiJson.Bool(e, "image", false)) m["image"] = true; }
                            break;
                        }
                    case "error":
                        s.Log.Add(new Dictionary<string, object> { { "r", "n" }, { "text", AiJson.Str(e, "msg", "Lỗi") }, { "err", true } });
                        break;
                }
                // Example: at 351 entries, 51 are removed, leaving 300. Trimming therefore happens
                // once per 50 added entries rather than on every event.
                if (s.Log.Count > 350) s.Log.RemoveRange(0, s.Log.Count - 300);
            }
        }

        /// <summary>
        /// Streams one chat turn as server-sent events on the open connection. Each frame is "data:
        /// &lt;json&gt;" followed by a blank line. The response has no Content-Length and ends when
        /// the connection closes.
        /// </summary>
        private static void Chat(Stream ns, Dictionary<string, object> j)
        {
            // Defaults when fields are missing: session "mac-dinh", app "autocad".
            string key = AiJson.Str(j, "session", "mac-dinh");
            string app = AiJson.Str(j, "app", "autocad");
            string text = AiJson.Str(j, "text", "").Trim();
            string doc = AiJson.Str(j, "doc", "");
            string show = AiJson.Str(j, "show", "");   // văn bản hiển thị cho nhật ký/lịch sử (tin nhắn nhanh giấu lệnh trong `text`)
            // Entries of "files" that are not strings, or are empty, are dropped.
            var afiles = (AiJson.Arr(AiJson.Get(j, "files")) ?? new List<object>()).Select(o => o as string).Where(f => !string.IsNullOrEmpty(f)).ToList();

            // Mở SSE trước — lỗi cũng được trả về dưới dạng sự kiện
            string head =
                "HTTP/1.1 200 OK\r\nContent-Type: text/event-stream; charset=utf-8\r\nCache-Control: no-cache\r\n" +
                "Access-Control-Allow-Origin: *\r\nConnection: close\r\n\r\n";
            var hb = Encoding.ASCII.GetBytes(head);
            // Headers are flushed before any validation, so every outcome, errors included,
            // reaches the panel as events.
            ns.Write(hb, 0, hb.Length); ns.Flush();

            // alive turns false on the first write failure; later emits are dropped, but the
            // backend keeps going and send still records its events.
            bool alive = true;
            var wl = new object();
            Action<Dictionary<string, object>> emit = e =>
            {
                if (!alive) return;
                var b = Encoding.UTF8.GetBytes("data: " + AiJson.Write(e) + "\n\n");
                // The lock keeps frames written concurrently from interleaving their bytes.
                lock (wl) { try { ns.Write(b, 0, b.Length); ns.Flush(); } catch { alive = false; } }
            };

            // Empty text with no files gets error then done, and no session is created.
            if (string.IsNullOrEmpty(text) && afiles.Count == 0)
            {
                emit(Ev.Make("error", "msg", "Chưa có nội dung.")); emit(Ev.Make("done", "error", true)); return;
            }
            if (string.IsNullOrEmpty(show)) show = text;
            // show was already set from the empty text, so the log entry for this message shows
            // only the file names.
            if (text == "") text = "(Tôi gửi tệp đính kèm, chưa ghi yêu cầu — đọc tệp, tóm tắt nội dung chính và hỏi tôi cần vẽ / làm gì.)";

            Session s = Get(key, app, doc);
            if (s == null)
            {
                emit(Ev.Make("error", "code", "setup", "msg", "Chưa có cách chạy Claude: cài Claude Code (gõ  claude  trong Terminal để đăng nhập gói Claude) hoặc nhập khóa API trong Cài đặt."));
                emit(Ev.Make("done", "error", true)); return;
            }

            // A second /chat on a busy session is rejected, not queued.
            if (s.Busy) { emit(Ev.Make("error", "msg", "Claude đang trả lời câu trước — chờ xong hoặc bấm Dừng.")); emit(Ev.Make("done", "error", true)); return; }
            s.Busy = true;
            var tools = new Dictionary<string, Dictionary<string, object>>();
            // Ghi nhật ký cho mỗi sự kiện — kể cả khi trình duyệt đã đóng kết nối (chat tiếp tục ở nền)
            Action<Dictionary<string, object>> send = e =>
            {
                // Record failures are swallowed so they can never stop streaming.
                try { Record(s, e, tools); } catch { }
                emit(e);
            };
            try
            {
                lock (s.Log)
                {
                    var rec = new Dictionary<string, object> { { "r", "u" }, { "text", show }, { "at", DateTime.Now.ToString("s") } };
                    if (afiles.Count > 0)
                        rec["files"] = afiles.Select(f => (object)Path.GetFileName(f)).ToList();   // tên gọn cho nhật ký
                    s.Log.Add(rec);
                }
                emit(Ev.Make("start", new object[] { "backend", s.Kind }));
                Program.Log("chat " + key + " [" + s.Kind + "] " + (text.Length > 80 ? text.Substring(0, 80) + "…" : text) +
                    (afiles.Count > 0 ? " + " + afiles.Count + " tệp" : ""));
                string pre = "";
                // The recap is sent only once.
                if (s.Recap != null) { pre += s.Recap + "\n\n"; s.Recap = null; }
                // Bộ nhớ — chỉ gửi lại khi văn bản khác lần đã gửi.
                string mem = "";
                try { mem = Memory.ForPrompt(s.Doc); } catch { }
                // Memory text is prefixed when it differs from MemSent. The first message after
                // Get sends it, since MemSent starts null, and repeats are skipped. If it turns
                // empty after having content, a note that the conventions were dropped is sent
                // instead.
                if (mem != (s.MemSent ?? "")) pre += (mem == "" ? "[Người dùng đã bỏ hết các quy ước đã nhớ.]" : mem) + "\n\n";
                s.MemSent = mem;
                // Tệp đính kèm — thông báo khi xử lý tệp được gửi dưới dạng sự kiện info.
                List<object> att = null;
                if (afiles.Count > 0) att = Attach.ForMessage(afiles, m => emit(Ev.Make("info", "msg", m)));
                // Chat itself emits done only on failure; on success the backend's events reach
                // the panel through send.
                s.Backend.Send(pre + text, att, send);
                // Memory is re-read after the reply, so conventions the reply itself changed are
                // not resent with the next message.
                try { s.MemSent = Memory.ForPrompt(s.Doc); } catch { }
            }
            catch (Exception ex)
            {
                // The error is both recorded and streamed; done goes only to the stream.
                send(Ev.Make("error", "msg", ex.Message)); emit(Ev.Make("done", "error", true));
                Program.Log("chat lỗi: " + ex);
            }
            finally
            {
                // Runs whatever happens: clears Busy, refreshes the idle timer and saves the log.
                s.Busy = false;
                last = DateTime.Now;
                try { Save(s); } catch { }
            }
        }

        // ── /history: trả nhật ký cho bảng lúc mở lại ──
        private static Dictionary<string, object> History(Dictionary<string, object> j)
        {
            // Prefers the live session and otherwise reads the stored log. Never creates a
            // session.
            string key = AiJson.Str(j, "session", "");
            List<object> log = null; string doc = "", updated = "";
            Session s;
            lock (sessions) sessions.TryGetValue(key, out s);
            if (s != null) { lock (s.Log) log = s.Log.ToList(); doc = s.Doc; }
            else
            {
                var vlog = ChatStore.Load(key);
                if (vlog != null) { log = AiJson.Arr(AiJson.Get(vlog, "log")); doc = AiJson.Str(vlog, "doc", ""); updated = AiJson.Str(vlog, "updated", ""); }
            }
            log = log ?? new List<object>();
            // Example: 400 entries give skip 250, so the reply holds the last 150 and more=250;
            // with 150 or fewer, more is 0.
            int skip = Math.Max(0, log.Count - 150);   // 150 mục gần nhất; "more" = số mục bỏ qua
            var o = Ok();
            o["log"] = log.Skip(skip).ToList();
            o["more"] = skip;
            o["doc"] = doc ?? "";
            // updated is filled only when the log comes from the store.
            o["updated"] = updated;
            o["busy"] = s != null && s.Busy;
            return o;
        }

        // ── /rekey: đổi khóa phiên khi bản vẽ đã có tên thật (vd "sketchup|Untitled" → "sketchup|D:\...skp") ──
        private static Dictionary<string, object> Rekey(Dictionary<string, object> j)
        {
            // Moves a live session from one key to another. Nothing happens unless a live session
            // exists under from.
            string from = AiJson.Str(j, "from", ""), to = AiJson.Str(j, "to", ""), doc = AiJson.Str(j, "doc", "");
            // Missing or identical keys return ok without changes.
            if (from == "" || to == "" || from == to) return Ok();
            Session s;
            lock (sessions)
            {
                if (!sessions.TryGetValue(from, out s)) return Ok();
                Session t;
                // A different session already at the target key is dropped and disposed, and the
                // moved one takes its place.
                if (sessions.TryGetValue(to, out t) && !object.ReferenceEquals(t, s))
                { sessions.Remove(to); try { t.Backend.Dispose(); } catch { } }
                sessions.Remove(from);
                s.Key = to; if (doc != "") s.Doc = doc;
                sessions[to] = s;
            }
            // A running chat saves under the new key in its own finally, because s.Key is already
            // updated, so here it saves only when idle.
            ChatStore.Rename(from, to);
            if (!s.Busy) Save(s);
            Program.Log("chat đổi khóa " + from + " → " + to);
            return Ok();
        }

        // ── /note: ghi vào nhật ký một tin không thuộc hội thoại (lỗi tải ảnh, …) ──
        private static Dictionary<string, object> Note(Dictionary<string, object> j)
        {
            // Adds a note entry to a session's log, creating the session (and a backend) if it
            // does not exist yet.
            string key = AiJson.Str(j, "session", ""), app = AiJson.Str(j, "app", "autocad");
            string text = AiJson.Str(j, "text", ""); bool err = AiJson.Bool(j, "err", false);
            if (key == "" || text == "") return Ok();
            Session s = Get(key, app, AiJson.Str(j, "doc", ""));
            if (s == null) return Ok();
            lock (s.Log) s.Log.Add(new Dictionary<string, object> { { "r", "n" }, { "text", text }, { "err", err } });
            // While busy, the note is saved at the end of the running chat.
            if (!s.Busy) Save(s);
            return Ok();
        }

        // ── /tool: thanh dán nhanh — gọi đúng MỘT công cụ con, không qua Claude ──
        // Chỉ cho một danh sách nhỏ, không để gọi bừa.
        private static readonly string[] QuickTools =
            { "dalmerix_to_sketchup", "dalmerix_audit", "memory_list", "apps", "macro_run", "macro_remove", "macro_list", "su_presentation" };
        /// <summary>
        /// name must exactly match an entry of QuickTools, including case. Text parts are
        /// concatenated without a separator; if several image parts come back, the last one wins.
        /// </summary>
        private static Dictionary<string, object> RunTool(Dictionary<string, object> j)
        {
            string name = AiJson.Str(j, "name", "");
            if (!QuickTools.Contains(name)) return Err("công cụ " + name + " không chạy trực tiếp được");
            bool isErr;
            var content = Tools.Run(name, AiJson.Obj(AiJson.Get(j, "args")) ?? new Dictionary<string, object>(), out isErr);
            var o = new Dictionary<string, object>();
            o["ok"] = !isErr;
            string txt = "";
            foreach (var it in content) { var d = AiJson.Obj(it); if (AiJson.Str(d, "type", "") == "image") o["image"] = AiJson.Str(d, "data", ""); else txt += AiJson.Str(d, "text", ""); }
            o["text"] = txt; if (isErr) o["error"] = txt;
            return o;
        }

        // ── Tệp đính kèm: /upload {name,data:base64} → Attach.Save; bảng gửi đường dẫn qua /chat {files}
        //    Tệp được nhận trọn trong bộ nhớ.
        private static Dictionary<string, object> Upload(Dictionary<string, object> j)
        {
            try
            {
                // A data URL prefix is stripped, e.g. "data:image/png;base64,AAAA" becomes "AAAA".
                // Bad base64 throws FormatException, which is caught and returned as an error.
                string name = AiJson.Str(j, "name", "tep"), data = AiJson.Str(j, "data", "");
                int cut = data.IndexOf("base64,"); if (cut >= 0) data = data.Substring(cut + 7);
                var bytes = Convert.FromBase64String(data);
                string saved = Attach.Save(name, bytes);
                Program.Log("upload " + name + " " + bytes.Length + " B");
                return new Dictionary<string, object> { { "ok", true }, { "path", saved }, { "size", bytes.Length } };
            }
            catch (Exception ex) { return Err("Lưu tệp lỗi: " + ex.Message); }
        }

        // ── /status + /settings ──
        private static Dictionary<string, object> Status()
        {
            // api_key_set reports only whether a key exists; the key itself is not returned.
            var o = new Dictionary<string, object>();
            o["ok"] = true; o["version"] = "0.7";
            o["backend"] = settings.Backend; o["effective"] = settings.Effective();
            o["cli"] = ClaudeCli.FindExe();
            o["api_key_set"] = settings.ApiKey != "";
            o["model"] = settings.Model;
            o["effort"] = settings.Effort;
            o["quick_autocad"] = settings.Quick("autocad");
            o["quick_sketchup"] = settings.Quick("sketchup");
            o["quick_autocad_raw"] = settings.QuickRaw("autocad");
            o["quick_sketchup_raw"] = settings.QuickRaw("sketchup");
            o["macros_autocad"] = Macros.ForApp("autocad", false);
            o["macros_sketchup"] = Macros.ForApp("sketchup", false);
            o["apps"] = Bridges.Discover().Select(b => (object)new Dictionary<string, object> { { "app", b.App }, { "pid", b.Pid }, { "product", b.Product } }).ToList();
            return o;
        }
        // Quy về "trống" khi trùng với mặc định — để sau này đổi mặc định vẫn có hiệu lực;
        // cái riêng (khác mặc định) thì giữ thật.
        private static string Norm(string raw, string app)
        {
            // Example: raw text equal to the app's default after removing CR and trimming is
            // stored as ""; any other text is stored trimmed.
            string t = (raw ?? "").Replace("\r", "").Trim(), d = AiSettings.QuickDefault(app).Trim();
            return (t == d) ? "" : t;
        }
        /// <summary>
        /// Only keys present in the body change. Settings are saved before any session is dropped,
        /// and the reply is the same object as /status.
        /// </summary>
        private static Dictionary<string, object> SetSettings(Dictionary<string, object> j)
        {
            if (j.ContainsKey("backend")) settings.Backend = AiJson.Str(j, "backend", "auto");
            if (j.ContainsKey("model")) settings.Model = AiJson.Str(j, "model", "");
            if (j.ContainsKey("effort")) settings.Effort = AiJson.Str(j, "effort", "medium");
            if (j.ContainsKey("api_key")) settings.ApiKey = AiJson.Str(j, "api_key", "").Trim();
            if (j.ContainsKey("quick_autocad")) settings.QuickAcad = Norm(AiJson.Str(j, "quick_autocad", ""), "autocad");
            if (j.ContainsKey("quick_sketchup")) settings.QuickSu = Norm(AiJson.Str(j, "quick_sketchup", ""), "sketchup");
            // Chỉ xoá phiên cũ khi đổi CÁCH CHẠY (nguồn cấp / model / cấp suy luận / khóa). Đổi hạng mục thanh dán
            // nhanh không được làm mất cuộc hội thoại đang có.
            bool structural = j.ContainsKey("backend") || j.ContainsKey("model") || j.ContainsKey("effort") || j.ContainsKey("api_key");
            settings.Save();
            if (!structural) return Status();
            List<Session> kill;
            lock (sessions)
            {
                // Busy sessions stay with their old backend and Kind, since Get returns existing
                // sessions as they are.
                kill = sessions.Values.Where(s => !s.Busy).ToList();
                foreach (var s in kill) sessions.Remove(s.Key);
            }
            // Disposal happens outside the lock, so a slow Dispose does not block other requests.
            foreach (var s in kill) { try { s.Backend.Dispose(); } catch { } }
            return Status();
        }
    }
}
