/*
 * Builds the drawings for foundation detail sheets: the plan and the two sections of pads and pile
 * caps, the section of a strip footing, bar-shape sketches and the rebar schedule with its notes,
 * the footprint on the overall layout, and the axis grid. Detail is the entry point. It runs
 * Calc.Run on the item's type and parameters once, then hands the same Res to the view builders
 * here or in Views2, Views3 and BodyViews. Each builder creates its own Dwg at the "sDet" or
 * "sLay" scale and reads settings through G at call time, so the Ctx.Mode scope set in Detail or
 * Footprint applies to everything drawn inside it. Each segment of a dimension chain is tagged
 * with a parameter key through PvParam.Tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    /// <summary>Mặt bằng, mặt cắt, thống kê thép và lưới trục của móng / đài / giằng</summary>
    public static class Views
    {
        /// <summary>
        /// Forwards a setting key to Ctx.G. Every numeric setting used here, such as scales, covers
        /// and mode flags, is read through this call each time it is needed, so the values depend
        /// on the active Ctx.Mode.
        /// </summary>
        static double G(string k) { return Ctx.G(k); }
        /// <summary>
        /// Forwards to Calc.I. It turns mm values into the text used in labels and notes.
        /// </summary>
        static string I(double v) { return Calc.I(v); }
        /// <summary>
        /// Packs an (x, y) pair into a two-element array, which is the point form used by every
        /// polyline and callout list in this class.
        /// </summary>
        static double[] pt(double x, double y) { return new[] { x, y }; }

        /// <summary>Mặt bằng móng / đài cọc (tâm cột ở gốc, bản vẽ cùng tỉ lệ)</summary>
        public static Dwg PlanPad(Mong it, Res r)
        {
            // p is indexed by name throughout, e.g. "A", "B", "ex". SecStrip1 receives the same
            // it.P as a Dictionary<string, double>, so a missing key throws KeyNotFoundException
            // instead of returning zero.
            var p = it.P;
            double S = G("sDet"); double a = G("a"), c = G("c"), el = G("el");
            var d = new Dwg(S);
            // Only pile caps (Type "coc") can have a cut outline or a second column. For any other
            // type both flags below are false and the plain rectangle path is taken.
            bool isC = it.Type == "coc";
            // The plan origin is the centre of the base. hx and hy are half sizes, and ex and ey
            // place the column centre relative to that origin.
            double hx = p["A"] / 2, hy = p["B"] / 2, ex = p["ex"], ey = p["ey"];
            // The 0.5 mm tolerance keeps float noise from counting as eccentricity. For example,
            // ex = 0.3 and ey = 0 give no base-centre cross and no eccentricity note.
            bool shift = Math.Abs(ex) > 0.5 || Math.Abs(ey) > 0.5;

            bool cut = isC && PadShape.Cut(p), col2 = isC && PadShape.Col2(p);
            if (cut)
            {
                // The outline on layer LOT is the base outline pushed out by el. The concrete
                // outline itself uses offset 0.
                d.P(PadShape.Outline(p, el), true, "LOT", "DASHED");
                d.P(PadShape.Outline(p, 0), true, "BT");
            }
            else
            {
                d.R(-hx - el, -hy - el, hx + el, hy + el, "LOT", "DASHED");
                d.R(-hx, -hy, hx, hy, "BT");
            }
            // For a non-pile pad whose h exceeds r.H1, the top is sloped. The code adds the
            // top-face rectangle from r.Xt0..Xt1 × r.Yt0..Yt1 and links each base corner to the
            // matching top corner.
            if (!isC && p["h"] > r.H1)
            {
                double[] X = { r.Xt0, r.Xt1 };
                double[] Y = { r.Yt0, r.Yt1 };
                d.R(r.Xt0, r.Yt0, r.Xt1, r.Yt1, "BT");
                for (int i = 0; i < 2; i++)
                    for (int j = 0; j < 2; j++)
                    {
                        double x = i == 0 ? -hx : hx, y = j == 0 ? -hy : hy;
                        // A corner link is skipped only when both coordinates are within 1 mm of
                        // the top corner, which means there is no slope at that corner. Example:
                        // hx = 600, Xt1 = 600, hy = 500, Yt1 = 300 still draws the link because y
                        // differs by 200.
                        if (Math.Abs(x - X[i]) > 1 || Math.Abs(y - Y[j]) > 1) d.L(x, y, X[i], Y[j], "BT");
                    }
            }
            if (isC)
                foreach (var q in r.Piles)
                {
                    // The pile radius is half of Dc. When shape > 0 the pile goes through d.C;
                    // otherwise it is a square of side Dc on the same centre.
                    double rad = p["Dc"] / 2, x = q[0], y = q[1];
                    if (p["shape"] > 0) d.C(x, y, rad, "COC", "DASHED");
                    else d.R(x - rad, y - rad, x + rad, y + rad, "COC", "DASHED");
                    d.L(x - rad * 0.5, y, x + rad * 0.5, y, "TRUC");   // chữ thập tâm cọc
                    d.L(x, y - rad * 0.5, x, y + rad * 0.5, "TRUC");
                }
            // thép đáy: vẽ trong một phần tư mặt bằng, từ tâm cột ra mép
            var b1 = r.BarOf("b1"); var b2 = r.BarOf("b2");
            // The "v" entries are a second bar record per direction. Counts from both records are
            // added to size the grid, and a missing record contributes 0.
            var b1v = r.BarOf("b1v"); var b2v = r.BarOf("b2v");
            // ys are the positions of the b1 bars across the B side, inset by the cover a at each
            // edge. xs are the positions of the b2 bars across the A side.
            double[] ys = Calc.Spread(p["B"] - 2 * a, b1 != null ? b1.N + (b1v != null ? b1v.N : 0) : 0);
            double[] xs = Calc.Spread(p["A"] - 2 * a, b2 != null ? b2.N + (b2v != null ? b2v.N : 0) : 0);
            // On a cut outline, positions come from PadShape.Pos with spacings s1 and s2 instead.
            // If only the "v" record exists, it stands in so that the null checks below still draw
            // the bars.
            if (cut)
            {
                ys = PadShape.Pos(p, true, p["s1"]);
                xs = PadShape.Pos(p, false, p["s2"]);
                if (b1 == null) b1 = b1v; if (b2 == null) b2 = b2v;
            }
            // qx and qy choose the plan quadrant where bars are drawn: the side of the column with
            // more room. Example: hx = 1000 and ex = 200 give 800 on the +x side and 1200 on the
            // −x side, so qx = −1.
            int qx = (hx - ex) >= (hx + ex) ? 1 : -1, qy = (hy - ey) >= (hy + ey) ? 1 : -1;

            // mặt bằng bị cắt cạnh: thanh thép theo biên thật của đế (xem PadShape.Chord)
            var inner = cut ? PadShape.Outline(p, -a) : null;
            // These are the bar run lengths of an uncut base. They are the reference for deciding
            // whether a bar on a cut outline is full length.
            double fullX = p["A"] - 2 * a, fullY = p["B"] - 2 * a;
            // chord(v, tx) gives the [min, max] extent of a bar at coordinate v. tx = true means
            // the bar runs along x at y = v. For a rectangle the extent is fixed; for a cut
            // outline PadShape.Chord may return null, and recY and recX drop such positions.
            Func<double, bool, double[]> chord = (v, tx) =>
            {
                if (!cut) return tx ? new[] { -hx + a, hx - a } : new[] { -hy + a, hy - a };
                return PadShape.Chord(inner, v, tx);
            };
            // A bar is kept when it lies on the chosen side of the column axis, with a 1 mm
            // tolerance, and has a chord. Example: with qy = 1 and ey = 0, y = −0.5 is kept and y
            // = −200 is dropped.
            double[] recY = ys.Where(y => (y - ey) * qy >= -1 && chord(y, true) != null).ToArray();
            double[] recX = xs.Where(x => (x - ex) * qx >= -1 && chord(x, false) != null).ToArray();
            // xEdge and yEdge return the chord end on the chosen side. They are only called for
            // positions already filtered into recY or recX, so the chord is not null.
            Func<double, double> xEdge = y => { var yc = chord(y, true); return qx > 0 ? yc[1] : yc[0]; };
            Func<double, double> yEdge = x => { var xc = chord(x, false); return qy > 0 ? xc[1] : xc[0]; };
            // A bar is drawn from the column axis out to its edge only when that edge lies
            // strictly beyond the axis in the quadrant direction.
            if (b1 != null)
                foreach (double y in recY)
                    if ((xEdge(y) - ex) * qx > 0) d.L(ex, y, xEdge(y), y, "THEPMB");
            if (b2 != null)
                foreach (double x in recX)
                    if ((yEdge(x) - ey) * qy > 0) d.L(x, ey, x, yEdge(x), "THEPMB");
            // nx and ny are the column half sizes. The inner rectangle is inset by c on layer
            // THEP, and r.Nb.Pts gives the column bar centres drawn at diameter dc.
            double nx = p["bc"] / 2, ny = p["hc"] / 2;
            var colRect = Dwg.Rect(ex - nx, ey - ny, ex + nx, ey + ny);
            d.P(colRect, true, "BT");
            d.Hatch(colRect, "ANSI31", 0.6);
            d.R(ex - nx + c, ey - ny + c, ex + nx - c, ey + ny - c, "THEP");
            foreach (var q in r.Nb.Pts) d.Bar(q[0], q[1], p["dc"]);
            // The second column needs both col2 and r.Nb2. Its hatch is rotated by rot2, and its
            // inset rectangle uses the same cover c as the main column.
            if (col2 && r.Nb2 != null)
            {
                var col2Rect = PadShape.Col2Rect(p, 0);
                d.P(col2Rect, true, "BT");
                d.Hatch(col2Rect, "ANSI31", 0.6, p["rot2"]);
                d.P(PadShape.Col2Rect(p, c), true, "THEP");
                foreach (var q in r.Nb2.Pts) d.Bar(q[0], q[1], p["dc2"]);
            }

            // trục qua tâm cột
            double bx = hx + el + 10 * G("sDet"), by = hy + el + 10 * G("sDet");
            d.L(-bx, ey, bx, ey, "TRUC", "CENTER");
            d.L(ex, -by, ex, by, "TRUC", "CENTER");
            // When the column is off-centre, a short cross at 30% of the half sizes marks the base
            // centre at the origin, separate from the column axes.
            if (shift)
            {
                d.L(-hx * 0.3, 0, hx * 0.3, 0, "TRUC");
                d.L(0, -hy * 0.3, 0, hy * 0.3, "TRUC");
            }
            // cắt 1-1, 2-2
            double d1x = hx + el + 3 * G("sDet"), d1y = hy + el + 3 * G("sDet");
            double d2x = hx + el + 23 * G("sDet"), d2y = hy + el + 19 * G("sDet");
            d.SecMark(-d2x, ey, -1, 0, "1", 0, 1);
            d.SecMark(d1x, ey, 1, 0, "1", 0, 1);
            d.SecMark(ex, -d2y, 0, -1, "2", -1, 0);
            d.SecMark(ex, d1y, 0, 1, "2", -1, 0);

            // kích thước: chuỗi mép đế / cột / cọc, rồi chuỗi lớp lót
            var us = new List<double> { -hx, hx, ex - nx, ex + nx };   // toạ độ x
            var vs = new List<double> { -hy, hy, ey - ny, ey + ny };   // toạ độ y
            bool mn = G("kcMongNhan") > 0;
            if (isC) { us.AddRange(r.Piles.Select(q => q[0]).Where(v => !mn || Math.Abs(v - ex) > 1)); vs.AddRange(r.Piles.Select(q => q[1]).Where(v => !mn || Math.Abs(v - ey) > 1)); }
            if (cut) { us.Add(-hx + p["vx"]); us.Add(hx - p["vx"]); vs.Add(hy - p["vy"]); }
            if (col2) { us.Add(p["ex2"]); vs.Add(p["ey2"]); }
            // Two segments match when both ends agree within 0.5 mm. This absorbs rounding in the
            // computed stations.
            Func<double, double, double, double, bool> seg = (u0, u1, w0, w1) => Math.Abs(u0 - w0) < 0.5 && Math.Abs(u1 - w1) < 0.5;
            // key maps a dimension segment to the parameter it edits. Edge-to-column segments pass
            // factor 2 and an offset so that 2 × length + offset equals the side. Example: A =
            // 2000, ex = 100, bc = 400 gives −1000..−100 = 900, and 2·900 + (400 − 200) = 2000.
            Func<bool, double, double, string> key = (hor, u0, u1) =>
            {
                double off = hor ? hx : hy, elf = hor ? ex : ey, ck = hor ? nx : ny;
                string W = hor ? "A" : "B";
                if (seg(u0, u1, -off - el, -off) || seg(u0, u1, off, off + el)) return "g:el";
                if (seg(u0, u1, -off, off)) return W;
                if (seg(u0, u1, elf - ck, elf + ck)) return hor ? "bc" : "hc";
                if (seg(u0, u1, -off, elf - ck)) return PvParam.MapKey(W, 2, 2 * ck - 2 * elf, "Mép đế → cổ móng (đổi cạnh " + W + ")");
                // This is the mirror case: length = hx − ex − nx. With the same numbers, 2·700 +
                // (400 + 200) = 2000.
                if (seg(u0, u1, elf + ck, off)) return PvParam.MapKey(W, 2, 2 * ck + 2 * elf, "Cổ móng → mép đế (đổi cạnh " + W + ")");
                return null;
            };
            // For each consecutive pair of stations, the entity count is taken before the
            // dimension call. PvParam.Tag then receives that count and the key, which may be null
            // when no parameter matches the segment.
            Action<bool, List<double>, double, double> ch = (hor, ws, r0, r1) =>
            {
                for (int i = 0; i + 1 < ws.Count; i++)
                {
                    int before = d.Es.Count;
                    if (hor) d.DimH(ws[i], ws[i + 1], r0, r1); else d.DimV(ws[i], ws[i + 1], r0, r1);
                    PvParam.Tag(d, before, key(hor, ws[i], ws[i + 1]));
                }
            };
            // The first two rows use the de-duplicated stations at 11 × S outside the base. The
            // next two dimension only the LOT overhangs and the base width at 18 × S.
            ch(true, Calc.Uniq(us).ToList(), -hy, -hy - el - 11 * S);
            ch(false, Calc.Uniq(vs).ToList(), -hx, -hx - el - 11 * S);
            ch(true, new List<double> { -hx - el, -hx, hx, hx + el }, -hy - el, -hy - el - 18 * S);
            ch(false, new List<double> { -hy - el, -hy, hy, hy + el }, -hx - el, -hx - el - 18 * S);

            // tiêu thép (thanh dài đủ và thanh bị cắt ghi riêng)
            var co = new List<Co>();
            // mp splits the bars of one direction into full-length and shortened groups and adds
            // one grouped callout per non-empty group. Each bar's anchor sits 80% of the way from
            // the column axis to its drawn end.
            Action<Bar, Bar, double[], bool> mp = (bf, bv, pos, tx) =>
            {
                if (bf == null || pos.Length == 0) return;
                double full = tx ? fullX : fullY;
                // A bar is full when its chord is at least the uncut run minus 1 mm. On a
                // rectangle every bar passes, so only one group is produced.
                Func<double, bool> isFull = v => { var cv = chord(v, tx); return cv[1] - cv[0] >= full - 1; };
                foreach (var part in new[] { pos.Where(isFull).ToArray(), pos.Where(v => !isFull(v)).ToArray() })
                {
                    if (part.Length == 0) continue;
                    var pts = tx ? part.Select(v => pt(ex + (xEdge(v) - ex) * 0.8, v)).ToList()
                                 : part.Select(v => pt(v, ey + (yEdge(v) - ey) * 0.8)).ToList();
                    // A shortened group on a cut outline takes its mark and label from the "v"
                    // record when there is one, otherwise from the full record.
                    co.Add(Co.Group(pts, (cut && !isFull(part[0]) ? (bv ?? bf) : bf).Mk, (cut && !isFull(part[0]) ? (bv ?? bf) : bf).Lab));
                }
            };
            // The full record falls back to b1v here. It is looked up again rather than reusing
            // b1, which may already have been replaced above.
            mp(r.BarOf("b1") ?? b1v, b1v, recY, true);
            mp(r.BarOf("b2") ?? b2v, b2v, recX, false);
            // In kcMongNhan mode, callouts anchored in the band around the column's y axis are
            // moved to another bar of their group (see AvoidBand).
            if (mn) AvoidBand(co, ey - 1.5 * S, ey + 7 * S);
            d.Callouts(co, hx + el + 14 * S);

            // ghi chú
            double y0 = -hy - el - (mn ? 33 : 30) * S, y1 = -hy - el - (mn ? 47 : 44) * S;
            // The pile note gives the count, the size ("D" + Dc for round piles, Dc×Dc otherwise)
            // and Lc with up to two decimals.
            if (isC) { d.T(0, y1, r.Piles.Count + (p["shape"] > 0 ? " cọc D" + I(p["Dc"]) : " cọc " + I(p["Dc"]) + "x" + I(p["Dc"])) + ", L = " + p["Lc"].ToString("0.##", Calc.IC) + " m", 2.5, 'c', 'b', 0, "COC"); y1 -= 5 * G("sDet"); }
            if (shift) { d.T(0, y1, "Móng lệch tâm: ex = " + I(ex) + ", ey = " + I(ey) + " (tâm cột so với tâm " + (isC ? "đài" : "đế") + ")", 2.5); y1 -= 5 * G("sDet"); }
            if (col2) d.T(0, y1, "Cột 2: " + I(p["bc2"]) + "x" + I(p["hc2"]) + ", tâm x = " + I(p["ex2"]) + ", y = " + I(p["ey2"]) + (Math.Abs(p["rot2"]) > 0.05 ? ", xoay " + p["rot2"].ToString("0.#", Calc.IC) + "°" : ""), 2.5);
            d.Title(0, y0, "MẶT BẰNG " + (isC ? "ĐÀI CỌC " : "MÓNG ") + it.Name);
            return d;
        }

        /// <summary>Tiêu nằm trong dải [y0, y1] có nhiều điểm chỉ: chuyển điểm gốc sang điểm ngoài dải (ưu tiên phía trên)</summary>
        static void AvoidBand(List<Co> co, double y0, double y1)
        {
            foreach (var c in co.Where(q => q != null))
            {
                // Only callouts whose anchor Ty lies inside [y0, y1] and that have extra points
                // are changed. The nearest point above the band is preferred; if there is none,
                // the nearest point below is used.
                if (c.Ty < y0 || c.Ty > y1 || c.More.Count == 0) continue;
                var up = c.More.Where(q => q[1] > y1).OrderBy(q => q[1]).FirstOrDefault();      // trên dải, càng sát càng tốt
                var dn = c.More.Where(q => q[1] < y0).OrderByDescending(q => q[1]).FirstOrDefault();
                var tgt = up ?? dn;
                if (tgt != null)
                {
                    // The anchor is swapped instead of deleted, so the group still lists every
                    // bar. Example with S = 20: band [−30, 140], Ty = 0, More y = {−300, 400}
                    // moves the anchor to 400 and puts 0 into More.
                    c.More.Remove(tgt);
                    c.More.Add(new[] { c.Tx, c.Ty });
                    c.Tx = tgt[0]; c.Ty = tgt[1];
                }
            }
        }

        /// <summary>Đặt tiêu bên phải mặt cắt, xếp theo cao độ, giãn cách tối thiểu gap</summary>
        static void CalloutsNearH(Dwg d, List<Co> list, Func<double, double> edgeX, double off, double gap)
        {
            // Callouts are ordered by preferred height, which is Py when set and otherwise Ty,
            // then by Tx. Each label height Ly is at least the previous one plus gap × S. That
            // step is multiplied by 1.45 when SplitLab gives a non-empty second part for this
            // label or the one before.
            double c = d.S;
            Func<Co, double> pref = co => double.IsNaN(co.Py) ? co.Ty : co.Py;
            list = list.Where(co => co != null).OrderBy(pref).ThenBy(co => co.Tx).ToList();
            double last = -1e18; bool lastSheet = false;
            // Example: gap 7.5 and S = 20 give a step of 150. Two plain callouts with preferred
            // heights 100 and 120 get Ly = 100 and 250.
            foreach (var co in list) { Dwg.SplitLab(co.Lab, out _, out var ls); bool sh = ls != ""; co.Ly = Math.Max(pref(co), last + gap * c * ((sh || lastSheet) ? 1.45 : 1)); last = co.Ly; lastSheet = sh; }
            foreach (var co in list)
            {
                bool keyed = !double.IsNaN(co.Py);
                // Callouts with a preset Py measure the outline edge only at label height. The
                // others take the larger edge at anchor height and at label height, so the leader
                // clears the outline at both.
                double ex = keyed ? edgeX(co.Ly) : Math.Max(edgeX(co.Ty), edgeX(co.Ly));
                // The shelf starts off × S beyond the edge. x0, 1.2 × S before it, is where a
                // keyed leader turns horizontal.
                double x1 = ex + off * c, x0 = x1 - 1.2 * c;
                double bx = co.Tx, by = co.Ty;
                if (co.More.Count > 0)
                {
                    // nhóm thanh: một đường dóng chung
                    var ln = d.GroupLine(co, x1, co.Ly);
                    if (ln == null) { d.Shelf(x1, co.Ly, co.No, co.Lab, true); continue; }
                    bx = ln[0]; by = ln[1];
                }
                else d.Tick(co.Tx, co.Ty);
                // If the label row matches the anchor height within 0.5, one straight leader is
                // used. Keyed callouts run diagonally to x0 and then horizontally. Others first
                // run out past the edge by 0.8 × S, then diagonally to the label row, then on to
                // x1.
                if (Math.Abs(co.Ly - by) < 0.5) d.L(bx, by, x1, co.Ly, "KT");
                else if (keyed) { if (bx < x0) { d.L(bx, by, x0, co.Ly, "KT"); d.L(x0, co.Ly, x1, co.Ly, "KT"); } else d.L(bx, by, x1, co.Ly, "KT"); }
                else
                {
                    // đi ngang ra ngoài mép rồi dóng chéo lên hàng chữ
                    double tx = Math.Max(bx, ex + 0.8 * c), tm = Math.Max(tx, x0);
                    d.L(bx, by, tx, by, "KT"); d.L(tx, by, tm, co.Ly, "KT");
                    if (tm < x1) d.L(tm, co.Ly, x1, co.Ly, "KT");
                }
                d.Shelf(x1, co.Ly, co.No, co.Lab, true);
            }
        }

        /// <summary>Mặt cắt móng / đài theo X (1-1) hoặc Y (2-2): đế, cổ, lớp lót, cọc, thép đáy, thép trên, thép chờ cột, kích thước và cao độ</summary>
        public static Dwg SecPad(Mong it, Res r, bool X)
        {
            // X selects section 1-1, which uses A, bc and ex; otherwise section 2-2 uses B, hc and
            // ey. htop is the top of the base body, h1 the height at its outer edge, and zc = htop
            // + r.Hc the top of the neck.
            var p = it.P;
            double S = G("sDet"), a = G("a"), c = G("c"), tl = G("tl"), el = G("el");
            var d = new Dwg(S);
            bool isC = it.Type == "coc", mn = G("kcMongNhan") > 0;
            double W = X ? p["A"] : p["B"], bw = X ? p["bc"] : p["hc"];
            double htop = isC ? p["H"] : p["h"], h1 = isC ? p["H"] : r.H1;
            double cx = X ? p["ex"] : p["ey"];
            // For pile caps the top face ends at the column faces. For pads it spans the sloped
            // top face from Res.
            double tL = isC ? cx - bw / 2 : X ? r.Xt0 : r.Yt0;
            double tR = isC ? cx + bw / 2 : X ? r.Xt1 : r.Yt1;
            double zc = htop + r.Hc;
            double nL = cx - bw / 2, nR = cx + bw / 2;
            // The outline runs bottom-left, bottom-right, up the right edge, along the optional
            // slope, up and across the neck, then back down the left side. Dwg.RightEdge(pts)
            // later reads this same list for callouts and the ground line, so the order of points
            // matters.
            var pts = new List<double[]> { pt(-W / 2, 0), pt(W / 2, 0), pt(W / 2, h1) };
            if (htop > h1) pts.Add(pt(tR, htop));
            pts.Add(pt(nR, htop));
            if (r.Hc > 0) { pts.Add(pt(nR, zc)); pts.Add(pt(nL, zc)); }
            pts.Add(pt(nL, htop));
            if (htop > h1) pts.Add(pt(tL, htop));
            pts.Add(pt(-W / 2, h1));
            d.P(pts, true, "BT");

            // sàn liền đài: hai đoạn sàn ngắn hai bên, có nét cắt
            bool cut = isC && PadShape.Cut(p);
            bool col2 = isC && PadShape.Col2(p) && r.Nb2 != null;
            // vsn is the slab thickness read through PadShape.Pv. When it is positive, 450 mm
            // stubs are added on both sides, flush with the cap top.
            double vsn = isC ? PadShape.Pv(p, "hsan") : 0;
            if (vsn > 0)
            {
                double w = 450, ro = htop, rd = ro - vsn;
                foreach (int s in new[] { -1, 1 })
                {
                    double x0 = s * W / 2, x1 = s * (W / 2 + w);
                    d.L(x0, ro, x1, ro, "BT"); d.L(x0, rd, x1, rd, "BT");
                    // The break zigzag size is min(0.18 × vsn, 2.5 × S). Example: vsn = 100 and S
                    // = 20 give min(18, 50) = 18.
                    double ym = (ro + rd) / 2, sd = Math.Min(vsn * 0.18, 2.5 * S);
                    d.P(new List<double[]> { pt(x1, ro + sd), pt(x1, ym + sd), pt(x1 + s * sd, ym + sd * 0.4), pt(x1 - s * sd, ym - sd * 0.4), pt(x1, ym - sd), pt(x1, rd - sd) }, false, "BT");
                    if (s < 0) d.T(x0 - 0.35 * w, ym, "SÀN", 2, 'c', 'm');
                }
            }

            // lót + cọc
            double zTop = -tl;
            // pos stays null for pads. Later uses of pos are guarded by isC.
            double[] pos = null;
            if (isC)
            {
                double dc = p["Dc"];
                // Pile coordinates along the cut direction are de-duplicated, so piles in
                // different rows at the same x appear once.
                pos = Calc.Uniq(r.Piles.Select(q => X ? q[0] : q[1]));
                // For pile caps, the bottom of the drawing drops by max(900, 2.5 × Dc) below the
                // lean layer so the pile stubs show. Example: Dc = 300 gives 900 and Dc = 400
                // gives 1000.
                zTop = -tl - Math.Max(900, 2.5 * dc);
                // The lean hatch starts as one span and each pile removes its width from any span
                // it overlaps. Example: span [−1100, 1100] with a 300 pile at 0 becomes [−1100,
                // −150] and [150, 1100].
                var segs = new List<double[]> { pt(-W / 2 - el, W / 2 + el) };
                foreach (var x in pos)
                {
                    var nsg = new List<double[]>();
                    foreach (var s in segs)
                        if (x + dc / 2 <= s[0] || x - dc / 2 >= s[1]) nsg.Add(s);
                        else { if (x - dc / 2 > s[0]) nsg.Add(pt(s[0], x - dc / 2)); if (x + dc / 2 < s[1]) nsg.Add(pt(x + dc / 2, s[1])); }
                    segs = nsg;
                }
                foreach (var s in segs) d.HatchLot(s[0], -tl, s[1]);
                foreach (var x in pos)
                {
                    // Pile faces run from the embedment level ngam down to zTop. The pile head is
                    // dashed at ngam, and two exposed bars 45 mm inside the faces rise dap above
                    // it.
                    d.L(x - dc / 2, p["ngam"], x - dc / 2, zTop, "COC");
                    d.L(x + dc / 2, p["ngam"], x + dc / 2, zTop, "COC");
                    d.L(x - dc / 2, p["ngam"], x + dc / 2, p["ngam"], "COC", "DASHED");
                    d.Brk(x - dc / 2, x + dc / 2, zTop);
                    foreach (var s in new[] { -1, 1 }) d.L(x + s * (dc / 2 - 45), p["ngam"], x + s * (dc / 2 - 45), p["ngam"] + p["dap"], "THEP");
                }
                // The pile label is placed left of the first distinct pile position, halfway
                // between zTop and −tl.
                d.T(pos[0] - dc / 2 - 1.5 * S, (zTop - tl) / 2,
                    p["shape"] > 0 ? "CỌC D" + I(dc) : "CỌC " + I(dc) + "x" + I(dc), 2.5, 'r', 'm', 0, "COC");
            }
            else
            {
                d.HatchLot(-W / 2 - el, -tl, W / 2 + el);
            }
            if (mn) Views2.LotNoteFree(d, -W / 2, el, tl); else d.LotNote(-W / 2 - el / 2, -tl / 2, -W / 2 - el - 3 * S, -tl - 9 * S);

            // thép đáy: lớp dưới b1, lớp trên b2
            double an = isC ? p["aDay"] : a;
            double ar = an + p["d1"] / 2, zD = an + p["d1"] + p["d2"] / 2;
            var b1 = r.BarOf("b1") ?? r.BarOf("b1v");
            var b2 = r.BarOf("b2") ?? r.BarOf("b2v");
            // ay is the bar running along the cut, drawn as a hooked line. bb crosses the cut and
            // is drawn as dots. In 1-1 the lower layer b1 runs along the cut; in 2-2 it is b2 in
            // the upper layer.
            var ay = X ? b1 : b2;
            var bb = X ? b2 : b1;
            double zb = X ? ar : zD, zD2 = X ? zD : ar;
            // Bars end at the cover a from each face, and the hooks rise by moc.
            double xe = W / 2 - a;
            double moc = p["moc"];
            var co = new List<Co>();
            var inner = cut ? PadShape.Outline(p, -a) : null;            // biên thật của đế bị cắt
            // This is the cross coordinate of the cut plane, i.e. the column centre line. It
            // decides whether the longitudinal bar shown in this section is full length.
            double bf = X ? p["ey"] : p["ex"];
            // On a rectangle every bar is full. On a cut outline a bar is full when its chord
            // reaches the side length minus 2a minus 1 mm; a null chord counts as shortened.
            Func<double, bool, bool> full = (v, tx) =>   // thanh ở vị trí v có dài đủ cạnh đế?
            {
                if (!cut) return true;
                var ch = PadShape.Chord(inner, v, tx);
                return ch != null && ch[1] - ch[0] >= (tx ? p["A"] : p["B"]) - 2 * a - 1;
            };
            // pick prefers the base key for full bars and the "v" key for shortened ones, each
            // falling back to the other.
            Func<string, bool, Bar> pick = (k, f) => f ? r.BarOf(k) ?? r.BarOf(k + "v") : r.BarOf(k + "v") ?? r.BarOf(k);
            // addRow draws every dot, then adds separate callouts for the full and shortened bars.
            // It tests with !X because the crossing bars run perpendicular to the cut.
            Action<string, double[], double, double> addRow = (k, xs, z, dd) =>
            {
                foreach (var vb in xs) d.Bar(vb, z, dd);
                foreach (var grp in new[] { true, false })
                {
                    var row = xs.Where(x => full(x, !X) == grp).ToList();
                    var bar = pick(k, grp);
                    if (row.Count > 0 && bar != null) co.Add(Co.Group(row.Select(x => pt(x, z)).ToList(), bar.Mk, bar.Lab));
                }
            };
            if (ay != null)
            {
                d.P(new List<double[]> { pt(-xe, zb + moc), pt(-xe, zb), pt(xe, zb), pt(xe, zb + moc) }, false, "THEP");
                // For pile caps, the label of the longitudinal bar follows whether the bar on the
                // column line is full. If the lookup gives nothing, ay is used.
                var bi = isC ? pick(X ? "b1" : "b2", full(bf, X)) : null; if (bi == null) bi = ay;
                co.Add(new Co(xe, zb, bi.Mk, bi.Lab));
            }
            if (bb != null)
            {
                // Crossing positions come from PadShape.Pos with spacing s2 or s1 for pile caps,
                // and from Calc.Spread over W − 2a with the bar count for pads.
                double[] pb = isC ? PadShape.Pos(p, !X, X ? p["s2"] : p["s1"]) : Calc.Spread(W - 2 * a, bb.N);
                if (isC)
                {
                    addRow(X ? "b2" : "b1", pb, zD2, bb.D);
                }
                else
                {
                    foreach (var x in pb) d.Bar(x, zD2, bb.D);
                    co.Add(Co.Group(pb.Select(x => pt(x, zD2)).ToList(), bb.Mk, bb.Lab));
                }
            }

            // thép trên đài
            double hTop = h1;
            if (p["top"] > 0)
            {
                var br = r.BarOf("t1") ?? r.BarOf("t1v"); var bs = r.BarOf("t2") ?? r.BarOf("t2v");
                // The top cover is PadShape.TopA for pile caps and a for pads. at is the upper top
                // layer and ds the one below it. The hooks here point down by mocT.
                double at = h1 - (isC ? PadShape.TopA(p) : a) - p["d3"] / 2, ds = at - p["d3"];
                var by = X ? br : bs; var bwT = X ? bs : br; double zy = X ? at : ds, zw = X ? ds : at;
                if (by != null)
                {
                    d.P(new List<double[]> { pt(-xe, zy - p["mocT"]), pt(-xe, zy), pt(xe, zy), pt(xe, zy - p["mocT"]) }, false, "THEP");
                    var bi = isC ? pick(X ? "t1" : "t2", full(bf, X)) : null; if (bi == null) bi = by;
                    co.Add(new Co(xe, zy, bi.Mk, bi.Lab));
                }
                if (bwT != null)
                {
                    double[] pb = isC ? PadShape.Pos(p, !X, p["s3"]) : Calc.Spread(W - 2 * a, bwT.N);
                    if (isC)
                    {
                        addRow(X ? "t2" : "t1", pb, zw, bwT.D);
                    }
                    else
                    {
                        foreach (var x in pb) d.Bar(x, zw, bwT.D);
                        co.Add(Co.Group(pb.Select(x => pt(x, zw)).ToList(), bwT.Mk, bwT.Lab));
                    }
                }
                hTop = ds;
            }

            // thép cạnh đài
            if (isC && p["nS"] > 0)
            {
                var br = r.BarOf("sd");
                // nS side bars are spaced with Calc.Range from 120 above the bottom mesh to 120
                // below the top mesh, or below h1 − a without a top mesh. They are drawn on both
                // faces; the callout uses the right face only.
                double[] ss = Calc.Range(zD + 120, (p["top"] > 0 ? hTop : h1 - a) - 120, (int)p["nS"]);
                foreach (double z in ss) { d.Bar(-xe, z, p["dS"]); d.Bar(xe, z, p["dS"]); }
                if (br != null && ss.Length > 0) co.Add(Co.Group(ss.Select(z => pt(xe, z)).ToList(), br.Mk, br.Lab));
            }

            // thép chờ cột (nối so le: nhánh cao xen nhánh thấp)
            var nb = r.Nb; var col = X ? nb.Xs : nb.Ys;
            // The bases of the starter bars sit on top of the bottom mesh. The lower branch rises
            // to the neck top plus hCho plus the lap length Tcvn.ColLap gives for dc.
            double zb3 = zD + p["d2"] / 2;         // chân thép chờ đặt trên lưới đáy
            double lap = Tcvn.ColLap(p["dc"]);
            double yT = zc + PadShape.Pv(p, "hCho") + lap;            // nhánh thấp
            var f1 = r.BarOf("nk"); var f2 = r.BarOf("nk2"); var bt = r.BarOf("st");
            // The higher branch is raised by Calc.ShiftOf only when a second starter record nk2
            // exists. Otherwise both heights are equal and every bar looks the same.
            double yT2 = f2 != null ? yT + Calc.ShiftOf(p, lap, p["dc"]) : yT;
            int[] lv = new int[col.Length];
            // Levels alternate by index. In kcMongNhan mode with nk2, section 2-2 shifts the
            // parity by Xs.Length − 1. Example: with 4 bars in Xs, the 2-2 pattern starts at level
            // 1 instead of 0.
            for (int i = 0; i < col.Length; i++) lv[i] = mn && f2 != null && !X ? (nb.Xs.Length - 1 + i) % 2 : i % 2;
            for (int idx = 0; idx < col.Length; idx++)
            {
                // The foot points away from the column axis. Bars within 1 mm of the axis
                // alternate by index, and the foot is flipped if it would pass the bar end ±xe.
                double x = col[idx], rm = x - cx; int s = rm > 1 ? 1 : rm < -1 ? -1 : (idx % 2 == 1 ? 1 : -1);
                if (x + s * p["chan"] > xe || x + s * p["chan"] < -xe) s = -s;
                d.P(new List<double[]> { pt(x + s * p["chan"], zb3), pt(x, zb3), pt(x, lv[idx] == 1 ? yT2 : yT) }, false, "THEP");
            }

            // đai cột: trong cổ móng và đai định vị trong đài
            var zs = new List<double>();
            // Neck stirrups appear only when the neck is taller than 50. They start 50 above htop
            // and step by sd up to 20 below zc.
            if (r.Hc > 50) for (double z = htop + 50; z <= zc - 20; z += p["sd"]) zs.Add(z);
            double z0 = htop - 60;
            // The positioning stirrup sits 60 below htop. In kcMongNhan mode with a top mesh it is
            // lowered further to clear the top mesh and its own diameter by 20.
            if (mn && p["top"] > 0) z0 = Math.Min(z0, hTop - p["d3"] / 2 - p["dd"] / 2 - 20);
            zs.Add(z0);
            // A second positioning stirrup goes 150 lower only if it stays more than 60 above the
            // starter bases.
            if (z0 - 150 > zb3 + 60) zs.Add(z0 - 150);
            foreach (double z in zs) d.L(nL + c, z, nR - c, z, "THEP");
            // trục tim cột
            if (Math.Abs(cx) > 0.5) d.L(cx, zTop - 3 * S, cx, yT + 4 * S, "TRUC", "CENTER");
            else if (mn && isC && pos.Any(v => Math.Abs(v - cx) <= 1)) d.L(cx, zTop - 3 * S, cx, 0, "TRUC", "CENTER");
            if (col2)        // thép chờ cột 2 khi mặt cắt đi qua cột 2
            {
                double x2 = X ? p["ey2"] : p["ex2"], r2 = Math.Max(p["bc2"], p["hc2"]) / 2;
                double cx2 = X ? p["ex2"] : p["ey2"];
                // The second column's starters appear only when its centre lies within half its
                // larger side of the cut plane through the main column.
                if (Math.Abs(x2 - (X ? p["ey"] : p["ex"])) < r2)
                {
                    var um = new List<double>();
                    foreach (var vb in Calc.Uniq(r.Nb2.Pts.Select(q => X ? q[0] : q[1])))
                        if (um.Count == 0 || vb - um[um.Count - 1] >= 2.5 * p["dc2"]) um.Add(vb);   // gộp các thanh trong một bó
                    double lap2 = Tcvn.ColLap(p["dc2"]); double yU = zc + PadShape.Pv(p, "hCho") + lap2, yU2 = yU + Calc.ShiftOf(p, lap2, p["dc2"]);
                    var f3 = r.BarOf("nk3"); var nk4 = r.BarOf("nk4"); var bt2 = r.BarOf("st2");
                    for (int i = 0; i < um.Count; i++)
                    {
                        double x = um[i], rm = x - cx2; int s = rm > 1 ? 1 : rm < -1 ? -1 : (i % 2 == 1 ? 1 : -1);
                        if (x + s * p["chan"] > xe || x + s * p["chan"] < -xe) s = -s;
                        d.P(new List<double[]> { pt(x + s * p["chan"], zb3), pt(x, zb3), pt(x, i % 2 == 1 && nk4 != null ? yU2 : yU) }, false, "THEP");
                    }
                    // The positioning stirrups of column 2 span the outermost bundles plus 40 on
                    // each side.
                    double w1 = um.Min() - 40, w2 = um.Max() + 40;
                    foreach (double z in (mn ? new[] { z0, z0 - 150 } : new[] { htop - 60, htop - 210 }))   // đai định vị cột 2
                        if (z > zb3 + 60) d.L(w1, z, w2, z, "THEP");
                    if (Math.Abs(cx2) > 0.5) d.L(cx2, zTop - 3 * S, cx2, yU + 4 * S, "TRUC", "CENTER");
                    // With nk4, the even bundles carry the low starter label at 55% of the rise
                    // and the odd ones the high label at 60% into the stagger. Without nk4, all
                    // bundles take the first label.
                    if (f3 != null) co.Add(Co.Group(um.Where((v, i) => i % 2 == 0 || nk4 == null).Select(v => pt(v, htop + (yU - htop) * 0.55)).ToList(), f3.Mk, f3.Lab));
                    if (nk4 != null) co.Add(Co.Group(um.Where((v, i) => i % 2 == 1).Select(v => pt(v, yU + (yU2 - yU) * 0.6)).ToList(), nk4.Mk, nk4.Lab));
                    if (bt2 != null) co.Add(Co.Group((mn ? new[] { z0 - 150, z0 } : new[] { htop - 210, htop - 60 }).Where(z => !mn || z > zb3 + 60).Select(z => pt(w2 - 40, z)).ToList(), bt2.Mk, mn ? I(bt2.N) + " đai Ø" + I(bt2.D) + " định vị" : bt2.Lab + " (đai định vị)"));
                }
            }

            // nhãn thép chờ và đai cột
            double cotCo = (p["cotDat"] - p["cotDay"]) * 1000;
            // The label anchor is clamped to [htop, zc]. With a neck, starter labels sit 75% of
            // the way toward the neck top; without one, they sit 45% of the way from zc up to the
            // low branch top.
            double yTagS = Math.Max(htop, Math.Min(zc, cotCo + 5 * S)), xLeadG = Math.Max(yTagS, zc - 2 * S);
            double yTag = r.Hc > 50 ? yTagS + (xLeadG - yTagS) * 0.75 : zc + (yT - zc) * 0.45;
            // Without a neck, starter callouts join the shared callout list. With a neck they go
            // through BarsTag at nR + 4 × S instead.
            if (r.Hc <= 50 && f1 != null)
            {
                if (f2 == null) co.Add(Co.Group(col.Select(x => pt(x, yTag)).ToList(), f1.Mk, f1.Lab));
                else { co.Add(Co.Group(col.Where((x, i) => lv[i] == 0).Select(x => pt(x, yTag)).ToList(), f1.Mk, f1.Lab)); co.Add(Co.Group(col.Where((x, i) => lv[i] == 1).Select(x => pt(x, zc + (yT2 - zc) * 0.75)).ToList(), f2.Mk, f2.Lab)); }
            }
            else if (f1 != null && f2 == null) d.BarsTag(col, yTag, nR + 4 * S, f1.Mk, f1.Lab);
            else if (f1 != null) { d.BarsTag(col.Where((x, i) => lv[i] == 0).ToList(), yTag, nR + 4 * S, f1.Mk, f1.Lab); d.BarsTag(col.Where((x, i) => lv[i] == 1).ToList(), zc + (yT2 - zc) * 0.75, nR + 4 * S, f2.Mk, f2.Lab); }
            // zs always holds z0, so it is never empty here. Without a neck, the stirrups get one
            // grouped callout at the column's inner face.
            if (bt != null && zs.Count > 0 && r.Hc <= 50) co.Add(Co.Group(zs.OrderBy(z => z).Select(z => pt(nR - c, z)).ToList(), bt.Mk, mn ? I(bt.N) + " đai Ø" + I(bt.D) + " định vị" : bt.Lab + " (đai định vị)"));
            else if (bt != null && zs.Count > 0)
            {
                // đai cổ móng: chọn khe trống gần giữa phần cổ nằm trên mặt đất
                var zsl = zs.OrderBy(z => z).ToList();
                double zTopFree = Math.Min(zc, cotCo) - 5 * S;
                double zMidFree = (htop + Math.Min(zc, cotCo)) / 2;
                var free = zsl.Where(z => z > htop + 3 * S && z < zTopFree).ToList();
                double hunt = free.Count > 0 ? free.OrderBy(z => Math.Abs(z - zMidFree)).First() : zsl[zsl.Count / 2];
                double xh = cx - (bw / 2 - c) * 0.45;
                double lead = hunt > htop ? nR + 10 * S : W / 2 + 4 * S;
                d.StirrupTag(xh, zsl, hunt, lead, bt.Mk, bt.Lab + (r.Hc > 50 ? "" : " (đai định vị)"));
            }

            // mặt đất tự nhiên
            double pileX = W / 2 + el + 8 * S;
            // gL and gR are the concrete edges at ground level. Above htop they are the neck
            // faces; between h1 and htop they are interpolated along the slope. Example: h1 = 300,
            // htop = 600, ground 450, W = 2000, tL = −300 give k = 0.5 and gL = −650.
            double gL = -W / 2, gR = W / 2;       // hai mép khối bê tông tại cao độ mặt đất
            if (cotCo >= htop) { gL = nL; gR = nR; }
            else if (cotCo > h1) { double k = (cotCo - h1) / (htop - h1); gL = -W / 2 + (tL + W / 2) * k; gR = W / 2 - (W / 2 - tR) * k; }
            // Ground is drawn only when it lies between the base bottom and the neck top. In
            // kcMongNhan mode the right part stops 3 × S past the outline at that height, capped
            // at pileX.
            if (cotCo > 0 && cotCo < zc) { d.Ground(-pileX, gL, cotCo); d.Ground(gR, mn ? Math.Min(pileX, Dwg.RightEdge(pts)(cotCo) + 3 * S) : pileX, cotCo); }

            // kích thước
            var us = new List<double> { -W / 2 - el, -W / 2, nL, nR, W / 2, W / 2 + el };
            if (isC) us.AddRange(pos.Where(v => !mn || Math.Abs(v - cx) > 1));
            string kW = X ? "A" : "B", kC = X ? "bc" : "hc";
            Func<double, double, double, double, bool> seg = (u0, u1, w0, w1) => Math.Abs(u0 - w0) < 0.5 && Math.Abs(u1 - w1) < 0.5;
            Func<double, double, string> keyH = (u0, u1) =>
            {
                if (seg(u0, u1, -W / 2 - el, -W / 2) || seg(u0, u1, W / 2, W / 2 + el)) return "g:el";
                if (seg(u0, u1, nL, nR)) return kC;
                // Same arithmetic as in the plan: the length is W/2 + cx − bw/2, and 2 × length +
                // (bw − 2cx) = W.
                if (seg(u0, u1, -W / 2, nL)) return PvParam.MapKey(kW, 2, bw - 2 * cx, "Mép đế → cổ móng (đổi cạnh " + kW + ")");
                if (seg(u0, u1, nR, W / 2)) return PvParam.MapKey(kW, 2, bw + 2 * cx, "Cổ móng → mép đế (đổi cạnh " + kW + ")");
                return null;
            };
            var uH = Calc.Uniq(us).ToList();
            for (int i = 0; i + 1 < uH.Count; i++)
            {
                int before = d.Es.Count;
                d.DimH(uH[i], uH[i + 1], zTop, zTop - 7 * S);
                PvParam.Tag(d, before, keyH(uH[i], uH[i + 1]));
            }
            int beforeW = d.Es.Count;
            d.DimH(-W / 2, W / 2, zTop, zTop - 14 * S);
            PvParam.Tag(d, beforeW, kW);

            // chuỗi bên trái: lót → đáy → mặt đế → đỉnh cổ
            string kH1 = isC ? "H" : Math.Abs(h1 - p["h1"]) < 0.5 ? "h1" : "h", kTo = "cotCo";
            Func<double, double, string> keyV = (u0, u1) =>
            {
                if (seg(u0, u1, -tl, 0)) return "g:tl";
                if (seg(u0, u1, 0, h1)) return kH1;
                // The sloped part passes factor 1 and offset h1, consistent with h = length + h1.
                if (!isC && seg(u0, u1, h1, htop)) return PvParam.MapKey("h", 1, h1, "Chiều cao phần vát (đổi h)");
                // For the neck segment, factor 0.001 and offset cotDay + htop/1000 match cotCo =
                // cotDay + (htop + length)/1000. Example: cotDay −1.5, htop 600, neck 700 give
                // −0.2.
                if (seg(u0, u1, htop, zc)) return PvParam.MapKey(kTo, 0.001, p["cotDay"] + htop / 1000, "Chiều cao cổ móng (đổi cốt đỉnh cổ)");
                return null;
            };
            var vH = Calc.Uniq(new double[] { -tl, 0, h1, htop, zc }).ToList();
            for (int i = 0; i + 1 < vH.Count; i++)
            {
                int before = d.Es.Count;
                d.DimV(vH[i], vH[i + 1], -W / 2 - el, -W / 2 - el - 7 * S);
                PvParam.Tag(d, before, keyV(vH[i], vH[i + 1]));
            }
            // cao độ đáy, đỉnh cổ và mặt đất
            double rodX = -W / 2 - el - 17 * S;
            int bt0 = d.Es.Count; d.Elev(rodX, 0, p["cotDay"]);
            PvParam.Tag(d, bt0, "cotDay");
            int bt1 = d.Es.Count;
            d.Elev(rodX, zc, p["cotCo"]);
            PvParam.Tag(d, bt1, "cotCo");
            if (cotCo > 0 && cotCo < zc)
            {
                double rx = mn ? (Math.Abs(cotCo) < 4 * S || Math.Abs(cotCo - zc) < 4 * S ? rodX - 16 * S : rodX) : gL - 3 * S;
                int bt2 = d.Es.Count;
                d.Elev(rx, cotCo, p["cotDat"]);
                PvParam.Tag(d, bt2, "cotDat");
            }
            // kcMongNhan mode uses the local CalloutsNearH layout; other modes use d.CalloutsNear.
            // Both receive the outline's right-edge function.
            if (mn) CalloutsNearH(d, co, Dwg.RightEdge(pts), 4, 7.5);
            else d.CalloutsNear(co, Dwg.RightEdge(pts), 4, 7.5);

            d.Title(0, zTop - 26 * S, (X ? "1 - 1" : "2 - 2") + " (" + it.Name + ")");
            if (mn && f1 != null && f2 != null) d.T(0, zTop - 32.5 * S, "Thép chờ (" + f1.Mk + ") thấp / (" + f2.Mk + ") cao xen kẽ theo chu vi cột", 2.5);
            return d;
        }

        /// <summary>Mặt cắt 1-1 móng băng: bản đáy, sườn (nếu có), thép đáy, thép sườn, đai, kích thước và cao độ</summary>
        public static Dwg SecStrip1(Mong it, Dictionary<string, double> p, Res r)
        {
            // Strip section: B is the width, bs the rib width at offset es, h1 the flange edge
            // height, h2 from Res, and H the overall height.
            double S = G("sDet"), a = G("a"), c = G("c"), tl = G("tl"), el = G("el");
            var d = new Dwg(S);
            double B = p["B"], bs = p["bs"], h1 = p["h1"], h2 = r.H2, H = r.H, es = p["es"];
            bool rib = r.Rib;
            double sL = es - bs / 2, sR = es + bs / 2;
            // With a rib, a flange side stops at h1 only when r.WR or r.WL is at least 1;
            // otherwise that side rises straight to H.
            var pts = rib
                ? new List<double[]> { pt(-B / 2, 0), pt(B / 2, 0), pt(B / 2, r.WR >= 1 ? h1 : H), pt(sR, h2), pt(sR, H), pt(sL, H), pt(sL, h2), pt(-B / 2, r.WL >= 1 ? h1 : H) }
                : new List<double[]> { pt(-B / 2, 0), pt(B / 2, 0), pt(B / 2, h1), pt(es, h2), pt(-B / 2, h1) };
            if (rib)
            {
                // When a flange is missing, its shoulder point is removed. The right removal runs
                // first, and pts.Count − 2 is evaluated afterwards, so it still picks the left
                // shoulder (sL, h2).
                if (r.WR < 1) pts.RemoveAt(3);
                if (r.WL < 1) pts.RemoveAt(pts.Count - 2);
            }
            d.P(pts, true, "BT");
            d.HatchLot(-B / 2 - el, -tl, B / 2 + el);
            d.LotNote(-B / 2 - el / 2, -tl / 2, -B / 2 - el - 3 * S, -tl - 9 * S);

            // z1 and z2 are the bottom layers above cover a. z3 is the rib bottom bars above the
            // stirrup dd, and z4 the top bars under cover c and the stirrup.
            double z1 = a + p["d1"] / 2, z2 = a + p["d1"] + p["d2"] / 2;
            double z3 = a + p["d1"] + p["dd"] + p["d3"] / 2, z4 = H - c - p["dd"] - p["d4"] / 2;
            var b1 = r.BarOf("b1"); var b2 = r.BarOf("b2");
            double xe = B / 2 - a;
            var co = new List<Co>();
            d.P(new List<double[]> { pt(-xe, z1 + p["moc"]), pt(-xe, z1), pt(xe, z1), pt(xe, z1 + p["moc"]) }, false, "THEP");
            co.Add(new Co(xe, z1, b1.Mk, b1.Lab));
            if (b2 != null && b2.N > 0)
            {
                // With a rib, the distribution bars are split into r.N2L left and r.N2R right,
                // stopping 50 short of the rib faces.
                double[] xs = rib ? Calc.Range(-xe, sL - 50, r.N2L).Concat(Calc.Range(sR + 50, xe, r.N2R)).ToArray() : Calc.Spread(B - 2 * a, b2.N);
                foreach (double x in xs) d.Bar(x, z2, p["d2"]);
                co.Add(Co.Group(xs.Select(x => pt(x, z2)).ToList(), b2.Mk, b2.Lab));
            }
            if (rib)
            {
                double hx = bs / 2 - c, zBot = a + p["d1"], zTopH = H - c;
                var st = r.BarOf("st");
                d.Hoop(es - hx, zBot, es + hx, zTopH, p["dd"], p["d4"]);
                // With four legs, an inner hoop spans ±((bs − 2c)/6 + d3/2). Example: bs = 300, c
                // = 25, d3 = 16 give about ±49.7.
                if ((int)p["nh"] == 4)
                {
                    double hi = (bs - 2 * c) / 6 + p["d3"] / 2;
                    d.Hoop(es - hi, zBot + 8, es + hi, zTopH - 8, p["dd"], 0);
                }
                // This is the clear width between the hoop legs. The rib bar positions are spread
                // over it minus one bar diameter, with at least one bar, and shifted to es.
                double wIn = bs - 2 * c - 2 * p["dd"];
                var r3 = r.BarOf("r3"); var r4 = r.BarOf("r4"); var rg = r.BarOf("rg");
                double[] x3 = Calc.Spread(wIn - p["d3"], Math.Max(1, (int)p["n3"])).Select(x => x + es).ToArray();
                double[] x4 = Calc.Spread(wIn - p["d4"], Math.Max(1, (int)p["n4"])).Select(x => x + es).ToArray();
                if (r3 != null) foreach (double x in x3) d.Bar(x, z3, p["d3"]);
                if (r4 != null) foreach (double x in x4) d.Bar(x, z4, p["d4"]);
                if (rg != null)
                {
                    // thép giá hai bên sườn
                    int nA = (int)Math.Ceiling(p["nG"] / 2), nB = (int)p["nG"] - nA;
                    double gx = bs / 2 - c - p["dd"] - p["dG"] / 2;
                    var gp = Calc.Range(z3, z4, nA + 2).Skip(1).Take(nA).Select(z => pt(es - gx, z)).ToList();
                    gp.AddRange(Calc.Range(z3, z4, nB + 2).Skip(1).Take(nB).Select(z => pt(es + gx, z)));
                    foreach (var q in gp) d.Bar(q[0], q[1], p["dG"]);
                    if (gp.Count > 0) co.Add(Co.Group(gp, rg.Mk, rg.Lab));
                }
                if (r3 != null)
                {
                    var c3 = Co.Group(x3.Select(x => pt(x, z3)).ToList(), r3.Mk, r3.Lab);
                    // The rib bottom callout gets a preset Py at 12% of the rib height above h2.
                    c3.Py = h2 + (H - h2) * 0.12;
                    co.Add(c3);
                }
                if (r4 != null) d.GroupTag(x4.Select(x => pt(x, z4)).ToList(), H + 5 * S, sR + 4 * S, r4.Mk, r4.Lab);
                if (st != null)
                {
                    // The stirrup label leads left from the hoop at 60% of the rib height to a
                    // shelf 4 × S outside the left rib face.
                    double ys = h2 + (H - h2) * 0.6, xs2 = sL - 4 * S;
                    d.Tick(es - hx, ys);
                    d.L(es - hx, ys, xs2, ys, "KT");
                    d.Shelf(xs2, ys, st.Mk, st.Lab, false);
                }
                var st2 = r.BarOf("st2");
                if (st2 != null) co.Add(new Co(es + (bs - 2 * c) / 6 + p["d3"] / 2, H * 0.82, st2.Mk, st2.Lab));
                if (Math.Abs(es) > 0.5) d.L(es, -tl - 3 * S, es, H + 4 * S, "TRUC", "CENTER");
            }

            // mặt đất tự nhiên
            double cotCo = (p["cotDat"] - p["cotDay"]) * 1000;
            // The top is the rib top H, or the apex h2 without a rib. Without a rib, the slope
            // ends tL and tR are both es.
            double top = rib ? H : h2;
            double gx0 = B / 2 + el + 8 * S;
            double gL = -B / 2, gR = B / 2, tL = rib ? sL : es, tR = rib ? sR : es;
            // Above h2, ground meets the rib faces. Between h1 and h2 it is interpolated along the
            // flange slope.
            if (rib && cotCo >= h2) { gL = sL; gR = sR; }
            else if (cotCo > h1 && h2 > h1) { double k = (cotCo - h1) / (h2 - h1); gL = -B / 2 + (tL + B / 2) * k; gR = B / 2 - (B / 2 - tR) * k; }
            if (cotCo > 0 && cotCo < top) { d.Ground(-gx0, gL, cotCo); d.Ground(gR, gx0, cotCo); }

            // kích thước và cao độ
            d.ChainH(Calc.Uniq(rib ? new[] { -B / 2 - el, -B / 2, sL, sR, B / 2, B / 2 + el } : new[] { -B / 2 - el, -B / 2, B / 2, B / 2 + el }), -tl, -tl - 7 * S);
            d.DimH(-B / 2, B / 2, -tl, -tl - 14 * S);
            d.ChainV(Calc.Uniq(new double[] { -tl, 0, h1, h2, top }), -B / 2 - el, -B / 2 - el - 7 * S);
            double rodX = -B / 2 - el - 17 * S;
            d.Elev(rodX, 0, p["cotDay"]);
            // The top elevation is derived as cotDay + top/1000, unlike SecPad, which reads cotCo.
            d.Elev(rodX, top, p["cotDay"] + top / 1000);
            if (cotCo > 0 && cotCo < top) d.Elev(gL - 3 * S, cotCo, p["cotDat"]);
            d.CalloutsNear(co, Dwg.RightEdge(pts), 4, 7.5);
            d.Title(0, -tl - 26 * S, "1 - 1 (" + it.Name + ")");
            return d;
        }

        static string Dt(Bar b, int i)
        {
            // Returns the text override Txt[i] when one exists, otherwise the number Dims[i].
            if (b.Txt == null || i >= b.Txt.Length || b.Txt[i] == null) return b.Dims[i].ToString();
            return b.Txt[i];
        }

        /// <summary>Hình dạng thanh có khấc (đoạn thẳng xen đoạn khấc lên/xuống)</summary>
        static void SketchKink(Dwg d, Bar b, double x0, double yc, double w, double t)
        {
            // hk is the hook height, dz the step of each kink and kw the sketch width of each
            // kink.
            double S = d.S, hk = 3.2 * S, dz = 1.2 * S, kw = 1.8 * S;
            int[] dm = b.Dims;
            var ks = b.Kinks;
            bool u = b.Type == "Un" || b.Type == "U", l = b.Type == "L";
            // U-type bars take their length from Dims[1] and their end legs from Dims[0] and
            // Dims[2]. An L bar has one leg from Dims[1], on the right when KinkR is set,
            // otherwise on the left.
            double len = u ? dm[1] : dm[0];
            double hL = u ? dm[0] : l && !b.KinkR ? dm[1] : 0;
            double hR = u ? dm[2] : l && b.KinkR ? dm[1] : 0;
            // đoạn: {chiều dài, 0} thẳng; {chiều dài, ±1} khấc
            var segs = new List<double[]>();
            double at = 0;
            // Each kink k contributes a straight piece up to its start k[0], then the kink itself
            // with length k[1] and direction sign(k[2]). Example: len 3000 with one kink at 1000,
            // length 200, gives [1000, 0], [200, +1], [1800, 0].
            foreach (var k in ks)
            {
                segs.Add(new double[] { Math.Max(0, k[0] - at), 0 });
                segs.Add(new double[] { k[1], Math.Sign(k[2]) });
                at = k[0] + k[1];
            }
            segs.Add(new double[] { Math.Max(0, len - at), 0 });
            // sumL is at least 1 so that a bar whose straight lengths are all zero does not divide
            // by zero.
            double sumL = Math.Max(1, segs.Where(q => q[1] == 0).Sum(q => q[0]));
            double ws = w - ks.Count * kw;
            // Straight pieces are sized by length share with a floor of 4 × S. They are then
            // rescaled so they exactly fill w minus the kink widths.
            var sw = segs.Select(q => q[1] != 0 ? kw : Math.Max(4 * S, ws * q[0] / sumL)).ToList();
            double tot = 0;
            for (int i = 0; i < sw.Count; i++) if (segs[i][1] == 0) tot += sw[i];
            for (int i = 0; i < sw.Count; i++) if (segs[i][1] == 0) sw[i] *= ws / Math.Max(1, tot);
            int lv = 0, mn = 0;
            // mn is the lowest level reached. yAt shifts every level by it, so the deepest step
            // still starts from yc + hk/2.
            foreach (var s in segs) { lv += (int)s[1]; mn = Math.Min(mn, lv); }
            Func<int, double> yAt = v => yc + hk / 2 - (v - mn) * dz;
            var pl = new List<double[]>();
            double x = x0;
            lv = 0;
            if (hL > 0) pl.Add(pt(x0, yAt(0) - hk));
            pl.Add(pt(x0, yAt(0)));
            for (int i = 0; i < segs.Count; i++)
            {
                double x1 = x + sw[i];
                int lv0 = lv;
                lv += (int)segs[i][1];
                pl.Add(pt(x1, yAt(lv)));
                if (segs[i][1] == 0) { if (segs[i][0] > 0) d.T((x + x1) / 2, yAt(lv) + 0.8 * S, Calc.I(segs[i][0]), t); }
                else d.T((x + x1) / 2, Math.Min(yAt(lv), yAt(lv0)) - 0.8 * S, Calc.I(segs[i][0]) + "x" + Calc.I(Math.Abs(ks[(i - 1) / 2][2])), t * 0.85, 'c', 't');
                x = x1;
            }
            if (hR > 0) pl.Add(pt(x0 + w, yAt(lv) - hk));
            d.P(pl, false, "THEP");
            if (hL > 0) d.T(x0 - 0.8 * S, yAt(0) - hk / 2, Calc.I(hL), t, 'r', 'm');
            if (hR > 0) d.T(x0 + w + 0.8 * S, yAt(lv) - hk / 2, Calc.I(hR), t, 'l', 'm');
        }

        /// <summary>Vẽ hình dạng thanh thép trong ô bảng thống kê</summary>
        public static void Sketch(Dwg d, Bar b, double x0, double yc, double w, double t = 1.8)
        {
            double S = d.S, hk = 3.2 * S;
            int[] e = b.Dims;
            if (b.Kinks != null && b.Kinks.Count > 0 && (b.Type == "Un" || b.Type == "U" || b.Type == "L" || b.Type == "I"))
            {
                SketchKink(d, b, x0, yc, w, t);
            }
            else if (b.Type == "I")
            {
                d.L(x0, yc, x0 + w, yc, "THEP");
                d.T(x0 + w / 2, yc + 0.8 * S, Dt(b, 0), t);
            }
            else if (b.Type == "Vm" || b.Type == "Vs")
            {
                bool vm = b.Type == "Vm";
                // The Vm type adds a top leg, which shifts its labels to Dims 0, 1, 2. The Vs type
                // labels Dims 0 and 1.
                double xa = x0 + 1.6 * S, xb = x0 + w - (vm ? 2.4 : 1.6) * S, ya = yc - 0.6 * S, yb = yc + 1.8 * S;
                var pl = new List<double[]>();
                if (vm) pl.Add(pt(xb, yb - 1.2 * S));
                pl.Add(pt(xb, yb));
                pl.Add(pt(xa, ya));
                pl.Add(pt(xa, ya - 2 * S));
                d.P(pl, false, "THEP");
                if (vm) d.T(xb + 0.8 * S, yb - 0.6 * S, Dt(b, 0), t, 'l', 'm');
                d.T((xa + xb) / 2, (ya + yb) / 2 + 0.8 * S, Dt(b, vm ? 1 : 0), t);
                d.T(xa - 0.8 * S, ya - 1 * S, Dt(b, vm ? 2 : 1), t, 'r', 'm');
            }
            else if (b.Type == "S")
            {
                double xa = x0 + w * 0.3, xb = x0 + w * 0.7, k = 1.6 * S;
                d.P(new List<double[]> { pt(xa + k, yc - k), pt(xa, yc), pt(xb, yc), pt(xb - k, yc - k) }, false, "THEP");
                d.T((xa + xb) / 2, yc + 0.8 * S, e[0].ToString(), t);
            }
            else if (b.Type == "U" || b.Type == "Un")
            {
                // U opens upward and Un downward. sg flips the leg direction and the label side
                // together.
                int sg = b.Type == "U" ? 1 : -1;
                double y = yc - sg * hk / 2;
                d.P(new List<double[]> { pt(x0, y + sg * hk), pt(x0, y), pt(x0 + w, y), pt(x0 + w, y + sg * hk) }, false, "THEP");
                d.T(x0 + w / 2, y + (sg > 0 ? 0.8 * S : -0.8 * S), Dt(b, 1), t, 'c', sg > 0 ? 'b' : 't');
                d.T(x0 - 0.8 * S, y + sg * hk / 2, Dt(b, 0), t, 'r', 'm');
                d.T(x0 + w + 0.8 * S, y + sg * hk / 2, Dt(b, 2), t, 'l', 'm');
            }
            else if (b.Type == "P")
            {
                double bw = Math.Min(w * 0.45, 16 * S), bh = 6.5 * S, xm = x0 + w / 2, ch = bw * 0.25;
                d.P(new List<double[]> { pt(xm - bw / 2, yc - bh / 2), pt(xm + bw / 2, yc - bh / 2), pt(xm + bw / 2, yc + bh / 2 - ch), pt(xm + bw / 2 - ch, yc + bh / 2), pt(xm - bw / 2 + ch, yc + bh / 2), pt(xm - bw / 2, yc + bh / 2 - ch) }, true, "THEP");
                d.T(xm, yc + bh / 2 + 0.7 * S, "chu vi " + e[0], t);
            }
            else if (b.Type == "Kd")
            {
                double xa = x0 + w * 0.3, ya = yc + hk / 2, xb = x0 + w - 1.6 * S, yb = yc - hk / 2;
                d.P(new List<double[]> { pt(x0, ya), pt(xa, ya), pt(xb, yb), pt(xb - 1.2 * S, yb - 1.2 * S) }, false, "THEP");
                d.T((x0 + xa) / 2, ya + 0.8 * S, e[0].ToString(), t);
                d.T((xa + xb) / 2 + 1.5 * S, (ya + yb) / 2 + 0.6 * S, e[1].ToString(), t, 'l', 'b');
                d.T(xb + 0.8 * S, yb - 0.6 * S, e[2].ToString(), t, 'l', 'm');
            }
            else if (b.Type == "K" || b.Type == "KL")
            {
                double sum = e[0] + e[1];
                // The kink position is e0 / (e0 + e1), clamped to [0.18, 0.4], with 0.3 when both
                // are 0. Example: e0 = 200, e1 = 800 give 0.2.
                double kr = Math.Max(0.18, Math.Min(0.4, sum > 0 ? e[0] / sum : 0.3));
                double xk = x0 + w * kr, dk = S;
                double y = yc - (b.Type == "KL" ? hk / 2 : 0);
                var pl = new List<double[]> { pt(x0, y - dk), pt(xk, y - dk), pt(xk + 1.6 * S, y), pt(x0 + w, y) };
                if (b.Type == "KL") pl.Add(pt(x0 + w, y + hk));
                d.P(pl, false, "THEP");
                d.T((x0 + xk) / 2, y - dk - 0.7 * S, e[0].ToString(), t, 'c', 't');
                d.T((xk + x0 + w) / 2, y + 0.8 * S, e[1].ToString(), t);
                if (b.Type == "KL") d.T(x0 + w + 0.8 * S, y + hk / 2, e[2].ToString(), t, 'l', 'm');
            }
            else if ((b.Type == "Tb" || b.Type == "Tm" || b.Type == "Tn") && e.Length >= 3)
            {
                bool tn = b.Type == "Tn";
                double th = hk * 0.9, ya = yc - th / 2, yb = yc + th / 2;
                // A Tn bar carries its hook at the start and its leg at the end. Tb and Tm carry a
                // leg at the start and a vertical leg or a hook at the end.
                double xa = x0 + (!tn && e[0] > 0 ? w * 0.3 : w * 0.08);
                double xb = x0 + w - (tn && e[2] > 0 ? w * 0.3 : w * 0.08);
                var pl = new List<double[]>();
                if (!tn && e[0] > 0) pl.Add(pt(x0, ya));
                if (tn) pl.Add(pt(xa + 0.7 * S, ya - 1.3 * S));
                pl.Add(pt(xa, ya));
                pl.Add(pt(xb, yb));
                if (b.Type == "Tb" && e[2] > 0) pl.Add(pt(xb, yb + 1.6 * S));
                if (b.Type == "Tm") pl.Add(pt(xb + 0.7 * S, yb - 1.3 * S));
                if (tn && e[2] > 0) pl.Add(pt(x0 + w, yb));
                d.P(pl, false, "THEP");
                if (!tn && e[0] > 0) d.T((x0 + xa) / 2, ya - 0.7 * S, Dt(b, 0), t, 'c', 't');
                d.T((xa + xb) / 2 - 0.6 * S, (ya + yb) / 2 + 0.6 * S, Dt(b, 1), t, 'r', 'b');
                if (b.Type == "Tb" && e[2] > 0) d.T(xb + 0.8 * S, yb + 0.8 * S, Dt(b, 2), t, 'l', 'm');
                if (b.Type == "Tm") d.T(xb + 1.4 * S, yb - 0.8 * S, Dt(b, 2), t, 'l', 'm');
                if (tn) d.T(xa + 1.4 * S, ya - 1 * S, Dt(b, 0), t, 'l', 'm');
                if (tn && e[2] > 0) d.T((xb + x0 + w) / 2, yb + 0.8 * S, Dt(b, 2), t);
            }
            else if (b.Type == "Vb" && e.Length >= 5)
            {
                double vh = hk * 1.1, yt = yc + vh / 2, ybt = yc - vh / 2;
                double ls = w * 0.22, sl = w * 0.13, lm = w - 2 * ls - 2 * sl;
                double xa = x0 + ls, xb = xa + sl, xc = xb + lm, xd = xc + sl;
                d.P(new List<double[]> { pt(x0, yt), pt(xa, yt), pt(xb, ybt), pt(xc, ybt), pt(xd, yt), pt(x0 + w, yt) }, false, "THEP");
                d.T((x0 + xa) / 2, yt + 0.8 * S, Dt(b, 0), t);
                d.T((xd + x0 + w) / 2, yt + 0.8 * S, Dt(b, 4), t);
                d.T((xb + xc) / 2, ybt - 0.8 * S, Dt(b, 2), t, 'c', 't');
                d.T(xa - 0.2 * S, yc - 0.4 * S, Dt(b, 1), t * 0.85, 'r', 'm');
            }
            else if (b.Type == "L")
            {
                double y = yc - hk / 2;
                d.P(new List<double[]> { pt(x0, y + hk), pt(x0, y), pt(x0 + w, y) }, false, "THEP");
                d.T(x0 + w / 2, y + 0.8 * S, e[0].ToString(), t);
                d.T(x0 - 0.8 * S, y + hk / 2, e[1].ToString(), t, 'r', 'm');
            }
            else if (b.Type == "V" && e.Length >= 3)
            {
                // The angle comes from e[2] in degrees. The leg length is capped at 0.38w and
                // sized for a rise near 1.6hk, with sine floored at 0.35. Example: 90° gives
                // min(0.38w, 1.6hk).
                double ang = e[2] * Math.PI / 180;
                double xa = x0 + w * 0.38, ya = yc - hk * 0.45;
                double lk = Math.Min(w * 0.38, hk * 1.6 / Math.Max(0.35, Math.Sin(ang)));
                double xk = xa + lk * Math.Cos(ang), yk = ya + lk * Math.Sin(ang);
                d.P(new List<double[]> { pt(xk, yk), pt(xa, ya), pt(x0 + w, ya) }, false, "THEP");
                d.T((xa + x0 + w) / 2, ya + 0.8 * S, e[0].ToString(), t);
                d.T(xk - 0.8 * S, yk, e[1].ToString(), t, 'r', 'm');
                d.T(xa + 1.4 * S, ya + 1.6 * S, e[2] + "°", t, 'l', 'b');
            }
            else if (b.Type == "Z" && e.Length >= 3)
            {
                d.P(new List<double[]> { pt(x0, yc + hk), pt(x0, yc), pt(x0 + w, yc), pt(x0 + w, yc - hk) }, false, "THEP");
                d.T(x0 - 0.8 * S, yc + hk / 2, e[0].ToString(), t, 'r', 'm');
                d.T(x0 + w / 2, yc + 0.8 * S, e[1].ToString(), t);
                d.T(x0 + w + 0.8 * S, yc - hk / 2, e[2].ToString(), t, 'l', 'm');
            }
            else
            {
                // đai chữ nhật (O: có móc)
                double bw = Math.Min(w * 0.45, 16 * S), bh = 6.5 * S, xm = x0 + w / 2;
                d.R(xm - bw / 2, yc - bh / 2, xm + bw / 2, yc + bh / 2, "THEP");
                d.T(xm, yc + bh / 2 + 0.7 * S, e[0].ToString(), t);
                d.T(xm + bw / 2 + 0.8 * S, yc, e[1].ToString(), t, 'l', 'm');
                if (b.Type == "O") d.L(xm - bw / 2, yc + bh / 2 - 1.6 * S, xm - bw / 2 + 1.6 * S, yc + bh / 2 - 2.6 * S, "THEP");
            }
            // A lap count appears under the sketch only when Nl is positive.
            if (b.Nl > 0) d.T(x0 + w, yc - (3.4 + t) * S, b.Nl + " mối nối", t, 'r', 'b', 0, "KT");
        }

        /// <summary>Bảng thống kê cốt thép kèm ghi chú</summary>
        public static Dwg Schedule(string title, List<Bar> bars, int n, string kind = "mong", string comp = "", double cover = 0, string sub = null, IList<string> lapNote = null, Dictionary<string, double> pk = null)
        {
            double S = G("sDet");
            var d = new Dwg(S);
            // Nine column widths scaled by S. cx accumulates them into the ten boundaries, so
            // column j spans cx[j]..cx[j + 1].
            double[] cw = new double[] { 14, 12, 48, 11, 18, 17, 15, 18, 20 }.Select(v => v * S).ToArray();
            var cx = new List<double> { 0 };
            foreach (double wc in cw) cx.Add(cx[cx.Count - 1] + wc);
            double wT = cx[cx.Count - 1], hH = 14 * S, hR = 11 * S, y = 0;
            // When kcThepTH is positive, the table is skipped entirely and only the notes below
            // are handled.
            if (G("kcThepTH") <= 0)
            {
                d.Title(wT / 2, y + 12 * S, title, sub ?? "(THỐNG KÊ CHO 01 CẤU KIỆN)");
                string[] heads = { "CẤU\nKIỆN", "SỐ\nHIỆU", "QUY CÁCH", "Ø\n(mm)", "CHIỀU DÀI\n(mm)", "S.LƯỢNG/\n1 C.K.", "S.LƯỢNG\nC.K.", "TỔNG\nCHIỀU DÀI\n(m)", "KHỐI LƯỢNG\n(kg)" };
                for (int j = 0; j < heads.Length; j++)
                {
                    var ls = heads[j].Split('\n');
                    for (int m = 0; m < ls.Length; m++)
                        d.T((cx[j] + cx[j + 1]) / 2, y - hH / 2 + (ls.Length - 1) * 1.5 * S - m * 3 * S, ls[m], 2.2, 'c', 'm');
                }
                double yTop = y;
                y -= hH;
                d.L(0, yTop, wT, yTop, "BANG");
                d.L(0, y, wT, y, "BANG");
                double kg = 0, yFirst = y;
                foreach (var bar in bars)
                {
                    double kb = bar.KgPer;
                    kg += kb;
                    double ym = y - hR / 2;
                    var cells = new string[9];
                    cells[1] = bar.Mk;
                    cells[3] = bar.D.ToString();
                    // The length cell gets "TB " in front when Avg is set. Column 6 always shows 1
                    // because the counts are for one component.
                    cells[4] = (bar.Avg ? "TB " : "") + bar.Len;
                    cells[5] = bar.N.ToString();
                    cells[6] = "1";
                    // Total length in m = Len × N / 1000. Example: Len 2350 and N 12 give 28.2.
                    cells[7] = ((double)bar.Len * bar.N / 1000).ToString("0.0", Calc.IC);
                    cells[8] = kb.ToString("0.0", Calc.IC);
                    for (int j = 1; j < cells.Length; j++)
                        if (j == 2) Sketch(d, bar, cx[2] + 7 * S, ym, cx[3] - cx[2] - 14 * S);
                        else d.T(j >= 7 ? cx[j + 1] - 2 * S : (cx[j] + cx[j + 1]) / 2, ym, cells[j], 2.5, j >= 7 ? 'r' : 'c', 'm');
                    y -= hR;
                    d.L(cx[1], y, wT, y, "BANG");
                }
                double yMid = (yFirst + y) / 2, xMid = (cx[0] + cx[1]) / 2;
                // The component name and the count are written once in the first column, rotated
                // 90° at the middle of all bar rows. Column 0 of each row stays empty.
                d.T(xMid - 2 * S, yMid, comp ?? "", 2.5, 'c', 'm', 90);
                d.T(xMid + 2.2 * S, yMid, "SL:" + n.ToString("00"), 2.5, 'c', 'm', 90);
                d.L(0, y, wT, y, "BANG");
                double yRows = y, hS = 8 * S;
                var sums = new List<Tuple<string, double>> { Tuple.Create("TỔNG KHỐI LƯỢNG CHO 01 CẤU KIỆN (kg)", kg) };
                // A second total for n components is added only when n > 1.
                if (n > 1) sums.Add(Tuple.Create("TỔNG KHỐI LƯỢNG CHO " + n.ToString("00") + " CẤU KIỆN (kg)", kg * n));
                foreach (var sm in sums)
                {
                    double yy = y - hS / 2;
                    d.T(cx[8] - 2 * S, yy, sm.Item1, 2.5, 'r', 'm', 0, "TEXT", true);
                    d.T(wT - 2 * S, yy, sm.Item2.ToString("0.0", Calc.IC), 2.5, 'r', 'm', 0, "TEXT", true);
                    y -= hS;
                    d.L(0, y, wT, y, "BANG");
                }
                d.L(0, yTop, 0, y, "BANG");
                d.L(wT, yTop, wT, y, "BANG");
                // The interior column lines stop at the last bar row so the totals span the row.
                // Only the line before the mass column continues through them.
                for (int j = 1; j < cx.Count - 1; j++) d.L(cx[j], yTop, cx[j], yRows, "BANG");
                d.L(cx[8], yRows, cx[8], y, "BANG");
                y -= 8 * S;
            }

            string[] notes;
            if (kind == "than")
                notes = new[]
                {
                    "GHI CHÚ:",
                    "1. Bê tông " + Ctx.GS("btThan") + ".",
                    "2. Thép Ø ≤ 10: " + Ctx.GS("thep1") + "; thép Ø > 10: " + Ctx.GS("thep2") + ".",
                    "3. Lớp bê tông bảo vệ cốt thép " + I(cover > 0 ? cover : G("c")) + " mm.",
                    "4. Kích thước ghi bằng mm, cao độ ghi bằng m."
                };
            else if (kind == "dam")
                notes = new[]
                {
                    "GHI CHÚ:",
                    "1. Bê tông dầm " + Ctx.GS("btDam") + ".",
                    "2. Thép Ø ≤ 10: " + Ctx.GS("thep1") + "; thép Ø > 10: " + Ctx.GS("thep2") + ".",
                    "3. Lớp bê tông bảo vệ cốt thép dầm " + I(G("c")) + " mm (tính tới mép thép đai).",
                    "4. Dầm có sàn: thép sàn lớp trên đặt trên thép dầm (lớp bảo vệ mặt trên dầm = lớp bảo vệ sàn",
                    "   + Ø hai lớp thép trên sàn); dầm chính đặt dưới dầm phụ (thép trên: sàn → dầm phụ → dầm chính;",
                    "   thép dưới: dầm chính ngoài cùng). Giằng qua đài: thép giằng dưới lưới trên đài.",
                    "5. Tại nút dầm – cột: thép dầm đặt phía trong thép cột, bẻ xiên 1:6 nếu trùng chỗ;",
                    "   đai đầu dầm đặt sau đoạn bẻ xiên.",
                    "6. Thép mũ gối vươn ra tính từ mép cột; đai dày trong đoạn Ln/4 hai đầu nhịp.",
                    "7. Không nối thép trên tại gối, thép dưới tại giữa nhịp. Kích thước mm, cao độ m."
                };
            else if (kind == "coc")
                notes = new[]
                {
                    "GHI CHÚ:",
                    "1. Bê tông cọc " + Ctx.GS("btCoc") + ".",
                    "2. Thép Ø ≤ 10: " + Ctx.GS("thep1") + "; thép Ø > 10: " + Ctx.GS("thep2") + ".",
                    "3. Lớp bê tông bảo vệ thép dọc cọc " + I(G("c")) + " mm; bản mã nối cọc hàn kín bốn mặt.",
                    "4. Kích thước ghi bằng mm."
                };
            else if (kind == "dai" && pk != null)
                notes = new[]
                {
                    "GHI CHÚ:",
                    "1. Bê tông móng " + Ctx.GS("btMong") + "; bê tông lót " + Ctx.GS("btLot") + " dày " + I(G("tl")) + " mm.",
                    "2. Thép Ø ≤ 10: " + Ctx.GS("thep1") + "; thép Ø > 10: " + Ctx.GS("thep2") + ".",
                    "3. Lớp bê tông bảo vệ: thành, mặt trên đài " + I(G("a")) + " mm; lưới thép đáy đặt trên đầu cọc, cách đáy đài " + I(pk["aDay"]) + " mm;",
                    "   thép chờ cột (tới mép đai) " + I(G("c")) + " mm.",
                    "4. Cọc " + (pk["shape"] > 0 ? "D" + I(pk["Dc"]) : I(pk["Dc"]) + "x" + I(pk["Dc"])) + " ngàm vào đài " + I(pk["ngam"]) + " mm, cao độ đầu cọc " + Dwg.FmtElev(pk["cotDay"] + pk["ngam"] / 1000) + "; đập đầu cọc lộ thép dọc " + I(pk["dap"]) + " mm neo vào đài.",
                    "5. Kích thước ghi bằng mm, cao độ ghi bằng m."
                };
            else if (kind == "giang")
                notes = new[]
                {
                    "GHI CHÚ:",
                    "1. Bê tông giằng " + Ctx.GS("btMong") + "; bê tông lót " + Ctx.GS("btLot") + " dày " + I(G("tl")) + " mm.",
                    "2. Thép Ø ≤ 10: " + Ctx.GS("thep1") + "; thép Ø > 10: " + Ctx.GS("thep2") + ".",
                    "3. Lớp bê tông bảo vệ giằng (tới mép thép đai) " + I(G("c")) + " mm.",
                    "4. Kích thước ghi bằng mm, cao độ ghi bằng m."
                };
            else
                notes = new[]
                {
                    "GHI CHÚ:",
                    "1. Bê tông móng " + Ctx.GS("btMong") + "; bê tông lót " + Ctx.GS("btLot") + " dày " + I(G("tl")) + " mm.",
                    "2. Thép Ø ≤ 10: " + Ctx.GS("thep1") + "; thép Ø > 10: " + Ctx.GS("thep2") + ".",
                    "3. Lớp bê tông bảo vệ: đáy, thành móng " + I(G("a")) + " mm; cổ, sườn móng " + I(G("c")) + " mm.",
                    "4. Kích thước ghi bằng mm, cao độ ghi bằng m."
                };
            var lines = notes.ToList();
            // Pile notes get no lap text. Otherwise the given lapNote lines are used when
            // non-empty, else Tcvn.Note.
            if (kind != "coc")
            {
                // ghi chú neo, nối thép
                var lap = lapNote != null && lapNote.Count > 0 ? lapNote.ToList() : Tcvn.Note(kind == "than" || kind == "mong" || kind == "dai");
                if (kind == "dai") lap = lap.Select(s => s.Replace("Thép cột, vách:", "Thép chờ cột:")).ToList();
                // The lap note is numbered one past the count of lines that start with a digit.
                // Example: four numbered lines give "5. ".
                int no = lines.Count(s => s.Length > 0 && char.IsDigit(s[0])) + 1;
                lines.Add(no + ". " + lap[0]);
                for (int j = 1; j < lap.Count; j++) lines.Add(lap[j]);
            }
            // With kcGhiChuChung, the lines go to GhiChuChung under a section chosen from kind and
            // title and are not drawn here. Otherwise they are drawn only when tkGhiChu exceeds
            // 0.5.
            if (G("kcGhiChuChung") > 0) GhiChuChung.Add(GhiChuChung.SecOf(kind, title), lines);
            else if (G("tkGhiChu") > 0.5)
                for (int j = 0; j < lines.Count; j++)
                {
                    d.T(0, y, lines[j], 2.5, 'l', 'b', 0, "TEXT", j == 0);
                    y -= 4.4 * S;
                }
            return d;
        }

        public static List<View> Detail(Mong it, int n, out Res r)
        {
            // The Ctx.Mode scope wraps the whole of Detail0, so every G read during the
            // calculation and the drawing uses the mode chosen for this type.
            using (Ctx.Mode(Defs.UsesD(it.Type))) return Detail0(it, n, out r);
        }

        static List<View> Detail0(Mong it, int n, out Res r)
        {
            // Res is computed once and returned through r, including for body types handed to
            // BodyViews.
            r = Calc.Run(it.Type, it.P);
            if (Defs.IsBody(it.Type)) return BodyViews.Detail(it, n, r);
            // A tie beam with runs gets a schedule totalled over all runs, with the count fixed at
            // 1 and a subtitle naming Lmax.
            bool runs = it.Type == "giang" && Calc.GiangRunsOf(it.P).Count > 0;
            bool mn = G("kcMongNhan") > 0;
            // In kcMongNhan mode, pile caps use the "dai" notes and tie beams the "giang" notes.
            // Everything else uses the general foundation notes.
            string kind = mn && it.Type == "coc" ? "dai" : mn && it.Type == "giang" ? "giang" : "mong";
            Dwg sch = null;
            // For beams with kcGhiChuChung, sch stays null. Beams always build their own schedule
            // below with the "dam" notes.
            if (it.Type != "dam" || !(G("kcGhiChuChung") > 0))
            {
                if (!runs)
                {
                    string tt = "THỐNG KÊ CỐT THÉP " + Defs.Label[it.Type].ToUpper() + " " + it.Name + (Defs.IsLinear(it.Type) ? " (L=" + I(it.P["L"]) + ")" : "");
                    // Precast piles (cocbt) use the "coc" notes. it.P goes in as pk only for pile
                    // caps in kcMongNhan mode, which is exactly when kind is "dai".
                    sch = Schedule(tt, r.Bars, n, it.Type == "cocbt" ? "coc" : kind, it.Name, 0, null, null, mn && it.Type == "coc" ? it.P : null);
                }
                else
                    sch = Schedule("THỐNG KÊ CỐT THÉP GIẰNG MÓNG " + it.Name + " (TỔNG L = " + (it.P["L"] / 1000).ToString("0.00", Calc.IC) + " m)", r.Bars, 1, kind, it.Name, 0,
                        "(TỔNG CÁC ĐOẠN GIẰNG ĐÃ VẼ TRÊN MẶT BẰNG, KỂ CẢ ĐOẠN NỐI THANH DÀI > " + I(G("Lmax")) + ")");
            }

            if (it.Type == "dam")
            {
                var sd = Schedule("THỐNG KÊ CỐT THÉP DẦM " + it.Name, r.Bars, n, "dam", it.Name);
                var vs = new List<View> { new View("Khai triển dầm", Views3.DamElev(it, it.P, r)) };
                var g = new BeamGeo(it.P, Calc.SpansOf(it.P));
                var hs = Views3.SecSpans(g);
                var ext = BeamExtra.Of(it.P);
                // When BeamExtra gives cut definitions, sections follow the cuts marked First and
                // the per-height sections are dropped.
                if (ext.Count > 0)
                {
                    foreach (var bc in Views3.Cuts(g, it.P, ext).Where(q => q.First))
                        vs.Add(new View("Mặt cắt " + bc.Name, Views3.DamSecX(it, it.P, r, bc.X, bc.Name)));
                    hs = new List<int>();
                }
                for (int k = 0; k < hs.Count; k++)
                {
                    // Each height index k gets a support section and a midspan section numbered
                    // 2k+1 and 2k+2. Example: k = 1 gives 3-3 and 4-4. With OneSec, only k+1 is
                    // used. The height suffix appears only when there is more than one height.
                    string s1 = (2 * k + 1) + "-" + (2 * k + 1), s2 = (2 * k + 2) + "-" + (2 * k + 2);
                    string hn = hs.Count > 1 ? ", h=" + I(g.Hi(hs[k])) : "";
                    if (Views3.OneSec(it.P))
                    {
                        s1 = (k + 1) + "-" + (k + 1);
                        vs.Add(new View("Mặt cắt " + s1 + (hn.Length > 0 ? " (" + hn.Substring(2) + ")" : ""), Views3.DamSec(it, it.P, r, true, hs[k], s1)));
                    }
                    else
                    {
                        vs.Add(new View("Mặt cắt " + s1 + " (gối" + hn + ")", Views3.DamSec(it, it.P, r, true, hs[k], s1)));
                        vs.Add(new View("Mặt cắt " + s2 + " (nhịp" + hn + ")", Views3.DamSec(it, it.P, r, false, hs[k], s2)));
                    }
                }
                vs.Add(new View("Thống kê thép", sd));
                return vs;
            }
            if (it.Type == "giang")
                return new List<View> { new View("Mặt cắt 1-1", Views2.GiangSec(it, it.P, r, true)), new View("Thống kê thép", sch) };
            if (it.Type == "cocbt")
            {
                var vs = new List<View> { new View("Đoạn mũi", Views2.CocElev(it, it.P, r, true)) };
                // The body segment view is added only when nDoan exceeds 1.
                if (it.P["nDoan"] > 1) vs.Add(new View("Đoạn thân", Views2.CocElev(it, it.P, r, false)));
                vs.Add(new View("Mặt cắt 1-1", Views2.CocSec(it, it.P, r)));
                vs.Add(new View("Lưới thép đầu cọc", Views2.CocMesh(it, it.P, r)));
                vs.Add(new View("Thống kê thép", sch));
                return vs;
            }
            if (it.Type == "bang")
                return new List<View> { new View("Mặt cắt 1-1", SecStrip1(it, it.P, r)), new View("Thống kê thép", sch) };
            // Pads and pile caps get the plan, sections 1-1 and 2-2, and the schedule, all sharing
            // the Res from above.
            return new List<View> { new View("Mặt bằng", PlanPad(it, r)), new View("Mặt cắt 1-1", SecPad(it, r, true)), new View("Mặt cắt 2-2", SecPad(it, r, false)), new View("Thống kê thép", sch) };
        }

        /// <summary>Xếp các bản vẽ thành hàng, mỗi hàng hai bản, từ trên xuống</summary>
        public static List<Tuple<Dwg, double, double>> Arrange(List<Dwg> ds, double x0, double y0, out double yEnd)
        {
            var res = new List<Tuple<Dwg, double, double>>();
            double y = y0;
            for (int i = 0; i < ds.Count; i += 2)
            {
                var row = ds.Skip(i).Take(2).ToList();
                var bs = row.Select(v => v.Bounds()).ToList();
                // The gap is 20 × S of the row's first drawing. The row height is the taller of
                // its two bounds.
                double gap = 20 * row[0].S, x = x0, hMax = bs.Max(q => q.Ht);
                for (int j = 0; j < row.Count; j++)
                {
                    var bd = bs[j];
                    // The offsets place each drawing's left bound at x and its top bound at y.
                    // Example: y0 = 0, heights 300 and 500, gap 100 put the next row at −600.
                    res.Add(Tuple.Create(row[j], x - bd.X0, y - bd.Y1));
                    x += bd.W + gap;
                }
                y -= hMax + gap;
            }
            yEnd = y;
            return res;
        }

        /// <summary>Hình móng trên mặt bằng tổng thể (cột ở gốc)</summary>
        public static Dwg Footprint(Mong it, double L)
        {
            // Tie beams, beams, precast piles and body types return early. cocbt gives an empty
            // drawing at the layout scale.
            if (it.Type == "giang") return Views2.FootprintGiang(it, L);
            if (it.Type == "dam")
            {
                using (Ctx.Mode(true)) return Views3.FootprintDam(it, it.P);
            }
            if (it.Type == "cocbt") return new Dwg(G("sLay"));
            if (Defs.IsBody(it.Type)) { using (Ctx.Mode(true)) return BodyViews.Footprint(it, L); }
            var p = it.P;
            double S = G("sLay");
            var d = new Dwg(S);
            if (it.Type == "bang")
            {
                // A strip footing is shown as its centre line of length L at offset es, with end
                // ticks 30% of the half width. The translation puts that line on the origin.
                double x = L / 2, y = p["B"] / 2, v = p["es"];
                d.L(-x, v, x, v, "MBTIM");
                d.L(-x, v - y * 0.3, -x, v + y * 0.3, "MBTIM");
                d.L(x, v - y * 0.3, x, v + y * 0.3, "MBTIM");
                d.T(0, y + 0.8 * S, it.Name + " (L=" + I(L) + ")", 2.5, 'c', 'b');
                d.Translate(0, -v);
                return d;
            }
            double rx = p["A"] / 2, ry = p["B"] / 2, ex = p["ex"], ey = p["ey"];
            if (it.Type == "coc" && PadShape.Cut(p)) d.P(PadShape.Outline(p, 0), true, "BT");
            else d.R(-rx, -ry, rx, ry, "BT");
            if (it.Type == "coc" && PadShape.Col2(p))
            {
                var c2 = PadShape.Col2Rect(p, 0);
                d.P(c2, true, "BT");
                d.Hatch(c2, "ANSI31", 0.25, PadShape.Pv(p, "rot2"));
            }
            if (it.Type == "don" && p["h"] > p["h1"])
            {
                // Calc.Run is repeated for "don" here because Footprint has no Res, and the sloped
                // top face needs Xt and Yt.
                var r = Calc.Run("don", p);
                double[] X = { r.Xt0, r.Xt1 }, Y = { r.Yt0, r.Yt1 };
                d.R(r.Xt0, r.Yt0, r.Xt1, r.Yt1, "BT");              // mặt trên phần vát
                for (int i = 0; i < 2; i++)                          // cạnh vát từ góc đế lên góc mặt trên
                    for (int j = 0; j < 2; j++)
                    {
                        double x = i == 0 ? -rx : rx, y = j == 0 ? -ry : ry;
                        if (Math.Abs(x - X[i]) > 1 || Math.Abs(y - Y[j]) > 1) d.L(x, y, X[i], Y[j], "BT");
                    }
            }
            if (it.Type == "coc")       // cọc trên mặt bằng
                foreach (var q in Calc.PilePos(p))
                {
                    double rad = p["Dc"] / 2;
                    if (p["shape"] > 0) d.C(q[0], q[1], rad, "COC", "DASHED");
                    else d.R(q[0] - rad, q[1] - rad, q[0] + rad, q[1] + rad, "COC", "DASHED");
                }
            var colRect = Dwg.Rect(ex - p["bc"] / 2, ey - p["hc"] / 2, ex + p["bc"] / 2, ey + p["hc"] / 2);
            d.P(colRect, true, "BT");
            d.Hatch(colRect, "ANSI31", 0.25);
            // The name sits to the right of the column, using at least 110 as the half width so it
            // clears small columns.
            d.T(ex + System.Math.Max(p["bc"] / 2, 110) + 4.6 * S, ry + 0.6 * S, it.Name, 2.5, 'l', 'b');
            // Footprint geometry is built around the base centre like the plan. Shifting by −ex,
            // −ey puts the column centre at the origin, where the layout places it.
            d.Translate(-ex, -ey);      // dời tâm cột về gốc
            return d;
        }

        public static double[] ParseSp(string s)
        {
            var v = new List<double>();
            // Tokens are split on space, comma, semicolon and tab. "n×a", "n*a" and "nxa" (any
            // case) repeat a n times. Example: "3x200 150" gives 200, 200, 200, 150.
            foreach (var t in (s ?? "").Split(new[] { ' ', ',', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var u = t.ToLowerInvariant().Replace('×', 'x').Replace('*', 'x'); int k = u.IndexOf('x');
                // A count is needed before the x. A token like "x200" falls through to plain
                // parsing and is dropped, and zero or negative values are ignored.
                if (k > 0)
                {
                    int n; double a;
                    if (int.TryParse(u.Substring(0, k), out n)
                        && double.TryParse(u.Substring(k + 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out a) && a > 0)
                        for (int j = 0; j < n && v.Count < 80; j++) v.Add(a);
                    continue;
                }
                double x;
                if (double.TryParse(u, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x) && x > 0) v.Add(x);
            }
            // The loop stops repeating at 80, but plain values can still push past that, so the
            // final Take caps the result at 80.
            return v.Take(80).ToArray();
        }

        public static string ColName(int i)
        {
            string s = "";
            // Converts a zero-based index to spreadsheet letters. Example: 26 → i = 27, k = 0
            // gives "A", then i = 1 gives "AA". 0 gives "A".
            for (i++; i > 0; i = (i - 1) / 26) { int k = (i - 1) % 26; s = (char)('A' + k) + s; }
            return s;
        }

        /// <summary>Độ vươn lưới trục ra ngoài móng lớn nhất</summary>
        public static double GridExt(Project prj)
        {
            // The grid reach is at least 1200, or half the larger side of any pad, pile cap or
            // strip plus 500. Example: A = 3000 gives 2000.
            double e = 1200;
            foreach (var m in prj.Items.Where(q => q.Type == "don" || q.Type == "coc" || q.Type == "bang"))
                e = Math.Max(e, Math.Max(m.V("A") / 2, m.V("B") / 2) + 500);
            return e;
        }

        public static string AxisNum(int i)
        {
            int n0;
            // The first axis number comes from gN0, and 1 is used when it does not parse as an
            // integer.
            if (!int.TryParse(Ctx.GS("gN0"), out n0)) n0 = 1;
            return (n0 + i).ToString();
        }

        public static string AxisChu(int j)
        {
            // gL0 is read as spreadsheet letters, and characters outside A–Z are ignored. Example:
            // "AB" gives 28, so j = 0 returns ColName(27) = "AB". An empty value gives "A".
            string s = (Ctx.GS("gL0") ?? "A").Trim().ToUpperInvariant();
            int k = 0;
            foreach (char ch in s)
                if (ch >= 'A' && ch <= 'Z') k = k * 26 + (ch - 'A' + 1);
            return ColName(Math.Max(0, k - 1) + j);
        }

        /// <summary>Lưới trục: đường trục, bóng tên trục và kích thước</summary>
        public static Dwg Grid(double[] xs, double[] ys, double ext)
        {
            double S = G("sLay");
            var d = new Dwg(S);
            // A positive gExt overrides the computed reach.
            if (G("gExt") > 0) ext = G("gExt");
            d.BubD = G("gDia");
            d.BubGap = G("gGap");
            d.BubTick = G("gTick");
            d.BubTxt = G("gTxt");
            double br = d.BubR, gap = 2 * S;
            bool bT = G("gBT") > 0, bB = G("gBB") > 0, bL = G("gBL") > 0, bR = G("gBR") > 0;
            bool dimC = G("gDimC") > 0, dimT = G("gDimT") > 0, dim = G("gDim") > 0;
            bool dT = dim && G("gDmT") > 0, dB = dim && G("gDmB") > 0, dL = dim && G("gDmL") > 0, dR = dim && G("gDmR") > 0;
            // xs and ys are spacings. They are accumulated into axis positions starting at 0.
            var px = new List<double> { 0 };
            foreach (double v in xs) px.Add(px[px.Count - 1] + v);
            var py = new List<double> { 0 };
            foreach (double v in ys) py.Add(py[py.Count - 1] + v);
            double lx = px[px.Count - 1], ly = py[py.Count - 1];
            bool cX = dimC && px.Count > 1, cY = dimC && py.Count > 1;
            // A chain is drawn when there is at least one spacing. The total is drawn only with
            // two or more spacings, or when chains are off, so it never duplicates a single-span
            // chain.
            bool tX = dimT && px.Count > 1 && (px.Count > 2 || !dimC), tY = dimT && py.Count > 1 && (py.Count > 2 || !dimC);
            double r1 = 4 * S, rX = cX ? 11 * S : 4 * S, rY = cY ? 11 * S : 4 * S;
            // This is the room reserved outside the grid on a dimensioned side: 11 × S when both
            // rows are present, else 4 × S. Bubbles sit beyond it by 2 × S plus their radius.
            double wX = tX ? rX : cX ? r1 : 0, wY = tY ? rY : cY ? r1 : 0;
            double top = ly + ext + (dT ? wX : 0), bot = -ext - (dB ? wX : 0);
            double left = -ext - (dL ? wY : 0), right = lx + ext + (dR ? wY : 0);
            double yBT = top + gap + br, xBL = left - gap - br, yBB = bot - gap - br, xBR = right + gap + br;
            for (int i = 0; i < px.Count; i++)
            {
                // Axis lines stop at the bubble edge on sides that have bubbles, and at the grid
                // reach otherwise.
                d.L(px[i], bB ? yBB + br : -ext, px[i], bT ? yBT - br : ly + ext, "TRUC", "CENTER");
                if (bT) d.AxisBubble(px[i], yBT, AxisNum(i));
                if (bB) d.AxisBubble(px[i], yBB, AxisNum(i));
            }
            for (int j = 0; j < py.Count; j++)
            {
                d.L(bL ? xBL + br : -ext, py[j], bR ? xBR - br : lx + ext, py[j], "TRUC", "CENTER");
                if (bL) d.AxisBubble(xBL, py[j], AxisChu(j));
                if (bR) d.AxisBubble(xBR, py[j], AxisChu(j));
            }
            foreach (int s in new[] { 1, -1 })
            {
                // Top and bottom rows are dimensioned only on sides enabled by gDmT or gDmB, and
                // only when gDim is on.
                if (s > 0 ? !dT : !dB) continue;
                double y = s > 0 ? ly + ext : -ext;
                if (cX) d.ChainH(px, y, y + s * r1);
                if (tX) d.DimH(px[0], lx, y, y + s * rX);
            }
            foreach (int s in new[] { -1, 1 })
            {
                if (s < 0 ? !dL : !dR) continue;
                double x = s > 0 ? lx + ext : -ext;
                if (cY) d.ChainV(py, x, x + s * r1);
                if (tY) d.DimV(py[0], ly, x, x + s * rY);
            }
            return d;
        }
    }
}
