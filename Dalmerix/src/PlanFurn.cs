/*
 * Builds the catalogue of furniture for floor-plan rooms and lays furniture out inside them. Items
 * turns a room code into PgFurnItem entries by combining TypesFor, the template sizes from
 * TplSize, library rows and the built-in Extra rows. Library rows are string arrays indexed as
 * type, file, block, state, props; Approx sizes them and RowLabel labels them. Placed pieces
 * (PgFurn) are resized within the limits from Sizable, which rewrites their "key=value" props
 * through SetNum, and SnapAt and Place position them in the room rectangle (x0,y0)-(x1,y1). A
 * table and its chairs share a Group number: Reseat replaces a table's chairs using Chairs, Place
 * and SeatCount, and DropChairs removes them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorvoLia
{
    // Nội thất MẶT BẰNG: danh mục theo loại phòng, nhãn, cỡ mặt bằng,
    // sửa cỡ, bám tường và xếp ghế quanh bàn.
    public static class PlanFurn
    {
        /// <summary>
        /// Invariant culture makes numbers parse and format with a dot separator whatever the
        /// machine locale; every number read from or written into props goes through it.
        /// </summary>
        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        // khối làm thêm:
        // (loại, nhóm thư viện, tên thư viện, state, props "k=v;k=v", rộng, sâu)
        public static readonly string[][] Extra = new[]
        {
            new[]{"BAN_THO","decor","Bàn thờ","Mặt bằng","Dài=1530; Sâu=680","1530","680"},
            new[]{"BAN_THO","decor","Bàn thờ","Mặt bằng","Dài=1750; Sâu=810","1750","810"},
            new[]{"BAN_THO","decor","Bàn thờ","Mặt bằng","Dài=1970; Sâu=810","1970","810"},
            new[]{"BAN_THO","decor","Bàn thờ","Mặt bằng","Dài=1270; Sâu=610","1270","610"},
            new[]{"MAY_GIAT","appliance","Máy giặt","Mặt bằng","","600","600"},
            new[]{"CHAU_GIAT","bathroom","Chậu giặt","Mặt bằng","Rộng=700; Sâu=550","700","550"},
            new[]{"BAN_TD","storage","Bàn trang điểm","Mặt bằng","Dài=1000; Sâu=450","1000","450"},
            new[]{"KE_SACH","storage","Kệ sách","Mặt bằng 2 khoang","Dài=900; Sâu=330","900","330"},
            new[]{"KE_SACH","storage","Kệ sách","Mặt bằng 3 khoang","Dài=1200; Sâu=330","1200","330"},
            new[]{"KE_SACH","storage","Kệ sách","Mặt bằng 4 khoang","Dài=1800; Sâu=330","1800","330"},
            new[]{"TU_GIAY","storage","Tủ giày","Mặt bằng","Dài=1000; Sâu=350","1000","350"},
            new[]{"XE_MAY","vehicle","Xe máy","Mặt bằng","","750","1950"},
            new[]{"OTO","vehicle","Ô tô con","Mặt bằng","","1850","4600"},
            new[]{"TUBEP_L","kitchen","Tủ bếp chữ L","Mặt bằng","Dài cạnh chính=3000; Dài cạnh phụ=1800; Sâu tủ dưới=600","3000","1800"},
            new[]{"TUBEP_L","kitchen","Tủ bếp chữ L","Mặt bằng","Dài cạnh chính=3000; Dài cạnh phụ=1800; Sâu tủ dưới=600; LatTraiPhai=1","3000","1800"},
            new[]{"DAO_BEP","kitchen","Đảo bếp","Mặt bằng","Dài=1800; Rộng=900","1800","900"},
            new[]{"DAO_BEP","kitchen","Đảo bếp","Mặt bằng + 2 ghế bar","Dài=1800; Rộng=900","1800","1400"},
            new[]{"TUBEP_CAO","kitchen","Tủ bếp cao","Mặt bằng","Rộng=600; Sâu=600","600","600"},
        };

        // các loại nội thất đặt được trong từng loại phòng
        public static string[] TypesFor(string cell)
        {
            // Unknown or null room codes reach default and get an empty array, so Items returns an
            // empty list for them. Each call builds a new array, so a caller can change it without
            // affecting later calls.
            switch (cell)
            {
                case "PN": return new[] { "GIUONG_DOI", "GIUONG_DON", "TUAO", "TAB", "BANHOC", "GHE_HOC", "BAN_TD", "KETV", "TV", "KE_SACH" };
                case "WC": case "WCR": return new[] { "BON_CAU", "LAVABO", "KHUTAM", "SEN", "BON_TAM", "VACHTAM", "VACHLUA", "VACHGOC", "MAY_GIAT" };
                // ANBEP is the BEP kitchen list minus MAY_GIAT, plus the dining types BAN_AN,
                // GHE_AN and TU_TB.
                case "ANBEP": return new[] { "TUBEP_L", "TUBEP", "TUBEPTREN", "DAO_BEP", "TUBEP_CAO", "TU_LANH", "BEP", "CHAU_RUA", "BAN_AN", "GHE_AN", "TU_TB" };
                case "BEP": return new[] { "TUBEP_L", "TUBEP", "TUBEPTREN", "DAO_BEP", "TUBEP_CAO", "TU_LANH", "BEP", "CHAU_RUA", "MAY_GIAT" };
                case "AN": return new[] { "BAN_AN", "GHE_AN", "TU_TB", "CONSOLE" };
                case "KHACH": return new[] { "SOFA", "SOFA_L", "SOFA_U", "GHE_DON", "DON", "BAN_TRA", "BAN_GOC", "KETV", "TV", "VACHTV", "TU_TB", "CONSOLE", "TU_GIAY" };
                case "SHC": return new[] { "SOFA", "GHE_DON", "DON", "BAN_TRA", "KETV", "TV", "TU_TB", "KE_SACH" };
                case "THO": return new[] { "BAN_THO" };
                case "GIAT": case "GK": return new[] { "MAY_GIAT", "CHAU_GIAT" };
                case "XE": case "GARA": return new[] { "XE_MAY", "OTO" };
                default: return new string[0];   // VE/CIO/C/T/TR/THANG/KT: không nội thất
            }
        }

        // loại phòng ⇒ nhóm nội thất của phòng
        public static string RoomFurnKind(string cell)
        {
            // Several room codes fold into one group; any unlisted code, null included, falls back
            // to "PN".
            switch (cell)
            {
                case "PN": return "PN";
                case "WC": case "WCR": return "WC";
                case "ANBEP": case "BEP": return "BEP";
                case "AN": return "AN";
                case "KHACH": case "SHC": return "KHACH";
                default: return "PN";
            }
        }

        // tên loại nội thất (menu Kho)
        public static string TypeLabel(string t)
        {
            // Unknown codes come back unchanged, so a type without a label still shows its code;
            // RowLabel, Resize and the Items labels all start from this text.
            switch (t)
            {
                case "GIUONG_DOI": return "Giường đôi";
                case "GIUONG_DON": return "Giường đơn";
                case "TUAO": return "Tủ áo";
                case "TAB": return "Tab đầu giường";
                case "BANHOC": return "Bàn học";
                case "GHE_HOC": return "Ghế học";
                case "BAN_TD": return "Bàn trang điểm";
                case "KETV": return "Kệ tivi";
                case "TV": return "Tivi";
                case "KE_SACH": return "Kệ sách";
                case "BON_CAU": return "Bồn cầu";
                case "LAVABO": return "Lavabo";
                case "KHUTAM": return "Sen tắm";
                case "SEN": return "Vách tắm đứng";
                case "BON_TAM": return "Bồn tắm";
                case "VACHTAM": return "Vách tắm kính";
                case "VACHLUA": return "Vách tắm kính lùa";
                case "VACHGOC": return "Vách tắm kính góc";
                case "MAY_GIAT": return "Máy giặt";
                case "CHAU_GIAT": return "Chậu giặt";
                case "TUBEP": return "Tủ bếp dưới";
                case "TUBEPTREN": return "Tủ bếp trên";
                case "TU_LANH": return "Tủ lạnh";
                case "BEP": return "Bếp nấu";
                case "CHAU_RUA": return "Chậu rửa";
                case "BAN_AN": return "Bàn ăn";
                case "GHE_AN": return "Ghế ăn";
                case "TU_TB": return "Tủ trưng bày";
                case "CONSOLE": return "Bàn console";
                case "SOFA": return "Sofa";
                case "SOFA_L": return "Sofa góc L";
                case "SOFA_U": return "Sofa chữ U";
                case "GHE_DON": return "Ghế đơn";
                case "DON": return "Ghế đôn";
                case "BAN_TRA": return "Bàn trà";
                case "BAN_GOC": return "Bàn góc";
                case "VACHTV": return "Vách tivi";
                case "TU_GIAY": return "Tủ giày";
                case "BAN_THO": return "Bàn thờ";
                case "XE_MAY": return "Xe máy";
                case "OTO": return "Ô tô";
                case "TUBEP_L": return "Tủ bếp chữ L";
                case "DAO_BEP": return "Đảo bếp";
                case "TUBEP_CAO": return "Tủ bếp cao";
                default: return t;
            }
        }

        // ---- Cỡ sửa được: (khoá rộng, khoá sâu, rộng min, rộng max, sâu min, sâu max) ----
        static readonly Dictionary<string, object[]> SizeKeys = new Dictionary<string, object[]> {
            {"TUBEP_L",   new object[] {"Dài cạnh chính","Dài cạnh phụ",1800d,4200d,1200d,3000d}},
            {"DAO_BEP",   new object[] {"Dài","Rộng",1200d,3000d,800d,1200d}},
            {"TUBEP_CAO", new object[] {"Rộng","Sâu",600d,900d,560d,650d}},
            {"CHAU_GIAT", new object[] {"Rộng","Sâu",500d,900d,450d,650d}},
            {"BAN_TD",    new object[] {"Dài","Sâu",800d,1400d,400d,550d}},
            {"TU_GIAY",   new object[] {"Dài","Sâu",600d,2000d,300d,400d}},
        };

        /// <summary>
        /// Reports whether a placed piece can be resized, and its allowed width and depth ranges.
        /// Template pieces (Tpl) take their limits from TplSize. Other pieces need an entry in
        /// SizeKeys and a positive number under its width key in Props; otherwise the method
        /// returns false.
        /// </summary>
        public static bool Sizable(PgFurn f, out double w0, out double w1,
            out double d0, out double d1)
        {
            // Outputs are zeroed first, so every false return leaves all four at 0.
            w0 = w1 = d0 = d1 = 0;
            if (f == null) return false;
            if (f.Tpl)   // khối tĩnh: min/max theo TplSize
            {
                double tw, td;
                return TplSize(f.Type, out tw, out td, out w0, out w1, out d0, out d1);
            }
            object[] k;
            if (f.Type == null || !SizeKeys.TryGetValue(f.Type, out k)) return false;
            // A piece whose props lack the width key, or hold 0 under it, counts as fixed-size;
            // SetNum could not rewrite a key that is missing.
            if (f.Props == null || Num(f.Props, (string)k[0]) <= 0) return false;
            // The boxed limits unbox straight to double only because the dictionary literals carry
            // the d suffix; an int literal there would throw InvalidCastException.
            w0 = (double)k[2]; w1 = (double)k[3]; d0 = (double)k[4]; d1 = (double)k[5];
            // Đảo bếp ghế bar: sâu tính cả phần ghế ⇒ +500
            if (f.Type == "DAO_BEP" && (f.State ?? "").Contains("ghế")) { d0 += 500; d1 += 500; }
            return true;
        }

        // ô sửa vừa gõ xong ⇒ khối đúng cỡ (kẹp min/max, làm tròn 10), props ghi lại
        public static void Resize(PgFurn f, double w, double d)
        {
            double w0, w1, d0, d1;
            if (!Sizable(f, out w0, out w1, out d0, out d1)) return;
            // Clamp first, then round to the nearest 10 with Math.Round's default banker's
            // rounding. For BAN_TD a typed 1437 clamps to 1400; 823 gives 820, 825 gives 820 and
            // 835 gives 840.
            w = Math.Round(Math.Max(w0, Math.Min(w1, w)) / 10) * 10;
            d = Math.Round(Math.Max(d0, Math.Min(d1, d)) / 10) * 10;
            f.W = w; f.D = d;
            // Template pieces only change W and D; their Props, Name and Label stay as they were.
            if (f.Tpl) return;   // khối tĩnh: không ghi props
            object[] k = SizeKeys[f.Type];
            // For an island with bar stools, the depth held on the piece includes the 500 stool
            // zone added in Sizable, so that zone is taken off before the "Rộng" key is written. A
            // clamped depth of 1500 is saved as 1000.
            double khoi = (f.Type == "DAO_BEP" && (f.State ?? "").Contains("ghế"))
                ? d - 500 : d;
            // The width goes into the first key and the depth into the second; a key absent from
            // Props stays absent, because SetNum only replaces numbers that already exist.
            f.Props = SetNum(SetNum(f.Props, (string)k[0], w), (string)k[1], khoi);
            // Name is rebuilt in the same "X:" + block + "|" + props form that Items gives the
            // Extra rows, so it reflects the new sizes.
            f.Name = "X:" + f.Block + "|" + f.Props;
            // Only the L-shaped kitchen shows both dimensions, e.g. width 3200 and depth 2000 give
            // "Tủ bếp chữ L 3200×2000"; every other type shows the width alone.
            f.Label = TypeLabel(f.Type) + " " + w.ToString("0", CI)
                + (f.Type == "TUBEP_L" ? "×" + d.ToString("0", CI) : "");
        }

        // khoá=giá trị trong props "k=v; k=v" ⇒ thay số
        static string SetNum(string props, string key, double v)
        {
            // The key must start the string or follow a semicolon, with optional spaces around
            // "=", and matching ignores case. Group 1 keeps that prefix, and only the number is
            // replaced, by v with no decimals. Every occurrence is replaced, null props becomes
            // "", and a missing key leaves the text unchanged. Example: ("Dài=1000; Sâu=450",
            // "Sâu", 500) gives "Dài=1000; Sâu=500".
            return Regex.Replace(props ?? "", @"((?:^|;)\s*" + Regex.Escape(key) + @"\s*=\s*)(\d+(?:\.\d+)?)",
                m => m.Groups[1].Value + v.ToString("0", CI),
                RegexOptions.IgnoreCase);
        }

        // tủ chữ L có phần phụ lật trái (LatTraiPhai=1)
        public static bool LeftReturn(PgFurn f)
        {
            // The match is case-sensitive, may fall anywhere in Props and allows spaces around
            // "=", so "LatTraiPhai = 1" also counts; a null piece or null props gives false.
            return f != null && Regex.IsMatch(f.Props ?? "", @"LatTraiPhai\s*=\s*1");
        }

        // khối tĩnh: cỡ mẫu + min/max kẹp; trả về false ⇒ không phải khối tĩnh
        public static bool TplSize(string t, out double w, out double d,
            out double w0, out double w1, out double d0, out double d1)
        {
            // Out parameters must be set on every path, so the limits get defaults first. Every
            // listed case overrides them, so the defaults survive only when the method returns
            // false.
            w0 = 300; w1 = 6000; d0 = 200; d1 = 1500;
            // w and d are the starting size of the template. Items copies them and the limits into
            // the catalogue entry; Sizable uses only the limits.
            switch (t)
            {
                case "TUAO": w = 1800; d = 600; w0 = 800; w1 = 3600; d0 = 450; d1 = 700; return true;
                case "TAB": w = 450; d = 400; w0 = 350; w1 = 700; d0 = 300; d1 = 500; return true;
                case "BANHOC": w = 1200; d = 600; w0 = 800; w1 = 2400; d0 = 450; d1 = 800; return true;
                case "SEN": w = 900; d = 900; w0 = 800; w1 = 1400; d0 = 800; d1 = 1400; return true;
                case "KHUTAM": w = 1000; d = 1000; w0 = 600; w1 = 2000; d0 = 600; d1 = 1400; return true;
                case "VACHTAM": case "VACHLUA": w = 1000; d = 100; w0 = 700; w1 = 2000;
                    d0 = 60; d1 = 200; return true;   // Sâu 60–200
                case "VACHGOC": w = 900; d = 900; w0 = 800; w1 = 1400; d0 = 800; d1 = 1400; return true;
                case "TUBEP": w = 2400; d = 600; w0 = 600; w1 = 4800; d0 = 550; d1 = 650; return true;   // d=600
                case "TUBEPTREN": w = 2400; d = 350; w0 = 600; w1 = 4800; d0 = 300; d1 = 400; return true;
                case "KETV": w = 1800; d = 400; w0 = 900; w1 = 3000; d0 = 300; d1 = 500; return true;    // d=400
                case "VACHTV": w = 2400; d = 350; w0 = 1500; w1 = 4000; d0 = 300; d1 = 450; return true; // W=2400, D=350
                // Any other type, null included, is not a template type, and Items then sizes its
                // library rows with Approx.
                default: w = d = 0; return false;
            }
        }

        /// <summary>
        /// Tries the names in order and returns the first number found, so earlier names take
        /// priority. Only unsigned integers or dot decimals are read. It returns 0 when props is
        /// null or no name matches, and callers treat that 0 as missing. Example: ("Dài=1200;
        /// Sâu=330", "Rộng", "Dài") gives 1200.
        /// </summary>
        static double Num(string props, params string[] names)
        {
            if (props == null) return 0;
            foreach (string n in names)
            {
                // Regex.Escape keeps spaces and symbols in keys literal. The start-or-semicolon
                // anchor stops "Rộng" from matching the tail of "Chiều rộng", which would
                // otherwise match under IgnoreCase. The "\s*=" part stops it from matching the
                // start of "Rộng nệm".
                Match m = Regex.Match(props, @"(?:^|;)\s*" + Regex.Escape(n) + @"\s*=\s*(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
                if (m.Success) return double.Parse(m.Groups[1].Value, CI);
            }
            return 0;
        }

        // Rộng × Sâu mặt bằng ước cho hàng thư viện
        // (từ props + state): giường = nệm+180, sofa/tivi/bàn...
        public static void Approx(string type, string state, string props, out double w, out double d)
        {
            // Type-specific rules run first. Any dimension still 0 then falls back to generic
            // keys, a diameter in the state overrides both, and the final defaults guarantee a
            // positive size.
            w = d = 0;
            switch (type)
            {
                // With "Rộng nệm=1600; Dài nệm=2000" a double bed becomes 1780 × 2150; with no
                // mattress length the depth is 2150.
                case "GIUONG_DOI": case "GIUONG_DON":
                    w = Num(props, "Rộng nệm") + 180;
                    d = Num(props, "Dài nệm") > 0 ? Num(props, "Dài nệm") + 150 : 2150; break;
                case "SOFA": w = Num(props, "Chiều dài"); d = 900; break;
                case "SOFA_L":   // L: dài + phần vuông góc
                    w = Num(props, "Chiều dài"); d = Num(props, "Dài góc"); break;
                case "SOFA_U":
                    w = Num(props, "Chiều dài"); d = Num(props, "Dài cánh"); break;
                case "BAN_AN": w = Num(props, "Dài bàn"); d = Num(props, "Rộng bàn"); break;
                case "BAN_TRA":
                    w = Num(props, "Dài"); d = Num(props, "Rộng"); break;
                case "BON_TAM": w = Num(props, "Dài bồn"); d = Num(props, "Rộng bồn"); break;
                case "LAVABO": w = Num(props, "Rộng tủ", "Dài mặt bàn");
                               d = Num(props, "Sâu tủ", "Sâu mặt bàn"); break;
                case "TV": w = Num(props, "Rộng"); d = 220; break;
                case "BON_CAU": w = 400; d = 700; break;
                case "GHE_HOC": case "GHE_AN": w = 460; d = 480; break;
                case "GHE_DON": case "DON": w = 500; d = 500; break;
            }
            // Width tries "Rộng" before "Dài", and depth tries "Sâu" and "Chiều sâu" before
            // "Rộng". For example, "Rộng=700; Sâu=550" gives 700 × 550.
            if (w <= 0) w = Num(props, "Rộng", "Dài", "Chiều dài", "Chiều rộng");
            if (d <= 0) d = Num(props, "Sâu", "Chiều sâu", "Rộng");
            if (state != null)   // khối tròn ghi đường kính trong state (Ø900)
            {
                // Ø followed by digits, e.g. state "Ø900", makes the piece 900 × 900 whatever the
                // props say.
                Match m = Regex.Match(state, "Ø(\\d+)");
                if (m.Success) { double dd = double.Parse(m.Groups[1].Value, CI); w = d = dd; }
            }
            // The 600 × 500 fallback only applies when nothing above produced a positive value.
            if (w <= 0) w = 600;
            if (d <= 0) d = 500;
        }

        // nhãn mặt bằng khớp dropdown: "Giường đôi 1600", "Bàn ăn 6 chỗ",...
        public static string RowLabel(string type, string block, string state, string props)
        {
            string label = TypeLabel(type);
            // For these five types, a block name other than the generic one listed replaces the
            // type label, so variants such as an L sofa stay distinguishable in the dropdown.
            if (block != null && (type == "SOFA" || type == "GHE_DON" || type == "DON" || type == "BAN_TRA" || type == "LAVABO")
                && block != "Sofa văng" && block != "Ghế đơn" && block != "Ghế đôn" && block != "Bàn trà" && block != "Lavabo")
                label = block;   // Sofa L / Sofa chữ U / Ghế 1 chỗ...
            // The number shown is the first one present among these keys, mattress width first, so
            // a bed row shows its mattress width.
            double w = Num(props, "Rộng nệm", "Chiều dài", "Dài bàn", "Dài bồn", "Rộng tủ", "Dài mặt bàn", "Dài", "Rộng");
            string mod = "";
            if (state != null)
            {
                // Takes the first seat-count, burner-count, cooking-zone or diameter phrase in the
                // state as a suffix.
                Match s = Regex.Match(state, @"(\d+ chỗ|\d+ hố|\d+ vùng nấu|Ø\d+)");
                if (s.Success) mod = " " + s.Groups[1].Value;
            }
            // A "N ghế" phrase in props appends a chair-count suffix after the state suffix.
            Match sg = props == null ? Match.Empty : Regex.Match(props, @"(\d+) ghế");
            if (sg.Success) mod += " " + sg.Groups[1].Value + " ghế";
            // A diameter suffix suppresses the width number, so a round table shows its Ø value
            // instead of also showing a length.
            return label + mod + (w > 0 && !mod.Contains("Ø") ? " " + w.ToString("0", CI) : "");
        }

        // Danh mục nội thất của một loại phòng: khối tĩnh ⇒ một mục cỡ mẫu
        // (thêm mục cho mỗi dòng mẫu có "{"); dòng thường ⇒ mỗi dòng một mục,
        // rộng×sâu ước từ props; cuối cùng các dòng _Extra của loại đó.
        public static List<PgFurnItem> Items(string cell, IEnumerable<string[]> rows)
        {
            List<PgFurnItem> list = new List<PgFurnItem>();
            double w, d, w0, w1, d0, d1;
            // Types are processed in TypesFor order, so the list groups entries by type. Each
            // group holds the template entries or the library rows of that type, followed by its
            // Extra rows.
            foreach (string t in TypesFor(cell))
            {
                // Template types use fixed starting sizes and resize limits rather than estimates
                // from props, and continue skips the library and Extra steps for them.
                if (TplSize(t, out w, out d, out w0, out w1, out d0, out d1))
                {
                    // Rows whose props or state contain "{" become further variants of the
                    // template.
                    List<string[]> hang = rows == null ? new List<string[]>()
                        : rows.Where(x => x[0] == t && ((x[4] ?? "").Contains("{") || (x[3] ?? "").Contains("{"))).ToList();
                    // Without such rows, the first library row of the type, or null when there is
                    // none or rows is null, still yields one base entry. A template type therefore
                    // always appears at least once.
                    if (hang.Count == 0)
                        hang.Add(rows == null ? null : rows.FirstOrDefault(x => x[0] == t));
                    for (int i = 0; i < hang.Count; i++)
                    {
                        string[] x = hang[i];
                        // An empty state is treated as null, so such a variant's name and label
                        // carry no state.
                        string st = x != null && x[3] != "" ? x[3] : null;
                        // Later variants keep only the text after the first " - " in their state
                        // as label suffix, so state "A - B" gives " - B". The first entry always
                        // keeps the plain type label and the name "P:" + type.
                        int dash = st == null ? -1 : st.IndexOf(" - ", StringComparison.Ordinal);
                        list.Add(new PgFurnItem {
                            Type = t, Name = i == 0 ? "P:" + t : "P:" + t + "|" + st,
                            Label = TypeLabel(t) + (i > 0 && dash > 0 ? " - " + st.Substring(dash + 3) : i > 0 && st != null ? " - " + st : ""),
                            W = w, D = d, Tpl = true, MinW = w0, MaxW = w1, MinD = d0, MaxD = d1,
                            File = x == null ? null : x[1], Block = x == null ? null : x[2],
                            State = x != null && x[3] != "" ? x[3] : null, Props = x != null && x[4] != "" ? x[4] : null
                        });
                    }
                    continue;
                }
                // Non-template types take every row of that type without "{"; Approx sizes each
                // one and RowLabel labels it.
                List<string[]> ra = rows == null ? new List<string[]>()
                    : rows.Where(x => x[0] == t && !(x[4] ?? "").Contains("{") && !(x[3] ?? "").Contains("{")).ToList();
                // The name joins the block, the bracketed state and the props, so it tells rows
                // apart even when their labels coincide.
                foreach (string[] x in ra)
                {
                    double aw, ad;
                    Approx(t, x[3], x[4], out aw, out ad);
                    list.Add(new PgFurnItem {
                        Type = t, Name = x[2] + (x[3] != null && x[3] != "" ? " [" + x[3] + "]" : "")
                            + (x[4] != null && x[4] != "" ? " " + x[4] : ""),
                        Label = RowLabel(t, x[2], x[3], x[4]),
                        File = x[1], Block = x[2], State = x[3] == "" ? null : x[3], Props = x[4] == "" ? null : x[4],
                        W = aw, D = ad
                    });
                }
                // Columns 5 and 6 hold width and depth as invariant integer strings. The island
                // row with bar stools has depth 1400, which is the 900 island plus the 500 that
                // Sizable adds. L kitchens are labelled by their flip flag, and other rows by
                // their first "Dài" or "Rộng" value.
                foreach (string[] x in Extra.Where(e => e[0] == t))
                    list.Add(new PgFurnItem {
                        Type = t, Name = "X:" + x[2] + "|" + x[4],
                        Label = t == "TUBEP_L" ? TypeLabel(t) + (x[4].Contains("LatTraiPhai=1") ? " (phụ trái)" : " (phụ phải)")
                            : t == "DAO_BEP" && x[3].Contains("ghế") ? "Đảo bếp + 2 ghế bar"
                            : TypeLabel(t) + (x[4] != "" ? " " + Num(x[4], "Dài", "Rộng").ToString("0", CI) : ""),
                        File = x[1], Block = x[2], State = x[3], Props = x[4] == "" ? null : x[4],
                        W = double.Parse(x[5], CI), D = double.Parse(x[6], CI)
                    });
            }
            // label trùng nhau ⇒ thêm tên khối
            foreach (var g in list.GroupBy(i => i.Label).Where(g => g.Count() > 1))
                foreach (PgFurnItem i in g)
                    if (i.Block != null && !i.Label.StartsWith(i.Block))
                        i.Label = i.Block + " " + i.Label.Substring(i.Label.IndexOf(' ') + 1);
            // The duplicate pass above replaces a label's first word with the block name and keeps
            // the whole label after it when there is no space. It skips entries without a block
            // and entries whose label already starts with the block.
            return list;
        }

        // ---- Nhóm: ghế đi kèm bàn, cùng số Group với bàn.

        // loại ghế theo bàn
        public static string ChairType(string tableType)
        {
            // Null marks a type that takes no chairs; Reseat, DropChairs and SeatCount use it to
            // decide whether a table has a chair group.
            switch (tableType)
            {
                case "BAN_AN": return "GHE_AN";
                case "BANHOC": return "GHE_HOC";
                case "BAN_TD": return "DON";    // ghế đôn bàn trang điểm
                default: return null;
            }
        }

        // số ghế cần: "N ghế" trong props/tên/state > bàn ăn ước theo rộng > bàn
        // học 1/2 theo chiều dài; bàn khác có ghế ⇒ 1 ghế
        public static int SeatCount(PgFurn t)
        {
            if (t == null) return 0;
            // An explicit "N ghế" in props, name or state wins, searched in that order and clamped
            // to 1–12: "6 ghế" gives 6 and "20 ghế" gives 12.
            Match m = Regex.Match((t.Props ?? "") + ";" + (t.Name ?? "") + ";" + (t.State ?? ""), @"(\d+)\s*ghế");
            if (m.Success) return Math.Max(1, Math.Min(12, int.Parse(m.Groups[1].Value, CI)));
            // For a dining table, width up to 1300 gives 4, up to 1800 gives 6, and anything wider
            // gives 8; W 1600 gives 6.
            if (t.Type == "BAN_AN") return t.W <= 1300 ? 4 : (t.W <= 1800 ? 6 : 8);
            if (t.Type == "BANHOC") return t.W < 2000 ? 1 : 2;
            // BAN_TD gets one stool; types without a chair type get 0, so Chairs adds nothing for
            // them.
            return ChairType(t.Type) != null ? 1 : 0;
        }

        // tìm mẫu ghế trong kho: phòng đang vẽ trước, rồi AN/ANBEP/PN/KHACH;
        // ghế đôn ưu tiên mẫu tròn (Ø)
        public static PgFurnItem PickChair(string chair,
            Func<string, List<PgFurnItem>> items, string cell)
        {
            if (chair == null || items == null) return null;
            // The current room is searched first; if it is also one of the fixed codes, it is
            // simply looked up again later.
            foreach (string roomCell in new[] { cell, "AN", "ANBEP", "PN", "KHACH" })
            {
                List<PgFurnItem> pool = null;
                // A lookup that throws or returns null for one room just moves the search on to
                // the next room.
                try { pool = items(roomCell); } catch { }
                if (pool == null) continue;
                List<PgFurnItem> ts = pool.Where(i => i.Type == chair).ToList();
                // OrderByDescending on a bool puts true first and keeps order, so for DON a round
                // model wins; otherwise the first match in catalogue order is returned.
                if (ts.Count > 0)
                    return ts.OrderByDescending(i => chair == "DON" && (i.State ?? "").Contains("Ø")).First();
            }
            return null;
        }

        // mẫu ghế lấy từ một ghế đã xếp cùng nhóm với bàn
        public static PgFurnItem ChairTemplate(IEnumerable<List<PgFurn>> lists, PgFurn t)
        {
            // Group 0 means the table has no chairs yet, so there is nothing to copy.
            if (t == null || t.Group == 0 || lists == null) return null;
            // Any piece other than the table that shares its group counts as a chair; the first in
            // list order supplies the template through Item().
            PgFurn c = lists.SelectMany(l => l).FirstOrDefault(z =>
                !ReferenceEquals(z, t) && z.Group == t.Group);
            return c == null ? null : c.Item();
        }

        // xếp lại ghế của bàn: bỏ ghế cũ cùng nhóm, bàn chưa có nhóm ⇒ tạo nhóm,
        // sinh ghế mới vào danh sách into
        public static int Reseat(IEnumerable<List<PgFurn>> lists, List<PgFurn> into,
            PgFurn t, PgFurnItem tpl, double x0, double y0, double x1, double y1)
        {
            // Tables without a chair type, or a call without a target list, produce no chairs.
            if (t == null || ChairType(t.Type) == null || into == null) return 0;
            // The lists are materialised once, so the template lookup and the removal walk the
            // same lists.
            List<List<PgFurn>> all = (lists ?? new List<List<PgFurn>>()).ToList();
            // The template is resolved before the old chairs are removed, because ChairTemplate
            // reads them. Without any template nothing is removed and 0 is returned.
            PgFurnItem use = tpl ?? ChairTemplate(all, t);
            if (use == null) return 0;
            if (t.Group != 0)
                foreach (List<PgFurn> l in all) l.RemoveAll(z =>
                    !ReferenceEquals(z, t) && z.Group == t.Group);
            // A table with no group gets a fresh id, so the new chairs are linked to it.
            if (t.Group == 0) t.Group = NewGroup();
            List<PgFurn> cs = Chairs(t, use, x0, y0, x1, y1);
            // New chairs go only into into, and the method returns how many were added.
            into.AddRange(cs);
            return cs.Count;
        }

        // dọn ghế cùng nhóm trước khi bỏ bàn
        public static void DropChairs(IEnumerable<List<PgFurn>> lists, PgFurn t)
        {
            // Only a table with a chair type and a nonzero group has chairs to clear; the table
            // itself is never removed here.
            if (t == null || t.Group == 0 || ChairType(t.Type) == null || lists == null) return;
            foreach (List<PgFurn> l in lists) l.RemoveAll(z =>
                !ReferenceEquals(z, t) && z.Group == t.Group);
        }

        static int NewGroup()
        {
            // Masking with int.MaxValue clears the sign bit, so ids are non-negative; 0 means
            // ungrouped, so a zero id becomes 1.
            int g = Guid.NewGuid().GetHashCode() & int.MaxValue;
            return g != 0 ? g : 1;
        }

        // ghế của bàn: bàn ăn tròn ⇒ chia đều vòng quanh; bàn khác ⇒ dàn đều
        // theo cạnh dài (bàn ăn thêm ghế đầu bàn)
        public static List<PgFurn> Chairs(PgFurn t, PgFurnItem chair,
            double x0, double y0, double x1, double y1)
        {
            List<PgFurn> outp = new List<PgFurn>();
            if (t == null || chair == null) return outp;
            int k = SeatCount(t);
            if (k <= 0) return outp;
            double cx, cy, tw, td; int tr;
            // Place supplies the table's clamped centre and its effective rotation, so chairs
            // follow a table that is snapped to a wall.
            Place(t, x0, y0, x1, y1, out cx, out cy, out tr, out tw, out td);
            double rad = tr * Math.PI / 180.0;
            // (ux,uy) is the unit vector along the table width after rotation, and (bx,by) is
            // perpendicular to it, along the depth; rotation 0 gives u=(1,0) and b=(0,1).
            double ux = Math.Cos(rad), uy = Math.Sin(rad);
            double bx = -Math.Sin(rad), by = Math.Cos(rad);
            double W = t.W, Dd = t.D, gD = chair.D;
            // off is how far a chair tucks under the table edge. Dining chairs use min(200, 40% of
            // the chair depth), so a 480-deep chair gives 192; desks use 150; anything else uses
            // half the chair depth.
            double off = t.Type == "BAN_AN" ? Math.Min(200, gD * 0.4)
                : (t.Type == "BANHOC" ? 150 : gD / 2);
            bool round = t.Type == "BAN_AN" && (Regex.IsMatch(t.State ?? "", "Ø")
                || (t.Block ?? "").Contains("tròn"));
            if (round)
            {
                // Chairs sit on a circle whose radius is half the larger table side, plus half a
                // chair depth, minus the tuck. A Ø1000 table with 480-deep chairs gives 500 + 240
                // − 192 = 548.
                double rdist = Math.Max(W, Dd) / 2 + gD / 2 - off;
                for (int i = 0; i < k; i++)
                {
                    // The first chair sits at −π/2 and the rest follow at equal steps of 2π/k;
                    // each is oriented outward along its own radius.
                    double theta = -Math.PI / 2 + 2 * Math.PI * i / k;
                    AddChair(t, chair, outp, x0, y0,
                        cx + rdist * Math.Cos(theta), cy + rdist * Math.Sin(theta),
                        Math.Cos(theta), Math.Sin(theta));
                }
                return outp;
            }
            // This is how many chairs fit along one long side: one per 550 of (width + 100), at
            // least 1. W 1600 gives floor(1700/550) = 3.
            int wall = Math.Max(1, (int)Math.Floor((W + 100) / 550));
            int nFront, nBack, nSide;
            if (t.Type != "BAN_AN")
            {
                nFront = Math.Min(k, wall);
                nBack = 0; nSide = 0;
            }
            else if (t.Wall >= 0)   // bàn sát tường: một phía + đầu bàn
            {
                // k 6 and W 1600 give nFront 3 and nSide 2.
                nFront = Math.Min(k, wall); nBack = 0; nSide = Math.Min(2, k - nFront);
            }
            else                    // bàn giữa phòng: hai phía + đầu bàn
            {
                // Chairs are split across both long sides; k 8 and W 2000 give wall 3, three per
                // side and two at the ends.
                nFront = Math.Min(wall, (k + 1) / 2); nBack = Math.Min(wall, k - nFront);
                nSide = Math.Min(2, k - nFront - nBack);
                if (nSide > 0 && nFront > nBack) { nFront--; nSide = Math.Min(2, k - nFront - nBack); }
            }
            // off2 is the distance along b from the table centre to a side row of chairs.
            double off2 = Dd / 2 + gD / 2 - off;
            Action<int, double> row = delegate(int cnt, double side)
            {
                if (cnt <= 0) return;
                // Spacing is the table width divided by the count, capped at 600, and the row is
                // centred on the table. Three chairs on W 1600 get a step of 533.3 and offsets
                // −533, 0 and +533.
                double step = Math.Min(600, W / cnt);
                for (int i = 0; i < cnt; i++)
                {
                    double u = (i - (cnt - 1) / 2.0) * step;
                    AddChair(t, chair, outp, x0, y0,
                        cx + ux * u + bx * side * off2, cy + uy * u + by * side * off2,
                        bx * side, by * side);
                }
            };
            // side −1 places the front row toward −b and +1 the back row toward +b; each chair is
            // oriented along b·side, away from the table.
            row(nFront, -1);
            row(nBack, 1);
            // End chairs sit off3 along u from the centre, the first at the −u end and the second
            // at the +u end.
            double off3 = W / 2 + gD / 2 - off;
            if (nSide >= 1) AddChair(t, chair, outp, x0, y0,
                cx - ux * off3, cy - uy * off3, -ux, -uy);
            if (nSide >= 2) AddChair(t, chair, outp, x0, y0,
                cx + ux * off3, cy + uy * off3, ux, uy);
            return outp;
        }

        // thêm một ghế tại (px,py), quay theo hướng (vx,vy), không bám tường
        static void AddChair(PgFurn t, PgFurnItem chair, List<PgFurn> to,
            double x0, double y0, double px, double py, double vx, double vy)
        {
            // The direction becomes degrees minus 90, so (0,1) gives rotation 0 and (1,0) gives
            // −90; the next line normalises this into 0–359, giving 270.
            int a = (int)Math.Round(Math.Atan2(vy, vx) * 180 / Math.PI) - 90;
            a = ((a % 360) + 360) % 360;
            // The chair copies the template's fields, takes the table's cell and group, is
            // free-standing (Wall −1), and stores its position relative to the room origin.
            to.Add(new PgFurn {
                Type = chair.Type, Name = chair.Name, Label = chair.Label, Cell = t.Cell,
                File = chair.File, Block = chair.Block, State = chair.State, Props = chair.Props,
                W = chair.W, D = chair.D, Tpl = chair.Tpl, Wall = -1, Rot = a,
                U = px - x0, V = py - y0, Group = t.Group
            });
        }

        // đặt khối tại điểm (px,py): gần tường hơn snap ⇒ bám tường gần nhất
        public static void SnapAt(PgFurn f, double x0, double y0, double x1, double y1,
            double px, double py, double snap)
        {
            // Distances to the room edges, indexed 0 for y0, 1 for x1, 2 for y1 and 3 for x0; a
            // point outside the room gives negative values.
            double[] dist = { py - y0, x1 - px, y1 - py, px - x0 };
            int side = 0;
            // Strict less-than keeps the lower index on ties, so a point equally near y0 and x0
            // picks wall 0.
            for (int i = 1; i < 4; i++) if (dist[i] < dist[side]) side = i;
            // Either way U and V are offsets from (x0,y0) and only Wall differs; Place later
            // pushes a snapped piece flush to its wall. With snap 300, a point 200 from x1 gets
            // Wall 1.
            if (dist[side] <= snap) { f.Wall = side; f.U = px - x0; f.V = py - y0; }
            else { f.Wall = -1; f.U = px - x0; f.V = py - y0; }
        }

        // tâm, góc quay và cỡ chiếm chỗ của khối trong phòng (x0,y0)-(x1,y1);
        // khối bám tường ⇒ sát tường đó, luôn kẹp trong phòng
        public static void Place(PgFurn f, double x0, double y0, double x1, double y1,
            out double cx, out double cy, out int rot, out double fx, out double fy)
        {
            // Snapped pieces take a fixed rotation per wall and ignore Rot: wall 2 gives 0, wall 3
            // gives 90, wall 0 gives 180 and wall 1 gives 270. Free pieces normalise Rot into
            // 0–359, so −90 becomes 270.
            rot = f.Wall == 2 ? 0 : f.Wall == 3 ? 90 : f.Wall == 0 ? 180
                : f.Wall == 1 ? 270 : ((f.Rot % 360) + 360) % 360;
            // Only exactly 90 or 270 swaps width and depth; any other angle keeps the unrotated
            // footprint.
            bool right = (rot == 90 || rot == 270);
            fx = right ? f.D : f.W;
            fy = right ? f.W : f.D;
            cx = x0 + f.U; cy = y0 + f.V;
            // A snapped piece is moved flush only along the axis across its wall; the other
            // coordinate stays at U or V.
            switch (f.Wall)
            {
                case 0: cy = y0 + fy / 2; break;
                case 1: cx = x1 - fx / 2; break;
                case 2: cy = y1 - fy / 2; break;
                case 3: cx = x0 + fx / 2; break;
            }
            // The footprint is kept inside the room, and on an axis where the room is narrower the
            // piece is centred instead. With a room 0–3000, fx 1000 and cx 2800, the result is
            // 2500.
            cx = x1 - x0 >= fx ? Math.Max(x0 + fx / 2, Math.Min(x1 - fx / 2, cx)) : (x0 + x1) / 2;
            cy = y1 - y0 >= fy ? Math.Max(y0 + fy / 2, Math.Min(y1 - fy / 2, cy)) : (y0 + y1) / 2;
        }
    }
}
