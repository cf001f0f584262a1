/*
 * Builds concrete solids and bar polylines for three slab variants and for a rectangular beam
 * (LanhTo), adding solids to the element's Body and bar groups to its Bars. Build chooses the slab
 * variant from the parameter dictionary, and each variant returns after its own build. The slab
 * variants describe a cross-section in a 2D (u, v) plane and sweep it along the run s. Every face
 * list goes through Convex, which points the faces outward. Exact shapes bar paths so that each
 * segment has the bar's scheduled length, and Add drops any group left with no lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    /// <summary>
    /// Body + thép cho ô văng / lanh tô.
    /// </summary>
    public static class KcIfcOv
    {
        /// <summary>
        /// P packs a point; M below negates u, so a section drawn with positive u extends toward -y
        /// from the run axis.
        /// </summary>
        static double[] P(double x, double y, double z) { return new[] { x, y, z }; }
        // Tọa độ mặt cắt (u, v) đặt tại vị trí s dọc tuyến.
        static double[] M(double s, double u, double v) { return P(s, -u, v); }

        /// <summary>
        /// The order of tests matters: if both VomDoc.On and OvDoc.On accept the parameters, the
        /// VomDoc geometry is built, and only one body is built per call.
        /// </summary>
        public static void Build(KcElem e, Dictionary<string, double> p, Res r)
        {
            if (VomDoc.On(p)) { Vom(e, p, r); return; }
            if (OvDoc.On(p)) { Doc(e, p, r); return; }
            Flat(e, p, r);
        }

        /// <summary>Khối lồi đóng kín từ tập mặt; mỗi mặt được đảo chiều khi cần để hướng ra ngoài.</summary>
        public static KcSolid Convex(List<List<double[]>> faces)
        {
            // Each vertex occurrence is averaged, so shared corners weigh more. The result is
            // still a convex combination of the vertices, so it lies inside a convex solid, which
            // is all the side test needs.
            var pts = faces.SelectMany(f => f).ToList();
            double cx = pts.Average(q => q[0]), cy = pts.Average(q => q[1]), cz = pts.Average(q => q[2]);
            var outward = new List<List<double[]>>();
            foreach (var f in faces)
            {
                // Newell's method: summing these terms around the closed loop gives a normal whose
                // sign follows the face's winding.
                double nx = 0, ny = 0, nz = 0, mx = 0, my = 0, mz = 0;
                for (int i = 0; i < f.Count; i++)
                {
                    var a = f[i]; var b = f[(i + 1) % f.Count];
                    nx += (a[1] - b[1]) * (a[2] + b[2]);
                    ny += (a[2] - b[2]) * (a[0] + b[0]);
                    nz += (a[0] - b[0]) * (a[1] + b[1]);
                    mx += a[0]; my += a[1]; mz += a[2];
                }
                mx /= f.Count; my /= f.Count; mz /= f.Count;
                var t = f.ToList();
                // A normal pointing back toward the solid's centroid means inward winding, so a
                // reversed copy is kept. The input lists stay untouched because t is a new list.
                // Example: a bottom face wound counter-clockwise seen from above has nz > 0 while
                // mz - cz < 0, so it is flipped.
                if (nx * (mx - cx) + ny * (my - cy) + nz * (mz - cz) < 0) t.Reverse();
                outward.Add(t);
            }
            return new KcSolid
            {
                Faces = outward,
                Z0 = pts.Min(q => q[2]),
                Depth = pts.Max(q => q[2]) - pts.Min(q => q[2])
            };
        }

        /// <summary>Bản lăng trụ theo mặt cắt phẳng của tuyến: kéo đều từ s0 đến s1.</summary>
        static KcSolid Prism(List<double[]> sec, double s0, double s1)
        {
            // Two caps at s0 and s1, then one quad per section edge, wrapping from the last point
            // to the first. Convex fixes the winding, so the order of section points does not
            // matter, but its outward test needs the section to be convex.
            var faces = new List<List<double[]>>
            {
                sec.Select(q => M(s0, q[0], q[1])).ToList(),
                sec.Select(q => M(s1, q[0], q[1])).ToList()
            };
            for (int i = 0; i < sec.Count; i++)
            {
                var a = sec[i]; var b = sec[(i + 1) % sec.Count];
                faces.Add(new List<double[]> { M(s0, a[0], a[1]), M(s1, a[0], a[1]), M(s1, b[0], b[1]), M(s0, b[0], b[1]) });
            }
            return Convex(faces);
        }

        /// <summary>Đường thép theo hướng các đoạn của pts, độ dài mỗi đoạn lấy đúng theo dims.</summary>
        static List<double[]> Exact(List<double[]> pts, int[] dims)
        {
            // Only directions are taken from pts. Each new point is the previous output point
            // moved dims[i] along segment i, so the result has min(pts.Count - 1, dims.Length) + 1
            // points. Example: pts (0,0),(0,10),(50,10) with dims {100, 200} gives
            // (0,0),(0,100),(200,100).
            var pe = new List<double[]> { pts[0] };
            for (int i = 0; i + 1 < pts.Count && i < dims.Length; i++)
            {
                double u = pts[i + 1][0] - pts[i][0], v = pts[i + 1][1] - pts[i][1];
                double len = Math.Sqrt(u * u + v * v);
                var prev = pe[pe.Count - 1];
                // A zero-length source segment has no direction, so the previous point is repeated
                // rather than dividing by zero.
                pe.Add(len < 1e-9 ? prev : new[] { prev[0] + u / len * dims[i], prev[1] + v / len * dims[i] });
            }
            return pe;
        }

        static KcBars Set(Bar b, string where) { return new KcBars { Bar = b, Where = where }; }
        /// <summary>
        /// Null sets, sets without a bar and sets with no lines are ignored, so callers can Add
        /// after loops that may have skipped every position.
        /// </summary>
        static void Add(KcElem e, KcBars s) { if (s != null && s.Bar != null && s.Lines.Count > 0) e.Bars.Add(s); }

        // ---- Ô văng phẳng ---------
        static void Flat(KcElem e, Dictionary<string, double> p, Res r)
        {
            // The section has its top at v = 0 and is t1 deep at u = 0, tapering to t2 at u = B.
            // It is swept over L centred on s = 0.
            double L = p["L"], B = p["B"], t1 = p["t1"], t2 = p["t2"], a = p["a"];
            var body = e.Body;
            body.Add(Prism(new List<double[]>
            {
                new[] { 0.0, 0.0 }, new[] { B, 0.0 }, new[] { B, -t2 }, new[] { 0.0, -t1 }
            }, -L / 2, L / 2));
            // Sênô: gờ ở mép B, rộng bg, cao hg.
            if (p.ContainsKey("go") && p["go"] > 0)
                body.Add(Prism(new List<double[]>
                {
                    new[] { B - p["bg"], 0.0 }, new[] { B, 0.0 },
                    new[] { B, p["hg"] }, new[] { B - p["bg"], p["hg"] }
                }, -L / 2, L / 2));
            var b1 = r.BarOf("1"); var b2 = r.BarOf("2");
            // Bar 1 needs a straight length Dims[0] and a hook drop Dims[1]. spanU puts it cover
            // plus half a diameter below the top. spanV starts the straight part so that it ends
            // at B - a; e.g. B = 1200, a = 25, Dims[0] = 1000 gives a start at u = 175.
            if (b1 != null && b1.Dims != null && b1.Dims.Length >= 2)
            {
                // Lớp trên: thanh thẳng kèm đoạn móc bẻ xuống ở B - a.
                double spanU = -a - b1.D / 2, spanV = B - a - b1.Dims[0];
                var L1 = Set(b1, "thép chịu lực lớp trên (neo vào dầm / sàn)");
                foreach (double xv in Calc.Spread(L - 2 * a, b1.N))
                    L1.Lines.Add(new[] { M(xv, spanV, spanU), M(xv, B - a, spanU), M(xv, B - a, spanU - b1.Dims[1]) });
                Add(e, L1);
            }
            if (b2 != null && b2.Dims != null && b2.Dims.Length >= 1)
            {
                // Lớp phân bố: ngay dưới lớp trên, rải từ mép B về phía trong.
                double z = -a - (b1 != null ? b1.D : 0) - b2.D / 2;
                // This layer sits directly under the top layer: cover, the full bar-1 diameter,
                // then half its own diameter. Without bar 1 it sits right under the cover.
                double w = b2.Dims[0];
                var L2 = Set(b2, "thép phân bố");
                for (int i = 0; i < b2.N; i++)
                {
                    // Bars step inward from B - a - 20 by s2, e.g. B = 1000, a = 20, s2 = 200
                    // gives u = 960, 760, 560. Each bar is w long along s, centred on zero, and p
                    // must hold s2 whenever bar 2 exists.
                    double v = B - a - 20 - i * p["s2"];
                    L2.Lines.Add(new[] { M(-w / 2, v, z), M(w / 2, v, z) });
                }
                Add(e, L2);
            }
        }

        // ---- Lanh tô: dầm tiết diện b × h, dài L + 2g -----------
        public static void LanhTo(KcElem e, Dictionary<string, double> p, Res r)
        {
            // The length adds g at each end. If z is missing, the bottom defaults to 2200 and a
            // note records that assumption.
            double L = p["L"] + 2 * p["g"], b = p["b"], h = p["h"], a = p["a"];
            double z0 = p.ContainsKey("z") ? p["z"] : 2200;
            if (!p.ContainsKey("z")) e.Notes.Add("lanh tô: đáy ở +" + Calc.I(z0) + " trên sàn tầng (thông số z)");
            e.Body.Add(KcSolid.Box(-L / 2, -b / 2, L / 2, b / 2, z0, z0 + h));
            var bot = r.BarOf("1"); var top = r.BarOf("2"); var hc = r.BarOf("st");
            // dd is the stirrup diameter, 6 without a stirrup bar. It is added to the cover when
            // longitudinal bars are placed.
            double dd = hc != null ? hc.D : 6;
            Action<Bar, double, string> flat = (bar, z, where) =>
            {
                if (bar == null || bar.Dims == null) return;
                var S = Set(bar, where);
                // Bars spread across the width inside the cover and dd on both sides, less one bar
                // diameter. Each bar is Dims[0] long and centred on x = 0.
                foreach (double y in Calc.Spread(b - 2 * a - 2 * dd - bar.D, bar.N))
                    S.Lines.Add(new[] { P(-bar.Dims[0] / 2, y, z), P(bar.Dims[0] / 2, y, z) });
                Add(e, S);
            };
            // Example: z0 = 2200, a = 25, dd = 6, D = 12 puts the bottom layer at 2237. The top
            // layer mirrors this, measured down from z0 + h.
            flat(bot, z0 + a + dd + (bot != null ? bot.D : 0) / 2, "thép dưới lanh tô");
            flat(top, z0 + h - a - dd - (top != null ? top.D : 0) / 2, "thép trên lanh tô");
            if (hc != null && hc.Dims != null && hc.Dims.Length >= 2)
            {
                var S = Set(hc, "đai lanh tô");
                // Hoops are spread over L - 2a - 100 and centred at mid-height. Each gets both
                // dims, its own diameter and the top bar's diameter, or 0 if there is no top bar.
                foreach (double x in Calc.Spread(L - 2 * a - 100, hc.N))
                    S.Lines.Add(KcIfc.Hoop(x, 0, z0 + h / 2, hc.Dims[0], hc.Dims[1], hc.D, top != null ? top.D : 0));
                Add(e, S);
            }
        }

        // ---- Ô văng dốc: mặt cắt theo OvDoc kéo đều dọc tuyến ---
        static void Doc(KcElem e, Dictionary<string, double> p, Res r)
        {
            // The geometry object gives the four section corners, the top and bottom bar paths,
            // and the normal N used for offsets.
            var g = OvDoc.Build(p);
            double L = p["L"], a = p["a"];
            e.Body.Add(Prism(new List<double[]> { g.P0, g.P1, g.P2, g.P3 }, -L / 2, L / 2));
            var b1 = r.BarOf("1");       // lớp trên
            var b3 = r.BarOf("3");       // lớp dưới
            var b2 = r.BarOf("2");       // phân bố dọc mái
            // tube fits a section path to the bar's dims with Exact and repeats it at each spread
            // position along the run.
            Action<Bar, List<double[]>, string> tube = (b, sec, @where) =>
            {
                if (b == null || b.Dims == null) return;
                var g2 = Exact(sec, b.Dims);
                var S = Set(b, @where);
                var xs = Calc.Spread(L - 2 * a, b.N);
                for (int i = 0; i < xs.Length; i++)
                {
                    double x = xs[i];
                    S.Lines.Add(g2.Select(q => M(x, q[0], q[1])).ToArray());
                }
                Add(e, S);
            };
            tube(b1, g.Top, "thép lớp trên ô văng dốc");
            tube(b3, g.Bot, "thép lớp dưới ô văng dốc");
            // The main layers are already added, so missing distribution bars end the build here.
            if (b2 == null || b2.Dims == null || b2.Dims.Length < 1) return;
            // With a bottom layer, the distribution count is split between two groups. Integer
            // division drops an odd bar: N = 7 gives 3 per layer.
            bool two = b3 != null;
            double nd = p.ContainsKey("nd") ? p["nd"] : 0;
            int per = two ? b2.N / 2 : b2.N;
            // For four-point paths the middle segment (points 1 and 2) is used; otherwise the
            // first segment is used.
            var s1 = g.Top.Count == 4 ? g.Top.Skip(1).Take(2).ToArray() : g.Top.Take(2).ToArray();
            var s2 = g.Bot.Count == 4 ? g.Bot.Skip(1).Take(2).ToArray() : g.Bot.Take(2).ToArray();
            // Offsets of half of each diameter put the distribution bars in contact with the main
            // bars. p must hold d1 and d2, and also d3 when there are two layers.
            double oT = p["d1"] / 2 + p["d2"] / 2;
            double oB = (two ? p["d3"] : p["d1"]) / 2 + p["d2"] / 2;
            double w = b2.Dims[0];                 // chiều dài thanh phân bố
            var S3 = Set(b2, "thép phân bố ô văng dốc");
            Action<double[][], double> group = (ln, off) =>
            {
                double len = Math.Sqrt((ln[1][0] - ln[0][0]) * (ln[1][0] - ln[0][0]) + (ln[1][1] - ln[0][1]) * (ln[1][1] - ln[0][1]));
                double ux = (ln[1][0] - ln[0][0]) / len, uy = (ln[1][1] - ln[0][1]) / len;
                // With nd > 0 the spacing comes from the segment length, at least 80; otherwise s2
                // is used. It is then capped so that per bars fit in len - 50. Example: len =
                // 1000, per = 5, nd > 0 gives s = 188, so d = 970, 782, 594, 406, 218.
                double s = nd > 0 ? Math.Max(80, (len - 60) / Math.Max(1, per)) : p["s2"];
                if (per > 1) s = Math.Min(s, (len - 50) / (per - 1));
                for (int i = 0; i < per; i++)
                {
                    // d counts back from 30 short of the segment's far end toward its start and
                    // never drops below 20. The point is then pushed along N by off.
                    double d = Math.Max(20, len - 30 - i * s);
                    double y = ln[0][0] + ux * d + g.N[0] * off;
                    double z = ln[0][1] + uy * d + g.N[1] * off;
                    S3.Lines.Add(new[] { M(-w / 2, y, z), M(w / 2, y, z) });
                }
            };
            group(s1, oT);
            // The bottom group is offset to the opposite side of N.
            if (two) group(s2, -oB);
            Add(e, S3);
        }

        // ---- Ô văng theo VomDoc: bản dốc, có thể vát góc ở hai đầu (H1 / H2)
        static void Vom(KcElem e, Dictionary<string, double> p, Res r)
        {
            var g = VomDoc.Build(p);
            double L = g.L, B = g.B;
            double z0 = -g.Ts;
            double hip = 30;                           // khoảng lùi thép ở góc vát

            // W centres run position s (0..L) on x = 0, negates u as M does, and lowers z by Ts.
            Func<double, double, double, double[]> W = (s, u, z) => P(s - L / 2, -u, z + z0);
            // A hip cuts the far edge back by B at that end, giving a 45° corner in plan. Example:
            // L = 3000, B = 800 with both hips gives far-edge ends at 800 and 2200.
            double o1 = g.H1 ? B : 0, o2 = g.H2 ? L - B : L;
            var outline = new List<double[]> { new[] { 0.0, 0.0 }, new[] { L, 0.0 }, new[] { o2, B }, new[] { o1, B } };
            // When o2 - o1 < 1 the far edge has collapsed, so a triangle with its apex at the
            // midpoint is used; e.g. L = 1500, B = 800 with both hips gives 800 and 700.
            if (o2 - o1 < 1) outline = new List<double[]> { new[] { 0.0, 0.0 }, new[] { L, 0.0 }, new[] { (o1 + o2) / 2, B } };
            var ring = new List<List<double[]>>
            {
                outline.Select(q => W(q[0], q[1], g.Zt(q[1]))).ToList(),
                outline.Select(q => W(q[0], q[1], g.Zb(q[1]))).ToList()
            };
            for (int i = 0; i < outline.Count; i++)
            {
                var a = outline[i]; var b = outline[(i + 1) % outline.Count];
                ring.Add(new List<double[]> { W(a[0], a[1], g.Zt(a[1])), W(b[0], b[1], g.Zt(b[1])), W(b[0], b[1], g.Zb(b[1])), W(a[0], a[1], g.Zb(a[1])) });
            }
            e.Body.Add(Convex(ring));

            // Bars are looked up in r.Bars by key; a missing key gives null and that bar's group
            // is skipped.
            Bar bM(string k) { return r.Bars.FirstOrDefault(x => x.Key == k); }
            Bar b1 = bM("1"), b1A = bM("1A"), b2 = bM("2"), b2A = bM("2A"), b3 = bM("3"), b4 = bM("4");
            // s3 falls back to s1 when it is absent or not positive, and it spaces the bottom
            // bars.
            double s1v = p["s1"], s3v = (p.ContainsKey("s3") && p["s3"] > 0) ? p["s3"] : s1v, s2v = p["s2"];

            // Chiều dài còn lại tại vị trí s: bị cắt ở góc vát H1 (đầu s = 0) và H2 (đầu s = L).
            Func<double, double> runLen = s =>
            {
                // Example: with a hip at s = 0, a bar at s = 350 has only 350 of width left.
                double rl = B;
                if (g.H1) rl = Math.Min(rl, s);
                if (g.H2) rl = Math.Min(rl, L - s);
                return rl;
            };
            Func<double, double[]> xs = st =>
            {
                // Positions run from 50 to L - 50, using the fewest evenly spaced bars (at least
                // two) whose spacing does not exceed st. The 1e-9 stops an exact multiple from
                // adding a bar: L = 3000, st = 200 gives 16 bars about 193.3 apart, while L = 2100
                // gives 11 bars 200 apart.
                int n = Math.Max(2, (int)Math.Ceiling((L - 100) / st - 1e-9) + 1);
                var res = new double[n];
                for (int i = 0; i < n; i++) res[i] = 50 + i * (L - 100) / (n - 1);
                return res;
            };

            // Thép trên: móc ở Xe từ Z2 lên Z1, chạy theo Z1 về C1 rồi bẻ xuống.
            var topL = b1 == null ? null : Set(b1, "thép lớp trên bản dốc");
            foreach (double s in xs(s1v))
            {
                double rlen = runLen(s);
                // The 0.5 tolerance counts positions at full width as full; these take bar 1 and
                // need three dims.
                if (rlen >= B - 0.5)
                {
                    if (topL != null && b1.Dims != null && b1.Dims.Length >= 3)
                    {
                        var pe = Exact(new List<double[]>
                        {
                            new[] { g.Xe, g.Z2(g.Xe) }, new[] { g.Xe, g.Z1(g.Xe) },
                            new[] { g.C1, g.Z1(g.C1) }, new[] { g.C1, g.C1 }
                        }, b1.Dims);
                        topL.Lines.Add(pe.Select(q => W(s, q[0], q[1])).ToArray());
                    }
                }
                else
                {
                    // A hip bar stops hip short of the cut edge, and it is not placed if its run
                    // past C1 is under 100.
                    double d0 = rlen - hip;
                    if (b1A != null && d0 - g.C1 >= 100)
                    {
                        // Ở góc vát: thanh 1A, ngắn lại theo chiều dài còn lại.
                        var pe = new List<double[]>();
                        pe.Add(new[] { d0, g.Z1(d0) });
                        pe.Add(new[] { g.C1, g.Z1(g.C1) });
                        pe.Add(new[] { g.C1, g.C1 });
                        // The 1A lengths are derived: the run from d0 to C1 divided by g.Cs, and
                        // the drop from Z1(C1) to C1, both rounded. Their lengths vary, so each
                        // bar gets its own group with Geo set to their sum.
                        var dims = new[] { (int)Math.Round((d0 - g.C1) / g.Cs), (int)Math.Round(g.Z1(g.C1) - g.C1) };
                        var ep = Exact(pe, dims);
                        var S = Set(b1A, "thép lớp trên bản dốc ở góc giao mái");
                        S.Geo = dims.Sum();
                        S.Lines.Add(ep.Select(q => W(s, q[0], q[1])).ToArray());
                        Add(e, S);
                    }
                }
            }
            Add(e, topL);

            // Thép dưới: chạy theo Z2 từ d0 - 15 về X2 rồi bẻ tới C1; ở góc vát dùng thanh 2A.
            var botL = b2 == null ? null : Set(b2, "thép lớp dưới bản dốc");
            foreach (double s in xs(s3v))
            {
                double rlen = runLen(s);
                // Full-width positions use bar 2 from Xe, while hip positions use bar 2A from rlen
                // - hip. Either bar starts 15 short of d0 and needs 100 of run past X2.
                double d0 = rlen >= B - 0.5 ? g.Xe : (rlen - hip);
                var bar = rlen >= B - 0.5 ? b2 : b2A;
                if (bar != null && (d0 - 15) - g.X2 >= 100)
                {
                    int n1 = (int)Math.Round((d0 - 15 - g.X2) / g.Cs), n2 = (int)Math.Round(g.Z2(g.X2) - g.C1);
                    var dims = new[] { n1, n2 };
                    // Bar 2 with two dims keeps its scheduled lengths; otherwise the derived
                    // lengths are used.
                    if (bar == b2 && b2.Dims != null && b2.Dims.Length >= 2) dims = new[] { b2.Dims[0], b2.Dims[1] };
                    var pe = new List<double[]>();
                    pe.Add(new[] { d0 - 15, g.Z2(d0 - 15) });
                    pe.Add(new[] { g.X2, g.Z2(g.X2) });
                    pe.Add(new[] { g.X2, g.C1 });
                    var ep = Exact(pe, dims);
                    var pts = ep.Select(q => W(s, q[0], q[1])).ToArray();
                    // botL is non-null here because bar can equal b2 only when b2 exists.
                    if (bar == b2) botL.Lines.Add(pts);
                    else
                    {
                        var S = Set(bar, "thép lớp dưới bản dốc ở góc giao mái");
                        S.Geo = dims.Sum();
                        S.Lines.Add(pts);
                        Add(e, S);
                    }
                }
            }
            Add(e, botL);

            // Thép phân bố chạy dọc tuyến, rải từ x0 đến x1 theo bước s2, cách hai đầu 50.
            double sn = Math.Sin(g.Th);
            // Điểm đầu / cuối thanh: lùi theo góc vát nếu có, nếu không thì cách mép A.
            Func<double, double> lo = x => g.H1 ? x + hip : g.A;
            // lo and hi take the bar's position across the width; at a hip end the bar starts hip
            // past that position. Example: L = 3000 with both hips, position 400: lo = 430, hi =
            // 2570.
            Func<double, double> hi = x => L - (g.H2 ? x + hip : g.A);
            Action<Bar, double, double, Func<double, double>, double, string> along = (b, x0, x1, zf, off, @where) =>
            {
                if (b == null) return;
                // w is the span along the slope: (x1 - x0) divided by g.Cs. The count follows the
                // same rule as xs, using s2.
                double w = (x1 - x0) / g.Cs;
                int n = Math.Max(2, (int)Math.Ceiling((w - 100) / s2v - 1e-9) + 1);
                bool flat = !g.H1 && !g.H2;           // không vát góc: mọi thanh cùng chiều dài, gộp một nhóm
                var G = flat ? Set(b, @where) : null;
                for (int i = 0; i < n; i++)
                {
                    double s = x0 + (50 + i * (w - 100) / (n - 1)) * g.Cs;
                    double len = hi(s) - lo(s);
                    // Bars of length 100 or less, near a hip apex, are skipped.
                    if (len <= 100) continue;
                    // off moves the point by off·sin(Th) across and -off·g.Cs in height, lifting
                    // it off the layer surface by half diameters.
                    double y = s + off * sn, z = zf(s) - off * g.Cs, x = lo(s);
                    var ln = new[] { W(x, y, z), W(x + Math.Round(len), y, z) };
                    // With hips each bar gets its own group, with Geo set to its rounded length.
                    if (flat) G.Lines.Add(ln);
                    else { var S = Set(b, @where); S.Geo = Math.Round(len); S.Lines.Add(ln); Add(e, S); }
                }
                if (G != null) Add(e, G);
            };
            // Top distribution bars follow Z1 from C1 to Xe, offset by half diameters. Bottom ones
            // follow Z2 from X2 to Xe - 15, offset with the opposite sign.
            along(b3, g.C1, g.Xe, g.Z1, g.D1 / 2 + g.D2 / 2, "thép phân bố lớp trên bản dốc");
            along(b4, g.X2, g.Xe - 15, g.Z2, -(g.D3 / 2 + g.D2 / 2), "thép phân bố lớp dưới bản dốc");
        }
    }
}
