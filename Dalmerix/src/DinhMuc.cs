/*
 * Loads a tab-separated table that maps work keys to a code, name, unit and multiplier, plus
 * elevation thresholds, and looks rows up by key. Load reads the per-user file, creating it from
 * the built-in text on first run. Parse turns text into rows, and built-in keys the file lacks are
 * appended after the file's rows. Tier turns a floor elevation into a tier number, and Find
 * prefers a key suffixed with that tier. FindKt matches architectural work titles by keyword, and
 * SteelKey builds rebar keys from a diameter band.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;

namespace TorvoLia
{
    // Bảng mã định mức: khóa có hậu tố @2/@3 dùng cho tầng có cao độ sàn vượt ngưỡng tương ứng ở dòng "#CAO";
    // không có dòng hậu tố thì dùng dòng gốc.
    public class DmRow { public string Key, Code, Name, Unit; public double K = 1; }

    public static class DinhMuc
    {
        /// <summary>
        /// Tiers holds elevation thresholds read from a #CAO line, and Tier assumes they are
        /// ascending. A table whose text has no usable #CAO line keeps 6 and 28.
        /// </summary>
        public class Table { public List<DmRow> Rows = new List<DmRow>(); public double[] Tiers = { 6, 28 }; }
        /// <summary>
        /// Built-in table text, parsed by the same rules as a user file. It is also the fallback
        /// when the file cannot be read, and the source of keys merged into loaded tables.
        /// </summary>
        public const string Default = @"# BẢNG MÃ HIỆU ĐỊNH MỨC cho lệnh KLDT (Dalmerix). Mỗi dòng: KHÓA <Tab> MÃ HIỆU <Tab> TÊN CÔNG TÁC <Tab> ĐƠN VỊ <Tab> HỆ SỐ
# Khối lượng xuất = khối lượng add-in (m3, m2, m, kg) × HỆ SỐ (vd ván khuôn m2 × 0,01 = 100 m2; thép kg × 0,001 = tấn).
# MÃ HIỆU dưới đây chỉ là GỢI Ý theo hệ thống mã ĐM 1776/2007, TT 12/2021/TT-BXD — kiểm tra, sửa theo định mức, biện pháp thi công
# (bê tông trộn tại chỗ hay thương phẩm, ván khuôn gỗ hay thép…) và mác bê tông của công trình. Để trống mã thì chỉ ghi tên công tác.
# Khóa có hậu tố @2 / @3: dùng cho tầng có cao độ sàn > ngưỡng thứ 1 / thứ 2 ở dòng #CAO (m); không có dòng riêng thì dùng dòng gốc.
# Dòng KT:<từ khóa>: công việc kiến trúc có tên chứa từ khóa (không phân biệt hoa thường) lấy mã, tên, đơn vị, hệ số của dòng đó.
#CAO	6	28
BTL	AF.11111	Bê tông lót móng, đá 4x6, chiều rộng ≤ 250 cm, mác 100	m3	1
BTM	AF.11214	Bê tông móng, đá 1x2, chiều rộng ≤ 250 cm, mác 250	m3	1
VK	AF.81111	Ván khuôn gỗ móng dài, bệ máy	100m2	0.01
VKL	AF.81111	Ván khuôn gỗ bê tông lót móng	100m2	0.01
COC		Ép cọc bê tông cốt thép (chọn mã theo tiết diện, chiều dài, máy ép)	100m	0.01
BTC		Bê tông cọc bê tông cốt thép đúc sẵn	m3	1
VKC		Ván khuôn cọc bê tông đúc sẵn	100m2	0.01
BM		Sản xuất, lắp đặt bản mã nối cọc	tấn	0.001
TH_MONG_10	AF.61110	Cốt thép móng, đường kính ≤ 10 mm	tấn	0.001
TH_MONG_18	AF.61120	Cốt thép móng, đường kính ≤ 18 mm	tấn	0.001
TH_MONG_19	AF.61130	Cốt thép móng, đường kính > 18 mm	tấn	0.001
TH_COC_10		Cốt thép cọc đúc sẵn, đường kính ≤ 10 mm	tấn	0.001
TH_COC_18		Cốt thép cọc đúc sẵn, đường kính ≤ 18 mm	tấn	0.001
TH_COC_19		Cốt thép cọc đúc sẵn, đường kính > 18 mm	tấn	0.001
BTD	AF.12314	Bê tông xà dầm, giằng nhà, đá 1x2, mác 250	m3	1
VKD	AF.81141	Ván khuôn gỗ xà dầm, giằng	100m2	0.01
TH_DAM_10	AF.61511	Cốt thép xà dầm, giằng, đường kính ≤ 10 mm	tấn	0.001
TH_DAM_18	AF.61521	Cốt thép xà dầm, giằng, đường kính ≤ 18 mm	tấn	0.001
TH_DAM_19	AF.61531	Cốt thép xà dầm, giằng, đường kính > 18 mm	tấn	0.001
BTCO	AF.12224	Bê tông cột, tiết diện ≤ 0,1 m2, đá 1x2, mác 250	m3	1
VKCO	AF.81132	Ván khuôn gỗ cột vuông, chữ nhật	100m2	0.01
TH_COT_10	AF.61411	Cốt thép cột, trụ, đường kính ≤ 10 mm	tấn	0.001
TH_COT_18	AF.61421	Cốt thép cột, trụ, đường kính ≤ 18 mm	tấn	0.001
TH_COT_19	AF.61431	Cốt thép cột, trụ, đường kính > 18 mm	tấn	0.001
BTS	AF.12414	Bê tông sàn mái, đá 1x2, mác 250	m3	1
VKS	AF.81151	Ván khuôn gỗ sàn mái	100m2	0.01
TH_SAN_10	AF.61711	Cốt thép sàn mái, đường kính ≤ 10 mm	tấn	0.001
TH_SAN_18	AF.61721	Cốt thép sàn mái, đường kính > 10 mm	tấn	0.001
TH_SAN_19	AF.61721	Cốt thép sàn mái, đường kính > 10 mm	tấn	0.001
BTV	AF.12114	Bê tông tường thẳng, đá 1x2, mác 250	m3	1
VKV	AF.81131	Ván khuôn gỗ tường thẳng	100m2	0.01
TH_VACH_10	AF.61211	Cốt thép tường, đường kính ≤ 10 mm	tấn	0.001
TH_VACH_18	AF.61221	Cốt thép tường, đường kính ≤ 18 mm	tấn	0.001
TH_VACH_19	AF.61231	Cốt thép tường, đường kính > 18 mm	tấn	0.001
BTLT	AF.12514	Bê tông lanh tô, lanh tô liền mái hắt, máng nước, tấm đan, ô văng, đá 1x2, mác 250	m3	1
VKLT	AF.81161	Ván khuôn gỗ lanh tô, lanh tô liền mái hắt, máng nước, tấm đan	100m2	0.01
TH_LT_10	AF.61811	Cốt thép lanh tô liền mái hắt, máng nước, đường kính ≤ 10 mm	tấn	0.001
TH_LT_18	AF.61821	Cốt thép lanh tô liền mái hắt, máng nước, đường kính > 10 mm	tấn	0.001
TH_LT_19	AF.61821	Cốt thép lanh tô liền mái hắt, máng nước, đường kính > 10 mm	tấn	0.001
BTOV	AF.12514	Bê tông ô văng, đá 1x2, mác 250	m3	1
VKOV	AF.81161	Ván khuôn gỗ ô văng	100m2	0.01
TH_OV_10	AF.61811	Cốt thép ô văng, đường kính ≤ 10 mm	tấn	0.001
TH_OV_18	AF.61821	Cốt thép ô văng, đường kính > 10 mm	tấn	0.001
TH_OV_19	AF.61821	Cốt thép ô văng, đường kính > 10 mm	tấn	0.001
BTT	AF.12614	Bê tông cầu thang thường, đá 1x2, mác 250	m3	1
VKT	AF.81171	Ván khuôn gỗ cầu thang thường	100m2	0.01
TH_THANG_10	AF.61911	Cốt thép cầu thang, đường kính ≤ 10 mm	tấn	0.001
TH_THANG_18	AF.61921	Cốt thép cầu thang, đường kính > 10 mm	tấn	0.001
TH_THANG_19	AF.61921	Cốt thép cầu thang, đường kính > 10 mm	tấn	0.001
BTLB	AF.11111	Bê tông lót đáy bể, đá 4x6, mác 100	m3	1
BTBD		Bê tông đáy bể nước, bể phốt, đá 1x2, mác 250 (chọn mã theo định mức)	m3	1
BTBT	AF.12114	Bê tông thành bể, vách ngăn (tường thẳng), đá 1x2, mác 250	m3	1
BTBN	AF.12514	Bê tông nắp bể (tấm đan), đá 1x2, mác 250	m3	1
VKB		Ván khuôn bể nước, bể phốt (chọn mã theo định mức)	100m2	0.01
TH_BE_10		Cốt thép bể nước, bể phốt, đường kính ≤ 10 mm	tấn	0.001
TH_BE_18		Cốt thép bể nước, bể phốt, đường kính ≤ 18 mm	tấn	0.001
TH_BE_19		Cốt thép bể nước, bể phốt, đường kính > 18 mm	tấn	0.001
# ----- kiến trúc: KT:<từ khóa trong tên công việc>. Để trống mã: điền khi nhập vào phần mềm dự toán -----
KT:úp nóc		Lợp ngói úp nóc, úp sống mái	m	1
KT:ngói		Lợp / dán ngói mái (chọn mã theo loại ngói, kết cấu đỡ)	m2	1
KT:kèo thép		Sản xuất, lắp dựng hệ kèo thép mái (chọn mã theo khối lượng thép)	m2	1
KT:bê tông cốt thép bản mái	AF.12414	Bê tông sàn mái, đá 1x2, mác 250	m3	1
KT:ván khuôn bản mái	AF.81151	Ván khuôn gỗ sàn mái	100m2	0.01
KT:máng		Máng tôn khe mái	m	1
KT:diềm		Diềm mái, diềm đầu hồi	m	1
KT:xây		Xây tường (chọn mã theo loại gạch, chiều dày, chiều cao)	m3	1
KT:trát		Trát (chọn mã theo vị trí, chiều dày, vữa)	m2	1
KT:sơn		Sơn (chọn mã theo loại sơn, số nước)	m2	1
KT:bả		Bả matit	m2	1
KT:lát		Lát nền, sàn (chọn mã theo loại gạch, kích thước)	m2	1
KT:ốp		Ốp tường (chọn mã theo loại gạch, kích thước)	m2	1
KT:trần		Làm trần (chọn mã theo loại trần)	m2	1
KT:cửa		Lắp dựng cửa	m2	1
";
        /// <summary>
        /// Using the invariant culture, and replacing commas with dots before parsing, lets both
        /// 0.01 and 0,01 parse the same under any system locale.
        /// </summary>
        static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// The path is recomputed on each access, under the current user's application data folder.
        /// </summary>
        public static string FilePath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorvoLia", "MaDinhMuc.txt"); } }

        // File trong AppData = mặc định + phần mở rộng đã lưu; chưa có file thì ghi bảng mặc định.
        public static Table Load()
        {
            // Stays the built-in text if the file is missing or any file step throws, since the
            // catch swallows every error.
            string txt = Default;
            // On first run the file is written with a UTF-8 byte order mark and txt remains
            // Default, so the merge below is skipped.
            try { var path = FilePath; if (!File.Exists(path)) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, Default, new UTF8Encoding(true)); } else txt = File.ReadAllText(path, Encoding.UTF8); } catch { }
            var t = Parse(txt);
            // Built-in rows are appended only for keys the file lacks, compared
            // case-insensitively. Lookups take the first match, so file rows override built-in
            // rows with the same key. Tiers are not merged: they come from the file's #CAO line or
            // the class default.
            if (txt != Default) foreach (var m in Parse(Default).Rows)
                    if (!t.Rows.Any(x => string.Equals(x.Key, m.Key, StringComparison.OrdinalIgnoreCase))) t.Rows.Add(m);
            return t;
        }

        // Bảng đọc từ file chỉ định, bổ sung các khóa mặc định còn thiếu.
        public static Table LoadFile(string path)
        {
            // Unlike Load, read errors propagate to the caller and there is no fallback to the
            // built-in text.
            var t = Parse(File.ReadAllText(path, Encoding.UTF8));
            foreach (var m in Parse(Default).Rows)
                if (!t.Rows.Any(x => string.Equals(x.Key, m.Key, StringComparison.OrdinalIgnoreCase))) t.Rows.Add(m);
            return t;
        }

        public static Table Parse(string txt)
        {
            var t = new Table();
            // Removing carriage returns makes Windows and Unix line endings split the same way.
            string[] lines = txt.Replace("\r", "").Split('\n');
            foreach (string line in lines)
            {
                // Checked before the general comment rule, because #CAO also starts with '#'.
                if (line.StartsWith("#CAO", StringComparison.OrdinalIgnoreCase))
                {
                    var tk = line.Split('\t');
                    // Tokens that fail to parse are dropped, so a line of #CAO, 6, x and 28 yields
                    // {6, 28}. If no token parses, Tiers keeps its earlier value.
                    var cao = tk.Skip(1).Select(x => { double v; return double.TryParse(x.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, IC, out v) ? (double?)v : null; }).Where(x => x.HasValue).Select(x => x.Value).ToArray();
                    if (cao.Length > 0) t.Tiers = cao;
                    continue;
                }
                if (line.Trim() == "" || line.StartsWith("#")) continue;
                var p = line.Split('\t');
                // Lines need at least key, code and name. A row with an empty code column still
                // counts, because two adjacent tabs give an empty field.
                if (p.Length < 3) continue;
                double k = 1;
                // A failed parse leaves k at 0, which becomes 1 below, the same as an explicit 0.
                // For example, '0,01' reads as 0.01.
                if (p.Length > 4) double.TryParse(p[4].Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, IC, out k);
                // Unit is empty when the line has only three columns. Duplicate keys are all
                // added, but lookups return the first.
                t.Rows.Add(new DmRow { Key = p[0].Trim(), Code = p[1].Trim(), Name = p[2].Trim(), Unit = p.Length > 3 ? p[3].Trim() : "", K = k == 0 ? 1 : k });
            }
            return t;
        }

        /// <summary>
        /// Counts thresholds exceeded in order, stopping at the first one not exceeded. With {6,
        /// 28}, elevation 6 gives 1, 10 gives 2 and 30 gives 3.
        /// </summary>
        public static int Tier(Table t, double elev) { int ti = 0; while (ti < t.Tiers.Length && elev > t.Tiers[ti]) ti++; return ti + 1; }
        // Tầng cao dùng khóa có hậu tố @N (N = 2/3/…) nếu có; không có thì rơi về dòng gốc.
        public static DmRow Find(Table t, string key, int tier)
        {
            // For tier 2 and key BTS, a row keyed BTS@2 wins if present. Otherwise the base row is
            // used, and null comes back when neither exists.
            if (tier > 1) { var r = t.Rows.FirstOrDefault(x => string.Equals(x.Key, key + "@" + tier, StringComparison.OrdinalIgnoreCase)); if (r != null) return r; }
            return t.Rows.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Lowercases the title and each keyword after 'KT:', and returns the first row whose
        /// keyword occurs in the title, so row order decides overlaps. 'Lợp ngói úp nóc' contains
        /// both 'úp nóc' and 'ngói' and gets the úp nóc row because it comes first. A null title is
        /// treated as empty and matches only an empty keyword.
        /// </summary>
        public static DmRow FindKt(Table t, string title) { string tl = (title ?? "").ToLower(System.Globalization.CultureInfo.CurrentCulture); return t.Rows.FirstOrDefault(x => x.Key.StartsWith("KT:", StringComparison.OrdinalIgnoreCase) && tl.Contains(x.Key.Substring(3).Trim().ToLower(System.Globalization.CultureInfo.CurrentCulture))); }
        /// <summary>
        /// The diameter falls into one of three bands: 10 for up to 10, 18 for 11 to 18, and 19 for
        /// above 18. SteelKey("DAM", 12) gives TH_DAM_18, which matches a built-in key.
        /// </summary>
        public static string SteelKey(string grp, int d) { return "TH_" + grp + "_" + (d <= 10 ? "10" : d <= 18 ? "18" : "19"); }
    }
}
