using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace TorvoLia
{
    public static partial class Furnish
    {
        // Spec theo bản vẽ (khoá bắt đầu bằng DbKey) — giữ cùng một đối tượng giữa các lần sinh phương án.
        static readonly Dictionary<string, Spec> specCache = new Dictionary<string, Spec>();
        // Block thư viện đã nhập vào từng bản vẽ (Clean chỉ xoá trong tập này).
        static readonly Dictionary<Database, HashSet<ObjectId>> imported = new Dictionary<Database, HashSet<ObjectId>>();
        /// <summary>Cửa đi có block trong bản vẽ (khoá = handle block cửa) → bề rộng cánh; Obstacles ghi lại.</summary>
        internal static readonly Dictionary<string, double> DoorM = new Dictionary<string, double>();

        // ─── Mẫu đồ ───
        /// <summary>Các mẫu của một LOẠI trong danh mục (DMNT): block thư viện; thiếu block thì vẽ khung theo cỡ ước.</summary>
        public static List<Spec> LibSpecs(Database db, string group)
        {
            var list = new List<Spec>();
            foreach (var row in FurnCat.Cached().Where(x => x.Type == group && !x.IsTemplate))
            {
                string key = DbKey(db) + "L|" + group + "|" + row.File + "|" + row.Block + "|" + row.State + "|" + row.Props;
                Spec s;
                if (!specCache.TryGetValue(key, out s))
                {
                    double w, d;
                    PlanFurn.Approx(group, row.State, row.Props, out w, out d);
                    s = new Spec { Key = group, File = row.File, Block = row.Block, State = row.State, Props = row.Props, Back = row.Back,
                        Name = row.Block + Detail(row), Id = "L:" + row.File + ":" + row.Block + ":" + row.State + ":" + row.Props, W = w, D = d };
                    Ensure(db, s);
                    specCache[key] = s;
                }
                list.Add(s);
            }
            return list;
        }

        // phần phân biệt các dòng cùng block: trạng thái (bỏ "Mặt bằng") + thông số
        static string Detail(FurnCat.Row row)
        {
            string st = (row.State ?? "").Replace("Mặt bằng", "").Trim(' ', '-');
            string t = string.Join(", ", new[] { st, row.Props ?? "" }.Where(x => x != ""));
            return t == "" ? "" : " [" + t + "]";
        }

        /// <summary>Món theo kích thước (tủ áo, tab, bàn học, khu tắm...): w dọc tường × d sâu.</summary>
        public static Spec Param(Database db, string kind, double w, double d)
        {
            string key = DbKey(db) + "P|" + kind + "|" + Mm(w) + "x" + Mm(d);
            Spec s;
            if (specCache.TryGetValue(key, out s)) return s;
            s = new Spec { Key = kind, Param = kind, W = w, D = d, Back = 2,
                Name = FurnLive.Label(new Spec { Key = kind, Name = kind }) + " " + Mm(w) + "×" + Mm(d),
                Id = "P:" + kind + ":" + Mm(w) + "x" + Mm(d) };
            // dòng mẫu trong danh mục + block có trong thư viện: dùng block động, điền thông số theo cỡ
            var row = FurnCat.Cached().FirstOrDefault(x => x.Type == kind && x.IsTemplate);
            if (row != null && !string.IsNullOrEmpty(row.File) && LibStore.Exists(row.File))
            { s.File = row.File; s.Block = row.Block; s.Back = row.Back; s.State = FurnCat.Fill(row.State, w, d); s.Props = FurnCat.Fill(row.Props, w, d); }
            Ensure(db, s);
            specCache[key] = s;
            return s;
        }

        /// <summary>Bảo đảm mẫu có block trong bản vẽ (nhập từ thư viện) hoặc có hình tự vẽ.</summary>
        public static void Ensure(Database db, Spec s)
        {
            if (s == null || s.Geo != null) return;
            if (!s.Btr.IsNull && s.Btr.IsValid && !s.Btr.IsErased) return;
            if (!string.IsNullOrEmpty(s.Block))
            {
                // block đã biết là không có trong thư viện: không đọc lại file (ghi trong specCache, Forget / Clean bỏ đi)
                string miss = DbKey(db) + "N|" + s.File + "|" + s.Block;
                if (!specCache.ContainsKey(miss))
                    try { if (!string.IsNullOrEmpty(s.File)) ImportMany(db, s.File, new[] { s.Block }); }
                    catch (Exception ex) { RibbonUi.Log("Furnish nap " + s.File + "/" + s.Block + ": " + ex.Message); }
                using (Transaction t = db.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForRead);
                    if (bt.Has(s.Block)) s.Btr = bt[s.Block];
                    t.Commit();
                }
                if (s.Btr.IsNull) specCache[miss] = new Spec { Key = s.Key };
                double x0, y0, x1, y1;
                if (!s.Btr.IsNull && Extents(db, s.Btr, out x0, out y0, out x1, out y1))
                {
                    // Món theo kích thước, hay block động ghi cỡ trong thông số (Ø trong trạng thái): giữ cỡ đó; không thì
                    // cỡ đo trên block: W dọc tường (mặt tựa TREN/DUOI → theo X), D sâu.
                    bool sized = s.Param != null || (Regex.IsMatch(s.Props ?? "", @"=\s*\d") || (s.State ?? "").Contains("Ø"));
                    bool along = s.Back % 2 == 0;
                    if (!sized) { s.W = along ? x1 - x0 : y1 - y0; s.D = along ? y1 - y0 : x1 - x0; }
                    return;
                }
                s.Btr = ObjectId.Null;
            }
            // không có block: khung tự vẽ, mặt tựa tường ở y = 0
            s.Back = 2;
            s.Geo = Items(s.Param ?? s.Key, s.W, s.D).ToList();
        }

        /// <summary>Khung bao các đối tượng hiện trong định nghĩa block.</summary>
        public static bool Extents(Database db, ObjectId btr, out double x0, out double y0, out double x1, out double y1)
        {
            x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue;
            if (db == null || btr.IsNull || !btr.IsValid || btr.IsErased) return false;
            using (Transaction t = db.TransactionManager.StartOpenCloseTransaction())
            {
                var b = t.GetObject(btr, OpenMode.ForRead) as BlockTableRecord;
                if (b != null)
                    foreach (ObjectId id in b)
                    {
                        var e = t.GetObject(id, OpenMode.ForRead) as Entity;
                        if (e == null || !e.Visible || e is AttributeDefinition) continue;
                        try
                        {
                            var ex = e.GeometricExtents;
                            x0 = Math.Min(x0, ex.MinPoint.X); y0 = Math.Min(y0, ex.MinPoint.Y);
                            x1 = Math.Max(x1, ex.MaxPoint.X); y1 = Math.Max(y1, ex.MaxPoint.Y);
                        }
                        catch { }
                    }
                t.Commit();
            }
            return x1 > x0 && y1 > y0;
        }

        /// <summary>Khoảng cách giữa hai hình chữ nhật (0 khi chạm / chồng).</summary>
        public static double Dist(R2 a, R2 b)
        {
            double du = Math.Max(0, Math.Max(a.U0 - b.U1, b.U0 - a.U1)), dv = Math.Max(0, Math.Max(a.V0 - b.V1, b.V0 - a.V1));
            return Math.Sqrt(du * du + dv * dv);
        }

        /// <summary>Hộp b nới thêm d về phía trước (phía quay vào phòng, ngược với tường side).</summary>
        static R2 Grow(R2 b, int side, double d)
        {
            switch (((side % 4) + 4) % 4)
            {
                case 0: return new R2(b.U0, b.V0, b.U1, b.V1 + d);
                case 1: return new R2(b.U0 - d, b.V0, b.U1, b.V1);
                case 2: return new R2(b.U0, b.V0 - d, b.U1, b.V1);
                default: return new R2(b.U0, b.V0, b.U1 + d, b.V1);
            }
        }

        /// <summary>n phương án điểm cao nhất, bỏ phương án trùng (n ≤ 0: 8).</summary>
        internal static List<Layout> Top(List<Layout> all, int n)
        {
            var seen = new HashSet<string>();
            return all.OrderByDescending(l => l.Score).Where(l => seen.Add(FurnLive.Key(l))).Take(n > 0 ? n : 8).ToList();
        }

        // ─── Đặt sát tường có khoảng trống ───
        /// <summary>
        /// Các chỗ đặt s sát tường: tâm cách tường / vật bên ≥ half (cả hai phía), trống phía trước ≥ front,
        /// không chạm vật khác, vùng cửa và vùng giữ keep.
        /// </summary>
        static List<Pl> Candidates(Room r, Spec s, List<Pl> others, List<R2> doors, double half, double front, R2[] keep)
        {
            var outp = new List<Pl>();
            double hw = Math.Max(s.W / 2, half);
            var solid = others.Select(x => x.Box).ToList();
            for (int side = 0; side < 4; side++)
            {
                if (s.D + front > r.Across(side) + 1) continue;
                foreach (var band in FreeBand(r, side, s.D, true, RG))
                {
                    if (band[1] - band[0] < 2 * hw - 1) continue;
                    var ts = new List<double> { band[0] + hw, band[1] - hw, (band[0] + band[1]) / 2 };
                    for (double t = band[0] + hw + 300; t < band[1] - hw - 150; t += 300) ts.Add(t);
                    foreach (double t in ts.Select(x => Math.Round(x)).Distinct())
                    {
                        var p = Place(r, s, side, t, 0);
                        if (!Inside(r, p.Box) || OnOpen(r, p)) continue;
                        if (solid.Any(z => z.Hit(p.Box, 1)) || doors.Any(z => z.Hit(p.Box, 1)) || keep.Any(z => z.Hit(p.Box, 1))) continue;
                        // khoảng hai bên (tâm → tường / vật) và khoảng trước món
                        if (half > s.W / 2)
                        {
                            var sideZ = WallRect(r, side, t, 2 * half, 0, s.D);
                            if (!Inside(r, sideZ) || solid.Any(z => z.Hit(sideZ)) || keep.Any(z => z.Hit(sideZ))) continue;
                        }
                        if (front > 0)
                        {
                            var fz = WallRect(r, side, t, s.W, s.D, front);
                            if (!Inside(r, fz) || solid.Any(z => z.Hit(fz)) || keep.Any(z => z.Hit(fz))) continue;
                        }
                        outp.Add(p);
                    }
                }
            }
            return outp;
        }

        /// <summary>
        /// Thử các bậc khoảng trống {nửa bề ngang, phía trước} từ rộng tới chật; stack nhận chỉ số bậc của từng chỗ.
        /// Một chỗ chỉ tính ở bậc rộng nhất nó đạt.
        /// </summary>
        static List<Pl> Tiered(Room r, Spec s, List<Pl> solid, List<R2> doors, double[][] tiers, List<int> stack, R2[] keep)
        {
            var outp = new List<Pl>();
            var seen = new HashSet<string>();
            for (int i = 0; i < tiers.Length; i++)
                foreach (var p in Candidates(r, s, solid, doors, tiers[i][0], tiers[i][1], keep ?? new R2[0]))
                    if (seen.Add(p.Side + ":" + Math.Round(p.T / RG))) { outp.Add(p); stack.Add(i); }
            return outp;
        }

        // ─── Phòng ăn ───
        /// <summary>Bàn ăn giữa phòng (hoặc lệch về một tường), ghế hai bên dài (8 chỗ thêm hai đầu); lối sau ghế ≥ 600.</summary>
        public static List<Layout> Dining(Database db, Room r, Opts o)
        {
            var outL = new List<Layout>();
            var dz = DoorZones(r);
            double area = AreaM2(r);
            var tables = LibSpecs(db, "BAN_AN");
            if (tables.Count == 0) tables = new List<Spec> { Param(db, "BANAN", 1200, 800), Param(db, "BANAN", 1600, 900), Param(db, "BANAN", 2000, 1000) };
            var chair = LibSpecs(db, "GHE_AN").FirstOrDefault() ?? Param(db, "GHEAN", 460, 480);
            Func<Spec, int> seats = t =>
            {
                var m = Regex.Match((t.Props ?? "") + ";" + (t.Name ?? ""), @"(\d+)\s*ghế");
                return m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : t.W <= 1300 ? 4 : t.W <= 1800 ? 6 : 8;
            };
            int want = o.Seats > 0 ? o.Seats : area < 9 ? 4 : area < 14 ? 6 : 8;
            // cỡ đúng số chỗ trước; phòng chật thì lùi dần về bàn nhỏ hơn
            var order = tables.OrderBy(t => Math.Abs(seats(t) - want)).ThenByDescending(t => t.W).ToList();
            const double tuck = 100, walk = 600, good = 900;
            foreach (var t in order)
            {
                int n = o.Seats > 0 ? o.Seats : seats(t);
                int ends = n >= 8 ? 2 : 0, perSide = (n - ends) / 2;
                for (int ori = 0; ori < 2; ori++)
                {
                    // ori 0: cạnh dài dọc u; 1: dọc v
                    double lu = ori == 0 ? t.W : t.D, lv = ori == 0 ? t.D : t.W;
                    double cd = chair.D - tuck;
                    // nửa bàn + ghế kéo ra + lối đi sau ghế, theo từng trục
                    double needU = lu / 2 + (ori == 1 || ends > 0 ? cd : 0) + walk, needV = lv / 2 + (ori == 0 || ends > 0 ? cd : 0) + walk;
                    double mu = (r.U0 + r.U1) / 2, mv = (r.V0 + r.V1) / 2;
                    var us = new[] { mu, r.U0 + needU + 150, r.U1 - needU - 150 }.Where(x => x >= r.U0 + needU - 1 && x <= r.U1 - needU + 1).Distinct().ToList();
                    var vs = new[] { mv, r.V0 + needV + 150, r.V1 - needV - 150 }.Where(x => x >= r.V0 + needV - 1 && x <= r.V1 - needV + 1).Distinct().ToList();
                    foreach (double cu in us) foreach (double cv in vs)
                    {
                        var tb = new R2(cu - lu / 2, cv - lv / 2, cu + lu / 2, cv + lv / 2);
                        var items = new List<Pl> { new Pl { S = t, Side = ori == 0 ? 0 : 1, T = ori == 0 ? cu - r.U0 : cv - r.V0, Off = 1e6, Box = tb } };
                        var backs = new List<R2>();
                        // ghế dọc hai cạnh dài: lưng quay ra tường phía ấy
                        double along = ori == 0 ? lu : lv;
                        for (int k = 0; k < perSide; k++)
                            foreach (int sgn in new[] { -1, 1 })
                            {
                                double a = -along / 2 + along * (k + 0.5) / perSide;
                                R2 cb; int side;
                                if (ori == 0) { double y0 = sgn < 0 ? tb.V0 + tuck - chair.D : tb.V1 - tuck; cb = new R2(cu + a - chair.W / 2, y0, cu + a + chair.W / 2, y0 + chair.D); side = sgn < 0 ? 0 : 2; }
                                else { double x0 = sgn < 0 ? tb.U0 + tuck - chair.D : tb.U1 - tuck; cb = new R2(x0, cv + a - chair.W / 2, x0 + chair.D, cv + a + chair.W / 2); side = sgn < 0 ? 3 : 1; }
                                items.Add(new Pl { S = chair, Side = side, T = a, Off = 1e6, Box = cb });
                                backs.Add(Grow(cb, (side + 2) % 4, walk));
                            }
                        for (int e = 0; e < ends; e++)
                        {
                            int sgn = e == 0 ? -1 : 1; R2 cb; int side;
                            if (ori == 0) { double x0 = sgn < 0 ? tb.U0 + tuck - chair.D : tb.U1 - tuck; cb = new R2(x0, cv - chair.W / 2, x0 + chair.D, cv + chair.W / 2); side = sgn < 0 ? 3 : 1; }
                            else { double y0 = sgn < 0 ? tb.V0 + tuck - chair.D : tb.V1 - tuck; cb = new R2(cu - chair.W / 2, y0, cu + chair.W / 2, y0 + chair.D); side = sgn < 0 ? 0 : 2; }
                            items.Add(new Pl { S = chair, Side = side, T = 0, Off = 1e6, Box = cb });
                            backs.Add(Grow(cb, (side + 2) % 4, walk));
                        }
                        if (!items.All(p => Inside(r, p.Box)) || items.Any(p => dz.Any(z => z.Hit(p.Box, 1)))) continue;
                        // lối sau ghế: trong phòng, không vướng vật cản sẵn có
                        if (!backs.All(b => Inside(r, b)) || backs.Any(b => r.Obst.Any(z => z.Hit(b)))) continue;
                        double cl = Math.Min(Math.Min(tb.U0 - r.U0, r.U1 - tb.U1), Math.Min(tb.V0 - r.V0, r.V1 - tb.V1));
                        double sc = 100 - Math.Abs(n - want) * 3 + (cl - chair.D >= good ? 6 : cl - chair.D >= 750 ? 2 : 0);
                        if ((ori == 0) == (r.U1 - r.U0 >= r.V1 - r.V0)) sc += 4;                 // bàn dọc theo chiều dài phòng
                        if (Math.Abs(cu - mu) < 1 && Math.Abs(cv - mv) < 1) sc += 3;              // giữa phòng
                        var dc = DoorOnly(r).FirstOrDefault();
                        if (dc != null && Dist(tb, dc) < 900) sc -= 4;                            // sát lối vào
                        string where = Math.Abs(cu - mu) < 1 && Math.Abs(cv - mv) < 1 ? "giữa phòng"
                            : "lệch về tường " + SideName(Math.Abs(cu - mu) > 1 ? (cu < mu ? 3 : 1) : (cv < mv ? 0 : 2));
                        outL.Add(new Layout { Items = items, Score = sc,
                            Tag = ori + "|" + t.Name + "|" + Math.Round(cu / RG) + "," + Math.Round(cv / RG),
                            Desc = "bàn ăn " + Mm(t.W) + "×" + Mm(t.D) + " " + (items.Count - 1) + " chỗ, " + where + (ori == 0 ? ", dọc tường dưới" : ", dọc tường trái") });
                    }
                }
                if (o.Seats > 0 && outL.Count > 0) break;
            }
            return Diverse(outL, o.Max > 0 ? o.Max : 6, l => l.Tag.Split('|')[0], l => l.Tag.Substring(0, l.Tag.LastIndexOf('|')), l => l.Tag);
        }

        // ─── Đồ sẵn có / cạnh hở ───
        /// <summary>Món nội thất của loại phòng khác nằm trong phòng: giữ nguyên, thêm vào vật cản (kèm khoảng clear phía trước).</summary>
        public static int Obstacles(Database db, Room r, string kind, double clear)
        {
            int n = 0;
            using (Transaction t = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    var br = t.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br == null) continue;
                    string[] x = null;
                    using (var rb = br.GetXDataForApplication(App))
                        if (rb != null) x = rb.AsArray().Where(v => v.TypeCode == 1000).Select(v => Convert.ToString(v.Value, CultureInfo.InvariantCulture)).ToArray();
                    if (x == null) { DoorOf(t, db, r, br); continue; }
                    if (x.Length > 1 && x[1] == kind) continue;              // cùng loại phòng: Commit sẽ thay
                    var box = UvBox(db, r, br);
                    if (box == null || !In(r, new Point2d(box.Cu, box.Cv))) continue;
                    int side;
                    if (clear > 0 && x.Length > 2 && int.TryParse(x[2], out side) && side >= 0) box = Grow(box, side, clear);
                    r.Obst.Add(box); n++;
                }
                t.Commit();
            }
            return n;
        }

        // block cửa đi (KT_OPENING / lớp cửa đi) trùng một cửa của phòng: ghi handle vào FGuid, bề rộng vào DoorM
        static void DoorOf(Transaction t, Database db, Room r, BlockReference br)
        {
            bool door;
            using (var rb = br.GetXDataForApplication("KT_OPENING")) door = rb != null;
            string ly = (br.Layer ?? "").ToUpperInvariant();
            if (!door && !(ly.Contains("CUA-DI") || ly.Contains("CUA_DI") || ly.Contains("DOOR"))) return;
            var b = UvBox(db, r, br);
            if (b == null) return;
            foreach (var op in r.Ops.Where(o => o.Door))
            {
                double t0, t1, dw;
                switch (op.Side)
                {
                    case 0: t0 = b.U0 - r.U0; t1 = b.U1 - r.U0; dw = Math.Abs(b.Cv - r.V0); break;
                    case 1: t0 = b.V0 - r.V0; t1 = b.V1 - r.V0; dw = Math.Abs(b.Cu - r.U1); break;
                    case 2: t0 = r.U1 - b.U1; t1 = r.U1 - b.U0; dw = Math.Abs(b.Cv - r.V1); break;
                    default: t0 = r.V1 - b.V1; t1 = r.V1 - b.V0; dw = Math.Abs(b.Cu - r.U0); break;
                }
                if (dw > 1200 || t1 < op.T0 + 50 || t0 > op.T1 - 50) continue;
                op.FGuid = br.Handle.ToString();
                DoorM[op.FGuid] = op.T1 - op.T0;
            }
        }

        // khung uv của một block đặt trong bản vẽ
        static R2 UvBox(Database db, Room r, BlockReference br)
        {
            double x0, y0, x1, y1;
            Point3d[] c;
            if (Extents(db, br.BlockTableRecord, out x0, out y0, out x1, out y1))
                c = new[] { new Point3d(x0, y0, 0), new Point3d(x1, y0, 0), new Point3d(x1, y1, 0), new Point3d(x0, y1, 0) }.Select(p => p.TransformBy(br.BlockTransform)).ToArray();
            else
            {
                try { var e = br.GeometricExtents; c = new[] { e.MinPoint, new Point3d(e.MaxPoint.X, e.MinPoint.Y, 0), e.MaxPoint, new Point3d(e.MinPoint.X, e.MaxPoint.Y, 0) }; }
                catch { return null; }
            }
            var uv = c.Select(p => r.L(p.X, p.Y)).ToList();
            return new R2(uv.Min(p => p.X), uv.Min(p => p.Y), uv.Max(p => p.X), uv.Max(p => p.Y));
        }

        /// <summary>
        /// Dò tường (lớp có TUONG / WALL / COT) dọc bốn cạnh phòng; đoạn ≥ 300 không có tường thành hở (Open).
        /// Trả số đoạn hở, -1 khi quanh khung không có tường nào.
        /// </summary>
        public static int OpenSides(Database db, Room r, List<Point2d> pts)
        {
            const double near = 400, step = 50;
            var segs = new List<Point2d[]>();
            double pad = 1000;
            using (Transaction t = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    var e = t.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null) continue;
                    string ly = (e.Layer ?? "").ToUpperInvariant();
                    if (!(ly.Contains("TUONG") || ly.Contains("WALL") || ly.Contains("COT"))) continue;
                    foreach (var sg in Segs(e))
                    {
                        var a = r.L(sg[0].X, sg[0].Y); var b = r.L(sg[1].X, sg[1].Y);
                        if (Math.Max(a.X, b.X) < r.U0 - pad || Math.Min(a.X, b.X) > r.U1 + pad || Math.Max(a.Y, b.Y) < r.V0 - pad || Math.Min(a.Y, b.Y) > r.V1 + pad) continue;
                        segs.Add(new[] { a, b });
                    }
                }
                t.Commit();
            }
            if (segs.Count == 0) return -1;
            int n = 0;
            for (int s = 0; s < 4; s++)
                foreach (var sp in WallSpans(r, s))
                {
                    double run0 = double.NaN;
                    for (double a = sp[0]; a <= sp[1] + 1e-6; a += step)
                    {
                        double aa = Math.Min(a, sp[1]);
                        var p = s == 0 ? new Point2d(r.U0 + aa, r.V0) : s == 1 ? new Point2d(r.U1, r.V0 + aa) : s == 2 ? new Point2d(r.U1 - aa, r.V1) : new Point2d(r.U0, r.V1 - aa);
                        // chỉ tường chạy dọc cạnh này (lệch dưới ~20°) — tường vuông góc ở hai góc không tính
                        bool wall = segs.Any(g => { double du = Math.Abs(g[1].X - g[0].X), dv = Math.Abs(g[1].Y - g[0].Y);
                            return (s % 2 == 0 ? dv <= .35 * du : du <= .35 * dv) && ElemGeo.SegDist(new[] { g[0].X, g[0].Y }, new[] { g[1].X, g[1].Y }, p.X, p.Y) < near; });
                        bool last = a + step > sp[1] + 1e-6;
                        if (!wall && double.IsNaN(run0)) run0 = aa;
                        if ((wall || last) && !double.IsNaN(run0))
                        {
                            double end = wall ? aa - step : aa;
                            if (end - run0 >= 300) { r.Ops.Add(new Opening { Open = true, Side = s, T0 = run0, T1 = end, Depth = DoorClear }); n++; }
                            run0 = double.NaN;
                        }
                    }
                }
            return n;
        }

        static IEnumerable<Point2d[]> Segs(Entity e)
        {
            var ln = e as Line;
            if (ln != null) { yield return new[] { new Point2d(ln.StartPoint.X, ln.StartPoint.Y), new Point2d(ln.EndPoint.X, ln.EndPoint.Y) }; yield break; }
            var pl = e as Polyline;
            if (pl != null)
            {
                int n = pl.NumberOfVertices, m = pl.Closed ? n : n - 1;
                for (int i = 0; i < m; i++) yield return new[] { pl.GetPoint2dAt(i), pl.GetPoint2dAt((i + 1) % n) };
                yield break;
            }
            Extents3d x;
            try { x = e.GeometricExtents; } catch { yield break; }
            Point2d a = new Point2d(x.MinPoint.X, x.MinPoint.Y), b = new Point2d(x.MaxPoint.X, x.MinPoint.Y), c = new Point2d(x.MaxPoint.X, x.MaxPoint.Y), d = new Point2d(x.MinPoint.X, x.MaxPoint.Y);
            yield return new[] { a, b }; yield return new[] { b, c }; yield return new[] { c, d }; yield return new[] { d, a };
        }

        // ─── Đặt vào bản vẽ ───
        /// <summary>
        /// Block đặt đúng chỗ món p (chưa thêm vào bản vẽ): mặt tựa của block quay về tường p.Side
        /// (Faces: quay mặt vào tường), tâm khung block trùng tâm khung món.
        /// </summary>
        public static BlockReference Ref(Room r, Pl p)
        {
            var s = p.S;
            double x0 = -s.W / 2, y0 = -s.D, x1 = s.W / 2, y1 = 0;
            if (s.Geo == null && !s.Btr.IsNull) Extents(s.Btr.Database, s.Btr, out x0, out y0, out x1, out y1);
            int side = p.Faces ? (p.Side + 2) % 4 : p.Side;
            double rot = r.Th + (side - s.Back) * Math.PI / 2;
            double bx = (x0 + x1) / 2, by = (y0 + y1) / 2;
            var c = r.W(p.Box.Cu, p.Box.Cv);
            double ix = c.X - (bx * Math.Cos(rot) - by * Math.Sin(rot)), iy = c.Y - (bx * Math.Sin(rot) + by * Math.Cos(rot));
            return new BlockReference(new Point3d(ix, iy, 0), s.Geo != null ? ObjectId.Null : s.Btr) { Rotation = rot };
        }

        /// <summary>Đặt các món của phương án vào Model (lớp KT-NOITHAT, XData VNM_NT: loại món, loại phòng, tường); thay đồ cùng loại phòng cũ.</summary>
        public static int Commit(Database db, Room r, Layout l, List<Point2d> pts, string kind)
        {
            var items = l.Items.Where(p => p != null && p.S != null).Select(p => p.S.Key == "_" ? Counter(db, r, p, l.Items) : p).ToList();
            foreach (var p in items) Ensure(db, p.S);
            int n = 0;
            using (Transaction t = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForRead);
                var ms = (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                Prepare(t, db);
                // đồ cùng loại phòng đã đặt trước trong phòng này: thay bằng phương án mới
                foreach (ObjectId id in ms)
                {
                    var br = t.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br == null) continue;
                    string k2 = null;
                    using (var rb = br.GetXDataForApplication(App))
                        if (rb != null) { var v = rb.AsArray().Where(q => q.TypeCode == 1000).ToArray(); if (v.Length > 1) k2 = Convert.ToString(v[1].Value); }
                    if (k2 != kind) continue;
                    var box = UvBox(db, r, br);
                    if (box != null && In(r, new Point2d(box.Cu, box.Cv))) { br.UpgradeOpen(); br.Erase(); }
                }
                foreach (var p in items)
                {
                    ObjectId bid = p.S.Geo != null ? GeoBlock(t, db, p.S) : p.S.Btr;
                    if (bid.IsNull) continue;
                    using (var rf = Ref(r, p))
                    {
                        var br = new BlockReference(rf.Position, bid) { Rotation = rf.Rotation, Layer = Layer };
                        ms.AppendEntity(br); t.AddNewlyCreatedDBObject(br, true);
                        Dyn(br, p.S.State, p.S.Props);
                        br.XData = new ResultBuffer(new TypedValue(1001, App), new TypedValue(1000, p.S.Key),
                            new TypedValue(1000, kind ?? ""), new TypedValue(1000, (p.Off > 1e5 ? -1 : p.Side).ToString(CultureInfo.InvariantCulture)));
                        n++;
                    }
                }
                t.Commit();
            }
            return n;
        }

        // Dải bếp: khối "_" dài 1000 giữa mỗi đoạn → tủ bếp dưới suốt đoạn trống (tới góc, tủ lạnh hay hở tường).
        static Pl Counter(Database db, Room r, Pl p, List<Pl> all)
        {
            double a = p.T - p.S.W / 2, b = p.T + p.S.W / 2;
            var band = FreeBand(r, p.Side, 550, true, RG).FirstOrDefault(g => g[0] <= p.T && g[1] >= p.T);
            if (band != null) { a = band[0]; b = band[1]; }
            foreach (var q in all.Where(q => q != p && q.S != null && q.Side == p.Side && q.Off < 30 && q.S.Key != "_"))
            {
                double q0 = q.T - q.S.W / 2, q1 = q.T + q.S.W / 2;
                if (q1 <= p.T) a = Math.Max(a, q1); else if (q0 >= p.T) b = Math.Min(b, q0);
            }
            if (b - a > 4200) { a = Math.Max(a, p.T - 2100); b = a + 4200; }
            var s = Param(db, "TUBEP", Math.Floor((b - a) / 10) * 10, 600);
            return new Pl { S = s, Side = p.Side, T = (a + b) / 2, Off = 0, Box = WallRect(r, p.Side, (a + b) / 2, s.W, 0, s.D) };
        }

        // Block NT_<loại>_<rộng>x<sâu> từ hình tự vẽ của mẫu.
        static ObjectId GeoBlock(Transaction t, Database db, Spec s)
        {
            var bt = (BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForRead);
            string nm = "NT_" + Regex.Replace(s.Key ?? "DO", @"[^A-Za-z0-9_]", "") + "_" + Mm(s.W) + "x" + Mm(s.D);
            if (bt.Has(nm)) return bt[nm];
            bt.UpgradeOpen();
            var b = new BlockTableRecord { Name = nm, Origin = Point3d.Origin };
            var id = bt.Add(b); t.AddNewlyCreatedDBObject(b, true);
            foreach (var e in s.Geo)
            {
                var c = e.Clone() as Entity; if (c == null) continue;
                c.Layer = "0"; c.ColorIndex = 0;
                b.AppendEntity(c); t.AddNewlyCreatedDBObject(c, true);
            }
            return id;
        }

        /// <summary>Lớp nội thất KT-NOITHAT và ứng dụng XData VNM_NT (tạo khi chưa có).</summary>
        internal static void Prepare(Transaction t, Database db)
        {
            var lt = (LayerTable)t.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!lt.Has(Layer)) { lt.UpgradeOpen(); var L = new LayerTableRecord { Name = Layer, Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 41) }; lt.Add(L); t.AddNewlyCreatedDBObject(L, true); }
            Acad.RegApp(t, db, App);
        }

        /// <summary>Block động: trạng thái hiển thị state + thông số props "Tên=giá trị; ...".</summary>
        internal static void Dyn(BlockReference br, string state, string props)
        {
            if (!br.IsDynamicBlock) return;
            var ps = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in (props ?? "").Split(';'))
            {
                int q = part.IndexOf('='); double v;
                if (q > 0 && double.TryParse(part.Substring(q + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) ps[part.Substring(0, q).Trim()] = v;
            }
            try
            {
                foreach (DynamicBlockReferenceProperty p in br.DynamicBlockReferencePropertyCollection)
                {
                    if (p.ReadOnly) continue;
                    double v;
                    try
                    {
                        if (p.Value is string) { if (!string.IsNullOrEmpty(state)) p.Value = state; }
                        else if (ps.TryGetValue(p.PropertyName, out v)) p.Value = v;
                    }
                    catch { }
                }
            }
            catch (Exception ex) { RibbonUi.Log("Furnish dyn " + br.Name + ": " + ex.Message); }
        }

        // ─── Nét vẽ khung món (Furnish.ItemShapes.cs) ───
        static Entity Ln(double x1, double y1, double x2, double y2) { return new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0)); }

        static Entity Rect(double x0, double y0, double x1, double y1)
        {
            var p = new Polyline();
            p.AddVertexAt(0, new Point2d(x0, y0), 0, 0, 0); p.AddVertexAt(1, new Point2d(x1, y0), 0, 0, 0);
            p.AddVertexAt(2, new Point2d(x1, y1), 0, 0, 0); p.AddVertexAt(3, new Point2d(x0, y1), 0, 0, 0);
            p.Closed = true;
            return p;
        }

        /// <summary>Khung nét đứt (nét 100, hở 60) kèm hai đường chéo — đồ treo trên cao.</summary>
        static IEnumerable<Entity> Dashed(double x0, double y0, double x1, double y1)
        {
            var edges = new[] { new[] { x0, y0, x1, y0 }, new[] { x1, y0, x1, y1 }, new[] { x1, y1, x0, y1 }, new[] { x0, y1, x0, y0 }, new[] { x0, y0, x1, y1 }, new[] { x0, y1, x1, y0 } };
            foreach (var g in edges)
            {
                double dx = g[2] - g[0], dy = g[3] - g[1], len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1) continue;
                for (double a = 0; a < len; a += 160)
                {
                    double b = Math.Min(len, a + 100);
                    yield return Ln(g[0] + dx * a / len, g[1] + dy * a / len, g[0] + dx * b / len, g[1] + dy * b / len);
                }
            }
        }
    }
}
