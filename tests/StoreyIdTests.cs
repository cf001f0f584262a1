using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;
using static TorvoLia.Tests.Acad;
using static TorvoLia.Tests.TestKit;

namespace TorvoLia.Tests
{
    /// <summary>Storeys, checking, estimates, rebar cutting, member IDs, IFC, dimension/layer standards, detail links
    /// and the start-up hooks, each run through acad.exe as a new user; then the rules they rest on.</summary>
    public class StoreyIdTests
    {
        // Three two-storey columns C1 and a beam D1 between the first two.
        const string Members = "-QLTH\nCot\nC1\nnt=2\n\nDCOT\nC1\n0,0\n6000,0\n0,4000\nKetthuc\n-QLD\nD1\n\nDD\nD1\n0,0\n6000,0\n\n\n";
        // Storey 1 framing the members, storey 2 at +3.6 m without a region yet.
        const string Storeys = "-TANG\nThem\nTầng 1\n0\nVung\nTầng 1\n-1000,-1000\n7000,5000\n\nThem\nTầng 2\n3.6\n\n";
        const string Plan = Members + Storeys;

        static string Dir() { return Repo.NewDir("kc"); }

        // ── J6 storeys ──
        [Fact]
        public void Tang_command_line_declares_copies_and_lists_storeys()
        {
            var r = Run(Members + "-TANG\nVung\nTầng 9\nThem\nTầng 1\n0\nVung\nTầng 1\n-1000,-1000\n7000,5000\n\nThem\nTầng 2\n3.6\n" +
                "Chep\nTầng 1\nTầng 2\nKhong\nKientruc\nTầng 2\nCo\nDanhsach\n\nLIST\n");
            Assert.Contains("Chưa có tầng này.", r.Out);
            // The copy lands right of storey 1 with a 3000 gap; the listing is sorted by elevation.
            Assert.Contains("Tầng 1         ±0.000  vùng -1000,-1000 – 7000,5000", r.Out);
            Assert.Contains("Tầng 2         +3.600  vùng 10000,-1000 – 18000,5000  [kiến trúc]", r.Out);
            Assert.Contains("Đã cập nhật 3 cột đi qua tầng trên.", r.Out);
            // Columns spanning two storeys show in storey 2 at the same place from its origin.
            foreach (string at in new[] { "(11000,0)", "(17000,0)", "(11000,4000)" })
                Assert.Contains("block DTOOLREF_C1 at " + at, r.Out);
            // Structural storeys get a title, architectural ones only the frame.
            Assert.Contains("\"MẶT BẰNG KẾT CẤU TẦNG 1 (±0.000)\"", r.Out);
            Assert.DoesNotContain("TẦNG 2 (+3.600)", r.Out);
            Assert.Equal(2, Count(r.Out, "LWPOLYLINE  Layer: \"KC-VUNG\""));
        }

        // Cancel at the copy-members prompt of Chep copies nothing; the command goes on.
        [Fact]
        public void Tang_copy_cancelled_at_the_members_prompt_copies_nothing()
        {
            var r = Run(Plan + "-TANG\nChep\nTầng 1\nTầng 2\n*Cancel*\nDanhsach\n\n");
            Assert.DoesNotContain("Đã chép", r.Out);
            Assert.Contains("Tầng 2         +3.600  (chưa có vùng mặt bằng)", r.Out);
        }

        [Fact]
        public void Cntang_redraws_frames_and_through_columns_without_stacking()
        {
            var r = Run("CNTANG\n" + Plan + "-TANG\nChep\nTầng 1\nTầng 2\nKhong\n\nCNTANG\nCNTANG\nLIST\n");
            Assert.Contains("Chưa có tầng nào có vùng mặt bằng (lệnh TANG).", r.Out);
            Assert.Equal(2, Count(r.Out, "Đã cập nhật khung mặt bằng các tầng và 3 cột đi qua tầng trên."));
            Assert.Equal(3, Count(r.Out, "block DTOOLREF_C1 at"));
            Assert.Equal(2, Count(r.Out, "LWPOLYLINE  Layer: \"KC-VUNG\""));
        }

        [Fact]
        public void Storey_lisp_functions_list_and_refresh()
        {
            var r = Run("(vnm-storeys)\n" + Plan + "-TANG\nChep\nTầng 1\nTầng 2\nKhong\n\n(vnm-storeys)\n(vnm-tang-refresh)\n");
            Assert.Contains("Command: (vnm-storeys)\nnil", r.Out);
            // (name elevation-mm has-region X0 Y0 X1 Y1 Ox Oy)
            Assert.Contains("((\"Tầng 1\" 0.0 1 -1000.0 -1000.0 7000.0 5000.0 -1000.0 -1000.0) " +
                "(\"Tầng 2\" 3600.0 1 10000.0 -1000.0 18000.0 5000.0 10000.0 -1000.0))", r.Out);
            Assert.Contains("Command: (vnm-tang-refresh)\n3", r.Out);
        }

        // TANG and DNTANG open their storey dialogs (modal) with the storeys declared: the run waits in it until it is closed.
        [Fact]
        public void Storey_dialogs_open()
        {
            DialogShows(Storeys + "TANG\n", "Dalmerix - Quản lý tầng — Công trình", "Tầng 1");
            DialogShows(Storeys + "DNTANG\n", "Dalmerix - Khai báo tầng (kiến trúc, điện nước) — Công trình", "Tầng 1");
        }

        // ── J8 checking ──
        [Fact]
        public void Raloi_prints_findings_for_a_planted_fault()
        {
            var r = Run("-RALOI\n" + Plan + "DD\nD1\n0,4000\n3000,4000\n\n\nRALOI\n-RALOI\n");
            Assert.Contains("--- Rà lỗi hồ sơ: 0 lỗi, 0 cảnh báo, 0 lưu ý ---", r.Out);
            // The beam ending at (3000,4000) rests on nothing: found by both twins.
            Assert.Equal(2, Count(r.Out, "[Lỗi] Dầm D1: gối thứ 2 không có cột hay dầm đỡ.  (3000, 4000)"));
            Assert.Equal(2, Count(r.Out, "[Lưu ý] Cột C1: đã đặt trên mặt bằng nhưng chưa vẽ chi tiết."));
            Assert.Equal(2, Count(r.Out, "--- Rà lỗi hồ sơ: 1 lỗi, 0 cảnh báo, 2 lưu ý ---"));
        }

        // ── J9 estimates ──
        // MADM gives the code table the user edits; KLDT takes its codes, and for storeys above the first height
        // threshold (#CAO 6 m) the "@2" rows when there are any (DinhMuc.Tier / Find).
        [Fact]
        public void Madm_table_edited_by_the_user_feeds_kldt()
        {
            string home = Repo.NewDir("home"), xl = Path.Combine(Dir(), "dt.xlsx");
            var r = Run("MADM\n", home);
            string table = Path.Combine(home, ".config", "TorvoLia", "MaDinhMuc.txt");
            Assert.Contains("Bảng mã định mức: " + table, r.Out);
            string text = File.ReadAllText(table);
            Assert.Contains("#CAO\t6\t28", text);
            Assert.Contains("BTCO\tAF.12224\tBê tông cột", text);
            File.WriteAllText(table, text.Replace("BTCO\tAF.12224", "BTCO\tAF.99999") + "BTCO@2\tAF.88888\tBê tông cột nhà cao\tm3\t1\n", new UTF8Encoding(true));
            Run(Plan + "-TANG\nThem\nTầng 3\n7.2\nVung\nTầng 3\n10000,-1000\n18000,5000\n\n\nDCOT\nC1\n11000,0\nKetthuc\nKLDT\n\nKhong\n" + xl + "\n", home);
            var t = Book(xl)["Tổng hợp theo phần"];
            Assert.Equal("TẦNG 1 (±0.000)", t["B5"]);
            Assert.Equal("AF.99999", Row(t, "Bê tông cột, tiết diện")["B"]);
            // the storey at +7.2 m: its column concrete (one column over two storeys) under the @2 row
            int high = RowNo(t, "TẦNG 3 (+7.200)");
            Assert.Equal("AF.88888", t["B" + (high + 1)]);
            Assert.Equal("Bê tông cột nhà cao", t["C" + (high + 1)]);
            Assert.Equal(2 * 0.22 * 0.3 * 2.9, Num(t["E" + (high + 1)]), 4);
        }

        [Fact]
        public void Kldt_workbook_reads_back_with_quantities()
        {
            string xl = Path.Combine(Dir(), "dt.xlsx");
            var r = Run("KLDT\nKhong\n" + Plan + "KLDT\n\nKhong\n" + xl + "\n");
            Assert.Contains("Chưa có khối lượng nào (chưa đặt cấu kiện hay nhập số lượng).", r.Out);
            Assert.Contains("Đã xuất 8 dòng khối lượng dự toán: " + xl, r.Out);
            var b = Book(xl);
            Assert.Equal(new[] { "Tiên lượng", "Tổng hợp theo mã", "Tổng hợp theo phần" }, b.Keys.ToArray());
            var t = b["Tiên lượng"];
            Assert.Equal("TẦNG 1 (±0.000)", t["B5"]);
            // Six column pieces (3 columns × 2 storeys) of 0.22 × 0.3 × 2.9 m.
            var conc = Row(t, "Bê tông cột");
            Assert.Equal("AF.12224", conc["B"]);
            Assert.Equal(1.1484, Num(conc["J"]), 4);
            var det = Row(t, "Cột C1: Bê tông cột 220x300");
            Assert.Equal(6 * 0.22 * 0.3 * 2.9, Num(det["E"]) * Num(det["F"]) * Num(det["G"]) * Num(det["H"]), 6);
            Assert.Equal(1.1484, Num(Row(b["Tổng hợp theo mã"], "AF.12224")["E"]), 4);
        }

        [Fact]
        public void Xkl_then_kldtn_merge_storeys_into_one_workbook()
        {
            string d = Dir(), tsv = Path.Combine(d, "kl.tsv"), xl = Path.Combine(d, "tong.xlsx");
            string xkl = "-XKL\n" + tsv + "\n{0}\n{1}\n{2}\n\n";
            var r = Run("KLDTN\n" + Path.Combine(d, "khong.tsv") + "\n" + Plan +
                string.Format(xkl, "TẦNG 2", "3.6", "Dam") + string.Format(xkl, "TẦNG 1", "0", "Than") + string.Format(xkl, "TẦNG 1", "0", "Than") +
                "KLDTN\n" + tsv + "\nNhà thử\n" + xl + "\n\n");
            Assert.Contains("Không thấy tệp: " + Path.Combine(d, "khong.tsv"), r.Out);
            Assert.Contains("Đã ghi 5 dòng khối lượng (TẦNG 2) vào " + tsv, r.Out);
            Assert.Equal(2, Count(r.Out, "Đã ghi 4 dòng khối lượng (TẦNG 1) vào " + tsv));
            // Writing a part again replaces its own lines.
            Assert.Equal(9, File.ReadAllLines(tsv).Length);
            Assert.Contains("Đã xuất 8 công việc, 2 phần, 9 dòng diễn giải: " + xl, r.Out);
            var b = Book(xl);
            Assert.Contains("Công trình: Nhà thử", b["Tiên lượng"]["A2"]);
            // Parts in elevation order: TẦNG 1 (0) before TẦNG 2 (+3.6).
            var parts = b["Tổng hợp theo phần"];
            Assert.Equal("TẦNG 1", parts["B5"]);
            Assert.Equal(1.1484, Num(parts["E6"]), 4);
            Assert.Equal("Bê tông cột, tiết diện ≤ 0,1 m2, đá 1x2, mác 250", parts["C6"]);
            Assert.Equal("TẦNG 2", parts["B10"]);
            Assert.Equal(0.3815, Num(Row(parts, "Bê tông xà dầm")["E"]), 4);
        }

        // ── J10 rebar cutting ──
        [Fact]
        public void Catthep_cutting_plans_add_up()
        {
            string xl = Path.Combine(Dir(), "cat.xlsx");
            var r = Run("CATTHEP\n\n\n\n" + Plan + "CATTHEP\nTatCa\n\n11700\n" + xl + "\n");
            Assert.Contains("Không có cốt thép để lập bảng cắt.", r.Out);
            Assert.Contains("Ø16 : cần    167.53 m →    20 cây (   234.00 m), hao hụt 28.4 %", r.Out);
            CheckPlans(Book(xl), 11700, new[] { 6, 16, 18 });
        }

        [Fact]
        public void Xthep_then_catthepn_cut_the_gathered_bars()
        {
            string d = Dir(), tsv = Path.Combine(d, "thep.tsv"), xl = Path.Combine(d, "catn.xlsx");
            var r = Run("CATTHEPN\n" + Path.Combine(d, "khong.tsv") + "\n" + Plan +
                "-XTHEP\n" + tsv + "\nB1\nDam\n-XTHEP\n" + tsv + "\nB2\nThan\nCATTHEPN\n" + tsv + "\n11700\n" + xl + "\n");
            Assert.Contains("Không thấy tệp: " + Path.Combine(d, "khong.tsv"), r.Out);
            Assert.Contains("Đã ghi 5 số hiệu thép (B1) vào " + tsv, r.Out);
            Assert.Contains("Đã ghi 2 số hiệu thép (B2) vào " + tsv, r.Out);
            Assert.Equal(7, File.ReadAllLines(tsv).Length);
            Assert.All(File.ReadAllLines(tsv), l => Assert.Equal(15, l.Split('\t').Length));
            // The same bars as CATTHEP cuts from the drawing itself.
            Assert.Contains("--- Bảng cắt thép tổng hợp (7 số hiệu, cây 11700 mm) ---", r.Out);
            Assert.Contains("Ø16 : cần    167.53 m →    20 cây (   234.00 m), hao hụt 28.4 %", r.Out);
            var b = Book(xl);
            Assert.Equal(new[] { "Tổng hợp", "Khối lượng", "Bảng cắt uốn", "Ø6", "Ø16", "Ø18" }, b.Keys.ToArray());
            CheckPlans(b, 11700, new[] { 6, 16, 18 });
        }

        // Rule (CutOpt): best-fit decreasing pairs pieces that fill a bar, identical bars make one pattern, a
        // piece longer than the stock takes whole bars and its tail is cut like any piece, and what is left
        // of a bar counts as a remnant only from 1 m.
        [Fact]
        public void Cutting_optimisation_rules()
        {
            string d = Dir(), tsv = Path.Combine(d, "cat.tsv"), xl = Path.Combine(d, "cat.xlsx");
            File.WriteAllLines(tsv, new[] {
                "B1\tA\tDầm\t1\t1\t16\tI\t6000\t\t6000\t3\t0\t0\t\t3Ø16",
                "B1\tB\tDầm\t1\t2\t16\tI\t5700\t\t5700\t3\t0\t0\t\t3Ø16",
                "B1\tC\tCột\t1\t3\t20\tI\t25000\t\t25000\t1\t0\t0\t\t1Ø20" }, new UTF8Encoding(false));
            var r = Run("CATTHEPN\n" + tsv + "\n11700\n" + xl + "\n");
            Assert.Contains("Ø16 : cần     35.10 m →     3 cây (    35.10 m), hao hụt 0.0 %", r.Out);
            Assert.Contains("Ø20 : cần     25.00 m →     3 cây (    35.10 m), hao hụt 28.8 %", r.Out);
            var b = Book(xl);
            Assert.Equal("3", b["Ø16"]["B5"]);
            Assert.Equal("6000 (A-1) + 5700 (B-2)", b["Ø16"]["C5"]);
            Assert.False(b["Ø16"].ContainsKey("B6"));
            Assert.Equal("11700 (C-3 (đoạn nguyên))", b["Ø20"]["C5"]);
            Assert.Equal("2", b["Ø20"]["B5"]);
            Assert.Equal("1600 (C-3 (đoạn cuối))", b["Ø20"]["C6"]);
            Assert.Equal("10100", b["Ø20"]["E6"]);
            Assert.Equal("0", b["Tổng hợp"]["H5"]);
            Assert.Equal("1", b["Tổng hợp"]["H6"]);
            CheckPlans(b, 11700, new[] { 16, 20 });
        }

        // Every cutting pattern fits its bar and what it leaves is stock minus used; the patterns of a diameter
        // use exactly its bars and add up to the length needed.
        static void CheckPlans(Dictionary<string, Dictionary<string, string>> b, int stock, int[] ds)
        {
            var sum = b["Tổng hợp"];
            foreach (int dd in ds)
            {
                var s = b["Ø" + dd];
                var sumRow = Row(sum, dd.ToString(IC), "A");
                int bars = 0; double used = 0;
                for (int i = 5; s.ContainsKey("B" + i); i++)
                {
                    int n = int.Parse(s["B" + i], IC), u = int.Parse(s["D" + i], IC);
                    Assert.True(u <= stock);
                    Assert.Equal(stock - u, int.Parse(s["E" + i], IC));
                    // the pieces listed make up the used length: "L (label) × k + ..."
                    int listed = Regex.Matches(s["C" + i], @"(?:^| \+ )(\d+) \((?:[^()]|\([^()]*\))*\)(?: × (\d+))?").Cast<Match>()
                        .Sum(m => int.Parse(m.Groups[1].Value, IC) * (m.Groups[2].Success ? int.Parse(m.Groups[2].Value, IC) : 1));
                    Assert.Equal(u, listed);
                    bars += n; used += (double)n * u;
                }
                Assert.Equal(int.Parse(sumRow["C"], IC), bars);
                Assert.Equal(Num(sumRow["B"]) * 1000, used, 3);
            }
        }

        // ── J11 member IDs ──
        [Fact]
        public void Ganid_places_ids_and_timid_finds_them()
        {
            var r = Run(Plan + "GANID\nGANID\nTIMID\nT1-D1-01\nTIMID\nt1-c1-1\nLIST\n");
            Assert.Contains("ID cấu kiện: 4 cấu kiện, 4 ID mới / sửa. Nhãn ID trên layer DALMERIX-ID (không in) — IDNHAN để tắt.", r.Out);
            Assert.Contains("ID cấu kiện: 4 cấu kiện, 0 ID mới / sửa.", r.Out);
            Assert.Contains("Tìm thấy 1 đối tượng mã T1-D1-01.", r.Out);
            Assert.Contains("Không có cấu kiện mã T1-C1-1. Mã gần giống: T1-C1-01", r.Out);
            foreach (string id in new[] { "T1-C1-01", "T1-C1-02", "T1-C1-03", "T1-D1-01" })
                Assert.Equal(1, Count(r.Out, "TEXT  Layer: \"DALMERIX-ID\"  \"" + id + "\""));
        }

        [Fact]
        public void Idnhan_switches_labels_off_and_on()
        {
            var r = Run(Plan + "GANID\nIDNHAN\nLIST\nIDNHAN\nLIST\n");
            Assert.Contains("Đã TẮT nhãn ID (xóa 4 nhãn; ID vẫn lưu trên cấu kiện).", r.Out);
            Assert.Contains("Đã BẬT nhãn ID (4 cấu kiện, layer DALMERIX-ID không in).", r.Out);
            var lists = r.Out.Split(new[] { "Command: LIST" }, StringSplitOptions.None);
            Assert.Equal(0, Count(lists[1], "Layer: \"DALMERIX-ID\""));
            Assert.Equal(4, Count(lists[2], "Layer: \"DALMERIX-ID\""));
        }

        [Fact]
        public void Dsid_lists_ids_to_excel()
        {
            string xl = Path.Combine(Dir(), "id.xlsx");
            var r = Run(Plan + "(vnm-id-pieces '((0 0 0) (6000 0 0)))\nDSID\n" + xl + "\n");
            Assert.Contains("Đã xuất 5 ID: " + xl, r.Out);
            var s = Book(xl)["Danh sách ID"];
            Assert.Equal(new[] { "T1-C1-01", "T1-C1-02", "T1-C1-03", "T1-D1-01", "T1-TG001" }, Enumerable.Range(5, 5).Select(i => s["B" + i]).ToArray());
            Assert.Equal("Dầm D1 (S6000)", s["D8"]);
            Assert.Equal("MẶT BẰNG KẾT CẤU TẦNG 1 (±0.000)", s["F5"]);
            Assert.Equal("Tường", s["C9"]);
        }

        [Fact]
        public void Id_lisp_functions_assign_and_name_wall_pieces()
        {
            var r = Run(Plan + "(vnm-id-assign)\n(vnm-id-pieces '((0 0 0) (6000 0 0) (6000 4000 0)))\n" +
                "(vnm-id-pieces '((6000 4000 0) (6000 0 0) (0 0 0)))\n(vnm-id-pieces '((0 4000 0) (0 0 0)))\n");
            Assert.Contains("Command: (vnm-id-assign)\n4", r.Out);
            Assert.Contains("(\"T1-TG001\" \"T1-TG002\")", r.Out);
            // The same pieces drawn the other way keep their IDs; a new piece takes the next number.
            Assert.Contains("(\"T1-TG002\" \"T1-TG001\")", r.Out);
            Assert.Contains("\"T1-TG003\"", r.Out);
        }

        // Rule (Ids.Assign): IDs are numbered per storey and member in reading order (top to bottom, then left
        // to right); kept IDs never move when members are added; a member copied to another storey takes that
        // storey's code, and one outside every storey has no code.
        [Fact]
        public void Id_assignment_rules()
        {
            var r = Run("-QLTH\nCot\nC2\n\n" + Plan + "DCOT\nC2\n0,0\nKetthuc\nGANID\nDCOT\nC1\n-500,4500\n30000,0\nKetthuc\nGANID\n" +
                "-TANG\nChep\nTầng 1\nTầng 2\nCo\n\nGANID\nLIST\n");
            Assert.Contains("ID cấu kiện: 5 cấu kiện, 5 ID mới / sửa.", r.Out);
            Assert.Contains("ID cấu kiện: 7 cấu kiện, 2 ID mới / sửa.", r.Out);
            Assert.Contains("ID cấu kiện: 9 cấu kiện, 2 ID mới / sửa.", r.Out);
            string list = r.Out.Substring(r.Out.LastIndexOf("Command: LIST"));
            // (0,4000) is read first, then (0,0) and (6000,0).
            Assert.Equal("T1-C1-01", Label(list, 0, 4000));
            Assert.Equal("T1-C1-02", Label(list, 0, 0, "T1-C1"));
            Assert.Equal("T1-C1-03", Label(list, 6000, 0));
            Assert.Equal("T1-C2-01", Label(list, 0, 0, "T1-C2"));
            // Added later above and left of the others: the next free number, the old ones unchanged.
            Assert.Equal("T1-C1-04", Label(list, -500, 4500));
            Assert.Equal("C1-01", Label(list, 30000, 0));
            // Copied to storey 2 with their IDs: renumbered under storey 2's code.
            Assert.Equal("T2-C2-01", Label(list, 11000, 0, "T2-C2"));
            Assert.Equal("T2-D1-01", Label(list, 11000, 0, "T2-D1"));
            Assert.Equal(1, Count(list, "\"T1-C2-01\""));
        }

        // The ID label of the member at (x, y) (labels sit 0.3 × their height of 200 right of and above it).
        static string Label(string list, double x, double y, string prefix = null)
        {
            string at = "at (" + (x + 60).ToString(IC) + "," + (y + 60).ToString(IC) + ")";
            return Regex.Matches(list, "TEXT  Layer: \"DALMERIX-ID\"  \"([^\"]+)\" h 200 " + Regex.Escape(at)).Cast<Match>()
                .Select(q => q.Groups[1].Value).FirstOrDefault(v => prefix == null || v.StartsWith(prefix));
        }

        // ── J12 IFC ──
        [Fact]
        public void Ifckc_exports_the_model_to_ifc()
        {
            string d = Dir(), a = Path.Combine(d, "a.ifc"), b = Path.Combine(d, "b.ifc"), c = Path.Combine(d, "c.ifc");
            var r = Run("-IFCKC\n" + a + "\n" + Plan + "-TANG\nChep\nTầng 1\nTầng 2\nKhong\n\n-IFCKC\n" + a + "\nIFCKC\n" + b +
                "\n(vnm-ifckc \"" + c + "\")\n(vnm-ifckc-items)\n");
            Assert.Contains("Chưa có cấu kiện kết cấu nào trên mặt bằng (khối DALMERIX_…) — không xuất IFC.", r.Out);
            Assert.Equal(3, Count(r.Out, "7 cấu kiện (6 cột, 1 dầm) trên 2 tầng; 224 thanh thép"));
            Assert.Contains("\"2: C1/cot D1/dam\"", r.Out);
            foreach (string f in new[] { a, b, c })
            {
                string ifc = File.ReadAllText(f);
                Assert.StartsWith("ISO-10303-21;", ifc);
                Assert.Contains("FILE_SCHEMA(('IFC2X3'));", ifc);
                Assert.EndsWith("END-ISO-10303-21;", ifc.TrimEnd());
                Assert.Equal(2, Count(ifc, "=IFCBUILDINGSTOREY("));
                Assert.Equal(6, Count(ifc, "=IFCCOLUMN("));
                Assert.Equal(1, Count(ifc, "=IFCBEAM("));
                Assert.Equal(224, Count(ifc, "=IFCSWEPTDISKSOLID("));
                Assert.Contains(",'T\\X2\\1EA7\\X0\\ng 2',$,$,", ifc);
                // Every instance referred to is defined, and only once.
                var defs = Regex.Matches(ifc, @"^#(\d+)=", RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value).ToList();
                Assert.Equal(defs.Count, defs.Distinct().Count());
                var set = new HashSet<string>(defs);
                foreach (Match m in Regex.Matches(Regex.Replace(ifc, "'[^']*'", "''"), @"(?<!^)#(\d+)", RegexOptions.Multiline))
                    Assert.Contains(m.Groups[1].Value, set);
            }
        }

        // Slab panels merged into a slab rebar plan (MBTS) go to the IFC once, as the plan, like in the schedules.
        [Fact]
        public void Ifckc_exports_merged_slab_panels_once()
        {
            string d = Dir(), a = Path.Combine(d, "a.ifc"), b = Path.Combine(d, "b.ifc");
            var r = Run("-QLTH\nSan\nS1\n\nDSAN\nS1\n0,0\n4000,3000\n4000,0\n8000,3000\n\n" +
                "-TANG\nThem\nTầng 1\n0\nVung\nTầng 1\n-1000,-1000\n9000,4000\n\n\n-IFCKC\n" + a + "\nMBTS\nALL\n\nMu\n\n-IFCKC\n" + b + "\n");
            Assert.Contains("2 cấu kiện (2 sàn) trên 1 tầng", r.Out);
            Assert.Contains("TẦNG 1: gộp 2 ô sàn", r.Out);
            Assert.Contains("1 cấu kiện (1 sàn) trên 1 tầng", r.Out);
            Assert.Equal(2, Count(File.ReadAllText(a), "=IFCSLAB("));
            Assert.Equal(1, Count(File.ReadAllText(b), "=IFCSLAB("));
            var kg = Regex.Match(r.Out.Substring(r.Out.LastIndexOf("Đã xuất IFC")), @"(\d+\.\d\d) tấn \(bảng thống kê (\d+\.\d\d) tấn\)");
            Assert.Equal(kg.Groups[2].Value, kg.Groups[1].Value);
        }

        // ── standards and links ──
        [Fact]
        public void Dimension_standard_builds_the_style_and_stamps_dimensions()
        {
            const string grid = "-MBD\n3600\n4200\n.\n.\nCo\n0,0\n";
            string dim = Handle(Run(grid + "LIST\n"), "DIMENSION ");
            var r = Run(grid + "(vnm-dim-std)\n(vnm-dim-std 50 T)\n(vnm-dim-apply (handent \"" + dim + "\"))\n(vnm-dim-apply (entlast))\n(vnm-dim-apply)\n");
            Assert.Contains("Command: (vnm-dim-std)\n(\"DALMERIX_1-100\" 0)", r.Out);
            Assert.Contains("Command: (vnm-dim-std 50 T)\n(\"DALMERIX_1-50\" 4)", r.Out);
            Assert.Contains("(vnm-dim-apply (handent \"" + dim + "\"))\nT", r.Out);
            // The last entity is a hatch, not a dimension.
            Assert.Contains("(vnm-dim-apply (entlast))\nnil", r.Out);
            Assert.Contains("(vnm-dim-apply)\nnil", r.Out);
        }

        // (vnm-kc-sync [objects] [update]) → (layers made or reset, objects set to ByLayer, objects on locked layers)
        [Fact]
        public void Layer_standard_sync_makes_and_resets_the_structural_layers()
        {
            var r = Run("(vnm-kc-sync nil nil)\n(vnm-kc-sync nil nil)\n(vnm-kc-sync)\n" + Plan + "(vnm-kc-sync T nil)\n");
            Assert.Contains("Command: (vnm-kc-sync nil nil)\n(19 0 0)\nCommand: (vnm-kc-sync nil nil)\n(0 0 0)", r.Out);
            Assert.Contains("Command: (vnm-kc-sync)\n(19 0 0)", r.Out);
            Assert.Contains("Command: (vnm-kc-sync T nil)\n(0 0 0)", r.Out);
        }

        [Fact]
        public void Kc_link_redraws_details_of_changed_blocks()
        {
            var r = Run("-QLTH\nCot\nC1\n\nDCOT\nC1\n0,0\nKetthuc\nCTC\nC1\n20000,0\n(vnm-kc-link)\n(vnm-kc-pending)\n" +
                "DCOT\nC1\n6000,0\nKetthuc\n(vnm-kc-pending)\n(vnm-kc-link)\n(vnm-kc-pending)\n");
            // Each placing of C1 queues its block; the link redraws the C1 detail drawn after the first one.
            Assert.Equal(2, Count(r.Out, "Dalmerix: mặt bằng kết cấu đổi — đã vẽ lại 1 chi tiết / bảng thép theo mặt bằng (U để hoàn tác).\n1\n"));
            Assert.Equal(2, Count(r.Out, "Command: (vnm-kc-pending)\n\"\""));
            Assert.Contains("Command: (vnm-kc-pending)\n\"DALMERIX_C1\"", r.Out);
        }

        // KcLink.Init, NameMigrate.Hook, LibStore.Init / KtGuard.Hook and MbtdWatch.Hook start with the plug-in.
        [Fact]
        public void Startup_hooks_run_in_acad()
        {
            string home = Repo.NewDir("home"), tmp = Path.Combine(home, "tmp");
            string old = Path.Combine(tmp, "dtl_cu"), fresh = Path.Combine(tmp, "dtl_moi");
            Directory.CreateDirectory(old); Directory.CreateDirectory(fresh);
            File.WriteAllText(Path.Combine(old, "a.dwg"), "x"); File.WriteAllText(Path.Combine(fresh, "b.dwg"), "x");
            Directory.SetLastWriteTime(old, DateTime.Now.AddHours(-13));
            File.SetLastWriteTime(Path.Combine(old, "a.dwg"), DateTime.Now.AddHours(-13));
            var r = Run("TUONG\n(vnm-kt-log \"locked\" \"\")\nTUONG\n-QLTH\nCot\nC1\n\nDCOT\nC1\n0,0\nKetthuc\n(vnm-kc-pending)\n", home,
                new Dictionary<string, string> { { "TMPDIR", tmp } });
            Assert.Contains("Dalmerix: lệnh TUONG thuộc phần Kiến trúc, nhưng phần này chưa nạp được vào bản vẽ: bộ nạp VNM_KT.lsp chưa chạy", r.Out);
            Assert.Contains("chưa nạp được vào bản vẽ: chưa có bản quyền — Dùng thử", r.Out);
            Assert.Contains("(vnm-kc-pending)\n\"DALMERIX_C1\"", r.Out);
            Assert.False(Directory.Exists(old));
            Assert.True(File.Exists(Path.Combine(fresh, "b.dwg")));
            string log = File.ReadAllText(Path.Combine(tmp, "TorvoLia.log"));
            Assert.Contains("Khoi dong Dalmerix", log);
            foreach (string hook in new[] { "KcLink", "NameMigrate", "LibStore", "KtGuard", "MbtdWatch" })
                Assert.DoesNotContain(hook, log);
        }

        static int RowNo(Dictionary<string, string> sheet, string text)
        {
            var hit = sheet.First(kv => kv.Value == text);
            return int.Parse(Regex.Match(hit.Key, "\\d+$").Value, IC);
        }
    }
}
