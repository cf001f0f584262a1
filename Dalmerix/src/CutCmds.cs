/*
 * Builds a rebar cutting list for the current project and writes it to Excel. The CATTHEP command
 * collects every required bar piece from the chosen parts (all, foundation, beams or body),
 * optionally limited to a selected region, and groups the pieces by diameter. CutOpt.Solve packs
 * each diameter's pieces onto stock bars with Best-Fit Decreasing, then merges bars with identical
 * contents into cutting patterns. SummarySheet and PatternSheets turn the resulting CutResult list
 * into a totals sheet plus one pattern sheet per diameter, and Write saves them. CutPiece,
 * CutPattern and CutResult are the plain data carried between these steps.
 */
#region Dùng chung
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices.Core;
using AcColor = Autodesk.AutoCAD.Colors.Color;
#endregion

namespace TorvoLia
{
    /// <summary>
    /// Bộ tính cắt thép theo thanh thương phẩm — giảm số cây phải mua.
    /// Hai bước: (1) Best-Fit Decreasing mỗi đường kính, (2) gộp cây cùng mẫu.
    /// </summary>
    public class CutCmds
    {
        /// <summary>
        /// Read again on each access, so it always returns whichever drawing is active at that
        /// moment.
        /// </summary>
        private static Document Doc { get { return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; } }

        /// <summary>
        /// CommandFlags.Session runs the command in the application context rather than inside one
        /// document's context.
        /// </summary>
        [CommandMethod("CATTHEP", CommandFlags.Session)]
        public void CatThep()
        {
            Document d = Doc; Database db = d.Database; Editor ed = d.Editor;
            Project p = Cmds.Open(db);
            // AllowNone lets Enter return PromptStatus.None, which is mapped to the default TatCa;
            // only Cancel aborts.
            PromptResult pr = ed.GetKeywords(new PromptKeywordOptions("\nPhần [TatCa/Mong/Dam/Than] <TatCa>: ", "TatCa Mong Dam Than") { AllowNone = true });
            if (pr.Status == PromptStatus.Cancel) return;
            string part = pr.Status == PromptStatus.OK ? pr.StringResult : "TatCa";
            // Tính riêng vùng đã chọn
            HashSet<ObjectId> scope; if (!Cmds.AskScope(ed, out scope)) return;

            // The stock length is read inside the same Ctx.Mode(false) scope that the foundation
            // part uses. Any value under 1000 mm, including an unset one, falls back to 11700.
            double stock; using (Ctx.Mode(false)) stock = Ctx.G("Lmax");
            if (stock < 1000) stock = 11700;
            // Enter keeps the default shown in the prompt. A typed or picked value is rounded to
            // whole millimetres because Solve works in int.
            PromptDoubleResult dr = ed.GetDistance(new PromptDistanceOptions("\nChiều dài cây thép (mm) <" + Calc.I(stock) + ">: ") { AllowNone = true, AllowNegative = false, AllowZero = false });
            if (dr.Status == PromptStatus.Cancel) return;
            if (dr.Status == PromptStatus.OK) stock = Math.Round(dr.Value);

            // Keyed by diameter; the SortedDictionary makes the summary rows and sheets come out
            // in ascending diameter order.
            SortedDictionary<int, List<CutPiece>> byD = new SortedDictionary<int, List<CutPiece>>();
            Action<QModel, string> add = delegate(QModel M, string pre) {
                foreach (QGroup g in M.Gs)
                    foreach (Bar b in g.R.Bars)
                    {
                        // The product is taken as long so a large bar count times a large group
                        // count cannot overflow int. Bars with a non-positive count or length are
                        // skipped.
                        long nB = (long)b.N * g.N; if (nB <= 0 || b.Len <= 0) continue;
                        List<CutPiece> li; if (!byD.TryGetValue(b.D, out li)) byD[b.D] = li = new List<CutPiece>();
                        string cf = g.It.Name + "-" + b.Mk;
                        // When explicit segment lengths exist, each of the g.N repetitions adds
                        // every length in b.Lens once. Otherwise nB copies of the full length are
                        // added.
                        if (b.Lens != null && b.Lens.Length > 0)
                        {
                            // Cắt nhỏ theo đúng các mảnh đã bẻ
                            for (int rep = 0; rep < g.N; rep++)
                                foreach (int ln in b.Lens) li.Add(new CutPiece { Len = ln, Label = cf });
                        }
                        else for (long k = 0; k < nB; k++) li.Add(new CutPiece { Len = b.Len, Label = cf });
                    }
            };
            // Each part builds its model inside its own Ctx scope. With TatCa, all three parts
            // feed the same byD, so one diameter is optimized across foundation, beams and body
            // together.
            if (part == "TatCa" || part == "Mong")
                using (Ctx.Mode(false)) add(Cmds.BuildModel(db, p, null, false, scope), "M");
            if (part == "TatCa" || part == "Dam") using (Ctx.Mode(true)) add(Cmds.BuildModel(db, p, null, true, scope), "D");
            if (part == "TatCa" || part == "Than") using (Ctx.BodyMode(true)) add(Cmds.BuildModel(db, p, null, true, scope), "T");
            // Reaching this point guarantees res is non-empty, so the summary's SUM ranges always
            // cover at least one row.
            if (byD.Count == 0) { ed.WriteMessage("\nKhông có cốt thép để lập bảng cắt."); return; }

            List<CutResult> res = byD.Select(kv => CutOpt.Solve(kv.Key, (int)stock, kv.Value)).ToList();
            ed.WriteMessage("\n--- Bảng cắt thép (cây {0} mm) ---", Calc.I(stock));
            foreach (CutResult r in res)
                ed.WriteMessage("\n  Ø{0,-3}: cần {1,9:0.00} m → {2,5} cây ({3,9:0.00} m), hao hụt {4:0.0} %",
                    r.D, r.Need / 1000, r.Bars, r.Buy / 1000, r.Waste * 100);

            // Default target: the project's export folder plus the sanitized project name with a
            // _CatThep.xlsx suffix.
            string def = Path.Combine(Cmds.ExportDir(db, p), Cmds.SafeFile(Ctx.GS("name")) + "_CatThep.xlsx");
            string file;
            // Script mode asks for the path as text instead of opening a dialog.
            if (Cmds.ScriptMode())
            {
                PromptResult pp = ed.GetString(new PromptStringOptions("\nTên file Excel <" + def + ">: ") { AllowSpaces = true });
                if (pp.Status != PromptStatus.OK) return;
                // Surrounding whitespace and quotes are stripped. An empty answer takes the
                // default, and .xlsx is appended if missing, compared case-insensitively.
                file = pp.StringResult.Trim().Trim('"');
                if (file == "") file = def;
                if (!file.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) file += ".xlsx";
            }
            else using (SaveFileDialog sd = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx", FileName = Path.GetFileName(def),
                InitialDirectory = Path.GetDirectoryName(def), Title = Brand.Title("Lưu bảng cắt thép")
            })
                { if (UiCmds.ShowDlg(sd) != DialogResult.OK) return; file = sd.FileName; }
            // Any exception while creating the folder or saving ends the command with a message. A
            // file locked because it is open in Excel is the case the message points to.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                Write(file, res, (int)stock, part, scope != null);
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nKhông ghi được file: {0}. File có đang mở trong Excel không?", ex.Message);
                return;
            }
            ed.WriteMessage("\nĐã xuất bảng cắt thép: {0}", file);
            // Opens the saved workbook with its associated program. Failure is ignored because the
            // file is already written.
            if (!Cmds.ScriptMode()) { try { System.Diagnostics.Process.Start(file); } catch { } }
        }

        /// <summary>Ghi bảng cắt ra Excel: sheet Tổng hợp + một sheet mẫu cắt cho mỗi đường kính.</summary>
        static void Write(string file, List<CutResult> res, int stock, string part, bool sel)
        {
            // Sheet subtitle: project name, the part chosen, "(vùng chọn)" when a region scope was
            // given, and the stock length in mm.
            string name = Ctx.GS("name") + " — "
                + (part == "TatCa" ? "móng, dầm, phần thân" : part == "Mong" ? "phần móng" : part == "Dam" ? "phần dầm" : "phần thân")
                + (sel ? " (vùng chọn)" : "") + " — cây thép " + stock + " mm";
            List<XSheet> sheets = new List<XSheet> { SummarySheet(res, stock, name) };
            sheets.AddRange(PatternSheets(res, stock, name));
            Xlsx.Save(file, null, sheets.ToArray());
        }

        internal static XSheet SummarySheet(List<CutResult> res, int stock, string name)
        {
            // Eight columns A–H match the header row below. Freeze = 4 is passed as the count of
            // top rows (title, project, blank, header) to keep visible.
            XSheet s = new XSheet { Name = "Tổng hợp", Cols = new[] { 8.0, 16, 12, 16, 12, 16, 16, 14 }, Freeze = 4 };
            int t = s.Add(Xlsx.V("", 6)); s.Merges.Add("A" + t + ":H" + t);
            int g = s.Add(Xlsx.V("Công trình: " + name, 13)); s.Merges.Add("A" + g + ":H" + g);
            s.Add();
            s.Add(new[] { "Ø (mm)", "Chiều dài cần (m)", "Số cây", "Chiều dài mua (m)", "Hao hụt (%)",
                "KL cần (kg)", "KL mua (kg)", "Đoạn thừa ≥ 1 m" }.Select(v => Xlsx.V(v, 2)).ToArray());
            // first and last bracket the data rows, so the totals row's SUM formulas cover exactly
            // the diameters written.
            int first = s.Next;
            foreach (CutResult r in res)
            {
                int rr = s.Next; double kg = Calc.Kgm(r.D);
                // Each formula cell is paired with the same figure computed in C#. With stock
                // 11700, column D becomes "C{row}*11.7"; InvariantCulture keeps the decimal point
                // a dot in any locale. Mass columns use length × 0.00617 × Ø², while the paired
                // value uses Calc.Kgm.
                s.Add(Xlsx.V(r.D, 5), Xlsx.V(r.Need / 1000, 4), Xlsx.V(r.Bars, 5),
                    Xlsx.Fm("C" + rr + "*" + (stock / 1000d).ToString(CultureInfo.InvariantCulture),
                        r.Buy / 1000, 4),
                    Xlsx.Fm("IF(D" + rr + ">0,(D" + rr + "-B" + rr + ")/D" + rr + "*100,0)", r.Waste * 100, 4),
                    Xlsx.Fm("B" + rr + "*0.00617*A" + rr + "^2", r.Need / 1000 * kg, 4),
                    Xlsx.Fm("D" + rr + "*0.00617*A" + rr + "^2", r.Buy / 1000 * kg, 4),
                    Xlsx.V(r.Remnants.Count, 5));
            }
            int last = s.Last;
            // The waste % and remnant columns get only a styled empty cell in the totals row; they
            // are not summed.
            s.Add(new[] { Xlsx.V("", 14), Xlsx.Fm("SUM(B" + first + ":B" + last + ")", res.Sum(r => r.Need) / 1000, 11),
                          Xlsx.Fm("SUM(C" + first + ":C" + last + ")", res.Sum(r => r.Bars), 11),
                          Xlsx.Fm("SUM(D" + first + ":D" + last + ")", res.Sum(r => r.Buy) / 1000, 11),
                          new XC { S = 7 },
                          Xlsx.Fm("SUM(F" + first + ":F" + last + ")", res.Sum(r => r.Need / 1000 * Calc.Kgm(r.D)), 11),
                          Xlsx.Fm("SUM(G" + first + ":G" + last + ")", res.Sum(r => r.Buy / 1000 * Calc.Kgm(r.D)), 11),
                          new XC { S = 7 } });
            s.Add(); s.Add(Xlsx.V("", 9));
            return s;
        }

        internal static List<XSheet> PatternSheets(List<CutResult> res, int stock, string name)
        {
            List<XSheet> list = new List<XSheet>();
            foreach (CutResult r in res)
            {
                // One sheet per diameter, named Ø plus the diameter, for example Ø16.
                XSheet s = new XSheet { Name = "Ø" + r.D, Cols = new[] { 6.0, 9, 90, 11, 11 }, Freeze = 4 };
                int t = s.Add(Xlsx.V("MẪU CẮT THÉP Ø" + r.D + " — " + r.Bars + " cây " + stock + " mm, hao hụt "
                    + (r.Waste * 100).ToString("0.0", CultureInfo.InvariantCulture) + " %", 6));
                s.Merges.Add("A" + t + ":E" + t);
                int g = s.Add(Xlsx.V("Công trình: " + name, 13)); s.Merges.Add("A" + g + ":E" + g);
                s.Add();
                s.Add(new[] { "STT", "Số cây", "Các đoạn cắt từ một cây: chiều dài mm (cấu kiện-số hiệu) × số đoạn",
                    "Dùng (mm)", "Thừa (mm)" }.Select(v => Xlsx.V(v, 2)).ToArray());
                int k = 0;
                foreach (CutPattern p in r.Patterns)
                    s.Add(Xlsx.V(++k, 5), Xlsx.V(p.Count, 5), Xlsx.V(CutOpt.Describe(p), 1), Xlsx.V(p.Used, 5), Xlsx.V(stock - p.Used, 5));
                list.Add(s);
            }
            return list;
        }
    }

    /// <summary>Một đoạn cần cắt (mm) và nhãn cấu kiện sinh ra nó.</summary>
    public class CutPiece { public int Len; public string Label; }

    /// <summary>Một mẫu cắt = danh sách đoạn nằm trên một cây, dùng cho <see cref="Count"/> cây giống nhau.</summary>
    public class CutPattern
    {
        public List<CutPiece> Pieces = new List<CutPiece>();
        public int Count;
        /// <summary>
        /// Recomputed on every read. It counts no saw kerf, so pieces fill a bar exactly up to its
        /// length.
        /// </summary>
        public int Used { get { return Pieces.Sum(p => p.Len); } }     // mm đã cắt trên mỗi cây
    }

    public class CutResult
    {
        public int D, Stock;
        public int Bars;                     // số cây phải mua
        public double Need;                  // Σ chiều dài cần (mm)
        public double Buy { get { return (double)Bars * Stock; } }
        /// <summary>
        /// Example: Need 100000 mm on 10 bars of 11700 gives Buy 117000 and Waste 17000/117000 ≈
        /// 0.145. With zero bars it is 0 instead of dividing by zero.
        /// </summary>
        public double Waste { get { return Buy <= 0 ? 0 : (Buy - Need) / Buy; } }
        public List<CutPattern> Patterns = new List<CutPattern>();
        /// <summary>
        /// Holds one entry per physical bar, so a pattern used on 3 bars with a 2000 mm offcut adds
        /// 2000 three times.
        /// </summary>
        public List<int> Remnants = new List<int>();   // đoạn thừa ≥ ngưỡng tái dùng được (mm)
    }

    /// <summary>
    /// Tối ưu cắt thép kiểu Best-Fit Decreasing trên thanh thương phẩm.
    /// </summary>
    public static class CutOpt
    {
        /// <summary>
        /// Need counts each piece's full length. Pieces of zero or negative length are ignored.
        /// </summary>
        public static CutResult Solve(int d, int stock, IEnumerable<CutPiece> pieces, int reuseMin = 1000)
        {
            CutResult res = new CutResult { D = d, Stock = stock };
            List<CutPiece> rest = new List<CutPiece>();                 // đoạn không phải đoạn nguyên cây
            List<CutPiece> whole = new List<CutPiece>();                // mỗi đoạn dài hơn cây → bỏ vào thẳng cây riêng
            foreach (CutPiece p in pieces)
            {
                if (p.Len <= 0) continue;
                res.Need += p.Len;
                // Example with stock 11700: a 25000 piece gives full = 2 and tail = 1600, that is
                // two whole bars plus a 1600 "(đoạn cuối)" piece. A piece of exactly 11700 becomes
                // one whole bar with no tail. Every tail is shorter than stock, so it always fits
                // an empty bar.
                int full = p.Len / stock, tail = p.Len - full * stock;
                for (int i = 0; i < full; i++) whole.Add(new CutPiece { Len = stock, Label = p.Label + " (đoạn nguyên)" });
                if (tail > 0) rest.Add(new CutPiece { Len = tail, Label = p.Label + (full > 0 ? " (đoạn cuối)" : "") });
            }

            // Best-Fit Decreasing: sắp giảm dần, mỗi đoạn vào thanh đang có phần CÒN THỪA vừa nhất.
            List<List<CutPiece>> bins = new List<List<CutPiece>>();
            // Kept sorted ascending by remaining capacity, so a lower-bound search finds the
            // tightest bar that still fits.
            var rem = new List<KeyValuePair<int, int>>();               // (phần còn thừa theo thứ tự tăng, chỉ số thanh), đã sắp
            foreach (CutPiece p in rest.OrderByDescending(q => q.Len))
            {
                int lo = 0, hi = rem.Count;
                // Finds the first bar whose remaining capacity is at least p.Len. Example, stock
                // 11700, pieces 8000, 6000, 3500: 8000 opens bar 0 (3700 left); 6000 finds nothing
                // and opens bar 1 (5700 left); 3500 picks bar 0, the 3700 entry, leaving 200.
                while (lo < hi) { int m = (lo + hi) / 2; if (rem[m].Key < p.Len) lo = m + 1; else hi = m; }
                int j;
                if (lo < rem.Count)
                {
                    j = rem[lo].Value;
                    int rest2 = rem[lo].Key - p.Len;
                    // The entry is removed and reinserted with its reduced capacity to keep rem
                    // sorted.
                    rem.RemoveAt(lo);
                    Insert(rem, rest2, j);
                }
                else { bins.Add(new List<CutPiece>()); j = bins.Count - 1; Insert(rem, stock - p.Len, j); }
                bins[j].Add(p);
            }
            // Whole-bar pieces bypass packing and take one bar each, with 0 offcut.
            foreach (CutPiece p in whole) bins.Add(new List<CutPiece> { p });
            res.Bars = bins.Count;

            // Gộp cây có cùng bộ đoạn thành một mẫu cắt và một dòng lệnh
            foreach (var g in bins.GroupBy(b => string.Join("|",
                b.OrderByDescending(q => q.Len).ThenBy(q => q.Label).Select(q => q.Len + ":" + q.Label))))
            {
                CutPattern pt = new CutPattern { Count = g.Count() };
                // Any bar of the group can serve as the template, since all of them have the same
                // key.
                pt.Pieces.AddRange(g.First().OrderByDescending(q => q.Len));
                res.Patterns.Add(pt);
                int leftover = stock - pt.Used;
                // Only offcuts of at least reuseMin (1000 mm by default, matching the summary's "≥
                // 1 m" column) are recorded as reusable.
                if (leftover >= reuseMin)
                    for (int k = 0; k < pt.Count; k++) res.Remnants.Add(leftover);
            }
            // Mẫu xuất hiện nhiều cây xếp trước; cùng số cây thì mẫu hao ít xếp trước
            res.Patterns = res.Patterns.OrderByDescending(p => p.Count).ThenByDescending(p => p.Used).ToList();
            return res;
        }

        /// <summary>Chèn (kích thước, chỉ số thanh) vào danh sách đã sắp tăng dần.</summary>
        static void Insert(List<KeyValuePair<int, int>> rem, int key, int idx)
        {
            int lo = 0, hi = rem.Count;
            while (lo < hi) { int m = (lo + hi) / 2; if (rem[m].Key < key) lo = m + 1; else hi = m; }
            // Inserting at the lower bound places the new entry before existing equal keys. The
            // next search therefore picks the most recently updated bar among ties.
            rem.Insert(lo, new KeyValuePair<int, int>(key, idx));
        }

        /// <summary>Mô tả một mẫu cắt: 8000 (Dầm D1-2) + 3500 (Cột C3-1).</summary>
        public static string Describe(CutPattern p)
        {
            // GroupBy keeps first-appearance order, and Pieces are sorted by descending length, so
            // parts print longest first. Repeated pieces collapse, for example "2000 (M1-3) × 2 +
            // 1500 (D2-1)".
            return string.Join(" + ", p.Pieces.GroupBy(q => q.Len + "|" + q.Label)
                .Select(g => g.First().Len + " (" + g.First().Label + ")" + (g.Count() > 1 ? " × " + g.Count() : "")));
        }
    }
}
