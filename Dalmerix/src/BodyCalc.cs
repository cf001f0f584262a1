/*
 * Turns a dictionary of named millimetre dimensions for one structural element into a bar schedule
 * and a list of concrete and formwork quantities. Run picks a builder by type string, and several
 * builders first hand the whole job to a separate shop calculator when its On check passes. Each
 * builder fills a Res with Bar entries made through B and Part entries sized through mm. Unless a
 * shop calculator takes over, the result is returned through Calc.Done. Public geometry helpers
 * such as ColRuns, ColTies, WallVerts, StairGeo and Tank produce the positions and levels the
 * builders count from, and Tank is also called again by Warnings. Sections lists quantity headings
 * keyed by the same Part codes, and Warnings checks an item's inputs against fixed limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace TorvoLia
{
    public static class BodyCalc
    {
        static string I(double v) { return Calc.I(v); }
        /// <summary>
        /// Divides by 1000 to turn the millimetre inputs into metres for Part dimensions, so 2400
        /// becomes 2.4.
        /// </summary>
        static double mm(double v) { return v / 1000.0; }
        /// <summary>
        /// Rounds every shape dimension to a whole number before Calc.Bar sees it, then sets the
        /// printed Mark apart from the key. Math.Round rounds halves to even, so 12.5 becomes 12
        /// and 13.5 becomes 14.
        /// </summary>
        static Bar B(string key, string mark, string name, double d, string type, double[] dims, double n, string lab)
        {
            var b = Calc.Bar(key, name, d, type, dims.Select(v => Math.Round(v)).ToArray(), n, lab);
            b.Mark = mark;
            return b;
        }
        static int Cnt(double span, double s) { return Calc.Cnt(span, s); }
        public static double Lap(double d) { return Tcvn.ColLap(d); }

        /// <summary>
        /// Any type string not listed goes to Thang, not only the stair one.
        /// </summary>
        public static Res Run(string type, Dictionary<string, double> p)
        {
            switch (type)
            {
                case "cot": return Cot(p);
                case "san": return San(p);
                case "vach": return Vach(p);
                case "lanhto": return LanhTo(p);
                case "ovang": return OVang(p);
                case "be": return Be(p);
                default: return Thang(p);
            }
        }

        // ================= COT =================
        public class ColRun
        {
            /// <summary>
            /// From and To are 1-based floor numbers, both inclusive. H is the shared floor height,
            /// and Z0 is the summed height of all floors below From. Top marks the run holding the
            /// last floor when p["top"] is positive.
            /// </summary>
            public int From, To;
            public double H, Z0;
            public bool Top;
            public int N { get { return To - From + 1; } }
            /// <summary>
            /// Shows a single floor number, or a range written From ÷ To when the run covers
            /// several floors.
            /// </summary>
            public string Lab { get { return N != 1 ? "tầng " + From + " ÷ " + To : "tầng " + From; } }
        }
        public static List<double> ColFloors(Dictionary<string, double> p)
        {
            // The floor count defaults to 1 and never drops below 1. A fractional nt such as 3.7
            // truncates to 3.
            int nt = Math.Max(1, (int)Val(p, "nt", 1));
            double H = p["H"];
            // A positive H1 replaces only the first floor's height. With nt=3, H1=4200 and H=3300
            // the list is 4200, 3300, 3300.
            double h1 = Val(p, "H1", 0) > 0 ? p["H1"] : H;
            return Enumerable.Range(0, nt).Select(i => i == 0 ? h1 : H).ToList();
        }
        // Gộp các tầng liên tiếp cùng chiều cao (và cùng kiểu đầu trên) thành một nhóm.
        public static List<ColRun> ColRuns(Dictionary<string, double> p)
        {
            // Floors 4200, 3300, 3300, 3300 with top>0 give three runs: 1, 2 ÷ 3 and 4.
            List<double> fl = ColFloors(p);
            var rs = new List<ColRun>();
            double z0 = 0;
            for (int i = 0; i < fl.Count; i++)
            {
                // Only the last floor can be Top. Since the run before it is never Top, the top
                // floor always starts a run of its own.
                bool top = i == fl.Count - 1 && p["top"] > 0;
                var last = rs.LastOrDefault();
                // Heights within 0.5 mm count as equal, and a matching floor only moves To
                // forward.
                if (last != null && Math.Abs(last.H - fl[i]) < 0.5 && last.Top == top)
                    last.To = i + 1;
                else
                    rs.Add(new ColRun { From = i + 1, To = i + 1, H = fl[i], Z0 = z0, Top = top });
                // z0 grows after each floor, so a new run's Z0 is the height of all floors before
                // it. In the example above, run 2 ÷ 3 starts at 4200 and run 4 starts at 10800.
                z0 += fl[i];
            }
            return rs;
        }
        /// <summary>
        /// Copies the inputs and overrides only H with the run's floor height, so ColZone and
        /// ColTies work on that floor. The caller's dictionary stays unchanged.
        /// </summary>
        public static Dictionary<string, double> ColP(Dictionary<string, double> p, ColRun ru)
        {
            var d = new Dictionary<string, double>(p);
            d["H"] = ru.H;
            return d;
        }
        /// <summary>
        /// Falls back to def only when the key is absent; a stored 0 is still returned as 0.
        /// </summary>
        static double Val(Dictionary<string, double> p, string k, double def)
        {
            return p.TryGetValue(k, out var v) ? v : def;
        }
        public static double ColZone(Dictionary<string, double> p)
        {
            double span = p["H"] - p["hd"];
            // An explicit positive lz wins. Otherwise the zone is the largest of the longer
            // section side, one sixth of the clear span and 500, rounded up to a multiple of 50.
            // With b=220, h=300, H=3300 and hd=400, the span is 2900 and span/6 ≈ 483, so the zone
            // stays 500.
            double lz = p["lz"] > 0 ? p["lz"]
                : Math.Ceiling(Math.Max(Math.Max(p["b"], p["h"]), Math.Max(span / 6.0, 500)) / 50.0) * 50.0;
            // Capping at half the clear span keeps the two end zones from overlapping; with a span
            // of 800, a computed 500 becomes 400.
            return Math.Min(lz, span / 2.0);
        }
        public static List<double> ColTies(Dictionary<string, double> p)
        {
            double H = p["H"], hd = p["hd"], span = H - hd;
            double Lz = ColZone(p), s1 = p["s1"], s2 = p["s2"];
            var pos = new List<double>();
            // Lower end-zone ties start 50 above the floor and step by s1 while within the zone
            // plus 1 mm. With Lz=500 and s1=100 they sit at 50, 150, 250, 350 and 450.
            for (double z = 50; z <= Lz + 1; z += s1) pos.Add(z);
            // a is the level where the upper end zone begins, measured from the floor.
            double a = span - Lz;
            // Middle ties continue from the last end-zone tie at s2 until 1 mm short of a.
            // pos.Last() needs the first loop to have added a tie, which requires Lz of at least
            // 49. With span 2900 and s2=200 they run from 650 to 2250, nine ties.
            double z2 = pos.Last() + s2;
            while (z2 < a - 1) { pos.Add(z2); z2 += s2; }
            // The upper zone starts at a, or half a step past the last middle tie if that is
            // higher, then steps by s1 to 50 below the soffit. In the example it starts at
            // max(2400, 2300) = 2400 and adds 2400 to 2800.
            double z3 = Math.Max(a, pos.Last() + s1 * 0.5);
            while (z3 <= span - 50 + 1) { pos.Add(z3); z3 += s1; }
            if (hd > 0)
            {
                // With a beam depth, ties continue through the joint at s1, starting half a step
                // above the soffit and stopping 40 short of the floor top. With H=3300 they sit at
                // 2950, 3050, 3150 and 3250, giving 23 ties in all.
                double z4 = span + s1 * 0.5;
                while (z4 < H - 40) { pos.Add(z4); z4 += s1; }
            }
            return pos;
        }
        static Res Cot(Dictionary<string, double> p)
        {
            // When ColShop is on, its result is returned as is and nothing below runs.
            if (ColShop.On(p)) return ColShop.Compute(p);
            double a = p["a"], b = p["b"], h = p["h"], hd = p["hd"], dM = p["dM"], dd = p["dd"];
            // Each face keeps at least two bars. n counts perimeter bars with corners shared, so
            // nB=3 and nH=4 give 2·3 + 2·2 = 10.
            int nB = Math.Max(2, (int)p["nB"]), nH = Math.Max(2, (int)p["nH"]);
            int n = 2 * nB + 2 * (nH - 2);
            var runs = ColRuns(p);
            // multi is true for more than one run, or for one run spanning several floors; only
            // then are floor labels added to names.
            bool multi = runs.Count > 1 || runs[0].N > 1;
            // H is the total height of all floors, and Wing is the end-zone length worked out for
            // the first run's height.
            var res = new Res { H = runs.Sum(r => r.H * r.N), Wing = ColZone(ColP(p, runs[0])) };
            int nt = 0;
            for (int i = 0; i < runs.Count; i++)
            {
                var ru = runs[i];
                // Keys run m, m1, m2… and marks 1, 2, 3…, so each run becomes its own schedule
                // line.
                string k = i == 0 ? "m" : "m" + i;
                string mk = (i + 1).ToString();
                string note = multi ? " " + ru.Lab : "";
                // With staggering on, the top run's bars split in two groups, and t1 takes the odd
                // bar: n=10 gives 5 and 5, and n=9 gives 5 and 4. The second group's leg is
                // shortened by the StaggerShift of the lap length. It takes mark runs.Count+1,
                // which follows the last run's mark.
                if (ru.Top && Tcvn.Stagger && n > 1)
                {
                    int t1 = (n + 1) / 2, t2 = n - t1;
                    double ov = Tcvn.StaggerShift(Lap(dM));
                    res.Bars.Add(B(k, mk, "Thép dọc cột" + note + " (tầng trên cùng, bẻ neo, nhóm nối thấp)",
                        dM, "L", new[] { 12 * dM, ru.H - a }, t1 * ru.N, I(t1) + "Ø" + I(dM)));
                    res.Bars.Add(B(k + "s", (runs.Count + 1).ToString(), "Thép dọc cột" + note + " (tầng trên cùng, bẻ neo, nhóm nối cao)",
                        dM, "L", new[] { 12 * dM, ru.H - a - ov }, t2 * ru.N, I(t2) + "Ø" + I(dM)));
                }
                else if (ru.Top)
                    res.Bars.Add(B(k, mk, "Thép dọc cột" + note + " (tầng trên cùng, bẻ neo)", dM, "L", new[] { 12 * dM, ru.H - a }, n * ru.N, I(n) + "Ø" + I(dM)));
                else
                    res.Bars.Add(B(k, mk, "Thép dọc cột" + note + " (nối chồng tầng trên)", dM, "I", new[] { ru.H + Lap(dM) }, n * ru.N, I(n) + "Ø" + I(dM)));
                // Ties are counted from each run's own height, multiplied by its floor count, and
                // summed into one tie line.
                nt += ColTies(ColP(p, ru)).Count * ru.N;
            }
            // A single closed-tie entry covers every run, sized to the core b-2a by h-2a, and its
            // label shows both spacings.
            res.Bars.Add(B("st", "A", "Đai cột", dd, "O",
                new[] { b - 2 * a, h - 2 * a }, nt, "Ø" + I(dd) + "a" + I(p["s1"]) + "/a" + I(p["s2"])));
            // The crosstie end extension is the larger of 75 and 6 tie diameters, added at both
            // ends: dd=8 gives 75 and dd=16 gives 96.
            double w = Math.Max(75, 6 * dd);
            if (p["moc"] > 0)
            {
                // A crosstie line appears only for a face with middle bars, one per middle bar per
                // tie. The second line takes mark C only when the first one already used B.
                if (nB > 2) res.Bars.Add(B("lh", "B", "Đai móc (giữ thanh giữa cạnh b)", dd, "I",
                    new[] { h - 2 * a + 2 * w }, (nB - 2) * nt, "Ø" + I(dd)));
                if (nH > 2) res.Bars.Add(B("lb", nB > 2 ? "C" : "B", "Đai móc (giữ thanh giữa cạnh h)", dd, "I",
                    new[] { b - 2 * a + 2 * w }, (nH - 2) * nt, "Ø" + I(dd)));
            }
            foreach (var ru in runs)
            {
                string note = multi ? " " + ru.Lab + (ru.N > 1 ? " (" + ru.N + " tầng)" : "") : "";
                // Concrete height is floor height less beam depth, repeated K=ru.N times. The
                // formwork line uses the section perimeter as its first dimension.
                res.Parts.Add(new Part { Code = "BTCO", Name = "Bê tông cột " + I(b) + "x" + I(h) + note + " (chân cột → đáy dầm)", Dims = new double?[] { mm(b), mm(h), mm(ru.H - hd) }, K = ru.N });
                res.Parts.Add(new Part { Code = "VKCO", Name = "Ván khuôn cột" + note + " (chu vi × chiều cao)", Dims = new double?[] { mm(2 * (b + h)), null, mm(ru.H - hd) }, K = ru.N });
            }
            return Calc.Done(res);
        }

        // ================= SÀN =================
        public static double SlabAnchor(Dictionary<string, double> p, double d)
        {
            // Anchorage into the support is the larger of 10d and half the support width, capped
            // at the support width less cover. With bd=220, a=20 and d=10 it is max(100, 110) =
            // 110, under the cap of 200.
            return Math.Min(p["bd"] - p["a"], Math.Max(10 * d, p["bd"] / 2));
        }
        public static double CapLen(Dictionary<string, double> p, double ln)
        {
            // kM times the clear span, rounded to 10 mm, plus the part inside the support. With
            // kM=0.25, ln=3780, bd=220 and a=20, 945 rounds to even 940, giving 1140.
            return Math.Round(p["kM"] * ln / 10) * 10 + p["bd"] - p["a"];
        }
        public static bool TwoLayer(Dictionary<string, double> p)
        {
            // The optional lop key must be at least 0.5; a missing key means a single layer.
            return p.TryGetValue("lop", out var v) && v >= 0.5;
        }
        public static double CapBase(Dictionary<string, double> p, bool alongX)
        {
            double Lx = p["Lx"] - p["bd"], Ly = p["Ly"] - p["bd"];
            // For kieu 1 both directions use the shorter clear span; otherwise each direction uses
            // its own.
            if (p.ContainsKey("kieu") && p["kieu"] == 1)
                return Math.Min(Lx, Ly);
            return alongX ? Lx : Ly;
        }
        static Res San(Dictionary<string, double> p)
        {
            // A shop calculator takes precedence, and kieu 2 is sent to the cantilever builder
            // before any value below is read.
            if (SlabShop.On(p)) return SlabShop.Compute(p);
            if (p.ContainsKey("kieu") && p["kieu"] == 2) return SanCX(p);
            double a = p["a"], t = p["t"], bd = p["bd"];
            // Clear spans subtract one support width from each centre-to-centre length.
            double Lx = p["Lx"] - bd, Ly = p["Ly"] - bd;
            double tb = t - 2 * a;
            bool two = p.ContainsKey("kieu") && p["kieu"] == 1;
            // When Lx equals Ly, X counts as the short direction.
            bool shortX = Lx <= Ly;
            string nx = two ? (shortX ? "Thép chịu lực phương X (phương ngắn)" : "Thép phân bố phương X (phương dài)") : "Thép dưới phương X";
            string ny = two ? (shortX ? "Thép phân bố phương Y (phương dài)" : "Thép chịu lực phương Y (phương ngắn)") : "Thép dưới phương Y";
            var res = new Res { H = t };
            // Bottom bars span the clear length plus an anchorage at each end, and are counted
            // across the other clear span at their spacing.
            res.Bars.Add(B("x", "1", nx, p["d1"], "I", new[] { Lx + 2 * SlabAnchor(p, p["d1"]) }, Cnt(Ly, p["s1"]), "Ø" + I(p["d1"]) + "a" + I(p["s1"])));
            res.Bars.Add(B("y", "2", ny, p["d2"], "I", new[] { Ly + 2 * SlabAnchor(p, p["d2"]) }, Cnt(Lx, p["s2"]), "Ø" + I(p["d2"]) + "a" + I(p["s2"])));
            if (TwoLayer(p))
            {
                // Top U bars span the full length plus one support width, less two covers, with
                // legs tb. This branch returns before any cap or distribution bar is added.
                res.Bars.Add(B("tx", "3", "Thép lớp trên phương X (lưới 2 lớp)", p["d3"], "Un", new[] { tb, p["Lx"] + bd - 2 * a, tb }, Cnt(Ly, p["s3"]), "Ø" + I(p["d3"]) + "a" + I(p["s3"])));
                res.Bars.Add(B("ty", "4", "Thép lớp trên phương Y (lưới 2 lớp)", p["d4"], "Un", new[] { tb, p["Ly"] + bd - 2 * a, tb }, Cnt(Lx, p["s4"]), "Ø" + I(p["d4"]) + "a" + I(p["s4"])));
                res.Parts.Add(new Part { Code = "BTS", Name = "Bê tông sàn (thông thủy giữa các dầm)", Dims = new double?[] { mm(Lx), mm(Ly), mm(t) } });
                res.Parts.Add(new Part { Code = "VKS", Name = "Ván khuôn đáy sàn", Dims = new double?[] { mm(Lx), mm(Ly), null } });
                return Calc.Done(res);
            }
            // mũ gối dài kM × nhịp thông thủy (làm tròn 10 mm), cộng phần nằm trong dầm.
            double Nx = CapLen(p, CapBase(p, true));
            double Ny = CapLen(p, CapBase(p, false));
            res.Bars.Add(B("mx", "3", "Thép mũ gối trục dọc (vuông góc cạnh Ly)", p["dm"], "Un", new[] { tb, Nx, tb }, 2 * Cnt(Ly, p["sm"]), "Ø" + I(p["dm"]) + "a" + I(p["sm"])));
            res.Bars.Add(B("my", "4", "Thép mũ gối trục ngang (vuông góc cạnh Lx)", p["dm"], "Un", new[] { tb, Ny, tb }, 2 * Cnt(Lx, p["sm"]), "Ø" + I(p["dm"]) + "a" + I(p["sm"])));
            // Distribution bars under a cap cover its length outside the support, at least 2. With
            // Nx=1140, bd-a=200 and sp=250 this is floor(940/250)+1 = 4.
            int cx = Math.Max(2, (int)Math.Floor((Nx - (bd - a)) / p["sp"]) + 1);
            int cy = Math.Max(2, (int)Math.Floor((Ny - (bd - a)) / p["sp"]) + 1);
            res.Bars.Add(B("px", "5", "Thép phân bố dưới mũ cạnh Ly", p["dp"], "I", new[] { Ly }, 2 * cx, "Ø" + I(p["dp"]) + "a" + I(p["sp"])));
            res.Bars.Add(B("py", "6", "Thép phân bố dưới mũ cạnh Lx", p["dp"], "I", new[] { Lx }, 2 * cy, "Ø" + I(p["dp"]) + "a" + I(p["sp"])));
            res.Parts.Add(new Part { Code = "BTS", Name = "Bê tông sàn (thông thủy giữa các dầm)", Dims = new double?[] { mm(Lx), mm(Ly), mm(t) } });
            res.Parts.Add(new Part { Code = "VKS", Name = "Ván khuôn đáy sàn", Dims = new double?[] { mm(Lx), mm(Ly), null } });
            return Calc.Done(res);
        }
        static Res SanCX(Dictionary<string, double> p)
        {
            double a = p["a"], t = p["t"], bd = p["bd"];
            double Ln = p["Lx"], Lt = p["Ly"];
            // Lx is the projection measured from the support centreline, so vuon drops half the
            // support width; Ly runs along the support.
            double vuon = Ln - bd / 2.0;
            // Anchorage into the inner slab is never less than half the support width.
            double anc = Math.Max(p["neo"], bd / 2);
            double tb = t - 2 * a;
            var res = new Res { H = t };
            // Main bars run anchorage plus projection less cover, with a second leg of tb, and are
            // counted along Lt-2a.
            res.Bars.Add(B("x", "1", "Thép chịu lực lớp trên (neo vào sàn trong)", p["d1"], "L",
                new[] { anc + Ln - a, tb }, Cnt(Lt - 2 * a, p["s1"]), "Ø" + I(p["d1"]) + "a" + I(p["s1"])));
            // Distribution bars are counted over the same length the main bars cover.
            res.Bars.Add(B("y", "2", "Thép phân bố lớp trên", p["d2"], "I", new[] { Lt - 2 * a },
                Cnt(anc + Ln - a, p["s2"]), "Ø" + I(p["d2"]) + "a" + I(p["s2"])));
            res.Bars.Add(B("bx", "3", "Thép cấu tạo lớp dưới phương vươn", p["dp"], "I",
                new[] { vuon + bd / 2 - a }, Cnt(Lt - 2 * a, p["sp"]), "Ø" + I(p["dp"]) + "a" + I(p["sp"])));
            res.Bars.Add(B("by", "4", "Thép cấu tạo lớp dưới dọc gối", p["dp"], "I", new[] { Lt - 2 * a },
                Cnt(vuon - a, p["sp"]), "Ø" + I(p["dp"]) + "a" + I(p["sp"])));
            res.Parts.Add(new Part { Code = "BTS", Name = "Bê tông sàn công xôn (từ mép dầm)", Dims = new double?[] { mm(vuon), mm(Lt), mm(t) } });
            res.Parts.Add(new Part { Code = "VKS", Name = "Ván khuôn đáy sàn công xôn", Dims = new double?[] { mm(vuon), mm(Lt), null } });
            // V carries this area directly: the outer edge plus both ends, times thickness,
            // divided by 1e6.
            res.Parts.Add(new Part { Code = "VKS", Name = "Ván khuôn mép sàn công xôn (mép ngoài + 2 đầu)", V = (Lt + 2 * vuon) * t / 1e6 });
            return Calc.Done(res);
        }

        // ================= VÁCH =================
        public static List<double> WallVerts(Dictionary<string, double> p)
        {
            double L = p["L"], a = p["a"];
            // Without boundary zones, the first vertical sits inside the end by cover, one
            // horizontal bar and half a vertical. With boundary zones, it sits on the zone edge lb
            // from the end. Mirroring x1 makes the row symmetric about the wall centre.
            double x1 = p["bien"] > 0 ? -L / 2 + p["lb"] : -L / 2 + a + p["dn"] + p["dv"] / 2.0;
            double x2 = -x1;
            // The count comes from Cnt over the span and is never below 2.
            int nv = Math.Max(2, Cnt(x2 - x1, p["sv"]));
            var xs = Calc.Range(x1, x2, nv).ToList();
            // With boundary zones, the two end positions lie on the zone edges and are dropped, so
            // nv=2 would leave no body bars.
            if (p["bien"] > 0) { xs.RemoveAt(0); xs.RemoveAt(xs.Count - 1); }
            return xs;
        }
        static Res Vach(Dictionary<string, double> p)
        {
            if (WallShop.On(p)) return WallShop.Compute(p);
            double a = p["a"], L = p["L"], t = p["t"], H = p["H"], hd = p["hd"];
            double hw = H - hd;
            var res = new Res { H = H };
            // Body verticals come from WallVerts and are doubled for the two faces.
            int nv = WallVerts(p).Count;
            res.Bars.Add(B("v", "1", "Thép đứng thân vách (2 lớp)", p["dv"], "I", new[] { H + Lap(p["dv"]) }, 2 * nv, "Ø" + I(p["dv"]) + "a" + I(p["sv"])));
            // The U leg is the thickness less two covers and one horizontal bar diameter.
            double dd0 = t - 2 * a - p["dn"];
            // Horizontal U bars span the wall length less covers. Their count over H-100 is
            // doubled for the two layers.
            res.Bars.Add(B("n", "2", "Thép ngang vách (2 lớp)", p["dn"], "U", new[] { dd0, L - 2 * a, dd0 }, 2 * Cnt(H - 100, p["sn"]), "Ø" + I(p["dn"]) + "a" + I(p["sn"])));
            if (p["bien"] > 0)
            {
                // Each boundary zone has at least 4 bars, doubled for the two ends, and its ties
                // are lb-a by t-2a.
                int nbN = Math.Max(4, (int)p["nbN"]);
                res.Bars.Add(B("b", "3", "Thép dọc cấu kiện biên", p["db"], "I", new[] { H + Lap(p["db"]) }, 2 * nbN, I(nbN) + "Ø" + I(p["db"])));
                res.Bars.Add(B("bd", "A", "Đai cấu kiện biên", p["dbd"], "O", new[] { p["lb"] - a, t - 2 * a }, 2 * Cnt(H - 100, p["sbd"]), "Ø" + I(p["dbd"]) + "a" + I(p["sbd"])));
            }
            double w = Math.Max(75, 6 * p["dc"]);
            // Crossties form a grid: the count along the length times the count up H-100, both at
            // ac. The length runs between boundary zones, or between covers without them, and
            // Math.Max stops it going negative.
            int lien = Cnt(Math.Max(0, p["bien"] > 0 ? L - 2 * p["lb"] : L - 2 * a), p["ac"]) * Cnt(H - 100, p["ac"]);
            // The crosstie takes mark B when the boundary tie already holds A.
            res.Bars.Add(B("c", p["bien"] > 0 ? "B" : "A", "Thép móc (đai C) giữ hai lớp", p["dc"], "I", new[] { t - 2 * a + 2 * w }, lien, "Ø" + I(p["dc"]) + "a" + I(p["ac"])));
            res.Parts.Add(new Part { Code = "BTV", Name = "Bê tông vách " + I(L) + "x" + I(t) + " (chân vách → đáy dầm)", Dims = new double?[] { mm(L), mm(t), mm(hw) } });
            res.Parts.Add(new Part { Code = "VKV", Name = "Ván khuôn vách (2 mặt + 2 đầu)", Dims = new double?[] { mm(2 * (L + t)), null, mm(hw) } });
            return Calc.Done(res);
        }

        // ================= LANH TÔ =================
        static Res LanhTo(Dictionary<string, double> p)
        {
            // Lo adds a bearing g at each side of the opening, and both bar layers run Lo less two
            // covers.
            double a = p["a"], Lo = p["L"] + 2 * p["g"], bb = p["b"], hh = p["h"];
            var res = new Res { H = hh };
            res.Bars.Add(B("1", "1", "Thép dưới lanh tô", p["d1"], "I", new[] { Lo - 2 * a }, p["n1"], I(p["n1"]) + "Ø" + I(p["d1"])));
            res.Bars.Add(B("2", "2", "Thép trên lanh tô", p["d2"], "I", new[] { Lo - 2 * a }, p["n2"], I(p["n2"]) + "Ø" + I(p["d2"])));
            // A positive optional dmoc switches to single-leg hooks b-2a wide in place of closed
            // ties. Both are counted over Lo-2a-100 at sd.
            if (p.ContainsKey("dmoc") && p["dmoc"] > 0)
                res.Bars.Add(B("st", "A", "Đai móc lanh tô (1 nhánh)", p["dd"], "S", new[] { bb - 2 * a }, Cnt(Lo - 2 * a - 100, p["sd"]), "Ø" + I(p["dd"]) + "a" + I(p["sd"])));
            else
                res.Bars.Add(B("st", "A", "Đai lanh tô", p["dd"], "O", new[] { bb - 2 * a, hh - 2 * a }, Cnt(Lo - 2 * a - 100, p["sd"]), "Ø" + I(p["dd"]) + "a" + I(p["sd"])));
            res.Parts.Add(new Part { Code = "BTLT", Name = "Bê tông lanh tô " + I(bb) + "x" + I(hh), Dims = new double?[] { mm(Lo), mm(bb), mm(hh) } });
            res.Parts.Add(new Part { Code = "VKLT", Name = "Ván khuôn thành lanh tô (2 bên)", Dims = new double?[] { mm(2 * Lo), null, mm(hh) } });
            // Bottom formwork covers only the opening length L, not the bearings.
            res.Parts.Add(new Part { Code = "VKLT", Name = "Ván khuôn đáy lanh tô (phần ô cửa)", Dims = new double?[] { mm(p["L"]), mm(bb), null } });
            return Calc.Done(res);
        }

        // ================= Ô VĂNG =================
        static Res OVang(Dictionary<string, double> p)
        {
            // VomDoc is checked before OvDoc, so it wins when both are on.
            if (VomDoc.On(p)) return VomDoc.Compute(p);
            if (OvDoc.On(p)) return OvDoc.Compute(p);
            double a = p["a"], L = p["L"], Bw = p["B"], t1 = p["t1"], t2 = p["t2"];
            var res = new Res { H = t1 };
            // The main bar's first leg is the anchorage plus the projection B less cover.
            double anc = p["neo"] + Bw - a;
            // The second leg never goes below 0 when the outer edge is thinner than two covers.
            double tb = Math.Max(0, t2 - 2 * a);
            res.Bars.Add(B("1", "1", "Thép chịu lực lớp trên (neo vào dầm)", p["d1"], "L", new[] { anc, tb }, Cnt(L - 2 * a, p["s1"]), "Ø" + I(p["d1"]) + "a" + I(p["s1"])));
            // One bar is added beyond the count over B-a.
            res.Bars.Add(B("2", "2", "Thép phân bố", p["d2"], "I", new[] { L - 2 * a }, Cnt(Bw - a, p["s2"]) + 1, "Ø" + I(p["d2"]) + "a" + I(p["s2"])));
            // Volume uses the mean of root thickness t1 and edge thickness t2. With L=2000, B=800,
            // t1=100 and t2=60, that is 2000·800·80 = 128,000,000 mm³, or 0.128 m³.
            double vol = L * Bw * (t1 + t2) / 2.0;
            res.Parts.Add(new Part { Code = "BTOV", Name = "Bê tông ô văng " + I(L) + "x" + I(Bw) + " (dày " + I(t1) + "→" + I(t2) + ")", V = vol / 1e9 });
            if (p["go"] > 0) res.Parts.Add(new Part { Code = "BTOV", Name = "Bê tông gờ ô văng", Dims = new double?[] { mm(L), mm(p["bg"]), mm(p["hg"]) } });
            // The area is the soffit, the outer edge at t2, and two trapezoidal ends of B(t1+t2)/2
            // each.
            double faceArea = L * Bw + L * t2 + Bw * (t1 + t2);
            // A kerb adds two long faces and two end faces of height hg.
            if (p["go"] > 0) faceArea += L * p["hg"] * 2 + 2 * p["bg"] * p["hg"];
            res.Parts.Add(new Part { Code = "VKOV", Name = "Ván khuôn ô văng (đáy, mép, hai đầu" + (p["go"] > 0 ? ", gờ" : "") + ")", V = faceArea / 1e6 });
            return Calc.Done(res);
        }
        // ================= THANG BỘ =================
        public static void StairGeo(Dictionary<string, double> p, out int nb, out double Lb, out double Hv, out double Li, out double ang)
        {
            // nb risers, at least 2, give nb-1 treads on plan and a total rise of nb risers, while
            // the slope uses only nb-1 risers. With nb=10, bb=270 and hb=170, Lb=2430, Hv=1700 and
            // Lv=1530, so Li ≈ 2872 and the angle ≈ 32.2°.
            nb = Math.Max(2, (int)p["nb"]);
            Lb = (nb - 1) * p["bb"];
            Hv = nb * p["hb"];
            double Lv = (nb - 1) * p["hb"];
            Li = Math.Sqrt(Lb * Lb + Lv * Lv);
            ang = Math.Atan2(Lv, Lb);
        }
        public static Dictionary<string, double> Flight2(Dictionary<string, double> p)
        {
            var q = new Dictionary<string, double>(p);
            // nb2 replaces nb only when above 1. Zeroing Lcn and kieu builds the second flight
            // with no landing and a single width.
            if (p["nb2"] > 1) q["nb"] = p["nb2"];
            q["Lcn"] = 0;
            q["kieu"] = 0;
            return q;
        }

        static Res Thang(Dictionary<string, double> p)
        {
            if (StairShop.On(p)) return StairShop.Compute(p);
            // The first flight keeps marks 1–4. For kieu 1 the second flight is offset by 4 and
            // gets marks 5–8.
            var res = Flight(p, 0, "");
            if (p.ContainsKey("kieu") && p["kieu"] == 1)
            {
                var res2 = Flight(Flight2(p), 4, " (vế 2)");
                res.Bars.AddRange(res2.Bars);
                res.Parts.AddRange(res2.Parts);
                int tmp;
                // Bars are sorted by numeric mark, with non-numeric marks at 99. OrderBy is
                // stable, so the landing bar 9 lands after 8 and equal marks keep their order.
                res.Bars = res.Bars.OrderBy(x => int.TryParse(x.Mark, out tmp) ? tmp : 99).ToList();
            }
            return Calc.Done(res);
        }

        static Res Flight(Dictionary<string, double> p, int off, string tag)
        {
            double a = p["a"], Bw = p["B"], t = p["t"], Lcn = p["Lcn"];
            int nb; double Lb, Hv, Li, ang; StairGeo(p, out nb, out Lb, out Hv, out Li, out ang);
            var res = new Res { H = Hv };
            // The end extension is at least 300 or 30·d1, so d1=12 gives 360.
            double len = Math.Max(300, 30 * p["d1"]);
            // For kieu 1 the landing spans both flights plus the gap khe.
            double W = p.ContainsKey("kieu") && p["kieu"] == 1 ? 2 * Bw + p["khe"] : Bw;
            // M shifts numeric keys by off, so M("2") with off 4 gives "6"; keys must parse as
            // integers.
            Func<string, string> M = k => (int.Parse(k) + off).ToString();
            res.Bars.Add(B(M("1"), M("1"), "Thép chịu lực lớp dưới dọc vế" + tag + (Lcn > 0 ? " + chiếu nghỉ" : ""), p["d1"], "I", new[] { Li + Lcn + len }, Cnt(Bw - 2 * a, p["s1"]), "Ø" + I(p["d1"]) + "a" + I(p["s1"])));
            double tb = t - 2 * a;
            // The cap length is kM·Li rounded to 10. With kM=0.25 and Li=2872, 718 becomes 720.
            double cm = Math.Round(p["kM"] * Li / 10) * 10;
            res.Bars.Add(B(M("2"), M("2"), "Thép mũ chân vế" + tag, p["dm"], "L", new[] { cm + len, tb }, Cnt(Bw - 2 * a, p["sm"]), "Ø" + I(p["dm"]) + "a" + I(p["sm"])));
            // The upper cap runs across the landing when there is one, otherwise by len.
            res.Bars.Add(B(M("3"), M("3"), "Thép mũ đầu vế" + tag + (Lcn > 0 ? " (qua chiếu nghỉ)" : ""), p["dm"], "L", new[] { cm + (Lcn > 0 ? Lcn : len), tb }, Cnt(Bw - 2 * a, p["sm"]), "Ø" + I(p["dm"]) + "a" + I(p["sm"])));
            res.Bars.Add(B(M("4"), M("4"), "Thép phân bố" + tag, p["dp"], "I", new[] { Bw - 2 * a }, Cnt(Li + Lcn, p["sp"]), "Ø" + I(p["dp"]) + "a" + I(p["sp"])));
            // Landing bars between the two flights appear only when there is a landing wider than
            // one flight. Their key and mark stay 9 without the offset.
            if (Lcn > 0 && W > Bw)
                res.Bars.Add(B("9", "9", "Thép chiếu nghỉ phần giữa hai vế (hai lớp)", p["d1"], "I", new[] { Lcn - 2 * a }, 2 * Cnt(W - Bw, p["s1"]), "Ø" + I(p["d1"]) + "a" + I(p["s1"])));
            res.Parts.Add(new Part { Code = "BTT", Name = "Bê tông bản vế thang" + tag + " (dài nghiêng " + I(Li) + ")", Dims = new double?[] { mm(Li), mm(Bw), mm(t) } });
            // Steps are nb-1 triangles of hb·bb/2 each, times the flight width.
            res.Parts.Add(new Part { Code = "BTT", Name = "Bê tông bậc thang" + tag + " (" + (nb - 1) + " bậc tam giác)", V = (nb - 1) * 0.5 * p["hb"] * p["bb"] * Bw / 1e9 });
            if (Lcn > 0) res.Parts.Add(new Part { Code = "BTT", Name = "Bê tông bản chiếu nghỉ", Dims = new double?[] { mm(Lcn), mm(W), mm(t) } });
            // ván khuôn: đáy bản theo mặt nghiêng, cổ bậc, hai thành bên
            res.Parts.Add(new Part { Code = "VKT", Name = "Ván khuôn đáy bản vế" + tag + (Lcn > 0 ? " + chiếu nghỉ" : ""), V = (Li * Bw + Lcn * W) / 1e6 });
            res.Parts.Add(new Part { Code = "VKT", Name = "Ván khuôn cổ bậc" + tag, Dims = new double?[] { mm((nb - 1) * p["hb"]), mm(Bw), null } });
            // Both sides take the sloped slab edge, the step triangles and the landing edge.
            res.Parts.Add(new Part { Code = "VKT", Name = "Ván khuôn thành bên" + tag + " (2 bên)", V = 2 * (Li * t + (nb - 1) * 0.5 * p["hb"] * p["bb"] + Lcn * t) / 1e6 });
            return res;
        }
        // ================= BỂ NƯỚC =================
        public class TankG
        {
            /// <summary>
            /// Holds all derived tank geometry so Be and Warnings read the same numbers. y levels
            /// count from the top of the base slab at 0, with base levels negative and cover levels
            /// above H.
            /// </summary>
            public double a, L, B, H, tw, tb, tc, ext, tv;
            public double Lo, Bo, Lb, Bb;
            public double M, lf, lt, lg;
            public bool Rc, Top; public int Nv;
            public double d1, d2, d3, d4, d5, d6, dg;
            public double yB1x, yB1y, yB2x, yB2y, yC1x, yC1y, yC2x, yC2y, yFo, yFi, yTop;
            public double eV, eH;
            /// <summary>
            /// Cells are inner compartment lengths along L. X0 holds each cell's start from the
            /// inner wall face, the previous cell plus one partition tv further on.
            /// </summary>
            public List<double> Cells = new List<double>(), X0 = new List<double>();
            /// <summary>
            /// Gives the centre of cell i, where that cell's manhole is placed.
            /// </summary>
            public double Hx(int i) { return X0[i] + Cells[i] / 2; }
        }
        public static TankG Tank(Dictionary<string, double> p)
        {
            // Rc is true only for kieu 0, Top comes from the optional nt, and Nv is clamped to 0–2
            // partitions.
            var g = new TankG
            {
                a = p["a"], L = p["L"], B = p["B"], H = p["H"], tw = p["tw"], tb = p["tb"], tc = p["tc"],
                ext = p["ext"], tv = p["tv"], Rc = p["kieu"] == 0, Top = Val(p, "nt", 0) > 0,
                Nv = Math.Max(0, Math.Min(2, (int)Val(p, "nv", 0))),
                d1 = p["d1"], d2 = p["d2"], d3 = p["d3"], d4 = p["d4"], d5 = p["d5"], d6 = p["d6"], dg = p["dg"],
            };
            // Outer size adds two walls, and the base adds ext on each side of that.
            g.Lo = g.L + 2 * g.tw; g.Bo = g.B + 2 * g.tw;
            g.Lb = g.Lo + 2 * g.ext; g.Bb = g.Bo + 2 * g.ext;
            if (g.Nv >= 1) g.Cells.Add(p["L1"]);
            if (g.Nv >= 2) g.Cells.Add(p["L2"]);
            // The last cell takes what remains of L after L1, L2 and the partitions: L=3000, Nv=1,
            // L1=1200 and tv=150 give 1650, and X0 becomes 0 and 1350.
            g.Cells.Add(p["L"] - g.Cells.Sum() - g.Nv * g.tv);
            double x = 0;
            foreach (double c in g.Cells) { g.X0.Add(x); x += c + g.tv; }
            // The manhole is capped 200 below the smaller of the narrowest cell and B. Any result
            // under 300 drops it to 0.
            g.M = p["mh"] <= 0 ? 0 : Math.Min(p["mh"], Math.Min(g.Cells.Min(), g.B) - 200);
            if (g.M < 300) g.M = 0;
            g.lf = Tcvn.AnchorBent(g.d3); g.lg = Tcvn.Anchor(g.dg, true);
            double c2 = g.a;
            // eV is the vertical bar centre measured from a face; eH puts the horizontal bars just
            // inside the verticals.
            g.eV = c2 + g.d3 / 2; g.eH = c2 + g.d3 + g.d4 / 2;
            // Đoạn bẻ vào nắp của thép đứng ngoài bị giới hạn bởi khoảng hở tới lỗ thăm.
            g.lt = g.lf;
            if (g.M > 0)
            {
                // gap is the smallest clear distance from a manhole edge to either end wall,
                // through the first and last cells, or to a side wall.
                double gap = Math.Min(Math.Min(g.Hx(0) - g.M / 2, g.L - g.Hx(g.Cells.Count - 1) - g.M / 2), (g.B - g.M) / 2);
                // The cover leg is gap plus wall thickness less eV and cover, floored to 10 mm and
                // kept within 0..lf.
                g.lt = Math.Max(0, Math.Min(g.lf, Math.Floor((gap + g.tw - g.eV - c2) / 10) * 10));
            }
            // Each mesh pair puts its second layer one bar diameter beyond the first, in the base
            // and in the cover alike.
            g.yB1x = -g.tb + c2 + g.d1 / 2; g.yB1y = g.yB1x + g.d1;
            g.yB2x = -c2 - g.d2 / 2; g.yB2y = g.yB2x - g.d2;
            g.yC1x = g.H + c2 + g.d5 / 2; g.yC1y = g.yC1x + g.d5;
            g.yC2x = g.H + g.tc - c2 - g.d6 / 2; g.yC2y = g.yC2x - g.d6;
            // The outer verticals' foot rests on the upper bottom bar, and the inner foot sits
            // 1.5·d3 higher.
            g.yFo = g.yB1y + g.d1 / 2 + g.d3 / 2;
            g.yFi = g.yFo + 1.5 * g.d3;
            g.yTop = g.H + g.tc - c2 - g.d3 / 2;
            return g;
        }
        /// <summary>
        /// Counts bars round a rectangle: the full count on two sides, and 2 fewer on the other two
        /// so corner bars count once.
        /// </summary>
        static int Perim(double x, double y, double s) { return 2 * Cnt(x, s) + 2 * Math.Max(0, Cnt(y, s) - 2); }
        static Res Be(Dictionary<string, double> p)
        {
            var g = Tank(p);
            // W is the leg height of base U bars, the base thickness less two covers.
            double c = g.a, W = g.tb - 2 * c;
            var res = new Res { H = g.tb + g.H + g.tc };
            int k = 0;
            // k is captured, so marks follow the order bars are added, with no gaps where optional
            // bars are absent.
            Func<string> M = () => (++k).ToString();
            Func<double, double, string> sp = (d, s) => "Ø" + I(d) + "a" + I(s);
            res.Bars.Add(B("1x", M(), "Thép đáy lớp dưới phương dài", g.d1, "U", new[] { W, g.Lb - 2 * c, W }, Cnt(g.Bb - 2 * c, p["s1"]), sp(g.d1, p["s1"])));
            res.Bars.Add(B("1y", M(), "Thép đáy lớp dưới phương ngắn", g.d1, "U", new[] { W, g.Bb - 2 * c, W }, Cnt(g.Lb - 2 * c, p["s1"]), sp(g.d1, p["s1"])));
            res.Bars.Add(B("2x", M(), "Thép đáy lớp trên phương dài", g.d2, "Un", new[] { W, g.Lb - 2 * c, W }, Cnt(g.Bb - 2 * c, p["s2"]), sp(g.d2, p["s2"])));
            res.Bars.Add(B("2y", M(), "Thép đáy lớp trên phương ngắn", g.d2, "Un", new[] { W, g.Bb - 2 * c, W }, Cnt(g.Lb - 2 * c, p["s2"]), sp(g.d2, p["s2"])));
            if (g.Rc)
            {
                double s3 = p["s3"], s4 = p["s4"];
                double ho = g.yTop - g.yFo, hi = g.yTop - g.yFi;
                // One height count of horizontal rings is shared by the outer ring and every inner
                // ring.
                int cn = Cnt(g.H - 100, s4);
                // Inner verticals run round each cell's perimeter set eV outside its inner faces,
                // summed over all cells.
                int kv = g.Cells.Sum(cl => Perim(cl + 2 * g.eV, g.B + 2 * g.eV, s3));
                // With room in the cover, the outer vertical is a U with legs lf and lt. Otherwise
                // it is an L with only the base leg.
                if (g.lt >= 1)
                    res.Bars.Add(B("vo", M(), "Thép đứng thành mặt ngoài", g.d3, "U", new[] { g.lf, ho, g.lt },
                        2 * Cnt(g.Lo - 2 * g.eV, s3) + 2 * Math.Max(0, Cnt(g.Bo - 2 * g.eV, s3) - 2), sp(g.d3, s3)));
                else
                    res.Bars.Add(B("vo", M(), "Thép đứng thành mặt ngoài", g.d3, "L", new[] { ho, g.lf },
                        2 * Cnt(g.Lo - 2 * g.eV, s3) + 2 * Math.Max(0, Cnt(g.Bo - 2 * g.eV, s3) - 2), sp(g.d3, s3)));
                res.Bars.Add(B("vi", M(), g.Nv > 0 ? "Thép đứng mặt trong thành, vách ngăn" : "Thép đứng thành mặt trong", g.d3, "L", new[] { hi, g.lf }, kv, sp(g.d3, s3)));
                res.Bars.Add(B("ho", M(), "Thép ngang thành mặt ngoài (vòng kín)", g.d4, "R", new[] { g.Lo - 2 * g.eH, g.Bo - 2 * g.eH }, cn, sp(g.d4, s4)));
                // Cells whose rounded lengths match share one inner-ring line. The key uses the
                // first index, the name lists the cell numbers, and the count is multiplied, so
                // cells 1200, 1200, 1650 give two lines.
                var grp = g.Cells.Select((cl, i) => new { c = Math.Round(cl), i }).GroupBy(r => r.c);
                foreach (var gg2 in grp)
                {
                    var idx = gg2.Select(r => r.i).ToList();
                    string key = "hi" + idx[0];
                    string nm = g.Cells.Count == 1 ? "Thép ngang thành mặt trong (vòng kín)" : "Thép ngang mặt trong ngăn " + string.Join(", ", idx.Select(i => (i + 1).ToString())) + " (vòng kín)";
                    res.Bars.Add(B(key, M(), nm, g.d4, "R", new[] { gg2.Key + 2 * g.eH, g.B + 2 * g.eH }, cn * idx.Count, sp(g.d4, s4)));
                }
            }
            res.Bars.Add(B("cx", M(), "Thép nắp lớp dưới phương dài", g.d5, "I", new[] { g.Lo - 2 * c }, Cnt(g.Bo - 2 * c, p["s5"]), sp(g.d5, p["s5"])));
            res.Bars.Add(B("cy", M(), "Thép nắp lớp dưới phương ngắn", g.d5, "I", new[] { g.Bo - 2 * c }, Cnt(g.Lo - 2 * c, p["s5"]), sp(g.d5, p["s5"])));
            if (g.Top)
            {
                res.Bars.Add(B("tx", M(), "Thép nắp lớp trên phương dài", g.d6, "I", new[] { g.Lo - 2 * c }, Cnt(g.Bo - 2 * c, p["s6"]), sp(g.d6, p["s6"])));
                res.Bars.Add(B("ty", M(), "Thép nắp lớp trên phương ngắn", g.d6, "I", new[] { g.Bo - 2 * c }, Cnt(g.Lo - 2 * c, p["s6"]), sp(g.d6, p["s6"])));
            }
            int nl = g.M > 0 ? g.Cells.Count : 0;
            int ng = Math.Max(1, (int)p["ng"]);
            // Each manhole takes four groups of ng trimmer bars, each M plus two anchorages long.
            if (nl > 0) res.Bars.Add(B("g", M(), "Thép gia cường quanh lỗ thăm " + I(g.M) + "x" + I(g.M), g.dg, "I", new[] { g.M + 2 * g.lg }, 4 * ng * nl, I(ng) + "Ø" + I(g.dg)));
            res.Parts.Add(new Part { Code = "BTLB", Name = "Bê tông lót đáy bể (rộng hơn đáy 100 mỗi phía)", Dims = new double?[] { mm(g.Lb + 200), mm(g.Bb + 200), mm(p["tl"]) } });
            res.Parts.Add(new Part { Code = "BTBD", Name = "Bê tông đáy bể " + I(g.Lb) + "x" + I(g.Bb), Dims = new double?[] { mm(g.Lb), mm(g.Bb), mm(g.tb) } });
            if (g.Rc)
            {
                res.Parts.Add(new Part { Code = "BTBT", Name = "Bê tông thành bể dọc (2 thành)", Dims = new double?[] { mm(2 * g.Lo), mm(g.tw), mm(g.H) } });
                res.Parts.Add(new Part { Code = "BTBT", Name = "Bê tông thành bể ngang (2 thành)", Dims = new double?[] { mm(2 * g.B), mm(g.tw), mm(g.H) } });
                if (g.Nv > 0) res.Parts.Add(new Part { Code = "BTBT", Name = "Bê tông vách ngăn (" + g.Nv + " vách)", Dims = new double?[] { mm(g.Nv * g.B), mm(g.tv), mm(g.H) } });
            }
            res.Parts.Add(new Part { Code = "BTBN", Name = "Bê tông nắp bể " + I(g.Lo) + "x" + I(g.Bo), Dims = new double?[] { mm(g.Lo), mm(g.Bo), mm(g.tc) } });
            // A negative volume takes the manhole openings out of the cover concrete.
            if (nl > 0) res.Parts.Add(new Part { Code = "BTBN", Name = "Trừ lỗ thăm (" + nl + " lỗ " + I(g.M) + "x" + I(g.M) + ")", V = -nl * g.M * g.M * g.tc / 1e9 });
            // Ah is the opening area removed from the soffit, and Aw adds the four opening sides.
            double Ah = nl * g.M * g.M, Aw = nl * 4 * g.M * g.tc;
            res.Parts.Add(new Part { Code = "VKB", Name = "Ván khuôn thành đáy bể", Dims = new double?[] { mm(2 * (g.Lb + g.Bb)), null, mm(g.tb) } });
            if (g.Rc)
            {
                res.Parts.Add(new Part { Code = "VKB", Name = "Ván khuôn thành bể mặt ngoài (lên hết nắp)", Dims = new double?[] { mm(2 * (g.Lo + g.Bo)), null, mm(g.H + g.tc) } });
                res.Parts.Add(new Part { Code = "VKB", Name = "Ván khuôn mặt trong các ngăn (thành + vách ngăn)", V = g.Cells.Sum(cl => 2 * (cl + g.B)) * g.H / 1e6 });
                res.Parts.Add(new Part { Code = "VKB", Name = "Ván khuôn đáy nắp trong lòng bể" + (nl > 0 ? " (trừ lỗ thăm) + thành lỗ" : ""), V = (g.Cells.Sum(cl => cl * g.B) - Ah + Aw) / 1e6 });
            }
            else
            {
                // Without Rc there are no wall or cell lines, so the cover form is the full soffit
                // plus its edges.
                res.Parts.Add(new Part { Code = "VKB", Name = "Ván khuôn nắp bể (đáy + mép" + (nl > 0 ? ", trừ lỗ thăm, thành lỗ" : "") + ")", V = (g.Lo * g.Bo + 2 * (g.Lo + g.Bo) * g.tc - Ah + Aw) / 1e6 });
            }
            return Calc.Done(res);
        }

        // ================= KHỐI LƯỢNG =================
        public static IEnumerable<QSec> Sections()
        {
            // Concrete titles append the setting read by Ctx.GS, and the lean base reads a
            // separate one. Codes match the Part codes produced by the builders.
            string th = Ctx.GS("btThan");
            return new[] {
                new QSec{Code="BTCO", Title="BÊ TÔNG CỘT " + th, Unit="m³"}, new QSec{Code="VKCO", Title="VÁN KHUÔN CỘT", Unit="m²"},
                new QSec{Code="BTV", Title="BÊ TÔNG VÁCH " + th, Unit="m³"}, new QSec{Code="VKV", Title="VÁN KHUÔN VÁCH", Unit="m²"},
                new QSec{Code="BTS", Title="BÊ TÔNG SÀN " + th, Unit="m³"}, new QSec{Code="VKS", Title="VÁN KHUÔN SÀN", Unit="m²"},
                new QSec{Code="BTLT", Title="BÊ TÔNG LANH TÔ " + th, Unit="m³"}, new QSec{Code="VKLT", Title="VÁN KHUÔN LANH TÔ", Unit="m²"},
                new QSec{Code="BTOV", Title="BÊ TÔNG Ô VĂNG " + th, Unit="m³"}, new QSec{Code="VKOV", Title="VÁN KHUÔN Ô VĂNG", Unit="m²"},
                new QSec{Code="BTT", Title="BÊ TÔNG THANG BỘ " + th, Unit="m³"}, new QSec{Code="VKT", Title="VÁN KHUÔN THANG BỘ", Unit="m²"},
                new QSec{Code="BTLB", Title="BÊ TÔNG LÓT ĐÁY BỂ " + Ctx.GS("btLot"), Unit="m³"},
                new QSec{Code="BTBD", Title="BÊ TÔNG ĐÁY BỂ " + th, Unit="m³"}, new QSec{Code="BTBT", Title="BÊ TÔNG THÀNH, VÁCH NGĂN BỂ " + th, Unit="m³"},
                new QSec{Code="BTBN", Title="BÊ TÔNG NẮP BỂ " + th, Unit="m³"}, new QSec{Code="VKB", Title="VÁN KHUÔN BỂ NƯỚC, BỂ PHỐT", Unit="m²"},
            };
        }

        // ---- Cảnh báo kỹ thuật ----
        public static string SteelGroup(string type)
        {
            // Any type not listed, including an unknown one, maps to MONG.
            switch (type) { case "cot": return "COT"; case "san": return "SAN"; case "vach": return "VACH"; case "lanhto": return "LT"; case "ovang": return "OV"; case "thang": return "THANG"; case "be": return "BE"; default: return "MONG"; }
        }
        public static List<string> Warnings(Mong it)
        {
            var p = it.P;
            var w = new List<string>();
            // The minimum cover lookup passes true for ovang and be.
            double bv = Tcvn.MinCover(it.Type == "ovang" || it.Type == "be");
            if (p.TryGetValue("a", out var ad))
            {
                var cw = Tcvn.CoverWarn(ad, bv);
                // Collapses a doubled space after the word "bảo vệ" in the returned message.
                if (cw != null) w.Add(cw.Replace("bảo vệ  ", "bảo vệ "));
            }
            switch (it.Type)
            {
                case "cot":
                    double dM = p["dM"], aa = p["a"], dd = p["dd"];
                    int nB = (int)p["nB"], nH = (int)p["nH"];
                    // The clear gap per face is the side less covers, two tie diameters and all
                    // bars, over the gap count. With b=300, a=25, dd=8, nB=3 and dM=20, that is
                    // (300-50-16-60)/2 = 87.
                    double khB = (p["b"] - 2 * aa - 2 * dd - nB * dM) / Math.Max(1, nB - 1);
                    double khH = (p["h"] - 2 * aa - 2 * dd - nH * dM) / Math.Max(1, nH - 1);
                    if (Math.Min(khB, khH) < Math.Max(25, dM)) w.Add("Khe hở giữa các thanh thép dọc < max(25, Ø)");
                    if (Math.Max(khB, khH) > 400) w.Add("Khoảng cách thép dọc > 400: nên thêm thanh");
                    if (p["hd"] >= p["H"] || (p["H1"] > 0 && p["hd"] >= p["H1"])) w.Add("Chiều cao dầm lớn hơn chiều cao tầng");
                    if (p["s1"] > p["s2"]) w.Add("Bước đai vùng đầu cột lớn hơn giữa cột");
                    if (p["dd"] < p["dM"] / 4) w.Add("Ø đai nhỏ hơn 1/4 Ø thép dọc");
                    break;
                case "san":
                    if (p["t"] < 60) w.Add("Sàn dày < 60 mm");
                    // The span-to-thickness ratio floors t at 1 so the division stays defined.
                    if (Math.Max(p["Lx"], p["Ly"]) / Math.Max(1, p["t"]) > 45) w.Add("Nhịp / chiều dày sàn > 45: kiểm tra độ võng");
                    if (p["kieu"] == 0 && Math.Max(p["Lx"], p["Ly"]) > 2 * Math.Min(p["Lx"], p["Ly"])) w.Add("Ô sàn có Ly/Lx > 2: nên chọn kiểu Bản loại dầm (một phương)");
                    if (p["kieu"] == 2 && p["neo"] < p["Lx"]) w.Add("Sàn công xôn: đoạn neo nên ≥ chiều vươn ra");
                    if (p["kieu"] == 2 && p["neo"] < Tcvn.Anchor(p["d1"], true)) w.Add("Sàn công xôn: neo " + I(p["neo"]) + " < " + I(Tcvn.Anchor(p["d1"], true)) + " mm (neo chịu kéo TCVN 5574:2018)");
                    break;
                case "vach":
                    if (p["t"] < 150) w.Add("Vách dày < 150 mm");
                    if (p["bien"] > 0 && 2 * p["lb"] >= p["L"]) w.Add("Hai vùng biên chồng nhau: giảm chiều dài vùng biên");
                    break;
                case "ovang":
                    if (p["t2"] > p["t1"]) w.Add("Mép ngoài dày hơn chỗ ngàm");
                    if (p["neo"] < p["B"]) w.Add("Đoạn neo nên ≥ chiều vươn ô văng");
                    if (p["neo"] < Tcvn.Anchor(p["d1"], true)) w.Add("Neo " + I(p["neo"]) + " < " + I(Tcvn.Anchor(p["d1"], true)) + " mm (neo chịu kéo TCVN 5574:2018)");
                    break;
                case "be":
                    // Geometry is rebuilt with Tank so the checks see the same cells, manhole and
                    // lt as Be.
                    var g = Tank(p);
                    if (g.Cells.Any(c => c < 300)) w.Add("Có ngăn lòng < 300 mm: sửa L1, L2 hoặc chiều dài bể");
                    // The two manhole messages exclude each other: dropped entirely, or shrunk by
                    // more than 0.5 mm.
                    if (p["mh"] > 0 && g.M <= 0) w.Add("Ngăn quá hẹp để đặt lỗ thăm: bỏ lỗ thăm");
                    else if (p["mh"] > 0 && g.M < p["mh"] - 0.5) w.Add("Lỗ thăm thu còn " + I(g.M) + " cho vừa ngăn hẹp nhất");
                    if (g.Rc && g.tw < 150) w.Add("Thành bể BTCT dày < 150 mm");
                    // đoạn bẻ vào nắp của thép đứng ngoài tối thiểu max(15d, 200)
                    double ext = Math.Max(15 * g.d3, 200);
                    if (g.Rc && g.M > 0 && g.lt < ext - 0.5) w.Add("Lỗ thăm sát thành: đầu thép đứng ngoài bẻ vào nắp chỉ còn " + I(g.lt) + " < " + I(ext) + " mm (thu nhỏ lỗ thăm hoặc tăng lòng ngăn)");
                    // A partition must fit two layers of cover plus vertical and horizontal bars,
                    // with 30 to spare.
                    if (g.Rc && g.Nv > 0 && g.tv < 2 * (g.a + g.d3 + g.d4) + 30) w.Add("Vách ngăn mỏng, không đủ đặt 2 lớp thép");
                    if (g.tb < 150) w.Add("Đáy bể dày < 150 mm");
                    if (g.tc < 80) w.Add("Nắp bể dày < 80 mm");
                    if (g.Rc && g.H / Math.Max(1, g.tw) > 12) w.Add("Thành cao / dày > 12: kiểm tra chịu áp lực đất, nước");
                    if (!g.Rc && g.tw < 200) w.Add("Tường gạch bể < 220: kiểm tra chịu áp lực đất, nước");
                    break;
                case "thang":
                    // When StairShop is on, only its warnings are added.
                    if (StairShop.On(p))
                    {
                        w.AddRange(StairShop.Warn(p));
                        break;
                    }
                    // hb=170 and bb=270 give 610, inside 560–660.
                    double twB = 2 * p["hb"] + p["bb"];
                    if (twB < 560 || twB > 660) w.Add("2h + b = " + I(twB) + " ngoài khoảng 600 ± 30 (bậc khó đi)");
                    if (p["hb"] > 190) w.Add("Bậc cao > 190 mm");
                    break;
            }
            return w;
        }
    }
}
