using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace TorvoLia
{
    /// <summary>
    /// Mặt bằng 2D của đồ đạc lấy từ tệp dữ liệu mẫu (tọa độ mm, Y lên, tính từ GỐC MẪU có kích thước gốc).
    /// Mỗi họ Loại|khối|trạng thái có vài mẫu (kích thước khác nhau, có thể có mẫu cố định). Lúc vẽ chọn
    /// mẫu gần kích thước món nhất rồi co giãn theo tỉ lệ tới W×D và xoay quanh tâm món.
    /// </summary>
    public static class PlanSym
    {
        // gốc mẫu = mép min (W×D gốc); xoay quanh tâm đồ đạc; Y lên.
        public static bool Loaded { get { return fam.Count > 0; } }
        public static int Count { get { return fam.Count; } }
        public static string Source;                       // nguồn dữ liệu đã nạp
        public static string Family(string type, string block, string state, string props)
        {
            // Props with LatTraiPhai=1 (spaces allowed around '=') form a separate family with an
            // "|L" suffix. No other prop splits families.
            return (type ?? "") + "|" + (block ?? "") + "|" + (state ?? "")
                 + (System.Text.RegularExpressions.Regex.IsMatch(props ?? "", @"LatTraiPhai\s*=\s*1") ? "|L" : "");
        }

        private static string PropsKey(string p)
        {
            // Removing all whitespace and lowercasing lets "A = 1" and "a=1" match the same fixed
            // sample.
            return System.Text.RegularExpressions.Regex.Replace(p ?? "", @"\s+", "").ToLowerInvariant();
        }

        public static int Load(string text, string source)
        {
            var f = new Dictionary<string, List<PlanSymSample>>();
            List<PlanSymSample> cur = null;
            PlanSymSample s = null;
            string curFam = "";
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Length < 2 || line[0] == '#') continue;
                string[] t = line.Split('\t');
                try
                {
                    switch (t[0])
                    {
                        case "F":
                            // A repeated F line appends to the existing family. Clearing s drops
                            // p/c/z rows until the next S line.
                            if (!f.TryGetValue(t[1], out cur)) { cur = new List<PlanSymSample>(); f[t[1]] = cur; }
                            s = null; curFam = t[1];
                            break;
                        case "S":
                            if (cur == null) break;
                            s = new PlanSymSample
                            {
                                W = Num(t[1]), D = Num(t[2]), OX = Num(t[3]), OY = Num(t[4]),
                                Fixed = t[5] == "1", Props = t.Length > 6 ? t[6] : "", Fam = curFam
                            };
                            s.PropsKey = PropsKey(s.Props);
                            // W or D at most 1 drops the sample, and clearing s skips its p/c/z
                            // rows too. This keeps the divisions in Paths and the logs in Pick
                            // away from zero. The sample is listed before its rows, which then
                            // fill it in place.
                            if (s.W > 1 && s.D > 1) cur.Add(s); else s = null;
                            break;
                        case "p": case "c":
                            if (s == null) break;
                            {
                                int i = t[0] == "p" ? 3 : 2;
                                double[] raw2 = t[i].Split(' ').Where(x => x != "").Select(Num).ToArray();
                                if (t[0] == "p" && raw2.Length < 6 || t[0] == "c" && raw2.Length < 3) break;
                                // Styles, Closed, Raw and Circle grow together and stay aligned by
                                // index. Circles are always closed.
                                s.Styles.Add(t[1]); s.Closed.Add(t[0] == "c" || t[2] == "1"); s.Raw.Add(raw2);
                                s.Circle.Add(t[0] == "c");   // 'c' = đường tròn
                            }
                            break;
                        case "z":   // khối đặc: z0 z1 | màu | vòng|vòng...
                            if (s == null) break;
                            {
                                // Empty parts are not filtered here, so a doubled space makes Num
                                // throw and the solid row is dropped.
                                var zr = t[1].Split(' ').Select(Num).ToArray();
                                var rings = t[3].Split('|').Select(r =>
                                    r.Split(' ').Where(x => x != "").Select(Num).ToArray()).Where(r => r.Length >= 6).ToList();
                                if (zr.Length == 2 && rings.Count > 0)
                                    s.Solid.Add(new PlanSymSolid { Z0 = zr[0], Z1 = zr[1],
                                        Color = t[2] == "-" ? null : t[2], Rings = rings });
                            }
                            break;
                    }
                }
                catch (FormatException) { }
                catch (IndexOutOfRangeException) { }
            }
            // The table is replaced only after the whole text is read, so lookups see the old
            // table or the full new one. Empty text clears it and Loaded becomes false.
            fam = f;
            Source = source;
            return f.Count;
        }
        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        /// <summary>
        /// Invariant culture makes '.' decimals parse the same under any Windows locale. Float also
        /// accepts exponents.
        /// </summary>
        private static double Num(string x) { return double.Parse(x, NumberStyles.Float, CI); }

        private static Dictionary<string, List<PlanSymSample>> fam = new Dictionary<string, List<PlanSymSample>>();

        // Chọn theo khối/trạng thái/props: mẫu cố định khớp props thì lấy nguyên;
        // nếu không, lấy mẫu gần kích thước nhất.
        public static PlanSymSample Pick(string type, string block, string state, string props, double w, double d)
        {
            List<PlanSymSample> lst;
            // A family from an F line with no valid S rows has an empty list.
            if (!fam.TryGetValue(Family(type, block, state, props), out lst) || lst.Count == 0) return null;
            string pk = PropsKey(props);
            foreach (var x in lst) if (x.Fixed && x.PropsKey == pk) return x;   // mẫu cố định: kích thước nào cũng lấy
            PlanSymSample best = null; double bd = double.MaxValue;
            foreach (var x in lst)
            {
                // The distance sums absolute log size ratios, so twice as large costs the same as
                // half as large: a width of 1200 scores ln 2 against both 600 and 2400. Strict <
                // keeps the earlier sample on ties. Max(…, 1) keeps the log finite for zero or
                // negative item sizes.
                double dist = Math.Abs(Math.Log(Math.Max(w, 1) / x.W)) + Math.Abs(Math.Log(Math.Max(d, 1) / x.D));
                if (dist < bd) { bd = dist; best = x; }
            }
            return best;
        }
        public static PlanSymSample Pick(PgFurn f)
        {
            return f == null ? null : Pick(f.Type, f.Block, f.State, f.Props, f.W, f.D);
        }
        // Kích thước của mẫu cố định khớp props (nếu có).
        public static bool FixedSize(string type, string block, string state, string props, out double w, out double d)
        {
            w = d = 0;
            List<PlanSymSample> lst;
            if (!fam.TryGetValue(Family(type, block, state, props), out lst)) return false;
            string pk = PropsKey(props);
            foreach (var x in lst) if (x.Fixed && x.PropsKey == pk) { w = Math.Round(x.W); d = Math.Round(x.D); return true; }
            return false;
        }
        public static List<PlanSymPath> Paths(PgFurn f, double cx, double cy, int rot)
        {
            PlanSymSample s = Pick(f);
            return s == null ? null : Paths(s, f.W, f.D, cx, cy, rot);
        }

        /// <summary>Tọa độ MẪU → tọa độ đặt: co giãn mẫu W×D tới KÍCH THƯỚC MÓN, bỏ gốc mẫu, xoay quanh tâm món.</summary>
        public static List<PlanSymPath> Paths(PlanSymSample s, double fw, double fd, double cx, double cy, int rot)
        {
            double sx = fw / s.W, sy = fd / s.D, a = rot * Math.PI / 180, cs = Math.Cos(a), sn = Math.Sin(a);
            var raw = s.Flat; var ps = new List<PlanSymPath>(raw.Count);
            for (int i = 0; i < raw.Count; i++)
            {
                var a0 = raw[i]; var b = new double[a0.Length];
                for (int k = 0; k + 1 < a0.Length; k += 2)
                {
                    // After scaling, x is shifted by −fw/2 and y by +fd/2, then rotated
                    // counterclockwise by rot degrees about (cx, cy). rot 90 maps (lx, ly) to (cx
                    // − ly, cy + lx).
                    double lx = (a0[k] - s.OX) * sx - fw / 2, ly = (a0[k + 1] - s.OY) * sy + fd / 2;
                    b[k] = cx + lx * cs - ly * sn; b[k + 1] = cy + lx * sn + ly * cs;
                }
                ps.Add(new PlanSymPath { Style = s.Styles[i], Closed = s.Closed[i], XY = b });
            }
            return ps;
        }
        /// <summary>Các KHỐI ĐẶC của món, vòng đã co giãn tới kích thước món và xoay quanh tâm món;
        /// giữ nguyên Z0/Z1 và màu.</summary>
        public static List<PlanSymSolid> Solids(PgFurn f, double cx, double cy, int rot)
        {
            var s = Pick(f);
            // Returns null, not an empty list, when no sample matches or it has no solids. Z0, Z1
            // and colour are copied unscaled; only plan rings follow the item size.
            if (s == null || s.Solid.Count == 0) return null;
            double fw = f.W, fd = f.D, sx = fw / s.W, sy = fd / s.D, a = rot * Math.PI / 180;
            double cs = Math.Cos(a), sn = Math.Sin(a);
            var br = new List<PlanSymSolid>(s.Solid.Count);
            foreach (var o in s.Solid)
            {
                var rs = new List<double[]>(o.Rings.Count);
                foreach (var r0 in o.Rings)
                {
                    var r = new double[r0.Length];
                    for (int i = 0; i + 1 < r0.Length; i += 2)
                    {
                        double lx = (r0[i] - s.OX) * sx - fw / 2, ly = (r0[i + 1] - s.OY) * sy + fd / 2;
                        r[i] = cx + lx * cs - ly * sn; r[i + 1] = cy + lx * sn + ly * cs;
                    }
                    rs.Add(r);
                }
                br.Add(new PlanSymSolid { Z0 = o.Z0, Z1 = o.Z1, Color = o.Color, Rings = rs });
            }
            return br;
        }

        /// <summary>Rời rạc hóa polyline có bulge: đỉnh (x,y,bulge); cung chia đoạn ≤10°
        /// (bulge gần 0: giữ đoạn thẳng); đường tròn: 16/28/40 đoạn theo bán kính.</summary>
        internal static double[] BulgePts(double[] v, bool closed)
        {
            int n = v.Length / 3; var pts = new List<double>(n * 4);
            for (int i = 0; i < n; i++)
            {
                double x = v[3 * i], y = v[3 * i + 1], b = v[3 * i + 2];
                pts.Add(x); pts.Add(y);
                // An open polyline ignores the last vertex's bulge and gets no closing segment.
                if (i == n - 1 && !closed) break;
                int j = (i + 1) % n; double xb = v[3 * j], yb = v[3 * j + 1];
                if (Math.Abs(b) < 1e-9) continue;
                double th = 4 * Math.Atan(b), dx = xb - x, dy = yb - y, len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-9) continue;
                // Radius from chord and included angle. hh is the signed distance from the chord
                // midpoint to the centre. Bulge 1 on a 100 chord gives th = π, R = 50 and hh = 0,
                // so the centre sits on the midpoint.
                double R = len / (2 * Math.Sin(Math.Abs(th) / 2)), hh = R * Math.Cos(Math.Abs(th) / 2) * Math.Sign(b);
                double mx = (x + xb) / 2, my = (y + yb) / 2;
                // Positive bulge puts the centre on the chord's left normal and sweeps
                // counterclockwise. Negative bulge puts it on the right and sweeps clockwise.
                double ox = mx - dy / len * hh, oy = my + dx / len * hh;
                double seg = 10 * Math.PI / 180;
                // Each piece spans at most 10° and there are never fewer than 2: a 90° arc gives 9
                // pieces, a 5° arc gives 2. Only the m−1 interior points are added, since the arc
                // ends come from the vertices.
                int m = Math.Max(2, (int)Math.Ceiling(Math.Abs(th) / seg));
                double a0 = Math.Atan2(y - oy, x - ox);
                for (int k = 1; k < m; k++)
                {
                    double a = a0 + th * k / m;
                    pts.Add(ox + R * Math.Cos(a)); pts.Add(oy + R * Math.Sin(a));
                }
            }
            return pts.ToArray();
        }
        internal static double[] CirclePts(double cx, double cy, double r)
        {
            // Under 60 gives 16 segments, under 300 gives 28, otherwise 40. The first point is not
            // repeated at the end.
            int n = r < 60 ? 16 : r < 300 ? 28 : 40;
            var pts = new double[2 * n];
            for (int k = 0; k < n; k++)
            { double a = 2 * Math.PI * k / n; pts[2 * k] = cx + r * Math.Cos(a); pts[2 * k + 1] = cy + r * Math.Sin(a); }
            return pts;
        }
    }
}
