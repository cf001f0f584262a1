/*
 * Builds candidate floor layouts for a narrow plot from each level's room programme, describing
 * every floor as ordered bands of cells with depth ranges. Alts picks WC treatments and core
 * variants for each level. It lays stair, lift, WC and well bands into the shared core, then pairs
 * front band sequences with rear ones into biased alternatives. The other methods choose stair
 * template letters from net width and usable depth, size a U stair from treads and risers, list
 * cumulative programme cuts with penalty costs, and classify unit codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    public static partial class PlanGen
    {
        /// <summary>Các phương án cho từng tầng; null nếu có tầng không xếp được.</summary>
        static List<List<FloorSpec>> Alts(PgOpt o, Variant v, double sw, double ls, double netW, bool stair)
        {
            // The outer list has one entry per level, in level order, and each entry lists that
            // level's alternatives. The whole result becomes null as soon as any level ends with
            // none.
            var alts = new List<List<FloorSpec>>();
            bool inline = v.Sk == "I";
            // Width given to COR cells set beside rooms: 900 when netW is below 3000, else 1000.
            double ssw = netW < 3000 ? 900 : 1000;
            // The core WC width is what remains after sw, a 1100 strip and o.Ti, clamped to
            // 1300..1800. With sw 1000 and o.Ti 200, netW 4500 gives 2200, cut to 1800; netW 3500
            // gives 1200, raised to 1300.
            double wcw = Math.Max(1300, Math.Min(1800, netW - sw - 1100 - o.Ti));
            const double dp = 1600.0;
            // front decides which band is listed first in the core; side takes dp + o.Ti out of
            // the core width; back adds a separate band after the core.
            bool front = v.Entry > 0, side = v.LiftAt == "SIDE", back = v.LiftAt == "BACK";
            if (stair)
            {
                // Narrowest width a stair floor accepts. With sw 1000, ssw 1000, wcw 1300, o.Ti
                // 200, a non-inline CORE WC and side set, it is 1000 + 1000 + 1500 + 1800 = 5300.
                double minw = sw + ssw + (v.WcAt == "CORE"
                    ? (inline ? 1150 : wcw) + o.Ti : 0.0) + (side ? dp + o.Ti : 0.0);
                // The 1 absorbs rounding; any narrower plot gives no layout at all.
                if (netW < minw - 1) return null;
            }
            const double flightH = 1800.0;
            // Run left beside an 1800 flight after o.Ti; an inline stair is rejected below
            // LiftShaft.
            double clearRun = ls - o.Ti - flightH;
            const double wellH = LiftShaft;
            // Run left beside a LiftShaft-deep band; it replaces ls as the flight run when the WC
            // sits under the stair.
            double wellRun = ls - o.Ti - wellH;
            if (inline && clearRun < LiftShaft) return null;
            // Core width after the stair and a side dp; coreRun further removes a reserved core
            // WC.
            double liftZ = netW - sw - (side ? dp + o.Ti : 0.0);
            int nL = o.Levels.Count;
            for (int li = 0; li < nL; li++)
            {
                PgLevel L0 = o.Levels[li];
                bool bottom = li == 0, top = li == nL - 1;
                // One FloorSpec per level is reused for every treatment and variant, so its Core
                // is rebuilt each time and the non-stair path copies it before adding bands.
                var floor = new FloorSpec { Level = li + 1, Bottom = bottom, Top = top, Prog = L0,
                    Title = L0.Tum ? "MẶT BẰNG TUM" : "MẶT BẰNG TẦNG " + (li + 1),
                    Height = bottom ? o.H1 : o.Hn };
                // Ensuites come from EnsOf and the rest count as common WCs. wcL becomes WC when
                // at least one common WC exists, GIAT on a Tum or laundry level, and KHO
                // otherwise.
                int ensL = EnsOf(L0);
                int commL = L0.Wcs - ensL;
                string wcL = commL >= 1 ? "WC" : (L0.Tum || L0.Laundry) ? "GIAT" : "KHO";
                var levelAlts = new List<FloorSpec>();
                string[] progTreatments;
                // UNDR means the bottom level tries the WC under the stair, while each upper level
                // is tried twice, with REAR and with BAND; any other WcAt gives a single
                // treatment.
                if (v.WcAt == "UNDR")
                {
                    progTreatments = new string[bottom ? 1 : 2];
                    if (!bottom) { progTreatments[0] = "REAR"; progTreatments[1] = "BAND"; }
                    else progTreatments[0] = "UNDR";
                }
                else progTreatments = new[] { v.WcAt };
                foreach (string wt in progTreatments)
                {
                    // Reads as wt == "UNDR" || (inline && wt == "CORE"), and holds only on the
                    // bottom level of a stair plan.
                    bool underCore = stair && bottom && (wt == "UNDR" || inline && wt == "CORE");
                    bool coreReserve = wt == "CORE" && !underCore;
                    // Example: liftZ 3500 with a reserved 1300 WC and o.Ti 200 on a non-inline
                    // stair leaves 2000. That passes SHC's 1700 test but not the 2400 needed for
                    // KHACH.
                    double coreRun = liftZ - (coreReserve && !inline ? wcw + o.Ti : 0.0);
                    // COR is always tried; each other variant is added only when coreRun meets its
                    // own minimum.
                    var variants = new List<string> { "COR" };
                    if (stair && L0.Living && !L0.Tum)
                    {
                        // The open kitchen may move into the core unless REAR treatment with a
                        // common WC already puts that WC beside the kitchen band.
                        bool bep = L0.Kitchen && !L0.KitchenSep && !(wt == "REAR" && wcL == "WC");
                        if (bep && coreRun >= LiftShaft) variants.Add("BEP");
                        if (coreRun >= 2400 && (!underCore || inline)) variants.Add("KHACH");
                        if (inline)
                        {
                            if (bep && coreRun >= 2400) variants.Add("KB");
                        }
                    }
                    else if (stair && !inline && !coreReserve)
                    {
                        if (coreRun >= (wcL == "WC" ? 1150 : 900)) variants.Add("SLOT");
                        if (L0.Worship && coreRun >= LiftShaft) variants.Add("THOS");
                    }
                    if (stair && !L0.Living && !L0.Tum && coreRun >= 1700) variants.Add("SHC");
                    if (stair && L0.Tum && coreRun >= 900) variants.Add("AIR");
                    foreach (string vt in variants)
                    {
                        // Clearing is needed because the Core still holds the previous variant's
                        // bands.
                        floor.Core.Clear();
                        // Variant to main core cell: BEP gives ANBEP, KHACH and KB give KHACH,
                        // SLOT gives wcL, THOS THO, SHC SHC, AIR STHUONG, the rest COR. Only KB
                        // differs in coreFull, which becomes ANBEP.
                        string coreMain = vt == "BEP" ? "ANBEP" : (vt == "KHACH" || vt == "KB") ? "KHACH" : vt == "SLOT" ? wcL
                            : vt == "THOS" ? "THO" : vt == "SHC" ? "SHC" : vt == "AIR" ? "STHUONG" : "COR";
                        string coreFull = vt == "KB" ? "ANBEP" : coreMain;
                        if (stair && !inline)
                        {
                            // With the WC under the stair the flight band shortens to wellRun, and
                            // a second LiftShaft-deep band holds half the stair plus the WC.
                            double flightRun = underCore ? wellRun : ls;
                            var hang = new Band("thang", flightRun, flightRun, flightRun)
                                .C("THANG", sw, sw);
                            if (side) hang.C("TM", dp, dp);
                            if (coreReserve) hang.C(wcL, wcw, 900);
                            // Last argument by variant: 1150 for a WC slot, 900 for other slots,
                            // 1500 for THOS, 1700 for SHC, 900 otherwise.
                            hang.C(coreMain, -1,
                                vt == "SLOT" ? (wcL == "WC" ? 1150 : 900) :
                                vt == "THOS" ? 1500 : vt == "SHC" ? 1700 : 900);
                            if (underCore)
                            {
                                // Half of sw less half of o.Ti; sw 1000 and o.Ti 200 give 400.
                                double wsv = sw / 2 - o.Ti / 2;
                                var wsb = new Band("thangwc", wellH, wellH, wellH)
                                    .C("THANG", wsv, wsv).CU(wcL, wsv, 700);
                                if (side) wsb.C("TM", dp, dp);
                                wsb.C(coreMain == "ANBEP" || coreMain == "KHACH" ? coreMain : "COR",
                                    -1, ArriveI);
                                // With a front entry the under-stair WC band is listed before the
                                // flight band, otherwise after it.
                                if (front) { floor.Core.Add(wsb); floor.Core.Add(hang); }
                                else { floor.Core.Add(hang); floor.Core.Add(wsb); }
                            }
                            else floor.Core.Add(hang);
                            if (back) floor.Core.Add(new Band("tm", dp, dp, dp)
                                .C("TM", dp, dp).C("COR", -1, 900));
                            // With a well, a BACK WC shares the well band; without one, BACK gets
                            // its own 1800-deep band holding wcL.
                            if (v.Well)
                            {
                                var gb = new Band("gieng", wellH, wellH, wellH).C("GT", sw, sw);
                                if (wt == "BACK") gb.C(wcL, wcw, 900);
                                gb.C("COR", -1, ArriveI);
                                floor.Core.Add(gb);
                            }
                            else if (wt == "BACK") floor.Core.Add(
                                new Band("wcsau", 1800, 1800, 1800).C(wcL, sw, 900).C("COR", -1, ArriveI));
                        }
                        else if (stair)
                        {
                            // near1 and near2 swap together with the band order, so the band
                            // listed first always ends in coreMain and the second in coreFull. The
                            // exception is coreReserve, where the tall band holds COR and wcL
                            // instead.
                            string near1 = front ? coreMain : coreFull, near2 = front ? coreFull : coreMain;
                            var inlineCoreInsert = new Band("thang", clearRun, clearRun, clearRun)
                                .C("THANG", sw, sw).C(near1, -1, 900);
                            var tallFlightBand = new Band("thangcao", flightH, flightH, flightH);
                            if (underCore) tallFlightBand.CU(wcL, sw, sw).C(near2, -1, 900);
                            else if (coreReserve) tallFlightBand.C("THANG", sw, sw).C("COR", ssw, 900).C(wcL, -1, 1150);
                            else tallFlightBand.C("THANG", sw, sw).C(near2, -1, 900);
                            if (front) { floor.Core.Add(inlineCoreInsert); floor.Core.Add(tallFlightBand); }
                            else { floor.Core.Add(tallFlightBand); floor.Core.Add(inlineCoreInsert); }
                            if (back) floor.Core.Add(new Band("tm", dp, dp, dp)
                                .C("TM", dp, dp).C("COR", -1, 900));
                            if (v.Well) floor.Core.Add(new Band("gieng", VWcrD, VWcrD, VWcrD)
                                .C("COR", sw + MissTho, 900).C("GT", -1, 1100));
                        }
                        // frontOpts/biases and rearOpts/rearBias are parallel lists, so index i of
                        // each option list matches index i of its bias list.
                        var frontOpts = new List<List<Band>>();
                        var rearOpts = new List<List<Band>>();
                        var biases = new List<double>();
                        var rearBias = new List<double>();
                        // These flags are shared by every front kind of this variant and steer the
                        // rear bands built afterwards.
                        bool shcHang = false;
                        bool homeUsed = false, bedUsed = false;
                        bool shcRear = vt == "SHC";
                        var frontKind = new List<string>();
                        if (L0.Living)
                        {
                            // Parking comes indoors on the bottom level when the front yard is too
                            // shallow: Park 2 with Front under 5200, or Park 1 with Front under
                            // 2400.
                            shcHang = bottom && ((L0.Park == 2 && o.Front < 5200) || (L0.Park == 1 && o.Front < 2400));
                            if (vt == "KHACH" || vt == "KB") frontKind.Add("VAO");
                            else
                            {
                                frontKind.Add("XE");
                                if (shcHang && L0.Park == 1) frontKind.Add("KHACHXE");
                            }
                        }
                        else
                        {
                            frontKind.Add("BAL");
                            if (L0.Balcony && !L0.Tum) frontKind.Add("NOBAL");
                            // Beds > 0 is already required, so the bracket reduces to no worship
                            // or not a Tum. The WCR kinds let a front bedroom get an ensuite.
                            if (ensL > 0 && L0.Beds > 0 && (!L0.Worship || (!L0.Tum && !(L0.Beds == 0)))) { frontKind.Add("BALWCR"); if (L0.Balcony && !L0.Tum) frontKind.Add("NOBALWCR"); }
                        }
                        foreach (string kind in frontKind)
                        {
                            var fr = new List<Band>();
                            double frBias = 0;
                            // On the bottom level the front yard becomes an Out band of exactly
                            // o.Front.
                            if (bottom && o.Front > 0) fr.Add(Out(new Band("san", o.Front, o.Front, o.Front).C("SAN", -1, 0)));
                            if (!bottom && o.Front > 0)
                            {
                                // Upper levels keep the yard depth as a THONG band, less 1200 when
                                // a 1200 balcony uses part of it. Front 3000 leaves 1800, and
                                // under 100 no band is added.
                                double rearD = (L0.Balcony && !L0.Tum && !L0.Living && !kind.StartsWith("NOBAL"))
                                    ? Math.Max(0, o.Front - 1200.0) : o.Front;
                                if (rearD >= 100) fr.Add(Out(new Band("thongt", rearD, rearD, rearD).C("THONG", -1, 0)));
                            }
                            // Tum and terrace levels add a STHUONG band passed to Air with 4.0.
                            if (L0.Tum || L0.Terrace)
                                fr.Add(Air(new Band("sthuong", 1200, 3000, 30000).C("STHUONG", -1, 0), 4.0));
                            // Middle depths such as Math.Max(3600, 1.8e7 / netW) keep depth times
                            // netW near a fixed product: netW 4000 gives 4500, and netW 6000 gives
                            // 3000, raised to 3600.
                            if (L0.Living)
                            {
                                // Kind XE adds the indoor parking band only when shcHang holds;
                                // the KHACH band follows it.
                                if (kind == "XE" && shcHang)
                                    fr.Add(L0.Park == 2 ? new Band("xe", 5200, 5500, 6200).C("GARA", -1, 2600)
                                                       : new Band("xe", 2400, 2800, 3500).C("XE", -1, 0));
                                // VAO takes a garage, a motorbike band or a plain entry band. The
                                // KHACHXE kind instead merges parking into a deeper KHACH band,
                                // shallower when o.D is under 10000, and adds 2 to the bias.
                                if (kind == "VAO")
                                {
                                    if (L0.Park == 2 && o.Front < 5200) fr.Add(new Band("xe", 5200, 5500, 6200).C("GARA", -1, 2600));
                                    else if (shcHang) fr.Add(new Band("xe", 2400, 2800, 3500).C("XE", -1, 0));
                                    else fr.Add(new Band("vao", LiftShaft, VWcrD, 3500).C("XE", -1, 0));
                                }
                                else if (kind == "KHACHXE") { bool angleDepth = o.D < 10000; fr.Add(new Band("khachxe", angleDepth ? 3300 : 4200, angleDepth ? 4200 : Math.Max(5000, 2.4e7 / netW), 8500).C("KHACH", -1, 2400)); frBias += 2; }
                                else fr.Add(new Band("khach", 3300, Math.Max(3600, 1.8e7 / netW), 7500).C("KHACH", -1, 2400));
                            }
                            else
                            {
                                if (L0.Balcony && !L0.Tum && !kind.StartsWith("NOBAL"))
                                {
                                    // The balcony band carries Wt 0.2.
                                    var ba = Out(new Band("bancong", 1200, 1200, 1400).C("BAL", -1, 0));
                                    ba.Wt = 0.2;
                                    fr.Add(ba);
                                }
                                // Kinds without a balcony cost 3 in bias.
                                if (kind.StartsWith("NOBAL")) frBias += 3;
                                string note = null;
                                // When THOS already holds worship in the core, the front gets a
                                // bedroom or the family room. Otherwise worship takes the front on
                                // a Tum, bedless or top level, then bedroom, family room, and
                                // worship as the last resort.
                                if (vt == "THOS")
                                {
                                    if (L0.Beds > 0) { note = "PN"; bedUsed = true; }
                                    else if (L0.Family && !shcRear) { note = "SHC"; shcRear = true; }
                                }
                                else
                                {
                                    if (L0.Worship && (L0.Tum || L0.Beds == 0 || top)) { note = "THO"; homeUsed = true; }
                                    else if (L0.Beds > 0) { note = "PN"; bedUsed = true; }
                                    else if (L0.Family && !shcRear) { note = "SHC"; shcRear = true; }
                                    else if (L0.Worship) { note = "THO"; homeUsed = true; }
                                }
                                if (note == "THO") fr.Add(new Band("tho", 2700, 3300, 4200).C("THO", -1, 2400));
                                else if (note == "PN") fr.Add(new Band("pntruoc", 3000, Math.Max(3600, 1.5e7 / netW), 5800).C("PN", -1, 2400));
                                else if (note == "SHC") fr.Add(new Band("shc", 2400, 3200, 5500).C("SHC", -1, 2400));
                                // On WCR kinds a front bedroom gets an ensuite band, a WCR cell of
                                // width LiftShaft next to the bedroom's CE part.
                                if (kind.EndsWith("WCR") && note == "PN") fr.Add(new Band("wcr", 1600, 1800, 2200).C("WCR", LiftShaft, 1150).CE("PN", -1, 900));
                            }
                            // A front stair entry on a non-living level adds the family room if it
                            // is still unplaced, otherwise a hall band.
                            if (stair && front && !L0.Living)
                                { if (L0.Family && !shcRear) fr.Add(new Band("shc", 2400, 3200, 5500).C("SHC", -1, 0)); else fr.Add(new Band("sanh", 1000, 1200, 1400).C("HALL", -1, 0)); }
                            frontOpts.Add(fr); biases.Add(frBias);
                        }
                        // The rear gets what the front left: Beds 3 and ensL 2 with a front
                        // bedroom leave 2 beds and 1 ensuite.
                        int rremain = L0.Beds - (bedUsed ? 1 : 0);
                        int rearPod = Math.Max(0, ensL - (bedUsed ? 1 : 0));
                        bool rearCan = (bottom && o.Rear > 0) || L0.Tum;
                        // Four combinations. outY 1 adds a rear outdoor band and is skipped with a
                        // rear yard, on a Tum, or for SLOT and THOS. wcY 1 places ensuites at the
                        // rear and needs rearPod above 0.
                        foreach (int outY in new[] { 0, 1 })
                        foreach (int wcY in new[] { 0, 1 })
                        {
                            if (outY == 1 && (o.Rear > 0 || L0.Tum || vt == "SLOT" || vt == "THOS")) continue;
                            if (wcY == 1 && rearPod == 0) continue;
                            var rs = new List<Band>();
                            double rsBias = 0;
                            if (stair && !front) rs.Add(new Band("sanhsau", 1100, 1200, 1400).C("HALL", -1, 0));
                            // A rear that opens out (outY 1, a bottom rear yard, or a Tum) lets
                            // living-level bedrooms sit behind the kitchen.
                            bool topMMain = outY == 1 ? true : rearCan;
                            if (L0.Living)
                            {
                                // Without splitW each bedroom goes ahead of the kitchen with a COR
                                // strip. Its depth uses netW less ssw and o.Ti: 4000 - 1000 - 200
                                // = 2800, and 1.1e7 / 2800 ≈ 3929.
                                bool splitW = topMMain && rremain > 0;
                                if (rremain > 0 && !splitW)
                                    for (int q = 0; q < rremain; q++)
                                        rs.Add(new Band($"pn{q}", 3000, Math.Max(3300, 1.1e7 / (netW - ssw - o.Ti)), 4500).C("PN", -1, 2400).C("COR", ssw, 900));
                                // REAR treatment without splitW puts wcL beside the kitchen band.
                                bool bep0 = wt == "REAR" && !splitW;
                                if (L0.Kitchen && vt != "BEP" && vt != "KB")
                                {
                                    if (!L0.KitchenSep)
                                    {
                                        var an = new Band("anbep", 2700, Math.Max(3600, 1.6e7 / netW), 6500).C("ANBEP", -1, 2400);
                                        if (splitW) an.C("COR", ssw, 900); else if (bep0) an.C(wcL, wcw, 1150);
                                        rs.Add(an);
                                    }
                                    else
                                    {
                                        rs.Add(new Band("an", 2700, 3300, 4500).C("AN", -1, 2400));
                                        var bepb = new Band("bep", 2400, 2800, 4000).C("BEP", -1, 1800);
                                        if (splitW) bepb.C("COR", ssw, 900); else if (bep0) bepb.C(wcL, wcw, 1150);
                                        rs.Add(bepb);
                                    }
                                }
                                if (splitW)
                                    for (int q = 0; q < rremain; q++)
                                    {
                                        // Split bedrooms follow the kitchen; all but the last get
                                        // a COR strip, and the last takes WCR (wcY 1) or wcL
                                        // (REAR).
                                        bool last = q == rremain - 1;
                                        var pb = new Band($"pncuoi{q}", 3000, Math.Max(3300, 1.1e7 / netW), 4500)
                                            .C("PN", -1, 2400);
                                        if (!last) pb.C("COR", ssw, 900);
                                        else if (wcY == 1 || wt == "REAR") pb.C(wcY == 1 ? "WCR" : wcL, wcw, 1150);
                                        rs.Add(pb);
                                    }
                            }
                            else
                            {
                                if (L0.Worship && !homeUsed && vt != "THOS") rs.Add(new Band("tho", 2700, 3300, 4200).C("THO", -1, 2400).C("COR", ssw, 900));
                                for (int k = 0; k < rremain; k++)
                                {
                                    bool last = k == rremain - 1;
                                    // The last rear bedroom spans full width with no COR unless
                                    // the level has kitchen, laundry, store, or a BAND WC. Full
                                    // width 4000 gives 1.2e7 / 4000 = 3000, raised to 3300.
                                    bool rearMaster = last && !(wt == "BAND" && wcL == "WC")
                                        && !L0.Kitchen && !L0.Laundry && !L0.Store;
                                    // With wcY 1, an ensuite band goes before each of the first
                                    // rearPod bedrooms.
                                    if (wcY == 1 && k < rearPod)
                                    { rs.Add(new Band($"wcr{k}", 1600, 1800, 2200).C("WCR", LiftShaft, 1150).CE("PN", -1, 900)); }
                                    var pn = new Band($"pnsau{k}", 3000, Math.Max(3300, 1.2e7 / (rearMaster ? netW : netW - ssw - o.Ti)), 5500).C("PN", -1, 2400);
                                    if (!rearMaster) pn.C("COR", ssw, 900);
                                    else if (wt == "REAR" && wcL == "WC") pn.C("WC", wcw, 1150);
                                    rs.Add(pn);
                                }
                                if (L0.Kitchen)
                                    rs.Add(new Band("anbep", 2700, Math.Max(3300, 1.4e7 / netW), 6000).C("ANBEP", -1, 2400));
                            }
                            // BAND puts the common WC in its own rear band, of width wcw + 200
                            // when laundry or store shares it.
                            if (wt == "BAND" && wcL == "WC")
                                rs.Add(L0.Laundry || L0.Store
                                    ? new Band("wcgiat", 1800, VWcrD, 2400).C("WC", wcw + 200, 1150).C(L0.Laundry ? "GIAT" : "KHO", -1, 900)
                                    : new Band("wcgiat", 1600, 1800, 2200).C("WC", -1, 1150));
                            else if ((L0.Laundry || L0.Store) && vt != "SLOT" && vt != "THOS")
                            {
                                // Laundry takes 1200 and the store fills the rest, or the whole
                                // band when there is no laundry.
                                var g = new Band("giat", LiftShaft, 1800, 2400);
                                if (L0.Laundry) g.C("GIAT", -1, 1200);
                                if (L0.Store) g.C("KHO", L0.Laundry ? 1200 : -1, 900);
                                rs.Add(g);
                            }
                            int nRearBands = rs.Count;
                            // For a stair plan with no rear yard and nothing placed at the rear,
                            // an empty rear option with bias +2 is recorded before any outdoor
                            // band is added.
                            if (stair && nRearBands == 0 && outY == 0 && wcY == 0 && o.Rear == 0)
                            { rearOpts.Add(new List<Band>()); rearBias.Add(rsBias + 2.0); }
                            // THOS, and SLOT except on a Tum whose wcL is GIAT, keep none of the
                            // rear built here; they can only get the empty option above.
                            if ((vt != "SLOT" || (L0.Tum && wcL == "GIAT")) && vt != "THOS")
                            {
                                if (bottom)
                                {
                                    if (o.Rear > 0) rs.Add(Out(new Band("sansau", o.Rear, o.Rear, o.Rear).C("SANSAU", -1, 0)));
                                    else if (outY == 1) rs.Add(OutAir(new Band("sansau", 1200, VWcrD, 4000).C("SANSAU", -1, 0), 1.0));
                                }
                                else if (L0.Tum) rs.Add(Air(new Band("phoi", 1200, 3000, 30000).C("PHOI", -1, 0), 4.0));
                                else if (o.Rear > 0) rs.Add(Out(new Band("thong", o.Rear, o.Rear, o.Rear).C("THONG", -1, 0)));
                                else if (outY == 1) rs.Add(top || L0.Laundry
                                    ? OutAir(new Band("logia", 1200, LiftShaft, 4000).C("PHOI", -1, 0), 1.0)
                                    : OutAir(new Band("logia", 1000, 1200, LiftShaft).C("BAL", -1, 0), 1.0));
                                // An empty rear still gets an end band: a yard on the bottom
                                // level, drying space on the top or laundry level, otherwise a BAL
                                // loggia.
                                if (rs.Count == 0) rs.Add(bottom ? OutAir(new Band("sansau", 1200, VWcrD, 3000).C("SANSAU", -1, 0), 4.0)
                                    : (top || L0.Laundry) ? Air(new Band("phoi", 1200, 3000, 30000).C("PHOI", -1, 0), 4.0)
                                    : OutAir(new Band("logia", 1000, 1200, LiftShaft).C("BAL", -1, 0), 1.0));
                                // A last rear band not marked Out with Wt under 2 is set to Wt 3.
                                if (!rs.Last().Out && rs.Last().Wt < 2) rs.Last().Wt = 3;
                                rearOpts.Add(rs); rearBias.Add(rsBias);
                            }
                        }
                        // Without a stair every front pairs with every rear: 2 fronts and 3 rears
                        // give 6 copies, each biased by the sum of both biases. Stair plans hand
                        // the pairing to Cross.
                        if (!stair)
                            for (int a = 0; a < frontOpts.Count; a++)
                                for (int b = 0; b < rearOpts.Count; b++)
                                {
                                    var f2 = Copy(floor);
                                    f2.Front.AddRange(frontOpts[a]); f2.Front.AddRange(rearOpts[b]);
                                    f2.Bias = biases[a] + rearBias[b];
                                    levelAlts.Add(f2);
                                }
                        else Cross(levelAlts, floor, frontOpts, rearOpts, biases, rearBias);
                    }
                }
                // A level with no alternatives makes the whole plan null.
                if (levelAlts.Count == 0) return null;
                alts.Add(levelAlts);
            }
            return alts;
        }
        /// <summary>TEN template.</summary>
        public static string TplName(string t)
        {
            // Any letter other than A to H yields an empty string.
            switch (t)
            {
                case "A": return "Mẫu A: thang cuối nhà";
                case "B": return "Mẫu B: thang U giữa nhà";
                case "C": return "Mẫu C: thang U quay ngang, 2 WC kẹp thang";
                case "D": return "Mẫu D: thang bộ chạy cạnh thang máy, sảnh giữa";
                case "E": return "Mẫu E: thang U + WC cạnh thang, hành lang một bên";
                case "F": return "Mẫu F: thang thẳng dọc tường";
                case "G": return "Mẫu G: thang bộ bao quanh thang máy";
                case "H": return "Mẫu H: thang U cạnh phòng (lô nông / rộng)";
                default: return "";
            }
        }
        /// <summary>Các mẫu phù hợp theo bề ngang thông thủy (netW).</summary>
        static List<string> TplsFor(PgOpt o, double netW, bool stair, bool lift)
        {
            var r = new List<string>();
            // Without a stair no template applies.
            if (!stair) return r;
            // Example without a lift: netW 4000 and c 14500 give A, B and C. E needs netW 4200, F
            // needs c 16000 and H needs netW 4300.
            double c = o.D - o.Front - o.Rear; // chiều sâu trừ sân trước & sau
            if (lift)
            {
                // Lift plans return only D, C and G, in that order.
                if (netW >= 3900) r.Add("D");
                if (netW >= 3300) r.Add("C"); // 2 WC kẹp thang
                if (netW >= 4500) r.Add("G"); // thang bộ bao quanh thang máy
                return r;
            }
            if (c <= 15500 && netW < 6200) r.Add("A");
            if (netW < 4600 && c >= 10500) r.Add("B");
            if (netW >= 3300)
            {
                r.Add("C");
                if (netW >= 4200 && c >= 14000) r.Add("E");
            }
            if (netW >= 2800 && c >= 16000) r.Add("F");
            if (netW >= 4300 && c <= 15000) r.Add("H");
            return r;
        }
        /// <summary>Kích thước thang U: false nếu không đủ bậc thẳng hoặc quá nhiều bậc quạt.</summary>
        static bool UtSize(PgOpt o, double netW, out double across, out double along)
        {
            double flight = o.Flight;
            const double going = 260.0;
            const double minRest = 1100.0;
            // Twice o.Flight plus 400, rounded up to 50: Flight 980 gives 2360, which becomes
            // 2400.
            along = Math.Ceiling((2 * flight + 400) / 50) * 50;
            // Count of 260 treads fitting across after the 1100 landing and one flight: netW 4000
            // and Flight 1000 give 1900 / 260, so 7.
            int slots = (int)Math.Floor((netW - minRest - flight) / going);
            int sameParity = Math.Max(OddRisers(o.H1), OddRisers(o.Hn)) - 1;
            // Capped at (sameParity - 2) / 2 with integer division. If OddRisers tops at 21, the
            // cap is 9 and 7 stays.
            slots = Math.Min(slots, (sameParity - 3 + 1) / 2);
            // Example: 7 × 260 + 1000 = 2820. Both out values are set before the checks, so they
            // are filled even when false is returned.
            across = Math.Ceiling((slots * going + flight) / 10) * 10;
            if (slots < 3) return false;
            // For each height, turns = risers - 1 - 2 × slots, at least 3, and above 9 fails. 21
            // risers with 7 slots leave 6.
            foreach (double total in new[] { o.H1, o.Hn })
                if (Math.Max(3, OddRisers(total) - 1 - 2 * slots) > 9)
                    return false;
            return true;
        }
        static int UtWinders(double h, double across, double flight)
        {
            // Recovers the slot count from an across value: 2820 with Flight 1000 gives 7, then
            // applies the same rule as UtSize.
            int slots = (int)Math.Round((across - flight) / 260.0);
            return Math.Max(3, OddRisers(h) - 1 - 2 * slots);
        }
        /// <summary>Các mức giảm yêu cầu phòng của một tầng, kèm chi phí phạt cộng dồn.</summary>
        static List<ProgCut> ProgCuts(PgOpt o, int li)
        {
            PgLevel L0 = o.Levels[li];
            int nL = o.Levels.Count;
            var r = new List<ProgCut>();
            // The first entry is the uncut level at cost 0. cur keeps every earlier cut, and each
            // entry stores a clone plus a copy of what, so each cut adds to the last and leaves
            // earlier entries unchanged.
            PgLevel cur = L0.Clone();
            var what = new List<string>();
            double cost = 0;
            r.Add(new ProgCut { L = cur.Clone() });
            Action<string, double> cut = (w, c) =>
            {
                what.Add(w);
                cost += c;
                r.Add(new ProgCut { L = cur.Clone(), What = new List<string>(what), Cost = cost });
            };
            if (cur.Family && !cur.Living) { cur.Family = false; cut("phòng sinh hoạt chung", 80); }
            if (cur.Store && !cur.Tum) { cur.Store = false; cut("kho", 30); }
            if (cur.KitchenSep) { cur.KitchenSep = false; cut("bếp riêng (thành bếp + ăn liền)", MissSep); }
            if (cur.Balcony) { cur.Balcony = false; cut("ban công", 30); }
            if (cur.Terrace && !cur.Tum) { cur.Terrace = false; cut("sân thượng", MissTerr); }
            // WCs above Math.Max(1, Beds) go in one step at 150 each: Wcs 4 with Beds 2 costs 300.
            if (cur.Wcs > Math.Max(1, cur.Beds))
            {
                int extra = cur.Wcs - Math.Max(1, cur.Beds);
                cur.Wcs -= extra;
                cut(extra + " WC thừa", 150.0 * extra);
            }
            if (EnsOf(cur) > 0)
            {
                int ens = EnsOf(cur);
                cur.NoEns = true;
                cut("WC riêng (thành WC chung)", MissEns * ens);
            }
            // Worship is dropped at 150 only if another level has it; the final step drops any
            // that remains at MissTho.
            if (cur.Worship && !cur.Tum && o.Levels.Where((x, i) => i != li && x.Worship).Any())
            { cur.Worship = false; cut("phòng thờ (đã có ở tầng khác)", 150); }
            // Laundry is cut only below the top level.
            if (cur.Laundry && !cur.Tum && li < nL - 1) { cur.Laundry = false; cut("chỗ giặt (đưa lên tầng trên)", 80); }
            if (cur.Living && cur.Park == 2) { cur.Park = 1; cut("gara ô tô (thành để xe máy)", MissGara); }
            // At most two bedrooms go, and non-living levels keep one. WCs then clamp to Beds plus
            // 1 on living levels: Beds 3 and Wcs 3 on a non-living level become 2 and 2, costing
            // 400 + 150 = 550.
            for (int g = 0; g < 2 && cur.Beds > (cur.Living ? 0 : 1); g++)
            {
                cur.Beds--;
                int wcs0 = cur.Wcs;
                cur.Wcs = Math.Max(cur.Beds <= 0 && !cur.Living ? 0 : 1, Math.Min(cur.Wcs, cur.Beds + (cur.Living ? 1 : 0)));
                cut("1 phòng ngủ", 400 + 150.0 * (wcs0 - cur.Wcs));
            }
            // Tum-only cuts come after the bedroom steps, so they cost on top of them.
            if (cur.Tum && cur.Store) { cur.Store = false; cut("kho", 30); }
            if (cur.Tum && cur.Terrace) { cur.Terrace = false; cut("sân thượng", MissTerr); }
            if (cur.Tum && cur.Wcs > 0)
            {
                int wcs = cur.Wcs;
                cur.Wcs = 0;
                cut("WC", 150.0 * wcs);
            }
            if (cur.Tum && cur.Laundry) { cur.Laundry = false; cut("chỗ giặt", 80); }
            if (cur.Worship) { cur.Worship = false; cut("phòng thờ", MissTho); }
            return r;
        }
        static bool UWalk(string u)
        {
            // Returns true for exactly these ten codes.
            return u == "SHC" || u == "ANBEP" || u == "KHACH" || u == "SHCW" || u == "ANBEPW"
                || u == "SHCF" || u == "XE" || u == "GARA" || u == "KHACHXE" || u == "KB";
        }
        static string UMain(string u)
        {
            // Folds variant codes onto a base code, such as PNEo to PN and KB to KHACH, as Alts
            // does for the KB core; other codes pass through unchanged.
            if (u == "PNE" || u == "PNW" || u == "PNEo" || u == "PP") return "PN";
            if (u == "ANSEP") return "AN";
            if (u == "SHCW" || u == "SHCF") return "SHC";
            if (u == "ANBEPW") return "ANBEP";
            if (u == "KHACHXE" || u == "KB") return "KHACH";
            return u;
        }
    }
}
