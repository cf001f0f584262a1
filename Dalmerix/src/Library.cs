/*
 * Keeps named parameter presets per object type in one UTF-8 text file under the user's
 * application data folder. Each preset is one line of fields separated by |: M, type, name, saved
 * time, numeric key=value pairs and text key=value pairs. Every Put or Delete reloads the whole
 * file, edits the list in memory and rewrites it. Load records in a static flag whether reading
 * failed, and writers refuse to save after a failed read, so a partial list never replaces the
 * file. Apply copies a preset onto a Mong and Summary builds a one-line description.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TorvoLia
{
    // THƯ VIỆN MẪU — lưu tham số điển hình để mở sau, mỗi máy 1 thư viện
    // (ApplicationData\TorvoLia\ThuVienMau.txt). Một mẫu lưu tham số rồi áp vào
    // đối tượng đang nhập.
    public static class Library
    {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        static bool loadFailed;
        public class Preset
        {
            public string Type;    // don/bang/coc/giang/cocbt/dam/thang
            public string Name;
            public string Saved;
            public Dictionary<string, double> P = new Dictionary<string, double>();
            public Dictionary<string, string> T = new Dictionary<string, string>();
        }
        public static string FilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                    "TorvoLia", "ThuVienMau.txt");
            }
        }
        /// <summary>
        /// Replacing | and line breaks keeps a value from adding fields or lines to the file
        /// format.
        /// </summary>
        static string Clean(string s) { return (s ?? "").Replace("|", "/").Replace("\r", " ").Replace("\n", " "); }
        public static List<Preset> Load()
        {
            var list = new List<Preset>();
            loadFailed = false;
            try
            {
                if (!File.Exists(FilePath)) return list;
                foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    var f = line.Split('|');
                    // Lines with fewer than five fields, or not starting with M, are skipped.
                    // Pairs without a key before = or with an unparsable number are dropped, and a
                    // repeated key keeps its last value.
                    if (f.Length < 5 || f[0] != "M") continue;
                    var p = new Preset { Type = f[1], Name = f[2], Saved = f[3] };
                    foreach (var kv in f[4].Split(';'))
                    {
                        int eq = kv.IndexOf('=');
                        double v;
                        if (eq > 0 && double.TryParse(kv.Substring(eq + 1), NumberStyles.Float, IC, out v))
                            p.P[kv.Substring(0, eq)] = v;
                    }
                    if (f.Length > 5)
                        foreach (var kv in f[5].Split(';'))
                        {
                            int eq = kv.IndexOf('=');
                            if (eq > 0) p.T[kv.Substring(0, eq)] = kv.Substring(eq + 1);
                        }
                    list.Add(p);
                }
            }
            catch { loadFailed = true; }
            return list;
        }
        static void SaveAll(List<Preset> list)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // Numbers use the round-trip format with invariant culture so Load parses them back
            // unchanged. Text values also lose ; and = because those split pairs, while Type and
            // Saved are written as they are.
            File.WriteAllLines(FilePath, list.Select(p => "M|" + p.Type + "|" + Clean(p.Name) + "|" + p.Saved + "|" +
                string.Join(";", p.P.Select(kv => kv.Key + "=" + kv.Value.ToString("R", IC))) + "|" +
                string.Join(";", p.T.Select(kv => kv.Key + "=" + Clean(kv.Value).Replace(";", " ").Replace("=", " ")))),
                new UTF8Encoding(false));
        }
        // Ghi mẫu — cùng loại + cùng tên thì ghi đè (dòng mới đưa xuống cuối).
        public static void Put(Mong it, string name)
        {
            var list = Load();
            if (loadFailed) throw new IOException("Không đọc được thư viện mẫu " + FilePath + " — chưa ghi gì, thử lại sau.");
            // The same type plus a name equal ignoring case replaces the old line, which moves to
            // the end; the _qa entry is never stored.
            list.RemoveAll(x => x.Type == it.Type && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            var p = new Preset { Type = it.Type, Name = name, Saved = DateTime.Now.ToString("dd/MM/yyyy HH:mm") };
            foreach (var kv in it.P) if (kv.Key != "_qa") p.P[kv.Key] = kv.Value;
            foreach (var kv in it.T) p.T[kv.Key] = kv.Value;
            list.Add(p);
            SaveAll(list);
        }
        public static void Delete(string type, string name)
        {
            var list = Load();
            if (loadFailed) throw new IOException("Không đọc được thư viện mẫu " + FilePath + " — chưa ghi gì, thử lại sau.");
            // Only an exact type and case-sensitive name match is removed; with no match the file
            // is still rewritten unchanged.
            list.RemoveAll(x => x.Type == type && x.Name == name);
            SaveAll(list);
        }
        public static void Apply(Preset p, Mong it)
        {
            // Preset values overwrite the same keys in the object and leave its other keys as they
            // were.
            foreach (var kv in p.P) it.P[kv.Key] = kv.Value;
            foreach (var kv in p.T) it.T[kv.Key] = kv.Value;
            if (it.Type == "thang" && !p.P.ContainsKey("loai")) it.P["loai"] = -1;   // mẫu cũ chưa có "loai"
            Calc.SyncSpans(it);
        }
        public static string Summary(Preset p)
        {
            // Missing keys show as ?, and an unknown type gives an empty string; for cocbt the
            // length prints with up to two decimals, so 12.50 shows as 12.5.
            Func<string, string> f = k => { double v; return p.P.TryGetValue(k, out v) ? Calc.I(v) : "?"; };
            switch (p.Type)
            {
                case "don": return f("A") + "×" + f("B") + ", h=" + f("h") + ", cổ " + f("bc") + "×" + f("hc");
                case "bang": return "B=" + f("B") + ", sườn " + f("bs") + "×" + f("H");
                case "coc": return f("A") + "×" + f("B") + "×" + f("H") + ", cọc " + f("Dc");
                case "giang": return f("b") + "×" + f("h");
                case "cocbt": return f("D") + "×" + f("D") + ", L=" + (p.P.ContainsKey("Lc") ? p.P["Lc"].ToString("0.##", IC) : "?") + " m";
                case "dam":
                    string sp;
                    p.T.TryGetValue("spans", out sp);
                    return f("b") + "×" + f("h") + ", nhịp " + (sp ?? "");
            }
            return "";
        }
    }
}
