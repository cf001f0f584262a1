/*
 * Edits a working copy of the project's storeys in a modal grid. Fill rebuilds the rows from the
 * list, and Pull copies typed names and elevations back into it. The side buttons add storeys,
 * insert sample storeys, delete a storey, pick a plan region for a storey, or copy plan content
 * between storeys. Fill always re-sorts the list by elevation, so grid row i and List[i] are the
 * same storey, which Cur, Pull and the checkbox handler rely on. While busy is set, change events
 * raised by a rebuild are ignored. Save sets Changed and Cancel clears it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.EditorInput;

namespace TorvoLia
{
    /// <summary>Quản lý tầng: danh sách tầng, khai báo thủ công, chép mặt bằng giữa các tầng.</summary>
    public class StoreyForm : Form
    {
        /// <summary>
        /// Fill reassigns this field with a newly sorted list, so a reference taken before a
        /// rebuild points at the old list.
        /// </summary>
        public List<Storey> List;
        public bool Changed;
        /// <summary>
        /// Every title assignment is routed through Brand.Title.
        /// </summary>
        public override string Text { get { return base.Text; } set { base.Text = Brand.Title(value); } }
        readonly Project prj;
        readonly Autodesk.AutoCAD.ApplicationServices.Document doc;
        readonly DataGridView g;
        readonly ComboBox cbSrc;
        readonly CheckBox chkAll;
        bool busy;                 // khóa: repaint hàng phát CellValueChanged — né đệ quy
        readonly bool arch;        // bản Kiến trúc: mẫu chỉ tầng nổi (cao độ ≥ 0), tầng mới đánh dấu Kiến trúc, tiêu đề riêng

        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        public StoreyForm(Project p, Autodesk.AutoCAD.ApplicationServices.Document d, bool ar = false)
        {
            prj = p; doc = d;
            arch = ar;
            // Each storey is cloned so that edits here do not touch the objects returned by
            // Storeys.Get.
            List = Storeys.Get(p).Select(t => t.Clone()).ToList();
            Text = (arch ? "Khai báo tầng (kiến trúc, điện nước) — " : "Quản lý tầng — ") + Ctx.GS("name");
            Font = new Font("Segoe UI", 9f); StartPosition = FormStartPosition.CenterScreen;
            Width = Dpi.Px(760); Height = Dpi.Px(520); MinimizeBox = false; MaximizeBox = false;

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(Dpi.Px(10)) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dpi.Px(200)));
            g = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = SystemColors.Window };
            g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Tên tầng", FillWeight = 27 });
            g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Cao độ sàn (m)", FillWeight = 19 });
            g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Cao tầng (m)", FillWeight = 16, ReadOnly = true });
            g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Vùng mặt bằng", FillWeight = 26, ReadOnly = true });
            g.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Kiến trúc", FillWeight = 12, ToolTipText = "Mặt bằng kiến trúc / điện nước: không ghi tên \"MẶT BẰNG KẾT CẤU\", dàn trang DTRKT nhận làm mặt bằng kiến trúc" });
            // Any finished cell edit copies names and elevations back into List, then schedules a
            // re-sort and rebuild.
            g.CellEndEdit += (s, e) => Pull();
            // Ô tick lưu NGAY khi bấm, không chờ chuyển ô; ô Kiến trúc ghi thẳng vào List
            g.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (g.IsCurrentCellDirty && g.CurrentCell != null && g.CurrentCell.ColumnIndex == 4)
                    g.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            g.CellValueChanged += (s, e) =>
            {
                if (busy || e.ColumnIndex != 4 || e.RowIndex < 0 || e.RowIndex >= List.Count) return;   // né repaint hàng
                List[e.RowIndex].Arch = Convert.ToBoolean(g.Rows[e.RowIndex].Cells[4].Value); Changed = true;
            };
            root.Controls.Add(g, 0, 0);

            var side = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            Func<string, EventHandler, Button> btn = (t, h) => {
                var b = new Button { Text = t, Width = Dpi.Px(185), Height = Dpi.Px(30), Margin = new Padding(0, 0, 0, Dpi.Px(6)) };
                b.Click += h; side.Controls.Add(b); return b; };
            btn("+ Thêm tầng", (s, e) => {
                // A new storey sits 3.3 above the highest existing elevation, rounded to three
                // decimals; for example, a highest of 6.9 gives 10.2, and an empty list starts at
                // 0.
                double max = List.Count > 0 ? List.Max(t => t.Elev) + 3.3 : 0;
                List.Add(new Storey { Name = "Tầng " + (List.Count + 1), Elev = Math.Round(max, 3), Arch = arch }); Changed = true; Fill(); });
            btn(arch ? "Tạo mẫu (Tầng 1…3, Mái)" : "Tạo mẫu (Móng, Tầng 1…3, Mái)", (s, e) => {
                // Sample storeys whose name already exists are skipped, and in architectural mode
                // those below elevation 0 are also left out.
                foreach (var t in Storeys.Sample(3, 3.6, 3.3))
                    if (!(arch && t.Elev < 0) && !List.Any(x => x.Name == t.Name)) { t.Arch = arch; List.Add(t); }
                Changed = true; Fill(); });
            btn("Xóa tầng", (s, e) => { var t = Cur(); if (t == null) return; List.Remove(t); Changed = true; Fill(); });
            btn("Chọn vùng mặt bằng…", (s, e) => {
                var t = Cur(); if (t == null) return;
                // StartUserInteraction lets the user pick in the drawing while this dialog is
                // open. Changed is set only when PickRegion reports success, but the grid is
                // refreshed either way.
                using (doc.Editor.StartUserInteraction(this)) if (StoreyCmds.PickRegion(doc.Editor, t)) Changed = true;
                Fill(); });
            side.Controls.Add(new Label { Text = "Chép mặt bằng từ tầng:", AutoSize = true, Margin = new Padding(0, Dpi.Px(10), 0, Dpi.Px(2)) });
            cbSrc = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.Px(185) };
            side.Controls.Add(cbSrc);
            chkAll = new CheckBox { Text = "Chép cả cấu kiện", Checked = true, AutoSize = true };
            side.Controls.Add(chkAll);
            // Restores the remembered state of the copy-elements checkbox; the handler below saves
            // it on each change.
            UiMem.Load("tangChepCK", chkAll);
            chkAll.CheckedChanged += (s, e) => UiMem.Save("tangChepCK", chkAll);
            btn("Chép sang tầng đang chọn", (s, e) => CopyTo());
            side.Controls.Add(new Label {
                Text = arch
                    ? "Vùng mặt bằng: khung chữ nhật bao trọn mặt bằng kiến trúc của tầng (phòng có nhãn PHONG), khung không in. Điểm gốc: giao trục 1-A. Ô Kiến trúc: không ghi tên \"MẶT BẰNG KẾT CẤU\"."
                    : "Vùng mặt bằng: khung chữ nhật bao mặt bằng của tầng (khung không in). Điểm gốc (giao trục 1-A) dùng để chép, đối chiếu giữa các tầng. Ô Kiến trúc: mặt bằng kiến trúc / điện nước — không ghi tên \"MẶT BẰNG KẾT CẤU\".",
                AutoSize = false, Width = Dpi.Px(185), Height = Dpi.Px(arch ? 110 : 125), ForeColor = Color.DimGray,
                Margin = new Padding(0, Dpi.Px(8), 0, 0) });
            root.Controls.Add(side, 1, 0);

            var foot = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = Dpi.Px(44), Padding = new Padding(Dpi.Px(8)) };
            var ok = new Button { Text = "Lưu và đóng", Width = Dpi.Px(120), Height = Dpi.Px(28) };
            // Pull(false) flushes the grid without scheduling a rebuild, since the form is
            // closing.
            ok.Click += (s, e) => { Pull(false); Changed = true; Close(); };
            var no = new Button { Text = "Hủy", Width = Dpi.Px(90), Height = Dpi.Px(28) };
            // Cancel reports no change, whatever edits were made before.
            no.Click += (s, e) => { Changed = false; Close(); };
            foot.Controls.Add(ok); foot.Controls.Add(no);
            Controls.Add(root); Controls.Add(foot);
            Fill();
        }

        /// <summary>
        /// Maps the grid's current row to the storey at the same List index, or returns null when
        /// there is no valid row.
        /// </summary>
        Storey Cur()
        {
            int i = g.CurrentRow != null ? g.CurrentRow.Index : -1;
            return i >= 0 && i < List.Count ? List[i] : null;
        }

        void Fill()
        {
            busy = true;
            // Remembers the selected row position rather than the storey, so after the re-sort it
            // may point at a different storey; it is clamped to the last row below.
            int keep = g.CurrentRow != null ? g.CurrentRow.Index : 0;
            // Sorting by elevation keeps row order equal to List order, and Storeys.Height is
            // computed from this sorted list.
            List = List.OrderBy(t => t.Elev).ToList();
            g.Rows.Clear();
            for (int i = 0; i < List.Count; i++)
            {
                var t = List[i];
                double h = Storeys.Height(List, i);
                // Storey height is shown blank when it is not positive. The region size is the
                // bounding-box extent divided by 1000 and formatted by Calc.I.
                g.Rows.Add(t.Name, t.Elev.ToString("0.000", IC), h > 0 ? h.ToString("0.00", IC) : "",
                    t.HasRegion ? "Có (" + Calc.I((t.X1 - t.X0) / 1000d) + "×" + Calc.I((t.Y1 - t.Y0) / 1000d) + " m)" : "—", t.Arch);
            }
            if (g.Rows.Count > 0) g.CurrentCell = g.Rows[Math.Min(keep, g.Rows.Count - 1)].Cells[0];
            cbSrc.Items.Clear();
            // Only storeys with a plan region are offered as copy sources.
            foreach (var t in List.Where(x => x.HasRegion)) cbSrc.Items.Add(t.Name);
            if (cbSrc.Items.Count > 0) cbSrc.SelectedIndex = 0;
            busy = false;
        }

        /// <summary>
        /// Copies typed names and elevations from each row into the storey at the same index, and
        /// does nothing during a rebuild.
        /// </summary>
        void Pull(bool refresh = true)
        {
            if (busy) return;    // repaint hàng bắn CellValueChanged — không lặp gọi nhau
            for (int i = 0; i < g.Rows.Count && i < List.Count; i++)
            {
                string nm = Convert.ToString(g.Rows[i].Cells[0].Value).Trim();
                // A blank name keeps the previous one.
                if (nm != "") List[i].Name = nm;
                double z;
                // A comma is accepted as the decimal separator, so "3,6" reads as 3.6; text that
                // does not parse leaves the elevation unchanged.
                if (double.TryParse(Convert.ToString(g.Rows[i].Cells[1].Value).Replace(',', '.'),
                    NumberStyles.Float, IC, out z)) List[i].Elev = z;
            }
            Changed = true;
            // BeginInvoke defers the rebuild until the current grid event has returned, so rows
            // are not cleared while the grid is still finishing the edit.
            if (refresh) BeginInvoke(new Action(Fill));
        }

        // Chép mặt bằng từ tầng nguồn (ô chọn) sang tầng đang chọn trong bảng
        void CopyTo()
        {
            // Pending grid edits are flushed first, so source and target are matched against the
            // current names.
            Pull(false);
            var cur = Cur();
            // The source is the first storey whose name equals the combo selection; with duplicate
            // names, the lowest one in elevation order wins.
            var src = List.FirstOrDefault(t => t.Name == Convert.ToString(cbSrc.SelectedItem));
            if (cur == null || src == null || ReferenceEquals(cur, src))
            { MessageBox.Show(this, "Chọn tầng đích trong bảng (khác tầng nguồn).", Text); return; }
            // Copying onto a storey that already has a region needs confirmation, and any answer
            // other than Yes aborts.
            if (cur.HasRegion && MessageBox.Show(this, "Tầng " + cur.Name + " đã có vùng mặt bằng. Chép chồng vào vùng này?",
                Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            int n;
            // The document lock is held while CopyStorey writes to the database; its return value
            // is the object count shown in the message below.
            using (doc.LockDocument()) n = StoreyCmds.CopyStorey(doc.Database, List, src, cur, chkAll.Checked);
            Changed = true; Fill();
            MessageBox.Show(this, "Đã chép " + n + " đối tượng từ " + src.Name + " sang " + cur.Name + ".", Text);
        }
    }
}
