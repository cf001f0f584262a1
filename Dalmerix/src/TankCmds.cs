/*
 * Draws an underground tank detail from a Lisp call and returns its annotation data to Lisp as
 * nested lists. LispBe takes the tank parameters from a spec string, from an edit dialog preset by
 * such a string, or from a dialog followed by a picked point. It builds the views with TankGen,
 * emits their entities, and, when the checked parameters ask for steel, has TankSteel create or
 * update a project item of type "be" and draw or refresh its reinforcement detail. Dimensions,
 * hatches, level marks and notes come back in the same shifted coordinates as the drawn entities.
 * Tcvn turns concrete and steel grade strings and project settings into anchorage and lap lengths,
 * minimum cover and note lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace TorvoLia
{
    // Vẽ nhanh chi tiết bể ngầm (hố ga) — bản vẽ chi tiết thi công.
    // vnm-be: hỏi loại bể + thông số + điểm đặt, vẽ các hình chiếu/mặt cắt/hình trích
    //   + trả dim, hatch, cao độ, ghi chú cho lisp + ghi Cấu kiện Bể ngầm (thép).
    //   Gắn với cấu kiện: CTBE vẽ lại, QLBE sửa.
    public class TankCmds
    {
        // cửa sổ AutoCAD cho dialog (tránh nhảy ra sau AutoCAD)
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static System.Windows.Forms.IWin32Window AcadWin()
        {
            // Wraps the AutoCAD main window handle as a dialog owner. A zero handle yields null,
            // and both call sites then show the dialog with no owner.
            System.IntPtr h = Application.MainWindow.Handle;
            // Callers also wrap this call in try/catch, so any failure here also falls back to a
            // dialog with no owner.
            return h == System.IntPtr.Zero ? null : new Win { Handle = h };
        }
        /// <summary>
        /// Minimal IWin32Window that only carries a handle, so it can be passed to ShowDialog.
        /// </summary>
        private sealed class Win : System.Windows.Forms.IWin32Window
        {
            public System.IntPtr Handle { get; set; }
        }

        /// <summary>
        /// Lisp entry. The first argument is the scale s. Three forms follow: ("EDIT" spec) returns
        /// an edited spec string and draws nothing; (spec coords...) draws without any dialog or
        /// prompt; anything else opens the dialog and asks for a point.
        /// </summary>
        [LispFunction("vnm-be")]
        public object LispBe(ResultBuffer args)
        {
            // Returns nil to Lisp, before touching the document, when the license check fails.
            if (!Lic.LispOk("vnm-be")) { return null; }
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            try
            {
                // A call with no arguments gives an empty array, so every index below is guarded
                // by a length check.
                var tv = args == null ? new TypedValue[0] : args.AsArray();
                // Scale defaults to 100. Zero or negative values are also reset to 100, because s
                // multiplies gaps such as the 20*s offset of the steel detail.
                double s = 100;
                if (tv.Length > 0 && (tv[0].Value is double || tv[0].Value is int || tv[0].Value is short))
                { s = Convert.ToDouble(tv[0].Value, CultureInfo.InvariantCulture); }
                if (s <= 0) { s = 100; }

                // Edit mode only needs the dialog result. It returns p.Spec() of the edited
                // parameters as a plain string instead of the usual list.
                if (tv.Length > 2 && tv[1].Value is string && (string)tv[1].Value == "EDIT"
                    && tv[2].Value is string)
                {
                    // QLBE sửa cấu kiện: hộp thoại tiền điền thông số loại bể đó
                    TankP pe = Parse((string)tv[2].Value);
                    // The dialog opens on the parsed kind, and Preset then fills it with the
                    // parsed values.
                    using (TankForm fe = new TankForm(s, pe.Kind))
                    {
                        fe.Preset(pe);
                        System.Windows.Forms.IWin32Window w = null; try { w = AcadWin(); } catch { }
                        // Any result other than OK, for example Cancel, returns nil.
                        if ((w != null ? fe.ShowDialog(w) : fe.ShowDialog())
                            != System.Windows.Forms.DialogResult.OK) { return null; }
                        return fe.P.Spec();
                    }
                }

                TankP p;
                Point3d at;
                // Spec-driven mode. Later arguments are flattened into one coordinate list: a
                // point adds X and Y, a number adds itself. For example (… 10.0 20.0) or (… (10 20
                // 0)) both place the detail at (10,20).
                if (tv.Length > 1 && tv[1].Value is string)
                {
                    p = Parse((string)tv[1].Value);
                    var pts = new List<double>();
                    for (int i = 2; i < tv.Length; i++)
                    {
                        if (tv[i].Value is Point3d)
                        { var q = (Point3d)tv[i].Value; pts.Add(q.X); pts.Add(q.Y); }
                        else if (tv[i].Value is Point2d)
                        { var q = (Point2d)tv[i].Value; pts.Add(q.X); pts.Add(q.Y); }
                        else if (tv[i].Value is double || tv[i].Value is int || tv[i].Value is short)
                        { pts.Add(Convert.ToDouble(tv[i].Value, CultureInfo.InvariantCulture)); }
                    }
                    // With fewer than two values the detail goes to the world origin.
                    at = pts.Count >= 2 ? new Point3d(pts[0], pts[1], 0) : Point3d.Origin;
                }
                else
                {
                    // Initial dialog kind: a numeric second argument wins, otherwise the last kind
                    // remembered under "be_kind", otherwise 0.
                    int kind0 = 0;
                    if (tv.Length > 1 && (tv[1].Value is int || tv[1].Value is short || tv[1].Value is double))
                    { kind0 = Convert.ToInt32(tv[1].Value, CultureInfo.InvariantCulture); }
                    else
                    {
                        string rk = UiMem.Get("be_kind");
                        int rki;
                        if (rk != null && int.TryParse(rk, out rki)) { kind0 = rki; }
                    }

                    TankP pp;
                    using (TankForm f = new TankForm(s, kind0))
                    {
                        System.Windows.Forms.IWin32Window w = null; try { w = AcadWin(); } catch { }
                        if ((w != null ? f.ShowDialog(w) : f.ShowDialog())
                            != System.Windows.Forms.DialogResult.OK) { return null; }
                        pp = f.P;
                    }
                    p = pp;

                    // The picked point becomes the lower-left corner of the whole generated box.
                    PromptPointOptions ppo = new PromptPointOptions(
                        "\nĐiểm đặt chi tiết bể (góc trái dưới): ");
                    PromptPointResult ppr = ed.GetPoint(ppo);
                    if (ppr.Status != PromptStatus.OK) { return null; }
                    // GetPoint returns UCS coordinates. Converting them to WCS keeps the detail at
                    // the picked spot when a UCS is active.
                    at = ppr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                }

                DimFit.Shx = DimStd.KtShx(db);

                // Shift that moves the generated box's lower-left corner (Box[0], Box[1]) onto at.
                // For example, with Box[0] = -500 and at.X = 1000, bx = 1500.
                TankOut gen = TankGen.Build(p, s);
                double bx = at.X - gen.Box[0], by = at.Y - gen.Box[1];
                var ents = new List<E>();
                foreach (var v in gen.Views)
                { ents.AddRange(TankGen.Placed(v, gen, bx, by)); }
                // Entities are already in final coordinates, so the base point passed here is the
                // origin.
                StairCmds.Emit(db, ents, s, Point3d.Origin, 0);

                // Checked parameters drive the message and the steel detail. The SPEC entry
                // further down still uses p.Spec(), the parameters as entered.
                TankP cp = p.Checked(new List<string>());
                string steelMsg = "";
                if (cp.Steel)
                {
                    // The steel detail's corner is placed 20*s to the right of the tank box, level
                    // with its top edge.
                    Point3d stAt = new Point3d(
                        at.X + (gen.Box[2] - gen.Box[0]) + 20 * s,
                        at.Y + (gen.Box[3] - gen.Box[1]), 0);
                    try
                    {
                        // Only the interactive form (no spec string) lets TankSteel ask for a
                        // corner. Spec-driven calls use stAt directly.
                        steelMsg = " " + TankSteel.Make(db, ed, cp, gen, stAt,
                            !(tv.Length > 1 && tv[1].Value is string));
                    }
                    catch (System.Exception ex)
                    {
                        RibbonUi.Log("vnm-be thép: " + ex);
                        steelMsg = " Không vẽ được chi tiết thép: " + ex.Message;
                    }
                }

                // Result list layout, using Lisp type codes (5016/5017 list start/end, 5005 text,
                // 5001 real, 5003 short): the message, a real from gen.K, one sublist for each
                // dim, hatch, level and note, then the SPEC entry.
                var rb = new ResultBuffer(
                    new TypedValue(5016),
                    new TypedValue(5005, "Đã vẽ chi tiết " + TankP.Kinds[cp.Kind].ToLower(CultureInfo.CurrentCulture) + ". "
                        + string.Join("; ", gen.Info)
                        + (gen.Warn.Count > 0 ? " — Lưu ý: " + string.Join(" ", gen.Warn) : "") + steelMsg),
                    new TypedValue(5001, gen.K));
                // Writes one point as a two-real sublist (x y).
                Action<double[]> emit = q =>
                { rb.Add(new TypedValue(5016)); rb.Add(new TypedValue(5001, q[0])); rb.Add(new TypedValue(5001, q[1])); rb.Add(new TypedValue(5017)); };
                // Converts a view-local point to drawing coordinates with the same Place call and
                // bx/by shift used for the entities, so the annotations line up with the lines.
                Func<TankView, double[], double[]> mapX = (v, q) =>
                { double[] c = TankGen.Place(v, gen, q); return new double[] { c[0] + bx, c[1] + by }; };
                foreach (var v in gen.Views)
                {
                    foreach (var d in v.Dims)
                    {
                        // Dim entry: (A B L angle text [T]). T is added only when present, so Lisp
                        // must accept both 5 and 6 items.
                        double[] a = mapX(v, d.A), b = mapX(v, d.B);
                        rb.Add(new TypedValue(5016));
                        emit(a); emit(b); emit(mapX(v, d.L));
                        // The angle is 0 when A and B share a Y value (horizontal dimension);
                        // otherwise it is π/2.
                        rb.Add(new TypedValue(5001, Math.Abs(a[1] - b[1]) < 1e-6 ? 0 : Math.PI / 2));
                        rb.Add(new TypedValue(5005, d.Txt ?? ""));
                        if (d.T != null) { emit(mapX(v, d.T)); }
                        rb.Add(new TypedValue(5017));
                    }
                    foreach (var kv in v.Hat)
                    {
                        rb.Add(new TypedValue(5016));
                        rb.Add(new TypedValue(5005, "H"));
                        // A hatch key that is an int is sent as a short; any other key is sent as
                        // its text. Each boundary path becomes its own list of points.
                        if (kv.Item1 is int) { rb.Add(new TypedValue(5003, (short)(int)kv.Item1)); }
                        else { rb.Add(new TypedValue(5005, kv.Item1.ToString())); }
                        foreach (var path in kv.Item2)
                        {
                            rb.Add(new TypedValue(5016));
                            foreach (var q in path) { emit(mapX(v, q)); }
                            rb.Add(new TypedValue(5017));
                        }
                        rb.Add(new TypedValue(5017));
                    }
                    foreach (var lb in v.Lv)
                    {
                        // Level entry: ("L" x y text flag). The bool Item4 is sent as short 1 or
                        // 0.
                        double[] bc = mapX(v, new[] { lb.Item1, lb.Item2 });
                        rb.Add(new TypedValue(5016));
                        rb.Add(new TypedValue(5005, "L"));
                        rb.Add(new TypedValue(5001, bc[0])); rb.Add(new TypedValue(5001, bc[1]));
                        rb.Add(new TypedValue(5005, lb.Item3));
                        rb.Add(new TypedValue(5003, (short)(lb.Item4 ? 1 : 0)));
                        rb.Add(new TypedValue(5017));
                    }
                    foreach (var tq in v.Notes)
                    {
                        // Note entry: ("N" (x y) tipX tipY line…). The tip is sent as two bare
                        // reals, not as a sublist, and each text line follows as its own string.
                        double[] tip = mapX(v, tq.Item2);
                        rb.Add(new TypedValue(5016));
                        rb.Add(new TypedValue(5005, "N"));
                        emit(mapX(v, tq.Item1));
                        rb.Add(new TypedValue(5001, tip[0])); rb.Add(new TypedValue(5001, tip[1]));
                        foreach (string ln in tq.Item3) { rb.Add(new TypedValue(5005, ln)); }
                        rb.Add(new TypedValue(5017));
                    }
                }
                // The SPEC entry lets the caller store the entered parameters and the insertion
                // point, for the re-draw and edit calls that pass a spec string back.
                rb.Add(new TypedValue(5016));
                rb.Add(new TypedValue(5005, "SPEC"));
                rb.Add(new TypedValue(5005, p.Spec()));
                rb.Add(new TypedValue(5001, at.X)); rb.Add(new TypedValue(5001, at.Y));
                rb.Add(new TypedValue(5017));
                rb.Add(new TypedValue(5017));
                return rb;
            }
            catch (System.Exception ex)
            {
                RibbonUi.Log("vnm-be: " + ex);
                ed.WriteMessage("\nLỗi vẽ chi tiết bể: " + ex.Message);
                return null;
            }
        }

        // SPEC: chuỗi key=value cách nhau bởi ';'
        private static TankP Parse(string spec)
        {
            // The first pass finds Kind, so the defaults come from the right tank type before any
            // other key is applied. A later "Kind=" overrides an earlier one, and an unparsable
            // value leaves 0.
            int kind = 0;
            foreach (string part in spec.Split(';'))
            { if (part.Trim().StartsWith("Kind=")) { int.TryParse(part.Trim().Substring(5), out kind); } }
            TankP p = TankP.Defaults(kind);
            // The second pass sets public TankP fields by exact, case-sensitive name. Keys with no
            // field, parts without '=' or starting with '=', and values that fail to parse are
            // skipped, so those fields keep their defaults.
            foreach (string part in spec.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) { continue; }
                System.Reflection.FieldInfo fi = typeof(TankP).GetField(part.Substring(0, eq).Trim());
                if (fi == null) { continue; }
                string v = part.Substring(eq + 1).Trim();
                try
                {
                    // Int fields accept decimals and round them, so "tw=2.6" gives 3. A bool is
                    // true for "1" or "true" in any case; anything else is false.
                    if (fi.FieldType == typeof(int)) { fi.SetValue(p, (int)System.Math.Round(double.Parse(v, CultureInfo.InvariantCulture))); }
                    else if (fi.FieldType == typeof(double)) { fi.SetValue(p, double.Parse(v, CultureInfo.InvariantCulture)); }
                    else if (fi.FieldType == typeof(bool)) { fi.SetValue(p, v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase)); }
                    else if (fi.FieldType == typeof(string)) { fi.SetValue(p, v); }
                }
                catch { }
            }
            return p;
        }
    }

    /// <summary>
    /// Creates or updates the "be" project item from the tank parameters, then either refreshes its
    /// existing steel drawings or draws a new detail.
    /// </summary>
    public static class TankSteel
    {
        // Chi tiết thép bể: ghi cấu kiện Type=be rồi vẽ; trả chuỗi thông báo
        public static string Make(Database db, Editor ed, TankP p, TankOut o,
                                  Point3d at, bool ask)
        {
            // All project work runs inside the BodyMode(true) scope, so calls that read the
            // context (such as the Tcvn helpers) see body mode until the scope is disposed.
            using (Ctx.BodyMode(true))
            {
                Project prj = Cmds.Open(db);
                // The project state and settings are captured before the item is changed, so that
                // Changed can later tell which drawn details need refreshing.
                var prev = Cmds.Snapshot(prj);
                string snap = Cmds.SnapSettings(prj);
                string key = "be_kc" + p.Kind;
                string last = UiMem.Get(key);
                string pre = p.Kind == 0 ? "BP" : "BN";
                // Reuses the item last remembered for this tank kind, if an item of type "be" with
                // that name (case-insensitive) still exists; otherwise a new one is made.
                Mong m = string.IsNullOrEmpty(last) ? null
                    : prj.Items.FirstOrDefault(i => i.Type == "be"
                        && string.Equals(i.Name, last, StringComparison.OrdinalIgnoreCase));
                bool created = m == null;
                if (created)
                {
                    // A new name takes the first free number after the prefix: with BP1 and BP2
                    // present, kind 0 gets BP3.
                    int n = 1;
                    while (prj.Find(pre + n) != null) { n++; }
                    m = Project.NewItem("be", pre + n);
                    prj.Items.Add(m);
                }
                var P = m.P;
                // Compartment count: 1 for the side-by-side layout, otherwise one less than the
                // number of Ls lengths, clamped to 0..2. For example, 3 lengths give 2, and 1 or 0
                // lengths give 0.
                int nv = o.Side ? 1 : Math.Max(0, Math.Min(2, o.Ls.Count - 1));
                P["kieu"] = p.WallMat == 1 ? 0 : 1;
                P["L"] = Math.Round(o.Li);
                P["B"] = Math.Round(o.B);
                P["H"] = Math.Round(o.Hi);
                // Zc is divided by 1000, so 1500 is stored as 1.5.
                P["cotNap"] = p.Zc / 1000.0;
                P["tw"] = p.Tw; P["tb"] = p.Tb; P["tc"] = p.Tc; P["ext"] = p.Ext;
                P["tl"] = p.Tl; P["tv"] = p.Tp; P["mh"] = p.Mh;
                P["nv"] = nv;
                // L1 and L2 are written only when nv covers them.
                if (nv >= 1) { P["L1"] = Math.Round(o.Ls[0]); }
                if (nv >= 2) { P["L2"] = Math.Round(o.Ls[1]); }
                prj.Sel = m.Id;
                // The item is saved and its name remembered before drawing, so a later call with
                // the same kind updates this item.
                Storage.Save(db, prj);
                UiMem.Set(key, m.Name);
                string msg = (created ? "Đã tạo" : "Đã cập nhật") + " cấu kiện " + m.Name + " (Bể ngầm)"
                    + (o.Side ? " — bố trí song song: vách dọc giữa ngăn lắng / ngăn lọc chưa có trong chi tiết thép" : "");
                int refreshed = 0;
                // A refresh failure is logged and counted as zero refreshed, so control falls
                // through to drawing a new detail.
                try { refreshed = Cmds.RefreshDrawn(db, prj, Cmds.Changed(prj, prev, snap), null, true); }
                catch (System.Exception ex) { RibbonUi.Log("TankSteel refresh: " + ex); }
                // When existing steel drawings were redrawn, no new copy is added.
                if (refreshed > 0)
                { return msg + "; đã vẽ lại chi tiết thép đang có trên bản vẽ."; }
                if (ask)
                {
                    var pro = new PromptPointOptions(
                        "\nGóc trên trái chi tiết thép bể " + m.Name + " <Enter: cạnh chi tiết bể>: ");
                    // Enter (status None) keeps the default corner beside the tank. Any other
                    // non-OK status, such as Esc, returns without drawing and names the CTBE
                    // command in the message.
                    pro.AllowNone = true;
                    PromptPointResult pr = ed.GetPoint(pro);
                    if (pr.Status == PromptStatus.OK)
                    { at = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem); }
                    else if (pr.Status != PromptStatus.None)
                    { return msg + " (chưa vẽ thép: CTBE " + m.Name + ")."; }
                }
                Cmds.DrawDetail(db, prj, m, at);
                // Warnings are read after the detail is drawn and are appended to the message only
                // when there are any.
                List<string> wn = BodyCalc.Warnings(m);
                return msg + "; đã vẽ chi tiết thép (sửa thép: QLBE, vẽ lại: CTBE)."
                    + (wn.Count > 0 ? " Lưu ý thép: " + string.Join("; ", wn) + "." : "");
            }
        }
    }

    // TCVN 5574:2018 — neo, nối cốt thép
    public static class Tcvn
    {
        /// <summary>
        /// Lap modes passed to Lap. The Lap* set below holds the same values 0..2 and is compared
        /// with the project's "noiCot" setting.
        /// </summary>
        public const int NoiSoLe = 0;
        public const int Noi100 = 1;
        public const int NoiNen = 2;
        public const int LapKeo = 0;
        public const int LapKeo100 = 1;
        public const int LapNen = 2;

        private static readonly System.Globalization.CultureInfo IC
            = System.Globalization.CultureInfo.InvariantCulture;
        // Rbt (MPa) theo cấp độ bền B — nội suy tuyến tính
        private static readonly double[,] RbtTab = { {7.5, 0.48}, {10, 0.56}, {12.5, 0.66},
            {15, 0.75}, {20, 0.90}, {25, 1.05}, {30, 1.15}, {35, 1.30}, {40, 1.40},
            {45, 1.50}, {50, 1.60}, {55, 1.70}, {60, 1.80} };
        /// <summary>
        /// Maps an older grade mark to a class B. A mark not listed here makes ClassB fall back to
        /// 20.
        /// </summary>
        private static readonly Dictionary<int, double> MacToB = new Dictionary<int, double> {
            {100,7.5},{150,10},{200,15},{250,20},{300,22.5},{350,25},{400,30},{450,35},{500,40},{600,45}};

        // Nhập tay: kLap (số lần d) > 0
        public static bool Manual { get { return Ctx.G("kLap") > 0.0; } }

        // cách nối thép cột: 0 so le, 1 nối 100 %, 2 nối tại chân cột
        public static int ColMode { get {
            double x;
            // A missing "noiCot" value gives mode 0 (staggered).
            return Ctx.Prj.N.TryGetValue("noiCot", out x) ? (int)x : LapKeo; } }

        // cấp độ bền B từ tên bê tông: "... B25" hoặc mác "... M350"; mặc định B20
        public static double ClassB(string bt)
        {
            // A "B<number>" token is tried first and accepts a decimal comma, so "B22,5" gives
            // 22.5. Only then is a three-digit "M" mark looked up; "M350" gives 25.
            Match m = Regex.Match(bt ?? "", @"\bB\s*(\d+(?:[.,]\d+)?)", RegexOptions.IgnoreCase);
            double b;
            if (m.Success) return double.Parse(m.Groups[1].Value.Replace(',', '.'), IC);
            m = Regex.Match(bt ?? "", @"\bM\s*(\d{3})", RegexOptions.IgnoreCase);
            if (m.Success && MacToB.TryGetValue(int.Parse(m.Groups[1].Value), out b)) return b;
            return 20.0;
        }
        public static double Rbt(string bt)
        {
            // Clamps to the table ends and interpolates linearly in between. For example, B22.5
            // gives 0.90 + (2.5/5)*0.15 = 0.975.
            double b = ClassB(bt); int n = RbtTab.GetLength(0);
            if (b <= RbtTab[0, 0]) return RbtTab[0, 1];
            for (int i = 1; i < n; i++)
                if (b <= RbtTab[i, 0])
                    return RbtTab[i - 1, 1] + (b - RbtTab[i - 1, 0]) / (RbtTab[i, 0] - RbtTab[i - 1, 0]) * (RbtTab[i, 1] - RbtTab[i - 1, 1]);
            return RbtTab[n - 1, 1];
        }
        // thép: (cường độ tính toán Rs MPa, hệ số thanh có gờ η1)
        public static void Steel(string s, out double rs, out double eta1)
        {
            // Defaults are Rs 350 and η1 2.5, kept for any name that matches no pattern below.
            s = (s ?? "").ToUpperInvariant();
            rs = 350; eta1 = 2.5;
            Match m = Regex.Match(s, @"CB\s*(\d{3})\s*-?\s*([TV])?");
            if (m.Success)
            {
                int gr = int.Parse(m.Groups[1].Value);
                // For "CB400-V": grade 400 gives Rs 350, and with no "T" suffix η1 = 2.5.
                // "CB240-T" gives Rs 210 and η1 1.5.
                rs = gr <= 240 ? 210 : gr <= 300 ? 260 : gr <= 400 ? 350 : 435;
                eta1 = m.Groups[2].Value == "T" ? 1.5 : 2.5;
                return;
            }
            // Because \b is needed after I, "A-II" does not match this pattern and goes on to the
            // next check. That check only changes Rs to 280 and keeps η1 = 2.5.
            if (Regex.IsMatch(s, @"\bA-?I\b|\bCI\b")) { rs = 225; eta1 = 1.5; return; }
            if (Regex.IsMatch(s, @"\bA-?II\b|\bCII\b")) { rs = 280; }
        }
        public static bool Plain(double d)
        {
            // A bar counts as plain when its steel's η1 is below 2, that is 1.5.
            double rs, e; Steel(SteelOf(d), out rs, out e); return e < 2.0;
        }

        // bê tông: móng / dầm / thân
        public static string Concrete()
        {
            // Outside body mode the grade comes from the beam or foundation setting. Inside body
            // mode (as set by TankSteel) it comes from "btThan".
            if (!Ctx.Body) return Ctx.GS(Ctx.Beam ? "btDam" : "btMong");
            return Ctx.GS("btThan");
        }
        /// <summary>
        /// Bars up to 10 mm use the "thep1" steel setting; larger bars use "thep2".
        /// </summary>
        public static string SteelOf(double d) { return Ctx.GS(d <= 10 ? "thep1" : "thep2"); }

        /// <summary>
        /// Rounds up to the next 10 mm. The 1e-9 keeps an exact 630 from turning into 640 through
        /// floating-point noise.
        /// </summary>
        private static double Up10(double v) { return Math.Ceiling(v / 10.0 - 1e-9) * 10.0; }

        public static double L0(double d, string bt = null)
        {
            double rs, eta1;
            Steel(SteelOf(d), out rs, out eta1);
            double eta2 = d <= 32 ? 1.0 : 0.9;
            double rbt = Rbt(bt ?? Concrete());
            // Basic length Rs·d/(4·η1·η2·Rbt). For d16, CB400-V and B20 this is
            // 350·16/(4·2.5·1·0.9) ≈ 622 mm.
            return rs * d / (4.0 * eta1 * eta2 * rbt);
        }

        // chiều dài neo: chịu kéo hoặc chịu nén (0,75 L0)
        public static double Anchor(double d, bool tension = true, string bt = null)
        {
            // A manual kLap overrides the formula; for example kLap 40 with d16 gives 640.
            if (Manual) return Up10(Ctx.G("kLap") * d);
            double l0 = L0(d, bt);
            // Anchorage is the largest of the tension or compression share of L0, 0.3·L0, 15d and
            // 200 mm. With the d16 case: max(622, 187, 240, 200) gives 630 after rounding.
            return Up10(Math.Max(Math.Max((tension ? 1.0 : 0.75) * l0, 0.30 * l0),
                                 Math.Max(15 * d, 200)));
        }
        // nối chồng thép: 0 nối so le, 1 nối 100 % tại một tiết diện, 2 nối tại chân cột (nén)
        public static double Lap(double d, int mode = NoiSoLe, string bt = null)
        {
            if (Manual) return Up10(Ctx.G("kLap") * d);
            double l0 = L0(d, bt);
            // The factor is 0.9 for the compression mode, 2.0 for 100 % at one section and 1.2 for
            // staggered laps. The d16 case gives 1.2·622 ≈ 747, rounded to 750.
            double a = mode == NoiNen ? 0.9 : mode == Noi100 ? 2.0 : 1.2;
            return Up10(Math.Max(Math.Max(a * l0, 0.40 * l0), Math.Max(20 * d, 250)));
        }
        public static double ColLap(double d)
        {
            // Translates the column setting into a Lap mode and always uses the "btThan" concrete
            // grade, whatever the current context.
            int m = ColMode; return Lap(d, m == LapKeo100 ? Noi100 : m == LapNen ? NoiNen : NoiSoLe, Ctx.GS("btThan"));
        }
        public static bool Stagger { get { return ColMode == 0; } }

        public static double StaggerShift(double lap)
        {
            // Offset between staggered lap groups: a 750 lap gives 975, rounded up to 980.
            return Up10(1.3 * lap);
        }

        // neo có bẻ: 0,7 neo thẳng, không nhỏ hơn 15d và 200 mm
        public static double AnchorBent(double d, string bt = null)
        {
            if (Manual) return Up10(Ctx.G("kLap") * d);
            // The bent anchorage is 70 % of the straight tension anchorage, floored at 15d and 200
            // mm.
            return Up10(Math.Max(0.7 * Anchor(d, true, bt), Math.Max(15 * d, 200)));
        }
        /// <summary>
        /// Formats a multiple of d, rounded up: 38.9 becomes "39d".
        /// </summary>
        private static string K(double v) { return Math.Ceiling(v - 1e-9).ToString("0", IC) + "d"; }

        // các dòng ghi chú neo, nối thép; col: thêm cách nối thép cột, vách
        public static List<string> Note(bool col = false)
        {
            var o = new List<string>();
            string cm = ColMode == LapKeo100 ? "nối 100 % số thanh tại một tiết diện"
                : ColMode == LapNen ? "nối tại chân cột (thép chịu nén)"
                : "nối so le hai đợt, mỗi đợt 50 % số thanh, cách nhau 1,3 Llap";
            // With a manual kLap the note states only that value and, for columns, the column lap
            // method.
            if (Manual)
            {
                o.Add("Neo, nối chồng thép " + Calc.I(Ctx.G("kLap")) + "d (số nhập tay; nối so le, không quá 50 % số thanh trong một tiết diện).");
                if (col) { o.Add("Thép cột, vách: " + cm + "."); }
                return o;
            }
            string bt = Concrete();
            // d0 is L0 of a 16 mm bar expressed in bar diameters, so each limit below is printed
            // as a multiple of d. The d16 case gives 38.9, shown as "39d".
            double d0 = L0(16, bt) / 16;
            o.Add("Neo, nối thép theo TCVN 5574:2018 (B" + ClassB(bt).ToString("0.#", IC) + ", " + SteelOf(16)
                + "): neo thép chịu kéo ≥ " + K(Math.Max(d0, 15)) + ", chịu nén ≥ " + K(Math.Max(0.75 * d0, 15)) + ";");
            double neoD = Ctx.G("neoMinD");
            // The bent-anchorage line appears only when a minimum "neoMinD" is set and the note is
            // not for columns. It prints the larger of 0.7·d0 and that minimum.
            if (neoD > 0.0 && !col) { o.Add("   neo có bẻ vào gối (đoạn ngang + đoạn bẻ) ≥ " + K(Math.Max(0.7 * d0, neoD)) + " (lớn hơn giữa TCVN và chỉ dẫn thiết kế " + K(neoD) + ");"); }
            o.Add("   nối chồng thép chịu kéo ≥ " + K(Math.Max(1.2 * d0, 20)) + " (so le, ≤ 50 % số thanh trong đoạn 1,3 Llap), nối 100 % một tiết diện ≥ " + K(Math.Max(2.0 * d0, 20)) + ";");
            o.Add("   thép chịu nén ≥ " + K(Math.Max(0.9 * d0, 20))
                + "; không nhỏ hơn 20d và 250 mm. Thép trơn chịu kéo phải uốn móc.");
            if (col) { o.Add("   Thép cột, vách: " + cm + "."); }
            return o;
        }

        // lớp bảo vệ tối thiểu (mm) theo môi trường
        public static double MinCover(bool outdoor = false, bool ground = false)
        {
            // Contact with ground gives 40 mm whatever the environment setting. Otherwise outdoor
            // forces environment 2 (30 mm), 1 gives 25, and any other value gives 20.
            if (ground) return 40;
            double mt; int m = Ctx.Prj.N.TryGetValue("moiTruong", out mt) ? (int)mt : 0;
            if (outdoor) m = 2;
            return m == 2 ? 30 : m == 1 ? 25 : 20;
        }
        public static string CoverWarn(double a, double need, string what = "")
        {
            // Allows 0.5 mm of tolerance before warning. It returns null when the cover is enough,
            // so callers can drop null results.
            return a + 0.5 < need ? "Lớp bảo vệ " + what + " " + Calc.I(a) + " < " + Calc.I(need) + " mm (TCVN 5574:2018 Bảng 19)" : null;
        }
    }
}
