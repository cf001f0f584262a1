/*
 * Turns assistant requests, given as parsed JSON dictionaries, into one-line AutoLISP expressions
 * that call vnm:ai-* helpers. It also holds two audit checks and the code that fixes groups found
 * by the last audit. Each *Code method reads keys through AiJson and rejects bad input with an
 * ArgumentException. Values are formatted through shared helpers: F for numbers, L and LPts for
 * points, Q for strings and B for booleans, so every value is written in LISP syntax. RoomCheck
 * and DimCheck add AuditItem entries to a group dictionary keyed by rule code, and the keys they
 * index must already exist. AuditFixCode only works after an audit of the same active document has
 * set LastAudit and LastAuditDoc.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace TorvoLia
{
    // DALMERIX — cầu nối cho assistant ngoài: soát bản vẽ, dựng bản vẽ tham số, chèn đối tượng thư viện
    // tham số. Các lệnh vẽ được trả về dưới dạng một dòng LISP gọi helper vnm:ai-*.
    internal static partial class AiDalmerix
    {
        // ---------------------------------------------------------------- AUDIT

        static void RoomCheck(Database db, Transaction tr, Entity e,
            Dictionary<string, AuditGroup> G, Func<string, bool> on)
        {
            var ed = X(e, "KT_ROOM");
            // The room name is the second entry of the key list; with one entry or none it stays
            // empty.
            var keys = XS(ed); string name = keys.Count > 1 ? keys[1] : "";
            string hb = XH(ed);
            ObjectId bid;
            double[] mid = Mid(Box(e));
            string rh = e.Handle.ToString();
            // The room is reported as unbounded when there is no boundary handle, when the hex
            // handle does not resolve in this database, or when the resolved object is erased; in
            // each case the check ends here.
            if (hb == null || !db.TryGetObjectId(new Handle(Convert.ToInt64(hb, 16)), out bid) || bid.IsErased)
            { if (on("ROOM_NOBOUND")) G["ROOM_NOBOUND"].Add(new AuditItem { H = { rh }, At = mid, Msg = "\"" + Short(name) + "\"" }); return; }
            // Area checking runs only when the on predicate enables ROOM_SMALL.
            if (!on("ROOM_SMALL")) return;
            // The area comes from a Curve or a Region; any other type, or an exception while
            // opening, leaves it at 0, and the a <= 0 test then skips the room.
            double a = 0;
            try
            {
                var obj = tr.GetObject(bid, OpenMode.ForRead) as Entity;
                Curve cu = obj as Curve;
                a = cu != null ? cu.Area : (obj is Region ? ((Region)obj).Area : 0);
            }
            catch { }
            // Drawing units are treated as millimetres, so dividing by 1e6 gives square metres: a
            // 3000 × 3000 room gives 9.
            a /= 1e6;
            if (a <= 0) return;
            string key = Plain(name);
            // Thresholds depend on the upper-cased plain name, tested in order: NGU needs 9, WC/VE
            // SINH/TAM needs 2.5 (1.2 if GAM also appears), KHACH needs 12 and BEP needs 5. The
            // first match wins, so a name holding both NGU and WC is judged as a bedroom.
            double min = key.Contains("NGU") ? 9 : key.Contains("WC") || key.Contains("VE SINH") || key.Contains("TAM") ? (key.Contains("GAM") ? 1.2 : 2.5) : key.Contains("KHACH") ? 12 : key.Contains("BEP") ? 5 : 0;
            string kind = key.Contains("NGU") ? "phòng ngủ" : key.Contains("WC") || key.Contains("VE SINH") || key.Contains("TAM") ? "WC" : key.Contains("KHACH") ? "phòng khách" : key.Contains("BEP") ? "bếp" : null;
            // A 0.05 m² margin keeps rooms that round to the limit from being flagged: a bedroom
            // of 8.96 passes and one of 8.94 is reported. The report lists both the room and
            // boundary handles.
            if (kind != null && a < min - 0.05) G["ROOM_SMALL"].Add(new AuditItem { H = { rh, hb }, At = mid, Msg = "\"" + Short(name) + "\" " + Math.Round(a, 2).ToString(CI) + " m² (" + kind + " thường ≥ " + min.ToString(CI) + " m²)" });
        }

        /// <summary>
        /// Flags a linear dimension whose override text contains no number that matches the value
        /// the dimension would display.
        /// </summary>
        static void DimCheck(Dimension dim, Dictionary<string, AuditGroup> G, double[] bb)
        {
            // DIM_OVERRIDE — số đo BỊ GHI ĐÈ bằng text khác kỳ vọng. Chỉ xét
            // DIM thẳng/xoay (rotated+aligned) — DIM góc/bán kính khác bản chất. So với Dimrnd +
            // a×b (kích thước khối phức).
            if (!(dim is RotatedDimension) && !(dim is AlignedDimension)) return;
            string txt = dim.DimensionText ?? "";
            // An empty override, or one containing <> (which keeps the measured value in the
            // text), needs no check.
            if (txt.Trim() == "" || txt.Contains("<>")) return;
            // MText format codes such as \A1;, braces, \P breaks and %%c/%%d/%%p codes become
            // spaces, so they neither join digits together nor add digits.
            string plain = System.Text.RegularExpressions.Regex.Replace(txt,
                @"\\[A-Za-z][^;\\]*;|[{}]|\\P|%%[cCdDpP]", " ");
            // A number is either thousands-grouped (1.200 or 12,500,000) or plain with an optional
            // decimal part; the lookarounds stop a match from starting or ending inside a longer
            // run of digits.
            var mm = System.Text.RegularExpressions.Regex.Matches(plain,
                @"(?<![\d.,])(\d{1,3}(?:[.,]\d{3})+|\d+(?:[.,]\d+)?)(?![\d])");
            if (mm.Count == 0) return;
            var nums = new List<double>();
            foreach (System.Text.RegularExpressions.Match m in mm)
            {
                string g = m.Groups[1].Value;
                // Grouped values lose their separators (1.200 → 1200, and 1,200 → 1200 as well);
                // otherwise a comma is read as a decimal point (2,5 → 2.5).
                if (System.Text.RegularExpressions.Regex.IsMatch(g, @"^\d{1,3}([.,]\d{3})+$"))
                    g = g.Replace(".", "").Replace(",", "");
                else g = g.Replace(",", ".");
                double v;
                if (double.TryParse(g, System.Globalization.NumberStyles.Float, CI, out v)) nums.Add(v);
            }
            if (nums.Count == 0) return;
            double meas = dim.Measurement;
            double lfac = 1; try { lfac = dim.Dimlfac; } catch { }
            // The expected value applies Dimlfac and then Dimrnd rounding; if either property
            // throws, 1 and 0 are used instead.
            double shown = meas * lfac;
            double rnd = 0; try { rnd = dim.Dimrnd; } catch { }
            if (rnd > 0) shown = Math.Round(shown / rnd) * rnd;
            // The tolerance is one drawing unit, or the rounding step when that is larger.
            double tol = Math.Max(1.0, rnd);
            // A number matches if it equals the shown value directly, or after scaling by 1000 or
            // by 10, so metre or centimetre text still counts: for a shown 3300, the text 3.3
            // passes through 3.3 × 1000.
            Func<double, bool> ok = x =>
                Math.Abs(x - shown) <= tol || Math.Abs(x * 1000 - shown) <= tol || Math.Abs(x * 10 - shown) <= tol;
            if (nums.Any(ok)) return;
            // When no single number matches, a product such as 2 x 1650 is tried, and 2 × 1650 =
            // 3300 goes through the same test.
            var mx = System.Text.RegularExpressions.Regex.Match(plain,
                @"(\d+(?:[.,]\d+)?)\s*[xX×*]\s*(\d+(?:[.,]\d+)?)");
            double va, vb;
            if (mx.Success
                && double.TryParse(mx.Groups[1].Value.Replace(",", "."), System.Globalization.NumberStyles.Float, CI, out va)
                && double.TryParse(mx.Groups[2].Value.Replace(",", "."), System.Globalization.NumberStyles.Float, CI, out vb)
                && ok(va * vb)) return;
            // The item sits at the centre of the supplied bounding box, and its message gives the
            // shown value rounded to one decimal.
            G["DIM_OVERRIDE"].Add(new AuditItem { H = { dim.Handle.ToString() }, At = Mid(bb),
                Msg = "ghi \"" + Short(txt) + "\", đo " + Math.Round(shown, 1).ToString(CI) });
        }

        // Dựng LISP sửa theo nhóm của lần soát gần nhất: XOÁ_TRÙNG / XOÁ_RÁC (handle cần xoá),
        // BYLAYER (màu về ByLayer), DIM_ĐO (đưa chữ ghi đè về rỗng = số đo thật).
        internal static string AuditFixCode(Dictionary<string, object> a)
        {
            string fix = AiJson.Str(a, "fix", "");
            var doc = Application.DocumentManager.MdiActiveDocument;
            // The active document's name must equal the one recorded with LastAudit, so handles
            // from another drawing's audit are refused.
            if (LastAudit == null || doc == null || LastAuditDoc != doc.Name)
                throw new InvalidOperationException("Chưa soát bản vẽ này — gọi dalmerix_audit trước.");
            // Only the first group whose Fix tag equals the request is used.
            var grp = LastAudit.FirstOrDefault(x => x.Fix == fix);
            if (grp == null) throw new InvalidOperationException("Lần soát gần nhất không có nhóm sửa được bằng \"" + fix + "\".");
            var sel = AiJson.Arr(AiJson.Get(a, "handles")) ?? new List<object>();
            // A missing or empty handles list selects every item; otherwise the requested handles
            // are upper-cased and compared against each item's handles.
            var want = sel.Select(x => Convert.ToString(x, CI).ToUpperInvariant()).ToList();
            var hs = new List<string>();
            foreach (var it in grp.Items)
            {
                // For duplicates, each item's first handle is the copy that is kept, so only the
                // rest are deleted; naming that first handle selects the whole item.
                var pool = fix == "xoa_trung" ? it.H.Skip(1) : (IEnumerable<string>)it.H;
                foreach (var h in pool)
                    if (want.Count == 0 || want.Contains(h.ToUpperInvariant()) || want.Contains(it.H[0].ToUpperInvariant()))
                        hs.Add(h);
            }
            // When the group's Count exceeds its stored Items, the whole request is refused and
            // the caller is told to audit a window and fix it in parts.
            if (grp.Count > grp.Items.Count) throw new InvalidOperationException(
                "Nhóm có " + grp.Count + " mục (quá nhiều cho một lần) — soát theo vùng (window) rồi sửa từng phần.");
            // A quoted LISP string is returned, so evaluating it still yields a message when
            // nothing matched.
            if (hs.Count == 0) return "\"Không có đối tượng nào để sửa.\"";
            // Handles become a quoted LISP list of strings, for example '("1A" "2B").
            string glist = "'(" + string.Join(" ", hs.Select(h => "\"" + h + "\"").ToArray()) + ")";
            string body;
            switch (fix)
            {
                // Each LISP body checks every handle again with handent and entget, so erased or
                // missing objects are skipped and only real changes are counted in n.
                case "xoa_trung": case "xoa_rac":
                    body = "(foreach h " + glist + " (if (and (setq e (handent h)) (entget e)) (progn (entdel e) (setq n (1+ n))))) (strcat \"Đã xóa \" (itoa n) \" đối tượng\")"; break;
                case "bylayer":
                    // The TrueColor value is read, its ColorMethod changed, and written back; a
                    // failure on one object is caught so the loop goes on.
                    body = "(vl-load-com) (foreach h " + glist + " (if (and (setq e (handent h)) (entget e)) (progn (setq o (vlax-ename->vla-object e)) (if (not (vl-catch-all-error-p (vl-catch-all-apply (function (lambda () (setq c (vla-get-TrueColor o)) (vla-put-ColorMethod c 192) (vla-put-TrueColor o c)))))) (setq n (1+ n)))))) (strcat \"Đã đưa \" (itoa n) \" đối tượng về màu ByLayer\")"; break;
                case "dim_do":
                    // Setting TextOverride to an empty string makes the dimension show its
                    // measurement again.
                    body = "(vl-load-com) (foreach h " + glist + " (if (and (setq e (handent h)) (entget e)) (progn (setq o (vlax-ename->vla-object e)) (if (not (vl-catch-all-error-p (vl-catch-all-apply (function vla-put-TextOverride) (list o \"\")))) (setq n (1+ n)))))) (strcat \"Đã đưa \" (itoa n) \" DIM về số đo thật\")"; break;
                default: throw new ArgumentException("fix phải là xoa_trung | xoa_rac | bylayer | dim_do");
            }
            // The wrapping lambda declares n, e, o and c as locals, so the counter and temporaries
            // do not set global LISP symbols.
            return "((lambda (/ n e o c) (setq n 0) " + body + "))";
        }

        // ---------------------------------------------------------------- SOÁT MBTD
        internal static object MbtdLinkInfo()
        {
            // Lists every MBTD link of the active drawing with a flag for whether its file exists.
            // The existing link with the greatest Drawn value becomes file; if none exists, a hint
            // says whether links are absent or their files are gone.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) throw new InvalidOperationException("AutoCAD chưa mở bản vẽ nào");
            var r = new Dictionary<string, object>();
            r["doc"] = doc.Name;
            var links = MbtdLink.All(doc.Database);
            var arr = new List<object>();
            foreach (var l in links)
                arr.Add(new Dictionary<string, object> { { "file", l.Path }, { "exists", System.IO.File.Exists(l.Path) },
                    { "drawn", l.Drawn }, { "rev", l.Rev } });
            r["links"] = arr;
            // Drawn is compared ordinally with null treated as empty, so a link without a Drawn
            // value ranks below any link that has one.
            var live = links.Where(l => System.IO.File.Exists(l.Path)).OrderByDescending(l => l.Drawn ?? "", StringComparer.Ordinal).FirstOrDefault();
            if (live != null) r["file"] = live.Path;
            else r["hint"] = links.Count == 0
                ? "Bản vẽ chưa có nhà vẽ bằng MBTD / khung kéo thả (chưa liên kết file .mbtd) — vẽ bằng MBTD hoặc nhờ Trợ lý dựng (dalmerix_mbtd) trước, hoặc chỉ đường dẫn file .mbtd."
                : "File .mbtd liên kết không còn: " + string.Join(", ", links.Select(l => l.Path).ToArray()) + " — chỉ đường dẫn file mới.";
            return r;
        }

        // ---------------------------------------------------------------- LISP GEN
        static string F(double v) { return Math.Round(v, 3).ToString("0.###", CI); }

        internal static string Q(string s)
        {
            // Builds a LISP string literal: backslashes and quotes are escaped, carriage returns
            // are dropped and newlines become \n; null gives an empty literal.
            return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n") + "\"";
        }

        static double R(double v) { return Math.Round(v, 1); }

        // Điểm từ [x, y] hoặc {x, y}.
        static double[] Pt(object o)
        {
            // An array needs at least two entries and uses the first two; an object needs both x
            // and y keys; anything else gives null, which lets callers treat the point as absent.
            var arr = AiJson.Arr(o);
            if (arr != null && arr.Count >= 2) return new[] { Convert.ToDouble(arr[0], CI), Convert.ToDouble(arr[1], CI) };
            var obj = AiJson.Obj(o);
            if (obj != null && obj.ContainsKey("x") && obj.ContainsKey("y")) return new[] { AiJson.Num(obj, "x", 0), AiJson.Num(obj, "y", 0) };
            return null;
        }

        static double[] Need(Dictionary<string, object> a, string k)
        {
            // Unlike Pt, a missing required point throws, and the message names the key.
            var p = Pt(AiJson.Get(a, k));
            if (p == null) throw new ArgumentException("thiếu điểm \"" + k + "\" dạng [x, y] (mm, toạ độ bản vẽ)");
            return p;
        }

        /// <summary>
        /// A null point becomes nil, so optional points can go straight into helper arguments.
        /// </summary>
        static string L(double[] p) { return p != null ? "(list " + F(p[0]) + " " + F(p[1]) + ")" : "nil"; }

        /// <summary>
        /// T and nil are the LISP true and false.
        /// </summary>
        static string B(bool v) { return v ? "T" : "nil"; }

        static List<double[]> Pts(object o)
        {
            var arr = AiJson.Arr(o); var r = new List<double[]>();
            if (arr == null) return r;
            // Entries that are not points are dropped without error; a non-array gives an empty
            // list.
            foreach (var x in arr) { var p = Pt(x); if (p != null) r.Add(p); }
            return r;
        }

        /// <summary>
        /// An empty list produces (list ), which LISP evaluates to nil.
        /// </summary>
        static string LPts(List<double[]> ps) { return "(list " + string.Join(" ", ps.Select(p => L(p)).ToArray()) + ")"; }

        static string Plain(string s) { return Ids.Plain(s ?? "").ToUpperInvariant(); }

        // walls:[{points:[[x,y],..],thickness,justify,railing,closed}], columns:[{x,y,w,d}|[x,y,w,d]], height, floor
        internal static string WallsCode(Dictionary<string, object> a)
        {
            var walls = AiJson.Arr(AiJson.Get(a, "walls"));
            var ws = new List<string>();
            // The top-level thickness, 220 by default, is used for walls that give none.
            double t0 = AiJson.Num(a, "thickness", 220);
            if (walls != null)
                foreach (var w in walls)
                {
                    var wo = AiJson.Obj(w);
                    // Non-object entries are skipped, but a wall with fewer than two points, or
                    // with a thickness outside 10–2000, aborts the whole request.
                    if (wo == null) continue;
                    var pts = Pts(AiJson.Get(wo, "points"));
                    if (pts.Count < 2) throw new ArgumentException("mỗi tường cần points ≥ 2 điểm [[x,y],…]");
                    double t = AiJson.Num(wo, "thickness", t0);
                    if (t < 10 || t > 2000) throw new ArgumentException("thickness (dày tường) phải trong 10…2000 mm");
                    string js = Plain(AiJson.Str(wo, "justify", "center"));
                    // Justify is 1 for left, -1 for right and 0 otherwise, matched by English or
                    // Vietnamese prefix.
                    int just = js.StartsWith("LEFT") || js.StartsWith("TRAI") ? 1 : js.StartsWith("RIGHT") || js.StartsWith("PHAI") ? -1 : 0;
                    // Each wall becomes (list points thickness railing closed justify), with
                    // railing as 1 or 0 and closed as T or nil.
                    ws.Add("(list " + LPts(pts) + " " + F(t) + " " + (AiJson.Bool(wo, "railing", false) ? "1" : "0")
                        + " " + B(AiJson.Bool(wo, "closed", false)) + " " + just + ")");
                }
            var cols = new List<string>();
            var cl = AiJson.Arr(AiJson.Get(a, "columns"));
            if (cl != null)
                foreach (var c in cl)
                {
                    // A column may be {x,y,w,d} or [x,y,w,d]; width defaults to 220 and depth to
                    // width, so [100, 200] gives a 220 × 220 column.
                    var co = AiJson.Obj(c); var ca = AiJson.Arr(c);
                    if (co != null)
                        cols.Add("(list " + F(AiJson.Num(co, "x", 0)) + " " + F(AiJson.Num(co, "y", 0)) + " " + F(AiJson.Num(co, "w", 220))
                            + " " + F(AiJson.Num(co, "d", AiJson.Num(co, "w", 220))) + ")");
                    else if (ca != null && ca.Count >= 2)
                    {
                        double cw = ca.Count > 2 ? Convert.ToDouble(ca[2], CI) : 220;
                        double cd = ca.Count > 3 ? Convert.ToDouble(ca[3], CI) : cw;
                        cols.Add("(list " + F(Convert.ToDouble(ca[0], CI)) + " " + F(Convert.ToDouble(ca[1], CI)) + " " + F(cw) + " " + F(cd) + ")");
                    }
                }
            // At least one wall or one column is required.
            if (ws.Count == 0 && cols.Count == 0) throw new ArgumentException("thiếu walls (hoặc columns)");
            double h = AiJson.Num(a, "height", 0);
            string fl = AiJson.Str(a, "floor", "");
            // The level list (0.0 height floor) is sent only when the height is above zero or a
            // floor name is given; otherwise it is nil.
            string lv = h > 0 || fl != "" ? "(list 0.0 " + F(h) + " " + Q(fl) + ")" : "nil";
            return "(vnm:ai-walls (list " + string.Join(" ", ws.ToArray()) + ") " + lv + " (list " + string.Join(" ", cols.ToArray()) + "))";
        }

        static PgOpenModel ModelOf(bool window, string code, double w)
        {
            // A given code is looked up case-insensitively across all models, but the error
            // message lists only models of the requested kind.
            if (!string.IsNullOrEmpty(code))
            {
                var m = PlanGen.OpenModels.FirstOrDefault(x => string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase));
                if (m == null) throw new ArgumentException("model \"" + code + "\" không có — dùng: "
                    + string.Join(", ", PlanGen.OpenModels.Where(x => x.Window == window).Select(x => x.Code + " (" + x.Title + ")").ToArray()));
                return m;
            }
            // Without a code, windows get SNK, and doors get NK from 1600 mm width and GO below
            // that.
            return PlanGen.OpenModels.First(x => x.Code == (window ? "SNK" : w >= 1600 ? "NK" : "GO"));
        }

        // open:{kind,at:[x,y],width,height,sill,block,state,model,leaves,into,hinge}
        internal static string OpenCode(Dictionary<string, object> a)
        {
            // The opening is a window when kind starts with w or contains sổ; any other kind,
            // including the default, is a door.
            bool win = AiJson.Str(a, "kind", "door").ToLowerInvariant().StartsWith("w") || AiJson.Str(a, "kind", "").ToLowerInvariant().Contains("sổ");
            var at = Need(a, "at");
            // Width defaults to 1200 for windows and 900 for doors; a sill of -1 means none was
            // given, since 0 is a valid door sill.
            double w = AiJson.Num(a, "width", win ? 1200 : 900);
            string blk = AiJson.Str(a, "block", "");
            string state = AiJson.Str(a, "state", "");
            double h = AiJson.Num(a, "height", 0);
            double sill = AiJson.Num(a, "sill", -1);
            if (blk == "")
            {
                // Without an explicit block, the name comes from the model's pattern, and height
                // and sill come from the model when not given.
                var m = ModelOf(win, AiJson.Str(a, "model", ""), w);
                int leaves = (int)AiJson.Num(a, "leaves", 0);
                if (m.Leaves.Length > 0)
                {
                    // If leaves is missing or not offered, the leaf count whose default width is
                    // nearest is chosen, with ties going to the earlier one; for defaults 900 and
                    // 1400, width 1200 picks the second (200 < 300).
                    if (leaves <= 0 || !m.Leaves.Contains(leaves))
                    {
                        int best = m.Leaves[0]; double bd = double.MaxValue;
                        for (int i = 0; i < m.Leaves.Length; i++)
                        {
                            double dd = Math.Abs((m.Def.Length > i ? m.Def[i] : m.Def[0]) - w);
                            if (dd < bd) { bd = dd; best = m.Leaves[i]; }
                        }
                        leaves = best;
                    }
                    int ix = Array.IndexOf(m.Leaves, leaves);
                    // The state at the same index as the leaf count is filled in only when none
                    // was given and the model has more than one state.
                    if (state == "" && m.States.Length > 1 && ix >= 0 && ix < m.States.Length) state = m.States[ix];
                }
                // {n} in the pattern becomes the leaf count, which stays 0 when the model lists no
                // leaf counts.
                blk = m.Block.Replace("{n}", leaves.ToString(CI));
                if (h <= 0) h = m.H;
                if (sill < 0) sill = m.Sill;
            }
            // Last fallbacks are height 1400 for windows and 2200 for doors, and sill 900 for
            // windows and 0 for doors.
            if (h <= 0) h = win ? 1400 : 2200;
            if (sill < 0) sill = win ? 900 : 0;
            var into = Pt(AiJson.Get(a, "into"));
            var hinge = Pt(AiJson.Get(a, "hinge"));
            return "(vnm:ai-open " + Q(win ? "window" : "door") + " " + Q(blk) + " " + F(w) + " " + F(h) + " " + F(sill)
                + " " + L(at) + " " + L(into) + " " + L(hinge) + " " + Q(state) + ")";
        }

        // room:{name,at:[x,y] | points:[[x,y],..],level,code}
        internal static string RoomCode(Dictionary<string, object> a)
        {
            string name = AiJson.Str(a, "name", "");
            if (name == "") throw new ArgumentException("thiếu name (tên phòng)");
            var at = Pt(AiJson.Get(a, "at"));
            var pts = Pts(AiJson.Get(a, "points"));
            // Either a centre point or a polygon of at least three points is required; a points
            // list with fewer than three is sent as nil.
            if (at == null && pts.Count < 3) throw new ArgumentException(
                "cần at [x,y] (điểm giữa phòng — dò biên kín như lệnh PHONG) hoặc points (đa giác lòng phòng ≥ 3 điểm)");
            return "(vnm:ai-room " + Q(name) + " " + L(at) + " " + (pts.Count >= 3 ? LPts(pts) : "nil")
                + " " + Q(AiJson.Str(a, "level", "")) + " " + Q(AiJson.Str(a, "code", "")) + ")";
        }

        // furnish:{kind,at:[x,y],open,variant}
        internal static string FurnishCode(Dictionary<string, object> a)
        {
            string kind = Plain(AiJson.Str(a, "kind", "")).Trim();
            string set;
            // FurnKinds maps the normalized kind to the set name that is passed to the helper.
            if (!FurnKinds.TryGetValue(kind, out set))
                throw new ArgumentException("kind phải là PN (phòng ngủ), WC, BEP, KHACH hoặc AN");
            int variant = (int)AiJson.Num(a, "variant", 0);
            // A variant of 0 or below is sent as nil.
            return "(vnm:ai-furnish " + Q(set) + " " + L(Need(a, "at")) + " " + B(AiJson.Bool(a, "open", false))
                + " " + (variant > 0 ? variant.ToString(CI) : "nil") + ")";
        }

        // dim:{window:[xmin,ymin,xmax,ymax],angle}
        internal static string DimCode(Dictionary<string, object> a)
        {
            var win = AiJson.Arr(AiJson.Get(a, "window"));
            if (win == null || win.Count < 4) throw new ArgumentException(
                "thiếu window [xmin, ymin, xmax, ymax] — khung mặt bằng cần ghi kích thước (nới ~400 mm ngoài tường)");
            // Entries past the fourth are ignored, and corners are reordered so min and max hold
            // even if given reversed; the angle goes from degrees to radians, for example 90 →
            // 1.571.
            var v = win.Take(4).Select(x => Convert.ToDouble(x, CI)).ToArray();
            return "(vnm:ai-dim " + F(Math.Min(v[0], v[2])) + " " + F(Math.Min(v[1], v[3])) + " " + F(Math.Max(v[0], v[2]))
                + " " + F(Math.Max(v[1], v[3])) + " " + F(AiJson.Num(a, "angle", 0) * Math.PI / 180.0) + ")";
        }

        // Hướng nhìn: [dx, dy] (quy về trục chính) hoặc chữ up/down/left/right.
        static double[] Look(object o)
        {
            var v = Pt(o);
            if (v != null)
            {
                double len = Math.Sqrt(v[0] * v[0] + v[1] * v[1]);
                if (len < 1e-9) return null;
                // A vector snaps to its dominant axis, with ties going to x, so [3, -5] becomes
                // [0, -1]; a zero vector gives null.
                return Math.Abs(v[0]) >= Math.Abs(v[1]) ? new double[] { Math.Sign(v[0]), 0 } : new double[] { 0, Math.Sign(v[1]) };
            }
            // Text is matched by English or Vietnamese prefix, or exactly as +X, -X, +Y or -Y.
            string s = Plain(Convert.ToString(o, CI) ?? "");
            if (s.StartsWith("UP") || s.StartsWith("LEN") || s == "+Y" || s.StartsWith("TREN")) return new double[] { 0, 1 };
            if (s.StartsWith("DOWN") || s.StartsWith("XUONG") || s == "-Y" || s.StartsWith("DUOI")) return new double[] { 0, -1 };
            if (s.StartsWith("RIGHT") || s.StartsWith("PHAI") || s == "+X") return new double[] { 1, 0 };
            if (s.StartsWith("LEFT") || s.StartsWith("TRAI") || s == "-X") return new double[] { -1, 0 };
            return null;
        }

        // section:{p1,p2,look,name,at,elevation,neoclassical}
        internal static string SectionCode(Dictionary<string, object> a)
        {
            var p1 = Need(a, "p1"); var p2 = Need(a, "p2");
            var look = Look(AiJson.Get(a, "look"));
            if (look == null) throw new ArgumentException(
                "thiếu look — hướng nhìn vuông góc đường cắt: \"up\" / \"down\" / \"left\" / \"right\" (hoặc [dx, dy])");
            // A cut counts as horizontal when its x span is at least its y span, and the look
            // direction must lie on the other axis.
            bool horiz = Math.Abs(p2[0] - p1[0]) >= Math.Abs(p2[1] - p1[1]);
            if (horiz == (look[0] != 0)) throw new ArgumentException(
                "look phải vuông góc với đường cắt (đường cắt ngang → up / down, dọc → left / right)");
            var at = Pt(AiJson.Get(a, "at"));
            // Without at, the LISP places the section at run time, 15000 below the drawing's
            // EXTMIN.
            string atCode = at != null ? L(at) : "(list (car (getvar \"EXTMIN\")) (- (cadr (getvar \"EXTMIN\")) 15000.0))";
            return "(vnm:ai-section " + L(p1) + " " + L(p2) + " " + L(look) + " " + Q(AiJson.Str(a, "name", ""))
                + " " + atCode + " " + B(AiJson.Bool(a, "elevation", false)) + " " + B(AiJson.Bool(a, "neoclassical", false)) + ")";
        }

        // ---------------------------------------------------------------- BỘ THƯ VIỆN THAM SỐ
        // stair:{kind,height,steps,width,tread,landing,gap,turn,dir,view,angle,base:[x,y],spec:"GAP=..;"}
        internal static string StairCode(Dictionary<string, object> a)
        {
            var bp = Need(a, "base");
            var spec = new StairP { Draw = 0, Dim = true, Lvl = true };
            // Kind is clamped to 0–6 and view to 0–3, while turn and dir are taken as given.
            spec.Kind = (int)Math.Max(0, Math.Min(6, AiJson.Num(a, "kind", 3)));
            spec.Turn = (int)AiJson.Num(a, "turn", 0);
            spec.Dir = (int)AiJson.Num(a, "dir", 0);
            spec.View = (int)Math.Max(0, Math.Min(3, AiJson.Num(a, "view", 0)));
            spec.H = AiJson.Num(a, "height", spec.H);
            spec.W = AiJson.Num(a, "width", spec.W);
            spec.B = AiJson.Num(a, "tread", spec.B);
            // Landing defaults to the width, with 900 as the least value; gap defaults to 100 for
            // kind 3 and 150 otherwise.
            spec.Land = AiJson.Num(a, "landing", Math.Max(spec.W, 900));
            spec.Gap = AiJson.Num(a, "gap", spec.Kind == 3 ? 100 : 150);
            int st = (int)AiJson.Num(a, "steps", 0);
            // The step count is kept odd, so an even count gains one (16 → 17). When none is given
            // it is height / 165, rounded, made odd with | 1 and kept at least 3: 3300 / 165 = 20
            // → 21.
            spec.N = st > 0 ? (st % 2 == 0 ? st + 1 : st) : Math.Max(3, ((int)Math.Round(spec.H / 165)) | 1);
            string s = spec.Spec();
            string extra = AiJson.Str(a, "spec", "");
            // Extra spec text is appended after the generated spec, ending with exactly one
            // semicolon.
            if (extra != "") s += extra.TrimEnd(';') + ";";
            return "(vnm:ai-stair " + Q(s) + " " + L(bp) + " " + F(AiJson.Num(a, "angle", 90) * Math.PI / 180.0) + ")";
        }

        // insert:{group,block,params,at:[x,y],angle,state,layer}
        internal static string InsertCode(Dictionary<string, object> a)
        {
            string grp = AiJson.Str(a, "group", ""); string blk = AiJson.Str(a, "block", "");
            if (blk == "") throw new ArgumentException("thiếu block (tên block thư viện — tìm bằng dalmerix_lib)");
            var pt = Need(a, "at");
            var prm = AiJson.Obj(AiJson.Get(a, "params"));
            var pv = new System.Text.StringBuilder();
            if (prm != null)
                foreach (var kv in prm)
                    pv.Append(kv.Key.Replace(";", ",").Replace("=", "-")).Append('=')
                      .Append(Convert.ToString(kv.Value, CI)).Append(';');
            // The angle is passed through as given, without the degree-to-radian conversion used
            // in DimCode and StairCode.
            return "(vnm:ai-insert " + Q(grp) + " " + Q(blk) + " " + F(pt[0]) + " " + F(pt[1])
                + " " + F(AiJson.Num(a, "angle", 0)) + " " + Q(AiJson.Str(a, "state", ""))
                + " " + Q(pv.ToString()) + " " + Q(AiJson.Str(a, "layer", "")) + ")";
        }
    }
}
