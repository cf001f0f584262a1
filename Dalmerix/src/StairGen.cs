/*
 * Builds a staircase in plan and section from the parameters in a StairP. Build checks the input,
 * makes the step count odd, and lays out tread, winder and landing polygons with Rect or Spiral.
 * Draw then turns those polygons into plan entries, Section cuts them into a section view, and
 * Mirror flips the plan when Dir is 1. CutAt, Treads and KcLayout rerun the same layout to give,
 * in turn, a section along a chosen line, the tread polygons alone, and a grouping of flights,
 * turns and beams. All results collect in one StairOut, which Preview shifts and maps onto layers
 * in a Dwg, with the section placed to the right of the plan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia
{
    /// <summary>
    /// There are no static fields. Each public call builds its own StairOut or KcGeo, so separate
    /// calls share no state.
    /// </summary>
    public static class StairGen
    {
        // ---------------------------------------------------------------
        #region Hình học 2D
        private static double[] V(double x, double y) { return new double[] { x, y }; }
        /// <summary>
        /// Points and vectors are two-element double arrays. Add, Sub and Mul always return a new
        /// array. This matters because one point object, such as a winder corner, is stored in
        /// several polygons at once.
        /// </summary>
        private static double[] Add(double[] a, double[] b) { return V(a[0] + b[0], a[1] + b[1]); }
        private static double[] Sub(double[] a, double[] b) { return V(a[0] - b[0], a[1] - b[1]); }
        private static double[] Mul(double[] a, double k) { return V(a[0] * k, a[1] * k); }
        /// <summary>
        /// Gives p + a·d + b·n: a point a along the walking direction d and b along the normal n.
        /// In Rect a negative b moves toward the outer side of a flight; for example, Lin(px, u, L,
        /// nrm, -W) is the far outer corner of a landing of length L.
        /// </summary>
        private static double[] Lin(double[] p, double[] d, double a, double[] n, double b)
        { return V(p[0] + d[0] * a + n[0] * b, p[1] + d[1] * a + n[1] * b); }
        /// <summary>
        /// Maps (x, y) to (-y, x), so (1, 0) becomes (0, 1). This is how Rect keeps nrm on the left
        /// of u after every turn.
        /// </summary>
        private static double[] Rot90(double[] v) { return V(-v[1], v[0]); }     // ngược chiều kim đồng hồ
        private static double Len(double[] v) { return Math.Sqrt(v[0] * v[0] + v[1] * v[1]); }
        /// <summary>
        /// A vector shorter than 1e-12 gives (1, 0) instead of dividing by zero, so repeated points
        /// still produce a usable direction.
        /// </summary>
        private static double[] Nrm(double[] v) { double l = Len(v); return l < 1e-12 ? V(1, 0) : V(v[0] / l, v[1] / l); }
        /// <summary>
        /// Returns degrees in the range -180..180, because it uses Atan2.
        /// </summary>
        private static double Deg(double[] v) { return Math.Atan2(v[1], v[0]) * 180.0 / Math.PI; }
        private static double Dot(double[] a, double[] b) { return a[0] * b[0] + a[1] * b[1]; }
        /// <summary>
        /// Clamps interpolation fractions, so a point past either end of a tread or fan takes that
        /// end's height.
        /// </summary>
        private static double Cl01(double v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }

        /// <summary>Đổi góc để chữ không nằm ngược.</summary>
        public static double Readable(double a)
        {
            // The C# % operator keeps the sign, so -30 first becomes -30 and then 330. After this
            // line the angle lies in 0..360.
            a %= 360; if (a < 0) a += 360;
            // Angles past 90 are turned by 180, and those past 270 are moved to negative values,
            // so text never reads upside down. For example, 200 becomes 20, 300 becomes -60, and
            // exactly 90 stays 90. The 0.001 margins decide the borderline cases.
            if (a > 90.001 && a <= 270.001) a -= 180; else if (a > 270.001) a -= 360;
            return a;
        }

        /// <summary>Trọng tâm đa giác (công thức diện tích).</summary>
        private static double[] Centroid(List<double[]> p)
        {
            // Uses the shoelace sums: a builds up twice the signed area, so dividing cx and cy by
            // 3a gives the area-weighted centroid for either winding direction.
            double a = 0, cx = 0, cy = 0;
            for (int i = 0; i < p.Count; i++)
            {
                double[] P = p[i], Q = p[(i + 1) % p.Count];
                double c = P[0] * Q[1] - Q[0] * P[1]; a += c; cx += (P[0] + Q[0]) * c; cy += (P[1] + Q[1]) * c;
            }
            // A polygon of (near) zero area, for example one with all points in a line, falls back
            // to the plain mean of its vertices.
            if (Math.Abs(a) < 1e-9) return V(p.Average(q => q[0]), p.Average(q => q[1]));
            return V(cx / (3 * a), cy / (3 * a));
        }

        /// <summary>
        /// Places the dimension line off units from the segment midpoint, in the direction outDir.
        /// The text stays on the line unless it is too long for the segment.
        /// </summary>
        private static void AddDim(StairOut o, double[] a, double[] b, double[] outDir, double off, double S, string txt)
        {
            double[] mid = Mul(Add(a, b), 0.5);
            var d = new StairDim { A = a, B = b, L = Add(mid, Mul(outDir, off)), Txt = txt };
            // Text is estimated at 1.5·S per character. With S = 100, "1200" needs 600; a 900
            // segment allows 800, so the text stays. A 500 segment allows only 400, so the text
            // moves another 5.5·S outward.
            if (1.5 * S * txt.Length > Len(Sub(b, a)) - 1.0 * S)
                d.T = Add(mid, Mul(outDir, off + 5.5 * S));
            o.Dims.Add(d);
        }
        #endregion

        #region Chuỗi & cao trình
        /// <summary>
        /// Values within 0.05 of a whole number print as integers, others with one decimal, always
        /// with a dot as separator. For example, 1199.97 gives "1200" and 162.5 gives "162.5".
        /// </summary>
        private static string F0(double v)
        {
            return Math.Abs(v - Math.Round(v)) < 0.05 ? Math.Round(v).ToString("0", CultureInfo.InvariantCulture)
                : v.ToString("0.#", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Converts millimetres to metres with three decimals and adds a plus sign for zero and
        /// above. 3150 gives "+3.150"; negative values take the minus from the format.
        /// </summary>
        private static string Lv(double mm)
        {
            double mt = mm / 1000.0;
            return (mt >= 0 ? "+" : "") + mt.ToString("0.000", CultureInfo.InvariantCulture);
        }
        #endregion

        // ---------------------------------------------------------------
        #region Dựng
        public static StairOut Build(StairP p, double S)
        {
            // Does the full plan-and-section run. It lays out the surfaces, adds summary and
            // comfort warnings, draws the plan, builds the section if asked, and mirrors the plan
            // last.
            var o = new StairOut();
            var fixes = new List<string>();
            // From here on, p is the checked copy. Any messages that Checked adds to fixes are
            // joined into a single warning.
            p = p.Checked(fixes);
            if (fixes.Count > 0) o.Warn.Add("Đã chỉnh thông số ngoài khoảng: " + string.Join("; ", fixes) + ".");

            int n = p.N;
            // Step counts must be odd. An even N is raised by one with a warning; for example, 20
            // becomes 21.
            if (n % 2 == 0) { o.Warn.Add("Số bậc phải lẻ (19, 21, 23, 25…): " + n + " → dùng " + (n + 1) + "."); n++; }
            // n counts risers, so h = H / n. The layout places n − 1 surfaces, because the last
            // riser lands on the upper floor. For example, H = 3300 and n = 21 give h ≈ 157.1 and
            // 20 surfaces.
            double h = p.H / n;
            // Beff starts as the requested tread width. Spiral and the lift-core case of Rect
            // overwrite it.
            o.N = n; o.S = n - 1; o.Hr = h; o.Beff = p.B;

            List<Surf> sf; List<Fl> fls = new List<Fl>(); List<E> extra = new List<E>();
            double[] ePt, eDir;
            // si collects landing beams and lift cores during layout, for Section to use later.
            var si = new SecIn();
            if (p.Kind == 6)
                sf = Spiral(p, o, extra, out ePt, out eDir);
            else
                sf = Rect(p, S, o, fls, extra, si, out ePt, out eDir);
            // Beff is read after layout on purpose, because the layout may have changed it.
            double beff = o.Beff;
            // Step comfort rule 2h + b. For example, h = 157 and b = 300 give 614, which is inside
            // the 580–660 band checked below.
            double hh = 2 * h + beff;
            o.Info.Insert(0, n + " bậc: cao bậc h = " + F0(h) + " mm, mặt bậc b = " + F0(beff) + " mm"
                + (p.Kind == 6 ? " (ở giữa vế)" : "") + ", 2h + b = " + F0(hh) + " mm");
            if (h > 180) o.Warn.Add("Bậc cao " + F0(h) + " mm (> 180): tăng số bậc.");
            if (h < 140) o.Warn.Add("Bậc thấp " + F0(h) + " mm (< 140): giảm số bậc.");
            // The 2h + b and width checks are skipped for spiral stairs, whose tread width changes
            // across the flight.
            if (p.Kind != 6 && (hh < 580 || hh > 660)) o.Warn.Add("2h + b = " + F0(hh) + " mm ngoài khoảng dễ đi 600–650 mm: chỉnh mặt bậc.");
            if (p.Kind != 6 && p.W < 750) o.Warn.Add("Vế rộng " + F0(p.W) + " mm hẹp (nhà ở nên ≥ 900).");

            // Draw runs before Section because Section adds its cut markers to o.Es. Mirror runs
            // after both, so those markers are flipped together with the plan.
            Draw(p, S, o, sf, fls, extra, ePt, eDir);
            // Draw = 0 gives the plan only, 1 the section only, and 2 gives both plus cut markers
            // on the plan.
            o.PlanOn = (p.Draw != 1);
            if (p.Draw != 0 && sf.Count > 0)
            {
                double[] p0, d;
                // The section's start slab sits at the foot of the stair. For a spiral this is the
                // first walk point, with the tangent at the start angle stored in P0[0]. Other
                // kinds start at (0, W/2), heading along +x.
                if (p.Kind == 6) { p0 = sf[0].Walk[0]; double a = sf[0].P0[0]; d = V(-Math.Sin(a), Math.Cos(a)); }
                else { p0 = V(0, p.W / 2); d = V(1, 0); }
                Section(p, S, o, sf, fls, si, p0, d, ePt, eDir);
                // SecBox is set only at the end of Section's full path, so the section counts as
                // present only when that path finished with content.
                o.SecOn = o.Sec.Count > 0 && o.SecBox != null;
            }
            // Only plan entries and plan dimensions are flipped here. Section flips its own output
            // in x when Dir is 1.
            if (p.Dir == 1) Mirror(o);
            return o;
        }

        /// <summary>Dựng mặt cắt theo đường cắt tự chọn trên mặt bằng.</summary>
        public static StairOut CutAt(StairP p, double S, double[] P0, double[] d, double[] n, double maxDep)
        {
            // Lays out the stair again without warnings and runs Section in free mode along P0, d
            // and n, keeping solids up to maxDep deep. No plan is drawn and nothing is mirrored,
            // so the cut line is read in unmirrored layout coordinates.
            var o = new StairOut();
            p = p.Checked(new List<string>());
            // An even N is raised by one without a warning, matching Build so that both produce
            // the same surfaces.
            int nn = p.N; if (nn % 2 == 0) nn++;
            double h = p.H / nn;
            o.N = nn; o.S = nn - 1; o.Hr = h; o.Beff = p.B;
            List<Surf> sf; List<Fl> fls = new List<Fl>(); List<E> extra = new List<E>();
            double[] ePt, eDir;
            var si = new SecIn();
            if (p.Kind == 6) sf = Spiral(p, o, extra, out ePt, out eDir);
            else sf = Rect(p, S, o, fls, extra, si, out ePt, out eDir);
            // With no surfaces there is nothing to cut, so the StairOut is returned with only its
            // counts set.
            if (sf.Count == 0) return o;
            double[] p0, dd;
            if (p.Kind == 6) { p0 = sf[0].Walk[0]; double a = sf[0].P0[0]; dd = V(-Math.Sin(a), Math.Cos(a)); }
            else { p0 = V(0, p.W / 2); dd = V(1, 0); }
            Section(p, S, o, sf, fls, si, p0, dd, ePt, eDir, P0, d, n, maxDep);
            return o;
        }

        // ---- Thang vế thẳng / chiếu nghỉ / quạt ------------------------
        private static List<Surf> Rect(StairP p, double S, StairOut o, List<Fl> fls, List<E> extra,
                                       SecIn si, out double[] exitPt, out double[] exitDir)
        {
            // N is the number of surfaces to place, o.S; off is the plan dimension offset of 7·S.
            int N = o.S;
            double W = p.W, beff = p.B;
            double off = 7 * S;
            // With Turn = 1 a quarter turn uses at least 2 winders and a half turn at least 3.
            // Otherwise each turn takes one surface, a landing.
            int k90 = p.Turn == 1 ? Math.Max(2, p.K90) : 1;
            int k180 = p.Turn == 1 ? Math.Max(3, p.K180) : 1;
            var els = new List<El>();
            // Kind 0 is one flight; 1 is two flights with a straight landing; 2 is an L with a
            // quarter turn; 3 is a U with a half turn; 4 has two quarter turns with a short middle
            // flight. Any other value wraps four flights round a lift core.
            switch (p.Kind)
            {
                case 0: els.Add(new El { T = 'F', Cnt = N, B = beff }); break;
                case 1:
                    {
                        // One surface goes to the landing. An odd remainder gives the extra tread
                        // to the first flight; for example, N = 20 gives rest 19, first 10 and
                        // second 9.
                        int rest = N - 1, first = (rest + 1) / 2, second = rest - first;
                        els.Add(new El { T = 'F', Cnt = first, B = beff });
                        els.Add(new El { T = 'L', Len = Math.Max(W, p.Land) });
                        els.Add(new El { T = 'F', Cnt = second, B = beff });
                        break;
                    }
                case 2:
                    {
                        // For example, N = 20 with three winders gives rest 17, first 9 and second
                        // 8.
                        int rest = N - k90, first = (rest + 1) / 2, second = rest - first;
                        els.Add(new El { T = 'F', Cnt = first, B = beff });
                        els.Add(new El { T = 'Q' });
                        els.Add(new El { T = 'F', Cnt = second, B = beff });
                        break;
                    }
                case 3:
                    {
                        int rest = N - k180, first = (rest + 1) / 2, second = rest - first;
                        els.Add(new El { T = 'F', Cnt = first, B = beff });
                        els.Add(new El { T = 'U' });
                        els.Add(new El { T = 'F', Cnt = second, B = beff });
                        break;
                    }
                case 4:
                    {
                        // The middle flight takes about 20% of the remaining treads, and at least
                        // 1. For example, N = 20 and k90 = 2 give rest 16, mid = Round(3.2) = 3,
                        // f1 = 7 and f2 = 6.
                        int rest = N - 2 * k90, mid = Math.Max(1, (int)Math.Round(rest * 0.2));
                        int f1 = (rest - mid + 1) / 2, f2 = rest - mid - f1;
                        els.Add(new El { T = 'F', Cnt = f1, B = beff });
                        els.Add(new El { T = 'Q' });
                        els.Add(new El { T = 'F', Cnt = mid, B = beff });
                        els.Add(new El { T = 'Q' });
                        els.Add(new El { T = 'F', Cnt = f2, B = beff });
                        break;
                    }
                default:
                    {
                        // W2 and D2 are the core's outside sizes, including both walls. Each side
                        // gets a whole number of treads, stretched to fill it exactly. For
                        // example, W2 = 2000 with b = 300 gives Round(6.67) = 7 treads of 285.7.
                        double W2 = p.LiftW + 2 * p.LiftT, D2 = p.LiftD + 2 * p.LiftT;
                        int pairs = Math.Max(1, (int)Math.Round(W2 / beff));
                        int perp = Math.Max(1, (int)Math.Round(D2 / beff));
                        // Flights alternate between the W2 and D2 sides, with a corner element 'Q'
                        // before each flight after the first: four flights and three corners.
                        for (int i = 0; i < 4; i++)
                        {
                            if (i > 0) els.Add(new El { T = 'Q' });
                            els.Add(new El { T = 'F', Cnt = (i % 2 == 0 ? pairs : perp), B = (i % 2 == 0 ? W2 / pairs : D2 / perp) });
                        }
                        // The narrower of the two stretched tread widths becomes the value used in
                        // the 2h + b report.
                        o.Beff = Math.Min(W2 / pairs, D2 / perp);
                        double t = p.LiftT;
                        // The core outline is given by the corners (0, W) and (W2, W + D2), so it
                        // sits on the inner side of the first flight. The same outline goes to
                        // si.Cores for the section.
                        extra.Add(new E { T = 'P', Pts = Dwg.Rect(0, W, W2, W + D2), Cl = true, Ly = "WALL" });
                        si.Cores.Add(Dwg.Rect(0, W, W2, W + D2));
                        extra.Add(new E { T = 'P', Pts = Dwg.Rect(t, W + t, W2 - t, W + D2 - t), Cl = true, Ly = "WALL" });
                        // The car outline is inset by 10% of the smaller clear size, and its two
                        // diagonals are drawn inside it.
                        double pw = Math.Min(p.LiftW, p.LiftD) * 0.1;
                        extra.Add(new E { T = 'P', Pts = Dwg.Rect(t + pw, W + t + pw, W2 - t - pw, W + D2 - t - pw), Cl = true, Ly = "VIS" });
                        extra.Add(new E { T = 'L', X1 = t + pw, Y1 = W + t + pw, X2 = W2 - t - pw, Y2 = W + D2 - t - pw, Ly = "VIS" });
                        extra.Add(new E { T = 'L', X1 = t + pw, Y1 = W + D2 - t - pw, X2 = W2 - t - pw, Y2 = W + t + pw, Ly = "VIS" });
                        extra.Add(new E { T = 'T', X1 = W2 / 2, Y1 = W + D2 / 2, S = "THANG MÁY", Ha = 'c', Va = 'm', Ly = "TXT" });
                        o.Info.Add("Lõi thang máy " + F0(W2) + " x " + F0(D2) + " (lòng " + F0(p.LiftW) + " x " + F0(p.LiftD) + ", tường " + F0(t)
                            + "): vế " + pairs + " / " + perp + " bậc, mặt bậc " + F0(W2 / pairs) + " / " + F0(D2 / perp) + " mm");
                        break;
                    }
            }
            // Warns once if any flight got fewer than one tread. The lift layout (Kind 5) is
            // excluded from this check.
            foreach (var el in els) if (el.T == 'F' && el.Cnt < 1 && p.Kind < 5) { o.Warn.Add("Số bậc quá ít cho dạng thang này: tăng số bậc hoặc bớt bậc quạt."); break; }

            Action<double[], double[], double[], string> dim = (a, b, outDir, txt) => AddDim(o, a, b, outDir, off, S, txt);
            var surfaces = new List<Surf>();
            int idx = 0;
            // px is always on the inner edge where the next element starts. Treads reach a
            // distance W from it in the −nrm direction, and nrm stays equal to Rot90(u).
            double[] px = V(0, W), u = V(1, 0), nrm = V(0, 1);      // mép trong vế, hướng đi, pháp tuyến
            var parts = new List<string>();

            foreach (var el in els)
            {
                // Once N surfaces are placed, the remaining elements are ignored.
                if (idx >= N) break;
                if (el.T == 'F')
                {
                    // A flight is cut short if fewer surfaces remain than it asks for.
                    int cnt = Math.Min(el.Cnt, N - idx);
                    if (cnt <= 0) continue;
                    // O0 is the outer-edge start of the flight. O1 is set once px has advanced;
                    // Draw dimensions the flight along O0..O1.
                    var fl = new Fl { O0 = Sub(px, Mul(nrm, W)), Nm = nrm, Cnt = cnt, B = el.B };
                    for (int i = 0; i < cnt; i++)
                    {
                        double[] a = Add(px, Mul(u, i * el.B)), b2 = Add(px, Mul(u, (i + 1) * el.B));
                        var sf = new Surf { Idx = ++idx, Type = 0, P0 = a, D = u, Nm = nrm, Bd = el.B };
                        // Points run outer start, outer end, inner end, inner start. Draw's width
                        // dimension reads Poly[0] and Poly[3], so this order must not change.
                        sf.Poly.Add(Sub(a, Mul(nrm, W))); sf.Poly.Add(Sub(b2, Mul(nrm, W))); sf.Poly.Add(b2); sf.Poly.Add(a);
                        var c = Mul(Add(a, b2), 0.5);
                        sf.Lab = Sub(c, Mul(nrm, 0.76 * W));                    // nhãn số bậc
                        sf.Walk.Add(Sub(c, Mul(nrm, W / 2)));               // vạch đi: đường tâm
                        sf.Inner.Add(a); sf.Inner.Add(b2);                   // cạnh phía trong (tay vịn)
                        surfaces.Add(sf);
                    }
                    // Advances px by the whole flight length, cnt · B.
                    px = Add(px, Mul(u, cnt * el.B)); fl.O1 = Sub(px, Mul(nrm, W)); fls.Add(fl);
                    parts.Add("vế " + cnt + " bậc");
                }
                else if (el.T == 'L')
                {
                    // A straight landing is never shorter than the flight width.
                    double L = el.Len;
                    var sf = new Surf { Idx = ++idx, Type = 2 };                    // chiếu nghỉ thẳng
                    sf.Poly.Add(Sub(px, Mul(nrm, W))); sf.Poly.Add(Lin(px, u, L, nrm, -W)); sf.Poly.Add(Add(px, Mul(u, L))); sf.Poly.Add(px);
                    sf.Walk.Add(Lin(px, u, L / 2, nrm, -W / 2));
                    sf.Inner.Add(px); sf.Inner.Add(Add(px, Mul(u, L)));
                    sf.Lab = Lin(px, u, L / 2, nrm, -0.28 * W);
                    sf.LvPos = Lin(px, u, L / 2, nrm, -0.76 * W); sf.LvRot = Deg(u);
                    surfaces.Add(sf);
                    dim(Sub(px, Mul(nrm, W)), Lin(px, u, L, nrm, -W), Mul(nrm, -1), F0(L));
                    double[] q2 = Add(px, Mul(u, L));
                    // The top of surface k is always at k·h. Landings use this for their level
                    // text, and their beams use it as top level.
                    double ztop = sf.Idx * o.Hr;          // cao trình mặt chiếu nghỉ
                    // Two beams of width Bd span the full flight width at each end of the landing;
                    // Section hangs them below the landing slab.
                    si.Beams.Add(new Beam { Poly = new List<double[]> { Sub(px, Mul(nrm, W)), px, Add(px, Mul(u, p.Bd)), Lin(px, u, p.Bd, nrm, -W) }, Top = ztop });
                    si.Beams.Add(new Beam { Poly = new List<double[]> { Sub(q2, Mul(nrm, W)), q2, Sub(q2, Mul(u, p.Bd)), Lin(q2, u, -p.Bd, nrm, -W) }, Top = ztop });
                    px = q2; parts.Add("chiếu nghỉ " + F0(L));
                }
                else if (el.T == 'Q')
                {
                    double[] cor = px;
                    // Uses a square corner landing when winders are off or fewer than two surfaces
                    // remain.
                    if (p.Turn == 0 || N - idx < 2)                              // chiếu nghỉ góc
                    {
                        var sf = new Surf { Idx = ++idx, Type = 2 };
                        sf.Poly.Add(Sub(cor, Mul(nrm, W))); sf.Poly.Add(Lin(cor, u, W, nrm, -W)); sf.Poly.Add(Add(cor, Mul(u, W))); sf.Poly.Add(cor);
                        sf.Walk.Add(Lin(cor, u, W / 2, nrm, -W / 2));
                        sf.Inner.Add(cor);
                        sf.Lab = Lin(cor, u, 0.27 * W, nrm, -0.27 * W);
                        // The level text follows the diagonal u − nrm of the square landing.
                        sf.LvPos = Lin(cor, u, 0.68 * W, nrm, -0.68 * W); sf.LvRot = Deg(Sub(u, nrm));
                        surfaces.Add(sf);
                        parts.Add("chiếu nghỉ góc");
                        double ztop = sf.Idx * o.Hr;        // cao trình mặt chiếu nghỉ
                        // The first beam lies along the edge where the arriving flight ends, the
                        // second along the edge from which the leaving flight starts.
                        si.Beams.Add(new Beam { Poly = new List<double[]> { Sub(cor, Mul(nrm, W)), cor, Add(cor, Mul(u, p.Bd)), Lin(cor, u, p.Bd, nrm, -W) }, Top = ztop });
                        si.Beams.Add(new Beam { Poly = new List<double[]> { cor, Add(cor, Mul(u, W)), Lin(cor, u, W, nrm, -p.Bd), Sub(cor, Mul(nrm, p.Bd)) }, Top = ztop });
                    }
                    else                                                        // bậc quạt 90°
                    {
                        // k is limited by the remaining budget; bi is the Idx of the first winder.
                        int k = Math.Min(k90, N - idx), bi = idx + 1;
                        var bords = new List<double[]>(); var bcode = new List<int>();
                        for (int e2 = 0; e2 <= k; e2++)
                        {
                            // Rays fan out from the inner corner cor, from −90° (along −nrm) to 0°
                            // (along u), in equal steps.
                            double a = (-90 + 90.0 * e2 / k) * Math.PI / 180, ca = Math.Cos(a), sa = Math.Sin(a);
                            // Each ray is cut where it meets the W × W square: tI at the outer
                            // line nrm = −W (code 0), tO at u = W (code 1). For k = 3, the rays at
                            // −90° and −60° end on code 0, and those at −30° and 0° on code 1.
                            double tI = sa < -1e-9 ? W / -sa : 1e18, tO = ca > 1e-9 ? W / ca : 1e18, tt = Math.Min(tI, tO);
                            bords.Add(Lin(cor, u, ca * tt, nrm, sa * tt)); bcode.Add(tI <= tO ? 0 : 1);     // 0 cạnh vào · 1 cạnh ra
                        }
                        // exC is the outer corner of the square. A wedge needs it when its two
                        // rays end on different edges, as the −60°..−30° wedge does when k = 3.
                        var exC = Lin(cor, u, W, nrm, -W);
                        for (int e2 = 0; e2 < k; e2++)
                        {
                            // Z0..Z1 span the whole fan, so Section and KcRootOf read a winder's
                            // height from its angle within the fan, not from its own index.
                            var sf = new Surf { Idx = ++idx, Type = 1, Ctr = cor, Fd = u, Fn = nrm, A0 = -90, A1 = 0,
                                Z0 = (bi - 1) * o.Hr, Z1 = (bi + k - 1) * o.Hr };               // cao trình theo góc
                            sf.Poly.Add(cor); sf.Poly.Add(bords[e2]);
                            if (bcode[e2] == 0 && bcode[e2 + 1] == 1) sf.Poly.Add(exC);         // qua góc ngoài
                            sf.Poly.Add(bords[e2 + 1]);
                            sf.Lab = Centroid(sf.Poly);
                            sf.Inner.Add(cor);
                            double a0 = -90 + 90.0 * e2 / k, a1 = -90 + 90.0 * (e2 + 1) / k;
                            // The walk line follows an arc of radius W/2 through the middle of
                            // each wedge. Only the first wedge also adds the arc's start point.
                            foreach (double f in (e2 == 0 ? new[] { 0.0, 0.5 } : new[] { 0.5 }))
                            {                                                               // cung giữa vạch đi
                                double a = (a0 + (a1 - a0) * f) * Math.PI / 180;
                                sf.Walk.Add(Lin(cor, u, W / 2 * Math.Cos(a), nrm, W / 2 * Math.Sin(a)));
                            }
                            // The last wedge closes the arc at angle 0, where the next flight's
                            // centre line begins.
                            if (e2 == k - 1) sf.Walk.Add(Lin(cor, u, W / 2, nrm, 0));
                            surfaces.Add(sf);
                        }
                        parts.Add(k + " bậc quạt");
                    }
                    // Both turn kinds get dimensions along the two outer sides of the W × W corner
                    // square.
                    dim(Sub(px, Mul(nrm, W)), Lin(px, u, W, nrm, -W), Mul(nrm, -1), F0(W));
                    dim(Lin(px, u, W, nrm, -W), Add(px, Mul(u, W)), u, F0(W));
                    // A left turn: the old normal becomes the walking direction. px stays at cor,
                    // which is also the inner-edge start of the next flight.
                    u = nrm; nrm = Rot90(u);
                    px = cor;
                    continue;
                }
                else                                                                    // quay 180°
                {
                    // gap is the well between the two flights; negative values count as 0.
                    double gap = Math.Max(0, p.Gap);
                    // a0pt is the arriving flight's inner-edge end; b0pt lies gap further along
                    // nrm and becomes the return flight's inner edge.
                    double[] a0pt = px, b0pt = Add(px, Mul(nrm, gap));
                    double vx;
                    if (p.Turn == 0 || N - idx < 3)                              // chiếu nghỉ quay đầu
                    {
                        // The landing is at least W deep and spans 2W + gap across both flights.
                        vx = Math.Max(W, p.Land);
                        var s1 = new Surf { Idx = ++idx, Type = 2 };
                        s1.Poly.Add(Sub(a0pt, Mul(nrm, W))); s1.Poly.Add(Lin(a0pt, u, vx, nrm, -W)); s1.Poly.Add(Lin(b0pt, u, vx, nrm, W)); s1.Poly.Add(Add(b0pt, Mul(nrm, W)));
                        s1.Walk.Add(Lin(a0pt, u, vx / 2, nrm, -W / 2));
                        s1.Walk.Add(Lin(b0pt, u, vx / 2, nrm, W / 2));
                        s1.Inner.Add(a0pt); s1.Inner.Add(b0pt);
                        s1.Lab = Lin(a0pt, u, 0.24 * vx, nrm, gap / 2);
                        s1.LvPos = Lin(a0pt, u, 0.78 * vx, nrm, gap / 2); s1.LvRot = Deg(nrm);
                        surfaces.Add(s1);
                        parts.Add("chiếu nghỉ " + F0(vx) + " x " + F0(2 * W + gap));
                        double ztop = s1.Idx * o.Hr;        // cao trình mặt chiếu nghỉ
                        // A single beam lies along the turning line, across both flights and the
                        // gap.
                        si.Beams.Add(new Beam { Poly = new List<double[]> { Sub(a0pt, Mul(nrm, W)), Add(b0pt, Mul(nrm, W)), Lin(b0pt, u, p.Bd, nrm, W), Lin(a0pt, u, p.Bd, nrm, -W) }, Top = ztop });
                    }
                    else                                                         // bậc quạt 180°
                    {
                        vx = W;
                        int k = Math.Min(k180, N - idx), bi = idx + 1;
                        // cen is the middle of the well; Ro is the half-width across both flights
                        // from there.
                        double[] cen = Add(a0pt, Mul(nrm, gap / 2)); double Ro = W + gap / 2.0;
                        var bords = new List<double[]>(); var bcode = new List<int>();
                        for (int e2 = 0; e2 <= k; e2++)
                        {
                            double a = (-90 + 180.0 * e2 / k) * Math.PI / 180, ca = Math.Cos(a), sa = Math.Sin(a);
                            // Rays from −90° to 90° are cut at the arriving outer edge (tI, code
                            // 0), the far wall u = W (tR, code 1) or the return outer edge (tO,
                            // code 2).
                            double tI = sa < -1e-9 ? Ro / -sa : 1e18, tO = sa > 1e-9 ? Ro / sa : 1e18, tR = ca > 1e-9 ? W / ca : 1e18;
                            double tt = Math.Min(tR, Math.Min(tI, tO));
                            bords.Add(Lin(cen, u, ca * tt, nrm, sa * tt));
                            // The exact comparison works because tt is always one of these values.
                            // With gap 0 and k = 3, the rays end on codes 0, 1, 1 and 2, so the
                            // first wedge adds exC and the last adds slC.
                            bcode.Add(tt == tI ? 0 : (tt == tR ? 1 : 2));
                        }
                        var exC = Lin(cen, u, W, nrm, -Ro);
                        var slC = Lin(cen, u, W, nrm, Ro);
                        // hw is the distance from cen to the middle of either flight, so the walk
                        // arc passes along each flight's centre line.
                        double hw = gap / 2 + W / 2;
                        for (int e2 = 0; e2 < k; e2++)
                        {
                            var sf = new Surf { Idx = ++idx, Type = 1, Ctr = cen, Fd = u, Fn = nrm, A0 = -90, A1 = 90,
                                Z0 = (bi - 1) * o.Hr, Z1 = (bi + k - 1) * o.Hr };       // cao trình theo góc
                            sf.Poly.Add(cen); sf.Poly.Add(bords[e2]);
                            if (bcode[e2] == 0 && bcode[e2 + 1] >= 1) sf.Poly.Add(exC);
                            if (bcode[e2] <= 1 && bcode[e2 + 1] == 2) sf.Poly.Add(slC);
                            sf.Poly.Add(bords[e2 + 1]);
                            sf.Lab = Centroid(sf.Poly);
                            // Only the fan's two ends add inner-edge points, so the rail jumps
                            // straight across the well.
                            if (e2 == 0) sf.Inner.Add(a0pt);
                            if (e2 == k - 1) sf.Inner.Add(b0pt);
                            double a0 = -90 + 180.0 * e2 / k, a1 = -90 + 180.0 * (e2 + 1) / k;
                            foreach (double f in (e2 == 0 ? new[] { 0.0, 0.33, 0.67 } : new[] { 0.33, 0.67 }))
                            {                                                               // cung giữa vạch đi
                                double a = (a0 + (a1 - a0) * f) * Math.PI / 180;
                                sf.Walk.Add(Lin(cen, u, hw * Math.Cos(a), nrm, hw * Math.Sin(a)));
                            }
                            // The walk ends at the return flight's centre line on the turning
                            // line.
                            if (e2 == k - 1) sf.Walk.Add(Lin(cen, u, 0, nrm, hw));
                            surfaces.Add(sf);
                        }
                        parts.Add(k + " bậc quạt quay 180°");
                    }
                    // Depth dimensions go on both outer sides; across the turn, W, gap (only if at
                    // least 1) and W are dimensioned along u.
                    dim(Sub(a0pt, Mul(nrm, W)), Lin(a0pt, u, vx, nrm, -W), Mul(nrm, -1), F0(vx));
                    dim(Lin(b0pt, u, vx, nrm, W), Add(b0pt, Mul(nrm, W)), nrm, F0(vx));
                    var exit = Lin(a0pt, u, vx, nrm, -W);
                    var q1 = Add(a0pt, Mul(u, vx)); var q2 = Add(b0pt, Mul(u, vx)); var q3 = Lin(b0pt, u, vx, nrm, W);
                    dim(exit, q1, u, F0(W)); if (gap >= 1) dim(q1, q2, u, F0(gap)); dim(q2, q3, u, F0(W));
                    // The walking direction reverses, and nrm becomes the old −nrm, so the return
                    // flight runs away from the well.
                    px = b0pt; u = Mul(u, -1); nrm = Rot90(u); continue;
                }
            }
            // Can happen when the lift-core sides hold fewer treads than N needs.
            if (idx < N) o.Warn.Add("Không đủ chỗ cho " + N + " mặt bậc (mới xếp " + idx + "): tăng kích thước lõi / giảm số bậc.");
            o.Info.Add("Xếp bậc: " + string.Join(" → ", parts) + " (mặt bậc 1.." + idx + ", sàn trên = " + o.N + ")");
            // The exit point is the middle of the last flight's width at its end; Draw and Section
            // place the upper floor number and top slab there.
            exitPt = Sub(px, Mul(nrm, W / 2));
            exitDir = u;
            return surfaces;
        }

        // ---- Thang tròn ---------------------------------------------
        private static List<Surf> Spiral(StairP p, StairOut o, List<E> extra, out double[] exitPt, out double[] exitDir)
        {
            // r0 is at least 50 and the width r1 − r0 at least 500. sweep is at least 90°, divided
            // evenly over N treads, starting from −90°.
            int N = o.S;
            double r0 = Math.Max(50, p.R0), r1 = Math.Max(r0 + 500, p.R);
            double rm = (r0 + r1) / 2;
            double sweep = Math.Max(90, p.Sweep) * Math.PI / 180;
            double th = sweep / N, th0 = -Math.PI / 2;
            // The tread width on the walk line. For example, r0 = 100, r1 = 1000, a 360° sweep and
            // N = 20 give rm = 550, th = 18° and Beff ≈ 172.8.
            o.Beff = rm * th;
            var res = new List<Surf>();
            for (int i = 0; i < N; i++)
            {
                double a = th0 + i * th, b = a + th;
                var sf = new Surf { Idx = i + 1, Type = 0 };
                // Five points on the inner arc, then five on the outer arc in reverse, approximate
                // each curved sector.
                for (int k = 0; k <= 4; k++) { double q = a + th * k / 4; sf.Poly.Add(V(r0 * Math.Cos(q), r0 * Math.Sin(q))); }
                for (int k = 4; k >= 0; k--) { double q = a + th * k / 4; sf.Poly.Add(V(r1 * Math.Cos(q), r1 * Math.Sin(q))); }
                double mid2 = a + th / 2, rC = r0 + 0.76 * (r1 - r0);                       // nhãn số bậc
                sf.Lab = V(rC * Math.Cos(mid2), rC * Math.Sin(mid2));
                if (i == 0) sf.Walk.Add(V(rm * Math.Cos(a), rm * Math.Sin(a)));
                sf.Walk.Add(V(rm * Math.Cos(mid2), rm * Math.Sin(mid2)));                       // vạch đi qua giữa mỗi bậc
                sf.Inner.Add(V(r1 * Math.Cos(a), r1 * Math.Sin(a)));
                sf.Inner.Add(V(r1 * Math.Cos(mid2), r1 * Math.Sin(mid2)));                  // mép ngoài (tay vịn)
                sf.Inner.Add(V(r1 * Math.Cos(b), r1 * Math.Sin(b)));
                // For spirals P0 holds angles in radians, not a point. Build, Break and the
                // section rail read P0[0] as the start angle and P0[1] as the angle per tread.
                sf.P0 = V(a, th);                                               // góc đầu và góc bậc
                res.Add(sf);
            }
            double sdeg = sweep * 180 / Math.PI;
            double wide = th0 + sweep;
            // The height gained per full turn is total height divided by turns: for example, 3000
            // mm over 540° (1.5 turns) gives 2000.
            double hClear = o.Hr * o.N * 360 / sdeg;                            // khoảng trống đầu người ước tính
            extra.Add(new E { T = 'C', X1 = 0, Y1 = 0, R = r0, Ly = "VIS" });
            o.Info.Add("Thang tròn Ø" + F0(2 * r1) + ", trụ Ø" + F0(2 * r0) + ", quay " + F0(sdeg) + "°: mỗi bậc " + F0(th * 180 / Math.PI)
                + "°, mặt bậc ở mép trong / giữa / mép ngoài " + F0(r0 * th) + " / " + F0(rm * th) + " / " + F0(r1 * th) + " mm");
            if (sdeg > 360.5)
                o.Warn.Add("Quay " + F0(sdeg) + "° > 360°: bậc trên chồng bậc dưới trên mặt bằng, khoảng trống đầu người còn " + F0(hClear) + " mm" + (hClear < 2100 ? " (< 2100: không đủ)." : "."));
            if (r1 - r0 < 700) o.Warn.Add("Bề rộng vế thang tròn " + F0(r1 - r0) + " mm hẹp (nên ≥ 700).");
            if (rm * th < 190) o.Warn.Add("Mặt bậc ở giữa vế " + F0(rm * th) + " mm hẹp (nên ≥ 190): tăng đường kính hoặc góc quay.");
            // The exit lies on the walk radius at the end angle, and its direction is the
            // counter-clockwise tangent there.
            exitPt = V(rm * Math.Cos(wide), rm * Math.Sin(wide));
            exitDir = V(-Math.Sin(wide), Math.Cos(wide));
            return res;
        }
        #endregion

        // ==================== MẶT BẰNG ====================
        #region Mặt bằng
        private static void Draw(StairP p, double S, StairOut o, List<Surf> sf, List<Fl> fls, List<E> extra,
                                 double[] exitPt, double[] exitDir)
        {
            // th is the main text height, TxtH scaled by S.
            double th = p.TxtH * S, W = p.W;
            // Step-number height is 0.55 of the tread width, kept within 0.45..0.8 of th. For
            // example, th = 250 and Beff = 300 give 165.
            double labh = Math.Max(0.45 * th, Math.Min(0.8 * th, 0.55 * o.Beff));

            // View 1 shows the plan below the cut, 2 above it as well, and 3 gives one downward
            // arrow.
            bool lower = p.View == 1, upper = p.View == 2;
            int bi = -1;
            if (lower || upper)
            {
                if (sf.Count > 1)
                {
                    // The cut level turns into a surface index. For example, Cut = 1200 and h =
                    // 157 give 7, which is tread 8.
                    int cutIdx = Math.Min(sf.Count - 1, Math.Max(0,
                                 (int)Math.Floor(p.Cut / o.Hr)));
                    // Searches down, then up, for a plain tread, because the break line is drawn
                    // only across straight or spiral treads.
                    for (int a = cutIdx; a >= 0 && bi < 0; a--) if (sf[a].Type == 0) bi = a;
                    for (int a = cutIdx + 1; a < sf.Count && bi < 0; a++) if (sf[a].Type == 0) bi = a;
                    // The last surface cannot be the cut, because the upper view needs a surface
                    // after it.
                    if (bi >= sf.Count - 1) bi = -1;
                }
            }

            bool hasCut = bi >= 0;
            // Idx equals list position + 1, so in the lower view the surfaces up to sf[bi] are
            // solid and the rest are dashed.
            Func<Surf, bool> vis = s => !lower || !hasCut || s.Idx <= bi + 1;     // mặt bậc đến mặt cắt

            foreach (var s in sf)
            {
                string ly = vis(s) ? "VIS" : "HID";
                o.Es.Add(new E { T = 'P', Pts = s.Poly, Cl = true, Ly = ly, Lt = ly == "HID" ? "DASHED" : null });
                if (p.Num && vis(s)) o.Es.Add(new E { T = 'T', X1 = s.Lab[0], Y1 = s.Lab[1], S = s.Idx.ToString(CultureInfo.InvariantCulture), H = labh, Ha = 'c', Va = 'm', Ly = "TXT" });
                // cao trình chiếu nghỉ
                if (p.Lvl && s.Type == 2 && s.LvPos != null && vis(s))
                    o.Es.Add(new E { T = 'T', X1 = s.LvPos[0], Y1 = s.LvPos[1], S = Lv(s.Idx * o.Hr), H = 0.6 * th, Rot = Readable(s.LvRot), Ha = 'c', Va = 'm', Ly = "TXT" });
            }
            foreach (var e in extra) if (e.T == 'T' && e.H <= 0) e.H = th;
            o.Es.AddRange(extra);
            // The upper floor number goes just beyond the exit. It is left out in the lower view,
            // where the top is hidden.
            if (p.Num && !lower)
            {
                var point = Add(exitPt, Mul(exitDir, 0.45 * th + 0.8 * labh));
                o.Es.Add(new E { T = 'T', X1 = point[0], Y1 = point[1], S = o.N.ToString(CultureInfo.InvariantCulture), H = labh, Ha = 'c', Va = 'm', Ly = "TXT" });
            }

            // Vạch đi: từ chân thang qua giữa các bậc tới sàn trên
            var walk = new List<double[]>();
            // The walk line runs from the start point through every surface's walk points to the
            // exit.
            if (sf.Count > 0)
            {
                var s = sf[0];
                if (p.Kind == 6) { walk.Add(s.Walk[0]); }
                else walk.Add(V(0, W / 2));
                foreach (var t in sf)
                {
                    // WalkIdx records where each surface's points begin, so arrows can be split at
                    // the cut tread.
                    t.WalkIdx = walk.Count;
                    // A spiral's first walk point equals the start point, so it is skipped to
                    // avoid a zero-length first segment.
                    walk.AddRange(p.Kind == 6 && t.Idx == 1 ? t.Walk.Skip(1) : t.Walk);
                }
                walk.Add(exitPt);
            }
            // len is the flight width, or the ring width for a spiral.
            double len = p.Kind == 6 ? Math.Max(50, p.R) - Math.Max(50, p.R0) : W;
            // Sideways offset of the arrow text. For example, W = 1200 gives max(180, 255 + 60) =
            // 315.
            double ah = Math.Max(0.3 * len / 2, (len / 2 - 90) / 2 + 0.05 * len);
            // thang tròn: chữ đặt ngoài mép thang
            double[] aS = null, aE = null;
            // Spiral arrow text goes radially outside the stair, at r + 1.1·th, near the two ends
            // of the walk line.
            if (p.Kind == 6 && walk.Count >= 2)
            {
                double ro = Math.Max(50, p.R) + 1.1 * th;
                aS = Mul(Nrm(walk[0]), ro);
                aE = Mul(Nrm(walk[walk.Count - 1]), ro);
            }
            if (walk.Count >= 2)
            {
                if (p.View == 3)
                    Arrow(o, walk.Reverse<double[]>().ToList(), th, "XUỐNG", -1, ah, aE);
                else if (hasCut)
                {
                    // The up arrow stops at the cut tread's first walk point. The upper view adds
                    // a down arrow from the exit back to the next surface.
                    Arrow(o, walk.Take(sf[bi].WalkIdx + 1).ToList(), th, "LÊN", 1, ah, aS);
                    if (upper) Arrow(o, walk.Skip(sf[bi + 1].WalkIdx).Reverse().ToList(), th, "XUỐNG", -1, ah, aE);
                }
                else Arrow(o, walk, th, "LÊN", 1, ah, aS);
            }
            if (hasCut) Break(o, p, sf[bi], W);

            // Tay vịn: chỉ phần thang nhìn thấy tới mặt cắt
            if (p.Rail && p.Kind != 5)
            {
                // Rail points are collected only until the first hidden surface, so the rail stops
                // at the cut. Kind 5 draws no plan rail.
                var inner = new List<double[]>();
                foreach (var s in sf)
                {
                    if (!vis(s)) break;
                    inner.AddRange(s.Inner);
                }
                // Offset moves to the right of the path. For straight runs that is into the stair,
                // away from the inner edge; for spirals the rail follows r1 counter-clockwise, so
                // the sign is flipped to move inward.
                double sg = p.Kind == 6 ? -1 : 1;
                foreach (double lift in new[] { 30.0, 90.0 })
                {
                    var rp = Offset(inner, sg * lift);
                    if (rp != null && rp.Count >= 2) o.Es.Add(new E { T = 'P', Pts = rp, Cl = false, Ly = "RAIL" });
                }
            }

            // Plan dimensions are kept only when Dim is set and the stair is not a spiral;
            // otherwise the else branch also clears the dimensions Rect added.
            if (p.Dim && p.Kind != 6)
            {
                double off = 7 * S;
                foreach (var fl in fls) AddDim(o, fl.O0, fl.O1, Mul(fl.Nm, -1), off, S, fl.Cnt + "x" + F0(fl.B) + "=" + F0(fl.Cnt * fl.B));
                // The width dimension uses the first tread's outer and inner start points, placed
                // behind it along −D.
                if (sf.Count > 0 && sf[0].Type == 0) { var s0 = sf[0]; var a = s0.Poly[0]; var b = s0.Poly[3]; AddDim(o, a, b, Mul(s0.D, -1), off, S, F0(W)); }
            }
            else o.Dims.Clear();
        }

        private static void Arrow(StairOut o, List<double[]> pts, double tx, string word, double sideSign, double sideOff, double[] textAt)
        {
            var p = new List<double[]>();
            // Points closer than 1 to the previous one are dropped, so the arrowhead direction
            // never comes from a near-zero segment.
            foreach (var q in pts) if (p.Count == 0 || Len(Sub(q, p[p.Count - 1])) > 1) p.Add(q);
            if (p.Count < 2) return;
            double barb = 1.3 * tx, half = 0.4 * tx;
            double[] tip = p[p.Count - 1], b = Nrm(Sub(tip, p[p.Count - 2]));
            // The shaft stops one barb length short of the tip, so the closed head entry ('S',
            // three points) starts where the shaft ends.
            double[] bt = Sub(tip, Mul(b, barb));
            var path = p.Take(p.Count - 1).ToList(); path.Add(bt);
            o.Es.Add(new E { T = 'P', Pts = path, Cl = false, Ly = "WALK" });
            var q2 = Rot90(b);
            o.Es.Add(new E { T = 'S', Pts = new List<double[]> { tip, Add(bt, Mul(q2, half)), Sub(bt, Mul(q2, half)) }, Ly = "WALK" });
            o.Es.Add(new E { T = 'D', X1 = p[0][0], Y1 = p[0][1], R = 0.35 * tx, Ly = "WALK" });     // chấm đầu vạch đi
            // Chữ cạnh đoạn đầu của vạch đi
            var u0 = Nrm(Sub(p[1], p[0]));
            double wid = 0.38 * tx * word.Length;
            // Without textAt, the word sits along the first segment, 0.9·tx plus its estimated
            // width from the start, and sideOff to the left (or right when sideSign is −1). For
            // example, tx = 250 and a three-letter word give wid = 285.
            var pt = textAt ?? Add(Add(p[0], Mul(u0, 0.9 * tx + wid)), Mul(Rot90(u0), sideSign * sideOff));
            // Text placed at textAt is turned to face along the tangent at that radius. Otherwise
            // it follows the first segment.
            double dg = textAt != null ? Deg(Rot90(textAt)) : Deg(u0);   // góc xoay chữ
            o.Es.Add(new E { T = 'T', X1 = pt[0], Y1 = pt[1], S = word, H = tx, Rot = Readable(dg), Ha = 'c', Va = 'm', Ly = "TXT", Bold = true });
        }

        private static void Break(StairOut o, StairP p, Surf s, double W)
        {
            double[] q1, rr;
            if (p.Kind == 6)
            {      // đường gãy xuyên tâm qua giữa bậc
                // For spirals the line crosses the tread's mid angle, from outside r1 to inside
                // r0. sd slants the ends by ± an angle that grows with the ring width.
                double a0 = s.P0[0], da = s.P0[1];
                double r0 = Math.Max(50, p.R0), r1 = Math.Max(r0 + 500, p.R);
                double mid = a0 + da / 2;
                double sd = 0.35 * (r1 - r0) / ((r0 + r1) / 2);
                q1 = V((r1 + 100) * Math.Cos(mid + sd), (r1 + 100) * Math.Sin(mid + sd));
                rr = V((r0 - 30) * Math.Cos(mid - sd), (r0 - 30) * Math.Sin(mid - sd));
            }
            else
            {
                double uw = s.Bd / 2;                                                    // tới giữa bậc
                // For straight treads the line runs across the flight through the tread middle,
                // slanted ±0.28·W along D and reaching 0.12·W beyond both edges.
                q1 = Lin(s.P0, s.D, uw + 0.28 * W, s.Nm, -W - 0.12 * W);
                rr = Lin(s.P0, s.D, uw - 0.28 * W, s.Nm, 0.12 * W);
            }
            double[] dv = Sub(rr, q1);
            double L = Len(dv);
            double[] du = Nrm(dv), dp = Rot90(du);
            const double pa = 0.06;
            // The zigzag is straight to 44% of the length, then jogs 6% of the length to each side
            // at 48% and 52%, and returns at 56%.
            var zz = new List<double[]>
            {
                q1, Add(q1, Mul(du, 0.44*L)), Add(Add(q1, Mul(du, 0.48*L)), Mul(dp,pa*L)),
                Sub(Add(q1, Mul(du, 0.52*L)), Mul(dp,pa*L)), Add(q1, Mul(du, 0.56*L)), rr
            };
            o.Es.Add(new E { T = 'P', Pts = zz, Cl = false, Ly = "BRK" });
        }

        /// <summary>Đường song song cách một khoảng dl (về phía phải hướng đi).</summary>
        private static List<double[]> Offset(List<double[]> pts, double dl)
        {
            // Drops points within 0.5 of the previous one. Returns null if fewer than two remain;
            // otherwise it returns one offset point for each point kept.
            var src = new List<double[]>();
            foreach (var q in pts) if (src.Count == 0 || Len(Sub(q, src[src.Count - 1])) > 0.5) src.Add(q);
            if (src.Count < 2) return null;
            var r = new List<double[]>();
            for (int i = 0; i < src.Count; i++)
            {
                if (i == 0 || i == src.Count - 1)
                {
                    // Each end point moves along its own segment's right-hand normal (t[1],
                    // −t[0]).
                    double[] t = Nrm(i == 0 ? Sub(src[1], src[0]) : Sub(src[i], src[i - 1])), n = V(t[1], -t[0]);
                    r.Add(Add(src[i], Mul(n, dl)));
                    continue;
                }
                // Each inner vertex becomes the crossing of its two offset segment lines, so
                // corners stay sharp at distance dl from both sides.
                double[] t1 = Nrm(Sub(src[i], src[i - 1])), t2 = Nrm(Sub(src[i + 1], src[i])), n1 = V(t1[1], -t1[0]), n2 = V(t2[1], -t2[0]);
                double[] p1 = Add(src[i], Mul(n1, dl)), p2 = Add(src[i], Mul(n2, dl));
                double den = t1[0] * t2[1] - t1[1] * t2[0];
                // Nearly parallel segments, either straight on or folding back, give no usable
                // crossing, so the first offset point is used.
                if (Math.Abs(den) < 1e-6) { r.Add(p1); continue; }
                var w = Sub(p2, p1); double s = (w[0] * t2[1] - w[1] * t2[0]) / den;
                r.Add(Add(p1, Mul(t1, s)));
            }
            return r;
        }

        private static void Mirror(StairOut o)
        {
            // Negates y of every point, including the Y2 and Pts of each entry.
            foreach (var e in o.Es)
            {
                e.Y1 = -e.Y1; e.Y2 = -e.Y2;
                // Mirroring reverses text angles, and Readable keeps them upright after that.
                if (e.T == 'T') e.Rot = Readable(-e.Rot);
                if (e.Pts != null) e.Pts = e.Pts.Select(q => V(q[0], -q[1])).ToList();
            }
            foreach (var d in o.Dims) { d.A = V(d.A[0], -d.A[1]); d.B = V(d.B[0], -d.B[1]); d.L = V(d.L[0], -d.L[1]); if (d.T != null) d.T = V(d.T[0], -d.T[1]); }
        }

        /// <summary>Hộp bao mặt bằng: xmin, ymin, xmax, ymax.</summary>
        public static double[] PlanBox(StairOut o)
        {
            // The box covers entry points and dimension points only; text extents and circle radii
            // are not included.
            var pts = new List<double[]>();
            foreach (var e in o.Es)
            {
                if (e.Pts != null) pts.AddRange(e.Pts);
                else
                {
                    pts.Add(V(e.X1, e.Y1));
                    if (e.T == 'L') pts.Add(V(e.X2, e.Y2));
                }
            }
            foreach (var d in o.Dims) { pts.Add(d.L); pts.Add(d.A); pts.Add(d.B); }
            // With nothing drawn, the box is all zeros.
            if (pts.Count == 0) return new double[4];
            return new[] { pts.Min(q => q[0]), pts.Min(q => q[1]), pts.Max(q => q[0]), pts.Max(q => q[1]) };
        }

        /// <summary>Dời mặt cắt sang phải mặt bằng.</summary>
        public static double[] SecOffset(StairOut o)
        {
            if (!o.PlanOn || o.SecBox == null) return V(0, 0);
            var b = PlanBox(o);
            // The section's left edge goes 2500 to the right of the plan, with the two bottoms
            // aligned.
            return V(b[2] + 2500 - o.SecBox[0], b[1] - o.SecBox[1]);
        }

        public static Dwg Preview(StairOut o, double S)
        {
            var d = new Dwg(S);
            // Maps the entry layer names onto drawing layers; any name not in the table falls back
            // to "BT" in put.
            var map = new Dictionary<string, string>
            {
                { "VIS", "BT" }, { "HID", "LOT" }, { "BRK", "BT" }, { "WALK", "COC" }, { "TXT", "TEXT" }, { "RAIL", "BANG" },
                { "WALL", "THEP" }, { "HAT", "HATCH" }, { "MARK", "CAT" }, { "SYM", "TRUC" }, { "CUT", "CAT" }, { "TTL", "TEXT" }
            };
            Action<E, double, double> put = (e, ox, oy) =>
            {
                string ly;
                if (!map.TryGetValue(e.Ly, out ly)) ly = "BT";
                d.Es.Add(new E
                {
                    T = e.T == 'S' ? 'P' : e.T, X1 = e.X1 + ox, Y1 = e.Y1 + oy, X2 = e.X2 + ox, Y2 = e.Y2 + oy,
                    R = e.R, H = e.H, Rot = e.Rot, S = e.S, Ha = e.Ha, Va = e.Va, Ly = ly, Lt = e.Lt,
                    Pts = e.Pts == null ? null : e.Pts.Select(q => V(q[0] + ox, q[1] + oy)).ToList(),
                    Cl = e.T == 'S' || e.Cl, Bold = e.Bold
                });
            };
            Action<StairDim, double, double> dim = (dm, ox, oy) =>
            {
                // Only dimensions whose ends share y (or x) within 1 become DimH (or DimV), with
                // the line placed at L's y (or x); other dimensions add nothing here.
                if (Math.Abs(dm.A[1] - dm.B[1]) < 1)
                {
                    d.DimH(Math.Min(dm.A[0], dm.B[0]) + ox, Math.Max(dm.A[0], dm.B[0]) + ox, dm.A[1] + oy, dm.L[1] + oy);
                    return;
                }
                if (Math.Abs(dm.A[0] - dm.B[0]) < 1)
                    d.DimV(Math.Min(dm.A[1], dm.B[1]) + oy, Math.Max(dm.A[1], dm.B[1]) + oy, dm.A[0] + ox, dm.L[0] + ox);
            };
            if (o.PlanOn)
            {
                foreach (var e in o.Es) put(e, 0, 0);
                foreach (var dm in o.Dims) dim(dm, 0, 0);
            }
            if (o.SecOn)
            {
                // The section, its hatches, dimensions and level marks all share the offset from
                // SecOffset.
                var off = SecOffset(o);
                double ox = off[0], oy = off[1];
                double h = 2.5 * S;
                foreach (var e in o.Sec) put(e, ox, oy);
                foreach (var ht in o.SecHatch)
                    foreach (var poly in ht.Item2)
                        d.Es.Add(new E { T = 'P', Pts = poly.Select(q => V(q[0] + ox, q[1] + oy)).ToList(), Cl = true, Ly = "HATCH" });
                foreach (var dm in o.SecDims) dim(dm, ox, oy);
                foreach (var lv in o.SecLv)
                {
                    // Item1 and Item2 give the mark position, Item3 its text and Item4 whether the
                    // text goes below. A triangle points at the line, with its base above or below
                    // by 0.9·h.
                    double x = lv.Item1 + ox, y = lv.Item2 + oy, sg = lv.Item4 ? -1 : 1;
                    d.Es.Add(new E { T = 'L', X1 = x - 7 * h, Y1 = y, X2 = x, Y2 = y, Ly = "TRUC" });
                    d.Es.Add(new E { T = 'P', Pts = new List<double[]> { V(x - 5.5 * h, y), V(x - 6.1 * h, y + sg * 0.9 * h), V(x - 4.9 * h, y + sg * 0.9 * h) }, Cl = true, Ly = "TRUC" });
                    d.Es.Add(new E { T = 'T', X1 = x - 7 * h, Y1 = y + (lv.Item4 ? -2.2 : 1.2) * h, S = lv.Item3, H = h, Ha = 'l', Va = 'b', Ly = "TEXT" });
                }
            }
            return d;
        }

        /// <summary>Đa giác từng mặt bậc (đã lật nếu thang đi ngược).</summary>
        public static List<StairTread> Treads(StairP p)
        {
            // Lays out the stair again in silence, using the same odd-count rule as Build.
            var q0 = p.Checked(new List<string>());
            int n = q0.N % 2 == 0 ? q0.N + 1 : q0.N;
            var o = new StairOut { N = n, S = n - 1, Hr = q0.H / n, Beff = q0.B };
            var extra = new List<E>();
            double[] ep, ed;
            // S = 50 only affects dimension offsets, which are thrown away here.
            var sf = q0.Kind == 6 ? Spiral(q0, o, extra, out ep, out ed)
                                  : Rect(q0, 50, o, new List<Fl>(), extra, new SecIn(), out ep, out ed);
            // With Dir = 1, y is negated to match the mirrored plan; null lists become empty
            // lists.
            bool mir = q0.Dir == 1;
            Func<List<double[]>, List<double[]>> fl = l => l == null ? new List<double[]>()
                : l.Select(q => new[] { q[0], mir ? -q[1] : q[1] }).ToList();
            return sf.Select(f => new StairTread { Idx = f.Idx, Type = f.Type, Poly = fl(f.Poly), Inner = fl(f.Inner) }).ToList();
        }
        #endregion

        // ==================== MẶT CẮT ====================
        #region Mặt cắt
        private static void Section(StairP p, double S, StairOut o, List<Surf> sf, List<Fl> fls, SecIn si,
                                    double[] startPt, double[] startDir, double[] exitPt, double[] exitDir,
                                    double[] fP0 = null, double[] fd = null, double[] fn = null, double maxDep = 1e9)
        {
            // In free mode (fP0 given) only the cut geometry is produced. Levels, dimensions,
            // title, box and mirroring are skipped.
            bool free = fP0 != null;
            double h = o.Hr, H = o.N * h, W = p.W;
            // Slab thickness is at least 60, beam width at least 100, and beam depth at least 50
            // more than the slab; floor slabs are drawn 1200 long.
            double Ts = Math.Max(60, p.Ts), Bd = Math.Max(100, p.Bd), Hd = Math.Max(Ts + 50, p.Hd), Lf = 1200;
            double th = p.TxtH * S;
            bool spiral = p.Kind == 6;
            bool brick = p.StepMat == 0;
            double r0 = Math.Max(50, p.R0), r1 = Math.Max(r0 + 500, p.R);
            // half is half the ring width for spirals, else half the flight width; it sizes spiral
            // and lift floor slabs.
            double half = spiral ? (r1 - r0) / 2 : W / 2;
            int fi = 0;
            double[] P0, d, n;
            // The cut runs along d. Solids on the −n side count as removed and those on the +n
            // side are seen behind.
            if (free) { P0 = fP0; d = Nrm(fd); n = Nrm(fn); }
            else if (spiral || fls.Count == 0) { P0 = V(0, 0); d = V(1, 0); n = V(0, 1); }
            else
            {
                // CutFl is 1-based and limited to the existing flights. The line runs along that
                // flight, through the middle of its width.
                fi = Math.Max(0, Math.Min(fls.Count - 1, p.CutFl - 1));
                var fl0 = fls[fi];
                d = Nrm(Sub(fl0.O1, fl0.O0)); n = fl0.Nm;
                P0 = Add(fl0.O0, Mul(n, W / 2));
            }
            // Uf gives the position along the cut and Vf the depth toward n; the section draws
            // (Uf, z).
            Func<double[], double> Uf = q => Dot(Sub(q, P0), d);      // dọc mặt cắt
            Func<double[], double> Vf = q => Dot(Sub(q, P0), n);      // chiều sâu nhìn
            Func<double, double[]> At = u => Add(P0, Mul(d, u));

            // Khối: mặt trên, mặt bậc, đáy bản
            var sols = new List<Sol>();
            // In free mode with View = 3, stair solids, beams and the column are left out; only
            // lift walls and the top and bottom beams remain.
            bool downOnly = free && p.View == 3;
            foreach (var s in downOnly ? new List<Surf>() : sf)
            {
                var sc = s; double zt = s.Idx * h;
                var so = new Sol { Poly = s.Poly, Kind = s.Type, Order = s.Idx, Mat = brick ? 1 : 3 };
                // Top is the flat top of each surface. Root is the underside line the step sits
                // on. Bot is the slab's underside.
                so.Top = q => zt;
                if (spiral) { so.Root = q => zt; so.Bot = q => zt - 50; so.Mat = 0; }
                else if (s.Type == 0)
                {
                    // tv is the vertical thickness of a sloped slab of perpendicular thickness Ts.
                    // For example, Ts = 100, B = 300 and h = 150 give about 111.8.
                    double tv = Ts * Math.Sqrt(sc.Bd * sc.Bd + h * h) / sc.Bd;
                    // Root rises from the previous top at the tread start to this top at its end,
                    // giving the sloped line under the step.
                    so.Root = q => zt - h + h * Cl01(Dot(Sub(q, sc.P0), sc.D) / sc.Bd);
                    so.Bot = q => zt - h + h * Cl01(Dot(Sub(q, sc.P0), sc.D) / sc.Bd) - tv;
                }
                else if (s.Type == 1)
                {
                    double tv = Ts * Math.Sqrt(p.B * p.B + h * h) / p.B;
                    // A winder's height comes from its angle in the fan, using the same rule as
                    // KcRootOf.
                    Func<double[], double> rt = q =>
                    {
                        var vy = Sub(q, sc.Ctr);
                        // At the fan centre the angle is undefined, so the label's direction is
                        // used instead.
                        if (Len(vy) < 1) vy = Sub(sc.Lab, sc.Ctr);
                        double ang = Math.Atan2(Dot(vy, sc.Fn), Dot(vy, sc.Fd)) * 180 / Math.PI;
                        return sc.Z0 + (sc.Z1 - sc.Z0) * Cl01((ang - sc.A0) / (sc.A1 - sc.A0));
                    };
                    so.Root = rt;
                    so.Bot = q => rt(q) - tv;
                }
                else { so.Root = q => zt; so.Bot = q => zt - Ts; so.Mat = 3; }
                sols.Add(so);
            }
            if (!downOnly)
                foreach (var bm in si.Beams)
                {
                    double zt = bm.Top;
                    // Beams sit under the landing slab, from zt − Ts down to zt − Hd.
                    sols.Add(new Sol { Poly = bm.Poly, Kind = 4, Mat = 3, Top = q => zt - Ts, Root = q => zt - Ts, Bot = q => zt - Hd });
                }
            foreach (var core in si.Cores)
            {
                double x0 = core.Min(q => q[0]), x1 = core.Max(q => q[0]), y0 = core.Min(q => q[1]), y1 = core.Max(q => q[1]);
                // Wall thickness is LiftT, or 110 when unset, kept at least 50 and at most a third
                // of the core's smaller side.
                double t = Math.Max(50, Math.Min(p.LiftT > 0 ? p.LiftT : 110, Math.Min(x1 - x0, y1 - y0) / 3));
                // Four wall strips per core rise from −Ts to the top floor level H.
                foreach (var wall in new[] { Dwg.Rect(x0, y0, x1, y0 + t), Dwg.Rect(x0, y1 - t, x1, y1), Dwg.Rect(x0, y0 + t, x0 + t, y1 - t), Dwg.Rect(x1 - t, y0 + t, x1, y1 - t) })
                    sols.Add(new Sol { Poly = wall, Kind = 5, Mat = 3, Top = q => H, Root = q => H, Bot = q => -Ts });
            }
            if (spiral && !downOnly)
            {
                var col = new List<double[]>();
                for (int i = 0; i < 20; i++) { double a = 2 * Math.PI * i / 20; col.Add(V(r0 * Math.Cos(a), r0 * Math.Sin(a))); }
                // The spiral column is a 20-sided polygon that rises to rail height above the top
                // floor.
                double zc = H + p.RailH;
                sols.Add(new Sol { Poly = col, Kind = 6, Mat = 0, Top = q => zc, Root = q => zc, Bot = q => -Ts });
            }
            // foot gathers every tread and core point, so floor slabs can span the whole stair
            // width.
            var foot = new List<double[]>();
            foreach (var s in sf) foot.AddRange(s.Poly);
            foreach (var core in si.Cores) foot.AddRange(core);
            if (foot.Count == 0) foot.Add(V(0, 0));

            // Sàn tầng + dầm ở chân và đỉnh thang
            Action<double[], double[], double, bool> slab = (c0, outDir, zTop, lower) =>
            {
                // e runs across the slab. For straight layouts its width comes from the stair
                // points projected onto e, so it covers a U-turn's two flights and the well.
                var e = Rot90(outDir);
                double lo = -half, hi = half;
                if (!spiral && p.Kind != 5)
                {
                    lo = foot.Min(q => Dot(Sub(q, c0), e));
                    hi = foot.Max(q => Dot(Sub(q, c0), e));
                }
                var c1 = Add(c0, Mul(e, lo)); var c2 = Add(c0, Mul(e, hi));
                // The floor slab is Lf long and marked Break, so its cut end gets a break symbol;
                // a beam Bd wide lies under the edge that meets the stair.
                sols.Add(new Sol { Poly = new List<double[]> { c1, c2, Add(c2, Mul(outDir, Lf)), Add(c1, Mul(outDir, Lf)) }, Kind = 3, Mat = 3, Break = true,
                    Top = q => zTop, Root = q => zTop, Bot = q => zTop - Ts });
                sols.Add(new Sol { Poly = new List<double[]> { c1, c2, Add(c2, Mul(outDir, Bd)), Add(c1, Mul(outDir, Bd)) }, Kind = 4, Mat = 3,
                    Top = q => zTop - Ts, Root = q => zTop - Ts, Bot = q => zTop - Hd });
            };
            if (!free)
            {
                // The bottom slab lies behind the start at level 0, and the top slab beyond the
                // exit at H.
                slab(startPt, Mul(startDir, -1), 0, true);
                slab(exitPt, exitDir, H, false);
            }
            if (free && !downOnly && sf.Count > 0)
            {
                // The free cut draws only the edge beams, sized from the first and last tread
                // polygons, with no floor slabs.
                Action<double[], double[], double, List<double[]>> beam = (c0, outDir, zTop, ext) =>
                {
                    var e = Rot90(outDir);
                    double lo = -half, hi = half;
                    if (!spiral && p.Kind != 5)
                    {
                        lo = ext.Min(q => Dot(Sub(q, c0), e));
                        hi = ext.Max(q => Dot(Sub(q, c0), e));
                    }
                    var c1 = Add(c0, Mul(e, lo)); var c2 = Add(c0, Mul(e, hi));
                    sols.Add(new Sol { Poly = new List<double[]> { c1, c2, Add(c2, Mul(outDir, Bd)), Add(c1, Mul(outDir, Bd)) }, Kind = 4, Mat = 3,
                        Top = q => zTop - Ts, Root = q => zTop - Ts, Bot = q => zTop - Hd });
                };
                beam(startPt, Mul(startDir, -1), 0, sf[0].Poly);
                beam(exitPt, exitDir, H, sf[sf.Count - 1].Poly);
            }

            // Cắt tự do: các khoảng bị cắt và lõi thang máy
            if (free)
            {
                // Records the stretches of the cut that pass through treads or cores, for the
                // caller.
                var spans = new List<double[]>();
                foreach (var poly in downOnly ? new List<List<double[]>>() : sf.Select(s => s.Poly).Concat(si.Cores))
                {
                    var us = new List<double>();
                    for (int i = 0; i < poly.Count; i++)
                    {
                        var A = poly[i]; var B = poly[(i + 1) % poly.Count];
                        double va = Vf(A), vb = Vf(B);
                        // Each edge whose ends lie on opposite sides of the line adds its crossing
                        // position along the cut.
                        if (va < 0 != vb < 0) { double t = va / (va - vb); us.Add(Uf(A) + t * (Uf(B) - Uf(A))); }
                    }
                    if (us.Count >= 2 && us.Max() - us.Min() > 1) spans.Add(new[] { us.Min(), us.Max() });
                }
                // Stretches closer than join are merged. For example, Gap = 100 gives join = 150,
                // so both flights of a U merge across the well.
                double join = Math.Max(5, p.Gap + 50);
                foreach (var sp in spans.OrderBy(q => q[0]))
                {
                    if (o.Spans.Count > 0 && sp[0] <= o.Spans[o.Spans.Count - 1][1] + join)
                        o.Spans[o.Spans.Count - 1][1] = Math.Max(o.Spans[o.Spans.Count - 1][1], sp[1]);
                    else o.Spans.Add(new[] { sp[0], sp[1] });
                }
                foreach (var core in si.Cores)
                {
                    double x0 = core.Min(q => q[0]), x1 = core.Max(q => q[0]), y0 = core.Min(q => q[1]), y1 = core.Max(q => q[1]);
                    double t = Math.Max(50, Math.Min(p.LiftT > 0 ? p.LiftT : 110, Math.Min(x1 - x0, y1 - y0) / 3));
                    var us = new List<double>();
                    for (int i = 0; i < core.Count; i++)
                    {
                        var A = core[i]; var B = core[(i + 1) % core.Count];
                        double va = Vf(A), vb = Vf(B);
                        if (va < 0 != vb < 0) { double f = va / (va - vb); us.Add(Uf(A) + f * (Uf(B) - Uf(A))); }
                    }
                    // A core counts as a lift cut only if the cut crosses it by more than both
                    // walls plus 200. Each entry is [start, end, wall thickness].
                    if (us.Count >= 2 && us.Max() - us.Min() > 2 * t + 200) o.Lifts.Add(new[] { us.Min(), us.Max(), t });
                }
            }

            // Khối bị cắt (Col) và khối nhìn thấy phía sau (Pc)
            var cols = new List<Col>();
            var pcs = new List<Pc>();
            foreach (var so in sols)
            {
                var vs = so.Poly.Select(Vf).ToList();
                double vMin = vs.Min(), vMax = vs.Max();
                // Solids entirely in front of the plane, or deeper than maxDep, are ignored.
                if (vMax < 0.5 || vMin > maxDep) continue;
                // A solid reaching more than 0.5 in front of the plane is cut (Col); otherwise it
                // lies behind and is only seen (Pc).
                if (vMin < -0.5)
                {
                    var us = new List<double>();
                    for (int i = 0; i < so.Poly.Count; i++)
                    {
                        var A = so.Poly[i]; var B = so.Poly[(i + 1) % so.Poly.Count];
                        double va = vs[i], vb = vs[(i + 1) % so.Poly.Count];
                        if ((va <= 0 && vb >= 0) || (va >= 0 && vb <= 0))
                        {
                            // An edge lying in the plane adds both of its ends.
                            if (Math.Abs(va - vb) < 1e-9) { us.Add(Uf(A)); us.Add(Uf(B)); }
                            else { double t = va / (va - vb); us.Add(Uf(A) + t * (Uf(B) - Uf(A))); }
                        }
                    }
                    if (us.Count < 2 || us.Max() - us.Min() < 1) continue;
                    double ua = us.Min(), ub = us.Max();
                    var cl = new Col { So = so, Ua = ua, Ub = ub };
                    // Winders are sampled at 9 points because their height follows the angle;
                    // other solids use just their two ends.
                    int nS = so.Kind == 1 ? 8 : 1;
                    for (int k = 0; k <= nS; k++)
                    {
                        double u = ua + (ub - ua) * k / nS;
                        var pt = At(u);
                        cl.T.Add(V(u, so.Top(pt))); cl.R.Add(V(u, so.Root(pt))); cl.B.Add(V(u, so.Bot(pt)));
                    }
                    cols.Add(cl);
                }
                else
                {
                    // Dep is the nearest depth, and U0..U1 the solid's extent along the cut.
                    var pc = new Pc { So = so, Dep = Math.Max(0, vMin), U0 = so.Poly.Min(Uf), U1 = so.Poly.Max(Uf) };
                    pc.Top = so.Poly.Max(q => so.Top(q));
                    Func<double, double> botAt = uE =>
                    {
                        // The bottom at each end is the lowest Bot of the vertices within 1 of
                        // that end, or of the single nearest vertex.
                        var near = so.Poly.Where(q => Math.Abs(Uf(q) - uE) < 1).ToList();
                        if (near.Count == 0) near = so.Poly.OrderBy(q => Math.Abs(Uf(q) - uE)).Take(1).ToList();
                        return near.Min(q => so.Bot(q));
                    };
                    pc.ZbL = botAt(pc.U0);
                    pc.ZbR = botAt(pc.U1);
                    if (pc.U1 - pc.U0 > 1) pcs.Add(pc);
                }
            }

            var occ = new List<Occ>();
            var ev = new List<E>();
            var hatch = new List<Tuple<int, List<List<double[]>>>>();
            // Cut treads, winders and landings in walking order; touching neighbours (ends within
            // 2) form runs, and the longest run is main.
            var steps = cols.Where(x => x.So.Kind <= 2).OrderBy(x => x.So.Order).ToList();
            var runs = new List<List<Col>>();
            foreach (var c in steps)
            {
                if (runs.Count > 0 && Math.Abs(c.Ua - runs[runs.Count - 1].Last().Ub) < 2) runs[runs.Count - 1].Add(c);
                else runs.Add(new List<Col> { c });
            }
            var main = runs.Count == 0 ? null : runs.OrderByDescending(x => x.Count).First();
            foreach (var run in runs)
            {
                var top = new List<double[]>();
                // Taking the first and last top point of each cut gives the stepped top profile.
                // Adding the bottom lines in reverse closes the outline.
                foreach (var c in run) { top.Add(c.T[0]); top.Add(c.T[c.T.Count - 1]); }
                var bot = new List<double[]>();
                for (int i = run.Count - 1; i >= 0; i--)
                    for (int j = run[i].B.Count - 1; j >= 0; j--) bot.Add(run[i].B[j]);
                var outline = Clean(top.Concat(bot).ToList(), true);
                ev.Add(new E { T = 'P', Pts = outline, Cl = true, Ly = "CUT" });
                // Occluders with depth −1 hide everything behind them, because every seen solid
                // has a depth of at least 0.
                occ.Add(new Occ { Poly = outline, Dep = -1 });
                // hasFlight is false for spirals, but the next line leaves the loop for spirals
                // before it is used.
                bool hasFlight = run.Any(x => x.So.Kind <= 1) && !spiral;
                if (spiral) continue;
                // For brick steps, the concrete hatch covers the slab between Root and Bot, and
                // each step above Root gets a brick hatch.
                if (brick && hasFlight)
                {
                    // bản BTCT dưới, bậc xây gạch trên
                    var root = new List<double[]>();
                    foreach (var c in run) root.AddRange(c.R);
                    hatch.Add(Tuple.Create(3, new List<List<double[]>> { Clean(root.Concat(bot).ToList(), true) }));
                    var bricks = new List<List<double[]>>();
                    var line = new List<double[]>();
                    foreach (var c in run)
                    {
                        if (c.So.Kind <= 1)
                        {
                            // The step piece runs from the root start up to the top, along it, and
                            // back down the root. For a straight tread this is the triangle above
                            // the slope.
                            var tri = new List<double[]> { c.R[0], V(c.Ua, c.T[0][1]), V(c.Ub, c.T[0][1]) };
                            for (int k = c.R.Count - 1; k >= 1; k--) tri.Add(c.R[k]);
                            tri = Clean(tri, true);
                            // Pieces of area 100 or less are dropped.
                            if (tri.Count >= 3 && Math.Abs(Area(tri)) > 100) bricks.Add(tri);
                            line.AddRange(c.R);
                        }
                        else
                        {
                            // The line under the steps is drawn in pieces and broken at each
                            // landing.
                            if (line.Count >= 2) ev.Add(new E { T = 'P', Pts = Clean(line, false), Ly = "CUT" });
                            line = new List<double[]>();
                        }
                    }
                    if (line.Count >= 2) ev.Add(new E { T = 'P', Pts = Clean(line, false), Ly = "CUT" });
                    if (bricks.Count > 0) hatch.Add(Tuple.Create(1, bricks));
                }
                else hatch.Add(Tuple.Create(3, new List<List<double[]>> { outline }));
            }
            // uMid is the middle of the main run; each floor slab gets its break on the end
            // farther from it.
            double uMid = main != null ? (main.First().Ua + main.Last().Ub) / 2 : 0;
            foreach (var c in cols.Where(x => x.So.Kind > 2))
            {
                double zT = c.T[0][1], zB = c.B[0][1];
                List<double[]> box;
                if (c.So.Break)
                {
                    // sàn bị ngắt bằng đường gãy ở đầu xa thang
                    double amp = Math.Max(25, 0.3 * (zT - zB)), zm = (zT + zB) / 2;
                    bool far = Math.Abs(c.Ub - uMid) > Math.Abs(c.Ua - uMid);
                    double uo = far ? c.Ub : c.Ua, ui = far ? c.Ua : c.Ub, sg = far ? 1 : -1;
                    // The box's outer end becomes a zigzag with an amplitude of at least 25, or
                    // 0.3 of the slab depth.
                    box = new List<double[]> { V(ui, zB), V(uo, zB), V(uo, zm - amp), V(uo + sg * 1.1 * amp, zm - 0.25 * amp),
                        V(uo - sg * 1.1 * amp, zm + 0.25 * amp), V(uo, zm + amp), V(uo, zT), V(ui, zT) };
                }
                else box = new List<double[]> { V(c.Ua, zB), V(c.Ub, zB), V(c.Ub, zT), V(c.Ua, zT) };
                ev.Add(new E { T = 'P', Pts = box, Cl = true, Ly = "CUT" });
                occ.Add(new Occ { Poly = box, Dep = -1 });
                // Mat 0, used by spiral treads and the column, gets no hatch.
                if (c.So.Mat > 0) hatch.Add(Tuple.Create(c.So.Mat, new List<List<double[]>> { box }));
            }

            // Phần nhìn thấy: độ sâu, đường bao, khối, các đoạn vẽ
            var views = new List<Tuple<double, List<double[]>, Sol, List<double[][]>>>();
            // Keeps the first solid for each surface index, so neighbours can be found by Order ±
            // 1.
            var byOrder = new Dictionary<int, Sol>();
            foreach (var so in sols) if (so.Kind <= 2 && !byOrder.ContainsKey(so.Order)) byOrder[so.Order] = so;
            // Returns the vertices of sa that lie within 2 of any vertex of sb, which is the edge
            // the two surfaces share.
            Func<Sol, Sol, List<double[]>> shared = (sa, sb) => sb == null ? new List<double[]>()
                : sa.Poly.Where(q => sb.Poly.Any(r => Len(Sub(q, r)) < 2)).ToList();
            foreach (var pc in pcs.Where(x => x.So.Kind <= 2))
            {
                var so = pc.So;
                double top = pc.Top, span = pc.U1 - pc.U0;
                var under = new List<double[]>();
                for (int i = 0; i < so.Poly.Count; i++)
                {
                    var A = so.Poly[i]; var B = so.Poly[(i + 1) % so.Poly.Count];
                    // Eight samples along each edge give the underside heights used for the lower
                    // envelope.
                    for (int k = 0; k < 8; k++) { var m = Add(A, Mul(Sub(B, A), k / 8.0)); under.Add(V(Uf(m), so.Bot(m))); }
                }
                int nS = so.Kind == 1 || spiral ? 12 : 1;
                var env = new List<double[]>();
                for (int k = 0; k <= nS; k++)
                {
                    double u = pc.U0 + span * k / nS;
                    double tol = Math.Max(1, span / (2.0 * nS));
                    // The envelope ends use the bottoms found earlier. Inner samples take the
                    // lowest underside point within tol, or a straight line between the ends if
                    // none is near.
                    if (k == 0) env.Add(V(u, pc.ZbL));
                    else if (k == nS) env.Add(V(u, pc.ZbR));
                    else
                    {
                        var near = under.Where(q => Math.Abs(q[0] - u) <= tol).ToList();
                        env.Add(V(u, near.Count > 0 ? near.Min(q => q[1]) : pc.ZbL + (pc.ZbR - pc.ZbL) * k / nS));
                    }
                }
                // Reads the envelope at u by linear interpolation; beyond the last sample it
                // returns the last height.
                Func<double, double> envAt = u =>
                {
                    for (int j = 0; j + 1 < env.Count; j++)
                        if (u <= env[j + 1][0] + 0.5)
                        {
                            double f = env[j + 1][0] - env[j][0] < 1e-9 ? 0 : Cl01((u - env[j][0]) / (env[j + 1][0] - env[j][0]));
                            return env[j][1] + (env[j + 1][1] - env[j][1]) * f;
                        }
                    return env[env.Count - 1][1];
                };
                Sol lo, hi;
                byOrder.TryGetValue(so.Order - 1, out lo);
                byOrder.TryGetValue(so.Order + 1, out hi);
                var shLo = shared(so, lo);
                var shHi = shared(so, hi);
                // The top edge is always drawn. Riser lines of height h go at the edge shared with
                // the lower neighbour, or, without one, at the vertices not shared with the upper
                // neighbour.
                var segs = new List<double[][]> { new[] { V(pc.U0, top), V(pc.U1, top) } };
                var seen = new List<double>();
                foreach (var pt in shLo.Count > 0 ? shLo : so.Poly.Where(q => !shHi.Any(r => Len(Sub(q, r)) < 0.5)).ToList())
                {
                    double u = Uf(pt);
                    if (seen.Any(x => Math.Abs(x - u) < 0.5)) continue;
                    seen.Add(u);
                    segs.Add(new[] { V(u, top - h), V(u, top) });        // cổ bậc
                }
                // The topmost surface also gets vertical end lines from its top down to the
                // envelope.
                if (hi == null)
                {
                    var seen2 = new List<double>();
                    foreach (var pt in so.Poly.Where(q => !shLo.Any(r => Len(Sub(q, r)) < 0.5)))
                    {
                        double u = Uf(pt);
                        if (seen2.Any(x => Math.Abs(x - u) < 0.5)) continue;
                        seen2.Add(u);
                        segs.Add(new[] { V(u, top), V(u, envAt(u)) });
                    }
                }
                // Winders outside spirals get a flat bottom at their lowest underside point.
                if (so.Kind == 1 && !spiral)
                {
                    double zMin = Math.Min(Math.Min(pc.ZbL, pc.ZbR), under.Min(q => q[1]));
                    env = new List<double[]> { V(pc.U0, zMin), V(pc.U1, zMin) };
                    segs.Add(new[] { env[0], env[1] });
                }
                else
                    for (int j = 0; j + 1 < env.Count; j++) segs.Add(new[] { env[j], env[j + 1] });
                var outline = new List<double[]> { V(pc.U0, top), V(pc.U1, top) };
                for (int j = env.Count - 1; j >= 0; j--) outline.Add(env[j]);
                // Views are ordered by the average depth of the polygon, not the nearest point.
                double dep = Math.Max(0, so.Poly.Average(Vf));
                views.Add(Tuple.Create(dep, Clean(outline, true), so, segs));
            }
            foreach (var pc in pcs.Where(x => x.So.Kind > 2))
            {
                double zb = pc.So.Poly.Min(q => pc.So.Bot(q));
                // Solids other than steps are seen as a box from their lowest bottom to their top.
                views.Add(Tuple.Create(pc.Dep, new List<double[]> { V(pc.U0, zb), V(pc.U1, zb), V(pc.U1, pc.Top), V(pc.U0, pc.Top) }, pc.So, (List<double[][]>)null));
            }

            // Vẽ từ gần ra xa, phần bị che thì xén
            bool liftTxt = false;
            // Works from nearest to farthest. Each view is clipped against everything nearer, then
            // added as an occluder itself.
            foreach (var vw in views.OrderBy(t => t.Item1))
            {
                var poly = vw.Item2;
                if (vw.Item4 != null)
                {
                    foreach (var sg in vw.Item4)
                        foreach (var seg in ClipOut(sg[0], sg[1], occ, vw.Item1))
                            ev.Add(new E { T = 'L', X1 = seg[0][0], Y1 = seg[0][1], X2 = seg[1][0], Y2 = seg[1][1], Ly = "VIS" });
                }
                else
                {
                    for (int i = 0; i < poly.Count; i++)
                    {
                        var A = poly[i]; var B = poly[(i + 1) % poly.Count];
                        // In free mode, lift walls seen behind the cut draw only their vertical
                        // edges.
                        if (free && vw.Item3.Kind == 5 && Math.Abs(A[1] - B[1]) < 1) continue;
                        foreach (var seg in ClipOut(A, B, occ, vw.Item1))
                            ev.Add(new E { T = 'L', X1 = seg[0][0], Y1 = seg[0][1], X2 = seg[1][0], Y2 = seg[1][1], Ly = "VIS" });
                    }
                }
                if (vw.Item3.Kind == 5 && !liftTxt)
                {
                    liftTxt = true;
                    // The lift label goes in the middle of the first lift wall drawn, no higher
                    // than 0.55·H, and only if no nearer occluder covers that point.
                    var cc = V((poly.Min(q => q[0]) + poly.Max(q => q[0])) / 2,
                               Math.Min(H * 0.55, (poly.Min(q => q[1]) + poly.Max(q => q[1])) / 2));
                    if (!occ.Any(oc => oc.Dep < vw.Item1 && Inside(cc, oc.Poly)))
                        ev.Add(new E { T = 'T', X1 = cc[0], Y1 = cc[1], S = "THANG MÁY", H = th, Ha = 'c', Va = 'm', Ly = "TXT" });
                }
                occ.Add(new Occ { Poly = poly, Dep = vw.Item1 });
                // In free mode every drawn outline is also returned as a mask.
                if (free && poly.Count >= 3) o.Masks.Add(poly);
            }

            // Lan can: x, y, cao trình tay vịn, cao trình chân song
            if (p.Rail && p.Kind != 5 && !downOnly)
            {
                var rl = new List<double[]>();
                if (spiral)
                {
                    // Each entry holds x, y, the rail base level and the post base level. The
                    // spiral rail runs at r1 − 60, with four samples per tread rising within it.
                    double step = sf.Count > 0 ? sf[0].P0[1] : 0.3, rr = r1 - 60;
                    foreach (var s in sf)
                        for (int k = 0; k < 4; k++)
                        {
                            double a = s.P0[0] + step * k / 4;
                            rl.Add(new[] { rr * Math.Cos(a), rr * Math.Sin(a), (s.Idx + k / 4.0) * h, s.Idx * h });
                        }
                    if (sf.Count > 0)
                    {
                        var last = sf[sf.Count - 1];
                        double a = last.P0[0] + step;
                        // One more point, one riser up at the end angle, closes the spiral rail at
                        // the upper floor.
                        rl.Add(new[] { rr * Math.Cos(a), rr * Math.Sin(a), (last.Idx + 1) * h, (last.Idx + 1) * h });
                    }
                }
                else
                {
                    var raw = new List<double[]>();
                    for (int i = 0; i < sf.Count; i++)
                    {
                        var s = sf[i]; double z = s.Idx * h;
                        // Plain treads add their inner start point; winders and landings add all
                        // their inner points, all at the surface top.
                        if (s.Type == 0) raw.Add(new[] { s.Inner[0][0], s.Inner[0][1], z, z });
                        else foreach (var pt in s.Inner) raw.Add(new[] { pt[0], pt[1], z, z });
                        if (i == sf.Count - 1)
                        {
                            var e = s.Inner[s.Inner.Count - 1];
                            // The last surface's final inner point is raised one riser, to the
                            // upper floor.
                            raw.Add(new[] { e[0], e[1], z + h, z + h });
                        }
                    }
                    var pts = new List<double[]>(); var map = new List<int>();
                    foreach (var rw in raw)
                    {
                        // map ties each raw entry to its deduplicated point, so the offset result
                        // lines up with the raw heights.
                        if (pts.Count == 0 || Len(Sub(V(rw[0], rw[1]), pts[pts.Count - 1])) > 0.5) pts.Add(V(rw[0], rw[1]));
                        map.Add(pts.Count - 1);
                    }
                    // Moves the rail 60 into the stair from the inner edge.
                    var off = pts.Count >= 2 ? Offset(pts, 60) : null;
                    if (off != null && off.Count == pts.Count)
                        for (int i = 0; i < raw.Count; i++) rl.Add(new[] { off[map[i]][0], off[map[i]][1], raw[i][2], raw[i][3] });
                }
                // Posts are spaced by plan length along the rail: the first at 60, then every 120.
                double walked = 0, next = 60;
                for (int i = 0; i + 1 < rl.Count; i++)
                {
                    var A = rl[i]; var B = rl[i + 1];
                    double va = Vf(V(A[0], A[1])), vb = Vf(V(B[0], B[1]));
                    // Rail parts wholly in front of the cut plane are not drawn.
                    if (va < 0 && vb < 0) continue;
                    double dep = Math.Max(0, (va + vb) / 2);
                    var pa = V(Uf(V(A[0], A[1])), A[2] + p.RailH);
                    var pb = V(Uf(V(B[0], B[1])), B[2] + p.RailH);
                    // Two rail lines are drawn, at RailH and 50 below it.
                    foreach (double dz in new[] { 0.0, -50.0 })
                        foreach (var seg in ClipOut(V(pa[0], pa[1] + dz), V(pb[0], pb[1] + dz), occ, dep))
                            ev.Add(new E { T = 'L', X1 = seg[0][0], Y1 = seg[0][1], X2 = seg[1][0], Y2 = seg[1][1], Ly = "RAIL" });
                    double len = Len(Sub(V(B[0], B[1]), V(A[0], A[1])));
                    for (; len > 1 && next <= walked + len; next += 120)          // song lan can mỗi 120
                    {
                        double f = (next - walked) / len;
                        double x = pa[0] + (pb[0] - pa[0]) * f, zt = pa[1] + (pb[1] - pa[1]) * f - 50, zb = A[3];
                        // Posts shorter than 100 are skipped, but the spacing still moves on.
                        if (zt - zb < 100) continue;
                        foreach (var seg in ClipOut(V(x, zb), V(x, zt), occ, dep))
                            ev.Add(new E { T = 'L', X1 = seg[0][0], Y1 = seg[0][1], X2 = seg[1][0], Y2 = seg[1][1], Ly = "RAIL" });
                    }
                    walked += len;
                }
            }

            // The free cut stops here and returns its entries and hatches unmirrored.
            if (free)
            {
                o.Sec.AddRange(ev);
                o.SecHatch.AddRange(hatch);
                return;
            }
            // With Dir = 1 the section is flipped in x. The main run's cuts are flipped and
            // swapped so that later horizontal dimensions match.
            if (p.Dir == 1)
            {
                foreach (var ee in ev)
                {
                    ee.X1 = -ee.X1; ee.X2 = -ee.X2;
                    if (ee.Pts != null) ee.Pts = ee.Pts.Select(q => V(-q[0], q[1])).ToList();
                }
                hatch = hatch.Select(t => Tuple.Create(t.Item1, t.Item2.Select(lp => lp.Select(q => V(-q[0], q[1])).ToList()).ToList())).ToList();
                if (main != null)
                    foreach (var c in main) { double tmp = c.Ua; c.Ua = -c.Ub; c.Ub = -tmp; }
            }
            o.Sec.AddRange(ev);
            o.SecHatch.AddRange(hatch);

            // The bounds of everything drawn place the level marks, dimensions, title and box.
            var all = new List<double[]>();
            foreach (var ee in ev)
            {
                if (ee.Pts != null) all.AddRange(ee.Pts);
                else if (ee.T == 'L') { all.Add(V(ee.X1, ee.Y1)); all.Add(V(ee.X2, ee.Y2)); }
            }
            if (all.Count == 0) return;
            double xMin = all.Min(q => q[0]), xMax = all.Max(q => q[0]), yMin = all.Min(q => q[1]), yMax = all.Max(q => q[1]);
            double tS = 2.5 * S;

            // Cao trình sàn và chiếu nghỉ
            var lvs = new List<double> { 0 };
            // Level marks go at the floor, every landing and the top.
            foreach (var s in sf) if (s.Type == 2) lvs.Add(s.Idx * h);
            lvs.Add(H);
            lvs = lvs.Distinct().OrderBy(z => z).ToList();
            double lvX = xMin - 3 * S;
            for (int i = 0; i < lvs.Count; i++)
            {
                // If the next level is closer than 2.4 text heights, this mark's text goes below.
                // For example, S = 100 gives a threshold of 600.
                bool below = i + 1 < lvs.Count && lvs[i + 1] - lvs[i] < 2.4 * tS;
                o.SecLv.Add(Tuple.Create(lvX, lvs[i], Math.Abs(lvs[i]) < 0.5 ? "±0.000" : Lv(lvs[i]), below));
            }

            // Kích thước đứng
            var dimZ = new List<double> { 0, H };
            // Vertical dimensions go between landing levels. Without landings, each run of
            // consecutive winders adds its start and end levels.
            if (sf.Any(s => s.Type == 2)) dimZ.AddRange(sf.Where(s => s.Type == 2).Select(s => s.Idx * h));
            else
                for (int i = 0; i < sf.Count; i++)
                {
                    if (sf[i].Type != 1 || (i > 0 && sf[i - 1].Type == 1)) continue;
                    dimZ.Add((sf[i].Idx - 1) * h);
                    int j = i;
                    while (j + 1 < sf.Count && sf[j + 1].Type == 1) j++;
                    dimZ.Add(sf[j].Idx * h);
                }
            dimZ = dimZ.Distinct().OrderBy(z => z).ToList();
            double dimX = xMax + 8 * S;
            for (int i = 0; i + 1 < dimZ.Count; i++)
            {
                double za = dimZ[i], zb = dimZ[i + 1];
                AddSecDim(o, V(xMax, za), V(xMax, zb), V(dimX, (za + zb) / 2), F0(Math.Round(zb - za)), S);
            }
            // The overall height is repeated further out only when there is more than one
            // interval.
            if (dimZ.Count > 2) AddSecDim(o, V(xMax, 0), V(xMax, H), V(dimX + 7 * S, H / 2), F0(H), S);

            // Kích thước ngang theo vế bị cắt
            if (main != null && !spiral)
            {
                double yd = yMin - 6 * S;
                // Neighbouring cuts of the same kind in the main run are grouped into one
                // horizontal dimension.
                var ord = main.OrderBy(x => x.Ua).ToList();
                int i = 0;
                while (i < ord.Count)
                {
                    int kind = ord[i].So.Kind, j = i;
                    while (j + 1 < ord.Count && ord[j + 1].So.Kind == kind && Math.Abs(ord[j + 1].Ua - ord[j].Ub) < 2) j++;
                    double ua = ord[i].Ua, ub = ord[j].Ub;
                    int cnt = j - i + 1;
                    // Several plain treads read as count × width = total; for example, 9 treads
                    // over 2700 give "9x300=2700".
                    string txt = kind == 0 && cnt > 1 ? cnt + "x" + F0((ub - ua) / cnt) + "=" + F0(ub - ua) : F0(ub - ua);
                    AddSecDim(o, V(ua, yMin), V(ub, yMin), V((ua + ub) / 2, yd), txt, S);
                    i = j + 1;
                }
                // yMin moves below the dimension row, so the title clears it.
                yMin = yd - 2 * S;
            }

            double yTtl = yMin - 10 * S;
            o.Sec.Add(new E { T = 'T', X1 = xMin, Y1 = yTtl, S = "MẶT CẮT " + p.SecName + "-" + p.SecName, H = 5 * S, Ha = 'l', Va = 'b', Ly = "TTL" });
            o.Sec.Add(new E { T = 'T', X1 = xMin, Y1 = yTtl - 7 * S, S = "TL 1:" + F0(S), H = 3 * S, Ha = 'l', Va = 'b', Ly = "TTL" });
            // The box reaches from left of the level marks to right of the dimensions, and from
            // below the scale line to above the drawing.
            o.SecBox = new[] { lvX - 7 * tS, yTtl - 8 * S, dimX + 10 * S, yMax + 2 * tS };
            o.Info.Add("Mặt cắt " + p.SecName + "-" + p.SecName + (spiral ? " qua tâm thang" : " qua vế " + (fi + 1)) + ": "
                + (spiral ? "bậc thép / gỗ dày 50 trên trụ Ø" + F0(2 * r0)
                          : (brick ? "bậc xây gạch trên bản BTCT dày " : "bậc BTCT liền bản dày ") + F0(Ts) + ", dầm chiếu nghỉ / chiếu tới " + F0(Bd) + "x" + F0(Hd))
                + (p.Rail && p.Kind != 5 ? ", lan can cao " + F0(p.RailH) : ""));

            // Ký hiệu mặt cắt trên mặt bằng
            if (p.Draw == 2)
            {
                // The markers sit 16·S beyond the stair's footprint at both ends of the cut line.
                var us = foot.Select(Uf).ToList();
                double uA = us.Min() - 16 * S, uB = us.Max() + 16 * S, mlen = 5 * S, tx = 3 * S;
                foreach (var mk in new[] { Tuple.Create(uA, 1.0), Tuple.Create(uB, -1.0) })
                {
                    var bp = At(mk.Item1);
                    var sd = Mul(d, mk.Item2);
                    o.Es.Add(new E { T = 'L', X1 = bp[0], Y1 = bp[1], X2 = bp[0] + sd[0] * mlen, Y2 = bp[1] + sd[1] * mlen, Ly = "MARK" });
                    // Each marker has a tick along d, an arrow toward n (the viewing side) and the
                    // section name.
                    var tip = Add(bp, Mul(n, 1.2 * mlen));
                    var bas = Add(bp, Mul(n, 1.2 * mlen - 1.5 * S));
                    o.Es.Add(new E { T = 'L', X1 = bp[0], Y1 = bp[1], X2 = bas[0], Y2 = bas[1], Ly = "SYM" });
                    o.Es.Add(new E { T = 'S', Pts = new List<double[]> { tip, Add(bas, Mul(d, 0.5 * S)), Sub(bas, Mul(d, 0.5 * S)) }, Ly = "SYM" });
                    var tp = Add(Add(bp, Mul(n, 1.2 * mlen + 0.9 * tx)), Mul(sd, -0.2 * mlen));
                    o.Es.Add(new E { T = 'T', X1 = tp[0], Y1 = tp[1], S = p.SecName, H = tx, Ha = 'c', Va = 'm', Ly = "SYM" });
                }
            }
        }

        private static void AddSecDim(StairOut o, double[] a, double[] b, double[] l, string txt, double S)
        {
            // Text too long for the span moves 5.5·S beyond the dimension line, on the side where
            // l lies.
            var d = new StairDim { A = a, B = b, L = l, Txt = txt };
            if (1.5 * S * txt.Length > Len(Sub(b, a)) - 0.3 * S)
            {
                var u = Nrm(Sub(b, a));
                var nv = Rot90(u);
                var mid = Mul(Add(a, b), 0.5);
                // nv is flipped if needed to point toward l, so the text moves away from the
                // measured object.
                if (Dot(Sub(l, mid), nv) < 0) nv = Mul(nv, -1);
                d.T = Add(Add(mid, Mul(nv, Dot(Sub(l, mid), nv))), Mul(nv, 5.5 * S));
            }
            o.SecDims.Add(d);
        }

        /// <summary>Bỏ điểm trùng và điểm thẳng hàng.</summary>
        private static List<double[]> Clean(List<double[]> pts, bool closed)
        {
            // Drops points within 0.3 of the previous one. For closed outlines it also drops a
            // last point that repeats the first.
            var r = new List<double[]>();
            foreach (var q in pts) if (r.Count == 0 || Len(Sub(q, r[r.Count - 1])) > 0.3) r.Add(q);
            if (closed && r.Count > 1 && Len(Sub(r[0], r[r.Count - 1])) <= 0.3) r.RemoveAt(r.Count - 1);
            bool changed = true;
            // Removes one middle point at a time where the line goes straight on, then scans
            // again. Sharp reversals (negative dot) are kept; open lines keep their end points.
            while (changed && r.Count > 2)
            {
                changed = false;
                for (int i = closed ? 0 : 1; i < (closed ? r.Count : r.Count - 1); i++)
                {
                    var A = r[(i - 1 + r.Count) % r.Count]; var B = r[i]; var C = r[(i + 1) % r.Count];
                    var u = Sub(B, A); var v = Sub(C, B);
                    double cr = u[0] * v[1] - u[1] * v[0];
                    if (Math.Abs(cr) < 1e-6 * Math.Max(1, Len(u) * Len(v)) && Dot(u, v) >= 0)
                    {
                        r.RemoveAt(i);
                        changed = true;
                        break;
                    }
                }
            }
            return r;
        }

        private static double Area(List<double[]> p)
        {
            // Signed shoelace area: positive for counter-clockwise polygons.
            double a = 0;
            for (int i = 0; i < p.Count; i++)
            {
                double[] P = p[i], Q = p[(i + 1) % p.Count];
                a += P[0] * Q[1] - Q[0] * P[1];
            }
            return a / 2;
        }

        /// <summary>Điểm nằm hẳn trong đa giác (cách biên hơn 0.5).</summary>
        private static bool Inside(double[] pt, List<double[]> poly)
        {
            // Even-odd ray test along +x, together with the distance to the nearest edge.
            bool inn = false;
            double dMin = 1e18;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                var A = poly[i]; var B = poly[j];
                if ((A[1] > pt[1]) != (B[1] > pt[1]) && pt[0] < (B[0] - A[0]) * (pt[1] - A[1]) / (B[1] - A[1]) + A[0]) inn = !inn;
                var g = Sub(B, A);
                double gg = Dot(g, g);
                double t = gg < 1e-12 ? 0 : Cl01(Dot(Sub(pt, A), g) / gg);
                dMin = Math.Min(dMin, Len(Sub(pt, Add(A, Mul(g, t)))));
            }
            // Points within 0.5 of the edge count as outside, so a line along a shared edge is not
            // hidden by its neighbour.
            return inn && dMin > 0.5;
        }

        /// <summary>Các đoạn của AB không bị che bởi khối gần hơn dep.</summary>
        private static List<double[][]> ClipOut(double[] a, double[] b, List<Occ> occs, double dep)
        {
            // Returns the visible pieces of AB as start and end pairs; segments shorter than 0.5
            // give none.
            var res = new List<double[][]>();
            var dv = Sub(b, a);
            if (Len(dv) < 0.5) return res;
            // Only occluders nearer than dep by more than 0.01 can hide the segment, so a view
            // never hides itself.
            var front = occs.Where(x => x.Dep < dep - 0.01).ToList();
            var ts = new List<double> { 0, 1 };
            foreach (var oc in front)
                for (int i = 0; i < oc.Poly.Count; i++)
                {
                    var A = oc.Poly[i]; var B = oc.Poly[(i + 1) % oc.Poly.Count];
                    var e = Sub(B, A);
                    double den = dv[0] * e[1] - dv[1] * e[0];
                    if (Math.Abs(den) < 1e-12) continue;
                    var w = Sub(A, a);
                    double t = (w[0] * e[1] - w[1] * e[0]) / den, s = (w[0] * dv[1] - w[1] * dv[0]) / den;
                    // Collects the parameters where AB crosses occluder edges. Between two such
                    // breaks visibility does not change.
                    if (t > 1e-9 && t < 0.999999999 && s >= -1e-9 && s <= 1.000000001) ts.Add(t);
                }
            ts = ts.OrderBy(x => x).ToList();
            double start = -1;
            for (int i = 0; i + 1 < ts.Count; i++)
            {
                if (ts[i + 1] - ts[i] < 1e-9) continue;
                var m = Add(a, Mul(dv, (ts[i] + ts[i + 1]) / 2));
                // Each piece between breaks is tested at its midpoint; neighbouring visible pieces
                // join into one output segment.
                bool hidden = front.Any(x => Inside(m, x.Poly));
                if (!hidden) { if (start < 0) start = ts[i]; }
                else if (start >= 0)
                {
                    res.Add(new[] { Add(a, Mul(dv, start)), Add(a, Mul(dv, ts[i])) });
                    start = -1;
                }
            }
            if (start >= 0) res.Add(new[] { Add(a, Mul(dv, start)), b });
            return res;
        }
        #endregion

        // ==================== BỐ TRÍ KẾT CẤU ====================
        #region Bố trí kết cấu
        public static KcGeo KcLayout(StairP p0)
        {
            // Lays out the stair again to describe its parts: the same odd-count rule, S = 100,
            // and check messages dropped.
            var chk = new List<string>(); var p = p0.Checked(chk);
            int n = p.N; if (n % 2 == 0) n++;
            double h = p.H / n;
            var o = new StairOut { N = n, S = n - 1, Hr = h, Beff = p.B };
            var g = new KcGeo { P = p, N = n, H = p.H, h = h, W = p.W, Spiral = p.Kind == 6 };
            var fls = new List<Fl>(); var extra = new List<E>(); var si = new SecIn();
            double[] ep, ed;
            List<Surf> sf;
            if (g.Spiral)
            {
                sf = Spiral(p, o, extra, out ep, out ed);
                g.R0 = Math.Max(50, p.R0); g.R = Math.Max(g.R0 + 500, p.R);
                // Th is the angle per tread in radians; o.S is at least 1, so there is no division
                // by zero.
                g.Sweep = Math.Max(90, p.Sweep); g.Th = g.Sweep * Math.PI / 180 / Math.Max(1, o.S);
            }
            else sf = Rect(p, 100, o, fls, extra, si, out ep, out ed);
            g.Sf = sf;
            g.Warn.AddRange(o.Warn);
            foreach (var s in sf) g.Steps.Add(new KcStep { Idx = s.Idx, Type = s.Type, Poly = s.Poly, Lab = s.Lab });
            g.Cores.AddRange(si.Cores);
            // Spiral results stop here, with no flights, turns or beams.
            if (g.Spiral) return g;

            // vế và chỗ chuyển hướng theo thứ tự đi
            int fi = 0;
            KcTurn last = null;
            for (int a = 0; a < sf.Count; )
            {
                if (sf[a].Type == 0)
                {
                    // A flight is a run of plain treads with the same direction (dot above 0.999),
                    // so a straight landing ends one flight and begins the next.
                    int b = a;
                    while (b + 1 < sf.Count && sf[b + 1].Type == 0 && Dot(sf[b + 1].D, sf[a].D) > 0.999) b++;
                    // Rect adds flights in the same order, so the fi-th run pairs with the fi-th
                    // flight; without one, O0 is rebuilt from the first tread.
                    Fl fl = fi < fls.Count ? fls[fi] : null; fi++;
                    var fl2 = new KcFlight { No = g.Fls.Count + 1, I0 = sf[a].Idx, Cnt = b - a + 1,
                        B = sf[a].Bd, D = sf[a].D, Nm = sf[a].Nm,
                        O0 = fl != null ? fl.O0 : Sub(sf[a].P0, Mul(sf[a].Nm, p.W)), Z0 = (sf[a].Idx - 1) * h };
                    // Links both ways: a flight after a turn gets Lo, and that turn gets Next.
                    // Prev and Hi are set when each turn is made.
                    if (last != null) { last.Next = g.Fls.Count; fl2.Lo = g.Turns.Count - 1; }
                    g.Fls.Add(fl2);
                    last = null;
                    a = b + 1;
                    continue;
                }
                // A turn is a run of non-plain surfaces. Kind is 2 only for a single landing
                // surface, and 1 otherwise, as for winders.
                int e = a;                                  // 2 = chiếu nghỉ · 1 = góc / quạt
                while (e + 1 < sf.Count && sf[e + 1].Type != 0) e++;
                var tn = new KcTurn { No = g.Turns.Count + 1, I0 = sf[a].Idx, I1 = sf[e].Idx,
                    Kind = sf[a].Type == 2 && a == e ? 2 : 1, Prev = g.Fls.Count - 1 };
                var all = new List<double[]>();
                for (int q = a; q <= e; q++) all.AddRange(sf[q].Poly);
                // The convex hull of all the turn's surfaces gives one outline for the whole turn.
                tn.Poly = Hull(all);
                // A landing is flat at its top level. Winders span from one riser below the first
                // to the top of the last.
                if (tn.Kind == 2)
                    tn.Z0 = tn.Z1 = sf[a].Idx * h;
                else { tn.Z0 = (sf[a].Idx - 1) * h; tn.Z1 = sf[e].Idx * h; }
                if (tn.Prev >= 0) g.Fls[tn.Prev].Hi = g.Turns.Count;
                g.Turns.Add(tn);
                last = tn;
                a = e + 1;
            }
            // The turn angle comes from the flights on either side. At the stair's ends, where a
            // neighbour is missing, it depends on Kind.
            foreach (var tn in g.Turns)
            {
                var dp = tn.Prev >= 0 ? g.Fls[tn.Prev].D : V(1, 0);
                var nm = tn.Prev >= 0 ? g.Fls[tn.Prev].Nm : V(0, 1);
                if (tn.Prev >= 0 && tn.Next >= 0)
                {
                    double ang = Dot(g.Fls[tn.Prev].D, g.Fls[tn.Next].D);
                    // A dot above 0.5 counts as straight, below −0.5 as a reversal, and anything
                    // else as a quarter turn.
                    tn.Ang = ang > 0.5 ? 0 : (ang < -0.5 ? 180 : 90);
                }
                else tn.Ang = p.Kind == 1 ? 0 : (p.Kind == 3 ? 180 : 90);
                // The turn's sizes are measured along the previous flight's direction and normal,
                // or along x and y if there is none.
                tn.Lx = tn.Poly.Max(q => Dot(q, dp)) - tn.Poly.Min(q => Dot(q, dp));
                tn.Ly = tn.Poly.Max(q => Dot(q, nm)) - tn.Poly.Min(q => Dot(q, nm));
            }
            // Each beam joins the first landing turn at its level (within 1) whose hull holds the
            // beam's centre point.
            foreach (var b in si.Beams)
            {
                var c = V(b.Poly.Average(q => q[0]), b.Poly.Average(q => q[1]));
                for (int i = 0; i < g.Turns.Count; i++)
                    if (g.Turns[i].Kind == 2 && Math.Abs(g.Turns[i].Z0 - b.Top) < 1 && InHull(c, g.Turns[i].Poly))
                    { g.Beams.Add(new KcBeam { Turn = i, Poly = b.Poly, Top = b.Top }); break; }
            }
            return g;
        }

        // bao lồi
        private static List<double[]> Hull(List<double[]> pts)
        {
            // Monotone chain on points sorted by x, then y. Fewer than three points come back
            // sorted but unchanged.
            var P = pts.OrderBy(a => a[0]).ThenBy(a => a[1]).ToList();
            if (P.Count < 3) return P;
            Func<double[], double[], double[], double> cr = (o, a, b) => (a[0] - o[0]) * (b[1] - o[1]) - (a[1] - o[1]) * (b[0] - o[0]);
            var lo = new List<double[]>();
            // Removing near-collinear points and right turns leaves the hull counter-clockwise,
            // with no collinear points.
            foreach (var q in P) { while (lo.Count >= 2 && cr(lo[lo.Count - 2], lo[lo.Count - 1], q) <= 1e-6) lo.RemoveAt(lo.Count - 1); lo.Add(q); }
            var up = new List<double[]>();
            for (int q = P.Count - 1; q >= 0; q--) { var w = P[q]; while (up.Count >= 2 && cr(up[up.Count - 2], up[up.Count - 1], w) <= 1e-6) up.RemoveAt(up.Count - 1); up.Add(w); }
            // The last point of each chain repeats the first point of the other, so it is removed
            // before joining.
            lo.RemoveAt(lo.Count - 1); up.RemoveAt(up.Count - 1); lo.AddRange(up);
            return lo;
        }
        private static bool InHull(double[] p, List<double[]> h)
        {
            // Requires a counter-clockwise hull. A point more than slightly right of any edge is
            // outside; the tolerance −1 lets edge points count as inside.
            for (int a = 0; a < h.Count; a++)
            {
                var A = h[a]; var B = h[(a + 1) % h.Count];
                if ((B[0] - A[0]) * (p[1] - A[1]) - (B[1] - A[1]) * (p[0] - A[0]) < -1) return false;
            }
            return true;
        }

        // Cao trình mặt bậc tại điểm q (bậc thẳng nội suy, quạt theo góc)
        private static double KcRootOf(KcGeo g, Surf s, double[] q)
        {
            // Same height rule as Root in Section: straight treads rise linearly along D, and
            // winders follow their fan angle.
            double h = g.h; double tTop = (s.Idx) * h;
            if (s.Type == 0)
                return tTop - h + h * Cl01(Dot(Sub(q, s.P0), s.D) / s.Bd);
            if (s.Type == 1)
            {
                var v = Sub(q, s.Ctr);
                if (Len(v) < 1) v = Sub(s.Lab, s.Ctr);
                double th = Math.Atan2(Dot(v, s.Fn), Dot(v, s.Fd)) * 180 / Math.PI;
                return s.Z0 + (s.Z1 - s.Z0) * Cl01((th - s.A0) / (s.A1 - s.A0));
            }
            return tTop;
        }

        public static List<KcCol> KcCut(KcGeo g, double[] P0, double[] d)
        {
            // n is Rot90(d), so it is the left normal of the cut direction. The result is sorted
            // along the cut.
            var n = Rot90(d); var cols = new List<KcCol>();
            // Sf holds the surface list only when g came from KcLayout, and the cast assumes it
            // does.
            foreach (var s in (List<Surf>)g.Sf)
            {
                var poly = s.Poly;
                var us = new List<double>();
                for (int i = 0; i < poly.Count; i++)
                {
                    var A = poly[i]; var B2 = poly[(i + 1) % poly.Count];
                    double ca = Dot(Sub(A, P0), n), cb = Dot(Sub(B2, P0), n);
                    if ((ca <= 0 && cb >= 0) || (ca >= 0 && cb <= 0)) { if (Math.Abs(ca - cb) < 1e-9) { us.Add(Dot(Sub(A, P0), d)); us.Add(Dot(Sub(B2, P0), d)); } else { double r = ca / (ca - cb); us.Add(Dot(Sub(Add(A, Mul(Sub(B2, A), r)), P0), d)); } }
                }
                if (us.Count < 2 || us.Max() - us.Min() < 1) continue;
                var sc = new KcCol { Idx = s.Idx, Type = s.Type, Ua = us.Min(), Ub = us.Max() };
                int nS = s.Type == 1 ? 8 : 1;       // bậc quạt lấy 8 đoạn
                for (int e = 0; e <= nS; e++)
                {
                    double u = sc.Ua + (sc.Ub - sc.Ua) * e / nS, z = KcRootOf(g, s, Add(P0, Mul(d, u)));
                    // T is the flat top at Idx·h; R is the root height at the same position.
                    sc.T.Add(V(u, s.Idx * g.h)); sc.R.Add(V(u, z));
                }
                cols.Add(sc);
            }
            return cols.OrderBy(c => c.Ua).ToList();
        }

        /// <summary>Khoảng [umin, umax] mà đường cắt qua đa giác, hoặc null.</summary>
        public static double[] KcSpan(List<double[]> poly, double[] P0, double[] d)
        {
            // Same crossing test as KcCut. Segments shorter than 1 count as no crossing.
            var n = Rot90(d);
            var us = new List<double>();
            for (int i = 0; i < poly.Count; i++)
            {
                var A = poly[i]; var B = poly[(i + 1) % poly.Count];
                double ca = Dot(Sub(A, P0), n), cb = Dot(Sub(B, P0), n);
                if ((ca <= 0 && cb >= 0) || (ca >= 0 && cb <= 0))
                {
                    if (Math.Abs(ca - cb) < 1e-9) { us.Add(Dot(Sub(A, P0), d)); us.Add(Dot(Sub(B, P0), d)); }
                    else { double r = ca / (ca - cb); us.Add(Dot(Sub(Add(A, Mul(Sub(B, A), r)), P0), d)); }
                }
            }
            if (us.Count >= 2 && us.Max() - us.Min() >= 1) return new[] { us.Min(), us.Max() };
            return null;
        }
        #endregion

        #region Kiểu dữ liệu
        /// <summary>
        /// A placed tread, winder or landing. Idx counts from 1 in walking order, and its top is
        /// always at Idx·h.
        /// </summary>
        private class Surf
        {
            public int Idx, Type;                 // type: 0 mặt bậc · 1 quạt · 2 nghỉ
            public double[] Lab;                  // nhãn số
            public double[] LvPos;                // cao trình trên chiếu nghỉ
            public double[] P0, D, Nm;            // bậc thẳng: điểm đầu, hướng đi, pháp tuyến
            public double Bd;                     // bề rộng mặt bậc
            public double LvRot;                  // góc xoay chữ cao trình
            public int WalkIdx;                   // vị trí trong dãy điểm vạch đi
            public double[] Ctr, Fd, Fn;          // bậc quạt: tâm và hai trục
            public double A0, A1;                 // góc đầu / cuối của cụm quạt
            public double Z0, Z1;                 // cao trình đầu / cuối của cụm quạt
            /// <summary>
            /// Poly is the plan outline, Walk the walk-line points through the surface, and Inner
            /// the inner-edge points the rail follows.
            /// </summary>
            public List<double[]> Poly = new List<double[]>(), Walk = new List<double[]>(), Inner = new List<double[]>();
        }
        /// <summary>
        /// Flight record: O0..O1 is its outer edge, Nm points toward the inner edge, and it holds
        /// Cnt treads of width B.
        /// </summary>
        private class Fl { public double[] O0, O1, Nm; public int Cnt; public double B; }
        /// <summary>
        /// Layout step: 'F' flight, 'L' straight landing, 'Q' quarter turn, 'U' half turn.
        /// </summary>
        private class El { public char T; public int Cnt; public double B, Len; }
        /// <summary>
        /// Beam under a landing; Top is the landing's top level.
        /// </summary>
        private class Beam { public List<double[]> Poly; public double Top; }
        /// <summary>
        /// Beams and lift-core outlines collected during layout, for the section.
        /// </summary>
        private class SecIn { public List<Beam> Beams = new List<Beam>(); public List<List<double[]>> Cores = new List<List<double[]>>(); }
        // Khối trong mặt cắt: Top mặt trên, Root mặt bậc, Bot đáy bản
        private class Sol { public List<double[]> Poly; public int Kind, Mat, Order; public Func<double[], double> Top, Root, Bot; public bool Break; }
        // Khối bị cắt: khoảng [Ua, Ub] dọc mặt cắt và các đường trên / bậc / đáy
        private class Col { public Sol So; public double Ua, Ub; public List<double[]> T = new List<double[]>(), R = new List<double[]>(), B = new List<double[]>(); }
        /// <summary>
        /// Occluder for hiding lines in the section; Dep −1 marks cut regions.
        /// </summary>
        private class Occ { public List<double[]> Poly; public double Dep; }
        /// <summary>
        /// A solid seen behind the cut: its extent U0..U1, top, bottoms at each end, and nearest
        /// depth.
        /// </summary>
        private class Pc { public double U0, U1, Top, ZbL, ZbR, Dep; public Sol So; }
        /// <summary>
        /// A step's index, type, plan outline and label point, as given by KcLayout.
        /// </summary>
        public class KcStep { public int Idx; public int Type; public List<double[]> Poly; public double[] Lab; }
        public class KcFlight
        {
            public int No, I0, Cnt;                        // bậc I0..I0+Cnt−1
            public double B, Z0;
            public double[] O0, D, Nm;
            public int Lo = -1, Hi = -1;                   // chỗ chuyển hướng trước / sau
            /// <summary>
            /// The flight's total going: for example, 10 treads of 280 give 2800.
            /// </summary>
            public double Lf { get { return Cnt * B; } }
        }
        public class KcTurn
        {
            public int No, Kind, Ang, I0, I1;              // Kind 1 góc/quạt · 2 chiếu nghỉ
            public List<double[]> Poly;
            /// <summary>
            /// Lx and Ly are the turn's sizes along and across the previous flight; Ang is 0, 90 or
            /// 180.
            /// </summary>
            public double Z0, Z1, Lx, Ly;
            public int Prev = -1, Next = -1;               // chỉ số vế
        }
        /// <summary>
        /// Turn is the index into KcGeo.Turns of the landing that carries this beam.
        /// </summary>
        public class KcBeam { public int Turn; public List<double[]> Poly; public double Top; }
        /// <summary>
        /// KcLayout's result. N is the odd riser count and h the riser height; the radius and sweep
        /// fields are filled only for spirals.
        /// </summary>
        public class KcGeo
        {
            public StairP P;
            public int N;
            public double H, h, W;
            public bool Spiral;
            public double R0, R, Sweep, Th;
            /// <summary>
            /// Holds the internal surface list as object; KcCut needs it.
            /// </summary>
            internal object Sf;
            public List<KcStep> Steps = new List<KcStep>();
            public List<KcFlight> Fls = new List<KcFlight>();
            public List<KcTurn> Turns = new List<KcTurn>();
            public List<KcBeam> Beams = new List<KcBeam>();
            public List<List<double[]>> Cores = new List<List<double[]>>();
            public List<string> Warn = new List<string>();
        }
        /// <summary>
        /// One surface crossed by a KcCut line: its span along the cut, its top line T and its root
        /// line R.
        /// </summary>
        public class KcCol
        {
            public int Idx, Type;
            public double Ua, Ub;
            public List<double[]> T = new List<double[]>(), R = new List<double[]>();
        }
        #endregion
    }
}
