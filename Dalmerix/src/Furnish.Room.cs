using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace TorvoLia
{
    public static partial class Furnish
    {
        /// <summary>Chuẩn hoá phòng chữ nhật + chuyển hở tường sang toạ độ uv.</summary>
        public static Room MakeRoom(List<Point2d> world, List<double[]> ops)
        {
            double best = -1; double th = 0;
            int N = world.Count;
            for (int i = 0; i < N; i++)
            {
                Point2d a = world[i], b = world[(i + 1) % N];
                double d = a.GetDistanceTo(b);
                if (d > best) { best = d; th = Math.Atan2(b.Y - a.Y, b.X - a.X); }
            }
            // C# % keeps the dividend's sign, so a negative remainder is lifted into [0, π/2) and
            // then folded to (-π/4, π/4]. For example, an edge at 100° gives 10°, at -60° gives
            // 30°, and at 80° gives -10°.
            th %= Math.PI / 2; if (th < 0) th += Math.PI / 2;
            if (th > Math.PI / 4) th -= Math.PI / 2;
            var r = new Room { Th = th };
            r.Poly = world.Select(p => r.L(p.X, p.Y)).ToList();
            r.U0 = r.Poly.Min(p => p.X); r.U1 = r.Poly.Max(p => p.X);
            r.V0 = r.Poly.Min(p => p.Y); r.V1 = r.Poly.Max(p => p.Y);
            // Shoelace sum; its sign depends on winding, hence the Abs below. Rectness is polygon
            // area over bounding-box area: 1 for a rectangle, and 11/12 ≈ 0.917 for a 4000×3000
            // box missing a 1000×1000 corner.
            double A = 0;
            for (int i = 0; i < N; i++)
            {
                Point2d p = r.Poly[i], q = r.Poly[(i + 1) % N];
                A += p.X * q.Y - q.X * p.Y;
            }
            r.Rectness = Math.Abs(A / 2) / ((r.U1 - r.U0) * (r.V1 - r.V0));

            // Each op needs at least six entries, and nine to carry swing data.
            foreach (var o in ops)
            {
                Point2d w = r.L(o[1], o[2]);
                double rel = o[3] - th;
                double wd = o[4];
                double need = Math.Max(o[5], 100);
                // |sin| < 0.3 means within about 17° of the u axis; only walls of that parity
                // (sides 0/2 when true, 1/3 when false) are candidates.
                bool v = Math.Abs(Math.Sin(rel)) < 0.3;       // hướng cửa theo trục uv
                // chọn tường gần nhất cùng hướng với hở
                double[] dist = { Math.Abs(w.Y - r.V0), Math.Abs(w.X - r.U1), Math.Abs(w.Y - r.V1), Math.Abs(w.X - r.U0) };
                int side = -1; double dd = double.MaxValue;
                for (int i = 0; i < 4; i++)
                    if ((i % 2 == 0) == v && dist[i] < dd) { dd = dist[i]; side = i; }
                // Openings farther than need/2 + 350 from every matching wall are dropped. With
                // need 200 the limit is 450.
                if (side < 0 || dd > need / 2 + 350) continue; // hở không rõ hướng → bỏ qua
                // u dọc theo tường: dưới 0, phải 1, trên 2, trái 3
                double t = side == 0 ? w.X - r.U0 : side == 1 ? w.Y - r.V0 : side == 2 ? r.U1 - w.X : r.V1 - w.Y;
                // Wide openings reserve half their width, and every opening reserves at least 800.
                // 2000 gives 1000, 1000 gives 1000, 600 gives 800.
                double gap = wd > 1200 ? Math.Max(wd / 2, 800) : Math.Max(wd, 800);
                double door = 0; Point2d normR = new Point2d();
                if (o.Length >= 9 && o[0] > 0.5) // cửa đã biết hướng mở
                {
                    door = o[6]; normR = r.L(o[7], o[8]);
                    // (nu, nv) is the wall's inward normal, so uPart > 0.3 means the door's normal
                    // vector points into the room.
                    double nu = side == 3 ? 1 : side == 1 ? -1 : 0, nv = side == 2 ? -1 : side == 0 ? 1 : 0;
                    double uPart = normR.X * nu + normR.Y * nv;       // hình chiếu tay cửa lên pháp tường
                    double arm = Math.Sqrt(normR.X * normR.X + normR.Y * normR.Y);
                    // vệt vung của cánh cửa phải tránh đồ
                    if (door <= 1) gap = DoorClear;
                    else if (arm < 0.5 || uPart > 0.3) gap = Math.Max(door, 800);
                    else gap = DoorClear;
                }
                // Door is read from o[0] even when the swing data is absent. T0/T1 span the
                // opening's width centred on t.
                r.Ops.Add(new Opening { Door = o[0] > 0.5, Side = side, T0 = t - wd / 2, T1 = t + wd / 2,
                    Depth = gap });
            }
            return r;
        }

        /// <summary>Hình chữ nhật đặt đồ sát một tường (t = vị trí dọc tường, tâm đồ).</summary>
        public static R2 WallRect(Room r, int s, double t, double w, double off, double d)
        {
            // off is the gap from the wall and d the depth into the room. Side 2 with t = 500 and
            // w = 1000 spans U1-1000 to U1.
            switch (s)
            {
                case 0: return new R2(r.U0 + t - w / 2, r.V0 + off, r.U0 + t + w / 2, r.V0 + off + d);
                case 1: return new R2(r.U1 - off - d, r.V0 + t - w / 2, r.U1 - off, r.V0 + t + w / 2);
                case 2: return new R2(r.U1 - t - w / 2, r.V1 - off - d, r.U1 - t + w / 2, r.V1 - off);
                default: return new R2(r.U0 + off, r.V1 - t - w / 2, r.U0 + off + d, r.V1 - t + w / 2);
            }
        }

        // trong đa giác (ray casting) — để ép hàng đồ không chọc ra khỏi phòng
        internal static bool In(Room r, Point2d p)
        {
            bool i = false; int n = r.Poly.Count;
            for (int c = 0, d = n - 1; c < n; d = c++)
            {
                var a = r.Poly[c]; var b = r.Poly[d];
                // Edges with equal Y fail the first test, so the division never sees a zero
                // denominator.
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) i = !i;
            }
            return i;
        }
        internal static bool Inside(Room r, R2 q)
        {
            // The 3 mm inset lets a box flush against a wall count as inside. Only the four
            // corners and the centre are tested.
            const double insetTol = 3;
            return In(r, new Point2d(q.U0 + insetTol, q.V0 + insetTol)) && In(r, new Point2d(q.U1 - insetTol, q.V0 + insetTol))
                && In(r, new Point2d(q.U1 - insetTol, q.V1 - insetTol)) && In(r, new Point2d(q.U0 + insetTol, q.V1 - insetTol))
                && In(r, new Point2d(q.Cu, q.Cv));
        }

        /// <summary>Chỉ khoảng cửa đi — bắt buộc trống trong mọi phương án.</summary>
        internal static List<R2> DoorOnly(Room r)
        {
            return r.Ops.Where(o => o.Door)
                .Select(o => WallRect(r, o.Side, (o.T0 + o.T1) / 2, o.T1 - o.T0 + 200, 0, o.Depth)).ToList();
        }

        /// <summary>Tâm đoạn tường chứa vị trí t; không có thì giữa tường.</summary>
        internal static double WallMid(Room r, int s, double t)
        {
            foreach (var sp in WallSpans(r, s))
            {
                if (t >= sp[0] - 1 && t <= sp[1] + 1) return (sp[0] + sp[1]) / 2;
            }
            return r.Len(s) / 2;
        }

        /// <summary>Toàn bộ đoạn thẳng của đa giác nằm trên một phía tường (toạ độ dọc tường).</summary>
        internal static List<double[]> WallSpans(Room r, int s)
        {
            var spans = new List<double[]>();
            int N = r.Poly.Count;
            Func<Point2d, double> proj = q => s == 0 ? q.X - r.U0 : s == 1 ? q.Y - r.V0 : s == 2 ? r.U1 - q.X : r.V1 - q.Y;
            for (int i = 0; i < N; i++)
            {
                Point2d a = r.Poly[i], b = r.Poly[(i + 1) % N];
                bool onSide = s == 0 ? Math.Abs(a.Y - r.V0) < 2 && Math.Abs(b.Y - r.V0) < 2
                    : s == 1 ? Math.Abs(a.X - r.U1) < 2 && Math.Abs(b.X - r.U1) < 2
                    : s == 2 ? Math.Abs(a.Y - r.V1) < 2 && Math.Abs(b.Y - r.V1) < 2
                    : Math.Abs(a.X - r.U0) < 2 && Math.Abs(b.X - r.U0) < 2;
                // Edges shorter than 1 along this side are perpendicular edges and are ignored;
                // vertices within 2 of the box side count as on it.
                if (onSide && Math.Abs(proj(a) - proj(b)) > 1)
                    spans.Add(new[] { Math.Min(proj(a), proj(b)), Math.Max(proj(a), proj(b)) });
            }
            return spans;
        }


        /// <summary>Phòng chữ L (6 đỉnh, đúng một đỉnh lõm): trả dải sâu <paramref name="depth"/> ở miệng cánh
        /// phòng không chứa cửa; <paramref name="arm"/> = cánh phòng có nhiều cửa hơn. Mơ hồ → null.</summary>
        internal static R2 ArmMouth(Room r, List<R2> doorZones, double depth) => ArmMouth(r, doorZones, depth, out _);
        internal static R2 ArmMouth(Room r, List<R2> doorZones, double depth, out R2 arm)
        {
            arm = null;
            // Must be an L: six vertices, exactly one strictly inside the bounding box (the
            // concave corner), and exactly one inset box corner outside.
            if (r.Poly == null || r.Poly.Count != 6) return null;
            List<Point2d> corners = r.Poly.Where(p => p.X > r.U0 + 1 && p.X < r.U1 - 1 && p.Y > r.V0 + 1 && p.Y < r.V1 - 1).ToList();
            if (corners.Count != 1) return null;
            double cu = corners[0].X, cv = corners[0].Y;
            const double RG = Furnish.RG;
            var oc = new[] { new Point2d(r.U0 + RG, r.V0 + RG), new Point2d(r.U1 - RG, r.V0 + RG),
                new Point2d(r.U1 - RG, r.V1 - RG), new Point2d(r.U0 + RG, r.V1 - RG) };
            var outside = Enumerable.Range(0, 4).Where(i => !In(r, oc[i])).ToList();
            if (outside.Count != 1) return null; // cần đúng MỘT góc hộp bao nằm ngoài phòng
            // tightS/tightY record which u and v half holds the missing corner. They decide which
            // arm each rectangle covers and on which side of the concave corner each strip lies.
            bool tightS = outside[0] == 1 || outside[0] == 2, tightY = outside[0] == 2 || outside[0] == 3;
            var areaA = new R2(tightS ? r.U0 : cu, tightY ? cv : r.V0, tightS ? cu : r.U1, tightY ? r.V1 : cv);
            var areaS = new R2(tightS ? r.U0 : cu, tightY ? cv - depth : cv, tightS ? cu : r.U1, tightY ? cv : cv + depth);
            var areaL = new R2(tightS ? cu : r.U0, tightY ? r.V0 : cv, tightS ? r.U1 : cu, tightY ? cv : r.V1);
            var areaQ = new R2(tightS ? cu - depth : cu, tightY ? r.V0 : cv, tightS ? cu : cu + depth, tightY ? cv : r.V1);
            // Doors count toward an arm when their zone centre is within 300 of it.
            Func<R2, int> arms = a => doorZones.Count(z => z.Cu > a.U0 - 300 && z.Cu < a.U1 + 300 && z.Cv > a.V0 - 300 && z.Cv < a.V1 + 300);
            int nA = arms(areaA), nS = arms(areaL);
            if (nA == nS) return null; // hai cánh có số cửa bằng nhau — chưa rõ hướng vào
            arm = nA > nS ? areaA : areaL;
            // The strip returned belongs to the arm with fewer doors; arm receives the other arm.
            return nA > nS ? areaS : areaQ;
        }

        /// <summary>Vùng phải để trống: mọi khoảng cửa đi + vật cản của phòng.</summary>
        internal static List<R2> DoorZones(Room r)
        {
            var list = DoorOnly(r);
            list.AddRange(r.Obst);
            return list;
        }

        /// <summary>Các đoạn tường khả dụng: trừ mọi hở tường (nới thêm margin hai bên).</summary>
        static List<double[]> Free(Room r, int s, bool noWin, double margin = 100)
        {
            var spans = new List<double[]> { new[] { 0.0, r.Len(s) } };
            foreach (var o in r.Ops.Where(oo => oo.Side == s && !(noWin && oo.Win)))
            {
                double lo = o.T0 - margin, hi = o.T1 + margin;
                var nxt = new List<double[]>();
                foreach (var sp in spans)
                {
                    if (hi <= sp[0] || lo >= sp[1]) { nxt.Add(sp); continue; }
                    if (lo > sp[0]) nxt.Add(new[] { sp[0], lo });
                    if (hi < sp[1]) nxt.Add(new[] { hi, sp[1] });
                }
                spans = nxt;
            }
            // Pieces shorter than 200 are discarded; FreeBand below requires strictly more than
            // 200.
            return spans.Where(q => q[1] - q[0] >= 200).ToList();
        }

        /// <summary>Đoạn tường trống để đặt đồ sâu <paramref name="depth"/>, trừ thêm vùng cửa/vật cản chạm dải.</summary>
        internal static List<double[]> FreeBand(Room r, int s, double depth, bool noWin = false, double margin = 50)
        {
            var spans = Free(r, s, noWin, margin: margin);
            var zone = WallRect(r, s, r.Len(s) / 2, r.Len(s), 0, depth); // dải đặt đồ sát tường
            foreach (var z in DoorZones(r))
            {
                if (!zone.Hit(z, 1)) continue;
                double t0, t1;
                switch (s)
                {
                    case 0: t0 = z.U0 - r.U0; t1 = z.U1 - r.U0; break;
                    case 1: t0 = z.V0 - r.V0; t1 = z.V1 - r.V0; break;
                    case 2: t0 = r.U1 - z.U1; t1 = r.U1 - z.U0; break;
                    default: t0 = r.V1 - z.V1; t1 = r.V1 - z.V0; break;
                }
                var sp = new List<double[]>();
                foreach (var q in spans)
                {
                    // Keeps a 10 gap on each side of a door or obstacle zone cut from the band.
                    if (t1 + 10 <= q[0] || t0 - 10 >= q[1]) { sp.Add(q); continue; }
                    if (t0 - 10 > q[0]) sp.Add(new[] { q[0], t0 - 10 });
                    if (t1 + 10 < q[1]) sp.Add(new[] { t1 + 10, q[1] });
                }
                spans = sp;
            }
            return spans.Where(g => g[1] - g[0] > 200).ToList();
        }

        internal static bool WinOn(Room r, int s, double a, double b)
        { return r.Ops.Any(o => o.Win && o.Side == s && o.T0 < b && o.T1 > a); }

        internal static bool DoorFacing(Room r, R2 box, int s)
        {
            return r.Ops.Where(o => o.Door && (o.Side + 2) % 4 == s).Any(o =>
            {
                R2 door = WallRect(r, o.Side, (o.T0 + o.T1) / 2, o.T1 - o.T0, 0, 10);
                // The door on the opposite wall must overlap the box by more than 50 along the
                // axis.
                return s % 2 == 0 ? door.U0 < box.U1 - 50 && box.U0 < door.U1 - 50
                    : door.V0 < box.V1 - 50 && box.V0 < door.V1 - 50;
            });
        }

        public static List<string> LockedKeys(Opts o)
        {
            var k = new List<string>();
            if (o.Bed >= 0) k.Add("GIUONG");
            if (o.Sofa > 0) k.Add("SOFA");
            if (o.Table > 0) k.Add("BAN_TRA");
            if (o.Arm >= 2) k.Add("GHE_DON");
            // Matching is by ordinal prefix, so both spellings are listed; "SEN" also matches any
            // key beginning with it.
            if (o.Seats > 0) { k.Add("BAN_AN"); k.Add("BANAN"); k.Add("GHE_AN"); k.Add("GHEAN"); }
            if (o.BathMode > 0) { k.Add("BON_TAM"); k.Add("SEN"); k.Add("KHUTAM"); k.Add("VACHTAM"); k.Add("VACHLUA"); }
            return k;
        }
        static bool IsKey(Spec sp, IEnumerable<string> keys)
        {
            return sp != null && sp.Key != null && keys.Any(k => sp.Key.StartsWith(k, StringComparison.Ordinal));
        }

        /// <summary>Chữ ký kích thước đồ khoá — đổi size giường/sofa... thì signature khác.</summary>
        public static string ModelSig(Layout l, Opts o)
        {
            var keys = LockedKeys(o);
            if (keys.Count == 0) return null;
            // && binds tighter than ||: unparameterised items except TV, plus locked items.
            // Ordinal sorting makes the signature independent of item order.
            return string.Join(";", l.Items.Where(p => p.S != null && (p.S.Param == null && p.S.Key != "TV" || IsKey(p.S, keys))).Select(p =>
            {
                // Parametric sizes are compared in RG units, so sizes rounding to the same unit
                // share a signature.
                return p.S.Param != null ? p.S.Key + "|" + Math.Round(p.S.W / RG) + "x" + Math.Round(p.S.D / RG)
                    : p.S.Key + "|" + p.S.Name;
            }).OrderBy(x => x, StringComparer.Ordinal));
        }

        /// <summary>Phương án có đủ mọi đồ đã khoá theo tuỳ chọn không.</summary>
        public static bool HasLocked(Layout l, Opts o)
        {
            Func<string, bool> has = k => l.Items.Any(p => IsKey(p.S, new[] { k }));
            if (o.Bed >= 0 && !has("GIUONG")) return false;
            if (o.Sofa > 0 && !has("SOFA")) return false;
            if (o.Table > 0 && !has("BAN_TRA")) return false;
            if (o.Arm >= 2 && !has("GHE_DON")) return false;
            // The chair count must equal Seats exactly, not merely reach it.
            if (o.Seats > 0 && l.Items.Count(p => IsKey(p.S, new[] { "GHE_AN", "GHEAN" })) != o.Seats) return false;
            // Mode 1 needs a shower area and forbids both screen kinds; mode 2 accepts any screen
            // or a shower head.
            if (o.BathMode == 1 && (!has("KHUTAM") || has("VACHTAM") || has("VACHLUA"))) return false;
            if (o.BathMode == 2 && !has("VACHTAM") && !has("VACHLUA") && !has("SEN")) return false;
            if (o.BathMode == 3 && !has("BON_TAM")) return false;
            return true;
        }

        /// <summary>Diện tích phòng (m²) = hộp bao × độ vuông (kẹp 0.5..1).</summary>
        public static double AreaM2(Room r)
        {
            // A 3000×4000 room with Rectness 1 gives 12 m²; Rectness is clamped to 0.5..1 before
            // use.
            return (r.U1 - r.U0) * (r.V1 - r.V0) * Math.Max(0.5, Math.Min(1, r.Rectness)) / 1e6;
        }

        public static double MinDim(Room r)
        {
            return Math.Min(r.U1 - r.U0, r.V1 - r.V0);
        }

        /// <summary>Giường đơn từ thư viện (nếu không có thì tham số 1200/1400×2000), rồi giường đôi.</summary>
        public static List<Spec> BedList(Database db)
        {
            var L = LibSpecs(db, "GIUONG_DON").OrderBy(b => b.W).ToList();
            if (L.Count == 0) L = new List<Spec> { Param(db, "GIUONGDON", 1200, 2000), Param(db, "GIUONGDON", 1400, 2000) };
            L.AddRange(LibSpecs(db, "GIUONG_DOI").OrderBy(b => b.W));
            return L;
        }
        /// <summary>Chiều rộng nệm lấy từ Props ("RONG NEM = ..."); không có thì dùng chiều rộng giường.</summary>
        public static double BedSize(Spec b)
        {
            // Parsed with the invariant culture, so the decimal point is always '.'.
            Match m = b.Props == null ? null : Regex.Match(Ids.Plain(b.Props).ToUpperInvariant(), @"RONG NEM\s*=\s*(\d+(?:\.\d+)?)");
            double v;
            return m != null && m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out v) ? v : b.W;
        }

        static Pl Place(Room r, Spec s, int side, double t, double off = 0)
        {
            return new Pl { S = s, Side = side, T = t, Off = off, Box = WallRect(r, side, t, s.W, off, s.D) };
        }

        static bool Ok(Room r, Pl p, IEnumerable<Pl> others, List<R2> keep)
        {
            if (!Inside(r, p.Box)) return false;                 // KHÔNG chọc ra khỏi phòng
            // Only pieces within 100 of the wall are checked against open wall openings.
            if (p.Off < 100 && OnOpen(r, p)) return false;
            if (others.Any(o => o.Box.Hit(p.Box, 1))) return false;
            if (keep.Any(z => z.Hit(p.Box, 1))) return false;
            return true;
        }

        /// <summary>Đồ có che một hở mở trên cùng tường không.</summary>
        static bool OnOpen(Room r, Pl p)
        {
            double a = p.T - p.S.W / 2, b = p.T + p.S.W / 2;
            return r.Ops.Any(o => o.Open && o.Side == p.Side && o.T0 < b - 1 && o.T1 > a + 1);
        }

        internal static string SideName(int s)
        {
            switch (s) { case 2: return "trên"; case 1: return "phải"; case 0: return "dưới"; default: return "trái"; }
        }
        /// <summary>
        /// Invariant culture so the text has no locale-specific digits or separators.
        /// </summary>
        internal static string Mm(double v) { return Math.Round(v).ToString(CultureInfo.InvariantCulture); }

        /// <summary>Các phương án phòng ngủ; tự chọn cỡ giường theo diện tích nếu chưa chọn giường.</summary>
        public static List<Layout> Bedroom(Autodesk.AutoCAD.DatabaseServices.Database db, Room r, Opts o, List<Spec> beds)
        {
            double area = AreaM2(r);
            // Under 9 m² gives 1400, under 12 m² gives 1600, otherwise 1800. Any room under 2700
            // on its short side is capped at 1400.
            double want = area < 9 ? 1400 : area < 12 ? 1600 : 1800;
            if (MinDim(r) < 2700) want = Math.Min(want, 1400);
            // An out-of-range Bed index is treated like no bed chosen.
            bool auto = o.Bed < 0 || o.Bed >= beds.Count;
            var types = auto
                ? beds.GroupBy(b => Math.Round(BedSize(b) / 100)).Select(g => g.First()).ToList()
                : new List<Spec> { beds[o.Bed] };
            var results = new List<Layout>();
            foreach (var bed in types)
                results.AddRange(BedroomWith(db, r, o, bed, area, auto ? want : 0));
            // mỗi Tag một phương án đầu tiên lên trước, phần còn lại theo sau
            var pool = Top(results, 100000); var firsts = pool.GroupBy(l => l.Tag).Select(g => g.First()).ToList();
            // Max ≤ 0 falls back to 6 layouts.
            return firsts.Concat(pool.Where(l => !firsts.Contains(l))).Take(o.Max > 0 ? o.Max : 6).ToList();
        }

    }
}
