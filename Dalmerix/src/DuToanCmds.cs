/*
 * AutoCAD commands that turn the drawing's computed quantities into a cost-estimate workbook. KLDT
 * builds three quantity models of the active drawing (foundation, beam and body modes), either for
 * the whole drawing or for each storey. It maps every quantity line and rebar group to a
 * norm-table row through the shared Add, and can also append architectural items fetched through
 * Lisp, then writes the workbook with Write. -XKL writes the same records as tab-separated text,
 * replacing the lines from the same source. KLDTN reads several such files, orders the parts by
 * floor elevation and passes them through Add and Write the same way. MADM loads the norm table
 * and shows where it is stored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Core = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TorvoLia
{
    /// <summary>Khối lượng trong bản vẽ dựng theo bảng MÃ HIỆU ĐỊNH MỨC (MADM):
    /// cắt/đổ BT, ván khuôn cho từng bậc cao độ, lắp đặt + cốt thép theo nhóm,
    /// + khối lượng kiến trúc (KLKT) rút ra trực tiếp — rồi xuất KT - Dự toán.
    /// KLDTN: xuất từ nhiều bản vẽ (mỗi bản một tầng) rồi gộp một tệp.</summary>
    public class DuToanCmds
    {
        /// <summary>
        /// Every number that is parsed or written to a text or Excel file uses the invariant
        /// culture, so files read back the same whatever the Windows locale is.
        /// </summary>
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        #region Khối lượng theo định mức

        /// <summary>
        /// Read again on each access, so it always gives the document that is active at that
        /// moment.
        /// </summary>
        static Document Doc { get { return Core.DocumentManager.MdiActiveDocument; } }

        [CommandMethod("MADM")]
        public void MaDinhMuc()
        {
            // The table is loaded before its path is printed, and the returned table is discarded
            // here.
            DinhMuc.Load();
            Doc.Editor.WriteMessage(
                "\nBảng mã định mức: {0}\nSửa xong lưu lại rồi chạy KLDT. Mã mặc định chỉ là gợi ý — kiểm tra theo định mức áp dụng.",
                DinhMuc.FilePath);
            // Notepad is opened only in interactive use, and a failed launch is ignored.
            if (!Cmds.ScriptMode())
                try { Process.Start("notepad.exe", "\"" + DinhMuc.FilePath + "\""); } catch { }
        }

        [CommandMethod("KLDT", CommandFlags.Modal)]
        public void KhoiLuongDuToan()
        {
            var doc = Doc; var db = doc.Database; var ed = doc.Editor;
            var prj = Cmds.Open(db);
            // Only storeys with a region count. If there are none, the scope prompt is skipped and
            // the whole drawing is exported under one part.
            var stos = Storeys.Get(prj).Where(t => t.HasRegion).ToList();
            bool byStorey = false;
            if (stos.Count > 0)
            {
                var opt = ed.GetKeywords(new PromptKeywordOptions("\nPhạm vi [TheoTang/TatCa] <TheoTang>: ", "TheoTang TatCa")
                    { AllowNone = true });
                if (opt.Status == PromptStatus.Cancel) return;
                // Cancel has already returned, so Enter (a None status) falls through to
                // per-storey scope, the same as picking TheoTang.
                byStorey = opt.Status != PromptStatus.OK || opt.StringResult == "TheoTang";
            }
            var ko = ed.GetKeywords(new PromptKeywordOptions(
                "\nKèm khối lượng kiến trúc (tường, trát, sơn, lát, trần, cửa) [Co/Khong] <" +
                (Cmds.ScriptMode() ? "Khong" : "Co") + ">: ", "Co Khong")
            { AllowNone = true });
            if (ko.Status == PromptStatus.Cancel) return;
            // Enter takes the default shown in the prompt: Khong in script mode and Co
            // interactively.
            bool arch = ko.Status == PromptStatus.OK ? ko.StringResult == "Co" : !Cmds.ScriptMode();
            var tab = DinhMuc.Load();
            var lines = new List<DtLine>();
            var miss = new HashSet<string>();
            // Appends one model's quantities to lines under the given part and norm tier. Section
            // lines are keyed by their section code, and rebar is keyed by steel group plus
            // diameter.
            Action<string, QModel, int> kind = (part, M, tier) =>
            {
                foreach (var s in M.Secs)
                    foreach (var L in s.Lines)
                    {
                        var d = L.Pt.Dims;
                        // Pile parts (code COC) are named by their group label alone. Every other
                        // part gets the type label in front.
                        var nm = (L.Pt.Code == "COC" ? L.Gr.Label : Defs.Label[L.Gr.It.Type] + " " + L.Gr.Label)
                                + ": " + L.Pt.Name;
                        Add(lines, tab, part, s.Code, tier, miss,
                            new DtDet { Name = nm, N = L.N, D = d != null && d.Length > 0 ? d[0] : (double?)null,
                                R = d != null && d.Length > 1 ? d[1] : (double?)null, C = d != null && d.Length > 2 ? d[2] : (double?)null, Q = L.T });
                    }
                foreach (var g in M.Gs)
                {
                    // The steel group is chosen in order: cocbt gives COC, beams give DAM, body
                    // types use BodyCalc.SteelGroup, and everything else gives MONG.
                    string grp = g.It.Type == "cocbt" ? "COC" : Defs.IsBeam(g.It.Type) ? "DAM"
                               : (Defs.IsBody(g.It.Type) ? BodyCalc.SteelGroup(g.It.Type) : "MONG");
                    string key(Bar b) => DinhMuc.SteelKey(grp, b.D);
                    // Bars with the same key become one detail whose quantity is kg per member
                    // times member count. Example: 1.5 kg and 2.0 kg bars with g.N = 4 give Q = 14
                    // and the text "4 CK × 3.50 kg".
                    foreach (var bg in g.R.Bars.GroupBy(key))
                        Add(lines, tab, part, bg.Key, tier, miss,
                            new DtDet { Name = Defs.Label[g.It.Type] + " " + g.Label + ": thép Ø"
                                + string.Join(", Ø", bg.Select(b => b.D).Distinct().OrderBy(v => v))
                                + " — " + g.N + " CK × " + bg.Sum(b => b.KgPer).ToString("0.00", IC) + " kg",
                                Q = bg.Sum(b => b.KgPer * g.N) });
                }
            };
            // Builds the foundation, beam and body models one after another, each inside its own
            // context-mode scope. A non-null set limits the build to those placements.
            Func<HashSet<ObjectId>, List<QModel>> all = only =>
            {
                var ms = new List<QModel>();
                using (Ctx.Mode(false)) ms.Add(Cmds.BuildModel(db, prj, null, false, only));
                using (Ctx.Mode(true)) ms.Add(Cmds.BuildModel(db, prj, null, true, only));
                using (Ctx.BodyMode(true)) ms.Add(Cmds.BuildModel(db, prj, null, true, only));
                return ms;
            };
            if (byStorey)
            {
                foreach (var st in stos)
                {
                    // A storey with no placements is skipped, so no empty part header is written.
                    var only = StoreyCmds.Placements(db, st);
                    if (only.Count == 0) continue;
                    var part = st.Name.ToUpper(CultureInfo.CurrentCulture) + " (" + Dwg.FmtElev(st.Elev) + ")";
                    // The norm tier comes from the storey elevation. The whole-building branch
                    // always uses tier 1.
                    int tier = DinhMuc.Tier(tab, st.Elev);
                    foreach (var m in all(only)) kind(part, m, tier);
                }
            }
            else
                foreach (var m in all(null)) kind("PHẦN KẾT CẤU", m, 1);
            if (arch)
            {
                try
                {
                    // Fetches the architectural items from the Lisp function vnm-kt-items. Any
                    // failure from here on is reported, and the export continues with the
                    // structural lines only.
                    var td = Core.Invoke(new ResultBuffer(
                        new TypedValue((int)LispDataType.Text, "vnm-kt-items")));
                    var items = KtXlsx.Items(KtXlsx.Tree(td));
                    foreach (var it in items)
                    {
                        // Architectural items are matched by title. With no match the code stays
                        // empty, and the title is not added to the missing-code report.
                        var row = DinhMuc.FindKt(tab, it.Title);
                        // These lines bypass Add, so each item becomes its own line even if two
                        // items share a title.
                        var dl = new DtLine
                        {
                            Part = "KIẾN TRÚC — " + (it.Storey == "" ? "TOÀN NHÀ" : it.Storey.ToUpper(CultureInfo.CurrentCulture)),
                            Code = row != null ? row.Code : "", Name = it.Title, Unit = it.Unit,
                        };
                        foreach (var x in it.Lines)
                            dl.Det.Add(new DtDet { Name = x.Name, N = x.Kl != null ? (double?)null : x.K, D = x.D, R = x.R, C = x.C, Q = KtXlsx.Value(x) });
                        lines.Add(dl);
                    }
                    ed.WriteMessage("\nKiến trúc: {0} công việc.", items.Count);
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("\nKhông lấy được khối lượng kiến trúc ({0}) — xuất riêng bằng KLKT.", ex.Message);
                }
            }
            // This is reached when every structural quantity was zero and no architectural item
            // was added.
            if (lines.Count == 0) { ed.WriteMessage("\nChưa có khối lượng nào (chưa đặt cấu kiện hay nhập số lượng)."); return; }
            // The default workbook goes in the project export folder and is named after the
            // project.
            var def = Path.Combine(Cmds.ExportDir(db, prj), Cmds.SafeFile(Ctx.GS("name")) + "_DuToan.xlsx");
            string file;
            if (Cmds.ScriptMode())
            {
                var r = ed.GetString(new PromptStringOptions("\nTên file Excel <" + def + ">: ") { AllowSpaces = true });
                if (r.Status != PromptStatus.OK) return;
                // In script mode the path is read from the command line: quotes are stripped, an
                // empty answer takes the default, and a missing .xlsx extension is appended.
                file = r.StringResult.Trim().Trim('"');
                if (file == "") file = def;
                if (!file.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) file += ".xlsx";
            }
            else
            {
                using (var sfd = new SaveFileDialog
                {
                    Filter = "Excel (*.xlsx)|*.xlsx",
                    FileName = Path.GetFileName(def), InitialDirectory = Path.GetDirectoryName(def),
                    Title = Brand.Title("Lưu khối lượng dự toán")
                })
                {
                    if (UiCmds.ShowDlg(sfd) != DialogResult.OK) return;
                    file = sfd.FileName;
                }
            }
            try
            {
                // A failed write is reported and ends the command before the success message and
                // the miss report.
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                Write(file, lines);
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nKhông ghi được file: {0}. File có đang mở trong Excel không?", ex.Message);
                return;
            }
            ed.WriteMessage("\nĐã xuất {0} dòng khối lượng dự toán: {1}", lines.Count, file);
            // Lists the norm keys that Add could not find for the tier that was asked for.
            if (miss.Count > 0)
                ed.WriteMessage("\n  Chưa có mã trong bảng (MADM): {0}.", string.Join(", ", miss));
            ed.WriteMessage("\n  Mã hiệu lấy theo bảng mã (lệnh MADM) — mã mặc định chỉ là gợi ý, kiểm tra theo định mức áp dụng.");
            // Opens the workbook with its shell association, only outside script mode.
            if (!Cmds.ScriptMode()) try { Process.Start(file); } catch { }
        }

        /// <summary>
        /// Shared by KLDT and KLDTN to merge detail rows into work lines. Quantities with magnitude
        /// below 1e-9 are dropped before lookup, so they never reach the miss report. An unmatched
        /// key gives a line with an empty code and unit, the key as its name, and K = 1.
        /// </summary>
        static void Add(List<DtLine> lines, DinhMuc.Table tab, string part, string key, int tier,
            HashSet<string> miss, DtDet det)
        {
            if (Math.Abs(det.Q) < 1e-9) return;
            var row = DinhMuc.Find(tab, key, tier);
            if (row == null) miss.Add(key);
            string code = row != null ? row.Code : "", name = row != null ? row.Name : key, unit = row != null ? row.Unit : "";
            // Lines merge on part, code, name and unit together. Two keys that resolve to the same
            // norm row in the same part therefore share one line.
            var ln = lines.FirstOrDefault(l => l.Part == part && l.Code == code && l.Name == name && l.Unit == unit);
            if (ln == null) lines.Add(ln = new DtLine
            {
                Part = part, Code = code, Name = name, Unit = unit,
                K = row != null ? row.K : 1
            });
            ln.Det.Add(det);
        }

        /// <summary>Phần → dòng khối lượng xuất đổ đống: toàn bộ dòng của bản vẽ này
        /// (gắn nhãn nguồn) thay dòng cũ của CHÍNH bản vẽ đó
        /// trong tệp — còn bản vẽ khác thì giữ nguyên. Ghi UTF-8.
        /// KLDTN gộp các tệp này thành một bảng tiên lượng.</summary>
        [CommandMethod("-XKL")]
        public void XuatKhoiLuong()
        {
            double elev; // cao độ mặc định cho tầng cột không khai báo phần
            var doc = Doc; var db = doc.Database; var ed = doc.Editor;
            var prj = Cmds.Open(db);
            var f = ed.GetString(new PromptStringOptions(
                "\nTệp dữ liệu khối lượng (ghi thêm / thay dòng cũ của bản vẽ này): ") { AllowSpaces = true });
            if (f.Status != PromptStatus.OK) return;
            // An empty path silently ends the command.
            string file = f.StringResult.Trim().Trim('"');
            if (file == "") return;
            var n = ed.GetString(new PromptStringOptions(
                "\nTên phần (tầng) <" + Ctx.GS("name") + ">: ") { AllowSpaces = true });
            if (n.Status != PromptStatus.OK) return;
            // An empty answer falls back to the project name.
            string part = n.StringResult.Trim() == "" ? Ctx.GS("name") : n.StringResult.Trim();
            var z0 = ed.GetString(new PromptStringOptions("\nCao độ sàn của phần (m) <0>: "));
            if (z0.Status != PromptStatus.OK) return;
            // A comma decimal separator is accepted. Unparsable input gives 0.
            if (!double.TryParse(z0.StringResult.Trim().Replace(',', '.'), NumberStyles.Float, IC, out elev)) elev = 0;
            var ph = ed.GetKeywords(new PromptKeywordOptions("\nPhần [TatCa/Mong/Dam/Than] <TatCa>: ", "TatCa Mong Dam Than") { AllowNone = true });
            if (ph.Status == PromptStatus.Cancel) return;
            // Enter exports all three phases.
            string pk = ph.Status == PromptStatus.OK ? ph.StringResult : "TatCa";
            // tầng cột → phần (H@-3.5;1@0): cột qua nhiều tầng tách thành nhiều dòng/phần
            var ams = ed.GetString(new PromptStringOptions(
                "\nTầng cột → phần (vd H@-3.5=PHẦN NGẦM;1@0=TẦNG 1) <không tách>: ") { AllowSpaces = true });
            if (ams.Status != PromptStatus.OK) return;
            // Maps a normalised column-storey name to its target part and floor elevation.
            // Example: "H@-3.5=PHẦN NGẦM;1@0=TẦNG 1" gives TẦNG HẦM → (PHẦN NGẦM, -3.5) and TẦNG 1
            // → (TẦNG 1, 0).
            var map = new Dictionary<string, Tuple<string, double>>();
            foreach (var s in ams.StringResult.Split(';'))
            {
                int e = s.IndexOf('=');
                // Entries with no '=', or with '=' first, are ignored.
                if (e <= 0) continue;
                var st = s.Substring(0, e).Trim(); var pp = s.Substring(e + 1).Trim();
                // Without an @ the entry uses the part floor elevation. A later entry for the same
                // storey overwrites an earlier one.
                double z = elev;
                int at = st.IndexOf('@');
                // TryParse sets z to 0 when the text after @ does not parse, so "H@x" maps to
                // elevation 0 rather than to the floor elevation.
                if (at > 0) { double.TryParse(st.Substring(at + 1).Replace(',', '.'), NumberStyles.Float, IC, out z); st = st.Substring(0, at).Trim(); }
                var up = st.ToUpperInvariant();
                string tk = up == "H" ? "TẦNG HẦM" : up == "M" ? "TẦNG MÁI"
                          : up.All(char.IsDigit) ? "TẦNG " + int.Parse(up, IC) : up;
                map[tk] = Tuple.Create(pp, z);
            }
            Func<string, Tuple<string, double>> where = t =>
                t != null && map.TryGetValue(t, out var np) ? np : Tuple.Create(part, elev);
            // The source combines the drawing file name, the phase and the part. Rerunning with
            // the same three replaces the old lines, while a different phase or part adds lines
            // next to them.
            string src = Path.GetFileName(db.Filename) + "|" + pk + "|" + part;
            var recs = new List<KlRec>();
            // Element ids already exported by an earlier model. An element in more than one of the
            // three models is kept only from the first model that contains it.
            var seen = new HashSet<string>();
            var tangs = new HashSet<string>(); // tầng cột đã xuất (báo cáo + cảnh báo)
            Action<QModel> add = M =>
            {
                // Ids are collected per model and merged into seen only at the end. All lines of
                // one element within a single model are therefore kept.
                var ids = new HashSet<string>();
                foreach (var s in M.Secs)
                    foreach (var L in s.Lines)
                    {
                        var pid = L.Gr.It.Id;
                        if (pid != null && seen.Contains(pid)) continue;
                        if (pid != null) ids.Add(pid);
                        var d = L.Pt.Dims;
                        var wh = where(L.Pt.Tang);
                        if (L.Pt.Tang != null) tangs.Add(L.Pt.Tang);
                        var nm = (L.Pt.Code == "COC" ? L.Gr.Label : Defs.Label[L.Gr.It.Type] + " " + L.Gr.Label)
                                + ": " + L.Pt.Name;
                        recs.Add(new KlRec
                        {
                            Src = src, Part = wh.Item1, Elev = wh.Item2, Key = s.Code,
                            Det = new DtDet { Name = nm, N = L.N, D = d != null && d.Length > 0 ? d[0] : (double?)null,
                                R = d != null && d.Length > 1 ? d[1] : (double?)null, C = d != null && d.Length > 2 ? d[2] : (double?)null, Q = L.T }
                        });
                    }
                foreach (var g in M.Gs)
                {
                    string pid = g.It.Id;
                    if (pid != null && seen.Contains(pid)) continue;
                    if (pid != null) ids.Add(pid);
                    string grp = g.It.Type == "cocbt" ? "COC" : Defs.IsBeam(g.It.Type) ? "DAM"
                               : (Defs.IsBody(g.It.Type) ? BodyCalc.SteelGroup(g.It.Type) : "MONG");
                    // The key includes the bar's storey, so bars of a column running through
                    // several storeys split into separate records, one per storey and part.
                    Func<Bar, string> key = b => (b.Tang ?? "") + "|" + DinhMuc.SteelKey(grp, b.D);
                    // Bars with zero count or zero length are left out.
                    foreach (var bg in g.R.Bars.Where(b => b.N > 0 && b.Len > 0).GroupBy(key))
                    {
                        var tk = bg.First().Tang; var wh = where(tk);
                        if (tk != null) tangs.Add(tk);
                        recs.Add(new KlRec
                        {
                            Src = src, Part = wh.Item1, Elev = wh.Item2,
                            Key = DinhMuc.SteelKey(grp, bg.First().D),
                            Det = new DtDet { Name = Defs.Label[g.It.Type] + " " + g.Label + (tk != null ? " " + tk.ToLower(CultureInfo.CurrentCulture) : "")
                                + ": thép Ø"
                                + string.Join(", Ø", bg.Select(b => b.D).Distinct().OrderBy(v => v))
                                + " — " + g.N + " CK × " + bg.Sum(b => b.KgPer).ToString("0.00", IC) + " kg",
                                Q = bg.Sum(b => b.KgPer * g.N) }
                        });
                    }
                }
                seen.UnionWith(ids);
            };
            // ColShop.Split is on only for these builds and is reset in finally, even when a build
            // throws.
            ColShop.Split = true;
            try
            {
            if (pk == "TatCa" || pk == "Mong")
                using (Ctx.Mode(false)) add(Cmds.BuildModel(db, prj, null, false, null));
            if (pk == "TatCa" || pk == "Dam")
                using (Ctx.Mode(true)) add(Cmds.BuildModel(db, prj, null, true, null));
            if (pk == "TatCa" || pk == "Than")
                using (Ctx.BodyMode(true)) add(Cmds.BuildModel(db, prj, null, true, null));
            }
            finally { ColShop.Split = false; }
            // The same near-zero cut as in Add, applied before anything is written.
            recs = recs.Where(r => Math.Abs(r.Det.Q) > 1e-9).ToList();
            try
            {
                // Stored sources were passed through F, so the comparison uses F(src). Lines from
                // other drawings, phases or parts stay untouched.
                var lines = File.Exists(file) ? File.ReadAllLines(file, Encoding.UTF8).Where(l => l.Split('\t')[0] != F(src)).ToList() : new List<string>();
                // The round-trip format lets KLDTN read back the exact doubles.
                Func<double?, string> m = v => v.HasValue ? v.Value.ToString("R", IC) : "";
                // Ten columns in a fixed order: source, part, elevation, key, name, N, D, R, C,
                // quantity. KLDTN reads them by position.
                lines.AddRange(recs.Select(r => string.Join("\t", new[] { F(r.Src), F(r.Part), r.Elev.ToString("R", IC), F(r.Key),
                    F(r.Det.Name), m(r.Det.N), m(r.Det.D), m(r.Det.R), m(r.Det.C), r.Det.Q.ToString("R", IC) })));
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
                // Written as UTF-8 without a byte-order mark. The reader uses UTF-8 as well.
                File.WriteAllLines(file, lines, new UTF8Encoding(false));
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nKhông ghi được tệp: " + ex.Message);
                return;
            }
            ed.WriteMessage("\nĐã ghi {0} dòng khối lượng ({1}{2}) vào {3}",
                recs.Count, part, tangs.Count > 0 ? "; cột tách theo " + string.Join(", ", tangs) : "", file);
            // The warning appears only when a map was given, and lists the storeys that fell back
            // to the default part.
            var lap = tangs.Where(t => !map.ContainsKey(t)).ToList();
            if (map.Count > 0 && lap.Count > 0)
                ed.WriteMessage("\n  Tầng cột chưa khai báo phần (đưa vào \"{0}\"): {1}", part, string.Join(", ", lap));
        }

        /// <summary>
        /// Null becomes empty text.
        /// </summary>
        static string F(string s) { return (s ?? "").Replace("\t", " ").Replace("\n", " "); } // tệp ghép theo tab/dòng

        /// <summary>Một dòng khối lượng xuất đổ đống theo phần (tầng)</summary>
        public class KlRec
        {
            public string Src;  // nguồn (bản vẽ + kiểu xuất) — dòng cũ của cùng nguồn bị thay
            public string Part; // tên phần (tầng)
            public string Key;  // mã diễn giải (vd C250)
            public double Elev; // cao độ sàn của phần — phân biệt các tầng trùng tên
            public DtDet Det;   // diễn giải (N/D/R/C) + khối lượng
        }

        [CommandMethod("KLDTN")]
        public void KhoiLuongDuToanNhieu()
        {
            var ed = Doc.Editor;
            var f = ed.GetString(new PromptStringOptions(
                "\nCác tệp dữ liệu khối lượng (cách nhau bằng ;): ") { AllowSpaces = true });
            if (f.Status != PromptStatus.OK) return;
            // Names are split on ';', quotes are stripped and blanks dropped. If any named file is
            // missing, the whole command stops before anything is read.
            var names = f.StringResult.Split(';').Select(x => x.Trim().Trim('"')).Where(x => x != "").ToList();
            var bad = names.Where(x => !File.Exists(x)).ToList();
            if (names.Count == 0 || bad.Count > 0)
            {
                ed.WriteMessage("\nKhông thấy tệp: {0}", string.Join(", ", bad));
                return;
            }
            var recs = new List<KlRec>();
            foreach (var fn in names)
                foreach (var ln in File.ReadAllLines(fn, Encoding.UTF8))
                {
                    var c = ln.Split('\t');
                    // Lines with fewer than ten columns are skipped, and any extra columns are
                    // ignored.
                    if (c.Length < 10) continue;
                    // Empty or unparsable cells become null. Elevation and quantity then fall back
                    // to 0.
                    Func<string, double?> D = v => v != "" && double.TryParse(v, NumberStyles.Float, IC, out var d) ? (double?)d : null;
                    recs.Add(new KlRec
                    {
                        Src = c[0], Part = c[1], Elev = D(c[2]) ?? 0, Key = c[3],
                        Det = new DtDet { Name = c[4], N = D(c[5]), D = D(c[6]), R = D(c[7]), C = D(c[8]), Q = D(c[9]) ?? 0 }
                    });
                }
            if (recs.Count == 0) { ed.WriteMessage("\nCác tệp không có dòng khối lượng nào."); return; }
            var pn = ed.GetString(new PromptStringOptions("\nTên công trình <" + Ctx.GS("name") + ">: ") { AllowSpaces = true });
            if (pn.Status != PromptStatus.OK) return;
            string prjName = pn.StringResult.Trim() == "" ? Ctx.GS("name") : pn.StringResult.Trim();
            // The default workbook sits in the folder of the first data file.
            var def = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(names[0])), "KhoiLuong_DuToan.xlsx");
            string file;
            if (Cmds.ScriptMode())
            {
                var r = ed.GetString(new PromptStringOptions("\nTên file Excel <" + def + ">: ") { AllowSpaces = true });
                if (r.Status != PromptStatus.OK) return;
                file = r.StringResult.Trim().Trim('"');
                if (file == "") file = def;
                if (!file.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) file += ".xlsx";
            }
            else
            {
                using (var sfd = new SaveFileDialog
                {
                    Filter = "Excel (*.xlsx)|*.xlsx",
                    FileName = Path.GetFileName(def), InitialDirectory = Path.GetDirectoryName(def),
                    Title = Brand.Title("Lưu khối lượng dự toán")
                })
                {
                    if (UiCmds.ShowDlg(sfd) != DialogResult.OK) return;
                    file = sfd.FileName;
                }
            }
            // bảng mã định mức riêng — Enter = bảng mặc định (MADM)
            var mb = ed.GetString(new PromptStringOptions(
                "\nBảng mã định mức riêng (tệp; Enter = bảng MADM): ") { AllowSpaces = true });
            if (mb.Status != PromptStatus.OK) return;
            string mfile = mb.StringResult.Trim().Trim('"');
            if (mfile != "" && !File.Exists(mfile))
            {
                ed.WriteMessage("\nKhông thấy tệp bảng mã: {0}", mfile);
                return;
            }
            // A custom table replaces the default one for every lookup in this run.
            var tab = mfile != "" ? DinhMuc.LoadFile(mfile) : DinhMuc.Load();
            var lines = new List<DtLine>();
            var miss = new HashSet<string>();
            // gộp các tệp cùng phần (tầng), theo thứ tự cao độ sàn
            var parts = recs.Select((r, i) => new { r, i })
                            .GroupBy(x => x.r.Part)
                            .Select(g => new { P = g.Key, E = g.Min(x => x.r.Elev), I = g.Min(x => x.i) })
                            .OrderBy(x => x.E).ThenBy(x => x.I).Select(x => x.P).ToList();
            foreach (var part in parts)
                foreach (var q in recs.Where(x => x.Part == part))
                    Add(lines, tab, part, q.Key, DinhMuc.Tier(tab, q.Elev), miss, q.Det);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                Write(file, lines, prjName);
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nKhông ghi được file: {0}. File có đang mở trong Excel không?", ex.Message);
                return;
            }
            ed.WriteMessage("\nĐã xuất {0} công việc, {1} phần, {2} dòng diễn giải: {3}", lines.Count, parts.Count, recs.Count, file);
            if (miss.Count > 0)
                ed.WriteMessage("\n  Chưa có mã trong bảng (MADM): {0}.", string.Join(", ", miss));
            if (!Cmds.ScriptMode()) try { Process.Start(file); } catch { }
        }

        // Ghi file dự toán: "Tiên lượng" (dòng chi tiết theo phần, tô nhạt
        // phần + đậm công việc), "Tổng hợp theo mã" và "Tổng hợp theo phần".
        // prjName == null → lấy tên dự án hiện hành.
        #endregion

        static void Write(string file, List<DtLine> lines, string prjName = null)
        {
            // Called without a name from KLDT, which uses the current project name.
            if (prjName == null) prjName = Ctx.GS("name");
            var q = new XSheet
            {
                Name = "Tiên lượng",
                Cols = new[] { 6.0, 13, 60, 8, 8, 9, 9, 9, 11, 12 },
                Freeze = 5
            };
            // Add returns the row number it used, and that number builds the merge range for the
            // title row.
            int nc = q.Add(Xlsx.V("", 6));
            q.Merges.Add("A" + nc + ":J" + nc);
            int nr = q.Add(Xlsx.V("Công trình: " + prjName + " — xuất lúc " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"), 13));
            q.Merges.Add("A" + nr + ":J" + nr);
            q.Add(Xlsx.V("", 9));
            q.Add(new[] { "STT", "Mã hiệu", "Nội dung công việc / diễn giải", "Đơn vị", "Số CK", "Dài (m)", "Rộng (m)", "Cao (m)", "KL diễn giải", "Khối lượng" }
                .Select(v => Xlsx.V(v, 2)).ToArray());
            int stt = 0;
            foreach (var g in lines.GroupBy(l => l.Part))
            {
                int pr = q.Add(Xlsx.Row(Xlsx.V("", 7), Xlsx.V(g.Key, 7), Xlsx.Fill(8, 7)));
                q.Merges.Add("B" + pr + ":J" + pr);
                foreach (var L in g)
                {
                    // Detail rows follow their head row directly. Example: head row 12 with three
                    // details sums I13:I15, and K = 0.001 gives ROUND(SUM(I13:I15)*0.001,4).
                    int head = q.Next;
                    int s0 = head + 1, e0 = head + L.Det.Count;
                    string fm = "ROUND(SUM(I" + s0 + ":I" + e0 + ")"
                        + (Math.Abs(L.K - 1) > 1e-12 ? "*" + L.K.ToString("R", IC) : "") + ",4)";
                    // The head row shows the summed formula, with L.Q rounded to four places as
                    // its cached value.
                    q.Add(Xlsx.V(++stt, 5), Xlsx.V(L.Code, 10), Xlsx.V(L.Name), Xlsx.V(L.Unit, 10),
                        Xlsx.V(null), Xlsx.V(null), Xlsx.V(null), Xlsx.V(null), Xlsx.V(null),
                        Xlsx.Fm(fm, Math.Round(L.Q, 4), 8));
                    foreach (var d in L.Det)
                    {
                        int rr = q.Next;
                        bool hasDims = d.D != null || d.R != null || d.C != null;
                        // A detail with any dimension gets a PRODUCT formula over E..H only when
                        // N·D·R·C matches Q within a relative 1e-6. Otherwise the plain value is
                        // written, so the cell cannot show a different number. Example: N=2, D=3,
                        // R=0.2 and Q=1.2 gives the formula.
                        bool verify = hasDims && Math.Abs(Prod(d) - d.Q) < 1e-6 * Math.Max(1, Math.Abs(d.Q));
                        q.Add(Xlsx.Row(Xlsx.V(null), Xlsx.V(null), Xlsx.V("   " + d.Name),
                            Xlsx.V(null),
                            Xlsx.V(d.N.HasValue ? (object)d.N.Value : null, 4),
                            Xlsx.V(d.D.HasValue ? (object)d.D.Value : null, 3),
                            Xlsx.V(d.R.HasValue ? (object)d.R.Value : null, 3),
                            Xlsx.V(d.C.HasValue ? (object)d.C.Value : null, 3),
                            verify ? Xlsx.Fm("PRODUCT(E" + rr + ":H" + rr + ")", d.Q, 3) : Xlsx.V(d.Q, 3),
                            Xlsx.V(null)));
                    }
                }
            }
            // Two closing rows after the last part.
            q.Add();
            q.Add(Xlsx.V("", 9));
            // Tổng hợp theo mã; "Gồm" nêu các phần (tầng) đã gộp.
            var sum = new XSheet { Name = "Tổng hợp theo mã", Cols = new[] { 6.0, 13, 64, 9, 13, 30 }, Freeze = 4 };
            int sc = sum.Add(Xlsx.V("", 6)); sum.Merges.Add("A" + sc + ":F" + sc);
            int sr = sum.Add(Xlsx.V("Công trình: " + prjName, 13));
            sum.Merges.Add("A" + sr + ":F" + sr);
            sum.Add();
            sum.Add(new[] { "STT", "Mã hiệu", "Nội dung công việc", "Đơn vị", "Khối lượng", "Gồm" }.Select(v => Xlsx.V(v, 2)).ToArray());
            stt = 0;
            // Groups across all parts by code, name and unit. Unmatched keys have empty codes but
            // different names, so they stay separate. Gồm lists the distinct parts that were
            // merged.
            foreach (var m in lines.GroupBy(l => l.Code + "|" + l.Name + "|" + l.Unit))
            {
                var f1 = m.First();
                sum.Add(Xlsx.V(++stt, 5), Xlsx.V(f1.Code, 10), Xlsx.V(f1.Name), Xlsx.V(f1.Unit, 10),
                    Xlsx.V(Math.Round(m.Sum(l => l.Q), 4), 3),
                    Xlsx.V(string.Join("; ", m.Select(l => l.Part).Distinct())));
            }
            // Tổng hợp theo phần (tầng)
            var byPart = new XSheet { Name = "Tổng hợp theo phần", Cols = new[] { 6.0, 13, 64, 9, 13 }, Freeze = 4 };
            int ac = byPart.Add(Xlsx.V("", 6)); byPart.Merges.Add("A" + ac + ":E" + ac);
            int ar = byPart.Add(Xlsx.V("Công trình: " + prjName, 13));
            byPart.Merges.Add("A" + ar + ":E" + ar);
            byPart.Add();
            byPart.Add(new[] { "STT", "Mã hiệu", "Nội dung công việc", "Đơn vị", "Khối lượng" }.Select(v => Xlsx.V(v, 2)).ToArray());
            // Plain rounded values, not formulas, with numbering restarting in each part.
            foreach (var g in lines.GroupBy(l => l.Part))
            {
                int pr = byPart.Add(Xlsx.Row(Xlsx.V("", 7), Xlsx.V(g.Key, 7), Xlsx.Fill(3, 7)));
                byPart.Merges.Add("B" + pr + ":E" + pr);
                int s = 0;
                foreach (var L in g)
                    byPart.Add(Xlsx.V(++s, 5), Xlsx.V(L.Code, 10), Xlsx.V(L.Name), Xlsx.V(L.Unit, 10), Xlsx.V(Math.Round(L.Q, 4), 3));
            }
            // The workbook is saved with its three sheets in this order.
            Xlsx.Save(file, null, q, sum, byPart);
        }

        /// <summary>
        /// A missing count counts as 1 and missing dimensions are skipped. Example: N null, D=2,
        /// R=3 gives 6.
        /// </summary>
        static double Prod(DtDet d)
        {
            double p = d.N ?? 1;
            foreach (var v in new[] { d.D, d.R, d.C }) if (v != null) p *= v.Value;
            return p;
        }
    }
}
