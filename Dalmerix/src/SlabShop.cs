/*
 * Reads the slab plan data for one slab item, either from a text file or from lines embedded in
 * the drawing. It then lays out each reinforcement group with splices that keep every piece within
 * the stock length, builds the bar schedule with concrete and formwork quantities, and draws the
 * bottom, top and extra-top plans. Sync stores a hashed id in the item's parameters and records
 * the source path in the static Reg map. Load parses that source into Data, ComputeOn cuts the
 * bars and fills a Res, and Detail draws the plans and schedules through Plan. Reg and Emb are
 * static and shared by every caller in the process, so Sync (and SetEmb for embedded sets) must
 * run before Load can find anything. While drawing, one Occ instance collects every box and
 * segment already placed, so the order of the drawing calls decides which label gets the free
 * space first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TorvoLia
{
    /// <summary>Xưởng sàn: đọc dữ liệu mặt bằng, bố trí thép từng phương theo Lmax kèm nối chồng, vẽ 2 lớp.</summary>
    public static class SlabShop
    {
        /// <summary>
        /// Invariant culture is used by Num and F2, so numbers in the data are read and written
        /// with a dot decimal separator whatever the current culture is.
        /// </summary>
        static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Maps the integer id kept under "mbId" in a slab's parameters to its data source. A
        /// source starting with "@" names an entry in Emb rather than a file path. The map is
        /// static, so every project in the process shares it, and the latest Sync for an id
        /// replaces the earlier path.
        /// </summary>
        static readonly Dictionary<int, string> Reg = new Dictionary<int, string>();
        /// <summary>Dữ liệu mặt bằng nhúng trong bản vẽ (tên File/Section của bản ghi XRECORD) — đúng câu
        /// lệnh MBTS xuất, KHÔNG có tệp phụ nên không lạc mất giữa các thư mục.</summary>
        static readonly Dictionary<string, string[]> Emb = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// After clearing, Load fails for every "@" source until SetEmb stores that name again;
        /// file-based sources are unaffected.
        /// </summary>
        public static void ClearEmb() { Emb.Clear(); }
        /// <summary>
        /// The lines are copied into a new array when the call is made, so later changes to the
        /// caller's sequence do not reach the stored data; storing an existing name replaces its
        /// lines.
        /// </summary>
        public static void SetEmb(string name, IEnumerable<string> lines) { Emb[name] = lines.ToArray(); }
        public static string[] GetEmb(string name)
        {
            string[] t;
            // Returns null for an unknown name; Load turns that null into the "run MBTS again"
            // error message.
            return Emb.TryGetValue(name, out t) ? t : null;
        }

        /// <summary>
        /// Parameter lookup that falls back to def when the key is missing; On relies on the
        /// fallback of 0 for slabs that were never synced.
        /// </summary>
        static double V(Dictionary<string, double> p, string k, double def = 0) { double v; return p.TryGetValue(k, out v) ? v : def; }
        static string I(double v) { return Calc.I(v); }
        static double[] pt(double x, double y) { return new double[] { x, y }; }

        /// <summary>
        /// A slab is in plan-data mode only while its "mbId" is non-zero, which is why Sync never
        /// stores 0.
        /// </summary>
        public static bool On(Dictionary<string, double> p) { return V(p, "mbId") != 0; }

        /// <summary>Tâm các ô sàn (OSAN có tọa độ tâm) của mọi sàn dùng dữ liệu mặt bằng, kèm tên sàn.</summary>
        public static List<Tuple<double, double, string>> Covered(Project prj)
        {
            var list = new List<Tuple<double, double, string>>();
            // Only "san" items in plan-data mode are visited. An item whose data fails to load is
            // skipped silently, and only OSAN records that carried a third centre point add
            // entries.
            foreach (var it in prj.Items.Where(i => i.Type == "san" && On(i.P)))
            {
                string err;
                Data dt = Load(it.P, out err);
                if (dt == null) continue;
                foreach (var ct in dt.Cover) list.Add(Tuple.Create(ct[0], ct[1], it.Name));
            }
            return list;
        }

        /// <summary>Sàn chưa đồng bộ mbId (mở từ bản lưu cũ): tự tính theo đường dẫn nguồn; tệp mặt bằng lúc
        /// xuất là UTF-8 + BOM (PS 5.1) nên Load tự phát hiện theo BOM.</summary>
        public static void Sync(Mong it)
        {
            // An empty or missing "nguon" source removes "mbId", which turns plan-data mode off
            // for this item.
            string sp = (it.TS("nguon") ?? "").Trim();
            if (sp == "") { it.P.Remove("mbId"); return; }
            int h = 17;
            // Hashes the lower-cased path (start 17, multiply by 31, add each char), so the same
            // path in different casing gives the same id, e.g. "A" and "a" both give 17*31+97 =
            // 624.
            foreach (char c in sp.ToLowerInvariant()) h = h * 31 + c;
            // A hash of 0 is moved to 1 because On treats 0 as "no plan data".
            if (h == 0) h = 1;
            it.P["mbId"] = h;
            // Registering the path here is what lets a later Load with this item's parameters find
            // its source.
            Reg[h] = sp;
        }

        /// <summary>
        /// Float style with the invariant culture; callers ignore a token that fails to parse, so a
        /// bad value leaves the previous or default value in place.
        /// </summary>
        static bool Num(string s, out double v) { return double.TryParse(s, NumberStyles.Float, IC, out v); }

        public static Data Load(Dictionary<string, double> p, out string err)
        {
            // Returns null with err set in three cases: the id has no registered source, a named
            // embedded set is missing, or the file does not exist. Otherwise it returns a Data
            // that keeps the Data defaults for every key the source did not supply, even when no
            // line was recognised.
            err = null;
            string path;
            if (!Reg.TryGetValue((int)V(p, "mbId"), out path)) { err = "chưa có đường dẫn tệp dữ liệu (nguon)"; return null; }
            string[] lines;
            // A leading "@" selects lines stored in the drawing through SetEmb; the remainder of
            // the string is the lookup name.
            if (path.StartsWith("@"))
            {
                lines = GetEmb(path.Substring(1));
                if (lines == null) { err = "không thấy dữ liệu mặt bằng " + path.Substring(1) + " trong bản vẽ (chạy lại MBTS)"; return null; }
            }
            else
            {
                if (!File.Exists(path)) { err = "không thấy tệp " + path; return null; }
                lines = File.ReadAllLines(path);
            }
            var dt = new Data();
            foreach (var line in lines)
            {
                // Each line is trimmed, and blank lines and "#" lines are skipped. The first word,
                // upper-cased, is the key; the rest is kept both whole (rest) and split on spaces
                // and tabs (tok). Keys not listed below are ignored.
                string s = line.Trim();
                if (s == "" || s.StartsWith("#")) continue;
                int sp = s.IndexOf(' ');
                string key = (sp < 0 ? s : s.Substring(0, sp)).ToUpperInvariant();
                string rest = sp < 0 ? "" : s.Substring(sp + 1).Trim();
                var tok = rest.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                switch (key)
                {
                    // TEN keeps the whole remainder with its inner spaces. The numeric keys parse
                    // the whole remainder as one number, so "DAY 200" sets Day to 200 while "DAY
                    // 200 mm" fails and keeps the default 140.
                    case "TEN": dt.Ten = rest; break;
                    case "DAY": double dd; if (Num(rest, out dd)) dt.Day = dd; break;
                    case "NOI": double kn; if (Num(rest, out kn)) dt.KNoi = kn; break;
                    case "KHE": double kh; if (Num(rest, out kh)) dt.Khe = kh; break;
                    case "BV": double bv; if (Num(rest, out bv)) dt.Bv = bv; break;
                    // Any remainder other than exactly "0", an empty one included, switches on the
                    // reversed splice rule used by Cuts.
                    case "NGUOC": dt.Nguoc = rest.Trim() != "0"; break;
                    case "CAT":
                        var cq = new List<double[]>();
                        // CAT takes "x,y" tokens and skips malformed ones. Fewer than three valid
                        // points leaves Cat null, which turns the outline clipping in ComputeOn
                        // off.
                        foreach (var t in tok)
                        {
                            var xy = t.Split(',');
                            double cx, cy;
                            if (xy.Length == 2 && Num(xy[0], out cx) && Num(xy[1], out cy)) cq.Add(new[] { cx, cy });
                        }
                        if (cq.Count >= 3)
                        {
                            // đưa đa giác về chiều ngược kim đồng hồ
                            double a = 0;
                            // The shoelace sum is twice the signed area and is negative for a
                            // clockwise ring. For (0,0),(0,1),(1,1) the terms are 0, -1 and 0, so
                            // the points are reversed to counter-clockwise.
                            for (int i = 0; i < cq.Count; i++)
                            {
                                double[] P = cq[i], Q = cq[(i + 1) % cq.Count];
                                a += P[0] * Q[1] - Q[0] * P[1];
                            }
                            if (a < 0) cq.Reverse();
                            dt.Cat = cq;
                        }
                        break;
                    case "TRUCX": case "TRUCY":
                        // Axis tokens are "name:coordinate"; a token without exactly one colon, or
                        // with a non-numeric coordinate, is dropped.
                        foreach (var t in tok) { var kv = t.Split(':'); if (kv.Length == 2 && Num(kv[1], out dd)) (key == "TRUCX" ? dt.TX : dt.TY).Add(Tuple.Create(kv[0], dd)); }
                        break;
                    case "GOIX": case "GOIY":
                        // Support positions may come in any order; they are sorted once at the end
                        // of Load.
                        foreach (var t in tok) if (Num(t, out dd)) (key == "GOIX" ? dt.GX : dt.GY).Add(dd);
                        break;
                    case "BAO": case "LO": case "VUNG": case "DOC": case "HA":
                        // Leading numbers needed before the points: DOC takes two (thickness,
                        // slope in degrees), VUNG and HA take one, BAO and LO take none. The
                        // record is dropped if those numbers are missing or fewer than three
                        // points parse. Other tokens after the numbers are joined into the zone
                        // note.
                        int need = key == "DOC" ? 2 : (key == "VUNG" || key == "HA") ? 1 : 0;
                        var z = new Zone { K = key };
                        var vs = new List<double[]>(); var oth = new List<string>();
                        if (tok.Length < need || (need > 0 && !Num(tok[0], out z.V1)) || (need > 1 && !Num(tok[1], out z.V2))) break;
                        foreach (var t in tok.Skip(need))
                        {
                            var xy = t.Split(',');
                            double a, b;
                            if (xy.Length == 2 && Num(xy[0], out a) && Num(xy[1], out b)) vs.Add(new[] { a, b }); else oth.Add(t);
                        }
                        if (vs.Count < 3) break;
                        z.P = vs.ToArray();
                        z.Note = string.Join(" ", oth);
                        dt.Z.Add(z);
                        break;
                    case "TRU":
                        // TRU gives an area already in m² (Concrete subtracts it as is), followed
                        // by an optional note made of the remaining tokens.
                        if (tok.Length > 0 && Num(tok[0], out dd)) dt.Tru.Add(Tuple.Create(dd, string.Join(" ", tok.Skip(1))));
                        break;
                    case "MEP": case "OSAN":
                        var mq = new List<double>();
                        // Only the first qmax tokens are read: two points for MEP (an edge
                        // segment), three for OSAN (two corners plus an optional centre). A
                        // malformed token shortens the coordinate list.
                        int qmax = key == "OSAN" ? 3 : 2;
                        foreach (var t in tok.Take(qmax))
                        {
                            var xy = t.Split(','); double a, b;
                            if (xy.Length == 2 && Num(xy[0], out a) && Num(xy[1], out b)) { mq.Add(a); mq.Add(b); }
                        }
                        // An edge is kept only when both endpoints parse, i.e. exactly four
                        // numbers.
                        if (key == "MEP" && mq.Count == 4) dt.Mep.Add(mq.ToArray());
                        if (key == "OSAN" && mq.Count >= 4) // ô sàn: 2 góc, có thể kèm tọa độ tâm
                        {
                            dt.Osan.Add(mq.Take(4).ToArray());
                            // The centre is recorded for Covered only when all three OSAN points
                            // parse.
                            if (mq.Count == 6) dt.Cover.Add(new[] { mq[4], mq[5] });
                        }
                        break;
                    case "CAODO":
                        if (Num(rest, out dd)) dt.CaoDo = dd;
                        break;
                    case "GCHU":
                        if (sp >= 0) dt.GChu.Add(s.Substring(sp + 1)); // giữ nguyên khoảng trắng đầu dòng
                        break;
                    case "DAYO": case "LOSAN":
                        // DAYO starts with a thickness and then two corners; LOSAN has the two
                        // corners only. Corners are normalised to min/max, so "DAYO 200 5000,0
                        // 0,3000" is stored as [200, 0, 0, 5000, 3000].
                        int skip = key == "DAYO" ? 1 : 0;
                        double dayV = 0;
                        if (tok.Length < skip + 2 || (key == "DAYO" && !Num(tok[0], out dayV))) break;
                        var mm = new List<double>();
                        foreach (var t in tok.Skip(skip).Take(2))
                        {
                            var xy = t.Split(','); double a, b;
                            if (xy.Length == 2 && Num(xy[0], out a) && Num(xy[1], out b)) { mm.Add(a); mm.Add(b); }
                        }
                        if (mm.Count != 4) break;
                        if (key == "DAYO") dt.DayO.Add(new[] { dayV, Math.Min(mm[0], mm[2]), Math.Min(mm[1], mm[3]), Math.Max(mm[0], mm[2]), Math.Max(mm[1], mm[3]) });
                        else dt.LoSan.Add(new[] { Math.Min(mm[0], mm[2]), Math.Min(mm[1], mm[3]), Math.Max(mm[0], mm[2]), Math.Max(mm[1], mm[3]) });
                        break;
                    case "NHOM":
                        // NHOM needs at least 11 tokens: layer letter, direction, then nine
                        // numbers in the order D, A, two ends along the bar, Q, two ends across
                        // the bars, M1, M2. One non-numeric value among the nine drops the whole
                        // record.
                        if (tok.Length < 11) break;
                        var nums = new double[9]; bool ok = true;
                        for (int i = 0; i < 9; i++) ok &= Num(tok[2 + i], out nums[i]);
                        if (!ok) break;
                        string ls = tok[0].ToUpperInvariant();
                        // A layer letter outside B, T, G, M, P becomes B. Every letter except B
                        // marks a top-layer group, G also marks it Extra, and a direction other
                        // than "X" means the bars run along Y.
                        char lop = ls.Length == 1 && "BTGMP".IndexOf(ls[0]) >= 0 ? ls[0] : 'B';
                        var g = new Grp
                        {
                            K = lop,
                            Top = lop != 'B',
                            Extra = lop == 'G',
                            AlongX = tok[1].ToUpperInvariant() == "X",
                            D = nums[0], A = nums[1],
                            S1 = Math.Min(nums[2], nums[3]), S2 = Math.Max(nums[2], nums[3]),
                            Q = nums[4],
                            P1 = Math.Min(nums[5], nums[6]), P2 = Math.Max(nums[5], nums[6]),
                            M1 = nums[7], M2 = nums[8]
                        };
                        // Tokens after the eleventh are joined into the group note.
                        if (tok.Length > 11) g.Note = string.Join(" ", tok.Skip(11));
                        dt.G.Add(g);
                        break;
                }
            }
            // Zones walks the supports in list order to build consecutive spans, so both lists
            // must be ascending.
            dt.GX.Sort(); dt.GY.Sort();
            return dt;
        }

        /// <summary>Chiều dài nối chồng thép sàn (mm, làm tròn 10): KNoi·d nếu có (MBTS NOI), không thì theo TCVN.</summary>
        public static double LapLen(Data dt, double d)
        {
            // With KNoi set, the lap is KNoi·d rounded up to 10 mm, e.g. KNoi 45 and d 13 gives
            // 585, rounded to 590. With KNoi at 0 the value from Tcvn.Lap is rounded up the same
            // way.
            return Math.Ceiling((dt.KNoi > 0 ? dt.KNoi * d : Tcvn.Lap(d)) / 10) * 10;
        }

        /// <summary>Vùng cho phép nối giữa các gối: top = giữa nhịp (nửa giữa), ngược lại = 1/4 nhịp sát gối trong.</summary>
        static List<double[]> Zones(List<double> sup, double s1, double s2, bool top)
        {
            // Supports within 300 mm of either end are dropped and the ends themselves are added,
            // giving span boundaries. For supports [6000, 12000] on 0..20000 the boundaries are 0,
            // 6000, 12000, 20000.
            var xs = new List<double> { s1 };
            xs.AddRange(sup.Where(v => v > s1 + 300 && v < s2 - 300));
            xs.Add(s2);
            var zs = new List<double[]>();
            for (int i = 0; i + 1 < xs.Count; i++)
            {
                double w = xs[i + 1] - xs[i];
                // Top zones are the middle half of each span; with the boundaries above they are
                // 1500..4500, 7500..10500 and 14000..18000.
                if (top) zs.Add(new[] { xs[i] + w / 4, xs[i + 1] - w / 4 });
                else
                {
                    // Bottom zones are the quarter-spans on each side of an interior support only,
                    // never at the slab ends: 4500..6000, 6000..7500, 10500..12000 and
                    // 12000..14000 for the example.
                    if (i > 0) zs.Add(new[] { xs[i], xs[i] + w / 4 });
                    if (i + 2 < xs.Count) zs.Add(new[] { xs[i + 1] - w / 4, xs[i + 1] });
                }
            }
            return zs;
        }

        /// <summary>Vạch cắt (tâm mối nối) của một hàng: mỗi đoạn ≤ Lmax (kể cả móc đầu), ưu tiên vạch xa nhất
        /// trong vùng cho phép nối, tránh các vạch cần né (mẫu kia) một khoảng Lnối + khe.</summary>
        static List<double> Cuts(Grp g, double lmax, double lap, List<double> sup, List<double> avoid, double gap, bool nguoc = false)
        {
            // Greedy walk from S1: each pass either finds that the remaining bar fits one stock
            // length and stops, or adds one cut and moves the start past the splice. The loop is
            // capped at 40 cuts.
            var L = new List<double>();
            double x1 = g.S1;   // đầu đoạn thanh hiện tại
            // XOR with nguoc swaps the zone rule, so with reversed pressure bottom bars splice at
            // mid-span and top bars near supports.
            var zones = Zones(sup, g.S1, g.S2, g.Top ^ nguoc); // lớp trên nối giữa nhịp, lớp dưới nối gần gối
            for (int sw = 0; sw < 40; sw++)          // matlab: SafetyCounter
            {
                // The start hook counts only for the first piece. The end hook M2 is added in the
                // fit test because the last piece carries it.
                double mep = L.Count == 0 ? g.M1 : 0; // móc ở đầu thanh đầu tiên
                if (g.S2 + g.M2 - x1 + mep <= lmax) break;     // đủ 1 cây cho tới hết phương
                // lim is the farthest cut whose piece, hook and half-lap still fit lmax. lim2
                // keeps at least 1000 mm of bar beyond the half-lap. Example: S1=0, M1=100,
                // lmax=11700, lap=400 gives lim=11400 and lim2=1200.
                double lim = x1 + lmax - mep - lap / 2d;   // vạch cắt xa nhất theo Lmax
                double lim2 = x1 + lap / 2d + 1000;    // đoạn thanh còn ≥ 1m
                // né vạch cắt mẫu kia, chừa khoảng cuối hàng
                Func<double, bool> ok = c => avoid.All(v => Math.Abs(v - c) >= lap + gap) && c + lap / 2 < g.S2 - 300;
                double cut = double.NaN;
                // Each zone is scanned downward in 10 mm steps from min(zone end, lim) to max(zone
                // start, lim2), and the highest cut found across all zones wins. With bottom zones
                // 4500..6000, 6000..7500, 10500..12000 and 12000..14000, the candidates are 6000,
                // 7500 and 11400 (capped by lim), and 12000..14000 yields nothing because its
                // start exceeds lim.
                foreach (var q in zones)
                {
                    double cmax = Math.Min(q[1], lim);          // không vượt Lmax,
                    double cmin = Math.Max(q[0], lim2);         // và đủ 1 mét để tính nối chồng tiếp
                    for (double c = Math.Floor(cmax / 10) * 10; c >= cmin; c -= 10)
                    {
                        if (ok(c))
                        {
                            if (double.IsNaN(cut) || c > cut) cut = c;
                            break;
                        }
                    }
                }
                // When no zone gives a candidate, any position from lim down to lim2 is tried with
                // the same spacing test.
                if (double.IsNaN(cut))
                    for (double c = Math.Floor(lim / 10) * 10; c >= lim2; c -= 10)
                        if (ok(c)) { cut = c; break; }
                // The final fallback ignores the other pattern and the end margin; it only keeps
                // the piece within lmax.
                if (double.IsNaN(cut)) cut = Math.Floor(lim / 10) * 10;   // không né được: cắt tại Lmax
                L.Add(cut);
                // The next piece starts half a lap before the cut. In the example it starts at
                // 11200, and 20000+100-11200=8900 fits 11700, so the cuts end as [11400].
                x1 = cut - lap / 2d;                     // lần sau, phần sau mối nối
            }
            return L;
        }

        /// <summary>Các đoạn thanh sau khi cắt: móc ở đầu mút đầu và cuối hàng.</summary>
        static List<Piece> Pieces(Grp g, List<double> cuts, double lap)
        {
            // Each piece runs to cut+lap/2 and the next starts at cut−lap/2, so neighbours overlap
            // by exactly one lap centred on the cut. Cuts [11400] with lap 400 give 0..11600 with
            // hook M1 and 11200..20000 with hook M2; with no cuts there is one piece S1..S2 with
            // both hooks.
            var ps = new List<Piece>();
            double x = g.S1;
            for (int i = 0; i <= cuts.Count; i++)
            {
                double b = i < cuts.Count ? cuts[i] + lap / 2 : g.S2;
                ps.Add(new Piece
                {
                    X0 = x, X1 = b,
                    H0 = i == 0 ? g.M1 : 0,
                    H1 = i < cuts.Count ? 0 : g.M2
                });
                if (i < cuts.Count) x = cuts[i] - lap / 2;
            }
            return ps;
        }

        /// <summary>Hình + kích thước cốt thép: móc ở đầu mút có bậc.</summary>
        internal static string Shape(Piece q, out double[] dims)
        {
            // Length is rounded to 10 mm. Two hooks give "Un" [H0, a, H1], one hook gives "L" [a,
            // hook], none gives "I" [a]. For example 0..11600 with H0=100 becomes "L" [11600,
            // 100].
            double a = Math.Round((q.X1 - q.X0) / 10) * 10;
            if (q.H0 > 0 && q.H1 > 0) { dims = new[] { q.H0, a, q.H1 }; return "Un"; }
            if (q.H0 > 0 || q.H1 > 0) { dims = new[] { a, Math.Max(q.H0, q.H1) }; return "L"; }
            dims = new[] { a }; return "I";
        }

        public static Res Compute(Dictionary<string, double> p)
        {
            // A slab whose data fails to load gets an empty Res passed through Calc.Done, so it
            // adds no bars or quantities.
            string err;
            Data dt = Load(p, out err);
            return dt == null ? Calc.Done(new Res()) : ComputeOn(dt);
        }

        public static List<View> Detail(Mong it, int n, Res r)
        {
            // Errors are shown as a single text view rather than thrown. Otherwise the layout is
            // recomputed here from the loaded data, not taken from the r argument.
            var p = it.P;
            string err;
            Data dt = Load(p, out err);
            var views = new List<View>();
            // S multiplies every text height, offset and search radius in the plan drawing.
            double S = Ctx.G("sLay");
            if (dt == null)
            {
                var c = new Dwg(S);
                c.T(0, 0, "SÀN " + it.Name + ": " + err, 3.5, 'l', 'b', 0, "TEXT", false);
                views.Add(new View("Lỗi", c));
                return views;
            }
            var res = ComputeOn(dt);
            views.Add(new View("Mặt bằng thép lớp dưới", Plan(it, dt, 0, S)));
            views.Add(new View("Mặt bằng thép lớp trên", Plan(it, dt, 1, S)));
            // The extra-top plan appears only when at least one G group exists.
            bool hasExtra = dt.G.Any(g => g.Extra);
            if (hasExtra) views.Add(new View("Mặt bằng thép gia cường lớp trên", Plan(it, dt, 2, S)));
            var lsets = new[] { Tuple.Create("LỚP DƯỚI", "lớp dưới"), Tuple.Create("LỚP TRÊN", "lớp trên phương"), Tuple.Create("GIA CƯỜNG LỚP TRÊN", "gia cường") };
            // With kcThepTH set, a single schedule of all bars is drawn with the lap note for
            // every group, and the per-layer schedules are skipped.
            if (Ctx.G("kcThepTH") > 0)
            {
                views.Add(new View("Ghi chú", Views.Schedule("THỐNG KÊ CỐT THÉP SÀN " + it.Name, res.Bars, n, "than", it.Name, dt.Bv, null, LapNote(dt, dt.G))));
                return views;
            }
            foreach (var ls in lsets)
            {
                // Bars are sorted into sets by text in the Name built in ComputeOn: bottom bars
                // contain "lớp dưới", while T, M and P bars contain "lớp trên" followed by "
                // phương". G bars contain "gia cường" only, because "tại gối" stands before "
                // phương". A set with no bars gets no schedule.
                var bs = res.Bars.Where(b => b.Name.Contains(ls.Item2)).ToList();
                if (bs.Count == 0) continue;
                // Only groups with a piece feeding one of these bars contribute to that schedule's
                // lap note, so diameters from other layers are not listed.
                var gs = dt.G.Where(g => g.PA.Concat(g.PB).Concat(g.Var.SelectMany(v => v)).Any(q => q.Bar != null && bs.Contains(q.Bar))).ToList();
                views.Add(new View("Thống kê thép " + ls.Item1.ToLower(CultureInfo.CurrentCulture), Views.Schedule(
                    "THỐNG KÊ CỐT THÉP SÀN " + it.Name + " - " + ls.Item1, bs, n, "than", it.Name, dt.Bv,
                    "(" + (dt.Ten == "" ? "THỐNG KÊ CHO 01 CẤU KIỆN" : dt.Ten.ToUpper(CultureInfo.CurrentCulture)) + ")",
                    LapNote(dt, gs))));
            }
            return views;
        }

        /// <summary>Ghi chú nối chồng: ghi ĐẦY ĐỦ mọi đường kính có nối của các nhóm; ghi chú dầm lấy từ GCHU nếu có.</summary>
        static List<string> LapNoteGc(Data dt, List<Grp> gs)
        {
            var a = new List<string>();
            // Only groups whose pattern A was cut have splices, and their diameters are rounded to
            // whole millimetres and de-duplicated. With KNoi 40 and d 12 the note reads "Ø12:
            // 480".
            var ds = gs.Where(g => g.CA.Count > 0).Select(g => (int)Math.Round(g.D)).Distinct().OrderBy(v => v).ToList();
            if (ds.Count > 0)
            {
                string lp = string.Join("; ", ds.Select(dd => "Ø" + dd + ": " + I(LapLen(dt, dd))));
                a.Add("Thép sàn dài hơn cây thép " + I(Ctx.G("Lmax")) + " nối chồng " + (dt.KNoi > 0 ? I(dt.KNoi) + "d" : "theo TCVN 5574:2018") + " (" + lp + " mm), hai mẫu A / B xen kẽ từng thanh,");
                a.Add("   tâm nối hai mẫu cách nhau ≥ Lnối + " + I(dt.Khe) + "d; " + (dt.Nguoc ? "sàn chịu áp lực nước đẩy ngược: lớp dưới nối giữa nhịp, lớp trên nối gần gối (vùng chịu nén)." : "lớp dưới nối gần gối, lớp trên nối giữa nhịp."));
            }
            else a.Add("Thanh thép trong bảng dài không quá cây thép " + I(Ctx.G("Lmax")) + " mm, không chia đoạn nối dọc thanh.");
            if (dt.Mep.Count > 0)
            {
                // GCHU lines replace the default beam-crossing notes and are indented three spaces
                // to sit under the splice text.
                if (dt.GChu.Count > 0) a.AddRange(dt.GChu.Select(s => "   " + s));
                else
                {
                    a.Add("   Thép lớp dưới chạy suốt qua dầm giữa, đầu thanh neo vào dầm biên.");
                    if (dt.G.Any(g => g.K == 'T')) a.Add("   Lưới thép lớp trên (ô lưới 2 lớp) chạy suốt qua dầm giữa, đầu thanh ở mép sàn bẻ móc xuống.");
                    if (dt.G.Any(g => g.K == 'M')) a.Add("   Thép mũ vắt qua dầm giữa, vươn vào mỗi ô theo nhịp thông thủy của ô đó; thép phân bố dưới mũ chạy suốt dọc dầm.");
                }
            }
            return a;
        }

        static List<string> LapNote(Data dt, List<Grp> gs)
        {
            // kcGcSan switches to the note variant that lists every spliced diameter. This default
            // variant quotes the code lap only for Ø10, and only when KNoi is unset.
            if (Ctx.G("kcGcSan") > 0) return LapNoteGc(dt, gs);
            var a = new List<string>
            {
                "Thép sàn dài hơn cây thép " + I(Ctx.G("Lmax")) + " nối chồng " + (dt.KNoi > 0 ? I(dt.KNoi) + "d" : "theo TCVN 5574:2018 (Ø10: " + I(LapLen(dt, 10)) + ")") + ", hai mẫu A / B đặt xen kẽ từng thanh,",
                "   tâm nối hai mẫu cách nhau ≥ Lnối + " + I(dt.Khe) + "d; " + (dt.Nguoc ? "sàn chịu áp lực nước đẩy ngược: lớp dưới nối giữa nhịp, lớp trên nối gần gối (nối tại vùng chịu nén — Cấu tạo chung mục 5.1.3)." : "lớp dưới nối gần gối, lớp trên nối giữa nhịp (Cấu tạo chung mục 5.1.3).")
            };
            // Beam-crossing notes are added only when edge segments (MEP) exist, and the top-mesh
            // and cap notes only when groups of kind T or M exist.
            if (dt.Mep.Count > 0)
            {
                a.Add("   Thép lớp dưới chạy suốt qua dầm giữa, đầu thanh neo vào dầm biên.");
                if (dt.G.Any(g => g.K == 'T')) a.Add("   Lưới thép lớp trên (ô lưới 2 lớp) chạy suốt qua dầm giữa, đầu thanh ở mép sàn bẻ móc xuống.");
                if (dt.G.Any(g => g.K == 'M')) a.Add("   Thép mũ vắt qua dầm giữa, vươn vào mỗi ô theo nhịp thông thủy của ô đó; thép phân bố dưới mũ chạy suốt dọc dầm.");
            }
            return a;
        }

        /// <summary>Bố trí thép, thống kê thanh và khối lượng bê tông / ván khuôn từ dữ liệu đã đọc.</summary>
        internal static Res ComputeOn(Data dt)
        {
            var r = new Res();
            double lmax = Ctx.G("Lmax");
            foreach (var g in dt.G)
            {
                // gap is Khe bar diameters, e.g. Khe 50 and d 12 give 600 mm, so pattern B cuts
                // must be at least lap+600 mm from pattern A cuts.
                double lap = LapLen(dt, g.D);
                double gap = dt.Khe * g.D;
                // Row count covers the across range less 100 mm. P1=0, P2=6000, A=200 gives
                // ceil(29.5)+1 = 31. The −1e-9 keeps an exact multiple such as 6000/200 = 30 from
                // rounding up to 31 through float noise.
                g.N = Math.Max(1, (int)Math.Ceiling((g.P2 - g.P1 - 100) / g.A - 1e-9) + 1);
                // In kcGcSan mode the full across range is used, so the same example gives 30+1 =
                // 31 rows and 6100 would give 32.
                if (Ctx.G("kcGcSan") > 0) g.N = Math.Max(1, (int)Math.Ceiling((g.P2 - g.P1) / g.A - 1e-9) + 1);
                var along = g.AlongX ? dt.GX : dt.GY;
                // Pattern A avoids nothing. Bars along X use the X supports, those along Y use the
                // Y supports.
                g.CA = Cuts(g, lmax, lap, along, new List<double>(), gap, dt.Nguoc);                     // matlab: N_cut_A, x0_Ac
                // Pattern B is laid out only if A needed cuts, and it must clear A's cuts by
                // lap+gap. With A=[11400] and clearance 1000 on 0..20000, the zone near 11400 is
                // rejected, B cuts at 7500 and then 14000, and B gets three pieces.
                g.CB = g.CA.Count > 0 ? Cuts(g, lmax, lap, along, g.CA, gap, dt.Nguoc) : new List<double>();           // matlab: N_cut_B, x0_Bc
                g.PA = Pieces(g, g.CA, lap);
                g.PB = Pieces(g, g.CB, lap);
                // Rows alternate A, B, A and so on from the first, so 31 rows give 16 A rows and
                // 15 B rows; without cuts every row is A.
                g.NA = g.CA.Count > 0 ? (g.N + 1) / 2 : g.N;                            // hàng chẵn (0,2,...)
                g.NB = g.CA.Count > 0 ? g.N / 2 : 0;                                    // hàng lẻ (1,3,...)
                // có đa giác mặt bằng: hàng nào bị mép sàn cắt ngắn thì thay bằng các đoạn nằm trong đa giác
                g.Var.Clear();
                // With an outline, each row is tested on its own and the counts NA and NB are
                // rebuilt from rows that reach both ends.
                if (dt.Cat != null)
                {
                    int cA = 0, cB = 0;
                    for (int k = 0; k < g.N; k++)
                    {
                        // Rows are evenly spaced from 50 mm inside P1 to 50 mm inside P2. With
                        // P1=0, P2=6000 and N=31 the step is 5900/30 ≈ 196.7, giving rows at 50 …
                        // 5950; a single row sits at mid-range.
                        double v = g.N == 1 ? (g.P1 + g.P2) / 2 : g.P1 + 50 + k * (g.P2 - g.P1 - 100) / (g.N - 1);
                        var ch = PadShape.Chord(dt.Cat, v, g.AlongX);
                        // Row parity picks the pattern only when cuts exist; otherwise every row
                        // uses pattern A.
                        bool a = g.CA.Count == 0 || (k % 2 == 0);
                        // A null chord makes hi < lo, so the row is dropped by the next test.
                        // Otherwise the chord is clamped to S1..S2.
                        double lo = ch == null ? g.S2 : Math.Max(g.S1, ch[0]);
                        double hi = ch == null ? g.S1 : Math.Min(g.S2, ch[1]);
                        // Rows with under 300 mm of bar left inside the outline are dropped and
                        // counted nowhere.
                        if (hi - lo < 300) continue;
                        if (Math.Abs(lo - g.S1) < 5 && Math.Abs(hi - g.S2) < 5) { if (a) cA++; else cB++; continue; } // đủ dài = hàng gốc
                        var src = a ? g.PA : g.PB;
                        var segs = new List<Piece>();
                        for (int i = 0; i < src.Count; i++)
                        {
                            var q = src[i];
                            // Each source piece is clipped to lo..hi, and parts under 1 mm are
                            // discarded. An end on the outline gets the group hook; an end that is
                            // still the piece's own end keeps that piece's hook; an end made by
                            // clipping elsewhere has none.
                            double w0 = Math.Max(q.X0, lo), w1 = Math.Min(q.X1, hi);
                            if (w1 - w0 < 1) continue;
                            segs.Add(new Piece { X0 = w0, X1 = w1, H0 = Math.Abs(w0 - lo) < 1 ? g.M1 : (Math.Abs(w0 - q.X0) < 1 ? q.H0 : 0),
                                H1 = Math.Abs(w1 - hi) < 1 ? g.M2 : (Math.Abs(w1 - q.X1) < 1 ? q.H1 : 0),
                                Key = (a ? "A" : "B") + i });   // cùng đoạn gốc = cùng khóa
                        }
                        // Walks backward and merges a piece into its left neighbour when either is
                        // shorter than lap+500 and the joined length plus outer hooks stays within
                        // lmax. With lap 400, a 700 mm tail after a 9000 mm piece joins it if 9700
                        // plus hooks is at most lmax.
                        for (int i = segs.Count - 1; i > 0; i--)          // gộp đoạn ngắn vào đoạn liền kề nếu không vượt Lmax
                            if (segs[i].X1 - segs[i].X0 < lap + 500 || segs[i - 1].X1 - segs[i - 1].X0 < lap + 500)
                                if (segs[i].X1 - segs[i - 1].X0 + segs[i - 1].H0 + segs[i].H1 <= lmax)
                                { segs[i - 1].X1 = segs[i].X1; segs[i - 1].H1 = segs[i].H1; segs.RemoveAt(i); }
                        g.Var.Add(segs);
                    }
                    // Clipped rows are no longer counted in NA or NB; they are counted one bar per
                    // piece through Var in the second pass below.
                    g.NA = cA; g.NB = cB;
                }
            }
            // The shape key is shared by every group with the same kind and diameter, so identical
            // pieces in two groups get one mark with the counts added.
            var rec = new Dictionary<string, Bar>();
            int mk = 1;
            // Groups are ordered by kind (B, T, M, P, G) and then X before Y, which fixes the mark
            // numbering s1, s2, …
            foreach (var g in dt.G.OrderBy(x => x.Ord).ThenBy(x => x.AlongX ? 0 : 1))
                foreach (var ct in new[] { Tuple.Create(g.PA, g.NA), Tuple.Create(g.PB, g.NB) })
                    foreach (var q in ct.Item1)
                    {
                        // A pattern with zero rows, such as B when there are no cuts, creates no
                        // bar, so its pieces keep a null Bar and DrawMarks skips them.
                        if (ct.Item2 <= 0) continue;
                        double[] d;
                        string sh = Shape(q, out d);
                        // Hình + kích thước trong khóa: khác hình/chiều dài = số hiệu riêng.
                        string key = g.K + "|" + I(g.D) + "|" + sh + "|" + string.Join(",", d.Select(I));
                        Bar t;
                        if (!rec.TryGetValue(key, out t))
                        {
                            t = Calc.Bar("s" + (mk++), "Thép sàn " + g.Label + " phương " + (g.AlongX ? "X" : "Y") + (sh == "I" ? "" : " (móc " + (sh == "Un" ? "hai đầu" : "một đầu") + ")"), g.D, sh, d, 0,
                                "Ø" + I(g.D) + "a" + I(g.A));
                            // Mark takes the number part of the "s" name, which is the counter
                            // value just used.
                            t.Mark = (mk - 1).ToString();
                            rec[key] = t;
                            r.Bars.Add(t);
                        }
                        // Each piece of the pattern occurs once per row, so the bar count grows by
                        // the row count.
                        t.N += ct.Item2;
                        q.Bar = t; q.Key = key;
                    }
            // Hàng cắt theo mép sàn: trùng hình gốc thì cộng vào thanh gốc, còn lại gộp theo hình + đoạn gốc.
            foreach (var g in dt.G.OrderBy(x => x.Ord).ThenBy(x => x.AlongX ? 0 : 1))
            {
                // Per group, clipped pieces that cannot reuse a full-row bar are collected under a
                // key of shape plus source piece (A0, B1, …).
                var sg = new Dictionary<string, List<Piece>>();
                foreach (var segs in g.Var)
                    foreach (var q in segs)
                    {
                        double[] d0;
                        string sh = Shape(q, out d0);
                        string n2 = g.K + "|" + I(g.D) + "|" + sh + "|" + string.Join(",", d0.Select(I));
                        Bar t;
                        // A clipped piece whose shape and size equal a full-row bar adds one to
                        // that bar's count instead of making a new mark.
                        if (rec.TryGetValue(n2, out t)) { t.N++; q.Bar = t; continue; }          // hình gốc: gộp lại
                        // Pieces clipped from the same original piece with the same shape become
                        // one variable-length bar, even across many rows.
                        string kk = sh + "|" + q.Key;
                        List<Piece> db;
                        if (!sg.TryGetValue(kk, out db)) sg[kk] = db = new List<Piece>();
                        db.Add(q);
                    }
                foreach (var kv in sg)
                {
                    var db = kv.Value;
                    double[] d0;
                    string sh = Shape(db[0], out d0);
                    var l2 = db.Select(q => { double[] dq; Shape(q, out dq); return dq; }).ToList();
                    // The length sits at index 1 for "Un" ([H0, a, H1]) and at index 0 for "L" and
                    // "I".
                    int iL = sh == "Un" ? 1 : 0;       // chỉ số kích thước chiều dài
                    var lens = l2.Select(dd => (int)Math.Round(dd[iL])).ToList();
                    var d = (double[])l2[0].Clone();
                    // The schedule dimensions use the longest length of the set, with the hook
                    // values taken from the first piece.
                    d[iL] = lens.Max();
                    var b = Calc.Bar("s" + (mk++), "Thép sàn " + g.Label + " phương " + (g.AlongX ? "X" : "Y") + ", đoạn cắt theo mép sàn (dài thay đổi)",
                        g.D, sh, d, db.Count, "Ø" + I(g.D) + "a" + I(g.A));
                    b.Mark = (mk - 1).ToString();
                    // ext is the sum of the other dimensions, i.e. the hooks. "L" lengths 5000 and
                    // 6000 with a 100 hook give Lens 5100 and 6100, Len 5600, and length text
                    // "5000÷6000".
                    int ext = (int)Math.Round(l2[0].Sum() - l2[0][iL]);
                    b.Avg = lens.Min() != lens.Max();
                    b.Lens = lens.Select(v => v + ext).ToArray();   // chiều dài toàn bộ từng thanh
                    b.Len = (int)Math.Round(b.Lens.Average());
                    b.Txt = d.Select((v, i) => i != iL ? I(v) : (lens.Min() != lens.Max() ? lens.Min() + "÷" + lens.Max() : lens.Min().ToString())).ToArray();
                    r.Bars.Add(b);
                    foreach (var q in db) q.Bar = b;
                }
            }
            // Concrete and formwork parts are appended after all bars, using the same Data.
            Concrete(dt, r);
            return Calc.Done(r);
        }

        /// <summary>Diện tích đa giác (mm²).</summary>
        static double Area(double[][] q)
        {
            // Shoelace sum over the closed ring, wrapping from the last point to the first. The
            // absolute value makes the result independent of point order.
            double a = 0;
            for (int i = 0, n = q.Length; i < n; i++)
            {
                var P = q[i]; var Qq = q[(i + 1) % n];
                a += P[0] * Qq[1] - Qq[0] * P[1];
            }
            return Math.Abs(a) / 2;
        }

        /// <summary>Chu vi đa giác (mm).</summary>
        static double Perim(double[][] q)
        {
            // Sum of edge lengths including the closing edge back to the first point.
            double p = 0;
            for (int i = 0, n = q.Length; i < n; i++)
            {
                var P = q[i]; var Qq = q[(i + 1) % n];
                p += Math.Sqrt((Qq[0] - P[0]) * (Qq[0] - P[0]) + (Qq[1] - P[1]) * (Qq[1] - P[1]));
            }
            return p;
        }

        /// <summary>
        /// Two decimals with a dot separator, e.g. 11.2 becomes "11.20".
        /// </summary>
        static string F2(double v) { return v.ToString("0.00", IC); }

        static string Nt(IEnumerable<Zone> zs)
        {
            // Distinct non-empty zone notes in parentheses with a leading space, or an empty
            // string when there are none, so it can be appended directly to a part name.
            var ns = zs.Select(z => z.Note).Where(x => x != "").Distinct().ToList();
            return ns.Count == 0 ? "" : " (" + string.Join(", ", ns) + ")";
        }

        /// <summary>Khối lượng bê tông + ván khuôn sàn theo đường bao: dày tiêu chuẩn, lỗ mở, vùng dày riêng,
        /// vùng mái chéo, vùng hạ cốt, phần dầm/cột chiếm.</summary>
        static void Concrete(Data dt, Res r)
        {
            // Without a BAO outline no quantities are produced. Coordinates are in mm, so
            // mm²·mm/1e9 gives m³ and mm²/1e6 gives m². A 10000×8000 outline at 140 mm gives 80 m²
            // and 11.20 m³.
            var outer = dt.Z.Where(z => z.K == "BAO").ToList();
            if (outer.Count == 0) return;
            double thk = dt.Day;
            double A = outer.Sum(z => Area(z.P));
            double P = outer.Sum(z => Perim(z.P));
            r.Parts.Add(new Part { Code = "BTS", Name = "Sàn dày " + I(thk) + " trong đường bao (mép ngoài dầm biên, kể cả phần trên dầm): " + F2(A / 1e6) + " m² × " + F2(thk / 1000) + " m", V = A * thk / 1e9 });
            r.Parts.Add(new Part { Code = "VKS", Name = "Ván khuôn đáy sàn trong đường bao: " + F2(A / 1e6) + " m²", V = A / 1e6 });
            r.Parts.Add(new Part { Code = "VKS", Name = "Ván khuôn mép sàn: chu vi " + F2(P / 1000) + " m × " + F2(thk / 1000) + " m", V = P * thk / 1e6 });
            // Openings subtract their concrete and soffit formwork but add edge formwork around
            // their perimeter.
            var hole = dt.Z.Where(z => z.K == "LO").ToList();
            double aH = 0, pH = 0;
            if (hole.Count > 0)
            {
                aH = hole.Sum(z => Area(z.P)); pH = hole.Sum(z => Perim(z.P));
                r.Parts.Add(new Part { Code = "BTS", Name = "Trừ " + hole.Count + " lỗ mở" + Nt(hole) + ": " + F2(aH / 1e6) + " m² × " + F2(thk / 1000) + " m", V = -aH * thk / 1e9 });
                r.Parts.Add(new Part { Code = "VKS", Name = "Trừ đáy sàn chỗ " + hole.Count + " lỗ mở: " + F2(aH / 1e6) + " m²", V = -aH / 1e6 });
                r.Parts.Add(new Part { Code = "VKS", Name = "Ván khuôn mép lỗ mở: chu vi " + F2(pH / 1000) + " m × " + F2(thk / 1000) + " m", V = pH * thk / 1e6 });
            }
            // Zones of equal thickness are summed together, and only the difference from the
            // standard thickness is added; a thinner zone gives a negative volume.
            foreach (var g in dt.Z.Where(z => z.K == "VUNG").GroupBy(z => z.V1))
            {
                double ag = g.Sum(z => Area(z.P));
                r.Parts.Add(new Part { Code = "BTS", Name = "Vùng dày " + I(g.Key) + Nt(g) + " (thay cho " + I(thk) + "): " + F2(ag / 1e6) + " m² × (" + F2(g.Key / 1000) + " − " + F2(thk / 1000) + ") m", V = ag * (g.Key - thk) / 1e9 });
            }
            // Zones are grouped by both thickness and slope. A cosine below 0.1 (slopes steeper
            // than about 84°) is skipped. At 30°, 10 m² on plan becomes 10/0.866 ≈ 11.55 m² of
            // slope.
            foreach (var g in dt.Z.Where(z => z.K == "DOC").GroupBy(z => z.V1 + "|" + z.V2))
            {
                var z0 = g.First();
                double ag = g.Sum(z => Area(z.P));
                double fac = Math.Cos(z0.V2 * Math.PI / 180);
                if (fac < 0.1) continue;
                double aSlope = ag / fac;   // diện tích mặt dốc = mặt bằng / cos(góc)
                r.Parts.Add(new Part { Code = "BTS", Name = "Vùng mái chéo dày " + I(z0.V1) + " dốc " + I(z0.V2) + "°" + Nt(g)
                    + ": " + F2(ag / 1e6) + " m² mặt bằng → " + F2(aSlope / 1e6) + " m² mặt dốc × " + F2(z0.V1 / 1000) + " m (trừ phần phẳng đã tính)", V = (aSlope * z0.V1 - ag * thk) / 1e9 });
                r.Parts.Add(new Part { Code = "VKS", Name = "Ván khuôn đáy vùng mái chéo, phần tăng theo độ dốc: " + F2(ag / 1e6) + " m² × (1/cos " + I(z0.V2) + "° − 1)", V = ag * (1 / fac - 1) / 1e6 });
            }
            foreach (var g in dt.Z.Where(z => z.K == "HA").GroupBy(z => z.V1))
            {
                // Vùng HẠ CỐT: ván khuôn bậc = chênh cốt × chu vi vùng
                double pg = g.Sum(z => Perim(z.P));
                // Step formwork is the perimeter times the level drop, e.g. 12 m × 0.05 m = 0.60
                // m².
                r.Parts.Add(new Part { Code = "VKS", Name = "Ván khuôn bậc vùng hạ cốt " + I(g.Key) + Nt(g) + ": chu vi " + F2(pg / 1000) + " m × " + F2(g.Key / 1000) + " m", V = pg * g.Key / 1e6 });
            }
            // TRU areas are already in m² and are subtracted from soffit formwork only, not from
            // concrete.
            foreach (var t in dt.Tru) r.Parts.Add(new Part { Code = "VKS", Name = "Trừ đáy sàn chỗ dầm, cột chiếm" + (t.Item2 == "" ? "" : " (" + t.Item2 + ")") + ": " + F2(t.Item1) + " m²", V = -t.Item1 });
        }

        /// <summary>
        /// Centre and size to [xmin, ymin, xmax, ymax], the box layout used by Occ and the
        /// placement code.
        /// </summary>
        static double[] Box(double cx, double cy, double w, double h) { return new[] { cx - w / 2, cy - h / 2, cx + w / 2, cy + h / 2 }; }

        /// <summary>Bản đồ chỗ đã chiếm: các hộp chữ và các đoạn đã vẽ, để chữ không đè lên nhau.</summary>
        private class Occ
        {
            /// <summary>
            /// Boxes are [xmin, ymin, xmax, ymax] and segments are [x0, y0, x1, y1]. Every
            /// placement adds to them, so later labels avoid earlier ones.
            /// </summary>
            public List<double[]> B = new List<double[]>();   // các hộp chiếm
            public List<double[]> L = new List<double[]>();   // các đoạn đã vẽ
            public bool Free(double[] b)
            {
                // Overlap uses strict comparisons, so a box that only touches an existing box
                // still counts as free; crossing any recorded segment makes it not free.
                if (B.Any(o => o[0] < b[2] && b[0] < o[2] && o[1] < b[3] && b[1] < o[3])) return false;
                return !L.Any(sg => Hit(sg, b));
            }
            /// <summary>Mức đụng: mỗi hộp chữ chồng tính 10, mỗi đoạn cắt qua tính 1.</summary>
            public int Cost(double[] b)
            {
                // Used to pick the least bad spot when nothing is free. A spot overlapping one box
                // and crossing two lines costs 12.
                return 10 * B.Count(o => o[0] < b[2] && b[0] < o[2] && o[1] < b[3] && b[1] < o[3]) + L.Count(sg => Hit(sg, b));
            }
            /// <summary>Đoạn dẫn không cắt qua hộp chữ nào (bỏ qua hộp mỏng hơn thin).</summary>
            public bool SegFree(double[] s, double thin)
            {
                // Boxes thinner than thin, such as the narrow boxes around distribution lines, do
                // not block a leader.
                return !B.Any(o => Math.Min(o[2] - o[0], o[3] - o[1]) >= thin && Hit(s, o));
            }
            /// <summary>Hộp trống trên các vòng bán kính tăng dần quanh (ax, ay), đoạn dẫn từ (fx, fy) cũng trống;
            /// null khi không tìm được.</summary>
            public double[] Far(double ax, double ay, double fx, double fy, double w, double h, double S)
            {
                // Radii grow from 4S to 70S in 2S steps. Each ring is sampled at points about 1.5S
                // apart, with at least 12 points; at radius 4S that gives ceil(8π/1.5) = 17
                // points.
                for (double rr = 4 * S; rr <= 70 * S + 1e-9; rr += 2 * S)
                {
                    int k = Math.Max(12, (int)Math.Ceiling(2 * Math.PI * rr / (1.5 * S)));
                    double[] best = null; double bd = double.MaxValue;
                    for (int i = 0; i < k; i++)
                    {
                        double a = 2 * Math.PI * i / k;
                        double cx = ax + rr * Math.Cos(a), cy = ay + rr * Math.Sin(a);
                        double[] b = Box(cx, cy, w, h);
                        if (!Free(b)) continue;
                        // The nearest point of the candidate box to (fx, fy) is where the leader
                        // would end, and that leader must not cross a label box.
                        double qx = Math.Max(b[0], Math.Min(fx, b[2])), qy = Math.Max(b[1], Math.Min(fy, b[3]));
                        if (!SegFree(new[] { fx, fy, qx, qy }, 1.5 * S)) continue;
                        double d = (qx - fx) * (qx - fx) + (qy - fy) * (qy - fy);
                        if (d < bd) { bd = d; best = new[] { cx, cy }; }
                    }
                    // The first ring with any acceptable spot wins, and within it the spot with
                    // the shortest leader, so nearer rings are always preferred.
                    if (best != null) return best;
                }
                return null;
            }
            static bool Hit(double[] s, double[] b)   // cắt đoạn thẳng với hộp (Liang–Barsky)
            {
                // Returns true when any part of the segment lies inside or on the box. A segment
                // parallel to a slab edge and outside that slab is rejected at once.
                double x0 = s[0], y0 = s[1], ddx = s[2] - s[0], ddy = s[3] - s[1];
                double t0 = 0, t1 = 1;
                double[] P = { -ddx, ddx, -ddy, ddy };
                double[] Q = { x0 - b[0], b[2] - x0, y0 - b[1], b[3] - y0 };
                for (int i = 0; i < 4; i++)
                {
                    if (Math.Abs(P[i]) < 1e-9) { if (Q[i] < 0) return false; continue; }
                    double r = Q[i] / P[i];
                    if (P[i] < 0) { if (r > t1) return false; if (r > t0) t0 = r; }
                    else { if (r < t0) return false; if (r < t1) t1 = r; }
                }
                return true;
            }
        }

        /// <summary>Thông tin vẽ một nhóm thép: phép đổi tọa độ, vị trí hàng A/B, đường phân bố, các đoạn đã vẽ.</summary>
        private class GL
        {
            /// <summary>
            /// P maps a position along the bars and a position across them to plan x, y. QA and QB
            /// are the across positions of the drawn A and B rows, Dir is the side B is drawn on,
            /// Sd is where the distribution line crosses, and Pc lists each drawn piece with its
            /// across position and whether it belongs to B.
            /// </summary>
            public Func<double, double, double[]> P;  // (trục song song, trục ngang) -> (x,y)
            public double QA, QB, Dir, Sd;
            public List<Tuple<Piece, double, bool>> Pc = new List<Tuple<Piece, double, bool>>();
        }

        /// <summary>Một đoạn thanh: X0..X1 theo phương thanh, H0/H1 = móc hai đầu.</summary>
        public class Piece { public double X0, X1, H0, H1; public Bar Bar; public string Key; }

        /// <summary>
        /// One reinforcement group as read from NHOM: D diameter, A spacing, S1..S2 the bar extent,
        /// P1..P2 the spread across the bars, Q the drawn row, M1/M2 end hooks. ComputeOn fills N,
        /// NA, NB, the cut lists, the pieces and Var.
        /// </summary>
        public class Grp
        {
            public bool Top, AlongX, Extra;
            public double D, A, S1, S2, Q, P1, P2, M1, M2;
            public int N, NA, NB;
            public string Note = "";
            public char K = 'B';
            /// <summary>
            /// Sort index B, T, M, P, G used for mark numbering.
            /// </summary>
            public int Ord => "BTMPG".IndexOf(K);
            public string Label => K == 'G' ? "gia cường lớp trên tại gối" : K == 'M' ? "mũ gối lớp trên" : K == 'P' ? "phân bố dưới mũ lớp trên" : (Top ? "lớp trên" : "lớp dưới");
            public List<Piece> PA = new List<Piece>();
            public List<Piece> PB = new List<Piece>();
            public List<double> CA = new List<double>(); // vạch cắt mẫu A
            public List<double> CB = new List<double>(); // vạch cắt mẫu B
            // các hàng bị mép sàn (CAT) cắt ngắn, mỗi hàng là danh sách đoạn
            public List<List<Piece>> Var = new List<List<Piece>>();
        }

        /// <summary>
        /// Parsed plan data. The defaults (140 mm thickness, no KNoi, Khe 50, cover 15) stay when
        /// the source has no matching line.
        /// </summary>
        public class Data
        {
            public string Ten = "";
            public double Day = 140, KNoi = 0, Khe = 50, Bv = 15;
            public bool Nguoc;
            public List<Tuple<string, double>> TX = new List<Tuple<string, double>>(); // trục X: tên + tọa độ
            public List<Tuple<string, double>> TY = new List<Tuple<string, double>>(); // trục Y: tên + tọa độ
            public List<double> GX = new List<double>(); // vị trí gối phương X
            public List<double> GY = new List<double>(); // vị trí gối phương Y
            public List<Grp> G = new List<Grp>();
            public List<Zone> Z = new List<Zone>();
            public List<Tuple<double, string>> Tru = new List<Tuple<double, string>>();
            public List<double[]> Cat;     // đa giác mặt bằng sàn (CAT), ngược chiều kim đồng hồ
            public List<double[]> Mep = new List<double[]>(); // đoạn mép dầm
            public List<double[]> Osan = new List<double[]>(); // ô sàn: hai góc
            public List<double[]> Cover = new List<double[]>(); // tâm ô sàn (OSAN có tọa độ tâm)
            public double CaoDo = double.NaN;              // cao độ sàn
            public List<double[]> DayO = new List<double[]>(); // vùng chiều dày: h, xmin, ymin, xmax, ymax
            public List<double[]> LoSan = new List<double[]>(); // lỗ sàn: xmin, ymin, xmax, ymax
            public List<string> GChu = new List<string>(); // dòng ghi chú (GCHU)
        }

        /// <summary>Vùng khoanh: BAO=đường bao sàn, LO=lỗ mở, VUNG=vùng dày V1, DOC=vùng mái chéo dày V1 dốc V2, HA=vùng hạ cốt V1.</summary>
        public class Zone { public string K; public double V1, V2; public double[][] P; public string Note = ""; }

        /// <summary>Bậc so le cho các trục gần nhau (cách nhau dưới gap).</summary>
        static List<int> Levels(List<double> pos, double gap)
        {
            var lv = new List<int>();
            for (int i = 0; i < pos.Count; i++)
            {
                // Each position gets the lowest level not used by any earlier position closer than
                // gap. Positions must be ascending for the difference test to work. Sorted [0,
                // 500, 900, 3000] with gap 800 give levels 0, 1, 0, 0.
                int L = 0;
                while (Enumerable.Range(0, i).Any(j => pos[i] - pos[j] < gap && lv[j] == L)) L++;
                lv.Add(L);
            }
            return lv;
        }

        /// <summary>Chuỗi kích thước trục: nhịp hẹp vẽ đường thước + chữ so le hai bậc, nhịp rộng dùng kích thước
        /// thường; thêm kích thước tổng khi có hơn hai trục. horiz: chuỗi nằm ngang tại ln.</summary>
        static void ChainGc(Dwg d, List<double> xs, double rf, double ln, bool horiz, double S)
        {
            // Sizes scale with S. eb and ebr are text margins and height, exe is the extension
            // overshoot, and tk is the half-size of the tick.
            double eb = 0.8 * S, ebr = 2.5 * S, exe = 2 * S, tk = 0.7 * S;   // mm (×S)
            double dir = horiz ? 1 : -1;
            int k = xs.Count;
            // The array has one flag per span, so callers pass at least two positions.
            var capped = new bool[k - 1];   // nhịp hẹp: chữ không lọt giữa hai đường gióng
            for (int i = 0; i + 1 < k; i++)
            {
                double span = xs[i + 1] - xs[i];
                // A span is capped when its text width from DimFit.W plus margins does not fit,
                // e.g. a short span between two close axes.
                capped[i] = span < DimFit.W(I(span), ebr) + 2 * eb + 0.5 * S;
            }
            Action<double> cap = a =>
            {
                // Draws an extension line from the reference line past the dimension line, plus a
                // diagonal tick at the crossing.
                if (horiz) { d.L(a, rf + S, a, ln + exe, "KT"); d.L(a - tk, ln - tk, a + tk, ln + tk, "KT"); }
                else { d.L(rf - S, a, ln - exe, a, "KT"); d.L(ln - tk, a + tk, ln + tk, a - tk, "KT"); }
            };
            int prevStep = -1;
            bool any = false;
            for (int i = 0; i + 1 < k; i++)
            {
                double p = xs[i], qo = xs[i + 1];
                // Coincident axes get no dimension, and stagger counting restarts after them.
                if (qo - p < 1) { prevStep = -1; continue; }   // hai trục trùng nhau
                if (!capped[i])
                {
                    if (horiz) d.DimH(p, qo, rf, ln); else d.DimV(p, qo, rf, ln);
                    prevStep = -1; continue;
                }
                if (horiz) d.L(p, ln, qo, ln, "KT"); else d.L(ln, p, ln, qo, "KT");
                // Capped spans draw their own extension only where the neighbour is also capped or
                // missing, because a normal dimension on the neighbour draws the shared one.
                if (i == 0 || capped[i - 1]) cap(p);
                if (i + 2 == k || capped[i + 1]) cap(qo);
                // Consecutive capped spans alternate their text between step 0 and step 1, so
                // adjacent short texts do not collide; a normal span resets the sequence.
                int step = prevStep == 0 ? 1 : 0;
                prevStep = step;
                if (step > 0) any = true;
                double mid = (p + qo) / 2, off = dir * (exe + eb + ebr / 2 + step * (ebr + eb));
                if (horiz) d.T(mid, ln + off, I(qo - p), 2.5, 'c', 'm', 0, "KT", false);
                else d.T(ln + off, mid, I(qo - p), 2.5, 'c', 'm', 90, "KT", false);
            }
            if (k > 2)    // kích thước tổng, lùi thêm khi chữ đã lên bậc
            {
                // The overall dimension is pushed out by one more text level when any text was
                // staggered, so it clears the raised texts.
                double ov = ln + dir * (8 * S + (any ? ebr + eb : 0));
                if (horiz) d.DimH(xs[0], xs[k - 1], rf, ov); else d.DimV(xs[0], xs[k - 1], rf, ov);
            }
        }

        /// <summary>Lỗ sàn: khung chữ nhật gạch chéo + chữ "LỖ SÀN" ở giữa.</summary>
        static void DrawHoles(Dwg d, Data dt, double S, Occ oc)
        {
            string lb = "LỖ SÀN";
            foreach (var hl in dt.LoSan)
            {
                double x0 = hl[0], y0 = hl[1], x1 = hl[2], y1 = hl[3];
                // Openings under 100 mm on either side are not drawn.
                if (x1 - x0 < 100 || y1 - y0 < 100) continue;
                d.R(x0, y0, x1, y1, "BT"); d.L(x0, y0, x1, y1, "BT"); d.L(x0, y1, x1, y0, "BT");
                // The diagonals count as drawn segments so labels avoid crossing them.
                oc.L.Add(new[] { x0, y0, x1, y1 }); oc.L.Add(new[] { x0, y1, x1, y0 });
                // The label box is estimated from character count and S, not from the actual text
                // extent.
                double bw = 1.98 * S * lb.Length + S, bh = 3 * S + 0.6 * S;
                double mx = (x0 + x1) / 2, my = (y0 + y1) / 2;
                d.T(mx, my, lb, 3, 'c', 'm');
                oc.B.Add(Box(mx, my, bw, bh));
            }
        }

        /// <summary>Ghi chiều dày (h=...) cho từng cụm vùng DayO liền kề cùng chiều dày; bỏ qua khi chỉ có một chiều dày.</summary>
        static void DrawThick(Dwg d, Data dt, double S, Occ oc)
        {
            var ds = dt.DayO;
            int m = ds.Count;
            // Labels are needed only when the DayO areas have at least two distinct thicknesses.
            if (m == 0 || ds.Select(p => p[0]).Distinct().Count() < 2) return;   // một chiều dày: không cần ghi
            var par = Enumerable.Range(0, m).ToArray();
            // Union-find with path compression: areas that share an edge and have the same
            // thickness end up under one root and get one label.
            Func<int, int> root = null; root = k => par[k] == k ? k : (par[k] = root(par[k]));
            for (int a = 0; a < m; a++) for (int b = a + 1; b < m; b++)
                {
                    var P = ds[a]; var Qq = ds[b];
                    if (Math.Abs(P[0] - Qq[0]) > 0.5) continue;   // khác chiều dày: không gộp
                    // v: one area's xmax meets the other's xmin and their y ranges overlap by more
                    // than 1 mm. hz does the same with ymax against ymin and the x ranges.
                    // Corner-only contact does not join.
                    bool v = (Math.Abs(P[3] - Qq[1]) < 1 || Math.Abs(Qq[3] - P[1]) < 1) && Math.Min(P[4], Qq[4]) - Math.Max(P[2], Qq[2]) > 1;
                    bool hz = (Math.Abs(P[4] - Qq[2]) < 1 || Math.Abs(Qq[4] - P[2]) < 1) && Math.Min(P[3], Qq[3]) - Math.Max(P[1], Qq[1]) > 1;
                    if (v || hz) par[root(a)] = root(b);
                }
            foreach (var grp in Enumerable.Range(0, m).GroupBy(root))   // mỗi cụm gộp = 1 nhãn
            {
                // Candidates come from the six largest areas of the cluster, each tried at nine
                // relative positions, centre first.
                var items = grp.Select(k => ds[k]).OrderByDescending(p => (p[3] - p[1]) * (p[4] - p[2])).Take(6).ToList();
                string lb = "h=" + I(items[0][0]);
                double bw = 1.65 * S * lb.Length + 1.6 * S, bh = 2.5 * S + 1.4 * S;
                double[] pick = null, best = null; int bc = int.MaxValue;
                var cands = new[] { new[] { .5, .5 }, new[] { .5, .3 }, new[] { .5, .7 }, new[] { .3, .5 }, new[] { .7, .5 },
                    new[] { .25, .25 }, new[] { .75, .75 }, new[] { .25, .75 }, new[] { .75, .25 } };
                foreach (var p in items)
                {
                    foreach (var u in cands)
                    {
                        double u1 = u[0], v1 = u[1];
                        double cx = p[1] + u1 * (p[3] - p[1]), cy = p[2] + v1 * (p[4] - p[2]);
                        var c = Box(cx, cy, bw, bh);
                        // The label box must lie wholly inside the area it describes.
                        if (c[0] < p[1] || c[2] > p[3] || c[1] < p[2] || c[3] > p[4]) continue;  // nhãn phải nằm trong vùng
                        if (oc.Free(c)) { pick = new[] { cx, cy }; break; }
                        int k = oc.Cost(c);
                        if (k < bc) { bc = k; best = new[] { cx, cy }; }
                    }
                    if (pick != null) break;
                }
                // Falls back to the lowest-cost spot. If no candidate box fits inside any area,
                // the centre of the largest area is used.
                if (pick == null) pick = best ?? new[] { (items[0][1] + items[0][3]) / 2, (items[0][2] + items[0][4]) / 2 };
                d.T(pick[0], pick[1], lb, 2.5, 'c', 'm');
                d.R(pick[0] - bw / 2, pick[1] - bh / 2, pick[0] + bw / 2, pick[1] + bh / 2, "KT");
                oc.B.Add(Box(pick[0], pick[1], bw, bh));
            }
        }

        /// <summary>Vẽ các đoạn thanh mẫu A (tại Q) và mẫu B (lệch một bước), ghi lại vị trí để đánh số hiệu.</summary>
        static GL DrawBars(Dwg d, Grp g, double S, Occ oc)
        {
            // Bars along Y swap the two coordinates, so the same code draws both directions.
            var l = new GL();
            l.P = (s, t) => g.AlongX ? pt(s, t) : pt(t, s);
            l.QA = g.Q;
            // B is drawn one spacing away on the side that stays within P2, otherwise on the other
            // side.
            l.Dir = (g.Q + g.A <= g.P2) ? 1 : -1;
            // The B row is drawn at least 2.2S from A even when the real spacing is smaller at
            // drawing scale, so the two rows stay apart.
            l.QB = g.Q + l.Dir * Math.Max(g.A, 2.2 * S);
            double lh = 2.4 * S, lg = 0.5 * S, si = g.Top ? -1 : 1;
            foreach (var seg in new[] { Tuple.Create(g.PA, l.QA, false), Tuple.Create(g.PB, l.QB, true) })
            {
                // Pattern B is skipped when it has no rows; distribution groups (P) draw only
                // pattern A.
                if (seg.Item3 && g.NB <= 0) continue;
                if (seg.Item3 && g.K == 'P') continue; // thép phân bố: chỉ vẽ mẫu A
                for (int i = 0; i < seg.Item1.Count; i++)
                {
                    var qv = seg.Item1[i];
                    // Every other piece is shifted by 0.5S so that overlapping pieces at a splice
                    // remain visible.
                    double s = seg.Item2 + (i % 2) * lg * l.Dir;   // đoạn chẵn/lẻ lệch nhau để thấy mối nối
                    var pts = new List<double[]>();
                    // Hooks are drawn as a short leg at the piece ends, on opposite sides for top
                    // and bottom groups.
                    if (qv.H0 > 0) pts.Add(l.P(qv.X0, s + si * lh));
                    pts.Add(l.P(qv.X0, s)); pts.Add(l.P(qv.X1, s));
                    if (qv.H1 > 0) pts.Add(l.P(qv.X1, s + si * lh));
                    d.P(pts, false, g.K == 'P' ? "THEPPB" : "THEPMB", g.Top ? "DASHED" : null);
                    // Every drawn leg is recorded so that marks and labels avoid crossing bars.
                    for (int j = 0; j + 1 < pts.Count; j++) oc.L.Add(new[] { pts[j][0], pts[j][1], pts[j + 1][0], pts[j + 1][1] });
                    l.Pc.Add(Tuple.Create(qv, s, seg.Item3));
                }
            }
            return l;
        }

        /// <summary>Đường phân bố thép (vuông góc thanh, từ P1 tới P2) + chấm tại hàng A/B.</summary>
        static void DrawDist(Dwg d, Grp g, GL l, double S, Occ oc)
        {
            // The distribution line is placed on the first A piece, trying fractions 0.3, 0.5,
            // 0.2, … of its length. A line box padded by 0.6S must not overlap an existing label
            // box; if none fits, 0.3 is kept.
            var q0 = g.PA[0];
            double w0 = q0.X1 - q0.X0;
            double qq = q0.X0 + .3 * w0;
            // chọn vị trí đường phân bố không đè lên hộp chữ đã có
            foreach (double v in new[] { .3, .5, .2, .65, .12, .8 })
            {
                double qv = q0.X0 + v * w0;
                double[] pa = l.P(qv, g.P1), pb = l.P(qv, g.P2);
                double[] box = new double[] { Math.Min(pa[0], pb[0]) - .6 * S, Math.Min(pa[1], pb[1]) - .6 * S, Math.Max(pa[0], pb[0]) + .6 * S, Math.Max(pa[1], pb[1]) + .6 * S };
                if (!oc.B.Any(o => o[0] < box[2] && box[0] < o[2] && o[1] < box[3] && box[1] < o[3])) { qq = qv; break; }
            }
            // Sd is reused by DrawLabel to place the group label along this line.
            l.Sd = qq;
            double[] p = l.P(qq, g.P1), qp = l.P(qq, g.P2);
            d.L(p[0], p[1], qp[0], qp[1], "KT");
            d.Tick(p[0], p[1]); d.Tick(qp[0], qp[1]);
            double[] a = l.P(qq, l.QA);
            d.C(a[0], a[1], .5 * S, "KT");
            // The second dot is drawn only when pattern B has rows, matching DrawBars.
            if (g.NB > 0)
            {
                double[] bb = l.P(qq, l.QB);
                d.C(bb[0], bb[1], .5 * S, "KT");
            }
            // A thinner 0.3S box is recorded for the line, so SegFree lets leaders cross it.
            oc.B.Add(new double[] { Math.Min(p[0], qp[0]) - .3 * S, Math.Min(p[1], qp[1]) - .3 * S, Math.Max(p[0], qp[0]) + .3 * S, Math.Max(p[1], qp[1]) + .3 * S });
        }

        /// <summary>Số hiệu thanh trong vòng tròn, dòng dẫn tới đoạn thanh; tìm chỗ trống gần thanh, không được thì tìm xa hơn.</summary>
        static void DrawMarks(Dwg d, Grp g, GL l, double S, Occ oc)
        {
            // One numbered circle per drawn piece that has a bar. The search tries distances 2.6S,
            // 4.6S and 6.6S and fractions from the middle outward, first on the side away from the
            // other pattern.
            double rr = 1.6 * S;
            foreach (var X in l.Pc)
            {
                var qv = X.Item1;
                if (qv.Bar == null) continue;
                // A marks go on the side opposite B and B marks beyond B, so the two sets of
                // circles separate.
                double s = X.Item2, so = X.Item3 ? l.Dir : -l.Dir;
                double[] at = null, agt = null;    // at = tâm vòng số hiệu; agt = điểm trên thanh
                foreach (double dq in new[] { 2.6 * S, 4.6 * S, 6.6 * S })
                {
                    foreach (double v in new[] { .5, .4, .6, .3, .7, .2, .8, .12, .88 })
                    {
                        foreach (double u in new[] { so, -so })
                        {
                            double q = qv.X0 + v * (qv.X1 - qv.X0);
                            double[] p = l.P(q, s + u * dq);
                            if (!oc.Free(Box(p[0], p[1], 2 * rr + .4 * S, 2 * rr + .4 * S))) continue;
                            at = p; agt = l.P(q, s);
                            break;
                        }
                        if (at != null) break;
                    }
                    if (at != null) break;
                }
                // When no near spot is free, Far searches rings around a point 2.6S off the
                // midpoint. If that also fails, the circle is drawn at that point anyway.
                if (at == null)
                {
                    double p1 = (qv.X0 + qv.X1) / 2;
                    agt = l.P(p1, s);
                    double[] qpv = l.P(p1, s + so * 2.6 * S);
                    at = oc.Far(qpv[0], qpv[1], agt[0], agt[1], 2 * rr + .4 * S, 2 * rr + .4 * S, S) ?? qpv;
                }
                double dx = at[0] - agt[0], dy = at[1] - agt[1], dl = Math.Sqrt(dx * dx + dy * dy);
                // The leader stops at the circle edge, shortened by the radius along the leader
                // direction.
                d.L(agt[0], agt[1], at[0] - dx / dl * rr, at[1] - dy / dl * rr, "KT");
                d.C(at[0], at[1], rr, "KT");
                d.T(at[0], at[1], qv.Bar.Mk, 2.2, 'c', 'm');
                oc.B.Add(Box(at[0], at[1], 2 * rr, 2 * rr));
                oc.L.Add(new[] { agt[0], agt[1], at[0], at[1] });
            }
        }

        /// <summary>Ghi Ø/a/số thanh song song thanh (thép phân bố), quanh hàng A; không có chỗ thì kéo dòng dẫn ra chỗ trống.</summary>
        static void DrawLabelAlong(Dwg d, Grp g, GL l, double S, Occ oc)
        {
            // Label for distribution bars, written parallel to the bars and tried at 1, 2.5 and
            // 4.5 S beyond row A on both sides.
            string lb = "Ø" + I(g.D) + "a" + I(g.A) + " (" + g.N + ")";
            // Width is estimated at 1.452S per character; for Y bars the box is rotated by
            // swapping width and height.
            double bh = 2.2 * S + .6 * S, bw = 1.452 * S * lb.Length + S;
            double[] pick = null, best = null; int bc = int.MaxValue;
            var qx = g.PA[0];
            foreach (double u in new[] { 1.0, 2.5, 4.5 })
            {
                foreach (double v in new[] { .5, .35, .65, .2, .8, 0.1, .9 })
                {
                    foreach (double w in new[] { 1.0, -1.0 })
                    {
                        double q = qx.X0 + v * (qx.X1 - qx.X0);
                        double[] p = l.P(q, l.QA + w * (u * S + bh / 2));
                        var bx = g.AlongX ? Box(p[0], p[1], bw, bh) : Box(p[0], p[1], bh, bw);
                        if (oc.Free(bx)) { pick = p; break; }
                        int cst = oc.Cost(bx);
                        if (cst < bc) { bc = cst; best = p; }
                    }
                    if (pick != null) break;
                }
                if (pick != null) break;
            }
            // With no free spot, Far searches outward and a leader with a dot joins the text to
            // row A. When Far also fails, the lowest-cost spot from the search is used without a
            // leader.
            if (pick == null)
            {
                double[] p1 = l.P(qx.X0 + .5 * (qx.X1 - qx.X0), l.QA);
                double[] free = oc.Far(p1[0], p1[1], p1[0], p1[1], g.AlongX ? bw : bh, g.AlongX ? bh : bw, S);
                if (free != null) { pick = free; Lead(d, oc, p1, pick, g.AlongX ? bw : bh, g.AlongX ? bh : bw); }
                else pick = best;
            }
            d.T(pick[0], pick[1], lb, 2.2, 'c', 'm', g.AlongX ? 0 : 90);
            oc.B.Add(g.AlongX ? Box(pick[0], pick[1], bw, bh) : Box(pick[0], pick[1], bh, bw));
        }

        /// <summary>Ghi Ø/a/số thanh dọc theo đường phân bố của nhóm.</summary>
        static void DrawLabel(Dwg d, Grp g, GL l, double S, Occ oc)
        {
            // Same text as DrawLabelAlong, but read along the distribution line, so here width and
            // height are swapped relative to the bars.
            string lb = "Ø" + I(g.D) + "a" + I(g.A) + " (" + g.N + ")";
            double bw = 2.2 * S + .6 * S, bh = 1.452 * S * lb.Length + S;
            double[] pick = null, best = null; int bc = int.MaxValue;
            foreach (double u in new[] { 1d, 3d, 5.5 })
            {
                foreach (double v in new[] { .5, .32, .68, .18, .82, -0.2, 1.2 })
                {
                    foreach (double w in new[] { 1.0, -1.0 })
                    {
                        double s = g.P1 + v * (g.P2 - g.P1);
                        double[] p = l.P(l.Sd + w * (u * S + bw / 2), s);
                        var bx = g.AlongX ? Box(p[0], p[1], bw, bh) : Box(p[0], p[1], bh, bw);
                        if (oc.Free(bx)) { pick = p; break; }
                        // Positions −0.2 and 1.2 lie beyond the distribution line ends and get a
                        // cost penalty of 3, so they win only when every spot within the range is
                        // worse.
                        int cst = oc.Cost(bx) + (v < 0 || v > 1 ? 3 : 0);  // ngoài phạm vi P1..P2: phạt thêm
                        if (cst < bc) { bc = cst; best = p; }
                    }
                    if (pick != null) break;
                }
                if (pick != null) break;
            }
            double[] far = null;
            if (pick == null)
            {
                double[] pt1 = l.P(l.Sd, (g.P1 + g.P2) / 2);
                far = oc.Far(pt1[0], pt1[1], pt1[0], pt1[1], g.AlongX ? bw : bh, g.AlongX ? bh : bw, S);
                if (far != null) { pick = far; Lead(d, oc, pt1, pick, g.AlongX ? bw : bh, g.AlongX ? bh : bw); }
            }
            // Far failing falls back to the lowest-cost spot. If nothing was scored, the text goes
            // 1S beside the line at mid-range.
            if (pick == null) pick = best ?? l.P(l.Sd + 1.0 * S + bw / 2, (g.P1 + g.P2) / 2);
            else if (far == null)
            {
                // chữ ở xa đường phân bố: kẻ đoạn dẫn ngang từ đường phân bố tới chữ
                if ((g.AlongX && Math.Abs(pick[0] - l.P(l.Sd, 0)[0]) > 2.5*S+bw) || (!g.AlongX && Math.Abs(pick[1] - l.P(l.Sd, 0)[1]) > 2.5*S+bw))
                {
                    // A spot found in the near search but more than 2.5S plus the text width from
                    // the line gets a straight leader from the line to the text edge.
                    double[] pe = g.AlongX ? pt(l.P(l.Sd, 0)[0], pick[1]) : pt(pick[0], l.P(l.Sd, 0)[1]);
                    d.L(pe[0], pe[1], g.AlongX ? pick[0] - Math.Sign(pick[0] - pe[0]) * bw / 2 : pick[0], g.AlongX ? pick[1] : pick[1] - Math.Sign(pick[1] - pe[1]) * bw / 2, "KT");
                }
            }
            d.T(pick[0], pick[1], lb, 2.2, 'c', 'm', g.AlongX ? 90 : 0);
            oc.B.Add(g.AlongX ? Box(pick[0], pick[1], bw, bh) : Box(pick[0], pick[1], bh, bw));
        }

        static Dwg Plan(Mong it, Data dt, int lop, double S)
        {
            // Draws one layer: 0 bottom, 1 top without extra, 2 extra.
            var d = new Dwg(S);
            bool top = lop > 0;
            var oc = new Occ();
            // G groups are marked top as well, so layer 1 must exclude Extra to keep them on their
            // own plan.
            var gs = dt.G.Where(g => (lop == 0 && !g.Top) || (lop == 1 && g.Top && !g.Extra) || (lop == 2 && g.Extra)).ToList();
            // The plan extent covers the axes and every group's bar and spread ranges, starting
            // from 0 when either list is empty. The loop below widens it to the edges and panels.
            double x0 = Math.Min(dt.TX.Count > 0 ? dt.TX.Min(t => t.Item2) : 0, dt.G.Count > 0 ? dt.G.Min(g => g.AlongX ? g.S1 : g.P1) : 0), x1 = Math.Max(dt.TX.Count > 0 ? dt.TX.Max(t => t.Item2) : 0, dt.G.Count > 0 ? dt.G.Max(g => g.AlongX ? g.S2 : g.P2) : 0);
            double y0 = Math.Min(dt.TY.Count > 0 ? dt.TY.Min(t => t.Item2) : 0, dt.G.Count > 0 ? dt.G.Min(g => g.AlongX ? g.P1 : g.S1) : 0), y1 = Math.Max(dt.TY.Count > 0 ? dt.TY.Max(t => t.Item2) : 0, dt.G.Count > 0 ? dt.G.Max(g => g.AlongX ? g.P2 : g.S2) : 0);
            foreach (var mp in dt.Mep.Concat(dt.Osan)) { x0 = Math.Min(x0, Math.Min(mp[0], mp[2])); x1 = Math.Max(x1, Math.Max(mp[0], mp[2])); y0 = Math.Min(y0, Math.Min(mp[1], mp[3])); y1 = Math.Max(y1, Math.Max(mp[1], mp[3])); }
            // Axis lines reach 12S beyond the extent; the reserved bands and the title are placed
            // relative to that.
            double off = 12 * S;                 // khoảng vươn của đường trục ra ngoài mặt bằng
            foreach (var mp in dt.Mep) d.L(mp[0], mp[1], mp[2], mp[3], "BT");
            foreach (var mp in dt.Osan) d.R(mp[0], mp[1], mp[2], mp[3], "BT", "DASHED");
            bool wdt = Ctx.G("kcGcSan") > 0;
            // Openings are drawn only in kcGcSan mode, and first, so later labels avoid them.
            if (wdt) DrawHoles(d, dt, S, oc);
            {
                // điểm gốc ẩn: tên sàn, lớp và tọa độ gốc trục
                double gx = dt.TX.Count > 0 ? dt.TX[0].Item2 : 0, gy = dt.TY.Count > 0 ? dt.TY[0].Item2 : 0;
                // Text on layer "MBTIM" at the first X and Y axes (or 0) records the slab name,
                // layer and origin in a "GOC:" string.
                d.T(gx, gy, "GOC:" + it.Name + ":" + lop + ":" + I(gx) + ":" + I(gy), 1, 'l', 'b', 0, "MBTIM");
                double nm = 0;
                // The default mode draws bubbles at both ends of every axis with the standard
                // chain dimensions. kcGcSan mode staggers bubbles of close axes and uses ChainGc.
                if (!wdt)
                {
                    foreach (var x in dt.TX) { d.L(x.Item2, y0 - off, x.Item2, y1 + off, "TRUC", "CENTER"); d.AxisBubble(x.Item2, y1 + off + d.BubR, x.Item1); d.AxisBubble(x.Item2, y0 - off - d.BubR, x.Item1); }
                    foreach (var y in dt.TY) { d.L(x0 - off, y.Item2, x1 + off, y.Item2, "TRUC", "CENTER"); d.AxisBubble(x0 - off - d.BubR, y.Item2, y.Item1); d.AxisBubble(x1 + off + d.BubR, y.Item2, y.Item1); }
                    double bzH = 4 * d.BubR + 12 * S;   // dải dành cho bóng trục + kích thước
                    double big = 1e6;
                    // Four very large boxes reserve the bands holding bubbles and dimensions on
                    // every side, so no label is placed there.
                    oc.B.Add(new[] { -big, y1 + off, big, y1 + off + bzH });
                    oc.B.Add(new[] { -big, y0 - off - bzH, big, y0 - off });
                    oc.B.Add(new[] { x0 - off - bzH, -big, x0 - off, big });
                    oc.B.Add(new[] { x1 + off, -big, x1 + off + bzH, big });
                    if (dt.TX.Count > 1) d.ChainH(dt.TX.Select(t => t.Item2).OrderBy(v => v).ToList(), y1 + off, y1 + off + 2 * d.BubR + 6 * S);
                    if (dt.TY.Count > 1) d.ChainV(dt.TY.Select(t => t.Item2).OrderBy(v => v).ToList(), x0 - off, x0 - off - 2 * d.BubR - 6 * S);
                }
                else
                {
                    // trục gần nhau: bóng trục so le theo bậc để không chồng nhau
                    double lg = 2 * d.BubR + .5 * S;
                    // Close axes (nearer than one bubble diameter) get increasing levels, and each
                    // level moves the line end and bubbles out by lg.
                    var tx = dt.TX.OrderBy(t => t.Item2).ToList(); var lx = Levels(tx.Select(t => t.Item2).ToList(), 2 * d.BubR - .01);
                    var ty = dt.TY.OrderBy(t => t.Item2).ToList(); var ly = Levels(ty.Select(t => t.Item2).ToList(), 2 * d.BubR - .01);
                    for (int i = 0; i < tx.Count; i++)
                    {
                        double x = tx[i].Item2, q = lx[i] * lg;
                        d.L(x, y0 - off - q, x, y1 + off + q, "TRUC", "CENTER");
                        d.AxisBubble(x, y1 + off + q + d.BubR, tx[i].Item1);
                        d.AxisBubble(x, y0 - off - q - d.BubR, tx[i].Item1);
                    }
                    for (int i = 0; i < ty.Count; i++)
                    {
                        double y = ty[i].Item2, q = ly[i] * lg;
                        d.L(x0 - off - q, y, x1 + off + q, y, "TRUC", "CENTER");
                        d.AxisBubble(x0 - off - q - d.BubR, y, ty[i].Item1);
                        d.AxisBubble(x1 + off + q + d.BubR, y, ty[i].Item1);
                    }
                    double gH = tx.Count > 0 ? lx.Max() : 0, gV = ty.Count > 0 ? ly.Max() : 0;
                    // nm moves the title down by the deepest X stagger so it clears the lower
                    // bubbles.
                    nm = gH * lg;
                    // The reserved bands grow with the deepest stagger level in each direction.
                    double bzH = 4 * d.BubR + 12 * S + gH * lg + 12 * S;
                    double bzV = 4 * d.BubR + 12 * S + gV * lg + 12 * S;
                    double big = 1e6;
                    oc.B.Add(new[] { -big, y1 + off, big, y1 + off + bzH });
                    oc.B.Add(new[] { -big, y0 - off - bzH, big, y0 - off });
                    oc.B.Add(new[] { x0 - off - bzV, -big, x0 - off, big });
                    oc.B.Add(new[] { x1 + off, -big, x1 + off + bzV, big });
                    if (tx.Count > 1) ChainGc(d, tx.Select(t => t.Item2).ToList(), y1 + off, y1 + off + 2 * d.BubR + 6 * S + gH * lg, true, S);
                    if (ty.Count > 1) ChainGc(d, ty.Select(t => t.Item2).ToList(), x0 - off, x0 - off - 2 * d.BubR - 6 * S - gV * lg, false, S);
                }
                // All groups' bars are drawn before any lines or labels, so every label sees all
                // bars. Then come distribution lines, marks, group labels, and finally labels
                // along P groups.
                var gls = gs.Select(g => DrawBars(d, g, S, oc)).ToList();
                for (int i = 0; i < gs.Count; i++) if (gs[i].K != 'P') DrawDist(d, gs[i], gls[i], S, oc);
                for (int i = 0; i < gs.Count; i++) DrawMarks(d, gs[i], gls[i], S, oc);
                for (int i = 0; i < gs.Count; i++) if (gs[i].K != 'P') DrawLabel(d, gs[i], gls[i], S, oc);
                for (int i = 0; i < gs.Count; i++) if (gs[i].K == 'P') DrawLabelAlong(d, gs[i], gls[i], S, oc);
                // Thickness labels are placed last, inside their areas, and avoid everything drawn
                // before them.
                if (wdt) DrawThick(d, dt, S, oc);
                // The title sits below the lower bubbles, and the subtitle appears only in kcGcSan
                // mode.
                d.Title((x0 + x1) / 2, y0 - off - 2 * d.BubR - 14 * S - nm, (lop == 2 ? "MẶT BẰNG THÉP SÀN GIA CƯỜNG LỚP TRÊN" : "MẶT BẰNG THÉP SÀN LỚP " + (top ? "TRÊN" : "DƯỚI")) + (dt.Ten != "" ? " - " + dt.Ten.ToUpper(System.Globalization.CultureInfo.CurrentCulture) : ""), wdt ? SubTitle(dt) : null);
            }
            return d;
        }

        /// <summary>Dòng phụ đề: cao độ sàn + các chiều dày sàn.</summary>
        static string SubTitle(Data dt)
        {
            // The subtitle joins the elevation (when CAODO was read) and the ascending distinct
            // DayO thicknesses, e.g. "(… ; SÀN DÀY h = 150, 200 mm)". It is null when there is
            // neither.
            var qp = new List<string>();
            if (!double.IsNaN(dt.CaoDo)) qp.Add("CAO ĐỘ SÀN " + Dwg.FmtElev(dt.CaoDo));
            if (dt.DayO.Count > 0)
            {
                var base1 = dt.DayO.Select(p => p[0]).Distinct().OrderBy(v => v).ToList();
                qp.Add("SÀN DÀY h = " + string.Join(", ", base1.Select(I)) + " mm");
            }
            return qp.Count == 0 ? null : "(" + string.Join("; ", qp) + ")";
        }

        /// <summary>Dòng dẫn từ điểm ghim tới mép hộp chữ, kèm chấm tại điểm ghim.</summary>
        static void Lead(Dwg d, Occ oc, double[] pin, double[] pout, double w, double h)
        {
            // The pin is clamped into the text box to find the nearest box point. A pin already
            // inside the box gets no leader and no dot.
            var b = Box(pout[0], pout[1], w, h);
            double cx = Math.Max(b[0], Math.Min(pin[0], b[2])), cy = Math.Max(b[1], Math.Min(pin[1], b[3]));
            if ((cx - pin[0]) * (cx - pin[0]) + (cy - pin[1]) * (cy - pin[1]) < 1e-6) return;
            d.L(pin[0], pin[1], cx, cy, "KT");
            d.C(pin[0], pin[1], 0.4 * d.S, "KT");
            // The leader is recorded so that later labels avoid crossing it.
            oc.L.Add(new[] { pin[0], pin[1], cx, cy });
        }
    }
}
