/*
 * Turns a beam's parameter dictionary and span lengths into a bar schedule, plus concrete and
 * formwork quantities. Run builds a BeamGeo, then adds the main top bars, the bottom bars
 * (continuous or per span), support-cap or extra bars, mid-span bars, bent-up bars, hanger bars,
 * stirrups and reinforcing stirrups. It then hands the result to BeamLap and Calc.Done and assigns
 * bar marks. The anchorage helpers supply hook lengths, capped by MocCapEnd when kcMocH is on. The
 * shared static MocOff flag lets MocWarn recompute uncapped values, and it is always restored in
 * finally blocks. TopCover and SlabStack read the current project through Ctx.Prj, and SlabStack
 * caches its per-slab results in static fields.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.Geometry;

namespace TorvoLia {
    public static class BeamCalc {
        // bộ nhớ đệm lớp thép sàn — theo Project + chữ ký tham số sàn
        static Project ssPrj;
        /// <summary>
        /// Signature of the slab parameters at the time of caching. On the first call ssPrj is
        /// null, so any non-null project rebuilds the list whatever this initial value is.
        /// </summary>
        static long ssSig = long.MinValue;
        /// <summary>
        /// Cached per-slab rows of [thickness, rebar stack height, fallback flag], filled by
        /// SlabStack.
        /// </summary>
        static List<double[]> ssList;

        public class GcZone { public double X, W; public int N, I; public List<int> M = new List<int>(); }

        // khoá chuỗi nhịp dầm
        public static string SpansKey(double[] sp) {
            // Rounds each span to whole millimetres and joins them with spaces, using the
            // invariant culture so the key does not depend on locale. For example, {4500.4,
            // 3200.6} gives "4500 3201".
            return string.Join(" ", sp.Select(v => Math.Round(v).ToString(CultureInfo.InvariantCulture)));
        }

        // bật khi cần tính móc đầy đủ, bỏ qua giới hạn móc trong chiều cao dầm (kcMocH)
        internal static bool MocOff;

        // lớp bảo vệ trên: ctren tường minh, hoặc chồng thép sàn / mũ cọc, cộng thép dầm gác lên (tối đa 4 cấp)
        public static double TopCover(Dictionary<string, double> p, double hs, double c) {
            // Public entry point: starts the recursion at depth 0.
            return TopCover(p, hs, c, 0);
        }
        /// <summary>
        /// Returns the top cover for a beam. This is the larger of the slab stack and the pile-cap
        /// stack for its slab thickness, raised further by any beams it rests on, whose own top
        /// cover plus stirrup and bar diameters sit above it.
        /// </summary>
        static double TopCover(Dictionary<string, double> p, double hs, double c, int depth) {
            double ct;
            // An explicit ctren wins outright, but it is never allowed below the base cover c.
            if (p.TryGetValue("ctren", out ct) && ct > 0) return Math.Max(c, ct);
            double hSl;
            // Uses the beam's own slab thickness "hs" when it is positive; otherwise falls back to
            // the caller's hs. For a supporting beam reached by recursion, that fallback is hs2
            // from its parameters, or 0.
            if (!p.TryGetValue("hs", out hSl) || hSl <= 0) hSl = hs;
            // With no slab thickness (hs <= 0), only the base cover counts.
            double v = hs > 0 ? Math.Max(c, Math.Max(SlabStack(hSl), CapStack(hSl))) : c;
            double n;
            // Recursion stops after four levels of beams resting on beams. A beam without gcN has
            // no links and returns the slab-based value.
            if (depth >= 4 || !p.TryGetValue("gcN", out n)) return v;
            for (int k = 0; k < (int)n; k++) {
                double hk;
                // Each link stores the NameHash of the related beam in "gc{k}h". A value of 0
                // marks an unused slot.
                if (!p.TryGetValue("gc" + k + "h", out hk) || hk == 0) continue;
                var m = BeamByHash(hk);
                // A beam never counts itself, which stops a self-link from recursing on the same
                // dictionary.
                if (m == null || object.ReferenceEquals(m.P, p)) continue;
                double hs2, dd, dTop;
                if (!m.P.TryGetValue("hs", out hs2)) hs2 = 0;
                // Defaults of 8 for the stirrup diameter and 16 for the top bar diameter apply
                // when the linked beam does not store them.
                if (!m.P.TryGetValue("dd", out dd)) dd = 8;
                if (!m.P.TryGetValue("dTop", out dTop)) dTop = 16;
                // The linked beam's top cover plus its stirrup and top bar diameters sets a lower
                // bound. For example, a cover of 40 with dd 8 and dTop 16 gives 64.
                v = Math.Max(v, TopCover(m.P, hs2, c, depth + 1) + dd + dTop);
            }
            return v;
        }

        /// <summary>
        /// Hashes a member name so it can be stored as a double in a parameter dictionary. This is
        /// 32-bit FNV-1a over the trimmed, upper-cased name, so case and surrounding spaces do not
        /// matter; null hashes like an empty name.
        /// </summary>
        public static double NameHash(string s) {
            const uint fo = 2166136261;
            uint h = fo;
            // unchecked lets the multiply wrap modulo 2^32, as FNV-1a requires.
            foreach (char ch in (s ?? "").Trim().ToUpperInvariant()) unchecked { h = (h ^ ch) * 16777619u; }
            // 0 is reserved for "no link", so a name that hashes to 0 is mapped to 1. A uint
            // always fits exactly in a double.
            return h == 0 ? 1u : h; // 0 = không liên kết
        }
        /// <summary>
        /// Finds the first beam in the current project whose name hash equals hk. Returns null when
        /// there is no project or no match.
        /// </summary>
        static Mong BeamByHash(double hk) {
            var prj = Ctx.Prj; if (prj == null) return null;
            foreach (var m in prj.Items)
                if (Defs.IsBeam(m.Type) && Math.Abs(NameHash(m.Name) - hk) < 0.5) return m;
            return null;
        }
        /// <summary>
        /// Thickness 0 skips the thickness match and goes straight to the fallback rows.
        /// </summary>
        public static double SlabStack() { return SlabStack(0); }
        // chồng thép trên mũ cọc có sàn dày hs: top = 0 → không tính
        public static double CapStack(double hs) {
            var prj = Ctx.Prj; double v = 0;
            if (prj == null || hs <= 0) return 0;
            foreach (var m in prj.Items) {
                if (m.Type != "coc") continue;
                var p = m.P;
                // A cap counts only when its "hsan" is within 1 mm of the requested slab
                // thickness.
                if (Math.Abs(PadShape.Pv(p, "hsan", 0) - hs) > 1) continue;
                // Caps whose "top" value is not positive have no top reinforcement and are
                // skipped.
                if (PadShape.Pv(p, "top", 0) <= 0) continue;
                v = Math.Max(v, PadShape.TopA(p) + 2.0 * PadShape.Pv(p, "d3", 12));
            }
            return v;
        }
        // chồng thép sàn = lớp bảo vệ sàn + các lớp thép hai phương; cDs tường minh thì dùng luôn
        public static double SlabStack(double hs) {
            var prj = Ctx.Prj; if (prj == null) return 0;
            var N = prj.N;
            double explicitCDS;
            // A positive project value cDs is returned as-is, and the cache is not touched.
            if (N.TryGetValue("cDs", out explicitCDS) && explicitCDS > 0) return explicitCDS;
            // chữ ký rẻ → khi không đổi, bỏ qua SlabShop.Load
            long sig = prj.Items.Count;
            foreach (var m in prj.Items) if (m.Type == "san")
                foreach (var kv in m.P) sig = sig * 31L + kv.Key.GetHashCode() * 7 + kv.Value.GetHashCode();
            // The list is rebuilt only when the project reference or the signature differs from
            // the cached one; otherwise the previous ssList is reused without calling
            // SlabShop.Load.
            if (!object.ReferenceEquals(prj, ssPrj) || sig != ssSig) {
                var lst = new List<double[]>();
                foreach (var m in prj.Items) {
                    if (m.Type != "san") continue;
                    var p = m.P;
                    // kieu == 2 (within 0.1) marks the slab as "straight"; such slabs are excluded
                    // from the fallback.
                    double k; bool straight = p.TryGetValue("kieu", out k) && Math.Abs(k - 2) < 0.1;
                    // Slabs with shop data take their layer sizes from the loaded bar groups. A
                    // slab whose data fails to load is skipped.
                    if (SlabShop.On(p)) {
                        string err; var dt = SlabShop.Load(p, out err);
                        if (dt == null) continue;
                        // For one direction, takes the largest diameter among groups of kind T, M
                        // or G; with no such group the value is 0.
                        Func<bool, double> layer = ax => dt.G.Where(g => (g.K == 'T' || g.K == 'M' || g.K == 'G')
                            && g.AlongX == ax).Select(g => g.D).DefaultIfEmpty(0).Max();
                        double lx = layer(true), ly = layer(false);
                        // A slab with no top bars in either direction adds no row.
                        if (lx + ly <= 0) continue;
                        // The row stack is Bv plus the largest X and Y diameters. The fallback
                        // flag is set only when the slab is neither Nguoc nor straight.
                        lst.Add(new[] { (double)dt.Day, dt.Bv + lx + ly, !dt.Nguoc && !straight ? 1 : 0 });
                    } else {
                        // Slabs without shop data need a cover "a"; without it they add no row. A
                        // missing "t" leaves the thickness at 0, so such a row can only serve the
                        // fallback.
                        double a; if (!p.TryGetValue("a", out a)) continue;
                        double t; p.TryGetValue("t", out t);
                        double r, s, w;
                        // Two-layer slabs add d3 + d4 (each defaulting to 8); others add twice dm
                        // (default 8). For example, a = 20 with dm = 10 gives a stack of 40.
                        double layers = BodyCalc.TwoLayer(p) ? (p.TryGetValue("d3", out r) ? r : 8) + (p.TryGetValue("d4", out s) ? s : 8)
                            : 2.0 * (p.TryGetValue("dm", out w) ? w : 8);
                        lst.Add(new[] { t, a + layers, straight ? 0.0 : 1.0 });
                    }
                }
                // All three cache fields are updated together after the new list is built.
                ssPrj = prj; ssSig = sig; ssList = lst;
            }
            List<double[]> v = ssList;
            double ret = 0;
            // First choice: the largest stack among slabs whose thickness is within 1 mm of hs.
            if (hs > 0)
                foreach (var x in v) if (Math.Abs(x[0] - hs) < 1) ret = Math.Max(ret, x[1]);
            // Without a thickness match, uses the largest stack among slabs flagged for the
            // fallback.
            if (ret <= 0)
                foreach (var x in v) if (x[2] > 0) ret = Math.Max(ret, x[1]);
            // With no usable slab at all, the result is the minimum cover plus 20.
            return ret > 0 ? ret : Tcvn.MinCover(false, false) + 20; // không thấy sàn nào → cover + 2 lớp 10
        }

        // bố trí dải đai: đai bắt đầu cách mép gối 50
        public static List<double> Stirrups(double a, double bEnd, double s1, double s2, bool cant) {
            return Stirrups(a, bEnd, s1, s2, cant, -1, -1);
        }
        /// <summary>
        /// Positions stirrups between faces a and bEnd. Returns an empty list when the clear length
        /// is 60 or less.
        /// </summary>
        public static List<double> Stirrups(double a, double bEnd, double s1, double s2, bool cant, double zl, double zr) {
            var xs = new List<double>();
            // With L <= 60 there is no room for the 50 mm start offsets at both faces.
            var L = bEnd - a; if (L <= 60) return xs;
            // A cantilever gets uniform spacing s1 from a + 50 up to 30 short of bEnd.
            if (cant) {
                for (double x = a + 50; x <= bEnd - 30; x += s1) xs.Add(x); // công xôn: đai đều bước s1
                return xs;
            }
            // A negative zl or zr means "not given" and uses a quarter of the clear length; a
            // given zone is capped at the clear length. For example, L = 6000 gives 1500 mm zones.
            double zLf = zl >= 0 ? Math.Min(zl, L) : L / 4.0; // vùng tăng cường gần gối
            double zRf = zr >= 0 ? Math.Min(zr, L) : L / 4.0;
            // Both support zones use s1 here; only the middle uses s2.
            return Zoned(a, bEnd, s1, s1, s2, zLf, zRf);
        }

        // bố trí theo nhịp: bước đai vùng gối trái/phải riêng cho từng nhịp
        public static List<double> Stirrups(BeamGeo g, Dictionary<string, double> p, int i) {
            // When both support spacings of span i equal s1 (within 0.5), the general overload is
            // used with the span's zone lengths.
            if (Math.Abs(g.SL[i] - p["s1"]) < 0.5 && Math.Abs(g.SR[i] - p["s1"]) < 0.5)
                return Stirrups(g.FaceL(i), g.FaceR(i), p["s1"], p["s2"], false, g.ZoneL(i), g.ZoneR(i));
            double a = g.FaceL(i), bEnd = g.FaceR(i);
            if (bEnd - a <= 60) return new List<double>();
            // Otherwise the left and right support zones use the span's own spacings SL[i] and
            // SR[i].
            return Zoned(a, bEnd, g.SL[i], g.SR[i], p["s2"], g.ZoneL(i), g.ZoneR(i));
        }
        /// <summary>
        /// Shared zoned layout. Stirrups start 50 from each face, step sL into the left zone and sR
        /// into the right zone, and the middle gap is filled evenly at no more than s2. The result
        /// is sorted ascending.
        /// </summary>
        static List<double> Zoned(double a, double bEnd, double sL, double sR, double s2,
                                  double z1, double z2) {
            var xs = new List<double>(); var L = bEnd - a;
            // When the two zones plus the 100 mm of end offsets cover the span, the whole span is
            // spaced uniformly at the smaller zone spacing.
            if (z1 + z2 >= L - 100) { // hai vùng ăn nhau → rải đều theo bước vùng sát hơn
                double sml = Math.Min(sL, sR), L2 = L - 100;
                // m0 is the number of intervals over L − 100, at least 1. For example, L = 1000
                // with spacing 100 gives L2 = 900 and m0 = 9, so 10 stirrups run from a + 50 to
                // bEnd − 50.
                int m0 = Math.Max(1, (int)Math.Ceiling(L2 / sml - 1e-6));
                // Positions are rounded to whole millimetres.
                for (int k = 0; k <= m0; k++) xs.Add(Math.Round(a + 50 + k * L2 / m0));
                return xs;
            }
            // Left zone stirrups from a + 50; the +1 tolerance keeps a stirrup that lands exactly
            // on the zone boundary.
            for (double x = a + 50; x <= a + z1 + 1; x += sL) xs.Add(x);
            // At least one stirrup is kept at each end even if the first step already exceeds the
            // zone.
            if (xs.Count == 0) xs.Add(a + 50);
            var right = new List<double>();
            // Right zone stirrups are built from bEnd − 50 inward, so the last element is the
            // innermost one.
            for (double x = bEnd - 50; x >= bEnd - z2 - 1; x -= sR) right.Add(x);
            if (right.Count == 0) right.Add(bEnd - 50);
            // p1 and p2 are the innermost stirrups of the left and right zones; the middle fill
            // runs between them.
            double p1 = xs[xs.Count - 1], p2 = right[right.Count - 1];
            double gap = p2 - p1;
            // n is the number of interior stirrups that keep every gap at or below s2. For
            // example, gap 950 with s2 = 200 gives ceil(4.75) − 1 = 4 stirrups at a pitch of 190.
            int n = (int)Math.Ceiling(gap / s2 - 1e-6) - 1;
            for (int k = 1; k <= n; k++) xs.Add(Math.Round(p1 + k * gap / (n + 1)));
            xs.AddRange(right);
            // The right zone was added in descending order, so the merged list is sorted before it
            // is returned.
            return xs.OrderBy(x => x).ToList();
        }

        // bước đai tại toạ độ x: vùng gối trái → sL, vùng gối phải → sR, giữa nhịp → s2
        public static double SpacingAt(BeamGeo g, Dictionary<string, double> p, double x) {
            // Returns the stirrup spacing at x: the support zone spacing inside either zone (with
            // 1 mm tolerance), s2 in the middle, and s1 outside the axis range, for example on
            // cantilevers.
            int i = g.SpanAt(x);
            if (x < g.Ax[0] || x > g.Total) return p["s1"];
            if (x <= g.FaceL(i) + g.ZoneL(i) + 1) return g.SL[i];
            if (x >= g.FaceR(i) - g.ZoneR(i) - 1) return g.SR[i];
            return p["s2"];
        }

        // số lớp thép: giá trị ≥ 1.5 → 2 lớp
        public static int Layers(Dictionary<string, double> p, string k) {
            // A stored value of 1.5 or more means two layers; a missing key or a smaller value
            // means one layer.
            double n; return p.TryGetValue(k, out n) && n >= 1.5 ? 2 : 1;
        }
        /// <summary>
        /// Centre-to-centre pitch between two bar layers: the diameter plus a clear gap of at least
        /// 25 or d. For example, d = 20 gives 45 and d = 32 gives 64.
        /// </summary>
        public static double LayerPitch(double d) { return d + Math.Max(25, d); }
        // số thanh lớp ngoài khi chia 2 lớp
        public static int OuterCount(int n, int lay) {
            // With two layers, the outer layer takes the larger half. For example, 5 bars give 3
            // outer bars; a single bar stays in one layer.
            return lay == 2 && n > 1 ? (n + 1) / 2 : n;
        }

        /// <summary>
        /// Uses the larger of the top and bottom bar diameters and the column width "bc".
        /// </summary>
        public static double Neo(Dictionary<string, double> p) { return Neo(p, Math.Max(p["dTop"], p["dBot"]), p["bc"]); }
        // đoạn bẻ neo: phần neo yêu cầu còn thiếu sau đoạn thẳng trong gối (colW − inset)
        public static double Neo(Dictionary<string, double> p, double d, double colW) {
            // Uses the global cover c, read inside a Ctx.Mode(true) scope, as the inset at the
            // support.
            double c; using (Ctx.Mode(true)) c = Ctx.G("c"); return Neo(p, d, colW, c);
        }
        /// <summary>
        /// Length of the bent anchorage leg after the straight run inside the support of width
        /// colW, starting inset from its outer face.
        /// </summary>
        public static double Neo(Dictionary<string, double> p, double d, double colW, double inset) {
            // A positive "neo" parameter overrides every calculation.
            if (p["neo"] > 0) return p["neo"];
            // The base anchorage comes from Tcvn.AnchorBent inside a Ctx.Mode(true) scope and is
            // then raised to at least neoMinD times d.
            double base0; using (Ctx.Mode(true)) base0 = Tcvn.AnchorBent(d);
            // neo tối thiểu theo bội số đường kính (neoMinD)
            double gg = Ctx.G("neoMinD"); base0 = Math.Max(base0, gg * d);
            // The leg is the required anchorage minus the straight part (colW − inset), never less
            // than 10d, and rounded up to 10 mm. For example, d = 20, base 600, colW 300 and inset
            // 40 give max(200, 340) = 340.
            return Math.Ceiling(Math.Max(10 * d, base0 - (colW - inset)) / 10) * 10;
        }

        // thép dưới theo nhịp: đầu thanh và đoạn bẻ hai bên
        public static void SpanBot(Dictionary<string, double> p, BeamGeo g, int i, out double a, out double b, out double lL, out double lR) {
            // Computes the start, end and hook legs of span i's bottom bar, then applies the
            // kcMocH cap unless it is off or MocOff is set.
            SpanBot0(p, g, i, out a, out b, out lL, out lR);
            // kcMocH: móc giới hạn trong chiều cao dầm — móc dài hơn giới hạn thì cắt bớt,
            // khi gối liền kề không thấp hơn thì kéo thanh sâu thêm vào nhịp bên cạnh
            if (Ctx.G("kcMocH") <= 0 || MocOff) return;
            // The span's own bottom bar diameter drives the caps and anchorage.
            double d = g.BD[i];
            // A cantilever end at the left of the first span keeps its cantilever leg and is not
            // capped.
            if (lL > 0 && (i != 0 || !g.CantL)) {
                // End supports use MocCapEnd; interior supports use MocCapIn at the bar start a.
                double cap = i == 0 ? g.MocCapEnd(true, d, 0)
                    : g.MocCapIn(i, a, d);
                // The 0.5 tolerance avoids capping legs that already match the cap.
                if (lL > cap + 0.5) {
                    // The bar is pushed into the neighbouring span only in hooked mode (BotNeo <=
                    // 0) and only when that span's bottom is not lower than this one's, so the bar
                    // can continue straight.
                    if (i > 0 && g.BotNeo <= 0 && g.Bot(i - 1) <= g.Bot(i) + 0.5) {
                        // The shortfall is the full required anchorage minus the straight part
                        // inside the support and the capped leg. For example, 600 − 240 − 250 =
                        // 110 moves a left by 110.
                        double deepR = NeoNeed(d) - (g.FaceL(i) - a) - cap;
                        // The extension is rounded up to a multiple of 10; the ceiling's −1e-9
                        // avoids rounding an exact multiple up by floating noise.
                        if (deepR > 0) a -= Math.Ceiling(deepR / 10 - 1e-9) * 10;
                    }
                    // The leg is cut to the cap whether or not the bar was extended.
                    lL = cap;
                }
            }
            // Right end: mirrors the left-end logic against the last span and the right
            // cantilever.
            if (lR > 0 && (i != g.N - 1 || !g.CantR)) {
                double cap = i == g.N - 1 ? g.MocCapEnd(false, d, 0)
                    : g.MocCapIn(i, b, d);
                if (lR > cap + 0.5) {
                    // Extends b into span i + 1 under the same conditions, measuring the straight
                    // part from the right face to b.
                    if (i < g.N - 1 && g.BotNeo <= 0 && g.Bot(i + 1) <= g.Bot(i) + 0.5) {
                        double deepR = NeoNeed(d) - (b - g.FaceR(i)) - cap;
                        if (deepR > 0) b += Math.Ceiling(deepR / 10 - 1e-9) * 10;
                    }
                    lR = cap;
                }
            }
        }
        /// <summary>
        /// Uncapped bottom bar ends for span i. Hooked mode ends at the beam end insets or 60 short
        /// of the far face of an interior support. BotNeo mode may instead stop straight at
        /// BotNeo·d past the face.
        /// </summary>
        static void SpanBot0(Dictionary<string, double> p, BeamGeo g, int i, out double a, out double b, out double lL, out double lR) {
            double d = g.BD[i];
            // Straight anchorage mode: the bar needs BotNeo times the diameter beyond the support
            // face.
            if (g.BotNeo > 0) { // neo thẳng theo bội số d nếu đủ chỗ, không bẻ
                // For example, BotNeo = 30 with d = 20 needs 600 mm.
                double skip = g.BotNeo * d;
                // Room on the left is measured up to the end inset at the beam start, or for an
                // interior support up to 60 short of its far face.
                double okL = i == 0 ? g.FaceL(0) - (g.xs + g.EndIn(true, 1))
                           : g.FaceL(i) - (g.Ax[i] - g.CL[i] + 60);
                // Room on the right is measured the same way toward the beam end or the next
                // support's far face.
                double okR = i == g.N - 1 ? g.xe - g.EndIn(false, 1) - g.FaceR(i)
                           : (g.Ax[i + 1] + g.CR[i + 1] - 60) - g.FaceR(i);
                // Cantilever ends never use the straight mode; they keep the cantilever leg.
                bool cantL = i == 0 && g.CantL, cantR = i == g.N - 1 && g.CantR;
                // Enough room gives a straight end with no hook.
                if (!cantL && okL >= skip) { a = g.FaceL(i) - skip; lL = 0; } // neo thẳng, không bẻ
                else if (i == 0) { a = g.xs + g.EndIn(true, 1);
                    // At the beam start the bar runs to the end inset, with the cantilever leg
                    // InHL or a Neo leg that counts the inset.
                    lL = g.CantL ? g.InHL : Neo(p, d, g.ColW(0), g.EndIn(true, 1)); }
                else { a = g.Ax[i] - g.CL[i] + 60;
                    // At an interior support the bar stops 60 short of the far face and gets a Neo
                    // leg, with 60 as the inset.
                    lL = Neo(p, d, g.ColW(i), 60); } // gối giữa: thanh dừng cách mép xa của gối 60
                if (!cantR && okR >= skip) { b = g.FaceR(i) + skip; lR = 0; }
                else if (i == g.N - 1) { b = g.xe - g.EndIn(false, 1);
                    lR = g.CantR ? g.InHR : Neo(p, d, g.ColW(g.N), g.EndIn(false, 1)); }
                else { b = g.Ax[i + 1] + g.CR[i + 1] - 60;
                    lR = Neo(p, d, g.ColW(i + 1), 60); }
                return;
            }
            // Hooked mode without BotNeo: the same end rules as the fallback branches above,
            // applied at both ends unconditionally.
            if (i == 0) { a = g.xs + g.EndIn(true, 1);
                lL = g.CantL ? g.InHL : Neo(p, d, g.ColW(0), g.EndIn(true, 1)); }
            else { a = g.Ax[i] - g.CL[i] + 60; lL = Neo(p, d, g.ColW(i), 60); }
            if (i == g.N - 1) { b = g.xe - g.EndIn(false, 1);
                lR = g.CantR ? g.InHR : Neo(p, d, g.ColW(g.N), g.EndIn(false, 1)); }
            else { b = g.Ax[i + 1] + g.CR[i + 1] - 60; lR = Neo(p, d, g.ColW(i + 1), 60); }
        }

        // đoạn bẻ đầu dầm = min(neo yêu cầu, móc giới hạn trong chiều cao dầm)
        internal static double NeoL(Dictionary<string, double> p, BeamGeo g, int slot = 0) {
            // Left end leg of top bars: the smaller of MocCapEnd, which is offset by MocRow for
            // cap bars in slot 2, and the anchorage-based leg. MocWarn compares it with the same
            // call made under MocOff.
            return Math.Min(g.MocCapEnd(true, Math.Max(p["dTop"], p["dBot"]), MocRow(p, slot)), NeoL0(p, g, slot));
        }
        internal static double NeoR(Dictionary<string, double> p, BeamGeo g, int slot = 0) {
            // Right-end counterpart of NeoL, using the right end cap and NeoR0.
            return Math.Min(g.MocCapEnd(false, Math.Max(p["dTop"], p["dBot"]), MocRow(p, slot)), NeoR0(p, g, slot));
        }
        /// <summary>
        /// Vertical offset of the support-cap bar row below the main top row, used only for slot 2.
        /// </summary>
        static double MocRow(Dictionary<string, double> p, int slot) { // độ lệch hàng của thép mũ gối (slot 2)
            if (slot != 2) return 0.0;
            // The clear gap of at least 25 or dG1 plus half of each diameter. For example, dG1 =
            // 18 and dTop = 20 give 25 + 19 = 44.
            return Math.Max(25, p["dG1"]) + (p["dTop"] + p["dG1"]) / 2;
        }
        static double NeoL0(Dictionary<string, double> p, BeamGeo g, int slot) {
            // The leg is limited by LegCap and by Neo, with the first column's width and the end
            // inset for this slot.
            return Math.Min(g.LegCap(true), Neo(p, Math.Max(p["dTop"], p["dBot"]), g.ColW(0), g.EndIn(true, slot)));
        }
        /// <summary>
        /// Right-end counterpart of NeoL0, using the last column's width and inset.
        /// </summary>
        static double NeoR0(Dictionary<string, double> p, BeamGeo g, int slot) {
            return Math.Min(g.LegCap(false), Neo(p, Math.Max(p["dTop"], p["dBot"]), g.ColW(g.N), g.EndIn(false, slot)));
        }
        // neo yêu cầu toàn phần theo TCVN (có neo tối thiểu neoMinD·d)
        static double NeoNeed(double d) {
            // Full required anchorage, with no straight-part credit and no 10d floor.
            double bR; double gg;
            // Both the TCVN anchorage and neoMinD are read inside a Ctx.Mode(true) scope.
            using (Ctx.Mode(true)) { bR = Tcvn.AnchorBent(d); gg = Ctx.G("neoMinD"); }
            // For example, a TCVN value of 500 with neoMinD = 30 and d = 20 gives 600.
            return Math.Max(bR, gg * d);
        }

        /// <summary>
        /// Same as NeoL with slot 0 (main top bars).
        /// </summary>
        public static double EndL(Dictionary<string, double> p, BeamGeo g) { return NeoL(p, g); }
        public static double GcStep(double dd) {
            // Reinforcing stirrup pitch by stirrup diameter: 50 up to 6, 60 up to 8, 80 up to 10,
            // and 90 above.
            return dd <= 6 ? 50.0 : dd <= 8 ? 60 : dd <= 10 ? 80 : 90;
        }

        // gộp các vùng đai gia cường chồng lên nhau thành một vùng
        public static List<GcZone> GcMerged(Dictionary<string, double> p) {
            // Reads gc{k}x, gc{k}w and gc{k}n for each k below gcN and merges overlapping zones.
            // All three keys must exist because the indexer is used.
            var els = new List<GcZone>();
            double n;
            // Without gcN there are no zones and the list is empty.
            if (!p.TryGetValue("gcN", out n)) return els;
            for (int k = 0; k < (int)n; k++) {
                double x = p["gc" + k + "x"], w = p["gc" + k + "w"]; int nd = (int)p["gc" + k + "n"];
                // Joins the first existing zone whose centre is closer than half the summed widths
                // plus 1 mm, so overlapping or touching zones merge.
                var m = els.FirstOrDefault(e => Math.Abs(e.X - x) < (e.W + w) / 2 + 1);
                // A new zone keeps k as its identifying index I.
                if (m == null) { m = new GcZone { X = x, W = w, N = nd, I = k }; els.Add(m); }
                else {
                    // The merged zone becomes the union of both extents. For example, 900–1100
                    // merged with 1050–1250 gives X = 1075 and W = 350; N is the larger count.
                    double l1 = Math.Min(m.X - m.W / 2, x - w / 2), r1 = Math.Max(m.X + m.W / 2, x + w / 2);
                    m.X = (l1 + r1) / 2; m.W = r1 - l1; m.N = Math.Max(m.N, nd);
                }
                // Every source index is recorded in M, including the first one.
                m.M.Add(k);
            }
            return els;
        }
        // [x, chỉ số nhịp, chỉ số vùng] — đai gia cường hai bên vùng, tránh trùng đai thường
        public static List<double[]> GcPos(Dictionary<string, double> p, BeamGeo g) {
            // Builds [x, span index, zone I] entries: N stirrups on each side of every merged
            // zone, stepped outward and kept at least 2·dd + 10 from existing stirrups.
            var pos = new List<double[]>();
            var els = GcMerged(p);
            if (els.Count == 0) return pos;
            // The outward pitch comes from the stirrup diameter.
            double step = GcStep(p["dd"]);
            double cv = g.c;
            // khoảng cách tối thiểu giữa hai đai: 2d + 10
            double need = 2 * p["dd"] + 10;
            var stir = new List<double>();
            // Existing stirrups from every span and both cantilevers are collected so that new
            // stirrups can avoid them.
            for (int i = 0; i < g.N; i++) stir.AddRange(Stirrups(g, p, i));
            if (g.CantL) stir.AddRange(Stirrups(g.xs, -g.CL[0], p["s1"], p["s1"], true));
            if (g.CantR) stir.AddRange(Stirrups(g.Total + g.CR[g.N], g.xe, p["s1"], p["s1"], true));
            // Zones are processed in the order GcMerged returned them.
            foreach (var zone in els) {
                double x = zone.X, w = zone.W; int n = zone.N, t = zone.I;
                // sg = −1 places the left side, then sg = 1 the right side. Each side starts from
                // the zone edge.
                foreach (int sg in new[] { -1, 1 }) { // phía trái trước
                    double last = x + sg * w / 2;
                    for (int k = 0; k < n; k++) {
                        // The candidate moves outward: for sg = 1 it is the larger of edge + 50 +
                        // k·step and last + need; for sg = −1 the signs flip to give the smaller
                        // of the mirrored values. For example, x = 2000, w = 200, step 60 and need
                        // 26 place the right side at 2150, then 2210.
                        double want = sg * Math.Max(sg * (x + sg * (w / 2 + 50 + k * step)), sg * (last + sg * need));
                        // Up to four times, if the nearest existing stirrup is closer than need,
                        // the candidate is moved to need beyond that stirrup, further outward.
                        for (int r = 0; r < 4 && stir.Count > 0; r++) { // né đai có sẵn gần hơn need
                            double v = stir.OrderBy(q => Math.Abs(q - want)).First();
                            if (Math.Abs(v - want) >= need) break;
                            want = v + sg * need;
                        }
                        // Once a candidate leaves the beam (ends minus cover, with 1 mm
                        // tolerance), the rest of that side is dropped.
                        if (want < g.xs + cv + 1 || want > g.xe - cv - 1) break;
                        bool bad = false;
                        // A candidate inside any column's extents also ends that side.
                        for (int q = 0; q <= g.N; q++) // không đặt trong phạm vi cột
                            if (want > g.Ax[q] - g.CL[q] - 1 && want < g.Ax[q] + g.CR[q] + 1) bad = true;
                        if (bad) break;
                        // The span index is stored as a double so that the row fits the array.
                        pos.Add(new[] { want, (double)g.SpanAt(want), t });
                        last = want;
                    }
                }
                // Stirrups placed for this zone join the avoidance list, so later zones keep clear
                // of them.
                foreach (var q in pos) if ((int)q[2] == t) stir.Add(q[0]); // vùng sau tránh cả đai vừa đặt
            }
            return pos;
        }

        // đoạn bẻ thép dưới chạy suốt ở hai đầu dầm
        public static double BotL(Dictionary<string, double> p, BeamGeo g) {
            // Left hook of the continuous bottom bar: the smaller of MocCapEnd without a row
            // offset and BotEnd applied to the slot-1 anchorage leg.
            return Math.Min(g.MocCapEnd(true, Math.Max(p["dTop"], p["dBot"]), 0), BotEnd(p, g, 0, NeoL0(p, g, 1)));
        }
        /// <summary>
        /// Right-end counterpart of BotL.
        /// </summary>
        public static double BotR(Dictionary<string, double> p, BeamGeo g) {
            return Math.Min(g.MocCapEnd(false, Math.Max(p["dTop"], p["dBot"]), 0), BotEnd(p, g, g.N, NeoR0(p, g, 1)));
        }
        /// <summary>
        /// Returns 0 when the anchorage leg is longer than the height available at the end span and
        /// the support has a positive gd{k}; otherwise returns the leg unchanged.
        /// </summary>
        static double BotEnd(Dictionary<string, double> p, BeamGeo g, int k, double neo) {
            // The available height is the end span height minus cover, CT, and half of each of the
            // top and bottom diameters.
            double skip = g.Hi(k == 0 ? 0 : g.N - 1) - g.c - g.CT - (p["dTop"] + p["dBot"]) / 2;
            // k is 0 at the start and N at the end, matching the gd0 and gd{N} keys.
            if (neo > skip && p.TryGetValue("gd" + k, out double g2) && g2 > 0) return 0; // neo vượt chiều cao dầm, gối có gd → không bẻ
            return neo;
        }
        public static double EndR(Dictionary<string, double> p, BeamGeo g) { return NeoR(p, g); }

        // thép bổ sung: toạ độ đầu thanh và đoạn bẻ hai đầu
        public static void ExtraEnds(BeamExtra e, Dictionary<string, double> p, BeamGeo g,
                                     out double x1, out double x2, out double eL, out double eR) {
            // Computes the start, end and hook legs of an extra bar, snapping it to the beam end
            // inset when it reaches an end support.
            double cv = g.c;
            // The slot selects the end inset: 3 for a second top layer, 2 for a first top layer,
            // and 4 for bottom extras.
            int sl = e.Top ? (e.Lay == 2 ? 3 : 2) : 4;
            double inL = g.EndIn(true, sl), inR = g.EndIn(false, sl);
            // With a cantilever the bar counts as reaching the start if it begins within cover +
            // 150 of it; otherwise it counts when it starts left of the first support face.
            bool L = g.CantL ? e.A <= g.xs + cv + 150 : e.A < g.FaceL(0) - 1;
            bool R = g.CantR ? e.B >= g.xe - cv - 150 : e.B > g.FaceR(g.N - 1) + 1;
            // A reaching end snaps to the inset point; otherwise the bar start is only kept from
            // passing that point.
            x1 = L ? g.xs + inL : Math.Max(e.A, g.xs + inL);
            x2 = R ? g.xe - inR : Math.Min(e.B, g.xe - inR);
            // lớp 2 cách lớp 1 một bước lớp nên móc ngắn hơn
            double pch = e.Lay == 2 ? LayerPitch(e.Top ? p["dTop"] : p["dBot"]) : 0;
            // A leg exists only at a reaching end. Cantilevers use InHL; otherwise the leg is the
            // smallest of the hook cap, LegCap and Neo with this inset.
            eL = !L ? 0 : g.CantL ? g.InHL : Math.Min(g.MocCapEnd(true, e.D, pch), Math.Min(g.LegCap(true), Neo(p, e.D, g.ColW(0), inL)));
            eR = !R ? 0 : g.CantR ? g.InHR : Math.Min(g.MocCapEnd(false, e.D, pch), Math.Min(g.LegCap(false), Neo(p, e.D, g.ColW(g.N), inR)));
        }

        // ---- kiểm toán móc giới hạn trong chiều cao dầm (kcMocH) ----
        // Cảnh báo khi móc bị cắt ngắn hơn móc đầy đủ (tính với MocOff) và đoạn thẳng trong gối
        // cộng đoạn bẻ vẫn nhỏ hơn neo yêu cầu TCVN.
        public static List<string> MocWarn(Dictionary<string, double> p, BeamGeo g,
                                           string[] axn) {
            // Lists the ends where capping under kcMocH leaves the straight part plus the hook
            // shorter than the required anchorage. Each capped value is compared with the same
            // call made under MocOff.
            var wv = new List<string>();
            // With kcMocH off, nothing is capped, so there is nothing to report.
            if (Ctx.G("kcMocH") <= 0) return wv;
            var items = new List<string>();
            // Supports are named from axn when it covers the index; otherwise by a 1-based number.
            Func<int, string> gn = k => k < (axn ?? new string[0]).Length ? axn[k] : (k + 1).ToString();
            // Check arguments: label, diameter, support index, straight length, capped leg, full
            // leg.
            Action<string, double, int, double, double, double> chk = (what, d, k, straight, leg, lf) => {
                double cp = NeoNeed(d); // neo yêu cầu TCVN
                // Reports only when the leg was actually shortened (by more than 0.5) and straight
                // + leg still falls short of the required anchorage by more than 0.5.
                if (leg < lf - 0.5 && straight + leg < cp - 0.5)
                    items.Add(what + " Ø" + Calc.I(d) + " gối " + gn(k) + ": " + Calc.I(straight) + " + "
                        + Calc.I(leg) + " = " + Calc.I(straight + leg) + " < " + Calc.I(cp)
                        + " mm (thiếu " + Calc.I(cp - straight - leg) + ")");
            };
            // Runs f with MocOff set and restores the previous value even if f throws, so the
            // capped path is not left disabled.
            Func<Func<double>, double> off = f => { bool b0 = MocOff; MocOff = true; try { return f(); } finally { MocOff = b0; } };
            // Top and cap-bar checks use the larger main diameter, as NeoL and NeoR do.
            double d1 = Math.Max(p["dTop"], p["dBot"]);
            // Ends with a cantilever or a KeoL extension have no hook to check.
            if (!g.CantL && g.KeoL <= 0) chk("thép trên", d1, 0, g.ColW(0) - g.EndIn(true, 0), NeoL(p, g, 0), off(() => NeoL(p, g, 0)));
            if (!g.CantR && g.KeoR <= 0) chk("thép trên", d1, g.N, g.ColW(g.N) - g.EndIn(false, 0), NeoR(p, g, 0), off(() => NeoR(p, g, 0)));
            // Mirrors Run's choice between a continuous bottom bar and per-span bottom bars.
            if (g.SameH && !g.PerSpanBot) {
                if (!g.CantL) chk("thép dưới", d1, 0, g.ColW(0) - g.EndIn(true, 1), BotL(p, g), off(() => BotL(p, g)));
                if (!g.CantR) chk("thép dưới", d1, g.N, g.ColW(g.N) - g.EndIn(false, 1), BotR(p, g), off(() => BotR(p, g)));
            } else for (int i = 0; i < g.N; i++) {
                // SpanBot returns four values through out parameters, so MocOff is saved and
                // restored by hand rather than through off.
                SpanBot(p, g, i, out double pa, out double pb, out double lL, out double lR);
                bool bk = MocOff; MocOff = true;
                double fa, fb, zL, zR;
                try { SpanBot(p, g, i, out fa, out fb, out zL, out zR); } finally { MocOff = bk; }
                // The straight part is measured from the support face to the bar start; ends
                // without a leg, or at a cantilever, are skipped.
                if (lL > 0 && (i != 0 || !g.CantL))
                    chk("thép dưới nhịp " + (i + 1), g.BD[i], i, g.FaceL(i) - pa, lL, zL);
                if (lR > 0 && (i != g.N - 1 || !g.CantR))
                    chk("thép dưới nhịp " + (i + 1), g.BD[i], i + 1, pb - g.FaceR(i), lR, zR);
            }
            // Support-cap bars exist only when there are no extra bars, matching Run.
            var extras = BeamExtra.Of(p);
            if (p["nG1"] > 0 && extras.Count == 0) {
                if (!g.CantL) chk("thép mũ gối", d1, 0, g.ColW(0) - g.EndIn(true, 2), NeoL(p, g, 2), off(() => NeoL(p, g, 2)));
                if (!g.CantR) chk("thép mũ gối", d1, g.N, g.ColW(g.N) - g.EndIn(false, 2), NeoR(p, g, 2), off(() => NeoR(p, g, 2)));
            }
            foreach (var e in extras) {
                // Extra bars are compared the same way, capped against uncapped, via a manual
                // MocOff toggle.
                ExtraEnds(e, p, g, out double a, out double b, out double cl, out double cr);
                bool bk = MocOff; MocOff = true;
                double xa, xb, zl, zr;
                try { ExtraEnds(e, p, g, out xa, out xb, out zl, out zr); } finally { MocOff = bk; }
                string what = "thép bổ sung " + (e.Top ? "trên" : "dưới");
                if (cl > 0 && !g.CantL) chk(what, e.D, 0, g.FaceL(0) - a, cl, zl);
                if (cr > 0 && !g.CantR) chk(what, e.D, g.N, b - g.FaceR(g.N - 1), cr, zr);
            }
            // All findings are joined into one warning string; with none, an empty list is
            // returned.
            if (items.Count > 0)
                wv.Add("Móc neo dầm giới hạn trong chiều cao dầm (kcMocH) nên thiếu neo (đoạn ngang trong gối + đoạn bẻ < neo yêu cầu TCVN"
                    + " 5574:2018): " + string.Join("; ", items)
                    + " — tăng bề rộng gối, dùng thanh Ø nhỏ hơn, tính lại theo As,tt/As,thực (10.3.5.5)"
                    + " hoặc neo đặc biệt (10.3.5.8)");
            return wv;
        }

        // các dải nhịp liên tiếp có chiều cao ≥ hMin (hMin ≤ 0 → mọi nhịp); trả về [nhịp đầu, nhịp cuối]
        public static List<int[]> GiaSpans(BeamGeo g, double hMin) {
            // Groups consecutive spans whose height reaches hMin (0.5 tolerance) into [first,
            // last] pairs. For example, heights 600, 400, 600, 600 with hMin 500 give [0,0] and
            // [2,3].
            var rs = new List<int[]>();
            for (int i = 0; i < g.N; i++)
                if (hMin <= 0 || g.Hi(i) >= hMin - 0.5) {
                    // A span directly after the previous run's last span extends that run;
                    // otherwise it starts a new one.
                    if (rs.Count > 0 && rs[rs.Count - 1][1] == i - 1) rs[rs.Count - 1][1] = i;
                    else rs.Add(new[] { i, i });
                }
            return rs;
        }

        static void AddRun(Res r, Bar bar, string key, int band, bool top, bool split, double d, double n, double x1, double x2, double lL, double lR) {
            // Does nothing when there is no bar, so callers can pass Last(res) unchecked.
            if (bar == null) return;
            // The count is rounded to an integer, and negative legs are clamped to 0.
            r.Runs.Add(new BeamRun { Key = key, Bar = bar, Band = band, Top = top, CanSplit = split,
                D = d, N = (int)Math.Round(n), X1 = x1, X2 = x2, LegL = Math.Max(0, lL), LegR = Math.Max(0, lR) });
        }
        /// <summary>
        /// The most recently added bar, or null when there is none.
        /// </summary>
        static Bar Last(Res r) { return r.Bars.Count > 0 ? r.Bars[r.Bars.Count - 1] : null; }

        // thanh đi qua đoạn đỉnh dầm hạ: gán các điểm gãy và cộng thêm chiều dài
        static void Kink(Bar bar, BeamGeo g, double x1, double x2, bool legL, bool legR) {
            // Applies only when the beam has lowered-top segments and the bar's range crosses at
            // least one kink.
            if (bar == null || !g.HasHd) return;
            var ks = g.Kinks(x1, x2);
            if (ks.Count == 0) return;
            // KinkR is set when only the right end has a leg.
            bar.Kinks = ks; bar.KinkR = legR && !legL;
            // The extra length over the kinks is rounded to whole millimetres and added to Len.
            bar.Len += (int)Math.Round(g.KinkExtra(x1, x2));
        }
        // chữ ký các điểm gãy — đưa vào khoá gom nhóm để thanh khác hình không bị gộp
        static string KSig(BeamGeo g, double x1, double x2) {
            // Each kink contributes its three rounded values, so bars with different kink geometry
            // get different grouping keys.
            return string.Join(",", g.Kinks(x1, x2).Select(k => Calc.I(k[0]) + "/" + Calc.I(k[1]) + "/" + Calc.I(k[2])));
        }

        public static Res Run(Dictionary<string, double> p, double[] spans) {
            // All positions and heights below come from this geometry, built from the parameters
            // and spans.
            var g = new BeamGeo(p, spans);
            double cv = g.c;
            var res = new Res { H = g.Ht };
            // Rounds to whole millimetres; used in grouping keys and labels so that near-equal
            // lengths group together.
            Func<double, double> I = v => Math.Round(v); // làm tròn mm
            // Straight lengths between the end insets for top bars (slot 0) and bottom bars (slot
            // 1).
            double Ltop = g.xe - g.xs - g.EndIn(true, 0) - g.EndIn(false, 0);
            double Lbot = g.xe - g.xs - g.EndIn(true, 1) - g.EndIn(false, 1);
            // End legs of the main top bar: the cantilever leg, none when the bar is extended by
            // KeoL, otherwise NeoL.
            double neoL0 = g.CantL ? g.InHL
                : g.KeoL > 0 ? 0 : NeoL(p, g);
            double neoR0 = g.CantR ? g.InHR
                : g.KeoR > 0 ? 0 : NeoR(p, g);
            // A KeoL or KeoR extension lengthens the straight part by the extension plus the inset
            // it no longer needs, matching the run ending at xs − KeoL.
            res.Bars.Add(Calc.Bar("d1", "Thép chủ trên chạy suốt", p["dTop"], "Un",
                new[] { neoL0, Ltop + (g.KeoL > 0 ? g.KeoL + g.EndIn(true, 0) : 0) + (g.KeoR > 0 ? g.KeoR + g.EndIn(false, 0) : 0), neoR0 }, p["nTop"], Calc.LabN(p["nTop"], p["dTop"])));
            // The run coordinates mirror the lengths: past the beam end by KeoL, or at the inset
            // point.
            AddRun(res, Last(res), "d1", 0, true, true, p["dTop"], p["nTop"],
                g.KeoL > 0 ? g.xs - g.KeoL : g.xs + g.EndIn(true, 0),
                g.KeoR > 0 ? g.xe + g.KeoR : g.xe - g.EndIn(false, 0), neoL0, neoR0);
            // Kink points are taken from the run just added, so they match its actual extent.
            Kink(Last(res), g, res.Runs[res.Runs.Count - 1].X1, res.Runs[res.Runs.Count - 1].X2, neoL0 > 0, neoR0 > 0);

            // A single continuous bottom bar is used when every span has the same height and
            // per-span bottom bars are not requested.
            if (g.SameH && !g.PerSpanBot) { // thép dưới chạy suốt
                double h1 = g.CantL ? g.InHL : BotL(p, g), h2 = g.CantR ? g.InHR : BotR(p, g);
                res.Bars.Add(Calc.Bar("d2", "Thép chủ dưới chạy suốt", p["dBot"], "U",
                    new[] { h1, Lbot, h2 }, p["nBot"], Calc.LabN(p["nBot"], p["dBot"])));
                AddRun(res, Last(res), "d2", 5, false, true, p["dBot"], p["nBot"],
                    g.xs + g.EndIn(true, 1), g.xe - g.EndIn(false, 1), h1, h2);
                // Every span maps to the same bottom bar.
                for (int i = 0; i < g.N; i++) res.At["bot" + i] = res.Bars[res.Bars.Count - 1];
            } else {
                // thép dưới theo nhịp; nhịp liền kề neo thẳng qua gối hẹp thì gộp thành một thanh
                var grpN = new List<int[]>();
                // Adjacent spans merge into one bar in BotNeo mode when heights, counts and
                // diameters match and the support is narrower than two straight anchorages plus
                // 120. For example, BotNeo 30 with d 20 merges across supports narrower than 1320.
                for (int i = 0; i < g.N; i++) {
                    bool merge = i > 0 && g.BotNeo > 0 && g.SameH && Math.Abs(g.BN[i] - g.BN[i - 1]) < 0.5
                        && Math.Abs(g.BD[i] - g.BD[i - 1]) < 0.5 && g.ColW(i) < 2 * g.BotNeo * g.BD[i] + 120;
                    if (merge) grpN[grpN.Count - 1][1] = i; else grpN.Add(new[] { i, i });
                }
                // Rows are [left leg, length, right leg, start x, end x].
                var lens = new List<double[]>(); // [bẻ trái, dài, bẻ phải, x đầu, x cuối]
                foreach (var r in grpN) {
                    double a, b, lL, lR;
                    // A merged group starts where its first span's bar starts and ends where its
                    // last span's bar ends.
                    SpanBot(p, g, r[0], out a, out _, out lL, out _);
                    SpanBot(p, g, r[1], out _, out b, out _, out lR);
                    lens.Add(new[] { lL, b - a, lR, a, b });
                }
                bool first = true;
                // gom các thanh cùng hình dạng, số lượng và đường kính
                string KeyN(int k) { return I(lens[k][0]) + "|" + I(lens[k][1]) + "|" + I(lens[k][2]) + "|" + I(g.BN[grpN[k][0]]) + "|" + I(g.BD[grpN[k][0]]); }
                // Groups with the same legs, length, count and diameter become one schedule bar.
                foreach (var grp in Enumerable.Range(0, grpN.Count).GroupBy(KeyN)) {
                    var L = lens[grp.First()];
                    int ii = grpN[grp.First()][0];
                    // The first group keeps key "d2"; later ones get "d2{length}x{diameter}". The
                    // count is the group size times that span's count.
                    res.Bars.Add(Calc.Bar(first ? "d2" : "d2" + I(L[1]) + "x" + I(g.BD[ii]), "Thép chủ dưới theo nhịp", g.BD[ii], "U",
                        new[] { L[0], L[1], L[2] }, grp.Count() * g.BN[ii], Calc.LabN(g.BN[ii], g.BD[ii])));
                    foreach (int k in grp) {
                        // Every span in every member group points to the shared bar.
                        for (int i = grpN[k][0]; i <= grpN[k][1]; i++) res.At["bot" + i] = res.Bars[res.Bars.Count - 1];
                        AddRun(res, Last(res), "bot" + grpN[k][0], 5, false, true, g.BD[ii], g.BN[ii], lens[k][3], lens[k][4], lens[k][0], lens[k][2]);
                    }
                    first = false;
                }
            }
            // When extra bars exist, they replace the support-cap and mid-span bars.
            var extras = BeamExtra.Of(p);
            bool hasE = extras.Count > 0;
            if (p["nG1"] > 0 && !hasE) {
                // thép mũ gối: gối biên có móc, gối giữa thanh thẳng; gom theo chiều dài + điểm gãy
                var lens = new List<double[]>(); var pos = new List<double[]>();
                // One cap bar per support k: L2 and R2 are its reach left and right of the axis,
                // kG times the adjacent clear span plus half the column. For example, kG 0.25, Ln
                // 6000 and CL 150 give 1650.
                for (int k = 0; k <= g.N; k++) {
                    double cc = g.EndIn(true, 2), cd = g.EndIn(false, 2);
                    double L2 = k == 0 ? (g.CantL ? g.cL - cc : g.ColW(0) - cc) : p["kG"] * g.Ln(k - 1) + g.CL[k];
                    double R2 = k == g.N ? (g.CantR ? g.cR - cd : g.ColW(g.N) - cd) : p["kG"] * g.Ln(k) + g.CR[k];
                    // Non-cantilever end supports get a hook from NeoL or NeoR (slot 2). The
                    // straight part runs from the inset at the outer face to the inner reach.
                    if (k == 0 && !g.CantL) { lens.Add(new[] { NeoL(p, g, 2), R2 + g.CL[0] - cc }); pos.Add(new[] { g.Ax[0] - g.CL[0] + cc, g.Ax[0] + R2, lens[k][0], 0 }); }
                    else if (k == g.N && !g.CantR) { lens.Add(new[] { NeoR(p, g, 2), L2 + g.CR[g.N] - cd }); pos.Add(new[] { g.Ax[k] - L2, g.Ax[k] + g.CR[k] - cd, 0, lens[k][0] }); }
                    else { lens.Add(new[] { 0.0, L2 + R2 }); pos.Add(new[] { g.Ax[k] - L2, g.Ax[k] + R2, 0.0, 0.0 }); }
                }
                // Caps group on their rounded hook, their length and their kink signature.
                string KeyL(int k) { return I(lens[k][0]) + "|" + I(lens[k][1]) + "|" + KSig(g, pos[k][0], pos[k][1]); }
                foreach (var grp in Enumerable.Range(0, lens.Count).GroupBy(KeyL)) {
                    var L = lens[grp.First()];
                    int cnt = grp.Count() * (int)p["nG1"];
                    // Hooked caps are "L" bars listed as [straight, leg]; interior caps are
                    // straight "I" bars. Keys use the running bar count.
                    if (L[0] > 0) res.Bars.Add(Calc.Bar("g" + res.Bars.Count, "Thép mũ gối biên", p["dG1"], "L", new[] { L[1], L[0] }, cnt, Calc.LabN(p["nG1"], p["dG1"])));
                    else res.Bars.Add(Calc.Bar("g" + res.Bars.Count, "Thép mũ gối giữa", p["dG1"], "I", new[] { L[1] }, cnt, Calc.LabN(p["nG1"], p["dG1"])));
                    var pp = pos[grp.First()];
                    // Kinks are computed from the first member's position; all members share its
                    // key, so their kink signature is the same.
                    Kink(Last(res), g, pp[0], pp[1], pp[2] > 0, pp[3] > 0);
                    foreach (int k in grp) { res.At["sup" + k] = res.Bars[res.Bars.Count - 1];
                        AddRun(res, Last(res), "sup" + k, 1, true, true, p["dG1"], p["nG1"], pos[k][0], pos[k][1], pos[k][2], pos[k][3]); }
                }
            }
            // thép gia cường giữa nhịp: thanh thẳng dài kN·Ln, gom theo chiều dài
            if (p["nN1"] > 0 && !hasE) {
                // Mid-span bars are kN times the clear span, rounded, and grouped by that length.
                double ni(int i) { return I(p["kN"] * g.Ln(i)); }
                foreach (var grp in Enumerable.Range(0, g.N).GroupBy(ni)) {
                    res.Bars.Add(Calc.Bar("n" + res.Bars.Count, "Thép gia cường nhịp", p["dN1"], "I",
                        new[] { grp.Key }, grp.Count() * p["nN1"], Calc.LabN(p["nN1"], p["dN1"])));
                    foreach (int i in grp) { res.At["n" + i] = res.Bars[res.Bars.Count - 1];
                        // Each bar is centred on the clear span. For example, kN 0.8 with Ln 5000
                        // gives 4000, leaving 500 at each face.
                        var mx = (g.FaceL(i) + g.FaceR(i)) / 2; var hh = p["kN"] * g.Ln(i) / 2;
                        AddRun(res, Last(res), "n" + i, 4, false, true, p["dN1"], p["nN1"], mx - hh, mx + hh, 0, 0); }
                }
            }
            // thép bổ sung — gộp các thanh cùng lớp, số lượng, đường kính và hình dạng
            var bsMap = new Dictionary<string, Bar>();
            foreach (var e in extras) {
                ExtraEnds(e, p, g, out double A1, out double B1, out double EL2, out double ER2);
                // Straight length between the computed bar ends.
                double Lb = B1 - A1;
                // Bars shorter than 50 mm are dropped from the schedule and runs.
                if (Lb < 50) continue; // quá ngắn, bỏ qua
                string dir = e.Top ? "Un" : "U", kind; double[] len;
                // Two legs give a U shape, opened by layer; one leg gives an "L" whose leg sum is
                // just that leg; no legs give an "I".
                if (EL2 > 0 && ER2 > 0) { kind = dir; len = new[] { EL2, Lb, ER2 }; }
                else if (EL2 > 0 || ER2 > 0) { kind = "L"; len = new[] { Lb, EL2 + ER2 }; }
                else { kind = "I"; len = new[] { Lb }; }
                // The key covers layer, count, diameter, shape and rounded lengths, plus the kink
                // signature for top bars only.
                string sig = (e.Top ? "T" : "B") + "|" + e.N + "|" + I(e.D) + "|" + kind + "|" + string.Join(",", len.Select(v => I(v)))
                    + (e.Top ? "|" + KSig(g, A1, B1) : "");
                Bar runBar;
                // A matching key only adds the count; kinks are applied once, when the bar is
                // first created.
                if (bsMap.TryGetValue(sig, out runBar)) runBar.N += e.N;
                else {
                    runBar = Calc.Bar("bs" + (e.Top ? "t" : "b") + res.Bars.Count, e.Top ? "Thép bổ sung lớp trên" : "Thép bổ sung lớp dưới",
                        e.D, kind, len, e.N, Calc.LabN(e.N, e.D));
                    res.Bars.Add(runBar); bsMap[sig] = runBar;
                    if (e.Top) Kink(runBar, g, A1, B1, EL2 > 0, ER2 > 0);
                }
                res.At[e.Key] = runBar;
                // The run band is 2 for a second top layer, 1 for the first top layer and 4 for
                // bottom extras.
                AddRun(res, runBar, e.Key, e.Top ? (e.Lay == 2 ? 2 : 1) : 4, e.Top, true, e.D, e.N, A1, B1, EL2, ER2);
            }
            // thép vai bò — gộp các thanh cùng đường kính và cùng các đoạn
            var vMap = new Dictionary<Bar, double>();
            // vbMap merges bent-up bars by diameter and segments; vMap keeps the x of the first
            // bar of each group for sequential marking.
            var vbMap = new Dictionary<string, Bar>();
            foreach (var hg in g.Vb) {
                var pts = g.VbPath(hg);
                // The inclined length comes from points 1 and 2 of the bent path.
                double span = Math.Sqrt(Math.Pow(pts[2][0] - pts[1][0], 2) + Math.Pow(pts[1][1] - pts[2][1], 2));
                // Segments: left horizontal, incline, top width W, the same incline again, right
                // horizontal.
                double[] lens = { pts[1][0] - pts[0][0], span, hg.W, span, pts[5][0] - pts[4][0] };
                string sig = I(hg.D) + "|" + string.Join(",", lens.Select(v => I(v)));
                Bar runBar;
                if (vbMap.TryGetValue(sig, out runBar)) runBar.N += hg.N;
                else {
                    runBar = Calc.Bar("vb" + res.Bars.Count, "Thép vai bò", hg.D, "Vb", lens, hg.N, Calc.LabN(hg.N, hg.D));
                    res.Bars.Add(runBar); vbMap[sig] = runBar; vMap[runBar] = hg.X;
                }
                res.At["vb" + hg.I] = runBar;
            }
            // thép giá: chỉ ở các nhịp đủ cao (kcGiaH)
            double giaH = Ctx.G("kcGiaH");
            // giaH <= 0 makes every span qualify, both here and in giaHit.
            var giaSp = GiaSpans(g, giaH);
            Func<int, bool> giaHit = i => giaH <= 0 || g.Hi(i) >= giaH - 0.5;
            // Hanger-holding hooks need a positive pitch daiGia and at least one qualifying span.
            if (p["nGia"] > 0 && p.TryGetValue("daiGia", out var daiGia) && daiGia > 0 && giaSp.Count > 0) {
                // đai móc giữ thép giá theo bước daiGia, mỗi móc ôm 2 thanh
                int legN = (int)Math.Ceiling(p["nGia"] / 2);
                // Each hook holds two bars, so nGia = 5 needs 3 hooks per row.
                int legs = 0;
                // Rows per span are floor((Ln − 100) / daiGia) + 1. For example, Ln 5000 with
                // daiGia 500 gives 10.
                for (int gi = 0; gi < g.N; gi++) if (giaHit(gi))
                    legs += (int)Math.Floor(Math.Max(0, g.Ln(gi) - 100) / daiGia + 1e-6) + 1;
                // Cantilevers count from the column face with an 80 mm allowance.
                if (g.CantL && giaHit(0)) legs += (int)Math.Floor(Math.Max(0, g.cL - g.CL[0] - 80) / daiGia + 1e-6) + 1;
                if (g.CantR && giaHit(g.N - 1)) legs += (int)Math.Floor(Math.Max(0, g.cR - g.CR[g.N] - 80) / daiGia + 1e-6) + 1;
                // Hook length is the beam width minus both covers; the count is rows times hooks
                // per row.
                res.Bars.Add(Calc.Bar("tg", "Thép đai móc giữ thép giá", p["dd"], "S", new[] { g.b - 2 * cv }, legs * legN,
                    "Ø" + I(p["dd"]) + "a" + I(daiGia)));
            }
            // gom thép giá theo chiều dài dải nhịp
            if (p["nGia"] > 0 && giaH > 0) {
                // With a height limit, hanger bars run only over qualifying span runs and are
                // grouped by rounded length.
                var giaMap = new Dictionary<double, Bar>();
                foreach (var sp in giaSp) {
                    // Runs start at the beam inset or 60 inside the far face of the first support,
                    // and end the same way at the last support.
                    double a1 = sp[0] == 0 ? g.xs + g.EndIn(true, 0) : g.Ax[sp[0]] - g.CL[sp[0]] + 60;
                    double b1 = sp[1] == g.N - 1 ? g.xe - g.EndIn(false, 0) : g.Ax[sp[1] + 1] + g.CR[sp[1] + 1] - 60;
                    // Rounded length is the grouping key; keys are gi, then gi1, gi2 and so on by
                    // count.
                    var key = I(b1 - a1);
                    Bar runBar;
                    if (giaMap.TryGetValue(key, out runBar)) runBar.N += (int)Math.Round(p["nGia"]);
                    else {
                        runBar = Calc.Bar(giaMap.Count == 0 ? "gi" : "gi" + giaMap.Count, "Thép giá", p["dGia"], "I", new[] { b1 - a1 }, p["nGia"], Calc.LabN(p["nGia"], p["dGia"]));
                        res.Bars.Add(runBar); giaMap[key] = runBar;
                    }
                    AddRun(res, runBar, "gi", 3, true, true, p["dGia"], p["nGia"], a1, b1, 0, 0);
                }
            } else if (p["nGia"] > 0) { // thép giá chạy suốt
                // Without a height limit, the hanger bar runs the full top-bar length.
                res.Bars.Add(Calc.Bar("gi", "Thép giá", p["dGia"], "I", new[] { Ltop }, p["nGia"], Calc.LabN(p["nGia"], p["dGia"])));
                AddRun(res, Last(res), "gi", 3, true, true, p["dGia"], p["nGia"], g.xs + g.EndIn(true, 0), g.xe - g.EndIn(false, 0), 0, 0);
            }
            // thép đai — gom theo chiều cao tại vị trí đai
            var stH = new SortedDictionary<double, int>(); // chiều cao → số đai
            // The earliest x for each height is kept for sequential marking when the beam has
            // lowered tops.
            var stX = new Dictionary<double, double>();    // chiều cao → toạ độ đai sớm nhất
            // Adds n stirrups at height hh.
            Action<double, int> addSt = (hh, n) => { int v0; stH.TryGetValue(hh, out v0); stH[hh] = v0 + n; };
            Action<int, IEnumerable<double>> addFrom = (i, xs0) => {
                var xs = xs0.ToList();
                // A span without stirrups still registers its height, with a count of 0.
                if (xs.Count == 0) addSt(g.Hi(i), 0); // nhịp không có đai vẫn ghi chiều cao
                foreach (double x in xs) {
                    // The stirrup height at x is the span height minus the drop Dz(x), so stirrups
                    // under lowered-top segments form their own group.
                    double hi = g.Hi(i) - g.Dz(x); addSt(hi, 1);
                    double xv; if (!stX.TryGetValue(hi, out xv) || x < xv) stX[hi] = x;
                }
            };
            // Cantilevers use uniform s1 spacing and take the end span's height.
            for (int i = 0; i < g.N; i++) addFrom(i, Stirrups(g, p, i));
            if (g.CantL) addFrom(0, Stirrups(g.xs, -g.CL[0], p["s1"], p["s1"], true));
            if (g.CantR) addFrom(g.N - 1, Stirrups(g.Total + g.CR[g.N], g.xe, p["s1"], p["s1"], true));
            // The label shows the diameter with the support and mid-span spacings.
            string stm = "Ø" + I(p["dd"]) + "a" + I(p["s1"]) + "/a" + I(p["s2"]);
            // With a single height, names and descriptions carry no height suffix.
            bool sh1 = stH.Count == 1;
            var fromOf = new Dictionary<Bar, double>();
            // The SortedDictionary lists heights in ascending order, so bars are added from lowest
            // to highest.
            foreach (var kv in stH) {
                string hs = sh1 ? "" : " (h=" + I(kv.Key) + ")";
                // nh == 1 gives single-leg "S" stirrups of height h − cover − CT; otherwise closed
                // "O" stirrups of width b − 2·cover.
                if ((int)p["nh"] == 1)
                    res.Bars.Add(Calc.Bar(sh1 ? "st" : "st" + I(kv.Key), "Thép đai dầm (1 nhánh)" + hs, p["dd"], "S", new[] { kv.Key - cv - g.CT }, kv.Value, stm));
                else
                    res.Bars.Add(Calc.Bar(sh1 ? "st" : "st" + I(kv.Key), "Thép đai dầm" + hs, p["dd"], "O", new[] { g.b - 2 * cv, kv.Key - cv - g.CT }, kv.Value, stm));
                // Spans whose height matches (within 0.5) point to this stirrup; "sth{h}" indexes
                // it by height.
                for (int i = 0; i < g.N; i++) if (Math.Abs(g.Hi(i) - kv.Key) < .5) res.At["st" + i] = res.Bars[res.Bars.Count - 1];
                res.At["sth" + I(kv.Key)] = res.Bars[res.Bars.Count - 1];
                if (stX.TryGetValue(kv.Key, out var sxm)) fromOf[res.Bars[res.Bars.Count - 1]] = sxm;
                // Four-leg stirrups add an inner closed stirrup, a third of the inner width plus
                // dTop, in the same count.
                if ((int)p["nh"] == 4) // đai 4 nhánh: thêm đai trong
                    res.Bars.Add(Calc.Bar(sh1 ? "st2" : "st2" + I(kv.Key), "Thép đai trong" + hs, p["dd"], "O",
                        new[] { (g.b - 2 * cv) / 3 + p["dTop"], kv.Key - cv - g.CT }, kv.Value, stm));
            }
            // đai gia cường tại vị trí dầm phụ gác lên
            var gcLs = GcPos(p, g);
            // Reinforcing stirrups are grouped by height in the same way as ordinary stirrups,
            // labelled with the GcStep pitch.
            if (gcLs.Count > 0) {
                var gh = new SortedDictionary<double, int>();
                var gx = new Dictionary<double, double>();
                foreach (var q in gcLs) {
                    // q[1] holds the span index and q[0] the x position.
                    double hh = g.Hi((int)q[1]) - g.Dz(q[0]);
                    if (!gx.TryGetValue(hh, out var xv) || q[0] < xv) gx[hh] = q[0];
                    gh.TryGetValue(hh, out var v0); gh[hh] = v0 + 1;
                }
                string stg = "Ø" + I(p["dd"]) + "a" + I(GcStep(p["dd"]));
                foreach (var kv in gh) {
                    string nm = gh.Count == 1 ? "dg" : "dg" + I(kv.Key);
                    string hs = gh.Count == 1 ? "" : " (h=" + I(kv.Key) + ")";
                    if ((int)p["nh"] == 1)
                        res.Bars.Add(Calc.Bar(nm, "Thép đai gia cường (1 nhánh)" + hs, p["dd"], "S", new[] { kv.Key - cv - g.CT }, kv.Value, stg));
                    else
                        res.Bars.Add(Calc.Bar(nm, "Thép đai gia cường" + hs, p["dd"], "O", new[] { g.b - 2 * cv, kv.Key - cv - g.CT }, kv.Value, stg));
                    for (int i = 0; i < g.N; i++) if (Math.Abs(g.Hi(i) - kv.Key) < .5) res.At["dg" + i] = res.Bars[res.Bars.Count - 1];
                    res.At["dgh" + I(kv.Key)] = res.Bars[res.Bars.Count - 1];
                    // The earliest x is always recorded here, but it affects marking only when Run
                    // passes fromOf on.
                    fromOf[res.Bars[res.Bars.Count - 1]] = gx[kv.Key];
                }
            }
            // khối lượng bê tông và ván khuôn — gom chiều dài thông thủy theo chiều cao dầm
            var lnByH = new SortedDictionary<double, double>();
            // Clear lengths are summed per beam height, in mm.
            Action<double, double> addL = (hh, l) => { double v0; lnByH.TryGetValue(hh, out v0); lnByH[hh] = v0 + l; };
            for (int i = 0; i < g.N; i++) addL(g.Hi(i), g.Ln(i));
            // Cantilever lengths run from the column face to the cantilever end.
            if (g.CantL) addL(g.Hi(0), g.cL - g.CL[0]);
            if (g.CantR) addL(g.Hi(g.N - 1), g.cR - g.CR[g.N]);
            // The total soffit length for the bottom formwork.
            double zW = lnByH.Values.Sum(); // tổng chiều dài đáy dầm
            foreach (var kv in lnByH) {
                // Concrete height excludes the slab thickness hs. Dims are in metres: length,
                // width, height.
                double actual = kv.Key - g.hs;
                res.Parts.Add(new Part { Code = "BTD", Name = "Dầm " + I(g.b) + "x" + I(kv.Key) + (g.hs > 0 ? " (trừ sàn " + I(g.hs) + ")" : "") + ", dài thông thủy",
                    Dims = new double?[] { kv.Value / 1000, g.b / 1000, actual / 1000 } });
                // ván khuôn: dầm biên — thành trong tới đáy sàn, thành ngoài cao đủ h; dầm trong — 2 thành tới đáy sàn
                if (g.Edge) {
                    // Edge beams: the inner side stops at the slab soffit, while the outer side is
                    // the full beam height.
                    res.Parts.Add(new Part { Code = "VKD", Name = "Thành trong dầm biên h=" + I(kv.Key) + " (dưới sàn)",
                        Dims = new double?[] { kv.Value / 1000, null, actual / 1000 } });
                    res.Parts.Add(new Part { Code = "VKD", Name = "Thành ngoài dầm biên h=" + I(kv.Key) + " (cao đủ h)",
                        Dims = new double?[] { kv.Value / 1000, null, kv.Key / 1000 } });
                } else res.Parts.Add(new Part { Code = "VKD", Name = "Thành dầm h=" + I(kv.Key) + " (2 bên)",
                    Dims = new double?[] { 2 * kv.Value / 1000, null, actual / 1000 } });
            }
            // A single soffit entry covers every height.
            res.Parts.Add(new Part { Code = "VKD", Name = "Đáy dầm", Dims = new double?[] { zW / 1000, g.b / 1000, null } });
            // End faces of cantilevers are given as an area in m², height times width.
            if (g.CantL || g.CantR)
                res.Parts.Add(new Part { Code = "VKD", Name = "Đầu công xôn", V = ((g.CantL ? g.Hi(0) : 0) + (g.CantR ? g.Hi(g.N-1) : 0)) * g.b / 1e6 });
            // trừ phần đỉnh dầm hạ
            foreach (double[] hd in g.Hd) {
                // Each lowered-top entry is [start, end, drop]. ov sums its overlap with every
                // span's clear length and with the cantilever parts.
                double ov = 0;
                for (int i = 0; i < g.N; i++) ov += Math.Max(0, Math.Min(hd[1], g.FaceR(i)) - Math.Max(hd[0], g.FaceL(i)));
                if (g.CantL) ov += Math.Max(0, Math.Min(hd[1], g.Ax[0] - g.CL[0]) - Math.Max(hd[0], g.xs));
                if (g.CantR) ov += Math.Max(0, Math.Min(hd[1], g.xe) - Math.Max(hd[0], g.Total + g.CR[g.N]));
                // Overlaps under 1 mm are ignored.
                if (ov < 1) continue;
                // Negative lengths deduct the lowered volume and the matching side formwork.
                res.Parts.Add(new Part { Code = "BTD", Name = "Trừ đỉnh dầm hạ " + I(hd[2]) + " (dài " + I(ov) + ")",
                    Dims = new double?[] { -ov / 1000, g.b / 1000, hd[2] / 1000 } });
                // ván khuôn thành dầm đoạn đỉnh hạ cũng trừ theo
                res.Parts.Add(new Part { Code = "VKD", Name = "Trừ thành dầm đoạn đỉnh hạ " + I(hd[2]) + " (2 bên)",
                    Dims = new double?[] { -2 * ov / 1000, null, hd[2] / 1000 } });
            }
            res.Wing = g.N;
            // Laps are fixed before numbering, but only when kcMoiNoi is on and BeamLap.Mode is
            // not positive. BeamLap.Apply always runs.
            if (Ctx.G("kcMoiNoi") > 0 && BeamLap.Mode <= 0) BeamLap.FixLaps(g, res); // mối nối trước khi đánh số
            BeamLap.Apply(g, res);
            // Calc.Done produces the result that is marked and returned.
            var D = Calc.Done(res);
            // soHieuD above 0.5 switches to sequential numbers.
            if (Ctx.G("soHieuD") > 0.5) {
                // số hiệu tuần tự theo nhóm và vị trí
                MarkSeq(D, g, extras, g.HasHd ? fromOf : null, vMap);
                // Only one of the two marking paths runs; each ends with BeamLap.Expand.
                BeamLap.Expand(D); return D;
            }
            // số hiệu theo nhóm: 1x thép dưới, 2x thép trên, 3x thép giá, A, B, C… thép đai
            char botC = 'A', topC = 'A', stC = 'A';
            // Group marks: bottom bars 1, 1A…; top bars 2, 2A…; hangers 3, 3A…; stirrups A, B….
            // Keys matching none of the branches are not assigned here.
            foreach (var b in D.Bars) {
                string key = b.Key ?? "";
                // The order of checks matters: exact "d2" before the "d2…" prefix, and "gi", "bst"
                // and "bsb" before the bare "g" prefix. gi1 becomes 3A.
                if (key == "d1") b.Mark = "2";
                else if (key == "d2") b.Mark = "1";
                else if (key.StartsWith("gi")) b.Mark = key == "gi" ? "3" : "3" + (char)('A' + int.Parse(key.Substring(2)) - 1);
                else if (key.StartsWith("bst")) b.Mark = "2" + topC++;
                else if (key.StartsWith("bsb")) b.Mark = "1" + botC++;
                else if (key.StartsWith("d2") || key.StartsWith("n")) b.Mark = "1" + botC++;
                else if (key.StartsWith("g")) b.Mark = "2" + topC++;
                else if (key.StartsWith("st")) b.Mark = (stC++).ToString();
            }
            BeamLap.Expand(D);
            return D;
        }
        // số hiệu tuần tự: sắp theo nhóm thép, rồi theo toạ độ xuất hiện đầu tiên
        static void MarkSeq(Res res, BeamGeo g, List<BeamExtra> extras, Dictionary<Bar, double> fromOf = null, Dictionary<Bar, double> vbOf = null) {
            // Seeds from the earliest stirrup positions and bent-up positions when they are
            // provided.
            var xOf = new Dictionary<Bar, double>();
            if (fromOf != null) foreach (var kv in fromOf) xOf[kv.Key] = kv.Value;
            if (vbOf != null) foreach (var kv in vbOf) xOf[kv.Key] = kv.Value;
            // Other bars get x from their At keys. Keys that do not parse, such as "sth…", are
            // skipped.
            foreach (var kv in res.At) {
                double x; string k = kv.Key;
                // "bs{n}" keys map to the start A of the extra bar with index n, or 0 when none
                // matches.
                if (k.StartsWith("bs") && int.TryParse(k.Substring(2), out int ie)) {
                    var e = extras.FirstOrDefault(q => q.I == ie);
                    x = e != null ? e.A : 0;
                } else if (k.StartsWith("sup") && int.TryParse(k.Substring(3), out int si)) {
                    // A support-cap key maps to its support axis, with the index capped at N.
                    x = g.Ax[Math.Min(si, g.N)];
                } else if ((k.StartsWith("n") || k.StartsWith("bot") || k.StartsWith("st")) && int.TryParse(k.TrimStart('n', 'b', 'o', 't', 's'), out int xi)) {
                    // The prefix letters n, b, o, t and s are trimmed so that "n3", "bot3" and
                    // "st3" all give span index 3, mapped to that span's left axis.
                    x = g.Ax[Math.Min(xi, g.N)];
                } else continue;
                // giữ toạ độ nhỏ nhất của mỗi thanh
                if (!xOf.TryGetValue(kv.Value, out var cur) || x < cur) xOf[kv.Value] = x;
            }
            // Group order: bottom main 0, bottom extras and mid-span 1, top main 2, top extras and
            // caps 3, hangers and bent-up 4, stirrups and others 5, reinforcing stirrups 6 only
            // when fromOf is given, hanger hooks 7.
            Func<Bar, int> grp = b => {
                string k = b.Key ?? "";
                if (k == "d2" || k.StartsWith("d2")) return 0;
                if (k.StartsWith("bsb") || k.StartsWith("n")) return 1;
                if (k == "d1") return 2;
                if (k.StartsWith("bst") || (k.StartsWith("g") && !k.StartsWith("gi"))) return 3;
                if (k.StartsWith("gi")) return 4;
                if (k.StartsWith("vb")) return 4;
                if (k == "tg") return 7;
                // Without fromOf, "dg" bars fall into group 5 alongside ordinary stirrups.
                if (fromOf != null && k.StartsWith("dg")) return 6; // đai gia cường sau đai thường
                return 5;
            };
            int m = 1;
            // Ties within a group are broken by x, with bars without an x at 0, then by the
            // previous No.
            var ordered = res.Bars.OrderBy(b => grp(b)).ThenBy(b => { double v; return xOf.TryGetValue(b, out v) ? v : 0.0; }).ThenBy(b => b.No).ToList();
            // Mark and No are both rewritten to the new sequence.
            foreach (var b in ordered) { b.Mark = m.ToString(); b.No = m++; }
            // The bar list is replaced in the new order.
            res.Bars = ordered;
        }
    }
}
