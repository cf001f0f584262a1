/*
 * Computes text anchor points for a list of linear dimensions in place, writing each StairDim's T
 * and sometimes shifting its L. Fit turns every dimension into an R record in a frame along and
 * across its direction. It groups records lying on the same line by a key of rounded angle and
 * line offset. Within each group it places text centered, just beyond an end, inside a long
 * neighbour, or on stacked far bands. It then pushes parallel dimensions of other groups outward,
 * computing every push from the positions before any is applied. A last pass moves text whose
 * axis-aligned box hits another dimension or an obstacle box to the first free candidate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
namespace TorvoLia
{
    // Dat cac text dim MEP song song theo cum + nhay obstacle edges.
    // R = {D=StairDim, U(along), N(normal), Sa,Sb, Line=proj(L,N), W, Far,
    //      AboveSign, Key, FarLv, Along, Across}  -> thay vi Select-new tuple.
    public static class DimFitStair
    {
        /// <summary>
        /// Vectors are two-element arrays {x, y}; these helpers build, dot, add and scale them.
        /// </summary>
        static double[] V(double x, double y) { return new double[] { x, y }; }
        static double Dot(double[] a, double[] b) { return a[0] * b[0] + a[1] * b[1]; }
        static double[] Add(double[] a, double[] b) { return V(a[0] + b[0], a[1] + b[1]); }
        static double[] Mul(double[] a, double k)   { return V(a[0] * k, a[1] * k); }
        // so chan hien "720", khong "720.0000" hay "3.0000"; khong lam tron thanh "3."
        static string F0(double v) { return Math.Abs(v - Math.Round(v)) < 0.05 ? Math.Round(v).ToString("0", CultureInfo.InvariantCulture) : v.ToString("0.#", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Along stays NaN until a position is chosen; Across is the offset from Line along N; Far
        /// is the side of the line away from A; AboveSign is +1 for angles up to about 90 degrees
        /// and -1 above.
        /// </summary>
        private class R { public StairDim D; public double[] U, N; public double Sa, Sb, Line, W, Far, AboveSign; public string Key; public int FarLv = 0; public double Along = double.NaN, Across;
            /// <summary>
            /// Sa and Sb are the end points projected on U, so this equals the A-B distance.
            /// </summary>
            public double L { get { return Sb - Sa; } } }

        /// <summary>
        /// S scales every spacing; each obst entry is read as {minX, minY, maxX, maxY}, the same
        /// layout hitB uses.
        /// </summary>
        public static void Fit(System.Collections.Generic.List<StairDim> dims, double S, System.Collections.Generic.List<double[]> obst = null)
        {
            if (dims == null || dims.Count == 0) return;
            // With S = 1: gap 2.5, marg 0.8, step 2, wallClear 0.9; every later offset is a sum of
            // these.
            double gap = 2.5 * S, marg = 0.8 * S, step = 2.0 * S, wallClear = 0.9 * S;
            var R = new List<R>();
            foreach (StairDim d in dims)
            {
                double dx = d.B[0] - d.A[0], dy = d.B[1] - d.A[1];
                double L = Math.Sqrt(dx * dx + dy * dy);
                // Zero-length dimensions are dropped, so their T is never written and they never
                // block others.
                if (L < 1e-6) continue;
                double deg = Math.Atan2(dy, dx) * 180.0 / Math.PI;
                // Folding the angle into [0, 180) gives A->B and B->A the same U and Key; 180 maps
                // to 0.
                if (deg < 0) deg += 180.0;
                if (deg >= 179.999) deg -= 180.0;
                double rad = deg * Math.PI / 180.0;
                double[] un = V(Math.Cos(rad), Math.Sin(rad));     // dim song song A->B
                double[] nn = V(-un[1], un[0]);
                // un2 reverses U above about 90 degrees, which makes AboveSign -1 there and flips
                // the near side.
                double[] un2 = (deg > 90.001) ? Mul(un, -1) : un;
                double[] nn2 = V(-un2[1], un2[0]);
                // Line is the offset of d.L along N and prj that of A; Far is -1 when A lies on
                // the positive-N side of the line, otherwise +1, including A exactly on it.
                double line = Dot(d.L, nn), prj = Dot(d.A, nn);
                // Without supplied text the measured length is formatted, e.g. 719.98 gives "720"
                // and 3.46 gives "3.5".
                string txt = string.IsNullOrEmpty(d.Txt) ? F0(L) : d.Txt;
                var r = new R { D = d, U = un, N = nn, Line = line,
                                W = DimFit.W(txt, gap),
                                AboveSign = Math.Sign(Dot(nn2, nn)) };
                double ta = Dot(d.A, un), tb = Dot(d.B, un);
                r.Sa = Math.Min(ta, tb); r.Sb = Math.Max(ta, tb);
                r.Far = (prj - line > 1e-6) ? -1 : 1;
                r.Key = Math.Round(deg) + ":" + Math.Round(line / (0.2 * S));
                R.Add(r);
            }

            var cumSlots = new List<R>();                      // dim dat o lop xa: dim vuong goc ke ben phai day ra
            foreach (var g in R.GroupBy(x => x.Key))
            {
                var cl = g.OrderBy(x => x.Sa).ToList();
                // Every roomy dimension reserves its centered text, W + marg wide, before any
                // short one looks for room, so end placements cannot cover it.
                var slots = new List<double[]>();              // cluster slot: {am0 - W/2 - marg/2, am0 + W/2 + marg/2}
                // band[k] holds intervals used on far band k; bands 0 to 2 are tried in order and
                // band 3 takes the rest.
                var band = new List<double[]>[] { new List<double[]>(), new List<double[]>(), new List<double[]>(), new List<double[]>() };
                // E.g. S = 1, W = 10: true when L >= 11.6 or L >= 11.1, so effectively L >= 11.1.
                Func<R, bool> roomy = x => x.L >= x.W + 2 * marg || x.L >= 1.03 * x.W + marg;
                foreach (R r in cl) { if (roomy(r)) slots.Add(V((r.Sa + r.Sb) / 2 - r.W / 2 - marg / 2, (r.Sa + r.Sb) / 2 + r.W / 2 + marg / 2)); }

                for (int i = 0; i < cl.Count; i++)
                {
                    R r = cl[i];
                    double ams = (r.Sa + r.Sb) / 2;
                    double sNear = r.AboveSign * (marg + gap / 2);
                    double sFar  = r.AboveSign * (marg + wallClear + gap / 2);
                    if (r.L >= r.W + 2 * marg)                              // dim dai -> tam, song song
                    {
                        // E.g. S = 1, W = 10: above L = 13.9, T becomes null and Along stays NaN,
                        // so stage 2 never moves it, yet it still blocks others at its default
                        // box.
                        if (r.L >= 1.05 * r.W + 2 * marg + 2 * wallClear) { r.D.T = null; continue; }  // qua rong -> de viewer tu dat overline
                        r.Along = ams; r.Across = sFar;
                    }
                    else                                                    // dim ngan: ben trai -> ben phai -> noi trong dim dai ke ben -> lop xa
                    {
                        // Neighbours count when an end touches r's start or end within 0.5; the
                        // longest is taken.
                        R mlo = cl.Where(x => x != r && Math.Abs(x.Sb - r.Sa) < 0.5).OrderByDescending(x => x.L).FirstOrDefault();
                        R mhi = cl.Where(x => x != r && Math.Abs(x.Sa - r.Sb) < 0.5).OrderByDescending(x => x.L).FirstOrDefault();
                        Func<double, double, bool> roomC = (c0, c1) => !slots.Any(s => s[0] < c1 && c0 < s[1]);
                        // Text centres just beyond each end, clear by marg + wallClear plus half
                        // the text.
                        double emL = r.Sa - marg - wallClear - r.W / 2, emH = r.Sb + marg + wallClear + r.W / 2;

                        if (r.L >= 1.03 * r.W + marg) { r.Along = ams; r.Across = sFar; }
                        else if (mlo == null && roomC(emL - r.W / 2, emL + r.W / 2)) { r.Along = emL; r.Across = sNear; }
                        else if (mhi == null && roomC(emH - r.W / 2, emH + r.W / 2)) { r.Along = emH; r.Across = sNear; }
                        else if (mhi != null && roomy(mhi) && roomC(emH - r.W / 2 - marg, emH + r.W / 2 + marg) && (mhi.L - mhi.W) / 2 >= r.W + 2 * marg + wallClear) { r.Along = emH; r.Across = sNear; }  // noi trong dim dai
                        else if (mlo != null && roomy(mlo) && roomC(emL - r.W / 2 - marg, emL + r.W / 2 + marg) && (mlo.L - mlo.W) / 2 >= r.W + 2 * marg + wallClear) { r.Along = emL; r.Across = sNear; }
                        else
                        {
                            Func<List<double[]>, bool> taken = sl => sl.Any(q => q[0] < ams + r.W / 2 + marg / 2 && ams - r.W / 2 - marg / 2 < q[1]);
                            int b = 3;
                            // Band 0 is skipped when Far equals AboveSign and the span overlaps a
                            // reserved slot.
                            for (int k = 0; k < 3; k++) { if (!taken(band[k]) && !(k == 0 && r.Far == r.AboveSign && taken(slots))) { b = k; break; } }
                            band[b].Add(V(ams - r.W / 2 - marg / 2, ams + r.W / 2 + marg / 2));
                            // With S = 1, band 0 sits 4.05 from the line on the Far side and each
                            // next band adds 3.3, e.g. band 2 at 10.65.
                            r.Along = ams; r.Across = r.Far * (step + marg + gap / 2 + b * (gap + marg));
                            r.FarLv = b; cumSlots.Add(r);
                        }
                        // Far band offsets always exceed sNear in size, so only end placements
                        // reserve a slot.
                        if (r.Across == sNear) slots.Add(V(r.Along - r.W / 2 - marg / 2, r.Along + r.W / 2 + marg / 2));
                    }
                    r.D.T = Add(Mul(r.U, r.Along), Mul(r.N, r.Line + r.Across));
                }
            }
            // dim song song cum vung duoi giay (ngoai cung, ngan) day dim vuong goc ra xa them 1 hang:
            // tinh mot lan tu trang thai goc
            var farPush = new Dictionary<R, double[]>();
            foreach (var p in cumSlots)
            {
                // The absolute dot accepts parallel dimensions pointing either way.
                foreach (var cu in R.Where(x => x.Key != p.Key && Math.Abs(Dot(x.U, p.U)) > 0.999))
                {
                    double push = (cu.Line - p.Line) * p.Far;
                    if (!(push > 0.5 && push < 10 * S && cu.Sa < p.Sb && p.Sa < cu.Sb)) continue;
                    // E.g. S = 1, band 1 gives 5 + 3.3 = 8.3; when several records push one
                    // dimension the largest distance and its direction win.
                    double np = 5 * S + p.FarLv * (gap + marg);
                    double[] old; if (!farPush.TryGetValue(cu, out old) || old[0] < np) farPush[cu] = new double[] { np, p.N[0] * p.Far, p.N[1] * p.Far };
                }
            }
            foreach (var kv in farPush)
            {
                // Shift = distance times p's normal turned to its far side; the line point and any
                // anchor both move.
                var r = kv.Key; double[] v = V(kv.Value[1] * kv.Value[0], kv.Value[2] * kv.Value[0]);
                r.D.L = Add(r.D.L, v); if (r.D.T != null) r.D.T = Add(r.D.T, v);
            }
            // Projecting the shift onto the record's own N keeps the sign right when its N opposes
            // p's.
            foreach (var kv in farPush) kv.Key.Line += kv.Value[0] * Dot(V(kv.Value[1], kv.Value[2]), kv.Key.N);

            // ---- stage 2: dat tranh obstacle va dim khac ----
            Func<R, double, double, double[]> box = (r, al, ac) => { double[] o = Add(Mul(r.U, al), Mul(r.N, r.Line + ac));
                // Half-extents of W along U and gap across it, projected on the axes, give the
                // exact axis-aligned box of the rotated text.
                double ex = Math.Abs(r.U[0]) * r.W / 2 + Math.Abs(r.N[0]) * gap / 2, ey = Math.Abs(r.U[1]) * r.W / 2 + Math.Abs(r.N[1]) * gap / 2;
                return new double[] { o[0] - ex, o[1] - ey, o[0] + ex, o[1] + ey }; };
            // Unplaced dimensions count at their default centered near box.
            Func<R, double[]> curBox = r => double.IsNaN(r.Along) ? box(r, (r.Sa + r.Sb) / 2, r.AboveSign * (marg + gap / 2)) : box(r, r.Along, r.Across);
            // Strict tests, so touching boxes do not collide.
            Func<double[], double[], bool> hitB = (a, b) => (a[0] < b[2]) && (b[0] < a[2]) && (a[1] < b[3]) && (b[1] < a[3]);
            Func<double[], bool> hitAnyObst = b => obst != null && obst.Any(o => hitB(b, o));
            foreach (var r in R.Where(x => !double.IsNaN(x.Along)))                   // dim da co cho de: neu xung dot, thu cac vi tri khac
            {
                // Overlaps within the same group are tolerated here, but candidates at 143 must
                // clear every dimension.
                if (!R.Any(o => o != r && o.Key != r.Key && hitB(curBox(r), curBox(o))) && !hitAnyObst(curBox(r))) continue;   // khong dung trung dim/obstacle
                double mid = (r.Sa + r.Sb) / 2;
                double emLR = r.Sa - marg - wallClear - r.W / 2, emHR = r.Sb + marg + wallClear + r.W / 2;
                var cands = new List<double[]>();
                // Order tried: the four far bands centered, near and far spots beyond each end,
                // then shifts along the first three far bands.
                for (int k = 0; k < 4; k++) cands.Add(V(mid, r.Far * (step + marg + gap / 2 + k * (gap + marg))));  // cum far: slot cum
                cands.Add(V(emLR, r.AboveSign * (marg + gap / 2)));           // ben trai / ben phai, phia gan
                cands.Add(V(emHR, r.AboveSign * (marg + gap / 2)));
                cands.Add(V(emLR, r.Far * (step + marg + gap / 2)));          // ben trai / ben phai, phia xa
                cands.Add(V(emHR, r.Far * (step + marg + gap / 2)));
                for (int k = 0; k < 3; k++)                                    // lech doc theo dim tren cac lop xa
                    foreach (double off in new double[] { r.W / 2 + marg, -(r.W / 2 + marg), r.W + 2 * marg, -(r.W + 2 * marg) })
                        cands.Add(V(mid + off, r.Far * (step + marg + gap / 2 + k * (gap + marg))));
                foreach (var cd in cands)
                {
                    double[] bx = box(r, cd[0], cd[1]);
                    // Others' boxes reflect moves already made in this loop, so input order
                    // matters; with no free candidate the text stays put.
                    if (R.Any(o => o != r && hitB(bx, curBox(o))) || hitAnyObst(bx)) continue;
                    r.Along = cd[0]; r.Across = cd[1]; r.D.T = Add(Mul(r.U, cd[0]), Mul(r.N, r.Line + cd[1])); break;
                }
            }
        }
    }
}
