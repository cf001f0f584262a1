/*
 * Turns a linked .mbtd house layout into regulation checks, a cost estimate and audit findings,
 * all returned as nested dictionaries of strings and numbers. Regulation and Estimate both start
 * from HouseOrNull, which loads a HouseInfo holding lot size and per-floor areas. Regulation lets
 * explicit arguments override the house values, then compares them with DensityTable, MinSetback
 * and MaxOverhang. Estimate multiplies each area by a conversion coefficient and prices the total.
 * AuditPlan adds plan-rule and stair findings into audit groups keyed by the codes in AuditDefs,
 * and only for codes that its on predicate enables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;

namespace TorvoLia
{
    internal static partial class AiDalmerix
    {
        private sealed class TextBox { public string H; public double X0, Y0, X1, Y1; public string T; }
        /// <summary>
        /// Each row holds five strings in the order described below, and the rows run from loi to
        /// canh_bao to goi_y. Only four rows name a fix code (dim_do, xoa_trung, xoa_rac, bylayer);
        /// an empty fix code means no automatic fix is named. The codes are the same keys AuditPlan
        /// passes to on and uses to index G.
        /// </summary>
        static readonly string[][] AuditDefs = new[] {
            // code, level ("loi" = fix before printing; "canh_bao" = heads-up; "goi_y" = optional tidying), message, fixcode, action for the AI
            new[]{"XREF_MISSING","loi","Xref không tìm thấy tệp","",  "XREF → Reload / chọn lại đường dẫn tệp."},
            new[]{"DIM_OVERRIDE","loi","DIM ghi số tay khác số đo","dim_do","Sửa: đưa về số đo thật (dim_do), hoặc vẽ lại đúng kích thước nếu số ghi tay mới đúng."},
            new[]{"DOOR_UNHOSTED","loi","Cửa chưa gắn vào tường","",  "Tường chưa khoét, khối lượng / DIM sai — lệnh GCUA chọn các cửa này để gắn và cắt tường."},
            new[]{"ROOM_NOBOUND","loi","Nhãn phòng mất đường biên","", "Diện tích không cập nhật — lệnh CNPH (cập nhật phòng) hoặc đặt lại nhãn phòng."},
            new[]{"WALL_NOQTY","canh_bao","Tường Dalmerix chưa có thông tin khối lượng","",  "KLKT bỏ sót — lệnh GCAO gán chiều cao / tầng / vật liệu cho các tường này."},
            new[]{"PLAN_RULES","canh_bao","Công năng mặt bằng chưa thực tế (theo file .mbtd)","", "Quy tắc nhà thật của MBTD — sửa trong khung kéo thả MBTD (MBTDNAP vẽ lại) hoặc nhờ Trợ lý sửa bố trí."},
            new[]{"STAIR","canh_bao","Cầu thang chưa thuận (cao bậc, 2h + b, bề rộng vế)","", "Sửa thông số thang (lệnh THANG / bảng thang): số bậc, mặt bậc, bề rộng vế."},
            new[]{"ROOM_SMALL","canh_bao","Phòng nhỏ dưới mức thường dùng","", "Phòng ngủ ≥ 9 m², WC ≥ 2,5 m², khách ≥ 12 m², bếp ≥ 5 m² (TCVN 4451 / nhà ở thực tế) — xem lại bố trí."},
            new[]{"TEXT_OVERLAP","canh_bao","Chữ đè lên nhau","",  "Bản in khó đọc — dời một trong hai chữ (Trợ lý dời giúp được)."},
            new[]{"DUPLICATE","canh_bao","Đối tượng trùng nhau (vẽ chồng)","xoa_trung","Sửa: xóa bản trùng, giữ một (xoa_trung) — như OVERKILL."},
            new[]{"TRASH","goi_y","Rác: nét dài 0, chữ rỗng","xoa_rac","Sửa: xóa (xoa_rac)."},
            new[]{"NOT_BYLAYER","goi_y","Màu gán thẳng (không ByLayer)","bylayer","In theo lớp không đồng nhất — sửa: đưa màu về ByLayer (bylayer)."},
            new[]{"PLAN_HINTS","goi_y","Gợi ý công năng (theo file .mbtd)","","Quy tắc mềm của MBTD (WC chồng tầng, hướng thang…) — cân nhắc."},
            new[]{"LAYER0","goi_y","Đối tượng vẽ trên lớp 0","",  "Nên chuyển sang lớp đúng (KT-…) — Trợ lý chuyển giúp được khi anh chỉ lớp."},
        };

        /// <summary>
        /// Numbers are formatted and converted with a '.' decimal point whatever the machine's
        /// locale, both in N1 and when xrecord values are read.
        /// </summary>
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        /// <summary>
        /// This caps only the handle lists built from the model-space scan; the fallback handles
        /// read from a stair xrecord have their own cap of 20.
        /// </summary>
        const int ShowItems = 30;  // handles listed per stair view in an audit item

        /// <summary>
        /// Maps upper-case room words, Vietnamese without diacritics or English, to one of five
        /// codes: PN, WC, BEP, KHACH, AN. The default comparer is ordinal and case-sensitive, so
        /// keys must match exactly.
        /// </summary>
        static readonly Dictionary<string, string> FurnKinds = new Dictionary<string, string> {
            {"PN","PN"},{"PHONG NGU","PN"},{"NGU","PN"},{"BEDROOM","PN"},
            {"WC","WC"},{"VE SINH","WC"},{"TAM","WC"},{"BATHROOM","WC"},
            {"BEP","BEP"},{"KITCHEN","BEP"},{"KHACH","KHACH"},{"PHONG KHACH","KHACH"},
            {"LIVING","KHACH"},{"AN","AN"},{"PHONG AN","AN"},{"DINING","AN"},
        };

        static readonly Dictionary<string, PgFree> pend = new Dictionary<string, PgFree>();
        static readonly Dictionary<string, Dictionary<string, object>> pendOpt = new Dictionary<string, Dictionary<string, object>>();

        // ---------- helpers ----------

        static readonly string[] RoomKinds = PlanGen.FreeModules.Select(m => m[0])
            .Where(k => !(k.Length == 2 && k[0] == 'T' && char.IsDigit(k[1])))
            .Concat(new[] { "WCR", "COR", "LOGIA", "THONG" }).ToArray();

        /// <summary>
        /// Each row is (lot area in m², maximum density in %), and the rows must stay in ascending
        /// lot order for MaxDensity's interpolation to work.
        /// </summary>
        static readonly double[,] DensityTable = new double[,] { {90, 100}, {100, 90}, {200, 70}, {300, 60}, {500, 50}, {1000, 40} };

        /// <summary>
        /// Returns a boxed value for the JSON output; Math.Round defaults to banker's rounding, so
        /// 2.345 becomes 2.34.
        /// </summary>
        static object R2(double v) { return Math.Round(v, 2); }

        // "4.5" for 4.5
        static string N1(double v) { return Math.Round(v, 1).ToString("0.#", CI); }

        // ---------- house measurement + regulation + estimate ----------
        // Reads a linked .mbtd and turns it into the numbers an AI needs: lot/footprint/floor
        // areas, per-floor balcony/terrace/void, height, and — per QCVN 01:2021 / Thông tư 01/2021 —
        // density, FAR, setback, overhang checks, plus a module-unit cost estimate.
        internal sealed class FloorInfo
        {
            /// <summary>
            /// When Tum is set, Estimate labels the floor "Tum" instead of "Tầng n".
            /// </summary>
            public int K; public string Title; public bool Tum;
            public double Z, H;
            /// <summary>
            /// These are areas in m². Estimate adds Indoor and Porch together as indoor floor, and
            /// the two void fields are split at 8 m².
            /// </summary>
            public double Indoor, Porch, Balcony, Terrace, Yard, VoidSmall, VoidBig;
            public double MinY = double.MaxValue;  // lowest footprint y (road side)
        }
        internal sealed class HouseInfo
        {
            public string File;
            public double W, D;                    // lot outer size (mm)
            public PgFree E; public PgPlan P;
            public double Footprint, Height, FloorArea; // m², mm (top floor), m²
            /// <summary>
            /// In Estimate, Roof &gt; 0 selects a pitched roof, and RoofStruct == 1 picks the
            /// steel-truss tile variant.
            /// </summary>
            public int Roof, RoofStruct;
            /// <summary>
            /// Kept in order from bottom to top: Estimate treats index 0 as the ground floor, which
            /// owns the yard, and the last entry as the floor under the roof.
            /// </summary>
            public readonly List<FloorInfo> F = new List<FloorInfo>();
            /// <summary>
            /// Converts mm² to m², so a 5000 × 20000 mm lot gives 100 m².
            /// </summary>
            public double LotArea { get { return W * D / 1e6; } }
        }
        /// <summary>
        /// Returns null either when no .mbtd is linked or when House throws; in the second case the
        /// error text goes into notes so the caller's output explains it. Regulation then carries
        /// on with the explicit arguments, while Estimate throws.
        /// </summary>
        static HouseInfo HouseOrNull(Dictionary<string, object> a, List<string> notes)
        {
            string f = LinkedFile(a);
            if (f == null) return null;
            try { return House(f); }
            catch (Exception e) { notes.Add("Không đọc được file .mbtd " + f + ": " + e.Message); return null; }
        }

        /// <summary>
        /// Interpolates linearly between table rows. For example, a 150 m² lot falls between (100,
        /// 90) and (200, 70): 90 − 20 × 50 / 100 = 80 %. Lots up to 90 m² get 100 %, and lots of
        /// 1000 m² or more get 40 %.
        /// </summary>
        internal static double MaxDensity(double lot)
        {
            // QCVN 01:2021 density cap — town-house projects (lot from 90 m² up), % of net lot area
            int n = DensityTable.GetLength(0);
            if (lot <= DensityTable[0, 0]) return DensityTable[0, 1];
            if (lot >= DensityTable[n - 1, 0]) return DensityTable[n - 1, 1];
            for (int i = 0; i + 1 < n; i++)
                if (lot <= DensityTable[i + 1, 0])
                {
                    double x0 = DensityTable[i, 0], x1 = DensityTable[i + 1, 0], y0 = DensityTable[i, 1], y1 = DensityTable[i + 1, 1];
                    return y0 - (y0 - y1) * (lot - x0) / (x1 - x0);
                }
            return DensityTable[n - 1, 1];
        }
        /// <summary>
        /// The height picks a column and the road width picks a row. For example, a 20 m height
        /// gives column 1, and an 18 m road gives row {0, 3, 4, 6}, so 3 m. Any height under 19 m
        /// gives 0, and on roads of 22 m or more only heights of 28 m and up need 6 m.
        /// </summary>
        internal static double MinSetback(double road, double height)
        {
            // QCVN 01:2021 / TT01/2021 setback from the Red Line by building height (m, to top floor) + road width (m)
            int c = height < 19 ? 0 : height < 22 ? 1 : height < 28 ? 2 : 3;
            double[] row = road < 19 ? new[] { 0.0, 3, 4, 6 } : road < 22 ? new[] { 0.0, 0, 3, 6 } : new[] { 0.0, 0, 0, 6 };
            return row[c];
        }
        internal static double MaxOverhang(double road)
        {
            // Roads under 7 m allow 0, 7–12 m allow 0.9, over 12 up to 15 m allow 1.2, and over 15
            // m allow 1.4. A road of exactly 12 m still gets 0.9.
            return road < 7 ? 0.0 : road > 15 ? 1.4 : road > 12 ? 1.2 : 0.9;
        }

        /// <summary>
        /// Explicit arguments win over house-derived values. A value of zero or less, or a negative
        /// setback, counts as not given.
        /// </summary>
        internal static object Regulation(Dictionary<string, object> a)
        {
            var notes = new List<string>();
            var h = HouseOrNull(a, notes);
            double lot = AiJson.Num(a, "lot_area", 0), fp = AiJson.Num(a, "footprint", 0), fl = AiJson.Num(a, "floor_area", 0);
            double height = AiJson.Num(a, "height", 0), road = AiJson.Num(a, "road", 0), side = AiJson.Num(a, "sidewalk", 0);
            double setback = AiJson.Num(a, "setback", -1);
            if (lot <= 0 && h != null) lot = h.LotArea;
            if (fp <= 0 && h != null) fp = h.Footprint;
            if (fl <= 0 && h != null) fl = h.FloorArea;
            // House height is stored in mm, while the regulation tables use metres.
            if (height <= 0 && h != null) height = h.Height / 1000.0;
            // Takes the lowest MinY over floors that have a footprint, subtracts half of h.E.O.To,
            // and clamps the result at 0 before converting mm to m. If no floor has a footprint,
            // DefaultIfEmpty makes the minimum 0.
            if (setback < 0 && h != null && h.F.Count > 0)
                setback = Math.Max(0, h.F.Where(f => f.MinY < double.MaxValue).Select(f => f.MinY).DefaultIfEmpty(0).Min() - h.E.O.To / 2) / 1000.0;
            // Lot area is the only required input; the message tells the AI which values to ask
            // the user for.
            if (lot <= 0) throw new InvalidOperationException("Chưa có số liệu lô đất: bản vẽ chưa liên kết file .mbtd — hỏi người dùng diện tích lô (lot_area, m²), diện tích chiếm đất (footprint), tổng diện tích sàn, chiều cao, lộ giới.");

            var checks = new List<object>();
            // Builds one check row. A null ok gives "cần kiểm", meaning manual review, true gives
            // "đạt", and false gives "VƯỢT". The note key is left out when the note is empty.
            Action<string, string, string, bool?, string> add = (name, val, lim, ok, note) =>
            {
                var c = new Dictionary<string, object> { { "muc", name }, { "thuc_te", val }, { "gioi_han", lim } };
                c["dat"] = ok == null ? "cần kiểm" : ok.Value ? "đạt" : "VƯỢT";
                if (!string.IsNullOrEmpty(note)) c["ghi_chu"] = note;
                checks.Add(c);
            };
            double md = MaxDensity(lot);
            // A tolerance of 0.05 percentage points avoids flagging values that display as equal.
            // For example, lot 100 with md 90 and fp 92 gives 92 > 90.05, so the note suggests
            // cutting 92 − 90 = 2 m².
            if (fp > 0) add("Mật độ xây dựng thuần", N1(fp / lot * 100) + " % (" + N1(fp) + " / " + N1(lot) + " m²)", "≤ " + N1(md) + " % (lô " + N1(lot) + " m²)", fp / lot * 100 <= md + 0.05, "Diện tích chiếm đất = phần nhà tầng 1 (kể cả hiên / chỗ để xe có mái, không kể sân)." + (fp / lot * 100 > md + 0.05 ? " Cần giảm khoảng " + N1(fp - md / 100 * lot) + " m² chiếm đất." : ""));
            else add("Mật độ xây dựng thuần", "chưa có diện tích chiếm đất", "≤ " + N1(md) + " %", null, null);
            // The floor-area ratio limit is a fixed 7, and this row appears only when a floor area
            // is known.
            if (fl > 0) add("Hệ số sử dụng đất", N1(fl / lot) + " lần (" + N1(fl) + " m² sàn)", "≤ 7 lần", fl / lot <= 7, "Tổng diện tích sàn các tầng (kể cả ban công, không kể sân thượng, mái, tầng hầm).");
            if (road > 0)
            {
                double sb = MinSetback(road, height);
                // A setback left at −1 (not given and no house) yields a null ok; the 0.005 m
                // tolerance absorbs rounding.
                add("Khoảng lùi so với chỉ giới đường đỏ", setback >= 0 ? N1(setback) + " m" : "chưa rõ", "≥ " + N1(sb) + " m (lộ giới " + N1(road) + " m, cao " + N1(height) + " m)", setback >= 0 ? (setback + 0.005 >= sb) : (bool?)null, sb == 0 ? "Nhà cao < 19 m được xây sát chỉ giới đường đỏ (nếu quy hoạch chi tiết không quy định khác)." : null);
                double mo = MaxOverhang(road);
                // Caps the table value at sidewalk − 1 m, floored at 0. For example, a 14 m road
                // gives 1.2, and a 2 m sidewalk lowers it to 1.0. The row's ok is always null
                // because the overhang must be checked on the drawing.
                double allowed = side > 0 ? Math.Min(mo, Math.Max(0, side - 1)) : mo;
                add("Ban công / ô văng / mái đua vươn ra ngoài chỉ giới đường đỏ", "kiểm trên bản vẽ", "≤ " + N1(allowed) + " m" + (side > 0 && allowed < mo ? " (vỉa hè " + N1(side) + " m − 1 m)" : ""), null, allowed <= 0 ? "Lộ giới < 7 m: KHÔNG được vươn ra ngoài chỉ giới đường đỏ." : "Chỉ từ độ cao 3,5 m trên mặt vỉa hè; phần vươn ra chỉ làm ban công, không che chắn thành lô gia / phòng; phần ngầm không vượt chỉ giới." + (side <= 0 ? " Còn phải nhỏ hơn bề rộng vỉa hè ít nhất 1 m (cho biết bề rộng vỉa hè để tính)." : ""));
            }
            else notes.Add("Chưa có lộ giới (bề rộng đường theo quy hoạch, m) — cần để kiểm khoảng lùi và độ vươn ban công.");
            // Height is reported only, with ok always null, because the limit comes from local
            // planning.
            if (height > 0) add("Chiều cao công trình", N1(height) + " m" + (h != null ? " (tới mặt sàn mái tầng trên cùng, chưa kể tường chắn mái / mái dốc)" : ""), "theo quy hoạch / quy định địa phương", null, "Số tầng, chiều cao tối đa, cao độ tầng 1 do quy hoạch chi tiết / quy định quản lý kiến trúc của địa phương quy định.");

            var r = new Dictionary<string, object>();
            r["co_so"] = "QCVN 01:2021/BXD (Thông tư 01/2021/TT-BXD) — nhà ở riêng lẻ (liền kề, biệt thự, nhà độc lập)";
            // The house block appears only when a .mbtd was read; each floor line merges Indoor
            // and Porch into the indoor figure.
            if (h != null) r["nha"] = new Dictionary<string, object> { { "file", h.File }, { "lo", N1(h.W / 1000) + " × " + N1(h.D / 1000) + " m = " + N1(h.LotArea) + " m²" }, { "so_tang", h.F.Count }, { "tang", h.F.Select(f => (object)(f.Title + ": trong nhà " + N1(f.Indoor + f.Porch) + " m², ban công " + N1(f.Balcony) + ", sân thượng " + N1(f.Terrace) + ", sân " + N1(f.Yard))).ToList() } };
            r["kiem_tra"] = checks;
            notes.Add("Số liệu theo tim tường của bố trí .mbtd — tham khảo; đối chiếu thông tin quy hoạch / giấy phép xây dựng và quy định riêng của địa phương (Hà Nội, TP.HCM… có quy định tầng cao, chiều cao tầng 1, khoảng lùi riêng).");
            r["luu_y"] = notes;
            return r;
        }

        /// <summary>
        /// Requires a linked house, since every row is built from per-floor areas, and the total is
        /// the sum of area × coefficient over all rows.
        /// </summary>
        internal static object Estimate(Dictionary<string, object> a)
        {
            var notes = new List<string>();
            var h = HouseOrNull(a, notes);
            if (h == null) throw new InvalidOperationException("Bản vẽ chưa liên kết file .mbtd (nhà vẽ bằng MBTD / khung kéo thả / Trợ lý) — chưa đọc được diện tích từng tầng. Hỏi người dùng diện tích sàn từng tầng rồi tự tính theo cùng hệ số.");
            string found = AiJson.Str(a, "foundation", "don").ToLowerInvariant();
            // "bang" gives 0.5, "coc" 0.4 and "be" 1.0; any other value, including the default
            // "don", falls back to 0.3 of the footprint.
            double fd = found == "bang" ? 0.5 : found == "coc" ? 0.4 : found == "be" ? 1.0 : 0.3;
            string fdName = found == "bang" ? "móng băng" : found == "coc" ? "móng cọc (chưa gồm ép / khoan cọc)" : found == "be" ? "móng bè" : "móng đơn";
            double deep = AiJson.Num(a, "basement_depth", 0);
            // Basement depth in metres maps to a coefficient; for example, 1.5 m gives 1.7. A
            // depth of zero or less adds no basement row.
            double basement = deep <= 0 ? 0 : deep <= 1.3 ? 1.5 : deep <= 1.7 ? 1.7 : deep <= 2 ? 2.0 : 2.5;
            // Unit prices in millions per m², with defaults of 3.6 for the rough shell and 6.0 for
            // turnkey.
            double pr = AiJson.Num(a, "price_rough", 3.6), pf = AiJson.Num(a, "price_full", 6.0);

            var items = new List<object>(); double tot = 0;
            // Accumulates qty × rate into tot. Rows are added even when the area is 0, so every
            // floor lists all five of its rows.
            Action<string, double, double, string> add = (name, qty, rate, note) =>
            {
                double eff = qty * rate; tot += eff;
                var it = new Dictionary<string, object> { { "hang_muc", name }, { "dien_tich_m2", R2(qty) }, { "he_so", rate }, { "dien_tich_quy_doi_m2", R2(eff) } };
                if (note != null) it["ghi_chu"] = note;
                items.Add(it);
            };
            double fp = h.Footprint;
            add("Móng (" + fdName + ")", fp, fd, null);
            if (basement > 0) add("Tầng hầm sâu " + N1(deep) + " m", fp, basement, null);
            for (int i = 0; i < h.F.Count; i++)
            {
                var f = h.F[i];
                // The label counts by list index, so a tum floor still consumes a floor number.
                string lv = f.Tum ? "Tum" : "Tầng " + (i + 1);
                add(lv + " — sàn trong nhà", f.Indoor + f.Porch, 1.0, null);
                add(lv + " — ban công / lô gia", f.Balcony, 1.0, null);
                add(lv + " — sân thượng / sân phơi (không mái)", f.Terrace, 0.5, null);
                add(lv + " — ô thông tầng / giếng trời ≤ 8 m²", f.VoidSmall, 1.0, null);
                add(lv + " — ô thông tầng / giếng trời > 8 m²", f.VoidBig, 0.5, null);
                // The yard is counted only on the ground floor, with a tiered rate. For example,
                // 30 m² gets 0.7, giving 21 m².
                if (i == 0 && f.Yard > 0) add("Sân trước / sau (lát nền, tường rào)", f.Yard, f.Yard < 20 ? 1.0 : f.Yard <= 40 ? 0.7 : 0.5, "sân < 20 m² 100 %, 20–40 m² 70 %, > 40 m² 50 %");
            }
            if (h.F.Count > 0)
            {
                // The roof is sized from the top floor's indoor plus porch area, not from the
                // footprint.
                var t = h.F[h.F.Count - 1]; double area = t.Indoor + t.Porch;
                if (h.Roof > 0) add(h.RoofStruct == 1 ? "Mái ngói kèo thép" : "Mái dốc BTCT dán ngói", area, h.RoofStruct == 1 ? 0.7 : 1.0, "theo diện tích mặt bằng tầng trên cùng");
                else add("Mái bằng BTCT (chống thấm, lát gạch)", area, 0.5, null);
            }
            var r = new Dictionary<string, object>();
            r["nha"] = h.File; r["lo"] = N1(h.W / 1000) + " × " + N1(h.D / 1000) + " m";
            r["hang_muc"] = items; r["tong_quy_doi_m2"] = R2(tot);
            // Both prices apply to the same converted total, and the amounts are rounded to whole
            // millions.
            r["phan_tho"] = new Dictionary<string, object> { { "don_gia_trieu_m2", pr }, { "thanh_tien_trieu", Math.Round(tot * pr) } };
            r["tron_goi"] = new Dictionary<string, object> { { "don_gia_trieu_m2", pf }, { "thanh_tien_trieu", Math.Round(tot * pf) } };
            r["luu_y"] = notes;
            // These notes still reach the output even though luu_y was assigned above, because the
            // result holds the same list instance.
            notes.Add("Hệ số quy đổi + đơn giá là mức tham khảo nhà thầu nhà phố VN hay dùng (phần thô ~3,4–3,8, trọn gói ~5,5–7 triệu / m², 2026) — sửa theo nhà thầu / quy ước của anh (price_rough, price_full, foundation, basement_depth).");
            notes.Add("Chưa gồm: ép / khoan cọc, tầng hầm chống thấm đặc biệt, thiết bị cao cấp, nội thất rời, cổng rào ngoài sân, xin phép, giám sát. Diện tích theo tim tường của bố trí .mbtd.");
            return r;
        }

        // ---------------- QUICK AUDIT (SOAT) ---------------------------------
        // Per-issue findings shown back to AI/assistant. Each has a level:
        //   loi       = fix before printing (lỗi nặng)
        //   canh_bao  = worth a look (cần lưu ý)
        //   goi_y     = optional tidying (tùy chọn)
        static void AuditPlan(Database db, Transaction tr, Dictionary<string, AuditGroup> G, Func<string, bool> on)
        {
            //   PLAN_RULES / PLAN_HINTS read the linked .mbtd's own plan rules (PlanRules.cs)
            //   STAIR     scans VNM_VIEWS for THANG entries and runs StairGen.Build
            // "Handles" a PLAN_RULES/PLAN_HINTS hit can't give (no omnipotent zone to outline)
            if (on("PLAN_RULES") || on("PLAN_HINTS"))
                try
                {
                    // Called with an empty argument dictionary, so no caller-supplied file is
                    // passed here.
                    string f = LinkedFile(new Dictionary<string, object>());
                    if (f != null)
                    {
                        HouseInfo h = House(f);
                        // Each hit goes to PLAN_RULES when Hard and to PLAN_HINTS otherwise,
                        // prefixed with the 1-based floor. These items carry no handles. G must
                        // already hold an entry for every enabled code, or the indexer throws. A
                        // failure is only logged, so the stair check still runs.
                        foreach (RuleHit hh in PlanRules.Check(h.P, h.E.O, false))
                        {
                            string code = hh.Hard ? "PLAN_RULES" : "PLAN_HINTS";
                            if (on(code)) G[code].Add(new AuditItem { Msg = "T" + (hh.Floor + 1) + " " + hh.Code + ": " + hh.Msg });
                        }
                    }
                }
                catch (Exception e) { RibbonUi.Log("AuditPlan: " + e.Message); }
            if (!on("STAIR")) return;
            try
            {
                DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                // A drawing without the VNM_VIEWS dictionary has no stair views to audit.
                if (!nod.Contains("VNM_VIEWS")) return;
                DBDictionary vn = (DBDictionary)tr.GetObject(nod.GetAt("VNM_VIEWS"), OpenMode.ForRead);
                Dictionary<string, List<string>> hmap = null;    // style id -> carrier handles, built lazily
                foreach (DBDictionaryEntry en in vn)
                {
                    Xrecord xr = tr.GetObject(en.Value, OpenMode.ForRead) as Xrecord;
                    if (xr == null || xr.Data == null) continue;
                    string kind = null; var jb = new System.Text.StringBuilder(); var hand = new List<string>();
                    // The first Text value is taken as the view kind. All XTextString pieces are
                    // concatenated into the spec text, and group-code 302 values are kept as
                    // fallback handles, at most 20.
                    foreach (TypedValue tv in xr.Data.AsArray())
                    {
                        if (tv.TypeCode == (int)DxfCode.Text && kind == null) kind = Convert.ToString(tv.Value, CI);
                        else if (tv.TypeCode == (int)DxfCode.XTextString) jb.Append(Convert.ToString(tv.Value, CI));
                        else if (tv.TypeCode == 302 && hand.Count < 20) hand.Add(Convert.ToString(tv.Value, CI));
                    }
                    if (kind != "THANG") continue;
                    string spec = StairShopCmds.FirstSpec(jb.ToString());
                    if (string.IsNullOrEmpty(spec)) continue;
                    var sp = StairShopCmds.ParseSpec(spec);
                    StairOut so;
                    // A stair whose spec fails to build is skipped silently instead of reported.
                    try { so = StairGen.Build(sp, 50); } catch { continue; }
                    var issues = new List<string>();
                    foreach (string w in so.Warn) issues.Add(w.TrimEnd('.'));
                    double rz = so.Hr, tw = so.Beff;
                    // Adds a soft note for risers above 175 mm up to 180 mm, on top of the
                    // warnings StairGen already produced.
                    if (rz > 175 && rz <= 180) issues.Add("bậc cao " + Math.Round(rz) + " mm (nhà ở nên ≤ 175)");
                    // Stairs with no issues produce no audit item.
                    if (issues.Count == 0) continue;
                    var item = new AuditItem { Msg = "Thang " + en.Key + " (" + so.N + " bậc, cao " + Math.Round(rz) + ", mặt " + Math.Round(tw) + "): " + string.Join("; ", issues.ToArray()) };
                    // The model-space scan runs at most once, and only when the first stair with
                    // issues appears. It maps the first VNM_VIEW xdata string of each entity,
                    // compared case-insensitively, to that entity's handles.
                    if (hmap == null)
                    {
                        hmap = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                        BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                        foreach (ObjectId id in ms)
                        {
                            Entity x = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            if (x == null) continue;
                            List<TypedValue> d = X(x, "VNM_VIEW");
                            if (d == null) continue;
                            string s = XS(d).FirstOrDefault(); if (string.IsNullOrEmpty(s)) continue;
                            List<string> lst; if (!hmap.TryGetValue(s, out lst)) hmap[s] = lst = new List<string>();
                            if (lst.Count < ShowItems) lst.Add(x.Handle.ToString());
                        }
                    }
                    List<string> fresh;
                    // Handles from the live scan keyed by the view name take priority. Otherwise
                    // the stored 302 handles are kept only if they parse as hex, such as "2A3F" =
                    // 10815, resolve in this database and are not erased. Any parse error drops
                    // that handle.
                    if (hmap.TryGetValue(en.Key, out fresh)) item.H.AddRange(fresh);
                    else item.H.AddRange(hand.Where(hx => { try { ObjectId o; return db.TryGetObjectId(new Handle(Convert.ToInt64(hx, 16)), out o) && !o.IsErased; } catch { return false; } }));
                    G["STAIR"].Add(item);
                }
            }
            catch (Exception e) { RibbonUi.Log("AuditStair: " + e.Message); }
        }

        // ---------------- FURNITURE (module library, NỘI THẤT) ---------------
        private sealed class LibEntry
        {
            public string Group, Block;
            public double W, H;
            /// <summary>
            /// Both lists start out empty rather than null.
            /// </summary>
            public List<string> States = new List<string>();
            public List<object> Params = new List<object>();
        }
    }
}
