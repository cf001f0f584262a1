/*
 * Registers a Lisp function that waits until AutoCAD is idle with no command running, types the
 * given command line into the active document, then runs a fixed chain of UI steps on a 2.5-second
 * Windows Forms timer. The steps log FurnLive state, lock the first row whose key starts with
 * "GIUONG", send "Tiep" twice, optionally write a snapshot, send "Chon" and finally issue QUIT
 * answered with N. The first argument is the command expression and the second the snapshot path,
 * where empty skips the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace TorvoLia
{
    /// <summary>Kiem thu TU DONG UI (khong can nguoi bam): go 1 lenh qua SendStringToExecute,
    /// roi theo timer tu tich vi tri, bam «Tiếp»/«Chọn», chup anh qua SnapLive va ghi trang thai
    /// tung buoc vao log; xong thi thoat AutoCAD.
    /// `vnm-furn-uitest "(lenh)" "anh.png"` = go lenh roi tu chay cac buoc, snap = file PNG.</summary>
    public class FurnUiTest
    {
        [LispFunction("vnm-furn-uitest")]
        public object Run(ResultBuffer args)
        {
            // When Lic.LispOk returns false, the function returns null and nothing is scheduled.
            if (!Lic.LispOk("vnm-furn-uitest")) return null;
            var a = args?.AsArray() ?? new TypedValue[0];
            string expr = a.Length > 0 ? Convert.ToString(a[0].Value) : "";
            string snap = a.Length > 1 ? Convert.ToString(a[1].Value) : "";
            // Declared as null first so the lambda below can refer to itself and unsubscribe.
            EventHandler idle = null; // tu go khoi Idle khi da chay
            idle = (s2, e2) =>
            {
                // A nonzero CMDACTIVE means a command is still running, so the handler waits for a
                // later Idle; if the variable cannot be read it also waits.
                try { if (Convert.ToInt32(Application.GetSystemVariable("CMDACTIVE")) != 0) return; }
                catch { return; }
                // Unsubscribing before any work makes the test start once, even though Idle keeps
                // firing.
                Application.Idle -= idle;
                var doc = Application.DocumentManager.MdiActiveDocument;
                RibbonUi.Log("uitest: go " + expr);
                doc.SendStringToExecute(expr + "\n", true, false, false);
                // Builds a one-line summary of FurnLive state for every log entry, with "-" when
                // there is no current item.
                Func<string> st = () => "active=" + FurnLive.Active + " ui=" + FurnLive.Ui + " info=" + FurnLive.Info +
                    " | " + (FurnLive.Current != null ? FurnLive.PosSig(FurnLive.Current) : "-");
                var steps = new List<Action>();
                steps.Add(() => RibbonUi.Log("uitest: dau " + st()));
                steps.Add(() => { 
                    var rg = FurnLive.Rows.FirstOrDefault(x => x.Key.StartsWith("GIUONG", StringComparison.Ordinal));
                    RibbonUi.Log("uitest: tich vi tri " + (rg != null ? rg.Id : "?"));
                    if (rg != null) FurnLive.SetLock(rg.Id, true, true);
                });
                steps.Add(() =>
                {
                    RibbonUi.Log("uitest: sau tich " + st());
                    FurnLive.Send("Tiep");
                });
                steps.Add(() =>
                {
                    RibbonUi.Log("uitest: tiep 1 " + st());
                    FurnLive.Send("Tiep");
                });
                steps.Add(() =>
                {
                    RibbonUi.Log("uitest: tiep 2 " + st());
                    if (snap != "") FurnView.SnapLive(snap);
                });
                steps.Add(() => FurnLive.Send("Chon"));
                steps.Add(() =>
                {
                    RibbonUi.Log("uitest: sau dat " + st());
                    Application.DocumentManager.MdiActiveDocument.SendStringToExecute("_.QUIT _N\n", true, false, false);
                });
                int i = 0;
                // Each tick runs one step, so the seven steps fire 2.5 s apart and QUIT is sent at
                // 17.5 s; the tick at 20 s finds i equal to 7 and disposes the timer.
                var t = new System.Windows.Forms.Timer { Interval = 2500 };
                t.Tick += (s3, e3) =>
                {
                    if (i >= steps.Count) { t.Stop(); t.Dispose(); return; }
                    // i is incremented before the call, so the logged number is the 1-based step
                    // that failed; the exception is logged and the remaining steps still run.
                    try { steps[i++](); } catch (Exception ex) { RibbonUi.Log("uitest buoc " + i + ": " + ex.Message); }
                };
                t.Start();
            };
            Application.Idle += idle;
            // Returns at once, before any step runs; everything else happens later from Idle and
            // the timer.
            return true;
        }
    }
}
