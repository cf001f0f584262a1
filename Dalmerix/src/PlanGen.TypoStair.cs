/*
 * Works out floor-plan geometry around a stair. It finds a WC rectangle, and optionally a KHO one,
 * in the space beneath a placed stair. It fits a stair box by trying tread depths and then turning
 * layouts. It scores room depths against tolerance bands and picks the Y where the built section
 * ends. Results come back as null for "no fit" or as penalty numbers that grow with the deviation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;

namespace TorvoLia
{
    public static partial class PlanGen
    {
        static TyU TyUnder(PgOpt o, PgBox s, double h)
        {
            PgStairPlace pl;
            List<StairTread> all;
            // Any exception from placement or tread generation means no WC fits, so null is
            // returned.
            try { pl = FreeStairPlace(s, o, h, 0); all = StairGen.Treads(pl.P); } catch { return null; }
            if (all == null || all.Count < 6 || pl.P.N < 2) return null;
            // Rise per step, e.g. h=3000 over N=20 gives 150.
            double rise = h / pl.P.N;
            var tl = all.Where(t => t.Poly != null && t.Poly.Count >= 3)
                .Select(t => new { I = t.Idx, T = t.Type, P = t.Poly.Select(q => pl.W(q[0], q[1])).ToList() }).ToList();
            var basic = tl.Where(t => t.T != 0).ToList();
            if (basic.Count == 0) return null;
            int i0 = basic.Min(t => t.I), i1 = basic.Max(t => t.I);
            var low = tl.Where(t => t.T == 0 && t.I < i0).ToList();
            var high = tl.Where(t => t.T == 0 && t.I > i1).ToList();
            if (low.Count < 2 || high.Count < 2) return null;
            // Y extents of the type-0 treads before and after the non-zero-type treads; the two
            // runs' midpoints decide the band side.
            double bot = low.Min(t => t.P.Min(q => q[1])), top = low.Max(t => t.P.Max(q => q[1]));
            double ytop = high.Min(t => t.P.Min(q => q[1])), ybot = high.Max(t => t.P.Max(q => q[1]));
            var u = new TyU();
            // If the later run lies lower, the band runs from the box's Y0 up to midway between
            // the runs; otherwise it runs from midway up to Y1.
            u.Front = (ytop + ybot) / 2 < (bot + top) / 2;
            double ya = u.Front ? s.Y0 : (top + ytop) / 2, yb = u.Front ? (ybot + bot) / 2 : s.Y1;
            ya = Math.Round(ya / 5) * 5; yb = Math.Round(yb / 5) * 5;
            // After rounding to 5, the band minus inner wall o.Ti must still leave 780.
            if (yb - ya - o.Ti < 780) return null;
            var bt = tl.OrderByDescending(t => t.I).First();
            double tx = bt.P.Average(q => q[0]);
            // The WC hugs whichever side wall is nearer the mean X of the highest-index tread.
            u.AtX0 = Math.Abs(tx - s.X0) < Math.Abs(tx - s.X1);
            // span(d) looks at a 50-wide strip d in from the chosen side, trimmed 30 at the band
            // ends. It returns the lowest tread underside (I*rise - TreadI) overlapping the strip,
            // or h - TreadI if none does.
            Func<double, double> span = d =>
            {
                double x0 = u.AtX0 ? s.X0 + d : s.X1 - d - 50, x1 = x0 + 50, lo = h - TreadI;
                foreach (var t in tl) if (TyPolyHits(t.P, x0, ya + 30, x1, yb - 30)) lo = Math.Min(lo, t.I * rise - TreadI);
                return lo;
            };
            double X = s.X1 - s.X0, d1 = 0;
            // Strips are walked outward until headroom drops below 1750; d1 ends at the last clear
            // strip. For example, if the strips at 0..1150 clear and 1200 fails, d1 = 1200.
            for (double d = 0; d < X - 1; d += 50)
            { if (span(d) < 1750) break; d1 = Math.Min(X, d + 50); }
            if (X > 3800) d1 = Math.Min(d1, 2800);
            d1 = Math.Round(d1 / 10) * 10;
            // Width left past the WC, less half an inner wall and either the outer wall o.To (far
            // side on the plot edge) or another half inner wall.
            double rem = X - d1 - o.Ti / 2 - ((u.AtX0 ? s.X1 > o.W - 1 : s.X0 < 1) ? o.To : o.Ti / 2);
            bool kho = rem >= 850;
            // When too little remains for KHO, the WC takes the full width if every remaining
            // strip keeps 1600 headroom.
            if (!kho && d1 < X - 1)
            {
                double mn = double.MaxValue;
                for (double d = d1; d < X - 1; d += 50) mn = Math.Min(mn, span(d));
                if (mn >= 1600) d1 = X;
            }
            if (d1 < 1600) return null;
            double cx0 = u.AtX0 ? s.X0 : s.X1 - d1, cx1 = u.AtX0 ? s.X0 + d1 : s.X1;
            u.Wc = new double[] { cx0, ya, cx1, yb };
            if (d1 < X - 1 && kho)
                u.Kho = u.AtX0 ? new double[] { cx1, ya, s.X1, yb } : new double[] { s.X0, ya, cx0, yb };
            // Formats a rectangle relative to the box origin as whole numbers. With X0=1000 and
            // Y0=3000, {1200,3500,2400,4500} becomes "200,500,1400,1500".
            Func<double[], string> R = r => (r[0] - s.X0).ToString("0", CultureInfo.InvariantCulture) + "," + (r[1] - s.Y0).ToString("0", CultureInfo.InvariantCulture) + "," +
                (r[2] - s.X0).ToString("0", CultureInfo.InvariantCulture) + "," + (r[3] - s.Y0).ToString("0", CultureInfo.InvariantCulture);
            u.Spec = "WC:" + R(u.Wc) + (u.Kho != null ? ";KHO:" + R(u.Kho) : "");
            return u;
        }

        /// <summary>
        /// Rejects by bounding box, clips the polygon against the rectangle's four edges one at a
        /// time, and counts a hit only if the clipped shoelace area exceeds 100.
        /// </summary>
        static bool TyPolyHits(List<double[]> P, double x0, double y0, double x1, double y1)
        {
            if (P.Max(q => q[0]) <= x0 || P.Min(q => q[0]) >= x1 || P.Max(q => q[1]) <= y0 || P.Min(q => q[1]) >= y1) return false;
            var pts = P;
            for (int e = 0; e < 4 && pts.Count >= 3; e++)
            {
                double c = e == 0 ? x0 : e == 1 ? x1 : e == 2 ? y0 : y1;
                int ax = e < 2 ? 0 : 1;
                bool ge = e == 0 || e == 2;
                var qo = new List<double[]>();
                for (int i = 0; i < pts.Count; i++)
                {
                    var a = pts[i]; var b = pts[(i + 1) % pts.Count];
                    bool A = ge ? a[ax] >= c : a[ax] <= c, B = ge ? b[ax] >= c : b[ax] <= c;
                    if (A) qo.Add(a);
                    // A and B differ only when the endpoints lie on opposite sides of c, so the
                    // denominator is nonzero.
                    if (A != B) { double t = (c - a[ax]) / (b[ax] - a[ax]); qo.Add(new[] { a[0] + t * (b[0] - a[0]), a[1] + t * (b[1] - a[1]) }); }
                }
                pts = qo;
            }
            if (pts.Count < 3) return false;
            double acc = 0; for (int i = 0; i < pts.Count; i++) { var p = pts[i]; var q = pts[(i + 1) % pts.Count]; acc += p[0] * q[1] - q[0] * p[1]; }
            return Math.Abs(acc) / 2 > 100;
        }

        /// <summary>
        /// Starts a box from g.Cx to o.W and first tries straight flights with tread depths from
        /// 300 down, skipping depths above 270 when g.N &lt; 5000. A depth is accepted when the
        /// landing lies between max(800, 0.85*SW) and VWcrD. Otherwise it tries turning layouts
        /// with k = 5 (passed as 0), 7 and 9.
        /// </summary>
        static PgBox TyStair(TyG g, double sw)
        {
            PgOpt o = g.O;
            var sb = new PgBox { Kind = "THANG", SKind = 3, STurn = 0, SRot = 0, X0 = g.Cx, X1 = o.W, Y0 = 5000,
                Y1 = 5000 + 2 * sw + 300, SW = sw, SB = 260, SGap = 100, SLand = 1000 };
            double sbw, sbh; FreeStairSize(sb, o, g.H, out sbw, out sbh);
            sb.Y1 = sb.Y0 + Math.Ceiling(sbh / 10) * 10;
            bool ok = false;
            foreach (double b in new double[] { 300, 280, 270, 260, TreadI })
            {
                if (b > 270 && g.N < 5000) continue;
                sb.STurn = 0; sb.SB = b; sb.SW = sw;
                FreeStairFit(sb, o, g.H);
                if (sb.SLand >= Math.Max(800, 0.85 * sb.SW) && sb.SLand <= VWcrD) { ok = true; break; }
            }
            if (!ok)
            {
                sb.STurn = 1;
                foreach (int k in new[] { 5, 7, 9 })
                {
                    FreeSetK180(sb, k == 5 ? 0 : k); sb.SW = sw;
                    FreeStairFit(sb, o, g.H);
                    if (sb.SB >= TreadI) { ok = true; break; }
                }
                // With SB of 240 or more, the last turning fit is kept even though it missed
                // TreadI.
                if (!ok && sb.SB < 240) return null;
            }
            g.K180 = FreeK180(sb);
            if (Debug != null) Debug.Add("typo thang sw " + sw + ": turn " + sb.STurn + " SW " + sb.SW + " SB " + sb.SB + " SLand " + sb.SLand + " khung " + sb.X0 + ".." + sb.X1 + " x " + sb.Y1);
            double cx0 = sb.X0;
            FreeStairBox(sb, o, g.H, false);
            if (Debug != null) Debug.Add("   sau FreeStairBox " + sb.X0 + ".." + sb.X1 + " x " + sb.Y0 + ".." + sb.Y1);
            // FreeStairBox must not push X0 left; X then resets to g.Cx..o.W, and the width may
            // shrink by at most 60.
            if (sb.X0 < cx0 - 1) return null;
            sb.X0 = cx0; sb.X1 = o.W;
            return sb.SW >= sw - 60 ? sb : null;
        }

        /// <summary>
        /// Penalty for depth d of room kind k at net width nw; unknown kinds cost 0. Under the
        /// minimum costs MissTho plus a steep slope. Over mx + VWcrD costs a flat 5000. Between ok_
        /// and big costs nothing.
        /// </summary>
        static double TyRoom(string k, double d, double nw)
        {
            double mi, ok_, big, mx;
            switch (k)
            {
                case "KHACH": mi = Math.Max(3000, 1.2e7 / nw); ok_ = 4000; big = 6000; mx = 7600; break;
                case "ANBEP": mi = Math.Max(2800, 9e6 / nw); ok_ = 3800; big = 5200; mx = 6400; break;
                case "PN": mi = 2800; ok_ = 3300; big = 4300; mx = 5000; break;
                case "THO": mi = 2400; ok_ = 3000; big = 4200; mx = 5200; break;
                case "SHC": mi = 2600; ok_ = 3000; big = 4600; mx = 6000; break;
                default: return 0;
            }
            // A wide plan raises the comfortable depth, capped at big. For example, PN with
            // nw=8400 gets ok_=4000, so d=3500 costs 10.
            ok_ = Math.Max(ok_, Math.Min(big, nw / 2.1));
            if (d < mi) return MissTho + (mi - d) / 10;
            if (d > mx + VWcrD) return 5000;
            if (d > mx) return 300 + (d - mx) / 10;
            if (d < ok_) return (ok_ - d) / 50;
            if (d > big) return (d - big) / 50;
            return 0;
        }

        static double TyBuiltEnd(TyG g, double cs, double gt)
        {
            double km; return TyBuiltEnd(g, cs, gt, out km);
        }

        /// <summary>
        /// y0 skips cs, g.Sd, gt and, when a WC exists and g.Sx &lt;= 0, an extra depth. With beds,
        /// 55% of net, clamped to 3100..5000, goes to b, and the rest, clamped to 2900..4500, to
        /// kh. km is rounded to 10. If less than 1300 would remain, the section runs to YR.
        /// </summary>
        static double TyBuiltEnd(TyG g, double cs, double gt, out double km)
        {
            var lv = g.O.Levels[0];
            km = 0;
            bool nhanh = lv.Wcs >= 1 && g.Sx <= 0;
            double y0 = cs + g.Sd + gt + (nhanh ? (g.Lift ? g.Bd1 : g.Bd) : 0);
            double net = TyNet(g, y0, g.YR);
            if (lv.Beds >= 1)
            {
                double b = Math.Max(3100, Math.Min(5000, net * 0.55)), kh = Math.Max(2900, Math.Min(4500, net - b));
                km = Math.Round((y0 + b) / 10) * 10;
                double end = km + kh + g.Ti;
                return (g.YR - end >= 1300) ? Math.Round(end / 10) * 10 : g.YR;
            }
            if (net <= 6400) return g.YR;
            // Keeps a tail of 1300..3000 and at least net-8000. Net 10000 gives 3000, ending at
            // YR-3000.
            double t = Math.Max(1300, Math.Min(3000, net - 6000));
            t = Math.Max(t, net - 8000);
            return Math.Round((g.YR - t) / 10) * 10;
        }

        static double TyNet(TyG g, double y0, double y1)
        {
            // Each end deducts the outer wall g.To when it sits on the plot edge (within 1),
            // otherwise g.Hw.
            return y1 - y0 - (y0 <= 1 ? g.To : g.Hw) - (y1 >= g.D - 1 ? g.To : g.Hw);
        }
    }
}
