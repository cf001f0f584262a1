/*
 * Exposes AutoCAD LISP functions that load dialog models, show them as WinForms dialogs and pass
 * dialog events back to LISP by calling the LISP function ktui-dcl-event. ktui-dcl-open loads a
 * model, pushes it onto a static stack and returns its tiles as a nested list. ktui-dcl-show pops
 * the most recently opened model, applies initial values and either runs a hidden script or shows
 * the dialog, returning its status. So each open must come before its matching show or close, and
 * nested opens are consumed last-in, first-out. ktui-browse builds groups and records from an
 * association-list spec and returns the chosen index. Parse and Flatten turn incoming arguments
 * and event replies into plain nested lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace TorvoLia
{
    /// <summary>
    /// Cau noi LISP <-> hop thoai C#: nap mo hinh DCL, hien hop thoai,
    /// chuyen su kien cua hop thoai ve ham LISP "ktui-dcl-event".
    /// </summary>
    public class KtUiBridge
    {
        // Cac mo hinh hop thoai da nap, cho ktui-dcl-show.
        static readonly Stack<KtDclModel> pending = new Stack<KtDclModel>();

        static Func<object, float> flu;
        /// <summary>
        /// Only fills KtVi.Dir when it is still null, so the first value taken from ArchRibbon.Dir
        /// stays for every later call.
        /// </summary>
        static void Init() { if (KtVi.Dir == null) KtVi.Dir = ArchRibbon.Dir; }

        // ---- 1. phien ban ---------------------------------------------
        [LispFunction("ktui-version")]
        public object Version(ResultBuffer args) { return "VNM-UI 1.0"; }

        // ---- 2. dang ky/nap hop thoai ---------------------------------
        [LispFunction("ktui-dcl-open")]
        public object Open(ResultBuffer args)
        {
            // When the check fails, null is returned, which LISP reads as nil.
            if (!Lic.LispOk("ktui-dcl-open")) return null;
            try
            {
                Init();
                // Missing arguments fall back to empty strings for the model name and user value.
                var a = Parse(args);
                string name = a.Count > 0 ? Convert.ToString(a[0]) : "";
                string user = a.Count > 1 ? Convert.ToString(a[1]) : "";
                KtDclModel m = KtDclModel.Load(name, user);
                pending.Push(m);
                // tra ve: list cac tile; moi tile = (key kind group value enabled width height).
                var r = new ResultBuffer();
                // Result shape: ((key kind group value enabled w h) ...), with enabled as 1 or 0.
                r.Add(new TypedValue((int)LispDataType.ListBegin));
                foreach (KtTile t in m.Tiles)
                {
                    r.Add(new TypedValue((int)LispDataType.ListBegin));
                    r.Add(new TypedValue((int)LispDataType.Text, t.Key));
                    r.Add(new TypedValue((int)LispDataType.Text, t.Kind));
                    r.Add(new TypedValue((int)LispDataType.Text, t.Group));
                    r.Add(new TypedValue((int)LispDataType.Text, t.Value));
                    r.Add(new TypedValue((int)LispDataType.Int16, (short)(t.Enabled ? 1 : 0)));
                    // Width and height are capped before the cast to short, e.g. W = 40000 is
                    // returned as 32000.
                    r.Add(new TypedValue((int)LispDataType.Int16, (short)Math.Min(32000, t.W)));
                    r.Add(new TypedValue((int)LispDataType.Int16, (short)Math.Min(32000, t.H)));
                    r.Add(new TypedValue((int)LispDataType.ListEnd));
                }
                r.Add(new TypedValue((int)LispDataType.ListEnd));
                return r;
            }
            catch (Exception ex) { RibbonUi.Log("ktui-dcl-open: " + ex); return "ktui-dcl-open: " + ex.Message; }
        }

        // Ghi 1 dong tu LISP vao trace cua hop thoai.
        [LispFunction("vnm-ui-trace")]
        public object UiTrace(ResultBuffer args)
        {
            if (!Lic.LispOk("vnm-ui-trace")) return null;
            var a = Parse(args);
            KtDclForm.Trace("LISP " + (a.Count > 0 ? Convert.ToString(a[0]) : ""));
            return true;
        }

        [LispFunction("ktui-dcl-close")]
        public object Close(ResultBuffer args)
        {
            if (!Lic.LispOk("ktui-dcl-close")) return null;
            // Discards the most recently opened model without showing it; on an empty stack it
            // does nothing and still returns nil.
            if (pending.Count > 0) pending.Pop();
            return null;
        }

        // Hien hop thoai da nap gan nhat; args = gia tri ban dau cho cac tile.
        // Tra ve trang thai ket thuc cua hop thoai.
        [LispFunction("ktui-dcl-show")]
        public object Show(ResultBuffer args)
        {
            if (!Lic.LispOk("ktui-dcl-show")) return null;
            // With no opened model, an error string is returned instead of a status.
            if (pending.Count == 0) return "ktui-dcl-show: chua mo hop thoai";
            // The model is popped before the try block, so it is consumed even if building or
            // showing the form throws.
            KtDclModel m = pending.Pop();
            try
            {
                Init();
                // Flatten makes a single list argument and separate arguments equivalent: (show
                // '(a b)) and (show a b) both give [a, b], and a lone nil gives an empty list.
                List<object> a = Flatten(Parse(args));
                // Event is the callback the form uses to run ktui-dcl-event in LISP and read back
                // its reply.
                using (var f = new KtDclForm(m, Event))
                {
                    f.Apply(a);
                    // VNM_UI_HIDDEN=1: chay kich ban an, khong hien hop thoai.
                    string hide = Environment.GetEnvironmentVariable("VNM_UI_HIDDEN");
                    // The hidden path is taken only when the variable is exactly "1" and
                    // RunScriptHidden returns true; otherwise the dialog is shown normally.
                    if (hide == "1" && f.RunScriptHidden())
                    {
                        KtDclForm.Trace(string.Format("tra ve (an) {0} status={1}", m.Name, f.Status));
                        // The hidden path returns Status as it is, while the visible path raises a
                        // negative status to 0.
                        return f.Status;
                    }
                    KtDclForm.Trace("mo " + m.Name);
                    f.ShowDialog(OwnerWin());
                    KtDclForm.Trace(string.Format("tra ve {0} status={1}", m.Name, f.Status));
                    return Math.Max(0, f.Status);
                }
              }
              catch (Exception ex) { RibbonUi.Log("ktui-dcl-show " + (m == null ? "?" : m.Name) + ": " + ex); return "ktui-dcl-show: " + ex.Message; }
        }

        // Hop thoai duyet ban ghi; tra ve chi so da chon hoac nil khi huy.
        [LispFunction("ktui-browse")]
        public object Browse(ResultBuffer args)
        {
            if (!Lic.LispOk("ktui-browse")) return null;
            try
            {
                Init();
                var a = Parse(args);
                // The spec is either one list argument holding all pairs or the arguments
                // themselves, e.g. (("title" "X") ("records" ...)).
                var spec = a.Count == 1 && a[0] is List<object> ? (List<object>)a[0] : a;
                string title = "", start = "all";
                var groups = new List<KtGrp>();
                var recs = new List<KtRec>();
                foreach (var item in spec)
                {
                    var pair = item as List<object>;
                    // Entries that are not lists of at least two items are skipped; a repeated
                    // title or start key overwrites the earlier one.
                    if (pair == null || pair.Count < 2) continue;
                    string k = Convert.ToString(pair[0]);
                    if (k == "title") { title = Convert.ToString(pair[1]); continue; }
                    if (k == "start") { start = Convert.ToString(pair[1]); continue; }
                    if (k == "groups")
                    {
                        foreach (var x in pair[1] as List<object> ?? new List<object>())
                        {
                            var g = x as List<object>;
                            // Each group needs key, title and count; shorter entries are dropped.
                            if (g != null && g.Count >= 3) groups.Add(new KtGrp { Key = S(g[0]), Title = S(g[1]), Count = I(g[2]) });
                        }
                        continue;
                    }
                    if (k != "records") continue;
                    foreach (var x in pair[1] as List<object> ?? new List<object>())
                    {
                        var r = x as List<object>;
                        // Records need at least ten fields, indexes 0 to 9; the optional eleventh
                        // holds the drawing numbers.
                        if (r == null || r.Count < 10) continue;
                        var rec = new KtRec
                        {
                            Index = I(r[0]), Group = S(r[1]), View = I(r[2]), Leaves = I(r[3]),
                            Title = S(r[4]), State = S(r[5]), Size = S(r[6]), Block = S(r[7]),
                            Search = S(r[8]), GroupTitle = S(r[9])
                        };
                        // [10] = chuoi so phang cho hinh ve cua ban ghi.
                        if (r.Count > 10 && r[10] is List<object>)
                            rec.Segs = ((List<object>)r[10]).Select(x =>
                                (float)Convert.ToDouble(x, CultureInfo.InvariantCulture)).ToArray();
                        recs.Add(rec);
                    }
                }
                using (var f = new KtBrowseForm(title, start, groups, recs))
                {
                    f.ShowDialog(OwnerWin());
                    // A negative Result means the dialog was cancelled and becomes nil; otherwise
                    // the index goes back as an integer.
                    return f.Result < 0 ? (object)null : f.Result;   // nil = cancel
                }
            }
            catch (Exception ex) { RibbonUi.Log("ktui-browse: " + ex); return "ktui-browse: " + ex.Message; }
        }

        internal static System.Windows.Forms.IWin32Window OwnerWin()
        {
            try
            {
                // Uses the AutoCAD main window as the dialog owner; a zero handle or any exception
                // gives null, and the dialog then opens with no explicit owner.
                IntPtr h = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
                return h == IntPtr.Zero ? null : new Owner(h);
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds the call (ktui-dcl-event key value reason values) for Application.Invoke, where
        /// the first text item names the LISP function.
        /// </summary>
        static List<object> Event(string key, string value, int reason, List<string> flat)
        {
            var rb = new ResultBuffer(new TypedValue((int)LispDataType.Text, "ktui-dcl-event"));
            rb.Add(new TypedValue((int)LispDataType.Text, key ?? ""));
            rb.Add(new TypedValue((int)LispDataType.Text, value ?? ""));
            rb.Add(new TypedValue((int)LispDataType.Int16, (short)reason));
            // An empty value list is sent as nil rather than as an empty list.
            if (flat.Count == 0) rb.Add(new TypedValue((int)LispDataType.Nil));
            else
            {
                rb.Add(new TypedValue((int)LispDataType.ListBegin));
                foreach (string s in flat) rb.Add(new TypedValue((int)LispDataType.Text, s ?? ""));
                rb.Add(new TypedValue((int)LispDataType.ListEnd));
            }
            ResultBuffer r = Autodesk.AutoCAD.ApplicationServices.Core.Application.Invoke(rb);
            // The LISP return value is parsed and unwrapped the same way as show arguments before
            // the form receives it.
            return Flatten(Parse(r));
        }


        // ---- doc gia tri LISP ----
        static List<object> Parse(ResultBuffer rb)
        {
            // Items go into the list on top of the stack; ListBegin opens a nested list and
            // ListEnd closes it. Example: (1 (2 3)) gives root = [[1, [2, 3]]].
            var root = new List<object>();
            var st = new Stack<List<object>>();
            st.Push(root);
            if (rb == null) return root;
            foreach (TypedValue tv in rb)
            {
                switch ((LispDataType)tv.TypeCode)
                {
                    case LispDataType.ListBegin:
                        var l = new List<object>();
                        st.Peek().Add(l);
                        st.Push(l);
                        break;
                    case LispDataType.ListEnd:
                    // A dotted-pair marker also closes the current list, so the pair's last item
                    // stays inside the same nested list.
                    case LispDataType.DottedPair:
                        // The root list is never popped, so an extra ListEnd cannot empty the
                        // stack.
                        if (st.Count > 1) st.Pop();
                        break;
                    case LispDataType.Nil: st.Peek().Add(null); break;
                    // T becomes the string "T", and points become their ToString text.
                    case LispDataType.T_atom: st.Peek().Add("T"); break;
                    case LispDataType.Point2d:
                    case LispDataType.Point3d:
                        st.Peek().Add(((object)tv.Value).ToString()); break;
                    default: st.Peek().Add(tv.Value); break;
                }
            }
            return root;
        }
        // Bo cac lop list boc ngoai chi co 1 phan tu; (nil) -> list rong.
        static List<object> Flatten(List<object> a)
        {
            while (a.Count == 1 && a[0] is List<object>) a = (List<object>)a[0];
            if (a.Count == 1 && a[0] == null) return new List<object>();
            return a;
        }

        /// <summary>
        /// Null becomes an empty string; other values are formatted with the invariant culture.
        /// </summary>
        static string S(object o) { return o == null ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Converts through double so "3" and 3.0 are both accepted; Convert.ToInt32 rounds half to
        /// even (2.5 gives 2), and anything that cannot be converted gives 0.
        /// </summary>
        static int I(object o) { try { return Convert.ToInt32(Convert.ToDouble(o, CultureInfo.InvariantCulture)); } catch { return 0; } }

        /// <summary>
        /// Wraps a raw window handle so it can be passed to ShowDialog as the owner.
        /// </summary>
        class Owner : IWin32Window
        {
            public IntPtr Handle { get; private set; }
            public Owner(IntPtr h) { Handle = h; }
        }
    }
}
