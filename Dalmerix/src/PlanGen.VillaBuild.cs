/*
 * Lays out one floor of a villa plan on a grid of bands, checks whether an arrangement can fit,
 * mirrors finished plans, and places columns. VReach runs the same width and depth tests that
 * VBuild needs, without building cells. VBuild fills the outdoor strips, then the front A unit,
 * the B units, the middle band from VMid and the rear R units, and then adds walls, doors and a
 * score. VFinish sets plan-wide data and calls VColumns. VColumns stacks each floor's columns on
 * the floor below, so floors must be in order from the bottom up.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    public static partial class PlanGen
    {
        /// <summary>
        /// Returns the middle band as a list of {kind, start x, end x}, or null when the hall would
        /// be narrower than 1200. The hall takes whatever width is left after the outer walls, the
        /// inner walls and the other cells. For example, with xL=0, xR=10000, To=200, Ti=100, a
        /// stair of width Ls=2500 and a closed wall to the hall, the hall gets
        /// 10000-400-100-2500=7000. The boundaries come out as 0, 2750 (the wall centreline) and
        /// 10000.
        /// </summary>
        private static List<object[]> VMid(PgOpt o, VGrid g, string hall, string mid)
        {
            List<object[]> res = new List<object[]>();
            List<string> seq = new List<string>();
            if (g.Stair) seq.Add("THANG");
            seq.Add(hall);
            if (g.Lift) seq.Add("TM");
            else if (mid != null) seq.Add(mid);
            // The order is built left to right with the stair first, so reversing it puts the
            // stair on the right.
            if (!g.StairLeft) seq.Reverse();
            double[] w = new double[seq.Count];
            int hi = seq.IndexOf(hall);
            for (int k = 0; k < seq.Count; k++)
            {
                double lo, size; bool flex;
                VSize(seq[k], out lo, out size, out flex);
                // The hall gets 0 here so that the w.Sum() below counts only the other cells.
                w[k] = seq[k] == "THANG" ? g.Ls : seq[k] == "TM" ? LiftShaft : k == hi ? 0d : size;
            }
            double walls = 0d;
            for (int k = 0; k + 1 < seq.Count; k++)
                if (!Open(seq[k], seq[k + 1], o)) walls += o.Ti;
            w[hi] = g.xR - g.xL - 2d * o.To - walls - w.Sum();
            if (w[hi] < 1200d) return null;
            double x = g.xL + o.To;
            double prev = g.xL;
            for (int k = 0; k < seq.Count; k++)
            {
                x += w[k];
                bool wall = k + 1 < seq.Count && !Open(seq[k], seq[k + 1], o);
                // Inner boundaries sit on the wall centreline, and the last cell runs to the outer
                // face xR, so neighbouring cells share an edge.
                double end = k == seq.Count - 1 ? g.xR : wall ? x + o.Ti / 2d : x;
                res.Add(new object[] { seq[k], prev, end });
                prev = end;
                if (wall) x += o.Ti;
            }
            return res;
        }

        /// <summary>
        /// Finds where a bedroom with an en-suite WC should put the WC. The WC is tried at each end
        /// of x0..x1, and the code measures how much of the rest of the room overlaps the hall span
        /// h0..h1. It returns the larger overlap, which can be negative when there is none, and
        /// reports which side won.
        /// </summary>
        private static double VExt(PgOpt o, VGrid g, double x0, double x1, double h0, double h1, out bool wcLeft)
        {
            // The edge allowance is a full outer wall at the grid edge and half an inner wall
            // elsewhere, using a 1 mm tolerance.
            double pa = Math.Abs(x0 - g.xL) < 1d ? o.To : o.Ti / 2d;
            double pb = Math.Abs(x1 - g.xR) < 1d ? o.To : o.Ti / 2d;
            double wcL = x0 + pa + VWcr + o.Ti;
            double wcR = x1 - pb - VWcr - o.Ti;
            double left = Math.Min(x1, h1) - Math.Max(wcL, h0);
            double right = Math.Min(wcR, h1) - Math.Max(x0, h0);
            wcLeft = left >= right;
            return Math.Max(left, right);
        }

        /// <summary>
        /// Runs a quick check that rejects arrangement a if the middle band, either band split, a
        /// PNE depth, a band adjacency or the link from the front unit to the hall fails. It
        /// mirrors the steps VBuild takes, so the two must change together.
        /// </summary>
        private static bool VReach(PgOpt o, VGrid g, VArr a)
        {
            var mid = VMid(o, g, a.Hall, a.Mid);
            if (mid == null) return false;
            var mc = mid.First(c => (string)c[0] == a.Hall);
            double h0 = (double)mc[1], h1 = (double)mc[2];
            double[] xs = VSplit(a.B, g.xa, g.xR, o.Ti / 2d, o.To, o.Ti);
            if (xs == null) return false;
            double[] xsr = VSplit(a.R, g.xL, g.xR, o.To, o.To, o.Ti);
            if (xsr == null) return false;

            // p is the smallest depth a PNE unit needs: the WC strip, one inner wall and 2700 of
            // bedroom.
            double p = VWcrD + o.Ti + 2700d;
            double needBack = g.DfNet;
            double needRight = g.yR - g.y2 - o.Ti / 2d - o.To;
            double needFront = g.DfNet + g.P;
            if ((a.A == "PNE" && needFront < p) || (a.B.Contains("PNE") && needBack < p) ||
                (a.R.Contains("PNE") && needRight < p))
                return false;
            // Checks each neighbouring pair in a band. A pair passes when both units share the
            // same VPad value. Otherwise the pair fails if the left unit is narrower than 1000 or
            // VOK rejects the pair. A null band always passes.
            Func<List<string>, double[], bool> open = (band, seg) =>
            {
                if (band == null) return true;
                for (int j = 0; j + 1 < band.Count; j++)
                    if ((seg[j + 1] - seg[j] < 1000d || !VOK(o, g.y0, g.y1, g.yM, g.y2, g.yR,
                            band[j], band[j + 1])) &&
                        !(VPad(o, g.y0, g.y1, g.yM, g.y2, g.yR, band[j]) ==
                            VPad(o, g.y0, g.y1, g.yM, g.y2, g.yR, band[j + 1])))
                        return false;
                return true;
            };
            // A front unit that is not KHACH or STHUONG needs at least 1000 of overlap with the
            // hall. This is waived when the first B unit is a corridor or hall, which gives
            // another way through.
            if (a.A != "KHACH" && a.A != "STHUONG")
            {
                bool pneSide;
                double best = a.A == "PNE" ? VExt(o, g, g.xL, g.xa, h0, h1, out pneSide)
                    : Math.Min(g.xa, h1) - Math.Max(g.xL, h0);
                bool first = a.B.Count > 0 && (a.B[0] == "COR" || a.B[0] == "HALL");
                if (best < 1000d && !first) return false;
            }
            return open(a.B, xs) && open(a.R, xsr);
        }

        /// <summary>
        /// Builds floor i for arrangement a. It returns null when the middle band, a band split or
        /// the bottom-floor main door cannot fit. On the bottom floor the outdoor strips are yard
        /// kinds. On other floors they are THONG, which the cell helper marks as open to the air,
        /// the same as the porch and balcony kinds.
        /// </summary>
        private static PgFloor VBuild(PgOpt o, VGrid g, int i, string[] porch, VArr a, FloorSpec fs)
        {
            PgFloor f = new PgFloor(); f.Level = fs.Level; f.Title = fs.Title;
            f.Height = fs.Height; f.Spec = fs;
            bool bottomFloor = fs.Bottom;

            double W = o.W, D = o.D;
            string frontKind = bottomFloor ? "SAN" : "THONG",
                   rearKind = bottomFloor ? "SANSAU" : "THONG";
            Action<string, double, double, double, double> cell = (k, x0, y0, x1, y1) =>
            {
                // Strips with a width or depth under 1 mm are skipped, for example a side strip
                // when xL is 0.
                if (x1 - x0 < 1d || y1 - y0 < 1d) return;
                PgCell c = new PgCell(VKind(k), x0, y0, x1, y1);
                if (k == "THONG" || k == "SAN" || k == "SANSAU" || k == "HIEN" ||
                    k == "BAL" || k == "STHUONG") c.Air = true;
                f.Cells.Add(c);
            };
            // The outdoor cells are a front strip across the full width, the two side strips
            // beside the building between yF and yR, and the rear strip from yR to D.
            cell(frontKind, 0, 0, W, g.yF);
            cell(frontKind, 0, g.yF, g.xL, g.yR);
            cell(frontKind, g.xR, g.yF, W, g.yR);
            cell(rearKind, 0, g.yR, W, D);
            cell(porch[i], g.xa, g.yF, g.xR, g.yM);
            var mid = VMid(o, g, a.Hall, a.Mid);
            if (mid == null) return null;
            var mc = mid.First(c => (string)c[0] == a.Hall);
            double h0 = (double)mc[1], h1 = (double)mc[2];

            AddUnit(f, o, a.A, g.xL, g.xa, g.yF, g.y1, true, g, h0, h1);
            double[] xs = VSplit(a.B, g.xa, g.xR, o.Ti / 2d, o.To, o.Ti);
            if (xs == null) return null;
            for (int i2 = 0; i2 < a.B.Count; i2++)
                AddUnit(f, o, a.B[i2], xs[i2], xs[i2 + 1], g.yM, g.y1, true, g, h0, h1);
            foreach (object[] c in mid)
                cell((string)c[0], (double)c[1], g.y1, (double)c[2], g.y2);
            double[] xsr = VSplit(a.R, g.xL, g.xR, o.To, o.To, o.Ti);
            if (xsr == null) return null;
            for (int i2 = 0; i2 < a.R.Count; i2++)
                AddUnit(f, o, a.R[i2], xsr[i2], xsr[i2 + 1], g.y2, g.yR, false, g, h0, h1);
            foreach (PgCell c in f.Cells)
            {
                if (c.Kind == "SAN" && c.Y0 >= g.yF - 1) c.Name = "Sân vườn";
                if (c.Kind == "HIEN") c.Name = "Sảnh";
                if (c.Kind == "HALL") c.Name = c.Y0 < g.y1 - 1 ? "Sảnh vào" : "Sảnh thang";
            }
            Walls(f, o, 2);
            Nets(f, o);

            // The main door goes into the wall at yM, between the HIEN porch and the hall, or the
            // KHACH room if there is no hall, behind the porch. Its width is rounded down to 100
            // and capped at 2200. For example, when NetW-MissTho is 2350 the width is 2200, and a
            // result under 1200 rejects the floor.
            if (bottomFloor)
            {
                PgCell sA = f.Cells.FirstOrDefault(c => c.Kind == "HIEN");
                PgCell dB = f.Cells.Where(c => !c.Air && (c.Kind == "HALL" || c.Kind == "KHACH")
                    && Math.Abs(c.Y0 - g.yM) < 1 && c.X0 >= g.xa - 1).OrderBy(c =>
                    c.Kind == "HALL" ? 0 : 1).FirstOrDefault();
                if (sA == null || dB == null) return null;
                double wo = Math.Min(2200, Math.Floor((dB.NetW - MissTho) / 100) * 100);
                if (wo < 1200) return null;
                PgOpen op = new PgOpen(); op.Kind = "CUACHINH"; op.AlongX = true;
                op.X = Math.Round((dB.NX0 + dB.NX1) / 2d / 10) * 10; op.Width = wo;
                op.WallT = o.To; op.Y = g.yM + o.To / 2d; op.Into = 1;
                op.CA = sA; op.CB = dB; op.Height = 2700;
                f.Opens.Add(op);
            }

            // Openings receives a copy of the spec with Bottom set to false, so the main door
            // placed above is the only bottom-floor entrance logic used here.
            FloorSpec vsp = new FloorSpec
            {
                Level = fs.Level, Title = fs.Title, Height = fs.Height,
                Prog = fs.Prog, Tpl = fs.Tpl, Top = fs.Top, Bottom = false
            };
            Variant vy = new Variant { Sk = "U", Tpl = "V", Entry = 0 };
            Openings(f, o, vsp, vy);

            // CUASAU openings that touch the porch are removed after Openings has added them.
            f.Opens.RemoveAll(q => q.Kind == "CUASAU" && (
                (q.CA != null && q.CA.Kind == "HIEN") ||
                (q.CB != null && q.CB.Kind == "HIEN")));
            PgCell stc = f.Cells.FirstOrDefault(c => c.Kind == "THANG");
            if (stc != null)
                f.Stair = new PgStair
                {
                    X0 = stc.NX0, X1 = stc.NX1, Y0 = stc.NY0, Y1 = stc.NY1,
                    Dir = 1, Flight = o.Flight, Risers = Risers(fs.Height),
                    Riser = fs.Height / Risers(fs.Height), Tread = 260, Kind = 3,
                    Turn = 0, Across = true, Gap = 100,
                    Land = Math.Max(o.Flight, 900), FirstSide = g.StairLeft ? -1 : 1,
                    Bottom = fs.Bottom, Top = fs.Top
                };
            f.Score = ScoreFloor(f, o, fs, vy);
            // STHUONG cells add to the score. On the top floor the gain is small, 2 plus 0.2 per
            // unit of area above MissEns. Below the top floor the gain is 25 plus 1.2 times the
            // area.
            foreach (PgCell c in f.Cells.Where(c => c.Kind == "STHUONG"))
                f.Score += fs.Top ? 2 + 0.2 * Math.Max(0, c.Area - MissEns)
                    : 25 + 1.2 * c.Area;

            // Finds the front cell of the projecting block, skipping air cells and Ext cells. An
            // SHC there on an upper floor earns a 4-point bonus.
            PgCell hall = f.Cells.FirstOrDefault(c => !c.Air && !c.Ext
                && Math.Abs(c.Y0 - g.yF) < 1 && c.X0 < g.xa - 1);
            if (hall != null && !bottomFloor && hall.Kind == "SHC") f.Score += 4;
            return f;
        }

        /// <summary>
        /// Adds one unit to band rectangle x0..x1 × y0..y1. PNE is split into a full-width bedroom
        /// part and a strip of depth VWcrD next to the middle band. front tells which edge faces
        /// that band. VExt picks the side of the strip that holds the WC.
        /// </summary>
        private static void AddUnit(PgFloor f, PgOpt o, string k, double x0, double x1, double y0, double y1, bool front, VGrid g, double h0, double h1)
        {
            Func<string, double, double, double, double, PgCell> cell = (kk, a0, b0, a1, b1) =>
            {
                PgCell c = new PgCell(VKind(kk), a0, b0, a1, b1);
                if (kk == "STHUONG") c.Air = true;
                f.Cells.Add(c); return c;
            };
            if (k != "PNE")
            {
                cell(k, x0, y0, x1, y1);
                return;
            }

            // gap is the y where the WC strip begins. For a front unit this is its back edge y1
            // minus the strip and a wall. For a rear unit it is y0 plus the same amount.
            double gap = front ? y1 - o.Ti - VWcrD : y0 + o.Ti + VWcrD;
            VExt(o, g, x0, x1, h0, h1, out bool pleft);
            double pa = Math.Abs(x0 - g.xL) < 1 ? o.To : o.Ti / 2d;
            double pb = Math.Abs(x1 - g.xR) < 1 ? o.To : o.Ti / 2d;
            // wx is the centreline of the wall between the WC and the bedroom piece beside it,
            // rounded to 10. That piece is flagged Ext.
            double wx = pleft ? x0 + pa + VWcr + (o.Ti / 2d)
                              : x1 - pb - VWcr - (o.Ti / 2d);
            wx = Math.Round(wx / 10d) * 10d;
            if (front)
            {
                cell("PN", x0, y0, x1, gap);
                if (pleft) { cell("WCR", x0, gap, wx, y1); cell("PN", wx, gap, x1, y1).Ext = true; }
                else { cell("PN", x0, gap, wx, y1).Ext = true; cell("WCR", wx, gap, x1, y1); }
            }
            else
            {
                if (pleft) { cell("WCR", x0, y0, wx, gap); cell("PN", wx, y0, x1, gap).Ext = true; }
                else { cell("PN", x0, y0, wx, gap).Ext = true; cell("WCR", wx, y0, x1, gap); }
                cell("PN", x0, gap, x1, y1);
            }
        }

        /// <summary>
        /// Returns a copy of plan p0 reflected about x = W/2. It uses x' = W - x, and a span x0..x1
        /// becomes W-x1..W-x0. Cell references in openings are redirected to the new cells through
        /// map. A reference to a cell outside the floor's cell list becomes null.
        /// </summary>
        private static PgPlan VMirror(PgPlan p0, PgOpt o)
        {
            PgPlan p = new PgPlan { W = p0.W, D = p0.D, Score = p0.Score, Key = p0.Key };
            double W = o.W;
            foreach (PgFloor f0 in p0.Floors)
            {
                PgFloor f = new PgFloor { Level = f0.Level, Title = f0.Title,
                    Height = f0.Height, Score = f0.Score };
                f.Notes.AddRange(f0.Notes); f.Spec = f0.Spec;
                Dictionary<PgCell, PgCell> map = new Dictionary<PgCell, PgCell>();
                foreach (PgCell c in f0.Cells)
                {
                    PgCell n = new PgCell(c.Kind, W - c.X1, c.Y0, W - c.X0, c.Y1);
                    n.Name = c.Name; n.Named = c.Named; n.Air = c.Air; n.Ext = c.Ext;
                    n.Under = c.Under; n.Extra = c.Extra;
                    n.NX0 = W - c.NX1; n.NX1 = W - c.NX0; n.NY0 = c.NY0; n.NY1 = c.NY1;
                    map[c] = n; f.Cells.Add(n);
                }
                foreach (PgWall w0 in f0.Walls)
                    f.Walls.Add(new PgWall { X0 = W - w0.X1, X1 = W - w0.X0, Y0 = w0.Y0,
                        Y1 = w0.Y1, T = w0.T, Ext = w0.Ext, Low = w0.Low });
                foreach (PgOpen op in f0.Opens)
                {
                    PgOpen n = op.Copy(); n.X = W - op.X;
                    // Openings in walls that run along y get their swing side negated. Openings
                    // along x keep it and have their hinge negated instead.
                    if (!op.AlongX) n.Into = -op.Into; else n.Hinge = -op.Hinge;
                    if (!op.AlongX) n.Hinge = op.Hinge;
                    n.CA = op.CA != null && map.ContainsKey(op.CA) ? map[op.CA] : null;
                    n.CB = op.CB != null && map.ContainsKey(op.CB) ? map[op.CB] : null;
                    f.Opens.Add(n);
                }
                if (f0.Stair != null)
                {
                    PgStair s = f0.Stair.Copy();
                    s.X0 = W - f0.Stair.X1; s.X1 = W - f0.Stair.X0;
                    s.FirstSide = -f0.Stair.FirstSide;
                    f.Stair = s;
                }
                p.Floors.Add(f);
            }
            return p;
        }

        /// <summary>
        /// Finalises plan p: numbering, the bay rectangle in output coordinates, columns, stacking
        /// notes, and a summary text. It works in unmirrored grid values, with cv converting them
        /// when mir is set.
        /// </summary>
        private static void VFinish(PgPlan p, PgOpt o, VGrid g, bool mir)
        {
            Number(p, o);
            double W = o.W;
            Func<double, double> cv = x => mir ? W - x : x;
            double bx0 = Math.Min(cv(g.xL), cv(g.xa));
            double bx1 = Math.Max(cv(g.xL), cv(g.xa));
            p.Bay = new double[] { bx0, g.yF, bx1, g.yR };
            p.Villa = true;
            VColumns(p, o, g, mir);
            p.Notes.AddRange(CheckStack(p));
            bool stairR = g.StairLeft;
            // The width of the projecting block is shown in metres with one or two decimals. For
            // example, a block from 0 to 3450 shows as 3.45.
            p.Summary = "Biệt thự: khối nhô " + (mir ? "bên phải" : "bên trái") + " rộng " +
                ((g.xa - g.xL) / 1000d).ToString("0.0#") + " m, sảnh cột " +
                (mir ? "bên trái" : "bên phải") +
                (g.Stair ? ", thang giữa nhà " + (stairR != mir ? "bên trái" : "bên phải") : "") +
                (g.Lift ? " + thang máy" : "");
        }

        /// <summary>
        /// Places the columns on each floor at grid crossings and at the corners of the projecting
        /// block. A point is kept only if it lies on a full-height wall, stays clear of openings,
        /// and sits over a column on the floor below. Round porch columns are added where the floor
        /// above or the roof covers the porch.
        /// </summary>
        private static void VColumns(PgPlan p, PgOpt o, VGrid g, bool mir)
        {
            double W = o.W;
            double Wc = Math.Max(o.To, 220);
            Func<double, double> cv = x => mir ? W - x : x;
            List<double> Xs = new List<double>
            {
                g.xL + Wc / 2, g.xa, g.xR - Wc / 2
            };
            List<double> Ys = new List<double> { g.yM + Wc / 2, g.y1, g.y2, g.yR - Wc / 2 };
            // Sorts the breakpoints, then adds points so that no gap exceeds 4500, rounding each
            // to 50. For example, a 10000 gap gets n=3, with points at 3350 and 6650 from its
            // start.
            Func<List<double>, List<double>> sub = l =>
            {
                List<double> nn = new List<double>();
                l = l.Distinct().OrderBy(v => v).ToList();
                for (int i = 0; i < l.Count; i++)
                {
                    nn.Add(l[i]);
                    if (i + 1 < l.Count)
                    {
                        double len = l[i + 1] - l[i];
                        int n = (int)Math.Ceiling(len / 4500d - 1e-6);
                        for (int j = 1; j < n; j++)
                            nn.Add(Math.Round((l[i] + len * j / n) / 50.0) * 50);
                    }
                }
                return nn;
            };
            Xs = sub(Xs);
            List<double[]> pts = new List<double[]>();
            foreach (double y in Ys)
                foreach (double x in Xs)
                    pts.Add(new double[] { cv(x), y });
            pts.Add(new double[] { cv(g.xL + Wc / 2), g.yF + Wc / 2 });
            pts.Add(new double[] { cv(g.xa - Wc / 2), g.yF + Wc / 2 });
            if (g.xa - g.xL > 4500) pts.Add(new double[] { cv((g.xL + g.xa) / 2), g.yF + Wc / 2 });

            List<PgCol> prev = null;
            for (int fi = 0; fi < p.Floors.Count; fi++)
            {
                PgFloor f = p.Floors[fi];
                List<PgCol> cols = new List<PgCol>();
                foreach (double[] pt in pts)
                {
                    if (!f.Walls.Any(w => !w.Low && pt[0] > w.X0 - 1 && pt[0] < w.X1 + 1 &&
                        pt[1] > w.Y0 - 1 && pt[1] < w.Y1 + 1)) continue;
                    PgCol c = new PgCol(pt[0] - Wc / 2, pt[1] - Wc / 2,
                                        pt[0] + Wc / 2, pt[1] + Wc / 2);
                    // A column is dropped when the floor below has none at the same place, so
                    // columns never start partway up the building.
                    if (prev != null && !prev.Any(d => Math.Abs(d.X0 - c.X0) < 1 &&
                        Math.Abs(d.Y0 - c.Y0) < 1)) continue;
                    if (f.Opens.Any(d => VHitsOpen(d, c)) ||
                        cols.Any(d => Math.Abs(d.X0 - c.X0) < 1 && Math.Abs(d.Y0 - c.Y0) < 1)) continue;
                    cols.Add(c);
                }
                PgCell sd = f.Cells.FirstOrDefault(c => c.Kind == "HIEN" ||
                    (c.Kind == "BAL" && c.Y0 >= g.yF - 1 && c.Y1 <= g.yM + 1));
                // stop is true when something covers the porch. On the top floor that is a roof
                // (Roof > 0). On other floors it is a cell on the next floor that is solid or a
                // balcony, spans the porch depth, and overlaps the porch width by more than 1000.
                bool stop = fi + 1 >= p.Floors.Count ? o.Roof > 0 :
                    p.Floors[fi + 1].Cells.Any(c => (c.Kind == "BAL" || !c.Air) &&
                        c.Y0 <= g.yF + 1 && c.Y1 >= g.yM - 1 &&
                        Math.Min(c.X1, Math.Max(cv(g.xa), cv(g.xR))) -
                        Math.Max(c.X0, Math.Min(cv(g.xa), cv(g.xR))) > 1000);
                if (sd != null && stop && (fi == 0 || (prev != null && prev.Any(d => d.Round))))
                {
                    double x0 = Math.Min(cv(g.xa), cv(g.xR)), x1 = Math.Max(cv(g.xa), cv(g.xR));
                    bool stairOnRight = !mir;
                    // Porch posts are inset 200 from each end of the porch, with another 150 on
                    // the stair side.
                    double l0 = stairOnRight ? x0 + 200 + 150 : x0 + 200;
                    double l1 = stairOnRight ? x1 - 200 : x1 - 200 - 150;
                    List<double> xs = VPorchXs(l0, l1,
                        p.Floors.Count > 0 ? p.Floors[0].Opens.FirstOrDefault(q =>
                            q.Kind == "CUACHINH" && q.AlongX) : null);
                    foreach (double xr in xs)
                    {
                        double px = Math.Round(xr / 10d) * 10, py = g.yF + 200;
                        PgCol c = new PgCol(px - 200, py - 200, px + 200, py + 200); c.Round = true;
                        // Above the ground floor a round column is kept only where the floor below
                        // had a round column at the same x.
                        if (prev == null || fi <= 0 || prev.Any(d => d.Round && Math.Abs(d.X0 - c.X0) < 1)) cols.Add(c);
                    }
                }
                f.Cols = cols;
                prev = cols;
            }
        }

        /// <summary>
        /// Spaces porch posts from c0 to c1 with bays of at most about 3600, keeping interior posts
        /// out of a zone of width/2+400 on each side of the main door's centre. It first tries
        /// nearby even bay counts with bays of at most 5400. If none works, it splits the span at
        /// the zone edges. For example, with L=7000 and a centred door of width 2200, every even
        /// count fails, and the result is c0, c0+2000, c0+5000 and c1.
        /// </summary>
        private static List<double> VPorchXs(double c0, double c1, PgOpen door)
        {
            double L = c1 - c0;
            int n0 = Math.Max(1, (int)Math.Ceiling(L / 3600d - 1e-6));
            Func<int, List<double>> make = n =>
            {
                List<double> xs = new List<double>();
                for (int i = 0; i <= n; i++) xs.Add(c0 + L * i / n);
                return xs;
            };
            if (door == null || door.X < c0 || door.X > c1) return make(n0);
            double z0 = door.X - door.Width / 2d - 200 - 200;
            double z1 = door.X + door.Width / 2d + 200 + 200;
            Func<List<double>, bool> clear = xs => !xs.Skip(1).Take(xs.Count - 2)
                .Any(x => x > z0 && x < z1);
            int[] cand = { n0, n0 + 1, n0 - 1, n0 + 2, n0 - 2 };
            foreach (int n in cand)
                if (n >= 1 && L / n <= 5400.000001 && clear(make(n))) return make(n);
            List<double> marks = new List<double> { c0 };
            foreach (double x in new double[] { z0, z1 })
                if (x > c0 + 400 + 300 && x < c1 - 400 - 300) marks.Add(x);
            marks.Add(c1);
            List<double> outx = new List<double>();
            for (int i = 0; i + 1 < marks.Count; i++)
            {
                double a = marks[i], b = marks[i + 1];
                outx.Add(a);
                bool hasDoor = a <= door.X && door.X <= b;
                // The segment that holds the door is never split, which keeps its opening clear.
                int ni = hasDoor ? 1 : Math.Max(1, (int)Math.Ceiling((b - a) / 3600d - 1e-6));
                for (int j = 1; j < ni; j++) outx.Add(a + (b - a) * j / ni);
            }
            outx.Add(c1);
            return outx;
        }

        /// <summary>
        /// Tests whether column c overlaps opening q's footprint. The footprint runs half the width
        /// plus 50 along the wall and half the wall thickness plus 1 across it. The overlap test is
        /// strict, so edges that only touch do not count.
        /// </summary>
        private static bool VHitsOpen(PgOpen q, PgCol c)
        {
            double reach = q.Width / 2d + 50;
            double yb = q.WallT / 2d + 1;
            double X0 = q.AlongX ? q.X - reach : q.X - yb;
            double X1 = q.AlongX ? q.X + reach : q.X + yb;
            double Y0 = q.AlongX ? q.Y - yb : q.Y - reach;
            double Y1 = q.AlongX ? q.Y + yb : q.Y + reach;
            return c.X0 < X1 && c.X1 > X0 && c.Y0 < Y1 && c.Y1 > Y0;
        }
    }
}
