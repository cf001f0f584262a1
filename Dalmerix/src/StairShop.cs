/*
 * Turns a parameter dictionary into reinforced-concrete data for one stair: steel schedule,
 * concrete and formwork quantities, a 3D body with bars, and structural drawings. Build runs the
 * StairGen layout and derives a shared model Kc, which holds per-flight bar polylines in a (u, z)
 * section frame, landing and fan-plate records, and grouped landing beams. Compute walks that
 * model and emits raw bars keyed like "f1b", "c2x" or "DCN1s" plus quantity parts. Finish then
 * merges identical bars, assigns marks and fills r.At. Ifc, Detail and the section drawings call
 * Build again and look bars up in r.At by the same keys, so they need a Res that Compute has
 * already finished. Spiral stairs take a separate branch at every stage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia
{
    /// <summary>
    /// Kết cấu thang: tiền xử lý hình học (từ StairGen) → thống kê thép + khối lượng → bản vẽ.
    /// </summary>
    public static class StairShop
    {
        #region ========================= XỬ LÝ HÌNH HỌC =========================

        /// <summary>
        /// Returns the stored value, or def when the key is absent; it does no range check, so
        /// callers clamp with Math.Max wherever a lower bound matters.
        /// </summary>
        private static double V(Dictionary<string, double> p, string k, double def = 0)
        {
            double v;
            if (!p.TryGetValue(k, out v)) return def;
            return v;
        }

        /// <summary>
        /// All numeric text in labels and titles goes through this one wrapper around Calc.I.
        /// </summary>
        private static string I(double v) { return Calc.I(v); }

        /// <summary>
        /// Points are plain double[2] arrays. Ad, Sb and Mu each build a new array and never change
        /// their inputs, so shared geometry from StairGen can be passed in directly.
        /// </summary>
        private static double[] pt(double x, double y) { return new[] { x, y }; }
        private static double[] Ad(double[] a, double[] b) { return pt(a[0] + b[0], a[1] + b[1]); }
        private static double[] Sb(double[] a, double[] b) { return pt(a[0] - b[0], a[1] - b[1]); }
        private static double[] Mu(double[] a, double k) { return pt(a[0] * k, a[1] * k); }
        private static double Dt(double[] a, double[] b) { return a[0] * b[0] + a[1] * b[1]; }
        /// <summary>
        /// Rotates a vector +90° counter-clockwise: (x, y) becomes (-y, x). For example, (1, 0)
        /// becomes (0, 1). This gives the in-plane normal of a direction.
        /// </summary>
        private static double[] R90(double[] v) { return pt(-v[1], v[0]); }
        /// <summary>
        /// Rounds to the nearest multiple of 10, e.g. 847 becomes 850 and 844 becomes 840.
        /// </summary>
        private static double Rd10(double v) { return Math.Round(v / 10) * 10; }
        /// <summary>
        /// Builds the spacing label from diameter and spacing, both formatted by I, in the form
        /// Ø{d}a{s}.
        /// </summary>
        private static string Lab(double d, double s) { return "Ø" + I(d) + "a" + I(s); }

        /// <summary>1 vế thẳng: đoạn bản bậc (dài nghiêng Li) nằm trên đáy bản khoang thang.</summary>
        private class FG
        {
            /// <summary>
            /// The layout flight this record wraps; No is its 1-based number, used in keys such as
            /// "f" + No + "b" and in captions.
            /// </summary>
            public StairGen.KcFlight F;
            public int No;
            public int LoK, HiK;            // 0 tự do, 1 ngoặc 90, 2 ngoặc 180
            public double ta;               // h/B (góc vế)
            /// <summary>
            /// Computed in Flight: ca and sa are the cosine and sine of the flight slope, tv is the
            /// slab thickness measured vertically, Li is the inclined length and Lf the horizontal
            /// length. Z0 is the start elevation and Zl is Z0 + (Cnt + 1)·h.
            /// </summary>
            public double ca, sa, tv, Li, Lf, Z0, Zl;
            public double Cap;              // dài mũ thép chân
            /// <summary>
            /// ULo ≤ 0 and UHi ≥ Lf. They differ from 0 and Lf only when that end meets a fan
            /// plate, where ZoneEnd extends them across the fan columns.
            /// </summary>
            public double ULo, UHi;         // khu vực ngoặc (u)
            public List<StairGen.KcCol> Cols;
            /// <summary>
            /// All bar polylines and dot lists are (u, z) pairs. u is the horizontal distance from
            /// the flight origin along its direction, and z is the absolute elevation; RunSec
            /// shifts u by the flight offset to place several flights on one section.
            /// </summary>
            public List<double[]> Bot = new List<double[]>();      // lớp dưới, theo u
            public List<double[]> CapLo = new List<double[]>();    // mũ chân, u
            public List<double[]> CapHi = new List<double[]>();    // mũ đầu, u
            public List<double[]> DotB = new List<double[]>();     // thép phân bố lớp dưới
            public List<double[]> DotT = new List<double[]>();     // thép phân bố lớp trên
        }

        /// <summary>1 chiếu nghỉ phẳng/bản bậc quạt.</summary>
        private class TG
        {
            public StairGen.KcTurn T;
            /// <summary>
            /// True for turns of Kind 2 (flat landings); any other kind is treated as a fan plate.
            /// </summary>
            public bool Flat;
            public string Name;
            /// <summary>
            /// Area is the absolute shoelace area of the turn polygon in mm², used directly for
            /// concrete and formwork.
            /// </summary>
            public double Lx, Ly, Area;
            /// <summary>
            /// Ratio of inclined to plan length for a fan plate, set in Build. Bar lengths and fan
            /// volumes are multiplied by it; a flat landing keeps 1.
            /// </summary>
            public double Sf = 1;           // hệ số dài nghiêng bản quạt
        }

        /// <summary>Dầm chiếu nghỉ gộp theo (kiểu, nhịp).</summary>
        private class BG
        {
            /// <summary>
            /// Ell is true for landings of a 90° turn, whose beam is bent into an L with two legs
            /// of Span each.
            /// </summary>
            public bool Ell;
            public double Span;             // nhịp một cánh
            public int Cnt;                 // số đoạn (hai cánh L = 2)
            public string Name;
            /// <summary>
            /// Indices into G.Turns of every landing whose beam fell into this group. Build merges
            /// landings of the same Ell flag whose spans differ by less than 1 mm.
            /// </summary>
            public List<int> Turns = new List<int>();        // chỉ số KcTurn
        }

        /// <summary>Tiền xử lý: tham số thép + vế + chiếu nghỉ + gộp dầm.</summary>
        private class Kc
        {
            /// <summary>
            /// The raw parameter dictionary is kept so SpiralCalc, IfcSpiral, SpStep and SpCol can
            /// read keys that Build does not copy into fields.
            /// </summary>
            public Dictionary<string, double> P;
            public StairGen.KcGeo G;
            /// <summary>
            /// a is the cover to the bar face (bar centres sit at a + d/2 from the concrete face),
            /// and t is the slab thickness, floored at 60 in Build.
            /// </summary>
            public double a, t;
            /// <summary>
            /// Diameter/spacing pairs: d1/s1 bottom main bars, dm/sm top cap bars (kM times the
            /// inclined length gives the cap length), dp/sp distribution bars, dc/sc flat landing
            /// bars.
            /// </summary>
            public double d1, s1, dm, sm, kM, dp, sp, dc, sc;
            public double gt, bd, hd, gd;       // gối, dầm rộng/cao, gối dầm
            public double dDb, dDt, dd, sd;     // thép dầm
            public int nDb, nDt;
            /// <summary>
            /// Cn2 adds a top mesh on flat landings; Btct switches the steps to cast concrete,
            /// which adds step volume and formwork and changes the section outline.
            /// </summary>
            public bool Cn2, Btct;
            public List<FG> F = new List<FG>();
            public List<TG> T = new List<TG>();
            public List<BG> Bm = new List<BG>();
            /// <summary>
            /// Maps each turn index to an index in Bm, or -1 when the turn has no beam group; it
            /// stays null for spiral stairs.
            /// </summary>
            public int[] TurnBeam;              // chiếu nghỉ nào thuộc dầm nào
        }

        /// <summary>Một lát (bản/dầm/gối) của mặt cắt dọc: đỉnh, đáy theo u.</summary>
        private class Sl
        {
            /// <summary>
            /// A slice covers [U0, U1]. Top and Bot give the concrete surface elevations at u. Brk
            /// lists extra u values that Outline must sample, such as risers or fan column ends.
            /// </summary>
            public double U0, U1;
            public Func<double, double> Top, Bot;
            public List<double> Brk;
        }

        /// <summary>
        /// Rebuilt from scratch by Compute, NeedHd, Warn, Ifc, Detail and Footprint, so every
        /// consumer derives the same model from the same dictionary. Turn records come first, then
        /// one FG per flight, then the beam grouping.
        /// </summary>
        private static Kc Build(Dictionary<string, double> p)
        {
            Kc k = new Kc();
            k.P = p;
            // Geometry parameters pass through ToP and its defaults, while the steel parameters
            // below are read here with their own defaults.
            k.G = StairGen.KcLayout(ToP(p));
            k.a = V(p, "a", 20);
            // The clamps keep derived sizes positive. hd is at least t + 50, so the beam stem
            // below the slab (hd − t) stays at least 50 mm: with t = 120 and hd = 150 given, hd
            // becomes 170.
            k.t = Math.Max(60, V(p, "t", 120));
            k.d1 = V(p, "d1", 10); k.s1 = V(p, "s1", 150);
            k.dm = V(p, "dm", 8); k.sm = V(p, "sm", 200); k.kM = V(p, "kM", 0.25);
            k.dp = V(p, "dp", 6); k.sp = V(p, "sp", 250);
            k.dc = V(p, "dc", 8); k.sc = V(p, "sc", 200);
            k.gt = Math.Max(0, V(p, "gt", 110));
            k.bd = Math.Max(100, V(p, "bd", 220));
            k.hd = Math.Max(k.t + 50, V(p, "hd", 300));
            k.gd = Math.Max(0, V(p, "gd", 200));
            // Counts are truncated to int and then floored at 2, so 1.9 or 0 both give 2 bars per
            // face.
            k.nDb = Math.Max(2, (int)V(p, "nDb", 2)); k.dDb = V(p, "dDb", 14);
            k.nDt = Math.Max(2, (int)V(p, "nDt", 2)); k.dDt = V(p, "dDt", 12);
            k.dd = V(p, "dd", 6); k.sd = V(p, "sd", 150);
            // cn2 defaults to on and bac to off; any positive value counts as on.
            k.Cn2 = V(p, "cn2", 1) > 0;
            k.Btct = V(p, "bac", 0) > 0;

            StairGen.KcGeo G = k.G;
            // A spiral stair returns with empty F, T and Bm and a null TurnBeam; each caller tests
            // G.Spiral before touching them.
            if (G.Spiral) return k;

            int nR = 0, nB = 0;
            foreach (StairGen.KcTurn t in G.Turns)
            {
                // Flat landings and fan plates are numbered separately in the order they appear in
                // G.Turns: CN1, CN2, ... and BQ1, BQ2, ...
                TG tg = new TG { T = t, Flat = t.Kind == 2, Lx = t.Lx, Ly = t.Ly,
                    Area = Math.Abs(Area(t.Poly)) };
                tg.Name = tg.Flat ? "CN" + (++nR) : "BQ" + (++nB);
                if (!tg.Flat)
                {
                    // Hệ số dài nghiêng bản quạt, lấy theo tim.
                    double Rm = t.Ang == 180 ? (G.P.Gap + G.W) / 2 : G.W / 2;
                    double ang = t.Ang == 180 ? Math.PI : Math.PI / 2;
                    int nb = Math.Max(1, t.I1 - t.I0 + 1);
                    double ds = ang * Rm / nb;
                    // ds is floored at 50 so a very tight fan cannot make the slope factor blow
                    // up.
                    tg.Sf = Math.Sqrt(1 + Math.Pow(G.h / Math.Max(50, ds), 2));
                }
                k.T.Add(tg);
            }
            // Flights are built after the turn loop. Flight reads turn kinds from G.Turns, not
            // from k.T, so this order matters only for the beam loop below.
            for (int i = 0; i < G.Fls.Count; i++) k.F.Add(Flight(k, i));

            // Dầm chiếu nghỉ.
            k.TurnBeam = Enumerable.Repeat(-1, G.Turns.Count).ToArray();
            for (int t = 0; t < G.Turns.Count; t++)
            {
                StairGen.KcTurn tn = G.Turns[t];
                // Only flat landings with at least one KcBeam referencing them get a beam group.
                // Fan plates and beamless landings stay at -1.
                if (tn.Kind != 2 || !G.Beams.Any(b => b.Turn == t)) continue;
                bool ell = tn.Ang == 90;
                // A 90° landing's beam spans W on each leg and counts once. Otherwise the span is
                // Ly, and a straight (0°) landing counts 2 beams, one at each side, while a 180°
                // landing counts 1.
                double span = ell ? G.W : tn.Ly;
                int cnt = tn.Ang == 0 ? 2 : 1;
                // Matching is by Ell and span within 1 mm. New groups are named DCN1, DCN2, ... in
                // creation order, and TurnBeam stores the group's list index.
                BG bg = k.Bm.FirstOrDefault(b => b.Ell == ell && Math.Abs(b.Span - span) < 1);
                if (bg == null)
                {
                    bg = new BG { Ell = ell, Span = span, Name = "DCN" + (k.Bm.Count + 1) };
                    k.Bm.Add(bg);
                }
                bg.Cnt += cnt;
                bg.Turns.Add(t);
                k.TurnBeam[t] = k.Bm.IndexOf(bg);
            }
            return k;
        }

        /// <summary>
        /// Shoelace formula: half the sum of cross products of consecutive vertices, positive for
        /// counter-clockwise order. Callers take Math.Abs. An empty list gives 0.
        /// </summary>
        private static double Area(IList<double[]> P)
        {
            double s = 0;
            for (int i = 0; i < P.Count; i++)
            {
                double[] a = P[i], b = P[(i + 1) % P.Count];
                s += a[0] * b[1] - b[0] * a[1];
            }
            return s / 2;
        }

        /// <summary>Nội suy cao độ mặt bản theo u trên cột kiểu type; NaN nếu không có.</summary>
        private static double RootAt(List<StairGen.KcCol> cols, double u, int type)
        {
            // The first column of the given type whose [Ua, Ub] range, widened by 0.5 mm, contains
            // u wins. Outside the profile points the end elevation is returned; inside, it
            // interpolates linearly. For r = (0,100),(200,300) and u = 50 the result is 150. The
            // 1e-9 floor guards repeated u values.
            foreach (StairGen.KcCol c in cols)
            {
                if (c.Type != type || u < c.Ua - 0.5 || u > c.Ub + 0.5) continue;
                List<double[]> r = c.R;
                if (u <= r[0][0]) return r[0][1];
                if (u >= r[r.Count - 1][0]) return r[r.Count - 1][1];
                for (int i = 0; i + 1 < r.Count; i++)
                    if (u <= r[i + 1][0])
                    {
                        double f = (u - r[i][0]) / Math.Max(1e-9, r[i + 1][0] - r[i][0]);
                        return r[i][1] + (r[i + 1][1] - r[i][1]) * f;
                    }
            }
            return double.NaN;
        }

        /// <summary>Đầu khu vực dọc theo hướng đi: nối các cột tiếp giáp (kiểu type, hoặc mọi
        /// cột khác kiểu 0 khi type &lt; 0).</summary>
        private static double ZoneEnd(List<StairGen.KcCol> cols, double u, int dir, int type)
        {
            // Starting at u, it chains columns whose start (dir > 0) or end (dir < 0) lies within
            // 2 mm of the current end and that reach more than 0.5 mm beyond it. It repeats until
            // a full pass adds nothing. Each growth moves e by over 0.5 mm, so the loop ends. With
            // nothing adjacent it returns u.
            double e = u;
            bool grew = true;
            while (grew)
            {
                grew = false;
                foreach (StairGen.KcCol c in cols)
                {
                    // type ≥ 0 keeps only that column type; a negative type keeps every column
                    // whose Type is not 0.
                    if (type >= 0 ? c.Type != type : c.Type == 0) continue;
                    if (dir > 0 && Math.Abs(c.Ua - e) < 2 && c.Ub > e + 0.5) { e = c.Ub; grew = true; }
                    else if (dir < 0 && Math.Abs(c.Ub - e) < 2 && c.Ua < e - 0.5) { e = c.Ua; grew = true; }
                }
            }
            return e;
        }

        /// <summary>Lộ trình dọc vế theo hàm z, bước 10 mm, dừng khi đủ chiều dài len hoặc tới uLim.</summary>
        private static List<double[]> Along(Func<double, double> z, double u0, int dir,
            double len, double uLim)
        {
            // Walks from u0 in 10 mm steps of u and adds up the true 2D length, not the u
            // distance. It stops when len is reached (the last point is cut to the exact length),
            // when uLim is reached, or when z returns NaN because u has left the columns.
            List<double[]> q = new List<double[]> { pt(u0, z(u0)) };
            double done = 0, u = u0;
            while (done < len - 0.5)
            {
                double un = u + dir * 10;
                // The step is clamped to uLim. The next pass then makes a zero-length step, and
                // the check below breaks the loop.
                if (dir < 0 ? un < uLim : un > uLim) un = uLim;
                if (Math.Abs(un - u) < 0.01) break;
                double zn = z(un);
                if (double.IsNaN(zn)) break;
                double[] prev = q[q.Count - 1];
                double seg = Math.Sqrt((un - prev[0]) * (un - prev[0]) + (zn - prev[1]) * (zn - prev[1]));
                if (done + seg >= len)
                {
                    // Interpolates the final point so the polyline ends exactly at len. For
                    // example, with 380 done, len 400 and a 30 mm segment, fr = 2/3.
                    double fr = (len - done) / seg;
                    q.Add(pt(prev[0] + (un - prev[0]) * fr, prev[1] + (zn - prev[1]) * fr));
                    done = len;
                    break;
                }
                q.Add(pt(un, zn));
                done += seg;
                u = un;
            }
            return Thin(q);
        }

        /// <summary>Bỏ điểm trùng/thẳng hàng (đủ nhỏ) để thanh và chuỗi gọn.</summary>
        private static List<double[]> Thin(List<double[]> q)
        {
            // First pass drops a point only when both coordinates lie within 0.05 mm of the last
            // kept point.
            List<double[]> o = new List<double[]>();
            foreach (double[] x in q)
                if (o.Count == 0 || Math.Abs(o[o.Count - 1][0] - x[0]) >= 0.05 ||
                    Math.Abs(o[o.Count - 1][1] - x[1]) >= 0.05) o.Add(x);
            // Second pass runs backwards so RemoveAt does not shift the indices still to visit. It
            // removes a middle point lying under 0.3 mm from the chord of its neighbours and
            // strictly between them along it; points that turn back are kept.
            for (int i = o.Count - 2; i >= 1; i--)
            {
                double[] a = o[i - 1], b = o[i], cc = o[i + 1];
                double vx = cc[0] - a[0], vy = cc[1] - a[1], len = Math.Sqrt(vx * vx + vy * vy);
                if (len > 1e-9 && Math.Abs((b[0] - a[0]) * vy - (b[1] - a[1]) * vx) / len < 0.3 &&
                    (b[0] - a[0]) * vx + (b[1] - a[1]) * vy > 0 &&
                    (cc[0] - b[0]) * vx + (cc[1] - b[1]) * vy > 0) o.RemoveAt(i);
            }
            return o;
        }

        /// <summary>
        /// Returns the lengths of consecutive segments, one fewer than the number of points; an
        /// empty or single-point list gives an empty result.
        /// </summary>
        private static List<double> Segs(List<double[]> q)
        {
            List<double> o = new List<double>();
            for (int i = 0; i + 1 < q.Count; i++)
                o.Add(Math.Sqrt(Math.Pow(q[i + 1][0] - q[i][0], 2) +
                    Math.Pow(q[i + 1][1] - q[i][1], 2)));
            return o;
        }

        /// <summary>
        /// Treats segment i as horizontal (Hor) or vertical (Ver) within 0.5 mm. DimsOf uses them
        /// to tell straight legs and hooks from the sloped body.
        /// </summary>
        private static bool Hor(List<double[]> q, int i)
        { return Math.Abs(q[i + 1][1] - q[i][1]) < 0.5; }
        private static bool Ver(List<double[]> q, int i)
        { return Math.Abs(q[i + 1][0] - q[i][0]) < 0.5; }

        /// <summary>
        /// Builds the section geometry of one flight. The bottom main bar runs up the slope between
        /// its end details, caps sit over each end, and distribution dots are spaced along the
        /// flight. Each end is handled as a straight anchorage into a floor or landing, or as a lap
        /// that follows a fan plate surface.
        /// </summary>
        private static FG Flight(Kc k, int i)
        {
            StairGen.KcGeo G = k.G;
            StairGen.KcFlight f = G.Fls[i];
            double h = G.h, B = f.B, t = k.t, a = k.a;
            FG q = new FG { F = f, No = i + 1, Lf = f.Lf, Z0 = f.Z0 };
            // L0 is the inclined length of one step. With h = 170 and B = 270, L0 ≈ 319, ca ≈
            // 0.846, sa ≈ 0.533 and ta ≈ 0.63.
            double L0 = Math.Sqrt(B * B + h * h);
            q.ca = B / L0; q.sa = h / L0; q.ta = h / B;
            // A normal thickness t = 120 becomes about 142 measured vertically at that slope.
            q.tv = t / q.ca;                // độ dày đo thẳng đứng
            q.Li = f.Lf / q.ca;             // dài nghiêng
            q.Zl = f.Z0 + (f.Cnt + 1) * h;
            // A negative Lo/Hi means no turn at that end (kind 0, ending on a floor); a flat
            // landing gives 1 and any other turn gives 2 (fan).
            q.LoK = f.Lo < 0 ? 0 : (G.Turns[f.Lo].Kind == 2 ? 1 : 2);
            q.HiK = f.Hi < 0 ? 0 : (G.Turns[f.Hi].Kind == 2 ? 1 : 2);
            // The cut line runs through the middle of the flight width, so Cols are the columns
            // along the flight's centre line.
            q.Cols = StairGen.KcCut(G, Ad(f.O0, Mu(f.Nm, G.W / 2)), f.D);
            q.ULo = q.LoK == 2 ? ZoneEnd(q.Cols, 0, -1, 1) : 0;
            q.UHi = q.HiK == 2 ? ZoneEnd(q.Cols, f.Lf, 1, 1) : f.Lf;

            // rw is the fan top elevation at u from type-1 columns, or NaN off the fan; Along uses
            // the NaN to stop.
            Func<double, double> rw = u => RootAt(q.Cols, u, 1);

            // --- Lớp dưới ---
            double yBot = a + k.d1 / 2;
            // R(u) is the bottom bar centre: slab top Z0 + u·ta, less tv, plus the normal cover a
            // + d1/2 converted to a vertical offset by dividing by ca.
            Func<double, double> R = u0 => q.Z0 + u0 * q.ta - q.tv + yBot / q.ca;
            if (q.LoK == 2)
            {
                // With a fan below, the bar continues backward along the fan bottom for the length
                // Tcvn.Lap gives for d1, stopping a cover short of ULo. It is reversed so the
                // whole polyline runs in increasing u.
                q.Bot.AddRange(Along(u0 => rw(u0) - q.tv + yBot / q.ca, 0, -1,
                    Tcvn.Lap(k.d1), q.ULo + a));
                q.Bot.Reverse();                          // theo u tăng dần
            }
            else
            {
                // Otherwise a horizontal leg sits at the bottom bar level of the slab the flight
                // starts from (Z0 − t + yBot). uB is where the sloped line R reaches that level,
                // usually a negative u, and the leg runs back from it by the anchorage Tcvn.Anchor
                // gives for d1.
                double z = q.Z0 - t + yBot, uB = (z - R(0)) / q.ta;
                q.Bot.Add(pt(uB - Tcvn.Anchor(k.d1), z));
                q.Bot.Add(pt(uB, z));
            }
            if (q.HiK == 2)
            {
                // Skip(1) drops Along's first point, which repeats the point at Lf already added.
                q.Bot.Add(pt(f.Lf, R(f.Lf)));
                q.Bot.AddRange(Along(u0 => rw(u0) - q.tv + yBot / q.ca, f.Lf, 1,
                    Tcvn.Lap(k.d1), q.UHi - a).Skip(1));
            }
            else
            {
                // z is the top bar level at the upper floor. The bar aims to cross the support to
                // Lf + bd − a, but is pulled back to where R reaches z if the slope would take it
                // higher.
                double z = q.Zl - a - k.d1 / 2, zB = f.Lf + k.bd - a;
                if (R(zB) > z) zB = f.Lf + (z - R(f.Lf)) / q.ta;
                q.Bot.Add(pt(zB, R(zB)));
                // uEnd is the inclined length already past Lf and extra is the anchorage still
                // missing. If extra exceeds 5·d1, a vertical leg of max(extra, 10·d1) is added,
                // capped at z. For example, extra = 164 with d1 = 10 gives a 164 mm leg.
                double uEnd = (zB - f.Lf) / q.ca, extra = Tcvn.Anchor(k.d1) - uEnd;
                if (extra > 5 * k.d1) q.Bot.Add(pt(zB, Math.Min(z, R(zB) + Math.Max(extra, 10 * k.d1))));
            }
            q.Bot = Thin(q.Bot);

            // --- Thép mũ (lớp trên) ---
            double halo = a + k.dm / 2;
            // Cap length is kM times the inclined length, rounded to 10: 0.25 × 3400 = 850. bx is
            // its plan projection.
            q.Cap = Rd10(k.kM * q.Li);
            double bx = q.Cap * q.ca;
            // Rc(u) is the top bar centre: slab top less the normal cover a + dm/2, converted to a
            // vertical offset.
            Func<double, double> Rc = u0 => q.Z0 + u0 * q.ta - halo / q.ca;
            if (q.LoK == 2)
            {
                q.CapLo.AddRange(Along(u0 => rw(u0) - halo / q.ca, 0, -1, Tcvn.Lap(k.dm), q.ULo + a));
                q.CapLo.Reverse();
            }
            else
            {
                // At a free or landing start, the cap lies horizontally at the top bar level of
                // the lower slab (Z0 − halo). It begins where Rc reaches that level and runs back
                // by the anchorage for dm.
                double z = q.Z0 - halo, uB = (z - Rc(0)) / q.ta;
                q.CapLo.Add(pt(uB - Tcvn.Anchor(k.dm), z));
                q.CapLo.Add(pt(uB, z));
            }
            // Runs up the slope to bx, then hooks down by t − 2a along the slab normal (sa, −ca),
            // so the hook stays within the cover on both faces.
            q.CapLo.Add(pt(bx, Rc(bx)));
            q.CapLo.Add(pt(bx + (t - 2 * a) * q.sa, Rc(bx) - (t - 2 * a) * q.ca));
            q.CapLo = Thin(q.CapLo);

            // The upper cap mirrors the lower one: it starts at its hook near Lf − bx and runs up
            // to the end detail.
            q.CapHi.Add(pt(q.Lf - bx + (t - 2 * a) * q.sa, Rc(q.Lf - bx) - (t - 2 * a) * q.ca));
            q.CapHi.Add(pt(q.Lf - bx, Rc(q.Lf - bx)));
            if (q.HiK == 2)
            {
                q.CapHi.Add(pt(f.Lf, Rc(f.Lf)));
                q.CapHi.AddRange(Along(u0 => rw(u0) - halo / q.ca, f.Lf, 1,
                    Tcvn.Lap(k.dm), q.UHi - a).Skip(1));
            }
            else
            {
                // At a straight upper end, the horizontal leg at the upper slab's top bar level
                // (Zl − halo) starts where Rc reaches that level and runs forward by the
                // anchorage.
                double z = q.Zl - halo, uB = (z - Rc(0)) / q.ta;
                q.CapHi.Add(pt(uB, z));
                q.CapHi.Add(pt(uB + Tcvn.Anchor(k.dm), z));
            }
            q.CapHi = Thin(q.CapHi);

            // --- Thép phân bố ---
            double spY = k.sp * q.ca;
            double owB = (k.d1 / 2 + k.dp / 2) / q.ca;
            double owT = (k.dm / 2 + k.dp / 2) / q.ca;
            // Bottom dots run over the whole flight from max(60, spY/2) to Lf − 40. Top dots lie
            // only under the two caps, starting 60 from each end and staying 20 clear of the cap
            // end.
            for (double u = Math.Max(60, spY / 2); u < f.Lf - 40; u += spY)
                q.DotB.Add(pt(u, R(u) + owB));
            for (double u = 60; u < bx - 20; u += spY)
                q.DotT.Add(pt(u, Rc(u) - owT));
            for (double u = f.Lf - 60; u > f.Lf - bx + 20; u -= spY)
                q.DotT.Add(pt(u, Rc(u) - owT));
            return q;
        }

        #endregion

        #region ====================== THỐNG KÊ + KHỐI LƯỢNG ======================

        // Chia đường thép thành đoạn đầu, giữa, cuối theo kiểu thanh.
        private static double[] DimsOf(List<double[]> q, string type)
        {
            // Splits a bar polyline into [first, middle, last] lengths that sum to the total. Tb
            // keeps a horizontal first leg and a vertical last leg. Tm keeps a horizontal first
            // leg (when there are over two segments) and always the last segment as the hook.
            // Otherwise the first segment is the hook and a horizontal last leg is kept.
            List<double> segs = Segs(q);
            double len = segs.Sum();
            int n = segs.Count;
            double f = 0, l = 0;
            if (type == "Tb")
            {
                if (n > 1 && Hor(q, 0)) f = segs[0];
                if (n > 1 && Ver(q, n - 1)) l = segs[n - 1];
                return new[] { f, len - f - l, l };
            }
            if (type == "Tm")
            {
                if (n > 2 && Hor(q, 0)) f = segs[0];
                l = segs[n - 1];
                return new[] { f, len - f - l, l };
            }
            f = segs[0];
            if (n > 2 && Hor(q, n - 1)) l = segs[n - 1];
            return new[] { f, len - f - l, l };
        }

        /// <summary>
        /// Dimensions are rounded to whole millimetres before Calc.Bar, so Finish's exact
        /// SequenceEqual grouping compares rounded values. The bar name is base and tag, trimmed.
        /// </summary>
        private static void Add(List<Raw> l, string key, string role, string bas, string tag,
            double d, string type, double[] dims, double n, string lab)
        {
            l.Add(new Raw { Key = key, Role = role, Base = bas, Tag = tag,
                B = Calc.Bar(key, (bas + " " + tag).Trim(), d, type, dims.Select(v => Math.Round(v)).ToArray(), n, lab) });
        }

        /// <summary>
        /// Raw keeps the lookup key, the role used for grouping, and the base text and tag used to
        /// rebuild merged names.
        /// </summary>
        private class Raw { public string Key, Role, Base, Tag; public Bar B; }

        public static Res Compute(Dictionary<string, double> p)
        {
            Kc k = Build(p);
            StairGen.KcGeo G = k.G;
            // Bin = t − 2a is the leg of the U-shaped top bars, the depth available between the
            // covers.
            double a = k.a, t = k.t, W = G.W, Bin = t - 2 * a;
            Res r = new Res { H = G.H };
            List<Raw> raw = new List<Raw>();
            // Converts millimetres to metres for Part dimensions; volumes computed directly divide
            // by 1e9 (mm³ to m³) and areas by 1e6.
            Func<double, double> m = v => v / 1000;

            if (G.Spiral) { SpiralCalc(k, r, raw); return Finish(r, raw); }

            double kP1 = W - 2 * a, kP2 = W - 2 * a;
            // Both main layers span the same clear width W − 2a; their counts come from Calc.Cnt
            // with their own spacings.
            int nOne = Calc.Cnt(kP1, k.s1), nMu = Calc.Cnt(kP2, k.sm);

            foreach (FG fg in k.F)
            {
                string vh = "vế " + fg.No;
                int V = fg.No;
                // Keys are "f" + flight number + one of b, l, h, p, q. IfcFlight, RunSec and Cross
                // read the merged bars back through these keys.
                Add(raw, "f" + V + "b", "b", "Thép chịu lực lớp dưới", vh, k.d1, "Tb", DimsOf(fg.Bot, "Tb"), nOne, Lab(k.d1, k.s1));
                Add(raw, "f" + V + "l", "l", "Thép mũ chân", vh, k.dm, "Tm", DimsOf(fg.CapLo, "Tm"), nMu, Lab(k.dm, k.sm));
                Add(raw, "f" + V + "h", "h", "Thép mũ đầu", vh, k.dm, "Tn", DimsOf(fg.CapHi, "Tn"), nMu, Lab(k.dm, k.sm));
                Add(raw, "f" + V + "p", "p", "Thép phân bố lớp dưới", vh, k.dp, "I", new[] { W - 2 * a }, Calc.Cnt(fg.Li, k.sp), Lab(k.dp, k.sp));
                // Top distribution bars appear under both caps, so the count for one cap length is
                // doubled.
                Add(raw, "f" + V + "q", "q", "Thép phân bố lớp trên (dưới thép mũ)", vh, k.dp, "I", new[] { W - 2 * a }, 2 *
                    Calc.Cnt(fg.Cap, k.sp), Lab(k.dp, k.sp));
                r.Parts.Add(new Part { Code = "BTT", Name = "Bê tông bản " + vh + " (dài nghiêng " + I(fg.Li) + ")",
                    Dims = new double?[] { m(fg.Li), m(W), m(t) } });
                // Cast steps are triangles of h by B across W. Ten steps of 170 × 270 on a 1100
                // wide flight give 10 × 0.5 × 170 × 270 × 1100 / 1e9 ≈ 0.252 m³.
                if (k.Btct) r.Parts.Add(new Part { Code = "BTT", Name = "Bê tông bậc " + vh + " (" + fg.F.Cnt + " bậc tam giác)",
                    V = fg.F.Cnt * 0.5 * G.h * fg.F.B * W / 1e9 });
                r.Parts.Add(new Part { Code = "VKT", Name = "Ván khuôn đáy bản " + vh, Dims = new double?[] { m(fg.Li), m(W), null } });
                // Side formwork covers both sides: the slab strip Li × t, plus the step triangles
                // when steps are cast.
                r.Parts.Add(new Part { Code = "VKT", Name = "Ván khuôn thành bên " + vh +
                    " (2 bên" + (k.Btct ? ", gồm bậc" : "") + ")", V = 2 * (fg.Li * t + (k.Btct ? fg.F.Cnt * 0.5 * G.h * fg.F.B : 0)) / 1e6 });
                if (k.Btct) r.Parts.Add(new Part { Code = "VKT", Name = "Ván khuôn cổ bậc " + vh, Dims = new double?[] { m(fg.F.Cnt * G.h), m(W), null } });
            }

            // Chiếu nghỉ phẳng và quạt.
            foreach (TG tg in k.T)
            {
                StairGen.KcTurn tn = tg.T;
                int N = tn.No;
                // Clear size less covers plus the wall bearing gt. Lx gets gt unless the turn is
                // straight; Ly gets gt once for 90° and twice otherwise. For Ly = 1200, a = 20, gt
                // = 110 and 180°, that is 1160 + 220 = 1380.
                double Lx = tg.Lx - 2 * a + (tn.Ang == 0 ? 0 : k.gt);
                double Ly = tg.Ly - 2 * a + (tn.Ang == 90 ? k.gt : 2 * k.gt);
                if (tg.Flat)
                {
                    // Bars along x are counted across Ly and bars along y across Lx, both with the
                    // landing spacing sc.
                    int nC = Calc.Cnt(tg.Ly - 2 * a, k.sc), nD = Calc.Cnt(tg.Lx - 2 * a, k.sc);
                    Add(raw, "c" + N + "x", "cx", "Thép lớp dưới phương dọc vế", tg.Name, k.dc, "I", new[] { Lx }, nC, Lab(k.dc, k.sc));
                    Add(raw, "c" + N + "y", "cy", "Thép lớp dưới phương ngang vế", tg.Name, k.dc, "I", new[] { Ly }, nD, Lab(k.dc, k.sc));
                    if (k.Cn2)
                    {
                        // The top mesh is U bars: legs Bin down at both ends of the span.
                        Add(raw, "c" + N + "X", "cX", "Thép lớp trên phương dọc vế", tg.Name, k.dc, "Un", new[] { Bin, Lx, Bin }, nC, Lab(k.dc, k.sc));
                        Add(raw, "c" + N + "Y", "cY", "Thép lớp trên phương ngang vế", tg.Name, k.dc, "Un", new[] { Bin, Ly, Bin }, nD, Lab(k.dc, k.sc));
                    }
                    r.Parts.Add(new Part { Code = "BTT", Name = "Bê tông chiếu nghỉ " + tg.Name, V = tg.Area * t / 1e9 });
                    // No − 1 is used as the turn index to match KcBeam.Turn when subtracting beam
                    // footprints.
                    int ti = tn.No - 1;
                    // Bottom formwork is the landing area less the beam footprints, floored at 0.
                    double dbArea = G.Beams.Where(b => b.Turn == ti).Sum(b => Math.Abs(Area(b.Poly)));
                    r.Parts.Add(new Part { Code = "VKT", Name = "Ván khuôn đáy chiếu nghỉ " + tg.Name + " (trừ đáy dầm)",
                        V = Math.Max(0, tg.Area - dbArea) / 1e6 });
                }
                else
                {
                    // Bản bậc quạt: chiều dài nhân hệ số dài nghiêng.
                    double f = tg.Sf;
                    // Fan plates use the flight steel: d1/s1 for the bottom mesh and dm/sm for the
                    // top U bars, with every span multiplied by Sf.
                    int n1y = Calc.Cnt(tg.Ly - 2 * a, k.s1), n1x = Calc.Cnt(tg.Lx - 2 * a, k.s1);
                    int mmy = Calc.Cnt(tg.Ly - 2 * a, k.sm), mmx = Calc.Cnt(tg.Lx - 2 * a, k.sm);
                    Add(raw, "c" + N + "x", "wx", "Thép lớp dưới bản bậc quạt phương dọc vế", tg.Name, k.d1, "I", new[] { Lx * f }, n1y, Lab(k.d1, k.s1));
                    Add(raw, "c" + N + "y", "wy", "Thép lớp dưới bản bậc quạt phương ngang vế", tg.Name, k.d1, "I", new[] { Ly * f }, n1x, Lab(k.d1, k.s1));
                    Add(raw, "c" + N + "X", "wX", "Thép lớp trên bản bậc quạt phương dọc vế", tg.Name, k.dm, "Un", new[] { Bin, Lx * f, Bin }, mmy, Lab(k.dm, k.sm));
                    Add(raw, "c" + N + "Y", "wY", "Thép lớp trên bản bậc quạt phương ngang vế", tg.Name, k.dm, "Un", new[] { Bin, Ly * f, Bin }, mmx, Lab(k.dm, k.sm));
                    // Slab volume uses the plan area times Sf times t; cast fan steps add area ×
                    // h/2 as a half-rise wedge.
                    r.Parts.Add(new Part { Code = "BTT", Name = "Bê tông bản bậc quạt " + tg.Name + " (bản xoắn)", V = tg.Area * f * t / 1e9 });
                    if (k.Btct) r.Parts.Add(new Part { Code = "BTT", Name = "Bê tông bậc quạt " + tg.Name, V = tg.Area * G.h / 2 / 1e9 });
                    r.Parts.Add(new Part { Code = "VKT", Name = "Ván khuôn đáy bản bậc quạt " + tg.Name, V = tg.Area * f / 1e6 });
                }
            }

            // Dầm chiếu nghỉ.
            foreach (BG bg in k.Bm)
            {
                // Label text such as "DCN1 220x300" is used as the tag, so both stems of a group
                // share one name.
                string sz = bg.Name + " " + I(k.bd) + "x" + I(k.hd);
                // dep is the beam stem below the slab. The slab part over the beam is already
                // counted with the landing concrete.
                double dep = k.hd - t;
                if (bg.Ell)
                {
                    // Each leg of an L bar is span plus one bearing gd, less covers. Stirrups are
                    // counted on each leg over Span − bd/2 − 50, doubled for two legs, then
                    // multiplied by Cnt.
                    double L = bg.Span + k.gd - 2 * a;
                    Add(raw, bg.Name + "b", "db", "Thép dưới dầm", sz, k.dDb, "L", new[] { L, L }, k.nDb * bg.Cnt, I(k.nDb) + "Ø" + I(k.dDb));
                    Add(raw, bg.Name + "t", "dt", "Thép trên dầm", sz, k.dDt, "L", new[] { L, L }, k.nDt * bg.Cnt, I(k.nDt) + "Ø" + I(k.dDt));
                    Add(raw, bg.Name + "s", "ds", "Đai dầm", sz, k.dd, "O", new[] { k.bd - 2 * a, k.hd - 2 * a }, 2 * Calc.Cnt(bg.Span - k.bd / 2 - 50, k.sd) * bg.Cnt, Lab(k.dd, k.sd));
                    // Centreline length of the bent beam counts the corner once: 2·Span − bd. With
                    // Span 1100, bd 220, gd 200 and dep 180: (1980 + 400) × 220 × 180 / 1e9 ≈
                    // 0.094 m³.
                    double span = 2 * bg.Span - k.bd;
                    r.Parts.Add(new Part { Code = "BTT", Name = "Bê tông dầm chiếu nghỉ " + sz + " (dưới bản, gãy góc, gồm gối)", V = k.bd * dep * (span + 2 * k.gd) * bg.Cnt / 1e9 });
                    r.Parts.Add(new Part { Code = "VKT", Name = "Ván khuôn dầm chiếu nghỉ " + bg.Name + " (2 thành + đáy)", V = (2 * dep + k.bd) * span * bg.Cnt / 1e6 });
                }
                else
                {
                    // A straight beam bears on both ends, so the bars get 2·gd; stirrups cover
                    // Span − 100.
                    double L = bg.Span + 2 * k.gd - 2 * a;
                    Add(raw, bg.Name + "b", "db", "Thép dưới dầm", sz, k.dDb, "I", new[] { L }, k.nDb * bg.Cnt, I(k.nDb) + "Ø" + I(k.dDb));
                    Add(raw, bg.Name + "t", "dt", "Thép trên dầm", sz, k.dDt, "I", new[] { L }, k.nDt * bg.Cnt, I(k.nDt) + "Ø" + I(k.dDt));
                    Add(raw, bg.Name + "s", "ds", "Đai dầm", sz, k.dd, "O", new[] { k.bd - 2 * a, k.hd - 2 * a }, Calc.Cnt(bg.Span - 100, k.sd) * bg.Cnt, Lab(k.dd, k.sd));
                    r.Parts.Add(new Part { Code = "BTT", Name = "Bê tông dầm chiếu nghỉ " + sz + " (dưới bản, gồm gối)",
                        Dims = new double?[] { m(bg.Span + 2 * k.gd), m(k.bd), m(dep) }, K = bg.Cnt });
                    r.Parts.Add(new Part { Code = "VKT", Name = "Ván khuôn dầm chiếu nghỉ " + bg.Name + " (2 thành + đáy)",
                        Dims = new double?[] { m(bg.Span), m(2 * dep + k.bd), null }, K = bg.Cnt });
                }
            }
            // Finish also runs for spiral stairs, so grouping, marking and Calc.Done are shared by
            // both branches.
            return Finish(r, raw);
        }

        /// <summary>Gộp thanh giống hệt, gán mã, lập bảng thống kê.</summary>
        private static Res Finish(Res r, List<Raw> raw)
        {
            // Gộp thanh giống hệt (cùng vai trò, cỡ, kiểu, kích thước): cộng số lượng, ghép tên.
            List<List<Raw>> groups = new List<List<Raw>>();
            // Bars with no count or no length are dropped here. Their keys never reach r.At, so
            // the lookups after Compute return null for them.
            foreach (Raw x in raw)
            {
                if (x.B.N <= 0 || x.B.Len <= 0) continue;
                // Groups by role, diameter, type and the full rounded dimension list; the first
                // raw of each group supplies the Bar object that is kept.
                List<Raw> hit = groups.FirstOrDefault(gq => gq[0].Role == x.Role &&
                    gq[0].B.D == x.B.D && gq[0].B.Type == x.B.Type && gq[0].B.Dims.SequenceEqual(x.B.Dims));
                if (hit == null) groups.Add(new List<Raw> { x });
                else hit.Add(x);
            }
            int nm = 0; char af = 'A';
            foreach (List<Raw> g in groups)
            {
                Bar bb = g[0].B;
                // The representative bar's count is overwritten with the group total. Its Bar
                // object also stands for the other members from here on.
                bb.N = g.Sum(x => x.B.N);
                List<string> tags = g.Select(x => x.Tag).Where(s => s != "").Distinct().ToList();
                // When every tag is a flight tag, the names merge as "vế 1, 2"; otherwise the
                // distinct tags are joined with commas.
                string ctx = tags.Count > 0 && tags.All(s => s.StartsWith("vế ")) ? "vế " +
                    string.Join(", ", tags.Select(s => s.Substring(3))) : string.Join(", ", tags);
                bb.Name = (g[0].Base + " " + ctx).Trim();
                // Closed stirrups (type O) and spiral column rings (role td) get letters A, B,
                // ...; all other groups get numbers 1, 2, ...; both in group order.
                bb.Mark = bb.Type == "O" || g[0].Role == "td" ? (af++).ToString() : (++nm).ToString();
                r.Bars.Add(bb);
                // Every member key points to the merged bar, so "f1b" and "f2b" can resolve to the
                // same schedule entry.
                foreach (Raw x in g) r.At[x.Key] = bb;
            }
            return Calc.Done(r);
        }

        /// <summary>
        /// Returns null when the key is absent, which happens for bars dropped in Finish; every
        /// caller null-checks the result.
        /// </summary>
        private static Bar At(Res r, string key)
        {
            Bar b; return r.At.TryGetValue(key, out b) ? b : null;
        }

        /// <summary>Thang tròn: trụ giữa + bậc công xôn.</summary>
        private static void SpiralCalc(Kc k, Res r, List<Raw> raw)
        {
            StairGen.KcGeo G = k.G;
            Dictionary<string, double> p = k.P;
            // Th is used as the angular width of one step in radians: R·t is an arc length and
            // t/2·(R² − R0²) a sector area.
            double a = k.a, R0 = G.R0, R = G.R, D = 2 * R0, H = G.H, t = G.Th;
            // Spiral steel comes from keys that Build does not read: dtru, dtd, stru, tb, db, ntru
            // and nbac, each with its default.
            double dT = V(p, "dtru", 16), dB = V(p, "dtd", 8), sT = V(p, "stru", 150);
            double cn = Math.Max(60, V(p, "tb", 120));
            double dp = V(p, "db", 12);
            int nT = Math.Max(4, (int)V(p, "ntru", 6));
            int nBac = Math.Max(2, (int)V(p, "nbac", 3));
            // The number of cantilever steps is taken as one less than G.N.
            int nRun = G.N - 1;
            // The column bars run the full height plus one lap length from BodyCalc.Lap for dT.
            Add(raw, "tru", "tv", "Thép dọc trụ giữa", "Ø" + I(D), dT, "I", new[] { H + BodyCalc.Lap(dT) }, nT, I(nT) + "Ø" + I(dT));
            Add(raw, "trd", "td", "Đai tròn trụ giữa", "Ø" + I(D), dB, "P", new[] { Math.PI * (D - 2 * a) }, Calc.Cnt(H - 100, sT), Lab(dB, sT));
            // Top step bars are L bars running from the far side of the column to the outer edge
            // (R + R0 − 2a), with a hook of the step depth less covers.
            Add(raw, "bt", "bt", "Thép chịu lực lớp trên bậc (xuyên qua trụ)", "", dp, "L", new[] { R + R0 - 2 * a, cn - 2 * a }, nBac * nRun, I(nBac) + "Ø" + I(dp));
            Add(raw, "bb", "bb", "Thép lớp dưới bậc (xuyên qua trụ)", "", k.dp, "I", new[] { R + R0 - 2 * a }, 2 * nRun, "2Ø" + I(k.dp));
            // Đai bậc: rộng đai lấy trung bình giữa mép trụ và mép ngoài bậc.
            double sP = Math.Max(60, (R0 + 60) * t - 2 * a);
            double wP = Math.Max(60, G.R * t - 2 * a);
            double wA = (sP + wP) / 2;
            Add(raw, "bp", "bs", "Đai bậc (rộng thay đổi theo bán kính)", "", k.dp, "O", new[] { wA, cn - 2 * a }, Calc.Cnt(R - R0 - a - 60, k.sp) * nRun, Lab(k.dp, k.sp));
            // The last raw added is the step stirrup. It is marked as averaged and given its width
            // range text before Finish, so the merged bar keeps them.
            Bar bpB = raw[raw.Count - 1].B;
            bpB.Avg = true;     // rộng đai thay đổi theo bán kính
            bpB.Txt = new string[] { I(sP) + "÷" + I(wP), null };
            // Column volume is πR0²H. Each step is an annular sector of area t/2·(R² − R0²) times
            // its depth cn.
            r.Parts.Add(new Part { Code = "BTT", Name = "Bê tông trụ giữa Ø" + I(D) + " (sàn → sàn)", V = Math.PI * R0 * R0 * H / 1e9 });
            r.Parts.Add(new Part { Code = "BTT", Name = "Bê tông " + nRun + " bậc công xôn dày " + I(cn),
                V = nRun * t / 2 * (R * R - R0 * R0) * cn / 1e9 });
            r.Parts.Add(new Part { Code = "VKT", Name = "Ván khuôn trụ giữa (chu vi × cao)", V = Math.PI * D * H / 1e6 });
            // Step formwork per step is the soffit sector, plus the outer edge arc R·t by cn, plus
            // two radial sides of (R − R0) by cn.
            r.Parts.Add(new Part { Code = "VKT", Name = "Ván khuôn bậc (đáy + mép ngoài + hai cạnh)", V = nRun * (t / 2 * (R * R - R0 * R0) + R * t * cn + 2 * (R - R0) * cn) / 1e6 });
        }

        #endregion

        #region ========================= THAM SỐ / KIỂM TRA =========================

        /// <summary>Quy đổi tham số bản vẽ → tham số hình học.</summary>
        public static StairP ToP(Dictionary<string, double> p)
        {
            // Each geometry key has a default. N, K90 and K180 are rounded to integers, while
            // loai, quay, chieu and bac are truncated. The display flags are fixed here, and Plan
            // and Footprint override Dim and Lvl afterwards.
            return new StairP
            {
                Kind = (int)V(p, "loai", 3), Turn = (int)V(p, "quay", 0), Dir = (int)V(p, "chieu", 0),
                N = (int)Math.Round(V(p, "nT", 21)), H = V(p, "Ht", 3600), B = V(p, "bb", 270),
                W = V(p, "B", 1100), Land = V(p, "Lcn", 1200), Gap = V(p, "khe", 100),
                K90 = (int)Math.Round(V(p, "k90", 3)), K180 = (int)Math.Round(V(p, "k180", 5)),
                LiftW = V(p, "lw", 1600), LiftD = V(p, "ld", 1600), LiftT = V(p, "lt", 200),
                R = V(p, "Rn", 1200), R0 = V(p, "R0", 150), Sweep = V(p, "goc", 330),
                Ts = V(p, "t", 120), Bd = V(p, "bd", 220), Hd = V(p, "hd", 300),
                StepMat = (int)V(p, "bac", 0),
                View = 0, Draw = 0, Num = false, Rail = false, Lvl = true, Dim = true, Ang = 0, TxtH = 2.5
            };
        }

        /// <summary>Ghi ngược tham số sau khi hộp thoại trả về (giữ nguyên khóa khác).</summary>
        public static void FromP(Dictionary<string, double> p, StairP s, bool withSize)
        {
            // Writes the StairP values back into the same dictionary and leaves every other key
            // untouched. t, bd and hd are copied only when withSize is true.
            p["loai"] = s.Kind; p["quay"] = s.Turn; p["chieu"] = s.Dir; p["nT"] = s.N;
            p["Ht"] = s.H; p["bb"] = s.B; p["B"] = s.W; p["Lcn"] = s.Land; p["khe"] = s.Gap;
            p["k90"] = s.K90; p["k180"] = s.K180; p["lw"] = s.LiftW; p["ld"] = s.LiftD;
            p["lt"] = s.LiftT; p["Rn"] = s.R; p["R0"] = s.R0; p["goc"] = s.Sweep;
            p["bac"] = s.StepMat;
            if (withSize) { p["t"] = s.Ts; p["bd"] = s.Bd; p["hd"] = s.Hd; }
        }

        /// <summary>
        /// A stair is configured when "loai" is present and non-negative; a missing key reads as
        /// -1.
        /// </summary>
        public static bool On(Dictionary<string, double> p) { return V(p, "loai", -1) >= 0; }

        /// <summary>Chiều cao dầm tối thiểu: lớn nhất của h + độ dày đứng bản ở các vế không
        /// kết thúc bằng bản quạt, làm tròn lên bội 50.</summary>
        public static double NeedHd(Dictionary<string, double> p)
        {
            // Considers only flights whose upper end is a floor or flat landing. For h = 171 and
            // tv = 142 the need is 313, giving 350. The −1e-9 keeps exact multiples, so 300 stays
            // 300.
            Kc k = Build(p);
            if (k.G.Spiral) return 0;
            double cao = 0;
            foreach (FG f in k.F)
                if (f.HiK != 2) cao = Math.Max(cao, k.G.h + f.tv);
            return Math.Ceiling(cao / 50 - 1e-9) * 50;
        }

        public static List<string> Warn(Dictionary<string, double> p)
        {
            List<string> w = new List<string>();
            Kc k = Build(p);
            StairGen.KcGeo G = k.G;
            // Layout warnings are passed on with trailing periods removed so all messages read
            // alike.
            foreach (string x in G.Warn) w.Add(x.TrimEnd('.'));
            double h = G.h;
            if (h > 185) w.Add("Bậc cao " + I(h) + " mm: tăng số bậc");
            if (G.Spiral)
            {
                // Checks that the step bar's anchorage across the column diameter, less covers,
                // reaches the anchorage Tcvn.Anchor gives for the bar diameter.
                double dp = V(p, "db", 12), neo = 2 * G.R0 - 2 * k.a;
                if (neo < Tcvn.Anchor(dp)) w.Add("Trụ Ø" + I(2 * G.R0) + ": thép bậc Ø" + I(dp) +
                    " neo qua trụ " + I(neo) + " < " + I(Tcvn.Anchor(dp)) + " mm (tăng trụ hoặc hàn bản mã)");
                if (G.R - G.R0 > 1200) w.Add("Bậc công xôn vươn " + I(G.R - G.R0) +
                    " mm > 1200: kiểm tra chịu lực");
                return w;
            }
            foreach (FG f in k.F)
            {
                // The accepted band for 2h + b is 560 to 670. For example, h = 170 and b = 270
                // give 610 and no warning.
                double stepRule = 2 * h + f.F.B;
                if (stepRule < 560 || stepRule > 670) w.Add("Vế " + f.No + ": 2h + b = " + I(stepRule) +
                    " ngoài khoảng 600 ± 30");
                // For flights ending on a floor or flat landing, the beam must reach below the
                // slab underside at its face: it warns when hd + 1 < h + tv.
                if ((f.HiK == 1 || f.HiK == 0) && k.hd + 1 < h + f.tv) w.Add("Vế " + f.No +
                    ": dầm cao " + I(k.hd) + " < " + I(h + f.tv) +
                    " (đáy bản thang ở mép dầm thấp hơn đáy dầm)");
                if (f.Li / Math.Max(1, k.t) > 35) w.Add("Vế " + f.No + ": nhịp nghiêng / bản dày = " +
                    (f.Li / k.t).ToString("0", CultureInfo.InvariantCulture) + " > 35: tăng bản dày");
            }
            // Fan plates are carried by the walls, so a zero bearing gt is reported.
            if (k.T.Any(tg => !tg.Flat) && k.gt <= 0) w.Add("Bản bậc quạt cần gối lên tường bao buồng thang (gối bản lên tường > 0)");
            foreach (BG bg in k.Bm)
                if (bg.Span > 3000) w.Add(bg.Name + " nhịp " + I(bg.Span) + " > 3000: kiểm tra thép dầm");
            return w;
        }

        #endregion

        #region ============================ MÔ HÌNH 3D ============================

        /// <summary>
        /// 3D points are double[3]; Len3 sums the lengths of consecutive 3D segments.
        /// </summary>
        private static double[] P3(double x, double y, double z) { return new[] { x, y, z }; }
        private static double Len3(double[][] l)
        {
            double s = 0;
            for (int i = 0; i + 1 < l.Length; i++)
                s += Math.Sqrt(Math.Pow(l[i + 1][0] - l[i][0], 2) + Math.Pow(l[i + 1][1] - l[i][1], 2) +
                    Math.Pow(l[i + 1][2] - l[i][2], 2));
            return s;
        }

        /// <summary>Lấy n điểm chia đều theo chỉ số dọc chuỗi điểm q.</summary>
        private static List<double[]> Resample(List<double[]> q, int n)
        {
            // Picks n points spaced evenly by point index, not by length, interpolating between
            // neighbours. For 3 points and n = 5, positions 0, 0.5, 1, 1.5 and 2 are used; the
            // clamp on j makes the last one q[2] exactly. Empty input gives an empty list; a
            // single point is repeated.
            List<double[]> o = new List<double[]>();
            if (q.Count == 0 || n <= 0) return o;
            if (q.Count == 1 || n == 1)
            { for (int i = 0; i < n; i++) o.Add(q[q.Count / 2]); return o; }
            for (int k = 0; k < n; k++)
            {
                double pos = (double)k * (q.Count - 1) / (n - 1);
                int j = Math.Min(q.Count - 2, (int)Math.Floor(pos));
                double f = pos - j;
                o.Add(pt(q[j][0] + (q[j + 1][0] - q[j][0]) * f, q[j][1] + (q[j + 1][1] - q[j][1]) * f));
            }
            return o;
        }

        /// <summary>
        /// Needs the Res from Compute because bars are attached by key lookup; a missing key leaves
        /// that set out.
        /// </summary>
        public static void Ifc(KcElem e, Dictionary<string, double> p, Res r)
        {
            Kc k = Build(p);
            StairGen.KcGeo G = k.G;
            Func<string, Bar> At = key => StairShop.At(r, key);
            if (G.Spiral) IfcSpiral(e, k);
            else
            {
                foreach (FG f in k.F) IfcFlight(e, k, f, At);
                foreach (TG tg in k.T) IfcTurn(e, k, tg, At);
                IfcBeams(e, k, At);
            }
            // Thang chạy chiều ngược (P.Dir == 1): lật trục y.
            if (G.P.Dir == 1 && !G.Spiral)
            {
                Func<double[], double[]> mir = v =>
                    v.Length == 3 ? new[] { v[0], -v[1], v[2] } : new[] { v[0], -v[1] };
                foreach (KcSolid s in e.Body)
                {
                    if (s.Poly != null) { s.Poly = s.Poly.Select(mir).ToList(); s.Poly.Reverse(); }
                    if (s.Faces != null)
                    {
                        Func<List<double[]>, List<double[]>> rv = f =>
                        {
                            List<double[]> o = f.Select(mir).ToList(); o.Reverse(); return o;
                        };
                        s.Faces = s.Faces.Select(rv).ToList();
                    }
                }
                foreach (KcBars b in e.Bars)
                    b.Lines = b.Lines.Select(l => l.Select(mir).ToArray()).ToList();
            }
        }

        /// <summary>
        /// Skips a missing bar or an empty set. When geo is true, the set records the rounded
        /// length of its first line as the shape length.
        /// </summary>
        private static void AddSet(KcElem e, Bar b, string where, List<double[][]> lines, bool geo)
        {
            if (b == null || lines.Count == 0) return;
            KcBars kb = new KcBars { Bar = b, Where = where };
            kb.Lines.AddRange(lines);
            if (geo) kb.Geo = Math.Round(Len3(lines[0]), 1);
            e.Bars.Add(kb);
        }

        private static void IfcFlight(KcElem e, Kc k, FG fg, Func<string, Bar> At)
        {
            StairGen.KcGeo G = k.G;
            StairGen.KcFlight f = fg.F;
            double W = G.W, a = k.a;
            // X maps (u along the flight, w across it from the origin edge, z) to world
            // coordinates using the flight origin O0, direction D and normal Nm.
            Func<double, double, double, double[]> X = (u, w, z) =>
                P3(f.O0[0] + f.D[0] * u + f.Nm[0] * w, f.O0[1] + f.D[1] * u + f.Nm[1] * w, z);
            double Z0 = fg.Z0, ta = fg.ta, tv = fg.tv, Lf = fg.Lf;
            // The slab section in (u, z) is a parallelogram with its top on the step nosing line
            // and a vertical thickness tv; Prism extrudes it across W.
            List<double[]> sec = new List<double[]> { pt(0, Z0), pt(Lf, Z0 + Lf * ta), pt(Lf, Z0 + Lf * ta - tv), pt(0, Z0 - tv) };
            e.Body.Add(Prism(sec, X, W));
            if (k.Btct)
                for (int i = 0; i < f.Cnt; i++)
                {
                    double u = i * f.B, z = Z0 + i * G.h;
                    e.Body.Add(Prism(new List<double[]> { pt(u, z), pt(u, z + G.h), pt(u + f.B, z + G.h) }, X, W));
                }
            Bar lb = At("f" + fg.No + "b"), lc = At("f" + fg.No + "l"), lh = At("f" + fg.No + "h");
            Bar lpB = At("f" + fg.No + "p"), lpT = At("f" + fg.No + "q");
            int nOne = Calc.Cnt(W - 2 * a, k.s1), nMu = Calc.Cnt(W - 2 * a, k.sm);
            // Each main bar polyline is copied to every offset Calc.Spread gives over the clear
            // width W − 2a, measured from the centre line W/2.
            Func<List<double[]>, int, List<double[][]>> bars = (sec2, n) =>
                Calc.Spread(W - 2 * a, n).Select(w => sec2.Select(q => X(q[0], W / 2 + w, q[1])).ToArray()).ToList();
            AddSet(e, lb, "thép chịu lực lớp dưới vế " + fg.No, bars(fg.Bot, nOne), true);
            AddSet(e, lc, "thép mũ chân vế " + fg.No, bars(fg.CapLo, nMu), true);
            AddSet(e, lh, "thép mũ đầu vế " + fg.No, bars(fg.CapHi, nMu), true);
            // Distribution bars are straight lines across the width from a to W − a. Resample
            // reconciles the dot list with the bar count used in Compute.
            Func<List<double[]>, int, List<double[][]>> steel = (dots, n) =>
                Resample(dots, n).Select(q => new[] { X(q[0], a, q[1]), X(q[0], W - a, q[1]) }).ToList();
            AddSet(e, lpB, "thép phân bố lớp dưới vế " + fg.No, steel(fg.DotB, Calc.Cnt(fg.Li, k.sp)), false);
            int nCap = Calc.Cnt(fg.Cap, k.sp);
            // Top dots are split at mid-flight into the lower and upper cap zones. Each is
            // resampled to the count for one cap length, matching the doubled count in Compute.
            List<double[]> capL = fg.DotT.Where(q => q[0] < Lf / 2).OrderBy(q => q[0]).ToList();
            List<double[]> capH = fg.DotT.Where(q => q[0] >= Lf / 2).OrderBy(q => q[0]).ToList();
            AddSet(e, lpT, "thép phân bố lớp trên vế " + fg.No, steel(capL, nCap).Concat(steel(capH, nCap)).ToList(), false);
        }

        private static KcSolid Prism(List<double[]> sec, Func<double, double, double, double[]> X, double W)
        {
            // Two end faces at w = 0 and w = W, plus one quad per section edge, are handed to
            // KcIfcOv.Convex.
            List<List<double[]>> f = new List<List<double[]>>
            {
                sec.Select(q => X(q[0], 0, q[1])).ToList(),
                sec.Select(q => X(q[0], W, q[1])).ToList()
            };
            for (int i = 0; i < sec.Count; i++)
            {
                double[] a = sec[i], b = sec[(i + 1) % sec.Count];
                f.Add(new List<double[]> { X(a[0], 0, a[1]), X(b[0], 0, b[1]), X(b[0], W, b[1]), X(a[0], W, a[1]) });
            }
            return KcIfcOv.Convex(f);
        }

        private static void IfcTurn(KcElem e, Kc k, TG tg, Func<string, Bar> At)
        {
            StairGen.KcGeo G = k.G;
            StairGen.KcTurn t = tg.T;
            double a = k.a, th = k.t;
            int n = t.No;
            // The local frame follows the previous flight's direction, or the first flight's when
            // the turn has none. x is along the walking direction and y across it.
            StairGen.KcFlight prev = t.Prev >= 0 ? G.Fls[t.Prev] : G.Fls[0];
            double[] ux = prev.D, uy = R90(prev.D);
            double x0 = t.Poly.Min(q => Dt(q, ux)), x1 = t.Poly.Max(q => Dt(q, ux));
            double y0 = t.Poly.Min(q => Dt(q, uy)), y1 = t.Poly.Max(q => Dt(q, uy));
            double xc = (x0 + x1) / 2, yc = (y0 + y1) / 2;
            // Fans slope uniformly along x from Z0 to Z1 over the polygon's x extent, floored at 1
            // mm; flat landings have zero rise.
            double rise = tg.Flat ? 0 : t.Z1 - t.Z0;
            // Mặt trên bản xoắn dốc một chiều dọc phương đi, hoặc phẳng.
            Func<double, double> ztop = x => tg.Flat ? t.Z0 : t.Z0 + rise * (x - x0) / Math.Max(1, x1 - x0);
            Func<double, double, double, double[]> X = (x, y, z) =>
                P3(ux[0] * x + uy[0] * y, ux[1] * x + uy[1] * y, z);
            // A flat landing is a vertical extrusion of its polygon, thickness th, hanging below
            // Z0.
            if (tg.Flat) e.Body.Add(new KcSolid
            {
                Poly = t.Poly.Select(z => pt(z[0], z[1])).ToList(),
                Z0 = t.Z0 - th, Depth = th
            });
            else
            {
                // A fan plate is built face by face: top and bottom copies of the polygon at the
                // sloped surface and th below, plus one side quad per edge.
                List<List<double[]>> faces = new List<List<double[]>>
                {
                    t.Poly.Select(q => P3(q[0], q[1], ztop(Dt(q, ux)))).ToList(),
                    t.Poly.Select(q => P3(q[0], q[1], ztop(Dt(q, ux)) - th)).ToList()
                };
                for (int i = 0; i < t.Poly.Count; i++)
                {
                    double[] p0 = t.Poly[i], p1 = t.Poly[(i + 1) % t.Poly.Count];
                    faces.Add(new List<double[]> { P3(p0[0], p0[1], ztop(Dt(p0, ux))),
                        P3(p1[0], p1[1], ztop(Dt(p1, ux))), P3(p1[0], p1[1], ztop(Dt(p1, ux)) - th),
                        P3(p0[0], p0[1], ztop(Dt(p0, ux)) - th) });
                }
                e.Body.Add(KcIfcOv.Convex(faces));
            }
            double dB = tg.Flat ? k.dc : k.d1, dT = tg.Flat ? k.dc : k.dm;
            Bar ot = At("c" + n + "x"), dep = At("c" + n + "y");
            Bar otX = At("c" + n + "X"), depY = At("c" + n + "Y");
            double sl = tg.Flat ? 0 : rise / Math.Max(1, x1 - x0);
            // ax is the main length (the middle dimension for U bars) and ay the leg. The count is
            // recomputed from the turn size and spacing as in Compute, and bars are spread over
            // the polygon extent less covers. zoff stacks the cross bars one diameter above the
            // bottom layer or below the top layer.
            Action<Bar, bool, bool, double, string> put = (b, alongX, top, zoff, where) =>
            {
                if (b == null || b.Dims == null) return;
                double ax = b.Type == "Un" && b.Dims.Length >= 3 ? b.Dims[1] : b.Dims[0];
                double ay = b.Type == "Un" && b.Dims.Length >= 3 ? b.Dims[0] : 0;
                int cnt = alongX ? Calc.Cnt(t.Ly - 2 * a, tg.Flat ? k.sc : (top ? k.sm : k.s1)) :
                    Calc.Cnt(t.Lx - 2 * a, tg.Flat ? k.sc : (top ? k.sm : k.s1));
                List<double[][]> l = new List<double[][]>();
                foreach (double w in Calc.Spread((alongX ? y1 - y0 : x1 - x0) - 2 * a, cnt))
                {
                    if (alongX)
                    {
                        // The scheduled length already includes Sf, so dividing by √(1 + sl²)
                        // returns the plan half-length placed along x.
                        double ha = ax / Math.Sqrt(1 + sl * sl) / 2;   // dài quạt nằm nghiêng
                        double i = xc - ha, j = xc + ha, y = yc + w;
                        Func<double, double> zz = x => top ? ztop(x) - a - dT / 2 - zoff
                            : ztop(x) - th + a + dB / 2 + zoff;
                        l.Add(new[] { X(i, y, zz(i)), X(j, y, zz(j)) });
                        // U bars get a leg of length ay dropped vertically at each end of the
                        // straight part.
                        if (ay > 0) l[l.Count - 1] = new[] { X(i, y, zz(i) - ay), l[l.Count - 1][0],
                            l[l.Count - 1][1], X(j, y, zz(j) - ay) };
                    }
                    else
                    {
                        double x = xc + w, z = top ? ztop(x) - a - dT / 2 - zoff : ztop(x) - th + a + dB / 2 + zoff;
                        l.Add(new[] { X(x, yc - ax / 2, z), X(x, yc + ax / 2, z) });
                        if (ay > 0) l[l.Count - 1] = new[] { X(x, yc - ax / 2, z - ay), l[l.Count - 1][0],
                            l[l.Count - 1][1], X(x, yc + ax / 2, z - ay) };
                    }
                }
                AddSet(e, b, where, l, true);
            };
            string nm = tg.Name;
            put(ot, true, false, 0, "thép lớp dưới " + nm + " phương dọc vế");
            put(dep, false, false, dB, "thép lớp dưới " + nm + " phương ngang vế");
            put(otX, true, true, 0, "thép lớp trên " + nm + " phương dọc vế");
            put(depY, false, true, dT, "thép lớp trên " + nm + " phương ngang vế");
        }

        private static void IfcBeams(KcElem e, Kc k, Func<string, Bar> At)
        {
            StairGen.KcGeo G = k.G;
            double a = k.a;
            bool skip = false;
            foreach (StairGen.KcBeam b in G.Beams)
            {
                // Thân dầm dưới bản.
                e.Body.Add(new KcSolid
                {
                    Poly = b.Poly.Select(q => pt(q[0], q[1])).ToList(),
                    Z0 = b.Top - k.hd, Depth = k.hd - k.t
                });
                // Every beam body is added first. Bars are added only when the beam's turn maps to
                // a group.
                int bi = b.Turn >= 0 && b.Turn < k.TurnBeam.Length ? k.TurnBeam[b.Turn] : -1;
                if (bi < 0) continue;
                BG bg = k.Bm[bi];
                // L-shaped groups and beams whose footprint is not four corners get no bars; one
                // note records that.
                if (bg.Ell || b.Poly.Count != 4) { skip = true; continue; }   // L chưa dựng 3D
                // The bar axis follows the longer of the two edges from corner 0, with the origin
                // at the footprint centroid, so bars centred at x = 0 run symmetric along it.
                double[] O = b.Poly[0], p1 = b.Poly[1], p2 = b.Poly[3];
                double l1 = Math.Sqrt(Math.Pow(p1[0] - O[0], 2) + Math.Pow(p1[1] - O[1], 2));
                double l2 = Math.Sqrt(Math.Pow(p2[0] - O[0], 2) + Math.Pow(p2[1] - O[1], 2));
                double[] ax = l1 >= l2 ? pt((p1[0] - O[0]) / l1, (p1[1] - O[1]) / l1) :
                    pt((p2[0] - O[0]) / l2, (p2[1] - O[1]) / l2);
                double[] ay = R90(ax);
                double cxp = b.Poly.Average(q => q[0]), cyp = b.Poly.Average(q => q[1]);
                Func<double, double, double, double[]> X = (x, y, z) =>
                    P3(cxp + ax[0] * x + ay[0] * y, cyp + ax[1] * x + ay[1] * y, z);
                Bar db = At(bg.Name + "b"), dt = At(bg.Name + "t"), ds = At(bg.Name + "s");
                // Bottom and top bar centres sit inside the stirrups: cover plus stirrup diameter
                // plus half the bar diameter from each face.
                double zb = b.Top - k.hd + a + k.dd + k.dDb / 2, zt = b.Top - a - k.dd - k.dDt / 2;
                double bwi = k.bd - 2 * a - 2 * k.dd;
                if (db != null && db.Dims != null)
                    AddSet(e, db, "thép dưới " + bg.Name, Calc.Spread(bwi - k.dDb, k.nDb)
                        .Select(y => new[] { X(-db.Dims[0] / 2, y, zb), X(db.Dims[0] / 2, y, zb) }).ToList(), false);
                if (dt != null && dt.Dims != null)
                    AddSet(e, dt, "thép trên " + bg.Name, Calc.Spread(bwi - k.dDt, k.nDt)
                        .Select(y => new[] { X(-dt.Dims[0] / 2, y, zt), X(dt.Dims[0] / 2, y, zt) }).ToList(), false);
                if (ds != null && ds.Dims != null && ds.Dims.Length >= 2)
                {
                    // Stirrups are spread over Span − 100 at the group's count and shaped by
                    // KcIfc.Hoop at mid-depth of the beam.
                    int nd = Calc.Cnt(bg.Span - 100, k.sd);
                    double zc = b.Top - k.hd / 2;
                    AddSet(e, ds, "đai " + bg.Name, Calc.Spread(bg.Span - 100, nd).Select(x =>
                        KcIfc.Hoop(x, 0, zc, ds.Dims[0], ds.Dims[1], ds.D, k.dDt)
                            .Select(q => X(q[0], q[1], q[2])).ToArray()).ToList(), false);
                }
            }
            if (skip) e.Notes.Add("dầm chiếu nghỉ chữ L: thép chưa dựng 3D");
        }

        private static void IfcSpiral(KcElem e, Kc k)
        {
            StairGen.KcGeo G = k.G;
            // The step depth dp comes from key "tb" with the same 60 floor as SpiralCalc, not from
            // Build's dp.
            double R0 = G.R0, H = G.H, dp = Math.Max(60, V(k.P, "tb", 120));
            // The column is a 24-sided prism from 0 to H. Each step slab has its top at Idx·h and
            // is dp deep.
            e.Body.Add(new KcSolid
            {
                Poly = Enumerable.Range(0, 24).Select(i => new[] { R0 * Math.Cos(i * Math.PI / 12), R0 * Math.Sin(i * Math.PI / 12) }).ToList(),
                Z0 = 0, Depth = H
            });
            foreach (StairGen.KcStep s in G.Steps)
                if (s.Poly != null && s.Poly.Count >= 3)
                    e.Body.Add(new KcSolid
                    {
                        Poly = s.Poly.Select(q => new[] { q[0], q[1] }).ToList(),
                        Z0 = s.Idx * G.h - dp, Depth = dp
                    });
            e.Notes.Add("thang tròn: thép chưa dựng 3D");
        }

        #endregion

        #region ============================ MẶT BẰNG ============================

        /// <summary>
        /// Drawing settings come from Ctx.G. sDet and sLay are passed as the scale S of each Dwg
        /// and multiply every drawing offset.
        /// </summary>
        private static double G(string k) { return Ctx.G(k); }

        /// <summary>
        /// The view list order is: plan, one section per run of flights, A-A, one detail per beam
        /// group, and the schedule last. Beam section letters start at B because A is taken by A-A.
        /// </summary>
        public static List<View> Detail(Mong it, int n, Res r)
        {
            Kc k = Build(it.P);
            List<View> v = new List<View>();
            if (k.G.Spiral)
            {
                v.Add(new View("Mặt bằng kết cấu thang", Plan(it, k, r, G("sDet"), true)));
                v.Add(new View("Mặt cắt 1-1 (bậc)", SpStep(it, k, r)));
                v.Add(new View("Mặt cắt 2-2 (trụ)", SpCol(it, k, r)));
            }
            else if (k.F.Count == 0)
            {
                v.Add(new View("Mặt bằng kết cấu thang", Plan(it, k, r, G("sDet"), false)));
            }
            else
            {
                v.Add(new View("Mặt bằng kết cấu thang", Plan(it, k, r, G("sDet"), true)));
                List<List<int>> runs = Runs(k);
                for (int i = 0; i < runs.Count; i++)
                    v.Add(new View("Mặt cắt " + (i + 1) + "-" + (i + 1),
                        RunSec(it, k, r, runs[i], (i + 1).ToString(), i == 0)));
                v.Add(new View("Mặt cắt A-A (ngang vế)", Cross(it, k, r)));
                for (int i = 0; i < k.Bm.Count; i++)
                    v.Add(new View("Dầm " + k.Bm[i].Name, BeamDet(it, k, r, k.Bm[i], ((char)('B' + i)).ToString())));
            }
            v.Add(new View("Thống kê thép", Views.Schedule("THỐNG KÊ CỐT THÉP THANG BỘ " + it.Name,
                r.Bars, n, "than", it.Name, k.a, null, null, null)));
            return v;
        }

        /// <summary>Gộp các vế thẳng hàng nối tiếp qua chiếu nghỉ thẳng thành một mặt cắt.</summary>
        private static List<List<int>> Runs(Kc k)
        {
            // A flight joins the previous run when it starts from a straight (0°) turn, points the
            // same way (dot > 0.999, within about 2.6°), and its origin lies within 1 mm of the
            // previous flight's line measured along Nm. Otherwise it starts a new run.
            List<List<int>> o = new List<List<int>>();
            StairGen.KcGeo G = k.G;
            for (int i = 0; i < G.Fls.Count; i++)
            {
                StairGen.KcFlight f = G.Fls[i];
                List<int> last = o.Count > 0 ? o[o.Count - 1] : null;
                if (last != null && f.Lo >= 0 && G.Turns[f.Lo].Ang == 0)
                {
                    StairGen.KcFlight pf = G.Fls[last[last.Count - 1]];
                    if (Dt(pf.D, f.D) > 0.999 && Math.Abs(Dt(Sb(f.O0, pf.O0), pf.Nm)) < 1)
                    {
                        last.Add(i);
                        continue;
                    }
                }
                o.Add(new List<int> { i });
            }
            return o;
        }

        /// <summary>Trục cắt dọc của một nhóm vế: gốc, hướng, các cột cắt và phạm vi u.</summary>
        private static void RunRange(Kc k, List<int> run, out double[] P0, out double[] dir,
            out List<StairGen.KcCol> cols, out double u0, out double u1, out double uA, out double uB)
        {
            // u is measured along the first flight from its origin, so uB is the end of the last
            // flight. A free end gets a margin of bd + 700; any other end extends across every
            // adjacent non-floor column.
            StairGen.KcGeo G = k.G;
            StairGen.KcFlight f = G.Fls[run[0]];
            dir = f.D;
            P0 = Ad(f.O0, Mu(f.Nm, G.W / 2));
            cols = StairGen.KcCut(G, P0, dir);
            FG last = k.F[run[run.Count - 1]];
            uA = 0;
            uB = Dt(Sb(last.F.O0, f.O0), dir) + last.Lf;
            u0 = k.F[run[0]].LoK == 0 ? -(k.bd + 700) : ZoneEnd(cols, 0, -1, -1);
            u1 = last.HiK == 0 ? uB + k.bd + 700 : ZoneEnd(cols, uB, 1, -1);
        }

        /// <summary>Chép nét kiến trúc của thang sang bản vẽ kết cấu, đổi lớp.</summary>
        private static void PutArch(Dwg d, StairOut o, string vis)
        {
            // Maps architectural layers to the structural layer vis, turns hidden lines dashed,
            // and drops every entity on an unmapped layer. Solid fills ('S') become a closed
            // outline plus a solid hatch; all other entities are copied with their point lists
            // copied.
            foreach (E e in o.Es)
            {
                string ly = null, lt = e.Lt;
                switch (e.Ly)
                {
                    case "VIS":
                    case "BRK":
                    case "WALL":
                        ly = vis;
                        break;
                    case "HID":
                        ly = vis;
                        lt = "DASHED";
                        break;
                    case "WALK":
                        ly = "KT";
                        break;
                    case "TXT":
                        ly = "TEXT";
                        break;
                }
                if (ly == null) continue;
                if (e.T == 'S')
                {
                    d.P(e.Pts, true, ly, null);
                    d.Hatch(e.Pts, "SOLID", 1, 0, ly);
                }
                else d.Es.Add(new E
                {
                    T = e.T, X1 = e.X1, Y1 = e.Y1, X2 = e.X2, Y2 = e.Y2, R = e.R, H = e.H, Rot = e.Rot,
                    S = e.S, Ha = e.Ha, Va = e.Va, Ly = ly, Lt = lt,
                    Pts = e.Pts == null ? null : e.Pts.Select(q => new[] { q[0], q[1] }).ToList(),
                    Cl = e.Cl, Bold = e.Bold
                });
            }
        }

        private static void PutDims(Dwg d, StairOut o)
        {
            // Only dimensions that are horizontal or vertical within 1 mm are redrawn; inclined
            // ones are skipped.
            foreach (StairDim m in o.Dims)
            {
                if (Math.Abs(m.A[1] - m.B[1]) < 1)
                    d.DimH(Math.Min(m.A[0], m.B[0]), Math.Max(m.A[0], m.B[0]), m.A[1], m.L[1]);
                else if (Math.Abs(m.A[0] - m.B[0]) < 1)
                    d.DimV(Math.Min(m.A[1], m.B[1]), Math.Max(m.A[1], m.B[1]), m.A[0], m.L[0]);
            }
        }

        private static double Readable(double a) { return StairGen.Readable(a); }

        /// <summary>
        /// Even-odd ray casting: each polygon edge crossed by a horizontal ray to the right of p
        /// toggles inside.
        /// </summary>
        private static bool InPoly(double[] p, List<double[]> poly)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                if (poly[i][1] > p[1] != poly[j][1] > p[1] &&
                    p[0] < (poly[j][0] - poly[i][0]) * (p[1] - poly[i][1]) / (poly[j][1] - poly[i][1]) + poly[i][0])
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Direction angle in degrees, from −180 to 180, via Atan2.
        /// </summary>
        private static double Deg(double[] v) { return Math.Atan2(v[1], v[0]) * 180 / Math.PI; }

        private static Dwg Plan(Mong it, Kc k, Res r, double S, bool detail)
        {
            Dwg d = new Dwg(S);
            StairGen.KcGeo G = k.G;
            StairP p = ToP(k.P);
            p.Dim = detail; p.Lvl = detail; p.TxtH = 2.5;
            StairOut o = StairGen.Build(p, S);
            PutArch(d, o, "BT");
            if (detail) PutDims(d, o);
            // Structural overlays built from G are flipped in y when Dir is 1, matching the mirror
            // Ifc applies to the 3D model.
            double my = G.P.Dir == 1 ? -1 : 1;
            Func<double[], double[]> P = q => pt(q[0], my * q[1]);
            if (G.Spiral)
            {
                List<double[]> c = new List<double[]>();
                for (int i = 0; i < 36; i++)
                {
                    double an = 2 * Math.PI * i / 36;
                    c.Add(pt(G.R0 * Math.Cos(an), G.R0 * Math.Sin(an)));
                }
                d.Hatch(c, "SOLID", 1, 0, "COT");
                d.T(0, -G.R0 - 1.2 * S, "TRỤ Ø" + I(2 * G.R0), 2.5, 'c', 't', 0, "TEXT", false);
                if (detail)
                {
                    // Section 1-1 of a spiral stair is drawn along the radius at angle −90° +
                    // Th/2, just beyond the column and the outer edge.
                    double ang = -Math.PI / 2 + G.Th / 2;
                    double[] v = pt(Math.Cos(ang), Math.Sin(ang)), w = R90(v);
                    double[] s0 = Mu(v, -G.R0 - 6 * S), s1 = Mu(v, G.R + 6 * S);
                    d.SecMark(s0[0], s0[1], -v[0], -v[1], "1", w[0], w[1]);
                    d.SecMark(s1[0], s1[1], v[0], v[1], "1", w[0], w[1]);
                    d.Title(0, -G.R - 22 * S, "MẶT BẰNG KẾT CẤU THANG " + it.Name, "(THANG TRÒN: TRỤ GIỮA + BẬC CÔNG XÔN)");
                }
                return d;
            }
            if (!detail) return d;

            // Dầm chiếu nghỉ: nét khuất + tên theo phương dài.
            foreach (StairGen.KcBeam b in G.Beams)
            {
                List<double[]> bq = b.Poly.Select(P).ToList();
                d.P(bq, true, "BT", "DASHED");
                // Every beam is drawn dashed. A beam that belongs to a group is named along its
                // longer edge, and the angle passes through Readable.
                int bi = k.TurnBeam[b.Turn];
                if (bi >= 0)
                {
                    double l1 = Math.Sqrt(Math.Pow(bq[1][0] - bq[0][0], 2) + Math.Pow(bq[1][1] - bq[0][1], 2));
                    double l2 = Math.Sqrt(Math.Pow(bq[2][0] - bq[1][0], 2) + Math.Pow(bq[2][1] - bq[1][1], 2));
                    double[] ax = l1 >= l2 ? Sb(bq[1], bq[0]) : Sb(bq[2], bq[1]);
                    double[] c = pt(bq.Average(x => x[0]), bq.Average(x => x[1]));
                    d.T(c[0], c[1], k.Bm[bi].Name, 2, 'c', 'm', Readable(Deg(ax)), "TEXT", false);
                }
            }
            foreach (FG fg in k.F)
            {
                StairGen.KcFlight f = fg.F;
                // Flight labels sit at mid-length, a quarter of the width in from the origin edge,
                // rotated with the flight.
                double[] c = P(Ad(Ad(f.O0, Mu(f.D, f.Lf / 2)), Mu(f.Nm, G.W * 0.25)));
                d.T(c[0], c[1], "VẾ " + fg.No + " (h=" + I(k.t) + ")", 2.5, 'c', 'm',
                    Readable(Deg(P(f.D))), "TEXT", true);
            }
            foreach (TG tg in k.T)
            {
                // Turn labels go on the middle step of the turn, at its label point or else its
                // centroid.
                List<StairGen.KcStep> st = G.Steps.Where(s => s.Idx >= tg.T.I0 && s.Idx <= tg.T.I1).ToList();
                if (st.Count == 0) continue;
                StairGen.KcStep sm = st[st.Count / 2];
                double[] c = P(sm.Lab ?? pt(sm.Poly.Average(x => x[0]), sm.Poly.Average(x => x[1])));
                d.T(c[0], c[1], tg.Name, 2.5, 'c', 'm', 0, "TEXT", true);
            }
            // Dầm gối sàn ở chân và đỉnh thang.
            StairGen.KcFlight fa = G.Fls[0];
            FG ga = k.F[0];
            // Floor beams are drawn only at a free stair start or end: a bd-wide strip across W
            // just outside the flight.
            if (ga.LoK == 0)
                d.P(new List<double[]> { fa.O0, Ad(fa.O0, Mu(fa.Nm, G.W)),
                    Ad(Ad(fa.O0, Mu(fa.Nm, G.W)), Mu(fa.D, -k.bd)), Ad(fa.O0, Mu(fa.D, -k.bd)) }
                    .Select(P).ToList(), true, "BT", "DASHED");
            StairGen.KcFlight fz = G.Fls[G.Fls.Count - 1];
            FG gz = k.F[k.F.Count - 1];
            if (gz.HiK == 0)
            {
                double[] ez = Ad(fz.O0, Mu(fz.D, gz.Lf));
                d.P(new List<double[]> { ez, Ad(ez, Mu(fz.Nm, G.W)),
                    Ad(Ad(ez, Mu(fz.Nm, G.W)), Mu(fz.D, k.bd)), Ad(ez, Mu(fz.D, k.bd)) }
                    .Select(P).ToList(), true, "BT", "DASHED");
            }
            // Ký hiệu mặt cắt dọc từng nhóm vế.
            List<List<int>> runs = Runs(k);
            double gap = 16 * S;
            for (int i = 0; i < runs.Count; i++)
            {
                double[] O, dir;
                List<StairGen.KcCol> cols;
                double u0, u1, uA, uB;
                RunRange(k, runs[i], out O, out dir, out cols, out u0, out u1, out uA, out uB);
                // In plan, free ends pull the section marks back to the floor beam edge instead of
                // the bd + 700 margin RunRange uses in section.
                if (k.F[runs[i][0]].LoK == 0) u0 = -k.bd;
                if (k.F[runs[i][runs[i].Count - 1]].HiK == 0) u1 = uB + k.bd;
                double[] dv = P(dir), nv = R90(dv);
                string no = (i + 1).ToString();
                double[] m0 = P(Ad(O, Mu(dir, u0 - gap))), m1 = P(Ad(O, Mu(dir, u1 + gap)));
                d.SecMark(m0[0], m0[1], -dv[0], -dv[1], no, nv[0], nv[1]);
                d.SecMark(m1[0], m1[1], dv[0], dv[1], no, nv[0], nv[1]);
            }
            // Mặt cắt A-A ngang vế 1; phía ngoài vướng bậc/lõi thì kéo sát mép vế.
            StairGen.KcFlight f0 = G.Fls[0];
            FG g0 = k.F[0];
            // A-A cuts flight 1 at 62% of its length. If a point past the outer edge falls inside
            // a step or core, the outer mark is pulled to min(3S, max(20, Gap/2)) from the edge.
            double[] mid = Ad(f0.O0, Mu(f0.D, g0.Lf * 0.62));
            double[] nrm = P(f0.Nm), dir0 = P(f0.D);
            double[] probe = Ad(mid, Mu(f0.Nm, G.W + gap));
            bool inCor = G.Steps.Any(sp => InPoly(probe, sp.Poly)) || G.Cores.Any(core => InPoly(probe, core));
            double[] a0 = P(Ad(mid, Mu(f0.Nm, -gap)));
            double[] a1 = P(Ad(mid, Mu(f0.Nm, G.W + (inCor ? Math.Min(3 * S, Math.Max(20, G.P.Gap / 2)) : gap))));
            d.SecMark(a0[0], a0[1], -nrm[0], -nrm[1], "A", dir0[0], dir0[1]);
            d.SecMark(a1[0], a1[1], nrm[0], nrm[1], "A", dir0[0], dir0[1]);
            Bnd B = d.Bounds();
            d.Title((B.X0 + B.X1) / 2, B.Y0 - 14 * S, "MẶT BẰNG KẾT CẤU THANG " + it.Name,
                "(" + StairP.Kinds[G.P.Kind].ToUpper(CultureInfo.CurrentCulture) +
                (G.P.Kind >= 2 && G.P.Kind <= 5 ? ", " + StairP.Turns[G.P.Turn].ToUpper(CultureInfo.CurrentCulture) : "") + ")");
            return d;
        }

        public static Dwg Footprint(Mong it)
        {
            // The simplified outline draws flights as rectangles, turns as polygons and beams
            // dashed, flipped like the plan; a spiral stair shows only its outer circle. The
            // caption gives the step count.
            Kc k = Build(it.P);
            StairGen.KcGeo geo = k.G;
            double FH = G("sLay");
            Dwg d = new Dwg(FH);
            StairP p = ToP(it.P);
            p.Dim = false; p.Lvl = false;
            StairOut o = StairGen.Build(p, FH);
            PutArch(d, o, "BT");
            double S = geo.P.Dir == 1 ? -1 : 1;           // thang chạy chiều ngược: lật trục y
            Func<double[], double[]> P = q => pt(q[0], S * q[1]);
            if (geo.Spiral)
            {
                d.C(0, 0, geo.R, "MB");
            }
            else
            {
                foreach (StairGen.KcFlight f in geo.Fls)
                {
                    double[] O = f.O0;
                    d.P(new List<double[]> { P(O), P(Ad(O, Mu(f.D, f.Lf))),
                        P(Ad(Ad(O, Mu(f.D, f.Lf)), Mu(f.Nm, geo.W))), P(Ad(O, Mu(f.Nm, geo.W))) }, true, "MB");
                }
                foreach (StairGen.KcTurn t in geo.Turns)
                    d.P(t.Poly.Select(P).ToList(), true, "MB");
                foreach (StairGen.KcBeam b in geo.Beams)
                    d.P(b.Poly.Select(P).ToList(), true, "BT", "DASHED");
            }
            Bnd B = d.Bounds();
            d.T((B.X0 + B.X1) / 2, B.Y0 - 1.2 * FH,
                it.Name + " (" + geo.N + " bậc)", 2.5, 'c', 't', 0, "TEXT", false);
            return d;
        }

        #endregion

        #region ============================== MẶT CẮT ==============================

        /// <summary>Cao độ đỉnh (top) hoặc đáy của các lát tại u, lấy phía side (-1 trái, 1 phải,
        /// 0 tại chỗ): đỉnh lớn nhất, đáy nhỏ nhất.</summary>
        private static double Eval(List<Sl> sols, double u, int side, bool top)
        {
            // Side −1 only accepts slices that start strictly left of u, and +1 only slices that
            // continue right of it. Each is evaluated 1e-4 off u, so step functions such as
            // cast-step tops give the value on the requested side. Returns the highest top or
            // lowest bottom, or NaN.
            double best = double.NaN;
            foreach (Sl s in sols)
            {
                bool hit = side < 0 ? s.U0 < u - 1e-6 && s.U1 >= u - 1e-6 :
                    side > 0 ? s.U0 <= u + 1e-6 && s.U1 > u + 1e-6 : s.U0 <= u && s.U1 >= u;
                if (!hit) continue;
                double v = top ? s.Top(u + side * 1e-4) : s.Bot(u + side * 1e-4);
                if (double.IsNaN(best) || (top ? v > best : v < best)) best = v;
            }
            return best;
        }

        /// <summary>Đường bao khối bê tông của mặt cắt dọc: chạy đỉnh từ trái sang phải rồi
        /// đáy về lại, tại mọi mép lát, điểm gãy và các điểm chia 10 mm.</summary>
        private static List<double[]> Outline(List<Sl> sols)
        {
            // Breakpoints are rounded to 0.001 mm and de-duplicated. At interior breakpoints both
            // sides are evaluated, which produces the vertical jumps at risers and slab edges.
            List<double> us = new List<double>();
            foreach (Sl s in sols)
            {
                us.Add(s.U0);
                us.Add(s.U1);
                if (s.Brk != null) us.AddRange(s.Brk);
            }
            us = us.Select(u => Math.Round(u, 3)).Distinct().OrderBy(u => u).ToList();
            List<double[]> top = new List<double[]>(), bot = new List<double[]>();
            for (int i = 0; i < us.Count; i++)
            {
                double u = us[i];
                foreach (int side in i == 0 ? new[] { 1 } : i == us.Count - 1 ? new[] { -1 } :
                    new[] { -1, 1 })
                {
                    double t = Eval(sols, u, side, true), b = Eval(sols, u, side, false);
                    if (!double.IsNaN(t)) top.Add(pt(u, t));
                    if (!double.IsNaN(b)) bot.Add(pt(u, b));
                }
                if (i + 1 < us.Count)
                {
                    // The gap to the next breakpoint is filled with samples no further than 10 mm
                    // apart: a 35 mm gap gives 4 intervals of 8.75.
                    int mid = (int)Math.Ceiling((us[i + 1] - u) / 10.0);
                    for (int j = 1; j < mid; j++)
                    {
                        double v = u + (us[i + 1] - u) * j / mid;
                        double t = Eval(sols, v, 0, true), b = Eval(sols, v, 0, false);
                        if (!double.IsNaN(t)) top.Add(pt(v, t));
                        if (!double.IsNaN(b)) bot.Add(pt(v, b));
                    }
                }
            }
            // The top runs left to right and the bottom is reversed, so their concatenation traces
            // one closed outline before thinning.
            bot.Reverse();
            return Thin(top.Concat(bot).ToList());
        }

        private static List<double[]> Shift(IEnumerable<double[]> q, double du)
        { return q.Select(p => pt(p[0] + du, p[1])).ToList(); }

        /// <summary>Chú thích nhóm chấm thép: thẳng hàng thì một tag kèm các chấm còn lại;
        /// không thẳng hàng thì nối chấm bằng nét KT + tick.</summary>
        private static Co DotTag(Dwg d, List<double[]> dots, object mk, string lab, bool right)
        {
            if (dots == null || dots.Count == 0) return null;
            List<double[]> o = dots.OrderBy(q => q[0]).ToList();
            double[] f0 = o[0], l0 = o[o.Count - 1];
            double dx = l0[0] - f0[0], dy = l0[1] - f0[1], len = Math.Sqrt(dx * dx + dy * dy);
            // The dots count as in line when there are fewer than 3, or when every dot is within 1
            // mm of the line from the first to the last. One callout then carries the rest as
            // extra points; otherwise they are joined by a KT line with ticks.
            bool chay = o.Count < 3 || len > 1 && o.All(
                q => Math.Abs((q[0] - f0[0]) * dy - (q[1] - f0[1]) * dx) / len < 1);
            // The main tag anchors on the rightmost dot when right is true, otherwise on the
            // leftmost.
            double[] ref0 = right ? l0 : f0;                 // chấm của tag chính
            if (chay)
            {
                Co c = new Co(ref0[0], ref0[1], mk, lab);
                c.More.AddRange(o.Where(q => q != ref0));
                return c;
            }
            d.P(o, false, "KT");
            foreach (double[] q in o) if (q != ref0) d.Tick(q[0], q[1]);
            return new Co(ref0[0], ref0[1], mk, lab);
        }

        /// <summary>
        /// Stacks concrete slices (flight slabs, landings, fans, beams, floors, wall bearings) into
        /// one outline, then draws the bars, tag rows, chains and levels. All u values are taken
        /// along the first flight of the run from its origin.
        /// </summary>
        private static Dwg RunSec(Mong it, Kc k, Res r, List<int> run, string no, bool markA)
        {
            StairGen.KcGeo geo = k.G;
            double view = G("sDet");
            Dwg d = new Dwg(view);
            double t = k.t, a = k.a, h = geo.h;
            double[] O, dir;
            List<StairGen.KcCol> cols;
            double u0, u1, uA, uB;
            RunRange(k, run, out O, out dir, out cols, out u0, out u1, out uA, out uB);
            StairGen.KcFlight f0 = geo.Fls[run[0]];
            List<FG> fs = run.Select(i => k.F[i]).ToList();
            Func<FG, double> UO = fg => Dt(Sb(fg.F.O0, f0.O0), dir);
            double tvw = fs[0].tv;
            List<Sl> sols = new List<Sl>();
            foreach (FG fg in fs)
            {
                double uo = UO(fg), Z0 = fg.Z0, ta = fg.ta, tv = fg.tv, B = fg.F.B;
                FG fgc = fg;
                // Bậc BTCT: bản đúc liền với bậc — đáy trơn, đỉnh theo bậc.
                Func<double, double> root = u => Z0 + (u - uo) * ta;
                Sl sl = new Sl
                {
                    U0 = uo, U1 = uo + fg.Lf, Bot = u => root(u) - tv
                };
                if (k.Btct)
                {
                    // Cast steps give a stepped top: for u − uo = 300 and B = 270 the floor is 1,
                    // so the top is Z0 + 2h. The cap at Cnt − 1 keeps the last tread at Z0 +
                    // Cnt·h, and Brk adds each riser.
                    sl.Top = u => Z0 + (Math.Min(fgc.F.Cnt - 1, Math.Floor((u - uo) / B + 1e-9)) + 1) * h;
                    sl.Brk = Enumerable.Range(1, fg.F.Cnt - 1).Select(j => uo + j * B).ToList();
                }
                else sl.Top = root;
                sols.Add(sl);
            }
            // Chiếu nghỉ phẳng (kiểu 2) và bản quạt (kiểu 1) trên trục cắt.
            List<StairGen.KcCol> cs = cols.Where(c => c.Type != 0 &&
                c.Ub > u0 + 0.5 && c.Ua < u1 - 0.5).ToList();
            foreach (StairGen.KcCol c in cs)
            {
                if (c.Type == 2)
                {
                    // A flat landing is a level slab with its top at Idx·h, t deep.
                    double z = c.Idx * h;
                    sols.Add(new Sl { U0 = c.Ua, U1 = c.Ub, Top = u => z, Bot = u => z - t });
                }
                else
                {
                    // Fan slices copy the column into a local so each closure keeps its own
                    // column. The top is the column profile, or level at Idx·h for cast steps, and
                    // the bottom is offset by the first flight's vertical thickness.
                    StairGen.KcCol cc = c;
                    Func<double, double> rr = u => RootAt(new List<StairGen.KcCol> { cc }, u, 1);
                    double zt = c.Idx * h;
                    sols.Add(new Sl
                    {
                        U0 = c.Ua, U1 = c.Ub, Top = k.Btct ? (Func<double, double>)(u => zt) : rr,
                        Bot = u => rr(u) - tvw,
                        Brk = c.R.Select(q => q[0]).ToList()
                    });
                }
            }
            // Dầm chiếu nghỉ.
            List<System.Tuple<double, double, double, int>> beams =
                new List<System.Tuple<double, double, double, int>>();
            foreach (StairGen.KcBeam b in geo.Beams)
            {
                // Beams the cut misses (null span) or that lie outside [u0, u1] are skipped. Each
                // hit is stored with its top and its group index for the beam detail below.
                double[] ab = StairGen.KcSpan(b.Poly, O, dir);
                if (ab == null || ab[1] < u0 || ab[0] > u1) continue;
                double t0 = b.Top;
                sols.Add(new Sl { U0 = ab[0], U1 = ab[1], Top = u => t0, Bot = u => t0 - k.hd });
                beams.Add(System.Tuple.Create(ab[0], ab[1], t0, k.TurnBeam[b.Turn]));
            }
            // Sàn + dầm gối ở chân/đỉnh thang.
            List<System.Tuple<double, double, double>> bpl =
                new List<System.Tuple<double, double, double>>();
            // At a free start, the floor slab runs from u0 to 0 at level 0 with a bd-wide beam of
            // depth hd ending at the flight origin. A free end gets the same at level H.
            if (fs[0].LoK == 0)
            {
                sols.Add(new Sl { U0 = u0, U1 = uA, Top = u => 0, Bot = u => -t });
                sols.Add(new Sl { U0 = uA - k.bd, U1 = uA, Top = u => 0, Bot = u => -k.hd });
                bpl.Add(System.Tuple.Create(uA - k.bd, uA, 0.0));
            }
            FG lf = fs[fs.Count - 1];
            if (lf.HiK == 0)
            {
                double H = geo.H;
                sols.Add(new Sl { U0 = uB, U1 = u1, Top = u => H, Bot = u => H - t });
                sols.Add(new Sl { U0 = uB, U1 = uB + k.bd, Top = u => H, Bot = u => H - k.hd });
                bpl.Add(System.Tuple.Create(uB, uB + k.bd, H));
            }

            // --- Gối lên tường ở hai đầu không có sàn ---
            List<double[]> ep = new List<double[]>();
            foreach (int side in new[] { -1, 1 })
            {
                // Ends that do not meet a floor bear on a wall. zt and zb are the slab surfaces
                // just inside the end, and a gt-wide bearing slice is added when gt > 0.
                if (side < 0 ? fs[0].LoK == 0 : lf.HiK == 0) continue;
                double bo = side < 0 ? u0 : u1;
                double zt = Eval(sols, bo, -side, true), zb = Eval(sols, bo, -side, false);
                if (double.IsNaN(zt)) continue;
                if (k.gt > 0)
                    sols.Add(new Sl
                    {
                        U0 = side < 0 ? bo - k.gt : bo, U1 = side < 0 ? bo : bo + k.gt,
                        Top = u => zt, Bot = u => zb
                    });
                ep.Add(new[] { bo, side, zb, zt });
            }
            List<double[]> op = Outline(sols);
            d.P(op, true, "BT");
            double y0 = op.Min(q => q[1]), y1 = op.Max(q => q[1]);
            foreach (double[] q in ep)
            {
                double ex = q[0], side = q[1];
                // Walls are drawn at least 220 wide (gt + 110 when larger), as two hatched 450 mm
                // stubs below and above the slab; the view bounds grow to include them.
                double tw = Math.Max(220, k.gt + 110), xa = side < 0 ? ex - tw : ex,
                    xb = side < 0 ? ex : ex + tw;
                foreach (double[] e in new[] { new[] { q[2] - 450, q[2] }, new[] { q[3], q[3] + 450 } })
                {
                    List<double[]> rc = Dwg.Rect(xa, e[0], xb, e[1]);
                    d.P(new List<double[]> { rc[0], rc[3] }, false, "BT");
                    d.P(new List<double[]> { rc[1], rc[2] }, false, "BT");
                    d.Hatch(rc, "ANSI31", 0.6, 0, "HATCH");
                }
                d.T((xa + xb) / 2, q[2] - 450 - 1.2 * view, "TƯỜNG", 2, 'c', 't', 0, "TEXT");
                y0 = Math.Min(y0, q[2] - 450 - 4.5 * view);
                y1 = Math.Max(y1, q[3] + 450);
            }
            // Bậc xây (không phải bậc BTCT): vẽ bậc trên mặt bản.
            if (!k.Btct)
            {
                // Masonry steps sit on the slab. Pads whose start lies within 2 mm of the current
                // chain's first pad are joined into one stepped line starting at the riser foot.
                List<double[]> pad = new List<double[]>();
                foreach (FG fg in fs)
                {
                    double uo = UO(fg);
                    for (int i = 0; i < fg.F.Cnt; i++)
                        pad.Add(new[] { uo + i * fg.F.B, uo + (i + 1) * fg.F.B,
                            fg.Z0 + (i + 1) * h, fg.Z0 + i * h });
                }
                foreach (StairGen.KcCol c in cs.Where(x => x.Type == 1))
                    pad.Add(new[] { c.Ua, c.Ub, c.Idx * h, c.R[0][1] });
                pad = pad.OrderBy(q => q[0]).ToList();
                List<double[]> ln = new List<double[]>();
                for (int i = 0; i < pad.Count; i++)
                {
                    double[] q = pad[i];
                    if (ln.Count == 0 || Math.Abs(q[0] - ln[ln.Count - 1][0]) > 2)
                    {
                        if (ln.Count > 1) d.P(ln, false, "BT");
                        ln = new List<double[]> { pt(q[0], q[3]) };
                    }
                    ln.Add(pt(q[0], q[2]));
                    ln.Add(pt(q[1], q[2]));
                }
                if (ln.Count > 1) d.P(ln, false, "BT");
            }
            // --- Thép: chú thích lớp dưới ở hàng dưới, lớp trên ở hàng trên ---
            List<Co> capsB = new List<Co>(), capsT = new List<Co>();
            Action<List<double[]>> draw = pl => d.P(pl, false, "THEP");
            // Returns the point at a fraction of the polyline length. For segments of 100 and 300
            // with fr = 0.5, the target 200 falls a third of the way along the second segment.
            // Past the end, the last point is returned.
            Func<List<double[]>, double, double[]> atFrac = (pl, fr) =>
            {
                List<double> sg = Segs(pl);
                double tgt = sg.Sum() * fr, acc = 0;
                for (int i = 0; i < sg.Count; i++)
                {
                    if (acc + sg[i] >= tgt)
                    {
                        double s = (tgt - acc) / Math.Max(1e-9, sg[i]);
                        return pt(pl[i][0] + (pl[i + 1][0] - pl[i][0]) * s, pl[i][1] + (pl[i + 1][1] - pl[i][1]) * s);
                    }
                    acc += sg[i];
                }
                return pl[pl.Count - 1];
            };
            foreach (FG fg in fs)
            {
                double uo = UO(fg);
                int vn = fg.No;
                List<double[]> bot = Shift(fg.Bot, uo), capLo = Shift(fg.CapLo, uo), capHi = Shift(fg.CapHi, uo);
                draw(bot);
                draw(capLo);
                draw(capHi);
                foreach (double[] dot in fg.DotB.Concat(fg.DotT)) d.Bar(dot[0] + uo, dot[1], k.dp);
                Bar lb = At(r, "f" + vn + "b"), lc = At(r, "f" + vn + "l"), lh = At(r, "f" + vn + "h");
                Bar lpB = At(r, "f" + vn + "p"), lpT = At(r, "f" + vn + "q");
                if (lb != null)
                {
                    // The bottom bar tag sits at 42% of the flight on the bottom bar line,
                    // recomputed with the same formula as R in Flight.
                    double[] pb = pt(uo + fg.Lf * 0.42, 0);
                    pb[1] = fg.Z0 + (pb[0] - uo) * fg.ta - fg.tv + (a + k.d1 / 2) / fg.ca;
                    capsB.Add(new Co(pb[0], pb[1], lb.Mk, lb.Lab));
                }
                if (lpB != null && fg.DotB.Count > 0)
                    capsB.Add(DotTag(d, Shift(fg.DotB, uo), lpB.Mk, lpB.Lab, false));
                if (lc != null)
                {
                    double[] pc = atFrac(capLo, 0.62);
                    capsT.Add(new Co(pc[0], pc[1], lc.Mk, lc.Lab));
                }
                if (lh != null)
                {
                    double[] ph = atFrac(capHi, 0.45);
                    capsT.Add(new Co(ph[0], ph[1], lh.Mk, lh.Lab));
                }
                if (lpT != null && fg.DotT.Count > 0)
                    capsT.Add(DotTag(d, Shift(fg.DotT.Where(x => x[0] < fg.Lf / 2), uo), lpT.Mk, lpT.Lab, true));
            }
            // --- Chiếu nghỉ/bản quạt nằm trên trục cắt ---
            foreach (TG tg in k.T)
            {
                List<StairGen.KcCol> tc = cs.Where(c => c.Idx >= tg.T.I0 && c.Idx <= tg.T.I1).ToList();
                if (tc.Count == 0) continue;
                double ua = tc.Min(c => c.Ua), ub = tc.Max(c => c.Ub);
                int tn = tg.T.No;
                // An edge that meets a flight within 3 mm stops its bars at cover; an edge away
                // from any flight runs into the wall by gt.
                bool atA = fs.Any(fg => Math.Abs(UO(fg) + fg.Lf - ua) < 3 || Math.Abs(UO(fg) - ua) < 3);
                bool atB = fs.Any(fg => Math.Abs(UO(fg) - ub) < 3 || Math.Abs(UO(fg) + fg.Lf - ub) < 3);
                double xa = atA ? ua + a : ua - k.gt + a;
                double xb = atB ? ub - a : ub + k.gt - a;
                double hook = t - 2 * a;
                Bar bx = At(r, "c" + tn + "x"), by = At(r, "c" + tn + "y");
                Bar bX = At(r, "c" + tn + "X"), bY = At(r, "c" + tn + "Y");
                if (tg.Flat)
                {
                    double z = tc[0].Idx * h;
                    double zb = z - t + a + k.dc / 2, zt = z - a - k.dc / 2;
                    d.L(xa, zb, xb, zb, "THEP");
                    List<double[]> dl = new List<double[]>();
                    // Cross-bar dots sit one diameter above the bottom bar and one diameter below
                    // the top bar. They start 60 from the landing edge and stop 40 before the
                    // other edge.
                    for (double x = ua + 60; x < ub - 40; x += k.sc)
                    {
                        dl.Add(pt(x, zb + k.dc));
                        d.Bar(x, zb + k.dc, k.dc);
                    }
                    if (bx != null) capsB.Add(new Co(xa + (xb - xa) * 0.7, zb, bx.Mk, bx.Lab));
                    if (by != null && dl.Count > 0) capsB.Add(DotTag(d, dl, by.Mk, by.Lab, false));
                    if (k.Cn2)
                    {
                        d.P(new List<double[]> { pt(xa, zt - hook), pt(xa, zt), pt(xb, zt), pt(xb, zt - hook) }, false, "THEP");
                        List<double[]> dh = new List<double[]>();
                        for (double x = ua + 60; x < ub - 40; x += k.sc)
                        {
                            dh.Add(pt(x, zt - k.dc));
                            d.Bar(x, zt - k.dc, k.dc);
                        }
                        if (bX != null) capsT.Add(new Co(xa + (xb - xa) * 0.7, zt, bX.Mk, bX.Lab));
                        if (bY != null && dh.Count > 0) capsT.Add(DotTag(d, dh, bY.Mk, bY.Lab, true));
                    }
                }
                else
                {
                    List<StairGen.KcCol> cc = tc;
                    // The column profile is sampled at u clamped into [ua, ub], so bar ends that
                    // run into the wall keep the fan edge elevation.
                    Func<double, double> rr = u => RootAt(cc, Math.Max(ua, Math.Min(ub, u)), 1);
                    Func<double, double> zB = u => rr(u) - tvw + a + k.d1 / 2;
                    Func<double, double> zT = u => rr(u) - a - k.dm / 2;
                    List<double[]> lo = new List<double[]>(), hi = new List<double[]>();
                    // The sampling interval is about 20 mm, with at least two intervals.
                    int ns = Math.Max(2, (int)Math.Ceiling((xb - xa) / 20));
                    for (int j = 0; j <= ns; j++)
                    {
                        double x = xa + (xb - xa) * j / ns;
                        lo.Add(pt(x, zB(x)));
                        hi.Add(pt(x, zT(x)));
                    }
                    lo = Thin(lo);
                    hi = Thin(hi);
                    // The top bar of a fan gets hooks down by t − 2a at both ends.
                    hi.Insert(0, pt(hi[0][0], hi[0][1] - hook));
                    hi.Add(pt(hi[hi.Count - 1][0], hi[hi.Count - 1][1] - hook));
                    draw(lo);
                    draw(hi);
                    List<double[]> dl = new List<double[]>(), dh = new List<double[]>();
                    for (double x = ua + 60; x < ub - 40; x += k.s1)
                    {
                        double[] pd = pt(x, zB(x) + k.d1);
                        dl.Add(pd);
                        d.Bar(pd[0], pd[1], k.d1);
                    }
                    for (double x = ua + 60; x < ub - 40; x += k.sm)
                    {
                        double[] pd = pt(x, zT(x) - k.dm);
                        dh.Add(pd);
                        d.Bar(pd[0], pd[1], k.dm);
                    }
                    if (bx != null)
                    {
                        double[] pc = atFrac(lo, 0.7);
                        capsB.Add(new Co(pc[0], pc[1], bx.Mk, bx.Lab));
                    }
                    if (by != null && dl.Count > 0) capsB.Add(DotTag(d, dl, by.Mk, by.Lab, false));
                    if (bX != null)
                    {
                        double[] pc = atFrac(hi, 0.6);
                        capsT.Add(new Co(pc[0], pc[1], bX.Mk, bX.Lab));
                    }
                    if (bY != null && dh.Count > 0) capsT.Add(DotTag(d, dh, bY.Mk, bY.Lab, true));
                }
                double zl = Eval(sols, (ua + ub) / 2, 0, true);
                if (!double.IsNaN(zl)) d.T((ua + ub) / 2, zl + 1.5 * view, tg.Name, 2.5, 'c', 'b', 0, "TEXT", true);
            }
            // --- Mặt cắt dầm chiếu nghỉ ---
            foreach (System.Tuple<double, double, double, int> bm in beams)
            {
                // A beam crossing the cut shows its stirrup outline and two bottom and two top
                // corner bars.
                double bx0 = bm.Item1, bx1 = bm.Item2, btop = bm.Item3, bbot = btop - k.hd;
                d.R(bx0 + a, bbot + a, bx1 - a, btop - a, "THEP");
                double cb = a + k.dd + k.dDb / 2, ct = a + k.dd + k.dDt / 2;
                foreach (double x in new[] { bx0 + cb, bx1 - cb }) d.Bar(x, bbot + cb, k.dDb);
                foreach (double x in new[] { bx0 + ct, bx1 - ct }) d.Bar(x, btop - ct, k.dDt);
                if (bm.Item4 >= 0)
                    d.T((bx0 + bx1) / 2, bbot - 1.2 * view, k.Bm[bm.Item4].Name, 2.5, 'c', 't', 0, "TEXT", true);
            }
            foreach (System.Tuple<double, double, double> bp in bpl)
                d.T((bp.Item1 + bp.Item2) / 2, bp.Item3 - k.hd - 1.2 * view, "DCT", 2.5, 'c', 't', 0, "TEXT", true);
            double yB = y0 - 22 * view, yT = y1 + 14 * view;
            d.TagRow(capsB, yB);
            d.TagRow(capsT, yT);
            // --- Kích thước + cao độ ---
            List<double> xs = new List<double>();
            // The horizontal chain marks the section ends away from floors and each flight's start
            // and end; Calc.Uniq handles shared points.
            if (fs[0].LoK != 0) xs.Add(u0);
            foreach (FG fg in fs)
            {
                xs.Add(UO(fg));
                xs.Add(UO(fg) + fg.Lf);
            }
            if (lf.HiK != 0) xs.Add(u1);
            d.ChainH(Calc.Uniq(xs), y0, y0 - 9 * view);
            // Levels shown are the floors at 0 and H for free ends, the flat landings on the cut,
            // and otherwise the flight's own start and end. A fan end subtracts one rise from Zl.
            List<double> lv = new List<double>();
            if (fs[0].LoK == 0) lv.Add(0);
            foreach (StairGen.KcCol c in cs.Where(x => x.Type == 2)) lv.Add(c.Idx * h);
            if (lf.HiK == 0) lv.Add(geo.H);
            if (fs[0].LoK != 0) lv.Add(fs[0].Z0);
            if (lf.HiK != 0) lv.Add(lf.Zl - (lf.HiK == 2 ? h : 0));
            lv = Calc.Uniq(lv).ToList();
            double xe = Math.Min(u0, op.Min(q => q[0])) - 10 * view;
            double xv = Math.Max(u1, op.Max(q => q[0])) + 8 * view;
            foreach (double z in lv) d.Elev(xe, z, z / 1000, -1);
            if (lv.Count > 1) d.ChainV(lv, xv, xv + 6 * view);
            // A-A marks are drawn only on the first section, across the slope at 62% of the first
            // flight, offset above the nosing line and below the soffit.
            if (markA && fs[0].F.Cnt > 0)
            {
                FG fa = fs[0];
                double um = UO(fa) + fa.Lf * 0.62;
                double zm = fa.Z0 + (um - UO(fa)) * fa.ta;
                double off = h * fa.ca + 5 * view;
                d.SecMark(um - off * fa.sa, zm + off * fa.ca, -fa.sa, fa.ca, "A", 1, 0);
                d.SecMark(um + (fa.tv + 4 * view) * fa.sa, zm - fa.tv - 4 * view * fa.ca, fa.sa, -fa.ca, "A", 1, 0);
            }
            Bnd B2 = d.Bounds();
            d.Title((B2.X0 + B2.X1) / 2, yB - 16 * view, no + " - " + no + " (" + it.Name + ")",
                "(VẾ " + String.Join(", ", fs.Select(fg => fg.No.ToString())) + ")");
            return d;
        }

        /// <summary>
        /// Drawn for flight 1 only, using the "f1…" keys, as a W × t rectangle centred on x = 0.
        /// </summary>
        private static Dwg Cross(Mong it, Kc k, Res r)
        {
            double view = G("sDet");
            Dwg d = new Dwg(view);
            double W = k.G.W, t = k.t, a = k.a;
            d.R(-W / 2, 0, W / 2, t, "BT");
            Bar b1 = At(r, "f1b"), b2 = At(r, "f1p"), b3 = At(r, "f1l"), b4 = At(r, "f1q");
            List<double> d1 = new List<double>();
            // Bars step by spacing from the first cover position. The +1 mm lets the last bar land
            // exactly on the far cover.
            for (double x = -W / 2 + a + k.d1 / 2; x <= W / 2 - a - k.d1 / 2 + 1; x += k.s1) d1.Add(x);
            double yb = a + k.d1 / 2;
            foreach (double x in d1) d.Bar(x, yb, k.d1);
            // Distribution bars are drawn as lines touching the main bars: just above the bottom
            // layer and just below the top layer.
            double pA = yb + k.d1 / 2 + k.dp / 2;
            d.L(-W / 2 + a, pA, W / 2 - a, pA, "THEP");
            List<double> d3 = new List<double>();
            for (double x = -W / 2 + a + k.dm / 2; x <= W / 2 - a - k.dm / 2 + 1; x += k.sm) d3.Add(x);
            double yt = t - a - k.dm / 2;
            foreach (double x in d3) d.Bar(x, yt, k.dm);
            double pB = yt - k.dm / 2 - k.dp / 2;
            d.L(-W / 2 + a, pB, W / 2 - a, pB, "THEP");
            if (b1 != null) d.GroupTag(d1.Select(x => pt(x, yb)).ToList(), -14 * view, W / 2 + 4 * view,
                b1.Mk, b1.Lab);
            if (b3 != null) d.GroupTag(d3.Select(x => pt(x, yt)).ToList(), t + 22 * view, W / 2 + 4 * view,
                b3.Mk, b3.Lab);
            List<Co> lk = new List<Co>();
            if (b2 != null) lk.Add(new Co(W / 2 - a - 30, pA, b2.Mk, b2.Lab));
            if (b4 != null) lk.Add(new Co(W / 2 - a - 30, pB, b4.Mk, b4.Lab));
            d.CalloutsNear(lk, dx => W / 2);
            d.DimH(-W / 2, W / 2, 0, -22 * view);
            d.DimV(0, t, -W / 2, -W / 2 - 7 * view);
            d.Title(0, -34 * view, "A - A (" + it.Name + ")", "(NGANG VẾ, GẦN GỐI)");
            return d;
        }

        private static Dwg BeamDet(Mong it, Kc k, Res r, BG bg, string sec)
        {
            double view = G("sDet");
            Dwg d = new Dwg(view);
            double a = k.a, hd = k.hd, bd = k.bd, t = k.t, e = k.gd, sd = k.sd;
            Bar lb = At(r, bg.Name + "b"), lt = At(r, bg.Name + "t"), ls = At(r, bg.Name + "s");
            // An L beam is drawn unfolded: two legs of Span + e side by side, with the bend marked
            // at their junction.
            double span = bg.Ell ? 2 * (bg.Span + e) : bg.Span + 2 * e;
            d.R(0, 0, span, hd, "BT");
            d.L(e, hd - t, span - e, hd - t, "BT", "DASHED");
            foreach (double x in new[] { 0, span - e })
            {
                List<double[]> rc = Dwg.Rect(x, -350, x + e, 0);
                d.P(new List<double[]> { rc[0], rc[3] }, false, "BT");
                d.P(new List<double[]> { rc[1], rc[2] }, false, "BT");
                d.Hatch(rc, "ANSI31", 0.6, 0, "HATCH");
            }
            double yb = a + k.dd + k.dDb / 2, yt = hd - a - k.dd - k.dDt / 2;
            d.L(a, yb, span - a, yb, "THEP");
            d.L(a, yt, span - a, yt, "THEP");
            List<double> xsS = new List<double>();
            // Stirrups start 50 from each segment end and step by sd; the +1 mm tolerance lets one
            // land at exactly 50 from the far end. The L beam leaves bd/2 clear on each side of
            // the bend line.
            Action<double, double> seg = (s0, s1) =>
            {
                for (double x = s0 + 50; x <= s1 - 50 + 1; x += sd)
                {
                    xsS.Add(x);
                    d.L(x, a, x, hd - a, "THEP");
                }
            };
            if (bg.Ell)
            {
                double xc = bg.Span + e;
                d.L(xc, -6 * view, xc, hd + 6 * view, "TRUC", "CENTER");
                d.T(xc + 1 * view, hd + 3 * view, "GÓC (BẺ 90°)", 2, 'l', 'b', 0, "TEXT");
                seg(e, xc - bd / 2);
                seg(xc + bd / 2, span - e);
            }
            else seg(e, span - e);
            List<Co> lk = new List<Co>(), lt2 = new List<Co>();
            if (lb != null) lk.Add(new Co(span * 0.3, yb, lb.Mk, lb.Lab));
            if (lt != null) lt2.Add(new Co(span * 0.3, yt, lt.Mk, lt.Lab));
            if (ls != null && xsS.Count > 0)
            {
                double ys = xsS[xsS.Count / 3];
                lt2.Add(new Co(ys, hd * 0.55, ls.Mk, ls.Lab));
            }
            d.TagRow(lk, -350 - 10 * view);
            d.TagRow(lt2, hd + 12 * view);
            List<double> xc2 = bg.Ell ? new List<double> { 0, e, bg.Span + e, span - e, span } :
                new List<double> { 0, e, span - e, span };
            d.ChainH(xc2, 0, -350 - 22 * view);
            d.DimV(0, hd, span, span + 8 * view);
            double vc = bg.Ell ? e + bg.Span / 2 : span / 2;
            d.SecMark(vc, hd + 3 * view, 0, 1, sec, 1, 0);
            d.SecMark(vc, -3 * view, 0, -1, sec, 1, 0);
            d.Title(span / 2, -350 - 36 * view, "DẦM " + bg.Name + " (" + I(bd) + "x" + I(hd) +
                (bg.Ell ? "; GÃY GÓC, MỖI CẠNH " + I(bg.Span) : "; L=" + I(bg.Span)) + ")",
                bg.Cnt > 1 ? "(" + bg.Cnt + " DẦM)" : null);
            // The cross-section is drawn 40 view units to the right of the elevation, with 300 mm
            // slab stubs on both sides at the slab level.
            double gx = span + 40 * view;
            d.R(gx, 0, gx + bd, hd, "BT");
            d.L(gx - 300, hd, gx, hd, "BT");
            d.L(gx - 300, hd - t, gx, hd - t, "BT");
            d.L(gx + bd, hd, gx + bd + 300, hd, "BT");
            d.L(gx + bd, hd - t, gx + bd + 300, hd - t, "BT");
            d.Hoop(gx + a, a, gx + bd - a, hd - a, k.dd, Math.Max(k.dDb, k.dDt));
            List<double[]> d1 = Calc.Range(gx + a + k.dd + k.dDb / 2,
                gx + bd - a - k.dd - k.dDb / 2, k.nDb).Select(x => pt(x, yb)).ToList();
            List<double[]> d2 = Calc.Range(gx + a + k.dd + k.dDt / 2,
                gx + bd - a - k.dd - k.dDt / 2, k.nDt).Select(x => pt(x, yt)).ToList();
            foreach (double[] q in d1) d.Bar(q[0], q[1], k.dDb);
            foreach (double[] q in d2) d.Bar(q[0], q[1], k.dDt);
            if (lb != null) d.GroupTag(d1, -10 * view, gx + bd + 4 * view, lb.Mk, lb.Lab);
            if (lt != null) d.GroupTag(d2, hd + 10 * view, gx + bd + 4 * view, lt.Mk, lt.Lab);
            if (ls != null) d.CalloutsNear(new List<Co> { new Co(gx + bd - a, hd * 0.45, ls.Mk, ls.Lab) },
                dm => gx + bd, 6);
            d.DimH(gx, gx + bd, 0, -20 * view);
            d.DimV(0, hd, gx, gx - 7 * view);
            d.Title(gx + bd / 2, -350 - 36 * view, sec + " - " + sec + " (" + bg.Name + ")");
            return d;
        }

        #endregion

        #region ============================== THANG TRÒN ==============================

        private static Dwg SpStep(Mong it, Kc k, Res r)
        {
            double view = G("sDet");
            Dwg d = new Dwg(view);
            StairGen.KcGeo geo = k.G;
            Dictionary<string, double> p = k.P;
            double a = k.a, R0 = geo.R0, R = geo.R;
            double cn = Math.Max(60, V(p, "tb", 120));
            double dp = V(p, "db", 12), dT = V(p, "dtru", 16), dB = V(p, "dtd", 8);
            // H here is one step rise: the column is drawn one rise above the step top and one
            // rise plus cn below it.
            double H = geo.h;
            Bar bt = At(r, "bt"), bb = At(r, "bb"), bp = At(r, "bp");
            Bar tr = At(r, "tru"), tb = At(r, "trd");
            double y0 = -cn - H, y1 = H;
            d.L(-R0, y0, -R0, y1, "BT"); d.L(R0, y0, R0, -cn, "BT"); d.L(R0, 0, R0, y1, "BT");
            d.Brk(-R0, R0, y0); d.Brk(-R0, R0, y1);
            d.P(new List<double[]> { pt(R0, 0), pt(R, 0), pt(R, -cn), pt(R0, -cn) }, false, "BT");
            // Column bar centres lie inside the ring: cover plus ring diameter plus half the bar
            // diameter from the column face.
            double xc = R0 - a - dB - dT / 2;
            d.L(-xc, y0, -xc, y1, "THEP"); d.L(xc, y0, xc, y1, "THEP");
            for (double y = y0 + 40; y < y1 - 20; y += V(p, "stru", 150))
                d.L(-R0 + a, y, R0 - a, y, "THEP");
            // Thép lớp trên bậc xuyên qua trụ, bẻ móc ở mép ngoài.
            double yb = -a - dp / 2;
            double hook = cn - 2 * a;
            // The top step bar runs from the far side of the column to the outer edge and hooks
            // down by the step depth less covers.
            d.P(new List<double[]> { pt(-R0 + a, yb), pt(R - a, yb), pt(R - a, yb - hook) }, false, "THEP");
            double yt = -cn + a + k.dp / 2;
            d.L(-R0 + a, yt, R - a, yt, "THEP");
            // Đai bậc.
            List<double> xs = new List<double>();
            // Step stirrups start 60 from the column face and stop 40 before the outer edge.
            for (double x = R0 + 60; x < R - 40; x += k.sp)
            {
                xs.Add(x);
                d.L(x, -cn + a, x, -a, "THEP");
            }
            List<Co> lk = new List<Co>(), lk2 = new List<Co>();
            if (bt != null) lk.Add(new Co(R0 + (R - R0) * 0.5, yb, bt.Mk, bt.Lab));
            if (tr != null) lk.Add(new Co(xc, y1 - 40, tr.Mk, tr.Lab));
            if (bb != null) lk2.Add(new Co(R0 + (R - R0) * 0.35, yt, bb.Mk, bb.Lab));
            if (bp != null && xs.Count > 1) lk2.Add(new Co(xs[xs.Count / 2], -cn / 2, bp.Mk, bp.Lab + " (đai)"));
            if (tb != null) lk2.Add(new Co(-R0 + a + 20, y0 + 40, tb.Mk, tb.Lab));
            d.TagRow(lk, y1 + 10 * view); d.TagRow(lk2, y0 - 12 * view);
            d.ChainH(new List<double> { -R0, R0, R }, y0, y0 - 6 * view);
            d.DimV(-cn, 0, R, R + 7 * view);
            d.Title((R - R0) / 2, y0 - 30 * view, "1 - 1 (" + it.Name + ")", "(BẬC CÔNG XÔN NGÀM VÀO TRỤ)");
            return d;
        }

        private static Dwg SpCol(Mong it, Kc k, Res r)
        {
            double view = G("sDet");
            Dwg d = new Dwg(view);
            StairGen.KcGeo geo = k.G;
            Dictionary<string, double> p = k.P;
            double a = k.a, R0 = geo.R0;
            double dT = V(p, "dtru", 16), dB = V(p, "dtd", 8);
            int nT = Math.Max(4, (int)V(p, "ntru", 6));
            Bar trB = At(r, "tru"), trB2 = At(r, "trd");
            d.C(0, 0, R0, "BT");
            d.C(0, 0, R0 - a - dB / 2, "THEP");
            double rc = R0 - a - dB - dT / 2;
            List<double[]> trD = new List<double[]>();
            // nT column bars are spaced evenly on radius rc, starting at 90°.
            for (int i = 0; i < nT; i++)
            {
                double ang = Math.PI / 2 + 2 * Math.PI * i / nT;
                double[] q = pt(rc * Math.Cos(ang), rc * Math.Sin(ang));
                trD.Add(q);
                d.Bar(q[0], q[1], dT);
            }
            List<Co> lk = new List<Co>();
            if (trB != null) lk.Add(Co.Group(trD, trB.Mk, trB.Lab));
            if (trB2 != null) lk.Add(new Co(R0 - a - dB / 2, -R0 * 0.3, trB2.Mk, trB2.Lab));
            d.CalloutsNear(lk, dy => R0, 6);
            d.DimH(-R0, R0, -R0, -R0 - 8 * view);
            d.Title(0, -R0 - 24 * view, "2 - 2 (" + it.Name + ")", "(TRỤ GIỮA Ø" + I(2 * R0) + ")");
            return d;
        }

        #endregion
    }
}
