/*
 * Builds ranked candidate kitchen layouts for a room, and holds two grid helpers and some
 * spec-parsing helpers. Kitchen collects straight wall runs and corner pairs that stay clear of
 * door zones. For each run it tries configuration levels from largest to smallest, places a fridge
 * at a chosen end and a counter strip on each remaining stretch, then scores every pairing of sink
 * and hob sample positions. InMask builds the inside-room cell grid that Unreached starts from,
 * before it marks furniture cells blocked and flood-fills walkable cells from the start
 * rectangles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace TorvoLia
{
    public static partial class Furnish
    {
        // ---------- chung ----------
        // Phòng → lưới ô trong phòng.
        static bool[,] InMask(Room r)
        {
            // Cells per axis are the ceiling of extent over RG, clamped to 0 for an inverted
            // extent; a span of 10.5 RG gives 11 cells.
            int nu = Math.Max(0, (int)Math.Ceiling((r.U1 - r.U0) / RG));
            int nv = Math.Max(0, (int)Math.Ceiling((r.V1 - r.V0) / RG));
            // A grid over 400000 cells collapses to 0x0, so Unreached returns 0 for such a room.
            if ((long)nu * nv > 400000) { nu = 0; nv = 0; }
            var m = new bool[nu, nv];
            for (int i = 0; i < nu; i++) for (int j = 0; j < nv; j++)
                    m[i, j] = In(r, new Point2d(r.U0 + (i + .5) * RG, r.V0 + (j + .5) * RG));
            return m;
        }
        // Vật mới (ô rắn) + các chỗ bắt đầu (đỉnh) lăn loang trên ô trống của lối đi rộng ≥walk; đếm đỉnh đích bị chặn.
        static int Unreached(Room r, bool[,] inm, List<R2> solid, List<R2> starts, List<R2> targets, double walk)
        {
            // Returns the number of targets that have no cell reachable from any start along a
            // path whose square window stays fully clear.
            int nu = inm.GetLength(0), nv = inm.GetLength(1);
            if (nu == 0 || nv == 0 || starts.Count == 0) return 0;
            var blk = new bool[nu, nv];
            // Cells outside the room start out blocked, so paths never leave the room.
            for (int i = 0; i < nu; i++) for (int j = 0; j < nv; j++) blk[i, j] = !inm[i, j];
            Func<R2, int[]> rng = (z) => {
                // Picks the cells whose centers lie strictly inside the rectangle: an edge at 2.5
                // cells gives floor(2.0)+1 = 3 (center 3.5), a high edge at 5.5 gives ceil(5.0)-1
                // = 4 (center 4.5). A rectangle narrower than one cell can give an empty range.
                int i0 = Math.Max(0, (int)Math.Floor((z.U0 - r.U0) / RG - .5) + 1), i1 = Math.Min(nu - 1, (int)Math.Ceiling((z.U1 - r.U0) / RG - .5) - 1);
                int j0 = Math.Max(0, (int)Math.Floor((z.V0 - r.V0) / RG - .5) + 1), j1 = Math.Min(nv - 1, (int)Math.Ceiling((z.V1 - r.V0) / RG - .5) - 1);
                return new[] { i0, i1, j0, j1 };
            };
            foreach (var z in solid) { var b = rng(z); for (int i = b[0]; i <= b[1]; i++) for (int j = b[2]; j <= b[3]; j++) blk[i, j] = true; }
            var sum = new int[nu + 1, nv + 1];
            // Summed-area table with a one-cell border, so the blocked count of any rectangle
            // takes four lookups.
            for (int i = 0; i < nu; i++) for (int j = 0; j < nv; j++) sum[i + 1, j + 1] = (blk[i, j] ? 1 : 0) + sum[i, j + 1] + sum[i + 1, j] - sum[i, j];
            // h is the half-width of the walk window in cells; walk of 8 RG gives round(4) - 1 =
            // 3, a 7-cell square, and any walk of 3 RG or less gives h = 0, a single cell.
            int h = Math.Max(1, (int)Math.Round(walk / 2 / RG)) - 1;
            // True only when the (2h+1) square centered on the cell lies fully inside the grid and
            // holds no blocked cell, so windows touching the grid border are rejected.
            Func<int, int, bool> all = (i, j) => { int a = i - h, b = i + h, c = j - h, d = j + h; return a >= 0 && c >= 0 && b < nu && d < nv && (sum[b + 1, d + 1] - sum[a, d + 1] - sum[b + 1, c] + sum[a, c]) == 0; };
            var freep = new bool[nu, nv];
            var q = new Queue<int>();
            // Only start cells whose window is clear are seeded; if none is, nothing is reached
            // and every target counts as missed. The freep check stops overlapping starts from
            // enqueuing a cell twice.
            foreach (var s in starts) { var g = rng(s); for (int i = g[0]; i <= g[1]; i++) for (int j = g[2]; j <= g[3]; j++) if (!freep[i, j] && all(i, j)) { freep[i, j] = true; q.Enqueue(i * nv + j); } }
            int[] di = { 1, -1, 0, 0 }, dj = { 0, 0, 1, -1 };
            // Four-neighbour breadth-first fill; a cell is packed as i*nv + j and unpacked with
            // division and modulo.
            while (q.Count > 0) { int t = q.Dequeue(), i = t / nv, j = t % nv; for (int k = 0; k < 4; k++) { int a = i + di[k], b = j + dj[k]; if (a < 0 || b < 0 || a >= nu || b >= nv || freep[a, b] || !all(a, b)) continue; freep[a, b] = true; q.Enqueue(a * nv + b); } }
            int miss = 0;
            // A target counts as reached if any one of its cells was filled; a target whose cell
            // range is empty is always missed.
            foreach (var z in targets) { var g = rng(z); bool hit = false; for (int i = g[0]; i <= g[1] && !hit; i++) for (int j = g[2]; j <= g[3] && !hit; j++) hit = freep[i, j]; if (!hit) miss++; }
            return miss;
        }

        // ---------- bếp + tủ treo trên bếp ----------
        public static List<Layout> Kitchen(Database db, Room r, Opts o)
        {
            // Returns at most o.Max layouts via Top, and none when the library has no sink or no
            // hob; the fridge is optional.
            var cands = new List<Layout>();
            var doors = DoorZones(r);

            // Sorted by width ascending so that indexing by attempt level picks a larger unit at
            // higher levels, capped at the widest one.
            var sinks = LibSpecs(db, "CHAU_RUA").OrderBy(x => x.W).ToList();
            var hobs = LibSpecs(db, "BEP").OrderBy(x => x.W).ToList();
            var fridges = LibSpecs(db, "TU_LANH").OrderBy(x => x.W).ToList();
            if (sinks.Count == 0 || hobs.Count == 0) return cands;

            // Đoạn tường rời cửa.
            var occAll = new List<List<double[]>>();
            for (int s = 0; s < 4; s++)
            {
                // Walls whose Across value is under 1500 are skipped for both shapes.
                if (r.Across(s) < 1500) continue;
                if (o.Shape != 2)   // /bếp L chỉ đi chữ L
                    foreach (var b in FreeBand(r, s, DoorClear, false, RG))
                    {
                        // Straight runs are capped at 4200 and need at least 1800; band 500..5200
                        // gives runs 500..4700 and 1000..5200, one flush with each end.
                        double bw = Math.Min(b[1] - b[0], 4200);
                        if (bw < 1800) continue;
                        occAll.Add(new List<double[]> { new double[] { s, b[0], b[0] + bw } });              // chữ I
                        if (b[1] - bw > b[0] + 1) occAll.Add(new List<double[]> { new double[] { s, b[1] - bw, b[1] } });   // chữ I ở cuối đoạn
                    }
                if (o.Shape != 1)   // /bếpI chỉ đi chữ I
                {
                    int s2 = (s + 1) % 4;   // tường kề
                    if (r.Across(s2) < 1500) continue;
                    // Corner pairs need a free band that reaches the end of wall s and one that
                    // starts at the start of wall s2.
                    var ob1 = FreeBand(r, s, DoorClear, false, RG).FirstOrDefault(g => g[1] >= r.Len(s) - 1);
                    var ob2 = FreeBand(r, s2, DoorClear, false, RG).FirstOrDefault(g => g[0] < 1);
                    if (ob1 == null || ob2 == null) continue;
                    double bw = Math.Min(ob1[1] - ob1[0], 3600), lw = Math.Min(ob2[1] - ob2[0], 3000);
                    if (bw < 1500 || lw < 1500) continue;
                    // The leg on s2 begins at DoorClear rather than 0, so the first DoorClear of
                    // that wall is left out of the leg.
                    occAll.Add(new List<double[]> { new double[] { s, r.Len(s) - bw, r.Len(s) }, new double[] { s2, DoorClear, lw } });
                }
            }

            foreach (var occ0 in occAll)
            {
                bool twoWalls = occ0.Count == 2;
                double span = occ0.Sum(b => b[2] - b[1]);
                // Level follows total counter length: 3000 gives level 1, 4000 gives level 2.
                int lvl = (span < 2400) ? 0 : (span < 3600) ? 1 : 2;
                if (AreaM2(r) < 6) lvl = Math.Min(lvl, 1);   // phòng nhỏ: không tham cấu hình to
                // Levels are tried downward, and the break at the end of this loop stops at the
                // first level that yields any candidate.
                for (int attempt = lvl; attempt >= 0; attempt--)
                {
                    int before = cands.Count;
                    var fridge = fridges.Count > 0 ? fridges[Math.Min(attempt, fridges.Count - 1)] : null;
                    var hob = hobs[Math.Min(attempt, hobs.Count - 1)];
                    var sink = (span >= 3200 && attempt >= 1) ? sinks[sinks.Count - 1] : sinks[0];   // chậu 2 hộc chỉ ở cấu hình to

                    // vị trí tủ lạnh: đầu hoặc cuối đoạn tường.
                    var occASet = new List<int[]>();
                    // Each option is {run index, end}: -1 means no fridge; a straight run tries
                    // both ends of run 0, and a corner pair tries the start of leg 0 and the end
                    // of leg 1.
                    if (fridge == null) occASet.Add(new int[] { -1, 0 });
                    else if (!twoWalls) { occASet.Add(new[] { 0, 0 }); occASet.Add(new[] { 0, 1 }); }
                    else { occASet.Add(new[] { 0, 0 }); occASet.Add(new[] { 1, 1 }); }

                    foreach (var fl in occASet)
                    {
                        // Deep copy, because trimming for the fridge changes the run bounds and
                        // occ0 must stay intact for the next option.
                        var occ = occ0.Select(b => new[] { b[0], b[1], b[2] }).ToList();   // bản sao để thử
                        Pl flPl = null;
                        if (fl[0] >= 0)
                        {
                            var b = occ[fl[0]];
                            // The fridge takes W+30 from the chosen end and is centered in that
                            // slice; W 700 reserves 730 with its center 365 from the end.
                            double flLen = fridge.W + 30, flPos = fl[1] == 0 ? b[1] + flLen / 2 : b[2] - flLen / 2;
                            flPl = Place(r, fridge, (int)b[0], flPos, 0);
                            if (fl[1] == 0) b[1] += flLen; else b[2] -= flLen;
                            // Only the run that holds the fridge is checked against the 900
                            // minimum.
                            if (b[2] - b[1] < 900) continue;   // khúc còn lại hụt bếp + tủ bát
                        }
                        var items = new List<Pl>(occ.Select(b =>
                        {
                            // A generic counter spec with fixed dimensions is centered on each
                            // stretch; these pieces also go into the output layout.
                            var o2 = new Spec("_", new[] { "K" }, new[] { "K" }, 1000, 550, 880, 0, ""); o2.Clearance = 100;
                            return Place(r, o2, (int)b[0], (b[1] + b[2]) / 2, 0);
                        }));   // dải bếp theo khúc trống
                        if (flPl != null) items.Add(flPl);
                        if (items.Any(p => p.Out) || items.Any(p => p.Pocket)) continue;   // tủ ra ngoài/trong tường
                        // doorFar and doorFree give +4, 0 or -6 in the score: far from every door
                        // zone, not touching any, or touching one.
                        bool doorFar = items.All(p => doors.All(d => Dist(p.Box, d) >= DoorClear));
                        bool doorFree = items.All(p => doors.All(d => Dist(p.Box, d) > 0));

                        var bands = new List<double[]>();
                        for (int i = 0; i < occ.Count; i++)
                        {
                            var lg = occ[i]; double ea = lg[1], eb = lg[2];
                            if (twoWalls && i == 0) eb = Math.Min(eb, r.Len((int)lg[0]) - DoorClear - RG);       // chừa lối sát đuôi chữ L
                            if (twoWalls && i == 1) ea = Math.Max(ea, 650);                                       // cánh chữ L từ thân bếp
                            // Each band entry is {leg index, preferred center, low, high}; samples
                            // sit at 25, 50 and 75 percent of the stretch plus the center of every
                            // opening overlapping it.
                            foreach (double t in new double[] { .25, .5, .75 }) { double tt = t; bands.Add(new double[] { i, ea + (eb - ea) * tt, ea, eb }); }
                            foreach (var op in r.Ops.Where(x => x.Wall == (int)lg[0] && x.T1 > ea && x.T0 < eb)) bands.Add(new double[] { i, (op.T0 + op.T1) / 2, ea, eb });
                        }
                        foreach (var sb in bands) foreach (var hb in bands)
                            {
                                double pad = (sb[3] - sb[2]) >= sink.W + DoorClear ? 300 : RG;   // mép chậu rời đầu đoạn nếu còn khúc
                                // Centers are clamped so the unit keeps pad (or 300 for the hob)
                                // from each stretch end; on stretch 0..2000 with an 800 sink and
                                // pad 300, a preferred 1500 becomes 1300.
                                double sinkU = Math.Max(sb[2] + sink.W / 2 + pad, Math.Min(sb[3] - sink.W / 2 - pad, sb[1])), hobU = Math.Max(hb[2] + hob.W / 2 + 300, Math.Min(hb[3] - hob.W / 2 - 300, hb[1]));
                                // Stretches too short for the unit plus its margins are rejected
                                // here, after the clamp, which would otherwise cross its own
                                // bounds.
                                if (sb[3] - sb[2] < sink.W + 2 * pad || hb[3] - hb[2] < hob.W + DoorClear) continue;
                                int si = (int)sb[0], ho = (int)hb[0];
                                // On the same leg the centers must be apart by half the summed
                                // widths plus 400, which is a 400 gap between unit edges.
                                if (si == ho && Math.Abs(sinkU - hobU) < (sink.W + hob.W) / 2 + 400) continue;   // bếp & chậu cùng đoạn phải cách nhau ≥400
                                int sinkSide = (int)occ[si][0], hobSide = (int)occ[ho][0];
                                var sinkPl = Place(r, sink, sinkSide, sinkU, RG);
                                var hobPl = Place(r, hob, hobSide, hobU, 35);

                                double score = 100 + (twoWalls ? 6 : 0) + (doorFar ? 4 : doorFree ? 0 : -6) + (pad < 300 ? -5 : 0) + (sinkU - sb[2] - sink.W / 2 >= 457 && sb[3] - sinkU - sink.W / 2 >= 457 ? 3 : 0);   // chậu có mặt bàn ≥457 hai bên
                                // The hob window test widens the hob by 150 on each side; the sink
                                // test uses its bare width.
                                bool sinkW = WinOn(r, sinkSide, sinkU - sink.W / 2, sinkU + sink.W / 2), hobW = WinOn(r, hobSide, hobU - hob.W / 2 - 150, hobU + hob.W / 2 + 150);
                                if (sinkW) score += 10;   // chậu dưới cửa sổ
                                if (hobW) score -= 15;    // bếp dưới cửa sổ là xấu bậc nhất (gió trời thổi tắt lửa)
                                if (DoorFacing(r, hobPl.Box, hobSide)) score -= 8;   // bếp giáp cửa → gió lùa
                                if (Dist(sinkPl.Box, hobPl.Box) < DoorClear) score -= 10;   // chậu sát bếp
                                if (flPl != null)
                                {
                                    // Triangle sides are box-to-box distances between sink, hob
                                    // and fridge, not center distances.
                                    double tri = Dist(sinkPl.Box, hobPl.Box) + Dist(hobPl.Box, flPl.Box) + Dist(flPl.Box, sinkPl.Box);
                                    var sides3 = new[] { Dist(sinkPl.Box, hobPl.Box), Dist(hobPl.Box, flPl.Box), Dist(flPl.Box, sinkPl.Box) };
                                    bool ergo = sides3.All(d => d >= 1220 && d <= 2745);   // mỗi cạnh đi lại thoải mái
                                    if (tri <= 7925 && ergo) score += 8;   // NKBA: tổng cạnh tam giác ≤7.925
                                    else if (tri <= 7925) score += 3;
                                    else score -= 4;
                                    var door = DoorOnly(r).FirstOrDefault();
                                    // Only the first door is used: 3 minus 1 per 1000 of distance,
                                    // so a fridge 2500 away gains 0.5 and one beyond 3000 loses
                                    // points.
                                    if (door != null) score += 3 - Dist(flPl.Box, door) / 1000.0;   // gần cửa → xách đồ ít
                                }
                                // The penalty grows by 1 per 500 away from 1500; a sink-hob
                                // distance of 2500 costs 2.
                                score -= Math.Abs(Dist(sinkPl.Box, hobPl.Box) - 1500) / 500.0;   // đường tam giác vừa
                                            var itemsOut = new List<Pl>(items) { sinkPl, hobPl };
                                // tủ treo trên bếp, bỏ chỗ có lỗ mở
                                if (o.Upper)
                                    foreach (var b in occ)
                                    {
                                        int side = (int)b[0];
                                        // Each stretch is cut around every opening on its wall,
                                        // widened by RG on both sides; pieces of 300 or more get a
                                        // cabinet built with Param at that piece's width and 350.
                                        var segs = new List<double[]> { new double[] { b[1], b[2] } };
                                        foreach (var op in r.Ops.Where(x => x.Wall == side))
                                        {
                                            var rest = new List<double[]>();
                                            foreach (var sg in segs)
                                            {
                                                // Segments that miss the widened opening are kept
                                                // whole; otherwise the parts left and right of it
                                                // survive.
                                                if (op.T1 + RG <= sg[0] || op.T0 - RG >= sg[1]) { rest.Add(sg); continue; }
                                                if (op.T0 - RG > sg[0]) rest.Add(new double[] { sg[0], op.T0 - RG });
                                                if (op.T1 + RG < sg[1]) rest.Add(new double[] { op.T1 + RG, sg[1] });
                                            }
                                            segs = rest;
                                        }
                                        foreach (var sg in segs.Where(g => g[1] - g[0] >= 300))
                                            itemsOut.Add(Place(r, Param(db, "TUBEPTREN", sg[1] - sg[0], 350), side, (sg[0] + sg[1]) / 2, 0));
                                    }
                                // The stated length adds the fridge's W+30 back, since it was
                                // trimmed off the run.
                                cands.Add(new Layout { Items = itemsOut, Score = score, Desc = (!twoWalls ? "bếp chữ I tường " + SideName((int)occ[0][0]) : "bếp chữ L (tường " + SideName((int)occ[0][0]) + " + " + SideName((int)occ[1][0]) + ")") + ", dài " + Mm(occ.Sum(g => g[2] - g[1]) + (flPl == null ? 0 : flPl.S.W + 30)) + ", chậu rửa " + (sinkW ? "dưới cửa sổ" : "tường " + SideName(sinkSide)) + ", bếp nấu tường " + SideName(hobSide) + (flPl == null ? "" : ", tủ lạnh tường " + SideName(flPl.Side)) + " (chậu " + Mm(sink.W) + ", bếp " + Mm(hob.W) + (flPl == null ? "" : ", tủ lạnh " + Mm(flPl.S.W)) + ")" });
                            }
                    }
                    if (cands.Count > before) break;   // tìm thấy cấu hình ở mức này rồi, nhỏ hơn thì thôi
                }
            }

            return Top(cands, o.Max);
        }

        // ---------- định dạng / phân loại ----------
        static char SofaKind(Spec s) => s.Key == "SOFA_U" ? 'U' : (s.Key == "SOFA_L" ? 'L' : 'I');
        static double PropNum(Spec s, string key, double def)
        {
            // The text is uppercased but key is not, so key must be given in upper case to match;
            // the first match wins and only an unsigned decimal number is read.
            var m = s.Props == null ? null : System.Text.RegularExpressions.Regex.Match(Ids.Plain(s.Props).ToUpperInvariant(), key + @"\s*=\s*(\d+(?:\.\d+)?)");
            // def is returned when Props is null, nothing matches or the number fails to parse.
            return m != null && m.Success && double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : def;
        }
        /// <summary>Tất cả khối ghế nhóm SOFA/SOFA_L/SOFA_U.</summary>
        public static List<Spec> SofaList(Database db) { var a = LibSpecs(db, "SOFA"); a.AddRange(LibSpecs(db, "SOFA_L")); a.AddRange(LibSpecs(db, "SOFA_U")); return a; }
    }
}
