/*
 * Builds the concrete body and the rebar polylines of a plain wall element from a parameter
 * dictionary and a set of bar results. Plain adds one box solid, then looks up bars by key and
 * turns each bar it finds into line sets: vertical bars on both faces, horizontal bars with end
 * legs, boundary-element longitudinal bars with hoops, and C-ties across the two layers. A set is
 * attached only when its bar exists and produces at least one line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    public static class KcIfcWall
    {
        static double[] P(double x, double y, double z) { return new[] { x, y, z }; }

        public static void Plain(KcElem e, Dictionary<string, double> p, Res r)
        {
            double L = p["L"], t = p["t"], H = p["H"], hd = p["hd"], a = p["a"], dv = p["dv"], dn = p["dn"];
            // The box is cut to H - hd only when hd lies strictly between 0 and H; for example,
            // H=3000 and hd=200 give 2800, while hd=0 keeps 3000.
            e.Body.Add(KcSolid.Box(-L / 2, -t / 2, L / 2, t / 2, 0, hd > 0 && hd < H ? H - hd : H));
            Func<string, Bar> bar = k => r.Bars.FirstOrDefault(x => x.Key == k);
            Action<Bar, string, string, IEnumerable<double[][]>> add = (b, role, where, lines) =>
            { if (b == null) return; var kb = new KcBars { Bar = b, Role = role, Where = where }; kb.Lines.AddRange(lines); if (kb.Lines.Count > 0) e.Bars.Add(kb); };
            // yn is the centre line of the horizontal bars inside cover a, and yv is one
            // horizontal-bar diameter further in, so the vertical bars sit inside the horizontals.
            double yn = t / 2 - a - dn / 2, yv = t / 2 - a - dn - dv / 2;
            var v = bar("v"); var n = bar("n"); var m = bar("b"); var nd = bar("bd"); var cm = bar("c");
            if (v != null)
                add(v, "MAIN", "thép đứng", BodyCalc.WallVerts(p).SelectMany(x => new[] { -yv, yv }.Select(y => new[] { P(x, y, 0), P(x, y, v.Dims.Sum()) })));
            if (n != null && n.Dims.Length >= 3)
            {
                // There are N/2 levels, each holding one bar per face; levels start at z=50 and
                // step by sn.
                List<double> zs = new List<double>(); for (int i = 0; i < n.N / 2; i++) zs.Add(50 + i * p["sn"]);
                // cp turns both end legs toward the wall centre, so the +yn face bends toward -y.
                // Dims[1] is the straight span centred on x=0.
                add(n, "MAIN", "thép ngang", zs.SelectMany(z => new[] { -yn, yn }.Select(y => { double cp = y > 0 ? -1 : 1, x0 = -n.Dims[1] / 2.0, x1 = n.Dims[1] / 2.0; return new[] { P(x0, y + cp * n.Dims[0], z), P(x0, y, z), P(x1, y, z), P(x1, y + cp * n.Dims[2], z) }; })));
            }
            if (m != null && p["bien"] > 0)
            {
                // nh is half/2 rounded up: N=10 gives half=5, with 3 bars on the +rt face and 2 on
                // -rt.
                int half = m.N / 2, nh = (half + 1) / 2, nl = half - nh; double lb = p["lb"], dbd = p["dbd"], dl = m.D;
                double rt = t / 2 - a - dbd - dl / 2; List<double[][]> comp = new List<double[][]>();
                foreach (int side in new[] { -1, 1 })
                {
                    // side mirrors the bar row to each wall end, running from inside the end cover
                    // and hoop to lb in from the end.
                    double x0 = side * (L / 2 - a - dbd - dl / 2), x1 = side * (L / 2 - lb + dbd + dl / 2);
                    foreach (double x in Calc.Range(x0, x1, nh)) comp.Add(new[] { P(x, rt, 0), P(x, rt, m.Dims.Sum()) });
                    foreach (double x in Calc.Range(x0, x1, nl)) comp.Add(new[] { P(x, -rt, 0), P(x, -rt, m.Dims.Sum()) });
                }
                add(m, "MAIN", "thép dọc cấu kiện biên", comp);
                if (nd != null && nd.Dims.Length >= 2)
                {
                    List<double[][]> hp = new List<double[][]>(); int c = nd.N / 2;
                    foreach (int side in new[] { -1, 1 })
                        for (int k = 0; k < c; k++)
                            hp.Add(KcIfc.HoopH(side * (L / 2 - a - nd.Dims[0] / 2.0), 0, 50 + k * p["sbd"], nd.Dims[0], nd.Dims[1], nd.D, m.D));
                    add(nd, "LIGATURE", "đai cấu kiện biên", hp);
                }
            }
            if (cm != null)
            {
                double dbend = Math.Max(75.0, 6 * p["dc"]);
                // The tie zone lies between boundary elements when bien>0, otherwise between
                // covers, and is clamped to 0.
                double wc = Math.Max(0, p["bien"] > 0 ? L - 2 * p["lb"] : L - 2 * a);
                double acc = p["ac"]; int nc = Calc.Cnt(wc, acc), cz = Calc.Cnt(H - 100, acc), ccc = cm.Dims[0];
                var hp = new List<double[][]>();
                foreach (double x in Calc.Range(-(nc - 1) * acc / 2, (nc - 1) * acc / 2, nc))
                    for (int i = 0; i < cz; i++)
                    { double z = 50 + i * acc + p["dn"]; hp.Add(KcIfc.Hooked(P(x, -yv, z), P(x, yv, z), P(1, 0, 0), dbend, cm.D, dv)); }
                // Only the first cm.N hooks of the grid are kept.
                add(cm, "LIGATURE", "đai C giữ hai lớp", hp.Take(cm.N));
            }
        }
    }
}
