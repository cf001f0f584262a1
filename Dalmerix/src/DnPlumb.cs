/*
 * Builds a building's plumbing layout from floors that carry rooms, doors and placed items, and
 * returns it as one DnPlumbResult of fixtures, vertical stacks, pipes and marks. Build first turns
 * items into fixtures with cold, hot and drain attach points and adds floor drains. It then joins
 * WC rooms that sit over each other on different floors into cores with four stacks each, gathers
 * outdoor drains into outside stacks, links every fixture to a drain and a cold stack, and adds a
 * per-room drain stack or ground-floor outlet for any fixture still unlinked. It then places
 * heaters, sizes every stack floor by floor, and last calls RouteFloor, which uses Ell, WallRun,
 * AlongWall, Clean and Mid to draw horizontal pipes, labels and marks. Stack floor ranges must be
 * final before sizing and routing, so the steps run in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    /// <summary>
    /// Holds no state of its own: every method works only on its arguments and on the DnPlumbResult
    /// that Build fills.
    /// </summary>
    public static class DnPlumb
    {
        /// <summary>
        /// Pairs with PprId by index, in ascending order. Ppr returns the first size that fits, so
        /// both arrays must keep the same length and order.
        /// </summary>
        public static readonly double[] PprOd = { 20, 25, 32, 40, 50, 63, 75, 90 };
        public static readonly double[] PprId = { 16.2, 20.4, 26.0, 32.6, 40.8, 51.4, 61.4, 73.6 };
        /// <summary>
        /// K is the linear term added in Q.
        /// </summary>
        private const double A = 2.15, K = 0.002;
        public const double WaterNorm = 150, WaterKng = 1.3;

        public static double Q(double n)
        {
            // Zero or negative input gives zero flow, so a room with no load needs no pipe size.
            if (n <= 0) return 0;
            // The result is the smaller of a square-root curve and a straight line. For n=4:
            // 0.43*2+0.008=0.868 against 0.8, so it returns 0.8. For n=100: 4.5 against 20, so it
            // returns 4.5.
            return Math.Min(0.43 * Math.Sqrt(n) + K * n, 0.2 * n);
        }
        public static double Ppr(double n, double vmax, double min)
        {
            // Divides the flow by 1000 before taking the velocity against a cross-section in
            // square metres, because PprId is given in millimetres.
            double q = Q(n) / 1000;
            for (int i = 0; i < PprOd.Length; i++)
            {
                // Skips sizes below the requested minimum. The 1e-6 tolerance keeps a minimum of
                // exactly 25 from dropping the 25 size through rounding.
                if (PprOd[i] < min - 1e-6) continue;
                double A = Math.PI * Math.Pow(PprId[i] / 1000, 2) / 4;
                // Returns the first size whose velocity is within vmax. For n=4 (q=0.0008) with
                // min 25 and vmax 1.5, size 25 gives about 2.45, size 32 about 1.51 and size 40
                // about 0.96, so it returns 40. With vmax 2.0 it returns 32.
                if (q / A <= vmax) return PprOd[i];
            }
            // When no size keeps the velocity within vmax, the largest size is returned.
            return PprOd[PprOd.Length - 1];
        }

        public static double Slope(double d)
        {
            // Chooses the slope from diameter bands: up to 60 gives 0.03, up to 90 gives 0.025,
            // and larger gives 0.02.
            if (d <= 60) return 0.03;
            if (d <= 90) return 0.025;
            return 0.02;
        }

        public static double Velocity(double q, double od)
        {
            // Looks up the inner diameter only by an exact match in PprOd. Any other value falls
            // back to 80% of the outer size.
            int k = System.Array.IndexOf(PprOd, od);
            double id = k >= 0 ? PprId[k] : od * 0.8;
            return q / 1000 / (Math.PI * Math.Pow(id / 1000, 2) / 4);
        }

        // Áp lực bơm tăng áp (mH₂O).
        public static double PumpHead(List<DnFloor> floors)
        {
            // An empty list returns 0. Otherwise only the last floor in the list is used, so
            // floors must be ordered bottom to top.
            if (floors.Count == 0) return 0;
            var top = floors[floors.Count - 1];
            // Example: Elev 9000 and H 3300 on the top floor give 12.3+3.5=15.8. Then
            // 1.2*15.8+2=20.96, which rounds up to 21.
            double hTop = (top.Elev + top.H) / 1000 + 1.5 + 2.0;
            return Math.Ceiling(1.2 * hTop + 2);
        }

        public static int People(List<DnFloor> floors)
        {
            // Counts two per "PN" room over all floors and never returns less than 4. Three such
            // rooms give 6; one room, or no floors at all, gives 4.
            return Math.Max(4, 2 * floors.Sum(f => f.Rooms.Count(r => r.Kind == "PN")));
        }

        /// <summary>
        /// Formats the value with no decimals in invariant culture, as used in pipe labels.
        /// </summary>
        static string F(double v) { return v.ToString("0", System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Keeps at most one decimal and uses a comma as the decimal mark: 0.025 becomes "2,5%" and
        /// 0.03 becomes "3%".
        /// </summary>
        public static string Pct(double s) { return (s * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + "%"; }

        // ------- vật tư -------
        static DnFix MakeFix(DnFloor f, int fi, DnItem it, DnFixSpec sp)
        {
            // Copies the item's placement into the fixture, then sets its attach points as offsets
            // from the wall point. Offsets along the wall use Along, and drains step the opposite
            // way to Back.
            var fx = new DnFix
            {
                Type = it.Type, Floor = fi, Room = it.Room, C = it.C, Wall = it.Wall,
                Back = it.Back, Along = it.Along, W = it.W, D = it.D, Spec = sp
            };
            // The minus sign makes every drain offset below point away from the Back direction.
            var bk = -it.Back;
            switch (it.Type)
            {
                case "BON_CAU":
                    // BON_CAU gets no hot point. Its cold point sits 180 along the wall and its
                    // drain 250 off it.
                    fx.ColdAt = it.Wall + it.Along * 180;
                    fx.DrainAt = it.Wall + bk * 250;
                    break;
                case "SEN":
                    fx.ColdAt = it.Wall + it.Along * 90;
                    fx.HotAt = it.Wall - it.Along * 90;
                    // The SEN drain sits at the item's C point, not on the wall.
                    fx.DrainAt = it.C;
                    break;
                case "BON_TAM":
                    {
                        // Shifts the BON_TAM points to one end of the tub. With W=1500, c is
                        // Along*500, so cold lands at Along*590 and hot at Along*410 from the wall
                        // point.
                        var c = it.Along * (it.W / 2 - 250);
                        fx.ColdAt = it.Wall + c + it.Along * 90;
                        fx.HotAt = it.Wall + c - it.Along * 90;
                        fx.DrainAt = it.Wall + c + bk * 200;
                    }
                    break;
                case "MAY_GIAT":
                    // MAY_GIAT has no hot point. Its cold and drain points move toward one end by
                    // half the width, less a fixed inset.
                    fx.ColdAt = it.Wall + it.Along * (it.W / 2 - 120);
                    fx.DrainAt = it.Wall + it.Along * (it.W / 2 - 250) + bk * 60;
                    break;
                default:
                    // Every other type gets a symmetric cold/hot pair 80 each side of the wall
                    // point, with the drain 80 off the wall.
                    fx.ColdAt = it.Wall + it.Along * 80;
                    fx.HotAt = it.Wall - it.Along * 80;
                    fx.DrainAt = it.Wall + bk * 80;
                    break;
            }
            return fx;
        }

        // ------- vẽ theo tường -------
        // Đường đi dọc theo tường của phòng, song song mép tường ở khoảng cách d (trừ mặt tường).
        static List<DnPt> AlongWall(List<DnPt> poly, double s0, double s1, int dir, double d)
        {
            // Walks the polygon perimeter from parameter s0 to s1 in direction dir, staying offset
            // d inward. It returns the start point, one offset corner per vertex passed, and the
            // end point.
            int n = poly.Count;
            var len = new double[n + 1];
            // len[i] is the cumulative perimeter length up to vertex i, and len[n] is the full
            // perimeter P.
            for (int i = 0; i < n; i++) len[i + 1] = len[i] + DnGeo.EdgeLen(poly, i);
            double P = len[n];
            Func<double, DnPt> at = s =>
            {
                // Wraps any parameter, including negative ones or ones beyond P, into [0, P).
                s = (s % P + P) % P;
                int k = 0;
                while (k < n - 1 && len[k + 1] < s) k++;
                return poly[k] + DnGeo.EdgeDir(poly, k) * (s - len[k]) + DnGeo.Inward(poly, k) * d;
            };
            // nếu gặp đỉnh lồi giữa đường, bẻ góc theo đường phân giác
            Func<int, DnPt> corner = i =>
            {
                // Moves the vertex inward along the sum of the two adjacent inward normals,
                // divided by 1+dot. At a right angle the dot is 0, so the point lands exactly d
                // from both walls.
                var inA = DnGeo.Inward(poly, (i - 1 + n) % n);
                var inB = DnGeo.Inward(poly, i);
                var bis = inA + inB;
                double scale = 1 + DnPt.Dot(inA, inB);
                // Clamps the divisor so a very sharp corner cannot push the point too far away.
                if (scale < 0.2) scale = 0.2;
                return poly[i] + bis * (d / scale);
            };

            var pts = new List<DnPt> { at(s0) };
            // reach is the arc length from s0 to s1 in the chosen direction. Example: P=4000,
            // s0=3900, s1=4300, dir 1 gives 400.
            double reach = dir > 0 ? ((s1 - s0) % P + P) % P : ((s0 - s1) % P + P) % P;
            var cs = new List<Tuple<double, int>>();
            for (int i = 0; i < n; i++)
            {
                double u = dir > 0 ? ((len[i] - s0) % P + P) % P : ((s0 - len[i]) % P + P) % P;
                // Takes only vertices strictly inside the run, more than 1 from either end. A
                // vertex that coincides with an end point therefore adds no duplicate corner.
                if (u > 1 && u < reach - 1) cs.Add(Tuple.Create(u, i));
            }
            // Sorts the corners by distance travelled so the polyline follows the walking order.
            foreach (var c in cs.OrderBy(t => t.Item1)) pts.Add(corner(c.Item2));
            pts.Add(at(s1));
            return pts;
        }

        static double PerimParam(List<DnPt> poly, DnPt p)
        {
            // Gives the perimeter parameter of the boundary point nearest p. It sums the lengths
            // of the edges before the edge index from DnGeo.Near and adds the t that Near returns.
            DnPt q; int idx; double t;
            DnGeo.Near(poly, p, out q, out idx, out t);
            double s = 0;
            for (int i = 0; i < idx; i++) s += DnGeo.EdgeLen(poly, i);
            return s + t;
        }

        static double Perim(List<DnPt> poly)
        {
            double s = 0;
            for (int i = 0; i < poly.Count; i++) s += DnGeo.EdgeLen(poly, i);
            return s;
        }

        // Ống vuông góc từ điểm bám tường tới điểm thiết bị nằm trong phòng.
        static List<DnPt> Ell(DnFloor f, DnPt a, DnPt b)
        {
            // Points already within 30 on either axis are joined by one straight segment.
            if (Math.Abs(a.X - b.X) < 30 || Math.Abs(a.Y - b.Y) < 30)
                return new List<DnPt> { a, b };
            // The two candidate elbows are the two corners of the box spanned by a and b.
            var c = new DnPt(b.X, a.Y);
            var d = new DnPt(a.X, b.Y);
            // Scores a route by how many of six sample points on its legs, plus its corner (worth
            // 2), fall inside some room.
            Func<DnPt, DnPt, DnPt, int> score = (p, q, r) =>
            {
                int s = 0;
                foreach (double t in new[] { 0.25, 0.5, 0.75 })
                {
                    if (f.RoomAt(p + (q - p) * t) >= 0) s++;
                    if (f.RoomAt(q + (r - q) * t) >= 0) s++;
                }
                if (f.RoomAt(q) >= 0) s += 2;
                return s;
            };
            // Returns the route with the higher score, and via c on a tie. If the route via c
            // scores less, the one via d is used.
            return score(a, c, b) < score(a, d, b)
                ? new List<DnPt> { a, d, b }
                : new List<DnPt> { a, c, b };
        }

        // Điểm trên tuyến ống đã vẽ gần p nhất.
        static bool NearOnPipes(List<DnPipe> pipes, DnPt p, out DnPt at, out double dist, out DnPipe on)
        {
            // With no pipes, or only pipes of fewer than two points, the method returns false and
            // leaves at=p and dist at double.MaxValue.
            at = p; dist = double.MaxValue; on = null;
            foreach (var pp in pipes)
                for (int i = 1; i < pp.Pts.Count; i++)
                {
                    double t;
                    var c = DnGeo.SegNear(pp.Pts[i - 1], pp.Pts[i], p, out t);
                    double d = c.Dist(p);
                    // Keeps the closest projection over every segment of every pipe. The first
                    // pipe found at the smallest distance wins.
                    if (d < dist) { dist = d; at = c; on = pp; }
                }
            return on != null;
        }

        static List<DnPt> Branch(DnFloor f, DnPt p, DnPt at)
        {
            // Branch connections use the same elbow rule as direct runs.
            return Ell(f, p, at);
        }

        // ==================================================================
        public static DnPlumbResult Build(List<DnFloor> floors, DnOpt o, Dictionary<string, DnPt> keep)
        {
            // The result keeps the same floor list, which later steps index by floor number.
            var R = new DnPlumbResult { Floors = floors };
            // keep maps stack codes to fixed positions that override computed ones. Null is
            // treated as an empty map.
            keep = keep ?? new Dictionary<string, DnPt>();
            int top = floors.Count - 1;

            // ---- vật tư cuối cùng ----
            for (int fi = 0; fi < floors.Count; fi++)
            {
                // Items without a fixture spec, or not inside a room (Room < 0), make no fixture.
                var fl = floors[fi];
                foreach (var it in fl.Items)
                {
                    var sp = DnFixSpec.Of(it.Type);
                    if (sp != null && it.Room >= 0) R.Fix.Add(MakeFix(fl, fi, it, sp));
                }
                // WC/giặt chưa có sen/phễu → đặt phễu thu sàn
                for (int ri = 0; ri < fl.Rooms.Count; ri++)
                {
                    var r = fl.Rooms[ri];
                    bool wc = r.Kind == "WC", gd = r.Kind == "GIAT";
                    // This check runs after the floor's items are turned into fixtures, so an
                    // existing SEN or PHEU in the same room prevents adding a drain.
                    if ((wc || gd) && !R.Fix.Any(x => x.Floor == fi && x.Room == ri && (x.Type == "SEN" || x.Type == "PHEU")))
                    {
                        var c = r.Center;
                        var w = c;
                        // Only the room's first door is used. Its farthest polygon vertex marks
                        // the side opposite the door.
                        var dr = fl.DoorsOf(ri).FirstOrDefault();
                        if (dr != null)
                        {
                            double bd = -1;
                            foreach (var p in r.Poly)
                            {
                                double d = p.Dist(dr.Mid);
                                if (d > bd) { bd = d; w = p; }
                            }
                        }
                        // Example: center (0,0) and farthest vertex (2000,1000) give a drain at
                        // (900,450). If that point is outside the room, the center is used.
                        var at = c + (w - c) * 0.45;          // gần tường đối diện cửa
                        if (!r.Contains(at)) at = c;
                        R.Fix.Add(new DnFix
                        {
                            Type = "PHEU", Floor = fi, Room = ri, C = at, Wall = at, DrainAt = at,
                            Spec = DnFixSpec.Of("PHEU"), Back = new DnPt(0, 1), Along = new DnPt(1, 0)
                        });
                    }
                }
            }

            // ---- khối (core): nhóm WC gần nhau theo mặt bằng, cùng dùng các ống đứng ----
            var wcs = new List<Tuple<int, int>>();
            for (int fi = 0; fi < floors.Count; fi++)
                for (int ri = 0; ri < floors[fi].Rooms.Count; ri++)
                    if (floors[fi].Rooms[ri].Kind == "WC") wcs.Add(Tuple.Create(fi, ri));
            // chia nhóm theo vị trí thực
            int[] par = Enumerable.Range(0, wcs.Count).ToArray();
            // This is union-find over the WC list, and root compresses paths as it searches.
            Func<int, int> root = null; root = i => par[i] == i ? i : (par[i] = root(par[i]));
            // Box coordinates are made relative to each floor's Ox/Oy so rooms on different floors
            // can be compared.
            Func<Tuple<int, int>, double[]> lbox = t =>
            {
                var f = floors[t.Item1]; var r = f.Rooms[t.Item2];
                return new[] { r.X0 - f.Ox, r.Y0 - f.Oy, r.X1 - f.Ox, r.Y1 - f.Oy };
            };
            for (int a = 0; a < wcs.Count; a++)
                for (int b = a + 1; b < wcs.Count; b++)
                {
                    var A = lbox(wcs[a]); var B = lbox(wcs[b]);
                    // Same-floor pairs are never joined directly. They can still share a group
                    // through a room on another floor.
                    if (wcs[a].Item1 == wcs[b].Item1) continue;     // một khối phải vươn qua nhiều tầng
                    double ov = DnGeo.BoxOverlap(A[0], A[1], A[2], A[3], B[0], B[1], B[2], B[3]);
                    double Aa = (A[2] - A[0]) * (A[3] - A[1]), Ba = (B[2] - B[0]) * (B[3] - B[1]);
                    // Joins rooms whose boxes overlap by at least the smaller of 0.8e6 and 30% of
                    // the smaller area. Example: areas 3e6 and 4e6 give min(0.8e6, 0.9e6)=0.8e6.
                    if (ov >= Math.Min(0.8e6, 0.3 * Math.Min(Aa, Ba))) par[root(a)] = root(b);
                }
            // Groups are ordered by the smallest box X, then Y. The index gi fixes the stack codes
            // (TX1, TR1 and so on), so this order keeps codes stable.
            var groups = wcs.Select((t, i) => new { t, g = root(i) })
                .GroupBy(x => x.g).Select(g => g.Select(x => x.t).ToList())
                .OrderBy(lbox0 => lbox0.Min(t => lbox(t)[0])).ThenBy(lbox0 => lbox0.Min(t => lbox(t)[1])).ToList();

            // ---- mỗi khối WC: 4 ống đứng ----
            for (int gi = 0; gi < groups.Count; gi++)
            {
                // The loop intersects all member boxes. An empty or negative range means the rooms
                // do not share a common area.
                var col = groups[gi];
                double gx0 = double.MinValue, gy0 = double.MinValue, gx1 = double.MaxValue, gy1 = double.MaxValue;
                foreach (var t in col)
                {
                    var b = lbox(t);
                    gx0 = Math.Max(gx0, b[0]); gy0 = Math.Max(gy0, b[1]);
                    gx1 = Math.Min(gx1, b[2]); gy1 = Math.Min(gy1, b[3]);
                }
                var bot = col.OrderByDescending(t => t.Item1).First();
                // If the common area is narrower than 500 on either axis, the box of the member
                // with the highest floor index is used instead.
                if (gx1 - gx0 < 500 || gy1 - gy0 < 500)
                {
                    var bb = lbox(bot);
                    gx0 = bb[0]; gy0 = bb[1]; gx1 = bb[2]; gy1 = bb[3];
                }

                // Toilets in the group are averaged in local coordinates, so the stacks are pulled
                // toward them. With no toilet, the box center is used.
                var members = R.Fix.Where(x => x.Type == "BON_CAU" && col.Any(t => t.Item1 == x.Floor && t.Item2 == x.Room))
                                   .Select(x => floors[x.Floor].Local(x.Wall)).ToList();
                DnPt ctr = members.Count > 0
                    ? new DnPt(members.Average(p => p.X), members.Average(p => p.Y))
                    : new DnPt((gx0 + gx1) / 2, (gy0 + gy1) / 2);
                // Picks the box corner nearest the center on each axis. sx and sy then point from
                // that corner back into the box.
                double ax = Math.Abs(ctr.X - gx0) < Math.Abs(ctr.X - gx1) ? gx0 : gx1;
                double ay = Math.Abs(ctr.Y - gy0) < Math.Abs(ctr.Y - gy1) ? gy0 : gy1;
                // WC sát chân tường → về góc kín (trong khối) thay vì chen vào phòng bên
                int sx = ax == gx0 ? 1 : -1, sy = ay == gy0 ? 1 : -1;
                // back runs along the longer side of the box, and along runs across it.
                var back = gx1 - gx0 >= gy1 - gy0 ? new DnPt(sx, 0) : new DnPt(0, sy);
                var along = gx1 - gx0 >= gy1 - gy0 ? new DnPt(0, sy) : new DnPt(sx, 0);
                var A0 = new DnPt(ax + sx * 140, ay + sy * 140);

                int z0 = col.Min(t => t.Item1);
                int z1 = col.Max(t => t.Item1);

                // mkW records a stack and returns it. A position kept under the same code replaces
                // the computed one and sets Kept.
                Func<string, string, DnPt, int, int, DnStack> mkW = (code, sys, p, za, zb) =>
                {
                    DnPt keptP;
                    bool kept = keep.TryGetValue(code, out keptP);
                    var s = new DnStack { Code = code, Sys = sys, Col = gi + 1, L = kept ? keptP : p, Z0 = za, Z1 = zb, Kept = kept };
                    R.Stacks.Add(s);
                    return s;
                };
                // TX and TR run from floor 0 up to the highest WC floor. TC and TH run from the
                // lowest WC floor to the top floor.
                mkW("TX" + (gi + 1), "X", A0, 0, z1);
                mkW("TR" + (gi + 1), "R", A0 + back * 190, 0, z1);
                mkW("TC" + (gi + 1), "C", A0 + back * 360, z0, top);
                mkW("TH" + (gi + 1), "H", A0 + along * 190, z0, top);
            } // khối WC

            // ---- phễu thu sàn ở phòng ngoài trời (trừ tầng trệt) → đứng TM ----
            var outside = new List<Tuple<int, DnPt, int>>();   // tầng, điểm thu, phòng
            // Starts at 1, so outdoor rooms on floor 0 get no drain here.
            for (int fi = 1; fi < floors.Count; fi++)
            {
                var fl = floors[fi];
                for (int ri = 0; ri < fl.Rooms.Count; ri++)
                {
                    var r = fl.Rooms[ri];
                    // Skips indoor rooms and outdoor rooms with Area below 1.2.
                    if (!r.Outdoor || r.Area < 1.2) continue;
                    // lùi vào trong phòng so với cửa
                    var dr = fl.DoorsOf(ri).FirstOrDefault();
                    var pin = r.Poly[0];
                    if (dr != null)
                    {
                        double bd = -1;
                        foreach (var p in r.Poly)
                        {
                            double d = p.Dist(dr.Mid);
                            if (d > bd) { bd = d; pin = p; }
                        }
                    }
                    var w = r.Center - pin;
                    var u = w.Unit;
                    // Steps 250 on each axis from the vertex toward the center. Example: vertex
                    // (0,0) and center (1500,800) give (250,250). If that point is outside the
                    // room, the center is used.
                    var outPt = pin + new DnPt(Math.Sign(u.X) * 250, Math.Sign(u.Y) * 250);
                    if (!r.Contains(outPt)) outPt = r.Center;
                    outside.Add(Tuple.Create(fi, outPt, ri));
                    // Stack "M" is a temporary tag. The grouping below replaces it with a TM code.
                    R.Fix.Add(new DnFix
                    {
                        Type = "PHEU", Floor = fi, Room = ri, C = outPt, Wall = outPt, DrainAt = outPt,
                        Spec = DnFixSpec.Of("PHEU"), Back = new DnPt(0, 1), Along = new DnPt(1, 0), Stack = "M"
                    });
                }
            }

            // gom các điểm thu gần nhau (lưới 900) về chung một đứng TM đặt ngoài nhà
            int m = 0;
            // outsideL pushes a drain point 180 beyond the floor's bounding box and converts it to
            // local coordinates, so points from different floors can be grouped together.
            Func<Tuple<int, DnPt, int>, DnPt> outsideL = t => floors[t.Item1].Local(OutsidePt(floors[t.Item1], t.Item2, 180));
            // Rounds to a 900 grid. For example, local (1300, 2000) gives the key "1:2", and
            // drains with the same key share one stack.
            foreach (var grp in outside.GroupBy(t => { var p = outsideL(t); return Math.Round(p.X / 900) + ":" + Math.Round(p.Y / 900); }))
            {
                // The drain on the highest floor of the group sets the stack position.
                var t = grp.OrderByDescending(x => x.Item1).First();
                var pw = outsideL(t);
                // Col numbers for outside stacks start at 101, apart from core and per-room
                // stacks.
                var ms = new DnStack
                {
                    Code = "TM" + (++m), Sys = "M", Col = 100 + m,
                    L = pw, Z0 = 0, Z1 = grp.Max(x => x.Item1)
                };
                DnPt kp;
                if (keep.TryGetValue(ms.Code, out kp)) { ms.L = kp; ms.Kept = true; }
                // Floor 0 is given 90 because the stack starts there while its drains start on
                // floor 1.
                ms.D[0] = 90;
                R.Stacks.Add(ms);
                foreach (var ft in grp.OrderByDescending(x => x.Item1))
                    foreach (var x in R.Fix.Where(fx => fx.Type == "PHEU" && fx.Floor == ft.Item1 && fx.Room == ft.Item3 && fx.Stack == "M"))
                        x.Stack = ms.Code;
            }

            // PickStacks returns stacks of one system whose floor range includes floor fi.
            Func<int, string, IEnumerable<DnStack>> PickStacks = (fi, sys) =>
                R.Stacks.Where(s => s.Sys == sys && fi >= s.Z0 && fi <= s.Z1);
            Func<int, DnStack, DnPt> world = (fi, s) => floors[fi].World(s.L);

            // ---- chậu / máy giặt / phễu sàn đi về khối gần nhất ----
            foreach (var x in R.Fix)
            {
                // Each fixture looks for a drain stack first, then a cold stack.
                DnStack drain = null, cold = null;
                var fl = floors[x.Floor];
                // thoát:
                if (x.Spec.Drain != ' ' && x.Stack == "")
                {
                    // Only fixtures with a drain type and no stack yet are handled here, so
                    // outdoor drains already tied to TM stacks stay as they are.
                    char want = x.Spec.Drain;
                    var ok = PickStacks(x.Floor, want.ToString());
                    drain = ok.OrderBy(s => world(x.Floor, s).Dist(x.DrainAt)).FirstOrDefault();
                    // The nearest stack is accepted if it lies within 6000 or stands inside the
                    // fixture's own room. Otherwise Stack stays empty and a per-room stack is
                    // added below.
                    if (drain != null && (world(x.Floor, drain).Dist(x.DrainAt) <= 6000
                        || fl.RoomAt(world(x.Floor, drain)) == x.Room)) x.Stack = drain.Code;
                }
                if (x.Spec.Cold)
                {
                    var ok = PickStacks(x.Floor, "C");
                    cold = ok.OrderBy(s => world(x.Floor, s).Dist(x.ColdAt)).FirstOrDefault();
                    if (cold == null)
                    {
                        // không có đứng lạnh qua tầng này: kéo dài đứng lạnh gần nhất tới tầng đó
                        var srcS = R.Stacks.Where(s => s.Sys == "C");
                        cold = srcS.OrderBy(s => world(x.Floor, s).Dist(x.ColdAt)).FirstOrDefault();
                        // Lowers the chosen stack's Z0 so its range includes the fixture's floor.
                        // This happens before sizing, so the added floors also get a diameter.
                        if (cold != null) cold.Z0 = Math.Min(cold.Z0, x.Floor);
                    }
                    if (cold != null) x.Supply = cold.Code;
                }
            }

            // ---- thiết bị chưa có đứng thoát: đứng TR riêng theo phòng ----
            int dcl = groups.Count;
            // ToList fixes the groups before the loop changes each fixture's Stack.
            foreach (var grp in R.Fix.Where(x => x.Spec.Drain != ' ' && x.Stack == "")
                                     .GroupBy(x => x.Floor + ":" + x.Room).ToList())
            {
                var x0 = grp.First();
                var f = floors[x0.Floor];
                var rr = f.Rooms[x0.Room];
                // The average drain point picks the nearest room vertex, and the stack is set 140
                // in from it on each axis.
                var dctr = new DnPt(grp.Average(v => v.DrainAt.X), grp.Average(v => v.DrainAt.Y));
                DnPt ed = rr.Poly[0];
                double bd = double.MaxValue;
                foreach (var p in rr.Poly)
                {
                    double d = p.Dist(dctr);
                    if (d < bd) { bd = d; ed = p; }
                }
                var w = rr.Center - ed;
                var pp = ed + new DnPt(Math.Sign(w.X) * 140, Math.Sign(w.Y) * 140);
                // tầng trệt: thoát thẳng ra hố ga
                if (x0.Floor == 0)
                {
                    // On floor 0 the drains go to an outlet mark 700 outside the building. Its
                    // coordinates are written into the Stack string, and RouteFloor reads them
                    // back.
                    var st = new DnMark { Code = "HG", Floor = 0, P = OutsidePt(f, dctr, 700), Sys = 'R', Note = "Ra hố ga" };
                    R.Marks.Add(st);
                    foreach (var v in grp) v.Stack = "HG@" + st.P.X.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                                                       + "," + st.P.Y.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
                    continue;
                }
                // Reuses a per-room stack (Col above 200) within 900 on another floor. Otherwise
                // it creates one that starts at floor 0.
                var sta = R.Stacks.FirstOrDefault(x => x.Sys == "R" && x.Col > 200 && x.L.Dist(f.Local(pp)) < 900);
                if (sta == null)
                {
                    dcl++;
                    sta = new DnStack { Code = "TR" + dcl, Sys = "R", Col = 200 + dcl, L = f.Local(pp), Z0 = 0, Z1 = x0.Floor };
                    DnPt keptP;
                    if (keep.TryGetValue(sta.Code, out keptP)) { sta.L = keptP; sta.Kept = true; }
                    R.Stacks.Add(sta);
                }
                else sta.Z1 = Math.Max(sta.Z1, x0.Floor);
                foreach (var v in grp) v.Stack = sta.Code;
            }

            // ---- bình nóng lạnh ----
            var heaters = new Dictionary<string, DnPt>();
            // A room gets a heater only if it has hot fixtures other than CHAU_RUA and also a SEN
            // or BON_TAM item.
            if (o.HotWater)
                for (int fi = 0; fi < floors.Count; fi++)
                {
                    var f = floors[fi];
                    foreach (int ri in Enumerable.Range(0, f.Rooms.Count))
                    {
                        var onB = R.Fix.Where(x => x.Floor == fi && x.Room == ri && x.Spec.Hot && x.Type != "CHAU_RUA").ToList();
                        var sen = f.Items.FirstOrDefault(i => i.Room == ri && (i.Type == "SEN" || i.Type == "BON_TAM"));
                        if (onB.Count == 0 || sen == null) continue;
                        var heater = f.ItemsOf(ri, "BNL").FirstOrDefault();
                        if (heater == null && !o.AutoHeater) continue;
                        // An existing BNL item is used as the heater. Otherwise, only when
                        // AutoHeater is set, the point from DnElec.HeaterAim is snapped onto the
                        // room wall.
                        var wp = heater != null ? heater.Wall : SnapWall(f.Rooms[ri].Poly, DnElec.HeaterAim(f, ri, sen));
                        heaters[fi + ":" + ri] = wp;
                        // Hot is set only for fixtures in rooms with a heater, so RouteFloor draws
                        // hot pipes only there.
                        foreach (var x in onB) x.Hot = true;
                    }
                }

            // ---- đường kính ống đứng theo từng tầng ----
            foreach (var s in R.Stacks)
            {
                // Sizes each stack on every floor in its final range. R loads sum Dfu from this
                // floor and above, and cold loads sum Fu from this floor and below.
                for (int z = s.Z0; z <= s.Z1; z++)
                {
                    // Example: an R stack carrying a total Dfu of 20 from floor z up gets 110, and
                    // one carrying 12 gets 90. H stacks get 90 only when there are more than 4
                    // floors.
                    double sz = s.Sys == "X" ? 110 : s.Sys == "M" ? 90
                              : s.Sys == "H" ? (floors.Count > 4 ? 90 : 76)
                              : s.Sys == "R" ? (R.Fix.Where(x => x.Stack == s.Code && x.Floor >= z).Sum(x => x.Spec.Dfu) > 16 ? 110 : 90)
                              : Ppr(R.Fix.Where(x => x.Supply == s.Code && x.Floor <= z).Sum(x => x.Spec.Fu), 1.5, 25);
                    s.D[z] = sz;
                }
            }

            // ---- đi ống ngang từng tầng ----
            for (int fi = 0; fi < floors.Count; fi++) RouteFloor(R, floors, fi, heaters);

            // Each heater room key gets a 1 in HeaterOf.
            foreach (var kv in heaters) R.HeaterOf[kv.Key] = 1;
            return R;
        }

        // điểm gần nhất trên tường
        static DnPt SnapWall(List<DnPt> poly, DnPt p)
        {
            // Returns only the nearest boundary point from DnGeo.Near and drops its index and
            // parameter.
            DnPt s; int u; double d;
            DnGeo.Near(poly, p, out s, out u, out d);
            return s;
        }

        // một điểm ngoài nhà: lùi ra ngoài khung bao của tầng theo cạnh gần nhất, cách một khoảng gap
        static DnPt OutsidePt(DnFloor f, DnPt p, double gap = 700)
        {
            // Uses the bounding box of all rooms on the floor, so the floor must have at least one
            // room, because Min throws on an empty sequence.
            double x0 = f.Rooms.Min(r => r.X0), y0 = f.Rooms.Min(r => r.Y0);
            double x1 = f.Rooms.Max(r => r.X1), y1 = f.Rooms.Max(r => r.Y1);
            double dl = p.X - x0, dr = x1 - p.X, dt = p.Y - y0, db = y1 - p.Y;
            // Pushes the point out past the nearest side. On ties, top wins over bottom, then
            // left, then right. Example: box 0..10000 by 0..8000 and p (9000,3000) give
            // (10000+gap, 3000).
            double m = Math.Min(Math.Min(dl, dr), Math.Min(dt, db));
            if (m == dt) return new DnPt(p.X, y0 - gap);
            if (m == db) return new DnPt(p.X, y1 + gap);
            if (m == dl) return new DnPt(x0 - gap, p.Y);
            return new DnPt(x1 + gap, p.Y);
        }

        static void RouteFloor(DnPlumbResult R, List<DnFloor> floors, int fi, Dictionary<string, DnPt> heaters)
        {
            // Routing reads only fixtures on floor fi and adds pipes and marks to R.
            var f = floors[fi];
            Func<DnStack, DnPt> world = s => f.World(s.L);
            var fx = R.Fix.Where(x => x.Floor == fi).ToList();

            // 1) ống cấp lạnh vào từng phòng
            foreach (var g in fx.Where(x => x.Spec.Cold && x.Supply != "").GroupBy(x => x.Supply + "|" + x.Room))
            {
                // The supply code must name an existing stack, because First throws otherwise.
                var stack = R.Stacks.First(s => s.Code == g.First().Supply);
                var src = world(stack);
                int room = g.First().Room;
                var r = f.Rooms[room];
                var targets = g.Select(x => x.ColdAt).ToList();
                string hk = fi + ":" + room;
                DnPt wp;
                bool hasH = heaters.TryGetValue(hk, out wp);
                // This adds the heater point snapped onto the room wall, so the heater also gets a
                // cold feed.
                if (hasH) targets.Add(wp + (SnapWall(r.Poly, wp) - wp));
                double fu = g.Sum(x => x.Spec.Fu);
                // The room branch is sized from the room's own Fu sum, with vmax 2.0 and a minimum
                // of 25.
                double d = Ppr(fu, 2.0, 25);
                var pipes = WallRun(f, room, src, targets, 100, "C", fi, d, R.Marks, 'C');
                R.Pipes.AddRange(pipes);
                if (pipes.Count > 0)
                {
                    // The longest pipe carries the size label and the inlet valve.
                    var pp = pipes.OrderByDescending(p => DnGeo.PolyLen(p.Pts)).First();
                    pp.Label = "PPR Ø" + F(d);
                    pp.LabelAt = Mid(pp.Pts, out pp.LabelRot);
                    // van khóa đầu vào trong mỗi phòng
                    var a0 = pp.Pts[0];
                    var a1 = pp.Pts.Count > 1 ? pp.Pts[1] : a0;
                    var u = (a1 - a0).Unit;
                    // The valve sits on the first segment, at 250 or 40% of the segment's length
                    // if that is shorter. A 400-long first segment gives 160.
                    double gap = Math.Min(250.0, (a1 - a0).Len * 0.4);
                    R.Marks.Add(new DnMark { Code = "VAN", Floor = fi, P = a0 + u * gap, Rot = u.Ang, Sys = 'C' });
                }
                foreach (var x in g)
                    R.Marks.Add(new DnMark { Code = "DCL", Floor = fi, P = Inset(r.Poly, x.ColdAt, 100), Sys = 'C', Note = x.Spec.Name });
                if (hasH)
                    R.Marks.Add(new DnMark { Code = "DCL", Floor = fi, P = Inset(r.Poly, wp, 100), Sys = 'C', Note = "BNL" });
            }

            // 2) ống nóng
            foreach (var g in fx.Where(x => x.Hot).GroupBy(x => x.Room))
            {
                // A room with hot fixtures but no heater entry gets no hot pipe.
                DnPt wp;
                if (!heaters.TryGetValue(fi + ":" + g.Key, out wp)) continue;
                var r = f.Rooms[g.Key];
                // Hot runs start 180 in from the heater point and keep an inset of 180, apart from
                // the cold runs at 100.
                var srcP = Inset(r.Poly, wp, 180);
                var pipes = WallRun(f, g.Key, srcP, g.Select(x => x.HotAt).ToList(), 180, "N", fi, 20, R.Marks, 'N');
                R.Pipes.AddRange(pipes);
                if (pipes.Count > 0)
                {
                    var pp = pipes.OrderByDescending(p => DnGeo.PolyLen(p.Pts)).First();
                    pp.Label = "PPR Ø20 nóng";
                    pp.LabelAt = Mid(pp.Pts, out pp.LabelRot);
                }
                foreach (var x in g)
                    R.Marks.Add(new DnMark { Code = "DCN", Floor = fi, P = Inset(r.Poly, x.HotAt, 180), Sys = 'N', Note = x.Spec.Name });
            }

            // 3) ống thoát
            foreach (var g in fx.Where(x => x.Stack != "").GroupBy(x => x.Stack))
            {
                // A key starting with "HG@" holds ground-floor outlet coordinates rather than a
                // stack code.
                bool hg = g.Key.StartsWith("HG@");
                DnStack st = null;
                DnPt target;
                if (hg)
                {
                    var v = g.Key.Substring(3).Split(',');
                    target = new DnPt(double.Parse(v[0], System.Globalization.CultureInfo.InvariantCulture),
                                      double.Parse(v[1], System.Globalization.CultureInfo.InvariantCulture));
                }
                else
                {
                    st = R.Stacks.First(s => s.Code == g.Key);
                    target = world(st);
                }
                // Outlet drains with no stack use system 'R'.
                char sys = st != null ? st.Sys[0] : 'R';
                var placed = new List<DnPipe>();
                // nối nhánh vào ống đã đi nếu gần hơn, không thì đi thẳng về đứng
                foreach (var x in g.OrderBy(x => x.DrainAt.Dist(target)))
                {
                    // Fixtures are handled nearest to the target first, so the farther ones can
                    // branch onto pipes already placed.
                    DnPt onP; double dist; DnPipe onPp;
                    List<DnPt> path;
                    // Branches onto an existing pipe only when that is under 80% of the direct
                    // distance. Example: direct 3000 and nearest pipe 2000 gives a branch, since
                    // 2000 < 2400.
                    if (NearOnPipes(placed, x.DrainAt, out onP, out dist, out onPp)
                        && dist < x.DrainAt.Dist(target) * 0.8)
                        path = Branch(f, x.DrainAt, onP);
                    else
                        path = Ell(f, x.DrainAt, target);

                    double dd = x.Spec.Dd;
                    // Drains on an M stack use 90 whatever their spec.
                    if (x.Type == "PHEU" && sys == 'M') dd = 90;
                    var dp = new DnPipe { Sys = sys == 'X' ? "X" : sys == 'M' ? "M" : "R", Floor = fi, Pts = path, D = dd, Slope = Slope(dd) };
                    dp.Label = "Ø" + F(dd) + " i=" + Pct(dp.Slope);
                    dp.LabelAt = Mid(path, out dp.LabelRot);
                    // Paths of 200 or less are not drawn and cannot take branches, but their
                    // fixture still gets a mark.
                    if (DnGeo.PolyLen(path) > 200) { placed.Add(dp); R.Pipes.Add(dp); }

                    if (x.Type == "PHEU") R.Marks.Add(new DnMark { Code = "PHEU", Floor = fi, P = x.DrainAt, Sys = sys });
                    else R.Marks.Add(new DnMark { Code = "DT", Floor = fi, P = x.DrainAt, Sys = sys, Note = x.Spec.Name });
                }
            }
        }

        static DnPt Inset(List<DnPt> poly, DnPt p, double d)
        {
            // If Near gives a negative index, p is returned unchanged. Otherwise the nearest
            // boundary point moves inward by d.
            DnPt s; int u; double t;
            DnGeo.Near(poly, p, out s, out u, out t);
            return u < 0 ? p : s + DnGeo.Inward(poly, u) * d;
        }

        static DnPt Mid(List<DnPt> pts, out double rot)
        {
            // With fewer than two points, the method returns the first point, or default if there
            // is none, with rotation 0.
            double len = DnGeo.PolyLen(pts);
            rot = 0;
            // đặt chữ nhãn lên ĐOẠN DÀI NHẤT, không phải điểm giữa theo số đỉnh
            int bi = 1;
            double best = 0;
            for (int i = 1; i < pts.Count; i++)
            {
                // Keeps the first of several equally long segments, because the test is strict.
                double L = pts[i].Dist(pts[i - 1]);
                if (L > best) { best = L; bi = i; }
            }
            if (pts.Count < 2) return pts.Count > 0 ? pts[0] : default(DnPt);
            var a = pts[bi - 1]; var b = pts[bi];
            var d = (b - a).Unit;
            rot = d.Ang;
            // dựng chữ đứng thẳng cho dễ đọc
            if (rot > Math.PI / 2 + 1e-6) rot -= Math.PI;
            else if (rot < -Math.PI / 2 + 1e-6) rot += Math.PI;
            return (a + b) * 0.5;
        }

        // Đường ống dọc tường của một phòng, tránh đi qua cửa.
        static List<DnPipe> WallRun(DnFloor f, int room, DnPt src, List<DnPt> targets, double inset, string sys, int fi, double d, List<DnMark> marks, char ms)
        {
            // Returns no pipes when there are no targets.
            var pipes = new List<DnPipe>();
            if (targets.Count == 0) return pipes;
            var r = f.Rooms[room];
            var poly = r.Poly;
            double P = Perim(poly);
            // A source inside the room, or within 300 of its boundary, counts as already on the
            // wall.
            bool inside = r.Contains(src) || DnGeo.DistB(poly, src) < 300;
            DnPt s0 = src;
            if (!inside)
            {
                // nguồn ở ngoài phòng: nối vuông góc tới điểm bám tường
                var start = Inset(poly, src, inset);
                // An outside source gets an L-shaped connector to its wall point first. The wall
                // runs then start from that point.
                var pipe = new DnPipe { Sys = sys, Floor = fi, D = d, Pts = Ell(f, src, start) };
                pipes.Add(pipe);
                s0 = start;
            }
            double s = PerimParam(poly, s0);

            // tham số chu vi tính từ điểm đầu
            Func<double, double> U = x => ((x - s) % P + P) % P;
            // Targets within 1 of the start, on either side of the wrap, are dropped.
            var tgt = targets.Select(t => U(PerimParam(poly, t))).Where(u => u > 1 && u < P - 1).OrderBy(u => u).ToList();

            // cửa của phòng (mở ra phòng khác)
            var doors = new List<double[]>();
            // Only real doors of this room count. Windows are ignored.
            foreach (var dr in f.Doors.Where(x => !x.Window && (x.RoomP == room || x.RoomN == room)))
            {
                double a0 = U(PerimParam(poly, dr.A)), b0 = U(PerimParam(poly, dr.B));
                double lo = Math.Min(a0, b0), hi = Math.Max(a0, b0);
                // An interval longer than half the perimeter is taken to cross the start and is
                // split into two parts.
                if (hi - lo > P / 2) { doors.Add(new[] { hi, P }); doors.Add(new[] { 0d, lo }); }
                else doors.Add(new[] { lo, hi });
            }
            // đi thuận hay nghịch theo chiều kim đồng hồ, chọn theo tổng quãng đường + tội cắt cửa
            Func<double, double, int> Doors = (x0, x1) => doors.Count(dd => dd[1] > x0 + 1 && dd[0] < x1 - 1);
            double baseA = 0, baseB = 0, bestScore = double.MaxValue;
            var cut = new List<double> { 0 };
            cut.AddRange(tgt);
            cut.Add(P);
            for (int i = 0; i + 1 < cut.Count; i++)
            {
                double a = cut[i];
                double b = P - cut[i + 1];
                // Each gap between neighbouring targets is a possible unpiped stretch, and 4000 is
                // added per door crossed. Example: P=10000 with targets at 2000 and 7000 gives
                // scores 8000, 5000 and 7000, so it walks forward 2000 and backward 3000.
                double sc = a + b + 4000 * (Doors(0, a) + Doors(P - b, P));
                if (sc < bestScore - 1e-6) { bestScore = sc; baseA = a; baseB = b; }
            }
            foreach (int dir in new[] { 1, -1 })
            {
                double reach = dir > 0 ? baseA : baseB;
                // A direction with no reach is skipped. If no targets are left, neither run is
                // drawn.
                if (reach < 1) continue;
                var pts = AlongWall(poly, s, s + dir * reach, dir, inset);
                // A source inside the room is prepended to both runs.
                if (inside) pts.Insert(0, src);
                var seg = new DnPipe { Sys = sys, Floor = fi, D = d, Pts = Clean(pts) };
                if (seg.Pts.Count >= 2) pipes.Add(seg);
            }
            return pipes;
        }

        static List<DnPt> Clean(List<DnPt> pts)
        {
            var r = new List<DnPt>();
            foreach (var p in pts)
            {
                // Drops points within 5 of the last kept point.
                if (r.Count > 0 && r[r.Count - 1].Dist(p) <= 5) continue;
                r.Add(p);
            }
            // bỏ điểm thẳng hàng
            for (int i = r.Count - 2; i >= 1; i--)
            {
                var u = (r[i] - r[i - 1]).Unit;
                if (Math.Abs(DnPt.Cross(u, (r[i + 1] - r[i]).Unit)) < 0.01 && DnPt.Dot(r[i] - r[i - 1], r[i + 1] - r[i]) > 0)
                    r.RemoveAt(i);
            }
            return r;
        }
    }
}
