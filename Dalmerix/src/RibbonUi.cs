/*
 * Adds custom tabs to the AutoCAD ribbon and turns button clicks into typed commands. Hook
 * subscribes to Idle and system-variable events. OnIdle waits until ComponentManager.Ribbon
 * exists, then hooks workspace reloads once and calls Build, which creates the structural tab via
 * BuildKc and three more tabs from ArchRibbon, DnRibbon and HtRibbon; a tab already found by Id is
 * only made visible again. Every button made by Btn carries its command name in CommandParameter
 * and a RibCmd handler that sends that name to the active drawing. Failures are written through
 * Log to a temp file instead of being thrown.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TorvoLia
{
    public static class RibbonUi
    {
        /// <summary>
        /// Set only once a non-null RibbonPaletteSet has received the WorkspaceLoaded handler, so a
        /// null palette set is simply retried on the next idle pass.
        /// </summary>
        static bool wsHooked;

        // File nhật ký nằm ở thư mục TEMP để không rác dự án.
        public static string LogPath
        {
            // Recomputed on every read from the current user's temp directory.
            get { return Path.Combine(Path.GetTempPath(), "TorvoLia.log"); }
        }

        /// <summary>
        /// Keeps at most the current log plus one ".old" copy: once the file passes 2,000,000 bytes
        /// it replaces any previous ".old". Every exception is swallowed, so logging can never
        /// throw into the caller.
        /// </summary>
        public static void Log(string s)
        {
            try
            {
                var fi = new FileInfo(LogPath);
                // The size is checked before appending, so the file can grow past the limit by one
                // entry before it is rotated.
                if (fi.Exists && fi.Length > 2000000)   // >2MB: giữ 1 bản cũ, bắt đầu bản mới
                {
                    string old = LogPath + ".old";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(LogPath, old);
                }
                File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Hook chung cho các mục Ribbon: khi nạp DLL, ribbon có thể chưa sẵn sàng, nên đăng ký chờ
        /// Idle + SYSVAR_CHANGED WSCURRENT (ribbon được vẽ lại khi chuyển workspace).
        /// </summary>
        public static void Hook()
        {
            // OnIdle removes itself after it runs with a ribbon present, while OnSysVar stays
            // subscribed so later workspace changes can re-arm OnIdle.
            Application.Idle += OnIdle;
            Application.SystemVariableChanged += OnSysVar;
        }

        static void OnIdle(object s, EventArgs e)
        {
            try
            {
                // While the ribbon is still null the handler stays subscribed, so it is retried on
                // every idle tick until the ribbon appears.
                if (ComponentManager.Ribbon == null) return;
                // Unsubscribing before the work means each subscription produces at most one build
                // once the ribbon exists.
                Application.Idle -= OnIdle;
                HookWorkspace();
                Build();
            }
            catch (System.Exception ex) { Log("OnIdle: " + ex); }
        }

        static void OnSysVar(object s, SystemVariableChangedEventArgs e)
        {
            try
            {
                // Only WSCURRENT matters, compared case-insensitively. Re-subscribing OnIdle
                // defers the build until AutoCAD is idle again. Several changes before that idle
                // can add several subscriptions, which is harmless because Build only re-shows
                // tabs that already exist.
                if (!string.Equals(e.Name, "WSCURRENT", StringComparison.OrdinalIgnoreCase)) return;
                // ribbon được vẽ lại khi chuyển workspace
                Application.Idle += OnIdle;
            }
            catch (System.Exception ex) { Log("OnSysVar: " + ex); }
        }

        static void HookWorkspace()
        {
            if (wsHooked) return;
            try
            {
                var rps = Autodesk.AutoCAD.Ribbon.RibbonServices.RibbonPaletteSet;
                // Each workspace load re-arms OnIdle, so tabs are restored after the ribbon is
                // rebuilt for the new workspace.
                if (rps != null) { rps.WorkspaceLoaded += (a, b) => Application.Idle += OnIdle; wsHooked = true; }
            }
            catch (System.Exception ex) { Log("HookWorkspace: " + ex); }
        }

        /// <summary>
        /// Dựng các tab Ribbon (Kết Cấu, Kiến Trúc, Điện Nước, Hạ Tầng) trên
        /// Autodesk.Windows.ComponentManager.Ribbon. Trả về chuỗi thông báo.
        /// </summary>
        public static string Build()
        {
            try
            {
                // The result is one message: each tab appends its own sentence, each starting with
                // a space.
                var rib = ComponentManager.Ribbon;
                // Null when the ribbon is not loaded. Nothing is built, and the message tells the
                // user to turn the ribbon on and rerun RIB.
                if (rib == null) return "Ribbon chưa sẵn sàng (đang ở chế độ menu cổ điển?). Gõ RIBBON để bật Ribbon rồi chạy lại RIB.";
                string msg = BuildKc(rib);
                // Tab Kien Truc
                try
                {
                    // Each tab sits in its own try block, so a failure in one tab is logged and
                    // reported without stopping the later tabs. A tab that already exists is made
                    // visible again instead of being added a second time.
                    var old = rib.FindTab("VNM_TAB_KT");
                    if (old != null) { old.IsVisible = true; msg += " Tab Kiến Trúc đã có sẵn."; }
                    else
                    {
                        var ta = ArchRibbon.Tab();
                        rib.Tabs.Add(ta);
                        msg += " Đã tạo tab Kiến Trúc.";
                        // Records how many panels the architecture tab got, plus the button and
                        // icon counts reported by ArchRibbon.
                        Log("Da tao tab Ve Kien Truc: " + ta.Panels.Count + " nhom, " + ArchRibbon.List.Length + " nut, anh: " + ArchRibbon.IconCount);
                    }
                }
                catch (System.Exception ke) { Log("Build KT: " + ke); msg += " Không tạo được tab Kiến Trúc: " + ke.Message; }
                // Tab Dien Nuoc
                try
                {
                    var old = rib.FindTab("VNM_TAB_DN");
                    if (old != null) { old.IsVisible = true; msg += " Tab Điện Nước đã có sẵn."; }
                    else { rib.Tabs.Add(DnRibbon.Tab()); msg += " Đã tạo tab Điện Nước."; }
                }
                catch (System.Exception ke) { Log("Build DN: " + ke); msg += " Không tạo được tab Điện Nước: " + ke.Message; }
                // Tab Ha Tang
                try
                {
                    var old = rib.FindTab("VNM_TAB_HT");
                    if (old != null) { old.IsVisible = true; msg += " Tab Hạ Tầng đã có sẵn."; }
                    else { rib.Tabs.Add(HtRibbon.Tab()); msg += " Đã tạo tab Hạ Tầng."; }
                }
                catch (System.Exception ke) { Log("Build HT: " + ke); msg += " Không tạo được tab Hạ Tầng: " + ke.Message; }
                return msg;
            }
            catch (System.Exception ex) { Log("Build: " + ex); return "Không tạo được tab Ribbon: " + ex.Message + " (chi tiết trong " + LogPath + ")"; }
        }

        /// <summary>
        /// Builds the "Kết Cấu" tab with six panels in order: MÓNG, DẦM, THÂN, SÀN, HỒ SƠ, CHUNG.
        /// Panels are attached to the tab before they are filled, and the tab joins the ribbon only
        /// after all panels are complete. Its own catch returns an error message, so Build still
        /// goes on to the other tabs.
        /// </summary>
        static string BuildKc(RibbonControl rib)
        {
            try
            {
                var exist = rib.FindTab("VNM_TAB");
                // FindTab looks for the same Id assigned to the new tab below, which is what makes
                // repeated calls idempotent.
                if (exist != null) { exist.IsVisible = true; return "Tab Kết Cấu đã có sẵn."; }

            var tab = new RibbonTab { Title = "Kết Cấu", Id = "VNM_TAB" };
            // ---------- panel MÓNG ----------
            var srcM = new RibbonPanelSource { Title = "MÓNG" };
            tab.Panels.Add(new RibbonPanel { Source = srcM });
            // Large buttons stand alone with the icon above the text, while small buttons are
            // grouped by Stack into columns of up to three rows.
            srcM.Items.Add(Btn("M", "Quản lý\nmóng", "QLM", "QL", 0xFF8F5D0Fu, true));
            srcM.Items.Add(Btn("M", "Vẽ nhanh\nmặt bằng", "MBM", "MB", 0xFF1F5FA0u, true));
            Stack(srcM,
                Btn("M", "Lưới trục", "LUOI", "#", 0xFF8A3A86u, false),
                Btn("M", "Đặt móng đơn / cọc", "DM", "M", 0xFF2C5D88u, false),
                Btn("M", "Vẽ móng băng", "MBA", "B", 0xFF4A7430u, false));
            Stack(srcM,
                Btn("M", "Giằng móng", "GM", "G", 0xFF2E7D8Cu, false),
                Btn("M", "Giao móng băng", "GMB", "✂", 0xFF4A7430u, false),
                Btn("M", "Cập nhật ký hiệu", "CN", "↻", 0xFF5A6773u, false));
            srcM.Items.Add(Btn("M", "Vẽ chi tiết\nmóng", "CTM", "CT", 0xFFC62828u, true));
            Stack(srcM,
                Btn("M", "Chi tiết nhiều móng", "CTMN", "C+", 0xFFC62828u, false),
                Btn("M", "Thống kê thép → CAD", "TKM", "T", 0xFF6A4C93u, false),
                Btn("M", "Đổi tên (đối tượng chọn)", "TEN", "Ab", 0xFF5A6773u, false));
            srcM.Items.Add(Btn("M", "Khối lượng\n→ Excel", "KLM", "XL", 0xFF1D7650u, true));

            // ---------- panel DẦM ----------
            var srcD = new RibbonPanelSource { Title = "DẦM" };
            tab.Panels.Add(new RibbonPanel { Source = srcD });
            srcD.Items.Add(Btn("D", "Quản lý\ndầm", "QLD", "QL", 0xFF8F5D0Fu, true));
            srcD.Items.Add(Btn("D", "Vẽ nhanh\nmặt bằng dầm", "MBD", "MB", 0xFF1F5FA0u, true));
            // The same command can appear in several panels, such as LUOI here and in MÓNG and
            // CHUNG. The group letter keeps their Ids distinct: VNM_M_LUOI, VNM_D_LUOI and
            // VNM_L_LUOI.
            Stack(srcD,
                Btn("D", "Lưới trục", "LUOI", "#", 0xFF8A3A86u, false),
                Btn("D", "Đặt dầm", "DD", "+", 0xFF2C5D88u, false),
                Btn("D", "Giao dầm", "GDA", "✂", 0xFF4A7430u, false));
            srcD.Items.Add(Btn("D", "Vẽ chi tiết\ndầm", "CTD", "CT", 0xFFC62828u, true));
            Stack(srcD,
                Btn("D", "Chi tiết nhiều dầm", "CTDN", "C+", 0xFFC62828u, false),
                Btn("D", "Thống kê thép → CAD", "TKD", "T", 0xFF6A4C93u, false),
                Btn("D", "Đổi tên (đối tượng chọn)", "TEN", "Ab", 0xFF5A6773u, false));
            srcD.Items.Add(Btn("D", "Khối lượng\n→ Excel", "KLD", "XL", 0xFF1D7650u, true));

            // ---------- panel THÂN — cột, vách, thang, lanh tô, ô văng ----------
            var srcT = new RibbonPanelSource { Title = "THÂN" };
            tab.Panels.Add(new RibbonPanel { Source = srcT });
            srcT.Items.Add(Btn("T", "Quản lý\nkết cấu thân", "QLTH", "QL", 0xFF8F5D0Fu, true));
            Stack(srcT,
                Btn("T", "Cột", "QLC", "C", 0xFF2C5D88u, false),
                Btn("T", "Vách", "QLV", "V", 0xFF4A7430u, false),
                Btn("T", "Thang bộ", "QLTB", "TB", 0xFF1F5FA0u, false));
            Stack(srcT,
                Btn("T", "Lanh tô", "QLLT", "LT", 0xFF8A3A86u, false),
                Btn("T", "Ô văng", "QLOV", "OV", 0xFF8A3A86u, false),
                Btn("T", "Thang từ kiến trúc", "KCTB", "TB", 0xFF1F5FA0u, false));
            srcT.Items.Add(Btn("T", "Đặt cột\nlên mặt bằng", "DCOT", "C", 0xFF2C5D88u, true));
            Stack(srcT,
                Btn("T", "Đặt vách", "DVACH", "V", 0xFF4A7430u, false),
                Btn("T", "Đặt thang", "DTB", "TB", 0xFF1F5FA0u, false));
            Stack(srcT,
                Btn("T", "Đặt lanh tô", "DLT", "LT", 0xFF8A3A86u, false),
                Btn("T", "Đặt ô văng", "DOVA", "OV", 0xFF8A3A86u, false));
            srcT.Items.Add(Btn("T", "Vẽ chi tiết\ncấu kiện", "CTTH", "CT", 0xFFC62828u, true));
            Stack(srcT,
                Btn("T", "Chi tiết nhiều cấu kiện", "CTNT", "C+", 0xFFC62828u, false),
                Btn("T", "Thống kê thép → CAD", "TKTH", "T", 0xFF6A4C93u, false),
                Btn("T", "Đổi tên (đối tượng chọn)", "TEN", "Ab", 0xFF5A6773u, false));
            srcT.Items.Add(Btn("T", "Khối lượng\n→ Excel", "KLTH", "XL", 0xFF1D7650u, true));

            // ---------- panel SÀN ----------
            var srcS = new RibbonPanelSource { Title = "SÀN" };
            tab.Panels.Add(new RibbonPanel { Source = srcS });
            srcS.Items.Add(Btn("S", "Quản lý\nsàn", "QLS", "QL", 0xFF8F5D0Fu, true));
            srcS.Items.Add(Btn("S", "Vẽ sàn\ntự động", "SANTD", "S+", 0xFF2E7D8Cu, true));
            srcS.Items.Add(Btn("S", "Thép sàn\ntheo mặt bằng", "MBTS", "≡", 0xFFC62828u, true));
            // TKTH and KLTH are the same commands as in the THÂN panel; group "S" gives them Ids
            // such as VNM_S_TKTH, separate from VNM_T_TKTH.
            Stack(srcS,
                Btn("S", "Đặt ô sàn (2 góc / trục)", "DSAN", "S", 0xFF2E7D8Cu, false),
                Btn("S", "Chi tiết sàn", "CTS", "CT", 0xFFC62828u, false),
                Btn("S", "Thống kê thép → CAD", "TKTH", "T", 0xFF6A4C93u, false));
            srcS.Items.Add(Btn("S", "Khối lượng\n→ Excel", "KLTH", "XL", 0xFF1D7650u, true));

            // ---------- panel HỒ SƠ ----------
            var srcH = new RibbonPanelSource { Title = "HỒ SƠ" };
            tab.Panels.Add(new RibbonPanel { Source = srcH });
            srcH.Items.Add(Btn("H", "Quản lý\ntầng", "TANG", "T", 0xFF8F5D0Fu, true));
            srcH.Items.Add(Btn("H", "Dàn trang\nhồ sơ", "DTR", "A3", 0xFF1F5FA0u, true));
            Stack(srcH,
                Btn("H", "In bộ (Layout / Model)", "INBO", "PDF", 0xFFC62828u, false),
                Btn("H", "Rà lỗi hồ sơ", "RALOI", "!", 0xFFC62828u, false),
                Btn("H", "Cập nhật khung tầng", "CNTANG", "↻", 0xFF5A6773u, false));
            srcH.Items.Add(Btn("H", "Khối lượng\ndự toán", "KLDT", "DT", 0xFF1D7650u, true));
            Stack(srcH,
                Btn("H", "Bảng cắt thép", "CATTHEP", "✂", 0xFF6A4C93u, false),
                Btn("H", "Bảng mã định mức", "MADM", "AF", 0xFF5A6773u, false));
            srcH.Items.Add(Btn("H", "Xuất IFC\ncó cốt thép", "IFCKC", "IFC", 0xFF00695Cu, true));
            srcH.Items.Add(Btn("H", "Cốt thép\n3D", "XEM3D", "3D", 0xFF00695Cu, true));
            Stack(srcH,
                Btn("H", "Gắn ID cấu kiện", "GANID", "ID", 0xFF1F5FA0u, false),
                Btn("H", "Tìm theo ID", "TIMID", "Tm", 0xFF1F5FA0u, false),
                Btn("H", "Danh sách ID", "DSID", "DS", 0xFF1D7650u, false));
            // panel CHUNG: LỆNH NHANH (CHUẨN/TRỤC/LƯỚI TRỤC/BQ)
            var srcChung = new RibbonPanelSource { Title = "CHUNG" };
            tab.Panels.Add(new RibbonPanel { Source = srcChung });
            // The description set next replaces the default "Lệnh: CHUAN" tooltip that Btn
            // assigns.
            var btnChuan = Btn("L", "Chuẩn hóa\nlayer TCVN", "CHUAN", "L", 0xFF5A6773u, true);
            btnChuan.Description = "Lệnh: CHUAN — bảng layer Kiến trúc / Kết cấu / Full theo TCVN 8-20, 8-23:2002";
            srcChung.Items.Add(btnChuan);
            Stack(srcChung,
                Btn("L", "Trục đơn (2 điểm)", "TRUC", "T1", 0xFF8A3A86u, false),
                Btn("L", "Lưới trục chung", "LUOI", "#", 0xFF8A3A86u, false),
                BtnBQ("L"));
            rib.Tabs.Add(tab);
            Log("Da tao tab Ribbon.");
            return "Đã tạo tab Kết Cấu.";
            }
            catch (System.Exception ex) { Log("Build: " + ex); return "Không tạo được tab Kết Cấu: " + ex.Message + " (chi tiết trong " + LogPath + ")"; }
        }

        /// <summary>
        /// For example, grp "M" and cmd "QLM" give Id "VNM_M_QLM" and the tooltip "Lệnh: QLM".
        /// Large selects Large size with vertical layout; otherwise Standard size with horizontal
        /// layout. Each button gets its own RibCmd, which reads the command name back from the
        /// button it is given.
        /// </summary>
        internal static RibbonButton Btn(string grp, string text, string cmd, string glyph, uint argb, bool large)
        {
            // Mọi nút Ribbon = huy hiệu + chữ.
            var b = new RibbonButton
            {
                Text = text,
                ShowText = true,
                Size = large ? RibbonItemSize.Large : RibbonItemSize.Standard,
                Orientation = large ? System.Windows.Controls.Orientation.Vertical : System.Windows.Controls.Orientation.Horizontal,
                CommandParameter = cmd,
                CommandHandler = new RibCmd(),
                Id = "VNM_" + grp + "_" + cmd,
                Description = "Lệnh: " + cmd,                  // tooltip = mã lệnh gõ
            };
            // If drawing the icons fails, the button is still returned, showing text only.
            try
            {
                b.LargeImage = Icon(glyph, argb, 32);
                b.Image = Icon(glyph, argb, 16);
                b.ShowImage = true;
            }
            catch (System.Exception ex) { b.ShowImage = false; Log("Icon: " + ex.Message); }
            return b;
        }

        /// <summary>Nút cuối panel CHUNG: Bản quyền — trạng thái dùng thử/kích hoạt, mã máy, nhập mã.</summary>
        internal static RibbonButton BtnBQ(string grp)
        {
            // Same as any Btn for command BQ (Id "VNM_L_BQ" when grp is "L"); only the tooltip
            // text differs.
            var b = Btn(grp, "Bản quyền", "BQ", "BQ", 0xFF5A6773u, false);
            b.Description = "Lệnh: BQ — trạng thái dùng thử / bản quyền, mã máy, nhập mã kích hoạt";
            return b;
        }

        /// <summary>
        /// Separates the buttons with RibbonRowBreak so each one gets its own row. For three
        /// buttons the row panel holds button, break, button, break, button, giving three rows.
        /// </summary>
        static void Stack(RibbonPanelSource src, params RibbonButton[] bs)
        {
            var row = new RibbonRowPanel();
            for (int i = 0; i < bs.Length; i++)
            {
                if (i > 0) row.Items.Add(new RibbonRowBreak());
                row.Items.Add(bs[i]);
            }
            src.Items.Add(row);
        }

        /// <summary>Huy hiệu vẽ bằng WPF (vuông bo tròn + ký tự) — không cần file ảnh riêng.</summary>
        internal static ImageSource Icon(string glyph, uint argb, int size)
        {
            // Unpacks the uint from the high byte down as A, R, G, B. For example, 0xFF8F5D0F
            // gives A=255, R=0x8F, G=0x5D, B=0x0F.
            var col = Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
            var dv = new System.Windows.Media.DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // The square is inset by one pixel on every side, with corner radius size/6: about
                // 5.33 at 32 and 2.67 at 16.
                dc.DrawRoundedRectangle(new SolidColorBrush(col), null, new System.Windows.Rect(1, 1, size - 2, size - 2), size / 6.0, size / 6.0);
                // A single character is drawn at 0.6×size (19.2 at 32). Longer glyphs shrink to
                // 0.42×size (13.44 at 32) so text such as "PDF" fits. Length counts UTF-16 units.
                var ft = new System.Windows.Media.FormattedText(
                    glyph, CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight,
                    new System.Windows.Media.Typeface("Arial"), size * (glyph.Length > 1 ? 0.42 : 0.6), System.Windows.Media.Brushes.White);
                ft.SetFontWeight(FontWeights.Bold);
                // Centered using the measured width and height of the formatted text.
                dc.DrawText(ft, new System.Windows.Point((size - ft.Width) / 2, (size - ft.Height) / 2));
            }
            // At 96 DPI one device-independent unit is one pixel, so the bitmap is exactly
            // size×size pixels.
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(size, size, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(dv);
            // Freezing makes the bitmap read-only, so the ribbon can share it across threads.
            bmp.Freeze();
            return bmp;
        }
    }

    /// <summary>Hàm AutoLISP (vnm-ver) trả về phiên bản; TaoRibbon dựng lại các tab Ribbon.</summary>
    public class RibbonCmds
    {
        /// <summary>
        /// Writes Build's message, after a newline, to the command line of the active document.
        /// </summary>
        public void TaoRibbon()
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            ed.WriteMessage("\n" + RibbonUi.Build());
        }

        /// <summary>
        /// Exposed to AutoLISP as (vnm-ver). The arguments are ignored and Brand.Version is
        /// returned unchanged.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.LispFunction("vnm-ver")]
        public object Ver(Autodesk.AutoCAD.DatabaseServices.ResultBuffer args) { return Brand.Version; }
    }

    /// <summary>
    /// CanExecute always returns true and CanExecuteChanged is never raised, so the buttons stay
    /// enabled at all times.
    /// </summary>
    public class RibCmd : System.Windows.Input.ICommand
    {
        public event EventHandler CanExecuteChanged;
        public bool CanExecute(object p) { return true; }
        public void Execute(object p)
        {
            var btn = p as RibbonButton;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // The two \x03 characters act as Ctrl+C, cancelling any running command. The "_"
            // prefix asks for the global command name, and the trailing space works as Enter; for
            // example, "QLM" is sent as "\x03\x03_QLM ". Nothing is sent without both a button and
            // an active document.
            if (btn != null && doc != null) doc.SendStringToExecute("\x03\x03_" + btn.CommandParameter + " ", true, false, true);
        }
    }
}
