/*
 * Builds the room layout of a townhouse template, one floor at a time, and turns a chosen
 * candidate into a full multi-floor plan. TyFloor returns the rectangles of one floor, or null
 * when the floor cannot fit, and adds penalty points to cost along the way. TyBuild places the
 * stair or lift core on the same y row of every floor and adds each floor's rooms, rebuilding them
 * mirrored when asked. It merges light wells across floors, rejects overlaps, then adjusts doors
 * and windows before the final build. VKind and VSize give room-kind aliases and minimum and
 * target sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    public static partial class PlanGen
    {
        /// <summary>
        /// True when some box of the given kind lies within 300 of opening q and q sits on one of
        /// that box's edges. For an opening along X, q.X must be strictly inside the box's x span
        /// and q.Y within 300 of its top or bottom edge; the other orientation swaps the axes.
        /// </summary>
        private static bool TyAt(PgFreeFloor fl, PgFreeOpen q, string kind) => fl.Boxes.Any(b => b.Kind == kind &&
            b.X0 - 300 <= q.X && q.X <= b.X1 + 300 && b.Y0 - 300 <= q.Y && q.Y <= b.Y1 + 300 &&
            (q.AlongX ? (q.X > b.X0 && q.X < b.X1 && (Math.Abs(q.Y - b.Y0) < 300 || Math.Abs(q.Y - b.Y1) < 300))
                      : (q.Y > b.Y0 && q.Y < b.Y1 && (Math.Abs(q.X - b.X0) < 300 || Math.Abs(q.X - b.X1) < 300))));

        // ---------- Sinh bố trí phòng cho một tầng của mẫu nhà phố ----------
        private static List<TyB> TyFloor(TyG g, int li, double cs, double gt, bool mir, bool und, out double cost)
        {
            cost = 0;
            var opt = g.O; var L = opt.Levels[li]; int NL = opt.Levels.Count; bool top = li == NL - 1;
            double W = g.W, D = g.D, Cx = g.Cx, Wx = g.Wx, Bd = g.Bd, To = g.To, Ti = g.Ti;
            // The light-well band lies directly behind the core row: it starts Sd after cs and is
            // gt deep, so yTer is the back edge of core plus well.
            double y0s = cs + g.Sd, y1s = y0s + gt;
            var L2 = new List<TyB>();
            Action<string, double, double, double, double, string, bool> add = (k, a, b, c, d, nm, ex) =>
            {
                // Slivers under 50 in either direction are dropped, so callers may pass zero-width
                // or negative strips without checking.
                if (d - b < 50 || c - a < 50) return;
                // Mirroring reflects only x about the lot width W, so callers always work in
                // unmirrored coordinates.
                if (mir) { double t = a; a = W - c; c = W - t; }
                L2.Add(new TyB(k, a, b, c, d, nm, ex));
            };
            double xTer = g.Sx, yTer = y1s;
            // phB is the width of the strip beside the core after the outer wall and hall, and phT
            // is its depth from cs to yTer less one inner wall.
            double phB = xTer - To - g.Hw, phT = yTer - cs - Ti;
            // The first split depth is aimed at about 4.6 m² of area, clamped to 2200..2800 and
            // rounded to 10; for example phB = 2000 gives 4600000 / 2000 = 2300.
            double sFd = Math.Round(Math.Max(2200, Math.Min(2800, 4600000 / Math.Max(1, phB))) / 10) * 10;
            // Raised to at least VWcrD and to the depth giving about 3.5 m² (1750 for phB = 2000),
            // but otherwise capped so that 1100 plus a wall stays behind it.
            sFd = Math.Max(Math.Max(VWcrD, Math.Ceiling(3500000 / Math.Max(1, phB) / 10) * 10), Math.Min(sFd, phT - Ti - 1100));
            // The side strip is split in two only if it exists, is large or long and narrow, and
            // the rear part keeps at least 1100 of depth.
            bool sSplit = xTer > 0 && (phB * phT > 6000000 || phT > 2.4 * phB) && phT - sFd - Ti >= 1100;
            Action<string, string, bool, string, string, bool> yf = (k1, n1, e1, k2, n2, e2) =>
            {
                // yf fills the strip beside the core from x 0 to xTer. With a split and a second
                // kind, the first room ends at cs + sFd + Ti and the second fills the rest;
                // otherwise the first room takes the whole strip.
                double mid = sSplit && k2 != null ? (cs + sFd + Ti) : yTer;
                add(k1, 0, cs, xTer, mid, n1, e1);
                if (mid < yTer) add(k2, 0, mid, xTer, yTer, n2, e2);
            };
            if (gt > 0) add("GT", Cx, y0s, W, y1s, "Giếng trời", false);
            if (li == 0)
            {
                double str = g.YF; bool wide = false;
                // A front yard at least VWcrD deep holds parking itself, so no garage or porch is
                // carved out of the house.
                if (g.YF >= VWcrD)
                {
                    add("SAN", 0, 0, W, g.YF, L.Park > 0 ? "Sân trước (để xe)" : "Sân trước", false);
                }
                else
                {
                    if (g.YF > 0) add("SAN", 0, 0, W, g.YF, "Sân trước", false);
                    // A car garage is a fixed 5500 deep behind the yard, and the living room
                    // starts after it.
                    if (L.Park == 2) { add("GARA", 0, g.YF, W, g.YF + 5500, "Gara ô tô", false); str = g.YF + 5500; }
                    else if (L.Park == 1)
                    {
                        // xp tops yard plus porch up to 2200. If the porch fits at least 1200 but
                        // would leave under 3600 of net living room, parking moves into the living
                        // room instead, and the room is marked wide.
                        double xp = 2200 - g.YF;
                        if (xp >= 1200 && TyNet(g, g.YF + xp, cs) >= 3600) { add("HIEN", 0, g.YF, W, g.YF + xp, "Để xe máy", false); str = g.YF + xp; }
                        else if (xp >= 1200) wide = true;
                    }
                }
                // The ground floor fails if the living room would be shallower than 2500 between
                // its start and the core.
                if (cs - str < 2500) return null;
                add("KHACH", 0, str, W, cs, wide ? "Phòng khách + để xe" : "Phòng khách", false);
                // A wide living room is scored as if 1800 shorter and costs 6 more.
                cost += TyRoom("KHACH", TyNet(g, str, cs) - (wide ? 1800 : 0), g.N) + (wide ? 6 : 0);
                bool hasWC = L.Wcs >= 1;
                // The under-stair WC variant only applies when this floor has exactly one WC and
                // no bedrooms. Any other under-stair request fails the floor.
                bool noU = und && hasWC && L.Wcs == 1 && L.Beds == 0;
                if (und && !noU) return null;
                // When a WC is kept behind the core with no side strip, a row Bd deep (Bd1 with a
                // lift) is added behind yTer, and the kitchen starts after it.
                double ysn = hasWC && !noU && xTer <= 0 ? (yTer + (g.Lift ? g.Bd1 : Bd)) : yTer;
                if (g.Lift && xTer > 0)
                {
                    add("HALL", xTer, cs, Cx, ysn, "Sảnh", false);
                    if (hasWC) yf("WC", "WC", false, "KHO", "Kho", false); else yf("KHO", "Kho", false, null, null, false);
                }
                else if (g.Lift)
                {
                    add("HALL", 0, cs, Cx, ysn, "Sảnh", false);
                    if (hasWC) add("WC", Cx, yTer, W, ysn, "WC", false);
                }
                else
                {
                    add("HALL", 0, cs, Cx, ysn, "Lối đi", false);
                    if (hasWC && !noU && !g.Lift)
                    {
                        if (Wx - Cx < 1000) add("WC", Cx, yTer, W, ysn, "WC", false);
                        else { if (Wx - Cx > 2700) { add("ANBEP", Cx, yTer, Wx - 1200, ysn, null, true); add("HALL", Wx - 1200, yTer, Wx, ysn, null, true); } else add("HALL", Cx, yTer, Wx, ysn, null, true); add("WC", Wx, yTer, W, ysn, "WC", false); }
                    }
                }
                // At least 2600 of net depth must remain behind the core rows up to the rear
                // setback YR.
                double xN = TyNet(g, ysn, g.YR); if (xN < 2600) return null;
                // TyBuiltEnd gives where the built floor ends. A positive sx marks a split into
                // kitchen-dining and a rear bedroom.
                double end = TyBuiltEnd(g, cs, gt, out double sx);
                if (sx > 0)
                {
                    // The split is only valid with at least 2800 net for the kitchen and 2700 for
                    // the bedroom.
                    if (TyNet(g, ysn, sx) < 2800 || TyNet(g, sx, end) < 2700) return null;
                    add("ANBEP", 0, ysn, W, sx, "Bếp + ăn", false);
                    add("PN", 0, sx, W, end, null, false);
                    cost += TyRoom("ANBEP", TyNet(g, ysn, sx), g.N) + TyRoom("PN", TyNet(g, sx, end), g.N);
                }
                else
                {
                    // With the under-stair WC, a kitchen deeper than 6400 net rejects the layout;
                    // otherwise that variant gets a bonus of 25.
                    if (noU && TyNet(g, ysn, end) > 6400) return null;
                    add("ANBEP", 0, ysn, W, end, "Bếp + ăn", false);
                    cost += TyRoom("ANBEP", TyNet(g, ysn, end), g.N) - (noU ? 25 : 0);
                }
                // Two rear-yard strips may appear: built end to YR, and YR to the lot depth D.
                if (end < g.YR - 1) add("SANSAU", 0, end, W, g.YR, "Sân sau", false);
                if (g.YR < D - 1) add("SANSAU", 0, g.YR, W, D, "Sân sau", false);
                return L2;
            }
            // Upper floors start at the front setback YF, and Tt is where the built area ends.
            double fs = g.YF, Tt = TyBuiltEnd(g, cs, gt);
            // A balcony hangs in the front setback only when YF is at least LiftShaft deep. The
            // void in front of it then stops 1200 short of YF.
            bool bal = (L.Balcony || L.Terrace) && !L.Tum && g.YF >= LiftShaft;
            if (bal) add("BAL", 0, g.YF - 1200, W, g.YF, "Ban công", false);
            // Unnamed THONG boxes mark the open space in front of and behind the built area.
            if (g.YF >= 100) add("THONG", 0, 0, W, bal ? g.YF - 1200 : g.YF, "", false);
            if (Tt < D - 100) add("THONG", 0, Tt, W, D, "", false);
            if ((L.Balcony || L.Terrace) && !L.Tum && !bal)
            {
                // When the setback is too shallow, the balcony is cut from the floor instead: 1200
                // deep if g.N ≥ 4500, else 1000. The first room then starts behind it.
                double by = g.N >= 4500 ? 1200 : 1000;
                add("BAL", 0, g.YF, W, g.YF + by, "Ban công", false);
                fs = g.YF + by;
            }
            // Roof-level floor: a Tum floor, or one with no bedrooms or family room but worship or
            // a terrace.
            if (L.Tum || (L.Beds == 0 && !L.Family && (L.Worship || L.Terrace)))
            {
                double tumTo = fs;
                if (L.Worship)
                {
                    // The worship room first takes 3600 in front of the core, and the roof terrace
                    // gets what lies before it.
                    tumTo = Math.Max(fs, cs - 3600);
                    // On a Tum floor the terrace is deepened to VWcrD, but the worship room keeps
                    // at least 2900.
                    if (L.Tum && tumTo - fs < VWcrD) tumTo = Math.Max(fs, Math.Min(fs + VWcrD, cs - 2900));
                    // A terrace shallower than LiftShaft is dropped, and the worship room takes
                    // its space.
                    if (tumTo - fs < LiftShaft) tumTo = fs;
                    if (tumTo > fs) add("STHUONG", 0, fs, W, tumTo, "Sân thượng", false);
                    // A worship room under 2400 deep fails the floor.
                    if (cs - tumTo < 2400) return null;
                    add("THO", 0, tumTo, W, cs, "Phòng thờ", false); cost += TyRoom("THO", TyNet(g, tumTo, cs), g.N);
                }
                else add("STHUONG", 0, fs, W, cs, "Sân thượng", false);
                // laun is cleared once laundry gets its own room, so the rear drying yard is named
                // for laundry only when none was placed.
                bool hasWC = L.Wcs >= 1, laun = L.Laundry;
                double ys = yTer;
                if (g.Lift && xTer > 0)
                {
                    add("HALL", xTer, cs, Cx, yTer, "Sảnh", false);
                    if (hasWC && laun && sSplit) { yf("WC", "WC", false, "GIAT", "Giặt", false); laun = false; }
                    else if (hasWC) yf("WC", "WC", false, "KHO", "Kho", false);
                    else if (laun) { yf("GIAT", "Giặt", false, null, null, false); laun = false; }
                    else if (L.Worship) yf("THO", null, true, null, null, false);
                    else yf("KHO", "Kho", false, null, null, false);
                }
                else
                {
                    if ((hasWC || laun) && g.Lift)
                    {
                        ys = yTer + Bd; if (hasWC) { add("HALL", 0, cs, Cx, yTer, "Sảnh", false); add("HALL", 0, yTer, Wx, ys, null, true); add("WC", Wx, yTer, W, ys, "WC", false); } else { add("HALL", 0, cs, Cx, ys, "Sảnh", false); add("GIAT", Cx, yTer, W, ys, "Giặt", false); laun = false; }
                    }
                    else if (hasWC || laun)
                    {
                        ys = yTer + Bd;
                        add("HALL", 0, cs, Cx, ys, "Sảnh", false);
                        if (hasWC) { if (Wx - Cx < 1000) add("WC", Cx, yTer, W, ys, "WC", false); else { if (laun && Wx - Cx - g.Ti >= 1200) { add("GIAT", Cx, yTer, Wx, ys, "Giặt", false); laun = false; } else add("HALL", Cx, yTer, Wx, ys, null, true); add("WC", Wx, yTer, W, ys, "WC", false); } }
                        else { add("GIAT", Cx, yTer, W, ys, "Giặt", false); laun = false; }
                    }
                    else add("HALL", 0, cs, Cx, ys, "Sảnh", false);
                }
                // A drying yard fills from the core rows to Tt only if it is at least 1000 deep.
                if (Tt - ys >= 1000) add("PHOI", 0, ys, W, Tt, laun ? "Giặt + phơi" : "Sân phơi", false);
                return L2;
            }
            {
            // Room kinds go in order: worship, then one per bedroom, then family room. An empty
            // list still yields one family room.
            var rm = new List<string>(); if (L.Worship) rm.Add("THO"); for (int i = 0; i < L.Beds; i++) rm.Add("PN"); if (L.Family) rm.Add("SHC"); if (rm.Count == 0) rm.Add("SHC");
            // With three rooms including SHC, the shared room moves behind the core and is handled
            // by shcBehind. Without a light well this costs 25.
            bool shcBehind = rm.Count == 3 && rm.Contains("SHC"); if (shcBehind) { rm.Remove("SHC"); if (gt <= 0) cost += 25; }
            // A is the room in front of the core, and Bk is the room behind it, if any.
            string A = rm[0], Bk = rm.Count > 1 ? rm[1] : null;
            int wc = L.Wcs; bool wcr = false, wcs = false, wch = false;
            // With en-suite rooms or a single bedroom, a front bedroom gets a private WC (wcr), a
            // rear bedroom one (wcs), and a shared WC (wch) is used only if the rear one got none.
            // Each placement uses up one of L.Wcs.
            if (wc >= 1) { if (L.Ensuite || L.Beds == 1) { if (A == "PN") { wcr = true; wc--; } if (Bk == "PN" && wc >= 1) { wcs = true; wc--; } if (wc >= 1 && !wcs) { wch = true; wc--; } } else { wch = true; wc--; } }
            // A lone front bedroom with its own WC drops the shared one.
            if (wcr && Bk == null) { if (wch) wch = false; }
            string w1k = null, w1n = null; bool w1c = false;
            // The first slot of the side strip gets the private WC, else the shared WC (taken from
            // wch), else laundry when the front room is worship.
            if (xTer > 0) { if (wcr) { w1k = "WCR"; w1n = "WC riêng"; } else if (wch) { w1k = "WC"; w1n = "WC"; wch = false; } else if (A == "THO" && L.Laundry) { w1k = "GIAT"; w1n = "Giặt"; w1c = true; } }
            // With no side strip, the private WC or the worship-plus-laundry room becomes a row Bd
            // deep at the back of the front room.
            double goc = cs; bool wrow = xTer <= 0 && (wcr || (A == "THO" && L.Laundry));
            bool skipSXH = false;
            // With a lift, if that row would leave the front room under 2400, the row is dropped
            // for a cost of 12. Laundry is then attached to a terrace at the end.
            if (g.Lift) { if (wrow && !wcr && cs - Bd - fs < 2400) { wrow = false; skipSXH = true; cost += 12; } }
            if (wrow)
            {
                goc = cs - Bd;
                if (wcr) { add(A, 0, goc, Wx, cs, null, true); add("WCR", Wx, goc, W, cs, "WC riêng", false); }
                else { add("HALL", 0, goc, Wx, cs, null, true); if (top) add("PHOI", Wx, goc, W, cs, "Giặt + phơi", false); else add("GIAT", Wx, goc, W, cs, "Giặt", false); }
            }
            // With a lift and a front setback, the front room's scored depth is reduced by To −
            // Hw.
            double xA = TyNet(g, fs, goc) - (g.Lift && fs > 1 ? (To - g.Hw) : 0);
            if (goc - fs < 2400 || (g.Lift && A == "PN" && xA < 2400)) return null;
            add(A, 0, fs, W, goc, null, false); cost += TyRoom(A, xA, g.N);
            double curY = yTer, bedY = yTer;
            if (xTer > 0)
            {
                // When the rear room has neither its own WC nor the family-room arrangement, the
                // side strip becomes an extension of the rear room. Otherwise storage follows a
                // WC, or the strip extends the front room.
                bool noB = Bk != null && !shcBehind && !wcs;
                string so1 = noB ? Bk : (w1k != null ? "KHO" : A);
                string so1n = noB || w1k == null ? null : "Kho"; bool cb = noB || w1k == null;
                if (w1k != null) yf(w1k, w1n, false, so1, so1n, cb); else yf(so1, so1n, cb, null, null, false);
            }
            // The family room sits right behind the core, at 2600..4600 plus Ti deep, trimmed so
            // 3700 plus Ti remain. For remT = 12000, no nested row and Ti = 200, 8100 clamps to
            // 4800, leaving 7200. Under 2800 plus Ti left fails the floor. A private or shared WC
            // row Bd deep then follows.
            if (shcBehind) { add("HALL", xTer, cs, Cx, yTer, "Sảnh", false); bool w2 = wcs || wch; double remT = Tt - yTer, nestT = w2 ? Bd : 0, shT = Math.Max(2600 + g.Ti, Math.Min(4600 + g.Ti, remT - nestT - (3700 + g.Ti))); shT = Math.Round(shT / 10.0) * 10; if (remT - nestT - shT < 2800 + g.Ti) return null; bedY = yTer + shT; add("SHC", 0, yTer, W, bedY, "Sinh hoạt chung", false); cost += TyRoom("SHC", TyNet(g, yTer, bedY), g.N); curY = bedY; if (wcs) { curY = bedY + Bd; add(Bk, 0, bedY, Wx, curY, null, true); add("WCR", Wx, bedY, W, curY, "WC riêng", false); } else if (wch) { curY = bedY + Bd; add("SHC", 0, bedY, Wx, curY, null, true); add("WC", Wx, bedY, W, curY, "WC", false); } }
            else if (wcs) { curY = yTer + Bd; add("HALL", xTer, cs, Cx, yTer, "Sảnh", false); add(Bk, 0, yTer, Wx, curY, null, true); add("WCR", Wx, yTer, W, curY, "WC riêng", false); }
            else if (wch && g.Lift) { curY = yTer + Bd; add("HALL", 0, cs, Cx, yTer, "Sảnh", false); add("HALL", 0, yTer, Wx, curY, null, true); add("WC", Wx, yTer, W, curY, "WC", false); }
            else if (wch) { curY = yTer + Bd; add("HALL", 0, cs, Cx, curY, "Sảnh", false); if (W - To - Cx - g.Hw > 3300) { add(L.Laundry ? "GIAT" : "KHO", Cx, yTer, Wx, curY, null, false); add("WC", Wx, yTer, W, curY, "WC", false); } else add("WC", Cx, yTer, W, curY, "WC", false); }
            else add("HALL", xTer, cs, Cx, yTer, "Sảnh", false);
            double topEdge = Tt;
            if (Bk != null)
            {
                // Target depth of the rear room by kind: bedroom 4500, family room 5500, else
                // 4800.
                double min = Bk == "PN" ? 4500 : Bk == "SHC" ? 5500 : 4800;
                double xB = TyNet(g, curY, topEdge); if (xB < 2400) return null;
                // The rear room is cut to its target only if at least 700 would remain. For
                // example, curY = 5000, topEdge = 11000, a bedroom and Ti = 200 give botY = 9700
                // and 1300 left. Any leftover under 700 stays in the room.
                double botY = topEdge; if (xB > min + 700) botY = Math.Round((curY + min + g.Ti) / 10.0) * 10; if (topEdge - botY < 700) botY = topEdge;
                add(Bk, 0, curY, W, botY, null, false); cost += TyRoom(Bk, TyNet(g, curY, botY), g.N);
                if (botY < topEdge - 1)
                {
                    add(top ? "PHOI" : "BAL", 0, botY, W, topEdge, top ? (L.Laundry && !wrow && !w1c ? "Giặt + phơi" : "Sân phơi") : "Lô gia", false);
                    // The leftover becomes a drying yard on the top floor or a loggia below. Each
                    // 200 beyond 1600 adds 1 to cost, so 2400 costs 4.
                    cost += Math.Max(0, (topEdge - botY - 1600) / 200);
                }
            }
            else
            {
                // Without a rear room, everything behind the core becomes yard or loggia if at
                // least 700 deep, with cost growing beyond 2500.
                if (topEdge - curY >= 700) add(top ? "PHOI" : "BAL", 0, curY, W, topEdge, top ? "Sân phơi" : "Lô gia", false);
                cost += Math.Max(0, (topEdge - curY - 2500) / 200);
            }
            if (skipSXH)
            {
                // When the laundry row was skipped, the front balcony is renamed to include
                // laundry, or failing that any balcony or drying yard. With none of these the plan
                // costs MissTerr.
                if (!L2.Any(t => t.K == "PHOI" && t.N == "Giặt + phơi"))
                {
                    var he = L2.FirstOrDefault(t => t.K == "BAL" && t.Y0 > fs - 1) ?? L2.FirstOrDefault(t => t.K == "BAL" || t.K == "PHOI");
                    if (he != null) { he.N = he.K == "PHOI" ? "Giặt + phơi" : (he.N + " + giặt"); } else cost += MissTerr;
                }
            }
            return L2;
            }
        }
        /// <summary>
        /// Returns null whenever a floor, the under-stair fit or the overlap check fails, so each
        /// candidate and mirror can be tried and discarded.
        /// </summary>
        private static PgPlan TyBuild(TyG g, TyCand c, bool mir)
        {
            var opt = g.O; var fd = FreeNew(opt); int NL = opt.Levels.Count;
            // THANG BỘ (quạt) hoặc thang MÁY, cùng 1 hàng y
            var s = new PgBox { Kind = "THANG", SKind = g.Lift ? 5 : 3, STurn = g.Turn, SRot = mir ? 2 : 0,
                X0 = mir ? 0 : g.Cx, X1 = mir ? (g.W - g.Cx) : g.W, Y0 = c.Cs, Y1 = c.Cs + g.Sd,
                SW = g.SW, SB = g.SB, SLand = g.SLand, SGap = 100 };
            // Every box on every floor takes its id from the shared fd.Next counter.
            var cd = s; cd.Id = fd.Next++;
            if (g.Lift) { s.SLiftW = s.SLiftD = g.LW; } else FreeSetK180(s, g.K180);
            // thử không lật; nếu điểm đầu không nằm trước điểm cuối thì lật (SMir)
            s.SMir = false; var st = FreeStairGeo(s, opt, g.H, 1);
            // Stair geometry is tried unmirrored first, and SMir is set only if the start does not
            // come before the end in y.
            if (!(st.SY < st.EY)) { s.SMir = true; st = FreeStairGeo(s, opt, g.H, 1); }
            // Link equal to its own id ties the stair boxes of all floors together.
            s.Link = s.Id;
            for (int li = 0; li < NL; li++)
            {
                var L1 = c.Floors[li];
                // Stored floors are unmirrored, so a mirrored build recomputes them. The
                // under-stair option applies only on the ground floor.
                if (mir) L1 = TyFloor(g, li, c.Cs, c.Gt, true, li == 0 && c.Und, out _);
                if (L1 == null) return null;
                var sp = li == 0 ? s : s.Clone();
                // Floors above the ground floor get a copy of the stair with a new id.
                if (li > 0) { var sq = sp; sq.Id = fd.Next++; }
                fd.Floors[li].Boxes.Add(sp);
                foreach (var r in L1)
                {
                    var b = new PgBox { Kind = r.K, X0 = r.X0, Y0 = r.Y0, X1 = r.X1, Y1 = r.Y1, Ext = r.E };
                    b.Id = fd.Next++; if (r.N != null) b.Name = r.N;
                    if (r.K == "GT") b.Link = -1; // giếng trời: liên kết xuyên các tầng
                    fd.Floors[li].Boxes.Add(b);
                }
            }
            // tầng 1: WC gầm thang (nếu có)
            TyU underStair = null;
            if (c.Und)
            {
                // The under-stair fit depends on the ground-floor height. When it fails, the whole
                // plan is rejected.
                underStair = TyUnder(opt, s, FreeFloorH(fd, 0));
                if (underStair == null) return null;
                FreeSetUnder(s, underStair.Spec);
            }
            // gộp các hộp Link = −1 của mọi tầng về cùng một nhóm
            int hh = 0; foreach (var fl in fd.Floors)
                foreach (var b in fl.Boxes.Where(b => b.Link == -1)) { if (hh == 0) hh = b.Id; b.Link = hh; }
            // Any overlap on any floor rejects the plan.
            for (int li = 0; li < NL; li++) if (FreeOverlaps(fd, li).Count > 0) return null;
            fd.DoorVer = 0;
            FreeOwnDoors(fd);
            // This first build only supplies the geometry for FreeOpenFit. The plan is rebuilt
            // after openings and grid change.
            var fp = FreeBuild(fd);
            for (int li = 0; li < NL; li++)
            {
                var fl = fd.Floors[li];
                // The loop works on a copy of Opens, so removing a window inside it is allowed.
                foreach (var q in fl.Opens.ToList())
                {
                    if (q.Kind == "CUASAU") q.Kind = "CUABC";
                    // bỏ cửa sổ nằm giữa phòng thờ và phơi/giặt
                    if (q.Kind.StartsWith("SO") && TyAt(fl, q, "THO") && (TyAt(fl, q, "PHOI") || TyAt(fl, q, "GIAT")))
                    { fl.Opens.Remove(q); continue; }
                    // Doors narrower than 800 are widened and refitted to their wall.
                    if (q.Kind == "CUA" && q.Width < 800) { q.Width = 800; FreeOpenFit(fp.Floors[li], q); }
                }
                if (li == 0 && underStair != null)
                {
                    // bỏ cửa trên biên WC/kho gầm thang, thêm cửa WC gầm và cửa kho
                    foreach (var r in new[] { underStair.Wc, underStair.Kho }.Where(r => r != null))
                        fl.Opens.RemoveAll(q => q.X >= r[0] - 150 && q.X <= r[2] + 150 &&
                            q.Y >= r[1] - 150 && q.Y <= r[3] + 150 &&
                            (q.AlongX ? Math.Min(Math.Abs(q.Y - r[1]), Math.Abs(q.Y - r[3])) < 150
                                      : Math.Min(Math.Abs(q.X - r[0]), Math.Abs(q.X - r[2])) < 150));
                    // The WC door sits on the x edge of the under-stair WC given by AtX0, centred
                    // in y and 700 wide. Its swing side follows Front.
                    var dk = new PgFreeOpen { Kind = "CUAWC", AlongX = false,
                        X = underStair.AtX0 ? underStair.Wc[0] : underStair.Wc[2], Y = (underStair.Wc[1] + underStair.Wc[3]) / 2,
                        Width = 700, Into = underStair.AtX0 ? 1 : -1, Hinge = underStair.Front ? -1 : 1 };
                    FreeOpenFit(fp.Floors[0], dk); fl.Opens.Add(dk);
                    if (underStair.Kho != null)
                    {
                        var dc2 = new PgFreeOpen { Kind = "CUA", AlongX = true,
                            X = (underStair.Kho[0] + underStair.Kho[2]) / 2, Y = underStair.Front ? underStair.Kho[1] : underStair.Kho[3],
                            Width = 700, Into = underStair.Front ? 1 : -1, Hinge = underStair.AtX0 ? 1 : -1 };
                        FreeOpenFit(fp.Floors[0], dc2); fl.Opens.Add(dc2);
                    }
                }
            }
            // Grid cells are square, at least 200, and otherwise the outer wall thickness To.
            fd.Grid.CW = fd.Grid.CD = Math.Max(opt.To, 200);
            FreeGridAuto(fd);
            var r2 = FreeBuild(fd);
            // The key records lift, light well, mirror and under-stair flags plus the core
            // position. For example, a lift with a light well at cs = 6000 gives "TYPOLG6000".
            r2.Key = "TYPO" + (g.Lift ? "L" : "") + (c.Gt > 0 ? "G" : "") + (mir ? "M" : "") + (underStair != null ? "U" : "") + c.Cs;
            bool qu = s.STurn == 1;
            r2.Summary = g.Lift
                ? "Mẫu nhà phố có thang máy: hố thang máy " + (g.LW / 1000.0).ToString("0.0") + " m + thang bộ cuốn quanh" + (qu ? " (bậc quạt)" : "") + ", lõi sát tường " + (mir ? "trái" : "phải") + ", sảnh " + (g.Lw / 1000.0).ToString("0.0") + " m dọc tường " + (mir ? "phải" : "trái") + ", WC sau lõi" + (c.Gt > 0 ? ", giếng trời sau lõi" : "")
                : "Mẫu nhà phố: thang U quay ngang" + (qu ? " (bậc quạt)" : " (chiếu nghỉ)") + " sát tường " + (mir ? "trái" : "phải") + ", lối đi " + (g.Lw / 1000.0).ToString("0.0") + " m dọc tường " + (mir ? "phải" : "trái") + (underStair != null ? ", tầng 1 WC gầm thang (bếp rộng thêm), tầng lầu WC sát tường cạnh thang" : ", WC sát tường cạnh thang") + (c.Gt > 0 ? ", giếng trời sau thang" : "");
            r2.Src = fd; return r2;
        }
        /// <summary>
        /// Maps the variant kinds PNE and KHACH2 onto their base kinds.
        /// </summary>
        private static string VKind(string t) => t == "PNE" ? "PN" : t == "KHACH2" ? "KHACH" : t;
        /// <summary>
        /// Gives a room kind's minimum and target size. fix marks service rooms (WC, GIAT, KHO,
        /// HALL, COR), whose size stays near the target; any other kind falls back to LiftShaft and
        /// 3000.
        /// </summary>
        private static void VSize(string t, out double min, out double tgt, out bool fix)
        {
            fix = false;
            switch (t)
            {
                case "KHACH": case "KHACH2": min = 3400; tgt = 5000; break;
                case "ANBEP": min = 3000; tgt = 5200; break;
                case "AN": min = 2800; tgt = 3600; break;
                case "BEP": min = 2200; tgt = 3000; break;
                case "PN": min = 3000; tgt = 4000; break;
                case "PNE": min = 3000; tgt = 4300; break;
                case "THO": min = 2800; tgt = 3600; break;
                case "SHC": min = 3000; tgt = 4200; break;
                case "WC": min = LiftShaft; tgt = 1800; fix = true; break;
                case "GIAT": min = 1400; tgt = VWcr; fix = true; break;
                case "KHO": min = 1200; tgt = LiftShaft; fix = true; break;
                case "HALL": min = VWcrD; tgt = 2600; fix = true; break;
                case "STHUONG": min = LiftShaft; tgt = 4000; break;
                case "COR": min = 1000; tgt = 1200; fix = true; break;
                default: min = LiftShaft; tgt = 3000; break;
            }
        }
    }
}
