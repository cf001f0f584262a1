/*
 * Computes rebar, concrete and formwork quantities for a basement wall from a plain-text plan
 * file, and builds AutoCAD drawing views for it. Sync hashes the file path into the numeric
 * parameter "vhId" and records the path in the static Reg table. Load looks the path up by that id
 * and parses it into Data. Geo turns the parameters and Data into per-type values and
 * inward-offset polylines. ComputeOn turns that geometry into bars and parts, and Detail repeats
 * Load, Geo and ComputeOn before drawing a plan, sections, a bar development, corner details and a
 * schedule. Because Reg lives only in process memory, Sync must run in the same session before
 * Load can find a file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace TorvoLia
{
    // VÁCH tầng hầm: đọc tệp dữ liệu mặt bằng, tính thép đứng hai lớp, thép chờ, thép ngang, thép góc,
    // móc C, bê tông và ván khuôn; vẽ mặt bằng, mặt cắt, khai triển và chi tiết góc.
    public static class WallShop
    {
        /// <summary>
        /// A missing "vhId" reads as 0, so the wall counts as enabled only after Sync has stored a
        /// nonzero hash.
        /// </summary>
        public static bool On(Dictionary<string, double> p) { return V(p, "vhId") != 0; }
        static double V(Dictionary<string, double> p, string k, double def = 0)
        { double v; return p.TryGetValue(k, out v) ? v : def; }
        static string I(double v) { return Calc.I(v); }
        // Liên kết dữ liệu tới đối tượng: băm tên tệp dữ liệu thành số và giữ đường dẫn trong bảng đăng ký.
        public static void Sync(Mong it)
        {
            // A null source is treated like an empty one.
            string src = (it.TS("nguon") ?? "").Trim();
            // Removing the id makes On return false, and Load then reports that no path has been
            // given.
            if (src == "") { it.P.Remove("vhId"); return; }
            // Case-insensitive hash: start at 23, then multiply by 31 and add each lower-cased
            // char; in the default unchecked context int overflow wraps, so "Wall.txt" and
            // "wall.txt" give the same id.
            int h = 23; foreach (char ch in src.ToLowerInvariant()) h = h * 31 + ch;
            // 0 is reserved, because On and Load treat an id of 0 as "no file".
            if (h == 0) h = 1;
            // The id is stored as a double in P and cast back to int in Load; every int is exact
            // in a double, so the round trip loses nothing. A later path with the same hash
            // overwrites the earlier entry.
            it.P["vhId"] = h; Reg[h] = src;
        }
        /// <summary>
        /// Maps hash to file path. It is not persisted, so after a restart a stored vhId finds
        /// nothing until Sync runs again.
        /// </summary>
        static readonly Dictionary<int, string> Reg = new Dictionary<int, string>();
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>
        /// One LOAI line: the type name, its top level in metres (Geo multiplies by 1000), an
        /// optional beam label, and numeric overrides that P() checks before the global parameters.
        /// </summary>
        public class Loai { public string Ten = "", Dam = ""; public double Top; public Dictionary<string, double> Ov = new Dictionary<string, double>(); }
        public class Data
        {
            public string Ten = "";
            public List<double[]> Ngoai = new List<double[]>();             // đa giác mặt ngoài vách (mm)
            /// <summary>
            /// Index 0 is the type used outside every region, and its values set the shared wall
            /// geometry in Geo.
            /// </summary>
            public List<Loai> L = new List<Loai>();
            /// <summary>
            /// Each region pairs an index into L with its polygon; regions are kept in file order,
            /// and TypeAt picks the first match.
            /// </summary>
            public List<Tuple<int, List<double[]>>> Vung = new List<Tuple<int, List<double[]>>>();
            /// <summary>
            /// Axis lines as (name, coordinate) pairs, X axes vertical and Y axes horizontal in
            /// Plan.
            /// </summary>
            public List<Tuple<string, double>> TX = new List<Tuple<string, double>>(), TY = new List<Tuple<string, double>>();
        }
        /// <summary>
        /// Invariant culture, so "1.5" parses the same whatever the machine's locale is.
        /// </summary>
        static bool Num(string s, out double v) { return double.TryParse(s, NumberStyles.Float, IC, out v); }
        /// <summary>
        /// Turns "x,y" tokens into points; a token without exactly one comma or with a non-numeric
        /// part is dropped silently.
        /// </summary>
        static List<double[]> Pts(IEnumerable<string> tk)
        {
            var o = new List<double[]>();
            foreach (string t in tk)
            { var q = t.Split(','); double a, b; if (q.Length == 2 && Num(q[0], out a) && Num(q[1], out b)) o.Add(pt(a, b)); }
            return o;
        }
        static double[] pt(double x, double y) { return new[] { x, y }; }
        /// <summary>
        /// Shoelace signed area, positive for counter-clockwise order. For example
        /// (0,0),(1,0),(1,1),(0,1) sums 0+1+1+0 = 2, giving +1.
        /// </summary>
        static double Area(IList<double[]> P)
        { double s = 0; for (int i = 0; i < P.Count; i++) { double[] a = P[i], b = P[(i + 1) % P.Count]; s += a[0] * b[1] - b[0] * a[1]; } return s / 2; }
        public static Data Load(Dictionary<string, double> p, out string err)
        {
            err = null;
            string path;
            // The id is stored as a double and cast back to the int key used by Sync.
            if (!Reg.TryGetValue((int)V(p, "vhId"), out path)) { err = "chưa có đường dẫn tệp dữ liệu (nguon)"; return null; }
            if (!File.Exists(path)) { err = "không thấy tệp " + path; return null; }
            var dt = new Data();
            var vu = new List<Tuple<string, List<double[]>>>();
            foreach (var raw in File.ReadAllLines(path))
            {
                string s = raw.Trim();
                // Blank lines and lines starting with # are ignored.
                if (s == "" || s.StartsWith("#")) continue;
                // The keyword is the first word, matched without regard to case; the rest of the
                // line is split on spaces and tabs.
                int sp = s.IndexOf(' '); string key = (sp < 0 ? s : s.Substring(0, sp)).ToUpperInvariant();
                string rest = sp < 0 ? "" : s.Substring(sp + 1).Trim();
                string[] tk = rest.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                switch (key)
                {
                    // TEN keeps the whole remainder, spaces included.
                    case "TEN": dt.Ten = rest; break;
                    // A later NGOAI line replaces an earlier one.
                    case "NGOAI": dt.Ngoai = Pts(tk); break;
                    case "LOAI":
                        double topd;
                        // Form: LOAI name top [key=value ...]. A line without a numeric top is
                        // ignored entirely.
                        if (tk.Length >= 2 && Num(tk[1], out topd))
                        {
                            var l = new Loai { Ten = tk[0], Top = topd };
                            foreach (string t in tk.Skip(2))
                            { int q = t.IndexOf('='); if (q <= 0) continue;
                              string k = t.Substring(0, q); string val = t.Substring(q + 1);
                              // "dam" (any case) is kept as text. Other keys are stored
                              // numerically, with their case as written, and non-numeric values
                              // are dropped.
                              if (k.ToLowerInvariant() == "dam") l.Dam = val;
                              else { double dv; if (Num(val, out dv)) l.Ov[k] = dv; } }
                            dt.L.Add(l);
                        }
                        break;
                    case "VUNG":
                        // Regions are held by type name until all LOAI lines are read, so a VUNG
                        // line may come before the LOAI it names. More than three tokens means a
                        // name plus at least three point tokens.
                        if (tk.Length > 3) vu.Add(Tuple.Create(tk[0], Pts(tk.Skip(1))));
                        break;
                    case "TRUCX": case "TRUCY":
                        foreach (string t in tk)
                        { var q = t.Split(':'); double v;
                          if (q.Length == 2 && Num(q[1], out v)) { if (key == "TRUCX") dt.TX.Add(Tuple.Create(q[0], v)); else dt.TY.Add(Tuple.Create(q[0], v)); } }
                        break;
                }
            }
            // Fewer than three valid outer points cannot form a wall outline.
            if (dt.Ngoai.Count < 3) { err = "thiếu đa giác mặt ngoài vách (NGOAI)"; return null; }
            // Forces counter-clockwise order. Off moves points toward the left normal of each
            // edge, and for a counter-clockwise outline that is the inside.
            if (Area(dt.Ngoai) < 0) dt.Ngoai.Reverse();
            // With no LOAI lines, one type "V" with top 0 stands for the whole wall.
            if (dt.L.Count == 0) dt.L.Add(new Loai { Ten = "V", Top = 0 });
            foreach (var v in vu)
            {
                // Region names match types case-insensitively, first match wins. Regions naming an
                // unknown type or having fewer than three valid points are dropped.
                int k = dt.L.FindIndex(l => string.Equals(l.Ten, v.Item1, StringComparison.OrdinalIgnoreCase));
                if (k >= 0 && v.Item2.Count >= 3) dt.Vung.Add(Tuple.Create(k, v.Item2));
            }
            return dt;
        }

        // Đường song song cách đa giác một khoảng d về phía trong; cạnh thẳng hàng thì dời đỉnh theo pháp tuyến
        public static List<double[]> Off(List<double[]> P, double d)
        {
            int n = P.Count;
            var o = new List<double[]>();
            for (int i = 0; i < n; i++)
            {
                double[] a = P[(i - 1 + n) % n], b = P[i], c = P[(i + 1) % n];
                double ax = b[0] - a[0], ay = b[1] - a[1], al = Math.Sqrt(ax * ax + ay * ay);
                double cx = c[0] - b[0], cy = c[1] - b[1], cl = Math.Sqrt(cx * cx + cy * cy);
                ax /= al; ay /= al; cx /= cl; cy /= cl;
                double nx1 = a[0] - ay * d, ny1 = a[1] + ax * d;
                double nx2 = b[0] - cy * d, ny2 = b[1] + cx * d;
                double den = ax * cy - ay * cx;
                // With collinear neighbours the two shifted lines are parallel, so the vertex is
                // moved along the normal instead.
                if (Math.Abs(den) < 1e-9) { o.Add(pt(b[0] - ay * d, b[1] + ax * d)); continue; }
                double t = ((nx2 - nx1) * cy - (ny2 - ny1) * cx) / den;
                o.Add(pt(nx1 + t * ax, ny1 + t * ay));
            }
            return o;
        }
        /// <summary>
        /// Even-odd ray test that counts edge crossings to the right of (x,y). Points lying exactly
        /// on an edge may fall either way.
        /// </summary>
        static bool Inside(IList<double[]> P, double x, double y)
        {
            bool inside = false;
            for (int i = 0, j = P.Count - 1; i < P.Count; j = i++)
                if ((P[i][1] > y) != (P[j][1] > y)
                    && x < (P[j][0] - P[i][0]) * (y - P[i][1]) / (P[j][1] - P[i][1]) + P[i][0]) inside = !inside;
            return inside;
        }
        // Loại vách tại một điểm theo vùng vẽ trên mặt bằng (VUNG); ngoài mọi vùng là loại đầu tiên
        static int TypeAt(Data dt, double x, double y)
        {
            foreach (var v in dt.Vung) if (Inside(v.Item2, x, y)) return v.Item1;
            return 0;
        }
        /// <summary>
        /// K is the edge index, T the type index, and S0/S1 the distances from the edge start in
        /// mm.
        /// </summary>
        public class Iv { public int K, T; public double S0, S1; public double L { get { return S1 - S0; } } }

        static double Dist(double[] a, double[] b) { return Math.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1])); }
        /// <summary>
        /// Splits edge a→b into runs of equal type by sampling the midpoint of n equal slices. For
        /// len = 1000 there are 100 slices of 10 mm. If slices 0–39 read type 0 and 40–99 read type
        /// 1, the result is [0,400] type 0 and [400,1000] type 1. Type changes snap to slice edges,
        /// and an edge under 20 mm gets a single sample.
        /// </summary>
        static List<Iv> Ivs(Data dt, int k, double[] a, double[] b)
        {
            double len = Dist(a, b);
            int n = Math.Max(1, (int)(len / 10)); // lấy mẫu loại vách mỗi 10 mm
            var o = new List<Iv>();
            for (int i = 0; i < n; i++)
            {
                double s = (i + 0.5) * len / n;
                int t = TypeAt(dt, a[0] + (b[0] - a[0]) * s / len, a[1] + (b[1] - a[1]) * s / len);
                // A slice of the same type as the last run extends that run instead of starting a
                // new one.
                if (o.Count > 0 && o[o.Count - 1].T == t) o[o.Count - 1].S1 = (i + 1) * len / n;
                else o.Add(new Iv { K = k, T = t, S0 = i * len / n, S1 = (i + 1) * len / n });
            }
            return o;
        }
        /// <summary>
        /// Returns the unsigned angle at vertex k between its two edges, from 0 to 180°. Acos
        /// cannot tell a reflex corner from its mirror, so 90° and 270° corners both give 90. The
        /// clamp keeps rounding errors from pushing the cosine past ±1.
        /// </summary>
        static double Ang(List<double[]> P, int k)
        {
            double[] a = P[(k - 1 + P.Count) % P.Count], b = P[k], c = P[(k + 1) % P.Count];
            double ux = a[0] - b[0], uy = a[1] - b[1], vx = c[0] - b[0], vy = c[1] - b[1];
            double co = (ux * vx + uy * vy) / Math.Sqrt(ux * ux + uy * uy) / Math.Sqrt(vx * vx + vy * vy);
            return Math.Acos(Math.Max(-1, Math.Min(1, co))) * 180 / Math.PI;
        }
        /// <summary>
        /// Lookup order is the type override, then the global parameter, then the default.
        /// </summary>
        static double P(Dictionary<string, double> p, Loai l, string k, double def)
        { double v; if (l.Ov.TryGetValue(k, out v)) return v; if (p.TryGetValue(k, out v)) return v; return def; }
        /// <summary>
        /// Rounds up to a multiple of s. The 1e-9 keeps exact multiples in place, so Up(600,50) =
        /// 600, while Up(560,50) = 600 and Up(7595,10) = 7600.
        /// </summary>
        static double Up(double v, double s) { return Math.Ceiling(v / s - 1e-9) * s; }

        // Chiều dài đoạn nối chồng = bội k của đường kính, căn 50 mm; không khai k thì theo TCVN
        public static double LapOf(Dictionary<string, double> p, double d)
        { double k = V(p, "kNoi"); return k > 0 ? Up(k * d, 50) : Tcvn.ColLap(d); }
        /// <summary>
        /// Per-type resolved values. Lengths are in mm, and the Z fields are absolute elevations in
        /// mm computed in Geo.
        /// </summary>
        public class Ty
        {
            public string Ten, Dam;
            public double t, Top, a, dv, sv, dv2, sv2, dt, st, ht, dn, sn, dc, ac, moc, chan, lap, lap2, lapN;
            public double Zb, Zj, Zs, Zjb, Zgm, Zfoot, Ztc, Z2a, Vtop, tSH, hGo, hd;
            public bool Cho;
            public List<double> Rows = new List<double>(), Ties = new List<double>();
        }
        // Hình học: các loại vách, các đường thép, các đoạn tường chia theo loại
        public class G { public Data D; public List<Ty> T = new List<Ty>(); public List<Iv> Wall = new List<Iv>();
            public List<double[]> Cen, VO, VI, HO, HI, Inn; public double Loop, Leg; public double[] Len; public int[] NIn, NOut; }
        /// <summary>
        /// Elevation chain, shown with defaults and Top = 0: Zb = -500, Zj = -600, Zs = -3500, Zjb
        /// = -3400, Zgm = -4100, Zfoot = -4050, Vtop = -100. Ztc is Zjb plus the longer of the two
        /// vertical lap lengths.
        /// </summary>
        public static G Geo(Dictionary<string, double> p, Data dt)
        {
            var g = new G { D = dt };
            foreach (var l in dt.L)
            {
                var y = new Ty { Ten = l.Ten, Dam = l.Dam };
                y.t = P(p, l, "t", 300); y.a = P(p, l, "a", 25);
                y.hd = P(p, l, "hd", 500); y.hGo = P(p, l, "hGo", 100);
                y.tSH = P(p, l, "tSH", 250);
                y.dv = P(p, l, "dv", 14); y.sv = P(p, l, "sv", 200);
                // A zero or negative outer-layer size or spacing falls back to the inner-layer
                // value.
                y.dv2 = P(p, l, "dv2", 0); if (y.dv2 <= 0) y.dv2 = y.dv;
                y.sv2 = P(p, l, "sv2", 0); if (y.sv2 <= 0) y.sv2 = y.sv;
                // dt stays 0 unless set, which leaves out the extra foot bars. Their spacing st
                // defaults to sv2.
                y.dt = P(p, l, "dt", 0); y.st = P(p, l, "st", 0); if (y.st <= 0) y.st = y.sv2;
                y.ht = P(p, l, "ht", 1200);
                y.dn = P(p, l, "dn", 10); y.sn = P(p, l, "sn", 200);
                y.dc = P(p, l, "dc", 8); y.ac = P(p, l, "ac", 600); y.moc = P(p, l, "moc", 200);
                // "cho" defaults to 1, so starter bars are used unless it is set to 0 or less.
                y.chan = P(p, l, "chan", 200); y.Cho = P(p, l, "cho", 1) > 0;
                y.lap = LapOf(p, y.dv); y.lap2 = LapOf(p, y.dv2); y.lapN = LapOf(p, y.dn);
                y.Top = l.Top * 1000;
                y.Zb = y.Top - y.hd; y.Zj = y.Zb - y.hGo;
                y.Zs = P(p, l, "cotChan", -3.5) * 1000;     // cao độ sàn hầm của khu vực
                y.Zjb = y.Zs + y.hGo;                       // gờ đúc cùng sàn
                y.Zgm = y.Zs - P(p, l, "hGM", 600);
                y.Zfoot = y.Zgm + P(p, l, "aGM", 50);
                y.Ztc = y.Zjb + Math.Max(y.lap, y.lap2);
                y.Z2a = y.Zs + y.ht;
                y.Vtop = y.Top - P(p, l, "dTop", 100);
                // Horizontal rows run from 50 above Zs, at pitch sn, up to 50 below Zj; the +1
                // absorbs floating error. With defaults this is -3450, -3250, … -650, which is 15
                // rows.
                for (double z = y.Zs + 50; z <= y.Zj - 50 + 1; z += y.sn) y.Rows.Add(z);
                // Tie levels run from 300 above Zjb to 100 below Zj at pitch ac. With defaults
                // these are -3100, -2500, -1900, -1300 and -700, which is 5 levels.
                for (double z = y.Zjb + 300; z <= y.Zj - 100 + 1; z += y.ac) y.Ties.Add(z);
                g.T.Add(y);
            }
            // All offset rings use the first type's thickness, cover and bar sizes, so types with
            // other t change quantities but not the plan geometry.
            var r = g.T[0];
            g.Cen = Off(dt.Ngoai, r.t / 2); g.Inn = Off(dt.Ngoai, r.t);                                        // đường giữa và mặt trong
            // Ngoai is the outer face. With t = 300, a = 25 and dv = dv2 = 14, the outer bar axis
            // VO lies 32 inside it and the inner axis VI 268 inside.
            g.VO = Off(dt.Ngoai, r.a + r.dv2 / 2); g.VI = Off(dt.Ngoai, r.t - r.a - r.dv / 2);                 // thép đứng hai mặt: trục tim
            // Horizontal bars sit just inside the verticals. With dn = 10 in the same example, HO
            // lies at 44 and HI at 256.
            g.HO = Off(dt.Ngoai, r.a + r.dv2 + r.dn / 2); g.HI = Off(dt.Ngoai, r.t - r.a - r.dv - r.dn / 2);   // thép ngang: trục tim, cùng mặt đứng
            // Wall length and the type split are taken on the centreline, not on either face.
            for (int k = 0; k < g.Cen.Count; k++)
                g.Wall.AddRange(Ivs(dt, k, g.Cen[k], g.Cen[(k + 1) % g.Cen.Count])); // chiều dài tường đo tại đường giữa
            g.Loop = g.Wall.Sum(w => w.L);
            g.Len = new double[g.T.Count];
            foreach (var iv in g.Wall) g.Len[iv.T] += iv.L;
            // Inner bars are counted along VI at spacing sv, and outer bars along VO at sv2.
            g.NIn = Count(dt, g.VI, g.T, false);
            g.NOut = Count(dt, g.VO, g.T, true);
            // The corner-bar leg is a global parameter (default 500), not a per-type one.
            g.Leg = V(p, "goc", 500);
            return g;
        }
        // Các đoạn liên tiếp cùng loại trên một đường chuỗi
        static List<Tuple<int, double>> Runs(Data dt, List<double[]> R)
        {
            var o = new List<Tuple<int, double>>();
            for (int k = 0; k < R.Count; k++)
                foreach (var iv in Ivs(dt, k, R[k], R[(k + 1) % R.Count]))
                { if (o.Count > 0 && o[o.Count - 1].Item1 == iv.T) o[o.Count - 1] = Tuple.Create(iv.T, o[o.Count - 1].Item2 + iv.L); else o.Add(Tuple.Create(iv.T, iv.L)); }
            if (o.Count > 1 && o[0].Item1 == o[o.Count - 1].Item1) { o[0] = Tuple.Create(o[0].Item1, o[0].Item2 + o[o.Count - 1].Item2); o.RemoveAt(o.Count - 1); }
            return o;
        }
        /// <summary>
        /// Like Runs, but each run also carries its start distance along the whole ring. When the
        /// wrap-around merge happens, the last run's start is kept and the lengths are added.
        /// </summary>
        internal static List<Tuple<int, double, double>> RunsAt(Data dt, List<double[]> R)
        {
            var o = new List<Tuple<int, double, double>>(); double z = 0;
            for (int k = 0; k < R.Count; k++)
            {
                foreach (var iv in Ivs(dt, k, R[k], R[(k + 1) % R.Count]))
                {
                    if (o.Count > 0 && o[o.Count - 1].Item1 == iv.T) o[o.Count - 1] = Tuple.Create(iv.T, o[o.Count - 1].Item2, o[o.Count - 1].Item3 + iv.L);
                    else o.Add(Tuple.Create(iv.T, z + iv.S0, iv.L));
                }
                z += Dist(R[k], R[(k + 1) % R.Count]);
            }
            if (o.Count > 1 && o[0].Item1 == o[o.Count - 1].Item1) { var last = o[o.Count - 1]; o[0] = Tuple.Create(last.Item1, last.Item2, last.Item3 + o[0].Item3); o.RemoveAt(o.Count - 1); }
            return o;
        }
        internal static List<Iv> IvsOf(Data dt, int k, double[] a, double[] b) { return Ivs(dt, k, a, b); }
        internal static double AngAt(List<double[]> P, int k) { return Ang(P, k); }
        internal static string Source(Dictionary<string, double> p) { string s; return Reg.TryGetValue((int)V(p, "vhId"), out s) ? s : null; }
        /// <summary>
        /// Each run gets ceil(length / spacing) bars with no extra end bar; 4000 at 200 gives 20,
        /// and 4010 gives 21. The outer ring uses sv2 and the inner ring sv.
        /// </summary>
        static int[] Count(Data dt, List<double[]> R, List<Ty> T, bool outer)
        {
            var n = new int[T.Count];
            foreach (var c in Runs(dt, R)) n[c.Item1] += (int)Math.Ceiling(c.Item2 / (outer ? T[c.Item1].sv2 : T[c.Item1].sv) - 1e-9);
            return n;
        }
        /// <summary>
        /// If Load fails, the error text is dropped and an empty result is returned.
        /// </summary>
        public static Res Compute(Dictionary<string, double> p)
        {
            string err; var dt = Load(p, out err); if (dt == null) return Calc.Done(new Res());
            return ComputeOn(p, Geo(p, dt));
        }
        /// <summary>
        /// Dimensions are rounded to whole mm, and the running counter becomes the bar mark.
        /// </summary>
        static Bar B(string key, int mk, string name, double d, string type, double[] dims, double n, string lab)
        { var b = Calc.Bar(key, name, d, type, dims.Select(v => Math.Round(v)).ToArray(), n, lab); b.Mark = mk.ToString(); return b; }
        static string Lb(double d, double s) { return "Ø" + I(d) + "a" + I(s); }
        /// <summary>
        /// Marks are numbered in the order bars are added: vertical bars per type, starter bars,
        /// extra foot bars, horizontal bars from longest to shortest, corner bars by rising angle,
        /// then C-hooks.
        /// </summary>
        public static Res ComputeOn(Dictionary<string, double> p, G g)
        {
            var r = new Res();
            int mk = 1;
            var T = g.T;
            double Lmax = Ctx.G("Lmax");

            var t0 = T[0];
            // The build height runs from the first type's foundation-beam bottom to the highest
            // top of any type.
            r.H = T.Max(y => y.Top) - t0.Zgm;                        // chiều cao thi công
            for (int k = 0; k < T.Count; k++)
            {
                var y = T[k];
                // A type that owns no wall length gets no bars, so its "vi"/"vo" keys do not
                // exist; Detail skips its section for the same reason.
                if (g.Len[k] <= 0) continue;
                // With starter bars the vertical starts at the lower joint; otherwise it starts at
                // the foundation foot. With defaults that is -100 - (-3400) = 3300, giving an L
                // shape of 3300 plus a 200 hook.
                double h = y.Vtop - (y.Cho ? y.Zjb : y.Zfoot);
                if (y.Cho)
                {
                    // có thép chờ: thép đứng bắt đầu từ mạch ngừng dưới, móc ở đỉnh
                    r.Bars.Add(B("vi" + k, mk++, "Thép đứng mặt trong vách " + y.Ten, y.dv, "L", new[] { h, y.moc }, g.NIn[k], Lb(y.dv, y.sv)));
                    r.Bars.Add(B("vo" + k, mk++, "Thép đứng mặt ngoài vách " + y.Ten, y.dv2, "L", new[] { h, y.moc }, g.NOut[k], Lb(y.dv2, y.sv2)));
                }
                else
                {
                    // Without starter bars each vertical is a U: a foot of length chan, the height
                    // h and a top hook.
                    r.Bars.Add(B("vi" + k, mk++, "Thép đứng mặt trong vách " + y.Ten, y.dv, "U", new[] { y.chan, h, y.moc }, g.NIn[k], Lb(y.dv, y.sv)));
                    r.Bars.Add(B("vo" + k, mk++, "Thép đứng mặt ngoài vách " + y.Ten, y.dv2, "U", new[] { y.chan, h, y.moc }, g.NOut[k], Lb(y.dv2, y.sv2)));
                }
            }
            int nIn = g.NIn.Sum(), nOut = g.NOut.Sum();
            // Only the first type's flag decides on starter bars, but their counts are the totals
            // over all types. Their length runs from the foot up to Ztc.
            if (t0.Cho)
            {
                r.Bars.Add(B("tc1", mk++, "Thép chờ mặt trong (đặt khi đổ dầm móng)", t0.dv, "L", new[] { t0.Ztc - t0.Zfoot, t0.chan }, nIn, Lb(t0.dv, t0.sv)));
                r.Bars.Add(B("tc2", mk++, "Thép chờ mặt ngoài (đặt khi đổ dầm móng)", t0.dv2, "L", new[] { t0.Ztc - t0.Zfoot, t0.chan }, nOut, Lb(t0.dv2, t0.sv2)));
            }
            if (t0.dt > 0)
            {
                // Rescales the outer bar count to spacing st. For example nOut = 100, sv2 = 200
                // and st = 100 give 200 bars; with st equal to sv2 the count stays nOut.
                int n = (int)Math.Round(nOut * t0.sv2 / t0.st);
                r.Bars.Add(B("ta", mk++, "Thép tăng cường chân vách mặt ngoài", t0.dt, "L", new[] { t0.Z2a - t0.Zfoot, t0.chan }, n, Lb(t0.dt, t0.st)));
            }
            // Horizontal bars are grouped by cut length in mm, with their counts added up.
            var HOP = new SortedDictionary<int, int>();
            // Bars are straight per edge of each horizontal ring; the V-shaped corner bars further
            // down join adjacent edges.
            foreach (var rr in new[] { g.HO, g.HI })
                for (int k = 0; k < rr.Count; k++)
                {
                    double[] a = rr[k], b = rr[(k + 1) % rr.Count];
                    double len = Dist(a, b);
                    var co = Ivs(g.D, k, a, b);
                    // Takes every row level used by any type along this edge, rounded to mm,
                    // distinct and ascending.
                    foreach (double z in co.SelectMany(w => T[w.T].Rows).Select(d => Math.Round(d)).Distinct().OrderBy(q => q))
                    {
                        // các khoảng liên tục trên cạnh có hàng thép ngang ở cao độ z
                        double u = -1, wlen = -1;
                        var parts = new List<double[]>();
                        foreach (var x in co)
                        {
                            // A run carries a bar at z when its type has a row within 1 mm of z.
                            // Consecutive such runs are joined into one part along the edge.
                            if (T[x.T].Rows.Any(q => Math.Abs(q - z) < 1))
                            {
                                if (u < 0) u = x.S0;
                                wlen = x.S1;
                            }
                            else if (u >= 0) { parts.Add(new[] { u, wlen }); u = -1; }
                        }
                        if (u >= 0) parts.Add(new[] { u, wlen });
                        foreach (var part in parts)
                        {
                            // A part reaching either end of the edge (within 1 mm) loses 100
                            // there, which matches the 100 mm gap drawn from the corner in Corner.
                            // A full 5000 edge gives al = 4800.
                            double al = part[1] - part[0] - (part[0] < 1 ? 100 : 0) - (part[1] > len - 1 ? 100 : 0);
                            // Parts shorter than 300 after trimming are left out.
                            if (al < 300) continue;
                            double lap = t0.lapN;
                            // Longer parts are cut into n pieces overlapping by lap. With al =
                            // 14800, Lmax = 11700 and lap = 400: n = ceil(14400/11300) = 2, and
                            // each piece is Up(15200/2, 10) = 7600.
                            int n; if (al <= Lmax) n = 1;
                            else n = (int)Math.Ceiling((al - lap) / (Lmax - lap));
                            int sz = (int)Math.Min(Lmax, Up((al + (n - 1) * lap) / n, 10));
                            int co_; HOP.TryGetValue(sz, out co_);
                            HOP[sz] = co_ + n;
                        }
                    }
                }
            // Reverse order lists the longest horizontal bars first; Section later relies on the
            // first "h" key.
            foreach (var o in HOP.Reverse())
                r.Bars.Add(B("h" + o.Key, mk++, "Thép ngang hai mặt vách (thẳng theo cạnh)", t0.dn, "I", new double[] { o.Key }, o.Value, Lb(t0.dn, t0.sn)));

            var LEG = new SortedDictionary<int, int>();
            // Centreline vertices under 175° get corner bars, so nearly straight vertices are
            // skipped.
            for (int k = 0; k < g.Cen.Count; k++)
            {
                int ang = (int)Math.Round(Ang(g.Cen, k));
                if (ang >= 175) continue;
                // The last run on the incoming edge and the first run on the outgoing edge are the
                // two that meet at this vertex.
                var e = g.Wall.Where(w => w.K == (k - 1 + g.Cen.Count) % g.Cen.Count).ToList();
                var s = g.Wall.Where(w => w.K == k).ToList();
                if (e.Count == 0 || s.Count == 0) continue;
                var rb = T[e[e.Count - 1].T].Rows; var re = T[s[0].T].Rows;
                // Corner bars go only at row levels both meeting types share (within 1 mm), two
                // per row for the two faces, grouped by rounded angle.
                int n = rb.Count(z => re.Any(q => Math.Abs(q - z) < 1));
                int v0; LEG.TryGetValue(ang, out v0); LEG[ang] = v0 + 2 * n;
            }
            foreach (var L in LEG)
                r.Bars.Add(B("g" + L.Key, mk++, "Thép góc vách chữ V, góc " + L.Key + "°, hai mặt",
                    t0.dn, "V", new double[] { g.Leg, g.Leg, L.Key }, L.Value, Lb(t0.dn, t0.sn)));

            int ties = 0;
            // For each type: tie levels × the sum over its runs of ceil(run / ac). Five levels on
            // a 3000 run with ac 600 give 5 × 5 = 25. Rounding is per run, so many short runs add
            // more hooks.
            for (int i = 0; i < T.Count; i++) ties += T[i].Ties.Count * g.Wall.Where(w => w.T == i).Sum(w => (int)Math.Ceiling(w.L / T[i].ac - 1e-9));
            // The hook length t - 2a uses the first type's thickness and cover.
            if (ties > 0) r.Bars.Add(B("c", mk++, "Móc C giữ hai lớp thép đứng", t0.dc, "S", new double[] { t0.t - 2 * t0.a }, ties, Lb(t0.dc, t0.ac) + "×" + I(t0.ac)));
            for (int i = 0; i < T.Count; i++)
            {
                if (g.Len[i] <= 0) continue;
                // The concrete height runs from the basement slab top up to the top beam's
                // underside. Dims are in metres: length, thickness, height; formwork has two faces
                // and no thickness.
                var y = T[i]; double h = y.Zb - y.Zs;
                r.Parts.Add(new Part { Code = "BTV", Name = "Bê tông vách " + y.Ten + " dày " + I(y.t) + " (mặt sàn hầm → đáy dầm đỉnh), L = " + (g.Len[i] / 1000).ToString("0.00", IC) + " m", Dims = new double?[] { g.Len[i] / 1000, y.t / 1000, h / 1000 } });
                r.Parts.Add(new Part { Code = "VKV", Name = "Ván khuôn vách " + y.Ten + " (2 mặt)", Dims = new double?[] { 2 * g.Len[i] / 1000, null, h / 1000 } });
            }
            return Calc.Done(r);
        }
        // Chiều dài băng cản nước (m): hai mạch ngừng theo chu vi tim, cộng đoạn đứng tại chỗ đổi loại vách
        public static double Waterbar(G g)
        {
            double hSum = 0;
            for (int i = 0; i < g.Wall.Count; i++)
            {
                var a = g.Wall[i]; var b = g.Wall[(i + 1) % g.Wall.Count];
                if (a.T != b.T) hSum += Math.Abs(g.T[a.T].Zj - g.T[b.T].Zj);
            }
            return (2 * g.Loop + hSum) / 1000;
        }

        // Bản vẽ chi tiết vách: mặt bằng trên lưới trục, mặt cắt theo loại vách, khai triển, chi tiết góc
        public static List<View> Detail(Mong it, int n, Res r0)
        {
            var p = it.P; string err;
            var dt = Load(p, out err);
            var v = new List<View>();
            // On a load error only one text view with the message is returned.
            if (dt == null)
            {
                var w = new Dwg(Ctx.G("sDet")); w.T(0, 0, "VÁCH " + it.Name + ": " + err, 3.5, 'l', 'b', 0, "TEXT", false);
                v.Add(new View("Lỗi", w)); return v;
            }
            var g = Geo(p, dt); var r = ComputeOn(p, g);
            double S = Ctx.G("sDet");
            // The plan uses the layout scale; the other views use the detail scale S.
            v.Add(new View("Mặt bằng vách", Plan(it, g, Ctx.G("sLay"))));
            for (int k = 0; k < g.T.Count; k++)
                if (g.Len[k] > 0) v.Add(new View("Mặt cắt vách " + g.T[k].Ten, Section(it, g, k, r, S)));
            v.Add(new View("Khai triển thép đứng", Develop(it, g, r, S)));
            // One corner detail per distinct rounded angle under 175°, in rising order, matching
            // the "g" bar keys.
            var An = Enumerable.Range(0, g.Cen.Count).Select(k => (int)Math.Round(Ang(g.Cen, k))).Where(a => a < 175).Distinct().OrderBy(a => a).ToList();
            if (An.Count > 0)
            {
                var c = new Dwg(S);
                double wx = 0;
                foreach (int a in An)
                {
                    var w = Corner(g, a, r, S);
                    // Each detail is shifted so its left edge is at wx and its top at y = 0, then
                    // the next one follows 12·S to the right.
                    var bb = w.Bounds(); w.Translate(wx - bb.X0, -bb.Y1);
                    c.Es.AddRange(w.Es); wx += (bb.X1 - bb.X0) + 12 * S;
                }
                v.Add(new View("Chi tiết góc vách", c));
            }
            var T = g.T[0];
            var chu = new List<string> { "Thép đứng nối với thép chờ " + I(T.lap) + " phía trên mạch ngừng dưới; thép ngang nối chồng " + I(T.lapN) + ", hai mối nối kề nhau so le." };
            chu.Add("Mạch ngừng dưới (gờ " + I(T.hGo) + " đổ cùng sàn hầm) và mạch ngừng trên (dưới đáy dầm đỉnh vách): băng cản nước, tổng "
                + Waterbar(g).ToString("0", IC) + " m.");
            v.Add(new View("Thống kê thép", Views.Schedule("THỐNG KÊ CỐT THÉP " + (dt.Ten == "" ? "VÁCH " + it.Name : dt.Ten.ToUpper(CultureInfo.CurrentCulture)),
                r.Bars, n, "than", it.Name, T.a, "(DÀY " + I(T.t) + ", L = " + (g.Loop / 1000).ToString("0.00", IC) + " m THEO TIM)", chu)));
            return v;
        }
        static Bar Bo(Res r, string key) { return r.BarOf(key); }

        /// <summary>
        /// Draws a vertical line from y1 to y2, each end extended by S, with a zigzag break mark at
        /// its middle.
        /// </summary>
        static void BrkV(Dwg d, double x, double y1, double y2)
        {
            double m = (y1 + y2) / 2, bb = 1.4 * d.S;
            d.P(new List<double[]> { pt(x, y1 - d.S), pt(x, m - bb), pt(x + bb, m - bb / 2), pt(x - bb, m + bb / 2), pt(x, m + bb), pt(x, y2 + d.S) }, false, "BT", null);
        }
        // Nhãn thép đặt ngoài mặt cắt, nối bằng đường dẫn ngang trên lớp KT
        static void TagL(Dwg d, double tx, double ty, double xc, Bar b)
        {
            if (b == null) return;
            d.Tick(tx, ty);
            d.L(tx, ty, xc, ty, "KT");
            d.Shelf(xc, ty, b.Mk, b.Lab);
        }
        /// <summary>
        /// Leader from (px,py) to (x,y), a short shelf, then one or two text lines to its right.
        /// </summary>
        static void Note(Dwg d, double px, double py, double x, double y, string s, string s2 = null)
        { d.L(px, py, x, y, "KT"); d.L(x, y, x + 1.5 * d.S, y, "KT"); d.T(x + 2 * d.S, y + 0.4 * d.S, s, 2.5, 'l', 'b', 0, "TEXT", false); if (s2 != null) d.T(x + 2 * d.S, y - 0.6 * d.S, s2, 2.5, 'l', 't', 0, "TEXT", false); }
        /// <summary>
        /// Local frame: x runs across the wall from the inner face (x = 0) to the outer face (x =
        /// t), and y is the absolute elevation in mm.
        /// </summary>
        static Dwg Section(Mong it, G g, int ti, Res r, double S)
        {
            var d = new Dwg(S);
            var y = g.T[ti];
            double t = y.t, a = y.a, Top = y.Top, Zb = y.Zb, Zj = y.Zj, Zs = y.Zs, Zjb = y.Zjb, Zgm = y.Zgm;
            // How far the basement slab is drawn toward the room side before its break line.
            double hollow = -36 * S;
            d.L(t, Zgm, t, Top, "BT"); d.L(0, Zs, 0, Zb, "BT");                                              // mặt ngoài và mặt trong vách
            // The top beam is shown as a hatched block from Zb to Top.
            var bg = Dwg.Rect(0, Zb, t, Top); d.P(bg, true, "BT"); d.Hatch(bg, "ANSI31", .45, 0, "HATCH");
            d.L(-28 * S, Top, 0, Top, "BT"); d.L(-28 * S, Top - 140, 0, Top - 140, "BT"); BrkV(d, -28 * S, Top - 140, Top);          // sàn tầng trên
            d.L(hollow, Zs, 0, Zs, "BT"); d.L(hollow, Zs - y.tSH, 0, Zs - y.tSH, "BT"); BrkV(d, hollow, Zs - y.tSH, Zs);            // sàn hầm
            d.L(0, Zs - y.tSH, 0, Zgm, "BT"); d.L(0, Zgm, t, Zgm, "BT");
            d.P(new List<double[]> { pt(hollow, Zs - y.tSH - 100), pt(-100, Zs - y.tSH - 100), pt(-100, Zgm - 100), pt(t + 100, Zgm - 100), pt(t + 100, Zgm), pt(t, Zgm) }, false, "LOT");
            // Each joint gets a dashed line across the wall plus a solid 12 × 200 block centred on
            // the wall, standing for the waterbar.
            foreach (double n in new[] { Zjb, Zj })                                                         // hai mạch ngừng: gờ đúc cùng sàn + đáy dầm
            { d.L(-6 * S, n, t + 6 * S, n, "BT", "DASHED"); var m = Dwg.Rect(t / 2 - 6, n - 100, t / 2 + 6, n + 100); d.P(m, true, "BT"); d.Hatch(m, "SOLID", 1, 0, "BT"); }
            d.L(t + 12, Zgm - 100, t + 12, Zj, "BT", "DASHED");                                            // màng chống thấm mặt ngoài
            // ci and co are the vertical bar axes at each face. Starter bars xi and xo are set one
            // bar diameter plus 4 further inward so they are drawn beside the bars they lap, and
            // the extra bar xx sits inward of xo.
            double ci = a + y.dv / 2, co = t - a - y.dv2 / 2, xi = ci + y.dv + 4, xo = co - y.dv2 - 4, xx = xo - y.dt - 4;
            if (y.Cho)
            {
                // có thép chờ: thép đứng từ mạch ngừng dưới, thép chờ từ đáy dầm móng nối chồng phía trên mạch ngừng
                d.P(new List<double[]> { pt(ci, Zjb), pt(ci, y.Vtop), pt(ci + y.moc, y.Vtop) }, false, "THEP");
                // The outer layer's hook and foot are shifted 30 so they do not draw on top of the
                // inner layer's.
                d.P(new List<double[]> { pt(co, Zjb), pt(co, y.Vtop - 30), pt(co - y.moc, y.Vtop - 30) }, false, "THEP");
                d.P(new List<double[]> { pt(xi + y.chan, y.Zfoot), pt(xi, y.Zfoot), pt(xi, y.Ztc) }, false, "THEP");
                d.P(new List<double[]> { pt(xo - y.chan, y.Zfoot + 30), pt(xo, y.Zfoot + 30), pt(xo, y.Ztc) }, false, "THEP");
            }
            else
            {
                d.P(new List<double[]> { pt(ci + y.chan, y.Zfoot), pt(ci, y.Zfoot), pt(ci, y.Vtop), pt(ci + y.moc, y.Vtop) }, false, "THEP");
                d.P(new List<double[]> { pt(co - y.chan, y.Zfoot + 30), pt(co, y.Zfoot + 30), pt(co, y.Vtop - 30), pt(co - y.moc, y.Vtop - 30) }, false, "THEP");
            }
            if (y.dt > 0) d.P(new List<double[]> { pt(xx - y.chan, y.Zfoot + 60), pt(xx, y.Zfoot + 60), pt(xx, y.Z2a) }, false, "THEP");
            // Horizontal bars are drawn as dots just inside each vertical layer, at every row
            // level.
            double hi = a + y.dv + y.dn / 2, ho = t - a - y.dv2 - y.dn / 2;
            foreach (double z in y.Rows) { d.Bar(hi, z, y.dn); d.Bar(ho, z, y.dn); }
            foreach (double z in y.Ties)
                d.P(new List<double[]> { pt(ci + 45, z + 40), pt(ci, z), pt(co, z), pt(co - 45, z + 40) }, false, "THEP");
            d.DimH(0, t, Top, Top + 9 * S);
            // Repeated levels are removed so the chain dimension has no zero-length segments.
            d.ChainV(Calc.Uniq(new[] { Top, Zb, Zj, Zjb, Zs, Zgm }).Reverse().ToList(), t, t + 11 * S);
            d.DimV(Zs, Top, t, t + 19 * S); d.DimV(Zjb, y.Ztc, 0, -8 * S);
            if (y.dt > 0) d.DimV(Zs, y.Z2a, 0, -14 * S);
            d.T(-4.5 * S, (Zjb + y.Ztc) / 2, "NỐI", 2.5, 'c', 'm', 90, "TEXT", false);
            double ex = t + 27 * S;
            d.ElevText(ex, Top, Dwg.FmtElev(Top / 1000)); d.ElevText(ex, Zj, Dwg.FmtElev(Zj / 1000)); d.ElevText(ex, Zs, Dwg.FmtElev(Zs / 1000)); d.ElevText(ex, Zgm, Dwg.FmtElev(Zgm / 1000));
            double nx = ex + 16 * S;
            Note(d, t, (Zb + Top) / 2, nx, (Zb + Top) / 2, (y.Dam != "" ? "DẦM " + y.Dam : "DẦM ĐỈNH VÁCH") + " (h = " + I(y.hd) + ")", "XEM BẢN VẼ DẦM");
            Note(d, t / 2 + 6, Zj, nx, Zj - 7 * S, "MẠCH NGỪNG + BĂNG CẢN NƯỚC");
            Note(d, t / 2 + 6, Zjb, nx, Zjb + 7 * S, "MẠCH NGỪNG + BĂNG CẢN NƯỚC");
            Note(d, t + 12, (Zjb + Zj) / 2, nx, (Zjb + Zj) / 2, "MÀNG CHỐNG THẤM MẶT NGOÀI");
            Note(d, t, (Zs + Zgm) / 2, nx, (Zs + Zgm) / 2 - 2 * S, "DẦM MÓNG BIÊN", "XEM BẢN VẼ MÓNG");
            d.T(hollow - 1.5 * S, Zs - y.tSH / 2, "SÀN HẦM", 2.5, 'r', 'm', 0, "TEXT", false);
            d.T(-28 * S - 1.5 * S, Top - 70, "SÀN TẦNG TRÊN", 2.5, 'r', 'm', 0, "TEXT", false);
            d.T(-3 * S, Zjb + .4 * (Zj - Zjb), "MẶT TRONG", 2.5, 'c', 'm', 90, "TEXT", false);
            d.T(t + 4 * S, (Zjb + Zj) * .5 - 30 * S, "MẶT NGOÀI", 2.5, 'c', 'm', 90, "TEXT", false);
            // nhãn thép: đường dẫn ngang sang trái, so le theo cao độ
            double H = Zj - Zjb, TX = -20 * S, z1 = y.Ztc;
            TagL(d, ci, Zjb + .88 * H, TX, Bo(r, "vi" + ti));
            TagL(d, co, Zjb + .76 * H, TX, Bo(r, "vo" + ti));
            // Uses the row nearest 64% of that height.
            double zh = y.Rows.OrderBy(z => Math.Abs(z - (Zjb + .64 * H))).First();
            TagL(d, hi, zh, TX, Bo(r, r.Bars.First(b => b.Key.StartsWith("h")).Key));
            if (y.Ties.Count > 0)
            { double zc = y.Ties.OrderBy(z => Math.Abs(z - (Zjb + .50 * H))).First(); TagL(d, t / 2, zc, TX, Bo(r, "c")); }
            if (y.dt > 0) TagL(d, xx, z1 + .55 * (y.Z2a - z1), TX, Bo(r, "ta"));
            if (y.Cho) { TagL(d, xo, Zjb + .70 * (z1 - Zjb), TX, Bo(r, "tc2")); TagL(d, xi, Zjb + .20 * (z1 - Zjb), TX, Bo(r, "tc1")); }
            d.Title(t / 2, Zj - 100 - 24 * S, "MẶT CẮT VÁCH " + y.Ten,
                "L = " + (g.Len[ti] / 1000).ToString("0.00", IC) + " m THEO TIM, " + y.Rows.Count + " HÀNG THÉP NGANG MỖI MẶT");
            return d;
        }
        /// <summary>
        /// Draws each vertical bar type as a column. The col closure draws the bar, its length and
        /// hook texts and a key, then advances the shared x by the hook plus 16·S.
        /// </summary>
        static Dwg Develop(Mong it, G g, Res r, double S)
        {
            var d = new Dwg(S); double x = 0;
            var t0 = g.T[0];
            Action<Bar, double, double, bool, double> col = (b, z0, z1, hookTop, hk) => {
                if (b == null) return;
                if (hookTop) d.P(new List<double[]> { pt(x, z0), pt(x, z1), pt(x + hk, z1) }, false, "THEP");
                else d.P(new List<double[]> { pt(x + hk, z0), pt(x, z0), pt(x, z1) }, false, "THEP");
                d.T(x - 1.2 * S, (z0 + z1) / 2, I(z1 - z0), 2.5, 'c', 'b', 90, "TEXT", false);
                d.T(x + hk / 2, (hookTop ? z1 : z0) + (hookTop ? .8 : -.8) * S, I(hk), 2.5, 'c', hookTop ? 'b' : 't', 0, "TEXT", false);
                d.Key(x + 1.5 * S, Math.Max(z0, z1) + 9 * S, b.Mk, b.Lab);
                x += Math.Max(hk, 0) + 16 * S;
            };
            for (int i = 0; i < g.T.Count; i++)
            {
                var y = g.T[i];
                if (g.Len[i] <= 0) continue;
                // Starts at the same level ComputeOn used for length h, so the texts match the
                // schedule.
                double z0 = y.Cho ? y.Zjb : y.Zfoot;  // có thép chờ thì bắt đầu từ mạch ngừng dưới, không thì từ đáy dầm móng
                col(Bo(r, "vi" + i), z0, y.Vtop, true, y.moc);
                col(Bo(r, "vo" + i), z0, y.Vtop, true, y.moc);
            }
            if (t0.Cho) { col(Bo(r, "tc1"), t0.Zfoot, t0.Ztc, false, t0.chan); col(Bo(r, "tc2"), t0.Zfoot, t0.Ztc, false, t0.chan); }
            if (t0.dt > 0) col(Bo(r, "ta"), t0.Zfoot, t0.Z2a, false, t0.chan);
            d.Title(x / 2, t0.Zgm - 100 - 24 * S, "KHAI TRIỂN THÉP ĐỨNG VÁCH", "CHIỀU DÀI TỪNG ĐOẠN (mm)");
            return d;
        }
        /// <summary>
        /// Local frame: one branch's outer face runs along +x from the origin and the other at
        /// angle th, with na and nb their inward normals. Cn(dd) solves for where the two lines set
        /// dd inward meet. For th = 90° and dd = 300 it returns (300, 300).
        /// </summary>
        static Dwg Corner(G g, int ang, Res r, double S)
        {
            var d = new Dwg(S);
            var t0 = g.T[0];
            double th = ang * Math.PI / 180;                          // góc giữa hai nhánh
            double e = 2000;                                          // chiều dài vẽ mỗi nhánh
            double[] ua = { 1, 0 }, vb = { Math.Cos(th), Math.Sin(th) }, na = { 0, 1 }, nb = { Math.Sin(th), -Math.Cos(th) };
            Func<double, double[]> Cn = dd =>
            {
                double m11 = ua[0], m12 = -vb[0], m21 = ua[1], m22 = -vb[1];
                double rx = dd * (nb[0] - na[0]), ry = dd * (nb[1] - na[1]), den = m11 * m22 - m12 * m21;
                double q = (rx * m22 - m12 * ry) / den;
                return pt(dd * na[0] + q * ua[0], dd * na[1] + q * ua[1]);
            };
            var A = Cn(t0.t);
            d.P(new List<double[]> { pt(e, 0), pt(0, 0), pt(e * Math.Cos(th), e * Math.Sin(th)) }, false, "BT");
            // The inner face runs from the first branch end through the inner corner A, then along
            // the second branch.
            d.P(new List<double[]> { pt(e, t0.t), A, pt(A[0] + (e - t0.t) * Math.Cos(th), A[1] + (e - t0.t) * Math.Sin(th)) }, false, "BT");
            d.L(e, 0, e, t0.t, "BT"); d.L(e * Math.Cos(th), e * Math.Sin(th), A[0] + (e - t0.t) * Math.Cos(th), A[1] + (e - t0.t) * Math.Sin(th), "BT");
            var bHi = r.Bars.FirstOrDefault(b => b.Key.StartsWith("h"));
            var bG = r.BarOf("g" + ang);
            // The two values are the HO and HI offsets from Geo. hk moves the V-bar 22 toward
            // mid-thickness from each straight bar.
            foreach (double v in new[] { t0.a + t0.dv2 + t0.dn / 2, t0.t - t0.a - t0.dv - t0.dn / 2 })
            {
                double dd = v;
                var P = Cn(dd);
                bool inner = dd < t0.t / 2;
                double hk = inner ? 22 : -22;
                var Q = Cn(dd + hk);
                // Straight bars start 100 from the corner point, the same 100 ComputeOn deducts at
                // edge ends.
                d.P(new List<double[]> { pt(P[0] + 100, P[1]), pt(e, P[1]) }, false, "THEP");
                d.P(new List<double[]> { pt(P[0] + 100 * Math.Cos(th), P[1] + 100 * Math.Sin(th)), pt(P[0] + (e - dd) * Math.Cos(th), P[1] + (e - dd) * Math.Sin(th)) }, false, "THEP");
                d.P(new List<double[]> { pt(Q[0] + g.Leg, Q[1]), Q, pt(Q[0] + g.Leg * Math.Cos(th), Q[1] + g.Leg * Math.Sin(th)) }, false, "THEP");
                // The vertical layer next to each horizontal layer, using that layer's size and
                // spacing.
                double a = inner ? t0.a + t0.dv2 / 2 : t0.t - t0.a - t0.dv / 2;
                double sz = inner ? t0.sv2 : t0.sv;
                var Pc = Cn(a);
                // Bar dots start 100 from the corner and stop once within 300 of the drawn branch
                // end.
                for (int k = 0; 100 + k * sz < e - 300; k++)
                {
                    d.Bar(Pc[0] + 100 + k * sz, Pc[1], inner ? t0.dv2 : t0.dv);
                    d.Bar(Pc[0] + (100 + k * sz) * Math.Cos(th), Pc[1] + (100 + k * sz) * Math.Sin(th), inner ? t0.dv2 : t0.dv);
                }
            }
            var Pi = Cn(t0.a + t0.dv2 + t0.dn / 2);
            d.DimH(Pi[0] + 100, Pi[0] + g.Leg, 0, -9 * S);
            var Pq = Cn(t0.t - t0.a - t0.dv - t0.dn / 2);
            if (bG != null) d.Callout(Pi[0] + g.Leg * .6, Pi[1] + 22, e + 6 * S, -4 * S, bG.Mk, bG.Lab);
            if (bHi != null) d.Callout(Pq[0] + 800, Pq[1], e + 6 * S, t0.t + 6 * S, bHi.Mk, bHi.Lab);
            d.T(e - 2 * S, -3 * S, "MẶT NGOÀI", 2.5, 'r', 'm', 0, "TEXT", false);
            // The lap note is the leg minus the 100 mm gap at the corner.
            d.Title(e / 2, -20 * S, "CHI TIẾT GÓC VÁCH " + ang + "°", "THANH GÓC HAI MẶT, MỖI HÀNG THÉP NGANG, NỐI " + I(g.Leg - 100));
            return d;
        }
        // Mặt bằng vách: lưới trục, dải tường theo loại, nhãn chiều dài theo tim, vị trí mặt cắt, chú thích loại
        static Dwg Plan(Mong it, G g, double S)
        {
            var d = new Dwg(S);
            var dt = g.D;
            // The extents cover both the wall outline and every axis, so axis lines and bubbles
            // frame everything.
            double Xn = dt.Ngoai.Min(q => q[0]), Xx = dt.Ngoai.Max(q => q[0]), Yn = dt.Ngoai.Min(q => q[1]), Yx = dt.Ngoai.Max(q => q[1]);
            if (dt.TX.Count > 0) { Xn = Math.Min(Xn, dt.TX.Min(q => q.Item2)); Xx = Math.Max(Xx, dt.TX.Max(q => q.Item2)); }
            if (dt.TY.Count > 0) { Yn = Math.Min(Yn, dt.TY.Min(q => q.Item2)); Yx = Math.Max(Yx, dt.TY.Max(q => q.Item2)); }
            double o = 22 * S;
            double x0 = dt.TX.Count > 0 ? dt.TX[0].Item2 : 0, y0 = dt.TY.Count > 0 ? dt.TY[0].Item2 : 0;
            // A 1-high text on layer MBTIM that encodes the item name and the first X/Y axis
            // coordinates (0 when there are none), placed at that point.
            d.T(x0, y0, "GOC:" + it.Name + ":0:" + I(x0) + ":" + I(y0), 1, 'l', 'b', 0, "MBTIM");
            foreach (var x in dt.TX) { d.L(x.Item2, Yn - o, x.Item2, Yx + o, "TRUC", "CENTER"); d.AxisBubble(x.Item2, Yx + o + d.BubR, x.Item1); d.AxisBubble(x.Item2, Yn - o - d.BubR, x.Item1); }
            foreach (var q in dt.TY) { d.L(Xn - o, q.Item2, Xx + o, q.Item2, "TRUC", "CENTER"); d.AxisBubble(Xn - o - d.BubR, q.Item2, q.Item1); d.AxisBubble(Xx + o + d.BubR, q.Item2, q.Item1); }
            if (dt.TX.Count > 1) d.ChainH(dt.TX.Select(q => q.Item2).OrderBy(v => v).ToList(), Yx + o, Yx + o + 2 * d.BubR + 6 * S);
            if (dt.TY.Count > 1) d.ChainV(dt.TY.Select(q => q.Item2).OrderBy(v => v).ToList(), Xn - o, Xn - o - 2 * d.BubR - 6 * S);
            // dải tường từng đoạn giữa mặt ngoài và mặt trong, tô theo loại
            var Ro = dt.Ngoai; var Ri = g.Inn;
            int N = Ro.Count;
            // Each run becomes a band between the outer face and the inner offset. Its ends are
            // placed at the same fraction of the outer and inner edges, not square to the wall.
            // Type 0 is filled solid and the others hatched.
            foreach (var iv in g.Wall)
            {
                int a = iv.K, b = (a + 1) % N;
                double L = Dist(g.Cen[a], g.Cen[b]);
                double u0 = iv.S0 / L, u1 = iv.S1 / L;
                Func<double[], double[], double, double[]> P = (A, B, f) => pt(A[0] + (B[0] - A[0]) * f, A[1] + (B[1] - A[1]) * f);
                var rect = new List<double[]> { P(Ro[a], Ro[b], u0), P(Ro[a], Ro[b], u1), P(Ri[a], Ri[b], u1), P(Ri[a], Ri[b], u0) };
                d.P(rect, true, "MB");
                if (iv.T == 0) d.Hatch(rect, "SOLID", 1, 0, "MB"); else d.Hatch(rect, "ANSI31", .25, 0, "MB");
            }
            // nhãn tên loại và chiều dài cho mỗi chuỗi đoạn cùng loại; ký hiệu mặt cắt tại lần đầu gặp mỗi loại
            var chain = new List<List<Iv>>();
            // Groups consecutive runs of equal type into chains, then joins the last chain to the
            // first when they share a type across vertex 0.
            foreach (var w in g.Wall)
                if (chain.Count > 0 && g.Wall[g.Wall.IndexOf(w) - 1].T == w.T) chain[chain.Count - 1].Add(w);
                else chain.Add(new List<Iv> { w });
            if (chain.Count > 1 && chain[0][0].T == chain[chain.Count - 1][0].T)
            { chain[chain.Count - 1].AddRange(chain[0]); chain.RemoveAt(0); }
            var W = g.Cen;
            var seen = new HashSet<int>();
            // Longest chains come first. Each chain's label sits at the middle of its longest run,
            // 9·S along the right-hand normal, which for the counter-clockwise ring points
            // outward.
            foreach (var ch in chain.OrderByDescending(q => q.Sum(w => w.L)))
            {
                var big = ch.OrderByDescending(q => q.L).First();
                double[] a0 = W[big.K], a1 = W[(big.K + 1) % N];
                double L = Dist(a0, a1);
                double ux = (a1[0] - a0[0]) / L, uy = (a1[1] - a0[1]) / L, nx = uy, ny = -ux;
                double om = (big.S0 + big.S1) / 2;
                double px = a0[0] + ux * om, py = a0[1] + uy * om;
                // Flips the text angle by 180° so labels never read upside down.
                double ang = Math.Atan2(uy, ux) * 180 / Math.PI; if (ang > 90.5 || ang < -89.5) ang += 180;
                d.T(px + nx * 9 * S, py + ny * 9 * S, g.T[big.T].Ten + " (L = " + (ch.Sum(w => w.L) / 1000).ToString("0.00", IC) + " m)", 3, 'c', 'm', ang, "TEXT");
                // Only the first (longest) chain of each type gets a section mark, placed 30%
                // along its longest run.
                if (seen.Add(big.T))
                {
                    double sm = big.S0 + .3 * (big.S1 - big.S0);
                    double smx = a0[0] + ux * sm, smy = a0[1] + uy * sm;
                    d.L(smx - nx * 6 * S, smy - ny * 6 * S, smx + nx * 6 * S, smy + ny * 6 * S, "CAT");
                    foreach (int sign in new[] { -1, 1 })
                    {
                        double lx = smx + sign * nx * 6 * S, ly = smy + sign * ny * 6 * S;
                        d.L(lx, ly, lx + ux * 4 * S, ly + uy * 4 * S, "CAT");
                        d.T(lx + ux * 7 * S, ly + uy * 7 * S, g.T[big.T].Ten, 3, 'c', 'm', ang, "TEXT", true);
                    }
                }
            }
            // tại điểm đổi loại: vạch ngắn và khoảng cách tới trục gần nhất
            for (int k = 0; k < g.Wall.Count; k++)
            {
                // A mark is drawn where a run's type differs from the previous run's, wrapping at
                // the first run.
                var w = g.Wall[k]; var p = g.Wall[(k - 1 + g.Wall.Count) % g.Wall.Count];
                if (w.T == p.T) continue; // chỉ vẽ tại điểm đổi loại
                double[] a = W[w.K], b = W[(w.K + 1) % N]; double L = Dist(a, b);
                double ux = (b[0] - a[0]) / L, uy = (b[1] - a[1]) / L, nx = uy, ny = -ux;
                double px = a[0] + ux * w.S0, py = a[1] + uy * w.S0;
                d.L(px - nx * 3 * S, py - ny * 3 * S, px + nx * 6 * S, py + ny * 6 * S, "CAT");
                string dth = ""; double best = 1e18;
                // Finds the nearest axis: X axes are compared on x and Y axes on y, and on a tie
                // the earlier one is kept.
                foreach (var x in dt.TX) if (Math.Abs(px - x.Item2) < best) { best = Math.Abs(px - x.Item2); dth = Ax(x.Item1, px - x.Item2); }
                foreach (var q in dt.TY) if (Math.Abs(py - q.Item2) < best) { best = Math.Abs(py - q.Item2); dth = Ax(q.Item1, py - q.Item2); }
                d.T(px + nx * 8 * S, py + ny * 8 * S, dth, 2.5, nx > .3 ? 'l' : nx < -.3 ? 'r' : 'c', 'm', 0, "TEXT");
            }
            // chú thích: mỗi loại một ô mẫu kèm tên, cao độ đỉnh và dầm
            double bx = Xx + o + 2 * d.BubR + 8 * S, my = (Yn + Yx) / 2;
            for (int k = 0; k < g.T.Count; k++)
            {
                var y = g.T[k]; double yy = my - k * 12 * S;
                var box = Dwg.Rect(bx, yy, bx + 12 * S, yy + 3 * S); d.P(box, true, "MB");
                if (k == 0) d.Hatch(box, "SOLID", 1, 0, "MB"); else d.Hatch(box, "ANSI31", .25, 0, "MB");
                d.T(bx + 15 * S, yy + 1.5 * S, "VÁCH " + y.Ten + ": ĐỈNH " + Dwg.FmtElev(y.Top / 1000) + (y.Dam != "" ? " (DẦM " + y.Dam + ")" : ""), 2.5, 'l', 'm', 0, "TEXT", false);
            }
            d.Title((Xn + Xx) / 2, Yn - o - 2 * d.BubR - 16 * S, "MẶT BẰNG " + (dt.Ten != "" ? dt.Ten.ToUpper(CultureInfo.CurrentCulture) : "VÁCH " + it.Name),
                "CHIỀU DÀI THEO TIM VÁCH, TỔNG " + (g.Loop / 1000).ToString("0.00", IC) + " m");
            return d;
        }
        /// <summary>
        /// Rounds the offset to 50 mm, so 1237 becomes "+ 1250". Offsets that round to 0 show only
        /// the axis name, so -20 gives "TRỤC A".
        /// </summary>
        static string Ax(string name, double dv) { int d = (int)(Math.Round(dv / 50) * 50); return "TRỤC " + name + (Math.Abs(d) < 30 ? "" : (d > 0 ? " + " : " − ") + Math.Abs(d)); }
    }
}
