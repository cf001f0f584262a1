/*
 * Builds a 3D slab model, concrete solids plus reinforcing-bar polylines, into a KcElem. Panel
 * handles a rectangular slab from a parameter dictionary and the bar list in Res. Build handles a
 * plan-based slab from SlabShop data: it reads placement lines, cuts holes, adds lowered zones,
 * stacks bar layers by their largest diameters, shifts bars sideways to avoid clashes and clips
 * bars to slab edges. Both paths lay each bar with Run and then trim its end hooks with Legs
 * against the level of the opposite layer. Offset turns file axis names into a shift onto the
 * project grid.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    // Dựng mô hình 3D (bê tông + thép) cho sàn
    public static class KcIfcSlab
    {
        static double[] P(double x, double y, double z) { return new double[] { x, y, z }; }
        /// <summary>
        /// Returns def when the key is missing, unlike the p["..."] indexer lookups below, which
        /// throw KeyNotFoundException.
        /// </summary>
        static double V(Dictionary<string, double> p, string k, double def = 0) { double v; return p.TryGetValue(k, out v) ? v : def; }

        // thanh dựng theo phương X; phương Y thì hoán đổi X và Y
        static double[][] Run(Bar b, bool alongX, double s0, double q, double z, int up, bool legLeft)
        {
            // Points from KcIfc.Straight are treated as an X-direction bar; for Y each point's
            // first two coordinates are swapped and z is kept.
            var l = KcIfc.Straight(b, s0, q, z, up, legLeft);
            return alongX ? l : l.Select(t => P(t[1], t[0], t[2])).ToArray();
        }
        static IEnumerable<double> Lane(int n, double s)
        {
            // Yields n positions centred on zero with spacing s, e.g. n=3, s=200 gives -200, 0,
            // 200 and n=4, s=100 gives -150, -50, 50, 150; n=0 yields nothing.
            for (int k = 0; k < n; k++) yield return -(n - 1) * s / 2 + k * s;
        }

        // chân móc ở hai đầu thanh: không vượt quá cao độ giới hạn zLim
        static double[][] Legs(double[][] l, int up, double zLim)
        {
            // With fewer than 3 points there is no separate end leg, and the input array itself is
            // returned.
            if (l.Length < 3) return l;
            // Points are copied so the caller's arrays are not changed when z values are adjusted.
            var r = l.Select(q => new[] { q[0], q[1], q[2] }).ToArray();
            foreach (int b in new[] { 0, r.Length - 1 })
            {
                int c = b == 0 ? 1 : r.Length - 2;
                // Only an end point with the same X and Y as its neighbour (within 0.5) counts as
                // a vertical hook leg.
                if (Math.Abs(r[b][0] - r[c][0]) < 0.5 && Math.Abs(r[b][1] - r[c][1]) < 0.5)
                {
                    // Example for a top bar with hooks down: end z=-150, zLim=-100, neighbour
                    // z=-30 gives an end at -100, so the leg stops at zLim and never goes past the
                    // neighbour.
                    if (up < 0 && r[b][2] < zLim) r[b][2] = Math.Min(zLim, r[c][2]);
                    if (up > 0 && r[b][2] > zLim) r[b][2] = Math.Max(zLim, r[c][2]);
                }
            }
            return r;
        }

        // ============ sàn kích thước: kết cấu (bê tông) + thép như thép sàn đơn ============
        public static void Panel(KcElem e, Dictionary<string, double> p, Res r)
        {
            // l1 and l2 are the clear spans, i.e. the slab sizes minus bd.
            double a = p["a"], t = p["t"], bd = p["bd"], Lx = p["Lx"], Ly = p["Ly"];
            double l1 = Lx - bd, l2 = Ly - bd;
            // For the cantilever type the concrete box runs from -Lx/2+bd/2 to Lx/2 over the full
            // Ly, and no bars are added.
            if (V(p, "kieu", 0) == 2) // công xôn 1 cạnh (chưa có thép 3D)
            {
                e.Body.Add(KcSolid.Box(-Lx / 2 + bd / 2, -Ly / 2, Lx / 2, Ly / 2, -t, 0));
                e.Notes.Add("sàn công xôn: chưa dựng thép 3D");
                return;
            }
            // The concrete box is centred on the origin, with its top at z=0 and its bottom at -t.
            e.Body.Add(KcSolid.Box(-l1 / 2, -l2 / 2, l1 / 2, l2 / 2, -t, 0));
            Func<string, Bar> by = k => r.Bars.FirstOrDefault(x => x.Key == k);
            // A null bar is ignored, and a set with no lines is not added to the element.
            Action<Bar, string, string, IEnumerable<double[][]>> put = (b, role, where, lines) =>
            {
                if (b == null) return;
                var k = new KcBars { Bar = b, Role = role, Where = where };
                k.Lines.AddRange(lines);
                if (k.Lines.Count > 0) e.Bars.Add(k);
            };
            var bx = by("x"); var byy = by("y");
            // The bottom X bars lie directly on the cover and the Y bars on top of them: with
            // t=120, a=15, bx.D=10 and byy.D=8, zx=-100, zy=-91 and zBotTop=-87.
            double zx = -t + a + (bx != null ? bx.D : 0) / 2;
            double zy = -t + a + (bx != null ? bx.D : 0) + (byy != null ? byy.D : 0) / 2;
            double zBotTop = -t + a + (bx != null ? bx.D : 0) + (byy != null ? byy.D : 0); // đỉnh lớp dưới
            // This is the underside of the top steel. For two layers it is the sum of the tx and
            // ty diameters; otherwise it is two cap layers of diameter dm, e.g. a=15 and dm=10
            // give -35.
            double zTopBot = -a - (BodyCalc.TwoLayer(p) ? (by("tx") != null ? by("tx").D : 0) + (by("ty") != null ? by("ty").D : 0) : 2 * p["dm"]);
            // thép lớp dưới hai phương, chân móc không vượt lớp trên
            if (bx != null) put(bx, "MAIN", "lớp dưới phương X", Lane(bx.N, p["s1"]).Select(q => Legs(Run(bx, true, -bx.Dims.Sum() / 2d, q, zx, 1, false), 1, zTopBot - bx.D / 2)));
            // Starting at minus half the summed segment lengths centres the bar; hooks are held
            // half a diameter below the top steel.
            if (byy != null) put(byy, "MAIN", "lớp dưới phương Y", Lane(byy.N, p["s2"]).Select(q => Legs(Run(byy, false, -byy.Dims.Sum() / 2d, q, zy, 1, false), 1, zTopBot - byy.D / 2)));
            if (BodyCalc.TwoLayer(p))
            {
                var tx = by("tx"); var ty = by("ty");
                // The top X bars sit just under the top cover, with the Y bars below them.
                double z1 = -a - (tx != null ? tx.D : 0) / 2, z2 = -a - (tx != null ? tx.D : 0) - (ty != null ? ty.D : 0) / 2;
                if (tx != null) put(tx, "MAIN", "lớp trên phương X", Lane(tx.N, p["s3"]).Select(q => Legs(Run(tx, true, -tx.Dims[1] / 2d, q, z1, -1, false), -1, zBotTop + tx.D / 2)));
                if (ty != null) put(ty, "MAIN", "lớp trên phương Y", Lane(ty.N, p["s4"]).Select(q => Legs(Run(ty, false, -ty.Dims[1] / 2d, q, z2, -1, false), -1, zBotTop + ty.D / 2)));
                // Returns early so that the cap and distribution bars below are built only for a
                // single top layer.
                return;
            }
            // sàn một lớp trên: thép mũ ở gối và thép phân bố dưới mũ
            var mx = by("mx"); var my = by("my"); var px = by("px"); var py = by("py");
            double sm = p["sm"], sp = p["sp"], bdm = p["dm"], dp = p["dp"];
            double zm1 = -a - bdm / 2;                 // mũ phương X
            double zm2 = -a - bdm - bdm / 2;           // mũ phương Y (dưới mũ phương X)
            // Each distribution layer sits directly under the cap layer it supports.
            double zp1 = -a - bdm - dp / 2;            // thép phân bố dưới mũ cạnh Ly
            double zp2 = -a - 2 * bdm - dp / 2;        // thép phân bố dưới mũ cạnh Lx
            if (mx != null)
            {
                double hookY = mx.Dims[1];
                // Example: Lx=4000, bd=200, a=15 and hookY=800 give x0=-2085 and x1=1285.
                double x0 = -Lx / 2 - bd / 2 + a, x1 = Lx / 2 + bd / 2 - a - hookY;
                // The bars are split between the two supports, with the odd bar on the far side:
                // N=7 puts 3 at x0 and 4 at x1.
                int k = mx.N / 2;
                put(mx, "MAIN", "mũ gối cạnh Ly", Lane(k, sm).Select(q => Run(mx, true, x0, q, zm1, -1, false))
                    .Concat(Lane(mx.N - k, sm).Select(q => Run(mx, true, x1, q, zm1, -1, false))).Select(l => Legs(l, -1, zBotTop + mx.D / 2)));
            }
            if (my != null)
            {
                double hookX = my.Dims[1];
                double y0 = -Ly / 2 - bd / 2 + a, y1 = Ly / 2 + bd / 2 - a - hookX;
                int k = my.N / 2;
                put(my, "MAIN", "mũ gối cạnh Lx", Lane(k, sm).Select(q => Run(my, false, y0, q, zm2, -1, false))
                    .Concat(Lane(my.N - k, sm).Select(q => Run(my, false, y1, q, zm2, -1, false))).Select(l => Legs(l, -1, zBotTop + my.D / 2)));
            }
            if (px != null)
            {
                // thép phân bố dọc hai mép, bước sp
                int k = px.N / 2;
                // Positions start 50 inside each clear edge and step inward by sp: l1=3800, sp=200
                // and N=4 give -1850, -1650, 1850, 1650. They are X offsets for bars that run
                // along Y.
                var xs = new List<double>();
                for (int i = 0; i < k; i++) xs.Add(-l1 / 2 + 50 + i * sp);
                for (int i = 0; i < px.N - k; i++) xs.Add(l1 / 2 - 50 - i * sp);
                put(px, "MAIN", "phân bố dưới mũ cạnh Ly", xs.Select(x => Run(px, false, -px.Dims.Sum() / 2d, x, zp1, -1, false)));
            }
            if (py != null)
            {
                int k = py.N / 2;
                var ys = new List<double>();
                for (int i = 0; i < k; i++) ys.Add(-l2 / 2 + 50 + i * sp);
                for (int i = 0; i < py.N - k; i++) ys.Add(l2 / 2 - 50 - i * sp);
                put(py, "MAIN", "phân bố dưới mũ cạnh Lx", ys.Select(y => Run(py, true, -py.Dims.Sum() / 2d, y, zp2, -1, false)));
            }
        }

        /// <summary>
        /// Result of Build. World with Gx, Gy and Th holds the three GOCW numbers; otherwise Ox and
        /// Oy hold the grid offsets; Storey is the TANG text.
        /// </summary>
        public class Shop
        {
            public KcElem E;
            public string Storey;
            public bool World;
            public double Gx, Gy, Th, Ox, Oy;
        }

        class Grp0
        {
            public string Label;
        }

        /// <summary>
        /// A blank "nguon" gives null, a leading "@" names embedded data, and any other text is a
        /// file path, giving null when the file does not exist.
        /// </summary>
        public static string[] Lines(Mong it)
        {
            string s = (it.TS("nguon") ?? "").Trim();
            if (s == "") return null;
            if (s.StartsWith("@")) return SlabShop.GetEmb(s.Substring(1)); // dữ liệu nhúng
            return File.Exists(s) ? File.ReadAllLines(s) : null;
        }

        // dựng sàn theo mặt bằng: bê tông, lỗ, vùng hạ và thép từ dữ liệu SlabShop
        public static Shop Build(KcElem e, Mong it, Dictionary<string, double> p, Project prj, out string err)
        {
            err = null;
            var L = Lines(it);
            // When Load returns null, Build returns null and err carries Load's message.
            var d = SlabShop.Load(p, out err);
            if (d == null) return null;
            var o = new Shop { E = e };
            // The keyword is the text before the first space, compared case-insensitively, and
            // lines without a space are skipped. A later GOCW or TANG line overrides an earlier
            // one.
            if (L != null) foreach (string line in L)
                {
                    string s = line.Trim();
                    int cs = s.IndexOf(' ');
                    if (cs < 0) continue;
                    string k = s.Substring(0, cs).ToUpperInvariant();
                    string a = s.Substring(cs + 1).Trim();
                    var g = a.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    double x, y, h;
                    if (k == "GOCW" && g.Length >= 3 && Num(g[0], out x) && Num(g[1], out y) && Num(g[2], out h))
                    { o.World = true; o.Gx = x; o.Gy = y; o.Th = h; } // đặt theo tọa độ tuyệt đối
                    if (k == "TANG") o.Storey = a;
                }
            // không có gốc tuyệt đối: dời theo lưới trục của dự án
            if (!o.World)
            {
                // Grid offsets are used only when no valid GOCW line set absolute placement.
                o.Ox = Offset(d.TX, prj.GridX, true);
                o.Oy = Offset(d.TY, prj.GridY, false);
            }

            // Only rr.Kg is used, at the end of Build.
            var rr = SlabShop.ComputeOn(d);
            double day = d.Day, bv = d.Bv;
            var bao = d.Z.Where(z => z.K == "BAO").ToList(); // vùng bao sàn, khoét các lỗ nằm trong
            var lo = d.Z.Where(z => z.K == "LO").Select(z => z.P.ToList()).ToList();
            foreach (var z in bao)
            {
                var k = new KcSolid { Poly = z.P.ToList(), Z0 = -day, Depth = day };
                // A hole belongs to a boundary when its first vertex lies inside it, so the same
                // hole can be cut from more than one boundary.
                k.Holes.AddRange(lo.Where(h => Inside(z.P, h[0])));
                e.Body.Add(k);
            }
            if (bao.Count == 0 && d.Osan.Count > 0) // du phong: o lap cu chi co o san
                foreach (var r in d.Osan) e.Body.Add(KcSolid.Box(r[0], r[1], r[2], r[3], -day, 0));
            // vùng hạ cốt: khối bê tông dày V1
            foreach (var z in d.Z.Where(z => z.K == "VUNG" && z.V1 > 0))
                e.Body.Add(new KcSolid { Poly = z.P.ToList(), Z0 = -z.V1, Depth = z.V1 });
            // When nothing else produced concrete, one box spans the extents of all bar groups: S
            // is a group's span along its bars and P its span across them.
            if (e.Body.Count == 0 && d.G.Count > 0) // duong bien ao: mang theo bien ngoai
            {
                double x0 = d.G.Min(g => g.AlongX ? g.S1 : g.P1), x1 = d.G.Max(g => g.AlongX ? g.S2 : g.P2);
                double y0 = d.G.Min(g => g.AlongX ? g.P1 : g.S1), y1 = d.G.Max(g => g.AlongX ? g.P2 : g.S2);
                e.Body.Add(KcSolid.Box(x0, y0, x1, y1, -day, 0));
            }

            // đường kính lớn nhất mỗi lớp để xếp cao độ các lớp thép
            double hBX = DMax(d, 'B', true);
            double hBY = DMax(d, 'B', false);
            // The top layer height covers the largest of the T, M and G kinds, so every top-side
            // group fits in the same band.
            double hTX = Math.Max(DMax(d, 'T', true), Math.Max(DMax(d, 'M', true), DMax(d, 'G', true)));
            double hTY = Math.Max(DMax(d, 'T', false), Math.Max(DMax(d, 'M', false), DMax(d, 'G', false)));

            // Example: day=200, bv=20, hBX=12 and hBY=10 give zBotTop=-158; with hTX=hTY=10,
            // zTopBot=-40.
            double zBotTop = -day + bv + hBX + hBY; // đỉnh lớp dưới
            double zTopBot = -bv - hTX - hTY;       // đáy lớp trên

            // Lines of the same Bar key go into one set, labelled with the first group that used
            // it.
            var sets = new Dictionary<Bar, KcBars>();
            Action<Bar, Grp0, double[][]> put = (b, g, l) =>
            {
                if (b == null) return;
                KcBars k;
                if (!sets.TryGetValue(b, out k)) { k = new KcBars { Bar = b, Role = "MAIN", Where = g.Label }; sets[b] = k; e.Bars.Add(k); }
                k.Lines.Add(l);
            };
            // N=1 gives the midpoint; otherwise positions run evenly from P1+50 to P2-50, e.g.
            // P1=0, P2=1100, N=6 gives 50, 250, 450, 650, 850, 1050.
            Func<SlabShop.Grp, List<double>> prof = gr =>
                Enumerable.Range(0, gr.N).Select(k => gr.N == 1 ? (gr.P1 + gr.P2) / 2 : gr.P1 + 50 + k * (gr.P2 - gr.P1 - 100) / (gr.N - 1)).ToList();
            // dời ngang thanh để tránh chồng lên thanh cùng lớp, cùng phương đã đặt
            var off = new Dictionary<SlabShop.Grp, double[]>();
            var occ = new List<Tuple<SlabShop.Grp, double>>();
            // OrderBy is stable, so G groups are placed last and shift around bars that are
            // already fixed.
            Func<SlabShop.Grp, int> sg = q => q.K == 'G' ? 1 : 0;

            foreach (var g in d.G.OrderBy(sg))
            {
                bool isBot = g.K == 'B';
                // Neighbours are groups in the same layer (bottom or not) and direction whose
                // spans overlap by more than 1.
                var near = occ.Where(t0 => (t0.Item1.K == 'B') == isBot && t0.Item1.AlongX == g.AlongX && t0.Item1.S1 < g.S2 - 1 && g.S1 < t0.Item1.S2 - 1).ToList();
                var locs = prof(g);
                var sh = new double[locs.Count];
                for (int i = 0; i < locs.Count; i++)
                {
                    // Offsets are tried as 0, +1, -1, +2, -2 steps of D+2, e.g. 0, 12, -12, 24,
                    // -24 for D=10. The first offset that keeps every neighbour's centre at least
                    // half the summed diameters plus 2 away wins; if none does, the shift stays 0.
                    foreach (int sign in new[] { 0, 1, -1, 2, -2 })
                    {
                        double q0 = locs[i] + sign * (g.D + 2);
                        if (near.All(tt => Math.Abs(tt.Item2 - q0) >= (g.D + tt.Item1.D) / 2 + 2))
                        { sh[i] = sign * (g.D + 2); break; }
                    }
                }
                off[g] = sh;
                for (int i = 0; i < locs.Count; i++) occ.Add(Tuple.Create(g, locs[i] + sh[i]));
            }

            // The second pass uses the original group order, and each shift is read back by
            // position index.
            foreach (var g in d.G)
            {
                bool isBot = g.K == 'B';
                int up = isBot ? 1 : -1;
                double[] sh;
                off.TryGetValue(g, out sh);
                // Bottom X bars sit on the cover with bottom Y bars above hBX; top X bars sit
                // under the cover with the other top bars below hTX.
                double zc = isBot ? (g.AlongX ? -day + bv + g.D / 2 : -day + bv + hBX + g.D / 2)
                                  : (g.AlongX ? -bv - g.D / 2 : -bv - hTX - g.D / 2);
                // Hook legs of each layer stop half a diameter short of the opposite layer's face.
                double zLeg = isBot ? zTopBot - g.D / 2 : zBotTop + g.D / 2;
                var gp = new Grp0 { Label = g.Label + " phương " + (g.AlongX ? "X" : "Y") };
                int varIx = 0;
                for (int i = 0; i < g.N; i++)
                {
                    double q = (g.N == 1 ? (g.P1 + g.P2) / 2 : g.P1 + 50 + i * (g.P2 - g.P1 - 100) / (g.N - 1)) + (sh != null ? sh[i] : 0);
                    // When CA is non-empty, even positions use PA and odd positions use PB;
                    // otherwise PA is always used.
                    bool wide = g.CA.Count == 0 || (i % 2 == 0);

                    List<SlabShop.Piece> setX;
                    if (d.Cat != null)
                    {
                        // cắt thanh theo mép sàn
                        var ch = PadShape.Chord(d.Cat, q, g.AlongX);
                        // A null chord sets c0=S2 and c1=S1, so the bar is skipped unless S1
                        // exceeds S2 by at least 300.
                        double c0 = ch == null ? g.S2 : Math.Max(g.S1, ch[0]);
                        double c1 = ch == null ? g.S1 : Math.Min(g.S2, ch[1]);
                        if (c1 - c0 < 300) continue;
                        // A bar that reaches both group ends within 5 keeps its standard set. A
                        // clipped bar takes the next Var set in order and is skipped once those
                        // run out.
                        if (Math.Abs(c0 - g.S1) < 5 && Math.Abs(c1 - g.S2) < 5) setX = wide ? g.PA : g.PB;
                        else
                        {
                            if (varIx >= g.Var.Count) continue;
                            setX = g.Var[varIx++];
                        }
                    }
                    else setX = wide ? g.PA : g.PB;

                    for (int pi = 0; pi < setX.Count; pi++)
                    {
                        var pc = setX[pi];
                        if (pc.Bar != null)
                        {
                            // Odd-numbered pieces are moved back by D+2 so that lapped pieces lie
                            // side by side.
                            double spY = q - (pi % 2) * (g.D + 2);
                            bool legLeft = pc.H0 > 0 && !(pc.H1 > 0);
                            // Avg bars each get their own shape with rounded dimensions and their
                            // own KcBars, with Geo set to the rounded length, instead of being
                            // merged through put.
                            if (pc.Bar.Avg)
                            {
                                double[] dims;
                                string shape = SlabShop.Shape(pc, out dims);
                                var cut = new Bar { Type = shape, D = pc.Bar.D, Dims = dims.Select(v => (int)Math.Round(v)).ToArray() };
                                var k = new KcBars { Bar = pc.Bar, Role = "MAIN", Where = gp.Label + " (cắt theo mép sàn)", Geo = cut.Dims.Sum() };
                                k.Lines.Add(Legs(Run(cut, g.AlongX, pc.X0, spY, zc, up, legLeft), up, zLeg));
                                e.Bars.Add(k);
                            }
                            else
                            {
                                var step0 = Run(pc.Bar, g.AlongX, pc.X0, spY, zc, up, legLeft);
                                put(pc.Bar, gp, Legs(step0, up, zLeg));
                            }
                        }
                    }
                }
            }
            // The weight schedule comes from SlabShop.ComputeOn rather than from the bar lines
            // built here.
            e.KgSched = rr.Kg;
            e.Type = "Sàn dày " + Calc.I(day) + " (theo mặt bằng)";
            return o;
        }

        static double DMax(SlabShop.Data dt, char k, bool alongX)
        {
            // Returns 0 when no group of that kind and direction exists, so that layer adds no
            // height.
            var q = dt.G.Where(g => g.K == k && g.AlongX == alongX).ToList();
            return q.Count == 0 ? 0 : q.Max(g => g.D);
        }

        /// <summary>
        /// The invariant culture makes "." the decimal mark on any locale, and exponent notation is
        /// accepted.
        /// </summary>
        static bool Num(string s, out double v) { return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v); }
        static bool Inside(double[][] pg, double[] pt)
        {
            bool inside = false; for (int i = 0, j = pg.Length - 1; i < pg.Length; j = i++)
            {
                // Even-odd ray casting toward +x: each edge that straddles the point's y to the
                // right of the point toggles the result.
                if ((pg[i][1] > pt[1]) != (pg[j][1] > pt[1]) && pt[0] < (pg[j][0] - pg[i][0]) * (pt[1] - pg[i][1]) / (pg[j][1] - pg[i][1]) + pg[i][0]) inside = !inside;
            } return inside;
        }

        // độ dời theo lưới trục: trục đầu tiên trong file có tên khớp với lưới của dự án
        internal static double Offset(List<Tuple<string, double>> ax, string grid, bool num)
        {
            // The first name maps to 0 and each later name maps to the running sum of grid
            // spacings. num chooses numeric or letter axis names, and matching ignores case.
            double[] g = Views.ParseSp(grid); double o = 0; var map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            map[num ? Views.AxisNum(0) : Views.AxisChu(0)] = 0;
            for (int i = 0; i < g.Length; i++) { o += g[i]; map[num ? Views.AxisNum(i + 1) : Views.AxisChu(i + 1)] = o; }
            // The first file axis whose trimmed name is on the grid decides the offset, e.g. grid
            // position 3000 minus file position 500 gives 2500.
            foreach (var a in ax) { double v; if (map.TryGetValue(a.Item1.Trim(), out v)) return v - a.Item2; }
            return 0; // không có trục nào khớp tên
        }
    }
}
