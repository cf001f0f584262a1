/*
 * Runs a docked WinForms chat panel inside AutoCAD that keeps one conversation per drawing and
 * talks to a local gateway through AiAgent, plus direct drawing tools through AiBridge. Submit
 * packs the typed text, attachments and any pending system note and hands them to Run on a
 * background thread; Run reads the streamed "data:" lines and sends each event back to the UI
 * thread through Ui, where OnEvent grows text blocks, tool rows, audit cards and a keep/discard
 * draft bar. Quick buttons, macros and the status line come from /status. Panel state is changed
 * on the UI thread; background work captures session and epoch first and drops its result once
 * epoch has moved on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using AcCore = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TorvoLia
{
    // Khung chat AI cho AutoCAD (Win Forms, dock phải)
    internal class AiChatPanel : UserControl
    {
        /// <summary>
        /// Shared fonts created once for the type and reused by every label and button built below.
        /// </summary>
        static readonly Font F = new Font("Segoe UI", 9f);
        static readonly Font FB = new Font("Segoe UI Semibold", 9f);
        static readonly Font FS = new Font("Segoe UI", 8f);
        static readonly Font FM = new Font("Consolas", 8f);
        /// <summary>
        /// Recomputed on each read but always the same blue; used for user bubbles and for
        /// quick-action labels.
        /// </summary>
        internal static Color Accent { get { return Color.FromArgb(37, 120, 220); } }
        /// <summary>
        /// Dialog filter in description|patterns pairs: the first pair lists the supported data
        /// types, the second allows any file.
        /// </summary>
        static readonly string Filter = "Tệp dữ liệu (ảnh, PDF, Excel, CSV, Word, DXF, DWG)|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp;*.tif;*.tiff;*.pdf;*.xlsx;*.xlsm;*.csv;*.tsv;*.txt;*.json;*.docx;*.dxf;*.dwg;*.skp;*.mbtd;*.lsp|Tất cả tệp|*.*";

        readonly Panel head = new Panel(), foot = new Panel();
        readonly FlowLayoutPanel chat = new FlowLayoutPanel();
        readonly Label title = new Label(), status = new Label();
        readonly TextBox input = new TextBox();
        readonly Button send = new Button(), btnNew = new Button(), btnSet = new Button(),
                        btnAtt = new Button(), btnZone = new Button();
        readonly FlowLayoutPanel attBar = new FlowLayoutPanel();   // hàng chip tệp đính kèm
        readonly FlowLayoutPanel quick = new FlowLayoutPanel();    // hàng câu hỏi nhanh + nút ▶
        /// <summary>
        /// Attachments waiting for the next Submit; AddFiles skips duplicates case-insensitively
        /// and Submit empties the list when it sends.
        /// </summary>
        readonly List<string> files = new List<string>();
        string session, sessPath = "";       // key phiên + tên bản vẽ (đi kèm request để relay)
        /// <summary>
        /// BindDoc is the only place that increments it, so a captured copy that no longer matches
        /// means the drawing was switched or the chat was reset.
        /// </summary>
        int epoch;                           // tăng khi đổi bản vẽ / reset — bỏ sự kiện muộn
        /// <summary>
        /// True while a chat turn, audit, fix, 3D build or macro is running; it blocks a second
        /// start and turns the send button into Stop.
        /// </summary>
        volatile bool busy;
        Document sessDoc;                    // bản vẽ phiên hiện tại đang bám
        bool pendingSwitch;                  // đổi bản vẽ khi đang bận → chuyển khi xong
        /// <summary>
        /// A plain value is sent as a prompt; values that begin with "!" are handled locally by
        /// RunQuick instead of going to the model.
        /// </summary>
        readonly List<KeyValuePair<string, string>> quickItems = new List<KeyValuePair<string, string>>(); // (nhãn, nội dung hoặc "!act")
        AiAuditCard lastCard;                // thẻ soát đối tượng gần nhất (để ▶ fix:<mã>)
        int turnSteps;                       // số bước ghi bản vẽ của agent trong lượt
        int turnAdd, turnMod, turnErase;     // thêm/sửa/xóa trong lượt
        readonly List<string> turnHandles = new List<string>(); // handle vừa tạo/sửa
        AiDraftBar draft;                    // bản nháp đang chờ Giữ/Bỏ (null = không)
        string afterNote;                    // ghi chú hệ thống đính kèm prompt kế tiếp
        Label curText;                       // khối chữ AI đang nối tiếp
        bool started;                        // đã tải hội thoại lần đầu
        /// <summary>
        /// Keyed by the tool call id from the stream, so repeated events for one call update the
        /// same row; cleared whenever the chat is rebuilt.
        /// </summary>
        readonly Dictionary<string, AiToolRow> rows = new Dictionary<string, AiToolRow>(); // hàng tool theo id

        public AiChatPanel()
        {
            BackColor = DtPalette.Bg; Font = F;
            // Sets the session from the drawing active at construction; Activate rebinds on first
            // show and loads that drawing's history.
            BindDoc(AcCore.DocumentManager.MdiActiveDocument);

            head.Dock = DockStyle.Top; head.Height = 46; head.BackColor = DtPalette.Head;
            head.Padding = new Padding(8, 4, 6, 4);
            title.Text = "Trợ lý AI · Dalmerix"; title.Font = FB; title.ForeColor = DtPalette.Fg;
            title.AutoSize = true; title.Location = new Point(8, 5);
            status.Text = "…"; status.Font = FS; status.ForeColor = DtPalette.Dim; status.AutoSize = true;
            status.Location = new Point(9, 25);
            Btn(btnNew, "Mới", "Cuộc chat mới");
            Btn(btnSet, "\u2699", "Cài đặt: cách chạy (gói Claude / khóa API), model");
            btnNew.Click += (s, e) => Reset(); btnSet.Click += (s, e) => ShowSettings();
            head.Controls.AddRange(new Control[] { title, status, btnNew, btnSet });
            // The head panel does not anchor its buttons, so they are placed again on every resize
            // at 34 and 82 px from the right edge.
            head.Resize += (s, e) => { btnSet.Location = new Point(head.Width - 34, 9); btnNew.Location = new Point(head.Width - 82, 9); };

            chat.Dock = DockStyle.Fill; chat.FlowDirection = FlowDirection.TopDown; chat.WrapContents = false;
            chat.AutoScroll = true; chat.BackColor = DtPalette.InBg;
            chat.Padding = new Padding(8, 8, 4, 8);
            // Widths of bubbles, rows and cards depend on the chat width, so every item is
            // refitted when it changes.
            chat.Resize += (s, e) => Reflow();

            foot.Dock = DockStyle.Bottom; foot.Height = 110; foot.BackColor = DtPalette.Bg;
            foot.Padding = new Padding(8);
            input.Multiline = true; input.ScrollBars = ScrollBars.Vertical;
            input.Font = new Font("Segoe UI", 9.5f); input.BackColor = DtPalette.InBg;
            input.ForeColor = DtPalette.Fg; input.BorderStyle = BorderStyle.FixedSingle;
            input.KeyDown += (s, e) =>
            {
                // Enter sends and Shift+Enter keeps a new line; Ctrl+V is swallowed only when
                // Paste took an image or file list, so ordinary text paste still works.
                if (e.KeyCode == Keys.Return && !e.Shift)
                { e.SuppressKeyPress = true; Submit(); }
                else if (e.Control && e.KeyCode == Keys.V && Paste())   // Ctrl+V: dán ảnh clipboard
                    e.SuppressKeyPress = true;
            };
            input.Enter += (s, e) => AiChat.Keep(true);    // giữ bảng chat ở dock dưới khi gõ
            input.Leave += (s, e) => AiChat.Keep(false);
            Btn(send, "Gửi", "Gửi (Enter) — Shift+Enter xuống dòng");
            send.Width = 64; send.Height = 30;
            // One button does both jobs: while busy it asks the gateway to stop, otherwise it
            // sends.
            send.Click += (s, e) => { if (busy) Stop(); else Submit(); };
            Btn(btnAtt, "Tệp", "Đính kèm tệp để Claude đọc dữ liệu rồi vẽ lại: ảnh, PDF, Excel, CSV, Word, DXF, DWG… (hoặc kéo thả tệp vào khung chat, dán ảnh bằng Ctrl+V)");
            btnAtt.Width = 64; btnAtt.Height = 28; btnAtt.Click += (s, e) => PickFiles();
            Btn(btnZone, "Vùng", "Khoanh một vùng trên bản vẽ để hỏi về chỗ đó: ảnh vùng + danh sách đối tượng (phòng, tường, cửa…) tự đính kèm vào tin sắp gửi, vd. \"sửa chỗ này cho đúng\", \"vùng này có lỗi gì?\"");
            btnZone.Width = 64; btnZone.Height = 28; btnZone.Click += (s, e) => PickZone();
            foot.Controls.Add(input); foot.Controls.Add(send);
            foot.Controls.Add(btnAtt); foot.Controls.Add(btnZone);
            foot.Resize += (s, e) =>
            {
                // Input takes the footer width minus an 84 px button column, never narrower than
                // 80 px.
                input.SetBounds(8, 8, Math.Max(80, foot.Width - 84), foot.Height - 16);
                send.Location = new Point(foot.Width - 70, foot.Height - 38);
                btnAtt.Location = new Point(foot.Width - 70, 8);
                btnZone.Location = new Point(foot.Width - 70, 40);
            };

            attBar.Dock = DockStyle.Bottom; attBar.AutoSize = true;
            attBar.AutoSizeMode = AutoSizeMode.GrowAndShrink; attBar.WrapContents = true;
            attBar.BackColor = DtPalette.Bg; attBar.Padding = new Padding(6, 4, 6, 0);
            attBar.Visible = false;
            quick.Dock = DockStyle.Bottom; quick.AutoSize = true;
            quick.AutoSizeMode = AutoSizeMode.GrowAndShrink; quick.WrapContents = true;
            quick.BackColor = DtPalette.Bg; quick.Padding = new Padding(6, 5, 6, 0);
            quick.Visible = false;
            // Dock layout is applied from the last-added control backwards, so head and foot claim
            // their edges first, attBar and quick stack above the footer, and chat fills the rest;
            // changing this order changes the stacking.
            Controls.Add(chat); Controls.Add(quick); Controls.Add(attBar);
            Controls.Add(foot); Controls.Add(head);
            // Every container accepts file drops, so dropping anywhere on the panel attaches the
            // files.
            foreach (Control c in new Control[] { this, chat, input, attBar, quick, foot, head }) Droppable(c);
        }

        /// <summary>
        /// Shared button styling; text longer than two characters gets a 46 px width, shorter text
        /// 28 px. Each call creates its own ToolTip.
        /// </summary>
        void Btn(Button b, string text, string tip)
        {
            b.Text = text; b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = DtPalette.Line;
            b.BackColor = DtPalette.Btn; b.ForeColor = DtPalette.Fg; b.Font = F;
            b.Size = new Size(text.Length > 2 ? 46 : 28, 28); b.Cursor = Cursors.Hand;
            new ToolTip().SetToolTip(b, tip);
        }

        // Key cuộc chat: bản vẽ có tên theo đường dẫn (chat sống xuyên phiên AutoCAD mở lại
        // tệp — hỏi "tuần trước vẽ gì" vẫn được); bản vẽ chưa lưu gắn với phiên chạy
        static bool Named(Document d) { try { return d != null && d.IsNamedDrawing; } catch { return false; } }
        /// <summary>
        /// Builds the gateway session key. No drawing gives "acad:none:&lt;pid&gt;"; an unnamed
        /// drawing includes the process id so its chat ends with this AutoCAD process; a named
        /// drawing uses its lowercased full path, so "C:\Proj\A.dwg" and "c:\proj\a.dwg" share one
        /// conversation.
        /// </summary>
        static string KeyOf(Document d)
        {
            if (d == null) return "acad:none:" + Process.GetCurrentProcess().Id;
            if (!Named(d)) return "acad:tmp:" + Process.GetCurrentProcess().Id + ":" + d.Name.ToLowerInvariant();
            return "acad:" + d.Name.ToLowerInvariant();
        }
        /// <summary>
        /// Points the panel at a drawing: sets session and document, leaves sessPath empty for
        /// unnamed drawings, and bumps epoch so pending callbacks for the previous drawing are
        /// ignored. The chat contents are not cleared here; callers do that.
        /// </summary>
        void BindDoc(Document d)
        {
            sessDoc = d; session = KeyOf(d);
            sessPath = Named(d) ? d.Name : "";
            epoch++;
            try { title.Text = "Trợ lý AI · " + (d == null ? "Dalmerix" : Path.GetFileName(d.Name)); }
            catch { }
        }
        // Đổi bản vẽ đang hoạt động: chuyển sang cuộc chat của bản vẽ đó (đang bận thì chờ xong)
        internal void DocChanged()
        {
            Document d = AcCore.DocumentManager.MdiActiveDocument;
            // Nothing to do when the same drawing is active and its key has not changed.
            if (d == sessDoc && KeyOf(d) == session) return;
            // While busy the switch is deferred; the note is shown only once and CheckSwitch
            // performs the switch when the running work ends.
            if (busy)
            {
                if (!pendingSwitch)
                    AddNote("Đang trả lời cho bản vẽ " + (sessDoc == null ? "trước" : Path.GetFileName(sessDoc.Name)) + " — xong sẽ chuyển sang cuộc chat của bản vẽ này.", false);
                pendingSwitch = true; return;
            }
            // Same drawing with a different key means it was saved under a new name, so the
            // conversation is carried over rather than replaced.
            if (d == sessDoc) { Rekey(); return; }
            // The draft is auto-kept and the pending note and audit card are dropped because they
            // belong to the drawing being left.
            KeepDraft(true); afterNote = null; lastCard = null;
            BindDoc(d); rows.Clear(); curText = null; chat.Controls.Clear(); LoadHistory();
        }
        // Cùng bản vẽ nhưng đổi tên (lưu / Save As) → nối key cũ sang key mới, giữ cuộc chat
        void Rekey()
        {
            Document d = sessDoc;
            if (d == null) return;
            string k = KeyOf(d);
            if (k == session) return;
            string from = session;
            session = k; sessPath = Named(d) ? d.Name : "";
            try { title.Text = "Trợ lý AI · " + Path.GetFileName(d.Name); } catch { }
            new Thread(() =>
            {
                try
                {
                    AiAgent.Ensure();
                    AiAgent.Post("/rekey", new Dictionary<string, object>
                        { { "from", from }, { "to", k }, { "doc", sessPath } }, 10000);
                }
                catch { }
            }) { IsBackground = true }.Start();
        }
        // Host hiển thị panel: lần đầu tải hội thoại của bản vẽ hiện tại; về sau chỉ làm mới trạng thái
        internal void Activate()
        {
            // Only the first call clears the chat and loads history; later calls just refresh the
            // status line and quick buttons and focus the input.
            if (!started) { started = true; BindDoc(AcCore.DocumentManager.MdiActiveDocument); chat.Controls.Clear(); rows.Clear(); curText = null; LoadHistory(); }
            RefreshStatus();
            try { input.Focus(); } catch { }
        }
        /// <summary>
        /// Help text shown when a drawing has no stored conversation and after Reset.
        /// </summary>
        void Intro()
        {
            AddNote("Hỏi hoặc ra lệnh bằng tiếng Việt, vd. \"bản vẽ này có những lớp nào?\", \"vẽ tường 220 bao quanh khung 6x15 m\", \"đếm số cửa đi theo loại\", \"đổi các chữ đang chọn sang lớp KT-GHICHU\". Mỗi lần Claude sửa bản vẽ là một bước Undo (gõ U để lùi).\nNút Tệp (hoặc kéo thả, Ctrl+V dán ảnh): gửi ảnh, PDF, Excel, CSV, Word, DXF… để Claude đọc dữ liệu rồi vẽ lại. Hàng nút phía dưới: câu hỏi nhanh (Soát bản vẽ, Sang SketchUp 3D làm ngay; sửa danh sách ở ⚙). Mỗi bản vẽ một cuộc chat — mở lại bản vẽ là nói tiếp; dặn \"từ nay luôn…\" để Claude nhớ quy ước.", false);
        }
        /// <summary>
        /// Fetches stored history for the captured key on a background thread with a 15 s timeout.
        /// An empty or missing log shows the intro plus any connection error; otherwise a header
        /// notes how many older entries the gateway left out ("more") and each record is replayed
        /// with layout suspended.
        /// </summary>
        void LoadHistory()
        {
            string key = session; int ep = epoch;
            new Thread(() =>
            {
                Dictionary<string, object> h = null; string err = null;
                try { AiAgent.Ensure(); h = AiAgent.Post("/history", new Dictionary<string, object> { { "session", key } }, 15000); }
                catch (Exception ex) { err = ex.Message; }
                Ui(() =>
                {
                    // A drawing switch or reset during the fetch makes this result stale, so it is
                    // dropped.
                    if (ep != epoch) return;     // đã đổi bản vẽ trong lúc tải
                    var log = h == null ? null : AiJson.Arr(AiJson.Get(h, "log"));
                    if (log == null || log.Count == 0) { Intro(); if (err != null) AddNote("Lỗi kết nối bộ chat: " + err, true); return; }
                    chat.SuspendLayout();
                    int more = (int)AiJson.Num(h, "more", 0);
                    AddNote("Cuộc chat trước với bản vẽ này" + (more > 0 ? " (bỏ " + more + " mục cũ hơn)" : "") + " — Claude vẫn nhớ, hỏi tiếp được. Bấm Mới để bắt đầu lại.", false);
                    foreach (object o in log) Replay(AiJson.Obj(o));
                    curText = null;
                    if (AiJson.Bool(h, "busy", false)) AddNote("Claude vẫn đang trả lời câu trước của bản vẽ này…", false);
                    chat.ResumeLayout(); ScrollEnd();
                });
            }) { IsBackground = true }.Start();
        }
        /// <summary>
        /// Rebuilds one stored record by its "r" field: "u" user message, "a" assistant text, "n"
        /// note, "t" tool call; anything else is ignored.
        /// </summary>
        void Replay(Dictionary<string, object> d)
        {
            if (d == null) return;
            string m = AiJson.Str(d, "r", ""), text = AiJson.Str(d, "text", "");
            // Attached file names follow the text on a new line, e.g. text "hi" with files a.pdf
            // and b.png gives "hi", a new line, then the file label and "a.pdf, b.png"; with empty
            // text there is no leading newline.
            if (m == "u") { var fs = AiJson.Arr(AiJson.Get(d, "files")); AddUser(text + (fs != null && fs.Count > 0 ? (text == "" ? "" : "\n") + "Tệp: " + string.Join(", ", fs.Select(x => Convert.ToString(x)).ToArray()) : "")); }
            else if (m == "a") { curText = null; AppendText(text); curText = null; }   // gom thành một khối chat AI
            else if (m == "n") AddNote(text, AiJson.Bool(d, "err", false));
            else if (m == "t")
            {
                var r = new AiToolRow(AiJson.Str(d, "name", "?")); Add(r); curText = null;
                r.SetArg(AiJson.Str(d, "arg", ""));
                string st = AiJson.Str(d, "state", "");
                // A tool record without a state never finished, so it is shown as failed.
                if (st != "") r.SetDone(st == "ok", AiJson.Str(d, "out", ""), AiJson.Bool(d, "image", false));
                else r.SetDone(false, "(không xong)", false);
            }
        }

        // Hàng câu hỏi nhanh + nút ▶ (lấy từ trạng thái gateway)
        void RenderQuick(List<object> items, List<object> macros)
        {
            quickItems.Clear();
            foreach (object o in items ?? new List<object>())
            {
                var d = AiJson.Obj(o);
                string lab = AiJson.Str(d, "label", ""), text = AiJson.Str(d, "text", "");
                if (lab != "" && text != "") quickItems.Add(new KeyValuePair<string, string>(lab, text));
            }
            var desc = new Dictionary<string, string>();
            foreach (object o in macros ?? new List<object>())
            {
                var d = AiJson.Obj(o);
                string name = AiJson.Str(d, "name", "");
                if (name == "") continue;
                quickItems.Add(new KeyValuePair<string, string>("▶ " + name, "!macro:" + name));
                desc["!macro:" + name] = AiJson.Str(d, "desc", "");
            }
            quick.SuspendLayout();
            foreach (Control c in quick.Controls.Cast<Control>().ToList()) c.Dispose();
            quick.Controls.Clear();
            foreach (var it in quickItems)
            {
                // Any "!" value is a local action drawn in solid colour; macros get a green
                // background to set them apart.
                bool act = it.Value.StartsWith("!");
                bool mac = it.Value.StartsWith("!macro:");
                var lb = new Label { Text = it.Key, AutoSize = true, Font = FS,
                    ForeColor = act ? Color.White : Accent,
                    BackColor = mac ? Color.FromArgb(46, 140, 90) : (act ? Accent : DtPalette.InBg),
                    Padding = new Padding(7, 3, 7, 3), Margin = new Padding(0, 0, 5, 5), Cursor = Cursors.Hand,
                    BorderStyle = BorderStyle.FixedSingle };
                // For macros the tooltip uses the stored description or, if that is empty, the
                // label without its two-character "▶ " prefix; every macro value has an entry in
                // desc from the loop above.
                string tip = mac
                    ? ("Nút của anh (lưu từ việc Claude đã làm): " + (string.IsNullOrEmpty(desc[it.Value]) ? it.Key.Substring(2) : desc[it.Value])
                       + "\nBấm = chạy ngay (một bước Undo); chuột phải = xóa nút.")
                    : (act ? (it.Value == "!audit" ? "Soát bản vẽ ngay (không gọi Claude): DIM sửa tay, cửa chưa gắn tường, chữ đè, đối tượng trùng…"
                          : it.Value == "!sketchup" ? "Dựng 3D ngôi nhà (file .mbtd liên kết) sang SketchUp đang mở — làm ngay" : it.Value)
                           : (it.Value + "\n(chuột phải: đưa vào ô soạn để sửa trước khi gửi)"));
                new ToolTip().SetToolTip(lb, tip);
                lb.MouseUp += (s, e) =>
                {
                    // Right click deletes a macro (Substring(7) drops the "!macro:" prefix) or
                    // copies a plain prompt into the input for editing; right click on other "!"
                    // actions does nothing.
                    if (e.Button == MouseButtons.Right && mac) { DeleteMacro(it.Value.Substring(7)); return; }
                    if (e.Button == MouseButtons.Right && !act) { input.Text = it.Value; input.Focus(); input.SelectionStart = input.Text.Length; return; }   // chuột phải: đưa vào ô soạn
                    if (e.Button == MouseButtons.Left) RunQuick(it.Key, it.Value);
                };
                quick.Controls.Add(lb);
            }
            quick.Visible = quickItems.Count > 0; quick.ResumeLayout(); PerformLayout();
        }
        /// <summary>
        /// Finds the first item with this exact label; the default pair has a null Key, so no match
        /// returns an empty string.
        /// </summary>
        internal string QuickPress(string label)   // live-test: bấm nút nhanh theo nhãn; trả nội dung nút
        {
            var it = quickItems.FirstOrDefault(x => x.Key == label);
            if (it.Key == null) return "";
            RunQuick(it.Key, it.Value); return it.Value;
        }
        /// <summary>
        /// Dispatch order matters: the busy check first, then the two built-in actions, then
        /// macros, then any other "!" value is reported as unknown; only plain text reaches the
        /// model.
        /// </summary>
        void RunQuick(string label, string text)
        {
            if (busy) { AddNote("Claude đang trả lời — chờ xong rồi bấm.", false); return; }
            if (text == "!audit") { DoAudit(label); return; }
            if (text == "!sketchup") { DoSketchup(label); return; }
            if (text.StartsWith("!macro:")) { RunMacro(text.Substring(7), false); return; }
            if (text.StartsWith("!")) { AddNote("Không có việc làm ngay \"" + text + "\" (có: !audit, !sketchup).", true); return; }
            AskText(text);
        }
        // Nút "Soát bản vẽ" — quét xác định tại gateway (không gọi Claude); kèm ghi chú
        // hệ thống để Claude biết kết quả soát khi anh gõ tiếp
        void DoAudit(string label)
        {
            AddUser(label); SetBusy(true); int ep = epoch;
            AddNote("Đang soát bản vẽ…", false);
            new Thread(() =>
            {
                Dictionary<string, object> r = null; string err = null;
                try { r = AiBridge.Call("dalmerix_audit", new Dictionary<string, object>()) as Dictionary<string, object>; }
                catch (Exception ex) { err = ex.Message; }
                Ui(() =>
                {
                    // After Reset the epoch has changed and busy belongs to the new conversation,
                    // so it is left alone.
                    if (ep != epoch) return;
                    // Busy is cleared only here, after the epoch check above, so a reset in the
                    // meantime keeps the new conversation's state.
                    SetBusy(false);
                    if (err != null) { AddNote("Soát lỗi: " + err, true); return; }
                    // A missing audit result is treated as an empty list, giving the no-findings
                    // summary.
                    var groups = AiDalmerix.LastAudit ?? new List<AuditGroup>();
                    string sum = "Soát bản vẽ (" + AiJson.Num(r, "model_entities", 0) + " đối tượng, "
                               + AiJson.Num(r, "seconds", 0) + " s): " + AiDalmerix.AuditSummary(groups);
                    ShowAudit(groups);
                    SendNote(sum, false);
                    afterNote = (afterNote == null ? "" : afterNote + "\n") + "[Ghi chú cho Claude: người dùng vừa bấm Soát bản vẽ — "
                              + AiDalmerix.AuditSummary(groups) + ". Chi tiết từng mục: gọi dalmerix_audit (sửa nhóm bằng dalmerix_audit_fix).]";
                    CheckSwitch();
                });
            }) { IsBackground = true }.Start();
        }
        // Vẽ thẻ soát bản vẽ (dùng chung cho nút ▶ và event tool)
        void ShowAudit(List<AuditGroup> groups)
        {
            // Summary counts items per level in the fixed order loi, canh_bao, goi_y and lists
            // only levels with items, e.g. groups of 3 and 2 at loi and 2 at goi_y give 7 items as
            // "5 <loi>, 2 <goi_y>" using each level's lowercased name.
            int total = groups.Sum(g => g.Count);
            string sum = total == 0 ? "Soát bản vẽ: không thấy lỗi nào trong các mục soát."
                : ("Soát bản vẽ: " + total + " mục — " + string.Join(", ", new[] { "loi", "canh_bao", "goi_y" }
                    .Select(lv => new { lv, n = groups.Where(g => g.Level == lv).Sum(g => g.Count) })
                    .Where(x => x.n > 0).Select(x => x.n + " " + AiDalmerix.AuditLevelName(x.lv).ToLowerInvariant()).ToArray())
                  + ". Bấm nhóm để xem, bấm mục để phóng tới.");
            var card = new AiAuditCard(groups, sum);
            // Clicking an item zooms to its handles; a group's fix button runs FixAudit for this
            // card.
            card.Pick += hs => AiBridge.ShowHandles(hs);
            card.Fix += g => FixAudit(card, g);
            Add(card); curText = null; lastCard = card;
        }
        // ▶ fix:<mã> từ siêu dữ liệu câu hỏi nhanh — sửa theo mã trên thẻ soát gần nhất
        internal string AuditFixPress(string code)
        {
            if (lastCard == null) return "";
            var g = lastCard.Groups.FirstOrDefault(x => x.Code == code && x.Fix != null);
            if (g == null) return "";
            FixAudit(lastCard, g);
            return g.Fix;
        }
        // Sửa một nhóm trên thẻ soát (bấm nút của nhóm) — Undo được
        void FixAudit(AiAuditCard card, AuditGroup g)
        {
            if (busy) { AddNote("Claude đang trả lời — chờ xong rồi sửa.", false); return; }
            SetBusy(true); card.SetFixing(g); int ep = epoch;
            new Thread(() =>
            {
                string msg; bool ok = false;
                try
                {
                    var o = AiBridge.Call("dalmerix_audit_fix", new Dictionary<string, object> { { "fix", g.Fix } }) as Dictionary<string, object>;
                    string st = AiJson.Str(o, "status", "");
                    // Takes "result", then "message", then the status as the message; surrounding
                    // double quotes are stripped and escaped quotes unescaped, e.g. "\"3 fixed\""
                    // becomes 3 fixed. The length check leaves a lone quote character alone.
                    msg = AiJson.Str(o, "result", AiJson.Str(o, "message", st));
                    if (msg.Length > 1 && msg.StartsWith("\"") && msg.EndsWith("\"")) msg = msg.Substring(1, msg.Length - 2).Replace("\\\"", "\"");
                    // Only a status of exactly "OK" counts as success; anything else is shown as
                    // an error on the card.
                    ok = (st == "OK");
                }
                catch (Exception ex) { msg = ex.Message; }
                Ui(() =>
                {
                    if (ep == epoch) SetBusy(false);
                    card.MarkFixed(g, ok ? msg + " — gõ U để lùi" : "lỗi: " + msg, ok);
                    if (ok)
                    {
                        // On success the fix is logged in the gateway history and appended to
                        // afterNote so the model learns of it with the next message.
                        SendNote("Sửa \"" + g.Title + "\": " + msg, false);
                        afterNote = (afterNote == null ? "" : afterNote + "\n")
                            + "[Ghi chú cho Claude: người dùng vừa sửa nhóm \"" + g.Title + "\" của lần soát: " + msg + ".]";
                    }
                    CheckSwitch();
                });
            }) { IsBackground = true }.Start();
        }
        // Nút "Sang SketchUp 3D" — dựng 3D trực tiếp từ file .mbtd liên kết (qua tool dalmerix_to_sketchup)
        void DoSketchup(string label)
        {
            AddUser(label); SetBusy(true); int ep = epoch;
            AddNote("Đang dựng 3D trong SketchUp (lấy file .mbtd liên kết của bản vẽ)… có thể mất 10–40 giây.", false);
            new Thread(() =>
            {
                Dictionary<string, object> r = null; string err = null;
                try { AiAgent.Ensure(); r = AiAgent.Post("/tool", new Dictionary<string, object> { { "name", "dalmerix_to_sketchup" }, { "args", new Dictionary<string, object>() } }, 660000); }
                catch (Exception ex) { err = ex.Message; }
                Ui(() =>
                {
                    if (ep != epoch) return;
                    SetBusy(false);
                    // The gateway's leading error prefix is removed so the note reads cleanly.
                    if (err == null && !AiJson.Bool(r, "ok", false)) err = AiJson.Str(r, "error", "lỗi không rõ").Replace("LỖI: ", "");
                    if (err != null) { AddNote("Chưa dựng được 3D: " + err, true); SendNote("Sang SketchUp 3D: " + err, true); CheckSwitch(); return; }
                    string stext = Sketch3dText(AiJson.Str(r, "text", ""));
                    AddNote(stext, false);
                    string img = AiJson.Str(r, "image", "");
                    if (img != "") AddImage(img);
                    SendNote(stext, false);
                    afterNote = (afterNote == null ? "" : afterNote + "\n")
                        + "[Ghi chú cho Claude: người dùng vừa dựng 3D sang SketchUp — " + stext + "]";
                    CheckSwitch();
                });
            }) { IsBackground = true }.Start();
        }
        // Chạy nút ▶ của anh (tùy biến trên gateway). confirm=true: đã được anh OK sau cảnh báo
        void RunMacro(string name, bool confirm)
        {
            if (!confirm) AddUser("▶ " + name);
            SetBusy(true); int ep = epoch;
            new Thread(() =>
            {
                Dictionary<string, object> r = null, res = null; string err = null;
                try
                {
                    AiAgent.Ensure();
                    var args = new Dictionary<string, object> { { "name", name }, { "app", "autocad" } };
                    if (confirm) args["confirm"] = true;
                    r = AiAgent.Post("/tool", new Dictionary<string, object> { { "name", "macro_run" }, { "args", args } }, 330000);
                    try { res = AiJson.Obj(AiJson.Parse(AiJson.Str(r, "text", "{}"))); } catch { }
                    if (res == null) err = AiJson.Str(r, "error", AiJson.Str(r, "text", "lỗi không rõ")).Replace("LỖI: ", "");
                }
                catch (Exception ex) { err = ex.Message; }
                Ui(() =>
                {
                    if (ep != epoch) return;
                    SetBusy(false);
                    if (err != null) { AddNote("Nút ▶ " + name + ": " + err, true); CheckSwitch(); return; }
                    string st = AiJson.Str(res, "status", "");
                    // NEED_CONFIRM means the macro does something risky; after Yes it runs again
                    // with confirm set, after No only a note is shown.
                    if (st == "NEED_CONFIRM")
                    {
                        if (MessageBox.Show("Nút \"" + name + "\" có thao tác nhạy cảm (lưu / đóng / xóa tệp, xóa toàn bộ…).\nVẫn chạy?",
                            "Dalmerix - Trợ lý AI", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                        { RunMacro(name, true); return; }
                        AddNote("Không chạy nút ▶ " + name + ".", false); return;
                    }
                    string result = AiJson.Str(res, "result", AiJson.Str(res, "message", st));
                    if (result.Length > 1 && result.StartsWith("\"") && result.EndsWith("\"")) result = result.Substring(1, result.Length - 2).Replace("\\\"", "\"");
                    // Long results are cut to 160 characters plus an ellipsis to keep the note
                    // short.
                    if (result.Length > 160) result = result.Substring(0, 160) + "…";
                    // Prefix depends on status: OK, WAITING (AutoCAD is waiting for the user to
                    // pick), or anything else; a result of "" or "nil" is left out. Only status
                    // ERR is shown in red.
                    string line = (st == "OK" ? "Đã chạy ▶ " : (st == "WAITING" ? "▶ " : "Nút ▶ ")) + name + (result != "" && result != "nil" ? ": " + result : "")
                                + (st == "WAITING" ? " — AutoCAD đang chờ anh thao tác (chọn điểm / đối tượng) trên bản vẽ." : "");
                    AddNote(line, st == "ERR");
                    SendNote(line, st == "ERR");
                    // Thay đổi của nút (vẽ/sửa/xóa) — luồng AutoCAD gom vào một Undo; đưa thẻ Giữ/Bỏ/Xem
                    var ch = AiJson.Obj(AiJson.Get(res, "changes"));
                    // A macro's changes count as one undo step: the turn counters are replaced,
                    // not added to, and the keep/discard bar is shown for them.
                    if (ch != null)
                    {
                        turnSteps = 1;
                        turnAdd = (int)AiJson.Num(ch, "added", 0); turnMod = (int)AiJson.Num(ch, "modified", 0); turnErase = (int)AiJson.Num(ch, "erased", 0);
                        turnHandles.Clear();
                        foreach (object oo in AiJson.Arr(AiJson.Get(ch, "handles")) ?? new List<object>()) turnHandles.Add(Convert.ToString(oo));
                        ShowDraft();
                    }
                    CheckSwitch();
                });
            }) { IsBackground = true, Name = "DalmerixAiMacro" }.Start();
        }
        /// <summary>
        /// Asks before removing, posts macro_remove on a background thread, then shows the outcome
        /// and refreshes status so the quick row is redrawn without the button.
        /// </summary>
        void DeleteMacro(string name)
        {
            if (MessageBox.Show("Xóa nút \"" + name + "\"?", "Dalmerix - Trợ lý AI", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            new Thread(() =>
            {
                string msg;
                try { AiAgent.Post("/tool", new Dictionary<string, object> { { "name", "macro_remove" }, { "args", new Dictionary<string, object> { { "name", name }, { "app", "autocad" } } } }, 15000); msg = "Đã xóa nút \"" + name + "\"."; }
                catch (Exception ex) { msg = "Không xóa được: " + ex.Message; }
                Ui(() => { AddNote(msg, false); RefreshStatus(); });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Formats the 3D tool's JSON text: the file path is reduced to its file name and summary
        /// and hint are added only when non-empty. If parsing fails the raw text is returned, cut
        /// to 400 characters.
        /// </summary>
        static string Sketch3dText(string json)   // {file,summary,hint} → chuỗi hiển thị/ghi chú
        {
            try
            {
                var o = AiJson.Obj(AiJson.Parse(json));
                string summary = AiJson.Str(o, "summary", ""), hint = AiJson.Str(o, "hint", "");
                return "Đã dựng 3D trong SketchUp từ " + Path.GetFileName(AiJson.Str(o, "file", ""))
                    + (summary != "" ? ": " + summary : "") + ". 3D theo file .mbtd — nét sửa tay trong bản vẽ không theo."
                    + " Hoàn thiện mặt tiền bằng thanh \"Dalmerix Mặt tiền\" trong SketchUp." + (hint != "" ? "\n" + hint : "");
            }
            catch { return json.Length > 400 ? json.Substring(0, 400) + "…" : json; }
        }

        // Tile ảnh (base64 PNG) vào khung chat — bấm mở ảnh lớn; dùng cho ảnh 3D axon SketchUp
        void AddImage(string b64)
        {
            try
            {
                var bmp = new Bitmap(new MemoryStream(Convert.FromBase64String(b64)));
                var pb = new PictureBox { Image = bmp, SizeMode = PictureBoxSizeMode.Zoom,
                    Margin = new Padding(0, 4, 0, 6), BackColor = chat.BackColor, Tag = "img", Cursor = Cursors.Hand };
                pb.Click += (s, e) =>
                {
                    try { string fp = Path.Combine(Path.GetTempPath(), "dalmerix_ai_3d_" + DateTime.Now.ToString("HHmmss") + ".png"); bmp.Save(fp); Process.Start(fp); }
                    catch { }
                };
                new ToolTip().SetToolTip(pb, "Bấm để mở ảnh lớn");
                Add(pb);
            }
            catch { }
        }

        /// <summary>
        /// Writes a note into the gateway history of the captured session on a background thread;
        /// errors are ignored, and a later drawing switch still writes to the original session.
        /// </summary>
        void SendNote(string text, bool err)
        {
            string key = session, doc = sessPath;
            new Thread(() =>
            {
                try { AiAgent.Post("/note", new Dictionary<string, object> { { "session", key }, { "app", "autocad" }, { "doc", doc }, { "text", text }, { "err", err } }, 10000); }
                catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Called when each busy operation ends so a drawing change that arrived while busy is
        /// applied now.
        /// </summary>
        void CheckSwitch() { if (pendingSwitch && !busy) { pendingSwitch = false; DocChanged(); } }

        /// <summary>
        /// One-line dump of panel state for live tests: session, item counts, busy flag, input
        /// text, audit card groups, title, and the first and last chat items.
        /// </summary>
        internal string StateText()
        {
            return "session=" + session + " | items=" + chat.Controls.Count + " | busy=" + busy
                + " | quick=" + quickItems.Count + " | files=" + files.Count + " | input=" + input.Text
                + " | card=" + (lastCard == null ? "-" : string.Join(",", lastCard.Groups.Select(g => g.Code + ":" + g.Count).ToArray()))
                + " | title=" + title.Text
                + " | first=" + (chat.Controls.Count > 0 ? chat.Controls[0].Text : "")
                + " | last=" + (chat.Controls.Count > 0 ? chat.Controls[chat.Controls.Count - 1].GetType().Name + ":" + chat.Controls[chat.Controls.Count - 1].Text : "");
        }   // live-test

        // live-test: kéo lại trạng thái gateway rồi vẽ lại hàng nút.
        internal void RefreshNow() { RefreshStatus(); }

        /// <summary>
        /// Polls /status with a 5 s timeout and builds the status line from the effective mode
        /// (api, cli, demo or none), the model and which apps are connected. The quick row is
        /// redrawn only when quick_autocad is present; a missing macro list is passed as null and
        /// treated as empty.
        /// </summary>
        void RefreshStatus()
        {
            new Thread(() =>
            {
                string line; List<object> qk = null, mc = null;
                try
                {
                    AiAgent.Ensure();
                    var s = AiAgent.Post("/status", null, 5000);
                    qk = AiJson.Arr(AiJson.Get(s, "quick_autocad"));
                    mc = AiJson.Arr(AiJson.Get(s, "macros_autocad"));
                    string eff = AiJson.Str(s, "effective", "none");
                    string ch = eff == "api" ? "khóa API" : eff == "cli" ? "gói Claude (Claude Code)" : eff == "demo" ? "chế độ thử (không gọi Claude)" : "chưa có cách chạy — bấm ⚙";
                    string model = AiJson.Str(s, "model", "");
                    if (model != "") ch += " · " + model;
                    var apps = (AiJson.Arr(AiJson.Get(s, "apps")) ?? new List<object>()).Select(a => AiJson.Str(AiJson.Obj(a), "app", "")).Distinct().ToList();
                    line = ch + " · " + (apps.Contains("autocad") ? "AutoCAD ✓" : "AutoCAD ✗") + (apps.Contains("sketchup") ? "  SketchUp ✓" : "");
                }
                catch (Exception ex) { line = "Lỗi: " + ex.Message; }
                Ui(() => { status.Text = line; if (qk != null) RenderQuick(qk, mc); });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Queues the action onto the UI thread with BeginInvoke; it is skipped when the handle
        /// does not exist yet or the panel is disposed, so callbacks after close are dropped.
        /// </summary>
        void Ui(Action a) { try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); } catch { } }

        /// <summary>
        /// Usable width for chat items: client width minus padding, the scrollbar width and 2 px,
        /// at least 120. E.g. client 400, padding 12, scrollbar 17 gives 369.
        /// </summary>
        int Inner { get { return Math.Max(120, chat.ClientSize.Width - chat.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 2); } }
        void Reflow() { chat.SuspendLayout(); foreach (Control c in chat.Controls) Fit(c); chat.ResumeLayout(); }
        /// <summary>
        /// Sizes one chat item to the current width. User bubbles are capped at 85% and pushed
        /// right by a left margin, e.g. Inner 369 gives a 313 cap; a 200 px bubble gets a 169 px
        /// left margin. Other labels wrap at full width.
        /// </summary>
        void Fit(Control c)
        {
            var l = c as Label;
            if (l != null)
            {
                bool user = (l.Tag as string) == "user";
                int max = user ? (int)(Inner * 0.85) : Inner;
                l.MaximumSize = new Size(max, 0);
                l.Margin = user ? new Padding(Math.Max(0, Inner - Math.Min(max, l.PreferredWidth)), 6, 0, 6)
                                : new Padding(0, 4, 0, 4);
            }
            var tool = c as AiToolRow; if (tool != null) tool.Width = Inner;
            var dr = c as AiDraftBar; if (dr != null) dr.Width = Inner;
            var ac = c as AiAuditCard; if (ac != null) ac.Width = Inner;
            // Pictures take the full width and keep their aspect ratio, with height capped at 0.75
            // of the width, e.g. Inner 369 and a square image give 276 px.
            var pb = c as PictureBox; if (pb != null && pb.Image != null)
                { pb.Width = Inner; pb.Height = (int)Math.Min(Inner * 0.75, Inner * (double)pb.Image.Height / Math.Max(1, pb.Image.Width)); }
        }
        /// <summary>
        /// Every chat item goes through here so it is sized, accepts drops and scrolls into view.
        /// </summary>
        void Add(Control c)
        {
            Fit(c); Droppable(c);
            chat.Controls.Add(c);
            Fit(c);   // lần 2: sau khi bề ngang khung chat đã có (đo ở lần 1 dùng bề rộng cũ)
            ScrollEnd();
        }
        /// <summary>
        /// Scrolls the last item into view and then moves to the full display height so tall last
        /// items show their bottom.
        /// </summary>
        void ScrollEnd()
        {
            if (chat.Controls.Count == 0) return;
            try { chat.ScrollControlIntoView(chat.Controls[chat.Controls.Count - 1]); chat.AutoScrollPosition = new Point(0, chat.DisplayRectangle.Height); }
            catch { }
        }
        /// <summary>
        /// Builds a chat label with a copy-to-clipboard menu; the tag ("user", "note", "ai") is
        /// what Fit uses to choose bubble layout.
        /// </summary>
        Label Text0(string text, Color fg, Color bg, Font f, string tag)
        {
            var l = new Label { Text = text, AutoSize = true, ForeColor = fg, BackColor = bg, Font = f,
                Tag = tag, Padding = tag == "user" ? new Padding(9, 6, 9, 6) : new Padding(2) };
            var m = new ContextMenuStrip();
            m.Items.Add("Sao chép", null, (s, e) => { try { Clipboard.SetText(l.Text); } catch { } });
            l.ContextMenuStrip = m;
            return l;
        }
        /// <summary>
        /// Adding a user message or note ends the current assistant block, so the next delta starts
        /// a new one.
        /// </summary>
        void AddUser(string t) { Add(Text0(t, Color.White, Accent, F, "user")); curText = null; }
        void AddNote(string t, bool err) { Add(Text0(t, err ? Color.FromArgb(220, 70, 60) : DtPalette.Dim, chat.BackColor, FS, "note")); curText = null; }
        /// <summary>
        /// Streamed deltas are added to the open assistant block, created on first use; Clean runs
        /// over the whole text each time so markers split across deltas are still removed.
        /// </summary>
        void AppendText(string t) { if (curText == null) { curText = Text0("", DtPalette.Fg, chat.BackColor, F, "ai"); curText.Text = ""; Add(curText); } curText.Text = Clean(curText.Text + t); Fit(curText); ScrollEnd(); }
        /// <summary>
        /// Strips Markdown bold markers and backticks, and removes leading spaces and # marks from
        /// heading lines, e.g. "  ## Result" becomes "Result".
        /// </summary>
        static string Clean(string s)
        {
            s = s.Replace("**", "").Replace("`", "");
            var lines = s.Split('\n').Select(l => l.TrimStart().StartsWith("#") ? l.TrimStart('#', ' ') : l);
            return string.Join("\n", lines.ToArray());
        }
        void PickFiles()
        {
            // The dialog is disposed after use; nothing is added when it is cancelled.
            using (var dlg = new OpenFileDialog { Title = "Đính kèm tệp cho Trợ lý AI", Filter = Filter, Multiselect = true })
                if (dlg.ShowDialog() == DialogResult.OK) AddFiles(dlg.FileNames);
        }
        /// <summary>
        /// Ignores empty paths and folders, reports paths that do not exist, adds each new file
        /// once (case-insensitive), then redraws the chip row once.
        /// </summary>
        internal void AddFiles(IEnumerable<string> paths)   // thêm tệp (chọn / kéo thả / dán)
        {
            foreach (string p in paths)
            {
                if (string.IsNullOrEmpty(p) || Directory.Exists(p)) continue;
                if (!File.Exists(p)) { AddNote("Không thấy tệp " + p, true); continue; }
                if (!files.Contains(p, StringComparer.OrdinalIgnoreCase)) files.Add(p);
            }
            RenderAtt();
        }
        /// <summary>
        /// Redraws one chip per pending file; clicking a chip removes that path and redraws. The
        /// old chips are disposed first and the bar hides when no files remain.
        /// </summary>
        void RenderAtt()
        {
            attBar.SuspendLayout();
            foreach (Control c in attBar.Controls.Cast<Control>().ToList()) c.Dispose();
            attBar.Controls.Clear();
            foreach (string path in files.ToList())
            {
                var lb = new Label { Text = Path.GetFileName(path) + "  ×", AutoSize = true, Font = FS, ForeColor = DtPalette.Fg,
                    BackColor = DtPalette.Btn, Padding = new Padding(6, 3, 6, 3), Margin = new Padding(0, 0, 6, 4), Cursor = Cursors.Hand,
                    BorderStyle = BorderStyle.FixedSingle };
                new ToolTip().SetToolTip(lb, path + "\nBấm để bỏ tệp này");
                lb.Click += (s, e) => { files.Remove(path); RenderAtt(); };
                attBar.Controls.Add(lb);
            }
            attBar.Visible = files.Count > 0; attBar.ResumeLayout(); PerformLayout();
        }
        /// <summary>
        /// Accepts only file-drop data, shown as a copy; dropped paths go through AddFiles and
        /// focus returns to the input.
        /// </summary>
        void Droppable(Control c)
        {
            c.AllowDrop = true;
            c.DragEnter += (s, e) => { e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; };
            c.DragDrop += (s, e) =>
            {
                var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (paths == null) return;
                AddFiles(paths);
                try { input.Focus(); } catch { }
            };
        }
        /// <summary>
        /// Returns true when the paste was handled so the key press is suppressed. A file list is
        /// attached directly; an image is saved as PNG in a new timestamped folder under
        /// AiBridge.Dir/uploads. On failure a note is shown and true is still returned; for plain
        /// text it returns false so normal paste runs.
        /// </summary>
        bool Paste()          // Ctrl+V: ảnh/tệp trong clipboard → đính kèm
        {
            try
            {
                if (Clipboard.ContainsFileDropList()) { AddFiles(Clipboard.GetFileDropList().Cast<string>()); return true; }
                if (Clipboard.ContainsImage())
                {
                    using (var img = Clipboard.GetImage())
                    {
                        if (img == null) return false;
                        string dir = Path.Combine(AiBridge.Dir, "uploads", DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_dan");
                        Directory.CreateDirectory(dir);
                        string fp = Path.Combine(dir, "anh_dan_" + DateTime.Now.ToString("HHmmss") + ".png");
                        img.Save(fp, System.Drawing.Imaging.ImageFormat.Png);
                        AddFiles(new[] { fp });
                        return true;
                    }
                }
            }
            catch (Exception ex) { AddNote("Không dán được: " + ex.Message, true); return true; }
            return false;
        }

        // Nút "Vùng" — hỏi ngữ cảnh theo vùng: khoanh khung → ảnh vùng + danh sách đối tượng trong vùng
        // đính kèm vào tin tiếp theo (vd. "sửa chỗ này cho đúng"). Lệnh _AIVUNG chụp + gọi ngược về đây
        void PickZone()
        {
            Document d = AcCore.DocumentManager.MdiActiveDocument;
            if (d == null) { AddNote("Chưa mở bản vẽ nào.", true); return; }
            // Lets the panel shrink back so the user can draw the window on the drawing.
            AiChat.Keep(false);     // cho bảng trả nhỏ lại để khoanh trên bản vẽ
            try { Utils.SetFocusToDwgView(); } catch { }
            // Queued command ends with a space so it runs at once; the document is activated and
            // the command is not echoed.
            d.SendStringToExecute("_AIVUNG ", true, false, false);
        }
        // Nhận vùng đã khoanh từ lệnh _AIVUNG: chụp ảnh + văn bản rồi đính kèm ô tệp
        internal void AddRegion(double[] w)
        {
            AddNote("Đang chụp vùng đã khoanh…", false);
            new Thread(() =>
            {
                string err = null; var paths = new List<string>();
                try
                {
                    string dir = Path.Combine(AiBridge.Dir, "uploads", DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_vung");
                    Directory.CreateDirectory(dir);
                    var cwin = w.Cast<object>().ToList();      // [x1, y1, x2, y2] theo khung (toạ độ WCS)
                    double dx = w[2] - w[0], dy = w[3] - w[1];
                    double pad = Math.Max(dx, dy) * 0.04;
                    var win = new List<object> { w[0] - pad, w[1] - pad, w[2] + pad, w[3] + pad };
                    // The longer side gets 1400 px and the shorter scales with it, with floors of
                    // 500 and 400. E.g. 10000 × 5000 mm gives pad 400 and an image of 1400 × 700.
                    int ww = dx >= dy ? 1400 : (int)Math.Max(500, 1400 * dx / Math.Max(1, dy));
                    int hh = dx >= dy ? (int)Math.Max(400, 1400 * dy / Math.Max(1, dx)) : 1400;
                    var shot = AiBridge.Call("screenshot", new Dictionary<string, object> { { "window", win }, { "width", ww }, { "height", hh } }) as Dictionary<string, object>;
                    string b64 = AiJson.Str(shot, "image_png_base64", "");
                    if (b64 != "") { string fp0 = Path.Combine(dir, "vung_khoanh.png"); File.WriteAllBytes(fp0, Convert.FromBase64String(b64)); paths.Add(fp0); }
                    var sb = new StringBuilder();
                    sb.Append("VÙNG NGƯỜI DÙNG KHOANH TRÊN BẢN VẼ (toạ độ WCS, mm): [")
                      .Append(string.Join(", ", w.Select(v => Math.Round(v).ToString(CultureInfo.InvariantCulture)).ToArray()))
                      .Append("] — rộng ").Append(Math.Round(dx)).Append(" × cao ").Append(Math.Round(dy))
                      .Append(" mm. Ảnh: vung_khoanh.png (cùng thư mục).\n\n");
                    // Each object listing is optional; a failing call leaves its heading without
                    // data and the file is still written.
                    try { sb.Append("Đối tượng Dalmerix trong vùng (dalmerix_plan):\n").Append(AiJson.Write(AiBridge.Call("dalmerix_plan", new Dictionary<string, object> { { "window", cwin }, { "limit", 60 } }))).Append("\n\n"); }
                    catch { }
                    try { sb.Append("Các đối tượng trong vùng (acad_entities, tối đa 150):\n").Append(AiJson.Write(AiBridge.Call("entities", new Dictionary<string, object> { { "window", cwin }, { "limit", 150 } }))); }
                    catch { }
                    string fp = Path.Combine(dir, "vung_khoanh.txt");
                    // Written as UTF-8 without a byte-order mark.
                    File.WriteAllText(fp, sb.ToString(), new UTF8Encoding(false));
                    paths.Add(fp);
                }
                catch (Exception ex) { err = ex.Message; }
                Ui(() =>
                {
                    if (err != null) { AddNote("Không chụp được vùng: " + err, true); return; }
                    AddFiles(paths);
                    // A lead-in is placed only when the input is empty so typed text is not
                    // overwritten.
                    if (input.Text.Trim() == "") input.Text = "Ở vùng anh vừa khoanh: ";
                    try { input.Focus(); input.SelectionStart = input.Text.Length; } catch { }
                    AddNote("Đã đính kèm ảnh + danh sách đối tượng của vùng khoanh — gõ câu hỏi rồi Gửi.", false);
                });
            }) { IsBackground = true, Name = "DalmerixAiZone" }.Start();
        }

        /// <summary>
        /// Puts the text in the input and sends it through the normal Submit path.
        /// </summary>
        internal void AskText(string t) { input.Text = t; Submit(); }
        /// <summary>
        /// Sends the input plus attachments as a new turn. Nothing happens when busy, or when both
        /// text and files are empty. If another drawing became active, only the switch happens and
        /// the user must send again; a rename of the same drawing is rekeyed and then sent.
        /// </summary>
        void Submit()
        {
            string t = input.Text.Trim();
            if (t == "" && files.Count == 0 || busy) return;
            // Bản vẽ đang hoạt động khác bản vẽ của phiên → chuyển cuộc chat trước
            Document curDoc = AcCore.DocumentManager.MdiActiveDocument;
            if (curDoc != sessDoc) { DocChanged(); return; }
            if (KeyOf(curDoc) != session) Rekey();       // đổi tên (Save As): cùng bản vẽ, nối tiếp
            // Files are copied before the list is cleared so the chips disappear while the copy
            // travels with the request.
            var fs = new List<string>(files); files.Clear(); RenderAtt();
            // Gửi tin mới khi còn bản nháp = giữ bản nháp
            KeepDraft(true);
            // The pending note goes in front of the typed text, e.g. note "X" and text "hi" become
            // "X\nhi"; with empty text only the note is sent. The user bubble shows only what was
            // typed.
            string send0 = t; if (afterNote != null) { send0 = afterNote + (t == "" ? "" : "\n" + t); afterNote = null; }
            // The turn counters start at zero so OnEvent collects only this turn's drawing
            // changes.
            turnSteps = turnAdd = turnMod = turnErase = 0; turnHandles.Clear();
            input.Clear(); AddUser(t + (fs.Count > 0 ? (t == "" ? "" : "\n") + "Tệp: " + String.Join(", ", fs.Select(f => Path.GetFileName(f)).ToArray()) : ""));
            SetBusy(true);
            string sess = session, doc = sessPath; int ep = epoch;
            // Session, document and epoch are passed by value so a switch during the request
            // cannot redirect its events.
            new Thread(() => Run(send0, t, fs, sess, doc, ep)) { IsBackground = true, Name = "DalmerixAiChat" }.Start();
        }
        /// <summary>
        /// Also restyles the send button as a red Stop while busy.
        /// </summary>
        void SetBusy(bool on)
        {
            busy = on;
            send.Text = on ? "Dừng" : "Gửi";
            send.BackColor = on ? Color.FromArgb(200, 70, 60) : DtPalette.Btn;
            send.ForeColor = on ? Color.White : DtPalette.Fg;
        }
        /// <summary>
        /// Posts /chat with the full text and the typed "show" text, adding the file list only when
        /// there is one. The reply is read line by line; only "data:" lines are parsed, bad JSON is
        /// skipped, and each event runs on the UI thread only while the epoch still matches.
        /// </summary>
        void Run(string text, string show, List<string> fs, string sess, string doc, int ep)
        {
            try
            {
                AiAgent.Ensure();
                var d = new Dictionary<string, object> { { "session", sess }, { "app", "autocad" }, { "text", text }, { "show", show }, { "doc", doc } };
                if (fs.Count > 0) d["files"] = fs.Cast<object>().ToList();
                var req = AiAgent.Request("/chat", d, 30000);
                // Reading continues until the gateway closes the stream.
                using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (!line.StartsWith("data:")) continue;
                        Dictionary<string, object> ev;
                        try { ev = AiJson.Obj(AiJson.Parse(line.Substring(5).Trim())); } catch { continue; }
                        if (ev != null) Ui(() => { if (ep == epoch) OnEvent(ev); });
                    }
                }
            }
            catch (Exception ex) { Ui(() => { if (ep == epoch) AddNote("Lỗi kết nối bộ chat: " + ex.Message, true); }); }
            finally { Ui(() => { if (ep != epoch) return; SetBusy(false); curText = null; CheckSwitch(); }); }
        }
        /// <summary>
        /// Applies one stream event by its "t" field: text delta, info or error note, tool call
        /// progress, or end of turn. Unknown types are ignored.
        /// </summary>
        void OnEvent(Dictionary<string, object> d)
        {
            string t = AiJson.Str(d, "t", "");
            switch (t)
            {
                case "delta": AppendText(AiJson.Str(d, "text", "")); break;
                case "info": AddNote(AiJson.Str(d, "msg", ""), false); break;
                case "error": AddNote(AiJson.Str(d, "msg", "Lỗi"), true); break;
                case "tool":
                    string id = AiJson.Str(d, "id", "");
                    AiToolRow row;
                    // The first event for a call id creates its row; later events with the same id
                    // update it.
                    if (!rows.TryGetValue(id, out row)) { row = new AiToolRow(AiJson.Str(d, "name", "?")); rows[id] = row; Add(row); curText = null; }
                    if (d.ContainsKey("input")) row.SetInput(AiJson.Get(d, "input"));
                    string st = AiJson.Str(d, "state", "run");
                    // Any state other than "run" is final; only "ok" counts as success.
                    if (st != "run") row.SetDone(st == "ok", AiJson.Str(d, "out", ""), AiJson.Bool(d, "image", false));
                    // A finished audit call also draws the interactive card from the latest audit
                    // result.
                    if (st == "ok" && row.Tool == "dalmerix_audit" && AiDalmerix.LastAudit != null) { Fit(row); ShowAudit(AiDalmerix.LastAudit); }   // thẻ Soát tương tác (bấm mục = phóng tới)
                    // After a macro is saved or removed the status is fetched again so the quick
                    // row matches.
                    if (st == "ok" && (row.Tool == "macro_save" || row.Tool == "macro_remove")) RefreshStatus();   // nút mới → hàng nút
                    var ch = AiJson.Obj(AiJson.Get(d, "changes"));
                    // Only AutoCAD changes are counted (a missing app counts as AutoCAD); each
                    // such tool call adds one undo step and its handles for highlighting.
                    if (ch != null && AiJson.Str(ch, "app", "autocad") == "autocad")
                    {
                        turnSteps++; turnAdd += (int)AiJson.Num(ch, "added", 0); turnMod += (int)AiJson.Num(ch, "modified", 0); turnErase += (int)AiJson.Num(ch, "erased", 0);
                        foreach (object h in AiJson.Arr(AiJson.Get(ch, "handles")) ?? new List<object>()) turnHandles.Add(Convert.ToString(h));
                    }
                    Fit(row); ScrollEnd();
                    break;
                case "done":
                    if (AiJson.Bool(d, "stopped", false)) AddNote("Đã dừng.", false);
                    // The keep/discard bar appears only when the turn changed the drawing.
                    if (turnSteps > 0) ShowDraft();     // bản vẽ có thay đổi → thẻ Giữ/Bỏ/Xem
                    break;
            }
        }

        // Live-test: bấm nút ✓Giữ/✕Bỏ của thẻ nháp gần nhất; trả chữ trước khi bấm (rỗng = không có thẻ)
        internal string DraftPress(string op)
        {
            if (draft == null) return "";
            string was = draft.Text0;
            draft.Press(op);
            return was;
        }

        // Thẻ Giữ/Bỏ/Xem nổi bật trong dòng chat sau lượt có thay đổi bản vẽ
        void ShowDraft()
        {
            var hs = turnHandles.ToList();
            int steps = turnSteps;
            string sum = "Claude vừa sửa bản vẽ: " + (turnAdd > 0 ? "thêm " + turnAdd : "") + (turnMod > 0 ? (turnAdd > 0 ? " · " : "") + "sửa " + turnMod : "")
                       + (turnErase > 0 ? ((turnAdd + turnMod > 0 ? " · " : "") + "xóa " + turnErase) : "") + " (" + steps + " bước Undo)."
                       + (hs.Count > 0 ? " Phần mới đang tô sáng." : "");
            turnSteps = turnAdd = turnMod = turnErase = 0; turnHandles.Clear();
            KeepDraft(true);
            draft = new AiDraftBar(sum, hs.Count > 0);
            int n = steps;
            var bar0 = draft;
            // Handlers check that this bar is still the current draft, so buttons on an older bar
            // do nothing.
            draft.Keep += () => { if (draft == bar0) KeepDraft(false); };
            draft.Discard += () => { if (draft == bar0) DiscardDraft(n); };
            draft.View += () => AiBridge.ShowHandles(hs);
            Add(draft); curText = null;
            try { if (hs.Count > 0) AiBridge.Highlight(hs); AiBridge.ArmGuard(); } catch { }
        }
        /// <summary>
        /// Clears highlight and guard and marks the bar done; auto notes that a new message kept
        /// it.
        /// </summary>
        void KeepDraft(bool auto)
        {
            if (draft == null) return;
            AiBridge.ClearHighlight(); AiBridge.DisarmGuard();
            draft.Done(auto ? "Đã giữ (tin nhắn mới)." : "Đã giữ.");
            draft = null;
        }
        /// <summary>
        /// Undoes the turn's steps on a background thread and tells the model through afterNote. It
        /// does nothing while busy; when the drawing changed after the draw, it warns first because
        /// undoing n steps may also undo the user's own edits.
        /// </summary>
        void DiscardDraft(int steps)
        {
            if (draft == null || busy) return;
            if (AiBridge.ExternalChanges > 0
                && MessageBox.Show("Bản vẽ đã có thay đổi khác sau khi Claude vẽ. Bỏ sẽ lùi " + steps
                    + " bước Undo gần nhất — có thể lùi cả thao tác của anh.\nVẫn bỏ?",
                    "Dalmerix - Trợ lý AI", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // The bar is detached before the undo starts so a second press cannot run it again.
            var bar = draft; draft = null;
            AiBridge.ClearHighlight(); bar.Done("Đang bỏ…");
            new Thread(() =>
            {
                string msg;
                try
                {
                    AiBridge.UndoSteps(steps);
                    msg = "Đã bỏ (lùi " + steps + " bước Undo).";
                    afterNote = "[Ghi chú cho Claude: người dùng đã BỎ (Undo) toàn bộ thay đổi lần trước của bạn — bản vẽ đã trở lại như trước đó.]";
                }
                catch (Exception ex) { msg = "Không bỏ được: " + ex.Message; }
                Ui(() => bar.Done(msg));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Only asks the gateway to stop; busy is cleared when the stream in Run ends.
        /// </summary>
        void Stop() { string sess = session; new Thread(() => { try { AiAgent.Post("/stop", new Dictionary<string, object> { { "session", sess } }, 15000); } catch { } }) { IsBackground = true }.Start(); }
        /// <summary>
        /// Starts over on the active drawing: stops a running turn, keeps the draft, clears pending
        /// note, card and deferred switch, and asks the gateway to reset the old key. BindDoc bumps
        /// the epoch so events from the old stream are dropped.
        /// </summary>
        void Reset()
        {
            string old = session;
            if (busy) Stop();
            KeepDraft(true);
            afterNote = null; lastCard = null; pendingSwitch = false;
            new Thread(() => { try { AiAgent.Post("/reset", new Dictionary<string, object> { { "session", old } }, 15000); } catch { } }) { IsBackground = true }.Start();
            BindDoc(AcCore.DocumentManager.MdiActiveDocument);
            rows.Clear(); curText = null; chat.Controls.Clear(); SetBusy(false); Intro(); RefreshStatus();
            try { input.Focus(); } catch { }
        }

        /// <summary>
        /// Loads current settings synchronously (5 s timeout) and opens the settings form; on OK
        /// the result is posted and the status refreshed, and a save error is shown but the note
        /// still follows.
        /// </summary>
        void ShowSettings()
        {
            Dictionary<string, object> s = null;
            try { AiAgent.Ensure(); s = AiAgent.Post("/status", null, 5000); }
            catch (Exception ex) { MessageBox.Show("Không gọi được bộ chat: " + ex.Message, "Dalmerix - Trợ lý AI"); return; }
            using (var form = new AiSettingsForm(s))
            {
                if (form.ShowDialog() != DialogResult.OK) return;
                try { AiAgent.Post("/settings", form.Result, 10000); }
                catch (Exception ex) { MessageBox.Show("Lưu cài đặt lỗi: " + ex.Message, "Dalmerix - Trợ lý AI"); }
                RefreshStatus();
                AddNote("Đã lưu cài đặt — cuộc chat tiếp theo dùng cài đặt mới.", false);
            }
        }
    }
}
