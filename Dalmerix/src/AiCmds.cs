/*
 * Exposes the AI assistant to AutoCAD as LISP functions and commands. Each entry point checks the
 * licence first and returns nil or denies the command when it fails. The LISP functions turn their
 * ResultBuffer arguments into invariant-culture strings and pass them to AiBridge, AiChat or
 * AiLabels. The chat functions start the bridge before showing the palette and pressing panel
 * actions. Interactive commands prompt through the active document's Editor, report failures as
 * editor messages, and toggle either the bridge or the agent labels.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace TorvoLia
{
    /// <summary>
    /// Lệnh và hàm Lisp của Trợ lý AI trong Dalmerix: cầu nối, khung chat, vùng khoanh, nhãn agent.
    /// </summary>
    public class AiCmds
    {
        [LispFunction("vnm-ai-code")]
        public static object AiCode(ResultBuffer rb)
        {
            if (!Lic.LispOk("vnm-ai-code")) return null;
            // A nil argument list becomes an empty array, so every later length check stays in
            // bounds.
            TypedValue[] a = rb == null ? new TypedValue[0] : rb.AsArray();
            // With no argument it returns the LISP string "(princ)" rather than nil.
            return a.Length > 0 ? AiBridge.CodeOf(Convert.ToString(a[0].Value, System.Globalization.CultureInfo.InvariantCulture)) : "(princ)";
        }

        [LispFunction("vnm-ai-wrap")]
        public static object AiWrap(ResultBuffer rb)
        {
            if (!Lic.LispOk("vnm-ai-wrap")) return null;
            TypedValue[] a = rb == null ? new TypedValue[0] : rb.AsArray();
            return a.Length > 0 ? AiBridge.WrapOf(Convert.ToString(a[0].Value, System.Globalization.CultureInfo.InvariantCulture)) : null;
        }

        [LispFunction("vnm-ai-ret")]
        public static object AiRet(ResultBuffer rb)
        {
            if (!Lic.LispOk("vnm-ai-ret")) return null;
            TypedValue[] a = rb == null ? new TypedValue[0] : rb.AsArray();
            // Needs at least two arguments, and the third defaults to "". The function returns T
            // even when it is given too few arguments and does nothing.
            if (a.Length >= 2)
                AiBridge.Ret(Convert.ToString(a[0].Value, System.Globalization.CultureInfo.InvariantCulture),
                             Convert.ToString(a[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                             a.Length > 2 ? Convert.ToString(a[2].Value, System.Globalization.CultureInfo.InvariantCulture) : "");
            return true;
        }

        [LispFunction("vnm-ai-empty")]
        public static object AiEmpty(ResultBuffer rb)
        {
            if (!Lic.LispOk("vnm-ai-empty")) return null;
            TypedValue[] a = rb == null ? new TypedValue[0] : rb.AsArray();
            // Returns T or nil so that LISP can test the result directly.
            return a.Length > 0 && AiBridge.Empty(Convert.ToString(a[0].Value, System.Globalization.CultureInfo.InvariantCulture)) ? (object)true : null;
        }

        [LispFunction("vnm-ai-start")]
        public static object AiStart(ResultBuffer rb)
        {
            // Checks Lic.Status instead of LispOk. The port is returned as a double, which reaches
            // LISP as a real. Any failure is logged and gives nil.
            if (!Lic.Status(false).Ok) return null;
            try { return (double)AiBridge.Start(); }
            catch (Exception e) { RibbonUi.Log("vnm-ai-start: " + e.Message); return null; }
        }

        /// <summary>Mở khung chat, đính kèm tệp, gửi câu hỏi rồi chụp khung chat ra PNG.</summary>
        [LispFunction("vnm-ai-chat-snap")]
        public static object AiChatSnap(ResultBuffer rb)
        {
            if (!Lic.LispOk("vnm-ai-chat-snap")) return null;
            TypedValue[] a = rb == null ? new TypedValue[0] : rb.AsArray();
            string path = a.Length > 0 ? Convert.ToString(a[0].Value, System.Globalization.CultureInfo.InvariantCulture) : "";
            string req = a.Length > 1 ? Convert.ToString(a[1].Value, System.Globalization.CultureInfo.InvariantCulture) : "";
            string atts = a.Length > 2 ? Convert.ToString(a[2].Value, System.Globalization.CultureInfo.InvariantCulture) : "";
            try
            {
                // The steps run in order: bridge, palette, attachments, question, snapshot. Snap
                // reads the panel after Ask has been called.
                AiBridge.Start();
                AiChat.Show();
                // Attaches only when a third argument exists. It splits on ';' and drops empty
                // entries, so "a.dwg;;b.pdf" gives two paths.
                if (a.Length > 2) AiChat.AttachFiles(atts.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                if (req != "") AiChat.Ask(req);
                // A snapshot is taken whenever a first argument exists, even an empty one. It
                // returns T, or the exception message as a string.
                if (a.Length > 0) AiChat.Snap(path);
                return true;
            }
            catch (Exception ex) { RibbonUi.Log("vnm-ai-chat-snap: " + ex); return ex.Message; }
        }

        /// <summary>Thao tác bản nháp trong khung chat (mặc định "keep") → trả chuỗi kết quả.</summary>
        [LispFunction("vnm-ai-chat-draft")]
        public static object AiChatDraft(ResultBuffer rb)
        {
            if (!Lic.LispOk("vnm-ai-chat-draft")) return null;
            TypedValue[] a = rb == null ? new TypedValue[0] : rb.AsArray();
            // Defaults to the "keep" draft operation. Failures come back as "ERR " plus the
            // message, not as nil.
            try { return AiChat.Draft(a.Length > 0 ? Convert.ToString(a[0].Value, System.Globalization.CultureInfo.InvariantCulture) : "keep"); }
            catch (Exception e) { return "ERR " + e.Message; }
        }

        /// <summary>UI khung chat: quick | fix | doc | refresh | state → trả state.</summary>
        [LispFunction("vnm-ai-chat-ui")]
        public static object AiChatUi(ResultBuffer rb)
        {
            if (!Lic.LispOk("vnm-ai-chat-ui")) return null;
            TypedValue[] a = rb == null ? new TypedValue[0] : rb.AsArray();
            // An op that is missing or unknown falls through to the default branch, which returns
            // the current state text.
            string op = a.Length > 0 ? Convert.ToString(a[0].Value, System.Globalization.CultureInfo.InvariantCulture) : "state";
            string arg = a.Length > 1 ? Convert.ToString(a[1].Value, System.Globalization.CultureInfo.InvariantCulture) : "";
            try
            {
                AiBridge.Start();
                AiChat.Show();
                switch (op)
                {
                    case "quick": return AiChat.Quick(arg);
                    case "fix": return AiChat.AuditFix(arg);
                    // "doc" and "refresh" first perform their action, then return the state text.
                    // "quick" and "fix" return the panel's own result.
                    case "doc": AiChat.DocSync(); return AiChat.State();
                    case "refresh": AiChat.RefreshUi(); return AiChat.State();
                    default: return AiChat.State();
                }
            }
            catch (Exception e) { return "ERR " + e.Message; }
        }
        /// <summary>Mở palette Trợ lý AI; tự bật cầu nối trước.</summary>
        [CommandMethod("TROLYAI", CommandFlags.Session)]
        public static void TroLyAi()
        {
            // Registered with CommandFlags.Session, so it runs in the application context, not a
            // document context.
            if (!Lic.Status(false).Ok)
            {
                Lic.Deny("TROLYAI");
                return;
            }
            Editor ed = AcApp.DocumentManager.MdiActiveDocument.Editor;
            // If the bridge fails to start, it returns without showing the chat. A failure in Show
            // is both printed and logged.
            try { AiBridge.Start(); }
            catch (Exception e) { ed.WriteMessage("\nKhông mở được cầu nối Trợ lý AI: " + e.Message); return; }
            try { AiChat.Show(); }
            catch (Exception e) { ed.WriteMessage("\nKhông mở được khung chat: " + e.Message); RibbonUi.Log("AiChat.Show: " + e); }
        }

        /// <summary>Khoanh vùng trên bản vẽ rồi gửi vùng đó sang khung chat.</summary>
        [CommandMethod("AIVUNG")]
        public static void AiVung()
        {
            // The document and editor are read before the licence check.
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            if (!Lic.Status(false).Ok)
            {
                Lic.Deny("AIVUNG");
                return;
            }
            PromptPointResult r1 = ed.GetPoint("\nKhoanh vùng hỏi Trợ lý AI — góc thứ nhất: ");
            if (r1.Status != PromptStatus.OK) return;
            PromptPointResult r2 = ed.GetCorner("\nGóc đối diện: ", r1.Value);
            if (r2.Status != PromptStatus.OK) return;
            // GetPoint and GetCorner return UCS points. Transforming them by the current UCS
            // matrix gives world coordinates.
            var m = ed.CurrentUserCoordinateSystem;
            Autodesk.AutoCAD.Geometry.Point3d p1 = r1.Value.TransformBy(m), p2 = r2.Value.TransformBy(m);
            // Orders the corners as {minX, minY, maxX, maxY}, so picks at (10,50) and (4,20) give
            // {4,20,10,50}.
            double[] w = new double[] { Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y), Math.Max(p1.X, p2.X), Math.Max(p1.Y, p2.Y) };
            // Rejects a window whose width or height is under one drawing unit.
            if (w[2] - w[0] < 1 || w[3] - w[1] < 1) { ed.WriteMessage("\nVùng quá nhỏ."); return; }
            try { AiBridge.Start(); AiChat.Region(w); }
            catch (Exception e) { ed.WriteMessage("\nKhông gửi được vùng sang khung chat: " + e.Message); }
        }

        /// <summary>Bật/tắt cầu nối Trợ lý AI.</summary>
        [CommandMethod("AINOI", CommandFlags.Session)]
        public static void AiNoi()
        {
            Editor ed = AcApp.DocumentManager.MdiActiveDocument.Editor;
            if (!Lic.Status(false).Ok)
            {
                Lic.Deny("AINOI");
                return;
            }
            // The prompt shows the bridge's current state and port. The default keyword is the
            // opposite of that state, so pressing Enter toggles it.
            PromptKeywordOptions o = new PromptKeywordOptions("\nCầu nối Trợ lý AI đang " + (AiBridge.Running ? "BẬT (cổng " + AiBridge.Port + ")" : "TẮT") + " [Bat/Tat] <" + (AiBridge.Running ? "Tat" : "Bat") + ">: ", "Bat Tat");
            o.AllowNone = true;
            PromptResult r = ed.GetKeywords(o);
            if (r.Status != PromptStatus.OK && r.Status != PromptStatus.None) return;
            // An empty reply (PromptStatus.None) takes that default. Cancel and any other status
            // leave the command.
            string kw = r.Status == PromptStatus.None ? (AiBridge.Running ? "Tat" : "Bat") : r.StringResult;
            if (kw == "Tat")
            {
                AiBridge.Stop(true);
                ed.WriteMessage("\nĐã tắt cầu nối Trợ lý AI.");
                return;
            }
            try
            {
                // Start returns the port that is printed to the user.
                int port = AiBridge.Start();
                ed.WriteMessage("\nCầu nối Trợ lý AI: 127.0.0.1:" + port + " (tự bật lại khi mở AutoCAD).");
            }
            catch (Exception e) { ed.WriteMessage("\nKhông mở được cầu nối: " + e.Message); }
        }

        /// <summary>Nhãn agent khi AI vẽ: bật/tắt, xóa, chỉnh độ trễ ms giữa hai lệnh.</summary>
        [CommandMethod("AINHAN", CommandFlags.Session)]
        public static void AiNhan()
        {
            Editor ed = AcApp.DocumentManager.MdiActiveDocument.Editor;
            if (!Lic.Status(false).Ok)
            {
                Lic.Deny("AINHAN");
                return;
            }
            // Shows the delay and the visible-label count only while labels are on.
            string cur = AiLabels.On ? "BẬT (trễ " + AiLabels.DelayMs + " ms, " + AiLabels.Visible + " nhãn đang hiện)" : "TẮT";
            ed.WriteMessage("\nNhãn agent khi AI vẽ (trình diễn) đang " + cur + ". Xoa = xóa các nhãn đang hiện.");
            PromptKeywordOptions o = new PromptKeywordOptions("\nNhãn agent [Bat/Tat/Xoa] <" + (AiLabels.On ? "Tat" : "Bat") + ">: ", "Bat Tat Xoa");
            o.AllowNone = true;
            PromptResult r = ed.GetKeywords(o);
            if (r.Status != PromptStatus.OK && r.Status != PromptStatus.None) return;
            // Enter toggles the labels, as in AINOI. "Xoa" clears the visible labels and leaves
            // the on/off setting unchanged.
            string kw = r.Status == PromptStatus.None ? (AiLabels.On ? "Tat" : "Bat") : r.StringResult;
            if (kw == "Xoa") { AiLabels.Clear(); ed.WriteMessage("\nĐã xóa nhãn agent đang hiện."); return; }
            if (kw == "Tat")
            {
                // Turning off passes -1 as the delay, the same value vnm-ai-nhan uses.
                AiLabels.SetOn(false, -1);
                ed.WriteMessage("\nĐã tắt nhãn agent: lệnh AI chạy như thường, không nhãn, không trễ.");
                return;
            }
            // The prompt accepts 0 to 500, and Enter keeps the current DelayMs as the default
            // value.
            PromptIntegerOptions po = new PromptIntegerOptions("\nĐộ trễ giữa hai lệnh AI, ms (0–500)");
            po.AllowNone = true;
            po.AllowZero = true;
            po.AllowNegative = false;
            po.LowerLimit = 0;
            po.UpperLimit = 500;
            po.DefaultValue = AiLabels.DelayMs;
            po.UseDefaultValue = true;
            PromptIntegerResult pr = ed.GetInteger(po);
            if (pr.Status != PromptStatus.OK && pr.Status != PromptStatus.None) return;
            // Uses the entered value when one is given, otherwise the current delay. The message
            // after this reads DelayMs back after SetOn.
            AiLabels.SetOn(true, pr.Status == PromptStatus.OK ? pr.Value : AiLabels.DelayMs);
            ed.WriteMessage("\nĐã bật nhãn agent: lệnh AI có tên agent hiện nhãn màu tại chỗ vừa vẽ, trễ " + AiLabels.DelayMs + " ms giữa các lệnh (nhãn không lưu, không in, không vào Undo; tự ẩn sau 10 s agent không gửi lệnh)." + (AiBridge.Running ? "" : " Cầu nối AI đang TẮT — gõ AINOI → Bat."));
        }

        [LispFunction("vnm-ai-nhan")]
        public static object AiNhanLisp(ResultBuffer rb)
        {
            if (!Lic.LispOk("vnm-ai-nhan")) return null;
            TypedValue[] a = rb == null ? new TypedValue[0] : rb.AsArray();
            // The op is lowercased, so "ON" and "on" match. It defaults to "state", and unknown
            // ops only report state.
            string op = a.Length > 0 ? Convert.ToString(a[0].Value, System.Globalization.CultureInfo.InvariantCulture).ToLowerInvariant() : "state";
            int dly = -1;
            // The delay stays -1 when it is missing or cannot be converted. It is passed only by
            // "on".
            if (a.Length > 1) try { dly = Convert.ToInt32(a[1].Value, System.Globalization.CultureInfo.InvariantCulture); } catch { }
            if (op == "on") AiLabels.SetOn(true, dly);
            else if (op == "off") AiLabels.SetOn(false, -1);
            else if (op == "clear") AiLabels.Clear();
            // Every op, including "state", returns AiLabels.State().
            return AiLabels.State();
        }
    }
}
