// Form "Rà lỗi": danh sách findings từ AuditCmds → chọn 1 dòng → ZoomTo.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;

namespace TorvoLia
{
    /// <summary>
    /// Shows audit findings colored by severity, and lets the user zoom to one, re-run the audit or
    /// export the list as a text file.
    /// </summary>
    public class AuditForm : Form
    {
        private readonly Document doc;
        private List<Finding> list;
        private readonly ListView lv;
        private readonly Label sum;

        /// <summary>
        /// Every title assignment, including the constructor's, passes through Brand.Title before
        /// it reaches the base form.
        /// </summary>
        public override string Text { get { return base.Text; } set { base.Text = Brand.Title(value); } }

        public AuditForm(Document d, List<Finding> l)
        {
            // list is not readonly because the re-audit button replaces it.
            doc = d; list = l;
            Text = "Rà lỗi hồ sơ — " + Ctx.GS("name");
            Font = new Font("Segoe UI", 9f);
            StartPosition = FormStartPosition.CenterScreen;
            Width = Dpi.Px(900); Height = Dpi.Px(520); ShowInTaskbar = false;

            lv = new ListView { Dock = DockStyle.Fill, View = System.Windows.Forms.View.Details, FullRowSelect = true, GridLines = true, HideSelection = false };
            lv.Columns.Add("Mức", Dpi.Px(80));
            lv.Columns.Add("Nội dung", Dpi.Px(780));
            lv.DoubleClick += (s, e) => { Zoom(); };
            sum = new Label { Dock = DockStyle.Top, Height = Dpi.Px(28),
                Padding = new Padding(Dpi.Px(6), Dpi.Px(6), 0, 0) };

            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
                Height = Dpi.Px(44), Padding = new Padding(Dpi.Px(8)) };
            // mk builds a button, wires its handler and adds it to the bar; with RightToLeft flow
            // the first one added, "Đóng", ends up at the far right.
            Func<string, EventHandler, Button> mk = (t, h) => {
                var b = new Button { Text = t, Width = Dpi.Px(120), Height = Dpi.Px(28) }; b.Click += h; bar.Controls.Add(b); return b; };
            mk("Đóng", (s, e) => Close());
            mk("Lưu danh sách…", (s, e) => SaveList());
            // The audit runs while holding the document lock; Fill then rebuilds every row from
            // the new list.
            mk("Rà lại", (s, e) => { using (doc.LockDocument()) { list = AuditCmds.Run(doc); } Fill(); });
            mk("Phóng tới", (s, e) => Zoom());

            // lv is added first, so sum and bar take the top and bottom edges and the list fills
            // the space left between them.
            Controls.Add(lv); Controls.Add(sum); Controls.Add(bar);
            Fill();
        }

        private void Fill()
        {
            // BeginUpdate and EndUpdate hold back redraws while the rows are rebuilt.
            lv.BeginUpdate(); lv.Items.Clear();
            foreach (var f in list)
            {
                // Finding.Names is indexed by Level, so each finding's Level must be a valid index
                // into it.
                var it = new ListViewItem(new[] { Finding.Names[f.Level], f.Text + (f.Has ? "" : "") });
                // Tag keeps the Finding so Zoom can recover it from the selected row.
                it.Tag = f;
                // Level 0 is red, level 1 is dark gold, and any other level is gray.
                it.ForeColor = f.Level == 0 ? Color.Firebrick : f.Level == 1 ? Color.DarkGoldenrod : Color.DimGray;
                lv.Items.Add(it);
            }
            lv.EndUpdate();
            // For example, levels {0, 0, 1} give "2 lỗi, 1 cảnh báo, 0 lưu ý."; a level outside
            // 0..2 gets a row but is not counted.
            sum.Text = list.Count == 0 ? "Không phát hiện lỗi." :
                list.Count(f => f.Level == 0) + " lỗi, " + list.Count(f => f.Level == 1) + " cảnh báo, " +
                list.Count(f => f.Level == 2) + " lưu ý. Bấm đúp một dòng để phóng tới vị trí.";
        }

        private void Zoom()
        {
            // Only the first selected row is zoomed to.
            if (lv.SelectedItems.Count == 0) return;
            Finding f = (Finding)lv.SelectedItems[0].Tag;
            // If ZoomTo throws, the exception is dropped and the form stays open with no message.
            try { AuditCmds.ZoomTo(doc, f); } catch { }
        }

        private void SaveList()
        {
            using (var dlg = new SaveFileDialog { Filter = "Văn bản (*.txt)|*.txt",
                FileName = Cmds.SafeFile(Ctx.GS("name")) + "_RaLoi.txt" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // A header line with the name and current local time comes first; coordinates are
                // added only for findings whose Has is set.
                var lines = new[] { "RÀ LỖI HỒ SƠ — " + Ctx.GS("name") + " — " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") }
                    .Concat(list.Select(f => "[" + Finding.Names[f.Level] + "] " + f.Text +
                        (f.Has ? "  (" + Calc.I(f.X) + ", " + Calc.I(f.Y) + ")" : "")));
                // UTF8Encoding(true) writes a UTF-8 byte order mark before the lines.
                File.WriteAllLines(dlg.FileName, lines, new UTF8Encoding(true));
            }
        }
    }
}
