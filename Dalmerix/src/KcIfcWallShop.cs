/*
 * Builds the 3D model of one wall element: one concrete solid per wall segment in e.Body, and
 * reinforcement groups in e.Bars, each a polyline list. Bar data comes from WallShop.ComputeOn and
 * is looked up by key; a group whose bar is missing, or that ends with no lines, is never added.
 * Groups are added in a fixed order: vertical bars per face, starters, foot strengthening,
 * horizontals, V corners and C ties. Walk turns a distance along a closed ring into a point and
 * edge normal, used to space bars around the wall. The returned Pos carries the storey name and
 * grid offsets, or null when loading fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    /// <summary>Dựng thép vách: khối đúc, thép chờ, đứng, tăng cường chân, ngang, góc V và móc C.</summary>
    public static class KcIfcWallShop
    {
        /// <summary>
        /// Result of Build: storey name read from the source file plus X/Y origin offsets.
        /// </summary>
        public class Pos { public string Storey; public double Ox, Oy; }
        static double[] P(double x, double y, double z) => new[] { x, y, z };
        /// <summary>
        /// Plan distance only; a z value, if present, is ignored.
        /// </summary>
        static double Dist(double[] a, double[] b) => Math.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]));
        /// <summary>Toạ độ điểm cách s (mm) dọc chu vi; (nx,ny) là pháp tuyến trái của cạnh chứa điểm.</summary>
        static double[] Walk(List<double[]> R, double s, out double nx, out double ny)
        {
            // The perimeter includes the closing edge from the last point back to the first.
            double per = 0; for (int i = 0; i < R.Count; i++) per += Dist(R[i], R[(i + 1) % R.Count]);
            // Wraps s into [0, per), negative values included; for example per = 1000 and s = -200
            // gives 800.
            s = ((s % per) + per) % per;
            for (int i = 0; i < R.Count; i++)
            {
                var a = R[i]; var b = R[(i + 1) % R.Count]; double l = Dist(a, b);
                // The last edge also takes any leftover s from rounding, and Math.Min keeps the
                // point on that edge.
                if (s <= l || i == R.Count - 1)
                { double ux = (b[0] - a[0]) / l, uy = (b[1] - a[1]) / l; nx = -uy; ny = ux;
                    return new[] { a[0] + ux * Math.Min(s, l), a[1] + uy * Math.Min(s, l) }; }
                s -= l;
            }
            nx = 0; ny = 1; return R[0];
        }
        /// <summary>Dựng model + Body + các bảng (KgSched ← bảng biểu để cùng khối lượng).</summary>
        public static Pos Build(KcElem e, Mong it, Dictionary<string, double> p, Project prj, out string err)
        {
            // A null result means loading failed; err is already set, so Build stops and returns
            // null.
            var d0 = WallShop.Load(p, out err);
            if (d0 == null) return null;
            var pp = new Pos();
            string src = WallShop.Source(p);
            if (src != null && System.IO.File.Exists(src))
                foreach (var ln in System.IO.File.ReadAllLines(src))
                {
                    var t = ln.Trim();
                    int k = t.IndexOf(' ');
                    // Any line whose first word is TANG, in any case, sets the storey name; a
                    // later such line overrides an earlier one.
                    if (k >= 0 && t.Substring(0, k).ToUpperInvariant() == "TANG") pp.Storey = t.Substring(k + 1).Trim();
                }
            pp.Ox = KcIfcSlab.Offset(d0.TX, prj.GridX, true);
            pp.Oy = KcIfcSlab.Offset(d0.TY, prj.GridY, false);
            var g = WallShop.Geo(p, d0);
            // b0, the first wall type, supplies the shared values (thickness, covers, Zfoot, lap)
            // used for every segment below.
            var res = WallShop.ComputeOn(p, g); var T = g.T; var b0 = T[0];
            e.KgSched = res.Kg;
            // Geo returns the first bar with that key or null; New passes the null on, so every
            // later step tests for it.
            Func<string, Bar> Geo = k => res.Bars.FirstOrDefault(x => x.Key == k);
            Func<Bar, string, KcBars> New = (b, w) =>
                b == null ? null : new KcBars { Bar = b, Where = w };
            // Push drops null groups and groups that received no lines.
            Action<KcBars> Push = s => { if (s != null && s.Lines.Count > 0) e.Bars.Add(s); };
            // Khối đúc: mỗi đoạn vách một khối theo cao độ tầng.
            int n = g.Cen.Count;
            foreach (var w in g.Wall)
            {
                var ty = T[w.T]; int i = w.K;
                var c0 = g.Cen[i]; var c1 = g.Cen[(i + 1) % n];
                double l = Dist(c0, c1), ux = (c1[0] - c0[0]) / l, uy = (c1[1] - c0[1]) / l;
                // (nx0, ny0) is the left normal of the centre-line edge; half thickness comes from
                // b0 for all segments.
                double nx0 = -uy, ny0 = ux, h = b0.t / 2;
                Func<double, bool, double[]> Pt = (s, inn) =>
                {
                    var q = new[] { c0[0] + ux * s, c0[1] + uy * s };
                    double a = inn ? h : -h;
                    return new[] { q[0] + nx0 * a, q[1] + ny0 * a };
                };
                // A segment starting within 1 mm of the corner uses the ring corner points, so
                // neighbouring solids meet at the corner; otherwise the ends are offset ±h from
                // the centre line.
                var o0 = w.S0 < 1 ? d0.Ngoai[i] : Pt(w.S0, false); var i0 = w.S0 < 1 ? g.Inn[i] : Pt(w.S0, true);
                var o1 = w.S1 > l - 1 ? d0.Ngoai[(i + 1) % n] : Pt(w.S1, false); var i1 = w.S1 > l - 1 ? g.Inn[(i + 1) % n] : Pt(w.S1, true);
                // The solid starts at Zs and extends by Zb - Zs.
                e.Body.Add(new KcSolid { Poly = new List<double[]> { o0, o1, i1, i0 }, Z0 = ty.Zs, Depth = ty.Zb - ty.Zs });
            }
            // Thép chờ và thép đứng hai mặt.
            var tcIn = New(Geo("tc1"), "thép chờ mặt trong");
            var tcOut = New(Geo("tc2"), "thép chờ mặt ngoài");
            foreach (bool o in new[] { false, true })
            {
                // nOut turns the ring normal outward for the outer face (+1) and flips it for the
                // inner face (-1).
                var ring = o ? g.VO : g.VI; int nOut = o ? +1 : -1;
                // One vertical group per wall type index, so each type keeps its own group and
                // label.
                var vd = new Dictionary<int, KcBars>();
                foreach (var r in WallShop.RunsAt(d0, ring))
                {
                    var ty = T[r.Item1];
                    var bv = Geo((o ? "vo" : "vi") + r.Item1);
                    if (bv == null || bv.Dims == null) continue;
                    KcBars bvv; if (!vd.TryGetValue(r.Item1, out bvv)) vd[r.Item1] = bvv = New(bv, o ? "thép đứng mặt ngoài vách " + ty.Ten : "thép đứng mặt trong vách " + ty.Ten);
                    // Bars per run = ceiling(length / spacing); the 1e-9 keeps an exact multiple
                    // from rounding up, so 1000/200 gives 5 while 1010/200 gives 6.
                    int cnt = (int)Math.Ceiling(r.Item3 / (o ? ty.sv2 : ty.sv) - 1e-9);
                    for (int j = 0; j < cnt; j++)
                    {
                        double nx, ny;
                        // Each bar sits at the middle of one of cnt equal parts of the run.
                        var pt = Walk(ring, r.Item2 + (j + 0.5) * r.Item3 / cnt, out nx, out ny);
                        double ox = nOut * nx, oy = nOut * ny;
                        // U shape: horizontal leg Dims[0] at Zfoot, rise Dims[1], then top leg
                        // Dims[2]; the L shape below uses Dims[0] up and Dims[1] across.
                        if (bv.Type == "U" && bv.Dims.Length >= 3)   // dạng U: chân tại Zfoot
                            bvv.Lines.Add(new[] { P(pt[0] + ox * bv.Dims[0], pt[1] + oy * bv.Dims[0], ty.Zfoot),
                                P(pt[0], pt[1], ty.Zfoot), P(pt[0], pt[1], ty.Zfoot + bv.Dims[1]),
                                P(pt[0] + ox * bv.Dims[2], pt[1] + oy * bv.Dims[2], ty.Zfoot + bv.Dims[1]) });
                        else if (bv.Dims.Length >= 2)                  // dạng L: đứng từ Zjb, bẻ ở đầu trên
                            bvv.Lines.Add(new[] { P(pt[0], pt[1], ty.Zjb), P(pt[0], pt[1], ty.Zjb + bv.Dims[0]),
                                P(pt[0] + ox * bv.Dims[1], pt[1] + oy * bv.Dims[1], ty.Zjb + bv.Dims[0]) });
                        // A starter bar is placed at each vertical bar position, pushed out along
                        // the same normal by dv or dv2.
                        var bc = o ? tcOut : tcIn;
                        // Skipping here leaves out only the starter; the vertical bar is already
                        // added.
                        if (bc == null || bc.Bar.Dims == null || bc.Bar.Dims.Length < 2) continue;
                        double dvC = o ? b0.dv2 : b0.dv;
                        double qx = pt[0] + ox * dvC, qy = pt[1] + oy * dvC;
                        bc.Lines.Add(new[] { P(qx + ox * bc.Bar.Dims[1], qy + oy * bc.Bar.Dims[1], b0.Zfoot),
                            P(qx, qy, b0.Zfoot), P(qx, qy, b0.Zfoot + bc.Bar.Dims[0]) });
                    }
                }
                foreach (var it2 in vd.Values) Push(it2);
            }
            Push(tcIn); Push(tcOut);
            // Tăng cường chân vách mặt ngoài.
            var ta = New(Geo("ta"), "thép tăng cường chân vách mặt ngoài");
            if (ta != null && ta.Bar.Dims != null && ta.Bar.Dims.Length >= 2)
            {
                // ta.Bar.N bars are spread evenly around the outer ring starting a quarter-space
                // in; for perimeter 8000 and N = 20 they fall at 100, 500, 900 and so on.
                double per = 0; for (int i = 0; i < g.VO.Count; i++) per += Dist(g.VO[i], g.VO[(i + 1) % g.VO.Count]);
                for (int j = 0; j < ta.Bar.N; j++)
                {
                    double nx, ny; var p0 = Walk(g.VO, (j + 0.25) * per / ta.Bar.N, out nx, out ny);
                    // This offset uses the ring normal directly, without the nOut sign used for
                    // the vertical bars.
                    double off = (b0.dv2 + b0.dt) / 2 + b0.dn;
                    double qx = p0[0] + nx * off, qy = p0[1] + ny * off;
                    ta.Lines.Add(new[] { P(qx + nx * ta.Bar.Dims[1], qy + ny * ta.Bar.Dims[1], b0.Zfoot),
                        P(qx, qy, b0.Zfoot), P(qx, qy, b0.Zfoot + ta.Bar.Dims[0]) });
                }
                Push(ta);
            }
            // Thép ngang hai mặt: mỗi khúc chia thành các thanh ≤ Lmax, dài làm tròn lên bội 10, nối chồng lapN, so le dn.
            var nganDict = new Dictionary<int, KcBars>();
            // Lmax caps one bar length; step is the lap length shared by adjacent bars.
            double Lmax = Ctx.G("Lmax"); double step = b0.lapN;
            foreach (var isOut in new[] { true, false })
            {
                // s flips the normal so the stagger offset goes in opposite directions on the
                // outer and inner rings.
                var L = isOut ? g.HO : g.HI; int s = isOut ? +1 : -1;
                for (int i = 0; i < L.Count; i++)
                {
                    var a = L[i]; var b = L[(i + 1) % L.Count];
                    double l = Dist(a, b); double ux = (b[0] - a[0]) / l, uy = (b[1] - a[1]) / l;
                    double nx0 = -uy * s, ny0 = ux * s;
                    var ivs = WallShop.IvsOf(d0, i, a, b);
                    // Every distinct row height, rounded, from any wall interval on this edge,
                    // taken in ascending order.
                    foreach (var z in ivs.SelectMany(g2 => T[g2.T].Rows).Select(q => Math.Round(q)).Distinct().OrderBy(q => q))
                    {
                        // Gộp các đoạn liền nhau cùng có hàng z; ngắt ở đoạn không có.
                        var cuts = new List<double[]>();
                        // u0 < 0 means no run is open; a run stays open while consecutive
                        // intervals carry row z.
                        double u0 = -1, u1 = -1;
                        foreach (var g2 in ivs)
                        {
                            var rows = T[g2.T].Rows;
                            if (rows.Any(q => Math.Abs(q - z) < 1))
                            {
                                if (u0 < 0) u0 = g2.S0;
                                u1 = g2.S1;
                            }
                            else if (u0 >= 0) { cuts.Add(new[] { u0, u1 }); u0 = -1; }
                        }
                        if (u0 >= 0) cuts.Add(new[] { u0, u1 });
                        foreach (var cut in cuts)
                        {
                            // Ends within 1 mm of an edge end are pulled back 100; runs shorter
                            // than 300 after that are dropped.
                            double s0 = cut[0] + (cut[0] < 1 ? 100 : 0), s1 = cut[1] - (cut[1] > l - 1 ? 100 : 0);
                            double len = s1 - s0; if (len < 300) continue;
                            // Pieces bo = ceiling((len - step) / (Lmax - step)); for len 20000,
                            // Lmax 11700, step 600 this is 2, and Ln = ceiling(20600 / 2 / 10) *
                            // 10 = 10300.
                            int bo = len <= Lmax ? 1 : (int)Math.Ceiling((len - step) / (Lmax - step));
                            int Ln = (int)Math.Min(Lmax, Math.Ceiling((len + (bo - 1) * step) / bo / 10 - 1e-9) * 10);
                            KcBars h;
                            // Groups are keyed by length; without a bar keyed "h"+Ln the whole run
                            // is skipped.
                            if (!nganDict.TryGetValue(Ln, out h))
                            {
                                var b2 = Geo("h" + Ln);
                                if (b2 == null) continue;
                                nganDict[Ln] = h = New(b2, "thép ngang hai mặt vách");
                            }
                            for (int j = 0; j < bo; j++)
                            {
                                // Pieces advance by Ln - step from s0 and the last is aligned to
                                // end at s1; in the example the two pieces overlap by 20000 -
                                // 2*10300... giving 600.
                                double so = bo == 1 ? s0 : j < bo - 1 ? s0 + j * (Ln - step) : s1 - Ln;
                                // Every odd piece is shifted dn along the normal so laps sit side
                                // by side.
                                double tw = (j % 2) * b0.dn;
                                h.Lines.Add(new[] { P(a[0] + ux * so + nx0 * tw, a[1] + uy * so + ny0 * tw, z), P(a[0] + ux * (so + Ln) + nx0 * tw, a[1] + uy * (so + Ln) + ny0 * tw, z) });
                            }
                        }
                    }
                }
            }
            foreach (var it2 in nganDict.Values) Push(it2);
            // Góc V: tại mỗi góc trong có vách ở cả hai cạnh, thanh g<góc> ở các cao độ chung của hai vách.
            var goc = new Dictionary<int, KcBars>();
            for (int i = 0; i < n; i++)
            {
                // Rounded angle at centre-line vertex i; it both filters corners and selects the
                // "g"+angle bar.
                int ang = (int)Math.Round(WallShop.AngAt(g.Cen, i));
                if (ang >= 175) continue;                            // chỉ góc < 175°
                // Walls on the previous edge and on edge i; the last of the former and first of
                // the latter are the ones meeting at the corner.
                var w0 = g.Wall.Where(w => w.K == (i - 1 + n) % n).ToList();
                var w1 = g.Wall.Where(w => w.K == i).ToList();
                if (w0.Count == 0 || w1.Count == 0) continue;
                var r0 = T[w0[w0.Count - 1].T].Rows; var rb = T[w1[0].T].Rows;
                // Only rows present in both walls, matched within 1 mm, get a corner bar.
                var common = r0.Where(z => rb.Any(q => Math.Abs(q - z) < 1)).ToList();
                KcBars gb;
                if (!goc.TryGetValue(ang, out gb))
                {
                    var bg = Geo("g" + ang);
                    if (bg == null) continue;
                    goc[ang] = gb = New(bg, "thép góc vách chữ V");
                }
                // One bar per ring at this vertex, with legs of length g.Leg along each adjacent
                // edge.
                foreach (var ring in new[] { g.HO, g.HI })
                {
                    var P0 = ring[i]; var a = ring[(i - 1 + ring.Count) % ring.Count]; var bq = ring[(i + 1) % ring.Count];
                    double l0 = Dist(P0, a), l1 = Dist(P0, bq);
                    foreach (var z in common)
                    {
                        // Corner bars are raised dn above the row level.
                        double zb = z + b0.dn;
                        gb.Lines.Add(new[] { P(P0[0] + (a[0] - P0[0]) / l0 * g.Leg, P0[1] + (a[1] - P0[1]) / l0 * g.Leg, zb),
                            P(P0[0], P0[1], zb), P(P0[0] + (bq[0] - P0[0]) / l1 * g.Leg, P0[1] + (bq[1] - P0[1]) / l1 * g.Leg, zb) });
                    }
                }
            }
            foreach (var it2 in goc.Values) Push(it2);
            // Móc C giữ hai lớp thép đứng: ở mỗi cao độ Ties, số móc theo bước ac dọc từng đoạn vách.
            var cm = New(Geo("c"), "móc C giữ hai lớp thép đứng");
            if (cm != null && cm.Bar.Dims != null && cm.Bar.Dims.Length >= 1)
                foreach (var w in g.Wall)
                {
                    var ty = T[w.T]; int i = w.K;
                    var c0 = g.Cen[i]; var c1 = g.Cen[(i + 1) % n];
                    double l = Dist(c0, c1), ux = (c1[0] - c0[0]) / l, uy = (c1[1] - c0[1]) / l, nx0 = -uy, ny0 = ux;
                    // Ties per row = ceiling(w.L / ac), each centred in an equal part of the wall
                    // length.
                    int cnt = (int)Math.Ceiling(w.L / ty.ac - 1e-9);
                    foreach (var z in ty.Ties)
                        for (int j = 0; j < cnt; j++)
                        {
                            double so = w.S0 + (j + 0.5) * w.L / cnt;
                            double qx = c0[0] + ux * so, qy = c0[1] + uy * so;
                            // The tie spans Dims[0] across the wall, centred on the centre line.
                            double rg = cm.Bar.Dims[0] / 2;
                            // KcIfc.Tie gets both ends, the wall direction and the bar diameter.
                            cm.Lines.Add(KcIfc.Tie(P(qx - nx0 * rg, qy - ny0 * rg, z), P(qx + nx0 * rg, qy + ny0 * rg, z), P(ux, uy, 0), cm.Bar.D, 0));
                        }
                }
            Push(cm);
            return pp;
        }
    }
}
