/*
 * Builds the drawings of a reinforced concrete beam from the parameter dictionary p and the
 * calculation result r: a side elevation, an optional whole-beam steel detail under it, cross
 * sections and a plan footprint. DamElev is the main path. It builds a BeamGeo from p and the
 * spans, draws the concrete and supports, then draws the bars layer by layer. As it goes it
 * collects tag entries into topG and botG, which are placed only after their sets are complete,
 * and bar-end positions into tcut and bcut, which later become extra dimension chains. Cuts and
 * SecSpans decide where section marks go. DamSecX and DamSec turn a position into a section
 * through DamSecAt, which places bars from KcIfcBeam.Layout slots. The switch read through
 * G("kcMcVt") changes grouping, labels and section signatures in several places.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    // Drawing views of a beam. Every detailed piece (soffit bars, top steel, stirrups, splices,
    // lap keys, section marks) is taken from the calculation's Res, so the drawing shows
    // exactly what the calc decided.
    public static class Views3
    {
        // ---- tiny helpers ----
        static double G(string k) { return Ctx.G(k); }
        /// <summary>
        /// Formats a number through Calc.I. Every label and every signature key below is built from
        /// this text, so two values that format alike count as the same in keys such as the
        /// extra-bar group key or the section signatures.
        /// </summary>
        static string I(double v) { return Calc.I(v); }
        /// <summary>
        /// Packs an x,y pair into a two-element array, the point format used by every path list in
        /// this file.
        /// </summary>
        static double[] pt(double x, double y) { return new[] { x, y }; }

        // ====================================================================
        // SIDE ELEVATION
        // ====================================================================
        public static Dwg DamElev(Mong it, Dictionary<string, double> p, Res r)
        {
            // S scales every paper-space offset below (6 * S, 1.5 * S and so on), so the gaps
            // between rows, chains and text grow with the drawing scale while bar geometry stays
            // in model units.
            double S = G("sDet");
            Dwg d = new Dwg(S);
            // x runs along the beam in the same coordinates as g.Ax, and y is height with the beam
            // top at H; soffits come from g.Bot(i) per span.
            BeamGeo g = new BeamGeo(p, Calc.SpansOf(p));
            double c = g.c, H = g.Ht, dd = p["dd"];
            // height of the column stubs drawn above and below the beam
            double hUp = Math.Max(Math.Max(500, H), G("cotKtD") * S);
            double hDown = Math.Max(Math.Max(500, H), G("cotKtD") * S);
            // The lowest soffit over all spans; the bottom tag row and the lower section marks are
            // measured from it, so they clear the deepest span.
            double botMin = Enumerable.Range(0, g.N).Min(delegate (int i) { return g.Bot(i); });
            // the local soffit level next to a support
            Func<int, double> pocketTop = delegate (int k) {
                // For support k this takes the lower of the two neighbouring soffits, clamping the
                // index so the first and last supports read their only span twice; the stub then
                // starts hDown below that level.
                return Math.Min(g.Bot(Math.Max(0, k - 1)), g.Bot(Math.Min(g.N - 1, k)));
            };

            List<BeamExtra> ex = BeamExtra.Of(p);
            // When BeamExtra.Of returns any extras, the drawing is in folded mode: the support-bar
            // and span-bar blocks are skipped, extras are drawn in lanes instead, and section
            // marks come from Cuts.
            bool folded = ex.Count > 0;
            // mk merges identical extra bars over the same range into one tag, prints intermediate
            // span heights as text and shows a height range in the title.
            bool mk = G("kcMcVt") > 0;
            // The elevation each extra bar was drawn at, keyed by its extra key, so the lap ovals
            // further down land on that bar's line.
            Dictionary<string, double> exZ = new Dictionary<string, double>();
            double dpcN;
            // The count of hatched rectangles described by the keys "dpc{j}x", "dpc{j}b",
            // "dpc{j}z" and "dpc{j}h"; without "dpcN" there are none.
            int ndc = p.TryGetValue("dpcN", out dpcN) ? (int)dpcN : 0;
            Func<double, double, bool> onCoc = delegate (double a, double b)
            {
                // True when the midpoint of [a, b] lies within half a rectangle's width plus 1 of
                // its centre. For example, a centre at 3000 with width 400 matches midpoints from
                // 2799 to 3201.
                for (int j = 0; j < ndc; j++)
                    if (Math.Abs(p["dpc" + j + "x"] - (a + b) / 2) <= p["dpc" + j + "b"] / 2 + 1)
                        return true;
                return false;
            };
            // One pass per support from 0 to N; each support's extent is Ax[i] - CL[i] to Ax[i] +
            // CR[i].
            for (int i = 0; i <= g.N; i++)
            {
                double xL = g.Ax[i] - g.CL[i], xR = g.Ax[i] + g.CR[i];
                // A support narrower than 1 has nothing to draw, so it gets no stub or seat.
                if (xR - xL < 1) continue;
                double pocketY = pocketTop(i) - hDown;
                // These are the soffit levels on each side of the support. At an end support with
                // no cantilever that side has no beam, so the stub edge runs up to H.
                double botL = i > 0 ? g.Bot(i - 1) : g.CantL ? g.Bot(0) : H,
                       botR = i < g.N ? g.Bot(i) : g.CantR ? g.Bot(g.N - 1) : H;
                double seatDepth;
                // A positive "gd{i}" replaces the column with a hatched seat from H - seatDepth up
                // to H. It is skipped where a dpc rectangle already sits there, and in both cases
                // continue stops the column stub from being drawn.
                if (p.TryGetValue("gd" + i, out seatDepth) && seatDepth > 0) // a seat under the beam end
                {
                    if (!onCoc(xL, xR))
                    {
                        double seatY = H - seatDepth;
                        // A seat side edge is drawn only where the seat bottom lies more than 0.5
                        // below the adjacent soffit; otherwise the soffit line already closes it.
                        if (seatY < botL - 0.5) d.L(xL, seatY, xL, botL, "BT");
                        if (seatY < botR - 0.5) d.L(xR, seatY, xR, botR, "BT");
                        d.L(xL, seatY, xR, seatY, "BT");
                        d.L(xL, H, xR, H, "BT");
                        d.Hatch(new List<double[]> { pt(xL, seatY), pt(xR, seatY), pt(xR, H), pt(xL, H) },
                            "ANSI31", 0.6, 0, "HATCH");
                    }
                    continue;
                }
                d.L(xL, pocketY, xL, botL, "BT");
                d.L(xR, pocketY, xR, botR, "BT");
                // the column continues above the beam top
                double sideL = i > 0 || g.CantL ? H - g.Dz(xL - 1) : H,
                       sideR = i < g.N || g.CantR ? H - g.Dz(xR + 1) : H;
                d.L(xL, sideL, xL, H + hUp, "BT");
                d.L(xR, sideR, xR, H + hUp, "BT");
                // Break marks at the bottom and top of the stubs show that the columns continue.
                d.Brk(xL, xR, pocketY); d.Brk(xL, xR, H + hUp);
            }
            for (int j = 0; j < ndc; j++)
            {
                // Each rectangle hangs from H - z down by h, centred on x with width b; it is
                // closed and hatched.
                double cxj = p["dpc" + j + "x"], bwj = p["dpc" + j + "b"], ztj = H - p["dpc" + j + "z"],
                    zbj = ztj - p["dpc" + j + "h"];
                var s = new List<double[]> { pt(cxj - bwj / 2, zbj), pt(cxj + bwj / 2, zbj), pt(cxj + bwj / 2, ztj), pt(cxj - bwj / 2, ztj) };
                d.P(s, true, "BT");
                d.Hatch(s, "ANSI31", 0.6, 0, "HATCH");
            }

            // soffit + top outline
            List<List<double[]>> soffit = new List<List<double[]>>();
            // Each soffit entry is {x start, x end, soffit level}; a cantilever takes the soffit
            // of the first or last span.
            if (g.CantL) soffit.Add(new List<double[]> { new[] { g.xs, g.Ax[0] - g.CL[0], g.Bot(0) } });
            for (int i = 0; i < g.N; i++)
                soffit.Add(new List<double[]> { new[] { g.FaceL(i), g.FaceR(i), g.Bot(i) } });
            if (g.CantR) soffit.Add(new List<double[]> { new[] { g.Total + g.CR[g.N], g.xe, g.Bot(g.N - 1) } });
            foreach (List<double[]> s in soffit)
            {
                // The soffit goes in as one straight line. The top edge above it is split at the
                // Hd knots, because the top level can change inside one piece.
                d.L(s[0][0], s[0][2], s[0][1], s[0][2], "BT");
                List<double> knots = new List<double> { s[0][0], s[0][1] };
                // The knots are the piece ends plus every Hd start and end, kept only inside the
                // rounded piece. Each gap gets its own level from Dz at its midpoint. For example,
                // a piece 0..6000 with an Hd entry 2000..3000 yields sub-pieces 0-2000, 2000-3000
                // and 3000-6000.
                foreach (double[] bzk in g.Hd) { knots.Add(bzk[0]); knots.Add(bzk[1]); }
                double[] bv = Calc.Uniq(knots).Where(delegate (double x) { return x >= Math.Round(s[0][0]) && x <= Math.Round(s[0][1]); }).ToArray();
                for (int bw = 0; bw + 1 < bv.Length; bw++)
                {
                    double bx = H - g.Dz((bv[bw] + bv[bw + 1]) / 2);
                    d.L(bv[bw], bx, bv[bw + 1], bx, "BT");
                    // With a slab thickness hs, a dashed line hs below each top piece follows the
                    // same steps.
                    if (g.hs > 0) d.L(bv[bw], bx - g.hs, bv[bw + 1], bx - g.hs, "LOT", "DASHED");
                    if (bw > 0)
                    {
                        double by = H - g.Dz((bv[bw - 1] + bv[bw]) / 2);
                        // A vertical step is drawn only where neighbouring top levels differ by
                        // more than 0.5, so equal pieces join without a tick.
                        if (Math.Abs(by - bx) > 0.5) d.L(bv[bw], by, bv[bw], bx, "BT");
                    }
                }
            }
            // Closes each cantilever end from its soffit up to the local top level.
            if (g.CantL) d.L(g.xs, g.Bot(0), g.xs, H - g.Dz(g.xs), "BT");
            if (g.CantR) d.L(g.xe, g.Bot(g.N - 1), g.xe, H - g.Dz(g.xe), "BT");

            // main top and bottom bars (second layer drawn when the bundle needs two layers)
            double zT = H - g.CT - dd - p["dTop"] / 2;
            Func<int, double> zB = delegate (int i) { return g.Bot(i) + c + dd + p["dBot"] / 2; };
            // When OuterCount fits fewer than nTop bars in the outer layer, the rest go to a
            // second layer one pitch inward; the same test applies to the bottom bars.
            bool twoT = BeamCalc.OuterCount((int)p["nTop"], BeamCalc.Layers(p, "lTop")) < (int)p["nTop"];
            bool twoB = BeamCalc.OuterCount((int)p["nBot"], BeamCalc.Layers(p, "lBot")) < (int)p["nBot"];
            double pT = BeamCalc.LayerPitch(p["dTop"]), pB = BeamCalc.LayerPitch(p["dBot"]);
            double zTop2 = zT - pT;                                       // second top-layer elevation
            // Support bars sit below the lowest top layer by a clear gap of max(25, dG1) plus half
            // of both diameters. For example, dTop = 20 and dG1 = 18 with one layer give zT2 = zT
            // - 25 - 19.
            double zT2 = (twoT ? zTop2 : zT) - Math.Max(25, p["dG1"]) - (p["dTop"] + p["dG1"]) / 2; // support bars lifted so the layers clear
            // With a positive KeoL the top bar runs KeoL past the beam end and gets no bent leg
            // (eL = 0); otherwise it stops EndIn short of the end and bends down eL.
            double xTopL = g.KeoL > 0 ? g.xs - g.KeoL : g.xs + g.EndIn(true, 0),
                   xTopR = g.KeoR > 0 ? g.xe + g.KeoR : g.xe - g.EndIn(false, 0);
            double eL = g.KeoL > 0 ? 0 : BeamCalc.EndL(p, g), eR = g.KeoR > 0 ? 0 : BeamCalc.EndR(p, g);
            var pathT = new List<double[]>();
            // The leg's lower point at a cantilever end is InHL minus half of both bar diameters;
            // at an ordinary end it is eL. Either way it is measured from the step-adjusted top
            // level at that x.
            if (g.CantL || eL > 0) pathT.Add(pt(xTopL, zT - g.TopOff(xTopL) - (g.CantL ? g.InHL - (p["dTop"] + p["dBot"]) / 2 : eL)));
            // TopPath supplies the points between the ends so the bar follows every top step.
            pathT.AddRange(g.TopPath(xTopL, xTopR, zT));
            if (g.CantR || eR > 0) pathT.Add(pt(xTopR, zT - g.TopOff(xTopR) - (g.CantR ? g.InHR - (p["dTop"] + p["dBot"]) / 2 : eR)));
            d.P(pathT, false, "THEP");
            // An extension into the slab gets its own dimension and a label 5.6 S above the beam
            // top.
            if (g.KeoL > 0)
            {
                d.DimH(xTopL, g.xs, H, H + 5 * S);
                d.T((xTopL + g.xs) / 2, H + 5.6 * S, "KÉO VÀO SÀN", 1.8, 'c', 'b');
            }
            if (g.KeoR > 0)
            {
                d.DimH(g.xe, xTopR, H, H + 5 * S);
                d.T((xTopR + g.xe) / 2, H + 5.6 * S, "KÉO VÀO SÀN", 1.8, 'c', 'b');
            }
            // With hook set, the second-layer legs are shortened by one pitch (floored at 0) so
            // they nest inside the first layer's legs; without it they keep the full leg length.
            double hook = G("kcMocH") > 0 ? 1 : 0;
            if (twoT)
            {
                // The second top layer is inset by one pitch at each end so its ends sit inside
                // the first layer's bends.
                double x2L = xTopL + pT, x2R = xTopR - pT;
                var pT2 = new List<double[]> { pt(x2L, zTop2 - g.TopOff(x2L) - (g.CantL ? g.InHL - (p["dTop"] + p["dBot"]) / 2 - pT : hook > 0 ? Math.Max(0, eL - pT) : eL)) };
                pT2.AddRange(g.TopPath(x2L, x2R, zTop2));
                pT2.Add(pt(x2R, zTop2 - g.TopOff(x2R) - (g.CantR ? g.InHR - (p["dTop"] + p["dBot"]) / 2 - pT : hook > 0 ? Math.Max(0, eR - pT) : eR)));
                d.P(pT2, false, "THEP");
            }

            // With equal span heights one bottom bar runs the whole beam at zB(0); otherwise each
            // span gets its own bar from SpanBot, which returns its two ends and its two leg
            // lengths.
            if (g.SameH)
            {
                double xBL = g.xs + g.EndIn(true, 1), xBR = g.xe - g.EndIn(false, 1);
                // A cantilever leg rises InHL minus half of both diameters; at other ends BotL and
                // BotR give the leg.
                double legL = g.CantL ? g.InHL - (p["dTop"] + p["dBot"]) / 2 : BeamCalc.BotL(p, g),
                       legR = g.CantR ? g.InHR - (p["dTop"] + p["dBot"]) / 2 : BeamCalc.BotR(p, g);
                var s1 = new List<double[]> { pt(xBL, zB(0) + legL), pt(xBL, zB(0)), pt(xBR, zB(0)), pt(xBR, zB(0) + legR) };
                d.P(s1, false, "THEP");
                if (twoB)
                {
                    double x2bL = xBL + pB, x2bR = xBR - pB, z2b = zB(0) + pB;
                    var s1b = new List<double[]>();
                    s1b.Add(pt(x2bL, z2b + (g.CantL ? legL - pB : hook > 0 ? Math.Max(0, legL - pB) : legL)));
                    s1b.Add(pt(x2bL, z2b)); s1b.Add(pt(x2bR, z2b));
                    s1b.Add(pt(x2bR, z2b + (g.CantR ? legR - pB : hook > 0 ? Math.Max(0, legR - pB) : legR)));
                    d.P(s1b, false, "THEP");
                }
            }
            else
                for (int i = 0; i < g.N; i++)
                {
                    double s2l, s2r, s2b0, s2b1;
                    BeamCalc.SpanBot(p, g, i, out s2l, out s2r, out s2b0, out s2b1);
                    // Odd spans are raised 15 so that span bars overlapping at a support are drawn
                    // apart instead of on one line.
                    double zRow = zB(i) + (i % 2 == 1 ? 15 : 0);
                    d.P(new List<double[]> { pt(s2l, zRow + s2b0), pt(s2l, zRow), pt(s2r, zRow), pt(s2r, zRow + s2b1) }, false, "THEP");
                    if (twoB)
                    {
                        double zRow2 = zRow + pB;
                        d.P(new List<double[]> { pt(s2l + pB, zRow2 + (hook > 0 ? Math.Max(0, s2b0 - pB) : s2b0)), pt(s2l + pB, zRow2), pt(s2r - pB, zRow2), pt(s2r - pB, zRow2 + (hook > 0 ? Math.Max(0, s2b1 - pB) : s2b1)) }, false, "THEP");
                    }
                }

            // callouts: one row above the beam, one below
            double midSpan0 = (g.FaceL(0) + g.FaceR(0)) / 2, ln0 = g.Ln(0);
            // d1 and d2 are the main top and bottom bars; st is the first bar whose name starts
            // with the stirrup prefix and serves as the default stirrup mark.
            Bar d1 = r.BarOf("d1"), d2 = r.BarOf("d2"),
                st = r.Bars.FirstOrDefault(delegate (Bar b) { return b.Name.StartsWith("Thép đai dầm"); });

            double yTopRow = H + 6 * S, yBotRow = botMin - 6 * S;
            // The pool holds the bars of split runs first, then every bar whose Key has no '#';
            // findBar searches it in that order.
            List<Bar> pool = r.Runs.Where(delegate (BeamRun q) { return q.Split; }).Select(delegate (BeamRun q)
            { return q.Bar; }).Distinct().Concat(r.Bars.Where(delegate (Bar b)
            { return (b.Key ?? "").IndexOf('#') < 0; })).ToList();
            // Returns the first pool bar with the name prefix whose measured dimension is within
            // 1.5 of len (Dims[1] for types "U" and "Un", Dims[0] otherwise). Failing that, it
            // returns the first bar with the prefix, or null. For example, len 2400 matches
            // Dims[0] = 2401.
            Func<string, double, Bar> findBar = delegate (string pre, double len)
            {
                return pool.FirstOrDefault(delegate (Bar b)
                {
                    if (!b.Name.StartsWith(pre)) return false;
                    int[] a = b.Dims;
                    return Math.Abs(a[b.Type == "U" || b.Type == "Un" ? 1 : 0] - len) <= 1.5; // a U bar is matched on its leg
                }) ?? pool.FirstOrDefault(delegate (Bar b) { return b.Name.StartsWith(pre); });
            };
            List<Co> topG = new List<Co>(), botG = new List<Co>();
            // Tag anchors sit at different fractions of the clear span (0.42, 0.30, 0.55, 0.14
            // past midspan, 0.72) so tags of different bars spread along the beam rather than
            // stacking.
            double xTop1 = g.FaceL(0) + 0.42 * ln0;
            topG.Add(new Co(xTop1, zT - g.TopOff(xTop1), d1.Mk, d1.Lab));
            if (g.SameH)
            {
                double sx2 = g.FaceL(0) + 0.30 * ln0;
                botG.Add(new Co(sx2, zB(0), d2.Mk, d2.Lab));
            }
            else for (int i = 0; i < g.N; i++)
                {
                    double bebL, bebR, feb0, feb1; BeamCalc.SpanBot(p, g, i, out bebL, out bebR, out feb0, out feb1);
                    Bar a = findBar("Thép chủ dưới", Math.Round(bebR - bebL));
                    double x = g.FaceL(i) + 0.30 * g.Ln(i);
                    if (a != null) botG.Add(new Co(x, zB(i) + (i % 2 == 1 ? 15 : 0), a.Mk, a.Lab));
                }
            if (p["nG1"] > 0 && !folded)
            {
                // Support bars reach kG times the adjacent clear span past the support's side
                // width, or at an end to the end inset. For example, kG = 0.25, Ln = 6000 and a
                // left width of 200 give L = 1700.
                for (int i = 0; i <= g.N; i++)
                {
                    double L = i == 0 ? (g.CantL ? g.cL - g.EndIn(true, 2) : g.CL[0] - g.EndIn(true, 2)) : p["kG"] * g.Ln(i - 1) + g.CL[i],
                           R = i == g.N ? (g.CantR ? g.cR - g.EndIn(false, 2) : g.CR[g.N] - g.EndIn(false, 2)) : p["kG"] * g.Ln(i) + g.CR[i];
                    double x1 = g.Ax[i] - L, x2 = g.Ax[i] + R;
                    var pts = new List<double[]>();
                    // Only ends without a cantilever get a bent leg; over a cantilever the bar
                    // runs straight along TopPath.
                    if (i == 0 && !g.CantL) pts.Add(pt(x1, zT2 - g.TopOff(x1) - eL));          // bent end leg
                    pts.AddRange(g.TopPath(x1, x2, zT2));
                    if (i == g.N && !g.CantR) pts.Add(pt(x2, zT2 - g.TopOff(x2) - eR));
                    d.P(pts, false, "THEP");
                    // The tag is matched on the total length L + R, rounded.
                    Bar a = findBar("Thép mũ gối", Math.Round(L + R));
                    // The tag sits 55% of the way along the part outside the support: on the right
                    // side normally, on the left side for the last support.
                    double x = i == g.N ? x1 + (g.Ax[i] - g.CL[i] - x1) * 0.55 : g.Ax[i] + g.CR[i] + (x2 - g.Ax[i] - g.CR[i]) * 0.55;
                    if (a != null) topG.Add(new Co(x, zT2 - g.TopOff(x), a.Mk, a.Lab));
                }
            }
            if (p["nN1"] > 0 && !folded)
            {
                for (int i = 0; i < g.N; i++)
                {
                    // Span bars are centred at midspan with length kN * Ln and lifted above the
                    // bottom layer or layers by max(25, dN1) plus half of both diameters.
                    double mid = (g.FaceL(i) + g.FaceR(i)) / 2, half = p["kN"] * g.Ln(i) / 2, sz = zB(i) + (twoB ? pB : 0) + Math.Max(25, p["dN1"]) + (p["dBot"] + p["dN1"]) / 2; // lifted so the layers clear
                    d.L(mid - half, sz, mid + half, sz, "THEP");
                    Bar a = findBar("Thép gia cường nhịp", Math.Round(p["kN"] * g.Ln(i)));
                    double cxN = mid + 0.14 * g.Ln(i);
                    if (a != null) botG.Add(new Co(cxN, sz, a.Mk, a.Lab));
                }
            }

            // extra bars: each kind/layer gets lanes so overlapping bars are drawn apart
            List<double> tcut = new List<double>(), bcut = new List<double>();
            if (folded)
            {
                // Lanes are assigned per side and layer, with extras in order of start A. Each
                // lane remembers the end of its last bar, and a bar takes the first lane whose end
                // is not past A - 1, opening a new lane otherwise. For example, [0,3000],
                // [2000,5000] and [3500,6000] get lanes 0, 1 and 0.
                Dictionary<int, int> laneOf = new Dictionary<int, int>();
                Dictionary<string, List<double>> laneEnd = new Dictionary<string, List<double>>();
                foreach (BeamExtra e in ex.OrderBy(delegate (BeamExtra q) { return q.A; }))
                {
                    string key = (e.Top ? "T" : "B") + e.Lay;
                    List<double> ends;
                    if (!laneEnd.TryGetValue(key, out ends))
                    {
                        ends = new List<double>();
                        laneEnd[key] = ends;
                    }
                    int lane = 0;
                    while (lane < ends.Count && ends[lane] > e.A - 1) lane++;
                    if (lane == ends.Count) ends.Add(e.B);
                    else ends[lane] = e.B;
                    laneOf[e.I] = lane;
                }
                Dictionary<string, Co> grpCo = new Dictionary<string, Co>();
                Dictionary<string, int> grpN = new Dictionary<string, int>();
                Dictionary<string, string> grpKey = new Dictionary<string, string>();
                foreach (BeamExtra e in ex)
                {
                    Bar eb;
                    // An extra with no bar under its key in r.At is not drawn, and its ends are
                    // not chained.
                    if (!r.At.TryGetValue(e.Key, out eb)) continue;
                    // The group key is built from mark, side, layer and the formatted ends, only
                    // when mk is on; without mk every extra gets its own tag.
                    string gk = mk ? eb.Mk + "|" + e.Top + "|" + e.Lay + "|" + I(e.A) + "|" + I(e.B) : null;
                    if (gk != null && grpCo.ContainsKey(gk))
                    {
                        // the same bar over the same range: one callout with the summed count
                        grpN[gk] = grpN[gk] + e.N;
                        // The entry already placed in the tag list is relabelled with the summed
                        // count, and the merged extra reuses the first one's elevation in exZ.
                        grpCo[gk].Lab = Calc.LabN(grpN[gk], e.D);
                        exZ[e.Key] = exZ[grpKey[gk]];
                        continue;
                    }
                    double xa, xb, hookA, hookB;
                    BeamCalc.ExtraEnds(e, p, g, out xa, out xb, out hookA, out hookB);
                    int sp = g.SpanAt((xa + xb) / 2);
                    // Each lane lifts a further 30 from the layer, starting at 30; lane 2 sits 90
                    // off its layer.
                    double lift = 30 + 30 * laneOf[e.I];
                    // Top extras hang below the first or second top layer. Bottom extras rise
                    // above zB of the span containing their midpoint, with a second layer adding
                    // one pitch, or two when the main bottom bars already use two layers.
                    double z = e.Top ? (e.Lay == 2 ? (twoT ? zTop2 : zT) - pT : zT) - lift
                                     : (e.Lay == 2 ? zB(sp) + (twoB ? pB : 0) + pB : zB(sp)) + lift;
                    double sgn = e.Top ? -1 : 1;
                    var path = new List<double[]>();
                    // zr removes the lane lift again, so hook legs are measured from the layer
                    // itself rather than from the lifted drawing line.
                    double zr = z + (e.Top ? lift : -lift);
                    Func<double, double> off = delegate (double xx) { return e.Top ? g.TopOff(xx) : 0; };
                    List<double[]> run = e.Top ? g.TopPath(xa, xb, z) : new List<double[]> { pt(xa, z), pt(xb, z) };
                    double offA = z - run[0][1], offB = z - run[run.Count - 1][1];
                    Func<double, double, double, bool, double> legEnd = delegate (double xx, double oo, double l, bool cant)
                    {
                        // At an ordinary end the leg runs hook length l from zr, downward for top
                        // bars and upward for bottom bars. At a cantilever end it runs l from the
                        // bar but is clamped so it does not pass the opposite layer: not below
                        // zB(sp) for top bars and not above the local top layer for bottom bars.
                        return !cant ? zr - oo + sgn * l : e.Top ? Math.Max(z - oo - l, zB(sp)) : Math.Min(z + l, zT - g.TopOff(xx));
                    };
                    if (hookA > 0) path.Add(pt(xa, legEnd(xa, offA, hookA, g.CantL)));
                    path.AddRange(run);
                    if (hookB > 0) path.Add(pt(xb, legEnd(xb, offB, hookB, g.CantR)));
                    d.P(path, false, "THEP");
                    // Short ticks 40 either side of the bar line mark where each extra starts and
                    // ends.
                    d.L(xa, z - offA - 40, xa, z - offA + 40, "THEP");
                    d.L(xb, z - offB - 40, xb, z - offB + 40, "THEP");
                    // Top tags sit at 50% and bottom tags at 62% of the bar, so a top and a bottom
                    // extra over the same range do not line up vertically.
                    double tx = xa + (xb - xa) * (e.Top ? 0.5 : 0.62);
                    Co co = new Co(tx, z - off(tx), eb.Mk, eb.Lab);
                    (e.Top ? topG : botG).Add(co);
                    exZ[e.Key] = z;
                    if (gk != null)
                    {
                        grpCo[gk] = co;
                        grpN[gk] = e.N;
                        grpKey[gk] = e.Key;
                    }
                    foreach (double xk in new[] { xa, xb })
                        if (xk > g.xs + 60 && xk < g.xe - 60) (e.Top ? tcut : bcut).Add(xk);
                }
            }
            // hanger bars
            foreach (BeamHanger hg in g.Vb)
            {
                Bar hb;
                if (!r.At.TryGetValue("vb" + hg.I, out hb)) continue;
                List<double[]> hp = g.VbPath(hg);
                d.P(hp, false, "THEP");
                // The tag sits at the hanger's X on the height of the third path point; the first
                // and sixth path points go to the bottom end chain.
                botG.Add(new Co(hg.X, hp[2][1], hb.Mk, Calc.LabN(hg.N, hg.D)));
                bcut.Add(hp[0][0]);
                bcut.Add(hp[5][0]);
            }
            // extra stirrups: one callout per group and height
            List<double[]> gcPos = BeamCalc.GcPos(p, g);
            if (gcPos.Count > 0)
            {
                // The "daigc" text is split on spaces, commas and semicolons, and each item on
                // '/'. Items with at least three fields are kept, and a non-blank fourth field
                // becomes a note for the zones that list that item in M.
                List<string[]> gcn = it.TS("daigc").Split(new char[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(delegate (string s0) { return s0.Split('/'); })
                    .Where(delegate (string[] f) { return f.Length >= 3; }).ToList();
                string gcLab = "Ø" + I(dd) + "a" + I(BeamCalc.GcStep(dd));
                List<BeamCalc.GcZone> zones = BeamCalc.GcMerged(p);
                // Positions are grouped by group index and, when there are top steps, by the
                // rounded local height, so each group and height gets one tag.
                foreach (var grp in gcPos.GroupBy(q => new { I = (int)q[2], Z = g.HasHd ? Math.Round(g.Hi((int)q[1]) - g.Dz(q[0])) : 0 }))
                {
                    List<double[]> pos = grp.OrderBy(delegate (double[] q) { return q[0]; }).ToList();
                    int sp = (int)pos[0][1];
                    // The bar is found by "dgh" plus the local height, then by "dg" plus the span;
                    // a group with neither is not tagged.
                    Bar gb = At(r, "dgh" + I(g.Hi(sp) - g.Dz(pos[0][0]))) ?? At(r, "dg" + sp);
                    if (gb == null) continue;
                    BeamCalc.GcZone zone = zones.First(delegate (BeamCalc.GcZone z) { return z.I == grp.Key.I; });
                    double xc = zone.X;
                    // nL and nR count positions left and right of the zone centre. 3 and 3 give
                    // "2x3", 2 and 3 give "2+3", and 0 and 4 give "4".
                    int nL = pos.Count(delegate (double[] q) { return q[0] < xc; }), nR = pos.Count - nL;
                    List<string> notes = zone.M.Where(delegate (int j) { return j < gcn.Count && gcn[j].Length > 3 && gcn[j][3].Trim().Length > 0; })
                        .Select(delegate (int j) { return gcn[j][3].Trim(); }).Distinct().ToList();
                    string note = notes.Count > 0 ? " (" + string.Join("/", notes) + ")" : "";
                    string cnt = nL <= 0 || nR <= 0 ? (nL + nR).ToString() : nL == nR ? "2x" + nL : nL + "+" + nR;
                    Co co = new Co(pos[0][0], g.Bot(sp) + (H - g.Bot(sp)) * 0.5, gb.Mk, cnt + gcLab + note);
                    // Every further position of the group is added to More at the entry's Ty, so
                    // one tag covers the whole group.
                    co.More.AddRange(pos.Skip(1).Select(delegate (double[] q) { return pt(q[0], co.Ty); }));
                    botG.Add(co);
                    bcut.Add(xc);
                }
            }
            // The bottom row is placed only now, after hangers and extra stirrups have added
            // theirs; the top row waits for the erection bars.
            d.TagRow(botG, yBotRow);

            // erection bars
            Bar gia = r.BarOf("gi");
            // giaSp lists the spans a run overlaps by more than 1 on both sides. giaZ puts the bar
            // at half the smallest of those span heights below H, falling back to the minimum of
            // Hh when the run overlaps no span.
            Func<BeamRun, List<int>> giaSp = delegate (BeamRun ru)
            {
                return Enumerable.Range(0, g.N).Where(delegate (int i) { return g.FaceR(i) > ru.X1 + 1 && g.FaceL(i) < ru.X2 - 1; }).ToList();
            };
            Func<BeamRun, double> giaZ = delegate (BeamRun ru)
            {
                return H - giaSp(ru).Select(delegate (int i) { return g.Hi(i); }).DefaultIfEmpty(g.Hh.Min()).Min() / 2;
            };
            // With kcGiaH set, each "gi" run with a bar is drawn and tagged on its own; otherwise
            // one erection bar spans from xTopL to xTopR at half the smallest height.
            if (G("kcGiaH") > 0)
            {
                foreach (BeamRun gr in r.Runs.Where(delegate (BeamRun q) { return q.Key == "gi" && q.Bar != null; }))
                {
                    double gz = giaZ(gr);
                    d.L(gr.X1, gz, gr.X2, gz, "THEP");
                    int gs = giaSp(gr).DefaultIfEmpty(0).First();
                    double gxl = g.FaceL(gs) + 0.72 * g.Ln(gs);
                    topG.Add(new Co(gxl, gz, gr.Bar.Mk, gr.Bar.Lab));
                }
            }
            else if (gia != null)
            {
                double gz = H - g.Hh.Min() / 2;
                d.L(xTopL, gz, xTopR, gz, "THEP");
                double gxl = g.FaceL(0) + 0.72 * ln0;
                topG.Add(new Co(gxl, gz, gia.Mk, gia.Lab));
            }
            d.TagRow(topG, yTopRow);

            // lap splices: an oval at every lap and one key per kind of lap
            if (G("kcMoiNoi") > 0)
            {
                // Chooses the line a run's laps sit on from its key. "d1" and "d2" are the main
                // bars, "bot{n}" the span bottoms with the odd-span lift, "sup…" the support bars,
                // "n{n}" the span bars and "gi" the erection bar. Extras use their recorded exZ
                // level, and anything else goes by the run's side.
                Func<BeamRun, double, double> lapZ = delegate (BeamRun ru, double x)
                {
                    string k = ru.Key;
                    if (k == "d1") return zT - g.TopOff(x);
                    if (k == "d2") return zB(0);
                    int b;
                    if (k.StartsWith("bot") && int.TryParse(k.Substring(3), out b))
                        return g.SameH ? zB(0) : zB(b) + (b % 2 == 1 ? 15 : 0);
                    if (k.StartsWith("sup")) return zT2 - g.TopOff(x);
                    if (k.StartsWith("n") && int.TryParse(k.Substring(1), out b))
                        return zB(b) + (twoB ? pB : 0) + Math.Max(25, p["dN1"]) + (p["dBot"] + p["dN1"]) / 2;
                    if (k == "gi") return G("kcGiaH") > 0 ? giaZ(ru) : H - g.Hh.Min() / 2;
                    double e;
                    if (exZ.TryGetValue(k, out e)) return e - (ru.Top ? g.TopOff(x) : 0);
                    return ru.Top ? zT - g.TopOff(x) : zB(g.SpanAt(x));
                };
                var keys = new List<Tuple<bool, double, double, string>>();
                foreach (BeamRun ru in r.Runs.Where(delegate (BeamRun q) { return q.Bar != null && q.N > 0; }))
                {
                    List<double> lv, rg;
                    double lp;
                    // Split runs already carry their lap centres, CA for pattern A and CB for
                    // pattern B when NB > 0. Other runs ask BeamLap.Plan and are skipped when it
                    // fails or finds no laps.
                    if (ru.Split) { lv = ru.CA; rg = ru.NB > 0 ? ru.CB : new List<double>(); lp = ru.Lap; }
                    else if (!BeamLap.Plan(g, ru, out lv, out rg, out lp)) continue;
                    if (lv.Count == 0) continue;
                    foreach (double bwc in lv.Concat(rg))
                        Oval(d, bwc, lapZ(ru, bwc), lp / 2 + 0.6 * S, 0.9 * S, "KT");
                    // The stagger distance from Tcvn.StaggerShift is appended only when there is a
                    // second set of laps.
                    string lab = "NỐI Ø" + I(ru.D) + " Llap=" + I(lp) + (rg.Count > 0 ? ", SO LE ≥" + I(Tcvn.StaggerShift(lp)) : "");
                    // One key per side and text: a run whose key text already exists on the same
                    // side gets ovals but no second key.
                    if (keys.Any(delegate (Tuple<bool, double, double, string> q) { return q.Item1 == ru.Top && q.Item4 == lab; })) continue;
                    // The key width is estimated at 1.3 S per character and centred on the first
                    // lap. It is then pushed right past each same-side key it would overlap, in
                    // order of start, with a gap of S. For example, a key at 1000-1800 moves a new
                    // key at 1500-2100 to start at 1800 + S.
                    double kw = 1.3 * S * lab.Length, kx0 = lv[0] - kw / 2;
                    foreach (Tuple<bool, double, double, string> kb in keys.Where(delegate (Tuple<bool, double, double, string> q)
                    { return q.Item1 == ru.Top; }).OrderBy(delegate (Tuple<bool, double, double, string> q) { return q.Item2; }))
                        if (kx0 < kb.Item3 + S && kx0 + kw > kb.Item2 - S) kx0 = kb.Item3 + S; // never overlap another key
                    keys.Add(Tuple.Create(ru.Top, kx0, kx0 + kw, lab));
                    if (ru.Top) d.T(kx0 + kw / 2, H + 1 * S, lab, 2, 'c', 'b', 0, "KT");
                    else d.T(kx0 + kw / 2, g.Bot(g.SpanAt(lv[0])) - 1 * S, lab, 2, 'c', 't', 0, "KT");
                }
            }
            // stirrups
            for (int i = 0; i < g.N; i++)
                foreach (double bx in BeamCalc.Stirrups(g, p, i))
                    d.L(bx, g.Bot(i) + c, bx, H - g.Dz(bx) - g.CT, "THEP");
            // A cantilever's stirrups use s1 both as start and field spacing, between the beam end
            // and the support side.
            if (g.CantL) foreach (double bx in BeamCalc.Stirrups(g.xs, -g.CL[0], p["s1"], p["s1"], true))
                    d.L(bx, g.Bot(0) + c, bx, H - g.Dz(bx) - g.CT, "THEP");
            if (g.CantR) foreach (double bx in BeamCalc.Stirrups(g.Total + g.CR[g.N], g.xe, p["s1"], p["s1"], true))
                    d.L(bx, g.Bot(g.N - 1) + c, bx, H - g.Dz(bx) - g.CT, "THEP");
            // Extra stirrups are drawn at every GcPos entry with the same vertical limits.
            foreach (double[] z in BeamCalc.GcPos(p, g))
            {
                int sp = (int)z[1];
                d.L(z[0], g.Bot(sp) + c, z[0], H - g.Dz(z[0]) - g.CT, "THEP");
            }
            // section marks
            if (folded)
            {
                // In folded mode the marks come from Cuts, labelled with the part of the name
                // before '-'.
                foreach (BeamCut bct in Cuts(g, p, ex, r))
                {
                    string nm = bct.Name.Split('-')[0];
                    d.SecMark(bct.X, H + hUp * 0.5 + 2 * S, 0, 1, nm);
                    d.SecMark(bct.X, botMin - hDown * 0.5 - 2 * S, 0, -1, nm);
                }
            }
            else
            {
                // Otherwise each distinct span gets a support mark at Ln/10 from its left face and
                // a middle mark at midspan (first span) or 40% of Ln. Marks are numbered in pairs
                // 2j+1 and 2j+2, so the third listed span gets 5 and 6.
                List<int> ck = SecSpans(g); // the spans that have a distinct section
                for (int j = 0; j < ck.Count; j++)
                {
                    int i = ck[j];
                    double gx = g.FaceL(i) + g.Ln(i) / 10;
                    double nx = i == 0 ? midSpan0 : g.FaceL(i) + 0.40 * g.Ln(i);
                    int k1 = 2 * j + 1, k2 = 2 * j + 2;
                    string s1l = k1.ToString(), s2l = k2.ToString();
                    // With OneSec only the middle position is marked, numbered j + 1.
                    if (OneSec(p))
                    {
                        k1 = j + 1; s1l = k1.ToString();
                        gx = nx;
                    }
                    d.SecMark(gx, H + hUp * 0.5 + 2 * S, 0, 1, s1l); d.SecMark(gx, botMin - hDown * 0.5 - 2 * S, 0, -1, s1l);
                    if (!OneSec(p))
                    {
                        d.SecMark(nx, H + hUp * 0.5 + 2 * S, 0, 1, s2l); d.SecMark(nx, botMin - hDown * 0.5 - 2 * S, 0, -1, s2l);
                    }
                }
            }

            // dimensions above the beam: supports, stirrup zones, top steps
            double zw0 = H + hUp + 1.5 * S, ew0 = zw0 + 6 * S;
            double yS = ew0 - 3.4 * S; // stirrup keys sit under the chain
            List<double> tk = new List<double> { g.xs, g.xe };
            for (int i = 0; i <= g.N; i++) { tk.Add(g.Ax[i] - g.CL[i]); tk.Add(g.Ax[i] + g.CR[i]); }
            // oneS holds when s1 and s2 agree within 0.5 and every SL and SR value matches s1
            // within 0.5.
            bool oneS = Math.Abs(p["s1"] - p["s2"]) < 0.5
                && g.SL.Concat(g.SR).All(delegate (double v) { return Math.Abs(v - p["s1"]) < 0.5; });
            for (int i = 0; i < g.N; i++)
            {
                tk.Add(g.FaceL(i));
                if (!oneS) { tk.Add(g.FaceL(i) + g.ZoneL(i)); tk.Add(g.FaceR(i) - g.ZoneR(i)); }
                tk.Add(g.FaceR(i));
            }
            foreach (double[] bz in g.Hd)
            {
                if (bz[0] > g.xs + 1) tk.Add(bz[0]);
                if (bz[1] < g.xe - 1) tk.Add(bz[1]);
            }
            d.ChainH(Calc.Uniq(tk), zw0, ew0);

            // yTie follows the highest chain drawn so far, and the title is placed above it.
            double yTie = ew0;
            // the chain of top extra-bar ends sits above the support chain
            if (tcut.Count > 0)
            {
                // Top extra-bar ends get their own chain above the support chain, tied to the axes
                // and the beam ends.
                double twc = ew0 + 6 * S;
                List<double> bvm = new List<double>(tcut) { g.xs, g.xe }; bvm.AddRange(g.Ax);
                d.ChainH(Calc.Uniq(bvm), ew0 + 1.5 * S, twc);
                yTie = twc;
            }
            string lcorb = "Ø" + I(dd) + "a" + I(p["s1"]);

            Bar stZ = st;
            // Centres a key of estimated width 5 S + 1.25 S per character on xc at yS. It reads
            // stZ when called, so each caller assigns stZ first to choose the mark, with "A" when
            // none is found.
            Action<double, string> mtk = delegate (double xc, string lab)
            {
                d.Key(xc - (5 * S + 1.25 * S * lab.Length) / 2 + 5 * S, yS, stZ != null ? stZ.Mk : "A", lab, false, true);
            };
            Func<string, double> akw = delegate (string lab) { return 5 * S + 1.25 * S * lab.Length; };
            // Stirrup bar for span i at x: by local height ("sth"), then by span ("st{i}"), then
            // the default st.
            Func<int, double, Bar> bkl = delegate (int i, double x)
            { return At(r, "sth" + I(g.Hi(i) - g.Dz(x))) ?? At(r, "st" + i) ?? st; };
            for (int i = 0; i < g.N; i++)
            {
                stZ = At(r, "st" + i) ?? st;
                double gx = g.FaceL(i), hx = g.FaceR(i), lx = g.ZoneL(i), rx = g.ZoneR(i);
                // With uniform spacing and no top steps one label covers the whole span.
                if (oneS && !g.HasHd) { mtk((gx + hx) / 2, lcorb); continue; } // one label owns the span
                var seg = new List<double[]>();                        // {centre, width, spacing} over one span
                if (oneS) seg.Add(new[] { (gx + hx) / 2, hx - gx, p["s1"] });
                else
                {
                    // Zones of width 1 or less are left out, so a span with no end zones keeps
                    // only its middle part.
                    if (lx > 1) seg.Add(new[] { gx + lx / 2, lx, g.SL[i] });
                    if (hx - rx - (gx + lx) > 1) seg.Add(new[] { (gx + lx + hx - rx) / 2, hx - rx - gx - lx, p["s2"] });
                    if (rx > 1) seg.Add(new[] { hx - rx / 2, rx, g.SR[i] });
                }
                // Each Hd start or end that falls more than 1 inside a part splits it into two
                // parts with the same spacing; the break lets each edge split at most one part.
                foreach (double[] bz in g.Hd)
                    foreach (double bx in new[] { bz[0], bz[1] })
                        for (int j = 0; j < seg.Count; j++)
                        {
                            double a1 = seg[j][0] - seg[j][1] / 2, b1 = seg[j][0] + seg[j][1] / 2;
                            if (bx > a1 + 1 && bx < b1 - 1)           // a break inside this part
                            {
                                double dg = seg[j][2];
                                seg[j] = new[] { (a1 + bx) / 2, bx - a1, dg };
                                seg.Insert(j + 1, new[] { (bx + b1) / 2, b1 - bx, dg });
                                break;
                            }
                        }
                // Working backward, neighbouring parts merge when both spacing and Dz agree within
                // 0.5. Splits that did not change the top level therefore vanish again.
                for (int j = seg.Count - 1; j > 0; j--)
                    if (Math.Abs(seg[j][2] - seg[j - 1][2]) < 0.5
                        && Math.Abs(g.Dz(seg[j][0]) - g.Dz(seg[j - 1][0])) < 0.5)
                    {
                        double a1 = seg[j - 1][0] - seg[j - 1][1] / 2, b1 = seg[j][0] + seg[j][1] / 2;
                        seg[j - 1] = new[] { (a1 + b1) / 2, b1 - a1, seg[j][2] };
                        seg.RemoveAt(j);
                    }
                // A part fits when its width is at least its key width plus 1.5 S.
                Func<double[], bool> segFits = delegate (double[] k)
                { return k[1] >= akw("Ø" + I(dd) + "a" + I(k[2])) + 1.5 * S; };
                List<double[]> hit = seg;
                bool whole = hit.All(segFits);
                if (whole)
                {
                    foreach (double[] q in seg)
                    {
                        stZ = bkl(i, q[0]);
                        mtk(q[0], "Ø" + I(dd) + "a" + I(q[2]));
                    }
                }
                else
                {
                    // parts that do not fit a key each: one callout per run of the same height,
                    // with every spacing it covers
                    var rws = new List<List<double[]>>();
                    foreach (double[] q in seg)
                    {
                        // Consecutive parts with the same Dz form one run, so each run is one
                        // stretch of constant height.
                        if (rws.Count == 0 || Math.Abs(g.Dz(rws.Last()[0][0]) - g.Dz(q[0])) > 0.5) rws.Add(new List<double[]>());
                        rws.Last().Add(q);
                    }
                    Func<List<double[]>, string> glab = delegate (List<double[]> gq)
                    {
                        var sps = new List<double>();
                        // Lists the spacings a run covers, dropping only consecutive repeats;
                        // spacings 100, 200 and 100 give "a100/200/100".
                        foreach (double[] q in gq) if (sps.Count == 0 || Math.Abs(sps.Last() - q[2]) > 0.5) sps.Add(q[2]);
                        return "Ø" + I(dd) + "a" + string.Join("/", sps.Select(delegate (double v) { return I(v); }));
                    };
                    Func<List<double[]>, double[]> gext = delegate (List<double[]> gq) { return new double[] { gq[0][0] - gq[0][1] / 2, gq.Last()[0] + gq.Last()[1] / 2 }; };
                    // Per-run labels are used only when there is more than one run and every run
                    // is wide enough for its own label; otherwise one label covers the span.
                    if (rws.Count > 1 && rws.All(delegate (List<double[]> gq)
                    { double[] gzp = gext(gq); return gzp[1] - gzp[0] >= akw(glab(gq)) + 1.5 * S; }))
                        foreach (List<double[]> gq in rws)
                        {
                            double[] gzp = gext(gq);
                            double gmid = (gzp[0] + gzp[1]) / 2;
                            stZ = bkl(i, gmid);
                            mtk(gmid, glab(gq));
                        }
                    else
                    {
                        stZ = bkl(i, (gx + hx) / 2);
                        mtk((gx + hx) / 2, glab(seg));             // the whole span: one label only
                    }
                }
            }

            // Cantilevers are labelled with s1 only; stZ is looked up at the cantilever's middle
            // before each key.
            stZ = bkl(0, (g.xs + g.Ax[0] - g.CL[0]) / 2);
            if (g.CantL) mtk((g.xs + g.Ax[0] - g.CL[0]) / 2, lcorb);
            stZ = bkl(g.N - 1, (g.Total + g.CR[g.N] + g.xe) / 2);
            if (g.CantR) mtk((g.Total + g.CR[g.N] + g.xe) / 2, lcorb);

            // chains below the beam: bottom extra-bar ends, faces, axes
            double yBase = botMin - hDown, pq = yBase;
            if (bcut.Count > 0)
            {
                pq = yBase - 6 * S;
                List<double> tk2 = new List<double>(bcut) { g.xs, g.xe }; tk2.AddRange(g.Ax);
                d.ChainH(Calc.Uniq(tk2), yBase, pq);
            }
            double yH = pq - 7 * S;                                    // faces and supports
            double yL = yH - 8 * S;                                    // axis to axis
            double yM = yL - 10 * S;                                   // axis tags
            List<double> tk3 = new List<double> { g.xs, g.xe };
            for (int i = 0; i < g.N; i++) { tk3.Add(g.FaceL(i)); tk3.Add(g.FaceR(i)); }
            for (int i = 0; i <= g.N; i++) { tk3.Add(g.Ax[i] - g.CL[i]); tk3.Add(g.Ax[i] + g.CR[i]); }
            d.ChainH(Calc.Uniq(tk3), pq, yH);
            List<double> ax = new List<double>(g.Ax);
            // Cantilever ends join the axis chain so the overhang length is dimensioned too.
            if (g.CantL) ax.Insert(0, g.xs);
            if (g.CantR) ax.Add(g.xe);
            d.ChainH(ax, pq, yL);
            // Axis names come from the "truc" text split on spaces, commas and semicolons;
            // supports beyond that list use Views.AxisNum(i).
            string[] tn = it.TS("truc").Split(new char[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i <= g.N; i++)
            {
                d.L(g.Ax[i], yBase - 2 * S, g.Ax[i], yM + 4 * S, "TRUC", "CENTER");
                d.L(g.Ax[i], H, g.Ax[i], H + hUp + 2 * S, "TRUC", "CENTER");
                d.AxisTag(g.Ax[i], yM, i < tn.Length ? tn[i] : Views.AxisNum(i));
            }

            // The left end gets a height chain of soffit, slab underside (when hs > 0) and top, 8
            // S outside the beam.
            double cql = H - g.Dz(g.xs), cqr = H - g.Dz(g.xe);
            d.ChainV(Calc.Uniq(g.hs > 0 ? new double[] { g.Bot(0), cql - g.hs, cql } : new double[] { g.Bot(0), cql }),
                g.xs, g.xs - 8 * S);
            // With differing heights, the last span's height goes on a chain at the right end.
            // Inner spans are marked at midspan, as text "h=" when mk is on, otherwise as a
            // vertical dimension; span 0 is covered by the left chain.
            if (!g.SameH) for (int i = 1; i < g.N; i++)
                {
                    if (i == g.N - 1) d.ChainV(Calc.Uniq(g.hs > 0 ? new double[] { g.Bot(i), cqr - g.hs, cqr } : new double[] { g.Bot(i), cqr }),
                        g.xe, g.xe + 8 * S);
                    else
                    {
                        double ox = g.FaceL(i) + g.Ln(i) * 0.5;
                        if (mk) d.T(ox, g.Bot(i) - 1 * S, "h=" + I(g.Hi(i)), 2.2, 'c', 't', 0, "KT");
                        else d.DimV(g.Bot(i), H, ox, ox + 3 * S);
                    }
                }
            foreach (double[] bz in g.Hd)
            {
                // Hd zones at the left end are on the left chain. A zone reaching the right end
                // adds the right chain only when heights are equal, since it was drawn above
                // otherwise. Any other zone is dimensioned at the centre of its longest overlap
                // with a span.
                if (bz[0] <= g.xs + 1) continue;                       // the flank chain already owns it
                if (bz[1] >= g.xe - 1)
                {
                    if (g.SameH)
                    {
                        int ri = g.N - 1;
                        d.ChainV(Calc.Uniq(g.hs > 0 ? new double[] { g.Bot(ri), cqr - g.hs, cqr } : new double[] { g.Bot(ri), cqr }),
                            g.xe, g.xe + 8 * S);
                    }
                    continue;
                }
                double bl = 0, bc = (bz[0] + bz[1]) / 2;
                for (int i = 0; i < g.N; i++)
                {
                    double q = Math.Max(bz[0], g.FaceL(i)), s = Math.Min(bz[1], g.FaceR(i));
                    if (s - q > bl) { bl = s - q; bc = (q + s) / 2; }
                }
                d.DimV(g.Bot(g.SpanAt(bc)), H - bz[2], bc, bc + 3 * S);
            }

            // steel detail under the elevation
            if (BeamLap.Show(r)) DamDetail(d, g, r, yM - d.BubR - 5 * S, it.Name);

            d.Elev(g.xs - 18 * S, H, p["cotDinh"], -1);
            // The size text is b by height: a min÷max range when mk is on and heights differ,
            // otherwise the first span's height with a varying-height note.
            string rt = I(g.b) + "x" + (mk && !g.SameH ? I(g.Hh.Min()) + "÷" + I(g.Hh.Max())
                : I(g.Hi(0)) + (g.SameH ? "" : ", cao thay đổi"));
            // The title sits 7 S above the highest chain and lists the distinct Hd values and the
            // total length.
            d.Title((g.xs + g.xe) / 2, yTie + 7 * S, "DẦM " + it.Name + " (" + rt +
                (g.HasHd ? ", đỉnh hạ cục bộ " + string.Join("/", g.Hd.Select(delegate (double[] s) { return I(s[2]); }).Distinct()) : "") +
                "; L=" + I(g.Total) + ")");
            return d;
        }

        // a lap mark: a closed ellipse of 36 points
        static void Oval(Dwg d, double cx, double cy, double rx, double ry, string ly)
        {
            // 36 points at 10-degree steps (π/18) around the centre with radii rx and ry, drawn
            // closed.
            var o = new List<double[]>();
            for (int i = 0; i < 36; i++)
            {
                double a = i * Math.PI / 18;
                o.Add(pt(cx + rx * Math.Cos(a), cy + ry * Math.Sin(a)));
            }
            d.P(o, true, ly);
        }

        // ====================================================================
        // WHOLE-BEAM STEEL DETAIL: every band of bars drawn whole, with its legs, lengths,
        // laps and allowed lap zones, followed by the hanger bars and the notes.
        // ====================================================================
        static void DamDetail(Dwg d, BeamGeo g, Res r, double yTop, string name)
        {
            // Only runs with a bar, a positive count and a length over 1 are detailed; with none,
            // nothing is drawn, not even the title.
            List<BeamRun> runs = r.Runs.Where(delegate (BeamRun q) { return q.N > 0 && q.Bar != null && q.X2 - q.X1 > 1; }).ToList();
            if (runs.Count == 0) return;
            // The index into this array is BeamRun.Band; index 3 is the band drawn straight,
            // without following top steps.
            string[] band = new[] { "THÉP TRÊN CHẠY SUỐT", "THÉP TRÊN BỔ SUNG", "THÉP TRÊN BỔ SUNG HÀNG 2",
                "THÉP GIÁ", "THÉP DƯỚI BỔ SUNG", "THÉP DƯỚI CHẠY SUỐT" };
            double S = d.S, R = 2.5 * S;
            // The frame spans the beam or any run overhanging it, plus 8 S on each side.
            double x0d = Math.Min(g.xs, runs.Min(delegate (BeamRun q) { return q.X1; })) - 8 * S;
            double x1d = Math.Max(g.xe, runs.Max(delegate (BeamRun q) { return q.X2; })) + 8 * S;
            // every header says the count, the size and the cutting length
            Func<BeamPiece, int, string> labOf = delegate (BeamPiece q, int n)
            { return n + "Ø" + I(q.Bar != null ? q.Bar.D : 0) + " L=" + I(q.Bar != null ? q.Bar.Len : 0); };
            // A piece without its own bar falls back to the run's diameter and the run bar's
            // length.
            Func<BeamRun, BeamPiece, int, string> ple = delegate (BeamRun ru, BeamPiece q, int n)
            {
                if (q.Bar == null) return n + "Ø" + I(ru.D) + " L=" + I(ru.Bar.Len);
                return labOf(q, n);
            };
            // The width a shelf label needs: 2R plus the measured label width.
            Func<string, double> plf = delegate (string s) { return 2 * R + d.LabW(s); };

            var rows = new List<Tuple<int, List<DtRow>>>();
            for (int bd = 0; bd < band.Length; bd++)
            {
                var lst = new List<DtRow>();
                // A split run gives a pattern A row whose cut positions are CA and whose
                // out-of-zone flags come from the first CA.Count pieces. A pattern B row follows
                // only when NB > 0.
                foreach (BeamRun q in runs.Where(delegate (BeamRun q2) { return q2.Band == bd && q2.Split; }))
                {
                    lst.Add(new DtRow { Cap = "Mẫu A: " + q.NA + " thanh", Top = q.Top, Cuts = q.CA, Outs = q.PA.Take(q.CA.Count).Select(delegate (BeamPiece w) { return w.Out; }).ToList() });
                    foreach (BeamPiece qq in q.PA)
                        lst[lst.Count - 1].It.Add(Tuple.Create(q, qq, q.NA));
                    if (q.NB > 0)
                    {
                        lst.Add(new DtRow { Cap = "Mẫu B: " + q.NB + " thanh", Top = q.Top, Cuts = q.CB, Outs = q.PB.Take(q.CB.Count).Select(delegate (BeamPiece w) { return w.Out; }).ToList() });
                        foreach (BeamPiece qq in q.PB)
                            lst[lst.Count - 1].It.Add(Tuple.Create(q, qq, q.NB));
                    }
                }
                // Unsplit runs, in order of start, go into the first row whose End + 3 S lies
                // before their start. End covers the bar or its label, whichever reaches further,
                // so labels never collide. For example, a row ending at 4500 refuses a run
                // starting at 4400.
                var single = new List<DtRow>(); // whole runs share a row while they do not overlap
                foreach (BeamRun q in runs.Where(delegate (BeamRun q2) { return q2.Band == bd && !q2.Split; }).OrderBy(delegate (BeamRun q3) { return q3.X1; }))
                {
                    BeamPiece qq = q.PA[0];
                    double x0 = qq.X0, x1 = Math.Max(qq.X1, qq.X0 + 3 * S + plf(ple(q, qq, q.N)));
                    DtRow arow = single.FirstOrDefault(delegate (DtRow w) { return w.End + 3 * S < x0; });
                    if (arow == null) { arow = new DtRow { Top = q.Top }; single.Add(arow); }
                    arow.It.Add(Tuple.Create(q, qq, q.N));
                    arow.End = x1;
                }
                lst.AddRange(single);
                if (lst.Count > 0) rows.Add(Tuple.Create(bd, lst));
            }
            if (rows.Count == 0) return;
            double cx = (g.xs + g.xe) / 2;
            d.Title(cx, yTop - 5 * S, "CHI TIẾT THÉP DẦM " + name);
            double y = yTop - 9 * S, rowH = 13.5 * S;
            foreach (Tuple<int, List<DtRow>> rb in rows)
            {
                List<DtRow> bandRows = rb.Item2;
                // Each band box is 13.5 S per row plus S tall; bands stack downward 3 S apart.
                double ybT = y, ybB = y - bandRows.Count * rowH - S;
                bool top = bandRows[0].Top;
                // hatch the zones where laps are allowed
                if (bandRows.Any(delegate (DtRow w) { return w.Cuts.Count > 0; }))
                    foreach (double[] z in BeamLap.Zones(g, top))
                        if (z[1] - z[0] > 1) d.Hatch(Dwg.Rect(z[0], ybB, z[1], ybT), "ANSI31", 2.4);
                d.R(x0d, ybB, x1d, ybT, "BANG");
                d.T(x0d - 2 * S, ybT - 4 * S, band[rb.Item1], 2.5, 'r', 'm', 0, "TEXT", true);
                double r0 = ybT - S;
                foreach (DtRow row in bandRows)
                {
                    double head = r0 - 3.5 * S, rowY = r0 - 9.5 * S, dir = row.Top ? -1 : 1;
                    if (row.Cap != null) d.T(x0d - 2 * S, rowY, row.Cap, 2.2, 'r', 'm');
                    // chain points: supports, the beam ends and the bar ends away from them
                    List<double> bnd = new List<double>(g.Ax) { g.xs, g.xe };
                    foreach (Tuple<BeamRun, BeamPiece, int> it in row.It)
                        foreach (double xx in new[] { it.Item2.X0, it.Item2.X1 })
                            if (xx < g.xs - 1 || xx > g.xe + 1 || (xx > g.xs + 300 && xx < g.xe - 300)) bnd.Add(xx);
                    if (row.Top && RowRun(row).Band != 3)                // the THÉP GIÁ band is drawn straight
                        foreach (Tuple<BeamRun, BeamPiece, int> it in row.It)
                            bnd.AddRange(g.TopBreaks(it.Item2.X0, it.Item2.X1));
                    d.ChainH(Calc.Uniq(bnd), head - 1.5 * S, head);
                    int lane = 0;
                    foreach (Tuple<BeamRun, BeamPiece, int> it in row.It)
                    {
                        BeamRun ru = it.Item1; BeamPiece q = it.Item2;
                        // In rows with laps, every second piece drops 0.9 S so the overlapping
                        // ends at each lap show as two lines.
                        double z = rowY - (row.Cuts.Count > 0 && lane % 2 == 1 ? 0.9 * S : 0); // alternate pieces of a lap row ride different lanes
                        lane++;
                        // Legs are drawn at most 3.2 S long, while the text beside them gives the
                        // true length.
                        double h0 = Math.Min(q.H0, 3.2 * S), h1 = Math.Min(q.H1, 3.2 * S);
                        var path = new List<double[]>();
                        var arc = row.Top && ru.Band != 3 ? g.TopPath(q.X0, q.X1, z) : new List<double[]> { pt(q.X0, z), pt(q.X1, z) };
                        double za = arc[0][1], zb2 = arc[arc.Count - 1][1];
                        if (q.H0 > 0) path.Add(pt(q.X0, za + dir * h0));
                        path.AddRange(arc);
                        if (q.H1 > 0) path.Add(pt(q.X1, zb2 + dir * h1));
                        d.P(path, false, "THEP");
                        if (q.H0 > 0) d.T(q.X0 - 0.6 * S, za + dir * h0 / 2, I(q.H0), 2, 'r', 'm');
                        if (q.H1 > 0) d.T(q.X1 + 0.6 * S, zb2 + dir * h1 / 2, I(q.H1), 2, 'l', 'm');
                        // End ticks are drawn only in rows without laps; in lap rows the ovals
                        // mark the joints.
                        if (row.Cuts.Count == 0) { d.L(q.X0, za - 0.8 * S, q.X0, za + 0.8 * S, "THEP"); d.L(q.X1, zb2 - 0.8 * S, q.X1, zb2 + 0.8 * S, "THEP"); }
                        string a = ple(ru, q, it.Item3), mk = q.Bar != null ? q.Bar.Mk : ru.Bar.Mk;
                        // In lap rows, shelves of pieces after the first move right by the lap
                        // plus 1.2 S to clear the oval.
                        double sx = q.X0 + (row.Cuts.Count > 0 && lane > 1 ? ru.Lap + 1.2 * S : 0);
                        // The shelf end lies 12% of the remaining length past sx, clamped between
                        // 3 S and 25 S. For example, with 6000 and S = 20, 720 is cut to 500.
                        double sxe = sx + Math.Max(3 * S, Math.Min(0.12 * (q.X1 - sx), 25 * S));
                        d.Shelf(sxe, rowY + 2.6 * S, mk, a, true);
                    }
                    for (int jj = 0; jj < row.Cuts.Count; jj++)
                    {
                        // Each lap gets an oval of half-width Lap / 2 + 1.2 S, and "(*)" beside it
                        // when its Outs flag is set.
                        double lapp = RowRun(row).Lap, cp = row.Cuts[jj];
                        Oval(d, cp, rowY - 0.45 * S, lapp / 2 + 1.2 * S, 1.7 * S, "KT");
                        if (jj < row.Outs.Count && row.Outs[jj])
                            d.T(cp + lapp / 2 + 1.6 * S, rowY - 2.2 * S, "(*)", 2.2, 'l', 'm'); // lap outside the allowed zone
                    }
                    r0 -= rowH;
                }
                y = ybB - 3 * S;
            }
            // ---- hanger bar row (THÉP VAI BÒ)
            List<BeamHanger> vs = g.Vb.Where(delegate (BeamHanger q) { return r.At.ContainsKey("vb" + q.I); }).ToList();
            if (vs.Count > 0)
            {
                double ZT = vs.Max(delegate (BeamHanger q) { return g.VbZt(q) - g.VbZb(q); }), ZBv = ZT + 13 * S;
                double ztv = y, zbv = y - ZBv - S;
                d.R(x0d, zbv, x1d, ztv, "BANG");
                d.T(x0d - 2 * S, ztv - 4 * S, "THÉP VAI BÒ", 2.5, 'r', 'm', 0, "TEXT", true);
                double hr = ztv - 4.5 * S, z0 = zbv + 2 * S;
                List<double> bv = new List<double>(g.Ax) { g.xs, g.xe };
                foreach (BeamHanger q in vs) foreach (double[] zz in g.VbPath(q)) bv.Add(zz[0]);
                d.ChainH(Calc.Uniq(bv), hr - 1.5 * S, hr);
                foreach (BeamHanger q in vs)
                {
                    List<double[]> path = g.VbPath(q);
                    // Each hanger path is shifted so its third point sits on z0, putting every
                    // hanger on a common baseline.
                    double dy = z0 - path[2][1];
                    d.P(path.Select(delegate (double[] pp) { return pt(pp[0], pp[1] + dy); }).ToList(), false, "THEP");
                    Bar b = r.At["vb" + q.I];
                    d.Shelf(path[0][0] + 1.5 * S, path[0][1] + dy + 2.6 * S, b.Mk, q.N + "Ø" + I(q.D) + " L=" + I(b.Len), true);
                }
                y = zbv - 3 * S;
            }
            // Axis lines run through all bands down to the notes; support sides more than 1 from
            // the axis are drawn dashed.
            double yDim = y + 3 * S;
            for (int i = 0; i <= g.N; i++)
            {
                d.L(g.Ax[i], yTop + 2 * S, g.Ax[i], yDim - 2 * S, "TRUC", "CENTER");
                foreach (double xf in new[] { g.Ax[i] - g.CL[i], g.Ax[i] + g.CR[i] })
                    if (Math.Abs(xf - g.Ax[i]) > 1) d.L(xf, yTop - 10 * S, xf, yDim, "TRUC", "DASHED"); // support faces
            }
            // notes: the stock bar length, the lap lengths and the lap rules
            List<string> notes = new List<string> { "GHI CHÚ CHI TIẾT THÉP:" };
            // The stock bar length comes from the "Lmax" setting, falling back to 11700 when it is
            // below 1000.
            double cut = Ctx.G("Lmax");
            if (cut < 1000) cut = 11700;
            List<BeamRun> splits = runs.Where(delegate (BeamRun q) { return q.Split; }).ToList();
            if (splits.Count > 0)
            {
                // Lap lengths are grouped by formatted diameter, ordered by size, each showing its
                // first run's Lap; the closing source text depends on Tcvn.Manual.
                notes.Add(notes.Count + ". Thanh dài hơn cây thép " + I(cut) + " chia đoạn, nối chồng " +
                    string.Join("; ", splits.GroupBy(delegate (BeamRun q) { return I(q.D); }).OrderBy(delegate (IGrouping<string, BeamRun> gq) { return gq.First().D; })
                        .Select(delegate (IGrouping<string, BeamRun> gq) { return "Ø" + gq.Key + ": Lnối = " + I(gq.First().Lap); }))
                    + (Tcvn.Manual ? " (" + I(Ctx.G("kLap")) + "d)." : " (TCVN 5574:2018, nối so le)."));
                // Notes are numbered from notes.Count at insertion time; the header counts as 0,
                // so these become 1, 2, 3 and so on.
                notes.Add(notes.Count + ". Mối nối so le hai mẫu: mẫu A / mẫu B mỗi mẫu một nửa số thanh, tâm hai mối nối cạnh nhau cách nhau ≥ 1,3 Lnối (≤ 50 % số thanh nối tại một tiết diện).");
                notes.Add(notes.Count + ". Vùng được nối (gạch chéo): thép trên ở đoạn giữa nhịp, cách mép gối ≥ Ln/4; thép dưới trong đoạn Ln/4 kể từ mép gối. Không nối trong công xôn.");
                notes.Add(notes.Count + ". Số hiệu " + string.Join(", ", splits.Select(delegate (BeamRun q) { return q.Bar.Mk + "a, " + q.Bar.Mk + "b…"; }).Distinct())
                    + ": các đoạn của thanh " + string.Join(", ", splits.Select(delegate (BeamRun q) { return q.Bar.Mk; }).Distinct()) + " trên khai triển và mặt cắt.");
                if (splits.Any(delegate (BeamRun q) { return q.PA.Any(delegate (BeamPiece w) { return w.Out; }) || q.PB.Any(delegate (BeamPiece w) { return w.Out; }); }))
                    notes.Add(notes.Count + ". (*) Mối nối không đặt được trong vùng được nối (nhịp ngắn / dài hơn cây thép): đề nghị thiết kế xác nhận vị trí nối.");
            }
            else notes.Add("1. Các thanh không dài hơn cây thép " + I(cut) + ", không có mối nối.");
            // Notes are stacked 4 S apart, and only the header line gets the emphasised flag.
            for (int jj = 0; jj < notes.Count; jj++)
                d.T(x0d, yDim - 6 * S - jj * 4 * S, notes[jj], 2.5, 'l', 'b', 0, "TEXT", jj == 0);
        }

        /// <summary>
        /// The first item's run stands for the whole row when reading lap length and band.
        /// </summary>
        static BeamRun RowRun(DtRow row) { return row.It[0].Item1; }

        public static List<BeamCut> Cuts(BeamGeo g, Dictionary<string, double> p, List<BeamExtra> extras)
        {
            return Cuts(g, p, extras, null);
        }

        // The beam's section positions: the beam is split at every support face, stirrup zone
        // edge, extra-bar end and top step; neighbouring pieces with the same signature
        // (height, bars, size, spacing, extra bars) merge, and each distinct signature gets
        // one section name.
        public static List<BeamCut> Cuts(BeamGeo g, Dictionary<string, double> p, List<BeamExtra> extras, Res r)
        {
            // mk signatures need bar runs. Without a result, Calc.Run("dam", …) computes one from
            // a fresh copy of p, so p itself is not passed on.
            bool mk = G("kcMcVt") > 0;
            if (mk && r == null) r = Calc.Run("dam", new Dictionary<string, double>(p));
            List<double> kn = new List<double> { g.xs, g.xe };
            for (int i = 0; i <= g.N; i++) { kn.Add(g.Ax[i] - g.CL[i]); kn.Add(g.Ax[i] + g.CR[i]); }
            for (int i = 0; i < g.N; i++)
            {
                kn.Add(g.FaceL(i) + g.ZoneL(i)); kn.Add(g.FaceR(i) - g.ZoneR(i));
            }
            foreach (BeamExtra e in extras)
            {
                kn.Add(Math.Max(g.xs, e.A)); kn.Add(Math.Min(g.xe, e.B));
            }
            foreach (double[] z in g.Hd)
            {
                kn.Add(z[0]); kn.Add(z[1]);
            }
            // Knots are the beam ends, support sides, stirrup zone edges, clamped extra ends and
            // Hd edges, kept within 0.5 of the beam.
            double[] al = Calc.Uniq(kn).Where(delegate (double x) { return x >= g.xs - 0.5 && x <= g.xe + 0.5; }).ToArray();
            // True when x is more than 0.5 inside any support's extent.
            Func<double, bool> inCol = delegate (double x)
            {
                for (int k = 0; k <= g.N; k++)
                    if (x > g.Ax[k] - g.CL[k] + 0.5 && x < g.Ax[k] + g.CR[k] - 0.5) return true;
                return false;
            };
            // The signature joins local height, then either the marks and counts of the runs at x
            // (mk) or "D"/"M" from Dense. It adds BN x BD of the span, the stirrup spacing and the
            // sorted extras covering x.
            Func<double, string> reg = x =>
            {
                int span = g.SpanAt(x);
                return I(g.Hi(span) - g.Dz(x)) + "|" + (mk ?
                    MarksAt(r, x) : (g.Dense(x) ? "D" : "M")) + "|" + I(g.BN[span]) + "x" + I(g.BD[span]) + "|a" + I(BeamCalc.SpacingAt(g, p, x))
                    + "|" + string.Join(",", extras.Where(delegate (BeamExtra e) { return e.Covers(x); }).Select(delegate (BeamExtra e) { return (e.Top ? "T" : "B") + e.Lay + "x" + e.N + "d" + I(e.D); }).OrderBy(delegate (string s) { return s; }));
            };
            var b2 = new List<double[]>();
            var k2 = new List<string>();
            for (int i = 0; i + 1 < al.Length; i++)
            {
                // pieces shorter than 500 and pieces inside a column get no section
                double a = al[i], b = al[i + 1], mid = (a + b) / 2;
                // Pieces shorter than 500 or centred inside a support get no section. Merging
                // needs the previous end to touch a, so a dropped piece also stops two equal
                // pieces around it from merging.
                if (b - a < 500 || inCol(mid)) continue;
                string r2 = reg(mid);
                if (b2.Count > 0 && k2[k2.Count - 1] == r2 && Math.Abs(b2[b2.Count - 1][1] - a) < 1)
                {
                    b2[b2.Count - 1][1] = b;
                    continue;
                }
                b2.Add(pt(a, b));
                k2.Add(r2);
            }

            // each distinct signature keeps one name
            var m2 = new Dictionary<string, int>();
            var result = new List<BeamCut>();
            for (int i = 0; i < b2.Count; i++)
            {
                bool first = false;
                int n;
                if (!m2.TryGetValue(k2[i], out n))
                {
                    n = m2.Count + 1;
                    m2[k2[i]] = n;
                    first = true;
                }
                result.Add(new BeamCut { X = (b2[i][0] + b2[i][1]) / 2, Name = n + "-" + n, First = first });
            }
            return result;
        }

        // the marks and counts of every bar run passing through x
        static string MarksAt(Res r, double x)
        {
            // Runs covering x within 0.5 are listed as "mark x count" in ordinal order, so equal
            // sets give equal strings; with no result the text is empty.
            if (r != null) return string.Join(",", r.Runs.Where(delegate (BeamRun q)
            { return q.Bar != null && q.N > 0 && q.X1 - 0.5 <= x && x <= q.X2 + 0.5; })
                .Select(delegate (BeamRun q) { return q.Bar.Mk + "x" + q.N; }).OrderBy(delegate (string s0) { return s0; }, StringComparer.Ordinal));
            return "";
        }

        static string PosCls(BeamGeo g, double x)
        {
            // "C" outside Ax[0]..Total, "G" within Ln/4 + 1 of the nearest face of the span,
            // otherwise "M". With Ln = 6000, 1400 from a face gives "G" and 1600 gives "M".
            if (x < g.Ax[0] || x > g.Total) return "C";
            int span = g.SpanAt(x);
            return Math.Min(x - g.FaceL(span), g.FaceR(span) - x) <= g.Ln(span) / 4 + 1 ? "G" : "M";
        }

        static string PosName(string cls)
        {
            return cls == "C" ? "CÔNG XÔN" : cls == "G" ? "VÙNG GỐI" : "GIỮA NHỊP";
        }

        static double SecFrame(Dwg d, Dictionary<string, double> p, double b, double h, double hs, double c, double ct)
        {
            return SecFrame(d, p, b, h, hs, c, ct, false);
        }

        // the section outline (with the slab flange on one or both sides) and the stirrups;
        // returns the flange width
        static double SecFrame(Dwg d, Dictionary<string, double> p, double b, double h, double hs, double c, double ct, bool both)
        {
            // With a slab the flange is max(200, 0.8 b) wide and drawn on both sides or only on
            // the right, ending in break lines; without a slab the section is a plain rectangle.
            double fl = hs > 0 ? Math.Max(200, 0.8 * b) : 0;
            if (hs > 0 && both)
            {
                d.P(new List<double[]> { pt(-b / 2 - fl, h - hs), pt(-b / 2, h - hs), pt(-b / 2, 0), pt(b / 2, 0), pt(b / 2, h - hs), pt(b / 2 + fl, h - hs) }, false, "BT");
                d.L(-b / 2 - fl, h, b / 2 + fl, h, "BT");
                foreach (int sg in new[] { -1, 1 })
                {
                    double xb = sg * (b / 2 + fl);
                    d.P(new List<double[]> { pt(xb, h + 40), pt(xb, h - hs / 2 + 20), pt(xb + sg * 25, h - hs / 2), pt(xb, h - hs / 2 - 20), pt(xb, h - hs - 40) }, false, "BT");
                }
            }
            else if (hs > 0)
            {
                d.P(new List<double[]> { pt(-b / 2, h), pt(-b / 2, 0), pt(b / 2, 0), pt(b / 2, h - hs), pt(b / 2 + fl, h - hs) }, false, "BT");
                d.L(-b / 2, h, b / 2 + fl, h, "BT");
                double xb = b / 2 + fl;
                d.P(new List<double[]> { pt(xb, h + 40), pt(xb, h - hs / 2 + 20), pt(xb + 25, h - hs / 2), pt(xb, h - hs / 2 - 20), pt(xb, h - hs - 40) }, false, "BT");
            }
            else d.R(-b / 2, 0, b / 2, h, "BT");
            // nh == 1 draws one Tie on the centreline between the bottom and top bar levels; any
            // other value draws a Hoop inside the covers.
            if ((int)p["nh"] == 1)
                d.Tie(0, c + p["dd"] + p["dBot"] / 2, h - ct - p["dd"] - p["dTop"] / 2, p["dd"], Math.Max(p["dTop"], p["dBot"]));
            else
                d.Hoop(-b / 2 + c, c, b / 2 - c, h - ct, p["dd"], p["dTop"]);
            if ((int)p["nh"] == 4)
            {
                // nh == 4 adds an inner hoop of half-width (b - 2c)/6 + dTop/2; b = 300, c = 25
                // and dTop = 20 give about 51.7.
                double hw = (b - 2 * c) / 6 + p["dTop"] / 2;
                d.Hoop(-hw, c + 8, hw, h - ct - 8, p["dd"], 0);
            }
            return fl;
        }

        // width and height chains of a section; returns the level of the width chain
        static double SecDims(Dwg d, double b, double h, double hs, double fl, double yLow)
        {
            double S = d.S, xr = b / 2 + fl;
            // The width chain sits at least 7 S below the base and at least 6 S below the lowest
            // tag level yLow.
            double yDim = Math.Min(-7 * S, yLow - 6 * S);
            d.ChainH(new double[] { -b / 2, b / 2 }, 0, yDim);
            d.ChainV(Calc.Uniq(hs > 0 ? new double[] { 0, h - hs, h } : new double[] { 0, h }), xr, xr + 7 * S);
            return yDim;
        }

        static double SecNotes(Dwg d, List<Co> side, List<Co> topG, List<Co> botG, double b, double h)
        {
            return SecNotes(d, side, topG, botG, b, h, 0, 0);
        }

        static double SecNotes(Dwg d, List<Co> side, List<Co> topG, List<Co> botG, double b, double h, double hs, double flL)
        {
            // Side tags at levels within 2 S below the slab underside lead to the flange edge when
            // a left flange exists, otherwise to the beam face.
            d.CalloutsNearL(side, delegate (double y) { return flL > 0 && y > h - hs - 2 * d.S ? -b / 2 - flL : -b / 2; }, 2, 7.5);
            d.GroupTagsL(topG, true, h, -b / 2);
            // The bottom group's return value is the level SecDims uses as yLow.
            return d.GroupTagsL(botG, false, 0, -b / 2);
        }

        // a cross section at a given position, named after its cut
        public static Dwg DamSecX(Mong it, Dictionary<string, double> p, Res r, double xAt, string name)
        {
            BeamGeo g = new BeamGeo(p, Calc.SpansOf(p));
            int span = g.SpanAt(xAt);
            double hx = g.Hi(span) - g.Dz(xAt);
            // A section counts as an edge beam only when the beam is marked edge and has a slab.
            bool dense = g.Dense(xAt), edge = g.Edge && g.hs > 0;
            string zone = dense ? "VÙNG GỐI" : "GIỮA NHỊP";
            if (xAt < g.Ax[0] || xAt > g.Total) zone = "CÔNG XÔN";
            string title = name.Replace("-", " - ") + " (" + it.Name + ")";
            if (G("kcMcVt") > 0)
            {
                // With mk, every cut carrying this name is classified. A single class names the
                // zone in the subtitle; mixed classes leave it out.
                List<string> cls = Cuts(g, p, BeamExtra.Of(p), r).Where(delegate (BeamCut q) { return q.Name == name; })
                    .Select(delegate (BeamCut q) { return PosCls(g, q.X); }).Distinct().ToList();
                if (cls.Count == 0) cls.Add(PosCls(g, xAt));
                List<string> sub = new List<string>();
                if (cls.Count == 1) sub.Add(PosName(cls[0]));
                if (!g.SameH || g.HasHd) sub.Add("h=" + I(hx));
                if (edge) sub.Add("DẦM BIÊN");
                return DamSecAt(it, p, r, xAt, title, sub.Count > 0 ? string.Join(", ", sub) : null);
            }
            return DamSecAt(it, p, r, xAt, title, zone + (g.SameH && !g.HasHd ? "" : ", h=" + I(hx)) + (edge ? ", DẦM BIÊN" : ""));
        }

        // the drawn cross section: the real bars passing through xAt, grouped by mark and side
        static Dwg DamSecAt(Mong it, Dictionary<string, double> p, Res r, double xAt, string title, string sub)
        {
            // The section scale is sDet / 2.5 rounded, at least 5; Enlarge at the end rescales by
            // sDet / S.
            Dwg d = new Dwg(Math.Max(5, Math.Round(G("sDet") / 2.5)));
            double S = d.S;
            BeamGeo g = new BeamGeo(p, Calc.SpansOf(p));
            int span = g.SpanAt(xAt);
            double b = g.b, hSpan = g.Hi(span), h = hSpan - g.Dz(xAt), off = g.TopOff(xAt), hs = g.hs, c = g.c, dd = p["dd"];
            bool mk = G("kcMcVt") > 0;
            // Flanges on both sides only with mk, a slab and a beam not marked edge.
            bool both = mk && !g.Edge && hs > 0;
            double fl = SecFrame(d, p, b, h, hs, c, g.CT, both);
            var runsOf = new Dictionary<Tuple<int, Bar, List<double[]>>, HashSet<BeamRun>>();
            double giaH = G("kcGiaH");
            var groups = new List<Tuple<int, Bar, List<double[]>>>();
            var placed = new List<double[]>();
            foreach (KcIfcBeam.Slot sl in KcIfcBeam.Layout(p, r, g))
            {
                if (sl.R.Bar == null || xAt < sl.R.X1 - 0.5 || xAt > sl.R.X2 + 0.5) continue;
                // Rows 0 and 2 go to the side group; other rows go to top or bottom. Groups are
                // keyed by side and bar mark.
                int side = sl.Row == 0 || sl.Row == 2 ? 0 : sl.Top ? 1 : 2;
                Tuple<int, Bar, List<double[]>> grp = groups.FirstOrDefault(delegate (Tuple<int, Bar, List<double[]>> q)
                { return q.Item1 == side && q.Item2.Mk == sl.R.Bar.Mk; });
                if (grp == null)
                {
                    grp = Tuple.Create(side, sl.R.Bar, new List<double[]>());
                    groups.Add(grp);
                    runsOf[grp] = new HashSet<BeamRun>();
                }
                runsOf[grp].Add(sl.R);
                int k = 0, half = (int)Math.Ceiling(sl.YZ.Count / 2.0);
                foreach (double[] yz in sl.YZ)
                {
                    // X is mirrored from the slot's first coordinate, and Y is moved up by hSpan.
                    // Top rows other than row 0 also come down by the local top offset.
                    double X = -yz[0], Y = yz[1] + hSpan - (sl.Top && sl.Row != 0 ? off : 0);
                    if (sl.Row == 0 && giaH > 0)
                    {
                        // side bars spread evenly over the height, half on each face
                        double lo = -hSpan + c + dd + g.BD[span] / 2, hi = -(g.CT + dd + p["dTop"] / 2);
                        // The first ceil(n/2) bars go on one face and the rest on the other. Each
                        // takes an inner point of an evenly split range whose two end points are
                        // skipped, so 2 bars per face sit at the thirds.
                        int cnt = k < half ? half : sl.YZ.Count - half, idx = k < half ? k : k - half;
                        Y = Calc.Range(lo, hi, cnt + 2)[idx + 1] + hSpan;
                    }
                    k++;
                    // A bar within 1 of one already placed is not drawn again, so positions shared
                    // by several runs appear once.
                    if (placed.Any(delegate (double[] q) { return Math.Abs(q[0] - X) < 1 && Math.Abs(q[1] - Y) < 1; })) continue;
                    placed.Add(new[] { X, Y });
                    d.Bar(X, Y, sl.R.D);
                    grp.Item3.Add(pt(X, Y));
                }
            }
            List<Co> sideG = new List<Co>(), topG = new List<Co>(), botG = new List<Co>();
            foreach (Tuple<int, Bar, List<double[]>> grp in groups.Where(delegate (Tuple<int, Bar, List<double[]>> q) { return q.Item3.Count > 0; }))
            {
                string lab = grp.Item2.Lab;
                HashSet<BeamRun> rs = runsOf[grp];
                // With mk, a mark fed by more than one run is labelled with the summed count.
                if (mk && rs.Count > 1) lab = Calc.LabN(rs.Sum(delegate (BeamRun q) { return q.N; }), grp.Item2.D);
                (grp.Item1 == 0 ? sideG : grp.Item1 == 1 ? topG : botG).Add(Co.Group(grp.Item3, grp.Item2.Mk, lab));
            }
            // Stirrup lookup by local height, then by span, then the first bar named as a beam
            // stirrup.
            Bar st = At(r, "sth" + I(h)) ?? At(r, "st" + span) ?? r.Bars.FirstOrDefault(delegate (Bar q) { return q.Name.StartsWith("Thép đai dầm"); });
            // The stirrup tag sits on the tie line when nh == 1, otherwise on the left inner face,
            // at 20% of the height when ties exist and 45% otherwise.
            double stX = (int)p["nh"] == 1 ? Math.Max(p["dTop"], p["dBot"]) / 2 + dd / 2 : -b / 2 + c;
            bool hasTie = r.BarOf("tg") != null;
            if (st != null) sideG.Add(new Co(stX, h * (hasTie ? 0.2 : 0.45), st.Mk, "Ø" + I(dd) + "a" + I(BeamCalc.SpacingAt(g, p, xAt))));
            Bar tie = r.BarOf("tg");
            Tuple<int, Bar, List<double[]>> gia = groups.FirstOrDefault(delegate (Tuple<int, Bar, List<double[]>> q) { return (q.Item2.Key ?? "").StartsWith("gi"); });
            if (tie != null && gia != null)
            {
                // a tie around every pair of side bars at the same level
                Co tc = null;
                // Side bars at the same rounded level, two or more, get one U outline spanning the
                // outer bars plus half a bar and half a stirrup. The first level creates the tag,
                // and later levels add points to it.
                foreach (IGrouping<double, double[]> lvl in gia.Item3.GroupBy(delegate (double[] q) { return Math.Round(q[1]); })
                    .Where(delegate (IGrouping<double, double[]> w) { return w.Count() >= 2; })
                    .OrderBy(delegate (IGrouping<double, double[]> w) { return w.Key; }))
                {
                    double x0 = lvl.Min(delegate (double[] q) { return q[0]; }) - p["dGia"] / 2 - dd / 2,
                           x1 = lvl.Max(delegate (double[] q) { return q[0]; }) + p["dGia"] / 2 + dd / 2,
                           yt = lvl.Key + p["dGia"] / 2 + dd / 2, th = p["dGia"] + dd;
                    d.P(new List<double[]> { pt(x0, yt - th), pt(x0, yt), pt(x1, yt), pt(x1, yt - th) }, false, "THEP");
                    if (tc == null)
                    {
                        tc = new Co(x0, yt, tie.Mk, tie.Lab);
                        sideG.Add(tc);
                    }
                    else tc.More.Add(pt(x0, yt));
                }
            }
            // Tags are placed first because their lowest level sets where the width chain goes;
            // the title then goes 10 S below that chain.
            double yDim = SecDims(d, b, h, hs, fl, SecNotes(d, sideG, topG, botG, b, h, hs, both ? fl : 0));
            d.Title(0, yDim - 10 * S, title, sub);
            if (G("kcTlMc") > 0) d.T(0, yDim - 10 * S - (string.IsNullOrEmpty(sub) ? 6.5 : 12) * S, "TL 1:" + I(S), 3.5, 'c', 'b');
            d.Enlarge(G("sDet") / d.S, G("sDet"));
            return d;
        }

        // one section is enough when the stirrup spacing does not change and there are no
        // support bars, span bars or under-bundles
        public static bool OneSec(Dictionary<string, double> p)
        {
            double d;
            // One section is enough when s1 and s2 agree within 0.5, there are no support or span
            // bars, and "bsN" is missing or not positive.
            return Math.Abs(p["s1"] - p["s2"]) < 0.5 && p["nG1"] <= 0 && p["nN1"] <= 0 && !(p.TryGetValue("bsN", out d) && d > 0);
        }

        public static Dwg DamSec(Mong it, Dictionary<string, double> p, Res r, bool goi, int span = 0, string name = null)
        {
            // read at this span's own height and position
            BeamGeo g = new BeamGeo(p, Calc.SpansOf(p));
            // The span index is clamped into 0..N-1.
            span = Math.Max(0, Math.Min(g.N - 1, span));
            double hH = g.Hi(span);
            bool edge = g.Edge && g.hs > 0;
            // The positions match the elevation's section marks, so the drawn section is the one
            // marked on the elevation.
            double xg = g.FaceL(span) + g.Ln(span) / 10, xn = span == 0 ? (g.FaceL(0) + g.FaceR(0)) / 2
                : g.FaceL(span) + 0.40 * g.Ln(span),
            xAt = OneSec(p) ? xn : (goi ? xg : xn);
            if (G("kcMcVt") > 0)
            {
                List<string> subP = new List<string>();
                if (!OneSec(p)) subP.Add(PosName(PosCls(g, xAt)));
                if (!g.SameH) subP.Add("h=" + I(hH)); if (edge) subP.Add("DẦM BIÊN");
                // Default names are "1-1" and "2-2"; Replace turns "1-1" into "1 - 1".
                return DamSecAt(it, p, r, xAt, (name ?? (goi ? "1-1" : "2-2")).Replace("-", " - ") + " (" + it.Name + ")",
                    subP.Count > 0 ? string.Join(", ", subP) : null);
            }
            return DamSecAt(it, p, r, xAt, (name ?? (goi ? "1-1" : "2-2")).Replace("-", " - ") + " (" + it.Name + ")",
                (OneSec(p) ? "" : (goi ? "GỐI" : "NHỊP")) + (g.SameH ? "" : (OneSec(p) ? "h=" : ", h=") + I(hH)) + (edge ? ", DẦM BIÊN" : ""));
        }

        static Bar At(Res r, string k)
        {
            Bar b;
            return r.At.TryGetValue(k, out b) ? b : null;
        }

        // the spans whose sections differ from every earlier span; identical spans are drawn once
        public static List<int> SecSpans(BeamGeo g)
        {
            if (G("kcMcVt") > 0 && g.P != null)
            {
                // With mk, each span's signature is its height, the runs and spacing at the middle
                // position and, unless OneSec, the same at the support position. A span is kept
                // when its signature is new.
                Res rCut = Calc.Run("dam", new Dictionary<string, double>(g.P));
                List<int> outS = new List<int>();
                List<string> sig = new List<string>();
                bool oneP = OneSec(g.P);
                for (int i = 0; i < g.N; i++)
                {
                    double gx = g.FaceL(i) + g.Ln(i) / 10, nx = i == 0 ? (g.FaceL(0) + g.FaceR(0)) / 2 : g.FaceL(i) + 0.40 * g.Ln(i);
                    string s = I(g.Hi(i)) + "|" + MarksAt(rCut, nx) + "|a" + I(BeamCalc.SpacingAt(g, g.P, nx)) + (oneP ? "" : "|"
                         + MarksAt(rCut, gx) + "|a" + I(BeamCalc.SpacingAt(g, g.P, gx)));
                    if (!sig.Contains(s)) { sig.Add(s); outS.Add(i); }
                }
                return outS;
            }
            List<int> h = new List<int>();
            List<double> seen = new List<double>();
            // otherwise one section per distinct span height
            for (int i = 0; i < g.N; i++)
                if (!seen.Any(delegate (double v) { return Math.Abs(v - g.Hi(i)) < 0.5; })) { seen.Add(g.Hi(i)); h.Add(i); }
            return h;
        }

        // the beam as a line on the layout plan, with its name and size
        public static Dwg FootprintDam(Mong it, Dictionary<string, double> p)
        {
            double S = G("sLay");
            Dwg d = new Dwg(S);
            BeamGeo g = new BeamGeo(p, Calc.SpansOf(p));
            d.L(g.xs, 0, g.xe, 0, "MBTIM");
            double cxd = (g.Ax[0] + g.Ax[1]) / 2;
            // The name and size go 0.8 S above the half-width line, centred between the first two
            // axes.
            d.T(cxd, g.b / 2 + 0.8 * S, it.Name + " (" + I(g.b) + "x" + I(g.h) + ")", 2.5, 'c', 'b');
            return d;
        }

        /// <summary>
        /// One row of the steel detail: its caption, side, items, lap positions and out-of-zone
        /// flags.
        /// </summary>
        private class DtRow
        {
            public string Cap;
            public bool Top;
            /// <summary>
            /// Each item is a run, one of its pieces and the bar count shown in its label.
            /// </summary>
            public List<Tuple<BeamRun, BeamPiece, int>> It = new List<Tuple<BeamRun, BeamPiece, int>>();
            public List<double> Cuts = new List<double>();
            public List<bool> Outs = new List<bool>();      // lap outside the allowed zone
            /// <summary>
            /// End is the right extent already used in an unsplit-run row; it starts at -1e18 so a
            /// fresh row accepts any start.
            /// </summary>
            public double End = -1e18;
        }

    }
}
