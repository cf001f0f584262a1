using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;

namespace TorvoLia
{
    // Bộ kiểm lỗi cho phần Kiến trúc (bộ nạp VNM_KT.lsp).
    //  1) UnknownCommandEventHandler — bắt lệnh của phần Kiến trúc khi phần này chưa nạp: thay vì
    //     "Lệnh chưa xác định" trơ trọi, in rõ NGUYÊN NHÂN + cách sửa ra dòng lệnh.
    //  2) Report: ghi trạng thái bộ nạp (kèm system vars SECURELOAD / LISPSYS) vào Nhật ký và UserData
    //     của bản vẽ; LISPSYS = 0 thì báo một lần bằng hộp thoại.
    public static class KtGuard
    {
        /// <summary>
        /// UserData key under which Report stores {status, detail}. OnUnknown reads the same key,
        /// so both must stay equal.
        /// </summary>
        const string Key = "DalmerixKt";

        public const string Lispsys0 = "AutoCAD đang đặt LISPSYS = 0 (AutoLISP kiểu cũ, không đọc được LISP Unicode của Dalmerix). Cách sửa: gõ LISPSYS, nhập 1, Enter, rồi ĐÓNG và MỞ LẠI AutoCAD. (Lisp cũ dùng chữ TCVN3 / VNI có thể cần LISPSYS 0 — chạy lisp đó thì đặt lại 0.)";

        static HashSet<string> names;

        /// <summary>
        /// Covers documents already open, then every document created later. Call it once at load,
        /// or the DocumentCreated handler is added again.
        /// </summary>
        public static void Hook()
        {
            DocumentCollection dc = Core.Application.DocumentManager;
            foreach (Document d in dc) Attach(d);
            dc.DocumentCreated += (s, e) => Attach(e.Document);
        }

        static void Attach(Document d)
        {
            if (d == null) return;
            // Removing the handler before adding it keeps exactly one handler per document, even
            // if Attach runs twice for it.
            d.UnknownCommand -= OnUnknown;
            d.UnknownCommand += OnUnknown;
        }

        // LISP gọi qua (vnm-kt-log "TRANG_THAI" "chi tiết")
        public static void Report(Document d, string st, string msg)
        {
            try
            {
                RibbonUi.Log("VNM_KT " + st + (string.IsNullOrEmpty(msg) ? "" : ": " + msg)
                    + " | SECURELOAD " + Convert.ToString(Core.Application.GetSystemVariable("SECURELOAD"))
                    + " | LISPSYS " + Convert.ToString(Core.Application.GetSystemVariable("LISPSYS"))
                    + " | AutoCAD " + Core.Application.Version);
                if (d != null) d.UserData[Key] = new string[] { st ?? "", msg ?? "" };
                // Only the "lispsys0" status prints the fix. The static flag limits the dialog to
                // one per session.
                if (st == "lispsys0")
                {
                    Lic.Write("\nDalmerix: phần Kiến trúc chưa nạp — " + Lispsys0 + "\n");
                    if (!lispsysShown)
                    {
                        lispsysShown = true;
                        // The dialog waits for Idle so it does not pop up inside the LISP call
                        // that reported the status.
                        Core.Application.Idle += OnIdleAlert;
                    }
                }
            }
            catch (System.Exception ex) { RibbonUi.Log("KtGuard.Report: " + ex.Message); }
        }
        static bool lispsysShown;

        static void OnIdleAlert(object s, EventArgs e)
        {
            // With no active document the handler stays subscribed and tries again at the next
            // Idle.
            if (Core.Application.DocumentManager.MdiActiveDocument == null) return;
            Core.Application.Idle -= OnIdleAlert;   // một lần
            try
            {
                int cmdact = Convert.ToInt32(Core.Application.GetSystemVariable("CMDACTIVE"));
                // The handler is already detached at this point, so during a script the dialog is
                // skipped for the session, not postponed.
                if ((cmdact & 4) != 0) return;      // đang chạy script — không chen ngang
                Core.Application.ShowAlertDialog("Dalmerix — phần Kiến trúc chưa nạp được\n\n" + Lispsys0);
            }
            catch (System.Exception ex) { RibbonUi.Log("KtGuard.Alert: " + ex.Message); }
        }

        static void OnUnknown(object s, UnknownCommandEventArgs e)
        {
            try
            {
                Document doc = s as Document;
                // Drops the prefixes "_", "." and "-", so "_.-ABC" becomes "ABC". The set compares
                // case-insensitively anyway.
                string name = (e.GlobalCommandName ?? "").Trim().TrimStart('_', '.', '-').ToUpperInvariant();
                if (doc == null || name.Length == 0) return;
                // Built on the first unknown command and cached for the session, so later changes
                // to ArchRibbon.List are not seen.
                if (names == null)
                {
                    HashSet<string> h = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (ArchRibbon.Item it in ArchRibbon.List)
                        if (!string.IsNullOrEmpty(it.Cmd)) h.Add(it.Cmd.Trim());
                    names = h;
                }
                if (!names.Contains(name)) return;                 // lệnh lạ thật — AutoCAD tự xử lý
                string[] st = doc.UserData.ContainsKey(Key) ? doc.UserData[Key] as string[] : null;
                // "ok" means the part loaded, so the command is left for AutoCAD to report.
                if (st != null && st[0] == "ok") return;           // phần KT vẫn bình thường (vd tên trùng)
                string why = st == null
                    ? "bộ nạp VNM_KT.lsp chưa chạy trong bản vẽ này (cài lại Dalmerix, hoặc mở / tạo bản vẽ khác)"
                    : (st[0] == "locked" ? "chưa có bản quyền — " + Lic.Status(false).Text + " Gõ BQ để nhập mã kích hoạt."
                        : (st[0] == "lispsys0"
                        ? Lispsys0
                        : st[1]));
                // For "lispsys0" and "locked" the message already gives the fix, so the line
                // asking for the log is left out.
                bool settled = st != null && (st[0] == "lispsys0" || st[0] == "locked");
                Lic.Write("\nDalmerix: lệnh " + name + " thuộc phần Kiến trúc, nhưng phần này chưa nạp được vào bản vẽ: " + why
                    + (settled ? "\n" : "\n       Gửi dòng này + tệp %TEMP%\\TorvoLia.log (hoặc chạy BaoLoi trong thư mục cài Dalmerix) qua Zalo 0900 000 000.\n"));
            }
            catch (System.Exception ex) { RibbonUi.Log("KtGuard: " + ex.Message); }
        }
    }
}
