/*
 * Keeps a per-user list of named code snippets in a JSON file and runs them on demand. All reads
 * and filters the file, Save and Remove rewrite the whole list through Write, and Run sends one
 * stored snippet to the host through Bridges.Call as Lisp or Ruby. Save and Remove hold lk across
 * both the read and the write. They refuse to write when the read set readFailed, so a file that
 * could not be read is not replaced by a partial list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TorvoLia
{
    /// <summary>Nút lệnh lưu: mã Lisp/Ruby một việc hay vẽ, đóng thành nút bấm trong panel.
    /// Người dùng gọi (macro_save) rồi bấm là chạy ngay, không nhờ chatbot, không token.
    /// Lưu trên máy macros.json; tối đa 40 nút.</summary>
    internal static class Macros
    {
        private const int Max = 40;
        private static readonly object lk = new object();
        /// <summary>
        /// Set by All on any read or parse error. It is only meaningful right after All returns
        /// inside the same lock, which is how Save and Remove use it.
        /// </summary>
        private static bool readFailed;

        private static string PathOf { get { return Path.Combine(Bridges.Dir, "macros.json"); } }

        internal static List<Dictionary<string, object>> All()
        {
            lock (lk)
            {
                var l = new List<Dictionary<string, object>>();
                readFailed = false;
                try
                {
                    if (!File.Exists(PathOf)) return l;
                    // Entries without a non-empty name and code are skipped silently. A missing
                    // file yields an empty list without setting readFailed.
                    foreach (var it in AiJson.Arr(AiJson.Parse(File.ReadAllText(PathOf, Encoding.UTF8))) ?? new List<object>())
                    {
                        var m = AiJson.Obj(it);
                        if (m != null && AiJson.Str(m, "name", "") != "" && AiJson.Str(m, "code", "") != "") l.Add(m);
                    }
                }
                catch (Exception e) { readFailed = true; Program.Log("macros: đọc lỗi " + e.Message); }
                return l;
            }
        }

        private static void Write(List<Dictionary<string, object>> l)
        {
            Directory.CreateDirectory(Bridges.Dir);
            File.WriteAllText(PathOf, AiJson.Write(l.Cast<object>().ToList()), new UTF8Encoding(false));
        }

        private static string App(string a)
        {
            a = (a ?? "").ToLowerInvariant();
            // Only 'sketchup' or 'su' (in any case) select sketchup. Null, empty or any other
            // value falls back to autocad.
            return a == "sketchup" || a == "su" ? "sketchup" : "autocad";
        }

        internal static List<object> ForApp(string app, bool full)
        {
            app = App(app);
            return All().Where(m => App(AiJson.Str(m, "app", "")) == app).Select(m =>
            {
                var d = new Dictionary<string, object> { { "name", m["name"] }, { "desc", AiJson.Str(m, "desc", "") } };
                // The listing form carries only name and desc; full also adds the code and the
                // stored date.
                if (full) { d["code"] = m["code"]; d["added"] = AiJson.Str(m, "added", ""); }
                return (object)d;
            }).ToList();
        }

        internal static string Save(string name, string app, string code, string desc)
        {
            name = (name ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (name == "") throw new ArgumentException("thiếu tên nút (name)");
            // Names are single-line and at most 30 characters. A longer name is cut, so two names
            // that share their first 30 characters become the same button.
            if (name.Length > 30) name = name.Substring(0, 30);
            if ((code ?? "").Trim() == "") throw new ArgumentException("thiếu mã (code)");
            app = App(app);
            lock (lk)
            {
                var l = All();
                if (readFailed) throw new InvalidOperationException("Không đọc được macros.json — chưa ghi gì, thử lại sau.");
                // A button is identified by its name, ignoring case, together with its app, so the
                // same name can exist once per app.
                var old = l.FirstOrDefault(m => string.Equals(AiJson.Str(m, "name", ""), name, StringComparison.OrdinalIgnoreCase)
                                                && App(AiJson.Str(m, "app", "")) == app);
                // Replacing an existing button does not count against the 40 limit. The updated
                // entry moves to the end of the list.
                if (old != null) l.Remove(old);
                else if (l.Count >= Max) throw new InvalidOperationException("Đã đủ " + Max + " nút — bỏ bớt (macro_remove) trước.");
                l.Add(new Dictionary<string, object>
                { { "name", name }, { "app", app }, { "code", code }, { "desc", (desc ?? "").Trim() },
                  { "added", DateTime.Now.ToString("yyyy-MM-dd") } });
                Write(l);
                return (old != null ? "Đã cập nhật nút \"" : "Đã lưu nút \"") + name + "\" (" + (app == "sketchup" ? "SketchUp" : "AutoCAD") + ") — hiện dưới khung chat, bấm là chạy ngay.";
            }
        }

        internal static string Remove(string name, string app)
        {
            lock (lk)
            {
                var l = All();
                if (readFailed) throw new InvalidOperationException("Không đọc được macros.json — chưa ghi gì, thử lại sau.");
                // A null or empty app matches any app, and the first match in file order is
                // removed.
                var m = l.FirstOrDefault(x => string.Equals(AiJson.Str(x, "name", ""), (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                                              && (string.IsNullOrEmpty(app) || App(AiJson.Str(x, "app", "")) == App(app)));
                if (m == null) throw new ArgumentException("không có nút \"" + name + "\"");
                l.Remove(m);
                Write(l);
                return "Đã xóa nút \"" + AiJson.Str(m, "name", "") + "\".";
            }
        }

        internal static object Run(string name, string app, bool confirm)
        {
            // Uses the same matching as Remove. confirm is forwarded only when true and is
            // otherwise left absent.
            var m = All().FirstOrDefault(x => string.Equals(AiJson.Str(x, "name", ""), (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                                              && (string.IsNullOrEmpty(app) || App(AiJson.Str(x, "app", "")) == App(app)));
            if (m == null) throw new ArgumentException("không có nút \"" + name + "\"");
            var a = App(AiJson.Str(m, "app", ""));
            var pm = new Dictionary<string, object> { { "code", AiJson.Str(m, "code", "") } };
            if (confirm) pm["confirm"] = true;
            Program.Log("nút " + name + " (" + a + ")");
            // sketchup snippets go to run_ruby and all others go to run_lisp.
            return Bridges.Call(a, a == "sketchup" ? "run_ruby" : "run_lisp", pm, 300000);
        }
    }
}
