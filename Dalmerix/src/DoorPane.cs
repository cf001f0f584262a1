/*
 * Settings pane for placing a door or window from the library models: its fields mirror the saved
 * prefs of the kt_door or kt_window dialog, and any edit writes them straight back. LoadPrefs
 * fills every field with the `loading` flag set, so the change events it fires do not save
 * half-filled values. Changed then saves and refreshes the info line. The kind combo decides which
 * dialog's prefs are read and written. Go saves first and then runs DATCUA, which reads those
 * prefs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace TorvoLia
{
    /// <summary>Tab "Cửa": loại, mẫu block động thư viện (PlanGen.OpenModels), số cánh, rộng / cao / bậu, mã.
    /// Sửa ô nào lưu ngay vào pref của hộp thoại kt_door / kt_window (KT28_DCL_*) mà lệnh đặt cửa đọc;
    /// "Đặt vào tường" chạy DATCUA. Các lệnh cửa khác nằm ở mục LỆNH bên dưới.</summary>
    internal class DoorPane : GroupPane
    {
        /// <summary>
        /// Controls in the order T added them; Extra returns this list.
        /// </summary>
        private readonly List<Control> top = new List<Control>();
        private readonly ComboBox cKind = new ComboBox(), cModel = new ComboBox(), cLeaves = new ComboBox();
        private readonly TextBox tW = new TextBox(), tH = new TextBox(), tSill = new TextBox(), tCode = new TextBox();
        private readonly CheckBox kLabel = new CheckBox { Text = "Hiện mã + RỘNG × CAO trên bản vẽ", AutoSize = true, FlatStyle = FlatStyle.Flat, Margin = new Padding(2, 4, 2, 2) };
        private readonly Label info = new Label { AutoSize = true, MaximumSize = new Size(300, 0), Margin = new Padding(4, 4, 4, 4) };
        private Control sillRow;
        /// <summary>
        /// Models of the current kind only; an item's index in cModel is its index here, which
        /// Model relies on.
        /// </summary>
        private List<PgOpenModel> models = new List<PgOpenModel>();
        /// <summary>Set while controls are filled from code, so their events do not save.</summary>
        private bool loading;

        public DoorPane() : base("Cửa")
        {
            uint acc = ArchRibbon.ColorOf("Cửa");
            foreach (ComboBox c in new[] { cKind, cModel, cLeaves }) { c.DropDownStyle = ComboBoxStyle.DropDownList; c.FlatStyle = FlatStyle.Flat; }
            cKind.Items.AddRange(new object[] { "Cửa đi", "Cửa sổ" });
            kLabel.ForeColor = DtPalette.Fg; kLabel.BackColor = DtPalette.Bg;
            info.ForeColor = DtPalette.Dim;

            T(Header("CỬA — BLOCK ĐỘNG THƯ VIỆN"));
            T(Row("Loại", cKind));
            T(Row("Mẫu", cModel));
            T(Row("Số cánh", cLeaves));
            T(Row("Rộng (mm)", tW));
            T(Row("Cao (mm)", tH));
            // Kept so LoadPrefs can show the sill row for windows only.
            sillRow = T(Row("Cao bậu (mm)", tSill));
            T(Row("Mã cửa", tCode));
            T(kLabel);
            T(info);
            T(Grid(new[] { B("Đặt vào tường", "DATCUA", acc, "D", delegate { Go(); }) }, 1));
            Label note = new Label { Text = "Sửa ô nào là lưu ngay. \"Đặt vào tường\" (DATCUA): bấm mép tường Dalmerix — cửa tự khoét tường, khớp dày tường, ghi mã + khối lượng. Mã AUTO = tự đánh D1, D2… / S1, S2… (cùng kích thước dùng chung mã).", ForeColor = DtPalette.Dim, AutoSize = true, MaximumSize = new Size(300, 0), Margin = new Padding(4, 6, 4, 4) };
            T(note);
            // Wrap width follows the pane, minus 24 px, but never below 120: a 100 px wide pane
            // still wraps at 120.
            Resize += delegate
            {
                Size w = new Size(Math.Max(120, ClientSize.Width - 24), 0);
                note.MaximumSize = w; info.MaximumSize = w;
            };

            // A stored "1" opens on windows; anything else, missing included, opens on doors.
            LoadPrefs(UiMem.Get("cua_loai") == "1");
            // Switching kind reloads every field from the other dialog's prefs; the values on
            // screen are not carried over.
            cKind.SelectedIndexChanged += delegate { if (!loading) { UiMem.Set("cua_loai", cKind.SelectedIndex == 1 ? "1" : "0"); LoadPrefs(cKind.SelectedIndex == 1); } };
            // A new model has a different leaf list, so the leaf choice resets and the model's
            // default sizes replace the typed ones before one save.
            cModel.SelectedIndexChanged += delegate { if (!loading) { FillLeaves(0); Defaults(); Changed(); } };
            cLeaves.SelectedIndexChanged += delegate { if (!loading) { Defaults(); Changed(); } };
            // No loading check here; Changed makes it, so text set during LoadPrefs or Defaults
            // does not save.
            foreach (TextBox t in new[] { tW, tH, tSill, tCode }) t.TextChanged += delegate { Changed(); };
            kLabel.CheckedChanged += delegate { Changed(); };
            // Prefs may have been changed by the LISP dialog meanwhile; reload unless the user is typing here.
            VisibleChanged += delegate { if (Visible && !ContainsFocus) LoadPrefs(cKind.SelectedIndex == 1); };
            Relayout();
        }

        private Control T(Control c) { c.Dock = DockStyle.Fill; top.Add(c); return c; }
        protected override IEnumerable<Control> Extra() { return top; }
        // The door and window dialogs are replaced by the fields above.
        protected override bool Hidden(string dialog) { return dialog.Equals("kt_door", StringComparison.OrdinalIgnoreCase) || dialog.Equals("kt_window", StringComparison.OrdinalIgnoreCase); }

        private bool Win { get { return cKind.SelectedIndex == 1; } }
        private string Dialog { get { return Win ? "kt_window" : "kt_door"; } }
        private PgOpenModel Model { get { int i = cModel.SelectedIndex; return i >= 0 && i < models.Count ? models[i] : null; } }
        /// <summary>
        /// 0 when there is no model or the model has no leaf list (the "(theo mẫu)" entry).
        /// </summary>
        private int Leaves { get { var m = Model; int i = cLeaves.SelectedIndex; return m != null && i >= 0 && i < m.Leaves.Length ? m.Leaves[i] : 0; } }
        /// <summary>
        /// −1 in those cases; readers clamp it with Math.Max(0, …) to use the first entry.
        /// </summary>
        private int LeafIdx { get { var m = Model; return m == null ? -1 : Array.IndexOf(m.Leaves, Leaves); } }

        // Fills every field from the prefs of the door or window dialog; missing keys take the model's defaults.
        private void LoadPrefs(bool win)
        {
            loading = true;
            // The finally clears `loading` even when reading prefs throws; otherwise every later
            // edit would be ignored.
            try
            {
                cKind.SelectedIndex = win ? 1 : 0;
                var p = DtPalette.ReadPrefs(win ? "kt_window" : "kt_door");
                // Returns null for a missing key, which the lines below treat as "use the
                // default".
                Func<string, string> G = k => { string v; return p.TryGetValue(k, out v) ? v : null; };
                models = PlanGen.OpenModels.Where(m => m.Window == win).ToList();
                cModel.Items.Clear();
                foreach (var m in models) cModel.Items.Add(m.Code + " — " + m.Title);
                // A saved model code not found in this kind's list falls back to the first model.
                int mi = models.FindIndex(m => m.Code == G("model"));
                cModel.SelectedIndex = mi >= 0 ? mi : 0;
                // An unreadable or missing count leaves n at 0, so FillLeaves picks the first leaf
                // count.
                int n; int.TryParse(G("leaves") ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
                FillLeaves(n);
                // Defaults runs before the saved values are applied, so saved width, height and
                // sill win and only missing keys keep the model's values.
                Defaults();
                if (G("width") != null) tW.Text = G("width");
                if (G("qheight") != null) tH.Text = G("qheight");
                if (G("qsill") != null) tSill.Text = G("qsill");
                tCode.Text = G("qcode") ?? "AUTO";
                // Checked unless the pref is exactly "0", so a missing key shows the label.
                kLabel.Checked = G("qlabel") != "0";
                sillRow.Visible = win;
            }
            finally { loading = false; }
            ShowInfo();
        }

        private void FillLeaves(int want)
        {
            var m = Model;
            cLeaves.Items.Clear();
            // A model without leaf counts gets one placeholder entry so the combo always has a
            // selection.
            if (m == null || m.Leaves.Length == 0) { cLeaves.Items.Add("(theo mẫu)"); cLeaves.SelectedIndex = 0; return; }
            foreach (int l in m.Leaves) cLeaves.Items.Add(l + " cánh");
            int i = Array.IndexOf(m.Leaves, want);
            cLeaves.SelectedIndex = i >= 0 ? i : 0;
        }

        // Default width / height / sill of the chosen model and leaf count (PgOpenModel.Def / H / Sill).
        private void Defaults()
        {
            var m = Model;
            if (m == null) return;
            // The previous flag is restored rather than cleared, because LoadPrefs calls this with
            // `loading` already set.
            bool was = loading; loading = true;
            int i = Math.Max(0, LeafIdx);
            // Width comes from Def at the leaf index, else the first Def, else 900: with Def {800,
            // 1200} and the second leaf count chosen, the width is 1200.
            tW.Text = F(m.Def.Length > i ? m.Def[i] : m.Def.Length > 0 ? m.Def[0] : 900);
            tH.Text = F(m.H);
            tSill.Text = F(m.Sill);
            loading = was;
        }

        private void Changed()
        {
            if (loading) return;
            Save();
            ShowInfo();
        }

        internal void Save()
        {
            var m = Model;
            if (m == null) return;
            int n = Leaves, i = LeafIdx;
            // The block state follows the leaf index and falls back to the first state when the
            // index is out of range; it is empty when the model lists none.
            string state = m.States.Length == 0 ? "" : m.States[i >= 0 && i < m.States.Length ? i : 0];
            try
            {
                // "{n}" in the block name becomes the leaf count. Doors always store sill 0, and
                // an empty code is stored as AUTO.
                DtPalette.WritePrefs(Dialog, new Dictionary<string, string> {
                    { "library", "1" }, { "model", m.Code }, { "block", m.Block.Replace("{n}", n.ToString(CultureInfo.InvariantCulture)) },
                    { "state", state }, { "leaves", n.ToString(CultureInfo.InvariantCulture) },
                    { "width", tW.Text.Trim() }, { "qheight", tH.Text.Trim() }, { "qsill", Win ? tSill.Text.Trim() : "0" },
                    { "qcode", tCode.Text.Trim() == "" ? "AUTO" : tCode.Text.Trim() }, { "qlabel", kLabel.Checked ? "1" : "0" } });
            }
            catch (Exception e) { RibbonUi.Log("BLV cua luu: " + e.Message); }
        }

        // One line on the chosen model: its width range for the leaf count and whether the width fits.
        private void ShowInfo()
        {
            var m = Model;
            if (m == null) { info.Text = ""; return; }
            int i = Math.Max(0, LeafIdx);
            // A missing Min or Max entry counts as 0, and a Max of 0 turns off the upper check for
            // the colour.
            double mn = m.Min.Length > i ? m.Min[i] : 0, mx = m.Max.Length > i ? m.Max[i] : 0, w;
            // A comma is read as the decimal point, so "1,2" parses as 1.2. An empty or
            // non-positive width is not ok.
            bool ok = double.TryParse(tW.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out w) && w > 0;
            // Orange when the width is invalid or outside a positive range: with Min 700 and Max
            // 1000, a width of 1100 turns orange.
            info.ForeColor = ok && (mx <= 0 || (w >= mn && w <= mx)) ? DtPalette.Dim : Color.FromArgb(230, 140, 60);
            info.Text = m.Title + (Leaves > 0 ? " " + Leaves + " cánh" : "") + ": rộng " + F(mn) + " – " + F(mx) + " mm"
                + (ok ? (w < mn || (mx > 0 && w > mx) ? " — ⚠ rộng " + F(w) + " ngoài dải của mẫu" : "") : " — ⚠ rộng không hợp lệ")
                + ". Block: " + m.Block.Replace("{n}", Leaves.ToString(CultureInfo.InvariantCulture)) + ".";
        }

        private void Go()
        {
            // The command reads the saved prefs, so they are written first to match the pane.
            Save();
            // Runs after Save, so the command sees exactly what the pane shows.
            DtPalette.Run("DATCUA");
        }

        /// <summary>
        /// At most one decimal, invariant culture: 900 gives "900" and 12.34 gives "12.3".
        /// </summary>
        private static string F(double v) { return v.ToString("0.#", CultureInfo.InvariantCulture); }

        private Control Row(string text, Control c)
        {
            TableLayoutPanel tl = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 1, 0, 1) };
            // The caption column is fixed at 104 px, and the field takes the rest of the width.
            tl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104)); tl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            tl.Controls.Add(new Label { Text = text, ForeColor = DtPalette.Dim, AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true }, 0, 0);
            c.BackColor = DtPalette.InBg; c.ForeColor = DtPalette.Fg;
            if (c is TextBox) ((TextBox)c).BorderStyle = BorderStyle.FixedSingle;
            c.Dock = DockStyle.Fill; c.Margin = new Padding(2);
            tl.Controls.Add(c, 1, 0);
            return tl;
        }
    }
}
