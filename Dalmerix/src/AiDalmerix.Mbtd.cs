/*
 * Turns an AI's parameter dictionary into a `PgFree` layout, reports on it, and stages it for
 * drawing. `Build` reads lot, floors, shafts, stairs, rooms, grid and doors into the layout,
 * collecting non-fatal problems in `warn` and throwing `ArgumentException` on fatal ones. `Report`
 * rebuilds the plan, runs `PlanRules.Check` and assembles a per-floor summary with an `ok` flag.
 * `Mbtd` chains the two and, only when the layout is ok and not check-only, stores it in the
 * shared `pend`/`pendOpt` maps under a fresh id and returns a LISP call. `MbtdLisp` is later
 * called with that id: BEGIN draws it, LINK links it, and END undoes the drawing and drops the id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace TorvoLia
{
    /// <summary>
    /// Điều khiển bằng tham số cho bộ mặt bằng Dalmerix: AI mô tả căn nhà
    /// (lot / floors / rooms / doors / stairs / shafts), C# dựng `PgFree`,
    /// trả báo cáo (số liệu tầng + `PlanRules.Check`) và khi không chỉ kiểm tra
    /// thì dựng xuống bản vẽ qua `MbtdCmds.Data` với các tùy chọn vẽ của AI.
    /// </summary>
    internal static partial class AiDalmerix
    {
        // ── JSON → PgFree (điều khiển bằng tham số) ───────────────────────
        private static PgFree Build(Dictionary<string, object> a, List<string> warn)
        {
            // Khổ nhà.
            double[] lot = Pt(AiJson.Get(a, "lot"));
            // The lot must be at least 2000 mm wide and 3000 mm deep: [5000, 18000] passes, while
            // [1500, 18000] throws.
            if (lot == null || lot[0] < 2000 || lot[1] < 3000)
                throw new ArgumentException("thiếu lot [rộng mặt tiền, sâu] (mm, vd. [5000, 18000])");

            // Tầng.
            var fs = AiJson.Arr(AiJson.Get(a, "floors"));
            // The floors count includes any roof storey, so 1 to 12 entries are accepted in total.
            if (fs == null || fs.Count == 0) throw new ArgumentException("thiếu floors (danh sách tầng từ tầng 1 lên, mỗi tầng {rooms:[…], doors:[…]})");
            if (fs.Count > 12) throw new ArgumentException("tối đa 12 tầng");
            // The roof-storey flag is read only from the last floor entry; when set, that entry is
            // the roof storey, so four entries with `tum` on the last give `Typical(3, true)`.
            bool tum = AiJson.Bool(AiJson.Obj(fs[fs.Count - 1]), "tum", false);
            var o = PgOpt.Typical(tum ? fs.Count - 1 : fs.Count, tum);
            // Front and rear setbacks are zeroed so that W × D is the whole lot, the same bounds
            // `clip` later cuts rectangles to.
            o.W = lot[0]; o.D = lot[1]; o.Front = 0; o.Rear = 0;          // lô khớp khung vẽ (không sân trước/sau)
            // Ground-floor height defaults to 3600 mm and upper floors to 3300 mm.
            o.H1 = AiJson.Num(a, "h1", 3600);
            o.Hn = AiJson.Num(a, "hn", 3300);
            // Wall thicknesses are set only when a pair is given; otherwise the `Typical` values
            // stay.
            var wl = Pt(AiJson.Get(a, "walls"));                           // tường [ngoài, trong]
            if (wl != null) { o.To = wl[0]; o.Ti = wl[1]; }
            o.Style = AiJson.Bool(a, "neoclassical", false) ? 1 : 0;
            // The roof code is clamped to 0..3 and then truncated: 5 becomes 3, −1 becomes 0, and
            // 2.7 becomes 2.
            int roof = (int)Math.Max(0, Math.Min(3, AiJson.Num(a, "roof", 0)));
            o.Roof = roof;
            o.RoofGable = AiJson.Bool(a, "gable", false);
            var stairs = AiJson.Arr(AiJson.Get(a, "stairs")) ?? new List<object>();
            var shafts = AiJson.Arr(AiJson.Get(a, "shafts")) ?? new List<object>();
            // Stair and lift flags are set on the options before `FreeNew`, so the new layout is
            // created with them.
            o.Stair = stairs.Count > 0;
            // A lift is assumed when any shaft is of kind TM or any stair is of type T5.
            o.Lift = shafts.Any(s => Plain(AiJson.Str(AiJson.Obj(s), "kind", "")) == "TM")
                     || stairs.Any(s => Convert.ToString(AiJson.Get(AiJson.Obj(s), "type"), CI) == "T5");  // T5 bao quanh thang máy

            var fr = PlanGen.FreeNew(o);
            int nf = fs.Count;
            for (int t = 0; t < nf; t++)
            {
                // A missing or non-positive `h` leaves the floor height that `FreeNew` set.
                double h = AiJson.Num(AiJson.Obj(fs[t]), "h", 0);
                if (h > 0) fr.Floors[t].H = h;
            }

            // `clip` edits the array in place: it warns only beyond a 1 mm tolerance, clamps to
            // [0, W] × [0, D], then throws if either side is under 300 mm. With W = 5000, [−200,
            // 0, 3000, 4000] warns and becomes [0, 0, 3000, 4000], while [5200, 0, 6000, 4000]
            // collapses to negative width and throws.
            Func<double[], string, double[]> clip = delegate (double[] r, string what)
            {
                if (r[0] < -1 || r[1] < -1 || r[2] > o.W + 1 || r[3] > o.D + 1)
                    warn.Add(what + " ra ngoài lô — đã cắt theo lô");
                r[0] = Math.Max(0, r[0]); r[1] = Math.Max(0, r[1]);
                r[2] = Math.Min(o.W, r[2]); r[3] = Math.Min(o.D, r[3]);
                if (r[2] - r[0] < 300 || r[3] - r[1] < 300) throw new ArgumentException(what + ": khung quá nhỏ / nằm ngoài lô");
                return r;
            };

            // Giếng thang máy / giếng trời (mọi tầng).
            foreach (var so in shafts)
            {
                // Shaft entries that are not objects are skipped silently.
                var m = AiJson.Obj(so);
                if (m == null) continue;
                string kind = Plain(AiJson.Str(m, "kind", "TM"));
                if (kind != "TM" && kind != "GT") throw new ArgumentException("shafts: kind phải là TM (thang máy) hoặc GT (giếng trời)");
                double[] r = Rect(m);
                if (r == null) throw new ArgumentException("shafts: cần rect [x0, y0, x1, y1]");
                r = clip(r, kind);
                // A shaft is declared once but placed on every floor.
                var b0 = new PgBox { Kind = kind, X0 = r[0], Y0 = r[1], X1 = r[2], Y1 = r[3] };
                b0.Id = fr.Next++;
                // All per-floor copies share `Link` = the first box's id, tying the vertical stack
                // together; each copy still gets its own unique id from `fr.Next`.
                b0.Link = b0.Id;
                for (int t = 0; t < fr.Floors.Count; t++)
                {
                    var copy = t == 0 ? b0 : b0.Clone();
                    if (t > 0) copy.Id = fr.Next++;
                    fr.Floors[t].Boxes.Add(copy);
                }
            }

            // Thang bộ: AI khai khung rect theo tim tường, hoặc chỉ khai tâm `at` [x, y].
            foreach (var so in stairs)
            {
                var m = AiJson.Obj(so);
                if (m == null) continue;
                // The stair type defaults to T3, and a bare digit gets a T prefix, so "3" becomes
                // "T3". After that it must be exactly T0–T6, so "T7" and "T12" throw.
                string tyc = Convert.ToString(AiJson.Get(m, "type") ?? "T3", CI).ToUpperInvariant();
                if (!tyc.StartsWith("T")) tyc = "T" + tyc;
                if (tyc.Length != 2 || tyc[1] < '0' || tyc[1] > '6')
                    throw new ArgumentException("stairs: type T0 (1 vế) T1 (2 vế thẳng) T2 (chữ L) T3 (chữ U) T4 (3 vế) T5 (quanh thang máy) T6 (tròn)");
                double[] r = Rect(m);
                PgBox st;
                if (r != null)
                {
                    r = clip(r, "thang");
                    st = new PgBox { Kind = "THANG", SKind = tyc[1] - '0',
                        STurn = (int)AiJson.Num(m, "turn", 0), X0 = r[0], Y0 = r[1], X1 = r[2], Y1 = r[3] };
                    st.Id = fr.Next++;
                    // The flight width defaults to 800 when the clear width between outer walls is
                    // under 3200, otherwise 900; for example, W = 5000 and To = 220 give 4560, so
                    // 900.
                    st.SW = AiJson.Num(m, "flight", o.W - 2 * o.To < 3200 ? 800 : 900);
                    st.SB = AiJson.Num(m, "tread", 260);
                    // The gap defaults to 100 for U stairs (SKind 3) and 150 for the other types;
                    // the landing is at least 900 mm and never narrower than the flight.
                    st.SGap = AiJson.Num(m, "gap", st.SKind == 3 ? 100 : 150);
                    st.SLand = AiJson.Num(m, "landing", Math.Max(st.SW, 900));
                    // Winders are read only when `turn` is 1.
                    if (st.STurn == 1) PlanGen.FreeSetK180(st, (int)AiJson.Num(m, "winders", 0));
                }
                else
                {
                    // không có khung: AI khai tâm `at` [x, y]
                    double[] at0 = Pt(AiJson.Get(m, "at"));
                    if (at0 == null) throw new ArgumentException("stairs: cần rect [x0, y0, x1, y1] (khung thang theo tim tường) hoặc at [x, y]");
                    // With only a centre point, tread, gap and landing always take their defaults,
                    // and turn and winders are not read.
                    st = new PgBox { Kind = "THANG", SKind = tyc[1] - '0', SW = AiJson.Num(m, "flight", o.W - 2 * o.To < 3200 ? 800 : 900), SB = 260 };
                    st.Id = fr.Next++;
                    st.SGap = st.SKind == 3 ? 100 : 150;
                    st.SLand = Math.Max(st.SW, 900);
                }
                double[] shaft = Pt(AiJson.Get(m, "shaft"));                 // lồng thang máy bao quanh (chỉ T5)
                // The lift-shaft size is applied only to T5 stairs.
                if (shaft != null && st.SKind == 5) { st.SLiftW = shaft[0]; st.SLiftD = shaft[1]; }
                string up = Plain(Convert.ToString(AiJson.Get(m, "up") ?? "+y", CI));
                // The direction tests run in order, so the first match wins: down/−Y gives 3,
                // left/−X gives 2, right/+X gives 0, and anything else gives 1.
                st.SRot = up.Contains("-Y") || up.StartsWith("DOWN") ? 3 : up.Contains("-X") || up.StartsWith("LEFT") ? 2
                        : up.Contains("+X") || up.StartsWith("RIGHT") ? 0 : 1;        // lên +y mặc định
                st.SMir = AiJson.Bool(m, "mirror", false);
                int stn = (int)AiJson.Num(m, "steps", 0);                    // tổng số bậc; số chẵn thì thêm 1
                // An even step count is raised by one, so 18 becomes 19; 0 or a missing value
                // keeps the existing `SN`.
                if (stn > 0) st.SN = stn % 2 == 0 ? stn + 1 : stn;
                // Không có khung: tự tính kích thước quanh tâm `at`; có khung và fit: thang theo khung.
                double lm = PlanGen.FreeMaxH(fr);
                if (r == null)
                {
                    double sw, sd; PlanGen.FreeStairSize(st, o, lm, out sw, out sd);
                    double[] cen = Pt(AiJson.Get(m, "at"));
                    // The box is centred on `at`: with sw 2200, sd 4000 and at [2500, 6000] it
                    // becomes [1400, 4000, 3600, 8000], and it is not passed through `clip`.
                    st.X0 = cen[0] - sw / 2; st.X1 = cen[0] + sw / 2;
                    st.Y0 = cen[1] - sd / 2; st.Y1 = cen[1] + sd / 2;
                    PlanGen.FreeStairBox(st, o, lm, false);
                }
                else if (AiJson.Bool(m, "fit", true))
                {
                    // The declared frame is saved so the fitted frame can be compared with it,
                    // using a 5 mm tolerance per edge.
                    double bx0 = st.X0, by0 = st.Y0, bx1 = st.X1, by1 = st.Y1;
                    PlanGen.FreeStairFit(st, o, lm);
                    PlanGen.FreeStairBox(st, o, lm, false);
                    // The stair is not rejected when the fitted frame differs; the new frame is
                    // reported as a warning instead.
                    if (Math.Abs(st.X0 - bx0) > 5 || Math.Abs(st.X1 - bx1) > 5 || Math.Abs(st.Y0 - by0) > 5 || Math.Abs(st.Y1 - by1) > 5)
                        warn.Add("thang " + tyc + ": khung " + F(bx1 - bx0) + " × " + F(by1 - by0)
                                 + " không đủ chỗ cho bậc → nới thành ["
                                 + F(st.X0) + ", " + F(st.Y0) + ", " + F(st.X1) + ", " + F(st.Y1) + "]");
                }
                // The stair is copied to every floor just as shafts are, with a shared `Link` and
                // new ids.
                st.Link = st.Id;
                for (int t = 0; t < fr.Floors.Count; t++)
                {
                    var copy = t == 0 ? st : st.Clone();
                    if (t > 0) copy.Id = fr.Next++;
                    fr.Floors[t].Boxes.Add(copy);
                }
                string ud = Convert.ToString(AiJson.Get(m, "under") ?? "", CI);
                // `under` is applied after the copies were added, and only the first-floor box
                // `st` is passed.
                if (ud.Length > 0) PlanGen.FreeSetUnder(st, ud);
            }

            // Phòng từng tầng.
            for (int t = 0; t < nf; t++)
            {
                var fo = AiJson.Obj(fs[t]);
                if (fo == null) continue;
                // Rooms are per floor and are not copied; each floor's list is read independently.
                foreach (var ro in AiJson.Arr(AiJson.Get(fo, "rooms")) ?? new List<object>())
                {
                    var ro2 = AiJson.Obj(ro); if (ro2 == null) continue;
                    string kind = AiJson.Str(ro2, "kind", "").ToUpperInvariant();
                    // The kind is upper-cased before it is checked, and an unknown kind throws
                    // with the list of allowed kinds.
                    if (!RoomKinds.Contains(kind))
                        throw new ArgumentException("tầng " + (t + 1) + ": kind \"" + kind + "\" không có — dùng: " + string.Join(" ", RoomKinds));
                    double[] r = Rect(ro2);
                    if (r == null) throw new ArgumentException("tầng " + (t + 1) + ": phòng " + kind + " cần rect [x0, y0, x1, y1]");
                    r = clip(r, "tầng " + (t + 1) + " " + kind);
                    var b = new PgBox { Kind = kind, X0 = r[0], Y0 = r[1], X1 = r[2], Y1 = r[3] };
                    b.Id = fr.Next++;
                    b.Ext = AiJson.Bool(ro2, "ext", false);
                    string nm = AiJson.Str(ro2, "name", "");
                    // An empty name leaves `Name` untouched.
                    if (nm != "") b.Name = nm;                                   // tên hiển thị, không đổi khối
                    fr.Floors[t].Boxes.Add(b);
                }
            }

            // Lưới cột: columns = true thì tự dựng lưới trục.
            if (AiJson.Bool(a, "columns", false))
            {
                // A grid failure becomes a warning instead of aborting the build.
                try { PlanGen.FreeGridAuto(fr); fr.Grid.On = true; }
                catch (Exception gex) { warn.Add("lưới cột: " + gex.Message); }
            }

            // auto_doors: máy tự đặt cửa theo từng phòng; cửa AI khai trùng chỗ thay cửa máy đặt.
            if (AiJson.Bool(a, "auto_doors", false))
            {
                // `DoorVer` is reset before the automatic doors are placed, and the number placed
                // is reported as a warning line.
                fr.DoorVer = 0;
                int nDo = PlanGen.FreeOwnDoors(fr);
                warn.Add("máy tự đặt " + nDo + " cửa theo phòng");
            }

            // Cửa: { type, at [x, y] trên tường, width, leaves, model, into, hinge, height, sill }.
            var pg = PlanGen.FreeBuild(fr);
            // The loop is bounded by both the declared floors and the built floors.
            for (int t = 0; t < nf && t < pg.Floors.Count; t++)
            {
                var fo = AiJson.Obj(fs[t]); if (fo == null) continue;
                foreach (var oo in AiJson.Arr(AiJson.Get(fo, "doors")) ?? new List<object>())
                {
                    var oo2 = AiJson.Obj(oo);
                    if (oo2 == null) continue;
                    string code = AiJson.Str(oo2, "type", "OD1").ToUpperInvariant();
                    // Door types are matched on the first element of each module entry; an unknown
                    // code throws with the list of codes and their descriptions.
                    var mod = PlanGen.FreeOpenModules.FirstOrDefault(q => q[0] == code);
                    if (mod == null)
                        throw new ArgumentException("tầng " + (t + 1) + ": cửa type \"" + code + "\" không có — dùng: " + string.Join(" ", PlanGen.FreeOpenModules.Select(q => q[0] + " (" + q[1] + ")").ToArray()));
                    double[] at = Pt(AiJson.Get(oo2, "at"));
                    if (at == null) throw new ArgumentException("tầng " + (t + 1) + ": cửa " + code + " cần at [x, y] trên đường ranh hai phòng / mép lô");
                    double nx, ny;
                    // The door point is snapped to a wall within 400 mm, giving `nx`, `ny`; a miss
                    // skips the door with a warning instead of throwing.
                    PgWall w = PlanGen.FreeWallAt(pg.Floors[t], at[0], at[1], 400, out nx, out ny);
                    if (w == null)
                    {
                        warn.Add("tầng " + (t + 1) + ": cửa " + code + " tại [" + F(at[0]) + ", " + F(at[1]) + "] không nằm trên tường nào (≤ 400 mm) — bỏ");
                        continue;
                    }
                    var op = new PgFreeOpen
                    {
                        Kind = (string)mod[2], X = nx, Y = ny, AlongX = w.AlongX,
                        Width = AiJson.Num(oo2, "width", double.Parse((string)mod[3], CI)),
                        Leaves = (int)AiJson.Num(oo2, "leaves", PlanGen.OpenModuleLeaves(code))
                    };
                    string md = AiJson.Str(oo2, "model", PlanGen.OpenModuleModel(code));
                    // An empty model keeps the value set by `PgFreeOpen`.
                    if (!string.IsNullOrEmpty(md)) op.Model = md;
                    // into / hinge: hướng (+1/−1) hoặc điểm [x, y] về phía cửa mở vào / phía bản lề.
                    object into = AiJson.Get(oo2, "into");
                    double[] intoPt = Pt(into);
                    // A point gives the side across the wall: for a wall along X at ny = 4000,
                    // into [2000, 5500] gives Sign(1500) = +1. A number gives its sign, and a
                    // missing value gives +1.
                    op.Into = intoPt != null ? (w.AlongX ? Sign(intoPt[1] - ny) : Sign(intoPt[0] - nx))
                            : into != null ? Sign(Convert.ToDouble(into, CI)) : 1;
                    object hinge = AiJson.Get(oo2, "hinge");
                    double[] hingePt = Pt(hinge);
                    // The hinge side is measured along the wall, unlike `into`, and defaults to
                    // −1.
                    op.Hinge = hingePt != null ? (w.AlongX ? Sign(hingePt[0] - nx) : Sign(hingePt[1] - ny))
                            : hinge != null ? Sign(Convert.ToDouble(hinge, CI)) : -1;
                    double hh = AiJson.Num(oo2, "height", 0); if (hh > 0) op.Height = hh;
                    // The −1 default marks a missing sill, so an explicit 0 is still applied.
                    double so2 = AiJson.Num(oo2, "sill", -1); if (so2 >= 0) op.Sill = so2;
                    PlanGen.FreeOpenFit(pg.Floors[t], op);
                    if (AiJson.Bool(a, "auto_doors", false))
                        fr.Floors[t].Opens.RemoveAll(q => q.AlongX == op.AlongX
                            && (op.AlongX ? Math.Abs(q.Y - op.Y) < 50 && Math.Abs(q.X - op.X) < (q.Width + op.Width) / 2 + 300
                                          : Math.Abs(q.X - op.X) < 50 && Math.Abs(q.Y - op.Y) < (q.Width + op.Width) / 2 + 300));
                    fr.Floors[t].Opens.Add(op);
                }
            }
            return fr;
        }

        // ── báo cáo: số liệu tầng + rule, y hệt mục quy tắc trên hộp thoại ──
        private static Dictionary<string, object> Report(PgFree fr, List<string> warn, Dictionary<string, object> a)
        {
            var res = new Dictionary<string, object>();
            // The layout is built again here, so the declared doors added in `Build` are included.
            var pg = PlanGen.FreeBuild(fr);
            var floors = new List<object>();
            bool overlap = false;
            // A cloned option set takes the per-floor program overrides without changing `fr.O`;
            // `prog` tells the rule check that programs were given.
            var o = fr.O.Clone();                    // kiểm tra theo chương trình khai cho từng tầng
            bool prog = false;
            {
                var fsAI = AiJson.Arr(AiJson.Get(a, "floors")) ?? new List<object>();
                for (int t = 0; t < fsAI.Count && t < o.Levels.Count; t++)
                {
                    string pr = AiJson.Str(AiJson.Obj(fsAI[t]), "program", "");
                    if (pr != "")
                    {
                        // The parsed program replaces the level but keeps that level's roof-storey
                        // flag.
                        var lv = PgLevel.Parse(pr); lv.Tum = o.Levels[t].Tum;   // tum giữ theo cài đặt tầng
                        o.Levels[t] = lv; prog = true;
                    }
                }
            }
            var hits = new List<RuleHit>();
            // If the rule check throws, its message becomes a warning and there are no hits, so no
            // hard rule blocks `ok`.
            try { hits = PlanRules.Check(pg, o, prog); } catch (Exception rex) { warn.Add("kiểm tra quy tắc: " + rex.Message); }
            for (int t = 0; t < fr.Floors.Count; t++)
            {
                var fl = fr.Floors[t];
                var d = new Dictionary<string, object>();
                d["floor"] = (t + 1) + (o.Levels.Count > t && o.Levels[t].Tum ? " (tum)" : "");
                d["height"] = PlanGen.FreeFloorH(fr, t);
                d["rooms"] = fl.Boxes.Select(b => b.Kind + (b.Name != null ? " \"" + b.Name + "\"" : "") + (b.Ext ? " (nối)" : "") + " [" + F(b.X0) + ", " + F(b.Y0) + ", " + F(b.X1) + ", " + F(b.Y1) + "] "
                          + Math.Round((b.X1 - b.X0) * (b.Y1 - b.Y0) / 1e6, 1).ToString(CI) + " m²").ToList();
                var ol = PlanGen.FreeOverlaps(fr, t);
                // Any overlap on any floor makes the whole result not ok.
                if (ol.Count > 0) { overlap = true; d["OVERLAPS"] = ol.Select(x => x[0].Kind + " × " + x[1].Kind).ToList(); }
                double sum = fl.Boxes.Sum(b => (b.X1 - b.X0) * (b.Y1 - b.Y0));
                double full = o.W * o.D;
                // Uncovered area is reported under 97% coverage: a 5000 × 18000 lot is 90 m², so
                // box sums below 87.3 m² report; 80 m² gives 10.0. Overlapping boxes count twice
                // in the sum.
                if (sum < full * 0.97) d["uncovered_m2"] = Math.Round((full - sum) / 1e6, 1);
                d["doors"] = fl.Opens.Count;
                if (t < pg.Floors.Count && pg.Floors[t].Notes.Count > 0) d["notes"] = pg.Floors[t].Notes.ToList();
                var fh = hits.Where(h => h.Floor == t).ToList();
                // Hard hits are marked "[!]" and soft hits "[ ]".
                if (fh.Count > 0) d["rules"] = fh.Select(h => (h.Hard ? "[!] " : "[ ] ") + h.Code + ": " + h.Msg).ToList();
                floors.Add(d);
            }
            res["lot"] = new double[] { fr.O.W, fr.O.D };
            res["floors"] = floors;
            if (warn.Count > 0) res["warnings"] = warn.ToList();
            int hard = hits.Count(h => h.Hard);
            res["rules_hard"] = hard; res["rules_soft"] = hits.Count - hard;
            // An overlap message takes precedence; hard rule hits block drawing only when
            // `accept_rules` is not set.
            res["ok"] = !overlap;
            if (overlap) res["fix"] = "Có khối chồng nhau — sửa rect các phòng (chồng > 20 mm) rồi gọi lại.";
            else if (hard > 0 && !AiJson.Bool(a, "accept_rules", false))
            {
                res["ok"] = false;
                res["fix"] = "Bố trí còn " + hard + " lỗi [!] theo quy tắc mặt bằng nhà thật của Dalmerix (mục rules từng tầng) — sửa rect / cửa / thang rồi gọi lại với check_only. Chỉ khi người dùng nói rõ muốn giữ đúng như vậy mới gọi lại với accept_rules: true.";
            }
            return res;
        }

        /// <summary>Lệnh AI: ai-mbtd &lt;json|@file&gt; — dựng PgFree + báo cáo; khi hợp lệ và không chỉ kiểm tra thì trả lệnh LISP để vẽ.</summary>
        internal static object Mbtd(Dictionary<string, object> a, out string code)
        {
            // `code` stays null unless the layout is staged for drawing.
            code = null;
            var warn = new List<string>();
            var fr = Build(a, warn);
            var res = Report(fr, warn, a);
            bool check = AiJson.Bool(a, "check_only", false);
            // A check-only request or a failed report returns without staging anything.
            if (check || !(bool)res["ok"]) return res;       // lỗi thì KHÔNG vẽ — AI sửa rồi gọi lại
            string id;
            // The id and both maps are updated under the same lock, giving ids m1, m2, … for the
            // lifetime of the shared counter.
            lock (pend) { id = "m" + (++seq).ToString(CI); pend[id] = fr; pendOpt[id] = a; }
            // The LISP command carries only the quoted id, and `MbtdLisp` resolves it back to the
            // stored layout and options.
            code = "(vnm:ai-mbtd " + Q(id) + ")";
            return res;
        }

        /// <summary>Phục vụ LISP: BEGIN — nạp bố trí và trả dữ liệu dựng vẽ; LINK — tạo liên kết cho bố trí;
        /// END — hoàn tác bản vẽ tạm và thả bố trí.</summary>
        internal static object MbtdLisp(string op, string id)
        {
            PgFree fr; Dictionary<string, object> a;
            // An unknown id leaves both `fr` and `a` null.
            lock (pend) { pend.TryGetValue(id, out fr); pendOpt.TryGetValue(id, out a); }
            if (op == "END")
            {
                if (snap != null) { try { snap.Restore(); } catch { } snap = null; }
                lock (pend) { pend.Remove(id); pendOpt.Remove(id); }
                return "OK";
            }
            if (fr == null) return "ERR:bố trí " + id + " không còn (gọi lại dalmerix_mbtd)";
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // LINK needs only a stored layout, not a prior BEGIN.
            if (op == "LINK") return MbtdLinkCmds.NewAt(doc, MbtdLink.DefaultPath(doc, fr));
            if (op == "BEGIN")
            {
            // A snapshot is taken only when none is held, so repeated BEGINs keep the earliest
            // drawing state until END.
            if (snap == null) snap = MbtdSnap.Take();             // bản vẽ gốc để hoàn tác
            PlanState.Load();
            // The loaded plan state is replaced by this layout, and `EditSig` and `EditOpt0` are
            // derived from the same options.
            PlanState.Opt = fr.O.Clone(); PlanState.Edit = fr; PlanState.EditPlan = PlanGen.FreeBuild(fr);
            PlanState.Editing = true; PlanState.EditSig = PlanState.Sig(PlanState.Opt);
            PlanState.EditOpt0 = PlanState.Opt.Clone();
            PlanState.LotPoly = null;
            // ghi tham số vẽ AI sang bộ nhớ UI trước rồi mới dựng — MbtdCmds.Data
            // đọc các ô này (kích thước · nội thất · trục · mặt cắt …).
            var d = AiJson.Obj(AiJson.Get(a, "draw")) ?? new Dictionary<string, object>();
            // Sections are clamped to 0..4 with a default of 2; zero turns sections off.
            int cuts = (int)Math.Max(0, Math.Min(4, AiJson.Num(d, "sections", 2)));
            int elevN = (int)AiJson.Num(d, "elevations", 1);
            UiMem.Set("mbtd_furn", AiJson.Bool(d, "furniture", true) ? "1" : "0");
            UiMem.Set("mbtd_label", AiJson.Bool(d, "labels", true) ? "1" : "0");
            UiMem.Set("mbtd_dim", AiJson.Bool(d, "dim", true) ? "1" : "0");
            UiMem.Set("mbtd_axes", AiJson.Bool(d, "axes", true) ? "1" : "0");
            UiMem.Set("mbtd_cut", cuts > 0 ? "1" : "0");
            if (cuts > 0) { UiMem.Set("mbtd_cutn", cuts.ToString(CI)); UiMem.Set("mbtd_cutmode", "0"); }
            UiMem.Set("mbtd_elev", elevN > 0 ? "1" : "0");
            // Elevation counts are bucketed to 1, 2 or 4: 3 becomes 2, and 5 becomes 4.
            if (elevN > 0) UiMem.Set("mbtd_elevn", (elevN >= 4 ? 4 : elevN >= 2 ? 2 : 1).ToString(CI));
            UiMem.Set("mbtd_steps", AiJson.Bool(d, "steps", true) ? "1" : "0");
            // AI không khai "at" → đặt ra ngoài bên phải bản vẽ hiện có.
            double[] at = Pt(AiJson.Get(a, "at"));
            // When the extents are inverted, as in an empty drawing, the origin is used. Otherwise
            // the insertion point goes 10 m right of the drawing, rounded up to a whole metre: a
            // max X of 23450 gives 34000, and Y is the min Y floored to a metre.
            if (at == null) { var ext = doc.Database; at = ext.Extmax.X < ext.Extmin.X ? new double[] { 0, 0 } : new double[] { Math.Ceiling((ext.Extmax.X + 10000) / 1000) * 1000, Math.Floor(ext.Extmin.Y / 1000) * 1000 }; }
            // The insertion point is passed as two 5001 (real) values in a result buffer.
            object ret = new MbtdCmds().Data(new ResultBuffer(
                new TypedValue(5001, at[0]), new TypedValue(5001, at[1])));
            // Only a string result counts as drawing data; anything else becomes an error string.
            if (!(ret is string)) return "ERR:bộ dựng không trả dữ liệu vẽ (bố trí còn lỗi: khối chồng / ô trống)";
            return ret;
            }
            // Any operation other than BEGIN, LINK or END is rejected.
            return "ERR:op " + op;
        }
    }
}
