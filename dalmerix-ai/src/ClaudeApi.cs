/*
 * Runs one chat conversation against the Messages API with a tool loop. Send appends the user's
 * message to the history, then calls Stream once per turn; Stream POSTs the whole history with the
 * tool list, rebuilds the reply's content blocks from the server-sent event stream and forwards
 * text deltas to the caller. When a reply stops for tool_use, each tool runs locally, the results
 * return as a user message and the loop repeats, up to MaxTurns times. Stop sets a volatile flag
 * and aborts the request held in live. Snapshot and Restore save and reload the history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace TorvoLia
{
    // Claude qua Messages API (khóa API trong Cài đặt): gửi lịch sử + công cụ Tools.All, đọc luồng SSE
    // (chữ → delta), công cụ Claude gọi thì chạy tại chỗ bằng Tools.Run rồi gửi tool_result, lặp tới khi
    // Claude trả lời xong. Địa chỉ gốc: biến môi trường DALMERIX_AI_API_URL (mặc định https://api.anthropic.com).
    internal class ClaudeApi : IChatBackend
    {
        /// <summary>
        /// MaxTurns caps the model calls per Send, so a model that keeps requesting tools stops
        /// after 40 replies. MaxKeep is the number of messages Snapshot keeps.
        /// </summary>
        private const int MaxTurns = 40, MaxKeep = 60;
        private readonly string app;
        private readonly AiSettings settings;
        /// <summary>
        /// The conversation in API shape, with each entry {role, content}. It is resent in full on
        /// every turn and replaced wholesale by Restore.
        /// </summary>
        private List<object> messages = new List<object>();
        /// <summary>
        /// Both fields are volatile because Stop writes them while the Send loop and the stream
        /// read loop poll them.
        /// </summary>
        private volatile bool stop;
        private volatile HttpWebRequest live;

        internal static string BaseUrl
        {
            // A trailing slash is trimmed so that appending /v1/messages never produces a double
            // slash.
            get { var u = Environment.GetEnvironmentVariable("DALMERIX_AI_API_URL"); return string.IsNullOrEmpty(u) ? "https://api.anthropic.com" : u.TrimEnd('/'); }
        }

        public ClaudeApi(string app, AiSettings settings) { this.app = app; this.settings = settings; }

        public void Send(string text, List<object> attachments, Action<Dictionary<string, object>> send)
        {
            // The flag is reset on each Send, so a Stop from an earlier message does not cancel
            // this one.
            stop = false;
            var content = new List<object>();
            if (attachments != null) content.AddRange(attachments);
            content.Add(Tools.Text(text));
            messages.Add(Msg("user", content));
            // The tool list is built once per Send and reused on every turn.
            var tools = Tools.All.Select(t => (object)new Dictionary<string, object> { { "name", t.Name }, { "description", t.Desc }, { "input_schema", t.Schema } }).ToList();
            for (int turn = 0; turn < MaxTurns && !stop; turn++)
            {
                string why;
                var blocks = Stream(tools, send, out why);
                // A stopped reply keeps only its text, so the history never holds a tool_use without its result.
                if (stop) blocks = blocks.Where(b => AiJson.Str(AiJson.Obj(b), "type", "") == "text").ToList();
                // Empty content gets a placeholder text block; for example, a Stop before any text
                // arrives stores "(đã dừng)".
                if (blocks.Count == 0) blocks.Add(Tools.Text(stop ? "(đã dừng)" : "(không có nội dung)"));
                messages.Add(Msg("assistant", blocks));
                // Only a stop_reason of tool_use continues; any other reason, or an empty one,
                // ends the loop.
                if (stop || why != "tool_use") break;
                var results = new List<object>();
                // Each tool_use block gets one tool_result, in block order, and all results go
                // back in a single user message.
                foreach (var b in blocks.Select(AiJson.Obj).Where(b => AiJson.Str(b, "type", "") == "tool_use"))
                {
                    string id = AiJson.Str(b, "id", ""), name = AiJson.Str(b, "name", "");
                    var input = AiJson.Obj(AiJson.Get(b, "input")) ?? new Dictionary<string, object>();
                    // The caller sees a run event before the tool executes and an event with the
                    // same id after it.
                    send(Ev.Make("tool", "id", id, "name", name, "input", input, "state", "run"));
                    bool isErr;
                    var outp = Tools.Run(name, input, out isErr);
                    // MCP image blocks {data, mimeType} become Messages-API image blocks with a base64 source.
                    var rc = outp.Select(AiJson.Obj).Select(o => AiJson.Str(o, "type", "") != "image" ? (object)o :
                        new Dictionary<string, object> { { "type", "image" }, { "source", new Dictionary<string, object> {
                            { "type", "base64" }, { "media_type", AiJson.Str(o, "mimeType", "image/png") }, { "data", AiJson.Str(o, "data", "") } } } }).ToList();
                    string txt = string.Join("\n", outp.Select(o => AiJson.Str(AiJson.Obj(o), "text", null)).Where(s => s != null).ToArray());
                    send(Ev.ToolDone(id, isErr, txt, outp.Any(o => AiJson.Str(AiJson.Obj(o), "type", "") == "image")));
                    var r = new Dictionary<string, object> { { "type", "tool_result" }, { "tool_use_id", id }, { "content", rc } };
                    if (isErr) r["is_error"] = true;
                    results.Add(r);
                }
                messages.Add(Msg("user", results));
            }
            // done is sent after the loop ends by a final answer, the turn cap or Stop. An
            // exception from Stream skips it and propagates to the caller.
            var done = Ev.Make("done");
            if (stop) done["stopped"] = true;
            send(done);
        }

        private static Dictionary<string, object> Msg(string role, List<object> content)
        {
            return new Dictionary<string, object> { { "role", role }, { "content", content } };
        }

        // Một lượt trả lời của Claude: POST /v1/messages (stream), trả các khối nội dung đã ghép.
        private List<object> Stream(List<object> tools, Action<Dictionary<string, object>> send, out string stopReason)
        {
            // This stays empty if the stream ends without a message_delta, and Send then stops
            // looping.
            stopReason = "";
            var body = new Dictionary<string, object> {
                { "model", settings.ApiModel() }, { "max_tokens", 16000 }, { "system", AiPrompt.Build(app) },
                { "tools", tools }, { "messages", messages }, { "stream", true } };
            if (!string.IsNullOrEmpty(settings.Effort)) body["output_config"] = new Dictionary<string, object> { { "effort", settings.Effort } };
            var uri = new Uri(BaseUrl + "/v1/messages");
            var req = (HttpWebRequest)WebRequest.Create(uri);
            req.Method = "POST"; req.ContentType = "application/json";
            req.Headers["x-api-key"] = settings.ApiKey;
            req.Headers["anthropic-version"] = "2023-06-01";
            // Timeout bounds getting the request stream and the response. ReadWriteTimeout bounds
            // each stream read, which allows long pauses between events.
            req.Timeout = 120000; req.ReadWriteTimeout = 600000;
            if (uri.IsLoopback) req.Proxy = null;
            var bytes = Encoding.UTF8.GetBytes(AiJson.Write(body));
            // live is set before sending, so Stop can abort this request up to the finally.
            live = req;
            var blocks = new List<Dictionary<string, object>>();
            // Holds the partial tool input JSON for each block index; only tool_use blocks get an
            // entry.
            var json = new Dictionary<int, StringBuilder>();
            try
            {
                using (var rs = req.GetRequestStream()) rs.Write(bytes, 0, bytes.Length);
                HttpWebResponse resp;
                // An HTTP error status arrives as a WebException. The message comes from the
                // body's error.message, or from the first 300 characters of the raw body when that
                // field is absent; a 401 adds a hint about the API key.
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException we) when (we.Response != null)
                {
                    string eb; using (var er = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8)) eb = er.ReadToEnd();
                    var eo = AiJson.Obj(AiJson.Get(AiJson.Obj(SafeParse(eb)), "error"));
                    int code = (int)((HttpWebResponse)we.Response).StatusCode;
                    throw new InvalidOperationException("API Claude lỗi " + code + ": " + AiJson.Str(eo, "message", eb.Length > 300 ? eb.Substring(0, 300) : eb) +
                        (code == 401 ? " — kiểm tra khóa API trong Cài đặt." : ""));
                }
                using (resp)
                using (var sr = new StreamReader(resp.GetResponseStream(), new UTF8Encoding(false)))
                {
                    string line;
                    // The stop check between lines ends reading once Stop is set, even if Abort
                    // did not throw.
                    while (!stop && (line = sr.ReadLine()) != null)
                    {
                        // Only data: lines are read; event names and blank separator lines are
                        // skipped, since the type is in the payload.
                        if (!line.StartsWith("data:")) continue;
                        var ev = AiJson.Obj(SafeParse(line.Substring(5).Trim()));
                        if (ev == null) continue;
                        // Message-level events have no index and default to 0; their cases do not
                        // use it.
                        int idx = (int)AiJson.Num(ev, "index", 0);
                        switch (AiJson.Str(ev, "type", ""))
                        {
                            case "content_block_start":
                                {
                                    var cb = AiJson.Obj(AiJson.Get(ev, "content_block")) ?? new Dictionary<string, object>();
                                    while (blocks.Count <= idx) blocks.Add(null);
                                    blocks[idx] = cb;
                                    if (AiJson.Str(cb, "type", "") == "tool_use") json[idx] = new StringBuilder();
                                    break;
                                }
                            case "content_block_delta":
                                {
                                    var d = AiJson.Obj(AiJson.Get(ev, "delta"));
                                    var cb = idx < blocks.Count ? blocks[idx] : null;
                                    string dt = AiJson.Str(d, "type", "");
                                    if (dt == "text_delta" && cb != null)
                                    {
                                        string t = AiJson.Str(d, "text", "");
                                        // Text accumulates on the block itself, and each piece is
                                        // forwarded at once as a delta event.
                                        cb["text"] = AiJson.Str(cb, "text", "") + t;
                                        send(Ev.Make("delta", "text", t));
                                    }
                                    else if (dt == "input_json_delta" && json.ContainsKey(idx)) json[idx].Append(AiJson.Str(d, "partial_json", ""));
                                    break;
                                }
                            case "content_block_stop":
                                // The pieces form a complete object only when the block stops; for
                                // example {"a": and 1} join to {"a":1}. Empty or unparseable input
                                // becomes an empty object.
                                if (json.ContainsKey(idx) && idx < blocks.Count && blocks[idx] != null)
                                    blocks[idx]["input"] = AiJson.Obj(SafeParse(json[idx].ToString())) ?? new Dictionary<string, object>();
                                break;
                            case "message_delta":
                                // A message_delta without stop_reason keeps the previous value.
                                stopReason = AiJson.Str(AiJson.Obj(AiJson.Get(ev, "delta")), "stop_reason", stopReason);
                                break;
                            case "error":
                                throw new InvalidOperationException("API Claude lỗi: " + AiJson.Str(AiJson.Obj(AiJson.Get(ev, "error")), "message", "không rõ"));
                        }
                    }
                }
            }
            // An aborted request (Stop) ends the read with whatever exception the stream throws.
            catch (Exception) when (stop) { }
            finally { live = null; }
            // Thinking blocks carry a signature the API wants back unchanged, so every block is kept as it came.
            return blocks.Where(b => b != null).Cast<object>().ToList();
        }

        private static object SafeParse(string s) { try { return AiJson.Parse(s); } catch { return null; } }

        public void Stop()
        {
            stop = true;
            // live is copied to a local because Stream may clear it in its finally between the
            // check and Abort.
            var r = live;
            if (r != null) try { r.Abort(); } catch { }
        }

        // Lịch sử gửi lại được: ảnh / PDF đã gửi thay bằng dòng chữ (tệp lưu gọn), giữ ≤ 60 tin gần nhất,
        // bắt đầu từ một tin người dùng có chữ (không phải tool_result).
        public object Snapshot()
        {
            // Takes the last MaxKeep messages; for example, with 75 messages the first 15 are
            // dropped.
            var keep = messages.Skip(Math.Max(0, messages.Count - MaxKeep)).Select(AiJson.Obj).ToList();
            // Leading messages are dropped until the first one is a user message with no
            // tool_result. A restored history therefore never starts with a reply, or with a
            // result whose tool_use was cut away.
            while (keep.Count > 0 && !(AiJson.Str(keep[0], "role", "") == "user" &&
                   (AiJson.Arr(AiJson.Get(keep[0], "content")) ?? new List<object>()).All(b => AiJson.Str(AiJson.Obj(b), "type", "") != "tool_result")))
                keep.RemoveAt(0);
            return new Dictionary<string, object> { { "messages", keep.Select(m => (object)Slim(m)).ToList() } };
        }

        private static Dictionary<string, object> Slim(Dictionary<string, object> m)
        {
            // slim is declared first so the lambda can call itself on content nested inside
            // tool_result blocks.
            Func<object, object> slim = null;
            slim = b =>
            {
                var o = AiJson.Obj(b);
                string ty = AiJson.Str(o, "type", "");
                if (ty == "image" || ty == "document") return Tools.Text("[" + (ty == "image" ? "ảnh" : "PDF") + " đã gửi ở lượt trước]");
                if (ty == "tool_result")
                {
                    var c = AiJson.Arr(AiJson.Get(o, "content"));
                    // A copy is changed, so the live messages keep their images.
                    if (c != null) { var n = new Dictionary<string, object>(o); n["content"] = c.Select(slim).ToList(); return n; }
                }
                return b;
            };
            var r = new Dictionary<string, object>(m);
            var content = AiJson.Arr(AiJson.Get(m, "content"));
            if (content != null) r["content"] = content.Select(slim).ToList();
            return r;
        }

        public void Restore(object state, string recap)
        {
            var l = AiJson.Arr(AiJson.Get(AiJson.Obj(state), "messages"));
            // A missing or empty history throws instead of leaving an empty conversation; recap is
            // not used.
            if (l == null || l.Count == 0) throw new ArgumentException("không có lịch sử API để nối lại");
            messages = l;
        }

        /// <summary>
        /// Dispose stops any running reply and aborts its request.
        /// </summary>
        public void Dispose() { Stop(); }
    }
}
