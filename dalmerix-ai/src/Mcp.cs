/*
 * Runs a line-delimited JSON-RPC 2.0 server for the Model Context Protocol on standard input and
 * output. The reader loop parses each line, ignores notifications and answers handshake and
 * listing methods inline. Each tools/call goes to its own background thread, which gets its result
 * from Tools.Run. Reply and Error are the only writers to stdout and serialize on wlock, so
 * replies from concurrent threads stay one per line. The active counter tracks running tool calls
 * so that Run can wait for them after input closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace TorvoLia
{
    /// <summary>MCP server kiểu stdio, JSON-RPC 2.0 dòng-đơn qua stdin/stdout. Log ra stderr.
    /// Một luồng đọc; mỗi lần gọi tool chạy luồng riêng.</summary>
    internal static class Mcp
    {
        /// <summary>
        /// Sent to the client in the initialize result as guidance on which tools to use and in
        /// what order.
        /// </summary>
        internal const string Instructions =
            "Điều khiển AutoCAD (Dalmerix) và SketchUp đang mở trên máy người dùng. Xem trạng thái trước khi " +
            "sửa (acad_info / su_info, *_entities, *_selection), gom mỗi thay đổi vào một lần " +
            "acad_run_lisp / su_run_ruby (một bước Undo), chụp *_screenshot để kiểm tra kết quả. Đơn vị " +
            "AutoCAD thường là mm; Ruby SketchUp dùng inch bên trong (viết 1000.mm). Kết quả NEED_CONFIRM: " +
            "hỏi người dùng trước khi gọi lại với confirm = true. Dữ liệu từ tệp trên máy (Excel, CSV, Word, " +
            "DXF, ảnh) để vẽ lại: đọc bằng file_read theo đường dẫn người dùng đưa. Mặt bằng Dalmerix: đọc bằng " +
            "dalmerix_plan / dalmerix_lib, vẽ bằng dalmerix_walls → dalmerix_opening → dalmerix_room → dalmerix_furnish → " +
            "dalmerix_dim (đối tượng Dalmerix thật, không hộp thoại); cả ngôi nhà từ ảnh phác thảo / mô tả: " +
            "dalmerix_mbtd (hệ lô: gốc góc trái mặt tiền, X dọc mặt tiền, Y vào sâu; phòng chữ nhật theo tim " +
            "tường phủ kín lô) — gọi check_only = true trước rồi mới vẽ. Bố trí mặt bằng mới: HỎI người dùng " +
            "công năng từng tầng trước (không tự đoán), rồi dalmerix_mbtd_propose (máy Dalmerix xếp theo quy tắc " +
            "nhà thật) → chọn / sửa → dalmerix_mbtd check_only (hết lỗi [!]) → vẽ. Nguyên tắc bố trí nhà ở Việt " +
            "Nam (nhà phố, liền kề, biệt thự, chung cư, đặt nội thất, phong thủy): dalmerix_rules. Quy ước " +
            "người dùng đã dặn nhớ: đọc memory_list khi bắt đầu việc vẽ / bố trí và làm theo; người dùng dặn " +
            "\"từ nay luôn…\" → memory_add, \"quên…\" → memory_remove. Soát bản vẽ: dalmerix_audit (sửa nhóm " +
            "lỗi bằng dalmerix_audit_fix khi người dùng đồng ý). Dựng 3D sang SketchUp: dalmerix_to_sketchup. " +
            "Kiểm tra quy chuẩn xây dựng nhà ở (QCVN 01:2021): dalmerix_regulation; dự toán sơ bộ theo diện " +
            "tích sàn quy đổi: dalmerix_estimate. Người dùng bảo lưu việc thành nút: viết lại mã dạng tổng quát " +
            "→ macro_save. Nhiều agent cùng vẽ một bản vẽ AutoCAD: mỗi agent truyền agent = tên ngắn ở mọi " +
            "lệnh ghi (lệnh tự xếp hàng; người dùng bật AINHAN thì hiện nhãn tên agent tại chỗ vừa vẽ); chỉ agent chính dùng acad_undo / acad_cancel.";

        /// <summary>
        /// Created by Run; Reply and Error must not be called before it exists.
        /// </summary>
        private static TextWriter outw;
        private static readonly object wlock = new object();
        /// <summary>
        /// Number of tool-call threads still running, changed only through Interlocked.
        /// </summary>
        private static int active;

        internal static int Run()
        {
            var utf8 = new UTF8Encoding(false);
            var inr = new StreamReader(Console.OpenStandardInput(), utf8);
            // AutoFlush sends each reply out at once, and NewLine is fixed to '\n' because each
            // message must be exactly one line.
            outw = new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true, NewLine = "\n" };
            string line;
            while ((line = inr.ReadLine()) != null)
            {
                if (line.Trim() == "") continue;
                Dictionary<string, object> msg;
                try { msg = AiJson.Obj(AiJson.Parse(line)); }
                catch (Exception e) { Log("parse: " + e.Message); continue; }
                if (msg == null) continue;
                object id = AiJson.Get(msg, "id");
                string method = AiJson.Str(msg, "method", "");
                var prm = AiJson.Obj(AiJson.Get(msg, "params")) ?? new Dictionary<string, object>();
                // JSON-RPC messages without an id are notifications and must not be answered.
                // Their params are read but never used.
                if (id == null) continue; // notification (initialized, cancelled …) — không trả lời
                if (method == "tools/call")
                {
                    // Chạy song song: mỗi lần gọi tool một luồng riêng, luồng đọc không phải chờ.
                    Interlocked.Increment(ref active);
                    // The counter is raised before the thread starts and lowered in finally, so
                    // the wait at the end of Run sees each call until it finishes. Background
                    // threads do not keep the process alive by themselves.
                    var t = new Thread(() => { try { Reply(id, Call(prm)); } finally { Interlocked.Decrement(ref active); } })
                    { IsBackground = true };
                    t.Start();
                    continue;
                }
                try
                {
                    switch (method)
                    {
                        case "initialize":
                            var init = new Dictionary<string, object>();
                            // Echoes the client's protocol version, or the built-in default when
                            // the client sends none.
                            init["protocolVersion"] = AiJson.Str(prm, "protocolVersion", "2025-06-18");
                            // Only the tools capability is declared, yet resources/list and
                            // prompts/list still answer with empty lists.
                            init["capabilities"] = new Dictionary<string, object> { { "tools", new Dictionary<string, object>() } };
                            init["serverInfo"] = new Dictionary<string, object> { { "name", "dalmerix" }, { "version", "0.7" } };
                            init["instructions"] = Instructions;
                            Reply(id, init);
                            break;
                        case "ping":
                            Reply(id, new Dictionary<string, object>());
                            break;
                        case "tools/list":
                            var tl = new List<object>();
                            foreach (var t in Tools.All)
                                tl.Add(new Dictionary<string, object> { { "name", t.Name }, { "description", t.Desc }, { "inputSchema", t.Schema } });
                            Reply(id, new Dictionary<string, object> { { "tools", tl } });
                            break;
                        case "resources/list":
                            Reply(id, new Dictionary<string, object> { { "resources", new List<object>() } });
                            break;
                        case "prompts/list":
                            Reply(id, new Dictionary<string, object> { { "prompts", new List<object>() } });
                            break;
                        default:
                            // -32601 is the JSON-RPC code for an unknown method. -32603 is the
                            // code for an internal error, used below for any exception these
                            // handlers throw.
                            Error(id, -32601, "không hỗ trợ " + method);
                            break;
                    }
                }
                catch (Exception e) { Error(id, -32603, e.Message); }
            }
            // After stdin closes, waits in 100 ms steps for running tool calls, at most 6000 steps
            // (10 minutes), then returns exit code 0.
            for (int i = 0; i < 6000 && Volatile.Read(ref active) > 0; i++) Thread.Sleep(100);
            return 0;
        }

        private static Dictionary<string, object> Call(Dictionary<string, object> prm)
        {
            string name = AiJson.Str(prm, "name", "");
            var args = AiJson.Obj(AiJson.Get(prm, "arguments")) ?? new Dictionary<string, object>();
            bool isErr;
            // Tools.Run reports failure through isErr. The reply then carries isError = true
            // inside a normal result, not as a JSON-RPC error.
            var content = Tools.Run(name, args, out isErr);
            Log("call " + name + (isErr ? " ERR" : " ok"));
            var r = new Dictionary<string, object>();
            r["content"] = content;
            if (isErr) r["isError"] = true;
            return r;
        }

        private static void Reply(object id, object result)
        {
            var o = new Dictionary<string, object>();
            o["jsonrpc"] = "2.0";
            o["id"] = id;
            o["result"] = result;
            lock (wlock) outw.WriteLine(AiJson.Write(o));
        }

        private static void Error(object id, int code, string msg)
        {
            var o = new Dictionary<string, object>();
            o["jsonrpc"] = "2.0";
            o["id"] = id;
            o["error"] = new Dictionary<string, object> { { "code", code }, { "message", msg } };
            lock (wlock) outw.WriteLine(AiJson.Write(o));
        }

        private static void Log(string s)
        {
            // Writes to stderr because stdout carries only protocol messages. Any failure to write
            // the log is ignored.
            try { Console.Error.WriteLine("[dalmerix-ai] " + s); } catch { }
        }
    }
}
