// Hình học sườn đa nhịp: trục cột, tiết diện từng nhịp, bậc sườn, thanh treo.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    /// <summary>
    /// Multi-span beam geometry; x runs from 0 at the first column axis to Total at the last, and
    /// xs is negative.
    /// </summary>
    public class BeamGeo
    {
        public double[] Spans;
        public double[] Ax;                   // trục cột (tâm cột) — nội tại 0..Total
        public double[] Hh;                   // chiều cao từng nhịp
        public double b, h, hs, bc, cL, cR, c, xs, xe;
        public Dictionary<string, double> P;
        public double KeoL, KeoR, DTop, DBot, CT;
        public bool Edge;
        public double[] CL, CR;               // bề rộng cột trái/phải theo cột (mảng N+1)
        public double[] SL, SR;               // bước đai đầu nhịp theo nhịp (mảng N), mặc định s1
        public double[] BN, BD;               // số cây / đường kính thép dưới theo nhịp
        public bool PerSpanBot;
        public double BotNeo;
        private double botNeoVal;
        public double[] ZL, ZR;               // vùng khít theo nhịp (mảng N), -1 = mặc định Ln/4
        private double Dmax, Dd;
        private bool GdL, GdR;                // có gối đầu
        private double HgL, HgR;              // cao gối đầu trái/phải
        public List<double[]> Hd = new List<double[]>();    // bậc: {x1, x2, z, len}
        public List<BeamHanger> Vb = new List<BeamHanger>();

        public BeamGeo(Dictionary<string, double> p, double[] spans)
        {
            P = p;
            // With no spans, a single 4000 span keeps N at least 1, so every per-span array has an
            // element.
            Spans = spans.Length > 0 ? spans : new[] { 4000.0 };
            Ax = new double[Spans.Length + 1];
            // Cumulative axes, e.g. spans {3000, 4500} give Ax {0, 3000, 7500}.
            for (int a = 0; a < Spans.Length; a++) Ax[a + 1] = Ax[a] + Spans[a];
            b = p["b"]; h = p["h"]; bc = p["bc"]; cL = p["cL"]; cR = p["cR"];
            c = Ctx.G("c");
            Hh = new double[Spans.Length];
            for (int i = 0; i < Hh.Length; i++)
            { double v; Hh[i] = p.TryGetValue("hh" + i, out v) && v > 0 ? v : h; }
            CL = new double[Spans.Length + 1]; CR = new double[Spans.Length + 1];
            for (int k = 0; k <= Spans.Length; k++)
            {
                // The single & runs both lookups so l and r are always assigned; both keys are
                // needed, otherwise each side falls back to bc/2.
                double l, r; bool ok = p.TryGetValue("cgl" + k, out l) & p.TryGetValue("cgr" + k, out r);
                CL[k] = ok ? l : bc / 2; CR[k] = ok ? r : bc / 2;
            }
            ZL = new double[Spans.Length]; ZR = new double[Spans.Length];
            for (int k = 0; k < Spans.Length; k++)
            {
                double l, r; bool ok = p.TryGetValue("dzl" + k, out l) & p.TryGetValue("dzr" + k, out r);
                ZL[k] = ok ? l : -1; ZR[k] = ok ? r : -1;
            }
            SL = new double[Spans.Length]; SR = new double[Spans.Length];
            BN = new double[Spans.Length]; BD = new double[Spans.Length];
            bool anyBot = false;
            for (int k = 0; k < Spans.Length; k++)
            {
                double l; SL[k] = p.TryGetValue("dsl" + k, out l) && l > 0 ? l : p["s1"];
                SR[k] = p.TryGetValue("dsr" + k, out l) && l > 0 ? l : p["s1"];
                // & binds tighter than &&, so both keys must exist and bn must be at least 1;
                // otherwise the span uses nBot/dBot.
                double bn, bd; bool own = p.TryGetValue("bn" + k, out bn) & p.TryGetValue("bd" + k, out bd) && bn >= 1;
                BN[k] = own ? bn : p["nBot"]; BD[k] = own ? bd : p["dBot"];
                anyBot |= own;
            }
            BotNeo = p.TryGetValue("botNeo", out botNeoVal) && botNeoVal > 0 ? botNeoVal : 0;
            PerSpanBot = anyBot || BotNeo > 0;
            // hs stays at least 50 below the lowest span height.
            hs = Math.Min(p["hs"], Hh.Min() - 50);
            CT = BeamCalc.TopCover(p, hs, c);
            Dmax = Math.Max(p["dTop"], p["dBot"]);
            Dd = p["dd"];
            double hg;
            GdL = p.TryGetValue("gd0", out hg) && hg > 0; HgL = GdL ? hg : 0;
            GdR = p.TryGetValue("gd" + Spans.Length, out hg) && hg > 0; HgR = GdR ? hg : 0;
            // Each end reaches the larger of the cantilever length and that side's column
            // half-width.
            xs = cL > CL[0] ? -cL : -CL[0]; xe = Ax[Ax.Length - 1] + (cR > CR[Spans.Length] ? cR : CR[Spans.Length]);
            // _bien, when present, overrides vt; both need hs > 0.
            double dv; Edge = hs > 0 && ((p.TryGetValue("_bien", out dv)) ? dv > 0 : (p.TryGetValue("vt", out dv) && Math.Abs(dv - 2) < 0.1));
            // A tie length only applies on a side without a cantilever.
            KeoL = !CantL && p.TryGetValue("keoL", out dv) && dv > 0 ? dv : 0;
            KeoR = !CantR && p.TryGetValue("keoR", out dv) && dv > 0 ? dv : 0;
            // bậc sườn
            double n;
            if (p.TryGetValue("hdN", out n))
            {
                for (int a = 0; a < (int)n; a++)
                {
                    double x1, x2, z; if (!p.TryGetValue("hd" + a + "a", out x1) || !p.TryGetValue("hd" + a + "b", out x2) ||
                        !p.TryGetValue("hd" + a + "z", out z) || z <= 0) continue;
                    double ln; if (!p.TryGetValue("hd" + a + "l", out ln) || ln <= 0)
                        ln = Math.Ceiling(Math.Max(1, Ctx.G("uonHdD")) * z / 10) * 10;
                    // Steps are clipped to the beam ends; any step shorter than 50 after clipping
                    // is dropped.
                    x1 = Math.Max(x1, xs); x2 = Math.Min(x2, xe);
                    if (x2 - x1 < 50) continue;
                    Hd.Add(new[] { x1, x2, z, ln });
                }
            }
            // Later methods rely on steps sorted by start x.
            Hd = Hd.OrderBy(s => s[0]).ToList();
            DTop = p["dTop"]; DBot = p["dBot"];
            Vb = BeamHanger.Of(p);
        }

        public bool HasHd { get { return Hd.Count > 0; } }
        /// <summary>Độ hạ bậc lớn nhất tại x.</summary>
        public double Dz(double x) { double z = 0; foreach (var s in Hd) if (x >= s[0] - 0.5 && x <= s[1] + 0.5) z = Math.Max(z, s[2]); return z; }

        /// <summary>Độ hạ mặt trên tại x, kể cả đoạn chuyển bậc dài len hai bên bậc.</summary>
        public double TopOff(double x)
        {
            double z = 0;
            foreach (var s in Hd)
            {
                double a = s[0], e = s[1], zz = s[2], ln = s[3], v;
                // Linear ramp over ln on each side, e.g. a=2000, ln=500, z=100, x=1800 gives 60.
                // There is no ramp at a side that touches a beam end; overlapping steps take the
                // maximum.
                if (x >= a - 0.5 && x <= e + 0.5) v = zz;
                else if (a > xs + 1 && x < a && x > a - ln) v = zz * (x - (a - ln)) / ln;
                else if (e < xe - 1 && x > e && x < e + ln) v = zz * (e + ln - x) / ln;
                else v = 0;
                z = Math.Max(z, v);
            }
            return z;
        }

        /// <summary>Mốc hoành độ đổi bậc trong (x1,x2).</summary>
        public List<double> TopBreaks(double x1, double x2)
        {
            var bk = new List<double>();
            foreach (var s in Hd)
            {
                // Breaks are skipped at beam ends, matching the missing ramps in TopOff.
                if (s[0] > xs + 1) { bk.Add(s[0] - s[3]); bk.Add(s[0]); }
                if (s[1] < xe - 1) { bk.Add(s[1]); bk.Add(s[1] + s[3]); }
            }
            // Breaks within 0.5 of either end are dropped so the path has no zero-length segments.
            return bk.Where(x => x > x1 + .5 && x < x2 - .5).OrderBy(x => x).ToList();
        }

        /// <summary>Đường thép trên từ x1 đến x2 ở cao độ z, gãy theo bậc.</summary>
        public List<double[]> TopPath(double x1, double x2, double z)
        {
            var o = new List<double[]> { new[] { x1, z - TopOff(x1) } };
            foreach (double x in TopBreaks(x1, x2)) o.Add(new[] { x, z - TopOff(x) });
            o.Add(new[] { x2, z - TopOff(x2) });
            // An end inside a ramp takes the height of its neighbouring point, so the bar end lies
            // level.
            if (InCrank(x1)) o[0][1] = o[1][1];
            if (o.Count > 2 && InCrank(x2)) o[o.Count - 1][1] = o[o.Count - 2][1];
            return o;
        }

        /// <summary>x nằm trong đoạn chuyển bậc.</summary>
        public bool InCrank(double x)
        { return Hd.Any(s => (s[0] > xs + 1 && x > s[0] - s[3] + 0.5 && x < s[0] - .5) || (s[1] < xe - 1 && x > s[1] + .5 && x < s[1] + s[3] - .5)); }

        /// <summary>Đoạn chéo bậc trong (x1, x2): {x tính từ x1, dài ngang, chênh cao}.</summary>
        public List<double[]> Kinks(double x1, double x2)
        {
            var o = new List<double[]>();
            foreach (var s in Hd)
            {
                // Only ramps lying wholly inside (x1, x2) count; the descent is positive and the
                // rise negative.
                if (s[0] > xs + 1 && s[0] - s[3] >= x1 - .5 && s[0] <= x2 + .5) o.Add(new[] { s[0] - s[3] - x1, s[3], s[2] });
                if (s[1] < xe - 1 && s[1] >= x1 - .5 && s[1] + s[3] <= x2 + .5) o.Add(new[] { s[1] - x1, s[3], -s[2] });
            }
            return o.OrderBy(k => k[0]).ToList();
        }

        /// <summary>Chiều dài thép tăng thêm do các đoạn chéo trong (x1,x2).</summary>
        public double KinkExtra(double x1, double x2) { return Kinks(x1, x2).Sum(k => Math.Sqrt(k[1] * k[1] + k[2] * k[2]) - k[1]); }

        /// <summary>
        /// Inner stirrup height of the end span, less any step drop at the beam end.
        /// </summary>
        public double InHL { get { return InH(0) - Dz(xs); } }
        public double InHR { get { return InH(N - 1) - Dz(xe); } }
        /// <summary>Cao độ tâm nhánh trên của thanh treo.</summary>
        public double VbZt(BeamHanger q) { return Ht - Dz(q.X) - CT - Dd - DTop - q.D / 2; }
        // Cao độ tâm nhánh dưới của thanh treo, theo thép dưới của nhịp chứa thanh.
        public double VbZb(BeamHanger q) { int s = SpanAt(q.X); return Bot(s) + c + Dd + BD[s] + q.D / 2; }
        public double VbDx(BeamHanger q)
        {
            if (q.Dx > 0) return q.Dx;
            // A 60° slope by default, e.g. a rise of 520 gives 520/tan60 = 300.2, rounded to 300.
            return Math.Round((VbZt(q) - VbZb(q)) / Math.Tan(Math.PI / 3) / 10) * 10;
        }
        /// <summary>
        /// Default leg is vbNeoD·D rounded up to 10 with the factor at least 1, e.g. 30·16 = 480.
        /// </summary>
        public double VbLeg(BeamHanger q)
        { return q.Leg > 0 ? q.Leg : Math.Ceiling(Math.Max(1, Ctx.G("vbNeoD")) * q.D / 10) * 10; }

        /// <summary>Sáu điểm đường thép treo: nhánh trên, xiên xuống, đáy, xiên lên, nhánh trên.</summary>
        public List<double[]> VbPath(BeamHanger q)
        {
            double zt = VbZt(q), zb = VbZb(q), dx = VbDx(q), leg = VbLeg(q);
            double a = q.X - q.W / 2, e = q.X + q.W / 2;
            // The order runs left leg, left slope top, bottom left, bottom right, right slope top,
            // right leg.
            return new List<double[]> { new[] { a - dx - leg, zt }, new[] { a - dx, zt }, new[] { a, zb }, new[] { e, zb }, new[] { e + dx, zt }, new[] { e + dx + leg, zt } };
        }

        /// <summary>Chiều cao trong lòng đai của nhịp i.</summary>
        public double InH(int i) { return Hi(i) - c - CT - 2 * Dd; }

        /// <summary>Nhịp chứa hoành độ x (tâm cột thuộc nhịp bên phải)</summary>
        public int SpanAt(double x) { for (int a = 0; a < N; a++) if (x < Ax[a + 1]) return a; return N - 1; }

        public int N { get { return Spans.Length; } }
        /// <summary>
        /// The index is clamped, so out-of-range spans read the nearest end span.
        /// </summary>
        public double Hi(int i) { return Hh[Math.Max(0, Math.Min(Hh.Length - 1, i))]; }
        public double Ht { get { return Hh.Max(); } }
        /// <summary>
        /// Offset of the span's bottom above the deepest bottom; the deepest span gives 0.
        /// </summary>
        public double Bot(int i) { return Ht - Hi(i); }
        public bool SameH { get { return Hh.All(v => Math.Abs(v - Hh[0]) < 1); } }
        public double ColW(int k) { return CL[k] + CR[k]; }
        public double Ln(int i) { return FaceR(i) - FaceL(i); }
        public double FaceL(int i) { return Ax[i] + CR[i]; }
        public double FaceR(int i) { return Ax[i + 1] - CL[i + 1]; }
        /// <summary>
        /// -1 means Ln/4; an explicit zone is capped at the clear span.
        /// </summary>
        public double ZoneL(int i) { return ZL[i] >= 0 ? Math.Min(ZL[i], Ln(i)) : Ln(i) / 4; }
        public double ZoneR(int i) { return ZR[i] >= 0 ? Math.Min(ZR[i], Ln(i)) : Ln(i) / 4; }
        /// <summary>
        /// A cantilever exists when cL extends beyond the first column's left half-width.
        /// </summary>
        public bool CantL { get { return cL > CL[0]; } }
        /// <summary>Giới hạn chiều dài thép đầu dầm tại gối đầu; 1e9 khi không có gối.</summary>
        public double LegCap(bool left) { if (!(left ? GdL : GdR)) return 1e9; return (left ? HgL : HgR) - c - CT - 2 * Dd; }
        /// <summary>
        /// Floors to 10 with 1e-9 against rounding error, e.g. 430−16 = 414 gives 410; 1e9 means no
        /// limit when hooks are off.
        /// </summary>
        public double MocCapEnd(bool left, double d, double ins = 0)
        { return MocOn ? Math.Max(0, Math.Floor(((left ? InHL : InHR) - d - ins) / 10 + 1e-9) * 10) : 1e9; }
        public double MocCapIn(int i, double x, double d)
        { return MocOn ? Math.Max(0, Math.Floor((InH(i) - Dz(x) - d) / 10 + 1e-9) * 10) : 1e9; }
        /// <summary>true khi kcMocH &gt; 0 và móc không bị tắt.</summary>
        private static bool MocOn { get { return Ctx.G("kcMocH") > 0 && !BeamCalc.MocOff; } }
        public double EndIn(bool left, int slot)
        {
            // Slot pitch is the bar diameter plus 25 rounded up to 10, e.g. 22 gives 50. The first
            // slot sits at c+Dd on a cantilever, c+Dd+10 at an end support, and 60 otherwise.
            double dsl = Math.Ceiling((Dmax + 25) / 10) * 10;
            double qh0 = (left ? CantL : CantR) ? c + Dd : ((left ? GdL : GdR) ? c + Dd + 10 : 60);
            return qh0 + slot * dsl;
        }
        public bool CantR { get { return cR > CR[N]; } }
        public double Total { get { return Ax[Ax.Length - 1]; } }
        public bool Dense(double x)   // trong zone khít của nhịp chứa x?
        {
            // Points outside the end faces or inside a column count as dense; zone edges allow 1
            // of tolerance.
            if (x < FaceL(0) || x > FaceR(N - 1)) return true;
            for (int i = 0; i < N; i++) if (x < FaceL(i)) return true;
                else if (x <= FaceR(i)) return x <= FaceL(i) + ZoneL(i) + 1 || x >= FaceR(i) - ZoneR(i) - 1;
            return true;
        }
    }

    public class BeamHanger           // vb<i>: thanh treo tại x, rộng w, N cây ∅d
    {
        public int I, N;
        public double X, W, D, Leg, Dx;    // Leg 0 = vbNeoD·D; Dx 0 = xiên 60°
        public static List<BeamHanger> Of(Dictionary<string, double> p)
        {
            var o = new List<BeamHanger>();
            double n; if (!p.TryGetValue("vbN", out n)) return o;
            for (int i = 0; i < (int)n; i++)
            {
                double x, w, cnt, d;
                if (p.TryGetValue("vb" + i + "x", out x) && p.TryGetValue("vb" + i + "w", out w) &&
                    p.TryGetValue("vb" + i + "n", out cnt) && p.TryGetValue("vb" + i + "d", out d))
                { double lg, dx; if (!p.TryGetValue("vb" + i + "l", out lg)) lg = 0; if (!p.TryGetValue("vb" + i + "s", out dx)) dx = 0; o.Add(new BeamHanger { I = i, X = x, W = w, N = (int)Math.Round(cnt), D = d, Leg = lg, Dx = dx }); }
            }
            return o;
        }
    }

    public class BeamExtra               // bs<i>: thép phụ dọc theo khoảng x∈[A,B]
    {
        public int I, N, Lay;            // số cây, lớp (1 hoặc 2)
        public bool Top;
        public double D, A, B;
        public string Key { get { return "bs" + I; } }
        public static List<BeamExtra> Of(Dictionary<string, double> p)
        {
            var o = new List<BeamExtra>();
            double n; if (!p.TryGetValue("bsN", out n)) return o;
            for (int i = 0; i < (int)n; i++)
            {
                double t, cnt, d, a, b;
                if (p.TryGetValue("bs" + i + "t", out t) && p.TryGetValue("bs" + i + "n", out cnt) && p.TryGetValue("bs" + i + "d", out d) &&
                    p.TryGetValue("bs" + i + "a", out a) && p.TryGetValue("bs" + i + "b", out b))
                { double lay; if (!p.TryGetValue("bs" + i + "l", out lay)) lay = 1; o.Add(new BeamExtra { I = i, Top = t > 0.5, N = (int)Math.Round(cnt), D = d, A = a, B = b, Lay = lay >= 1.5 ? 2 : 1 }); }
            }
            return o;
        }
        /// <summary>
        /// The ends are inclusive with 0.5 tolerance.
        /// </summary>
        public bool Covers(double x) { return A - 0.5 <= x && x <= B + 0.5; }
    }
}
