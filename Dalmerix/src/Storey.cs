/*
 * Keeps the building's levels as one string under key "tangs" in the project's S map. Levels are
 * joined by '~' and fields by ';': name, elevation in metres, then optionally six region numbers
 * (frame X0, Y0, X1, Y1 and origin Ox, Oy) and an "A" flag as the ninth field. Get parses and Set
 * writes this format, both ordering by elevation, and Clean rewrites separator characters in names
 * so a round trip keeps fields apart. At, Height and Title read a parsed list, and Sample builds a
 * default one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia
{
    // Tầng / cao độ của công trình nhà: danh sách lưu trong project (khoá "tangs"),
    // cao độ mét. Mỗi tầng có thể gán vùng mặt bằng kiến trúc:
    // khung = X0..X1, Y0..Y1, gốc kiến trúc = Ox/Oy.
    // ---------------------------------------------------------------
    public class Storey
    {
        public string Name = "";
        public double Elev;
        public bool HasRegion;
        public double X0, Y0, X1, Y1; // khung kiến trúc
        public double Ox, Oy;         // gốc kiến trúc
        public bool Arch;

        /// <summary>
        /// Always false without a region; otherwise the frame is widened by 1 unit on each side.
        /// </summary>
        public bool Contains(double x, double y)
            => HasRegion && x >= X0 - 1 && x <= X1 + 1 && y >= Y0 - 1 && y <= Y1 + 1;
        /// <summary>
        /// All fields are values or strings, so the shallow copy is independent of the original.
        /// </summary>
        public Storey Clone() { return (Storey)MemberwiseClone(); }
    }

    public static class Storeys
    {
        private const string Key = "tangs";

        /// <summary>
        /// Up to four decimals with invariant culture: 3.6 gives "3.6", 1.23456 gives "1.2346".
        /// </summary>
        private static string N(double v) { return v.ToString("0.####", IC); }
        private static string Clean(string s) { return (s ?? "").Replace("~", "-").Replace(";", ",").Replace("|", "/").Trim(); }

        public static List<Storey> Get(Project prj)
        {
            var list = new List<Storey>();
            string v;
            // A null project, a missing key or a blank value all give an empty list.
            if (prj == null || !prj.S.TryGetValue(Key, out v) || string.IsNullOrWhiteSpace(v)) return list;
            foreach (string part in v.Split('~'))
            {
                string[] f = part.Split(';');
                // Entries with fewer than two fields or a blank name are dropped; an unparsable
                // elevation becomes 0.
                if (f.Length < 2 || f[0].Trim() == "") continue;
                var t = new Storey { Name = f[0].Trim() };
                double e;
                double.TryParse(f[1], NumberStyles.Float, IC, out e);
                t.Elev = e;
                if (f.Length >= 8)
                {
                    var nums = f.Skip(2).Take(6).Select(x => { double d; return double.TryParse(x, NumberStyles.Float, IC, out d) ? (double?)d : null; }).ToArray();
                    // The region is set only when all six numbers parse; otherwise the level is
                    // kept without a region.
                    if (nums.All(x => x != null))
                    {
                        t.HasRegion = true;
                        t.X0 = nums[0].Value; t.Y0 = nums[1].Value; t.X1 = nums[2].Value; t.Y1 = nums[3].Value;
                        t.Ox = nums[4].Value; t.Oy = nums[5].Value;
                    }
                }
                if (f.Length >= 9 && f[8].Trim() == "A") t.Arch = true;
                list.Add(t);
            }
            return list.OrderBy(t => t.Elev).ToList();
        }

        public static void Set(Project prj, IEnumerable<Storey> list)
        {
            // An Arch level without a region writes six empty fields so "A" still lands in field
            // nine, e.g. "Mái;9.9;;;;;;;A", which Get reads back as no region with Arch set.
            prj.S[Key] = string.Join("~", list.OrderBy(t => t.Elev).Select(t =>
                Clean(t.Name) + ";" + N(t.Elev) +
                (t.HasRegion ? ";" + string.Join(";", new[] { t.X0, t.Y0, t.X1, t.Y1, t.Ox, t.Oy }.Select(N)) : (t.Arch ? ";;;;;;" : "")) +
                (t.Arch ? ";A" : "")));
        }

        /// <summary>
        /// Returns the first match in list order, or null when no region contains the point.
        /// </summary>
        public static Storey At(List<Storey> list, double x, double y)
            => list.FirstOrDefault(t => t.Contains(x, y));

        /// <summary>Chiều cao tầng i = cao độ tầng i+1 − cao độ tầng i; tầng trên cùng = 0.</summary>
        public static double Height(List<Storey> list, int i)
            => i + 1 < list.Count ? list[i + 1].Elev - list[i].Elev : 0;

        public static string Title(Storey t)
        { return "MẶT BẰNG KẾT CẤU " + t.Name.ToUpper(CultureInfo.CurrentCulture) + " (" + Dwg.FmtElev(t.Elev) + ")"; }

        /// <summary>Mặc định: Móng (-1,50), Tầng 1 (0,00), Tầng 2 (h1) .. Tầng N, Mái.</summary>
        public static List<Storey> Sample(int floors, double h1, double h)
        {
            var list = new List<Storey> { new Storey { Name = "Móng", Elev = -1.5 }, new Storey { Name = "Tầng 1", Elev = 0 } };
            // E.g. floors 3, h1 3.6, h 3.3 gives Móng -1.5, Tầng 1 0, Tầng 2 3.6, Tầng 3 6.9, Mái
            // 10.2; with floors below 2 the roof sits at h1.
            double e = h1;
            for (int i = 2; i <= floors; i++) { list.Add(new Storey { Name = "Tầng " + i, Elev = e }); e += h; }
            list.Add(new Storey { Name = "Mái", Elev = e });
            return list;
        }

        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    }
}
