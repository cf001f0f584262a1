/*
 * Builds a two-sheet Excel workbook of architectural quantities from data passed in from Lisp.
 * Export parses the argument stream with Tree and turns the nested lists into Item/Line records
 * with Items. It gives each distinct title-plus-unit pair a KT code and writes the detail sheet as
 * one block per storey or drawing, with formulas per line. The summary sheet then totals each code
 * with SUMIF/SUMIFS over the detail sheet's code, storey and total columns. Mode sets the static
 * Update flag, which the next Export reads and clears to choose between overwriting the remembered
 * file and asking for a location.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TorvoLia
{
    /// <summary>
    /// Xuất khối lượng kiến trúc (dữ liệu từ lisp) ra Excel. Sheet "KL chi tiết": mỗi TẦNG (hoặc
    /// mỗi BẢN VẼ) là một khối, trong khối theo từng công việc, bên dưới là các dòng diễn giải
    /// (dài/rộng/cao, hệ số / số CK) với công thức tính KL 1 CK và Tổng KL.
    ///
    /// Sheet "Tổng hợp" (sheet đầu tiên): cộng khối lượng theo mã công việc bằng SUMIF/SUMIFS
    /// trên sheet chi tiết — từng tầng / bản vẽ, sau đó toàn nhà.
    ///
    /// Cập nhật (vnm-kt-xlsx-mode "CAPNHAT", gọi trước vnm-kt-xlsx): khi Project có
    /// xlFileKienTruc và file còn tồn tại thì ghi đè vào file đó; nếu không thì hỏi chỗ lưu.
    /// </summary>
    public class KtXlsx
    {
        /// <summary>
        /// Style indices passed as the second argument of V, Fm and Fill; the numbers are fixed
        /// values shared with Xlsx, so renumbering changes every cell's style.
        /// </summary>
        const int T = 1, H = 2, N3 = 3, N2 = 4, N0 = 5, TITLE = 6, G = 7, GN3 = 8, NOTE = 9,
                  C = 10, CODE = 12, SUB = 13, GC = 14, BC = 15;

        /// <summary>
        /// Static, so it carries over from the Mode call to the following Export call; Export
        /// resets it to false, so a later Export without Mode asks for a file again.
        /// </summary>
        internal static bool Update;                 // do Mode(); đọc trong cùng lệnh Export

        /// <summary>
        /// V, Fm, Fill and Row only forward to the Xlsx members of the same name, to keep the
        /// sheet-building code short.
        /// </summary>
        static XC V(object v, int s) { return Xlsx.V(v, s); }
        static XC Fm(string f, double v, int s) { return Xlsx.Fm(f, v, s); }
        static XC[] Fill(int n, int s) { return Xlsx.Fill(n, s); }
        static XC[] Row(params object[] parts) { return Xlsx.Row(parts); }

        [LispFunction("vnm-kt-xlsx-mode")]
        public object Mode(ResultBuffer args)
        {
            if (!Lic.LispOk("vnm-kt-xlsx-mode")) return null;
            var a = args == null ? new TypedValue[0] : args.AsArray();
            // Only a first argument whose text is "CAPNHAT" (any case) turns update on; no
            // arguments or any other value turns it off.
            Update = a.Length > 0 &&
                     string.Equals(Convert.ToString(a[0].Value), "CAPNHAT", StringComparison.OrdinalIgnoreCase);
            return true;
        }

        [LispFunction("vnm-kt-xlsx")]
        public object Export(ResultBuffer args)
        {
            if (!Lic.LispOk("vnm-kt-xlsx")) return null;
            try
            {
                // Expected argument shape: project text, the list of item entries, then an
                // optional drawing name; any missing position falls back to an empty value.
                var a = Tree(args);
                string proj = a.Count > 0 ? Str(a[0]) : "";
                var raw = a.Count > 1 ? a[1] as List<object> ?? new List<object>() : new List<object>();
                string dwg = a.Count > 2 ? Str(a[2]) : "";
                // A non-empty drawing name switches the grouping label and last column from storey
                // to drawing.
                bool byDwg = dwg != "";                                 // KL tách theo bản vẽ
                string part = byDwg ? dwg : "TẦNG / KHU VỰC";
                var items = Items(raw);

                var doc = AcApp.DocumentManager.MdiActiveDocument;
                var db = doc.Database;
                var ed = doc.Editor;
                if (items.Count == 0) { ed.WriteMessage("\nChưa có dữ liệu khối lượng kiến trúc để xuất."); return null; }

                var prj = Storage.Load(db, true);
                Ctx.Prj = prj;
                string name = Ctx.GS("name");

                // mã công việc KT01, KT02… theo thứ tự xuất hiện (đơn vị đi kèm tên: cùng tên khác đơn vị là dòng khác)
                var code = new Dictionary<string, string>();
                var list = new List<Item>();
                // Codes are handed out in Order-then-Title order, so numbering is stable for the
                // same input. Example: "Tường" in m2 on two storeys and "Tường" in m3 give KT01 to
                // both m2 items and KT02 to the m3 item.
                foreach (var it in items.OrderBy(i => i.Order).ThenBy(i => i.Title, StringComparer.CurrentCulture))
                {
                    string k = it.Title + "|" + it.Unit, c;
                    // list keeps only the first item for each code; it serves as the row template
                    // for the summary sheet, whose totals are computed separately.
                    if (!code.TryGetValue(k, out c)) { c = "KT" + (code.Count + 1).ToString("00"); code[k] = c; list.Add(it); }
                    it.Code = c;
                }

                // chế độ cập nhật (đặt qua Mode): ghi đè vào file đã lưu trong Project;
                // không có file đó thì hỏi chỗ lưu
                string target = null;
                bool upd = Update;
                // Cleared before any early return, so a cancelled or failed export does not leave
                // update mode on for the next call.
                Update = false;
                string fileK;
                if (upd && prj.S.TryGetValue("xlFileKienTruc", out fileK) &&
                    !string.IsNullOrWhiteSpace(fileK) && System.IO.File.Exists(fileK))
                { target = fileK; ed.WriteMessage("\nCập nhật khối lượng vào file đã có (ghi đè phần cũ): {0}", fileK); }
                else
                {
                    if (upd) ed.WriteMessage("\nBản vẽ chưa xuất Excel khối lượng lần nào (hoặc file cũ không còn) — chọn file để lưu.");
                    target = Cmds.AskXlsx(ed, db, prj, "KienTruc",
                        Cmds.SafeFile(string.IsNullOrWhiteSpace(name) ? System.IO.Path.GetFileNameWithoutExtension(db.Filename ?? "BanVe") : name)
                        + "_KhoiLuongKienTruc.xlsx");
                }
                if (target == null) { ed.WriteMessage("\nĐã hủy xuất Excel."); return null; }
                // Existing workbook contents are read only when not updating. In update mode old
                // stays null, so both sheets start with Base 0 and the file is written without it.
                var old = upd ? null : XOld.Read(target);
                // Drawings keep their first-appearance order; storeys are sorted by culture-aware
                // text comparison.
                var storeys = byDwg ? items.Select(i => i.Storey).Distinct().ToList()
                                    : items.Select(i => i.Storey).Distinct().OrderBy(s => s, StringComparer.CurrentCulture).ToList();

                string sub = "Công trình: " + name + (proj != "" ? " — " + proj : "") + " — xuất lúc "
                             + DateTime.Now.ToString("dd/MM/yyyy HH:mm");

                // Eleven widths map to columns A–K; rows 1–4 (title, subtitle, blank, header) are
                // the part the Freeze value refers to.
                var s2 = new XSheet { Name = "KL chi tiết", Cols = new double[] {
                    7, 54, 8, 10, 10, 10, 12, 13, 7, 6, byDwg ? 34 : 10 }, Freeze = 4 };
                s2.Base = old != null ? old.BaseFor(s2.Name) : 0;
                int r = s2.Add(V("", TITLE)); s2.Merges.Add("A" + r + ":K" + r);
                int r2 = s2.Add(V(sub, SUB)); s2.Merges.Add("A" + r2 + ":K" + r2);
                s2.Add();
                s2.Add(new[] { "STT", "Tên công việc, diễn giải", "Hệ số / số CK", "Dài (m)", "Rộng (m)", "Cao (m)",
                               "KL 1 CK", "Tổng KL", "Đơn vị", "Mã", byDwg ? "Bản vẽ" : "Tầng" }.Select(v => V(v, H)).ToArray());

                for (int si = 0; si < storeys.Count; si++)
                {
                    var st = storeys[si];
                    // Group row: the Roman numeral goes in A, the label in B, and Fill(9) pads C–K
                    // so the B:K merge covers styled cells.
                    int hr = s2.Add(Row(V(Roman(si), GC), V(part + ": " + st, G), Fill(9, G)));
                    s2.Merges.Add("B" + hr + ":K" + hr);
                    var list2 = items.Where(i => i.Storey == st).OrderBy(i => i.Order).ThenBy(i => i.Title, StringComparer.CurrentCulture).ToList();
                    int stt = 0;
                    foreach (var it in list2)
                    {
                        int numStyle = NumStyle(it.Unit);
                        int fr = s2.Next;
                        // lr..lr2 are the rows of this item's lines. Items guarantees at least one
                        // line, so lr2 >= lr and the SUM range is never inverted. Example: fr = 10
                        // with 3 lines gives H11:H13.
                        int lr = fr + 1, lr2 = fr + it.Lines.Count;
                        // Columns J and K of the item row are left blank on purpose. The summary
                        // SUMIF matches on J, so only line rows are counted and this subtotal row
                        // is not added twice.
                        s2.Add(Row(V(++stt, BC), V(it.Title.ToUpper(CultureInfo.CurrentCulture), G), Fill(5, G),
                                   Fm("SUM(H" + lr + ":H" + lr2 + ")", it.Sum, GN3), V(it.Unit, GC), new XC { S = G }, new XC { S = G }));
                        foreach (var l in it.Lines)
                        {
                            int rr = s2.Next;
                            bool hasD = l.D.HasValue || l.R.HasValue || l.C.HasValue;
                            // kl mirrors Value: an explicit Kl wins. Otherwise it is the product
                            // of the given dimensions, with a missing dimension counting as 1, or
                            // 1 when no dimension is given.
                            double kl = l.Kl ?? (hasD ? (l.D ?? 1) * (l.R ?? 1) * (l.C ?? 1) : 1);
                            // The factor is ignored (forced to 1) when Kl is explicit, matching
                            // Value, which returns Kl without multiplying by K.
                            double f = l.Kl == null ? (l.K ?? 1) : 1;
                            // The factor uses the integer style when it is within 1e-9 of a whole
                            // number. G holds a formula only when dimensions drive it, and Excel's
                            // PRODUCT skips empty cells just as kl treats missing ones as 1. The
                            // cached values f*kl equal Value(l), so the written totals agree
                            // before Excel recalculates.
                            s2.Add(new[] { V(null, C), V(l.Name, T), V(f, Math.Abs(f - Math.Round(f)) < 1e-9 ? N0 : N2),
                                V(l.D, N3), V(l.R, N3), V(l.C, N3),
                                l.Kl != null || !hasD ? V(kl, N3) : Fm("PRODUCT(D" + rr + ":F" + rr + ")", kl, N3),
                                Fm("C" + rr + "*G" + rr, f * kl, numStyle), V(it.Unit, C),
                                V(it.Code, CODE), V(st, CODE) });
                        }
                        // Merges the STT cell down over the item row and all its line rows.
                        s2.Merges.Add("A" + fr + ":A" + lr2);
                    }
                }
                s2.Add(); s2.Add(V("", NOTE));
                s2.Add(V("Cột \"Mã\" (KT01, KT02…) và \"" + (byDwg ? "Bản vẽ" : "Tầng") + "\" dùng cho công thức ở sheet Tổng hợp. Mã ID tường (TG01…) trùng với nhãn ID trên bản vẽ (layer KT-KL-ID).", NOTE));

                var s1 = new XSheet { Name = "Tổng hợp", Cols = new double[] { 7, 58, 9, 14, 34 }, Freeze = 4 };
                s1.Base = old != null ? old.BaseFor(s1.Name) : 0;
                // Built as a function and invoked inside mk, after s2 is complete, so the detail
                // sheet's First/Last rows are final when the ranges are formed.
                Func<string, string> KR = c => "'KL chi tiết'!" + c + s2.First + ":" + c + s2.Last;
                int tr = s1.Add(V("", TITLE)); s1.Merges.Add("A" + tr + ":E" + tr);
                int bt = s1.Add(V(sub, SUB)); s1.Merges.Add("A" + bt + ":E" + bt);
                s1.Add();
                s1.Add(new[] { "STT", "Nội dung công việc", "Đơn vị", "Khối lượng", "Ghi chú" }.Select(v => V(v, H)).ToArray());

                Action<string, List<Item>, string> mk = (head, rows, storey) =>
                {
                    if (head != null)
                    {
                        int hr = s1.Add(Row(V(head, G), Fill(4, G)));
                        s1.Merges.Add("A" + hr + ":E" + hr);
                    }
                    int stt = 0;
                    foreach (var it in rows)
                    {
                        // The cached result is summed in code from Item.Sum with the same filter
                        // as the formula, so the file shows correct numbers before recalculation.
                        double sum = storey != null
                            ? items.Where(i => i.Code == it.Code && i.Storey == storey).Sum(i => i.Sum)
                            : items.Where(i => i.Code == it.Code).Sum(i => i.Sum);
                        // Whole-building rows match on code only; per-storey rows also match
                        // column K. Double quotes in the storey name are doubled to stay valid
                        // inside the Excel string literal.
                        string f = storey == null
                            ? "SUMIF(" + KR.Invoke("J") + ",\"" + it.Code + "\"," + KR.Invoke("H") + ")"
                            : "SUMIFS(" + KR.Invoke("H") + "," + KR.Invoke("J") + ",\"" + it.Code + "\"," + KR.Invoke("K") + ",\"" + storey.Replace("\"", "\"\"") + "\")";
                        // Note column: the storey name when there is only one storey; a "sum of
                        // all" note on whole-building rows when there are several; empty on
                        // per-storey rows.
                        string note = storey == null && storeys.Count == 1 ? storeys[0] : (storey == null ? (byDwg ? "Cộng các bản vẽ" : "Cộng các tầng / khu vực") : "");
                        s1.Add(V(++stt, N0), V(it.Title, T), V(it.Unit, C), Fm(f, sum, NumStyle(it.Unit)), V(note, T));
                    }
                };
                // With several storeys or drawings, each gets a block listing only the codes that
                // occur in it, followed by a whole-building block numbered after them. Example: 3
                // storeys give I–III, then IV. TOÀN NHÀ.
                if (storeys.Count > 1)
                {
                    for (int si = 0; si < storeys.Count; si++)
                    {
                        string st = storeys[si];
                        mk.Invoke(Roman(si) + ". " + part + ": " + st,
                                  list.Where(c => items.Any(i => i.Code == c.Code && i.Storey == st)).ToList(), st);
                    }
                    mk.Invoke(Roman(storeys.Count) + ". TOÀN NHÀ", list, null);
                }
                else
                    mk.Invoke(null, list, null);
                s1.Add();
                s1.Add(V("", NOTE));

                try
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                    // The summary is passed first, so it becomes the workbook's first sheet.
                    Xlsx.Save(target, old, s1, s2);
                }
                catch (Exception ex) { ed.WriteMessage("\nKhông ghi được file: {0}. File có đang mở trong Excel không?", ex.Message); return null; }
                // Reached only after a successful save, so a failed write never becomes the
                // remembered update target.
                Cmds.RememberXlsx(db, prj, "KienTruc", target);
                RibbonUi.Log("vnm-kt-xlsx: " + (upd ? "CAP NHAT (ghi de) " : (old != null ? "ghi tiep " : "moi ")) + target + ", " + items.Count + " muc");
                ed.WriteMessage("\nĐã xuất: {0}", target);
                // The file is opened with its associated program only outside script mode; any
                // failure to launch is ignored because the export already succeeded.
                if (!Cmds.ScriptMode())
                    try { System.Diagnostics.Process.Start(target); } catch { }
                return target;
            }
            catch (Exception ex) { RibbonUi.Log("vnm-kt-xlsx: " + ex); return "LOI: " + ex.Message; }
        }

        /// <summary>
        /// D, R and C are length, width and height; K is the factor or count; Kl, when given,
        /// overrides the computed quantity. null means the value was not supplied.
        /// </summary>
        internal class Line { public string Name; public double? D, R, C, K, Kl; }
        /// <summary>
        /// Sum is the total of Value over Lines, filled by Items. Code is assigned by Export and
        /// shared by every item with the same title and unit.
        /// </summary>
        internal class Item { public string Storey, Title, Unit, Code; public double Order, Sum; public List<Line> Lines = new List<Line>(); }

        // -------- dữ liệu từ lisp --------

        internal static List<object> Tree(ResultBuffer rb)
        {
            // Rebuilds Lisp's flat begin/end token stream into nested lists. The stack holds the
            // enclosing lists while a sub-list is being filled.
            var st = new Stack<List<object>>();
            var r = new List<object>();
            if (rb == null) return r;
            foreach (TypedValue v in rb)
            {
                switch ((LispDataType)v.TypeCode)
                {
                    case LispDataType.ListBegin: st.Push(r); r = new List<object>(); break;
                    case LispDataType.ListEnd:
                    // A dotted pair's end token closes the list like a normal end, so (a . b)
                    // arrives as a two-element list. An end token with nothing open makes Pop
                    // throw, and Export turns that into its "LOI:" reply.
                    case LispDataType.DottedPair:
                        var done = r; r = st.Pop(); r.Add(done); break;
                    case LispDataType.Nil: r.Add(null); break;
                    case LispDataType.Text: r.Add((string)v.Value); break;
                    case LispDataType.Int16:
                    case LispDataType.Int32:
                    case LispDataType.Double:
                        // All numeric types become double, which is what Num accepts, so integers
                        // sent from Lisp are read as numbers too.
                        r.Add(Convert.ToDouble(v.Value, CultureInfo.InvariantCulture)); break;
                    default: r.Add(v.Value == null ? null : v.Value.ToString()); break;
                }
            }
            return r;
        }

        /// <summary>
        /// Anything other than a double, including text, yields null; this is how an omitted
        /// dimension or quantity is represented.
        /// </summary>
        static double? Num(object o) { return o is double ? (double)o : (double?)null; }
        /// <summary>
        /// Turns \U+XXXX escapes into the character whose four hex digits give its UTF-16 code;
        /// null becomes an empty string.
        /// </summary>
        static string Str(object o)
        {
            return o == null ? "" : System.Text.RegularExpressions.Regex.Replace(o.ToString(),
                @"\\U\+([0-9A-Fa-f]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
        }

        /// <summary>
        /// Each entry must be a list of at least five elements: storey, order, title, unit, and a
        /// list of lines. Each line needs six: name, D, R, C, K, Kl. Shorter entries are skipped
        /// without error.
        /// </summary>
        internal static List<Item> Items(List<object> raw)
        {
            var r = new List<Item>();
            foreach (var o in raw)
            {
                var it = o as List<object>;
                if (it == null || it.Count < 5) continue;
                var item = new Item { Storey = Str(it[0]), Order = Num(it[1]) ?? 0, Title = Str(it[2]), Unit = Str(it[3]) };
                var lines = it[4] as List<object>;
                if (lines != null)
                    foreach (var lo in lines)
                    {
                        var ln = lo as List<object>;
                        if (ln == null || ln.Count < 6) continue;
                        var l = new Line { Name = Str(ln[0]), D = Num(ln[1]), R = Num(ln[2]), C = Num(ln[3]), K = Num(ln[4]), Kl = Num(ln[5]) };
                        item.Lines.Add(l);
                        item.Sum += Value(l);
                    }
                // Items with no usable line are dropped, which Export relies on for its SUM ranges
                // and merges.
                if (item.Lines.Count > 0) r.Add(item);
            }
            return r;
        }

        /// <summary>
        /// Example: D = 3, R missing, C = 2.8, K = 2 gives 3 × 2.8 × 2 = 16.8. With every field
        /// missing the result is 1.
        /// </summary>
        internal static double Value(Line l)
        {
            if (l.Kl != null) return l.Kl.Value;
            double k = 1;
            foreach (var d in new[] { l.D, l.R, l.C, l.K }) if (d != null) k *= d.Value;
            return k;
        }

        /// <summary>
        /// Only the exact unit texts "bộ", "cái" and "cửa" get the whole-number style; every other
        /// unit, including differently cased ones, uses the three-decimal style.
        /// </summary>
        static int NumStyle(string unit)
        {
            return unit == "bộ" || unit == "cái" || unit == "cửa" ? N0 : N3;
        }

        static readonly string[] RM = { "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X",
                                        "XI", "XII", "XIII", "XIV", "XV", "XVI", "XVII", "XVIII", "XIX", "XX" };
        /// <summary>
        /// Zero-based index: 0 gives "I". From index 20 on, the plain number i + 1 is returned, so
        /// 20 gives "21".
        /// </summary>
        internal static string Roman(int i) { return i < RM.Length ? RM[i] : (i + 1).ToString(); }
    }
}
