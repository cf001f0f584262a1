/*
 * Turns an edited per-level module layout into a floor plan. For each level, EditBuild copies the
 * editor's core bands and may turn the first core cell into WCR (EdXCell). EdOwnWc then adjusts
 * the module beside each core end, and EdZone expands the front and rear module lists into bands
 * plus a band-to-module owner list. EdCoreExt and then EdCoreSet rewrite core cells from their
 * neighbouring bands and the user's overrides, and Build lays out the floor. Failed builds are
 * retried first without pinned depths, then on a deepened lot and marked broken. The owner lists
 * become BandMod/BandZone, which EdFurnCells reads to drop each module's furniture into its cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    public static partial class PlanGen
    {
        /// <summary>
        /// Bands are built from the core side outward: 'I' modules first, then 'P' modules through
        /// ZoneBands, then 'O'/'R', then 'L'. `own` comes back index-aligned with the returned list
        /// and holds the module index per band, or -1 for an inserted TRONG filler.
        /// </summary>
        private static List<Band> EdZone(List<PgMod> mods, bool front, PgOpt o, PgLevel L, Variant v,
            double netW, double cor, out List<int> own)
        {
            int mc = mods.Count;
            // The front zone is walked from its last module, which sits against the core, so for
            // mc = 3 the order is 2,1,0. The reversal at the end restores front order.
            var order = front ? Enumerable.Range(0, mc).Reverse().ToList() : Enumerable.Range(0, mc).ToList();
            bool hasBal = mods.Any(m => m.U == "BAL");
            var bands = new List<Band>();
            var owner = new List<int>();
            // Every append goes through Put, so bands and owner stay the same length. The TRONG
            // insert and the final reversal touch both lists together for the same reason.
            Action<Band, int> Put = (bd, idx) => { bands.Add(bd); owner.Add(idx); };
            Func<string, Band> One = u =>
            {
                switch (u)
                {
                    case "SAN":
                        // A front setback of zero or less yields null, so no band and no owner
                        // entry is added.
                        return o.Front <= 0 ? (Band)null : Out(new Band("san", o.Front, o.Front, o.Front).C("SAN", -1, 0));
                    case "THONGT":
                        // Without a BAL module the whole front setback becomes the band. With one,
                        // 1200 is taken off first, so o.Front 2000 gives 800 and o.Front 1250
                        // gives 50, which is dropped for being under 100.
                        if (!hasBal)
                        {
                            double tSpan = o.Front;
                            if (tSpan < 100) return null;
                            return Out(new Band("thongt", tSpan, tSpan, tSpan).C("THONG", -1, 0));
                        }
                        double tSp = Math.Max(0, o.Front - 1200);
                        if (tSp < 100) return null;
                        return Out(new Band("thongt", tSp, tSp, tSp).C("THONG", -1, 0));
                    case "STHUONG":
                        return Air(new Band("sthuong", 1200, 3000, 30000).C("STHUONG", -1, 0), 4);
                    case "BAL":
                        var bb = Out(new Band("bancong", 900, 1200, 1400).C("BAL", -1, 0));
                        bb.Wt = 0.2;
                        return bb;
                    case "SANH":
                        // The minimum follows o.Flight but never drops below 800, while target and
                        // maximum stay 1000 and 1300.
                        return new Band("sanh", Math.Max(800, o.Flight), 1000, 1300).C("HALL", -1, 0);
                    case "SANHTM":
                        return new Band("sanhtm", 1200, 1400, 1800).C("HALL", -1, 0);
                    case "SANSAU":
                        // With no rear setback the band is flexible from 1200 to 3000. Otherwise
                        // it is fixed at exactly o.Rear.
                        return o.Rear <= 0 ? OutAir(new Band("sansau", 1200, 1800, 3000).C("SANSAU", -1, 0), 1)
                            : Out(new Band("sansau", o.Rear, o.Rear, o.Rear).C("SANSAU", -1, 0));
                    case "PHOI":
                        return Air(new Band("phoi", 1200, 3000, 30000).C("PHOI", -1, 0), 4);
                    case "THONG":
                        return o.Rear <= 0 ? null : Out(new Band("thong", o.Rear, o.Rear, o.Rear).C("THONG", -1, 0));
                    case "LOGIA":
                        return OutAir(new Band("logia", 1000, 1200, LiftShaft).C("BAL", -1, 0), 1);
                    default: return null;
                }
            };
            foreach (int i in order) if (EdGroup(mods[i].U) == 'I') { var bd = One(mods[i].U); if (bd != null) Put(bd, i); }
            var pIdx = order.Where(i => EdGroup(mods[i].U) == 'P').ToList();
            {
                var pu = pIdx.Select(i => mods[i].U).ToList();
                var pown = new List<int>();
                // ZoneBands gets a copy of the unit list and fills pown with the position in pu
                // for each band it returns. pIdx maps that back to a module index, so with pIdx =
                // [4,2] a pown value of 1 gives owner 2.
                var pb = ZoneBands(new List<string>(pu), front && L.Living, o, L, v.Tpl, v.Sw, netW, cor, true, true, pown);
                for (int j = 0; j < pb.Count; j++) Put(pb[j], pIdx[pown[j]]);
                foreach (int i in order)
                {
                    char g = EdGroup(mods[i].U);
                    if (g != 'O' && g != 'R') continue;
                    var bd = One(mods[i].U);
                    if (bd != null) Put(bd, i);
                }
                foreach (int i in order) if (EdGroup(mods[i].U) == 'L') { var bd = One(mods[i].U); if (bd != null) Put(bd, i); }
            }
            {
                // Each module with a positive Depth pins its non-Out band with the largest target
                // to max(Min, Depth). A band with Min 2400 and Depth 2000 becomes a fixed 2400,
                // and Depth 3500 gives a fixed 3500. Modules owning only Out bands are left alone.
                for (int i = 0; i < mc; i++)
                {
                    if (mods[i].Depth <= 0) continue;
                    int bx = -1;
                    for (int j = 0; j < bands.Count; j++)
                        if (owner[j] == i && !bands[j].Out && (bx < 0 || bands[j].Tgt > bands[bx].Tgt)) bx = j;
                    if (bx < 0) continue;
                    var bd = bands[bx];
                    double dd = Math.Max(bd.Min, mods[i].Depth);
                    bd.Min = bd.Tgt = bd.Max = dd;
                }
            }
            {
                // A heavy, stretchy TRONG filler (0–60000, weight 5) absorbs spare depth when the
                // zone has no P modules and no STHUONG or PHOI. An empty rear zone under template
                // A gets none.
                if (pIdx.Count == 0 && !mods.Any(m => m.U == "STHUONG" || m.U == "PHOI") && !(!front && v.Tpl == "A" && mc == 0))
                {
                    var trg = new Band("trong", 0, 1500, 60000).C("TRONG", -1, 0);
                    trg.Wt = 5;
                    int tk = mods.Count(m => EdGroup(m.U) == 'I');
                    // The insertion index is the count of 'I' modules, so the filler lands just
                    // after the 'I' bands when each of them produced a band.
                    bands.Insert(tk, trg); owner.Insert(tk, -1);
                }
                // In the rear zone the outermost band, if not Out and weighted under 2, is raised
                // to weight 3.
                if (!front && bands.Count > 0 && !bands[bands.Count - 1].Out && bands[bands.Count - 1].Wt < 2)
                    bands[bands.Count - 1].Wt = 3;
            }
            // After reversal the front list runs outward-to-core, so its last band borders the
            // core, matching how EdCoreExt and EdCoreSet pick their host band.
            if (front) { bands.Reverse(); owner.Reverse(); }
            own = owner;
            return bands;
        }
        /// <summary>
        /// Relies on BandMod being set, which EditBuild does just before calling this. Furniture is
        /// grouped by its Cell value. Each group goes to the largest-area cell of the module's
        /// bands in the same zone where FurnFit accepts the group's widest W and deepest D. Groups
        /// with no fitting cell are not placed.
        /// </summary>
        private static void EdFurnCells(PgFloor fl, PgEditFloor ef)
        {
            if (fl.BandMod == null) return;
            foreach (char Z in new[] { 'F', 'R' })
            {
                var mods = Z == 'F' ? ef.Front : ef.Rear;
                for (int i = 0; i < mods.Count; i++)
                {
                    if (mods[i].Furn.Count == 0) continue;
                    foreach (var g in mods[i].Furn.GroupBy(f => f.Cell))
                    {
                        var cell = fl.Cells.Where(c => c.Kind != "CUACHINH" && c.Kind != "THANG"
                            && fl.BandMod[TierIdx(fl, c)] == i && CellZone(fl, c) == Z
                            && FurnFit(c, g.Max(f => f.W), g.Max(f => f.D)) == null)
                            .OrderByDescending(q => (q.NX1 - q.NX0) * (q.NY1 - q.NY0)).FirstOrDefault();
                        if (cell != null) { if (cell.Furn == null) cell.Furn = new List<PgFurn>(); cell.Furn.AddRange(g); }
                    }
                }
            }
        }
        /// <summary>
        /// Works on clones, so the caller's list is unchanged. Only when the adjacent core band has
        /// a non-E WCR cell does the first non-'I' module seen from the core side change. It is
        /// renamed to PN if it is PNE or PNW, and the loop stops at that module either way.
        /// </summary>
        private static List<PgMod> EdOwnWc(List<PgMod> mods, Band core, bool front)
        {
            if (core == null || !core.Cells.Any(c => c.K == "WCR" && !c.E)) return mods;
            var outMods = mods.Select(m => m.Clone()).ToList();
            foreach (int i in front ? Enumerable.Range(0, outMods.Count).Reverse() : Enumerable.Range(0, outMods.Count))
            {
                char kind = EdGroup(outMods[i].U);
                if (kind == 'I') continue;
                if (kind != 'P' || (outMods[i].U != "PNE" && outMods[i].U != "PNW")) break;
                outMods[i].U = "PN";
                break;
            }
            return outMods;
        }
        /// <summary>
        /// Converts the first cell of the first core band into a non-E WCR. This needs: the band
        /// has at least two cells including TM, that cell is not TM, HALL, COR or THANG, no "0:0"
        /// user override exists, the front has no 'I' modules, and its last module is PNE or PNW.
        /// Running before EdZone lets EdOwnWc see the new WCR.
        /// </summary>
        private static void EdXCell(FloorSpec fs, PgEditFloor ef)
        {
            if (fs.Core.Count == 0) return;
            var c0b = fs.Core[0];
            if (c0b.Cells.Count < 2 || !c0b.Cells.Any(c => c.K == "TM")) return;
            var c0 = c0b.Cells[0];
            if (c0.K == "TM" || c0.K == "HALL" || c0.K == "COR" || c0.K == "THANG" || ef.CoreSet.ContainsKey("0:0")) return;
            if (ef.Front.Any(m => EdGroup(m.U) == 'I')) return;
            var last = ef.Front.LastOrDefault(m => EdGroup(m.U) == 'P');
            if (last == null || ef.Front.IndexOf(last) != ef.Front.Count - 1) return;
            if (last.U != "PNE" && last.U != "PNW") return;
            var c0s = CloneBand(c0b);
            c0s.Cells[0].K = "WCR"; c0s.Cells[0].E = false;
            fs.Core[0] = c0s;
        }
        /// <summary>
        /// Keys are "band:cell" integer pairs, so "1:0" means cell 0 of core band 1. Malformed or
        /// out-of-range keys and THANG/TM cells are skipped. A value of "+" extends the
        /// neighbouring room into the cell. Any other value sets that kind as a non-E cell.
        /// </summary>
        private static void EdCoreSet(FloorSpec fs, Dictionary<string, string> set)
        {
            if (set == null || set.Count == 0) return;
            var notRoom = new[] { "HALL", "COR", "BAL", "STHUONG", "PHOI", "SAN", "SANSAU", "THONG", "GT", "WC", "WCR", "THANG", "TM", "GIAT", "KHO", "TRONG" };
            foreach (var kv in set)
            {
                var parts = kv.Key.Split(':');
                if (parts.Length != 2) continue;
                if (!int.TryParse(parts[0], out int bi) || !int.TryParse(parts[1], out int ci)) continue;
                if (bi < 0 || bi >= fs.Core.Count || ci < 0 || ci >= fs.Core[bi].Cells.Count) continue;
                var nb = CloneBand(fs.Core[bi]);
                var c = nb.Cells[ci];
                if (c.K == "THANG" || c.K == "TM") continue;
                if (kv.Value == "+")
                {
                    // The first core band borrows from the last front band, and the last core band
                    // from the first rear band. With a single core band and a front zone, the
                    // front wins. With no host room kind the cell becomes a non-E TRONG.
                    Band host = bi == 0 && fs.Front.Count > 0 ? fs.Front[fs.Front.Count - 1] :
                        bi == fs.Core.Count - 1 && fs.Rear.Count > 0 ? fs.Rear[0] : null;
                    string pick = host?.Cells.Where(cc => !cc.E && !notRoom.Contains(cc.K))
                        .Select(cc => cc.K).FirstOrDefault();
                    if (pick == null) { c.K = "TRONG"; c.E = false; }
                    else { c.K = pick; c.E = true; }
                }
                else { c.K = kv.Value; c.E = false; }
                fs.Core[bi] = nb;
            }
        }
        /// <summary>
        /// `has` collects every non-E cell kind on the floor once, before any change. Only the
        /// first and last core bands, which have a host band, are touched.
        /// </summary>
        private static void EdCoreExt(FloorSpec fs)
        {
            var has = new HashSet<string>(fs.Front.Concat(fs.Core).Concat(fs.Rear)
                .SelectMany(b => b.Cells).Where(c => !c.E).Select(c => c.K));
            var notRoom = new[] { "HALL", "COR", "BAL", "STHUONG", "PHOI", "SAN", "SANSAU", "THONG", "GT", "WC", "WCR", "THANG", "TM", "GIAT", "KHO" };
            for (int ci = 0; ci < fs.Core.Count; ci++)
            {
                var row = fs.Core[ci];
                Band host = ci == 0 && fs.Front.Count > 0 ? fs.Front[fs.Front.Count - 1] :
                    ci == fs.Core.Count - 1 && fs.Rear.Count > 0 ? fs.Rear[0] : null;
                if (host != null)
                {
                    bool hasTrong = host.Cells.Any(c => c.K == "TRONG");
                    bool nbPn = host.Cells.Any(c => c.K == "PN");
                    // A leading extension cell whose kind differs from the host's first cell takes
                    // the host's first kind when the host is not Out and that kind is a room, or
                    // when it is WC or WCR. Otherwise it becomes a non-E TRONG. A host holding
                    // TRONG blocks this step.
                    if (row.Cells.Count > 1 && row.Cells[0].E && host.Cells.Count > 0
                        && host.Cells[0].K != row.Cells[0].K && !hasTrong)
                    {
                        string r0 = host.Cells[0].K;
                        bool ok = (!host.Out && !notRoom.Contains(r0)) || r0 == "WC" || r0 == "WCR";
                        var nb = CloneBand(row);
                        nb.Cells[0].K = ok ? r0 : "TRONG";
                        nb.Cells[0].E = ok;
                        fs.Core[ci] = row = nb;
                    }
                    // Flags extension cells whose kind has no real room anywhere on the floor, and
                    // non-E WCR cells when the host has no PN.
                    Func<Cs, bool> has2 = c =>
                        (c.E && !has.Contains(c.K))
                        || (c.K == "WCR" && !c.E && !nbPn);
                    if (row.Cells.Any(has2))
                    {
                        string pick = hasTrong ? "TRONG" : host.Cells.Where(c => !c.E && !notRoom.Contains(c.K))
                            .Select(c => c.K).FirstOrDefault();
                        // The rebuilt band carries only Id, Min, Tgt, Max, Wt and Out, and each
                        // cell only K, W, Min, U and E. Flagged WCR becomes TRONG or WC. Other
                        // flagged cells take `pick`, staying E unless it is TRONG, and are left as
                        // they are when pick is null.
                        var nb = new Band(row.Id, row.Min, row.Tgt, row.Max);
                        nb.Wt = row.Wt; nb.Out = row.Out;
                        foreach (var o in row.Cells)
                        {
                            var c = new Cs(o.K, o.W, o.Min); c.U = o.U; c.E = o.E;
                            if (has2(o))
                            {
                                if (o.K == "WCR" && !o.E) c.K = hasTrong ? "TRONG" : "WC";
                                else if (pick != null) { c.K = pick; c.E = pick != "TRONG"; }
                            }
                            nb.Cells.Add(c);
                        }
                        fs.Core[ci] = nb;
                    }
                }
            }
        }
        public static PgPlan EditBuild(PgEdit e)
        {
            var o = e.O;
            var v = (Variant)e.V;
            // W 5000 with To 1100 gives inner 2800 and so a 900 shaft. Both values feed EdZone as
            // its width and corridor arguments.
            double inner = o.W - 2 * o.To;
            double shaft = inner < 3000 ? 900 : 1000;
            var plan = new PgPlan { W = o.W, D = o.D, Key = "EDIT" + v.Key };
            int n = o.Levels.Count;
            double length = e.CoreLen;
            // Levels without a matching editor floor are not built.
            for (int t = 0; t < n && t < e.Floors.Count; t++)
            {
                var L = o.Levels[t];
                var ef = e.Floors[t];
                var spec = new FloorSpec
                {
                    Level = t + 1,
                    Bottom = t == 0,
                    Top = t == n - 1,
                    Tpl = v.Tpl,
                    Prog = new PgLevel { Tum = L.Tum, Living = L.Living },
                    Title = L.Tum ? "MẶT BẰNG TUM" : "MẶT BẰNG TẦNG " + (t + 1),
                    Height = t == 0 ? o.H1 : o.Hn
                };
                spec.Core.AddRange((List<Band>)ef.Core);
                EdXCell(spec, ef);
                List<int> fOwn, rOwn;
                spec.Front = EdZone(EdOwnWc(ef.Front, spec.Core.Count > 0 ? spec.Core[0] : null, true),
                    true, o, L, v, inner, shaft, out fOwn);
                spec.Rear = EdZone(EdOwnWc(ef.Rear, spec.Core.Count > 0 ? spec.Core[spec.Core.Count - 1] : null, false),
                    false, o, L, v, inner, shaft, out rOwn);
                // EdCoreExt runs before EdCoreSet so that explicit user cell settings override the
                // automatic fixes.
                EdCoreExt(spec);
                EdCoreSet(spec, ef.CoreSet);
                // Templates other than A and G always use entry 2.
                int en = v.Tpl != "A" && v.Tpl != "G" ? 2 : v.Entry;
                double stp; var miss = new List<string>();
                var res = Build(spec, o, e.Yc, CoreGross(spec, o), v.Mirror, en, out stp, miss);
                if (res == null)
                {
                    // The first fallback rebuilds both zones from a clone with every Depth
                    // cleared. spec2 reuses spec.Core, where EdXCell and EdCoreSet are already
                    // applied, so only EdCoreExt is repeated. A success replaces spec and both
                    // owner lists and adds a note.
                    if (ef.Front.Any(m => m.Depth > 0) || ef.Rear.Any(m => m.Depth > 0))
                    {
                        List<int> fOwn2, rOwn2;
                        var spec2 = new FloorSpec
                        {
                            Level = spec.Level, Bottom = spec.Bottom, Top = spec.Top, Tpl = spec.Tpl, Prog = spec.Prog,
                            Title = spec.Title, Height = spec.Height
                        };
                        spec2.Core.AddRange(spec.Core);
                        var ef2 = ef.Clone();
                        foreach (var mm in ef2.Front.Concat(ef2.Rear)) mm.Depth = 0;
                        spec2.Front = EdZone(EdOwnWc(ef2.Front, spec2.Core.Count > 0 ? spec2.Core[0] : null, true),
                            true, o, L, v, inner, shaft, out fOwn2);
                        spec2.Rear = EdZone(EdOwnWc(ef2.Rear, spec2.Core.Count > 0 ? spec2.Core[spec2.Core.Count - 1] : null, false),
                            false, o, L, v, inner, shaft, out rOwn2);
                        EdCoreExt(spec2);
                        var miss2 = new List<string>();
                        var res2 = Build(spec2, o, e.Yc, CoreGross(spec2, o), v.Mirror, en, out stp, miss2);
                        if (res2 != null)
                        {
                            res = res2; spec = spec2; fOwn = fOwn2; rOwn = rOwn2;
                            res.Notes.Add("Chiều sâu đặt tay không vừa lô — đang để tự co giãn");
                        }
                    }
                }
                if (res == null)
                {
                    var erow = o.Clone(); double eYc = e.Yc;
                    // Up to 40 retries deepen a cloned lot by MissTho each time, and also move Yc
                    // when the miss text mentions the front of the stair. The floor is marked
                    // Broken even if a retry succeeds. The error note describes the first miss
                    // from the original attempt.
                    for (int at = 0; at < 40 && res == null; at++)
                    {
                        var m2 = new List<string>();
                        res = Build(spec, erow, eYc, CoreGross(spec, erow), v.Mirror, en, out stp, m2);
                        if (res != null) break;
                        string mm2 = string.Join(" ", m2.ToArray());
                        if (mm2.Contains("trước thang cần")) eYc += MissTho;
                        erow.D += MissTho;
                    }
                    if (res == null) res = new PgFloor { Level = spec.Level, Title = spec.Title, Height = spec.Height };
                    res.Broken = true;
                    res.Notes.Insert(0, "LỖI: không đủ chiều sâu lô" + (miss.Count > 0 ? " (" + Need(miss[0]) + ")" : "") + " — bớt / thu nhỏ mô-đun hoặc dời lõi");
                }
                // Notes inserted at position 0 push earlier ones down, so the last inserted
                // appears first.
                if (res.Cells.Any(c => c.Kind == "TRONG")) res.Notes.Insert(0, "Còn chỗ trống — kéo mô-đun (phòng) thả vào");
                if (res.Cells.Count > 0)
                {
                    Openings(res, o, spec, v);
                    StairOf(res, o, v, spec);
                    res.Score = ScoreFloor(res, o, spec, v);
                    var why = Invalid(res, o);
                    if (why != null && why.StartsWith("phần nối ") && why.EndsWith(" không liền phòng chính"))
                    {
                        // Pulls out the zone name between the fixed prefix and suffix of Invalid's
                        // message and rewrites it as an instruction naming that zone.
                        string zn = why.Substring("phần nối ".Length, why.Length - "phần nối ".Length - " không liền phòng chính".Length);
                        why = "ô cạnh thang thuộc " + zn + " — thả mô-đun " + zn + " vào tầng này (hoặc đổi lõi)";
                    }
                    if (why != null) res.Notes.Insert(0, "LỖI: " + why);
                    // The first level must have a CUACHINH or CUON opening.
                    if (t == 0 && !res.Opens.Any(q => q.Kind == "CUACHINH" || q.Kind == "CUON"))
                        res.Notes.Insert(0, "LỖI: tầng 1 chưa có cửa chính — đặt phòng khách / để xe / gara ở mặt tiền");
                }
                // BandMod and BandZone run front, core, rear in band order. Core entries are -1
                // with zone 'C'. This relies on fOwn and rOwn matching spec.Front and spec.Rear
                // index for index, which EdZone keeps.
                int fc = spec.Front.Count, kc = spec.Core.Count, rc = spec.Rear.Count;
                res.BandMod = new int[fc + kc + rc];
                res.BandZone = new char[fc + kc + rc];
                for (int i = 0; i < fc; i++) { res.BandMod[i] = fOwn[i]; res.BandZone[i] = 'F'; }
                for (int i = 0; i < kc; i++) { res.BandMod[fc + i] = -1; res.BandZone[fc + i] = 'C'; }
                for (int i = 0; i < rc; i++) { res.BandMod[fc + kc + i] = rOwn[i]; res.BandZone[fc + kc + i] = 'R'; }
                EdFurnCells(res, ef);
                res.Spec = spec;
                plan.Floors.Add(res);
            }
            Number(plan, o);
            // Columns at Yc and Yc + CoreLen, and the stacking checks, run only when no floor is
            // broken.
            if (plan.Floors.All(f => !f.Broken)) { Columns(plan, o, new[] { e.Yc, e.Yc + length }, false); plan.Notes.AddRange(CheckStack(plan)); }
            plan.Summary = "Tự bố trí — " + TplName(v.Tpl) + (v.Tpl == "C" && e.O.Lift ? (v.LiftX ? " + thang máy, có ô phòng cạnh" : " + thang máy sát tường") : "") + (v.Mirror ? " (thang bên phải)" : " (thang bên trái)");
            plan.Src = new PlanSrc { V = v, Yc = e.Yc, O = o };
            return plan;
        }
        /// <summary>
        /// Turns each "trước/sau thang cần N có M" fragment into metres with two decimals in
        /// Vietnamese format, clamping negative M to 0. "trước thang cần 2500 có -300" becomes
        /// "phía trước thang cần 2,50 m, có 0,00 m". Text with no such fragment gets the generic
        /// fallback.
        /// </summary>
        private static string Need(string n)
        {
            var culture = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");
            var parts = new List<string>();
            foreach (System.Text.RegularExpressions.Match mm in System.Text.RegularExpressions.Regex.Matches(
                n, @"(trước|sau) thang cần (\d+) có (-?\d+)"))
                parts.Add("phía " + mm.Groups[1].Value + " thang cần "
                    + (double.Parse(mm.Groups[2].Value) / 1000.0).ToString("0.00", culture) + " m, có "
                    + (Math.Max(0, double.Parse(mm.Groups[3].Value)) / 1000.0).ToString("0.00", culture) + " m");
            return parts.Count > 0 ? string.Join("; ", parts.ToArray()) : "mô-đun dài hơn lô";
        }
    }
}
