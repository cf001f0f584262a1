/*
 * Builds the stair section of the Tiện ích ribbon tab: rows of combos, text boxes and checkboxes,
 * each tied to a thang_ key in UiMem, above a preview and an info label. Any edit saves every
 * control to UiMem and restarts a 250 ms timer. When the timer fires, Rebuild reads the parameters
 * back through StairMem.Load, hides rows the current stair kind and drawing mode do not use, and
 * regenerates the preview and messages. Because Rebuild reads the store rather than the controls,
 * saving must come before the rebuild. LoadMem fills the controls from the store with the loading
 * flag set, so those programmatic changes are not saved back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace TorvoLia
{
    /// <summary>Tab "Tiện ích" trong ribbon — cầu thang (panel Cầu thang + Thể hiện + Mặt cắt thang).
    /// Bảng là tham số MẶC ĐỊNH dùng chung (lưu UiMem, sống qua phiên): đổi số là xem trước cập nhật.</summary>
    internal class UtilPane : GroupPane
    {
        /// <summary>
        /// Controls in display order; Extra hands this list to the base pane for layout.
        /// </summary>
        private readonly List<Control> top = new List<Control>();
        private readonly ComboBox cKind, cTurn, cDir, cView, cDraw, cStep;
        /// <summary>
        /// Text boxes by key suffix; SaveMem writes each one under thang_ plus this key, so the
        /// keys must match those StairMem.Load reads.
        /// </summary>
        private readonly Dictionary<string, TextBox> box = new Dictionary<string, TextBox>();
        /// <summary>
        /// Rows that Rebuild may hide, keyed by the same names it passes to its visibility helper.
        /// </summary>
        private readonly Dictionary<string, Control> rows = new Dictionary<string, Control>();
        private readonly CheckBox kRail, kNum, kDim, kLvl;
        private readonly Preview pv = new Preview();
        private readonly Label info = new Label();
        /// <summary>
        /// Each change restarts this timer, so only the last edit in a 250 ms burst triggers
        /// Rebuild.
        /// </summary>
        private readonly Timer tmr = new Timer { Interval = 250 };
        /// <summary>
        /// True while LoadMem fills the controls, so Changed ignores the events this raises.
        /// </summary>
        private bool loading;

        public UtilPane() : base("Tiện ích")
        {
            uint acc = ArchRibbon.ColorOf("Tiện ích");
            cKind = Combo(StairP.Kinds); cTurn = Combo(StairP.Turns); cDir = Combo(StairP.Dirs);
            cView = Combo(StairP.Views); cDraw = Combo(StairP.Draws); cStep = Combo(StairP.StepMats);
            kRail = Chk("Tay vịn"); kNum = Chk("Số bậc"); kDim = Chk("DIM vế"); kLvl = Chk("Cao độ chiếu nghỉ");

            T(Header("CẦU THANG (MẶT BẰNG + MẶT CẮT)"));
            T(Row("Loại thang", cKind));
            rows["turn"] = T(Row("Chỗ quay", cTurn));
            rows["dir"] = T(Row("Chiều quay", cDir));
            Num("h", "Chiều cao tầng (mm)");
            TextBox bn = Box("n");
            Button bAuto = new Button { Text = "Tự tính (lẻ)", FlatStyle = FlatStyle.Flat, ForeColor = DtPalette.Fg, BackColor = DtPalette.Btn, AutoSize = true, Margin = new Padding(4, 1, 0, 1) };
            // Fills the step count only when the storey height parses to a positive value; setting
            // Text fires TextChanged, which saves and schedules a preview just like a typed edit.
            bAuto.Click += delegate
            {
                double v = Val("h", 0);
                if (v > 0) bn.Text = StairP.AutoN(v).ToString(CultureInfo.InvariantCulture);
            };
            TableLayoutPanel nRow = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new Padding(0) };
            nRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            nRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bn.Dock = DockStyle.Fill;
            nRow.Controls.Add(bn, 0, 0); nRow.Controls.Add(bAuto, 1, 0);
            T(Row("Số bậc (lẻ: 19, 21…)", nRow));
            Num("b", "Mặt bậc b (mm)");
            Num("w", "Bề rộng vế (mm)");
            Num("land", "Chiều dài chiếu nghỉ (mm)");
            Num("gap", "Giếng giữa 2 vế U (mm)");
            Num("k90", "Số bậc quạt ở góc 90°");
            Num("k180", "Số bậc quạt khi quay 180°");
            Num("lw", "Giếng thang máy rộng (mm)");
            Num("ld", "Giếng thang máy sâu (mm)");
            Num("lt", "Tường giếng thang máy (mm)");
            Num("r", "Thang tròn: bán kính ngoài (mm)");
            Num("r0", "Thang tròn: bán kính trụ (mm)");
            Num("sw", "Thang tròn: góc quay cả tầng (°)");
            pv.Height = 250; pv.Margin = new Padding(2, 6, 2, 2); T(pv);
            info.ForeColor = DtPalette.Dim; info.AutoSize = true; info.MaximumSize = new Size(300, 0);
            info.Margin = new Padding(4, 2, 4, 4); T(info);
            T(Grid(new[] {
                B("Vẽ cầu thang", "THANG", acc, "▤", delegate { DtPalette.Run("THANG"); }),
                B("Sửa thang đã vẽ", "SCT", acc, "✎", delegate { DtPalette.Run("SCT"); })
            }, 2));

            T(Header("CẦU THANG — THỂ HIỆN"));
            T(Row("Mặt bằng", cView));
            Num("cut", "Cao mặt cắt so với sàn (mm)");
            Num("ang", "Góc xoay mặc định (°)");
            Num("tx", "Cao chữ (mm giấy)");
            FlowLayoutPanel fl = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 2, 0, 2), BackColor = DtPalette.Bg };
            fl.Controls.AddRange(new Control[] { kRail, kNum, kDim, kLvl });
            T(fl);

            T(Header("CẦU THANG — MẶT CẮT THANG"));
            T(Row("Vẽ", cDraw));
            Num("cutfl", "Mặt cắt qua vế số");
            rows["secname"] = T(Row("Tên mặt cắt (1 → 1-1)", Box("secname")));
            rows["step"] = T(Row("Bậc", cStep));
            Num("ts", "Bản thang, chiếu nghỉ, sàn dày (mm)");
            Num("bd", "Dầm chiếu nghỉ b (mm)");
            Num("hd", "Dầm chiếu nghỉ h (mm)");
            Num("railh", "Lan can cao (mm)");
            Label note = new Label { Text = "Sửa ô → xem trước cập nhật; \"Vẽ cầu thang\" (hoặc gõ THANG) vẽ theo bảng, không mở hộp thoại: chỉ chọn điểm gốc (mép ngoài chân bậc đầu) + hướng vế đầu. SCT: sửa thang đã vẽ.", ForeColor = DtPalette.Dim, AutoSize = true, MaximumSize = new Size(300, 0), Margin = new Padding(4, 6, 4, 4) };
            T(note);
            // Keeps wrapped labels inside the pane at the width minus 24 px, never below 120, so a
            // 300 px pane wraps at 276 and a 100 px one at 120.
            Resize += delegate
            {
                Size w = new Size(Math.Max(120, ClientSize.Width - 24), 0);
                note.MaximumSize = w; info.MaximumSize = w;
            };

            // Controls are filled before any change handlers are attached, so the initial values
            // are not written back.
            LoadMem();
            foreach (TextBox b in box.Values) b.TextChanged += delegate { Changed(); };
            foreach (ComboBox c in new[] { cKind, cTurn, cDir, cView, cDraw, cStep })
                c.SelectedIndexChanged += delegate { Changed(); };
            foreach (CheckBox k in new[] { kRail, kNum, kDim, kLvl })
                k.CheckedChanged += delegate { Changed(); };
            tmr.Tick += delegate { tmr.Stop(); Rebuild(); };
            // Reloads stored values whenever the pane is shown, but not while it holds focus, so
            // text being edited is not overwritten.
            VisibleChanged += delegate { if (Visible && !ContainsFocus) LoadMem(); };
            Relayout();
            Rebuild();
        }

        /// <summary>
        /// Docks the control to fill its width, appends it to the display list and returns it so
        /// callers can also record it in rows.
        /// </summary>
        private Control T(Control c) { c.Dock = DockStyle.Fill; top.Add(c); return c; }
        protected override IEnumerable<Control> Extra() { return top; }
        /// <summary>
        /// Reports the dialog id kt6_stair, compared case-insensitively, as hidden.
        /// </summary>
        protected override bool Hidden(string dialog) { return string.Equals(dialog, "kt6_stair", StringComparison.OrdinalIgnoreCase); }

        private static ComboBox Combo(string[] items)
        {
            ComboBox c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
            // Starts on the first item, so items must not be empty.
            c.Items.AddRange(items); c.SelectedIndex = 0;
            return c;
        }
        private static CheckBox Chk(string t)
        {
            // Every checkbox starts checked until LoadMem sets it from the store.
            return new CheckBox { Text = t, AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = DtPalette.Fg, BackColor = DtPalette.Bg, Checked = true, Margin = new Padding(2, 2, 8, 2) };
        }
        private TextBox Box(string k)
        {
            TextBox t = new TextBox { BackColor = DtPalette.InBg, ForeColor = DtPalette.Fg, BorderStyle = BorderStyle.FixedSingle };
            // A repeated key would replace the earlier box in the dictionary.
            box[k] = t; return t;
        }
        /// <summary>
        /// Registers the row under the same key as its text box, so Rebuild can hide both together.
        /// </summary>
        private void Num(string k, string label) { rows[k] = T(Row(label, Box(k))); }

        private Control Row(string text, Control c)
        {
            TableLayoutPanel tl = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 1, 0, 1) };
            // Labels over 15 characters get a 58/42 percent split, while shorter ones such as Loại
            // thang (10 characters) get a fixed 104 px label column.
            if (text.Length > 15) { tl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58)); tl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42)); }
            else { tl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104)); tl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); }
            tl.Controls.Add(new Label { Text = text, ForeColor = DtPalette.Dim, AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true }, 0, 0);
            if (c is ComboBox) { c.BackColor = DtPalette.InBg; c.ForeColor = DtPalette.Fg; }
            c.Dock = DockStyle.Fill; c.Margin = new Padding(2);
            tl.Controls.Add(c, 1, 0);
            // The tooltip repeats the full label, since AutoEllipsis may cut it short in the
            // narrow column.
            Tips.SetToolTip(tl.Controls[0], text);
            return tl;
        }
        private double Val(string k, double def)
        {
            TextBox t; double v;
            // Uses the same comma-tolerant invariant parse as StairMem; a missing key or
            // unparsable text returns def.
            return box.TryGetValue(k, out t) && double.TryParse(t.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def;
        }

        private void LoadMem()
        {
            loading = true;
            try
            {
                StairP d = StairMem.Load();
                cKind.SelectedIndex = d.Kind; cTurn.SelectedIndex = d.Turn; cDir.SelectedIndex = d.Dir;
                cView.SelectedIndex = d.View; cDraw.SelectedIndex = d.Draw; cStep.SelectedIndex = d.StepMat;
                // Text boxes take the raw stored string when one exists, so values appear exactly
                // as last typed; the formatted StairP value is used only for keys never stored.
                Func<string, string> M = k => UiMem.Get("thang_" + k);
                Dictionary<string, string> vals = new Dictionary<string, string>
                {
                    { "h", F(d.H) }, { "n", d.N.ToString(CultureInfo.InvariantCulture) }, { "b", F(d.B) }, { "w", F(d.W) },
                    { "land", F(d.Land) }, { "gap", F(d.Gap) }, { "k90", d.K90.ToString(CultureInfo.InvariantCulture) },
                    { "k180", d.K180.ToString(CultureInfo.InvariantCulture) }, { "lw", F(d.LiftW) }, { "ld", F(d.LiftD) }, { "lt", F(d.LiftT) },
                    { "r", F(d.R) }, { "r0", F(d.R0) }, { "sw", F(d.Sweep) }, { "cut", F(d.Cut) }, { "ang", F(d.Ang) }, { "tx", F(d.TxtH) },
                    { "cutfl", d.CutFl.ToString(CultureInfo.InvariantCulture) }, { "secname", d.SecName }, { "ts", F(d.Ts) },
                    { "bd", F(d.Bd) }, { "hd", F(d.Hd) }, { "railh", F(d.RailH) }
                };
                foreach (KeyValuePair<string, string> kv in vals) { TextBox t; if (box.TryGetValue(kv.Key, out t)) t.Text = M(kv.Key) ?? kv.Value; }
                kRail.Checked = d.Rail; kNum.Checked = d.Num; kDim.Checked = d.Dim; kLvl.Checked = d.Lvl;
            }
            finally { loading = false; }
            // Runs after loading is cleared and reads the store directly, not the controls just
            // filled.
            Rebuild();
        }

        private void SaveMem()
        {
            UiMem.Save("thang_kind", cKind); UiMem.Save("thang_turn", cTurn); UiMem.Save("thang_dir", cDir);
            UiMem.Save("thang_view", cView); UiMem.Save("thang_draw", cDraw); UiMem.Save("thang_step", cStep);
            // Covers every text box, secname included.
            foreach (KeyValuePair<string, TextBox> kv in box) UiMem.Save("thang_" + kv.Key, kv.Value);
            UiMem.Save("thang_rail", kRail); UiMem.Save("thang_num", kNum); UiMem.Save("thang_dim", kDim); UiMem.Save("thang_lvl", kLvl);
        }

        private void Changed()
        {
            if (loading) return;
            // A save failure is only logged, and the preview is still scheduled.
            try { SaveMem(); } catch (Exception ex) { RibbonUi.Log("Bang thang luu: " + ex.Message); }
            tmr.Stop(); tmr.Start();                        // debounce 250ms
        }
        /// <summary>
        /// Up to three decimals with trailing zeros dropped: 150 gives "150" and 12.34567 gives
        /// "12.346".
        /// </summary>
        private static string F(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

        private void Rebuild()
        {
            // Parameters come from the store, so they reflect the last SaveMem rather than any
            // unsaved text.
            StairP d = StairMem.Load();
            int k = d.Kind;
            bool normal = k != 6;
            // Any drawing mode other than index 0 shows the section rows.
            bool third = d.Draw != 0;
            Action<string, bool> vis = delegate(string key, bool on)
            {
                // Visible is assigned only when it differs, so rows already in the right state are
                // left alone; unknown keys are ignored.
                Control rw; if (rows.TryGetValue(key, out rw) && rw.Visible != on) rw.Visible = on;
            };
            // Kind 6 is the one using the r, r0 and sw rows and hides the flight sizes, and kind 5
            // uses the lw, ld and lt rows and drops b. For example, kind 3 with Turn 0 shows turn,
            // dir, land and gap but neither k90 nor k180.
            vis("turn", k >= 2 && k <= 5);
            vis("dir", k >= 2);
            vis("land", k == 1 || (k == 3 && d.Turn == 0));
            vis("gap", k == 3);
            vis("k90", (k == 2 || k == 4 || k == 5) && d.Turn == 1);
            vis("k180", k == 3 && d.Turn == 1);
            vis("lw", k == 5); vis("ld", k == 5); vis("lt", k == 5);
            vis("r", k == 6); vis("r0", k == 6); vis("sw", k == 6);
            vis("b", k != 6 && k != 5); vis("w", normal);
            vis("cut", d.View == 1 || d.View == 2);
            vis("cutfl", third && normal); vis("secname", third);
            vis("railh", third);
            vis("step", third && normal);
            vis("ts", third && normal); vis("bd", third && normal); vis("hd", third && normal);
            try
            {
                // If generation throws, the catch below shows the message as the info text and the
                // previous preview stays in place.
                StairOut g = StairGen.Build(d, 100);
                pv.D = StairGen.Preview(g, 100);
                pv.ResetView(); pv.Invalidate();
                // Warnings turn the text orange and are appended one per line after a warning
                // sign; otherwise a single check line is added.
                info.ForeColor = g.Warn.Count > 0 ? Color.FromArgb(230, 140, 60) : DtPalette.Dim;
                info.Text = string.Join("\n", g.Info.ToArray()) + (g.Warn.Count > 0 ? "\n⚠ " + string.Join("\n⚠ ", g.Warn.ToArray()) : "\n✓ Hợp lý (bậc lẻ, 2h + b trong 600–650 mm).");
            }
            catch (Exception ex) { info.Text = "Lỗi: " + ex.Message; }
        }
    }
}
