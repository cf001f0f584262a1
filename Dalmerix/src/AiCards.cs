/*
 * Two Windows Forms panels for the chat feed. AiDraftBar shows a message with Keep, Drop and View
 * buttons that only raise events; Done then freezes it, and Press lets code fire the same events
 * by name. AiAuditCard lists audit groups as clickable headers that expand to their items, with
 * optional View and Fix buttons that hand handle lists or the group to listeners. SetFixing and
 * MarkFixed update a group's row while a fix runs. Both panels lay out children top to bottom in
 * Lay and set their own Height to fit, rerunning Lay on every Resize.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;

namespace TorvoLia
{
    /// <summary>Thanh "vừa vẽ" quyết Giữ/Bỏ sau mỗi lượt AI (Undo + chọn để nhận diện).</summary>
    internal class AiDraftBar : Panel
    {
        private readonly Label msg = new Label();
        private readonly Button bKeep = new Button(), bDrop = new Button(), bView = new Button();
        /// <summary>
        /// Raised by the buttons or by Press; each raise checks for null, so having no handler is
        /// fine.
        /// </summary>
        internal event Action Keep, Discard, View;
        internal AiDraftBar(string text, bool canView)
        {
            BackColor = Color.FromArgb(60, 120, 90, 30);
            Padding = new Padding(8, 6, 8, 6);
            BackColor = DtPalette.Bg; BorderStyle = BorderStyle.FixedSingle; Margin = new Padding(0, 4, 0, 6);
            msg.Text = text; msg.Font = F; msg.ForeColor = DtPalette.Fg; msg.AutoSize = true; msg.Location = new Point(8, 6);
            Mk(bKeep, "Giữ", "Giữ thay đổi (bỏ tô sáng)"); Mk(bDrop, "Bỏ", "Bỏ toàn bộ thay đổi của Claude ở lượt này (lùi Undo)"); Mk(bView, "Xem", "Chọn + phóng tới phần Claude vừa vẽ");
            // With canView false the View button is hidden, and Lay bases the height on the Keep
            // button only.
            bDrop.ForeColor = Color.FromArgb(220, 80, 70); bView.Visible = canView;
            bKeep.Click += delegate { if (Keep != null) Keep(); }; bDrop.Click += delegate { if (Discard != null) Discard(); }; bView.Click += delegate { if (View != null) View(); };
            Controls.AddRange(new Control[] { msg, bKeep, bDrop, bView });
            // Lay puts the buttons 6 px under the wrapped message at x 8, 68 and 128 (54 px wide
            // with a 6 px gap) and sets Height to the lowest visible control plus 8. The height it
            // sets raises Resize once more, but the second pass computes the same value, so the
            // layout settles.
            Resize += delegate { Lay(); };
        }
        private static readonly Font F = new Font("Segoe UI", 8.5f), FB = new Font("Segoe UI Semibold", 8.5f);
        private void Mk(Button b, string t, string tip) { b.Text = t; b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = DtPalette.Line; b.BackColor = DtPalette.Btn; b.ForeColor = DtPalette.Fg; b.Font = FB; b.Size = new Size(54, 26); b.Cursor = Cursors.Hand; new ToolTip().SetToolTip(b, tip); }
        // Giữ đáy panel sát nội dung (đổi kích thước) để không bị cắt khi bạn thu nhỏ panel.
        private void Lay() { msg.MaximumSize = new Size(Math.Max(80, Width - 20), 0); int bot = msg.Bottom + 6; bKeep.Location = new Point(8, bot); bDrop.Location = new Point(68, bot); bView.Location = new Point(128, bot); Height = (bKeep.Visible ? bKeep.Bottom : msg.Bottom) + 8; }
        // Sau khi quyết (Giữ/Bỏ): đổi chữ + ẩn nút để khỏi bấm lại được.
        internal void Done(string text) { bKeep.Visible = bDrop.Visible = bView.Visible = false; msg.Text = msg.Text + "  " + text; msg.ForeColor = DtPalette.Dim; Lay(); }
        /// <summary>
        /// Includes any text that Done appended.
        /// </summary>
        internal string Text0 { get { return msg.Text; } }
        /// <summary>
        /// "keep" raises Keep, "drop" raises Discard, and any other value, null included, raises
        /// View. Button visibility is not checked, so this still fires after Done.
        /// </summary>
        internal void Press(string op) { if (op == "keep") { if (Keep != null) Keep(); } else if (op == "drop") { if (Discard != null) Discard(); } else if (View != null) View(); }
    }

    /// <summary>List gọn ~30 nhóm self-check; bấm nhóm để mở xem từng vị trí. Trả HE → core chọn + ZoomObject.</summary>
    internal class AiAuditCard : Panel
    {
        /// <summary>
        /// The list reference given to the constructor, kept as is.
        /// </summary>
        internal readonly List<AuditGroup> Groups;
        private static readonly Font F = new Font("Segoe UI Semibold", 8.5f), FB = new Font("Segoe UI Semibold", 9f), FS = new Font("Segoe UI", 8f);
        internal event Action<IList<string>> Pick;
        internal event Action<AuditGroup> Fix;
        /// <summary>
        /// All controls for one group; Open decides whether the item labels are shown.
        /// </summary>
        private sealed class Row { public AuditGroup G; public Label Head, More; public Button BView, BFix; public bool Open; public readonly List<Label> Items = new List<Label>(); }
        /// <summary>
        /// At most 30 item labels are built per group. Items past that can only be reached through
        /// the group's View button.
        /// </summary>
        private const int MaxShow = 30;
        private readonly Label head = new Label(); private readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Lay sets Height, which raises Resize and calls Lay again. This flag turns that nested
        /// call into a no-op.
        /// </summary>
        private bool laying;
        private static Color LevelColor(string lv) { return lv == "loi" ? Color.FromArgb(220, 70, 60) : lv == "canh_bao" ? Color.FromArgb(215, 140, 20) : DtPalette.Dim; }

        internal AiAuditCard(List<AuditGroup> groups, string title)
        {
            Groups = groups;
            Margin = new Padding(0, 4, 0, 6);
            BackColor = DtPalette.Bg; BorderStyle = BorderStyle.FixedSingle;
            head.Text = title; head.Font = FB; head.ForeColor = DtPalette.Fg; head.AutoSize = true; Controls.Add(head);
            foreach (var g in groups)
            {
                var r = new Row { G = g };
                r.Head = new Label { AutoSize = true, Font = F, ForeColor = LevelColor(g.Level), Cursor = Cursors.Hand };
                r.Head.Text = "▸ [" + AiDalmerix.AuditLevelName(g.Level) + "] " + g.Title + " — " + g.Count;
                new ToolTip().SetToolTip(r.Head, g.Hint ?? "");
                // Substring(1) swaps only the arrow glyph, so the level, title, count and any ✓/✗
                // suffix from MarkFixed are kept.
                r.Head.Click += delegate { r.Open = !r.Open; r.Head.Text = (r.Open ? "▾" : "▸") + r.Head.Text.Substring(1); Lay(); };
                Controls.Add(r.Head);
                // Merges the handles of every item, including those past MaxShow, then removes
                // duplicates and caps the result at 3000. For example, items with [a,b] and [b,c]
                // give [a,b,c].
                var all = g.Items.SelectMany(it2 => it2.H).Distinct().Take(3000).ToList();
                if (all.Count > 0)
                {
                    r.BView = Mk("Xem", "Chọn + phóng tới mọi mục của nhóm");
                    r.BView.Click += delegate { if (Pick != null) Pick(all); };
                }
                // The card only raises Fix with the group. Running the fix and reporting back
                // through SetFixing and MarkFixed is up to the listener.
                if (g.Fix != null)
                {
                    r.BFix = Mk("Sửa", g.Hint);
                    r.BFix.Click += delegate { if (Fix != null) Fix(g); };
                }
                foreach (var it in g.Items.Take(MaxShow))
                {
                    // Items start hidden; Lay shows and places them only while the row is open.
                    var l = new Label { AutoSize = true, Font = FS, ForeColor = DtPalette.Fg, Cursor = it.H.Count > 0 ? Cursors.Hand : Cursors.Default,
                        Text = "• " + it.Msg, Visible = false };
                    if (it.H.Count > 0)
                    {
                        l.Click += delegate { if (Pick != null) Pick(it.H); };
                        new ToolTip().SetToolTip(l, "Bấm để chọn + phóng tới");
                    }
                    r.Items.Add(l); Controls.Add(l);
                }
                // Uses g.Count, not the number of items. A count of 45 gives "còn 15".
                if (g.Count > MaxShow) { r.More = new Label { AutoSize = true, Font = FS, ForeColor = DtPalette.Dim, Visible = false, Text = "… còn " + (g.Count - MaxShow) + " mục (Xem để chọn hết)" }; Controls.Add(r.More); }
                rows.Add(r);
            }
            Resize += delegate { Lay(); };
        }
        /// <summary>
        /// Unlike the draft bar's Mk, this one adds the button to Controls itself.
        /// </summary>
        private Button Mk(string t, string tip) { var b = new Button { Text = t, FlatStyle = FlatStyle.Flat, BackColor = DtPalette.Btn, ForeColor = DtPalette.Fg, Font = F, Size = new Size(46, 24), Cursor = Cursors.Hand }; b.FlatAppearance.BorderColor = DtPalette.Line; new ToolTip().SetToolTip(b, tip ?? ""); Controls.Add(b); return b; }
        internal void SetFixing(AuditGroup g) { var r = rows.FirstOrDefault(x => x.G == g); if (r != null && r.BFix != null) { r.BFix.Enabled = false; r.BFix.Text = "…"; } }
        /// <summary>
        /// Appends "✓ msg". On failure the marker becomes ✗ and the Fix button stays visible and
        /// re-enabled for another try. On success the button is hidden, which frees its 50 px for
        /// the header in Lay.
        /// </summary>
        internal void MarkFixed(AuditGroup g, string msg, bool ok) { var r = rows.FirstOrDefault(x => x.G == g); if (r == null) return; if (r.BFix != null) { r.BFix.Visible = !ok; r.BFix.Enabled = true; r.BFix.Text = "Sửa"; } r.Head.Text += "  ✓ " + msg; if (!ok) r.Head.Text = r.Head.Text.Replace("  ✓ ", "  ✗ "); Lay(); }
        private void Lay()
        {
            if (laying) return; laying = true;
            try
            {
                // Leaves 18 px for border and margins, never below 120.
                int w = Math.Max(120, Width - 18); int y = 6;
                head.MaximumSize = new Size(w, 0); head.Location = new Point(8, y); y = head.Bottom + 6;
                foreach (var r in rows)
                {
                    // Reserves 50 px per visible button so the header text wraps before it runs
                    // under them.
                    int nb = (r.BView != null ? 50 : 0) + ((r.BFix != null && r.BFix.Visible) ? 50 : 0);
                    r.Head.MaximumSize = new Size(Math.Max(60, w - nb - 4), 0);
                    r.Head.Location = new Point(8, y + 4);
                    // Buttons are right-aligned from Width-10 with Fix rightmost. At Width 300,
                    // Fix sits at x 244 and View at 194.
                    int x = Width - 10;
                    if (r.BFix != null && r.BFix.Visible) { x -= 46; r.BFix.Location = new Point(x, y); x -= 4; }
                    if (r.BView != null) { x -= 46; r.BView.Location = new Point(x, y); }
                    // Each row is at least 28 px tall, so the 24 px buttons fit even under a
                    // one-line header.
                    y = Math.Max(r.Head.Bottom + 4, y + 28);
                    foreach (var l in r.Items) { l.Visible = r.Open; if (r.Open) { l.MaximumSize = new Size(Math.Max(60, w - 16), 0); l.Location = new Point(22, y); y = l.Bottom + 2; } }
                    if (r.More != null) { r.More.Visible = r.Open; if (r.Open) { r.More.Location = new Point(22, y); y = r.More.Bottom + 2; } }
                }
                Height = y + 6;
            }
            finally { laying = false; }
        }
    }
}
