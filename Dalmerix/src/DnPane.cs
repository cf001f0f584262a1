/*
 * Builds the Điện nước options pane: command buttons grouped by ribbon panel, plus check boxes,
 * drop-downs and number boxes whose values are stored together as one DnOpt string under the
 * "dn_opt" key of UiMem. Each control is registered in ctl under a short key. LoadOpt copies the
 * stored options into the controls, and every edit calls Save, which reads all controls back,
 * builds a new DnOpt and writes it. The loading flag keeps the change events raised by LoadOpt
 * from writing back half-loaded values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace TorvoLia
{
    /// <summary>Pane Điện nước (gắn trong DtPalette): tùy chọn bố trí + nút lệnh.</summary>
    internal class DnPane : PaneBase
    {
        /// <summary>
        /// Maps each option key to its control; LoadOpt and Save look controls up by these keys, so
        /// a key used there but never registered here throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, Control> ctl = new Dictionary<string, Control>();
        /// <summary>
        /// True while LoadOpt fills the controls, so the CheckedChanged and SelectedIndexChanged
        /// events it triggers make Save return early instead of storing a mix of old and new
        /// values.
        /// </summary>
        private bool loading;

        public DnPane()
        {
            // Banner colours the label from ArchRibbon for the group name; it is replaced here by
            // the colour DnRibbon gives the "Điện" panel, whose ARGB uint is cast to int for
            // Color.FromArgb.
            Control banner = Banner("Điện nước");
            banner.BackColor = Color.FromArgb((int)DnRibbon.ColorOf("Điện"));
            Add(banner);

            Section("TẦNG");
            // Each section shows the DnRibbon items of one panel, two per row, in List order.
            Buttons(DnRibbon.List.Where(i => i.Panel == "Tầng").Select(Btn), 2);
            Section("ĐIỆN");
            Buttons(DnRibbon.List.Where(i => i.Panel == "Điện").Select(Btn), 2);
            Chk("ac", "Tự thêm điều hòa (phòng ngủ, khách ≥ 7 m²)");
            Chk("bnl", "Tự thêm bình nóng lạnh (WC có sen / bồn tắm)");
            Chk("fan", "Quạt trần phòng ngủ / khách");
            Chk("hood", "Ổ cắm máy hút mùi trên bếp");
            Chk("acp", "Mặt bằng điều hòa riêng (dàn nóng + ống đồng)");
            Chk("pnsw", "Phòng ngủ: công tắc đảo chiều cửa + đầu giường");
            Chk("ocp", "Ổ cắm: mỗi phòng một lộ riêng");
            Choice("pha", "Nguồn điện", new[] { "Tự động (> 11 kW: 3 pha)", "1 pha 220 V", "3 pha 380/220 V" });
            Choice("dl", "Đèn âm trần (lỗ khoét)", new[] { "Ø90", "Ø110" });
            Num("gap", "Khoảng cách đèn âm trần (mm)");
            Num("ml", "Số điểm đèn tối đa / lộ");
            Num("ms", "Số ổ cắm tối đa / lộ");
            Num("ocw", "Dây ổ cắm tối thiểu (mm²)");
            Num("sc", "Tỉ lệ bản vẽ (0 = theo DIM)");
            Section("CẤP THOÁT NƯỚC");
            Buttons(DnRibbon.List.Where(i => i.Panel == "Cấp thoát nước").Select(Btn), 2);
            Chk("hot", "Cấp nước nóng từ bình nóng lạnh WC");
            Num("tank", "Bồn nước mái (lít)");
            Section("HỒ SƠ");
            Buttons(DnRibbon.List.Where(i => i.Panel == "Hồ sơ điện nước").Select(Btn), 2);
            Add(new Label
            {
                Text = "Mặt bằng nền chiếu sáng / ổ cắm / điều hòa / cấp nước / thoát nước tự tạo dưới bản vẽ kiến trúc, mỗi loại một hàng (cùng cột với từng tầng). Thiết bị máy đặt có thể dời / xóa / thêm (DNKH) rồi DNDD để đi dây lại; trục ống dời rồi chạy lại DNCN / DNTN.",
                ForeColor = DtPalette.Dim, AutoSize = true, MaximumSize = new Size(300, 0), Margin = new Padding(4, 8, 4, 4),
            });
            // Loading runs only after every control above exists, because LoadOpt and Save touch
            // every key in ctl.
            LoadOpt();
            // Reloads the stored options each time the pane becomes visible, but not while it
            // holds focus, so a value being typed is not overwritten.
            VisibleChanged += (s, e) => { if (Visible && !ContainsFocus) LoadOpt(); };
        }

        private PButton Btn(ArchRibbon.Item it)
        {
            var b = B(it.Text, it.Cmd, DnRibbon.ColorOf(it.Panel), DnRibbon.GlyphOf(it),
                (s, e) => DtPalette.Run(it.Cmd));
            // Replaces the tooltip that B set from ArchRibbon.Tips with DnRibbon's text; a command
            // without a DnRibbon tip gets an empty last line.
            Tip.SetToolTip(b, it.Text + " (" + it.Cmd + ")\n" + DnRibbon.TipOf(it.Cmd));
            return b;
        }

        private void Chk(string k, string text)
        {
            var c = new CheckBox
            {
                Text = text, ForeColor = DtPalette.Fg, AutoSize = true,
                Margin = new Padding(4, 2, 4, 2),
            };
            c.CheckedChanged += (s, e) => Save();
            ctl[k] = c;
            Add(c);
        }

        private void Num(string k, string label)
        {
            var row = new TableLayoutPanel
            {
                ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 1, 0, 1),
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 64));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36));
            row.Controls.Add(new Label
            {
                Text = label, ForeColor = DtPalette.Dim, AutoSize = false,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
            }, 0, 0);
            var t = new TextBox
            {
                BackColor = DtPalette.InBg, ForeColor = DtPalette.Fg,
                BorderStyle = BorderStyle.FixedSingle, Dock = DockStyle.Fill, Margin = new Padding(2),
            };
            // Number boxes save on leaving the box or on Enter, not on each keystroke, so a
            // partial entry such as "15" while typing "1500" is not stored.
            t.Leave += (s, e) => Save();
            // SuppressKeyPress stops the Enter key from going on to the text box after the save.
            t.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { Save(); e.SuppressKeyPress = true; } };
            row.Controls.Add(t, 1, 0);
            ctl[k] = t;
            Add(row);
        }

        private void Choice(string k, string label, string[] items)
        {
            var row = new TableLayoutPanel
            {
                ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 1, 0, 1),
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54));
            row.Controls.Add(new Label
            {
                Text = label, ForeColor = DtPalette.Dim, AutoSize = false,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
            }, 0, 0);
            var c = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList, BackColor = DtPalette.InBg,
                ForeColor = DtPalette.Fg, FlatStyle = FlatStyle.Flat,
                Dock = DockStyle.Fill, Margin = new Padding(2),
            };
            // Save and LoadOpt map options to these item indices, so reordering the items changes
            // which stored value each entry means.
            c.Items.AddRange(items);
            c.SelectedIndexChanged += (s, e) => Save();
            row.Controls.Add(c, 1, 0);
            ctl[k] = c;
            Add(row);
        }

        private void LoadOpt()
        {
            loading = true;
            try
            {
                DnOpt o = DnOpt.Parse(UiMem.Get("dn_opt"));
                Set("ac", o.AutoAC); Set("bnl", o.AutoHeater); Set("fan", o.Fan); Set("hood", o.Hood);
                Set("hot", o.HotWater); Set("acp", o.AcPlan);
                Set("pnsw", o.BedSwitch); Set("ocp", o.SocketPerRoom);
                Txt("gap", o.LightGap); Txt("ml", o.MaxLight); Txt("ms", o.MaxSocket);
                // The socket wire size goes through DnCalc.S rather than Txt, which would round a
                // size such as 2.5 mm² to a whole number. Below, Downlight 90 selects Ø90 and any
                // other value Ø110; Phase 1 and 3 select their own entries and every other value
                // selects the automatic entry.
                ctl["ocw"].Text = DnCalc.S(o.SocketWire);
                ((ComboBox)ctl["dl"]).SelectedIndex = o.Downlight == 90 ? 0 : 1;
                ((ComboBox)ctl["pha"]).SelectedIndex = o.Phase == 1 ? 1 : (o.Phase == 3 ? 2 : 0);
                Txt("sc", o.Scale);
                Txt("tank", o.Tank);
            }
            finally { loading = false; }
        }

        private void Set(string k, bool v) { ((CheckBox)ctl[k]).Checked = v; }
        /// <summary>
        /// Writes whole numbers with the invariant culture, so 1500.4 shows as "1500".
        /// </summary>
        private void Txt(string k, double v) { ctl[k].Text = v.ToString("0", CultureInfo.InvariantCulture); }
        private bool B2(string k) { return ((CheckBox)ctl[k]).Checked; }

        /// <summary>
        /// Accepts a comma or a dot as the decimal separator, so "2,5" reads as 2.5; empty or
        /// unparsable text returns def.
        /// </summary>
        private double N(string k, double def)
        {
            double d;
            return double.TryParse(ctl[k].Text.Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out d) ? d : def;
        }

        private void Save()
        {
            if (loading) return;
            // Reads every control back; unparsable numbers fall back to the defaults given to N,
            // e.g. "abc" in the light-gap box becomes 1500. Counts and the tank size are cast to
            // int, so "12.7" gives 12. The drop-downs map the reverse of LoadOpt: downlight index
            // 0 is 90 and any other index 110; power index 1 is phase 1, index 2 is phase 3 and
            // index 0 stores 0.
            var o = new DnOpt
            {
                AutoAC = B2("ac"), AutoHeater = B2("bnl"), Fan = B2("fan"), Hood = B2("hood"),
                HotWater = B2("hot"), AcPlan = B2("acp"),
                BedSwitch = B2("pnsw"), SocketPerRoom = B2("ocp"),
                LightGap = N("gap", 1500), MaxLight = (int)N("ml", 12), MaxSocket = (int)N("ms", 8),
                SocketWire = N("ocw", 4),
                Downlight = ((ComboBox)ctl["dl"]).SelectedIndex == 0 ? 90 : 110,
                Phase = ((ComboBox)ctl["pha"]).SelectedIndex == 1 ? 1 : (((ComboBox)ctl["pha"]).SelectedIndex == 2 ? 3 : 0),
                Scale = N("sc", 0), Tank = (int)N("tank", 2000),
            };
            UiMem.Set("dn_opt", DnOpt.Parse(o.Save()).Save());   // Parse → Save: chuẩn hóa
        }
    }

    /// <summary>Lệnh mở bảng Điện nước.</summary>
    public class DnPaneCmds
    {
        /// <summary>
        /// Registers BLVDN as a modal AutoCAD command that shows this pane's group in the palette;
        /// the ribbon panels' dialog launchers run the same command.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("BLVDN", Autodesk.AutoCAD.Runtime.CommandFlags.Modal)]
        public void Blv() => DtPalette.ShowGroup("Điện nước");
    }
}
