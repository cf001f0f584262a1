/*
 * Works out the reinforcement, the concrete and formwork quantities, and two detail drawings for a
 * sloped slab strip that joins a flat slab to a masonry wall. Build turns the parameter dictionary
 * into a Geo. Compute uses that Geo to place bars along the strip length (Pos) and across the
 * slope (DistX), and turns the resulting segment lists into Bar records with keys "1", "1A", "2",
 * "2A", "3" and "4". Sec and Plan rebuild the same Geo from the same dictionary and look up those
 * keys in the Res from Compute to label the drawing. Keys read with p[...] must be present, or the
 * lookup throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TorvoLia
{
    // Bản dốc nối giữa sàn phẳng và tường xây: cốt thép, khối lượng và bản vẽ chi tiết.
    public static class VomDoc
    {
        /// <summary>
        /// Clearance subtracted from the available run at a hip end before a bar is cut. Compute,
        /// Plan0 and Geo.Lo/Hi all use this same value, so the drawn bars match the counted ones.
        /// </summary>
        const double HipC = 30.0;

        /// <summary>
        /// Returns def when the key is absent, so optional parameters never throw, unlike the
        /// p[...] lookups used for required ones.
        /// </summary>
        static double V(Dictionary<string, double> p, string k, double def = 0.0)
        {
            double v; return p.TryGetValue(k, out v) ? v : def;
        }
        static string I(double v) { return Calc.I(v); }
        static double[] pt(double x, double y) { return new double[] { x, y }; }

        /// <summary>
        /// The strip is enabled only when "vom" is present and positive; a missing key counts as
        /// off.
        /// </summary>
        public static bool On(Dictionary<string, double> p) { return V(p, "vom", 0) > 0; }

        // ---------------- hình học ----------------
        public class Geo
        {
            public double Th, Tn, Cs;       // góc dốc (rad), tan, cos
            public double B, T, Ts, He, Ov, Bd, Hd, Tw, L, A, D1, D3, D2;
            public double C1, C3;           // khoảng bảo vệ theo đường vuông góc mái
            public double Xe, X2;           // ranh ngang thép lớp trên / dưới bản dốc
            public double Xi;               // giao mặt dưới bản dốc với mặt sàn phẳng
            public double ZBeam;            // đáy dầm thu
            /// <summary>
            /// Whether the start and the end of the strip along L are cut by a hip line.
            /// </summary>
            public bool H1, H2;

            public double Zt(double x) { return He + x * Tn; }                      // mặt trên bản dốc
            public double Zb(double x) { return He + x * Tn - T / Cs; }             // mặt dưới bản dốc
            public double Z1(double x) { return Zt(x) - C1 / Cs; }                  // đường thép lớp trên
            public double Z2(double x) { return Zt(x) - (T - C3) / Cs; }            // đường thép lớp dưới
            /// <summary>
            /// With a hip at the start, the hip line at projection x lies x along L, so bars begin
            /// HipC beyond it; otherwise they begin at cover A.
            /// </summary>
            public double Lo(double x) { return H1 ? x + VomDoc.HipC : A; }         // cự ly bắt đầu thép trên
            public double Hi(double x) { return H2 ? L - (x + VomDoc.HipC) : (L - A); }
            /// <summary>
            /// Projected run available at position s along L: B in the middle, and less near a hip
            /// end. Example: B = 1000, L = 5000, H1 set, s = 300 gives 300.
            /// </summary>
            public double Run(double s) { double r = B; if (H1) r = Math.Min(r, s); if (H2) r = Math.Min(r, L - s); return r; }
        }

        // ---------------- tính ----------------
        public static Res Compute(Dictionary<string, double> p)
        {
            Res r = new Res();
            // The result height is the slab thickness t1.
            r.H = p["t1"];
            Geo g = Build(p);
            // The bottom bar spacing s3 falls back to the top spacing s1.
            double s1 = p["s1"], s3 = V(p, "s3", s1), s2 = p["s2"];
            string dc1 = "Ø" + I(g.D1) + "a" + I(s1), dc3 = "Ø" + I(g.D3) + "a" + I(s3), dc2 = "Ø" + I(g.D2) + "a" + I(s2);

            // thép 1, 2: song song mép dốc, cắt ở góc giao mái
            var DT = new List<double[]>(); var DTc = new List<double[]>();
            var DD = new List<double[]>(); var DDc = new List<double[]>();
            // A position with the full run (within 0.5 of B) gets a hooked bar reaching Xe.
            // Otherwise the bar is cut HipC short of the hip line and kept only if at least 100
            // remains past C1. Example: run 300, C1 = 26 gives xt = 270, so 244 is kept.
            foreach (double u in Pos(g.L, s1))
            {
                double s = u, run = g.Run(s);
                if (run >= g.B - 0.5) { DT.Add(Dims1(g, g.Xe, true)); continue; }
                double xt = run - VomDoc.HipC;
                if (xt - g.C1 >= 100) DTc.Add(Dims1(g, xt, false));
            }
            // Bottom bars follow the same rule, but they start at X2 and stop 15 short of the cut
            // line.
            foreach (double u in Pos(g.L, s3))
            {
                double s = u, run = g.Run(s);
                if (run >= g.B - 0.5) { DD.Add(Dims2(g, g.Xe)); continue; }
                double xt = run - VomDoc.HipC;
                if (xt - 15 - g.X2 >= 100) DDc.Add(Dims2(g, xt));
            }

            Action<Bar> add = b => { if (b != null) r.Bars.Add(b); };
            // Full-run bars are all identical, so one record built from DT[0] and the count is
            // enough. VarBar returns null for an empty list, and add skips null.
            if (DT.Count > 0) { Bar b = Calc.Bar("1", "Thép lớp trên bản dốc", g.D1, "Vm", DT[0], DT.Count, dc1); b.Mark = "1"; add(b); }
            add(VarBar("1A", "1A", "Thép lớp trên bản dốc ở góc giao mái", g.D1, "Vs", DTc, dc1));
            if (DD.Count > 0) { Bar b = Calc.Bar("2", "Thép lớp dưới bản dốc", g.D3, "Vs", DD[0], DD.Count, dc3); b.Mark = "2"; add(b); }
            add(VarBar("2A", "2A", "Thép lớp dưới bản dốc ở góc giao mái", g.D3, "Vs", DDc, dc3));
            // thép phân bố 3, 4: song song mép mái
            var Z3 = Enumerable.ToList(Enumerable.Select(DistX(g, g.C1, g.Xe, s2), delegate (double x)
            {
                return new double[] {
                    (g.Hi(x) - g.Lo(x))
                };
            }));
            // Bottom distribution bars span X2 to Xe - 15, the same range as the bottom main bar.
            var Z3c = Enumerable.ToList(Enumerable.Select(DistX(g, g.X2, g.Xe - 15, s2), delegate (double x)
            {
                return new double[] {
                    (g.Hi(x) - g.Lo(x))
                };
            }));
            // Bars of 100 or less are dropped; Plan0 skips the same short lines.
            add(VarBar("3", "3", "Thép phân bố lớp trên bản dốc", g.D2, "I", Enumerable.ToList(Enumerable.Where(Z3, delegate (double[] q)
            {
                return q[0] > 100;
            })), dc2));
            add(VarBar("4", "4", "Thép phân bố lớp dưới bản dốc", g.D2, "I", Enumerable.ToList(Enumerable.Where(Z3c, delegate (double[] q)
            {
                return q[0] > 100;
            })), dc2));

            // bê tông, ván khuôn
            int nh = (g.H1 ? 1 : 0) + (g.H2 ? 1 : 0);
            double hien = g.B * g.L - nh * g.B * g.B / 2.0;
            // Dividing by Cs turns projected area into sloped area before multiplying by T.
            r.Parts.Add(new Part { Code = "BTOV", Name = "Bê tông bản dốc dày " + I(g.T) + ", hình chiếu " + I(g.B) + ", dài mép mái " + I(g.L),
                V = hien / g.Cs * g.T / 1e9 });
            // Formwork is the sloped soffit plus the end face, T high, along the straight edge L -
            // nh·B.
            r.Parts.Add(new Part { Code = "VKOV", Name = "Ván khuôn đáy, đầu bản dốc", V = (hien / g.Cs + g.T * (g.L - nh * g.B)) / 1e6 });
            return Calc.Done(r);
        }

        public static Geo Build(Dictionary<string, double> p)
        {
            Geo g = new Geo();
            // The slope angle defaults to 26°.
            g.Th = V(p, "goc", 26) * Math.PI / 180.0;
            g.Tn = Math.Tan(g.Th); g.Cs = Math.Cos(g.Th);
            g.B = p["B"]; g.T = p["t1"]; g.Ts = V(p, "ts", 120); g.Ov = V(p, "ov", 450);
            g.Bd = p["bd"]; g.Hd = p["hd"]; g.Tw = V(p, "tw", 150);
            // A positive "he" is used as given; otherwise the slab's top height at the foot is Ts
            // + 0.72·T.
            g.He = V(p, "he", 0) > 0 ? p["he"] : g.Ts + 0.72 * g.T;
            g.L = p["L"]; g.A = p["a"]; g.D1 = p["d1"];
            // The bottom bar diameter defaults to d1 when "d3" is missing or not positive.
            g.D3 = V(p, "d3", 0) > 0 ? p["d3"] : p["d1"]; g.D2 = p["d2"];
            // Cover to bar centre, measured perpendicular to the slope.
            g.C1 = g.A + g.D1 / 2.0;
            g.C3 = g.A + g.D3 / 2.0;
            g.Xe = g.B - g.C1;
            // The bottom bar's vertical leg sits just inside the top bar's leg. Example: a = 20,
            // d1 = d3 = 12 gives C1 = 26 and X2 = 26 + 6 + 6 + 2 = 40.
            g.X2 = g.C1 + g.D1 / 2.0 + g.D3 / 2.0 + 2;
            // Projection at which the slab soffit reaches level Ts, clamped at 0. Example: Ts =
            // 120, T = 100, He = 192 at 26° gives Zb(0) ≈ 80.7 and Xi ≈ 80.5.
            g.Xi = Math.Max(0, (g.Ts - g.Zb(0)) / g.Tn);
            // Bottom of the collecting beam, measured from the slope's top surface at x = Ov.
            g.ZBeam = g.Zt(g.Ov) - g.Hd;
            g.H1 = V(p, "hip1", 1) > 0; g.H2 = V(p, "hip2", 1) > 0;
            return g;
        }

        // kích thước thanh 1 (có móc: thêm đoạn đầu) và thanh 2
        static double[] Dims1(Geo g, double xTop, bool hook)
        {
            // Vertical leg from the top bar line at C1 down to z = C1.
            double vuong = g.Z1(g.C1) - g.C1;
            double doc = (xTop - g.C1) / g.Cs;
            // The segment order is hook, sloped run, vertical leg, which is the same order as the
            // "up" polyline in Sec0. The hook spans Z1 - Z2 at the top end.
            return hook
                ? new double[] { (g.T - g.C1 - g.C3) / g.Cs, doc, vuong }
                : new double[] { doc, vuong };
        }
        static double[] Dims2(Geo g, double xTop)
        {
            // Sloped run from X2 to 15 short of xTop, then a vertical leg down to z = C1, matching
            // the "lo" polyline in Sec0.
            return new double[] { (xTop - 15 - g.X2) / g.Cs, g.Z2(g.X2) - g.C1 };
        }
        static Bar VarBar(
            string key,
            string mark,
            string name,
            double d,
            string type,
            List<double[]> dims,
            string lab
        )
        {
            if (dims.Count == 0)
            {
                return null;
            }

            // A bar longer than this limit gets ceil(rl / L) - 1 splices, each adding lap.
            // Example: rl = 13000, L = 11700 gives one splice.
            double L = Ctx.G("Lmax");
            double lap = Tcvn.Lap(d, 0, null);
            double total = 0;
            int nS = 0;
            List<int> lens = new List<int>();
            foreach (double[] q in dims)
            {
                // Segments are rounded one by one before summing, so the length agrees with the
                // rounded dimensions shown.
                double rl = Math.Round(q.Sum(x => Math.Round(x)));
                int n = rl > L ? (int)Math.Ceiling(rl / L) - 1 : 0;
                nS = Math.Max(nS, n);
                total += rl + n * lap;
                lens.Add((int)Math.Round(rl + n * lap));
            }
            // Every entry in dims is taken to have as many segments as the first.
            int nRow = dims[0].Length;
            int[] lo = new int[nRow];
            int[] hi = new int[nRow];
            // Per-segment minimum and maximum over all bars. Dims takes the maximum, Avg marks any
            // segment that varies, and Txt shows a varying segment as "lo÷hi".
            for (int i = 0; i < nRow; i++)
            {
                int ii = i;
                lo[i] = (int)Math.Round(dims.Min(q => q[ii]));
                hi[i] = (int)Math.Round(dims.Max(q => q[ii]));
            }

            Bar bar = new Bar
            {
                Key = key,
                Name = name,
                D = (int)d,
                Type = type,
                Dims = hi,
                Len = (int)Math.Round(total / dims.Count),
                N = dims.Count,
                Nl = nS,
                Lab = lab,
                Mark = mark,
                Avg = lo.Where((v, i) => v != hi[i]).Any(),
                Lens = lens.ToArray()
            };
            bar.Txt = Enumerable.Range(0, nRow)
                .Select(i => lo[i] == hi[i] ? hi[i].ToString() : lo[i] + "÷" + hi[i])
                .ToArray();
            return bar;
        }

        // vị trí thanh dọc theo L, cách hai đầu 50
        static double[] Pos(double L, double s)
        {
            // At least two positions, evenly spread from 50 to L - 50 with spacing no more than s.
            // The 1e-9 keeps exact multiples from rounding up. Example: L = 1000, s = 200 gives
            // 900 / 200 = 4.5, so 6 bars at 180.
            int n = Math.Max(2, (int)Math.Ceiling((L - 100) / s - 1e-9) + 1);
            double[] p = new double[n];
            for (int i = 0; i < n; i++) p[i] = 50 + i * (L - 100) / (n - 1);
            return p;
        }

        // x theo hình chiếu B, số thanh chia trên chiều dài nghiêng (x1 - x0)/cos
        static double[] DistX(Geo g, double x0, double x1, double s)
        {
            // Spacing is laid out along the sloped length and each point is then projected back
            // onto x with Cs.
            double L = (x1 - x0) / g.Cs;
            int n = Math.Max(2, (int)Math.Ceiling((L - 100) / s - 1e-9) + 1);
            double[] p = new double[n];
            for (int i = 0; i < n; i++) p[i] = x0 + (50 + i * (L - 100) / (n - 1)) * g.Cs;
            return p;
        }

        // ---------------- bản vẽ chi tiết ----------------
        public static Dwg Sec(Mong it, Dictionary<string, double> p, Res r)
        {
            double a = Ctx.G("sDet");
            // The section uses a fixed factor of 2, whereas Plan derives its factor from L.
            double S = 2.0;
            Dwg d = Sec0(it, p, r, a / S);
            d.Enlarge(S, a);
            return d;
        }

        static Dwg Sec0(Mong it, Dictionary<string, double> p, Res r, double S)
        {
            Dwg d = new Dwg(S);
            Geo g = Build(p);
            double B = g.B, T = g.T, Ts = g.Ts, Ov = g.Ov, Bd = g.Bd, Tw = g.Tw, He = g.He;
            // The flat slab is drawn 450 past B; xg is the far face of the beam.
            double xe = B + 450, xg = Ov + Bd;

            // bao
            var pts = new List<double[]> { pt(xe, 0) };
            // dầm thu đặt trong Ov x Bd
            if (g.ZBeam < -1)
            {
                pts.AddRange(new[] { pt(xg, 0), pt(xg, g.ZBeam), pt(Ov, g.ZBeam), pt(Ov, 0) });
            }
            // The outline runs along the soffit, up the foot edge, along the slope top, down the
            // top end, back along the soffit to xg, and out along the flat slab.
            pts.Add(pt(0, 0)); pts.Add(pt(0, He)); pts.Add(pt(B, g.Zt(B))); pts.Add(pt(B, g.Zb(B)));
            pts.Add(pt(xg, g.Zb(xg))); pts.Add(pt(xg, Ts)); pts.Add(pt(xe, Ts));
            d.P(pts, false, "BT");
            VBrk(d, xe, 0, Ts);
            // phần sàn phẳng bên trái dầm thu
            if (g.Xi < Ov - 20)
            {
                d.P(new List<double[]> { pt(g.Xi, Ts), pt(Ov, Ts), pt(Ov, g.Zb(Ov)) }, true, "BT");
            }
            // tường xây dưới bản dốc
            double xt = B - Tw;
            // The wall is drawn only when it clears the beam face by more than 50.
            if (xt > xg + 50)
            {
                d.P(new List<double[]> { pt(xt, Ts), pt(xt, g.Zb(xt)), pt(B, g.Zb(B)), pt(B, Ts) }, false, "BT", "DASHED");
            }

            // --- thép chịu lực ---
            var up = new List<double[]> { pt(g.Xe, g.Z2(g.Xe)), pt(g.Xe, g.Z1(g.Xe)), pt(g.C1, g.Z1(g.C1)), pt(g.C1, g.C1) };
            var lo = new List<double[]> { pt(g.Xe - 15, g.Z2(g.Xe - 15)), pt(g.X2, g.Z2(g.X2)), pt(g.X2, g.C1) };
            d.P(up, false, "THEP"); d.P(lo, false, "THEP");
            double sn = Math.Sin(g.Th), cs = g.Cs;
            // Offsets a point by k along the downward normal of the slope. A positive k puts top
            // distribution bars below the top main bar, and a negative k puts bottom ones above
            // the bottom main bar.
            Func<double[], double, double[]> nrm = delegate (double[] q, double k)
            {
                return pt(q[0] + k * sn, q[1] - k * cs);
            };
            // The same DistX calls as in Compute, so the drawn dots match bars 3 and 4.
            var x1 = Enumerable.Select(DistX(g, g.C1, g.Xe, p["s2"]), delegate (double x)
            {
                return nrm(pt(x, g.Z1(x)), g.D1 / 2 + g.D2 / 2);
            }).ToList();
            var x2 = Enumerable.Select(DistX(g, g.X2, g.Xe - 15, p["s2"]), delegate (double x)
            {
                return nrm(pt(x, g.Z2(x)), -(g.D3 / 2 + g.D2 / 2));
            }).ToList();
            foreach (double[] q in x1.Concat(x2))
            {
                d.Bar(q[0], q[1], g.D2);
            }

            // --- ký hiệu thanh ---
            double yL1 = g.Zt(B) + 7 * S, yL2 = Math.Min(0, g.ZBeam) - 6 * S;
            // Falls back to the hip-cut bars when no full-run bar exists.
            Bar s1 = r.BarOf("1") ?? r.BarOf("1A");
            Bar s2 = r.BarOf("2") ?? r.BarOf("2A");
            Bar s3 = r.BarOf("3"), s4 = r.BarOf("4");
            if (s1 != null)
            {
                double tx = g.C1 + (g.Xe - g.C1) * 0.22;
                d.Tag(tx, g.Z1(tx), tx + 2 * S, yL1, "1", s1.Lab + " (lớp trên)");
            }
            if (s3 != null && x1.Count > 0)
            {
                Co cg = Co.Group(x1, "3", s3.Lab + " (lớp trên)");
                double lx = B + 4 * S, ylv = yL1 + 6 * S;
                double[] jun = d.GroupLine(cg, lx, ylv);
                if (jun != null) d.L(jun[0], jun[1], lx, ylv, "KT");
                d.Shelf(lx, ylv, "3", cg.Lab, true);
            }
            if (s2 != null)
            {
                // The bottom bar label is placed at least 60 past the beam face.
                double tx = xg + Math.Max(60, (xt - xg) * 0.30);
                d.Tag(tx, g.Z2(tx), tx + 2 * S, yL2, "2", s2.Lab + " (lớp dưới)");
            }
            if (s4 != null && x2.Count > 0)
            {
                Co cg = Co.Group(x2, "4", s4.Lab + " (lớp dưới)");
                double lx = B + 4 * S, ylv = yL2 - 6 * S;
                double[] jun = d.GroupLine(cg, lx, ylv);
                if (jun != null) d.L(jun[0], jun[1], lx, ylv, "KT");
                d.Shelf(lx, ylv, "4", cg.Lab, true);
            }

            // --- kích thước ---
            double yBot = yL2 - 16 * S;
            d.ChainH(new[] { 0, g.Ov, xg, B }, Math.Min(0, g.ZBeam), yBot);
            d.DimV(0, He, 0, -7 * S);
            d.DimV(0, Ts, xe, xe + 4 * S);
            d.DimV(g.Zb(B), g.Zt(B), B, B + 4 * S);

            // --- ghi chú ---
            double gx = B * 0.55;
            // The label is rotated by the slope angle in degrees so it follows the slope.
            d.T(gx - 3 * S * Math.Sin(g.Th), g.Zt(gx) + 2 * S, "DỐC " + I(V(p, "goc", 26)) + "°, DÀY " + I(T), 2.2, 'c', 'b', V(p, "goc", 26));
            d.T(xg + (xt - xg) * 0.62, Ts + 1.2 * S, "RỖNG", 2.2, 'c', 'b');
            if (xt > xg + 50) d.T(xt + Tw / 2, Ts + 1.2 * S, "TƯỜNG XÂY " + I(Tw), 2.2, 'l', 'm', 90);
            d.T(xe - 2 * S, -2.5 * S, "SÀN PHẲNG DÀY " + I(Ts), 2.2, 'r', 't');
            d.Title(B / 2, yBot - 20 * S, "MẶT CẮT " + it.Name, "L = " + I(g.L) + " (DÀI MÉP MÁI)");
            List<string> note = new List<string> { "GHI CHÚ:" };
            // Notes are added only for bars and hips that actually occur.
            if (r.BarOf("1A") != null || r.BarOf("2A") != null) note.Add("- 1A, 2A: thanh 1, 2 ở góc giao mái, cắt theo đường giao mái (dài thay đổi).");
            if (g.H1 || g.H2) note.Add("- 3, 4: thép phân bố song song mép mái, cắt theo đường giao mái (dài thay đổi).");
            note.Add("- Thép sàn phẳng (hai lớp, chạy tới mép mái): xem mặt bằng thép sàn.");
            double voff = yBot - 34 * S;
            for (int i = 0; i < note.Count; i++)
                d.T(0, voff - i * 4.5 * S, note[i], 2.5, 'l', 'b', 0.0, "TEXT", i == 0);
            return d;
        }

        // ---------------- mặt bằng thép dải mái ----------------
        public static Dwg Plan(Mong it, Dictionary<string, double> p, Res r)
        {
            double a = Ctx.G("sDet");
            // The factor is capped at 1 and shrinks in proportion once L exceeds 170·a.
            double S = Math.Min(1.0, 170.0 * a / p["L"]);
            Dwg d = Plan0(it, p, r, a / S);
            d.Enlarge(S, a);
            return d;
        }

        static Dwg Plan0(Mong it, Dictionary<string, double> p, Res r, double S)
        {
            Dwg d = new Dwg(S);
            Geo g = Build(p);
            double L = g.L, B = g.B;
            // The top edge is shortened by B at each hip end, so the outline is a trapezoid with
            // 45° hips.
            double v1 = g.H1 ? B : 0, v2 = g.H2 ? L - B : L;

            d.P(new List<double[]> { pt(0, 0), pt(L, 0), pt(v2, B), pt(v1, B) }, true, "BT");
            // The same cut rule as Compute for bars 1 and 1A. Plan x runs along L and y across the
            // slope.
            foreach (double u in Pos(L, p["s1"]))
            {
                double x = u, run = g.Run(x);
                double xt = run >= B - 0.5 ? g.Xe : run - VomDoc.HipC;
                if (xt - g.C1 < 100) continue;
                d.L(x, g.C1, x, xt, "THEP");
            }
            // Distribution bars are drawn at y equal to their projected position, from Lo to Hi.
            foreach (double u in DistX(g, g.C1, g.Xe, p["s2"]))
            {
                double x = u, y1 = g.Lo(x), y2 = g.Hi(x);
                if (y2 - y1 <= 100) continue;
                d.L(y1, x, y2, x, "THEP", "DASHED");
            }
            double y0 = -10 * S;
            // Hip break points enter the dimension chain only where a hip exists.
            var xs = new List<double> { 0 }; if (g.H1) xs.Add(B); if (g.H2) xs.Add(L - B); xs.Add(L);
            d.ChainH(xs, 0, y0);
            d.DimV(0, B, L, L + 6 * S);
            double y1b = y0 - 7 * S;
            if (g.H1) d.T(B / 2, y1b, "1A, 2A", 2.5, 'c', 't');
            d.T((v1 + v2) / 2, y1b, "1, 2", 2.5, 'c', 't');
            if (g.H2) d.T(L - B / 2, y1b, "1A, 2A", 2.5, 'c', 't');
            d.T(L / 2, B + 1.5 * S, "ĐỈNH DỐC (ĐẦU BẢN TỰA TƯỜNG XÂY)", 2.2, 'c', 'b');
            d.T(L + 14 * S, B / 2, "3, 4: song song mép mái", 2.2, 'l', 'm');
            d.T(L / 2, y1b - 6 * S, "MÉP MÁI (CHÂN DỐC)", 2.2, 'c', 't');
            d.Title(L / 2, y1b - 18 * S, "SƠ ĐỒ THÉP DẢI MÁI " + it.Name, "(HÌNH CHIẾU BẰNG)");
            return d;
        }

        // ký hiệu đường cắt gãy theo phương đứng
        static void VBrk(Dwg d, double x, double y0, double y1)
        {
            // Zig-zag size and the overrun past each end both scale with the drawing's S.
            double ym = (y0 + y1) / 2, w = 1.4 * d.S;
            d.P(new List<double[]> { pt(x, y0 - d.S), pt(x, ym - w), pt(x + w, ym - w / 2),
                pt(x - w, ym + w / 2), pt(x, ym + w), pt(x, y1 + d.S) }, false, "BT");
        }
    }
}
