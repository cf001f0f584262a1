/*
 * A collapsible chat row for one tool call. It shows the tool name, a one-line argument summary
 * and a coloured status, and clicking it expands a monospace label with the full input and output.
 * The expected order is construct (status "running"), then SetInput or SetArg, then SetDone. Each
 * of these rebuilds the detail text and reruns Lay. Lay keeps the row 40 px tall when collapsed
 * and sizes it to the detail label when open.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;

namespace TorvoLia
{
    /// <summary>Một dòng hiển thị "Claude vừa dùng tool X" trong chat. Bấm là bung input+output
    /// (1 lượt gọi tool nhanh vụt qua — không đọc kịp trên timeline; card giữ lịch sử ngay trong hộp).</summary>
    internal class AiToolRow : Panel
    {
        internal readonly string Tool;
        private readonly Label name = new Label(), arg = new Label(), state = new Label(), detail = new Label();
        /// <summary>
        /// Source text for the detail label; UpdDetail joins them as input, then "→ output".
        /// </summary>
        private string inputText = "", outText = "";
        private bool open;
        private static readonly Font F = new Font("Segoe UI Semibold", 8.5f), FS = new Font("Segoe UI", 8f), FM = new Font("Consolas", 8f);
        internal AiToolRow(string tool)
        {
            Tool = tool; Height = 40; Margin = new Padding(0, 3, 0, 3); BackColor = DtPalette.Bg; Cursor = Cursors.Hand; Padding = new Padding(6, 3, 6, 3);
            name.Text = "▸ " + tool; name.Font = F; name.ForeColor = DtPalette.Fg; name.AutoSize = true; name.Location = new Point(6, 3);
            arg.Font = FS; arg.ForeColor = DtPalette.Dim; arg.AutoSize = false; arg.Location = new Point(18, 21); arg.Height = 16; arg.AutoEllipsis = true;
            state.Font = FS; state.AutoSize = true; SetState("Đang chạy…", Color.FromArgb(230, 160, 30));
            detail.Font = FM; detail.ForeColor = DtPalette.Fg; detail.AutoSize = true; detail.Visible = false; detail.Location = new Point(8, 40);
            Controls.AddRange(new Control[] { name, arg, state, detail });
            // The same handler is on the panel and three labels, so a click almost anywhere
            // toggles. Clicks on the expanded detail text do not.
            EventHandler tog = delegate { Toggle(); }; Click += tog; name.Click += tog; arg.Click += tog; state.Click += tog;
            Resize += delegate { Lay(); };
        }
        private void SetState(string t, Color c) { state.Text = t; state.ForeColor = c; Lay(); }
        private void Lay()
        {
            // Right-aligns the status 8 px from the edge but never left of x 60, so it cannot
            // cover the name.
            state.Location = new Point(Math.Max(60, Width - state.PreferredWidth - 8), 4);
            arg.Width = Math.Max(40, Width - 26);
            detail.MaximumSize = new Size(Math.Max(60, Width - 16), 0);
            // Collapsed rows are cut at 40 px, the y where detail starts.
            Height = open ? (detail.Bottom + 6) : 40;
        }
        internal void SetInput(object input)
        {
            var o = AiJson.Obj(input);
            // The summary is the "code" field if present, else the "args" array joined by spaces
            // ([1,"a"] gives "1 a"), else the whole object as JSON. A null object gives an empty
            // summary.
            string brief = o == null ? "" : o.ContainsKey("code") ? AiJson.Str(o, "code", "") : o.ContainsKey("args") ? string.Join(" ", (AiJson.Arr(o["args"]) ?? new List<object>()).Select(x => Convert.ToString(x)).ToArray()) : AiJson.Write(o);
            // Collapses newlines and runs of spaces so multi-line code fits the single 16 px line;
            // AutoEllipsis trims the rest.
            arg.Text = Regex.Replace(brief, @"\s+", " ");
            inputText = o == null ? "" : AiJson.Write(o);
            // Shows code as its raw text instead of as an escaped JSON string.
            if (o != null && o.ContainsKey("code")) inputText = AiJson.Str(o, "code", "");
            UpdDetail();
        }
        internal void SetArg(string s) { arg.Text = Regex.Replace(s ?? "", @"\s+", " "); inputText = s ?? ""; UpdDetail(); }
        internal void SetDone(bool ok, string output, bool image)
        {
            SetState(ok ? "Xong" : "Lỗi", ok ? Color.FromArgb(60, 170, 90) : Color.FromArgb(220, 70, 60));
            // Adds an "[ảnh khung nhìn]" tag in front of the output when the result was an image.
            outText = (image ? "[ảnh khung nhìn] " : "") + output;
            UpdDetail();
        }
        private void UpdDetail()
        {
            string s = (inputText != "" ? inputText : "") + (outText != "" ? "\n→ " + outText : "");
            // Caps the shown text at 3000 characters plus an ellipsis.
            detail.Text = s.Length > 3000 ? s.Substring(0, 3000) + "…" : s;
            Lay();
        }
        /// <summary>
        /// Substring(2) drops the old arrow and its space before the new one is added.
        /// </summary>
        private void Toggle() { open = !open; detail.Visible = open; name.Text = (open ? "▾ " : "▸ ") + name.Text.Substring(2); Lay(); }
    }
}
