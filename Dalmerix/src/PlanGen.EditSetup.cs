/*
 * Names the rooms of a generated plan, writes a short text description of a stair variant, and
 * builds or changes the editable setup (PgEdit) around a chosen stair core. Number works in passes
 * over every floor: parking and garden tags, merging side cells into touching rooms of the same
 * kind, then numbering bedrooms and WCs, then copying room names onto openings. On the edit side,
 * EdPrep picks a default flight width, EdVariant sizes the stair for a template letter, and
 * TplAlts supplies per-floor core alternatives. EdCores lists the core keys that fit; EditNew,
 * EditRecore and EditFrom parse or rebuild those keys and set Floors, CoreLen and the core
 * position Yc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TorvoLia
{
    /// <summary>Chỉnh sửa phương án: tùy chỉnh từng mặt tiền, lùi sau, chọn lõi khác.</summary>
    public static partial class PlanGen
    {
        /// <summary>Đánh tên phòng: để xe, tiểu cảnh, gộp ô liền nhau cùng loại, số phòng ngủ / WC, tên phòng hai bên cửa.</summary>
        static void Number(PgPlan p, PgOpt o)
        {
            // The bedroom counter is shared by all floors, so numbers continue upward from floor
            // to floor; the WC counter is reset on each floor.
            int pn = 1;
            // The parking tag is added only when the first level asks for parking and the ground
            // floor has no XE or GARA cell and no cell whose name already mentions parking.
            if (o.Levels.Count > 0 && o.Levels[0].Park == 1 && p.Floors.Count > 0
                && !p.Floors[0].Cells.Any(c => c.Kind == "XE" || c.Kind == "GARA" || (c.Name ?? "").ToLowerInvariant().Contains("để xe")))
            {
                // The tag goes on the front yard if there is one, else on the living room; with
                // neither, nothing is tagged.
                var host = p.Floors[0].Cells.FirstOrDefault(c => c.Kind == "SAN") ?? p.Floors[0].Cells.FirstOrDefault(c => c.Kind == "KHACH");
                if (host != null) host.Name += " + để xe";
            }
            // Bounded by both counts, so floors beyond the option levels are never touched.
            for (int i = 0; i < p.Floors.Count && i < o.Levels.Count; i++)
            {
                if (!o.Levels[i].Garden) continue;
                var cells = p.Floors[i].Cells;
                // Preference order is light well, then front yard, then rear yard; with none of
                // them a note is added to the floor.
                var g = cells.FirstOrDefault(c => c.Kind == "GT")
                        ?? cells.FirstOrDefault(c => c.Kind == "SAN") ?? cells.FirstOrDefault(c => c.Kind == "SANSAU");
                if (g != null) g.Name += " + tiểu cảnh";
                else p.Floors[i].Notes.Add("Không có giếng trời / sân cho non bộ");
            }
            foreach (var f in p.Floors)
                foreach (var e in f.Cells.Where(c => c.Ext))
                {
                    // Each Ext cell folds into the largest non-Ext cell of the same kind that
                    // touches it: its area goes to the host's Extra and its name is blanked, which
                    // later passes treat as already merged.
                    var h = f.Cells.Where(c => !c.Ext && c.Kind == e.Kind && Touch(c, e)).OrderByDescending(c => c.Area).FirstOrDefault();
                    if (h != null) { h.Extra += e.Area; e.Name = ""; }
                }
            foreach (var f in p.Floors)
                foreach (var kk in new[] { "KHACH", "ANBEP", "SHC", "AN" })
                {
                    // Sorted by area, so k[0] is the largest cell of that kind; only cells
                    // touching k[0] directly are merged into it.
                    var k = f.Cells.Where(c => c.Kind == kk && !c.Ext).OrderByDescending(c => c.Area).ToList();
                    for (int l = 1; l < k.Count; l++)
                        if (k[l].Name != "" && Touch(k[0], k[l])) { k[0].Extra += k[l].Area; k[l].Name = ""; }
                }
            foreach (var f in p.Floors)
            {
                // Names of Named cells on every floor, trimmed and upper-cased, so a hand-set
                // "Phòng ngủ 2" makes unnamed rooms take 1, 3, 4… regardless of letter case.
                var used = new HashSet<string>(p.Floors.SelectMany(ff => ff.Cells)
                    .Where(c => c.Named && c.Name != null).Select(c => c.Name.Trim().ToUpperInvariant()));
                // Ordered by Y0, so numbers follow depth from the smallest Y onward.
                foreach (var r in f.Cells.Where(c => c.Kind == "PN" && !c.Ext && !c.Named).OrderBy(c => c.Y0))
                {
                    while (used.Contains(("Phòng ngủ " + pn).ToUpperInvariant())) pn++;
                    r.Name = "Phòng ngủ " + pn++;
                }
                int wc = 1;
                var wcs = f.Cells.Where(c => c.Kind == "WC" && !c.Ext).OrderBy(c => c.Y0).ToList();
                // WCs are numbered only when the floor has more than one, counting named ones; a
                // lone WC keeps its name.
                if (wcs.Count > 1)
                    foreach (var u in wcs.Where(c => !c.Named))
                    {
                        while (used.Contains(("WC " + wc).ToUpperInvariant())) wc++;
                        u.Name = "WC " + wc++;
                    }
            }
            foreach (var f in p.Floors)
                foreach (var w in f.Opens)
                {
                    // A null side of an opening is the outside.
                    w.RoomA = w.CA == null ? "ngoài" : w.CA.Name;
                    w.RoomB = w.CB == null ? "ngoài" : w.CB.Name;
                }
        }

        /// <summary>
        /// True when the cells share a vertical edge (within 1 unit) and overlap by more than 300
        /// in Y; e.g. Y 0–3000 against Y 2800–5000 overlaps only 200, so not beside.
        /// </summary>
        static bool Beside(PgCell a, PgCell b)
        {
            double ov = Math.Min(a.Y1, b.Y1) - Math.Max(a.Y0, b.Y0);
            return ov > 300 && (Math.Abs(a.X1 - b.X0) < 1 || Math.Abs(b.X1 - a.X0) < 1);
        }
        /// <summary>
        /// Like Beside but in both directions: a shared horizontal edge with more than 300 overlap
        /// in X also counts; corner contact or a short overlap does not.
        /// </summary>
        static bool Touch(PgCell a, PgCell b)
        {
            bool w = Math.Min(a.X1, b.X1) - Math.Max(a.X0, b.X0) > 300;
            bool d = Math.Min(a.Y1, b.Y1) - Math.Max(a.Y0, b.Y0) > 300;
            return (w && (Math.Abs(a.Y1 - b.Y0) < 1 || Math.Abs(b.Y1 - a.Y0) < 1)) ||
                   (d && (Math.Abs(a.X1 - b.X0) < 1 || Math.Abs(b.X1 - a.X0) < 1));
        }

        /// <summary>Mô tả ngắn cho bản phương án.</summary>
        static string Summary(PgPlan p, Variant v)
        {
            var sb = new StringBuilder();
            // Computed once because both the template and the non-template wording can mention an
            // under-stair WC.
            bool underWc = p.Floors.Any(f => f.Cells.Any(c => c.Under && c.Kind == "WC"));
            // Template variants get a one-line name built from the template and return early.
            if (v.Tpl != null)
            {
                sb.Append(TplName(v.Tpl)
                    + (v.Tpl == "C" && p.Floors.Any(f => f.Cells.Any(c => c.Kind == "TM")) ? " + thang máy cạnh thang" : "")
                    + (v.Mirror ? " (thang bên phải)" : " (thang bên trái)")
                    + (underWc ? ", WC gầm thang" : "")
                    + (v.Well ? ", giếng trời" : "")
                    + (v.Sk == "UQ" ? ", bậc quạt" : ""));
                return sb.ToString();
            }
            sb.Append((v.Sk == "I" ? "Thang thẳng dọc tường " : v.Sk == "UQ" ? "Thang chữ U bậc quạt " : "Thang chữ U ") + (v.Mirror ? "bên phải" : "bên trái"));
            sb.Append(v.Entry > 0 ? ", lên thang từ phía trước" : ", lên thang từ phía sau");
            // CORE switches to the under-stair wording when any floor has an Under WC; any
            // unlisted WcAt value gives the WC-plus-laundry-at-back wording.
            sb.Append(v.WcAt == "UNDR" ? ", WC gầm thang" : v.WcAt == "CORE" ? (underWc ? ", WC gầm thang" : ", WC cạnh thang") :
                      v.WcAt == "BACK" ? ", WC sau thang" : v.WcAt == "REAR" ? ", WC cạnh phòng cuối" : ", WC + giặt cuối nhà");
            var f1 = p.Floors.Count > 0 ? p.Floors[0] : null;
            if (f1 != null && f1.Cells.Any(c => c.Kind == "ANBEP" && f1.Cells.Any(t => t.Kind == "THANG" && Beside(c, t)))) sb.Append(", bếp cạnh thang");
            if (f1 != null && f1.Cells.Any(c => c.Kind == "KHACH" && f1.Cells.Any(t => t.Kind == "THANG" && Beside(c, t)))) sb.Append(", khách cạnh thang");
            sb.Append(v.Well ? ", có giếng trời" : "");
            // Needs at least two floors, and every floor must reach depth p.D and have a THANG
            // cell ending there (within 1); a floor with no cells rules it out.
            if (p.Floors.Count > 1 && p.Floors.All(f => f.Cells.Count > 0 && Math.Abs(f.Cells.Max(c => c.Y1) - p.D) < 1 && f.Cells.Where(c => c.Kind == "THANG").Any(c => Math.Abs(c.Y1 - p.D) < 1)))
                sb.Append(", thang cuối nhà");
            return sb.ToString();
        }

        // ===================== CHỈNH SỬA =====================
        /// <summary>Tên mô-đun → tên hiển thị trong panel chỉnh sửa.</summary>
        public static string EdName(string u)
        {
            // The EdModules table wins over the fixed cases; each entry holds key, display name
            // and group letter.
            foreach (var d in EdModules) if (d[0] == u) return d[1];
            switch (u)
            {
                case "SAN": return "Sân trước";
                case "THONGT":
                case "THONG": return "Khoảng lùi";
                case "SANHTM": return "Sảnh thang máy";
                case "PNEo": return "PN + WC riêng phía ngoài";
            }
            return u;
        }
        /// <summary>Nhóm của mô-đun trong danh mục chỉnh sửa.</summary>
        public static char EdGroup(string u)
        {
            // These fixed groups are checked before the table, the reverse of EdName's order;
            // unknown modules fall into group 'P'.
            if (u == "SAN" || u == "THONGT" || u == "THONG") return 'L';
            if (u == "SANHTM") return 'I';
            foreach (var d in EdModules) if (d[0] == u) return d[2][0];
            return 'P';
        }
        /// <summary>
        /// Maps a band id to a module code: "xe" becomes GARA when its first cell is GARA, "khach"
        /// with more than one cell becomes KB, and unknown ids give null.
        /// </summary>
        static string ModOfBand(Band b)
        {
            switch (b.Id)
            {
                case "san": return "SAN";
                case "thongt": return "THONGT";
                case "sthuong": return "STHUONG";
                case "bancong": return "BAL";
                case "gara": return "GARA";
                case "xe": return b.Cells.Count > 0 && b.Cells[0].K == "GARA" ? "GARA" : "XE";
                case "khachxe": return "KHACHXE";
                case "khach": return b.Cells.Count > 1 ? "KB" : "KHACH";
                case "sanh": return "SANH";
                case "sanhtm": return "SANHTM";
                case "sansau": return "SANSAU";
                case "phoi": return "PHOI";
                case "thong": return "THONG";
                case "logia": return "LOGIA";
            }
            return null;
        }
        static string EdCode(string u, bool laund, bool store)
        {
            // Both laundry and storage keep GK, no laundry gives KHO whatever store is, laundry
            // alone gives GIAT.
            if (u == "GK") return (laund && store) ? "GK" : !laund ? "KHO" : "GIAT";
            if (u == "SHCF") return "SHC";
            return u;
        }

        /// <summary>Chọn bề rộng vế thang mặc định theo lòng nhà khi chưa đặt.</summary>
        static PgOpt EdPrep(PgOpt o0)
        {
            // Works on the result of Clone and returns it, leaving o0 for callers that need the
            // original values.
            var o = o0.Clone();
            // Clear width between the two outer walls.
            double W = o.W - 2 * o.To;
            bool sk2 = o.Stair && o.Levels.Count > 1;
            // With a lift on a multi-level stair the flight is 700 below 4300 clear width,
            // otherwise 800.
            if (o.Flight <= 0 && o.Lift && sk2) o.Flight = W < 4300 ? 700 : 800;
            // Example W=2800: floor(1800/20)·10 = 900, capped to 800; W=2400 gives 700, raised to
            // 750; from 3000 on it is 900 below 4200 or when D < 12000, else 1000 below 5300, else
            // 1100.
            if (o.Flight <= 0)
                o.Flight = W < 3000
                    ? Math.Max(750, Math.Min(800, Math.Floor((W - 1000) / 20) * 10))
                    : W < 4200 || o.D < 12000 ? 900 : W < 5300 ? 1000 : 1100;
            return o;
        }
        /// <summary>Xếp 1 lõi (mẫu + thang + thang máy) theo lõi đã chọn.</summary>
        static Variant EdVariant(PgOpt o, string tp, bool mir, bool liftX)
        {
            double W = o.W - 2 * o.To;
            // Same template-to-kind mapping as SkOf.
            string sk = tp == "C" ? "UT" : tp == "F" ? "I" : tp == "G" ? "UL" : "U";
            // Light well only for B and F; LiftX only for C and only when the options have a lift.
            var v = new Variant { Tpl = tp, Mirror = mir, Entry = 1, WcAt = "TPL", Well = tp == "B" || tp == "F",
                LiftAt = "", Sk = sk, LiftX = liftX && tp == "C" && o.Lift, FillLand = true };
            if (sk == "I")
            {
                v.Sw = o.Flight;
                // Longer of the first-floor and typical-floor runs plus the arrival space, rounded
                // up to 50; e.g. 4610 becomes 4650.
                v.Ls = Math.Ceiling((Math.Max(RunI(o.H1, o.Flight), RunI(o.Hn, o.Flight)) + ArriveI) / 50) * 50;
            }
            else if (sk == "UT")
            {
                double sw, ls;
                // A UT stair that UtSize cannot fit makes the whole variant null, which callers
                // treat as a core that does not fit.
                if (!UtSize(o, W, out sw, out ls)) return null;
                v.Sw = sw;
                v.Ls = ls;
            }
            else if (sk == "UL")
            {
                // Two flights, the lift shaft and two inner walls side by side; rejected if less
                // than 900 is left beside them.
                v.Sw = 2 * o.Flight + LiftShaft + 2 * o.Ti;
                v.Ls = Math.Max(StairLenL(o.H1, o.Flight), StairLenL(o.Hn, o.Flight));
                if (W - v.Sw < 900) return null;
            }
            else
            {
                // Two flights plus a 100 gap, e.g. flight 900 gives 1900.
                v.Sw = 2 * o.Flight + 100;
                v.Ls = Math.Ceiling(Math.Max(StairLen(o.H1, o.Flight, false), StairLen(o.Hn, o.Flight, false)) / 50) * 50;
            }
            // Variant key adds kind, mirror (P/T) and well letters; it is not the menu core key
            // built in EdCores.
            v.Key = tp + sk + (mir ? "P" : "T") + "t" + (v.Well ? "G" : "-") + (v.LiftX ? "x" : "");
            return v;
        }
        /// <summary>Danh sách mọi lõi đặt được trên lô (khóa, tên hiển thị).</summary>
        public static List<KeyValuePair<string, string>> EdCores(PgOpt o0)
        {
            var res = new List<KeyValuePair<string, string>>();
            // No choices without a stair or with a single level.
            if (!o0.Stair || o0.Levels.Count <= 1) return res;
            // The current lift setting is tried first, so its cores head the list.
            foreach (bool lift in (o0.Lift ? new[] { true, false } : new[] { false, true }))
            {
                var o = o0.Clone();
                o.Lift = lift;
                var op = EdPrep(o);
                double W = op.W - 2 * op.To;
                var dsk = lift ? new[] { "C", "D", "G" } : new[] { "A", "B", "C", "E", "F", "H" };
                foreach (var tp in dsk)
                    foreach (bool lx in (tp == "C" && lift ? new[] { true, false } : new[] { false }))
                    {
                        var v = EdVariant(op, tp, false, lx);
                        if (v == null) continue;
                        var alts = TplAlts(op, v, v.Sw, v.Ls, W);
                        // A core is offered only if TplAlts gives an alternative for every level.
                        if (alts == null || alts.Any(a => a.Count == 0)) continue;
                        var nm = TplName(tp).Replace("Mẫu " + tp + ": ", "");
                        if (lift && tp == "C") nm += lx ? " + thang máy, có ô phòng cạnh" : " + thang máy sát tường";
                        else if (!lift && o0.Lift) nm += " (bỏ thang máy)";
                        // Menu key is template letter, "T" when a lift is used, "x" for the C core
                        // with rooms beside the lift, e.g. "CTx", "CT", "A"; EditRecore and
                        // EditNew parse it with IndexOf('T') > 0 and EndsWith("x").
                        res.Add(new KeyValuePair<string, string>(tp + (lift ? "T" : "") + (lx ? "x" : ""), nm));
                    }
            }
            return res;
        }
        static string SkOf(string tp)
        {
            return tp == "C" ? "UT" : tp == "F" ? "I" : tp == "G" ? "UL" : "U";
        }
        /// <summary>
        /// Builds a new Band and new Cs objects carrying id, limits, Wt, Out and each cell's K, W,
        /// Min, U, E.
        /// </summary>
        static Band CloneBand(Band b)
        {
            var nb = new Band(b.Id, b.Min, b.Tgt, b.Max) { Wt = b.Wt, Out = b.Out };
            foreach (var c in b.Cells)
            {
                var c2 = new Cs(c.K, c.W, c.Min) { U = c.U, E = c.E };
                nb.Cells.Add(c2);
            }
            return nb;
        }
        /// <summary>Đổi lõi của bố trí đang sửa (có thể kèm kích thước thang nhập tay); trả về lỗi hoặc null.</summary>
        public static string EditRecore(PgEdit e, string key, double sw, double ls)
        {
            if (e == null || string.IsNullOrEmpty(key)) return "Chưa có bố trí.";
            string tp = key.Substring(0, 1);
            bool lift = key.IndexOf('T') > 0;
            bool lx = key.EndsWith("x");
            string sk = SkOf(tp);
            // Starts from the options of the first layout when available, so repeated recores
            // don't stack changes.
            var o = (e.O0 ?? e.O).Clone();
            o.Lift = lift;
            double gw = 0;
            // Turns a typed stair size into a flight width per kind, e.g. U with sw=2100 gives
            // (2100−100)/2 = 1000; UT derives it from the length instead.
            if (sw > 0 && sk == "U") gw = (sw - 100) / 2;
            else if (sw > 0 && sk == "I") gw = sw;
            else if (sw > 0 && sk == "UL") gw = (sw - LiftShaft - 2 * o.Ti) / 2;
            else if (ls > 0 && sk == "UT") gw = (ls - 400) / 2;
            // Clamped to 700 (with lift) or 750 up to 1400 and rounded to 10, e.g. 1234 becomes
            // 1230.
            if (gw > 0) o.Flight = Math.Round(Math.Max(lift ? 700 : 750, Math.Min(1400, gw)) / 10) * 10;
            else if (o.Flight <= 0 && e.O != null && e.O.Lift == lift && e.O.Flight > 0
                     && (e.StairW > 0 || e.StairL > 0) && SkOf(e.Tpl) == sk) o.Flight = e.O.Flight;
            var op = EdPrep(o);
            double W = op.W - 2 * op.To;
            var v = EdVariant(op, tp, e.Mirror, lx);
            if (v == null) return "Lõi này không đặt được trên lô (thang quá rộng so với lòng nhà).";
            // A typed length can only lengthen the computed stair, never shorten it.
            if (ls > 0 && sk != "UT") v.Ls = Math.Max(v.Ls, Math.Round(ls / 10) * 10);
            if (sw > 0 && sk == "UT")
            {
                // Example: 21 risers gives n0=20, vc=ceil(5.5)=6, so with flight 900 the width
                // cannot go below 6·260+900 = 2460; a typed width can only narrow the computed one
                // down to that floor.
                int n0 = Math.Max(OddRisers(op.H1), OddRisers(op.Hn)) - 1, vc = Math.Max(3, (int)Math.Ceiling((n0 - 9) / 2.0));
                v.Sw = Math.Max(vc * 260 + op.Flight, Math.Min(v.Sw, Math.Round(sw / 10) * 10));
            }
            // Leaves room for a passage beside the stair at least ArriveI wide.
            if (W - v.Sw < ArriveI) return "Thang rộng quá: không còn lối đi cạnh thang (cần ≥ 0,75 m).";
            var alts = TplAlts(op, v, v.Sw, v.Ls, W);
            // Every edited floor must get at least one alternative, or the layout is left
            // unchanged.
            if (alts == null || alts.Count < e.Floors.Count || alts.Take(e.Floors.Count).Any(a => a.Count == 0))
                return "Không dựng được lõi này với kích thước thang đó trên lô.";
            bool same = e.CoreKey == key;
            string oldTp = e.Tpl;
            double oldYc = e.Yc;
            for (int i = 0; i < e.Floors.Count; i++)
            {
                // Prefers an alternative with no drop, else the first.
                var s = alts[i].FirstOrDefault(x => x.Drop == 0) ?? alts[i][0];
                e.Floors[i].Core = s.Core;
                // Per-floor core settings survive only when the same core key is chosen again.
                if (!same) e.Floors[i].CoreSet.Clear();   // đổi lõi → bỏ thiết lập lõi cũ
                if (i == 0) e.CoreLen = CoreBase(s, op);
            }
            e.V = v; e.O = op; e.Tpl = tp; e.Name = TplName(tp); e.CoreKey = key;
            e.StairW = sw; e.StairL = ls;
            double Ls = op.D - op.Front - op.Rear;
            // Core A sits at the back; leaving A puts the core 45% of the remaining depth (at
            // least 1000) behind the front, e.g. Front 3000, Ls 12000, CoreLen 4000 gives 6600;
            // otherwise the old position is kept but held 600 clear of front and back.
            if (tp == "A") e.Yc = op.D - e.CoreLen - (op.To - op.Ti / 2);
            else if (oldTp == "A") e.Yc = Math.Round((op.Front + Math.Max(1000, (Ls - e.CoreLen) * 0.45)) / 100) * 100;
            else e.Yc = Math.Max(op.Front + 600, Math.Min(op.D - op.Rear - e.CoreLen - 600, oldYc));
            return null;
        }
        /// <summary>Kích thước thang thực tế của lõi hiện tại (vế rộng Sw, ô dài Ls).</summary>
        public static void EdStairSize(PgEdit e, out double sw, out double ls)
        {
            // No edit, or V not a Variant, reports zero sizes.
            var v = e == null ? null : e.V as Variant;
            sw = v == null ? 0 : v.Sw; ls = v == null ? 0 : v.Ls;
        }
        /// <summary>Tóm tắt kích thước thang của phương án đang xem (m).</summary>
        public static string EdStairText(PgEdit e, PgPlan p)
        {
            // Takes the stair of the first floor that has one.
            var st = p == null ? null : p.Floors.Select(f => f.Stair).FirstOrDefault(x => x != null);
            if (st == null) return "";
            var ci = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");
            // Millimetres to metres with two decimals in Vietnamese format, e.g. 900 becomes
            // "0,90".
            Func<double, string> m = d => (d / 1000).ToString("0.00", ci);
            string s = "thang: vế " + m(st.Flight) + " m, ô thang " + m(st.X1 - st.X0) + " × " + m(st.Y1 - st.Y0) + " m";
            // Landing length is shown only for kind 3 with no turn and no winders across.
            if (st.Kind == 3 && st.Turn == 0 && !st.Across) s += ", chiếu nghỉ " + m(st.Land) + " m";
            if (st.Across) s += ", " + st.Winders + " bậc quạt";
            return s;
        }

        /// <summary>Dựng bố trí mới từ lõi chọn ở menu, kèm mô-đun mặt trước / sau mặc định.</summary>
        public static PgEdit EditNew(PgOpt o0, string core, bool mirror)
        {
            // Null when the key is empty, the core does not fit, or some level has no alternative.
            if (string.IsNullOrEmpty(core)) return null;
            var o = o0.Clone();
            o.Lift = core.IndexOf('T') > 0;
            var op = EdPrep(o);
            double W = op.W - 2 * op.To;
            string tp = core.Substring(0, 1);
            bool lx = core.EndsWith("x");
            var v = EdVariant(op, tp, mirror, lx);
            if (v == null) return null;
            var alts = TplAlts(op, v, v.Sw, v.Ls, W);
            if (alts == null) return null;
            var e = new PgEdit { Tpl = tp, Mirror = mirror, V = v, O = op, O0 = o, Name = TplName(tp), CoreKey = core };
            for (int i = 0; i < op.Levels.Count; i++)
            {
                var s = alts[i].FirstOrDefault(x => x.Drop == 0) ?? alts[i].FirstOrDefault();
                if (s == null) return null;
                var f = new PgEditFloor { Core = s.Core };
                var lv = op.Levels[i];
                // Default modules: front yard on the ground floor and setback above when Front >
                // 0, STHUONG in front and PHOI first at the rear on Tum levels, rear yard on the
                // ground floor and setback above when Rear > 0.
                if (i == 0 && op.Front > 0) f.Front.Add(new PgMod("SAN"));
                if (i > 0 && op.Front > 0) f.Front.Add(new PgMod("THONGT"));
                if (lv.Tum) f.Front.Add(new PgMod("STHUONG"));
                if (op.Rear > 0) f.Rear.Add(new PgMod(i == 0 ? "SANSAU" : "THONG"));
                if (lv.Tum) f.Rear.Insert(0, new PgMod("PHOI"));
                if (i == 0) e.CoreLen = CoreBase(s, op);
                e.Floors.Add(f);
            }
            double Ls = op.D - op.Front - op.Rear;
            // Same position rule as EditRecore for a new core.
            e.Yc = tp == "A" ? op.D - e.CoreLen - (op.To - op.Ti / 2)
                : Math.Round((op.Front + Math.Max(1000, (Ls - e.CoreLen) * 0.45)) / 100) * 100;
            return e;
        }

        /// <summary>Lấy thiết lập chỉnh sửa từ phương án đang xem.</summary>
        public static PgEdit EditFrom(PgPlan p)
        {
            // Null when the plan has no PlanSrc or no template.
            var ps = p == null ? null : p.Src as PlanSrc;
            if (ps == null || ps.V.Tpl == null) return null;   // phương án thang dọc tường: không chỉnh sửa
            var e = new PgEdit { V = ps.V, O = ps.O, O0 = ps.O, Yc = ps.Yc,
                Tpl = ps.V.Tpl, Mirror = ps.V.Mirror, Name = TplName(ps.V.Tpl),
                CoreKey = ps.V.Tpl + (ps.O.Lift ? "T" : "") + (ps.V.LiftX ? "x" : "") };
            for (int i = 0; i < p.Floors.Count; i++)
            {
                var s = p.Floors[i].Spec as FloorSpec;
                // Any floor without a spec or front-module list makes the whole result null.
                if (s == null || s.EdF == null) return null;    // phương án "nguyên mẫu": không chỉnh sửa
                var f = new PgEditFloor { Core = s.Core,
                    Front = s.EdF.Select(m => m.Clone()).ToList(), Rear = s.EdR.Select(m => m.Clone()).ToList() };
                if (i == 0) e.CoreLen = CoreBase(s, e.O);
                e.Floors.Add(f);
            }
            return e;
        }
    }
}
