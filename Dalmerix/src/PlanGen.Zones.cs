/*
 * Generates candidate room orderings for a floor plan and turns each room key into one or more
 * Bands of cells. ZoneSplits lists distinct orderings of the unit keys with Perms. For split
 * layouts it instead picks bounded front multisets with SubSets and permutes the front and rear
 * zones separately. Only orderings that ZoneOk accepts are kept. RoomBand maps one key to a Band
 * sized from plot depth, net width and corridor width. ZoneBands walks an accepted ordering, emits
 * bands per key, and for WC and laundry keys tries variants in order, keeping the first one RowX
 * can place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace TorvoLia
{
    public static partial class PlanGen
    {
        /// <summary>
        /// Returns false at the first broken rule: SHC, SHCW and GK must sit at either end, KHACH
        /// only first, THO, SHCF and PP only last, and no two WC may be adjacent. For example
        /// ["KHACH","WC","THO"] passes, while ["WC","KHACH"] fails because KHACH is not at index 0.
        /// An empty list passes.
        /// </summary>
        static bool ZoneOk(List<string> s, bool front, bool upper)
        {
            int m = s.Count;
            for (int i = 0; i < m; i++)
            {
                string k = s[i];
                bool lj = i == 0, ri = i == m - 1;
                if (k == "SHC" || k == "SHCW" || k == "GK") { if (!lj && !ri) return false; }
                if (k == "KHACH" && !lj) return false;
                if (k == "THO" || k == "SHCF" || k == "PP") { if (!ri) return false; }
                if (k == "WC" && i > 0 && s[i - 1] == "WC") return false;
            }
            // For an upper front zone the last key, reduced by UMain, must be PN, THO or SHC; the
            // m > 0 test keeps an empty zone from indexing s[-1].
            if (front && upper && m > 0) { string z = UMain(s[m - 1]); if (z != "PN" && z != "THO" && z != "SHC") return false; }
            return true;
        }
        /// <summary>
        /// Each distinct value is removed from pool, appended to cur, recursed on, then restored,
        /// so both lists hold the same items on return, though pool's order may change. Distinct
        /// stops repeated orderings: ["WC","WC","PN"] yields 3 lists, not 6. An empty pool yields
        /// one empty list.
        /// </summary>
        static void Perms(List<string> pool, List<string> cur, List<List<string>> outp)
        {
            if (pool.Count == 0) { outp.Add(new List<string>(cur)); return; }
            foreach (var x in pool.Distinct().ToList()) { pool.Remove(x); cur.Add(x); Perms(pool, cur, outp); cur.RemoveAt(cur.Count - 1); pool.Add(x); }
        }
        /// <summary>
        /// For kind i, takes 0 up to its count copies while the total stays within m, recurses,
        /// then pops those copies. Each sub-multiset appears once, including the empty one: {WC:2,
        /// PN:1} with m = 2 gives [], [PN], [WC], [WC,PN], [WC,WC].
        /// </summary>
        static void SubSets(List<KeyValuePair<string, int>> kinds, int i, int m, List<string> cur, List<List<string>> outp)
        {
            if (i == kinds.Count) { outp.Add(new List<string>(cur)); return; }
            for (int n = 0; n <= kinds[i].Value && cur.Count + n <= m; n++)
            { for (int k = 0; k < n; k++) cur.Add(kinds[i].Key); SubSets(kinds, i + 1, m, cur, outp); for (int k = 0; k < n; k++) cur.RemoveAt(cur.Count - 1); }
        }
        static List<ZSplit> ZoneSplits(List<string> units, bool allFront, bool living, bool upper, bool tum, double dh)
        {
            var res = new List<ZSplit>();
            // Single-zone case: all units go to Front when allFront, otherwise to Rear. The
            // upper-floor end rule applies only in the allFront case.
            if (allFront || living)
            {
                var perms = new List<List<string>>();
                Perms(units.ToList(), new List<string>(), perms);
                foreach (var p in perms) if (ZoneOk(p, allFront, upper))
                        res.Add(new ZSplit { Front = allFront ? p : new List<string>(), Rear = allFront ? new List<string>() : p });
                return res;
            }
            // The front zone holds at most 3 units when dh is 19000 or more, otherwise 2, and
            // never more than the unit count.
            int maxF = Math.Min(units.Count, dh >= 19000 ? 3 : 2);
            // Duplicates are grouped into (key, count) pairs so SubSets builds multisets, not
            // index subsets that would repeat.
            var kinds = units.GroupBy(x => x).Select(g => new KeyValuePair<string, int>(g.Key, g.Count())).ToList();
            var subsets = new List<List<string>>();
            SubSets(kinds, 0, maxF, new List<string>(), subsets);
            foreach (var F in subsets)
            {
                if (F.Count == 0 && !tum && units.Count > 0) continue;   // Back-A critique
                var R = units.ToList();
                // List.Remove drops one occurrence per front key, so R is units minus F counted as
                // a multiset.
                foreach (var k in F) R.Remove(k);
                var Fp = new List<List<string>>(); var Rp = new List<List<string>>();
                Perms(F.ToList(), new List<string>(), Fp); Perms(R, new List<string>(), Rp);
                // Each valid front ordering is paired with each valid rear ordering, so the result
                // can grow as their product. The same front list object is shared by all pairs
                // built from it.
                foreach (var f in Fp) { if (!ZoneOk(f, true, upper)) continue; foreach (var r in Rp) if (ZoneOk(r, false, upper)) res.Add(new ZSplit { Front = f, Rear = r }); }
            }
            return res;
        }
        static Band RoomBand(string rk, PgOpt o, double netW, double corW, string tp)
        {
            // Usable depth is the plot depth minus front and rear setbacks; several bands step
            // their sizes on it.
            double depth = o.D - o.Front - o.Rear;
            Band b;
            switch (rk)
            {
                case "PN":
                    // Without a corridor, the second size is max(3600, 15000000/netW): netW 3000
                    // gives 5000, while netW 5000 or more gives 3600.
                    b = (corW > 0) ? new Band("pngiua", 3000, 3600, 4800) : new Band("pn", 3000, Math.Max(3600, 15000000.0 / netW), 5800);
                    b.C("PN", -1, 2400); break;
                case "THO":
                    b = new Band("tho", depth >= 12000 ? 2700 : 2400, 3300, 4500).C("THO", -1, 2400); break;
                case "SHC":
                    b = new Band("shc", 2700, 3300, 5000).C("SHC", -1, 2400); break;
                case "ANBEP":
                    // 2300 below 10000, 2400 from 10000, 2700 from 12000.
                    int a = depth >= 10000 ? (depth >= 12000 ? 2700 : 2400) : 2300;
                    b = new Band("anbep", a, Math.Max(3600, 16000000.0 / netW), 6500).C("ANBEP", -1, 2400); break;
                case "AN":
                    b = new Band("an", 2700, 3300, 4500).C("AN", -1, 2400); break;
                case "BEP":
                    b = tp == "F" ? new Band("bep", 2400, 3000, 4500).C("BEP", -1, LiftShaft)
                                  : new Band("bep", 2400, 2800, 4000).C("BEP", -1, 1800); break;
                case "XE":
                    b = new Band("xe", 2400, 2800, 3500).C("XE", -1, 0); break;
                case "GARA":
                    b = new Band("gara", 5200, 5500, 6200).C("GARA", -1, 2600); break;
                case "KHACHXE":
                    // With depth 10000 or more and netW 4000, the sizes are 4200 and max(5000,
                    // 6000) = 6000; with shallower depth they are 3000 and 4200.
                    b = new Band("khachxe", depth >= 10000 ? 4200 : 3000, depth >= 10000 ? Math.Max(5000, 24000000.0 / netW) : 4200, 8500).C("KHACH", -1, 2400); break;
                case "KB":
                    b = new Band("khach", depth >= 10500 ? 3300 : 3000, Math.Max(3600, 18000000.0 / netW), 6500).C("KHACH", -1, 2700).C("ANBEP", 2500, 2400); break;
                default:
                    b = new Band("khach", 3300, 4000, 6000).C("KHACH", -1, 2400); break;
            }
            // A corridor cell is appended after the room cells whenever corW is positive; callers
            // pass 0 to omit it.
            if (corW > 0) b.C("COR", corW, 900);
            return b;
        }
        /// <summary>
        /// Convenience overload that records no band owners.
        /// </summary>
        static List<Band> ZoneBands(List<string> s, bool passAll, PgOpt o, PgLevel L, string tp,
                                     double sw, double netW, double cor, bool laund, bool store)
        { return ZoneBands(s, passAll, o, L, tp, sw, netW, cor, laund, store, null); }
        /// <summary>
        /// When owner is non-null, it gets one entry per added band holding the sequence index that
        /// produced it. Keys such as PP or ANSEP add two bands, so an index can repeat.
        /// </summary>
        static List<Band> ZoneBands(List<string> s, bool passAll, PgOpt o, PgLevel L, string tp,
                                     double sw, double netW, double cor, bool laund0, bool store0, List<int> owner)
        {
            var outb = new List<Band>();
            double ti = o.Ti;
            int m = s.Count;
            int cur = 0;
            // The closure reads cur at call time; cur is set before any add in the loop.
            Action<Band> add = bd => { outb.Add(bd); if (owner != null) owner.Add(cur); };
            // A band counts as placeable when RowX returns a row for its cells at width o.W.
            Func<Band, bool> covered = b => RowX(b.Cells, o.W, o.To, o) != null;
            for (int i = 0; i < m; i++)
            {
                string r = s[i];
                // Every key but the last gets a corridor cell unless passAll is set.
                bool co = passAll || i < m - 1;
                cur = i;
                // GK takes the caller's laundry and store flags; GIAT and KHO set only their own.
                bool laund = r == "GK" ? laund0 : r == "GIAT";
                bool store = r == "GK" ? store0 : r == "KHO";
                string nxt = (i + 1 < m) ? s[i + 1] : null;
                string prv = (i > 0) ? s[i - 1] : null;
                switch (r)
                {
                    case "PN":
                    case "THO": add(RoomBand(r, o, netW, co ? cor : 0, tp)); break;
                    case "PNE":
                        // critique CF04: a lift corridor that serves nothing wastes 1-2 m2 on a tower floor — leave the
                        // area for a real venue and instead give the end dwelling unit its own door to the exposed corridor
                        if (tp == "C" && i == 0 && sw - ti / 2 - 1600 - ti >= 900)
                        { add(new Band("wcWCR", 1400, 1600, VWcrD).CE("PN", sw - ti / 2 - 1600 - ti, 0).C("WCR", 1600, 1150).C("HALL", -1, 900)); }
                        else if (tp == "C" && i == 0) { add(new Band("wcWCR", 1400, 1600, VWcrD).C("WCR", sw - ti / 2, 1150).C("HALL", -1, 900)); }
                        else { var w = new Band("wcr", 1600, 1800, 2200).C("WCR", LiftShaft, 1150).CE("PN", -1, 900);
                          // If the variant with the PN side cell cannot be placed, a plainer WCR
                          // band is used, and it is added even if it cannot be placed either.
                          if (co) w.C("COR", cor, 900); if (!covered(w)) { w = new Band("wcr", 1600, 1800, 2200).C("WCR", -1, 1150); if (co) w.C("COR", cor, 900); } add(w); }
                        add(RoomBand("PN", o, netW, co ? cor : 0, tp)); break;
                    case "SHC":
                    case "ANBEP":
                    case "KHACH":
                    case "SHCF": add(RoomBand(UMain(r), o, netW, 0, tp)); break;
                    case "XE":
                    case "GARA":
                    case "KHACHXE":
                    case "KB": add(RoomBand(r, o, netW, 0, tp)); break;
                    // PP emits a hall band, then a band with two PN cells.
                    case "PP": add(new Band("sanhpn", 1000, 1100, 1400).C("HALL", -1, 0)); add(new Band("pn2", 3000, 3800, 5000).C("PN", -1, 2600).C("PN", -1, 2600)); break;
                    // The WCR cell is inserted ahead of the room cells so it comes first in the
                    // row.
                    case "PNW": { var band = RoomBand("PN", o, netW, 0, tp); band.Cells.Insert(0, new Cs("WCR", LiftShaft, 1150)); if (co) band.C("COR", cor, 900); add(band); } break;
                    case "PNEo": add(RoomBand("PN", o, netW, co ? cor : 0, tp));
                        { var w = new Band("wcr", 1600, 1800, 2200).C("WCR", LiftShaft, 1150).CE("PN", -1, 900);
                            if (co) w.C("COR", cor, 900); if (!covered(w)) { w = new Band("wcr", 1600, 1800, 2200).C("WCR", -1, 1150); if (co) w.C("COR", cor, 900); } add(w); } break;
                    case "SHCW": case "ANBEPW":
                        var bk = RoomBand(UMain(r), o, netW, 0, tp); bk.Cells.Insert(0, new Cs("WC", LiftShaft, 1150)); add(bk); break;
                    case "ANSEP": add(RoomBand("AN", o, netW, 0, tp)); add(RoomBand("BEP", o, netW, co ? cor : 0, tp)); break;
                    case "BEP": add(RoomBand("BEP", o, netW, co ? cor : 0, tp)); break;
                    case "WC":
                        var lst = new List<Band>(); Func<Band> wc = () => new Band("wc", 1400, 1600, VWcrD);
                        string mn = nxt == null ? null : UMain(nxt);
                        // wet decides whether the first corner variant may put the next room's
                        // cell beside the WC.
                        bool wet = (mn == "PN" && nxt != "PNE" && nxt != "PNW") || mn == "THO" || (mn == "SHC" && nxt != "SHCW") || (mn == "ANBEP" && nxt != "ANBEPW") || mn == "AN";
                        // With sw = 5000 and ti = 200, 5000 - 100 - 1600 - 200 = 3100 ≥ 900, so
                        // the variant with a side cell is tried.
                        if (tp == "C" && i == 0 && wet && sw - ti / 2 - 1600 - ti >= 900) lst.Add(wc().CE(mn, sw - ti / 2 - 1600 - ti, 0).C("WC", 1600, 1150).C("HALL", -1, 900));
                        if (tp == "C" && i == 0) lst.Add(wc().C("WC", sw - ti / 2, 1150).C("HALL", -1, 900));
                        if (co && (nxt == "PN" || nxt == "THO" || nxt == "PNW" || nxt == "PNEo")) lst.Add(wc().CE(UMain(nxt), -1, 900).C("WC", 1600, 1150).C("COR", cor, 900));
                        if (co && nxt != null && UWalk(nxt)) lst.Add(wc().C("WC", 1600, 1150).CE(UMain(nxt), -1, 900));
                        if (!co && prv != null && UWalk(UMain(prv))) lst.Add(wc().C("WC", 1600, 1150).CE(UMain(prv), -1, 1000));
                        lst.Add(wc().C("WC", 1600, 1150).C("COR", -1, ArriveI));
                        lst.Add(wc().C("WC", -1, 1150).C("COR", cor, ArriveI));
                        if (!co) lst.Add(wc().C("WC", -1, 1150));          // Back-B: deepest fixture by the rear shaft
                        // Candidates are in priority order. If none is placeable, the first is
                        // used anyway; the list is never empty because the plain variant is always
                        // added.
                        add(lst.FirstOrDefault(covered) ?? lst[0]); break;
                    case "GK":
                    case "GIAT":
                    case "KHO":
                        var lg = new List<Band>(); Func<Band> gmk = () => new Band("giat", LiftShaft, 1800, 2400);
                        // This variant is tried only when both laundry and store are wanted and
                        // the leftover width reaches 1200.
                        if (tp == "C" && i == 0 && laund && store && sw - ti / 2 - 1000 - ti >= 1200) lg.Add(gmk().C("KHO", 1000, 900).C("GIAT", sw - ti / 2 - 1000 - ti, 1200).C("HALL", -1, 900));
                        { var gk = gmk(); if (store) gk.C("KHO", laund ? 1000 : -1, 900); if (laund) gk.C("GIAT", -1, 1200); if (co) gk.C("COR", cor, 900); lg.Add(gk); }
                        if (tp == "C" && i == 0) lg.Add(gmk().C(laund ? "GIAT" : "KHO", sw - ti / 2, 1000).C("HALL", -1, 900));
                        if (co) { var g2 = gmk().C(laund ? "GIAT" : "KHO", -1, 900).C("COR", cor, ArriveI); lg.Add(g2); }
                        else { var g2 = gmk().C(laund ? "GIAT" : "KHO", -1, 900); lg.Add(g2); }   // Back-B: deepest fixture by the rear shaft
                        var pick = lg.FirstOrDefault(covered) ?? lg[0]; add(pick);
                        // When both were wanted but the chosen band has no KHO cell, a separate
                        // store band is added after it.
                        if (laund && store && !pick.Cells.Any(cc => cc.K == "KHO")) { var kh2 = new Band("kho", 1200, LiftShaft, VWcrD).C("KHO", -1, 900); if (co) kh2.C("COR", cor, ArriveI); add(kh2); }   // Back-B
                        break;
                }
            }
            return outb;
        }
    }
}
