/*
 * Builds the storey-by-storey model of a rectangular column. Each storey becomes its own element:
 * a box body plus groups of polyline bars, and bar heights are kept relative to that storey's
 * base. Build records the section size in thread-static fields and then takes one of two paths.
 * Shop follows a storey list, looks up bars by storey, group and kind, and adds starter bars,
 * cranked bars and ties. Plain repeats runs of equal storeys and staggers alternate bars around
 * the perimeter. Both paths send every polyline through Put, which picks the owning storey and
 * merges identical bars into one group.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia {
    /// <summary>Cột BT — một file, mỗi tầng một cấu kiện với cốt thép của riêng nó.</summary>
    public static class KcIfcCol {
        /// <summary>
        /// One storey: Z0 is its base in column coordinates, H its height, and E the element that
        /// receives its body and bar groups.
        /// </summary>
        public class Seg { public double Z0, H; public string Label; public KcElem E; }
        /// <summary>
        /// Section width and depth, set by Build and read by Vert through Leg, so Vert gives
        /// correct legs only after Build has run on the same thread.
        /// </summary>
        [ThreadStatic] static double CB, CH;

        static double[] P(double x, double y, double z) { return new[] { x, y, z }; }

        /// Hướng vào trong theo mặt của vị trí thanh.
        static double[] In(ColShop.Pos q) {
            if (q.Face < 0) return new[] { 1.0, 0 };
            if (q.Face > 0) return new[] { -1.0, 0 };
            return q.Row == 0 ? new[] { 0.0, -1 } : new[] { 0.0, 1 };
        }
        /// Hướng chân thép: theo cạnh dài.
        static double[] Leg(ColShop.Pos q, double b, double h) {
            return b >= h ? new[] { q.X > 1 ? -1.0 : 1.0, 0.0 }
                          : new[] { 0.0, q.Y > 1 ? -1.0 : 1.0 };
        }

        /// <summary>Polyline trục của một thanh thép dọc tại vị trí q.</summary>
        static double[][] Vert(ColShop.Pos q, double zb, double crank, double rest,
                               double off, double foot, double top) {
            var fc = In(q); var lg = Leg(q, CB, CH);
            var L = new List<double[]>();
            double x = q.X, y = q.Y;
            if (foot > 0) L.Add(P(x + lg[0] * foot, y + lg[1] * foot, zb));
            if (crank > 0 && off > 0.5) {
                double x1 = x + fc[0] * off, y1 = y + fc[1] * off;
                double drop = off * Math.Sqrt(100.0 + 1.0);
                L.Add(P(x1, y1, zb));
                L.Add(P(x1, y1, zb + crank));
                L.Add(P(x, y, zb + crank + 10.0 * off));
                L.Add(P(x, y, zb + crank + 10.0 * off + Math.Max(0, rest - drop)));
            } else {
                L.Add(P(x, y, zb));
                L.Add(P(x, y, zb + crank + rest));
            }
            if (top > 0) { var z = L[L.Count - 1];
                L.Add(P(z[0] + lg[0] * top, z[1] + lg[1] * top, z[2])); }
            return L.ToArray();
        }

        public static List<Seg> Build(Func<string, KcElem> mk, Dictionary<string, double> p,
                                      Res r, double b, double h) {
            CB = b; CH = h;
            return ColShop.On(p) ? Shop(mk, p, r, b, h) : Plain(mk, p, r, b, h);
        }

        static List<Seg> Segs(Func<string, KcElem> mk,
                              IEnumerable<Tuple<double, double, string>> zs, double b, double h) {
            var R = new List<Seg>();
            foreach (var t in zs) {
                var e = mk(t.Item3);
                e.Body.Add(KcSolid.Box(-b / 2, -h / 2, b / 2, h / 2, 0, t.Item2));
                R.Add(new Seg { Z0 = t.Item1, H = t.Item2, Label = t.Item3, E = e });
            }
            return R;
        }

        static void Put(List<Seg> segs, Bar bar, string role, string where,
                        double[][] line, Dictionary<string, KcBars> sets) {
            if (bar == null) return;
            double z0 = line.Min(q => q[2]);
            int t = 0;
            for (int i = 0; i < segs.Count; i++) if (z0 >= segs[i].Z0 - 1) t = i;
            var s = segs[t];
            // Lines with the same storey, bar key, mark and location text share one KcBars group,
            // and only a new group is attached to the element.
            var k = t + "|" + bar.Key + "|" + bar.Mk + "|" + where;
            KcBars set;
            if (!sets.TryGetValue(k, out set)) {
                set = new KcBars { Bar = bar, Role = role, Where = where };
                sets[k] = set; s.E.Bars.Add(set);
            }
            // Coordinates are shifted so that z is measured from the owning storey's base.
            set.Lines.Add(line.Select(q => P(q[0], q[1], q[2] - s.Z0)).ToArray());
        }

        static List<Seg> Shop(Func<string, KcElem> mk, Dictionary<string, double> p,
                              Res r, double b, double h) {
            // Storeys from ColShop; with none, no element is created.
            var sts = ColShop.Storeys(p);
            if (sts.Count == 0) return new List<Seg>();
            var segs = Segs(mk, sts.Select(s => Tuple.Create(s.Z0, s.H, s.Name)), b, h);
            var sets = new Dictionary<string, KcBars>();
            double bt = p["a"], dd = p["dd"], hd = p["hd"];
            int typ = (int)V(p, "chan");
            bool hasTop = p["top"] > 0;
            double hdc = V(p, "hdChan") > 0 ? p["hdChan"] : hd;
            double cTop = V(p, "cTop", 70);
            var hasCh = new HashSet<int>();
            for (int i = 0; i < (int)V(p, "chN"); i++) hasCh.Add((int)V(p, "ch" + i));
            Func<string, Bar> At = k => { Bar x; return r.At.TryGetValue(k, out x) ? x : null; };
            // Looks up the key for storey k, group g and kind; when that key is missing it falls
            // back to group 0 of the same storey and kind.
            Func<int, int, int, Bar> use = (k, g, kind) => {
                var b0 = At("c" + k + "g" + g + "t" + kind);
                return b0 ?? At("c" + k + "g0t" + kind);
            };

            // Thép chờ trong dầm đỡ: sâu (h_dầm − 70) từ mặt trên dầm.
            if (typ == 1) foreach (var q in ColShop.Layout(p, sts[0].DPrev)) {
                // Starter bars are built on the layout for the storey below. Group 1 takes w1 and
                // the others take w2; Dims[0] is the vertical run and Dims[1] the foot.
                var bc = At(q.G == 1 ? "w1" : "w2");
                if (bc != null && bc.Dims != null && bc.Dims.Length >= 2)
                    Put(segs, bc, "MAIN", "thép chờ trong dầm đỡ",
                        Vert(q, -(hdc - 70), 0, bc.Dims[0], 0, bc.Dims[1], 0), sets);
            }
            for (int u = 0; u < sts.Count; u++) {
                var s = sts[u];
                bool last = u == sts.Count - 1;
                // Only in mode 2 does the first storey start inside the beam, at -(hdc − 70), and
                // it then has no crank offset.
                bool first = typ == 2 && u == 0;
                double z0 = s.Z0;
                double yTop = first ? -(hdc - 70) : 0;
                double off = first ? 0 : s.Off;
                var pos = ColShop.Layout(p, s.D);
                foreach (var q in pos) {
                    // Group 1 starts at the storey base, while the other groups start Lap + Gap
                    // higher so that their splices are staggered. In the first storey of mode 2,
                    // all groups start at yTop.
                    double zb = q.G == 1 ? yTop : (first ? yTop : s.Lap + s.Gap);
                    // Side-face bars in a row that has starter bars take a top-storey kind of 1
                    // plus their TopG group. Other top-storey bars take kind 1, and every lower
                    // storey uses kind 0.
                    var kl = q.Face != 0 && hasCh.Contains(q.Row);
                    Bar vb;
                    if (last && hasTop) { if (kl) { int g = TopG(p, q); vb = use(u, q.G, 1 + g); } else vb = use(u, q.G, 1); }
                    else vb = use(u, q.G, 0);
                    if (vb != null && vb.Dims != null) {
                        var d = vb.Dims;
                        double[][] L;
                        // Dims are read by shape. K is crank and run. KL adds a top leg. L is run
                        // and foot. U is foot, run and top. Any other shape becomes a straight bar
                        // whose length is the sum of its dims.
                        if (vb.Type == "K" && d.Length >= 2) L = Vert(q, z0 + zb, d[0], d[1], off, 0, 0);
                        else if (vb.Type == "KL" && d.Length >= 3) L = Vert(q, z0 + zb, d[0], d[1], off, 0, d[2]);
                        else if (vb.Type == "L" && d.Length >= 2) L = Vert(q, z0 + zb, 0, d[0], 0, d[1], 0);
                        else if (vb.Type == "U" && d.Length >= 3) L = Vert(q, z0 + zb, 0, d[1], 0, d[0], d[2]);
                        else L = Vert(q, z0 + zb, 0, d.Sum(), 0, 0, 0);
                        Put(segs, vb, "MAIN", "thép dọc " + s.Name.ToLowerInvariant(), L, sets);
                    }
                }
                // Đai — chuỗi kích thước theo chiều cao tầng đó.
                var st = At("st"); if (st == null) st = r.Bars.FirstOrDefault(x => x.Key.StartsWith("st"));
                var ct = At("ct"); if (ct == null) ct = r.Bars.FirstOrDefault(x => x.Key.StartsWith("ct"));
                if (st != null && st.Dims != null && st.Dims.Length >= 2) {
                    foreach (var zv in ColShop.Ties(p, s)) {
                        double zt = z0 + zv;
                        Put(segs, st, "LIGATURE", "đai " + s.Name.ToLowerInvariant(),
                            KcIfc.HoopH(0, 0, zt, st.Dims[0], st.Dims[1], st.D, s.D), sets);
                    }
                }
                if (ct != null && ct.Dims != null && ct.Dims.Length >= 1) {
                    var gs = new List<int>();
                    for (int i = 0; i < (int)V(p, "giN"); i++) gs.Add((int)V(p, "gi" + i));
                    foreach (var zv in ColShop.CrossTies(p, s)) {
                        double zt = z0 + zv;
                        foreach (int row in gs) {
                            // A cross tie is drawn only for rows that have a bar on the left face.
                            // It spans ±Dims[0]/2 along x at that row's y and sits one bar
                            // diameter lower.
                            var q0 = pos.FirstOrDefault(x => x.Face < 0 && x.Row == row);
                            if (q0 == null) continue;
                            double rr = ct.Dims[0] / 2.0, zz = zt - ct.D;
                            Put(segs, ct, "LIGATURE", "đai móc " + s.Name.ToLowerInvariant(),
                                KcIfc.Tie(P(-rr, q0.Y, zz), P(rr, q0.Y, zz), P(0, 1, 0), ct.D, s.D), sets);
                        }
                    }
                }
            }
            return segs;
        }

        /// <summary>Nhóm thép đỉnh của vị trí q theo hàng có thép chờ.</summary>
        static int TopG(Dictionary<string, double> p, ColShop.Pos q) {
            for (int k = 0; k < (int)V(p, "chN"); k++)
                if ((int)V(p, "ch" + k) == q.Row)
                    return (int)V(p, (q.Face < 0 ? "nCL" : "nCR") + k, q.G);
            return q.G;
        }
        /// <summary>
        /// Missing keys give def, which is 0 unless stated.
        /// </summary>
        static double V(Dictionary<string, double> p, string k, double def = 0) {
            double v; return p.TryGetValue(k, out v) ? v : def;
        }

        static List<Seg> Plain(Func<string, KcElem> mk, Dictionary<string, double> p,
                               Res r, double b, double h) {
            var runs = BodyCalc.ColRuns(p);
            var tags = new List<Tuple<double, double, string>>();
            // Each run yields N storeys of equal height H, numbered upward from rn.From.
            foreach (var rn in runs) for (int i = 0; i < rn.N; i++)
                tags.Add(Tuple.Create(rn.Z0 + i * rn.H, rn.H, "tầng " + (rn.From + i)));
            var segs = Segs(mk, tags, b, h);
            var sets = new Dictionary<string, KcBars>();
            double bt = p["a"], dM = p["dM"], dd = p["dd"];
            // Hook length is at least 75. For example dd = 10 gives 75, and dd = 16 gives 96.
            double hook = Math.Max(75.0, 6.0 * dd);
            var layout = ColShop.Layout(p, dM);
            var order = new List<ColShop.Pos>();
            int nH = Math.Max(2, (int)p["nH"]);
            // Orders the bars around the perimeter: the left bar in row 1, then row 0 by x, then
            // the right face by row, then row nH + 1 by decreasing x, and finally the left face
            // going back down. First throws if there is no left bar in row 1.
            order.Add(layout.First(q => q.Face == -1 && q.Row == 1));
            order.AddRange(layout.Where(q => q.Face == 0 && q.Row == 0).OrderBy(q => q.X));
            order.AddRange(layout.Where(q => q.Face == 1).OrderBy(q => q.Row));
            order.AddRange(layout.Where(q => q.Face == 0 && q.Row == nH + 1).OrderByDescending(q => q.X));
            order.AddRange(layout.Where(q => q.Face == -1 && q.Row > 1).OrderByDescending(q => q.Row));
            double lap = BodyCalc.Lap(dM);
            double shift = Tcvn.Stagger ? Tcvn.StaggerShift(lap) : 0;
            // Here bars are found by exact key in r.Bars, not through r.At.
            Func<string, Bar> At = k => r.Bars.FirstOrDefault(x => x.Key == k);
            for (int u = 0; u < runs.Count; u++) {
                var rn = runs[u];
                // Run 0 uses keys m and ms, and run u uses mu and mus.
                var main = At(u == 0 ? "m" : "m" + u);
                var mains = At((u == 0 ? "m" : "m" + u) + "s");
                for (int s = 0; s < rn.N; s++) {
                    double zs = rn.Z0 + s * rn.H;
                    for (int k = 0; k < order.Count; k++) {
                        var q = order[k];
                        // Positions at odd index k are the ones marked even. They take the ms bar
                        // in the top run and, when staggering is on, start shift higher.
                        bool even = k % 2 == 1;
                        var vb = rn.Top && mains != null && even ? mains : main;
                        if (vb != null && vb.Dims != null) {
                            double z = zs + (even && Tcvn.Stagger ? shift : 0);
                            // An L bar is drawn as a run of Dims[1] with a top leg of Dims[0].
                            var L = vb.Type == "L" && vb.Dims.Length >= 2
                                ? Vert(q, z, 0, vb.Dims[1], 0, 0, vb.Dims[0])
                                : Vert(q, z, 0, vb.Dims.Sum(), 0, 0, 0);
                            Put(segs, vb, "MAIN", "thép dọc tầng " + (rn.From + s), L, sets);
                        }
                    }
                    var st = At("st"); var lh = At("lh"); var lb = At("lb");
                    foreach (var zv in BodyCalc.ColTies(BodyCalc.ColP(p, rn))) {
                        double zt = zs + zv;
                        if (st != null && st.Dims != null && st.Dims.Length >= 2)
                            Put(segs, st, "LIGATURE", "đai", KcIfc.HoopH(0, 0, zt, st.Dims[0], st.Dims[1], st.D, dM), sets);
                        // lh ties join each row-0 bar to its mirror across y, and lb ties join
                        // left-face bars in rows 2 to nH − 1 to their mirror across x. Each tie is
                        // hooked and sits dd below the tie level.
                        if (lh != null)
                            foreach (var q in layout.Where(q => q.Face == 0 && q.Row == 0))
                                Put(segs, lh, "LIGATURE", "đai móc",
                                    KcIfc.Hooked(P(q.X, q.Y, zt - dd), P(q.X, -q.Y, zt - dd), P(1, 0, 0), hook, dd, dM), sets);
                        if (lb != null)
                            foreach (var q in layout.Where(q => q.Face < 0 && q.Row > 1 && q.Row < nH))
                                Put(segs, lb, "LIGATURE", "đai móc",
                                    KcIfc.Hooked(P(q.X, q.Y, zt - dd), P(-q.X, q.Y, zt - dd), P(0, 1, 0), hook, dd, dM), sets);
                    }
                }
            }
            return segs;
        }
    }
}
