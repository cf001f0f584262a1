/*
 * Collects printable pages from a drawing and plots the selected ones to a PDF file or a printer
 * in a single PlotEngine job. A page is either a paper layout, listed in tab order, or a sheet
 * frame placed on Model space. Run gathers both lists and settles the options from stored project
 * values, a command-line prompt in script mode, or a dialog. It then prepares the PDF path, sets
 * BACKGROUNDPLOT to 0 and calls Plot under a document lock. Plot builds override settings for each
 * page from its layout, chooses a device media through PickMedia (falling back to Largest), sets
 * window, rotation and scale, and streams every page into one document. Afterwards the collected
 * notes are reported and the source, device, style table and fit flag are written back to the
 * project.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;

namespace TorvoLia
{
    /// <summary>INBO - in cả bộ hồ sơ (các Layout giấy hoặc các tờ trên Model) ra PDF
    /// hoặc máy in trong 1 lần, mỗi trang thiết lập riêng. Dùng PlotEngine.
    /// </summary>
    public static class SheetPrint
    {
        /// <summary>Một trang in: layout giấy hoặc tờ trên Model do DTR ghép sẵn.</summary>
        public class Page
        {
            /// <summary>
            /// Model pages plot the Win window at scale K; layout pages plot with the layout's own
            /// area and keep its scale unless fit is forced.
            /// </summary>
            public bool Model;            // true = panel Model, false = layout trong giấy
            /// <summary>
            /// Only Layouts sets this, and such pages start with On false.
            /// </summary>
            public bool Empty;            // layout khong co viewport nao
            /// <summary>
            /// Set when the sheet's xdata kind is "TOD"; Plot then turns on PlotTransparency for
            /// this page.
            /// </summary>
            public bool Transp;           // tờ TOD: in kèm độ trong suốt
            /// <summary>
            /// For Model pages this is the id of the single Model layout, shared by every sheet.
            /// </summary>
            public ObjectId Layout;       // layout chua tờ
            /// <summary>
            /// Drawing units: for a block sheet the corner is the insertion point and the size is
            /// PW*K by PH*K.
            /// </summary>
            public Extents2d Win;         // cửa sổ in trên Model
            public string Name = "";
            public string Title = "";
            /// <summary>
            /// Run plots only pages with On true; the dialog can change it.
            /// </summary>
            public bool On = true;
            /// <summary>
            /// Orientation matters: PickMedia treats PW &gt;= PH as landscape and Plot compares it
            /// with the chosen media's orientation.
            /// </summary>
            public double PW, PH;         // khổ tờ (mm), theo hướng của tờ
            /// <summary>
            /// For block sheets this is the absolute X scale factor of the block, used as a 1:K
            /// custom scale when not fitting.
            /// </summary>
            public double K = 1;          // mẫu số tỉ lệ in khi khổ thật: 50 = 1:50
            public string Paper           // tên khổ theo Dalmerix (MẪU tờ, không phải khổ máy chọn)
            {
                get
                {
                    // Orientation is ignored: the longer side is compared with W and the shorter
                    // with H, each within 3 mm, so a 297 x 420 sheet matches a paper with W 420
                    // and H 297.
                    Paper p = TorvoLia.Paper.All.FirstOrDefault(x =>
                        Math.Abs(x.W - Math.Max(PW, PH)) < 3 && Math.Abs(x.H - Math.Min(PW, PH)) < 3);
                    // With no match, the name is built from the two sides in sheet order, PW then
                    // PH.
                    return p == null ? Calc.I(PW) + "x" + Calc.I(PH) : p.Name;
                }
            }
            /// <summary>
            /// Scale is shown only for Model pages, since layout pages have no K of their own.
            /// </summary>
            public override string ToString()
                => Name + "   " + Paper
                   + (Model ? "  1:" + Calc.I(K) : "")
                   + (Empty ? "   (trang trống)" : "")
                   + (Title == "" ? "" : "   " + Title);
        }
        /// <summary>true = file .pdf; ngược lại là tên máy in.</summary>
        public static bool ToFile(string dev)
        {
            // Any device whose name contains "PDF", in any case, counts as file output; a null
            // name is treated as empty and so as a printer.
            return (dev ?? "").IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>Các layout giấy, sắp theo thứ tự tab.</summary>
        public static List<Page> Layouts(Database db)
        {
            // Each page is paired with TabOrder so the list can be sorted after the dictionary is
            // read in its own order.
            List<Tuple<int, Page>> list = new List<Tuple<int, Page>>();
            using (Transaction tx = db.TransactionManager.StartTransaction())
            {
                DBDictionary lays = (DBDictionary)tx.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry en in lays)
                {
                    Layout l = (Layout)tx.GetObject(en.Value, OpenMode.ForRead);
                    // The Model layout is skipped; only paper layouts become pages here.
                    if (l.ModelType) continue;
                    // Layout moi (chua lua chon may in) thuong PlotPaperSize = 0 - in se loi -> du phong
                    Point2d sz = l.PlotPaperSize;
                    // A rotation of 90 or 270 swaps width and height, so PW/PH follow the plotted
                    // orientation.
                    bool rot = l.PlotRotation == PlotRotation.Degrees090
                            || l.PlotRotation == PlotRotation.Degrees270;
                    // A side under 1 mm falls back to 420 x 297 landscape.
                    if (sz.X < 1 || sz.Y < 1) sz = new Point2d(420, 297);

                    // Viewport giấy (Number <= 1) không tính; có đối tượng khác hoặc viewport thật là trang có nội dung.
                    int nViewport = 0;
                    BlockTableRecord btr = (BlockTableRecord)tx.GetObject(l.BlockTableRecordId, OpenMode.ForRead);
                    // The loop stops at the first entity that is not a viewport numbered 1 or
                    // lower, so nViewport ends as 0 or 1; a layout holding only its paper viewport
                    // counts as empty.
                    foreach (ObjectId oid in btr)
                    {
                        Viewport vp = tx.GetObject(oid, OpenMode.ForRead) as Viewport;
                        if (vp != null && vp.Number <= 1) continue;
                        nViewport++;
                        break;
                    }

                    // Pages with content start selected; empty ones are still listed but start
                    // unselected.
                    list.Add(Tuple.Create(l.TabOrder, new Page
                    {
                        Name = l.LayoutName, Layout = en.Value,
                        PW = rot ? sz.Y : sz.X, PH = rot ? sz.X : sz.Y, On = nViewport > 0,
                        Empty = nViewport == 0
                    }));
                }
                tx.Commit();
            }
            // Sorting by tab order gives the order the tabs show.
            return list.OrderBy(t => t.Item1).Select(t => t.Item2).ToList();
        }

        /// <summary>Tờ in ngay trên Model (do DTR / DTRKM ghép).</summary>
        public static List<Page> ModelSheets(Database db, Project prj)
        {
            List<Page> sheets = new List<Page>();
            // Stays Null when no Model layout is found, and every Model page then carries that
            // Null id.
            ObjectId modelLayout = ObjectId.Null;
            using (Transaction tx = db.TransactionManager.StartTransaction())
            {
                DBDictionary lays = (DBDictionary)tx.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry en in lays)
                {
                    Layout l = (Layout)tx.GetObject(en.Value, OpenMode.ForRead);
                    if (!l.ModelType) continue;
                    modelLayout = en.Value; break;
                }
                // Only block references (DXF name INSERT) can be sheet frames.
                foreach (ObjectId oid in Acad.ModelSpace(tx, db))
                {
                    if (oid.ObjectClass.DxfName != "INSERT") continue;
                    BlockReference b = (BlockReference)tx.GetObject(oid, OpenMode.ForRead);
                    // Expected values: kind at index 1, name at 2, title at 3, paper name at 4 and
                    // a scale at 5, so at least six entries are required.
                    using (ResultBuffer rb = b.GetXDataForApplication("VNM_TRANGM"))
                    {
                        if (rb == null) continue;
                        TypedValue[] d = rb.AsArray();
                        string kind = d.Length > 1 ? Convert.ToString(d[1].Value) : "";
                        if (d.Length < 6 || (kind != "TO" && kind != "TOK" && kind != "TOA" && kind != "TOD"))
                            continue;                       // chi tờ do Dalmerix/DTR ghep
                        Paper ps = Paper.Of(Convert.ToString(d[4].Value));
                        // The absolute value keeps mirrored blocks positive; the stored scale at
                        // index 5 is used only when the X scale is 0.
                        double k = Math.Abs(b.ScaleFactors.X);
                        if (k <= 0) k = Convert.ToDouble(d[5].Value);
                        Point3d p = b.Position;
                        // Example: insertion (1000, 2000), paper 420 x 297 and k 50 give the
                        // window (1000, 2000)-(22000, 16850).
                        sheets.Add(new Page
                        {
                            Model = true, Layout = modelLayout, Name = Convert.ToString(d[2].Value),
                            Title = Convert.ToString(d[3].Value), K = k, PW = ps.W, PH = ps.H,
                            Transp = kind == "TOD",
                            Win = new Extents2d(p.X, p.Y, p.X + ps.W * k, p.Y + ps.H * k)
                        });
                    }
                }
                tx.Commit();
            }
            // Không có block tờ: đọc danh sách tờ lưu trong dự án (dtrm)
            if (sheets.Count == 0)
            {
                string raw;
                if (prj.S.TryGetValue("dtrm", out raw) && !string.IsNullOrEmpty(raw))
                    foreach (string part in raw.Split('~'))
                    {
                        int bar = part.IndexOf('|');
                        // Everything after the first bar is the title, so a title may itself
                        // contain bars.
                        string core = bar < 0 ? part : part.Substring(0, bar);
                        string title = bar < 0 ? "" : part.Substring(bar + 1);
                        string[] f = core.Split(':');
                        if (f.Length < 3) continue;
                        string[] c = f[1].Split(',');
                        double x1, y1, x2, y2, k;
                        if (c.Length >= 4 && Num(c[0], out x1) && Num(c[1], out y1)
                            && Num(c[2], out x2) && Num(c[3], out y2)
                            && Num(f[2], out k) && k > 0)
                            sheets.Add(new Page { Model = true, Layout = modelLayout,
                                Name = f[0], Title = title, K = k,
                                PW = (x2 - x1) / k, PH = (y2 - y1) / k,
                                Win = new Extents2d(x1, y1, x2, y2) });
                    }
            }
            // Sắp theo số tờ (C02 < C10).
            return sheets.OrderBy(pg => NatKey(pg.Name)).ToList();
        }

        /// <summary>
        /// Invariant culture means '.' is the decimal separator whatever the Windows locale.
        /// </summary>
        static bool Num(string s, out double v)
        { return double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v); }
        /// <summary>Khóa tự nhiên: phần số ở cuối đệm thành 6 chữ số → C02 &lt; C10.</summary>
        static string NatKey(string s)
        {
            s = s ?? "";
            int i = s.Length;
            while (i > 0 && char.IsDigit(s[i - 1])) i--;
            // A name with no trailing digits is returned unchanged.
            if (i >= s.Length) return s;
            // Example: "C2" becomes "C000002" and "C10" becomes "C000010", so C2 sorts first; a
            // run longer than six digits is left as is.
            return s.Substring(0, i) + s.Substring(i).PadLeft(6, '0');
        }
        /// <summary>
        /// Options for one run; Model picks the source list, Fit forces scale-to-fit and Open opens
        /// the PDF afterwards.
        /// </summary>
        public class Opt
        {
            public bool Model, Fit, Open = true;
            public string Device = "DWG To PDF.pc3";   // máy in / file PDF
            public string Ctb = "monochrome.ctb";        // bảng nét
            /// <summary>
            /// Empty lets PickMedia choose per page; a set value is used for every page and forces
            /// fit.
            /// </summary>
            public string Media = "";                    // trống = tự chọn khổ theo trang
            /// <summary>
            /// Output path, used only when ToFile(Device) is true.
            /// </summary>
            public string Pdf = "";
        }

        public static void Run(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            Database db = doc.Database;
            Editor ed = doc.Editor;
            Project prj = Cmds.Open(db);
            List<Page> sheets = Layouts(db);
            List<Page> models = ModelSheets(db, prj);
            if (sheets.Count == 0 && models.Count == 0)
            {
                ed.WriteMessage("\nKhông có trang Layout nào, trên Model cũng chưa có tờ do DTR (Model) / DTRKM ghép.");
                return;
            }
            Opt o = new Opt();
            string s;
            // Model is chosen only when Model sheets exist. With no layouts it is automatic;
            // otherwise a stored "inboSrc" value decides, and without one "dtrModel" equal to "1"
            // does.
            o.Model = models.Count > 0 && (sheets.Count == 0
                || (prj.S.TryGetValue("inboSrc", out s) ? s == "Model"
                    : prj.S.TryGetValue("dtrModel", out s) && s == "1"));
            // Empty stored values are ignored so the defaults stay.
            if (prj.S.TryGetValue("inboDev", out s) && s != "") o.Device = s;
            if (prj.S.TryGetValue("inboCtb", out s) && s != "") o.Ctb = s;
            if (prj.S.TryGetValue("inboFit", out s)) o.Fit = s == "1";
            // Default PDF path in the export folder, with a suffix that depends on the source.
            Func<bool,string> defPdf = m => Path.Combine(Cmds.ExportDir(db, prj),
                Cmds.SafeFile(Ctx.GS("name")) + (m ? "_HoSo_Model.pdf" : "_HoSoKetCau.pdf"));

            // Script mode asks at the command line instead of showing the dialog.
            if (Cmds.ScriptMode())
            {
                if (sheets.Count > 0 && models.Count > 0)
                {
                    PromptResult src = ed.GetKeywords(new PromptKeywordOptions(
                        "\nIn [Layout/Model] <" + (o.Model ? "Model" : "Layout") + ">: ", "Layout Model")
                    { AllowNone = true });
                    // Pressing Enter (None) keeps the default from stored values; a cancel or any
                    // other status ends the command.
                    if (src.Status == PromptStatus.OK) o.Model = src.StringResult == "Model";
                    else if (src.Status != PromptStatus.None) return;
                }
                else o.Model = models.Count > 0;
                // Script mode always plots to PDF with automatic media, no fit and no opening,
                // whatever the stored device.
                o.Device = "DWG To PDF.pc3"; o.Media = ""; o.Fit = false; o.Open = false;
                o.Pdf = defPdf(o.Model);
                PromptResult r = ed.GetString(new PromptStringOptions("\nFile PDF <" + o.Pdf + ">: ")
                { AllowSpaces = true });
                if (r.Status != PromptStatus.OK) return;
                // Surrounding quotes are stripped so quoted paths work; an empty answer keeps the
                // default.
                string t = r.StringResult.Trim().Trim('"');
                if (t != "") o.Pdf = t;
            }
            else
            {
                o.Pdf = defPdf(o.Model);
                // The dialog edits o and the pages' On flags; returning false ends the command.
                if (!ShowForm(o, sheets, models, defPdf)) return;
            }

            // Chỉ in những trang được chọn.
            List<Page> pages = (o.Model ? models : sheets).Where(pg => pg.On).ToList();
            if (pages.Count == 0) { ed.WriteMessage("\nChưa chọn trang nào để in."); return; }
            // Starting a new plot while one is in progress is refused.
            if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
            {
                ed.WriteMessage("\nAutoCAD đang in, thử lại sau."); return;
            }
            bool file = ToFile(o.Device);
            if (file)
            {
                // The extension is appended when missing so the engine gets a .pdf name.
                if (!o.Pdf.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) o.Pdf += ".pdf";
                try
                {
                    // The folder is created here so a write problem is reported before any page is
                    // plotted.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(o.Pdf)));
                    if (File.Exists(o.Pdf)) File.Delete(o.Pdf);   // Acrobat giữ file -> lỗi rõ ràng
                }
                catch (Exception ex)
                {
                    ed.WriteMessage("\nKhông ghi được " + o.Pdf
                        + " (file đang mở trong trình xem PDF?): " + ex.Message);
                    return;
                }
            }
            // The old value is kept so the finally block can restore it; 0 runs the plot in the
            // foreground during the call.
            object vbgp = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("BACKGROUNDPLOT");
            List<string> notes = new List<string>();
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("BACKGROUNDPLOT", (short)0);
                // The lock is held because Plot switches the current layout and opens layout
                // objects.
                using (doc.LockDocument())
                    Plot(doc, pages, o, file, notes);
                // Both the path ({2}) and the device ({3}) are passed; each message uses only one
                // of them.
                ed.WriteMessage(file ? "\nĐã in {0} trang ({1}) ra {2}"
                                     : "\nĐã gửi {0} trang ({1}) tới máy in {3}",
                    pages.Count, o.Model ? "các tờ trên Model" : "Layout", o.Pdf, o.Device);
                // Repeated notes, such as the same missing style table on every page, are printed
                // once.
                foreach (string n in notes.Distinct())
                    ed.WriteMessage("\n  Lưu ý: " + n);
                // The PDF opens only in interactive mode, and a failure to open it is ignored.
                if (file && o.Open && !Cmds.ScriptMode()) { try { System.Diagnostics.Process.Start(o.Pdf); } catch { } }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nKhông in được: " + ex.Message);
                RibbonUi.Log("INBO: " + ex);
            }
            finally
            {
                // Restoring runs even after a failed plot; errors here are ignored.
                try { Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("BACKGROUNDPLOT", vbgp); }
                catch { }
            }
            // Reached after both success and failure, but not after the earlier returns.
            prj.S["inboSrc"] = o.Model ? "Model" : "Layout";
            prj.S["inboDev"] = o.Device; prj.S["inboCtb"] = o.Ctb; prj.S["inboFit"] = o.Fit ? "1" : "0";
            // A failure to save the project is ignored.
            try { Storage.Save(db, prj); } catch { }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static bool ShowForm(Opt o, List<Page> lays, List<Page> mods, Func<bool,string> defPdf)
        {
            // The form works on o and the page lists directly; its Ok flag is the result.
            PrintForm f = new PrintForm(o, lays, mods, defPdf);
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(f);
            return f.Ok;
        }

        /// <summary>Chọn media của máy in có kích thước khớp khổ tờ, ưu tiên đúng hướng;
        /// media mang tên khổ (full_bleed trước) được thử trước.</summary>
        static string PickMedia(PlotSettingsValidator psv, PlotSettings ps, double pw, double ph,
            Dictionary<string, string> cache)
        {
            // lw/lh are orientation-free sides; a square sheet counts as landscape.
            double lw = Math.Max(pw, ph), lh = Math.Min(pw, ph);
            bool land = pw >= ph;
            // The key keeps orientation and rounds to mm, so 420x297 and 297x420 are cached
            // separately; a null result is cached too, so a failed search is not repeated.
            string ck = Math.Round(pw) + "x" + Math.Round(ph);
            string hit;
            if (cache.TryGetValue(ck, out hit)) return hit;
            // The current media is saved and restored after the trial settings below.
            string cur = ps.CanonicalMediaName;
            List<string> medias = psv.GetCanonicalMediaNameList(ps).Cast<string>().ToList();
            Paper named = Paper.All.FirstOrDefault(q => Math.Abs(q.W - lw) < 3 && Math.Abs(q.H - lh) < 3);
            // Duyệt tất cả media, khớp kích thước và đúng hướng là chọn ngay.
            IEnumerable<string> order = medias.Where(m => named != null
                && m.IndexOf(named.Name, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderByDescending(m => m.IndexOf("full_bleed", StringComparison.OrdinalIgnoreCase) >= 0)
                .Concat(medias);
            string any = null;
            foreach (string m in order.Distinct())
            {
                // Each media is tried by setting it and reading back PlotPaperSize; media that
                // cannot be set are skipped.
                try { psv.SetCanonicalMediaName(ps, m); } catch { continue; }
                Point2d got = ps.PlotPaperSize;
                double big = Math.Max(got.X, got.Y), small = Math.Min(got.X, got.Y);
                if (Math.Abs(big - lw) < 3 && Math.Abs(small - lh) < 3)
                {
                    // A size match in the right orientation ends the search; the first size-only
                    // match is kept as a fallback.
                    if ((got.X >= got.Y) == land) { hit = m; break; }   // khop ca huong
                    if (any == null) any = m;
                }
            }
            try { if (cur != null) psv.SetCanonicalMediaName(ps, cur); } catch { }
            // Example: for a 297 x 420 portrait sheet, a media reading back 420 x 297 is only
            // remembered, while one reading back 297 x 420 is returned at once.
            cache[ck] = hit ?? any;
            return hit ?? any;        // uu tien dung khoan, khong thi dung tam theo kich thuoc
        }

        /// <summary>
        /// Returns the media with the largest area, or null when none can be set; ps is left on the
        /// last media tried, so the caller sets the media afterwards.
        /// </summary>
        static string Largest(PlotSettingsValidator psv, PlotSettings ps)
        {
            string best = null; double a = 0;
            foreach (string m in psv.GetCanonicalMediaNameList(ps))
            {
                try { psv.SetCanonicalMediaName(ps, m); } catch { continue; }
                Point2d s = ps.PlotPaperSize;
                if (s.X * s.Y > a) { a = s.X * s.Y; best = m; }
            }
            return best;
        }

        static void Plot(Autodesk.AutoCAD.ApplicationServices.Document doc, List<Page> pages, Opt o, bool file, List<string> notes)
        {
            Database db = doc.Database;
            PlotSettingsValidator psv = PlotSettingsValidator.Current;
            Dictionary<string, string> mediaCache = new Dictionary<string, string>();
            // Found once per call, the first time a page has no matching media.
            string largest = null;   // khổ lớn nhất của máy, dùng khi không có khổ khớp
            // One transaction and one publish engine serve all pages, so they end up in a single
            // document.
            using (Transaction tx = db.TransactionManager.StartTransaction())
            using (PlotEngine eng = PlotFactory.CreatePublishEngine())
            {
                PlotProgressDialog pd = null;
                // The progress dialog is only shown interactively; if creating it fails, pd stays
                // null and every later use checks for that.
                try { if (!Cmds.ScriptMode()) pd = new PlotProgressDialog(false, pages.Count, true); }
                catch { pd = null; }
                try
                {
                    // Names the current step so an error can say where the page failed.
                    string stage = "";
                    for (int i = 0; i < pages.Count; i++)
                    {
                        Page pg = pages[i];
                        try
                        {
                        stage = "chọn trang";
                        // The current layout is switched before each page is plotted.
                        LayoutManager.Current.CurrentLayout = pg.Model ? "Model" : pg.Name;
                        Layout lay = (Layout)tx.GetObject(pg.Layout, OpenMode.ForRead);
                        // The layout's settings are copied into a new object and passed as
                        // OverrideSettings, so the layout itself, opened for read, stays
                        // unchanged.
                        PlotSettings ps = new PlotSettings(lay.ModelType);
                        ps.CopyFrom(lay);
                        // This may differ from PW/PH, which fall back to 420 x 297 when the layout
                        // has no size.
                        Point2d paper = lay.PlotPaperSize;  // khổ giấy THẬT của layout (không phải khổ tờ)
                        PlotRotation lrot = lay.PlotRotation;

                        stage = "máy in " + o.Device;
                        psv.SetPlotConfigurationName(ps, o.Device, null);
                        // The media and style lists are refreshed after the device change so they
                        // match the new device.
                        psv.RefreshLists(ps);
                        bool fit = o.Fit;
                        stage = "khổ giấy";
                        string pick = o.Media != "" ? o.Media : PickMedia(psv, ps, pg.PW, pg.PH, mediaCache);
                        // With no fitting media the largest one is used, fit is forced and a note
                        // is added.
                        if (pick == null)
                        {
                            if (largest == null) largest = Largest(psv, ps);
                            pick = largest; fit = true;
                            notes.Add(o.Device + " không có khổ " + pg.Paper + ": in vừa khổ lớn nhất của máy");
                        }
                        // If even Largest found nothing, the copied media is kept.
                        if (pick != null) psv.SetCanonicalMediaName(ps, pick);
                        // Chọn khổ giấy cố định thì luôn in vừa khổ.
                        if (o.Media != "") fit = true;
                        psv.SetPlotPaperUnits(ps, PlotPaperUnit.Millimeters);
                        // Hướng khổ giấy đã chọn (ngang khi W >= H).
                        Point2d media = ps.PlotPaperSize;      // khổ thật sau khi chọn khổ
                        // Square media counts as landscape, the same rule PickMedia applies to
                        // sheets.
                        bool landscape = media.X >= media.Y;
                        stage = "vùng in, tỉ lệ";
                        if (pg.Model)
                        {
                            // Model pages plot exactly the sheet window.
                            psv.SetPlotWindowArea(ps, pg.Win);
                            psv.SetPlotType(ps, PlotType.Window);
                            // Xoay 90° khi hướng tờ khác hướng khổ giấy.
                            psv.SetPlotRotation(ps, (landscape == (pg.PW >= pg.PH))
                                ? PlotRotation.Degrees000 : PlotRotation.Degrees090);
                            // Without fit the custom scale maps 1 mm of paper to K drawing units;
                            // with K 50 this prints at 1:50.
                            if (fit)
                            { psv.SetUseStandardScale(ps, true); psv.SetStdScaleType(ps, StdScaleType.ScaleToFit); }
                            else { psv.SetUseStandardScale(ps, false); psv.SetCustomPrintScale(ps, new CustomScale(1, pg.K)); }
                            psv.SetPlotCentered(ps, true);
                        }
                        else
                        {
                            // Trang layout: giữ góc xoay của layout, đảo 90° khi hướng khổ giấy khác hướng trang.
                            bool pageLandscape = paper.X < 1 || paper.X >= paper.Y;
                            // When orientations differ the rotation turns by a quarter: 0 to 90,
                            // 90 to 0, 180 to 270 and 270 to 180. A layout paper width under 1
                            // counts as landscape.
                            PlotRotation rot = lrot;
                            if (landscape != pageLandscape)
                                rot = lrot == PlotRotation.Degrees090 ? PlotRotation.Degrees000
                                    : lrot == PlotRotation.Degrees180 ? PlotRotation.Degrees270
                                    : lrot == PlotRotation.Degrees270 ? PlotRotation.Degrees180 : PlotRotation.Degrees090;
                            psv.SetPlotRotation(ps, rot);
                            // Without fit the layout keeps its own scale and centering.
                            if (fit)
                            { psv.SetUseStandardScale(ps, true); psv.SetStdScaleType(ps, StdScaleType.ScaleToFit); psv.SetPlotCentered(ps, true); }
                        }
                        // A missing style table does not stop the page; a note is added instead.
                        try { psv.SetCurrentStyleSheet(ps, o.Ctb); }
                        catch { notes.Add("không có bảng nét " + o.Ctb); }
                        if (pg.Transp) ps.PlotTransparency = true;   // tờ TOD in kèm độ trong suốt
                        stage = "kiểm thiết lập in";
                        PlotInfo info = new PlotInfo { Layout = pg.Layout, OverrideSettings = ps };
                        // Settings are validated for every page; any exception is wrapped below
                        // with the page name and stage.
                        new PlotInfoValidator { MediaMatchingPolicy = MatchingPolicy.MatchEnabled }.Validate(info);
                        stage = "in";
                        // The plot and the document are begun only once, with the first page's
                        // info; a file name is given only for file output.
                        if (i == 0)
                        {
                            if (pd != null)
                            {
                                pd.set_PlotMsgString(PlotMessageIndex.DialogTitle, "In bộ hồ sơ");
                                pd.OnBeginPlot();
                                pd.IsVisible = true;
                            }
                            eng.BeginPlot(pd, null);
                            eng.BeginDocument(info, doc.Name, null, 1, file, file ? o.Pdf : null);
                        }
                        if (pd != null)
                        {
                            pd.set_PlotMsgString(PlotMessageIndex.SheetSetProgressCaption,
                                "Trang " + (i + 1) + " / " + pages.Count + ": " + pg.Name);
                            pd.OnBeginSheet();
                        }
                        // Only the last index marks the final page of the document.
                        eng.BeginPage(new PlotPageInfo(), info, i == pages.Count - 1, null);
                        eng.BeginGenerateGraphics(null);
                        eng.EndGenerateGraphics(null);
                        eng.EndPage(null);
                        if (pd != null) pd.OnEndSheet();
                        }
                        catch (Exception ex)
                        {
                            // Rethrowing leaves the loop, so the remaining pages are not plotted
                            // and EndDocument is not reached.
                            throw new Exception("trang " + pg.Name + " (" + stage + "): " + ex.Message, ex);
                        }
                    }
                    // The document and the plot end only after every page has gone through.
                    eng.EndDocument(null);
                    if (pd != null) pd.OnEndPlot();
                    eng.EndPlot(null);
                }
                finally
                {
                    // The progress dialog is disposed and Model is made current again, even after
                    // an error.
                    if (pd != null) pd.Dispose();
                    try { LayoutManager.Current.CurrentLayout = "Model"; } catch { }
                }
                // Commits the transaction, which was used only to open layouts for read.
                tx.Commit();
            }
        }
    }
}
