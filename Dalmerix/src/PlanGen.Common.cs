using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia
{
    // Hằng số, bảng mô-đun, trạng thái dùng chung và các bước dựng một phương án của bộ sinh.
    public static partial class PlanGen
    {
        // ---- kích thước chuẩn (mm) ----
        const double LiftShaft = 1500;   // hố thang máy; cũng là cỡ WC / kho / lô gia tối thiểu
        const double VWcr = 1700;        // bề ngang WC riêng (biệt thự)
        const double VWcrD = 2000;       // chiều sâu dải WC riêng; lùi sau mặc định
        const double ArriveI = 750;      // lối đi cạnh / cuối thang thẳng; cửa WC
        const double TreadI = 250;       // mặt bậc thang thẳng
        const double VillaMinW = 7000, VillaMinD = 9000;     // phần xây biệt thự tối thiểu
        const double VillaMaxW = 16000, VillaMaxD = 18000;   // phần xây lớn hơn thì thu lại
        // ---- phạt thiếu chương trình (điểm); MissTho / MissTerr cũng là bước mm ----
        const double MissTho = 500;      // thiếu phòng thờ · bước lùi 500 mm
        const double MissTerr = 20;      // thiếu sân thượng · ngưỡng chồng / bước 20 mm
        const double MissSep = 40;       // bếp riêng thành bếp + ăn; cửa WC mở vào phòng thờ
        const double MissEns = 30;       // mỗi WC riêng thành WC chung · m² sân thượng không phạt
        const double MissGara = 120;     // gara ô tô thành chỗ để xe máy

        // ---- trạng thái ----
        public static List<string> Debug;                  // != null: ghi vết (chạy tuần tự)
        public static bool DebugOk;                        // ghi cả vết chi tiết của Typo
        public static string LastWhy;                      // lý do lần sinh gần nhất không ra phương án
        public static string TypoWhy, TypoHardText;        // lý do phương án theo mẫu bị loại
        public static List<string> TypoHard = new List<string>();
        public static string FreeAddWhy;                   // lý do FreeAdd từ chối
        [ThreadStatic] static int WallEntry;               // tham số của Walls cho AddPair (mỗi luồng)
        [ThreadStatic] static Variant forced;              // biến thể Attempt dựng (mỗi luồng)
        static readonly Dictionary<string, StairOut> stairCache = new Dictionary<string, StairOut>();

        // ---- bảng mô-đun ----
        // Phòng / thang / lõi kéo thả: mã, tên, rộng, sâu (mm, theo tim tường).
        public static readonly string[][] FreeModules =
        {
            new[] { "KHACH", "Phòng khách", "4000", "5000" },
            new[] { "ANBEP", "Bếp + ăn", "4000", "4500" },
            new[] { "AN", "Phòng ăn", "3300", "3600" },
            new[] { "BEP", "Bếp", "2400", "3000" },
            new[] { "PN", "Phòng ngủ", "3600", "4000" },
            new[] { "WC", "WC", "1500", "2000" },
            new[] { "THO", "Phòng thờ", "3000", "3300" },
            new[] { "SHC", "Sinh hoạt chung", "3600", "3600" },
            new[] { "GIAT", "Giặt", "1500", "1800" },
            new[] { "KHO", "Kho", "1200", "1500" },
            new[] { "HALL", "Sảnh", "2000", "2000" },
            new[] { "XE", "Để xe", "3000", "4500" },
            new[] { "GARA", "Gara ô tô", "3300", "5500" },
            new[] { "BAL", "Ban công", "3000", "1200" },
            new[] { "STHUONG", "Sân thượng", "4000", "3000" },
            new[] { "PHOI", "Sân phơi", "3000", "2000" },
            new[] { "SAN", "Sân trước", "4000", "3000" },
            new[] { "SANSAU", "Sân sau", "4000", "2000" },
            new[] { "HIEN", "Hiên", "3000", "1500" },
            new[] { "T0", "Thang một vế", "1200", "4500" },
            new[] { "T1", "Thang hai vế, chiếu nghỉ thẳng", "1200", "6000" },
            new[] { "T2", "Thang chữ L", "2400", "3600" },
            new[] { "T3", "Thang chữ U", "2100", "4200" },
            new[] { "T4", "Thang ba vế", "2600", "3600" },
            new[] { "T5", "Thang quanh thang máy", "3600", "3600" },
            new[] { "T6", "Thang xoắn ốc", "2600", "2600" },
            new[] { "TM", "Thang máy", "1800", "1800" },
            new[] { "GT", "Giếng trời", "1500", "1500" },
        };
        // Cửa kéo thả: mã, tên, loại, rộng, số cánh (0 = tự động), mẫu.
        public static readonly string[][] FreeOpenModules =
        {
            new[] { "OD1", "Cửa đi 1 cánh", "CUA", "900", "1", "" },
            new[] { "OD2", "Cửa đi 2 cánh", "CUA2", "1400", "2", "" },
            new[] { "OD3", "Cửa WC", "CUAWC", "700", "1", "" },
            new[] { "OD4", "Cửa chính nhôm kính", "CUACHINH", "2400", "0", "" },
            new[] { "OD5", "Cửa ban công", "CUABC", "1400", "0", "" },
            new[] { "OD6", "Cửa nhôm kính 1 cánh", "CUASAU", "900", "1", "" },
            new[] { "OD7", "Cửa cuốn", "CUON", "3000", "0", "" },
            new[] { "OD8", "Cửa lùa nhôm kính", "CUABC", "1600", "2", "NKL" },
            new[] { "OD9", "Cửa chính tân cổ điển", "CUACHINH", "1800", "2", "TCDD" },
            new[] { "OW1", "Cửa sổ", "SO", "1200", "0", "" },
            new[] { "OW2", "Cửa sổ WC", "SOWC", "600", "1", "" },
            new[] { "OW3", "Cửa sổ lùa", "SO", "1400", "2", "SL" },
            new[] { "OW4", "Cửa sổ tân cổ điển", "SO", "1200", "2", "TCD" },
        };
        // Mặt cắt kéo thả: mã, tên.
        public static readonly string[][] FreeCutModules =
        {
            new[] { "MCD", "Mặt cắt dọc" },
            new[] { "MCN", "Mặt cắt ngang" },
        };
        // Mô-đun của bố trí theo lõi: mã, tên, nhóm (I cạnh lõi · P phòng · O/R ngoài trời · L khoảng lùi).
        static readonly string[][] EdModules =
        {
            new[] { "KHACH", "Phòng khách", "P" },
            new[] { "KHACHXE", "Khách + để xe", "P" },
            new[] { "KB", "Khách + bếp", "P" },
            new[] { "XE", "Để xe", "P" },
            new[] { "GARA", "Gara ô tô", "P" },
            new[] { "ANBEP", "Bếp + ăn", "P" },
            new[] { "ANBEPW", "Bếp + ăn + WC", "P" },
            new[] { "AN", "Phòng ăn", "P" },
            new[] { "ANSEP", "Ăn + bếp riêng", "P" },
            new[] { "BEP", "Bếp", "P" },
            new[] { "PN", "Phòng ngủ", "P" },
            new[] { "PNE", "PN + WC riêng", "P" },
            new[] { "PNW", "PN + WC riêng cạnh lõi", "P" },
            new[] { "PP", "Hai phòng ngủ + sảnh", "P" },
            new[] { "THO", "Phòng thờ", "P" },
            new[] { "SHC", "Sinh hoạt chung", "P" },
            new[] { "SHCW", "Sinh hoạt chung + WC", "P" },
            new[] { "SHCF", "Sinh hoạt chung mặt tiền", "P" },
            new[] { "WC", "WC", "P" },
            new[] { "GIAT", "Giặt", "P" },
            new[] { "KHO", "Kho", "P" },
            new[] { "GK", "Giặt + kho", "P" },
            new[] { "SANH", "Sảnh thang", "I" },
            new[] { "BAL", "Ban công", "O" },
            new[] { "STHUONG", "Sân thượng", "O" },
            new[] { "PHOI", "Sân phơi", "R" },
            new[] { "LOGIA", "Lô gia", "R" },
            new[] { "SANSAU", "Sân sau", "L" },
        };
        // Mẫu cửa: mã, tên, cửa sổ?, khối ({n} = số cánh), bậc cánh, trạng thái, rộng chuẩn / min / max, cao, bậu, kiểu vẽ.
        public static readonly IEnumerable<PgOpenModel> OpenModels = new[]
        {
            OM("GO", "Cửa gỗ", false, "Cửa đi gỗ {n} cánh", new[] { 1, 2 }, new[] { "Mặt bằng", "Mặt bằng" },
                new double[] { 900, 1400 }, new double[] { 700, 1200 }, new double[] { 1200, 2000 }, 2200, 0, "swing"),
            OM("GO2L", "Cửa gỗ 2 cánh lệch", false, "Cửa đi gỗ 2 cánh", new[] { 2 }, new[] { "Mặt bằng 2 cánh lệch" },
                new double[] { 1200 }, new double[] { 1000 }, new double[] { 1600 }, 2200, 0, "swing2l"),
            OM("NK", "Cửa nhôm kính", false, "Cửa đi nhôm kính {n} cánh", new[] { 1, 2, 3, 4 }, new[] { "Mặt bằng", "Mặt bằng", "Mặt bằng", "Mặt bằng" },
                new double[] { 900, 1400, 2100, 2800 }, new double[] { 600, 1000, 1500, 2000 }, new double[] { 3000, 3600, 4500, 5400 }, 2400, 0, "glass"),
            OM("NKL", "Cửa lùa nhôm kính", false, "Cửa lùa nhôm kính", new[] { 2, 4 }, new[] { "Mặt bằng 2 cánh", "Mặt bằng 4 cánh" },
                new double[] { 1600, 3200 }, new double[] { 1200, 2400 }, new double[] { 2400, 4800 }, 2400, 0, "slide"),
            OM("XEP", "Cửa xếp nhôm kính", false, "Cửa xếp nhôm kính {n} cánh", new[] { 3, 4, 6 }, new[] { "Mặt bằng", "Mặt bằng", "Mặt bằng" },
                new double[] { 2100, 2800, 4200 }, new double[] { 1800, 2400, 3600 }, new double[] { 2700, 3600, 5400 }, 2400, 0, "fold"),
            OM("TCDD", "Cửa đi tân cổ điển", false, "Cửa đi tân cổ điển {n} cánh", new[] { 2, 4 }, new[] { "Mặt bằng", "Mặt bằng" },
                new double[] { 1400, 2400 }, new double[] { 1200, 1800 }, new double[] { 2000, 2400 }, 2700, 0, "swing"),
            OM("CC", "Cửa cuốn", false, "Cửa cuốn", new int[0], new[] { "Mặt bằng" },
                new double[] { 3000 }, new double[] { 1200 }, new double[] { 6000 }, 2700, 0, "roll"),
            OM("SK", "Cửa sắt kéo", false, "Cửa sắt kéo", new int[0], new[] { "Mặt bằng" },
                new double[] { 2400 }, new double[] { 1200 }, new double[] { 4800 }, 2700, 0, "grille"),
            OM("SNK", "Cửa sổ nhôm kính", true, "Cửa sổ nhôm kính {n} cánh", new[] { 1, 2, 3, 4 }, new[] { "Mặt bằng", "Mặt bằng", "Mặt bằng", "Mặt bằng" },
                new double[] { 700, 1200, 1800, 2400 }, new double[] { 400, 800, 1200, 1600 }, new double[] { 1200, 2000, 3000, 4000 }, 1400, 900, "swing"),
            OM("SL", "Cửa sổ lùa", true, "Cửa sổ lùa nhôm kính", new[] { 2, 4 }, new[] { "Mặt bằng 2 cánh", "Mặt bằng 4 cánh" },
                new double[] { 1400, 2800 }, new double[] { 1000, 2000 }, new double[] { 2400, 4000 }, 1400, 900, "slide"),
            OM("TCD", "Cửa sổ tân cổ điển", true, "Cửa sổ tân cổ điển {n} cánh", new[] { 1, 2 }, new[] { "Mặt bằng", "Mặt bằng" },
                new double[] { 700, 1200 }, new double[] { 600, 1000 }, new double[] { 1000, 2000 }, 1800, 700, "swing"),
        };
        // Ký hiệu lên / xuống của thang tự do (SView): 0 theo tầng, 1..3 hình vẽ, 4 chỉ tay vịn.
        public static readonly string[] FreeStairViews =
        {
            "Tự động theo tầng", "Chỉ phần đi lên (tầng dưới)", "Lên + xuống (tầng giữa)",
            "Cả thang, chỉ đi xuống (tầng trên cùng)", "Không vẽ bậc (chỉ tay vịn)"
        };
        // Phòng cùng loại chạm nhau thì gộp thành một không gian.
        public static readonly HashSet<string> FreeMergeKinds = new HashSet<string>
            { "KHACH", "ANBEP", "AN", "SHC", "HALL", "COR", "THO", "XE", "GARA", "BAL", "STHUONG", "PHOI", "SAN", "SANSAU", "HIEN" };
        // Ô không có tường bao (không làm vùng bao cột lưới).
        static readonly HashSet<string> GridNoWall = new HashSet<string>
            { "SAN", "SANSAU", "STHUONG", "PHOI", "GT", "THONG", "BAL", "HIEN" };
        // Phòng nhỏ / bận: cột lưới tránh rơi vào.
        static readonly HashSet<string> GridBusy = new HashSet<string>
            { "WC", "WCR", "KHO", "GIAT", "BEP", "THANG", "TM" };
        // Ô đi lại được: chân / đầu thang bước ra được.
        static readonly HashSet<string> WalkKinds = new HashSet<string>
            { "HALL", "COR", "KHACH", "SHC", "ANBEP", "AN", "XE", "GARA", "SAN", "SANSAU", "STHUONG", "BAL", "PHOI", "HIEN" };

        // ============== DỰNG MỘT BIẾN THỂ ==============

        /// <summary>Dựng phương án của biến thể forced (luồng hiện tại): chọn vị trí lõi thang chung cho
        /// mọi tầng, mỗi tầng lấy cách xếp điểm thấp nhất còn hợp lệ. Null nếu có tầng không xếp được.</summary>
        static PgPlan Attempt(PgOpt o)
        {
            Variant v = forced; forced = null;
            if (v == null) return null;
            double netW = o.W - 2 * o.To;
            bool stair = o.Stair && o.Levels.Count > 1;
            var alts = v.Tpl != null ? TplAlts(o, v, v.Sw, v.Ls, netW) : Alts(o, v, v.Sw, v.Ls, netW, stair);
            if (alts == null || alts.Count < o.Levels.Count || alts.Any(a => a.Count == 0)) return null;
            int en = v.Tpl != null && v.Tpl != "A" && v.Tpl != "G" ? 2 : v.Entry;
            // khoảng đặt lõi khả thi của từng cách xếp: {lo, hi, đích}
            var spans = alts.Select(l => l.Select(fs => CoreSpan(fs, o)).ToList()).ToList();
            // ứng viên vị trí lõi: đích (đúng và làm tròn 50) và hai đầu khoảng (làm tròn 50 vào trong);
            // trọng số = số cách xếp có đích gần (±150); chỉ giữ vị trí mọi tầng đều đặt được
            var all = spans.SelectMany(l => l).Where(s => s != null).ToList();
            var cand = new HashSet<double>();
            foreach (var s in all)
            {
                cand.Add(s[2]);     // khoảng chỉ một điểm (lõi sát tường sau) cần đúng giá trị
                if (stair) { cand.Add(Math.Round(s[2] / 50) * 50); cand.Add(Math.Ceiling(s[0] / 50) * 50); cand.Add(Math.Floor(s[1] / 50) * 50); }
            }
            Func<double, int> support = yc => spans.Count(l => l.Any(s => s != null && yc >= s[0] - 1 && yc <= s[1] + 1));
            var tries = cand.Select(y => new { Y = y, N = support(y), F = all.Count(s => Math.Abs(s[2] - y) <= 150) })
                .Where(t => t.N == spans.Count).OrderByDescending(t => t.F).ThenBy(t => t.Y).Take(stair ? 6 : 2).Select(t => t.Y).ToList();
            if (Debug != null && tries.Count == 0) Debug.Add(v.Key + ": không có vị trí lõi chung cho mọi tầng ("
                + string.Join(" | ", spans.Select(l => string.Join(" ", l.Where(q => q != null).Select(q => Math.Round(q[0]) + ".." + Math.Round(q[1])).Distinct().Take(6).ToArray()) + " /" + l.Count(q => q == null)).ToArray()) + ")");
            PgPlan best = null; double bestSc = double.MaxValue;
            foreach (double yc in tries)
            {
                var p = new PgPlan { W = o.W, D = o.D, Key = v.Key };
                double sc = 0, coreLen = 0;
                for (int li = 0; li < alts.Count && p != null; li++)
                {
                    PgFloor pick = null; double ps = double.MaxValue; FloorSpec pfs = null;
                    // thử các cách xếp đặt được lõi tại yc, rẻ trước; tối đa 16 lần dựng mỗi tầng
                    var order = Enumerable.Range(0, alts[li].Count)
                        .Where(i => spans[li][i] != null && yc >= spans[li][i][0] - 1 && yc <= spans[li][i][1] + 1)
                        .OrderBy(i => alts[li][i].DropCost + alts[li][i].Bias + Math.Abs(spans[li][i][2] - yc) / 100).Take(64);
                    foreach (int i in order)
                    {
                        FloorSpec fs = alts[li][i];
                        double cl = CoreGross(fs, o), pen;
                        var notes = new List<string>();
                        PgFloor f = Build(fs, o, yc, cl, v.Mirror, en, out pen, notes);
                        if (f == null) { if (Debug != null) Debug.Add(v.Key + " lõi " + yc + " T" + (li + 1) + ": " + string.Join(" ", notes.ToArray())); continue; }
                        f.Notes.AddRange(notes);
                        Openings(f, o, fs, v);
                        if (stair) StairOf(f, o, v, fs);
                        string inv = Invalid(f, o);
                        if (inv != null) { if (Debug != null) Debug.Add(v.Key + " lõi " + yc + " T" + (li + 1) + ": " + inv); continue; }
                        double s = ScoreFloor(f, o, fs, v) + pen + fs.Bias + fs.DropCost;
                        if (s < ps) { ps = s; pick = f; pfs = fs; }
                    }
                    if (pick == null) { p = null; break; }
                    if (pfs.Dropped != null && pfs.Dropped.Count > 0)
                        pick.Notes.Insert(0, "Lô không đủ cho chương trình tầng — đã bớt " + string.Join(", ", pfs.Dropped.ToArray()));
                    pick.Score = ps; pick.Spec = pfs;
                    if (li == 0) coreLen = CoreBase(pfs, o);
                    p.Floors.Add(pick); sc += ps;
                }
                if (p == null) continue;
                p.Score = sc + ScoreStack(p, o, v);
                if (p.Score >= bestSc) continue;
                Number(p, o);
                Columns(p, o, stair ? new[] { yc, yc + coreLen } : new double[0], false);
                p.Notes.AddRange(CheckStack(p));
                p.Summary = Summary(p, v);
                p.Src = new PlanSrc { V = v, Yc = yc, O = o };
                best = p; bestSc = p.Score;
            }
            return best;
        }

        /// <summary>Khoảng vị trí lõi (Y mặt trước lõi) để dải trước và dải sau của cách xếp fs
        /// đều nằm trong [min, max]: {lo, hi, đích}; null nếu không có. Khấu trừ tường như Build.</summary>
        static double[] CoreSpan(FloorSpec fs, PgOpt o)
        {
            var bs = new List<Band>(); bs.AddRange(fs.Front); bs.AddRange(fs.Core); bs.AddRange(fs.Rear);
            int nb = bs.Count, nf = fs.Front.Count, nc = fs.Core.Count;
            var ded = new double[nb];
            for (int i = 0; i <= nb; i++)
            {
                double a, b;
                Ded(i > 0 ? bs[i - 1] : null, i < nb ? bs[i] : null, o, out a, out b);
                if (i > 0) ded[i - 1] += a;
                if (i < nb) ded[i] += b;
            }
            double fMin = 0, fTgt = 0, fMax = 0, rMin = 0, rTgt = 0, rMax = 0;
            for (int i = 0; i < nf; i++) { fMin += bs[i].Min + ded[i]; fTgt += bs[i].Tgt + ded[i]; fMax += bs[i].Max + ded[i]; }
            for (int i = nf + nc; i < nb; i++) { rMin += bs[i].Min + ded[i]; rTgt += bs[i].Tgt + ded[i]; rMax += bs[i].Max + ded[i]; }
            double cl = CoreGross(fs, o), room = o.D - cl;
            // không có dải sau: lõi phải chạm tường sau
            if (fs.Rear.Count == 0) return fMin <= room + 1 ? new[] { room, room, room } : null;
            double lo = Math.Max(fMin, room - rMax), hi = Math.Min(fMax, room - rMin);
            if (lo > hi + 1)
            {
                // quá cỡ tối đa vẫn dựng được (Build phạt phần thừa); chỉ cần đủ cỡ tối thiểu
                lo = fMin; hi = room - rMin;
                if (lo > hi + 1) return null;
            }
            // đích: chia phần dư giữa trước và sau theo tỉ lệ cỡ đích
            double tg = fTgt + (room - fTgt - rTgt) * (fTgt / Math.Max(1, fTgt + rTgt));
            return new[] { lo, hi, Math.Max(lo, Math.Min(hi, tg)) };
        }

        // ============== VÙNG / DẢI CỦA Ô ==============

        /// <summary>Chỉ số dải (theo chiều sâu) của ô trong tầng: dải dựng ra ô, không có thì dải chứa tâm ô.</summary>
        static int TierIdx(PgFloor f, PgCell c)
        {
            int n = f.BandMod != null ? f.BandMod.Length : f.BandZone != null ? f.BandZone.Length
                  : f.BandY != null ? f.BandY.Length - 1 : 0;
            if (n <= 0) return 0;
            if (c.Band >= 0 && c.Band < n) return c.Band;
            if (f.BandY != null)
                for (int i = 0; i + 1 < f.BandY.Length && i < n; i++)
                    if (c.Cy >= f.BandY[i] - 1 && c.Cy <= f.BandY[i + 1] + 1) return i;
            return f.BandY != null && f.BandY.Length > 0 && c.Cy < f.BandY[0] ? 0 : n - 1;
        }

        /// <summary>Vùng của ô: F trước lõi thang, C lõi, R sau lõi.</summary>
        static char CellZone(PgFloor f, PgCell c)
        {
            int i = TierIdx(f, c);
            if (f.BandZone != null && i >= 0 && i < f.BandZone.Length) return f.BandZone[i];
            // không có bảng vùng (bố trí tự do / biệt thự): so với ô thang
            var st = f.Cells.Where(x => x.Kind == "THANG").ToList();
            if (st.Count == 0) return 'F';
            double y0 = st.Min(x => x.Y0), y1 = st.Max(x => x.Y1);
            return c.Cy < y0 ? 'F' : c.Cy > y1 ? 'R' : 'C';
        }

        /// <summary>Đồ w × d (mm) đặt được trong lòng ô (xoay 90° cũng được): null; không thì lý do.</summary>
        static string FurnFit(PgCell c, double w, double d)
        {
            double nw = c.NetW, nd = c.NetD;
            if ((w <= nw + 1 && d <= nd + 1) || (d <= nw + 1 && w <= nd + 1)) return null;
            CultureInfo ci = CultureInfo.GetCultureInfo("vi-VN");
            return (c.Name ?? VnName(c.Kind)) + " lòng " + (nw / 1000).ToString("0.00", ci) + " × " + (nd / 1000).ToString("0.00", ci)
                + " m không đủ chỗ cho đồ " + (w / 1000).ToString("0.00", ci) + " × " + (d / 1000).ToString("0.00", ci) + " m";
        }

        /// <summary>Các khối chồng nhau (đậm hơn MissTerr) hoặc ra ngoài chiều sâu D trên tầng k của bố trí tự do.</summary>
        public static List<string> ClashCells(PgFreeFloor f, int k, double D)
        {
            var r = new List<string>();
            if (f == null || f.Boxes == null) return r;
            var bx = f.Boxes;
            for (int i = 0; i < bx.Count; i++)
            {
                if (bx[i].Y0 < -1 || bx[i].Y1 > D + 1)
                    r.Add("T" + (k + 1) + ": " + FreeName(bx[i].Kind) + " ra ngoài chiều sâu nhà");
                for (int j = i + 1; j < bx.Count; j++)
                    if ((bx[i].Link == 0 || bx[i].Link != bx[j].Link)
                        && OvX(bx[i], bx[j]) > MissTerr && OvY(bx[i], bx[j]) > MissTerr)
                        r.Add("T" + (k + 1) + ": " + FreeName(bx[i].Kind) + " chồng " + FreeName(bx[j].Kind));
            }
            return r;
        }

        // ============== BIỆT THỰ: GHÉP PHÒNG CẠNH NHAU TRONG MỘT DÃY ==============

        /// <summary>Dải phục vụ phía sảnh của một phòng trong dãy biệt thự (mm): PN + WC riêng
        /// dành dải WC sâu VWcrD + Ti sát sảnh; hành lang / sảnh thông suốt cả chiều sâu (-1).</summary>
        static double VPad(PgOpt o, double y0, double y1, double yM, double y2, double yR, string k)
        {
            if (k == "PNE") return VWcrD + o.Ti;
            if (k == "GANG" || k == "COR" || k == "HALL") return -1;
            return 0;
        }

        /// <summary>Hai phòng kề nhau trong dãy biệt thự ghép được không. Phòng cạnh hành lang / sảnh
        /// phải nhận cửa từ đó (bảng cửa vào của Openings) hoặc liền thông; cạnh PN + WC riêng, phần tường
        /// chung còn lại sau dải WC (dãy nông nhất) phải đủ cho cửa. Hai phòng kín cạnh nhau: chỉ chung tường.</summary>
        static bool VOK(PgOpt o, double y0, double y1, double yM, double y2, double yR, string a, string b)
        {
            string ka = VKind(a), kb = VKind(b);
            double pa = VPad(o, y0, y1, yM, y2, yR, a), pb = VPad(o, y0, y1, yM, y2, yR, b);
            bool corA = pa < 0, corB = pb < 0;
            if (corA == corB || Open(ka, kb, o)) return true;
            string room = corA ? kb : ka, fromK = corA ? ka : kb;
            Func<string, bool> from = k => k == fromK || (fromK == "GANG" && k == "COR");
            bool enters;
            switch (room)
            {
                case "PN": enters = from("HALL") || from("COR"); break;
                case "WC": case "KHO": case "GIAT": case "THO": enters = from("COR") || from("HALL"); break;
                case "BEP": enters = from("COR") || from("HALL"); break;
                case "KHACH": case "SHC": case "ANBEP": case "AN": enters = true; break;
                default: enters = false; break;
            }
            if (!enters) return false;
            // cửa vào phần phòng ngoài dải WC riêng: tường chung còn lại phải đủ rộng
            double depth = Math.Min(y1 - yM, yR - y2) - o.Ti, pad = Math.Max(pa, pb);
            return depth - Math.Max(0, pad) >= (room == "WC" ? ArriveI : 900) + 60;
        }
    }
}
