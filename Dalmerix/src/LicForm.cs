/*
 * Builds the licensing dialog as one two-column table: the machine code with a copy button, a
 * multiline box for the activation code with a paste button, a status label and a message label.
 * Activation passes the pasted text to Lic.Activate, then refreshes the status label from
 * Lic.Status and reports the outcome in the message label. Clipboard failures are swallowed
 * without feedback.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorvoLia
{
    /// <summary>Dialog nhập bản quyền: hiện mã máy (có nút Sao chép), dán đoạn mã kích hoạt, phân biệt dùng dùng thử / đã bản quyền.</summary>
    public class LicForm : Form
    {
        private readonly Label lblState;
        private readonly Label lblMsg;
        private readonly TextBox txtKey;

        /// <summary>
        /// Every assignment to Text, including the constructor's, goes through Brand.Title before
        /// reaching the base form.
        /// </summary>
        public override string Text { get { return base.Text; } set { base.Text = Brand.Title(value); } }

        /// <summary>
        /// why names the command that needs a license; null or empty leaves out the red warning
        /// row.
        /// </summary>
        public LicForm(string why)
        {
            Text = "Bản quyền";
            Font = new Font("Segoe UI", 9.5f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(Dpi.Px(12));
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            var mono = new Font("Consolas", 11);
            int w = Dpi.Px(470);
            // Column 0 has the fixed width w for labels and boxes, and column 1 autosizes to hold
            // the side buttons placed by Add.
            var g = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, w));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            if (!string.IsNullOrEmpty(why))
                Add(g, new Label { Text = "Lệnh " + why + " cần bản quyền để chạy.", AutoSize = true,
                    ForeColor = Color.Firebrick, Font = new Font(Font, FontStyle.Bold) }, null);

            // A MaximumSize height of 0 lets the label wrap at width w and grow vertically for
            // long status text.
            lblState = new Label { AutoSize = true, MaximumSize = new Size(w, 0), Font = new Font(Font, FontStyle.Bold) };
            Add(g, lblState, null);

            Add(g, new Label { Text = "Mã máy (gửi cho người bán để nhận mã kích hoạt):", AutoSize = true,
                Margin = new Padding(3, Dpi.Px(10), 3, 0) }, null);
            var txtMay = new TextBox { Text = LicCore.MachineCode(), ReadOnly = true, Font = mono, Width = w,
                BackColor = SystemColors.Window };
            var btnCopy = new Button { Text = "Sao chép", AutoSize = true };
            // Clipboard errors are caught and ignored, so a failed copy shows no message at all.
            btnCopy.Click += (s, e) => { try { Clipboard.SetText(txtMay.Text); Msg("Đã chép mã máy — dán vào Zalo / email gửi người bán.", false); } catch { } };
            Add(g, txtMay, btnCopy);

            Add(g, new Label { Text = "Mã kích hoạt (112 ký tự, dán nguyên cả đoạn):", AutoSize = true,
                Margin = new Padding(3, Dpi.Px(10), 3, 0) }, null);
            txtKey = new TextBox { Multiline = true, Font = mono, Width = w, Height = Dpi.Px(84), WordWrap = true,
                ScrollBars = ScrollBars.None };
            var btnPaste = new Button { Text = "Dán", AutoSize = true };
            // Pasting replaces the whole box with the trimmed clipboard text, and does nothing
            // when the clipboard holds no text.
            btnPaste.Click += (s, e) => { try { if (Clipboard.ContainsText()) txtKey.Text = Clipboard.GetText().Trim(); } catch { } };
            Add(g, txtKey, btnPaste);

            lblMsg = new Label { AutoSize = true, MaximumSize = new Size(w, 0) };
            Add(g, lblMsg, null);
            Add(g, new Label { Text = "Mua bản quyền: gửi mã máy ở trên qua Zalo / điện thoại 0123 456 789 để nhận mã kích hoạt.",
                AutoSize = true, MaximumSize = new Size(w, 0), ForeColor = Color.FromArgb(110, 110, 110),
                Margin = new Padding(3, Dpi.Px(8), 3, 0) }, null);

            // A RightToLeft flow puts the first-added Đóng button at the right edge, with Kích
            // hoạt to its left.
            var pnlBtn = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Fill, Margin = new Padding(0, Dpi.Px(8), 0, 0) };
            var btnClose = new Button { Text = "Đóng", AutoSize = true, DialogResult = DialogResult.Cancel };
            var btnAct = new Button { Text = "Kích hoạt", AutoSize = true };
            btnAct.Click += (s, e) => DoActivate();
            pnlBtn.Controls.Add(btnClose);
            pnlBtn.Controls.Add(btnAct);
            // The panel is added directly rather than through Add so it can span both columns, and
            // RowCount is then bumped to match.
            g.Controls.Add(pnlBtn, 0, g.RowCount);
            g.SetColumnSpan(pnlBtn, 2);
            g.RowCount++;

            Controls.Add(g);
            // txtKey leaves AcceptsReturn off, so pressing Enter inside it also triggers
            // activation.
            AcceptButton = btnAct;
            CancelButton = btnClose;
            ShowState(Lic.Status(true));
        }

        private static void Add(TableLayoutPanel g, Control c, Control right)
        {
            // Each call appends one autosized row, taking its index from RowCount and incrementing
            // it, so rows appear in call order.
            int row = g.RowCount++;
            g.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            g.Controls.Add(c, 0, row);
            if (right != null)
            {
                right.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                g.Controls.Add(right, 1, row);
            }
        }

        private void ShowState(Lic.Info i)
        {
            lblState.Text = i.Text;
            // Kind.Licensed gives green, any other kind with Ok true gives orange, and Ok false
            // gives red.
            lblState.ForeColor = i.K == Lic.Kind.Licensed ? Color.ForestGreen
                : i.Ok ? Color.DarkOrange : Color.Firebrick;
        }

        private void DoActivate()
        {
            // Blank or whitespace-only input is rejected here without calling Lic.Activate.
            if (string.IsNullOrWhiteSpace(txtKey.Text)) { Msg("Dán mã kích hoạt vào ô trên.", true); return; }
            string info;
            bool okk = Lic.Activate(txtKey.Text, out info);
            // The status is refreshed whether activation succeeded or failed.
            ShowState(Lic.Status(false));
            // On failure the info text from Activate is shown as the error; on success a fixed
            // thanks is shown and info is written through Lic.Write instead.
            Msg(okk ? "Kích hoạt thành công. Cảm ơn anh / chị đã dùng Dalmerix!" : info, !okk);
            if (okk)
            {
                // After a successful activation the key box is locked so the accepted code cannot
                // be edited.
                txtKey.ReadOnly = true;
                Lic.Write("\nDalmerix — bản quyền: " + info + "\n");
                Lic.ReloadKt();
            }
        }

        private void Msg(string s, bool err)
        {
            // err selects red text, otherwise green.
            lblMsg.ForeColor = err ? Color.Firebrick : Color.ForestGreen;
            lblMsg.Text = s;
        }
    }
}
