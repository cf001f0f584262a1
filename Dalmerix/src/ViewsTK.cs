/*
 * Builds two drawings of reinforcing-steel quantity tables, with every size scaled by S and rows
 * growing downward from y = 0 into negative y. SteelTable lists each bar of every group that has
 * bars in a nine-column table. While doing so it adds each bar's weight into diameter bands and a
 * grand total, then draws a second table to its right from M.ByDia. Summary first flattens the
 * parts into a list of levelled rows holding per-diameter weight totals. It then picks how many
 * side-by-side blocks to split those rows into and draws each block with its own header. Its notes
 * go to GhiChuChung when that is on, otherwise below the lowest block.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    public static class ViewsTK
    {
        /// <summary>
        /// Cell formatters; F2 always gives two decimals using the Calc.IC format provider.
        /// </summary>
        static string I(double v) { return Calc.I(v); }
        static string F2(double v) { return v.ToString("0.00", Calc.IC); }

        // ---- Bảng thống kê chi tiết cốt thép + bảng tổng hợp theo đường kính ----
        public static Dwg SteelTable(QModel M, string title)
        {
            // Every width, height and offset below is in table units multiplied by S.
            double S = Ctx.G("sDet");
            var dw = new Dwg(S);
            // cột: Cấu kiện | Số hiệu | Quy cách | Ø | Chiều dài | SL/1 CK | SL CK | Tổng dài (m) | Khối lượng (kg)
            double[] wd = new double[] { 16, 12, 48, 11, 18, 17, 15, 18, 20 }.Select(v => v * S).ToArray();
            // xs holds cumulative column edges, so column c spans xs[c] to xs[c+1]; with widths
            // 16, 12, 48 the first edges are 0, 16S, 28S, 76S, and Tot is 175S.
            var xs = new List<double>(); xs.Add(0);
            foreach (var w in wd) xs.Add(xs[xs.Count - 1] + w);
            double Tot = xs[xs.Count - 1];
            // Header row, bar row and summary row heights.
            double rh = 14 * S, rh2 = 11 * S, rh3 = 8 * S;
            double y = 0;
            dw.Title(Tot / 2, y + 12 * S, title, "(THỐNG KÊ CHO TOÀN BỘ CẤU KIỆN)");
            // --- tiêu đề bảng ---
            string[] hd = { "CẤU\nKIỆN", "SỐ\nHIỆU", "QUY CÁCH", "Ø\n(mm)", "CHIỀU DÀI\n(mm)", "S.LƯỢNG/\n1 C.K.", "S.LƯỢNG\nC.K.", "TỔNG\nCHIỀU DÀI\n(m)", "KHỐI LƯỢNG\n(kg)" };
            for (int c = 0; c < hd.Length; c++)
            {
                var ln = hd[c].Split('\n');
                // Multi-line headers are centred on the row: with n lines the first sits
                // (n-1)*1.5S above the centre and each next one 3S lower, e.g. three lines at +3S,
                // 0 and -3S.
                for (int k = 0; k < ln.Length; k++)
                    dw.T((xs[c] + xs[c + 1]) / 2, y - rh / 2 + (ln.Length - 1) * 1.5 * S - k * 3 * S, ln[k], 2.2, 'c', 'm');
            }
            // y0 keeps the table top so the outer verticals drawn at the end span the whole table.
            double y0 = y;
            y -= rh;
            dw.L(0, y0, Tot, y0); dw.L(0, y, Tot, y);
            // --- các dòng thép, gom theo cấu kiện ---
            double tot = 0, t10 = 0, t18 = 0, tMore = 0;
            // Groups without bars are skipped, so they get no label cell.
            foreach (var g in M.Gs.Where(g => g.R.Bars.Count > 0))
            {
                // gy is the top of this group's rows, used for centring its label and for its
                // column dividers.
                double gy = y;
                foreach (var b in g.R.Bars)
                {
                    // Weight for all elements of the group; each bar goes into exactly one band (D
                    // ≤ 10, 10 < D ≤ 18, D > 18) and into tot, so the bands add up to tot.
                    double tt = b.KgPer * g.N;
                    tot += tt;
                    if (b.D <= 10) t10 += tt;
                    else if (b.D <= 18) t18 += tt;
                    else tMore += tt;
                    double cy = y - rh2 / 2;
                    // cells[0] and cells[2] stay null: column 0 gets the group label and column 2
                    // gets a sketch, which is why the loop starts at 1.
                    var cells = new string[9];
                    cells[1] = b.Mk;
                    cells[3] = b.D.ToString();
                    cells[4] = I(b.Len);
                    cells[5] = b.N.ToString();
                    cells[6] = g.N.ToString();
                    // Total length in metres from millimetres, e.g. 2500 mm × 4 bars × 3 elements
                    // / 1000 = 30.0; the cast makes the arithmetic floating-point.
                    cells[7] = ((double)b.Len * b.N * g.N / 1000.0).ToString("0.0", Calc.IC);
                    cells[8] = tt.ToString("0.0", Calc.IC);
                    for (int c = 1; c < cells.Length; c++)
                    {
                        // The sketch gets column 2's width less a 7S margin on each side; columns
                        // 7 and 8 are right-aligned 2S inside their right edge, the others
                        // centred.
                        if (c == 2) Views.Sketch(dw, b, xs[2] + 7 * S, cy, xs[3] - xs[2] - 14 * S, 1.8);
                        else dw.T(c >= 7 ? xs[c + 1] - 2 * S : (xs[c] + xs[c + 1]) / 2, cy, cells[c], 2.5, c >= 7 ? 'r' : 'c', 'm');
                    }
                    y -= rh2;
                    // The divider starts at xs[1], leaving column 0 open so the group label spans
                    // all its bar rows.
                    dw.L(xs[1], y, Tot, y);
                }
                // nhãn cấu kiện + số lượng viết dọc trong cột đầu
                double my = (gy + y) / 2, mx = (xs[0] + xs[1]) / 2;
                // Label and count are rotated 90 and placed 2.2S either side of the column centre;
                // the count is padded to two digits, e.g. 5 gives "SL:05".
                dw.T(mx - 2.2 * S, my, g.Label, 2.5, 'c', 'm', 90);
                dw.T(mx + 2.2 * S, my, "SL:" + g.N.ToString("00"), 2.5, 'c', 'm', 90);
                dw.L(0, y, Tot, y);
                // Interior column lines are drawn per group, from gy to the group's last row.
                for (int j = 1; j < xs.Count - 1; j++) dw.L(xs[j], gy, xs[j], y);
            }
            // --- các dòng tổng khối lượng ---
            var sums = new List<Tuple<string, double>>();
            // Bands with zero weight get no row; the grand total row is always added last, and
            // that position alone makes it bold.
            if (t10 > 0) sums.Add(Tuple.Create("Ø ≤ 10 (" + Ctx.GS("thep1") + ")", t10));
            if (t18 > 0) sums.Add(Tuple.Create("10 < Ø ≤ 18 (" + Ctx.GS("thep2") + ")", t18));
            if (tMore > 0) sums.Add(Tuple.Create("Ø > 18 (" + Ctx.GS("thep2") + ")", tMore));
            sums.Add(Tuple.Create("TỔNG KHỐI LƯỢNG (kg)", tot));
            for (int k = 0; k < sums.Count; k++)
            {
                double sy = y - rh3 / 2;
                bool last = k == sums.Count - 1;
                // Labels end at xs[8], the left edge of the weight column, so they span columns
                // 0–7; only xs[8] is divided here.
                dw.T(xs[8] - 2 * S, sy, sums[k].Item1, 2.5, 'r', 'm', boldN: last);
                dw.T(Tot - 2 * S, sy, sums[k].Item2.ToString("0.0", Calc.IC), 2.5, 'r', 'm', boldN: last);
                dw.L(xs[8], y, xs[8], y - rh3);
                y -= rh3;
                dw.L(0, y, Tot, y);
            }
            // Outer sides run from the table top to the bottom of the total rows; interior header
            // lines cover only the header row, the rest being drawn per group.
            dw.L(0, y0, 0, y); dw.L(Tot, y0, Tot, y);
            for (int j = 1; j < xs.Count - 1; j++) dw.L(xs[j], y0, xs[j], y0 - rh);
            // --- bảng tổng hợp theo ĐƯỜNG KÍNH, đặt bên phải ---
            double cx = Tot + 15 * S;
            double[] xt = new[] { 0, 18, 46, 78 }.Select(v => cx + v * S).ToArray();
            double y1 = 0;
            dw.T((xt[0] + xt[3]) / 2, y1 + 4 * S, "TỔNG HỢP THÉP THEO ĐƯỜNG KÍNH", 3.5, 'c', 'b', boldN: true);
            string[] hd2 = { "Ø (mm)", "TỔNG DÀI (m)", "TRỌNG LƯỢNG (kg)" };
            for (int j = 0; j < 3; j++) dw.T((xt[j] + xt[j + 1]) / 2, y1 - rh / 2, hd2[j], 2.5, 'c', 'm', boldN: true);
            double yt = y1;
            y1 -= rh;
            dw.L(xt[0], yt, xt[3], yt); dw.L(xt[0], y1, xt[3], y1);
            // One row per M.ByDia entry, in the dictionary's enumeration order; the length column
            // is the entry's weight divided by Calc.Kgm for that diameter.
            foreach (var kv in M.ByDia)
            {
                double ry = y1 - rh3 / 2;
                dw.T((xt[0] + xt[1]) / 2, ry, "Ø" + kv.Key, 2.5, 'c', 'm');
                dw.T((xt[1] + xt[2]) / 2, ry, F2(kv.Value / Calc.Kgm(kv.Key)), 2.5, 'c', 'm');
                dw.T((xt[2] + xt[3]) / 2, ry, F2(kv.Value), 2.5, 'c', 'm');
                y1 -= rh3;
                dw.L(xt[0], y1, xt[3], y1);
            }
            dw.T((xt[0] + xt[2]) / 2, y1 - rh3 / 2, "TỔNG CỘNG", 2.5, 'c', 'm', boldN: true);
            // This grand total comes from M.ByDia, not from tot accumulated in the first table.
            double gt = M.ByDia.Values.Sum();
            dw.T((xt[2] + xt[3]) / 2, y1 - rh3 / 2, F2(gt), 2.5, 'c', 'm', boldN: true);
            double yh = y1;
            y1 -= rh3;
            dw.L(xt[0], y1, xt[3], y1);
            dw.L(xt[0], yt, xt[0], y1); dw.L(xt[3], yt, xt[3], y1);
            dw.L(xt[1], yt, xt[1], yh);   // dòng tổng cộng gộp 2 ô đầu
            // Unlike xt[1], xt[2] runs the full height so the total value keeps its own cell.
            dw.L(xt[2], yt, xt[2], y1);
            return dw;
        }

        /// <summary>
        /// Numerals exist only for 1 to 12; any other n, including 0 or 13, is returned as decimal
        /// text.
        /// </summary>
        static string Roman(int n)
        {
            var r = new[] { "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X", "XI", "XII" };
            return n >= 1 && n <= r.Length ? r[n - 1] : n.ToString();
        }

        // ---- Bảng tổng hợp khối lượng cốt thép theo đường kính, nhóm theo phần;
        //       chia thành nhiều khối xếp ngang ----
        public static Dwg Summary(List<Tuple<string, List<QGroup>>> parts, string title, int rpb = 0)
        {
            double S = Ctx.G("sDet");
            var dw = new Dwg(S);
            // A group counts only with N > 0 and at least one bar of positive count and length;
            // diasAll uses the same filters, so every bar summed later has its diameter in diasAll
            // and IndexOf always finds it.
            Func<QGroup, bool> hasSteel = g => g.N > 0 && g.R.Bars.Any(b => b.N > 0 && b.Len > 0);
            var diasAll = parts.SelectMany(p => p.Item2).Where(g => g.N > 0).SelectMany(g => g.R.Bars).Where(b => b.N > 0 && b.Len > 0).Select(b => b.D).Distinct().OrderBy(v => v).ToList();
            int nd = diasAll.Count;
            // dòng dữ liệu phẳng: Level 0=tên phần 1=cấu kiện 2=cộng phần 3=tổng cộng 4=khối lượng tổng hợp
            var flat = new List<Tuple<int, string, string, string, double[]>>();
            // Each weight array has one slot per sorted diameter plus a last slot, index nd, for
            // the row total.
            var tot = new double[nd + 1];
            // jl counts only parts that have steel, so skipped parts use no numeral.
            int jl = 0;
            foreach (var P in parts)
            {
                var gs = P.Item2.Where(hasSteel).ToList();
                if (gs.Count == 0) continue;
                // Row tuples hold level, STT text, name, count text and weights; heading rows
                // carry null weights and are never read as numbers.
                flat.Add(Tuple.Create(0, "", Roman(++jl) + ". " + P.Item1, "", (double[])null));
                var sub = new double[nd + 1]; int ve = 0;
                // Groups sharing It.Id, or It.Name when Id is null, merge into one row that shows
                // the first member's name and the summed N; ve numbers rows from 1 within each
                // part.
                foreach (var glp in gs.GroupBy(g => g.It.Id ?? g.It.Name))
                {
                    var t = new double[nd + 1]; int sl = 0;
                    foreach (var gr in glp)
                    {
                        sl += gr.N;
                        foreach (var b in gr.R.Bars.Where(b => b.N > 0 && b.Len > 0))
                        {
                            double tt = b.KgPer * gr.N;
                            t[diasAll.IndexOf(b.D)] += tt; t[nd] += tt;
                        }
                    }
                    for (int j = 0; j <= nd; j++) sub[j] += t[j];
                    flat.Add(Tuple.Create(1, (++ve).ToString(), glp.First().It.Name, sl.ToString(), t));
                }
                for (int j = 0; j <= nd; j++) tot[j] += sub[j];
                flat.Add(Tuple.Create(2, "", "CỘNG " + P.Item1, "", sub));
            }
            flat.Add(Tuple.Create(3, "", "TỔNG CỘNG (kg)", "", tot));
            double s10 = 0, s18 = 0;
            // Only two bands here, split at Ø 10, unlike the three in SteelTable.
            for (int j = 0; j < nd; j++) { if (diasAll[j] <= 10) s10 += tot[j]; else s18 += tot[j]; }
            if (s10 > 0) flat.Add(Tuple.Create(4, "", "THÉP Ø ≤ 10 (kg)", "", new[] { s10 }));
            if (s18 > 0) flat.Add(Tuple.Create(4, "", "THÉP Ø > 10 (kg)", "", new[] { s18 }));
            // The last row is in tonnes; rendering picks three decimals by finding "tấn" in its
            // label.
            flat.Add(Tuple.Create(4, "", "TỔNG KHỐI LƯỢNG CỐT THÉP (tấn)", "", new[] { tot[nd] / 1000.0 }));
            // --- bố cục cột: STT | cấu kiện | SL | các Ø | tổng ---
            var wds = new List<double> { 8, 25, 9 }; for (int j = 0; j < nd; j++) wds.Add(15); wds.Add(19);
            var xs = new List<double> { 0 }; foreach (var w in wds) xs.Add(xs[xs.Count - 1] + w * S);
            double Tot = xs[xs.Count - 1];
            double gap = 8 * S, rh = 7 * S, rb = 6 * S, hh = rh + rb, rowh = 6 * S;   // khe giữa khối / tiêu đề hàng 1 / tiêu đề hàng 2 / cao tiêu đề / cao dòng
            int n = flat.Count;
            // Số khối xếp ngang (tối đa 6):
            //   - rpb>0 -> số khối theo số dòng/khối cho trước;
            //   - ngược lại chọn số khối để tỉ lệ rộng/cao gần 1,5.
            int K = 1, rpbEff;
            // With a given rows-per-block, K = ceil(n / rpb), e.g. n = 25 and rpb = 10 give 3; the
            // limit of 6 applies only to the search below.
            if (rpb > 0) K = Math.Max(1, (int)Math.Ceiling(n / (double)rpb));
            else
            {
                double best = 1e9;
                for (int kp = 1; kp <= 6; kp++)
                {
                    double wN = kp * Tot + (kp - 1) * gap;                     // rộng ngang
                    double hN = hh + Math.Ceiling(n / (double)kp) * rowh;      // cao dọc (tiêu đề + các dòng)
                    // d is |ln(ratio / 1.5)|, so ratios 3 and 0.75 count as equally far; the 1e-9
                    // margin keeps the smaller kp on ties.
                    double d = Math.Abs(Math.Log(wN / hN / 1.5));
                    if (d < best - 1e-9) { best = d; K = kp; }
                }
            }
            // Rows per block spread evenly, e.g. n = 25 and K = 3 give 9.
            rpbEff = (int)Math.Ceiling(n / (double)K);
            // xếp dòng vào khối
            var blocks = new List<List<int>>(); blocks.Add(new List<int>());
            for (int j = 0; j < n; j++)
            {
                var b = blocks[blocks.Count - 1];
                // A part-name row that would fill the last slot of a non-empty block starts a new
                // block instead; this can make blocks.Count larger than K.
                if (b.Count >= rpbEff || (flat[j].Item1 == 0 && b.Count >= rpbEff - 1 && b.Count > 0)) { b = new List<int>(); blocks.Add(b); } // tên phần không nằm ở dòng cuối khối
                b.Add(j);
            }
            // Width uses the real block count, which may exceed K.
            double blockW = blocks.Count * Tot + (blocks.Count - 1) * gap;
            dw.Title(blockW / 2, 12 * S, title, "(KHỐI LƯỢNG CHO TOÀN BỘ SỐ LƯỢNG CẤU KIỆN)");
            // Values of 0.05 or less print as blank, so diameters absent from a row show empty
            // cells.
            Func<double, string> fv = v => v > 0.05 ? v.ToString("0.0", Calc.IC) : "";
            // Blocks can end at different depths; the notes go 8S below the lowest one.
            double minBy = 0; // đáy thấp nhất của các khối
            for (int bi = 0; bi < blocks.Count; bi++)
            {
                double x0 = bi * (Tot + gap);                                 // các khối cách nhau khe gap
                Func<int, double> X = i => x0 + xs[i];                        // x0 = gốc khối (bên trái) làm tham chiếu; X(i) = x tuyệt đối của vạch cột thứ i
                double by = 0;
                // dòng tiêu đề
                dw.T((X(0) + X(1)) / 2, by - hh / 2, "STT", 2.2, 'c', 'm', boldN: true);
                dw.T((X(1) + X(2)) / 2, by - hh / 2, "CẤU KIỆN", 2.2, 'c', 'm', boldN: true);
                dw.T((X(2) + X(3)) / 2, by - hh / 2, "SL", 2.2, 'c', 'm', boldN: true);
                dw.T((X(3) + X(3 + nd)) / 2, by - rh / 2, "KHỐI LƯỢNG THEO ĐƯỜNG KÍNH (kg)", 2.2, 'c', 'm', boldN: true);
                for (int j = 0; j < nd; j++) dw.T((X(3 + j) + X(4 + j)) / 2, by - rh - rb / 2, "Ø" + diasAll[j], 2.2, 'c', 'm', boldN: true);
                dw.T((X(3 + nd) + X(4 + nd)) / 2, by - hh / 2 + 1.6 * S, "TỔNG", 2.2, 'c', 'm', boldN: true);
                dw.T((X(3 + nd) + X(4 + nd)) / 2, by - hh / 2 - 1.6 * S, "(kg)", 2.2, 'c', 'm', boldN: true);
                dw.L(X(0), by, X(4 + nd), by); dw.L(X(3), by - rh, X(3 + nd), by - rh);
                // Lines between diameter columns (j = 4 to 2+nd) start under the spanning top
                // header row; the rest cover both header rows.
                for (int j = 1; j <= 3 + nd; j++) dw.L(X(j), by - (j > 3 && j < 3 + nd ? rh : 0), X(j), by - hh);
                by -= hh;                                                    // xuống dưới tiêu đề
                dw.L(X(0), by, X(4 + nd), by);
                foreach (var i in blocks[bi])
                {
                    var F = flat[i]; int lv = F.Item1;
                    double cmy = by - rowh / 2, rny = by - rowh;
                    // Part and grand totals are bold; the total column is bold on every row.
                    bool bk = lv >= 2;                                      // dòng cộng / tổng in đậm
                    if (lv == 0)                                           // tên phần
                        dw.T(X(0) + 1.5 * S, cmy, F.Item3, 2.5, 'l', 'm', boldN: true);
                    else if (lv == 4)                                      // khối lượng tổng hợp
                    {
                        dw.T(X(3 + nd) - 2 * S, cmy, F.Item3, 2.5, 'r', 'm', boldN: true);
                        // Summary rows place the label against the total column's left edge and
                        // the single value inside it, with only that one divider.
                        dw.T(X(4 + nd) - 1.5 * S, cmy, F.Item5[0].ToString(F.Item3.Contains("tấn") ? "0.000" : "0.0", Calc.IC), 2.5, 'r', 'm', boldN: true);
                        dw.L(X(3 + nd), by, X(3 + nd), rny);
                    }
                    else
                    {
                        if (lv == 1)                                        // từng cấu kiện
                        {
                            dw.T((X(0) + X(1)) / 2, cmy, F.Item2, 2.5, 'c', 'm');
                            dw.T(X(1) + 1.5 * S, cmy, F.Item3, 2.5, 'l', 'm');
                            dw.T((X(2) + X(3)) / 2, cmy, F.Item4, 2.5, 'c', 'm');
                        }
                        else                                                // cộng phần / tổng cộng
                            dw.T(X(0) + 1.5 * S, cmy, F.Item3, 2.5, 'l', 'm', boldN: true);
                        for (int j = 0; j <= nd; j++) dw.T(X(4 + j) - 1.5 * S, cmy, fv(F.Item5[j]), 2.5, 'r', 'm', boldN: bk || j == nd);
                        // Element rows draw every interior line; part and grand total rows start
                        // at column 3 so STT, name and SL merge for the label; heading rows draw
                        // none and span the full width.
                        for (int j = lv == 1 ? 1 : 3; j <= 3 + nd; j++) dw.L(X(j), by, X(j), rny);
                    }
                    by = rny;
                    dw.L(X(0), by, X(4 + nd), by);           // cạnh dưới từng dòng
                }
                // Outer sides run from the block top at 0 down to its last row.
                dw.L(X(0), 0, X(0), by); dw.L(X(4 + nd), 0, X(4 + nd), by); // cạnh ngoài khép khối
                minBy = Math.Min(minBy, by);
            }
            double fy = minBy - 8 * S; // ghi chú dưới bảng
            string[] foot = {
                "GHI CHÚ:",
                "1. Khối lượng tính theo chiều dài thép trên các bản vẽ chi tiết, cho toàn bộ số lượng cấu kiện (cột SL); chưa kể hao hụt, nối buộc, con kê.",
                "2. Thép Ø ≤ 10: " + Ctx.GS("thep1") + "; thép Ø > 10: " + Ctx.GS("thep2") + "." };
            // When GhiChuChung.On, the notes are handed to GhiChuChung.Add instead of drawn;
            // otherwise each line is drawn 4.4S below the previous one, with only the heading
            // bold.
            if (GhiChuChung.On) GhiChuChung.Add("THỐNG KÊ CỐT THÉP", foot);
            else
                for (int j = 0; j < foot.Length; j++)
                {
                    dw.T(0, fy, foot[j], 2.5, 'l', 'b', boldN: j == 0);
                    fy -= 4.4 * S;
                }
            return dw;
        }
    }
}
