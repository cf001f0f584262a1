/*
 * Builds and edits floor-plan variants for a narrow lot. Typo first calls TyInit, which checks the
 * options and fills a shared TyG record with core, WC and depth sizes, or sets Why. It then scans
 * stair-core positions and gap sizes, costs each position by building every floor with TyFloor,
 * picks up to three distinct cheap candidates, builds each plain and mirrored through TyBuild, and
 * filters them with PlanRules. Failure reasons go to the static TypoWhy, TypoHard and TypoHardText
 * fields. The Edit methods work on a PgEdit: they slide its core, replace its variant, copy
 * modules between floors, or check a built plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.Runtime;

namespace TorvoLia
{
    public static partial class PlanGen
    {
        /// <summary>Dich loi thang theo buoc 100 trong khoang cho phep, chon vi tri
        /// khong lam vo tang nao co tong diem thap nhat (uu tien gan vi tri cu);
        /// tra ve true neu vi tri loi thang thay doi.</summary>
        public static bool EditFitCore(PgEdit e)
        {
            // Template "A" is never moved, and the method reports no change.
            if (e == null || e.Tpl == "A") return false;
            PgOpt o = e.O;
            double d0 = e.Yc;
            // Example: Front 3000, D 20000, Rear 2000 and CoreLen 4000 give lo 3600 and hi 13400.
            double lo = o.Front + 600, hi = o.D - o.Rear - e.CoreLen - 600;
            double best = double.MaxValue; double bestY = d0;
            // The start is rounded up to a multiple of 100. If lo exceeds hi, nothing is tried and
            // the method returns false.
            for (double y = Math.Ceiling(lo / 100) * 100; y <= hi; y += 100)
            {
                // EditBuild reads the trial position from e.Yc, so it is written before each
                // build.
                e.Yc = y;
                var pl = EditBuild(e);
                if (pl.Floors.Any(f => f.Broken)) continue;
                // One point is added per 200 mm moved, so 400 mm from d0 adds 2. Because the test
                // is strict, the smaller y wins a tie.
                double s = pl.Floors.Sum(f => f.Score) + Math.Abs(y - d0) / 200;
                if (s < best) { best = s; bestY = y; }
            }
            // If no position was valid, bestY is still d0, so the core returns to where it
            // started.
            e.Yc = bestY;
            // A shift of 1 mm or less does not count as a change.
            return best < double.MaxValue && Math.Abs(bestY - d0) > 1;
        }

        /// <summary>Doi huong: chep phuong an, dat co Mirror theo e va tinh lai khoa.</summary>
        public static void EditMirror(PgEdit e)
        {
            // A new Variant is assigned to e.V instead of setting Mirror on the object it already
            // holds.
            var v = (Variant)((Variant)e.V).MemberwiseCloneV();
            v.Mirror = e.Mirror;
            // The key appends one letter per flag to Tpl and Sk: P or T for mirroring, t or s for
            // Entry above zero, G or - for Well, and x only when LiftX is set.
            v.Key = v.Tpl + v.Sk + (v.Mirror ? "P" : "T") + (v.Entry > 0 ? "t" : "s")
                + (v.Well ? "G" : "-") + (v.LiftX ? "x" : "");
            e.V = v;
        }

        /// <summary>Copy tang: cac module khong thuoc nhom L cua tang nguon duoc
        /// chep sang tang dich; module nhom L cua tang dich giu nguyen.</summary>
        public static void EditCopyFloor(PgEdit e, int from, int to)
        {
            // from and to are indexes into e.Floors and are not range-checked here.
            var src = e.Floors[from]; var dst = e.Floors[to];
            // The destination's L modules are collected before Front and Rear are reassigned.
            var dstFrontL = dst.Front.Where(m => EdGroup(m.U) == 'L').ToList();
            var dstRearL = dst.Rear.Where(m => EdGroup(m.U) == 'L').ToList();
            // At the front, the kept L modules come first and the copies follow. At the rear, the
            // copies come first and the kept L modules go last. Source modules pass through Clone
            // rather than being added directly.
            dst.Front = dstFrontL.Concat(src.Front.Where(m => EdGroup(m.U) != 'L').Select(m => m.Clone())).ToList();
            dst.Rear = src.Rear.Where(m => EdGroup(m.U) != 'L').Select(m => m.Clone()).Concat(dstRearL).ToList();
        }

        /// <summary>
        /// A plan has errors if it is null, or if any floor is broken, has a note starting with
        /// "LỖI", or has a cell of kind "TRONG".
        /// </summary>
        public static bool EditHasErrors(PgPlan p)
        {
            return p == null || p.Floors.Any(f => f.Broken
                || f.Notes.Any(nt => nt.StartsWith("LỖI"))
                || f.Cells.Any(c => c.Kind == "TRONG"));  // vung trong
        }

        // ---------------- TYPO: phuong an theo mau ----------------

        /// <summary>Sinh toi da 4 phuong an theo mau (thang bo hoac thang may).</summary>
        public static List<PgPlan> Typo(PgOpt o0)
        {
            var list = new List<PgPlan>();
            // Only TypoWhy is cleared per call. TypoHard and TypoHardText change only when a hard
            // rule fires.
            TypoWhy = null;
            var o = o0.Clone();
            var g = TyInit(o);
            if (g.Why != null) { TypoWhy = g.Why; return list; }
            // cac khoang gian thu: 0, them 1500/2000 khi nha du dai
            var gts = new List<double> { 0 };
            double rlen = g.YR - g.YF;
            // Extra gaps are tried only when Well is not 2 and YR − YF is at least 15500. Well 1
            // drops the zero gap, and if that leaves the list empty, LiftShaft is used alone.
            if (o.Well != 2 && rlen >= 15500) { gts.Add(LiftShaft); gts.Add(VWcrD); }
            if (o.Well == 1) gts.Remove(0);
            if (gts.Count == 0) gts.Add(LiftShaft);
            var cands = new List<TyCand>();
            foreach (double gt in gts)
            {
                // Example: YF 0, YR 12000, Sd 3000 and gap 0 give cs from 2600 to 6400 in steps of
                // 100.
                for (double cs = Math.Ceiling((g.YF + 2600) / 100) * 100; cs + g.Sd + gt + 2600 <= g.YR; cs += 100)
                {
                    var floors = new List<List<TyB>>();
                    // A nonzero gap starts at cost 4 plus 1 per metre of gap.
                    double cost = gt > 0 ? 4 + gt / 1000.0 : 0;
                    bool okAll = true;
                    // Upper floors are built first, and one failure discards this position before
                    // the ground floor is tried.
                    for (int k = 1; k < o.Levels.Count && okAll != false; k++)
                    {
                        double cm; var fl = TyFloor(g, k, cs, gt, false, false, out cm);
                        if (fl == null)
                        {
                            okAll = false;
                            if (Debug != null && DebugOk) Debug.Add("typo cs " + cs + " gt " + gt + ": tang " + (k + 1) + " khong dung duoc");
                            break;
                        }
                        floors.Add(fl); cost += cm;
                    }
                    if (!okAll) continue;
                    // When TyInit's sample stair allowed it, the ground floor is tried both with
                    // and without the Und option.
                    bool[] us = g.Und ? new[] { true, false } : new[] { false };
                    foreach (bool us1 in us)
                    {
                        double cm; var fl1 = TyFloor(g, 0, cs, gt, false, us1, out cm);
                        if (fl1 == null || cost + cm >= 5000) continue;
                        var c = new TyCand { Cs = cs, Gt = gt, Und = us1, Cost = cost + cm };
                        // Floors are stored ground floor first, then upper floors in level order.
                        c.Floors = new List<List<TyB>> { fl1 };
                        c.Floors.AddRange(floors);
                        cands.Add(c);
                    }
                }
            }
            if (cands.Count == 0)
            {
                TypoWhy = "không có vị trí lõi thang cho mọi tầng";
                return list;
            }
            var picked = new List<TyCand>();
            // Candidates are taken cheapest first, at most 3. A candidate is skipped if it is
            // within 600 of a pick with the same gap and Und. Selection stops once a cost exceeds
            // the first pick by more than 60.
            foreach (var c in cands.OrderBy(c => c.Cost))
            {
                if (picked.Count >= 3) break;
                if (picked.Any(p => p.Gt == c.Gt && p.Und == c.Und && Math.Abs(p.Cs - c.Cs) < 600)) continue;
                if (picked.Count > 0 && c.Cost > picked[0].Cost + 60) break;
                picked.Add(c);
            }
            var outs = new List<KeyValuePair<double, PgPlan>>();
            foreach (var c in picked)
            {
                foreach (bool mm in new[] { false, true })
                {
                    var pl = TyBuild(g, c, mm);
                    if (pl == null) continue;
                    var hits = PlanRules.Check(pl, o);
                    int hard = hits.Count(h => h.Hard);
                    // A plan with a hard hit is dropped, and the codes and text of the last
                    // dropped plan are kept.
                    if (hard > 0) { TypoHard = hits.Where(h => h.Hard).Select(h => h.Code).ToList(); TypoHardText = string.Join("; ", hits.Where(h => h.Hard).Select(h => h.ToString()).ToArray()); if (Debug != null) Debug.Add("typo cs " + c.Cs + " gt " + c.Gt + (mm ? " mir" : "") + ": " + TypoHardText); continue; }
                    // Example: cost 10 with penalty 3 scores 13 unmirrored and 13.5 mirrored.
                    double pen = c.Cost + PlanRules.Penalty(hits, o) + (mm ? 0.5 : 0); // PA doi xung cong 0.5
                    pl.Score = pen;
                    outs.Add(new KeyValuePair<double, PgPlan>(pen, pl));
                }
            }
            list = outs.OrderBy(kv => kv.Key).Select(kv => kv.Value).Take(4).ToList();
            // moi PA deu co "U": them 1 PA khong "U"
            if (list.Count > 0 && list.All(p => p.Key.Contains("U")))
            {
                // The list holds only "U" plans, so any plan found here is not already in it.
                var alt = outs.OrderBy(kv => kv.Key).Select(kv => kv.Value).FirstOrDefault(p => !p.Key.Contains("U"));
                if (alt == null)
                {
                    // khong co san: dung PA khong "U" re nhat neu khong co loi cung
                    var unPick = cands.Where(c => !c.Und).OrderBy(c => c.Cost).FirstOrDefault();
                    // This fallback is built unmirrored and scored by bare cost, with no rule
                    // penalty.
                    var unPl = unPick != null ? TyBuild(g, unPick, false) : null;
                    if (unPl != null && PlanRules.Check(unPl, o).All(h => !h.Hard)) { unPl.Score = unPick.Cost; alt = unPl; }
                }
                // The list is not re-sorted, so the alternative sits last whatever its score.
                if (alt != null) { if (list.Count >= 4) list[3] = alt; else list.Add(alt); }
            }
            if (list.Count == 0) TypoWhy = "phương án theo mẫu còn lỗi quy tắc";
            return list;
        }

        static TyG TyInit(PgOpt o)
        {
            // N is the clear width, W minus twice To, and Hw is half of Ti.
            var g = new TyG { O = o, W = o.W, D = o.D, To = o.To, Ti = o.Ti, Hw = o.Ti / 2, N = o.W - 2 * o.To };
            // Each check below sets Why and returns at once, and Typo then returns an empty list.
            if (o.House != 0) { g.Why = "biệt thự"; return g; }
            if (!o.Stair || o.Levels.Count < 2) { g.Why = "không có thang"; return g; }
            if (o.StairKind == 1 || o.StairKind == 2) { g.Why = "kiểu thang người dùng chọn"; return g; }
            if (g.N < 3500 || g.N > 7600) { g.Why = "lọt lòng " + g.N + " ngoài 3,5–7,6 m"; return g; }
            for (int k = 0; k < o.Levels.Count; k++)
            {
                var lv = o.Levels[k];
                if (lv.Beds >= 3) { g.Why = "tầng " + (k + 1) + " có 3 phòng ngủ"; return g; }
                if (k == 0 && (lv.Beds > 1 || lv.Worship || !lv.Living)) { g.Why = "tầng 1 không phải khách + bếp (+ 1 phòng ngủ)"; return g; }
                if (k > 0 && (lv.Living || lv.Kitchen)) { g.Why = "tầng " + (k + 1) + " có khách / bếp"; return g; }
                // On upper floors other than Tum, the count is beds plus worship plus family. For
                // example, 2 beds plus worship fails, while 2 beds plus family passes.
                int m = lv.Beds + (lv.Worship ? 1 : 0) + (lv.Family ? 1 : 0);
                if (k > 0 && !lv.Tum && (m > 3 || (m == 3 && !lv.Family))) { g.Why = "tầng " + (k + 1) + " quá 2 phòng (3 phòng chỉ khi có sinh hoạt chung giữa nhà)"; return g; }
            }
            g.YF = o.Front; g.YR = o.D - o.Rear;
            if (g.YR - g.YF < VillaMinD) { g.Why = "nhà ngắn hơn 9 m"; return g; }
            var free = FreeNew(o);
            g.H = FreeMaxH(free); g.Hs = FreeStairHs(free);
            // thang may: bo tri rieng
            if (o.Lift) { TyLiftCore(g); return g; }
            g.Lw = g.N < 4000 ? 900 : g.N < 5200 ? 1000 : 1100;
            g.Cx = o.To + g.Lw + g.Hw;
            double ycLo = g.N < 4300 ? 900 : g.N < 5500 ? 1000 : 1100;
            PgBox sb = null;
            // If the stair does not fit at ycLo, one more try 100 lower follows.
            foreach (double ycSv in new[] { ycLo, ycLo - 100 })
            { sb = TyStair(g, ycSv); if (sb != null) break; }
            if (sb == null) { g.Why = "thang quay ngang không vừa bề ngang lô"; return g; }
            g.Sd = sb.Y1 - sb.Y0;
            g.SW = sb.SW; g.SB = sb.SB; g.SLand = sb.SLand; g.Turn = sb.STurn;
            // be ngang khoi WC: 45% lot long, 2,2–2,6 m, chua lai phong 1,2 m
            double mx = Math.Max(2200,
                Math.Min(2600, Math.Round(g.N * 0.45 / 100) * 100));
            // Example: N 6000 gives 2700, clamped to 2600. With Ti 200 the cap N − Ti − 1200 is
            // 4600, so 2600 stays.
            mx = Math.Min(mx, g.N - g.Ti - 1200);
            if (mx < VWcrD) { g.Why = "không đủ bề ngang cho WC 2 m + phòng 1,2 m"; return g; }
            g.Wx = o.W - o.To - mx - g.Hw;
            g.Bd = (g.N < 4500 ? 1600 : 1800) + g.Ti;
            // thang mau de kiem tra gam thang
            var sg3 = new PgBox {
                Kind = "THANG", SKind = 3, STurn = g.Turn, SRot = 0,
                X0 = g.Cx, X1 = o.W, Y0 = 5000, Y1 = 5000 + g.Sd, SW = g.SW, SB = g.SB, SLand = g.SLand, SGap = 100 };
            FreeSetK180(sg3, g.K180);
            var gu3 = FreeStairGeo(sg3, o, g.H, 1);
            // If the computed start SY is not below the end EY, the sample is mirrored before the
            // TyUnder test.
            if (!(gu3.SY < gu3.EY)) sg3.SMir = true;
            g.Und = TyUnder(o, sg3, FreeFloorH(free, 0)) != null;
            return g;
        }

        /// <summary>Loi thang may cho PA theo mau: thu cac co ho, sanh va be ngang WC,
        /// chon to hop co diem thap nhat ma cau thang quanh ho dung duoc.</summary>
        static void TyLiftCore(TyG g)
        {
            var o = g.O;
            PgBox best = null; double bestSc = double.MaxValue; double bestD = 0, bestE = 0;
            // Lp is the preferred shaft size: 1500 below N 5600, 1600 below 6300, else 1700.
            double Lp = g.N < 5600 ? 1500 : g.N < 6300 ? 1600 : 1700;
            // Pass 1 runs only when pass 0 found no stair.
            for (int p = 0; p < 2 && best == null; p++) // p=0: WC lap phan con lai; p=1: them dai phu Xs
            {
                foreach (double Ls in new[] { LiftShaft, 1600, VWcr, 1800 })
                {
                    for (double D0 = 800; D0 <= 1200; D0 += 50)
                    {
                        // In pass 0 the WC takes what the shaft, D0 and one wall leave. In pass 1
                        // the WC is fixed, and the rest, less a second wall, becomes Xs.
                        foreach (double Wc in p == 0 ? new[] { g.N - g.Ti - Ls - D0 } : new[] { 1200, 1300, 1400, LiftShaft, 1600 })
                        {
                            double Xs = p == 0 ? 0 : g.N - 2 * g.Ti - Ls - D0 - Wc;
                            if (Wc < 1200 || Wc > 1900) continue;
                            if (g.N >= 4000 && D0 < 850) continue;
                            if (p == 1 && Xs < 1200) continue;
                            // Example: shaft 1600 against Lp 1500 with D0 1100 scores 4 + 2 before
                            // the WC term.
                            double sc = Math.Abs(Ls - Lp) / 100.0 * 4 + Math.Abs(D0 - 1000) / 50.0
                                + (p == 0 ? (Wc < LiftShaft ? (LiftShaft - Wc) / 100.0 : 0)
                                          : Math.Abs(Wc - 1400) / 100.0 + (Xs > 2400 ? (Xs - 2400) / 100.0 : 0));
                            // Only a better score reaches TyLiftStair, so worse options skip the
                            // stair build, and ties keep the earlier option.
                            if (sc >= bestSc) continue;
                            double cx = o.To + (Xs > 0 ? Xs + g.Ti : 0) + Wc + g.Hw;
                            var sb = TyLiftStair(g, Ls, D0, cx);
                            // bestD is the width left between the wall or strip and the stair's
                            // final left edge.
                            if (sb != null) { best = sb; bestSc = sc; bestE = Xs; bestD = sb.X0 - g.Hw - o.To - (Xs > 0 ? Xs + g.Ti : 0); }
                        }
                    }
                }
            }
            if (best == null)
            { g.Why = "lõi thang máy + sảnh 1,2–2 m không vừa bề ngang lô (lọt lòng " + g.N + ")"; return; }
            g.Lift = true; g.LW = best.SLiftW;
            g.Lw = bestD; g.Cx = best.X0;
            g.Sx = bestE > 0 ? o.To + bestE + g.Hw : 0;
            g.Sd = best.Y1 - best.Y0; g.SW = best.SW; g.SB = best.SB;
            g.SLand = best.SLand; g.Turn = best.STurn;
            g.K180 = 0;
            double Lb = best.SLiftW + best.SW;
            // Without a strip, Wr is N − Ti − 1200 capped at 3300 but no less than Lb, then
            // rounded to 10.
            double Wr = bestE > 0 ? Lb : Math.Round(Math.Max(Math.Min(g.N - g.Ti - 1200, 3300), Lb) / 10.0) * 10;
            // Example: Wr 2500 without a strip gives 5000000 / 2500 = 2000, clamped to 1800, plus
            // Ti.
            g.Bd = Math.Round(Math.Max(1600, Math.Min(1800, (bestE > 0 ? 4200000 : 5000000) / Wr)) / 10.0) * 10 + g.Ti;
            g.Bd1 = Math.Round(Math.Max(1400, Math.Min(1800, 3600000 / Lb)) / 10.0) * 10 + g.Ti;
            g.Wx = o.W - o.To - Wr - g.Hw;
            if (Debug != null) Debug.Add("typo thang may: ho " + g.LW + " ve " + g.SW + " turn " + g.Turn + " sanh " + g.Lw + " dai S " + bestE + " loi " + g.Sd + " WC " + Wr);
        }

        /// <summary>Cau thang quanh ho thang may: thu hai chieu quay, bo neu co
        /// tang can qua 3 ve; tra ve hop cau thang hoac null.</summary>
        static PgBox TyLiftStair(TyG g, double L, double sw, double cx)
        {
            var o = g.O;
            // Y1 holds VillaMinD only until the run length is known further down.
            var sb = new PgBox { Kind = "THANG", SKind = 5, STurn = 0, SRot = 0, X0 = cx, X1 = o.W, Y0 = 5000, Y1 = VillaMinD, SW = sw, SB = TreadI, SLiftW = L, SLiftD = L, SGap = 100, SLand = 1000 };
            bool ok = false;
            // STurn 0 is tried first, and 1 only if some height fails with 0.
            for (int tr = 0; tr < 2; tr++) { sb.STurn = tr; ok = true;
                // Every height in Hs must fit in at most 3 runs, with thm not equal to 3.
                foreach (double h in g.Hs) { int thm; var L0 = FreeLiftRuns(sb, h, out thm); if (L0.Count > 3 || thm == 3) ok = false; }
                if (ok) break; }
            if (!ok) { if (Debug != null) Debug.Add("typo thang may ho " + L + " ve " + sw + ": qua 3 canh ho"); return null; }
            double rin, run; FreeStairSize(sb, o, g.H, out rin, out run);
            sb.Y1 = sb.Y0 + Math.Ceiling(run / 10) * 10;
            FreeStairBox(sb, o, g.H, false);
            // The box may end up to 30 left of cx. A larger left shift rejects it, and a box right
            // of cx is pulled back to cx.
            if (sb.X0 < cx - 30) return null;
            sb.X0 = Math.Min(cx, sb.X0); sb.X1 = o.W;
            return sb;
        }
    }
}
