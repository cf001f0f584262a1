/*
 * Builds drawing geometry for a floor plan: room outlines as flat x,y coordinate lists, and stair
 * diagrams as line segments. RoomPoly calls RoomGroup to collect one room's cells. It draws a
 * single cell as a rectangle and two abutting cells as an L shape. Larger groups, and pairs that
 * don't abut, go to UnionPoly, which fills the cell rectangles onto a merged coordinate grid and
 * traces the outer edge. Both outline paths end with the same pruning of near-duplicate and
 * near-collinear vertices. StairLines works in a local along/across frame mapped onto the stair's
 * bounds, and can append walk-line points to a list the caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    /// <summary>Phát sinh dữ liệu vẽ từ PgFloor.</summary>
    public static partial class PlanGen
    {
        // ===== Phòng = nhóm ô liên thông =====
        public static List<PgCell> RoomGroup(PgFloor f, PgCell c)
        {
            var group = new List<PgCell> { c };
            // Extra of zero or less means the room is this one cell.
            if (c.Extra <= 0) return group;
            // Flood fill over a growing list: each added cell is scanned later in turn, so chains
            // of touching cells are collected. Added cells must share c's Kind and have an empty
            // Name, while c itself may be named.
            for (var i = 0; i < group.Count; i++)
                foreach (var d in f.Cells)
                    if (!group.Contains(d) && d.Kind == c.Kind && d.Name == ""
                        && Touch(group[i], d)) group.Add(d);
            return group;
        }

        /// <summary>Polygon phòng (x,y,x,y,...) — union các ô, fallback L / chữ nhật.</summary>
        public static List<double> RoomPoly(PgFloor f, PgCell c)
        {
            var group = RoomGroup(f, c);
            // Three or more cells always go through the grid union.
            if (group.Count > 2) return UnionPoly(group);
            var a = c;
            var b = group.Count == 2 ? group[1] : null;
            // Two cells with no pair of facing NX or NY edges within 2 units can't form a simple
            // L, so they use the union too.
            if (b != null && !(Math.Abs(a.NY1 - b.NY0) < 2) && !(Math.Abs(b.NY1 - a.NY0) < 2)
                    && !(Math.Abs(a.NX1 - b.NX0) < 2) && !(Math.Abs(b.NX1 - a.NX0) < 2))
                return UnionPoly(group);

            var pts = new List<double[]>();
            // Example: top NX 0..100, NY 0..50 and bottom NX 0..60, NY 50..120 give eight points.
            // The two trailing copies of (0,50) have no turn and are pruned below, which leaves
            // (0,0),(100,0),(100,50),(60,50),(60,120),(0,120).
            if (b != null && (Math.Abs(a.NY1 - b.NY0) < 2 || Math.Abs(b.NY1 - a.NY0) < 2))
            {
                // 2 ô xếp dọc → chữ L
                var top = a.NY0 < b.NY0 ? a : b;
                var bot = top == a ? b : a;
                // The step sits at the top cell's lower edge; the bottom cell's own NY0 is not
                // used.
                var my = top.NY1;
                pts.Add(new double[] { top.NX0, top.NY0 });
                pts.Add(new double[] { top.NX1, top.NY0 });
                pts.Add(new double[] { top.NX1, my });
                pts.Add(new double[] { bot.NX1, my });
                pts.Add(new double[] { bot.NX1, bot.NY1 });
                pts.Add(new double[] { bot.NX0, bot.NY1 });
                pts.Add(new double[] { bot.NX0, my });
                pts.Add(new double[] { top.NX0, my });
            }
            else if (b != null && (Math.Abs(a.NX1 - b.NX0) < 2 || Math.Abs(b.NX1 - a.NX0) < 2))
            {
                // 2 ô xếp ngang → chữ L
                var left = a.NX0 < b.NX0 ? a : b;
                var right = left == a ? b : a;
                // The step sits at the left cell's right edge; the right cell's NX0 is not used.
                var mx = left.NX1;
                pts.Add(new double[] { left.NX0, left.NY0 });
                pts.Add(new double[] { mx, left.NY0 });
                pts.Add(new double[] { mx, right.NY0 });
                pts.Add(new double[] { right.NX1, right.NY0 });
                pts.Add(new double[] { right.NX1, right.NY1 });
                pts.Add(new double[] { mx, right.NY1 });
                pts.Add(new double[] { mx, left.NY1 });
                pts.Add(new double[] { left.NX0, left.NY1 });
            }
            else
            {
                // Reached only for a single cell, which gives its NX/NY rectangle.
                pts.Add(new double[] { a.NX0, a.NY0 });
                pts.Add(new double[] { a.NX1, a.NY0 });
                pts.Add(new double[] { a.NX1, a.NY1 });
                pts.Add(new double[] { a.NX0, a.NY1 });
            }
            // clean: bỏ điểm trùng & gần thẳng hàng
            int guard = 1;
            // Pruning restarts from the first vertex after every removal. It stops when a full
            // pass removes nothing or only three points remain.
            while (guard > 0)
            {
                guard = 0;
                for (var i = 0; i < pts.Count && pts.Count > 3; i++)
                {
                    var p0 = pts[(i + pts.Count - 1) % pts.Count];
                    var pp = pts[i];
                    var p1 = pts[(i + 1) % pts.Count];
                    double cross = (pp[0] - p0[0]) * (p1[1] - pp[1])
                                 - (pp[1] - p0[1]) * (p1[0] - pp[0]);
                    // A vertex is removed when it lies within Manhattan distance 1 of its
                    // predecessor, or when the cross product of its two edges is below 1 and so
                    // makes no real turn.
                    if (Math.Abs(pp[0] - p0[0]) + Math.Abs(pp[1] - p0[1]) < 1 || Math.Abs(cross) < 1)
                    { pts.RemoveAt(i); guard = 1; break; }
                }
            }
            return pts.SelectMany(p => p).ToList();
        }

        /// <summary>Hợp nhiều ô cùng phòng thành lưới ô — lấp khe ở mặt
        /// tiếp giáp; làm sạch (gộp trùng, bỏ gần-thẳng-hàng); vòng có diện tích lớn nhất.</summary>
        static List<double> UnionPoly(List<PgCell> cs)
        {
            // Each cell contributes its NX/NY rectangle as [x0,y0,x1,y1].
            var segs = cs.Select(c => new double[] { c.NX0, c.NY0, c.NX1, c.NY1 }).ToList();
            foreach (var a in cs) foreach (var b in cs)
            { if (a == b || !Touch(a, b)) continue;
              // When a's X1 meets b's X0 within 1 unit but their NX rectangles leave a gap over 1,
              // a filler rectangle spans the gap. Its y range is the overlap of both cells' Y and
              // NY bounds. Only the ordering with a on the left matches.
              if (Math.Abs(a.X1 - b.X0) < 1 && (b.NX0 - a.NX1) > 1)
              { double oy0 = Math.Max(Math.Max(a.Y0, b.Y0), Math.Max(a.NY0, b.NY0));
                double oy1 = Math.Min(Math.Min(a.Y1, b.Y1), Math.Min(a.NY1, b.NY1));
                if (oy1 - oy0 > 1) segs.Add(new double[] { a.NX1, oy0, b.NX0, oy1 }); }
              // Same filler rule for cells stacked in y, spanning their shared x range.
              if (Math.Abs(a.Y1 - b.Y0) < 1 && (b.NY0 - a.NY1) > 1)
              { double ox0 = Math.Max(Math.Max(a.X0, b.X0), Math.Max(a.NX0, b.NX0));
                double ox1 = Math.Min(Math.Min(a.X1, b.X1), Math.Min(a.NX1, b.NX1));
                if (ox1 - ox0 > 1) segs.Add(new double[] { ox0, a.NY1, ox1, b.NY0 }); } }
            // Sorts the values and keeps one only if it is more than 2 above the last one kept, so
            // coordinates within 2 of each other collapse onto the smallest.
            Func<IEnumerable<double>, List<double>> uniq = vs =>
            { var l = new List<double>(); foreach (var v in vs.OrderBy(v => v))
                if (l.Count == 0 || v - l[l.Count - 1] > 2) l.Add(v); return l; };
            var xs = uniq(segs.SelectMany(q => new[] { q[0], q[2] }));
            var ys = uniq(segs.SelectMany(q => new[] { q[1], q[3] }));
            int nx = xs.Count - 1, ny = ys.Count - 1;
            // Fewer than two distinct lines in either axis means no grid cells, so the outline is
            // empty.
            if (nx < 1 || ny < 1) return new List<double>();
            var occ = new bool[nx, ny];
            for (var i = 0; i < nx; i++) for (var j = 0; j < ny; j++)
            { double mx = (xs[i] + xs[i + 1]) / 2, my = (ys[j] + ys[j + 1]) / 2;
              // A grid cell is filled when its midpoint lies strictly inside any rectangle.
              occ[i, j] = segs.Any(q => mx > q[0] && mx < q[2] && my > q[1] && my < q[3]); }
            Func<int, int, bool> o = (i, j) => i >= 0 && j >= 0 && i < nx && j < ny && occ[i, j];
            var edges = new List<int[]>();
            // Each filled cell emits every side that faces an empty or out-of-range neighbour, as
            // a directed edge in grid indices. The edges follow the order
            // (i,j),(i+1,j),(i+1,j+1),(i,j+1), so outer boundaries get positive shoelace area and
            // holes get negative area.
            for (var i = 0; i < nx; i++) for (var j = 0; j < ny; j++)
            { if (!occ[i, j]) continue;
              if (!o(i, j - 1)) edges.Add(new[] { i, j, i + 1, j });
              if (!o(i + 1, j)) edges.Add(new[] { i + 1, j, i + 1, j + 1 });
              if (!o(i, j + 1)) edges.Add(new[] { i + 1, j + 1, i, j + 1 });
              if (!o(i - 1, j)) edges.Add(new[] { i, j + 1, i, j }); }
            var loops = new List<List<double[]>>();
            while (edges.Count > 0)
            { var loop = new List<double[]>();
              // Chains edges head to tail, recording each edge's start vertex, until an edge ends
              // at the loop's start. At a vertex with several outgoing edges, the first in the
              // list is taken. 10000 steps cap a chain that never closes.
              var start = edges[0]; var cur = start;
              for (var g = 0; g < 10000 && cur != null; g++)
              { edges.Remove(cur); loop.Add(new double[] { xs[cur[0]], ys[cur[1]] });
                if (cur[2] == start[0] && cur[3] == start[1]) break;
                var c0 = cur; cur = edges.FirstOrDefault(q => q[0] == c0[2] && q[1] == c0[3]); }
              if (loop.Count >= 3) loops.Add(loop); }
            if (loops.Count == 0) return new List<double>();
            Func<List<double[]>, double> sarea = l =>
            { double a = 0; for (int i = 0; i < l.Count; i++)
              { var p = l[i]; var q = l[(i + 1) % l.Count]; a += p[0] * q[1] - q[0] * p[1]; }
              return a / 2; };
            // The loop with the largest signed area is taken as the outline; holes and other loops
            // are dropped. It still holds a vertex at every grid line along straight sides, which
            // the pruning below removes.
            var outer = loops.OrderByDescending(l => sarea(l)).First();
            { int guard2 = 1; while (guard2 > 0)
              { guard2 = 0;
                // Same pruning as in RoomPoly.
                for (var i = 0; i < outer.Count && outer.Count > 3; i++)
                { var p0 = outer[(i + outer.Count - 1) % outer.Count];
                  var pp = outer[i]; var p1 = outer[(i + 1) % outer.Count];
                  double cross = (pp[0] - p0[0]) * (p1[1] - pp[1]) - (pp[1] - p0[1]) * (p1[0] - pp[0]);
                  if (Math.Abs(pp[0] - p0[0]) + Math.Abs(pp[1] - p0[1]) < 1 || Math.Abs(cross) < 1)
                  { outer.RemoveAt(i); guard2 = 1; break; } } } }
            return outer.SelectMany(p => p).ToList();
        }

        /// <summary>Đường sơ đồ cầu thang (toạ độ phẳng) — thang thẳng, thẳng có chiếu nghỉ giữa,
        /// chữ U (bậc quạt 180° hoặc chiếu nghỉ). walk = walk line (mảng [x,y]).</summary>
        public static List<double[]> StairLines(PgStair s, List<double[]> walk)
        {
            // Preset lines are returned as copied arrays, and walk is left unchanged.
            if (s.Lines != null) return s.Lines.Select(l => (double[])l.Clone()).ToList();
            var L = new List<double[]>();
            // The riser count is made odd, so treads is even; for example, 16 risers become 17,
            // giving 16 treads.
            int R = s.Risers % 2 == 0 ? s.Risers + 1 : s.Risers;
            int treads = R - 1;
            double len = s.Flight, w = s.Tread;
            // The gap between U flights defaults to 100 when Gap is not positive, but the Across
            // branch takes Gap as it is.
            double W = s.Gap > 0 ? s.Gap : 100;
            double ox, oy, ax, ay, cx, cy;
            // For Across, the along-travel axis a runs along x inward from the FirstSide edge, and
            // c runs along y scaled by Dir. Otherwise a runs along y by Dir from an edge offset by
            // Arrive, and c runs along x inward from the FirstSide edge.
            if (s.Across) { ox = s.FirstSide < 0 ? s.X1 : s.X0;
                oy = s.Dir > 0 ? s.Y0 : s.Y1; ax = s.FirstSide < 0 ? -1 : 1; ay = 0;
                cx = 0; cy = s.Dir; W = s.Gap; }
            else { ox = s.FirstSide < 0 ? s.X0 : s.X1;
                oy = s.Dir > 0 ? s.Y0 + s.Arrive : s.Y1 - s.Arrive; ax = 0; ay = s.Dir;
                cx = s.FirstSide < 0 ? 1 : -1; cy = 0; }
            Func<double, double, double[]> pt = (a, c) => new double[]
                { ox + ax * a + cx * c, oy + ay * a + cy * c };
            Action<double, double, double, double> seg = (a1, c1, a2, c2) =>
            { var p1 = pt(a1, c1); var p2 = pt(a2, c2);
              L.Add(new double[] { p1[0], p1[1], p2[0], p2[1] }); };
            if (s.Kind == 3)  // chữ U: nhánh lên, quạt/chiếu nghỉ, nhánh xuống
            {
                // Winder turns (Turn 1) use Winders fan steps, or 5 when Winders is not positive;
                // a landing counts as one step. The larger half of the straight treads goes first:
                // 16 treads with 5 winders leave 11, split 6 up and 5 down, so c1s = 6w.
                int winders = s.Turn == 1 ? (s.Winders > 0 ? s.Winders : 5) : 1;
                int straight = treads - winders;
                int n1 = (straight + 1) / 2, n2 = straight - n1;
                double c1s = n1 * w;                         // tâm vòng → cạnh trong bậc quạt
                // The walk line crosses the turn at half of c2, which is the flight width for
                // winders, or the larger of width and Land for a landing.
                double c2 = s.Turn == 1 ? len : Math.Max(len, s.Land);
                for (int i = 0; i <= n1; i++) seg(i * w, 0, i * w, len);
                // The second flight lies beyond the gap at c len+W..2len+W, with its treads
                // stepping back from c1s toward a = 0.
                for (int i = 0; i <= n2; i++) seg(c1s - i * w, len + W, c1s - i * w, 2 * len + W);
                // Inner edges of both flights along the gap, from a = 0 to the turn.
                seg(0, len, c1s, len); seg(0, len + W, c1s, len + W);
                // Without winders, a single line at a = c1s spans both flights and the gap,
                // marking where the landing begins.
                if (s.Turn == 1)
                {   // quạt: tia từ tâm (c1s, len+W/2) ra mép ngoài
                    double ccx = c1s, ccy = len + W / 2;
                    for (int wi = 1; wi < winders; wi++)
                    {
                        // Rays sit at multiples of 180°/winders, measured from the direction back
                        // toward the first flight. With 5 winders the rays fall at 36°, 72°, 108°
                        // and 144°, cutting the half-turn into 5 steps. Each ray stops at a = c1s
                        // + len, or at c = 0 or c = 2len + W, whichever comes first.
                        double ang = Math.PI * wi / winders;
                        double dxr = Math.Sin(ang), dyr = -Math.Cos(ang);
                        double tOut = Math.Min(Math.Abs(dxr) > 1e-6 ? len / Math.Abs(dxr) : 1e9,
                                               Math.Abs(dyr) > 1e-6 ? (len + W / 2) / Math.Abs(dyr) : 1e9);
                        seg(ccx, ccy, ccx + dxr * tOut, ccy + dyr * tOut);
                    }
                }
                else seg(c1s, 0, c1s, 2 * len + W);
                // Four walk points: start of flight one, the turn centre, the second flight's
                // centreline, then its last tread line.
                if (walk != null) { walk.Add(pt(0, len / 2)); walk.Add(pt(c1s + c2 / 2, len / 2));
                    walk.Add(pt(c1s + c2 / 2, 1.5 * len + W)); walk.Add(pt(c1s - n2 * w, 1.5 * len + W)); }
            }
            else if (s.Kind == 1)  // thẳng có chiếu nghỉ giữa
            {   int straight = treads - 1;
                // The landing takes one tread: 14 risers become 15, giving 14 treads, 13 of them
                // straight, split 7 and 6.
                int n1 = (straight + 1) / 2, n2 = straight - n1;
                // The landing's depth along travel is at least the flight width.
                double landP = Math.Max(len, s.Land);
                for (int i = 0; i <= n1; i++) seg(i * w, 0, i * w, len);
                for (int i = 0; i <= n2; i++) seg(n1 * w + landP + i * w, 0, n1 * w + landP + i * w, len);
                // One side line at c = len runs the whole length, landing included.
                seg(0, len, n1 * w + landP + n2 * w, len);
                if (walk != null) { walk.Add(pt(0, len / 2));
                    walk.Add(pt(n1 * w + landP + n2 * w, len / 2)); }
            }
            else  // thẳng
            {   for (int i = 0; i <= treads; i++) seg(i * w, 0, i * w, len);
                // Only the c = len side gets a line; the walk points run along the centreline.
                seg(0, len, treads * w, len);
                if (walk != null) { walk.Add(pt(0, len / 2)); walk.Add(pt(treads * w, len / 2)); }
            }
            return L;
        }
    }
}
