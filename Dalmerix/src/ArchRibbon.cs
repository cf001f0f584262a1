/*
 * Builds the Kiến Trúc ribbon tab from one static table of command items, using the
 * Autodesk.Windows ribbon classes. Tab groups List by its Panel string and turns each group into a
 * panel. Every button goes through Btn, which takes its size, label, glyph, color, tooltip and
 * command parameter from lookup dictionaries keyed by command or panel name. Hidden decides which
 * items go behind the panel break into the slide-out part. Hub panels show a single large button
 * that opens the work palette for that group. Every click is passed to a new RibCmd with the
 * command string as its parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Windows;

namespace TorvoLia
{
    /// <summary>
    /// Danh sách lệnh kiến trúc: nhóm theo panel trên tab Kiến Trúc.
    /// </summary>
    public static class ArchRibbon
    {
        /// <summary>
        /// Goes up by one for each button whose icon images were all created without an exception.
        /// Tab never resets it, so building the tab twice keeps adding to the same count.
        /// </summary>
        public static int IconCount = 0;

        /// <summary>
        /// Returns the folder named KienTruc next to the loaded assembly. Any exception while
        /// reading the assembly location or combining the paths makes the getter return null
        /// instead, for example Combine rejecting a null directory. Callers must therefore handle a
        /// null result.
        /// </summary>
        public static string Dir
        {
            get
            {
                try
                {
                    return System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(typeof(ArchRibbon).Assembly.Location), "KienTruc");
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Returns the icon glyph for an item: the Glyph entry keyed by its command, otherwise the
        /// first two characters of Short. For example, MCUA has no entry, so it gives MC. A
        /// one-letter Short gives that letter, and an empty Short gives an empty string because
        /// Math.Min clamps the length. Btn repeats this rule inline, so a change here must be made
        /// there too.
        /// </summary>
        internal static string GlyphOf(Item it)
        {
            string g;
            if (!Glyph.TryGetValue(it.Cmd, out g))
            {
                return it.Short.Substring(0, Math.Min(2, it.Short.Length));
            }
            return g;
        }

        /// <summary>
        /// Returns the ARGB icon color for a panel name, with full alpha in the top byte. An
        /// unknown name falls back to the same grey the KT and Hồ sơ panels use. Tab uses this for
        /// hub buttons, while Btn repeats the lookup and fallback inline.
        /// </summary>
        internal static uint ColorOf(string panel)
        {
            uint col;
            if (!PanelColor.TryGetValue(panel, out col))
            {
                return 0xFF5A6773;
            }
            return col;
        }

        /// <summary>
        /// One ribbon entry. Panel must match the keys of PanelColor, Primary and HubPanels
        /// exactly, because a differently spelled name creates a separate panel that gets the
        /// default color.
        /// </summary>
        public class Item
        {
            /// <summary>
            /// Text is the label of a standard button. Cmd is both the parameter handed to RibCmd
            /// and the key into Tips, Glyph and Big. Short only feeds the two-character glyph
            /// fallback.
            /// </summary>
            public string Panel, Text, Cmd, Short;
            public bool More;   // ẩn vào phần bung của panel (còn tìm được)
        }
        /// <summary>
        /// Shorthand constructor that keeps the table to one line per entry. more defaults to
        /// false, so an entry stays visible unless Hidden finds another reason to hide it.
        /// </summary>
        static Item I(string panel, string text, string cmd, string sh, bool more = false)
        {
            return new Item { Panel = panel, Text = text, Cmd = cmd, Short = sh, More = more };
        }

        /// <summary>
        /// Order matters here. Tab groups by Panel in order of first appearance, so this sequence
        /// fixes both the panel order on the tab and the button order inside each panel. Entries
        /// for one panel are kept together, but grouping would still collect them if they were
        /// scattered.
        /// </summary>
        public static readonly Item[] List = new[] {
            // ---- KT ----
            I("KT", "Chuẩn hóa", "CHUAN", "CHUAN"),
            I("KT", "Bảng làm việc", "BLV", "BLV"),
            I("KT", "Trợ lý AI", "TROLYAI", "TROLYAI"),
            I("KT", "Danh sách lệnh", "LENH", "LENH"),
            I("KT", "Bản quyền", "BQ", "BQ"),
            I("KT", "Cập nhật nét", "CNNET", "CNNET", true),
            I("KT", "Gán layer", "GLAY", "GLAY", true),
            I("KT", "Đưa về ByLayer", "BYL", "BYL", true),
            I("KT", "Cầu nối AI (Claude Desktop)", "AINOI", "AINOI", true),
            I("KT", "Nhãn agent AI (trình diễn)", "AINHAN", "AINHAN", true),

            // ---- Thiết kế ----
            I("Thiết kế", "Mặt bằng tự động", "MBTD", "MBTD"),
            I("Thiết kế", "Mặt cắt thủ công", "MBTDMC", "MBTDMC"),
            I("Thiết kế", "Nạp lại từ file .mbtd", "MBTDNAP", "MBTDNAP"),
            I("Thiết kế", "Chọn khung lô đất", "MBTDLO", "MBTDLO", true),
            I("Thiết kế", "Vẽ phương án", "MBTDVE", "MBTDVE", true),

            // ---- Trục - Cột ----
            I("Trục - Cột", "Lưới trục", "LUOIKT", "LUOIKT"),
            I("Trục - Cột", "Trục đơn", "TRUC", "TRUC"),
            I("Trục - Cột", "Đầu trục", "DTRUC", "DTRUC"),
            I("Trục - Cột", "DIM trục", "DIMT", "DIMT"),
            I("Trục - Cột", "Vẽ cột", "COT", "COT"),

            // ---- Tường ----
            I("Tường", "Vẽ tường", "TUONG", "TUONG"),
            I("Tường", "Tường theo trục", "TUONGT", "TUONGT", true),
            I("Tường", "Nối tường", "NTUONG", "NTUONG", true),
            I("Tường", "Tường trừ cột", "TTCOT", "TTCOT", true),
            I("Tường", "Hatch tường", "HTG", "HTG", true),
            I("Tường", "Cập nhật hatch", "CNHT", "CNHT", true),
            I("Tường", "Sửa mặt bằng chép", "SCHEP", "SCHEP", true),
            I("Tường", "Co kéo tường", "KEOTUONG", "KEOTUONG", true),
            I("Tường", "Xóa tường", "XTUONG", "XTUONG", true),

            // ---- Cửa ----
            I("Cửa", "Vẽ cửa đi", "CDI", "CDI"),
            I("Cửa", "Vẽ cửa sổ", "CSO", "CSO"),
            I("Cửa", "Dời / chép cửa", "DCUA", "DCUA"),
            I("Cửa", "Gắn cửa vào tường", "GCUA", "GCUA"),
            I("Cửa", "Cập nhật ô cửa", "CNCUA", "CNCUA"),
            I("Cửa", "Nhãn cửa: ẩn / hiện", "NCUA", "NCUA", true),
            I("Cửa", "Mã cửa", "MCUA", "MCUA", true),

            // ---- Phòng - Sàn - Trần ----
            I("Phòng - Sàn - Trần", "Nhãn phòng", "PHONG", "PHONG"),
            I("Phòng - Sàn - Trần", "Cập nhật phòng", "CNPH", "CNPH"),
            I("Phòng - Sàn - Trần", "Lát sàn", "LSAN", "LSAN"),
            I("Phòng - Sàn - Trần", "Mặt bằng trần", "TRAN", "TRAN"),
            I("Phòng - Sàn - Trần", "Rải đèn", "DEN", "DEN"),
            I("Phòng - Sàn - Trần", "Len / ốp tường", "OPLEN", "OPLEN"),

            // ---- Mái - Mặt đứng ----
            I("Mái - Mặt đứng", "Vẽ mái dốc", "MAI", "MAI"),
            I("Mái - Mặt đứng", "Mặt đứng / mặt tiền", "MDMB", "MDMB"),

            // ---- Nội thất ----
            I("Nội thất", "Bố trí\nphòng ngủ", "BTPN", "BTPN"),
            I("Nội thất", "Bố trí\nvệ sinh", "BTWC", "BTWC"),
            I("Nội thất", "Bố trí bếp", "BTBEP", "BTBEP"),
            I("Nội thất", "Bố trí phòng khách", "BTKHACH", "BTKHACH"),
            I("Nội thất", "Bố trí phòng ăn", "BTAN", "BTAN"),
            I("Nội thất", "Thư viện block động", "CUATV", "CUATV"),
            I("Nội thất", "Chép block động", "DONG", "DONG"),
            I("Nội thất", "Cập nhật block thư viện", "CNTV", "CNTV", true),
            I("Nội thất", "Danh mục nội thất", "DMNT", "DMNT", true),
            I("Nội thất", "Nền TB không in", "INTB", "INTB", true),

            // ---- Tiện ích ----
            I("Tiện ích", "Cầu thang", "THANG", "THANG"),
            I("Tiện ích", "Mặt đứng sơ đồ", "MDUNG", "MDUNG"),
            I("Tiện ích", "Mặt cắt", "MCAT", "MCAT"),
            I("Tiện ích", "Sửa chi tiết đã vẽ", "SCT", "SCT"),
            I("Tiện ích", "Cập nhật MC / MĐ / CT", "CNMC", "CNMC"),
            I("Tiện ích", "Tự cập nhật: bật / tắt", "TDMC", "TDMC", true),
            I("Tiện ích", "Đánh số nhanh", "DSO", "DSO"),
            I("Tiện ích", "Tổng chiều dài", "TCD", "TCD"),
            I("Tiện ích", "Tổng diện tích", "TDT", "TDT"),

            // ---- Chi tiết ----
            I("Chi tiết", "Trích chi tiết", "TCT", "TCT"),
            I("Chi tiết", "DIM chi tiết", "DIMCT", "DIMCT"),
            I("Chi tiết", "Cập nhật chi tiết", "CNCT", "CNCT"),
            I("Chi tiết", "Chi tiết WC", "CTWC", "CTWC", true),
            I("Chi tiết", "Chi tiết bể phốt", "CTBP", "CTBP", true),
            I("Chi tiết", "Chi tiết bể nước", "CTBN", "CTBN", true),
            I("Chi tiết", "Chi tiết thép bể", "CTBE", "CTBE", true),

            // ---- DIM - Ghi chú ----
            I("DIM - Ghi chú", "DIM mặt bằng", "DIMMB", "DIMMB"),
            I("DIM - Ghi chú", "Sửa DIM", "SDIM", "SDIM"),
            I("DIM - Ghi chú", "Ký hiệu", "KH", "KH"),
            I("DIM - Ghi chú", "Ghi chú", "GCH", "GCH"),
            I("DIM - Ghi chú", "Sửa TEXT", "STXT", "STXT"),

            // ---- Khối lượng ----
            I("Khối lượng", "Khối lượng\n→ Excel", "KLKT", "KLKT"),
            I("Khối lượng", "Cập nhật Excel đã có", "KLKTCN", "KLKTCN"),
            I("Khối lượng", "Trát - sơn phòng", "TSON", "TSON"),
            I("Khối lượng", "Trát - sơn ngoài", "TNGOAI", "TNGOAI"),
            I("Khối lượng", "Gán cao / dày", "GCAO", "GCAO"),
            I("Khối lượng", "Soát dữ liệu", "SKL", "SKL"),
            I("Khối lượng", "Liên kết bản vẽ", "LKBV", "LKBV", true),
            I("Khối lượng", "Tìm ID", "TIMID", "TIMID", true),
            I("Khối lượng", "Bảng tổng hợp trong bản vẽ", "THKL", "THKL", true),

            // ---- Bảng thống kê ----
            I("Bảng thống kê", "Bảng diện tích", "BDT", "BDT"),
            I("Bảng thống kê", "Bảng hoàn thiện", "BHT", "BHT"),
            I("Bảng thống kê", "Bảng lát sàn", "BSAN", "BSAN"),
            I("Bảng thống kê", "Bảng cửa", "BCUA", "BCUA"),
            I("Bảng thống kê", "Đếm thiết bị", "DEMTB", "DEMTB"),
            I("Bảng thống kê", "Bảng cửa (kiểu cũ)", "TKCUA", "TKCUA", true),

            // ---- Hồ sơ ----
            I("Hồ sơ", "Dàn trang hồ sơ", "DTRKT", "DTRKT"),
            I("Hồ sơ", "In bộ (Layout / Model)", "INBO", "INBO"),
            I("Hồ sơ", "Khung tên", "KTEN", "KTEN"),
            I("Hồ sơ", "Tờ chú thích ký hiệu", "CHUTHICH", "CHUTHICH"),
            I("Hồ sơ", "Kiểm tra", "KTRA", "KTRA"),
            I("Hồ sơ", "Xuất PDF", "XPDF", "XPDF"),
        };

        // Panel chỉ hiện một nút lớn mở bảng làm việc; các lệnh của panel vào phần bung
        internal static readonly System.Collections.Generic.Dictionary<string, string[]> HubPanels =
    new System.Collections.Generic.Dictionary<string, string[]>
        {
            // panel: [mã Id, nhãn nút, glyph]
            { "Tiện ích", new[] { "TI", "Tiện\ních", "TI" } },
            { "Chi tiết", new[] { "CT", "Chi\ntiết", "CT" } },
            { "Khối lượng", new[] { "KL", "Khối\nlượng", "KL" } },
            { "Bảng thống kê", new[] { "BTK", "Bảng\nthống kê", "BT" } },
            { "Hồ sơ", new[] { "HS", "Hồ sơ\nxuất PDF", "HS" } },
        };
        /// <summary>
        /// An item goes to the slide-out part in three cases: it is flagged More, its panel is a
        /// hub panel, or its panel has a Primary command and this item is not that command. In
        /// Tường, TUONG matches Primary and stays visible, while TUONGT is hidden. In Tiện ích
        /// every item is hidden because the panel is a hub, THANG included.
        /// </summary>
        static bool Hidden(Item it)
        {
            return it.More || HubPanels.ContainsKey(it.Panel) ||
                (Primary.TryGetValue(it.Panel, out var p) && p != it.Cmd);
        }

        /// <summary>
        /// Tooltip text keyed by command. Btn puts the matching entry and a newline in front of the
        /// "Lệnh: CMD" line. Commands without an entry get only that line.
        /// </summary>
        internal static readonly Dictionary<string, string> Tips = new Dictionary<string, string>
        {
            { "LUOIKT", "Lưới trục chung kiến trúc + kết cấu (bóng số kiểu KT, quản lý nhịp kiểu KC)." },
            { "TRUC", "Trục đơn: bấm 2 điểm, có bóng số." },
            { "CTBP", "Chi tiết bể phốt 2–3 ngăn: dung tích tự tính theo số người, mặt bằng + "
                + "mặt cắt A-A, B-B, ống chữ T, ngăn lọc, ghi chú vật liệu." },
            { "CTBN", "Chi tiết bể nước ngầm 1 ngăn: dung tích theo số người, ống cấp + van phao, "
                + "ống hút, tràn, hố thu dưới nắp thăm (không ống xả cặn), bậc thang, mặt bằng + 2 mặt cắt." },
            { "CTHG", "Chi tiết hạ tầng thoát nước (tab Hạ Tầng): hộp chọn loại — "
                + "hố ga thăm nước thải, hố ga thu nước mưa theo cống BTCT D, đế cống tròn BTCT, "
                + "mặt cắt hố đào cống / hố ga, rãnh có tấm đan; thành BTCT hoặc gạch xây, "
                + "gờ BT chân thành, thép đáy 1 / 2 lớp. Bấm số đo trên hình xem trước để sửa." },
            { "HGTHAM", "Hố ga thăm nước thải: mặt bằng, mặt cắt 1-1 / 2-2 / 3-3 "
                + "(ống vào có cút 90° + ống đứng, ống ra), thành BTCT hoặc gạch xây, "
                + "gờ chân thành, thép đáy, khối lượng 1 hố." },
            { "HGMUA", "Hố ga thu nước mưa theo cống BTCT D: song chắn rác qua bó vỉa, "
                + "tấm đan khung V50, cống vào / ra xuyên thành, cao độ FL A / FL B, "
                + "thành BTCT hoặc gạch xây, thép đáy, khối lượng." },
            { "RANHDAN", "Rãnh / cống hộp có tấm đan: mặt cắt ngang (thành gạch xây hoặc BTCT, "
                + "gờ chân thành, đáy BTCT + thép, lót, tấm đan trên bậc đỡ) + mặt bằng đoạn rãnh, "
                + "khối lượng / 1 m và cả tuyến." },
            { "DECONG", "Đế cống tròn BTCT: mặt cắt I-I, II-II, III-III, bảng thống kê cốt thép, "
                + "khối lượng bê tông / 1 đế, sơ đồ lắp ghép theo đốt cống." },
            { "HDCONG", "Mặt cắt hố đào cống: lót, đế cống, cát đệm, đất đắp, mái dốc 1:m, "
                + "khối lượng đào / cát / lót / đế trên 1 m dài." },
            { "HDHG", "Mặt cắt hố đào hố ga: hố ga + lót, khoảng thao tác, mái dốc, "
                + "mặt bằng miệng / đáy hố đào, khối lượng đào (chóp cụt)." },
            { "CTBE", "Chi tiết thép bể ngầm BTCT (cấu kiện kết cấu): mặt cắt 1-1, 2-2, 3-3, "
                + "mặt bằng thép đáy, thép nắp, bảng thống kê thép. Sửa thép: QLBE. Hoặc tích "
                + "\"Vẽ kèm chi tiết thép bể\" trong CTBP / CTBN." },
            { "GCAOT", "Gán chiều cao / tầng / vật liệu theo bảng Tường (mục 3) cho các tường đã vẽ — "
                + "không hỏi; tường vẽ bằng TUONG / TUONGT đã tự gắn khi vẽ." },
            { "KLKT", "Khối lượng kiến trúc → Excel (sheet Tổng hợp + KL chi tiết, mẫu như KLM / KLD). "
                + "Tự làm: liên kết tên bản vẽ \"MẶT BẰNG …\" theo công việc (như LKBV), gắn ID cấu kiện (như GANID), "
                + "hỏi cao cửa chưa có thông số, cuối cùng báo dữ liệu còn thiếu (như SKL)." },
            { "SKL", "Soát dữ liệu khối lượng trước khi xuất: tường chưa có cao / tầng, "
                + "phòng chưa gán trát - sơn, tầng chưa có biên mặt ngoài, cửa thiếu thông số… "
                + "(KLKT cũng báo phần còn thiếu sau khi xuất)." },
            { "THKL", "Bảng tổng hợp khối lượng đặt TRONG bản vẽ (bảng đã có: cập nhật lại theo mặt bằng). "
                + "File Excel: KLKT." },
            { "LKBV", "Gắn tên bản vẽ \"MẶT BẰNG …\" với vùng mặt bằng "
                + "(khung *KHUNG*, không có khung thì mặt bằng tường gần tên — KLKT tự gắn). "
                + "Chữ trong tên chọn công việc tính khối lượng (XÂY, TRÁT NGOÀI, TRÁT TRONG, "
                + "LÁT, ỐP, TRẦN, CỬA); tên chung chung bị bỏ qua." },
            { "GANID", "ID cố định cho mọi cấu kiện (T1-CD001, T1-M1-01…): cùng cấu kiện "
                + "ở các bản vẽ cùng tầng mang cùng ID. Nhãn trên layer VNM-ID (không in)." },
            { "TIMID", "Gõ mã ID → phóng tới cấu kiện (lần lượt qua các bản vẽ có nó)." },
            { "BTPN", "Bấm vào giữa phòng ngủ: tự bố trí giường + tab, tủ áo, bàn học từ thư viện; "
                + "bảng Nội thất: Tiếp / Đặt, tùy chọn, tích giữ MẪU / VỊ TRÍ từng món (Tiếp chỉ đổi món chưa tích), khung xem trước bên cạnh. "
                + "Bấm liên tục nhiều phòng." },
            { "BTWC", "Bấm vào giữa phòng vệ sinh: khu tắm (đứng / bồn tắm), bồn cầu, lavabo; xem trước, Tiếp / Chọn." },
            { "DMNT", "Danh mục block nội thất dùng cho bố trí (NoiThat.txt): loại, file thư viện, block, mặt tựa tường." },
            { "INTB", "Chọn block thiết bị / nội thất: nền đặc (hatch SOLID che nét) "
                + "chuyển sang layer KT-NEN-THIETBI không in — trên màn hình vẫn che, bản in không còn khối đen." },
            { "COT", "Vẽ cột; trong hộp có nút Đặt tại giao trục…" },
            { "TUONG", "Vẽ tường; trong hộp có: dựng theo trục, nối tường, trừ cột, hatch, cập nhật hatch, "
                + "sửa MB chép, xóa tường chọn." },
            { "DTRKT", "Tự tìm mặt bằng các tầng (MBTD / vùng tầng), mặt cắt, mặt đứng, chi tiết, bảng thống kê trong Model "
                + "→ xếp kín lên khổ A4 (đứng / ngang) / A3 / A2 / A1 với khung tên, trang danh mục KT-00; "
                + "dàn trên Layout hoặc ngay trên Model. In cả bộ: INBO." },
            { "INBO", "In cả bộ ra một file PDF nhiều trang (hoặc máy in): toàn bộ Layout hoặc "
                + "các tờ đã dàn trên Model; chọn trang, khổ giấy, bảng nét." },
            { "CHUTHICH", "Tờ CHÚ THÍCH KÝ HIỆU kiến trúc: bảng nét theo lớp KT, ký hiệu vật liệu, "
                + "ký hiệu trục / cao độ / phòng / cửa / cắt / chỉ dẫn / mã sàn, quy cách ghi "
                + "kích thước. DTRKT xếp tờ này ngay sau GHI CHÚ CHUNG, đầu bộ hồ sơ." },
            { "KEOTUONG", "Co kéo tường như STRETCH: quét KHUNG CẮT qua phần tường cần kéo, bấm "
                + "điểm gốc + điểm đến — đầu tường dài / ngắn ra, dời cả đoạn, đổi bề dày (khung "
                + "trùm một mặt tường). Dùng được cho tường đã nối / gắn cửa (REGION): cửa, cột, DIM, biên phòng trong khung "
                + "kéo theo; tường, hatch, vữa, ô cửa dựng lại, giữ thông tin khối lượng." },
            { "XTUONG", "Bấm vào giữa bức tường: xóa đoạn tường đó (giữa hai chỗ giao) khỏi tường KT "
                + "đã nối / gắn cửa, kèm cửa nằm trong đoạn; dựng lại hatch, vữa. U để hoàn tác." },
            { "CDI", "Mở bảng Cửa, Loại = cửa đi (block động của thư viện Dalmerix: nhôm kính mở quay / lùa, cửa gỗ): "
                + "chọn mẫu, Rộng / Cao / Dày tường, vị trí rồi bấm \"Đặt vào tường\" (DATCUA) và bấm mép tường." },
            { "CSO", "Mở bảng Cửa, Loại = cửa sổ (block động của thư viện Dalmerix: nhôm kính mở quay / lùa): "
                + "chọn mẫu, Rộng / Cao / cao bậu, Dày tường rồi bấm \"Đặt vào tường\" (DATCUA) và bấm mép tường." },
            { "DIMCT", "DIM hình chi tiết (TCT): chọn HÌNH chi tiết → tự DIM tường / cột / ô cửa "
                + "(phía có cửa), số ghi = kích thước thật; chọn DIM đã vẽ trên chi tiết → sửa số đo." },
            { "KLKTCN", "Tính lại khối lượng kiến trúc như KLKT rồi GHI ĐÈ vào file Excel đã xuất lần trước "
                + "của bản vẽ (không hỏi file, không ghi nối xuống dưới). Chưa xuất lần nào thì hỏi file." },
            { "PHONG", "Nhãn phòng; trong hộp có: cập nhật phòng, lát sàn, mặt bằng trần, rải đèn, len / ốp tường." },
            { "THANG", "Cầu thang theo thông số trên bảng Tiện ích (mục Cầu thang, có xem trước) — không mở hộp thoại, "
                + "chỉ chọn điểm đặt + hướng; SCT sửa thang đã vẽ." },
            { "MCAT", "Mặt cắt công trình cắt theo mặt bằng: tường, cột, dầm, lanh tô, sàn (bê tông SOLID), cửa theo loại, "
                + "nội thất, cầu thang, trần thạch cao, tam cấp, đất nền. Sửa mặt bằng thì tự vẽ lại." },
            { "SCT", "Bấm vào cầu thang / bể / mặt cắt / chi tiết WC đã vẽ: mở lại hộp thoại với thông số lúc vẽ, "
                + "sửa xong vẽ lại đúng chỗ (phần vẽ thêm bằng tay giữ nguyên)." },
            { "CNMC", "Vẽ lại mặt cắt, mặt đứng, chi tiết WC, hình trích theo mặt bằng "
                + "hiện tại (Chon = hình chọn / Tatca). Bình thường tự làm sau mỗi lần sửa mặt bằng." },
            { "TDMC", "Bật / tắt tự cập nhật: sửa mặt bằng (tường, cửa, thiết bị, cấu kiện kết cấu) → "
                + "mặt cắt, mặt đứng, chi tiết, bảng thép vẽ lại theo. Tắt khi sửa nhiều, xong gõ CNMC." },
            { "TCD", "Cộng chiều dài các đường chọn (m); ghi kết quả lên bản vẽ nếu muốn." },
            { "TDT", "Cộng diện tích các vùng kín chọn (m²); ghi kết quả lên bản vẽ nếu muốn." },
            { "DSO", "Bấm điểm đặt số tăng dần (tiền tố, bước, khung tròn) hoặc đánh lại số các chữ chọn." },
            { "DIMMB", "DIM mặt bằng; trong hộp có: sửa DIM, ký hiệu, ghi chú, sửa TEXT." },
            { "BLV", "Bảng làm việc Dalmerix gắn cạnh màn hình: thông số tường + xem trước + nút lệnh "
                + "mọi nhóm; sửa ô là lưu, bấm nút là chạy (vẽ tường / nối tường / hatch không còn hộp thoại cũ)." },
            { "MENUDT", "Bật thanh menu (MENUBAR) và đặt lại hai menu \"Dalmerix Kết cấu\", \"Dalmerix Kiến trúc\" "
                + "(tự có mỗi lần mở AutoCAD)." },
            { "CNTV", "Cập nhật block thư viện trong bản vẽ theo thư viện mới (nạp đè, giữ thông số / hình "
                + "chiếu từng block); xong gõ CNMC vẽ lại mặt cắt." },
            { "MBTD", "Mặt bằng tự động cho nhà ở Việt Nam: bảng thông số (lô đất, số tầng, tum, thang bộ / thang "
                + "máy, giếng trời) + công năng TỪNG TẦNG (khách, bếp, số phòng ngủ, WC, thờ, ban công, gara, "
                + "sân, non bộ…) → các phương án xem trước (thang, giếng trời, WC thẳng trục mọi tầng; cửa sổ ra "
                + "mặt tiền / giếng trời; kích thước theo TCVN) → vẽ bằng tường KT, cửa thư viện, thang, nhãn phòng, "
                + "nội thất." },
            { "MBTDLO", "Chọn khung lô đất (polyline kín, hoặc Enter rồi bấm 2 góc) và bấm gần cạnh MẶT TIỀN "
                + "(giáp đường); lô méo dùng hình chữ nhật lớn nhất nằm trong lô." },
            { "MBTDMC", "Mặt cắt thủ công trên bản vẽ Mặt bằng tự động: bấm 2 điểm đường cắt (ngang / dọc) "
                + "trên mặt bằng một tầng bất kỳ, một điểm về phía nhìn, tên (mặc định chữ cái kế tiếp), điểm "
                + "đặt → mặt cắt qua mọi tầng theo thông số MBTD (bê tông SOLID, lớp hoàn thiện sàn, tam cấp, "
                + "hố pit), ký hiệu cắt trên mọi tầng, tự vẽ lại khi sửa mặt bằng." },
            { "MBTDNAP", "Vẽ lại mặt bằng theo file bố trí .mbtd đã liên kết (MBTDVE từ khung kéo thả "
                + "lưu + liên kết file; sửa ở Dalmerix 3D / app / khung kéo thả rồi lưu file — AutoCAD "
                + "nhắc khi file đổi): báo nét Dalmerix đã bị sửa tay, sao lưu bản vẽ, xóa phần Dalmerix vẽ "
                + "lần trước (kể cả mặt cắt / mặt đứng / thang của lần đó) rồi vẽ lại tại chỗ; ghi chú, "
                + "DIM, chi tiết vẽ thêm giữ nguyên." },
            { "MAI", "Mái dốc theo đường bao MẶT NGOÀI tường (polyline kín): mái Nhật (dốc 22°, đua 900, "
                + "ngói phẳng), mái Thái (dốc 35°, ngói sóng), Mansard (tân cổ điển); 4 mái hông hoặc 2 mái đầu hồi, nhà chữ nhật / L / T / U / chữ thập (tự tạo khe mái), "
                + "cao độ chân mái, đua mái, kết cấu BTCT dán ngói / kèo thép → MẶT BẰNG MÁI: diềm, nóc, "
                + "sống, khe, ngói, mũi tên dốc i %, cốt nóc, ghi chú. Chọn mái đã vẽ để sửa / vẽ lại." },
            { "MDMB", "Mặt đứng / mặt tiền vẽ theo mặt bằng (mọi mặt bằng: MBTD hoặc tự vẽ): bấm đường nhìn "
                + "NGOÀI nhà song song mặt nhà, một điểm về phía nhà, tên, phong cách Hiện đại / Tân cổ điển "
                + "(phào, viền cửa, mũ cửa, cột ốp, lan can con tiện — block thư viện), điểm đặt → "
                + "từng tầng (TANG) mặt tường thấy đầu tiên, cửa theo hình mặt đứng block, lan can, mái dốc / "
                + "tường chắn mái, cao độ, DIM cao tầng, trục. Sửa mặt bằng thì tự vẽ lại." },
            { "TROLYAI", "Trợ lý AI: khung chat cạnh màn hình — hỏi / ra lệnh bằng tiếng Việt, Claude "
                + "đọc bản vẽ, vẽ / sửa bằng LISP (mỗi lần một bước Undo), chụp khung nhìn để tự kiểm tra; "
                + "điều khiển cả SketchUp nếu đang mở cầu nối. Chạy bằng gói Claude (Claude Code đã đăng "
                + "nhập) hoặc khóa API (⚙)." },
            { "AINOI", "Bật / tắt cầu nối AutoCAD ↔ Claude (MCP) không mở khung chat — để chat từ Claude Desktop "
                + "/ Claude Code (máy chủ MCP dalmerix-ai.exe)." },
            { "AINHAN", "Nhãn agent khi AI vẽ (trình diễn / quay video): nhiều agent Claude cùng vẽ qua "
                + "cầu nối AINOI → mỗi lệnh hiện nhãn màu mang tên agent tại chỗ vừa vẽ, các lệnh giãn cách "
                + "0–500 ms. Nhãn tạm: không lưu, không in, không vào Undo. Mặc định tắt." },
            { "MBTDVE", "Vẽ phương án đang chọn trên bảng Thiết kế: mọi tầng cạnh nhau (tầng 1 trên khung lô), "
                + "tường KT nối + hatch, cửa / cửa sổ thư viện cắt tường, thang chữ U, biên + nhãn phòng, nội "
                + "thất tự động. U để hoàn tác." }
        };

        // Glyph minh họa từng lệnh trên icon
        static readonly Dictionary<string, string> Glyph = new Dictionary<string, string>
        {
            {"DALMERIX","D" },
            {"CHUAN","L" },
            {"LENH","?" },
            {"BLV","▤" },
            {"TROLYAI","AI" },
            {"AINOI","⇄" },
            {"AINHAN","◉" },
            {"CNNET","↻" },

            {"LUOIKT","#" },
            {"TRUC","T1" },
            {"DTRUC","A" },
            {"DIMT","↔" },
            {"COT","C" },

            {"DONG","BD" },

            {"DSO","12" },
            {"TCD","ΣL" },
            {"TDT","ΣS" },
            {"GLAY","GL" },
            {"BYL","BL" },

            {"TUONG","T" },
            {"TUONGT","T#" },
            {"NTUONG","T+" },
            {"XTUONG","T−" },
            {"KEOTUONG","T↔" },
            {"CNHT","↻" },

            {"CUA","D" },
            {"CDI","CĐ" },
            {"CSO","CS" },
            {"CUATV","TV" },
            {"DCUA","→" },
            {"GCUA","GC" },
            {"CNCUA","↻" },
            {"ANCUA","–" },
            {"HCUA","+" },

            {"PHONG","P" },
            {"CNPH","↻" },
            {"LSAN","S" },
            {"TRAN","TR" },
            {"DEN","ĐN" },
            {"OPLEN","OP" },

            {"THANG","≡" },
            {"MDUNG","MĐ" },
            {"MCAT","MC" },
            {"SCT","S✎" },
            {"CNMC","↻" },
            {"TDMC","A↻" },
            {"TCT","CT" },
            {"DIMCT","↔" },
            {"CNCT","↻" },
            {"CTBP","BP" },
            {"CTBN","BN" },
            {"CTBE","ØB" },
            {"DIMMB","↔" },
            {"SDIM","SD" },
            {"KH","KH" },
            {"GCH","A" },
            {"STXT","Ab" },
            {"KLKT","XL" },
            {"KLKTCN","X↻" },
            {"LKBV","BV" },

            {"BTPN","PN" },
            {"BTWC","WC" },
            {"BTBEP","BE" },
            {"BTKHACH","PK" },
            {"BTAN","PA" },
            {"DMNT","DM" },
            {"GANID","ID" },
            {"TIMID","Tm" },
            {"IDNHAN","ID" },
            {"DSID","DS" },
            {"GCAO","H" },
            {"TSON","TS" },
            {"TNGOAI","TN" },
            {"SKL","?" },
            {"THKL","Σ" },
            {"DGKL","DG" },
            {"BDT","m²" },
            {"BHT","HT" },
            {"BSAN","S" },
            {"BCUA","D" },
            {"DEMTB","SL" },

            {"DTRKT","A3" },
            {"INBO","PDF" },
            {"KTEN","K" },
            {"CHUTHICH","CK" },
            {"KTRA","✓" },
            {"XPDF","P" },

            {"MBTD","MB" },
            {"MBTDLO","□" },
            {"MBTDVE","✎" },
            {"MBTDMC","✂" },
            {"MBTDNAP","⟳" },
            {"MAI","⌂" },
            {"MDMB","▥" },
        };

        // Màu icon theo panel
        // uint ARGB
        static readonly Dictionary<string, uint> PanelColor = new Dictionary<string, uint>
        {
            {"KT",0xFF5A6773 },
            {"Thiết kế",0xFF00897B },
            {"Trục - Cột",0xFF8A3A86 },
            {"Tường",0xFF8F5D0F },
            {"Cửa",0xFF2C5D88 },
            {"Phòng - Sàn - Trần",0xFF2E7D8C },
            {"Tiện ích",0xFF1F5FA0 },
            {"Chi tiết",0xFFC62828 },
            {"DIM - Ghi chú",0xFF6A4C93 },
            {"Khối lượng",0xFF1D7650 },
            {"Bảng thống kê",0xFF4A7430 },
            {"Hồ sơ",0xFF5A6773 },
            {"Mái - Mặt đứng",0xFFB5532E },
        };
        // Lệnh hiện nút lớn, kèm nhãn hai dòng
        static readonly Dictionary<string, string> Big = new Dictionary<string, string>
        {
            {"CHUAN","Chuẩn hóa\nlayer" },
            {"MBTD","Mặt bằng\ntự động" },
            {"LUOIKT","Lưới\ntrục" },
            {"COT","Vẽ\ncột" },
            {"TUONG","Vẽ\ntường" },
            {"CDI","Vẽ\ncửa đi" },
            {"CSO","Vẽ\ncửa sổ" },
            {"PHONG","Phòng\nsàn - trần" },
            {"THANG","Thang\nmặt đứng" },
            {"DIMMB","DIM\nghi chú" },
            {"MAI","Mái\ndốc" },
            {"MDMB","Mặt đứng\nmặt tiền" },
        };
        // Panel chỉ hiện lệnh chính, các lệnh còn lại vào phần bung
        static readonly Dictionary<string, string> Primary = new Dictionary<string, string>
        {
            { "Tường", "TUONG" },
            { "Phòng - Sàn - Trần", "PHONG" },
            { "DIM - Ghi chú", "DIMMB" },
        };

        /// <summary>
        /// Creates one button for an item. The button is large, vertical and labelled with the
        /// two-line text from Big only when the item is not hidden and its command is in Big.
        /// Otherwise it is standard, horizontal and uses Text. So THANG, which is in Big but sits
        /// in the hub panel Tiện ích, appears as a standard button in the slide-out part.
        /// </summary>
        static RibbonButton Btn(Item it)
        {
            // Checking Hidden here stops Big commands from producing large buttons inside the
            // slide-out rows that AddStacks builds.
            bool big = !Hidden(it) && Big.ContainsKey(it.Cmd);
            string g;
            // Same glyph rule as GlyphOf: the table entry first, otherwise up to two leading
            // characters of Short.
            if (!Glyph.TryGetValue(it.Cmd, out g))
            {
                g = it.Short.Substring(0, Math.Min(2, it.Short.Length));
            }
            // An unknown panel name falls back to the same grey that ColorOf returns.
            uint col; if (!PanelColor.TryGetValue(it.Panel, out col)) col = 0xFF5A6773;
            // The Id joins the command with the low 16 bits of the panel name's hash, a value from
            // 0 to 65535, so it depends on the panel as well as the command. CommandParameter
            // carries the bare command string that the new RibCmd handler receives on a click. As
            // a Description example, BQ has no tip, so its text is just "Lệnh: BQ".
            var b = new RibbonButton
            {
                Text = big ? Big[it.Cmd] : it.Text,
                ShowText = true,
                Size = big ? RibbonItemSize.Large : RibbonItemSize.Standard,
                Orientation = big ? System.Windows.Controls.Orientation.Vertical : System.Windows.Controls.Orientation.Horizontal,
                CommandParameter = it.Cmd,
                CommandHandler = new RibCmd(),
                Id = "VNM_KT_" + it.Cmd + "_" + (it.Panel.GetHashCode() & 0xFFFF),
                Description = (Tips.ContainsKey(it.Cmd) ? Tips[it.Cmd] + "\n" : "") + "Lệnh: " + it.Cmd
            };
            // Icon creation is guarded for each button separately. If RibbonUi.Icon fails, the
            // button is left text-only, the error is logged and the tab build continues.
            try
            {
                // The 16-pixel image is made for every button. The 32-pixel image is made only for
                // large buttons, the only ones shown at Large size.
                b.Image = RibbonUi.Icon(g, col, 16);
                if(big)
                {
                    b.LargeImage = RibbonUi.Icon(g, col, 32);
                }
                b.ShowImage = true;
                // This line runs only after all the needed images were created, so IconCount
                // counts buttons that have icons, not all buttons.
                IconCount++;
            }
            catch(Exception er)
            {
                b.ShowImage = false;
                // The log line names the command, so the failing entry can be found in the table.
                RibbonUi.Log("KT icon " + it.Cmd + ": " + er.Message);
            }
            return b;
        }

        /// <summary>
        /// Builds the whole Kiến Trúc tab in one pass and returns it. It reads only static tables
        /// and creates new objects each time, so a second call gives a separate tab with the same
        /// fixed Ids.
        /// </summary>
        public static RibbonTab Tab()
        {
            var tab = new RibbonTab { Title = "Kiến Trúc", Id = "VNM_TAB_KT" };
            // GroupBy keeps first-appearance order, so KT becomes the first panel and Hồ sơ the
            // last.
            foreach(var grp in List.GroupBy(i => i.Panel))
            {
                // The KT group is titled Chung. That title, not the group key, is used for the
                // palette keyword lookup and the texts below. Colors and the hub lookup still use
                // the key.
                string title = grp.Key == "KT" ? "Chung" : grp.Key;
                // Upper-casing with the vi-VN culture handles the Vietnamese accented letters, so
                // Tường becomes TƯỜNG.
                var src = new RibbonPanelSource
                {
                    Title = title.ToUpper(System.Globalization.CultureInfo.GetCultureInfo("vi-VN"))
                };
                // If DtPalette.Kw has a keyword for the title, the panel gets a dialog launcher
                // that sends BLV followed by that keyword. Groups without a keyword get no
                // launcher.
                if(DtPalette.Kw.TryGetValue(title,out string kwL))
                {
                    // The launcher text and Description end with the exact command line it runs,
                    // in the same "Lệnh:" style as the command buttons.
                    src.DialogLauncher = new RibbonButton
                    {
                        CommandParameter = "BLV " + kwL,
                        CommandHandler = new RibCmd(),
                        Id = "VNM_KT_BLV_" + kwL,
                        Text = "Bảng " + title,
                        Description = "Mở bảng làm việc nhóm " + title + " (thông số + nút lệnh, gắn cạnh màn hình).\nLệnh: BLV " + kwL
                    };
                }
                // A hub panel gets one large button first. Hidden sends every item of a hub panel
                // to the slide-out part, so this button is the only thing shown before the break.
                if(HubPanels.TryGetValue(grp.Key,out string[] hub))
                {
                    // Its parameter reads DtPalette.Kw[title] with the indexer, not TryGetValue,
                    // so every hub title is expected to have a keyword there. The tooltip lists
                    // every item of the group, visible or not, with line breaks in labels replaced
                    // by spaces; for example, "Khối lượng\n→ Excel" becomes "Khối lượng → Excel".
                    var hb = new RibbonButton
                    {
                        Text = hub[1],
                        ShowText = true,
                        Size = RibbonItemSize.Large,
                        Orientation = System.Windows.Controls.Orientation.Vertical,
                        CommandParameter = "BLV " + DtPalette.Kw[title],
                        CommandHandler = new RibCmd(),
                        Id = "VNM_KT_HUB_" + hub[0],
                        Description = "Mở bảng làm việc nhóm " + title + ": "
                            + string.Join(", ", grp.Select(i => i.Text.Replace("\n"," ")))
                            + ".\nLệnh: BLV " + DtPalette.Kw[title]
                    };
                    // Hub icons use the glyph from HubPanels and the panel color. Any failure is
                    // silently caught, the button stays text-only and IconCount is left unchanged.
                    try
                    {
                        hb.Image = RibbonUi.Icon(hub[2], ColorOf(grp.Key), 16);
                        hb.LargeImage = RibbonUi.Icon(hub[2], ColorOf(grp.Key), 32);
                        hb.ShowImage = true;
                    }
                    catch { }
                    src.Items.Add(hb);
                }
                // Consecutive small buttons are collected in this buffer so AddStacks can pack
                // them three to a column. A Big command empties the buffer first, which keeps the
                // table order around the large button.
                var stack = new List<Item>();
                foreach(var it in grp.Where(i => !Hidden(i)))
                {
                    if(Big.ContainsKey(it.Cmd))
                    {
                        AddStacks(src,stack);
                        // Clearing after each flush stops the same items from being added again at
                        // the next flush.
                        stack.Clear();
                        src.Items.Add(Btn(it));
                    }
                    else
                    {
                        stack.Add(it);
                    }
                }
                // In KT, CHUAN becomes a large button, then BLV, TROLYAI, LENH and BQ are flushed
                // here as a column of three and a column of one.
                AddStacks(src,stack);     // gom nhỏ còn sót trước khi vào nhóm ẩn
                // The hidden set is chosen by the same Hidden test, so the visible and hidden
                // items never overlap and together cover the whole group.
                var hide = grp.Where(i => Hidden(i)).ToList();
                if(hide.Count > 0)   // nhóm ẩn vào phần bung của panel
                {
                    // Everything after the panel break appears only when the panel is expanded.
                    // For example, Tường has eight hidden items, which are placed as columns of 3,
                    // 3 and 2.
                    src.Items.Add(new RibbonPanelBreak());
                    AddStacks(src,hide);
                }
                // Each panel source is wrapped in its own RibbonPanel and added in group order.
                tab.Panels.Add(new RibbonPanel { Source = src });
            }
            return tab;
        }

        // Xếp các nút nhỏ thành từng cột 3 nút
        static void AddStacks(RibbonPanelSource src, List<Item> items)
        {
            // Packs items into RibbonRowPanels of at most three buttons, with a row break between
            // buttons so each row panel shows them stacked as one column. Five items give one
            // panel with items 0 to 2 and another with items 3 and 4. An empty list adds nothing.
            for(int i = 0; i < items.Count; i += 3)
            {
                var row = new RibbonRowPanel();
                // Math.Min stops the last column at the end of the list when the count is not a
                // multiple of three.
                for(int j = i; j < Math.Min(i + 3,items.Count); j++)
                {
                    // A break goes only between buttons, not before the first one, so a column of
                    // n buttons has n−1 breaks.
                    if(j > i)
                    {
                        row.Items.Add(new RibbonRowBreak());
                    }
                    // Btn is called here both for visible small items and for hidden items. Hidden
                    // items are never made large, even when their command is in Big.
                    row.Items.Add(Btn(items[j]));
                }
                // Each row panel is added to the source as one column after whatever was added
                // before, so repeated calls append in order.
                src.Items.Add(row);
            }
        }
    }
}
