/*
 * Shows a fixed-size dialog for the layout commands that reads its starting values from the
 * caller's SheetCmds.Opt and writes the edited values back into that same object. Each labelled
 * control becomes one row of a two-column grid, and the button bar sits at the bottom. Only the
 * "Dàn trang" button copies the controls into the options and sets Ok, after checking that at
 * least one of plans, details or tables is chosen. Cancel, Esc or closing the window leave the
 * options unchanged.
 */
using System;
using System.Windows.Forms;

namespace TorvoLia
{
    // Tuỳ chọn dàn trang (DTR / DTRKT / DTRDN): khổ giấy, số hiệu, người vẽ / kiểm tra, nội dung, Layout hay Model.
    public class SheetForm : Form
    {
        /// <summary>Chỉ nút "Dàn trang" đặt Ok; đóng cách khác giữ false.</summary>
        public bool Ok;
        /// <summary>
        /// Every title assignment, including the one made in the constructor, passes through
        /// Brand.Title before reaching the base form.
        /// </summary>
        public override string Text { get => base.Text; set => base.Text = Brand.Title(value); }
        /// <summary>
        /// The caller's option object is edited in place, so the caller reads its results from the
        /// same instance after the dialog closes.
        /// </summary>
        private readonly SheetCmds.Opt o;

        public SheetForm(SheetCmds.Opt opt)
        {
            o = opt;
            Text = "Dàn trang — " + o.Cmd;
            Font = new System.Drawing.Font("Segoe UI", 9f);
            StartPosition = FormStartPosition.CenterScreen;
            Width = Dpi.Px(470); Height = Dpi.Px(480);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;

            var tbl = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(Dpi.Px(12)) };
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dpi.Px(120)));
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // With ColumnCount 2 the grid fills row by row, so each call adds the label to the
            // left cell and the control to the right cell of a new row.
            Action<string, Control> Add = (l, c) => {
                tbl.Controls.Add(new Label { Text = l, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Left,
                    Margin = new Padding(0, Dpi.Px(7), 0, Dpi.Px(6)) });
                tbl.Controls.Add(c);
            };

            var cbPaper = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.Px(160) };
            // The codes array must stay in the same order as the combo items, because the selected
            // index is mapped back through it when the dialog is confirmed. For example, "a1"
            // uppercases to "A1" and selects index 4, while an unknown or null paper falls back to
            // index 2 (A3).
            string[] codes = { "A4D", "A4", "A3", "A2", "A1" };
            foreach (var c in codes) cbPaper.Items.Add(c == "A4D" ? "A4 đứng" : c);
            int pi = Array.IndexOf(codes, (o.Paper ?? "").ToUpperInvariant());
            cbPaper.SelectedIndex = pi >= 0 ? pi : 2;
            Add("Khổ giấy", cbPaper);

            var tbPre = new TextBox { Text = o.Prefix, Width = Dpi.Px(120) };
            Add("Tiền tố số hiệu", tbPre);
            // NumericUpDown throws if Value is outside Minimum..Maximum, so the stored start
            // number is clamped to 1..999 first.
            var nuStart = new NumericUpDown { Minimum = 1, Maximum = 999, Value = Math.Max(1, Math.Min(999, o.Start)), Width = Dpi.Px(80) };
            Add("Số tờ đầu", nuStart);
            var tbVe = new TextBox { Text = o.Ve, Width = Dpi.Px(250) };
            Add("Người vẽ", tbVe);
            var tbKt = new TextBox { Text = o.Kt, Width = Dpi.Px(250) };
            Add("Kiểm tra", tbKt);

            var pnC = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, Margin = new Padding(0) };
            var cPlans = new CheckBox { Text = "Mặt bằng", AutoSize = true, Checked = o.Plans };
            var cDet = new CheckBox { Text = o.Arch ? "Mặt đứng, mặt cắt, chi tiết, sơ đồ" : "Chi tiết", AutoSize = true, Checked = o.Details };
            var cTab = new CheckBox { Text = "Bảng thống kê", AutoSize = true, Checked = o.Tables };
            // The caption shows the prefix as it was when the dialog opened and does not follow
            // later edits to the prefix box.
            var cIdx = new CheckBox { Text = "Tờ danh mục bản vẽ (" + o.Prefix + "00)", AutoSize = true, Checked = o.Index };
            pnC.Controls.AddRange(new Control[] { cPlans, cDet, cTab, cIdx });
            Add("Nội dung", pnC);

            var pnM = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, Margin = new Padding(0) };
            var rLay = new RadioButton { Text = "Layout (mỗi tờ một Layout)", AutoSize = true, Checked = !o.Model };
            var rMod = new RadioButton { Text = "Model (tờ ghép phía trên bản vẽ)", AutoSize = true, Checked = o.Model };
            pnM.Controls.Add(rLay); pnM.Controls.Add(rMod);
            Add("Dàn trên", pnM);

            var pnX = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, Margin = new Padding(0) };
            var cDense = new CheckBox { Text = "Xếp kín tối đa (ít tờ nhất)", AutoSize = true, Checked = o.Dense };
            var cRep = new CheckBox { Text = "Thay bộ tờ cũ của lệnh này", AutoSize = true, Checked = o.Replace };
            pnX.Controls.Add(cDense); pnX.Controls.Add(cRep);
            Add("Xếp", pnX);

            var btn = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
                Height = Dpi.Px(44), Padding = new Padding(Dpi.Px(8)) };
            var bOk = new Button { Text = "Dàn trang", Width = Dpi.Px(110), Height = Dpi.Px(28) };
            bOk.Click += (s, e) => {
                // Một tiền tố trống giữ tiền tố đang có (như khi chạy bằng lệnh).
                if (tbPre.Text.Trim() != "") o.Prefix = tbPre.Text.Trim();
                // The index sheet alone does not count, because it needs other sheets to list.
                if (!(cPlans.Checked || cDet.Checked || cTab.Checked)) { MessageBox.Show(this, "Chọn ít nhất một loại nội dung.", Text); return; }
                o.Paper = codes[cbPaper.SelectedIndex];
                o.Start = (int)nuStart.Value;
                o.Ve = tbVe.Text.Trim(); o.Kt = tbKt.Text.Trim();
                o.Plans = cPlans.Checked; o.Details = cDet.Checked; o.Tables = cTab.Checked; o.Index = cIdx.Checked;
                o.Model = rMod.Checked; o.Dense = cDense.Checked; o.Replace = cRep.Checked;
                Ok = true;
                Close();
            };
            var bC = new Button { Text = "Hủy", Width = Dpi.Px(90), Height = Dpi.Px(28) };
            bC.Click += (s, e) => Close();
            btn.Controls.Add(bOk); btn.Controls.Add(bC);
            // Enter runs the same handler as the confirm button, while Esc closes the dialog with
            // Ok still false.
            AcceptButton = bOk; CancelButton = bC;

            // Docked controls are laid out in reverse z-order, so the button bar added last takes
            // the bottom strip and the grid fills the rest.
            Controls.Add(tbl); Controls.Add(btn);
        }
    }
}
