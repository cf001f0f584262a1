/*
 * Turns a tank parameter set into a drawing of either a septic tank (Kind 0, with two or three
 * chambers) or an underground water tank. Build sizes the chambers from the flow or takes them as
 * entered, then lays out walls, manholes, sumps and pipe runs as axis-aligned 3D boxes. One lambda
 * cuts those boxes into sections A-A and B-B, and a plan view is built alongside. Each view
 * collects entities, hatch groups, dimensions, level marks and leader notes in its own
 * coordinates. Settle moves dimension text away from clashes, Build lines the views up left to
 * right, and Placed and Preview map everything to sheet coordinates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia {
    // =====================================================================
    //  TankGen — lõi dùng chung: sinh kích thước, bản vẽ tách lớp, xem trước
    // =====================================================================
    public static class TankGen {
        // ---------------- TRÌNH SINH ----------------
        static double[] V(double x, double y) { return new[] { x, y }; }
        /// <summary>
        /// Corners run (x0,y0), (x1,y0), (x1,y1), (x0,y1), so for x0&lt;x1 and y0&lt;y1 the loop is
        /// counter-clockwise with y up; it is used as a closed polygon for outlines and hatch
        /// areas.
        /// </summary>
        static List<double[]> Rc(double x0, double y0, double x1, double y1) {
            return new List<double[]> { V(x0, y0), V(x1, y0), V(x1, y1), V(x0, y1) };
        }
        /// <summary>
        /// A value within 0.05 of a whole number prints as that integer, otherwise with one
        /// decimal: 1200.03 gives "1200" and 1200.4 gives "1200.4".
        /// </summary>
        static string F0(double v) { return Math.Abs(v - Math.Round(v)) < 0.05 ? Math.Round(v).ToString("0", CultureInfo.InvariantCulture) : v.ToString("0.#", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Invariant culture keeps the decimal point as '.' whatever the machine locale, here and
        /// in the other formatters.
        /// </summary>
        static string F2(double v) { return v.ToString("0.00", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Converts a level in mm to metres with three decimals and an explicit plus sign; anything
        /// within half a millimetre of zero prints "±0.000". For example, -1850 gives "-1.850" and
        /// 300 gives "+0.300".
        /// </summary>
        static string Lv(double mm) { double m = mm / 1000; return Math.Abs(m) < 0.0005 ? "±0.000" : (m > 0 ? "+" : "") + m.ToString("0.000", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Rounds up to the next multiple of 50; the 1e-9 keeps an exact multiple from being bumped
        /// a step, so 1200 stays 1200 while 1201 becomes 1250.
        /// </summary>
        static double Up50(double v) { return Math.Ceiling(v / 50 - 1e-9) * 50; }

        /// <summary>
        /// Rectangles here are [x0,y0,x1,y1]. Every hole is subtracted from every current piece in
        /// turn, so the result is a list of non-overlapping rectangles covering the piece minus all
        /// holes. For example, [0,0,100,100] minus [40,40,60,60] gives a left strip [0,0,40,100], a
        /// right strip [60,0,100,100], a bottom [40,0,60,40] and a top [40,60,60,100].
        /// </summary>
        static List<double[]> Sub(double[] r, IEnumerable<double[]> holes) {
            var pieces = new List<double[]> { r };
            foreach (var h in holes) {
                var next = new List<double[]>();
                foreach (var p in pieces) {
                    // A hole that only touches a piece, or misses it, leaves that piece whole,
                    // because the tests use <= and >=.
                    if (h[2] <= p[0] || h[0] >= p[2] || h[3] <= p[1] || h[1] >= p[3]) { next.Add(p); continue; }
                    // The left and right strips take the piece's full height; the top and bottom
                    // strips below are limited to the x overlap, so the four parts never overlap.
                    if (h[0] > p[0]) next.Add(new[] { p[0], p[1], h[0], p[3] });
                    if (h[2] < p[2]) next.Add(new[] { h[2], p[1], p[2], p[3] });
                    double xa = Math.Max(p[0], h[0]), xb = Math.Min(p[2], h[2]);
                    if (h[1] > p[1]) next.Add(new[] { xa, p[1], xb, h[1] });
                    if (h[3] < p[3]) next.Add(new[] { xa, h[3], xb, p[3] });
                }
                // Slivers 0.5 or less wide or high are dropped after each hole, so near-coincident
                // edges do not leave hairline pieces.
                pieces = next.Where(a => (a[2] - a[0]) > 0.5 && (a[3] - a[1]) > 0.5).ToList();
            }
            return pieces;
        }

        /// <summary>
        /// Draws the outline of the union of rectangles [x0,y0,x1,y1]. Each rectangle's four edges
        /// are clipped against the interior of every other rectangle, and the surviving pieces
        /// become lines on layer ly. Pipe bends and tees therefore show as one outline instead of
        /// overlapping boxes.
        /// </summary>
        static void Union(TankView v, List<double[]> rs, string ly) {
            for (int k = 0; k < rs.Count; k++) {
                double[] R = rs[k];
                foreach (var edge in new[] {
                    new[]{R[0],R[1],R[2],R[1]}, new[]{R[2],R[1],R[2],R[3]},
                    new[]{R[2],R[3],R[0],R[3]}, new[]{R[0],R[3],R[0],R[1]}}) {
                    var parts = new List<double[]> { edge };
                    for (int j = 0; j < rs.Count; j++) {
                        if (j == k) continue;
                        double[] o = rs[j];
                        var next = new List<double[]>();
                        foreach (var s in parts) {
                            // An edge is treated as horizontal when both y values agree within
                            // 1e-6. sPos is its fixed coordinate and lo..hi its extent; the other
                            // rectangle's span across the edge and its extent along it are read
                            // from the matching axes.
                            bool horz = Math.Abs(s[1] - s[3]) < 1e-6;
                            double sPos = horz ? s[1] : s[0];
                            double lo = horz ? Math.Min(s[0], s[2]) : Math.Min(s[1], s[3]);
                            double hi = horz ? Math.Max(s[0], s[2]) : Math.Max(s[1], s[3]);
                            double oPerpA = horz ? o[0] : o[1], oPerpB = horz ? o[2] : o[3];
                            double oPos = horz ? o[1] : o[0], oPosE = horz ? o[3] : o[2];
                            // The edge piece is kept whole when it lies on or outside the other
                            // rectangle's boundary (1e-6 tolerance) or does not overlap it along
                            // its length. As a result, edges of rectangles that only abut are both
                            // drawn.
                            if (sPos <= oPos + 1e-6 || sPos >= oPosE - 1e-6 || oPerpB <= lo || oPerpA >= hi) {
                                next.Add(s); continue;
                            }
                            // Only the parts of the edge before oPerpA and after oPerpB survive;
                            // the middle lies inside the other rectangle.
                            if (oPerpA > lo) next.Add(horz ? new[]{lo,sPos,oPerpA,sPos} : new[]{sPos,lo,sPos,oPerpA});
                            if (oPerpB < hi) next.Add(horz ? new[]{oPerpB,sPos,hi,sPos} : new[]{sPos,oPerpB,sPos,hi});
                        }
                        parts = next;
                    }
                    // Pieces whose x plus y extent is 0.5 or less are not emitted.
                    foreach (var p in parts)
                        if (Math.Abs(p[0] - p[2]) + Math.Abs(p[1] - p[3]) > 0.5)
                            v.Es.Add(new E { T = 'L', X1 = p[0], Y1 = p[1], X2 = p[2], Y2 = p[3], Ly = ly });
                }
            }
        }

        /// <summary>
        /// Each rectangle becomes a closed outline on layer CUT. Unless mat is the integer 0, all
        /// the outlines go into one hatch group with material mat, which may be an int code or a
        /// pattern name string. The same list objects are shared between Es and Hat.
        /// </summary>
        static void Cut(TankView v, IEnumerable<double[]> rects, object mat) {
            var polys = new List<List<double[]>>();
            foreach (var r in rects) {
                var poly = Rc(r[0], r[1], r[2], r[3]);
                v.Es.Add(new E { T = 'P', Pts = poly, Cl = true, Ly = "CUT" });
                polys.Add(poly);
            }
            // An empty rectangle list adds no hatch group.
            if (polys.Count > 0 && !(mat is int && (int)mat == 0))
                v.Hat.Add(Tuple.Create(mat, polys));
        }
        /// <summary>
        /// Polygon version of Cut, used for the notched slab outlines when sumps are present.
        /// </summary>
        static void CutPoly(TankView v, List<double[]> pts, object mat) {
            v.Es.Add(new E { T = 'P', Pts = pts, Cl = true, Ly = "CUT" });
            if (!(mat is int && (int)mat == 0))
                v.Hat.Add(Tuple.Create(mat, new List<List<double[]>> { pts }));
        }
        /// <summary>
        /// Text height h is in sheet units; Settle and LocalBox divide it by k to get its size in
        /// the view.
        /// </summary>
        static void Txt(TankView v, double x, double y, string s, double h, char ha = 'c', char va = 'm', string ly = "TXT") {
            v.Es.Add(new E { T = 'T', X1 = x, Y1 = y, S = s, H = h, Ha = ha, Va = va, Ly = ly });
        }
        static void Ln(TankView v, double x1, double y1, double x2, double y2, string ly = "VIS") {
            v.Es.Add(new E { T = 'L', X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Ly = ly });
        }
        /// <summary>
        /// A dimension with no candidate text positions; Settle later sets its direction and, from
        /// the measured length, its text width.
        /// </summary>
        static void Dim(TankView v, double[] a, double[] b, double[] l) {
            v.Dims.Add(new StairDim { A = a, B = b, L = l, Txt = "" });
        }

        // Chuỗi kích thước dọc 1 trục; trả về khoảng dời thêm khi chữ phải ra hàng ngoài
        static double Chain(TankView v, IList<double> pts, double fixedC, double line,
                            bool hor, double S, double k, double P) {
            // pts are positions along the measured axis, fixedC is the coordinate of the measured
            // feature across that axis, and line is where the dimension line sits. dir is the sign
            // of line minus fixedC, pointing away from the object (or -1 if they coincide). e puts
            // the inner text row above the line for horizontal chains and on the lower-coordinate
            // side for vertical ones.
            double extra = 0, dir = -Math.Sign(fixedC - line);
            if (dir == 0) dir = -1;
            // All spacings scale with P, the view size of one sheet unit: h is text height, g the
            // text gap, minG the extra clearance, and second the offset to the outer row. For
            // example, with P=50 these are 125, 40, 45 and 100.
            double h = 2.5 * P, g = 0.8 * P, minG = 0.9 * P, second = 2 * P, e = hor ? 1 : -1;

            var segs = new List<double[]>();
            // Steps shorter than 0.5 are skipped, so repeated points in pts produce no zero-length
            // dimension.
            for (int i = 0; i + 1 < pts.Count; i++)
                if (Math.Abs(pts[i + 1] - pts[i]) >= 0.5)
                    segs.Add(new[] { Math.Min(pts[i], pts[i + 1]), Math.Max(pts[i], pts[i + 1]) });
            // Sorting by start puts first and last in position order, which the end-segment cases
            // below rely on.
            segs = segs.OrderBy(q => q[0]).ToList();

            // tw is the text width DimFit.W gives for the formatted length at height h. fits asks
            // whether the segment holds that text plus a gap g on both sides.
            Func<double[], double> tw = q => DimFit.W(F0(q[1] - q[0]), h);
            Func<double[], bool> fits = q => q[1] - q[0] >= tw(q) + 2 * g;

            // Each segment becomes a separate StairDim whose candidate text points go into Alt in
            // order of preference; Settle later scores them and may pick a later one.
            for (int si = 0; si < segs.Count; si++) {
                double sMin = segs[si][0], sMax = segs[si][1];
                double s = (sMin + sMax) / 2, w = tw(segs[si]), len = sMax - sMin;
                var d = new StairDim {
                    A = hor ? V(sMin, fixedC) : V(fixedC, sMin),
                    B = hor ? V(sMax, fixedC) : V(fixedC, sMax),
                    L = hor ? V(s, line) : V(line, s), Txt = ""
                };
                // Candidate rows: y1 sits just beside the line, y2 one extra clearance further out
                // on the same side, and y0 an outer row on the far side of the line away from the
                // object. xl and xr put the text beyond the segment's left or right end.
                double y1 = line + e * (g + h / 2);
                double y2 = line + e * (g + minG + h / 2);
                double y0 = line + dir * (second + g + h / 2);
                double xl = sMin - g - minG - w / 2;
                double xr = sMax + g + minG + w / 2;

                var alts = new List<double[]>();
                bool skipStub = false;
                // Worked case with P=50 and a 1000 long segment whose text width is 300: fits
                // holds because 1000 >= 380, and 1000 >= 1.05*300+80+90 = 485. So y1 is chosen and
                // skipStub set, which leaves T null for the normal centred placement. A segment
                // between 380 and 485 long would take the y2 row first.
                if (fits(segs[si])) {
                    if (len < 1.05 * w + 2 * g + 2 * minG) alts.Add(V(s, y2));
                    else { alts.Add(V(s, y1)); skipStub = true; }
                    alts.Add(V(s, y0));
                } else if (len >= w + 0.4 * g) { alts.Add(V(s, y2)); alts.Add(V(s, y0)); }
                else if (si == 0) { alts.Add(V(xl, y1)); alts.Add(V(s, y0)); }
                else if (si == segs.Count - 1) { alts.Add(V(xr, y1)); alts.Add(V(s, y0)); }
                else {
                    // For an inner segment that is too short, the text may sit on a neighbour, but
                    // only if half of that neighbour's free length (its length minus its own text)
                    // can take this text plus gaps. The longer open neighbour is preferred.
                    var nx = segs[si + 1]; var pr = segs[si - 1];
                    bool rOpen = (nx[1] - nx[0] - tw(nx)) / 2 >= w + 2 * g + minG;
                    bool lOpen = (pr[1] - pr[0] - tw(pr)) / 2 >= w + 2 * g + minG;
                    if (rOpen && (!lOpen || nx[1] - nx[0] >= pr[1] - pr[0])) alts.Add(V(xr, y1));
                    if (lOpen) alts.Add(V(xl, y1));
                    // When both neighbours are open but the left one was added first, the right
                    // one is appended as a second choice.
                    if (rOpen && lOpen && alts.Count == 1) alts.Add(V(xr, y1));
                    alts.Add(V(s, y0));
                }
                // Segments that do not fit get extra fallbacks: outer-row spots just past either
                // end and, for the first or last segment, a side spot on the opposite end.
                if (alts.Count > 0 && !skipStub && !fits(segs[si])) {
                    double xo = sMin - g - w / 2, xe = sMax + g + w / 2;
                    // xe is offered when the segment is not the first or is the only one; xo is
                    // offered when it is not the last or is the only one.
                    if (si == segs.Count - 1 || si > 0) alts.Add(V(xe, y0));
                    if (si == 0 || si < segs.Count - 1) alts.Add(V(xo, y0));
                    if (si == 0) alts.Add(V(xr, y1));
                    if (si == segs.Count - 1) alts.Add(V(xl, y1));
                }
                if (alts.Count > 0) {
                    // Once any segment's first choice is the outer row, the result is 5P. The
                    // caller adds this to the gap before the overall dimension so that the two
                    // rows of text do not collide.
                    if (alts[0][1] == y0) extra = 5 * P;
                    // Candidates are worked out as (along, across) and swapped to (x,y) for
                    // vertical chains. When skipStub is set, T stays null so Settle sees the
                    // default placement.
                    d.Alt = alts.Select(q => hor ? V(q[0], q[1]) : V(q[1], q[0])).ToList();
                    d.T = skipStub ? null : d.Alt[0];
                }
                d.Hor = hor; d.W = w;
                v.Dims.Add(d);
            }
            return extra;
        }

        // ---------------- BỐ TRÍ HẠNG MỤC ----------------
        static double[] Bx(double x0, double x1, double y0, double y1, double z0, double z1) {
            // 3D boxes are [xmin,xmax,ymin,ymax,zmin,zmax], normalised whatever order the ends are
            // given in. This is a different order from the 2D [x0,y0,x1,y1] rectangles above.
            return new[] { Math.Min(x0, x1), Math.Max(x0, x1), Math.Min(y0, y1), Math.Max(y0, y1), Math.Min(z0, z1), Math.Max(z0, z1) };
        }
        /// <summary>
        /// PX, PY and PZ model a pipe run along x, y or z as a square box of side d centred on the
        /// other two coordinates.
        /// </summary>
        static double[] PX(double x0, double x1, double y, double z, double d) { return Bx(x0, x1, y - d / 2, y + d / 2, z - d / 2, z + d / 2); }
        static double[] PY(double y0, double y1, double x, double z, double d) { return Bx(x - d / 2, x + d / 2, y0, y1, z - d / 2, z + d / 2); }
        static double[] PZ(double z0, double z1, double x, double y, double d) { return Bx(x - d / 2, x + d / 2, y - d / 2, y + d / 2, z0, z1); }
        /// <summary>
        /// Returns the axis of the longest extent, with ties going to x and then y. For example, a
        /// PZ run 110 wide and 1000 tall returns 'z'. Sections use this to draw a run as a
        /// rectangle or, when it is normal to the cut, as a circle.
        /// </summary>
        static char Axis(double[] b) {
            double a = b[1] - b[0], bb = b[3] - b[2], c = b[5] - b[4];
            return (a >= bb && a >= c) ? 'x' : (bb >= c ? 'y' : 'z');
        }

        // ---------------- SINH BẢN VẼ ----------------
        public static TankOut Build(TankP p0, double S) {
            // Output collects the info and warning lines, the chamber lengths Ls, the views and
            // the sheet box; the order of the steps below matters because later steps read o.Ls,
            // p0.B and the chamber list built earlier.
            var o = new TankOut();
            // p0 is replaced by the checked parameter set; any adjustments reported into warn are
            // merged into one warning line.
            var warn = new List<string>(); p0 = p0.Checked(warn);
            if (warn.Count > 0) o.Warn.Add("Đã chỉnh thông số ngoài khoảng: " + string.Join("; ", warn) + ".");
            bool septic = p0.Kind == 0; int cham = p0.Cham;
            // Side layout: a three-chamber septic tank with Layout 1 puts the second and third
            // chambers next to each other across the width, both behind the first chamber.
            bool septSide = septic && cham == 3 && p0.Layout == 1;
            // k is the view scale (S over the drawing scale, at least 0.05) and P=S/k is the view
            // length of one sheet unit. For example, S=100 and Scale=50 give k=2 and P=50.
            double k = Math.Max(0.05, S / p0.Scale); o.K = k; o.S = S;
            double txtH = p0.TxtH * S, th = 0.85 * txtH, P = S / k;
            // Chamber length ratios: 2:1:1 for three septic chambers, 2:1 for two, and a single
            // chamber for the water tank.
            double[] frac = septic ? (cham == 3 ? new[] { 2.0, 1.0, 1.0 } : new[] { 2.0, 1.0 }) : new[] { 1.0 };
            // The shortest chamber allowed is 600 (septic) or 800, raised to manhole size plus 200
            // when that is larger.
            double lmin = Math.Max(septic ? 600 : 800, p0.Mh + 200);
            if (p0.Auto) {
                if (septic) {
                    // Volume is the liquid part (daily flow times retention days) plus the sludge
                    // part. For example, 5 people at Q=100 with Days=1 give wn=0.5, and Months=12
                    // gives wc=0.5*5*360*5*0.7*1.2/10000=0.378, so W is 0.878 m³ before the Vmin
                    // floor.
                    double h1 = p0.Q * p0.People / 1000, wn = p0.Days * h1, days = p0.Months * 30;
                    double wc = 0.5 * p0.People * days * 5 * 0.7 * 1.2 / 10000;
                    double v = wn + wc; o.V = Math.Max(v, p0.Vmin);
                    o.Info.Add("Dung tích tính toán W = Wn + Wc = " + F2(wn) + " + " + F2(wc) + " = " + F2(v) +
                               " m³ (" + p0.People + " người, " + F0(p0.Q) + " l/người.ngđ, lưu " + F0(p0.Days) +
                               " ngày, hút cặn " + F0(p0.Months) + " tháng/lần)" + (v < p0.Vmin ? " → lấy tối thiểu " + F2(p0.Vmin) + " m³" : ""));
                } else {
                    // Water volume in m³ is Q·People·Days/1000, with Vmin as a floor.
                    double v = p0.Q * p0.People * p0.Days / 1000; o.V = Math.Max(v, p0.Vmin);
                    o.Info.Add("Dung tích nước V = q·N·t = " + F0(p0.Q) + " × " + p0.People + " × " + F0(p0.Days) +
                               " / 1000 = " + F2(v) + " m³" + (v < p0.Vmin ? " → lấy tối thiểu " + F2(p0.Vmin) + " m³" : ""));
                }
                // Plan area in mm² needed to hold V m³ at water depth Hn mm; for example, 2 m³ at
                // 1000 mm needs 2e6 mm².
                double A0 = o.V * 1e9 / p0.Hn;
                if (septSide) {
                    // b1 is the width needed for two side-chamber manholes (each capped at 600
                    // plus 100 each side) and the partition. The width is the largest of 750, b1
                    // and the square-plan width capped at B, so it can exceed the entered B; an
                    // info line reports that.
                    double b1 = Up50(2 * (Math.Min(p0.Mh, 600) + 100) + p0.Tp);
                    double Bw = Math.Max(Math.Max(750, b1), Math.Min(p0.B, Up50(Math.Sqrt(A0))));
                    if (Bw > p0.B + 1) o.Info.Add("Rộng lòng lấy " + F0(Bw) + " để đặt ngăn lắng, ngăn lọc song song có nắp thăm.");
                    p0.B = Bw;
                    // The first chamber takes 2/3 of the area across the full width. Each side
                    // chamber takes 1/6 across its half width hw, and both use the same length wz.
                    double hw = (p0.B - p0.Tp) / 2, wz = Math.Max(lmin, Up50(A0 / 6 / hw));
                    o.Ls.Add(Math.Max(lmin, Up50(A0 * 2 / 3 / p0.B)));
                    o.Ls.Add(wz); o.Ls.Add(wz);
                } else {
                    // The width is capped at the entered B, with the square-plan width at least
                    // 750. The area is then split into lengths by frac. For example, A0=2e6 with
                    // B=2000 gives sqrt 1414 rounded up to 1450, so B becomes 1450 and A=1379. A
                    // single water chamber is then 1400, raised to lmin if needed.
                    p0.B = Math.Min(p0.B, Math.Max(750, Up50(Math.Sqrt(A0))));
                    double A = A0 / p0.B, sum = frac.Sum();
                    foreach (double f in frac) o.Ls.Add(Math.Max(lmin, Up50(A * f / sum)));
                }
            } else if (septSide) {
                // Entered side layout: L2 serves both parallel chambers. V=0 marks "no computed
                // volume", which later drops the volume line from the notes.
                o.Ls.Add(p0.L1); o.Ls.Add(p0.L2); o.Ls.Add(p0.L2); o.V = 0;
            } else {
                // The entered lengths are taken up to the chamber count; the chamber loop below
                // reads o.Ls[i] for every i below cham.
                o.Ls.Add(p0.L1);
                if (cham >= 2) o.Ls.Add(p0.L2);
                if (cham >= 3) o.Ls.Add(p0.L3);
                o.V = 0;
            }

            // ---- Tổng hợp ----
            double Tw = p0.Tw, Tp = p0.Tp, B = p0.B;
            // x is the inner width of each side chamber, half of B after the partition.
            double x = (B - Tp) / 2;
            // In the side layout only the first chamber, one partition and one side-chamber length
            // add to the inner length, since the other side chamber runs alongside.
            double Li = septSide ? (o.Ls[0] + Tp + o.Ls[1]) : (o.Ls.Sum() + (cham - 1) * Tp);
            double Lo = Li + 2 * Tw, Bo = B + 2 * Tw, Hi = p0.Hn + p0.Fb;
            // The real volume uses width x for each of the two side chambers; Hn/1e9 turns mm³
            // into m³.
            o.Vreal = (septSide ? (o.Ls[0] * B + 2 * o.Ls[1] * x) : (o.Ls.Sum() * B)) * p0.Hn / 1e9;
            o.Li = Li; o.B = B; o.Hi = Hi; o.Side = septSide;
            o.Info.Add("Lòng bể " + F0(Li) + " x " + F0(B) + ", sâu nước " + F0(p0.Hn) +
                 (septSide ? " (ngăn chứa " + F0(o.Ls[0]) + " x " + F0(B) + "; ngăn lắng, ngăn lọc " + F0(o.Ls[1]) + " x " + F0(x) + " song song)"
                           : " (" + string.Join(" + ", o.Ls.Select(F0)) + ")") +
                 " → dung tích nước " + F2(o.Vreal) + " m³; ngoài " + F0(Lo) + " x " + F0(Bo));
            // These warnings only report; none of them changes the layout.
            if (septic && p0.Hn < 1200) o.Warn.Add("Chiều sâu lớp nước bể phốt " + F0(p0.Hn) + " mm nhỏ (nên ≥ 1200–1300).");
            if (B < 750) o.Warn.Add("Rộng lòng " + F0(B) + " mm hẹp (nên ≥ 750 để thi công, hút cặn).");
            if (!p0.Auto && o.Ls.Any(_l => _l < lmin)) o.Warn.Add("Ngăn dài < " + F0(lmin) + " mm khó thi công / vệ sinh.");

            // toạ độ đứng
            double zC = p0.Zc, zCbt = zC - p0.Tc, zB = zCbt - Hi, zL = zB - p0.Tb, zLL = zL - p0.Tl;
            // Levels from the top down: cover top zC, cover underside, floor top zB, slab
            // underside zL and lean-concrete underside zLL, with the water level Hn above the
            // floor. For example, Zc=0, Tc=100, Hn=1200, Fb=300, Tb=200 and Tl=100 give -100,
            // -1600, -1800, -1900 and a water level of -400.
            double zw = zB + p0.Hn;

            // toạ độ ngăn + tường
            var chs = new List<Ch>();
            // Plan walls are [x0,x1,y0,y1]: the end walls take the full outer width and the long
            // walls fit between them. Partitions are appended below.
            var walls = new List<double[]> { new[] { 0, Tw, 0, Bo }, new[] { Lo - Tw, Lo, 0, Bo },
                              new[] { Tw, Lo - Tw, 0, Tw }, new[] { Tw, Lo - Tw, Bo - Tw, Bo } };
            string titleChamber = septic ? "BỂ PHỐT" : "BỂ NƯỚC NGẦM";
            // Side layout: a cross partition follows the first chamber, and a longitudinal
            // partition splits the rest into two strips of width x.
            if (septSide) {
                double l1 = o.Ls[0], xm = Tw + l1 + Tp, xr = Lo - Tw;
                chs.Add(new Ch { X0 = Tw, X1 = Tw + l1, Y0 = Tw, Y1 = Bo - Tw, Name = "NGĂN CHỨA" });
                chs.Add(new Ch { X0 = xm, X1 = xr, Y0 = Tw, Y1 = Tw + x, Name = "NGĂN LẮNG" });
                chs.Add(new Ch { X0 = xm, X1 = xr, Y0 = Tw + x + Tp, Y1 = Bo - Tw, Name = "NGĂN LỌC", Filt = p0.Filter });
                walls.Add(new[] { Tw + l1, xm, Tw, Bo - Tw });
                walls.Add(new[] { xm, xr, Tw + x, Tw + x + Tp });
            } else {
                string[] names = !septic ? new[] { "BỂ NƯỚC" } :
                    cham == 3 ? new[] { "NGĂN CHỨA", "NGĂN LẮNG", "NGĂN LỌC" } : new[] { "NGĂN CHỨA", "NGĂN LẮNG" };
                // Chambers are laid out from the inner face of the left wall, with one partition
                // of thickness Tp between neighbours and none after the last.
                double xx = Tw;
                for (int i = 0; i < cham; i++) {
                    chs.Add(new Ch { X0 = xx, X1 = xx + o.Ls[i], Y0 = Tw, Y1 = Bo - Tw, Name = names[i], Filt = septic && cham == 3 && i == 2 && p0.Filter });
                    if (i + 1 < cham) walls.Add(new[] { xx + o.Ls[i], xx + o.Ls[i] + Tp, Tw, Bo - Tw });
                    xx += o.Ls[i] + Tp;
                }
            }
            foreach (Ch c in chs) {
                // The manhole side is the entered size, reduced so that 50 is left each side in a
                // small chamber. For example, an 800 by 1450 chamber with Mh=600 keeps 600,
                // because 800-100=700.
                double mn = Math.Min(p0.Mh, Math.Min(c.X1 - c.X0, c.Y1 - c.Y0) - 100);
                // Septic manholes are centred in their chamber; water-tank manholes start 100 from
                // the chamber's left face so that the ladder and suction pipe have room.
                double my = (c.Y0 + c.Y1) / 2, mx = septic ? (c.X0 + c.X1) / 2 : (c.X0 + 100 + mn / 2);
                c.M = new[] { mx - mn / 2, mx + mn / 2, my - mn / 2, my + mn / 2 };
            }
            if (septic && chs.Any(c => Math.Min(c.X1 - c.X0, c.Y1 - c.Y0) < p0.Mh + 100)) o.Warn.Add("Có ngăn nhỏ hơn nắp thăm + 100: nắp thăm của ngăn đó được thu nhỏ.");

            // These material codes are only passed on to the hatch groups; Cut treats the code 0
            // as "no hatch".
            object wallMat = p0.WallMat == 0 ? (object)1 : 3;
            double din = p0.Din, dout = p0.Dout, dvent = p0.Dvent, dtr = 60;
            var sumps = new List<double[]>();
            // Water tank: each chamber gets a square sump centred under its manhole, with a side
            // equal to the smaller of 400 and the manhole side.
            if (!septic) foreach (Ch c in chs) { double hx = (c.M[0] + c.M[1]) / 2, hy = (c.M[2] + c.M[3]) / 2, hs = Math.Min(400, Math.Min(c.M[1] - c.M[0], c.M[3] - c.M[2])) / 2; sumps.Add(new[] { hx - hs, hx + hs, hy - hs, hy + hs }); }
            var pg = new List<Pg>();
            var sy = new List<Sy>();
            // Later code reads chs[0] and, in the side layout, chs[1] and chs[2], so at least
            // those chambers must exist by now.
            Ch c0 = chs[0];
            // ypipe is where the pipes run and where section A-A is cut: mid-width, or the middle
            // of the strip of the second chamber in the side layout.
            double ypipe = septSide ? (chs[1].Y0 + chs[1].Y1) / 2 : Bo / 2;
            // The vent goes 200 to the right of the first manhole if it then stays 100 inside the
            // chamber, otherwise 200 to the left of it.
            double vx = c0.M[1] + 200 + dvent / 2 <= c0.X1 - 100 ? c0.M[1] + 200 : c0.M[0] - 200; // vị trí ống thông hơi
            if (septic) {
                // Septic inlet: it enters from 800 outside the left face, 150 above the water,
                // then turns down as a tee whose leg reaches 0.4 Hn below the water. Exit 0 puts
                // the label on the first, horizontal box.
                double zNP = zw + 150 + din / 2, x1 = Tw + 200, xz = zw - 0.35 * p0.Hn, zOut = zw + dout / 2;
                Pg pIn = new Pg { Label = "ỐNG VÀO PVC Ø" + F0(din), Exit = 0 };
                pIn.Bx.Add(PX(-800, x1 + din / 2, ypipe, zNP, din));
                pIn.Bx.Add(PZ(zw - 0.4 * p0.Hn, zNP + 250, x1, ypipe, din));
                pg.Add(pIn);
                // Transfer pipes join chamber i to chamber i+1. In the side layout only the first
                // joint is made here; the joint between the two side chambers crosses in y below.
                for (int i = 0; i + 1 < chs.Count && (!septSide || i == 0); i++) {
                    // Each transfer drops 200 inside the upstream chamber to 0.35 Hn below the
                    // water, crosses the partition at that depth and ends 200 into the next
                    // chamber. Exit -1 leaves it unlabelled.
                    double xe = chs[i].X1, x2 = chs[i + 1].X0 + 200;
                    Pg pa = new Pg { Exit = -1 };
                    pa.Bx.Add(PZ(xz - 300, zw + 200, xe - 200, ypipe, din));
                    pa.Bx.Add(PX(xe - 200 - din / 2, x2, ypipe, xz, din));
                    // When the next chamber is a filter, an extra leg carries the flow down to 150
                    // above the floor, under the filter bed.
                    if (chs[i + 1].Filt) pa.Bx.Add(PZ(zB + 150, xz + din / 2, x2 - din / 2, ypipe, din));
                    pg.Add(pa);
                }
                if (septSide) {
                    Ch cl = chs[1], cro = chs[2];
                    // Here zm and zx2 are y positions, 150 inside either long side of the filter
                    // strip; they go in the y slot of PZ and PY.
                    double xm = (cl.M[0] + cl.M[1]) / 2, zm = cro.Y0 + 150, zx2 = cro.Y1 - 150;
                    Pg pr = new Pg { Exit = -1 };
                    pr.Bx.Add(PZ(xz - 300, zw + 200, xm, ypipe, din));
                    // This run crosses the longitudinal partition in y at the manhole centre line
                    // of the settling chamber.
                    pr.Bx.Add(PY(ypipe - din / 2, zm + din / 2, xm, xz, din));
                    pr.Bx.Add(cro.Filt ? PZ(zB + 150, xz + din / 2, xm, zm, din) : PZ(xz - 300, xz + din / 2, xm, zm, din));
                    pg.Add(pr);
                    Pg po = new Pg { Label = "ỐNG RA PVC Ø" + F0(dout), Exit = 1 };
                    // The outlet rises out of the water in the last side chamber and leaves past
                    // the back face, 800 beyond the outer wall.
                    po.Bx.Add(PZ(zw - 0.4 * p0.Hn, zOut + 250, xm, zx2, dout));
                    po.Bx.Add(PY(zx2 - dout / 2, Bo + 800, xm, zOut, dout));
                    pg.Add(po);
                } else {
                    double xr = Lo - Tw - 200;
                    Pg po = new Pg { Label = "ỐNG RA PVC Ø" + F0(dout), Exit = 1 };
                    po.Bx.Add(PZ(zw - 0.4 * p0.Hn, zOut + 250, xr, ypipe, dout));
                    po.Bx.Add(PX(xr - dout / 2, Lo + 800, ypipe, zOut, dout));
                    pg.Add(po);
                }
                // Mode 'v' makes the sections label the vertical part of this pipe beside its top
                // instead of at a wall exit.
                Pg pvE = new Pg { Label = "ỐNG THÔNG HƠI PVC Ø" + F0(dvent) + " LÊN MÁI", Exit = 0, Mode = 'v', Side = 'l' };
                pvE.Bx.Add(PZ(zCbt - 60, zC + 700, vx, ypipe, dvent));
                pg.Add(pvE);
            } else {
                // Water-tank supply: it enters 200 below the cover underside and turns down 180 a
                // little inside the first chamber, at most Mh+350 from its start and at least 150
                // short of its far end.
                double zIn = zCbt - 200, x1 = c0.X0 + Math.Min(o.Ls[0] - 150, p0.Mh + 350);
                Pg pi = new Pg { Label = "ỐNG CẤP PPR Ø" + F0(din) + " + VAN PHAO", Exit = 0 };
                pi.Bx.Add(PX(-800, x1 + din / 2, ypipe, zIn, din));
                pi.Bx.Add(PZ(zIn - 180, zIn + din / 2, x1, ypipe, din));
                pg.Add(pi);
                // Circle symbol just below the supply pipe end, drawn in the sections at radius
                // 60.
                sy.Add(new Sy { T = 'C', X = x1, Y = ypipe, Z = zIn - 240, R = 60 });
                // The overflow sits at water level, runs from 150 inside the right wall to 800
                // outside, and has a fixed diameter of 60.
                double zO = zw + dtr / 2;
                Pg po = new Pg { Label = "ỐNG TRÀN Ø" + F0(dtr), Exit = 0 };
                po.Bx.Add(PX(Lo - Tw - 150, Lo + 800, ypipe, zO, dtr));
                pg.Add(po);
                // The suction pipe runs from 150 above the floor up through the cover to 500 above
                // its top, then out to the right. The extra box near the floor is the foot piece,
                // twice the pipe size.
                double xs = c0.X1 - 250, zsp = zC + 500;
                Pg ps = new Pg { Label = "ỐNG HÚT Ø" + F0(dout) + " ĐI MÁY BƠM", Exit = 1 };
                ps.Bx.Add(PZ(zB + 150, zsp + dout / 2, xs, ypipe, dout));
                ps.Bx.Add(PX(xs - dout / 2, Lo + 800, ypipe, zsp, dout));
                ps.Bx.Add(Bx(xs - dout, xs + dout, ypipe - dout, ypipe + dout, zB + 80, zB + 230));
                pg.Add(ps);
                double zUp = zC + 350;
                // The vent is a gooseneck: up through the cover, 200 across, then 200 back down.
                Pg pv = new Pg { Label = "ỐNG THÔNG HƠI Ø" + F0(dvent), Exit = 0, Mode = 'v', Side = 'r' };
                pv.Bx.Add(PZ(zCbt - 60, zUp, vx, ypipe, dvent));
                pv.Bx.Add(PX(vx - dvent / 2, vx + 200 + dvent / 2, ypipe, zUp - dvent / 2, dvent));
                pv.Bx.Add(PZ(zUp - 200, zUp, vx + 200, ypipe, dvent));
                pg.Add(pv);
                var rungs = new List<double>();
                // Ladder rungs every 300, from 300 below the cover underside while still more than
                // 250 above the floor. For example, levels -100 and -1600 give -400, -700, -1000
                // and -1300.
                for (double z = zCbt - 300; z > zB + 250; z -= 300) rungs.Add(z);
                sy.Add(new Sy { T = 'L', X = c0.X0, Y = ypipe, Zs = rungs.ToArray() });
            }

            // Builds one section. With ax true the cut is the plane y=c and the horizontal axis is
            // x over the outer length Lo; with ax false it is x=c, along y over Bo. perp is the
            // axis normal to the cut. hit uses a 0.5 tolerance, so a cut exactly on a face still
            // catches the element.
            var pf = new Func<string, bool, double, TankView>((name, ax, c) => {
                var v = new TankView { Name = name };
                double b = ax ? Lo : Bo;
                char perp = ax ? 'y' : 'x';
                Func<double, double, bool> hit = (a0, a1) => c >= a0 - .5 && c <= a1 + .5;
                Func<double[], bool> hitR = r => ax ? hit(r[2], r[3]) : hit(r[0], r[1]);
                Func<double[], double[]> uR = r => ax ? V(r[0], r[1]) : V(r[2], r[3]);
                Func<double[], bool> hitB = r => ax ? hit(r[2], r[3]) : hit(r[0], r[1]);
                // uR takes a plan rectangle's span along the section axis; uz turns a 3D box into
                // a section rectangle [u0,z0,u1,z1].
                Func<double[], double[]> uz = r => ax ? new[] { r[0], r[4], r[1], r[5] } : new[] { r[2], r[4], r[3], r[5] };
                var sumpsU = sumps.Where(hitR).Select(uR).OrderBy(q => q[0]).ToList();

                // Without sumps the lean concrete and base slab are plain rectangles, running past
                // the outer walls by Ext, and by Ext+100 for the lean concrete.
                if (sumpsU.Count == 0) {
                    Cut(v, new[] { new[] { -p0.Ext - 100, zLL, b + p0.Ext + 100, zL } }, 2);
                    Cut(v, new[] { new[] { -p0.Ext, zL, b + p0.Ext, zB } }, 3);
                } else {
                    // With sumps the slab is one polygon. Its underside runs left to right with a
                    // 200-deep notch, wider than the sump by the slab thickness each side, under
                    // every sump. Its top returns right to left with a 200-deep pit of the sump's
                    // own width. The sumps must be sorted by start so the outline does not cross
                    // itself.
                    double e = p0.Tb, x0 = -p0.Ext - 100, x1 = b + p0.Ext + 100;
                    var wP = new List<double[]> { V(-p0.Ext, zL) };
                    foreach (var s in sumpsU) { wP.Add(V(s[0] - e, zL)); wP.Add(V(s[0] - e, zL - 200)); wP.Add(V(s[1] + e, zL - 200)); wP.Add(V(s[1] + e, zL)); }
                    wP.Add(V(b + p0.Ext, zL)); wP.Add(V(b + p0.Ext, zB));
                    // The reverse order keeps the top edge running right to left, which closes the
                    // loop.
                    foreach (var s in sumpsU.AsEnumerable().Reverse()) { wP.Add(V(s[1], zB)); wP.Add(V(s[1], zB - 200)); wP.Add(V(s[0], zB - 200)); wP.Add(V(s[0], zB)); }
                    wP.Add(V(-p0.Ext, zB));
                    var fP = new List<double[]> { V(x0, zLL) };
                    foreach (var s in sumpsU) { fP.Add(V(s[0] - e - p0.Tl, zLL)); fP.Add(V(s[0] - e - p0.Tl, zLL - 200)); fP.Add(V(s[1] + e + p0.Tl, zLL - 200)); fP.Add(V(s[1] + e + p0.Tl, zLL)); }
                    fP.Add(V(x1, zLL)); fP.Add(V(x1, zL));
                    foreach (var s in sumpsU.AsEnumerable().Reverse()) { fP.Add(V(s[1] + e, zL)); fP.Add(V(s[1] + e, zL - 200)); fP.Add(V(s[0] - e, zL - 200)); fP.Add(V(s[0] - e, zL)); }
                    fP.Add(V(x0, zL));
                    // The lean-concrete polygon follows the slab notches, widened again by Tl, and
                    // is skipped when Tl is zero.
                    if (p0.Tl > 0) CutPoly(v, fP, 2);
                    CutPoly(v, wP, 3);
                    // The sump callout goes only on A-A. Its text is placed left of the drawing by
                    // its estimated width, so it clears the level marks.
                    if (ax) {
                        var q0 = sumpsU[0];
                        var nr = new[] { "HỐ THU " + F0(q0[1] - q0[0]) + "x" + F0(q0[1] - q0[0]) + " SÂU " + F0(200), "DƯỚI NẮP THĂM (HÚT CẠN NƯỚC)" };
                        v.Notes.Add(Tuple.Create(V((q0[0] + q0[1]) / 2, zB - 100),
                            V(-p0.Ext - 300 - NoteW(nr, S, k), zL - 200 - 2 * P), nr));
                    }
                }

                // For each pipe group, the boxes the cut passes through that are not normal to the
                // cut become section rectangles; the boxes normal to the cut are drawn as circles
                // further on.
                var u = pg.Select(g => g.Bx.Where(q => hitB(q) && Axis(q) != perp).Select(uz).ToList()).ToList();
                var allR = u.SelectMany(q => q).ToList();

                var sw = walls.Where(hitR).Select(w => { var q = uR(w); return new[] { q[0], zB, q[1], zCbt }; }).ToList();
                // Walls are cut full height from floor to cover underside. A pipe rectangle is
                // subtracted only where it spans the whole wall thickness (within 1), which leaves
                // a clean opening.
                Cut(v, sw.SelectMany(w => Sub(w, allR.Where(r => r[0] <= w[0] + 1 && r[2] >= w[2] - 1))), wallMat);
                // The cover slab is drawn minus the manhole openings and minus any pipe that
                // passes through its full depth; the ±1 overshoot makes the openings cut right
                // through.
                var vol = chs.Where(ch => hitR(ch.M)).Select(ch => uR(ch.M)).ToList();
                var ph = vol.Select(m => new[] { m[0], zCbt - 1, m[1], zC + 1 }).ToList();
                foreach (var r in allR) if (r[1] < zCbt && r[3] > zC) ph.Add(new[] { r[0], zCbt - 1, r[2], zC + 1 });
                Cut(v, Sub(new[] { 0.0, zCbt, b, zC }, ph), 3);
                // Manhole lids are drawn 20 inside their openings, and each gets a 120 by 40
                // lifting handle on top.
                Cut(v, vol.Select(m => new[] { m[0] + 20, zCbt, m[1] - 20, zC }), 3);
                foreach (var m in vol) { double cxx = (m[0] + m[1]) / 2; Ln(v, cxx - 60, zC, cxx - 60, zC + 40); Ln(v, cxx - 60, zC + 40, cxx + 60, zC + 40); Ln(v, cxx + 60, zC + 40, cxx + 60, zC); }
                double[] pF = null;
                // The filter deck top is 250 above the floor; the filter callout below points 250
                // above that.
                double lidT = zB + 250;
                // ch.R is the chamber's plan rectangle. The water mark is a line at water level
                // plus three shortening ticks 35 apart, set at 15% of the chamber span.
                foreach (var ch in chs.Where(q => hitR(q.R))) {
                    var q = uR(ch.R);
                    Ln(v, q[0], zw, q[1], zw); // ký hiệu mực nước
                    double cx = q[0] + 0.15 * (q[1] - q[0]);
                    for (int s = 1; s <= 3; s++) Ln(v, cx - 90 + 30 * s, zw - 35 * s, cx + 90 - 30 * s, zw - 35 * s);
                    if (ch.Filt) {
                        pF = q;
                        // tấm đan đục lỗ dày 50, bên trên là các lớp vật liệu lọc
                        var lidR = allR.Select(r => new[] { r[0] - 5, r[1], r[2] + 5, r[3] }).ToList();
                        // The perforated deck is 50 thick; the three layers stacked on it are 200,
                        // 150 and 150, so the top of the bed is 800 above the floor.
                        Cut(v, Sub(new[] { q[0], lidT, q[1], lidT + 50 }, lidR), 3);
                        double zL0 = lidT + 50;
                        foreach (var layer in new[] {
                            new { d = 200.0, mat = (object)4 },
                            new { d = 150.0, mat = (object)2 },
                            new { d = 150.0, mat = (object)"AR-SAND" } }) {
                            // Each layer is outlined on VIS and hatched with its own material,
                            // after the pipe clearances are cut out.
                            foreach (var rr in Sub(new[] { q[0], zL0, q[1], zL0 + layer.d }, lidR))
                                v.Es.Add(new E { T = 'P', Pts = Rc(rr[0], rr[1], rr[2], rr[3]), Cl = true, Ly = "VIS" });
                            v.Hat.Add(Tuple.Create<object, List<List<double[]>>>(layer.mat,
                                Sub(new[] { q[0], zL0, q[1], zL0 + layer.d }, lidR).Select(rr => Rc(rr[0], rr[1], rr[2], rr[3])).ToList()));
                            zL0 += layer.d;
                        }
                    }
                    // In the filter chamber the name is placed at 800, the top of the bed, so it
                    // clears the layers. Names in chambers narrower than 900 use smaller text.
                    Txt(v, (q[0] + q[1]) / 2, ch.Filt ? zB + 800 + 0.6 * th / k : zB + 60 + 0.6 * th / k, ch.Name,
                        th * (q[1] - q[0] < 900 ? .7 : .85), 'c', 'm', "TXT");
                }
                // Pipe groups are outlined separately, so crossing pipes from different groups are
                // not merged.
                foreach (var ph2 in u) Union(v, ph2, "VIS");

                // Boxes normal to the cut show as circles, with the radius taken from their width
                // in the section.
                foreach (var g in pg) foreach (var bx in g.Bx.Where(q => hitB(q) && Axis(q) == perp)) {
                    var r = uz(bx); v.Es.Add(new E { T = 'C', X1 = (r[0] + r[2]) / 2, Y1 = (r[1] + r[3]) / 2, R = (r[2] - r[0]) / 2, Ly = "VIS" });
                }
                // Ladders are picked up within 200 of the cut on A-A, or within their 120 width on
                // B-B; circle symbols within their radius. Rungs are drawn only on A-A.
                foreach (var s in sy.Where(q => q.T == 'L' ? (ax ? hit(q.Y - 200, q.Y + 200) : hit(q.X, q.X + 120)) : (ax ? hit(q.Y - q.R, q.Y + q.R) : hit(q.X - q.R, q.X + q.R)))) {
                    double a0 = ax ? s.X : s.Y;
                    if (s.T == 'C') v.Es.Add(new E { T = 'C', X1 = a0, Y1 = s.Z, R = s.R, Ly = "VIS" });
                    else if (s.T == 'V') v.Es.Add(new E { T = 'P', Pts = new List<double[]> { V(a0 - 60, s.Z - 60), V(a0 + 60, s.Z + 60), V(a0 + 60, s.Z - 60), V(a0 - 60, s.Z + 60) }, Cl = true, Ly = "VIS" });
                    else if (s.T == 'L' && ax) foreach (double rz in s.Zs) Ln(v, a0, rz, a0 + 120, rz, "VIS");
                }
                // bx2 is the level of the ground line: 0 when the cover lies below -1, otherwise
                // the lower of 0 and the cover top, matching Ground.
                double bx2 = zC < -1 ? 0 : Math.Min(0, zC);
                // Only groups with a label and a valid Exit index are labelled, and only when that
                // exit box is cut by this section.
                foreach (var g in pg.Where(q => q.Label != null && q.Exit >= 0 && q.Exit < q.Bx.Count)) {
                    var bx = g.Bx[g.Exit];
                    if (!hitB(bx)) continue;
                    var rr = uz(bx);
                    double dim = rr[3] - rr[1];
                    double cy = (rr[1] + rr[3]) / 2;
                    if (g.Mode == 'v') {
                        // Vertical-mode labels sit beside the top of a vertical box, to its right
                        // when Side is 'l' and to its left otherwise, aligned horizontally by
                        // Side.
                        if (Axis(bx) == 'z') Txt(v, g.Side == 'l' ? rr[2] + 1.5 * P : rr[0] - 1.5 * P, rr[3] - (g.Side == 'l' ? 3 : 1) * P, g.Label, th, g.Side, 'b');
                        continue;
                    }
                    if (Axis(bx) == perp) continue;
                    // Other labels go 200 beyond the view end the pipe runs out of. A pipe that
                    // stays within the view span gets no label.
                    double xOut = rr[2] > b + 1 ? b + 200 : rr[0] < -1 ? -200 : double.NaN;
                    if (double.IsNaN(xOut)) continue;
                    char ha = rr[2] > b + 1 ? 'l' : 'r';
                    // When above is true, the text hangs below the pipe, aligned at its top. That
                    // happens for Mode 'u', or when the pipe is below ground and text above it
                    // would come within 0.3P of the ground line.
                    bool above = g.Mode == 'u' || (cy < bx2 && cy + dim / 2 + 1.2 * P + th / k > bx2 - 0.3 * P);
                    if (above) Txt(v, xOut, cy - dim / 2 - 0.8 * P, g.Label, th, ha, 't', "TXT");
                    else Txt(v, xOut, cy + dim / 2 + 1.2 * P, g.Label, th, ha, 'b', "TXT");
                }

                // The ground line sits at the cover level or 0. Over a buried tank it runs
                // straight across, with hatch ticks only beyond the slab ends.
                Ground(v, -1000, -p0.Ext - 100, b + p0.Ext + 100, b + 1000, zC);
                if (pF != null) {
                    v.Notes.Add(Tuple.Create(V((pF[0] + pF[1]) / 2, lidT + 250), V(b + 300, zC + 1300 + 5 * P),
                            new[] { "VẬT LIỆU LỌC (TRÊN XUỐNG):", "CÁT VÀNG DÀY 150", "SỎI DÀY 150", "ĐÁ 1x2 DÀY 200", "TẤM ĐAN BTCT ĐỤC LỖ Ø20 a100 DÀY 50" }));
                }
                // The ladder callout appears only on A-A of a water tank, pointing at the first
                // chamber's left face at mid-height.
                if (ax && !septic) {
                    var stN = new[] { "BẬC THANG SẮT Ø20 a300" };
                    v.Notes.Add(Tuple.Create(V(c0.X0 + 60, zB + 0.5 * Hi),
                        V(-p0.Ext - 300 - NoteW(stN, S, k), zB + 0.3 * Hi), stN));
                }
                // ký hiệu mực nước trên mặt cắt A-A
                if (ax && Math.Abs(zw - zC) > 1) {
                    // This label sits next to the first chamber's water ticks and is skipped when
                    // the water level is within 1 of the cover top.
                    var q = uR(c0.R);
                    Txt(v, q[0] + 0.15 * (q[1] - q[0]) + 130, zw - 0.8 * P, septic ? "MN" : "MNLN", th * 0.8, 'l', 't');
                }
                if (!ax) {
                    // B-B callouts are stacked in one column right of everything in the z range of
                    // the section, one spacing wn apart. The base-slab and lean-concrete entries
                    // sit a little further down.
                    double xn = Math.Max(b + p0.Ext + 700, BoxIn(v, zLL, zC, S, k)[2]) + 5 * P, zn = zC + 4 * P, wn = 9 * P;
                    string matL = p0.WallMat == 0 ? "TƯỜNG GẠCH ĐẶC XÂY VXM " + p0.Mortar + " DÀY " + F0(Tw) : "TƯỜNG BTCT " + p0.Conc + " DÀY " + F0(Tw);
                    v.Notes.Add(Tuple.Create(V(b - Tw - 300, zC - p0.Tc / 2), V(xn, zn), new[] { "NẮP ĐAN BTCT " + p0.Conc + " DÀY " + F0(p0.Tc) }));
                    v.Notes.Add(Tuple.Create(V(b - Tw / 2, zCbt - 0.3 * Hi), V(xn, zn - wn), new[] { matL }));
                    v.Notes.Add(Tuple.Create(V(b - Tw, zB + 0.25 * Hi), V(xn, zn - wn * 2), new[] { "TRÁT TRONG 2 LỚP VXM " + p0.Mortar + " DÀY 20,", "ĐÁNH MÀU XM NGUYÊN CHẤT CHỐNG THẤM" }));
                    v.Notes.Add(Tuple.Create(V(b + p0.Ext / 2, (zL + zB) / 2), V(xn, zn - wn * 3.3), new[] { "ĐÁY BTCT " + p0.Conc + " DÀY " + F0(p0.Tb) }));
                    if (p0.Tl > 0) v.Notes.Add(Tuple.Create(V(b + p0.Ext + 50, (zLL + zL) / 2), V(xn, zn - wn * 4.3), new[] { "BT LÓT ĐÁ 4x6 M100 DÀY " + F0(p0.Tl) }));
                }
                // The horizontal chain runs through every wall face cut by this section plus both
                // view ends; duplicates are removed before sorting.
                var cs = new List<double> { 0, b };
                foreach (var ct in sw) { cs.Add(ct[0]); cs.Add(ct[2]); }
                cs = cs.Distinct().OrderBy(q => q).ToList();
                // The chain goes 7P below the lowest point, the sump notch if there is one. The
                // overall dimension goes another 7P further out, plus whatever Chain returned.
                double lvl1 = (sumpsU.Count > 0 ? zLL - 200 : zLL) - 7 * P;
                double extraY = Chain(v, cs, zLL, lvl1, true, S, k, P);
                Dim(v, V(0, zLL), V(b, zLL), V(b / 2, lvl1 - 7 * P - extraY));
                // The vertical chain covers every level. BoxIn limits the box to that z range, so
                // the chain clears the drawing but not the callouts.
                var cs2 = new List<double> { zLL, zL, zB, zw, zCbt, zC }.Distinct().OrderBy(z => z).ToList();
                var box = BoxIn(v, zLL, zC, S, k);
                if (ax) Chain(v, cs2, b + p0.Ext, box[2] + 4 * P, false, S, k, P);
                else Chain(v, cs2, -p0.Ext, box[0] - 4 * P, false, S, k, P);
                if (ax) {
                    // On A-A the total-height dimension goes 11P right of the box, outside the
                    // level chain at 4P.
                    double xz = box[2] + 11 * P;
                    Dim(v, V(b + p0.Ext, zLL), V(b + p0.Ext, zC), V(xz, (zLL + zC) / 2));
                    var cot = new List<double> { zC, zw, zB, zLL };
                    // Ground level 0 gets a level mark too when the cover top is not at 0.
                    if (Math.Abs(zC) > .5) cot.Add(0);
                    cot = cot.Distinct().OrderByDescending(z => z).ToList();
                    // Level marks line up left of the whole view. A mark less than 2.4 mark
                    // heights below the previous one is flagged, and Preview then flips its symbol
                    // and text downward.
                    double xLv = LocalBox(v, S, k)[0] - 3 * P, txx = 2.5 * S / k;
                    for (int i = 0; i < cot.Count; i++)
                        v.Lv.Add(Tuple.Create(xLv, cot[i], Lv(cot[i]), i > 0 && cot[i - 1] - cot[i] < 2.4 * txx));
                }
                return v;
            });
            // B-B runs through the centre of the first chamber's manhole, or of the second's in
            // the side layout, so the opening shows in the section.
            double ay = septSide ? (chs[1].M[0] + chs[1].M[1]) / 2 : (c0.M[0] + c0.M[1]) / 2;
            var vA = pf("MẶT CẮT A-A", true, ypipe); var vB = pf("MẶT CẮT B-B", false, ay);

            // ---------- mặt bằng ----------
            var vp = new TankView { Name = "MẶT BẰNG " + titleChamber };
            // The plan hatch group holds the outer outline followed by every chamber outline,
            // hatched with the wall material.
            var pieces = new List<List<double[]>> { Rc(0, 0, Lo, Bo) };
            vp.Es.Add(new E { T = 'P', Pts = Rc(0, 0, Lo, Bo), Cl = true, Ly = "CUT" });
            foreach (Ch c in chs) { var poly = Rc(c.X0, c.Y0, c.X1, c.Y1); pieces.Add(poly); vp.Es.Add(new E { T = 'P', Pts = poly, Cl = true, Ly = "CUT" }); }
            // Manhole outlines go on HID with a dashed linetype; each sump is drawn with a cross
            // through it.
            vp.Hat.Add(Tuple.Create(wallMat, pieces));
            foreach (Ch c in chs) vp.Es.Add(new E { T = 'P', Pts = Rc(c.M[0], c.M[2], c.M[1], c.M[3]), Cl = true, Ly = "HID", Lt = "DASHED" });
            foreach (var s in sumps) { vp.Es.Add(new E { T = 'P', Pts = Rc(s[0], s[2], s[1], s[3]), Cl = true, Ly = "VIS" }); Ln(vp, s[0], s[2], s[1], s[3]); Ln(vp, s[0], s[3], s[1], s[2]); }
            foreach (var g in pg) {
                // Plan pipe runs are the non-vertical boxes turned into [x0,y0,x1,y1] and merged
                // per group; vertical runs show as circles.
                Union(vp, g.Bx.Where(q => Axis(q) != 'z').Select(q => new[] { q[0], q[2], q[1], q[3] }).ToList(), "VIS");
                foreach (var bx in g.Bx.Where(q => Axis(q) == 'z')) vp.Es.Add(new E { T = 'C', X1 = (bx[0] + bx[1]) / 2, Y1 = (bx[2] + bx[3]) / 2, R = Math.Min(bx[1] - bx[0], bx[3] - bx[2]) / 2, Ly = "VIS" });
            }
            foreach (Ch c in chs) Txt(vp, (c.X0 + c.X1) / 2, c.Y0 + 40 + 0.6 * th / k, c.Name, th * (c.X1 - c.X0 < 900 ? .7 : .85));
            var sp = new List<double>();
            // Only walls deeper in y than in x (end walls and cross partitions) give points for
            // the length chain. The longitudinal partition of the side layout is covered by its
            // own chain on the right.
            foreach (var w in walls.Where(q => q[3] - q[2] > q[1] - q[0])) { sp.Add(w[0]); sp.Add(w[1]); }
            sp = sp.Distinct().OrderBy(q => q).ToList();
            // The overall length dimension goes 7P beyond the chain, plus the extra the chain
            // reported.
            double lvl3 = -7 * P, t3 = Chain(vp, sp, 0, lvl3, true, S, k, P);
            Dim(vp, V(0, 0), V(Lo, 0), V(Lo / 2, lvl3 - 7 * P - t3));
            var b2 = LocalBox(vp, S, k);
            var sp2 = new List<double> { 0, Tw, Bo - Tw, Bo };
            double lvl4 = b2[0] - 4 * P, t4 = Chain(vp, sp2, 0, lvl4, false, S, k, P);
            Dim(vp, V(0, 0), V(0, Bo), V(lvl4 - 7 * P - t4, Bo / 2));
            // Side layout: a vertical chain along the right face locates the longitudinal
            // partition.
            if (septSide) {
                var s3 = new List<double> { 0, Tw, Tw + x, Tw + x + Tp, Bo - Tw, Bo };
                Chain(vp, s3, Lo, b2[2] + 4 * P, false, S, k, P);
            }
            // The section lines are drawn 4P past the current plan box, so they clear the
            // dimensions already placed.
            var bm = LocalBox(vp, S, k);
            Mark(vp, V(bm[0] - 4 * P, ypipe), V(bm[2] + 4 * P, ypipe), V(0, 1), "A", P, txtH);
            Mark(vp, V(ay, bm[1] - 4 * P), V(ay, bm[3] + 4 * P), V(1, 0), "B", P, txtH);

            o.Views.Add(vp); o.Views.Add(vA); o.Views.Add(vB);
            // Text is settled before the boxes are measured, so moved dimension text counts toward
            // each view's size.
            foreach (var vw in new[] { vp, vA, vB }) Settle(vw, S, k);
            var boxes = new List<double[]>();
            foreach (TankView vw in o.Views) {
                var b = LocalBox(vw, S, k);
                double yb = b[1] - 8 * P;
                vw.Es.Add(new E { T = 'T', X1 = b[0], Y1 = yb, S = vw.Name, H = 5 * S, Ha = 'l', Va = 'b', Ly = "TTL" });
                vw.Es.Add(new E { T = 'T', X1 = b[0], Y1 = yb - 7 * P, S = "TL 1:" + F0(p0.Scale), H = 3 * S, Ha = 'l', Va = 'b', Ly = "TTL" });
                boxes.Add(LocalBox(vw, S, k));
            }
            // Views are placed left to right on the sheet, gap 25S apart, with each view's
            // lower-left box corner at (ox,0). Ox and Oy are sheet offsets, and view coordinates
            // are scaled by k.
            double gap = 25 * S, ox = 0, oy = 0;
            for (int i = 0; i < o.Views.Count; i++) {
                var b = boxes[i]; var vw = o.Views[i];
                vw.Ox = ox - k * b[0]; vw.Oy = oy - k * b[1];
                ox += k * (b[2] - b[0]) + gap;
            }

            // ---------- ghi chú ----------
            var ghi = new List<string> { "GHI CHÚ:" };
            // o.Info[0] is the volume calculation line added first; V is above zero only when it
            // was computed.
            if (o.V > 0) ghi.Add("- " + o.Info[0] + ".");
            ghi.Add("- Kích thước lòng bể " + F0(Li) + " x " + F0(p0.B) + " x " + F0(Hi) + " mm, dung tích nước " + F2(o.Vreal) + " m³.");
            ghi.Add("- " + (p0.WallMat != 0 ? "Tường, vách BTCT " + p0.Conc + "; mặt trong quét chống thấm gốc xi măng 2 lớp." :
                "Tường gạch đặc xây VXM " + p0.Mortar + "; trát trong 2 lớp VXM " + p0.Mortar + " dày 20, đánh màu xi măng nguyên chất chống thấm."));
            ghi.Add("- Đáy, nắp BTCT " + p0.Conc + "; lót bê tông đá 4x6 M100 dày " + F0(p0.Tl) + ". Nắp thăm " + F0(p0.Mh) + "x" + F0(p0.Mh) + " kín khít.");
            if (septic) { ghi.Add("- Ống vào, ra, thông ngăn PVC Ø" + F0(din) + " dạng chữ T ngập dưới mặt nước; ống thông hơi Ø" + F0(dvent) + " đưa lên mái."); ghi.Add("- Hút cặn định kỳ " + F0(p0.Months) + " tháng / lần; ngâm thử nước kiểm tra rò rỉ trước khi lấp đất."); }
            else { ghi.Add("- Ống cấp có van phao; ống hút có rọ bơm cách đáy 150; ống tràn. Không có ống xả cặn: hố thu " + F0(sumps.Count > 0 ? sumps[0][1] - sumps[0][0] : 400) + "x" + F0(sumps.Count > 0 ? sumps[0][1] - sumps[0][0] : 400) + " sâu " + F0(200) + " ngay dưới nắp thăm, đáy dốc 1% về hố thu — hút cạn nước qua nắp thăm khi vệ sinh."); ghi.Add("- Vệ sinh bể định kỳ 6 tháng / lần; ngâm thử nước 7 ngày trước khi sử dụng."); }
            // The notes view has an empty name, which Place and Placed read as scale 1, so its
            // coordinates are already sheet units.
            var vg = new TankView { Name = "" };
            double yg = -6 * S;
            foreach (string s in ghi) {
                // Lines go downward 2 text heights apart from -6S; the heading is larger.
                vg.Es.Add(new E { T = 'T', X1 = 0, Y1 = yg, S = s, H = s == "GHI CHÚ:" ? 3.5 * S : txtH, Ha = 'l', Va = 'b', Ly = "TTL" });
                yg -= 2 * txtH;
            }
            vg.Ox = 0; vg.Oy = 0; o.Views.Add(vg);
            // Sheet extents: x from 0 to the right edge of the last view, without the trailing
            // gap, and y from below the last note to the highest top of the three drawing views.
            o.Box = new[] { 0, yg - txtH, ox - gap, o.Views.Take(3).Max(tv => tv.Oy + k * boxes[o.Views.IndexOf(tv)][3]) };
            return o;
        }
        /// <summary>
        /// Chamber: the inner plan rectangle, its name, the manhole square M as [x0,x1,y0,y1], and
        /// whether it holds a filter bed; R returns the chamber in that same order.
        /// </summary>
        class Ch { public double X0, X1, Y0, Y1; public string Name; public double[] M; public bool Filt;
            public double[] R { get { return new[] { X0, X1, Y0, Y1 }; } } }
        /// <summary>
        /// Pipe group: Exit is the index of the box carrying the label (-1 for none), Mode 'v'
        /// labels the vertical part, and Side sets which side that label sits on.
        /// </summary>
        class Pg  { public string Label; public int Exit; public List<double[]> Bx = new List<double[]>(); public char Mode = 'e'; public char Side='l'; }
        /// <summary>
        /// Symbol: T 'C' is a circle of radius R at (X,Y,Z), and T 'L' is a ladder at (X,Y) with
        /// rung levels Zs.
        /// </summary>
        class Sy  { public char T; public double X, Y, Z, R; public double[] Zs; }

        /// <summary>
        /// a0..a1 and b0..b1 are the ground stretches left and right of the tank.
        /// </summary>
        static void Ground(TankView v, double a0, double a1, double b0, double b1, double zC) {
            // A cover more than 1 below zero means a buried tank, with one continuous line at 0;
            // otherwise there are two stretches at the lower of 0 and the cover top.
            var segs = zC < -1 ? new[] { new[] { a0, b1 } } : new[] { new[] { a0, a1 }, new[] { b0, b1 } };
            double tc = zC < -1 ? 0 : Math.Min(0, zC), d;
            foreach (var s in segs) {
                Ln(v, s[0], tc, s[1], tc);
                // Ticks every 150, 80 long at 45° under the line, stopping 30 short of the end;
                // over a buried tank they are skipped inside a1..b0.
                for (d = s[0] + 60; d < s[1] - 30; d += 150)
                    if (zC >= -1 || d < a1 || d > b0) Ln(v, d, tc, d - 80, tc - 80);
            }
        }
        /// <summary>
        /// Estimated note width in view units: 1.875S per character of the longest line, divided by
        /// the view scale.
        /// </summary>
        static double NoteW(string[] lines, double S, double k) { return 1.875 * S * lines.Max(x => x.Length) / k; }

        /// <summary>
        /// Draws a section mark at both ends of the segment a-b: a 5P stub pointing inward, a
        /// leader offset toward look, a filled triangle across the leader, and the letter.
        /// </summary>
        static void Mark(TankView v, double[] a, double[] b, double[] look, string name, double P, double tx) {
            var d = new[] { b[0] - a[0], b[1] - a[1] };
            // d is the unit direction from a to b; a zero-length segment would divide by zero
            // here.
            double m = Math.Sqrt(d[0] * d[0] + d[1] * d[1]); d[0] /= m; d[1] /= m;
            foreach (var e in new[] { Tuple.Create(a, 1.0), Tuple.Create(b, -1.0) }) {
                // sgn turns the stub toward the inside of the segment at both ends.
                double[] f = e.Item1; double sgn = e.Item2; double L = 5 * P;
                v.Es.Add(new E { T = 'L', X1 = f[0], Y1 = f[1], X2 = f[0] + d[0] * sgn * L, Y2 = f[1] + d[1] * sgn * L, Ly = "MARK" });
                double[] lab = V(f[0] + look[0] * 1.2 * L, f[1] + look[1] * 1.2 * L);
                // lab is the arrow tip, 1.2L out along look, and lab2 is 1.5P short of it; the
                // leader stops at lab2 and the triangle base sits there.
                double[] lab2 = V(lab[0] - look[0] * 1.5 * P, lab[1] - look[1] * 1.5 * P);
                v.Es.Add(new E { T = 'L', X1 = f[0], Y1 = f[1], X2 = lab2[0], Y2 = lab2[1], Ly = "SYM" });
                // Type 'S' is turned into a closed polygon in Preview.
                v.Es.Add(new E { T = 'S', Pts = new List<double[]> { lab, V(lab2[0] + d[0]*0.5*P, lab2[1]+d[1]*0.5*P), V(lab2[0] - d[0]*0.5*P, lab2[1]-d[1]*0.5*P) }, Ly="SYM" });
                // The letter goes 2.2P beyond the tip and 1P inward, so it does not sit on the
                // stub.
                v.Es.Add(new E { T = 'T', X1 = lab[0]+look[0]*2.2*P-d[0]*sgn*1.0*P, Y1 = lab[1]+look[1]*2.2*P-d[1]*sgn*1.0*P, S = name, H = 1.2 * tx, Ha = 'c', Va = 'm', Ly = "SYM" });
            }
        }

        // chọn vị trí chữ kích thước ít chồng lấn nhất; đẩy các đường kích thước cùng phương ra xa khi cần
        static void Settle(TankView v, double S, double k) {
            // f is the level-mark text size; h and g match Chain, so the text boxes here agree
            // with the widths Chain used.
            double P = S / k, f = 2.5 * S / k, h = 2.5 * P, g = 0.8 * P;
            Func<double, double, double, double, double[]> bx = (x0, y0, x1, y1) => new[] { Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1) };
            Func<double[], double[], bool> hit = (a, b) => a[0] < b[2] && b[0] < a[2] && a[1] < b[3] && b[1] < a[3];
            var nbox = new List<double[]>();
            foreach (E e in v.Es) {
                if (e.T == 'T' && !string.IsNullOrEmpty(e.S)) {
                    // Text width is taken as 0.72 times height per character, divided by k for
                    // view units; each box is padded by g.
                    double w = .72 * e.H * e.S.Length / k, ht = e.H / k;
                    double bx0 = e.Ha == 'l' ? e.X1 : e.Ha == 'r' ? e.X1 - w : e.X1 - w / 2;
                    double by = e.Va == 'b' ? e.Y1 : e.Va == 't' ? e.Y1 - ht : e.Y1 - ht / 2;
                    nbox.Add(bx(bx0 - g, by - g, bx0 + w + g, by + ht + g));
                }
            }
            // Level-mark and note boxes use the same sizes as LocalBox, so text avoids them.
            foreach (var lv in v.Lv) nbox.Add(bx(lv.Item1 - 7 * f, lv.Item2 - 2.5 * f, lv.Item1, lv.Item2 + 2.5 * f));
            foreach (var n in v.Notes) {
                double w = 1.875 * S * n.Item3.Max(s => s.Length) / k;
                nbox.Add(bx(n.Item2[0], n.Item2[1] - 1.5 * f * n.Item3.Length, n.Item2[0] + w, n.Item2[1] + f));
            }
            // tbox is the text box of a dimension at centre c: W along the line and h across it.
            Func<StairDim, double[], double[]> tbox = (d, c) => d.Hor
                ? bx(c[0] - d.W / 2, c[1] - h / 2, c[0] + d.W / 2, c[1] + h / 2)
                : bx(c[0] - h / 2, c[1] - d.W / 2, c[0] + h / 2, c[1] + d.W / 2);
            // A dimension with no chosen point uses its default spot, just outside the line on the
            // side away from the object.
            Func<StairDim, double[]> cur = d => d.T == null
                ? (d.Hor ? tbox(d, V((d.A[0] + d.B[0]) / 2, d.L[1] + g + h / 2)) : tbox(d, V(d.L[0] - g - h / 2, (d.A[1] + d.B[1]) / 2)))
                : tbox(d, d.T);
            double exe = 2 * P, dle = 2 * P;
            // leg gives the two extension lines, which reach 2P past the dimension line, and the
            // dimension line itself, which runs 2P past both ends.
            Func<StairDim, List<double[]>> leg = d => {
                double a = Math.Sign(d.L[0] - d.A[0]), b = Math.Sign(d.L[1] - d.A[1]);
                return d.Hor
                    ? new List<double[]> { new[]{d.A[0], d.A[1], d.A[0], d.L[1]+b*exe}, new[]{d.B[0], d.B[1], d.B[0], d.L[1]+b*exe}, new[]{Math.Min(d.A[0],d.B[0])-dle, d.L[1], Math.Max(d.A[0],d.B[0])+dle, d.L[1]} }
                    : new List<double[]> { new[]{d.A[0], d.A[1], d.L[0]+a*exe, d.A[1]}, new[]{d.B[0], d.B[1], d.L[0]+a*exe, d.B[1]}, new[]{d.L[0], Math.Min(d.A[1],d.B[1])-dle, d.L[0], Math.Max(d.A[1],d.B[1])+dle} };
            };
            // crossEnd is true when a line passes strictly through the inside of a box.
            Func<double[], double[], bool> crossEnd = (l, b) => Math.Abs(l[1]-l[3])<1e-9 ? (l[1]>b[1]&&l[1]<b[3]&&Math.Max(l[0],l[2])>b[0]&&Math.Min(l[0],l[2])<b[2]) : (l[0]>b[0]&&l[0]<b[2]&&Math.Max(l[1],l[3])>b[1]&&Math.Min(l[1],l[3])<b[3]);
            foreach (var d in v.Dims) {
                // Direction is taken from the endpoints, and a missing width comes from the
                // formatted length. Every dimension, including plain Dim ones, therefore has a
                // usable text box before scoring.
                d.Hor = Math.Abs(d.A[1] - d.B[1]) < 1e-6;
                if (d.W <= 0) d.W = DimFit.W(F0(Math.Abs(d.B[0] - d.A[0]) + Math.Abs(d.B[1] - d.A[1])), h);
            }
            // Dimensions are settled in list order, and cur reads the current choices, so later
            // dimensions see where earlier ones landed.
            foreach (StairDim d in v.Dims.Where(x => x.Alt != null && x.Alt.Count > 0)) {
                int best = int.MaxValue; double[] bestPt = d.Alt[0]; bool ado = d.T == null;
                foreach (var ai in d.Alt) {
                    var tb = tbox(d, ai); int sc = 0;
                    // Score: 3 per clash with fixed text, 3 per clash with another dimension's
                    // text, and 2 per line of another dimension that crosses the box. The lowest
                    // score wins, ties go to the earlier candidate, and a zero score stops the
                    // search.
                    foreach (var nb in nbox) if (hit(tb, nb)) sc += 3;
                    foreach (StairDim o in v.Dims) {
                        if (o == d) continue;
                        if (hit(tb, cur(o))) sc += 3;
                        foreach (var ol in leg(o)) if (crossEnd(ol, tb)) sc += 2;
                    }
                    if (sc < best) { best = sc; bestPt = ai; }
                    if (sc == 0) break;
                }
                // If the chosen text moved further out than the line, parallel dimensions with
                // overlapping spans lying 0.5P to 9P further out are pushed another 5P out. Their
                // line, text and all candidates move together.
                if (bestPt != d.Alt[0]) {
                    double pd = d.Hor ? Math.Sign(d.L[1] - d.A[1]) : Math.Sign(d.L[0] - d.A[0]);
                    double p0 = d.Hor ? d.L[1] : d.L[0], p1 = d.Hor ? bestPt[1] : bestPt[0];
                    if ((p1 - p0) * pd > 0) foreach (var o in v.Dims.Where(x => x != d && x.Hor == d.Hor)) {
                        double po = d.Hor ? o.L[1] : o.L[0];
                        double gap = (po - p0) * pd;
                        double alo = d.Hor ? Math.Min(d.A[0], d.B[0]) : Math.Min(d.A[1], d.B[1]);
                        double ahi = d.Hor ? Math.Max(d.A[0], d.B[0]) : Math.Max(d.A[1], d.B[1]);
                        double bl2 = o.Hor ? Math.Min(o.A[0], o.B[0]) : Math.Min(o.A[1], o.B[1]);
                        double bh2 = o.Hor ? Math.Max(o.A[0], o.B[0]) : Math.Max(o.A[1], o.B[1]);
                        if (gap > .5 * P && gap < 9 * P && alo < bh2 && bl2 < ahi) {
                            var shft = o.Hor ? V(0, pd * 5 * P) : V(pd * 5 * P, 0);
                            o.L = V(o.L[0] + shft[0], o.L[1] + shft[1]);
                            if (o.T != null) o.T = V(o.T[0] + shft[0], o.T[1] + shft[1]);
                            if (o.Alt != null) o.Alt = o.Alt.Select(q => V(q[0]+shft[0], q[1]+shft[1])).ToList();
                        }
                    }
                }
                // If the first candidate won and T started null, T stays null, keeping the default
                // placement.
                d.T = ado && bestPt == d.Alt[0] ? null : bestPt;
            }
        }

        /// <summary>
        /// Returns [xmin,ymin,xmax,ymax] in view units, counting estimated text boxes, dimension
        /// points, level marks and note extents; a view with nothing in it gets a unit box.
        /// </summary>
        static double[] LocalBox(TankView v, double S, double k) {
            var pts = new List<double[]>();
            foreach (E e in v.Es) {
                if (e.Pts != null) pts.AddRange(e.Pts);
                else if (e.T == 'L') { pts.Add(V(e.X1, e.Y1)); pts.Add(V(e.X2, e.Y2)); }
                else if (e.T == 'C') { pts.Add(V(e.X1 - e.R, e.Y1 - e.R)); pts.Add(V(e.X1 + e.R, e.Y1 + e.R)); }
                else if (e.T == 'T') {
                    // A null string counts as empty, giving a zero-width text box.
                    double w = .72 * e.H * (e.S ?? "").Length / k, h = e.H / k;
                    double bx = e.Ha == 'l' ? e.X1 : e.Ha == 'r' ? e.X1 - w : e.X1 - w / 2;
                    double by = e.Va == 'b' ? e.Y1 : e.Y1 - h / 2;
                    pts.Add(V(bx, by)); pts.Add(V(bx + w, by + h));
                }
            }
            foreach (var d in v.Dims) { pts.Add(d.A); pts.Add(d.B); pts.Add(d.L); }
            double h2 = 2.5 * S / k;
            foreach (var lv in v.Lv) { pts.Add(V(lv.Item1 - 7 * h2, lv.Item2 - 2.5 * h2)); pts.Add(V(lv.Item1, lv.Item2 + 2.5 * h2)); }
            foreach (var n in v.Notes) {
                pts.Add(n.Item1);
                double wn = 1.875 * S * n.Item3.Max(s => s.Length) / k;
                pts.Add(V(n.Item2[0] + wn, n.Item2[1] + h2)); pts.Add(V(n.Item2[0], n.Item2[1] - 1.5 * h2 * n.Item3.Length));
            }
            // The fallback box keeps the layout arithmetic defined for an empty view.
            if (pts.Count == 0) return new double[] { 0, 0, 1, 1 };
            return new[] { pts.Min(q => q[0]), pts.Min(q => q[1]), pts.Max(q => q[0]), pts.Max(q => q[1]) };
        }

        /// <summary>
        /// Box of only those entities whose y values lie entirely within z0..z1 (±1). The temporary
        /// view has no dimensions, marks or notes, so those are left out.
        /// </summary>
        static double[] BoxIn(TankView v, double z0, double z1, double S, double k) {
            var tmp = new TankView();
            tmp.Es.AddRange(v.Es.Where(e => {
                // Entities without points use Y1 alone, or Y1 and Y2 for lines.
                var ys = e.Pts != null ? e.Pts.Select(q => q[1]).ToList() : new List<double> { e.Y1, e.T == 'L' ? e.Y2 : e.Y1 };
                return ys.Min() >= z0 - 1 && ys.Max() <= z1 + 1;
            }));
            return LocalBox(tmp, S, k);
        }

        /// <summary>
        /// View to sheet: offset plus coordinates times the view scale, with scale 1 for the
        /// unnamed notes view.
        /// </summary>
        public static double[] Place(TankView v, TankOut o, double[] q) {
            // An empty name marks the notes view, whose coordinates are already sheet units.
            double kk = v.Name == "" ? 1 : o.K;
            return V(v.Ox + kk * q[0], v.Oy + kk * q[1]);
        }
        /// <summary>
        /// Returns sheet-space copies of a view's entities, moved by (bx,by). Circle radii are
        /// scaled with the view; text height is already in sheet units and is copied as is.
        /// </summary>
        public static List<E> Placed(TankView v, TankOut o, double bx, double by) {
            var r = new List<E>();
            double kk = v.Name == "" ? 1 : o.K;
            foreach (E e in v.Es) {
                var c = new E {
                    T = e.T, X1 = bx + v.Ox + kk * e.X1, Y1 = by + v.Oy + kk * e.Y1,
                    X2 = bx + v.Ox + kk * e.X2, Y2 = by + v.Oy + kk * e.Y2,
                    R = e.T == 'C' ? kk * e.R : e.R, H = e.H, Rot = e.Rot, S = e.S,
                    Ha = e.Ha, Va = e.Va, Ly = e.Ly, Lt = e.Lt, Cl = e.Cl, Bold = e.Bold
                };
                // Point lists are rebuilt, so the view's own entities stay in view coordinates.
                if (e.Pts != null) c.Pts = e.Pts.Select(q => V(bx + v.Ox + kk * q[0], by + v.Oy + kk * q[1])).ToList();
                r.Add(c);
            }
            return r;
        }

        // bản vẽ để xem trước
        public static Dwg Preview(TankOut o) {
            // T is the standard text height used for level marks and notes.
            double S = o.S, T = 2.5 * S;
            var m = new Dwg(S);
            // View layers map to preview layers; any other name falls back to "BT".
            var map = new Dictionary<string, string> { { "VIS", "BT" }, { "HID", "LOT" }, { "TXT", "TEXT" }, { "MARK", "CAT" }, { "SYM", "TRUC" }, { "CUT", "CAT" }, { "TTL", "TEXT" } };
            foreach (TankView v in o.Views) {
                string ly;
                foreach (E e in Placed(v, o, 0, 0)) {
                    // Entities from Placed are fresh copies, so changing their layer here leaves
                    // the views untouched.
                    e.Ly = map.TryGetValue(e.Ly, out ly) ? ly : "BT";
                    // Section-mark triangles become closed polygons.
                    if (e.T == 'S') { e.T = 'P'; e.Cl = true; }
                    m.Es.Add(e);
                }
                double kk = v.Name == "" ? 1 : o.K;
                foreach (var ht in v.Hat)
                    foreach (var poly in ht.Item2)
                        m.Es.Add(new E { T = 'P', Pts = poly.Select(q => Place(v, o, q)).ToList(), Cl = true, Ly = "HATCH" });
                // Horizontal or vertical is decided from the sheet points with a tolerance of 1.
                foreach (StairDim d in v.Dims) {
                    var pa = Place(v, o, d.A); var pb = Place(v, o, d.B);
                    var pc = Place(v, o, d.L);
                    int n0 = m.Es.Count;
                    if (Math.Abs(pa[1] - pb[1]) < 1) m.DimH(Math.Min(pa[0], pb[0]), Math.Max(pa[0], pb[0]), pa[1], pc[1]);
                    else m.DimV(Math.Min(pa[1], pb[1]), Math.Max(pa[1], pb[1]), pa[0], pc[0]);
                    // 1/kk undoes the view scale. It goes only on the last entity DimH or DimV
                    // added, and only if a call added one.
                    if (m.Es.Count > n0) m.Es[m.Es.Count - 1].Lf = 1.0 / kk;
                }
                foreach (var lv in v.Lv) {
                    var q = Place(v, o, V(lv.Item1, lv.Item2));
                    // s is -1 for flagged marks, which turns the triangle and moves the text below
                    // the line.
                    double xx = q[0], yy = q[1], s = lv.Item4 ? -1 : 1;
                    m.Es.Add(new E { T = 'L', X1 = xx - 7 * T, Y1 = yy, X2 = xx, Y2 = yy, Ly = "TRUC" });
                    // Triangle tip on the level line at 5.5T left of the point, base 0.9T above
                    // it, or below it when flipped.
                    m.Es.Add(new E { T = 'P', Pts = new List<double[]> { V(xx - 5.5 * T, yy), V(xx - 6.1 * T, yy + s * 0.9 * T), V(xx - 4.9 * T, yy + s * 0.9 * T) }, Cl = true, Ly = "TRUC" });
                    m.Es.Add(new E { T = 'T', X1 = xx - 7 * T, Y1 = yy + (lv.Item4 ? -2.2 : 1.2) * T, S = lv.Item3, H = T, Ha = 'l', Va = 'b', Ly = "TEXT" });
                }
                foreach (var n in v.Notes) {
                    var p = Place(v, o, n.Item1); var p2 = Place(v, o, n.Item2);
                    double yy = p2[1], wn = 0.75 * T * n.Item3.Max(s => s.Length);
                    // The leader meets the underline's right end when the target lies right of its
                    // middle, otherwise the left end.
                    double xe = p[0] > p2[0] + wn / 2 ? p2[0] + wn : p2[0];
                    m.Es.Add(new E { T = 'L', X1 = xe, Y1 = p2[1], X2 = p[0], Y2 = p[1], Ly = "TRUC" });
                    m.Es.Add(new E { T = 'L', X1 = p2[0], Y1 = p2[1], X2 = p2[0] + wn, Y2 = p2[1], Ly = "TRUC" });
                    // Lines sit 0.4T above the underline and go down 1.5T each; with more than one
                    // line, later lines fall below the underline.
                    foreach (string s in n.Item3) { m.Es.Add(new E { T = 'T', X1 = p2[0], Y1 = yy + 0.4 * T, S = s, H = T, Ha = 'l', Va = 'b', Ly = "TEXT" }); yy -= 1.5 * T; }
                }
            }
            // The preview holds sheet-space entities only.
            return m;
        }
    }
}
