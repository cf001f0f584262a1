/*
 * Holds dialog layouts as text specs and turns each one into a tree of Layout, Tab, column,
 * Section and Row objects, which callers look up by dialog name or by the start of a label. Each
 * spec is a block of "tag: value" lines. Parse walks these lines in order, tracking the current
 * tab, column and section and creating any missing parent on demand, so a spec may leave out tab:
 * and col: entirely. Find parses all specs once on first use, caches the result, and returns the
 * first layout whose match names fit. Rows keep their tag as Kind and their space-separated keys,
 * and the code that builds the dialog decides what they mean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;

namespace TorvoLia
{
    // Bố cục các hộp thoại, dựng từ các chuỗi mô tả bên dưới.
    public static class KtLayouts
    {
        /// <summary>
        /// Parsed layouts in the same order as Specs. The field is null until the first Find, after
        /// which it is reused and never rebuilt.
        /// </summary>
        static List<Layout> all;

        /// <summary>
        /// Tags: match (names separated by '|'), title, ok, tab, col (start a new column in the
        /// current tab) and sec (start a titled section). Any other tag is a row with the value
        /// "keys | label | third part", except n, whose whole value is note text. Only the first
        /// colon on a line separates tag from value, so colons inside titles and notes are kept.
        /// </summary>
        static readonly string[] Specs = { @"match: kt_setup
title: Chuẩn hóa bản vẽ - tỉ lệ, chữ, layer (Kiến trúc + Kết cấu)
ok: Áp dụng
sec: Tỉ lệ và đơn vị
f: scale | Tỉ lệ in 1 : N |
f: auto | Tự hatch cột / tường mới vẽ
n: Đơn vị mm, hình học vẽ 1:1; chữ và nét quy đổi theo tỉ lệ in.
sec: Chiều cao chữ trên giấy
f: title | Tiêu đề chính | mm
f: axisplan | Tên trục mặt bằng | mm
f: axisdetail | Tên trục chi tiết | mm
f: section | Số hiệu mặt cắt | mm
f: note | Ghi chú / tên cấu kiện | mm
f: notehead | Tiêu đề GHI CHÚ | mm
sec: Kích thước (DIM) - TCVN 5705
f: dimtxt | Cao chữ DIM | mm
f: dimmark | Đầu đường kích thước |
f: dimasz | Cỡ gạch chéo / mũi tên | mm
f: dimtw | Độ dày nét gạch chéo | mm
f: dimexo | Đường gióng cách vật | mm
f: dimexe | Gióng vượt đường kích thước | mm
f: dimgap | Khe chữ - đường kích thước | mm
f: dimdle | Đường kích thước vượt gióng | mm
f: dimdec | Số lẻ |
f: dimfont | Font chữ DIM |
f: dimupdate | Áp dụng cho các DIM đã có trong Model
n: Cỡ theo mm giấy, nhân tỉ lệ 1:N. Mọi DIM do Dalmerix vẽ (kiến trúc, kết cấu) và DIM vẽ tay (kiểu DALMERIX_1-N hiện hành) theo chuẩn này, chỉ tỉ lệ tùy lệnh.
col:
sec: Layer và nét vẽ (TCVN 8-20 / 8-23:2002)
f: netgroup | Nhóm nét mảnh / đậm / rất đậm |
f: layerset | Tạo bảng layer |
f: sync | Cập nhật màu, kiểu nét, độ dày các layer đã có
f: objects | Đưa đối tượng Model trên các layer đó về ByLayer
f: display | Bật hiển thị độ dày nét (LWDISPLAY)
f: netscale | Đồng bộ nét theo tỉ lệ (LTSCALE = 1, MS/PSLTSCALE = 0)
n: Nhóm nét lưu trong bản vẽ và dùng chung cho layer KT- (kiến trúc) và KC- (kết cấu).
sec: Khung bản vẽ (TCVN 7285 / ISO 5457)
f: frame | Tạo khung bản vẽ (chọn góc dưới trái sau khi Áp dụng)
f: framesize | Khổ giấy |
f: frametitle | Kèm khung tên 180 × 65 (TCVN 5571)
n: Vẽ tại Model theo tỉ lệ 1:N: mép tờ nét mảnh, khung nét đậm, lề trái 20 mm, các lề khác 10 mm; layer theo bảng layer đã chọn (KT- hoặc KC-).", @"match: kt_column
title: Cột
ok: Vẽ cột (bấm từng tâm)
sec: Tiết diện
r: square round rectangle | Hình dạng | Vuông;Tròn;Chữ nhật
f: size | Cạnh / rộng / đường kính | mm
f: length | Dài (cột chữ nhật) | mm
f: angle | Góc xoay | độ
sec: Đặt tại giao trục
f: offx | Lệch tâm X (+ sang phải) | mm
f: offy | Lệch tâm Y (+ lên trên) | mm
f: skip | Bỏ qua giao điểm đã có cột
n: Bấm “Đặt tại giao trục…” rồi quét chọn các đường trục (lưới KT hoặc KC): cột đặt ở mọi giao điểm.
col:
sec: Hatch vật liệu mặt cắt (TCVN 7:1993)
f: material | Vật liệu |
f: gap | Bước giấy / tỉ lệ PAT |
f: bold | Nét đậm khi in | mm
f: hangle | Góc hatch | độ
n: Tự hatch chỉ chạy khi bật trong Chuẩn hóa.", @"match: kt_wall
title: Vẽ tường
ok: Vẽ tường
sec: Tường
f: width | Bề dày lõi tường | mm
r: center left right | Vị trí so với đường vẽ | Tim - đối xứng;Mép trái;Mép phải
n: Bấm lần lượt các điểm; Enter để kết thúc, góc tường tự liền.
sec: Vữa trát
f: plaster | Vẽ lớp vữa trát ngoài lõi tường
f: plasterthick | Dày vữa mỗi bên | mm
f: plastersides | Phía trát |
sec: Hatch vật liệu mặt cắt (TCVN 7:1993)
f: material | Vật liệu |
f: gap | Bước giấy / tỉ lệ PAT |
f: bold | Nét đậm khi in | mm
f: hangle | Góc hatch so với WCS | độ
n: Bước nên 0,7 - 1,0 mm giấy; PAT: 1 = kích thước gốc. Tự hatch chỉ chạy khi bật trong Chuẩn hóa.
sec: Công cụ tường khác
f: axiswall | Dựng tường theo trục… (dùng thông số trên)
f: joinwall | Nối tường (hợp L / T / X)
f: colcut | Trừ cột khỏi tường
f: hatchw | Hatch vật liệu hàng loạt…
f: hatchupd | Cập nhật hatch tường
f: copyfix | Sửa mặt bằng chép
n: “Theo trục”: quét chọn các đường trục (lưới KT hoặc KC). Các nút còn lại đóng hộp này rồi chạy lệnh tương ứng.", @"match: kt_door
title: Vẽ cửa đi
ok: Vẽ cửa
sec: Loại và kích thước
f: leaves | Loại cửa |
f: width | Tổng rộng thông thủy | mm
f: leaf | Dày cánh | mm
r: left right | Phía mở (từ bản lề nhìn sang) | Trái;Phải
f: jamb | Rộng khuôn mỗi bên | mm
f: depth | Sâu khuôn theo tường | mm
f: library | Dùng block động từ thư viện (mở ở bước sau)
n: 1 - 2 cánh mở quay, 3 - 4 cánh gấp. Cửa tự cắt tường khi đặt vào tường.
sec: Thông số cửa / khối lượng
f: qcode | Mã cửa |
f: qheight | Chiều cao cửa | mm
f: qsill | Cao độ đáy cửa | mm
f: qfloor | Tầng / khu vực |
f: qmaterial | Vật liệu cửa |
f: qlabel | Hiện mã + RỘNG × CAO trên bản vẽ
n: Mã AUTO = tự đánh D1, D2… (cùng kích thước dùng chung mã). Ẩn nhãn vẫn giữ dữ liệu khối lượng.", @"match: kt_window
title: Vẽ cửa sổ
ok: Vẽ cửa sổ
sec: Loại và kích thước
f: leaves | Số cánh |
f: width | Tổng rộng ngoài khung | mm
f: depth | Dày khung theo tường | mm
f: frame | Rộng đố khung hai đầu | mm
f: library | Dùng cửa sổ động từ thư viện (mở ở bước sau)
n: Chia đều 1 - 4 cánh. Cửa tự cắt tường khi đặt vào tường.
sec: Thông số cửa / khối lượng
f: qcode | Mã cửa |
f: qheight | Chiều cao cửa sổ | mm
f: qsill | Cao bệ cửa sổ | mm
f: qfloor | Tầng / khu vực |
f: qmaterial | Vật liệu cửa |
f: qlabel | Hiện mã + RỘNG × CAO trên bản vẽ
n: Mã AUTO = tự đánh S1, S2… (cùng kích thước dùng chung mã).", @"match: kt_room
title: Nhãn phòng - tên và diện tích
ok: Đặt nhãn phòng
sec: Thông tin phòng
c: code showcode | Mã phòng |
c: name showname | Tên phòng |
c: floor showfloor | Vật liệu sàn |
c: level showlevel | Tầng |
f: showarea | Hiện diện tích S = … m² trên nhãn
n: Tick “Hiện” = mục đó ghi lên nhãn phòng. Mục không hiện vẫn lưu trong nhãn, bảng diện tích (BDT / BDT) vẫn đọc được.
sec: Biên phòng và nhãn
f: auto | Tự dò biên: bấm 1 điểm trong phòng
f: height | Cao chữ | mm giấy
f: precision | Số lẻ diện tích |
n: Biên thông thủy kín; diện tích m². Sửa biên xong gõ CNPH (CNPH) để cập nhật.", @"match: kt_grid
title: Vẽ lưới trục
ok: Vẽ lưới trục
sec: Nhịp trục
f: xs | Trục X (đánh số 1, 2, 3…) | mm
f: ys | Trục Y (đánh chữ A, B, C…) | mm
n: Nhập các nhịp cách nhau bằng dấu cách, ví dụ 4000 5000 4000.
sec: Đầu trục (kích thước trên giấy)
f: detail | Dùng mẫu trục CHI TIẾT (bỏ chọn: mặt bằng)
f: axisheight | Cao chữ tên trục | mm
f: diameter | Đường kính vòng ngoài | mm
f: extension | Từ trục ngoài tới tâm vòng | mm
f: ringgap | Khoảng giữa hai vòng | mm
f: tick | Đoạn tim nhô ra | mm", @"match: kt_elevation | kt_section
tab: Kích thước
sec: Dữ liệu mặt bằng
f: direction | Hướng triển khai |
f: takeplan | Lấy dữ liệu từ mặt bằng…
f: bays | Các nhịp trục | mm
f: floors | Chiều cao các tầng | mm
n: Mỗi số một nhịp / một tầng, cách nhau bằng dấu cách.
f: title | Tên hình |
col:
sec: Cao độ và cấu tạo
f: zero | Cao độ sàn tầng 1 | mm
f: ground | Nền ngoài so với sàn | mm
f: slab | Dày sàn | mm
f: beam | Cao dầm | mm
f: column | Rộng cột | mm
f: parapet | Cao lan can mái (0 = không) | mm
tab: Cửa
sec: Cửa khi vẽ theo nhịp
f: winwidth | Rộng cửa sổ | mm
f: winheight | Cao cửa sổ | mm
f: sill | Cao bệ cửa sổ | mm
f: doorwidth | Rộng cửa đi | mm
f: doorheight | Cao cửa đi | mm
sec: Cửa lấy từ mặt bằng
f: repeatplan | Lặp lại cửa mặt bằng cho mọi tầng
f: librarykind | Block liên kết chưa gán loại |
tab: Mái - móng - thang
sec: Mái
f: roof | Kiểu mái |
f: roofslope | Độ dốc mái | độ
f: overhang | Đua mái | mm
f: roofdepth | Khẩu độ mái (vuông góc hướng nhìn) | mm
sec: Móng
f: footing | Vẽ móng đơn dưới cột + ký hiệu đất (mặt cắt)
f: footdepth | Đáy móng dưới nền ngoài | mm
f: footwidth | Rộng đế móng | mm
col:
sec: Thang - ban công - trần
f: stairbay | Thang 2 vế ở nhịp thứ (0 = không) |
f: tread | Rộng mặt bậc | mm
f: balcony | Ban công vươn từ tầng 2 (0 = không) | mm
f: balconyside | Phía ban công |
f: ceiling | Cao trần giả từ sàn (0 = không) | mm
tab: Thể hiện
sec: Nội dung vẽ
f: openings | Vẽ cửa
f: axes | Vẽ trục và tên trục
f: levels | Ghi cao độ
f: dims | DIM nhịp và cao tầng
f: opdims | DIM cao bệ cửa / cửa / đáy dầm
f: fill | Hatch cấu kiện bị cắt (mặt cắt)
n: Cao độ khai báo ở thẻ Kích thước (không tự suy ra từ mặt bằng 2D). Mặt cắt: sau khi vẽ, chọn điểm trên đường cắt song song X / Y.", @"match: kt6_layout
title: Tạo Layout và khung tên
ok: Tạo Layout
sec: Layout
f: pageset | Page Setup lấy từ Layout |
f: name | Tên Layout mới |
f: scale | Tỉ lệ viewport 1 : N |
sec: Nội dung khung tên
f: project | Tên công trình |
f: title | Tên bản vẽ |
f: sheet | Số hiệu bản vẽ |
n: Khung tên 180 × 65 mm ở góc dưới phải (TCVN 5571:2012). Bước tiếp theo: đơn vị, chủ đầu tư, người thực hiện.", @"match: kt28_title
title: Thông tin khung tên (TCVN 5571:2012)
ok: Ghi khung tên
sec: Thông tin chung
f: unit | Đơn vị thiết kế |
f: client | Chủ đầu tư |
f: stage | Loại hồ sơ |
f: discipline | Bộ môn |
f: date | Ngày duyệt |
f: revision | Phiên bản / ký hiệu |
col:
sec: Người thực hiện
p: role1 person1 | Chức danh 1 | Họ tên
p: role2 person2 | Chức danh 2 | Họ tên
p: role3 person3 | Chức danh 3 | Họ tên
p: role4 person4 | Chức danh 4 | Họ tên
p: role5 person5 | Chức danh 5 | Họ tên
p: role6 person6 | Chức danh 6 | Họ tên
p: role7 person7 | Chức danh 7 | Họ tên
n: Dòng không dùng để trống. Cột chữ ký trên bản vẽ để trống cho chữ ký thật.", @"match: TSON
title: Trát / sơn bả trong nhà theo phòng
ok: Tiếp tục
sec: Trát
f: pwall | Trát tường
f: pceil | Trát trần (bỏ chọn khi phòng có trần giả)
f: height | Cao trát tường từ sàn | mm
f: plaster | Loại vữa (ghi vào bảng) |
f: thick | Dày vữa trát | mm
sec: Sơn bả
f: swall | Sơn bả tường (trừ phần ốp của OPLEN)
f: sceil | Sơn bả trần
f: paint | Loại sơn (ghi vào bảng) |
col:
sec: Ô cửa chưa có thông số
f: dh | Cao cửa đi | mm
f: sill | Cao bệ cửa sổ | mm
f: wh | Cao cửa sổ | mm
sec: Tầng
f: storey | Tên tầng |
n: Tên tầng dùng để lọc khi gán tất cả / ghi cho phòng chưa có nhãn. Trừ ô cửa trên biên phòng, cộng má cửa = 1/2 dày tường. Lập bảng: THKL (THKL).", @"match: TNGOAI
title: Trát / sơn mặt ngoài của một tầng
ok: Tiếp tục - chọn tường, cột
sec: Phạm vi
f: storey | Tên tầng |
f: height | Cao mặt ngoài của tầng | mm
f: base | Bắt đầu từ cao độ (so với chân tường) | mm
sec: Trát / sơn
f: ptog | Trát
f: plaster | Loại vữa |
f: thick | Dày vữa | mm
f: stog | Sơn
f: paint | Loại sơn |
col:
sec: Ô cửa chưa có thông số
f: dh | Cao cửa đi | mm
f: sill | Cao bệ cửa sổ | mm
f: wh | Cao cửa sổ | mm
n: Sau khi bấm Tiếp tục: quét chọn TƯỜNG + CỘT của tầng; biên mặt ngoài tự lấy.", @"match: LSAN
title: Lát sàn gạch / sàn gỗ
ok: Tiếp tục
sec: Loại sàn và mẫu
f: kind | Loại sàn |
f: tile | Mẫu gạch / đá |
f: plank | Khổ ván gỗ |
f: herb | Thanh xương cá |
f: other | Mẫu khác |
dep: kind | tile plank herb other
n: Chỉ mẫu của loại sàn đang chọn được dùng.
sec: Cách lát
f: angle | Góc lát (gỗ: 0 = ván theo X) | độ
f: origin | Điểm bắt đầu lát |
f: waste | Hao hụt (gạch 5, gỗ 7 - 10) | %
f: scope | Phạm vi |
f: minarea | Bỏ qua ô nhỏ hơn | m²
n: Gạch đếm viên nguyên / viên cắt; sàn gỗ tính m² + hao hụt." };

        /// <summary>
        /// Match keeps the raw match value with its '|' separators; Find splits it at lookup time.
        /// </summary>
        public class Layout
        {
            public string Match = "", Title = "", Ok = "";
            /// <summary>
            /// A spec that never uses tab: still ends up with exactly one tab, with an empty Name,
            /// once any column, section or row appears.
            /// </summary>
            public List<Tab> Tabs = new List<Tab>();
        }
        public class Tab
        {
            public string Name = "";
            /// <summary>
            /// Each inner list is one column of sections, filled top to bottom in spec order.
            /// </summary>
            public List<List<Section>> Cols = new List<List<Section>>();
        }
        public class Section
        {
            public string Title = "";
            /// <summary>
            /// Rows stay in spec order, so notes appear between fields exactly where they are
            /// written.
            /// </summary>
            public List<Row> Rows = new List<Row>();
        }
        public class Row
        {
            /// <summary>
            /// Kind is the row's tag as written in the spec, such as f, r, c, p, n or dep. Keys are
            /// the space-separated names before the first '|': "code showcode" gives two keys, and
            /// n rows get an empty array.
            /// </summary>
            public string Kind;
            public string[] Keys;
            public string Label = "", Unit = "", Label2 = "";
            /// <summary>
            /// Options stays empty unless an r row has a third part. "square round rectangle" with
            /// three ';'-separated captions gives three keys and three options, paired by position
            /// only if the spec lists them in the same order.
            /// </summary>
            public string[] Options = new string[0];
        }

        // Tìm bố cục khớp tên hộp thoại hoặc đầu nhãn mở.
        public static Layout Find(string dialog, string label)
        {
            // Every spec is parsed on the first call and the result is cached, so changes to the
            // lookup only need Parse to be correct once.
            if (all == null)
                all = Specs.Select(Parse).ToList();
            foreach (var L in all)
            {
                // Empty names from stray separators are dropped, and "kt_elevation | kt_section"
                // yields two names that share one layout. A name matches a dialog name equal to it
                // ignoring case, or any label that begins with it. A null label counts as empty,
                // and layouts are tried in Specs order, so the first match wins.
                foreach (string m in L.Match.Split('|').Select(x => x.Trim()).Where(x => x != ""))
                    if (string.Equals(m, dialog, StringComparison.OrdinalIgnoreCase)
                        || (label ?? "").StartsWith(m, StringComparison.OrdinalIgnoreCase))
                        return L;
            }
            // null means no layout fits either argument, and callers must handle it.
            return null;
        }

        /// <summary>
        /// Builds one layout from a spec. tab, col and sec are the current insertion points. Each
        /// lambda creates a new level and clears the levels beneath it, so after tab: the next
        /// section starts a fresh first column of that tab.
        /// </summary>
        static Layout Parse(string spec)
        {
            var L = new Layout();
            Tab tab = null; List<Section> col = null; Section sec = null;
            Action newTab = () => { tab = new Tab(); L.Tabs.Add(tab); col = null; sec = null; };
            // newCol creates a tab first if none exists, and newSec creates a column, so parents
            // always exist before a child is added. In kt_setup, the single col: line splits its
            // sections into two columns of one unnamed tab. In the elevation spec, the four tab:
            // lines give tabs with two, one, two and one columns.
            Action newCol = () => { if (tab == null) newTab(); col = new List<Section>(); tab.Cols.Add(col); sec = null; };
            Action newSec = () => { if (col == null) newCol(); sec = new Section(); col.Add(sec); };
            // Splitting on '\n' leaves a '\r' at the end of each line when the source uses CRLF
            // endings. Trim below removes it, along with the leading indentation.
            foreach (string raw in spec.Split('\n'))
            {
                string line = raw.Trim();
                if (line == "") continue;
                int c = line.IndexOf(':');
                // Lines without any colon are skipped silently instead of being reported.
                if (c < 0) continue;
                string tag = line.Substring(0, c).Trim();
                string val = line.Substring(c + 1).Trim();
                // The value is split on '|' for every line, but the pieces are used only by row
                // tags; match keeps its '|' inside val.
                string[] parts = val.Split('|').Select(x => x.Trim()).ToArray();
                switch (tag)
                {
                    // A repeated match, title or ok line replaces the earlier value.
                    case "match": L.Match = val; break;
                    case "title": L.Title = val; break;
                    case "ok": L.Ok = val; break;
                    case "tab": newTab(); tab.Name = val; break;
                    case "col": newCol(); break;
                    case "sec": newSec(); sec.Title = val; break;
                    default:
                        // Rows that come before any sec: line go into an untitled section created
                        // here, which in turn creates a tab and column if needed.
                        if (sec == null) newSec();
                        var row = new Row { Kind = tag };
                        // Note text is kept whole, so a '|' inside a note would not split it. The
                        // empty Keys array lets consumers loop over keys without a null check.
                        if (tag == "n") { row.Label = val; row.Keys = new string[0]; }
                        else
                        {
                            // Runs of spaces between keys collapse. "dep: kind | tile plank herb
                            // other" becomes Keys [kind] with "tile plank herb other" as its
                            // Label, so the meaning of dep rows rests with the consumer.
                            row.Keys = parts[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            // Two-part rows such as "f: auto | caption" get a label but keep an
                            // empty Unit. A trailing '|' also gives an empty third part, so Unit
                            // is "" in that case too.
                            if (parts.Length > 1) row.Label = parts[1];
                            if (parts.Length > 2)
                            {
                                // The third part depends on the tag: option captions split on ';'
                                // for r, a second label for p, and a unit such as mm for every
                                // other tag. For example, "p: role1 person1 | ... | ..." yields
                                // two keys, Label and Label2.
                                if (tag == "r") row.Options = parts[2].Split(';').Select(x => x.Trim()).ToArray();
                                else if (tag == "p") row.Label2 = parts[2];
                                else row.Unit = parts[2];
                            }
                        }
                        // Rows are added to whichever section is current, so a sec: line after
                        // col: or tab: starts filling the new column.
                        sec.Rows.Add(row);
                        break;
                }
            }
            // The layout is returned even when the spec has no match line, but then Find can never
            // select it.
            return L;
        }
    }
}
