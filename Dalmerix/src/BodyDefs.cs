/*
 * Supplies, for each of seven structural member type keys, a table of default numeric inputs and
 * the grouped field definitions for that member's input form. Def and Sch switch on the same seven
 * keys, cot, san, vach, lanhto, ovang, thang and be, and both return null for any other key,
 * including null. Every field key that Sch lists for a type has a default in Def for that type, so
 * a form built from Sch can be filled from Def. Some Def tables, such as cot and ovang, carry
 * extra keys that have no form field. Both methods build new objects on each call, so they share
 * no state and can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    /// <summary>
    /// Giá trị mặc định và nhóm trường nhập cho từng loại cấu kiện chi tiết
    /// (cột, sàn, vách, lanh tô, ô văng, thang, bể).
    /// </summary>
    public static class BodyDefs
    {
        /// <summary>
        /// Shorthand factory that passes key, label, unit and input-kind strings to the Fld
        /// constructor in that order. The defaults mm and num apply only when those arguments are
        /// left out, and every call in Sch passes all four explicitly.
        /// </summary>
        static Fld F(string k, string l, string u = "mm", string t = "num")
        {
            return new Fld(k, l, u, t);
        }

        /// <summary>Ghép cặp khóa / giá trị thành bảng số.</summary>
        static Dictionary<string, double> D(params object[] kv)
        {
            // A new dictionary is built on each call, so a caller may edit the returned defaults
            // without changing what the next Def call returns for the same type.
            Dictionary<string, double> d = new Dictionary<string, double>();
            for (int i = 0; i + 1 < kv.Length; i += 2)
                d[(string)kv[i]] = Convert.ToDouble(kv[i + 1]);
            // An empty argument list gives an empty dictionary, not null.
            return d;
        }

        /// <summary>Giá trị mặc định theo loại cấu kiện; loại lạ trả về null.</summary>
        public static Dictionary<string, double> Def(string type)
        {
            // Matching is exact and case-sensitive. A null type reaches default, because a C#
            // string switch compares with == and no case is null.
            switch (type)
            {
                case "cot":
                    // Lengths are in mm, as the form units show, and cotChan is a level in m. H1 =
                    // 0 and lz = 0 are the values the form labels describe as "same as the typical
                    // storey" and "automatic". nt = 1 gives a single storey. The keys kNoi, kKhe,
                    // sm, chan, hdChan, dCho, kS1, kS5, cTop, rau and hsTren have no field in
                    // Sch("cot").
                    return D("b", 220, "h", 300, "nt", 1, "H1", 0, "H", 3300, "hd", 400, "cotChan", 0d, "a", 25, "nB", 2, "nH", 3, "dM", 16, "top", 0, "dd", 6, "s1", 100, "s2", 200, "lz", 0, "moc", 0, "kNoi", 0, "kKhe", 10, "sm", 300, "chan", 0, "hdChan", 0, "dCho", 0, "kS1", 1, "kS5", 5, "cTop", 70, "rau", 0, "hsTren", 0);
                case "san":
                    // kieu 0 and lop 0 select the first option of each sel field in Sch: a slab
                    // supported on four edges, and top bars only over the supports. kM 0.25 is a
                    // ratio, which the form marks as a multiple of Ln rather than a length in mm.
                    // Every key here has a matching field in Sch("san").
                    return D("kieu", 0, "Lx", 3600, "Ly", 4200, "t", 100, "bd", 220, "hdam", 400, "a", 20, "neo", 900, "d1", 8, "s1", 200, "d2", 8, "s2", 200, "dm", 8, "sm", 200, "kM", 0.25, "dp", 6, "sp", 250, "lop", 0, "d3", 8, "s3", 200, "d4", 8, "s4", 200);
                case "vach":
                    // dv2, sv2, dt and st default to 0, which the form labels define as "same as
                    // the inner face" or "none". kNoi 0 is labelled as taking the lap length from
                    // TCVN. bien and cho are 1, so boundary elements and starter bars are switched
                    // on by default.
                    return D("L", 2000, "t", 200, "H", 3300, "hd", 400, "cotChan", 0d, "a", 20, "dv", 12, "sv", 200, "dn", 10, "sn", 200, "dc", 6, "ac", 400, "bien", 1, "lb", 400, "nbN", 6, "db", 16, "dbd", 8, "sbd", 150, "dv2", 0, "sv2", 0, "dt", 0, "st", 0, "ht", 1200, "hGM", 600, "aGM", 50, "tSH", 250, "hGo", 100, "moc", 200, "chan", 200, "dTop", 100, "kNoi", 0, "goc", 500, "cho", 1);
                case "lanhto":
                    // The keys here and the fields of Sch("lanhto") are the same twelve. dmoc 0
                    // leaves the single-leg hook tie option off.
                    return D("L", 1200, "g", 200, "b", 220, "h", 200, "a", 20, "n1", 2, "d1", 12, "n2", 2, "d2", 10, "dd", 6, "sd", 150, "dmoc", 0);
                case "ovang":
                    // Only L, B, t1, t2, bd, hd, a, d1, s1, neo, d2, s2, go, hg and bg appear in
                    // Sch("ovang"). The keys from goc onward have defaults but no form field. go 0
                    // leaves the outer-edge upstand option off.
                    return D("L", 1500, "B", 600, "t1", 100, "t2", 80, "bd", 220, "hd", 300, "a", 30, "d1", 8, "s1", 150, "neo", 600, "d2", 6, "s2", 200, "go", 0, "hg", 150, "bg", 80, "goc", 0, "hr", 0, "d3", 0, "s3", 200, "nd", 0, "ts", 140, "ngoai", 0, "vom", 0, "he", 0, "ov", 450, "hip1", 1, "hip2", 1, "tw", 150, "vong", 0);
                case "thang":
                    // loai 3 is one of the option values -1 to 6 that Sch offers for the stair
                    // kind. kieu, nb, nb2 and hb belong to the group that Sch labels as the old
                    // style, which is option value -1. nT 21 is odd, matching the form label that
                    // asks for an odd total step count.
                    return D("kieu", 0, "nb", 10, "nb2", 0, "khe", 100, "hb", 165, "bb", 270, "B", 1100, "t", 120, "Lcn", 1200, "a", 20, "d1", 10, "s1", 150, "dm", 8, "sm", 200, "kM", 0.25, "dp", 6, "sp", 250, "loai", 3, "quay", 0, "chieu", 0, "nT", 21, "Ht", 3600, "k90", 3, "k180", 5, "lw", 1600, "ld", 1600, "lt", 200, "Rn", 1200, "R0", 150, "goc", 330, "bac", 0, "gt", 110, "cn2", 1, "dc", 8, "sc", 200, "bd", 220, "hd", 350, "gd", 200, "nDb", 2, "dDb", 14, "nDt", 2, "dDt", 12, "dd", 6, "sd", 150, "ntru", 6, "dtru", 16, "dtd", 8, "stru", 150, "tb", 120, "nbac", 3, "db", 12);
                case "be":
                    // kieu 0 selects the first wall option in Sch, walls cast together with the
                    // floor and lid. nv 0 is the low end of the 0–2 partition range given by the
                    // form label, and L1, L2 and tv still carry defaults. nt 0 leaves the lid's
                    // upper layer off. cotNap is a level in m.
                    return D("kieu", 0, "L", 2400, "B", 1400, "H", 1500, "cotNap", 0d, "tw", 200, "tb", 200, "tc", 120, "ext", 100, "tl", 100, "a", 30, "nv", 0, "L1", 1200, "L2", 600, "tv", 150, "mh", 600, "d1", 12, "s1", 200, "d2", 12, "s2", 200, "d3", 12, "s3", 200, "d4", 10, "s4", 200, "d5", 10, "s5", 150, "nt", 0, "d6", 8, "s6", 200, "dg", 12, "ng", 2);
                // An unknown type gives null rather than an empty table, so callers must test the
                // result before reading keys.
                default:
                    return null;
            }
        }

        /// <summary>Nhóm trường nhập của form theo loại cấu kiện; loại lạ trả về null.</summary>
        public static Grp[] Sch(string type)
        {
            // Uses the same seven case-sensitive keys as Def, so each type accepted by one is
            // accepted by the other. Adding a member type means adding a case to both switches and
            // giving every new field key a default in Def.
            switch (type)
            {
                case "cot":
                    // Each Grp pairs a heading with its fields in display order. The input kinds
                    // used here are num, int, m, dia, sel and bool. The sel field gets its value
                    // and label arrays through Opt, and value 0 is listed first, which is the
                    // default Def gives for top.
                    return new Grp[]
                    {
                        new Grp("Tiết diện, chiều cao", new Fld[]
                        {
                            F("b", "Cạnh b (phương X)", "mm", "num"),
                            F("h", "Cạnh h (phương Y)", "mm", "num"),
                            F("hd", "Chiều cao dầm / sàn đỉnh cột", "mm", "num"),
                            F("a", "Lớp BT bảo vệ (tới mép đai)", "mm", "num")
                        }),
                        new Grp("Các tầng", new Fld[]
                        {
                            F("nt", "Số tầng cột đi qua", "tầng", "int"),
                            F("H1", "Chiều cao tầng 1 (0 = bằng tầng điển hình)", "mm", "num"),
                            F("H", "Chiều cao tầng điển hình (sàn đến sàn)", "mm", "num"),
                            F("cotChan", "Cốt chân cột tầng 1", "m", "m")
                        }),
                        new Grp("Thép dọc", new Fld[]
                        {
                            F("nB", "Số thanh cạnh b (kể cả góc)", "thanh", "int"),
                            F("nH", "Số thanh cạnh h (kể cả góc)", "thanh", "int"),
                            F("dM", "Ø thép dọc", "", "dia"),
                            F("top", "Đầu thép dọc tầng trên cùng", "", "sel").Opt(new double[] { 0, 1 },
                                new string[] { "Nối chồng lên tầng trên", "Bẻ neo vào dầm (mái)" })
                        }),
                        new Grp("Thép đai", new Fld[]
                        {
                            F("dd", "Ø đai", "", "dia"),
                            F("s1", "Bước đai vùng đầu cột, nút khung", "mm", "num"),
                            F("s2", "Bước đai giữa cột", "mm", "num"),
                            F("lz", "Vùng đai dày mỗi đầu (0 = tự động)", "mm", "num"),
                            F("moc", "Đai móc giữ thanh giữa", "", "bool")
                        })
                    };
                // The labels say Lx and Ly change meaning with kieu. With the cantilever option
                // they are the projection from the support axis and the length along the support.
                // The last group, holding neo, is headed as applying to that option only.
                case "san":
                    return new Grp[]
                    {
                        new Grp("Ô sàn", new Fld[]
                        {
                            F("kieu", "Kiểu sàn", "", "sel").Opt(new double[] { 0, 1, 2 },
                                new string[] { "Kê 4 cạnh (hai phương)", "Bản loại dầm (một phương)", "Công xôn / ban công" }),
                            F("Lx", "Nhịp X (trục đến trục) · công xôn: vươn ra từ trục gối", "mm", "num"),
                            F("Ly", "Nhịp Y (trục đến trục) · công xôn: dài dọc gối", "mm", "num"),
                            F("t", "Chiều dày sàn", "mm", "num"),
                            F("bd", "Bề rộng dầm quanh ô sàn", "mm", "num"),
                            F("hdam", "Chiều cao dầm (vẽ mặt cắt)", "mm", "num"),
                            F("a", "Lớp BT bảo vệ", "mm", "num")
                        }),
                        new Grp("Thép lớp dưới", new Fld[]
                        {
                            F("d1", "Ø thép phương X", "", "dia"),
                            F("s1", "Khoảng cách a", "mm", "num"),
                            F("d2", "Ø thép phương Y", "", "dia"),
                            F("s2", "Khoảng cách a", "mm", "num")
                        }),
                        new Grp("Thép lớp trên", new Fld[]
                        {
                            F("lop", "Thép lớp trên", "", "sel").Opt(new double[] { 0, 1 },
                                new string[] { "Thép mũ tại gối", "Lưới 2 lớp chạy suốt (không thép mũ)" }),
                            F("d3", "Lưới 2 lớp: Ø lớp trên phương X", "", "dia"),
                            F("s3", "Khoảng cách a", "mm", "num"),
                            F("d4", "Lưới 2 lớp: Ø lớp trên phương Y", "", "dia"),
                            F("s4", "Khoảng cách a", "mm", "num")
                        }),
                        new Grp("Thép mũ (lớp trên, tại gối)", new Fld[]
                        {
                            F("dm", "Ø thép mũ", "", "dia"),
                            F("sm", "Khoảng cách a", "mm", "num"),
                            F("kM", "Vươn ra từ mép dầm (× Ln)", "", "m"),
                            F("dp", "Ø thép phân bố dưới mũ", "", "dia"),
                            F("sp", "Khoảng cách a", "mm", "num")
                        }),
                        new Grp("Sàn công xôn (kiểu Công xôn)", new Fld[]
                        {
                            F("neo", "Neo thép chịu lực vào sàn trong (từ trục gối)", "mm", "num")
                        })
                    };
                // The basement group's heading reuses dv and sv for the inner-face vertical bars.
                // Its zero-means-inherit fields, dv2, sv2 and st, take their fallback from those
                // bars or from the outer face, as their labels state.
                case "vach":
                    return new Grp[]
                    {
                        new Grp("Kích thước", new Fld[]
                        {
                            F("L", "Chiều dài vách", "mm", "num"),
                            F("t", "Chiều dày vách", "mm", "num"),
                            F("H", "Chiều cao tầng", "mm", "num"),
                            F("hd", "Chiều cao dầm / sàn đỉnh vách", "mm", "num"),
                            F("cotChan", "Cốt chân vách", "m", "m"),
                            F("a", "Lớp BT bảo vệ", "mm", "num")
                        }),
                        new Grp("Thép thân vách (2 lớp)", new Fld[]
                        {
                            F("dv", "Ø thép đứng", "", "dia"),
                            F("sv", "Khoảng cách a", "mm", "num"),
                            F("dn", "Ø thép ngang", "", "dia"),
                            F("sn", "Khoảng cách a", "mm", "num"),
                            F("dc", "Ø thép móc (đai C)", "", "dia"),
                            F("ac", "Bước thép móc hai phương", "mm", "num")
                        }),
                        new Grp("Cấu kiện biên (hai đầu vách)", new Fld[]
                        {
                            F("bien", "Có cấu kiện biên", "", "bool"),
                            F("lb", "Chiều dài vùng biên", "mm", "num"),
                            F("nbN", "Số thanh dọc mỗi đầu", "thanh", "int"),
                            F("db", "Ø thép dọc biên", "", "dia"),
                            F("dbd", "Ø đai biên", "", "dia"),
                            F("sbd", "Bước đai biên", "mm", "num")
                        }),
                        new Grp("Vách tầng hầm theo mặt bằng (tệp dữ liệu nguon; thép đứng mặt trong = Ø đứng / a)", new Fld[]
                        {
                            F("dv2", "Ø thép đứng mặt ngoài (0 = như mặt trong)", "", "dia"),
                            F("sv2", "Khoảng cách a mặt ngoài (0 = như mặt trong)", "mm", "num"),
                            F("dt", "Ø thép tăng cường chân vách mặt ngoài (0 = không)", "", "dia"),
                            F("st", "Khoảng cách a (0 = như mặt ngoài)", "mm", "num"),
                            F("ht", "Tăng cường lên trên mặt sàn hầm", "mm", "num"),
                            F("cho", "Thép chờ trong dầm móng (nối chồng phía trên mạch ngừng)", "", "bool"),
                            F("kNoi", "Đoạn nối (bội số d, 0 = TCVN)", "d", "num"),
                            F("hGM", "Dầm móng sâu dưới mặt sàn hầm", "mm", "num"),
                            F("aGM", "Chân thép chờ cách đáy dầm móng", "mm", "num"),
                            F("tSH", "Sàn hầm dày (vẽ mặt cắt)", "mm", "num"),
                            F("hGo", "Gờ vách (mạch ngừng dưới / trên)", "mm", "num"),
                            F("dTop", "Đỉnh thép đứng dưới đỉnh dầm", "mm", "num"),
                            F("moc", "Móc đỉnh thép đứng", "mm", "num"),
                            F("chan", "Chân thép chờ", "mm", "num"),
                            F("goc", "Chân thanh góc vách", "mm", "num")
                        })
                    };
                // Five dimension fields, four longitudinal-bar fields and three tie fields. n1 and
                // n2 are integer bar counts, and the other fields are lengths in mm or bar
                // diameters.
                case "lanhto":
                    return new Grp[]
                    {
                        new Grp("Kích thước", new Fld[]
                        {
                            F("L", "Nhịp ô cửa (thông thủy)", "mm", "num"),
                            F("g", "Gối kê lên tường mỗi bên", "mm", "num"),
                            F("b", "Bề rộng (theo tường)", "mm", "num"),
                            F("h", "Chiều cao", "mm", "num"),
                            F("a", "Lớp BT bảo vệ", "mm", "num")
                        }),
                        new Grp("Thép dọc", new Fld[]
                        {
                            F("n1", "Số thanh dưới", "thanh", "int"),
                            F("d1", "Ø thép dưới", "", "dia"),
                            F("n2", "Số thanh trên", "thanh", "int"),
                            F("d2", "Ø thép trên", "", "dia")
                        }),
                        new Grp("Thép đai", new Fld[]
                        {
                            F("dd", "Ø đai", "", "dia"),
                            F("sd", "Khoảng cách đai", "mm", "num"),
                            F("dmoc", "Đai móc một nhánh ngang (lanh tô một lớp thép)", "", "bool")
                        })
                    };
                // Exposes only the support geometry, the main and distribution bars and the edge
                // upstand. t1 and t2 give the thickness at the fixed end and at the outer edge.
                case "ovang":
                    return new Grp[]
                    {
                        new Grp("Kích thước", new Fld[]
                        {
                            F("L", "Chiều dài dọc tường", "mm", "num"),
                            F("B", "Chiều vươn ra", "mm", "num"),
                            F("t1", "Dày tại ngàm", "mm", "num"),
                            F("t2", "Dày tại mép ngoài", "mm", "num"),
                            F("bd", "Bề rộng dầm / lanh tô đỡ", "mm", "num"),
                            F("hd", "Chiều cao dầm / lanh tô đỡ", "mm", "num"),
                            F("a", "Lớp BT bảo vệ", "mm", "num")
                        }),
                        new Grp("Cốt thép", new Fld[]
                        {
                            F("d1", "Ø thép chịu lực (lớp trên)", "", "dia"),
                            F("s1", "Khoảng cách a", "mm", "num"),
                            F("neo", "Đoạn neo vào dầm / sàn", "mm", "num"),
                            F("d2", "Ø thép phân bố", "", "dia"),
                            F("s2", "Khoảng cách a", "mm", "num")
                        }),
                        new Grp("Gờ mép ngoài", new Fld[]
                        {
                            F("go", "Có gờ", "", "bool"),
                            F("hg", "Chiều cao gờ (trên mặt ô văng)", "mm", "num"),
                            F("bg", "Dày gờ", "mm", "num")
                        })
                    };
                // The loai option values run from -1 to 6. The label array puts the old-style
                // label in front of StairP.Kinds, so label position 0 lines up with value -1. quay
                // and chieu take their labels directly from StairP.Turns and StairP.Dirs, with
                // values 0 and 1. The final group holds the keys labelled for loai set to the old
                // style.
                case "thang":
                    return new Grp[]
                    {
                        new Grp("Kiểu thang (như thang kiến trúc; KCTB lấy từ thang đã vẽ)", new Fld[]
                        {
                            F("loai", "Kiểu thang", "", "sel").Opt(new double[] { -1, 0, 1, 2, 3, 4, 5, 6 },
                                new string[] { "Kiểu cũ (nhập số bậc từng vế)" }.Concat(StairP.Kinds).ToArray()),
                            F("quay", "Chỗ quay", "", "sel").Opt(new double[] { 0, 1 }, StairP.Turns),
                            F("chieu", "Chiều quay", "", "sel").Opt(new double[] { 0, 1 }, StairP.Dirs)
                        }),
                        new Grp("Kích thước", new Fld[]
                        {
                            F("Ht", "Cao tầng (sàn → sàn)", "mm", "num"),
                            F("nT", "Tổng số bậc (lẻ)", "bậc", "int"),
                            F("bb", "Mặt bậc", "mm", "num"),
                            F("B", "Bề rộng vế", "mm", "num"),
                            F("Lcn", "Chiếu nghỉ (sâu) · kiểu cũ: chiếu nghỉ đầu vế, 0 = không", "mm", "num"),
                            F("khe", "Giếng thang (khe giữa hai vế)", "mm", "num")
                        }),
                        new Grp("Bậc quạt, quanh thang máy, thang tròn", new Fld[]
                        {
                            F("k90", "Số bậc quạt góc 90°", "bậc", "int"),
                            F("k180", "Số bậc quạt quay 180°", "bậc", "int"),
                            F("lw", "Lòng giếng thang máy rộng", "mm", "num"),
                            F("ld", "Lòng giếng thang máy sâu", "mm", "num"),
                            F("lt", "Tường giếng thang máy", "mm", "num"),
                            F("Rn", "Thang tròn: bán kính ngoài", "mm", "num"),
                            F("R0", "Thang tròn: bán kính trụ", "mm", "num"),
                            F("goc", "Thang tròn: góc quay", "°", "num")
                        }),
                        new Grp("Bản thang, chiếu nghỉ", new Fld[]
                        {
                            F("t", "Chiều dày bản thang, chiếu nghỉ", "mm", "num"),
                            F("a", "Lớp BT bảo vệ", "mm", "num"),
                            F("bac", "Bậc", "", "sel").Opt(new double[] { 0, 1 },
                                new string[] { "Xây gạch trên bản", "BTCT liền bản" }),
                            F("gt", "Gối bản lên tường bao (0 = mép tự do)", "mm", "num"),
                            F("cn2", "Chiếu nghỉ có lưới thép lớp trên", "", "bool")
                        }),
                        new Grp("Cốt thép", new Fld[]
                        {
                            F("d1", "Ø thép chịu lực (lớp dưới)", "", "dia"),
                            F("s1", "Khoảng cách a", "mm", "num"),
                            F("dm", "Ø thép mũ hai đầu vế", "", "dia"),
                            F("sm", "Khoảng cách a", "mm", "num"),
                            F("kM", "Mũ vươn vào vế (× chiều dài vế)", "", "m"),
                            F("dp", "Ø thép phân bố", "", "dia"),
                            F("sp", "Khoảng cách a", "mm", "num"),
                            F("dc", "Ø thép chiếu nghỉ (2 phương)", "", "dia"),
                            F("sc", "Khoảng cách a", "mm", "num")
                        }),
                        new Grp("Dầm chiếu nghỉ DCN (bề rộng, cao: cả dầm chiếu tới vẽ kèm)", new Fld[]
                        {
                            F("bd", "Bề rộng dầm", "mm", "num"),
                            F("hd", "Chiều cao dầm (gồm bản)", "mm", "num"),
                            F("gd", "Gối dầm vào tường / cột mỗi đầu", "mm", "num"),
                            F("nDb", "Số thanh dưới", "thanh", "int"),
                            F("dDb", "Ø thép dưới", "", "dia"),
                            F("nDt", "Số thanh trên", "thanh", "int"),
                            F("dDt", "Ø thép trên", "", "dia"),
                            F("dd", "Ø đai", "", "dia"),
                            F("sd", "Bước đai", "mm", "num")
                        }),
                        new Grp("Thang tròn: trụ giữa, bậc công xôn", new Fld[]
                        {
                            F("ntru", "Số thanh dọc trụ", "thanh", "int"),
                            F("dtru", "Ø thép dọc trụ", "", "dia"),
                            F("dtd", "Ø đai tròn trụ", "", "dia"),
                            F("stru", "Bước đai trụ", "mm", "num"),
                            F("tb", "Bậc dày", "mm", "num"),
                            F("nbac", "Số thanh lớp trên mỗi bậc", "thanh", "int"),
                            F("db", "Ø thép lớp trên bậc", "", "dia")
                        }),
                        new Grp("Kiểu cũ (Kiểu thang = Kiểu cũ)", new Fld[]
                        {
                            F("kieu", "Kiểu", "", "sel").Opt(new double[] { 0, 1 },
                                new string[] { "Một vế thẳng", "Hai vế chữ U (chiếu nghỉ giữa)" }),
                            F("nb", "Số bậc vế 1 (bậc đứng)", "bậc", "int"),
                            F("nb2", "Số bậc vế 2 (0 = bằng vế 1)", "bậc", "int"),
                            F("hb", "Chiều cao bậc", "mm", "num")
                        })
                    };
                // nt switches the lid's upper layer, and d6 and s6 describe that layer. mh 0 is
                // labelled as no manhole, while dg and ng set the bars added along each edge of
                // the opening.
                case "be":
                    return new Grp[]
                    {
                        new Grp("Kiểu bể, kích thước lòng", new Fld[]
                        {
                            F("kieu", "Kết cấu thành bể", "", "sel").Opt(new double[] { 0, 1 },
                                new string[] { "Thành BTCT đổ liền đáy, nắp", "Thành xây gạch (đáy + nắp BTCT)" }),
                            F("L", "Chiều dài lòng bể", "mm", "num"),
                            F("B", "Chiều rộng lòng bể", "mm", "num"),
                            F("H", "Chiều cao lòng (mặt đáy → đáy nắp)", "mm", "num"),
                            F("cotNap", "Cốt mặt nắp bể", "m", "m")
                        }),
                        new Grp("Chiều dày", new Fld[]
                        {
                            F("tw", "Thành bể dày", "mm", "num"),
                            F("tb", "Đáy bể dày", "mm", "num"),
                            F("tc", "Nắp bể dày", "mm", "num"),
                            F("ext", "Đáy mở rộng ra ngoài thành", "mm", "num"),
                            F("tl", "Bê tông lót dày", "mm", "num"),
                            F("a", "Lớp BT bảo vệ", "mm", "num")
                        }),
                        new Grp("Vách ngăn, lỗ thăm", new Fld[]
                        {
                            F("nv", "Số vách ngăn (0–2)", "vách", "int"),
                            F("L1", "Lòng ngăn 1 (theo chiều dài)", "mm", "num"),
                            F("L2", "Lòng ngăn 2 (khi có 2 vách)", "mm", "num"),
                            F("tv", "Vách ngăn dày", "mm", "num"),
                            F("mh", "Cạnh lỗ thăm vuông, mỗi ngăn 1 lỗ (0 = không)", "mm", "num")
                        }),
                        new Grp("Thép đáy bể", new Fld[]
                        {
                            F("d1", "Ø lớp dưới (2 phương)", "", "dia"),
                            F("s1", "Khoảng cách a", "mm", "num"),
                            F("d2", "Ø lớp trên (2 phương)", "", "dia"),
                            F("s2", "Khoảng cách a", "mm", "num")
                        }),
                        new Grp("Thép thành, vách ngăn BTCT (2 lớp)", new Fld[]
                        {
                            F("d3", "Ø thép đứng", "", "dia"),
                            F("s3", "Khoảng cách a", "mm", "num"),
                            F("d4", "Ø thép ngang (vòng kín)", "", "dia"),
                            F("s4", "Khoảng cách a", "mm", "num")
                        }),
                        new Grp("Thép nắp bể", new Fld[]
                        {
                            F("d5", "Ø lớp dưới (2 phương)", "", "dia"),
                            F("s5", "Khoảng cách a", "mm", "num"),
                            F("nt", "Có lớp thép trên", "", "bool"),
                            F("d6", "Ø lớp trên", "", "dia"),
                            F("s6", "Khoảng cách a", "mm", "num"),
                            F("dg", "Ø thép gia cường lỗ thăm", "", "dia"),
                            F("ng", "Số thanh gia cường mỗi cạnh lỗ", "thanh", "int")
                        })
                    };
                // Any other type gives null, the same as in Def.
                default:
                    return null;
            }
        }
    }
}
