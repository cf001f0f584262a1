/*
 * Builds the reinforcement detail views for structural body members: columns, slabs, walls,
 * lintels, canopies, stairs and tanks. Each member is chosen by its Type string and sized from its
 * parameter dictionary p. Detail is the entry point. It returns a shop generator's list when that
 * generator's On check passes for the type. Otherwise it collects per-type views from the builders
 * here and appends a bar schedule. Each builder creates a Dwg at scale G("sDet"), takes geometry
 * from p or from BodyCalc helpers (column runs, tank geometry, stair geometry, anchorage and lap
 * lengths), and takes bar marks and labels from Res.BarOf keys, which must match the keys Res
 * holds. Footprint makes small plan symbols at scale G("sLay"). Private helpers (HiKey, GEdge,
 * Near, Row2, TagLeft, TieH) are shared by the tank and lintel views.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
// ============================================================
//  BodyViews - thân: bảng thép + mặt bằng / mặt cắt
// ============================================================
public static class BodyViews
{
    /// <summary>
    /// G passes a key straight to Ctx.G. Here it reads the scales "sDet" and "sLay" and the switch
    /// "kcNhanCot".
    /// </summary>
    static double G(string k) { return Ctx.G(k); }
    static string I(double v) { return Calc.I(v); }
    /// <summary>
    /// pt packs a coordinate pair as a two-element array, the point form every polyline list and
    /// group tag here takes.
    /// </summary>
    static double[] pt(double x, double y) { return new[] { x, y }; }

    /// <summary>
    /// Returns the mark of the bar stored under key, or an empty string when BarOf gives null.
    /// </summary>
    static string Mk(Res r, string key) { var b = r.BarOf(key); return b != null ? b.Mk : ""; }

    // Các mặt cắt cho từng loại
    public static List<View> Detail(Mong it, int n, Res r)
    {
        // p is the member's own parameter dictionary. Sub-views for a second stair flight get a
        // derived dictionary instead.
        var p = it.P;
        // Schedule title label. A sloped canopy (VomDoc.On) gets the fixed roof-strip text; every
        // other member uses Defs.Label of its type in upper case.
        string lb = it.Type == "ovang" && VomDoc.On(p) ? "DẢI MÁI DỐC" : Defs.Label[it.Type].ToUpper();
        var views = new List<View>();
        // When a shop generator takes over, its list is returned as it is, so no schedule view is
        // appended here for that member.
        if (it.Type == "cot" && ColShop.On(p)) return ColShop.Detail(it, n, r);
        if (it.Type == "san" && SlabShop.On(p)) return SlabShop.Detail(it, n, r);
        if (it.Type == "vach" && WallShop.On(p)) return WallShop.Detail(it, n, r);
        if (it.Type == "thang" && StairShop.On(p)) return StairShop.Detail(it, n, r);
        // A Type value not listed below adds no views, so the returned list then holds just the
        // schedule.
        switch (it.Type)
        {
            case "cot":
                views.Add(new View("Mặt đứng cột", ColElev(it, p, r)));
                views.Add(new View("Mặt cắt 1-1", ColSec(it, p, r)));
                break;
            case "san":
                // kieu 2 is the cantilever slab. It gets the CxPlan and CxSec pair instead of the
                // three two-way slab views, then leaves the switch.
                if (p["kieu"] == 2) { views.Add(new View("Mặt bằng thép sàn", CxPlan(it, p, r))); views.Add(new View("Mặt cắt 1-1", CxSec(it, p, r))); break; }
                views.Add(new View("Mặt bằng thép sàn", SlabPlan(it, p, r)));
                views.Add(new View("Mặt cắt 1-1", SlabSec(it, p, r, true)));
                views.Add(new View("Mặt cắt 2-2", SlabSec(it, p, r, false)));
                break;
            case "vach":
                views.Add(new View("Mặt cắt 1-1", WallSec(it, p, r)));
                views.Add(new View("Mặt đứng vách", WallElev(it, p, r)));
                break;
            case "lanhto":
                views.Add(new View("Mặt cắt dọc", LtElev(it, p, r)));
                views.Add(new View("Mặt cắt 1-1", LtSec(it, p, r)));
                break;
            case "ovang":
                // A sloped canopy takes VomDoc's section and strip plan. Otherwise there is one
                // section, from OvDoc when it is on, else from OvSec.
                if (VomDoc.On(p)) { views.Add(new View("Mặt cắt", VomDoc.Sec(it, p, r))); views.Add(new View("Sơ đồ dải mái", VomDoc.Plan(it, p, r))); break; }
                views.Add(new View("Mặt cắt 1-1", OvDoc.On(p) ? OvDoc.Sec(it, p, r) : OvSec(it, p, r))); break;
            case "thang":
                views.Add(new View("Mặt bằng thang", StairPlan(it, p, r)));
                // kieu 1 is the two-flight stair. Its first flight is titled as flight 1; a single
                // flight gets the plain longitudinal title.
                views.Add(new View(p["kieu"] == 1 ? "Mặt cắt vế 1" : "Mặt cắt dọc vế", StairElev(it, p, r, 0)));
                // The second flight is drawn from BodyCalc.Flight2(p) with off 4, so StairElev
                // reads bar keys 5..8 instead of 1..4.
                if (p["kieu"] == 1) views.Add(new View("Mặt cắt vế 2", StairElev(it, BodyCalc.Flight2(p), r, 4)));
                views.Add(new View("Mặt cắt 1-1", StairSec(it, p, r)));
                break;
            case "be":
                views.Add(new View("Mặt cắt 1-1", TankSec(it, p, r, true)));
                views.Add(new View("Mặt cắt 2-2", TankSec(it, p, r, false)));
                // Only tank kieu 0 gets the horizontal wall section 3-3.
                if (p["kieu"] == 0) views.Add(new View("Mặt cắt 3-3", TankWallPlan(it, p, r)));
                views.Add(new View("Mặt bằng thép đáy", TankPlan(it, p, r, false)));
                views.Add(new View("Mặt bằng thép nắp", TankPlan(it, p, r, true)));
                break;
        }
        // The schedule gets the cover p["a"] when the dictionary has it, else 0, and the member
        // name for the title.
        views.Add(new View("Thống kê thép",
            Views.Schedule("THỐNG KÊ CỐT THÉP " + lb + " " + it.Name, r.Bars, n, "than",
                it.Name, p.ContainsKey("a") ? p["a"] : 0, null, null, null)));
        return views;
    }

    // ============================================================
    //  CỘT
    //  Mặt đứng: thép dọc 2 mép + đai theo từng khúc chiều cao.
    //  Mặt cắt: các thanh thép dọc + đai.
    // ============================================================
    public static Dwg ColElev(Mong it, Dictionary<string, double> p, Res r)
    {
        // Heights run upward from the top of the floor slab at y=0. Each run from ColRuns is
        // stacked on the previous one. A run's H includes the beam depth h, so its clear height is
        // Htt = H - h.
        double S = G("sDet");
        var d = new Dwg(S);
        double b = p["b"], h = p["hd"], c = p["a"], dDai = p["dd"], dM = p["dM"], z0 = p["cotChan"];
        // xW is the floor stub reach on each side, at least 450 or 1.5b. ph is the floor
        // thickness, 0.3h clamped to 80..120: h=500 gives 150, clamped to 120.
        double xW = Math.Max(450, b * 1.5), ph = Math.Min(120, Math.Max(80, h * 0.3)), lap = BodyCalc.Lap(dM);
        var runs = BodyCalc.ColRuns(p);
        // multi is true when there are several runs or one run repeated over floors. It turns on
        // the rotated run labels further down.
        bool multi = runs.Count > 1 || runs[0].N > 1;
        // xMep is the centre x of the corner longitudinal bars: half width less cover, tie and
        // half a bar. For b=300, c=25, dd=8, dM=16 that is 150-25-8-8=109.
        double xMep = b / 2 - c - dDai - dM / 2, xNap = b / 2 + xW * 0.35;
        // xMep2 is the tie tag anchor just inside the face. xTieT is where the height chains
        // stand, left of the stubs. yTag, further out, is where the elevation texts go.
        double xMep2 = b / 2 - c - 2 * S, xTieT = -b / 2 - xW, yTag = xTieT - 24 * S;
        Bar dai = r.BarOf("st"); string idDai = "Ø" + I(dDai);
        // Elevation text for a run starting at z (mm) above the base elevation z0 (m). With n>1 it
        // gives a range up to the base of the last repeated floor, z0+(z+(n-1)hh)/1000: z=0,
        // hh=3300, n=3 spans z0 to z0+6.6.
        Func<double, double, int, string> cao = (z, hh, n) => Dwg.FmtElev(z0 + z / 1000) + (n > 1 ? " ÷ " + Dwg.FmtElev(z0 + (z + (n - 1) * hh) / 1000) : "");
        // The floor slab at the column base: stubs of width xW on both sides plus its underside at
        // -ph. The column below is stopped by a break 250 under the slab.
        d.L(-b / 2 - xW, 0, -b / 2, 0, "BT"); d.L(b / 2, 0, b / 2 + xW, 0, "BT");
        d.L(-b / 2 - xW, -ph, b / 2 + xW, -ph, "BT"); d.L(-b / 2 - xW, -ph, -b / 2 - xW, 0, "BT"); d.L(b / 2 + xW, -ph, b / 2 + xW, 0, "BT");
        d.L(-b / 2, -ph, -b / 2, -ph - 250, "BT"); d.L(b / 2, -ph, b / 2, -ph - 250, "BT"); d.Brk(-b / 2, b / 2, -ph - 250);
        // Nối so le: thanh phía phải dời lên một bước
        double shR = Tcvn.Stagger ? Tcvn.StaggerShift(lap) : 0; Func<int, double> shZ = s => s > 0 ? shR : 0;
        // Starter bars from the lower column come up from below the break to the lap length. The
        // right bar (s=1) is raised by shR when laps are staggered.
        foreach (int s in new[] { -1, 1 }) d.L(s * (xMep - dM), -ph - 250, s * (xMep - dM), lap + shZ(s), "THEP");
        // The lap is dimensioned on the left, and again at the raised position when staggering
        // applies.
        d.DimV(0, lap, -b / 2, -b / 2 - 6 * S); if (shR > 0) d.DimV(shR, shR + lap, -b / 2, -b / 2 - 6 * S);
        // y0 is the base of the current run. zTag ends up holding the last run's bar top, which
        // the extension after the loop uses.
        double y0 = 0, zTag = 0;
        for (int k = 0; k < runs.Count; k++)
        {
            var run = runs[k];
            // ColP gives the parameter set for this run. Tie positions and the end-zone length are
            // taken from it, not from p.
            var P = BodyCalc.ColP(p, run);
            double H = run.H, Htt = H - h;
            // z is the end-zone length. Ties up to z from either end are labelled with spacing s1;
            // those between are labelled with s2.
            double z = BodyCalc.ColZone(P);
            d.L(-b / 2, y0, -b / 2, y0 + Htt, "BT"); d.L(b / 2, y0, b / 2, y0 + Htt, "BT");
            // With a beam depth h, the beam or slab band from Htt to H is added across both stubs.
            // With h=0 the run has no band.
            if (h > 0)
            {
                d.L(-b / 2 - xW, y0 + H, b / 2 + xW, y0 + H, "BT"); d.L(-b / 2 - xW, y0 + Htt, -b / 2, y0 + Htt, "BT"); d.L(b / 2, y0 + Htt, b / 2 + xW, y0 + Htt, "BT");
                d.L(-b / 2 - xW, y0 + Htt, -b / 2 - xW, y0 + H, "BT"); d.L(b / 2 + xW, y0 + Htt, b / 2 + xW, y0 + H, "BT");
            }
            // Every second run moves its bars inward by one bar diameter, so the bars of
            // successive runs sit beside each other over the lap.
            double xJ = xMep - (k % 2 == 1 ? dM : 0);       // vị trí thanh dọc của khúc này
            // With a top run, zTag sits at cover below the top; otherwise it sits a lap length
            // above the run top.
            zTag = run.Top ? y0 + H - c : y0 + H + lap;      // đầu thanh: khúc trên cùng móc ngang, còn lại thò lên đoạn nối
            foreach (int ss in new[] { -1, 1 })
                if (run.Top) d.P(new List<double[]> { pt(ss * xJ, y0 + shZ(ss)), pt(ss * xJ, zTag), pt(ss * (xJ - 12 * dM), zTag) }, false, "THEP");
                else d.L(ss * xJ, y0 + shZ(ss), ss * xJ, zTag + shZ(ss), "THEP");
            // BodyCalc.ColTies(P) gives tie heights measured from the run base, so y0 is added to
            // each one.
            foreach (double yy in BodyCalc.ColTies(P))
                d.L(-b / 2 + c, y0 + yy, b / 2 - c, y0 + yy, "THEP");
            // Đai chia 3 vùng: dưới, giữa, trên
            var tD = BodyCalc.ColTies(P).Where(y => y <= z + 1).Select(y => y0 + y).ToList();
            var tG = BodyCalc.ColTies(P).Where(y => y > z + 1 && y < Htt - z - 1).Select(y => y0 + y).ToList();
            var tT = BodyCalc.ColTies(P).Where(y => y >= Htt - z - 1).Select(y => y0 + y).ToList();
            // Each zone tag points at its middle tie. The top zone uses the one just below the
            // middle, and never an index below 0.
            if (tD.Count > 0) d.StirrupTag(xMep2, tD, tD[tD.Count / 2], xNap, dai.Mk, idDai + "a" + I(p["s1"])); // đoạn dưới
            if (tG.Count > 0) d.StirrupTag(xMep2, tG, tG[tG.Count / 2], xNap, dai.Mk, idDai + "a" + I(p["s2"])); // đoạn giữa
            // The top zone reuses spacing s1, the same as the bottom zone.
            if (tT.Count > 0) d.StirrupTag(xMep2, tT, tT[Math.Max(0, tT.Count / 2 - 1)], xNap, dai.Mk, idDai + "a" + I(p["s1"])); // đoạn trên
            // Bar keys are "m" for the first run and "m1", "m2"… for later runs. A matching key
            // with an "s" suffix means the right-side bar has its own mark, so left and right get
            // separate tags at different heights.
            var bm = r.BarOf(k == 0 ? "m" : "m" + k); var bms = r.BarOf((k == 0 ? "m" : "m" + k) + "s");
            if (bms == null) d.BarsTag(new[] { -xJ, xJ }, y0 + z + (Htt - 2 * z) * .18, xNap, bm.Mk, bm.Lab);
            else { d.BarsTag(new[] { -xJ }, y0 + z + (Htt - 2 * z) * .18, xNap, bm.Mk, bm.Lab); d.BarsTag(new[] { xJ }, y0 + z + (Htt - 2 * z) * .34, xNap, bms.Mk, bms.Lab); }
            // Chain points: run base, both zone ends, clear top and run top. With h=0 the clear
            // top and the run top coincide.
            d.ChainV(Calc.Uniq(new[] { y0, y0 + z, y0 + Htt - z, y0 + Htt, y0 + H }), xTieT, xTieT - 8 * S);
            d.DimV(y0, y0 + H, xTieT, xTieT - 15 * S);
            // Runs that continue upward also get their projecting lap dimensioned, and the
            // staggered copy when shR>0.
            if (!run.Top) d.DimV(y0 + H, zTag, -b / 2, -b / 2 - 6 * S);
            if (!run.Top && shR > 0) d.DimV(y0 + H + shR, zTag + shR, -b / 2, -b / 2 - 6 * S);
            // Cao độ + nhãn khúc
            d.ElevText(yTag, y0, cao(run.Z0, H, run.N), -1);
            if (multi)
            {
                double tx = -b / 2 - xW * .6, ty = y0 + Htt * .42;   // nhãn khúc xoay 90°
                // The run label is rotated 90° and placed at 42% of the clear height, left of the
                // stubs.
                d.T(tx, ty, run.Lab.ToUpper(System.Globalization.CultureInfo.CurrentCulture), 3.5, 'c', 'b', 90, "TEXT", true);
                if (run.N > 1) d.T(tx - 4.5 * S, ty, "(" + run.N + " TẦNG GIỐNG NHAU)", 2.5, 'c', 'b', 90, "TEXT", false);
            }
            // Section mark 1-1 goes on the first run only, at 78% up its middle zone, with arrows
            // on both sides.
            if (k == 0) { double zF = z + (Htt - 2 * z) * .78; d.SecMark(-b / 2 - 2 * S, zF, -1, 0, "1", 0, 1); d.SecMark(b / 2 + 2 * S, zF, 1, 0, "1", 0, 1); }
            // Move the base up for the next run.
            y0 += H;
        }
        {
            // Cao độ đỉnh khúc trên cùng
            var last = runs[runs.Count - 1];
            // Top elevation of the highest run, repeated over its floor count the same way as the
            // base texts.
            d.ElevText(yTag, y0, cao(last.Z0 + last.H, last.H, last.N), -1);
            // Cột còn tiếp lên: vẽ thân cột tới đầu thép chờ
            if (!last.Top)
            {
                // The raised right bar reaches shR higher, so the column extension must end above
                // that bar top.
                zTag += shR;
                d.L(-b / 2, y0, -b / 2, zTag + 150, "BT");
                d.L(b / 2, y0, b / 2, zTag + 150, "BT");
                d.Brk(-b / 2, b / 2, zTag + 150);
            }
        }
        // The centreline runs from under the lower break to above whichever is higher, the bar top
        // or the column top.
        d.L(0, -ph - 250 - 4 * S, 0, Math.Max(zTag, y0) + 150 + 4 * S, "TRUC", "CENTER");
        d.DimH(-b / 2, b / 2, -ph - 250, -ph - 250 - 8 * S);
        // tong is the total floor count over all runs. The title adds it only when it exceeds one.
        int tong = runs.Sum(x => x.N);
        // The title shows the section size b x p["h"]. The h variable in this method holds
        // p["hd"], the beam depth.
        d.Title(0, -ph - 250 - 26 * S, "CỘT " + it.Name + " (" + I(b) + "x" + I(p["h"]) + ")" + (tong > 1 ? " - " + tong + " TẦNG" : ""));
        return d;
    }
    /// <summary>
    /// Longitudinal bar centres on the section perimeter. nB bars across each b face, both forced
    /// to at least 2.
    /// </summary>
    public static List<double[]> ColBars(Dictionary<string, double> p)
    {
        double c = p["a"], dDai = p["dd"], dM = p["dM"];
        // xh and yh are the bar-centre offsets from the section centre: half size less cover, tie
        // and half a bar.
        double xh = p["b"] / 2 - c - dDai - dM / 2, yh = p["h"] / 2 - c - dDai - dM / 2;
        int nB = Math.Max(2, (int)p["nB"]), nH = Math.Max(2, (int)p["nH"]);
        var bars = new List<double[]>();
        // The two rows parallel to b hold all nB bars each, corners included.
        foreach (double x in Calc.Range(-xh, xh, nB)) { bars.Add(pt(x, yh)); bars.Add(pt(x, -yh)); }
        // Along the h faces the first and last range values are dropped because they repeat the
        // corner bars. The total is 2nB + 2(nH-2): nB=3, nH=4 gives 10.
        foreach (double y in Calc.Range(-yh, yh, nH).Skip(1).Take(nH - 2)) { bars.Add(pt(-xh, y)); bars.Add(pt(xh, y)); }
        return bars;
    }
    public static Dwg ColSec(Mong it, Dictionary<string, double> p, Res r)
    {
        double S = G("sDet");
        var d = new Dwg(S);
        double b = p["b"], h = p["h"], c = p["a"], dDai = p["dd"], dM = p["dM"];
        // Concrete outline centred on the origin, with centrelines reaching 8S past each side.
        d.R(-b / 2, -h / 2, b / 2, h / 2, "BT");
        d.L(-b / 2 - 8 * S, 0, b / 2 + 8 * S, 0, "TRUC", "CENTER");
        d.L(0, -h / 2 - 8 * S, 0, h / 2 + 8 * S, "TRUC", "CENTER");
        // Closed tie at cover from each face, sized by the tie and main bar diameters.
        d.Hoop(-b / 2 + c, -h / 2 + c, b / 2 - c, h / 2 - c, dDai, dM);
        var bars = ColBars(p);
        foreach (var q in bars) d.Bar(q[0], q[1], dM);
        // Same clamped counts and bar offsets as ColBars, recomputed for the cross-tie positions.
        int nB = Math.Max(2, (int)p["nB"]), nH = Math.Max(2, (int)p["nH"]);
        double xh = b / 2 - c - dDai - dM / 2, yh = h / 2 - c - dDai - dM / 2;
        var cal = new List<Co>();
        var bl = r.BarOf("lh"); var bl2 = r.BarOf("lb");
        // An "lh" bar means cross ties at every interior b-direction bar position. "lb" does the
        // same for the interior h-direction positions.
        if (bl != null) foreach (double x in Calc.Range(-xh, xh, nB).Skip(1).Take(nB - 2)) d.L(x, -h / 2 + c, x, h / 2 - c, "THEP");
        if (bl2 != null) foreach (double y in Calc.Range(-yh, yh, nH).Skip(1).Take(nH - 2)) d.L(-b / 2 + c, y, b / 2 - c, y, "THEP");
        var bm = r.BarOf("m"); var bs = r.BarOf("st");
        // With the setting kcNhanCot on, the bottom row is labelled apart from the other bars,
        // giving two counts on one frame tag.
        if (G("kcNhanCot") > 0 && bars.Count > 1)
        {
            double ymx = bars.Max(q => q[1]), ymn = bars.Min(q => q[1]);
            // A bar counts as bottom row when it lies within 1 of the lowest y and at least 1
            // below the highest. A single row therefore counts none. Ten bars with nB=3 split as 7
            // + 3.
            int menDuoi = bars.Count(q => q[1] < ymn + 1 && q[1] <= ymx - 1);    // hàng thanh mép dưới
            d.FrameTag(bars, b / 2, h / 2, 3, bm.Mk, Calc.LabN(bars.Count - menDuoi, dM), menDuoi > 0 ? Calc.LabN(menDuoi, dM) : null);
        }
        else d.FrameTag(bars, b / 2, h / 2, 3, bm.Mk, bm.Lab, null);
        // Tie callout on the right inner face, a quarter of the height below the centre.
        cal.Add(new Co(b / 2 - c, -h / 4, bs.Mk, bs.Lab));
        // Cross-tie callouts point at the first interior bar position, index 1 of the range. They
        // are added only when such a position exists.
        if (bl != null && nB > 2) cal.Add(new Co(Calc.Range(-xh, xh, nB)[1], -h / 2 + c + (h - 2 * c) * .15, bl.Mk, bl.Lab + " (đai móc)"));
        if (bl2 != null && nH > 2) cal.Add(new Co(b / 2 - c - (b - 2 * c) * .3, Calc.Range(-yh, yh, nH)[1], bl2.Mk, bl2.Lab + " (đai móc)"));
        d.CalloutsNear(cal, y => b / 2, 6, 7.5);
        d.DimH(-b / 2, b / 2, -h / 2, -h / 2 - 10 * S);
        d.DimV(-h / 2, h / 2, -b / 2, -b / 2 - 10 * S);
        d.Title(0, -h / 2 - 26 * S, "1 - 1 (" + it.Name + ")");
        return d;
    }

    // Mặt bằng cột
    public static Dwg FootprintCot(Mong it)
    {
        // Plan symbol at layout scale: filled column rectangle with the name up and right of the
        // top-right corner.
        double L_ = G("sLay");
        var d = new Dwg(L_);
        double b = it.P["b"], h = it.P["h"];
        var fp = Dwg.Rect(-b / 2, -h / 2, b / 2, h / 2);
        d.P(fp, true, "COT");
        d.Hatch(fp, "SOLID", 1, 0, "COT");
        d.T(b / 2 + 1.2 * L_, h / 2 + 0.8 * L_, it.Name, 2.5, 'l', 'b', 0, "TEXT");
        return d;
    }
    /// <summary>
    /// L is the plan length for walls, lintels and canopies. Columns, slabs, stairs and tanks size
    /// themselves from p.
    /// </summary>
    public static Dwg Footprint(Mong it, double L)
    {
        var p = it.P;
        double L_ = G("sLay");
        var d = new Dwg(L_);
        switch (it.Type)
        {
            case "cot":
                // Column symbols come from FootprintCot, which makes its own Dwg.
                return FootprintCot(it);
            case "vach":
                double t = p["t"];
                var r1 = Dwg.Rect(-L / 2, -t / 2, L / 2, t / 2);
                d.P(r1, true, "COT");
                d.Hatch(r1, "SOLID", 1, 0, "COT");
                d.T(0, t / 2 + 1.2 * L_, it.Name, 2.5, 'c', 'b', 0, "TEXT");
                break;
            case "lanhto":
                // A lintel is shown dashed over its opening length plus bearing g on each side,
                // and p["b"] wide.
                double w = L + 2 * p["g"], hb = p["b"];
                d.R(-w / 2, -hb / 2, w / 2, hb / 2, "MB", "DASHED");
                d.T(0, hb / 2 + 1.2 * L_, it.Name, 2.5, 'c', 'b', 0, "TEXT");
                break;
            case "ovang":
                // The canopy sits below the origin line, y from -B to 0, with a diagonal.
                double hh = p["B"];
                d.R(-L / 2, -hh, L / 2, 0, "MB");
                d.L(-L / 2, -hh, L / 2, 0, "BT", "DASHED");
                d.T(0, -hh - 1.2 * L_, it.Name, 2.5, 'c', 't', 0, "TEXT");
                break;
            case "san":
                if (p["kieu"] == 2)
                {   // công xôn: một mép gối, hắt ra ngoài
                    // Cantilever slab: x extent from Ly and y extent from Lx, hanging from k, half
                    // the support width below the axis.
                    double hx = p["Ly"], hy = p["Lx"], bdc = p["bd"], k = -bdc / 2; // mép gối
                    d.R(-hx / 2, -hy, hx / 2, k, "MB");
                    // The label box widens with name length: max(10, 2.2·chars+4) layout units. A
                    // three-letter name gives 10.6.
                    double wL = Math.Max(10, 2.2 * it.Name.Length + 4) * L_, hL = 11 * L_;
                    double cy = (k - hy) / 2;                                      // giữa ô sàn
                    d.R(-wL / 2, cy - hL / 2, wL / 2, cy + hL / 2, "MB", null);   // khung nhãn
                    d.T(0, cy + 0.6 * L_, it.Name, 3.5, 'c', 'b', 0, "TEXT", true);
                    d.T(0, cy - 0.6 * L_, "h=" + I(p["t"]) + " CX", 2.5, 'c', 't', 0, "TEXT"); break;
                }
                // Two-way slab panel: outline about the origin, diagonals, a centred label box
                // with name and thickness.
                double Lx = p["Lx"], Ly = p["Ly"], bd = p["bd"];
                d.R(-Lx / 2, -Ly / 2, Lx / 2, Ly / 2, "MB");
                // Đường chéo ô sàn dừng ở khung nhãn
                double kw = Math.Max(10, 2.2 * it.Name.Length + 4) * L_, kh = 11 * L_;
                // fx and fy are the half spans from support centreline to support face, where the
                // diagonals start.
                double fx = Lx / 2 - bd / 2, fy = Ly / 2 - bd / 2;
                // cap is the fraction of the corner-to-centre distance at which diagonals stop,
                // chosen so they clear the label box plus one unit on at least one axis. For
                // example 600/2000=0.3 and 650/1300=0.5 give 0.5, ending the diagonals at (±1000,
                // ±650). A value of 1 leaves zero-length diagonals.
                double cap = Math.Min(1, Math.Max((kw / 2 + L_) / fx, (kh / 2 + L_) / fy));
                foreach (int i in new[] { -1, 1 }) foreach (int j in new[] { -1, 1 })
                        d.L(i * fx, j * fy, i * fx * cap, j * fy * cap, "BT", "DASHED");
                d.R(-kw / 2, -kh / 2, kw / 2, kh / 2, "MB");
                d.T(0, 0.6 * L_, it.Name, 3.5, 'c', 'b', 0, "TEXT", true);
                d.T(0, -0.6 * L_, "h=" + I(p["t"]), 2.5, 'c', 't', 0, "TEXT");
                break;
            case "thang":
                // A stair with its shop generator on uses that footprint. Otherwise the plan is
                // built into d without dimensions.
                if (StairShop.On(p)) return StairShop.Footprint(it);
                StairPlanDraw(d, p, it.Name, false); break;
            case "be":
                var g = BodyCalc.Tank(p);
                double gx = -g.Lo / 2, gy = -g.Bo / 2;
                d.R(gx, gy, -gx, -gy, "MB");
                // Cell outlines are dashed and offset by the wall thickness tw from the outer
                // corner, starting at X0[i] with width Cells[i].
                for (int i = 0; i < g.Cells.Count; i++) d.R(gx + g.tw + g.X0[i], gy + g.tw, gx + g.tw + g.X0[i] + g.Cells[i], -gy - g.tw, "MB", "DASHED");
                d.T(0, 0.6 * L_, it.Name, 3.5, 'c', 'b', 0, "TEXT", true);
                // The label gives the L x B x H values from BodyCalc.Tank.
                d.T(0, -0.6 * L_, Calc.I(g.L) + "x" + Calc.I(g.B) + "x" + Calc.I(g.H), 2.5, 'c', 't', 0, "TEXT");
                break;
        }
        return d;
    }
    // Khóa đai ngăn theo chiều dài ngăn (các ngăn cùng chiều dài dùng chung)
    static string HiKey(BodyCalc.TankG g, int i)
    {
        double h = Math.Round(g.Cells[i]);
        return "hi" + g.Cells.FindIndex(z => Math.Round(z) == h);
    }
    /// <summary>
    /// The first trimmer is 50 from the hole edge, and each further one adds max(50, 3dg). dg=12
    /// gives 50, 86, 122.
    /// </summary>
    static double GEdge(BodyCalc.TankG g, int j) { return 50 + j * Math.Max(50, 3 * g.dg); }   // khoảng cách thanh gia cường thứ j tới mép lỗ
    /// <summary>
    /// Picks the value closest to want. With an empty sequence it returns want itself.
    /// </summary>
    static double Near(IEnumerable<double> xs, double want)
    {
        return xs.OrderBy(x => Math.Abs(x - want)).DefaultIfEmpty(want).First();       // giá trị gần nhất
    }
    /// <summary>
    /// With S=1 and chain points 0, 200, 205, the 5 gap is under 7S, so 15S is returned; with no
    /// gap under 7S it is 7S.
    /// </summary>
    static double Row2(IList<double> ch, double S)       // xích có đoạn ngắn: đẩy dòng tổng xa hơn
    {
        var u = Calc.Uniq(ch);
        for (int i = 0; i + 1 < u.Length; i++) if (u[i + 1] - u[i] < 7 * S) return 15 * S;
        return 7 * S;
    }
    static void TagLeft(Dwg d, double tx, double ty, double xc, double y, Bar b)
    {
        // No bar under the key means no callout.
        if (b == null) return;
        d.Tick(tx, ty); d.L(tx, ty, xc, y, "KT"); d.Shelf(xc, y, b.Mk, b.Lab, false);      // ghi chú về phía trái
    }
    // Mặt cắt bể: đáy + tường + nắp, thép đáy, đai tường, thép nắp và gia cường quanh lỗ
    // alongL=true  : cắt theo L.
    // alongL=false : cắt theo B.
    public static Dwg TankSec(Mong it, Dictionary<string, double> p, Res r, bool alongL)
    {
        // Coordinates: x from the inner face of the first wall, y from the top of the base slab;
        // the cover sits from H up to H2.
        double S = G("sDet");
        var d = new Dwg(S);
        var g = BodyCalc.Tank(p);
        // e is the inner span along the cut. ymd is the layer under the base slab, tb below it. ng
        // is the trimmer count per hole side, at least 1.
        double a = g.a, e = alongL ? g.L : g.B, H2 = g.H + g.tc, ymd = p["tl"], ng = Math.Max(1, (int)p["ng"]);
        // xL and xR are the base slab ends, which project ext beyond the outer wall faces.
        double xL = -g.tw - g.ext, xR = e + g.tw + g.ext;
        // Các ngăn theo phương cắt: x1..x2 + biên lỗ nắp (null: không lỗ)
        var P1 = new List<double[]>(); var P2 = new List<double[]>(); var P3 = new List<int>();
        if (alongL)
            for (int i = 0; i < g.Cells.Count; i++) { P1.Add(new[] { g.X0[i], g.X0[i] + g.Cells[i] }); P2.Add(g.M > 0 ? new[] { g.Hx(i) - g.M / 2, g.Hx(i) + g.M / 2 } : null); P3.Add(i); }
        else { P1.Add(new[] { 0.0, g.B }); P2.Add(g.M > 0 ? new[] { g.B / 2 - g.M / 2, g.B / 2 + g.M / 2 } : null); P3.Add(0); }
        // The hatch covers the ground under the lower layer, 100 beyond the slab on both sides.
        d.HatchLot(xL - 100, -g.tb - ymd, xR + 100, -g.tb);
        // ----- Bê tông -----
        if (g.Rc)
        {
            // For Rc the concrete is one closed outline. It starts along the slab bottom and
            // climbs the right outer wall to the cover top.
            var bo = new List<double[]> { pt(xL, -g.tb), pt(xR, -g.tb), pt(xR, 0), pt(e + g.tw, 0), pt(e + g.tw, H2) };
            // The walk goes right to left, so each cell with a hole adds a notch down through the
            // hole and around the cell interior and the outline stays one loop.
            for (int j = P1.Count - 1; j >= 0; j--)                  // từ phải sang trái
                if (P2[j] != null) bo.AddRange(new[] { pt(P2[j][1], H2), pt(P2[j][1], g.H), pt(P1[j][1], g.H), pt(P1[j][1], 0), pt(P1[j][0], 0), pt(P1[j][0], g.H), pt(P2[j][0], g.H), pt(P2[j][0], H2) });
            bo.AddRange(new[] { pt(-g.tw, H2), pt(-g.tw, 0), pt(xL, 0) });
            d.P(bo, true, "BT");
            // Cells without a hole lie inside the outline, so their voids are added as separate
            // rectangles.
            for (int j = 0; j < P1.Count; j++) if (P2[j] == null) d.R(P1[j][0], 0, P1[j][1], g.H, "BT");
        }
        else
        {
            d.R(xL, -g.tb, xR, 0, "BT");                            // đáy
            // Wall strips as x pairs, built with pt: the left wall and the right wall, then every
            // gap between cells, which is a partition wall.
            var gp = new List<double[]> { pt(-g.tw, 0), pt(e, e + g.tw) };
            for (int i = 0; i + 1 < P1.Count; i++) gp.Add(new[] { P1[i][1], P1[i + 1][0] });
            foreach (var q in gp)
            {
                var seg = Dwg.Rect(q[0], 0, q[1], g.H);
                d.P(seg, true, "BT"); d.Hatch(seg, "ANSI31", 0.6, 0, "HATCH");
            }
            // Nắp: ngắt tại các lỗ
            double xp0 = -g.tw;
            // Holes are sorted by their start, so the cover pieces run left to right and xp0 steps
            // past each hole.
            foreach (var q in P2.Where(h => h != null).OrderBy(h => h[0]))
            {
                d.R(xp0, g.H, q[0], H2, "BT");
                xp0 = q[1];
            }
            d.R(xp0, g.H, e + g.tw, H2, "BT");
        }
        // ----- Thép đáy -----
        var b1x = r.BarOf(alongL ? "1x" : "1y");
        var b1y = r.BarOf(alongL ? "1y" : "1x");
        var b2x = r.BarOf(alongL ? "2x" : "2y");
        var b2y = r.BarOf(alongL ? "2y" : "2x");
        // Level pairs swap the same way: y1 and y2 are the along-cut bar levels, y1p and y2p the
        // dot levels.
        double y1 = alongL ? g.yB1x : g.yB1y, y1p = alongL ? g.yB1y : g.yB1x;
        double y2 = alongL ? g.yB2x : g.yB2y, y2p = alongL ? g.yB2y : g.yB2x;
        // bh is the hook leg. Lower-layer bars bend up by it and upper-layer bars bend down by it
        // at both slab ends.
        double bh = g.tb - 2 * a;
        double xA = xL + a, xB = xR - a;
        // off pulls the upper layer's hooks and both dot runs inward, so the lines and dots don't
        // land on each other.
        double off = .8 * S;
        d.P(new List<double[]> { pt(xA, y1 + bh), pt(xA, y1), pt(xB, y1), pt(xB, y1 + bh) }, false, "THEP");
        d.P(new List<double[]> { pt(xA + off, y2 - bh), pt(xA + off, y2), pt(xB - off, y2), pt(xB - off, y2 - bh) }, false, "THEP");
        // Dots are spaced by Calc.Cnt over the full bar length at spacing s1 (s2 for the upper
        // layer) and kept inside the hooks.
        var xs1 = Calc.Range(xA + off, xB - off, Calc.Cnt(xB - xA, p["s1"])).ToList();
        foreach (var x in xs1) d.Bar(x, y1p, g.d1);
        var xs2 = Calc.Range(xA + 2 * off, xB - 2 * off, Calc.Cnt(xB - xA, p["s2"])).ToList();
        foreach (var x in xs2) d.Bar(x, y2p, g.d2);
        // ----- Đai tường, bước s4 -----
        var hs = Calc.Range(50, g.H - 50, Calc.Cnt(g.H - 100, p["s4"])).ToList();
        // These keep the first outer and the first inner bar positions for the left-side tags.
        // They stay 0 when the tank is not Rc.
        double xVo = 0, xHo = 0, xVi = 0, xHi = 0;
        if (g.Rc)
        {
            foreach (int s in new[] { -1, 1 })                      // mặt ngoài tường hai bên
            {
                // The outer vertical bar is eV in from the outer face. Its foot turns inward (dir
                // = -s) by lf at yFo. When lt is at least 1, a top leg of lt turns inward at yTop.
                double vx = s < 0 ? -g.tw + g.eV : e + g.tw - g.eV, xt = s < 0 ? -g.tw + g.eH : e + g.tw - g.eH, dir = -s;
                var hook = new List<double[]> { pt(vx + dir * g.lf, g.yFo), pt(vx, g.yFo), pt(vx, g.yTop) };
                if (g.lt >= 1) hook.Add(pt(vx + dir * g.lt, g.yTop));
                d.P(hook, false, "THEP"); foreach (var yh in hs) d.Bar(xt, yh, g.d4);
                if (s < 0) { xVo = vx; xHo = xt; }
            }
            for (int i = 0; i < P1.Count; i++)                     // mặt trong từng ngăn
                foreach (int s in new[] { 1, -1 })
                {
                    // Inner vertical bars sit eV inside the wall that bounds each cell, with the
                    // foot turned into the cell by lf at yFi. s=1 is the cell's left face.
                    double x0 = s > 0 ? P1[i][0] : P1[i][1], vx = x0 - s * g.eV, xt = x0 - s * g.eH;
                    d.P(new List<double[]> { pt(vx + s * g.lf, g.yFi), pt(vx, g.yFi), pt(vx, g.yTop) }, false, "THEP");
                    foreach (var yh in hs) d.Bar(xt, yh, g.d4);
                    // The left face of the first cell is the one tagged on the left of the
                    // section.
                    if (i == 0 && s > 0) { xVi = vx; xHi = xt; }
                }
        }
        // ----- Thép nắp + gia cường quanh lỗ -----
        var b1 = r.BarOf(alongL ? "cx" : "cy");
        var b2 = r.BarOf(alongL ? "cy" : "cx");
        var b3 = r.BarOf(alongL ? "tx" : "ty");
        var b4 = r.BarOf(alongL ? "ty" : "tx");
        var b5 = r.BarOf("g");
        double y3 = alongL ? g.yC1x : g.yC1y, y3p = alongL ? g.yC1y : g.yC1x;
        double y4 = alongL ? g.yC2x : g.yC2y, y4p = alongL ? g.yC2y : g.yC2x;
        // Cover bars run between the outer wall faces less cover a.
        double xW0 = -g.tw + a, xW1 = e + g.tw - a;
        var holes = P2.Where(h => h != null).OrderBy(h => h[0]).ToList();
        var segs = new List<double[]>();                            // các đoạn nắp giữa các lỗ
        double z0s = xW0;
        // Cover bars stop a short of each hole. A hole spanning 800..1400 with a=25 splits them
        // into pieces ending at 775 and resuming at 1425.
        foreach (var h in holes) { segs.Add(new[] { z0s, h[0] - a }); z0s = h[1] + a; }
        segs.Add(new[] { z0s, xW1 });
        // A dot is dropped when it falls within a+1 of a hole, matching the gap in the cover bars.
        Func<double, bool> inHole = x => holes.Any(h => x > h[0] - a - 1 && x < h[1] + a + 1);
        foreach (var q in segs) d.L(q[0], y3, q[1], y3, "THEP");
        var xs3 = Calc.Range(xW0 + off, xW1 - off, Calc.Cnt(xW1 - xW0, p["s5"])).Where(x => !inHole(x)).ToList();
        foreach (var x in xs3) d.Bar(x, y3p, g.d5);
        var xs4 = new List<double>();
        // Top is true for a second cover layer, spaced by s6 and broken at the holes the same way.
        if (g.Top)
        {
            foreach (var q in segs) d.L(q[0], y4, q[1], y4, "THEP");
            xs4 = Calc.Range(xW0 + off, xW1 - off, Calc.Cnt(xW1 - xW0, p["s6"])).Where(x => !inHole(x)).ToList();
            foreach (var x in xs4) d.Bar(x, y4p, g.d6);
        }
        var xs5 = new List<double>();                               // thanh gia cường mỗi cạnh lỗ
        // Trimmer bars rest on the perpendicular cover bars, so their centre is half a cover bar
        // plus half a trimmer above y3p.
        double zA = y3p + g.d5 / 2 + g.dg / 2;
        if (b5 != null) foreach (var h in holes)
                for (int k = 0; k < ng; k++) { xs5.Add(h[0] - GEdge(g, k)); xs5.Add(h[1] + GEdge(g, k)); }
        foreach (var x in xs5) d.Bar(x, zA, g.dg);
        // Ghi chú: điểm trỏ kéo về đoạn nắp gần nhất
        double span = xW1 - xW0;
        // snap moves a callout x onto the nearest cover piece and keeps it off inside that piece's
        // ends, so it never points into a hole.
        Func<double, double> snap = x =>
        {
            var sg = segs.OrderBy(q => x < q[0] ? q[0] - x : x > q[1] ? x - q[1] : 0).First();
            return Math.Max(sg[0] + off, Math.Min(sg[1] - off, x));
        };
        // The top callout row sits 10S above the cover. Optional bars join it only when their key
        // exists and they have dots.
        var calTop = new List<Co> { new Co(snap(xW0 + span * .1), y3, b1.Mk, b1.Lab) };
        if (xs3.Count > 0) calTop.Add(Co.Group(xs3.Select(x => pt(x, y3p)).ToList(), b2.Mk, b2.Lab));
        if (xs5.Count > 0) calTop.Add(Co.Group(xs5.Select(x => pt(x, zA)).ToList(), b5.Mk, b5.Lab + " mỗi cạnh lỗ"));
        if (b3 != null) calTop.Add(new Co(snap(xW0 + span * .62), y4, b3.Mk, b3.Lab));
        if (b4 != null && xs4.Count > 0) calTop.Add(Co.Group(xs4.Select(x => pt(x, y4p)).ToList(), b4.Mk, b4.Lab));
        d.TagRow(calTop, H2 + 10 * S);
        // Bottom callouts point at 16% and 56% of the slab length for the two along-cut bars, with
        // grouped callouts for the dots.
        var calBot = new List<Co> { new Co(xA + (xB - xA) * .16, y1, b1x.Mk, b1x.Lab), Co.Group(xs1.Select(x => pt(x, y1p)).ToList(), b1y.Mk, b1y.Lab),
            new Co(xA + (xB - xA) * .56, y2, b2x.Mk, b2x.Lab), Co.Group(xs2.Select(x => pt(x, y2p)).ToList(), b2y.Mk, b2y.Lab) };
        double yRow = -g.tb - ymd - 10 * S;
        d.TagRow(calBot, yRow);
        // Đai tường: ghi chú về phía trái mặt cắt
        double xTag = xL - 100 - 6 * S;
        if (g.Rc)
        {
            // Wall tags step down from 82% of H in steps dy of at least 8S. Horizontal-bar tags
            // point at the bar height nearest each step.
            double dy = Math.Max(g.H * .17, 8 * S), yHi = g.H * .82;
            TagLeft(d, xVo, yHi, xTag, yHi, r.BarOf("vo"));
            double hG = Near(hs, yHi - dy); TagLeft(d, xHo, hG, xTag, yHi - dy, r.BarOf("ho"));
            TagLeft(d, xVi, yHi - 2 * dy, xTag, yHi - 2 * dy, r.BarOf("vi"));
            double h2 = Near(hs, yHi - 3 * dy);
            // The first inner horizontal tag uses the hi key of the first listed cell.
            TagLeft(d, xHi, h2, xTag, yHi - 3 * dy, r.BarOf(HiKey(g, P3[0])));
            // Cut along L, a later cell is tagged only when its key differs from cell 0 and, from
            // the third cell on, from the cell just before it. A run of equal neighbours is tagged
            // once.
            if (alongL) for (int i = 1; i < P1.Count; i++) { string ki = HiKey(g, i); if (ki != HiKey(g, 0) && !(i > 1 && ki == HiKey(g, i - 1))) { var bi = r.BarOf(ki); d.Tag(P1[i][0] - g.eH, Near(hs, g.H * .3), P1[i][0] + 3 * S, g.H * .3 + 5 * S, bi.Mk, bi.Lab); } }
            // Section mark 3-3 sits low in the wall, at min(0.12H, 150), on both sides of the cut
            // along L.
            if (alongL) { double tie0 = Math.Min(g.H * .12, 150); d.SecMark(xL - 100 - 1.5 * S, tie0, -1, 0, "3", 0, 1); d.SecMark(xR + 100 + 1.5 * S, tie0, 1, 0, "3", 0, 1); }
        }
        // ----- Xích ngang + dọc -----
        var xich = new List<double> { xL, -g.tw };
        foreach (var q in P1) { xich.Add(q[0]); xich.Add(q[1]); }
        xich.Add(e + g.tw); xich.Add(xR);
        double c1 = yRow - 14 * S, r1 = Row2(xich, S);
        d.ChainH(Calc.Uniq(xich), -g.tb - ymd, c1);
        d.DimH(xL, xR, -g.tb - ymd, c1 - r1);
        double cv = xR + 100 + 10 * S;
        // Vertical chain: layer bottom, slab bottom, slab top, wall top and cover top.
        d.ChainV(Calc.Uniq(new[] { -g.tb - ymd, -g.tb, 0, g.H, H2 }), xR + 100, cv);
        // ----- Cao độ -----
        double xE = cv + 12 * S, cot = p["cotNap"];
        d.Elev(xE, H2, cot, 1);
        d.Elev(xE, 0, cot - H2 / 1000.0, 1);
        d.Elev(xE, -g.tb - ymd, cot - (H2 + g.tb + ymd) / 1000.0, 1);
        d.Title(e / 2, c1 - r1 - 15 * S, (alongL ? "1 - 1" : "2 - 2") + " (" + it.Name + ")");
        return d;
    }
    // Mặt cắt ngang tường bể: đai đứng theo chu vi tường ngoài và từng ngăn
    public static Dwg TankWallPlan(Mong it, Dictionary<string, double> p, Res r)
    {
        double S = G("sDet"); var d = new Dwg(S); var g = BodyCalc.Tank(p);
        // yC is the level of the outer ring's bottom bar row, eV in from the outer face.
        double s3 = p["s3"]; double yC = -g.tw + g.eV;
        d.R(-g.tw, -g.tw, g.L + g.tw, g.B + g.tw, "BT");
        for (int i = 0; i < g.Cells.Count; i++) d.R(g.X0[i], 0, g.X0[i] + g.Cells[i], g.B, "BT");
        // Horizontal bars lie as rings eH inside the outer faces and eH inside the walls around
        // each cell.
        d.R(-g.tw + g.eH, -g.tw + g.eH, g.L + g.tw - g.eH, g.B + g.tw - g.eH, "THEP");
        for (int i = 0; i < g.Cells.Count; i++) d.R(g.X0[i] - g.eH, -g.eH, g.X0[i] + g.Cells[i] + g.eH, g.B + g.eH, "THEP");
        // spread puts d3 bars at spacing s3 along the bottom and top edges of a ring. On the two
        // sides it leaves out the first and last positions, which the edge rows already hold. It
        // returns the edge x positions for tagging.
        Func<double, double, double, double, List<double>> spread = (x0, y0, x1, y1) =>
        {
            var xs = Calc.Range(x0, x1, Calc.Cnt(x1 - x0, s3)).ToList(); foreach (var x in xs) { d.Bar(x, y0, g.d3); d.Bar(x, y1, g.d3); }
            var ps = Calc.Range(y0, y1, Calc.Cnt(y1 - y0, s3)).ToList();       // hai cạnh đứng: bỏ điểm góc
            for (int i = 1; i + 1 < ps.Count; i++) { d.Bar(x0, ps[i], g.d3); d.Bar(x1, ps[i], g.d3); }
            return xs;
        };
        var xC = spread(-g.tw + g.eV, yC, g.L + g.tw - g.eV, g.B + g.tw - g.eV);
        var xO = new List<List<double>>();
        // Every cell has its own ring, eV inside its walls.
        for (int i = 0; i < g.Cells.Count; i++) xO.Add(spread(g.X0[i] - g.eV, -g.eV, g.X0[i] + g.Cells[i] + g.eV, g.B + g.eV));
        var vo = r.BarOf("vo"); var vi = r.BarOf("vi"); var ho = r.BarOf("ho");
        var cal = new List<Co> { Co.Group(xC.Select(x => pt(x, g.B + g.tw - g.eV)).ToList(), vo.Mk, vo.Lab),
      new Co(g.L * .2, g.B + g.tw - g.eH, ho.Mk, ho.Lab),
      Co.Group(xO[0].Select(x => pt(x, g.B + g.eV)).ToList(), vi.Mk, vi.Lab) };
        var ng1 = new HashSet<string>();
        // Cells that share a hi key are tagged once. The first cell's tag sits at 80% of its
        // length, later ones at 40%.
        for (int i = 0; i < g.Cells.Count; i++) { string k = HiKey(g, i); if (ng1.Add(k)) { var b = r.BarOf(k); cal.Add(new Co(g.X0[i] + g.Cells[i] * (i == 0 ? .8 : .4), g.B + g.eH, b.Mk, b.Lab)); } }   // mỗi loại đai ngăn ghi một lần
        d.TagRow(cal, g.B + g.tw + 10 * S);
        // The chain runs across the outer faces and every cell face. Row2 sets the gap to the
        // overall dimension.
        var ch = new List<double> { -g.tw }; for (int i = 0; i < g.Cells.Count; i++) { ch.Add(g.X0[i]); ch.Add(g.X0[i] + g.Cells[i]); } ch.Add(g.L + g.tw);
        var c1 = -g.tw - 10 * S; double r1 = Row2(ch, S); d.ChainH(Calc.Uniq(ch), -g.tw, c1);
        d.DimH(-g.tw, g.L + g.tw, -g.tw, c1 - r1);
        var cv = g.L + g.tw + 10 * S;
        d.ChainV(new[] { -g.tw, 0, g.B, g.B + g.tw }, g.L + g.tw, cv); d.DimV(-g.tw, g.B + g.tw, g.L + g.tw, cv + 7 * S);
        d.Title(g.L / 2, c1 - r1 - 15 * S, "3 - 3 (" + it.Name + ")");
        return d;
    }
    // Mặt bằng thép nắp (cover) hoặc đáy bể
    public static Dwg TankPlan(Mong it, Dictionary<string, double> p, Res r, bool cover)
    {
        double S = G("sDet");
        var d = new Dwg(S);
        var g = BodyCalc.Tank(p);
        // dr is the hook leg shown at upper-layer bar ends.
        double a = g.a, dr = 2.2 * S;
        int ng = Math.Max(1, (int)p["ng"]);
        // The base plan shows the slab out to its projection ext beyond the walls. The cover plan
        // stops at the outer wall faces.
        double exT = cover ? g.tw : g.tw + g.ext;                              // đáy nhô ra ngoài tường
        double xA = -exT, xB = g.L + exT, yA = -exT, yB = g.B + exT;
        d.R(xA, yA, xB, yB, "BT");
        if (!cover) d.R(-g.tw, -g.tw, g.L + g.tw, g.B + g.tw, "BT", "DASHED");
        for (int i = 0; i < g.Cells.Count; i++) d.R(g.X0[i], 0, g.X0[i] + g.Cells[i], g.B, "BT", "DASHED");
        var holes = new List<double[]>();
        // A cover with M>0 has one square hole per cell, centred at Hx(i) and mid-width B/2.
        if (cover && g.M > 0) for (int i = 0; i < g.Cells.Count; i++) holes.Add(new[] { g.Hx(i) - g.M / 2, g.B / 2 - g.M / 2, g.Hx(i) + g.M / 2, g.B / 2 + g.M / 2 });
        foreach (var q in holes)
        {
            // Each hole is a rectangle with both diagonals.
            d.R(q[0], q[1], q[2], q[3], "BT"); d.L(q[0], q[1], q[2], q[3], "BT");   // X trong ô lỗ
            d.L(q[0], q[3], q[2], q[1], "BT");
        }
        var bg = r.BarOf("g");
        // Around each hole, ng trimmer rings at the GEdge offsets. Each bar extends lg past the
        // hole edges, clamped to the slab edges less cover.
        if (cover && bg != null) foreach (var q in holes) for (int k = 0; k < ng; k++)
                {
                    double gp = GEdge(g, k), yg = q[1] - gp, yw = q[3] + gp, xg = q[0] - gp, xw = q[2] + gp;
                    double lx = Math.Max(xA + a, q[0] - g.lg), hx = Math.Min(xB - a, q[2] + g.lg), yn = Math.Max(yA + a, q[1] - g.lg), yx = Math.Min(yB - a, q[3] + g.lg);
                    d.L(lx, yg, hx, yg, "THEPMB"); d.L(lx, yw, hx, yw, "THEPMB");
                    d.L(xg, yn, xg, yx, "THEPMB"); d.L(xw, yn, xw, yx, "THEPMB");
                }
        // The same plan serves the cover ("cx" … "ty") and the base ("1x" … "2y") bar sets.
        var b1x = r.BarOf(cover ? "cx" : "1x"); var b1y = r.BarOf(cover ? "cy" : "1y");
        var b2x = r.BarOf(cover ? "tx" : "2x"); var b2y = r.BarOf(cover ? "ty" : "2y");
        // lap is the offset of the outermost trimmer, so the representative bars are kept clear of
        // the trimmers.
        double lap = holes.Count > 0 ? GEdge(g, ng - 1) : 0;                // thanh gia cường ngoài cùng
        // The bottom X bar goes midway between y=0 and the outermost trimmer below the first hole.
        // For B=2000, M=600 and lap=86: (700-86)/2 = 307, so yC = 1693. Without holes it is a
        // quarter of B.
        double yM = holes.Count > 0 ? (holes[0][1] - lap) / 2 : g.B * .25;  // thanh đại diện lớp dưới theo X
        double yC = g.B - yM;                                               // thanh đại diện lớp trên theo X
        double xE = holes.Count > 0 ? (holes[0][0] - lap) / 2 : g.L * .15;  // thanh đại diện lớp dưới theo Y
        // The mirror of xE: midway between the outermost trimmer right of the last hole and x=L,
        // or 85% of L without holes.
        double xV = holes.Count > 0 ? g.L - (g.L - holes[holes.Count - 1][2] - lap) / 2 : g.L * .85;
        double x0 = xA + a, x1 = xB - a, y0 = yA + a, y1 = yB - a;
        d.L(x0, yM, x1, yM, "THEPMB");
        d.L(xE, y0, xE, y1, "THEPMB");
        // Upper-layer lines appear only when the "tx"/"2x" key exists, with short legs of dr at
        // both ends.
        if (b2x != null)
        {
            d.L(x0, yC, x1, yC, "THEPMB");
            d.L(x0, yC, x0, yC - dr, "THEPMB");
            d.L(x1, yC, x1, yC - dr, "THEPMB");
            d.L(xV, y0, xV, y1, "THEPMB");
            d.L(xV, y0, xV - dr, y0, "THEPMB");
            d.L(xV, y1, xV - dr, y1, "THEPMB");
        }
        double xMid = (xE + (b2x != null ? xV : x1)) / 2;
        // The bottom X tag leans up when holes exist and down otherwise, to keep it away from the
        // hole trimmers.
        d.Tag(xE + (xMid - xE) * .35, yM, xE + (xMid - xE) * .35 + 3 * S, yM - (holes.Count > 0 ? 5 : -6) * S, b1x.Mk, b1x.Lab);
        if (holes.Count > 0 && bg != null)
        {
            var h0 = holes[0];
            double tx = h0[2] + lap, ty = (yM + h0[1] - lap) / 2;
            d.Tag(tx, ty, tx + 3 * S, ty - 1.5 * S, bg.Mk, bg.Lab + " mỗi cạnh lỗ");
        }
        d.Tag(xE, y0 + (yM - y0) * .45, xE + 3 * S, y0 + (yM - y0) * .45 - 7 * S, b1y.Mk, b1y.Lab);
        if (b2x != null)
        {
            d.Tag(xE + (xMid - xE) * .7, yC, xE + (xMid - xE) * .7 + 3 * S, yC + (holes.Count > 0 ? 5 : -7) * S, b2x.Mk, b2x.Lab);
            d.Tag(xV, yC + (y1 - yC) * .5, xV + 3 * S, yC + (y1 - yC) * .5 + 5 * S, b2y.Mk, b2y.Lab);
        }
        // Xích
        var ch = new List<double> { xA, -g.tw };
        // With holes, the cover chain follows hole edges; otherwise it follows cell faces.
        if (cover && holes.Count > 0) foreach (var q in holes) { ch.Add(q[0]); ch.Add(q[2]); }   // nắp: xích theo lỗ
        else for (int i = 0; i < g.Cells.Count; i++) { ch.Add(g.X0[i]); ch.Add(g.X0[i] + g.Cells[i]); }   // đáy: xích theo ngăn
        ch.Add(g.L + g.tw); ch.Add(xB);
        var c1 = yA - 12 * S; double r1 = Row2(ch, S); d.ChainH(Calc.Uniq(ch), yA, c1);
        d.DimH(xA, xB, yA, c1 - r1);
        var cp = new List<double> { yA, -g.tw };
        // Vertically, the first hole's y edges are used when the cover has holes, else the inner
        // faces 0 and B.
        if (cover && holes.Count > 0) { cp.Add(holes[0][1]); cp.Add(holes[0][3]); } else { cp.Add(0); cp.Add(g.B); }
        cp.Add(g.B + g.tw); cp.Add(yB);
        var d1 = xB + 12 * S; d.ChainV(Calc.Uniq(cp), xB, d1);
        d.DimV(yA, yB, xB, d1 + Row2(cp, S));
        // Section 1 crosses at mid-width; section 2 crosses through the first hole centre Hx(0).
        d.SecMark(xA - 1.5 * S, g.B / 2, -1, 0, "1", 0, 1); d.SecMark(xB + 1.5 * S, g.B / 2, 1, 0, "1", 0, 1);
        d.SecMark(g.Hx(0), yA - 1.5 * S, 0, -1, "2", 1, 0); d.SecMark(g.Hx(0), yB + 1.5 * S, 0, 1, "2", 1, 0);
        d.Title(g.L / 2, c1 - r1 - 15 * S, (cover ? "MẶT BẰNG THÉP NẮP BỂ " : "MẶT BẰNG THÉP ĐÁY BỂ ") + it.Name + " (dày " + I(cover ? g.tc : g.tb) + ")");
        return d;
    }

    // Mặt bằng thép sàn: lớp dưới hai phương + mũ trên gối, hoặc lưới 2 lớp
    public static Dwg SlabPlan(Mong it, Dictionary<string, double> p, Res r)
    {
        double S = G("sDet");
        var d = new Dwg(S);
        double Lx = p["Lx"], Ly = p["Ly"], bd = p["bd"], a = p["a"];
        // Clear spans are the axis spans less one support width.
        double hx = Lx - bd, hy = Ly - bd;                      // nhịp thông thủy
        // Support half width, used in both directions, since both come from bd.
        double ax = bd / 2, ay = bd / 2;                        // nửa bề rộng gối
        d.R(-ax, -ay, Lx + ax, Ly + ay, "BT", "DASHED");
        d.R(ax, ay, Lx - ax, Ly - ay, "BT", "DASHED");
        // The axis lines start 24S outside the outer support face, with the bubbles beyond.
        double sox = -ax - 24 * S;                              // đầu trục phía ngoài
        foreach (double ox in new[] { 0.0, Lx })
            d.L(ox, sox, ox, Ly + ay + 6 * S, "TRUC", "CENTER");
        foreach (double oy in new[] { 0.0, Ly })
            d.L(sox, oy, Lx + ax + 6 * S, oy, "TRUC", "CENTER");
        d.AxisBubble(0, sox - d.BubR, "1"); d.AxisBubble(Lx, sox - d.BubR, "2");
        d.AxisBubble(sox - d.BubR, 0, "A"); d.AxisBubble(sox - d.BubR, Ly, "B");
        var b1 = r.BarOf("x"); var b2 = r.BarOf("y");           // lớp dưới song song Ox, Oy
        var b3 = r.BarOf("mx"); var b4 = r.BarOf("my");         // mũ song song Ox, Oy
        var b1x = r.BarOf("px"); var b1y = r.BarOf("py");       // thép phân bố dưới mũ
        // Bottom bars extend into the supports by the anchorage BodyCalc.SlabAnchor gives for
        // their diameter.
        double dd1 = BodyCalc.SlabAnchor(p, p["d1"]), dd2 = BodyCalc.SlabAnchor(p, p["d2"]);
        // Top cap lengths past the support face are kM times CapBase for each direction. kM 0.25
        // on a base of 3600 gives 900.
        double mx = p["kM"] * BodyCalc.CapBase(p, true), my = p["kM"] * BodyCalc.CapBase(p, false);
        double hook = 2.2 * S;
        // Lớp dưới: thanh neo vào gối
        double yN = ay + hy * .42, y2 = ax + hx * .62;
        d.L(ax - dd1, yN, Lx - ax + dd1, yN, "THEPMB");
        d.L(y2, ax - dd2, y2, Ly - ax + dd2, "THEPMB");
        // TwoLayer chooses a full top mesh instead of caps over the supports.
        bool two = BodyCalc.TwoLayer(p);
        if (two)   // lưới 2 lớp: lớp trên chạy suốt, bẻ móc hai đầu
        {
            var b0x = r.BarOf("tx"); var b0y = r.BarOf("ty");   // lớp trên song song Ox, Oy
            double yU = ay + hy * .7, xU = ax + hx * .25;
            // Top bars run from outer support edge to outer support edge less cover, with
            // down-hook legs at both ends.
            d.L(-ax + a, yU, Lx + ax - a, yU, "THEPMB", "DASHED");
            d.L(-ax + a, yU, -ax + a, yU - hook, "THEPMB"); d.L(Lx + ax - a, yU, Lx + ax - a, yU - hook, "THEPMB");
            d.L(xU, -ax + a, xU, Ly + ax - a, "THEPMB", "DASHED");
            d.L(xU, -ax + a, xU + hook, -ax + a, "THEPMB"); d.L(xU, Ly + ax - a, xU + hook, Ly + ax - a, "THEPMB");
            d.Tag(ax + hx * .3, yN, ax + hx * .3 + 4 * S, yN + 7 * S, b1.Mk, b1.Lab);
            d.Tag(y2, ax + hy * .22, y2 + 4 * S, ax + hy * .22 + 7 * S, b2.Mk, b2.Lab);
            d.Tag(ax + hx * .55, yU, ax + hx * .55 + 4 * S, yU + 7 * S, b0x.Mk, b0x.Lab);
            d.Tag(xU, ax + hy * .55, xU + 5 * S, ax + hy * .55 + 7 * S, b0y.Mk, b0y.Lab);
        }
        else        // 1 lớp + mũ trên gối
        {
            // Caps in x sit at 70% of the clear span in y. Caps in y sit at 25% across x.
            double y3 = ax + hy * .7, ya = ax + hx * .25;
            foreach (int s in new[] { 0, 1 })   // mũ hai gối mỗi phương
            {
                // Each cap runs from the outer support edge less cover to mx past the inner
                // support face, with legs at both ends.
                double sq = s == 0 ? -ax + a : Lx + ax - a, nq = s == 0 ? ax + mx : Lx - ax - mx;
                d.L(sq, y3, nq, y3, "THEPMB"); d.L(sq, y3, sq, y3 - hook, "THEPMB"); d.L(nq, y3, nq, y3 - hook, "THEPMB");
                double sy = s == 0 ? -ax + a : Ly + ax - a, ny = s == 0 ? ax + my : Ly - ax - my;
                d.L(ya, sy, ya, ny, "THEPMB"); d.L(ya, sy, ya + hook, sy, "THEPMB"); d.L(ya, ny, ya + hook, ny, "THEPMB");
            }
            // Thép phân bố dưới mũ
            double xp = ax + mx * .55, yp = ax + my * .55;
            d.L(xp, ax, xp, Ly - ax, "THEPMB", "DASHED");
            d.L(Lx - xp, ax, Lx - xp, Ly - ax, "THEPMB", "DASHED");
            d.L(ax, yp, Lx - ax, yp, "THEPMB", "DASHED");
            d.L(ax, Ly - yp, Lx - ax, Ly - yp, "THEPMB", "DASHED");
            d.Tag(ax + hx * .3, yN, ax + hx * .3 + 4 * S, yN + 7 * S, b1.Mk, b1.Lab);
            d.Tag(y2, ax + hy * .22, y2 + 4 * S, ax + hy * .22 + 7 * S, b2.Mk, b2.Lab);
            d.Tag(ax + mx * .5, y3, ax + mx * .5 + 4 * S, y3 + 7 * S, b3.Mk, b3.Lab);
            d.Tag(ya, Ly - ax - my * .5, ya + 5 * S, Ly - ax - my * .5 - 7 * S, b4.Mk, b4.Lab);
            d.Tag(xp, ax + hy * .12, xp + 5 * S, ax + hy * .12 + 6 * S, b1x.Mk, b1x.Lab);
            d.Tag(Lx - ax - hx * .12, Ly - yp, Lx - ax - hx * .12 - 20 * S, Ly - yp - 7 * S, b1y.Mk, b1y.Lab);
        }
        // Xích: qua mép gối (+ đầu mũ khi 1 lớp)
        var chx = two ? new[] { -ax, ax, Lx - ax, Lx + ax } : new[] { -ax, ax, ax + mx, Lx - ax - mx, Lx - ax, Lx + ax };
        double oy1 = -ax - 8 * S; d.ChainH(chx, -ax, oy1); d.DimH(0, Lx, -ax, oy1 - 7 * S);
        var chy = two ? new[] { -ay, ay, Ly - ay, Ly + ay } : new[] { -ay, ay, ay + my, Ly - ay - my, Ly - ay, Ly + ay };
        double oy2 = Lx + ax + 8 * S; d.ChainV(chy, Lx + ax, oy2); d.DimV(0, Ly, Lx + ax, oy2 + 7 * S);
        // Section 1 marks sit left beyond the bubbles and right beyond the chain; section 2 marks
        // sit below and above.
        d.SecMark(sox - 2 * d.BubR - 2 * S, Ly / 2, -1, 0, "1", 0, 1);
        d.SecMark(oy2 + 12 * S, Ly / 2, 1, 0, "1", 0, 1);
        d.SecMark(Lx / 2, sox - 2 * d.BubR - 2 * S, 0, -1, "2", 1, 0);
        d.SecMark(Lx / 2, Ly + ay + 8 * S, 0, 1, "2", 1, 0);
        d.Title(Lx / 2, sox - 2 * d.BubR - 18 * S, "MẶT BẰNG THÉP SÀN " + it.Name + " (dày " + I(p["t"]) + (two ? ", lưới 2 lớp" : "") + ")");
        return d;
    }
    // Mặt cắt sàn: alongX=true cắt theo Lx, false theo Ly
    public static Dwg SlabSec(Mong it, Dictionary<string, double> p, Res r, bool alongX)
    {
        double S = G("sDet");
        var d = new Dwg(S);
        // X is the axis span along the cut and conc the support half width. Supports are centred
        // on 0 and X.
        double a = p["a"], t = p["t"], X = alongX ? p["Lx"] : p["Ly"], bd = p["bd"], conc = bd / 2;
        // Support depth is at least t+100, so the support always shows below the slab.
        double hd = Math.Max(p["hdam"], t + 100);
        // d1 is the bar running along the cut, d2 the perpendicular bar shown as dots.
        double d1 = alongX ? p["d1"] : p["d2"], d2 = alongX ? p["d2"] : p["d1"];
        // Dot spacing comes from the perpendicular direction's key (s2 for a cut along X). ph is
        // the slab stub past each support.
        double s1 = alongX ? p["s2"] : p["s1"]; double ph = 400;
        d.L(-conc - ph, 0, X + conc + ph, 0, "BT");
        d.L(conc, -t, X - conc, -t, "BT");
        foreach (double gx in new double[] { 0, X }) { d.L(gx - conc, -t, gx - conc, -hd, "BT"); d.L(gx + conc, -t, gx + conc, -hd, "BT"); d.L(gx - conc, -hd, gx + conc, -hd, "BT"); d.L(gx, -hd - 5 * S, gx, 5 * S, "TRUC", "CENTER"); }
        d.L(-conc - ph, -t, -conc, -t, "BT"); d.L(X + conc, -t, X + conc + ph, -t, "BT");
        d.L(-conc - ph, 0, -conc - ph, -t, "BT"); d.L(X + conc + ph, 0, X + conc + ph, -t, "BT");
        var b1 = r.BarOf(alongX ? "x" : "y"); var b2 = r.BarOf(alongX ? "y" : "x");   // thanh 1 song song phương cắt; thanh 2 vuông góc
        var b3 = r.BarOf(alongX ? "mx" : "my"); var b4 = r.BarOf(alongX ? "px" : "py");
        double anchT = BodyCalc.SlabAnchor(p, d1);         // đoạn neo vào gối
        // The x bars lie lowest. Along X with a=20, t=120, d1=10, d2=8: y1=-95 and the y-bar dots
        // sit at -86. Along Y the same mesh gives the line at -86 and the dots at -95.
        double y1 = -t + a + (alongX ? d1 / 2 : d2 + d1 / 2);
        double yc = alongX ? y1 + d1 / 2 + d2 / 2 : -t + a + d2 / 2;
        d.L(conc - anchT, y1, X - conc + anchT, y1, "THEP");
        // Dots from 50 inside one support face to 49 short of the other, so a dot landing exactly
        // 50 from the far face survives rounding. The spacing must be above zero or the loop never
        // ends.
        var xs = new List<double>(); for (double x = conc + 50; x <= X - conc - 49; x += s1) xs.Add(x);
        foreach (var x in xs) d.Bar(x, yc, d2);
        if (BodyCalc.TwoLayer(p))   // lưới 2 lớp: lớp trên chạy suốt, bẻ xuống hai đầu
        {
            double t3 = p["d3"], t4 = p["d4"], inT = t - 2 * a;
            // In the top mesh the x bars are uppermost, so the along-cut bar is either the top row
            // or the one under it, depending on direction.
            double m0 = alongX ? -a - t3 / 2 : -a - t3 - t4 / 2;          // thanh lớp trên dọc phương cắt
            double m1 = alongX ? -a - t3 - t4 / 2 : -a - t3 / 2;          // thanh lớp trên vuông góc
            double d3 = alongX ? t3 : t4, d4 = alongX ? t4 : t3, s3 = alongX ? p["s4"] : p["s3"];
            var bx = r.BarOf(alongX ? "tx" : "ty"); var by = r.BarOf(alongX ? "ty" : "tx");
            // The top bar runs between the outer support edges less cover. Both ends drop to the
            // inner depth less one bar.
            d.P(new List<double[]> { pt(-conc + a, m0 - inT + d3), pt(-conc + a, m0), pt(X + conc - a, m0), pt(X + conc - a, m0 - inT + d3) }, false, "THEP");
            var xs3 = new List<double>(); for (double x = conc + 50; x <= X - conc - 49; x += s3) xs3.Add(x);
            foreach (var x in xs3) d.Bar(x, m1, d4);
            d.TagRow(new List<Co> { new Co(X * .3, m0, bx.Mk, bx.Lab), Co.Group(xs3.Select(x => pt(x, m1)).ToList(), by.Mk, by.Lab) }, 12 * S);
            d.TagRow(new List<Co> { new Co(X * .42, y1, b1.Mk, b1.Lab), Co.Group(xs.Select(x => pt(x, yc)).ToList(), b2.Mk, b2.Lab) }, -hd - 12 * S);
            double cvT = -hd - 24 * S;
            d.ChainH(new[] { -conc, conc, X - conc, X + conc }, -hd, cvT); d.DimH(0, X, -hd, cvT - 7 * S);
            d.DimV(-t, 0, X + conc + ph, X + conc + ph + 6 * S);
            d.Title(X / 2, cvT - 22 * S, (alongX ? "1 - 1" : "2 - 2") + " (" + it.Name + ")");
            return d;
        }
        // Mũ trên gối + thép phân bố dưới mũ
        double cap = p["kM"] * BodyCalc.CapBase(p, alongX);
        // Caps hang at cover below the top, and their legs drop to the slab's inner depth less one
        // cap bar. Distribution bars sit just under the caps.
        double yt = -a - p["dm"] / 2, sep = t - 2 * a;
        double ybs = yt - p["dm"] / 2 - p["dp"] / 2;
        var xdm = new List<double>();
        foreach (int s in new[] { 0, 1 })
        {
            double xs0 = s == 0 ? -conc + a : X + conc - a, xc0 = s == 0 ? conc + cap : X - conc - cap;
            d.P(new List<double[]> { pt(xs0, yt - sep + p["dm"]), pt(xs0, yt), pt(xc0, yt), pt(xc0, yt - sep + p["dm"]) }, false, "THEP");
            // Distribution dots start 50 inside each support face and step toward the cap end at
            // spacing sp: upward on the left, downward on the right.
            for (double x = s == 0 ? conc + 50 : X - conc - 50; s == 0 ? x <= conc + cap : x >= X - conc - cap; x += s == 0 ? p["sp"] : -p["sp"]) xdm.Add(x);
        }
        foreach (var x in xdm) d.Bar(x, ybs, p["dp"]);
        // Dots are split at mid-span, so each cap gets its own grouped callout.
        var frm = xdm.Where(x => x < X / 2).Select(x => pt(x, ybs)).ToList();
        var frm2 = xdm.Where(x => x >= X / 2).Select(x => pt(x, ybs)).ToList();
        d.TagRow(new List<Co> { new Co(conc + cap * .45, yt, b3.Mk, b3.Lab), Co.Group(frm, b4.Mk, b4.Lab), new Co(X - conc - cap * .45, yt, b3.Mk, b3.Lab), Co.Group(frm2, b4.Mk, b4.Lab) }, 12 * S);
        d.TagRow(new List<Co> { new Co(X * .42, y1, b1.Mk, b1.Lab), Co.Group(xs.Select(x => pt(x, yc)).ToList(), b2.Mk, b2.Lab) }, -hd - 12 * S);
        var cv = -hd - 24 * S;
        d.ChainH(new[] { -conc, conc, conc + cap, X - conc - cap, X - conc, X + conc }, -hd, cv);
        d.DimH(0, X, -hd, cv - 7 * S);
        d.DimV(-t, 0, X + conc + ph, X + conc + ph + 6 * S);
        d.Title(X / 2, cv - 22 * S, (alongX ? "1 - 1" : "2 - 2") + " (" + it.Name + ")");
        return d;
    }

    // Mặt cắt ngang vách: thép đứng + thép ngang hai lớp, vùng biên có đai riêng
    public static Dwg WallSec(Mong it, Dictionary<string, double> p, Res r)
    {
        double S = G("sDet");
        var d = new Dwg(S);
        // lb is the boundary zone length at each wall end, used when p["bien"] > 0.
        double L = p["L"], t = p["t"], a = p["a"], dv = p["dv"], dn = p["dn"], lb = p["lb"];
        d.R(-L / 2, -t / 2, L / 2, t / 2, "BT");
        // Horizontal bars are outermost at cover a; vertical bars sit just inside them.
        double yv = t / 2 - a - dn - dv / 2, yn = t / 2 - a - dn / 2;
        // Horizontal bars form one closed loop around the section.
        d.P(new List<double[]> { pt(-L / 2 + a + dn / 2, -yn), pt(-L / 2 + a + dn / 2, yn), pt(L / 2 - a - dn / 2, yn),
        pt(L / 2 - a - dn / 2, -yn), pt(-L / 2 + a + dn / 2, -yn) }, false, "THEP");   // thép ngang
        var xs = BodyCalc.WallVerts(p);
        foreach (double x in xs) { d.Bar(x, yv, dv); d.Bar(x, -yv, dv); }
        var bv = r.BarOf("v"); var bn = r.BarOf("n"); var bb = r.BarOf("b"); var bd = r.BarOf("bd"); var bc = r.BarOf("c");
        var bl = new List<double[]>();                          // thanh dọc vùng biên
        if (p["bien"] > 0)
        {
            // Boundary zones carry nbN bars in total, at least 4, half on each face.
            int nbN = Math.Max(4, (int)p["nbN"]); int nb = nbN / 2; double db = p["db"];
            foreach (int s in new[] { -1, 1 })
            {
                // Each end gets a hoop from cover at the wall end to lb in, with the boundary bars
                // spread between its inside corners.
                double xh = s * (L / 2 - a), x0 = s * (L / 2 - lb);
                d.Hoop(Math.Min(xh, x0), -t / 2 + a, Math.Max(xh, x0), t / 2 - a, p["dbd"], p["db"]);
                double from = s * (L / 2 - a - p["dbd"] - db / 2), to = s * (L / 2 - lb + p["dbd"] + db / 2), ymp = t / 2 - a - p["dbd"] - db / 2;
                // Only the upper-face points go into bl. The lower face is mirrored when the tags
                // are built.
                foreach (double x in Calc.Range(from, to, nb)) { d.Bar(x, ymp, db); d.Bar(x, -ymp, db); bl.Add(new[] { x, ymp }); }
            }
            d.L(-L / 2 + lb, -t / 2 - 3 * S, -L / 2 + lb, t / 2 + 3 * S, "KT");   // ranh giới vùng biên
            d.L(L / 2 - lb, -t / 2 - 3 * S, L / 2 - lb, t / 2 + 3 * S, "KT");
        }
        // A cross tie goes on every mo-th vertical bar, mo = round(ac/sv) and at least 1. ac 600
        // with sv 200 ties every third bar.
        int mo = Math.Max(1, (int)Math.Round(p["ac"] / Math.Max(1, p["sv"])));
        for (int j = 0; j < xs.Count; j += mo) d.L(xs[j], -yv, xs[j], yv, "THEP");
        var cal = new List<Co> { Co.Group(xs.Select(x => pt(x, yv)).ToList(), bv.Mk, bv.Lab),
      new Co(xs.Count > 2 ? (xs[1] + xs[2]) / 2 : L / 8, yn, bn.Mk, bn.Lab + " (2 lớp)") };
        // makes keeps the boundary bars at one wall end, chosen by the sign of x, and mirrors each
        // to the other face.
        Func<int, List<double[]>> makes = s => bl.Where(q => q[0] * s > 0).SelectMany(q => new[] { q, pt(q[0], -q[1]) }).ToList();   // thanh biên một đầu, cả hai mặt
        if (bb != null && bl.Count > 0) cal.Add(Co.Group(makes(-1), bb.Mk, bb.Lab + " mỗi đầu"));
        d.TagRow(cal, t / 2 + 10 * S);
        var cal2 = new List<Co> { Co.Group(xs.Select(x => pt(x, -yv)).ToList(), bv.Mk, bv.Lab) };
        if (bb != null && bl.Count > 0) cal2.Add(Co.Group(makes(1), bb.Mk, bb.Lab + " mỗi đầu"));
        // The tie callout points at a bar index that is a multiple of mo near the middle, so it
        // hits a tied bar. With 11 bars and mo 3: 11/2=5, 5/3=1, index 3.
        if (bc != null && xs.Count > 0) cal2.Add(new Co(xs[Math.Min(xs.Count - 1, mo * (xs.Count / 2 / mo))], -yv * .4, bc.Mk, bc.Lab));
        if (bd != null) cal2.Add(new Co(L / 2 - lb * .5, -t / 2 + a, bd.Mk, bd.Lab));
        d.TagRow(cal2, -t / 2 - 10 * S);
        var ch = p["bien"] > 0 ? new[] { -L / 2, -L / 2 + lb, L / 2 - lb, L / 2 } : new[] { -L / 2, L / 2 };
        var c1 = -t / 2 - 24 * S; d.ChainH(ch, -t / 2, c1);
        // The overall dimension is added only when boundary zones split the chain.
        if (ch.Length > 2) d.DimH(-L / 2, L / 2, -t / 2, c1 - 7 * S);
        d.DimV(-t / 2, t / 2, -L / 2, -L / 2 - 8 * S);
        d.Title(0, c1 - 22 * S, "1 - 1 (" + it.Name + ")");
        return d;
    }

    // Mặt đứng vách: thép đứng + nối chồng, thép ngang, đai vùng biên;
    // mỗi loại thép ghi chú một lần.
    public static Dwg WallElev(Mong it, Dictionary<string, double> p, Res r)
    {
        double S = G("sDet");
        var d = new Dwg(S);
        // Htt is the clear height under the top beam depth hd. The base floor top is y=0.
        double L = p["L"], H = p["H"], hd = p["hd"], Htt = H - hd, c = p["a"], dv = p["dv"];
        // seg is the floor stub reach beyond the wall on the left.
        double lap = BodyCalc.Lap(dv), seg = 300;
        double xR0 = -L / 2 - seg;
        d.L(-L / 2, 0, -L / 2, Htt, "BT"); d.L(L / 2, 0, L / 2, Htt, "BT");
        if (hd > 0) d.R(xR0, Htt, L / 2 + 300, H, "BT");   // dầm/sàn trên
        else d.L(xR0, H, L / 2 + 300, H, "BT");
        d.L(xR0, 0, -L / 2, 0, "BT"); d.L(L / 2, 0, L / 2 + 300, 0, "BT");
        d.L(xR0, -120, L / 2 + 300, -120, "BT"); d.L(xR0, -120, xR0, 0, "BT"); d.L(L / 2 + 300, -120, L / 2 + 300, 0, "BT");
        // The wall below is cut by a break at yk=-370.
        double yk = -370; d.L(-L / 2, -120, -L / 2, yk, "BT"); d.L(L / 2, -120, L / 2, yk, "BT"); d.Brk(-L / 2, L / 2, yk);
        double sh = Tcvn.Stagger ? Tcvn.StaggerShift(lap) : 0;      // nối so le
        double lapB0 = p["bien"] > 0 ? BodyCalc.Lap(p["db"]) : 0;
        // The upper wall is shown up to the longer lap, vertical or boundary, each with its
        // stagger shift, plus 150.
        double yOV = H + Math.Max(lap + sh, lapB0 + (Tcvn.Stagger ? Tcvn.StaggerShift(lapB0) : 0)) + 150;   // vách tầng trên tới hết đoạn nối
        d.L(-L / 2, H, -L / 2, yOV, "BT"); d.L(L / 2, H, L / 2, yOV, "BT"); d.Brk(-L / 2, L / 2, yOV);
        if (p["bien"] > 0) { d.L(-L / 2 + p["lb"], 0, -L / 2 + p["lb"], Htt, "BT", "DASHED"); d.L(L / 2 - p["lb"], 0, L / 2 - p["lb"], Htt, "BT", "DASHED"); }
        var xs = BodyCalc.WallVerts(p);
        for (int j = 0; j < xs.Count; j++)
        {
            // Odd-indexed vertical bars are raised by the stagger shift.
            double x = xs[j], sv = (j % 2 == 1 ? sh : 0);
            // Each bar runs from its shifted base to a lap above the wall top. The starter from
            // below sits one bar diameter to the right, from the break up to its lap.
            d.L(x, sv, x, H + lap + sv, "THEP"); d.L(x + dv, yk, x + dv, lap + sv, "THEP");   // thanh tầng này + thanh chờ tầng dưới
        }
        var xBG = new List<double>(); var hoop = new List<double>();
        if (p["bien"] > 0)
        {
            // half is the boundary bar count per face. Boundary bars get their own lap and stagger
            // shift from their diameter.
            int half = Math.Max(4, (int)p["nbN"]) / 2; double w = p["db"], lapB = BodyCalc.Lap(w), shB = Tcvn.Stagger ? Tcvn.StaggerShift(lapB) : 0;
            foreach (int s in new[] { -1, 1 })
            {
                var vBN = Calc.Range(s * (L / 2 - c - p["dbd"] - w / 2), s * (L / 2 - p["lb"] + p["dbd"] + w / 2), half);
                // Boundary starters sit one bar diameter toward the wall centre. Only the
                // right-end positions go into xBG for tagging.
                for (int i = 0; i < vBN.Length; i++) { double q = vBN[i], sv = i % 2 == 1 ? shB : 0; d.L(q, sv, q, H + lapB + sv, "THEP"); d.L(q - s * w, yk, q - s * w, lapB + sv, "THEP"); if (s > 0) xBG.Add(q); }
            }
            // Boundary hoops run from 50 up to 49 short of the full height H, at spacing sbd.
            for (double y = 50; y <= H - 49; y += p["sbd"]) { hoop.Add(y); d.L(-L / 2 + c, y, -L / 2 + p["lb"], y, "THEP"); d.L(L / 2 - p["lb"], y, L / 2 - c, y, "THEP"); }
        }
        // Horizontal bars stop 49 short of the clear height Htt, at spacing sn.
        var xH = new List<double>(); for (double y = 50; y <= Htt - 49; y += p["sn"]) xH.Add(y);
        foreach (var y in xH) d.L(-L / 2 + c, y, L / 2 - c, y, "THEP");
        var bv = r.BarOf("v"); var bn = r.BarOf("n"); var bb = r.BarOf("b"); var bd = r.BarOf("bd");
        // Ghi chú về phía phải
        double cao = L / 2 + seg + 4 * S;
        // The horizontal bar tag groups the bars at 55–80% of the clear height, falling back to
        // the first three.
        var xN = xH.Where(y => y > Htt * .55 && y < Htt * .8).ToList();
        if (xN.Count == 0) xN = xH.Take(3).ToList();
        // The tag x is between the last two vertical bars, or L/4 with fewer than two.
        d.StirrupTag(xs.Count > 1 ? (xs[xs.Count - 1] + xs[xs.Count - 2]) / 2 : L / 4, xN, xN[xN.Count / 2], cao, bn.Mk, bn.Lab);
        d.BarsTag(xs.Skip(Math.Max(0, xs.Count - 3)).ToList(), Htt * .3, cao, bv.Mk, bv.Lab);
        if (bb != null && xBG.Count > 0) d.BarsTag(xBG, Htt * .42, cao, bb.Mk, bb.Lab + " mỗi đầu");
        if (bd != null && hoop.Count > 0)
        {
            // The hoop tag groups hoops at 8–20% of the clear height, falling back to the first
            // three.
            var xB0 = hoop.Where(y => y > Htt * .08 && y < Htt * .2).ToList(); if (xB0.Count == 0) xB0 = hoop.Take(3).ToList();
            d.StirrupTag(L / 2 - p["lb"] * .35, xB0, xB0[xB0.Count / 2], cao, bd.Mk, bd.Lab);
        }
        double dim = -L / 2 - seg;           // xích ngoài khung
        // The outer chain covers the floor top, beam underside, wall top and lap top.
        d.ChainV(Calc.Uniq(new[] { 0, Htt, H, H + lap }), dim, dim - 8 * S);
        d.DimV(0, lap, -L / 2, -L / 2 - 6 * S);        // đoạn nối chồng
        if (sh > 0) d.DimV(sh, sh + lap, -L / 2, -L / 2 - 6 * S);
        var ch = p["bien"] > 0 ? new[] { -L / 2, -L / 2 + p["lb"], L / 2 - p["lb"], L / 2 } : new[] { -L / 2, L / 2 };
        d.ChainH(ch, yk, yk - 8 * S);
        if (ch.Length > 2) d.DimH(-L / 2, L / 2, yk, yk - 15 * S);
        double xe = dim - 18 * S;
        // Both elevations count from the wall base p["cotChan"] (m), the top adding H/1000.
        d.Elev(xe, 0, p["cotChan"], -1);
        d.Elev(xe, H, p["cotChan"] + H / 1000, -1);
        var zT = Htt * .9;
        d.SecMark(-L / 2 - 2 * S, zT, -1, 0, "1", 0, 1); d.SecMark(L / 2 + 2 * S, zT, 1, 0, "1", 0, 1);
        d.Title(0, yk - 34 * S, "VÁCH " + it.Name + " (" + I(L) + "x" + I(p["t"]) + ")");
        return d;
    }

    // LANH TÔ - cắt dọc
    public static Dwg LtElev(Mong it, Dictionary<string, double> p, Res r)
    {
        double S = G("sDet");
        var d = new Dwg(S);
        double L = p["L"], g = p["g"], h = p["h"], c = p["a"];
        // The beam spans L plus bearing g at each end. ymax is the depth of the supporting wall
        // stubs.
        double x0 = -L / 2 - g, x1 = L / 2 + g, ymax = 350;
        d.R(x0, 0, x1, h, "BT");
        int[] sx = { -1, 1 };
        foreach (int s in sx)
        {
            // Each support runs from the opening edge to 150 past the bearing end, hatched and cut
            // at -ymax.
            double q = s * (L / 2), q2 = s * (L / 2 + g + 150);   // tường đỡ hai đầu
            var sg = Dwg.Rect(Math.Min(q, q2), -ymax, Math.Max(q, q2), 0);
            d.P(sg, true, "BT"); d.Hatch(sg, "ANSI31", 0.6, 0, "HATCH");
            d.Brk(Math.Min(q, q2), Math.Max(q, q2), -ymax);
        }
        {
            // y1 is the top bar level and y2 the bottom bar level, each inside cover and stirrup.
            double y1 = h - c - p["dd"] - p["d2"] / 2, y2 = c + p["dd"] + p["d1"] / 2;
            var b1 = r.BarOf("1"); var b2 = r.BarOf("2"); var bs = r.BarOf("st");
            // A stirrup of Type "S" is a single-leg tie around the bottom bars, so stirrup lines
            // stop just above the bottom layer instead of at the top cover.
            bool oChu = bs != null && bs.Type == "S";
            // The top bar exists only with a "2" key. The bottom bar "1" is always shown.
            if (b2 != null) d.L(x0 + c, y1, x1 - c, y1, "THEP");
            d.L(x0 + c, y2, x1 - c, y2, "THEP");
            // Stirrups from 50 inside cover at one end to 49 short at the other, at spacing sd.
            var xs = new List<double>(); for (double x = x0 + c + 50; x <= x1 - c - 49; x += p["sd"]) xs.Add(x);
            foreach (var x in xs) d.L(x, c, x, oChu ? Math.Min(h - c, y2 + p["d1"] / 2 + p["dd"]) : h - c, "THEP");
            var cal = new List<Co>(); if (b2 != null) cal.Add(new Co(-L * .3, y1, b2.Mk, b2.Lab));
            cal.Add(new Co(-L * .05, y2, b1.Mk, b1.Lab));
            // The stirrup callout points at the third stirrup when more than three exist, else at
            // 40% left of centre.
            cal.Add(new Co(xs.Count > 3 ? xs[2] : -L * .4, oChu ? y2 : h * .5, bs.Mk, bs.Lab));
            d.TagRow(cal, h + 10 * S);
            d.ChainH(new[] { x0, -L / 2, L / 2, x1 }, -ymax, -ymax - 8 * S);
            d.DimV(0, h, x0, x0 - 8 * S);
            d.SecMark(L * .3, h + 4 * S, 0, 1, "1", 1, 0); d.SecMark(L * .3, -4 * S, 0, -1, "1", 1, 0);
            d.Title(0, -ymax - 26 * S, "LANH TÔ " + it.Name + " (" + I(p["b"]) + "x" + I(h) + ")");
        }
        return d;
    }
    // Lanh tô - mặt cắt ngang: đai kín hoặc đai chữ S
    public static Dwg LtSec(Mong it, Dictionary<string, double> p, Res r)
    {
        double S = G("sDet");
        var d = new Dwg(S);
        double b = p["b"], h = p["h"], c = p["a"], dd = p["dd"];
        d.R(-b / 2, 0, b / 2, h, "BT");
        var b1 = r.BarOf("1"); var b2 = r.BarOf("2"); var bs = r.BarOf("st");
        bool oChu = bs != null && bs.Type == "S";
        // kh is the width between the stirrup legs. Bars are spread over it less one bar diameter.
        double kh = b - 2 * c - 2 * dd;
        var xs1 = Calc.Spread(kh - p["d1"], Math.Max(1, (int)p["n1"]));
        var xs2 = b2 != null ? Calc.Spread(kh - p["d2"], Math.Max(1, (int)p["n2"])) : new double[0];
        double zt = h - c - dd - p["d2"] / 2, zb = c + dd + p["d1"] / 2;
        // An S tie wraps under the outer bottom bars. A closed hoop is sized to the top bar
        // diameter when top bars exist, else the bottom one.
        if (oChu) TieH(d, xs1.Min(), xs1.Max(), zb, dd, p["d1"]);                       // đai chữ S nằm ngang ôm lớp dưới
        else d.Hoop(-b / 2 + c, c, b / 2 - c, h - c, dd, b2 != null ? p["d2"] : p["d1"]);
        foreach (var x in xs2) d.Bar(x, zt, p["d2"]);
        foreach (var x in xs1) d.Bar(x, zb, p["d1"]);
        if (b2 != null) d.GroupTag(xs2.Select(x => pt(x, zt)).ToList(), h + 5 * S, b / 2 + 4 * S, b2.Mk, b2.Lab);
        d.GroupTag(xs1.Select(x => pt(x, zb)).ToList(), -14 * S, b / 2 + 4 * S, b1.Mk, b1.Lab);
        // The stirrup callout points at the S tie's right end or at the hoop's right leg.
        d.CalloutsNear(new List<Co> { new Co(oChu ? xs1.Max() + p["d1"] / 2 + dd : b / 2 - c, oChu ? zb + p["d1"] / 2 : h * .6, bs.Mk, bs.Lab) }, y => b / 2, 4, 7.5);
        d.DimH(-b / 2, b / 2, 0, -7 * S);
        d.DimV(0, h, -b / 2, -b / 2 - 7 * S);
        d.Title(0, -27 * S, "1 - 1 (" + it.Name + ")");
        return d;
    }
    // Đai chữ S nằm ngang: ôm dưới các thanh, hai đầu móc 135°
    static void TieH(Dwg d, double xl, double xr, double y, double dia, double barD)
    {
        // a is the radius from bar centre to tie centre, k = cos 45°, and the hook is max(50,
        // 6·dia) long: dia 6 gives 50.
        double a = barD / 2 + dia / 2, k = .7071, hk = Math.Max(50, 6 * dia);
        // The points start at the right hook end and turn 135° around the right bar. They run
        // under both bars and wrap the left bar, ending in a hook rising inward.
        d.P(new List<double[]> { pt(xr + a * k - hk * k, y + a * k + hk * k), pt(xr + a * k, y + a * k), pt(xr + a, y), pt(xr + a * k, y - a * k), pt(xr, y - a),
        pt(xl, y - a), pt(xl - a * k, y - a * k), pt(xl - a, y), pt(xl - a * k, y + a * k), pt(xl - a * k + hk * k, y + a * k + hk * k) }, false, "THEP");
    }
    // Ô văng: mặt cắt - thép chịu lực mặt trên neo vào dầm + thép phân bố
    public static Dwg OvSec(Mong it, Dictionary<string, double> p, Res r)
    {
        double S = G("sDet");
        var d = new Dwg(S);
        // hd is at least t1, so the supporting beam never shows shallower than the canopy root.
        double B = p["B"], t1 = p["t1"], t2 = p["t2"], bd = p["bd"], hd = Math.Max(p["hd"], t1), a = p["a"], neo = p["neo"];
        // The slab tapers from t1 at the beam face (x=0) to t2 at the free edge B. The beam below
        // is bd wide.
        var top = new List<double[]> { pt(-bd, 0), pt(B, 0), pt(B, -t2), pt(0, -t1), pt(0, -hd), pt(-bd, -hd) };
        // With go > 0 a lip of width bg and height hg is added at the free edge.
        if (p["go"] > 0) top = new List<double[]> { pt(-bd, 0), pt(B - p["bg"], 0), pt(B - p["bg"], p["hg"]), pt(B, p["hg"]), pt(B, -t2), pt(0, -t1), pt(0, -hd), pt(-bd, -hd) };
        d.P(top, true, "BT");
        // Sàn phía trong
        double xt = -Math.Max(bd, neo) - 250;
        d.L(xt, 0, -bd, 0, "BT"); d.L(xt, -Math.Min(t1, 120), -bd, -Math.Min(t1, 120), "BT"); d.L(xt, 0, xt, -Math.Min(t1, 120), "BT");
        var rect = Dwg.Rect(-bd, -hd - 400, 0, -hd); d.P(rect, true, "BT"); d.Hatch(rect, "ANSI31", 0.6, 0, "HATCH"); d.Brk(-bd, 0, -hd - 400);
        var b1 = r.BarOf("1"); var b2 = r.BarOf("2");
        double y1 = -a - p["d1"] / 2, wv = Math.Max(0, t2 - 2 * a);
        // The main top bar runs from the anchorage -neo to the free edge less cover and turns down
        // by t2-2a, clamped at 0.
        d.P(new List<double[]> { pt(-neo, y1), pt(B - a, y1), pt(B - a, y1 - wv) }, false, "THEP");
        double y2 = y1 - p["d1"] / 2 - p["d2"] / 2;
        // Distribution dots run from 20 inside the top bar end back to the beam's far face, at
        // spacing s2.
        var xs = new List<double>(); for (double x = B - a - 20; x >= -bd + a; x -= p["s2"]) xs.Add(x);
        foreach (var x in xs) d.Bar(x, y2, p["d2"]);
        // The top tag row is raised by the lip height when there is a lip.
        d.TagRow(new List<Co> { new Co(B * .35, y1, b1.Mk, b1.Lab), Co.Group(xs.Select(x => pt(x, y2)).ToList(), b2.Mk, b2.Lab) }, (p["go"] > 0 ? p["hg"] : 0) + 10 * S);
        double ch = -hd - 400 - 8 * S; d.ChainH(new[] { -bd, 0, B }, -hd, ch);
        d.DimH(-neo, 0, y1, y1 + (p["go"] > 0 ? p["hg"] : 0) + 20 * S);
        d.DimV(-t2, 0, B, B + 8 * S);
        d.Title(B / 3, ch - 22 * S, "1 - 1 (" + it.Name + ")", "DÀY " + I(t1) + " (NGÀM) → " + I(t2) + " (MÉP)");
        return d;
    }
    // Sàn công xôn: mặt bằng thép lớp trên + lớp dưới
    public static Dwg CxPlan(Mong it, Dictionary<string, double> p, Res r)
    {
        double S = G("sDet"); var d = new Dwg(S);
        // h is the support half width and neo the anchorage, at least h.
        double Lx = p["Lx"], Ly = p["Ly"], bd = p["bd"], a = p["a"], neo = Math.Max(p["neo"], bd / 2), h = bd / 2;
        double cal = 2.2 * S;
        // The slab extends from the support face h to Lx. The support is dashed; the interior slab
        // reaches neo+300 back.
        d.R(h, 0, Lx, Ly, "BT");
        d.R(-h, 0, h, Ly, "BT", "DASHED");
        d.L(-neo - 300, 0, -h, 0, "BT"); d.L(-neo - 300, Ly, -h, Ly, "BT"); d.L(-neo - 300, 0, -neo - 300, Ly, "BT", "DASHED");
        d.L(0, -10 * S, 0, Ly + 6 * S, "TRUC", "CENTER"); d.AxisBubble(0, -10 * S - d.BubR, "A");
        var b1 = r.BarOf("x"); var b2 = r.BarOf("y"); var c1 = r.BarOf("bx"); var c2 = r.BarOf("by");
        // Representative bars: the top x bar at 35% of Ly, the bottom one at 70%. The y bars sit
        // at 50% and 80% of the cantilever.
        double yt = Ly * .35, yb = Ly * .7, xa = h + (Lx - h) * .5, ga = h + (Lx - h) * .8;
        // The top bar starts at the anchorage end inside the support and has short legs of length
        // cal at both ends.
        d.L(-neo, yt, Lx - a, yt, "THEPMB");                             // lớp trên neo vào trong
        d.L(-neo, yt, -neo, yt - cal, "THEPMB");
        d.L(Lx - a, yt, Lx - a, yt - cal, "THEPMB");
        d.L(xa, a, xa, Ly - a, "THEPMB", "DASHED");
        // The bottom layer starts at cover inside the support, not at the anchorage.
        d.L(-h + a, yb, Lx - a, yb, "THEPMB");                           // lớp dưới
        d.L(ga, a, ga, Ly - a, "THEPMB", "DASHED");
        d.Tag(h + (Lx - h) * .3, yt, h + (Lx - h) * .3 + 4 * S, yt + 7 * S, b1.Mk, b1.Lab + " (lớp trên)");
        d.Tag(xa, Ly * .15, xa + 4 * S, Ly * .15 + 6 * S, b2.Mk, b2.Lab + " (lớp trên)");
        d.Tag(h + (Lx - h) * .3, yb, h + (Lx - h) * .3 + 4 * S, yb + 7 * S, c1.Mk, c1.Lab + " (lớp dưới)");
        d.Tag(ga, Ly * .88, ga - 24 * S, Ly * .88 - 6 * S, c2.Mk, c2.Lab + " (lớp dưới)");
        double ch = -10 * S - 2 * d.BubR - 4 * S; d.ChainH(new[] { -h, h, Lx }, 0, ch);
        d.DimH(-neo, 0, Ly, Ly + 8 * S); d.DimV(0, Ly, Lx, Lx + 8 * S);
        d.SecMark(-neo - 300 - 3 * S, Ly / 2, -1, 0, "1", 0, 1); d.SecMark(Lx + 18 * S, Ly / 2, 1, 0, "1", 0, 1);
        d.Title(Lx / 2, ch - 20 * S, "MẶT BẰNG THÉP SÀN " + it.Name + " (công xôn, dày " + I(p["t"]) + ")");
        return d;
    }
    // Sàn công xôn: mặt cắt - thép lớp trên neo vào trong, thép lớp dưới
    public static Dwg CxSec(Mong it, Dictionary<string, double> p, Res r)
    {
        double S = G("sDet"); var d = new Dwg(S);
        // Same support and anchorage rules as CxPlan. Support depth is at least t+100.
        double Lx = p["Lx"], bd = p["bd"], t = p["t"], a = p["a"], neo = Math.Max(p["neo"], bd / 2), h = bd / 2, hd = Math.Max(p["hdam"], t + 100);
        double xa = -neo - 400;
        d.P(new List<double[]> { pt(xa, 0), pt(Lx, 0), pt(Lx, -t), pt(h, -t), pt(h, -hd), pt(-h, -hd), pt(-h, -t), pt(xa, -t) }, false, "BT");
        d.L(xa, 0, xa, -t, "BT", "DASHED");
        d.L(0, -hd - 5 * S, 0, 5 * S, "TRUC", "CENTER");
        var b1 = r.BarOf("x"); var b2 = r.BarOf("y"); var bx = r.BarOf("bx"); var by = r.BarOf("by");
        // Thép lớp trên: neo vào trong, đầu mút bẻ xuống
        double yt = -a - p["d1"] / 2, sep = t - 2 * a, y2 = yt - p["d1"] / 2 - p["d2"] / 2, yb = -t + a + p["dp"] / 2, y4 = yb + p["dp"];
        // The top bar turns down at the free edge to the inner depth less one bar.
        d.P(new List<double[]> { pt(-neo, yt), pt(Lx - a, yt), pt(Lx - a, yt - sep + p["d1"]) }, false, "THEP");
        // Top dots run from 20 inside the free end back to 50 past the anchorage end, at spacing
        // s2.
        var xs = new List<double>(); for (double x = Lx - a - 20; x >= -neo + 50; x -= p["s2"]) xs.Add(x);
        foreach (var x in xs) d.Bar(x, y2, p["d2"]);
        d.L(-h + a, yb, Lx - a, yb, "THEP");
        // Bottom dots start 50 past the support face and step out to 20 short of the free-edge bar
        // end.
        var xs2 = new List<double>(); for (double x = h + 50; x <= Lx - a - 20; x += p["sp"]) xs2.Add(x);
        foreach (var x in xs2) d.Bar(x, y4, p["dp"]);
        d.TagRow(new List<Co> { new Co(Lx * .35, yt, b1.Mk, b1.Lab), Co.Group(xs.Select(x => pt(x, y2)).ToList(), b2.Mk, b2.Lab) }, 12 * S);
        d.TagRow(new List<Co> { new Co(Lx * .45, yb, bx.Mk, bx.Lab), Co.Group(xs2.Select(x => pt(x, y4)).ToList(), by.Mk, by.Lab) }, -hd - 12 * S);
        double ch = -hd - 24 * S; d.ChainH(new[] { -h, h, Lx }, -hd, ch);
        d.DimH(-neo, 0, 0, 24 * S); d.DimV(-t, 0, Lx, Lx + 8 * S);
        d.Title(Lx / 3, ch - 20 * S, "1 - 1 (" + it.Name + ")");
        return d;
    }

    // ================= CẦU THANG BỘ =================
    // Mặt bằng thang: vế 1, chiếu nghỉ, vế 2 (thang 2 vế) + mũi tên chiều lên
    public static void StairPlanDraw(Dwg d, Dictionary<string, double> p, string name, bool detail)
    {
        double S = d.S;
        // StairGeo gives the step count n, flight plan length Lb, total rise hh and slope angle g.
        // bb is not used here.
        int n; double Lb, hh, bb, g; BodyCalc.StairGeo(p, out n, out Lb, out hh, out bb, out g);
        double B = p["B"], Lcn = p["Lcn"], bieu = p["bb"], khe = p["khe"];
        bool chu = p["kieu"] == 1;
        d.R(0, -B / 2, Lb, B / 2, "MB");                        // vế 1
        // Tread lines at every bb pitch inside the first flight.
        for (int i = 1; i < n; i++) d.L(i * bieu, -B / 2, i * bieu, B / 2, "BT");
        // w is the landing's far edge: half the width, or for two flights also the gap khe and the
        // second flight width. necY is the second flight's centreline.
        double w = chu ? B / 2 + khe + B : B / 2, necY = B / 2 + khe + B / 2;
        if (Lcn > 0) d.R(Lb, -B / 2, Lb + Lcn, w, "MB");
        double q = 2.5 * S;                                      // cỡ mũi tên
        var pl = new List<double[]> { pt(bieu * .5, 0) };
        int n2 = n; double Lb2 = Lb;
        // The second flight runs back from Lb toward 0, beside the first one across the gap.
        if (chu)    // vế 2 quay ngược lại
        {
            var p2 = BodyCalc.Flight2(p); double hh2, bb2, g2; BodyCalc.StairGeo(p2, out n2, out Lb2, out hh2, out bb2, out g2);
            d.R(Lb - Lb2, B / 2 + khe, Lb, B / 2 + khe + B, "MB");
            for (int i = 1; i < n2; i++) d.L(Lb - i * bieu, B / 2 + khe, Lb - i * bieu, B / 2 + khe + B, "BT");
            if (khe > 0) d.L(Lb - Math.Max(Lb, Lb2), B / 2 + khe / 2, Lb, B / 2 + khe / 2, "BT", "DASHED");
            // The walking line turns at mid-landing, crosses to the second flight's centreline and
            // ends half a tread short of that flight's far end.
            pl.Add(pt(Lb + Lcn * .5, 0)); pl.Add(pt(Lb + Lcn * .5, necY)); pl.Add(pt(Lb - Lb2 + bieu * .5, necY));
        }
        else pl.Add(pt(Lb + Math.Max(Lcn * .5, bieu * .5), 0));
        d.P(pl, false, "KT");
        var lp = pl[pl.Count - 1]; var lq = pl[pl.Count - 2];
        // Unit direction of the last walking-line segment, for the arrowhead.
        double lux = lp[0] - lq[0], luy = lp[1] - lq[1], lulen = Math.Sqrt(lux * lux + luy * luy); lux /= lulen; luy /= lulen;
        // Arrowhead q long and 0.45q wide at each side. For direction (-1, 0) its base corners lie
        // at lp + (q, ±0.45q).
        d.P(new List<double[]> { lp, pt(lp[0] - q * lux - q * .45 * luy, lp[1] - q * luy + q * .45 * lux), pt(lp[0] - q * lux + q * .45 * luy, lp[1] - q * luy - q * .45 * lux) }, true, "KT");
        d.T(-1.2 * S, 0, "LÊN", 2.5, 'r', 'm', 0, "TEXT");
        // Without detail only the name and step count are added, and the method returns.
        if (!detail) { d.T(Lb * .5, -B / 2 - 1.2 * S, name + " (" + n + (chu ? "+" + n2 : "") + " bậc)", 2.5, 'c', 't', 0, "TEXT"); return; }
        var x1 = new List<double> { 0, Lb }; if (Lcn > 0) x1.Add(Lb + Lcn);
        d.ChainH(x1, -B / 2, -B / 2 - 10 * S);
        var y1v = new List<double> { -B / 2, B / 2 }; if (chu) { y1v.Add(B / 2 + khe); y1v.Add(w); }
        d.ChainV(y1v, Lb + Lcn, Lb + Lcn + 10 * S);
        // With two flights the flight 1 label goes below the plan, since the second flight
        // occupies the space above.
        if (chu) d.T(Lb * .5, -B / 2 - 1.5 * S, "VẾ 1: " + n + " bậc " + I(p["hb"]) + " x " + I(bieu), 2.5, 'c', 't', 0, "TEXT");
        else d.T(Lb * .5, B / 2 + 1.5 * S, "VẾ 1: " + n + " bậc " + I(p["hb"]) + " x " + I(bieu), 2.5, 'c', 'b', 0, "TEXT");
        if (chu) d.T(Lb - Lb2 * .5, w + 1.5 * S, "VẾ 2: " + n2 + " bậc " + I(p["hb"]) + " x " + I(bieu), 2.5, 'c', 'b', 0, "TEXT");
        // The landing label is rotated 90°, at three quarters of the landing and midway up it.
        if (Lcn > 0) d.T(Lb + Lcn * .75, (w - B / 2) / 2, "CHIẾU NGHỈ", 2.5, 'c', 'm', 90, "TEXT");
    }
    public static Dwg StairPlan(Mong it, Dictionary<string, double> p, Res r)
    {
        var d = new Dwg(G("sDet"));
        StairPlanDraw(d, p, it.Name, true);
        // The title is centred on p["bb"]·p["nb"] / 2, which is half the first flight's plan
        // length.
        d.Title(p["bb"] * p["nb"] / 2, -p["B"] / 2 - 28 * d.S, "MẶT BẰNG THANG " + it.Name);
        return d;
    }
    // Cắt dọc từng vế: off = 4 với vế 2 (khóa thép 5..8)
    public static Dwg StairElev(Mong it, Dictionary<string, double> p, Res r, int off)
    {
        // o shifts numeric bar keys by off, so "1" reads "5" for the second flight.
        Func<string, string> o = k => (int.Parse(k) + off).ToString();              // khóa thép theo vế
        double S = G("sDet"); var d = new Dwg(S);
        int n; double Lb, hh, b, g; BodyCalc.StairGeo(p, out n, out Lb, out hh, out b, out g);
        double h = p["hb"], bieu = p["bb"], t = p["t"], c = p["a"], Lcn = p["Lcn"];
        // g is the slope angle in radians. Its tan, cos and sin convert between plan, vertical and
        // slope-normal distances.
        double tn = Math.Tan(g), cs = Math.Cos(g), sn = Math.Sin(g);
        // soff is the soffit height at plan x: the nosing line x·tan g lowered by the vertical
        // thickness t/cos g.
        Func<double, double> soff = x => x * tn - t / cs;
        // yep is the landing underside. xi is where the sloped soffit meets it, from x·tan g -
        // t/cos g = yep. Without a landing, xi is Lb.
        double tong = Lb + Lcn, yep = hh - t, xi = Lcn > 0 ? (yep + t / cs) / tn : Lb;
        var pl = new List<double[]> { pt(0, 0) };
        // Step profile from the origin: a rise, then a tread, with no tread after the last rise.
        for (int i = 0; i < n; i++) { pl.Add(pt(i * bieu, (i + 1) * h)); if (i < n - 1) pl.Add(pt((i + 1) * bieu, (i + 1) * h)); }
        pl.Add(pt(tong, hh));
        if (Lcn > 0) { pl.Add(pt(tong, yep)); pl.Add(pt(Math.Min(xi, tong), yep)); }
        else pl.Add(pt(Lb, soff(Lb)));
        pl.Add(pt(0, soff(0)));
        d.P(pl, true, "BT");
        d.L(-400, 0, 0, 0, "BT"); d.L(-400, soff(0), 0, soff(0), "BT"); d.L(-400, 0, -400, soff(0), "BT");
        var a1 = r.BarOf(o("1")); var a2 = r.BarOf(o("2")); var b3 = r.BarOf(o("3")); var a4 = r.BarOf(o("4"));
        // neo is the anchorage into the lower support, at least 300 or 30d1: d1=12 gives 360.
        double neo = Math.Max(300, 30 * p["d1"]), ya = c + p["d1"] / 2;
        // prt lifts the soffit by the bottom cover ya measured normal to the slope, ya/cos g
        // vertically.
        Func<double, double> prt = x => soff(x) + ya / cs;
        // The main bottom bar starts neo back in the lower support and follows the slope. With a
        // landing it continues along the landing bottom to cover at the end.
        var ts = new List<double[]> { pt(-neo, soff(0) + ya), pt(0, prt(0)) };
        if (Lcn > 0) { ts.Add(pt(xi, yep + ya)); ts.Add(pt(tong - c, yep + ya)); }
        else ts.Add(pt(Lb - c, prt(Lb - c)));
        d.P(ts, false, "THEP");
        // bp is the top bar line, yt below the nosing line measured normal to the slope.
        double yt = c + p["dm"] / 2; Func<double, double> bp = x => x * tn - yt / cs;
        // The cap covers kM times b along the slope, which is kM·b·cos g in plan. h2 is the slab's
        // inner depth, used as the leg length.
        double kMu = p["kM"] * b * cs, h2 = t - 2 * c;
        // The lower cap runs from the anchorage up the slope to kMu, then drops a leg of h2 normal
        // to the slope.
        d.P(new List<double[]> { pt(-neo, -yt), pt(0, bp(0)), pt(kMu, bp(kMu)), pt(kMu + h2 * sn, bp(kMu) - h2 * cs) }, false, "THEP");
        double xh = Lb - kMu;
        // The upper cap starts kMu before the flight end with a normal leg. With a landing it
        // follows the landing top to cover at the end and drops h2.
        var mu = new List<double[]> { pt(xh + h2 * sn, bp(xh) - h2 * cs), pt(xh, bp(xh)), pt(Lb, bp(Lb)) };
        if (Lcn > 0) { mu.Add(pt(Lb, hh - yt)); mu.Add(pt(tong - c, hh - yt)); mu.Add(pt(tong - c, hh - yt - h2)); }
        d.P(mu, false, "THEP");
        // Thép phân bố trên thép chịu lực
        var xsp = new List<double[]>();
        // Spacing sp is measured along the slope, so the plan step is sp·cos g.
        double step = p["sp"] * cs, xq = 100;
        while (xq < Math.Min(xi, Lb) - 50) { xsp.Add(pt(xq, prt(xq) + p["d1"] / 2 + p["dp"] / 2)); xq += step; }   // bước theo mặt nghiêng
        // On the landing the distribution bars step by sp in plan, from sp past xi to 50 short of
        // the end.
        if (Lcn > 0) for (xq = xi + p["sp"]; xq < tong - 50; xq += p["sp"]) xsp.Add(pt(xq, yep + ya + p["d1"] / 2 + p["dp"] / 2));
        foreach (var q in xsp) d.Bar(q[0], q[1], p["dp"]);
        // Sloped-part and landing distribution bars get separate grouped callouts.
        var g1 = xsp.Where(q => q[0] < Math.Min(xi, Lb)).ToList(); var g3 = xsp.Where(q => q[0] >= Math.Min(xi, Lb)).ToList();
        double yb = soff(0) - 18 * S;
        var tags = new List<Co> { new Co(Lb * .45, prt(Lb * .45), a1.Mk, a1.Lab) };
        if (g1.Count > 0) tags.Add(Co.Group(g1, a4.Mk, a4.Lab));
        if (g3.Count > 0) tags.Add(Co.Group(g3, a4.Mk, a4.Lab));
        d.TagRow(tags, yb);
        d.TagRow(new List<Co> { new Co(kMu * .5, bp(kMu * .5), a2.Mk, a2.Lab), new Co(Lcn > 0 ? Lb + Lcn * .4 : Lb - kMu * .4, Lcn > 0 ? hh - yt : bp(Lb - kMu * .4), b3.Mk, b3.Lab) }, hh + 12 * S);
        // The step count text is rotated to the stair slope, atan(h / bb) in degrees.
        d.T(Lb * .35, hh * .55 + 6 * S, n + " bậc " + I(h) + " x " + I(bieu), 2.5, 'l', 'b', Math.Atan2(h, bieu) * 180 / Math.PI, "TEXT");
        double yd = yb - 12 * S;
        var xd = Lcn > 0 ? new[] { 0, Lb, tong } : new[] { 0, Lb };
        d.ChainH(xd, soff(0), yd);
        d.ChainV(new[] { 0, hh }, tong, tong + 10 * S);
        d.DimV(yep, hh, tong, tong + 4 * S);
        // Section marks sit normal to the slope at mid-flight, one above the nosing line and one
        // below the soffit.
        double xm = Lb / 2, rr = h * cs + 5 * S;
        d.SecMark(xm - rr * sn, xm * tn + rr * cs, -sn, cs, "1", 1, 0);
        d.SecMark(xm + (t / cs + 4 * S) * sn, soff(xm) - 4 * S * cs, sn, -cs, "1", 1, 0);
        // The second flight title adds "VẾ 2"; a two-flight stair's first flight adds "VẾ 1", read
        // from the member's own kieu.
        d.Title(tong / 2, yd - 22 * S, "VẾ THANG " + it.Name + (off > 0 ? " - VẾ 2" : (it.P["kieu"] == 1 ? " - VẾ 1" : "")) + " (rộng " + I(p["B"]) + ", dày " + I(t) + ")");
        return d;
    }
    // Mặt cắt ngang bản thang
    public static Dwg StairSec(Mong it, Dictionary<string, double> p, Res r)
    {
        double S = G("sDet"); var d = new Dwg(S);
        // Cross-section of the slab: width B horizontal, thickness t, bottom at y=0.
        double Bw = p["B"], t = p["t"], c = p["a"]; d.R(-Bw / 2, 0, Bw / 2, t, "BT");
        var xs = new List<double>();
        // Main bar dots run from 25 inside the cover at one edge to 24 short at the other, at
        // spacing s1.
        for (double x = -Bw / 2 + c + 25; x <= Bw / 2 - c - 24; x += p["s1"]) xs.Add(x);
        double z0 = c + p["d1"] / 2;
        foreach (var x in xs) d.Bar(x, z0, p["d1"]);
        // The distribution bar lies on top of the main bars, half of each diameter above their
        // centre.
        double zp = z0 + p["d1"] / 2 + p["dp"] / 2;
        d.L(-Bw / 2 + c, zp, Bw / 2 - c, zp, "THEP");
        var b1 = r.BarOf("1"); var b4 = r.BarOf("4");
        d.GroupTag(xs.Select(x => pt(x, z0)).ToList(), -14 * S, Bw / 2 + 4 * S, b1.Mk, b1.Lab);
        // The distribution bar callout points 30 inside its right end.
        d.CalloutsNear(new List<Co> { new Co(Bw / 2 - c - 30, zp, b4.Mk, b4.Lab) }, y => Bw / 2, 4, 7.5);
        d.DimH(-Bw / 2, Bw / 2, t, t + 8 * S);
        d.DimV(0, t, -Bw / 2, -Bw / 2 - 7 * S);
        d.Title(0, -28 * S, "1 - 1 (" + it.Name + ")");
        return d;
    }
}
}
