using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace TorvoLia
{
    // Chế độ thử (DALMERIX_AI_DEMO=1, không gọi Claude): nhắc lại tin nhắn nhận được theo từng chữ như
    // Claude đang gõ; tin nhắn nêu tên một công cụ (vd. "su_info" hoặc "acad_entities {\"layer\":\"KT-*\"}")
    // thì chạy đúng công cụ đó bằng Tools.Run rồi báo kết quả — để thử bảng chat, cầu nối và công cụ.
    internal class DemoBackend : IChatBackend
    {
        private readonly string app;
        private volatile bool stop;
        private int turns;

        public DemoBackend(string app) { this.app = app; }

        public void Send(string text, List<object> attachments, Action<Dictionary<string, object>> send)
        {
            stop = false; turns++;
            // The request is the last paragraph: recap and memory blocks come first, each ending in a blank line.
            string ask = Ask(text);
            int files = attachments == null ? 0 : attachments.Count(b => AiJson.Str(AiJson.Obj(b), "type", "") != "text");
            Say(send, "Chế độ thử (không gọi Claude) — " + (app == "sketchup" ? "SketchUp" : "AutoCAD") + ", lượt " + turns +
                ". Tin nhắn: «" + Cut(ask, 2000) + "»" + (files > 0 ? " kèm " + files + " tệp ảnh / PDF" : "") + ".");
            Dictionary<string, object> args;
            var t = Asked(ask, Tools.All.Select(x => x.Name), out args);
            if (t != null && !stop)
            {
                string id = "demo_" + turns;
                send(Ev.Make("tool", "id", id, "name", t, "input", args, "state", "run"));
                bool isErr;
                var blocks = Tools.Run(t, args, out isErr);
                string outp = string.Join("\n", blocks.Select(b => AiJson.Str(AiJson.Obj(b), "text", null)).Where(s => s != null).ToArray());
                send(Ev.ToolDone(id, isErr, outp, blocks.Any(b => AiJson.Str(AiJson.Obj(b), "type", "") == "image")));
                Say(send, "\n\n" + (isErr ? "Công cụ " + t + " báo lỗi: " : "Kết quả " + t + ": ") + Cut(outp, 300));
            }
            var done = Ev.Make("done");
            if (stop) done["stopped"] = true;
            send(done);
        }

        // Streams word by word, like a model typing; Stop ends it between words.
        private void Say(Action<Dictionary<string, object>> send, string s)
        {
            foreach (Match m in Regex.Matches(s, @"\s*\S+"))
            {
                if (stop) return;
                send(Ev.Make("delta", "text", m.Value));
                Thread.Sleep(20);
            }
        }

        internal static string Ask(string text)
        {
            text = (text ?? "").Replace("\r", "").Trim();
            int k = text.LastIndexOf("\n\n", StringComparison.Ordinal);
            return k >= 0 ? text.Substring(k + 2).Trim() : text;
        }

        /// <summary>Công cụ được nêu tên trong câu (chữ đứng riêng, lấy tên xuất hiện trước nhất) và đối số JSON
        /// {…} đầu tiên sau tên đó (không có → {}).</summary>
        internal static string Asked(string ask, IEnumerable<string> names, out Dictionary<string, object> args)
        {
            args = new Dictionary<string, object>();
            string best = null; int at = int.MaxValue;
            foreach (var n in names)
            {
                var m = Regex.Match(ask, @"(?<![A-Za-z0-9_])" + Regex.Escape(n) + @"(?![A-Za-z0-9_])");
                if (m.Success && m.Index < at) { at = m.Index; best = n; }
            }
            if (best == null) return null;
            int open = ask.IndexOf('{', at);
            // Tries each closing brace in turn, so text after the JSON does not matter.
            for (int close = open < 0 ? -1 : ask.IndexOf('}', open); close > 0; close = ask.IndexOf('}', close + 1))
            {
                try { var o = AiJson.Obj(AiJson.Parse(ask.Substring(open, close - open + 1))); if (o != null) { args = o; break; } }
                catch (FormatException) { }
            }
            return best;
        }

        private static string Cut(string s, int n) { s = s ?? ""; return s.Length > n ? s.Substring(0, n) + "…" : s; }

        public void Stop() { stop = true; }
        public object Snapshot() { return new Dictionary<string, object> { { "turns", turns } }; }
        public void Restore(object state, string recap)
        {
            var o = AiJson.Obj(state);
            if (o == null) throw new ArgumentException("trạng thái chế độ thử hỏng");
            turns = (int)AiJson.Num(o, "turns", 0);
        }
        public void Dispose() { stop = true; }
    }
}
