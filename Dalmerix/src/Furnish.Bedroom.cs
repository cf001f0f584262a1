/*
 * Builds scored bedroom furniture layouts for one room. For each wall deep enough for the bed, it
 * tries candidate bed centres along free wall bands, adds bedside tables where they fit and scores
 * the bed position. It then combines each bed with up to three non-overlapping wardrobe options
 * and up to two desk-and-chair options on the other walls. A combination is kept only if at least
 * one side of the bed leaves a free strip. It loses points when the entry mouth is covered or when
 * paths from the doors cannot reach the bed sides, the wardrobe front, the desk pull-out zone or
 * the other doors. A separate helper scores wet-area fixture kinds by area.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia
{
    public static partial class Furnish
    {
        /// <summary>
        /// Returns every surviving combination rather than a single best one, so the list is empty
        /// when no wall passes the checks. A is the room area in m², as printed in Desc. A target
        /// of zero or less turns off the bed-size bonus.
        /// </summary>
        static List<Layout> BedroomWith(Database db, Room r, Opts o, Spec bed,
                                        double A, double target)
        {
            var outL = new List<Layout>();
            var zones = DoorZones(r);
            var mask  = InMask(r);
            var swings = DoorOnly(r);
            // Both mouth and arm can come back null, and each is null-checked before use further
            // down.
            var mouth = ArmMouth(r, swings, 1500, out R2 arm);
            // The bedside table grows with area: below 10 it is 400/350, from 16 it is 500/450,
            // and between those it is 450/400; for example, A = 12 gives 450/400.
            var tab = A < 10 ? Param(db, "TAB", 400, 350) :
                      A >= 16 ? Param(db, "TAB", 500, 450) : Param(db, "TAB", 450, 400);
            // tw caps the wardrobe length, and bandDs lists the desk widths to try, widest first;
            // for example, A = 12 gives 2400 and {1200, 1000}.
            double tw   = A < 10 ? 1800 : A < 14 ? 2400 : 3000;
            double[] bandDs = A < 10 ? new[] { 1000.0, 800 } : A < 14 ? new[] { 1200.0, 1000 } : new[] { 1400.0, 1200 };
            var dks = LibSpecs(db, "GHE_HOC");
            for (int s = 0; s < 4; s++)
            {
                // Skips walls where the bed depth plus DoorClear in front of it does not fit
                // across the room.
                if (bed.D + DoorClear > r.Across(s)) continue;
                foreach (var band in Free(r, s, false, 100))
                {
                    // Candidate centres are the band middle, the two positions that leave a
                    // table's width at either band end, and the wall middle. Each bed-deep free
                    // span adds tucked positions with and without a table plus a 20 gap. For
                    // example, with band 0..3000, bed W 1600 and table W 450, the first three are
                    // 1500, 1250 and 1750.
                    var cs = new List<double> { (band[0] + band[1]) / 2, band[0] + bed.W / 2 + tab.W, band[1] - bed.W / 2 - tab.W, r.Len(s) / 2 };
                    foreach (var sp in FreeBand(r, s, bed.D, false, RG))
                    { cs.Add(sp[0] + bed.W / 2 + tab.W + 20); cs.Add(sp[1] - bed.W / 2 - tab.W - 20); cs.Add(sp[0] + bed.W / 2); cs.Add(sp[1] - bed.W / 2); }
                    // Rooms below 0.98 rectness also try the middle of each wall span.
                    if (r.Rectness < 0.98)
                        foreach (var sp in WallSpans(r, s)) cs.Add((sp[0] + sp[1]) / 2);
                    // Rounding before Distinct merges candidates only when they land on the same
                    // whole millimetre.
                    foreach (var cc in cs.Select(x => System.Math.Round(x)).Distinct())
                    {
                        double c = cc;
                        // Allows 1 of overhang at either end of the band.
                        if (c - bed.W / 2 < band[0] - 1 || c + bed.W / 2 > band[1] + 1) continue;
                        var pb = Place(r, bed, s, c, 0);
                        if (!Ok(r, pb, new Pl[0], zones)) continue;
                        var it = new List<Pl> { pb };
                        // Tables sit 20 clear of each bed side, and each is kept only if it lies
                        // fully inside the band and passes Ok, so it ends up with 1 to 3 items.
                        foreach (var off in new[] { c - bed.W / 2 - tab.W / 2 - 20, c + bed.W / 2 + tab.W / 2 + 20 })
                        {
                            var p = Place(r, tab, s, off, 0);
                            if (off - tab.W / 2 >= band[0] && off + tab.W / 2 <= band[1] && Ok(r, p, it, zones))
                                it.Add(p);
                        }
                        // bedRect adds DoorClear in front of the bed, and tabRect covers 500-wide
                        // strips beside it. Wardrobes and desks are later kept out of these zones
                        // or penalised for entering them.
                        var bedRect = WallRect(r, s, c, bed.W, bed.D, DoorClear);
                        var tabRect = new List<R2> { WallRect(r, s, c - bed.W / 2 - 250, 500, 0, bed.D), WallRect(r, s, c + bed.W / 2 + 250, 500, 0, bed.D) };
                        double sc = 100;
                        // For example, bed size 1600 with target 1800 gives a difference of 200,
                        // so the bonus is 12 - 8 - 0.02 = 3.98.
                        if (target > 0) sc += 12 - System.Math.Abs(BedSize(bed) - target) / 100 * 4 - System.Math.Abs(BedSize(bed) - target) / 10000;
                        if (r.Across(s) - bed.D < 700) sc -= 6;
                        double leftGap = c - bed.W / 2, rightGap = r.Len(s) - c - bed.W / 2;
                        if (leftGap < DoorClear && rightGap < DoorClear) sc -= 15;
                        else if (BedSize(bed) >= 1400 && leftGap >= DoorClear && rightGap >= DoorClear) sc += 6;
                        if (WinOn(r, s, c - bed.W / 2, c + bed.W / 2)) sc -= 25;
                        if (DoorFacing(r, pb.Box, s)) sc -= 10;
                        // Every single-leaf door in DoorM costs 6. It costs 12 instead when the
                        // along-wall gap between its span and the bed-plus-tables span is below
                        // DoorClear, and that gap is negative when the spans overlap.
                        foreach (var op in r.Ops.Where(op => !op.Double && DoorM.ContainsKey(op.FGuid)))
                            sc -= System.Math.Max(op.T0 - (c + bed.W / 2 + tab.W), (c - bed.W / 2 - tab.W) - op.T1) < DoorClear ? 12 : 6;
                        // The bonus applies when the bed is within 100 of the wall middle, which
                        // comes from WallMid for non-rectangular rooms.
                        if (System.Math.Abs(c - (r.Rectness < 0.98 ? WallMid(r, s, c) : r.Len(s) / 2)) < 100) sc += 8;
                        if (it.Count == 3) sc += 6; else if (it.Count == 1) sc -= 8;
                        if (r.Across(s) - bed.D >= 900) sc += 5;
                        var wdCands = new List<Tuple<double, Pl>>();
                        if (o.Wardrobe)
                            for (int s2 = 0; s2 < 4; s2++)
                            {
                                if (s2 == s) continue;
                                foreach (var gap in FreeBand(r, s2, DoorClear, true, RG))
                                {
                                    // Length is the gap capped at tw and rounded down to 100; for
                                    // example, a gap of 2370 with tw 2400 gives 2300, and anything
                                    // under 900 is skipped.
                                    double wl = System.Math.Floor(System.Math.Min(gap[1] - gap[0], tw) / 100) * 100;
                                    if (wl < 900) continue;
                                    foreach (var off in new[] { gap[0] + wl / 2, gap[1] - wl / 2, (gap[0] + gap[1]) / 2 })
                                    {
                                        var pw = Place(r, Param(db, "TUAO", wl, DoorClear), s2, off, 0);
                                        // The wardrobe must pass Ok and stay clear of bedRect, and
                                        // its DoorClear-deep front must not overlap any placed
                                        // item.
                                        if (!(Ok(r, pw, it, zones) && !pw.Box.Hit(bedRect, 1))) continue;
                                        var front = WallRect(r, s2, off, wl, DoorClear, DoorClear);
                                        if (it.Any(x => x.Box.Hit(front))) continue;
                                        var front9 = WallRect(r, s2, off, wl, DoorClear, 900);
                                        // The score is length in hundreds, minus 6 when the
                                        // wardrobe overlaps a table strip, plus 3 when a 900-deep
                                        // front is fully inside the room and free.
                                        double wsc = wl / 100 + (tabRect.Any(x => pw.Box.Hit(x)) ? -6 : 0) + (Inside(r, front9) && !it.Any(x => x.Box.Hit(front9)) ? 3 : 0);
                                        wdCands.Add(Tuple.Create(wsc, pw));
                                    }
                                }
                            }
                        var wds = new List<Tuple<double, Pl>>();
                        // Greedy pick from highest score down: a candidate is kept only if its box
                        // overlaps no kept box, up to three. Tuple.Create(...).Item1 just yields
                        // the element itself.
                        foreach (var sr in wdCands.OrderByDescending(x => x.Item1))
                        {
                            if (wds.Count >= 3) break;
                            if (!wds.Any(x => Tuple.Create(x.Item2).Item1.Box.Hit(Tuple.Create(sr.Item2).Item1.Box))) wds.Add(sr);
                        }
                        // A null entry stands for the no-wardrobe variant, which costs 20 when a
                        // wardrobe was requested.
                        if (wds.Count == 0) wds.Add(null);
                        for (int wdi = 0; wdi < wds.Count; wdi++)
                        {
                            var wdP = wds[wdi]?.Item2; double wdSc = wds[wdi]?.Item1 ?? -1;
                            var baseI = new List<Pl>(it); double baseSc = sc;
                            if (wdP != null) { baseI.Add(wdP); baseSc += wdSc; }
                            else if (o.Wardrobe) baseSc -= 20;
                            // Desk and chair must avoid the bed's front zone and, when present,
                            // the wardrobe's front zone.
                            var pullBuf = new List<R2> { bedRect };
                            if (wdP != null) pullBuf.Add(WallRect(r, wdP.Side, wdP.T, wdP.S.W, DoorClear, DoorClear));
                            var dkCands = new List<Tuple<double, Pl, Pl>>();
                            // Needs at least one GHE_HOC spec; the first one is placed 400 from
                            // the wall, centred on the desk.
                            if (o.Desk && dks.Count > 0)
                                for (int s3 = 0; s3 < 4; s3++)
                                {
                                    if (s3 == s) continue;
                                    foreach (var gap in FreeBand(r, s3, 550, false, RG))
                                    foreach (double dw in bandDs) // rộng nhất trước
                                    {
                                        if (gap[1] - gap[0] < dw) continue;
                                        foreach (var off2 in new[] { gap[0] + dw / 2 + RG, gap[1] - dw / 2 - RG, (gap[0] + gap[1]) / 2 })
                                        {
                                            var pd = Place(r, Param(db, "BANHOC", dw, 550), s3, off2, 0);
                                            if (!Ok(r, pd, baseI, zones) || pullBuf.Any(q => pd.Box.Hit(q))) continue;
                                            var spec = dks[0];
                                            var pc = new Pl { S = spec, Side = s3, T = off2, Off = 400, Faces = true,
                                                Box = WallRect(r, s3, off2, spec.W, 400, spec.D) };
                                            if (!Inside(r, pc.Box) || baseI.Any(x => x.Box.Hit(pc.Box)) ||
                                                zones.Any(q => q.Hit(pc.Box)) || pullBuf.Any(q => q.Hit(pc.Box))) continue;
                                            // The pull zone spans the chair width, starts 550 from
                                            // the wall and extends 700, and must be inside the
                                            // room and free of items.
                                            var pull = WallRect(r, s3, off2, spec.W, 550, 700);
                                            if (!Inside(r, pull) || baseI.Any(x => x.Box.Hit(pull))) continue;
                                            // Full-width desks get +3, a window within 300 of
                                            // either desk end gives +8, and coming within 100 of
                                            // arm costs 12.
                                            double sq = (dw >= bandDs[0] ? 3 : 0) + (WinOn(r, s3, off2 - dw / 2 - 300, off2 + dw / 2 + 300) ? 8 : 0);
                                            if (arm != null && (pd.Box.Hit(arm, 100) || pc.Box.Hit(arm, 100))) sq -= 12;
                                            dkCands.Add(Tuple.Create(sq, pd, pc));
                                        }
                                    }
                                }
                            var dks2 = new List<Tuple<double, Pl, Pl>>();
                            foreach (var sr in dkCands.OrderByDescending(x => x.Item1))
                            {
                                // Keeps at most two desks whose desk boxes do not overlap, best
                                // first.
                                if (dks2.Count >= 2) break;
                                if (!dks2.Any(x => Tuple.Create(x.Item2, x.Item3).Item1.Box.Hit(Tuple.Create(sr.Item2, sr.Item3).Item1.Box))) dks2.Add(sr);
                            }
                            // The no-desk variant is added when nothing was found or when every
                            // desk scored negative; negative desks themselves still remain in the
                            // list.
                            if (dks2.Count == 0 || dks2.All(x => x.Item1 < 0)) dks2.Add(null);
                            foreach (var dkr in dks2)
                            {
                                var lay = new Layout { Items = new List<Pl>(baseI) };
                                double score = baseSc;
                                Pl dkP = dkr?.Item2;
                                // A desk adds 3 plus half its own score.
                                if (dkr != null) { lay.Items.Add(dkr.Item2); lay.Items.Add(dkr.Item3); score += 3 + dkr.Item1 / 2; }
                                // The side strips are 450 wide and begin past the table depth plus
                                // RG, so they reach the bed's front edge.
                                double hd = tab.D + RG;
                                Func<double, bool> lying = off =>
                                {
                                    var side = WallRect(r, s, off, 450, hd, bed.D - hd);
                                    return Inside(r, side) && !lay.Items.Any(x => x.Box.Hit(side));
                                };
                                bool leftL = lying(c - bed.W / 2 - 225), rightL = lying(c + bed.W / 2 + 225);
                                // Combinations where neither side strip is free are dropped.
                                if (leftL || rightL)
                                {
                                    // A bed of 1400 or more with only one free side loses 30 from
                                    // A 16, 22 from A 12, and 8 otherwise.
                                    if (BedSize(bed) >= 1400 && !(leftL && rightL)) score -= A >= 16 ? 30 : A >= 12 ? 22 : 8;
                                    string miss = "";
                                    if (mouth != null && lay.Items.Any(i => i.Box.Hit(mouth)))
                                    { score -= 25; miss += " miệng lối vào"; }
                                    if (swings.Count > 0)
                                    {
                                        var obst = new List<R2>(r.Obst);
                                        obst.AddRange(lay.Items.Select(x => x.Box));
                                        var hang = new List<R2>();
                                        if (leftL) hang.Add(WallRect(r, s, c - bed.W / 2 - 225, 450, hd, bed.D - hd));
                                        if (rightL) hang.Add(WallRect(r, s, c + bed.W / 2 + 225, 450, hd, bed.D - hd));
                                        // Unreached counts the targets that paths from the door
                                        // swings cannot reach. All side strips unreachable costs
                                        // 60, and a partial miss costs 4 for wide beds.
                                        int bl = Unreached(r, mask, obst, swings, hang, 450);
                                        if (bl >= hang.Count) { score -= 60; miss += " giường"; }
                                        else if (bl > 0 && BedSize(bed) >= 1400) score -= 4;
                                        if (wdP != null && Unreached(r, mask, obst, swings, new List<R2> { WallRect(r, wdP.Side, wdP.T, wdP.S.W, DoorClear, DoorClear) }, DoorClear) > 0)
                                        { score -= 60; miss += " tủ áo"; }
                                        if (dkP != null && Unreached(r, mask, obst, swings, new List<R2> { WallRect(r, dkP.Side, dkP.T, dkP.S.W, 550, 700) }, DoorClear) > 0)
                                        { score -= 60; miss += " bàn học"; }
                                        // With several doors, the first must reach each of the
                                        // others.
                                        if (swings.Count > 1 && Unreached(r, mask, obst, swings.Take(1).ToList(), swings.Skip(1).ToList(), 750) > 0)
                                        { score -= 60; miss += " giữa các cửa"; }
                                    }
                                    lay.Score = score;
                                    // The tag combines wall index, rounded centre and bed name.
                                    lay.Tag = s + ":" + Math.Round(c) + ":" + bed.Name;
                                    // The description's fit note appears only when the bed size is
                                    // within RG of target, and the blocked-path list is appended
                                    // when anything failed.
                                    lay.Desc = "giường " + Mm(BedSize(bed)) + (target > 0 && Math.Abs(BedSize(bed) - target) < RG ? " (hợp phòng " + A.ToString("0.#", CultureInfo.InvariantCulture) + " m²)" : "") +
                                        " tựa tường " + SideName(s) + (wdP != null ? ", tủ áo " + Mm(wdP.S.W) + " tường " + SideName(wdP.Side) : ", không đủ chỗ tủ áo") +
                                        (dkP != null ? ", bàn học " + Mm(dkP.S.W) + " tường " + SideName(dkP.Side) : "") + (miss.Length > 0 ? " (lối từ cửa bị chắn:" + miss + ")" : "");
                                    outL.Add(lay);
                                }
                            }
                        }
                    }
                }
            }
            return outL;
        }

        /// <summary>
        /// Unlisted kinds fall to the last branch: 10 when A is 6 or more and md at least 1700, 1
        /// when A is at least 4.5, otherwise -8; for example, CABIN at A = 3.5 scores 2.
        /// </summary>
        static double WetScore(string kind, double A, double md)
            => kind == "SEN_MO" ? (A >= 6 ? 6 : 9)
             : kind == "VACH" ? (A < 2.2 ? -2 : A < 7 ? 8 : 5)
             : kind == "CABIN" ? (A < 3 ? -4 : A < 4 ? 2 : 5)
             : kind == "TUB_CABIN" ? (A < 7 ? 9 : 13)
             : A >= 6 && md >= 1700 ? 10 : A >= 4.5 ? 1 : -8;
    }
}
