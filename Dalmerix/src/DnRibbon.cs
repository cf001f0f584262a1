/*
 * Defines the Điện nước commands once in List and turns them into an AutoCAD ribbon tab, with
 * colours looked up by panel name and glyphs, two-line labels and tooltips looked up by command in
 * the dictionaries below. DnPane reuses List, ColorOf, GlyphOf and TipOf, so the palette and
 * ribbon show the same commands with matching colours and glyphs. Tab groups List by panel, lays
 * out each group's buttons and gives each panel a launcher for BLVDN. Every button carries its
 * command in CommandParameter and runs it through RibCmd.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Autodesk.Windows;

namespace TorvoLia
{
    /// <summary>Ribbon Điện nước: 1 tab, 4 panel. Mọi nút chạy lệnh qua RibCmd.</summary>
    public static class DnRibbon
    {
        // panel, text, cmd, mã nút (dùng làm glyph khi không có glyph riêng)
        public static readonly ArchRibbon.Item[] List =
        {
            I("Tầng", "Khai báo tầng", "DNTANG", "TG"),
            I("Điện", "Bố trí điện", "DNBT", "BT"),
            I("Điện", "Đi dây lại", "DNDD", "DD"),
            I("Điện", "Chèn ký hiệu", "DNKH", "KH"),
            I("Điện", "Sơ đồ nguyên lý", "DNSD", "SD"),
            I("Cấp thoát nước", "Cấp nước", "DNCN", "CN"),
            I("Cấp thoát nước", "Thoát nước", "DNTN", "TN"),
            I("Cấp thoát nước", "Sơ đồ cấp thoát", "DNSN", "SN"),
            I("Hồ sơ điện nước", "Thống kê vật tư", "DNTK", "TK"),
            I("Hồ sơ điện nước", "Chú thích ký hiệu", "DNCT", "CT"),
            I("Hồ sơ điện nước", "Thuyết minh tính toán", "DNTM", "TM"),
            I("Hồ sơ điện nước", "Dàn trang hồ sơ", "DTRDN", "DT"),
            I("Hồ sơ điện nước", "Cập nhật nền", "DNNEN", "NN"),
        };

        private static ArchRibbon.Item I(string panel, string text, string cmd, string sh) =>
            new ArchRibbon.Item { Panel = panel, Text = text, Cmd = cmd, Short = sh };

        /// <summary>
        /// Panels missing from PanelColor get the same grey-blue as "Tầng".
        /// </summary>
        internal static uint ColorOf(string panel) =>
            PanelColor.TryGetValue(panel, out var c) ? c : 0xFF5A6773; // màu mặc định — xám xanh
        /// <summary>
        /// Every command in List has a Glyph entry, so Short is reached only for commands added to
        /// List without one.
        /// </summary>
        internal static string GlyphOf(ArchRibbon.Item it) =>
            Glyph.TryGetValue(it.Cmd, out var g) ? g : it.Short;
        /// <summary>
        /// Returns an empty string for unknown commands, so callers can concatenate the result
        /// directly.
        /// </summary>
        internal static string TipOf(string cmd) => Tips.TryGetValue(cmd, out var t) ? t : "";
        private static RibbonButton Btn(ArchRibbon.Item it)
        {
            // A command listed in Big becomes a large vertical button showing its two-line label;
            // any other becomes a standard horizontal button showing Text.
            bool big = Big.ContainsKey(it.Cmd); // nút lớn: glyph 32 px + nhãn 2 dòng
            string glyph = GlyphOf(it);
            uint color = ColorOf(it.Panel);
            // The description ends with the command name, so the tooltip still shows it when TipOf
            // returns an empty string.
            var b = new RibbonButton
            {
                Text = big ? Big[it.Cmd] : it.Text,
                ShowText = true,
                Size = big ? RibbonItemSize.Large : RibbonItemSize.Standard,
                Orientation = big ? System.Windows.Controls.Orientation.Vertical : System.Windows.Controls.Orientation.Horizontal,
                CommandParameter = it.Cmd,
                CommandHandler = new RibCmd(),
                Id = "VNM_DN_" + it.Cmd,
                Description = TipOf(it.Cmd) + "\nLệnh: " + it.Cmd,
            };
            // An icon rendering failure is logged and the button is kept without an image, so one
            // bad glyph does not stop the tab from being built.
            try
            {
                b.Image = RibbonUi.Icon(glyph, color, 16);
                // Only large buttons get the 32 px image.
                if (big) b.LargeImage = RibbonUi.Icon(glyph, color, 32);
                b.ShowImage = true;
            }
            catch (Exception ex) { b.ShowImage = false; RibbonUi.Log($"DN icon {it.Cmd}: {ex.Message}"); }
            return b;
        }

        /// <summary>Tab Điện Nước: mỗi panel một nhóm; nút lớn đứng riêng, nút nhỏ xếp 3 dòng một cột.</summary>
        public static RibbonTab Tab()
        {
            var tab = new RibbonTab { Title = "Điện Nước", Id = "VNM_TAB_DN" };
            // GroupBy keeps the order in which panels first appear in List and the item order
            // inside each group, so List order decides the panel and button order on the tab.
            foreach (var g in List.GroupBy(i => i.Panel))
            {
                // Upper-casing with the vi-VN culture turns "Cấp thoát nước" into "CẤP THOÁT
                // NƯỚC".
                var src = new RibbonPanelSource { Title = g.Key.ToUpper(CultureInfo.GetCultureInfo("vi-VN")) };
                // Each panel's launcher runs BLVDN; its id suffix is the panel name's hash cut to
                // the low 16 bits, so launchers get different ids as long as those bits differ.
                src.DialogLauncher = new RibbonButton
                {
                    CommandParameter = "BLVDN",
                    CommandHandler = new RibCmd(),
                    Id = "VNM_DN_BLV_" + (g.Key.GetHashCode() & 0xFFFF),
                    Text = "Bảng điện nước",
                    Description = TipOf("BLVDN") + "\nLệnh: BLVDN",
                };
                // Holds the small buttons met since the last big one; flush empties it at each big
                // button and at the end of the group.
                var small = new List<ArchRibbon.Item>();
                // Packs pending small buttons into row panels of up to three stacked items. In "Hồ
                // sơ điện nước" the four small items after DNTK give one panel holding DNCT, DNTM
                // and DTRDN and a second holding DNNEN alone; in "Điện", DNDD and DNKH are flushed
                // together when DNSD arrives.
                Action flush = () =>
                {
                    for (int r = 0; r < small.Count; r += 3)
                    {
                        var row = new RibbonRowPanel();
                        for (int k = r; k < Math.Min(r + 3, small.Count); k++)
                        {
                            // A break goes before every item except the first in a row panel, so
                            // the items stack vertically instead of sitting side by side.
                            if (k > r) row.Items.Add(new RibbonRowBreak());
                            row.Items.Add(Btn(small[k]));
                        }
                        src.Items.Add(row);
                    }
                    small.Clear();
                };
                foreach (var it in g)
                {
                    // Flushing before adding a big button keeps the buttons on either side of it
                    // in List order.
                    if (Big.ContainsKey(it.Cmd)) { flush(); src.Items.Add(Btn(it)); }
                    else small.Add(it);
                }
                flush();
                tab.Panels.Add(new RibbonPanel { Source = src });
            }
            return tab;
        }

        // màu từng panel
        private static readonly Dictionary<string, uint> PanelColor = new Dictionary<string, uint>
        {
            ["Tầng"] = 0xFF5A6773,
            ["Điện"] = 0xFFB26A00,
            ["Cấp thoát nước"] = 0xFF1565C0,
            ["Hồ sơ điện nước"] = 0xFF5A6773,
        };

        // glyph vẽ trên nền màu của nút
        private static readonly Dictionary<string, string> Glyph = new Dictionary<string, string>
        {
            ["DNTANG"] = "≡",
            ["DNBT"] = "ĐN",
            ["DNDD"] = "≈",
            ["DNKH"] = "⊗",
            ["DNSD"] = "SĐ",
            ["DNCN"] = "CN",
            ["DNTN"] = "TN",
            ["DNSN"] = "SĐ",
            ["DNTK"] = "Σ",
            ["DNCT"] = "KH",
            ["DNTM"] = "TM",
            ["DTRDN"] = "DT",
            ["DNNEN"] = "↻",
        };

        // nhãn 2 dòng cho nút lớn
        private static readonly Dictionary<string, string> Big = new Dictionary<string, string>
        {
            ["DNTANG"] = "Khai báo\ntầng",
            ["DNBT"] = "Bố trí\nđiện",
            ["DNSD"] = "Sơ đồ\nnguyên lý",
            ["DNCN"] = "Cấp\nnước",
            ["DNTN"] = "Thoát\nnước",
            ["DNTK"] = "Thống kê\nvật tư",
        };

        /// <summary>
        /// Tooltip text per command; besides the List commands it holds BLVDN, used by the panel
        /// launchers.
        /// </summary>
        internal static readonly Dictionary<string, string> Tips = new Dictionary<string, string>()
        {
            ["DNTANG"] = "Bước 1 cho mặt bằng vẽ tay (MBTD tự khai báo): khai báo tầng — tên, cao độ sàn, vùng mặt bằng kiến trúc từng tầng (khung bao trọn mặt bằng, điểm gốc trục 1-A). Cùng bảng TANG, tầng mới đánh dấu Kiến trúc: không ghi tên \"MẶT BẰNG KẾT CẤU\", DTRKT nhận làm mặt bằng kiến trúc.",
            ["DNBT"] = "Bố trí điện tự động theo loại phòng + đồ nội thất, ra 3 mặt bằng riêng (bản sao mờ mặt bằng kiến trúc, tự tạo dưới bản vẽ): CHIẾU SÁNG (đèn, công tắc cạnh cửa phía tay nắm — WC đặt ngoài cửa), Ổ CẮM VÀ THIẾT BỊ ĐIỆN (ổ cắm theo giường / bàn / tivi / tủ bếp, bình nóng lạnh, bếp từ), ĐIỀU HÒA (dàn lạnh, ổ riêng, dàn nóng ngoài nhà / ban công, ống đồng + ống ngưng); tủ điện tầng hiện ở cả 3; chia lộ, đi dây. Cần tầng đã khai báo (MBTD tự khai báo, hoặc TANG).",
            ["DNDD"] = "Sau khi sửa tay (thêm / xóa / dời đèn, ổ cắm, tủ điện…): chia lộ + đi dây lại theo thiết bị đang có trên bản vẽ.",
            ["DNKH"] = "Chèn ký hiệu điện / nước bằng tay: thiết bị gắn tường tự xoay theo tường gần nhất; DNDD để nối dây.",
            ["DNSD"] = "Sơ đồ nguyên lý tủ điện tổng + tủ tầng (aptomat, dây từng lộ) và bảng tính phụ tải (P, Ks, Ptt, cosφ, Itt, chọn aptomat, tiết diện dây).",
            ["DNCN"] = "Cấp nước: trục cấp từ bồn mái theo cột WC chồng tầng, ống PPR nước lạnh / nóng (từ bình nóng lạnh) đi theo tường tới từng thiết bị, van, điểm chờ; đường kính theo đương lượng (TCVN 4513). Dời trục rồi chạy lại để đi ống theo vị trí mới.",
            ["DNTN"] = "Thoát nước: trục thoát xí / thoát rửa / thông hơi theo cột WC, thoát mưa ban công / sân thượng; ống nhánh uPVC nối cây về trục, độ dốc, phễu thu sàn; tầng 1 bếp / giặt ra hố ga.",
            ["DNSN"] = "Sơ đồ nguyên lý cấp nước (bồn mái, bơm, trục, nhánh từng tầng) và thoát nước (trục xí → bể tự hoại, rửa / mưa → hố ga, thông hơi lên mái).",
            ["DNTK"] = "Bảng thống kê vật tư điện nước đo trên bản vẽ: thiết bị, aptomat, tủ, dây theo tiết diện, ống luồn, ống PPR / uPVC theo đường kính, van, phễu thu, phụ kiện ước tính.",
            ["DNCT"] = "Bảng chú thích ký hiệu (chỉ các ký hiệu / loại đường có trên bản vẽ) kèm quy cách, độ cao lắp đặt.",
            ["DNTM"] = "Thuyết minh tính toán điện nước (các trang A3 trong bản vẽ, in cùng bộ): căn cứ, giải pháp, công thức; bảng chọn aptomat / dây + kiểm tra sụt áp, mật độ chiếu sáng, tổng hợp tủ; nhu cầu dùng nước, bồn mái, máy bơm, ống cấp theo đương lượng; ống thoát, trục đứng.",
            ["DTRDN"] = "Dàn trang hồ sơ điện nước: thuyết minh, chú thích, các mặt bằng chiếu sáng / ổ cắm / điều hòa / cấp nước / thoát nước, sơ đồ, bảng lên các tờ A4–A1 (Layout hoặc Model) có khung tên, số hiệu DN-01…, tờ danh mục; in bằng INBO.",
            ["DNNEN"] = "Dựng lại các mặt bằng nền điện / cấp nước / thoát nước theo mặt bằng kiến trúc hiện tại (sau khi sửa kiến trúc); thiết bị, ống đã vẽ giữ nguyên.",
            ["BLVDN"] = "Bảng làm việc Điện nước: tùy chọn bố trí (điều hòa, bình nóng lạnh, quạt trần, khoảng cách đèn, số điểm / lộ, bồn nước) + nút lệnh.",
        };
    }
}
