/*
 * Places four Dalmerix popup menus on the Classic AutoCAD menu bar through the late-bound COM
 * MenuGroups API. Hook subscribes once to Idle, SystemVariableChanged and DocumentActivated, and
 * each of these ends in TryBuild. TryBuild calls Build and, when it throws, re-arms a 2-second
 * WinForms timer for at most 60 retries. Build turns MENUBAR on once per user profile, maps four
 * command sources into ArchRibbon.Item lists and passes each to Fill, which finds or adds the
 * popup, empties it and rebuilds one submenu per panel. The static fields built, tries and retry
 * are shared by all these entry points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Microsoft.CSharp.RuntimeBinder;
using ApplicationEx = Autodesk.AutoCAD.ApplicationServices.Application;

namespace TorvoLia
{
    /// <summary>
    /// Dat menu Dalmerix len thanh menu (popup) cua Classic AutoCAD bang MenuGroups/Menus[] COM.
    /// Ket cau lap tu bang Kc; Kien truc tu ArchRibbon.List; Dien nuoc / Ha tang tu DnRibbon / HtRibbon.
    /// Nho trange: KHONG giu doi tuong COM, KHONG event Autodesk.Acad* (0x80131604).
    /// </summary>
    public static class MenuBarUi
    {
        /// <summary>
        /// Fill matches popups by exact Name, so renaming one of these leaves the old popup on the
        /// bar and adds a new one.
        /// </summary>
        public const string KcName = "Dalmerix K\u1EBFt c\u1EA5u"; // Dalmerix Kết cấu
        public const string KtName = "Dalmerix Ki\u1EBFn tr\u00FAc"; // Dalmerix Kiến trúc
        public const string DnName = "Dalmerix \u0110i\u1EC7n n\u01B0\u1EDBc"; // Dalmerix Điện nước
        public const string HtName = "Dalmerix H\u1EA1 t\u1EA7ng"; // Dalmerix Hạ tầng

        /// <summary>
        /// built turns true only after all four popups are filled, and a WSCURRENT change resets
        /// it.
        /// </summary>
        static bool hooked, built;
        /// <summary>
        /// Counts consecutive failed Build calls since the last reset by OnIdle or
        /// DocumentActivated.
        /// </summary>
        static int tries;
        /// <summary>
        /// Created lazily on the first failure and then reused; it is stopped on each tick and
        /// started again by each failure.
        /// </summary>
        static Timer retry;

        public static void Hook()
        {
            // Guards against subscribing the handlers twice, which would run every rebuild more
            // than once.
            if (hooked) return;
            hooked = true;
            // idle 1 lan: 1 so ban Classic mo CUD / ACAD_MENUBAR bi khoa o boot (vd 0x8013150F)
            // -> thu lai khi ranh; SysVarChanged: Classic ghi WSCURRENT luc san sang
            Application.Idle += OnIdle;
            Application.SystemVariableChanged += (s, e) =>
            {
                try
                {
                    if (string.Equals(e.Name, "WSCURRENT", StringComparison.OrdinalIgnoreCase))
                    {
                        // Clearing built lets DocumentActivated rebuild as well, and the idle
                        // handler removes itself after one run.
                        built = false;
                        Application.Idle += OnIdle;
                    }
                }
                catch (Exception ex) { RibbonUi.Log("MenuBar sysvar: " + ex.Message); }
            };
            // neu CUD luc idle van chua khoa -> Timer thu lai moi 2 s (toi da 60 lan)
            Application.DocumentManager.DocumentActivated += (s, e) =>
            {
                // Skips the build when the menus already exist or a timer retry is pending, so
                // activation cannot start a second retry chain or reset a running count.
                if (!built && (retry == null || !retry.Enabled))
                {
                    tries = 0;
                    TryBuild();
                }
            };
        }
        static void OnIdle(object s, EventArgs e)
        {
            // Unsubscribes first so that one subscription gives exactly one build attempt.
            Application.Idle -= OnIdle;
            tries = 0;
            TryBuild();
        }
        static void TryBuild()
        {
            try
            {
                Build();
                // Logs success only when it came after at least one failure.
                if (tries > 0) RibbonUi.Log("MenuBar: dung duoc sau " + tries + " lan thu lai");
            }
            catch (System.Exception ex)
            {
                tries++;
                // The 61st failure logs and returns without restarting the timer, so at most 60
                // retries follow the first attempt.
                if (tries > 60) { RibbonUi.Log("MenuBar: bo qua sau 60 lan thu: " + ex); return; }
                if (tries == 1) RibbonUi.Log("MenuBar: chua dung duoc (" + ex.Message + "), thu lai moi 2 s");
                if (retry == null)
                {
                    retry = new System.Windows.Forms.Timer { Interval = 2000 };
                    // Stops before retrying, so a new failure can call Start again and a success
                    // leaves the timer stopped.
                    retry.Tick += (s, e) => { retry.Stop(); TryBuild(); };
                }
                retry.Start();
            }
        }

        public static string Build()
        {
            // MENUBAR co the dang TAT -> bat len 1 lan luc nap
            // (ghi co de khong bat lai moi lan nua)
            try
            {
                // Only the file's existence is checked, and its timestamp content is never read
                // here.
                string flag = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                           "TorvoLia", "menubar_on.flag");
                if (!File.Exists(flag))
                {
                    // If reading or setting MENUBAR throws, the flag is not written and the next
                    // Build tries again.
                    if (Convert.ToInt32(Application.GetSystemVariable("MENUBAR")) == 0)
                        Application.SetSystemVariable("MENUBAR", 1);
                    Directory.CreateDirectory(Path.GetDirectoryName(flag));
                    File.WriteAllText(flag, DateTime.Now.ToString("s"));
                }
            }
            catch (System.Exception ex) { RibbonUi.Log("MenuBar MENUBAR: " + ex.Message); }
            // COM errors from here on are not caught, so they reach TryBuild, trigger a retry and
            // leave built false.
            dynamic acad = ApplicationEx.AcadApplication;
            dynamic menus = acad.MenuGroups.Item(0).Menus;
            // The fourth column becomes Short as it stands and marks More unless it is empty or
            // "0", and kc=true keeps the table order.
            int kc = Fill(menus, acad, KcName, Kc.Select(r => new ArchRibbon.Item
            { Panel = r[0], Text = r[1], Cmd = r[2], More = r[3] != "" && r[3] != "0",
              Short = r[3] }).ToList(), true);
            // Panel "KT" is shown as "Chung", and line breaks in ribbon labels become spaces for
            // single-line menu items.
            int kt = Fill(menus, acad, KtName, ArchRibbon.List.Select(i => new ArchRibbon.Item { Panel = i.Panel == "KT" ? "Chung" : i.Panel, Text = i.Text.Replace("\n", " "), Cmd = i.Cmd, More = i.More, Short = i.More ? "1" : "" }).ToList(), false);
            // An empty Short gives these two menus no separators inside a panel.
            int dn = Fill(menus, acad, DnName, DnRibbon.List.Select(i => new ArchRibbon.Item { Panel = i.Panel, Text = i.Text, Cmd = i.Cmd, Short = "" }).ToList(), false);
            int ht = Fill(menus, acad, HtName, HtRibbon.List.Select(i => new ArchRibbon.Item { Panel = i.Panel, Text = i.Text, Cmd = i.Cmd, Short = "" }).ToList(), false);
            built = true;
            RibbonUi.Log("MenuBar: " + kc + " + " + kt + " + " + dn + " + " + ht + " lenh");
            return "Đã đặt menu \"Dalmerix Kết cấu\" (" + kc + " lệnh), \"Dalmerix Kiến trúc\" (" + kt + " lệnh), \"Dalmerix Điện nước\" (" + dn + " lệnh) và \"Dalmerix Hạ tầng\" (" + ht + " lệnh) lên thanh menu.";
        }

        // Tim popup theo ten (chua co thi them), xoa muc cu roi add lai (co phan cach). Tra ve so lenh.
        // kc=false: day lenh More xuong cuoi moi nhom; phan cach khi Short doi.
        static int Fill(dynamic menus, dynamic app, string name, List<ArchRibbon.Item> items, bool kc)
        {
            // The string comparison is ordinal and case-sensitive.
            dynamic pop = null;
            for (int pi = 0; pi < menus.Count; pi++)
            {
                dynamic c = menus.Item(pi);
                if ((string)c.Name == name) { pop = c; break; }
            }
            if (pop == null) pop = menus.Add(name);
            // Deletes from the end so the indices that remain stay valid, and ignores items that
            // fail to delete.
            for (int i = (int)pop.Count - 1; i >= 0; i--) { try { pop.Item(i).Delete(); } catch { } }
            int n = 0, idx = 0;
            // GroupBy keeps panels in first-appearance order, and idx places each submenu after
            // the previous one.
            foreach (var grp in items.GroupBy(i => i.Panel))
            {
                dynamic sub = pop.AddSubMenu(idx++, grp.Key);
                int s = 0; string prev = null;
                // OrderBy is stable, so basic items come first and More items last, each in their
                // original order.
                foreach (var it in (!kc ? grp.OrderBy(i => i.More ? 1 : 0) : grp.AsEnumerable()))
                {
                    // A separator is added whenever Short changes from the item before it.
                    // Example: the Móng rows have eight "" items at positions 0–7, a separator at
                    // 8 and five "1" items at 9–13.
                    if (prev != null && it.Short != prev) sub.AddSeparator(s++);
                    prev = it.Short;
                    // Text after the tab shows in the menu's right column. The macro puts two
                    // Ctrl+C characters, an underscore and the command name, then a trailing
                    // space.
                    sub.AddMenuItem(s++, it.Text + "\t" + it.Cmd, "\x03\x03_" + it.Cmd + " ");
                    n++;
                }
            }
            bool onBar = false;
            // A failure to read OnMenuBar counts as not on the bar.
            try { onBar = (bool)pop.OnMenuBar; } catch { }
            // Inserting at the current count appends the popup at the right end of the menu bar.
            if (!onBar) pop.InsertInMenuBar((int)app.MenuBar.Count);
            // n counts command items across all submenus, without separators.
            return n;
        }

        // Bang menu Ket cau: nhom / ten hien thi / lenh / nhom phan cach ("" = co ban, con lai = More)
        internal static readonly string[][] Kc = {
            new[]{"Móng","Quản lý móng","QLM",""},
            new[]{"Móng","Vẽ nhanh mặt bằng móng","MBM",""},
            new[]{"Móng","Lưới trục","LUOI",""},
            new[]{"Móng","Đặt móng đơn / cọc","DM",""},
            new[]{"Móng","Vẽ móng băng","MBA",""},
            new[]{"Móng","Giằng móng","GM",""},
            new[]{"Móng","Giao móng băng","GMB",""},
            new[]{"Móng","Cập nhật ký hiệu","CN",""},
            new[]{"Móng","Vẽ chi tiết móng","CTM","1"},
            new[]{"Móng","Chi tiết nhiều móng","CTMN","1"},
            new[]{"Móng","Thống kê thép → CAD","TKM","1"},
            new[]{"Móng","Đổi tên (đối tượng chọn)","TEN","1"},
            new[]{"Móng","Khối lượng → Excel","KLM","1"},
            new[]{"Dầm","Quản lý dầm","QLD",""},
            new[]{"Dầm","Vẽ nhanh mặt bằng dầm","MBD",""},
            new[]{"Dầm","Lưới trục","LUOI",""},
            new[]{"Dầm","Đặt dầm","DD",""},
            new[]{"Dầm","Giao dầm","GDA",""},
            new[]{"Dầm","Vẽ chi tiết dầm","CTD","1"},
            new[]{"Dầm","Chi tiết nhiều dầm","CTDN","1"},
            new[]{"Dầm","Thống kê thép → CAD","TKD","1"},
            new[]{"Dầm","Đổi tên (đối tượng chọn)","TEN","1"},
            new[]{"Dầm","Khối lượng → Excel","KLD","1"},
            new[]{"Thân","Quản lý kết cấu thân","QLTH",""},
            new[]{"Thân","Cột","QLC",""},
            new[]{"Thân","Vách","QLV",""},
            new[]{"Thân","Thang bộ","QLTB",""},
            new[]{"Thân","Thang bộ từ thang kiến trúc","KCTB",""},
            new[]{"Thân","Lanh tô","QLLT",""},
            new[]{"Thân","Ô văng","QLOV",""},
            new[]{"Thân","Đặt cột lên mặt bằng","DCOT","1"},
            new[]{"Thân","Đặt vách","DVACH","1"},
            new[]{"Thân","Đặt thang","DTB","1"},
            new[]{"Thân","Đặt lanh tô","DLT","1"},
            new[]{"Thân","Đặt ô văng","DOVA","1"},
            new[]{"Thân","Vẽ chi tiết cấu kiện","CTTH","2"},
            new[]{"Thân","Chi tiết nhiều cấu kiện","CTNT","2"},
            new[]{"Thân","Thống kê thép → CAD","TKTH","2"},
            new[]{"Thân","Đổi tên (đối tượng chọn)","TEN","2"},
            new[]{"Thân","Khối lượng → Excel","KLTH","2"},
            new[]{"Sàn","Quản lý sàn","QLS",""},
            new[]{"Sàn","Vẽ sàn tự động","SANTD",""},
            new[]{"Sàn","Đặt ô sàn (2 góc / trục)","DSAN",""},
            new[]{"Sàn","Thép sàn liền mạch theo mặt bằng","MBTS","1"},
            new[]{"Sàn","Chi tiết sàn","CTS","1"},
            new[]{"Sàn","Thống kê thép → CAD","TKTH","1"},
            new[]{"Sàn","Khối lượng → Excel","KLTH","1"},
            new[]{"Hồ sơ","Quản lý tầng","TANG",""},
            new[]{"Hồ sơ","Dàn trang hồ sơ","DTR",""},
            new[]{"Hồ sơ","In bộ hồ sơ (Layout / Model)","INBO",""},
            new[]{"Hồ sơ","Rà lỗi hồ sơ","RALOI",""},
            new[]{"Hồ sơ","Cập nhật khung tầng","CNTANG",""},
            new[]{"Hồ sơ","Khối lượng dự toán","KLDT","1"},
            new[]{"Hồ sơ","Bảng cắt thép","CATTHEP","1"},
            new[]{"Hồ sơ","Bảng mã định mức","MADM","1"},
            new[]{"Hồ sơ","Gắn ID cấu kiện","GANID","2"},
            new[]{"Hồ sơ","Tìm theo ID","TIMID","2"},
            new[]{"Hồ sơ","Danh sách ID","DSID","2"},
            new[]{"Hồ sơ","Xuất IFC kết cấu có cốt thép (BIM)","IFCKC","3"},
            new[]{"Hồ sơ","Xem cốt thép 3D từng cấu kiện","XEM3D","3"},
            new[]{"Chung","Chuẩn hóa layer TCVN","CHUAN",""},
            new[]{"Chung","Trục đơn (2 điểm)","TRUC",""},
            new[]{"Chung","Lưới trục chung","LUOI",""},
            new[]{"Chung","Bản quyền","BQ","1"},
            new[]{"Chung","Hiện lại tab Ribbon","RIB","1"},
        };
    }
}
