/*
 * Collects stair parameters in a dialog and redraws a live preview after every edit. Each
 * TextChanged, SelectedIndexChanged or CheckedChanged event calls Rebuild. Rebuild reads every
 * control into a fresh StairP, enables or disables inputs by stair kind, and passes the result
 * through StairGen.Build and StairGen.Preview to the preview control and the info label. The busy
 * flag suppresses Rebuild while the constructor or Preset fills many controls at once. Values
 * start from StairP defaults, are overridden by values remembered through UiMem, and are saved
 * back only when the dialog closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace TorvoLia
{
    /// Form thang bộ: nhập thông số, xem trước mặt bằng / mặt cắt.
    public class StairForm : Form
    {
        /// <summary>
        /// Prefix joined to each key from Boxes() to form the UiMem key of a text box, e.g. "h"
        /// becomes "thang_h". The combo box and check box keys spell out the same prefix literally.
        /// </summary>
        private const string M = "thang_";
        /// <summary>
        /// Every title assigned to the form passes through Brand.Title before it is stored,
        /// including the one set in the constructor.
        /// </summary>
        public override string Text { get { return base.Text; } set { base.Text = Brand.Title(value); } }
        /// <summary>
        /// Replaced by a new StairP on every Read, so it always holds the values of the most recent
        /// Rebuild, or of FormClosing when the dialog closes with OK.
        /// </summary>
        public StairP P;
        /// <summary>
        /// Scale handed unchanged to both StairGen.Build and StairGen.Preview.
        /// </summary>
        private readonly double S;
        /// lệnh người dùng bấm ở nhóm lệnh cùng nhóm — kèm DialogResult.Abort
        public string HubCmd;

        ComboBox cKind, cTurn, cDir, cView; TextBox tH, tN, tB, tW, tLand, tGap, tK90, tK180, tLW, tLD, tLT, tR, tR0, tCut, tAng, tTx, tSw;
        CheckBox kRail, kNum, kDim, kLvl; Preview pv; Label lblInfo;
        /// <summary>
        /// While true, Rebuild returns at once, so bulk assignments to many controls do not trigger
        /// one rebuild per control.
        /// </summary>
        bool busy;
        ComboBox cDraw, cStep;
        TextBox tCutFl, tSecName, tTs, tBd, tHd, tRailH;

        public StairForm(double scale)
        {
            S = scale;
            P = new StairP();
            // Keeps Rebuild from running until every control exists and holds its loaded value;
            // cleared just before the single initial rebuild.
            busy = true;
            // Automatic scaling is off because every size and margin is already converted through
            // Dpi.Px.
            AutoScaleMode = AutoScaleMode.None;
            Text = "Cầu thang — mặt bằng, mặt cắt theo cách vẽ Việt Nam"; Font = new Font("Segoe UI", 9F);
            Size = new Size(Dpi.Px(1180), Dpi.Px(800));
            MinimumSize = new Size(Dpi.Px(900), Dpi.Px(560));
            StartPosition = FormStartPosition.CenterScreen; ShowInTaskbar = false; KeyPreview = true; MinimizeBox = false;

            // Two columns: a fixed-width input grid on the left and the preview on the right. A
            // second row for the buttons is added further down.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(Dpi.Px(10)) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dpi.Px(430)));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(root);
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(0, 0, Dpi.Px(10), 0) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dpi.Px(215)));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.Controls.Add(grid, 0, 0);

            // Adds an uppercased section heading that spans both grid columns, so the next label
            // starts a new row.
            Action<string> H = delegate(string s)
            {
                var l = new Label { Text = s.ToUpper(System.Globalization.CultureInfo.CurrentCulture), AutoSize = true, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Brown, Margin = new Padding(0, Dpi.Px(8), 0, Dpi.Px(2)) }; grid.Controls.Add(l); grid.SetColumnSpan(l, 2);
            };
            // Adds a caption in the first grid column and the control in the second, relying on
            // the two-column grid filling row by row. It returns the control so the caller can
            // cast and keep it.
            Func<string, Control, Control> R = delegate(string s, Control c)
            {
                grid.Controls.Add(new Label { Text = s, AutoSize = true, Margin = new Padding(0, Dpi.Px(6), 0, 0) });
                c.Dock = DockStyle.Fill; c.Margin = new Padding(0, Dpi.Px(2), 0, Dpi.Px(2));
                grid.Controls.Add(c); return c;
            };
            // Builds a read-only drop-down with its first item selected, so SelectedIndex is never
            // -1 before UiMem or Preset changes it.
            Func<string[], ComboBox> C = delegate(string[] items)
            {
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                cb.Items.AddRange(items); cb.SelectedIndex = 0; return cb;
            };

            H("Dạng thang"); cKind = (ComboBox)R("Loại thang", C(StairP.Kinds)); cTurn = (ComboBox)R("Chỗ quay", C(StairP.Turns)); cDir = (ComboBox)R("Chiều quay", C(StairP.Dirs));
            H("Bậc"); tH = (TextBox)R("Chiều cao tầng (mm)", new TextBox());
            var nRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            tN = new TextBox { Width = Dpi.Px(70) };
            // Clicking this fills the step count from StairP.AutoN applied to the floor height.
            // Nothing happens if the height is empty, unparseable or not positive.
            var bN = new Button { Text = "Tự tính (số lẻ)", AutoSize = true, Margin = new Padding(Dpi.Px(6), 0, 0, 0) };
            nRow.Controls.Add(tN); nRow.Controls.Add(bN); R("Số bậc (lẻ: 19, 21, 23…)", nRow);
            tB = (TextBox)R("Mặt bậc b (mm)", new TextBox());
            tW = (TextBox)R("Bề rộng vế (mm)", new TextBox());
            H("Chiếu nghỉ / bậc quạt");
            tLand = (TextBox)R("Chiều dài chiếu nghỉ (mm)", new TextBox());
            tGap = (TextBox)R("Giếng thang giữa 2 vế U (mm)", new TextBox());
            tK90 = (TextBox)R("Số bậc quạt ở góc 90°", new TextBox());
            tK180 = (TextBox)R("Số bậc quạt khi quay 180°", new TextBox());
            H("Thang máy / thang tròn");
            tLW = (TextBox)R("Lòng giếng thang máy rộng (mm)", new TextBox());
            tLD = (TextBox)R("Lòng giếng thang máy sâu (mm)", new TextBox());
            tLT = (TextBox)R("Tường giếng thang máy (mm)", new TextBox());
            tR = (TextBox)R("Thang tròn: bán kính ngoài (mm)", new TextBox());
            tR0 = (TextBox)R("Thang tròn: bán kính trụ giữa (mm)", new TextBox());
            tSw = (TextBox)R("Thang tròn: góc quay cả tầng (°)", new TextBox());
            H("Thể hiện");
            cView = (ComboBox)R("Mặt bằng", C(StairP.Views));
            tCut = (TextBox)R("Cao mặt cắt so với sàn (mm)", new TextBox());
            tAng = (TextBox)R("Góc xoay mặc định (°)", new TextBox());
            tTx = (TextBox)R("Cao chữ (mm giấy)", new TextBox());
            var opt = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, Dpi.Px(4), 0, 0) };
            kRail = new CheckBox { Text = "Tay vịn", AutoSize = true, Checked = true }; kNum = new CheckBox { Text = "Số bậc", AutoSize = true, Checked = true };
            kDim = new CheckBox { Text = "DIM vế", AutoSize = true, Checked = true }; kLvl = new CheckBox { Text = "Cao độ chiếu nghỉ", AutoSize = true, Checked = true };
            opt.Controls.AddRange(new Control[] { kRail, kNum, kDim, kLvl });
            grid.Controls.Add(opt); grid.SetColumnSpan(opt, 2);

            H("Mặt cắt thang"); cDraw = (ComboBox)R("Vẽ", C(StairP.Draws)); tCutFl = (TextBox)R("Mặt cắt qua vế số", new TextBox());
            tSecName = (TextBox)R("Tên mặt cắt (1 → 1-1)", new TextBox()); cStep = (ComboBox)R("Bậc", C(StairP.StepMats)); tTs = (TextBox)R("Bản thang, chiếu nghỉ, sàn dày (mm)", new TextBox());
            var dimR = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) }; tBd = new TextBox { Width = Dpi.Px(60) }; tHd = new TextBox { Width = Dpi.Px(60) };
            dimR.Controls.Add(tBd); dimR.Controls.Add(new Label { Text = "x", AutoSize = true, Margin = new Padding(Dpi.Px(4), Dpi.Px(5), Dpi.Px(4), 0) }); dimR.Controls.Add(tHd);
            R("Dầm chiếu nghỉ, chiếu tới b x h", dimR);
            tRailH = (TextBox)R("Lan can cao (mm)", new TextBox());

            // Right-to-left flow puts the first button added at the right edge. The order is
            // therefore Cancel, OK, the old-dialog button, the two hub buttons and the caption at
            // the far left.
            var btns = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = new Padding(0, Dpi.Px(8), 0, 0) };
            var ok = new Button { Text = "Đồng ý — chọn điểm đặt", Width = Dpi.Px(190), Height = Dpi.Px(32), BackColor = Brown, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.OK };
            ok.FlatAppearance.BorderColor = Brown;
            var cancel = new Button { Text = "Hủy", Width = Dpi.Px(90), Height = Dpi.Px(32), DialogResult = DialogResult.Cancel };
            // Closes with Retry. The form itself does nothing further for that result.
            var bst = new Button { Text = "Mặt đứng / cắt thang (hộp cũ)…", AutoSize = true, Height = Dpi.Px(32), DialogResult = DialogResult.Retry };
            btns.Controls.Add(cancel); btns.Controls.Add(ok); btns.Controls.Add(bst);
            // Each hub button stores its command code in HubCmd and closes with Abort. Copying
            // it[0] into cmd gives each click handler its own code.
            foreach (string[] it in new[] { new[] { "MCAT", "Mặt cắt công trình…" }, new[] { "MDUNG", "Mặt đứng công trình…" } })
            {
                string cmd = it[0];
                var bm = new Button { Text = it[1], AutoSize = true, Height = Dpi.Px(32), Margin = new Padding(Dpi.Px(3), Dpi.Px(3), Dpi.Px(3), Dpi.Px(3)) };
                // Because the result is Abort, the FormClosing handler skips saving.
                bm.Click += delegate { HubCmd = cmd; DialogResult = DialogResult.Abort; Close(); };
                btns.Controls.Add(bm);
            }
            btns.Controls.Add(new Label { Text = "Lệnh cùng nhóm:", AutoSize = true, ForeColor = Brown, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), Margin = new Padding(Dpi.Px(12), Dpi.Px(11), Dpi.Px(2), 0) });
            root.RowCount = 2; root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(btns, 0, 1); root.SetColumnSpan(btns, 2);
            // Enter presses OK and Escape presses Cancel.
            AcceptButton = ok; CancelButton = cancel;

            var right = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize)); right.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            right.Controls.Add(new Label { Text = "XEM TRƯỚC (lăn chuột: phóng, kéo: dời, nháy đúp: về đầu)", AutoSize = true, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Brown, Margin = new Padding(0, 0, 0, Dpi.Px(4)) }, 0, 0);
            pv = new Preview { Dock = DockStyle.Fill }; right.Controls.Add(pv, 0, 1);
            // The preview gets and applies parameters through the input grid itself, via
            // Preview.GridParams and Preview.GridApply.
            pv.Params = () => Preview.GridParams(grid);
            pv.Apply = (pvp, pvv) => Preview.GridApply(grid, pvp, pvv);
            lblInfo = new Label { AutoSize = true, MaximumSize = new Size(Dpi.Px(700), 0), Margin = new Padding(0, Dpi.Px(6), 0, 0) };
            right.Controls.Add(lblInfo, 0, 2);
            root.Controls.Add(right, 1, 0);

            // Runs before any change handler is attached, so loading values triggers no rebuild.
            LoadMem();
            // For example, a height of 3600 puts StairP.AutoN(3600) into the step count, formatted
            // with the invariant culture.
            bN.Click += delegate { double hh = Num(tH, 0); if (hh > 0) tN.Text = StairP.AutoN(hh).ToString(CultureInfo.InvariantCulture); };
            // This list must match the text boxes in Boxes() so that every saved field also
            // refreshes the preview.
            foreach (Control cctrl in new Control[] { tH, tN, tB, tW, tLand, tGap, tK90, tK180, tLW, tLD, tLT, tR, tR0, tSw, tCut, tAng, tTx, tCutFl, tSecName, tTs, tBd, tHd, tRailH })
                cctrl.TextChanged += delegate { Rebuild(); };
            foreach (ComboBox cctrl in new[] { cKind, cTurn, cDir, cView, cDraw, cStep })
                cctrl.SelectedIndexChanged += delegate { Rebuild(); };
            foreach (CheckBox cctrl in new[] { kRail, kNum, kDim, kLvl })
                cctrl.CheckedChanged += delegate { Rebuild(); };
            // Only OK re-reads and persists the values. After Cancel, Retry or Abort nothing is
            // saved, yet P still holds whatever the last Rebuild read.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (DialogResult == DialogResult.OK) { Read(); SaveMem(); } };
            busy = false; Rebuild();
        }

        /// <summary>
        /// A comma becomes a dot before invariant parsing, so "2,5" gives 2.5. Empty or unparseable
        /// text returns def.
        /// </summary>
        static double Num(TextBox t, double def) { double v; return double.TryParse(t.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def; }
        /// <summary>
        /// Every field is read regardless of whether its box is enabled. Unparseable text falls
        /// back to the defaults written here, and integer fields are rounded, so "20.6" steps gives
        /// 21. A blank section name becomes "1".
        /// </summary>
        void Read()
        {
            P = new StairP
            {
                Kind = cKind.SelectedIndex, Turn = cTurn.SelectedIndex, Dir = cDir.SelectedIndex, View = cView.SelectedIndex,
                H = Num(tH, 3600), N = (int)Math.Round(Num(tN, 21)), B = Num(tB, 270), W = Num(tW, 1000),
                Land = Num(tLand, 1000), Gap = Num(tGap, 150), K90 = (int)Math.Round(Num(tK90, 3)), K180 = (int)Math.Round(Num(tK180, 5)),
                LiftW = Num(tLW, 1600), LiftD = Num(tLD, 1600), LiftT = Num(tLT, 200),
                R = Num(tR, 1200), R0 = Num(tR0, 150), Sweep = Num(tSw, 360), Cut = Num(tCut, 1500),
                Ang = Num(tAng, 0), TxtH = Num(tTx, 2.5),
                Rail = kRail.Checked, Num = kNum.Checked, Dim = kDim.Checked, Lvl = kLvl.Checked,
                Draw = cDraw.SelectedIndex, CutFl = (int)Math.Round(Num(tCutFl, 1)), StepMat = cStep.SelectedIndex,
                Ts = Num(tTs, 120), Bd = Num(tBd, 220), Hd = Num(tHd, 300), RailH = Num(tRailH, 900),
                SecName = tSecName.Text.Trim().Length > 0 ? tSecName.Text.Trim() : "1"
            };
        }
        /// <summary>
        /// Called on every edit. It first refreshes P, then decides which inputs apply to the
        /// chosen kind, then regenerates the drawing.
        /// </summary>
        void Rebuild()
        {
            if (busy) return;
            Read();
            int k = P.Kind;
            // Kind indexes decide which inputs apply. Turn is enabled for kinds 2 to 5 and
            // direction for kind 2 and up. Landing length is enabled for kind 1, or kind 3 with
            // turn 0. Gap applies only to kind 3. Winder counts need turn 1. Lift-shaft sizes
            // apply only to kind 5 and the round-stair fields only to kind 6.
            cTurn.Enabled = k >= 2 && k <= 5;
            cDir.Enabled = k >= 2;
            tLand.Enabled = k == 1 || (k == 3 && P.Turn == 0);
            tGap.Enabled = k == 3;
            tK90.Enabled = (k == 2 || k == 4 || k == 5) && P.Turn == 1; tK180.Enabled = k == 3 && P.Turn == 1;
            tLW.Enabled = tLD.Enabled = tLT.Enabled = (k == 5);
            tR.Enabled = tR0.Enabled = tSw.Enabled = (k == 6);
            tB.Enabled = (k != 6 && k != 5);
            tW.Enabled = (k != 6);
            // Cut height matters only for view indexes 1 and 2.
            tCut.Enabled = (P.View == 1 || P.View == 2);
            // Draw index 0 disables every section field. The flight number, step material,
            // thickness and beam size also stay off for kind 6.
            bool sec = (P.Draw != 0); tCutFl.Enabled = sec && k != 6; tSecName.Enabled = tRailH.Enabled = sec;
            cStep.Enabled = tTs.Enabled = tBd.Enabled = tHd.Enabled = sec && k != 6;
            StairOut o;
            // If Build or Preview throws, only the error message is shown. The preview keeps its
            // previous drawing because pv.D is not reassigned.
            try
            {
                o = StairGen.Build(P, S);
                pv.D = StairGen.Preview(o, S);
                pv.Invalidate();
                // Orange-brown text when there is any warning, green otherwise.
                lblInfo.ForeColor = o.Warn.Count > 0 ? Color.FromArgb(180, 60, 20) : Color.FromArgb(40, 90, 40);
                // Info lines come first, then each warning on its own line with a warning mark, or
                // a single success line when there are none.
                lblInfo.Text = string.Join("\n", o.Info) + (o.Warn.Count > 0 ? "\n⚠ " + string.Join("\n⚠ ", o.Warn) : "\n✓ Hợp lý (bậc lẻ, 2h + b trong 600–650 mm).");
            }
            catch (Exception ex) { lblInfo.Text = "Lỗi: " + ex.Message; }
        }
        /// dat gia tri cho cac o nhap.
        public void Preset(StairP d)
        {
            // Suppresses per-control rebuilds while filling; one Rebuild runs at the end.
            // Direction and view are range-checked, but kind, turn, draw and step material are
            // assigned directly. A ComboBox throws ArgumentOutOfRangeException for an index
            // outside its items, so callers must pass valid indexes for those four.
            busy = true;
            tH.Text = F(d.H); tN.Text = d.N.ToString(CultureInfo.InvariantCulture); tB.Text = F(d.B); tW.Text = F(d.W);
            tLand.Text = F(d.Land); tGap.Text = F(d.Gap); tK90.Text = d.K90.ToString(CultureInfo.InvariantCulture); tK180.Text = d.K180.ToString(CultureInfo.InvariantCulture);
            tLW.Text = F(d.LiftW); tLD.Text = F(d.LiftD); tLT.Text = F(d.LiftT);
            tR.Text = F(d.R); tR0.Text = F(d.R0); tSw.Text = F(d.Sweep);
            tCut.Text = F(d.Cut); tAng.Text = F(d.Ang); tTx.Text = F(d.TxtH);
            cKind.SelectedIndex = d.Kind; cTurn.SelectedIndex = d.Turn; cDraw.SelectedIndex = d.Draw; cStep.SelectedIndex = d.StepMat;
            tCutFl.Text = d.CutFl.ToString(CultureInfo.InvariantCulture); tSecName.Text = d.SecName; tTs.Text = F(d.Ts); tBd.Text = F(d.Bd); tHd.Text = F(d.Hd); tRailH.Text = F(d.RailH);
            if (d.Dir >= 0 && d.Dir < cDir.Items.Count) cDir.SelectedIndex = d.Dir;
            if (d.View >= 0 && d.View < cView.Items.Count) cView.SelectedIndex = d.View;
            kRail.Checked = d.Rail; kNum.Checked = d.Num; kDim.Checked = d.Dim; kLvl.Checked = d.Lvl;
            busy = false; Rebuild();
        }
        /// <summary>
        /// Seeds every box and four of the combo boxes from a default StairP, then lets UiMem.Load
        /// override them. Any field the load leaves untouched keeps the default. Direction, view
        /// and the check boxes keep their construction-time state until their own UiMem.Load.
        /// </summary>
        void LoadMem()
        {
            StairP dd = new StairP();
            tH.Text = F(dd.H); tN.Text = dd.N.ToString(CultureInfo.InvariantCulture); tB.Text = F(dd.B); tW.Text = F(dd.W);
            tLand.Text = F(dd.Land); tGap.Text = F(dd.Gap); tK90.Text = dd.K90.ToString(CultureInfo.InvariantCulture); tK180.Text = dd.K180.ToString(CultureInfo.InvariantCulture);
            tLW.Text = F(dd.LiftW); tLD.Text = F(dd.LiftD); tLT.Text = F(dd.LiftT);
            tR.Text = F(dd.R); tR0.Text = F(dd.R0); tSw.Text = F(dd.Sweep);
            tCut.Text = F(dd.Cut); tAng.Text = F(dd.Ang); tTx.Text = F(dd.TxtH);
            cKind.SelectedIndex = dd.Kind; cTurn.SelectedIndex = dd.Turn; cDraw.SelectedIndex = dd.Draw; cStep.SelectedIndex = dd.StepMat;
            tCutFl.Text = dd.CutFl.ToString(CultureInfo.InvariantCulture); tSecName.Text = dd.SecName; tTs.Text = F(dd.Ts); tBd.Text = F(dd.Bd); tHd.Text = F(dd.Hd); tRailH.Text = F(dd.RailH);
            UiMem.Load("thang_kind", cKind); UiMem.Load("thang_turn", cTurn); UiMem.Load("thang_dir", cDir); UiMem.Load("thang_view", cView);
            UiMem.Load("thang_draw", cDraw); UiMem.Load("thang_step", cStep);
            foreach (KeyValuePair<string, TextBox> e in Boxes())
                UiMem.Load(M + e.Key, e.Value);
            UiMem.Load("thang_rail", kRail); UiMem.Load("thang_num", kNum); UiMem.Load("thang_dim", kDim); UiMem.Load("thang_lvl", kLvl);
        }
        /// <summary>
        /// Writes under exactly the keys LoadMem reads. Renaming a key on one side loses the
        /// remembered value.
        /// </summary>
        void SaveMem()
        {
            UiMem.Save("thang_kind", cKind); UiMem.Save("thang_turn", cTurn); UiMem.Save("thang_dir", cDir); UiMem.Save("thang_view", cView);
            UiMem.Save("thang_draw", cDraw); UiMem.Save("thang_step", cStep);
            foreach (KeyValuePair<string, TextBox> e in Boxes())
                UiMem.Save(M + e.Key, e.Value);
            UiMem.Save("thang_rail", kRail); UiMem.Save("thang_num", kNum); UiMem.Save("thang_dim", kDim); UiMem.Save("thang_lvl", kLvl);
        }
        /// <summary>
        /// Builds a new map on each call. Adding a text input needs an entry here to be remembered,
        /// plus a place in the TextChanged list in the constructor.
        /// </summary>
        Dictionary<string, TextBox> Boxes()
        {
            return new Dictionary<string, TextBox> { { "h", tH }, { "n", tN }, { "b", tB }, { "w", tW }, { "land", tLand }, { "gap", tGap }, { "k90", tK90 }, { "k180", tK180 }, { "lw", tLW }, { "ld", tLD }, { "lt", tLT }, { "r", tR }, { "r0", tR0 }, { "sw", tSw }, { "cut", tCut }, { "ang", tAng }, { "tx", tTx }, { "cutfl", tCutFl }, { "secname", tSecName }, { "ts", tTs }, { "bd", tBd }, { "hd", tHd }, { "railh", tRailH } };
        }
        /// <summary>
        /// Up to three decimals with trailing zeros dropped, in the invariant culture: 3600 gives
        /// "3600", 2.5 gives "2.5" and 1.23456 gives "1.235". Num parses these back.
        /// </summary>
        static string F(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Accent colour shared by section headings, the OK button and its border, and the hub
        /// caption.
        /// </summary>
        static readonly Color Brown = Color.FromArgb(0x8F, 0x5D, 0x0F);
    }
}
