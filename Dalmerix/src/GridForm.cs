/*
 * Edits a Project's axis grid in place and previews it live: each control handler writes straight
 * into prj.N, prj.S, GridX or GridY and then calls Redraw, which rebuilds the preview drawing from
 * the current spacings. Copies of those values are taken before any edit, and the FormClosed
 * handler puts them back unless Ok was set, so Cancel, Escape and the title-bar close all undo
 * every change. The busy flag holds off Redraw until the constructor has built every control, and
 * the constructor then draws once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace TorvoLia
{
    public class GridForm : Form
    {
        /// <summary>
        /// Set to true only by the OK button after Valid passes; when it is still false on close,
        /// Restore runs.
        /// </summary>
        public bool Ok;
        private readonly Project prj;
        /// <summary>
        /// Copies taken before any edit, so Restore can bring back the exact earlier key sets and
        /// values.
        /// </summary>
        private readonly Dictionary<string, double> oldN;
        private readonly Dictionary<string, string> oldS;
        private readonly string oldX, oldY;
        private SpanTable tX, tY;
        private TextBox tL0;
        private NumericUpDown nN0, nExt;
        private CheckBox cT, cB, cL, cR, cDC, cDT, cDim, cDmT, cDmB, cDmL, cDmR;
        private Preview pv;
        private Label lblInfo, lblErr;
        /// <summary>
        /// While true, Redraw returns at once; it stays true for the whole constructor so no redraw
        /// runs against a half-built form.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Every caption assignment, including the constructor's, is passed through Brand.Title
        /// before it reaches the base form.
        /// </summary>
        public override string Text { get { return base.Text; } set { base.Text = Brand.Title(value); } }

        public GridForm(Project prj)
        {
            this.prj = prj;
            // The dictionaries are copied before any control exists, so no handler can have
            // changed them yet.
            oldN = new Dictionary<string, double>(prj.N); oldS = new Dictionary<string, string>(prj.S);
            oldX = prj.GridX; oldY = prj.GridY;

            busy = true;
            // Automatic scaling is off because every size and margin here is scaled by hand
            // through Dpi.Px.
            AutoScaleMode = AutoScaleMode.None;
            Text = "Lưới trục — " + Ctx.GS("name");
            Font = new Font("Segoe UI", 9F);
            Size = new Size(Dpi.Px(1100), Dpi.Px(720));
            MinimumSize = new Size(Dpi.Px(860), Dpi.Px(520));
            StartPosition = FormStartPosition.CenterScreen; ShowInTaskbar = false; KeyPreview = true;

            var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Dpi.Px(8)) };
            pv = new Preview { Dock = DockStyle.Fill };
            var head = new FlowLayoutPanel { Dock = DockStyle.Top, Height = Dpi.Px(34), WrapContents = false };
            head.Controls.Add(new Label { Text = "Xem trước lưới trục", AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Margin = new Padding(0, Dpi.Px(7), Dpi.Px(12), 0) });
            head.Controls.Add(new Label { Text = "Lăn chuột: phóng to · Kéo: di chuyển · Nhấp đúp: toàn cảnh", AutoSize = true, ForeColor = Color.Gray, Margin = new Padding(0, Dpi.Px(7), 0, 0) });
            lblInfo = new Label { Dock = DockStyle.Bottom, Height = Dpi.Px(30), TextAlign = ContentAlignment.MiddleLeft };
            right.Controls.Add(pv); right.Controls.Add(head); right.Controls.Add(lblInfo);

            var left = new Panel { Dock = DockStyle.Left, Width = Dpi.Px(400), Padding = new Padding(Dpi.Px(10), Dpi.Px(8), Dpi.Px(6), Dpi.Px(8)), AutoScroll = true };
            var t = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(0, 0, Dpi.Px(10), 0) };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Layout helpers for the two-column table: sec adds a heading across both columns,
            // full adds a control across both, and pair puts a label in the left column and the
            // control in the right.
            Action<string> sec = s => { var l = new Label { Text = s.ToUpper(CultureInfo.CurrentCulture), AutoSize = true, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), ForeColor = Color.FromArgb(143, 93, 15), Margin = new Padding(0, Dpi.Px(10), 0, Dpi.Px(3)) }; t.Controls.Add(l); t.SetColumnSpan(l, 2); };
            Action<Control> full = c => { c.Margin = new Padding(0, 2, 0, 2); t.Controls.Add(c); t.SetColumnSpan(c, 2); };
            Action<string, Control> pair = (s, c) => { t.Controls.Add(new Label { Text = s, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, Dpi.Px(5), 6, Dpi.Px(3)) }); c.Margin = new Padding(0, 2, 0, 2); t.Controls.Add(c); };
            // The checkbox starts ticked when Ctx.G(k) is above zero, and each toggle stores 1 or
            // 0 under the same key before redrawing.
            Func<string, string, CheckBox> chk = (s, k) => { var c = new CheckBox { Text = s, AutoSize = true, Checked = Ctx.G(k) > 0 }; c.CheckedChanged += (a, e) => { prj.N[k] = c.Checked ? 1 : 0; Redraw(); }; return c; };
            Func<string, decimal, decimal, int, NumericUpDown> nm = (k, mn, mx, dec) =>
            {
                // The step follows the decimal places: two or more give 0.1, one gives 0.5, zero
                // gives 1; gGap (2 places) steps by 0.1 and gDia (1 place) by 0.5.
                var n = new NumericUpDown { Minimum = mn, Maximum = mx, DecimalPlaces = dec, Increment = dec > 1 ? 0.1M : (dec == 1 ? 0.5M : 1M), Width = Dpi.Px(80), TextAlign = HorizontalAlignment.Right };
                // The stored value is clamped because NumericUpDown rejects values outside
                // Minimum..Maximum; a stored gDia of 50 shows as 30. The handler is attached only
                // afterwards, so clamping does not write back into prj.N.
                n.Value = Math.Max(mn, Math.Min(mx, (decimal)Ctx.G(k)));
                n.ValueChanged += (s, e) => { prj.N[k] = (double)n.Value; Redraw(); };
                return n;
            };

            sec("Trục số (khoảng cách theo phương X)");
            tX = new SpanTable(Views.ParseSp(prj.GridX).ToList(), true) { Dock = DockStyle.Fill };
            // Every edit in the table replaces GridX with the table's Value string, so the project
            // always holds the text form of the spacings.
            tX.Changed += () => { prj.GridX = tX.Value; Redraw(); };
            full(tX);
            sec("Trục chữ (khoảng cách theo phương Y)");
            tY = new SpanTable(Views.ParseSp(prj.GridY).ToList(), false) { Dock = DockStyle.Fill };
            tY.Changed += () => { prj.GridY = tY.Value; Redraw(); };
            full(tY);
            full(new Label { Text = "Chọn nhịp rồi bấm Sửa trục (hoặc nhấp đúp, F2) để sửa khoảng cách, Enter để xác nhận; phím Delete xóa trục.", AutoSize = true, ForeColor = Color.Gray });
            full(lblErr = new Label { AutoSize = true, ForeColor = Color.FromArgb(170, 60, 20) });

            sec("Tên trục");
            // If the stored start number does not parse as an integer, numbering starts at 1.
            int n0; if (!int.TryParse(Ctx.GS("gN0"), out n0)) n0 = 1;
            nN0 = new NumericUpDown { Minimum = 0, Maximum = 999, Value = n0, Width = Dpi.Px(80), TextAlign = HorizontalAlignment.Right };
            // The start number is stored as text in prj.S, and the X table is relabelled so its
            // axis names follow the new start.
            nN0.ValueChanged += (s, e) => { prj.S["gN0"] = ((int)nN0.Value).ToString(); tX.Relabel(); Redraw(); };
            pair("Trục số bắt đầu từ", nN0);
            tL0 = new TextBox { Text = Ctx.GS("gL0"), Width = Dpi.Px(80), CharacterCasing = CharacterCasing.Upper, MaxLength = 2 };
            // Only the letters A–Z are kept, and an empty result falls back to "A"; typing "b1"
            // becomes "B1" through the upper-case setting and is stored as "B". The box itself
            // still shows what was typed.
            tL0.TextChanged += (s, e) => { var c = new string(tL0.Text.Where(ch => ch >= 'A' && ch <= 'Z').ToArray()); prj.S["gL0"] = c == "" ? "A" : c; tY.Relabel(); Redraw(); };
            pair("Trục chữ bắt đầu từ", tL0);

            sec("Bong bóng trục");
            var fl = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
            cT = chk("Trên", "gBT"); cB = chk("Dưới", "gBB"); cL = chk("Trái", "gBL"); cR = chk("Phải", "gBR");
            foreach (var cb in new[] { cT, cB, cL, cR }) { cb.Margin = new Padding(0, 2, Dpi.Px(14), 2); fl.Controls.Add(cb); }
            full(fl);
            sec("Kích thước (DIM), đầu trục");
            cDim = chk("Ghi kích thước (DIM) lưới trục", "gDim"); full(cDim);
            var dims = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
            dims.Controls.Add(new Label { Text = "DIM phía:", AutoSize = true, Margin = new Padding(Dpi.Px(18), Dpi.Px(4), Dpi.Px(8), 2) });
            cDmT = chk("Trên", "gDmT"); cDmB = chk("Dưới", "gDmB"); cDmL = chk("Trái", "gDmL"); cDmR = chk("Phải", "gDmR");
            foreach (var cb in new[] { cDmT, cDmB, cDmL, cDmR }) { cb.Margin = new Padding(0, 2, Dpi.Px(14), 2); dims.Controls.Add(cb); }
            full(dims);
            cDC = chk("Chuỗi kích thước từng nhịp", "gDimC"); full(cDC); cDC.Margin = new Padding(Dpi.Px(18), 2, 0, 2);
            cDT = chk("Kích thước tổng", "gDimT"); full(cDT); cDT.Margin = new Padding(Dpi.Px(18), 2, 0, 2);
            // The side checkboxes and the chain and total options are enabled only while cDim is
            // ticked; the direct call applies the starting state.
            Action dimOn = () => { foreach (Control c in new Control[] { dims, cDC, cDT }) c.Enabled = cDim.Checked; };
            cDim.CheckedChanged += (s, e) => dimOn();
            dimOn();
            // A negative stored value starts the box at 0.
            nExt = new NumericUpDown { Minimum = 0, Maximum = 100000, Increment = 100, Value = (decimal)Math.Max(0, Ctx.G("gExt")), Width = Dpi.Px(90), TextAlign = HorizontalAlignment.Right };
            nExt.ValueChanged += (s, e) => { prj.N["gExt"] = (double)nExt.Value; Redraw(); };
            pair("Đầu trục ra ngoài móng (mm, 0 = tự động)", nExt);

            sec("Bóng số trục (mẫu kiến trúc, mm giấy)");
            // dec01 is the same factory as nm under another name.
            Func<string, decimal, decimal, int, NumericUpDown> dec01 = nm;
            pair("Đường kính vòng ngoài", dec01("gDia", 4, 30, 1));
            pair("Khoảng giữa hai vòng (0 = một vòng)", dec01("gGap", 0, 3, 2));
            pair("Đoạn gạch tim nhô ra", dec01("gTick", 0, 10, 1));
            pair("Cao chữ tên trục", dec01("gTxt", 1.5M, 10, 1));
            sec("Bộ layer");
            var cLay = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.Px(260) };
            cLay.Items.AddRange(new object[] { "Kết cấu (KC-TRUC, KC-KYHIEU, KC-TEXT…)", "Kiến trúc (KT-TRUC, KT-KYHIEU, KT-TENTRUC…)" });
            // Index 1 is chosen only when the stored value equals "KT" in any letter case;
            // anything else, including a missing value, selects 0.
            cLay.SelectedIndex = string.Equals(Ctx.GS("gLay"), "KT", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            // Only "KT" or "KC" is stored, and this handler does not redraw.
            cLay.SelectedIndexChanged += (s, e) => { prj.S["gLay"] = cLay.SelectedIndex == 1 ? "KT" : "KC"; };
            full(cLay);
            full(new Label { Text = "Một bộ lưới trục chung cho kiến trúc và kết cấu (lưu trong bản vẽ; MBM / MBD dùng lại). Trục lẻ: lệnh TRUC.", AutoSize = true, MaximumSize = new Size(Dpi.Px(360), 0), ForeColor = Color.DimGray });
            left.Controls.Add(t);

            var bot = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = Dpi.Px(52), FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(Dpi.Px(8)) };
            var bCancel = new Button { Text = "Hủy", Width = Dpi.Px(90), Height = Dpi.Px(30) };
            // Cancel only closes; Ok is still false, so the FormClosed handler restores the
            // earlier values.
            bCancel.Click += (s, e) => Close();
            var bOk = new Button { Text = "Chọn điểm giao trục đầu và vẽ", Width = Dpi.Px(240), Height = Dpi.Px(30), BackColor = Color.FromArgb(143, 93, 15), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            // If validation fails, the error label explains why and the form stays open with all
            // edits kept.
            bOk.Click += (s, e) => { if (!Valid()) return; Ok = true; Close(); };
            bot.Controls.Add(bCancel); bot.Controls.Add(bOk);

            Controls.Add(right); Controls.Add(left); Controls.Add(bot);
            // Because the edits went straight into the project, this rollback is what makes
            // closing without OK discard them.
            FormClosed += (s, e) => { if (!Ok) Restore(); };
            // KeyPreview lets the form see Escape even while a child control has focus.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            AcceptButton = bOk;
            // busy is cleared before the first Redraw; otherwise that call would return without
            // drawing.
            busy = false;
            Redraw();
        }

        /// <summary>
        /// The grid is rejected only when both directions have no spacings; a single row of axes in
        /// one direction passes.
        /// </summary>
        private bool Valid()
        {
            if (Views.ParseSp(prj.GridX).Length == 0 && Views.ParseSp(prj.GridY).Length == 0)
            { lblErr.Text = "Nhập ít nhất một khoảng cách trục."; return false; }
            return true;
        }

        /// <summary>
        /// Clearing before copying back also removes keys that were added during editing, not only
        /// those that changed.
        /// </summary>
        private void Restore()
        {
            prj.N.Clear();
            foreach (var kv in oldN) prj.N[kv.Key] = kv.Value;
            prj.S.Clear();
            foreach (var kv in oldS) prj.S[kv.Key] = kv.Value;
            prj.GridX = oldX;
            prj.GridY = oldY;
        }

        /// <summary>
        /// Both spacing strings are parsed again, the preview drawing is rebuilt and its view
        /// reset, and the info line is filled in. With three X spacings there are four numbered
        /// axes, AxisNum(0) to AxisNum(3), and the width shown is the sum of the three.
        /// </summary>
        private void Redraw()
        {
            if (busy) return;
            double[] xs = Views.ParseSp(prj.GridX), ys = Views.ParseSp(prj.GridY);
            // Clears any message left by Valid, so an error shows only until the next edit.
            lblErr.Text = "";
            try
            {
                // Any exception while building the grid is caught below: the preview is emptied
                // and its message is shown in the info line instead.
                pv.D = Views.Grid(xs, ys, Views.GridExt(prj));
                pv.ResetView();
                lblInfo.Text = string.Format("Lưới {0} × {1} trục (trục {2} → {3}, {4} → {5}) · kích thước {6:#,0} × {7:#,0} mm", xs.Length + 1, ys.Length + 1, Views.AxisNum(0), Views.AxisNum(xs.Length), Views.AxisChu(0), Views.AxisChu(ys.Length), xs.Sum(), ys.Sum());
            }
            catch (Exception ex)
            { pv.D = null; lblInfo.Text = "Không dựng được lưới: " + ex.Message; }
            // Repainting runs on both the success path and the error path.
            pv.Invalidate();
        }
    }
}
