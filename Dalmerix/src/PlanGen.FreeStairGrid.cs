using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.Runtime;

namespace TorvoLia
{
    /// <summary>Bộ sinh mặt bằng — phần phòng tự do, thang và lưới cột.</summary>
    public static partial class PlanGen
    {
        // ============== THANG TỰ DO ==============

        /// <summary>Vị trí thang tự do trong tọa độ toàn cục: mép khung thang áp mặt trong
        /// phía hướng thang, tâm theo phương ngang nằm giữa vùng trong.</summary>
        public static PgStairPlace FreeStairPlace(PgBox b, PgOpt o, double h, int view)
        {
            PgStairPlace pl = new PgStairPlace();
            pl.P = FreeStairP(b, h, view);
            pl.Out = StairBuild(pl.P);
            StairBox(pl.Out, out pl.BX0, out pl.BY0, out pl.BX1, out pl.BY1);
            double lx, ly, ux, uy;
            FreeInner(b, o, out lx, out ly, out ux, out uy);
            double rot = b.SRot * Math.PI / 2;
            // SRot counts quarter turns. Rounding makes cos and sin exactly −1, 0 or 1, so the
            // axes stay axis-aligned.
            double ca = Math.Round(Math.Cos(rot)), sa = Math.Round(Math.Sin(rot));
            // The cross axis is the direction rotated a quarter turn anticlockwise.
            double nx = -sa, ny = ca;
            // Mặt trong phía hướng thang, đo theo trục hướng thang
            double edge = ca > 0 ? ux : ca < 0 ? -lx : sa > 0 ? uy : -ly;
            double cxW = nx * (lx + ux) / 2 + ny * (ly + uy) / 2;           // tâm vùng trong theo phương ngang
            // Shifts along the direction so the box's far end BX1 lands on that face.
            double cz  = edge - pl.BX1;
            // Puts the middle of the box's cross extent on the middle of the inner area.
            pl.TX = ca * cz + nx * (cxW - (pl.BY0 + pl.BY1) / 2);
            pl.TY = sa * cz + ny * (cxW - (pl.BY0 + pl.BY1) / 2);
            pl.DX = ca; pl.DY = sa; pl.NX = nx; pl.NY = ny;
            pl.Ang = rot;
            return pl;
        }

        /// <summary>Hình học thang tự do (đoạn thẳng, điểm đầu/cuối đường đi) — tọa độ toàn cục.</summary>
        public static PgFreeStair FreeStairGeo(PgBox b, PgOpt o, double h, int view)
        {
            PgStairPlace pl = FreeStairPlace(b, o, h, view);
            StairP P = pl.P;
            StairOut up = pl.Out;
            double bx0 = pl.BX0, by0 = pl.BY0, bx1 = pl.BX1, by1 = pl.BY1;
            double tx = pl.TX, ty = pl.TY, ang = pl.Ang;
            Func<double, double, double[]> W = pl.W;
            PgFreeStair g = new PgFreeStair();
            g.OX = tx; g.OY = ty; g.Ang = ang; g.Spec = P.Spec();
            double[] pa = W(bx0, by0), pb2 = W(bx1, by1);
            // Min and max are needed because rotation can swap which corner is lower.
            g.FX0 = Math.Min(pa[0], pb2[0]); g.FX1 = Math.Max(pa[0], pb2[0]);
            g.FY0 = Math.Min(pa[1], pb2[1]); g.FY1 = Math.Max(pa[1], pb2[1]);
            foreach (E e in up.Es)
            {
                // The NaN check keeps only the first WALK start.
                if (e.Ly == "WALK" && e.T == 'D' && double.IsNaN(g.SX))
                {
                    double[] s = W(e.X1, e.Y1); g.SX = s[0]; g.SY = s[1];
                }
                // Each WALK 'S' overwrites the end, so the last one wins, using its first point.
                if (e.Ly == "WALK" && e.T == 'S' && e.Pts != null && e.Pts.Count > 0)
                {
                    double[] s = W(e.Pts[0][0], e.Pts[0][1]); g.EX = s[0]; g.EY = s[1];
                }
                // Only the first WALK polyline becomes the walk path. Its segments are still added
                // to Lines below.
                if (e.Ly == "WALK" && e.T == 'P' && e.Pts != null && e.Pts.Count > 1 && g.Walk == null)
                    g.Walk = e.Pts.Select(z => W(z[0], z[1])).ToList();
                if (e.T == 'L')
                {
                    double[] a = W(e.X1, e.Y1), c = W(e.X2, e.Y2);
                    g.Lines.Add(new double[] { a[0], a[1], c[0], c[1] });
                }
                else if (e.T == 'P' && e.Pts != null && e.Pts.Count > 1)
                {
                    for (int k = 0; k + 1 < e.Pts.Count; k++)
                    {
                        double[] a1 = W(e.Pts[k][0], e.Pts[k][1]), a2 = W(e.Pts[k + 1][0], e.Pts[k + 1][1]);
                        g.Lines.Add(new double[] { a1[0], a1[1], a2[0], a2[1] });
                    }
                    if (e.Cl)
                    {
                        double[] a1 = W(e.Pts[e.Pts.Count - 1][0], e.Pts[e.Pts.Count - 1][1]), a2 = W(e.Pts[0][0], e.Pts[0][1]);
                        g.Lines.Add(new double[] { a1[0], a1[1], a2[0], a2[1] });
                    }
                }
                else if (e.T == 'C')
                {
                    // A circle is drawn as 24 chords of 15° each.
                    for (int k = 0; k < 24; k++)
                    {
                        double a0 = k * Math.PI / 12, a1 = (k + 1) * Math.PI / 12;
                        double[] p1 = W(e.X1 + e.R * Math.Cos(a0), e.Y1 + e.R * Math.Sin(a0));
                        double[] p2 = W(e.X1 + e.R * Math.Cos(a1), e.Y1 + e.R * Math.Sin(a1));
                        g.Lines.Add(new double[] { p1[0], p1[1], p2[0], p2[1] });
                    }
                }
            }
            return g;
        }

        // ============== LƯỚI CỘT ==============

        /// <summary>Chia theo chuỗi nhịp "6000 7500" (mm), nhịp ≥ 50 lấy mm,
        /// nhịp nhỏ hơn ×1000 (6, 7.5) — dạng "nxL" lặp n lần (tối đa 50).</summary>
        public static List<double> FreeGridPos(double start, string bays)
        {
            List<double> pos = new List<double> { start };
            double p = start;
            string[] toks = (bays ?? "").Replace(';', ' ').Replace(',', ' ').Split(
                new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string t0 in toks)
            {
                string t = t0.ToLowerInvariant();
                int n = 1;
                int xp = t.IndexOf('x');
                // A count that fails to parse gives n=0, which the loop below raises to 1. A
                // leading 'x' is not read as a count.
                if (xp > 0) { int.TryParse(t.Substring(0, xp), out n); t = t.Substring(xp + 1); }
                double v;
                if (double.TryParse(t, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out v) && !(v <= 0))
                {
                    // Values under 50 are taken as metres. With start 0, "6000 2x7.5" gives 0,
                    // 6000, 13500, 21000.
                    if (v < 50) v *= 1000;
                    for (int i = 0; i < Math.Max(1, Math.Min(50, n)); i++) { p += v; pos.Add(p); }
                }
            }
            return pos;
        }

        public static string FreeGridBays(List<double> pos)
        {
            // Gives one value fewer than the positions, rounded to whole mm. Zero or one position
            // gives "".
            return string.Join(" ", Enumerable.Zip(pos, pos.Skip(1), (a, b) =>
                Math.Round(b - a).ToString("0", System.Globalization.CultureInfo.InvariantCulture)).ToArray());
        }

        /// <summary>Gợi ý lưới: trục tại mép phòng có tổng chiều dài ≥ 0,6 nhịp vuông góc,
        /// bỏ mép cách biên dưới 1,5 m, các trục cách nhau ≥ 2,5 m,
        /// chèn trục giữa nếu khoảng trục > 6 m.</summary>
        public static void FreeGridAuto(PgFree e)
        {
            PgOpt o = e.O;
            PgGrid g = e.Grid;
            Func<bool, List<double>> axes = delegate(bool alongY)
            {
                double len = alongY ? o.D : o.W;
                double cs = alongY ? g.CD : g.CW;
                double span = alongY ? o.W : o.D;
                Dictionary<double, double> freq = new Dictionary<double, double>();
                foreach (PgFreeFloor fl in e.Floors)
                    foreach (PgBox b in fl.Boxes)
                        foreach (double v in (alongY ? new[] { b.Y0, b.Y1 } : new[] { b.X0, b.X1 }))
                        {
                            double w = v;
                            // Room edges within LiftShaft of either boundary do not vote for an
                            // axis.
                            if (w < LiftShaft || w > len - LiftShaft) continue;   // sát biên
                            // Edges are snapped to 50 so nearly equal edges share one key, for
                            // example 3724 → 3700.
                            double snap = Math.Round(w / 50.0) * 50;
                            // Each edge is weighted by the room's length along that edge, summed
                            // over every floor.
                            double along = alongY ? (b.X1 - b.X0) : (b.Y1 - b.Y0);
                            double cur;
                            freq.TryGetValue(snap, out cur);
                            freq[snap] = cur + along;
                        }
                // The end axes sit half a column in from each boundary.
                List<double> sel = new List<double> { cs / 2, len - cs / 2 };
                // The strongest candidates are taken first. A candidate is only kept if it is at
                // least 2500 from every axis already chosen.
                foreach (KeyValuePair<double, double> kv in freq.Where(t => t.Value >= 0.6 * span)
                    .OrderByDescending(u => u.Value))
                    if (sel.All(x => Math.Abs(x - kv.Key) >= 2500)) sel.Add(kv.Key);
                sel.Sort();
                for (int i = 0; i + 1 < sel.Count; i++)
                    if (sel[i + 1] - sel[i] > 6000)
                    {
                        // A midpoint snapped to 50 is inserted without the 2500 check. Re-testing
                        // splits repeatedly: a 13000 gap becomes four gaps of 3250.
                        sel.Insert(i + 1, Math.Round((sel[i] + sel[i + 1]) / 2 / 50.0) * 50);
                        i--;                                                       // kiểm lại khoảng mới
                    }
                return sel;
            };
            g.Xs = axes(false);
            g.Ys = axes(true);
            g.On = true;
        }

        /// <summary>Cột lưới của tầng k: chỉ giữ cột nằm trên phòng có mái của tầng,
        /// dời cho khớp mặt tường. k ngoài phạm vi → trả mọi cột lưới.</summary>
        public static List<PgCol> FreeGridCols(PgFree e, int k)
        {
            List<PgCol> raw = FreeGridCols(e);
            // An out-of-range k returns every grid column, unfiltered and unshifted.
            if (k < 0 || k >= e.Floors.Count) return raw;
            return raw.Where(c => GridColOn(e, k, c))
                .Select(c => GridColFace(e, c)).ToList();
        }

        private static bool GridColOn(PgFree e, int k, PgCol c)
        {
            // The tolerance is half the larger column side plus 60, so columns just off a room's
            // edge still count.
            double tol = Math.Max(e.Grid.CW, e.Grid.CD) / 2 + 60;
            double cx = (c.X0 + c.X1) / 2, cy = (c.Y0 + c.Y1) / 2;
            return e.Floors[k].Boxes.Any(b => !OpenSky(b.Kind) && cx >= b.X0 - tol && cx <= b.X1 + tol
                && cy >= b.Y0 - tol && cy <= b.Y1 + tol);
        }

        /// <summary>Dời ô cột cho khớp mặt tường: thử các độ dời lấy từ mép phòng và mép
        /// dải tường, chọn độ dời ít lỗi nhất (điểm ra ngoài vùng bao, lệch dải tường),
        /// sau đó ít điểm rơi vào phòng bận nhất, sau đó dời ngắn nhất.</summary>
        private static PgCol GridColFace(PgFree e, PgCol c)
        {
            double cw = c.X1 - c.X0, cd = c.Y1 - c.Y0;
            Func<List<PgBox>, double, double, bool> inEnv = delegate(List<PgBox> env, double x, double y)
            {
                return env.Any(b => x >= b.X0 && x <= b.X1 && y >= b.Y0 && y <= b.Y1);
            };
            Func<List<PgBox>, double, double, int> err = delegate(List<PgBox> env, double x0, double y0)
            {
                int cost = 0;
                for (int i = 0; i < 5; i++) for (int j = 0; j < 5; j++)
                {
                    // Samples form a 5×5 grid inset 1 from the column edges. For a 300 wide column
                    // the x values are x0+1, +75.5, +150, +224.5 and +299.
                    double px = x0 + 1 + (cw - 2) * i / 4.0, py = y0 + 1 + (cd - 2) * j / 4.0;
                    if (!inEnv(env, px, py)) cost++;
                }
                return cost;
            };
            // Vùng bao: các phòng có tường của mỗi tầng có cột này
            List<List<PgBox>> envs = new List<List<PgBox>>();
            List<List<double[]>> bands = new List<List<double[]>>();
            for (int k = 0; k < e.Floors.Count; k++)
            {
                if (!GridColOn(e, k, c)) continue;                  // tầng không có cột này
                List<PgBox> env = e.Floors[k].Boxes.Where(b => !GridNoWall.Contains(b.Kind)).ToList();
                // Skipped when every one of the 25 sample points misses the envelope.
                if (env.Count == 0 || err(env, c.X0, c.Y0) >= 25) continue;
                envs.Add(env);
                bands.Add(GridBands(e, k, env, c));
            }
            if (envs.Count == 0) return c;
            // Độ dời ứng viên: khớp mép ô cột với mép phòng và mép dải tường
            List<double> px2 = new List<double> { 0 }, py2 = new List<double> { 0 };
            for (int k = 0; k < envs.Count; k++)
            {
                foreach (PgBox b in envs[k])
                {
                    foreach (double ex in new[] { b.X0, b.X1 })
                        if (ex >= c.X0 - 1 && ex <= c.X1 + 1) { px2.Add(ex - c.X0); px2.Add(ex - c.X1); }
                    foreach (double ey in new[] { b.Y0, b.Y1 })
                        if (ey >= c.Y0 - 1 && ey <= c.Y1 + 1) { py2.Add(ey - c.Y0); py2.Add(ey - c.Y1); }
                }
                foreach (double[] bd in bands[k])
                {
                    // A band reads [axis flag, low, high]. Flag 1 is measured along X and flag 0
                    // along Y. The offsets line up the column's low edge with the band's low edge
                    // and its high edge with the band's high edge.
                    if (bd[0] == 1) { px2.Add(bd[1] - c.X0); px2.Add(bd[2] - c.X1); }
                    else { py2.Add(bd[1] - c.Y0); py2.Add(bd[2] - c.Y1); }
                }
            }
            double bx = 0, by = 0;
            long be = long.MaxValue;
            int bbusy = int.MaxValue;
            double bd2 = double.MaxValue;
            // Rounding to 3 decimals before Distinct merges offsets that differ only by
            // floating-point noise.
            foreach (double ox in px2.Select(z => Math.Round(z, 3)).Distinct())
                foreach (double oy in py2.Select(z => Math.Round(z, 3)).Distinct())
                {
                    // Shifts longer than the column's own size are not considered.
                    if (Math.Abs(ox) > cw || Math.Abs(oy) > cd) continue;
                    double nx0 = c.X0 + ox, ny0 = c.Y0 + oy, nx1 = nx0 + cw, ny1 = ny0 + cd;
                    long et = 0; int busy = 0;
                    for (int k = 0; k < envs.Count; k++)
                    {
                        // Each sample point outside the room envelope costs 1000, more than the
                        // 200 a single band can add, so staying on walled rooms outweighs band
                        // fit.
                        et += 1000 * err(envs[k], nx0, ny0);
                        foreach (double[] bd in bands[k])
                        {
                            bool horiz = bd[0] == 1;
                            double ln0 = horiz ? nx0 : ny0, ln1 = horiz ? nx1 : ny1;
                            double an = horiz ? c.X0 : c.Y0, au = horiz ? c.X1 : c.Y1;
                            // A band is only scored when the unshifted column already overlapped
                            // it across the band axis; bands beside the column are ignored.
                            if (au <= bd[1] + 0.5 || an >= bd[2] - 0.5) continue;
                            // Scoring per band: 200 if the shifted column misses it, 100 if the
                            // column sticks out past both band edges, 10 if neither column edge
                            // lines up with a band edge, 0 otherwise.
                            if (ln1 <= bd[1] + 0.5 || ln0 >= bd[2] - 0.5) et += 200;
                            else if (ln0 < bd[1] - 0.5 && ln1 > bd[2] + 0.5) et += 100;
                            else if (Math.Abs(ln0 - bd[1]) > 0.5 && Math.Abs(ln1 - bd[2]) > 0.5) et += 10;
                        }
                        // Phụ: số điểm mẫu rơi vào phòng bận — chỉ để phân định khi lỗi bằng nhau
                        for (int i = 0; i < 5; i++) for (int j = 0; j < 5; j++)
                        {
                            double px = nx0 + 1 + (cw - 2) * i / 4.0, py = ny0 + 1 + (cd - 2) * j / 4.0;
                            if (bands[k].Any(bd => bd[0] == 1 ? px > bd[1] && px < bd[2] : py > bd[1] && py < bd[2])) continue;  // nằm trong dải tường
                            PgBox bn = envs[k].Where(b => px >= b.X0 && px <= b.X1 && py >= b.Y0 && py <= b.Y1)
                                .OrderBy(b => (b.X1 - b.X0) * (b.Y1 - b.Y0)).FirstOrDefault();
                            if (bn != null && GridBusy.Contains(bn.Kind)) busy++;   // phòng nhỏ nhất chứa điểm
                        }
                    }
                    double d = Math.Abs(ox) + Math.Abs(oy);
                    // Candidates are ranked by error, then busy-room sample count, then total
                    // shift. The 1e-6 margin keeps the first of equally short shifts, and (0,0) is
                    // tried first.
                    if (et < be || (et == be && (busy < bbusy || (busy == bbusy && d < bd2 - 1e-6))))
                    { be = et; bbusy = busy; bd2 = d; bx = ox; by = oy; }
                }
            // With no shift the same column object is returned, not a copy.
            if (bx == 0 && by == 0) return c;
            return new PgCol(c.X0 + bx, c.Y0 + by, c.X1 + bx, c.Y1 + by) { Round = c.Round };
        }

        /// <summary>Dải tường quanh ô cột của một tầng, theo mép phòng cách ô không quá 300:
        /// có phòng kề → tường trong chia đều hai bên mép; không kề → tường ngoài nằm phía
        /// trong phòng. Dày lấy từ tường riêng của tầng nếu trùng mép.</summary>
        private static List<double[]> GridBands(PgFree e, int k, List<PgBox> env, PgCol c)
        {
            List<double[]> bands = new List<double[]>();
            List<PgWallT> walls = e.Floors[k].Walls ?? new List<PgWallT>();
            foreach (PgBox b in env)
                for (int v = 0; v < 2; v++)
                {
                    bool vert = v == 1;
                    double lo = Math.Max(vert ? b.Y0 : b.X0, vert ? c.Y0 : c.X0);
                    double hi = Math.Min(vert ? b.Y1 : b.X1, vert ? c.Y1 : c.X1);
                    // A room must overlap the column by more than 1 along the wall direction.
                    if (hi - lo <= 1) continue;
                    double qlo = vert ? c.X0 : c.Y0, qhi = vert ? c.X1 : c.Y1;
                    double sm = (lo + hi) / 2;
                    foreach (double l in vert ? new[] { b.X0, b.X1 } : new[] { b.Y0, b.Y1 })
                    {
                        // Only room edges within 300 of the column's span are turned into bands.
                        if (l < qlo - 300 || l > qhi + 300) continue;
                        bool m = l == (vert ? b.X0 : b.Y0);
                        double pa = m ? l - 1 : l + 1;
                        // The probe sits 1 past the room edge at the middle of the overlap. If
                        // another walled room contains it, the wall is interior and uses Ti;
                        // otherwise it uses To.
                        bool ext = env.Any(q => vert ? (pa >= q.X0 && pa <= q.X1 && sm >= q.Y0 && sm <= q.Y1)
                                                    : (sm >= q.X0 && sm <= q.X1 && pa >= q.Y0 && pa <= q.Y1));
                        double T = ext ? e.O.Ti : e.O.To;
                        // Tường riêng của tầng trùng mép → lấy dày tường đó
                        foreach (PgWallT w in walls)
                            if (w.Vertical == vert && Math.Abs((vert ? w.X0 : w.Y0) - l) < 1
                                && Math.Min(vert ? w.Y1 : w.X1, hi) - Math.Max(vert ? w.Y0 : w.X0, lo) > 1)
                                T = w.T;
                        // An interior wall is centred on the edge. An exterior wall lies inside
                        // the room: [l, l+T] on the low edge and [l−T, l] on the high edge.
                        double[] band = ext ? new[] { (double)v, l - T / 2, l + T / 2 }
                                : m ? new[] { (double)v, l, l + T }
                                : new[] { (double)v, l - T, l };
                        // Bands within 1 of an existing band on the same axis are dropped.
                        if (!bands.Any(q => q[0] == band[0] && Math.Abs(q[1] - band[1]) < 1 && Math.Abs(q[2] - band[2]) < 1))
                            bands.Add(band);
                    }
                }
            return bands;
        }

        private static bool OpenSky(string k) { return k == "SAN" || k == "SANSAU" || k == "STHUONG" || k == "PHOI" || k == "GT" || k == "THONG"; }

        /// <summary>Cột lưới: mỗi giao điểm trục × trục, tiết diện CW × CD,
        /// giữ trong khung công trình.</summary>
        public static List<PgCol> FreeGridCols(PgFree e)
        {
            List<PgCol> cols = new List<PgCol>();
            PgGrid g = e.Grid;
            if (g == null || !g.On) return cols;
            foreach (double cx in g.Xs)
                foreach (double cy in g.Ys)
                {
                    // The column is clamped so it stays inside 0..W. An axis at 0 gives x0 = 0.
                    double x0 = Math.Max(0, Math.Min(e.O.W - g.CW, cx - g.CW / 2));
                    double y0 = Math.Max(0, Math.Min(e.O.D - g.CD, cy - g.CD / 2));
                    cols.Add(new PgCol(x0, y0, x0 + g.CW, y0 + g.CD));
                }
            return cols;
        }

        /// <summary>Đảo chiều đi thang: chọn hướng/lật giữ khung gần như cũ với đầu và cuối
        /// đổi chỗ, áp cho cả nhóm liên kết. False nếu không tìm được.</summary>
        public static bool FreeStairReverse(PgFree e, PgBox b)
        {
            double hMax = FreeMaxH(e);
            PgFreeStair cur = FreeStairGeo(b, e.O, hMax, 0);
            if (double.IsNaN(cur.SX)) return false;
            int bestR = -1; bool bestM = false; double bestSc = double.MaxValue;
            for (int r = 0; r < 4; r++)
                foreach (bool m in new[] { false, true })
                {
                    // Skips the current configuration, so the reversal is always a different
                    // setup.
                    if (r == b.SRot && m == b.SMir) continue;
                    PgBox t = b.Clone(); t.SRot = r; t.SMir = m;
                    PgFreeStair fr = FreeStairGeo(t, e.O, hMax, 0);
                    if (double.IsNaN(fr.SX)) continue;
                    double dis = Math.Abs(fr.FX0 - cur.FX0) + Math.Abs(fr.FX1 - cur.FX1)
                               + Math.Abs(fr.FY0 - cur.FY0) + Math.Abs(fr.FY1 - cur.FY1);
                    // Đầu mới gần cuối cũ, cuối mới gần đầu cũ
                    double gap = Math.Sqrt((fr.SX - cur.EX) * (fr.SX - cur.EX) + (fr.SY - cur.EY) * (fr.SY - cur.EY))
                               + Math.Sqrt((fr.EX - cur.SX) * (fr.EX - cur.SX) + (fr.EY - cur.SY) * (fr.EY - cur.SY));
                    // A change in footprint counts three times as much as the start/end swap gap.
                    double sc = 3 * dis + gap;
                    if (sc < bestSc) { bestSc = sc; bestR = r; bestM = m; }
                }
            if (bestR < 0) return false;
            // A snapshot is taken before FreeStairBox rebuilds each linked box.
            foreach (PgBox o in FreeLinkedBoxes(e, b).ToList())
            { o.SRot = bestR; o.SMir = bestM; FreeStairBox(o, e.O, hMax, false); }
            return true;
        }

        /// <summary>Tóm tắt cấu hình thang theo kiểu (m).</summary>
        public static string FreeStairText(PgBox b, PgFree e = null)
        {
            // vi-VN uses a decimal comma, so 1200 prints as "1,20".
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");
            Func<double, string> m = delegate(double v) { return (v / 1000).ToString("0.00", ci); };
            // SKind is clamped into the range of Kinds.
            string r = StairP.Kinds[Math.Max(0, Math.Min(StairP.Kinds.Length - 1, b.SKind))]
                     + (b.SKind >= 2 && b.SKind <= 4 ? ", " + StairP.Turns[b.STurn].ToLower() : "")
                     + ": vế " + m(b.SW) + " m, rộng bậc " + Math.Round(b.SB) + " mm";
            if (e != null)
            {
                r += ", " + (b.SN > 0 ? "" : "số bậc tự động ") + FreeStepText(b, FreeStairHs(e), b.SN);
                // Thang quanh hố thang máy: bậc chia đều nên rộng bậc thực có thể khác
                if (b.SKind == 5 && Math.Abs(StairBuild(FreeStairP(b, FreeMaxH(e), 0)).Beff - b.SB) >= 1)
                    r += " (rộng bậc thực " + Math.Round(StairBuild(FreeStairP(b, FreeMaxH(e), 0)).Beff) + " — chia đều cạnh hố)";
            }
            if (b.SKind == 1 || (b.SKind == 3 && b.STurn == 0))
                r += ", chiếu nghỉ " + m(b.SLand) + " m";
            if (b.SKind == 5)
                r += ", hố thang máy " + m(b.SLiftW) + " × " + m(b.SLiftD) + " m (ngoài tường)"
                   + (b.SPit > 0 ? ", hố pit sâu " + m(b.SPit) + " m" : ", không hố pit");
            // Khung theo tim tường
            return r + ", khung " + m(b.X1 - b.X0) + " × " + m(b.Y1 - b.Y0) + " m (tim tường)";
        }
        #region Phòng liên kết

        /// <summary>Các nhóm phòng cùng loại chạm nhau: phòng lớn nhất đứng đầu nhóm,
        /// các phòng còn lại được đánh dấu Ext.</summary>
        private static List<List<PgCell>> FreeMergeSame(List<PgCell> cells)
        {
            List<List<PgCell>> groups = new List<List<PgCell>>();
            HashSet<PgCell> done = new HashSet<PgCell>();
            foreach (PgCell c in cells)
            {
                if (done.Contains(c) || !FreeMergeKinds.Contains(c.Kind)) continue;
                List<PgCell> g = new List<PgCell> { c };
                done.Add(c);
                // The group grows while it is scanned, so rooms that touch only through other
                // rooms still join.
                for (int i = 0; i < g.Count; i++)
                    foreach (PgCell d in cells)
                        if (!done.Contains(d) && d.Kind == g[i].Kind && Touch(g[i], d))
                        { done.Add(d); g.Add(d); }
                // Single rooms form no group and keep their Ext flag.
                if (g.Count < 2) continue;
                // The largest room leads the group. Ties go to the earlier room.
                PgCell ext = g.OrderByDescending(x => (x.X1 - x.X0) * (x.Y1 - x.Y0)).First();
                g.Remove(ext); g.Insert(0, ext);
                foreach (PgCell x in g) x.Ext = !ReferenceEquals(x, ext);
                groups.Add(g);
            }
            return groups;
        }

        /// <summary>Trên tầng k có phòng khác cùng loại chạm phòng này (thang không tính).</summary>
        public static bool FreeHasTwin(PgFree e, int k, PgBox b)
        {
            if (e == null || k < 0 || k >= e.Floors.Count || b.IsStair) return false;
            PgCell cb = new PgCell(b.Kind, b.X0, b.Y0, b.X1, b.Y1);
            // Excludes only this exact object. A separate box with the same kind that touches
            // still counts.
            return e.Floors[k].Boxes.Any(q => !ReferenceEquals(q, b)
                && q.Kind == b.Kind && Touch(cb, new PgCell(q.Kind, q.X0, q.Y0, q.X1, q.Y1)));
        }
        #endregion

        #region Tường thông tầng

        /// <summary>Áp tường riêng của tầng: tách tường thường có đoạn chồng lên tường riêng
        /// khác dày, thay đoạn chồng bằng tường theo dày riêng (đặt giữa tim hoặc áp mép gần),
        /// giữ phần còn lại, rồi gộp tường.</summary>
        private static void FreeWallsT(PgFloor fl, List<PgWallT> ov)
        {
            if (ov == null || ov.Count == 0) return;
            foreach (PgWallT a in ov)
            {
                // Overrides thinner than MissTerr are ignored.
                if (a == null || a.T < MissTerr) continue;
                bool v = a.Vertical;
                double line = v ? a.X0 : a.Y0;
                double lo = v ? Math.Min(a.Y0, a.Y1) : Math.Min(a.X0, a.X1);
                double hi = v ? Math.Max(a.Y0, a.Y1) : Math.Max(a.X0, a.X1);
                // The loop uses a snapshot because walls are removed and added inside it. Later
                // overrides still see pieces made by earlier ones.
                foreach (PgWall w in fl.Walls.ToList())
                {
                    // Cùng hướng, đường tường riêng nằm trong bề dày tường, chồng đoạn và khác dày
                    bool wv = w.X1 - w.X0 <= w.Y1 - w.Y0;
                    if (wv != v) continue;
                    double cx = v ? w.X0 : w.Y0, plo = v ? w.Y0 : w.X0, phi = v ? w.Y1 : w.X1;
                    double coord = v ? w.X1 : w.Y1;
                    // The override line must lie within the wall's thickness, give or take 1.
                    if (line < cx - 1 || line > coord + 1) continue;
                    if (Math.Min(phi, hi) - Math.Max(plo, lo) < 1
                        || Math.Abs(w.T - a.T) < 0.5) continue;
                    double qlo = Math.Max(plo, lo), qhi = Math.Min(phi, hi);
                    double n0, n1, sm = (cx + coord) / 2;
                    // The new piece is centred when the override line is within 1 of the wall
                    // centre, and is otherwise flush with the nearer face. For a wall spanning
                    // 100..300 with the line at 110 and T=100, the result is 100..200.
                    if (Math.Abs(line - sm) <= 1) { n0 = line - a.T / 2; n1 = line + a.T / 2; }
                    else if (Math.Abs(line - cx) <= Math.Abs(line - coord)) { n0 = cx; n1 = cx + a.T; }
                    else { n1 = coord; n0 = coord - a.T; }
                    fl.Walls.Remove(w);
                    // The leftover ends keep the old thickness. Ext and Low carry over to every
                    // piece.
                    if (qlo - plo > 1) Body(fl, v, cx, coord, plo, qlo, w.T, w.Ext, w.Low);
                    Body(fl, v, n0, n1, qlo, qhi, a.T, w.Ext, w.Low);
                    if (phi - qhi > 1) Body(fl, v, cx, coord, qhi, phi, w.T, w.Ext, w.Low);
                }
            }
            // Merging runs once after every override has been applied.
            MergeWalls(fl.Walls);
        }
        #endregion
    }
}
