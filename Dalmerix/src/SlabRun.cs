/*
 * Turns a list of slab panels into a text description of continuous slab reinforcement over the
 * whole plan, with no CAD calls. Build drops kieu 2 panels and rotates the rest into one common
 * frame. It snaps their edges onto shared grid lines, drops overlapping panels, and writes header,
 * axis, grid, outline and panel lines into Result.Lines. It then calls Dir once per bar direction,
 * and Dir emits NHOM B, T, M and P lines for bottom bars, top mesh, cap bars and distribution bars
 * under caps, counting each kind in Result. All output coordinates are relative to the smallest
 * grid lines (u0, v0). A Flags object shared by both Dir calls decides which GCHU notes are
 * written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia
{
    // Thép sàn liền mạch theo mặt bằng — thuần xử lý, không đụng CAD.
    // Mỗi dãy ô sàn kê nối nhau cùng chiều thép được gom một lần trên dãy trần:
    //   - thép lớp dưới neo ngập dầm biên, chạy liền qua dầm giữa; ô kề chênh dày
    //     ≤ 20 mm thì vẫn liền, thép kê THEO lớp bảo vệ đáy từng ô;
    //   - lưới lớp trên chạy suốt qua dầm giữa (bẻ móc theo chiều dày tại mép,
    //     cạnh kề ô có thép mũ thì chồng thép mũ);
    //   - thép mũ vắt qua dầm giữa, vươn vào mỗi ô theo nhịp thông thủy của ô đó;
    // Dầm giữa thay Ø / bước / chênh dày > 20 mm thì: thép lớp dưới cắt ở dầm, thép
    // hai bên vươn nửa đoạn nối qua trục dầm; thép lớp trên vươn Ln/4 + neo.
    public static class SlabRun
    {
        /// <summary>
        /// Input panel: X, Y is its world centre, Rot its rotation, L and W its sizes, and P its
        /// named parameters, where t, a and bd serve as thickness, cover and beam width. Build
        /// fills the internal fields: U0..V1 are the snapped edges in the common frame, Sw marks an
        /// odd number of quarter turns (so L lies along V), and Id numbers the panels.
        /// </summary>
        public class Pan
        {
            public string Item;
            public Dictionary<string, double> P;
            public double X, Y, Rot, L, W;
            internal double U0, U1, V0, V1;
            internal bool Sw;
            internal int Id;
            /// <summary>
            /// Edges are snapped onto beam axes, so an edge ± H is a beam face.
            /// </summary>
            internal double H { get { return P["bd"] / 2.0; } }
        }

        /// <summary>
        /// At is compared with rotated-frame coordinates, so axes are used only when that frame is
        /// unrotated.
        /// </summary>
        public class Axis
        {
            public string Name;
            public double At;
        }

        /// <summary>
        /// A panel seen along one bar direction. A0..A1 is its extent along the bars and B0..B1 its
        /// extent across them, both relative to the origin. ItemX is true when the bars run along
        /// the panel's L side. Two tells whether the panel carries a top mesh.
        /// </summary>
        private class Q
        {
            public Pan P;
            public double A0, A1, B0, B1;
            public bool ItemX;
            public bool Two { get { return BodyCalc.TwoLayer(P.P); } }
        }

        /// <summary>
        /// Used and Skipped count kept and dropped panels, and NB, NT, NM and NP count the emitted
        /// NHOM B, T, M and P lines.
        /// </summary>
        public class Result
        {
            public int Used, Skipped, NB, NM, NP, NT;
            public List<string> Lines = new List<string>();
            public string Msg = "";
        }

        /// <summary>
        /// Set by either Dir pass when a case occurs, and read by Notes to choose which GCHU lines
        /// to write.
        /// </summary>
        private sealed class Flags
        {
            public bool CutB, CutT, DtB, DtT, CapT;
        }

        /// <summary>
        /// Runs in consecutive strips S0..S1 that share one key. Run belongs to the first strip and
        /// LastRun to the last one, and these give the two across-edges. NL/NR and NbL/NbR describe
        /// the panel abutting each end of the first run. Dt marks a thickness change inside any
        /// run. Ids counts the distinct panels for the label.
        /// </summary>
        private sealed class Band
        {
            public List<Q> Run, LastRun;
            public int S0, S1;
            public bool NL, NR, Dt;
            public Q NbL, NbR;
            public HashSet<int> Ids = new HashSet<int>();
        }

        // Dầm giữa trên một nẻo; gộp các nẻo thông nhau có cùng ô liền kề.
        private sealed class Seg
        {
            /// <summary>
            /// L ends at the beam line and R starts at it, and either may be null. D and S are the
            /// largest cap diameter and the smallest cap spacing over the sides without top mesh.
            /// Hk is the smallest hook height t − 2a, CxL/CxR are the cap reaches into each side,
            /// Hb/Hp are the largest and smallest half beam widths, and A is the smallest cover.
            /// </summary>
            public Q L, R;
            public double D, S, Hk, CxL, CxR, Hb, Hp, A;
            public string Key;

            public Seg(Q l, Q r)
            {
                L = l;
                R = r;
                var ge = new[] { l, r }.Where(x => x != null).ToList();
                // A Seg is created only when at least one side lacks top mesh, so this list is not
                // empty when Max and Min run over it.
                var two = ge.Where(x => !x.Two).ToList();
                D = two.Max(x => x.P.P["dm"]);
                S = two.Min(x => x.P.P["sm"]);
                Hk = ge.Min(x => x.P.P["t"] - 2 * x.P.P["a"]);
                CxL = l == null ? 0.0 : SlabRun.Cap(l);
                CxR = r == null ? 0.0 : SlabRun.Cap(r);
                Hb = ge.Max(x => x.P.H);
                Hp = ge.Min(x => x.P.H);
                A = ge.Min(x => x.P.P["a"]);
                // The key holds side presence, cap reaches, diameter, spacing, hook height and
                // both half widths as whole numbers. Consecutive strips with equal keys become one
                // NHOM M line; A is left out of the key.
                Key = (l != null ? "L" + SlabRun.I(CxL) : "-") + "|" + (r != null ? "R" + SlabRun.I(CxR) : "-") + "|" + SlabRun.I(D) + "|" + SlabRun.I(S) + "|" + SlabRun.I(Hk) + "|" + SlabRun.I(Hb) + "|" + SlabRun.I(Hp);
            }
        }

        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>
        /// TOL is the distance within which edges fall into one grid line. DT is the largest
        /// thickness step across which bottom bars stay continuous.
        /// </summary>
        private const double TOL = 20.0, DT = 20.0;

        /// <summary>
        /// Rounds to an integer and prints it in invariant culture. Keys are built with it as well,
        /// so values that round to the same integer compare equal.
        /// </summary>
        private static string I(double v) { return Math.Round(v).ToString(IC); }
        /// <summary>
        /// Nearest multiple of 10, e.g. 1234 → 1230 and 1237 → 1240.
        /// </summary>
        private static double R10(double v) { return Math.Round(v / 10.0) * 10.0; }

        /// <summary>
        /// elev is written as CAODO only when it is given and the optional mode is on. numName and
        /// chuName name grid lines by index when no design axes apply.
        /// </summary>
        public static Result Build(List<Pan> all, string ten, List<Axis> axX, List<Axis> axY,
                                   Func<int, string> numName, Func<int, string> chuName,
                                   double elev = double.NaN)
        {
            var res = new Result();
            // Panels without a kieu key are kept. kieu 2 panels (cantilevers, per the message) are
            // counted as skipped.
            var pans = all.Where(p => !p.P.ContainsKey("kieu") || p.P["kieu"] != 2).ToList();
            res.Skipped = all.Count - pans.Count;
            if (pans.Count == 0) { res.Msg = "không có ô sàn kê (công xôn không gộp)"; return res; }

            double hp = Math.PI / 2.0;
            // Reference angle: the first panel's Rot folded into [−π/4, π/4), e.g. Rot = 1.0 gives
            // 1.0 − π/2 ≈ −0.571. C# % keeps the dividend's sign, hence both corrections.
            double rotOf = pans[0].Rot % hp; if (rotOf < -hp / 2) rotOf += hp; if (rotOf >= hp / 2) rotOf -= hp;
            double ca = Math.Cos(rotOf), sa = Math.Sin(rotOf);
            int idc = 0;
            foreach (var p in pans)
            {
                double q0 = Math.Round((p.Rot - rotOf) / hp);
                // q is the number of quarter turns from the reference, normalised to 0..3. E.g.
                // Rot = rotOf + π/2 gives q = 1, so Sw = true and W spans U.
                int q = (int)q0 % 4; if (q < 0) q += 4;
                p.Sw = (q % 2) == 1; p.Id = idc++;
                // Rotates the centre by −rotOf into (u, v). GOCW later applies the inverse
                // rotation to place the origin in the world.
                double cu = p.X * ca + p.Y * sa, cv = -p.X * sa + p.Y * ca;
                double hu = (p.Sw ? p.W : p.L) / 2.0, hv = (p.Sw ? p.L : p.W) / 2.0;
                p.U0 = cu - hu; p.U1 = cu + hu; p.V0 = cv - hv; p.V1 = cv + hv;
            }
            // Gom mép các ô thành trục chung (cụm ±TOL) rồi bắt mép ô vào trục
            var us = Cluster(pans.SelectMany(p => new[] { p.U0, p.U1 }));
            var vs = Cluster(pans.SelectMany(p => new[] { p.V0, p.V1 }));
            // Edges within TOL of each other now share one exact value, which later code relies on
            // when it tests abutment with a tolerance of 1.
            foreach (var p in pans) { p.U0 = Snap(us, p.U0); p.U1 = Snap(us, p.U1); p.V0 = Snap(vs, p.V0); p.V1 = Snap(vs, p.V1); }
            // Bỏ ô chồng lên ô đã nhận (phần trùng quá TOL theo cả hai phương)
            var kept = new List<Pan>();
            // The earlier panel in list order wins. An overlap counts only when it exceeds TOL in
            // both directions, so panels that just share a snapped edge are both kept.
            foreach (var p in pans)
                if (kept.Any(o => Math.Min(o.U1, p.U1) - Math.Max(o.U0, p.U0) > TOL && Math.Min(o.V1, p.V1) - Math.Max(o.V0, p.V0) > TOL)) res.Skipped++;
                else kept.Add(p);
            pans = kept;
            res.Used = pans.Count;

            double u0 = us.Min(), v0 = vs.Min();
            var lines = res.Lines;
            // Default thickness is the most frequent t. On a tie the value met first wins, because
            // GroupBy keeps first-appearance order and the sort is stable.
            double dayDef = pans.GroupBy(p => p.P["t"]).OrderByDescending(g => g.Count()).First().Key;
            string tenP = ten;
            lines.Add("# Dalmerix MBTS: thép sàn liền mạch theo mặt bằng — " + pans.Count + " ô sàn (" + string.Join(", ", pans.Select(p => p.Item).Distinct()) + ")");
            lines.Add("TEN " + tenP);
            lines.Add("DAY " + I(dayDef));
            lines.Add("BV " + I(pans.Min(p => p.P["a"])));
            // (u0, v0) rotated back by rotOf gives the world origin; the angle itself follows it.
            lines.Add("GOCW " + (u0 * ca - v0 * sa).ToString("0.###", IC) + " " + (u0 * sa + v0 * ca).ToString("0.###", IC) + " " + rotOf.ToString("0.########", IC));
            // Design axes apply only when |rotOf| < 0.0001, where u and v equal world X and Y.
            // Axes more than 600 outside the grid span are ignored, and if none remain the grid
            // lines get generated names.
            bool shiftOk = Math.Abs(rotOf) < 0.0001 && axX != null && axY != null && axX.Count > 0 && axY.Count > 0;
            var txX = new List<string>(); var tyY = new List<string>();
            if (shiftOk)
            {
                foreach (var a in axX.Where(a => a.At > us.Min() - 600 && a.At < us.Max() + 600)) txX.Add(a.Name + ":" + I(a.At - u0));
                foreach (var a in axY.Where(a => a.At > vs.Min() - 600 && a.At < vs.Max() + 600)) tyY.Add(a.Name + ":" + I(a.At - v0));
            }
            if (txX.Count == 0) for (int i = 0; i < us.Count; i++) txX.Add(numName(i) + ":" + I(us[i] - u0));
            if (tyY.Count == 0) for (int i = 0; i < vs.Count; i++) tyY.Add(chuName(i) + ":" + I(vs[i] - v0));
            lines.Add("TRUCX " + string.Join(" ", txX));
            lines.Add("TRUCY " + string.Join(" ", tyY));
            lines.Add("GOIX " + string.Join(" ", us.Select(x => I(x - u0))));
            lines.Add("GOIY " + string.Join(" ", vs.Select(y => I(y - v0))));
            // Tuỳ chọn mở rộng: lỗ sàn, chiều dày từng ô, cao độ và ghi chú cấu tạo
            bool opt = Ctx.G("kcGcSan") > 0;
            var holes = opt ? Holes(pans, us, vs) : new List<double[]>();
            // Holes widened by the smallest half beam width join the outline union, so MEP traces
            // only the outer edge. Each hole is then written as LOSAN, inset by the same amount.
            double hh = pans.Min(p => p.H);
            var ext = holes.Select(o => new[] { o[0] - hh - u0, o[1] - hh - v0, o[2] + hh - u0, o[3] + hh - v0 }).ToList();
            // OSAN gives each panel's clear area between beam faces (edges inset by H), with its
            // world centre and item name.
            foreach (var o in Outline(pans, u0, v0, ext)) lines.Add("MEP " + I(o[0]) + "," + I(o[1]) + " " + I(o[2]) + "," + I(o[3]));
            foreach (var p in pans)
                lines.Add("OSAN " + I(p.U0 + p.H - u0) + "," + I(p.V0 + p.H - v0) + " " + I(p.U1 - p.H - u0) + "," + I(p.V1 - p.H - v0) +
                          " " + p.X.ToString("0.###", IC) + "," + p.Y.ToString("0.###", IC) + " " + p.Item);
            if (opt)
            {
                if (!double.IsNaN(elev)) lines.Add("CAODO " + elev.ToString("0.###", IC));
                foreach (var p in pans)
                    lines.Add("DAYO " + I(p.P["t"]) + " " + I(p.U0 - u0) + "," + I(p.V0 - v0) + " " + I(p.U1 - u0) + "," + I(p.V1 - v0) + " " + p.Item);
                foreach (var o in holes)
                    lines.Add("LOSAN " + I(o[0] + hh - u0) + "," + I(o[1] + hh - v0) + " " + I(o[2] - hh - u0) + "," + I(o[3] - hh - v0));
            }

            var fl = new Flags();
            // Bars along U are tagged X and bars along V are tagged Y. Flags is shared, so the
            // notes cover both passes.
            foreach (bool alongX in new[] { true, false })
            {
                var qs = pans.Select(p =>
                {
                    // For bars along V the roles swap: A is the V extent, B the U extent, and
                    // ItemX equals Sw. ItemX therefore always means the bars run along the panel's
                    // L side.
                    if (!alongX) return new Q { P = p, A0 = p.V0 - v0, A1 = p.V1 - v0, B0 = p.U0 - u0, B1 = p.U1 - u0, ItemX = p.Sw };
                    return new Q { P = p, A0 = p.U0 - u0, A1 = p.U1 - u0, B0 = p.V0 - v0, B1 = p.V1 - v0, ItemX = !p.Sw };
                }).ToList();
                Dir(qs, alongX, res, opt, fl);
            }
            if (opt) foreach (var n in Notes(res, fl)) lines.Add("GCHU " + n);
            res.Msg = res.NB + " nhóm thép lớp dưới, " + (res.NT > 0 ? res.NT + " nhóm lưới lớp trên, " : "") + res.NM + " nhóm thép mũ, " + res.NP + " nhóm thép phân bố dưới mũ";
            return res;
        }

        // Gom tọa độ thành cụm ±TOL (một trục thiết kế), lấy giá trị đầu cụm
        private static List<double> Cluster(IEnumerable<double> vals)
        {
            var cl = new List<double>();
            // Sorted values start a new group only when they lie more than TOL past the current
            // group's first value. E.g. 0, 15, 30 gives groups 0 and 30, and each group value is
            // stored rounded to 0.1.
            foreach (double v in vals.OrderBy(v0 => v0))
                if (cl.Count == 0 || v - cl[cl.Count - 1] > TOL) cl.Add(Math.Round(v, 1));
            return cl;
        }

        private static double Snap(List<double> c, double v)
        {
            // Ties go to the lower group value, because the list is ascending and OrderBy is
            // stable.
            return c.OrderBy(x => Math.Abs(x - v)).First();
        }

        /// <summary>
        /// Rounds up to a multiple of 10, and the 1e-9 keeps exact multiples as they are: 250 →
        /// 250, 251 → 260.
        /// </summary>
        private static double Up10(double v) { return Math.Ceiling(v / 10.0 - 1e-9) * 10.0; }
        /// <summary>
        /// Half of Tcvn.Lap for diameter d, after rounding the lap up to 10. Bars on each side of a
        /// cut reach this far past the axis, so together they overlap by one full rounded lap.
        /// </summary>
        private static double LapHalf(double d) { return Up10(Tcvn.Lap(d, 0)) / 2.0; }
        /// <summary>
        /// A quarter of the larger clear span plus the anchorage, each rounded up to 10. The clear
        /// span is the length along the bars minus 2H. E.g. spans of 6000 and 4000 with H = 100
        /// give 5800/4 = 1450 plus Up10(anchor).
        /// </summary>
        private static double Reach(Q a, Q b, double d)
        {
            double ga = a.A1 - a.A0 - 2 * a.P.H, gb = b.A1 - b.A0 - 2 * b.P.H;
            return Up10(Math.Max(ga, gb) / 4.0) + Up10(Tcvn.Anchor(d));
        }

        // Lỗ sàn: ô lưới trống bị kẹp giữa các ô sàn (theo một phương), gom thành
        // hình chữ nhật khi được
        private static List<double[]> Holes(List<Pan> pans, List<double> us, List<double> vs)
        {
            var holes = new List<double[]>(); // (U0,V0,U1,V1) vùng thủng
            // Cells are the rectangles between consecutive grid lines. Fewer than two lines in
            // either direction means there are no cells and no holes.
            int nx = us.Count - 1, ny = vs.Count - 1;
            if (nx < 1 || ny < 1) return holes;
            var cov = new bool[nx, ny];
            // A cell is covered when its centre lies strictly inside some panel.
            for (int i = 0; i < nx; i++) for (int j = 0; j < ny; j++)
            { double cx = (us[i] + us[i + 1]) / 2.0, cy = (vs[j] + vs[j + 1]) / 2.0; cov[i, j] = pans.Any(p => cx > p.U0 && cx < p.U1 && cy > p.V0 && cy < p.V1); }
            Func<int, int, bool> has = (i, j) => i >= 0 && j >= 0 && i < nx && j < ny && cov[i, j];
            var gap = new bool[nx, ny];
            // An empty cell is a hole cell only when covered cells sit on both sides of it in U or
            // in V. Open areas at the plan edge, with one covered side, stay out.
            for (int i = 0; i < nx; i++) for (int j = 0; j < ny; j++)
                    if (!cov[i, j] && ((has(i - 1, j) && has(i + 1, j)) || (has(i, j - 1) && has(i, j + 1)))) gap[i, j] = true;
            var seen = new bool[nx, ny];
            for (int i = 0; i < nx; i++) for (int j = 0; j < ny; j++)
                {
                    if (!gap[i, j] || seen[i, j]) continue;
                    // A depth-first fill over 4-connected hole cells gathers one connected hole.
                    var cells = new List<int[]>(); var st = new Stack<int[]>();
                    st.Push(new[] { i, j }); seen[i, j] = true;
                    while (st.Count > 0)
                    {
                        var c = st.Pop(); cells.Add(c);
                        foreach (var n in new[] { new[] { c[0] - 1, c[1] }, new[] { c[0] + 1, c[1] }, new[] { c[0], c[1] - 1 }, new[] { c[0], c[1] + 1 } })
                            if (n[0] >= 0 && n[1] >= 0 && n[0] < nx && n[1] < ny && gap[n[0], n[1]] && !seen[n[0], n[1]]) { seen[n[0], n[1]] = true; st.Push(n); }
                    }
                    int i0 = cells.Min(c => c[0]), i1 = cells.Max(c => c[0]), j0 = cells.Min(c => c[1]), j1 = cells.Max(c => c[1]);
                    // A component that fills its bounding box is written as one rectangle. Any
                    // other shape, e.g. an L, is written cell by cell.
                    var rects = cells.Count == (i1 - i0 + 1) * (j1 - j0 + 1)
                        ? new List<int[]> { new[] { i0, j0, i1, j1 } }
                        : cells.Select(c => new[] { c[0], c[1], c[0], c[1] }).ToList();
                    foreach (var rr in rects)
                    {
                        double a0 = us[rr[0]], b0 = vs[rr[1]], a1 = us[rr[2] + 1], b1 = vs[rr[3] + 1];
                        if (Math.Max(a1 - a0, b1 - b0) > 9020) continue; // lỗ sàn <= 9.02 m
                        holes.Add(new[] { a0, b0, a1, b1 });
                    }
                }
            return holes;
        }

        // Ghi chú cấu tạo (dòng GCHU) theo các trường hợp đã gặp
        private static List<string> Notes(Result res, Flags fl)
        {
            var n = new List<string>();
            // Each note appears only when its counter or flag shows the case occurred.
            // Continuation lines start with three spaces.
            if (res.NB > 0)
            {
                n.Add("Thép lớp dưới chạy suốt qua dầm giữa, đầu thanh neo vào dầm biên" + (fl.DtB ? "; hai ô kề chênh dày ≤ " + I(DT) + " mm: thép vẫn liên tục," : "."));
                if (fl.DtB) n.Add("   kê theo lớp bảo vệ đáy từng ô.");
                if (fl.CutB)
                {
                    n.Add("Dầm giữa hai ô khác thép lớp dưới (khác Ø / bước hoặc chênh dày > " + I(DT) + " mm): thanh hai bên vươn qua trục dầm");
                    n.Add("   một nửa đoạn nối, chồng nhau đủ đoạn nối trên gối.");
                }
            }
            if (res.NT > 0)
            {
                n.Add("Lưới thép lớp trên chạy suốt qua dầm giữa" + (fl.DtT ? " (kể cả giữa các ô khác chiều dày)" : "") + ", đầu thanh ở mép sàn bẻ móc xuống t − 2a");
                n.Add("   theo chiều dày ô tại mép" + (fl.CapT ? "; cạnh kề ô dùng thép mũ: qua hết dầm, chồng với thép mũ." : "."));
                if (fl.CutT)
                {
                    n.Add("Dầm giữa hai ô khác lưới lớp trên (khác Ø / bước): thanh mỗi bên vươn sang ô kề Ln/4 + đoạn neo tính từ mép dầm");
                    n.Add("   (Ln: nhịp thông thủy lớn hơn của hai ô theo phương thanh).");
                }
            }
            if (res.NM > 0) n.Add("Thép mũ vắt qua dầm giữa, vươn vào mỗi ô theo nhịp thông thủy của ô đó; thép phân bố dưới mũ chạy suốt dọc dầm.");
            return n;
        }

        // Đường bao sàn = hợp các ô nới ra nửa bề rộng dầm mỗi phía (cùng các vùng thêm)
        private static List<double[]> Outline(List<Pan> pans, double u0, double v0, List<double[]> extra = null)
        {
            // Widening each panel by H on every side makes adjoining panels overlap across their
            // shared beam, so the union has no seams.
            var rects = pans.Select(p => new[] { p.U0 - p.H - u0, p.V0 - p.H - v0, p.U1 + p.H - u0, p.V1 + p.H - v0 }).ToList();
            if (extra != null) rects.AddRange(extra);
            // The union is rasterised on a grid made from all rectangle edges, clustered with the
            // same TOL.
            var xs = Cluster(rects.SelectMany(r => new[] { r[0], r[2] }));
            var ys = Cluster(rects.SelectMany(r => new[] { r[1], r[3] }));
            int nx = xs.Count - 1, ny = ys.Count - 1;
            // Math.Max covers a single clustered value, where nx or ny is −1 and the loops do not
            // run.
            var cov = new bool[Math.Max(0, nx), Math.Max(0, ny)];
            for (int i = 0; i < nx; i++) for (int j = 0; j < ny; j++)
                {
                    double cx = (xs[i] + xs[i + 1]) / 2.0, cy = (ys[j] + ys[j + 1]) / 2.0;
                    cov[i, j] = rects.Any(r => cx > r[0] && cx < r[2] && cy > r[1] && cy < r[3]);
                }
            // Cells outside the grid count as empty, so edges on the outer border are detected.
            Func<int, int, bool> has = (i, j) => i >= 0 && j >= 0 && i < nx && j < ny && cov[i, j];
            var outL = new List<double[]>();
            for (int j = 0; j <= ny; j++)
            {
                int st = -1;
                for (int i = 0; i <= nx; i++)
                {
                    // A horizontal edge lies on ys[j] wherever the cells below and above differ in
                    // coverage. Adjacent edge cells merge into one segment, and i == nx acts as a
                    // sentinel that closes the last one.
                    bool solid = i < nx && has(i, j - 1) != has(i, j);
                    if (solid && st < 0) st = i;
                    if (!solid && st >= 0) { outL.Add(new[] { xs[st], ys[j], xs[i], ys[j] }); st = -1; }
                }
            }
            for (int i = 0; i <= nx; i++)
            {
                int st = -1;
                for (int j = 0; j <= ny; j++)
                {
                    // The same scan along xs[i] finds the vertical edges.
                    bool solid = j < ny && has(i - 1, j) != has(i, j);
                    if (solid && st < 0) st = j;
                    if (!solid && st >= 0) { outL.Add(new[] { xs[i], ys[st], xs[i], ys[j] }); st = -1; }
                }
            }
            return outL;
        }

        /// <summary>
        /// Strips are the bands between consecutive B grid lines. Each strip lists the panels
        /// crossing its middle, ordered along A. The A grid lines serve as the beam lines for caps.
        /// </summary>
        private static void Dir(List<Q> qs, bool alongX, Result res, bool opt, Flags fl)
        {
            string tag = alongX ? "X" : "Y", other = alongX ? "Y" : "X";
            var bs = Cluster(qs.SelectMany(q => new[] { q.B0, q.B1 }));
            var as_ = Cluster(qs.SelectMany(q => new[] { q.A0, q.A1 }));
            int ns = bs.Count - 1;
            var strips = new List<List<Q>>();
            for (int S = 0; S < ns; S++)
            {
                double m = (bs[S] + bs[S + 1]) / 2.0;
                strips.Add(qs.Where(q => q.B0 < m && q.B1 > m).OrderBy(q => q.A0).ToList());
            }
            // Bottom bars use d1/s1 along the panel's L side and d2/s2 otherwise.
            Func<Q, double> dB = q => q.ItemX ? q.P.P["d1"] : q.P.P["d2"];
            Func<Q, double> sB = q => q.ItemX ? q.P.P["s1"] : q.P.P["s2"];

            // ok selects the panels that take this layer, and spec is the bar signature that
            // panels must share to join. ends asks for the panel abutting each run end, searched
            // among all panels of the strip, including ones ok rejects. join is an extra test
            // between neighbours.
            Func<Func<Q, bool>, Func<Q, string>, bool, Func<Q, Q, bool>, List<Band>> bands = (ok, spec, ends, join) =>
            {
                var outL = new List<Band>();
                // Dải kề nhau có cùng khoá (cùng dãy ô, cùng thép, cùng ô hai đầu) thì
                // gộp thành một nhóm
                var strideDict = new Dictionary<string, Band>();
                // A neighbour's signature for the optional key: extent, half width, top-mesh flag,
                // and either its spec or x when ok rejects it.
                Func<Q, string> cap = x => x == null ? "-" : I(x.A0) + ":" + I(x.A1) + ":" + I(x.P.H) + ":" + (x.Two ? "1" : "0") + ":" + (ok(x) ? spec(x) : "x");
                for (int S = 0; S < ns; S++)
                {
                    var seg = strips[S].Where(ok).ToList();
                    int i = 0;
                    while (i < seg.Count)
                    {
                        var run = new List<Q> { seg[i] };
                        bool dtm = false;
                        // The next panel joins while it starts where the current one ends (within
                        // 1), has the same spec and passes join. Any thickness change above 0.5
                        // inside the run sets dtm.
                        while (i + 1 < seg.Count && Math.Abs(seg[i + 1].A0 - seg[i].A1) < 1 &&
                               spec(seg[i + 1]) == spec(seg[i]) && (join == null || join(seg[i], seg[i + 1])))
                        {
                            if (Math.Abs(seg[i + 1].P.P["t"] - seg[i].P.P["t"]) > 0.5) dtm = true;
                            i++;
                            run.Add(seg[i]);
                        }
                        i++;
                        var f0 = run[0]; var l0 = run[run.Count - 1];
                        Q nbL = null, nbR = null; bool cL = false, cR = false;
                        if (ends)
                        {
                            // An abutting panel exists at a run end only if it could not join,
                            // through spec, join or ok.
                            nbL = strips[S].FirstOrDefault(x => Math.Abs(x.A1 - f0.A0) < 1); cL = nbL != null;
                            nbR = strips[S].FirstOrDefault(x => Math.Abs(x.A0 - l0.A1) < 1); cR = nbR != null;
                        }
                        string key = spec(f0) + "|" + I(f0.A0) + "|" + I(l0.A1) + "|" + I(f0.P.H) + "|" + I(l0.P.H) + "|" + I(f0.P.P["a"]) + "|" + I(l0.P.P["a"]) + "|" + cL + cR;
                        if (opt) key += "|" + I(f0.P.P["t"]) + "|" + I(l0.P.P["t"]) + "|" + cap(nbL) + "|" + cap(nbR);
                        Band b;
                        // A run extends the previous strip's band only when the whole key matches
                        // and that band ended in strip S − 1. Otherwise a new band replaces the
                        // dictionary entry, so a gap strip breaks the band.
                        if (strideDict.TryGetValue(key, out b) && b.S1 == S - 1) { b.S1 = S; b.LastRun = run; }
                        else { b = new Band { Run = run, LastRun = run, S0 = S, S1 = S, NL = cL, NR = cR, NbL = nbL, NbR = nbR }; outL.Add(b); strideDict[key] = b; }
                        if (dtm) b.Dt = true;
                        foreach (var q in run) b.Ids.Add(q.P.Id);
                    }
                }
                return outL;
            };
            Func<Band, double[]> band = bd =>
            {
                var run = bd.Run; var lastRun = bd.LastRun;
                // If every panel of the edge run also ends on this grid line, the edge is a beam
                // and the bars stop at its face (inset by the smallest H). The third value is the
                // middle of the first strip, rounded to 10.
                double ea = bs[bd.S0] + (run.All(q => Math.Abs(q.B0 - bs[bd.S0]) < 1) ? run.Min(q => q.P.H) : 0.0);
                double eb = bs[bd.S1 + 1] - (lastRun.All(q => Math.Abs(q.B1 - bs[bd.S1 + 1]) < 1) ? lastRun.Min(q => q.P.H) : 0.0);
                return new[] { ea, eb, R10((bs[bd.S0] + bs[bd.S0 + 1]) / 2.0) };
            };
            // Without the optional mode thickness is part of the spec, so any change in t splits a
            // run. With it, sameT lets bottom runs cross steps up to DT, with 0.5 slack for
            // rounding.
            Func<Q, string> stl = q => I(dB(q)) + "|" + I(sB(q)) + (opt ? "" : "|" + I(q.P.P["t"]));

            Func<Q, Q, bool> sameT = opt ? (Func<Q, Q, bool>)((x, y) => Math.Abs(x.P.P["t"] - y.P.P["t"]) <= DT + 0.5) : null;
            // ---- Thép lớp dưới: ôm mọi ô/mọi chiều dày, đầu thanh neo vào dầm biên
            foreach (var bd in bands(q => true, stl, opt, sameT))
            {
                var run = bd.Run;
                var f0 = run[0]; var l0 = run[run.Count - 1];
                double d = dB(f0), s = sB(f0);
                // The bars start at the end beam's inner face (A0 + H) and extend back by the
                // SlabAnchor length. E.g. A0 = 0, H = 150 and an anchor of 300 give xa = −150.
                double xa = f0.A0 + f0.P.H - BodyCalc.SlabAnchor(f0.P.P, d);
                double xb = l0.A1 - l0.P.H + BodyCalc.SlabAnchor(l0.P.P, d);
                if (opt)
                {
                    // Dầm giữa khác thép lớp dưới: thép cắt ở dầm, thép hai bên vươn
                    // nửa đoạn nối qua trục dầm
                    if (bd.NbL != null) { xa = Math.Min(xa, f0.A0 - LapHalf(Math.Max(d, dB(bd.NbL)))); fl.CutB = true; }
                    if (bd.NbR != null) { xb = Math.Max(xb, l0.A1 + LapHalf(Math.Max(d, dB(bd.NbR)))); fl.CutB = true; }
                    if (bd.Dt) fl.DtB = true;
                }
                var e = band(bd);
                // Bands narrower than 100 or bars shorter than 300 are dropped without being
                // counted.
                if (e[1] - e[0] < 100 || xb - xa < 300) continue;
                // The fields are the tag, diameter, spacing, bar start and end along A, the first
                // strip's middle, the band edges across, and two hook heights (zero here),
                // followed by the panel count.
                res.Lines.Add("NHOM B " + tag + " " + I(d) + " " + I(s) + " " + I(xa) + " " + I(xb) + " " + I(e[2]) + " " + I(e[0]) + " " + I(e[1]) + " 0 0 " +
                          (bd.Ids.Count > 1 ? bd.Ids.Count + " ô liền" : "1 ô"));
                res.NB++;
            }
            // ---- Lưới thép lớp trên: chạy suốt qua dầm giữa; đầu ở mép sàn bẻ móc
            //      xuống t-2a theo chiều dày ô tại mép; cạnh có ô kề thì qua hết dầm
            Func<Q, double> dT = q => q.ItemX ? q.P.P["d3"] : q.P.P["d4"];
            Func<Q, double> sT = q => q.ItemX ? q.P.P["s3"] : q.P.P["s4"];
            {
                Func<Q, string> stlT = q => I(dT(q)) + "|" + I(sT(q)) + (opt ? "" : "|" + I(q.P.P["t"]));
                // Only two-layer panels take top mesh. No join test is passed, so in the optional
                // mode thickness steps do not split top runs.
                foreach (var bd in bands(q => q.Two, stlT, true, null))
                {
                    var run = bd.Run;
                    var f0 = run[0]; var l0 = run[run.Count - 1];
                    double d = dT(f0), s = sT(f0);
                    double hA = f0.P.P["t"] - 2 * f0.P.P["a"], hB = l0.P.P["t"] - 2 * l0.P.P["a"];
                    // With a neighbour, the mesh crosses the whole beam to its far face (A0 − H)
                    // and gets no hook. At a slab edge it stops one cover inside the outer face
                    // and carries a hook of t − 2a.
                    double xa = bd.NL ? f0.A0 - f0.P.H : f0.A0 - f0.P.H + f0.P.P["a"];
                    double xb = bd.NR ? l0.A1 + l0.P.H : l0.A1 + l0.P.H - l0.P.P["a"];
                    if (opt)
                    {
                        // Ô kề khác lưới lớp trên: vươn sang Ln/4 + neo, không quá mép
                        // xa của ô kề (CapT = ô kề dùng thép mũ)
                        if (bd.NbL != null && bd.NbL.Two) { var o = bd.NbL; xa = Math.Min(xa, Math.Max(o.A0, f0.A0 - Math.Max(f0.P.H, o.P.H) - Reach(f0, o, d))); fl.CutT = true; }
                        if (bd.NbR != null && bd.NbR.Two) { var o = bd.NbR; xb = Math.Max(xb, Math.Min(o.A1, l0.A1 + Math.Max(l0.P.H, o.P.H) + Reach(l0, o, d))); fl.CutT = true; }
                        // A neighbour without top mesh takes cap bars instead. Only the flag is
                        // set here, and the mesh stays at the beam's far face.
                        if ((bd.NbL != null && !bd.NbL.Two) || (bd.NbR != null && !bd.NbR.Two)) fl.CapT = true;
                        if (bd.Dt) fl.DtT = true;
                    }
                    var e = band(bd);
                    if (e[1] - e[0] < 100 || xb - xa < 300) continue;
                    res.Lines.Add("NHOM T " + tag + " " + I(d) + " " + I(s) + " " + I(xa) + " " + I(xb) + " " + I(e[2]) + " " + I(e[0]) + " " + I(e[1]) + " " + I(bd.NL ? 0.0 : hA) + " " + I(bd.NR ? 0.0 : hB) + " lưới lớp trên " +
                              (bd.Ids.Count > 1 ? bd.Ids.Count + " ô liền" : "1 ô"));
                    res.NT++;
                }

                // Each beam line c is scanned strip by strip. The extra pass at S == ns builds no
                // segment and so writes out the last group.
                foreach (double c in as_)
                {
                    // ---- Thép mũ: thanh đơn vắt qua dầm giữa (hoặc neo ở dầm biên); gộp các
                    //      dải liên tiếp dọc dầm có cùng ô kề + tiết diện
                    string kS = null; int s0 = -1, s1 = -1; Seg sg0 = null;
                    var segs = new List<Tuple<Seg, int, int>>();
                    for (int S = 0; S <= ns; S++)
                    {
                        Seg sg = null;
                        if (S < ns)
                        {
                            var qL = strips[S].FirstOrDefault(q => Math.Abs(q.A1 - c) < 1);
                            var qR = strips[S].FirstOrDefault(q => Math.Abs(q.A0 - c) < 1);
                            // A strip yields a segment only when a panel on one side of c lacks
                            // top mesh; a beam between two two-layer panels gets no caps.
                            if ((qL != null && !qL.Two) || (qR != null && !qR.Two)) sg = new Seg(qL, qR);
                        }
                        string k = sg == null ? null : sg.Key;
                        // Equal keys in consecutive strips extend the group. Any change writes the
                        // finished group and starts a new one, and a null key starts nothing.
                        if (k != null && k == kS && s1 == S - 1) { s1 = S; continue; }
                        if (kS != null) segs.Add(Tuple.Create(sg0, s0, s1));
                        kS = k; sg0 = sg; s0 = s1 = S;
                    }
                    foreach (var t in segs)
                    {
                        var sg = t.Item1;
                        // Caps start at the beam axis minus the larger half width and the cap
                        // reach into the left panel, e.g. c = 3000, Hb = 150 and CxL = 1200 give
                        // 1650. With no left panel they stop one cover inside the outer face.
                        double xa = sg.L != null ? c - sg.Hb - sg.CxL : c - sg.Hb + sg.A;
                        double xb = sg.R != null ? c + sg.Hb + sg.CxR : c + sg.Hb - sg.A;
                        // Along the beam, the caps span the group's strips inset by the smallest
                        // half width. Hk serves as both hook heights.
                        double ea = bs[t.Item2] + sg.Hp, eb = bs[t.Item3 + 1] - sg.Hp;
                        double mid = R10((bs[t.Item2] + bs[t.Item2 + 1]) / 2.0);
                        if (eb - ea < 100) continue;
                        res.Lines.Add("NHOM M " + tag + " " + I(sg.D) + " " + I(sg.S) + " " + I(xa) + " " + I(xb) + " " + I(mid) + " " + I(ea) + " " + I(eb) + " " + I(sg.Hk) + " " + I(sg.Hk) +
                                      (sg.L != null && sg.R != null ? " qua dầm giữa" : " dầm biên"));
                        res.NM++;
                    }

                    // ---- Thép phân bố dưới mũ: mỗi phía dầm một nhóm, chạy dọc dầm trong
                    //      phạm vi thép mũ; gộp các dải liên tiếp cùng ô kề + tiết diện
                    foreach (var oB in new[] { -1, 1 })
                    {
                        // oB −1 takes the panel ending at c and +1 the panel starting at c, and
                        // each side is grouped on its own.
                        string kB = null; int sB_ = -1, eB = -1; Q refB = null; double refc = 0.0;
                        for (int S = 0; S <= ns; S++)
                        {
                            Q qA = null; double cp = 0.0; string k = null;
                            if (S < ns)
                            {
                                qA = strips[S].FirstOrDefault(x => Math.Abs((oB < 0 ? x.A1 : x.A0) - c) < 1);
                                // Panels with top mesh get no distribution bars under caps.
                                if (qA != null && qA.Two) qA = null;
                                if (qA != null) { cp = Cap(qA); k = I(cp) + "|" + I(qA.P.P["dp"]) + "|" + I(qA.P.P["sp"]) + "|" + I(qA.P.H); }
                            }
                            if (k != null && k == kB && eB == S - 1) { eB = S; continue; }
                            if (kB != null)
                            {
                                // The group runs along the beam between its strip edges inset by
                                // H, and across from the beam face out to the cap reach. E.g. the
                                // left side with c = 3000, H = 150 and cp = 1200 spans 1650 to
                                // 2850.
                                double hcB = refB.P.H, D1 = bs[sB_] + hcB, D2 = bs[eB + 1] - hcB;
                                double A1 = oB < 0 ? c - hcB - refc : c + hcB, A2 = oB < 0 ? c - hcB : c + hcB + refc;
                                // These bars run along the beam, hence the other tag. A group
                                // shorter than 300, or one whose cap reach is 50 or less, is
                                // dropped.
                                if (D2 - D1 > 300 && A2 - A1 > 50)
                                {
                                    res.Lines.Add("NHOM P " + other + " " + I(refB.P.P["dp"]) + " " + I(refB.P.P["sp"]) + " " + I(D1) + " " + I(D2) + " " + I(R10((A1 + A2) / 2.0)) + " " + I(A1) + " " + I(A2) + " 0 0 dưới mũ");
                                    res.NP++;
                                }
                            }
                            // The current strip starts the next group. A null key just ends the
                            // previous one.
                            kB = k; refB = qA; refc = cp; sB_ = eB = S;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The cap reach into a panel is BodyCalc.CapBase for this bar direction, scaled by kM and
        /// rounded to 10.
        /// </summary>
        private static double Cap(Q q) { return R10(q.P.P["kM"] * BodyCalc.CapBase(q.P.P, q.ItemX)); }
    }
}
