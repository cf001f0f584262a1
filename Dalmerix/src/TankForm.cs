/*
 * Dialog that collects the parameters of a septic tank (kind 0) or a water tank (kind 1), shows a
 * live preview with sizing notes, and stores the resulting TankP in P when closed with OK. The
 * constructor lays out a scrolling input grid, a preview pane and a button bar. Show loads
 * defaults and then per-kind remembered values, Read turns the controls back into a TankP, and
 * Rebuild re-enables fields and regenerates the preview through TankGen. A busy flag stops
 * code-driven filling from rebuilding once per field, and Remember stores each kind's inputs under
 * its own key prefix so switching kinds keeps both sets.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace TorvoLia {
    // Nhập nhanh cho bể phốt / bể nước: để nguyên mẫu, chỉ chỉnh hoặc bấm Tự tính
    public class TankForm : Form {
        /// <summary>
        /// Assigned from the inputs only when the form closes with DialogResult.OK; this class sets
        /// it nowhere else.
        /// </summary>
        public TankP P;
        /// <summary>
        /// Caller's scale, passed unchanged to TankGen.Build on every rebuild.
        /// </summary>
        readonly double S;
        /// <summary>
        /// Clamped to 0 or 1 by Show; stays -1 until the first Show, which makes Remember a no-op
        /// before anything is loaded.
        /// </summary>
        int curKind = -1;
        /// <summary>
        /// Starts true so nothing rebuilds while the constructor creates controls; Fill, Show and
        /// Rebuild use it to swallow the change events raised while fields are set from code.
        /// </summary>
        bool busy = true;
        ComboBox cKind, cWall, cLayout;
        TextBox tCham, tPeople, tQ, tDays, tMonths, tVmin;
        TextBox tB, tHn, tFb, tL1, tL2, tL3;
        TextBox tTw, tTp, tTb, tTc, tTl, tExt;
        TextBox tMh, tDin, tDout, tDv;
        TextBox tScale, tZc, tTx, tConc, tMortar;
        CheckBox kAuto, kFilter, kSteel;
        Preview pv;
        Label lblInfo;
        Label lQ, lDays, lDin, lDout, lL1, lL2, lL3;
        static readonly Color Brown = Color.FromArgb(0x8F, 0x5D, 0x0F);

        /// <summary>
        /// Every title given to the form, including the constructor's, passes through Brand.Title
        /// first.
        /// </summary>
        public override string Text { get { return base.Text; } set { base.Text = Brand.Title(value); } }
        public TankForm(double scale, int kind) {
            S = scale;
            // Automatic scaling is off, so all sizes and margins come from the Dpi.Px values
            // below.
            AutoScaleMode = AutoScaleMode.None;
            Text = "Chi tiết bể phốt / bể nước";
            Font = new Font("Segoe UI", 9f); Size = new Size(Dpi.Px(1220), Dpi.Px(820));
            MinimumSize = new Size(Dpi.Px(900), Dpi.Px(560));
            StartPosition = FormStartPosition.CenterScreen; ShowInTaskbar = false; KeyPreview = true; MinimizeBox = false;
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(Dpi.Px(10)) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dpi.Px(440)));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);
            var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true,
                Padding = new Padding(0, 0, Dpi.Px(10), 0) };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dpi.Px(240)));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.Controls.Add(t, 0, 0);
            // Adds an uppercase section heading spanning both grid columns.
            Action<string> Head = s => {
                var l = new Label { Text = s.ToUpper(CultureInfo.CurrentCulture), AutoSize = true,
                    Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Brown, Margin = new Padding(0, Dpi.Px(8), 0, Dpi.Px(2)) };
                t.Controls.Add(l); t.SetColumnSpan(l, 2);
            };
            // Puts a label and its control into the next two cells of the two-column grid, so rows
            // fill in call order; the label is returned for captions that Show or Rebuild rewrite
            // later.
            Func<string, Control, Label> Row = (s, c) => {
                var l = new Label { Text = s, AutoSize = true, Margin = new Padding(0, Dpi.Px(6), 0, 0) };
                t.Controls.Add(l);
                c.Dock = DockStyle.Fill; c.Margin = new Padding(0, Dpi.Px(2), 0, Dpi.Px(2));
                t.Controls.Add(c);
                return l;
            };
            Func<TextBox> Bx = () => new TextBox();
            Head("Loại bể");
            cKind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            cKind.Items.AddRange(TankP.Kinds);
            Row("Loại", cKind);
            tCham = Bx(); Row("Số ngăn (bể phốt 2–3)", tCham);
            cLayout = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            cLayout.Items.AddRange(TankP.Layouts);
            Row("Bố trí 3 ngăn", cLayout);
            Head("Dung tích");
            kAuto = new CheckBox { Text = "Tự tính kích thước theo số người", AutoSize = true,
                Margin = new Padding(0, Dpi.Px(4), 0, 0) };
            t.Controls.Add(kAuto); t.SetColumnSpan(kAuto, 2);
            tPeople = Bx(); Row("Số người sử dụng", tPeople);
            tQ = Bx(); lQ = Row("Nước thải vào bể (l/người.ngđ)", tQ);
            tDays = Bx(); lDays = Row("Thời gian lưu nước (ngày)", tDays);
            tMonths = Bx(); Row("Chu kỳ hút cặn (tháng)", tMonths);
            tVmin = Bx(); Row("Dung tích tối thiểu áp dụng (m³)", tVmin);
            Head("Kích thước lòng bể (mm)");
            tB = Bx(); Row("Rộng lòng (tự tính: tối đa)", tB);
            tHn = Bx(); Row("Chiều sâu lớp nước", tHn);
            tFb = Bx(); Row("Khoảng không trên mặt nước", tFb);
            tL1 = Bx(); lL1 = Row("Dài ngăn 1 (khi không tự tính)", tL1);
            tL2 = Bx(); lL2 = Row("Dài ngăn 2", tL2);
            tL3 = Bx(); lL3 = Row("Dài ngăn 3", tL3);
            kFilter = new CheckBox { Text = "Ngăn lọc có vật liệu lọc (đá, sỏi, cát)", AutoSize = true,
                Margin = new Padding(0, Dpi.Px(4), 0, 0) };
            t.Controls.Add(kFilter); t.SetColumnSpan(kFilter, 2);
            Head("Kết cấu (mm)");
            cWall = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            cWall.Items.AddRange(TankP.Walls);
            Row("Tường", cWall);
            tTw = Bx(); Row("Tường ngoài dày", tTw);
            tTp = Bx(); Row("Vách ngăn dày", tTp);
            tTb = Bx(); Row("Đáy BTCT dày", tTb);
            tTc = Bx(); Row("Nắp BTCT dày", tTc);
            tTl = Bx(); Row("Bê tông lót dày", tTl);
            tExt = Bx(); Row("Đáy mở rộng ra ngoài tường", tExt);
            tConc = Bx(); Row("Mác bê tông", tConc);
            tMortar = Bx(); Row("Mác vữa", tMortar);
            kSteel = new CheckBox { Text = "Vẽ kèm chi tiết thép bể", AutoSize = true,
                Margin = new Padding(0, Dpi.Px(9), Dpi.Px(18), 0) };
            Head("Ống, nắp thăm (mm)");
            tMh = Bx(); Row("Nắp thăm (cạnh)", tMh);
            tDin = Bx(); lDin = Row("Ø ống vào", tDin);
            tDout = Bx(); lDout = Row("Ø ống ra", tDout);
            tDv = Bx(); Row("Ø ống thông hơi", tDv);
            Head("Thể hiện");
            tScale = Bx(); Row("Tỉ lệ chi tiết 1:", tScale);
            tZc = Bx(); Row("Cao độ mặt nắp (mm, ±0 = 0)", tZc);
            tTx = Bx(); Row("Cao chữ (mm giấy)", tTx);
            var bar = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Fill, Margin = new Padding(0, Dpi.Px(8), 0, 0) };
            var ok = new Button { Text = "Đồng ý — chọn điểm đặt", Width = Dpi.Px(190), Height = Dpi.Px(32),
                BackColor = Brown, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.OK };
            ok.FlatAppearance.BorderColor = Brown;
            var cancel = new Button { Text = "Hủy", Width = Dpi.Px(90), Height = Dpi.Px(32), DialogResult = DialogResult.Cancel };
            var reset = new Button { Text = "Về mặc định", AutoSize = true, Height = Dpi.Px(32) };
            // The bar flows right to left, so the first control added sits rightmost: Cancel, then
            // OK, then reset, with the steel checkbox at the far left.
            bar.Controls.Add(cancel); bar.Controls.Add(ok); bar.Controls.Add(reset); bar.Controls.Add(kSteel);
            new ToolTip { AutoPopDelay = 20000 } .SetToolTip(kSteel,
                "Vẽ xong bể thì tạo / cập nhật cấu kiện kết cấu \"Bể ngầm\" (BP1, BN1…) cùng kích thước"
                + "\nvà vẽ chi tiết thép: mặt cắt 1-1, 2-2, 3-3, mặt bằng thép đáy, thép nắp, bảng thống kê."
                + "\nSửa đường kính, bước thép: QLBE; vẽ lại: CTBE.");
            root.Controls.Add(bar, 0, 1); root.SetColumnSpan(bar, 2);
            AcceptButton = ok; CancelButton = cancel;
            // xem trước dán bên phải
            var right = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            right.Controls.Add(new Label {
                Text = "XEM TRƯỚC (lăn chuột: phóng, kéo: dời, nháy đúp: về đầu)", AutoSize = true,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Brown,
                Margin = new Padding(0, 0, 0, Dpi.Px(4)) }, 0, 0);
            pv = new Preview { Dock = DockStyle.Fill }; right.Controls.Add(pv, 0, 1);
            // The preview reads and writes values through the input grid itself via these
            // delegates.
            pv.Params = () => Preview.GridParams(t);
            pv.Apply = (p, v) => Preview.GridApply(t, p, v);
            lblInfo = new Label { AutoSize = true, MaximumSize = new Size(Dpi.Px(720), 0),
                Margin = new Padding(0, Dpi.Px(6), 0, 0) };
            right.Controls.Add(lblInfo, 0, 2);
            root.Controls.Add(right, 1, 0);

            // Runs before any handler is attached, so initial loading triggers none of them; Show
            // ends with a single Rebuild.
            Show(kind);
            // The old kind's inputs are saved first, while curKind still holds the old kind, and
            // only then does Show load the new one.
            cKind.SelectedIndexChanged += (s, e) => {
                if (busy) return; Remember(); Show(cKind.SelectedIndex); };
            // Fill keeps busy set while writing the defaults, so only the explicit Rebuild after
            // it redraws.
            reset.Click += (s, e) => { Fill(TankP.Defaults(curKind)); Rebuild(); };
            foreach (var b in Boxes().Values) b.TextChanged += (s, e) => Rebuild();
            cWall.SelectedIndexChanged += (s, e) => Rebuild();
            cLayout.SelectedIndexChanged += (s, e) => Rebuild();
            foreach (var b in new[] { kAuto, kFilter }) b.CheckedChanged += (s, e) => Rebuild();
            // Only an OK close reads the result and saves the inputs; any other close does
            // neither.
            FormClosing += (s, e) => { if (DialogResult == DialogResult.OK) { P = Read(); Remember(); } };
        }

        /// <summary>
        /// Maps each text field to the key suffix used by Show and Remember, so a box listed here
        /// is persisted and triggers Rebuild; Fill and Read still handle each field separately.
        /// </summary>
        Dictionary<string, TextBox> Boxes() {
            return new Dictionary<string, TextBox> {
                { "cham", tCham }, { "people", tPeople }, { "q", tQ }, { "days", tDays }, { "months", tMonths },
                { "vmin", tVmin }, { "b", tB }, { "hn", tHn }, { "fb", tFb }, { "l1", tL1 }, { "l2", tL2 },
                { "l3", tL3 }, { "tw", tTw }, { "tp", tTp }, { "tb", tTb }, { "tc", tTc }, { "tl", tTl },
                { "ext", tExt }, { "mh", tMh }, { "din", tDin }, { "dout", tDout }, { "dv", tDv },
                { "scale", tScale }, { "zc", tZc }, { "tx", tTx }, { "conc", tConc }, { "mortar", tMortar } };
        }
        /// <summary>
        /// At most three decimals, dot separator, no trailing zeros: 2.5 gives "2.5", 1200 gives
        /// "1200", 0.12345 gives "0.123".
        /// </summary>
        static string F(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        static double Num(TextBox t, double def) {
            double v;
            // A comma counts as the decimal point, so "2,5" reads as 2.5; "1,000.5" becomes
            // "1.000.5", fails, and falls back to def, as does an empty box.
            return double.TryParse(t.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def;
        }
        /// <summary>
        /// Clears busy at the end, so callers that must keep suppressing events set it again
        /// afterwards, as Show does.
        /// </summary>
        void Fill(TankP d) {
            busy = true;
            tCham.Text = d.Cham.ToString(CultureInfo.InvariantCulture); tPeople.Text = d.People.ToString(CultureInfo.InvariantCulture);
            tQ.Text = F(d.Q); tDays.Text = F(d.Days); tMonths.Text = F(d.Months); tVmin.Text = F(d.Vmin);
            tB.Text = F(d.B); tHn.Text = F(d.Hn); tFb.Text = F(d.Fb);
            tL1.Text = F(d.L1); tL2.Text = F(d.L2); tL3.Text = F(d.L3);
            tTw.Text = F(d.Tw); tTp.Text = F(d.Tp); tTb.Text = F(d.Tb); tTc.Text = F(d.Tc); tTl.Text = F(d.Tl);
            tExt.Text = F(d.Ext); tMh.Text = F(d.Mh); tDin.Text = F(d.Din); tDout.Text = F(d.Dout); tDv.Text = F(d.Dvent);
            tScale.Text = F(d.Scale); tZc.Text = F(d.Zc); tTx.Text = F(d.TxtH);
            tConc.Text = d.Conc; tMortar.Text = d.Mortar;
            cWall.SelectedIndex = d.WallMat; cLayout.SelectedIndex = d.Layout;
            kAuto.Checked = d.Auto; kFilter.Checked = d.Filter; kSteel.Checked = d.Steel;
            busy = false;
        }
        /// <summary>
        /// Show selects the kind and loads its saved state, then Fill overwrites everything with d
        /// before one Rebuild.
        /// </summary>
        public void Preset(TankP d) {
            Show(d.Kind); Fill(d); busy = false; Rebuild();
        }
        void Show(int kind) {
            busy = true;
            // Out-of-range kinds are clamped: 5 becomes 1, -3 becomes 0.
            curKind = Math.Max(0, Math.Min(1, kind));
            cKind.SelectedIndex = curKind;
            Fill(TankP.Defaults(curKind)); string p = "be" + curKind + "_";
            // Fill has just cleared busy; without setting it again each loaded field would rebuild
            // the preview.
            busy = true;
            // Keys join the kind prefix and field name, e.g. "be0_people" versus "be1_people", so
            // each kind keeps its own remembered inputs; loaded values override the defaults just
            // filled.
            foreach (var b in Boxes()) UiMem.Load(p + b.Key, b.Value);
            UiMem.Load(p + "wall", cWall); UiMem.Load(p + "layout", cLayout);
            UiMem.Load(p + "auto", kAuto); UiMem.Load(p + "filter", kFilter); UiMem.Load(p + "steel", kSteel);
            // For kind 1 the same fields are relabelled as water use per person, storage days,
            // float-valve supply pipe and pump suction pipe.
            bool ngam = curKind == 0;
            lQ.Text = ngam ? "Nước thải vào bể (l/người.ngđ)" : "Tiêu chuẩn dùng nước (l/người.ngđ)";
            lDays.Text = ngam ? "Thời gian lưu nước (ngày)" : "Số ngày dự trữ";
            lDin.Text = ngam ? "Ø ống vào, ống thông ngăn" : "Ø ống cấp (có van phao)";
            lDout.Text = ngam ? "Ø ống ra" : "Ø ống hút bơm";
            busy = false; Rebuild();
        }
        /// <summary>
        /// Also records the kind itself as "be_kind".
        /// </summary>
        void Remember() {
            if (curKind < 0) return;
            string p = "be" + curKind + "_";
            foreach (var b in Boxes()) UiMem.Save(p + b.Key, b.Value);
            UiMem.Save(p + "wall", cWall); UiMem.Save(p + "layout", cLayout);
            UiMem.Save(p + "auto", kAuto); UiMem.Save(p + "filter", kFilter); UiMem.Save(p + "steel", kSteel);
            UiMem.Set("be_kind", curKind.ToString(CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Any field whose text does not parse takes the current kind's default.
        /// </summary>
        TankP Read() {
            var d = TankP.Defaults(curKind);
            var p = new TankP();
            // Counts are rounded, so a chamber count typed as 2.6 becomes 3.
            p.Kind = curKind; p.Cham = (int)Math.Round(Num(tCham, d.Cham)); p.People = (int)Math.Round(Num(tPeople, d.People));
            // A layout combo with no selection (-1) reads as layout 0.
            p.Auto = kAuto.Checked; p.Filter = kFilter.Checked; p.WallMat = cWall.SelectedIndex; p.Layout = Math.Max(0, cLayout.SelectedIndex); p.Steel = kSteel.Checked;
            p.Q = Num(tQ, d.Q); p.Days = Num(tDays, d.Days); p.Months = Num(tMonths, d.Months); p.Vmin = Num(tVmin, d.Vmin);
            p.B = Num(tB, d.B); p.Hn = Num(tHn, d.Hn); p.Fb = Num(tFb, d.Fb); p.L1 = Num(tL1, d.L1); p.L2 = Num(tL2, d.L2); p.L3 = Num(tL3, d.L3);
            p.Tw = Num(tTw, d.Tw); p.Tp = Num(tTp, d.Tp); p.Tb = Num(tTb, d.Tb); p.Tc = Num(tTc, d.Tc); p.Tl = Num(tTl, d.Tl); p.Ext = Num(tExt, d.Ext);
            p.Mh = Num(tMh, d.Mh); p.Din = Num(tDin, d.Din); p.Dout = Num(tDout, d.Dout); p.Dvent = Num(tDv, d.Dvent);
            p.Scale = Num(tScale, d.Scale); p.Zc = Num(tZc, d.Zc); p.TxtH = Num(tTx, d.TxtH);
            p.Conc = tConc.Text.Trim(); p.Mortar = tMortar.Text.Trim();
            return p;
        }
        void Rebuild() {
            if (busy) return;
            var p = Read(); bool phot = p.Kind == 0;
            // Headcount sizing uses people, flow, days and minimum volume, and only the septic
            // tank also uses the desludging period; manual mode uses chamber lengths, each enabled
            // only up to the chamber count, e.g. 2 chambers enable L1 and L2 but not L3.
            tMonths.Enabled = phot && p.Auto;
            tPeople.Enabled = tQ.Enabled = tDays.Enabled = tVmin.Enabled = p.Auto;
            tL1.Enabled = !p.Auto; tL2.Enabled = !p.Auto && p.Cham >= 2; tL3.Enabled = !p.Auto && p.Cham >= 3;
            // Chamber count, filter and layout apply only to the septic tank, the last two only
            // with exactly 3 chambers.
            kFilter.Enabled = phot && p.Cham == 3; tCham.Enabled = phot; cLayout.Enabled = phot && p.Cham == 3;
            // Septic tank, 3 chambers, layout 1: the first length becomes the storage chamber, the
            // second covers settling and filter, and the third is disabled.
            bool kho = phot && p.Cham == 3 && p.Layout == 1;
            lL1.Text = kho ? "Dài ngăn chứa (khi không tự tính)" : "Dài ngăn 1 (khi không tự tính)";
            lL2.Text = kho ? "Dài ngăn lắng, ngăn lọc" : "Dài ngăn 2";
            if (kho) tL3.Enabled = false;
            // An exception from generating the tank shows as error text instead of propagating;
            // the preview keeps its previous drawing.
            try {
                var o = TankGen.Build(p, S);
                pv.D = TankGen.Preview(o); pv.Invalidate();
                // Rust-colored text when TankGen reports warnings, green otherwise; each warning
                // gets a warning mark after the info lines, or a single "sizes reasonable" line is
                // added when there are none.
                lblInfo.ForeColor = o.Warn.Count > 0 ? Color.FromArgb(0xB4, 0x3C, 0x14) : Color.FromArgb(0x28, 0x5A, 0x28);
                lblInfo.Text = string.Join("\n", o.Info.ToArray()) + (o.Warn.Count > 0 ? "\n⚠ " + string.Join("\n⚠ ", o.Warn.ToArray()) : "\n✓ Kích thước hợp lý.");
            } catch (Exception ex) { lblInfo.Text = "Lỗi: " + ex.Message; }
        }
    }
}
