/*
 * Builds a JSON model of the drawing's reinforcement and shows it in a page hosted inside a
 * palette set. The commands and LISP functions call Open, which starts a loopback HTTP listener on
 * a background thread and creates the palette, and then call Rebuild, which fills the lookup
 * tables and the model text. The page fetches /data.json for the model and polls /ev for queued
 * events; AutoCAD-side code adds those events through Push under a shared lock. Selection changes
 * in the hooked document are turned into component keys and pushed to the page. Posts to /act are
 * parsed on server threads and, apart from state and snap, run on the thread that created the
 * control made in Open, so nothing runs until Open has been called.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using app = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TorvoLia
{
    // "Xem 3D" — lệnh XEM3D mở bảng 3D cốt thép (PaletteSet MODELESS) bên cạnh AutoCAD.
    // Trang xem được phục vụ bởi một listener luồng nền tại http://127.0.0.1:<cổng ngẫu
    // nhiên>. Chọn một block cấu kiện hoặc nét chi tiết trên bản vẽ thì trang mở đúng
    // cấu kiện và bôi vàng; yêu cầu từ trang (zoom / chi tiết / vẽ lại) được chạy lại
    // trên luồng AutoCAD.
    public class KcView3d
    {
        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator in every number written to JSON or
        /// parsed from LISP arguments, whatever the user's locale.
        /// </summary>
        static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// A fixed palette id, so AutoCAD treats every session's palette as the same palette set.
        /// </summary>
        static readonly Guid Id = new Guid("3B7E1A64-9C2D-4E58-A1F3-6D0B8C2E5A71");

        /// <summary>
        /// The palette, listener, port and folder are created once by Open and then shared by all
        /// documents for the rest of the session.
        /// </summary>
        static PaletteSet ps;
        static TcpListener srv;
        static int port;
        static string dir;                    // thư mục file trang xem
        /// <summary>
        /// Written by Rebuild on the AutoCAD thread and read by server threads in Handle; it is
        /// always replaced as a whole string and never edited in place.
        /// </summary>
        static volatile string data;          // mô hình JSON (lập lại mỗi lần Rebuild)
        /// <summary>
        /// Guards evs and seq in Push, and the /ev reply that reads seq, ver and evs together.
        /// </summary>
        static readonly object gate = new object();
        /// <summary>
        /// Event queue of (sequence number, JSON event text) pairs, trimmed by Push to the newest
        /// 60; /ev?since=n returns every kept event whose number is above n.
        /// </summary>
        static readonly List<KeyValuePair<int, string>> evs = new List<KeyValuePair<int, string>>();
        /// <summary>
        /// ver counts rebuilds and is sent in reload events; seq numbers events and only increases.
        /// </summary>
        static int ver, seq;
        // trạng thái trang 3D (JSON gửi từ /act op=state); đọc qua vnm-xem3d-test
        static volatile string pageState = "";

        static System.Windows.Forms.Control ui; // tay cầm WinForms để BeginInvoke về luồng AutoCAD
        static Document hooked;               // tài liệu đang nghe ImpliedSelectionChanged
        /// <summary>
        /// Lets OnSel skip a key that is already shown; ZoomBlock also sets it.
        /// </summary>
        static string lastSel;                // khóa đã đẩy sang trang 3D

        // Tra nhanh: handle block -> khóa cấu kiện; id Mong -> khóa cấu kiện; thẻ -> id Mong.
        static Dictionary<string, string> byHandle = new Dictionary<string, string>();
        /// <summary>
        /// byItem maps the id stored in VNM_CT xdata to a component key; idByTag maps a Mong name
        /// to its id.
        /// </summary>
        static Dictionary<string, string> byItem = new Dictionary<string, string>();
        static Dictionary<string, string> idByTag = new Dictionary<string, string>();

        /// <summary>
        /// Used only by the test "show" operation.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr h, int cmd);

        // ------------------------------------------------------------- lệnh
        [CommandMethod("XEM3D", CommandFlags.Session)]
        public void Show()
        {
            Document doc = app.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            // Chọn sẵn trước khi lệnh chạy -> build xong bôi vàng ngay.
            string sel = null;
            // Any failure or exception here leaves sel null, and the command continues without a
            // highlight.
            try {
                PromptSelectionResult pre = ed.SelectImplied();
                if (pre.Status == PromptStatus.OK) sel = KeyOf(doc, pre.Value.GetObjectIds());
            } catch { }

            try
            {
                // Open runs before Rebuild, so a missing viewer folder throws before any model is
                // built.
                Open(doc);
                string msg = Rebuild(doc);
                ed.WriteMessage("\nCốt thép 3D: " + msg
                    + (sel != null ? "" : " — chọn block cấu kiện / nét chi tiết trên bản vẽ để xem trong bảng."));
                // Queued after the reload event that Rebuild pushed, so a page that handles events
                // in sequence order loads the new model first and then highlights it.
                if (sel != null) { lastSel = sel; Push("{\"sel\":" + Q(sel) + "}"); }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nLỗi XEM3D: " + ex.Message);
                RibbonUi.Log("XEM3D: " + ex);
            }
        }

        // Gọi từ LISP: (vnm-xem3d) -> "port|thông-báo".
        [LispFunction("vnm-xem3d")]
        public object LispShow(ResultBuffer args)
        {
            // Returns nil to LISP when the license check fails.
            if (!Lic.LispOk("vnm-xem3d")) return null;
            try
            {
                Document doc = app.DocumentManager.MdiActiveDocument;
                Open(doc);
                string msg = Rebuild(doc);
                // The result is the port, a bar, then the summary from Rebuild, for example
                // "52341|8 cấu kiện, 12.345 thanh, 2,3 tấn thép".
                return port + "|" + msg;
            }
            catch (System.Exception ex)
            {
                RibbonUi.Log("vnm-xem3d: " + ex);
                // Errors come back as a string starting with LOI instead of an exception reaching
                // LISP.
                return "LOI " + ex.Message;
            }
        }

        // (vnm-xem3d-test "act" "{...json...}") -> chạy yêu cầu như từ trang;
        // (vnm-xem3d-test "state") -> trả về trạng thái trang JSON cuối cùng; (vnm-xem3d-test
        // "wait" n) -> đợi n ms rồi trả trạng thái trang; (vnm-xem3d-test "show") -> hiện
        // cửa sổ AutoCAD; (vnm-xem3d-test "snap") -> yêu cầu trang chụp PNG (lưu tại
        // %TEMP%\dalmerix_xem3d_snap.png); (vnm-xem3d-test "sel" "handle") -> giả lập chọn
        // một đối tượng AutoCAD.
        [LispFunction("vnm-xem3d-test")]
        public object LispTest(ResultBuffer args)
        {
            if (!Lic.LispOk("vnm-xem3d-test")) return null;
            // With no arguments the array is empty and op defaults to "state".
            TypedValue[] v = args == null ? new TypedValue[0] : args.AsArray();
            string op = v.Length > 0 ? Convert.ToString(v[0].Value) : "state";
            try
            {
                switch (op)
                {
                    case "wait":
                        {
                            // ms defaults to 1000. The loop pumps Windows messages every 20 ms, so
                            // callbacks queued by Act can run during the wait; 500 ms is about 25
                            // passes.
                            double ms = v.Length > 1 ? Convert.ToDouble(v[1].Value, IC) : 1000.0;
                            DateTime t0 = DateTime.Now;
                            while ((DateTime.Now - t0).TotalMilliseconds < ms)
                            {
                                System.Windows.Forms.Application.DoEvents();
                                System.Threading.Thread.Sleep(20);
                            }
                            return pageState;
                        }
                    case "act":
                        // Act is called directly; ops other than state and snap are only queued
                        // with BeginInvoke and run once messages are pumped, for example by a
                        // later "wait".
                        Act(v.Length > 1 ? Convert.ToString(v[1].Value) : "{}");
                        return "ok";
                    case "show":
                        ShowWindow(app.MainWindow.Handle, 4 /*SW_SHOWNOACTIVATE*/);
                        return "ok";
                    case "snap":
                        // Only queues an event; the PNG file is written when an op=snap request
                        // later reaches Act.
                        Push("{\"snap\":1}");
                        return "ok";
                    case "sel":
                        {
                            Document sdoc = app.DocumentManager.MdiActiveDocument;
                            // The argument is read as a hex handle, for example "2A3F" gives
                            // 10815. A missing second argument throws, and the catch below turns
                            // that into a LOI string.
                            long h2 = long.Parse(Convert.ToString(v[1].Value), NumberStyles.HexNumber, IC);
                            ObjectId oid = sdoc.Database.GetObjectId(false, new Handle(h2), 0);
                            // The object becomes the document's implied selection, the same state
                            // OnSel reads with SelectImplied.
                            sdoc.Editor.SetImpliedSelection(new ObjectId[] { oid });
                            return "ok";
                        }
                    default:
                        return pageState;
                }
            }
            catch (System.Exception ex) { return "LOI " + ex.Message; }
        }

        // ------------------------------------------------------------- mở / build

        static void Open(Document doc)
        {
            // Reading Handle forces the window handle to be created now, on the AutoCAD thread;
            // BeginInvoke in Act needs that handle and runs its work on the thread that created
            // it.
            if (ui == null)
            {
                ui = new System.Windows.Forms.Control();
                IntPtr h = ui.Handle;                       // tạo handle trên luồng AutoCAD
            }
            // Port 0 lets the system pick a free loopback port. The serving thread is a background
            // thread, so it does not keep the process alive.
            if (srv == null)
            {
                dir = FindDir();
                // The throw comes before the listener starts, so srv stays null and a later call
                // tries the folder search again.
                if (dir == null) throw new InvalidOperationException("không tìm thấy thư mục trang xem (KienTruc\\Viewer3D)");
                srv = new TcpListener(IPAddress.Loopback, 0);
                srv.Start();
                port = ((IPEndPoint)srv.LocalEndpoint).Port;
                Thread th = new Thread(Serve) { IsBackground = true, Name = "Dalmerix3D" };
                th.Start();
            }
            // The palette is built once; later calls only rehook the document and show the palette
            // again.
            if (ps == null)
            {
                ps = new PaletteSet("Dalmerix - Cốt thép 3D", Id);
                ps.Style = PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowCloseButton
                         | PaletteSetStyles.ShowAutoHideButton;
                ps.MinimumSize = new Size(380, 320);
                // Chủ đề sáng/tối theo biến COLORTHEME của AutoCAD.
                string theme = "dark";
                // COLORTHEME 1 selects light; any other value, or a failed read, keeps dark.
                try { theme = Convert.ToInt32(app.GetSystemVariable("COLORTHEME"), IC) == 1 ? "light" : "dark"; } catch { }
                // The URL carries the port, which is fixed for the session, so the page address
                // stays valid until AutoCAD closes.
                ps.Add("Cốt thép 3D", new Uri("http://127.0.0.1:" + port + "/index.html?theme=" + theme));
                // Registered once, together with the palette. While the palette is visible,
                // switching drawings moves the selection hook and sends stale; no rebuild happens
                // here.
                app.DocumentManager.DocumentActivated += (s, e) =>
                {
                    try {
                        if (ps != null && ((Window)ps).Visible && e.Document != null) {
                            Hook(e.Document);
                            Push("{\"stale\":1}");  // bản vẽ khác => mô hình cũ ở trang phải vẽ lại
                        }
                    } catch { }
                };
                // Lần đầu: hiện nổi giữa cửa sổ AutoCAD. Lần sau: giữ nguyên cách người dùng
                // đã để — nhớ bằng một file cờ trong thư mục tạm.
                string seen = Path.Combine(Path.GetTempPath(), "dalmerix_xem3d_seen.flag");
                // First use is detected through the temp flag file; deleting it makes the next new
                // palette float centered again.
                bool first = !File.Exists(seen);
                ((Window)ps).Visible = true;
                if (first) {
                    try {
                        System.Windows.Point mLoc = app.MainWindow.DeviceIndependentLocation;
                        System.Windows.Size mSz = app.MainWindow.DeviceIndependentSize;
                        ps.Dock = DockSides.None;                       // ép nổi trước khi đặt vị trí
                        // Size is 70% of the main window width and 75% of its height, at least
                        // 900x620. For a 1600x900 window that gives 1120x675, placed 240 right and
                        // 112 down from the window's corner.
                        int w = (int)Math.Max(900, mSz.Width * 0.70), h = (int)Math.Max(620, mSz.Height * 0.75);
                        ps.Size = new System.Drawing.Size(w, h);
                        ps.Location = new System.Drawing.Point((int)(mLoc.X + (mSz.Width - w) / 2.0), (int)(mLoc.Y + (mSz.Height - h) / 2.0));
                    } catch { }
                    // The flag is written even if sizing or positioning failed.
                    try { File.WriteAllText(seen, "1"); } catch { }
                }
            }
            // Called on every Open, so the active document becomes the selection source.
            Hook(doc);
            ((Window)ps).Visible = true;    // mở lại nếu bảng đã bị đóng
        }

        /// <summary>
        /// Returns the full path of the first candidate that contains index.html, or null; Open
        /// turns null into an exception.
        /// </summary>
        static string FindDir()
        {
            // Bản cài: ArchRibbon.Dir\Viewer3D. Ngoài ra: thư mục cha của thư mục chứa DLL
            // + KienTruc\Viewer3D.
            var bases = new List<string>();
            if (ArchRibbon.Dir != null) bases.Add(Path.Combine(ArchRibbon.Dir, "Viewer3D"));
            try {
                // Two GetDirectoryName calls go from the DLL file to its folder and then to that
                // folder's parent, and KienTruc\Viewer3D is looked for under it.
                string asmDir = Path.GetDirectoryName(Path.GetDirectoryName(typeof(KcView3d).Assembly.Location));
                bases.Add(Path.Combine(asmDir, "KienTruc", "Viewer3D"));
            } catch { }
            foreach (string b in bases)
                if (File.Exists(Path.Combine(b, "index.html"))) return Path.GetFullPath(b);
            return null;
        }

        /// <summary>
        /// Only one document is hooked at a time; hooking the same document again does nothing, so
        /// the handler is never attached twice.
        /// </summary>
        static void Hook(Document doc)
        {
            if (doc == null || hooked == doc) return;
            if (hooked != null) { try { hooked.ImpliedSelectionChanged -= OnSel; } catch { } }
            doc.ImpliedSelectionChanged += OnSel;
            hooked = doc;
        }

        // Chọn một đối tượng AutoCAD => trang nhảy tới đúng cấu kiện.
        static void OnSel(object sender, EventArgs e)
        {
            try {
                // Ignored while the palette is hidden or before the first Rebuild has set data.
                if (ps == null || !((Window)ps).Visible || data == null) return;
                Document doc = sender as Document;
                if (doc == null) return;
                PromptSelectionResult r = doc.Editor.SelectImplied();
                if (r.Status != PromptStatus.OK) return;
                string key = KeyOf(doc, r.Value.GetObjectIds());
                // Only changed keys are pushed; a pick that maps to no component leaves lastSel
                // and the page unchanged.
                if (key != null && key != lastSel) { lastSel = key; Push("{\"sel\":" + Q(key) + "}"); }
            } catch { }
        }

        // Các đối tượng AutoCAD -> khóa cấu kiện KcModel, hoặc null nếu không thuộc cấu kiện
        // nào. Dùng chung cho Show() (chọn trước lệnh) và OnSel() (chọn trong AutoCAD).
        static string KeyOf(Document doc, ObjectId[] ids)
        {
            // First pass: block references are matched by upper-case hex handle in byHandle, using
            // only ObjectId properties without opening the objects.
            string key;
            foreach (ObjectId o in ids) if (o.ObjectClass.DxfName == "INSERT" && byHandle.TryGetValue(o.Handle.ToString().ToUpperInvariant(), out key)) return key;
            using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            foreach (ObjectId o in ids.Take(50)) {   // giới hạn để không chặn UI thread lâu
                Entity ent = tr.GetObject(o, OpenMode.ForRead) as Entity;
                if (ent == null) continue;
                using (ResultBuffer xd = ent.GetXDataForApplication("VNM_CT")) {
                    if (xd == null) continue;
                    TypedValue[] v = xd.AsArray();
                    if (v.Length < 2) continue;
                    if (byItem.TryGetValue(Convert.ToString(v[1].Value), out key)) return key;
                }
            }
            return null;
        }

        static void Push(string ev)
        {
            // When the queue exceeds 60 the oldest events are removed, so a page whose since is
            // older than the kept range only gets the 60 remaining events.
            lock (gate) { seq++; evs.Add(new KeyValuePair<int, string>(seq, ev)); if (evs.Count > 60) evs.RemoveRange(0, evs.Count - 60); }
        }

        // ------------------------------------------------------------- mô hình

        static string Rebuild(Document doc)
        {
            Database db = doc.Database;
            // The document lock covers the whole build and is released in finally, including when
            // the build throws.
            DocumentLock dl = doc.LockDocument();
            try
            {
                Project p = Cmds.Open(db);
                Ctx.Prj = p;
                // Cùng mô hình với xuất IFC.
                KcModel md = KcIfc.Build(p, KcIfcCmds.Scan(db, p));
                // tra nhanh: handle block -> khóa; id Mong -> khóa; thẻ -> id Mong.
                var bh = new Dictionary<string, string>();
                var bi = new Dictionary<string, string>();
                var idTag = new Dictionary<string, string>();
                // When several Mong items share a name, the first one's id is kept.
                foreach (Mong m in p.Items) if (!idTag.ContainsKey(m.Name)) idTag[m.Name] = m.Id;
                foreach (KcElem e in md.Els)
                {
                    if (e.Key == null) continue;
                    // The key's text before the first ':' is taken as the block handle, for
                    // example "1F4A:B1" gives "1F4A"; keys whose first segment contains SHOP are
                    // skipped.
                    string keyHandle = e.Key.Split(':')[0].ToUpperInvariant();
                    // khóa SHOP* không phải handle block: không đưa vào byHandle.
                    if (!keyHandle.Contains("SHOP") && !bh.ContainsKey(keyHandle)) bh[keyHandle] = e.Key;
                    // bi maps a Mong id to the first element key whose tag equals that Mong's
                    // name.
                    if (e.Tag != null && idTag.TryGetValue(e.Tag, out string rid) && !bi.ContainsKey(rid)) bi[rid] = e.Key;
                }
                // The tables are swapped in only after they are complete, so an exception earlier
                // in the build leaves the previous tables in place.
                byHandle = bh; byItem = bi; idByTag = idTag;
                string title = Ctx.GS("name");
                if (string.IsNullOrWhiteSpace(title)) title = Path.GetFileNameWithoutExtension(db.Filename ?? "Dalmerix");
                // data is set before the reload event is pushed, so a page reacting to reload
                // fetches the new model.
                data = Json(md, title, Path.GetFileName(db.Filename ?? ""));
                ver++;
                Push("{\"reload\":" + ver + "}");
                int bars = md.Els.Sum(e => e.Bars.Sum(b => b.Lines.Count));
                double kg = md.Els.Sum(e => e.KgBuilt);
                // Numbers use Vietnamese separators: 12345 bars becomes "12,345" and then
                // "12.345"; 2345.6 kg becomes "2.3" and then "2,3" tonnes.
                return md.Els.Count + " cấu kiện, " + bars.ToString("#,0", IC).Replace(",", ".")
                     + " thanh, " + (kg / 1000.0).ToString("0.0", IC).Replace(".", ",") + " tấn thép";
            }
            finally { dl.Dispose(); }
        }

        /// <summary>
        /// Maps the IFC class, predefined type and type text prefix to the category label sent as
        /// "k"; an unknown or null class gives "Khác".
        /// </summary>
        static string Kind(KcElem e)
        {
            string ty = e.Type ?? "";
            switch (e.Ifc)
            {
                case "IfcBeam": return ty.StartsWith("Lanh tô") ? "Lanh tô" : "Dầm";
                case "IfcColumn": return "Cột";
                case "IfcSlab": return (e.Predef == "ROOF" || ty.StartsWith("Ô văng") || ty.StartsWith("Dải mái")) ? "Ô văng" : "Sàn";
                case "IfcFooting": return e.Predef == "FOOTING_BEAM" ? "Giằng" : "Móng";
                case "IfcPile": return "Cọc";
                case "IfcWall": return "Vách";
                case "IfcStair": return "Thang";
            }
            return "Khác";
        }

        // Mô hình JSON cho trang xem, lấy từ cùng mô hình IFC (KcIfc.Build): khối bê tông
        // và thanh thép của từng cấu kiện.
        static string Json(KcModel md, string project, string file)
        {
            // Initial capacity is 4<<20 characters, to limit buffer regrowth on large models.
            StringBuilder sb = new StringBuilder(4 << 20);
            sb.Append("{\"project\":"); AiJson.Q(sb, project);
            sb.Append(",\"src\":"); AiJson.Q(sb, file);
            sb.Append(",\"storeys\":[");
            for (int i = 0; i < md.Sts.Count; i++)
            {
                if (i > 0) sb.Append(',');
                // Each storey is written as [name, rounded elevation].
                sb.Append('['); AiJson.Q(sb, md.Sts[i].Name); sb.Append(',').Append(I(md.Sts[i].Elev)).Append(']');
            }
            sb.Append("],\"els\":[");
            bool first = true;
            foreach (KcElem e in md.Els)
            {
                // Elements with neither concrete body nor bars are left out of the page model,
                // although their keys stay in the lookup tables.
                if (e.Body.Count == 0 && e.Bars.Count == 0) continue;
                if (!first) sb.Append(',');
                first = false;
                // An out-of-range storey index uses elevation 0; the storey elevation is added to
                // the element's Z in "p".
                double elevCm = (e.St >= 0 && e.St < md.Sts.Count) ? md.Sts[e.St].Elev : 0;
                sb.Append("{\"n\":"); AiJson.Q(sb, e.Name ?? e.Tag ?? "");
                sb.Append(",\"t\":"); AiJson.Q(sb, e.Tag ?? "");
                sb.Append(",\"k\":"); AiJson.Q(sb, Kind(e));
                sb.Append(",\"ty\":"); AiJson.Q(sb, e.Type ?? "");
                sb.Append(",\"key\":"); AiJson.Q(sb, e.Key ?? "");   // khóa bản vẽ của cấu kiện
                sb.Append(",\"s\":").Append(e.St);
                // "p" is [x, y, z plus storey elevation, each rounded, then rotation with up to
                // six decimals].
                sb.Append(",\"p\":[").Append(I(e.X)).Append(',').Append(I(e.Y)).Append(',').Append(I(e.Z + elevCm))
                  .Append(',').Append(e.Rot.ToString("0.######", IC)).Append(']');
                // "kg" holds the scheduled weight and the built weight, each with at most one
                // decimal.
                sb.Append(",\"kg\":[").Append(e.KgSched.ToString("0.#", IC)).Append(',').Append(e.KgBuilt.ToString("0.#", IC)).Append(']');
                // khối bê tông: faces hoặc poly (mặt + chiều cao, có thể có lỗ)
                sb.Append(",\"sol\":[");
                for (int si = 0; si < e.Body.Count; si++)
                {
                    KcSolid s = e.Body[si];
                    if (si > 0) sb.Append(',');
                    // A solid is written either as explicit 3D faces or as a 2D polygon raised
                    // from z by depth d, with optional 2D holes.
                    if (s.Faces != null)
                    {
                        sb.Append("{\"f\":[");
                        for (int f = 0; f < s.Faces.Count; f++)
                        {
                            if (f > 0) sb.Append(',');
                            Pts(sb, s.Faces[f], 3);
                        }
                        sb.Append("]}");
                    }
                    else
                    {
                        sb.Append("{\"p\":"); Pts(sb, s.Poly, 2);
                        sb.Append(",\"z\":").Append(I(s.Z0)).Append(",\"d\":").Append(I(s.Depth));
                        if (s.Holes != null && s.Holes.Count > 0) { sb.Append(",\"h\":["); for (int h = 0; h < s.Holes.Count; h++) { if (h > 0) sb.Append(','); Pts(sb, s.Holes[h], 2); } sb.Append(']'); }
                        sb.Append('}');
                    }
                }
                sb.Append("],\"b\":[");
                // thanh thép chi tiết
                bool firstBar = true;
                foreach (KcBars b in e.Bars)
                {
                    if (b.Lines.Count == 0) continue;
                    if (!firstBar) sb.Append(',');
                    firstBar = false;
                    Bar br = b.Bar;
                    sb.Append("{\"mk\":"); AiJson.Q(sb, br.Mk);
                    // n is the number of bar polylines in this group.
                    sb.Append(",\"d\":").Append(br.D).Append(",\"n\":").Append(b.Lines.Count);
                    sb.Append(",\"sh\":"); AiJson.Q(sb, br.Type ?? "");
                    sb.Append(",\"dm\":"); AiJson.Q(sb, string.Join(",", (br.Dims ?? new int[0]).Select(v => v.ToString(IC))));
                    // kg1 is Len/1000 times Calc.Kgm(D); for example Len 6000 with Kgm 0.617 gives
                    // 3.702.
                    sb.Append(",\"len\":").Append(br.Len).Append(",\"kg1\":").Append((br.Len / 1000.0 * Calc.Kgm(br.D)).ToString("0.###", IC));
                    sb.Append(",\"nm\":"); AiJson.Q(sb, br.Name ?? "");
                    sb.Append(",\"w\":"); AiJson.Q(sb, b.Where ?? "");
                    // gộp thanh trùng hình: các thanh có cùng dãy tọa độ tương đối dùng chung
                    // một hình dạng, kèm danh sách điểm gốc của từng thanh.
                    var shapes = new Dictionary<string, List<int[]>>();
                    var shapeOrder = new List<string>();
                    var shapeData = new Dictionary<string, int[]>();
                    foreach (double[][] L in b.Lines)
                    {
                        if (L.Length == 0) continue;
                        // The rounded first point is the bar's origin; rel holds every point minus
                        // that origin, starting with 0,0,0.
                        int ax = (int)Math.Round(L[0][0]), ay = (int)Math.Round(L[0][1]), az = (int)Math.Round(L[0][2]);
                        var rel = new int[L.Length * 3];
                        for (int q = 0; q < L.Length; q++) { rel[3 * q] = (int)Math.Round(L[q][0]) - ax; rel[3 * q + 1] = (int)Math.Round(L[q][1]) - ay; rel[3 * q + 2] = (int)Math.Round(L[q][2]) - az; }
                        // Bars (100,0,0)-(100,0,500) and (200,0,0)-(200,0,500) both give the key
                        // "0,0,0,0,0,500", so they share one shape with origins 100,0,0 and
                        // 200,0,0.
                        string sk = string.Join(",", rel);
                        List<int[]> at;
                        if (!shapes.TryGetValue(sk, out at)) { at = new List<int[]>(); shapes[sk] = at; shapeOrder.Add(sk); shapeData[sk] = rel; }
                        at.Add(new[] { ax, ay, az });
                    }
                    sb.Append(",\"g\":[");
                    for (int q = 0; q < shapeOrder.Count; q++)
                    {
                        if (q > 0) sb.Append(',');
                        // Each group is written as [[relative coordinates],[flattened origins]];
                        // shapeOrder keeps first-seen order, so the output order follows the
                        // input.
                        sb.Append("[[").Append(shapeOrder[q]).Append("],[");
                        sb.Append(string.Join(",", shapes[shapeOrder[q]].Select(a => a[0] + "," + a[1] + "," + a[2])));
                        sb.Append("]]");
                    }
                    sb.Append("]}");
                }
                sb.Append("]}");
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Writes the points as one flat array of dim values each, with missing coordinates written
        /// as 0; for example dim 2 of (1.4, 2.6, 9) gives [1,3].
        /// </summary>
        static void Pts(StringBuilder sb, List<double[]> pts, int dim)
        {
            sb.Append('[');
            for (int p = 0; p < pts.Count; p++)
                for (int d = 0; d < dim; d++)
                {
                    if (p > 0 || d > 0) sb.Append(',');
                    sb.Append(I(d < pts[p].Length ? pts[p][d] : 0));
                }
            sb.Append(']');
        }

        /// <summary>
        /// Math.Round rounds halves to even, so 2.5 gives "2" and 3.5 gives "4".
        /// </summary>
        static string I(double v) { return Math.Round(v).ToString("0", IC); }

        /// <summary>
        /// Returns a JSON-quoted string that can be embedded in event text.
        /// </summary>
        static string Q(string s)
        {
            StringBuilder sb = new StringBuilder();
            AiJson.Q(sb, s); return sb.ToString();
        }

        // ------------------------------------------------------------- máy chủ

        static void Serve()
        {
            // The loop ends only when AcceptTcpClient throws; each connection is handled on a
            // thread-pool thread.
            while (true)
            {
                TcpClient c;
                try { c = srv.AcceptTcpClient(); } catch { break; }
                ThreadPool.QueueUserWorkItem(o => Handle((TcpClient)o), c);
            }
        }

        static void Handle(TcpClient c)
        {
            try
            {
                using (c)
                {
                    // A read that waits longer than 10 seconds throws; the outer catch swallows it
                    // and the using block closes the connection.
                    c.ReceiveTimeout = 10000;
                    NetworkStream net = c.GetStream();
                    // --- đọc phần đầu yêu cầu ---
                    List<byte> hb = new List<byte>();
                    byte[] b1 = new byte[1];
                    // Headers are read one byte at a time until CRLF CRLF or 16384 bytes, so no
                    // body bytes are taken by the header loop.
                    while (hb.Count < 16384)
                    {
                        if (net.Read(b1, 0, 1) != 1) return;
                        hb.Add(b1[0]);
                        int n = hb.Count;
                        if (n >= 4 && hb[n - 4] == 13 && hb[n - 3] == 10 && hb[n - 2] == 13 && hb[n - 1] == 10) break;
                    }
                    string[] lines = Encoding.ASCII.GetString(hb.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
                    // A request line such as "GET /ev?since=12 HTTP/1.1" gives the method in
                    // req[0] and the path with query in req[1].
                    string[] req = lines[0].Split(' ');
                    if (req.Length < 2) return;
                    string path = req[1];
                    string route = path.Split('?')[0];
                    string qs = path.Contains("?") ? path.Substring(path.IndexOf('?') + 1) : "";
                    int len = 0;
                    string origin = null;
                    foreach (string line in lines)
                    {
                        // A Content-Length value that does not parse leaves len at 0, so no body
                        // is read.
                        if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) int.TryParse(line.Substring(15).Trim(), out len);
                        else if (line.StartsWith("Origin:", StringComparison.OrdinalIgnoreCase)) origin = line.Substring(7).Trim();
                    }
                    // Yêu cầu /act chỉ nhận từ chính trang xem (cùng gốc http://127.0.0.1:<cổng>).
                    bool fromPage = origin == null
                        || string.Equals(origin, "http://127.0.0.1:" + port, StringComparison.OrdinalIgnoreCase);
                    // A request with no Origin header counts as from the page; with one, it must
                    // equal the page's own origin. The body is capped at 16 MB and read until full
                    // or the stream ends, so got can be smaller than the array.
                    byte[] body = new byte[Math.Min(len, 16 << 20)];
                    int got = 0;
                    while (got < body.Length) { int r = net.Read(body, got, body.Length - got); if (r <= 0) break; got += r; }

                    int status = 200;
                    string ctype = "application/json; charset=utf-8";
                    byte[] outb;
                    // Only POST to /act dispatches work; the other routes answer any method.
                    if (req[0] == "POST" && route == "/act")
                    {
                        if (fromPage) { Act(Encoding.UTF8.GetString(body, 0, got)); outb = Encoding.UTF8.GetBytes("{\"ok\":true}"); }
                        else { status = 403; ctype = "text/plain; charset=utf-8"; outb = Encoding.UTF8.GetBytes("403"); }
                    }
                    else if (route == "/data.json") { outb = Encoding.UTF8.GetBytes(data ?? "{\"els\":[],\"storeys\":[]}"); }
                    else if (route == "/ev")
                    {
                        int since = 0;
                        // since defaults to 0, which returns every kept event.
                        foreach (string kv in qs.Split('&')) if (kv.StartsWith("since=")) int.TryParse(kv.Substring(6), out since);
                        StringBuilder ev = new StringBuilder();
                        lock (gate)
                        {
                            // The reply is {seq, ver, ev:[...]} with the event texts inserted as
                            // raw JSON; seq can serve as the next since.
                            ev.Append("{\"seq\":").Append(seq).Append(",\"ver\":").Append(ver).Append(",\"ev\":[");
                            bool f = true;
                            foreach (var kv in evs) if (kv.Key > since) { if (!f) ev.Append(','); f = false; ev.Append(kv.Value); }
                            ev.Append("]}");
                        }
                        outb = Encoding.UTF8.GetBytes(ev.ToString());
                    }
                    else
                    {
                        // "/" maps to index.html; other paths are unescaped and their slashes
                        // converted. The resolved path must start with dir and exist, otherwise
                        // the reply is 404.
                        string rel = route == "/" ? "index.html" : Uri.UnescapeDataString(route.TrimStart('/'));
                        string full = Path.GetFullPath(Path.Combine(dir, rel.Replace('/', '\\')));
                        if (full.StartsWith(dir, StringComparison.OrdinalIgnoreCase) && File.Exists(full))
                        {
                            outb = File.ReadAllBytes(full);
                            string ext = Path.GetExtension(full).ToLowerInvariant();
                            // Only .html, .js and .css get text types; every other file is sent as
                            // octet-stream.
                            ctype = ext == ".html" ? "text/html; charset=utf-8" : ext == ".js" ? "text/javascript; charset=utf-8"
                                  : ext == ".css" ? "text/css; charset=utf-8" : "application/octet-stream";
                        }
                        else { status = 404; ctype = "text/plain; charset=utf-8"; outb = Encoding.UTF8.GetBytes("404"); }
                    }
                    // Every reply closes the connection, and the status text is one of OK,
                    // Forbidden or Not Found.
                    string head = "HTTP/1.1 " + status + (status == 200 ? " OK" : status == 403 ? " Forbidden" : " Not Found")
                        + "\r\nContent-Type: " + ctype + "\r\nContent-Length: " + outb.Length
                        + "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
                    byte[] hh = Encoding.ASCII.GetBytes(head);
                    net.Write(hh, 0, hh.Length); net.Write(outb, 0, outb.Length);
                }
            }
            catch { }
        }

        // Yêu cầu từ trang đưa sang AutoCAD.
        //   state — trang gửi trạng thái hiện tại, lưu vào pageState.
        //   snap  — trang gửi ảnh PNG (data URL), ghi vào thư mục tạm.
        // Các yêu cầu còn lại (reload / zoom / detail) chạy trên UI thread AutoCAD (BeginInvoke),
        // không chạy trên luồng máy chủ.
        static void Act(string json)
        {
            Dictionary<string, object> o;
            // JSON that fails to parse is dropped silently; requests are also dropped until Open
            // has created ui.
            try { o = AiJson.Obj(AiJson.Parse(json)); } catch { return; }
            if (o == null || ui == null) return;
            string op = AiJson.Str(o, "op", "");
            string key = AiJson.Str(o, "key", "");
            string tag = AiJson.Str(o, "tag", "");
            // The raw state JSON replaces the previous one and is read back through the LISP test
            // function.
            if (op == "state") { pageState = json; return; }
            if (op == "snap")
            {
                // PNG đã kèm sẵn trong JSON, không cần nhảy lên UI thread AutoCAD.
                string p = AiJson.Str(o, "png", ""), b64 = p;
                // Base64 data is taken from after the first comma of the data URL; without a comma
                // at position 1 or later nothing is written.
                int c = b64.IndexOf(',');
                if (c > 0)
                    try { File.WriteAllBytes(Path.Combine(Path.GetTempPath(), "dalmerix_xem3d_snap.png"), Convert.FromBase64String(b64.Substring(c + 1))); } catch { }
                return;
            }
            // Remaining ops are queued to the thread that created ui; an op other than reload,
            // zoom or detail only takes the document lock and does nothing.
            ui.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
            {
                try
                {
                    Document doc = app.DocumentManager.MdiActiveDocument;
                    if (doc == null) return;
                    // reload takes no lock here because Rebuild locks the document itself; Hook
                    // then moves selection tracking to this document.
                    if (op == "reload") { Rebuild(doc); Hook(doc); return; }
                    // zoom and detail run outside any command, so the document is locked around
                    // them.
                    using (doc.LockDocument())
                    {
                        if (op == "zoom") ZoomBlock(doc, key, tag);
                        else if (op == "detail") ZoomDetail(doc, tag);
                    }
                }
                catch (System.Exception ex)
                {
                    RibbonUi.Log("XEM3D act: " + ex);
                    // Failures are reported to the page as a msg event as well as written to the
                    // log.
                    Push("{\"msg\":" + Q("Lỗi: " + ex.Message) + "}");
                }
            }));
        }

        // Zoom tới block cấu kiện theo khung bao của block (lề x3); không tìm thấy block
        // thì zoom tới nét chi tiết.
        static void ZoomBlock(Document doc, string key, string tag)
        {
            // The key's first segment is parsed as a hex handle; an unparseable, unknown or erased
            // handle falls back to the detail zoom by tag.
            string hex = (key ?? "").Split(':')[0];
            ObjectId id = ObjectId.Null;
            long h;
            if (long.TryParse(hex, NumberStyles.HexNumber, IC, out h))
                try { id = doc.Database.GetObjectId(false, new Handle(h), 0); } catch { id = ObjectId.Null; }
            if (id.IsNull || id.IsErased) { ZoomDetail(doc, tag); return; }
            Extents3d ex;
            using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (ent == null) return;
                ex = ent.GeometricExtents;
            }
            // Set before SetImpliedSelection, so OnSel finds the same key and does not push it
            // back to the page.
            lastSel = key;                       // tránh đẩy lại lựa chọn này sang trang
            ZoomTo(doc, ex, 3.0);
            doc.Editor.SetImpliedSelection(new[] { id });    // Zoom không chọn; người dùng cần thấy đang chọn cái gì
            Push("{\"msg\":" + Q("Đã phóng tới " + tag + " trên bản vẽ") + "}");
        }

        static void ZoomDetail(Document doc, string tag)
        {
            string hex;
            // A null or unknown tag sends a message to the page and stops.
            if (tag == null || !idByTag.TryGetValue(tag, out hex))
            { Push("{\"msg\":" + Q("Không tìm thấy cấu kiện " + tag) + "}"); return; }
            Database db = doc.Database;
            bool any = false;
            Extents3d all = new Extents3d();
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                BlockTableRecord ms = Acad.ModelSpace(tr, db);
                // Scans all of model space for entities whose second VNM_CT xdata value equals the
                // id, and joins their extents.
                foreach (ObjectId id in ms)
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    using (ResultBuffer xd = ent.GetXDataForApplication("VNM_CT"))
                    {
                        if (xd == null) continue;
                        TypedValue[] v = xd.AsArray();
                        if (v.Length < 2 || Convert.ToString(v[1].Value) != hex) continue;
                    }
                    // Entities whose extents cannot be read are skipped.
                    try
                    {
                        Extents3d e = ent.GeometricExtents;
                        if (!any) all = e; else all.AddExtents(e);
                        any = true;
                    }
                    catch { }
                }
            }
            if (!any)
            { Push("{\"msg\":" + Q("Cấu kiện " + tag + " chưa vẽ chi tiết trên bản vẽ") + "}"); return; }
            // A tight margin of 1.08 here, against 3.0 around a single block.
            ZoomTo(doc, all, 1.08);
            Push("{\"msg\":" + Q("Đã phóng tới chi tiết " + tag) + "}");
        }

        static void ZoomTo(Document doc, Extents3d ex, double margin)
        {
            Editor ed = doc.Editor;
            using (ViewTableRecord v = ed.GetCurrentView())
            {
                // Example: extents 2000x400 with margin 3 give 6000x1200; with a view aspect of
                // 1.5, 6000/1200 = 5 is above 1.5, so h becomes 4000. The 500 minimum stops tiny
                // extents from zooming in too far.
                double w = Math.Max(500, (ex.MaxPoint.X - ex.MinPoint.X) * margin);
                double h = Math.Max(500, (ex.MaxPoint.Y - ex.MinPoint.Y) * margin);
                // Aspect is the current view's width over its height; the guard avoids dividing by
                // zero.
                double asp = v.Width / Math.Max(1e-9, v.Height);
                if (w / h > asp) h = w / asp; else w = h * asp;
                v.CenterPoint = new Point2d((ex.MinPoint.X + ex.MaxPoint.X) / 2.0, (ex.MinPoint.Y + ex.MaxPoint.Y) / 2.0);
                v.Width = w; v.Height = h;
                // Undo recording is turned back on in finally, even if SetCurrentView throws.
                doc.Database.DisableUndoRecording(true);        // zoom không vào lịch sử Undo
                try { ed.SetCurrentView(v); }
                finally { doc.Database.DisableUndoRecording(false); }
            }
            // Repaints the screen so the new view is shown right away.
            ed.UpdateScreen();
        }
    }
}
