/*
 * A fixed-size dialog that collects grid spacings, a beam item for each direction, an axis filter
 * and grid and column flags, then packs them into Opt. Rows are filled in order into a two-column
 * table by small helper lambdas. Each beam combo lists "(không vẽ)" first, followed by the
 * project's beam items in order, so a selected index minus one picks the item. Combo, axis and
 * column choices are restored and saved through UiMem, while the spacing text comes from the
 * project.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using Autodesk.AutoCAD.Geometry;

namespace TorvoLia
{
    public class BeamPlanForm : Form
    {
        /// <summary>
        /// Opt stays null unless OK passes validation, so callers should read it only after
        /// DialogResult.OK.
        /// </summary>
        public BeamPlanOpt Opt;
        private readonly Project prj;
        private TextBox tX, tY, tAxes;
        private ComboBox cbH, cbV;
        private CheckBox cGrid, cCols;

        /// <summary>
        /// Every assignment, including the constructor's, goes through Brand.Title, and the message
        /// box caption reuses it.
        /// </summary>
        public override string Text { get => base.Text; set => base.Text = Brand.Title(value); }

        public BeamPlanForm(Project prj)
        {
            this.prj = prj;
            // Automatic scaling is off; every size is scaled by hand through Dpi.Px instead.
            AutoScaleMode = AutoScaleMode.None;
            Text = "Vẽ nhanh mặt bằng dầm";
            Font = new Font("Segoe UI", 9f);
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false; MinimizeBox = false; MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(Dpi.Px(560), Dpi.Px(420));

            TableLayoutPanel t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(Dpi.Px(12)) };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dpi.Px(210)));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            Action<string> sec = s =>
            {
                Label l = new Label { Text = s.ToUpper(System.Globalization.CultureInfo.CurrentCulture), AutoSize = true, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Color.FromArgb(0x8F, 0x5D, 0x0F), Margin = new Padding(0, Dpi.Px(10), 0, Dpi.Px(2)) };
                t.Controls.Add(l); t.SetColumnSpan(l, 2);
            };
            // Each call fills a left then a right cell, so rows must stay paired; an empty label
            // keeps checkboxes in the right column.
            Action<string, System.Windows.Forms.Control> row = (s, c) =>
            {
                t.Controls.Add(new Label { Text = s, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, Dpi.Px(5), 4, 0) });
                c.Margin = new Padding(0, 2, 0, 2);
                t.Controls.Add(c);
            };
            // Preselects the first beam when at least one exists, otherwise "(không vẽ)".
            var combo = new Func<ComboBox>(() =>
            {
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.Px(250) };
                cb.Items.Add("(không vẽ)");
                foreach (var b in prj.Items.Where(i => Defs.IsBeam(i.Type)))
                    cb.Items.Add(b.Name + "  –  " + Calc.I(b.P["b"]) + "x" + Calc.I(b.P["h"]));
                cb.SelectedIndex = cb.Items.Count > 1 ? 1 : 0;
                return cb;
            });

            sec("Lưới trục (lấy từ LUOI)");
            tX = new TextBox { Text = prj.GridX, Width = Dpi.Px(300) }; row("Khoảng cách trục số (mm)", tX);
            tY = new TextBox { Text = prj.GridY, Width = Dpi.Px(300) }; row("Khoảng cách trục chữ (mm)", tY);
            // Redrawing the grid is checked by default only when the project has no stored origin.
            cGrid = new CheckBox { Text = "Vẽ lại lưới trục", AutoSize = true, Checked = !prj.HasOrigin };
            row("", cGrid);

            sec("Dầm");
            cbH = combo(); row("Dầm theo trục chữ (ngang)", cbH);
            cbV = combo(); row("Dầm theo trục số (đứng)", cbV);
            tAxes = new TextBox { Width = Dpi.Px(300) };
            row("Chỉ các trục (vd 1,3,A,C)", tAxes);
            cCols = new CheckBox { Text = "Vẽ cột tại giao trục (kích thước cột lấy từ dầm)", AutoSize = true, Checked = true };
            row("", cCols);

            // nhớ lựa chọn giữa các lần
            UiMem.Load("mbdH", cbH); UiMem.Load("mbdV", cbV); UiMem.Load("mbdAxes", tAxes); UiMem.Load("mbdCols", cCols);

            FlowLayoutPanel btns = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = Dpi.Px(50), FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(Dpi.Px(8)) };
            Button cancel = new Button { Text = "Hủy", Width = Dpi.Px(90), Height = Dpi.Px(30), DialogResult = DialogResult.Cancel };
            Button ok = new Button { Text = "Chọn điểm giao trục đầu và vẽ", Width = Dpi.Px(230), Height = Dpi.Px(30) };
            ok.Click += delegate
            {
                // The dialog refuses only when both spacing strings parse to no spans.
                if (Views.ParseSp(tX.Text).Length == 0 && Views.ParseSp(tY.Text).Length == 0)
                { MessageBox.Show(this, "Nhập khoảng cách trục.", Text); return; }
                // Rebuilt with the same filter and order as the combos, so SelectedIndex - 1 lines
                // up with the listed entry.
                var beams = prj.Items.Where(i => Defs.IsBeam(i.Type)).ToList();
                Opt = new BeamPlanOpt { Xs = tX.Text.Trim(), Ys = tY.Text.Trim(), Grid = cGrid.Checked, Cols = cCols.Checked, Axes = tAxes.Text.Trim(),
                      BeamH = cbH.SelectedIndex > 0 ? beams[cbH.SelectedIndex - 1] : null,
                      BeamV = cbV.SelectedIndex > 0 ? beams[cbV.SelectedIndex - 1] : null };
                UiMem.Save("mbdH", cbH); UiMem.Save("mbdV", cbV); UiMem.Save("mbdAxes", tAxes); UiMem.Save("mbdCols", cCols);
                DialogResult = DialogResult.OK; Close();
            };
            // With right-to-left flow, the first-added Cancel button sits at the far right.
            btns.Controls.Add(cancel); btns.Controls.Add(ok);

            Controls.Add(t); Controls.Add(btns);
            // Enter runs the OK handler and Esc closes through Cancel's DialogResult.
            AcceptButton = ok; CancelButton = cancel;
        }
    }
}
