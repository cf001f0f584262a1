/*
 * Generates villa floor plans from lot options. VillaDefaults fills in setbacks and a default room
 * program per level. GenerateVilla then derives candidate building boxes and, for each, a set of
 * VGrid layouts. For every grid it runs VFloor per level, which tries the arrangements from
 * VArrange and drops rooms until one level fits. Grids where every level fits are deduplicated by
 * Key, paired with a mirrored copy, finished and ranked by ascending Score. VSplit, WithCor and
 * Perms are the splitting and enumeration helpers.
 */
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace TorvoLia
{
    /// <summary>
    /// Sinh mặt bằng biệt thự: khoảng xây, các cấu hình lưới, xếp phòng từng tầng và chấm điểm.
    /// </summary>
    public static partial class PlanGen
    {
        /// <summary>Chia khoảng [X0,X1] cho các phòng theo diện tích (mm); trả về các mốc, null nếu không đủ chỗ.</summary>
        private static double[] VSplit(List<string> us, double X0, double X1, double eL, double eR, double ti)
        {
            // W is the width left for rooms after the end allowances eL and eR and one ti wall
            // between each pair of rooms. Example: X0=0, X1=10000, eL=eR=100, ti=200 and two rooms
            // gives W=9600.
            int m = us.Count; if (m == 0) return null;
            double W = X1 - X0 - eL - eR - (m - 1) * ti;
            var nat = new double[m]; var area = new double[m]; var size = new double[m]; var fix = new bool[m];
            double fSum = 0, flSum = 0, natSum = 0;
            for (int i = 0; i < m; i++)
            {
                // Fixed rooms take their area value as their size. Floating rooms pool their area
                // and nat values, which later share out whatever W the fixed rooms leave.
                VSize(us[i], out nat[i], out area[i], out fix[i]);
                if (fix[i]) { size[i] = area[i]; fSum += area[i]; }
                else { flSum += area[i]; natSum += nat[i]; }
            }
            if (flSum <= 0)
            {   // toàn phòng cố định: nở đều theo diện tích
                // All rooms are fixed here, so every size is scaled by the same factor to fill W
                // exactly, even below its area value.
                double k = W / fSum;
                for (int i = 0; i < m; i++) size[i] = area[i] * k;
            }
            else
            {
                double budget = W - fSum;
                // The floating rooms cannot all reach nat, so fixed rooms give up part of their
                // margin (area − nat), each in proportion to its own margin. This fails when the
                // total margin is more than 1 mm short of what is needed.
                if (budget < natSum - 1)
                {   // thiếu chỗ: co các phòng cố định theo phần co được
                    double slack = 0;
                    for (int i = 0; i < m; i++) if (fix[i]) slack += area[i] - nat[i];
                    double need = natSum - budget;
                    if (need > slack + 1) return null;
                    for (int i = 0; i < m; i++) if (fix[i]) size[i] = area[i] - (area[i] - nat[i]) * need / Math.Max(1, slack);
                    budget = W - size.Where((_, k) => fix[k]).Sum();
                }
                // Floating rooms share the budget in proportion to area. Example: budget 9600 with
                // areas 12 and 18 gives 3840 and 5760.
                for (int i = 0; i < m; i++) if (!fix[i]) size[i] = budget * area[i] / flSum;
                // Up to four passes lift any floating room below nat back to nat. The shortfall is
                // taken from the other floating rooms' surplus above nat, in proportion to that
                // surplus, and the split fails if the surplus is too small.
                for (int r = 0; r < 4; r++)
                    for (int i = 0; i < m; i++)
                        if (!fix[i] && size[i] < nat[i])
                        {
                            double need = nat[i] - size[i], slack = 0;
                            for (int k = 0; k < m; k++) if (k != i && !fix[k]) slack += Math.Max(0, size[k] - nat[k]);
                            if (slack < need - 1) return null;
                            for (int k = 0; k < m; k++) if (k != i && !fix[k]) size[k] -= Math.Max(0, size[k] - nat[k]) * need / slack;
                            size[i] = nat[i];
                        }
            }
            // Anything still more than 1 mm under nat after the passes rejects the split.
            for (int i = 0; i < m; i++) if (size[i] < nat[i] - 1) return null;
            // The result has m+1 marks: the outer ones are exactly X0 and X1, and each inner mark
            // is the centre of the wall after room i, rounded to 10 mm. Example: y=100+3840=3940,
            // so b[1]=round((3940+100)/10)*10=4040.
            var b = new double[m + 1];
            b[0] = X0; b[m] = X1;
            double y = X0 + eL;
            for (int i = 0; i + 1 < m; i++)
            {
                y += size[i]; b[i + 1] = Math.Round((y + ti / 2) / 10) * 10; y += ti;
            }
            return b;
        }

        /// <summary>Lùi và chương trình tầng mặc định cho biệt thự.</summary>
        public static void VillaDefaults(PgOpt o, bool program)
        {
            o.House = 1;
            // Side setback is chosen by lot width W: 14000 or more gives 2000, 11000 or more gives
            // 1500, 9500 or more gives 1000, otherwise 0. Party is set only when there is no side
            // setback.
            if (o.Side <= 0) o.Side = o.W >= 14000 ? 2000 : o.W >= 11000 ? 1500 : o.W >= 9500 ? 1000 : 0;
            o.Party = o.Side <= 0;
            if (o.Front < 3000)   // lùi trước mặc định: 3–5m theo chiều sâu lô
                o.Front = Math.Min(5000, Math.Max(3000, Math.Round((o.D - 12000) / 2 / MissTho) * MissTho));
            // Rear is replaced only when it is under LiftShaft and at least 14000 of depth remains
            // behind the front setback.
            if (o.Rear < LiftShaft && o.D - o.Front >= 14000)   // lùi sau mặc định 2m
                o.Rear = VWcrD;
            if (o.Roof == 0) o.Roof = 2;
            if (o.Style == 0) o.Style = 1;
            // Without program only the setbacks and style defaults change. Otherwise Levels is
            // rebuilt from new PgLevel objects, keeping just the level count and whether the last
            // level is Tum.
            if (!program) return;
            bool tum = o.Levels.Count > 0 && o.Levels.Last().Tum;
            int n = Math.Max(1, o.Levels.Count(l => !l.Tum));
            var L = new List<PgLevel>();
            for (int i = 0; i < n; i++)
            {
                var l = new PgLevel();
                if (i == 0)
                {
                    // A single-level house puts 3 beds, 3 WCs and Worship on the ground floor.
                    // With more levels the ground floor keeps 1 bed, 2 WCs and a store.
                    l.Living = true; l.Kitchen = true; l.Beds = n == 1 ? 3 : 1;
                    l.Wcs = n == 1 ? 3 : 2; l.Ensuite = true; l.Store = n > 1; l.Park = 2;
                    if (n == 1) l.Worship = true;
                }
                else if (i == n - 1 && n >= 3)
                {
                    // Reached only with three or more non-Tum levels. The top level gets Worship
                    // and Laundry unless a Tum level will carry them.
                    l.Beds = 1; l.Wcs = 1; l.Ensuite = true; l.Worship = !tum; l.Laundry = !tum;
                    l.Terrace = true; l.Balcony = true;
                }
                else
                {
                    // Middle levels, and the upper level of a two-level house, get as many WCs as
                    // beds. In a two-level house without Tum they also take Worship and Laundry.
                    l.Beds = n == 2 ? 3 : 2; l.Wcs = l.Beds; l.Ensuite = true; l.Family = true; l.Balcony = true;
                    if (n == 2 && !tum) { l.Worship = true; l.Laundry = true; }
                }
                L.Add(l);
            }
            if (tum)
            {
                var tl = new PgLevel();
                tl.Tum = true; tl.Worship = true; tl.Laundry = true; tl.Terrace = true;
                L.Add(tl);
            }
            o.Levels = L;
        }

        private static List<PgPlan> GenerateVilla(PgOpt o0)
        {
            var result = new List<PgPlan>();
            // Working on a clone keeps the Flight written back below from changing the caller's
            // options.
            var o = o0.Clone();
            int nf = o.Levels.Count;
            double side = Math.Max(0d, o.Side);
            double xL = side, xR = o.W - side;
            if (xR - xL > VillaMaxW)
            {   // phần xây rộng quá: thu đều hai bên
                // Half the excess, rounded down to 50, comes off each side. Example: 1730 too wide
                // gives floor(17.3)*50=850 per side.
                double k0 = Math.Floor((xR - xL - VillaMaxW) / 100d) * 50d;
                xL += k0; xR -= k0;
            }
            double yF = o.Front;                     // sân trước
            double yR = o.D - o.Rear;                // sân sau
            if (yR - yF > VillaMaxD) yR = yF + VillaMaxD;
            if (nf == 0 || xR - xL < VillaMinW - 1 || yR - yF < VillaMinD - 1)
            {
                LastWhy = $"Biệt thự cần phần xây rộng ≥ {7:0.#} m (mặt tiền trừ lùi hai bên = {(xR - xL) / 1000:0.0#} m) và sâu ≥ {9:0.#} m (sâu lô trừ lùi trước / sau = {(yR - yF) / 1000:0.0#} m).";
                return result;
            }
            // A lift is only considered with a stair, and a stair only with more than one level.
            bool stair = o.Stair && nf > 1;
            bool lift = o.Lift && stair;
            double flight = o.Flight > 0 ? o.Flight : (xR - xL >= 11000 ? 1200 : 1100);
            o.Flight = flight;
            // Stair length is the longer run for the ground and typical storey heights, rounded up
            // to 50. Stair width is two flights plus 100, or a fixed 1400 when there is no stair.
            double ls = stair ? Math.Ceiling(Math.Max(StairLen(o.H1, flight, false), StairLen(o.Hn, flight, false)) / 50d) * 50d : 0;
            double sw = stair ? (2d * flight + 100) : 1400;
            var boxes = new List<double[]>();                    // {x0, x1, y sau}
            // The target area is the largest level need in m². The stair footprint (mm × mm / 1e6)
            // is added when there is a stair, plus 3 when there is a lift.
            double need = o.Levels.Select((L, i) => VNeed(L, i == 0)).Max()
                        + (stair ? (ls + o.To) * (sw + o.Ti) / 1e6 : 0) + (lift ? 3 : 0);
            // Target depth is sqrt(1.25 × need) metres, rounded to MissTho and clamped between
            // VillaMinD and the depth available. Target width divides need by that depth less 600.
            double wan = Math.Max(VillaMinD, Math.Min(yR - yF, Math.Round(Math.Sqrt(need * 1.25) * 1000 / MissTho) * MissTho));
            double wae = Math.Max(VillaMinW, Math.Min(xR - xL, Math.Round(need * 1e6 / (wan - 600d) / MissTho) * MissTho));
            double xc = Math.Round((xL + xR) / 2 / 50) * 50;         // tâm phần xây
            // Candidate boxes combine three widths with four depths, each capped to the buildable
            // area. A full-width box keeps xL..xR, while narrower boxes are centred on xc. A box
            // is skipped when its back edge is within 300 of an earlier box it overlaps in x.
            foreach (double w in new[] { xR - xL, wae, wae + LiftShaft }.Select(x => Math.Min(x, xR - xL)).Distinct())
            {
                double wa = w;
                foreach (double ww in new[] { yR - yF, wan, wan + LiftShaft, wan + 3000 }.Select(x => Math.Min(x, yR - yF)).Distinct())
                {
                    double wc = ww;
                    double[] pick = Math.Abs(wa - (xR - xL)) < 1 ? new[] { xL, xR, yF + wc } : new[] { xc - wa / 2, xc + wa / 2, yF + wc };
                    if (boxes.Any(d => Math.Abs(d[2] - pick[2]) < 300 && pick[0] < d[1] && pick[1] > d[0])) continue;
                    boxes.Add(pick);
                }
            }
            var cfgs = new List<VGrid>();
            foreach (var c in boxes)
            {
                double xL2 = c[0], xR2 = c[1], yR2 = c[2];
                double w = xR2 - xL2;
                // The front projection band is 1500 deep when the box is at least 13000 deep,
                // otherwise 1200.
                double p = yR2 - yF >= 13000 ? 1500 : 1200;
                double yM = yF + p;
                var was = new List<double>();
                foreach (double f in new[] { 0.42, 0.5 })
                {
                    // Front-room widths of 42% and 50% of w are rounded to 50 and clamped to 3800
                    // and min(6200, w−3300). Example: w=9000 gives 3800 and 4500; a value within
                    // 200 of one already kept is dropped.
                    double wa = Math.Max(3800, Math.Min(Math.Min(6200, w - 3300), Math.Round(w * f / 50) * 50));
                    if (wa < 3799 || w - wa < 3299) continue;
                    if (was.Any(e => Math.Abs(e - wa) < 200)) continue;
                    was.Add(wa);
                }
                // dSo is the depth left for the front rooms once walls, a 3300 rear band and the
                // stair band are subtracted.
                double dSo = yR2 - o.To - o.Ti / 2 - 3300 - sw - o.Ti - o.Ti / 2 - yM - o.To;
                var dfs = new List<double>();
                // Front-room depths step by 300 from 3600 up to min(dSo, 6900). If none fit, a
                // single depth of dSo floored to 50 is used when dSo is at least 3000.
                for (double d = 3600; d <= Math.Min(dSo, 6900) + 1; d += 300) dfs.Add(d);
                if (dfs.Count == 0 && dSo >= 3000) dfs.Add(Math.Floor(dSo / 50) * 50);
                foreach (double wa in was)
                    foreach (bool left in new[] { true, false })
                        foreach (double dso in dfs)
                        {
                            var g = new VGrid
                            { xL = xL2, xR = xR2, xa = xL2 + wa, yF = yF, yM = yM, yR = yR2, P = p, F = flight, Ls = ls, Sw = sw, StairLeft = left, Stair = stair, Lift = lift, DfNet = dso };
                            // y1 is the rounded centre of the wall behind the front rooms, and y2
                            // is the back of the stair band. Grids leaving under 3000 of rear room
                            // depth are dropped.
                            g.y1 = Math.Round((yM + o.To + dso + o.Ti / 2) / 10) * 10;
                            g.y2 = g.y1 + sw + o.Ti;
                            if (yR2 - g.y2 - o.Ti / 2 - o.To < 2999) continue;
                            // Key encodes box size, front width, stair side and front depth in 100
                            // mm units, so grids that round alike share a Key.
                            g.Key = "V" + Math.Round(w / 100) + "x" + Math.Round((yR2 - yF) / 100) + "-" + Math.Round(wa / 100) + (left ? "L" : "R") + Math.Round(dso / 100);
                            cfgs.Add(g);
                        }
            }
            if (cfgs.Count == 0)
            { LastWhy = $"Phần xây {((xR - xL) / 1000):0.0#} x {((yR - yF) / 1000):0.0#} m chưa đủ cho biệt thự (khối nhô + phòng trước + thang + phòng sau): tăng chiều sâu hoặc giảm lùi trước / sau."; return result; }
            var porch = new string[nf];
            // Level 0 is HIEN. A level is BAL only if it has a Balcony, is not Tum, and the level
            // below is HIEN or BAL; once one level breaks the chain, every level above is THONG.
            for (int i = 0; i < nf; i++)
                porch[i] = i == 0 ? "HIEN" : (o.Levels[i].Balcony && !o.Levels[i].Tum && (porch[i - 1] == "HIEN" || porch[i - 1] == "BAL")) ? "BAL" : "THONG";
            var got = new PgPlan[cfgs.Count];
            // Each grid writes only its own slot in got, so the grids can run in parallel. A null
            // slot means some level could not be placed.
            Action<int> one = ci =>
            {
                var g = cfgs[ci];
                var plan = new PgPlan { W = o.W, D = o.D };
                for (int i = 0; i < nf; i++)
                {
                    var pl = VFloor(o, g, i, porch);
                    if (pl == null) { plan = null; break; }   // một tầng không xếp được thì bỏ cả cấu hình
                    plan.Floors.Add(pl);
                    plan.Score += pl.Score;
                }
                got[ci] = plan;
            };
            // VFloor appends to Debug, so grids run one at a time whenever tracing is on.
            if (Debug == null && cfgs.Count > 1) System.Threading.Tasks.Parallel.For(0, cfgs.Count, one);
            else for (int ci = 0; ci < cfgs.Count; ci++) one(ci);
            var all = new List<PgPlan>();
            // Among successful grids, the lowest-Score plan is kept per Key, and the survivors are
            // ordered by ascending Score.
            var order = Enumerable.Range(0, cfgs.Count).Where(i => got[i] != null).GroupBy(i => cfgs[i].Key).Select(g => g.OrderBy(i => got[i].Score).First()).OrderBy(i => got[i].Score).ToList();
            foreach (int ci in order)
            {
                var g = cfgs[ci];
                // The mirror is taken before VFinish runs on the unmirrored plan. Each grid then
                // yields two plans keyed T (as built) and P (mirrored).
                var mir = VMirror(got[ci], o);
                foreach (bool pm in new[] { false, true })
                {
                    var src = pm ? mir : got[ci];
                    src.Key = g.Key + (pm ? "P" : "T");
                    VFinish(src, o, g, pm);
                    all.Add(src);
                }
            }
            if (all.Count <= 0)
            { LastWhy = $"Không xếp được chương trình trên phần xây {((xR - xL) / 1000):0.0#} x {((yR - yF) / 1000):0.0#} m — bớt phòng / tăng diện tích."; }
            else
                LastWhy = null;
            // At least two plans are returned when that many exist, even when o.Max is smaller.
            return all.OrderBy(p => p.Score).Take(Math.Max(2, o.Max)).ToList();
        }

        /// <summary>Diện tích cần (m²) của một tầng theo chương trình.</summary>
        private static double VNeed(PgLevel L, bool bottom)
        {
            // Each room code adds a fixed m² figure, and codes not listed add nothing.
            double a = 0;
            foreach (string r in VRooms(L, bottom))
                switch (r)
                {
                    case "KHACH": a += 30; break; case "ANBEP": a += 24; break; case "AN": a += 13; break; case "BEP": a += 10; break;
                    case "PN": a += 16; break; case "PNE": a += 21; break; case "THO": a += 13; break; case "SHC": a += 16; break;
                    case "WC": a += 4.5; break; case "GIAT": a += 4; break; case "KHO": a += 3.5; break;
                }
            // The room sum gets 12% extra, plus 8 on the ground floor or 6 above, plus 6. Example:
            // ground floor KHACH, ANBEP, PNE and WC sums to 79.5, giving 79.5×1.12+8+6 = 103.04.
            return a * 1.12 + (bottom ? 8 : 6) + 6;
        }

        /// <summary>Các phòng của một tầng theo chương trình.</summary>
        private static List<string> VRooms(PgLevel L, bool bottom)
        {
            var a = new List<string>();
            if (L.Living) a.Add("KHACH");
            if (L.Kitchen)
            {
                if (L.KitchenSep) { a.Add("AN"); a.Add("BEP"); }
                else a.Add("ANBEP");
            }
            // The first EnsOf(L) bedrooms become PNE. Only WCs beyond that count are listed
            // separately, and never a negative number.
            int ens = EnsOf(L);
            for (int i = 0; i < L.Beds; i++) a.Add(i < ens ? "PNE" : "PN");
            if (L.Worship) a.Add("THO");
            if (L.Family && !L.Living) a.Add("SHC");
            for (int i = 0; i < Math.Max(0, L.Wcs - ens); i++) a.Add("WC");
            if (L.Laundry) a.Add("GIAT");
            if (L.Store) a.Add("KHO");
            return a;
        }

        private static PgFloor VFloor(PgOpt o, VGrid g, int i, string[] porch)
        {
            var L = o.Levels[i];
            int nf = o.Levels.Count;
            bool bottom = (i == 0), top = (i == nf - 1);
            // ThoOther is true only when this level and at least one other level both have
            // Worship; VFloor uses it to decide whether THO may be dropped.
            var fs = new FloorSpec
            {
                Level = i + 1, Bottom = bottom, Top = top, Prog = L, Tpl = "V",
                Title = L.Tum ? "MẶT BẰNG TUM" : "MẶT BẰNG TẦNG " + (i + 1),
                Height = bottom ? o.H1 : o.Hn,
                ThoOther = L.Worship && o.Levels.Where((x, k) => k != i).Any(x => x.Worship)
            };
            var rooms = VRooms(L, bottom);
            var arrs = VArrange(o, g, L, rooms, bottom);
            PgFloor best = null;
            double bestN = double.MaxValue;
            var cut = new List<string>();
            double nudge = 0;
            // There are at most eight passes. Each pass builds every arrangement and keeps the
            // valid plan with the lowest Score; if none is valid, one room is removed and the
            // arrangements are regenerated.
            while (nudge++ < 8)   // không xếp được thì bớt phòng rồi thử lại
            {
                foreach (var a in arrs)
                {
                    var pl = VBuild(o, g, i, porch, a, fs);
                    string inv = pl == null ? "dựng hỏng" : Invalid(pl, o);
                    if (Debug != null && Debug.Count < 200000)
                        Debug.Add(g.Key + " T" + (i + 1) + " A=" + a.A + " B=" + string.Join("|", a.B.ToArray()) + " M=" + a.Mid + " R=" + string.Join("|", a.R.ToArray()) + " → " + (inv ?? pl.Score.ToString("0.0") + " " + string.Join("; ", pl.Notes.ToArray())));
                    if (pl != null && inv == null && pl.Score < bestN) { bestN = pl.Score; best = pl; }
                }
                if (Debug != null) Debug.Add(g.Key + " T" + (i + 1) + ": " + arrs.Count + " cách, bớt [" + string.Join(",", cut.ToArray()) + "]");
                if (best != null) break;
                // Rooms are dropped in list order, and the ground-floor list has no WC. THO is
                // dropped only if another level has worship or more than two rooms remain.
                string k = (bottom ? new[] { "KHO", "GIAT", "SHC", "THO", "PN", "PNE", "BEP" }
                                   : new[] { "KHO", "GIAT", "WC", "SHC", "THO", "PN", "PNE", "BEP" })
                    .FirstOrDefault(x => rooms.Contains(x) && (x != "THO" || fs.ThoOther || rooms.Count > 2));
                if (k == null && bottom && rooms.Count(x => x == "WC") > 1) k = "WC";   // trệt giữ ít nhất một WC
                if (k == null) break;
                rooms.Remove(k);
                cut.Add(VnName(VKind(k)));
                arrs = VArrange(o, g, L, rooms, bottom);
            }
            // When rooms had to be dropped, the note naming them is placed first in the plan's
            // notes.
            if (best != null && cut.Count > 0)
                best.Notes.Insert(0, "Phần xây không đủ cho chương trình tầng — đã bớt " + string.Join(", ", cut.ToArray()));
            return best;   // null = không xếp được tầng này
        }

        /// <summary>Các cách xếp phòng của một tầng: phòng trước A, dãy B, phòng giữa Mid, dãy sau R và phòng nối Hall.</summary>
        static List<VArr> VArrange(PgOpt o, VGrid g, PgLevel L, List<string> rooms, bool bottom)
        {
            var res = new List<VArr>();
            var aCand = new List<string>();
            // KHACH always takes the front position when present. Otherwise up to three of PNE,
            // PN, THO and SHC are tried, falling back to the first non-service room or STHUONG.
            if (rooms.Contains("KHACH")) aCand.Add("KHACH");
            else
            {
                foreach (string x in new[] { "PNE", "PN", "THO", "SHC" })
                    if (rooms.Contains(x)) aCand.Add(x);
                if (aCand.Count == 0)   // không có phòng ở được thì lấy phòng đầu tiên không phải WC/giặt/kho
                    aCand.Add(rooms.FirstOrDefault(k => k != "WC" && k != "GIAT" && k != "KHO") ?? "STHUONG");
                if (aCand.Count > 3) aCand = aCand.Take(3).ToList();
            }
            // Bề rộng còn lại sau tường, thang bộ và thang máy
            double dav = g.xR - g.xL - 2 * o.To - (g.Stair ? g.Ls : 0) - (g.Lift ? LiftShaft + 2 * o.Ti : 0);
            foreach (var A in aCand)
                foreach (var M in ((rooms.Contains("SHC") && A != "SHC" && dav >= 4900) ? new[] { "SHC", "HALL" } : new[] { "HALL" }))
                {
                    var rem = new List<string>(rooms);
                    if (A != "STHUONG") rem.Remove(A);
                    if (M == "SHC") rem.Remove("SHC");
                    var cand = new List<List<string>>();
                    // Rooms eligible for the B row exclude service rooms, BEP and, on the ground
                    // floor, the dining rooms.
                    var mids = rem.Where(k => k != "WC" && k != "GIAT" && k != "KHO" && k != "BEP" && !(bottom && (k == "ANBEP" || k == "AN"))).Distinct().ToList();
                    // With KHACH in front on the ground floor, the B row is HALL or KHACH2 alone,
                    // or HALL paired with one room in either order. Elsewhere it is empty, one
                    // room, or two rooms; the same room twice needs two copies in rem.
                    if (bottom && A == "KHACH")
                    {
                        cand.Add(new List<string> { "HALL" });
                        cand.Add(new List<string> { "KHACH2" });
                        foreach (string m in mids) { cand.Add(new List<string> { "HALL", m }); cand.Add(new List<string> { m, "HALL" }); }
                    }
                    else
                    {
                        cand.Add(new List<string>());
                        foreach (string x in mids)
                        {
                            cand.Add(new List<string> { x });
                            foreach (string y in mids)
                            { if (x == y && rem.Count(k => k == x) < 2) continue; cand.Add(new List<string> { x, y }); }
                        }
                    }
                    foreach (var lst in cand)
                    {
                        var B = lst;
                        var left = new List<string>(rem);
                        bool ok = true;
                        foreach (string s in B)
                            if (s != "HALL" && s != "KHACH2" && !left.Remove(s)) ok = false;
                        if (!ok) continue;
                        if (B.Count == 0 && !bottom) B = new List<string> { "STHUONG" };
                        var midOpts = new List<string> { null };
                        // A service room is placed in the mid slot only when there is no lift.
                        if (!g.Lift)
                            foreach (string s in new[] { "WC", "GIAT", "KHO" })
                                if (left.Contains(s)) midOpts.Add(s);
                        foreach (string mid in midOpts)
                        {
                            var rest = new List<string>(left);
                            if (mid != null) rest.Remove(mid);
                            // More than five rear rooms is skipped. A ground floor with no rear
                            // rooms is skipped, while an upper floor uses STHUONG alone.
                            if (rest.Count > 5) continue;
                            var sets = new List<List<string>>();
                            if (rest.Count == 0)
                            {
                                if (bottom) continue;
                                sets.Add(new List<string> { "STHUONG" });
                            }
                            else
                            {
                                sets.Add(rest);
                                if (!bottom && rest.Count <= 2) sets.Add(rest.Concat(new[] { "STHUONG" }).ToList());
                            }
                            // Every rear order (capped at 150), with and without a corridor, is
                            // paired with every corridor variant of B. Only arrangements for which
                            // VReach returns true are kept.
                            foreach (var set in sets)
                                foreach (var p in Perms(set).Take(150))
                                    foreach (var R in WithCor(p))
                                        foreach (var Bc in WithCor(B))
                                        {
                                            var a = new VArr { A = A, B = Bc, Mid = mid, R = R, Hall = M };
                                            if (VReach(o, g, a)) res.Add(a);
                                        }
                        }
                    }
                }
            return res;
        }

        private static IEnumerable<List<string>> WithCor(List<string> us)
        {
            // m+2 lists are yielded; an empty input gives [] and [COR].
            int m = us.Count;
            // The list without a corridor, then with the corridor marker COR at each position.
            // Example: [A,B] gives [A,B], [COR,A,B], [A,COR,B] and [A,B,COR].
            for (int i = -2; i < m; i++)
            {
                var a = new List<string>();
                if (i >= 0) for (int j = 0; j <= i && j < m; j++) a.Add(us[j]);
                if (i > -2) a.Add("COR");
                for (int j = Math.Max(0, i + 1); j < m; j++) a.Add(us[j]);
                yield return a;
            }
        }

        /// <summary>
        /// Lists are built lazily, so the caller's Take(150) stops the recursion early. Repeated
        /// entries such as two PN produce repeated permutations.
        /// </summary>
        private static IEnumerable<List<string>> Perms(List<string> xs)
        {
            if (xs.Count <= 1) { yield return new List<string>(xs); yield break; }
            for (int i = 0; i < xs.Count; i++)
            {
                var rest = new List<string>(xs); rest.RemoveAt(i);
                foreach (var p in Perms(rest)) { p.Insert(0, xs[i]); yield return p; }
            }
        }
    }
}
