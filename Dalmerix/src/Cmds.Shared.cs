using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = System.Exception;

namespace TorvoLia
{
    // Phần dùng chung của các lệnh kết cấu: mở dự án, hỏi cấu kiện / phạm vi / file, dựng khối lượng,
    // vẽ chi tiết (thẻ XData VNM_CT) và bảng thép (thẻ VNM_TK), tự vẽ lại khi thông số đổi.
    public partial class Cmds
    {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>XData của chi tiết: app, id cấu kiện, loại, gốc X, gốc Y, số hình (short), dấu thông số.</summary>
        const string CtApp = "VNM_CT";
        /// <summary>XData của bảng thép: app, kiểu (short: 0 móng, 1 dầm, 2 thân, 3 tổng hợp), phạm vi, gốc X, gốc Y.</summary>
        const string TkApp = "VNM_TK";
        /// <summary>Phạm vi của bảng vẽ theo vùng chọn: không tự vẽ lại (không còn biết vùng chọn).</summary>
        const string SelTag = "CHON";

        /// <summary>Cấu kiện chọn sẵn trong hộp thoại quản lý, cho lệnh tiếp theo (AskItem dùng ngay).</summary>
        public static Mong Preselect;

        /// <summary>Dự án của bản vẽ (tạo khi chưa có) thành dự án hiện hành; đăng ký app id XData.</summary>
        public static Project Open(Database db)
        {
            var prj = Storage.Load(db, true);
            Ctx.Prj = prj;
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                { Acad.RegApp(tr, db, CtApp); Acad.RegApp(tr, db, TkApp); tr.Commit(); }
            }
            catch (Exception ex) { RibbonUi.Log("Cmds.Open regapp: " + ex.Message); }
            return prj;
        }

        /// <summary>Đang chạy script (CMDACTIVE bit 4): không mở hộp thoại, hỏi trên dòng lệnh.</summary>
        public static bool ScriptMode()
        {
            try { return (Convert.ToInt32(Application.GetSystemVariable("CMDACTIVE")) & 4) != 0; }
            catch { return false; }
        }

        /// <summary>
        /// Quantities of the current part (foundation, beams, or body members when Ctx.Body is set) from
        /// what is placed in the drawing. cols are the plan columns for beam joins (read when null);
        /// scope limits the count to selected objects.
        /// </summary>
        public static QModel BuildModel(Database db, Project prj, List<List<double[]>> cols, bool beams, HashSet<ObjectId> scope)
        {
            Dictionary<string, int> counts; List<StripInst> strips;
            Acad.CountPlacements(db, prj, out counts, out strips, scope);
            if (beams && !Ctx.Body && cols == null) cols = Acad.PlanColumns(db);
            var m = QModel.Build(prj, counts, strips, beams, cols, scope != null);
            m.SelCount = scope != null ? scope.Count : 0;
            m.Label = Ctx.Body ? "CẤU KIỆN THÂN" : beams ? "DẦM" : "MÓNG";
            return m;
        }

        // ---------------------------------------------------------------- hỏi

        /// <summary>
        /// Asks for one item among those passing filter; Enter takes the current one. The item chosen
        /// in the manager dialog (Preselect) is taken without asking.
        /// </summary>
        public static Mong AskItem(Editor ed, Project prj, Func<Mong, bool> filter, string title)
        {
            var pool = prj.Items.Where(filter).ToList();
            if (Preselect != null)
            {
                var p = pool.FirstOrDefault(i => i.Id == Preselect.Id);
                if (p != null) return p;
            }
            if (pool.Count == 0)
            {
                ed.WriteMessage("\n{0}: chưa có cấu kiện nào — tạo trước trong hộp thoại quản lý (QLM / QLD / QLTH) hoặc bằng -QLM / -QLD / -QLTH.", title);
                return null;
            }
            var def = prj.Current != null && filter(prj.Current) ? prj.Current : pool[0];
            var r = ed.GetString(new PromptStringOptions("\n" + title + " — tên cấu kiện (" + Names(pool) + ") <" + def.Name + ">: ") { AllowSpaces = false });
            if (r.Status != PromptStatus.OK) return null;
            string s = r.StringResult.Trim();
            if (s == "") return def;
            var it = Find(pool, s);
            if (it == null) ed.WriteMessage("\nKhông có cấu kiện tên {0} (có: {1}).", s, Names(pool));
            return it;
        }

        /// <summary>Asks for several items by name; Enter or * takes them all. Null when cancelled.</summary>
        public static List<Mong> AskMany(Editor ed, Project prj, Func<Mong, bool> filter, string noun)
        {
            var pool = prj.Items.Where(filter).ToList();
            if (pool.Count == 0) { ed.WriteMessage("\nChưa có {0} nào.", noun); return null; }
            var r = ed.GetString(new PromptStringOptions("\nCác " + noun + " cần vẽ chi tiết, tên cách nhau dấu cách (" + Names(pool) + ") <tất cả>: ") { AllowSpaces = true });
            if (r.Status != PromptStatus.OK) return null;
            string s = r.StringResult.Trim();
            if (s == "" || s == "*") return pool;
            var res = new List<Mong>();
            foreach (var t in s.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var it = Find(pool, t);
                if (it == null) ed.WriteMessage("\nKhông có {0} tên {1} — bỏ qua.", noun, t);
                else if (!res.Contains(it)) res.Add(it);
            }
            return res;
        }

        static Mong Find(List<Mong> pool, string s)
        {
            return pool.FirstOrDefault(i => string.Equals(i.Name, s, StringComparison.OrdinalIgnoreCase))
                ?? pool.FirstOrDefault(i => string.Equals(Acad.SafeName(i.Name), Acad.SafeName(s), StringComparison.OrdinalIgnoreCase));
        }
        static string Names(List<Mong> pool)
        {
            return string.Join(", ", pool.Take(12).Select(i => i.Name)) + (pool.Count > 12 ? ", …" : "");
        }

        /// <summary>
        /// Objects selected before the command are the scope; otherwise Chon asks for a selection and
        /// TatCa (or Enter) leaves scope null for the whole drawing. False when cancelled.
        /// </summary>
        public static bool AskScope(Editor ed, out HashSet<ObjectId> scope)
        {
            scope = null;
            var imp = ed.SelectImplied();
            if (imp.Status == PromptStatus.OK && imp.Value != null && imp.Value.Count > 0)
            {
                scope = new HashSet<ObjectId>(imp.Value.GetObjectIds());
                ed.WriteMessage("\nLấy theo {0} đối tượng đã chọn.", scope.Count);
                return true;
            }
            var k = ed.GetKeywords(new PromptKeywordOptions("\nPhạm vi [Chon/TatCa] <TatCa>: ", "Chon TatCa") { AllowNone = true });
            if (k.Status == PromptStatus.None || (k.Status == PromptStatus.OK && k.StringResult == "TatCa")) return true;
            if (k.Status != PromptStatus.OK) return false;
            var sel = ed.GetSelection();
            if (sel.Status != PromptStatus.OK) return false;
            scope = new HashSet<ObjectId>(sel.Value.GetObjectIds());
            return true;
        }

        // ---------------------------------------------------------------- file

        /// <summary>Tên dùng được làm tên file (ký tự cấm thành _).</summary>
        public static string SafeFile(string s)
        {
            var bad = Path.GetInvalidFileNameChars();
            var r = new string((s ?? "").Trim().Select(c => bad.Contains(c) || c == ':' || c == '\\' || c == '/' ? '_' : c).ToArray()).Trim('.', ' ');
            return r == "" ? "BanVe" : r;
        }

        /// <summary>Thư mục xuất file: xlDir của dự án, không có thì thư mục bản vẽ (đã lưu), cuối cùng là Documents.</summary>
        public static string ExportDir(Database db, Project prj)
        {
            string d;
            if (prj.S.TryGetValue("xlDir", out d) && !string.IsNullOrWhiteSpace(d)) return d.Trim();
            try
            {
                string fn = db.Filename, nm = Path.GetFileNameWithoutExtension(fn ?? "");
                // An unsaved drawing reports its template (acad*.dwt) or DrawingN.
                if (!string.IsNullOrEmpty(fn) && Path.IsPathRooted(fn) && !nm.StartsWith("acad", StringComparison.OrdinalIgnoreCase)
                    && !nm.StartsWith("Drawing", StringComparison.OrdinalIgnoreCase) && Directory.Exists(Path.GetDirectoryName(fn)))
                    return Path.GetDirectoryName(fn);
            }
            catch { }
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        /// <summary>
        /// Asks where to save an .xlsx of the given kind (script: on the command line). The folder of
        /// the last file of that kind is offered first. Null when cancelled.
        /// </summary>
        public static string AskXlsx(Editor ed, Database db, Project prj, string kind, string defName)
        {
            string dir = ExportDir(db, prj), last;
            if (prj.S.TryGetValue("xlFile" + kind, out last) && !string.IsNullOrWhiteSpace(last))
                try { if (Directory.Exists(Path.GetDirectoryName(last))) dir = Path.GetDirectoryName(last); } catch { }
            string def = Path.Combine(dir, defName);
            string file;
            if (ScriptMode())
            {
                var r = ed.GetString(new PromptStringOptions("\nTên file Excel <" + def + ">: ") { AllowSpaces = true });
                if (r.Status != PromptStatus.OK) return null;
                file = r.StringResult.Trim().Trim('"');
                if (file == "") file = def;
                if (!Path.IsPathRooted(file)) file = Path.Combine(dir, file);
            }
            else
            {
                using (var sfd = new SaveFileDialog
                {
                    Filter = "Excel (*.xlsx)|*.xlsx", FileName = Path.GetFileName(def), InitialDirectory = dir,
                    OverwritePrompt = false, Title = Brand.Title("Lưu file Excel")
                })
                {
                    if (UiCmds.ShowDlg(sfd) != DialogResult.OK) return null;
                    file = sfd.FileName;
                }
            }
            if (!file.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) file += ".xlsx";
            return file;
        }

        /// <summary>Nhớ file Excel vừa xuất theo loại (lần sau gợi ý lại thư mục, cập nhật vào file này).</summary>
        public static void RememberXlsx(Database db, Project prj, string kind, string path)
        {
            prj.S["xlFile" + kind] = path;
            Storage.Save(db, prj);
        }

        // ---------------------------------------------------------------- theo dõi thay đổi

        static string Sig(Mong m, bool qty)
        {
            return m.Type + "|" + m.Name + (qty ? "|" + m.Qty : "") + "|"
                + string.Join(";", m.P.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value.ToString("R", IC))) + "|"
                + string.Join(";", m.T.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value));
        }

        /// <summary>Ảnh chụp thông số từng cấu kiện (theo Id) để so sánh sau khi sửa.</summary>
        public static Dictionary<string, string> Snapshot(Project prj)
        {
            var d = new Dictionary<string, string>();
            foreach (var m in prj.Items) d[m.Id] = Sig(m, true);
            return d;
        }

        /// <summary>
        /// The project settings that shape drawings, as one string. The project name, export folder,
        /// remembered files and title-block fields are left out.
        /// </summary>
        public static string SnapSettings(Project prj)
        {
            Func<string, bool> keep = k => k != "name" && k != "xlDir" && !k.StartsWith("xlFile") && !k.StartsWith("sd") && !k.StartsWith("dtr");
            return string.Join(";", prj.N.Where(kv => keep(kv.Key)).OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value.ToString("R", IC)))
                + "|" + string.Join(";", prj.S.Where(kv => keep(kv.Key)).OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value));
        }

        /// <summary>Id các cấu kiện đổi so với ảnh chụp; thông số chung đổi thì là mọi cấu kiện.</summary>
        public static HashSet<string> Changed(Project prj, Dictionary<string, string> snap, string settings)
        {
            bool all = SnapSettings(prj) != settings;
            var r = new HashSet<string>();
            foreach (var m in prj.Items)
            {
                string s;
                if (all || snap == null || !snap.TryGetValue(m.Id, out s) || s != Sig(m, true)) r.Add(m.Id);
            }
            return r;
        }

        /// <summary>Dấu thông số của cấu kiện + thông số chung, ghi trên chi tiết đã vẽ (RALOI nhận ra chi tiết cũ).</summary>
        public static string Stamp(Project prj, Mong it)
        {
            using (var md5 = MD5.Create())
            {
                var h = md5.ComputeHash(Encoding.UTF8.GetBytes(Sig(it, false) + "#" + SnapSettings(prj)));
                return string.Concat(h.Take(6).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// The item a DALMERIX_ block belongs to: DALMERIX_&lt;name&gt; or DALMERIX_&lt;name&gt;_&lt;suffix&gt;, the
        /// longest matching name winning. suffix is the part after the name ("" when none).
        /// </summary>
        public static Mong ItemOfBlock(Project prj, string block, out string suffix)
        {
            suffix = null; Mong best = null; int len = -1;
            foreach (var m in prj.Items)
            {
                string key = Acad.BlockName(m);
                if (key.Length <= len) continue;
                if (string.Equals(block, key, StringComparison.OrdinalIgnoreCase)) { best = m; len = key.Length; suffix = ""; }
                else if (block.StartsWith(key + "_", StringComparison.OrdinalIgnoreCase)) { best = m; len = key.Length; suffix = block.Substring(key.Length + 1); }
            }
            return best;
        }

        /// <summary>Cấu kiện của một đối tượng: theo thẻ chi tiết VNM_CT hoặc theo tên block DALMERIX_.</summary>
        static Mong ItemOfEntity(Database db, Project prj, ObjectId id)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                Mong it = null;
                var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (e != null)
                {
                    using (var x = e.GetXDataForApplication(CtApp))
                        if (x != null)
                        {
                            var a = x.AsArray();
                            if (a.Length > 1) { string iid = Convert.ToString(a[1].Value); it = prj.Items.FirstOrDefault(i => i.Id == iid); }
                        }
                    var br = e as BlockReference;
                    if (it == null && br != null)
                    {
                        string suf;
                        it = ItemOfBlock(prj, ((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)).Name, out suf);
                    }
                }
                tr.Commit();
                return it;
            }
        }

        // ---------------------------------------------------------------- vị trí đã đặt

        /// <summary>Đoạn / ô / dầm đã đặt của cấu kiện (đúng loại, theo tên lúc mở hay tên hiện tại).</summary>
        static List<StripInst> Mine(Mong it, List<StripInst> strips)
        {
            if (strips == null) return new List<StripInst>();
            Func<StripInst, bool> kind = Defs.IsBeam(it.Type) ? (Func<StripInst, bool>)(s => s.Spans != null)
                : Defs.IsPanel(it.Type) ? (s => s.Panel) : Defs.IsLinear(it.Type) ? (s => s.Spans == null && !s.Panel) : (Func<StripInst, bool>)null;
            if (kind == null) return new List<StripInst>();
            return strips.Where(s => kind(s) && (string.Equals(s.Name, it.Name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(s.Name, it.OrigName, StringComparison.OrdinalIgnoreCase))).ToList();
        }
        static string KeyOf(Mong it, StripInst s)
        {
            if (Defs.IsBeam(it.Type)) return s.Spans;
            if (Defs.IsPanel(it.Type)) return Math.Round(Math.Min(s.L, s.W)) + "x" + Math.Round(Math.Max(s.L, s.W));
            return Math.Round(s.L) + "|" + Math.Min(s.RbL, s.RbR) + "|" + Math.Max(s.RbL, s.RbR);
        }
        /// <summary>Nhóm đặt nhiều nhất (cùng nhịp / cùng cỡ ô / cùng chiều dài); null khi chưa đặt.</summary>
        static List<StripInst> Common(Mong it, List<StripInst> strips)
        {
            var g = Mine(it, strips).GroupBy(s => KeyOf(it, s)).OrderByDescending(q => q.Count()).ThenBy(q => q.Key, StringComparer.Ordinal).FirstOrDefault();
            return g == null ? null : g.ToList();
        }

        /// <summary>
        /// True when an auto-counted beam, slab or linear item is drawn on the plan, so its detail follows
        /// the most common placement; lins is how many placements share it.
        /// </summary>
        public static bool LinearMode(Mong it, List<StripInst> strips, out int lins)
        {
            lins = 0;
            if (!it.QtyAuto) return false;
            var g = Common(it, strips);
            if (g == null) return false;
            lins = g.Count;
            return true;
        }

        /// <summary>
        /// The item as its detail is drawn: a tie beam over all its drawn runs, a linear item at its most
        /// common drawn length, a slab at its most common panel, a beam at its most common spans. Items
        /// not drawn, or counted by hand, come back unchanged.
        /// </summary>
        public static Mong ForDetail(Mong it, List<StripInst> strips)
        {
            if (!it.QtyAuto) return it;
            var mine = Mine(it, strips);
            if (mine.Count == 0) return it;
            var s0 = Common(it, strips)[0];
            if (Defs.IsBeam(it.Type))
                return s0.Spans == BeamCalc.SpansKey(Calc.SpansOf(it.P)) ? it : Acad.WithSpans(it, Views.ParseSp(s0.Spans));
            var m = it.Clone(); m.Id = it.Id; m.OrigName = it.OrigName;
            if (it.Type == "giang") Calc.SetGiangRuns(m.P, Calc.GiangRuns(mine, it.P["tru"]));
            else if (Defs.IsPanel(it.Type)) { m.P["Lx"] = Math.Round(s0.L); m.P["Ly"] = Math.Round(s0.W); }
            else { m.P["L"] = Math.Round(s0.L); m.P["rbL"] = Math.Min(s0.RbL, s0.RbR); m.P["rbR"] = Math.Max(s0.RbL, s0.RbR); }
            return m;
        }

        /// <summary>Số đã đặt trên bản vẽ (cọc BTCT: tổng số cọc trong các đài cùng cạnh cọc), như hộp thoại quản lý.</summary>
        static int Placed(Project prj, Mong it, Dictionary<string, int> counts, List<StripInst> strips)
        {
            Func<Mong, int> cnt = m => { int c; counts.TryGetValue((m.OrigName ?? m.Name).ToUpperInvariant(), out c); if (c == 0) counts.TryGetValue(m.Name.ToUpperInvariant(), out c); return c; };
            if (it.Type == "cocbt")
                return prj.Items.Where(m => m.Type == "coc" && m.P["shape"] == 0 && Math.Abs(m.P["Dc"] - it.P["D"]) < 1)
                    .Sum(m => m.CountFor(cnt(m)) * Calc.PilePos(m.P).Count);
            if (Defs.IsBeam(it.Type) || Defs.IsPanel(it.Type) || Defs.IsLinear(it.Type)) return Mine(it, strips).Count;
            return cnt(it);
        }

        // ---------------------------------------------------------------- vẽ

        /// <summary>
        /// Draws the detail of an item with its top-left corner at at: every view of Views.Detail laid
        /// out two to a row, each view tagged VNM_CT (item, origin, view number, stamp). Returns the y
        /// below the last row.
        /// </summary>
        public static double DrawDetail(Database db, Project prj, Mong it, Point3d at)
        {
            using (Ctx.BodyMode(Defs.IsBody(it.Type)))
            using (Ctx.Mode(Defs.UsesD(it.Type)))
            {
                Dictionary<string, int> counts; List<StripInst> strips;
                Acad.CountPlacements(db, prj, out counts, out strips, null);
                if (it.Type == "bang") StripRib.Assign(prj, strips);
                int placed = Placed(prj, it, counts, strips), lins;
                // Same count as the manager preview: drawn placements, a linear-mode count, or one tie
                // beam covering all its runs.
                int cnt = it.CountFor(placed);
                if (LinearMode(it, strips, out lins) && lins > 0) cnt = lins;
                if (it.Type == "giang" && it.QtyAuto && placed > 0) cnt = 1;
                Res r;
                var ds = Views.Detail(ForDetail(it, strips), Math.Max(1, cnt), out r)
                    .Where(v => v.D != null && v.D.Es.Count > 0).Select(v => v.D).ToList();
                if (ds.Count == 0) return at.Y;
                double yEnd;
                var lay = Views.Arrange(ds, at.X, at.Y, out yEnd);
                Acad.LoadLinetypes(db);
                string st = Stamp(prj, it);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = Acad.ModelSpace(tr, db);
                    Acad.RegApp(tr, db, CtApp);
                    try
                    {
                        for (int k = 0; k < lay.Count; k++)
                        {
                            Acad.TagXd = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, CtApp),
                                new TypedValue((int)DxfCode.ExtendedDataAsciiString, it.Id), new TypedValue((int)DxfCode.ExtendedDataAsciiString, it.Type),
                                new TypedValue((int)DxfCode.ExtendedDataReal, at.X), new TypedValue((int)DxfCode.ExtendedDataReal, at.Y),
                                new TypedValue((int)DxfCode.ExtendedDataInteger16, (short)k), new TypedValue((int)DxfCode.ExtendedDataAsciiString, st));
                            Acad.Emit(tr, db, ms, lay[k].Item1, lay[k].Item2, lay[k].Item3);
                        }
                    }
                    finally { Acad.TagXd = null; }
                    tr.Commit();
                }
                return yEnd;
            }
        }

        /// <summary>Hỏi góc trên trái rồi vẽ chi tiết các cấu kiện, xếp lần lượt từ trên xuống.</summary>
        public static void DrawMany(Document doc, Project prj, List<Mong> items)
        {
            if (items == null || items.Count == 0) return;
            var ed = doc.Editor; var db = doc.Database;
            var pr = ed.GetPoint("\nChọn góc trên bên trái để đặt chi tiết " + items.Count + " cấu kiện (xếp từ trên xuống): ");
            if (pr.Status != PromptStatus.OK) return;
            var at = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            double y = at.Y; var done = new List<string>();
            bool notes = GhiChuChung.On;
            if (notes) GhiChuChung.Clear();
            foreach (var it in items)
            {
                try
                {
                    double yEnd = DrawDetail(db, prj, it, new Point3d(at.X, y, 0));
                    using (Ctx.Mode(Defs.UsesD(it.Type))) y = yEnd - 20 * Ctx.G("sDet");
                    done.Add(it.Name);
                }
                catch (Exception ex) { ed.WriteMessage("\nLỗi vẽ chi tiết {0}: {1}", it.Name, ex.Message); RibbonUi.Log("DrawMany " + it.Name + ": " + ex); }
            }
            // Notes gathered from the schedules go on shared "GHI CHÚ CHUNG" pages below the details.
            if (notes && GhiChuChung.Any)
                try
                {
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var ms = Acad.ModelSpace(tr, db);
                        foreach (var pg in GhiChuChung.Pages(new List<string>()))
                        {
                            var b = pg.Bounds();
                            Acad.Emit(tr, db, ms, pg, at.X - b.X0, y - b.Y1);
                            y -= b.Ht + 20 * pg.S;
                        }
                        tr.Commit();
                    }
                }
                catch (Exception ex) { RibbonUi.Log("DrawMany ghi chu: " + ex); }
            ed.WriteMessage("\nĐã vẽ chi tiết {0} cấu kiện: {1}.", done.Count, string.Join(", ", done));
        }

        /// <summary>Lưới trục (đường trục, bóng, kích thước) gốc tại giao trục đầu; bộ layer kiến trúc khi gLay = KT.</summary>
        public static void DrawGrid(Database db, Project prj, double[] xs, double[] ys, Point3d at)
        {
            var d = Views.Grid(xs, ys, Views.GridExt(prj));
            string lay;
            if (prj.S.TryGetValue("gLay", out lay) && string.Equals(lay, "KT", StringComparison.OrdinalIgnoreCase))
                foreach (var e in d.Es)
                    e.Ly = e.Ly == "TRUC" ? "KT-TRUC" : e.Ly == "TRUCKH" ? "KT-KYHIEU" : e.Ly == "TEXT" ? "KT-TENTRUC" : e.Ly == "KT" ? "KT-DIM" : e.Ly;
            Acad.LoadLinetypes(db);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                Acad.Emit(tr, db, Acad.ModelSpace(tr, db), d, at.X, at.Y);
                tr.Commit();
            }
        }

        /// <summary>Bảng thép của một kiểu (0 móng, 1 dầm, 2 thân, 3 tổng hợp cả ba phần); null khi không có thép.</summary>
        static Dwg TableOf(Database db, Project prj, short style, HashSet<ObjectId> scope)
        {
            Func<int, QModel> model = s =>
            {
                using (Ctx.BodyMode(s == 2))
                using (Ctx.Mode(s > 0))
                    return BuildModel(db, prj, null, s > 0, scope);
            };
            Func<QModel, bool> steel = m => m.Gs.Any(g => g.N > 0 && g.R.Bars.Any(b => b.N > 0 && b.Len > 0));
            if (style == 3)
            {
                var parts = new List<Tuple<string, List<QGroup>>>();
                foreach (var s in new[] { 0, 1, 2 })
                {
                    var m = model(s);
                    if (steel(m)) parts.Add(Tuple.Create(s == 0 ? "MÓNG" : s == 1 ? "DẦM" : "CẤU KIỆN THÂN", m.Gs));
                }
                if (parts.Count == 0) return null;
                using (Ctx.Mode(false)) return ViewsTK.Summary(parts, "BẢNG TỔNG HỢP CỐT THÉP");
            }
            var mm = model(style);
            if (!steel(mm)) return null;
            using (Ctx.BodyMode(style == 2))
            using (Ctx.Mode(style > 0))
                return ViewsTK.SteelTable(mm, "BẢNG THỐNG KÊ CỐT THÉP " + mm.Label + (scope != null ? " (VÙNG CHỌN)" : ""));
        }

        /// <summary>Vẽ bảng với góc trên trái tại at, gắn thẻ VNM_TK; trả bề rộng bảng.</summary>
        static double EmitTable(Database db, Dwg d, short style, bool sel, Point3d at)
        {
            var b = d.Bounds();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                Acad.RegApp(tr, db, TkApp);
                Acad.TagXd = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, TkApp),
                    new TypedValue((int)DxfCode.ExtendedDataInteger16, style), new TypedValue((int)DxfCode.ExtendedDataAsciiString, sel ? SelTag : ""),
                    new TypedValue((int)DxfCode.ExtendedDataReal, at.X), new TypedValue((int)DxfCode.ExtendedDataReal, at.Y));
                try { Acad.Emit(tr, db, Acad.ModelSpace(tr, db), d, at.X - b.X0, at.Y - b.Y1); }
                finally { Acad.TagXd = null; }
                tr.Commit();
            }
            return b.W;
        }

        /// <summary>
        /// Redraws, where they stand, the details of the items in ids and, when beams is given (or body
        /// is set), the rebar tables of that part (false foundation, true beams, body members) plus the
        /// summary table. Returns how many details and tables were redrawn.
        /// </summary>
        public static int RefreshDrawn(Database db, Project prj, HashSet<string> ids, bool? beams, bool body = false)
        {
            ids = ids ?? new HashSet<string>();
            var styles = new HashSet<short>();
            if (body) styles.Add(2); else if (beams == true) styles.Add(1); else if (beams == false) styles.Add(0);
            if (styles.Count > 0) styles.Add(3);
            var dets = new List<Tuple<string, Point3d>>();
            var tabs = new List<Tuple<short, Point3d>>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId oid in Acad.ModelSpace(tr, db))
                {
                    var e = tr.GetObject(oid, OpenMode.ForRead) as Entity;
                    if (e == null || e.IsErased) continue;
                    bool erase = false;
                    using (var x = e.GetXDataForApplication(CtApp))
                        if (x != null && ids.Count > 0)
                        {
                            var a = x.AsArray();
                            string iid = a.Length >= 5 ? Convert.ToString(a[1].Value) : null;
                            if (iid != null && ids.Contains(iid))
                            {
                                var p = new Point3d(Convert.ToDouble(a[3].Value, IC), Convert.ToDouble(a[4].Value, IC), 0);
                                if (!dets.Any(q => q.Item1 == iid && q.Item2.DistanceTo(p) < 1e-6)) dets.Add(Tuple.Create(iid, p));
                                erase = true;
                            }
                        }
                    if (!erase && styles.Count > 0)
                        using (var x = e.GetXDataForApplication(TkApp))
                            if (x != null)
                            {
                                var a = x.AsArray();
                                if (a.Length >= 5 && a[1].Value is short && styles.Contains((short)a[1].Value) && Convert.ToString(a[2].Value) != SelTag)
                                {
                                    short s = (short)a[1].Value;
                                    var p = new Point3d(Convert.ToDouble(a[3].Value, IC), Convert.ToDouble(a[4].Value, IC), 0);
                                    if (!tabs.Any(q => q.Item1 == s && q.Item2.DistanceTo(p) < 1e-6)) tabs.Add(Tuple.Create(s, p));
                                    erase = true;
                                }
                            }
                    if (erase) { e.UpgradeOpen(); e.Erase(); }
                }
                tr.Commit();
            }
            int n = 0;
            foreach (var d in dets)
            {
                var it = prj.Items.FirstOrDefault(i => i.Id == d.Item1);
                if (it == null) continue;
                DrawDetail(db, prj, it, d.Item2); n++;
            }
            foreach (var t in tabs)
            {
                var dw = TableOf(db, prj, t.Item1, null);
                if (dw == null) continue;
                EmitTable(db, dw, t.Item1, false, t.Item2); n++;
            }
            return n;
        }
    }
}
