/*
 * Builds single-level plan variants for a wide lot and holds shared helpers for stacking checks,
 * structural columns and failure messages. GenerateWide loops over layout options. For each
 * option, WideCols splits the room list into one or two side columns plus one public column, and
 * BuildWide lays those columns out as cells across the lot width. Openings, scoring, Number and
 * Columns then run in that order, and Columns must come after Openings because it moves columns
 * out of door and window openings. Columns also copies every upper-floor column down to the floors
 * below, which is the rule CheckStack later tests. Why temporarily swaps the shared Debug list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace TorvoLia
{
    public static partial class PlanGen
    {
        // --- NHÀ RỘNG ---
        private static List<PgPlan> GenerateWide(PgOpt o)
        {
            var plans = new List<PgPlan>();
            // Only a plan with exactly one level is handled here; any other level count returns
            // the empty list.
            if (o.Levels.Count != 1) return plans;
            var L = o.Levels[0];
            double body = o.W - 2 * o.To;          // thân = phần còn lại của khổ ngang sau tường bao

            // Two columns give 5 widths × 2 mirrors × 3 orders × 2 porch options = 60 candidates,
            // and three columns give 30, so at most 90 plans are tried.
            foreach (int ncol in new[] { 2, 3 })                        // phòng một bên, hoặc hai bên giữa
            foreach (double pw in new double[] { 3000, 3300, 3600, 3900, 4200 })   // chiều ngang 1 phòng (mm)
            foreach (bool mirror in ncol == 2 ? new[] { false, true } : new[] { false })   // đẩy sang bên nào của khổ
            foreach (int order in new[] { 0, 1, 2 })                    // vị trí phòng vệ sinh chung: giữa / cuối / đầu dãy
            foreach (bool porch in new[] { true, false })
            {
                // This is the width left for the public column after the side columns and their
                // interior walls. For example, W 12000 and To 200 give body 11600; with two
                // columns, pw 3600 and Ti 100, ppp = 11600 − 3700 = 7900, which is kept only if it
                // lies between 3300 and VillaMinW.
                double ppp = body - (ncol - 1) * (pw + o.Ti);           // bề rộng dãy còn lại cho khu công cộng
                if (ppp < 3300 || ppp > VillaMinW) continue;

                // This is the clear depth for the columns: the lot depth minus the front and rear
                // yards, minus an 1800 + Ti porch strip when there is one, minus the two outer
                // walls. WideCols uses it as the depth budget for each side column.
                double body2 = o.D - o.Front - o.Rear - (porch ? 1800 + o.Ti : 0) - 2 * o.To;
                var cols = WideCols(o, L, ncol, pw, order, body2);
                if (cols == null) continue;
                var notes = new List<string>();
                var f = BuildWide(o, L, cols, mirror, porch, notes);
                // When BuildWide fails, its notes are written to Debug only if Debug exists,
                // tagged with the column count, width and order, and the candidate is skipped.
                if (f == null) { if (Debug != null) Debug.Add($"rong {ncol}/{pw}/{order}: {string.Join("; ", notes)}"); continue; }
                f.Notes.AddRange(notes);
                var fs = new FloorSpec { Level = 1, Bottom = true, Top = true, Height = o.H1, Prog = L };
                fs.Title = f.Title;
                var v = new Variant { Mirror = mirror, Entry = 1, WcAt = "SIDE", LiftAt = "" };
                // The key encodes the options. For example, two columns, mirrored, pw 3600, order
                // 1 and a porch give "R2P3600o1h".
                v.Key = "R" + ncol + (mirror ? "P" : "T") + pw + "o" + order + (porch ? "h" : "");
                Openings(f, o, fs, v);
                // A plan without a porch gets 2 added to its floor score.
                f.Score = ScoreFloor(f, o, fs, v) + (porch ? 0 : 2);
                var p = new PgPlan { W = o.W, D = o.D, Key = v.Key };
                p.Floors.Add(f);
                p.Score = f.Score;
                Number(p, o);
                // There are no core rows here, and wide = true makes Columns add intermediate
                // columns along the two edge rows.
                Columns(p, o, new double[0], true);
                p.Summary = (ncol == 3 ? "Nhà rộng: phòng hai bên dãy giữa" : "Nhà rộng: dãy phòng " + (mirror ? "bên trái" : "bên phải")) + (porch ? ", có hiên" : "");
                plans.Add(p);
            }
            return plans;
        }

        // --- Các cột / dãy — mỗi dãy phòng bên có chiều ngang pw; phòng tràn khỏi dãy bên được chuyển
        //     sang dãy chung, dãy chung lấy phần ngang còn lại.
        //     order: 2 = phòng vệ sinh chung ở đầu dãy (sau phòng đầu tiên),
        //            0 = giữa dãy, 1 = cuối dãy. ---
        private static List<ColB> WideCols(PgOpt o, PgLevel L, int ncol, double pw, int order, double body)
        {
            var cols = new List<ColB>();
            int side = ncol - 1;
            var per = new List<List<string>>();
            for (int i = 0; i < side; i++) per.Add(new List<string>());
            var flat = new List<string>();
            // GARA goes in only when Park is 2 and the front yard is shorter than 5200, the GARA
            // band's minimum depth.
            if (L.Park == 2 && o.Front < 5200) flat.Add("GARA");
            if (L.Worship) flat.Add("THO");
            int ens = EnsOf(L);
            // extra counts the WCs that are not ensuites. EnsOf never returns more than Wcs, so
            // extra stays non-negative when Wcs is.
            int extra = L.Wcs - ens;
            // Each of the first ens PN entries is followed directly by its WCR.
            for (int i = 0; i < L.Beds; i++) { flat.Add("PN"); if (i < ens) flat.Add("WCR"); }
            for (int i = 0; i < extra; i++)
            {
                // The position is recomputed on every insert. Order 1 appends, order 2 puts the WC
                // at index 1, and order 0 puts it at (Count+1)/2. For example, [PN, WCR, PN, PN]
                // with order 0 gets the WC at index 2.
                int ins = order == 1 ? flat.Count : order == 2 ? Math.Min(flat.Count, 1) : Math.Min(flat.Count, (flat.Count + 1) / 2);
                flat.Insert(ins, "WC");
            }
            if (L.Store) flat.Add("KHO");
            if (L.Laundry) flat.Add("GIAT");
            if (side == 1) per[0].AddRange(flat);
            else
            {
                double want = flat.Count / 2.0;
                // The split takes the larger half first and is then pushed past any WCR, so a WCR
                // never starts the second column apart from its PN. For example, five items give
                // cut 3, or 4 if item 3 is WCR.
                int cut = (int)Math.Ceiling(want);
                while (cut < flat.Count && flat[cut] == "WCR") cut++;   // phòng vệ sinh riêng đi liền phòng ngủ của nó
                per[0].AddRange(flat.Take(cut));
                per[1].AddRange(flat.Skip(cut));
            }
            var overflow = new List<string>();
            bool hallThoAlso = false;
            // A column's used depth is the sum over its items of each band's minimum plus one
            // interior wall Ti.
            double Used(List<string> lst) { return lst.Sum(k => SideBand(k, pw, L).Min + o.Ti); }
            for (int g = 0; g < side; g++)
            {
                // If a column is over budget, holds THO and a living room exists, THO leaves the
                // column and the living band later becomes "khachtho".
                if (Used(per[g]) > body && per[g].Contains("THO") && L.Living) { per[g].Remove("THO"); hallThoAlso = true; }
                // Items are popped from the end until the column fits or one item remains. Each
                // popped item is inserted at the front of overflow, so the original order is kept,
                // and a WCR popped while a PN sits before it moves together with that PN.
                while (Used(per[g]) > body && per[g].Count > 1)
                {
                    var last = per[g][per[g].Count - 1]; per[g].RemoveAt(per[g].Count - 1);
                    if (last == "WCR" && per[g].Count > 0 && per[g].Last() == "PN") { per[g].RemoveAt(per[g].Count - 1); overflow.Insert(0, "WCR"); overflow.Insert(0, "PN"); }
                    else overflow.Insert(0, last);
                }
            }
            for (int i = 0; i < side; i++)
            {
                var c = new ColB { Role = "SIDE", W = pw };
                // An empty side column gets a KHO band, so no column reaches layout with zero
                // bands.
                if (per[i].Count == 0) per[i].Add("KHO");
                foreach (string k in per[i]) c.Bands.Add(SideBand(k, pw, L));
                // The last band of every column, side or public, gets Wt 2 before the bands go to
                // Distribute.
                c.Bands.Last().Wt = 2;
                cols.Add(c);
            }
            // W = -1 gives the public column no fixed width; the -1 is passed through Cs into RowX
            // along with the 3300 minimum.
            var pub = new ColB { Role = "PUB", W = -1 };
            if (L.Living) pub.Bands.Add(new Band(hallThoAlso ? "khachtho" : "khach", 3600, 4500, 8000).C("KHACH", -1, 3000));
            if (L.Kitchen) { if (L.KitchenSep) { pub.Bands.Add(new Band("an", 2700, 3300, 4500).C("AN", -1, 2400)); pub.Bands.Add(new Band("bep", 2400, 3000, 4500).C("BEP", -1, 1800)); } else pub.Bands.Add(new Band("anbep", 3000, 4200, VillaMinW).C("ANBEP", -1, 2400)); }
            foreach (string k in overflow) pub.Bands.Add(SideBand(k, pw, L));
            // A public column with no living, kitchen or overflow bands still gets a single HALL
            // band.
            if (pub.Bands.Count == 0) pub.Bands.Add(new Band("sanh", VWcrD, 3000, 20000).C("HALL", -1, 0));
            pub.Bands.Last().Wt = 2;
            // With two columns the public column is first (mirroring later flips the sides); with
            // three it sits between the two side columns.
            if (ncol == 2) cols.Insert(0, pub); else cols.Insert(1, pub);
            return cols; }
        /// <summary>
        /// With Ensuite every bed can have a WCR, up to Wcs. Otherwise one WC is held back as
        /// shared, floored at zero. For example, Beds 3 and Wcs 2 give 2 with Ensuite and 1
        /// without.
        /// </summary>
        private static int EnsOf(PgLevel L) { if (L.NoEns) return 0; return L.Ensuite ? Math.Min(L.Beds, L.Wcs) : Math.Min(L.Beds, Math.Max(0, L.Wcs - 1)); }
        private static Band SideBand(string k, double pw, PgLevel L)
        {
            switch (k)
            {
                case "GARA": return new Band("gara", 5200, 5500, 6500).C("GARA", -1, 2600);
                case "THO": return new Band("tho", 2400, 3000, 4000).C("THO", -1, 2400);
                // The preferred PN depth is max(3300, 12,000,000 / pw). pw 3000 gives 4000, pw
                // 3600 gives about 3333, and pw 3900 or wider falls back to 3300.
                case "PN": return new Band("pn", 3000, Math.Max(3300, 12000000.0 / pw), 5000).C("PN", -1, 2400);
                case "WCR": return new Band("wcr", LiftShaft, 1800, 2400).C("WCR", -1, 1150);
                case "WC": return new Band("wc", LiftShaft, 1800, 2400).C("WC", -1, 1150);
                case "KHO": return new Band("kho", 1200, 1800, 30000).C("KHO", -1, 900);
                case "GIAT": return new Band("giat", LiftShaft, 1800, 3000).C("GIAT", -1, 1200);
                // Any other key gets a generic band named after itself.
                default: return new Band(k, 1000, VWcrD, 30000).C(k, -1, 0);
            }
        }

        // === NHÀ RỘNG ===
        private static PgFloor BuildWide(PgOpt o, PgLevel L, List<ColB> cols, bool mirror, bool porch, List<string> notes)
        {
            var f = new PgFloor { Level = 1, Title = "MẶT BẰNG TẦNG 1", Height = o.H1 };
            // y tracks where the next strip starts: after the front yard, then after the porch.
            // Both are added as Air cells spanning the full width.
            double y = 0;
            if (o.Front > 0) { f.Cells.Add(new PgCell("SAN", 0, 0, o.W, o.Front) { Air = true }); y = o.Front; }
            if (porch) { f.Cells.Add(new PgCell("HIEN", 0, y, o.W, y + 1800 + o.Ti) { Air = true }); y += 1800 + o.Ti; }
            // The columns fill the depth between top, after the yard and porch, and bot, before
            // the rear yard.
            double top = y, bot = o.D - o.Rear;
            if (o.Rear > 0) f.Cells.Add(new PgCell("SANSAU", 0, bot, o.W, o.D) { Air = true });

            // RowX receives each column's width (-1 for the public one) and minimum, and returns
            // the boundary x-coordinates, so column ci spans Xs[ci] to Xs[ci+1].
            var colX = cols.Select(c => new Cs("DAY", c.W, c.Role == "PUB" ? 3300 : 2600)).ToList();
            var Xs = RowX(colX, o.W, o.To, o);
            if (Xs == null) { notes.Add("không đủ rộng cho các dãy"); return null; }
            for (int ci = 0; ci < cols.Count; ci++)
            {
                var c = cols[ci];
                int n = c.Bands.Count;
                var ded = new double[n];
                var OUT = new Band("x", 0, 0, 0) { Out = true };
                // This walks all n + 1 boundaries. At the ends an Out band stands in when a yard
                // or porch lies before, or a rear yard after, and otherwise null is used. Ded
                // splits the boundary's deduction between the band above and the band below.
                for (int i = 0; i <= n; i++)
                {
                    var b1 = i > 0 ? c.Bands[i - 1] : (top > 0 ? OUT : null);
                    var b2 = i < n ? c.Bands[i] : (o.Rear > 0 ? OUT : null);
                    double d1a, d2a; Ded(b1, b2, o, out d1a, out d2a);
                    if (i > 0) ded[i - 1] += d1a;
                    if (i < n) ded[i] += d2a;
                }
                double resid;
                // Distribute splits the depth bot − top across the bands after deductions. A null
                // result means the minimums do not fit, and the note reports the sum of minimums
                // plus deductions against the depth available.
                var hh = Distribute(c.Bands, (bot - top), ded, out resid);
                if (hh == null)
                {
                    double need = 0; for (int i = 0; i < n; i++) need += c.Bands[i].Min + ded[i];
                    notes.Add("dãy " + (c.Role == "PUB" ? "chung" : "phòng") + " cần sâu " + Math.Round(need) + " có " + Math.Round(bot - top));
                    return null;
                }
                // A leftover above 50 mm is reported as surplus when positive or shortfall when
                // negative, but the floor is still built.
                if (Math.Abs(resid) > 50) notes.Add("dãy " + (c.Role == "PUB" ? "chung" : "phòng") + (resid > 0 ? " thừa " : " thiếu ") + Math.Round(Math.Abs(resid)) + " mm");
                double yy = top;
                for (int i = 0; i < n; i++)
                {
                    // Inner band edges are rounded to 50 mm, and the last band is snapped to bot,
                    // so rounding never leaves a gap at the rear.
                    double y2 = i == n - 1 ? bot : Math.Round((yy + hh[i]) / 50) * 50;
                    double x0 = Xs[ci], x1 = Xs[ci + 1];
                    // Mirroring reflects the column's x-span about the lot width, so a side column
                    // on the right moves to the left.
                    if (mirror) { var nx0 = o.W - x1; var nx1 = o.W - x0; x0 = nx0; x1 = nx1; }
                    f.Cells.Add(new PgCell(c.Bands[i].Cells[0].K, x0, yy, x1, y2));
                    if (c.Bands[i].Id == "khachtho") f.Cells.Last().Name = "Phòng khách + thờ";
                    yy = y2;
                }
            }
            // Walls and Nets run only after every cell of the floor is placed.
            Walls(f, o);
            Nets(f, o);
            return f;
        }

        /// <summary>Kiểm tra cầu thang, thang máy, giếng trời và cột có chồng đúng vị trí giữa các tầng.
        /// Trả về danh sách lỗi để hiển thị.</summary>
        public static List<string> CheckStack(PgPlan p)
        {
            // A plan with fewer than two floors has nothing to compare and returns no errors.
            var er = new List<string>();
            if (p.Floors.Count < 2) return er;
            // Every coordinate comparison in the check allows 1 mm of difference.
            Func<double, double, bool> eq = (a, b) => Math.Abs(a - b) <= 1;
            foreach (string kind in new[] { "THANG", "TM", "GT" })
            {
                // For THANG, each floor containing one contributes the cell returned by StairCell;
                // TM and GT contribute every cell of that kind.
                var seen = kind == "THANG"
                    ? p.Floors.Where(f => f.Find("THANG") != null).Select(f => new KeyValuePair<PgFloor, PgCell>(f, StairCell(f, null))).ToList()
                    : p.Floors.SelectMany(f => f.Cells.Where(c => c.Kind == kind).Select(c => new KeyValuePair<PgFloor, PgCell>(f, c))).ToList();
                if (seen.Count == 0) continue;
                string nm = kind == "THANG" ? "Cầu thang" : kind == "TM" ? "Thang máy" : "Giếng trời";
                // Thang / thang máy phải có ở mọi tầng
                if (kind != "GT" && seen.Select(x => x.Key).Distinct().Count() != p.Floors.Count)
                    er.Add(nm + ": không có ở mọi tầng");
                // The first occurrence is the reference. GT compares X/Y edges, while stairs and
                // lifts compare NX/NY edges; the message always reports NX/NY differences.
                var ref0 = seen[0].Value;
                foreach (var x in seen.Skip(1))
                {
                    var c = x.Value;
                    bool bad = kind == "GT"
                        ? !eq(c.X0, ref0.X0) || !eq(c.X1, ref0.X1) || !eq(c.Y0, ref0.Y0) || !eq(c.Y1, ref0.Y1)
                        : !eq(c.NX0, ref0.NX0) || !eq(c.NX1, ref0.NX1) || !eq(c.NY0, ref0.NY0) || !eq(c.NY1, ref0.NY1);
                    if (bad) er.Add($"{nm} {x.Key.Title.Replace("MẶT BẰNG ", "")} lệch so với {seen[0].Key.Title.Replace("MẶT BẰNG ", "")} ({Math.Round(c.NX0 - ref0.NX0)}, {Math.Round(c.NY0 - ref0.NY0)} / {Math.Round(c.NX1 - ref0.NX1)}, {Math.Round(c.NY1 - ref0.NY1)} mm)");
                }
            }
            // Hình thang chồng tầng: cùng gốc, cùng chiều lên, cùng vế.
            var stairFloors = p.Floors.Where(f => f.Stair != null).ToList();
            // Each stair's origin, direction, first side, flight, tread, turn and across flags,
            // and whether its Kind is 3, must match the first floor that has a stair.
            for (int i = 1; i < stairFloors.Count; i++)
            {
                var a = stairFloors[0].Stair; var b = stairFloors[i].Stair;
                if (!eq(a.X0, b.X0) || !eq(a.X1, b.X1) || !eq(a.Y0, b.Y0) || !eq(a.Y1, b.Y1)
                 || a.Dir != b.Dir || a.FirstSide != b.FirstSide || !eq(a.Flight, b.Flight) || !eq(a.Tread, b.Tread)
                 || a.Kind == 3 != (b.Kind == 3) || a.Turn != b.Turn || a.Across != b.Across)
                    er.Add("Hình thang " + stairFloors[i].Title.Replace("MẶT BẰNG ", "") + " khác tầng 1 (gốc / chiều lên / vế)");
            }
            // Cột tầng trên phải trùng một cột tầng ngay dưới.
            for (int t = 1; t < p.Floors.Count; t++)
            {
                // Each column on floor t needs a column on floor t − 1 with all four edges within
                // 1 mm.
                foreach (var c in p.Floors[t].Cols)
                {
                    bool ok = p.Floors[t - 1].Cols.Any(d =>
                        eq(c.X0, d.X0) && eq(c.X1, d.X1) && eq(c.Y0, d.Y0) && eq(c.Y1, d.Y1));
                    if (!ok) er.Add("Cột " + p.Floors[t].Title.Replace("MẶT BẰNG ", "") + " tại (" + Math.Round(c.X0) + ", " + Math.Round(c.Y0) + ") không có cột đỡ ở tầng dưới");
                }
            }
            return er;
        }

        private static void Columns(PgPlan p, PgOpt o, double[] coreRows, bool wide)
        {
            // The column size is the outer wall thickness, but never less than 200.
            double wcCol = Math.Max(o.To, 200);
            double s = o.Front, r = o.D - o.Rear;
            // The two edge rows are centred half a column inside the front and rear yard lines.
            var rows = new List<double> { s + wcCol / 2, r - wcCol / 2 };             // hai hàng biên
            foreach (double ry in coreRows)                                            // hàng cột đuôi cầu thang + lưng WC
                if (ry > s + wcCol && ry < r - wcCol) rows.Add(ry);
            rows = rows.Distinct().OrderBy(r0 => r0).ToList();

            var allRows = new List<double>();                                          // chèn hàng giữa hai dãy xa nhau
            for (int i = 0; i < rows.Count; i++)
            {
                allRows.Add(rows[i]);
                if (i + 1 < rows.Count)
                {
                    double gap = rows[i + 1] - rows[i];
                    // Each gap is cut into n equal parts no longer than 4500, and the 1e-6 stops
                    // an exact multiple from adding a part. A gap of 9000 gives n = 2 with one
                    // midpoint row; 9100 gives n = 3.
                    int n = (int)Math.Ceiling(gap / 4500.0 - 1e-6);
                    for (int k = 1; k < n; k++) allRows.Add(Math.Round((rows[i] + gap * k / n) / 50) * 50);
                }
            }
            // Cột: hai cột biên; nhà rộng hoặc khổ ngang > 8 m thì chèn thêm cột giữa ở hai hàng biên.
            var innerX = new List<double> { wcCol / 2, o.W - wcCol / 2 };
            var entryX = new List<double>(innerX);
            // For example, W 12000 with wcCol 200 gives sp 11800 and k = ceil(2.62) = 3, adding
            // columns at 4033 → 4050 and 7967 → 7950.
            if (wide || o.W - wcCol > 8000) { double sp = o.W - wcCol; int k = (int)Math.Ceiling(sp / 4500.0 - 1e-6); for (int i = 1; i < k; i++) entryX.Add(Math.Round((wcCol / 2 + sp * i / k) / 50) * 50); }
            var spots = new List<PgCol>();
            foreach (double ry in allRows)                                              // hàng xếp trước → giữ ưu tiên
                foreach (double cx in (Math.Abs(ry - rows[0]) < 1 || Math.Abs(ry - rows[rows.Count - 1]) < 1) ? entryX : innerX)
                    spots.Add(new PgCol(cx - wcCol / 2, ry - wcCol / 2, cx + wcCol / 2, ry + wcCol / 2));
            // Openings from every floor are collected, so a column is kept clear of an opening on
            // any floor.
            var ops = p.Floors.SelectMany(f => f.Opens).ToList();
            // Ô cửa được nới thêm 50 mm mỗi bên dọc tường khi xét cột đè lên.
            Func<double, double, double, double, bool> inOpen = (x0, y0, x1, y1) => ops.Any(q =>
            {
                // An opening's box extends half its width plus 50 along the wall and half the wall
                // thickness plus 1 across it.
                double alongH = q.Width / 2 + 50, acrossH = q.WallT / 2 + 1;
                double ax0 = q.AlongX ? q.X - alongH : q.X - acrossH, ax1 = q.AlongX ? q.X + alongH : q.X + acrossH;
                double ay0 = q.AlongX ? q.Y - acrossH : q.Y - alongH, ay1 = q.AlongX ? q.Y + acrossH : q.Y + alongH;
                return x0 < ax1 && x1 > ax0 && y0 < ay1 && y1 > ay0;
            });

            double rowLo = allRows.Min(), rowHi = allRows.Max();
            // Iterating backwards keeps RemoveAt from shifting spots that are not yet visited.
            for (int si = spots.Count - 1; si >= 0; si--)
            {
                var c = spots[si];
                if (!inOpen(c.X0, c.Y0, c.X1, c.Y1)) continue;
                double ox = (c.X0 + c.X1) / 2, oy = (c.Y0 + c.Y1) / 2;
                bool xOk = Math.Abs(ox - wcCol / 2) < 1 || Math.Abs(ox - (o.W - wcCol / 2)) < 1;
                bool yOk = Math.Abs(oy - rowLo) < 1 || Math.Abs(oy - rowHi) < 1;
                // A corner column, on a side edge and on the outermost row, stays even if it
                // overlaps an opening.
                if (xOk && yOk) continue;
                // A middle column on an edge row slides along x; every other overlapping column
                // slides along y.
                bool along = yOk && !xOk;       // cột giữa hàng biên: dịch ngang theo hàng để khỏi đè ô cửa

                bool done = false;
                // Offsets of +50, −50, +100, … up to ±1500 mm are tried, and the first clear
                // position within the lot width wins. If none is clear, the column is dropped.
                for (int k = 1; k <= 30 && !done; k++)
                    foreach (int d in new[] { +1, -1 })
                    {
                        double dx = along ? d * k * 50 : 0, dy = along ? 0 : d * k * 50;
                        if (inOpen(c.X0 + dx, c.Y0 + dy, c.X1 + dx, c.Y1 + dy)) continue;
                        if (c.X0 + dx < 0 || c.X1 + dx > o.W) continue;
                        spots[si] = new PgCol(c.X0 + dx, c.Y0 + dy, c.X1 + dx, c.Y1 + dy);
                        done = true; break;
                    }
                if (!done) spots.RemoveAt(si);
            }

            // Từng tầng chỉ lấy cột nằm trong phạm vi các gian có trên mặt bằng tầng đó.
            foreach (var f in p.Floors)
            {
                // A floor's extent comes from its cells, excluding void and yard kinds, and PHOI
                // when the title contains TUM. A floor with no such cells gets no columns.
                bool tum = f.Title.Contains("TUM");
                var gian = f.Cells.Where(c => c.Kind != "THONG" && c.Kind != "SAN" && c.Kind != "SANSAU" && c.Kind != "STHUONG" && !(tum && c.Kind == "PHOI")).ToList();
                if (gian.Count == 0) continue;
                double lo = gian.Min(c => c.Y0), hi = gian.Max(c => c.Y1);
                foreach (var c in spots)
                    if (c.Y0 >= lo - 1 && c.Y1 <= hi + 1) f.Cols.Add(new PgCol(c.X0, c.Y0, c.X1, c.Y1));
            }
            // Mọi cột tầng trên phải có cột đỡ ở tầng dưới — bổ sung xuống các tầng dưới.
            for (int i = p.Floors.Count - 2; i >= 0; i--)
                foreach (var c in p.Floors[i + 1].Cols)
                    if (!p.Floors[i].Cols.Any(d => Math.Abs(d.X0 - c.X0) < 1 && Math.Abs(d.Y0 - c.Y0) < 1))
                        p.Floors[i].Cols.Add(new PgCol(c.X0, c.Y0, c.X1, c.Y1));
        }

        private static string Why(PgOpt o)
        {
            // Debug is replaced with a fresh list and restored in finally, including on the early
            // returns.
            var keep = Debug; Debug = new List<string>();
            try
            {
                double body = o.W - 2 * o.To;
                var sb = new System.Text.StringBuilder();
                // A lot narrower than 3000 returns this message before any other check.
                if (o.W < 3000) return "Lô quá hẹp (< 3 m).";
                bool stairWide = o.Stair && o.Levels.Count > 1;
                double fl = o.Flight > 0 ? o.Flight : ArriveI;
                // A straight stair needs a clear width of at least the flight plus 900, using
                // ArriveI when Flight is not set.
                if (stairWide && body < fl + 900) return "Lô quá hẹp cho thang thẳng + hành lang (cần lọt lòng ≥ " + (fl + 900) + " mm; thử tường bao mỏng hơn).";
                for (int i = 0; i < o.Levels.Count; i++)
                {
                    var L = o.Levels[i];
                    // The needed depth is a rough per-level sum. For example, with a 3000 front
                    // yard, a living room without parking, a kitchen and two beds: 3000 + 3300 +
                    // 2400 + 6000 + 600 = 15300.
                    double need = i == 0 && o.Front > 0 ? o.Front : 0;
                    if (L.Living) need += 3300 + (L.Park == 2 && o.Front < 5200 ? 5200 : 0);
                    if (L.Kitchen) need += 2400;
                    if (!L.Living && L.Balcony && !L.Tum) need += 1200;
                    if (L.Worship && !L.Living) need += 2400;
                    need += L.Beds * 3000;
                    if (stairWide) need += 2900 + (L.Living ? 0 : 900);
                    need += 600;
                    if (need > o.D + 1) sb.Append("Tầng " + (i + 1) + ": cần sâu khoảng " + (need / 1000.0).ToString("0.0") + " m, lô " + (o.D / 1000.0).ToString("0.0") + " m. ");
                }
                // If no level exceeds the lot depth, a general hint is given instead; otherwise
                // the per-level messages are followed by advice, with extra items when the lot is
                // under 10 m deep.
                if (sb.Length == 0) sb.Append("Không xếp được với các mục đã chọn — bớt phòng / bỏ ban công / bỏ giếng trời, hoặc tăng chiều sâu lô.");
                else sb.Append("Bớt phòng ngủ / phòng thờ / ban công ở tầng đó"
                    + (o.D < 10000 ? ", đưa bếp lên tầng 2, bỏ để xe trong nhà, giảm cao tầng 1 (3,3 m)" : "")
                    + ", hoặc dùng lô sâu hơn.");
                return sb.ToString();
            }
            finally { Debug = keep; }
        }
    }
}
