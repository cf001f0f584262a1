/*
 * Works out how door and window openings are drawn on a plan, places section cuts, and stores and
 * reads those cuts. Each opening query first tries a PgOpenModel picked by code, through
 * OpenModel, which also checks that the code belongs to the same window or door group as the kind.
 * When there is no model, it falls back to fixed rules keyed on the kind string. The model's
 * Leaves, Def, Min, Max and States arrays line up by tier position, and OmIdx and OmPick index
 * into them. FreeOpenSpan and FreeWallAt match an opening to a wall on a PgFloor. CutClear,
 * CutStairAim and CutStairHits give AutoCuts a score for each candidate position for up to four
 * cuts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace TorvoLia
{
    public static partial class PlanGen
    {
        /// <summary>
        /// Copies each argument into the matching property; lv, def, mn, mx and st are read in
        /// parallel by tier position, so entry i of each belongs to Leaves[i].
        /// </summary>
        static PgOpenModel OM(string code, string title, bool win, string block, int[] lv, string[] st,
                double[] def, double[] mn, double[] mx, double h, double sill, string style)
        {
            return new PgOpenModel { Code = code, Title = title, Window = win, Block = block, Leaves = lv, States = st,
                Def = def, Min = mn, Max = mx, H = h, Sill = sill, Style = style };
        }
        // mẫu biệt thự gợi ý theo loại + bề rộng (null = không có)
        public static string VillaModel(PgOpen q)
        {
            // Both width bounds are inclusive: a CUABC 2400 wide gets "TCDD", one 2401 wide gets
            // null.
            if (q.Kind == "SO" && q.Width >= 600 && q.Width <= VWcrD) return "TCD";
            if ((q.Kind == "CUACHINH" || q.Kind == "CUABC") && q.Width >= 1200 && q.Width <= 2400) return "TCDD";
            return null;
        }
        // mẫu theo mã; null nếu không thấy hoặc khác nhóm cửa sổ/cửa đi
        public static PgOpenModel OpenModel(string kind, string code)
        {
            // A null or empty code means no model, so callers fall back to the kind-based rules.
            if (string.IsNullOrEmpty(code)) return null;
            // With duplicate codes, the first entry in OpenModels wins.
            var m = OpenModels.FirstOrDefault(x => x.Code == code);
            // A window model asked for by a door kind, or the reverse, is treated as not found.
            return (m == null || m.Window != IsWindow(kind)) ? null : m;
        }
        public static List<PgOpenModel> OpenModelsFor(string kind)
        {
            bool w = IsWindow(kind);
            return OpenModels.Where(m => m.Window == w).ToList();
        }
        public static string OpenModuleModel(string code)
        {
            // Looks for the FreeOpenModules row whose column 0 equals code; column 5 holds its
            // model code, and rows with six or fewer columns give "".
            var q = Array.Find(FreeOpenModules, x => x[0] == code);
            return (q != null && q.Length > 5) ? q[5] : "";
        }
        // ----- CỬA MODULE (data-model: xem PgFree.cs) -----
        static double OmPick(double[] a, int i)
        { return (a != null && a.Length > 0) ? a[Math.Max(0, Math.Min(i, a.Length - 1))] : 0; }
        /// <summary>
        /// Returns the tier position of n, or 0 when n is not a tier, so an unknown count uses the
        /// first tier. OmPick clamps the index into the array, so index 5 on a 3-entry array reads
        /// the last entry; a null or empty array gives 0.
        /// </summary>
        static int OmIdx(PgOpenModel m, int n) { int i = Array.IndexOf(m.Leaves, n); return i >= 0 ? i : 0; }
        // số cánh theo mẫu: n hợp lệ → n; ngược lại bậc có rộng mặc định gần w nhất;
        // mẫu không có bậc cánh → 0; không có mẫu → OpenLeaves(kind,w,leaves).
        public static int OpenLeaves(PgOpen q) { return OpenLeaves(q.Kind, q.Width, q.Leaves, q.Model); }
        /// <summary>
        /// Example: Leaves {1,2,4}, Def {900,1400,2400}, w 2000, leaves 3. Since 3 is not a tier,
        /// the scan runs. i=1 has gap 600 against 1100, so best=1. i=2 has gap 400 against 600, so
        /// best=2, and the method returns 4. A tie keeps the earlier tier because the test is
        /// strict.
        /// </summary>
        public static int OpenLeaves(string kind, double w, int leaves, string model)
        {
            var m = OpenModel(kind, model);
            if (m == null) return OpenLeaves(kind, w, leaves);
            if (m.Leaves.Length == 0) return 0;
            if (m.Leaves.Contains(leaves)) return leaves;
            int best = 0;
            for (int i = 1; i < m.Leaves.Length; i++)
                if (Math.Abs(OmPick(m.Def, i) - w) < Math.Abs(OmPick(m.Def, best) - w)) best = i;
            return m.Leaves[best];
        }
        public static int[] OpenLeafChoices(string kind, string model)
        {
            var m = OpenModel(kind, model);
            // With a model, its own Leaves array is returned, which may be empty; without one, the
            // kind-based choices are used.
            return m != null ? m.Leaves : OpenLeafChoices(kind);
        }
        // dải rộng theo bậc n của mẫu (bậc không có → bậc đầu)
        public static void OpenWidthRange(string kind, int n, string model,
                out double min, out double max, out double def)
        {
            var m = OpenModel(kind, model);
            if (m == null) { OpenWidthRange(kind, n, out min, out max, out def); return; }
            // Min, Max and Def are read at the same tier index; if any array is shorter than
            // Leaves, the index clamps to its last entry.
            int i = OmIdx(m, n);
            min = OmPick(m.Min, i); max = OmPick(m.Max, i); def = OmPick(m.Def, i);
        }
        // tên khối + trạng thái theo mẫu; không có mẫu → theo loại
        public static string OpenBlock(PgOpen q, out string key, out string state)
        {
            var m = OpenModel(q.Kind, q.Model);
            // Set before the fallback so that state is assigned on every path.
            state = "Mặt bằng";
            if (m == null) return OpenBlock(q.Kind, q.Width, q.Leaves, out key);
            key = m.Window ? "window" : "door";
            int leaves = OpenLeaves(q);
            // The leaf count comes from OpenLeaves(q), so a count that is not a tier is snapped
            // first; the State picked matches that snapped tier.
            int i = OmIdx(m, leaves); state = m.States[Math.Min(i, m.States.Length - 1)];
            // A "{n}" placeholder in the block name becomes the leaf count, written with invariant
            // culture so the digits never depend on locale.
            return m.Block.Replace("{n}", leaves.ToString(CultureInfo.InvariantCulture));
        }
        // kiểu vẽ theo mẫu: swing · swing2l · glass · slide · fold · roll · grille;
        // không có mẫu: cuốn = roll, còn lại = swing
        public static string OpenStyle(PgOpen q)
        {
            var m = OpenModel(q.Kind, q.Model);
            // Without a model, only CUON draws as "roll"; every other kind, including unknown
            // ones, draws as "swing".
            if (m == null) return q.Kind == "CUON" ? "roll" : "swing";
            return m.Style;
        }
        public static bool OpenPanels(PgOpen q)
        { var s = OpenStyle(q); return s == "slide" || s == "fold" || s == "grille"; }
        public static double FreeOpenDefH(string kind, string model)
        {
            var m = OpenModel(kind, model);
            return m != null? m.H : FreeOpenDefH(kind);
        }
        public static double FreeOpenDefSill(string kind, string model)
        {
            var m = OpenModel(kind, model);
            if (m == null) return FreeOpenDefSill(kind);
            // Door models always report sill 0, whatever Sill value the model stores.
            return m.Window ? m.Sill : 0;
        }
        // ----- Tên cửa đặt -----
        public static string FreeOpenName(string kind)
        {
            switch (kind)
            {
                case "CUA": return "Cửa đi 1 cánh";
                case "CUA2": return "Cửa đi 2 cánh";
                case "CUAWC": return "Cửa WC";
                case "CUACHINH": return "Cửa chính nhôm kính";
                case "CUABC": return "Cửa ban công";
                case "CUASAU": return "Cửa nhôm kính 1 cánh";
                case "CUON": return "Cửa cuốn";
                case "SO": return "Cửa sổ";
                case "SOWC": return "Cửa sổ WC";
                case "CUATM": return "Cửa thang máy";
                // An unknown kind is returned unchanged as its own name.
                default: return kind;
            }
        }
        // nhãn theo mẫu: khối không có {n} mà mẫu nhiều bậc → thêm số cánh
        public static string FreeOpenTitle(PgOpen q)
        {
            var m = OpenModel(q.Kind, q.Model);
            if (m == null) return FreeOpenTitle(q.Kind, q.Width, q.Leaves);
            int leaves = OpenLeaves(q);
            string state;
            // Called for the text and the state; the window/door key is discarded.
            string txt = OpenBlock(q, out _, out state);
            if (!m.Block.Contains("{n}") && m.Leaves.Length > 1)
                return txt + " " + leaves + " cánh" + (state.Contains("lệch") ? " lệch" : "");
            return txt;
        }
        public static string FreeOpenTitle(string kind, double width, int leaves)
        {
            // Uses the kind-only leaf rule, so eff is already a valid choice or a width default.
            int eff = OpenLeaves(kind, width, leaves);
            switch (kind)
            {
                case "CUA": case "CUA2":
                    // CUA and CUA2 share one branch: the title follows eff rather than the kind,
                    // and 3 leaves adds a suffix.
                    return "Cửa đi " + eff + " cánh" + (eff == 3 ? " (nhôm kính)" : "");
                case "CUACHINH": return "Cửa chính nhôm kính " + eff + " cánh";
                case "CUABC": return "Cửa ban công " + eff + " cánh";
                case "CUAWC": return eff == 1 ? "Cửa WC" : "Cửa WC " + eff + " cánh";
                case "CUASAU": return "Cửa nhôm kính " + eff + " cánh";
                case "SO": return "Cửa sổ " + eff + " cánh";
                case "SOWC": return eff == 1 ? "Cửa sổ WC" : "Cửa sổ WC " + eff + " cánh";
                // CUON and CUATM have eff 0, so they, and any unknown kind, fall back to the plain
                // name.
                default: return FreeOpenName(kind);  // cuốn / TM
            }
        }
        /// <summary>
        /// Only SO and SOWC are windows; every other kind is handled as a door.
        /// </summary>
        public static bool IsWindow(string kind) { return kind == "SO" || kind == "SOWC"; }
        static bool WoodDoor(string kind) { return kind == "CUA" || kind == "CUA2"; }
        // số cánh hợp lệ → giữ; ngược lại mặc định theo bề rộng · cuốn/TM = 0
        public static int OpenLeaves(string kind, double w, int leaves)
        {
            // These two kinds never have leaves, so a supplied count is ignored.
            if (kind == "CUON" || kind == "CUATM") return 0;
            // A requested count is kept only if the kind allows it: SOWC asking for 3 is rejected
            // and falls through to 1.
            if (leaves >= 1 && leaves <= 4 && OpenLeafChoices(kind).Contains(leaves)) return leaves;
            switch (kind)
            {
                case "CUAWC": case "CUASAU": case "SOWC": return 1;
                case "CUA2": return 2;
                // Width thresholds: 900 gives 1 leaf, 2000 gives 2, and 2800 or more gives 4.
                case "CUACHINH": case "CUABC": return w >= 2800 ? 4 : (w >= 1000 ? 2 : 1);
                // SO widths from 800 up to just under 1800 give 2 leaves.
                case "SO": return w >= 1800 ? 4 : (w < 800 ? 1 : 2);
                default: return 1;     // CUA
            }
        }
        public static int[] OpenLeafChoices(string kind)
        {
            // Returns a new array on every call, so callers may keep it.
            if (kind == "CUON" || kind == "CUATM") return new int[0];
            if (kind == "SOWC") return new[] {1, 2};
            return new[] {1, 2, 3, 4};
        }
        // tên khối theo loại + số cánh; key = "window"/"door"
        public static string OpenBlock(string kind, double w, int leaves, out string key)
        {
            // key is set before any early return, so it is always assigned, even for CUON and
            // CUATM.
            key = IsWindow(kind)? "window" : "door";
            int eff = OpenLeaves(kind, w, leaves);
            // CUON gets a fixed block even though its leaf count is 0.
            if (kind == "CUON") return "Cửa cuốn";
            // Null means no block; callers must be ready for this with CUATM.
            if (kind == "CUATM" || eff <= 0) return null;
            if (IsWindow(kind)) return "Cửa sổ nhôm kính " + eff + " cánh";
            // A wood door kind with 3 leaves falls through to the aluminium-glass block, which
            // matches the suffix added in FreeOpenTitle.
            if (WoodDoor(kind) && eff != 3) return "Cửa đi gỗ " + eff + " cánh";
            return "Cửa đi nhôm kính " + eff + " cánh";
        }
        // dải rộng mặc định theo loại + số cánh
        public static void OpenWidthRange(string kind, int n, out double min, out double max, out double def)
        {
            min = 400; max = 6000; def = 900;
            // CUON ignores n and always returns 1200–6000 with a default of 3000.
            if (kind == "CUON") { min = 1200; max = 6000; def = 3000; return; }
            // A count outside 1–4 falls back to the 1-leaf column of each table below.
            if (n < 1 || n > 4) n = 1;
            if (IsWindow(kind)) { min = new double[]{400,800,1200,1600}[n-1]; max = new double[]{1200,VWcrD,3000,4000}[n-1]; def = new double[]{700,1200,1800,2400}[n-1]; return; }
            // The zero column for 3 leaves is never read, because n == 3 skips this branch.
            if (WoodDoor(kind) && n != 3) { min = new double[]{700,1200,0,1800}[n-1]; max = new double[]{1200,VWcrD,0,3600}[n-1]; def = new double[]{900,1400,0,2400}[n-1]; return; }
            // Example: a door kind other than wood with n=2 gives min 1000, max 3600, default
            // 1400.
            min = new double[]{600,1000,LiftShaft,VWcrD}[n-1]; max = new double[]{3000,3600,4500,5400}[n-1]; def = new double[]{900,1400,2100,2800}[n-1];
        }
        // số cánh cố định của module (cột 5); 0 = không có
        public static int OpenModuleLeaves(string code)
        {
            var q = Array.Find(FreeOpenModules, x => x[0] == code);
            int n;
            // A missing row, a row of four or fewer columns, or column 4 that is not an integer
            // all give 0.
            if (q == null || q.Length <= 4 || !int.TryParse(q[4], out n)) return 0;
            return n;
        }
        // dải cánh { tâm, rộng, hướng } theo số cánh, phía bản lề theo q.Hinge
        public static List<double[]> OpenLeafSegs(PgOpen q)
        {
            var r = new List<double[]>();
            // Windows and styles other than swing, swing2l and glass get an empty list.
            if (IsWindow(q.Kind)) return r;
            var st = OpenStyle(q);
            if (st != "swing" && st != "swing2l" && st != "glass") return r;
            int leaves = OpenLeaves(q);
            // u is half the width, so ±u are the two ends of the opening measured from its centre.
            // s is the hinge side: +1 when Hinge > 0, otherwise −1, and Hinge 0 also gives −1.
            double wd = q.Width, u = wd / 2, s = q.Hinge > 0 ? 1 : -1;
            // Called only to get the state text, which decides the offset two-leaf case.
            string _, state; OpenBlock(q, out _, out state);
            // Example: width 1200, s=+1 gives {600, 800, −1} and {−600, 400, +1}. The larger leaf
            // sits on the hinge side and each leaf points back across the opening.
            if (leaves == 2 && (st == "swing2l" || state.Contains("lệch"))) {   // 2 cánh lệch
                r.Add(new[] { s * u, wd * 2 / 3, -s });
                r.Add(new[] { -s * u, wd / 3, s });
            } else if (leaves == 1) r.Add(new[] { s * u, wd, -s });
            else if (leaves == 2) { r.Add(new[] { -u, wd / 2, 1 }); r.Add(new[] { u, wd / 2, -1 }); }
            else if (leaves == 3) {
                // Three leaves: two thirds start from the hinge end and step inward one third
                // apart, and the last third swings from the far end.
                r.Add(new[] { s * u, wd / 3, -s });
                r.Add(new[] { s * u - s * wd / 3, wd / 3, -s });
                r.Add(new[] { -s * u, wd / 3, s });
            } else if (leaves == 4) {
                // Example: width 2400 gives {−1200,600,1}, {−600,600,1}, {1200,600,−1} and
                // {600,600,−1}, so two leaves come from each end. A count of 0 adds nothing.
                r.Add(new[] { -u, wd / 4, 1 });
                r.Add(new[] { -u + wd / 4, wd / 4, 1 });
                r.Add(new[] { u, wd / 4, -1 });
                r.Add(new[] { u - wd / 4, wd / 4, -1 });
            }
            return r;
        }
        // khoảng trống trên tường chứa cửa, giới hạn bởi các tường vuông góc
        public static bool FreeOpenSpan(PgFloor fl, PgOpen q, out double a0, out double a1)
        {
            a0 = a1 = 0;
            if (fl == null || q == null) return false;
            double cx, cy;
            // Takes the nearest non-low wall running the same way as the opening whose length
            // covers the opening point, with 1 of slack, and whose centreline lies within 150 of
            // it.
            PgWall hit = fl.Walls.Where(z => !z.Low && z.AlongX == q.AlongX).OrderBy(z => Math.Abs(q.AlongX ? (z.Y0 + z.Y1) / 2 - q.Y : (z.X0 + z.X1) / 2 - q.X))
                .FirstOrDefault(z => (q.AlongX ? q.X >= z.X0 - 1 && q.X <= z.X1 + 1 && Math.Abs((z.Y0 + z.Y1) / 2 - q.Y) < 150 : q.Y >= z.Y0 - 1 && q.Y <= z.Y1 + 1 && Math.Abs((z.X0 + z.X1) / 2 - q.X) < 150));
            // If no wall covers the point, falls back to the nearest wall within 300; it must
            // still run the same way, and its projected point is not used.
            if (hit == null) { hit = FreeWallAt(fl, q.X, q.Y, 300, out cx, out cy); if (hit == null || hit.AlongX != q.AlongX) return false; }
            bool ax = q.AlongX;
            double c = ax ? q.X : q.Y, lo = ax ? hit.Y0 : hit.X0, hi = ax ? hit.Y1 : hit.X1;
            // The span starts as the whole wall length. lo and hi are the wall's thickness band,
            // which is used to find perpendicular walls that touch it.
            a0 = ax ? hit.X0 : hit.Y0; a1 = ax ? hit.X1 : hit.Y1;
            foreach (PgWall w in fl.Walls)
            {
                if (w == hit || w.AlongX == ax) continue;
                double wl = ax ? w.Y0 : w.X0, wh = ax ? w.Y1 : w.X1;
                // Skips perpendicular walls whose cross range misses the wall band, using 1 of
                // slack.
                if (wh < lo - 1 || wl > hi + 1) continue;
                double wa = ax ? w.X0 : w.Y0, wb = ax ? w.X1 : w.Y1;
                // A wall ending before the opening point raises a0 to its far face; a wall
                // starting after it lowers a1. A wall across the point changes neither. Example:
                // wall 0–5000, walls at 2000–2200 and 3800–4000, opening at 3000 gives a0=2200 and
                // a1=3800.
                if (wb <= c + 1) a0 = Math.Max(a0, wb); else if (wa >= c - 1) a1 = Math.Min(a1, wa);
            }
            // False when the bounding walls leave no positive span.
            return a1 > a0;
        }
        // tường gần điểm click nhất trong tol; (cx,cy) = điểm chiếu lên tim tường
        public static PgWall FreeWallAt(PgFloor fl, double x, double y, double tol, out double cx, out double cy)
        {
            // cx and cy are set before the null check so the out values always hold the input
            // point when no wall is found.
            cx = x; cy = y; PgWall best = null; double bd = double.MaxValue;
            if (fl == null) return null;
            foreach (PgWall w in fl.Walls)
            {
                if (w.Low) continue;
                bool ax = w.AlongX;
                double coord = ax ? (w.Y0 + w.Y1) / 2 : (w.X0 + w.X1) / 2;
                double d = Math.Abs((ax ? y : x) - coord);
                double lo = ax ? w.X0 : w.Y0, hi = ax ? w.X1 : w.Y1, u = ax ? x : y;
                // The point may lie up to 100 past either end of the wall along its length and
                // still match.
                if (u < lo - 100 || u > hi + 100) continue;
                // Distance is measured only across the wall. A strict < keeps the first of equally
                // near walls. The projected point is clamped to the wall's length, so a click 50
                // past an end snaps to that end.
                if (d < bd && d <= tol) { bd = d; best = w; cx = ax ? Math.Max(lo, Math.Min(hi, x)) : coord; cy = ax ? coord : Math.Max(lo, Math.Min(hi, y)); }
            }
            return best;
        }
        // ===== Cắt lớp: đặt tự động + lưu/đọc =====
        // khoảng cách từ vị trí cắt đến tường vuông góc gần nhất (mọi tầng)
        public static double CutClear(PgPlan p, bool alongY, double pos)
        {
            // 1e9 is returned for a null plan or when no wall qualifies, so callers read it as
            // clear.
            double best = 1e9;
            if (p == null) return best;
            foreach (PgFloor fl in p.Floors)
                foreach (PgWall w in fl.Walls)
                {
                    // Only walls whose AlongX differs from alongY are measured, using their X
                    // range for alongY and their Y range otherwise, on every floor.
                    if (w.AlongX == alongY) continue;
                    double lo = alongY ? w.X0 : w.Y0, hi = alongY ? w.X1 : w.Y1;
                    // Gap is 0 when pos lies inside the wall's range; otherwise it is the distance
                    // to the nearer edge.
                    double gap = pos < lo ? lo - pos : (pos > hi ? pos - hi : 0);
                    if (gap < best) best = gap;
                }
            return best;
        }
        // dời vị trí cắt 10–1500mm đến chỗ cách tường ≥150; không có → giữ nguyên
        public static double CutNudge(PgPlan p, bool alongY, double pos)
        {
            // Only positions with less than 100 clearance are moved, but a new spot needs at least
            // 150.
            if (p == null || CutClear(p, alongY, pos) >= 100) return pos;
            double s1 = alongY ? p.W : p.D;
            // Searches outward in 10mm steps, trying pos−d0 before pos+d0. Example: a wall band
            // 950–1050 with pos 1000 first clears 150 at d0=200, so 800 is returned ahead of 1200.
            for (double d0 = 10; d0 <= LiftShaft; d0 += 10)
                foreach (double c in new[] { pos - d0, pos + d0 })
                {
                    // Candidates must stay strictly inside the plan's W for alongY cuts, or D
                    // otherwise.
                    if (c <= 0 || c >= s1) continue;
                    if (CutClear(p, alongY, c) >= 150) return Math.Round(c / 10) * 10;
                }
            return pos;
        }
        static int CutStairHits(PgStair s, bool alongY, double pos)
        {
            int n = 0;
            // Counts stair lines that extend more than 1 past pos on both sides. If StairLines
            // throws, the count gathered so far is returned.
            try { foreach (var l in StairLines(s, new List<double[]>())) { double a = alongY ? l[0] : l[1], b = alongY ? l[2] : l[3]; if (Math.Min(a, b) < pos - 1 && Math.Max(a, b) > pos + 1) n++; } }
            catch { }
            return n;
        }
        // đích cắt qua cầu thang: nhóm ≥3 bậc cắt xuyên có tâm gần giữa nhất (thu vào mép),
        // ngược lại dải bậc thẳng hàng nhiều nhất; không có → giữa [s0,s1]
        static double CutStairAim(PgStair st, bool ay, double s0, double s1,
                                  out double lo, out double hi)
        {
            lo = s0; hi = s1; double mid = (s0 + s1) / 2;
            // Stair kinds 5 and 6, or no stair, aim at the middle of [s0,s1].
            if (st == null || st.Kind == 5 || st.Kind == 6) return mid;
            List<double[]> ln;
            try { ln = StairLines(st, new List<double[]>()); }
            catch { return mid; }
            // Expected tread length is the flight when it exceeds 300, otherwise 1000.
            double fl = st.Flight > 300 ? st.Flight : 1000;
            var groups = new Dictionary<string, List<double[]>>();      // bậc cắt xuyên theo dải
            var runs = new Dictionary<string, List<double>>();          // bậc thẳng hàng
            foreach (var s in ln)
            {
                double dx = Math.Abs(s[2] - s[0]), dy = Math.Abs(s[3] - s[1]);
                double le = Math.Max(dx, dy);
                // Keeps only axis-aligned lines within 75–125% of that length, treating them as
                // treads.
                if (Math.Min(dx, dy) > 1 || le < 0.75 * fl || le > 1.25 * fl) continue;
                bool cross = ay ? dy < 1 : dx < 1;                      // cắt xuyên: trùm dải cắt
                double a = ay ? Math.Min(s[0], s[2]) : Math.Min(s[1], s[3]);
                double b = ay ? Math.Max(s[0], s[2]) : Math.Max(s[1], s[3]);
                if (cross)
                {
                    // Treads are grouped by their span rounded to 50, so treads of the same width
                    // land in one group.
                    string gk = Math.Round(a / 50.0) + ":" + Math.Round(b / 50.0);
                    List<double[]> g;
                    if (!groups.TryGetValue(gk, out g)) groups[gk] = g = new List<double[]>();
                    g.Add(new[] { a, b });
                }
                else
                {
                    // Other treads are keyed by their offset and length rounded to 50; a is stored
                    // as their position across the cut.
                    string rk = (ay ? Math.Round(Math.Min(s[1], s[3]) / 50) : Math.Round(Math.Min(s[0], s[2]) / 50))
                                + ":" + Math.Round(le / 50);            // cùng THẲNG + cùng chiều dài
                    List<double> r;
                    if (!runs.TryGetValue(rk, out r)) runs[rk] = r = new List<double>();
                    r.Add(a);
                }
            }
            // A group needs at least 3 treads; its span is the average start and end.
            var cands = groups.Values.Where(g => g.Count >= 3)
                .Select(g => new[] { g.Average(q => q[0]), g.Average(q => q[1]) }).ToList();
            // Picks the group whose centre is nearest mid, in 50 steps, breaking ties by the lower
            // start.
            if (cands.Count > 0)                                        // đích = dải CÓ BẬC GẦN NHẤT mid
            { var best = cands.OrderBy(q => Math.Round(Math.Abs((q[0] + q[1]) / 2 - mid) / 50))
                                .ThenBy(q => q[0]).First();
              // Insets each edge by a quarter of the span, capped at 150. Example: 1000–2200 gives
              // lo 1150, hi 2050 and aim 1600.
              lo = best[0] + Math.Min(150, (best[1] - best[0]) / 4);
              hi = best[1] - Math.Min(150, (best[1] - best[0]) / 4);
              return (best[0] + best[1]) / 2; }
            // Fallback: the run of at least 3 aligned treads with the most members, spanning their
            // positions without inset.
            var runCands = runs.Values.Where(r => r.Count >= 3).ToList();
            if (runCands.Count > 0)                                     // nhiều bậc nhất, KHÔNG inset
            { var best = runCands.OrderByDescending(r => r.Count).First();
              lo = best.Min(); hi = best.Max(); return (lo + hi) / 2; }
            return mid;
        }
        // 1–4 cắt: A (dọc Y) và B (dọc X) qua cầu thang, C ngang phía rộng hơn ngoài cầu thang,
        // D dọc phía rộng hơn ngoài cầu thang; cắt cùng chiều gần nhau bị phạt
        public static List<PgCut> AutoCuts(PgPlan p, int n)
        {
            var r = new List<PgCut>();
            if (p == null || p.Floors.Count == 0) return r;
            // Any requested count is clamped to 1–4.
            n = Math.Max(1, Math.Min(4, n));
            // Uses the second floor's stair when there are more than two floors, else the first.
            // If that is null, uses the first floor that has a stair.
            PgStair st = p.Floors[p.Floors.Count > 2 ? 1 : 0].Stair ?? p.Floors.Select(f => f.Stair).FirstOrDefault(s => s != null);
            // fnd scores each candidate and returns the lowest score rounded to 10. It reads r, so
            // each cut is penalised against the cuts already added; the order of adds matters.
            Func<bool, double, double, double, bool, double> fnd = (ay, mi, hi, t, via) =>
            {
                double at = ay ? p.W : p.D, best = double.MaxValue, bp = t;
                // The first pass stays inside [mi,hi]; if nothing qualifies, the second scans the
                // whole plan 60 in from each side; if still nothing, t is returned.
                for (int pass = 0; pass < 2 && best == double.MaxValue; pass++)
                {
                    double rl = pass == 0 ? Math.Max(60, mi) : 60, rh = pass == 0 ? Math.Min(at - 60, hi) : at - 60;
                    for (double c = rl; c <= rh; c += MissTerr)
                    {
                        double gp = CutClear(p, ay, c); if (gp < 150) continue;
                        // Example: c 1500, t 1600 and clearance 300 score 30 + 200 = 230. A
                        // same-direction cut at 1000 adds 2500 more.
                        double sc = Math.Abs(c - t) * 0.3 + (gp < 400 ? (400 - gp) * 2 : 0);
                        foreach (PgCut q in r)
                            if (q.AlongY == ay && Math.Abs(q.Pos - c) < 1200)
                                sc += 3000 - Math.Abs(q.Pos - c);
                        // When via is set, each stair line crossed lowers the score by 60, up to
                        // 12 lines.
                        if (via && st != null) sc -= Math.Min(12, CutStairHits(st, ay, c)) * 60;
                        if (sc < best) { best = sc; bp = c; }
                    }
                }
                return Math.Round(bp / 10) * 10;
            };
            // Without a stair, the box defaults to 30–70% of W and 40–60% of D.
            double sa = st != null ? st.X0 : p.W * 0.3, sb = st != null ? st.X1 : p.W * 0.7;
            double sy = st != null ? st.Y0 : p.D * 0.4, sz = st != null ? st.Y1 : p.D * 0.6;
            double loA, hiA;
            double aimA = CutStairAim(st, true, sa, sb, out loA, out hiA);
            double posA = fnd(true, loA, hiA, aimA, true);
            // Look is 1 for a cut in the lower half of W, else −1.
            r.Add(new PgCut { Name = "A", AlongY = true, Pos = posA, Look = posA < p.W / 2 ? 1 : -1 });
            if (n >= 2)
            {
                double loB, hiB;
                double aimB = CutStairAim(st, false, sy, sz, out loB, out hiB);
                double posB = fnd(false, loB, hiB, aimB, true);
                r.Add(new PgCut { Name = "B", AlongY = false, Pos = posB, Look = posB < p.D / 2 ? 1 : -1 });
            }
            if (n >= 3)
            {
                // C goes in the larger of the bands before and after the stair along D, kept 300
                // inside it and aimed at its middle.
                bool front = sy >= p.D - sz;
                double c0 = front ? 0 : sz, c1 = front ? sy : p.D;
                double posC = fnd(false, c0 + 300, c1 - 300, (c0 + c1) / 2, false);
                r.Add(new PgCut { Name = "C", AlongY = false, Pos = posC, Look = posC < (sy + sz) / 2 ? 1 : -1 });
            }
            if (n >= 4)
            {
                // D goes on the side of the stair farther from its centre. If that band is under
                // 900, it uses the half of W not holding A.
                bool left = (sa + sb) / 2 < p.W / 2;
                double d0 = left ? sb : 0, d1 = left ? p.W : sa;
                if (d1 - d0 < 900)
                {
                    d0 = posA < p.W / 2 ? p.W / 2 : 0;
                    d1 = posA < p.W / 2 ? p.W : p.W / 2;
                }
                double posD = fnd(true, d0 + 200, d1 - 200, (d0 + d1) / 2, false);
                // Look is −1 when D lies past A, else 1.
                r.Add(new PgCut { Name = "D", AlongY = true, Pos = posD, Look = posD > posA ? -1 : 1 });
            }
            return r;
        }
        // "tên,D|N,vị trí,hướng;..."
        public static string CutsSave(List<PgCut> cs)
        {
            // Example: A along Y at 1234.6 with Look −1 becomes "A,D,1235,-1"; cuts are joined by
            // ";".
            return string.Join(";", cs.Select(c => c.Name + "," + (c.AlongY ? "D" : "N") + "," +
                Math.Round(c.Pos).ToString(CultureInfo.InvariantCulture) + "," + c.Look).ToArray());
        }
        public static List<PgCut> CutsParse(string s)
        {
            var r = new List<PgCut>();
            foreach (string part in (s ?? "").Split(';'))
            {
                string[] f = part.Split(',');
                double pos;
                int look;
                // Null text gives an empty list. Parts with fewer than four fields, a blank name
                // or a position that is not a number are skipped.
                if (f.Length < 4 || f[0].Trim() == "" || !double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out pos)) continue;
                // A Look that is not an integer becomes 1; afterwards any negative value maps to
                // −1 and everything else, including 0, to 1.
                if (!int.TryParse(f[3], out look)) look = 1;
                // Only "D" means along Y; any other value is read as false.
                r.Add(new PgCut { Name = f[0].Trim(), AlongY = f[1].Trim() == "D", Pos = pos, Look = look < 0 ? -1 : 1 });
                // Reading stops after four cuts, the same limit AutoCuts uses.
                if (r.Count >= 4) break;
            }
            return r;
        }
        public static string FreeName(string code)
        {
            // Cut modules are searched first, then opening modules, then general ones; the first
            // code match gives column 1, and VnName is used if none match.
            foreach (string[] m in FreeCutModules) if (m[0] == code) return m[1];
            foreach (string[] m in FreeOpenModules) if (m[0] == code) return m[1];
            foreach (string[] m in FreeModules) if (m[0] == code) return m[1];
            return VnName(code);
        }
        public static bool FreeLinked(string kind) { return kind == "THANG" || kind == "TM" || kind == "GT"; }
        public static PgFree FreeNew(PgOpt o0)
        {
            var f = new PgFree();
            f.O = o0.Clone();
            f.DoorVer = 1;
            // Adds one empty floor per level in the options, and at least one even when Levels is
            // empty.
            for (int i = 0; i < Math.Max(1, o0.Levels.Count); i++) f.Floors.Add(new PgFreeFloor());
            return f;
        }
    }
}
