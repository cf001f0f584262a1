using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using static TorvoLia.Tests.TestKit;

namespace TorvoLia.Tests
{
    /// <summary>Electrical and plumbing (DN*), stairs and tanks, run through acad.exe as a user does. The
    /// architectural plan the MEP jobs read is drawn by the architecture LISP, which is not in the repository: the
    /// test saves such a plan in the stand-in's drawing format (room outlines with KT_ROOM labels, KT_OPENING
    /// doors, fixture blocks), the storeys are declared with the plug-in's -TANG and the plan is brought in with
    /// its -CHENMODEL, as a user inserts an architect's drawing.</summary>
    public class MepStairTests
    {
        // ── the architectural plan ──
        /// <summary>Two storeys (Tầng 2 drawn 20 m right of Tầng 1), each 8 x 10 m with four rooms; WC with
        /// basin, WC pan and shower on both floors, a kitchen sink on Tầng 1; doors between the rooms and a
        /// front door. rooms = false leaves the room labels out; hob = true puts a hob on the kitchen's back wall.</summary>
        static string Plan(string dir, bool rooms = true, bool hob = false)
        {
            return Save(Path.Combine(dir, "kien truc.dwg"), d =>
            {
                d.App("KT_ROOM"); d.App("KT_OPENING");
                var door = d.Block("CUA_DI", new Line(new Point3d(0, 0, 0), new Point3d(0, 900, 0)), new Arc(new Point3d(0, 0, 0), 900, 0, Math.PI / 2));
                var fix = new Dictionary<string, ObjectId>();
                foreach (var f in new[] { Tuple.Create("LAVABO", 500.0, 400.0), Tuple.Create("BON_CAU", 400.0, 700.0), Tuple.Create("VOI_SEN", 900.0, 900.0), Tuple.Create("CHAU_RUA", 800.0, 500.0) })
                    fix[f.Item1] = d.Block(f.Item1, Rect(-f.Item2 / 2, -f.Item3 / 2, f.Item2 / 2, f.Item3 / 2));
                Action<double, string, string, double, double, double, double> room = (ox, code, name, x0, y0, x1, y1) =>
                {
                    var pl = d.Add(Rect(ox + x0, y0, ox + x1, y1));
                    if (!rooms) return;
                    d.Add(new MText { Contents = name, Location = new Point3d(ox + (x0 + x1) / 2, (y0 + y1) / 2, 0), TextHeight = 250 })
                        .XData = new ResultBuffer(new TypedValue(1001, "KT_ROOM"), new TypedValue(1000, code), new TypedValue(1000, name), new TypedValue(1005, pl.Handle.ToString()));
                };
                // a 900 door whose leaf hinges at (x, y) on a wall running at angle a (degrees)
                Action<double, double, double> opening = (x, y, a) => d.Add(new BlockReference(new Point3d(x, y, 0), door) { Rotation = a * Math.PI / 180 })
                    .XData = new ResultBuffer(new TypedValue(1001, "KT_OPENING"), new TypedValue(1040, 0.0), new TypedValue(1040, 900.0), new TypedValue(1040, 200.0));
                // a fixture whose back (block Y axis) turns by a degrees
                Action<string, double, double, double> item = (n, x, y, a) => d.Add(new BlockReference(new Point3d(x, y, 0), fix[n]) { Rotation = a * Math.PI / 180 });
                for (int k = 0; k < 2; k++)
                {
                    double o = k * 20000;
                    room(o, "P1", k == 0 ? "Phòng khách" : "Phòng ngủ 1", 0, 0, 5000, 6000);
                    room(o, "P2", k == 0 ? "Bếp" : "Phòng ngủ 2", 0, 6000, 5000, 10000);
                    room(o, "P3", k == 0 ? "Sảnh" : "Hành lang", 5000, 0, 8000, 7000);
                    room(o, "P4", k == 0 ? "WC 1" : "WC 2", 5000, 7000, 8000, 10000);
                    opening(o + 5000, 2000, 90);
                    opening(o + 5000, 6050, 90);
                    opening(o + 6000, 7000, 0);
                    if (k == 0) opening(1500, 0, 0);
                    item("LAVABO", o + 7750, 9200, -90);
                    item("BON_CAU", o + 7650, 7600, -90);
                    item("VOI_SEN", o + 5450, 9550, 0);
                    if (k == 0) item("CHAU_RUA", 2500, 9750, 0);
                    if (k == 0 && hob) d.Add(new BlockReference(new Point3d(1000, 9775, 0), d.Block("BEP_TU", Rect(-350, -225, 350, 225))));
                }
            });
        }

        /// <summary>A drawing holding one architectural stair as the THANG command leaves it: its outline carries
        /// VNM_VIEW (key), the key's Xrecord in the NOD dictionary VNM_VIEWS holds "THANG" and the stair spec.</summary>
        static string ArchStair(string dir, string spec) { string h; return ArchStair(dir, spec, out h); }
        static string ArchStair(string dir, string spec, out string plainLine)
        {
            string h = null;
            string path = Save(Path.Combine(dir, "thang.dwg"), d =>
            {
                d.App("VNM_VIEW");
                h = d.Add(new Line(new Point3d(0, -1000, 0), new Point3d(2200, -1000, 0))).Handle.ToString();
                d.Add(Rect(0, 0, 2200, 4600)).XData = new ResultBuffer(new TypedValue(1001, "VNM_VIEW"), new TypedValue(1000, "TH1"));
                var nod = (DBDictionary)d.Tr.GetObject(d.Db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                var views = new DBDictionary(); nod.SetAt("VNM_VIEWS", views); d.Tr.AddNewlyCreatedDBObject(views, true);
                var xr = new Xrecord { Data = new ResultBuffer(new TypedValue(1, "THANG"), new TypedValue(300, "\"" + spec + "\"")) };
                views.SetAt("TH1", xr); d.Tr.AddNewlyCreatedDBObject(xr, true);
            });
            plainLine = h;
            return path;
        }

        // ── runs ──
        /// <summary>DNTANG's command-line twin: storeys Tầng 1 (±0), Tầng 2 (+3.6), Mái (+7.2), plan regions
        /// and origins, all flagged architectural; then the plan is inserted.</summary>
        static string Storeys(string dwg)
        {
            return "-TANG\nThem\nTầng 1\n0\nThem\nTầng 2\n3.6\nThem\nMái\n7.2\n" +
                "Vung\nTầng 1\n-1000,-1000\n9000,11000\n0,0\nVung\nTầng 2\n19000,-1000\n29000,11000\n20000,0\n" +
                "Kientruc\n*\nCo\nDanhsach\n\n-CHENMODEL\n" + dwg + "\n0\n";
        }

        /// <summary>The plan with its storeys, then script.</summary>
        static Ran Mep(string script, bool rooms = true, string home = null, bool hob = false)
        {
            home = home ?? Repo.NewDir("home");
            return Ok(Acad.Run(Storeys(Plan(home, rooms, hob)) + script, home));
        }

        /// <summary>The run ended normally (what it printed otherwise shows in the failure).</summary>
        static Ran Ok(Ran r) { Assert.True(r.Code == 0 && r.Out.Contains("Command: "), r.ToString()); return r; }
        static Ran Run(string script) { return Ok(Acad.Run(script)); }

        // the MEP jobs in the order a user runs them (Enter = automatic position)
        const string All = "DNBT\n\nDNCN\nDNTN\nDNSD\n\nDNSN\n\nDNTK\n\nDNCT\n\nDNTM\n\n";

        /// <summary>acad.exe opening a saved drawing, then the script.</summary>
        static Ran Open(string dwg, string script) { return Ok(Acad.Run(script, Path.GetDirectoryName(dwg), dwg: dwg)); }

        /// <summary>Entity counts by "TYPE layer" as LIST prints them.</summary>
        static int Ents(Ran r, string type, string layer)
        {
            return Regex.Matches(r.Out, "^\\s+\\S+\\s+" + type + "\\s+Layer: \"" + layer + "\"", RegexOptions.Multiline).Count;
        }

        /// <summary>(vnm-dn "COUNT"): tagged MEP objects by kind:system[:code].</summary>
        static Dictionary<string, int> Count(Ran r)
        {
            var m = Regex.Matches(r.Out, "^\"((?:[A-Z]+:[^= \"]*=\\d+ ?)+)\"$", RegexOptions.Multiline).Cast<Match>().Last();
            return m.Groups[1].Value.Split(' ').Select(kv => kv.Split('=')).ToDictionary(kv => kv[0], kv => int.Parse(kv[1]));
        }
        static int N(Dictionary<string, int> c, string k) { int n; return c.TryGetValue(k, out n) ? n : 0; }

        // A number as the MEP tables show it (1.234,5), not TestKit.Num.
        static double Num(string s) { return double.Parse(s.Replace(".", "").Replace(',', '.'), IC); }

        // ════════════ jobs ════════════

        [Fact]
        public void Dntang_storeys_flagged_architectural_are_read_as_floors_with_rooms_doors_fixtures()
        {
            string home = Repo.NewDir("home"), probe = Path.Combine(home, "probe.txt");
            var r = Mep("(vnm-dn \"PROBE\" \"" + probe + "\")\n", home: home);
            Assert.Contains("  Tầng 1         ±0.000  vùng -1000,-1000 – 9000,11000  [kiến trúc]", r.Out);
            Assert.Contains("  Mái            +7.200  (chưa có vùng mặt bằng)  [kiến trúc]", r.Out);
            Assert.Contains("\"2 tang\"", r.Out);
            // the storey without a region is no floor; Tầng 1 is 3,6 m high (to the next storey)
            string p = File.ReadAllText(probe);
            Assert.Contains("TANG Tầng 1 elev 0 H 3600 goc 0,0 vung -1000,-1000 9000,11000", p);
            Assert.Contains("TANG Tầng 2 elev 3600 H 3600 goc 20000,0", p);
            Assert.Contains("PHONG 3 WC 1 [WC] 9.00 m2", p);
            Assert.Contains("PHONG 1 Phòng ngủ 2 [PN] 20.00 m2", p);
            Assert.Contains("CUA di CUA_DI A 1500,0 B 2400,0 W 900 T 200 phong 0/-1 mo 0,1 banle 0 CHINH", p);
            Assert.Equal(1, Regex.Matches(p, "CHINH").Count);    // the front door only
            Assert.Contains("TB BON_CAU (BON_CAU) tam 27650,7600 lung 1.00,0.00 400x700 phong 3", p);
            Assert.Contains("TB SEN (VOI_SEN)", p);
        }

        [Fact]
        public void Dnbt_lays_out_lights_sockets_boards_and_wiring()
        {
            var r = Mep("DNBT\n\n(vnm-dn \"COUNT\")\n(vnm-dn \"DEVS\" \"Tầng 1\")\nLIST\n");
            var m = Regex.Match(r.Out, "Tầng 1: (\\d+) thiết bị, (\\d+) lộ \\(TĐT\\)\nTầng 2: (\\d+) thiết bị, (\\d+) lộ \\(TĐ-T2\\)");
            Assert.True(m.Success, r.Out);
            var c = Count(r);
            // every device of the message is tagged and drawn; one main and one floor board
            Assert.Equal(int.Parse(m.Groups[1].Value) + int.Parse(m.Groups[3].Value), c.Where(kv => kv.Key.StartsWith("DEV:")).Sum(kv => kv.Value));
            Assert.Equal(int.Parse(m.Groups[1].Value), Regex.Match(r.Out, "\"(DEN_AM@[^\"]*)\"").Groups[1].Value.Split(' ').Length);
            Assert.Equal(1, N(c, "DEV:L:TDT")); Assert.Equal(1, N(c, "DEV:L:TD"));
            Assert.True(N(c, "DEV:L:DEN_AM") > 20 && N(c, "DEV:O:OC") > 10 && N(c, "DEV:L:CT1") > 0, r.Out);
            Assert.Equal(2, N(c, "DEV:O:BNL"));                 // one water heater per WC with a shower
            Assert.True(N(c, "DAY:L") > 0 && N(c, "DAY:O") > 0);
            Assert.True(Ents(r, "INSERT", "DN-D-THIETBI") >= N(c, "DEV:L:DEN_AM") && Ents(r, "LWPOLYLINE", "DN-D-DAY") > 0);
            Assert.Contains("MẶT BẰNG CHIẾU SÁNG TẦNG 1", Texts(r));
            Assert.Contains("MẶT BẰNG Ổ CẮM VÀ THIẾT BỊ ĐIỆN TẦNG 2", Texts(r));
        }

        [Fact]
        public void Dnbt_gives_a_hob_on_the_wall_and_its_hood_a_socket_each()
        {
            var r = Mep("DNBT\n\n(vnm-dn \"DEVS\" \"Tầng 1\")\n", hob: true);
            // no hood is drawn, so the hood socket goes above the hob socket, at the same spot on the wall
            Assert.Equal(2, Regex.Matches(r.Out, "OC_R@1000,10000:").Count);
        }

        [Fact]
        public void Dnkh_inserts_a_hand_placed_socket_on_the_socket_plan()
        {
            // the socket plan of Tầng 1 lies below the lighting plan: (vnm-dn "AT") gives its point for local 1000,3000
            var r = Mep("DNBT\n\n(vnm-dn \"AT\" \"O\" \"Tầng 1\" 1000 3000)\nDNKH\nOcam\n50000,50000\n1000,-29350\n\n(vnm-dn \"DEVS\" \"Tầng 1\")\n");
            Assert.Contains("(1000.0 -29350.0)", r.Out);
            Assert.Contains("Điểm không nằm trên mặt bằng điện", r.Out);
            Assert.Contains("Đã chèn 1 ký hiệu. DNDD để chia lộ + đi dây lại.", r.Out);
            // snapped to the west wall of the living room, not yet on a circuit, marked hand-placed
            Assert.Matches("OC@0,\\d+::O\\*", r.Out);
        }

        [Fact]
        public void Dndd_puts_hand_placed_devices_on_circuits_and_rewires()
        {
            var r = Mep("DNBT\n\nDNKH\nOcam\n1000,-29350\n\nDNDD\n\n(vnm-dn \"DEVS\" \"Tầng 1\")\n");
            int before = int.Parse(Regex.Match(r.Out, "Tầng 1: (\\d+) thiết bị, \\d+ lộ \\(TĐT\\)").Groups[1].Value);
            Assert.Matches("Đi dây lại cho tầng \\[TatCa/Chon\\] <TatCa>: \nTầng 1: " + (before + 1) + " thiết bị, \\d+ lộ\nTầng 2: \\d+ thiết bị", r.Out);
            Assert.Matches("OC@0,\\d+:S\\d+:O\\*", r.Out);          // the hand-placed socket is on a socket circuit now
            Assert.DoesNotContain("::O*", r.Out);
        }

        [Fact]
        public void Dncn_routes_supply_pipes_from_the_roof_tank_with_risers()
        {
            var r = Mep("DNCN\n(vnm-dn \"COUNT\")\nLIST\n(vnm-dn \"MOVE\" \"TC1\" -500 0)\nDNCN\nLamlai\nLIST\n");
            Assert.Matches("CẤP NƯỚC: 1 trục, \\d+ đoạn ống, 7 thiết bị dùng nước", r.Out);
            var c = Count(r);
            Assert.Equal(2, N(c, "TRUC:C:C"));                   // riser TC1 on both floors
            Assert.True(N(c, "ONG:C:C") >= 3 && N(c, "ONG:C:N") >= 2, r.Out);
            var t = Texts(r);
            Assert.Contains("TC1 Ø40 ↓ từ bồn mái", t);          // top floor carries all fixtures
            Assert.Contains("TC1 Ø32", t);
            Assert.Contains("MẶT BẰNG CẤP NƯỚC TẦNG 2", t);
            Assert.True(Ents(r, "LWPOLYLINE", "DN-N-LANH") >= 3 && Ents(r, "LWPOLYLINE", "DN-N-NONG") >= 2);
            // a riser moved by hand keeps its place when the plans are redone
            var x = Regex.Matches(r.Out, "INSERT\\s+Layer: \"DN-N-LANH\"\\s+block DALMERIX_DN_TRUC at \\(([-0-9.]+),").Cast<Match>().Select(m => double.Parse(m.Groups[1].Value, IC)).ToList();
            Assert.Equal(4, x.Count);
            Assert.Equal(new[] { x[0] - 500, x[1] - 500 }, x.Skip(2));
        }

        [Fact]
        public void Dntn_routes_soil_waste_and_vent_pipes_with_risers()
        {
            var r = Mep("DNTN\n(vnm-dn \"COUNT\")\nLIST\n");
            Assert.Matches("THOÁT NƯỚC: 3 trục, \\d+ đoạn ống, 7 thiết bị dùng nước", r.Out);
            var c = Count(r);
            Assert.Equal(2, N(c, "TRUC:T:X")); Assert.Equal(2, N(c, "TRUC:T:R")); Assert.Equal(2, N(c, "TRUC:T:H"));
            Assert.Equal(2, N(c, "ONG:T:X"));                    // one WC pan branch per floor
            Assert.Equal(7, N(c, "MARK:T:DT"));                  // a drain point per fixture
            var t = Texts(r);
            Assert.Contains("TX1 Ø110 ↓ bể phốt", t); Assert.Contains("TR1 Ø90 ↓ hố ga", t); Assert.Contains("TH1 Ø76 ↑ mái", t);
            Assert.Contains("Ø42 i=3%", t);                      // basin branch
        }

        [Fact]
        public void Dnsd_draws_the_single_line_diagram_and_load_table()
        {
            var r = Mep("DNBT\n\nDNSD\n\nLIST\n");
            int lo = Regex.Matches(r.Out, "thiết bị, (\\d+) lộ \\(").Cast<Match>().Sum(m => int.Parse(m.Groups[1].Value));
            // the main board also feeds the floor board: one more circuit
            Assert.Matches("2 tủ, " + (lo + 1) + " lộ; tổng Ptt tủ tổng \\d+,\\d kW", r.Out);
            var t = Texts(r);
            Assert.Contains("SƠ ĐỒ NGUYÊN LÝ CẤP ĐIỆN — TĐT, TĐ-T2", t);
            Assert.Contains("BẢNG TÍNH PHỤ TẢI", t);
            Assert.Contains("Cấp TĐ-T2", t);
            Assert.Equal(Regex.Match(r.Out, "tổng Ptt tủ tổng (\\d+,\\d) kW").Groups[1].Value,
                Regex.Match(string.Join("\n", t), "^Ptt = (\\d+,\\d) kW", RegexOptions.Multiline).Groups[1].Value);
        }

        [Fact]
        public void Dnsn_draws_the_riser_diagrams()
        {
            var r = Mep("DNCN\nDNTN\nDNSN\n\n(vnm-dn \"COUNT\")\nLIST\n");
            Assert.Contains("4 trục; 7 thiết bị dùng nước", r.Out);
            var t = Texts(r);
            Assert.Contains("SƠ ĐỒ NGUYÊN LÝ CẤP NƯỚC", t);
            Assert.Contains(t, s => s.StartsWith("SƠ ĐỒ NGUYÊN LÝ THOÁT NƯỚC"));
            Assert.True(N(Count(r), "SODO:NUOC") > 20);
        }

        [Fact]
        public void Dntk_bill_of_materials_counts_what_the_plans_hold()
        {
            var r = Mep(All + "(vnm-dn \"COUNT\")\nLIST\n");
            Assert.Matches("\n\\d+ dòng\n", r.Out);
            var c = Count(r);
            var t = Texts(r);
            Func<string, string, double> qty = (name, spec) =>
            {
                int i = Enumerable.Range(0, t.Count - 3).First(k => t[k] == name && t[k + 1] == spec);
                return Num(t[i + 3]);
            };
            Assert.Equal(N(c, "DEV:L:DEN_AM"), qty("Đèn LED âm trần (downlight) Ø110", "LED 9W, lỗ khoét Ø110"));
            Assert.Equal(N(c, "DEV:O:OC"), qty("Ổ cắm đôi 3 chấu", "16A-250V"));
            Assert.Equal(N(c, "DEV:O:BNL"), qty("Bình nóng lạnh", "30L 2,5kW"));
            Assert.Equal(1, qty("Tủ điện tổng TĐT", "9 lộ, vỏ tôn âm tường"));
            Assert.Equal(3, qty("Van khóa nhánh", "PPR Ø25"));  // WC 1, kitchen, WC 2
            Assert.Contains("B. PHẦN CẤP THOÁT NƯỚC", t);
        }

        [Fact]
        public void Dnct_legend_lists_the_symbols_in_use()
        {
            var r = Mep("(vnm-dn \"CT\" 0 0)\nDNBT\n\nDNCT\n\nDNCN\nDNTN\nDNCT\n\nLIST\n");
            Assert.Contains("\"Chưa có ký hiệu điện nước trên bản vẽ.\"", r.Out);
            var n = Regex.Matches(r.Out, "\n(\\d+) ký hiệu\n").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();
            Assert.Equal(2, n.Count);
            Assert.True(n[1] > n[0], string.Join(" ", n));        // the water symbols join once there are water plans
            var t = Texts(r);
            // the new legend takes the old one's place
            foreach (var e in new[] { "CHÚ THÍCH KÝ HIỆU", "Đèn LED âm trần (downlight) Ø110", "Ổ cắm chống nước có nắp", "Tủ điện tổng", "Van khóa", "Ống uPVC thoát xí" })
                Assert.Equal(1, t.Count(x => x == e));
        }

        [Fact]
        public void Dntm_report_pages_carry_figures_of_the_plan()
        {
            var r = Mep(All + "LIST\n");
            Assert.Contains("3 trang thuyết minh (điện + cấp thoát nước)", r.Out);
            var t = Texts(r);
            Assert.Contains("THUYẾT MINH TÍNH TOÁN HỆ THỐNG ĐIỆN — TRANG 1", t);
            Assert.Contains("Nhà ở 2 tầng (Tầng 1, Tầng 2); tổng diện tích sàn sử dụng (theo nhãn phòng) 160,0 m²; 2 phòng ngủ, 2 phòng vệ sinh.", t);
            Assert.Contains("Số người tính toán N = 2 người/phòng ngủ = 4 người; tiêu chuẩn dùng nước q = 150 l/người.ngày đêm.", t);
            Assert.Contains("Lượng nước ngày trung bình Qngđ = N · q = 0,60 m³/ngđ; ngày dùng nhiều nhất Qngđ.max = Kng · Qngđ = 1,3 × 0,60 = 0,78 m³/ngđ.", t);
        }

        [Fact]
        public void Dnnen_builds_background_plans_for_every_floor()
        {
            string home = Repo.NewDir("home"), win = Path.Combine(home, "khung.txt");
            var r = Mep("DNNEN\n(vnm-dn \"COUNT\")\nDNBT\n\nDNNEN\n(vnm-dn \"WIN\" \"" + win + "\")\n", home: home);
            // no plans yet: lighting and sockets; after DNBT also the AC plans
            Assert.Contains("Đã cập nhật 4 mặt bằng nền theo kiến trúc hiện tại.", r.Out);
            Assert.Contains("Đã cập nhật 6 mặt bằng nền theo kiến trúc hiện tại.", r.Out);
            Assert.Contains("\"6 khung\"", r.Out);
            Assert.Matches("NEN:L=2 NEN:O=2", r.Out);
            var rows = File.ReadAllLines(win);
            Assert.Equal(new[] { "L_TANG_1", "L_TANG_2", "O_TANG_1", "O_TANG_2", "A_TANG_1", "A_TANG_2" }, rows.Select(l => l.Split('\t')[0]));
            Assert.Equal("L_TANG_2\t19000\t-17000\t29000\t-5000", rows[1]);   // each floor's region, copied below the drawing
        }

        [Fact]
        public void Blvdn_shows_the_mep_palette()
        {
            string home = Repo.NewDir("home"), png = Path.Combine(home, "dn.png");
            var r = Ok(Acad.Run("BLVDN\n(vnm-pal-snap \"Điện nước\" \"" + png + "\")\n", home));
            Assert.Contains("Command: (vnm-pal-snap \"Điện nước\" \"" + png + "\")\nT", r.Out);
            using (var b = new System.Drawing.Bitmap(png)) Assert.True(b.Height > 600 && b.Width > 200, b.Size.ToString());
        }

        [Fact]
        public void Vnm_dn_ops_run_the_jobs_and_options()
        {
            var r = Mep("(vnm-dn \"OPT\" \"ac=0;pha=1;tank=3000\")\n(vnm-dn \"BT\")\n(vnm-dn \"CN\")\n(vnm-dn \"TN\")\n(vnm-dn \"SD\" 40000 0)\n" +
                "(vnm-dn \"TK\" 80000 0)\n(vnm-dn \"DD\")\n(vnm-dn \"NEN\")\n(vnm-dn \"SN\" 0 -80000)\n(vnm-dn \"CT\" 40000 -80000)\n(vnm-dn \"TM\" 80000 -80000)\n(vnm-dn \"COUNT\")\n(vnm-dn \"MOVE\" \"TC1\" 100 0)\n(vnm-dn \"ERASE\" \"khong-co\")\n(vnm-dn \"TRACE\" \"0\")\n(vnm-dn \"XYZ\")\n");
            Assert.Matches("\"ac=0;[^\"]*tank=3000;[^\"]*pha=1\"", r.Out);
            Assert.Matches("\"Tầng 1: \\d+ thiết bị, \\d+ lộ \\(TĐT\\)\\\\nTầng 2: ", r.Out);
            Assert.Contains("\"CẤP NƯỚC: 1 trục", r.Out);
            Assert.Contains("\"THOÁT NƯỚC: 3 trục", r.Out);
            Assert.Matches("\"2 tủ, \\d+ lộ; tổng Ptt tủ tổng \\d+,\\d kW\"", r.Out);
            Assert.Matches("\"\\d+ dòng\"", r.Out);
            Assert.Matches("\"Tầng 1: \\d+ thiết bị, \\d+ lộ\\\\nTầng 2: \\d+ thiết bị, \\d+ lộ\"", r.Out);
            Assert.Contains("\"Đã cập nhật 8 mặt bằng nền theo kiến trúc hiện tại.\"", r.Out);   // L, O, C, T on 2 floors
            Assert.Contains("\"4 trục; 7 thiết bị dùng nước\"", r.Out);
            Assert.Matches("\"\\d+ ký hiệu\"", r.Out);
            Assert.Contains("\"3 trang thuyết minh (điện + cấp thoát nước)\"", r.Out);
            var c = Count(r);
            Assert.Equal(0, N(c, "DEV:A:DH"));                    // ac=0: no air conditioners, no AC plan
            Assert.Equal(0, N(c, "NEN:A"));
            Assert.Contains("\"doi 2\"", r.Out);                  // the riser symbol on both supply plans
            Assert.Contains("\"xoa 0\"", r.Out);
            Assert.Contains("\"Lệnh vnm-dn không rõ: XYZ\"", r.Out);
        }

        [Fact]
        public void A_floor_with_no_rooms_or_no_storeys_gives_the_codes_message()
        {
            var r = Mep("DNBT\n\nDNCN\n(vnm-dn \"TM\" 0 0)\n", rooms: false);
            Assert.Equal(3, Regex.Matches(r.Out, "Không tìm thấy phòng \\(nhãn phòng KT_ROOM\\) trong vùng các tầng\\.").Count);
            r = Run("DNTN\n");
            Assert.Contains("Chưa khai báo tầng có vùng mặt bằng (lệnh TANG, hoặc vẽ bằng MBTD — tự khai báo).", r.Out);
        }

        // ── stairs and tanks ──
        const string Stairs = "-QLTH\nThang\nTB1\n\n-QLTH\nThang\nTB2\nloai=0\nB=1300\nHt=3000\nnT=19\n\n";
        const string Tanks = "-QLTH\nBe\nBE2\nL=3600\nB=2000\nH=2000\n\n";

        [Fact]
        public void Dtb_places_stair_flights()
        {
            var r = Run(Stairs + "DTB\nTB1\n0,0\nXoay\n10000,0\nKetthuc\nLIST\n");
            Assert.Contains("Đã đặt 2 thang TB1. Số vế tự đếm theo bản vẽ.", r.Out);
            var ins = Regex.Matches(r.Out, "INSERT\\s+Layer: \"[^\"]*\"\\s+block (\\S+) at \\(([-0-9.,]+)\\)(.*)").Cast<Match>().ToList();
            Assert.Equal(2, ins.Count);
            Assert.Equal(ins[0].Groups[1].Value, ins[1].Groups[1].Value);
            Assert.Contains("10000,0", ins[1].Groups[2].Value);
            Assert.Contains("rot 90", ins[1].Groups[3].Value);
        }

        [Fact]
        public void Cttb_draws_plan_and_sections_with_dimensions_for_two_stairs()
        {
            var r = Run(Stairs + "CTTB\nTB1\n0,0\nLIST\n");
            var r2 = Run(Stairs + "CTTB\nTB2\n0,0\nLIST\n");
            Assert.Contains("Đã vẽ chi tiết thang bộ TB1.", r.Out);
            Assert.Contains("Đã vẽ chi tiết thang bộ TB2.", r2.Out);
            var t = Texts(r); var t2 = Texts(r2);
            Assert.Contains("MẶT BẰNG KẾT CẤU THANG TB1", t); Assert.Contains("(HAI VẾ CHỮ U, CHIẾU NGHỈ)", t);
            Assert.Contains("1 - 1 (TB1)", t); Assert.Contains("2 - 2 (TB1)", t);
            Assert.Contains("MẶT BẰNG KẾT CẤU THANG TB2", t2); Assert.Contains("(MỘT VẾ THẲNG)", t2);
            Assert.Contains("+3.600", t); Assert.Contains("+3.000", t2);
            // flight widths: 1100 (default) and 1300
            Assert.Contains(1100, Dims(r)); Assert.DoesNotContain(1300, Dims(r));
            Assert.Contains(1300, Dims(r2));
        }

        [Fact]
        public void Ctbe_draws_plan_and_sections_with_the_tank_dimensions()
        {
            var r = Run(Tanks + "CTBE\nBE2\n30000,0\nLIST\n");
            Assert.Contains("Đã vẽ chi tiết bể ngầm BE2.", r.Out);
            var d = Dims(r);
            Assert.Contains(3600, d); Assert.Contains(2000, d);   // BE2 inside 3600 x 2000
            Assert.Contains(Texts(r), s => s.StartsWith("MẶT BẰNG"));
        }

        [Fact]
        public void Kctb_makes_a_structural_stair_from_an_architectural_one()
        {
            string line;
            var dwg = ArchStair(Repo.NewDir("home"), "Kind=3;H=3600;N=21;B=270;W=1000;", out line);
            var r = Open(dwg, "KCTB\n" + line + "\nKCTB\nL\nTB1\n0,0\nLIST\n");
            Assert.Contains("Đối tượng không thuộc cầu thang vẽ bằng lệnh THANG / MBTD (không có liên kết thang).", r.Out);
            Assert.Contains("Đã tạo thang bộ TB1: Hai vế chữ U (chiếu nghỉ), cao tầng 3600, 21 bậc, vế rộng 1000, bản dày 120.", r.Out);
            Assert.Contains("Đã vẽ chi tiết thang bộ TB1.", r.Out);
            Assert.Contains("MẶT BẰNG KẾT CẤU THANG TB1", Texts(r));
            Assert.Contains(1000, Dims(r));
        }

        [Fact]
        public void Vnm_be_draws_septic_and_water_tanks_of_two_sizes()
        {
            string home = Repo.NewDir("home");
            var r = Ok(Acad.Run("(vnm-be 50 \"Kind=0;People=6\" 0 0)\n(vnm-be 50 \"Kind=1;People=20\" 30000 0)\nLIST\n", home));
            Assert.Contains("Đã vẽ chi tiết bể phốt (bể tự hoại). Dung tích tính toán W = Wn + Wc = 0.30 + 0.45 = 0.75 m³ (6 người", r.Out);
            Assert.Contains("Đã vẽ chi tiết bể nước ngầm. Dung tích nước V = q·N·t = 150 × 20 × 1 / 1000 = 3.00 m³", r.Out);
            var t = Texts(r);
            Assert.Contains("MẶT BẰNG BỂ PHỐT", t); Assert.Contains("MẶT CẮT A-A", t);
            Assert.Contains("- Kích thước lòng bể 2420 x 1000 x 1600 mm, dung tích nước 2.86 m³.", t);
            // the reply hands LISP the dimensions (A B line rot text) and the spec to redraw
            Assert.Matches("\\(\\(\\d+\\.\\d+ \\d+\\.\\d+\\) \\(\\d+\\.\\d+ \\d+\\.\\d+\\) \\(\\d+\\.\\d+ \\d+\\.\\d+\\) 0\\.0 \"\"", r.Out);
            Assert.Matches("\\(\"SPEC\" \"Kind=1;[^\"]*People=20;", r.Out);
        }

        // ════════════ rules ════════════

        // q = 0,2·a·√N + K·N (a 2,15, K 0,002), not above 0,2·N; PPR sizes by inner diameter
        static readonly double[] Od = { 20, 25, 32, 40, 50, 63, 75, 90 }, Id = { 16.2, 20.4, 26.0, 32.6, 40.8, 51.4, 61.4, 73.6 };

        [Fact]
        public void Rule_fixture_units_give_flow_and_pipe_size()
        {
            var r = Mep("DNCN\nDNTN\nDNTM\n\nLIST\n");
            var t = Texts(r);
            Func<string, int> at = s => t.IndexOf(s);
            // supply fixture units per fixture (TCVN 4513): basin 0,33, WC 0,5, shower 0,67, kitchen sink 1
            int f = at("Thiết bị");
            Assert.Equal(new[] { "Lavabo", "0,33", "2", "có", "Xí bệt", "0,50", "2", "Vòi sen", "0,67", "2", "có", "Chậu rửa bếp", "1,00", "1", "có" }, t.Skip(f + 4).Take(15));
            // stack rows: trục, đoạn, ΣN, q, Ø, v — velocity ≤ 1,5 m/s on the stack, ≤ 2 on branches (min Ø25)
            Action<int, int, double, double> row = (i, cols, vmax, ntot) =>
            {
                double n = Num(t[i]), q = Num(t[i + 1]), d = Num(t[i + 2].Substring(1)), v = Num(t[i + 3]);
                Assert.Equal(ntot, n, 2);
                Assert.Equal(Math.Min(0.43 * Math.Sqrt(n) + 0.002 * n, 0.2 * n), q, 3);
                int k = Array.IndexOf(Od, d);
                Func<int, double> vel = j => q / 1000 / (Math.PI * Math.Pow(Id[j] / 1000, 2) / 4);
                Assert.Equal(vel(k), v, 2);
                Assert.True(vel(k) <= vmax && (Od[k - 1] < 25 || vel(k - 1) > vmax), "Ø" + d + " for q " + q);
            };
            int s = at("TC1");
            Assert.Equal("Tầng 2", t[s + 1]); row(s + 2, 6, 1.5, 0.33 + 0.5 + 0.67 + 1 + 0.33 + 0.5 + 0.67);
            Assert.Equal("TC1", t[s + 6]); Assert.Equal("Tầng 1", t[s + 7]); row(s + 8, 6, 1.5, 0.33 + 0.5 + 0.67 + 1);
            int b = t.IndexOf("lavabo, xí bệt, vòi sen");
            row(b + 1, 5, 2.0, 1.5);
            // drains (TCVN 4474): branch Ø and slope per fixture; waste stack Ø90 until its drainage units pass 16
            int dr = at("Đương lượng thoát");
            Assert.Equal(new[] { "Lavabo", "Thoát rửa", "42", "3%", "1", "2", "Xí bệt", "Thoát xí", "110", "2%", "3", "2", "Vòi sen", "Thoát rửa", "60", "3%", "2", "2" }, t.Skip(dr + 2).Take(18));
            int tr = t.IndexOf("TR1");
            Assert.Equal(new[] { "TR1", "Thoát rửa", "Tầng 1 – Tầng 2", "5", "8", "90" }, t.Skip(tr).Take(6));
            Assert.Equal(new[] { "TX1", "Thoát xí", "Tầng 1 – Tầng 2", "2", "6", "110" }, t.Skip(t.IndexOf("TX1")).Take(6));
        }

        [Fact]
        public void Rule_circuit_loads_demand_factors_breakers_and_phases()
        {
            var r = Mep("DNBT\n\nDNSD\n\nLIST\n");
            // rows of the load table: texts on one line, left to right, below its title
            var cells = Regex.Matches(r.Out, "^\\s+\\S+\\s+TEXT\\s+Layer: \"DN-CHU\"\\s+\"(.*)\" h [-0-9.E]+ at \\(([-0-9.E]+),([-0-9.E]+)\\)", RegexOptions.Multiline).Cast<Match>()
                .Select(m => new { T = m.Groups[1].Value, X = double.Parse(m.Groups[2].Value, IC), Y = double.Parse(m.Groups[3].Value, IC) }).ToList();
            var title = cells.First(c => c.T == "BẢNG TÍNH PHỤ TẢI");
            double x0 = cells.First(c => c.T == "STT" && c.Y < title.Y).X;
            var rows = cells.Where(c => c.Y < title.Y).GroupBy(c => c.Y).OrderByDescending(g => g.Key).Select(g => g.OrderBy(c => c.X).Select(c => c.T).ToList())
                .Where(g => Regex.IsMatch(g[0], "^\\d+$") && cells.Any(c => c.T == g[0] && c.X == x0)).ToList();
            double[] mcb = { 6, 10, 16, 20, 25, 32, 40, 50, 63, 80, 100, 125, 160, 200 };
            double sumTdt = 0; int nTdt = 0;
            foreach (var c in rows)
            {
                // STT, tủ, lộ, pha, tên, số TB (none on a feeder), P, Ks, Ptt, cosφ, Itt, aptomat, dây
                string code = c[2]; bool feeder = code[0] == 'F';
                int k = feeder ? 5 : 6, n = feeder ? 0 : int.Parse(c[5]);
                double p = Num(c[k]), ks = Num(c[k + 1]), ptt = Num(c[k + 2]), cos = Num(c[k + 3]), itt = Num(c[k + 4]);
                if (code[0] == 'S') { Assert.Equal(300 * n, p); Assert.Equal(Math.Max(0.4, Math.Min(1, 1.2 / Math.Sqrt(n))), ks, 2); }   // sockets 300 W each
                if (code[0] == 'L' || code[0] == 'R' || feeder) Assert.Equal(1, ks);
                Assert.True(Math.Abs(p * ks - ptt) <= p * 0.005 + 0.5, code + ": " + p + " × " + ks + " ≠ " + ptt);   // Ks shown to 2 places
                Assert.Equal(ptt / (220 * cos), itt, 1);
                // breaker: the next rating at or above max(Imin, 1,25 Itt); a feeder takes the floor board's own
                double inA = double.Parse(Regex.Match(c[k + 5], "(\\d+)A").Groups[1].Value, IC);
                double imin = code[0] == 'L' ? 10 : code[0] == 'R' && !c[4].StartsWith("Bình") && p <= 1500 ? 16 : 20;
                if (!feeder) Assert.Equal(mcb.First(x => x >= Math.Max(imin, 1.25 * itt) - 1e-6), inA);
                if (c[1] == "TĐT") { sumTdt += ptt; nTdt++; }
            }
            Assert.True(rows.Count > 10, rows.Count.ToString());
            // main board: Kđt by circuit count (≤ 3: 1, ≤ 5: 0,9, ≤ 9: 0,8, else 0,7) on the sum of its circuits
            var t = cells.Select(c => c.T).ToList();
            int tot = t.IndexOf("TỔNG TĐT (Kđt = 0,80)");
            Assert.Equal(9, nTdt);
            Assert.True(Math.Abs(sumTdt - Num(t[tot + 1])) <= nTdt && Math.Abs(0.8 * Num(t[tot + 1]) - Num(t[tot + 3])) <= 1, string.Join("|", t.Skip(tot).Take(4)));
        }

        [Fact]
        public void Rule_stair_riser_and_tread_fit()
        {
            // the architectural generator (StairForm, the Utilities pane, plans): odd riser count nearest 165 mm,
            // riser 140–180 mm, 2h + b 580–660 mm; values out of range are brought in and said
            Assert.Equal(new[] { 21, 19, 3 }, new[] { StairP.AutoN(3600), StairP.AutoN(3000), StairP.AutoN(100) });
            var ok = StairGen.Build(new StairP { H = 3600, N = 21, B = 270 }, 50);
            Assert.Empty(ok.Warn);
            Assert.Equal(171.4, ok.Hr, 1); Assert.Equal(20, ok.S);
            Assert.True(ok.Es.Count > 0 && ok.Sec.Count > 0 && ok.Dims.Count > 0 && ok.SecDims.Count > 0);
            var even = StairGen.Build(new StairP { H = 3000, N = 18, B = 280 }, 50);
            Assert.Equal(new[] { "Số bậc phải lẻ (19, 21, 23, 25…): 18 → dùng 19." }, even.Warn);
            Assert.Equal(19, even.N);
            Assert.Contains("Bậc cao 211.8 mm (> 180): tăng số bậc.", StairGen.Build(new StairP { H = 3600, N = 17 }, 50).Warn);
            var low = StairGen.Build(new StairP { H = 100, N = 21 }, 50);
            Assert.Contains("Đã chỉnh thông số ngoài khoảng: cao tầng 100 → 300.", low.Warn);
            Assert.Contains("Bậc thấp 14.3 mm (< 140): giảm số bậc.", low.Warn);
            // the structural stair made from an architectural one (KCTB) judges the same fit: 1200 is too little
            // height for 21 risers
            var r = Open(ArchStair(Repo.NewDir("home"), "Kind=0;H=1200;N=21;B=270;W=1000;"), "KCTB\nL\nTB1\n\n");
            Assert.Contains("Lưu ý: Vế 1: 2h + b = 384 ngoài khoảng 600 ± 30", r.Out);
        }
    }
}
