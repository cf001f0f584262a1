/*
 * Builds the 3D model of one beam: concrete boxes per span, main bars placed in rows across the
 * section, stirrups, hanger bars and ties for side bars. Build drives every step. It makes one
 * BeamGeo from the parameters and shares it with all later steps. Layout then turns the result
 * runs into slots of (y,z) positions, and Build converts each slot into bar lines with Pieces,
 * cranking top bars where the top face steps. Row fixes the outer-row y positions first, and Under
 * places inner and second-row bars against them, with both using Pick and per-position busy
 * intervals. GiaTies reads the side-bar levels from the same layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace TorvoLia
{
    public static class KcIfcBeam
    {
        /// <summary>
        /// Bars accumulate in e.Bars in this order: main bars, stirrups, hangers, then ties. Every
        /// key read from p with the indexer, such as "dd", "dTop" or "nh", must be present, or the
        /// lookup throws.
        /// </summary>
        public static void Build (KcElem e, Dictionary<string, double> p, Res r)
        {
            var g = new BeamGeo (p, Calc.SpansOf (p));
            var c = g.c;
            var b = g.b;
            for (var i = 0; i < g.N; i++)
            {
                // The first span starts at xs and the last ends at xe instead of at an axis, so
                // any cantilever length belongs to the end spans' boxes.
                var x0 = i == 0 ? g.xs : g.Ax[i];
                var x1 = i == g.N - 1 ? g.xe : g.Ax[i + 1];
                if (!g.HasHd)
                    e.Body.Add (KcSolid.Box (x0, - b / 2, x1, b / 2, - g.Hi (i), 0));
                else
                {
                    var xs = new List<double> { x0, x1 };
                    foreach (var q in g.Hd) { xs.Add (q[0]); xs.Add (q[1]); }
                    // Hd edges inside this span, within a 0.5 tolerance, are clamped to the span
                    // and sorted. Example: x0=0, x1=6000, Hd=[[2000,3000]] gives cut
                    // 0,2000,3000,6000 and three boxes, each with its top at -Dz of its midpoint.
                    var cut = xs.Where (x => x >= x0 - 0.5 && x <= x1 + 0.5).Select (x => Math.Max (x0, Math.Min (x1, x))).OrderBy (x => x).ToList ();
                    // Gaps of 0.5 or less are skipped, so an Hd edge equal to a span end does not
                    // make a zero-length box.
                    for (var k = 0; k + 1 < cut.Count; k++)
                        if (cut[k + 1] - cut[k] > 0.5)
                            e.Body.Add (KcSolid.Box (cut[k], - b / 2, cut[k + 1], b / 2, - g.Hi (i), - g.Dz ((cut[k] + cut[k + 1]) / 2)));
                }
            }
            var lay = Layout (p, r, g);
            foreach (var s in lay)
            {
                // The count before the call marks where this slot's sets start, so only those sets
                // get cranked below.
                var n = e.Bars.Count;
                if (s.Row == 0)
                    Pieces (s.R, s.YZ, -1, new KcBars { Bar = s.R.Bar, Role = "MAIN", Where = "thép giá" }, e);
                else
                {
                    // The third argument is -1 for top rows and +1 for bottom rows and is passed
                    // on to KcIfc.Straight.
                    Pieces (s.R, s.YZ, s.Top ? -1 : 1, new KcBars { Bar = s.R.Bar, Role = "MAIN", Where = s.Top ? "lớp trên" : "lớp dưới" }, e);
                    // When the top face steps, top bars follow it: each line of this slot's sets
                    // is replaced in place by its cranked version.
                    if (g.HasHd && s.Top)
                        for (var q0 = n; q0 < e.Bars.Count; q0++)
                        {
                            var bb = e.Bars[q0];
                            for (var k = 0; k < bb.Lines.Count; k++)
                                bb.Lines[k] = Crank (bb.Lines[k], g);
                        }
                }
            }
            Stirrups (e, g, p, r, c);
            Hangers (e, g, p, r);
            GiaTies (e, g, p, r, lay);
        }

        /// <summary>
        /// Lowers a bar line to follow the stepped top face and adds vertices at top breaks inside
        /// level segments.
        /// </summary>
        static double[][] Crank (double[][] l, BeamGeo g)
        {
            if (l.Length < 2)
                return l;
            var xmin = l.Min (q => q[0]);
            var xmax = l.Max (q => q[0]);
            var br = g.TopBreaks (xmin, xmax);
            // Inside a crank zone, a point takes the offset of the break nearest its end of the
            // line: the first break if it is closer to xmin, otherwise the last. Elsewhere it
            // takes the offset at its own x.
            Func<double, double> down = x =>
                br.Count > 0 && g.InCrank (x)
                    ? g.TopOff (Math.Abs (x - xmin) <= Math.Abs (x - xmax) ? br[0] : br[br.Count - 1])
                    : g.TopOff (x);
            var o = new List<double[]>();
            for (var k = 0; k < l.Length; k++)
            {
                var a = l[k];
                o.Add (new[] { a[0], a[1], a[2] - down (a[0]) });
                if (k + 1 >= l.Length)
                    continue;
                var b = l[k + 1];
                var dx = b[0] - a[0];
                // Only near-level segments at least 1 long get extra vertices. Vertical legs
                // (dx<1) and segments whose z changes by more than 1 are left as they are.
                if (Math.Abs (dx) < 1 || Math.Abs (b[2] - a[2]) > 1)
                    continue;
                var bs = g.TopBreaks (Math.Min (a[0], b[0]), Math.Max (a[0], b[0]));
                // Reversing keeps the inserted breaks in travel order when the segment runs toward
                // -x.
                if (dx < 0)
                    bs.Reverse();
                foreach (var v in bs)
                {
                    var x = (double)v;
                    // Example: a at x=0, b at x=4000, break at 1000 gives t=0.25. y and z are
                    // interpolated there, then lowered by TopOff at the break.
                    var t = (x - a[0]) / dx;
                    o.Add (new[] { x, a[1] + t * (b[1] - a[1]), a[2] + t * (b[2] - a[2]) - g.TopOff (x) });
                }
            }
            return o.ToArray();
        }

        static void Hangers (KcElem e, BeamGeo g, Dictionary<string, double> p, Res r)
        {
            var bySet = new Dictionary<Bar, KcBars>();
            // Clear width between stirrup legs: b less two covers and two stirrup diameters.
            var span = g.b - 2 * g.c - 2 * p["dd"];
            foreach (var v in g.Vb)
            {
                if (!r.At.TryGetValue ("vb" + v.I, out var bar) || bar == null || v.N <= 0)
                    continue;
                // Items whose result bar is the same Bar instance share one set.
                if (!bySet.TryGetValue (bar, out var set))
                {
                    set = new KcBars { Bar = bar, Role = "MAIN", Where = "thép vai bò" };
                    bySet[bar] = set;
                }
                var path = g.VbPath (v);
                // Offsets are spread over the clear width less the hanger diameter. Each path
                // point is an (x,z) pair whose z is shifted down by Ht.
                var yos = Calc.Spread (Math.Max (0, span - v.D), v.N);
                foreach (var yo in yos)
                    set.Lines.Add (path.Select (q => KcIfc.P (q[0], yo, q[1] - g.Ht)).ToArray());
            }
            e.Bars.AddRange (bySet.Values);
        }

        static void GiaTies (KcElem e, BeamGeo g, Dictionary<string, double> p, Res r, List<Slot> lay)
        {
            var gia = r.Bars.FirstOrDefault (q => q.Key == "tg");
            double dg;
            // Nothing is built unless a "tg" bar exists and "daiGia" is a positive spacing.
            if (gia == null || !p.TryGetValue ("daiGia", out dg) || dg <= 0)
                return;
            var s0 = lay.FirstOrDefault (q => q.Row == 0);
            if (s0 == null)
                return;
            // One tie level for each side bar on the -y face. Each tie spans from -yo to +yo, so
            // it reaches both faces.
            var x0s = s0.YZ.Where (q => q[0] < 0).Select (q => q[1]).ToList();
            if (x0s.Count == 0)
                return;
            var yo = (g.b - 2 * g.c) / 2;
            var giaH = Ctx.G ("kcGiaH");
            // A span gets ties when there is no threshold (kcGiaH <= 0) or when its depth reaches
            // the threshold within 0.5.
            Func<int, bool> full = i => giaH <= 0 || g.Hi (i) >= giaH - 0.5;
            var xs = new List<double>();
            for (var i = 0; i < g.N; i++)
                if (full (i))
                    for (int k = 0, n = (int)Math.Floor (Math.Max (0, g.Ln (i) - 100) / dg + 1e-6) + 1; k < n; k++)
                        xs.Add (g.FaceL (i) + 50 + k * dg);
            if (g.CantL && full (0))
                for (int k = 0, n = (int)Math.Floor (Math.Max (0, g.cL - g.CL[0] - 80) / dg + 1e-6) + 1; k < n; k++)
                    xs.Add (g.Ax[0] - g.CL[0] - 40 - k * dg);
            if (g.CantR && full (g.N - 1))
                for (int k = 0, n = (int)Math.Floor (Math.Max (0, g.cR - g.CR[g.N] - 80) / dg + 1e-6) + 1; k < n; k++)
                    xs.Add (g.Total + g.CR[g.N] + 40 + k * dg);
            var o = new KcBars { Bar = gia, Role = "SHEAR", Where = "đai móc giữ thép giá" };
            foreach (double x in xs)
                foreach (var z0 in x0s)
                    o.Lines.Add (KcIfc.Tie (KcIfc.P (x, - yo, z0), KcIfc.P (x, yo, z0), KcIfc.P (0, 0, 1), gia.D, p["dGia"]));
            // A set with no lines is not added.
            if (o.Lines.Count > 0)
                e.Bars.Add (o);
        }

        /// <summary>
        /// Working record of one run within one row. N is the number of bars placed in that row,
        /// which may be only part of the run. Main runs at the same x are counted by their maximum
        /// rather than summed. Ys collects the chosen y positions.
        /// </summary>
        class Rn
        {
            public BeamRun R;
            public int N;
            public bool Main;
            public double D;
            public List<double> Ys = new List<double>();
        }

        /// <summary>
        /// Layout output, one slot per run per row. Row codes: 1 top outer, 3 top inner overflow, 2
        /// top second row, 4 bottom outer, 6 bottom inner overflow, 5 bottom second row, 0 "gi"
        /// side bars.
        /// </summary>
        public class Slot
        {
            public BeamRun R;
            public int Row;
            public bool Top;
            public List<double[]> YZ = new List<double[]>();
        }

        public static List<Slot> Layout (Dictionary<string, double> p, Res r, BeamGeo g)
        {
            var c = g.c;
            var dd = p["dd"];
            var w = g.b - 2 * c - 2 * dd; // chiều ngang sang được: lõi áo đai
            var eq = BeamExtra.Of (p).ToDictionary (x => x.Key, x => x);
            // nG1 and nN1 equal to 1 send "sup" and "n" runs into the outer rows; any other value
            // sends them to the second rows.
            var e = (int)p["nG1"];
            var f = (int)p["nN1"];
            var lTop = BeamCalc.Layers (p, "lTop");
            var lBot = BeamCalc.Layers (p, "lBot");
            var r1 = new List<Rn>();
            var r2 = new List<Rn>();
            var r3 = new List<Rn>();
            var r4 = new List<Rn>();
            var dIn = new List<Rn>();
            var bIn = new List<Rn>();
            var gia = new List<BeamRun>();
            // Prefix tests run before the eq lookup, so an extra key starting with "sup" or "n" is
            // routed by its prefix.
            foreach (var ru in r.Runs)
            {
                if (ru.Bar == null || ru.N <= 0)
                    continue;
                var k = ru.Key;
                if (k == "gi")
                    gia.Add (ru);
                else if (k == "d1")
                {
                    // Bars of d1 that do not fit the outer top row go to dIn as an inner layer
                    // under it; bottom runs split the same way.
                    var n = BeamCalc.OuterCount (ru.N, lTop);
                    r1.Add (new Rn { R = ru, N = n, Main = true, D = ru.D });
                    if (ru.N > n)
                        dIn.Add (new Rn { R = ru, N = ru.N - n, Main = true, D = ru.D });
                }
                else if (k == "d2" || k.StartsWith ("bot"))
                {
                    var n = BeamCalc.OuterCount (ru.N, lBot);
                    r4.Add (new Rn { R = ru, N = n, Main = true, D = ru.D });
                    if (ru.N > n)
                        bIn.Add (new Rn { R = ru, N = ru.N - n, Main = true, D = ru.D });
                }
                else if (k.StartsWith ("sup"))
                    (e == 1 ? r1 : r2).Add (new Rn { R = ru, N = ru.N, D = ru.D });
                else if (k.StartsWith ("n"))
                    (f == 1 ? r4 : r3).Add (new Rn { R = ru, N = ru.N, D = ru.D });
                else if (eq.TryGetValue (k, out var x0))
                    (x0.Top ? x0.Lay == 2 ? r2 : r1 : x0.Lay == 2 ? r3 : r4).Add (new Rn { R = ru, N = ru.N, D = ru.D });
                else
                    (ru.Top ? r1 : r4).Add (new Rn { R = ru, N = ru.N, D = ru.D });
            }
            // Outer rows are laid out first because Under positions inner and second-row bars
            // against their y values.
            var m1 = Row (r1, w);
            var m4 = Row (r4, w);
            Under (dIn, m1, true);
            Under (bIn, m4, true);
            Under (r2, m1, false);
            Under (r3, m4, false);
            var d1 = p["dTop"];
            // Example: CT=25, dd=8, largest top bar 20 gives zG = -(25+8+10) = -43.
            var zG = -(g.CT + dd + MaxD (r1, d1) / 2);
            var zUIn = zG - BeamCalc.LayerPitch (d1);
            var dG = MaxD (r2, p["dG1"]);
            // The second top row sits below the inner layer when there is one, otherwise below the
            // outer row, with a clear gap of at least 25 or dG. Example: zG=-43, d1=20, dG=16, no
            // dIn gives -43-25-18 = -86.
            var zBI = (dIn.Count > 0 ? zUIn : zG) - Math.Max (25, dG) - (d1 + dG) / 2;
            // A run belongs to the span holding its midpoint, clamped to the beam's axis range.
            Func<Rn, int> spanOf = q => g.SpanAt (Math.Max (g.Ax[0], Math.Min (g.Total, (q.R.X1 + q.R.X2) / 2)));
            Func<Rn, double> zU = q =>
            {
                var s = spanOf (q);
                // Bottom outer row centre: raised from the underside by cover, stirrup and half
                // the larger of the run's diameter and the span's BD.
                return -g.Hi (s) + c + dd + Math.Max (q.D, g.BD[s]) / 2;
            };
            Func<Rn, double> zUi = q =>
            {
                var s = spanOf (q);
                return -g.Hi (s) + c + dd + g.BD[s] / 2 + BeamCalc.LayerPitch (g.BD[s]);
            };
            Func<Rn, double> zB = q =>
            {
                var s = spanOf (q);
                var dB = g.BD[s];
                var dIn2 = MaxD (r3, p["dN1"]);
                // The second bottom row sits above the inner layer only if some inner bottom run
                // falls in the same span, with a gap of at least 25 or its diameter.
                var zIn = bIn.Any (o => spanOf (o) == s) ? zUi (q) : -g.Hi (s) + c + dd + dB / 2;
                return zIn + Math.Max (25, dIn2) + (dB + dIn2) / 2;
            };
            var local = new List<Slot>();
            Action<Rn, double, int, bool> @add = (q, z, row, top) =>
            {
                var st = new Slot { R = q.R, Row = row, Top = top };
                st.YZ.AddRange (q.Ys.Select (y => new[] { y, z }));
                local.Add (st);
                return;
            };
            foreach (var q in r1)
                @add (q, zG, 1, true);
            foreach (var q in dIn)
                @add (q, zUIn, 3, true);
            foreach (var q in r2)
                @add (q, zBI, 2, true);
            foreach (var q in r4)
                @add (q, zU (q), 4, false);
            foreach (var q in bIn)
                @add (q, zUi (q), 6, false);
            foreach (var q in r3)
                @add (q, zB (q), 5, false);
            foreach (var ru in gia)
            {
                var d = ru.D;
                var hY = g.b / 2 - c - dd - d / 2;
                // The shallowest span sets the lowest side-bar level, so the side bars fit inside
                // every span.
                var sp = Enumerable.Range (0, g.N).OrderBy (i => g.Hi (i)).First();
                var zU2 = -g.Hi (sp) + c + dd + g.BD[sp] / 2;
                var z2 = -(g.CT + dd + d1 / 2);
                // Bars are split over the two side faces with the odd one on the left. Example:
                // N=3 gives 2 left and 1 right.
                var nL = (int)Math.Ceiling (ru.N / 2.0);
                var nR = ru.N - nL;
                var st = new Slot { R = ru, Row = 0, Top = true };
                // Of nL+2 values from zU2 to z2, the first and last are dropped, so side bars fall
                // between the bottom and top levels.
                foreach (var v in Calc.Range (zU2, z2, nL + 2).Skip (1).Take (nL))
                    st.YZ.Add (new[] { -hY, (double)v });
                foreach (var v in Calc.Range (zU2, z2, nR + 2).Skip (1).Take (nR))
                    st.YZ.Add (new[] { hY, (double)v });
                local.Add (st);
            }
            return local;
        }

        /// <summary>
        /// Falls back to the given default diameter when the list is empty.
        /// </summary>
        static double MaxD (List<Rn> l, double def) => l.Count > 0 ? l.Max (q => q.D) : def;

        /// <summary>
        /// Chooses how many y positions a row needs and assigns them to the row's runs. It returns
        /// the positions so Under can place bars beneath them.
        /// </summary>
        static double[] Row (List<Rn> rs, double w)
        {
            if (rs.Count == 0)
                return new double[0];
            var bs = new SortedSet<double>();
            foreach (var q in rs)
            {
                bs.Add (q.R.X1);
                bs.Add (q.R.X2);
            }
            var xs = bs.ToList();
            var nMax = 1;
            for (var i = 0; i + 1 < xs.Count; i++)
            {
                var x = (xs[i] + xs[i + 1]) / 2;
                // At each interval between run ends, demand is the largest main count plus the sum
                // of extra counts. nMax is the peak demand, at least 1.
                var dMain = rs.Where (q => q.Main && q.R.X1 - 0.5 <= x && x <= q.R.X2 + 0.5).Select (q => q.N).DefaultIfEmpty (0).Max();
                var dExtra = rs.Where (q => !q.Main && q.R.X1 - 0.5 <= x && x <= q.R.X2 + 0.5).Sum (q => q.N);
                nMax = Math.Max (nMax, dMain + dExtra);
            }
            var d = rs.Max (q => q.D);
            var ys = Calc.Spread (Math.Max (0, w - d), nMax);
            var busy = Enumerable.Range (0, nMax).Select (i => new List<double[]>()).ToList();
            foreach (var q in rs.Where (q => q.Main))
                for (var k = 0; k < q.N; k++)
                {
                    // Main bars spread across the full width. Example: nMax=5, N=3 gives positions
                    // 0, 2, 4. A single bar takes the middle.
                    var i = q.N == 1 ? nMax / 2 : (int)Math.Round (k * (nMax - 1.0) / (q.N - 1));
                    i = Math.Max (0, Math.Min (nMax - 1, i));
                    q.Ys.Add (ys[i]);
                    busy[i].Add (new[] { q.R.X1, q.R.X2 });
                }
            // Centre-first order for extras. Example: nMax=4 gives 1, 2, 0, 3.
            var near = Enumerable.Range (0, nMax).OrderBy (i => Math.Abs (i - (nMax - 1) / 2.0)).ThenBy (i => i).ToList();
            foreach (var q in rs.Where (q => !q.Main).OrderBy (q => q.R.X1).ThenByDescending (q => q.N))
                Pick (q, ys, busy, near);
            return ys;
        }

        static bool Cov (Rn q, double x) => q.R.X1 - 0.5 <= x && x <= q.R.X2 + 0.5;

        /// <summary>
        /// A position is free over [a,b] if each busy interval ends before a+1 or starts after b-1,
        /// so overlaps of up to 1 at the ends are allowed.
        /// </summary>
        static bool Free (List<double[]> busy, double a, double b) => busy.All (iv => iv[1] < a + 1 || iv[0] > b - 1);

        /// <summary>
        /// The first pass takes positions free over the run's x range, in the given order.
        /// </summary>
        static void Pick (Rn q, double[] ys, List<List<double[]>> busy, List<int> order)
        {
            var pick = new List<int>();
            foreach (var i in order)
            {
                if (pick.Count >= q.N)
                    break;
                if (Free (busy[i], q.R.X1, q.R.X2))
                    pick.Add (i);
            }
            // If too few are free, the least-occupied positions are added even though already
            // busy, so bars may share a y over part of their length.
            foreach (var i in order.OrderBy (i => busy[i].Count))
            {
                if (pick.Count >= q.N)
                    break;
                if (!pick.Contains (i))
                    pick.Add (i);
            }
            // At most ys.Length positions are assigned. They are taken in index order and marked
            // busy over the run's range.
            foreach (var i in pick.Take (q.N).OrderBy (i => i))
            {
                q.Ys.Add (ys[i]);
                busy[i].Add (new[] { q.R.X1, q.R.X2 });
            }
        }

        static void Under (List<Rn> rs, double[] ys1, bool main)
        {
            if (rs.Count == 0)
                return;
            // With no outer positions, the row falls back to a single position at y=0.
            var ys = ys1.Length > 0 ? ys1.OrderBy (v => v).ToArray() : new[] { 0.0 };
            var order = new List<int>();
            var lo = 0;
            var hi = ys.Length - 1;
            // Edge-first order alternating from both ends. Example: 5 positions give 0, 4, 1, 3,
            // 2.
            while (lo <= hi)
            {
                order.Add (lo++);
                if (lo <= hi)
                    order.Add (hi--);
            }
            var busy = Enumerable.Range (0, ys.Length).Select (i => new List<double[]>()).ToList();
            foreach (var q in rs.OrderByDescending (q => q.Main).ThenBy (q => q.R.X1).ThenByDescending (q => q.N))
            {
                // A single extra bar takes the free position nearest y=0.
                if (q.N == 1 && !main)
                    Pick (q, ys, busy, Enumerable.Range (0, ys.Length).OrderBy (i => Math.Abs (ys[i])).ToList());
                else if (q.N > ys.Length)
                    foreach (var v in Calc.Range (ys[0], ys[ys.Length - 1], q.N))
                        q.Ys.Add ((double)v);
                else
                    Pick (q, ys, busy, order);
            }
        }

        /// <summary>
        /// Turns one run into bar lines at the given (y,z) positions, either whole or as a series
        /// of pieces.
        /// </summary>
        static void Pieces (BeamRun ru, List<double[]> pos, int up, KcBars set, KcElem e = null)
        {
            var seg = ru.CA.Count > 0;
            if (!seg)
            {
                foreach (var t in pos)
                    set.Lines.Add (KcIfc.Straight (ru.Bar, ru.X1, t[0], t[1], up, ru.LegL > 0));
                if (e != null)
                    e.Bars.Add (set);
                return;
            }
            var m = new Dictionary<Bar, KcBars>();
            for (var k = 0; k < pos.Count; k++)
            {
                // Odd positions use the PB pieces when present, so splices in neighbouring bars
                // alternate between the two piece sets.
                var piece = k % 2 == 1 && ru.PB.Count > 0 ? ru.PB : ru.PA;
                foreach (var pc in piece)
                {
                    var bar = pc.Bar ?? ru.Bar;
                    if (!m.TryGetValue (bar, out var b))
                    {
                        // Each distinct piece bar gets its own set, labelled with its mark.
                        b = new KcBars { Bar = bar, Role = set.Role, Where = set.Where + " (đoạn " + bar.Mk + ")" };
                        m[bar] = b;
                    }
                    b.Lines.Add (KcIfc.Straight (bar, pc.X0, pos[k][0], pos[k][1], up, pc.H0 > 0));
                }
            }
            // With e, the per-bar sets are added and the passed set itself is not. Without e, all
            // lines are merged into the passed set.
            if (e != null)
                e.Bars.AddRange (m.Values);
            else
                foreach (var bb in m.Values)
                    set.Lines.AddRange (bb.Lines);
        }

        static void Stirrups (KcElem e, BeamGeo g, Dictionary<string, double> p, Res r, double c)
        {
            int nh = (int)p["nh"];
            var dd = p["dd"];
            var sets = new Dictionary<Bar, KcBars>();
            Action<Bar, double[][], string> add = (bar, line, where) =>
            {
                if (bar == null)
                    return;
                if (!sets.TryGetValue (bar, out var s))
                {
                    s = new KcBars { Bar = bar, Role = "SHEAR", Where = where };
                    sets[bar] = s;
                }
                s.Lines.Add (line);
                return;
            };
            // Picks the first bar whose name starts with the prefix and whose height dimension
            // matches h - c - CT within 1.5. The height is Dims[0] for type "S" and Dims[1]
            // otherwise.
            Func<string, double, Bar> find = (name, h) =>
                r.Bars.FirstOrDefault (bb => bb.Name.StartsWith (name) && bb.Dims != null &&
                    (bb.Type == "S" ? Math.Abs (bb.Dims[0] - Math.Round (h - c - g.CT)) < 1.5 : bb.Dims.Length > 1 && Math.Abs (bb.Dims[1] - Math.Round (h - c - g.CT)) < 1.5));
            Action<double, double, string, bool> blk = (x, h, where, gc) =>
            {
                var n = gc ? "Thép đai gia cường" : "Thép đai dầm";
                var dz = g.Dz (x);
                // hu is the depth below the stepped top at x, used to match stirrup heights.
                var hu = h - dz;
                // Single-leg stirrups are straight ties from the bottom cover up by Dims[0], and
                // no hoop is added.
                if (nh == 1)
                {
                    var bt = find (n + " (1 nhánh)", hu);
                    if (bt != null)
                        add (bt, KcIfc.Tie (KcIfc.P (x, 0, -h + c), KcIfc.P (x, 0, -h + c + bt.Dims[0]), KcIfc.P (0, 1, 0), bt.D, Math.Max (p["dTop"], p["dBot"])), where);
                    return;
                }
                var ngo = find (n, hu);
                if (ngo != null)
                    add (ngo, KcIfc.Hoop (x, 0, -dz - (hu + g.CT - c) / 2, ngo.Dims[0], ngo.Dims[1], ngo.D, p["dTop"]), where);
                // Four-leg layouts add an inner hoop, but not at strengthening positions.
                if (nh == 4 && !gc)
                {
                    var trong = find ("Thép đai trong", hu);
                    if (trong != null)
                        add (trong, KcIfc.Hoop (x, 0, -dz - (hu + g.CT - c) / 2, trong.Dims[0], trong.Dims[1], trong.D, p["dTop"]), where);
                }
            };
            for (var i = 0; i < g.N; i++)
                foreach (var x in BeamCalc.Stirrups (g, p, i))
                    blk (x, g.Hi (i), "đai nhịp " + (i + 1), false);
            if (g.CantL)
                foreach (var x in BeamCalc.Stirrups (g.xs, -g.CL[0], p["s1"], p["s1"], true))
                    blk (x, g.Hi (0), "đai công xôn trái", false);
            if (g.CantR)
                foreach (var x in BeamCalc.Stirrups (g.Total + g.CR[g.N], g.xe, p["s1"], p["s1"], true))
                    blk (x, g.Hi (g.N - 1), "đai công xôn phải", false);
            // pos[0] is the x of a strengthening stirrup and pos[1] its span index, which gives
            // the depth.
            foreach (var pos in BeamCalc.GcPos (p, g))
                blk (pos[0], g.Hi ((int)pos[1]), "đai gia cường", true);
            e.Bars.AddRange (sets.Values);
        }
    }
}
