using System;
using System.Collections.Generic;
using System.Linq;


namespace TorvoLia
{

    // Sinh các phương án (biến thể thang / WC / giếng, chấm điểm, bỏ phương án trùng);
    // mọi phương án dùng cùng một danh sách sàn.
    public static partial class PlanGen
    {
        static List<PgPlan> GenerateCore(PgOpt o0)
        {
            var all = new List<PgPlan>();
            var o = o0.Clone();
            // A lot under 3000 x 6000 or with no levels returns empty before LastWhy is assigned,
            // so LastWhy keeps its earlier value.
            if (o.W < 3000 || o.D < 6000 || o.Levels.Count == 0) return all;
            if (o.House == 1) return GenerateVilla(o);

            // For example, W 4000 and To 200 give netW 3600.
            double netW = o.W - 2 * o.To;            // tim vách lọt lòng đến tim vách
            bool stair = o.Stair && o.Levels.Count > 1;
            // This runs before the general default, so a lift with stairs gets the narrower
            // flight. For example, netW 4200 gives 700.
            if (o.Flight <= 0 && o.Lift && stair)
                o.Flight = netW < 4300 ? 700 : 800;   // có thang máy: vế thu hẹp
            if (o.Flight <= 0)
                o.Flight = netW < 3000 ? Math.Max(ArriveI, Math.Min(800, Math.Floor((netW - 1000) / MissTerr) * 10)) : netW < 3600 || o.D < 12000 ? 900 : netW < 5300 ? 1000 : 1100;

            bool wLift = o.Lift && stair;                        // TNM chỉ đi cùng thang bộ
            // StairKind: 0=mặc định 1=chữ U 2=thẳng dọc tường 3=chữ U quay ngang
            var skinds = !stair ? new List<string> { "U" } : o.StairKind == 2 ? new List<string> { "I" }
                          : (o.StairKind == 3 ? new List<string> { "U" } : new List<string> { "U" });
            if (stair && o.StairKind != 2 && o.D < 14000) skinds.Add("UQ");
            if (stair && o.StairKind == 0 && netW < 4800) skinds.Add("I");
            var vars = new List<Variant>();
            var tpls = TplsFor(o, netW, stair, wLift);
            if (stair && !wLift && o.StairKind == 2 && !tpls.Contains("F") && netW >= 2800)
                tpls.Add("F");                                   // thang I dọc tường- sàn riêng theo độ cao
            if (stair && !wLift && o.StairKind == 3
                    && !tpls.Contains("C") && netW >= 3000) tpls.Add("C");  // U quay ngang - sàn riêng
            // After this, free stair variants remain only when there are no templates, no lift and
            // netW > 6100. Without stairs the single "U" entry stays.
            if (stair && (tpls.Count > 0 || wLift || netW <= 6100)) skinds.Clear(); // đã có mẫu riêng / có thang máy / lô không rộng: bỏ kiểu thang tự do
            foreach (string tp in tpls)
            {
                // kiểu thang bộ theo mẫu
                var skindsForI = tp == "A" || tp == "B" || tp == "H"
                    ? new List<string> { "U", "UQ" }            // thang U + U quay
                    : tp == "C" ? new List<string> { "UT" }
                    : tp == "F" ? new List<string> { "I" }      // thang I thẳng dọc tường - mẫu riêng (sàn riêng theo độ cao)
                    : tp == "G" ? new List<string> { "UL" }     // thang U 2 vế chéo lồng 2 bên thang máy
                    : new List<string> { "U" };
                foreach (string sk in skindsForI)
                foreach (bool mirror in new[] { false, true })
                foreach (int entry in (tp == "D" || tp == "F") ? new[] { 1, -1 } : new[] { 1 })
                foreach (bool well in tp == "F" ? (o.D - o.Front - o.Rear >= 16000 ? new[] { true } : new[] { true, false })
                                     : (tp == "A" || tp == "H") ? new[] { false }
                                     : o.Well == 1 ? new[] { true }
                                     : o.Well == 2 ? new[] { false } : new[] { false, true })
                {
                    var v = new Variant { Tpl = tp, Mirror = mirror, Entry = entry,
                        WcAt = "TPL", Well = well, LiftAt = "", Sk = sk };
                    // Length is the longer run of the ground-floor and typical heights plus
                    // ArriveI, rounded up to 50. For example, 4020 becomes 4050.
                    if (sk == "I") { v.Sw = o.Flight; v.Ls = Math.Ceiling((Math.Max(RunI(o.H1, o.Flight), RunI(o.Hn, o.Flight)) + ArriveI) / 50) * 50; }
                    else if (sk == "UT") { double tw, tl; if (!UtSize(o, netW, out tw, out tl)) continue; v.Sw = tw; v.Ls = tl; }
                    else if (sk == "UL")
                    {
                        // U 2 vế lồng hai bên thang máy: rộng = 2 vế + giếng thang máy + 2 tường trong
                        v.Sw = 2 * o.Flight + LiftShaft + 2 * o.Ti;
                        v.Ls = Math.Max(StairLenL(o.H1, o.Flight), StairLenL(o.Hn, o.Flight));
                        // At least 900 must remain beside the stair-and-lift block.
                        if (netW - v.Sw < 900) continue;  // không còn đủ dải phòng bên cạnh
                    }
                    else { bool quart = sk == "UQ"; v.Sw = 2 * o.Flight + 100;
                        v.Ls = Math.Ceiling(Math.Max(StairLen(o.H1, o.Flight, quart), StairLen(o.Hn, o.Flight, quart)) / 50) * 50; }
                    // The first character must be the template letter. Grouping into heads and
                    // matching against want both read Key[0].
                    v.Key = tp + sk + (mirror ? "P" : "T") + (entry > 0 ? "t" : "s") + (well ? "G" : "-");
                    vars.Add(v);
                    // C kèm biến thể sảnh thang máy trải rộng
                    if (tp == "C" && wLift) { var vx = (Variant)v.MemberwiseCloneV(); vx.LiftX = true; vx.Key += "x"; vars.Add(vx); }
                }
            }
            // Thang tự do: kiểu thang x đối xứng x lối vào x vị trí WC x giếng x thang máy
            foreach (string sk in skinds)
                foreach (bool mirror in !stair ? new[] { false } : new[] { false, true })
                foreach (int entry in !stair ? new[] { 1 } : new[] { 1, -1 })
                foreach (string wc in new[] { "CORE", "BACK", "REAR", "BAND", "UNDR" })
                    // bỏ qua giếng khi thang I trên lô nông
                    foreach (bool well in o.Well == 1 ? new[] { true } : o.Well == 2 || !stair ? new[] { false } : sk == "I" && o.D < 14000 ? new[] { false } : new[] { true, false })
                    foreach (string liftAt in !wLift ? new[] { "" } : sk == "I" ? new[] { "BACK" } : new[] { "SIDE", "BACK" })
                    {
                        // Without stairs, only REAR and BAND toilet positions are tried.
                        if (!stair && (wc == "CORE" || wc == "BACK" || wc == "UNDR")) continue;
                        if (sk == "I" && wc == "BACK") continue;
                        var v = new Variant { Mirror = mirror, Entry = entry, WcAt = wc,
                            Well = well, LiftAt = liftAt, Sk = sk };
                        if (sk == "I") { v.Sw = o.Flight; v.Ls = Math.Ceiling((Math.Max(RunI(o.H1, o.Flight), RunI(o.Hn, o.Flight)) + ArriveI) / 50) * 50; }
                        else { bool quart = sk == "UQ"; v.Sw = 2 * o.Flight + 100;
                            v.Ls = Math.Ceiling(Math.Max(StairLen(o.H1, o.Flight, quart), StairLen(o.Hn, o.Flight, quart)) / 50) * 50; }
                        // Free-stair keys start with the stair kind, so heads group them as 'U' or
                        // 'I'.
                        v.Key = sk + (mirror ? "P" : "T") + (entry > 0 ? "t" : "s") + (wc == "UNDR" ? 'G' : wc[0]) + (well ? "G" : "-") + (liftAt=="" ? "" : liftAt[0]+"");
                        vars.Add(v);
                    }
            // Tất cả biến thể độc lập (Parallel, thứ tự kết quả giữ nguyên)
            var got = new PgPlan[vars.Count];
            // Results are stored by index in got, so plan order follows vars even when the loop
            // runs in parallel.
            System.Action<int> job = i => got[i] = System.Threading.Interlocked.Exchange(ref forced, vars[i]) == null ? Attempt(o) : null;
            if (Debug == null && vars.Count > 1) System.Threading.Tasks.Parallel.For(0, vars.Count, job);
            else for (int i = 0; i < vars.Count; i++) job(i);
            foreach (var r in got) if (r != null) all.Add(r);
            // Wide single-level plans join before sorting, so they compete on score.
            if (o.Levels.Count == 1 && netW >= 6100) all.AddRange(GenerateWide(o));
            LastWhy = all.Count > 0 ? null :
                wLift && netW < 3300 ? $"Thang máy cần lô lọt lòng ≥ 3,3 m (mặt tiền ≥ 3,8 m): thang máy 1,5 x 1,5 m + sảnh trước thang bộ quay ngang." :
                stair && !wLift && o.StairKind > 0
              ? "Kiểu thang \"" + (o.StairKind == 1 ? "chữ U" : o.StairKind == 2 ? "thẳng dọc tường" : "chữ U quay ngang") + "\" không xếp được trên lô này — chọn \"Tự chọn\". " + Why(o)
              : Why(o);
            // The sort runs before de-duplication, so the lowest-scoring copy of each duplicate is
            // kept.
            all = all.OrderBy(p => p.Score).ToList();
            var uniq = new List<PgPlan>();
            foreach (var p in all) if (!uniq.Any(q => Same(p, q))) uniq.Add(p);
            // KIỂU THANG đã chọn lên đầu, trừ khi kém phương án đầu quá 80 điểm
            var heads = uniq.GroupBy(p => p.Key.Substring(0, 1)).Select(g => g.First()).ToList();
            if (stair && o.StairKind > 0)
            {
                string want = o.StairKind == 3 ? "C" : o.StairKind == 1 ? "ABDEGH" : "F";
                string lbl = o.StairKind == 3 ? "chữ U quay ngang" : o.StairKind == 1 ? "chữ U" : "thẳng dọc tường";
                var wantHead = heads.FirstOrDefault(p => want.Contains(p.Key[0]));
                // Lower Score is better. The preferred stair type is promoted only if its best
                // plan is within 80 of the overall best. For example, best 120 and preferred 210
                // gives 210 > 200, so the order stays and the best plan carries the note.
                if (wantHead != null && heads.Count > 0 && wantHead.Score > heads[0].Score + 80)
                {
                    if (heads[0].Floors.Count > 0)
                        heads[0].Floors[0].Notes.Insert(0, $"Kiểu thang đã chọn ({lbl}) cho phương án kém hơn trên lô này — xem các phương án tiếp theo");
                }
                else
                {
                    // This reorder is stable: preferred heads come first, each group keeps its
                    // score order.
                    heads = heads.Where(p => want.Contains(p.Key[0])).Concat(heads.Where(p => !want.Contains(p.Key[0]))).ToList();
                }
                // When no plan has the preferred stair type, every plan gets the note, not just
                // the first.
                if (!uniq.Any(p => want.Contains(p.Key[0]))) foreach (var p in uniq)
                {
                    if (p.Floors.Count > 0) p.Floors[0].Notes.Insert(0, $"Kiểu thang đã chọn ({(o.StairKind == 3 ? "chữ U quay ngang" : o.StairKind == 1 ? "chữ U" : "thẳng dọc tường")}) không xếp được trên lô này" + (wLift ? " cùng thang máy" : "") + " — đang hiện cách bố trí khác");
                }
            }
            // The best plan per leading key letter comes first, then the rest by score. Contains
            // compares by reference, so each plan appears once.
            uniq = heads.Concat(uniq.Where(p => !heads.Contains(p))).ToList();
            if (uniq.Count > o.Max) uniq = uniq.Take(o.Max).ToList();
            return uniq;
        }

        /// <summary>
        /// Cells are compared pairwise in list order with a tolerance of 1. The same cells in
        /// another order count as different.
        /// </summary>
        static bool Same(PgPlan a, PgPlan b)
        {
            if (a.Floors.Count != b.Floors.Count) return false;
            for (int i = 0; i < a.Floors.Count; i++)
            {
                var ca = a.Floors[i].Cells; var cb = b.Floors[i].Cells;
                if (ca.Count != cb.Count) return false;
                for (int j = 0; j < ca.Count; j++)
                    if (ca[j].Kind != cb[j].Kind || Math.Abs(ca[j].X0-cb[j].X0)>1 || Math.Abs(ca[j].Y0-cb[j].Y0)>1 || Math.Abs(ca[j].X1-cb[j].X1)>1 || Math.Abs(ca[j].Y1-cb[j].Y1)>1) return false;
            }
            return true;
        }
        // Dải trong vùng nòng: bề rộng dải + Ti.
        static double CoreBase(FloorSpec fs, PgOpt o)
        { double g = 0; foreach (var b in fs.Core) g += b.Tgt + o.Ti; return g; }
        /// <summary>
        /// The core reaches the outer wall only when the floor has no rear bands and the core is
        /// not empty.
        /// </summary>
        static double CoreExt(FloorSpec fs, PgOpt o)
        { return fs.Rear.Count == 0 && fs.Core.Count > 0 ? o.To - o.Ti / 2 : 0; }

        // Bề rộng nòng của một sàn: dải tại chỗ + phần bám tường ngoài
        static double CoreGross(FloorSpec fs, PgOpt o) { return CoreBase(fs, o) + CoreExt(fs, o); }
        // Dải ngoài-thân: bám sát mặt trong tường ngoài, bề rộng tường 0.
        static Band Out(Band b) { b.Out = true; b.Wt = 0; return b; }
        /// <summary>
        /// The band is changed in place and the same object is returned.
        /// </summary>
        static Band Air(Band b, double wt) { b.Wt = wt; return b; }
        // dải ngoài-thân có bề rộng tường riêng
        static Band OutAir(Band b, double wt) { b.Out = true; b.Wt = wt; return b; }

        /// <summary>
        /// Front, Rear and Bias are left empty for the caller to fill.
        /// </summary>
        static FloorSpec Copy(FloorSpec s) { var c = new FloorSpec { Level = s.Level, Title = s.Title, Height = s.Height, Bottom = s.Bottom, Top = s.Top, Prog = s.Prog, Tpl = s.Tpl }; c.Core.AddRange(s.Core); return c; }
        // Front×Rear cross-product plan (mỗi cặp Front×Rear một phương án sàn)
        static void Cross(List<FloorSpec> alts, FloorSpec b0, List<List<Band>> fronts, List<List<Band>> rears, List<double> fb, List<double> rb)
        {
            // This produces fronts.Count x rears.Count specs, so 2 fronts and 3 rears give 6. fb
            // and rb need one entry per front and per rear.
            for (int fi = 0; fi < fronts.Count; fi++)
                for (int ri = 0; ri < rears.Count; ri++)
                {
                    var c = Copy(b0);
                    c.Front.AddRange(fronts[fi]); c.Rear.AddRange(rears[ri]);
                    c.Bias = fb[fi] + rb[ri];
                    alts.Add(c);
                }
        }
    }
}
