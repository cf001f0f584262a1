/*
 * Builds the furniture tab: a fixed grid of layout command buttons at the top, then a live area
 * below that shows the state of the current FurnLive session. Whenever FurnLive.Changed fires,
 * OnChanged queues one Rebuild on the UI thread. Rebuild disposes the old live controls and
 * appends fresh rows through AddLive. With no active session it shows instructions and the preview
 * toggle. Otherwise it shows the title, info and description, navigation and option buttons that
 * send keywords through FurnLive.Send, a lock table whose checkboxes call FurnLive.SetLock, and a
 * clear-locks button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TorvoLia
{
    /// <summary>
    /// Tab ·NỘI THẤT·: danh sách lệnh bố trí nội thất và trang SỐNG hiện trạng thái của phiên bố trí
    /// (chỉ dẫn / phương án đang xem / tùy chọn / bảng khóa). Trang sống được dựng lại mỗi khi
    /// trạng thái đổi.
    /// </summary>
    class FurnPane : PaneBase
    {
        // Bọc toàn bộ nội dung sống của tab để dựng lại bằng Suspend/Resume.
        private readonly TableLayoutPanel live;
        /// <summary>
        /// True from the moment a rebuild is queued with BeginInvoke until it runs, so a burst of
        /// Changed events produces a single Rebuild.
        /// </summary>
        private bool pending;

        public FurnPane()
        {
            live = new TableLayoutPanel
            {
                ColumnCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            live.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            Add(Banner("Nội thất"));
            Section("LỆNH BỐ TRÍ");
            // Thêm cả các lệnh BT* có trong ArchRibbon nhưng thuộc panel khác
            var bt = ArchRibbon.List.Where(i => i.Panel == "Nội thất").Select(i => i.Cmd).Distinct().ToList();
            // Commands from BtCmds come after the panel's own commands, in BtCmds order; each is
            // added only if ArchRibbon has an entry for it and it is not already listed.
            foreach (var c in BtCmds)
                if (!bt.Contains(c) && ArchRibbon.List.Any(i => i.Cmd == c)) bt.Add(c);
            // First cannot fail here because every command in bt either came from ArchRibbon.List
            // or passed the Any check; line breaks in ribbon captions become spaces, and the
            // buttons are laid out in 2 columns.
            Buttons(bt.Select(c => { var it = ArchRibbon.List.First(i => i.Cmd == c);
                return Cmd(it.Text.Replace("\n", " "), c, "Nội thất"); }), 2);

            Add(live);
            // The live area is filled once before subscribing, so the tab has content even if
            // Changed never fires.
            Rebuild();
            FurnLive.Changed += OnChanged;
            // Unsubscribing on dispose stops FurnLive from calling back into a disposed pane.
            Disposed += delegate { FurnLive.Changed -= OnChanged; };
        }

        // Plugin gọi từ bất kỳ thread nào → dồn về UI thread rồi mới vẽ lại.
        private void OnChanged()
        {
            // Returns early when a rebuild is already queued, or when the pane is disposed.
            if (pending || IsDisposed) return;
            pending = true;
            // BeginInvoke needs a window handle, so before the handle exists the rebuild runs
            // directly. pending is cleared before Rebuild so a change raised during the rebuild
            // can queue another one.
            if (IsHandleCreated) BeginInvoke(new Action(delegate { pending = false; Rebuild(); }));
            else { pending = false; Rebuild(); }
        }

        /// <summary>Nhãn dòng chữ của mục sống (tự xuống dòng theo bề ngang tab).</summary>
        private Label Text2(string t, Color c, Font f = null)
        {
            return new Label
            {
                Text = t,
                ForeColor = c,
                Font = f ?? DtPalette.F,
                AutoSize = true,
                MaximumSize = new Size(Math.Max(260, ClientSize.Width - 24), 0),
                Margin = new Padding(4, 2, 4, 2)
            };
        }

        /// <summary>Thêm một control vào cuối trang sống (một hàng mới của TableLayout).</summary>
        private void AddLive(Control c)
        {
            // RowCount is raised first so the new row index is RowCount-1; after Rebuild resets
            // RowCount to 0, the first control lands in row 0.
            live.RowCount++;
            live.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            live.Controls.Add(c, 0, live.RowCount - 1);
        }

        /// <summary>Một hàng tiêu đề trong trang sống (Dock=Fill: bám đủ bề ngang tab).</summary>
        private Label Head(string t)
        {
            return new Label
            {
                Text = t, Font = DtPalette.FB, ForeColor = DtPalette.Fg, BackColor = DtPalette.Head,
                Height = 24, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(6, 0, 0, 0), Margin = new Padding(0, 8, 0, 4),
                AutoSize = false, Dock = DockStyle.Fill
            };
        }

        /// <summary>Xếp các control thành lưới <c>cols</c> cột (fill ngang tab).</summary>
        private TableLayoutPanel Grid(IEnumerable<Control> cs, int cols)
        {
            var list = cs.ToList();
            var t = new TableLayoutPanel
            {
                ColumnCount = cols, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0), Dock = DockStyle.Fill
            };
            for (int i = 0; i < cols; i++) t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / cols));
            // Ceiling division: 5 controls in 2 columns give 3 rows, and control 4 goes to column
            // 4%2=0, row 4/2=2. An empty list gives 0 rows; cols must be positive.
            int r = (list.Count + cols - 1) / cols;
            t.RowCount = r;
            for (int i = 0; i < r; i++) t.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            for (int i = 0; i < list.Count; i++) t.Controls.Add(list[i], i % cols, i / cols);
            return t;
        }

        private PButton Nav(string text, string glyph, uint color, string kw, string tip)
        {
            // The top byte of color is alpha, so the 0xff… constants passed in are opaque ARGB
            // colors.
            var b = new PButton { Text = text, Glyph = glyph, Tint = System.Drawing.Color.FromArgb((int)color) };
            // The button only sends its keyword; the tab redraws when FurnLive raises Changed.
            b.Click += delegate { FurnLive.Send(kw); };
            Tip.SetToolTip(b, tip);
            return b;
        }

        // ---------- Dựng lại trạng thái của plugin nội thất ----------
        private void Rebuild()
        {
            if (IsDisposed) return;
            SuspendLayout();
            live.SuspendLayout();
            // Controls are collected before Clear and disposed afterwards, because removing a
            // control from a collection does not dispose it.
            var old = live.Controls.Cast<Control>().ToList();
            live.Controls.Clear();
            live.RowStyles.Clear();
            // RowStyles and RowCount are reset so AddLive starts again from row 0.
            live.RowCount = 0;
            foreach (var c in old) c.Dispose();
            var teal = ArchRibbon.ColorOf("Nội thất");
            // The placeholder is shown when the session is inactive or its Ui flag is off.
            if (!FurnLive.Active || !FurnLive.Ui)
            {
                AddLive(Head("PHƯƠNG ÁN"));
                AddLive(Text2("Bấm một lệnh bố trí ở trên rồi bấm vào giữa phòng: các phương án hiện ở đây và ở khung xem trước bên cạnh. Chọn được món ưng ý thì tích \"Mẫu\" (giữ mẫu / cỡ) hoặc \"Vị trí\" (món đứng yên) — bấm Tiếp chỉ đổi các món còn lại.", DtPalette.Dim));
                AddLive(PreviewToggle());
            }
            else
            {
                // --- Chỉ dẫn sống ---
                AddLive(Head(FurnLive.Title));
                AddLive(Text2(FurnLive.Info, DtPalette.Fg, DtPalette.FB));
                // The change line appears only when Change is non-empty.
                if (FurnLive.Change != "")
                    AddLive(Text2("Thay đổi: " + FurnLive.Change, System.Drawing.Color.FromArgb(255, 80, 200, 235)));
                AddLive(Text2(FurnLive.Desc, DtPalette.Dim));
                // --- Nút điều khiển: đổi phương án / đặt / bỏ qua ---
                AddLive(Grid(new Control[]
                {
                    Nav("Trước",         "◀", teal,            "Truoc", "Phương án / cách đặt trước (Truoc)"),
                    Nav("Tiếp",          "▶", teal,            "Tiep",  "Phương án / cách đặt tiếp theo (Tiep) — giữ các món đã tích"),
                    Nav("Đặt vào bản vẽ","✓", 0xff2e9e5b,      "Chon",  "Đặt phương án đang xem (Chon), rồi bấm phòng tiếp theo"),
                    Nav("Bỏ qua phòng",  "✕", 0xffb04a4a,      "Huy",   "Bỏ qua phòng này (Huy)")
                }, 2));
                // Each option is a pair: Item1 is the keyword sent on click, Item2 is the button
                // caption.
                if (FurnLive.Options.Count > 0)
                    AddLive(Grid(FurnLive.Options.Select(op =>
                        (Control)Nav(op.Item2, "≡", 0xff6b7b93,
                            op.Item1, "Đổi tùy chọn (" + op.Item1 + "): dựng lại các phương án")), 2));
                // --- Bảng khóa: tích = giữ lại lần Tiếp sau (mẫu/cỡ hoặc vị trí). ---
                AddLive(Head("ĐỒ TRONG PHÒNG — GIỮ KHI BẤM TIẾP"));
                AddLive(RowTable());
                AddLive(Text2("Mẫu: Tiếp không đổi mẫu / cỡ món đó. Vị trí: món đứng yên, Tiếp chỉ đổi các món còn lại. Bấm tên món = tô sáng trên khung xem trước; bấm đúp món trên khung xem trước = giữ / bỏ giữ vị trí. Màu: cam giữ vị trí, xanh lá giữ mẫu.", DtPalette.Dim));
                var bk = new List<Control>();
                // The clear button appears only when at least one lock exists.
                if (FurnLive.Locks.Count > 0)
                    bk.Add(Nav("Bỏ hết khóa", "○", 0xff6b7b93, "Capnhat", "Bỏ mọi ô đã tích"));
                if (bk.Count > 0)
                {
                    ((PButton)bk[0]).Click += delegate { FurnLive.ClearLocks(); };
                    AddLive(Grid(bk, 2));
                }
                AddLive(PreviewToggle());
            }
            // Layout resumes in the reverse order of suspension: inner panel first, then the pane.
            live.ResumeLayout();
            ResumeLayout();
        }

        /// <summary>Nút bật / tắt khung xem trước bên cạnh.</summary>
        private CheckBox PreviewToggle()
        {
            var ck = new CheckBox
            {
                Text = "Hiện khung xem trước bên cạnh bảng",
                Checked = FurnView.Enabled,
                AutoSize = true,
                FlatStyle = FlatStyle.Flat,
                ForeColor = DtPalette.Fg,
                BackColor = DtPalette.Bg,
                Margin = new Padding(4, 8, 4, 4)
            };
            // The preference is stored first; checking opens the preview only during an active
            // session, while unchecking always closes it.
            ck.CheckedChanged += delegate
            {
                FurnView.Enabled = ck.Checked;
                if (ck.Checked && FurnLive.Active) FurnView.Open();
                else if (!ck.Checked) FurnView.Close();
            };
            return ck;
        }

        /// <summary>
        /// Bảng món trong phòng: món | cỡ | mẫu | vị trí. Bấm tên món để tô sáng trên khung xem trước.
        /// Khóa = tích ô: tích cột mẫu = giữ mẫu / cỡ, tích cột vị trí = giữ món đó đứng yên.
        /// </summary>
        private Control RowTable()
        {
            // The Line back color shows through the 1-pixel padding and each cell's right and
            // bottom margin, drawing grid lines. The name column takes the remaining width; the
            // others are 74, 42 and 46 pixels.
            var t = new TableLayoutPanel
            {
                ColumnCount = 4, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = DtPalette.Line,
                Padding = new Padding(1)
            };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 74));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 46));
            Func<string, ContentAlignment, Label> head = (s, al) => new Label
            {
                Text = s, Font = DtPalette.FG, ForeColor = DtPalette.Dim, BackColor = DtPalette.Head,
                Dock = DockStyle.Fill, TextAlign = al, Margin = new Padding(0, 0, 1, 1), Height = 20
            };
            // Row 0 is the 21-pixel header; item rows start at 1.
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 21));
            t.Controls.Add(head("MÓN", ContentAlignment.MiddleLeft), 0, 0);
            t.Controls.Add(head("CỠ", ContentAlignment.MiddleCenter), 1, 0);
            t.Controls.Add(head("MẪU", ContentAlignment.MiddleCenter), 2, 0);
            t.Controls.Add(head("VỊ TRÍ", ContentAlignment.MiddleCenter), 3, 0);
            int r = 0;
            foreach (var row in FurnLive.Rows)
            {
                r++;
                t.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));
                // The selected row uses BtnHot as its background for every cell.
                bool sel = FurnLive.Selected == row.Id;
                var bg = sel ? DtPalette.BtnHot : DtPalette.Btn;
                // Text is, for example, "Ghế × 2" when Count is 2. The color gives priority to Pos
                // (orange) over Model (green), with the default color otherwise.
                var nm = new Label
                {
                    Text = row.Label + (row.Count > 1 ? " × " + row.Count : ""),
                    ForeColor = row.Pos ? System.Drawing.Color.FromArgb(255, 170, 60)
                               : row.Model ? System.Drawing.Color.FromArgb(110, 205, 120) : DtPalette.Fg,
                    BackColor = bg, Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
                    Margin = new Padding(0, 0, 1, 1), Padding = new Padding(4, 0, 0, 0), Cursor = Cursors.Hand
                };
                var sz = new Label
                {
                    Text = row.Size, ForeColor = DtPalette.Dim, BackColor = bg,
                    Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
                    Margin = new Padding(0, 0, 1, 1)
                };
                var cm = Box(row.Model, bg);
                var cp = Box(row.Pos, bg);
                // The handlers below capture this row's id.
                var id = row.Id;
                nm.Click += delegate { FurnLive.Select(id); };
                Tip.SetToolTip(nm, row.Label + " — bấm để tô sáng trên khung xem trước");
                Tip.SetToolTip(cm, "Giữ MẪU / cỡ: bấm Tiếp không đổi mẫu món này (vị trí có thể đổi)");
                Tip.SetToolTip(cp, "Giữ VỊ TRÍ: món này đứng yên, Tiếp chỉ đổi các món còn lại");
                // The position lock is sent as cm.Checked && cp.Checked, so unchecking the model
                // box also releases the position lock.
                cm.CheckedChanged += delegate { FurnLive.SetLock(id, cm.Checked, cm.Checked && cp.Checked); };
                // Giữ vị trí kéo theo giữ mẫu — bỏ mẫu thì bỏ vị trí luôn.
                cp.CheckedChanged += delegate { FurnLive.SetLock(id, cp.Checked || cm.Checked, cp.Checked); };
                t.Controls.Add(nm, 0, r);
                t.Controls.Add(sz, 1, r);
                t.Controls.Add(Wrap(cm, bg), 2, r);
                t.Controls.Add(Wrap(cp, bg), 3, r);
            }
            // RowCount counts the header plus one row per item, so an empty Rows list gives 1.
            t.RowCount = r + 1;
            return t;
        }
        /// <summary>
        /// Anchor None centers the checkbox inside its cell.
        /// </summary>
        private static CheckBox Box(bool on, System.Drawing.Color bg)
        {
            return new CheckBox
            {
                Checked = on, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = bg,
                Anchor = AnchorStyles.None, Margin = new Padding(0), Cursor = Cursors.Hand
            };
        }
        /// <summary>
        /// Wraps the checkbox in a one-cell panel that fills the grid cell with the row's
        /// background and keeps the box centered.
        /// </summary>
        private static Control Wrap(CheckBox c, System.Drawing.Color bg)
        {
            var w = new TableLayoutPanel
            {
                ColumnCount = 1, RowCount = 1, Dock = DockStyle.Fill,
                BackColor = bg, Margin = new Padding(0, 0, 1, 1)
            };
            w.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            w.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            w.Controls.Add(c, 0, 0);
            return w;
        }

        /// <summary>
        /// Command keywords added to the command list when ArchRibbon has an entry for them, even
        /// if they belong to another panel.
        /// </summary>
        internal static readonly string[] BtCmds = { "BTPN", "BTWC", "BTBEP", "BTKHACH", "BTAN", "DMNT", "INTB" };
    }
}
