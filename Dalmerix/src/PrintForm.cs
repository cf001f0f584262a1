/*
 * Builds a fixed dialog where the user picks Layout pages or the sheets arranged on Model, ticks
 * the pages to print, and chooses the printer, paper size, plot style table, scaling and PDF
 * output. The constructor copies the caller's options object into the controls. It then fills the
 * page list from the chosen source and the paper list from the chosen device. Its handlers refill
 * the list when the source changes and reload paper sizes when the printer changes. Ticking a page
 * writes straight to that Page's On flag. Only the In button copies the other choices back into
 * the options object and sets Ok.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TorvoLia
{
    // Nguồn In (chọn trong một hộp thoại): Layout hoặc Model + danh sách tờ + cấu hình máy.
    public class PrintForm : Form
    {
        /// <summary>
        /// Set to true only by a successful In click, after every choice is stored in the options
        /// object; closing by Hủy or the window leaves it false.
        /// </summary>
        public bool Ok;
        /// <summary>
        /// Every title assigned, including the one in the constructor, passes through Brand.Title
        /// before it reaches the form.
        /// </summary>
        public override string Text { get => base.Text; set => base.Text = Brand.Title(value); }
        /// <summary>
        /// The caller's options object, changed in place when In is clicked, so the caller sees the
        /// result without reading back any control.
        /// </summary>
        private readonly SheetPrint.Opt o;
        /// <summary>
        /// The Page objects shown in the list are these same instances, so ticking an item changes
        /// the caller's pages directly, even if the dialog is later cancelled.
        /// </summary>
        private readonly List<SheetPrint.Page> lays;
        private readonly List<SheetPrint.Page> mods;
        private readonly RadioButton rL, rM;
        private readonly RadioButton rTrue, rFit;
        private readonly CheckedListBox clb;
        private readonly ComboBox cbDev, cbMedia, cbCtb;
        private readonly TextBox tbPdf;
        private readonly Button bPdf;
        private readonly CheckBox cOpen;
        /// <summary>
        /// True while fill repopulates the list, so the check states set by Items.Add are not
        /// handled as user edits by the ItemCheck handler.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Canonical media names kept in step with cbMedia, index for index; index 0 holds "" for
        /// the per-sheet size entry, so media[i] is the canonical name of the locale name shown at
        /// cbMedia index i.
        /// </summary>
        private readonly List<string> media = new List<string>();

        public PrintForm(SheetPrint.Opt opt, List<SheetPrint.Page> lays, List<SheetPrint.Page> mods, Func<bool, string> defPdf)
        {
            o = opt; this.lays = lays; this.mods = mods;
            Text = "In bộ hồ sơ";
            Font = new System.Drawing.Font("Segoe UI", 9f);
            StartPosition = FormStartPosition.CenterScreen;
            Width = Dpi.Px(640); Height = Dpi.Px(620);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;

            var tbl = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2,
                Padding = new Padding(Dpi.Px(12)) };
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dpi.Px(120)));
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Each call appends a caption label and then a control, so the two-column table fills
            // one row per call in the order of the calls.
            Action<string, System.Windows.Forms.Control> Add = (l, c) => {
                tbl.Controls.Add(new Label { Text = l, AutoSize = true,
                    Anchor = AnchorStyles.Top | AnchorStyles.Left,
                    Margin = new Padding(0, Dpi.Px(7), 0, Dpi.Px(6)) });
                tbl.Controls.Add(c);
            };

            var pnSrc = new FlowLayoutPanel { AutoSize = true,
                FlowDirection = FlowDirection.TopDown, Margin = new Padding(0) };
            // A source with no pages is disabled, but its checked state still follows o.Model.
            rL = new RadioButton { Text = $"Toàn bộ Layout ({lays.Count} trang)",
                AutoSize = true, Enabled = lays.Count > 0, Checked = !o.Model };
            rM = new RadioButton { Text = $"Model — các tờ đã dàn trên Model ({mods.Count} tờ)",
                AutoSize = true, Enabled = mods.Count > 0, Checked = o.Model };
            pnSrc.Controls.Add(rL); pnSrc.Controls.Add(rM);
            Add("In", pnSrc);

            clb = new CheckedListBox { Width = Dpi.Px(470), Height = Dpi.Px(190),
                CheckOnClick = true, HorizontalScrollbar = true };
            var pnSel = new FlowLayoutPanel { AutoSize = true,
                FlowDirection = FlowDirection.TopDown, Margin = new Padding(0) };
            var pnSel2 = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0) };
            var bAll = new Button { Text = "Chọn hết", AutoSize = true };
            var bNone = new Button { Text = "Bỏ hết", AutoSize = true };
            bAll.Click += (s, e) => { for (int i = 0; i < clb.Items.Count; i++) clb.SetItemChecked(i, true); };
            bNone.Click += (s, e) => { for (int i = 0; i < clb.Items.Count; i++) clb.SetItemChecked(i, false); };
            pnSel2.Controls.Add(bAll); pnSel2.Controls.Add(bNone);
            pnSel.Controls.Add(clb); pnSel.Controls.Add(pnSel2);
            Add("Trang", pnSel);

            cbDev = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.Px(360) };
            cbMedia = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.Px(360) };
            cbCtb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.Px(220) };
            var psv = Autodesk.AutoCAD.DatabaseServices.PlotSettingsValidator.Current;
            try
            {
                var ps0 = new Autodesk.AutoCAD.DatabaseServices.PlotSettings(true);
                // Devices without the .pc3 extension are always listed; .pc3 configurations are
                // listed only if SheetPrint.ToFile accepts them.
                foreach (string x in psv.GetPlotDeviceList())
                    if (!x.EndsWith(".pc3", StringComparison.OrdinalIgnoreCase) || SheetPrint.ToFile(x))
                        cbDev.Items.Add(x);
                foreach (string c in psv.GetPlotStyleSheetList()) cbCtb.Items.Add(c);
            }
            catch (Exception ex) { RibbonUi.Log("INBO list: " + ex.Message); }
            // The saved device is put first if it is missing, including when listing threw, so it
            // can always be selected.
            if (!cbDev.Items.Contains(o.Device)) cbDev.Items.Insert(0, o.Device);
            cbDev.SelectedItem = o.Device;
            // The saved style table is inserted only when the list has entries; with an empty list
            // nothing is selected and Convert.ToString(null) later stores "" in o.Ctb.
            if (cbCtb.Items.Contains(o.Ctb)) cbCtb.SelectedItem = o.Ctb;
            else if (cbCtb.Items.Count > 0) { cbCtb.Items.Insert(0, o.Ctb); cbCtb.SelectedIndex = 0; }
            Add("Máy in", cbDev);
            Add("Khổ giấy", cbMedia);
            Add("Bảng nét in", cbCtb);

            var pnFit = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0) };
            rTrue = new RadioButton { Text = "Đúng tỉ lệ (khổ theo tờ)", AutoSize = true, Checked = !o.Fit };
            rFit = new RadioButton { Text = "Vừa khổ giấy", AutoSize = true, Checked = o.Fit };
            pnFit.Controls.Add(rTrue); pnFit.Controls.Add(rFit);
            Add("Tỉ lệ", pnFit);

            var pnPdf = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0) };
            tbPdf = new TextBox { Width = Dpi.Px(400), Text = o.Pdf };
            bPdf = new Button { Text = "…", Width = Dpi.Px(32) };
            bPdf.Click += (s, e) => {
                using (var d = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf",
                    FileName = System.IO.Path.GetFileName(tbPdf.Text),
                    Title = Brand.Title("Lưu bộ hồ sơ PDF") })
                {
                    try { d.InitialDirectory = System.IO.Path.GetDirectoryName(tbPdf.Text); } catch { }
                    if (d.ShowDialog(this) == DialogResult.OK) tbPdf.Text = d.FileName;
                }
            };
            pnPdf.Controls.Add(tbPdf); pnPdf.Controls.Add(bPdf);
            Add("File PDF", pnPdf);
            cOpen = new CheckBox { Text = "Mở file PDF sau khi in", AutoSize = true, Checked = o.Open };
            // An empty label takes the caption column, so the checkbox lines up under the other
            // controls.
            tbl.Controls.Add(new Label()); tbl.Controls.Add(cOpen);

            // Shows the pages of the source picked now, each ticked according to its own On flag.
            Action fill = () => {
                busy = true;
                clb.Items.Clear();
                var src = rM.Checked ? mods : lays;
                foreach (var p in src) clb.Items.Add(p, p.On);
                busy = false;
            };
            // Reads the paper sizes for the selected device into a fresh PlotSettings. If that
            // throws, only the per-sheet entry remains. Index 0 is always reselected, so a device
            // change resets the paper to per-sheet size. The PDF controls are enabled only for a
            // device that prints to file.
            Action devChanged = () => {
                var dev = Convert.ToString(cbDev.SelectedItem);
                media.Clear(); cbMedia.Items.Clear();
                cbMedia.Items.Add("Theo khổ của từng tờ (A3 / A2 / A1…)"); media.Add("");
                try
                {
                    var ps = new Autodesk.AutoCAD.DatabaseServices.PlotSettings(true);
                    psv.SetPlotConfigurationName(ps, dev, null);
                    psv.RefreshLists(ps);
                    foreach (string c in psv.GetCanonicalMediaNameList(ps))
                    {
                        media.Add(c);
                        cbMedia.Items.Add(psv.GetLocaleMediaName(ps, c));
                    }
                }
                catch (Exception ex) { RibbonUi.Log("INBO media: " + ex.Message); }
                cbMedia.SelectedIndex = 0;
                bool f = SheetPrint.ToFile(dev);
                tbPdf.Enabled = bPdf.Enabled = cOpen.Enabled = f;
            };
            rL.CheckedChanged += (s, e) => {
                // The path is swapped only while it still equals the other source's default, so a
                // path the user typed or browsed to is kept.
                if (rL.Checked) { if (tbPdf.Text == defPdf(true)) tbPdf.Text = defPdf(false); fill(); }
            };
            rM.CheckedChanged += (s, e) => {
                if (rM.Checked) { if (tbPdf.Text == defPdf(false)) tbPdf.Text = defPdf(true); fill(); }
            };
            // e.NewValue is used because the item's checked state has not changed yet when
            // ItemCheck fires.
            clb.ItemCheck += (s, e) => { if (!busy) ((SheetPrint.Page)clb.Items[e.Index]).On = (e.NewValue == CheckState.Checked); };
            cbDev.SelectedIndexChanged += (s, e) => devChanged();
            cbMedia.SelectedIndexChanged += (s, e) => {
                if (cbMedia.SelectedIndex > 0) rFit.Checked = true;   // chọn khổ cụ thể → vừa khổ
            };
            // cbDev.SelectedItem was set before its handler was attached, so both lists are loaded
            // here explicitly.
            fill(); devChanged();

            var btn = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
                Height = Dpi.Px(44), Padding = new Padding(Dpi.Px(8)) };
            var bOk = new Button { Text = "In", Width = Dpi.Px(110), Height = Dpi.Px(28) };
            bOk.Click += (s, e) => {
                o.Model = rM.Checked;
                o.Device = Convert.ToString(cbDev.SelectedItem);
                // Index 0 maps to "", meaning each sheet's own size; picking the third entry
                // stores media[2], the canonical name behind that label.
                o.Media = cbMedia.SelectedIndex > 0 ? media[cbMedia.SelectedIndex] : "";
                o.Ctb = Convert.ToString(cbCtb.SelectedItem);
                o.Fit = rFit.Checked;
                o.Pdf = tbPdf.Text.Trim();
                o.Open = cOpen.Checked;
                // A device that prints to file needs a path; the dialog stays open with Ok still
                // false.
                if (SheetPrint.ToFile(o.Device) && o.Pdf == "")
                {
                    MessageBox.Show(this, "Chọn file PDF.", Text); return;
                }
                Ok = true;
                Close();
            };
            var bC = new Button { Text = "Hủy", Width = Dpi.Px(90), Height = Dpi.Px(28) };
            bC.Click += (s, e) => Close();
            btn.Controls.Add(bOk); btn.Controls.Add(bC);
            // Enter triggers In; no CancelButton is set, so Esc does nothing here.
            AcceptButton = bOk;

            Controls.Add(tbl); Controls.Add(btn);
        }
    }
}
