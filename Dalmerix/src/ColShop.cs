/*
 * Computes and draws the reinforcement of a column that runs through several storeys, from a
 * dictionary of named numeric parameters. Sync turns the text fields of a Mong item into numbered
 * keys: tN, tH, tD and tZ per storey, the gi and ch row lists, and the nL/nR and nCL/nCR lap-group
 * patterns. Storeys reads those keys back into St records, and Layout places the bars on the
 * section and splits them into lap groups 1 and 2. Compute uses both to build a Res of bar rows,
 * ties, concrete and formwork parts, indexing rows in Res.At by Key(storey, group, kind) and
 * merging identical rows unless Split is set. Detail expects that Res and draws one Panel, with
 * its Section, per storey; Setup, called by both Compute and Detail, sets the shared static CTop
 * that Leg and the drawings read.
 */
namespace TorvoLia {
    using System;
    using System.Linq;
    using SP = System.Collections.Generic.Dictionary<string, double>;

    public static class ColShop {
        /// <summary>
        /// Also one of the two clearances in Leg, which subtracts the larger of CTop and CBot from
        /// the beam depth to get the straight run a bar has inside a beam.
        /// </summary>
        public const double CBot = 70d;   // mép dầm bẻ cách đáy dầm
        /// <summary>
        /// Distance of the top bend below the top of the top beam. Setup overwrites it from cTop on
        /// every Compute and Detail call, and as a plain static field it keeps the last value set,
        /// shared by all threads.
        /// </summary>
        static double CTop = 70d;          // -> cTop
        /// <summary>
        /// Separators for every list field. The colon is not among them, so a storey token such as
        /// name:h:d:z stays whole.
        /// </summary>
        static readonly char[] Sep = new[] { ' ', ',', ';' };

        /// <summary>
        /// Compute reads this to emit one tie row per storey and to skip Merge. Being thread-static
        /// with no initializer, it starts false on each thread and must be set on the thread that
        /// calls Compute.
        /// </summary>
        [System.ThreadStatic]
        public static bool Split;          // true:mỗi cấu kiện một dòng riêng (nhiều tầng)

        /// <summary>
        /// Missing keys fall back to def, so absent counts such as nT, giN or chN read as 0 and
        /// their loops do nothing.
        /// </summary>
        static double V(SP p, string k, double def = 0)
        { double v; return p.TryGetValue(k, out v) ? v : def; }
        static string I(double v) { return Calc.I(v); }
        static double[] pt(double x, double y) { return new[] { x, y }; }
        /// <summary>
        /// Rounds up to the next multiple of 50. The 1e-9 stops an exact multiple carrying float
        /// noise from jumping a step, so 250 stays 250 and 251 becomes 300.
        /// </summary>
        static double Up50(double v) { return System.Math.Ceiling(v / 50d - 1e-9) * 50d; }

        /// <summary>
        /// Parses with the invariant culture, so the decimal mark is always '.'. A null string is
        /// treated as empty and fails, and v is then 0.
        /// </summary>
        static bool Num(string s, out double v)
        {
            return double.TryParse((s ?? "").Trim(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v);
        }

        /// <summary>
        /// Must run before Leg, Compute or Panel read CTop. A missing or non-positive cTop falls
        /// back to CBot.
        /// </summary>
        static void Setup(SP p)
        {
            CTop = V(p, "cTop", CBot) > 0 ? V(p, "cTop", CBot) : CBot;
        }

        // ================= Dữ liệu tầng =================
        public static bool On(SP p) { return V(p, "nT") > 0; }

        /// <summary>
        /// One storey, built by Storeys from the numbered keys. Lengths are in mm and heights are
        /// measured from the storey's own floor level.
        /// </summary>
        public class St
        {
            public int K;
            /// <summary>
            /// Any negative code gives the basement name, 100 or more gives the roof name, and
            /// anything else gives the number, so Code 3 yields TẦNG 3.
            /// </summary>
            public string Name
            {
                get
                {
                    if (Code < 0) return "TẦNG HẦM";
                    if (Code >= 100) return "TẦNG MÁI";
                    return "TẦNG " + Code;
                }
            }
            public int Code;          // tt: -1 hầm, 0.., 100 mái
            /// <summary>
            /// Floor-to-floor height; the top beam occupies its last hd.
            /// </summary>
            public double H;
            public double D;
            /// <summary>
            /// Height of the zone tied at spacing s1. It equals H when tZ is 0 and is clamped to H
            /// otherwise.
            /// </summary>
            public double Z;
            /// <summary>
            /// Sum of the heights of all storeys below, added to cotChan for the floor elevation in
            /// Panel.
            /// </summary>
            public double Z0;
            /// <summary>
            /// Lap length, and gap between the two staggered lap groups. Both come from the larger
            /// of DPrev and D.
            /// </summary>
            public double Lap, Gap;
            /// <summary>
            /// Average of DPrev and D. Panel offsets the lower end of a cranked bar sideways by
            /// this amount.
            /// </summary>
            public double Off;
            /// <summary>
            /// Diameter of the bars coming up from below: the previous storey's D, or, for the
            /// first storey, dCho, tD0 or dM.
            /// </summary>
            public double DPrev;
        }

        /// <summary>
        /// Parses a list field into keys pre0, pre1, … plus a count under cnt. Tokens that are not
        /// numbers, or are below 1, are dropped and the rest are rounded, so "1 3 x 0" gives gi0 =
        /// 1, gi1 = 3 and giN = 2. When nothing is kept, cnt is not written, and readers then see
        /// 0.
        /// </summary>
        static void Rows(Mong it, string key, string pre, string cnt)
        {
            var p = it.P; int n = 0; double v;
            foreach (var t in it.TS(key).Split(Sep, System.StringSplitOptions.RemoveEmptyEntries))
                if (Num(t, out v) && v >= 1) p[pre + n++] = System.Math.Round(v);
            if (n > 0) p[cnt] = n;
        }

        /// <summary>
        /// Rebuilds every derived key of it.P from the text fields. All old numbered keys are
        /// removed first, so a shorter list leaves no stale entries behind.
        /// </summary>
        public static void Sync(Mong it)
        {
            var p = it.P;
            // Removes keys whose third character is a digit after one of the two-letter prefixes,
            // such as tH0 or gi12. chan survives because its third character is a letter.
            foreach (var k in new System.Collections.Generic.List<string>(p.Keys))
                if (k.Length > 2 && char.IsDigit(k[2]) && (k.StartsWith("tH") || k.StartsWith("tD")
                    || k.StartsWith("tZ") || k.StartsWith("tN") || k.StartsWith("gi")
                    || k.StartsWith("ch") || k.StartsWith("nL") || k.StartsWith("nR")))
                    p.Remove(k);
            // Same removal for the three-letter prefixes nCL and nCR, checked at the fourth
            // character.
            foreach (var k in new System.Collections.Generic.List<string>(p.Keys))
                if (k.Length > 3 && char.IsDigit(k[3]) && (k.StartsWith("nCL") || k.StartsWith("nCR")))
                    p.Remove(k);

            { foreach (var d in new[] { "nT", "giN", "chN", "nhN", "nhM" }) p.Remove(d); }

            // Counts accepted storeys only, so a rejected token leaves no hole in the numbering.
            int n = 0;
            foreach (var line in it.TS("tang").Split(Sep, System.StringSplitOptions.RemoveEmptyEntries))
            {
                // A storey token is name:h:d with an optional fourth field z, for example
                // T1:3600:18:900.
                var f = line.Split(':');
                double h, d, dy = 0;
                // Tokens with fewer than three fields, or whose height or diameter is unparseable
                // or not positive, are skipped.
                if (f.Length < 3 || !Num(f[1], out h) || !Num(f[2], out d) || h <= 0 || d <= 0) continue;
                // A bad z parses as 0, which Storeys reads as a dense zone over the full height.
                if (f.Length > 3) Num(f[3], out dy);
                // H marks a basement (-1) and M the roof (100). Otherwise the number after any
                // leading T is the code, and a name that still fails gets position n + 1; tokens
                // H, T1 and X get codes -1, 1 and 3.
                string key = f[0].Trim().ToUpperInvariant();
                double code;
                if (key == "H") code = -1;
                else if (key == "M") code = 100;
                else if (!Num(key.TrimStart('T'), out code)) code = n + 1;
                p["tN" + n] = code;

                p["tH" + n] = h; p["tD" + n] = d;
                // A negative z is stored as 0.
                p["tZ" + n] = System.Math.Max(0, dy);
                n++;
            }
            // nT is written only when some storey was accepted. Otherwise On is false and Storeys
            // returns an empty list.
            if (n > 0) p["nT"] = n;
            // gi rows carry cross ties, and ch rows hold the side-face bars that continue above
            // the top storey. Both lists are side-face row numbers.
            Rows(it, "giang", "gi", "giN");
            Rows(it, "cho", "ch", "chN");

            // The first nhom token gives one lap group per side row for the left face. The second
            // token is used for the right face only when it has the same length and holds only 1
            // and 2; otherwise the left pattern is copied. A third token of 1 or 2 sets the group
            // of the top and bottom bars, default 2, so "1212 2121 1" gives nhN = 4, nL0 = 1, nR0
            // = 2 and nhM = 1.
            var s = it.TS("nhom").Split(Sep, System.StringSplitOptions.RemoveEmptyEntries);
            if (s.Length > 0 && System.Linq.Enumerable.All(s[0], ch => ch == '1' || ch == '2'))
            {
                string gL = s[0], gR = s.Length > 1 && s[1].Length == gL.Length
                    && System.Linq.Enumerable.All(s[1], ch => ch == '1' || ch == '2') ? s[1] : gL;
                p["nhN"] = gL.Length;
                for (int i = 0; i < gL.Length; i++) { p["nL" + i] = gL[i] - '0'; p["nR" + i] = gR[i] - '0'; }
                p["nhM"] = s.Length > 2 && (s[2] == "1" || s[2] == "2") ? s[2][0] - '0' : 2;
            }

            // nhomCho gives the lap group above the top storey for each continuing row, indexed by
            // position in the ch list, not by row number. On the right face any character other
            // than 2 counts as 1. With ch rows 1 and 4 and nhomCho 12, left row 4 laps with group
            // 2.
            var ss = it.TS("nhomCho").Split(Sep, System.StringSplitOptions.RemoveEmptyEntries);
            if (ss.Length > 0 && System.Linq.Enumerable.All(ss[0], ch => ch == '1' || ch == '2'))
            {
                string gL = ss[0], gR = ss.Length > 1 && ss[1].Length == gL.Length ? ss[1] : gL;
                for (int i = 0; i < gL.Length; i++) { p["nCL" + i] = gL[i] - '0'; p["nCR" + i] = gR[i] == '2' ? 2 : 1; }
            }
        }

        /// <summary>
        /// Set of the row numbers stored under pre0… for count cnt. It is empty when cnt is absent,
        /// and a missing entry adds row 0.
        /// </summary>
        static System.Collections.Generic.HashSet<int> RowSet(SP p, string pre, string cnt)
        {
            var r = new System.Collections.Generic.HashSet<int>();
            for (int i = 0; i < (int)V(p, cnt); i++) r.Add((int)V(p, pre + i));
            return r;
        }

        /// <summary>
        /// A positive kNoi gives a lap of kNoi diameters, for example 40 × 20 = 800; otherwise
        /// BodyCalc.Lap supplies the length.
        /// </summary>
        static double LapOf(SP p, double d)
        { return V(p, "kNoi") > 0 ? p["kNoi"] * d : BodyCalc.Lap(d); }

        /// <summary>
        /// Turns the numbered storey keys into St records, bottom storey first. It reads tH, tD, tZ
        /// and tN with the indexer for every index below nT, so those keys must exist as Sync
        /// writes them.
        /// </summary>
        public static System.Collections.Generic.List<St> Storeys(SP p)
        {
            int n = (int)V(p, "nT"); var ss = new System.Collections.Generic.List<St>();
            // off accumulates heights. dPrev starts as the starter diameter: dCho when positive,
            // else the first storey's tD0, else dM.
            double off = 0, dPrev = V(p, "dCho") > 0 ? p["dCho"] : V(p, "tD0", p["dM"]);
            // Gap in bar diameters, 10 by default.
            double gap = V(p, "kKhe", 10);
            for (int i = 0; i < n; i++)
            {
                double d = p["tD" + i], h = p["tH" + i], z = p["tZ" + i];
                // The larger of the two diameters governs lap and gap. With dPrev 20, d 18 and the
                // default gap factor, Gap = 200, Off = 19 and Lap = LapOf(20).
                double dn = System.Math.Max(dPrev, d);
                ss.Add(new St { K = i, Code = (int)p["tN" + i], H = h, D = d,
                    Z = z > 0 ? System.Math.Min(z, h) : h, Z0 = off, Lap = LapOf(p, dn),
                    Gap = gap * dn, Off = (dPrev + d) / 2, DPrev = dPrev });
                // So each storey's Z0 is the sum of the heights below it, and its DPrev is the
                // diameter of the storey below.
                off += h; dPrev = d;
            }
            return ss;
        }

        /// <summary>
        /// Lap above the top storey, where no next St exists. It uses the larger of the storey's D
        /// and dS (when dS is positive), with the same gap factor as Storeys.
        /// </summary>
        static void ChoLap(SP p, St s, out double ls, out double gs)
        {
            double dn = System.Math.Max(s.D, V(p, "dS") > 0 ? p["dS"] : s.D);
            ls = LapOf(p, dn); gs = V(p, "kKhe", 10) * dn;
        }

        /// <summary>
        /// Length of a bent leg inside a beam of depth hdB. It is at least 12d, and long enough
        /// that the straight run left in the beam plus the leg reaches neoMinD diameters, then
        /// rounded up to 50. With d 20, neoMinD 30, hdB 500 and both clearances 70: 600 − 430 = 170
        /// is below 240, so the leg is 250.
        /// </summary>
        public static double Leg(double d, double hdB)
        {
            double nm = Ctx.G("neoMinD");
            return Up50(System.Math.Max(12 * d,
                nm > 0 ? nm * d - (hdB - System.Math.Max(CTop, CBot)) : 0));
        }

        /// <summary>
        /// Places the longitudinal bars on a section centred at the origin and gives each one a lap
        /// group.
        /// </summary>
        public static System.Collections.Generic.List<Pos> Layout(SP p, double d)
        {
            double a = p["a"];
            // c and hh are the distances from the centre to the bar centre lines, inside cover a
            // and tie diameter dd. With b 300, a 25, dd 8 and d 20, c = 107.
            double b = p["dd"], c = p["b"] / 2 - a - b - d / 2;
            double hh = p["h"] / 2 - a - b - d / 2;
            // nB and nH are the bar counts along b and h, forced to at least 2 so the corners
            // exist.
            int nb = System.Math.Max(2, (int)p["nB"]), nh = System.Math.Max(2, (int)p["nH"]);
            // ys runs from top to bottom, so row 1 is the top row of the side faces.
            var ys = Calc.Range(hh, -hh, nh);
            var xs = Calc.Range(-c, c, nb);

            var L = new System.Collections.Generic.List<Pos>();
            // Side faces: one left bar (Face −1) and one right bar (Face 1) for every row 1..nh,
            // corners included.
            for (int j = 1; j <= nh; j++)
            {
                L.Add(new Pos { X = -c, Y = ys[j - 1], Row = j, Face = -1 });
                L.Add(new Pos { X = c, Y = ys[j - 1], Row = j, Face = 1 });
            }
            // The top face (Row 0) and bottom face (Row nh+1) get only the inner positions, since
            // the corners are already placed. The total is 2·nh + 2·(nb − 2).
            for (int i = 1; i < nb - 1; i++)
            {
                L.Add(new Pos { X = xs[i], Y = hh, Row = 0, Face = 0 });
                L.Add(new Pos { X = xs[i], Y = -hh, Row = nh + 1, Face = 0 });
            }
            // Here the cross-tie rows gi are used, not the continuing rows ch.
            var cho = RowSet(p, "gi", "giN");
            // Groups come from the nhom pattern when its length equals nh. Failing that, with
            // cross-tie rows present, side bars in the first, last and tied rows get group 1 and
            // all others group 2. Otherwise the groups alternate around the perimeter.
            if ((int)V(p, "nhN") == nh)
                foreach (var q in L)
                    q.G = q.Face == 0 ? (int)V(p, "nhM", 2) : (int)V(p, (q.Face < 0 ? "nL" : "nR") + (q.Row - 1), 1);
            else if (cho.Count > 0)
                foreach (var q in L)
                    q.G = q.Face != 0 && (q.Row == 1 || q.Row == nh || cho.Contains(q.Row)) ? 1 : 2;
            else
            {
                // Walks the perimeter from the top-left corner across the top, down the right
                // face, back along the bottom and up the left face, then alternates 1 and 2. With
                // nb 3 and nh 3: left 1, top, right 1, 2, 3, bottom, left 3, left 2 get 1, 2, 1,
                // 2, 1, 2, 1, 2.
                var order = new System.Collections.Generic.List<Pos>();
                order.Add(System.Linq.Enumerable.First(L, q => q.Face == -1 && q.Row == 1));
                order.AddRange(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(L, q => q.Face == 0 && q.Row == 0), q => q.X));
                order.AddRange(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(L, q => q.Face == 1), q => q.Row));
                order.AddRange(System.Linq.Enumerable.OrderByDescending(System.Linq.Enumerable.Where(L, q => q.Face == 0 && q.Row == nh + 1), q => q.X));
                order.AddRange(System.Linq.Enumerable.OrderByDescending(System.Linq.Enumerable.Where(L, q => q.Face == -1 && q.Row > 1), q => q.Row));
                for (int i = 0; i < order.Count; i++) order[i].G = i % 2 == 0 ? 1 : 2;
            }
            return L;
        }

        /// <summary>
        /// Only side-face bars can be continuing bars; top and bottom bars never are.
        /// </summary>
        static bool IsCho(Pos q, System.Collections.Generic.HashSet<int> cho)
        { return q.Face != 0 && cho.Contains(q.Row); }
        /// <summary>
        /// Lap group above the top storey for a continuing bar. The index of its row in the ch list
        /// picks nCL or nCR, and the bar's own group is returned when the row is not listed or no
        /// pattern was given.
        /// </summary>
        static int TopG(SP p, Pos q)
        {
            int n = (int)V(p, "chN");
            for (int i = 0; i < n; i++)
                if ((int)V(p, "ch" + i) == q.Row)
                    return (int)V(p, (q.Face < 0 ? "nCL" : "nCR") + i, q.G);
            return q.G;
        }

        /// <summary>
        /// X and Y are measured from the section centre. Row 0 is the top face, 1..nh are the side
        /// rows and nh+1 is the bottom face; Face is −1 left, 1 right and 0 top or bottom; G is the
        /// lap group.
        /// </summary>
        public class Pos { public double X, Y; public int G, Row, Face; }
        public class Run { public int K, G, Kind; public string Key; public int N; public double Z0, Z1, Leg, Foot; }

        /// <summary>
        /// Closed-tie heights above the floor: from 50 at spacing s1 up to Z, then at s2 from the
        /// last dense tie up to H − 50. The 1e-6 keeps exact end values. With H 3300, Z 900, s1 100
        /// and s2 200 this gives 9 ties from 50 to 850 and 12 from 1050 to 3250.
        /// </summary>
        public static System.Collections.Generic.List<double> Ties(SP p, St s)
        {
            double s1 = p["s1"], s2 = p["s2"];
            var r = new System.Collections.Generic.List<double>();
            double y = 50;
            while (y <= s.Z + 1e-6 && y <= s.H - 50 + 1e-6) { r.Add(y); y += s1; }
            double y2 = r.Count > 0 ? r[r.Count - 1] + s2 : 50;
            while (y2 <= s.H - 50 + 1e-6) { r.Add(y2); y2 += s2; }
            return r;
        }
        /// <summary>
        /// Cross-tie levels, none when there are no gi rows: every sm (300 by default) from 50 to H
        /// − 50. Each level is shared by all gi rows.
        /// </summary>
        public static System.Collections.Generic.List<double> CrossTies(SP p, St s)
        {
            var r = new System.Collections.Generic.List<double>();
            if (V(p, "giN") < 1) return r;
            double sm = V(p, "sm", 300); double y = 50;
            while (y <= s.H - 50 + 1e-6) { r.Add(y); y += sm; }
            return r;
        }

        /// <summary>
        /// Row key for storey k, group g (0 for a combined row) and kind: 0 straight, 1 bent into
        /// the top beam, 2 and 3 continuing above and lapping with group 1 or 2. Key(2, 1, 0) is
        /// c2g1t0.
        /// </summary>
        static string Key(int k, int g, int kind) { return "c" + k + "g" + g + "t" + kind; }

        // ================= Thống kê thép =================
        public static Res Compute(SP p)
        {
            // CTop must be current before Leg and topV use it.
            Setup(p);
            var r = new Res();
            var ss = Storeys(p);
            // Without storeys the result holds no bars and no parts.
            int n = ss.Count; if (n == 0) return Calc.Done(r);
            double a = p["a"], b = p["b"], h = p["h"], dd = p["dd"], hd = p["hd"];

            // chan 1 adds starter rows w1 and w2 placed in the supporting beam. chan 2 bends the
            // first storey's own bars into that beam. Other values add no starter rows.
            int chan = (int)V(p, "chan");
            // Supporting-beam depth: hdChan when positive, else the top beam depth hd.
            double hdC = V(p, "hdChan") > 0 ? p["hdChan"] : hd;
            // When top is positive, the top storey's bars bend into the top beam instead of
            // projecting upward.
            bool to = p["top"] > 0;
            var cho = RowSet(p, "ch", "chN");

            // mk numbers rows in the order they are added, and curT stamps each row with the
            // current storey name. add drops rows whose count is zero or less, so a kind with no
            // bars leaves no row.
            int mk = 1; Func<int, string> M = no => no.ToString();
            string curT = null;
            Action<string, string, double, string, double[], int> add = (key, name, d, type, dims, cnt) =>
            {
                if (cnt <= 0) return;
                var bar = Calc.Bar(key, name, d, type, dims, cnt, Calc.LabN(cnt, d));
                bar.Mark = M(mk++); bar.Tang = curT;
                r.Bars.Add(bar);
            };

            // One layout serves every storey: the diameter only moves the bars, so the group
            // counts n1 and n2 are the same for all storeys.
            var layout = Layout(p, ss[0].D);
            int n1 = System.Linq.Enumerable.Count(layout, q => q.G == 1), n2 = System.Linq.Enumerable.Count(layout, q => q.G == 2);
            // Continuing bars are counted only with top anchorage, since only then are they split
            // off from the bent rows.
            int nPuCho = to ? System.Linq.Enumerable.Count(layout, q => q.G == 1 && IsCho(q, cho)) : 0;
            int nPeCho = to ? System.Linq.Enumerable.Count(layout, q => q.G == 2 && IsCho(q, cho)) : 0;

            var st0 = ss[0]; curT = st0.Name;
            // thép chờ đặt trong dầm đỡ, chân bẻ neo trong dầm
            if (chan == 1)
            {
                // The L-shaped starter runs from the bend point, CBot above the beam underside, to
                // the top of its lap; group 2 goes a further Lap + Gap higher. With hdC 500, Lap
                // 800 and Gap 200, the lengths are 1230 and 2230.
                double dw = st0.DPrev, bot = hdC - CBot, legW = Leg(dw, hdC);
                add("w1", "Thép chờ trong dầm đỡ, nhóm nối 1 (neo bẻ trong dầm)", dw, "L",
                    new[] { bot + st0.Lap, legW }, n1);
                add("w2", "Thép chờ trong dầm đỡ, nhóm nối 2 (neo bẻ trong dầm)", dw, "L",
                    new[] { bot + 2 * st0.Lap + st0.Gap, legW }, n2);
            }
            for (int k = 0; k < n; k++)
            {
                var s = ss[k]; bool up = k == n - 1;
                var nx = up ? null : ss[k + 1];
                string suf = " " + s.Name.ToLower(System.Globalization.CultureInfo.CurrentCulture);
                curT = s.Name;
                // With chan 2 the first storey has no lap at its foot: both groups start bent
                // inside the supporting beam.
                bool baseC = chan == 2 && k == 0;
                double baseLegV = baseC ? Leg(s.D, hdC) : 0;
                double baseTopV = baseC ? -(hdC - CBot) : 0;
                // tDn and tAt are the foot levels of groups 1 and 2: the floor and Lap + Gap above
                // it, or both the bend level for baseC. crank is the lower end that runs along the
                // lap.
                double tDn = baseTopV, tAt = baseC ? baseTopV : s.Lap + s.Gap;
                double crank = baseC ? 0 : s.Lap;

                // Storeys below the top, and the top storey without top anchorage, get straight
                // bars that project upward to lap with whatever is above.
                if (!up || !to)
                {
                    double ls = nx != null ? nx.Lap : 0, gs = nx != null ? nx.Gap : 0;
                    if (nx == null) ChoLap(p, s, out ls, out gs);
                    // Group 1 ends at H + ls and group 2 one lap plus gap higher. With H 3300, ls
                    // and Lap 800, gs and Gap 200: 4100 and 5100. Group 2 starts at 1000, so both
                    // rows get dimensions 800 and 3300, which Merge can join.
                    double len1 = s.H + ls, len2 = s.H + 2 * ls + gs;
                    // For baseC with lengths equal within 1, one combined row with group 0 holds
                    // all the bars, and BarAt falls back to it.
                    if (baseC && System.Math.Abs(len1 - len2) < 1)
                        add(Key(k, 0, 0), "Thép dọc" + suf, s.D, "L", new[] { len1 - tDn, baseLegV }, n1 + n2);
                    else
                    {
                        add(Key(k, 1, 0), "Thép dọc" + suf + ", nhóm nối 1" + (baseC ? "" : " (đầu dưới uốn xiên 1:10)"), s.D, baseC ? "L" : "K",
                            baseC ? new[] { len1 - tDn, baseLegV } : new[] { crank, len1 - tDn - crank }, n1);
                        add(Key(k, 2, 0), "Thép dọc" + suf + ", nhóm nối 2" + (baseC ? "" : " (đầu dưới uốn xiên 1:10)"), s.D, baseC ? "L" : "K",
                            baseC ? new[] { len2 - tAt, baseLegV } : new[] { crank, len2 - tAt - crank }, n2);
                    }
                }
                else
                {
                    // tầng trên cùng: bẻ neo vào dầm đỉnh
                    double topV = s.H - CTop, legT = Leg(s.D, hd);
                    // ls and gs are needed by the continuing bars even though no storey follows.
                    double ls, gs;
                    ChoLap(p, s, out ls, out gs);
                    // topV is the bend level, CTop below the top of the storey, and legT is the
                    // leg into the top beam. Continuing bars are left out of these counts.
                    if (baseC)
                        add(Key(k, 0, 1), "Thép dọc" + suf + " (neo bẻ trong dầm đỡ và dầm đỉnh)", s.D, "U",
                            new[] { baseLegV, topV - baseTopV, legT }, n1 + n2 - nPuCho - nPeCho);
                    else
                    {
                        add(Key(k, 1, 1), "Thép dọc" + suf + ", nhóm nối 1, bẻ neo vào dầm (đầu dưới uốn xiên 1:10)", s.D, "KL",
                            new[] { crank, topV - tDn - crank, legT }, n1 - nPuCho);
                        add(Key(k, 2, 1), "Thép dọc" + suf + ", nhóm nối 2, bẻ neo vào dầm (đầu dưới uốn xiên 1:10)", s.D, "KL",
                            new[] { crank, topV - tAt - crank, legT }, n2 - nPeCho);
                    }
                    // Continuing bars get one row per own group g and upper lap group t, keyed
                    // with kind 1 + t. They start at their group's foot and end at H + ls for t =
                    // 1, or at H + 2ls + gs for t = 2; add drops the empty combinations.
                    for (int g = 1; g <= 2; g++)
                        for (int t = 1; t <= 2; t++)
                        {
                            int cntU = layout.Count(q => q.G == g && IsCho(q, cho) && TopG(p, q) == t);
                            double yb = g == 1 ? tDn : tAt, yt = t == 1 ? s.H + ls : s.H + 2 * ls + gs;
                            add(Key(k, g, 1 + t), "Thép dọc" + suf + ", nhóm nối " + g + ", đi tiếp làm thép chờ cột phía trên (nối nhóm " + t + ")",
                                s.D, baseC ? "L" : "K",
                                baseC ? new[] { yt - baseTopV, baseLegV } : new[] { crank, yt - yb - crank }, cntU);
                        }
                }
            }

            // ---- Đai kín + đai móc ----
            int gtV = (int)V(p, "giN");
            // With Split, each storey is its own part and its tie rows get the storey index in
            // their key (st0, ct0, …). Otherwise one part sums all storeys into st and ct.
            var cuts = Split ? ss.Select(s => new[] { s }) : new[] { ss.ToArray() };
            foreach (var part in cuts)
            {
                int sumTies = part.Sum(s => Ties(p, s).Count);
                // Each cross-tie level has one tie per gi row.
                int sumCt = part.Sum(s => CrossTies(p, s).Count) * gtV;
                string suf = Split ? part[0].K.ToString() : "";
                // Closed tie measured at the cover line: b − 2a by h − 2a.
                var bs = Calc.Bar("st" + suf, "Đai kín cột (móc 135°)", dd, "O", new[] { b - 2 * a, h - 2 * a }, sumTies, "Ø" + I(dd));
                // Tie marks start with S (S1 by default, from kS1), which keeps them out of
                // Merge's joining and renumbering.
                bs.Mark = "S" + I(V(p, "kS1", 1));
                bs.Tang = Split ? part[0].Name : null;
                r.Bars.Add(bs);
                if (sumCt > 0)
                {
                    var bc = Calc.Bar("ct" + suf, "Đai móc một nhánh (móc 135°)", dd, "S", new[] { b - 2 * a }, sumCt, "Ø" + I(dd) + "a" + I(V(p, "sm", 300)));
                    bc.Mark = "S" + I(V(p, "kS5", 5)); bc.Tang = Split ? part[0].Name : null;
                    r.Bars.Add(bc);
                }
            }
            // With hsTop positive the concrete runs to the underside of the slab above, H − hsTop;
            // otherwise it runs to H − hd. Dimensions are in m: b 300, h 400, H 3300 and hd 500
            // give 0.3 × 0.4 × 2.8.
            double hsTop = V(p, "hsTren", 0);
            foreach (var s in ss)
            {
                string suf = s.Name.ToLower(System.Globalization.CultureInfo.CurrentCulture);
                r.Parts.Add(new Part { Code = "BTCO", Name = "Bê tông cột " + I(b) + "x" + I(h) + " " + suf + (hsTop > 0 ? " (sàn → đáy sàn trên, gồm nút cột – dầm)" : " (sàn → đáy dầm)"),
                    Dims = new double?[] { b / 1000d, h / 1000d, (s.H - (hsTop > 0 ? hsTop : hd)) / 1000d }, Tang = s.Name });
                r.Parts.Add(new Part { Code = "VKCO", Name = "Ván khuôn cột " + suf + " (sàn → đáy dầm)",
                    Dims = new double?[] { 2 * (b + h) / 1000d, null, (s.H - hd) / 1000d }, Tang = s.Name });
            }
            r.H = ss.Sum(s => s.H);
            // At is filled before Merge, so it holds the unmerged rows. Merge writes the merged
            // marks back onto them, which lets Panel and Section read merged marks by storey key.
            var R = Calc.Done(r); foreach (var bar in R.Bars) R.At[bar.Key] = bar;
            if (!Split) Merge(R);
            return R;
        }

        // Gộp các dòng trùng; dòng đai (mã S) giữ riêng.
        static void Merge(Res res)
        {
            // nb collects merged rows in first-seen order. dict maps a shape signature to its
            // merged row, and map links each original row to its merged row.
            var nb = new System.Collections.Generic.List<Bar>();
            var dict = new System.Collections.Generic.Dictionary<string, Bar>();
            var map = new System.Collections.Generic.Dictionary<Bar, Bar>();
            foreach (var bar in res.Bars)
            {
                // Tie rows (marks starting with S) and rows flagged Avg never merge.
                bool custom = bar.Mark != null && bar.Mark.StartsWith("S");
                // Rows with the same diameter, shape, dimensions, Len and Nl merge, even across
                // storeys and groups.
                string key = custom || bar.Avg ? null
                    : bar.D + "|" + bar.Type + "|" + string.Join(",", bar.Dims) + "|" + bar.Len + "|" + bar.Nl;
                Bar dst;
                if (key != null && dict.TryGetValue(key, out dst))
                {
                    // Counts add up. The first merge drops the group wording and appends the
                    // staggered-groups note; names already ending in a closing parenthesis, such
                    // as the cranked rows, keep their wording.
                    dst.N += bar.N;
                    if (!dst.Name.EndsWith(")"))
                        dst.Name = dst.Name.Replace(", nhóm nối 1", "").Replace(", nhóm nối 2", "") + " (các nhóm nối so le)";
                }
                else
                {
                    // The merged row is a copy, so the original rows in At change only in Mark.
                    dst = new Bar { Key = bar.Key, Name = bar.Name, Type = bar.Type, Lab = bar.Lab, D = bar.D,
                        N = bar.N, No = bar.No, Nl = bar.Nl, Len = bar.Len, Dims = bar.Dims,
                        Mark = bar.Mark, Avg = bar.Avg, Txt = bar.Txt, Lens = bar.Lens };
                    if (key != null) dict[key] = dst;
                    nb.Add(dst);
                }
                map[bar] = dst;
            }
            // Non-tie rows are renumbered 1, 2, … in merged order, and No is the 1-based position
            // in the list.
            int n = 1;
            foreach (var bar in nb)
            {
                if (!(bar.Mark ?? "").StartsWith("S")) bar.Mark = (n++).ToString();
                bar.No = nb.IndexOf(bar) + 1;
            }
            // Writes each merged mark back onto its original rows.
            foreach (var kv in map) kv.Key.Mark = kv.Value.Mark;
            res.Bars = nb; res.Kg = nb.Sum(b => b.KgPer);
        }

        // Thanh theo tầng và nhóm; không có thì lấy dòng chung của tầng
        static Bar BarAt(Res r, int k, int g, int kind)
        {
            // Tries the storey's own group row first, then the combined group-0 row, and returns
            // null when neither exists.
            Bar b; if (r.At.TryGetValue(Key(k, g, kind), out b)) return b;
            if (r.At.TryGetValue(Key(k, 0, kind), out b)) return b;
            return null;
        }

        // Bản vẽ chi tiết cột.
        public static System.Collections.Generic.List<View> Detail(Mong it, int n, Res r)
        {
            // sc from sDet multiplies the text offsets and gaps below.
            var p = it.P; Setup(p); double sc = Ctx.G("sDet");
            var ss = Storeys(p);
            var d = new Dwg(sc);
            double x = 0; // toàn bộ: mặt đứng tầng dưới→trên lần lượt, không trùng
            // Storey panels are laid left to right, each shifted so its left bound sits at x, with
            // 24·sc between panels.
            for (int k = 0; k < ss.Count; k++)
            {
                var g = Panel(it, p, r, ss, k);
                var bb = g.Bounds();
                g.Translate(x - bb.X0, 0);
                d.Es.AddRange(g.Es);
                x += bb.W + 24 * sc;
            }
            var bd = d.Bounds();
            double y0 = bd.Y0 - 10 * sc;
            d.Title((bd.X0 + bd.X1) / 2, y0 - 6 * sc, "CỘT " + it.Name + " (" + I(p["b"]) + "x" + I(p["h"]) + ")",
                "SỐ LƯỢNG: " + n.ToString("00") + " CỘT");
            Notes(d, p, bd.X0, y0 - 22 * sc);
            string kind = "CỘT";
            // The schedule gets r.Bars and the distance a + dd, that is cover plus tie, to the
            // main bars.
            var h = Views.Schedule("THỐNG KÊ CỐT THÉP " + kind + " " + it.Name, r.Bars, n, "than", it.Name,
                p["a"] + p["dd"], null, LapNote(p), null);
            // With kcNhanCot on, the schedule's cover note 3 is rewritten with this column's
            // values, and the shared note list is patched too when it is active. For example, a 25
            // and dd 8 give 25 mm to the tie and 33 mm to the main bars.
            if (Ctx.G("kcNhanCot") > 0)
            {
                string cover = "Lớp bê tông bảo vệ cốt thép cột " + I(p["a"]) + " mm (tính tới mép thép đai; tới mép thép dọc " + I(p["a"] + p["dd"]) + " mm).";
                foreach (var e in h.Es.Where(q => q.T == 'T' && q.S != null && q.S.StartsWith("3. Lớp bê tông bảo vệ cốt thép ")))
                    e.S = "3. " + cover;
                if (GhiChuChung.On)
                    GhiChuChung.Patch("CỘT", "Lớp bê tông bảo vệ cốt thép ", cover);
            }
            return new System.Collections.Generic.List<View> {
                new View("Mặt đứng cột theo tầng", d),
                new View("Thống kê thép", h)
            };
        }

        // Ghi chú nối thép dọc cột dưới bảng thống kê
        static System.Collections.Generic.List<string> LapNote(SP p)
        {
            // A single-storey column with chan 2 has continuous bars and gets only the anchorage
            // note. All other columns get the lap rule, by kNoi when it is positive, plus the top
            // anchorage. The neoMinD clause appears only when that value is positive.
            double nm = Ctx.G("neoMinD");
            if ((int)V(p, "chan") == 2 && V(p, "nT") <= 1)
                return new System.Collections.Generic.List<string> { "Thép dọc liền từ dầm đỡ tới dầm đỉnh (không nối); đoạn bẻ hai đầu ≥ 12d"
                    + (nm > 0 ? ", tổng neo trong mỗi dầm ≥ " + I(nm) + "d" : "") + "." };
            return new System.Collections.Generic.List<string> {
                "Nối chồng thép dọc cột " + (V(p, "kNoi") > 0 ? I(p["kNoi"]) + "d theo chi tiết cột của thiết kế" : "theo TCVN 5574:2018")
                    + ", so le hai đợt, khe giữa hai đợt " + I(V(p, "kKhe", 10)) + "d (d: Ø thanh lớn);",
                "   thép dọc tầng trên cùng bẻ neo vào dầm: đoạn bẻ ≥ 12d"
                    + (nm > 0 ? ", tổng neo trong dầm ≥ " + I(nm) + "d" : "") + "." };
        }

        static void Notes(Dwg d, SP p, double x, double y)
        {
            double s = d.S;
            int chan = (int)V(p, "chan");
            // Single-storey chan 2 columns have no laps, so the lap and crank notes are left out,
            // matching LapNote.
            bool liapXien = chan == 2 && V(p, "nT") <= 1;
            var items = new System.Collections.Generic.List<string> { "GHI CHÚ:" };
            if (!liapXien)
            {
                items.Add("Thép dọc nối chồng " + (V(p, "kNoi") > 0 ? I(p["kNoi"]) + "d" : "theo TCVN 5574:2018")
                    + ", hai đợt so le (nhóm 1 nối sát mặt sàn, nhóm 2 nối cao hơn), khe giữa hai đợt " + I(V(p, "kKhe", 10)) + "d; d là Ø thanh lớn.");
                items.Add("Thanh phía trên uốn xiên 1:10 ngay trên đoạn nối, áp sát thanh phía dưới.");
            }
            items.Add("Đai S" + I(V(p, "kS1", 1)) + " kín, móc 135°; đai đầu tiên cách mặt sàn 50."
                + (V(p, "giN") > 0 ? " Đai móc S" + I(V(p, "kS5", 5)) + " ôm thanh dọc ở các hàng có đai móc." : ""));
            if (p["top"] > 0)
                items.Add("Thép dọc tầng trên cùng bẻ 90° vào trong lõi dầm đỉnh, điểm bẻ cách mặt trên dầm " + I(CTop) + " (nằm dưới các lớp thép trên của dầm).");
            if (V(p, "rau") > 0)
                items.Add("Mặt cột tiếp giáp tường xây: râu tường Ø8a420 chờ sẵn (hoặc khoan cấy), vươn vào tường 500 (theo bản vẽ cấu tạo chung kết cấu); vị trí theo bản vẽ kiến trúc.");
            if (chan == 0)
                items.Add("Thép chờ từ móng (nét đứt) thể hiện vị trí nối; chiều dài neo trong móng theo bản vẽ móng.");
            if (chan == 3)
                items.Add("Thép chờ (nét đứt) là thép cột tầng dưới đi tiếp lên, đã thống kê ở cột phía dưới.");
            if (chan == 1)
                items.Add("Thép chờ đặt trong dầm đỡ trước khi đổ bê tông dầm, chân bẻ ngang tựa trên thép dưới của dầm.");
            if (chan == 2)
                items.Add("Thép dọc đặt liền từ dầm đỡ (không nối): chân bẻ ngang dọc theo trục dầm đỡ, tựa trên thép dưới của dầm; đầu trên bẻ dọc theo trục dầm đỉnh.");
            items.Add("Kích thước ghi bằng mm, cao độ ghi bằng m.");
            // GhiChuChung: gom vào danh sách chung dưới bảng
            if (GhiChuChung.On) {
                // When the shared note list is on, the notes are handed to it and nothing is
                // placed here.
                GhiChuChung.Add("CỘT", items);
                return;
            }
            // Lines are 4.4·s apart. The header stays unnumbered and is the only line passed true
            // as the last argument.
            for (int i = 0; i < items.Count; i++)
                d.T(x, y - i * 4.4 * s, i == 0 ? items[i] : i + ". " + items[i], 2.5, 'l', 'b', 0, "TEXT", i == 0);
        }

        // Mặt đứng một tầng kèm mặt cắt
        static Dwg Panel(Mong it, SP p, Res r, System.Collections.Generic.List<St> sts, int k)
        {
            // Builds one storey's elevation: the element below, the column, the top beam,
            // starters, the storey's bars with cranks or bends, ties, tags, dimensions and
            // elevations, with the storey's section placed beside it.
            double sc = Ctx.G("sDet");
            var d = new Dwg(sc); var st = sts[k];
            bool last = k == sts.Count - 1, to = p["top"] > 0;
            bool bend = last && to;
            double b = p["b"], hd = p["hd"], a = p["a"], dd = p["dd"];
            // Extension beyond each column face, at least 450; b 300 gives 540.
            double E = System.Math.Max(450, 1.8 * b);
            double hTot = st.H; int chan = (int)V(p, "chan"); double hdC = V(p, "hdChan") > 0 ? p["hdChan"] : hd;
            var cho = RowSet(p, "ch", "chN");
            // Only on a top-anchored top storey do continuing bars matter; when present, the
            // column is drawn as continuing above.
            bool hasCho = bend && System.Linq.Enumerable.Any(Layout(p, st.D), q => IsCho(q, cho));
            // Bar centre offsets for this storey's bars (m) and the bars below (m1); they differ
            // when the diameter changes.
            double m = b / 2 - a - dd - st.D / 2;
            double m1 = b / 2 - a - dd - st.DPrev / 2;
            double off = st.Off, h1 = hTot - hd;
            bool baseC = chan == 2 && k == 0;
            var nx = last ? null : sts[k + 1];
            // Lap above comes from the next storey; for a top storey whose bars project or
            // continue it comes from ChoLap; otherwise it is 0.
            double ls = 0, gs = 0;
            if (nx != null) { ls = nx.Lap; gs = nx.Gap; }
            else if (!to || hasCho) ChoLap(p, st, out ls, out gs);
            // When anything passes the top beam, the column stub ends 250 beyond the longest lap.
            bool above = !last || !to || hasCho;
            double yEnd = above ? hTot + 2 * ls + gs + 250 : hTot;
            // Depth drawn below the floor: hd under upper storeys or with chan 3, 450 for chan 0,
            // and the supporting beam hdC otherwise.
            double lap;
            if (k > 0) lap = hd;
            else if (chan == 3) lap = hd;
            else if (chan == 0) lap = 450;
            else lap = hdC;
            // Band between y0 and y1 reaching E beyond each face. On a side where the column
            // passes through, that edge is split at ±b/2; VBrk closes both outer ends.
            Action<double, double, bool, bool> column = (y0, y1, colBelow, colAbove) =>
            {
                double e1 = -b / 2 - E, e2 = b / 2 + E;
                if (colAbove) { d.L(e1, y1, -b / 2, y1, "BT"); d.L(b / 2, y1, e2, y1, "BT"); }
                else d.L(e1, y1, e2, y1, "BT");
                if (colBelow) { d.L(e1, y0, -b / 2, y0, "BT"); d.L(b / 2, y0, e2, y0, "BT"); }
                else d.L(e1, y0, e2, y0, "BT");
                foreach (double e in new[] { e1, e2 }) VBrk(d, e, y0, y1);
            };
            column(-lap, 0, k > 0 || chan == 3, true);
            // cột tầng dưới tiếp tục xuống dưới dầm
            if (k > 0 || chan == 3)
            {
                d.L(-b / 2, -lap, -b / 2, -lap - 250, "BT");
                d.L(b / 2, -lap, b / 2, -lap - 250, "BT");
                d.Brk(-b / 2, b / 2, -lap - 250);
            }
            else d.T(b / 2 + E * 0.5, -lap / 2, chan == 0 ? "MÓNG" : "DẦM ĐỠ", 2.5, 'c', 'm', 0, "TEXT", false);
            d.L(-b / 2, 0, -b / 2, h1, "BT");
            d.L(b / 2, 0, b / 2, h1, "BT");
            column(h1, hTot, true, above);
            if (above)
            {
                d.L(-b / 2, hTot, -b / 2, yEnd, "BT");
                d.L(b / 2, hTot, b / 2, yEnd, "BT");
                d.Brk(-b / 2, b / 2, yEnd);
            }
            var tg = new System.Collections.Generic.List<System.Tuple<double, double, double, Bar, int>>();
            bool drawN = Ctx.G("kcNhanCot") > 0;
            var layout = Layout(p, st.D);
            var groups = new System.Collections.Generic.List<System.Tuple<double, int, int, System.Collections.Generic.List<Pos>>>();
            if (drawN) // mỗi trục thanh và mỗi nhóm nối một nhánh riêng
                foreach (var cg in System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.GroupBy(layout, q => System.Math.Round(q.X, 3)), c => c.Key))
                    foreach (var g in System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.GroupBy(cg, q => q.G), c => c.Key))
                        groups.Add(System.Tuple.Create(System.Linq.Enumerable.First(g).X, System.Linq.Enumerable.First(g).Face, g.Key, g.ToList()));
            else
                foreach (int g in new[] { 1, 2 })
                    groups.Add(System.Tuple.Create(g == 1 ? -m : m, g == 1 ? -1 : 1, g, layout.Where(q => q.G == g).ToList()));

            // thép chờ từ phía dưới
            if (!baseC)
            {
                // Starters begin 250 below the lower element when a column is below, else 60 above
                // its bottom. They get the DASHED style in the first storey with chan 0 or 3,
                // where Compute schedules no starter rows.
                double yFrom = k > 0 || chan == 3 ? -lap - 250 : -lap + 60;
                string lt = k == 0 && (chan == 0 || chan == 3) ? "DASHED" : null;
                double yB = -(hdC - CBot), legW = Leg(st.DPrev, hdC);
                Bar w1 = r.At.ContainsKey("w1") ? r.At["w1"] : null, w2 = r.At.ContainsKey("w2") ? r.At["w2"] : null;
                foreach (var g in groups)
                {
                    int face = g.Item2, grp = g.Item3;
                    // Face branches use the starter offset m1; a top or bottom branch is scaled by
                    // m1/m to keep its relative position.
                    double xw = face != 0 ? face * m1 : g.Item1 * m1 / m;
                    // Each starter ends at the top of its group's lap.
                    double yw = grp == 1 ? st.Lap : 2 * st.Lap + st.Gap;
                    // With chan 1, starters follow the L shape, with the leg pointing outward for
                    // face branches, and are tagged 45% of the way up their lap.
                    if (k == 0 && chan == 1)
                    {
                        var pw = new System.Collections.Generic.List<double[]>();
                        if (face != 0) pw.Add(pt(xw + face * legW, yB));
                        pw.Add(pt(xw, yB)); pw.Add(pt(xw, yw));
                        d.P(pw, false, "THEP");
                        var bw = grp == 1 ? w1 : w2;
                        if (bw != null)
                            tg.Add(System.Tuple.Create(xw, grp == 1 ? st.Lap * 0.45 : st.Lap + st.Gap + st.Lap * 0.45, (double)face, bw, drawN ? g.Item4.Count : grp));
                    }
                    else d.L(xw, yFrom, xw, yw, "THEP", lt);
                }
            }

            // các thanh dọc của tầng
            double baseTopV = baseC ? -(hdC - CBot) : 0;
            double baseLegV = baseC ? Leg(st.D, hdC) : 0;
            double yTop = hTot - CTop;
            double legT = Leg(st.D, hd);
            int nLeg = 0;
            foreach (var g in groups)
            {
                double x0 = g.Item1; int face = g.Item2, grp = g.Item3;
                double sign = face != 0 ? face : 1;
                // Lap zone of the storey's own bars: group 1 from the floor to Lap, group 2 from
                // Lap + Gap to 2Lap + Gap. For baseC both start at the bend level.
                double y0 = baseC ? baseTopV : grp == 1 ? 0 : st.Lap + st.Gap;
                double y1 = baseC ? baseTopV : y0 + st.Lap;
                var pts = new System.Collections.Generic.List<double[]>();
                // baseC starts with the outward leg in the supporting beam. Otherwise the lower
                // end sits Off sideways beside the starter over the lap, then rises 10·Off back to
                // the bar line as a 1:10 crank; Off 19 rises 190.
                if (baseC)
                {
                    if (face != 0) pts.Add(pt(x0 + face * baseLegV, baseTopV));
                    pts.Add(pt(x0, baseTopV));
                }
                else
                {
                    // đầu dưới uốn xiên 1:10
                    pts.Add(pt(x0 - sign * off, y0));
                    pts.Add(pt(x0 - sign * off, y1));
                    pts.Add(pt(x0, y1 + 10 * off));
                }
                // Group 1 ends at H + ls and group 2 one lap plus gap higher. On the bent top
                // storey, a branch holding continuing bars uses the higher end if any of them laps
                // with group 2.
                double yUp = grp == 1 ? hTot + ls : hTot + 2 * ls + gs;
                var tops = bend ? g.Item4.Where(q => IsCho(q, cho)).Select(q => TopG(p, q)).Distinct().ToList() : new System.Collections.Generic.List<int>();
                if (tops.Count > 0) yUp = tops.Contains(2) ? hTot + 2 * ls + gs : hTot + ls;
                if (bend)
                {
                    // Legs of successive face branches sit 1.6·D lower each (steps of 32 for D 20)
                    // so they do not coincide. Only the first leg gets a dimension.
                    double yb = yTop - (face != 0 ? nLeg : 0) * 1.6 * st.D;
                    pts.Add(pt(x0, yb));
                    if (face != 0) pts.Add(pt(x0 - sign * legT, yb));
                    d.P(pts, false, "THEP");
                    // The continuing part rises from the bend level. In kcNhanCot mode, only
                    // branches that hold continuing bars get it.
                    if (hasCho && (!drawN || tops.Count > 0)) d.L(x0, yb, x0, yUp, "THEP");
                    if (face != 0 && nLeg == 0) d.DimH(x0, x0 - sign * legT, yb, yb + 5 * sc);
                    if (face != 0) nLeg++;
                }
                else
                {
                    pts.Add(pt(x0, yUp));
                    d.P(pts, false, "THEP");
                }
                // Kind 1 on the bent top storey and 0 elsewhere. The count leaves out continuing
                // bars, which are tagged separately below.
                var bm = BarAt(r, k, grp, bend ? 1 : 0);
                int cntM = g.Item4.Count(q => !bend || !IsCho(q, cho));
                if (bm != null && (!drawN || cntM > 0))
                    tg.Add(System.Tuple.Create(x0, 0d, (double)face, bm, drawN ? cntM : grp));
                foreach (int t in tops)
                {
                    // Continuing rows are tagged at the middle of their upper lap. In two-branch
                    // mode, grp + 10t keeps their ids distinct.
                    var bt = r.At.ContainsKey(Key(k, grp, 1 + t)) ? r.At[Key(k, grp, 1 + t)] : null;
                    int cntT = g.Item4.Count(q => IsCho(q, cho) && TopG(p, q) == t);
                    if (bt != null)
                        tg.Add(System.Tuple.Create(x0, t == 1 ? hTot + ls * 0.5 : hTot + ls + gs + ls * 0.5, (double)face, bt, drawN ? cntT : grp + 10 * t));
                }
            }

            // đai
            var ties = Ties(p, st); var cts = CrossTies(p, st);
            // Cross-tie levels get the DASHED style and are skipped where a closed tie lies within
            // 1.
            foreach (var y in ties)
                d.L(-b / 2 + a, y, b / 2 - a, y, "THEP");
            foreach (var y in cts.Where(q => !ties.Any(t => System.Math.Abs(t - q) < 1)))
                d.L(-b / 2 + a, y, b / 2 - a, y, "THEP", "DASHED");
            // Moves a height to the midpoint between the two tie levels around it, so a leader
            // does not sit on a tie; heights outside the tie range stay as given. With ties at 50
            // and 150, 120 becomes 100.
            Func<double, double> between = y =>
            {
                var a2 = new System.Collections.Generic.List<double>(ties.Concat(cts).OrderBy(v => v));
                if (a2.Count < 2 || y > a2.Last() || y < a2.First()) return y;
                int i = a2.FindLastIndex(v => v <= y);
                return i < 0 || i + 1 >= a2.Count ? y : (a2[i] + a2[i + 1]) / 2;
            };
            // yLo is the top of group 2's crank, or the floor for baseC. The section mark goes 30%
            // and free tags 70% of the way up to the beam underside; when that room is under
            // 20·sc, they go to mid-room and mid-beam.
            double yLo = baseC ? 0 : 2 * st.Lap + st.Gap + 10 * off;
            double room = h1 - yLo;
            double ySec, yTag;
            if (room >= 20 * sc) { ySec = yLo + 0.3 * room; yTag = yLo + 0.7 * room; }
            else { ySec = yLo + System.Math.Max(0, room) / 2; yTag = (h1 + hTot) / 2; }
            ySec = between(ySec);
            System.Collections.Generic.List<double> tys;
            if (drawN)
            {
                // Tags with the same x, height and mark merge into one, with the summed count and
                // a fresh label.
                tg = tg.GroupBy(t => new { X = System.Math.Round(t.Item1, 3), Y = t.Item2, M = t.Item4.Mk })
                       .Select(gr =>
                       {
                           var f0 = gr.First(); int cnt = gr.Sum(t => t.Item5);
                           return System.Tuple.Create(f0.Item1, f0.Item2, f0.Item3, new Bar { Mark = f0.Item4.Mk, Lab = Calc.LabN(cnt, f0.Item4.D), D = f0.Item4.D, No = f0.Item4.No }, cnt);
                       }).ToList();
                // Top and bottom face tags are moved to the right side.
                for (int i = 0; i < tg.Count; i++) if (tg[i].Item3 == 0) tg[i] = System.Tuple.Create(tg[i].Item1, tg[i].Item2, 1.0, tg[i].Item4, tg[i].Item5);
                var ty = new double[tg.Count];
                // Per side and height, tags stack downward 6.5·sc apart, outermost bar first, then
                // by No. Each is pushed down in 1.5·sc steps, at most 40 times, until it is 6·sc
                // below the previous one after snapping.
                foreach (var hng in System.Linq.Enumerable.Range(0, tg.Count).GroupBy(v => new { L = tg[v].Item3 < 0, Y = tg[v].Item2 }))
                {
                    double prev = 0; int nHang = 0;
                    foreach (int u in hng.OrderByDescending(v => System.Math.Abs(tg[v].Item1)).ThenBy(v => tg[v].Item4.No))
                    {
                        double y = nHang == 0 ? (tg[u].Item2 > 0 ? tg[u].Item2 : yTag) : prev - 6.5 * sc;
                        double y2 = between(y);
                        for (int tries = 0; nHang > 0 && tries < 40 && prev - y2 < 6 * sc; tries++) { y -= 1.5 * sc; y2 = between(y); }
                        ty[u] = y2; prev = y2; nHang++;
                    }
                }
                tys = ty.ToList();
                // The section mark is kept 9.5·sc below the lowest free tag, but never below yLo +
                // 2·sc.
                var free = System.Linq.Enumerable.Range(0, tg.Count).Where(v => tg[v].Item2 == 0).Select(v => tys[v]).ToList();
                if (free.Count > 0 && free.Min() - ySec < 9.5 * sc)
                    ySec = between(System.Math.Max(yLo + 2 * sc, free.Min() - 9.5 * sc));
            }
            else tys = tg.Select(t => between(t.Item2 > 0 ? t.Item2 : yTag)).ToList();
            // Widest label per side plus margin, so the dimension chains clear the shelves.
            double xL = 0, xR = 0;
            foreach (var t in tg) { double lw = d.LabW(t.Item4.Lab) + 5.5 * sc; if (t.Item3 < 0) xL = System.Math.Max(xL, lw); else xR = System.Math.Max(xR, lw); }
            double sx = -b / 2 - 4 * sc, dx = b / 2 + 4 * sc;
            for (int u = 0; u < tg.Count; u++)
            {
                var t = tg[u]; double y = tys[u];
                d.Tick(t.Item1, y);
                if (t.Item3 < 0) { d.L(t.Item1, y, sx, y, "KT"); d.Shelf(sx, y, t.Item4.Mk, t.Item4.Lab, false); }
                else { d.L(t.Item1, y, dx, y, "KT"); d.Shelf(dx, y, t.Item4.Mk, t.Item4.Lab, true); }
            }
            // kích thước: chuỗi nối bên trái, chuỗi đai và cao độ bên phải
            double xCh = sx - System.Math.Max(xL, 12 * sc) - 3 * sc;
            if (!baseC) d.ChainV(new[] { 0, st.Lap, st.Lap + st.Gap, 2 * st.Lap + st.Gap }, -b / 2, xCh);
            if (above && ls > 0) d.ChainV(new[] { hTot, hTot + ls, hTot + ls + gs, hTot + 2 * ls + gs }, -b / 2, xCh);
            if (baseC)
            {
                d.DimV(baseTopV, 0, -b / 2, xCh);
                d.DimH(m, m + baseLegV, baseTopV, baseTopV - 5 * sc);
            }
            double xR2 = dx + System.Math.Max(xR, 12 * sc) + 6 * sc;
            // A dense zone shorter than the storey splits the tie chain and its label in two. n1
            // counts the ties up to Z + 1.
            bool zone = st.Z < hTot - 1;
            double[] ch = zone ? new[] { 0, st.Z, hTot } : new[] { 0, hTot };
            d.ChainV(ch, b / 2, xR2);
            var bs = r.BarOf("st"); var bc = r.BarOf("ct");
            int n1 = zone ? ties.Count(y => y <= st.Z + 1) : ties.Count;
            d.T(xR2 + 3.7 * sc, st.Z / 2, bs.Mk + ": Ø" + I(dd) + "a" + I(p["s1"]) + " (" + n1 + " đai)", 2.5, 'c', 'b', 90, "TEXT", false);
            if (zone)
                d.T(xR2 + 3.7 * sc, (st.Z + hTot) / 2, bs.Mk + ": Ø" + I(dd) + "a" + I(p["s2"]) + " (" + (ties.Count - n1) + " đai)", 2.5, 'c', 'b', 90, "TEXT", false);
            double xC = xR2 + 4.5 * sc;
            if (bc != null && cts.Count > 0)
                d.T(xC + 3.7 * sc, (cts.First() + cts.Last()) / 2, bc.Mk + ": Ø" + I(dd) + "a" + I(V(p, "sm", 300))
                    + " (" + cts.Count + " lớp × " + I(V(p, "giN")) + " đai móc)", 2.5, 'c', 'b', 90, "TEXT", false);
            double xE = xC + 9 * sc;
            if (zone) d.DimV(0, hTot, b / 2, xE);
            else xE = xC;
            // Elevations are in m: cotChan plus Z0 / 1000 at the floor, and plus H / 1000 more at
            // the top. cotChan 3.6 with Z0 3300 gives 6.9.
            double el = V(p, "cotChan") + st.Z0 / 1000d;
            double xEl = xE + 5 * sc;
            d.Elev(xEl, 0, el, 1);
            d.Elev(xEl, hTot, el + hTot / 1000d, 1);
            d.T(xEl + 16 * sc, hTot * 0.5, st.Name, 4, 'c', 'b', 90, "TEXT", true);
            // mặt cắt tầng
            string no = (k + 1).ToString();
            // Marks on both faces at ySec, numbered k + 1 like the section title.
            d.SecMark(-b / 2 - sc, ySec, -1, 0, no, 0, 1);
            d.SecMark(b / 2 + sc, ySec, 1, 0, no, 0, 1);
            // The section is built with half the factor and passed through Enlarge(2, sc). It is
            // placed right of the elevation labels and centred at h1/2, or higher when its lower
            // edge would otherwise go below −lap.
            var sd = new Dwg(sc / 2);
            Section(sd, p, r, st, k, bend, hasCho, cho, 0, 0, k + 1);
            sd.Enlarge(2, sc);
            var sb = sd.Bounds();
            sd.Translate(xEl + 22 * sc - sb.X0, System.Math.Max(h1 * 0.5, -lap + (sb.Y1 - sb.Y0) / 2) - (sb.Y0 + sb.Y1) / 2);
            d.Es.AddRange(sd.Es);
            return d;
        }

        /// <summary>
        /// Point list from y0 − S to y1 + S with a kink of 1.4·S at mid height.
        /// </summary>
        static void VBrk(Dwg d, double x, double y0, double y1)
        {
            // đường ngắt đứng dạng zích zắc
            double ym = (y0 + y1) / 2, u = 1.4 * d.S;
            d.P(new System.Collections.Generic.List<double[]> {
                pt(x, y0 - d.S), pt(x, ym - u), pt(x + u, ym - u / 2), pt(x - u, ym + u / 2),
                pt(x, ym + u), pt(x, y1 + d.S)
            }, false, "BT");
        }

        // Mặt cắt tại tầng k
        static void Section(Dwg d, SP p, Res r, St s, int k, bool bend, bool hasCho, System.Collections.Generic.HashSet<int> cho, double xc, double yc, int sec)
        {
            // a here is the drawing unit d.S; the cover is a1.
            double a = d.S;
            double b = p["b"], h = p["h"], a1 = p["a"], dd = p["dd"], dg = s.D;
            d.R(xc - b / 2, yc - h / 2, xc + b / 2, yc + h / 2, "BT");
            d.Hoop(xc - b / 2 + a1, yc - h / 2 + a1, xc + b / 2 - a1, yc + h / 2 - a1, dd, dg);
            var layout = Layout(p, dg);
            // đai móc ở các hàng có đai móc
            var gi = RowSet(p, "gi", "giN");
            double yLimit = b / 2 - a1 - dd - dg / 2;
            // One cross tie per gi row at the height of that row's left bar, sized by yLimit, the
            // bar centre offset across b.
            foreach (var q in layout.Where(v => v.Face == -1 && gi.Contains(v.Row))) HTie(d, xc, yc + q.Y, yLimit, dd, dg);
            foreach (var q in layout)
                if (q.G == 1) d.Bar(xc + q.X, yc + q.Y, dg);
                else d.C(xc + q.X, yc + q.Y, System.Math.Max(dg / 2, 0.55 * a), "THEP");
            // Picks the same row Panel tags: kind 0 below the top, 1 on the bent top storey, or 1
            // + TopG for a continuing bar.
            Func<Pos, Bar> barOf = q => BarAt(r, k, q.G, bend ? hasCho && IsCho(q, cho) ? 1 + TopG(p, q) : 1 : 0);
            // nhóm theo mác thanh
            var tags = new System.Collections.Generic.List<System.Tuple<System.Collections.Generic.List<double[]>, Bar>>();
            // Bars are grouped by mark and ordered by schedule number, and each group is labelled
            // with its own count.
            foreach (var grp in layout.Where(v => barOf(v) != null).GroupBy(v => barOf(v).Mk).OrderBy(g => g.Min(v => barOf(v).No)))
            {
                var bm = barOf(grp.First());
                int cnt = grp.Count();
                tags.Add(System.Tuple.Create(grp.Select(q => pt(xc + q.X, yc + q.Y)).ToList(),
                    new Bar { Mark = bm.Mk, Lab = Calc.LabN(cnt, bm.D), D = bm.D, No = bm.No }));
            }
            double xL = FrameTags(d, tags, xc, yc, b / 2, h / 2);
            var bA = r.BarOf("st"); var bB = r.BarOf("ct");
            var yi = layout.Where(q => q.Face == -1).Select(q => q.Y).OrderByDescending(v => v).ToList();
            // The tie leader sits midway between the two lowest left-face rows.
            double yt = yi.Count > 1 ? (yi[yi.Count - 1] + yi[yi.Count - 2]) / 2 : 0;
            double tx = xc - b / 2 - xL - 3 * a;
            string ghT = bA.Lab + "a" + I(p["s1"]) + "/" + I(p["s2"]);
            d.Tick(xc - b / 2 + a1, yc + yt);
            d.L(xc - b / 2 + a1, yc + yt, tx, yc + yt, "KT");
            d.Shelf(tx, yc + yt, bA.Mk, ghT, false);
            if (bB != null && gi.Count > 0 && layout.Any(q => q.Face == -1 && gi.Contains(q.Row)))
            {
                // The cross-tie leader starts at the highest gi row and rises past the frame tags.
                double yB = layout.Where(q => q.Face == -1 && gi.Contains(q.Row)).Max(q => q.Y);
                double xB = xc + b / 4, ytb = yc + h / 2 + xL + 2 * a;
                d.Tick(xB, yc + yB); d.L(xB, yc + yB, xB, ytb, "KT"); d.Shelf(xB, ytb, bB.Mk, bB.Lab, false);
            }
            // kích thước + chú thích mặt cắt
            d.DimH(xc - b / 2, xc + b / 2, yc - h / 2, yc - h / 2 - xL - 6 * a);
            double xx = Ctx.G("kcNhanCot") > 0 ? tx - d.LabW(ghT) - 5 * a - 1.5 * a : tx - 6 * a - d.LabW(bA.Lab) - 5 * a;
            d.DimV(yc - h / 2, yc + h / 2, xc - b / 2, xx);
            d.Title(xc, yc - h / 2 - xL - 18 * a, sec + " - " + sec, null);
        }

        /// <summary>
        /// Builds a tie in a scratch Dwg and copies its points turned a quarter turn, (u, v) to (xc
        /// + v, y − u), so it lies across the row at height y.
        /// </summary>
        static void HTie(Dwg d, double xc, double y, double xb, double dia, double barD)
        {
            var dw = new Dwg(d.S); dw.Tie(0, -xb, xb, dia, barD);
            foreach (var e in dw.Es) d.P(e.Pts.Select(q => pt(xc + q[1], y - q[0])).ToList(), false, "THEP");
        }

        // Đường dẫn ghi chú thanh dọc quanh mặt cắt, trả về bề rộng chiếm chỗ
        static double FrameTags(Dwg d, System.Collections.Generic.List<System.Tuple<System.Collections.Generic.List<double[]>, Bar>> groups, double xc, double yc, double hx, double hy)
        {
            // Group i gets a frame at v = 3 + 3.2i units outside the section. Top-row bars lead
            // straight up, and the others lead sideways to the left or right frame, all joined
            // along the top frame to a shelf stacked 5.5 units per group. Bottom-row bars get
            // their own shelf below.
            double sz = d.S, bd = 3.2 * sz, bd0 = 3 * sz;
            int ng = groups.Count; double xL = bd0 + (ng - 1) * bd;
            bool byCount = Ctx.G("kcNhanCot") > 0;
            for (int i = 0; i < ng; i++)
            {
                var pts = groups[i].Item1; var bm = groups[i].Item2;
                double v = bd0 + i * bd;
                double left = xc - hx - v, right = xc + hx + v;
                double yT = yc + hy + v, yB = yc - hy - v;
                var up = pts.Where(q => q[1] > yc + 0.5 * hy && System.Math.Abs(q[0] - xc) < hx - 1e-6 && IsEdgeRow(pts, q, true, groups)).ToList();
                var down = pts.Where(q => q[1] < yc - 0.5 * hy && System.Math.Abs(q[0] - xc) < hx - 1e-6 && IsEdgeRow(pts, q, false, groups)).ToList();
                var rest = pts.Except(up).Except(down).ToList();
                var side1 = rest.Where(q => q[0] < xc).ToList();
                var side2 = rest.Where(q => q[0] >= xc).ToList();
                foreach (var q in up) d.L(q[0], q[1], q[0], yT, "KT");
                foreach (var q in side1) d.L(q[0], q[1], left, q[1], "KT");
                foreach (var q in side2) d.L(q[0], q[1], right, q[1], "KT");
                foreach (var q in pts) d.Tick(q[0], q[1]);
                bool has = up.Count > 0 || side1.Count > 0 || side2.Count > 0;
                double yG = yc + hy + xL + (ng - i) * 5.5 * sz;
                if (has)
                {
                    double xa = side1.Count > 0 ? left : up.Count > 0 ? up.Min(q => q[0]) : right;
                    double xb = side2.Count > 0 ? right : up.Count > 0 ? up.Max(q => q[0]) : left;
                    if (side1.Count > 0 || side2.Count > 0 || up.Count > 1 || (byCount && xa < right - 1e-6))
                        d.L(xa, yT, Math.Max(xb, right), yT, "KT");
                    if (side1.Count > 0) d.L(left, yT, left, side1.Min(q => q[1]), "KT");
                    if (side2.Count > 0) d.L(right, yT, right, side2.Min(q => q[1]), "KT");
                    // In kcNhanCot mode, each shelf shows the count of the bars it collects.
                    d.L(right, yT, right, yG, "KT"); d.Shelf(right, yG, bm.Mk, byCount ? Calc.LabN(up.Count + side1.Count + side2.Count, bm.D) : bm.Lab, true);
                }
                if (down.Count > 0)
                {
                    double yU = yc - hy - xL - (ng - i) * 5.5 * sz;
                    foreach (var q in down) d.L(q[0], q[1], q[0], yB, "KT");
                    d.L(down.Min(q => q[0]), yB, right, yB, "KT"); d.L(right, yB, right, yU, "KT");
                    d.Shelf(right, yU, bm.Mk, byCount ? Calc.LabN(down.Count, bm.D) : bm.Lab, true);
                }
            }
            // Room used outside the section by frames and shelves; three groups at unit scale use
            // 9.4 + 16.5 = 25.9.
            return xL + ng * 5.5 * sz;
        }

        static bool IsEdgeRow(System.Collections.Generic.List<double[]> pts, double[] q, bool top, System.Collections.Generic.List<System.Tuple<System.Collections.Generic.List<double[]>, Bar>> all)
        {
            // The extreme rows are taken over all groups, so a bar counts as top or bottom only
            // within 1 of the outermost row of the whole section.
            var ys = all.SelectMany(g => g.Item1).Select(v => v[1]).ToList();
            return top ? q[1] > ys.Max() - 1 : q[1] < ys.Min() + 1;
        }
    }
}
