/*
 * Computes roof geometry in plan from a wall outline for several roof kinds. Build cleans the
 * outline, moves it near the origin, offsets it outward by the overhang to get the eave, splits
 * the eave into rectangular or convex blocks and gives each non-gable block edge a sloping plane.
 * For each plane it keeps only the region where that plane forms the roof. It then gathers those
 * regions into faces, classifies the roof lines, builds gable-wall polygons, and shifts everything
 * back into a RoofOut. Footprint and UnionRects turn rectangles into outlines, and Section and
 * Elevation read a finished RoofOut to produce cuts and projected views.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Windows;

namespace TorvoLia {
    public static class RoofGeo {
        /// <summary>
        /// Tolerance for cross products of unit vectors, so collinearity and parallelism tests are
        /// angle-based, and for parameter margins along segments.
        /// </summary>
        const double Eps = 1e-6;

        /// <summary>
        /// Any value other than the three listed kinds, including an unknown one, gets the default
        /// label.
        /// </summary>
        public static string KindName(int k) {
            switch (k) {
                case RoofIn.K_DON: return "Mái một phía";
                case RoofIn.K_MANSARD: return "Mái Mansard";
                case RoofIn.K_NHAT: return "Mái Nhật";
                default: return "Mái Thái";
            }
        }

        // ---------- cơ bản ----------
        public static double Area(List<RP> p) { double s = 0; for (int i = 0; i < p.Count; i++) { var a = p[i]; var b = p[(i + 1) % p.Count]; s += a.X * b.Y - b.X * a.Y; } return s / 2; }
        /// <summary>
        /// Area-weighted centroid: a accumulates twice the signed area, so dividing the weighted
        /// sums by 3·a gives the centroid for either winding.
        /// </summary>
        public static RP Centroid(List<RP> p) {
            double a = 0, cx = 0, cy = 0;
            for (int i = 0; i < p.Count; i++) { var u = p[i]; var v = p[(i + 1) % p.Count]; double w = u.X * v.Y - v.X * u.Y; a += w; cx += (u.X + v.X) * w; cy += (u.Y + v.Y) * w; }
            // An outline with zero area has no area centroid, so the plain vertex average is used
            // instead.
            if (Math.Abs(a) < 1e-9) return new RP(p.Average(q => q.X), p.Average(q => q.Y));
            return new RP(cx / (3 * a), cy / (3 * a));
        }
        /// <summary>
        /// A point within tol of any edge counts as inside, so with tol 0 a point exactly on the
        /// boundary is inside; any other point is decided by even-odd ray crossing.
        /// </summary>
        public static bool Inside(List<RP> poly, RP p, double tol) {
            for (int i = 0; i < poly.Count; i++) if (SegDist(p, poly[i], poly[(i + 1) % poly.Count]) <= tol) return true;
            bool r = false;
            // The half-open Y test counts a vertex touching the ray's height once and never
            // selects a horizontal edge, so the division below never has a zero denominator.
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) r = !r;
            return r;
        }
        /// <summary>
        /// Projects p onto segment a–b and clamps the parameter to [0,1] so the nearest point stays
        /// on the segment; a segment shorter than 1e-6 is treated as the point a.
        /// </summary>
        public static double SegDist(RP p, RP a, RP b) { var d = b - a; double L = d.Dot(d); if (L < 1e-12) return p.Dist(a); double t = Math.Max(0, Math.Min(1, (p - a).Dot(d) / L)); return p.Dist(a + d * t); }

        /// <summary>Bỏ điểm trùng + điểm thẳng hàng.</summary>
        public static List<RP> Clean(List<RP> pts) {
            var o = new List<RP>();
            // Drops any point within 0.5 of the last kept one, so runs of near-repeated vertices
            // collapse to the first.
            foreach (var p in pts) { if (o.Count == 0 || o[o.Count - 1].Dist(p) > 0.5) o.Add(p); }
            // The outline is implicitly closed, so a last point repeating the first is removed
            // too.
            if (o.Count > 1 && o[0].Dist(o[o.Count - 1]) <= 0.5) o.RemoveAt(o.Count - 1);
            bool ch = true;
            // Removes one vertex whose incoming and outgoing directions are parallel and point the
            // same way, then rescans; a vertex where the path reverses is kept, and the count
            // never drops below 3.
            while (ch && o.Count > 3) {
                ch = false;
                for (int i = 0; i < o.Count; i++) {
                    var a = o[(i + o.Count - 1) % o.Count]; var b = o[i]; var c = o[(i + 1) % o.Count];
                    var u = (b - a).Unit; var v = (c - b).Unit;
                    if (Math.Abs(u.Cross(v)) < Eps && (b - a).Dot(c - b) > 0) { o.RemoveAt(i); ch = true; break; }
                }
            }
            // Area is positive for counter-clockwise order, e.g. (0,0),(1,0),(1,1),(0,1) gives
            // (0+1+1+0)/2 = 1; clockwise input is reversed so callers always get counter-clockwise
            // points.
            if (Area(o) < 0) o.Reverse();
            return o;
        }
        /// <summary>
        /// True when every edge is axis-parallel, meaning it moves no more than 0.5 in one of the
        /// two coordinates; MaxRects relies on this.
        /// </summary>
        static bool Orthogonal(List<RP> p) {
            for (int i = 0; i < p.Count; i++) { var d = p[(i + 1) % p.Count] - p[i]; if (Math.Abs(d.X) > 0.5 && Math.Abs(d.Y) > 0.5) return false; }
            return true;
        }
        /// <summary>
        /// For a counter-clockwise polygon, true when no corner turns right beyond a small
        /// tolerance; straight corners pass.
        /// </summary>
        static bool Convex(List<RP> p) {
            for (int i = 0; i < p.Count; i++) { var a = p[(i + p.Count - 1) % p.Count]; var b = p[i]; var c = p[(i + 1) % p.Count]; if ((b - a).Cross(c - b) < -1e-6) return false; }
            return true;
        }

        // ---------- đường hiên (polygon offset) ----------
        /// <summary>Mỗi cạnh tịnh tiến RA NGOÀI d rồi giao các cạnh liền nhau.</summary>
        public static List<RP> Offset(List<RP> p, double d) {
            // Vertex i of the result is the corner at input vertex i, so eave edge i stays
            // parallel to and paired with wall edge i; Build relies on this to reuse gable flags
            // indexed by wall edge.
            int n = p.Count;
            var o = new List<RP>();
            for (int i = 0; i < n; i++) {
                var a = p[(i + n - 1) % n]; var b = p[i]; var c = p[(i + 1) % n];
                var u = (b - a).Unit; var v = (c - b).Unit;
                // For counter-clockwise input the Left normal points inward, so scaling it by -d
                // moves each edge outward by d.
                var in1 = u.Left * (-d); var in2 = v.Left * (-d);
                // Parallel shifted edges (a straight corner) have no intersection, so the shifted
                // start of the outgoing edge is used.
                RP x; if (!LineX(a + in1, b + in1, b + in2, c + in2, out x)) x = b + in2;
                o.Add(x);
            }
            return o;
        }
        /// <summary>
        /// Intersects the infinite lines; x = a + t·(b - a) may lie outside both segments, and
        /// callers check that themselves.
        /// </summary>
        public static bool LineX(RP a, RP b, RP c, RP d, out RP x) {
            var r = b - a; var s = d - c; double den = r.Cross(s); x = a;
            // Scaling by both lengths makes this test compare the sine of the angle between the
            // lines with 1e-9, whatever the segment sizes.
            if (Math.Abs(den) < 1e-9 * r.Len * s.Len) return false;
            double t = (c - a).Cross(s) / den; x = a + r * t; return true;
        }

        // ---------- đa giác = giao các nửa mặt phẳng ----------
        // Clip giữ phần {(x,y) : a*x + b*y + c >= 0}
        static List<RP> Clip(List<RP> poly, double a, double b, double c) {
            // One pass of polygon clipping against one half-plane: vertices with value >= 0 are
            // kept, and an edge whose ends fall on different sides adds its crossing point.
            var o = new List<RP>(); int n = poly.Count; if (n == 0) return o;
            for (int i = 0; i < n; i++) {
                var P = poly[i]; var Q = poly[(i + 1) % n];
                double vP = a * P.X + b * P.Y + c;
                double vQ = a * Q.X + b * Q.Y + c;
                if (vP >= 0) o.Add(P);
                if ((vP >= 0) != (vQ >= 0)) {
                    // e.g. vP = 2 and vQ = -6 give t = 0.25, a quarter of the way from P to Q.
                    double t = vP / (vP - vQ);
                    o.Add(P + (Q - P) * t);
                }
            }
            // A crossing that lands on a kept vertex creates a near-duplicate, removed here.
            return Dedup(o);
        }
        /// <summary>
        /// Drops consecutive points within 1e-3, and a last point that repeats the first.
        /// </summary>
        static List<RP> Dedup(List<RP> o) { var q = new List<RP>(); foreach (var p in o) { if (q.Count == 0 || q[q.Count - 1].Dist(p) > 1e-3) q.Add(p); } if (q.Count > 1 && q[0].Dist(q[q.Count - 1]) <= 1e-3) q.RemoveAt(q.Count - 1); return q; }

        /// <summary>
        /// Half-plane A·x + B·y + C &gt;= 0, the same form that Clip keeps.
        /// </summary>
        struct Half { public double A, B, C; public Half(double a, double b, double c) { A = a; B = b; C = c; } }
        /// <summary>
        /// For a counter-clockwise polygon each half is the inner side of one edge, so for a convex
        /// polygon the intersection of all halves is the polygon itself.
        /// </summary>
        static List<Half> PolyHalves(List<RP> poly) {
            var l = new List<Half>();
            for (int i = 0; i < poly.Count; i++) {
                var p = poly[i]; var q = poly[(i + 1) % poly.Count];
                var n = (q - p).Unit.Left;      // pháp tuyến bên TRÁI cạnh, hướng vào trong (CCW)
                l.Add(new Half(n.X, n.Y, -n.Dot(p)));
            }
            return l;
        }
        /// <summary>A trừ giao các nửa mặt phẳng C; hiệu là hội của các phần.</summary>
        static List<List<RP>> Subtract(List<RP> A, List<Half> C) {
            // Peels A against each half-plane in turn: the piece outside a half-plane cannot be in
            // the intersection and becomes a result part, while the piece inside goes on to the
            // next half-plane. What is left after all halves is the removed region and is
            // discarded.
            var parts = new List<List<RP>>();
            var rest = A;
            foreach (var c in C) {
                // phần thuộc A nhưng H < 0  (tức -H >= 0)
                var inH = Clip(rest, -c.A, -c.B, -c.C);
                // Parts of area 50 or less are dropped as slivers.
                if (inH.Count >= 3 && Math.Abs(Area(inH)) > 50) parts.Add(inH);
                rest = Clip(rest, c.A, c.B, c.C);        // phần trong H → tiếp tục trừ
                // Once nothing sizable remains inside, later half-planes cannot produce further
                // parts.
                if (rest.Count < 3 || Math.Abs(Area(rest)) <= 50) break;
            }
            return parts;
        }

        // ---------- chân tường: nhận vào hình chữ nhật BAO ---------
        /// <summary>Bóng mái từ các hình chữ nhật: nới mỗi hình thêm d, lấp các khe hẹp giữa chúng rồi gộp.</summary>
        public static List<List<RP>> Footprint(List<double[]> rects, double d) {
            // With no positive d there is nothing to close, so the rectangles are only merged.
            if (d <= 0 || rects.Count == 0) return UnionRects(rects);
            // chuẩn hoá: (xmin, ymin, xmax, ymax)
            rects = rects.Select(r => new double[] {
                Math.Min(r[0], r[2]), Math.Min(r[1], r[3]), Math.Max(r[0], r[2]), Math.Max(r[1], r[3])}).ToList();
            // All side coordinates of all rectangles; each rectangle's sides are snapped onto
            // nearby sides of the others.
            var xsHit = rects.SelectMany(r => new double[] { r[0], r[2] }).ToList();
            var ysHit = rects.SelectMany(r => new double[] { r[1], r[3] }).ToList();
            // Each side moves outward to the farthest coordinate more than 1 but less than d
            // beyond it; e.g. with d = 500, xmax 1000 and another xmin at 1300, xmax becomes 1300
            // and that gap closes exactly.
            rects = rects.Select(r => new double[] {
                xsHit.Where(v => v < r[0] - 1.0 && v > r[0] - d).DefaultIfEmpty(r[0]).Min(),
                ysHit.Where(v => v < r[1] - 1.0 && v > r[1] - d).DefaultIfEmpty(r[1]).Min(),
                xsHit.Where(v => v > r[2] + 1.0 && v < r[2] + d).DefaultIfEmpty(r[2]).Max(),
                ysHit.Where(v => v > r[3] + 1.0 && v < r[3] + d).DefaultIfEmpty(r[3]).Max() }).ToList();
            // Every rectangle is grown by d on all sides; where these grown rectangles overlap,
            // narrow spaces between the originals are bridged.
            var bb = rects.Select(r => new double[] {
                Math.Min(r[0], r[2]) - d, Math.Min(r[1], r[3]) - d, Math.Max(r[0], r[2]) + d, Math.Max(r[1], r[3]) + d }).ToList();
            // A further margin of d guarantees a ring of empty grid cells around the grown
            // rectangles, so their outer edges get trimmed too.
            double bx0 = bb.Min(r => r[0]) - d, by0 = bb.Min(r => r[1]) - d, bx1 = bb.Max(r => r[2]) + d, by1 = bb.Max(r => r[3]) + d;
            Func<List<double[]>, double, double, bool> inside = (L, x, y) => L.Any(r => x > r[0] && x < r[2] && y > r[1] && y < r[3]);
            // Coordinates are rounded to 0.1 and deduplicated, so lines closer than that merge.
            Func<IEnumerable<double>, List<double>> cut = v => v.Select(q => Math.Round(q, 1)).Distinct().OrderBy(q => q).ToList();
            var xs = cut(bb.SelectMany(r => new[] { r[0], r[2] }).Concat(new[] { bx0, bx1 }));
            var ys = cut(bb.SelectMany(r => new[] { r[1], r[3] }).Concat(new[] { by0, by1 }));
            var gaps = new List<double[]>();
            // Each coarse cell outside every grown rectangle is grown back by d; these grown gaps
            // trim the grown rectangles by d wherever they face empty space.
            for (int i = 0; i + 1 < xs.Count; i++)
                for (int j = 0; j + 1 < ys.Count; j++)
                    if (!inside(bb, (xs[i] + xs[i + 1]) / 2, (ys[j] + ys[j + 1]) / 2))
                        gaps.Add(new double[] { xs[i] - d, ys[j] - d, xs[i + 1] + d, ys[j + 1] + d });
            // cắt lại theo lưới MẢNH để các phần lồi/lõm không bị nuốt
            var xs2 = cut(bb.SelectMany(r => new[] { r[0], r[2] }).Concat(gaps.SelectMany(r => new[] { r[0], r[2] }))
                            .Where(q => q >= bx0 && q <= bx1));
            // Gap edges are included so the fine cells split exactly where trimming stops.
            var ys2 = cut(bb.SelectMany(r => new[] { r[1], r[3] }).Concat(gaps.SelectMany(r => new[] { r[1], r[3] }))
                            .Where(q => q >= by0 && q <= by1));
            var frag = new List<double[]>();
            for (int i = 0; i + 1 < xs2.Count; i++)
                for (int j = 0; j + 1 < ys2.Count; j++) {
                    double cx = (xs2[i] + xs2[i + 1]) / 2, cy = (ys2[j] + ys2[j + 1]) / 2;
                    // A cell survives inside the grown rectangles and outside every grown gap;
                    // where grown rectangles overlap there is no gap cell, so spaces narrower than
                    // 2·d stay filled.
                    if (inside(bb, cx, cy) && !inside(gaps, cx, cy)) frag.Add(new double[] { xs2[i], ys2[j], xs2[i + 1], ys2[j + 1] });
                }
            // If trimming left nothing, the snapped rectangles are merged instead.
            return frag.Count > 0 ? UnionRects(frag) : UnionRects(rects);
        }

        /// <summary>Gộp mọi hình chữ nhật (cả TIẾP XÚC CẠNH) rồi LẤY VIỀN. Sau khi gộp, mép chung
        /// giữa các hình biến mất; ranh giới còn lại mới là bóng mái thật.</summary>
        public static List<List<RP>> UnionRects(List<double[]> rects) {
            // Rasterises the rectangles on a grid of their own side coordinates, then traces the
            // boundary between filled and empty cells into polygons.
            var res = new List<List<RP>>();
            if (rects.Count == 0) return res;
            // Grid lines are rounded to 0.1, while the fill test compares cell midpoints with the
            // unrounded sides.
            var xs = rects.SelectMany(r => new[] { Math.Round(r[0], 1), Math.Round(r[2], 1) }).Distinct().OrderBy(v => v).ToList();
            var ys = rects.SelectMany(r => new[] { Math.Round(r[1], 1), Math.Round(r[3], 1) }).Distinct().OrderBy(v => v).ToList();
            int nx = xs.Count - 1, ny = ys.Count - 1;
            if (nx < 1 || ny < 1) return res;
            // A cell is filled when its midpoint is strictly inside some rectangle, so rectangles
            // sharing only a side fill adjacent cells and merge.
            var ins = new bool[nx, ny];
            for (int i = 0; i < nx; i++) for (int j = 0; j < ny; j++) {
                    double cx = (xs[i] + xs[i + 1]) / 2, cy = (ys[j] + ys[j + 1]) / 2;
                    ins[i, j] = rects.Any(r => cx > Math.Min(r[0], r[2]) && cx < Math.Max(r[0], r[2])
                                            && cy > Math.Min(r[1], r[3]) && cy < Math.Max(r[1], r[3]));
                }
            Func<int, int, bool> occ = (i, j) => i >= 0 && j >= 0 && i < nx && j < ny && ins[i, j];
            // cạnh có hướng, ghi theo đỉnh đầu (i,j); đi ngược chiều kim đồng hồ quanh ô đặc
            var edges = new Dictionary<long, List<int[]>>();
            // Packs a grid vertex into one key; this works only while there are fewer than 100000
            // grid lines in y.
            Func<int, int, long> key = (i, j) => i * 100000L + j;
            Action<int, int, int, int> seg = (i0, j0, i1, j1) => {
                List<int[]> l; long k = key(i0, j0);
                if (!edges.TryGetValue(k, out l)) edges[k] = l = new List<int[]>();
                l.Add(new[] { i1, j1 });
            };
            // Each filled cell emits the sides facing an empty cell or the grid border, directed
            // counter-clockwise around the cell, so shared sides vanish and the rest chain into
            // closed loops.
            for (int i = 0; i < nx; i++) for (int j = 0; j < ny; j++) {
                    if (!ins[i, j]) continue;
                    if (!occ(i, j - 1)) seg(i, j, i + 1, j);      // cạnh dưới, chiều +x
                    if (!occ(i + 1, j)) seg(i + 1, j, i + 1, j + 1);
                    if (!occ(i, j + 1)) seg(i + 1, j + 1, i, j + 1);
                    if (!occ(i - 1, j)) seg(i, j + 1, i, j);    // cạnh trái, chiều -y
                }
            // nối thành vòng
            while (edges.Count > 0) {
                // Starts at any remaining edge and consumes outgoing edges until it returns to the
                // start; where two loops touch at a vertex, the first stored edge is taken.
                var start = edges.First();
                int ax = (int)(start.Key / 100000), ay = (int)(start.Key % 100000);
                var ring = new List<int[]> { new[] { ax, ay } };
                int cx = ax, cy = ay;
                // The walk is capped at 100000 steps.
                for (int guard = 0; guard++ < 100000;) {
                    List<int[]> l;
                    if (!edges.TryGetValue(key(cx, cy), out l) || l.Count == 0) break;
                    var e = l[0]; l.RemoveAt(0);
                    if (l.Count == 0) edges.Remove(key(cx, cy));
                    cx = e[0]; cy = e[1];
                    if (cx == ax && cy == ay) break;
                    ring.Add(new[] { cx, cy });
                }
                // Grid indices become coordinates, and Clean removes the collinear cell corners
                // along straight sides.
                var poly = Clean(ring.Select(q => new RP(xs[q[0]], ys[q[1]])).ToList());
                // Orientation is measured on the raw ring because Clean reverses clockwise rings:
                // outer boundaries trace counter-clockwise and are kept, holes trace clockwise and
                // are dropped.
                if (poly.Count >= 3 && Area(ring.Select(q => new RP(xs[q[0]], ys[q[1]])).ToList()) > 0) {
                    res.Add(poly);
                }
            }
            return res;
        }

        /// <summary>Các hình chữ nhật cực đại nằm gọn trong đa giác trực giao. Khi mặt bằng là tổ hợp
        /// chữ nhật thì đa giác KHÔNG lồi, dùng bao lồi là mất hình — phải tách khối.</summary>
        static List<List<RP>> MaxRects(List<RP> poly) {
            // Finds every maximal axis-aligned rectangle inside an orthogonal polygon on the grid
            // of its vertex coordinates, rounded to 3 decimals; the rectangles may overlap.
            var xs = poly.Select(p => Math.Round(p.X, 3)).Distinct().OrderBy(v => v).ToList();
            var ys = poly.Select(p => Math.Round(p.Y, 3)).Distinct().OrderBy(v => v).ToList();
            int nx = xs.Count - 1, ny = ys.Count - 1;
            var ins = new bool[nx, ny];
            for (int i = 0; i < nx; i++) for (int j = 0; j < ny; j++)
                    ins[i, j] = Inside(poly, new RP((xs[i] + xs[i + 1]) / 2, (ys[j] + ys[j + 1]) / 2), 0);
            // True when every cell in columns i0..i1-1 and rows j0..j1-1 is inside; ranges past
            // the grid count as not inside.
            Func<int, int, int, int, bool> region = (i0, i1, j0, j1) => {
                if (i0 < 0 || j0 < 0 || i1 > nx || j1 > ny) return false;
                for (int i = i0; i < i1; i++) for (int j = j0; j < j1; j++) if (!ins[i, j]) return false;
                return true;
            };
            var res = new List<List<RP>>();
            // For each column span, every vertical run of rows filled across the whole span is a
            // candidate, maximal in y by construction.
            for (int i0 = 0; i0 < nx; i0++) for (int i2 = i0 + 1; i2 <= nx; i2++) {
                    int j = 0;
                    while (j < ny) {
                        if (!region(i0, i2, j, j + 1)) { j++; continue; }
                        int j0 = j;
                        while (j < ny && region(i0, i2, j, j + 1)) j++;
                        int j1 = j;
                        // A run that could widen by one column on either side is not maximal in x;
                        // the wider span yields it instead.
                        if (region(i0 - 1, i0, j0, j1) || region(i2, i2 + 1, j0, j1)) continue;
                        // Corners in counter-clockwise order.
                        res.Add(new List<RP> { new RP(xs[i0], ys[j0]), new RP(xs[i2], ys[j0]), new RP(xs[i2], ys[j1]), new RP(xs[i0], ys[j1]) });
                    }
                }
            return res;
        }

        /// <summary>Tự nhận biết ĐẦU HỒI: cạnh nằm giữa hai góc lồi và không dài hơn hai cạnh kề.</summary>
        static List<bool> AutoGables(List<RP> w) {
            // An edge is a candidate when both its corners are convex for counter-clockwise order
            // and it is at most 1 longer than each neighbour.
            int n = w.Count;
            var l = new List<bool>();
            Func<int, bool> tgiac = i => ((w[i] - w[(i + n - 1) % n]).Cross(w[(i + 1) % n] - w[i])) > 0;
            Func<int, double> dai = i => w[i].Dist(w[(i + 1) % n]);
            // For a square every edge qualifies; the next pass clears edge 0 (edge 3 is set) and
            // edge 2 (edge 1 is set), leaving two opposite gables.
            for (int i = 0; i < n; i++)
                l.Add(tgiac(i) && tgiac((i + 1) % n)
                      && dai(i) <= dai((i + n - 1) % n) + 1 && dai(i) <= dai((i + 1) % n) + 1);
            // hai cạnh liên tiếp cùng được chọn thì chỉ giữ cạnh trước
            for (int i = 0; i < n; i++) if (l[i] && l[(i + n - 1) % n]) l[i] = false;
            return l;
        }

        // ---------- một mặt ----------
        static RoofPlane PlaneOf(RP a, RP b, double t, double z0) {
            // With height taken as A·x + B·y + C, the plane has height z0 on the line through a
            // and b and rises t per unit of distance inward.
            var n = (b - a).Unit.Left;        // hướng dốc: đi vào TRONG, vuông góc gờ
            return new RoofPlane { A = t * n.X, B = t * n.Y, C = z0 - t * n.Dot(a) };
        }

        /// <summary>
        /// Gable flags are indexed by wall edge and applied to eave edges through the pairing
        /// Offset keeps; an outline with fewer than 3 cleaned vertices returns only a note.
        /// </summary>
        public static RoofOut Build(RoofIn s) {
            var r = new RoofOut { In = s };
            var w = Clean(s.Wall);
            if (w.Count < 3) { r.Note = "Đường bao tường chưa đủ 3 đỉnh."; return r; }
            // đẩy mọi toạ độ về gần 0 — khi nối nhiều mái xa nhau, diện tích cực nhỏ lẫn trong cộng
            // trừ các số toạ độ lớn sẽ bị cắt; tịnh tiến về 0 thì khối nào cũng đủ chữ số có nghĩa
            var o0 = w[0];
            // Everything below is in coordinates relative to the first wall vertex until Shift
            // moves it back.
            w = w.Select(p => p - o0).ToList();
            // Pitches are given in degrees and converted to rise per run.
            double t1 = Math.Tan(s.Pitch * Math.PI / 180), t2 = Math.Tan(s.Pitch2 * Math.PI / 180);
            bool mansard = s.Kind == RoofIn.K_MANSARD;
            double tSlope = mansard ? t2 : t1;
            r.ZWall = s.ZWall;
            // The eave sits below the wall top by slope times overhang, e.g. 30° (≈ 0.577) and 600
            // overhang put it 346 lower.
            r.ZEave = s.ZWall - tSlope * s.Over;
            var e = Offset(w, s.Over);
            // Explicit GableEdges are wall edge indices; without them AutoGables decides, and with
            // Gable off no edge is a gable.
            var gab = s.Gable ? (s.GableEdges != null ? Enumerable.Range(0, w.Count).Select(i => s.GableEdges.Contains(i)).ToList()
                                                       : AutoGables(w))
                              : w.Select(p => false).ToList();
            // A BayFront direction additionally marks short end walls of a projecting bay as
            // gables.
            if (s.BayFront.Len > 0.5 && !mansard) {
                int n = w.Count;
                var u = s.BayFront.Unit;     // hướng nóc
                Func<int, bool> tg = i => ((w[i] - w[(i + n - 1) % n]).Cross(w[(i + 1) % n] - w[i])) > 0;
                for (int i = 0; i < n; i++) {
                    var a = w[i]; var b = w[(i + 1) % n];
                    var e2 = (b - a).Unit; var n2 = new RP(e2.Y, -e2.X);
                    double len = a.Dist(b);
                    // Only edges whose outward normal lies within about 26° of the direction (dot
                    // >= 0.9) and whose length is 2400 to 8000.
                    if (n2.Dot(u) < 0.9 || len < 2400 || len > 8000) continue;   // chỉ đầu hồi
                    if (!(tg(i) && tg((i + 1) % n))) continue;
                    var ia = w[(i + n - 1) % n]; var ib = w[(i + 2) % n];
                    double la = ia.Dist(a), lb2 = b.Dist(ib);
                    // Both corners of the edge are convex, and a neighbouring side of at most 9000
                    // leads to a concave corner.
                    if ((la <= 9000 && !tg((i + n - 1) % n)) || (lb2 <= 9000 && !tg((i + 2) % n))) gab[i] = true;
                }
            }
            // Runs after gable detection, so a Mansard roof gets planes on every edge.
            if (mansard) { for (int i = 0; i < w.Count; i++) gab[i] = false; }   // mái Mansard: không có đầu hồi
            if (s.Kind == RoofIn.K_DON) {
                // Mái một phía: phía thấp theo s.ShedFall nếu có, mặc định hướng -Y. Cạnh có pháp tuyến
                // ngoài gần hướng đó nhất là hiên, các cạnh còn lại là tường hồi.
                RP fall;
                if (s.ShedFall.Len > Eps) fall = s.ShedFall.Unit;
                else fall = new RP(0, -1);
                int lowE = 0; double best2 = double.MinValue;
                for (int i = 0; i < w.Count; i++) {
                    var d2 = (w[(i + 1) % w.Count] - w[i]).Unit; var n2 = new RP(d2.Y, -d2.X);
                    // The tiny length term breaks ties between equally aligned edges in favour of
                    // the longer one.
                    double sc = n2.Dot(fall) + 1e-9 * w[i].Dist(w[(i + 1) % w.Count]);
                    if (sc > best2) { best2 = sc; lowE = i; }
                }
                // Only the low edge carries a slope, giving a single plane; all other edges become
                // gable walls.
                gab = w.Select((p, i) => i != lowE).ToList();
            }

            // mặt bằng: lồi → 1 khối; tách khối chữ nhật; không lồi → bao lồi + cảnh báo
            List<List<RP>> blocks;
            // The shape tests run on the eave outline; orthogonal eaves become overlapping maximal
            // rectangles.
            if (Orthogonal(e)) blocks = MaxRects(e);
            else if (Convex(e)) blocks = new List<List<RP>> { new List<RP>(e) };
            else {
                // Any other shape is roofed over its convex hull, and the note is set.
                blocks = new List<List<RP>> { Hull(e) };
                r.Note = "Đường bao lõm, có cạnh xiên: mái tạm phủ theo bao lồi — chia nhà thành các khối (chữ nhật / lồi) rồi vẽ mái từng khối.";
            }

            // ---- mỗi khối: mặt của nó ----
            var blockPlanes = new List<List<RoofPlane>>();
            foreach (var blk in blocks) {
                var planes = new List<RoofPlane>();
                for (int i = 0; i < blk.Count; i++) {
                    var a = blk[i]; var b = blk[(i + 1) % blk.Count];
                    // Block edges lying on a gable eave edge get no plane; edges matching no eave
                    // edge, such as inner sides of a rectangle, still get one.
                    int ei = EaveEdgeOf(e, a, b);
                    if (ei >= 0 && gab[ei]) continue;
                    if (mansard) {
                        planes.Add(PlaneOf(a, b, t2, r.ZEave));
                        // ks is the inward distance at which the steep lower plane has risen H2.
                        double ks = s.H2 / t2;
                        // e.g. H2 = 1000, t2 = 2, t1 = 0.5: ks = 500, the upper plane starts at
                        // ZEave + 750, and 500 inward both planes reach ZEave + 1000.
                        planes.Add(PlaneOf(a, b, t1, r.ZEave + s.H2 - t1 * ks));
                    } else planes.Add(PlaneOf(a, b, tSlope, r.ZEave));
                }
                blockPlanes.Add(planes);
            }
            r.Blocks = blocks; r.BlockPlanes = blockPlanes;

            // ---- GHÉP: trong khối, mỗi mặt giữ phần thấp hơn các mặt khác của khối;
            // rồi trừ phần nằm trong khối khác mà mặt của khối đó thấp hơn ----
            var pre = new List<Tuple<RoofPlane, List<RP>>>();
            for (int i = 0; i < blocks.Count; i++)
                for (int j = 0; j < blockPlanes[i].Count; j++) {
                    var pn = blockPlanes[i][j];
                    var own = new List<RP>(blocks[i]);
                    // Clipping to oth - pn >= 0 keeps where pn is not higher than each other
                    // plane, so within a block the roof is the lowest plane at each point.
                    for (int q = 0; q < blockPlanes[i].Count && own.Count >= 3; q++) {
                        if (q == j) continue;
                        var oth = blockPlanes[i][q];
                        // Among identical planes only the lowest index keeps a region, so the area
                        // is not counted twice.
                        if (oth.Same(pn)) {
                            if (q >= j) continue;
                            own.Clear(); break;
                        }
                        own = Clip(own, oth.A - pn.A, oth.B - pn.B, oth.C - pn.C);
                    }
                    if (own.Count < 3 || Math.Abs(Area(own)) <= 50) continue;
                    var parts = new List<List<RP>> { own };
                    for (int k = 0; k < blockPlanes.Count && parts.Count > 0; k++) {
                        if (k == i) continue;
                        // The eps margin settles ties: where planes of two blocks coincide, the
                        // lower-numbered block keeps the surface.
                        double eps = (k < i) ? -0.01 : 0.01;
                        // Inside block k, where every plane of k lies above pn, pn is below block
                        // k's roof, so that intersection is removed from pn's parts.
                        var halves = PolyHalves(blocks[k]);
                        foreach (var f in blockPlanes[k])
                            halves.Add(new Half(f.A - pn.A, f.B - pn.B, f.C - pn.C - eps));
                        var next = new List<List<RP>>();
                        foreach (var pp in parts) next.AddRange(Subtract(pp, halves));
                        parts = next;
                    }
                    foreach (var pp in parts) pre.Add(Tuple.Create(pn, pp));
                }
            // Parts from different blocks on the same plane are gathered into one face.
            foreach (var kv in pre) {
                var pn = kv.Item1;
                var f = r.Faces.FirstOrDefault(x => x.Pl.Same(pn));
                if (f == null) { f = new RoofFace { Id = r.Faces.Count, Pl = pn }; r.Faces.Add(f); }
                f.Parts.Add(kv.Item2);
            }
            // Small faces are dropped and the rest renumbered so Id always equals the list index,
            // which Lines relies on.
            r.Faces.RemoveAll(f => f.Area < 1000);
            for (int i = 0; i < r.Faces.Count; i++) r.Faces[i].Id = i;

            // đường nóc — chia tại MỌI điểm cắt với mặt bên cạnh, mỗi điểm chỉ một lần
            Lines(r, e, gab);

            // đầu hồi: đa giác từ chân tường lên mặt mái. Cạnh tường được chia tại các điểm cắt
            // với cạnh các mặt mái để đỉnh trên bám đúng mặt mái ở từng đoạn.
            for (int ei = 0; ei < w.Count; ei++) {
                if (!gab[ei]) continue;
                var A = w[ei]; var Bp = w[(ei + 1) % w.Count];
                // Wall-edge parameters where face edges cross it, so the top of the gable follows
                // each roof face in turn.
                var cuts = new List<double> { 0, 1 };
                foreach (var f in r.Faces) foreach (var sg in f.Edges) {
                        RP x;
                        if (!LineX(A, Bp, sg[0], sg[1], out x)) continue;
                        var ut = (x - A).Dot(Bp - A) / (Bp - A).Dot(Bp - A);
                        var vt = (x - sg[0]).Dot(sg[1] - sg[0]) / (sg[1] - sg[0]).Dot(sg[1] - sg[0]);
                        // A crossing counts only strictly inside the wall edge and within the face
                        // edge, with small tolerances.
                        if (ut > Eps && ut < 1 - Eps && vt >= -1e-6 && vt <= 1 + 1e-6) cuts.Add(ut);
                    }
                cuts = cuts.Distinct().OrderBy(v => v).ToList();
                var verts = new List<double[]>();
                foreach (double t in cuts) {
                    var P = A + (Bp - A) * t;
                    // Points where r.Z returns NaN are skipped.
                    var zz = r.Z(P);
                    if (!double.IsNaN(zz)) verts.Add(new double[] { P.X, P.Y, zz });
                }
                if (verts.Count < 2) continue;
                var gw = new RoofWall { A = A + o0, B = Bp + o0 };
                // The polygon runs along the base from A to B at wall height, then back over the
                // roof heights from B to A.
                gw.Pts.Add(new double[] { A.X, A.Y, r.ZWall });
                gw.Pts.Add(new double[] { Bp.X, Bp.Y, r.ZWall });
                for (int k = verts.Count - 1; k >= 0; k--) gw.Pts.Add(verts[k]);
                r.Gables.Add(gw);
            }
            // Only the gable polygons are discarded; the gable flags and the GABLE lines remain.
            if (s.NoWalls) r.Gables.Clear();

            // dịch toàn bộ về hệ toạ độ gốc
            Shift(r, o0);
            r.Wall = w.Select(p => p + o0).ToList();
            r.Eave = e.Select(p => p + o0).ToList();
            r.GableE = gab;
            // ZTop is the highest face vertex, or the eave height when no face survived.
            r.ZTop = r.Faces.Count == 0 ? r.ZEave : r.Faces.SelectMany(f => f.Parts.SelectMany(p => p)).Max(p => r.Z(p));
            return r;
        }
        /// <summary>Bao lồi (monotone chain).</summary>
        static List<RP> Hull(List<RP> p) {
            // Monotone chain: sorted by x then y, chains built with a strict left-turn test so
            // collinear points drop out; the result is counter-clockwise.
            var pts = p.OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
            if (pts.Count < 3) return pts;
            var lo = new List<RP>(); var hi = new List<RP>();
            RP q;
            for (int i = 0; i < pts.Count; i++) {
                q = pts[i];
                while (lo.Count >= 2 && ((lo[lo.Count - 1] - lo[lo.Count - 2]).Cross(q - lo[lo.Count - 1])) <= 0) lo.RemoveAt(lo.Count - 1);
                lo.Add(q);
            }
            for (int i = pts.Count - 1; i >= 0; i--) {
                q = pts[i];
                while (hi.Count >= 2 && ((hi[hi.Count - 1] - hi[hi.Count - 2]).Cross(q - hi[hi.Count - 1])) <= 0) hi.RemoveAt(hi.Count - 1);
                hi.Add(q);
            }
            // Each chain's last point is the other chain's first, so it is dropped before joining.
            lo.RemoveAt(lo.Count - 1); hi.RemoveAt(hi.Count - 1); lo.AddRange(hi);
            return lo;
        }

        /// <summary>Chỉ số cạnh của E chứa đoạn [a,b] (cùng đường thẳng, có phần chồng lên nhau);
        /// -1 nếu không có.</summary>
        static int EaveEdgeOf(List<RP> E, RP a, RP b) {
            // A block edge matches eave edge i when both ends lie within 0.5 of that edge's line
            // and its span overlaps the edge by more than 0.5.
            for (int i = 0; i < E.Count; i++) {
                var A = E[i]; var B = E[(i + 1) % E.Count];
                var u = (B - A).Unit;
                // hai đầu đoạn nằm trên đường thẳng mang cạnh này
                if (Math.Abs((a - A).Cross(u)) > 0.5 || Math.Abs((b - A).Cross(u)) > 0.5) continue;
                // và giao nhau với đoạn cạnh
                double pa = (a - A).Dot(u), pb = (b - A).Dot(u), L = A.Dist(B);
                if (Math.Min(pa, pb) >= L - 0.5 || Math.Max(pa, pb) <= 0.5) continue;
                return i;
            }
            return -1;
        }

        /// <summary>Đưa về hệ toạ độ ban đầu.</summary>
        static void Shift(RoofOut r, RP o) {
            foreach (var blk in r.Blocks) for (int i = 0; i < blk.Count; i++) blk[i] = blk[i] + o;
            // A local plane A·x + B·y + C keeps its heights at p + o when C drops by A·o.X +
            // B·o.Y.
            foreach (var bp in r.BlockPlanes) foreach (var f in bp) f.C -= f.A * o.X + f.B * o.Y;
            var seen = new HashSet<RoofPlane>();
            foreach (var f in r.Faces) {
                // Planes already adjusted through BlockPlanes are skipped, and the seen set stops
                // a plane shared by faces being adjusted twice.
                if (seen.Add(f.Pl) && !r.BlockPlanes.Any(l => l.Contains(f.Pl))) f.Pl.C -= f.Pl.A * o.X + f.Pl.B * o.Y;
                foreach (var p in f.Parts) for (int i = 0; i < p.Count; i++) p[i] = p[i] + o;
                foreach (var s in f.Edges) { s[0] = s[0] + o; s[1] = s[1] + o; }
            }
            foreach (var L in r.Lines) { L.A = L.A + o; L.B = L.B + o; }
            foreach (var gw in r.Gables) foreach (var v in gw.Pts) { v[0] += o.X; v[1] += o.Y; }
        }

        /// <summary>
        /// Returns the Id of the first face whose part contains p, boundary included, or -1.
        /// </summary>
        static int FaceAt(RoofOut r, RP p) {
            foreach (var f in r.Faces) foreach (var pt in f.Parts) if (Inside(pt, p, 0)) return f.Id;
            return -1;
        }

        // ---------- đường nóc: chia tại MỌI điểm cắt với mặt bên cạnh ----------
        /// <summary>Chia cạnh mỗi mặt tại đỉnh các mặt khác rồi phân loại theo mặt kề:
        /// hiên, hồi, bậc, gãy, nóc, sống, khe.</summary>
        static void Lines(RoofOut r, List<RP> E, List<bool> gab) {
            var pts = r.Faces.SelectMany(f => f.Parts.SelectMany(p => p)).ToList();
            var lines = new List<RoofLine>();
            foreach (var f in r.Faces) foreach (var pt in f.Parts) for (int i = 0; i < pt.Count; i++) {
                    var P = pt[i]; var Q = pt[(i + 1) % pt.Count]; var d = Q - P; double L = d.Len;
                    if (L < 1) continue;
                    var cuts = new List<double> { 0, 1 };
                    // Splits the edge at any face vertex within 0.5 of it and strictly between its
                    // ends.
                    foreach (var v in pts) { double t = (v - P).Dot(d) / (L * L); if (t > 1e-4 && t < 1 - 1e-4 && SegDist(v, P, Q) < 0.5) cuts.Add(t); }
                    cuts = cuts.Distinct().OrderBy(t => t).ToList();
                    // For counter-clockwise parts this points away from face f.
                    var nrm = d.Unit.Left * -1;          // pháp tuyến đơn vị hướng RA ngoài mặt f
                    for (int k = 0; k + 1 < cuts.Count; k++) {
                        var A = P + d * cuts[k]; var B = P + d * cuts[k + 1];
                        if (A.Dist(B) < 1) continue;
                        // The face found 3 units outside the midpoint is the neighbour; -1 means
                        // an open edge.
                        var mid = (A + B) * 0.5; int o = FaceAt(r, mid + nrm * 3);
                        // The same face on both sides is a seam between parts of one face, neither
                        // an edge nor a line.
                        if (o == f.Id) continue;
                        f.Edges.Add(new[] { A, B });
                        // Both faces record the edge, but the line is emitted only from the face
                        // with the smaller Id.
                        if (o >= 0 && o < f.Id) continue;
                        var L2 = new RoofLine { A = A, B = B, ZA = f.Pl.Z(A), ZB = f.Pl.Z(B), F1 = f.Id, F2 = o };
                        // An open edge within 1 of a gable eave edge is GABLE, otherwise EAVE.
                        if (o < 0) L2.Kind = OnGable(E, gab, mid) ? "GABLE" : "EAVE";
                        else {
                            var o2 = r.Faces[o].Pl; double dz = Math.Abs(o2.Z(mid) - f.Pl.Z(mid));
                            // A height difference over 5 at the midpoint is a STEP.
                            if (dz > 5) L2.Kind = "STEP";
                            else {
                                RP probe = mid - nrm * 50;      // 50 mm vào trong mặt của f
                                double h = o2.Z(probe) - f.Pl.Z(probe);
                                var dot = f.Fall.Dot(r.Faces[o].Fall);
                                var same = dot > 0.999999;
                                // h > 0 means the neighbour is higher inside f, so the faces meet
                                // at a crest: BREAK when both fall the same way, RIDGE when level,
                                // otherwise HIP; h <= 0 gives VALLEY.
                                L2.Kind = h > 0 ? (same ? "BREAK" : (Math.Abs(L2.ZA - L2.ZB) < 1 ? "RIDGE" : "HIP")) : "VALLEY";
                            }
                        }
                        lines.Add(L2);
                    }
                }
            // nối đoạn THẲNG HÀNG do cạnh mặt bằng hơi lệch tạo ra (phải cùng loại + cùng hai mặt)
            bool ch = true;
            // Joins two lines of the same kind and face pair that are parallel and share an end
            // within 0.5, restarting after each join.
            while (ch) {
                ch = false;
                for (int a = 0; a < lines.Count && !ch; a++) for (int b = a + 1; b < lines.Count && !ch; b++) {
                        var A = lines[a]; var B = lines[b];
                        if (A.Kind != B.Kind) continue;
                        if (Math.Min(A.F1, A.F2) != Math.Min(B.F1, B.F2) || Math.Max(A.F1, A.F2) != Math.Max(B.F1, B.F2)) continue;
                        var u = (A.B - A.A).Unit; var v = (B.B - B.A).Unit;
                        if (Math.Abs(u.Cross(v)) > Eps) continue;
                        RoofLine n = null;
                        // The joined line runs between the two ends that are not shared.
                        if (A.B.Dist(B.A) < 0.5) n = new RoofLine { A = A.A, ZA = A.ZA, B = B.B, ZB = B.ZB };
                        else if (B.B.Dist(A.A) < 0.5) n = new RoofLine { A = B.A, ZA = B.ZA, B = A.B, ZB = A.ZB };
                        else if (A.A.Dist(B.A) < 0.5) n = new RoofLine { A = A.B, ZA = A.ZB, B = B.B, ZB = B.ZB };
                        else if (A.B.Dist(B.B) < 0.5) n = new RoofLine { A = A.A, ZA = A.ZA, B = B.A, ZB = B.ZA };
                        if (n == null) continue;
                        n.Kind = A.Kind; n.F1 = A.F1; n.F2 = A.F2;
                        lines[a] = n; lines.RemoveAt(b); ch = true;
                    }
            }
            r.Lines = lines;
            // nối các cạnh mặt thẳng hàng, liền nhau
            foreach (var f in r.Faces) f.Edges = MergeSegs(f.Edges);
        }

        /// <summary>
        /// Works on copies and joins only head-to-tail parallel edges; two edges sharing only
        /// starts or only ends stay separate.
        /// </summary>
        static List<RP[]> MergeSegs(List<RP[]> s) {
            var r = s.Select(x => new[] { x[0], x[1] }).ToList();
            bool ch = true;
            while (ch) {
                ch = false;
                for (int i = 0; i < r.Count && !ch; i++) for (int j = i + 1; j < r.Count && !ch; j++) {
                        var a = r[i]; var b = r[j];
                        var u = (a[1] - a[0]).Unit; var v = (b[1] - b[0]).Unit;
                        if (Math.Abs(u.Cross(v)) > Eps) continue;
                        if (a[1].Dist(b[0]) < 0.5) { r[i] = new[] { a[0], b[1] }; r.RemoveAt(j); ch = true; }
                        else if (b[1].Dist(a[0]) < 0.5) { r[i] = new[] { b[0], a[1] }; r.RemoveAt(j); ch = true; }
                    }
            }
            return r;
        }

        /// <summary>
        /// True when m lies within 1 of any eave edge flagged as a gable.
        /// </summary>
        static bool OnGable(List<RP> E, List<bool> gab, RP m) {
            for (int i = 0; i < E.Count; i++) if (gab[i] && SegDist(m, E[i], E[(i + 1) % E.Count]) < 1) return true;
            return false;
        }

        // ---------- mặt cắt, mặt đứng ----------
        /// <summary>Mặt cắt theo đường thẳng <paramref name="p0"/> + t·<paramref name="dir"/>: mỗi phần
        /// mặt mái cho một đoạn [tmin, zmin, tmax, zmax, id mặt], xếp theo t.</summary>
        public static List<double[]> Section(RoofOut r, RP p0, RP dir) {
            // Each part yields the span from its first to its last crossing with the line, with
            // heights taken from the face plane.
            dir = dir.Unit;
            var segs = new List<double[]>();
            foreach (var f in r.Faces) foreach (var pt in f.Parts) {
                    double tmin = double.MaxValue, tmax = double.MinValue;
                    for (int i = 0; i < pt.Count; i++) {
                        RP g;
                        if (!LineX(p0, p0 + dir, pt[i], pt[(i + 1) % pt.Count], out g)) continue;
                        // The denominator floor avoids division by zero on a degenerate part edge.
                        var u = (g - pt[i]).Dot(pt[(i + 1) % pt.Count] - pt[i]) / System.Math.Max(1e-9, (pt[(i + 1) % pt.Count] - pt[i]).Dot(pt[(i + 1) % pt.Count] - pt[i]));
                        if (u < -1e-6 || u > 1 + 1e-6) continue;
                        var tt = (g - p0).Dot(dir);
                        tmin = Math.Min(tmin, tt); tmax = Math.Max(tmax, tt);
                    }
                    if (tmax - tmin < 1) continue;
                    var zE = p0 + dir * tmin; double zBa = f.Pl.Z(zE);
                    var zE2 = p0 + dir * tmax; double zBp = f.Pl.Z(zE2);
                    segs.Add(new double[] { tmin, zBa, tmax, zBp, f.Id });
                }
            // sắp thứ tự theo t
            return segs.OrderBy(s => s[0]).ToList();
        }

        /// <summary>
        /// Projects faces and gable walls onto a vertical plane viewed along dir: x is distance
        /// along the right-hand axis from o, y is height; dmin and dmax optionally limit depth
        /// along dir.
        /// </summary>
        public static List<RoofView> Elevation(RoofOut r, RP o, RP dir, double dmin = -1e18, double dmax = 1e18) {
            dir = dir.Unit; var right = new RP(dir.Y, -dir.X);
            double depth0 = dir.Dot(o);
            // The default bounds mean no limit, and clipping runs only when a bound is given.
            bool lim = dmin > -1e17 || dmax < 1e17;
            var res = new List<RoofView>();
            foreach (var f in r.Faces) {
                var v = new RoofView { Face = f };
                var flat = new List<RP>();
                foreach (var part in f.Parts) {
                    var P = part;
                    // Two half-plane clips keep dmin <= depth <= dmax.
                    if (lim) { P = Clip(P, dir.X, dir.Y, -depth0 - dmin); if (P.Count >= 3) P = Clip(P, -dir.X, -dir.Y, depth0 + dmax); }
                    if (P.Count < 3 || Math.Abs(Area(P)) < 100) continue;
                    flat.AddRange(P);
                    v.Polys.Add(P.Select(p => new[] { (p - o).Dot(right), f.Pl.Z(p) }).ToList());
                }
                if (flat.Count == 0) continue;
                foreach (var s in f.Edges) {
                    var A = s[0]; var B = s[1];
                    if (lim) {
                        double a = dir.Dot(A) - depth0, b = dir.Dot(B) - depth0; double t0 = 0, t1 = 1;
                        // Edges are cut to the same depth range; an edge at constant depth is kept
                        // whole or dropped.
                        if (Math.Abs(b - a) < 1e-9) { if (a < dmin - Eps || a > dmax + Eps) continue; }
                        else { double tA = (dmin - a) / (b - a), tB = (dmax - a) / (b - a); t0 = Math.Max(0, Math.Min(tA, tB)); t1 = Math.Min(1, Math.Max(tA, tB)); if (t1 - t0 < Eps) continue; var d = B - A; B = A + d * t1; A += d * t0; }
                    }
                    v.Edges.Add(new[] { new[] { (A - o).Dot(right), f.Pl.Z(A) }, new[] { (B - o).Dot(right), f.Pl.Z(B) } });
                }
                v.Depth = flat.Average(p => (p - o).Dot(dir));
                // Front is set when the plane rises along dir, A·dir.X + B·dir.Y > 0.
                v.Front = new RP(-f.Pl.A, -f.Pl.B).Dot(dir) < 0;
                // A face seen edge-on projects to almost no area, so it is kept only if a part
                // exceeds 100.
                if (v.Polys.Any(p => Math.Abs(Area(p.Select(q => new RP(q[0], q[1])).ToList())) > 100)) res.Add(v);
            }
            foreach (var gw in r.Gables) {
                double dpt = gw.Pts.Average(p => (new RP(p[0], p[1]) - o).Dot(dir));
                // Gable walls are filtered by mean depth, not clipped.
                if (dpt < dmin || dpt > dmax) continue;
                var v = new RoofView { Gable = gw };
                var pl = gw.Pts.Select(p => new[] { (new RP(p[0], p[1]) - o).Dot(right), p[2] }).ToList();
                if (Math.Abs(Area(pl.Select(q => new RP(q[0], q[1])).ToList())) < 100) continue;
                v.Polys.Add(pl);
                for (int k = 0; k < pl.Count; k++) v.Edges.Add(new[] { pl[k], pl[(k + 1) % pl.Count] });
                v.Depth = dpt; v.Front = true;
                res.Add(v);
            }
            // Farthest first, so drawing in order lets nearer views cover farther ones.
            return res.OrderByDescending(v => v.Depth).ToList();
        }
    }

}
