using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TorvoLia
{
    // QUY ƯỚC DẶN NHỚ — "nhớ nhé: tường ngoài dày 20 ..." → trợ lý
    // NHỚ BỀN. Hai tầng:
    //   • QUY CHUNG: áp mọi lúc, mọi dự án.
    //   • QUY DỰ ÁN: chỉ riêng dự án đang làm việc (theo thư mục dự án =
    //     thư mục của bản vẽ/mô hình đang mở). Không có bản vẽ nào mở
    //     thì chỉ dùng được quy chung.
    // Lưu JSON gọn trong thư mục quyuoc\:
    //   chung.json, duan_<hash-thư-mục>.json  (tối đa 60 mục mỗi tầng,
    //   mỗi mục ≤ 500 ký tự). Tin nhắn dựng prompt được chèn các quy ước
    //   ngay trên đầu, nhưng tin nhắn ghi rõ ngược lại thì theo tin nhắn.
    internal static class Memory
    {
        /// <summary>
        /// Per-tier caps. Add refuses the 61st rule, but text longer than 500 characters is cut
        /// rather than refused.
        /// </summary>
        const int MaxItems = 60, MaxText = 500;
        /// <summary>
        /// A single lock covers all rule files. Add and Remove read, change and rewrite a whole
        /// file under it, so two concurrent adds within this process cannot both read the old list
        /// and lose one entry.
        /// </summary>
        static readonly object lk = new object();
        // Set by Read when the file exists but could not be read; checked under lk before rewriting.
        static bool readFailed;

        static string Dir { get { return Path.Combine(Bridges.Dir, "quyuoc"); } }
        static string GlobalFile { get { return Path.Combine(Dir, "chung.json"); } }
        /// <summary>
        /// The file name comes only from a hash of the folder, so the same project folder always
        /// maps back to the same file. Write also stores the folder inside the file.
        /// </summary>
        static string ProjFile(string folder) { return Path.Combine(Dir, "duan_" + ChatStore.Hash(folder) + ".json"); }

        // Thư mục dự án = thư mục chứa tệp của bản vẽ/mô hình.
        internal static string FolderOf(string doc)
        {
            if (string.IsNullOrEmpty(doc)) return null;
            try
            {
                // A relative path would resolve against the process's current directory rather
                // than the document's location, so it counts as having no project.
                if (!Path.IsPathRooted(doc)) return null;
                var fo = Path.GetDirectoryName(Path.GetFullPath(doc));
                return string.IsNullOrEmpty(fo) ? null : fo;
            }
            catch { return null; }
        }

        static List<Dictionary<string, object>> Read(string file)
        {
            var list = new List<Dictionary<string, object>>();
            readFailed = false;
            try
            {
                if (!File.Exists(file)) return list;
                var o = AiJson.Obj(AiJson.Parse(File.ReadAllText(file, Encoding.UTF8)));
                foreach (var it in AiJson.Arr(AiJson.Get(o, "items")) ?? new List<object>())
                {
                    var d = AiJson.Obj(it);
                    // Entries with missing or empty text are skipped. The 1-based indexes shown by
                    // List and used by Remove count only the kept entries, and the next Write
                    // drops the skipped ones from the file.
                    if (d != null && AiJson.Str(d, "text", "") != "") list.Add(d);
                }
            }
            catch (Exception e) { readFailed = true; Program.Log("quyuoc: đọc lỗi " + e.Message); }
            return list;
        }

        static void Write(string file, string folder, List<Dictionary<string, object>> items)
        {
            Directory.CreateDirectory(Dir);
            var o = new Dictionary<string, object>();
            o["folder"] = folder ?? "";
            o["items"] = items.Cast<object>().ToList();
            File.WriteAllText(file, AiJson.Write(o), new UTF8Encoding(false));
        }

        // scope "chung" | "du_an"; "du_an" cần thư mục của bản vẽ/mô hình doc.
        static string FileFor(string scope, string doc, out string folder)
        {
            folder = null;
            if (scope == "du_an")
            {
                folder = FolderOf(doc);
                // This throws instead of falling back to the general tier, so a project rule is
                // never silently stored as a general one.
                if (folder == null) throw new InvalidOperationException(
                    "Bản vẽ / mô hình chưa lưu — chưa có thư mục dự án. Lưu tệp trước, hoặc ghi vào quy ước chung (scope = \"chung\").");
                return ProjFile(folder);
            }
            if (scope != "chung") throw new ArgumentException("scope phải là \"chung\" hoặc \"du_an\"");
            return GlobalFile;
        }

        // Toàn bộ quy ước của một bản vẽ/mô hình. doc có thể rỗng/không phải
        // đường dẫn → chỉ có phần chung. Trả { chung:[{index,text,added}], du_an:{folder,items} | chú thích, doc }.
        internal static Dictionary<string, object> List(string doc)
        {
            lock (lk)
            {
                var o = new Dictionary<string, object>();
                // Indexes are 1-based to match what Remove expects.
                o["chung"] = Read(GlobalFile).Select((x, i) => (object)new Dictionary<string, object> {
                    { "index", i + 1 }, { "text", x["text"] }, { "added", AiJson.Str(x, "added", "") } }).ToList();
                var folder = FolderOf(doc);
                if (folder != null)
                {
                    o["du_an"] = new Dictionary<string, object> {
                        { "folder", folder },
                        { "items", Read(ProjFile(folder)).Select((x, i) => (object)new Dictionary<string, object> {
                            { "index", i + 1 }, { "text", x["text"] }, { "added", AiJson.Str(x, "added", "") } }).ToList() } };
                }
                else o["du_an"] = "bản vẽ / mô hình chưa lưu (chưa có thư mục dự án)";
                o["doc"] = doc ?? "";
                return o;
            }
        }

        internal static string Add(string text, string scope, string doc)
        {
            // Line breaks become spaces so each rule stays on one "- ..." line in the ForPrompt
            // block.
            text = (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (text == "") throw new ArgumentException("thiếu nội dung quy ước (text)");
            // Cutting happens before the duplicate check, so two long rules that share their first
            // 500 characters count as the same rule.
            if (text.Length > MaxText) text = text.Substring(0, MaxText);
            lock (lk)
            {
                string folder; var file = FileFor(scope, doc, out folder);
                var items = Read(file);
                if (readFailed) throw new InvalidOperationException("Không đọc được tệp quy ước — chưa thay đổi gì, thử lại sau.");
                // A repeat, compared ordinally and ignoring case, returns a message instead of
                // throwing. Because this check runs before the cap, re-adding an existing rule to
                // a full list still answers "already have".
                if (items.Any(x => string.Equals(AiJson.Str(x, "text", ""), text, StringComparison.OrdinalIgnoreCase)))
                    return "Quy ước này đã có.";
                if (items.Count >= MaxItems) throw new InvalidOperationException(
                    "Đã đủ " + MaxItems + " quy ước " + (scope == "du_an" ? "của dự án" : "chung") + " — bỏ bớt (memory_remove) trước.");
                items.Add(new Dictionary<string, object> { { "text", text }, { "added", DateTime.Now.ToString("yyyy-MM-dd") } });
                Write(file, folder, items);
                return "Đã nhớ (" + (scope == "du_an" ? "dự án " + folder : "chung") + ", mục " + items.Count + "): " + text;
            }
        }

        internal static string Remove(int index, string scope, string doc)
        {
            lock (lk)
            {
                string folder; var file = FileFor(scope, doc, out folder);
                var items = Read(file);
                if (readFailed) throw new InvalidOperationException("Không đọc được tệp quy ước — chưa thay đổi gì, thử lại sau.");
                if (index < 1 || index > items.Count) throw new ArgumentException(
                    "không có quy ước số " + index + " (" + scope + " có " + items.Count + " mục — xem memory_list)");
                var was = AiJson.Str(items[index - 1], "text", "");
                // Later rules shift down by one, so numbers from an earlier memory_list no longer
                // match after a removal.
                items.RemoveAt(index - 1);
                Write(file, folder, items);
                return "Đã bỏ quy ước " + scope + " số " + index + ": " + was;
            }
        }

        // Dòng đưa vào prompt tin nhắn (đủ cả hai tầng của dự án đang gửi).
        internal static string ForPrompt(string doc)
        {
            lock (lk)
            {
                var chung = Read(GlobalFile);
                var folder = FolderOf(doc);
                var duan = folder != null ? Read(ProjFile(folder)) : new List<Dictionary<string, object>>();
                // With no rules in either tier the result is an empty string, so nothing is
                // prepended to the message.
                if (chung.Count == 0 && duan.Count == 0) return "";
                var sb = new StringBuilder("[Quy ước người dùng đã dặn nhớ — luôn áp dụng (trừ khi tin nhắn này nói khác); thêm / bỏ bằng memory_add / memory_remove:");
                for (int i = 0; i < chung.Count; i++) sb.Append("\n- chung ").Append(i + 1).Append(": ").Append(AiJson.Str(chung[i], "text", ""));
                for (int i = 0; i < duan.Count; i++) sb.Append("\n- dự án ").Append(i + 1).Append(": ").Append(AiJson.Str(duan[i], "text", ""));
                return sb.Append("]").ToString();
            }
        }
    }
}
