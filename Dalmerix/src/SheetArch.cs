/*
 * Turns visible model-space objects into padded SheetBox rectangles for sheet layout. Floor plans
 * come from storey regions, or from placed copies of the MEP base; other figures come from
 * clustering nearby objects and finding a heading text among them. Collect reads each entity's
 * extents, text and view key into It records inside one transaction. It lets plan regions claim
 * objects first and, when details or tables are requested, passes the unclaimed rest to Figures.
 * Name picks a title and scale, and Box attaches a Fig whose Key and Title are later matched by
 * FillCallouts; TitleOf names a finished sheet from its boxes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;

namespace TorvoLia
{
    /// <summary>
    /// Thu các hình kiến trúc (DTRKT) / điện nước (DTRDN) để dàn trang: mặt bằng theo vùng tầng (TANG / MBTD)
    /// hoặc bản sao nền điện nước; các hình khác là nhóm đối tượng liền nhau có dòng tên (MẶT CẮT…, MẶT ĐỨNG…,
    /// CHI TIẾT…, BẢNG…, SƠ ĐỒ…). Tỉ lệ lấy từ chữ "TL 1:x" trong hình, không có thì theo cỡ chữ tên (5 mm giấy).
    /// </summary>
    public static class SheetArch
    {
        /// <summary>Một hình: các đối tượng của nó (Ids) — gắn vào SheetBox.Tag.</summary>
        public class Fig
        {
            public List<ObjectId> Ids = new List<ObjectId>();
            /// <summary>
            /// Key is the first VNM_VIEW string among the members, or the title when none has one;
            /// FillCallouts matches callout targets against it.
            /// </summary>
            public string Kind = "", Key = "";
        }

        /// <summary>
        /// One entity's visual extents, plus text and height when it is DBText or MText. Grp stays
        /// -1 while unclaimed; a plan region sets it to int.MaxValue so that Figures only receives
        /// objects with Grp &lt; 0.
        /// </summary>
        sealed class It { public ObjectId Id; public double X0, Y0, X1, Y1; public string Txt; public double H; public string View; public int Grp = -1; public double Cx { get { return (X0 + X1) / 2; } } public double Cy { get { return (Y0 + Y1) / 2; } } }

        /// <summary>
        /// Standard scale denominators; Name snaps a scale guessed from text height to the nearest
        /// one by log ratio.
        /// </summary>
        static readonly double[] Std = { 1, 2, 5, 10, 20, 25, 50, 75, 100, 125, 150, 200, 250, 500, 1000 };
        /// <summary>
        /// Headings are compared as prefixes of Plain text; the trailing space in "BANG " requires
        /// another word to follow.
        /// </summary>
        static readonly string[] ArchHeads = { "MAT BANG", "MAT CAT", "MAT DUNG", "CHI TIET", "BANG ", "THONG KE", "SO DO", "PHOI CANH", "TRIEN KHAI" };
        static readonly string[] DnHeads = { "MAT BANG", "SO DO", "BANG ", "THONG KE", "THUYET MINH", "CHU THICH", "KY HIEU", "CHI TIET" };
        /// <summary>
        /// Matches notes such as "TL 1:100" or "TỈ LỆ: 1/50" at line start or after whitespace;
        /// group 1 is the denominator, which may be decimal.
        /// </summary>
        static readonly Regex TlRx = new Regex(@"(?:^|\s)(?:TL|TỈ LỆ|TI LE)\s*:?\s*1\s*[:/]\s*(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);

        // chữ bỏ mã gạch chân / gạch trên %%U, %%O
        static string Bare(string s) { return Regex.Replace(s ?? "", "%%[UuOo]", "").Trim(); }
        /// <summary>
        /// All heading and key comparisons go through this, so titles and callouts are matched in
        /// the same normalised form.
        /// </summary>
        static string Plain(string s) { return DnText.Plain(Bare(s)).Trim(); }
        // tên hình bỏ phần "(đoạn i/n)", "(phần i/n)", "(ghi chú)" mà SheetPacker thêm khi tách
        static string Whole(string title) { return Regex.Replace(title ?? "", @" \((đoạn|phần) \d+/\d+\)$| \(ghi chú\)$", ""); }
        /// <summary>
        /// Tables are gated by o.Tables rather than o.Details and get the kind "BẢNG".
        /// </summary>
        static bool Table(string plainTitle) { return plainTitle.StartsWith("BANG ") || plainTitle.StartsWith("THONG KE"); }

        /// <summary>
        /// Returns plan boxes first, ordered by region elevation, then figure boxes; each box's
        /// Order is its final index. Notes about unnamed groups are appended to problems.
        /// </summary>
        public static List<SheetBox> Collect(Database db, Project prj, SheetCmds.Opt o, List<string> problems)
        {
            var its = new List<It>();
            var plans = new List<Tuple<SheetBox, double>>();
            // Layer prefix from settings; when it is empty, no layer is excluded by prefix.
            string kc = Ctx.GS("layPre") ?? "";
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in Acad.ModelSpace(tr, db))
                {
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    // Viewports, hidden objects, and objects carrying the layout's own xdata or
                    // page layer are skipped, so a rerun does not collect earlier sheet output.
                    if (e == null || e is Viewport || !e.Visible) continue;
                    if (Has(e, SheetCmds.SetApp) || string.Equals(e.Layer, SheetShop.PageLayer, StringComparison.OrdinalIgnoreCase)) continue;
                    // An entity counts as MEP by DnCad xdata or a "DN-" layer; only the discipline
                    // selected by o.Dn is kept.
                    bool dn = Has(e, DnCad.App) || (e.Layer ?? "").StartsWith("DN-", StringComparison.OrdinalIgnoreCase);
                    if (dn != o.Dn) continue;
                    // hình, bảng và khung mặt bằng kết cấu thuộc bộ DTR
                    if (!o.Dn && (Has(e, "VNM_CT") || Has(e, "VNM_TK") || (kc != "" && (e.Layer ?? "").StartsWith(kc, StringComparison.OrdinalIgnoreCase)))) continue;
                    // Extents drive all region and cluster tests, so entities without extents
                    // cannot be placed and are dropped.
                    var ext = SheetShop.VisualExtents(tr, e);
                    if (!ext.HasValue) continue;
                    var x = ext.Value;
                    var it = new It { Id = id, X0 = x.MinPoint.X, Y0 = x.MinPoint.Y, X1 = x.MaxPoint.X, Y1 = x.MaxPoint.Y };
                    var t = e as DBText; var m = e as MText;
                    if (t != null) { it.Txt = t.TextString; it.H = t.Height; }
                    else if (m != null) { it.Txt = m.Text; it.H = m.TextHeight; }
                    // The first string value (code 1000) in VNM_VIEW xdata is the view key;
                    // Figures groups equal keys and Box uses one as Fig.Key.
                    using (var rb = e.GetXDataForApplication("VNM_VIEW"))
                        if (rb != null) foreach (TypedValue tv in rb) if (tv.TypeCode == 1000) { it.View = Convert.ToString(tv.Value, CultureInfo.InvariantCulture); break; }
                    its.Add(it);
                }
                // vùng mặt bằng: bản sao nền điện nước, hoặc vùng tầng kiến trúc
                var regions = new List<Tuple<double[], string, double>>();
                // Copy bounds are shifted by Dx/Dy to where the copy sits. Elevation is 0 for
                // every copy, so the stable sort later keeps this floor-then-system order.
                if (o.Dn) foreach (var c in DnCad.Copies(tr, db).OrderBy(c => c.Floor).ThenBy(c => c.Sys))
                        regions.Add(Tuple.Create(new[] { c.X0 + c.Dx, c.Y0 + c.Dy, c.X1 + c.Dx, c.Y1 + c.Dy }, "MẶT BẰNG " + DnCad.SysTitle(c.Sys) + " " + c.Floor.ToUpper(CultureInfo.CurrentCulture), 0.0));
                else
                {
                    var own = MbtdCmds.OwnStoreys(prj);
                    var st = Storeys.Get(prj).Where(s => s.HasRegion && MbtdCmds.ArchStorey(s, own)).ToList();
                    // Storeys being drawn are added unless an already listed storey has an origin
                    // within 1 unit in both X and Y.
                    if (MbtdCmds.DrawnStoreys != null) st.AddRange(MbtdCmds.DrawnStoreys.Where(s => s.HasRegion && !st.Any(q => Math.Abs(q.X0 - s.X0) < 1 && Math.Abs(q.Y0 - s.Y0) < 1)));
                    foreach (var s in st) regions.Add(Tuple.Create(new[] { s.X0, s.Y0, s.X1, s.Y1 }, "MẶT BẰNG " + s.Name.ToUpper(CultureInfo.CurrentCulture), s.Elev));
                }
                // Everything after this works on the It records only, so committing here is
                // enough.
                tr.Commit();
                if (o.Plans)
                    foreach (var rg in regions)
                    {
                        var r = rg.Item1;
                        double w = r[2] - r[0], h = r[3] - r[1];
                        // đối tượng có tâm trong vùng (nới 2% hai bên, 12% phía dưới cho tên hình)
                        var mine = its.Where(q => q.Grp < 0 && q.Cx >= r[0] - .02 * w && q.Cx <= r[2] + .02 * w && q.Cy >= r[1] - .12 * h && q.Cy <= r[3] + .02 * h).ToList();
                        if (mine.Count == 0) continue;
                        // Claimed objects are excluded from later regions, so where regions
                        // overlap the earlier one in the list wins.
                        foreach (var q in mine) q.Grp = int.MaxValue;
                        string title; double sc; string lab;
                        Name(mine, o.Dn ? DnHeads : ArchHeads, out title, out sc, out lab);
                        // A heading is used only if it is a plan heading; otherwise the region's
                        // generated name is the title.
                        if (title == null || !Plain(title).StartsWith("MAT BANG")) title = rg.Item2;
                        // Without a TL note the plan is fixed at 1:100 and the height-based guess
                        // from Name is discarded.
                        if (lab == null) { sc = 100; }
                        plans.Add(Tuple.Create(Box(mine, title, sc, lab, true, "MẶT BẰNG"), rg.Item3));
                    }
            }
            // OrderBy is stable, so regions with equal elevation keep their list order.
            var boxes = plans.OrderBy(p => p.Item2).Select(p => p.Item1).ToList();
            if (o.Details || o.Tables) boxes.AddRange(Figures(its.Where(q => q.Grp < 0).ToList(), o, problems));
            for (int i = 0; i < boxes.Count; i++) boxes[i].Order = i;
            return boxes;
        }

        /// <summary>
        /// True when the entity has any xdata registered under the application name.
        /// </summary>
        static bool Has(Entity e, string app) { using (var rb = e.GetXDataForApplication(app)) return rb != null; }

        // tên hình: chữ lớn nhất mở đầu bằng một loại hình; tỉ lệ: chữ TL 1:x, không có thì cỡ chữ tên / 5
        static void Name(List<It> g, string[] heads, out string title, out double sc, out string lab)
        {
            title = null; sc = 0; lab = null;
            var txt = g.Where(q => q.Txt != null && q.Txt.Trim() != "").ToList();
            // The scale note is taken from the first matching text in list order, and only when
            // its value parses as positive.
            var tl = txt.Select(q => TlRx.Match(q.Txt)).FirstOrDefault(mm => mm.Success);
            double v;
            if (tl != null && double.TryParse(tl.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0) { sc = v; lab = "1:" + tl.Groups[1].Value; }
            // The title is the tallest text that starts with a heading.
            var cand = txt.Where(q => heads.Any(hd => Plain(q.Txt).StartsWith(hd))).OrderByDescending(q => q.H).FirstOrDefault();
            // With no heading, title stays null while sc and lab may still hold a TL value, or
            // stay 0 and null.
            if (cand == null) return;
            title = Bare(cand.Txt);
            // Example: title height 350 gives raw 70; |log(75/70)| ≈ 0.07 is smaller than
            // |log(70/50)| ≈ 0.34, so the scale is 75.
            if (sc <= 0) { double raw = cand.H / 5; sc = Std.OrderBy(s => Math.Abs(Math.Log(s / Math.Max(raw, 1e-6)))).First(); }
        }

        static SheetBox Box(List<It> g, string title, double sc, string lab, bool plan, string kind)
        {
            // Padding of 3 mm on paper expressed in model units; at scale 100 that is 300 on every
            // side.
            double m = 3 * sc;
            var fig = new Fig { Kind = kind, Key = g.Select(q => q.View).FirstOrDefault(v => v != null) ?? title };
            fig.Ids.AddRange(g.Select(q => q.Id));
            return new SheetBox
            {
                X0 = g.Min(q => q.X0) - m, Y0 = g.Min(q => q.Y0) - m, X1 = g.Max(q => q.X1) + m, Y1 = g.Max(q => q.Y1) + m,
                Scale = sc, ScaleLabel = lab, Plan = plan, Title = title, Group = plan ? "" : kind + "|" + title, Tag = fig
            };
        }

        // Các hình ngoài mặt bằng: gom đối tượng liền nhau (khe ≤ 500), nhóm có tên thành hình, nhóm không tên
        // nhập vào hình có tên gần nhất trong 20 mm giấy.
        static List<SheetBox> Figures(List<It> its, SheetCmds.Opt o, List<string> problems)
        {
            // Bounding boxes whose gap is at most 500 model units on both axes join one cluster.
            const double gap = 500;
            int n = its.Count;
            var par = Enumerable.Range(0, n).ToArray();
            // Union-find root lookup with path compression.
            Func<int, int> find = null; find = i => par[i] == i ? i : (par[i] = find(par[i]));
            // Sweeping in X0 order lets the inner loop stop once a candidate starts beyond p's
            // right edge plus the gap.
            var ord = Enumerable.Range(0, n).OrderBy(i => its[i].X0).ToArray();
            for (int a = 0; a < n; a++)
            {
                var p = its[ord[a]];
                for (int b = a + 1; b < n && its[ord[b]].X0 <= p.X1 + gap; b++)
                {
                    var q = its[ord[b]];
                    if (q.Y0 <= p.Y1 + gap && p.Y0 <= q.Y1 + gap) par[find(ord[a])] = find(ord[b]);
                }
            }
            // cùng một hình vẽ (VNM_VIEW) thì chung nhóm
            var byView = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Objects sharing a view key are joined even when far apart; the first index seen for
            // a key acts as the anchor.
            for (int i = 0; i < n; i++)
                if (its[i].View != null) { int f; if (byView.TryGetValue(its[i].View, out f)) par[find(i)] = find(f); else byView[its[i].View] = i; }
            var groups = Enumerable.Range(0, n).GroupBy(find).Select(g => g.Select(i => its[i]).ToList()).ToList();
            var heads = o.Dn ? DnHeads : ArchHeads;
            var figs = new List<Tuple<List<It>, string, double, string>>();
            var loose = new List<List<It>>();
            foreach (var g in groups)
            {
                // nhiều tên trong một nhóm: mỗi đối tượng về tên gần nhất (ưu tiên tên nằm dưới nó)
                var titles = g.Where(q => q.Txt != null && heads.Any(hd => Plain(q.Txt).StartsWith(hd))).ToList();
                double hmax = titles.Count > 0 ? titles.Max(q => q.H) : 0;
                // Only headings at least 80% as tall as the tallest are kept, e.g. 400 or taller
                // when the tallest is 500, so small heading-like texts do not split a figure.
                titles = titles.Where(q => q.H >= .8 * hmax).ToList();
                if (titles.Count == 0) { loose.Add(g); continue; }
                var parts = titles.ToDictionary(t => t, t => new List<It>());
                foreach (var q in g)
                {
                    // Manhattan distance to each title centre, with the vertical part tripled when
                    // the object's centre lies below the title's bottom, so objects attach to a
                    // title beneath them.
                    var best = titles.OrderBy(t => Math.Abs(q.Cx - t.Cx) + (q.Cy < t.Y0 ? 3 : 1) * Math.Abs(q.Cy - t.Cy)).First();
                    parts[best].Add(q);
                }
                foreach (var kv in parts)
                {
                    string title; double sc; string lab;
                    Name(kv.Value, heads, out title, out sc, out lab);
                    // Fallback when no heading is found in the part: the key text becomes the
                    // title and the scale is 1.
                    if (title == null) { title = Bare(kv.Key.Txt); sc = 1; }
                    figs.Add(Tuple.Create(kv.Value, title, sc, lab));
                }
            }
            // nhóm không tên: nhập dần vào hình gần nhất trong 20 mm giấy (hình lớn lên thì xét lại các nhóm còn lại)
            for (bool grew = true; grew && loose.Count > 0; )
            {
                grew = false;
                foreach (var g in loose.ToList())
                {
                    double x0 = g.Min(q => q.X0), y0 = g.Min(q => q.Y0), x1 = g.Max(q => q.X1), y1 = g.Max(q => q.Y1);
                    Tuple<List<It>, string, double, string> host = null; double bd = double.MaxValue;
                    foreach (var f in figs)
                    {
                        double fx0 = f.Item1.Min(q => q.X0), fy0 = f.Item1.Min(q => q.Y0), fx1 = f.Item1.Max(q => q.X1), fy1 = f.Item1.Max(q => q.Y1);
                        // The gap is the larger of the X and Y separations between the boxes, 0
                        // when they overlap; it is accepted within 20 mm on paper, e.g. 1000 units
                        // at scale 50, and the nearest accepted figure wins.
                        double dx = Math.Max(0, Math.Max(fx0 - x1, x0 - fx1)), dy = Math.Max(0, Math.Max(fy0 - y1, y0 - fy1)), d = Math.Max(dx, dy);
                        if (d <= 20 * f.Item3 && d < bd) { bd = d; host = f; }
                    }
                    if (host != null) { host.Item1.AddRange(g); loose.Remove(g); grew = true; }
                }
            }
            // Groups still loose here are not placed on any sheet; only their count is reported.
            int lost = loose.Count;
            if (lost > 0) problems.Add("Lưu ý: " + lost + " nhóm đối tượng không có tên hình (MẶT CẮT…, MẶT ĐỨNG…, CHI TIẾT…) — không đưa lên tờ.");
            // Sort order of figure kinds; titles matching none of them sort last (99).
            var kinds = new[] { "MAT BANG", "MAT DUNG", "MAT CAT", "PHOI CANH", "SO DO", "CHI TIET", "TRIEN KHAI", "THUYET MINH", "CHU THICH", "KY HIEU", "BANG ", "THONG KE" };
            var outp = new List<SheetBox>();
            foreach (var f in figs.OrderBy(f => Array.FindIndex(kinds, k => Plain(f.Item2).StartsWith(k)) is int k && k >= 0 ? k : 99)
                                  .ThenByDescending(f => Math.Round(f.Item1.Max(q => q.Y1) / 1000)).ThenBy(f => f.Item1.Min(q => q.X0)))
            {
                bool tab = Table(Plain(f.Item2));
                if (tab ? !o.Tables : !o.Details) continue;
                var w = f.Item2.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Non-table kind is the first two words of the title, e.g. "MẶT CẮT A-A" gives
                // "MẶT CẮT".
                string kind = tab ? "BẢNG" : string.Join(" ", w.Take(Math.Min(2, w.Length))).ToUpper(CultureInfo.CurrentCulture);
                outp.Add(Box(f.Item1, f.Item2, f.Item3, f.Item4, false, kind));
            }
            return outp;
        }

        /// <summary>Tên tờ: các tên hình trên tờ (bỏ phần đoạn / phần), phần chữ đầu chung chỉ ghi một lần; tối đa 90 ký tự.</summary>
        public static string TitleOf(Sheet s)
        {
            // Split suffixes are removed first, so the pieces of one figure count once.
            var ts = s.Boxes.Select(b => Whole(b.Title)).Where(t => t != "").Distinct().ToList();
            if (ts.Count == 0) return "";
            var w0 = ts[0].Split(' ');
            int n = 0;
            while (ts.Count > 1 && n < w0.Length - 1 && ts.All(t => { var w = t.Split(' '); return w.Length > n + 1 && w[n] == w0[n]; })) n++;
            var pre = n == 0 ? "" : string.Join(" ", w0.Take(n)) + " ";
            var r = ts[0] + string.Concat(ts.Skip(1).Select(t => "; " + t.Substring(pre.Length)));
            // Longer results are cut to 87 characters plus an ellipsis.
            return r.Length <= 90 ? r : r.Substring(0, 87) + "…";
        }

        /// <summary>
        /// Ghi số tờ vào các chỉ dẫn chi tiết (XData VNM_CALLOUT hoặc lớp KT-CHIDAN): chuỗi đầu trong XData
        /// (hoặc chữ của chỉ dẫn) là tên / khoá hình được chỉ tới; tìm tờ chứa hình đó rồi ghi "XEM BẢN VẼ số-tờ".
        /// </summary>
        public static int FillCallouts(Database db, List<Sheet> sheets)
        {
            // Both the Fig key and the title are indexed for each box; matches pick the first
            // entry, so earlier sheets take precedence.
            var where = new List<Tuple<string, string>>();      // (khoá / tên hình đã bỏ dấu, số tờ)
            foreach (var s in sheets)
                foreach (var b in s.Boxes)
                {
                    var f = b.Tag as Fig;
                    if (f != null && f.Key != "") where.Add(Tuple.Create(Plain(f.Key), s.No));
                    where.Add(Tuple.Create(Plain(Whole(b.Title)), s.No));
                }
            // Matches "XEM BẢN VẼ" plus an optional following token such as an old sheet number,
            // so that part can be stripped or replaced.
            var see = new Regex(@"XEM\s+(BẢN VẼ|BAN VE)\s*\S*", RegexOptions.IgnoreCase);
            int n = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in Acad.ModelSpace(tr, db))
                {
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null) continue;
                    string target = null;
                    using (var rb = e.GetXDataForApplication("VNM_CALLOUT"))
                        if (rb != null) foreach (TypedValue tv in rb) if (tv.TypeCode == 1000) { target = Convert.ToString(tv.Value, CultureInfo.InvariantCulture); break; }
                    // Only objects with VNM_CALLOUT xdata or on the KT-CHIDAN layer are callouts.
                    if (target == null && !string.Equals(e.Layer, "KT-CHIDAN", StringComparison.OrdinalIgnoreCase)) continue;
                    var t = e as DBText; var m = e as MText; var br = e as BlockReference;
                    // Without xdata the target is the text minus any existing reference; a block
                    // reference without xdata gets null and is skipped.
                    if (target == null) target = t != null ? see.Replace(t.TextString, "") : m != null ? see.Replace(m.Text, "") : null;
                    if (string.IsNullOrWhiteSpace(target)) continue;
                    string key = Plain(target);
                    // Exact match first; otherwise an entry starting with the key, or a key longer
                    // than 3 characters that starts with an entry.
                    var hit = where.FirstOrDefault(w => w.Item1 == key) ?? where.FirstOrDefault(w => w.Item1.StartsWith(key) || (key.Length > 3 && key.StartsWith(w.Item1)));
                    if (hit == null) continue;
                    string txt = "XEM BẢN VẼ " + hit.Item2;
                    bool done = false;
                    if (br != null)
                        foreach (ObjectId aid in br.AttributeCollection)
                        {
                            var a = tr.GetObject(aid, OpenMode.ForRead) as AttributeReference;
                            if (a == null) continue;
                            string tg = Plain(a.Tag);
                            // Attributes whose Plain tag contains TO or SHEET get just the sheet
                            // number; those with BANVE in the tag, or text already holding a
                            // reference, get the full phrase.
                            if (tg.Contains("TO") || tg.Contains("SHEET") || tg.Contains("BANVE") || see.IsMatch(a.TextString ?? ""))
                            { a.UpgradeOpen(); a.TextString = tg.Contains("TO") || tg.Contains("SHEET") ? hit.Item2 : txt; done = true; }
                        }
                    else if (t != null)
                    { t.UpgradeOpen(); t.TextString = see.IsMatch(t.TextString) ? see.Replace(t.TextString, txt) : (t.TextString.Trim() + " — " + txt).Trim(' ', '—'); done = true; }
                    else if (m != null)
                    { m.UpgradeOpen(); m.Contents = see.IsMatch(m.Contents) ? see.Replace(m.Contents, txt) : m.Contents + "\\P" + txt; done = true; }
                    // n counts entities changed, not attributes, so a block with several updated
                    // attributes counts once and a block with no matching attribute not at all;
                    // DBText is rewritten in place or the phrase appended after a dash, and MText
                    // gets it as a new paragraph.
                    if (done) n++;
                }
                // Commit is what saves the upgraded texts and attributes.
                tr.Commit();
            }
            return n;
        }
    }
}
