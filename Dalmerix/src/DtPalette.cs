/*
 * Hosts one AutoCAD PaletteSet whose single docked panel swaps between panes, one per command
 * group listed in Kw, each built on first use and then cached. The Lisp functions in PaletteCmds
 * are the entry points: they show a group, push data or form contents into a pane, or save a pane
 * as PNG, and DtPalette routes each call to the cached pane. In the other direction, RequestLisp
 * and Run queue Lisp calls and commands back into the drawing, retrying while a command is busy.
 * Per-dialog settings are stored as Lisp-style dotted-pair text in the per-user registry profile,
 * merged by ReadPrefs and WritePrefs. LispReader parses that text, and PButton with the theme
 * colour properties gives the panes their look.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using AcWin = Autodesk.AutoCAD.Windows;
using Exception = System.Exception;

namespace TorvoLia {
    /// <summary>
    /// Bang cong cu doc lap (PaletteSet): moi nhom lenh mot bang rieng.
    /// </summary>
    public static class DtPalette {
        /// <summary>
        /// ShowGroup and OnForm check these keys, so an unknown group name is ignored rather than
        /// getting a pane.
        /// </summary>
        internal static readonly Dictionary<string, string> Kw = new Dictionary<string, string> {
            { "Chung", "CHUng" }, { "Thiết kế", "THietke" },
            { "Trục - Cột", "Truc" }, { "Tường", "TUong" }, { "Cửa", "CUa" },
            { "Phòng - Sàn - Trần", "Phong" }, { "Nội thất", "Noithat" },
            { "Tiện ích", "TIenich" },
            { "Chi tiết", "CHItiet" }, { "DIM - Ghi chú", "Dim" },
            { "Khối lượng", "Kluong" }, { "Bảng thống kê", "Bang" }, { "Hồ sơ", "Hoso" },
            { "Điện nước", "DIENnuoc" }
        };
        /// <summary>
        /// Panes cached by group name; Get builds each one once, so its controls and state survive
        /// switching between groups.
        /// </summary>
        static readonly Dictionary<string, Grp> grps = new Dictionary<string, Grp>();
        /// <summary>
        /// ps is created on the first ShowGroup call, host is the only control added to it, and
        /// current is the group whose pane sits in host (null until the first show).
        /// </summary>
        static AcWin.PaletteSet ps;
        static Panel host;
        static string current;

        static string AppDir { get {
            return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "TorvoLia");
        } }
        /// <summary>
        /// OpenFlag is only deleted here (in Hook); SeenFlag records that the first-run sizing and
        /// docking in ShowGroup has been done.
        /// </summary>
        static string OpenFlag { get { return Path.Combine(AppDir, "blv_open.flag"); } }
        static string SeenFlag { get { return Path.Combine(AppDir, "blv_seen.flag"); } }
        public static void Hook() {
            // Bang khong con tu bat. Bo co ton du cua phien cu de lan
            // khoi dong truoc khong tu mo bang nguoc lai.
            try { if (File.Exists(OpenFlag)) File.Delete(OpenFlag); } catch { }
        }

        class Grp { public string Name; public PaneBase Pane; }

        /// <summary>
        /// Returns the cached group or builds it. KtVi.Dir is set only while null: ArchRibbon.Dir
        /// if that folder exists, otherwise a KienTruc folder under the parent of the assembly's
        /// folder, e.g. assembly in X\bin gives X\KienTruc.
        /// </summary>
        static Grp Get(string g) {
            Grp x;
            if (grps.TryGetValue(g, out x)) return x;
            if (KtVi.Dir == null) KtVi.Dir = Directory.Exists(ArchRibbon.Dir ?? "")
                ? ArchRibbon.Dir
                : Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(
                      typeof(DtPalette).Assembly.Location)), "KienTruc");
            // Seven names get a dedicated pane type; every other name in Kw gets a generic
            // GroupPane.
            x = new Grp { Name = g,
                Pane = g == "Tường" ? (PaneBase)new WallPane()
                     : g == "Nội thất" ? new FurnPane()
                     : g == "Cửa" ? new DoorPane()
                     : g == "Tiện ích" ? new UtilPane()
                     : g == "Khối lượng" ? new KlPane()
                     : g == "Thiết kế" ? new PlanPane()
                     : g == "Điện nước" ? new DnPane()
                     : new GroupPane(g) };
            x.Pane.Dock = DockStyle.Fill;
            // Focus hooks are attached only to controls already inside the pane at this point.
            HookFocus(x.Pane);
            grps[g] = x;
            return x;
        }

        /// <summary>
        /// Unknown names return before anything is created, so a bad Lisp argument cannot open an
        /// empty palette.
        /// </summary>
        internal static void ShowGroup(string g) {
            if (!Kw.ContainsKey(g)) return;
            Grp x = Get(g);
            bool first = false;
            // first is true only on the call that creates the set, and only when SeenFlag is
            // missing.
            if (ps == null) {
                ps = new AcWin.PaletteSet("Dalmerix", "BLV", Id);
                Preview.KeepFocus = Keep;
                ps.Style = AcWin.PaletteSetStyles.ShowPropertiesMenu
                         | AcWin.PaletteSetStyles.ShowAutoHideButton
                         | AcWin.PaletteSetStyles.ShowCloseButton;
                ps.MinimumSize = new Size(300, 300);
                ps.DockEnabled = AcWin.DockSides.Left | AcWin.DockSides.Right;
                host = new Panel { Dock = DockStyle.Fill, BackColor = Bg };
                ps.Add("Dalmerix", host);
                first = !File.Exists(SeenFlag);
            }
            // The pane is swapped only when the group changes, so showing the same group again
            // keeps its controls in place.
            if (current != g) {
                host.SuspendLayout();
                host.Controls.Clear();
                host.Controls.Add(x.Pane);
                host.ResumeLayout();
                current = g;
            }
            if (!ps.Visible) ps.Visible = true;
            // Every show scrolls the pane back to the top; a failure here is ignored.
            try { x.Pane.AutoScrollPosition = new Point(0, 0); } catch { }
            // One-time size and right-side dock; a failure is logged and the palette stays as
            // AutoCAD placed it.
            if (first)
                try { ps.Size = new Size(330, 820); ps.Dock = AcWin.DockSides.Right; }
                catch (Exception de) { RibbonUi.Log("BLV dock: " + de.Message); }
            // Writing SeenFlag (holding a timestamp) stops later sessions from repeating the
            // first-run sizing.
            if (first)
                try { Directory.CreateDirectory(AppDir);
                      File.WriteAllText(SeenFlag, DateTime.Now.ToString("s")); }
                catch { }
            // Ban xem truoc: Khối lượng ("kl") va Thiết kế ("mb")
            try {
                // The "kl" preview stays visible only with Khối lượng and "mb" only with Thiết kế;
                // the "furn" preview is hidden when leaving Nội thất unless FurnLive.Active.
                if (g == "Khối lượng") FurnView.Show("kl");
                else                   FurnView.HideFor("kl");
                if (g == "Thiết kế")   FurnView.Show("mb");
                else                   FurnView.HideFor("mb");
                // Thoát Nội thất → thả preview
                if (g != "Nội thất" && !FurnLive.Active) FurnView.HideFor("furn");
            } catch (Exception pe) { RibbonUi.Log("BLV xem truoc: " + pe.Message); }
            // WallPane reloads its prefs on every show; an empty GroupPane asks Lisp to fill it,
            // starting the retry count at 0.
            if (x.Pane is WallPane) ((WallPane)x.Pane).LoadPrefs();
            if (x.Pane is GroupPane && ((GroupPane)x.Pane).Empty)
                RequestLisp("vnm-pal-group", g, 0);
            FocusDwg();
        }

        internal static Control HostControl() { return host; }
        internal static PaneBase PaneOf(string g) {
            Grp x; return grps.TryGetValue(g, out x) ? x.Pane : null;
        }
        internal static event Action<string> PrefsChanged;
        /// <summary>
        /// The handler is copied to a local before the null check; any exception thrown by a
        /// handler is swallowed.
        /// </summary>
        internal static void OnPrefs(string dialog) {
            var h = PrefsChanged;
            if (h != null) try { h(dialog); } catch { }
        }
        // Panel nhúng trong palette → toạ độ màn hình.
        internal static Rectangle? HostRect() {
            // Returns null when host does not exist yet, has no window handle, is hidden, or the
            // conversion throws.
            try {
                if (host != null && host.IsHandleCreated && host.Visible)
                    return host.RectangleToScreen(host.ClientRectangle);
            } catch { }
            return null;
        }
        // Trả bàn phím về cửa sổ bản vẽ.
        internal static void FocusDwg() {
            // Focus is set now and again once after about 60 ms on a one-shot UI timer, which
            // disposes itself on its first tick, so focus ends on the drawing even if it moves
            // during the click that led here.
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            var t = new System.Windows.Forms.Timer { Interval = 60 };
            t.Tick += (_, __) => { t.Stop(); t.Dispose();
                try {
                    AcAp.MainWindow.Focus();
                    Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();
                } catch { }
            };
            t.Start();
        }

        /// <summary>
        /// FixedProfile\General under the current product's per-user registry root.
        /// </summary>
        static string EnvKey { get {
            return Autodesk.AutoCAD.DatabaseServices.HostApplicationServices
                .Current.UserRegistryProductRootKey + @"\FixedProfile\General";
        } }
        /// <summary>
        /// Returns null when the key is missing, the value is not a string, or reading throws.
        /// </summary>
        internal static string GetEnv(string name) {
            try {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(EnvKey))
                    return k == null ? null : k.GetValue(name) as string;
            } catch { return null; }
        }
        /// <summary>
        /// Creates the key when needed; unlike GetEnv, errors reach the caller.
        /// </summary>
        internal static void SetEnv(string name, string value) {
            using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(EnvKey))
                k.SetValue(name, value);
        }
        // Pref của một dialog (KT28_DCL_*)
        internal static Dictionary<string, string> ReadPrefs(string dialog) {
            var m = new Dictionary<string, string>();
            string raw = GetEnv("KT28_DCL_" + dialog);
            if (raw != null)
                foreach (Match hit in Regex.Matches(raw,
                    @"\(""((?:[^""\\]|\\.)*)"" \. ""((?:[^""\\]|\\.)*)""\)"))
                    m[Unesc(hit.Groups[1].Value)] = Unesc(hit.Groups[2].Value);
            return m;
        }
        /// <summary>
        /// Merges rather than replaces: stored keys not in kv are kept, keys in kv overwrite.
        /// Stored w=200 plus kv {h=3} writes (("w" . "200") ("h" . "3")).
        /// </summary>
        internal static void WritePrefs(string dialog, Dictionary<string, string> kv) {
            var m = ReadPrefs(dialog);
            foreach (var p in kv) m[p.Key] = p.Value;
            // The builder starts with "(", so Length > 1 means a pair has already been written and
            // a separating space is needed.
            var sb = new StringBuilder("(");
            foreach (var p in m)
                sb.Append(sb.Length > 1 ? " " : "")
                  .Append("(\"").Append(Esc(p.Key)).Append("\" . \"")
                  .Append(Esc(p.Value)).Append("\")");
            SetEnv("KT28_DCL_" + dialog, sb.Append(")").ToString());
        }
        // Danh sách gần đây — giữ thứ tự (mới cuối); trùng thì đẩy lên cuối
        internal static void Touch(string dialog, IEnumerable<string> keys) {
            var a = (GetEnv("KT28_PAL_" + dialog) ?? "")
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            foreach (var k in keys) { a.Remove(k); a.Add(k); }
            SetEnv("KT28_PAL_" + dialog, string.Join(",", a));
        }
        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash added before a quote
        /// is not doubled again: a"b becomes a\"b.
        /// </summary>
        static string Esc(string s) {
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
        /// <summary>
        /// Drops the backslash in front of any character, so \" becomes " and \n becomes plain n.
        /// </summary>
        static string Unesc(string s) {
            return Regex.Replace(s, @"\\(.)", "$1");
        }

        /// <summary>
        /// Ignored for unknown groups and for Tường; builds the pane if needed, but only a
        /// GroupPane receives the parsed data, and errors are logged with the full exception.
        /// </summary>
        internal static void OnForm(string dialog, string g, int idx, string data) {
            if (!Kw.ContainsKey(g) || g == "Tường") return;
            var p = Get(g).Pane as GroupPane;
            if (p == null) return;
            try { p.Put(dialog, idx, LispReader.Read(data)); }
            catch (Exception ex) { RibbonUi.Log("BLV form " + dialog + ": " + ex); }
        }
        /// <summary>
        /// materials is stored even before the wall pane exists, so a pane built later can read
        /// Materials; unknown keys are ignored.
        /// </summary>
        internal static void OnData(string key, string value) {
            Grp w; grps.TryGetValue("Tường", out w);
            var p = w == null ? null : w.Pane as WallPane;
            if (key == "materials") {
                Materials = LispStrings(value);
                if (p != null) p.FillMaterials();
            } else if (key == "thick") {
                Thick = value;
            } else if (key == "prefs:kt_wall" && p != null) {
                p.LoadPrefs();
            }
        }

        // Gọi hàm lisp trong ngữ cảnh lệnh; đang bận thì thử lại (tối đa 20 lần).
        internal static void RequestLisp(string fn, string arg, int tries) {
            // A busy or missing document is retried every 1500 ms on a one-shot timer, with tries
            // counting attempts; a call started at 0 runs at most 21 times, spread over about 30
            // s.
            DocumentCollection dm = AcAp.DocumentManager;
            Document doc = dm.MdiActiveDocument;
            Action again = () => {
                if (tries >= 20) return;
                var retry = new System.Windows.Forms.Timer { Interval = 1500 };
                retry.Tick += (_, __) => { retry.Stop(); retry.Dispose();
                    RequestLisp(fn, arg, tries + 1); };
                retry.Start();
            };
            if (doc == null || !string.IsNullOrEmpty(doc.CommandInProgress)) { again(); return; }
            // The lambda runs in command context and calls the Lisp function named by the first
            // value with the second as its argument; an error there is logged and retried, and the
            // lambda always returns a finished task.
            try { dm.ExecuteInCommandContextAsync(o => {
                try { AcAp.Invoke(new ResultBuffer(
                    new TypedValue(5005, fn), new TypedValue(5005, arg))); }
                catch (Exception ex) { RibbonUi.Log("BLV " + fn + " " + arg + ": " + ex.Message); again(); }
                return System.Threading.Tasks.Task.FromResult<object>(null); }, null); }
            catch (Exception ex) { RibbonUi.Log("BLV " + fn + ": " + ex.Message); again(); }
        }

        /// <summary>
        /// Returns every double-quoted string in the text, unescaped, and skips everything else;
        /// ("Gạch" "Bê tông") gives two items, and null gives an empty list.
        /// </summary>
        internal static List<string> LispStrings(string s) {
            return Regex.Matches(s ?? "", @"""((?:[^""\\]|\\.)*)""")
                        .Cast<Match>().Select(m => Unesc(m.Groups[1].Value)).ToList();
        }

        // KeepFocus bật khi đang nhập liệu (TextBox/ComboBox), tắt khi rời ô.
        internal static void Keep(bool on) {
            // Writes KeepFocus only when the value changes; before the palette exists this does
            // nothing.
            if (ps != null)
                try { if (ps.KeepFocus != on) ps.KeepFocus = on; } catch { }
        }
        /// <summary>
        /// Walks the whole control tree recursively; only TextBox and ComboBox controls present at
        /// call time get the enter and leave handlers.
        /// </summary>
        internal static void HookFocus(Control root) {
            foreach (Control c in root.Controls) {
                if (c is TextBox || c is ComboBox) {
                    c.Enter += (_, __) => Keep(true);
                    c.Leave += (_, __) => Keep(false);
                }
                HookFocus(c);
            }
        }

        /// <summary>
        /// Releases the palette's keyboard hold first. The two Ctrl+C characters cancel any running
        /// command, the underscore selects the global command name, and the trailing space submits
        /// it.
        /// </summary>
        internal static void Run(string cmd) {
            Document doc = AcAp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Keep(false);
            try { doc.SendStringToExecute("\x03\x03_" + cmd + " ", true, false, false);
                FocusDwg(); }
            catch (Exception ex) { RibbonUi.Log("BLV " + cmd + ": " + ex.Message); }
        }

        // Màu nền bảng theo ĐÚNG AutoCAD trên máy.
        // COLORTHEME: 0=Tối 1=Sáng. PaletteSet không tự ăn theo — tính tay.
        internal static bool Dark { get {
            // Any COLORTHEME value other than 0 counts as light; if the read fails the dark
            // colours are used.
            try { return Convert.ToInt32(AcAp.GetSystemVariable("COLORTHEME")) == 0; }
            catch { return true; }
        } }
        /// <summary>
        /// The colour properties are recomputed on each read, so painting follows theme changes,
        /// but host's BackColor is only taken once, when host is created.
        /// </summary>
        internal static Color Bg   { get { return Dark ? Color.FromArgb( 59,  68,  83) : Color.FromArgb(245, 246, 248); } }
        internal static Color Head { get { return Dark ? Color.FromArgb( 40,  46,  57) : Color.FromArgb(222, 226, 232); } }
        // Nút: nền PHẲNG hơn nền bảng + viền nét — sờ ra là nút, không
        // phải panel xếp lớp như TRACE (cùng tông, không viền → không
        // rõ đâu là nút). Chữ giữ sáng rõ cả hai theme.
        internal static Color Btn   { get { return Dark ? Color.FromArgb( 47,  54,  66) : Color.White; } }
        internal static Color BtnHot{ get { return Dark ? Color.FromArgb( 70,  82, 100) : Color.FromArgb(229, 239, 250); } }
        internal static Color Fg   { get { return Dark ? Color.FromArgb(232, 234, 238) : Color.FromArgb( 30,  30,  30); } }
        internal static Color Dim  { get { return Dark ? Color.FromArgb(170, 178, Convert.ToInt32("190", 10)) : Color.FromArgb( 90,  90,  90); } }
        internal static Color InBg { get { return Dark ? Color.FromArgb( 33,  38,  46) : Color.White; } }
        internal static Color Line { get { return Dark ? Color.FromArgb( 28,  32,  40) : Color.FromArgb(200, 204, 210); } }
        // Nền ô preview — Color.Black cứng trên theme sáng trông như ô
        // thủng; #FAFAFA sáng + đường viền mảnh phân biệt form trắng.
        internal static Color PvBg { get { return Dark ? Color.FromArgb( 24,  28,  34) : Color.FromArgb(250, 250, 250); } }

        /// <summary>
        /// Fixed identifier passed to the PaletteSet constructor; keep it unchanged so AutoCAD
        /// keeps treating the palette as the same set.
        /// </summary>
        static readonly Guid Id = new Guid("7D2C4E91-3B5A-4F68-8C1D-2E9A6B4F0C57");
        internal static readonly Font F  = new Font("Segoe UI", 8.5f);
        internal static readonly Font FB = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        internal static readonly Font FG = new Font("Segoe UI", 7.5f, FontStyle.Bold);
        /// <summary>
        /// Filled by OnData; Thick keeps "0.5" until Lisp sends a value.
        /// </summary>
        internal static List<string> Materials = new List<string>();
        internal static string Thick = "0.5";
    }

    /// <summary>Cac ham lisp dieu khien bang.</summary>
    public class PaletteCmds {
        /// <summary>
        /// Every Lisp entry point checks Lic.LispOk first and returns nil when it fails; it returns
        /// true on success and nil after logging an exception. PalData ignores calls with fewer
        /// than two arguments.
        /// </summary>
        [LispFunction("vnm-pal-data")]
        public object PalData(ResultBuffer args) {
            if (!Lic.LispOk("vnm-pal-data")) return null;
            try { var a = args == null ? new TypedValue[0] : args.AsArray();
                  if (a.Length >= 2) DtPalette.OnData(
                      Convert.ToString(a[0].Value), Convert.ToString(a[1].Value));
                  return true; }
            catch (Exception ex) { RibbonUi.Log("vnm-pal-data: " + ex.Message); return null; }
        }

        [LispFunction("vnm-pal-show")]
        public object PalShow(ResultBuffer args) {
            if (!Lic.LispOk("vnm-pal-show")) return null;
            try { var a = args == null ? new TypedValue[0] : args.AsArray();
                  // With no argument the wall group Tường is shown.
                  DtPalette.ShowGroup(a.Length > 0 ? Convert.ToString(a[0].Value) : "Tường");
                  return true;
            } catch (Exception ex) { RibbonUi.Log("vnm-pal-show: " + ex.Message); return null; }
        }

        // Chup bang dang hien tai ra PNG de tu xem bo cuc — ve thang tu
        // Panel (GDI+), khong phu thuoc tien trinh ngoai.
        [LispFunction("vnm-pal-snap")]
        public object PalSnap(ResultBuffer args) {
            if (!Lic.LispOk("vnm-pal-snap")) return null;
            try {
                // Expects a group name and a PNG path; a missing argument throws, which is logged
                // and returns nil.
                var a = args == null ? new TypedValue[0] : args.AsArray();
                DtPalette.ShowGroup(Convert.ToString(a[0].Value));
                // DoEvents lets the newly shown pane lay out and paint before its size is read.
                System.Windows.Forms.Application.DoEvents();
                var pane = DtPalette.PaneOf(Convert.ToString(a[0].Value));
                // The pane's Content is captured when the pane exists, otherwise the whole host
                // panel.
                var ctl = pane != null ? pane.Content : DtPalette.HostControl();
                if (ctl == null || ctl.Width <= 0 || ctl.Height <= 0) return null;
                ctl.PerformLayout();
                System.Windows.Forms.Application.DoEvents();
                // Height is capped at 6000 px; anything below that is cut off.
                using (var bmp = new Bitmap(ctl.Width, Math.Min(ctl.Height, 6000)))
                {
                    UiCmds.Snap(ctl, bmp, new Rectangle(0, 0, ctl.Width, Math.Min(ctl.Height, 6000)));
                    bmp.Save(Convert.ToString(a[1].Value));
                }
                // kem anh xem truoc ben canh: <ten>_xem.png
                FurnView.SnapSide(Path.ChangeExtension(
                    Convert.ToString(a[1].Value), null) + "_xem.png");
                return true;
            } catch (Exception ex) { RibbonUi.Log("vnm-pal-snap: " + ex.Message); return null; }
        }

        [LispFunction("vnm-pal-form")]
        public object PalForm(ResultBuffer args) {
            if (!Lic.LispOk("vnm-pal-form")) return null;
            // Fewer than four arguments do nothing but still return true; idx must convert to an
            // integer or the call logs and returns nil.
            try { var a = args == null ? new TypedValue[0] : args.AsArray();
                  // dialog group idx data
                  if (a.Length >= 4) DtPalette.OnForm(
                      Convert.ToString(a[0].Value), Convert.ToString(a[1].Value),
                      Convert.ToInt32(a[2].Value), Convert.ToString(a[3].Value));
                  return true;
            } catch (Exception ex) { RibbonUi.Log("vnm-pal-form: " + ex.Message); return null; }
        }
    }

    /// <summary>
    /// Reads a small Lisp text subset into nested List&lt;object&gt;, Cons pairs, strings, doubles,
    /// and null for nil.
    /// </summary>
    internal static class LispReader {
        // (a b c) , (a . b) , (a (b . c)) — du cho thong so cua lenh.
        public static object Read(string s) { int i = 0; return Parse(s ?? "", ref i); }
        static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
        /// <summary>
        /// An unclosed list returns the items read so far instead of failing.
        /// </summary>
        static object Parse(string s, ref int i) {
            Ws(s, ref i);
            if (i >= s.Length) return null;
            char c = s[i];
            if (c == '(') {
                i++;
                var list = new List<object>();
                while (true) {
                    Ws(s, ref i);
                    if (i >= s.Length) return list;
                    if (s[i] == ')') { i++; return list; }
                    // A dot counts as a pair marker only when whitespace follows it and at least
                    // one item came before it; ("w" . 2) gives a Cons with Car "w" and Cdr 2.0.
                    if (s[i] == '.' && i + 1 < s.Length && char.IsWhiteSpace(s[i + 1]) && list.Count > 0) {
                        i++; var tail = Parse(s, ref i); Ws(s, ref i);
                        if (i < s.Length && s[i] == ')') i++;
                        return new Cons { Car = list[list.Count - 1], Cdr = tail };
                    }
                    list.Add(Parse(s, ref i));
                }
            }
            // Supports the escapes \n, \t, \r and \e; any other escaped character is kept as
            // written.
            if (c == '"') {
                var sb = new StringBuilder(); i++;
                while (i < s.Length && s[i] != '"') {
                    if (s[i] == '\\' && i + 1 < s.Length) { i++;
                        switch (s[i]) { case 'n': sb.Append('\n'); break; case 't': sb.Append('\t'); break;
                                        case 'r': sb.Append('\r'); break; case 'e': sb.Append('\x1b'); break;
                                        default: sb.Append(s[i]); break; }
                    } else sb.Append(s[i]);
                    i++;
                }
                // This increment skips the closing quote (or runs past the end of an unclosed
                // string).
                i++; return sb.ToString();
            }
            // An atom runs until whitespace or a bracket; nil in any case gives null, "2.5" gives
            // 2.5 (invariant culture), and anything else, such as 1,5 or a symbol, stays a string.
            int j = i; while (j < s.Length && !char.IsWhiteSpace(s[j]) && s[j] != '(' && s[j] != ')') j++;
            var tok = s.Substring(i, j - i); i = j;
            if (tok.Equals("nil", StringComparison.OrdinalIgnoreCase)) return null;
            double d;
            if (double.TryParse(tok, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            return tok;
        }
        internal class Cons { public object Car, Cdr; }
        /// <summary>
        /// A value that is not a list is treated as an empty list, so callers can loop without a
        /// type check.
        /// </summary>
        public static List<object> L(object o) { return o as List<object> ?? new List<object>(); }
        /// <summary>
        /// null gives "", and doubles use invariant culture, so 2.5 always prints as "2.5".
        /// </summary>
        public static string S(object o) {
            return o == null ? "" : (o is double
                ? ((double)o).ToString(CultureInfo.InvariantCulture)
                : Convert.ToString(o, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Nut phang: o mau bo goc co ky hieu + chu, sang len khi re chuot.</summary>
    internal class PButton : Control {
        /// <summary>
        /// Glyph is drawn in white inside the coloured square, and Tint fills that square.
        /// </summary>
        public string Glyph = "";
        public string Cmd = "";
        public Color Tint = Color.SlateGray;
        bool hot;
        /// <summary>
        /// Custom double-buffered painting; the button fills its layout cell and is 26 px high by
        /// default.
        /// </summary>
        public PButton() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 26; Cursor = Cursors.Hand; Margin = new Padding(2); Dock = DockStyle.Fill;
        }
        /// <summary>
        /// hot switches the fill to BtnHot while the mouse is over the button.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            var c = ClientRectangle;
            using (var bf = new SolidBrush(hot ? DtPalette.BtnHot : DtPalette.Btn))
                g.FillRectangle(bf, c);
            using (var lp = new Pen(DtPalette.Line))
                g.DrawRectangle(lp, 0, 0, c.Width - 1, c.Height - 1);
            // The square has side min(18, height-6) and is centred vertically; at height 26 that
            // is 18 px placed at (4,4).
            int d = Math.Min(18, c.Height - 6), d3 = (c.Height - d) / 2;
            var cb = new Rectangle(4, d3, d, d);
            using (var p = Round(cb, 3))
            using (var bf = new SolidBrush(Tint))
                g.FillPath(bf, p);
            TextRenderer.DrawText(g, Glyph, DtPalette.FG, cb, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // The label starts 5 px right of the square (x=27 for an 18 px square), leaves a 2 px
            // right margin, and ends with an ellipsis when too long.
            var tr = new Rectangle(cb.Right + 5, 0, c.Width - cb.Right - 7, c.Height);
            TextRenderer.DrawText(g, Text, DtPalette.F, tr, DtPalette.Fg,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
        /// <summary>
        /// Each corner is an arc of diameter 2*rad, added clockwise from the top left; rad 3 gives
        /// 6 px arcs.
        /// </summary>
        static System.Drawing.Drawing2D.GraphicsPath Round(Rectangle r, int rad) {
            var p = new System.Drawing.Drawing2D.GraphicsPath();
            int x = rad * 2;
            p.AddArc(r.X, r.Y, x, x, 180, 90);
            p.AddArc(r.Right - x, r.Y, x, x, 270, 90);
            p.AddArc(r.Right - x, r.Bottom - x, x, x, 0, 90);
            p.AddArc(r.X, r.Bottom - x, x, x, 90, 90);
            p.CloseFigure();
            return p;
        }
    }
}
