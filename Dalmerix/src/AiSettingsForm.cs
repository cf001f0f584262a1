using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorvoLia
{
    /// <summary>
    /// Cài đặt bộ chat (⚙ của AiChatPanel): cách chạy, model, mức suy luận, khóa API, nút nhanh.
    /// Đọc từ /status; Result chỉ chứa các mục đã đổi (đổi cách chạy / model / suy luận / khóa
    /// thì bộ chat bỏ các phiên đang rảnh — /settings).
    /// </summary>
    internal class AiSettingsForm : Form
    {
        public Dictionary<string, object> Result = new Dictionary<string, object>();

        // value shown in the list → value stored in settings.json
        static readonly string[][] Backends = {
            new[] { "auto", "Tự chọn (có khóa API thì dùng API, không thì Claude Code)" },
            new[] { "cli", "Gói Claude (lệnh claude của Claude Code)" },
            new[] { "api", "Khóa API (trả theo lượt dùng)" } };
        static readonly string[][] Models = {
            new[] { "", "Mặc định" }, new[] { "opus", "Opus (mạnh nhất)" },
            new[] { "sonnet", "Sonnet (nhanh, cân bằng)" }, new[] { "haiku", "Haiku (nhanh nhất)" } };
        static readonly string[][] Efforts = {
            new[] { "", "Mặc định" }, new[] { "low", "Thấp (nhanh)" },
            new[] { "medium", "Vừa" }, new[] { "high", "Cao (kỹ, chậm hơn)" } };

        readonly ComboBox cBackend = Combo(Backends), cModel = Combo(Models), cEffort = Combo(Efforts);
        readonly TextBox tKey = new TextBox { UseSystemPasswordChar = true, Dock = DockStyle.Fill };
        readonly CheckBox kClear = new CheckBox { Text = "Xóa khóa đã lưu", AutoSize = true };
        readonly TextBox tQuick = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, WordWrap = false, Dock = DockStyle.Fill, Height = 150 };
        /// <summary>
        /// The starting values that Collect compares against.
        /// </summary>
        readonly string b0, m0, e0, q0;

        public AiSettingsForm(Dictionary<string, object> status)
        {
            Text = Brand.Title("Cài đặt Trợ lý AI");
            Font = new Font("Segoe UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(Dpi.Px(560), Dpi.Px(520));

            // When a value is missing, backend falls back to "auto" and effort to "medium".
            b0 = AiJson.Str(status, "backend", "auto"); m0 = AiJson.Str(status, "model", ""); e0 = AiJson.Str(status, "effort", "medium");
            // CR is stripped so that Collect compares text regardless of line endings. The TextBox
            // itself needs CRLF.
            q0 = (AiJson.Str(status, "quick_autocad_raw", "") ?? "").Replace("\r", "");
            Pick(cBackend, Backends, b0); Pick(cModel, Models, m0); Pick(cEffort, Efforts, e0);
            tQuick.Text = q0.Replace("\n", "\r\n");
            bool keySet = AiJson.Bool(status, "api_key_set", false);
            string cli = AiJson.Str(status, "cli", null);
            string eff = AiJson.Str(status, "effective", "none");

            var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(Dpi.Px(10)), AutoScroll = true };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dpi.Px(130)));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Row(t, "Cách chạy", cBackend);
            Row(t, "", Note("Đang dùng: " + (eff == "api" ? "khóa API" : eff == "cli" ? "gói Claude (Claude Code)" : eff == "demo" ? "chế độ thử (không gọi Claude)" : "chưa có cách chạy")
                + "  ·  Claude Code: " + (string.IsNullOrEmpty(cli) ? "chưa cài (gõ claude trong Terminal để đăng nhập gói Claude)" : cli)));
            Row(t, "Model", cModel);
            Row(t, "Mức suy luận", cEffort);
            Row(t, "Khóa API", tKey);
            Row(t, "", Note(keySet ? "Đã có khóa lưu (mã hóa theo tài khoản Windows) — để trống là giữ khóa cũ." : "Chưa có khóa. Khóa được mã hóa theo tài khoản Windows, không chép sang máy khác được."));
            // The clear option is offered only when a key is stored.
            if (keySet) Row(t, "", kClear);
            Row(t, "Nút nhanh", tQuick);
            Row(t, "", Note("Mỗi dòng một nút: Nhãn | câu gửi cho Trợ lý (\"!audit\" = soát bản vẽ, \"!sketchup\" = sang SketchUp). Xóa hết = dùng bộ nút mặc định."));

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(Dpi.Px(6)) };
            var ok = new Button { Text = "Lưu", DialogResult = DialogResult.OK, Size = new Size(Dpi.Px(90), Dpi.Px(28)) };
            var cancel = new Button { Text = "Hủy", DialogResult = DialogResult.Cancel, Size = new Size(Dpi.Px(90), Dpi.Px(28)) };
            bottom.Controls.Add(cancel); bottom.Controls.Add(ok);
            AcceptButton = ok; CancelButton = cancel;
            Controls.Add(t); Controls.Add(bottom);
            kClear.CheckedChanged += (s, e) => { tKey.Enabled = !kClear.Checked; };
            // Collect runs only on Save, so after Cancel Result stays empty.
            FormClosing += (s, e) => { if (DialogResult == DialogResult.OK) Collect(); };
        }

        // Only changed values go into Result, so the chat service keeps its sessions when nothing
        // structural changed.
        void Collect()
        {
            Result.Clear();
            // SelectedIndex is never -1 here, because Combo and Pick always select a valid entry.
            // The index maps back to the stored value.
            string b = Backends[cBackend.SelectedIndex][0], m = Models[cModel.SelectedIndex][0], e = Efforts[cEffort.SelectedIndex][0];
            if (b != b0) Result["backend"] = b;
            if (m != m0) Result["model"] = m;
            if (e != e0) Result["effort"] = e;
            // An empty api_key asks the service to delete the stored key. A blank key box leaves
            // the key alone. Clear takes precedence over typed text.
            if (kClear.Checked) Result["api_key"] = "";
            else if (tKey.Text.Trim() != "") Result["api_key"] = tKey.Text.Trim();
            string q = tQuick.Text.Replace("\r", "");
            // The comparison ignores surrounding whitespace, but when there is a change the
            // untrimmed text is sent.
            if (q.Trim() != q0.Trim()) Result["quick_autocad"] = q;
        }

        static ComboBox Combo(string[][] items)
        {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            foreach (var it in items) c.Items.Add(it[1]);
            c.SelectedIndex = 0;
            return c;
        }

        // A stored value not in the list (e.g. an older name) shows as the first entry.
        static void Pick(ComboBox c, string[][] items, string v)
        {
            // Null is treated as "", which selects "Default".
            int i = Array.FindIndex(items, x => x[0] == (v ?? ""));
            c.SelectedIndex = i >= 0 ? i : 0;
        }

        static Label Note(string s)
        {
            return new Label { Text = s, AutoSize = true, MaximumSize = new Size(Dpi.Px(390), 0), ForeColor = Color.FromArgb(100, 100, 100), Margin = new Padding(3, 0, 3, 6) };
        }

        static void Row(TableLayoutPanel t, string label, Control c)
        {
            // RowCount++ yields the old count, which becomes the new row's index.
            int r = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // An empty label leaves the first column empty for notes and extra controls.
            if (label != "") t.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 3, 3) }, 0, r);
            t.Controls.Add(c, 1, r);
        }
    }
}
