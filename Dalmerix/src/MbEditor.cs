using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace TorvoLia
{
    // ---- Bố trí tự do: trình soạn thảo ------------------------------------------------
    // Khối chữ nhật được kéo / dời / co giãn trên khung mặt bằng từng tầng.
    internal class MbEditor : UserControl
    {
        // ---- kết nối ngữ cảnh -----------------------------------------------------------
        internal Func<PgOpt> GetOpt;               // bảng Thiết kế hiện tại
        internal Func<PgPlan> GetProposal;         // phương án máy đề xuất (nguồn "Từ phương án máy")
        internal Func<string, List<PgFurnItem>> FurnItems { get { return Ops.FurnItems; } set { Ops.FurnItems = value; } }
        internal Action<PgFree, PgPlan> OnChanged; // bố trí tự do + khung vừa thay đổi
        internal Action OnDraw;                    // vẽ bản vẽ từ bố trí tự do
        internal PgOpen PickQ;
        internal readonly EdCanvas Canvas;
        private Button bDraw;
        internal Func<Dictionary<string, string>> GetExtra;   // Dictionary của OV để lưu cạnh bố trí
        internal Action<PgOpt, Dictionary<string, string>> OnLoaded; // đổ bố trí lên giao diện (hai chiều)
        internal Action AfterLoad; // sau khi mở file: Vẽ trực tiếp
        internal Func<string> GetDir; // thư mục lưu/mở gần nhất
        internal static string AutoPath; // bố trí tự lưu gần nhất
        internal string LastFile; // file vừa lưu/mở (hộp thoại nhớ thư mục)

        internal PgFree Edit { get { return Ops.E; } set { Ops.E = value; } }  // ngữ nghĩa tham chiếu giữ nguyên
        internal PgPlan Built { get { return Ops.P; } set { Ops.P = value; } }
        internal string Note { get { return Ops.Note; } set { Ops.Note = value; } }
        internal readonly EditOps Ops = new EditOps(null);

        // Tầng vừa chọn (bấm thân tầng)
        internal bool PickLv;

        internal static Action<bool> FocusHook;
        internal Func<string, bool> GetFlag;
        internal Action<string, bool> SetFlag;
        private bool flagSync;
        internal Action ManualCut;
        internal Func<List<double[]>> GetLot;
        internal Func<int> GetCutN;
        internal Func<PgPlan, List<PgCut>> GetDrawCuts;
        private bool axesSync;
        private bool copyFurn;

        // ---- bảng công cụ / thông báo ---------------------------------------------------
        private FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
            WrapContents = true, Padding = new Padding(2) };
        private Label notes = new Label { Dock = DockStyle.Bottom, AutoSize = false, Height = 86,
            Padding = new Padding(4, 2, 4, 2) };
        // Hàng thuộc tính: chọn khối (phòng hoặc thang) → nhập số.
        private FlowLayoutPanel prop = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
            WrapContents = true, Padding = new Padding(2), Visible = false };
        internal int PickFloor = -1, PickBox = -1;
        private bool building;
        private Dictionary<string, Action<string>> propSet = new Dictionary<string, Action<string>>();
        private readonly List<KeyValuePair<CheckBox, string>> flagBoxes = new List<KeyValuePair<CheckBox, string>>();
        private readonly ToolTip propTip = new ToolTip();   // chú thích của hàng thuộc tính

        // ---------------------------------------------------------------------------------
        public MbEditor()
        {
            Canvas = new EdCanvas(this) { Dock = DockStyle.Fill };
            // Every change made through Ops reaches AfterChange, which drives OnChanged and the
            // autosave.
            Ops.Changed = e => AfterChange();
            BackColor = EdTheme.Panel; ForeColor = EdTheme.Fg;
            bar.BackColor = EdTheme.Panel;
            bar.Controls.Add(Btn("Bắt đầu trống",
                "Mọi tầng trống (chỉ có khung lô) — kéo mô-đun thả vào",
                (s, e) => StartBlank()));
            bar.Controls.Add(Btn("Từ phương án máy",
                "Lấy phương án máy đề xuất đang xem làm bản để sửa tự do",
                (s, e) => FromProposal()));
            bar.Controls.Add(Gap(Btn("↶ Hoàn tác", "Ctrl+Z", (s, e) => Undo())));
            bar.Controls.Add(Btn("↷ Làm lại", "Ctrl+Y", (s, e) => Redo()));
            bar.Controls.Add(Gap(Btn("Mở file…",
                "Mở file bố trí .mbtd đã lưu, hoặc bố trí tự lưu lần trước",
                (s, e) => OpenMenu((Control)s))));
            bar.Controls.Add(Btn("Lưu file…",
                "Lưu bố trí ra file .mbtd (lô, cao tầng, tường, khối, thang, cửa, " +
                "đồ nội thất, lưới cột, mặt cắt, các tích vẽ) để mở lại phiên sau",
                (s, e) => SaveDlg()));
            bDraw = Gap(Btn("✎ Vẽ vào bản vẽ",
                "Vẽ bố trí này (tường, cửa, thang, nhãn phòng, nội thất, DIM, trục, mặt cắt," +
                " mặt đứng theo các ô Vẽ ra bản vẽ)",
                (s, e) => { if (OnDraw != null) OnDraw(); }));
            bDraw.Font = EdTheme.FB;
            bar.Controls.Add(bDraw);
            notes.BackColor = EdTheme.Panel; notes.ForeColor = EdTheme.Dim;
            notes.Font = EdTheme.F;
            prop.BackColor = EdTheme.Panel;
            Controls.Add(Canvas);
            Controls.Add(notes);
            Controls.Add(prop);
            Controls.Add(bar);
            Canvas.TabStop = true;
            // Chuột vào khung vẽ → focus ngay (phím tắt tiện), nhưng KHÔNG cướp focus
            // khi đang gõ trong ô nhập.
            Canvas.MouseEnter += delegate
            {
                // FocusHook errors are swallowed so a hook failure cannot block mouse handling.
                // Focus is not taken while a TextBox is active.
                if (FocusHook != null) { try { FocusHook(true); } catch { } }
                if (!(ActiveControl is TextBox)) Canvas.Focus();
            };
            Canvas.MouseLeave += delegate
            {
                // While the user is typing in a box, leaving the canvas does not report focus
                // loss.
                if (ActiveControl is TextBox) return;   // đang gõ trong ô nhập
                if (FocusHook != null) { try { FocusHook(false); } catch { } }
            };
            Canvas.KeyDown += (s, e) =>
            {
                if (e.Control && e.KeyCode == Keys.Z) { Undo(); return; }
                if (e.Control && e.KeyCode == Keys.Y) { Redo(); return; }
                if (e.KeyCode == Keys.Delete) { Canvas.DeleteHover(); return; }
                if (e.KeyCode == Keys.R) { Canvas.RotateHover(); return; }
                // Esc cancels a section cut being placed.
                if (e.KeyCode == Keys.Escape) Canvas.EndCut(true);
            };
        }

        private Button Btn(string t, string tip, EventHandler h)
        {
            var b = new Button { Text = t, AutoSize = true, FlatStyle = FlatStyle.Flat,
                BackColor = EdTheme.Btn, ForeColor = EdTheme.Fg, Margin = new Padding(2),
                Font = EdTheme.F };
            b.FlatAppearance.BorderColor = Color.FromArgb(90, 100, 115);
            b.Click += h;
            new ToolTip().SetToolTip(b, tip);
            return b;
        }
        /// <summary>
        /// The wider left margin separates button groups on the toolbar.
        /// </summary>
        private static Button Gap(Button b) { b.Margin = new Padding(14, 2, 2, 2); return b; }

        internal bool ShowDraw { get { return bDraw.Visible; } set { bDraw.Visible = value; } }

        // Dựng lại bố trí từ khung sửa (khi vừa đổi Levels trong bảng Thiết kế).
        internal void Reload() { Rebuild(false); }

        internal void FromProposal()
        {
            var prop = GetProposal != null ? GetProposal() : null;
            var opt = GetOpt != null ? GetOpt() : null;
            // A layout can be taken only when both a machine proposal and the Design options
            // exist.
            var free = prop != null && opt != null ? PlanGen.FreeFrom(prop, opt) : null;
            if (free == null)
            {
                Say("Chưa có phương án máy để lấy (chọn \"Máy đề xuất\" trên bảng trước).", true);
                return;
            }
            // Push comes before Edit is replaced, so Ctrl+Z brings back the previous layout.
            Push();
            Edit = free;
            Canvas.SelectRoom(null);
            Ops.SkipGuard();
            Rebuild(true);
            AxesSync(false);   // lưới cột theo ô Trục, cột
        }

        // Bắt đầu trống: MỌI tầng trống — chỉ có khung lô; kéo module từ bảng thả vào từng tầng.
        internal void StartBlank()
        {
            var opt = GetOpt != null ? GetOpt() : null;
            if (opt == null) return;
            // With no Design options nothing is pushed or replaced.
            Push();
            Edit = PlanGen.FreeNew(opt);
            Canvas.SelectRoom(null);
            Ops.SkipGuard();
            Rebuild(true);
            AxesSync(false);   // lưới cột theo ô Trục, cột (nếu đang bật)
        }

        // Lưu/mở bố trí ra file (.mbtd) — file độc lập: cả lô, tầng, khối, cửa, đồ
        // nội thất, lưới, mặt cắt + các tích vẽ; mở ra phục hồi đầy đủ.
        // null = thành công, ngược lại là thông báo lỗi.
        internal string SaveTo(string path)
        {
            if (Edit == null) return "chưa có bố trí để lưu";
            try
            {
                // The file is written as UTF-8 without a byte-order mark; it is read back as
                // UTF-8.
                File.WriteAllText(path, PlanStore.Save(Edit, GetExtra != null ? GetExtra() : null, true),
                    new UTF8Encoding(false));
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }
        internal string LoadFrom(string path, string what)
        {
            PgFree free;
            Dictionary<string, string> extra;
            string saved;
            // Read or parse failures come back as the message text; the caller shows it.
            try { free = PlanStore.Load(File.ReadAllText(path, Encoding.UTF8), GetOpt != null ? GetOpt() : null,
                    out extra, out saved); }
            catch (Exception ex) { return ex.Message; }
            // OnLoaded fills the Design panel before Edit is replaced. Grid/flag sync during that
            // fill would act on the old layout, so it is held off until the finally below.
            axesSync = true;   // đang đổ bảng theo file: không đồng bộ trục/lưới giữa chừng
            try { if (OnLoaded != null) OnLoaded(free.O.Clone(), extra); }  // 1) bảng Thiết kế khớp lô + tích vẽ
            finally { axesSync = false; }
            // Push happens only after the file has parsed. A failed open returns the error with no
            // undo step and the current layout untouched.
            Push();
            Edit = free;                                                    // 2) rồi tầng/khối/cửa
            Canvas.SelectRoom(null);
            // Every selection index is reset, because the old floor and box ids may not exist in
            // the loaded layout.
            PickFloor = -1; PickBox = -1; PickQ = null; PickLv = false;
            Ops.SkipGuard();
            Note = "Đã mở " + (what ?? Path.GetFileName(path))
                 + (saved != "" ? " (lưu lúc " + saved + ")" : "") + ": lô "
                 + (free.O.W / 1000.0).ToString("0.##", CultureInfo.InvariantCulture) + " × "
                 + (free.O.D / 1000.0).ToString("0.##", CultureInfo.InvariantCulture)
                 + " m, " + free.Floors.Count + " tầng, " + free.Floors.Sum(f => f.Boxes.Count)
                 + " khối. Ctrl+Z trả lại bố trí trước."
                 + (free.Doc != null && free.Doc.ReadOnly ? " ⚠ " + free.Doc.ReadOnlyWhy : "");
            Rebuild(true);
            AxesSync(false);   // lưới cột theo ô Trục, cột
            // Errors from AfterLoad are swallowed, so a load that got this far still reports
            // success.
            if (AfterLoad != null) try { AfterLoad(); } catch { }
            return null;
        }

        private string DefName()
        {
            var o = Edit != null && Edit.O != null ? Edit.O : (GetOpt != null ? GetOpt() : null);
            // Example: a 5000 × 20000 mm lot with 4 levels gives "MBTD 5x20 4 tang.mbtd". With no
            // options it is "MBTD.mbtd".
            return "MBTD" + (o != null
                ? " " + (o.W / 1000.0).ToString("0.##", CultureInfo.InvariantCulture) + "x"
                  + (o.D / 1000.0).ToString("0.##", CultureInfo.InvariantCulture) + " "
                  + o.Levels.Count + " tang"
                : "") + ".mbtd";
        }
        private void SaveDlg()
        {
            if (Edit == null) { Say("Chưa có bố trí để lưu — bắt đầu trống / từ phương án máy trước.", true); return; }
            using (var dlg = new SaveFileDialog())
            {
                dlg.Filter = "Bố trí MBTD (*.mbtd)|*.mbtd";
                dlg.DefaultExt = "mbtd"; dlg.AddExtension = true;
                dlg.OverwritePrompt = true;
                dlg.Title = "Lưu bố trí mặt bằng";
                // The dialog opens in the folder of the last saved or opened file, otherwise in
                // GetDir. A missing folder is ignored.
                var dir = LastFile != null ? Path.GetDirectoryName(LastFile) : (GetDir != null ? GetDir() : null);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) dlg.InitialDirectory = dir;
                dlg.FileName = LastFile != null ? Path.GetFileName(LastFile) : DefName();
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                var err = SaveTo(dlg.FileName);
                if (err != null) { Say("Không lưu được: " + err, true); return; }
                // LastFile is updated only after a successful write.
                LastFile = dlg.FileName;
                Say("Đã lưu bố trí: " + dlg.FileName + " — mở lại bằng \"Mở file…\".", false);
            }
        }
        private void OpenMenu(Control at)
        {
            var m = new ContextMenuStrip();
            m.Items.Add("Mở file bố trí (.mbtd)…", null, (s, e) => OpenDlg());
            // The autosave item is offered only when the autosave path is set and the file exists.
            if (AutoPath != null && File.Exists(AutoPath))
                m.Items.Add("Bố trí tự lưu lần trước ("
                    + File.GetLastWriteTime(AutoPath).ToString("dd/MM HH:mm", CultureInfo.InvariantCulture) + ")",
                    null, (s, e) => { var err = LoadFrom(AutoPath, "bố trí tự lưu lần trước"); if (err != null) Say("Không mở được: " + err, true); });
            m.Show(at, new Point(0, at.Height));
        }
        private void OpenDlg()
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Filter = "Bố trí MBTD (*.mbtd)|*.mbtd|Mọi file (*.*)|*.*";
                dlg.Title = "Mở bố trí mặt bằng";
                var dir = LastFile != null ? Path.GetDirectoryName(LastFile) : (GetDir != null ? GetDir() : null);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) dlg.InitialDirectory = dir;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                var err = LoadFrom(dlg.FileName, null);
                if (err != null) { Say("Không mở được " + Path.GetFileName(dlg.FileName) + ": " + err, true); return; }
                // LastFile changes only when the open succeeded.
                LastFile = dlg.FileName;
            }
        }

        // Nút Lấy sẵn chọn tầng mẫu: nếu chưa có bố trí thì bắt đầu trống (tầng đã
        // có nền thì giữ nguyên — người dùng tự quản lý).
        internal void StartFor(string tpl) { if (Edit == null) StartBlank(); }
        // Nhật ký: ghi trạng thái trước khi đổi.
        internal void Push() { Ops.Push(); }
        internal void PopUndo() { Ops.PopUndo(); }
        internal void Revert(string why) { Ops.Revert(why); UpdateUi(); }
        internal bool NoteBad { get { return Ops.NoteBad; } set { Ops.NoteBad = value; } }
        /// <summary>
        /// The room selection is cleared before the state changes, so it never points into the
        /// replaced layout.
        /// </summary>
        internal void Undo() { if (!Ops.CanUndo) return; Canvas.SelectRoom(null); Ops.Undo(); UpdateUi(); }
        private void Redo() { if (!Ops.CanRedo) return; Canvas.SelectRoom(null); Ops.Redo(); UpdateUi(); }
        // Khối Lock=true giữ nguyên trong một lần đổi. Trả mô tả vi phạm, null = hợp lệ.
        internal static string LockViolation(PgFree prev, PgFree cur) { return EditOps.LockViolation(prev, cur); }

        // Dựng lại nháp từ bố trí tự do (không ghi Push)
        internal void Rebuild(bool notify) { Ops.Rebuild(notify); UpdateUi(); }
        internal void UpdateUi() { ShowNotes(); ShowProps(); SyncFlags(); Canvas.Invalidate(); }
        private void AfterChange()
        {
            if (OnChanged != null) OnChanged(Edit, Built);
            // Tự lưu vào AutoPath khi bố trí đã có khối.
            if (Edit != null && AutoPath != null && Edit.Floors.Any(f => f.Boxes.Count > 0))
                try { File.WriteAllText(AutoPath, PlanStore.Save(Edit, GetExtra != null ? GetExtra() : null, true),
                        new UTF8Encoding(false)); } catch { }
        }

        private void ShowNotes()
        {
            if (Edit == null)
            {
                Say("Bấm \"Bắt đầu trống\" để có các tầng trống, hoặc \"Từ phương án máy\" để " +
                    "sửa tự do phương án đang xem. Kéo mô-đun ở hàng trên thả vào tầng.", false);
                return;
            }
            var t = Built != null ? Built.Summary + " · không kiểm tra kích thước (người dùng tự tính)." : "";
            if (Canvas.Room != null) t = Canvas.RoomHelp() + "\n" + t;
            // NoteBad is read and reset here, so the error colour lasts for one refresh only.
            bool err = NoteBad; NoteBad = false;
            // Khối chồng nhau: dòng báo lỗi
            var la = new List<string>();
            for (int k = 0; k < Edit.Floors.Count; k++)
                foreach (var p in PlanGen.FreeOverlaps(Edit, k))
                    la.Add(FloorTitle(k) + ": " + BoxTitle(p[0]) + " chồng lên " + BoxTitle(p[1]));
            if (la.Count > 0)
            {
                // Only the first four overlaps are named; "…" marks that there are more.
                t = "⚠ Khối chồng nhau (viền đỏ) — " + string.Join("; ", la.Take(4).ToArray())
                    + (la.Count > 4 ? "…" : "")
                    + ". Bấm vào phần gạch đỏ để chọn khối chồng → Delete xóa (hoặc dời / thu nhỏ): "
                    + "khi vẽ, chỗ chồng ra tường sai (mặt cắt khác tầng giống nhau)."
                    + "\n" + t;
                err = true;
            }
            // Note is shown once, above the other text, and then cleared.
            if (Note != null) { t = Note + "\n" + t; Note = null; }
            Say(t + "\nKéo ô thả vào tầng · kéo khối dời (cả sang tầng khác) · kéo cạnh / góc co giãn (bám mép) · " +
                "cửa (máy không tự đặt): kéo ô CỬA thả lên tường, kéo cửa để dời, bấm cửa: nhập vị trí cách đầu tường / " +
                "rộng / cao / số cánh · phím R: xoay khối / thang / đồ nội thất / chiều mở cửa (chỗ chuột trỏ) · " +
                "bấm khối: nhập kích thước, tích Cố định để chốt · bấm phòng: đặt đồ nội thất · Delete xóa · " +
                "chuột phải: đổi loại / bề rộng / chép sang tầng · Ctrl+Z hoàn tác.", err);
        }
        internal void Say(string t, bool bad) { notes.Text = t; notes.ForeColor = bad ? EdTheme.Err : EdTheme.Dim; }

        // Chọn khối (từ khung) hoặc khi bỏ chọn phòng
        internal void Pick(int floor, PgBox b)
        {
            // A null box clears the selection to -1 for both floor and box.
            PickFloor = b == null ? -1 : floor; PickBox = b == null ? -1 : b.Id; PickQ = null;
            PickLv = false;
            ShowProps();
            Canvas.Invalidate();
        }
        // Bấm ô cửa: hàng thuộc tính của cửa
        internal void PickOpen(int floor, PgOpen q)
        {
            PickFloor = floor; PickBox = -1; PickQ = q;
            PickLv = false;
            ShowProps(); Canvas.Invalidate();
        }
        // Bấm thân tầng trống: hàng thuộc tính cao độ tầng
        internal void PickLevel(int floor)
        {
            PickFloor = floor; PickBox = -1; PickQ = null;
            // PickLv is only set for a real floor index; -1 clears the level row.
            PickLv = floor >= 0;
            ShowProps(); Canvas.Invalidate();
        }
        internal PgBox Picked()
        {
            return Edit != null && PickFloor >= 0 && PickFloor < Edit.Floors.Count
                ? Edit.Floors[PickFloor].Boxes.FirstOrDefault(b => b.Id == PickBox) : null;
        }

        // Hàng tọa độ của khối đang chọn (mm, gõ Enter để đặt chính xác)
        private void ShowProps()
        {
            // See building in Field/FieldText. The property row is only rebuilt after an apply
            // callback has finished.
            if (building) return;
            prop.SuspendLayout();
            propTip.RemoveAll();
            var oldProps = prop.Controls.Cast<Control>().ToArray();
            prop.Controls.Clear();
            DisposeLater(oldProps);
            propSet.Clear();
            var b = Picked();
            var o = Edit != null ? Edit.O : null;
            PgOpen Q = null;
            // PickQ is looked up again in Built on every call. It is matched by the same Tag when
            // it has one, otherwise by direction and a position within 1 mm on both axes.
            if (PickQ != null && Built != null && PickFloor >= 0 && PickFloor < Built.Floors.Count)
                Q = Built.Floors[PickFloor].Opens.FirstOrDefault(z => PickQ.Tag != null
                    ? z.Tag == PickQ.Tag : z.Tag == null && z.AlongX == PickQ.AlongX
                        && Math.Abs(z.X - PickQ.X) < 1 && Math.Abs(z.Y - PickQ.Y) < 1);
            if (b != null && o != null)
            {
                var lab = (b.IsStair ? "Thang" : PlanGen.FreeName(b.Kind)) + " (mm):";
                Cap(lab);
                bool locked = b.Lock;
                Field("Rộng", b.X1 - b.X0, v => Geo(b, q => q.X1 = q.X0 + v), true, null, locked);
                Field("Sâu", b.Y1 - b.Y0, v => Geo(b, q => q.Y1 = q.Y0 + v), true, null, locked);
                Field("Cách trái", b.X0, v => { double d = v - b.X0; Geo(b, q => { q.X0 += d; q.X1 += d; }); },
                    true, null, locked);
                Field("Cách mặt tiền", b.Y0, v => { double d = v - b.Y0; Geo(b, q => { q.Y0 += d; q.Y1 += d; }); },
                    true, null, locked);
                {
                    // Cố định (chốt kích thước + vị trí)
                    var lk = new CheckBox { Text = "Cố định", Checked = b.Lock, AutoSize = true,
                        ForeColor = b.Lock ? EdTheme.Accent : EdTheme.Fg, Font = EdTheme.FB,
                        Margin = new Padding(10, 4, 6, 0) };
                    propTip.SetToolTip(lk,
                        "Chốt kích thước + vị trí: không kéo / co giãn / xoay / xóa;" +
                        " khối khác không chen vào. Bỏ tích để sửa.");
                    // BeginInvoke: SetLock dựng lại cả hàng control — chạy sau khi xử lý xong click
                    lk.CheckedChanged += (s, e) => { bool on = lk.Checked;
                        // SetLock clears and rebuilds the row that contains this checkbox.
                        // BeginInvoke defers it until the CheckedChanged handler has returned.
                        if (IsHandleCreated) BeginInvoke(new Action(() => SetLock(b, on)));
                        else SetLock(b, on); };
                    propSet["Cố định"] = txt => SetLock(b, txt == "1" || txt.ToLowerInvariant() == "true");
                    prop.Controls.Add(lk);
                }
                // The reverse button is shown only for an unlocked stair; locked boxes get
                // read-only fields.
                if (b.IsStair && !locked)
                {
                    // Đảo chiều đi lên — giữ nguyên chỗ thang chiếm.
                    var rv = new Button { Text = "⇅ Đảo lên / xuống", AutoSize = true,
                        FlatStyle = FlatStyle.Flat, BackColor = EdTheme.Btn, ForeColor = EdTheme.Fg,
                        Font = EdTheme.F, Margin = new Padding(6, 1, 4, 1) };
                    rv.FlatAppearance.BorderColor = Color.FromArgb(90, 100, 115);
                    propTip.SetToolTip(rv, "Đảo hướng đi lên: bậc đầu sang đầu kia của thang (giữ chỗ thang chiếm)");
                    // BeginInvoke: thao tác dựng lại cả hàng control của nút — chạy sau khi xử lý xong click.
                    rv.Click += (s, e) => { if (IsHandleCreated) BeginInvoke(new Action(() => Canvas.StairReverse(b)));
                        else Canvas.StairReverse(b); };
                    propSet["Đảo hướng"] = txt => Canvas.StairReverse(b);
                    prop.Controls.Add(rv);
                }
                if (b.IsStair)
                {
                    // Riêng theo loại thang
                    Field("Rộng vế", b.SW, v => Stair(b, q => { q.SW = v;
                        // Widening the flight also raises the landing to at least 0.8 × the flight
                        // width. For example, SW 1200 gives SLand ≥ 960, and a larger existing
                        // landing is kept.
                        q.SLand = Math.Max(q.SLand, v * 0.8); }), true, null, locked);
                    double sD = PlanGen.FreeMaxH(Edit);
                    double sH = PlanGen.FreeStairN(b, sD);
                    // The step count is rounded, then forced odd. 0 or less stores 0, which means
                    // automatic; 18 becomes 19; 17 stays 17.
                    Field("Số bậc", sH, v => Stair(b, q => { int n2 = (int)Math.Round(v);
                        q.SN = n2 <= 0 ? 0 : n2 % 2 == 0 ? n2 + 1 : n2; }),
                        false, b.SN > 0 ? null : "tự động", locked);
                    Field("Rộng bậc", b.SB, v => Stair(b, q => q.SB = v), true, "mặt bậc", locked);
                    // The landing field appears only for stair kind 1, and for kind 3 when STurn
                    // is 0.
                    if (b.SKind == 1 || (b.SKind == 3 && b.STurn == 0))
                        Field("Chiếu nghỉ", b.SLand, v => Stair(b, q => q.SLand = v), true, null, locked);
                    if (b.SKind == 5)
                    {
                        Field("Hố thang máy rộng", b.SLiftW, v => Stair(b, q => q.SLiftW = v), true, null, locked);
                        Field("Hố thang máy sâu", b.SLiftD, v => Stair(b, q => q.SLiftD = v), true, null, locked);
                        Field("Hố pit sâu", b.SPit, v => Stair(b, q => q.SPit = v), true, "mặt cắt · 0 = không", locked);
                    }
                }
                // Tường riêng từng cạnh: 0 = theo tường chung ở OV
                int kp = PickFloor;
                // Side index order is left, right, front, back; it is passed straight to
                // BoxSideT/SetBoxWallT.
                string[] sides = { "Tường trái", "Tường phải", "Tường trước", "Tường sau" };
                for (int sdi = 0; sdi < 4; sdi++)
                {
                    // A copy of the loop index is needed: C# shares one for-loop variable across
                    // iterations, so capturing sdi would make every closure see 4.
                    int s2 = sdi;
                    Field(sides[sdi], Ops.BoxSideT(kp, b, sdi),
                        v => { Ops.SetBoxWallT(kp, b, s2, v); UpdateUi(); },
                        true,
                        sdi == 3 ? "dày · 0 = theo tường chung" : null, locked);
                }
            }
            else if (PickLv && o != null && PickFloor >= 0 && PickFloor < Edit.Floors.Count)
            {
                // Cao tầng từng tầng (mm); tiêu đề tầng cho biết đang chọn tầng nào
                int k = PickFloor;
                double z0 = PlanGen.FreeFloorZ(Edit, k);
                string fctx = Built != null && k < Built.Floors.Count
                    ? Built.Floors[k].Title.Replace("MẶT BẰNG ", "") : ("TẦNG " + (k + 1));
                Cap(fctx + " (mm):");
                // The hint "theo bảng" shows while this floor has no own height (H ≤ 0). Typing 0
                // goes back to the table height.
                Field("Cao tầng", PlanGen.FreeFloorH(Edit, k), v => Level(k, v), true,
                    "sàn " + (z0 == 0 ? "±0.000" : "+" + (z0 / 1000.0).ToString("0.000", CultureInfo.InvariantCulture))
                    + (Edit.Floors[k].H > 0 ? "" : " · theo bảng (gõ 0 = theo bảng)"), false);
                Field("Tường bao", o.To, v => SetWalls(v, 0), true, null, false);
                Field("Tường ngăn", o.Ti, v => SetWalls(0, v), true, "cả nhà", false);
                if (Edit.Floors.Count > 1)
                {
                    // chép TỪ tầng đang chọn SANG tầng khác (hoặc mọi tầng trên) — FreeCopyFloor
                    var tgs = new List<int[]>();   // mỗi phần: mảng tầng đích
                    var lab = new List<string> { "—" };
                    for (int j2 = 0; j2 < Edit.Floors.Count; j2++)
                        if (j2 != k) { tgs.Add(new[] { j2 }); lab.Add(FloorTitle(j2)); }
                    var up = FloorsAbove(k);
                    // "mọi tầng trên" appears only when at least two non-tum floors lie above,
                    // because a single floor is already listed by name.
                    if (up.Length >= 2) { tgs.Add(up); lab.Add("mọi tầng trên"); }
                    // Chép nội thất kèm theo nếu tích "cả nội thất"
                    Choice("Chép bố trí sang", lab.ToArray(), 0, i =>
                        CopyFloor(k, tgs[i - 1], copyFurn));
                    var cf = new CheckBox { Text = "cả nội thất", Checked = copyFurn, AutoSize = true,
                        ForeColor = copyFurn ? EdTheme.Accent : EdTheme.Fg,
                        Font = EdTheme.F, Margin = new Padding(0, 5, 8, 0) };
                    propTip.SetToolTip(cf, "Chép cả đồ nội thất đã đặt trong phòng (bỏ tích: chỉ phòng + cửa, phòng tầng đích để trống)");
                    cf.CheckedChanged += (s2, e2) => { copyFurn = cf.Checked;
                        cf.ForeColor = copyFurn ? EdTheme.Accent : EdTheme.Fg; };
                    propSet["cả nội thất"] = txt => { copyFurn = txt == "1" || txt.ToLowerInvariant() == "true"; };
                    prop.Controls.Add(cf);
                }
                // Lưới cột BTCT: tích "Lưới cột" — cột ở mọi giao trục, mọi tầng.
                var gr = Edit.Grid;
                {
                    var gc = new CheckBox { Text = "Lưới cột", Checked = gr.On, AutoSize = true,
                        ForeColor = gr.On ? EdTheme.Accent : EdTheme.Fg, Font = EdTheme.FB,
                        Margin = new Padding(12, 4, 4, 0) };
                    gc.CheckedChanged += (s2, e2) => { bool on = gc.Checked;
                        if (IsHandleCreated) BeginInvoke(new Action(() => SetGrid(on, null, null, null, false)));
                        else SetGrid(on, null, null, null, false); };
                    propSet["Lưới cột"] = txt => SetGrid(txt == "1" || txt.ToLowerInvariant() == "true",
                        null, null, null, false);
                    prop.Controls.Add(gc);
                }
                if (gr.On)
                {
                    FieldText("Trục " + PgGrid.AxName(true, 0) + "–"
                          + PgGrid.AxName(true, Math.Max(1, gr.Xs.Count - 1)) + " (ngang lô)",
                        PlanGen.FreeGridBays(gr.Xs), t => SetGrid(true, t, null, null, false), 120);
                    FieldText("Trục " + PgGrid.AxName(false, 0) + "–"
                          + PgGrid.AxName(false, Math.Max(1, gr.Ys.Count - 1)) + " (dọc lô)",
                        PlanGen.FreeGridBays(gr.Ys), t => SetGrid(true, null, t, null, false), 170);
                    FieldText("Cột", Math.Round(gr.CW) + "x" + Math.Round(gr.CD),
                        t => SetGrid(true, null, null, t, false), 70);
                    var ga = new Button { Text = "Tự động", AutoSize = true,
                        FlatStyle = FlatStyle.Flat, BackColor = EdTheme.Btn, ForeColor = EdTheme.Fg,
                        Font = EdTheme.F, Margin = new Padding(4, 1, 4, 1) };
                    ga.FlatAppearance.BorderColor = Color.FromArgb(90, 100, 115);
                    propTip.SetToolTip(ga, "Trục tự động theo bố trí: mép lô + cạnh khối dài nhất, nhịp ≤ 6 m");
                    ga.Click += (s, e) => { if (IsHandleCreated) BeginInvoke(new Action(() => SetGrid(true, null, null, null, true)));
                        else SetGrid(true, null, null, null, true); };
                    propSet["Lưới tự động"] = txt => SetGrid(true, null, null, null, true);
                    prop.Controls.Add(ga);
                }
            }
            else if (Q != null)
            {
                // Ô cửa sửa được từng cái (bấm cửa): loại / bề rộng / cao / cách đầu / bản lề / hướng mở
                var q = Q; int k = PickFloor; bool win = PlanGen.IsWindow(Q.Kind);
                var tag = Q.Tag as PgFreeOpen;
                int n0 = PlanGen.OpenLeaves(Q);
                string qm = PlanGen.OpenModel(Q.Kind, Q.Model) != null ? Q.Model : "";   // mẫu hãng
                Cap(PlanGen.FreeOpenTitle(Q) + " (mm):");
                var mods = PlanGen.FreeOpenModules.Where(m => PlanGen.IsWindow(m[2]) == win).ToList();
                // The module is matched first by kind, model and leaf count. Failing that, it
                // matches a module with no fixed leaf count, or any module with the same named
                // model.
                int mi = mods.FindIndex(m => m[2] == Q.Kind && PlanGen.OpenModuleModel(m[0]) == qm && PlanGen.OpenModuleLeaves(m[0]) == n0);
                if (mi < 0) mi = mods.FindIndex(m => m[2] == Q.Kind && PlanGen.OpenModuleModel(m[0]) == qm && (PlanGen.OpenModuleLeaves(m[0]) == 0 || qm != ""));
                var mNames = mods.Select(m => m[1]).ToList();
                // When no module matches, the current title is put first with a null module, so
                // picking it changes nothing.
                if (mi < 0) { mNames.Insert(0, PlanGen.FreeOpenTitle(Q)); mi = 0; mods.Insert(0, null); }
                Choice("Loại", mNames.ToArray(), mi, i =>
                {
                    var m = mods[i];
                    if (m == null) return;
                    OpenSet(k, q, u => { u.Kind = m[2]; u.Leaves = PlanGen.OpenModuleLeaves(m[0]);
                        u.Model = PlanGen.OpenModuleModel(m[0]);   // mẫu kèm hãng
                        // Module widths are stored as text and are parsed with the invariant
                        // culture, so "0.9" never depends on the OS locale.
                        u.Width = double.Parse(m[3], CultureInfo.InvariantCulture);
                        // Height 0 and Sill -1 drop any custom size, so the new type's defaults
                        // apply; the "theo loại" hints show for these values.
                        u.Height = 0; u.Sill = -1; });
                });
                // Mẫu hãng — "Theo loại" = mẫu mặc định
                var oms = PlanGen.OpenModelsFor(Q.Kind);
                var names2 = new[] { "Theo loại (" + (win ? "nhôm kính mở quay" : Q.Kind == "CUON" ? "cửa cuốn" : (Q.Kind == "CUA" || Q.Kind == "CUA2") ? "gỗ pano" : "nhôm kính") + ")" }
                    .Concat(oms.Select(m => m.Title)).ToArray();
                // An empty model selects "Theo loại" (index 0). Other models map to their list
                // position plus one; a code not in the list falls back to 0.
                Choice("Mẫu", names2, qm == "" ? 0 : oms.FindIndex(m => m.Code == qm) + 1,
                    i => OpenSet(k, q, u => SetModel(u, i == 0 ? null : oms[i - 1])));
                int[] lc = PlanGen.OpenLeafChoices(Q.Kind, qm);   // có mẫu: cánh mẫu khai báo
                if (lc.Length > 1)
                    Choice("Số cánh", lc.Select(n => n + " cánh" + (qm == "" && n == 3 && (Q.Kind == "CUA" || Q.Kind == "CUA2") ? " (nhôm kính)" : "")).ToArray(), Array.IndexOf(lc, n0), i => OpenSet(k, q,
                        u => { u.Leaves = lc[i];
                               // đổi cánh → độ rộng trong dải mặc định của cánh mới nếu cần
                               double wmn, wmx, wd; PlanGen.OpenWidthRange(u.Kind, lc[i], u.Model, out wmn, out wmx, out wd);
                               // After the leaf count changes, a width outside the new range is
                               // reset to that range's default. A width inside the range is kept.
                               if (u.Width < wmn || u.Width > wmx) u.Width = wd; }));
                Field("Rộng", Q.Width, v => OpenSet(k, q, u => u.Width = v), true, null, false);
                Field("Cao", Q.Height, v => OpenSet(k, q, u => u.Height = v), true,
                    tag != null && tag.Height > 0 ? null : "theo loại", false);
                if (win) Field("Bậu", Q.Sill, v => OpenSet(k, q, u => u.Sill = v), true,
                    tag != null && tag.Sill >= 0 ? null : "theo loại", false);
                double os0, os1;
                if (Built != null && k < Built.Floors.Count
                    && PlanGen.FreeOpenSpan(Built.Floors[k], Q, out os0, out os1))
                {
                    double cur = Q.AlongX ? Q.X : Q.Y;
                    // These are the distances from each end of the wall span to the opening's
                    // edges. Span 0–3000, centre 1200, width 800 gives dl 800 and dr 1400.
                    double dl = cur - Q.Width / 2 - os0, dr = os1 - (cur + Q.Width / 2);
                    Field(Q.AlongX ? "Cách đầu trái" : "Cách đầu dưới", dl,
                        v => OpenPos(k, q, os0 + v + q.Width / 2, os0, os1), true, null, false);
                    Field(Q.AlongX ? "Cách đầu phải" : "Cách đầu trên", dr,
                        v => OpenPos(k, q, os1 - v - q.Width / 2, os0, os1), true,
                        "mép ô cửa tới mặt tường vuông góc · đoạn tường "
                        + Math.Round(os1 - os0).ToString("0", CultureInfo.InvariantCulture), false);
                }
                if (!win && Q.Kind != "CUON")
                {
                    // Bản lề + hướng mở
                    PropBtn("⇄ Bản lề", "Đổi bản lề sang đầu kia (cửa 1 / 3 cánh)", "Bản lề",
                        delegate { OpenSet(k, q, u => u.Hinge = u.Hinge > 0 ? -1 : 1); });
                    PropBtn("⇅ Mở vào / ra", "Đổi hướng mở sang phòng bên kia tường", "Hướng mở",
                        delegate { OpenSet(k, q, u => u.Into = u.Into > 0 ? -1 : 1); });
                }
            }
            // The property row is hidden when nothing was added to it.
            prop.Visible = prop.Controls.Count > 0;
            prop.ResumeLayout();
        }

        // Đặt giá trị vào ô của hàng thuộc tính đang hiện — như gõ rồi Enter.
        // false nếu hàng đó không có ô nhãn này.
        internal bool SetProp(string label, string text)
        {
            Action<string> a;
            // Returns false when the row currently shown has no control with this label.
            if (!propSet.TryGetValue(label, out a)) return false;
            a(text);
            return true;
        }

        private void Cap(string t)
        {
            prop.Controls.Add(new Label { Text = t, AutoSize = true, ForeColor = EdTheme.Fg,
                Font = EdTheme.FB, Margin = new Padding(4, 6, 6, 0) });
        }

        // Nút Mặt cắt + hàng tích "Vẽ ra bản vẽ" trên thanh công cụ.
        internal void AddFlagBoxes()
        {
            // This runs once: filled flagBoxes means the buttons and checkboxes already exist.
            if (GetFlag == null || flagBoxes.Count > 0) return;
            {   // Mặt cắt ở đầu hàng
                Button bCut = null;
                // bCut is declared before it is assigned so the click lambda can use it to anchor
                // the menu.
                bCut = Gap(Btn("✂ Mặt cắt ▾", "Mặt cắt: Dọc / Ngang rồi bấm vị trí trên mặt bằng một tầng (Esc thôi) — tên chữ cái kế tiếp; máy đặt tự động (A-A dọc + B-B ngang qua thang, C-C ngang qua khối phòng lớn, D-D dọc phía còn lại, tránh chạy dọc trong tường); hoặc cắt thủ công trên bản vẽ đã vẽ (MBTDMC). Trên khung: kéo đường cắt để dời, R đổi hướng nhìn, Delete xóa",
                    (s, e) => {
                        int nc = GetCutN != null ? GetCutN() : 2;
                        var m = new ContextMenuStrip();
                        m.Items.Add("Mặt cắt dọc — bấm vị trí trên mặt bằng", null,
                            (a, b) => Canvas.BeginCut("MCD"));
                        m.Items.Add("Mặt cắt ngang — bấm vị trí trên mặt bằng", null,
                            (a, b) => Canvas.BeginCut("MCN"));
                        m.Items.Add(new ToolStripSeparator());
                        m.Items.Add("Máy đặt tự động " + nc + " mặt cắt (số mặt cắt: bảng Thiết kế)", null,
                            (a, b) => Canvas.AutoPlaceCuts(nc));
                        if (ManualCut != null) { m.Items.Add(new ToolStripSeparator());
                            m.Items.Add("Cắt thủ công trên bản vẽ đã vẽ (MBTDMC)…", null, (a, b) => ManualCut()); }
                        m.Show(bCut, new Point(0, bCut.Height));
                    }));
                if (bDraw != null)
                {
                    // đặt trước nút Vẽ; hàng tích xuống dòng sau nút Vẽ
                    bar.Controls.Add(bCut);
                    // The cut button goes just before the Draw button. The flow break after Draw
                    // starts the checkbox row on a new line.
                    bar.Controls.SetChildIndex(bCut, bar.Controls.IndexOf(bDraw));
                    bar.SetFlowBreak(bDraw, true);
                }
                else bar.Controls.Add(bCut);
            }
            bar.Controls.Add(new Label { Text = "Vẽ ra bản vẽ:", AutoSize = true, ForeColor = EdTheme.Dim,
                Font = EdTheme.F, Margin = new Padding(6, 7, 0, 0) });
            {
                var items = new[] { new[] { "furn", "Nội thất" }, new[] { "label", "Tên phòng" },
                    new[] { "dim", "DIM" }, new[] { "axes", "Trục, cột" },
                    new[] { "cut", "Mặt cắt" }, new[] { "elev", "Mặt đứng" },
                    new[] { "steps", "Tam cấp" }, new[] { "sets", "MB hồ sơ" } };
                foreach (var it in items)
                {
                    string key = it[0];
                    var cb = new CheckBox { Text = it[1], AutoSize = true, ForeColor = EdTheme.Fg,
                        Font = EdTheme.F, Margin = new Padding(8, 7, 0, 0), Checked = GetFlag(key) };
                    new ToolTip().SetToolTip(cb, key == "dim" ? "Vẽ DIM mặt bằng (trục, tường, cửa) như DIMMB"
                        : key == "axes" ? "Lưới cột BTCT + trục + ký hiệu trục (bật = lưới cột tự động theo bố trí, tắt = không cột, không trục; sửa trục / cột: bấm chỗ trống trong tầng)"
                        : key == "cut" ? "Chưa đặt mặt cắt trong khung: vẽ mặt cắt theo bảng Thiết kế (tự đặt 1–4 / tự chọn vị trí) — đường gạch chấm mờ trên khung"
                        : key == "steps" ? "Bậc tam cấp trước cửa chính tầng 1 (xuống cốt sân của hộp MCAT, bậc 150 × 300): vẽ trên mặt bằng tầng 1, mặt cắt và mặt đứng"
                        : key == "elev" ? "Vẽ mặt đứng (mặt tiền / + mặt sau / cả 4 mặt — chọn trên bảng Thiết kế): mỗi tầng theo mặt bằng tầng đó, cửa theo hình mặt đứng của block, lan can, mái, tam cấp, cao độ, trục"
                        : key == "sets" ? "Bộ mặt bằng hồ sơ: mỗi tầng thêm mặt bằng tường xây, định vị cửa, lát sàn, trần thạch cao, bố trí đèn (hàng dưới cùng)"
                        : key == "furn" ? "Máy tự bố trí nội thất các phòng chưa đặt đồ"
                        : "Ghi tên + diện tích phòng (tránh đồ nội thất)");
                    cb.CheckedChanged += (s, e) =>
                    {
                        // flagSync is set while SyncFlags copies flags into the boxes, so those
                        // programmatic changes are not sent back as user edits.
                        if (flagSync || SetFlag == null) return;
                        SetFlag(key, cb.Checked);   // bố trí hiện tại giữ nguyên
                        Canvas.Invalidate();        // refresh khung
                        if (key == "axes") AxesSync(true);   // tích "Trục, cột" = tích "Lưới cột" (2 chiều)
                        else { Note = cb.Text + ": " + (cb.Checked ? "BẬT" : "TẮT")
                            + (key == "label" || key == "cut" || key == "axes" ? " (khung hiện mờ khi tắt)" : "")
                            + " — áp dụng khi Vẽ vào bản vẽ."; Rebuild(false); }
                    };
                    flagBoxes.Add(new KeyValuePair<CheckBox, string>(cb, key));
                    bar.Controls.Add(cb);
                }
            }
        }

        // Giải phóng control cũ của hàng thuộc tính sau khi sự kiện đang chạy kết thúc.
        private void DisposeLater(Control[] old)
        {
            if (old.Length == 0) return;
            if (IsHandleCreated) BeginInvoke(new Action(() => { foreach (var c in old) c.Dispose(); }));
            else foreach (var c in old) c.Dispose();
        }

        // Đồng bộ các tích với cờ hiện tại
        internal void SyncFlags()
        {
            if (GetFlag == null) return;
            // Flag changes may come from another thread; the checkbox update is marshalled onto
            // the UI thread.
            if (InvokeRequired) { BeginInvoke((Action)SyncFlags); return; }
            flagSync = true;   // đồng bộ: không tính là thay đổi của người dùng
            try { foreach (var kv in flagBoxes) kv.Key.Checked = GetFlag(kv.Value); }
            finally { flagSync = false; }
            AxesSync(true);    // điều hòa "Trục, cột" ↔ "Lưới cột"
            // Refresh khung ngay khi bật/tắt mục bản vẽ.
            Canvas.Invalidate();
        }
        // Bật mặt cắt trên khung nếu đang tắt.
        internal void CutsOn()
        {
            if (GetFlag != null && SetFlag != null && !GetFlag("cut")) { SetFlag("cut", true); SyncFlags(); }
        }
        // mm == false: nhập thẳng số (số bậc thang). hint: chữ nhỏ ghi chú cùng hàng.
        private void Field(string label, double val, Action<double> apply, bool mm = true, string hint = null, bool ro = false)
        {
            prop.Controls.Add(new Label { Text = label, AutoSize = true, ForeColor = EdTheme.Dim,
                Font = EdTheme.F, Margin = new Padding(6, 6, 2, 0) });
            string cur = Math.Round(val).ToString("0", CultureInfo.InvariantCulture);
            var tb = new TextBox { Text = cur, Width = 62, BackColor = ro ? EdTheme.Panel : EdTheme.Btn, ForeColor = ro ? EdTheme.Dim : EdTheme.Fg,
                BorderStyle = BorderStyle.FixedSingle, Font = EdTheme.F,
                Margin = new Padding(2, 3, 4, 2), ReadOnly = ro };
            Action go = () => {
                double v;
                string txt = tb.Text.Trim().Replace(',', '.');
                // The text is restored and nothing is applied when the box is read-only,
                // unchanged, not a number, or negative. Zero is accepted because several fields
                // use 0 to mean "follow the shared value".
                if (ro || txt == cur || !double.TryParse(txt, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out v) || v < 0) { tb.Text = cur; return; }  // không đổi/không hợp lệ
                // Any entry below 50 is read as metres and multiplied by 1000: 3.6 becomes 3600
                // and 40 becomes 40000. This applies only when mm is true, so the stair step count
                // (mm false) is taken as typed. A real size under 50 mm cannot be entered through
                // these boxes.
                if (mm && v < 50) v *= 1000;        // nhập 3.6 → 3600 mm
                cur = Math.Round(v).ToString("0", CultureInfo.InvariantCulture);
                // building stays set while apply runs, so any ShowProps reached through UpdateUi
                // returns early. Without it, the row holding this TextBox would be cleared while
                // its own key or leave handler is still running. The row is rebuilt once, just
                // below.
                building = true; try { apply(v); } finally { building = false; }
                ShowProps();
                Canvas.Invalidate();
            };
            tb.KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; go(); }
                else if (e.KeyCode == Keys.Escape) { tb.Text = cur; Canvas.Focus(); }
            };
            // The first Leave handler commits the value; the second reports focus loss to
            // FocusHook.
            tb.Leave += (s, e) => go();
            tb.Enter += (s, e) => { if (FocusHook != null) { try { FocusHook(true); } catch { } } };
            tb.Leave += (s, e) => { if (FocusHook != null) { try { FocusHook(false); } catch { } } };
            propSet[label] = txt => { tb.Text = txt; go(); };   // như gõ rồi Enter
            prop.Controls.Add(tb);
            if (hint != null)
                prop.Controls.Add(new Label { Text = hint, AutoSize = true, ForeColor = EdTheme.Dim,
                    Font = EdTheme.F, Margin = new Padding(0, 6, 6, 0) });
        }

        private void Geo(PgBox b, Action<PgBox> change)
        {
            Ops.Geo(b, change); UpdateUi();
        }

        // Tham số thang (bậc, chiếu nghỉ, hố thang máy)
        private void Stair(PgBox b, Action<PgBox> change)
        {
            Ops.StairEdit(b, change, true, false);
            UpdateUi();
        }

        // Đổi cao tầng một tầng (mm).
        private void Level(int k, double v)
        {
            Ops.SetLevelH(k, v);
            Note = LevelText(k);
            UpdateUi();
        }

        // Đổi tường bao/ngăn: khối giữ nguyên theo tim tường, lọt lòng từng phòng đổi theo;
        // thang nới khung cho đủ bậc.
        internal void SetWalls(double to, double ti)
        {
            Ops.SetWalls(to, ti);
            Note = WallText();
            UpdateUi();
        }
        internal string WallText()
        {
            return "Tường bao " + Edit.O.To.ToString("0", CultureInfo.InvariantCulture)
                 + " mm, tường ngăn " + Edit.O.Ti.ToString("0", CultureInfo.InvariantCulture)
                 + " mm (cả nhà) — khối theo tim tường giữ nguyên, lọt lòng phòng đổi theo; thang nới khung cho đủ bậc.";
        }

        internal void SetLevel(int k, double v) { Level(k, v); }

        // Lưới cột BTCT + trục: thay trục/cột cũng là sửa bố trí (Ctrl+Z).
        // auto = bấm nút Tự động, hoặc bật khi chưa có trục: trục tự động theo bố trí.
        internal void SetGrid(bool on, string xs, string ys, string col, bool auto)
        {
            var gd = Edit.Grid;
            Push();
            gd.On = on;
            if (on && col != null)
            {   // "800" hoặc "800x600"
                var pc = col.ToLowerInvariant().Replace('×', 'x').Replace('*', 'x')
                    .Split(new[] { 'x' });
                double v1;
                if (pc.Length >= 1 && double.TryParse(pc[0].Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out v1) && v1 > 0)
                {
                    // Column sizes below 5 are read as metres (0.3 → 300). Each side is then
                    // clamped to 100–1000 mm. "800" gives 800×800; "800x600", "800×600" and
                    // "800*600" give 800×600.
                    if (v1 < 5) v1 *= 1000;
                    double v2 = v1; double v3;
                    if (pc.Length >= 2 && double.TryParse(pc[1].Trim(), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out v3) && v3 > 0) { if (v3 < 5) v3 *= 1000; v2 = v3; }
                    double ow = gd.CW, od = gd.CD;
                    gd.CW = Math.Max(100, Math.Min(1000, v1)); gd.CD = Math.Max(100, Math.Min(1000, v2));
                    // Trục ở mép lô (nửa cột ngoài cùng) dời theo cột mới để mặt ngoài giữ nguyên.
                    if (gd.Xs.Count > 0)
                    {
                        if (Math.Abs(gd.Xs[0] - ow / 2) < 1) gd.Xs[0] = gd.CW / 2;
                        if (Math.Abs(gd.Xs[gd.Xs.Count - 1] - (Edit.O.W - ow / 2)) < 1) gd.Xs[gd.Xs.Count - 1] = Edit.O.W - gd.CW / 2;
                    }
                    if (gd.Ys.Count > 0)
                    {
                        if (Math.Abs(gd.Ys[0] - od / 2) < 1) gd.Ys[0] = gd.CD / 2;
                        if (Math.Abs(gd.Ys[gd.Ys.Count - 1] - (Edit.O.D - od / 2)) < 1) gd.Ys[gd.Ys.Count - 1] = Edit.O.D - gd.CD / 2;
                    }
                }
            }
            // Switching the grid on with no axes and no column text sizes the column from the
            // outer wall, with 200 as the minimum. To 220 gives 220×220; To 110 gives 200×200.
            if (on && gd.Xs.Count == 0 && gd.Ys.Count == 0 && col == null) gd.CW = gd.CD = Math.Max(Edit.O.To, 200);
            // auto=true (nút Tự động) hoặc chưa có trục → trục tự động
            if (on && (auto || gd.Xs.Count == 0 || gd.Ys.Count == 0)) PlanGen.FreeGridAuto(Edit);
            // Typed spacing starts from the current first axis, or from half a column when there
            // are none.
            if (on && xs != null) gd.Xs = PlanGen.FreeGridPos(gd.Xs.Count > 0 ? gd.Xs[0] : gd.CW / 2, xs);
            if (on && ys != null) gd.Ys = PlanGen.FreeGridPos(gd.Ys.Count > 0 ? gd.Ys[0] : gd.CD / 2, ys);
            Note = !on ? "Tắt lưới cột (cùng ô \"Trục, cột\")."
                : "Lưới cột: trục " + PgGrid.AxName(true, 0) + "–" + PgGrid.AxName(true, gd.Xs.Count - 1)
                  + " bước " + PlanGen.FreeGridBays(gd.Xs) + ", trục " + PgGrid.AxName(false, 0)
                  + "–" + PgGrid.AxName(false, gd.Ys.Count - 1) + " bước " + PlanGen.FreeGridBays(gd.Ys)
                  + ", cột " + Math.Round(gd.CW) + "x" + Math.Round(gd.CD)
                  + " — cột ở mọi giao trục, mọi tầng; khi vẽ có trục + ký hiệu trục. Sửa trục: bấm chỗ trống trong tầng (Tự động = theo bố trí).";
            // điều hòa ô "Trục, cột" với lưới
            if (SetFlag != null && GetFlag != null && GetFlag("axes") != on)
            { axesSync = true; try { SetFlag("axes", on); } finally { axesSync = false; } }
            Rebuild(true);
        }

        // Hai ô "Trục, cột" (hàng Vẽ ra) và "Lưới cột" (hàng thuộc tính) = MỘT tín hiệu.
        // fromFlag: đồng bộ từ ô tích sang lưới; ngược lại đẩy ô tích theo lưới.
        internal void AxesSync(bool fromFlag)
        {
            // The axesSync guard also stops reconciling while a file is loading, before Edit holds
            // the new layout.
            if (Edit == null || Edit.Grid == null || GetFlag == null || SetFlag == null || axesSync) return;
            bool a = GetFlag("axes"), b = Edit.Grid.On;
            if (a == b) return;
            // If the grid is on and the "axes" flag is off, a grid-driven sync turns the flag back
            // on; it does not remove the grid. Only a flag-driven call (fromFlag) can switch the
            // grid off.
            if (b && !fromFlag) { axesSync = true; try { SetFlag("axes", true); } finally { axesSync = false; } return; }  // hoàn nguyên tích
            // SetGrid pushes an undo step, so toggling "Trục, cột" can be undone with Ctrl+Z.
            SetGrid(a, null, null, null, false);   // bật trục = bật lưới cột auto; tắt = bỏ lưới
            if (a) Note = "Ô \"Trục, cột\" đang bật → đã bật lưới cột tự động theo bố trí. " + Note;
        }

        // Ô nhập chữ (xem & sửa mẫu trục): tương tự Field nhưng TextBox
        private void FieldText(string label, string val, Action<string> apply, int width)
        {
            prop.Controls.Add(new Label { Text = label, AutoSize = true, ForeColor = EdTheme.Dim,
                Font = EdTheme.F, Margin = new Padding(6, 6, 2, 0) });
            string cur = val ?? "";
            var tb = new TextBox { Text = cur, Width = width, BackColor = EdTheme.Btn, ForeColor = EdTheme.Fg,
                BorderStyle = BorderStyle.FixedSingle, Font = EdTheme.F,
                Margin = new Padding(2, 3, 4, 2) };
            Action go = () => {
                string txt = tb.Text.Trim();
                // Empty text is rejected and the previous value restored; it is never passed to
                // apply.
                if (txt == cur || txt == "") { tb.Text = cur; return; }
                cur = txt;
                building = true; try { apply(txt); } finally { building = false; }
                ShowProps();
                Canvas.Invalidate();
            };
            tb.KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; go(); }
                else if (e.KeyCode == Keys.Escape) { tb.Text = cur; Canvas.Focus(); }
            };
            tb.Leave += (s, e) => go();
            tb.Enter += (s, e) => { if (FocusHook != null) { try { FocusHook(true); } catch { } } };
            tb.Leave += (s, e) => { if (FocusHook != null) { try { FocusHook(false); } catch { } } };
            // Axis labels include the first and last axis names, which change with the axis count.
            // They are therefore registered under the fixed keys "Trục ngang" / "Trục dọc".
            propSet[label.Split(' ')[0] == "Trục" ? (label.Contains("ngang") ? "Trục ngang" : "Trục dọc") : label]
                = txt => { tb.Text = txt; go(); };   // như gõ rồi Enter
            prop.Controls.Add(tb);
        }

        // Chép bố trí tầng from sang danh sách tầng đích (to, chỉ số tầng).
        // furn: chép cả đồ nội thất trong phòng; khối cố định ở tầng đích giữ nguyên.
        internal void CopyFloor(int from, int[] to, bool furn)
        {
            if (Edit == null || to == null || to.Length == 0) return;
            Push();
            int copied = 0;
            foreach (int kT in to) copied += PlanGen.FreeCopyFloor(Edit, from, kT, furn);
            // Selections inside a target floor are dropped, because the copy changes that floor's
            // boxes.
            if (Canvas.Room != null && to.Contains(Canvas.Room.Floor)) Canvas.SelectRoom(null);
            if (to.Contains(PickFloor)) { PickBox = -1; PickQ = null; }
            // Furniture is counted only on boxes whose Link is 0, the same boxes counted in the
            // note.
            int fnn = Edit.Floors[from].Boxes.Where(bb => bb.Link == 0).Sum(bb => bb.Furn.Count);
            Note = "Đã chép bố trí " + FloorTitle(from) + " sang "
                 + string.Join(", ", to.Select(FloorTitle).ToArray()) + ": "
                 + Edit.Floors[from].Boxes.Count(bb => bb.Link == 0) + " khối, "
                 + Edit.Floors[from].Opens.Count + " cửa"
                 + (furn ? ", " + fnn + " món nội thất" : " (không chép nội thất" + (fnn > 0 ? " — " + fnn + " món ở tầng nguồn" : "") + ")")
                 + ". Khối cố định của tầng đích giữ nguyên. Ctrl+Z hoàn tác.";
            Rebuild(true);
        }
        // Các tầng cao hơn tầng k (bỏ tầng tum)
        internal int[] FloorsAbove(int k)
        {
            if (Edit == null) return new int[0];
            var o = Edit.O;
            // Tum levels are skipped. Floors with no matching entry in Levels are still counted as
            // above.
            return Enumerable.Range(0, Edit.Floors.Count)
                .Where(j => j > k && (o == null || j >= o.Levels.Count || !o.Levels[j].Tum)).ToArray();
        }
        // Nhãn tầng đúng như bản vẽ
        private string FloorTitle(int k)
        {
            string t = Built != null && k < Built.Floors.Count && Built.Floors[k].Title != null
                ? Built.Floors[k].Title.Replace("MẶT BẰNG ", "") : ("TẦNG " + (k + 1));
            // Everything after the first character is lowercased, so "TẦNG 2" reads "Tầng 2".
            return t.Length > 1 ? t.Substring(0, 1) + t.Substring(1).ToLowerInvariant() : t;
        }

        private static string BoxTitle(PgBox b)
        {
            return (b.IsStair ? "Thang" : PlanGen.FreeName(b.Kind)) + " "
                 + ((b.X1 - b.X0) / 1000.0).ToString("0.##", CultureInfo.InvariantCulture) + " × "
                 + ((b.Y1 - b.Y0) / 1000.0).ToString("0.##", CultureInfo.InvariantCulture);
        }

        // Hộp danh mục trong hàng thuộc tính.
        private void Choice(string label, string[] items, int sel, Action<int> apply)
        {
            prop.Controls.Add(new Label { Text = label, AutoSize = true, ForeColor = EdTheme.Dim,
                Font = EdTheme.F, Margin = new Padding(6, 6, 2, 0) });
            var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
                BackColor = EdTheme.Btn, ForeColor = EdTheme.Fg, Font = EdTheme.F,
                Margin = new Padding(2, 3, 4, 2) };
            cb.Items.AddRange(items);
            // rộng theo mục dài nhất
            cb.Width = Math.Max(70, items.Select(
                t => TextRenderer.MeasureText(t, EdTheme.F).Width).DefaultIfEmpty(40).Max() + 28);
            if (sel >= 0 && sel < items.Length) cb.SelectedIndex = sel;
            // Choosing the entry that was selected when the row was built does nothing. Other
            // choices run after the event through BeginInvoke, because apply rebuilds the row that
            // holds this ComboBox.
            Action<int> go = i => { if (i >= 0 && i < items.Length && i != sel)
                    { if (IsHandleCreated) BeginInvoke(new Action(() => apply(i))); else apply(i); } };  // ngoài vòng sơn
            cb.SelectionChangeCommitted += (s2, e2) => go(cb.SelectedIndex);   // chọn bằng bàn phím/chuột
            cb.Enter += (s, e) => { if (FocusHook != null) { try { FocusHook(true); } catch { } } };
            cb.Leave += (s, e) => { if (FocusHook != null) { try { FocusHook(false); } catch { } } };
            // propSet: text = nhãn hoặc đầu nhãn
            propSet[label] = txt => { int ii = Array.FindIndex(items, x => x == txt);
                if (ii < 0) ii = Array.FindIndex(items, x => x.StartsWith(txt));
                if (ii >= 0 && ii != sel) apply(ii); };
            prop.Controls.Add(cb);
        }

        // Nút trong hàng thuộc tính (⇄ bản lề, ⇅ hướng mở). propSet để bấm được bằng lệnh.
        private void PropBtn(string text, string tip, string key, Action act)
        {
            var b = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat,
                BackColor = EdTheme.Btn, ForeColor = EdTheme.Fg, Font = EdTheme.F,
                Margin = new Padding(6, 1, 4, 1) };
            b.FlatAppearance.BorderColor = Color.FromArgb(90, 100, 115);
            propTip.SetToolTip(b, tip);
            // BeginInvoke: thao tác dựng lại cả hàng — chạy sau khi xử lý xong click.
            b.Click += (s, e) => { if (IsHandleCreated) BeginInvoke(act); else act(); };
            propSet[key] = txt => act();
            prop.Controls.Add(b);
        }

        // Đặt mẫu hãng cho cửa
        internal void SetModel(PgFreeOpen u, PgOpenModel m) { EditOps.ApplyModel(u, m); }

        // Sửa ô cửa bấm: undo + dựng lại + giữ chọn ở cửa vừa sửa
        internal void OpenSet(int k, PgOpen q, Action<PgFreeOpen> change)
        {
            if (Edit == null || k < 0 || k >= Edit.Floors.Count) return;
            var u = Ops.OpenEdit(k, q, change);
            // PickQ only carries the edited opening as its Tag. ShowProps then finds that opening
            // again in the rebuilt plan by Tag.
            PickFloor = k; PickBox = -1; PickQ = new PgOpen { Tag = u }; PickLv = false; UpdateUi();
        }
        // Dời ô cửa: mép ô sát đầu đoạn tường, kẹp trong đoạn
        private void OpenPos(int k, PgOpen q, double c, double a0, double a1)
        {
            // The centre is clamped so the whole opening stays within the span, with 0.5 mm of
            // slack. Span 0–3000 with width 800 allows centres from 400 to 2600.
            double lo = a0 + q.Width / 2, hi = a1 - q.Width / 2;
            if (lo <= hi) { if (c < lo - 0.5 || c > hi + 0.5) { c = Math.Max(lo, Math.Min(hi, c));
                        Note = "Ô cửa vượt đầu đoạn tường — đã đặt sát mặt tường."; } }
            else Note = "Cửa rộng hơn đoạn tường trống (" + Math.Round(a1 - a0).ToString("0", CultureInfo.InvariantCulture) + " mm) — giảm bề rộng.";
            // Only the coordinate along the wall changes; the other one is kept from the picked
            // opening.
            OpenSet(k, q, u => { if (q.AlongX) { u.X = c; u.Y = q.Y; } else { u.Y = c; u.X = q.X; } });
        }
        // Khóa kích thước + vị trí khối (Lock).
        internal void SetLock(PgBox b, bool on)
        {
            // Nothing happens when the lock state is already set. This keeps the deferred checkbox
            // call from repeating the change and the note.
            if (b.Lock == on) return;   // giá trị không đổi
            Ops.SetLock(b, on);
            string nm = b.IsStair ? "Thang" : PlanGen.FreeName(b.Kind);
            Note = on ? nm + " đã cố định: không kéo / co giãn / xoay / xóa, khối khác không chen vào. "
                      + "Bỏ tích \"Cố định\" để sửa."
                      : nm + ": bỏ cố định — sửa được như thường.";
            UpdateUi();   // dựng lại hàng thuộc tính
        }

        // Dòng thông báo: cao độ tầng đang chọn (mm + mét)
        internal string LevelText(int k)
        {
            var nc = CultureInfo.InvariantCulture;
            double z0 = PlanGen.FreeFloorZ(Edit, k);
            double hh = PlanGen.FreeFloorH(Edit, k);
            // A floor at exactly 0 prints as ±0.000; higher floors get a "+" and three decimals in
            // metres.
            return "Tầng " + (k + 1) + ": sàn " + (z0 == 0 ? "±0.000" : "+" + (z0 / 1000.0).ToString("0.000", nc))
                 + ", cao tầng " + (hh / 1000.0).ToString("0.00", nc) + " m"
                 + (Edit.Floors[k].H > 0 ? "" : " (theo bảng)")
                 + " — khi vẽ, các tầng được khai báo (TANG: cao độ + vùng mặt bằng) để MCAT cắt đúng cao từng tầng.";
        }

    }
}
