/*
 * Builds the structural detail drawings for ground beams and precast piles as Dwg objects, scaled
 * from settings read through G. GiangSec draws a beam cross-section: concrete, lean-concrete bed,
 * stirrup, top, bottom and side bars, dimensions, and notes on stirrup zones and supported ends.
 * CocElev and CocSec draw a pile segment in elevation and its square section, with FrameTag2
 * grouping bar leaders for the section. FootprintGiang and CocMesh add a beam plan outline and the
 * pile-head mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static TorvoLia.Calc;
using static TorvoLia.Ctx;

namespace TorvoLia
{
    public static class Views2
    {
        static double G(string k) { return Ctx.G(k); }
        static string I(double v) { return Calc.I(v); }
        static double[] pt(double x, double y) { return new double[] { x, y }; }

        /// <summary>
        /// Stirrup x positions along a member centred on 0: the end zone of length Wing uses
        /// spacing s1 starting 50 in from the end, the middle uses s2, and the far end mirrors the
        /// first zone. Example: L=4000, Wing=800, s1=100, s2=200 gives -1950..-1250 (8 values),
        /// -1000..1000 (11 values), then 1950..1250.
        /// </summary>
        static void StirrupX(Dictionary<string, double> p, Res r, out List<double> xs, out double ld)
        {
            double L = p["L"], ld_ = r.Wing;
            ld = ld_;
            xs = new List<double>();
            // The +1 and -1 tolerances keep a position that lands exactly on a zone boundary
            // despite floating-point drift.
            for (double x = -L / 2 + 50; x <= -L / 2 + ld_ + 1; x += p["s1"]) xs.Add(x);
            var right = new List<double>();
            for (double x = -L / 2 + ld_ + p["s2"]; x < L / 2 - ld_ - 1; x += p["s2"]) right.Add(x);
            // The left zone is copied before the middle is appended so that only end-zone
            // positions get mirrored.
            var left = xs.ToList();
            xs.AddRange(right);
            xs.AddRange(left.Select(x => -x));
        }

        // ============ KET CAU GIANG ============
        public static Dwg GiangSec(Mong it, Dictionary<string, double> p, Res r, bool goi)
        {
            // sd is the detail scale; c is the cover; tl and el are the lean-concrete thickness
            // and its overhang past each beam face.
            double sd = G("sDet"), c = G("c"), tl = G("tl"), el = G("el");
            var d = new Dwg(sd);
            double b = p["b"], h = p["h"], dd = p["dd"];
            bool hasCap = G("kcMongNhan") > 0, cl = G("kcGiangKd") > 0;
            d.R(-b / 2, 0, b / 2, h, "BT", null);
            if (p["lot"] > 0)
            {
                d.HatchLot(-b / 2 - el, -tl, b / 2 + el, 0);
                // With the kcMongNhan setting on, the lean-concrete note hangs from a vertical
                // leader instead of the default note placement.
                if (hasCap) LotNoteFree(d, -b / 2, el, tl);
                else d.LotNote(-b / 2 - el / 2, -tl / 2, -b / 2 - el - 3 * sd, -tl - 9 * sd);
            }
            d.Hoop(-b / 2 + c, c, b / 2 - c, h - c, dd, p["d1"]);
            // ---- thep dam ----
            double bi = b - 2 * c - 2 * dd;
            var g1 = r.BarOf("g1"); var g2 = r.BarOf("g2");
            var gg = r.BarOf("gg"); var st = r.BarOf("st");
            var tags = new List<Co>();
            // Subtracting one bar diameter from the clear width gives the distance between the
            // outermost bar centres. Math.Max keeps at least one bar when n1 or n2 is zero.
            var bot = Spread(bi - p["d1"], Math.Max(1, (int)p["n1"]));
            var top = Spread(bi - p["d2"], Math.Max(1, (int)p["n2"]));
            // zt is the bar-centre height under the top cover and stirrup, zb the one above the
            // bottom cover; the d1 set is drawn at zt and the d2 set at zb.
            double zt = h - c - dd - p["d1"] / 2, zb = c + dd + p["d2"] / 2;
            foreach (double x in bot) d.Bar(x, zt, p["d1"]);
            foreach (double x in top) d.Bar(x, zb, p["d2"]);
            double tagX = p["lot"] > 0 ? -tl : 0;
            double tagEnd = b / 2 + 4 * sd;
            d.GroupTag(bot.Select(x => new[] { x, zt }).ToList(), h + 5 * sd, tagEnd, g1.Mk, g1.Lab);
            d.GroupTag(top.Select(x => new[] { x, zb }).ToList(), tagX - 14 * sd, tagEnd, g2.Mk, g2.Lab);
            if (gg != null)
            {
                // Side bars are split with the odd one on the left: nG=3 gives 2 on the left face
                // and 1 on the right.
                int ng2 = (int)Math.Ceiling(p["nG"] / 2.0), ng3 = (int)p["nG"] - ng2;
                double gx = b / 2 - c - dd - p["dG"] / 2;
                // Asking Range for n+2 values and keeping the n after the first leaves out both
                // end values, which are the top and bottom layer heights.
                var side = Range(zb, zt, ng2 + 2).Skip(1).Take(ng2).Select(z => pt(-gx, z)).ToList();
                side.AddRange(Range(zb, zt, ng3 + 2).Skip(1).Take(ng3).Select(z => pt(gx, z)));
                foreach (var s in side) d.Bar(s[0], s[1], p["dG"]);
                if (side.Count > 0) tags.Add(Co.Group(side, gg.Mk, gg.Lab));
            }
            // Spacings within 0.5 count as equal. When kcGiangKd is on and they are equal, the
            // label shows only a s1; otherwise it shows a s1/s2.
            bool same = Math.Abs(p["s1"] - p["s2"]) < .5;
            tags.Add(new Co(b / 2 - c, h * .7, st.Mk, "Ø" + I(dd) + "a" + I(p["s1"]) + (cl && same ? "" : "/" + I(p["s2"]))));
            // kich thuoc
            double zb0 = p["lot"] > 0 ? -tl : 0;
            d.ChainH(p["lot"] > 0 ? new[] { -b / 2 - el, -b / 2, b / 2, b / 2 + el } : new[] { -b / 2, b / 2 },
                zb0, zb0 - 7 * sd);
            d.ChainV(Uniq(p["lot"] > 0 ? new[] { -tl, 0, h } : new[] { 0, h }),
                -b / 2 - el, -b / 2 - el - 7 * sd);
            double xg = -b / 2 - el - 17 * sd;
            d.Elev(xg, h, p["cotDinh"], -1);
            d.CalloutsNear(tags, y => b / 2, 4, 7.5);
            // ghi chu
            var notes = new List<string>();
            if (cl)
            {
                var hasRuns = GiangRunsOf(p).Count > 0;
                // Zone text: kd when it is set, capped at L/2 when no runs exist; otherwise "L/4",
                // with its value appended when there are no runs. Example: kd=0, L=6000, no runs
                // gives "L/4 = 1500".
                string zoneT = p["kd"] > 0 ? I(hasRuns ? p["kd"] : Math.Min(p["kd"], p["L"] / 2)) : (hasRuns ? "L/4" : "L/4 = " + I(p["L"] / 4));
                notes.Add(same ? "Đai Ø" + I(dd) + " a" + I(p["s1"]) + " suốt chiều dài giằng"
                    : "Đai Ø" + I(dd) + " a" + I(p["s1"]) + " trong vùng " + zoneT + " mỗi đầu, a" + I(p["s2"]) + " đoạn giữa");
            }
            // goiG is rounded to a side code: 3 means both ends, 1 the left end, and any other
            // value is worded as the right end.
            int gf = (int)Math.Round(PadShape.Pv(p, "goiG", 0));
            if (GoiN(p) > 0)
            {
                double x1a, x2a, x1b, x2b;
                // Anchorage is computed separately for each bar diameter. When the two hook
                // lengths match within 0.5, one hook length is printed; otherwise a length is
                // given for each layer.
                GiangGoi(p, p["d1"], out x1a, out x2a); GiangGoi(p, p["d2"], out x1b, out x2b);
                notes.Add((gf == 3 ? "Hai đầu" : gf == 1 ? "Đầu trái" : "Đầu phải") +
                    " gối lên giằng khác: thép dọc chạy vào giằng đỡ " + I(x1a) + " (cách mặt xa " + I(p["b"] - x1a) + "),");
                notes.Add(Math.Abs(x2a - x2b) < .5 ? "bẻ móc " + I(x2a) + " trong giằng đỡ (thép trên móc xuống, thép dưới móc lên)"
                    : "bẻ móc trong giằng đỡ: thép trên móc xuống " + I(x2a) + ", thép dưới móc lên " + I(x2b));
            }
            // tieu de + ghi chu thep dam
            double ty = zb0 - 27 * sd;
            d.Title(0, ty, "1 - 1 (" + it.Name + " " + I(b) + "x" + I(h) + ")");
            // The notes are stacked downward under the title at 4.5 sd pitch, starting 6.5 sd
            // below it.
            for (int i = 0; i < notes.Count; i++) d.T(0, ty - (6.5 + 4.5 * i) * sd, notes[i], 2.5, 'c', 'b');
            return d;
        }

        public static void LotNoteFree(Dwg d, double xL, double el, double tl)
        {
            // The leader starts at mid-depth of the lean concrete, halfway across the overhang on
            // the left side, and drops 11 sd below its underside before the note.
            double sd = d.S, hx = xL - el / 2, y0 = -tl - 11 * sd;
            d.L(hx, -tl / 2, hx, y0, "KT");
            d.LotNote(hx, y0, xL - el - 9 * sd, y0);
        }

        // ============ KET CAU COC ============
        public static Dwg CocElev(Mong it, Dictionary<string, double> p, Res r, bool tip)
        {
            double sd = G("sDet"), c = G("c");
            var d = new Dwg(sd);
            int n = Math.Max(1, (int)p["nDoan"]);
            // Segment length in drawing units: Lc is multiplied by 1000 and split evenly over
            // nDoan segments. Example: Lc=12, nDoan=2 gives 6000.
            double D = p["D"], len = p["Lc"] * 1000 / n;
            // The tip taper length is limited to a third of the segment.
            double mui = tip ? Math.Min(p["lMui"], len / 3) : 0, wing = r.Wing;
            var outline = tip
                ? new List<double[]> { pt(0, 0), pt(mui, -D / 2), pt(len, -D / 2), pt(len, D / 2), pt(mui, D / 2) }
                : Dwg.Rect(0, -D / 2, len, D / 2);
            d.P(outline, true, "BT");
            var m = r.BarOf("cm"); var cd = r.BarOf("cd"); var cl = r.BarOf("cl"); var mu = r.BarOf("cmu");
            var tags = new List<Co>();
            var mMui = tip ? r.BarOf("cmm") : null; var mMui2 = tip ? r.BarOf("cmm2") : null;
            bool hasCapC = G("kcMongNhan") > 0;
            double yT = D / 2 - c - p["dd"] - p["dM"] / 2;
            double xs = tip ? mui : 30;
            d.L(xs, yT, len - 30, yT, "THEP"); d.L(xs, -yT, len - 30, -yT, "THEP");
            // On the tip segment, both main-bar lines also bend in to meet on the axis at 35% of
            // the taper length.
            if (tip) { d.L(xs, yT, mui * .35, 0, "THEP"); d.L(xs, -yT, mui * .35, 0, "THEP"); }
            if (mMui != null)
            {
                tags.Add(new Co(len * .55, yT, mMui.Mk, mMui.Lab));
                if (mMui2 != null) tags.Add(new Co(len * .4, yT, mMui2.Mk, mMui2.Lab));
            }
            else tags.Add(new Co(len * .55, yT, m.Mk, m.Lab + (p["nMain"] == 8 ? " (8 thanh)" : "")));
            var xs2 = CocDaiX(p, len, wing, tip);
            double yW = D / 2 - c;
            foreach (double x in xs2) d.L(x, -yW, x, yW, "THEP");
            tags.Add(new Co(len - 20 - wing * .5, -yW * .4, cd.Mk, "Ø" + I(p["dd"]) + "a" + I(p["s1"])));
            tags.Add(new Co(len * .5, -yW * .7, cd.Mk, "Ø" + I(p["dd"]) + "a" + I(p["s2"])));
            // Mesh layers sit at 50 pitch in from the head end. Body segments repeat them at the
            // other end, because both ends meet a joint or cap.
            for (int i = 0; i < (int)p["nL"]; i++)
            {
                double x = len - 50 - i * 50;
                d.L(x, -D / 2 + 30, x, D / 2 - 30, "THEPMB");
                if (!tip) { double x2 = 50 + i * 50; d.L(x2, -D / 2 + 30, x2, D / 2 - 30, "THEPMB"); }
            }
            tags.Add(new Co(len - 50, D / 2 - 40, cl.Mk, cl.Lab));
            // Plate thickness is drawn no thinner than 0.35 sd so it stays visible at scale, while
            // the label prints the real tBM.
            double tbm = Math.Max(p["tBM"], .35 * sd), hbm = p["hBM"];
            if (tbm > 0 && hbm > 0)
            {
                foreach (int sg in new[] { -1, 1 })
                {
                    d.R(len - hbm, sg * D / 2, len, sg * (D / 2 + tbm), "THEP");
                    if (!tip) d.R(0, sg * D / 2, hbm, sg * (D / 2 + tbm), "THEP");
                }
                d.T(len - hbm / 2, D / 2 + tbm + 1.2 * sd, "Bản mã " + I(hbm) + "x" + I(p["tBM"]), 2.5, 'c', 'b');
            }
            // mui coc: thep vong
            if (tip && mu != null) { d.L(-150, 0, mui + 150, 0, "THEP"); tags.Add(new Co(mui * .6, 0, mu.Mk, mu.Lab)); }
            // kich thuoc
            var chain = new List<double> { 0 };
            if (tip) chain.Add(mui);
            // Chain points mark the ends of the dense stirrup zones; Uniq drops duplicates, e.g.
            // when a zone boundary coincides with the taper end.
            chain.Add(xs + 20 + wing);
            chain.Add(len - 20 - wing);
            chain.Add(len);
            d.ChainH(Uniq(chain), -D / 2, -D / 2 - 7 * sd);
            d.DimH(0, len, -D / 2, -D / 2 - 14 * sd);
            d.DimV(-D / 2, D / 2, 0, -9 * sd);
            // vi tri mat cat 1-1
            double cutX = hasCapC ? Math.Min((xs + 20 + wing + len * .5) / 2, len * .35) : len * .5;
            if (!tip) d.SecMark(cutX, D / 2 + 3 * sd, 0, 1, "1");
            if (!tip) d.SecMark(cutX, -D / 2 - 16 * sd, 0, -1, "1");
            d.TagRow(tags, D / 2 + 10 * sd);
            d.Title(len / 2, -D / 2 - 28 * sd, (tip ? "ĐOẠN MŨI " : "ĐOẠN THÂN ") + it.Name + " (L = " + I(len) + ")");
            return d;
        }

        public static Dwg CocSec(Mong it, Dictionary<string, double> p, Res r)
        {
            // Drawn at a scale 2.5 times finer than the detail scale, never below 5. sd is then
            // re-read from the rounded scale, and Enlarge at the end maps it back to sDet.
            double sd = G("sDet") / 2.5;
            double c = G("c");
            var d = new Dwg(Math.Max(5, Math.Round(sd)));
            sd = d.S;
            double D = p["D"], dd = p["dd"];
            // Bar-centre offset from the axis, inside the cover and the hoop.
            double yM = D / 2 - c - dd - p["dM"] / 2;
            d.R(-D / 2, -D / 2, D / 2, D / 2, "BT");
            d.Hoop(-D / 2 + c, -D / 2 + c, D / 2 - c, D / 2 - c, dd, p["dM"]);
            var pos = new List<double[]> { pt(-yM, -yM), pt(yM, -yM), pt(yM, yM), pt(-yM, yM) };
            if (p["nMain"] == 8)
            {
                pos.Add(pt(0, -yM)); pos.Add(pt(yM, 0)); pos.Add(pt(0, yM)); pos.Add(pt(-yM, 0));
            }
            foreach (var q in pos) d.Bar(q[0], q[1], p["dM"]);
            var m = r.BarOf("cm");
            var cd = r.BarOf("cd");
            var tags = new List<Co>
            {
                new Co(D / 2 - c, 0, cd.Mk, "Ø" + I(dd) + "a" + I(p["s1"]) + "/a" + I(p["s2"]))
            };
            bool hasCap = G("kcMongNhan") > 0;
            if (hasCap)
            {
                // With kcMongNhan on, the tag uses the cm bar, or the tip bar cmm when the set has
                // no cm, and labels by count and diameter. If neither exists, no main-bar tag is
                // drawn.
                var pen = m ?? r.BarOf("cmm");
                if (pen != null) FrameTag2(d, pos, D / 2, D / 2, 3, pen.Mk, pen.D);
            }
            else d.FrameTag(pos, D / 2, D / 2, 3, m.Mk, m.Lab);
            d.ChainH(new[] { -D / 2, D / 2 }, -D / 2, -D / 2 - 7 * sd);
            d.ChainV(new[] { -D / 2, D / 2 }, -D / 2, -D / 2 - 7 * sd);
            d.Callouts(tags, D / 2 + 10 * sd, 7.5);
            d.Title(0, -D / 2 - 22 * sd, "1 - 1 (" + it.Name + ")");
            d.Enlarge(G("sDet") / d.S, G("sDet"));
            return d;
        }

        /// <summary>
        /// Draws leaders from the bar points to a frame offset off·sd outside the half-sizes hx,
        /// hy. Rows within 1 unit of the highest y form the top group, those within 1 of the lowest
        /// form the bottom group, and the rest are split left and right at x = 0.
        /// </summary>
        static void FrameTag2(Dwg d, IList<double[]> pts, double hx, double hy, double off, object no, double dia)
        {
            if (pts == null || pts.Count == 0) return;
            double sd = d.S, o = off * sd;
            double xl = -hx - o, xr = hx + o, yt = hy + o, yb = -hy - o;
            double ymax = pts.Max(q => q[1]), ymin = pts.Min(q => q[1]);
            var top = pts.Where(q => q[1] > ymax - 1).ToList();
            // The extra test keeps a single row from counting as both top and bottom.
            var bot = pts.Where(q => q[1] < ymin + 1 && q[1] <= ymax - 1).ToList();
            var mid = pts.Where(q => q[1] <= ymax - 1 && q[1] >= ymin + 1).ToList();
            var midL = mid.Where(q => q[0] < 0).ToList();
            var midR = mid.Where(q => q[0] >= 0).ToList();
            foreach (var q in top) d.L(q[0], q[1], q[0], yt, "KT");
            foreach (var q in midL) d.L(q[0], q[1], xl, q[1], "KT");
            foreach (var q in midR) d.L(q[0], q[1], xr, q[1], "KT");
            // Without left-side bars, the top line starts at the leftmost top bar rather than the
            // frame corner.
            double xtL = midL.Count > 0 ? xl : (top.Count > 0 ? top.Min(q => q[0]) : xr);
            d.L(xtL, yt, xr, yt, "KT");
            if (midL.Count > 0) d.L(xl, yt, xl, midL.Min(q => q[1]), "KT");
            if (midR.Count > 0) d.L(xr, yt, xr, midR.Min(q => q[1]), "KT");
            // The top shelf counts top and middle bars together. For an 8-bar square that is 3 + 2
            // = 5, with the bottom 3 on their own shelf.
            d.Shelf(xr, yt, no, LabN(top.Count + mid.Count, dia), true);
            if (bot.Count > 0)
            {
                foreach (var q in bot) d.L(q[0], q[1], q[0], yb, "KT");
                d.L(bot.Min(q => q[0]), yb, xr, yb, "KT");
                d.Shelf(xr, yb, no, LabN(bot.Count, dia), true);
            }
        }

        // ============ MAT BANG GIANG ============
        public static Dwg FootprintGiang(Mong it, double L)
        {
            // Uses the layout scale, not the detail scale, since the outline goes on the plan.
            double sd = G("sLay");
            var d = new Dwg(sd);
            double hx = L / 2, hb = it.P["b"] / 2;
            d.R(-hx, -hb, hx, hb, "BT", "DASHED");
            d.T(0, hb + .8 * sd, it.Name, 2.5, 'c', 'b');
            d.T(0, -hb - .8 * sd, I(it.P["b"]) + "x" + I(it.P["h"]), 2.5, 'c', 't');
            return d;
        }

        // ============ LUOI THEP ============
        public static Dwg CocMesh(Mong it, Dictionary<string, double> p, Res r)
        {
            var d = new Dwg(Math.Max(5, Math.Round(G("sDet") / 2.5)));
            double sd = d.S;
            double D = p["D"];
            d.R(-D / 2, -D / 2, D / 2, D / 2, "BT");
            // The mesh edge sits 30 in from each face of the pile.
            double x = D / 2 - 30; // mep thep
            // Grid lines fit within the 2x span at spacing no wider than aL. Example: D=400,
            // aL=100 gives floor(340/100)+1 = 4 lines per direction.
            var pos = Range(-x, x, (int)Math.Floor((D - 60) / p["aL"]) + 1);
            foreach (double q in pos) { d.L(q, -x, q, x, "THEP"); d.L(-x, q, x, q, "THEP"); }
            var cl = r.BarOf("cl");
            d.Callouts(new List<Co> { new Co(pos[pos.Length - 1], x * .5, cl.Mk, "Ø" + I(p["dL"]) + "a" + I(p["aL"]) + ", " + I(p["nL"]) + " lớp mỗi đầu") }, D / 2 + 10 * sd, 7.5);
            d.ChainH(new[] { -D / 2, -x, x, D / 2 }, -D / 2, -D / 2 - 7 * sd);
            d.Title(0, -D / 2 - 22 * sd, "LƯỚI THÉP ĐẦU CỌC");
            d.Enlarge(G("sDet") / d.S, G("sDet"));
            return d;
        }
    }

    /// <summary>
    /// Holds a cut position X with its Name and a First flag.
    /// </summary>
    public class BeamCut
    {
        public double X;
        public string Name;
        public bool First;
    }
}
