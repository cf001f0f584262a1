using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using static TorvoLia.Tests.TestKit;

namespace TorvoLia.Tests
{
    /// <summary>The structure jobs of the plug-in (foundations, beams, members, slabs, grid and common tools), run
    /// through acad.exe as a new user types them: one test per job, then the rules those jobs rest on.</summary>
    public class StructureTests
    {
        // ── shared preparation ──
        // A 3 × 2 grid: axes 1-2-3 at x = 0, 4000, 7000 and A-B at y = 0, 5000.
        const string Grid = "LUOI\n4000 3000\n5000\n0,0\n";
        // An item added on the command line: -QLM / -QLTH ask the kind first, -QLD does not.
        static string Add(string cmd, string kind, string name, params string[] kv)
        {
            return cmd + "\n" + (kind != null ? kind + "\n" : "") + name + "\n" + string.Concat(kv.Select(x => x + "\n")) + "\n";
        }
        static readonly string Pad = Add("-QLM", "Don", "M1", "A=2200", "B=2000");
        static readonly string Tie = Add("-QLM", "Giang", "GM1");
        // Three pads on axis A (1-A, 2-A, 3-A).
        static readonly string ThreePads = Pad + "DM\nM1\n0,0\n4000,0\n7000,0\n\n";
        static readonly string Beams = Add("-QLD", null, "D1", "b=220", "h=400") + Add("-QLD", null, "D2");
        // D1 along axis A over 1-2-3, D2 on axis 1 from A to B.
        static readonly string PlaceBeams = "DD\nD1\n0,0\n4000,0\n7000,0\n\n\nDD\nD2\n0,0\n0,5000\n\n\n";

        static Ran Run(params string[] parts) { return RunIn(null, parts); }
        static Ran RunIn(string home, params string[] parts)
        {
            var r = Acad.Run(string.Concat(parts), home);
            Assert.True(r.Code == 0, r.ToString());
            Assert.DoesNotContain("Unhandled exception", r.Out);
            return r;
        }
        // The run printed s (a pattern when re), or the failure shows all it printed.
        static void Has(Ran r, string s, bool re = false)
        {
            Assert.True(re ? Regex.IsMatch(r.Out, s) : r.Out.Contains(s), "not found: " + s + "\n" + r);
        }
        static void Times(Ran r, string s, int n) { Assert.True(Count(r.Out, s) == n, n + " × " + s + "\n" + r); }
        // LIST rows (the last LIST of the run) matching a pattern.
        static List<string> Rows(Ran r, string pattern)
        {
            int at = r.Out.LastIndexOf("Command: LIST", StringComparison.Ordinal);
            Assert.True(at >= 0, r.Out);
            return r.Out.Substring(at).Split('\n').Where(l => Regex.IsMatch(l, pattern)).ToList();
        }
        // ══════════════════════════ J5 grid ══════════════════════════

        [Fact]
        public void Luoi_and_Luoikt_draw_the_grid_on_their_layers_and_keep_it_for_the_next_command()
        {
            var r = Run(Grid, "LUOIKT\n\n\n\n", "LUOI\n.\n.\n", "LIST\n");
            Times(r, "Đã vẽ lưới 3 × 2 trục (1 → 3, A → B).", 2);
            // LUOIKT offers the spacings and the 1-A point stored by LUOI.
            Has(r, "Khoảng cách trục số (phương X) <4000 3000>:");
            Has(r, "Chọn vị trí giao trục 1-A <điểm đã dùng lần trước>:");
            Has(r, "Nhập ít nhất một khoảng cách trục.");
            var kc = Rows(r, "LINE  Layer: \"KC-TRUC\"");
            var kt = Rows(r, "LINE  Layer: \"KT-TRUC\"");
            Assert.Equal(5, kc.Count);
            Assert.Equal(5, kt.Count);
            Assert.Contains(kc, l => l.Contains("from (4000,-2500) to (4000,7500)"));
            Assert.Contains(Rows(r, "DIMENSION  Layer: \"KC-KT\""), l => l.Contains("measurement 7000"));
        }

        // ══════════════════════════ J1 foundations ══════════════════════════

        [Fact]
        public void Qlm_line_adds_footings_that_DM_places()
        {
            var r = Run(Pad, Add("-QLM", "Don", "M1"), Add("-QLM", "Coc", "P1", "Bx=3"),
                "DM\nX9\n", ThreePads.Substring(Pad.Length), "DM\nM1\nXoay\n0,5000\nKetthuc\n", "LIST\n");
            Has(r, "Đã thêm móng đơn M1.");
            Has(r, "Đã có cấu kiện tên M1.");
            Has(r, "Đã thêm móng cọc P1.");
            Has(r, "Không hiểu \"Bx=3\"");
            Has(r, "Không có cấu kiện tên X9 (có: M1, P1).");
            Has(r, "Đã đặt 3 móng đơn M1.");
            var ins = Rows(r, "INSERT .*block DALMERIX_M1 ");
            Assert.Equal(4, ins.Count);
            Assert.Contains(ins, l => l.Contains("at (0,5000) rot 90"));
        }

        [Fact]
        public void Mba_Gm_and_Gmb_draw_strips_and_tie_beams_by_length()
        {
            var r = Run(Add("-QLM", "Bang", "MB1"), Tie,
                "MBA\nMB1\n0,5000\n4000,5000\n0,0\n50,0\n4000,5000\n7000,5000\n\n",
                "GM\nGM1\n0,0\n4000,0\n7000,0\n\n\n", "GMB\n", "LIST\n");
            Has(r, "Móng băng MB1 đoạn 1: L = 4000 mm.");
            Has(r, "Đoạn quá ngắn.");
            Has(r, "Móng băng MB1 đoạn 2: L = 3000 mm.");
            // A tie beam runs between column faces: centre to centre less "tru" at each end.
            Has(r, "Giằng GM1 đoạn 1: L = 3700 mm.");
            Has(r, "Giằng GM1 đoạn 2: L = 2700 mm.");
            Assert.Single(Rows(r, "block DALMERIX_MB1_L4000 at \\(2000,5000\\) rot 0"));
            Assert.Single(Rows(r, "block DALMERIX_MB1_L3000 at \\(5500,5000\\)"));
            Assert.Single(Rows(r, "block DALMERIX_GM1_L3700 at \\(2000,0\\)"));
            Has(r, "Đã vẽ lại đường bao móng băng \\([1-9]\\d* đoạn nét\\)", true);
            // The outline of the strip run on axis B: 4000 + 3000 long, 1600 wide.
            Assert.Single(Rows(r, "LINE  Layer: \"KC-MB\"  from \\(4000,5800\\) to \\(0,5800\\) len 4000"));
            Assert.Single(Rows(r, "LINE  Layer: \"KC-MB\"  from \\(0,5800\\) to \\(0,4200\\) len 1600"));
        }

        [Fact]
        public void Mbm_line_lays_strips_per_span_on_the_grid()
        {
            var r = Run(Add("-QLM", "Bang", "MB1"), Pad, Tie,
                "-MBM\n4000 3000\n5000\nMB1\nNgang\nTungnhip\n.\nM1\nGM1\n0,0\n", "LIST\n");
            Has(r, "Đã vẽ: lưới 3×2 trục, 4 đoạn móng băng, 0 móng tại giao trục, 0 đoạn giằng.");
            Assert.Equal(2, Rows(r, "block DALMERIX_MB1_L4800 ").Count);
            Assert.Equal(2, Rows(r, "block DALMERIX_MB1_L3800 ").Count);
            Assert.Equal(5, Rows(r, "LINE  Layer: \"KC-TRUC\"").Count);
            // Without strips, pads go to every crossing and ties between them.
            r = Run(Pad, Tie, "-MBM\n4000 3000\n5000\n.\nM1\nGM1\n0,0\n", "LIST\n");
            Has(r, "Đã vẽ: lưới 3×2 trục, 0 đoạn móng băng, 6 móng tại giao trục, 7 đoạn giằng.");
            Assert.Equal(6, Rows(r, "block DALMERIX_M1 ").Count);
        }

        [Fact]
        public void Ctm_and_Ctmn_draw_footing_details_with_the_item_sizes()
        {
            var r = Run(ThreePads, Tie, "CTM\nM1\n0,-10000\n", "LIST\n");
            Has(r, "Đã vẽ chi tiết móng đơn M1.");
            var d = Dims(r);
            Assert.Contains(2200.0, d);
            Assert.Contains(2000.0, d);
            r = Run(ThreePads, Tie, "GM\nGM1\n0,0\n4000,0\n\n\n", "CTMN\nM1 GM1 XX\n20000,0\n", "LIST\n");
            Has(r, "Không có móng tên XX — bỏ qua.");
            Has(r, "Đã vẽ chi tiết 2 cấu kiện: M1, GM1.");
            Assert.Contains(2200.0, Dims(r));
            // The tie beam's detail covers all its drawn runs.
            Assert.Single(Rows(r, "TEXT .*\"THỐNG KÊ CỐT THÉP GIẰNG MÓNG GM1 \\(TỔNG L = 3.70 m\\)\""));
        }

        [Fact]
        public void Klm_writes_the_quantity_workbook_with_its_totals()
        {
            string home = Repo.NewDir("home");
            var r = RunIn(home, ThreePads + "KLM\n\nkl.xlsx\n");
            string file = Path.Combine(home, "kl.xlsx");
            Has(r, "Đã xuất khối lượng móng: 1 nhóm cấu kiện — bê tông ");
            var q = Book(file)["Khối lượng"];
            Assert.Equal("BẢNG KHỐI LƯỢNG MÓNG", q["A1"]);
            // Lean concrete: 3 pads × (2200 + 200) × (2000 + 200) × 100.
            Assert.Equal("Móng đơn M1: Bê tông lót", q["B6"]);
            Assert.Equal(3 * 2.4 * 2.2 * 0.1, Num(q["I5"]), 6);
            var t = Book(file)["Thống kê thép"];
            Assert.Equal("M1", t["A5"]);
            string total = t.First(kv => kv.Value == "TỔNG CỘNG (kg)").Key.Substring(1);
            double kg = Num(t["I" + total]);
            Assert.Contains("cốt thép " + kg.ToString("0.0", IC) + " kg", r.Out);
            Assert.True(kg > 100, r.Out);
        }

        [Fact]
        public void Tkm_draws_the_foundation_rebar_table_and_the_summary_when_asked()
        {
            var r = Run(ThreePads, "TKM\n\n0,-5000\n", "-TSC\nkcThepTH=1\n\n", "TKM\n\n20000,-5000\n", "LIST\n");
            Times(r, "Đã vẽ bảng thống kê thép móng.", 2);
            Has(r, "Đã vẽ bảng tổng hợp cốt thép.");
            Assert.Equal(2, Rows(r, "TEXT .*\"BẢNG THỐNG KÊ CỐT THÉP MÓNG\"").Count);
            Assert.Single(Rows(r, "TEXT .*\"BẢNG TỔNG HỢP CỐT THÉP\""));
            // Bar 1: bottom bars along X, 2200 long, 12 per pad, 3 pads.
            Assert.NotEmpty(Rows(r, "TEXT .*\"2200\" h 62.5 at \\(2400,"));
            Assert.NotEmpty(Rows(r, "TEXT .*\"3\" h 62.5 at \\(3237.5,"));
        }

        // ══════════════════════════ J2 beams ══════════════════════════

        [Fact]
        public void Qld_line_and_DD_place_beams_by_their_supports()
        {
            var r = Run(Beams, Add("-QLD", null, "D1"), "DD\nD1\n0,0\n40,0\n4000,0\n7000,0\n\n\n", "DD\nZZ\n", "LIST\n");
            Has(r, "Đã thêm dầm D1.");
            Has(r, "Đã có cấu kiện tên D1.");
            // A support less than 100 beyond the last one is skipped.
            Has(r, "Đã đặt dầm D1: 2 nhịp (4000 + 3000).");
            Has(r, "Không có cấu kiện tên ZZ (có: D1, D2).");
            Assert.Single(Rows(r, "block DALMERIX_D1_S4000-3000 at \\(0,0\\) rot 0"));
        }

        [Fact]
        public void Mbd_line_draws_columns_and_beams_on_the_grid()
        {
            var r = Run(Beams, "-MBD\n4000 3000\n5000\nD1\nD2\nCo\n0,0\n", "LIST\n");
            Has(r, "Đã vẽ: 2 dầm theo trục chữ, 3 dầm theo trục số, 6 cột.");
            Assert.Equal(2, Rows(r, "block DALMERIX_D1_S4000-3000 ").Count);
            Assert.Equal(3, Rows(r, "block DALMERIX_D2_S5000 .* rot 90").Count);
            Assert.Equal(5, Rows(r, "LINE  Layer: \"KC-TRUC\"").Count);
        }

        [Fact]
        public void Gda_cuts_beam_outlines_and_reports_the_crossings()
        {
            var r = Run(Beams, PlaceBeams, "GDA\n");
            Has(r, "Đã vẽ lại đường bao dầm \\([1-9]\\d* đoạn nét\\)", true);
            Has(r, "Giao nhau dầm: 1 chỗ — trừ bê tông 0\\.\\d{3} m3", true);
        }

        [Fact]
        public void Ctd_and_Ctdn_draw_beam_details_at_the_drawn_spans()
        {
            var r = Run(Beams, PlaceBeams, "CTD\nD1\n0,-10000\n", "CTD\nNOPE\n", "LIST\n");
            Has(r, "Đã vẽ chi tiết dầm D1.");
            Has(r, "Không có cấu kiện tên NOPE (có: D1, D2).");
            Assert.Contains(4000.0, Dims(r));
            Assert.Contains(3000.0, Dims(r));
            r = Run(Beams, PlaceBeams, "CTDN\n\n0,-10000\n", "LIST\n");
            Has(r, "Đã vẽ chi tiết 2 cấu kiện: D1, D2.");
            Assert.Contains(5000.0, Dims(r));
        }

        // Rule: with hooks off, the second bottom layer bends up at both ends with the legs of the first, also where
        // the top bars run on into the slab (keoL).
        [Fact]
        public void Second_bottom_layer_keeps_the_bottom_legs()
        {
            var r = Run(Add("-QLD", null, "D1", "b=220", "h=400", "nBot=4", "lBot=2", "keoL=1000"),
                "DD\nD1\n0,0\n4000,0\n7000,0\n\n\n", "CTD\nD1\n0,-10000\n", "LIST\n");
            // Bottom bars along the whole 7000 beam: down, along, up again (x, y of four vertices).
            var legs = Rows(r, "LWPOLYLINE  Layer: \"KC-THEP\"  4 vertices, len").Select(l =>
                Regex.Matches(l, @"\((-?[\d.]+),(-?[\d.]+)\)").Cast<Match>().SelectMany(m => new[] { Num(m.Groups[1].Value), Num(m.Groups[2].Value) }).ToArray())
                .Where(v => v[4] - v[2] > 6000 && v[1] > v[3] && v[3] == v[5] && v[7] > v[5]).Select(v => new[] { v[1] - v[3], v[7] - v[5] }).ToList();
            Assert.Equal(2, legs.Count);
            Assert.Equal(legs[0], legs[1]);
        }

        [Fact]
        public void Kld_and_Tkd_count_the_drawn_beams()
        {
            string home = Repo.NewDir("home");
            var r = RunIn(home, Beams + PlaceBeams + "KLD\n\nd.xlsx\nTKD\n\n0,-5000\nLIST\n");
            Has(r, "Đã xuất khối lượng dầm: 3 nhóm cấu kiện — bê tông \\d+\\.\\d{3} m³", true);
            var q = Book(Path.Combine(home, "d.xlsx"))["Khối lượng"];
            Assert.Equal("BẢNG KHỐI LƯỢNG DẦM", q["A1"]);
            Assert.Contains(q.Values, v => v.StartsWith("Dầm D1 (4000+3000)"));
            Has(r, "Đã vẽ bảng thống kê thép dầm.");
            Assert.Single(Rows(r, "TEXT .*\"BẢNG THỐNG KÊ CỐT THÉP DẦM\""));
        }

        // ══════════════════════════ J3 members ══════════════════════════

        [Fact]
        public void Qlth_line_and_Dcot_place_columns_turned_and_at_every_crossing()
        {
            var r = Run(Grid, Add("-QLTH", "Cot", "C1", "b=300", "h=500"), Add("-QLTH", "Cot", ""),
                "DCOT\nC1\n0,0\nXoay\n4000,0\nGiaotruc\nALL\n\n", "LIST\n");
            Has(r, "Đã thêm cột C1.");
            Has(r, "Đã thêm cột C2.");            // an empty name takes the next free one
            Has(r, "Đã đặt 4 cột tại giao trục (bỏ qua chỗ đã có cột).");
            Has(r, "Đã đặt 6 cột C1.");
            var c = Rows(r, "block DALMERIX_C1 ");
            Assert.Equal(6, c.Count);
            Assert.Contains(c, l => l.Contains("at (4000,0) rot 90"));
        }

        [Fact]
        public void Dvach_Dlt_Dova_Dtb_Dbe_place_members_by_length_or_point()
        {
            var r = Run(Add("-QLTH", "Vach", "V1"), Add("-QLTH", "Lanhto", "LT1"), Add("-QLTH", "Ovang", "OV1"),
                Add("-QLTH", "Thang", "TB1"), Add("-QLTH", "Be", "BE1"),
                "DVACH\nV1\n0,5000\n4000,5000\n\n", "DLT\nLT1\n0,0\n0,2000\n\n", "DOVA\nOV1\n7000,0\n7000,3000\n\n",
                "DTB\nTB1\n10000,0\n\n", "DBE\nBE1\nXoay\n15000,0\n\n", "LIST\n");
            Has(r, "Vách V1 thứ 1: L = 4000 mm.");
            Has(r, "Lanh tô LT1 thứ 1: L = 2000 mm.");
            Has(r, "Ô văng OV1 thứ 1: L = 3000 mm.");
            Has(r, "Đã đặt 1 thang TB1.");
            Has(r, "Đã đặt 1 bể BE1.");
            Assert.Single(Rows(r, "block DALMERIX_V1_L4000 at \\(2000,5000\\)"));
            Assert.Single(Rows(r, "block DALMERIX_LT1_L2000 "));
            Assert.Single(Rows(r, "block DALMERIX_OV1_L3000 "));
            Assert.Single(Rows(r, "block DALMERIX_TB1 at \\(10000,0\\)"));
            Assert.Single(Rows(r, "block DALMERIX_BE1 at \\(15000,0\\) rot 90"));
        }

        [Fact]
        public void Member_details_CTTH_and_each_kind_command_and_CTNT()
        {
            var r = Run(Add("-QLTH", "Cot", "C1", "b=300", "h=500"), Add("-QLTH", "Vach", "V1"), Add("-QLTH", "Lanhto", "LT1"),
                Add("-QLTH", "Ovang", "OV1"), Add("-QLTH", "Thang", "TB1"), Add("-QLTH", "Be", "BE1"), Add("-QLTH", "San", "S1"),
                "CTTH\nC1\n0,-10000\n", "CTC\n\n0,-20000\n", "CTV\n\n10000,-10000\n", "CTLT\n\n20000,-10000\n",
                "CTOV\n\n30000,-10000\n", "CTTB\n\n40000,-10000\n", "CTBE\n\n50000,-10000\n", "CTS\n\n60000,-10000\n",
                "CTC\nV1\n", "CTNT\nC1 V1\n0,-40000\n", "LIST\n");
            foreach (var s in new[] { "cột C1", "vách V1", "lanh tô LT1", "ô văng OV1", "thang bộ TB1", "bể ngầm BE1", "sàn S1" })
                Assert.Contains("Đã vẽ chi tiết " + s + ".", r.Out);
            Times(r, "Đã vẽ chi tiết cột C1.", 2);
            // CTC only offers columns.
            Has(r, "Không có cấu kiện tên V1 (có: C1).");
            Has(r, "Đã vẽ chi tiết 2 cấu kiện: C1, V1.");
            Assert.Contains(500.0, Dims(r));
        }

        [Fact]
        public void Klth_and_Tkth_count_members_and_slabs()
        {
            string home = Repo.NewDir("home");
            var r = RunIn(home, Grid + Add("-QLTH", "Cot", "C1") + Add("-QLTH", "San", "S1")
                + "DCOT\nC1\nGiaotruc\nALL\n\nDSAN\nS1\n0,0\n4000,5000\n\nKLTH\n\nt.xlsx\nTKTH\n\n0,-20000\nLIST\n", home);
            Has(r, "Đã xuất khối lượng cấu kiện thân: 2 nhóm cấu kiện");
            var q = Book(Path.Combine(home, "t.xlsx"))["Khối lượng"];
            Assert.Equal("BẢNG KHỐI LƯỢNG CẤU KIỆN THÂN", q["A1"]);
            Assert.Contains(q, kv => kv.Key.StartsWith("D") && kv.Value == "6" && q["B" + kv.Key.Substring(1)].StartsWith("Cột C1"));
            Assert.Contains(q.Values, v => v.StartsWith("Sàn S1"));
            Has(r, "Đã vẽ bảng thống kê thép cấu kiện thân.");
            Assert.Single(Rows(r, "TEXT .*\"BẢNG THỐNG KÊ CỐT THÉP CẤU KIỆN THÂN\""));
        }

        // ══════════════════════════ J4 slabs ══════════════════════════

        [Fact]
        public void Dsan_places_panels_by_corners_and_by_grid_cells()
        {
            var r = Run(Grid, Add("-QLTH", "San", "S1"), "DSAN\nS1\n0,0\n4000,5000\nGiaotruc\nALL\n\n", "LIST\n");
            Has(r, "Đã đặt 1/2 ô (bỏ qua ô đã có sàn S1).");
            Has(r, "Đã đặt 2 ô sàn S1.");
            Assert.Single(Rows(r, "block DALMERIX_S1_P4000x5000 at \\(2000,2500\\)"));
            Assert.Single(Rows(r, "block DALMERIX_S1_P3000x5000 at \\(5500,2500\\)"));
        }

        [Fact]
        public void Santd_makes_one_slab_type_per_cell_size_and_Mbts_joins_them()
        {
            var r = Run(Grid, "SANTD\n\n120\n", "MBTS\n\nSAN1\nMu\n0,-20000\n", "LIST\n");
            Has(r, "Đã vẽ 2 ô sàn dày 120: S1 (4000x5000) × 1, S2 (3000x5000) × 1.");
            Assert.Single(Rows(r, "block DALMERIX_S1_P4000x5000 "));
            Has(r, "SAN1: gộp 2 ô sàn → \\d+ nhóm thép lớp dưới", true);
            Assert.NotEmpty(Rows(r, "Layer: \"KC-THEP"));
        }

        // ══════════════════════════ J5 common tools ══════════════════════════

        [Fact]
        public void Tsc_and_Suack_edit_parameters_that_the_details_then_show()
        {
            var r = Run(ThreePads, "-TSC\nname=Nha A\nfoo=1\n\n", "-SUACK\nM1\nA=2600\nbogus\n\n", "-SUACK\nZZZ\n",
                "CTM\nM1\n0,-10000\n", "KLM\n\n\n", "LIST\n");
            Has(r, "Không có thông số chung \"foo\".");
            Has(r, "Đã lưu thông số chung.");
            Has(r, "Không hiểu \"bogus\"");
            Has(r, "Đã sửa móng đơn M1.");
            Has(r, "Không có cấu kiện tên ZZZ.");
            Assert.Contains(2600.0, Dims(r));
            // The project name set by -TSC names the workbook.
            Has(r, "Nha A_KhoiLuongMong.xlsx");
        }

        [Fact]
        public void Ten_renames_an_item_its_blocks_and_details()
        {
            var r = Run(ThreePads, Tie, "CTM\nM1\n0,-10000\n", "TEN\nM1\nMX\n", "TEN\nMX\n\n", "TEN\nMX\nGM1\n", "TEN\nQQ\n",
                "KLM\n\n\n", "LIST\n");
            Has(r, "Đã đổi tên móng đơn M1 → MX; vẽ lại 1 chi tiết.");
            Has(r, "Tên không được để trống.");
            Has(r, "Đã có cấu kiện tên GM1.");
            Has(r, "Không có cấu kiện tên QQ.");
            // The placed pads follow the new name and are still counted.
            Assert.Equal(3, Rows(r, "block DALMERIX_MX ").Count);
            Assert.Empty(Rows(r, "block DALMERIX_M1 "));
            Has(r, "Đã xuất khối lượng móng: 2 nhóm cấu kiện");
            Assert.NotEmpty(Rows(r, "TEXT .*\"MX\""));
        }

        [Fact]
        public void Cn_redraws_details_and_tables_after_a_change()
        {
            var r = Run(ThreePads, "CTM\nM1\n0,-10000\n", "TKM\n\n20000,0\n", "-SUACK\nM1\nA=3000\n\n", "CN\n", "LIST\n");
            Has(r, "Đã cập nhật ký hiệu 1 cấu kiện, vẽ lại 2 chi tiết / bảng thống kê.");
            var d = Dims(r);
            Assert.Contains(3000.0, d);
            Assert.DoesNotContain(2200.0, d);
            Assert.Single(Rows(r, "TEXT .*\"BẢNG THỐNG KÊ CỐT THÉP MÓNG\""));
        }

        [Fact]
        public void Mau_makes_a_sample_drawing_with_new_sample_items()
        {
            var r = Run("MAU\n\n", "LIST\n");
            Has(r, "Đã vẽ: lưới 5×3 trục, 0 đoạn móng băng, 15 móng tại giao trục, 22 đoạn giằng.");
            Has(r, "Đã tạo bản vẽ mẫu: mặt bằng móng, chi tiết M1, GM1 và bảng thống kê thép (cấu kiện mẫu mới: M1, GM1 — sửa trong QLM).");
            Assert.Equal(15, Rows(r, "block DALMERIX_M1 ").Count);
            Assert.Single(Rows(r, "TEXT .*\"BẢNG THỐNG KÊ CỐT THÉP MÓNG\""));
        }

        // ══════════════════════════ rules ══════════════════════════

        // Rule: a quantity workbook that exists is read back (XOld); "Ghitiep" continues it two rows below its
        // last row and leaves out the members it already lists, "Ghide" (Enter) writes it anew.
        [Fact]
        public void Quantity_workbook_is_continued_or_rewritten()
        {
            string home = Repo.NewDir("home");
            var r = RunIn(home, ThreePads + Tie + "KLM\n\nk.xlsx\nGM\nGM1\n0,0\n4000,0\n\n\nKLM\n\nk.xlsx\nGhitiep\n");
            // GM1 was counted by hand (1) before it was drawn; drawn, it is a new group.
            Has(r, "File đã có 1 cấu kiện này (M1). [Ghitiep/Ghide] <Ghide>: Ghitiep");
            Has(r, "(ghi tiếp, bỏ 1 nhóm đã có)");
            string file = Path.Combine(home, "k.xlsx");
            var t = Book(file)["Thống kê thép"];
            var heads = t.Where(kv => kv.Value == "THỐNG KÊ CỐT THÉP MÓNG").Select(kv => int.Parse(kv.Key.Substring(1))).OrderBy(n => n).ToList();
            Assert.Equal(2, heads.Count);
            int last = t.Keys.Where(k => int.Parse(k.Substring(1)) < heads[1]).Max(k => int.Parse(k.Substring(1)));
            Assert.Equal(last + 3, heads[1]);
            // The new block lists the drawn tie beam only.
            var names = t.Where(kv => kv.Key[0] == 'A' && int.Parse(kv.Key.Substring(1)) > heads[1] + 3 && !kv.Value.StartsWith("T")).Select(kv => kv.Value).ToList();
            Assert.Equal(new[] { "GM1 (tổng L = 3.70 m, 1 đoạn, 1 tuyến)" }, names);
            Assert.Contains("M1", t.Values);
            Assert.Contains("GM1", t.Values);
            r = RunIn(home, "-QLM\nDon\nM1\n\nKLM\n\nk.xlsx\n\n");
            Has(r, "File đã có 1 cấu kiện này (M1).");
            Assert.Single(Book(file)["Thống kê thép"].Values.Where(v => v == "THỐNG KÊ CỐT THÉP MÓNG"));
        }

        // Rule: groups without steel rows (the crossing deductions) are read back from "Khối lượng", so a workbook
        // continued with all its groups already in it gets nothing written twice.
        [Fact]
        public void Continued_workbook_writes_crossing_deductions_once()
        {
            string home = Repo.NewDir("home");
            var r = RunIn(home, Add("-QLM", "Bang", "MB1"), "MBA\nMB1\n0,0\n4000,0\n\nMBA\nMB1\n2000,-2000\n2000,2000\n\n",
                "KLM\n\nk.xlsx\nKLM\n\nk.xlsx\nGhitiep\n");
            Has(r, "File đã có 2 cấu kiện này (MB1 (L=4.00 m; sườn 2.80 m), giao nhau). [Ghitiep/Ghide] <Ghide>: Ghitiep");
            Has(r, "File đã có đủ các cấu kiện này — không ghi thêm.");
            // One deduction line each for lean concrete, concrete and formwork.
            Assert.Equal(3, Book(Path.Combine(home, "k.xlsx"))["Khối lượng"].Values.Count(v => v.StartsWith("Móng băng giao nhau: ")));
        }

        // Rule: objects picked with Chon are the scope: only they are counted, and a table drawn for a
        // selection is not redrawn by CN (it no longer knows the selection).
        [Fact]
        public void Chosen_objects_limit_quantities_and_tables()
        {
            string prep = ThreePads + "LIST\n";
            string h = Handle(Run(prep), "INSERT .*block DALMERIX_M1 at \\(4000,0\\)");
            string home = Repo.NewDir("home");
            var r = RunIn(home, prep + "KLM\nChon\n" + h + "\nk.xlsx\nTKM\nChon\n" + h + "\n0,-5000\nCN\n");
            Has(r, "Đã xuất khối lượng móng (vùng chọn): 1 nhóm cấu kiện");
            var q = Book(Path.Combine(home, "k.xlsx"))["Khối lượng"];
            Assert.Equal("Móng đơn M1: Bê tông lót", q["B6"]);
            Assert.Equal("1", q["D6"]);
            Has(r, "Đã vẽ bảng thống kê thép móng (vùng chọn).");
            Has(r, "vẽ lại 0 chi tiết / bảng thống kê.");
        }

        // Rule: a detail of an auto-counted linear item is drawn at its most common drawn length, and its
        // quantities go by each length.
        [Fact]
        public void Detail_follows_the_most_common_drawn_length()
        {
            var r = Run(Add("-QLTH", "Vach", "V1"), "DVACH\nV1\n0,0\n5300,0\n0,1000\n5300,1000\n0,2000\n2100,2000\n\n",
                "CTV\n\n0,-5000\n", "LIST\n");
            var d = Dims(r);
            Assert.Contains(5300.0, d);
            Assert.DoesNotContain(2100.0, d);
            Assert.Equal(2, Rows(r, "block DALMERIX_V1_L5300 ").Count);
        }

        // Rule: a sloped canopy with one layer (no d3) draws one row of distribution bars, as many as its
        // schedule counts.
        [Fact]
        public void Sloped_canopy_draws_the_distribution_bars_it_schedules()
        {
            var r = Run(Add("-QLTH", "Ovang", "OV1", "goc=30"), "CTOV\n\n0,0\n", "LIST\n");
            Has(r, "Đã vẽ chi tiết ô văng OV1.");
            // Schedule row 2 counts 4 distribution bars a member; the section shows 4 dots.
            Assert.Equal(4, Rows(r, "LWPOLYLINE  Layer: \"KC-THEP\"  2 vertices, closed").Count);
            Assert.Single(Rows(r, "TEXT .*\"4\" h 62.5 at \\([\\d.]+,-1162.5\\)"));
        }

        // Rule: Enter at the item prompt takes the current item, which the last command stored in the drawing.
        [Fact]
        public void Enter_takes_the_item_used_last()
        {
            var r = Run(Pad, Add("-QLM", "Don", "M10"), "DM\n\n0,0\n\n", "CTM\nM1\n*Cancel*\n", "DM\n\n4000,0\n\n", "KLM\n\n\n", "LIST\n");
            Has(r, "Đặt móng đơn / đài cọc — tên cấu kiện (M1, M10) <M10>: ");
            Has(r, "Đặt móng đơn / đài cọc — tên cấu kiện (M1, M10) <M1>: ");
            Assert.Single(Rows(r, "block DALMERIX_M10 at \\(0,0\\)"));
            Assert.Single(Rows(r, "block DALMERIX_M1 at \\(4000,0\\)"));
        }

        // ══════════════════════════ dialogs ══════════════════════════

        // The managers and plan dialogs open their form (standard input: not a script, so no command-line
        // fallback); the command then waits in the dialog, with nothing thrown.
        [Fact]
        public void Dialog_commands_open_their_form()
        {
            var cmds = new[] { "QLM", "QLD", "QLTH", "MBM", "MBD", "LUOI" };
            var ps = cmds.Select(c => { var a = new AcadLive(Repo.NewDir("home")); a.Send(c); return a; }).ToList();
            try
            {
                for (int i = 0; i < ps.Count; i++) ps[i].Wait(() => ps[i].Out.Contains("Command: " + cmds[i]), cmds[i] + " to start", 60000);
                Thread.Sleep(3000);
                for (int i = 0; i < ps.Count; i++)
                {
                    string o = ps[i].Out;
                    Assert.False(ps[i].P.HasExited, cmds[i] + " ended:\n" + o + ps[i].Err);
                    string after = o.Substring(o.IndexOf("Command: " + cmds[i], StringComparison.Ordinal));
                    Assert.DoesNotContain("\nCommand:", after.Substring(1));
                    Assert.DoesNotContain("xception", after + ps[i].Err);
                }
            }
            finally { foreach (var p in ps) Proc.End(p.P); }
        }
    }
}
