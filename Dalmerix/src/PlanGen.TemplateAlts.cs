/*
 * Builds candidate floor layouts for each level of a building from a variant's template letter.
 * For each level, it loops over every program cut from ProgCuts, both alt values and every
 * template variant index. For each combination it lays out three kinds of bands: front bands
 * (yard, balcony, garage, guest room), core bands around the stair chosen by a switch on the
 * template, and trailing bands. It then works out which units are still missing and branches that
 * unit list by merging or widening units. Each zone split from ZoneSplits becomes one FloorSpec
 * with front and rear bands plus EdF/EdR modifier codes. Counters ensLeft and comLeft track the
 * wet rooms the core uses up.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    public static partial class PlanGen
    {
        /// <summary>Mọi mặt bằng hợp lệ của từng tầng theo mẫu của phương án; null nếu có một tầng
        /// không sinh được mặt bằng nào.</summary>
        private static List<List<FloorSpec>> TplAlts(PgOpt o, Variant v, double sw, double ls, double netW)
        {
            // One inner list per level, in the same order as o.Levels.
            var result = new List<List<FloorSpec>>();
            string tpl = v.Tpl;
            // entryFront decides the order of core bands in templates D and F.
            bool entryFront = v.Entry > 0;
            double ti = o.Ti;
            // gk is 900 when the net width is under 3000 and 1000 otherwise; for example netW 2900
            // gives 900. It is passed to ZoneBands and narrows the wet room in template E.
            double gk = netW < 3000d ? 900d : 1000d;
            // Usable depth between setbacks; for example D 15000, Front 2000 and Rear 1000 give
            // 12000. It sizes the guest bands and is passed to ZoneSplits.
            double depth = o.D - o.Front - o.Rear;
            int nLv = o.Levels.Count;
            for (int li = 0; li < nLv; li++)
            {
                PgLevel prog = o.Levels[li];
                bool bottom = li == 0;
                bool top = li == nLv - 1;
                // True when any level other than this one has Worship set; the same value is
                // stamped on every spec of this level.
                bool thoOther = o.Levels.Where((x, idx) => idx != li && x.Worship).Any();
                var floor = new List<FloorSpec>();
                // Each cut carries a program L, a Cost and a What. Candidates are built per cut,
                // so one level can offer layouts for several programs, and the index q is recorded
                // as Drop.
                var cuts = ProgCuts(o, li);
                for (int q = 0; q < cuts.Count; q++)
                {
                    // r, the cut's program, drives every room decision below; prog, the level as
                    // given, is only stored on the spec.
                    PgLevel r = cuts[q].L;
                    var s = new FloorSpec();
                    s.Level = li + 1;
                    s.Bottom = bottom;
                    s.Top = top;
                    s.Prog = prog;
                    s.Tpl = tpl;
                    s.ThoOther = thoOther;
                    s.Drop = q;
                    s.DropCost = cuts[q].Cost;
                    s.Dropped = cuts[q].What;
                    s.Title = r.Tum ? "MẶT BẰNG TUM" : "MẶT BẰNG TẦNG " + (li + 1);
                    s.Height = bottom ? o.H1 : o.Hn;
                    // com is the shared WC count left after en-suites; for example Wcs 3 with ens
                    // 1 gives com 2.
                    int ens = EnsOf(r);
                    int com = r.Wcs - ens;
                    // upper marks levels that are neither Living nor Tum.
                    bool upper = !r.Living && !r.Tum;
                    // Templates D, E, F and G, and B on a living level, get two variant indexes;
                    // others get one. Template H replaces this array below.
                    int[] variants = (tpl == "D" || tpl == "E" || tpl == "F" || tpl == "G" || (tpl == "B" && r.Living))
                        ? new[] { 0, 1 } : new[] { 0 };

                    // Mẫu H: mỗi công năng đặt cạnh thang là một biến thể.
                    List<string> hOpts = null;
                    if (tpl == "H")
                    {
                        // Width left beside the stair; for example netW 4500, sw 2000 and ti 200
                        // give 2300. That is too narrow for the 2400 options but wide enough for
                        // WC (1150).
                        double side = netW - sw - ti;
                        // COR is always entry 0, so template H has at least one variant and vi 0
                        // is the plain corridor case.
                        hOpts = new List<string> { "COR" };
                        if (r.Living)
                        {
                            if (r.Kitchen && !r.KitchenSep && side >= LiftShaft) hOpts.Add("ANBEP");
                            if (side >= 2400d && bottom && r.Park == 1 && o.Front < 2400d) hOpts.Add("KHACH");
                            if (r.Beds > 0 && side >= 2400d) hOpts.Add("PN");
                            if (com >= 1 && side >= 1150d) hOpts.Add("WC");
                        }
                        else if (r.Tum)
                        {
                            if (r.Worship && side >= LiftShaft) hOpts.Add("THO");
                            if (r.Laundry && side >= 900d) hOpts.Add("GIAT");
                            if (r.Wcs >= 1 && side >= 1150d) hOpts.Add("WC");
                        }
                        else
                        {
                            if (r.Beds > 0 && side >= 2400d) hOpts.Add("PN");
                            if (r.Family && side >= VWcr) hOpts.Add("SHC");
                            if (r.Worship && side >= LiftShaft) hOpts.Add("THO");
                            if (com >= 1 && side >= 1150d) hOpts.Add("WC");
                        }
                        // For template H each vi is an index into hOpts.
                        variants = Enumerable.Range(0, hOpts.Count).ToArray();
                    }

                    // Each alt/variant pair is a separate candidate. alt changes the Tum terrace,
                    // the car band, the rear band and the SHCF unit.
                    foreach (int alt in new[] { 0, 1 })
                    {
                        foreach (int vi in variants)
                        {
                            // Template A builds only alt 0 on levels that are neither living nor
                            // Tum.
                            if (tpl == "A" && alt == 1 && !r.Living && !r.Tum) continue;

                            // an is the base spec for this alt and variant; the switch below fills
                            // its Core list, and each zone split later derives its own spec from
                            // it.
                            var an = Copy(s);
                            an.ThoOther = thoOther;
                            an.Drop = q;
                            an.DropCost = s.DropCost;
                            an.Dropped = s.Dropped;
                            // bias rises by 2 when a Tum level on alt 1 has no terrace band, and
                            // by 2 more when SHCF is added; it ends up on every spec built from
                            // this candidate.
                            double bias = 0d;
                            var front = new List<Band>();
                            var core = an.Core;
                            var after = new List<Band>();
                            // Fresh counters for each candidate, so wet rooms taken in one
                            // alt/variant don't reduce what the next one can place.
                            int ensLeft = ens;
                            int comLeft = com;
                            // The car needs room in front on the ground level when the front
                            // setback is too shallow: under 5200 for Park 2 or under 2400 for Park
                            // 1. For example Park 1 with Front 1800 gives true.
                            bool carFront = bottom && (r.Park == 2 && o.Front < 5200d || r.Park == 1 && o.Front < 2400d);

                            // On the ground level the front yard band takes exactly o.Front.
                            if (bottom && o.Front > 0d)
                                front.Add(Out(new Band("san", o.Front, o.Front, o.Front).C("SAN", -1d, 0d)));
                            if (!bottom && o.Front > 0d)
                            {
                                // On upper levels a balcony uses up to 1200 of the front setback,
                                // and a remainder under 100 adds no band. For example Front 1500
                                // leaves a 300 band, while Front 1200 leaves none.
                                double th = r.Balcony ? Math.Max(0d, o.Front - 1200d) : o.Front;
                                if (th >= 100d)
                                    front.Add(Out(new Band("thongt", th, th, th).C("THONG", -1d, 0d)));
                            }
                            // Terrace levels always get the open band. Tum levels get it only on
                            // alt 0; on alt 1 they raise bias instead.
                            if ((r.Tum || r.Terrace) && (!r.Tum || alt != 1))
                                front.Add(Air(new Band("sthuong", 1200d, 3000d, 30000d).C("STHUONG", -1d, 0d), 4d));
                            else if (r.Tum)
                                bias += 2d;
                            if (upper && r.Balcony)
                            {
                                var bal = Out(new Band("bancong", 900d, 1200d, 1400d).C("BAL", -1d, 0d));
                                bal.Wt = 0.2;
                                front.Add(bal);
                            }
                            // In guestCore the guest room is not a front band; it becomes a KHACH
                            // unit later.
                            bool guestCore = tpl == "D" && alt == 1 && r.Living && r.Park == 2;
                            if (r.Living)
                            {
                                // With Park 2 and a shallow front, the gara band is added on
                                // either alt; otherwise a car band appears only on alt 1 and never
                                // in template D.
                                if (r.Park == 2 && o.Front < 5200d)
                                    front.Add(new Band("gara", 5200d, 5500d, 6200d).C("GARA", -1d, 2600d));
                                else if (carFront && alt == 1 && tpl != "D")
                                    front.Add(new Band("xe", 2400d, 2800d, 3500d).C("XE", -1d, 0d));
                                // No front guest band when the guest room goes into the core or
                                // beside the stair in template H.
                                if (!guestCore && !(tpl == "H" && hOpts[vi] == "KHACH"))
                                {
                                    // khachxe is used when the car must share the guest band, on
                                    // alt 0 or in template D. Its target is max(5000, 2.4e7/netW),
                                    // so netW 4000 gives 6000 and netW 6000 gives 5000. The plain
                                    // khach target is max(3600, 1.8e7/netW), so netW 4000 gives
                                    // 4500.
                                    if (carFront && r.Park == 1 && (alt != 1 || tpl == "D"))
                                        front.Add(new Band("khachxe", depth < 10000d ? 3000d : 4200d,
                                            depth < 10000d ? 4200d : Math.Max(5000d, 2.4e+07 / netW), 8500d).C("KHACH", -1d, 2400d));
                                    else
                                        front.Add(new Band("khach", depth < 10500d ? 3000d : 3300d,
                                            Math.Max(3600d, 1.8e+07 / netW), 6500d).C("KHACH", -1d, 2400d));
                                }
                            }

                            // Each case fills core for its template. A continue inside a case
                            // skips the rest of this vi iteration, so that candidate is dropped.
                            switch (tpl)
                            {
                                case "A":
                                    {
                                        // Template A needs at least 860 beside the stair, or the
                                        // candidate is dropped.
                                        if (netW - sw < 860d) continue;
                                        double wellW = 1200d;
                                        // The flight takes what remains of ls after the 1200 well
                                        // and one ti.
                                        double flightW = ls - ti - wellW;
                                        // With a kitchen and at least 1400 beside the stair, the
                                        // stair splits into a LiftShaft-wide band with a wet or
                                        // storage cell and a remaining stair band; both end in
                                        // ANBEP.
                                        if (r.Living && r.Kitchen && netW - sw >= 1400d)
                                        {
                                            double wcW = LiftShaft;
                                            double stW = ls - ti - wcW;
                                            // Half the stair width less half a wall; for example
                                            // sw 2000 and ti 200 give 900.
                                            double half = sw / 2d - ti / 2d;
                                            core.Add(new Band("thangwc", wcW, wcW, wcW).C("THANG", half, half)
                                                .CU(comLeft < 1 ? "KHO" : "WC", half, 700d).C("ANBEP", -1d, 1400d));
                                            core.Add(new Band("thang", stW, stW, stW).C("THANG", sw, sw).C("ANBEP", -1d, 1400d));
                                        }
                                        else
                                        {
                                            // Living levels take a WC only while shared WCs
                                            // remain, Tum levels prefer GIAT, and upper levels
                                            // take a WC when the level has any WC.
                                            string use = r.Living ? (comLeft >= 1 ? "WC" : "KHO")
                                                : r.Tum ? (r.Laundry ? "GIAT" : "KHO")
                                                : (r.Wcs >= 1 ? "WC" : "KHO");
                                            core.Add(new Band("thang", flightW, flightW, flightW).C("THANG", sw, sw).C(use, -1d, ArriveI));
                                            core.Add(new Band("gieng", wellW, wellW, wellW).C("THANG", sw, sw).C("GT", -1d, 700d));
                                        }
                                        break;
                                    }
                                case "B":
                                    {
                                        // Template B always starts with a landing band of depth
                                        // ArriveU(o) before the stair.
                                        core.Add(new Band("chieutoi", ArriveU(o), ArriveU(o), ArriveU(o)).C("THANG", sw, sw).C("COR", -1d, ArriveI));
                                        // Only vi 1 on a living level with a shared WC left splits
                                        // the stair around a WC; otherwise one band of length ls
                                        // is used.
                                        if (r.Living && vi == 1 && comLeft >= 1)
                                        {
                                            double wcW = LiftShaft;
                                            double stW = ls - ti - wcW;
                                            double half = sw / 2d - ti / 2d;
                                            core.Add(new Band("thangwc", wcW, wcW, wcW).C("THANG", half, half).CU("WC", half, 700d).C("COR", -1d, ArriveI));
                                            core.Add(new Band("thang", stW, stW, stW).C("THANG", sw, sw).C("COR", -1d, ArriveI));
                                        }
                                        else
                                            core.Add(new Band("thang", ls, ls, ls).C("THANG", sw, sw).C("COR", -1d, ArriveI));
                                        // The well cell is offset to sw - ti/2 so it sits within
                                        // the stair width.
                                        if (v.Well)
                                            core.Add(new Band("gieng", 1200d, 1200d, 1200d).C("GT", sw - ti / 2d, sw - ti / 2d).C("COR", -1d, ArriveI));
                                        break;
                                    }
                                case "H":
                                    {
                                        string use = hOpts[vi];
                                        // KHACH beside the stair needs a car band in front, added
                                        // only if none exists yet.
                                        if (use == "KHACH" && !front.Any(b => b.Id == "xe"))
                                            front.Add(new Band("xe", 2400d, 2800d, 3500d).C("XE", -1d, 0d));
                                        core.Add(new Band("chieutoi", ArriveU(o), ArriveU(o), ArriveU(o)).C("THANG", sw, sw).C("COR", -1d, ArriveI));
                                        // Cell width by option: 2400 for PN or KHACH, 1700 for
                                        // SHC, 1500 for ANBEP or THO, 1150 for WC and 750 for
                                        // anything else (the COR and GIAT options).
                                        double useW = use == "PN" || use == "KHACH" ? 2400d
                                            : use == "SHC" ? 1700d
                                            : use == "ANBEP" || use == "THO" ? 1500d
                                            : use == "WC" ? 1150d : 750d;
                                        core.Add(new Band("thang", ls, ls, ls).C("THANG", sw, sw).C(use, -1d, useW));
                                        break;
                                    }
                                case "C":
                                    {
                                        // Template C adds a lift band only when o.Lift is set; the
                                        // stair band follows either way.
                                        if (o.Lift)
                                        {
                                            // Width left beside the lift inside the stair width
                                            // after one and a half walls.
                                            double side = sw - LiftShaft - 1.5 * ti;
                                            // With LiftX the spare width beside the lift gets the
                                            // first fitting use in this order: KHACH, WCR, PN,
                                            // THO, then KHO. If the width is under 900 the
                                            // candidate is dropped.
                                            if (v.LiftX)
                                            {
                                                var lift = new Band("thangmay", LiftShaft, LiftShaft, LiftShaft);
                                                if (r.Living && side >= 900d)
                                                    lift.CE("KHACH", side, 0d);
                                                else if (!r.Living && !r.Tum && ensLeft >= 1 && side >= 1100d)
                                                {
                                                    lift.C("WCR", side, 1100d);
                                                    // Only the WCR choice uses up a counter.
                                                    ensLeft--;
                                                }
                                                else if (!r.Living && !r.Tum && r.Beds >= 1 && side >= 900d)
                                                    lift.CE("PN", side, 0d);
                                                else if (r.Tum && r.Worship && side >= 900d)
                                                    lift.CE("THO", side, 0d);
                                                else
                                                {
                                                    if (side < 900d) continue;
                                                    lift.C("KHO", side, 900d);
                                                }
                                                core.Add(lift.C("TM", LiftShaft, 1400d).C("HALL", -1d, 1000d));
                                            }
                                            else
                                                core.Add(new Band("thangmay", LiftShaft, LiftShaft, LiftShaft).C("TM", LiftShaft, 1400d).C("HALL", -1d, 1000d));
                                        }
                                        core.Add(new Band("thang", ls, ls, ls).C("THANG", sw, sw).C("HALL", -1d, 1000d));
                                        if (v.Well)
                                            core.Add(new Band("gieng", 1200d, 1200d, 1200d).C("GT", sw - ti / 2d, sw - ti / 2d).C("HALL", -1d, 900d));
                                        break;
                                    }
                                case "D":
                                    {
                                        // hallW is 1100 when the width beside the stair is under
                                        // 3300, otherwise 1200.
                                        double hallW = netW - sw < 3300d ? 1100d : 1200d;
                                        double liftW = LiftShaft;
                                        string useA, useB;
                                        // A living level takes at most one WC, and KHO fills the
                                        // second slot.
                                        if (r.Living)
                                        {
                                            useA = comLeft >= 1 ? "WC" : "KHO";
                                            useB = "KHO";
                                            if (useA == "WC") comLeft--;
                                        }
                                        else if (r.Tum)
                                        {
                                            useA = r.Laundry ? "GIAT" : "KHO";
                                            useB = r.Wcs >= 1 ? "WC" : "KHO";
                                        }
                                        else
                                        {
                                            // vi 0 prefers a shared WC and vi 1 prefers an
                                            // en-suite. The counters are decremented between the
                                            // two calls, so the second pick sees what is left; for
                                            // example com 1, ens 1 and vi 0 give WC then WCR.
                                            Func<string> pickWet = () => vi == 0
                                                ? (comLeft >= 1 ? "WC" : ensLeft >= 1 ? "WCR" : "KHO")
                                                : (ensLeft >= 1 ? "WCR" : comLeft >= 1 ? "WC" : "KHO");
                                            useA = pickWet();
                                            if (useA == "WCR") ensLeft--;
                                            else if (useA == "WC") comLeft--;
                                            useB = pickWet();
                                            if (useB == "WCR") ensLeft--;
                                            else if (useB == "WC") comLeft--;
                                        }
                                        // The hall cell is at least 900 wide; otherwise it spans
                                        // the stair plus hall width, less the lift and one wall.
                                        var liftBand = new Band("thangmay", liftW, liftW, liftW).C("TM", LiftShaft, 1400d)
                                            .C("HALL", Math.Max(900d, sw + hallW - LiftShaft - ti), 900d).C(useA, -1d, 900d);
                                        var stair = new Band("thang", ls, ls, ls).C("THANG", sw, sw).C("HALL", hallW, 1000d).C(useB, -1d, 900d);
                                        var landing = new Band("chieutoi", ArriveU(o), ArriveU(o), ArriveU(o)).C("THANG", sw, sw).C("HALL", -1d, 900d);
                                        // Band order follows the entry side: lift, landing, stair
                                        // for a front entry, and the reverse otherwise.
                                        if (entryFront)
                                        {
                                            core.Add(liftBand);
                                            core.Add(landing);
                                            core.Add(stair);
                                        }
                                        else
                                        {
                                            core.Add(stair);
                                            core.Add(landing);
                                            core.Add(liftBand);
                                        }
                                        if (v.Well)
                                            core.Add(new Band("gieng", 1200d, 1200d, 1200d).C("GT", sw - ti / 2d, sw - ti / 2d).C("HALL", -1d, 900d));
                                        break;
                                    }
                                case "E":
                                    {
                                        // Wet width is the room left after stair, gk and two
                                        // walls, capped at LiftShaft and never under 1150. For
                                        // example netW 5000, sw 2000, gk 1000 and ti 200 give 1600
                                        // before the cap.
                                        double wetW = Math.Max(1150d, Math.Min(LiftShaft, netW - sw - gk - 2d * ti));
                                        string use;
                                        if (r.Tum) use = r.Laundry ? "GIAT" : "KHO";
                                        else if (r.Living) use = comLeft >= 1 ? "WC" : "KHO";
                                        else if (vi == 0) use = comLeft >= 1 ? "WC" : ensLeft >= 1 ? "WCR" : "KHO";
                                        else use = ensLeft >= 1 ? "WCR" : comLeft >= 1 ? "WC" : "KHO";
                                        if (use == "WC") comLeft--;
                                        else if (use == "WCR") ensLeft--;
                                        core.Add(new Band("chieutoi", ArriveU(o), ArriveU(o), ArriveU(o)).C("THANG", sw, sw).C("COR", -1d, 900d));
                                        // The wet cell sits beside the stair and the corridor
                                        // takes the rest.
                                        core.Add(new Band("thang", ls, ls, ls).C("THANG", sw, sw).C(use, wetW, 900d).C("COR", -1d, 900d));
                                        if (v.Well)
                                            core.Add(new Band("gieng", 1200d, 1200d, 1200d).C("GT", sw + ti + wetW, 1100d).C("COR", -1d, 900d));
                                        break;
                                    }
                                case "G":
                                    {
                                        double flight = o.Flight;
                                        // run is what ls leaves after one flight and a wall.
                                        double run = ls - flight - ti;
                                        double clear = netW - sw;
                                        string use;
                                        if (r.Living) use = comLeft >= 1 ? "WC" : "KHO";
                                        else if (r.Tum) use = r.Laundry ? "GIAT" : "KHO";
                                        else if (comLeft >= 1) use = "WC";
                                        else if (r.Laundry) use = "GIAT";
                                        else use = "KHO";
                                        // When at least 400 remains after the lift shaft, it
                                        // becomes a separate hoctm band and the lift band takes
                                        // only LiftShaft; otherwise the lift band takes the whole
                                        // run.
                                        double hole = run - LiftShaft - ti;
                                        bool hasHole = hole >= 400d;
                                        Band holeBand = hasHole
                                            ? new Band("hoctm", hole, hole, hole).C("THANG", flight, flight).C("HALL", LiftShaft + 2d * ti, 0d).C("THANG", flight, flight)
                                            : null;
                                        double liftLen = hasHole ? LiftShaft : run;
                                        var liftBand = new Band("thangtm", liftLen, liftLen, liftLen).C("THANG", flight, flight).C("TM", LiftShaft, 1400d).C("THANG", flight, flight);
                                        var rest = new Band("chieunghi", flight, flight, flight).C("THANG", sw, sw);
                                        bool wetFirst = vi == 1;
                                        bool placed = false;
                                        // The wet room fits when the clear width, less one wall
                                        // (two when wet first) and 1100, still leaves 900. For
                                        // example clear 2400 with ti 200 on vi 0 leaves 1100, so
                                        // it fits with wetW = max(1100, min(LiftShaft, 1200)).
                                        if (clear - (wetFirst ? 2 : 1) * ti - 1100d >= 900d)
                                        {
                                            double wetW = Math.Max(1100d, Math.Min(LiftShaft, clear - (wetFirst ? 2 : 1) * ti - 1000d));
                                            // vi 1 puts the wet cell before the corridor in each
                                            // band, and vi 0 puts it after.
                                            if (wetFirst)
                                            {
                                                liftBand.C(use, wetW, 1100d).C("COR", -1d, 900d);
                                                rest.CE(use, wetW, 0d).C("COR", -1d, 0d);
                                                if (hasHole) holeBand.CE(use, wetW, 0d).C("COR", -1d, 0d);
                                            }
                                            else
                                            {
                                                liftBand.C("COR", -1d, 900d).C(use, wetW, 1100d);
                                                rest.C("COR", -1d, 0d).CE(use, wetW, 0d);
                                                if (hasHole) holeBand.C("COR", -1d, 0d).CE(use, wetW, 0d);
                                            }
                                            // Only a WC uses up a counter; GIAT and KHO do not.
                                            if (use == "WC") comLeft--;
                                            placed = true;
                                        }
                                        if (!placed)
                                        {
                                            // Without a wet room vi 1 would repeat the vi 0
                                            // layout, so it is dropped.
                                            if (vi == 1) continue;
                                            liftBand.C("COR", -1d, 900d);
                                            rest.C("COR", -1d, 0d);
                                            if (hasHole) holeBand.C("COR", -1d, 0d);
                                        }
                                        // Core order is hole, lift, then rest landing.
                                        if (hasHole) core.Add(holeBand);
                                        core.Add(liftBand);
                                        core.Add(rest);
                                        if (v.Well)
                                            core.Add(new Band("gieng", 1200d, 1200d, 1200d).C("GT", sw - ti / 2d, sw - ti / 2d).C("COR", -1d, 900d));
                                        break;
                                    }
                                case "F":
                                    {
                                        double highW = 1800d;
                                        // The high band is fixed at 1800 and the low band gets the
                                        // rest of ls less a wall; if that is under LiftShaft the
                                        // candidate is dropped.
                                        double lowW = ls - ti - highW;
                                        if (lowW < LiftShaft) continue;
                                        string use;
                                        if (r.Living) use = r.Kitchen ? "AN" : "HALL";
                                        else if (r.Tum) use = r.Worship ? "THO" : "STHUONG";
                                        else if (netW - sw >= VWcr) use = "SHC";
                                        else use = "HALL";
                                        var low = new Band("thang", lowW, lowW, lowW).C("THANG", sw, sw).C(use, -1d, 900d);
                                        var high = new Band("thangcao", highW, highW, highW);
                                        // vi 1 on a living level with a shared WC left puts the WC
                                        // in the high band.
                                        if (r.Living && vi == 1 && comLeft >= 1)
                                        {
                                            high.CU("WC", sw, sw).C(use, -1d, 900d);
                                            comLeft--;
                                        }
                                        else
                                            high.C("THANG", sw, sw).C(!v.Well && (use == "THO" || use == "STHUONG") ? "HALL" : use, -1d, 900d);
                                        if (entryFront)
                                        {
                                            core.Add(low);
                                            core.Add(high);
                                        }
                                        else
                                        {
                                            core.Add(high);
                                            core.Add(low);
                                        }
                                        if (v.Well)
                                        {
                                            // From 3500 net width the well band is 1600 deep with
                                            // a 1400 wet cell chosen like pickWet; narrower lots
                                            // get a LiftShaft-deep well with only a corridor.
                                            if (netW >= 3500d)
                                            {
                                                string wet = r.Living ? (comLeft >= 1 ? "WC" : "KHO")
                                                    : r.Tum ? (r.Laundry ? "GIAT" : "KHO")
                                                    : vi == 0 ? (comLeft >= 1 ? "WC" : ensLeft >= 1 ? "WCR" : "KHO")
                                                    : (ensLeft >= 1 ? "WCR" : comLeft >= 1 ? "WC" : "KHO");
                                                if (wet == "WC") comLeft--;
                                                else if (wet == "WCR") ensLeft--;
                                                core.Add(new Band("gieng", 1600d, 1600d, 1600d).C(wet, 1400d, 1100d).C("COR", 900d, 800d).C("GT", -1d, 800d));
                                            }
                                            else
                                                core.Add(new Band("gieng", LiftShaft, LiftShaft, LiftShaft).C("COR", sw + 1100d, 900d).C("GT", -1d, 700d));
                                        }
                                        break;
                                    }
                                default:
                                    break;
                            }

                            // Trailing hall bands: template A on non-living levels is at least
                            // o.Flight and not under 800 deep; template G gets a fixed range.
                            if (tpl == "A" && !r.Living)
                                after.Add(new Band("sanh", Math.Max(800d, o.Flight), 1000d, 1300d).C("HALL", -1d, 0d));
                            if (tpl == "G" && !r.Living)
                                after.Add(new Band("sanhtm", 1200d, 1400d, 1800d).C("HALL", -1d, 0d));

                            // Phòng còn thiếu sau khi đã đặt cạnh thang → danh sách công năng cho các zone.
                            Func<string, bool> has = key => core.Any(b => b.Cells.Any(c => c.K == key && !c.E));
                            int wcCom = core.Sum(b => b.Cells.Count(c => c.K == "WC" && !c.E));
                            int wcEns = core.Sum(b => b.Cells.Count(c => c.K == "WCR" && !c.E));
                            // Extra shared WCs placed in the core count against the en-suite need.
                            // For example com 1 and ens 2 with two WC cells in the core give
                            // comNeed 0 and ensNeed 1.
                            int comNeed = Math.Max(0, com - wcCom);
                            int ensNeed = Math.Max(0, ens - wcEns - Math.Max(0, wcCom - com));
                            var units = new List<string>();
                            int pnNeed = Math.Max(0, r.Beds - core.Sum(b => b.Cells.Count(c => c.K == "PN" && !c.E)));
                            // Missing bedrooms take the remaining en-suites first. For example
                            // Beds 3 with ensNeed 1 gives PNE, PN, PN.
                            int pneNeed = Math.Min(ensNeed, pnNeed);
                            for (int i = 0; i < pneNeed; i++) units.Add("PNE");
                            for (int i = pneNeed; i < pnNeed; i++) units.Add("PN");
                            // Shared need plus any en-suites left without a bedroom become WC
                            // units; for example ensNeed 2 with pnNeed 1 adds one WC.
                            for (int i = 0; i < comNeed + Math.Max(0, ensNeed - pneNeed); i++) units.Add("WC");
                            bool shc = r.Family && !r.Living && !has("SHC");
                            if (shc) units.Add("SHC");
                            if (r.Worship && !has("THO")) units.Add("THO");
                            // The kitchen unit becomes BEP when an AN cell exists, ANSEP for a
                            // separate kitchen, and ANBEP otherwise.
                            if (r.Kitchen && !has("ANBEP"))
                                units.Add(has("AN") ? "BEP" : r.KitchenSep ? "ANSEP" : "ANBEP");
                            bool laundry = r.Laundry && !has("GIAT");
                            bool store = r.Store && !has("KHO");
                            // Laundry and storage share one GK unit; the two flags go to ZoneBands
                            // and EdCode to tell them apart.
                            if (laundry || store) units.Add("GK");
                            if (guestCore) units.Add("KHACH");
                            // On upper levels alt 1 adds an SHCF unit when no SHC is planned, at a
                            // bias cost of 2.
                            if (!shc && upper && alt == 1 && !has("SHC"))
                            {
                                units.Add("SHCF");
                                bias += 2d;
                            }

                            var uvars = new List<List<string>> { units };
                            // vary runs fn on a snapshot of every list so far and appends each
                            // non-null result. Later merges therefore also apply to lists built by
                            // earlier ones.
                            Action<Func<List<string>, List<string>>> vary = fn =>
                            {
                                foreach (var u0 in uvars.ToList())
                                {
                                    var nu = fn(u0);
                                    if (nu != null) uvars.Add(nu);
                                }
                            };
                            // From 3900 net width, a WC and an ANBEP may merge into ANBEPW.
                            if (netW >= 3900d)
                                vary(u0 =>
                                {
                                    if (!u0.Contains("WC") || !u0.Contains("ANBEP")) return null;
                                    var nu = u0.ToList();
                                    nu.Remove("WC");
                                    nu.Remove("ANBEP");
                                    nu.Add("ANBEPW");
                                    return nu;
                                });
                            // From 4200 net width, a WC and an SHC may merge into SHCW.
                            if (netW >= 4200d)
                                vary(u0 =>
                                {
                                    if (!u0.Contains("WC") || !u0.Contains("SHC")) return null;
                                    var nu = u0.ToList();
                                    nu.Remove("WC");
                                    nu.Remove("SHC");
                                    nu.Add("SHCW");
                                    return nu;
                                });
                            foreach (var uv in uvars.ToList())
                            {
                                int pneCount = uv.Count(x => x == "PNE");
                                // Each list branches into every mix of open and wide en-suite
                                // bedrooms, except keeping all PNE, and wide needs netW 4300. For
                                // example two PNE at netW 4000 add two lists; at 4300 or more they
                                // add five.
                                for (int open = 0; open <= pneCount; open++)
                                {
                                    for (int wide = 0; open + wide <= pneCount; wide++)
                                    {
                                        if (open + wide == 0) continue;
                                        if (wide > 0 && netW < 4300d) continue;
                                        var nu = uv.ToList();
                                        for (int i = 0; i < open; i++)
                                        {
                                            nu.Remove("PNE");
                                            nu.Add("PNEo");
                                        }
                                        for (int i = 0; i < wide; i++)
                                        {
                                            nu.Remove("PNE");
                                            nu.Add("PNW");
                                        }
                                        uvars.Add(nu);
                                    }
                                }
                            }
                            // From 5300 net width, one pair of PN per list merges into PP.
                            if (netW >= 5300d)
                                vary(u0 =>
                                {
                                    if (u0.Count(x => x == "PN") < 2) return null;
                                    var nu = u0.ToList();
                                    nu.Remove("PN");
                                    nu.Remove("PN");
                                    nu.Add("PP");
                                    return nu;
                                });
                            // KB is offered only on living levels wide enough that already have a
                            // guest front band.
                            if (r.Living && netW >= 4800d && front.Any(b => b.Id == "khach" || b.Id == "khachxe"))
                                vary(u0 =>
                                {
                                    if (!u0.Contains("ANBEP")) return null;
                                    var nu = u0.ToList();
                                    nu.Remove("ANBEP");
                                    nu.Add("KB");
                                    return nu;
                                });

                            // && binds tighter than ||, so this is true for template A, or for
                            // template H when the option is WC, PN, THO or GIAT.
                            bool noRear = tpl == "A" || tpl == "H" && hOpts[vi] != "COR" && hOpts[vi] != "ANBEP"
                                && hOpts[vi] != "SHC" && hOpts[vi] != "KHACH";
                            foreach (var uv in uvars)
                            {
                                var list = uv.ToList();
                                // A KB list drops its KB marker and instead rebuilds the guest
                                // front band with a 2500 ANBEP cell; the original front list is
                                // left unchanged.
                                bool kb = list.Remove("KB");
                                var fronts = !kb ? front : front.Select(b => b.Id == "khach" || b.Id == "khachxe"
                                    ? new Band(b.Id, b.Min, b.Tgt, b.Max).C("KHACH", -1d, 2700d).C("ANBEP", 2500d, 2400d)
                                    : b).ToList();
                                foreach (ZSplit zs in ZoneSplits(list, noRear, r.Living, upper, r.Tum, depth))
                                {
                                    var ex = Copy(an);
                                    ex.ThoOther = thoOther;
                                    ex.Drop = q;
                                    ex.DropCost = s.DropCost;
                                    ex.Dropped = s.Dropped;
                                    ex.Bias = bias;
                                    ex.Front.AddRange(fronts);
                                    // Front zone bands are reversed before appending, so Front
                                    // reads: fixed front bands, zones in reverse, then trailing
                                    // bands.
                                    var zoneFront = ZoneBands(zs.Front, r.Living, o, r, tpl, sw, netW, gk, laundry, store);
                                    zoneFront.Reverse();
                                    ex.Front.AddRange(zoneFront);
                                    ex.Front.AddRange(after);
                                    var rear = ZoneBands(zs.Rear, false, o, r, tpl, sw, netW, gk, laundry, store);
                                    // zoneCount marks where the zone bands end, so the EdR loop
                                    // below only looks at the rear bands added after them.
                                    int zoneCount = rear.Count;
                                    if (!noRear)
                                    {
                                        // Ground level gets a back yard of o.Rear when set;
                                        // otherwise, on alt 1 or with no rear zones, it gets a
                                        // flexible open band.
                                        if (bottom)
                                        {
                                            if (o.Rear > 0d)
                                                rear.Add(Out(new Band("sansau", o.Rear, o.Rear, o.Rear).C("SANSAU", -1d, 0d)));
                                            else if (alt == 1 || rear.Count == 0)
                                                rear.Add(OutAir(new Band("sansau", 1200d, 1800d, 3000d).C("SANSAU", -1d, 0d), 1d));
                                        }
                                        else if (r.Tum || top && r.Laundry)
                                            rear.Add(Air(new Band("phoi", 1200d, 3000d, 30000d).C("PHOI", -1d, 0d), 4d));
                                        else if (o.Rear > 0d)
                                            rear.Add(Out(new Band("thong", o.Rear, o.Rear, o.Rear).C("THONG", -1d, 0d)));
                                        else if (rear.Count == 0 || alt == 1)
                                            rear.Add(OutAir(new Band("logia", 1000d, 1200d, LiftShaft).C("BAL", -1d, 0d), 1d));
                                        // The last rear band, if not Out and weighted under 2, is
                                        // raised to weight 3.
                                        if (rear.Count > 0 && !rear.Last().Out && rear.Last().Wt < 2d)
                                            rear.Last().Wt = 3d;
                                    }
                                    ex.Rear.AddRange(rear);
                                    ex.EdF = new List<PgMod>();
                                    ex.EdR = new List<PgMod>();
                                    // EdF follows the same order as Front. Front zones are walked
                                    // backwards to match the reversed zone bands, and bands for
                                    // which ModOfBand returns null add no code.
                                    foreach (Band band in fronts)
                                    {
                                        string mod = ModOfBand(band);
                                        if (mod != null) ex.EdF.Add(new PgMod(mod));
                                    }
                                    for (int zi = zs.Front.Count - 1; zi >= 0; zi--)
                                        ex.EdF.Add(new PgMod(EdCode(zs.Front[zi], laundry, store)));
                                    foreach (Band band in after)
                                    {
                                        string mod = ModOfBand(band);
                                        if (mod != null) ex.EdF.Add(new PgMod(mod));
                                    }
                                    foreach (string code in zs.Rear)
                                        ex.EdR.Add(new PgMod(EdCode(code, laundry, store)));
                                    // EdR lists the zone codes first, then codes for the extra
                                    // rear bands.
                                    for (int ri = zoneCount; ri < rear.Count; ri++)
                                    {
                                        string mod = ModOfBand(rear[ri]);
                                        if (mod != null) ex.EdR.Add(new PgMod(mod));
                                    }
                                    floor.Add(ex);
                                }
                            }
                        }
                    }
                }
                // One level with no candidate makes the whole method return null, even if other
                // levels had layouts.
                if (floor.Count == 0)
                    return null;
                result.Add(floor);
            }
            return result;
        }
    }
}
