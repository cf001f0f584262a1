/*
 * Splits beam bars longer than the stock length Lmax into overlapping pieces and rebuilds the bar
 * schedule from them. Apply and Plan read Lmax and the lap length, build preferred lap zones with
 * Zones, and get cut centres from Cuts, which runs the greedy CutsDir from each end and keeps the
 * better result. Pieces then turns the cut centres into overlapping pieces. When a run holds more
 * than one bar, a second group B is cut so its laps stay at least the stagger shift away from
 * group A's. FixLaps recounts laps and lengths per bar, and Expand turns the pieces and group
 * counts that Apply stores on each run into one schedule entry per distinct piece shape.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace TorvoLia
{
    // -------- Nối thép dầm theo TCVN 5574-2018 (chọn ở ô detD) --------
    //   0    : không cắt thanh
    //   1, 2 : cắt thanh dài hơn Lmax thành các đoạn nối chồng
    public static class BeamLap
    {
        /// <summary>
        /// The detD value is rounded to the nearest integer, so 1.4 gives mode 1 and 1.6 gives mode
        /// 2.
        /// </summary>
        public static int Mode { get { return (int)Math.Round(Ctx.G("detD")); } }
        public static bool Show(Res r)
        {
            // Lap details are shown always in mode 2 and only when some run was split in mode 1.
            // Other modes, a null result or no runs give false.
            if (r == null || r.Runs.Count == 0) return false;
            int m = Mode;
            if (m == 2) return true;
            if (m == 1) return r.Runs.Any(q => q.Split);
            return false;
        }

        // Miền nối ưu tiên cho 1 thanh:
        //   thép trên : giữa nhịp -> [mép trái + L/4 , mép phải - L/4]
        //   thép dưới : quanh gối, L/4 về mỗi phía mép gối
        public static List<double[]> Zones(BeamGeo g, bool top)
        {
            // Each span with a positive clear length L adds zones, and spans with L ≤ 0 are
            // skipped. For top bars the zone is the middle half of the span, so L = 6000 gives
            // [FaceL + 1500, FaceR − 1500].
            var z = new List<double[]>();
            for (int i = 0; i < g.N; i++)
            {
                double L = g.Ln(i);
                if (L <= 0) continue;
                if (top) { z.Add(new[] { g.FaceL(i) + L / 4, g.FaceR(i) - L / 4 }); continue; }
                // For bottom bars the first span also gets a zone from its left face to L/4 inside
                // the span.
                if (i == 0) z.Add(new[] { g.FaceL(0), g.FaceL(0) + L / 4 });
                // A support between two spans gets one zone reaching L/4 back into span i and a
                // quarter of the next span forward. If the next span has no length and i is not
                // last, that support gets no zone.
                if (i + 1 < g.N && g.Ln(i + 1) > 0)
                    z.Add(new[] { g.FaceR(i) - L / 4, g.FaceL(i + 1) + g.Ln(i + 1) / 4 });
                else if (i == g.N - 1)
                    z.Add(new[] { g.FaceR(i) - L / 4, g.FaceR(i) });
            }
            return z;
        }
        /// <summary>
        /// Checks whether the open interval (a, b) overlaps any of the N+1 column widths, each
        /// running from Ax[i] − CL[i] to Ax[i] + CR[i]. Only touching an edge does not count.
        /// </summary>
        static bool InCol(BeamGeo g, double a, double b)
        {
            for (int i = 0; i <= g.N; i++)
                if (b > g.Ax[i] - g.CL[i] && a < g.Ax[i] + g.CR[i]) return true;
            return false;
        }

        // Cắt một thanh trên x∈[X1,X2]; thử cắt từ cả hai đầu, chọn phương
        // án có ít mối nằm ngoài miền ưu tiên hơn, rồi ít mối hơn.
        static List<double> Cuts(BeamRun ru, BeamGeo g, List<double[]> zones,
            double lmax, List<double> avoid, double shift, List<bool> outs)
        {
            var flagsF = new List<bool>();
            var asc = CutsDir(ru.X1, ru.X2, ru.LegL, ru.LegR, ru.Lap, zones,
                lmax, avoid, shift, (a, b) => InCol(g, a, b), flagsF);
            var flagsR = new List<bool>();
            // The reverse pass negates every coordinate so CutsDir can still scan upward. It swaps
            // the bounds and legs, negates each zone with its ends swapped, negates the avoid
            // points and hands the column test the mirrored interval.
            var desc = CutsDir(-ru.X2, -ru.X1, ru.LegR, ru.LegL, ru.Lap,
                zones.Select(z => new[] { -z[1], -z[0] }).ToList(), lmax,
                avoid.Select(v => -v).ToList(), shift, (a, b) => InCol(g, -b, -a),
                flagsR);
            // Negating and reversing puts the cuts back in ascending real order, and the flags are
            // reversed to stay aligned with them.
            desc = desc.Select(c => -c).Reverse().ToList(); flagsR.Reverse();
            int oA = flagsF.Count(o => o), oB = flagsR.Count(o => o);
            // The reverse result wins only with strictly fewer out-of-zone laps, or an equal count
            // and fewer cuts; otherwise the forward result is kept.
            bool useR = oB < oA || (oB == oA && desc.Count < asc.Count);
            outs.AddRange(useR ? flagsR : flagsF);
            return useR ? desc : asc;
        }
        static List<double> CutsDir(double x1, double x2,
            double legL, double legR, double lap, List<double[]> zones, double lmax,
            List<double> avoid, double shift, Func<double, double, bool> inCol,
            List<bool> outs)
        {
            var cuts = new List<double>();
            double start = x1;
            for (int guard = 0; guard < 60; guard++)
            {
                // The left leg counts against the stock length only for the first piece.
                double carry = cuts.Count == 0 ? legL : 0;
                // Stops once the remainder, rounded up to 10, plus the right leg and carry fits in
                // lmax + 0.5. For example, remainder 11000, legR 200 and carry 300 give 11500, so
                // no further cut is made.
                if (Up10(x2 - start) + legR + carry <= lmax + 0.5) break;
                // The farthest lap centre that keeps the piece from start to centre + lap/2, plus
                // carry, 10 below lmax. With start 0, lmax 11700, carry 300 and lap 600 this is
                // 11090.
                double latest = start + lmax - carry - lap / 2 - 10;
                // This lower bound puts the next start at least 1000 past the current one, so
                // every step advances.
                double floor = start + lap / 2 + 1000;
                // A centre qualifies only if it is at least shift − 0.5 from every avoided centre
                // (group A's laps when cutting group B) and its lap ends at least 300 before the
                // bar end.
                Func<double, bool> ok = c => avoid.All(v => Math.Abs(v - c) >= shift - 0.5)
                                             && c + lap / 2 <= x2 - 300;
                double best = double.NaN;
                bool forced = false;
                // lượt 1: cả mối nằm trong miền; lượt 2: chỉ tâm mối nằm
                // trong miền (tính là mối ngoài miền)
                for (int pass = 0; pass < 2 && double.IsNaN(best); pass++)
                    foreach (var z in zones)
                    {
                        double za = pass == 0 ? lap / 2 : 0;
                        // Each zone is scanned on a 10 grid, downward from its top end capped at
                        // latest. On pass 0 the scan is held half a lap inside both zone ends.
                        double hi = Math.Min(z[1] - za, latest);
                        for (double c = Math.Max(z[0] + za, floor),
                             v = Math.Floor(hi / 10) * 10; v >= c; v -= 10)
                            if (ok(v))
                            {
                                // The first hit in a zone is that zone's highest value. It
                                // replaces best only if higher, so over all zones the farthest
                                // centre wins.
                                if (!double.IsNaN(best) && v <= best) break;
                                best = v; break;
                            }
                        // A centre found only on the second pass is flagged as out of zone.
                        if (pass > 0 && !double.IsNaN(best)) forced = true;
                    }
                if (double.IsNaN(best))
                {
                    // ngoài mọi miền: cắt xa nhất có thể, mối không nằm trong cột
                    forced = true;
                    for (double v = Math.Floor(latest / 10) * 10; v >= floor; v -= 10)
                        if (ok(v) && !inCol(v - lap / 2, v + lap / 2)) { best = v; break; }
                }
                // This fallback ignores columns. The last one takes latest on the 10 grid
                // regardless of every rule, so each step adds exactly one cut.
                if (double.IsNaN(best))
                    for (double v = Math.Floor(latest / 10) * 10; v >= floor; v -= 10)
                        if (ok(v)) { best = v; break; }
                if (double.IsNaN(best)) best = Math.Floor(latest / 10) * 10;
                cuts.Add(best); outs.Add(forced);
                start = best - lap / 2;
            }
            return cuts;
        }
        /// <summary>
        /// Each piece ends lap/2 past its cut centre and the next begins lap/2 before it, so
        /// neighbours overlap by a full lap. Only the first piece keeps the left leg, only the last
        /// keeps the right leg, and the last is never flagged.
        /// </summary>
        static List<BeamPiece> Pieces(BeamRun ru, List<double> cuts, List<bool> outs)
        {
            var ps = new List<BeamPiece>();
            double s = ru.X1;
            for (int i = 0; i <= cuts.Count; i++)
            {
                double e = i < cuts.Count ? cuts[i] + ru.Lap / 2 : ru.X2;
                ps.Add(new BeamPiece { X0 = s, X1 = e,
                    H0 = i == 0 ? ru.LegL : 0, H1 = i == cuts.Count ? ru.LegR : 0,
                    Out = i < cuts.Count && outs[i] });
                if (i < cuts.Count) s = cuts[i] - ru.Lap / 2;
            }
            return ps;
        }
        /// <summary>
        /// Rounds up to a multiple of 10. The 1e-9 keeps exact multiples from being pushed up by
        /// float error, so 1230 stays 1230 and 1230.4 becomes 1240.
        /// </summary>
        static double Up10(double v) { return Math.Ceiling(v / 10 - 1e-9) * 10; }

        // Hình dạng đoạn sau khi cắt: [hai đầu uốn], [một đầu], [thẳng]
        public static string Shape(BeamPiece q, bool top, out double[] dims)
        {
            // The straight length is rounded up to 10. A top bar with both legs gets "Un" rather
            // than "U", and with one leg the dims carry the larger leg.
            double L = Up10(q.X1 - q.X0);
            if (q.H0 > 0 && q.H1 > 0) { dims = new[] { q.H0, L, q.H1 }; return top ? "Un" : "U"; }
            if (q.H0 > 0 || q.H1 > 0) { dims = new[] { L, Math.Max(q.H0, q.H1) }; return "L"; }
            dims = new[] { L }; return "I";
        }

        // Cắt các thanh dài hơn Lmax; khi N > 1 chia hai nhóm A/B có mối so le
        public static void Apply(BeamGeo g, Res r)
        {
            if (Mode <= 0) return;
            double lmax = Ctx.G("Lmax");
            // An Lmax below 1000 is treated as unset and 11700 is used; Plan and FixLaps apply the
            // same rule.
            if (lmax < 1000) lmax = 11700;
            foreach (var ru in r.Runs)
            {
                // Each run is first reset to one uncut piece holding all N bars in group A, so
                // runs that need no cut still have a piece list.
                ru.NA = ru.N; ru.NB = 0;
                ru.PA = new List<BeamPiece> { new BeamPiece { X0 = ru.X1, X1 = ru.X2,
                    H0 = ru.LegL, H1 = ru.LegR } };
                // Top bars outside band 3 on beams with HasHd lose the rounded-up KinkExtra from
                // the cap, because kinks add length beyond the X range.
                bool padded = ru.Top && ru.Band != 3 && g.HasHd;
                double capL = padded ? lmax - Math.Ceiling(g.KinkExtra(ru.X1, ru.X2)) : lmax;
                if (!ru.CanSplit || ru.Bar == null || ru.Dev <= capL + 0.5) continue;
                ru.Lap = Tcvn.Lap(ru.D, 0, null);
                var zones = Zones(g, ru.Top); double sh = Tcvn.StaggerShift(ru.Lap);
                var of = new List<bool>();
                ru.CA = Cuts(ru, g, zones, capL, new List<double>(), sh, of);
                if (ru.CA.Count == 0) continue;
                ru.PA = Pieces(ru, ru.CA, of);
                // Group B avoids group A's centres by the stagger shift. A gets ceil(N/2) bars and
                // B gets floor(N/2), so 5 bars become 3 and 2.
                if (ru.N > 1)
                {
                    var ob = new List<bool>();
                    ru.CB = Cuts(ru, g, zones, capL, ru.CA, sh, ob);
                    ru.PB = Pieces(ru, ru.CB, ob);
                    ru.NA = (ru.N + 1) / 2; ru.NB = ru.N / 2;
                }
            }
            // Kinks are assigned after all cutting, and each piece receives only those within its
            // own X0..X1.
            if (!g.HasHd) return;
            // thép trên: gán các điểm gãy cho từng đoạn
            foreach (var ru in r.Runs)
            {
                if (!ru.Top || ru.Band == 3) continue;
                foreach (var q in ru.PA.Concat(ru.PB)) q.K = g.Kinks(q.X0, q.X1);
            }
        }

        // Tính miền / cắt cho MỘT thanh; trả true nếu có cắt
        public static bool Plan(BeamGeo g, BeamRun ru,
            out List<double> ca, out List<double> cb, out double lap)
        {
            // Repeats Apply's tests and cutting on a copy of the run, so nothing is stored on it.
            // Unlike Apply it ignores Mode and requires N > 0, and with no cut it returns empty
            // lists and a zero lap.
            ca = new List<double>(); cb = new List<double>(); lap = 0;
            if (!ru.CanSplit || ru.Bar == null || ru.N <= 0) return false;
            double lmax = Ctx.G("Lmax"); if (lmax < 1000) lmax = 11700;
            bool padded = ru.Top && ru.Band != 3 && g.HasHd;
            double capL = padded ? lmax - Math.Ceiling(g.KinkExtra(ru.X1, ru.X2)) : lmax;
            if (ru.Dev <= capL + 0.5) return false;
            var ru2 = new BeamRun { Key = ru.Key, Bar = ru.Bar, Band = ru.Band, Top = ru.Top,
                CanSplit = true, D = ru.D, N = ru.N, X1 = ru.X1, X2 = ru.X2,
                LegL = ru.LegL, LegR = ru.LegR, Lap = Tcvn.Lap(ru.D, 0, null) };
            var zones = Zones(g, ru2.Top); double sh = Tcvn.StaggerShift(ru2.Lap);
            ca = Cuts(ru2, g, zones, capL, new List<double>(), sh, new List<bool>());
            if (ca.Count > 0 && ru2.N > 1) cb = Cuts(ru2, g, zones, capL, ca, sh, new List<bool>());
            lap = ru2.Lap;
            return ca.Count > 0;
        }
        // Tính lại số mối nối và chiều dài từng thanh: lấy số mối lớn nhất
        // của các nhánh cắt, hoặc ceil((L-d)/(Lmax-d))-1 khi thanh dài hơn Lmax.
        public static void FixLaps(BeamGeo g, Res r)
        {
            double lmax = Ctx.G("Lmax"); if (lmax < 1000) lmax = 11700;
            foreach (var b in r.Bars)
            {
                // Bars of type O or S, and bars with no laps counted, keep their values.
                if (b.Type == "O" || b.Type == "S" || b.Nl <= 0) continue;
                double d = Tcvn.Lap(b.D, 0, null);
                // L is the bar length with its current Nl laps taken out.
                double L = b.Len - b.Nl * d;
                int nl = 0;
                foreach (var ru in r.Runs.Where(q => q.Bar == b))
                    if (Plan(g, ru, out var ca, out var cb, out double lp))
                        nl = Math.Max(nl, Math.Max(ca.Count, cb.Count));
                // When L exceeds lmax the formula gives a lower bound. With L 25000, lmax 11700
                // and d 600 it is ceil(24400 / 11100) − 1 = 2 laps, and the new length is 25000 +
                // 2 × 600 = 26200.
                if (L > lmax + 0.5 && lmax - d > 1)
                    nl = Math.Max(nl, (int)Math.Ceiling((L - d) / (lmax - d) - 1e-9) - 1);
                b.Nl = nl; b.Len = (int)Math.Round(L + nl * d);
            }
        }

        // Tách mỗi thanh đã cắt thành các đoạn a, b, c...; đoạn cùng hình
        // dạng được gộp chung, sau đó đánh số lại và tính lại khối lượng
        public static void Expand(Res res)
        {
            if (!res.Runs.Any(q => q.Split)) return;
            var es = new List<Bar>();
            foreach (var b in res.Bars)
            {
                // Bars with no split run are carried over unchanged.
                var rs = res.Runs.Where(q => q.Split && q.Bar == b).ToList();
                if (rs.Count == 0) { es.Add(b); continue; }
                var ps = new List<Tuple<BeamPiece, int, int, bool>>();
                foreach (var ru in rs)
                {
                    // Each piece is paired with its group's bar count, its group index (0 for A, 1
                    // for B) and the top flag.
                    if (ru.NA > 0) ps.AddRange(ru.PA.Select(q => Tuple.Create(q, ru.NA, 0, ru.Top)));
                    if (ru.NB > 0) ps.AddRange(ru.PB.Select(q => Tuple.Create(q, ru.NB, 1, ru.Top)));
                }
                var dict = new Dictionary<string, Bar>(); char mk = 'a'; var keep = new List<Bar>();
                // Sorting by rounded start, with A before B, makes the letters a, b, c follow the
                // pieces along the beam.
                foreach (var it in ps.OrderBy(t => Math.Round(t.Item1.X0)).ThenBy(t => t.Item3))
                {
                    var q = it.Item1; double[] dims;
                    string sh = Shape(q, it.Item4, out dims);
                    // Pieces with equal shape, dims and kinks share one key, so they merge into
                    // one entry whose count sums their group counts.
                    string key = sh + "|" + string.Join(",", dims.Select(v => Calc.I(v)))
                        + (q.K != null && q.K.Count > 0
                        ? "|k" + string.Join(",", q.K.Select(k => Calc.I(k[0]) + "/" + Calc.I(k[1]) + "/" + Calc.I(k[2]))) : "");
                    if (!dict.TryGetValue(key, out var nb))
                    {
                        nb = Calc.Bar(b.Key + "#" + mk, b.Name + " - đoạn " + mk, b.D, sh, dims, 0, b.Lab);
                        nb.Mark = b.Mk + mk; mk++; dict[key] = nb; keep.Add(nb);
                        if (q.K != null && q.K.Count > 0)
                        {
                            nb.Kinks = q.K; nb.KinkR = q.H1 > 0 && q.H0 <= 0;
                            // Each kink k adds sqrt(k[1]² + k[2]²) − k[1] to the length; for
                            // example, 300 and 400 add 200.
                            nb.Len += (int)Math.Round(q.K.Sum(k => Math.Sqrt(k[1] * k[1] + k[2] * k[2]) - k[1]));
                        }
                    }
                    nb.N += it.Item2; q.Bar = nb;
                }
                // Labels are set only after all counts for this bar are summed.
                foreach (var nb in keep) nb.Lab = Calc.LabN(nb.N, nb.D);
                es.AddRange(keep);
            }
            // All entries are renumbered from 1 in order, and the total weight is recomputed from
            // KgPer.
            for (int i = 0; i < es.Count; i++) es[i].No = i + 1;
            res.Bars = es; res.Kg = es.Sum(b => b.KgPer);
        }
    }
}
