/*
 * Generates scored bathroom layout candidates for a room in two phases. First it gathers wet-zone
 * options wall by wall, according to BathMode and floor area: full-wall open showers,
 * glass-screened showers, corner cabins, corner open showers and tubs. In large rooms it can also
 * pair a tub with a cabin. Then, for each wet zone or for none, it places a toilet, then a
 * washbasin, each with shrinking clearance tiers, and scores every combination by door distance,
 * window position, wet-zone kind and tier. A final pass uses wetDict to find each layout's items
 * and penalises cramped walkways from the door before Diverse trims the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace TorvoLia {
    public static partial class Furnish {
        // ---- Phong tam ----
        /// <summary>WC: thu cac khu tam (sen mo, vach kinh, cabin, bon tam) theo tung tuong, roi xep bon cau va lavabo; cham diem theo khoang cach toi cua, cua so va loi di.</summary>
        public static List<Layout> Bathroom(Database db, Room r, Opts o) {
            var outp = new List<Layout>();
            var doors = DoorZones(r);
            var stoi = LibSpecs(db, "BON_CAU").FirstOrDefault();           // bon cau thuong, chi 1 hang
            var lav = LibSpecs(db, "LAVABO").OrderBy(x => x.W).ToList();        // lavabo ngan → dai
            // Without a toilet spec and at least one basin spec no layout can be built, so an
            // empty list is returned.
            if (stoi == null || lav.Count == 0) return outp;
            double area = AreaM2(r), minD = MinDim(r);
            int mode = o.BathMode;
            var tubs = LibSpecs(db, "BON_TAM").OrderByDescending(x => x.W).ToList();  // bon tam dai truoc
            // Basin order depends on area; for example at 5 m2 the longest basins up to 850 come
            // first, followed by the longer ones in their original ascending order, while under 4
            // m2 widths closest to DoorClear are tried first.
            var lavs = area >= 6 ? lav.OrderByDescending(x => x.W).ToList()   // WC rong: lavabo dai truoc
                     : area >= 4 ? lav.Where(x => x.W <= 850).OrderByDescending(x => x.W).Concat(
                                   lav.Where(x => x.W > 850)).ToList() // uu tien dai nhat ≤ 850
                     : lav.OrderBy(x => Math.Abs(x.W - DoorClear)).ThenBy(x => x.W).ToList(); // WC nho: gan 600 truoc
            // These are target sizes, and scores are penalised by how far a size is from them; for
            // example 4.2 m2 gives clrW 900 and bigW 1000.
            double clrW = area < 3 ? 800 : area < 5 ? 900 : 1000;           // do sau khu tam mong muon
            double bigW = area < 3.5 ? 900 : area < 5 ? 1000 : 1200;        // kich thuoc cabin mong muon
            var shower = new List<Wet>();
            var wetDict = new Dictionary<Layout, Wet>();
            // Each of the four sides s is tried; buong (Across) is treated as the depth available
            // in front of that wall.
            for (int s = 0; s < 4; s++) {
                double wall = r.Len(s);
                double buong = r.Across(s);
                // Mode 3 skips full-wall zones, and only walls from 700 to 2000 long qualify.
                if (wall >= 700 && wall <= 2000 && mode != 3) {
                    // khu tam suot tuong: sen mo, hoac vach kinh cua mo / cua lua
                    foreach (double D0 in new[]{800.0, 900, 1000, 1200}) {
                        double D = D0;
                        // At least 1100 must remain in front of the zone, and deeper zones are
                        // only allowed in larger rooms.
                        if (buong - D < 1100) continue;
                        if (D >= 1000 && area < 4) continue;
                        if (D >= 1200 && area < 6) continue;
                        var open = Place(r, Param(db, "KHUTAM", wall, D), s, wall / 2, 0);
                        if (!Ok(r, open, new Pl[0], doors)) continue;
                        // The penalty grows with distance from the target depth; D equal to clrW
                        // scores 0.
                        double sc = -Math.Abs(D - clrW) / RG;
                        // A plain open shower is never offered in mode 2 and needs a depth of at
                        // most 900; its Pref is one above sc.
                        if (mode != 2 && D <= 900) shower.Add(new Wet { Kind = "SEN_MO", Side = s, T = wall / 2, Dw = D, Pref = sc + 1,
                            Items = { open }, Keep = { open.Box }, Access = { WallRect(r, s, wall / 2, wall, D, 450) },
                            Desc = "sen tắm mở " + Mm(wall) + "×" + Mm(D) + " suốt tường " + SideName(s) });
                        // Mode 2 offers two screened variants over the same open floor zone, with
                        // the screen set 30 inside the zone's depth.
                        if (mode == 2 && wall >= 900) {
                            var glass = Place(r, Param(db, "VACHTAM", wall, DoorClear), s, wall / 2, D - 30);
                            // The solid obstacle for the hinged screen is a 60-deep strip at the
                            // screen offset rather than the placed screen's own box.
                            var glassI = new Pl { S = glass.S, Side = s, T = wall / 2, Off = D - 30, Box = WallRect(r, s, wall / 2, wall, D - 30, 60) };
                            // The door-swing rectangle of the screen must stay clear of room door
                            // zones, and it also serves as the keep and access area.
                            var swing = WallRect(r, s, 300, DoorClear, D, DoorClear);     // vung quet cua vach kinh
                            if (Inside(r, glass.Box) && !doors.Any(z => z.Hit(swing, 0) || z.Hit(glassI.Box, 0))) shower.Add(new Wet { Kind = "VACH", Side = s, T = wall / 2, Dw = D, Pref = sc + 1,
                                Items = { open, glass }, Solid = { open, glassI }, Keep = { swing }, Access = { swing },
                                Desc = "sen tắm + vách kính cửa mở " + Mm(wall) + ", khu tắm sâu " + Mm(D) + " tường " + SideName(s) });
                            // The sliding screen scores one point less than the hinged one, and
                            // its keep and access zone is a strip covering the middle half of the
                            // wall.
                            var slid = Place(r, Param(db, "VACHLUA", wall, 130), s, wall / 2, D - 30);
                            var slidI = new Pl { S = slid.S, Side = s, T = wall / 2, Off = D - 30, Box = slid.Box };
                            if (Inside(r, slid.Box) && !doors.Any(z => z.Hit(slid.Box, 0))) shower.Add(new Wet { Kind = "VACH", Side = s, T = wall / 2, Dw = D, Pref = sc,
                                Items = { open, slid }, Solid = { open, slidI }, Keep = { WallRect(r, s, wall / 4, wall / 2, D + 100, 400) }, Access = { WallRect(r, s, wall / 4, wall / 2, D + 100, 450) },
                                Desc = "sen tắm + vách kính cửa lùa " + Mm(wall) + ", khu tắm sâu " + Mm(D) + " tường " + SideName(s) });
                        }
                    }
                }
                // khu uot dat sat tuong: cabin / sen mo / bon tam
                var cs = new List<Wet>();
                // Tries a spec at both ends of the wall, and skips it when it is wider than the
                // wall or deeper than buong; open showers stay out of Solid, so later fixtures
                // treat them only as keep-out zones.
                Action<string, Spec, double, string> addWet = (kind, sp, pref, desc) => {
                    if (sp.W > wall || sp.D > buong) return;
                    foreach (double t in new[]{ sp.W / 2, wall - sp.W / 2 }) {       // 2 goc cua tuong
                        var pl = Place(r, sp, s, t, 0);
                        if (!Ok(r, pl, new Pl[0], doors)) continue;
                        var w = new Wet { Kind = kind, Side = s, T = t, Dw = sp.D, Pref = pref,
                            Items = { pl }, Keep = { pl.Box }, Access = { WallRect(r, s, t, sp.W, sp.D, 450) },
                            Desc = desc + " tường " + SideName(s) };
                        if (kind != "SEN_MO") w.Solid.Add(pl);
                        cs.Add(w);
                    }
                };
                // Cabin Pref is minus the size gap divided by 100; for example at 5.5 m2 (bigW
                // 1200) a 1200 cabin scores 0, a 1000 one -2 and a 900 one -3.
                if (mode == 2 || (mode == 3 && area >= 6.5)) {                // cabin: kich thuoc theo dien tich
                    double[][] cabs = area >= 5 ? new[]{ new[]{1200.0, 900}, new[]{1000.0, 1000}, new[]{900.0, 900} }
                                    : area >= 3.5 ? new[]{ new[]{1000.0, 900}, new[]{900.0, 900} }
                                    : new[]{ new[]{900.0, 900}, new[]{800.0, 800} };
                    foreach (var p in cabs) addWet("CABIN", Param(db, "SEN", p[0], p[1]), -Math.Abs(p[0] - bigW) / 100, "cabin tắm " + Mm(p[0]) + "×" + Mm(p[1]));
                }
                if (mode == 0 || mode == 1) {
                    // For example 3.5 m2 gives a 900×900 open corner.
                    double clrB = area < 3 ? 800 : area < 4 ? 900 : 1000;
                    addWet("SEN_MO", Param(db, "KHUTAM", clrB, clrB), -1, "sen tắm mở " + Mm(clrB) + "×" + Mm(clrB));
                }
                // bon tam: dai nhat dat vua truoc
                if (tubs.Count > 0 && (mode == 3 || (mode == 0 && area >= 4.5 && minD >= 1500))) foreach (var sp in tubs) {
                    int before = cs.Count;
                    addWet("TUB", sp, (sp.W - 1400) / 100.0, "bồn tắm " + Mm(sp.W));
                    if (cs.Count > before) break;
                }
                // Per-wall corner candidates join the full-wall ones in the same list.
                shower.AddRange(cs);
            }
            // WC rong: ghep bon tam + cabin
            if (mode == 3 && area >= 6.5) {
                var dz = DoorOnly(r).FirstOrDefault();
                var tubCabins = new List<Wet>();
                foreach (var tub in shower.Where(x => x.Kind == "TUB").ToList()) foreach (var cab in shower.Where(x => x.Kind == "CABIN").ToList()) {
                    var tubPl = tub.Items[0];
                    var cabPl = cab.Items[0];
                    if (!tubPl.Box.Hit(cabPl.Box, 1) && !tub.Keep.Any(x => x.Hit(cabPl.Box, 0)) && !cab.Keep.Any(x => x.Hit(tubPl.Box, 0))) {
                        var bc = new Wet { Kind = "TUB_CABIN", Side = tub.Side, T = tub.T, Dw = tub.Dw, Pref = tub.Pref + cab.Pref,
                            Desc = tub.Desc + " + " + cab.Desc };
                        bc.Items.AddRange(tub.Items);
                        bc.Items.AddRange(cab.Items);
                        bc.Solid.AddRange(tub.Solid);
                        bc.Solid.AddRange(cab.Solid);
                        bc.Keep.AddRange(tub.Keep);
                        bc.Keep.AddRange(cab.Keep);
                        bc.Access.AddRange(tub.Access);
                        bc.Access.AddRange(cab.Access);
                        tubCabins.Add(bc);
                    }
                }
                // Standalone cabins are dropped but standalone tubs remain; only the 12 best pairs
                // are kept, ranked by Pref plus the tub's distance to the door in metres.
                shower.RemoveAll(x => x.Kind == "CABIN");
                shower.AddRange(tubCabins.OrderByDescending(w => w.Pref + (dz != null ? Dist(w.Items[0].Box, dz) / 1000 : 0)).Take(12));
            }
            RibbonUi.Log("   WC " + area.ToString("0.0", CultureInfo.InvariantCulture) + " m2, khu tam thu: " + string.Join(", ", shower.GroupBy(w => w.Kind).Select(g => g.Key + " " + g.Count())));
            // A null entry means "no wet zone"; small mode 0/1 rooms always get one so a
            // shared-floor shower can be tried later.
            if (shower.Count == 0 || (area < 3 && (mode == 0 || mode == 1))) shower.Add(null);

            var dc = DoorOnly(r).FirstOrDefault();
            // dSide is the side of the first door opening, or -1 when there is no door.
            int dSide = dc != null ? r.Ops.First(x => x.Door).Side : -1;
            // The room diagonal, never below 1, normalises the door-distance terms in the score.
            double span = Math.Max(1, Math.Sqrt(Math.Pow(r.U1 - r.U0, 2) + Math.Pow(r.V1 - r.V0, 2)));
            // shower.Count is read on every pass because a null entry can be appended during the
            // final iteration.
            for (int k = 0; k < shower.Count; k++) {
                Wet wetZone = shower[k];
                var wSol = wetZone != null ? wetZone.Solid : new List<Pl>();
                var wKeep = wetZone != null ? wetZone.Keep : new List<R2>();
                var pStack = new List<int>();
                // pStack is filled alongside tiers with each placement's clearance tier, where 0
                // is the roomiest and 2 falls below the minimum.
                var tiers = Tiered(r, stoi, wSol, doors, new[]{ new[]{457.0, 760}, new[]{381.0, 533}, new[]{330.0, 450} }, pStack, wKeep.ToArray());
                for (int b = 0; b < tiers.Count; b++) {
                    var ss2 = tiers[b];
                    var wSol2 = new List<Pl>(wSol){ss2};
                    // The front clearance is 533 for tiers 0 and 1 and 450 for tier 2.
                    var swingS = WallRect(r, ss2.Side, ss2.T, ss2.S.W, ss2.S.D, pStack[b] < 2 ? 533 : 450);  // khoang trong truoc bon cau
                    // The side zone spans twice the tier's side clearance, for example 914 in tier
                    // 0, at the toilet's depth.
                    var siA = WallRect(r, ss2.Side, ss2.T, 2 * (pStack[b] == 0 ? 457 : pStack[b] == 1 ? 381 : 330), 0, ss2.S.D);  // khoang hai ben bon cau
                    var l2 = new List<Pl>();
                    var stack2 = new List<int>();
                    // The first basin spec that yields any placement wins; stack2 is cleared on
                    // each try so it stays parallel to l2.
                    foreach (Spec lz in lavs) {
                        stack2.Clear();
                        l2 = Tiered(r, lz, wSol2, doors, new[]{ new[]{508.0, 760}, new[]{381.0, 533}, new[]{lz.W / 2 + RG, 450} }, stack2, wKeep.Concat(new[]{swingS, siA}).ToArray());
                        if (l2.Count > 0) break;
                    }
                    for (int j = 0; j < l2.Count; j++) {
                        var l = l2[j];
                        var worksec = wetZone;
                        // When there is no wet zone, it tries sharing the dry floor with an open
                        // shower at 800, 700 or DoorClear, taking the candidate farthest from the
                        // door, with Pref -6.
                        if (worksec == null && (mode == 0 || mode == 1)) foreach (double sz in new[]{800.0, 700, DoorClear}) {     // WC nho: sen mo chung san khu kho
                            var pick = Candidates(r, Param(db, "KHUTAM", sz, sz), new List<Pl>{ ss2, l }, doors, 0, 0, new R2[0]).OrderByDescending(x => dc != null ? Dist(x.Box, dc) : 0).FirstOrDefault();
                            if (pick != null) { worksec = new Wet { Kind = "SEN_MO", Side = pick.Side, T = pick.T, Dw = sz, Pref = -6,
                                Items = { pick }, Keep = { pick.Box },
                                Access = { WallRect(r, pick.Side, pick.T, sz, sz, 450) },
                                Desc = "sen tắm mở " + Mm(sz) + "×" + Mm(sz) + " tường " + SideName(pick.Side) + " (chung sàn khu khô — WC nhỏ)" }; break; }
                        }
                        var onList = new List<Pl>();
                        if (worksec != null) onList.AddRange(worksec.Items);
                        onList.Add(ss2);
                        onList.Add(l);
                        // The base score of 100 rises with the wet zone's distance from the door
                        // (up to 14 × distance/span) and falls with the basin's distance (8 ×
                        // distance/span).
                        double sc = 100;
                        if (dc != null) {
                            if (worksec != null) sc += 14 * Dist(worksec.Items[0].Box, dc) / span;
                            sc -= 8 * Dist(l.Box, dc) / span;
                            // A toilet closer to the door than the basin by more than 1 loses 2.
                            if (Dist(ss2.Box, dc) + 1 < Dist(l.Box, dc)) sc -= 2;   // bon cau gan cua hon lavabo
                            // A toilet on the wall opposite the door whose centre lies within 900
                            // (Manhattan) of the door centre loses 6.
                            if (ss2.Side == (dSide + 2) % 4 && Math.Abs(ss2.Box.Cu - dc.Cu) + Math.Abs(ss2.Box.Cv - dc.Cv) < 900) sc -= 6;   // bon cau doi dien cua
                        }
                        if (WinOn(r, l.Side, l.T - l.S.W / 2, l.T + l.S.W / 2)) sc -= 3;   // lavabo duoi cua so
                        // A layout with no wet zone loses 30.
                        if (worksec == null) sc -= 30;
                        else sc += WetScore(worksec.Kind, area, minD) + worksec.Pref;
                        // For example a tier-0 toilet with a tier-2 basin adds 5 - 5 = 0.
                        sc += (pStack[b] == 0 ? 5 : pStack[b] == 2 ? -8 : 0) + (stack2[j] == 0 ? 3 : stack2[j] == 2 ? -5 : 0);   // khoang trong tot hon → diem cao hon
                        // The Tag reads wet kind | wet item centres and widths in RG units |
                        // toilet side:T,basin side:T, and Diverse later splits it on '|'.
                        outp.Add(new Layout { Items = onList, Score = sc,
                            Tag = (worksec != null ? worksec.Kind + "|" + string.Join(";", worksec.Items.Select(x => Math.Round(x.Box.Cu / RG) + "," + Math.Round(x.Box.Cv / RG) + "," + Math.Round(x.S.W / RG))) : "-|-") + "|" + ss2.Side + ":" + Math.Round(ss2.T / RG) + "," + l.Side + ":" + Math.Round(l.T / RG),
                            Desc = (worksec != null ? worksec.Desc + ", " : "không đủ chỗ khu tắm, ") + "bồn cầu tường " + SideName(ss2.Side) + ", lavabo " + Mm(l.S.W) + " tường " + SideName(l.Side)
                                   + (pStack[b] == 2 || stack2[j] == 2 ? " (chật, dưới khoảng trống tối thiểu)" : "") });
                        // The wet zone is recorded per layout, including a shared-floor zone built
                        // above, so the walkway pass can rebuild the item order.
                        wetDict[outp[outp.Count - 1]] = worksec;
                    }
                }
                // khong xep duoc voi khu tam nao → thu them phuong an khong khu tam
                if (k == shower.Count - 1 && outp.Count == 0 && wetZone != null) shower.Add(null);
            }
            // loi di tu cua toi cac thiet bi
            if (dc != null) {
                var inMask = InMask(r);
                var doS = DoorOnly(r);
                // Only the 60 best-scoring layouts in each wet-kind group are checked.
                foreach (var grp in outp.GroupBy(l => l.Tag.Split('|')[0]).ToList()) foreach (var lay in grp.OrderByDescending(x => x.Score).Take(60).ToList()) {
                    var wSec = wetDict[lay];
                    // Items were added as the wet zone's items, then the toilet, then the basin,
                    // so these indices find the toilet and the basin.
                    int worksecN = wSec != null ? wSec.Items.Count : 0;
                    var si = lay.Items[worksecN];
                    var l = lay.Items[worksecN + 1];
                    var blockers = new List<R2>(r.Obst);
                    if (wSec != null) blockers.AddRange(wSec.Solid.Select(x => x.Box));  // khu tam
                    blockers.Add(si.Box);
                    blockers.Add(l.Box);
                    var reach = new List<R2>{WallRect(r, si.Side, si.T, si.S.W, si.S.D, 450), WallRect(r, l.Side, l.T, l.S.W, l.S.D, 450)};  // vung tiep can bon cau, lavabo
                    if (wSec != null) reach.AddRange(wSec.Access);
                    // Each reach zone that cannot be reached through a 450-wide path costs 15.
                    int blockedN = Unreached(r, inMask, blockers, doS, reach, 450);
                    if (blockedN > 0) { lay.Score -= 15 * blockedN; lay.Desc += " (lối đi hẹp < 450)"; }
                }
            }
            // Up to o.Max layouts are kept (8 when it is not positive), spread by wet kind, then
            // wet placement, then the full tag.
            return Diverse(outp, o.Max > 0 ? o.Max : 8, lay => lay.Tag.Split('|')[0], lay => lay.Tag.Substring(0, lay.Tag.LastIndexOf('|')), lay => lay.Tag);
        }
    }
}
