using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;
using static TorvoLia.Tests.Acad;
using static TorvoLia.Tests.TestKit;

namespace TorvoLia.Tests
{
    /// <summary>Automatic house plans (MBTD, MBTDLO, the vnm-mbtd-* functions, the drag-and-drop editor, the .mbtd
    /// link and its watcher) and roofs (MAI, vnm-roof, vnm-roof-sec), each run through acad.exe as a new user;
    /// then the generator's rules (zoning, stair fit, openings, villa setbacks) read back from vnm-mbtd-data.</summary>
    public class PlanRoofTests
    {
        // A 5 × 16 m town house, two storeys, roof wanted: small, so generation is quick.
        const string Town = "(vnm-mbtd-set \"W=5000;D=16000;Front=1000;Rear=0;Rf=2;L1=khach,bep,pn:0,wc:1,xe:1;L2=bancong,khepkin,pn:2,wc:2,xe:0\")\n";
        // The same plan taken into the drag-and-drop editor.
        const string Edit = Town + "(vnm-mbtd-edit \"OPEN\")\n(vnm-mbtd-edit \"FROM\")\n";
        // A hip roof on a 10 × 8 m outline.
        const string Roof = "(vnm-roof \"MAKE\" \"0,0 10000,0 10000,8000 0,8000\" \"k=2;g=0;p=30;o=600\")\n";
        // A trapezoid lot: front 6 m, back 7 m, 18 m deep (drawn as a roof outline, the plug-in's own closed polyline).
        const string Trapezoid = "(vnm-roof \"MAKE\" \"0,0 6000,0 7000,18000 0,18000\" \"k=2\")\n";

        // ---- the LISP text the functions return ----
        static object Read(string s) { int i = 0; return Read(s, ref i); }
        static object Read(string s, ref int i)
        {
            while (char.IsWhiteSpace(s[i])) i++;
            if (s[i] == '(')
            {
                var l = new List<object>();
                for (i++; ; )
                {
                    while (char.IsWhiteSpace(s[i])) i++;
                    if (s[i] == ')') { i++; return l; }
                    l.Add(Read(s, ref i));
                }
            }
            if (s[i] == '"')
            {
                var sb = new StringBuilder();
                for (i++; s[i] != '"'; i++) sb.Append(s[i] == '\\' ? s[++i] : s[i]);
                i++;
                return sb.ToString();
            }
            int j = i;
            while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '(' && s[i] != ')') i++;
            double d; string t = s.Substring(j, i - j);
            return double.TryParse(t, NumberStyles.Float, IC, out d) ? (object)d : t;
        }
        static List<object> L(object o) { return (List<object>)o; }
        static double N(object o) { return (double)o; }

        /// <summary>The storeys vnm-mbtd-data returned (its result is a string holding a LISP list).</summary>
        static List<object> Data(Ran r, string call = "(vnm-mbtd-data 0 0)", int nth = 0) { return L(Read((string)Read(Lisp(r, call, nth)))); }
        // A storey: 0 title, 1 title point, 2 index, 5 walls, 6 rooms, 7 openings, 8 stair.
        // A room: 0 kind, 1 name, 2 area, 3 outline x y x y …; an opening: 0 kind, 1 door/window, 3 width, 6 centre, 9 wall.
        static List<double[]> Poly(object room)
        {
            var f = L(L(room)[3]); var r = new List<double[]>();
            for (int i = 0; i + 1 < f.Count; i += 2) r.Add(new[] { N(f[i]), N(f[i + 1]) });
            return r;
        }
        static IEnumerable<object> Rooms(object floor, params string[] kinds) { return L(L(floor)[6]).Where(x => kinds.Contains((string)L(x)[0])); }
        static double Cy(object room) { return Poly(room).Average(p => p[1]); }
        static Dictionary<string, string> Spec(object floor)
        {
            return ((string)L(L(floor)[8])[0]).Split(';').Where(kv => kv.Contains('='))
                .ToDictionary(kv => kv.Split('=')[0], kv => kv.Split('=')[1]);
        }
        static bool OnEdge(List<double[]> poly, double x, double y, double tol)
        {
            for (int i = 0; i < poly.Count; i++)
            {
                double[] a = poly[i], b = poly[(i + 1) % poly.Count];
                double dx = b[0] - a[0], dy = b[1] - a[1], l2 = dx * dx + dy * dy;
                double u = l2 > 0 ? Math.Max(0, Math.Min(1, ((x - a[0]) * dx + (y - a[1]) * dy) / l2)) : 0;
                if (Math.Sqrt(Math.Pow(a[0] + u * dx - x, 2) + Math.Pow(a[1] + u * dy - y, 2)) <= tol) return true;
            }
            return false;
        }

        // ── J14 MBTD: the design palette ──
        [Fact]
        public void Mbtd_opens_the_design_palette_with_plan_variants_and_preview()
        {
            string home = Repo.NewDir("mbtd"), png = Path.Combine(home, "tk.png");
            var r = Run("MBTD\n(vnm-mbtd-info)\n(vnm-pal-snap \"Thiết kế\" \"" + png + "\")\n", home);
            // The palette regenerates the default 5 × 20 m, 3 storeys + tum house.
            Assert.StartsWith("\"Phương án 1/4: Mẫu nhà phố", Lisp(r, "(vnm-mbtd-info)"));
            // Its preview window draws the plan (the image is more than the empty background).
            var side = Path.Combine(home, "tk_xem.png");
            Assert.True(File.Exists(side) && new FileInfo(side).Length > 20000, r.ToString());
        }

        // ── J14 MBTDLO: lot by two corners or by a polyline, front edge ──
        [Fact]
        public void Mbtdlo_takes_the_lot_from_corners_or_a_polyline_and_rejects_bad_lots()
        {
            var first = Run(Trapezoid + "LIST\n");
            string outline = Handle(first, @"LWPOLYLINE\s+Layer: ""DALMERIX-MAI""");
            string open = Handle(first, @"LWPOLYLINE\s+Layer: ""KT-KYHIEU""\s+2 vertices");
            var r = Run(Trapezoid + "MBTDLO\n\n0,0\n2000,5000\n\nMBTDLO\n\n0,0\n5000,18000\n\n(vnm-mbtd-lot)\n" +
                "MBTDLO\n" + open + "\nMBTDLO\n" + outline + "\n\n(vnm-mbtd-lot)\n(vnm-mbtd-data)\n");
            Assert.Contains("Lô quá nhỏ (2.0 × 5.0 m).", r.Out);
            Assert.Contains("Mặt bằng tự động: Lô 5.00 × 18.00 m. Chỉnh công năng", r.Out);
            Assert.StartsWith("\"W=5000 D=18000 | Lô 5.00 × 18.00 m | chu nhat", Lisp(r, "(vnm-mbtd-lot)"));
            Assert.Contains("Polyline phải kín, ≥ 3 đỉnh.", r.Out);
            // The trapezoid is framed on its short front edge: 7 m wide, 18 m deep, the slanted side kept.
            Assert.Contains("Lô 7.00 × 18.00 m — lô không vuông (4 cạnh)", r.Out);
            Assert.EndsWith("| 0,0 6000,0 7000,18000 0,18000\"", Lisp(r, "(vnm-mbtd-lot)", 1));
            // Every room of the ground floor lies inside the lot, and the house follows the slanted side.
            var pts = L(L(Data(r, "(vnm-mbtd-data)")[0])[6]).SelectMany(Poly).ToList();
            Assert.All(pts, p => Assert.True(p[0] >= -1 && p[1] >= -1 && p[1] <= 18001 && p[0] <= 6000 + p[1] / 18 + 1, p[0] + "," + p[1]));
            Assert.Contains(pts, p => p[0] > 6300);
        }

        // ── vnm-mbtd-data ──
        [Fact]
        public void Data_returns_rooms_walls_openings_and_stairs_that_fit_the_lot()
        {
            var r = Run(Town + "(vnm-mbtd-data)\n(vnm-mbtd-data 0 0)\n(vnm-mbtd-data 10000 5000)\n");
            Assert.Equal("\"NOLOT\"", Lisp(r, "(vnm-mbtd-data)"));
            var d = Data(r);
            Assert.Equal(new[] { "MẶT BẰNG TẦNG 1", "MẶT BẰNG TẦNG 2" }, d.Select(f => (string)L(f)[0]));
            foreach (var f in d)
            {
                Assert.NotEmpty(L(L(f)[5]));
                Assert.NotEmpty(L(L(f)[7]));
                Assert.Equal("3600", Spec(f)["H"]);
            }
            // Storey levels and heights: (z h label).
            Assert.Equal(new object[] { 0.0, 3600.0, "T1" }, L(L(d[0])[12]));
            Assert.Equal(new object[] { 3600.0, 3400.0, "T2" }, L(L(d[1])[12]));
            Assert.Single(Rooms(d[0], "KHACH")); Assert.Single(Rooms(d[0], "ANBEP"));
            Assert.Equal(2, Rooms(d[1], "PN").Count());
            // The ground floor lies on the 5 × 16 m lot.
            Assert.All(L(L(d[0])[6]).SelectMany(Poly), p => Assert.True(p[0] >= 0 && p[0] <= 5000 && p[1] >= 0 && p[1] <= 16000));
            // Given an origin, the same plan is moved there.
            var a = Poly(L(L(d[0])[6])[0])[0]; var b = Poly(L(L(Data(r, "(vnm-mbtd-data 10000 5000)")[0])[6])[0])[0];
            Assert.Equal(new[] { a[0] + 10000, a[1] + 5000 }, b);
        }

        // ── vnm-mbtd-set / -pick / -info / -lot / -flags / -style ──
        [Fact]
        public void Set_pick_and_lot_choose_and_reshape_plan_variants()
        {
            var r = Run("(vnm-mbtd-set \"W=3000;D=6000\")\n" + Town + "(vnm-mbtd-data 0 0)\n(vnm-mbtd-pick 2)\n(vnm-mbtd-data 0 0)\n" +
                "(vnm-mbtd-pick 9)\n(vnm-mbtd-lot)\n(vnm-mbtd-lot \"0,0 5000,0 5000,16000 0,12000\")\n(vnm-mbtd-info)\n(vnm-mbtd-lot \"\")\n" +
                "(vnm-mbtd-flags)\n(vnm-mbtd-style)\n(vnm-mbtd-set \"W=12000;D=20000;Hk=1;Sd=1500;Front=3000;Fs=1\")\n(vnm-mbtd-style)\n");
            Assert.StartsWith("\"Tầng 1: cần sâu khoảng 9.2 m, lô 6.0 m.", Lisp(r, "(vnm-mbtd-set \"W=3000;D=6000\")"));
            Assert.StartsWith("\"Phương án 1/4: ", Lisp(r, Town.Trim()));
            Assert.StartsWith("\"Phương án 2/4: ", Lisp(r, "(vnm-mbtd-pick 2)"));
            Assert.NotEqual(Lisp(r, "(vnm-mbtd-data 0 0)"), Lisp(r, "(vnm-mbtd-data 0 0)", 1));
            Assert.StartsWith("\"Phương án 2/4: ", Lisp(r, "(vnm-mbtd-pick 9)"));
            Assert.Equal("\"W=5000 D=16000 |  | chu nhat\"", Lisp(r, "(vnm-mbtd-lot)"));
            Assert.Equal("\"lô 4 cạnh\"", Lisp(r, "(vnm-mbtd-lot \"0,0 5000,0 5000,16000 0,12000\")"));
            Assert.StartsWith("\"Phương án 1/4: ", Lisp(r, "(vnm-mbtd-info)"));
            Assert.Equal("\"lô chữ nhật\"", Lisp(r, "(vnm-mbtd-lot \"\")"));
            // furn, label, dim, axes, cut, elev, steps, sets: dim and cut start off.
            Assert.Equal("\"11010111\"", Lisp(r, "(vnm-mbtd-flags)"));
            Assert.Equal("0", Lisp(r, "(vnm-mbtd-style)"));
            Assert.StartsWith("\"Phương án 1/12: Biệt thự", Lisp(r, "(vnm-mbtd-set \"W=12000;D=20000;Hk=1;Sd=1500;Front=3000;Fs=1\")"));
            Assert.Equal("1", Lisp(r, "(vnm-mbtd-style)", 1));
        }

        // ── vnm-mbtd-cuts / -elevs ──
        [Fact]
        public void Cuts_and_elevations_follow_their_flags()
        {
            var r = Run(Town + "(vnm-mbtd-data 0 0)\n(vnm-mbtd-cuts)\n(vnm-mbtd-edit \"CUTS\" 1 2)\n(vnm-mbtd-data 0 0)\n(vnm-mbtd-cuts)\n" +
                "(vnm-mbtd-edit \"CUTS\" 2 2 \"A,D,2500,1;B,N,4000,-1\")\n(vnm-mbtd-cuts)\n" +
                "(vnm-mbtd-edit \"ELEVN\" 1)\n(vnm-mbtd-elevs)\n(vnm-mbtd-edit \"ELEVN\" 4)\n(vnm-mbtd-elevs)\n(vnm-mbtd-edit \"ELEVN\" 0)\n(vnm-mbtd-elevs)\n");
            Assert.Equal("nil", Lisp(r, "(vnm-mbtd-cuts)"));
            // Two automatic cuts: one along the depth, one across it.
            Assert.Matches("^\"A[D][0-9]+[-+] B[N][0-9]+[-+]\"$", Lisp(r, "(vnm-mbtd-edit \"CUTS\" 1 2)"));
            var auto = L(Read((string)Read(Lisp(r, "(vnm-mbtd-cuts)", 1))));
            Assert.Equal(new[] { "A-A", "B-B" }, auto.Select(c => (string)L(c)[0]));
            // The user's own cuts: A along the depth near x = 2500, B across near y = 4000 looking to the front
            // (each moved off walls and openings).
            var own = L(Read((string)Read(Lisp(r, "(vnm-mbtd-cuts)", 2))));
            Assert.Equal(L(L(own[0])[1])[0], L(L(own[0])[2])[0]); Assert.InRange(N(L(L(own[0])[1])[0]), 2200, 2800);
            Assert.Equal(L(L(own[1])[1])[1], L(L(own[1])[2])[1]); Assert.InRange(N(L(L(own[1])[1])[1]), 3700, 4300);
            Assert.Equal(new object[] { 0.0, -1.0 }, L(L(own[1])[3]).ToArray());
            Assert.Contains("\\\"MẶT ĐỨNG CHÍNH\\\"", Lisp(r, "(vnm-mbtd-elevs)"));
            Assert.DoesNotContain("SAU", Lisp(r, "(vnm-mbtd-elevs)"));
            Assert.Equal(4, Count(Lisp(r, "(vnm-mbtd-elevs)", 1), "MẶT ĐỨNG"));
            Assert.Equal("nil", Lisp(r, "(vnm-mbtd-elevs)", 2));
        }

        // ── vnm-mbtd-steps (and the villa plan's own size, which they read) ──
        [Fact]
        public void Steps_lead_up_to_the_villa_porch()
        {
            var r = Run(Town + "(vnm-mbtd-data 0 0)\n(vnm-mbtd-steps)\n" +
                "(vnm-mbtd-set \"W=12000;D=20000;Hk=1;Sd=1500;Front=3000\")\n(vnm-mbtd-data 0 0)\n(vnm-mbtd-steps)\n(vnm-mbtd-steps -300)\n");
            // The town house opens from its porch at floor level: no steps.
            Assert.Equal("nil", Lisp(r, "(vnm-mbtd-steps)"));
            // 450 below the floor: 3 treads of 300 across the whole porch, in front of it.
            Assert.NotEqual("nil", Lisp(r, "(vnm-mbtd-steps)", 1));
            var s = L(L(Read((string)Read(Lisp(r, "(vnm-mbtd-steps)", 1))))[0]);
            Assert.Equal(3.0, s[0]);
            var a = L(s[1]); var c = L(s[3]);
            Assert.Equal(900.0, N(a[1]) - N(c[1]));
            Assert.True(N(c[0]) - N(a[0]) >= 4000, Lisp(r, "(vnm-mbtd-steps)", 1));
            Assert.Equal(2, L(s[5]).Count);
            Assert.StartsWith("((2 ", (string)Read(Lisp(r, "(vnm-mbtd-steps -300)")));
        }

        // ── vnm-mbtd-tang ──
        [Fact]
        public void Tang_declares_the_drawn_storeys()
        {
            var r = Run("(vnm-mbtd-tang)\n" + Town + "(vnm-mbtd-data 0 0)\n(vnm-mbtd-tang)\n(vnm-storeys)\n(vnm-mbtd-tang)\n");
            Assert.Equal("nil", Lisp(r, "(vnm-mbtd-tang)"));
            Assert.Equal("\"Đã khai báo 2 tầng (TANG): Tầng 1 ±0.000, Tầng 2 +3.600, Mái +7.000 — MCAT cắt đúng cao từng tầng.\"", Lisp(r, "(vnm-mbtd-tang)", 1));
            // Storey 2 stands beside storey 1 at +3.6 m; a second run may overwrite what the first wrote.
            Assert.Contains("(\"Tầng 2\" 3600.0 1 ", Lisp(r, "(vnm-storeys)"));
            Assert.StartsWith("\"Đã khai báo 2 tầng", Lisp(r, "(vnm-mbtd-tang)", 2));
        }

        // ── vnm-mbtd-roof ──
        [Fact]
        public void Roof_of_the_plan_is_drawn_once_per_plan()
        {
            var r = Run(Town + "(vnm-mbtd-roof)\n(vnm-mbtd-data 0 0)\n(vnm-mbtd-roof)\n(vnm-mbtd-roof)\n(vnm-roof \"COUNT\")\nLIST\n");
            Assert.Equal("nil", Lisp(r, "(vnm-mbtd-roof)"));
            Assert.StartsWith("\"Đã vẽ Mái Thái 4 mái 35°, đua 600, chân mái +7.000", Lisp(r, "(vnm-mbtd-roof)", 1));
            // Redrawing replaces the roof; its outline is the top floor's footprint (storey 2 sits W + 11600 to the right).
            Assert.Equal("1", Lisp(r, "(vnm-roof \"COUNT\")"));
            Assert.Contains("LWPOLYLINE  Layer: \"DALMERIX-MAI\"  4 vertices, closed", r.Out);
            Assert.Matches(@"DALMERIX-MAI"".*: \(16600,2200\) \(21600,2200\) \(21600,16000\) \(16600,16000\)", r.Out);
        }

        // ── vnm-mbtd-plancopy ──
        [Fact]
        public void Plancopy_gives_storey_regions_and_copies_a_storey_as_a_block()
        {
            var r = Run("(vnm-mbtd-plancopy \"REGION\" 0)\n" + Town + "(vnm-mbtd-data 0 0)\n(vnm-mbtd-plancopy \"REGION\" 0)\n(vnm-mbtd-plancopy \"REGION\" 2)\n" +
                "(vnm-mbtd-plancopy \"COPY\" 0 \"MB\" 0 -40000 \"\")\n" +
                "(vnm-roof \"MAKE\" \"500,3000 4500,3000 4500,9000 500,9000\" \"k=2\")\n(vnm-mbtd-plancopy \"COPY\" 0 \"MB\" 0 -40000 \"\")\n" +
                "(vnm-mbtd-plancopy \"BOTTOM\")\nLIST\n");
            Assert.Equal("nil", Lisp(r, "(vnm-mbtd-plancopy \"REGION\" 0)"));
            Assert.Equal("\"(-3100 -4800 11100 19700)\"", Lisp(r, "(vnm-mbtd-plancopy \"REGION\" 0)", 1));
            Assert.Equal("nil", Lisp(r, "(vnm-mbtd-plancopy \"REGION\" 2)"));
            Assert.Equal("nil", Lisp(r, "(vnm-mbtd-plancopy \"COPY\" 0 \"MB\" 0 -40000 \"\")"));
            string h = (string)Read(Lisp(r, "(vnm-mbtd-plancopy \"COPY\" 0 \"MB\" 0 -40000 \"\")", 1));
            Assert.Matches("^\\s+" + h + "\\s+INSERT\\s+Layer: \"0\"\\s+block DALMERIX_MB_MB at \\(0,-40000\\)", r.Out.Split('\n').First(l => l.Contains(" INSERT ")));
            // The copy, 40 m below, is now the lowest thing drawn.
            Assert.True(double.Parse(Lisp(r, "(vnm-mbtd-plancopy \"BOTTOM\")"), IC) < -30000, r.ToString());
        }

        // ── vnm-mbtd-edit: the drag-and-drop editor ──
        [Fact]
        public void Edit_opens_the_editor_window_and_drives_it()
        {
            string home = Repo.NewDir("mbtd"), png = Path.Combine(home, "khung.png");
            var r = Run(Town + "(vnm-mbtd-edit \"BOXES\" 1)\n(vnm-mbtd-edit \"OPEN\")\n(vnm-mbtd-edit \"FROM\")\n(vnm-mbtd-edit \"BOXES\" 1)\n" +
                "(vnm-mbtd-edit \"KEY\" \"DEL\" 1 2500 14000)\n(vnm-mbtd-edit \"DROP\" \"KHO\" 1 1000 13500)\n(vnm-mbtd-edit \"BOXES\" 1)\n" +
                "(vnm-mbtd-edit \"SNAP\" \"" + png + "\")\n(vnm-mbtd-edit \"AUTO\")\n", home);
            Assert.Equal("\"chưa mở khung\"", Lisp(r, "(vnm-mbtd-edit \"BOXES\" 1)"));
            Assert.Equal("\"OK | Tự bố trí: Tự bố trí (tự do) — 16 khối, 12 cửa · lưới cột 2 × 5 trục\"", Lisp(r, "(vnm-mbtd-edit \"FROM\")"));
            Assert.Contains("PN[0,12420-5000,16000]", Lisp(r, "(vnm-mbtd-edit \"BOXES\" 1)", 1));
            Assert.StartsWith("\"OK | Tự bố trí: Tự bố trí (tự do) — 15 khối", Lisp(r, "(vnm-mbtd-edit \"KEY\" \"DEL\" 1 2500 14000)"));
            // The rear bedroom is gone and the store room dropped in its place snaps to the wall line.
            var boxes = Lisp(r, "(vnm-mbtd-edit \"BOXES\" 1)", 2);
            Assert.DoesNotContain("PN[0,12420-5000,16000]", boxes);
            Assert.Contains("KHO[75,12420-1275,13920]", boxes);
            // The editor is a shown window (a palette) of its own size.
            Assert.Matches("^\"khung [0-9]{3,4}x[0-9]{3,4}\"$", Lisp(r, "(vnm-mbtd-edit \"SNAP\" \"" + png + "\")"));
            Assert.True(File.Exists(png));
            Assert.StartsWith("\"Phương án 1/4", Lisp(r, "(vnm-mbtd-edit \"AUTO\")"));
        }

        // ── vnm-mbtd-furn: furniture the user placed in a room ──
        [Fact]
        public void Furn_places_the_rooms_furniture_into_the_drawing()
        {
            var r = Run(Edit + "(vnm-mbtd-edit \"ROOM\" 0 2500 4000)\n(vnm-mbtd-edit \"FURN\" \"Kệ tivi\" 0 2500 5000)\n" +
                "(vnm-mbtd-furn \"0:0\")\n(vnm-mbtd-data 0 0)\n(vnm-mbtd-furn \"0:0,1,2,3,4,5,6,7,8,9,10,11,12\")\nLIST\n");
            Assert.StartsWith("\"phòng KHACH tầng 1: Kệ tivi 1800x400", Lisp(r, "(vnm-mbtd-edit \"ROOM\" 0 2500 4000)"));
            Assert.Equal("0", Lisp(r, "(vnm-mbtd-furn \"0:0\")"));
            // The living room is sent with its furnished cell, in the format vnm-mbtd-furn reads back.
            Assert.Matches("\\\\\"KHACH\\\\\" \\\\\"Phòng khách\\\\\" [^)]*\\) \\([^)]*\\) \\\\\"USER\\\\\" 1 0 \\\\\"0:[0-9]+\\\\\"\\)", Lisp(r, "(vnm-mbtd-data 0 0)"));
            Assert.Equal("1", Lisp(r, "(vnm-mbtd-furn \"0:0,1,2,3,4,5,6,7,8,9,10,11,12\")"));
            Assert.Matches("INSERT  Layer: \"KT-NOITHAT\"  block NT_KETV_1800x400 at \\(2500[.0-9]*,50[0-9.]+\\) rot 0", r.Out);
        }

        // ── vnm-mbtd-efurn: free furniture from a .mbtd file ──
        [Fact]
        public void Efurn_places_free_furniture_read_from_a_layout_file()
        {
            string home = Repo.NewDir("mbtd"), f = Path.Combine(home, "nha.mbtd");
            Run(Edit + "(vnm-mbtd-edit \"SAVE\" \"" + f + "\")\n", home);
            // The 3-D app adds a sofa turned 90° to the ground floor.
            string text = File.ReadAllText(f);
            int at = text.IndexOf("\"Elems\":[]", StringComparison.Ordinal);
            File.WriteAllText(f, text.Substring(0, at) + "\"Elems\":[{\"Id\":1,\"Kind\":\"FURN\",\"Pts\":[[2500,5000]],\"Ang\":90," +
                "\"Furn\":{\"Type\":\"SOFA\",\"Label\":\"Sofa\",\"W\":2000,\"D\":800}}]" + text.Substring(at + 10), new UTF8Encoding(false));
            var r = Run(Town + "(vnm-mbtd-efurn 0)\n(vnm-mbtd-edit \"OPEN\")\n(vnm-mbtd-edit \"LOAD\" \"" + f + "\")\n(vnm-mbtd-data 0 0)\n" +
                "(vnm-mbtd-efurn 1)\n(vnm-mbtd-efurn 0)\nLIST\n", home);
            Assert.Equal("0", Lisp(r, "(vnm-mbtd-efurn 0)"));
            Assert.Equal("0", Lisp(r, "(vnm-mbtd-efurn 1)"));
            Assert.Equal("1", Lisp(r, "(vnm-mbtd-efurn 0)", 1));
            Assert.Contains("INSERT  Layer: \"KT-NOITHAT\"  block NT_SOFA_2000x800 at (2500,5000) rot 90", r.Out);
        }

        // ── vnm-mbtd-link and the .mbtd watcher (MbtdWatch) ──
        [Fact]
        public void Link_writes_the_layout_file_watches_it_and_redraws_from_it()
        {
            string home = Repo.NewDir("mbtd");
            const string Redraw = "(vnm-mbtd-link \"END\" \"L1\" (vnm-mbtd-roof (vnm-mbtd-data 0 0 (vnm-mbtd-link \"BEGIN\" \"L1\"))))";
            var r = Run(Edit + "(vnm-mbtd-link \"NEW\")\n(vnm-mbtd-data 0 0)\n(vnm-mbtd-link \"SEED\")\n(vnm-mbtd-roof)\n(vnm-mbtd-link \"NEW\")\n" +
                "(vnm-mbtd-link \"LIST\")\n(vnm-mbtd-link \"WATCH\")\n(vnm-mbtd-edit \"KEY\" \"DEL\" 1 2500 14000)\n(vnm-mbtd-link \"SAVEFILE\" \"L1\")\n" +
                "(vnm-mbtd-link \"WATCH\")\n(vnm-mbtd-link \"CHECK\" \"L1\")\n" + Redraw + "\n(vnm-mbtd-link \"LIST\")\n", home);
            Assert.Equal("\"\"", Lisp(r, "(vnm-mbtd-link \"NEW\")"));
            string file = Path.Combine(home, "Dalmerix MBTD", "MBTD 5x16 2 tang.mbtd");
            Assert.StartsWith("\"Đã lưu bố trí vào \\\"" + file + "\\\" (lần sửa 1) và liên kết với bản vẽ (51 đối tượng", Lisp(r, "(vnm-mbtd-link \"NEW\")", 1));
            var rec = L(L(Read((string)Read(Lisp(r, "(vnm-mbtd-link \"LIST\")"))))[0]);
            Assert.Equal(new object[] { "L1", file }, rec.Take(2));
            Assert.Equal(new object[] { 1.0, 1.0, "ok" }, rec.Skip(3).Take(3));
            Assert.Equal("0", Lisp(r, "(vnm-mbtd-link \"WATCH\")"));
            // Saved again after an edit: the watcher tells the drawing is behind the file.
            Assert.Contains("Dalmerix: File bố trí \"MBTD 5x16 2 tang.mbtd\" đã sửa (lần 2, MBTD); bản vẽ đang theo lần 1. Gõ MBTDNAP để vẽ lại theo file.\n1\n", r.Out);
            Assert.Matches("^\"\\(T T 2 1 ", Lisp(r, "(vnm-mbtd-link \"CHECK\" \"L1\")"));
            // The file holds the layout (now 15 blocks) under the link's id.
            string text = File.ReadAllText(file);
            Assert.Contains("\"Id\":\"" + rec[2] + "\"", text);
            Assert.Contains("\"Rev\":2,", text);
            Assert.Equal(15, Count(text, "\"Kind\":\"") - Count(text, "\"Kind\":\"CUA") - Count(text, "\"Kind\":\"SO"));
            // Redrawn from the file (as MBTDNAP does, in one command): the link follows revision 2.
            Assert.StartsWith("\"Đã vẽ lại theo \\\"MBTD 5x16 2 tang.mbtd\\\" (lần sửa 2): ", Lisp(r, Redraw));
            var rec2 = L(L(Read((string)Read(Lisp(r, "(vnm-mbtd-link \"LIST\")", 1))))[0]);
            Assert.Equal(new object[] { 2.0, 2.0, "ok" }, rec2.Skip(3).Take(3));
        }

        // ── J15 MAI ──
        [Fact]
        public void Mai_edits_a_drawn_roof_makes_one_from_a_closed_polyline_and_refuses_other_entities()
        {
            // The roof is edited (picked by its last drawn item), then drawn on an elevation (vnm-roof-sec ELEV),
            // which ends with a closed fascia polyline of its own: a plain closed polyline to build a roof on.
            const string Prep = Roof + "MAI\nL\nKieu\nNhat\nDua\n800\n\n(vnm-roof-sec \"ELEV\" 0 -20000 1 0 0 1 20000 30000 \"Mai\\t0\\t-1000\\t7000\\t7000\")\n";
            string line = Handle(Run(Prep + "LIST\n"), @"LINE\s+Layer: ""KT-NHIN""\s+from \([-0-9.]+,-1[0-9]{4}");
            var r = Run(Prep + "MAI\nL\nKieu\nThai\n\n30000,0\n(vnm-roof \"COUNT\")\nMAI\n" + line + "\nLIST\n");
            Assert.Contains("Đã vẽ Mái Nhật 4 mái 22°, đua 800, chân mái +7.000, BTCT dán ngói: 4 mặt mái, diện tích ngói 120.1 m², nóc 2.0 m, sống 28.2 m, khe 0.0 m, cốt nóc +8.616.", r.Out);
            Assert.Contains("LWPOLYLINE  Layer: \"KT-NHIN\"  4 vertices, closed, len 42400, area 111360000: (-800,-800) (10800,-800) (10800,8800) (-800,8800)", r.Out);
            // A new roof from the plain closed polyline, its plan placed with the eave corner at 30000,0.
            Assert.Contains("Điểm đặt MẶT BẰNG MÁI (góc trái dưới) hoặc <vẽ tại chỗ>: 30000,0\nĐã vẽ Mái Thái 4 mái 35°", r.Out);
            Assert.Equal("2", Lisp(r, "(vnm-roof \"COUNT\")"));
            Assert.Matches("KT-NHIN\"  4 vertices, closed, [^\n]*\\(30000,0\\)", r.Out);
            Assert.Contains("Cần polyline kín (vẽ PLINE theo mặt ngoài tường) hoặc mái đã vẽ.", r.Out);
        }

        // ── vnm-roof ──
        [Fact]
        public void Roof_lisp_makes_each_roof_kind_counts_and_measures_them()
        {
            var r = Run("(vnm-roof \"MAKE\" \"0,0 10000,0 10000,8000 0,8000\" \"k=1\")\n(vnm-roof \"MAKE\" \"20000,0 30000,0 30000,8000 20000,8000\" \"k=2;g=1\")\n" +
                "(vnm-roof \"MAKE\" \"40000,0 50000,0 50000,8000 40000,8000\" \"k=3\")\n(vnm-roof \"MAKE\" \"60000,0 70000,0 70000,8000 60000,8000\" \"k=4;fx=0;fy=-1\")\n" +
                "(vnm-roof \"MAKE\" \"0,0 10000,0\" \"k=2\")\n(vnm-roof \"COUNT\")\n(vnm-roof \"QTY\" 40000 -1000 51000 9000)\nLIST\n");
            Assert.Contains("\"Đã vẽ Mái Nhật 4 mái 35°, đua 600, chân mái +7.000, BTCT dán ngói: 4 mặt mái, diện tích ngói 125.8 m², nóc 2.0 m", r.Out);
            Assert.Contains("\"Đã vẽ Mái Thái 2 mái đầu hồi 35°, đua 600, chân mái +7.000, BTCT dán ngói: 2 mặt mái, diện tích ngói 125.8 m², nóc 11.2 m, sống 0.0 m", r.Out);
            Assert.Contains("\"Đã vẽ Mái Mansard 70° / 35°, đua 600, chân mái +7.000, BTCT dán ngói: 8 mặt mái", r.Out);
            Assert.Contains("\"Đã vẽ Mái một phía 35° + tường thu hồi, đua 600, chân mái +7.000, BTCT dán ngói: 1 mặt mái, diện tích ngói 125.8 m², nóc 0.0 m, sống 0.0 m, khe 0.0 m, cốt nóc +13.022.", r.Out);
            Assert.Equal("\"Không dựng được mái: Đường bao tường chưa đủ 3 đỉnh.\"", Lisp(r, "(vnm-roof \"MAKE\" \"0,0 10000,0\" \"k=2\")"));
            Assert.Equal("4", Lisp(r, "(vnm-roof \"COUNT\")"));
            Assert.Equal(4, Count(r.Out, "LWPOLYLINE  Layer: \"DALMERIX-MAI\"  4 vertices, closed, len 36000, area 80000000"));
            // Quantities of the roofs in the box only, the Mansard: 8 faces of tiles, slopes 70° and 35°.
            var q = Lisp(r, "(vnm-roof \"QTY\" 40000 -1000 51000 9000)");
            Assert.StartsWith("((14 \"Dán ngói mái BTCT\" \"m²\" (\"Mái 1 - mặt mái 1 (dốc 70°", q);
            Assert.Contains("Mái 1 - mặt mái 8 (dốc 35°", q);
            Assert.DoesNotContain("mặt mái 9 (", q); Assert.DoesNotContain("Mái 2 -", q);
        }

        // ── vnm-roof-sec ──
        [Fact]
        public void Roof_sec_gives_the_roof_range_and_draws_it_on_an_elevation()
        {
            var r = Run("(vnm-roof-sec \"RANGE\" 0 -5000 1 0 0 1 20000 30000 \"Mai\\t0\\t0\\t7000\\t7000\")\n" + Roof +
                "(vnm-roof-sec \"RANGE\" 0 -5000 1 0 0 1 20000 30000 \"Mai\\t0\\t0\\t7000\\t7000\")\n" +
                "(vnm-roof-sec \"ELEV\" 0 -20000 1 0 0 1 20000 30000 \"Mai\\t0\\t-1000\\t7000\\t7000\")\nLIST\n");
            Assert.Equal("nil", Lisp(r, "(vnm-roof-sec \"RANGE\" 0 -5000 1 0 0 1 20000 30000 \"Mai\\t0\\t0\\t7000\\t7000\")"));
            // Eaves from -600 to 10600 along the view, ridge at +9.309.
            Assert.Equal("((\"Mai\" -600.0 10600.0 9309.4))", Lisp(r, "(vnm-roof-sec \"RANGE\" 0 -5000 1 0 0 1 20000 30000 \"Mai\\t0\\t0\\t7000\\t7000\")", 1));
            Assert.Equal("1", Lisp(r, "(vnm-roof-sec \"ELEV\" 0 -20000 1 0 0 1 20000 30000 \"Mai\\t0\\t-1000\\t7000\\t7000\")"));
            // On the elevation (drawn from y = -20000): eaves at z = 7000 - 600·tan 30° = 6653.6, ridge at 9309.4.
            Assert.Contains("LINE  Layer: \"KT-NHIN\"  from (10600,-13346.4102) to (-600,-13346.4102) len 11200", r.Out);
            Assert.Contains("from (4000,-10690.5989) to (6000,-10690.5989) len 2000", r.Out);
        }

        [Fact]
        public void Roof_on_a_slanted_outline_keeps_its_eave_around_the_walls_and_cut_ends_outside()
        {
            // A drawing with its walls on KT-TUONG, the layer the cut draws its slab and end blocks on.
            string home = Repo.NewDir("mai"), dwg = Save(Path.Combine(home, "nha.dwg"), d => d.Add(Rect(0, 0, 10000, 8000), "KT-TUONG"));
            var r = Run("(vnm-roof \"MAKE\" \"20000,0 26000,0 27000,18000 20000,18000\" \"k=2\")\n" + Roof +
                "(vnm-roof-sec \"CUT\" 0 -20000 1 0 0 1 20000 30000 \"Mai\\t-1000\\t3000\\t7000\\t7000\")\nLIST\n", home, dwg: dwg);
            // A slanted outline away from the origin: the eave runs 600 outside its walls.
            Assert.Contains(": (19400,-600) (26567.5919,-600) (27634.2585,18600) (19400,18600)", r.Out);
            // Cut across the hip roof: the slab ends at both eaves (u = 400 and 11600) get their end block outside the slab.
            Assert.Equal("1", Lisp(r, "(vnm-roof-sec \"CUT\" 0 -20000 1 0 0 1 20000 30000 \"Mai\\t-1000\\t3000\\t7000\\t7000\")"));
            Assert.Matches(@"KT-TUONG""  4 vertices, closed, len 600, area 20000: [^\n]*\(300,", r.Out);
            Assert.Matches(@"KT-TUONG""  4 vertices, closed, len 600, area 20000: [^\n]*\(11700,", r.Out);
        }

        // ── the generator's rules, read back from vnm-mbtd-data ──

        // Town-house lots of several sizes (3 storeys + tum, the palette's default programme); generated once.
        static readonly string[] Lots = { "W=3500;D=15000", "W=4000;D=16000", "W=5000;D=20000", "W=7000;D=18000", "W=6000;D=12000", "W=10000;D=20000" };
        static readonly Lazy<Ran> LotRun = new Lazy<Ran>(() => Run(string.Concat(Lots.Select(o => "(vnm-mbtd-set \"" + o + "\")\n(vnm-mbtd-data 0 0)\n"))));
        static IEnumerable<KeyValuePair<string, List<object>>> LotPlans()
        {
            for (int i = 0; i < Lots.Length; i++) yield return new KeyValuePair<string, List<object>>(Lots[i], Data(LotRun.Value, "(vnm-mbtd-data 0 0)", i));
        }
        static double StairY(object floor) { return N(L(L(L(floor)[8])[1])[1]); }

        [Fact]
        public void Zoning_puts_living_before_the_stair_kitchen_behind_it_and_bedrooms_on_both_sides()
        {
            foreach (var lp in LotPlans())
            {
                var d = lp.Value; double y = StairY(d[0]);
                // Ground floor: living room at the front, then the stair, then kitchen + dining.
                Assert.True(Rooms(d[0], "KHACH").All(c => Cy(c) < y) && Rooms(d[0], "ANBEP").All(c => Cy(c) > y), lp.Key);
                Assert.Single(Rooms(d[0], "KHACH")); Assert.Single(Rooms(d[0], "ANBEP"));
                // Bedroom storeys: a bedroom in front of the stair core and one behind it.
                foreach (var f in d.Where(f => Rooms(f, "PN").Any()))
                    Assert.True(Rooms(f, "PN").Any(c => Cy(c) < y) && Rooms(f, "PN").Any(c => Cy(c) > y), lp.Key + " " + L(f)[0]);
                // The tum keeps the worship room.
                Assert.Equal("MẶT BẰNG TUM", (string)L(d.Last())[0]);
                Assert.Single(Rooms(d.Last(), "THO"));
            }
        }

        [Fact]
        public void Stairs_fit_the_storey_height_and_the_house()
        {
            var r = Run(string.Concat(new[] { "W=5000;D=20000;H1=3300;Hn=3300", "W=5000;D=20000;H1=4500;Hn=3900", "W=4000;D=16000",
                "W=7000;D=18000", "W=12000;D=20000;Hk=1;Sd=1500;Front=3000" }.Select(o => "(vnm-mbtd-set \"" + o + "\")\n(vnm-mbtd-data 0 0)\n")));
            var heights = new List<double>();
            for (int i = 0; i < 5; i++)
            {
                var d = Data(r, "(vnm-mbtd-data 0 0)", i);
                double w = N(L(L(d[0])[1])[0]) * 2;   // the ground floor's title sits at W / 2
                foreach (var f in d)
                {
                    var s = Spec(f);
                    double h = double.Parse(s["H"], IC), n = double.Parse(s["N"], IC), b = double.Parse(s["B"], IC), fw = double.Parse(s["W"], IC);
                    heights.Add(h);
                    // Risers 150–185, treads 250–320 and 2 risers + 1 tread a comfortable 580–680; two flights (U stair).
                    Assert.InRange(h / n, 150, 185); Assert.InRange(b, 250, 320); Assert.InRange(2 * h / n + b, 580, 680);
                    Assert.Equal("3", s["Kind"]);
                    // A flight at least 750 wide, two of them side by side inside the walls.
                    Assert.InRange(fw, 750, (w - 440) / 2);
                }
            }
            Assert.Contains(3300.0, heights); Assert.Contains(4500.0, heights); Assert.Contains(3900.0, heights);
        }

        [Fact]
        public void Every_closed_room_has_a_door_and_the_house_an_entrance()
        {
            foreach (var lp in LotPlans())
            {
                double depth = double.Parse(Regex.Match(lp.Key, "D=([0-9]+)").Groups[1].Value, IC);
                foreach (var f in lp.Value)
                {
                    var opens = L(L(f)[7]).Select(L).ToList();
                    var doors = opens.Where(o => (string)o[1] == "door").ToList();
                    foreach (var room in Rooms(f, "PN", "WC", "WCR", "THO", "GIAT", "KHO"))
                        Assert.True(doors.Any(o => OnEdge(Poly(room), N(L(o[6])[0]), N(L(o[6])[1]), N(o[9]) / 2 + 2)),
                            lp.Key + " " + L(f)[0] + ": " + L(room)[1] + " không có cửa");
                    // WC doors are narrow (700–750), bedroom doors at least 700.
                    Assert.All(doors.Where(o => (string)o[0] == "CUAWC"), o => Assert.InRange(N(o[3]), 600, 750));
                }
                // The ground floor is entered from the street side.
                Assert.Contains(L(L(lp.Value[0])[7]).Select(L), o => new[] { "CUACHINH", "CUON", "CUABC" }.Contains((string)o[0]) && N(L(o[6])[1]) < depth / 3);
            }
        }

        [Fact]
        public void Villa_builds_inside_its_setbacks_and_lays_its_storeys_apart()
        {
            var r = Run("(vnm-mbtd-set \"W=8000;D=20000;Hk=1;Sd=1000;Front=3000\")\n(vnm-mbtd-set \"W=12000;D=20000;Hk=1;Sd=1500;Front=3000\")\n(vnm-mbtd-data 0 0)\n");
            Assert.Equal("\"Biệt thự cần phần xây rộng ≥ 7 m (mặt tiền trừ lùi hai bên = 6.0 m) và sâu ≥ 9 m (sâu lô trừ lùi trước / sau = 17.0 m).\"",
                Lisp(r, "(vnm-mbtd-set \"W=8000;D=20000;Hk=1;Sd=1000;Front=3000\")"));
            var d = Data(r);
            // Indoor rooms stay within the 1.5 m side and 3 m front setbacks.
            Assert.All(Rooms(d[0], "KHACH", "HALL", "WC", "ANBEP", "PN", "THO").SelectMany(Poly),
                p => Assert.True(p[0] >= 1500 && p[0] <= 10500 && p[1] >= 3000, p[0] + "," + p[1]));
            // Storeys are drawn side by side, each one the lot's width plus a gap further on.
            for (int i = 1; i < d.Count; i++)
                Assert.True(N(L(L(d[i])[1])[0]) - N(L(L(d[i - 1])[1])[0]) > 12000 + 3000, "tầng " + (i + 1));
        }
    }
}
