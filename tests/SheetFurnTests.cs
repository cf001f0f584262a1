using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using static TorvoLia.Tests.TestKit;

namespace TorvoLia.Tests
{
    /// <summary>Sheets and printing (DTR*, DTRK*, -CHENMODEL, INBO), furniture (vnm-furnish and its panel, DMNT) and the
    /// block library (CNTV, TVNGUON, vnm-lib-*, vnm-kt-*), run through acad.exe as a user does. What a user brings in
    /// (an architect's figures, shop frames, a room drawn with walls and a door, an old drawing with library blocks) is
    /// saved by the test in the stand-in's drawing format and inserted with the plug-in's -CHENMODEL; the block
    /// library folder is saved the same way into the run's HOME.</summary>
    public class SheetFurnTests
    {
        // ── drawings the user brings ──
        /// <summary>Library blocks: name, file, width along the wall, depth; the back (wall) face is y = 0, as the catalogue's TREN.</summary>
        static readonly string[][] LibBlocks =
        {
            new[] { "Bồn cầu", "bathroom", "400", "700" }, new[] { "Lavabo", "bathroom", "600", "460" },
            new[] { "Giường ngủ", "bed", "1780", "2150" }, new[] { "Tab đầu giường", "bed", "450", "400" },
            new[] { "Sofa văng", "sofa", "2200", "900" }, new[] { "Bàn ăn", "dining-table", "1600", "900" },
            new[] { "Ghế ăn", "chair", "460", "480" }, new[] { "Tủ lạnh", "kitchen", "600", "650" },
            new[] { "Bếp nấu", "kitchen", "730", "430" }, new[] { "Chậu rửa", "kitchen", "900", "450" },
        };

        /// <summary>The block library folder in HOME (APPDATA\TorvoLia\Block Library\By Category), one plain drawing per
        /// catalogue file; the bathroom blocks carry the library's own "G" mark (not yet stamped).</summary>
        static string Library(string home)
        {
            string dir = Path.Combine(home, ".config", "TorvoLia", "Block Library", "By Category");
            foreach (var file in LibBlocks.GroupBy(b => b[1]))
                Save(Path.Combine(dir, file.Key + ".dwg"), d =>
                {
                    foreach (var b in file)
                    {
                        double w = double.Parse(b[2], IC), dp = double.Parse(b[3], IC);
                        var id = d.Block(b[0], Rect(-w / 2, -dp, w / 2, 0), new Line(new Point3d(-w / 2, -dp, 0), new Point3d(w / 2, 0, 0)));
                        if (file.Key != "bathroom") continue;
                        d.App("DALMERIX_LIB");
                        ((BlockTableRecord)d.Tr.GetObject(id, OpenMode.ForWrite)).XData = new ResultBuffer(new TypedValue(1001, "DALMERIX_LIB"), new TypedValue(1000, "G"));
                    }
                });
            return dir;
        }

        /// <summary>An architect's figures: an elevation and a section at 1:100, two details at 1:20 (named by their
        /// title texts with a "TL 1:x" line), and a callout pointing at CHI TIẾT 1.</summary>
        static string ArchFigures(string home)
        {
            return Save(Path.Combine(home, "kien truc.dwg"), d =>
            {
                double[][] f = { new[] { 0.0, 18000, 9000, 100 }, new[] { 30000.0, 18000, 11000, 100 }, new[] { 60000.0, 3000, 2000, 20 }, new[] { 70000.0, 2000, 3000, 20 } };
                string[] names = { "MẶT ĐỨNG TRỤC 1-5", "MẶT CẮT A-A", "CHI TIẾT 1 - BẬC TAM CẤP", "CHI TIẾT 2 - LAN CAN" };
                for (int i = 0; i < f.Length; i++)
                {
                    double x = f[i][0], w = f[i][1], h = f[i][2], s = f[i][3];
                    d.Add(Rect(x, 0, x + w, h), "KT-TUONG");
                    d.Text(x, -8 * s, names[i], 5 * s, "KT-CHU");
                    d.Text(x, -12 * s, "TL 1:" + s, 3 * s, "KT-CHU");
                }
                d.App("VNM_CALLOUT");
                d.Text(5000, 5000, "CHI TIẾT 1", 250, "KT-CHIDAN").XData = new ResultBuffer(new TypedValue(1001, "VNM_CALLOUT"), new TypedValue(1000, "CHI TIẾT 1"));
            });
        }

        /// <summary>What the MEP jobs leave: the lighting background copy of Tầng 1 with its title, and a water riser diagram.</summary>
        static string MepFigures(string home)
        {
            return Save(Path.Combine(home, "dien nuoc.dwg"), d =>
            {
                d.App("VNM_DN");
                var nen = d.Add(new BlockReference(Point3d.Origin, d.Block("DALMERIX_DN_NEN_L_Tang_1", Rect(0, 0, 20000, 15000))), "DN-NEN");
                nen.XData = new ResultBuffer(new[] { "NEN", "L", "Tầng 1", "0", "0", "20000", "15000", "0", "0" }.Select(v => new TypedValue(1000, v)).Prepend(new TypedValue(1001, "VNM_DN")).ToArray());
                d.Text(8000, 600, "MẶT BẰNG CHIẾU SÁNG TẦNG 1", 500, "DN-CHU").XData = new ResultBuffer(new TypedValue(1001, "VNM_DN"), new TypedValue(1000, "TEN"), new TypedValue(1000, "L"), new TypedValue(1000, "Tầng 1"));
                for (int i = 0; i < 6; i++)
                    d.Add(new Line(new Point3d(50000 + i * 1000, 0, 0), new Point3d(50000 + i * 1000, 8000, 0)), "DN-SODO").XData = new ResultBuffer(new TypedValue(1001, "VNM_DN"), new TypedValue(1000, "SODO"), new TypedValue(1000, "NUOC"));
                d.Text(50000, 8300, "SƠ ĐỒ NGUYÊN LÝ CẤP NƯỚC", 250, "DN-CHU").XData = new ResultBuffer(new TypedValue(1001, "VNM_DN"), new TypedValue(1000, "SODO"), new TypedValue(1000, "NUOC"));
            });
        }

        /// <summary>Shop frames on VNM_TRANG, each labelled "order|scale|flags|group|title": five beam drawings, the
        /// last one twice as long.</summary>
        static string ShopFrames(string home)
        {
            return Save(Path.Combine(home, "shop.dwg"), d =>
            {
                for (int i = 0; i < 5; i++)
                {
                    double x = i * 30000, w = i == 4 ? 24000 : 12000, h = i % 2 == 0 ? 8000 : 14000;
                    d.Add(Rect(x, 0, x + w, h), "VNM_TRANG");
                    d.Text(x + 200, 200, (i + 1) + "|" + (i < 2 ? 25 : 50) + "|" + (i == 0 ? "P" : "") + "|DẦM|DẦM D" + (i + 1) + " — CỐT THÉP", 100, "VNM_TRANG");
                    d.Add(Rect(x + 500, 500, x + w - 500, h - 500), "KC-BT");
                }
            });
        }

        // ── rooms for the furniture jobs: kind, outline x0 y0 x1 y1, door (x, y, angle, width); the dining room is tight
        // (2.8 x 2.6 m): only the 600 walkway behind the chairs keeps its table from turning along the long wall ──
        static readonly object[][] Rooms =
        {
            new object[] { "WC", 0.0, 0.0, 1800.0, 2400.0, 900.0, 0.0, 0.0, 700.0 },
            new object[] { "BEP", 3000.0, 0.0, 6000.0, 2600.0, 4500.0, 0.0, 0.0, 900.0 },
            new object[] { "KHACH", 0.0, 4000.0, 5000.0, 8000.0, 0.0, 5500.0, 1.5708, 900.0 },
            new object[] { "AN", 6000.0, 4000.0, 8800.0, 6600.0, 8400.0, 4000.0, 0.0, 600.0 },
            new object[] { "", 0.0, 10000.0, 3600.0, 13800.0, 3000.0, 10000.0, 0.0, 900.0 },
        };
        static double R(object[] r, int i) { return (double)r[i]; }

        /// <summary>The LISP call a room command (BTWC, BTBEP, ...) makes for the picked room polyline and its door.</summary>
        static string Furnish(object[] r, string flags)
        {
            Func<double, string> n = v => v.ToString(IC);
            return "(vnm-furnish \"" + r[0] + "\"" + flags + " '((" + n(R(r, 1)) + " " + n(R(r, 2)) + ") (" + n(R(r, 3)) + " " + n(R(r, 2)) + ") (" + n(R(r, 3)) + " " + n(R(r, 4)) + ") (" + n(R(r, 1)) + " " + n(R(r, 4)) + ")) '((1 "
                + n(R(r, 5)) + " " + n(R(r, 6)) + " " + n(R(r, 7)) + " " + n(R(r, 8)) + " " + n(R(r, 8)) + ")))\n";
        }

        /// <summary>The rooms drawn as wall polylines (the bedroom with its top wall missing) with a door block at each door.</summary>
        static string RoomPlan(string home)
        {
            return Save(Path.Combine(home, "phong.dwg"), d =>
            {
                d.App("KT_OPENING");
                var door = d.Block("CUA_DI", new Line(Point3d.Origin, new Point3d(900, 0, 0)), new Arc(Point3d.Origin, 900, 0, Math.PI / 2));
                foreach (var r in Rooms)
                {
                    double x0 = R(r, 1), y0 = R(r, 2), x1 = R(r, 3), y1 = R(r, 4);
                    if ((string)r[0] == "") { d.Add(new Line(new Point3d(x0, y1, 0), new Point3d(x0, y0, 0)), "KT-TUONG"); d.Add(new Line(new Point3d(x0, y0, 0), new Point3d(x1, y0, 0)), "KT-TUONG"); d.Add(new Line(new Point3d(x1, y0, 0), new Point3d(x1, y1, 0)), "KT-TUONG"); }
                    else d.Add(Rect(x0, y0, x1, y1), "KT-TUONG");
                    double a = R(r, 7), w = R(r, 8);
                    var br = d.Add(new BlockReference(new Point3d(R(r, 5) - Math.Cos(a) * w / 2, R(r, 6) - Math.Sin(a) * w / 2, 0), door) { Rotation = a, ScaleFactors = new Scale3d(w / 900) }, "KT-CUA");
                    br.XData = new ResultBuffer(new TypedValue(1001, "KT_OPENING"), new TypedValue(1040, 0.0), new TypedValue(1040, w), new TypedValue(1040, 200.0));
                }
            });
        }

        // ── reading LIST ──
        sealed class Ins { public string Name, Layer; public double X, Y, Rot, Scale; }
        static List<Ins> Inserts(Ran r)
        {
            return Regex.Matches(r.Out, "^\\s+\\S+\\s+INSERT\\s+Layer: \"([^\"]*)\"\\s+block (.+?) at \\(([-0-9.E]+),([-0-9.E]+)\\) rot ([-0-9.E]+) scale ([-0-9.E]+),", RegexOptions.Multiline)
                .Cast<Match>().Select(m => new Ins { Layer = m.Groups[1].Value, Name = m.Groups[2].Value, X = double.Parse(m.Groups[3].Value, IC), Y = double.Parse(m.Groups[4].Value, IC), Rot = double.Parse(m.Groups[5].Value, IC), Scale = double.Parse(m.Groups[6].Value, IC) }).ToList();
        }

        /// <summary>Sheet blocks (VNM_TO_&lt;number&gt;_…) in LIST order, each with the figure blocks LIST prints after it.</summary>
        static List<Tuple<Ins, List<Ins>>> ModelSheets(Ran r)
        {
            var outp = new List<Tuple<Ins, List<Ins>>>();
            foreach (var i in Inserts(r))
                if (i.Name.StartsWith("VNM_TO_")) outp.Add(Tuple.Create(i, new List<Ins>()));
                else if (i.Name.StartsWith("VNM_TRANGM_") && outp.Count > 0) outp[outp.Count - 1].Item2.Add(i);
            return outp;
        }

        /// <summary>Each figure's corner lies inside the drawing frame of its sheet (20 mm left, 10 mm elsewhere), in paper mm.</summary>
        static void FiguresInFrames(List<Tuple<Ins, List<Ins>>> sheets, double w, double h)
        {
            foreach (var s in sheets)
                foreach (var f in s.Item2)
                {
                    double px = (f.X - s.Item1.X) / s.Item1.Scale, py = (f.Y - s.Item1.Y) / s.Item1.Scale;
                    Assert.True(px >= 20 - 1e-6 && px < w - 10 && py >= 10 - 1e-6 && py < h - 10, f.Name + " at " + px + "," + py + " mm on " + s.Item1.Name);
                }
        }

        const string TwoStoreys = "-TANG\nThem\nTầng 1\n0\nThem\nTầng 2\n3.6\nVung\nTầng 1\n0,0\n20000,15000\n\nVung\nTầng 2\n30000,0\n50000,15000\n\n\n";
        const string TwoColumns = "-QLTH\nCot\nC1\n\nCTC\nC1\n0,-30000\n-QLTH\nCot\nC2\n\nCTC\nC2\n20000,-30000\n";

        // ════════════ sheets and printing ════════════

        [Fact]
        public void Dtr_lays_out_storey_plans_and_column_details_on_model_sheets_with_an_index()
        {
            var r = Acad.Run("DTR\nA3\nKC-\nModel\nCo\n" + TwoStoreys + TwoColumns + "DTR\nA3\nKC-\nModel\nCo\nLIST\n");
            Assert.Contains("Không có nội dung để dàn trang", r.Out);
            var m = Regex.Match(r.Out, "Đã dàn (\\d+) tờ khổ A3 trên Model, phía trên bản vẽ \\(kèm tờ danh mục KC-00, (\\d+) hình, \\d+ đối tượng chép vào khối hình[^)]*\\): ([^\\n]*)\\.");
            Assert.True(m.Success, r.ToString());
            int n = int.Parse(m.Groups[1].Value), figs = int.Parse(m.Groups[2].Value);
            // two plans at 1:100 (one a sheet: 204 mm plans do not sit side by side on A3), then the column details
            Assert.True(n >= 3 && figs >= 4, m.Value);
            Assert.Equal(string.Join(", ", Enumerable.Range(0, n + 1).Select(i => "KC-" + i.ToString("00"))), m.Groups[3].Value);
            var sheets = ModelSheets(r);
            Assert.Equal(Enumerable.Range(0, n + 1).Select(i => "VNM_TO_KC-" + i.ToString("00") + "_").ToList(), sheets.Select(s => s.Item1.Name.Substring(0, 13)).ToList());
            Assert.Empty(sheets[0].Item2);                                        // the index sheet holds the table only
            Assert.Equal(new[] { 100.0, 100.0 }, sheets.Skip(1).Take(2).Select(s => s.Item1.Scale));
            Assert.Equal(figs, sheets.Sum(s => s.Item2.Count));
            FiguresInFrames(sheets, 420, 297);
        }

        [Fact]
        public void Dtrkt_packs_architectural_figures_and_fills_the_callout_with_the_sheet_number()
        {
            string home = Repo.NewDir("home");
            var r = Acad.Run("-CHENMODEL\n" + ArchFigures(home) + "\n0\nDTRKT\nA3\nKT-\nModel\nCo\nLIST\n", home);
            Assert.Contains("Đã ghi số tờ vào 1 chỉ dẫn chi tiết", r.Out);
            Assert.Contains("Đã dàn 2 tờ khổ A3 trên Model, phía trên bản vẽ (kèm tờ danh mục KT-00, 4 hình,", r.Out);
            var sheets = ModelSheets(r);
            Assert.Equal(new[] { 100.0, 100.0, 20.0 }, sheets.Select(s => s.Item1.Scale));
            // elevation, section and the narrow CHI TIẾT 2 (at 1:20 on the 1:100 sheet) share KT-01; CHI TIẾT 1 gets KT-02
            Assert.Equal(new[] { 0, 3, 1 }, sheets.Select(s => s.Item2.Count));
            Assert.Contains(5.0, sheets[1].Item2.Select(f => f.Scale));
            Assert.Contains("CHI TIẾT 1 — XEM BẢN VẼ KT-02", Texts(r));
            // A3 with the title strip on the right (55 mm): figures stay left of it
            FiguresInFrames(sheets, 420 - 55, 297);
        }

        [Fact]
        public void Dtrdn_puts_the_mep_plan_and_diagram_on_dn_sheets()
        {
            string home = Repo.NewDir("home");
            var r = Acad.Run("DTRDN\nA3\nDN-\nModel\nCo\n-CHENMODEL\n" + MepFigures(home) + "\n0\nDTRDN\nA3\nDN-\nModel\nCo\nLIST\n", home);
            Assert.Contains("Không có hình điện nước để dàn trang", r.Out);
            Assert.Contains("Đã dàn 2 tờ khổ A3 trên Model, phía trên bản vẽ (kèm tờ danh mục DN-00, 2 hình,", r.Out);
            var sheets = ModelSheets(r);
            Assert.Equal(new[] { "VNM_TO_DN-00_", "VNM_TO_DN-01_", "VNM_TO_DN-02_" }, sheets.Select(s => s.Item1.Name.Substring(0, 13)));
            Assert.Equal(new[] { 0, 1, 1 }, sheets.Select(s => s.Item2.Count));
            FiguresInFrames(sheets, 420, 297);
        }

        [Fact]
        public void Dtrk_makes_layout_sheets_from_shop_frames_scaling_down_what_does_not_fit()
        {
            string home = Repo.NewDir("home");
            var r = Acad.Run("DTRK\nA2\nSD-\n\nBỘ SHOP\n-CHENMODEL\n" + ShopFrames(home) + "\n0\nDTRK\nA2\nSD-\n\nBỘ SHOP\n(vnm-inbo-snap)\n", home);
            Assert.Contains("Không có khung trang (đa tuyến kín trên lớp VNM_TRANG", r.Out);
            Assert.Contains("Đã dàn 4 tờ khổ A2 (kèm danh mục SD-00): SD-00, SD-01, SD-02, SD-03, SD-04.", r.Out);
            // 12 x 8 m at 1:25 is 480 mm: wider than A2 less the 90 mm title strip
            Assert.Contains("DẦM D1 — CỐT THÉP: lớn hơn khổ giấy ở 1:25, đặt ở 1:30", r.Out);
            Assert.Contains("(Layout1-, SD-00, SD-01, SD-02, SD-03, SD-04)", Lisp(r, "(vnm-inbo-snap)"));
        }

        [Fact]
        public void Dtrkm_assembles_the_shop_sheets_in_model_space()
        {
            string home = Repo.NewDir("home");
            var r = Acad.Run("-CHENMODEL\n" + ShopFrames(home) + "\n0\nDTRKM\nA2\nSD-\n2\nBỘ SHOP\nLIST\n", home);
            Assert.Contains("Đã ghép trong Model 4 tờ khổ A2 (kèm danh mục SD-01).", r.Out);
            var sheets = Inserts(r).Where(i => i.Name.StartsWith("VNM_TO_")).ToList();
            Assert.Equal(new[] { "VNM_TO_SD-01", "VNM_TO_SD-02", "VNM_TO_SD-03", "VNM_TO_SD-04", "VNM_TO_SD-05" }, sheets.Select(s => s.Name));
            Assert.Equal(new[] { 30.0, 30.0, 40.0, 75.0, 50.0 }, sheets.Select(s => s.Scale));
            // sheets sit side by side, none overlapping the next (A2 = 594 mm wide at its own scale)
            for (int i = 1; i < sheets.Count; i++) Assert.True(sheets[i].X >= sheets[i - 1].X + 594 * sheets[i - 1].Scale - 1e-6);
        }

        [Fact]
        public void Dtrkm_run_again_in_the_same_drawing_names_the_new_scale_notes_apart()
        {
            string home = Repo.NewDir("home");
            string again = "-CHENMODEL\n" + ShopFrames(home) + "\n0\nDTRKM\nA2\nSD-\n2\nBỘ SHOP\n";
            var r = Acad.Run(again + again + "LIST\n", home);
            // SD-04 holds 1:50 and 1:75 figures: the second run's scale notes skip the first run's block names
            Assert.Equal(2, Count(r.Out, "Đã ghép trong Model 4 tờ khổ A2 (kèm danh mục SD-01)."));
            Assert.Equal(new[] { "VNM_TL_0003", "VNM_TL_0004" }, Inserts(r).Where(i => i.Name.StartsWith("VNM_TL_")).Select(i => i.Name));
        }

        [Fact]
        public void Chenmodel_inserts_another_drawings_model_shifted_in_y()
        {
            string home = Repo.NewDir("home");
            string dwg = Save(Path.Combine(home, "nha ben.dwg"), d => { d.Add(Rect(0, 0, 6000, 4000), "KT-TUONG"); d.Text(100, 100, "NHÀ BÊN", 250, "KT-CHU"); });
            var r = Acad.Run("-CHENMODEL\n" + dwg + "\n-5000\nLIST\n", home);
            Assert.Contains("Đã chèn Model của " + dwg + ".", r.Out);
            Assert.Contains("LWPOLYLINE  Layer: \"KT-TUONG\"  4 vertices, closed, len 20000, area 24000000: (0,-5000) (6000,-5000) (6000,-1000) (0,-1000)", r.Out);
            Assert.Contains("\"NHÀ BÊN\" h 250 at (100,-4900)", r.Out);
        }

        [Fact]
        public void Inbo_plots_the_chosen_layout_sheets_into_one_pdf()
        {
            var r = Acad.Run("INBO\nhoso.pdf\n" + TwoStoreys + "DTR\nA3\nKC-\nLayout\nCo\nINBO\nhoso.pdf\n");
            Assert.Contains("Chưa chọn trang nào để in.", r.Out);              // only the empty Layout1
            Assert.Contains("Đã dàn 2 trang khổ A3 (kèm trang danh mục KC-00, 2 hình): KC-00, KC-01, KC-02.", r.Out);
            Assert.Contains("Đã in 3 trang (Layout) ra hoso.pdf", r.Out);
            Assert.Contains("acad: plot of 3 page(s) to hoso.pdf", r.Err);
        }

        [Fact]
        public void Vnm_inbo_snap_renders_the_print_dialog_with_the_sheets()
        {
            string home = Repo.NewDir("home"), png = Path.Combine(home, "inbo.png");
            var r = Acad.Run(TwoStoreys + "DTR\nA3\nKC-\nModel\nCo\n(vnm-inbo-snap \"" + png + "\" \"Model\")\n", home);
            Assert.Equal("\"1 / 3 (KC-00, KC-01, KC-02)\"", Lisp(r, "(vnm-inbo-snap"));
            Assert.True(new FileInfo(png).Length > 0);
        }

        /// <summary>Rule: every drawing lands on a sheet once, inside the frame, clear of the title block / strip and of
        /// every other drawing, for random sets on every paper the commands use (DTR plain, DTRKT strip pair, DTRK strip).</summary>
        [Fact]
        public void Rule_sheet_packing_keeps_boxes_inside_the_frame_and_apart()
        {
            var rnd = new Random(7);
            Paper land, port; Paper.StripPair("A2", out land, out port);
            var papers = new[] { Paper.Of("A3"), Paper.Of("A4D"), Paper.Of("A1"), new Paper { Name = "A2", W = 594, H = 420, TbR = 90 } };
            double[] scales = { 20, 25, 50, 100 };
            for (int set = 0; set < 240; set++)
            {
                var boxes = new List<SheetBox>();
                int n = 1 + rnd.Next(18);
                for (int i = 0; i < n; i++)
                {
                    double s = scales[rnd.Next(scales.Length)], w = (30 + rnd.Next(650)) * s, h = (20 + rnd.Next(380)) * s, x = i * 1e6;
                    var b = new SheetBox { X0 = x, Y0 = 0, X1 = x + w, Y1 = h, Scale = s, Plan = rnd.Next(5) == 0, Title = "H" + i, Group = "DẦM|D" + rnd.Next(4), Tag = "k" + i };
                    if (b.Plan) b.Group = "";
                    if (w > 500 * s && rnd.Next(2) == 0) b.Cuts = Enumerable.Range(1, (int)(w / 3000)).Select(k => x + k * 3000.0).ToList();
                    boxes.Add(b);
                }
                var notes = new List<string>();
                var all = boxes.ToList();
                bool oriented = set % 5 == 4;
                var p = papers[set % papers.Length];
                var sheets = oriented ? SheetPacker.PackOriented(boxes, land, port, notes, rnd.Next(2) == 0 ? 3 : 1000)
                    : SheetPacker.Pack(boxes, p, notes, rnd.Next(2) == 0, rnd.Next(2) == 0 ? 3 : 1000, rnd.Next(2) == 0, rnd.Next(2) == 0);
                var placed = sheets.SelectMany(s => s.Boxes).ToList();
                // every input drawing is on the sheets once, whole or in pieces
                Assert.Equal(placed.Count, placed.Distinct().Count());
                Assert.True(all.All(b => placed.Count(q => q == b || q.Whole == b) >= 1), "set " + set + ": a drawing is missing");
                foreach (var s in sheets)
                {
                    var pp = s.Paper ?? p;
                    Assert.NotEmpty(s.Boxes);
                    foreach (var b in s.Boxes)
                    {
                        string at = "set " + set + " " + pp.Name + " " + b.Title + " at " + b.PX + "," + b.PY + " " + b.PW + "x" + b.PH;
                        Assert.True(b.PX >= 20 - 1e-6 && b.PY >= 10 + pp.TbB - 1e-6 && b.PX + b.PW <= pp.W - 10 - pp.TbR + 1e-6 && b.PY + b.PH <= pp.H - 10 + 1e-6, at + " leaves the frame");
                        var tb = pp.TitleBox;
                        if (tb != null) Assert.False(b.PX < tb[2] && b.PX + b.PW > tb[0] && b.PY < tb[3] && b.PY + b.PH > tb[1], at + " covers the title block");
                        foreach (var o in s.Boxes.Where(o => o != b))
                            Assert.False(b.PX < o.PX + o.PW - 1e-6 && o.PX < b.PX + b.PW - 1e-6 && b.PY < o.PY + o.PH - 1e-6 && o.PY < b.PY + b.PH - 1e-6, at + " overlaps " + o.Title);
                    }
                }
            }
        }

        // ════════════ furniture ════════════

        [Fact]
        public void Vnm_furnish_proposes_layouts_for_each_room_kind_and_places_the_chosen_one()
        {
            string home = Repo.NewDir("home");
            Library(home);
            // typed at the command line (not a script file): each room shows its layouts, the user steps to the
            // next one (Tiep) and takes it (Enter = Chon); one room is skipped (Huy)
            var sb = new StringBuilder("-CHENMODEL\n" + RoomPlan(home) + "\n0\n");
            foreach (var room in Rooms) sb.Append(Furnish(room, " \"HO\"")).Append((string)room[0] == "BEP" ? "Kieu\nHuy\n" : "Tiep\n\n");
            sb.Append(Furnish(new object[] { "WC", 12000.0, 0.0, 12700.0, 800.0, 12350.0, 0.0, 0.0, 600.0 }, ""));
            sb.Append("(vnm-furnish \"WC\" '((0 0) (1000 0)) '())\nLIST\n");
            var r = Proc.Mono(Repo.AcadExe, new[] { Repo.PluginDll }, sb.ToString(), home);
            // each room shows layout 1 (the kitchen again after Kieu), then the next one after Tiep (the tight dining
            // room has a single layout: Tiep shows 1/1 again)
            Assert.True(Regex.Matches(r.Out, "\nPhương án 1/\\d+: .* \\[Tiep/Truoc/Chon/").Count == 7 && Regex.Matches(r.Out, "\nPhương án 2/\\d+: ").Count == 3, r.Out);
            Assert.Contains("Kiểu bếp: chữ I.", r.Out);
            Assert.Contains("Đã bỏ qua phòng này.", r.Out);
            Assert.Contains("Khung chọn có 1 đoạn cạnh hở (không có tường)", r.Out);   // the bedroom's top wall is missing
            var placed = Regex.Matches(r.Out, "Đã đặt (\\d+) món \\((.*)\\)\\.").Cast<Match>().ToList();
            Assert.Equal(4, placed.Count);
            Assert.Contains("Phòng quá nhỏ hoặc không có tường trống đủ để bố trí (700×800 mm).", r.Out);
            Assert.Contains("Không đọc được biên phòng.", r.Out);
            var items = Inserts(r).Where(i => i.Layer == "KT-NOITHAT").ToList();
            Assert.Equal(placed.Sum(m => int.Parse(m.Groups[1].Value)), items.Count);
            foreach (var b in new[] { "Bồn cầu", "Lavabo", "Bàn ăn", "Ghế ăn", "Giường ngủ" }) Assert.Contains(b, items.Select(i => i.Name));
            Assert.DoesNotContain(items, i => i.Name == "Bếp nấu" || i.Name == "Tủ lạnh");
        }

        /// <summary>Rule: the door's swing zone (door width + 100 each side, at least 800 deep) stays clear and every item
        /// stays inside its room, in every room kind; dining chairs keep a 600 walkway to the walls behind them.</summary>
        [Fact]
        public void Rule_furniture_keeps_the_door_zone_and_walkways_clear()
        {
            string home = Repo.NewDir("home");
            Library(home);
            var r = Acad.Run(string.Concat(Rooms.Select(x => Furnish(x, " \"AUTO\""))) + "LIST\n", home);
            var size = LibBlocks.ToDictionary(b => b[0], b => new[] { double.Parse(b[2], IC), double.Parse(b[3], IC) });
            var items = Inserts(r).Where(i => i.Layer == "KT-NOITHAT").ToList();
            Assert.True(items.Count >= 15, r.ToString());
            foreach (var room in Rooms)
            {
                double x0 = R(room, 1), y0 = R(room, 2), x1 = R(room, 3), y1 = R(room, 4), a = R(room, 7), w = R(room, 8);
                double dx = R(room, 5), dy = R(room, 6), depth = Math.Max(w, 800);
                // the zone in front of the door, inside the room
                double[] zone = Math.Abs(a) < 0.1 ? new[] { dx - w / 2 - 100, dy, dx + w / 2 + 100, dy + depth } : new[] { dx, dy - w / 2 - 100, dx + depth, dy + w / 2 + 100 };
                var mine = items.Where(i => i.X > x0 - 1 && i.X < x1 + 1 && i.Y > y0 - 1 && i.Y < y1 + 1).ToList();
                Assert.True(mine.Count >= 2, "room " + room[0] + ": " + mine.Count + " items");
                foreach (var i in mine)
                {
                    double[] wd;
                    var m = Regex.Match(i.Name, "^NT_\\w+?_(\\d+)x(\\d+)$");
                    if (m.Success) wd = new[] { double.Parse(m.Groups[1].Value, IC), double.Parse(m.Groups[2].Value, IC) };
                    else Assert.True(size.TryGetValue(i.Name, out wd), i.Name);
                    double c = Math.Cos(i.Rot * Math.PI / 180), s = Math.Sin(i.Rot * Math.PI / 180);
                    var pts = new[] { new[] { -wd[0] / 2, -wd[1] }, new[] { wd[0] / 2, -wd[1] }, new[] { wd[0] / 2, 0 }, new[] { -wd[0] / 2, 0 } }
                        .Select(q => new[] { i.X + q[0] * c - q[1] * s, i.Y + q[0] * s + q[1] * c }).ToList();
                    double u0 = pts.Min(q => q[0]), v0 = pts.Min(q => q[1]), u1 = pts.Max(q => q[0]), v1 = pts.Max(q => q[1]);
                    string at = "room " + room[0] + ": " + i.Name + " " + u0 + "," + v0 + ".." + u1 + "," + v1;
                    Assert.True(u0 >= x0 - 2 && v0 >= y0 - 2 && u1 <= x1 + 2 && v1 <= y1 + 2, at + " leaves the room");
                    Assert.False(u0 < zone[2] - 1 && u1 > zone[0] + 1 && v0 < zone[3] - 1 && v1 > zone[1] + 1, at + " blocks the door");
                    if (i.Name == "Ghế ăn") Assert.True(Math.Min(Math.Min(u0 - x0, x1 - u1), Math.Min(v0 - y0, y1 - v1)) >= 600 - 1, at + " leaves no walkway");
                }
            }
        }

        [Fact]
        public void Vnm_furnish_clean_purges_library_blocks_the_layout_did_not_use()
        {
            string home = Repo.NewDir("home");
            Library(home);
            var r = Acad.Run(Furnish(Rooms[0], " \"AUTO\"") + "(vnm-furnish-clean)\n(vnm-furnish-clean)\nTVNGUON\n", home);
            // the bathroom rows bring the WC pan and basin, which the layout uses; the bed rows (read for every room) bring the bed
            Assert.Equal("1", Lisp(r, "(vnm-furnish-clean)"));
            Assert.Equal("0", Lisp(r, "(vnm-furnish-clean)", 1));
            Assert.Contains("chưa đóng dấu (block lấy thẳng từ file thư viện): 2 block (Bồn cầu, Lavabo)", r.Out);
        }

        [Fact]
        public void Vnm_furn_uitest_drives_the_panel_then_quits()
        {
            string home = Repo.NewDir("home"), png = Path.Combine(home, "ui.png");
            Library(home);
            string outp;
            using (var a = new AcadLive(home, new Dictionary<string, string> { { "TMPDIR", home } }))
            {
                // typed at the command line; the input stays open, as at a keyboard: the test ends AutoCAD itself
                a.Send("(vnm-furn-uitest " + Q(Furnish(Rooms[4], "").Trim()) + " " + Q(png) + ")");
                bool ended = a.Exited(90000);
                outp = a.Out;
                Assert.True(ended, "AutoCAD was not closed by the test\n" + outp);
            }
            Assert.Contains("(giữ món đã khóa trên bảng)", outp);                 // the bed's position was locked on the panel
            Assert.Matches("Đã đặt \\d+ món \\(giường", outp);
            Assert.Contains("Command: _.QUIT", outp);
            Assert.True(new FileInfo(png).Length > 0);
            var log = File.ReadAllText(Path.Combine(home, "TorvoLia.log"));
            Assert.Contains("uitest: sau dat active=False", log);
        }

        [Fact]
        public void Dmnt_opens_the_catalogue_replacing_an_old_one_and_keeping_a_copy()
        {
            string home = Repo.NewDir("home"), cat = Path.Combine(home, ".config", "TorvoLia", "NoiThat.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(cat));
            File.WriteAllText(cat, "# danh mục cũ\nGIUONG_DOI\tbed\tGiường cũ\tTREN\n");
            var r = Acad.Run("DMNT\n", home);
            Assert.Contains("Danh mục nội thất: " + cat, r.Out);
            Assert.Contains("# v10", File.ReadLines(cat).First());
            Assert.Contains("Giường cũ", File.ReadAllText(Path.Combine(Path.GetDirectoryName(cat), "NoiThat_cu.txt")));
        }

        [Fact]
        public void Furnpane_palette_shows_the_furniture_tab()
        {
            string home = Repo.NewDir("home"), png = Path.Combine(home, "noithat.png");
            var r = Acad.Run("(vnm-pal-snap \"Nội thất\" \"" + png + "\")\n", home);
            Assert.Equal("T", Lisp(r, "(vnm-pal-snap"));
            Assert.True(new FileInfo(png).Length > 0);
        }

        // ════════════ block library ════════════

        [Fact]
        public void Cntv_reloads_library_blocks_into_the_drawing()
        {
            string home = Repo.NewDir("home");
            // an older drawing holding a WC pan drawn before the library had its mark
            string old = Save(Path.Combine(home, "cu.dwg"), d => d.Add(new BlockReference(new Point3d(500, 500, 0), d.Block("Bồn cầu", Rect(-150, -300, 150, 0))), "KT-NOITHAT"));
            var r = Acad.Run("-CHENMODEL\n" + old + "\n0\nCNTV\nTVNGUON\n", home);
            Assert.Contains("Không thấy thư viện block (Block Library\\By Category).", r.Out);
            Library(home);
            r = Acad.Run("-CHENMODEL\n" + old + "\n0\nTVNGUON\nCNTV\nTVNGUON\n(vnm-lib-mark \"Bồn cầu\")\n", home);
            Assert.Contains("Bản vẽ không có block thư viện Dalmerix có dấu.", r.Out);
            Assert.Contains("Đã cập nhật 1 block thư viện theo bản mới (0 bản chèn block động giữ nguyên thông số / hình chiếu).", r.Out);
            Assert.Matches("dùng thử — mã máy [0-9A-Z-]+ — từ ngày [0-9/]+: 1 block \\(Bồn cầu\\)", r.Out);
            Assert.Matches("^\"[A-Za-z0-9+/=]{20,}\"$", Lisp(r, "(vnm-lib-mark"));
        }

        [Fact]
        public void Tvnguon_reports_library_blocks_by_stamp()
        {
            string home = Repo.NewDir("home");
            Library(home);
            var r = Acad.Run("TVNGUON\n" + Furnish(Rooms[0], " \"AUTO\"") + "TVNGUON\n(vnm-lib-stamp)\n(vnm-lib-stamp)\nTVNGUON\n(vnm-lib-mark \"Lavabo\")\n(vnm-lib-mark \"Không có\")\n", home);
            var parts = r.Out.Split(new[] { "Command: TVNGUON" }, StringSplitOptions.None);
            Assert.Contains("Bản vẽ không có block thư viện Dalmerix có dấu.", parts[1]);
            Assert.Contains("chưa đóng dấu (block lấy thẳng từ file thư viện): 2 block (Bồn cầu, Lavabo)", parts[2]);
            Assert.Equal("2", Lisp(r, "(vnm-lib-stamp)"));
            Assert.Equal("0", Lisp(r, "(vnm-lib-stamp)", 1));
            Assert.Matches("dùng thử — mã máy [0-9A-Z]{4}-[0-9A-Z]{4}-[0-9A-Z-]+ — từ ngày " + DateTime.Now.ToString("dd/MM/yyyy") + ": 2 block \\(Bồn cầu, Lavabo\\)", parts[3]);
            Assert.DoesNotContain("chưa đóng dấu", parts[3]);
            Assert.Matches("^\"[A-Za-z0-9+/=]{20,}\"$", Lisp(r, "(vnm-lib-mark \"Lavabo\")"));
            Assert.Equal("nil", Lisp(r, "(vnm-lib-mark \"Không có\")"));
        }

        [Fact]
        public void Vnm_lib_path_gives_the_plain_drawing_and_refuses_an_unreadable_dlib()
        {
            string home = Repo.NewDir("home"), dir = Library(home);
            File.WriteAllBytes(Path.Combine(dir, "hong.dlib"), Encoding.ASCII.GetBytes("not a library"));
            string bath = Path.Combine(dir, "bathroom.dwg");
            var r = Acad.Run("(vnm-lib-path \"bathroom\")\n(vnm-lib-path \"khong co\")\n(vnm-lib-path \"hong\")\n(vnm-lib-close \"" + bath + "\")\n", home);
            Assert.Equal("\"" + bath + "\"", Lisp(r, "(vnm-lib-path \"bathroom\")"));
            Assert.Equal("nil", Lisp(r, "(vnm-lib-path \"khong co\")"));
            Assert.Contains("không mở được thư viện hong", r.Out);
            Assert.Equal("nil", Lisp(r, "(vnm-lib-path \"hong\")"));
            Assert.Equal("T", Lisp(r, "(vnm-lib-close"));
            Assert.True(File.Exists(bath));                                       // a plain library file is never deleted
        }

        [Fact]
        public void Vnm_kt_open_close_log_report_the_architecture_loader_state()
        {
            string home = Repo.NewDir("home"), bad = Path.Combine(home, "VNM_KT.dfas");
            File.WriteAllBytes(bad, Encoding.ASCII.GetBytes("not an encrypted lisp"));
            var r = Acad.Run("(vnm-kt-open \"" + Path.Combine(home, "none.dfas") + "\")\n(vnm-kt-open \"" + bad + "\")\n(vnm-kt-close \"" + bad + "\")\n(vnm-kt-log \"lispsys0\" \"\")\n", home);
            Assert.Equal("(\"ERR\" \"không có tệp " + Path.Combine(home, "none.dfas") + "\")", Lisp(r, "(vnm-kt-open \"" + Path.Combine(home, "none")));
            Assert.StartsWith("(\"ERR\" \"không giải mã được VNM_KT.dfas (", Lisp(r, "(vnm-kt-open \"" + bad));
            Assert.Equal("T", Lisp(r, "(vnm-kt-close"));
            Assert.Contains("Dalmerix: phần Kiến trúc chưa nạp — ", r.Out);
            Assert.Equal("T", Lisp(r, "(vnm-kt-log"));
            Assert.Empty(Directory.GetFiles(home, "~dtk*.fas"));
        }

        // ════════════ UI under Mono ════════════

        /// <summary>Mono's DrawToBitmap paints a control without its children: the snapshots show them all the same.</summary>
        [Fact]
        public void Snapshots_show_the_print_dialog_and_the_pane_with_their_controls()
        {
            string home = Repo.NewDir("home"), inbo = Path.Combine(home, "inbo.png"), pane = Path.Combine(home, "noithat.png");
            var r = Acad.Run("(vnm-inbo-snap " + Q(inbo) + ")\n(vnm-pal-snap \"Nội thất\" " + Q(pane) + ")\n", home);
            Assert.Equal("T", Lisp(r, "(vnm-pal-snap"));
            foreach (var png in new[] { inbo, pane })
                using (var b = new System.Drawing.Bitmap(png))
                {
                    var colours = new HashSet<int>();
                    for (int y = 0; y < b.Height; y += 2) for (int x = 0; x < b.Width; x += 2) colours.Add(b.GetPixel(x, y).ToArgb());
                    Assert.True(colours.Count > 20, png + ": " + colours.Count + " colours");
                }
        }

        /// <summary>TI, CT and KL fill the last row of their two button columns only half: NHOM opens them with the hint below.</summary>
        [Fact]
        public void Nhom_opens_groups_with_an_odd_number_of_commands()
        {
            var groups = new Dictionary<string, string> { { "TI", "Tiện ích" }, { "CT", "Chi tiết" }, { "KL", "Khối lượng" } };
            var runs = groups.Select(g => System.Threading.Tasks.Task.Run(() => Acad.DialogShows("NHOM\n" + g.Key + "\n", "Dalmerix - Nhóm lệnh - " + g.Value, "Bấm một lệnh để chạy"))).ToArray();
            System.Threading.Tasks.Task.WaitAll(runs);
        }
    }
}
