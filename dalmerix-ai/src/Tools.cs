/*
 * Builds a fixed catalogue of callable tools and runs calls against it. Build creates each ToolDef
 * once. A ToolDef pairs a tool name with an application key, a bridge command, a description, a
 * timeout in milliseconds and a JSON-schema-shaped input dictionary assembled from P, Arr, ArrO
 * and Obj. The finished list is kept in the static All list, which is the only state the methods
 * share. Run looks a name up with Find and then either answers it in process (help and rule
 * search, file reading, remembered conventions, saved macros, the app listing, and the .mbtd
 * hand-off in ToSketchup) or forwards the arguments to Bridges.Call with a timeout worked out from
 * the tool and the call. Every path returns a list of content blocks made by Text plus optional
 * PNG image blocks, and failures are reported through the isError out flag instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

namespace TorvoLia
{
    /// <summary>Công cụ cầu nối cho Claude (MCP) — schema JSON + gọi bridge AutoCAD / SketchUp.</summary>
    internal static class Tools
    {
        // --- schema helpers ---
        private static Dictionary<string, object> P(string type, string desc)
        {
            // Smallest schema node: a dictionary with "type" and, only when desc is non-null,
            // "description". Passing null is how item schemas and unlabelled fields, such as the
            // column x / y entries or door width, stay without a description key.
            var d = new Dictionary<string, object>(); d["type"] = type;
            if (desc != null) d["description"] = desc; return d;
        }
        /// <summary>
        /// Array node whose "items" is a bare typed node with no description. When itemType is
        /// "array" (point lists such as walls.points or room polygons), the inner arrays carry no
        /// further items spec, so the coordinate shape is stated only in the description text.
        /// </summary>
        private static Dictionary<string, object> Arr(string itemType, string desc)
        {
            var d = P("array", desc); d["items"] = P(itemType, null); return d;
        }
        /// <summary>
        /// Array node whose items are a full object schema. It is used for lists of structured
        /// records such as walls, columns, floors, rooms, doors, stairs and shafts.
        /// </summary>
        private static Dictionary<string, object> ArrO(string desc, Dictionary<string, object> item)
        {
            var d = P("array", desc); d["items"] = item; return d;
        }
        /// <summary>Obj("x!", P(...), "y", P(...)) — suffix '!' đánh dấu required.</summary>
        private static Dictionary<string, object> Obj(params object[] kv)
        {
            // Keys and values alternate: even slots hold names and odd slots hold their schemas.
            // For Obj("x!", P("number", null), "y", P("number", null)) the result has properties
            // {x, y} and required ["x"].
            var props = new Dictionary<string, object>();
            var req = new List<object>();
            // The i + 1 < Length bound drops a trailing name that has no value, so an odd-length
            // call loses its last name instead of reading past the end of the array.
            for (int i = 0; i + 1 < kv.Length; i += 2)
            {
                // The cast throws if a name slot holds anything other than a string, and such a
                // throw would abort Build and with it the initialisation of All.
                string k = (string)kv[i];
                // TrimEnd strips every trailing '!', so "x!!" also becomes "x". The bare name goes
                // into the required list in argument order.
                if (k.EndsWith("!")) { k = k.TrimEnd('!'); req.Add(k); }
                // A repeated name overwrites the earlier schema here, while the required list
                // would then hold that name twice.
                props[k] = kv[i + 1];
            }
            var s = new Dictionary<string, object>();
            // The type is always "object", so every tool schema, including Obj() for tools without
            // arguments, has a properties map; the agent pass in Build relies on that.
            s["type"] = "object"; s["properties"] = props;
            // "required" is emitted only when at least one name was marked. An object with only
            // optional fields omits the key entirely instead of carrying an empty list.
            if (req.Count > 0) s["required"] = req;
            return s;
        }

        private static List<ToolDef> Build()
        {
            // L collects tools in registration order. That order becomes the order of All, and
            // therefore the order in which Find scans.
            var L = new List<ToolDef>();
            // A registers one tool and returns it; the return value is not used below. Its
            // arguments are the name, application key, bridge command, description, schema and
            // timeout in milliseconds. Every tool registered with a null application key and
            // bridge is answered inside Run by name and never reaches Bridges.Call.
            Func<string, string, string, string, Dictionary<string, object>, int, ToolDef> A = delegate(string n, string app, string br, string desc, Dictionary<string, object> sc, int to)
            {
                // Schema holds the dictionary built by Obj for this tool; TimeoutMs is the base
                // wait Run uses for bridge tools.
                var t = new ToolDef { Name = n, App = app, Bridge = br, Desc = desc, Schema = sc, TimeoutMs = to };
                L.Add(t); return t;
            };
            // --- móc dùng chung (thuần) ---
            A("apps", null, null, "Liệt kê AutoCAD / SketchUp đang mở có cầu nối Dalmerix (ứng dụng nào dùng được ngay).", Obj(), 10000);
            // query is required. Run passes it to Help.Search, with an empty string as the
            // fallback when the key is absent.
            A("dalmerix_help", null, null, "Tra hướng dẫn sử dụng Dalmerix (lệnh, thông số, quy trình) theo từ khóa — trả về các mục liên quan của HUONG_DAN.", Obj("query!", P("string", "từ khóa, vd. \"vẽ tường\", \"MBTD\", \"khối lượng\", \"thang\"")), 15000);
            // Here query is optional. Run trims it and, when the result is empty, returns the
            // outline of QUY_TAC_BO_TRI.md instead of searching that file.
            A("dalmerix_rules", null, null, "Tra NGUYÊN TẮC BỐ TRÍ nhà ở Việt Nam rút từ mặt bằng thật (nhà lô phố, liền kề / shophouse, biệt thự, nhà vườn, căn hộ chung cư; kích thước phòng, chia dải, cầu thang, đặt đồ nội thất từng phòng với khoảng cách mm, phong thủy hay áp dụng) — gọi TRƯỚC khi bố trí mặt bằng, đặt đồ, góp ý / soát công năng, để làm theo cách KTS Việt Nam hay làm. Không từ khóa = mục lục.", Obj("query", P("string", "từ khóa, vd. \"nhà phố 5x20 tầng lầu\", \"chung cư 2 phòng ngủ\", \"giường lối đi\", \"bếp tam giác\", \"bàn thờ\"")), 15000);
            // Handled by Attach.ForTool, which receives the argument dictionary and produces the
            // content blocks itself, so text or image blocks for this tool come from there rather
            // than from Text.
            A("file_read", null, null, "Đọc tệp trên máy người dùng để lấy dữ liệu rồi vẽ lại: ảnh (png, jpg… → xem ảnh), Excel xlsx (bảng theo ô A1…), CSV / TXT / JSON, Word docx, DXF (danh sách đối tượng + toạ độ). Tệp đính kèm trong khung chat có sẵn đường dẫn ở dòng [Tệp đính kèm …]. Tệp dài: đọc tiếp bằng offset; Excel nhiều sheet: chọn sheet. DWG / SKP không đọc trực tiếp — chèn bằng acad_run_lisp / su_run_ruby.", Obj("path!", P("string", "đường dẫn đầy đủ của tệp"), "offset", P("number", "bỏ qua n ký tự đầu (đọc tiếp tệp dài)"), "sheet", P("string", "Excel: chỉ đọc sheet này")), 60000);
            // For the three memory tools, the optional app only decides which connected
            // application DocOf asks for the open document path. That path is passed to Memory
            // together with the request.
            A("memory_list", null, null, "Quy ước người dùng đã dặn nhớ lâu dài: chung (mọi bản vẽ) + dự án (theo thư mục bản vẽ / mô hình đang mở). Đọc khi bắt đầu một việc vẽ / bố trí nếu chưa thấy khối [Quy ước…] trong tin nhắn.", Obj("app", P("string", "\"autocad\" | \"sketchup\" — ứng dụng có bản vẽ đang làm (để biết thư mục dự án)")), 15000);
            A("memory_add", null, null, "Ghi nhớ một QUY ƯỚC lâu dài khi người dùng dặn \"từ nay luôn…\", \"nhớ là…\", \"lần sau…\", \"quy ước của anh là…\" (vd. tường bao 200, cửa WC 700, chữ ghi chú cao 2.5, lớp ghi chú KT-GHICHU). Một câu ngắn, rõ, tự đủ nghĩa. scope du_an khi người dùng nói \"dự án / công trình này\", còn lại chung. Báo lại ngắn đã nhớ gì.", Obj("text!", P("string", "nội dung quy ước (≤ 500 ký tự)"), "scope", P("string", "\"chung\" (mặc định) | \"du_an\""), "app", P("string", "\"autocad\" | \"sketchup\"")), 15000);
            // scope is required here, unlike memory_add, where Run falls back to "chung".
            A("memory_remove", null, null, "Bỏ một quy ước đã nhớ (người dùng bảo \"quên…\", \"bỏ quy ước…\") — số thứ tự theo memory_list.", Obj("index!", P("number", "số thứ tự (từ 1)"), "scope!", P("string", "\"chung\" | \"du_an\""), "app", P("string", "\"autocad\" | \"sketchup\"")), 15000);
            // name, app and code are required by the schema. Run passes all four strings to
            // Macros.Save and substitutes empty strings for anything absent.
            A("macro_save", null, null, "Lưu việc vừa làm thành NÚT dưới khung chat (\"nút của tôi\") — khi người dùng bảo \"lưu việc này thành nút / lệnh nhanh\". Viết lại mã thành dạng TỔNG QUÁT chạy lại được trên bản vẽ / mô hình khác: không handle / persistent_id cố định — dùng đối tượng đang chọn ((ssget \"_I\") / sel), lọc theo lớp / loại / tên block, hoặc hỏi điểm bằng (getpoint) khi cần; chạy thử bằng acad_run_lisp / su_run_ruby trước khi lưu. Bấm nút = chạy mã (một bước Undo), không gọi Claude. Trùng tên = cập nhật.", Obj("name!", P("string", "tên nút ngắn (≤ 30 ký tự), vd. \"Chữ → KT-GHICHU\""), "app!", P("string", "\"autocad\" (code là AutoLISP) | \"sketchup\" (code là Ruby)"), "code!", P("string", "mã AutoLISP / Ruby như acad_run_lisp / su_run_ruby"), "desc", P("string", "mô tả một dòng (hiện khi rê chuột)")), 15000);
            A("macro_list", null, null, "Liệt kê các nút người dùng đã lưu (macro_save), kèm mã.", Obj("app", P("string", "\"autocad\" | \"sketchup\"")), 15000);
            // Only name is required; Run passes app as "" when it is missing.
            A("macro_remove", null, null, "Xóa một nút đã lưu.", Obj("name!", P("string", "tên nút"), "app", P("string", "\"autocad\" | \"sketchup\"")), 15000);
            // Run returns for in-process tools before it computes any timeout, so the 300000 ms
            // stored here is not passed to anything in Run.
            A("macro_run", null, null, "Chạy một nút đã lưu (như người dùng bấm nút).", Obj("name!", P("string", "tên nút"), "app", P("string", "\"autocad\" | \"sketchup\""), "confirm", P("boolean", "người dùng đã đồng ý thao tác nhạy cảm")), 300000);
            // Routed to ToSketchup, which makes up to three bridge calls: the link lookup, the
            // import and the screenshot. 600000 ms matches the wait ToSketchup itself gives the
            // import call.
            A("dalmerix_to_sketchup", null, null, "Dựng 3D ngôi nhà đang vẽ trong AutoCAD (Dalmerix) sang SketchUp đang mở: lấy file .mbtd liên kết của bản vẽ (MBTD / khung kéo thả / dalmerix_mbtd đã vẽ) → extension Dalmerix MBTD nhập nhà (tường, sàn, cửa, thang, mái, nội thất 3D, mặt tiền, sân, bối cảnh) → chụp ảnh. Đã nhập trước đó thì thay nhà cũ tại chỗ (replace). 3D theo FILE .mbtd — nét sửa tay trong bản vẽ không theo. Bản vẽ chưa có liên kết .mbtd: báo người dùng vẽ bằng MBTD hoặc dalmerix_mbtd trước.", Obj("file", P("string", "đường dẫn .mbtd (bỏ trống = liên kết mới nhất của bản vẽ AutoCAD đang mở)"), "replace", P("boolean", "thay nhà đã nhập lần trước (mặc định có)")), 600000);
            // --- AutoCAD ---
            A("acad_info", "autocad", "info", "AutoCAD: thông tin bản vẽ đang mở — tên, đơn vị (INSUNITS), phạm vi (extents), lớp hiện hành, số đối tượng theo loại, layout, số đối tượng đang chọn.", Obj(), 30000);
            // Bridge command names are short and shared across applications; the 3D tools below
            // reuse "info", "selection", "select", "screenshot" and "undo". The application key is
            // what tells Bridges.Call which side receives the command.
            A("acad_layers", "autocad", "layers", "AutoCAD: danh sách lớp (layer) — bật / tắt, đóng băng, khóa, màu, kiểu nét, nét in, số đối tượng trong Model.", Obj(), 30000);
            // Every filter is optional, so this Obj gets no required list. A call with no
            // arguments lists Model entities using whatever defaults the bridge applies.
            A("acad_entities", "autocad", "entities", "AutoCAD: tìm / liệt kê đối tượng trong Model kèm hình học (handle, loại, lớp, khung bao; đường: đầu-cuối; polyline: đỉnh, diện tích; chữ: nội dung; block: tên, vị trí, thông số động, thuộc tính). Lọc theo lớp / loại / block / chữ / khung cửa sổ.",
                Obj("layer", P("string", "mẫu tên lớp, nhiều mẫu cách dấu phẩy, * ? — vd. \"KT-TUONG,KT-COT*\""),
                    "type", P("string", "loại DXF, vd. \"LINE,LWPOLYLINE,INSERT,TEXT,MTEXT,CIRCLE,ARC,HATCH,DIMENSION\""),
                    "block", P("string", "mẫu tên block (block động: tên gốc)"),
                    "text", P("string", "chữ chứa chuỗi này (TEXT / MTEXT / DIM)"),
                    "window", Arr("number", "[xmin, ymin, xmax, ymax] — đối tượng có khung bao chạm khung này"),
                    "handles", Arr("string", "chỉ lấy các handle này"),
                    "limit", P("number", "tối đa trả về (mặc định 100, ≤ 1000)"),
                    "offset", P("number", "bỏ qua n đối tượng đầu"),
                    "detail", P("boolean", "thêm XDATA + đủ đỉnh polyline"),
                    "space", P("string", "\"model\" (mặc định) hoặc \"current\"")), 60000);
            // Reads the current pick-first selection; limit is the only argument.
            A("acad_selection", "autocad", "selection", "AutoCAD: các đối tượng người dùng đang chọn (pickfirst) kèm thông tin chi tiết.", Obj("limit", P("number", "tối đa (mặc định 200)")), 30000);
            // handles is the one required field. The strings come from results such as
            // acad_entities or the items of dalmerix_audit.
            A("acad_select", "autocad", "select", "AutoCAD: chọn (tô sáng) các đối tượng theo handle cho người dùng thấy; zoom = true thì phóng tới chúng.",
                Obj("handles!", Arr("string", "danh sách handle"), "zoom", P("boolean", "phóng tới các đối tượng")), 30000);
            // width and height are pixel numbers. If the result carries an "image_png_base64"
            // field, Run turns it into a separate image content block.
            A("acad_screenshot", "autocad", "screenshot", "AutoCAD: chụp ảnh khung nhìn hiện tại (PNG) để xem bản vẽ. zoom = \"extents\" hoặc window = [xmin,ymin,xmax,ymax] để chụp vùng đó (khung nhìn của người dùng được trả lại sau khi chụp).",
                Obj("zoom", P("string", "\"extents\" = cả bản vẽ"), "window", Arr("number", "[xmin, ymin, xmax, ymax]"), "width", P("number", "rộng ảnh px (mặc định 1280)"), "height", P("number", "cao ảnh px (mặc định 800)")), 60000);
            // timeout is in seconds and, when positive, replaces TimeoutMs in Run; the worked
            // numbers are traced in Run.
            A("acad_run_lisp", "autocad", "run_lisp", "AutoCAD: chạy mã AutoLISP trong bản vẽ đang mở (như gõ ở dòng lệnh: dùng được command, entmake, vla-*, hàm Dalmerix). Cả đoạn gom một bước Undo. Trả về giá trị biểu thức cuối (status OK / ERR) + các dòng dòng lệnh in ra. Lưu / đóng / xóa tệp / purge cần confirm = true sau khi người dùng đồng ý.",
                Obj("code!", P("string", "mã AutoLISP, nhiều biểu thức được"), "confirm", P("boolean", "người dùng đã đồng ý thao tác nhạy cảm"), "timeout", P("number", "giây chờ tối đa (mặc định 120)")), 900000);
            // args is a string array that starts with the command name. It is forwarded unchanged
            // inside the argument dictionary to the "command" bridge.
            A("acad_command", "autocad", "command", "AutoCAD: chạy một lệnh với các đối số như (command …), vd. [\"_.LINE\", \"0,0\", \"1000,0\", \"\"] (\"\" = Enter). Một bước Undo.",
                Obj("args!", Arr("string", "tên lệnh rồi các đối số"), "confirm", P("boolean", "người dùng đã đồng ý thao tác nhạy cảm"), "timeout", P("number", "giây")), 900000);

            // --- Dalmerix mặt bằng (AutoCAD) — bản hiểu tường / phòng / cửa thay cho đếm nét ---
            Func<string, Dictionary<string, object>> Pt = delegate(string d) { return Arr("number", d); };
            // Pt is only Arr("number", d) under a shorter name. A point and a four-value window
            // therefore share the same schema and differ only in their descriptions.
            A("dalmerix_plan", "autocad", "dalmerix_plan", "AutoCAD (Dalmerix): đọc mặt bằng THEO NGHĨA DALMERIX — tầng khai báo (TANG), phòng (tên, mã, tầng, diện tích, biên), tường (handle, dày, cao, vật liệu, mã khối lượng), cửa đi / cửa sổ (block thư viện, rộng, cao, bậu, tường chứa), cột, nội thất theo block, tên các mặt bằng, hình liên kết (mặt cắt, thang…), file .mbtd liên kết. Gọi đầu tiên khi làm việc với mặt bằng Dalmerix (thay vì đọc từng nét bằng acad_entities).",
                Obj("window", Pt("[xmin, ymin, xmax, ymax] — chỉ lấy trong khung này (vd. một tầng)"),
                    "limit", P("number", "tối đa mỗi loại (mặc định 300)"),
                    "furniture_detail", P("boolean", "liệt kê từng món nội thất (mặc định chỉ đếm theo block khi > 40 món)")), 90000);
            // This file only forwards the arguments and returns the result text. The grouping,
            // handles and fix codes described here are produced on the bridge side.
            A("dalmerix_audit", "autocad", "dalmerix_audit", "AutoCAD (Dalmerix): SOÁT BẢN VẼ — dò lỗi thường gặp trong Model: DIM sửa số tay khác số đo, cửa không gắn tường (KT_HOST), nhãn phòng mất biên, phòng nhỏ dưới chuẩn, tường Dalmerix chưa có thông tin khối lượng, công năng mặt bằng chưa thực tế (quy tắc nhà thật, theo file .mbtd liên kết), cầu thang chưa thuận (cao bậc, 2h + b, vế hẹp), chữ đè nhau, đối tượng trùng nhau, rác (nét dài 0, chữ rỗng), màu không ByLayer, đối tượng trên lớp 0, xref mất. Trả về các nhóm {code, title, level loi | canh_bao | goi_y, count, fix?, hint, items [{handles, at, msg}]}. Trình bày cho người dùng theo nhóm (nặng trước, mỗi nhóm 1 dòng + vài ví dụ); acad_select handles để chỉ chỗ; nhóm có fix sửa bằng dalmerix_audit_fix khi người dùng đồng ý.", Obj(
                "window", Pt("[xmin, ymin, xmax, ymax] chỉ soát trong khung này"),
                "checks", P("string", "chỉ soát các mã này, vd. \"DIM_OVERRIDE,TEXT_OVERLAP\"")), 180000);
            // fix is a required free string. Its four accepted values appear only in the
            // description, so the schema itself does not restrict them.
            A("dalmerix_audit_fix", "autocad", "dalmerix_audit_fix", "AutoCAD (Dalmerix): sửa một nhóm lỗi của lần soát (dalmerix_audit) gần nhất — một bước Undo: xoa_trung (xóa đối tượng trùng, giữ một), xoa_rac (xóa nét dài 0 / chữ rỗng), bylayer (đưa màu về ByLayer), dim_do (DIM về số đo thật). Chỉ khi người dùng đồng ý.", Obj(
                "fix!", P("string", "xoa_trung | xoa_rac | bylayer | dim_do"),
                "handles", Arr("string", "chỉ sửa các handle này (mặc định cả nhóm)")), 180000);
            // Every field is optional. The units (metres, square metres) are stated only in the
            // descriptions, not in the schema types.
            A("dalmerix_regulation", "autocad", "dalmerix_regulation", "AutoCAD (Dalmerix): KIỂM TRA QUY CHUẨN xây dựng nhà ở riêng lẻ theo QCVN 01:2021/BXD — mật độ xây dựng thuần tối đa theo diện tích lô (nội suy), hệ số sử dụng đất ≤ 7, khoảng lùi tối thiểu theo lộ giới + chiều cao, độ vươn tối đa của ban công / ô văng / mái đua theo lộ giới (và bề rộng vỉa hè). Số liệu nhà lấy từ file .mbtd liên kết của bản vẽ (lô, diện tích chiếm đất, sàn, chiều cao); bản vẽ chưa có liên kết thì truyền lot_area / footprint / floor_area / height. HỎI người dùng lộ giới (bề rộng đường theo quy hoạch) nếu chưa biết. Trình bày từng mục đạt / VƯỢT + cách sửa; nhắc địa phương có quy định riêng.", Obj(
                "road", P("number", "lộ giới — bề rộng đường theo quy hoạch (m)"),
                "sidewalk", P("number", "bề rộng vỉa hè (m)"),
                "lot_area", P("number", "diện tích lô (m²) — ghi đè số của .mbtd"),
                "footprint", P("number", "diện tích chiếm đất (m²)"),
                "floor_area", P("number", "tổng diện tích sàn (m²)"),
                "height", P("number", "chiều cao công trình (m)"),
                "setback", P("number", "khoảng lùi thực tế (m)"),
                "file", P("string", "file .mbtd (mặc định: liên kết của bản vẽ)")), 60000);
            // The foundation codes, like the defaults for the two unit prices, exist only in the
            // description strings.
            A("dalmerix_estimate", "autocad", "dalmerix_estimate", "AutoCAD (Dalmerix): DỰ TOÁN SƠ BỘ chi phí xây nhà theo diện tích sàn quy đổi (cách nhà thầu VN hay tính): móng × hệ số theo loại móng, tầng hầm theo độ sâu, sàn các tầng 100 %, ban công 100 %, sân thượng 50 %, ô thông tầng, sân, mái (bằng 50 %, ngói kèo thép 70 %, BTCT dán ngói 100 %) × đơn giá phần thô / trọn gói. Diện tích từ file .mbtd liên kết. Dùng đơn giá trong quy ước người dùng nếu có; hỏi loại móng nếu chưa biết. Trình bày bảng ngắn + tổng; nhấn mạnh là ước tính.", Obj(
                "foundation", P("string", "don (móng đơn, mặc định) | bang (móng băng) | coc (móng cọc) | be (móng bè)"),
                "basement_depth", P("number", "tầng hầm sâu (m, 0 = không)"),
                "price_rough", P("number", "đơn giá phần thô (triệu đồng / m², mặc định 3,6)"),
                "price_full", P("number", "đơn giá trọn gói (triệu đồng / m², mặc định 6,0)"),
                "file", P("string", "file .mbtd (mặc định: liên kết của bản vẽ)")), 60000);
            // 330000 ms leaves room for the first library read, which the description puts at tens
            // of seconds. Like every "autocad" tool, it gets another 60000 ms in Run.
            A("dalmerix_lib", "autocad", "dalmerix_lib", "AutoCAD (Dalmerix): tìm block trong THƯ VIỆN BLOCK ĐỘNG của Dalmerix (284 block: cửa, cửa sổ, giường, sofa, bàn ghế, bếp, thiết bị vệ sinh, đèn, cây, xe, người, cầu thang…) — trả nhóm, tên block, kích thước mặt bằng, các trạng thái hiển thị (\"Mặt bằng\", \"Mặt đứng\", \"Mặt bằng - <kiểu>\"…), thông số động (tên, giá trị, danh sách giá trị). Không query = danh sách nhóm + tên block. Lần đầu đọc thư viện ~20–40 s.", Obj(
                "query", P("string", "từ khóa (có / không dấu), vd. \"giường\", \"sofa góc\", \"cửa nhôm 2 cánh\", \"bồn cầu\""),
                "group", P("string", "chỉ tìm trong nhóm này (door, window, bed, sofa, kitchen, bathroom…)"),
                "limit", P("number", "số block tối đa (mặc định 20)")), 330000);
            // walls is an array of object schemas built inline with Obj, and each wall's points is
            // an array of arrays. columns uses its own nested Obj with required x and y. This tool
            // is one of those later given the agent property.
            A("dalmerix_walls", "autocad", "dalmerix_walls", "AutoCAD (Dalmerix): vẽ TƯỜNG Dalmerix (lớp KT-TUONG, hatch vật liệu theo bảng Tường, thông tin khối lượng KT_QTY) theo đường tim; mọi tường của một lần gọi nối thành MỘT vùng tường (góc L / T tự vá) — vẽ cả mặt bằng trong một lần, TRƯỚC khi đặt cửa. Cột chữ nhật (columns) trừ khỏi tường. Lan can / tường thấp: railing = true.", Obj(
                "walls!", ArrO("danh sách tường", Obj(
                    "points!", Arr("array", "đường dẫn [[x,y],[x,y],…] (mm) — thường là đường tim tường"),
                    "thickness", P("number", "dày (mm), mặc định = thickness chung"),
                    "closed", P("boolean", "vòng kín (nối điểm cuối về điểm đầu)"),
                    "railing", P("boolean", "lan can / tường thấp (KT-LANCAN, không hatch)"),
                    "justify", P("string", "\"center\" (đường dẫn là tim, mặc định) | \"left\" | \"right\" (tường nằm bên trái / phải chiều đi)"))),
                "thickness", P("number", "dày mặc định (mm, mặc định 220)"),
                "height", P("number", "cao tường cho khối lượng (mm; mặc định theo bảng Tường)"),
                "floor", P("string", "mã tầng cho khối lượng, vd. \"T1\""),
                "columns", ArrO("cột BTCT", Obj("x!", P("number", null), "y!", P("number", null), "w", P("number", "rộng (mặc định 220)"), "d", P("number", "sâu")))), 240000);
            // kind and at are the only required fields. into and hinge are points describing the
            // leaf side and hinge side, and block replaces model according to the description.
            A("dalmerix_opening", "autocad", "dalmerix_opening", "AutoCAD (Dalmerix): đặt CỬA ĐI / CỬA SỔ block động thư viện vào TƯỜNG DALMERIX có sẵn như lệnh DATCUA: khoét tường, khớp dày tường, liên kết tường, mã + nhãn cửa, khối lượng. model (mã mẫu): cửa đi GO (gỗ 1/2/4 cánh), GOL (gỗ 2 cánh lệch), NK (nhôm kính 1–4), NKL (lùa nhôm kính), GOLUA, KCL (kính cường lực), XEP, VOM, THEP, CC (chống cháy), GK, TQ, KS, CUON (cửa cuốn), TCDD; cửa sổ SNK (nhôm kính 1–4), SL (lùa), HAT (mở hất), LS (lá sách), SVOM, TCD. Mặc định: cửa đi < 1,6 m gỗ, ≥ 1,6 m nhôm kính; cửa sổ nhôm kính; số cánh theo bề rộng.", Obj(
                "kind!", P("string", "\"door\" (cửa đi) | \"window\" (cửa sổ)"),
                "at!", Pt("[x, y] điểm trên tường = tâm ô cửa"),
                "width", P("number", "rộng ô cửa (mm)"),
                "height", P("number", "cao (mm; mặc định theo mẫu)"),
                "sill", P("number", "cao bậu cửa sổ (mm)"),
                "into", Pt("[x, y] một điểm trong phòng mà cánh mở VÀO"),
                "hinge", Pt("[x, y] một điểm phía đặt BẢN LỀ (dọc tường)"),
                "model", P("string", "mã mẫu (xem trên)"),
                "leaves", P("number", "số cánh"),
                "block", P("string", "tên block thư viện cụ thể (thay model)"),
                "state", P("string", "trạng thái mặt bằng cụ thể, vd. \"Mặt bằng 4 cánh\"")), 240000);
            // No position is required: at and points are both optional alternatives, so the schema
            // also accepts a call with neither.
            A("dalmerix_room", "autocad", "dalmerix_room", "AutoCAD (Dalmerix): NHÃN PHÒNG như lệnh PHONG — dò biên kín quanh điểm (tường Dalmerix + cửa) hoặc theo đa giác, vẽ biên + tên + diện tích (KT_ROOM: bảng diện tích, khối lượng, điện nước đọc được).", Obj(
                "name!", P("string", "tên phòng, vd. \"PHÒNG KHÁCH\""),
                "at", Pt("[x, y] điểm GIỮA phòng (không trúng nét)"),
                "points", Arr("array", "đa giác lòng phòng [[x,y]…] (thay at)"),
                "level", P("string", "tầng, vd. \"TẦNG 1\""),
                "code", P("string", "mã phòng, vd. \"P01\"")), 240000);
            // variant is a number choosing the nth option; leaving it out asks for the best one.
            A("dalmerix_furnish", "autocad", "dalmerix_furnish", "AutoCAD (Dalmerix): BỐ TRÍ NỘI THẤT TỰ ĐỘNG một phòng theo tiêu chuẩn (như BTPN / BTWC / BTBEP / BTKHACH / BTAN): đọc biên phòng + cửa thật, chọn phương án tốt nhất, chèn block thư viện. Cửa phải đặt trước.", Obj(
                "kind!", P("string", "PN (phòng ngủ) | WC | BEP | KHACH | AN"),
                "at!", Pt("[x, y] điểm trong phòng"),
                "open", P("boolean", "phòng thông (không kín một phía)"),
                "variant", P("number", "phương án thứ n (mặc định tốt nhất)")), 360000);
            // window is required here, unlike in the other plan tools, because the command works
            // on one plan frame.
            A("dalmerix_dim", "autocad", "dalmerix_dim", "AutoCAD (Dalmerix): GHI KÍCH THƯỚC mặt bằng như DIMMB không hỏi — hàng ngang phía dưới + hàng đứng bên trái: trục, tường, cửa, tổng.", Obj(
                "window!", Pt("[xmin, ymin, xmax, ymax] khung một mặt bằng (nới ~400 mm ra ngoài tường)"),
                "angle", P("number", "góc nhà (độ), mặc định 0")), 240000);
            // p1, p2 and look are required. look's four values are documented but are not an enum
            // in the schema.
            A("dalmerix_section", "autocad", "dalmerix_section", "AutoCAD (Dalmerix): MẶT CẮT (hoặc MẶT ĐỨNG khi elevation = true) LIÊN KẾT mặt bằng (MCAT: tường, sàn, dầm, cửa, thang, mái, cao độ, DIM — tự vẽ lại khi sửa mặt bằng). Mặt cắt: p1 → p2 cắt qua nhà; mặt đứng: đường nhìn ngoài nhà song song mặt nhà. Đường ngang / dọc. Cao tầng theo TANG (chưa khai báo: theo hộp MCAT).", Obj(
                "p1!", Pt("[x, y] đầu đường cắt / nhìn"),
                "p2!", Pt("[x, y] cuối"),
                "look!", P("string", "hướng nhìn vuông góc: \"up\" | \"down\" | \"left\" | \"right\""),
                "name", P("string", "tên (mặt cắt: chữ cái A, B…; mặt đứng: \"MẶT ĐỨNG CHÍNH\"…)"),
                "at", Pt("[x, y] điểm đặt hình (gốc trái tại cốt ±0.000; mặc định dưới bản vẽ)"),
                "elevation", P("boolean", "vẽ mặt đứng thay mặt cắt"),
                "neoclassical", P("boolean", "mặt đứng tân cổ điển")), 660000);
            // Every stair parameter except base is an optional number. kind, turn, dir and view
            // are numeric codes whose meanings live only in the description.
            A("dalmerix_stair", "autocad", "dalmerix_stair", "AutoCAD (Dalmerix): CẦU THANG BỘ như lệnh THANG (hình liên kết, SCT sửa được): kind 0 một vế, 1 hai vế thẳng, 2 chữ L, 3 chữ U, 4 ba vế, 5 quanh thang máy, 6 tròn. base = mép ngoài bậc đầu tiên (giữa vế), angle = hướng đi lên của vế 1.", Obj(
                "base!", Pt("[x, y] mép ngoài bậc 1"),
                "angle", P("number", "hướng lên vế 1 (độ, 90 = +Y)"),
                "kind", P("number", "0…6 (mặc định 3)"),
                "turn", P("number", "0 chiếu nghỉ phẳng | 1 bậc quạt"),
                "dir", P("number", "0 quay trái | 1 quay phải khi đi lên"),
                "steps", P("number", "số bậc (lẻ)"),
                "height", P("number", "cao tầng (mm)"),
                "width", P("number", "rộng vế"),
                "tread", P("number", "rộng bậc"),
                "landing", P("number", "chiếu nghỉ"),
                "gap", P("number", "khe giếng"),
                "view", P("number", "0 đủ bậc | 1 tầng 1 (cắt) | 2 tầng giữa | 3 tầng trên cùng")), 240000);
            // params is declared as a bare "object" node with no properties, so any name-to-value
            // map passes the schema.
            A("dalmerix_insert", "autocad", "dalmerix_insert", "AutoCAD (Dalmerix): CHÈN BLOCK ĐỘNG THƯ VIỆN (tên từ dalmerix_lib) với trạng thái hiển thị + thông số động (vd. {\"Chiều rộng\": 1600}); lớp mặc định KT-NOITHAT (cửa: KT-CUA-DI / KT-CUA-SO). Kết quả có khung phần đang hiện để kiểm tra vị trí. Cửa vào tường: dùng dalmerix_opening.", Obj(
                "block!", P("string", "tên block"),
                "group", P("string", "nhóm (từ dalmerix_lib)"),
                "at!", Pt("[x, y] điểm chèn (điểm gốc của block)"),
                "angle", P("number", "góc xoay (độ)"),
                "state", P("string", "trạng thái hiển thị, vd. \"Mặt bằng\""),
                "params", P("object", "thông số động {tên: giá trị}"),
                "layer", P("string", "lớp")), 240000);
            // RoomSpec and DoorSpec are built once and placed inside the dalmerix_mbtd floors
            // schema. They are plain dictionaries, not tools, and are never registered with A.
            var RoomSpec = Obj(
                "kind!", P("string", "PN WC WCR KHACH ANBEP BEP AN SHC THO KHO GIAT HALL COR XE GARA BAL LOGIA STHUONG PHOI SAN SANSAU HIEN THONG"),
                "rect!", Arr("number", "[x0, y0, x1, y1] mm theo TIM TƯỜNG trong hệ lô"),
                "name", P("string", "tên hiện trên bản vẽ (mặc định theo loại)"),
                "ext", P("boolean", "phần nối của phòng cùng loại bên cạnh (phòng chữ L, không tường ngăn)"));
            // Several numeric fields get a null description, so P emits only their type.
            var DoorSpec = Obj(
                "type!", P("string", "OD1 OD2 OD3 OD4 (cửa đi 1–4 cánh) ODW (WC) ODC (cửa chính) ODB (ban công) ODR (cửa cuốn) ODL (lùa nhôm kính) ODM ODG ODK ODX ODV OW1–OW4 (cửa sổ) OWW (sổ WC) OWL OWH OWS OWV"),
                "at!", Arr("number", "[x, y] trên đường ranh hai phòng / mép lô (hệ lô)"),
                "into", Arr("number", "[x, y] điểm phía cánh mở vào"),
                "hinge", Arr("number", "[x, y] điểm phía bản lề"),
                "width", P("number", null), "leaves", P("number", null), "height", P("number", null), "sill", P("number", null),
                "model", P("string", "mã mẫu như dalmerix_opening"));
            // Deepest schema in the catalogue: floors holds nested arrays of rooms and doors,
            // alongside stairs, shafts and a draw sub-object of output switches. It carries the
            // longest timeout, 960000 ms, which Run raises to 1020000 ms as an "autocad" tool
            // unless the call supplies a positive timeout argument.
            A("dalmerix_mbtd", "autocad", "dalmerix_mbtd", "AutoCAD (Dalmerix): dựng CẢ NHÀ từ bố trí — vd. đọc ẢNH PHÁC THẢO / bản vẽ cũ người dùng gửi → bố trí phòng chữ nhật + thang + cửa → Dalmerix vẽ như MBTDVE: mặt bằng mọi tầng (tường + hatch, cửa thư viện, thang, cột, nội thất tự động, nhãn phòng, DIM, trục), mặt cắt, mặt đứng, mái; lưu file .mbtd cạnh bản vẽ + liên kết (mở tiếp ở khung kéo thả, Dalmerix 3D, app điện thoại, SketchUp; sửa file rồi MBTDNAP vẽ lại). HỆ LÔ: gốc = góc TRÁI MẶT TIỀN, X dọc mặt tiền (trái → phải nhìn từ đường), Y vào sâu (mặt tiền y = 0), mm. Phòng = hình chữ nhật theo TIM tường phủ kín lô (cạnh ngoài = 0 / rộng / sâu: tường bao tự lùi vào trong lô), không chồng nhau. Thang / thang máy / giếng trời khai một lần (xuyên mọi tầng), phòng mỗi tầng xếp quanh. NÊN bắt đầu từ một phương án của dalmerix_mbtd_propose (máy Dalmerix xếp theo quy tắc nhà thật) rồi sửa, thay vì tự nghĩ toạ độ. Gọi check_only = true trước: báo khối chồng, chỗ trống, và mục rules từng tầng = lỗi theo QUY TẮC MẶT BẰNG NHÀ THẬT ([!] = không thực tế: bếp ra mặt tiền, sảnh / hành lang thừa, WC quá to / quá nhỏ, phòng ngủ không cửa sổ, chân / đầu thang mở vào phòng hay sát tường…). Còn lỗi [!] thì KHÔNG vẽ được (ok = false) — sửa hết rồi mới vẽ.", Obj(
                "lot!", Arr("number", "[rộng mặt tiền, sâu] mm"),
                "floors!", ArrO("tầng 1 → trên cùng", Obj("rooms!", ArrO("phòng", RoomSpec),
                    "doors", ArrO("cửa (bỏ trống + auto_doors: máy tự đặt)", DoorSpec),
                    "h", P("number", "cao tầng (mm)"), "tum", P("boolean", "tầng tum (chỉ tầng cuối)"),
                    "program", P("string", "chương trình tầng để kiểm đủ phòng, vd. \"pn:2,wc:2,khepkin\" (như dalmerix_mbtd_propose)"))),
                "stairs", ArrO("thang bộ (xuyên tầng)", Obj(
                    "type!", P("string", "T0 1 vế | T1 2 vế thẳng | T2 chữ L | T3 chữ U | T4 3 vế | T5 quanh thang máy | T6 tròn"),
                    "rect", Arr("number", "[x0, y0, x1, y1] khung thang theo tim tường"),
                    "at", Arr("number", "[x, y] tâm (khung tự tính)"),
                    "up", P("string", "hướng đi lên vế 1: \"+y\" (vào sâu, mặc định) | \"-y\" | \"+x\" | \"-x\""),
                    "mirror", P("boolean", "quay phải"),
                    "flight", P("number", "rộng vế"), "steps", P("number", "số bậc"), "turn", P("number", "0 chiếu nghỉ | 1 bậc quạt"),
                    "winders", P("number", "số bậc quạt chỗ quay (turn 1; mặc định 5, lô 4 m 7–9)"),
                    "shaft", Arr("number", "T5: hố thang máy [rộng, sâu] ngoài tường (mặc định [1500, 1500])"),
                    "under", P("string", "ô gầm thang tầng 1: \"WC:x0,y0,x1,y1;KHO:x0,y0,x1,y1\" (mm so với góc rect, theo tim tường; giữ nguyên như dalmerix_mbtd_propose trả)"),
                    "tread", P("number", "mặt bậc (mặc định 260)"), "landing", P("number", "chiếu nghỉ"), "gap", P("number", "khe giữa hai vế"),
                    "fit", P("boolean", "false = giữ đúng khung + thông số (layout của dalmerix_mbtd_propose); mặc định máy nới khung cho vừa bậc"))),
                "shafts", ArrO("thang máy TM / giếng trời GT (xuyên tầng)", Obj(
                    "kind!", P("string", "TM | GT"), "rect!", Arr("number", "[x0, y0, x1, y1]"))),
                "auto_doors", P("boolean", "máy tự đặt cửa theo phòng (cửa khai trong doors thay cửa máy cùng chỗ)"),
                "h1", P("number", "cao tầng 1 (mặc định 3600)"), "hn", P("number", "cao tầng lầu (mặc định 3300)"),
                "walls", Arr("number", "[dày tường bao, dày tường ngăn] (mặc định [220, 110])"),
                "columns", P("boolean", "lưới cột tự động"),
                "neoclassical", P("boolean", "mặt đứng tân cổ điển"),
                "roof", P("number", "0 mái bằng | 1 Nhật | 2 Thái | 3 Mansard"),
                "gable", P("boolean", "mái đầu hồi"),
                "draw", Obj("furniture", P("boolean", "nội thất tự động (mặc định có)"), "labels", P("boolean", null), "dim", P("boolean", null), "axes", P("boolean", null),
                    "sections", P("number", "số mặt cắt tự đặt 0–4 (mặc định 2)"), "elevations", P("number", "0 | 1 mặt tiền | 2 + mặt sau | 4 bốn mặt"), "steps", P("boolean", "tam cấp")),
                "at", Arr("number", "[x, y] điểm đặt góc trái mặt tiền tầng 1 (mặc định bên phải bản vẽ)"),
                "check_only", P("boolean", "chỉ kiểm tra, không vẽ"),
                "accept_rules", P("boolean", "vẫn vẽ dù còn lỗi [!] theo quy tắc — CHỈ khi người dùng nói rõ muốn giữ đúng như vậy")), 960000);
            // Here floors is an array of plain strings, one program per floor, rather than the
            // object records that dalmerix_mbtd takes. According to the description, its layouts
            // are meant to be fed back into dalmerix_mbtd.
            A("dalmerix_mbtd_propose", "autocad", "dalmerix_mbtd_propose", "AutoCAD (Dalmerix): máy Dalmerix tự xếp mặt bằng nhà ống / nhà phố theo lô + chương trình từng tầng (bộ mẫu lõi thang rút từ nhà thật, chấm điểm, kiểm quy tắc) → các phương án (xếp ít lỗi quy tắc trước), mỗi phương án có layout ĐÚNG dạng đầu vào dalmerix_mbtd + rules + một ảnh PNG cả các phương án (mặt tiền ở dưới). Dùng trước khi tự xếp phòng: chọn phương án hợp ý người dùng, sửa ít (đổi phòng, nới kích thước, thêm cửa) rồi dalmerix_mbtd check_only → vẽ. Không đụng bản vẽ. CHỈ gọi khi đã có chương trình từng tầng người dùng xác nhận (chưa có thì hỏi trước, kèm đề xuất mặc định). Chương trình tầng (chuỗi, cách dấu phẩy): khach, bep, beprieng, tho, shc (sinh hoạt chung), bancong, giat, kho, sthuong, khepkin (phòng ngủ có WC riêng), tum, pn:n, wc:n, xe:0|1|2 (2 = gara ô tô).", Obj(
                "lot!", Arr("number", "[rộng mặt tiền, sâu] mm"),
                "floors!", Arr("string", "chương trình từng tầng từ tầng 1, vd. [\"khach,bep,wc:1,xe:1\", \"pn:2,wc:2,khepkin,bancong\", \"pn:2,wc:2,khepkin\", \"tum,tho,giat,sthuong\"]"),
                "front", P("number", "lùi trước / sân trước (mm, mặc định 0)"),
                "rear", P("number", "lùi sau (mm)"),
                "lift", P("boolean", "có thang máy"),
                "stair", P("string", "auto | u (chữ U dọc nhà) | ngang (chữ U quay ngang) | thang (thẳng dọc tường)"),
                "well", P("string", "auto | co | khong (giếng trời)"),
                "h1", P("number", "cao tầng 1"), "hn", P("number", "cao tầng lầu"),
                "walls", Arr("number", "[tường bao, tường ngăn]"),
                "count", P("number", "số phương án trả về (1–6, mặc định 3)"),
                "image", P("boolean", "kèm ảnh PNG (mặc định có)")), 120000);
            // Forwarded to the "undo" bridge command. Run fills in no default for steps; the
            // dictionary goes through as given.
            A("acad_undo", "autocad", "undo", "AutoCAD: lùi (Undo) n bước — mỗi lần acad_run_lisp / acad_command là một bước.",
                Obj("steps", P("number", "số bước (mặc định 1)")), 60000);
            A("acad_cancel", "autocad", "cancel", "AutoCAD: hủy lệnh / LISP đang chạy (như bấm Esc) — dùng khi công cụ trả WAITING mà người dùng muốn bỏ.", Obj(), 15000);

            // --- SketchUp ---
            A("su_info", "sketchup", "info", "SketchUp: thông tin mô hình đang mở — tên tệp, đơn vị, khung bao (mm), số group / component / mặt / cạnh, tag, vật liệu, cảnh (scene), camera, số đối tượng đang chọn.", Obj(), 30000);
            // parent, and the ids of su_select, are persistent_id numbers. They play the role that
            // handle strings play for the acad tools.
            A("su_entities", "sketchup", "entities", "SketchUp: liệt kê đối tượng (group / component / mặt / cạnh…) ở cấp đang mở hoặc bên trong một group / component (id = persistent_id), kèm tên, định nghĩa, tag, vật liệu, khung bao mm, vị trí.",
                Obj("parent", P("number", "persistent_id của group / component để xem bên trong (bỏ trống = cấp đang mở)"),
                    "types", P("string", "lọc loại, vd. \"Group,ComponentInstance\" hoặc \"Face\""),
                    "tag", P("string", "lọc theo tên tag (layer), * ?"),
                    "name", P("string", "lọc theo tên / tên định nghĩa chứa chuỗi"),
                    "limit", P("number", "tối đa (mặc định 100)"),
                    "offset", P("number", "bỏ qua n đầu")), 60000);
            A("su_selection", "sketchup", "selection", "SketchUp: các đối tượng người dùng đang chọn kèm thông tin.", Obj("limit", P("number", "tối đa (mặc định 200)")), 30000);
            A("su_select", "sketchup", "select", "SketchUp: chọn các đối tượng theo persistent_id cho người dùng thấy; zoom = true thì phóng tới.",
                Obj("ids!", Arr("number", "persistent_id"), "zoom", P("boolean", "phóng tới")), 30000);
            // zoom_extents is a boolean here, whereas acad_screenshot takes zoom as a string plus
            // an optional window.
            A("su_screenshot", "sketchup", "screenshot", "SketchUp: chụp ảnh khung nhìn hiện tại (PNG). zoom_extents = true để chụp toàn mô hình (camera được trả lại sau khi chụp).",
                Obj("zoom_extents", P("boolean", "chụp toàn mô hình"), "width", P("number", "rộng px (mặc định 1280)"), "height", P("number", "cao px (mặc định 800)")), 60000);
            // Same timeout rule as acad_run_lisp, except that "sketchup" tools get no extra 60000
            // ms. A timeout of 120 seconds becomes 135000 ms, and no timeout leaves 900000 ms.
            A("su_run_ruby", "sketchup", "run_ruby", "SketchUp: chạy mã Ruby (SketchUp Ruby API) trong mô hình đang mở. Có sẵn biến model, ents (= model.active_entities), sel (= model.selection). Đơn vị bên trong là inch — luôn viết 1000.mm, 3.m. Cả đoạn là một bước Undo (lỗi thì tự hủy). Trả về giá trị cuối (inspect) + những gì puts in ra. Lưu / đóng / xóa tệp cần confirm = true.",
                Obj("code!", P("string", "mã Ruby"), "confirm", P("boolean", "người dùng đã đồng ý thao tác nhạy cảm"), "timeout", P("number", "giây (mặc định 120)")), 900000);
            A("su_presentation", "sketchup", "presentation", "SketchUp: tạo CẢNH TRÌNH BÀY cho nhà Dalmerix đã nhập (cho diễn họa / Enscape / D5): phối cảnh mặt tiền ngang mắt (đường đứng thẳng), phối cảnh góc cao, mặt đứng chính (song song), mặt bằng từng tầng (mặt cắt ngang cao 1,2 m nhìn từ trên). Cảnh cũ do Dalmerix tạo được thay.", Obj("floors", P("boolean", "kèm mặt bằng từng tầng (mặc định có)")), 120000);
            A("su_material_lib", "sketchup", "material_lib", "SketchUp: tìm vật liệu trong THƯ VIỆN VẬT LIỆU PBR 2K của Dalmerix (177 vật liệu: sơn, gạch – đá ốp, đá tự nhiên, gạch lát, sàn gỗ, gỗ nội thất, mái, ngoài trời, kim loại, vải – da, kính, sơn màu) theo từ khóa / nhóm. Dùng để đề xuất vật liệu rồi su_material_apply.", Obj("query", P("string", "từ khóa (không dấu cũng được), vd. \"travertine\", \"go oc cho\", \"gach bong\""), "group", P("string", "nhóm (vd. \"Đá tự nhiên\")"), "limit", P("number", "tối đa (mặc định 40)")), 30000);
            // lib is required. According to the description, leaving target empty applies the
            // material to the current selection instead of replacing a named material.
            A("su_material_apply", "sketchup", "material_apply", "SketchUp: áp vật liệu thư viện Dalmerix: target = tên vật liệu đang có trong mô hình (vd. \"DT Ốp đá\", \"DT Tường ngoài\") → thay ảnh PBR, GIỮ tên (Enscape / D5 nhận theo tên); bỏ trống target → gán cho mặt / nhóm người dùng đang chọn. Một bước Undo.", Obj("lib!", P("string", "tên (hoặc code) vật liệu thư viện từ su_material_lib"), "target", P("string", "tên vật liệu trong mô hình cần thay")), 60000);

            // --- SketchUp (bổ sung) ---
            A("su_import_mbtd", "sketchup", "import_mbtd", "SketchUp: nhập nhà từ file .mbtd của Dalmerix (extension Dalmerix MBTD — như Extensions › Dalmerix MBTD › Nhập nhà…). replace = thay nhà đã nhập từ cùng file. Thường dùng dalmerix_to_sketchup (tự lấy file liên kết của bản vẽ AutoCAD).", Obj(
                "path!", P("string", "đường dẫn .mbtd / .json"),
                "replace", P("boolean", "thay nhà cũ cùng file (mặc định có)")), 600000);
            // 30000 ms, half the acad_undo value. Run adds no extra wait because this is a
            // "sketchup" tool.
            A("su_undo", "sketchup", "undo", "SketchUp: lùi (Undo) n bước — mỗi lần su_run_ruby là một bước.", Obj("steps", P("number", "số bước (mặc định 1)")), 30000);
            // --- AutoCAD: agent phối hợp khi nhiều agent vẽ CÙNG bản vẽ ---
            var Agent = P("string", "tên agent ngắn (vd. \"tuong\", \"cua\", \"noi-that-pn1\") khi NHIỀU agent cùng vẽ một bản vẽ: các lệnh ghi xếp hàng chạy lần lượt (không bị từ chối; chờ quá 60 s mới báo lỗi); người dùng bật AINHAN thì AutoCAD hiện nhãn màu tên agent tại chỗ vừa vẽ. Agent con truyền agent ở MỌI lệnh ghi, không gọi acad_undo / acad_cancel (Undo chung cả bản vẽ). Bỏ trống = như thường.");
            // The "agent" property is added after every tool is built, and only to these names. A
            // writer tool registered after this loop, or missing from this set, has no agent
            // field. acad_undo, acad_cancel and dalmerix_mbtd are deliberately not in it.
            var writers = new System.Collections.Generic.HashSet<string> { "acad_run_lisp", "acad_command", "dalmerix_walls", "dalmerix_opening", "dalmerix_room", "dalmerix_furnish", "dalmerix_dim", "dalmerix_stair", "dalmerix_insert" };
            // td.Schema["properties"] is always present because every schema in L comes from Obj.
            // The same Agent dictionary object is stored under "agent" in each of the nine listed
            // tools.
            foreach (var td in L)
                if (writers.Contains(td.Name))
                    ((Dictionary<string, object>)td.Schema["properties"])["agent"] = Agent;
            // The list is returned only after the agent pass, so All never holds a writer schema
            // without the agent field.
            return L;
        }
        /// <summary>
        /// Initialised once by the static field initialiser. Find and Run read this same list, and
        /// nothing in this file changes it after Build returns.
        /// </summary>
        internal static readonly List<ToolDef> All = Build();

        internal static ToolDef Find(string name)
        {
            // Linear scan in registration order. The first tool whose name is exactly equal
            // (case-sensitive) wins, and null means the name is unknown.
            return System.Linq.Enumerable.FirstOrDefault(All, delegate(ToolDef t) { return t.Name == name; });
        }

        /// <summary>Chạy công cụ: trả danh sách content block (text / image) cho Claude.</summary>
        internal static List<object> Run(string name, Dictionary<string, object> args, out bool isError)
        {
            // isError starts false and becomes true in three cases: an ERR status from macro_run,
            // an ERR status in a bridge result, or any exception caught at the end. The returned
            // list is never null.
            isError = false;
            var outp = new List<object>();
            ToolDef t = Find(name);
            try
            {
                // An unknown name is thrown and caught below, so the caller gets one "LỖI: " text
                // block and isError set instead of an exception.
                if (t == null) throw new ArgumentException("không có công cụ " + name);
                // In-process tools are matched by exact name before any timeout work, and each one
                // returns its own list immediately.
                if (name == "apps") { outp.Add(Text(AppsText())); return outp; }
                if (name == "dalmerix_help") { outp.Add(Text(Help.Search(AiJson.Str(args, "query", "")))); return outp; }
                string rq;
                if (name == "dalmerix_rules")
                {
                    rq = AiJson.Str(args, "query", "").Trim();
                    // An empty or whitespace-only query returns the outline; any other query is
                    // searched only within that one document.
                    outp.Add(Text(rq == "" ? Help.Outline("QUY_TAC_BO_TRI.md") : Help.Search(rq, "QUY_TAC_BO_TRI.md")));
                    return outp;
                }
                if (name == "file_read")
                {
                    // args is replaced with an empty dictionary when null, and Attach.ForTool
                    // supplies every block for this tool.
                    outp.AddRange(Attach.ForTool(args ?? new Dictionary<string, object>()));
                    return outp;
                }
                // From here on a is used throughout, so the remaining tools and the bridge call
                // never receive a null argument dictionary.
                var a = args ?? new Dictionary<string, object>();
                if (name == "memory_list")
                {
                    // The result of Memory.List is serialised to JSON text. DocOf supplies the
                    // open document path, or "" when no saved document is found.
                    outp.Add(Text(AiJson.Write(Memory.List(DocOf(AiJson.Str(a, "app", ""))))));
                    return outp;
                }
                if (name == "memory_add")
                {
                    // scope defaults to "chung" when absent, which matches the default stated in
                    // the schema.
                    outp.Add(Text(Memory.Add(AiJson.Str(a, "text", ""), AiJson.Str(a, "scope", "chung"), DocOf(AiJson.Str(a, "app", "")))));
                    return outp;
                }
                if (name == "memory_remove")
                {
                    // The index arrives as a double and the cast truncates it toward zero: 2.9
                    // becomes 2, and a missing index becomes 0.
                    outp.Add(Text(Memory.Remove((int)AiJson.Num(a, "index", 0), AiJson.Str(a, "scope", "chung"), DocOf(AiJson.Str(a, "app", "")))));
                    return outp;
                }
                // ToSketchup builds its own list. Any exception it throws lands in the catch
                // below, the same as for the other tools.
                if (name == "dalmerix_to_sketchup") return ToSketchup(a);
                if (name == "macro_save")
                {
                    outp.Add(Text(Macros.Save(AiJson.Str(a, "name", ""), AiJson.Str(a, "app", ""),
                        AiJson.Str(a, "code", ""), AiJson.Str(a, "desc", ""))));
                    return outp;
                }
                if (name == "macro_list")
                {
                    string f = AiJson.Str(a, "app", "");
                    // With no app filter, both applications' lists are merged with the "autocad"
                    // macros first. With a filter, only that one list is returned. The second
                    // argument is passed as true in both branches.
                    var ml = f == ""
                        ? Macros.ForApp("autocad", true).Concat(Macros.ForApp("sketchup", true)).ToList()
                        : Macros.ForApp(f, true);
                    // An empty result gets a plain sentence instead of an empty JSON array.
                    outp.Add(Text(ml.Count == 0 ? "Chưa có nút nào." : AiJson.Write(ml)));
                    return outp;
                }
                if (name == "macro_remove")
                {
                    outp.Add(Text(Macros.Remove(AiJson.Str(a, "name", ""), AiJson.Str(a, "app", ""))));
                    return outp;
                }
                if (name == "macro_run")
                {
                    // Macros.Run's result is read as a JSON object. confirm defaults to false when
                    // the caller does not send it.
                    var mr = AiJson.Obj(Macros.Run(AiJson.Str(a, "name", ""), AiJson.Str(a, "app", ""),
                        AiJson.Bool(a, "confirm", false)));
                    // A status of "ERR" marks the call as failed, but the full result is still
                    // returned as text.
                    if (AiJson.Str(mr, "status", "") == "ERR") isError = true;
                    // Capped at 60000 characters, the same limit used for bridge results.
                    outp.Add(Text(Trim(AiJson.Write(mr), 60000)));
                    return outp;
                }

                // The tool's own TimeoutMs applies unless the call passes a positive timeout in
                // seconds, which replaces it with seconds × 1000 + 15000; "autocad" tools then get
                // 60000 more. acad_run_lisp with timeout 30 waits 30000 + 15000 + 60000 = 105000
                // ms and without it 960000 ms; su_run_ruby with timeout 30 waits 45000 ms.
                int tmo = t.TimeoutMs;
                double to = AiJson.Num(a, "timeout", 0);
                if (to > 0) tmo = (int)(to * 1000) + 15000;
                // The extra minute applies to every "autocad" bridge tool, including those whose
                // schema has no timeout field.
                if (t.App == "autocad") tmo += 60000;
                // The whole argument dictionary, including confirm, timeout and agent, is
                // forwarded; this method removes no keys before the call.
                object result = Bridges.Call(t.App, t.Bridge, a, tmo);
                var obj = AiJson.Obj(result);
                // A PNG payload becomes its own image content block ahead of the text block, and
                // its key is then removed from obj.
                if (obj != null && obj.ContainsKey("image_png_base64"))
                {
                    var img = new Dictionary<string, object>();
                    img["type"] = "image"; img["data"] = obj["image_png_base64"]; img["mimeType"] = "image/png";
                    outp.Add(img);
                    obj.Remove("image_png_base64");
                }
                // Only a result that reads as an object can flag an error; any other result is
                // reported as text with isError left false.
                if (obj != null && AiJson.Str(obj, "status", "") == "ERR") isError = true;
                const int CAD_CAP = 60000;
                // The text is serialised from result, and Trim caps it at CAD_CAP characters with
                // a note saying how many were cut.
                string body = AiJson.Write(result);
                outp.Add(Text(Trim(body, CAD_CAP)));
            }
            catch (Exception e)
            {
                // Any failure, whether in lookup, argument reading or the bridge call, adds one
                // error text block. Blocks already added, such as an image, stay in the list ahead
                // of it.
                isError = true;
                outp.Add(Text("LỖI: " + e.Message));
            }
            return outp;
        }

        /// <summary>Đường dẫn bản vẽ / mô hình đang mở (để lưu quy ước dự án) — app ghi rõ thì chỉ hỏi ứng dụng đó, không thì thử lần lượt.</summary>
        private static string DocOf(string app)
        {
            // Candidate order: only the named application when app is "sketchup" or "autocad",
            // otherwise "autocad" then "sketchup". An app string that matches neither key still
            // tries both, but gives up with "" at the first connected application that has no
            // saved path.
            foreach (string which in app == "sketchup" ? new[] { "sketchup" } : app == "autocad" ? new[] { "autocad" } : new[] { "autocad", "sketchup" })
            {
                try
                {
                    // Applications that Bridges.Pick does not return are skipped without a ping.
                    if (Bridges.Pick(which) == null) continue;
                    // Ping with an 8000 ms limit. A ping that throws is swallowed by the empty
                    // catch, and the next candidate is tried.
                    var p = AiJson.Obj(Bridges.Call(which, "ping", null, 8000));
                    // The path is read from "path", falls back to "doc", and finally to "".
                    string d = AiJson.Str(p, "path", AiJson.Str(p, "doc", ""));
                    // Only an absolute path counts, so a document name without a folder is not
                    // treated as a project location.
                    if (!String.IsNullOrEmpty(d) && System.IO.Path.IsPathRooted(d)) return d;
                    if (app != "") return "";                 // đã chỉ ứng dụng mà bản ấy không lưu
                }
                catch { }
            }
            return "";                                        // chạy ngoài bản vẽ
        }

        /// <summary>Dựng .mbtd đang liên kết của bản vẽ AutoCAD sang SketchUp đang mở.</summary>
        private static List<object> ToSketchup(Dictionary<string, object> a)
        {
            var outp = new List<object>();
            string file = AiJson.Str(a, "file", "");
            string docName = "";
            // With no file argument, the linked .mbtd is requested from the "autocad" bridge with
            // a 30000 ms limit. docName is filled only on this path, so an explicit file never
            // gets from_drawing.
            if (file == "")
            {
                var link = AiJson.Obj(Bridges.Call("autocad", "dalmerix_mbtd_link", null, 30000));
                file = AiJson.Str(link, "file", "");
                // The bridge's own hint, when present, becomes the error message; otherwise a
                // fixed sentence is used.
                if (file == "")
                    throw new InvalidOperationException(AiJson.Str(link, "hint",
                        "Bản vẽ chưa có nhà MBTD liên kết."));
                docName = AiJson.Str(link, "doc", "");
            }
            // The existence check runs for both an explicit file and a linked one, before anything
            // is sent to the 3D side.
            if (!File.Exists(file))
                throw new InvalidOperationException("Không thấy file " + file);
            // Pick returning null means no 3D bridge is connected. The thrown message carries the
            // menu path the user has to open.
            var sk = Bridges.Pick("sketchup");
            if (sk == null)
                throw new InvalidOperationException(
                    "Chưa kết nối SketchUp: mở SketchUp (có extension Dalmerix MBTD) → Extensions › Dalmerix MBTD › Trợ lý AI › Cầu nối AI (hoặc mở khung chat Trợ lý AI ở đó), rồi thử lại.");
            var p = new Dictionary<string, object>();
            // replace defaults to true when the call leaves it out.
            p["path"] = file; p["replace"] = AiJson.Bool(a, "replace", true);
            // A null or non-object import result is replaced with an empty dictionary so the
            // fields below can still be added.
            var r = AiJson.Obj(Bridges.Call("sketchup", "import_mbtd", p, 600000)) ?? new Dictionary<string, object>();
            // file, an optional from_drawing and a fixed note are added to whatever the import
            // returned, overwriting any keys with the same names.
            r["file"] = file;
            if (docName != "") r["from_drawing"] = docName;
            r["note"] = "3D theo file .mbtd (bố trí MBTD / khung kéo thả) — nét sửa tay trong bản vẽ AutoCAD không theo.";
            // The furniture hint is added only when stats is an object. Inside stats, a missing
            // furn counts as 0 and also triggers the hint.
            var stats = AiJson.Obj(AiJson.Get(r, "stats"));
            if (stats != null && AiJson.Num(stats, "furn", 0) == 0)
                r["hint"] = "File .mbtd chưa có đồ nội thất (nội thất tự động của AutoCAD không lưu vào file) — muốn có đồ trong 3D: mở khung kéo thả MBTD, đặt đồ vào các phòng rồi Lưu file, sau đó dựng 3D lại (thay nhà cũ tại chỗ).";
            // ảnh kiểm tra 3D
            try
            {
                // The screenshot is best effort: zoom to extents at 1280 × 800. Any failure is
                // swallowed so that the import result is still returned.
                var sp = new Dictionary<string, object>();
                sp["zoom_extents"] = true; sp["width"] = 1280; sp["height"] = 800;
                var sr = AiJson.Obj(Bridges.Call("sketchup", "screenshot", sp, 60000));
                if (sr != null && sr.ContainsKey("image_png_base64"))
                    outp.Add(new Dictionary<string, object> { { "type", "image" }, { "data", sr["image_png_base64"] }, { "mimeType", "image/png" } });
            }
            catch { }
            // The text block is inserted at index 0, so the result JSON always comes before the
            // optional image.
            outp.Insert(0, Text(AiJson.Write(r)));
            return outp;
        }

        private static string AppsText()
        {
            // Each discovered application is pinged in turn with a 5000 ms limit, so the
            // worst-case wait grows by five seconds per application.
            var infos = Bridges.Discover();
            if (infos.Count == 0) return "Chưa có ứng dụng nào kết nối. AutoCAD: gõ TROLYAI (hoặc AINOI → Bat). SketchUp: Extensions > Dalmerix MBTD > Trợ lý AI.";
            var sb = new System.Text.StringBuilder();
            foreach (var i in infos)
            {
                sb.Append(i.Label).Append(" — ").Append(i.Product);
                try
                {
                    var pong = AiJson.Obj(Bridges.Call(i.App, "ping", null, 5000));
                    // doc falls back to a "no file open" placeholder, and a true busy flag adds a
                    // running-command marker.
                    sb.Append(" — ").Append(AiJson.Str(pong, "doc", "(chưa mở tệp)"));
                    if (AiJson.Bool(pong, "busy", false)) sb.Append(" — đang chạy lệnh");
                }
                catch (Exception ex)
                {
                    // A ping failure is written into that application's line instead of stopping
                    // the listing.
                    sb.Append(" — không trả lời: ").Append(ex.Message);
                }
                sb.Append('\n');
            }
            // TrimEnd removes the newline left after the last line.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Shape of a text content block: {"type": "text", "text": s}. The image blocks built in
        /// this file use "type", "data" and "mimeType" instead.
        /// </summary>
        internal static Dictionary<string, object> Text(string s)
        {
            var d = new Dictionary<string, object>();
            d["type"] = "text"; d["text"] = s; return d;
        }

        /// <summary>
        /// Worked example: a 60010-character body with n = 60000 keeps the first 60000 characters
        /// and appends "…(cắt bớt 10 ký tự)". A string of exactly n characters is returned
        /// unchanged. Lengths count .NET chars, which are UTF-16 units.
        /// </summary>
        internal static string Trim(string s, int n)
        {
            if (s.Length > n) return s.Substring(0, n) + "…(cắt bớt " + (s.Length - n) + " ký tự)";
            return s;
        }

        /// <summary>Tên công cụ bỏ prefix MCP cho gọn log.</summary>
        internal static string Short(string name)
        {
            // 15 is the length of "mcp__dalmerix__". Names without that prefix come back unchanged.
            return name.StartsWith("mcp__dalmerix__") ? name.Substring(15) : name;
        }
    }
}
