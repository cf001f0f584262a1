/*
 * Loads a tab-separated furniture catalog from a per-user text file and parses each line into a
 * Row. If the file is missing, it is first created from the built-in template. If it lacks the
 * template's version marker, it is backed up and replaced. Rows of any type that the user's file
 * has no line for are appended from the template. Cached wraps Load with a check on the file's
 * path and last write time, so repeated calls reuse one parsed list until the file changes. Fill
 * expands the size placeholders in a row's state or parameter text from a wall length and depth in
 * millimetres.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TorvoLia
{
    // Danh mục nội thất người dùng mở bằng lệnh DMNT: mỗi dòng gồm LOẠI, file THƯ VIỆN, TÊN BLOCK,
    // MẶT TỰA TƯỜNG (TREN / DUOI / PHAI / TRAI), TRẠNG THÁI HIỂN THỊ (cho block động) và THÔNG SỐ.
    // File lưu ở thư mục ApplicationData\TorvoLia\NoiThat.txt.
    public static class FurnCat
    {
        /// <summary>
        /// Text that Load writes when the user file is missing. Its first line carries the "# v10"
        /// marker that Load searches for. Its data lines are parsed again on every Load to supply
        /// types the user's file lacks. Columns are separated by real tab characters, so edits must
        /// keep tabs rather than spaces.
        /// </summary>
        const string Default =
@"# Danh mục nội thất cho lệnh bố trí phòng (BTPN, BTWC, BTBEP, BTKHACH, BTAN) — mở bằng lệnh DMNT.  # v10
# Mỗi dòng: LOẠI <TAB> file thư viện (KienTruc\Block Library\By Category, không đuôi) <TAB> tên block <TAB> mặt tựa tường <TAB> trạng thái hiển thị <TAB> thông số
# Mặt tựa tường: TREN / DUOI / TRAI / PHAI = phía của block (vẽ mặt bằng) áp vào tường.
# Trạng thái hiển thị: block ĐỘNG có nhiều chế độ (mặt bằng / mặt đứng / mặt bên) — ghi tên trạng thái MẶT BẰNG;
#   đặt xong vẫn là block động, chọn block đổi sang mặt đứng / mặt bên như thường. Block thường: để trống.
# Thông số (cột 6, tùy chọn): gán kích thước của block động, ""Tên thông số=giá trị"" cách nhau bằng dấu ;  (vd. Rộng nệm=1800; Dài nệm=2000).
#   Một block động cho nhiều CỠ = nhiều dòng khác thông số. Chữ không có dấu = là nhãn (bàn ăn: ""6 ghế"" = số chỗ của cỡ đó).
# Nhiều dòng cùng LOẠI = nhiều CỠ: lệnh tự chọn cỡ hợp với phòng (giường theo diện tích, bồn tắm / lavabo theo phòng WC, tủ lạnh /
#   bếp nấu / chậu theo chiều dài dãy tủ bếp, bàn ăn theo diện tích, TV theo kệ), vẫn chọn tay được bằng tùy chọn; sofa / bàn trà / ghế đơn: lệnh tự chọn
#   mẫu vừa tường (bàn trà theo cỡ sofa), hoặc chọn tay bằng tùy chọn Sofa / Bantra / Ghedon; loại khác lấy dòng đầu.
# Phòng khách theo cỡ phòng: SOFA_L (sofa góc L, từ 16 m²), SOFA_U (sofa chữ U, từ 24 m²), DON (ghế đôn — phòng nhỏ), BAN_GOC (bàn góc hai đầu sofa),
#   TU_TB / CONSOLE (tủ trưng bày / bàn console trên tường trống, từ 20 m²), VACHTV (vách tivi thay kệ TV, từ 22 m²).
# Thư viện block: block động tự dựng của Dalmerix (mặt bằng / mặt đứng / mặt bên).
# Món THEO KÍCH THƯỚC (lệnh tự tính dài dọc tường / sâu: tủ áo, tab, bàn học, cabin tắm, sen tắm, vách tắm kính, tủ bếp dưới / trên, kệ TV): thông số và trạng thái
#   ghi mẫu {W} = dài, {D} = sâu (mm, làm tròn xuống 10; cộng trừ được: {D-20}), {N:600} = số cánh ≈ dài / 600 (1–6; {N:550:2-6} = trong 2–6).
#   Nhiều dòng mẫu cùng loại = nhiều KIỂU (sen tắm âm tường / thanh trượt / bát sen âm trần, cabin cánh lùa / góc cong): lệnh bố trí lấy dòng đầu,
#   khung kéo thả MBTD liệt kê từng kiểu (Đổi mẫu).
#   Xóa dòng của loại đó (TUAO, TAB, BANHOC, SEN, KHUTAM, VACHTAM, VACHLUA, VACHGOC, TUBEP, TUBEPTREN, KETV, VACHTV) = lệnh vẽ khung đơn giản NT_… như bản cũ.
GIUONG_DOI	bed	Giường ngủ	TREN	Mặt bằng	Rộng nệm=1600
GIUONG_DOI	bed	Giường ngủ	TREN	Mặt bằng	Rộng nệm=1800
GIUONG_DON	bed	Giường ngủ	TREN	Mặt bằng	Rộng nệm=1200
GIUONG_DON	bed	Giường ngủ	TREN	Mặt bằng	Rộng nệm=1400
TUAO	storage	Tủ áo cánh mở	TREN	Mặt bằng {N:550:2-6} cánh	Chiều rộng={W}; Chiều sâu={D}
TAB	bed	Tab đầu giường	TREN	Mặt bằng	Rộng={W}; Sâu={D}
BANHOC	office-chair	Bàn học	TREN	Mặt bằng	Dài={W}; Sâu={D}
SEN	bathroom	Vách tắm đứng	TREN	Mặt bằng	Rộng={W}; Sâu={D}
SEN	bathroom	Vách tắm đứng	TREN	Mặt bằng - cánh lùa	Rộng={W}; Sâu={D}
SEN	bathroom	Vách tắm đứng	TREN	Mặt bằng - góc cong	Rộng={W}; Sâu={D}
KHUTAM	bathroom	Sen tắm	TREN	Mặt bằng	Rộng={W}; Sâu={D}
KHUTAM	bathroom	Sen tắm	TREN	Mặt bằng - âm tường	Rộng={W}; Sâu={D}
KHUTAM	bathroom	Sen tắm	TREN	Mặt bằng - sen thường thanh trượt	Rộng={W}; Sâu={D}
KHUTAM	bathroom	Sen tắm	TREN	Mặt bằng - bát sen âm trần	Rộng={W}; Sâu={D}
VACHTAM	glass	Vách tắm kính	TREN	Mặt bằng cửa mở	Rộng={W}
VACHLUA	glass	Vách tắm kính	TREN	Mặt bằng cửa lùa	Rộng={W}
VACHGOC	glass	Vách tắm kính góc	TREN	Mặt bằng	Rộng={W}; Sâu={D}
TUBEP	kitchen	Tủ bếp dưới	TREN	Mặt bằng {N:600} cánh	Dài={W}; Sâu={D-20}
TUBEPTREN	kitchen	Tủ bếp trên	TREN	Mặt bằng {N:600} cánh	Dài={W}; Sâu={D}
KETV	storage	Kệ tivi	TREN	Mặt bằng	Dài={W}; Sâu={D}
BON_CAU	bathroom	Bồn cầu	TREN	Mặt bằng	
LAVABO	bathroom	Lavabo	TREN	Mặt bằng	Rộng tủ=600; Sâu tủ=460
LAVABO	bathroom	Lavabo	TREN	Mặt bằng	Rộng tủ=500; Sâu tủ=400
LAVABO	bathroom	Lavabo đặt bàn	TREN	Mặt bằng	Dài mặt bàn=1200; Sâu mặt bàn=500
LAVABO	bathroom	Lavabo	TREN	Mặt bằng	Rộng tủ=800; Sâu tủ=500
BON_TAM	bathroom	Bồn tắm	TREN	Mặt bằng	Dài bồn=1700; Rộng bồn=750
BON_TAM	bathroom	Bồn tắm	TREN	Mặt bằng	Dài bồn=1500; Rộng bồn=750
BON_TAM	bathroom	Bồn tắm	TREN	Mặt bằng	Dài bồn=1400; Rộng bồn=700
GHE_HOC	office-chair	Ghế học	TREN	Mặt bằng	
GHE_AN	chair	Ghế ăn	TREN	Mặt bằng	
TU_LANH	kitchen	Tủ lạnh	TREN	Mặt bằng	Rộng=600; Sâu=650
TU_LANH	kitchen	Tủ lạnh	TREN	Mặt bằng	Rộng=700; Sâu=700
TU_LANH	kitchen	Tủ lạnh	TREN	Mặt bằng	Rộng=900; Sâu=750
BEP	kitchen	Bếp nấu	TREN	Mặt bằng 2 vùng nấu	Rộng=730; Sâu=430
BEP	kitchen	Bếp nấu	TREN	Mặt bằng 2 vùng nấu	Rộng=600; Sâu=400
BEP	kitchen	Bếp nấu	TREN	Mặt bằng 3 vùng nấu	Rộng=860; Sâu=500
CHAU_RUA	kitchen	Chậu rửa	TREN	Mặt bằng 1 hố	Rộng=600; Sâu=450
CHAU_RUA	kitchen	Chậu rửa	TREN	Mặt bằng 2 hố	Rộng=900; Sâu=450
SOFA	sofa	Sofa văng	TREN	Mặt bằng 3 chỗ	Chiều dài=2200
SOFA	sofa	Sofa văng	TREN	Mặt bằng 3 chỗ	Chiều dài=2600
SOFA	sofa	Sofa văng	TREN	Mặt bằng 3 chỗ	Chiều dài=2000
SOFA	sofa	Sofa văng	TREN	Mặt bằng 2 chỗ	Chiều dài=1600
SOFA	sofa	Sofa văng	TREN	Mặt bằng 2 chỗ	Chiều dài=1800
SOFA	sofa	Sofa văng	TREN	Mặt bằng 3 chỗ	Chiều dài=3000
SOFA	sofa	Sofa văng	TREN	Mặt bằng 4 chỗ	Chiều dài=3300
SOFA	sofa	Sofa văng	TREN	Mặt bằng 4 chỗ	Chiều dài=3600
SOFA	sofa	Sofa giường	TREN	Mặt bằng	Chiều dài=1800
SOFA	sofa	Sofa giường	TREN	Mặt bằng	Chiều dài=1600
SOFA	sofa	Sofa tay mỏng	TREN	Mặt bằng 2 chỗ	Chiều dài=1600
SOFA	sofa	Sofa tay mỏng	TREN	Mặt bằng 3 chỗ	Chiều dài=2200
SOFA_L	sofa	Sofa góc L	TREN	Mặt bằng	Chiều dài=2800; Chiều sâu=900; Dài góc=1600
SOFA_L	sofa	Sofa góc L	TREN	Mặt bằng	Chiều dài=3200; Chiều sâu=900; Dài góc=1800
SOFA_U	sofa	Sofa chữ U	TREN	Mặt bằng	Chiều dài=3600; Chiều sâu=900; Dài cánh=2000
SOFA_U	sofa	Sofa chữ U	TREN	Mặt bằng	Chiều dài=4200; Chiều sâu=900; Dài cánh=2200
GHE_DON	sofa	Ghế đơn	TREN	Mặt bằng	Rộng=800; Sâu=800
GHE_DON	sofa	Ghế đơn	TREN	Mặt bằng	Rộng=900; Sâu=850
GHE_DON	sofa	Ghế thư giãn	TREN	Mặt bằng	Rộng=800; Sâu=820
DON	sofa	Ghế đôn	TREN	Mặt bằng	Rộng=500; Sâu=500
DON	sofa	Ghế đôn tròn	TREN	Mặt bằng Ø500	
BAN_GOC	coffee-table	Bàn góc sofa	TREN	Mặt bằng	Rộng=500; Sâu=500
TU_TB	storage	Tủ trưng bày	TREN	Mặt bằng	Rộng=1200; Sâu=420
CONSOLE	coffee-table	Bàn console	TREN	Mặt bằng	Dài=1200; Sâu=350
VACHTV	storage	Vách tivi	TREN	Mặt bằng	Dài={W}; Sâu={D}
BAN_TRA	coffee-table	Bàn trà	TREN	Mặt bằng	Dài=1100; Rộng=600
BAN_TRA	coffee-table	Bàn trà	TREN	Mặt bằng	Dài=900; Rộng=500
BAN_TRA	coffee-table	Bàn trà	TREN	Mặt bằng	Dài=1300; Rộng=700
BAN_TRA	coffee-table	Bàn trà	TREN	Mặt bằng	Dài=1400; Rộng=700
BAN_TRA	coffee-table	Bàn trà tròn	TREN	Mặt bằng Ø800	
BAN_TRA	coffee-table	Bàn trà tròn	TREN	Mặt bằng Ø600	
BAN_AN	dining-table	Bàn ăn	TREN	Mặt bằng	Dài bàn=1200; Rộng bàn=800; 4 ghế
BAN_AN	dining-table	Bàn ăn	TREN	Mặt bằng	Dài bàn=1600; Rộng bàn=900; 6 ghế
BAN_AN	dining-table	Bàn ăn	TREN	Mặt bằng	Dài bàn=2000; Rộng bàn=1000; 8 ghế
TV	appliance	Tivi	TREN	Mặt bằng	Rộng=1450; Cao=820; Cao đáy=550
TV	appliance	Tivi	TREN	Mặt bằng	Rộng=1230; Cao=710; Cao đáy=550
TV	appliance	Tivi	TREN	Mặt bằng	Rộng=1100; Cao=630; Cao đáy=550
TV	appliance	Tivi	TREN	Mặt bằng	Rộng=960; Cao=560; Cao đáy=550
";
        /// <summary>
        /// Recomputed on every read, and Cached compares the result with the path it last loaded,
        /// so a change in the resolved ApplicationData folder forces a reload.
        /// </summary>
        public static string PathOf
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorvoLia", "NoiThat.txt"); }
        }
        // Cache: chỉ đọc lại khi file đổi (kiểm tra LastWriteTime) — tab kéo-thả hỏi liên tục, không đọc đĩa mỗi lần.
        static List<Row> cache; static DateTime cacheTime; static string cachePath;
        /// <summary>
        /// Returns the cached list instance itself, so every caller shares one object until the
        /// next reload, and any change a caller makes to it stays visible to later calls.
        /// </summary>
        public static List<Row> Cached()
        {
            // Any exception during the check or the reload falls back to a direct Load whose
            // result is not stored in the cache.
            try
            {
                string p = PathOf;
                // A missing file maps to DateTime.MinValue, giving it a stamp that can still be
                // compared with the stored one.
                DateTime t = File.Exists(p) ? File.GetLastWriteTimeUtc(p) : DateTime.MinValue;
                if (cache == null || t != cacheTime || p != cachePath)
                {
                    cache = Load(); cachePath = p;
                    // The stamp is read again after Load rather than reusing t, because Load may
                    // itself write the file (template creation or version replacement); keeping t
                    // would trigger one extra reload on the next call.
                    cacheTime = File.Exists(p) ? File.GetLastWriteTimeUtc(p) : DateTime.MinValue;
                }
                return cache;
            }
            catch { return Load(); }
        }
        // Điền {N[:bước[:min-max]]} (số cánh ≈ dài / bước) và {W}{D-20} (mm, làm tròn xuống 10).
        public static string Fill(string t, double w, double d)
        {
            // A null template gives null, so rows without State or Props can be passed through
            // unchecked.
            if (t == null) return null;
            var ci = System.Text.RegularExpressions.RegexOptions.IgnoreCase; var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Matches {N}, {N:step}, {N:min-max} and {N:step:min-max}, case-insensitively. With
            // {N:2-6}, the step group cannot match because "-" follows, so the regex backtracks
            // and reads 2–6 as the range with the default step.
            t = System.Text.RegularExpressions.Regex.Replace(t, @"\{\s*N\s*(?::\s*(\d+(?:\.\d+)?))?\s*(?::\s*(\d+)\s*-\s*(\d+))?\s*\}",
                m =>
                {
                    // The step defaults to 600, and Math.Max(step, 1) keeps a step of 0 from
                    // dividing by zero.
                    double step = m.Groups[1].Success ? double.Parse(m.Groups[1].Value, inv) : 600;
                    // When no range is written, the count is clamped to 1–6.
                    int mn = m.Groups[2].Success ? int.Parse(m.Groups[2].Value, inv) : 1, mx = m.Groups[3].Success ? int.Parse(m.Groups[3].Value, inv) : 6;
                    // Rounds w / step half away from zero, then clamps. For example, w = 2400 with
                    // {N:550:2-6} gives 4.36 → 4, and w = 4000 with {N:600} gives 6.67 → 7 → 6. If
                    // min exceeds max, the outer Max returns min. The count uses the raw w, not
                    // the value floored to 10.
                    return Math.Max(mn, Math.Min(mx, Math.Round(w / Math.Max(step, 1), MidpointRounding.AwayFromZero))).ToString("0", inv);
                }, ci);
            // Replaces {W} or {D}, with an optional signed offset that may contain spaces, such as
            // {D - 20}. It then floors the result to a multiple of 10, and the 1e-6 keeps a value
            // like 1799.9999999 from dropping to 1790. For example, w = 2435 gives {W} = 2430, and
            // d = 600 gives {D-20} = 580.
            return System.Text.RegularExpressions.Regex.Replace(t, @"\{\s*([WD])\s*([+-]\s*\d+(?:\.\d+)?)?\s*\}",
                m => { double v = (m.Groups[1].Value.ToUpperInvariant() == "W" ? w : d) + (m.Groups[2].Success ? double.Parse(m.Groups[2].Value.Replace(" ", ""), inv) : 0); return (Math.Floor(v / 10 + 1e-6) * 10).ToString("0", inv); }, ci);
        }
        /// <summary>
        /// One catalog line after parsing, with columns trimmed and blank optional columns stored
        /// as null.
        /// </summary>
        public class Row
        {
            public string Type, File, Block, State, Props;
            public int Back; // 0=DUOI 1=PHAI 2=TREN 3=TRAI
            /// <summary>
            /// Looks only for a "{" character, so any brace in Props or State marks the row as a
            /// template, whether or not Fill recognises the placeholder.
            /// </summary>
            public bool IsTemplate { get { return (Props != null && Props.Contains("{")) || (State != null && State.Contains("{")); } }
        }
        public static List<Row> Load()
        {
            string p = PathOf;
            // File cũ (không có dấu "# v10") được sao lưu thành NoiThat_cu.txt rồi ghi lại bản mẫu mới.
            if (File.Exists(p) && !File.ReadAllText(p, Encoding.UTF8).Contains("# v10"))
            {
                try {
                    // The copy overwrites any earlier backup, and the delete runs only if the copy
                    // succeeded. If either step fails, the old file stays in place, is parsed as
                    // it is, and the same replacement is tried again on the next Load.
                    File.Copy(p, Path.Combine(Path.GetDirectoryName(p), "NoiThat_cu.txt"), true);
                    File.Delete(p);
                } catch { }
            }
            if (!File.Exists(p))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                // Written as UTF-8 with a byte order mark.
                File.WriteAllText(p, Default, new UTF8Encoding(true));
            }
            var list = Parse(File.ReadAllLines(p, Encoding.UTF8));
            // File trong máy là bản của người dùng — loại nào chưa có dòng thì thêm các dòng MẶC ĐỊNH của loại đó từ bản mẫu.
            var have = new HashSet<string>(list.Select(r => r.Type));
            // Default is split on '\n' only, and Parse strips the trailing '\r'. A type gets
            // template rows only when the user's file has no line of that type at all. For
            // example, one user BON_TAM line keeps out all three template BON_TAM lines. User rows
            // stay first, ahead of the appended template rows.
            list.AddRange(Parse(Default.Split('\n')).Where(r => !have.Contains(r.Type)));
            return list;
        }
        static List<Row> Parse(IEnumerable<string> lines)
        {
            var list = new List<Row>();
            foreach (string line in lines)
            {
                // Removes the carriage return left by '\n' splitting of CRLF text.
                string t = line.TrimEnd('\r');
                // A line counts as a comment only when "#" is its first non-blank character.
                if (t.TrimStart().StartsWith("#") || t.Trim() == "") continue;
                var c = t.Split('\t');
                // Lines with fewer than three columns are skipped without any error.
                if (c.Length < 3) continue;
                // A missing fourth column defaults to TREN. A present one is passed through
                // Ids.Plain and trimmed before being compared with the exact uppercase literals.
                string bk = c.Length > 3 ? Ids.Plain(c[3]).Trim() : "TREN";
                // Type is uppercased so lookups ignore case. Any wall side other than DUOI, PHAI
                // or TRAI, including a misspelling, becomes 2. Columns beyond the sixth are
                // ignored. For example, "BON_CAU\tbathroom\tBồn cầu\tTREN\tMặt bằng\t" gives Back
                // 2, State "Mặt bằng" and Props null.
                list.Add(new Row { Type = c[0].Trim().ToUpperInvariant(), File = c[1].Trim(), Block = c[2].Trim(),
                    Back = bk == "DUOI" ? 0 : bk == "PHAI" ? 1 : (bk == "TRAI" ? 3 : 2),
                    State = c.Length > 4 && c[4].Trim() != "" ? c[4].Trim() : null,
                    Props = c.Length > 5 && c[5].Trim() != "" ? c[5].Trim() : null });
            }
            return list;
        }
    }
}
