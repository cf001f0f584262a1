/*
 * Collects rebar data from the drawing's foundation, beam and body models into a shared
 * tab-separated text file, and later reads one or more such files to optimise cutting per diameter
 * and export an Excel workbook. -XTHEP appends one line per bar with fifteen fields, and Read
 * parses those same fields back by position, so the field order in Xuat and Read must stay in
 * step. CATTHEPN runs Read, then Solve, then builds the Mass and Bbs sheets together with the
 * CutCmds summary and pattern sheets, and writes them all through Xlsx.Save. Numbers use the
 * invariant culture in both directions, and F strips separator characters so text fields cannot
 * break the line layout.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using Doc = Autodesk.AutoCAD.ApplicationServices.Document;

namespace TorvoLia
{
    /// <summary>Cắt/uốn/khối lượng thép tổng hợp: móng + dầm + thân.
    /// Bước đo: -XTHEP ghi dữ liệu thép vào tệp → CATTHEPN đọc tệp
    /// → tối ưu chọn cây (dùng lại CutOpt) → Excel: bảng cắt uốn
    /// + ảnh hình (dùng lại ShapeImg), khối lượng và bảng tổng cây của toàn công trình.</summary>
    public class ThepTongHop
    {
        /// <summary>
        /// Resolved on each access, so it points at whichever document is active when the command
        /// runs.
        /// </summary>
        static Doc Doc => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        /// <summary>
        /// Used for every number written and parsed, so a file made under a comma-decimal locale
        /// reads back the same anywhere.
        /// </summary>
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>Đo thép của MÓNG / DẦM / THÂN rồi GHI THÊM
        /// vào cuối một TỆP dữ liệu dùng chung (có thể gọi lần lượt cho nhiều bộ/phần khác nhau)</summary>
        [CommandMethod("-XTHEP")]
        public void Xuat()
        {
            Doc d = Doc; var db = d.Database; var ed = d.Editor;
            // The opened project is passed to every BuildModel call below.
            var proj = Cmds.Open(db);
            var psr = ed.GetString(new PromptStringOptions("\nTệp dữ liệu thép (ghi thêm vào cuối): ") { AllowSpaces = true });
            if (psr.Status != PromptStatus.OK) return;
            // Surrounding quotes are trimmed so a pasted quoted path works; an empty path ends the
            // command without writing.
            string path = psr.StringResult.Trim().Trim('"'); if (path == "") return;
            var nm = ed.GetString(new PromptStringOptions("\nTên bộ / phần <" + Ctx.GS("name") + ">: ") { AllowSpaces = true });
            if (nm.Status != PromptStatus.OK) return;
            // Pressing Enter falls back to the project's "name" setting, which becomes the first
            // field of every line written.
            string bo = nm.StringResult.Trim() == "" ? Ctx.GS("name") : nm.StringResult.Trim();
            var ki = ed.GetKeywords(new PromptKeywordOptions("\nPhần [TatCa/Mong/Dam/Than] <TatCa>: ",
                "TatCa Mong Dam Than") { AllowNone = true });
            if (ki.Status == PromptStatus.Cancel) return;
            // Pressing Enter with no keyword selects all three parts.
            string which = ki.Status == PromptStatus.OK ? ki.StringResult : "TatCa";
            var sb = new StringBuilder(); int n = 0;
            // Holds item Ids already exported by an earlier model in this run, so an item present
            // in both the foundation and beam models is written only once.
            var seen = new HashSet<string>();
            Action<QModel> add = M =>
            {
                // Ids for the current model only, merged into seen after the loop, so several
                // groups of one model sharing an Id are all still written.
                var done = new HashSet<string>(); string kind;
                foreach (var gr in M.Gs)
                {
                    if (seen.Contains(gr.It.Id)) continue;
                    done.Add(gr.It.Id);
                    // Sloped "ovang" items get their own label; every other type takes its entry
                    // from the label table.
                    kind = gr.It.Type == "ovang" && VomDoc.On(gr.It.P) ? "Dải mái dốc" : Defs.Label[gr.It.Type];
                    foreach (var b in gr.R.Bars)
                    {
                        // Bars with no count or length, and groups with no members, produce no
                        // line.
                        if (b.N <= 0 || b.Len <= 0 || gr.N <= 0) continue;
                        // Fifteen tab-separated fields in the order Read expects: set, item, kind,
                        // member count, mark, diameter, shape type, dims joined by commas, text
                        // pieces joined by '|', length, count, joints, averaged flag, per-piece
                        // lengths, label.
                        sb.Append(string.Join("\t", new[]{F(bo), F(gr.It.Name), F(kind), gr.N.ToString(IC),
                            F(b.Mk), b.D.ToString(IC), b.Type ?? "",
                            string.Join(",", (b.Dims ?? new int[0]).Select(v => v.ToString(IC))),
                            b.Txt == null ? "" : string.Join("|", b.Txt.Select(F)),
                            b.Len.ToString(IC), b.N.ToString(IC), b.Nl.ToString(IC), b.Avg ? "1" : "0",
                            b.Lens == null ? "" : string.Join(",", b.Lens.Select(v => v.ToString(IC))),
                            F(b.Lab) })).Append("\n");
                        // Counts written lines for the closing message.
                        n++;
                    }
                }
                seen.UnionWith(done);
            };
            // Each part is built under its own context mode; the using block restores the mode
            // before the next part is built.
            if (which == "TatCa" || which == "Mong")
            { using (Ctx.Mode(false)) add(Cmds.BuildModel(db, proj, null, false, null)); }
            if (which == "TatCa" || which == "Dam")
            { using (Ctx.Mode(true)) add(Cmds.BuildModel(db, proj, null, true, null)); }
            if (which == "TatCa" || which == "Than")
            { using (Ctx.BodyMode(true)) add(Cmds.BuildModel(db, proj, null, true, null)); }
            try
            {
                // Creates the target folder first; any failure here or in the append is reported
                // and the command ends.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                // Appends rather than overwrites, so repeated runs for different sets accumulate
                // in one file; text is UTF-8 without a byte order mark.
                File.AppendAllText(path, sb.ToString(), new UTF8Encoding(false));
            }
            catch (System.Exception ex) { ed.WriteMessage("\nKhông ghi được tệp: " + ex.Message); return; }
            ed.WriteMessage("\nĐã ghi {0} số hiệu thép ({1}) vào {2}", n, bo, path);
        }

        /// <summary>
        /// Tabs and newlines would split fields or lines, and '|' separates text pieces, so each is
        /// replaced; null becomes empty.
        /// </summary>
        static string F(string s) => (s ?? "").Replace("\t", " ").Replace("\n", " ").Replace("|", "/");

        /// <summary>Một dòng dữ liệu thô: bộ / nguồn / loại / số cấu kiện + số hiệu đọc từ tệp (Bar).</summary>
        public class Row
        {
            public string Bo, Item, Kind; public int Ck; public Bar B;
            public Row() { }
        }
        /// <summary>
        /// Parses the lines written by Xuat from each file in turn. Lines with fewer than 15 fields
        /// are skipped; a non-numeric numeric field makes int.Parse throw.
        /// </summary>
        public static List<Row> Read(IEnumerable<string> files)
        {
            var rows = new List<Row>();
            foreach (var p in files)
                foreach (var ln in File.ReadAllLines(p, Encoding.UTF8))
                {
                    var c = ln.Split('\t');
                    if (c.Length < 15) continue;
                    // An empty field gives null; "2500,300" gives {2500, 300}.
                    Func<string, int[]> iv = s => s == "" ? null : s.Split(',').Select(v => int.Parse(v, IC)).ToArray();
                    // Missing dims become an empty array while missing Lens stay null, which Solve
                    // reads as "use Len and N". Mark and Key both take the mark field.
                    var b = new Bar { Mark = c[4], D = int.Parse(c[5], IC), Type = c[6], Dims = iv(c[7]) ?? new int[0],
                        Txt = c[8] == "" ? null : c[8].Split('|'), Len = int.Parse(c[9], IC), N = int.Parse(c[10], IC),
                        Nl = int.Parse(c[11], IC), Avg = c[12] == "1", Lens = iv(c[13]), Lab = c[14], Key = c[4] };
                    rows.Add(new Row { Bo = c[0], Item = c[1], Kind = c[2], Ck = int.Parse(c[3], IC), B = b });
                }
            return rows;
        }

        /// <summary>Đọc vài tệp (cách nhau bởi ';'), tối ưu CẢ NHÓM theo đường kính (cây 11,7 m mặc định) bằng CutOpt,
        /// xuất Excel: bảng cắt uốn + khối lượng + kế hoạch từng đường kính.</summary>
        [CommandMethod("CATTHEPN")]
        public void CatNhieu()
        {
            Doc d = Doc; var db = d.Database; var ed = d.Editor;
            Cmds.Open(db);
            var psr = ed.GetString(new PromptStringOptions("\nCác tệp dữ liệu thép (cách nhau bởi ;): ") { AllowSpaces = true });
            if (psr.Status != PromptStatus.OK) return;
            // Splits on ';' and drops quotes and blanks; every remaining path must exist or the
            // command stops before reading any of them.
            var files = psr.StringResult.Split(';').Select(s => s.Trim().Trim('"')).Where(s => s != "").ToList();
            var miss = files.Where(f => !File.Exists(f)).ToList();
            if (miss.Count > 0) { ed.WriteMessage("\nKhông thấy tệp: " + string.Join(", ", miss)); return; }
            // The default stock length is the Lmax setting in foundation mode; values under 1000
            // mm count as unset and become 11700.
            double stock; using (Ctx.Mode(false)) stock = Ctx.G("Lmax");
            if (stock < 1000) stock = 11700;
            var pd = ed.GetDistance(new PromptDistanceOptions("\nChiều dài cây thép (mm) <" + Calc.I(stock) + ">: ")
            { AllowNone = true, AllowNegative = false, AllowZero = false });
            if (pd.Status == PromptStatus.Cancel) return;
            // Enter keeps the default; a typed distance is rounded to whole millimetres.
            if (pd.Status == PromptStatus.OK) stock = Math.Round(pd.Value);
            var sfr = ed.GetString(new PromptStringOptions("\nTệp Excel: ") { AllowSpaces = true });
            if (sfr.Status != PromptStatus.OK) return;
            // Adds the .xlsx extension when it is missing.
            string xp = sfr.StringResult.Trim().Trim('"'); if (!xp.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) xp += ".xlsx";
            var rows = Read(files);
            if (rows.Count == 0) { ed.WriteMessage("\nTệp dữ liệu trống."); return; }
            var cut = Solve(rows, (int)stock);
            ed.WriteMessage("\n--- Bảng cắt thép tổng hợp ({0} số hiệu, cây {1} mm) ---", rows.Count, Calc.I(stock));
            // Need and Buy are in millimetres and shown in metres; Waste is a fraction shown as a
            // percent.
            foreach (var r in cut) ed.WriteMessage("\n  Ø{0,-3}: cần {1,9:0.00} m → {2,5} cây ({3,9:0.00} m), hao hụt {4:0.0} %",
                r.D, r.Need / 1000, r.Bars, r.Buy / 1000, r.Waste * 100);
            // The title joins the project name, each distinct set name in file order, and the
            // stock length.
            string nm = Ctx.GS("name") + " — " + string.Join(", ", rows.Select(q => q.Bo).Distinct()) + " — cây thép " + stock + " mm";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(xp)));
                // Workbook order: cutting summary, mass, bending schedule, then the pattern sheets
                // from CutCmds.
                var sheets = new List<XSheet> { CutCmds.SummarySheet(cut, (int)stock, nm), Mass(rows, nm),
                    Bbs(rows, nm) };
                sheets.AddRange(CutCmds.PatternSheets(cut, (int)stock, nm));
                Xlsx.Save(xp, null, sheets.ToArray());
            }
            catch (System.Exception ex) { ed.WriteMessage("\nKhông ghi được tệp Excel: {0}", ex.Message); return; }
            ed.WriteMessage("\nĐã xuất bảng cắt uốn thép tổng hợp: {0}", xp);
        }

        /// <summary>Gom theo đường kính: mỗi cấu kiện thêm các chiều dài Lens (nếu có) hoặc N thanh dài Len, giao CutOpt</summary>
        public static List<CutResult> Solve(List<Row> rows, int stock)
        {
            // Sorted by diameter, so results, console lines and summary rows run from smallest bar
            // up. Each row is expanded Ck times: with a Lens list each listed length becomes one
            // piece, otherwise N pieces of Len; Ck 3, N 4, Len 2500 gives 12 pieces of 2500 mm,
            // each labelled item-mark.
            var by = new SortedDictionary<int, List<CutPiece>>();
            foreach (var r in rows)
            {
                if (!by.TryGetValue(r.B.D, out var l)) by[r.B.D] = l = new List<CutPiece>();
                string lab = r.Item + "-" + r.B.Mk;
                for (int k = 0; k < r.Ck; k++)
                {
                    if (r.B.Lens != null && r.B.Lens.Length > 0)
                        foreach (int q in r.B.Lens) l.Add(new CutPiece { Len = q, Label = lab });
                    else
                        for (int j = 0; j < r.B.N; j++) l.Add(new CutPiece { Len = r.B.Len, Label = lab });
                }
            }
            // One CutOpt.Solve call per diameter with the stock length and that diameter's piece
            // list.
            return by.Select(kv => CutOpt.Solve(kv.Key, stock, kv.Value, 1000)).ToList();
        }

        /// <summary>Trang khối lượng: cột đường kính + Tổng, dòng cộng nhóm và tổng nhanh</summary>
        static XSheet Mass(List<Row> rows, string name)
        {
            // Columns are set, item, kind, member count, one per distinct diameter, then the
            // total; diameters 10, 12, 16 give S = 8, diameters in E to G and the total in H.
            var ds = rows.Select(q => q.B.D).Distinct().OrderBy(d => d).ToList();
            int last = 4 + ds.Count + 1, S = last; // số cột
            var cols = new List<double> { 34, 22, 14, 8 }; cols.AddRange(ds.Select(d => 11.0)); cols.Add(13);
            var s = new XSheet { Name = "Khối lượng", Cols = cols.ToArray(), Freeze = 4 };
            string Ls = Col(S);
            // The two title rows merge across to the total column; with the blank row and header
            // they form the four frozen rows.
            int r0 = s.Add(Xlsx.V("", 6)); s.Merges.Add("A" + r0 + ":" + Ls + r0);
            int r1 = s.Add(Xlsx.V("Công trình: " + name, 13)); s.Merges.Add("A" + r1 + ":" + Ls + r1);
            s.Add();
            var hd = new List<string> { "Bộ", "Cấu kiện", "Loại", "Số CK" };
            hd.AddRange(ds.Select(d => "Ø" + d)); hd.Add("Tổng (kg)");
            s.Add(hd.Select(v => Xlsx.V(v, 2)).ToArray());
            var groups = new List<int>();
            foreach (var bo in rows.Select(q => q.Bo).Distinct())
            {
                // gs and ge bracket one set's item rows so its subtotal SUM covers exactly those
                // rows.
                int gs = s.Next;
                foreach (var g in rows.Where(q => q.Bo == bo).GroupBy(q => q.Item))
                {
                    int rr = s.Next;
                    // Rows of a set are grouped by item; the member count shown is the first
                    // row's, while masses use each row's own Ck.
                    var cells = new List<XC> { Xlsx.V(bo, 1), Xlsx.V(g.Key, 10), Xlsx.V(g.First().Kind, 10), Xlsx.V(g.First().Ck, 5) };
                    // Mass per diameter is KgPer times Ck summed over the item's rows; zero cells
                    // stay blank.
                    foreach (int d in ds) { double kg = g.Where(q => q.B.D == d).Sum(q => q.B.KgPer * q.Ck); cells.Add(kg > 0 ? Xlsx.V(Math.Round(kg, 1), 4) : Xlsx.V(null, 1)); }
                    // Each formula also carries its computed value, so figures show before Excel
                    // recalculates.
                    cells.Add(Xlsx.Fm("SUM(E" + rr + ":" + Col(S - 1) + rr + ")", g.Sum(q => q.B.KgPer * q.Ck), 4));
                    s.Add(cells.ToArray());
                }
                int ge = s.Last;
                int rt = s.Next; var gr = new List<XC> { Xlsx.V("Cộng " + bo, 7), new XC { S = 7 }, new XC { S = 7 }, new XC { S = 7 } };
                var rowsOfBo = rows.Where(q => q.Bo == bo).ToList();
                // i runs from column E (5) to S; below S it maps to ds[i - 5], at S it is the row
                // total.
                for (int i = 5; i <= S; i++)
                    gr.Add(Xlsx.Fm("SUM(" + Col(i) + gs + ":" + Col(i) + ge + ")", i < S
                        ? rowsOfBo.Where(q => q.B.D == ds[i - 5]).Sum(q => q.B.KgPer * q.Ck) : rowsOfBo.Sum(q => q.B.KgPer * q.Ck), 11));
                s.Add(gr.ToArray()); s.Merges.Add("A" + rt + ":D" + rt); groups.Add(rt);
            }
            int rs = s.Next;
            var sm = new List<XC> { Xlsx.V("", 7), new XC { S = 7 }, new XC { S = 7 }, new XC { S = 7 } };
            // The grand total adds only the subtotal cells with '+', so item rows are not counted
            // twice.
            for (int i = 5; i <= S; i++)
                sm.Add(Xlsx.Fm(string.Join("+", groups.Select(r => Col(i) + r)), i < S
                    ? rows.Where(q => q.B.D == ds[i - 5]).Sum(q => q.B.KgPer * q.Ck) : rows.Sum(q => q.B.KgPer * q.Ck), 11));
            s.Add(sm.ToArray()); s.Merges.Add("A" + rs + ":D" + rs);
            return s;
        }
        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26: 1 is A, 26 is Z, and
        /// 28 gives m 1 → B, then i 1 → A, so AB.
        /// </summary>
        static string Col(int i) { string sname = ""; while (i > 0) { int m = (i - 1) % 26; sname = (char)('A' + m) + sname; i = (i - 1) / 26; } return sname; }

        /// <summary>Bảng cắt uốn: mỗi thanh một dòng — hình dạng (ảnh hình), dài 1 thanh,
        /// số lượng, TỔNG CHIỀU DÀI (công thức), và KHỐI LƯỢNG = kg/m × Tổng (công thức nhân).</summary>
        static XSheet Bbs(List<Row> rows, string name)
        {
            // Twelve columns A to L; the two title rows, blank row and header make the four frozen
            // rows.
            var s = new XSheet
            {
                Name = "Bảng cắt uốn",
                Cols = new[] { 14.0, 7, 7, 42, 12, 8, 7, 9, 11, 10, 12, 30 },
                Freeze = 4
            };
            int r0 = s.Add(Xlsx.V("", 6)); s.Merges.Add("A" + r0 + ":L" + r0);
            int r1 = s.Add(Xlsx.V("Công trình: " + name, 13)); s.Merges.Add("A" + r1 + ":L" + r1);
            s.Add();
            s.Add(new[] { "Cấu kiện", "Số hiệu", "Ø (mm)", "Hình dạng, kích thước (mm)", "Dài 1 thanh (mm)",
                  "SL 1 CK", "Số CK", "Tổng SL", "Tổng dài (m)", "TL đơn vị (kg/m)", "Tổng TL (kg)", "Ghi chú" }
                .Select(v => Xlsx.V(v, 2)).ToArray());

            var subR = new List<int>();
            foreach (var part in rows.GroupBy(q => q.Bo + "\u0001" + q.Item))
            {
                var q0 = part.First();
                // Section heading cell plus 11 styled filler cells, merged across A to L.
                r0 = s.Add(new[] { Xlsx.V(q0.Kind + " " + q0.Item + " — " + q0.Ck + " cấu kiện · " + q0.Bo, 7) }
                    .Concat(Enumerable.Range(0, 11).Select(i => new XC { S = 7 })).ToArray());
                s.Merges.Add("A" + r0 + ":L" + r0);
                int firstR = s.Next;
                foreach (var r in part)
                {
                    var q = r.B;
                    int pr = s.Next, w, hg;
                    // The shape picture sits on column D (zero-based 3), which the data row leaves
                    // empty; its row is pr - 1 because drawing anchors count from zero while pr is
                    // the sheet row used in formulas.
                    byte[] png = ShapeImg.Png(q, out w, out hg);
                    s.Pics.Add(new XPic { Row = pr - 1, Col = 3, W = w, H = hg, CellW = 299, CellH = 60, Key = ShapeImg.Key(q), Png = png });
                    s.RowHt[pr] = 45;
                    // Joins the averaged-length warning and the joint count with "; " only when
                    // both apply.
                    string note = (q.Avg ? "Dài thay đổi, cột dài là trung bình" : "") + (q.Nl > 0 ? (q.Avg ? "; " : "") + q.Nl + " mối nối" : "");
                    s.Add(Xlsx.V(r.Item, 10), Xlsx.V(q.Mk, 10), Xlsx.V(q.D, 5), Xlsx.V(null, 1), Xlsx.V(q.Len, 5),
                        Xlsx.V(q.N, 5), Xlsx.V(r.Ck, 5), Xlsx.Fm("F" + pr + "*G" + pr, q.N * r.Ck, 5),
                        Xlsx.Fm("E" + pr + "*H" + pr + "/1000", (double)q.Len * q.N * r.Ck / 1000, 4),
                        Xlsx.Fm("0.00617*C" + pr + "^2", Calc.Kgm(q.D), 3),
                        Xlsx.Fm("I" + pr + "*J" + pr, q.KgPer * r.Ck, 4), Xlsx.V(note, 1));
                }
                int lastR = s.Last;
                // Subtotal row: A to J merged, K sums this section's rows firstR to lastR, L is a
                // styled blank.
                int sr = s.Add(new[] { Xlsx.V("", 7) }
                    .Concat(Enumerable.Range(0, 9).Select(i => new XC { S = 7 }))
                    .Concat(new[] { Xlsx.Fm("SUM(K" + firstR + ":K" + lastR + ")", part.Sum(q => q.B.KgPer * q.Ck), 11), new XC { S = 7 } })
                    .ToArray());
                s.Merges.Add("A" + sr + ":J" + sr);
                subR.Add(sr);
            }
            // Tổng
            int tr = s.Add(new[] { Xlsx.V("", 7) }
                .Concat(Enumerable.Range(0, 9).Select(i => new XC { S = 7 }))
                .Concat(new[] { Xlsx.Fm(string.Join("+", subR.Select(r => "K" + r)), rows.Sum(q => q.B.KgPer * q.Ck), 11), new XC { S = 7 } })
                .ToArray());
            s.Merges.Add("A" + tr + ":J" + tr);
            return s;
        }
    }
}
