using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TorvoLia
{
    // Lịch sử chat trên đĩa — mỗi phiên (khóa bản vẽ / mô hình) một tệp:
    //   <Dir>\chats\<hash khóa>.json  {key, app, doc, kind, state, log, updated}
    //   <Dir>\chats\cu\<hash>_<yyyyMMdd_HHmmss>.json  — cuộc chat đã "Chat mới" (/reset), giữ 30 ngày.
    internal static class ChatStore
    {
        const int KeepOldDays = 30, KeepDays = 90;
        static readonly object lk = new object();

        static string Dir { get { return Path.Combine(Bridges.Dir, "chats"); } }
        static string OldDir { get { return Path.Combine(Dir, "cu"); } }
        static string FileOf(string key) { return Path.Combine(Dir, Hash(key) + ".json"); }

        /// <summary>Mã ngắn ổn định của một chuỗi (SHA-1, 16 ký tự hex) — như nhau ở mọi tiến trình, dùng làm tên tệp.</summary>
        internal static string Hash(string s)
        {
            using (var sha = SHA1.Create())
            {
                var h = sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
                return BitConverter.ToString(h, 0, 8).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>Khóa rỗng không gắn với bản vẽ nào — không lưu.</summary>
        internal static bool Persist(string key) { return !string.IsNullOrWhiteSpace(key); }

        internal static Dictionary<string, object> Load(string key)
        {
            if (!Persist(key)) return null;
            lock (lk)
            {
                try
                {
                    var f = FileOf(key);
                    if (!File.Exists(f)) return null;
                    var o = AiJson.Obj(AiJson.Parse(File.ReadAllText(f, Encoding.UTF8)));
                    // Two keys with the same hash would share a file; the stored key tells them apart.
                    return o != null && AiJson.Str(o, "key", key) == key ? o : null;
                }
                catch (Exception e) { Program.Log("chat: đọc lịch sử lỗi " + e.Message); return null; }
            }
        }

        internal static void Save(string key, string app, string doc, string kind, object state, List<object> log)
        {
            if (!Persist(key)) return;
            var o = new Dictionary<string, object>();
            o["key"] = key; o["app"] = app ?? ""; o["doc"] = doc ?? ""; o["kind"] = kind ?? "";
            o["state"] = state; o["log"] = log ?? new List<object>();
            o["updated"] = DateTime.Now.ToString("s");
            lock (lk)
            {
                Directory.CreateDirectory(Dir);
                // Written to a side file first, so a crash mid-write leaves the old history intact.
                var f = FileOf(key); var tmp = f + ".tmp";
                File.WriteAllText(tmp, AiJson.Write(o), new UTF8Encoding(false));
                if (File.Exists(f)) File.Delete(f);
                File.Move(tmp, f);
            }
        }

        /// <summary>Cất cuộc chat hiện tại vào chats\cu (Chat mới) — phiên sau bắt đầu trống.</summary>
        internal static void Archive(string key)
        {
            if (!Persist(key)) return;
            lock (lk)
            {
                try
                {
                    var f = FileOf(key);
                    if (!File.Exists(f)) return;
                    Directory.CreateDirectory(OldDir);
                    File.Move(f, Path.Combine(OldDir, Hash(key) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 4) + ".json"));
                }
                catch (Exception e) { Program.Log("chat: cất lịch sử lỗi " + e.Message); }
            }
        }

        /// <summary>Đổi khóa (bản vẽ vừa có tên thật): lịch sử chuyển theo; lịch sử cũ ở khóa đích được cất.</summary>
        internal static void Rename(string from, string to)
        {
            if (!Persist(from) || !Persist(to)) return;
            var o = Load(from);
            if (o == null) return;
            Archive(to);
            lock (lk)
            {
                try
                {
                    o["key"] = to;
                    Directory.CreateDirectory(Dir);
                    File.WriteAllText(FileOf(to), AiJson.Write(o), new UTF8Encoding(false));
                    File.Delete(FileOf(from));
                }
                catch (Exception e) { Program.Log("chat: đổi khóa lỗi " + e.Message); }
            }
        }

        /// <summary>Dọn: chat đã cất quá 30 ngày, chat không đụng tới quá 90 ngày.</summary>
        internal static void Clean()
        {
            try
            {
                if (Directory.Exists(OldDir))
                    foreach (var f in Directory.GetFiles(OldDir, "*.json"))
                        if ((DateTime.Now - File.GetLastWriteTime(f)).TotalDays > KeepOldDays) try { File.Delete(f); } catch { }
                if (Directory.Exists(Dir))
                    foreach (var f in Directory.GetFiles(Dir, "*.json*"))
                        if ((DateTime.Now - File.GetLastWriteTime(f)).TotalDays > KeepDays) try { File.Delete(f); } catch { }
            }
            catch { }
        }

        /// <summary>Tóm tắt nhật ký để gửi kèm tin kế tiếp khi không nối lại được phiên Claude cũ:
        /// các mục gần nhất (người dùng / trợ lý / công cụ), mỗi mục cắt ngắn, tổng ≤ 4000 ký tự.
        /// Nhật ký rỗng → null.</summary>
        internal static string Recap(List<object> log)
        {
            if (log == null) return null;
            var lines = new List<string>();
            int total = 0;
            // Walks back from the newest entry, so the newest entries are the ones kept.
            for (int i = log.Count - 1; i >= 0 && total < 4000; i--)
            {
                var d = AiJson.Obj(log[i]);
                string r = AiJson.Str(d, "r", ""), line = null;
                if (r == "u") line = "Anh: " + Cut(AiJson.Str(d, "text", ""), 400);
                else if (r == "a") line = "Trợ lý: " + Cut(AiJson.Str(d, "text", ""), 600);
                else if (r == "t") line = "(công cụ " + AiJson.Str(d, "name", "?") + ": " + AiJson.Str(d, "state", "?") + ")";
                if (line == null || line.EndsWith(": ")) continue;
                lines.Insert(0, "- " + line);
                total += line.Length;
            }
            if (lines.Count == 0) return null;
            return "[Tóm tắt cuộc chat trước (đã đóng, " + lines.Count + " mục gần nhất) — nối tiếp theo đó:\n" + string.Join("\n", lines) + "]";
        }

        static string Cut(string s, int n)
        {
            s = (s ?? "").Replace("\r", "").Replace("\n", " ").Trim();
            return s.Length > n ? s.Substring(0, n) + "…" : s;
        }
    }

    // Sự kiện SSE của /chat: { t: loại, khóa: giá trị, … }.
    internal static class Ev
    {
        internal static Dictionary<string, object> Make(string t, params object[] kv)
        {
            var d = new Dictionary<string, object> { { "t", t } };
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        /// <summary>Sự kiện kết thúc một công cụ từ các khối kết quả (text / image kiểu MCP):
        /// chữ nối lại thành out; changes của kết quả bản vẽ được chép sang để bảng đếm bước nháp.</summary>
        internal static Dictionary<string, object> ToolDone(string id, bool isErr, string text, bool image)
        {
            var e = Make("tool", "id", id, "state", isErr ? "err" : "ok", "out", Tools.Trim(text ?? "", 4000), "image", image);
            try
            {
                var r = AiJson.Obj(AiJson.Parse(text ?? ""));
                var ch = AiJson.Obj(AiJson.Get(r, "changes"));
                if (ch != null) e["changes"] = ch;
            }
            catch { }
            return e;
        }
    }
}
