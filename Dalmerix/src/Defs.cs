/*
 * Holds the parameter catalogue for every member type: default numeric and text parameters, the
 * grouped field schemas that dialogs are built from, project-wide drawing settings, and labels and
 * symbol prefixes. Def, DefT and Sch work the same way. Def and Sch first ask BodyDefs and return
 * its answer when it is not null. Otherwise they switch on the type code, and any code not matched
 * falls to the pile-cap entry. The classification helpers read the three static type arrays, and
 * PartTypes chooses among them from Ctx.Body and a beam flag. Field keys in a schema name entries
 * of the Def, DefT or Project dictionaries, so a renamed key must change in both places.
 */
using System;
using System.Collections.Generic;

namespace TorvoLia
{
    /// <summary>Bộ tham số tất cả loại cấu kiện: giá trị mặc định + mẫu đặt nhanh + nhãn hiển thị.</summary>
    public static class Defs
    {
        // ---------------- nhóm loại cấu kiện
        public static bool IsBeam(string t) { return t == "dam"; }
        /// <summary>
        /// Array.IndexOf does a linear search over BodyTypes. An unknown or null code finds no
        /// match and returns -1, so the result is false.
        /// </summary>
        public static bool IsBody(string t) { return Array.IndexOf(BodyTypes, t) >= 0; }
        /// <summary>
        /// Uses the same lookup as IsBody, but against FoundationTypes. "giang" and "cocbt" count
        /// as foundations here, because both are listed in that array.
        /// </summary>
        public static bool IsFoundation(string t) { return Array.IndexOf(FoundationTypes, t) >= 0; }
        /// <summary>
        /// True for "dam" and for every body type, and false for all foundation types. The linear
        /// foundation members "bang" and "giang" therefore have no d.
        /// </summary>
        public static bool UsesD(string t) { return IsBeam(t) || IsBody(t); } // có khái niệm bề rộng d
        /// <summary>Danh sách loại đang lập trong khu vực hiện tại: thân, dầm hoặc móng.</summary>
        public static string[] PartTypes(bool beams)
        {
            // Ctx.Body is checked before the beams flag, so in a body area the flag is ignored and
            // BodyTypes comes back even when beams is true. The arrays returned are the shared
            // static ones, not copies, so callers must not write into them.
            if (Ctx.Body) return BodyTypes;
            // Outside a body area, true gives the one-element beam list and false gives the five
            // foundation codes.
            return beams ? BeamTypes : FoundationTypes;
        }

        // --- tham số dạng chuỗi theo loại cấu kiện
        public static Dictionary<string, string> DefT(string type)
        {
            // Holds text parameters kept apart from the numeric ones in Def. Each call builds a
            // new dictionary, so a caller can edit its copy without changing later defaults.
            switch (type)
            {
                // The spans string "4200 3600 4200" lists three axis-to-axis spans separated by
                // spaces, which means four supports over 12000 mm in total. Every other key starts
                // empty. The matching schema group says an empty value means the value is computed
                // rather than taken from the design drawing.
                case "dam": return new Dictionary<string, string>
                {
                    {"spans","4200 3600 4200"}, {"truc",""}, {"cotgoi",""}, {"them",""}, {"daigoi",""}, {"goidam",""},
                    {"hsp",""}, {"daigc",""}, {"botsp",""}, {"hadinh",""}, {"vaibo",""}, {"dcat",""}
                };
                // Column text keys all start empty. Def and Sch for "cot" come from BodyDefs, so
                // this dictionary is the only column data held here.
                case "cot": return new Dictionary<string, string>
                {
                    {"tang",""},
                    {"giang",""},
                    {"cho",""},
                    {"nhom",""},
                    {"nhomCho",""}
                };
                // Slabs and walls (this line and the next) carry a single text key, "nguon", which
                // starts empty.
                case "san": return new Dictionary<string, string> { { "nguon", "" } };
                case "vach": return new Dictionary<string, string> { { "nguon", "" } };
                // Foundation types, "giang" and any unknown code get an empty dictionary, so
                // callers cannot assume a text key exists for them.
                default: return new Dictionary<string, string>();
            }
        }
        /// <summary>Cấu kiện kéo dài theo chiều dài nhập (móng băng, giằng, vách, lanh tô, ô văng).</summary>
        public static bool IsLinear(string t) { return t == "bang" || t == "giang" || t == "vach" || t == "lanhto" || t == "ovang"; }
        /// <summary>Cấu kiện dạng tấm (sàn).</summary>
        public static bool IsPanel(string t) { return t == "san"; }

        /// <summary>Tham số cấu kiện đang lập (bắt đầu từ mặc định của loại).</summary>
        public static Dictionary<string, double> Def(string type)
        {
            // Body types are looked up in BodyDefs first. A non-null result is returned as it is,
            // and the switch below is never reached.
            Dictionary<string, double> bd = BodyDefs.Def(type);
            // Only a null result from BodyDefs lets the built-in defaults apply.
            if (bd != null) return bd;
            // Every case builds a fresh dictionary on each call, so edits to one member's
            // parameters never leak into the defaults.
            switch (type)
            {
                // Beam sizes are in mm. The exceptions are cotDinh, an elevation in metres, and kG
                // and kN, which are fractions of the clear span Ln. For example, kG 0.25 on an Ln
                // of 4000 mm gives a support top bar reaching 1000 mm each side, and kN 0.75 gives
                // a 3000 mm span bar. A value of 0 for neo, ctren or daiGia means automatic or
                // none, as the inline notes say.
                case "dam": return new Dictionary<string, double>
                {
                    // b,h,hs,bc,hcot,cL,cR + cao độ (cotDinh: cốt mặt trên dầm) + 2 lớp thép
                    {"b",220}, {"h",400}, {"hs",100}, {"bc",220}, {"hcot",220}, {"cL",0}, {"cR",0},
                    {"cotDinh",3.3},
                    {"nTop",2}, {"dTop",16},      // thép chủ trên (chạy suốt)
                    {"nBot",2}, {"dBot",18},      // thép chủ dưới (chạy suốt)
                    {"nG1",1}, {"dG1",16}, {"kG",0.25},   // thép mũ gối vươn ra kG×Ln mỗi bên
                    {"nN1",1}, {"dN1",16}, {"kN",0.75},   // thép gia cường nhịp
                    {"nGia",0}, {"dGia",12}, {"daiGia",0},// thép giá + đai móc giữ (daiGia = bước, 0 = không)
                    {"neo",0},                    // đoạn bẻ neo đầu thép vào cột biên (0 = theo TCVN)
                    {"dd",6}, {"s1",100}, {"s2",200}, {"nh",2}, // đai
                    {"vt",0}, {"lTop",1}, {"lBot",1},           // vt: 0 tự động, 1 giữa, 2 biên; lớp thép trên/dưới
                    {"keoL",0}, {"keoR",0},                     // thép chủ trên đầu: kéo thẳng từ mép gối vào sàn, mm (0 = bẻ neo trong gối)
                    {"botNeo",0}, {"ctren",0}                   // thép dưới theo nhịp neo vào gối (×d); lớp BT mặt trên (0 = tự tính)
                };
                // Tie-beam defaults mix units. L, b, h, tru and the bar sizes are in mm, while
                // cotDinh and cotDat are elevations in metres. With kd at 0 and L at 4000, the
                // dense stirrup zone is L/4 = 1000 mm at each end. goiG takes only 0–3, matching
                // the four options in its schema.
                case "giang": return new Dictionary<string, double>
                {
                    {"L",4000}, {"b",220}, {"h",300}, {"tru",150}, {"cotDinh",-0.05}, {"cotDat",-0.45},
                    {"lot",1}, { "n1",2}, {"d1",16}, {"n2",2}, {"d2",16}, {"nG",0}, {"dG",12}, {"neo",0},
                    {"dd",6}, {"s1",100}, {"s2",200},
                    {"kd",0},                                  // vùng đai dày mỗi đầu giằng, mm (0 = L/4)
                    {"goiG",0}                                 // đầu gối lên giằng khác: 0 không, 1 trái, 2 phải, 3 cả hai
                };
                // Precast pile defaults. D, lMui and the spacings are in mm, while Lc is in metres
                // (the schema gives its unit as "m"), so 12 means a 12 m pile made of nDoan = 2
                // segments. nMain stays at 4 or 8 because its schema field is a selection with
                // only those two values.
                case "cocbt": return new Dictionary<string, double>
                {
                    {"D",300}, {"Lc",12}, {"nDoan",2}, {"lMui",450},
                    {"nMain",4}, {"dM",16}, {"dd",6}, {"s1",50}, {"s2",150}, {"ldc",1000},
                    {"dL",6}, {"aL",50}, {"nL",3}, {"dMui",20}, {"tBM",8}, {"hBM",100}
                };
                // Pad footing defaults. h = 500 is the depth at the column and h1 = 300 the depth
                // at the edge, so the sloped top drops 200 mm, with the slope starting dv = 50 mm
                // from the column. cotDay, cotDat and cotCo are elevations in metres. top = 0
                // means the top mesh is off by default, unlike the pile cap below.
                case "don": return new Dictionary<string, double>
                {
                    {"A",2000}, {"B",1800}, {"h",500}, {"h1",300}, {"dv",50},
                    {"bc",300}, {"hc",300}, {"ex",0}, {"ey",0},
                    {"cotDay",-1.5}, {"cotDat",-0.45}, {"cotCo",-0.05},
                    {"d1",12}, {"s1",150}, {"d2",12}, {"s2",150}, {"moc",150},
                    {"top",0}, {"d3",10}, {"s3",200}, {"mocT",150},
                    {"nX",3}, {"nY",3}, {"dc",16}, {"chan",250}, {"dd",8}, {"sd",200}
                };
                // Strip footing defaults. The slab is 250 mm thick at its edge (h1) and 350 mm at
                // the rib (h2). The rib is bs = 400 mm wide and H = 900 mm high, centred when es
                // is 0, and the strip runs ext = 800 mm past the axis. L is used only before the
                // member is placed, as the schema label notes.
                case "bang": return new Dictionary<string, double>
                {
                    {"L",12000}, {"B",1600}, {"h1",250}, {"h2",350}, {"bs",400}, {"es",0}, {"H",900}, {"ext",800},
                    {"cotDay",-1.5}, {"cotDat",-0.45},
                    {"d1",12}, {"s1",150}, {"moc",120},
                    {"d2",10}, {"s2",200},
                    {"n3",4}, {"d3",20}, {"n4",4}, {"d4",20}, {"nG",2}, {"dG",12}, {"neo",0}, {"dd",8}, {"sd",150}, {"nh",2}
                };
                // This branch catches "coc" and also any code not matched above, so an unknown
                // type gets pile-cap parameters rather than an error. With pat 0, the grid nx × ny
                // = 2 × 2 gives 4 piles at 900 mm spacing each way. Elevations are in metres, and
                // Lc is a pile length in metres. The second-column block (c2 …) stays inactive
                // while c2 is 0.
                default: return new Dictionary<string, double>
                {
                    // móng cọc
                    {"A",1500}, {"B",1500}, {"H",800},             // đài
                    {"pat",0}, {"nx",2}, {"ny",2},                  // bố trí cọc (pat 0 lưới, 1 tam giác, 2 năm cọc)
                    {"sx",900}, {"sy",900},                         // khoảng cách cọc
                    {"Dc",300}, {"shape",0}, {"Lc",12}, {"ngam",100}, {"dap",400}, // cọc: cạnh/φ, hình dạng (0 vuông, 1 tròn), dài, ngàm, đập đầu
                    {"bc",300}, {"hc",300}, {"ex",0}, {"ey",0},     // cổ móng + lệch tâm
                    {"cotDay",-1.8}, {"cotDat",-0.45}, {"cotCo",-0.05},
                    {"aDay",150}, {"d1",16}, {"s1",150}, {"d2",16}, {"s2",150}, {"moc",300}, // lưới đáy
                    {"top",1}, {"d3",12}, {"s3",200}, {"mocT",150},  // lưới trên (mặc định có)
                    {"nS",0},{"dS",12},                              // thép cấu tạo mặt bên
                    {"nX",3}, {"nY",3}, {"dc",18}, {"chan",300}, {"dd",8}, {"sd",200}, {"vx",0}, {"vy",0}, {"hsan",0}, // cổ + thép chờ cột; vx/vy vát góc đài phía +Y (0 = không); hsan dày sàn liền trên đài (0 = không)
                    {"kKhe",0},  // thép chờ: khe giữa 2 đợt nối, × d (0 = so le 1.3·Llap)
                    {"hCho",0},  // thép chờ: đoạn thẳng trên cốt đỉnh cổ trước nối (0 = nối ngay trên cổ)
                    // cột thứ hai trong đài
                    {"c2",0}, {"bc2",250}, {"hc2",500}, {"ex2",0}, {"ey2",0}, {"rot2",0},
                    {"nX2",2}, {"nY2",3}, {"dc2",20}
                };
            }
        }

        // ---------------- khai báo trường nhập
        private static Fld F(string k, string l, string u = "mm", string t = "num") { return new Fld(k, l, u, t); }

        /// <summary>Nhóm khai báo cho hộp thoại cấu kiện đang lập.</summary>
        public static Grp[] Sch(string type)
        {
            // Mirrors Def: the body-type schemas come from BodyDefs, and any non-null answer is
            // returned as it is.
            Grp[] body = BodyDefs.Sch(type);
            // A null result means the type is a beam or foundation type, or unknown, and the
            // built-in schemas apply.
            if (body != null) return body;
            // Each Grp takes a title followed by its fields. F builds a field from a key, a label,
            // a unit (default "mm") and an input kind such as num, int, dia, sel, m, bool, txt,
            // spans or dir. Opt pairs an array of values with an array of labels of the same
            // length.
            switch (type)
            {
                // The beam schema has five groups. The numeric keys match Def("dam"), and the
                // "spans" and "txt" keys match DefT("dam").
                case "dam":
                    // The vt selection offers 0, 1 and 2, and nh offers 1, 2 and 4, so the
                    // defaults vt 0 and nh 2 are both valid choices. The "txt" fields in the last
                    // group hold free-form lists whose formats are given only by the examples in
                    // their labels. Leaving one empty keeps the automatic behaviour.
                    return new Grp[] {
                        new Grp("Tiết diện, nhịp", F("b", "Bề rộng dầm b", "mm", "num"), F("h", "Chiều cao dầm h", "mm", "num"),
                                F("hs", "Dày sàn (0 = không sàn)", "mm", "num"),
                                F("vt", "Vị trí dầm", "", "sel").Opt(new double[] { 0, 1, 2 }, new string[] { "Tự động theo mặt bằng", "Dầm giữa (sàn 2 bên)", "Dầm biên (sàn 1 bên)" }),
                                F("spans", "Các nhịp dầm (tính từ trục đến trục)", "", "spans"),
                                F("bc", "Bề rộng cột theo phương dầm", "mm", "num"), F("hcot", "Cạnh cột còn lại (vẽ mặt bằng)", "mm", "num"),
                                F("cL", "Công xôn trái (từ trục)", "mm", "num"), F("cR", "Công xôn phải (từ trục)", "mm", "num"),
                                F("cotDinh", "Cốt đỉnh dầm", "m", "m")),
                        new Grp("Thép chủ chạy suốt", F("nTop", "Số thanh trên", "thanh", "int"), F("dTop", "Ø thép trên", "", "dia"),
                                F("lTop", "Bố trí thép trên", "", "sel").Opt(new double[] { 1, 2 }, new string[] { "1 lớp", "2 lớp" }),
                                F("nBot", "Số thanh dưới", "thanh", "int"), F("dBot", "Ø thép dưới", "", "dia"),
                                F("lBot", "Bố trí thép dưới", "", "sel").Opt(new double[] { 1, 2 }, new string[] { "1 lớp", "2 lớp" }),
                                F("neo", "Đoạn bẻ neo vào cột biên (0 = theo TCVN)", "mm", "num")),
                        new Grp("Thép gia cường", F("nG1", "Mũ gối: số thanh", "thanh", "int"), F("dG1", "Mũ gối: Ø", "", "dia"),
                                F("kG", "Mũ gối vươn ra (× Ln)", "", "m"),
                                F("nN1", "Gia cường nhịp: số thanh", "thanh", "int"), F("dN1", "Gia cường nhịp: Ø", "", "dia"),
                                F("kN", "Gia cường nhịp dài (× Ln)", "", "m"),
                                F("nGia", "Thép giá (tổng)", "thanh", "int"), F("dGia", "Ø thép giá", "", "dia"),
                                F("daiGia", "Đai móc giữ thép giá: bước (0 = không)", "mm", "num")),
                        new Grp("Thép đai", F("dd", "Ø đai", "", "dia"), F("s1", "Khoảng cách đai vùng gối (Ln/4)", "mm", "num"),
                                F("s2", "Khoảng cách đai giữa nhịp", "mm", "num"),
                                F("nh", "Số nhánh đai", "", "sel").Opt(new double[] { 1, 2, 4 }, new string[] { "1 nhánh (đai móc, dầm 1 thanh trên / dưới)", "2 nhánh", "4 nhánh" }),
                                F("ctren", "Lớp BT bảo vệ mặt trên (tới mép đai; 0 = tự tính — thép sàn, dầm phụ đặt trên thép dầm)", "mm", "num")),
                        new Grp("Khai báo theo bản vẽ thiết kế (để trống = tự tính)",
                                F("truc", "Tên các trục gối, từ trái sang (vd D E F; trống = 1, 2, 3…)", "", "txt"),
                                F("cotgoi", "Cột tại các gối: trái/phải tính từ trục, mỗi gối một cặp (vd 0/800 290/610 800/0)", "", "txt"),
                                F("them", "Thép bổ sung theo vị trí, tọa độ tính từ trục đầu (vd T1x20:120:2550 B2x22:650:5730:2) — có khai báo thì bỏ qua mũ gối, gia cường nhịp", "", "txt"),
                                F("daigoi", "Vùng đai dày từng nhịp: trái/phải, thêm @bước nếu khác s1 (vd 1350/1350 1050@100/1050)", "", "txt"),
                                F("goidam", "Gối là dầm (dầm phụ gác lên dầm chính): chiều cao dầm đỡ tại từng gối, 0 = cột (vd 500 0 0)", "", "txt"),
                                F("keoL", "Thép chủ trên đầu trái kéo thẳng qua gối vào sàn, tính từ mép ngoài gối (công-xôn ngàm vào dầm biên; 0 = bẻ neo trong gối)", "mm", "num"),
                                F("keoR", "Thép chủ trên đầu phải kéo thẳng qua gối vào sàn, tính từ mép ngoài gối (0 = bẻ neo trong gối)", "mm", "num"),
                                F("daigc", "Đai gia cường tại dầm phụ / trụ gác lên: tâm/bề rộng/số đai mỗi bên[/tên], tọa độ từ trục đầu (vd 3503/220/5/D5-P1)", "", "txt"),
                                F("botsp", "Thép chủ dưới từng nhịp: số thanh x Ø mỗi nhịp (vd 3x16 3x20 3x20 3x16) — có khai báo thì thép dưới cắt theo nhịp", "", "txt"),
                                F("botNeo", "Thép dưới theo nhịp neo thẳng vào gối (× d; 0 = qua hết gối rồi bẻ neo) — giằng móng qua đài: 40", "mm", "num"),
                                F("hadinh", "Đỉnh dầm hạ cục bộ (sàn WC, lô gia hạ cốt): x đầu/x cuối/độ hạ[/đoạn uốn thép trên], tọa độ từ trục đầu; x ngoài đầu dầm = tới đầu dầm (vd 3495/7100/50/210)", "", "txt"),
                                F("vaibo", "Thép vai bò (thép treo chữ V dưới dầm phụ gác lên): tâm/bề rộng dầm phụ/số thanh x Ø[/đoạn ngang trên][/đoạn xiên đo ngang], tọa độ từ trục đầu (vd 2395/210/2x16/300/192)", "", "txt"),
                                F("dcat", "Dầm phụ / dầm giao cắt ngang dầm: vẽ mặt cắt (gạch) trên khai triển — tâm/bề rộng/chiều cao[/hạ đỉnh], tọa độ từ trục đầu (vd 0/210/400 3390/210/400); trống = không vẽ", "", "txt")
                                ),
                    };
                // The tie-beam schema exposes every key in Def("giang"), including lot as a
                // boolean and goiG as a four-way selection.
                case "giang":
                    // kd and neo use 0 as "automatic" (L/4 and the TCVN value respectively), so 0
                    // is a meaningful entry here, not an absent one.
                    return new Grp[] {
                        new Grp("Kích thước", F("b", "Bề rộng b", "mm", "num"), F("h", "Chiều cao h", "mm", "num"),
                                F("L", "Chiều dài L (khi chưa đặt)", "mm", "num"),
                                F("tru", "Trừ mỗi đầu khi đặt (nửa cổ cột)", "mm", "num")),
                        new Grp("Cao độ", F("cotDinh", "Cốt đỉnh giằng", "m", "m"),
                                F("cotDat", "Cốt mặt đất tự nhiên", "m", "m"), F("lot", "Có bê tông lót", "", "bool")),
                        new Grp("Thép dọc", F("n1", "Số thanh trên", "thanh", "int"), F("d1", "Ø thép trên", "", "dia"),
                                F("n2", "Số thanh dưới", "thanh", "int"), F("d2", "Ø thép dưới", "", "dia"),
                                F("nG", "Số thanh giá (tổng)", "thanh", "int"), F("dG", "Ø thép giá", "", "dia"),
                                F("neo", "Neo vào cổ móng mỗi đầu (0 = theo TCVN)", "mm", "num"),
                                F("goiG", "Đầu gối lên giằng khác (thép bẻ móc neo trong giằng đỡ)", "", "sel").Opt(new double[] { 0, 1, 2, 3 }, new string[] { "Không (gối cổ móng / đài)", "Đầu trái", "Đầu phải", "Cả hai đầu" })),
                        new Grp("Thép đai", F("dd", "Ø đai", "", "dia"), F("s1", "Khoảng cách đai vùng gối", "mm", "num"),
                                F("s2", "Khoảng cách đai giữa nhịp", "mm", "num"), F("kd", "Vùng đai dày mỗi đầu (0 = L/4)", "mm", "num")),
                    };
                // The precast pile schema puts Lc in metres ("m") and every other length in mm.
                case "cocbt":
                    // nMain is a selection limited to 4 or 8 bars, so the longitudinal bar count
                    // cannot be typed freely.
                    return new Grp[] {
                        new Grp("Cọc", F("D", "Cạnh cọc D", "mm", "num"), F("Lc", "Chiều dài cọc", "m", "m"),
                                F("nDoan", "Số đoạn cọc", "đoạn", "int"), F("lMui", "Chiều dài mũi cọc", "mm", "num")),
                        new Grp("Thép dọc", F("nMain", "Số thanh thép dọc", "", "sel").Opt(new double[] { 4, 8 }, new string[] { "4 thanh", "8 thanh" }), F("dM", "Ø thép dọc", "", "dia")),
                        new Grp("Thép đai", F("dd", "Ø đai", "", "dia"), F("s1", "Khoảng cách đai vùng đầu cọc", "mm", "num"),
                                F("s2", "Khoảng cách đai giữa đoạn", "mm", "num"), F("ldc", "Vùng đai dày mỗi đầu", "mm", "num")),
                        new Grp("Lưới thép đầu cọc", F("dL", "Ø thép lưới", "", "dia"), F("aL", "Khoảng cách a", "mm", "num"), F("nL", "Số lớp lưới mỗi đầu", "lớp", "int")),
                        new Grp("Mũi cọc, nối cọc", F("dMui", "Ø thép mũi cọc", "", "dia"), F("tBM", "Dày bản mã", "mm", "num"), F("hBM", "Cao bản mã", "mm", "num")),
                    };
                // The pad footing schema covers all keys of Def("don"). "top" is shown as a
                // boolean, so the stored default of 0 appears unchecked.
                case "don":
                    // Footing size is split from the column position. ex and ey move the column
                    // from the pad centre, with + meaning right and up as the labels state.
                    return new Grp[] {
                        new Grp("Kích thước đế móng", F("A", "Cạnh A (phương X)", "mm", "num"), F("B", "Cạnh B (phương Y)", "mm", "num"),
                                F("h", "Chiều cao đế tại cổ h", "mm", "num"), F("h1", "Chiều cao mép đế h1", "mm", "num"),
                                F("dv", "Mép vát cách cổ móng", "mm", "num")),
                        new Grp("Cổ móng, lệch tâm", F("bc", "Cạnh cổ bc (X)", "mm", "num"), F("hc", "Cạnh cổ hc (Y)", "mm", "num"),
                                F("ex", "Lệch tâm cổ theo X (+ sang phải)", "mm", "num"), F("ey", "Lệch tâm cổ theo Y (+ lên trên)", "mm", "num")),
                        new Grp("Cao độ", F("cotDay", "Cốt đáy móng", "m", "m"), F("cotDat", "Cốt mặt đất tự nhiên", "m", "m"),
                                F("cotCo", "Cốt đỉnh cổ móng", "m", "m")),
                        new Grp("Lưới thép đáy", F("d1", "Ø thép phương X", "", "dia"), F("s1", "Khoảng cách a", "mm", "num"),
                                F("d2", "Ø thép phương Y", "", "dia"), F("s2", "Khoảng cách a", "mm", "num"), F("moc", "Đoạn bẻ móc lên", "mm", "num")),
                        new Grp("Lưới thép trên", F("top", "Có lưới thép trên", "", "bool"), F("d3", "Ø thép", "", "dia"),
                                F("s3", "Khoảng cách a", "mm", "num"), F("mocT", "Đoạn bẻ móc xuống", "mm", "num")),
                        new Grp("Thép cổ móng", F("nX", "Số thanh cạnh bc", "thanh", "int"), F("nY", "Số thanh cạnh hc", "thanh", "int"),
                                F("dc", "Ø thép dọc", "", "dia"), F("chan", "Chân bẻ ngang", "mm", "num"), F("dd", "Ø thép đai", "", "dia"),
                                F("sd", "Khoảng cách đai", "mm", "num")),
                    };
                // The strip footing schema. bs = 0 removes the rib entirely, as its label states,
                // and es shifts the rib sideways.
                case "bang":
                    // The nh selection here allows only 2 or 4 legs, unlike the beam, which also
                    // allows 1. The default nh 2 is within this set.
                    return new Grp[] {
                        new Grp("Kích thước", F("L", "Chiều dài L (khi chưa đặt)", "mm", "num"), F("B", "Bề rộng bản B", "mm", "num"),
                                F("h1", "Dày mép bản h1", "mm", "num"), F("h2", "Dày bản tại sườn h2", "mm", "num"),
                                F("bs", "Rộng sườn bs (0 = không sườn)", "mm", "num"), F("es", "Lệch tâm sườn (+ sang phải)", "mm", "num"),
                                F("H", "Chiều cao sườn H", "mm", "num"), F("ext", "Đầu thừa qua trục", "mm", "num")),
                        new Grp("Cao độ", F("cotDay", "Cốt đáy móng", "m", "m"), F("cotDat", "Cốt mặt đất tự nhiên", "m", "m")),
                        new Grp("Thép bản móng", F("d1", "Ø thép ngang (chịu lực)", "", "dia"), F("s1", "Khoảng cách a", "mm", "num"),
                                F("moc", "Đoạn bẻ móc lên", "mm", "num"), F("d2", "Ø thép dọc phân bố", "", "dia"), F("s2", "Khoảng cách a", "mm", "num")),
                        new Grp("Thép sườn móng", F("n3", "Số thanh dưới", "thanh", "int"), F("d3", "Ø thép dưới", "", "dia"),
                                F("n4", "Số thanh trên", "thanh", "int"), F("d4", "Ø thép trên", "", "dia"),
                                F("nG", "Số thanh giá (tổng)", "thanh", "int"), F("dG", "Ø thép giá", "", "dia"),
                                F("neo", "Đoạn bẻ neo đầu sườn (0 = theo TCVN)", "mm", "num")),
                        new Grp("Thép đai sườn", F("dd", "Ø đai", "", "dia"), F("sd", "Khoảng cách đai", "mm", "num"),
                                F("nh", "Số nhánh đai", "", "sel").Opt(new double[] { 2, 4 }, new string[] { "2 nhánh", "4 nhánh" })),
                    };
                // The fallback schema pairs with the fallback in Def, so "coc" and any unknown
                // code get the pile-cap fields.
                default: // móng cọc
                    // pat selects between a grid (0), three piles in a triangle (1) and five piles
                    // (2). In grid mode nx and ny set the count. vx and vy chamfer only the two
                    // corners on the +Y side. The last group defines the second column, which
                    // takes effect only when c2 is checked, with rot2 in degrees.
                    return new Grp[] {
                        new Grp("Đài cọc", F("A", "Cạnh A (phương X)", "mm", "num"), F("B", "Cạnh B (phương Y)", "mm", "num"),
                                F("H", "Chiều cao đài H", "mm", "num"),
                                F("vx", "Vát hai góc phía +Y: cạnh vát theo X (0 = không vát)", "mm", "num"),
                                F("vy", "Vát hai góc phía +Y: cạnh vát theo Y", "mm", "num"),
                                F("hsan", "Sàn liền trên đỉnh đài: dày (0 = không có sàn)", "mm", "num")),
                        new Grp("Cọc", F("pat", "Sơ đồ bố trí", "", "sel").Opt(new double[] { 0, 1, 2 }, new string[] { "Lưới nx × ny", "3 cọc tam giác", "5 cọc (4 góc + tâm)" }),
                                F("nx", "Số cọc phương X", "cọc", "int"), F("ny", "Số cọc phương Y", "cọc", "int"),
                                F("sx", "Khoảng cách cọc X", "mm", "num"), F("sy", "Khoảng cách cọc Y", "mm", "num"),
                                F("shape", "Tiết diện cọc", "", "sel").Opt(new double[] { 0, 1 }, new string[] { "Vuông", "Tròn" }),
                                F("Dc", "Cạnh / đường kính cọc", "mm", "num"), F("Lc", "Chiều dài cọc", "m", "m"),
                                F("ngam", "Cọc ngàm vào đài", "mm", "num"), F("dap", "Đập đầu cọc lấy thép", "mm", "num")),
                        new Grp("Cổ móng, lệch tâm", F("bc", "Cạnh cổ bc (X)", "mm", "num"), F("hc", "Cạnh cổ hc (Y)", "mm", "num"),
                                F("ex", "Lệch tâm cổ theo X (+ sang phải)", "mm", "num"), F("ey", "Lệch tâm cổ theo Y (+ lên trên)", "mm", "num")),
                        new Grp("Cao độ", F("cotDay", "Cốt đáy đài", "m", "m"), F("cotDat", "Cốt mặt đất tự nhiên", "m", "m"),
                                F("cotCo", "Cốt đỉnh cổ móng", "m", "m")),
                        new Grp("Lưới thép đáy", F("aDay", "Đáy đài đến lưới đáy", "mm", "num"), F("d1", "Ø thép phương X", "", "dia"), F("s1", "Khoảng cách a", "mm", "num"),
                                F("d2", "Ø thép phương Y", "", "dia"), F("s2", "Khoảng cách a", "mm", "num"), F("moc", "Đoạn bẻ móc lên", "mm", "num")),
                        new Grp("Lưới thép trên", F("top", "Có lưới thép trên", "", "bool"), F("d3", "Ø thép", "", "dia"), F("s3", "Khoảng cách a", "mm", "num"),
                                F("mocT", "Đoạn bẻ móc xuống", "mm", "num")),
                        new Grp("Thép cấu tạo mặt bên", F("nS", "Số vòng thép", "vòng", "int"), F("dS", "Ø thép", "", "dia")),
                        new Grp("Thép cổ móng", F("nX", "Số thanh cạnh bc", "thanh", "int"), F("nY", "Số thanh cạnh hc", "thanh", "int"),
                                F("dc", "Ø thép dọc", "", "dia"), F("chan", "Chân bẻ ngang", "mm", "num"), F("dd", "Ø thép đai", "", "dia"),
                                F("sd", "Khoảng cách đai", "mm", "num"), F("kKhe", "Khe giữa hai đợt nối thép chờ (× d; 0 = so le 1,3 Llap)", "mm", "num"),
                                F("hCho", "Thép chờ: đoạn thẳng trên cốt đỉnh cổ móng trước đoạn nối (nối giữa tầng; 0 = nối ngay trên cổ móng)", "mm", "num")),
                        new Grp("Cột thứ hai trong đài (thép chờ)", F("c2", "Có cột thứ hai", "", "bool"), F("bc2", "Cạnh bc2 (X của cột)", "mm", "num"),
                                F("hc2", "Cạnh hc2 (Y của cột)", "mm", "num"), F("ex2", "Tâm cột 2 theo X (từ tâm đài)", "mm", "num"),
                                F("ey2", "Tâm cột 2 theo Y (từ tâm đài)", "mm", "num"), F("rot2", "Góc xoay cột 2 (độ, ngược chiều kim đồng hồ)", "°", "num"),
                                F("nX2", "Số thanh cạnh bc2", "thanh", "int"), F("nY2", "Số thanh cạnh hc2", "thanh", "int"),
                                F("dc2", "Ø thép dọc cột 2", "", "dia")),
                    };
            }
        }

        /// <summary>
        /// Project-settings schema for foundation drawings. The "txt" keys name entries of
        /// ProjectS, and the num/int/sel/bool keys name entries of ProjectN, where their defaults
        /// live.
        /// </summary>
        public static Grp[] PSch()
        {
            // noiCot offers 0, 1 and 2 with lap factors 1.2, 2.0 and 0.9 L0. moiTruong offers 0, 1
            // and 2 for cover classes of 20, 25 and 30 mm. Both match the codes noted in ProjectN.
            return new Grp[] {
                new Grp("Công trình, vật liệu", F("name", "Tên công trình", "", "txt"),
                        F("btLot", "Bê tông lót", "", "txt"), F("btMong", "Bê tông móng", "", "txt"),
                        F("thep1", "Thép Ø ≤ 10", "", "txt"), F("thep2", "Thép Ø > 10", "", "txt"),
                        F("btCoc", "Bê tông cọc", "", "txt"), F("btDam", "Bê tông dầm", "", "txt"),
                        F("layPre", "Tiền tố tên layer (vd KC-)", "", "txt")),
                new Grp("Cấu tạo",
                        F("a", "Lớp BT bảo vệ đáy, thành móng", "mm", "num"), F("c", "Lớp BT bảo vệ cổ, sườn móng, giằng, cọc", "mm", "num"),
                        F("tl", "Chiều dày bê tông lót", "mm", "num"), F("el", "Lót mở rộng mỗi bên", "mm", "num"),
                        F("kLap", "Neo / nối thép (× d; 0 = theo TCVN 5574:2018)", "", "int"),
                        F("noiCot", "Nối thép cột, vách", "", "sel").Opt(new double[] { 0, 1, 2 }, new string[] { "So le 2 đợt (1,2 L0)", "100 % một tiết diện (2,0 L0)", "Chỉ chịu nén (0,9 L0)" }),
                        F("moiTruong", "Môi trường (lớp bảo vệ)", "", "sel").Opt(new double[] { 0, 1, 2 }, new string[] { "Trong nhà (20)", "Ẩm > 75 % (25)", "Ngoài trời (30)" }),
                        F("Lmax", "Chiều dài cây thép", "mm", "num")),
                new Grp("Khối lượng",
                        F("vkVat", "Tính ván khuôn mặt vát", "", "bool"), F("vkLot", "Tính ván khuôn bê tông lót", "", "bool"),
                        F("truGiao", "Trừ phần giao nhau móng băng", "", "bool")),
                new Grp("Tỉ lệ bản vẽ",
                        F("sDet", "Chi tiết móng 1 :", "", "int"), F("sLay", "Mặt bằng móng 1 :", "", "int")),
                new Grp("Xuất file",
                        F("xlDir", "Thư mục lưu file khối lượng (trống = thư mục bản vẽ)", "", "dir")),
            };
        }

        /// <summary>Thiết lập bản vẽ DẦM — nhóm riêng.</summary>
        public static Grp[] PSchDam()
        {
            // The beam version keeps its own copies of several keys (btDam, thep1D, thep2D, cD,
            // kLapD, LmaxD, sDetD, sLayD), so beam drawings can differ from foundation drawings.
            // name, layPre, noiCot, moiTruong and xlDir are the same keys as in PSch, so editing
            // them in either dialog changes one shared value.
            return new Grp[] {
                new Grp("Công trình, vật liệu", F("name", "Tên công trình", "", "txt"),
                        F("btDam", "Bê tông dầm", "", "txt"), F("btThan", "Bê tông cột, sàn, vách, thang", "", "txt"),
                        F("thep1D", "Thép Ø ≤ 10", "", "txt"), F("thep2D", "Thép Ø > 10", "", "txt"),
                        F("layPre", "Tiền tố tên layer (vd KC-)", "", "txt")),
                new Grp("Cấu tạo dầm",
                        F("cD", "Lớp BT bảo vệ dầm (tới mép đai)", "mm", "num"),
                        F("cDs", "Lớp BT bảo vệ mặt trên dầm có sàn (tới mép đai; 0 = lớp bảo vệ + Ø 2 lớp thép trên của sàn cùng bề dày — thép sàn đặt trên thép dầm)", "mm", "num"),
                        F("kLapD", "Neo / nối thép (× d; 0 = theo TCVN 5574:2018)", "", "int"),
                        F("noiCot", "Nối thép cột, vách", "", "sel").Opt(new double[] { 0, 1, 2 }, new string[] { "So le 2 đợt (1,2 L0)", "100 % một tiết diện (2,0 L0)", "Chỉ chịu nén (0,9 L0)" }),
                        F("moiTruong", "Môi trường (lớp bảo vệ)", "", "sel").Opt(new double[] { 0, 1, 2 }, new string[] { "Trong nhà (20)", "Ẩm > 75 % (25)", "Ngoài trời (30)" }),
                        F("LmaxD", "Chiều dài cây thép", "mm", "num"),
                        F("soHieuD", "Số hiệu thép dầm", "", "sel").Opt(new double[] { 1, 0 }, new string[] { "Liên tục 1, 2, 3… (dưới → trên → đai)", "1, 2, 1A, 2A… (kiểu cũ)" }),
                        F("neoMinD", "Neo thép dầm chịu kéo tối thiểu theo chỉ dẫn thiết kế (× Ø; 0 = chỉ theo TCVN)", "d", "int"),
                        F("detD", "Chi tiết thép (chia đoạn theo cây thép, nối so le)", "", "sel").Opt(new double[] { 1, 2, 0 }, new string[] { "Khi có thanh dài hơn cây thép", "Mọi dầm", "Không (thanh dài ghi số mối nối)" }),
                        F("tkGhiChu", "Ghi chú chung dưới bảng thống kê thép (tắt khi ghi chú đặt ở khung tên shop — sdGhiChu)", "", "bool"),
                        F("uonHdD", "Đỉnh dầm hạ cục bộ (hadinh): đoạn uốn thép trên mặc định, × độ hạ (dầm khai báo /lc thì theo khai báo)", "", "int"),
                        F("vbNeoD", "Thép vai bò (vaibo): đoạn ngang trên mặc định, × Ø (dầm khai báo thì theo khai báo)", "d", "int")),
                new Grp("Khối lượng",
                        F("truGiaoD", "Trừ phần giao nhau giữa các dầm (theo mặt bằng)", "", "bool")),
                new Grp("Tỉ lệ bản vẽ",
                        F("sDetD", "Chi tiết dầm 1 :", "", "int"), F("sLayD", "Mặt bằng dầm 1 :", "", "int"),
                        F("cotKtD", "Khai triển dầm: đoạn cột cụt trên / dưới tối thiểu, mm giấy (0 = theo chiều cao dầm, ≥ 500 mm thật; khai triển 1:50 nên đặt 20)", "", "int")),
                new Grp("Xuất file",
                        F("xlDir", "Thư mục lưu file khối lượng (trống = thư mục bản vẽ)", "", "dir")),
            };
        }

        // ---------------- thư viện đường kính
        public static readonly double[] Dias = new double[] { 6, 8, 10, 12, 14, 16, 18, 20, 22, 25, 28, 32 };

        // ---------------- nhãn loại cấu kiện
        public static readonly Dictionary<string, string> Label = new Dictionary<string, string>{
            {"don","Móng đơn"},{"bang","Móng băng"},{"coc","Móng cọc"},{"giang","Giằng móng"},{"cocbt","Cọc BTCT"},{"dam","Dầm"},
            {"cot","Cột"},{"san","Sàn"},{"vach","Vách"},{"lanhto","Lanh tô"},{"ovang","Ô văng"},{"thang","Thang bộ"},{"be","Bể ngầm"}
        };
        // tiền tố ký hiệu theo loại cấu kiện
        public static readonly Dictionary<string, string> Prefix = new Dictionary<string, string>{
            {"don","M"},{"bang","MB"},{"coc","MC"},{"giang","GM"},{"cocbt","C"},{"dam","D"},
            {"cot","C"},{"san","S"},{"vach","V"},{"lanhto","LT"},{"ovang","OV"},{"thang","TB"},{"be","BE"}
        };

        /// <summary>
        /// "coc" has no case of its own in Def or Sch and is handled by their default branches.
        /// "giang" and "cocbt" are listed here, so IsFoundation is true for them and
        /// PartTypes(false) includes them.
        /// </summary>
        public static readonly string[] FoundationTypes = new string[] { "don", "bang", "coc", "giang", "cocbt" };
        /// <summary>
        /// Holds only "dam", the same code IsBeam compares against directly.
        /// </summary>
        public static readonly string[] BeamTypes = new string[] { "dam" };                       // dầm — nhóm riêng
        /// <summary>
        /// Body codes are passed to BodyDefs for parameters and schemas. "lanhto" and "ovang" are
        /// also in IsLinear, and "san" is the one code IsPanel accepts.
        /// </summary>
        public static readonly string[] BodyTypes = new string[] { "cot", "san", "vach", "lanhto", "ovang", "thang", "be" }; // thân — nhóm riêng

        // ---------------- thiết lập bản vẽ (giá trị số)
        public static readonly Dictionary<string, double> ProjectN = new Dictionary<string, double>{
            {"a",50},{"c",40},{"tl",100},{"el",100},              // cấu tạo
            {"kLap",0},                                           // neo/nối thép (×d; 0 = TCVN)
            {"noiCot",0},                                         // nối thép cột: 0 so le 1,2 L0 / 1 một tiết diện 2,0 L0 / 2 chỉ nén 0,9 L0
            {"moiTruong",0},                                      // môi trường: 0 trong nhà 20 / 1 ẩm 25 / 2 ngoài trời 30
            {"Lmax",11700},                                       // chiều dài cây thép
            {"vkVat",0},{"vkLot",0},{"truGiao",1},                // khối lượng
            {"gBT",1}, {"gBB",1}, {"gBL",1}, {"gBR",1},
            {"gDimC",1}, {"gDimT",1},
            {"gDim",1}, {"gDmT",1}, {"gDmB",1}, {"gDmL",1}, {"gDmR",1},
            {"gExt",0},
            {"gDia",10}, {"gGap",0.6}, {"gTick",3}, {"gTxt",3.5},
            {"sDet",25},{"sLay",100},                              // tỉ lệ bản vẽ: chi tiết, mặt bằng
            // --- các tham số DẦM
            {"cD",25}, {"cDs",0}, {"kLapD",0},                    // BT bảo vệ dầm (tới mép đai); mặt trên dầm có sàn; neo/nối ×d
            {"LmaxD",11700},                                      // chiều dài cây thép dầm
            {"truGiaoD",1},                                       // khối lượng dầm
            {"sDetD",25},{"sLayD",100},                            // tỉ lệ chi tiết dầm / mặt bằng dầm
            {"soHieuD",1},                                        // số hiệu thép: 0 = kiểu cũ (1A, 2A…), 1 = liên tục (dưới → trên → đai)
            {"neoMinD",0},                                        // neo thép chịu kéo tối thiểu theo chỉ dẫn thiết kế (×Ø; 0 = chỉ theo TCVN)
            {"detD",1},                                           // chi tiết thép: 0 không, 1 khi có thanh dài hơn cây thép, 2 mọi dầm
            {"tkGhiChu",1},                                       // ghi chú chung dưới bảng thống kê thép
            {"uonHdD",6},                                         // đỉnh dầm hạ cục bộ: đoạn uốn thép trên, × độ hạ
            {"cotKtD",0},                                         // khai triển dầm: đoạn cột cụt trên/dưới tối thiểu, mm giấy (0 = theo chiều cao dầm)
            {"vbNeoD",20},                                        // vai bò: đoạn ngang trên = × Ø
            {"kcNhanCot",0},
            {"kcMocH",0},
            {"kcMcVt",0},
            {"kcGiaH",0},
            {"kcTlMc",0},
            {"kcMoiNoi",0},
            {"kcGcSan",0},
            {"kcMongNhan",0},
            {"kcGiangKd",0},
            {"kcBangTach",0},
            {"kcThepTH",0},
            {"kcGhiChuChung",0},
            {"dtrGopLoai",0},
            {"dtrTbR",0}
        };

        /// <summary>
        /// Text project defaults, read alongside ProjectN. Foundation and beam steel grades are
        /// kept under separate keys (thep1/thep2 and thep1D/thep2D), with Ø ≤ 10 and Ø &gt; 10
        /// split the same way in both. The sd… title-block entries start empty, except sdPaper,
        /// which starts at "A1".
        /// </summary>
        public static readonly Dictionary<string, string> ProjectS = new Dictionary<string, string>{
            {"name","Công trình"},{"btLot","B7.5 (M100) đá 4x6"},{"btMong","B20 (M250) đá 1x2"},
            {"thep1","CB240-T"},{"thep2","CB400-V"},{"layPre","KC-"},{"gLay","KC"},
            {"btCoc","B25 (M350) đá 1x2"},{"btDam","B20 (M250) đá 1x2"}, // cọc / dầm
            {"gN0","1"},{"gL0","A"},
            // thép dầm
            {"thep1D","CB240-T"},{"thep2D","CB400-V"},// Ø ≤ 10 / > 10 (TCVN 5574:2018)
            {"xlDir",""},{"btThan","B20 (M250) đá 1x2"}, // thư mục xuất (trống = thư mục bản vẽ) + BT cột/sàn/vách/thang
            // khung tên
            {"sdNhaThau",""},{"sdCdt",""},{"sdDuAn",""},{"sdHangMuc",""},{"sdTk",""},{"sdCanCu",""},
            {"sdVe",""},{"sdKt",""},{"sdDuyet",""},{"sdRevs",""},{"sdNgay",""},{"sdPaper","A1"}
            ,{"sdPrefix",""}
            ,{"sdBo",""}
            ,{"sdGhiChu",""},{"sdXepKin",""}
        };
    }
}
