/*
 * Splits Markdown help documents into sections and ranks them against a free-text query. Load
 * locates the file with FindFile and cuts it into chunks at blank lines, headings and size limits.
 * For each chunk it caches the heading trail, the original text and its accent-folded form from
 * Fold. Search folds the query into words, weights each word by how rare it is across chunks,
 * scores every chunk and returns at most ten as Markdown. Outline lists the heading trails of the
 * same cached chunks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TorvoLia
{
    /// <summary>Tìm trong tài liệu của Dalmerix: “Hướng dẫn sử dụng” (cách dùng — Guide) và
    /// “Quy tắc bố trí nội thất và công năng” (luật bố trí — Rules). Mục = đoạn Markdown
    /// ngăn bởi dòng trống, tiêu đề gom “h1 › h2 › …” vào trước văn nó. Tìm không phân biệt
    /// dấu.</summary>
    internal static class Help
    {
        internal const string GuideFile = "HUONG_DAN.md";
        internal const string RulesFile = "QUY_TAC_BO_TRI.md";
        /// <summary>
        /// Keyed by file name, and each record is [heading trail, original body, folded body]. A
        /// missing file is cached as an empty list, so it is not searched for again while the
        /// process runs.
        /// </summary>
        private static readonly Dictionary<string, List<string[]>> cache = new Dictionary<string, List<string[]>>();

        internal static string Search(string query) { return Search(query, GuideFile); }

        internal static string Search(string query, string file)
        {
            var doc = Load(file);
            if (doc.Count == 0) return "Không tìm thấy " + file + " của Dalmerix trên máy.";
            // Words come from the folded query, split on spaces, commas, semicolons and slashes.
            // One-character words are dropped, which also keeps Count from ever getting an empty
            // needle.
            string[] words = Fold(query).Split(new[] { ' ', ',', ';', '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => w.Length >= 2).ToArray();
            if (words.Length == 0) return "Cần từ khóa.";
            string foldQuery = Fold(query).Trim();
            var hits = new List<KeyValuePair<double, string[]>>();
            // Computes ln((N+1)/(1+df)), where df is the number of chunks containing the word.
            // With 99 chunks and a word in 9 of them this is ln(100/10) ≈ 2.30. A word found in
            // every chunk gets 0.
            var idf = words.Distinct().ToDictionary(w => w, w => Math.Log((doc.Count + 1.0) /
                (1 + doc.Count(p => p[2].Contains(w)))));
            foreach (var p in doc)
            {
                double score = 0; int matched = 0; string head = Fold(p[0]);
                foreach (var w in words)
                {
                    int n = Count(p[2], w);
                    // Repeats add weight with diminishing returns: one occurrence adds idf, while
                    // three add idf × (1 + ln 3) ≈ 2.1 × idf.
                    if (n > 0) { matched++; score += idf[w] * (1 + Math.Log(n)); }
                    if (head.Contains(w)) score += idf[w]; // từ trong tiêu đề: là mục đó
                }
                // A chunk must contain at least two query words, or the single word of a one-word
                // query. Repeated words in the query are counted separately here.
                if (matched < Math.Min(2, words.Length)) continue;
                if (foldQuery.Length > 3 && p[2].Contains(foldQuery)) score += 4; // cụm nguyên văn
                for (int i = 0; i + 1 < words.Length; i++)
                {
                    string bg = words[i] + " " + words[i + 1];
                    if (head.Contains(bg)) score += 2 * (idf[words[i]] + idf[words[i + 1]]);
                    else if (p[2].Contains(bg)) score += idf[words[i]] + idf[words[i + 1]];
                }
                hits.Add(new KeyValuePair<double, string[]>(score, p));
            }
            if (hits.Count == 0) return "Không có mục nào khớp \"" + query + "\".";
            var sb = new StringBuilder();
            foreach (var h in hits.OrderByDescending(x => x.Key).Take(10))
            {
                string body = h.Value[1];
                if (body.Length > 1500) body = body.Substring(0, 1500) + "…";
                sb.Append("### ").Append(h.Value[0]).Append('\n').Append(body).Append("\n\n");
                // Checked after appending, so the result can run somewhat past 9000 characters,
                // but no further chunk is added.
                if (sb.Length > 9000) break;
            }
            return sb.ToString().TrimEnd();
        }

        internal static string Outline(string file)
        {
            var doc = Load(file);
            if (doc.Count == 0) return "Không tìm thấy " + file + " của Dalmerix trên máy.";
            // Trails are kept in document order. Chunks that come before the first heading have an
            // empty trail and are left out.
            var heads = doc.Select(p => p[0]).Where(s => s != "").Distinct().ToArray();
            return "Các mục của " + file + " (tra bằng từ khóa, vd. \"chung cư 2 phòng ngủ\", "
                + "\"giường lối đi\", \"bếp tam giác\", \"biệt thự song lập\"):\n- "
                + string.Join("\n- ", heads);
        }

        private static string FindFile(string name)
        {
            string dll = Path.GetDirectoryName(typeof(Help).Assembly.Location);
            var paths = new List<string>();
            // Đi dần từ thư mục dll lên gốc đường dẫn, mỗi cấp gồm name/TaiLieu/<name>:
            for (string d = dll; d != null; d = Path.GetDirectoryName(d))
            {
                paths.Add(Path.Combine(d, name));
                paths.Add(Path.Combine(d, "TaiLieu", name));
            }
            paths.Add(Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData),
                "Autodesk\\ApplicationPlugins\\Dalmerix.bundle\\Contents\\Ai", name));
            // Candidates are tried in the order they were added, so the copy nearest the
            // assembly's folder wins. Returns null when no candidate exists.
            return paths.FirstOrDefault(File.Exists);
        }

        private static List<string[]> Load(string name)
        {
            // The lock covers only the lookup and the store. Two threads that miss together each
            // parse the file, and the later store wins.
            lock (cache) { List<string[]> cached; if (cache.TryGetValue(name, out cached)) return cached; }
            var paras = new List<string[]>();
            string file = FindFile(name);
            if (file != null)
            {
                var heads = new List<string>();
                var cur = new StringBuilder();
                Func<string> sec = () => string.Join(" › ", heads.Where(h => h != "").ToArray());
                Action flush = () =>
                {
                    string body = cur.ToString().Trim();
                    if (body.Length > 0) paras.Add(new[] { sec(), body, Fold(body) });
                    cur.Clear();
                };
                foreach (var line in File.ReadAllLines(file, Encoding.UTF8))
                {
                    string ln = line.TrimEnd();
                    if (ln.StartsWith("#"))
                    {
                        flush();
                        // Heading level is the count of leading '#'. After '# A' and then '### C',
                        // the slots are [A, '', C]. A following '## B' sets slot 2 and clears the
                        // deeper slots, giving the trail 'A › B'.
                        int lvl = ln.TakeWhile(ch => ch == '#').Count();
                        while (heads.Count < lvl) heads.Add("");
                        heads[lvl - 1] = ln.TrimStart('#', ' ');
                        for (int i = lvl; i < heads.Count; i++) heads[i] = ""; // tiêu đề cùng cấp mới
                        continue;
                    }
                    if (ln.Trim() == "" || (ln.StartsWith("|") && cur.Length > 1500))
                    { // ranh giới mục; bảng dài tách theo dòng
                        flush();
                        if (ln.Trim() == "") continue;
                    }
                    // Caps chunk size: a list item starts a new chunk once 600 characters have
                    // gathered, and any line does so past 1200.
                    if ((ln.StartsWith("- ") && cur.Length > 600) || cur.Length > 1200) flush();
                    cur.AppendLine(ln);
                }
                flush();
            }
            lock (cache) cache[name] = paras;
            return paras;
        }

        private static int Count(string s, string w)
        {
            int c = 0, i = 0;
            while ((i = s.IndexOf(w, i, StringComparison.Ordinal)) >= 0) { c++; i += w.Length; }
            return c;
        }

        internal static string Fold(string s)
        { // bỏ dấu tiếng Việt, thường hóa
            var sb = new StringBuilder();
            // Canonical decomposition splits accented letters into a base letter plus combining
            // marks, and the marks are dropped. 'đ' and 'Đ' do not decompose, so they are mapped
            // by hand.
            foreach (char c in s.Normalize(NormalizationForm.FormD))
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(c);
            return sb.ToString().Replace('đ', 'd').Replace('Đ', 'D').ToLowerInvariant();
        }
    }
}
