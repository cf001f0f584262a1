using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia {

    /// <summary>Hình học (mm) — gọn, không phụ thuộc AutoCAD.</summary>
    public static partial class PlanGen {

        /// <summary>Tự tách tường.</summary>
        static void Walls(PgFloor f, PgOpt o) { Walls(f, o, 0); }
        static void Walls(PgFloor f, PgOpt o, int entry) {
            // AddPair reads WallEntry. The two-argument overload passes 0, which turns the
            // stair-direction check off.
            WallEntry = entry;
            var cs = f.Cells;
            double fx0 = 0, fx1 = o.W, fy0 = 0, fy1 = o.D;
            for (int i = 0; i < cs.Count; i++) {
                var a = cs[i];
                // [0]=X0 trái [1]=X1 phải [2]=Y0 [3]=Y1 — phát từ bốn mép.
                for (int e = 0; e < 4; e++) {
                    // True for the X edges. It is passed on as vert, so the wall's thickness runs
                    // along X.
                    bool horiz = e < 2;
                    double pos = e == 0 ? a.X0 : e == 1 ? a.X1 : e == 2 ? a.Y0 : a.Y1;
                    double s0 = horiz ? a.Y0 : a.X0, s1 = horiz ? a.Y1 : a.X1;
                    var cov = new List<double[]>();
                    for (int j = 0; j < cs.Count; j++) {
                        if (j == i) continue;
                        var b = cs[j];
                        double bp = e == 0 ? b.X1 : e == 1 ? b.X0 : e == 2 ? b.Y1 : b.Y0;
                        // Edges within 1 mm count as touching. Overlaps under 1 mm, such as corner
                        // contact, are dropped below.
                        if (Math.Abs(bp - pos) > 1) continue;
                        double o0 = Math.Max(s0, horiz ? b.Y0 : b.X0);
                        double o1 = Math.Min(s1, horiz ? b.Y1 : b.X1);
                        if (o1 - o0 < 1) continue;
                        cov.Add(new[] { o0, o1 });
                        // Overlaps are recorded for both cells, so neither draws an outer edge
                        // there. The shared wall is added only from the lower index, once per
                        // pair.
                        if (j >= i) AddPair(f, o, a, b, horiz, pos, o0, o1, e);
                    }
                    foreach (var g in Gaps(s0, s1, cov)) {
                        // Tường ngoài nhà: mép trái/phải (Đ–T) trùng mặt bên của lô.
                        bool side = horiz && (Math.Abs(pos - fx0) < 1 || Math.Abs(pos - fx1) < 1);
                        AddEdge(f, o, a, horiz, pos, g[0], g[1], e, side);
                    }
                }
            }
            MergeWalls(f.Walls);
        }
        /// <summary>Khoảng trống của một mép sau khi trừ phần các ô đối diện phủ.</summary>
        static IEnumerable<double[]> Gaps(double s0, double s1, List<double[]> cov) {
            double p = s0;
            foreach (var iv in cov.OrderBy(v => v[0])) {
                // Example: s0=0, s1=5000, cov {1000,2000},{1500,3000} gives gaps 0–1000 and
                // 3000–5000. Overlapping intervals only push p forward.
                if (iv[0] > p + 1) yield return new[] { p, Math.Min(iv[0], s1) };
                p = Math.Max(p, iv[1]);
            }
            if (s1 > p + 1) yield return new[] { p, s1 };
        }
        static void Body(PgFloor f, bool vert, double a0, double a1,
                         double s0, double s1, double t, bool ext, bool low) {
            var w = new PgWall { T = t, Ext = ext, Low = low };
            if (vert) { w.X0 = a0; w.X1 = a1; w.Y0 = s0; w.Y1 = s1; }
            else { w.Y0 = a0; w.Y1 = a1; w.X0 = s0; w.X1 = s1; }
            f.Walls.Add(w);
        }
        /// <summary>Vách giữa hai ô giáp nhau. mép: 0=X0 1=X1 2=Y0 3=Y1.</summary>
        static void AddPair(PgFloor f, PgOpt o, PgCell a, PgCell b,
                            bool vert, double pos, double t0, double t1, int e) {
            // Trống thông: một trong hai ô là ô trống để thông tầng → KHÔNG vẽ vách.
            if (a.Air && b.Air) {
                PgCell void2 = a.Kind == "THONG" ? a : b.Kind == "THONG" ? b : null;
                PgCell oth2 = (void2 == a) ? b : a;
                // Trừ khi ô bên kia là ban công/sân thượng/sân phơi: vẽ vách thấp dày Ti.
                if (void2 != null && oth2.Kind != "THONG"
                    && (oth2.Kind == "BAL" || oth2.Kind == "STHUONG" || oth2.Kind == "PHOI")) {
                    // This is the direction into the balcony-type cell, by the same rule as ePos.
                    // The low wall lies wholly on that side of pos, not centred on it.
                    int inA = e == 0 || e == 2 ? (oth2 == a ? 1 : -1) : (oth2 == a ? -1 : 1);
                    if (inA > 0) Body(f, vert, pos, pos + o.Ti, t0, t1, o.Ti, false, true);
                    else        Body(f, vert, pos - o.Ti, pos, t0, t1, o.Ti, false, true);
                }
                return;
            }
            if (!a.Air && !b.Air) {
                // --- Hai ô kín: thông nhau thì bỏ vách, trừ cạnh thang không đúng hướng vào ---
                bool wrong = false;
                // Only constant-Y walls between a stair and a non-stair are checked. With
                // WallEntry 2 all of them are kept. With 1 only the stair's Y0 side may open, with
                // −1 only its Y1 side, and 0 skips the check.
                if (!vert && WallEntry != 0 && (a.Kind == "THANG") != (b.Kind == "THANG")) {
                    // inA is the stair cell's own edge facing the other cell: e when a is the
                    // stair, otherwise the opposite Y edge.
                    int inA = a.Kind == "THANG" ? e : (e == 2 ? 3 : 2);
                    wrong = (WallEntry == 2) || ((inA == (WallEntry > 0 ? 2 : 3)) == false);
                }
                if (Open(a.Kind, b.Kind, o) && !wrong) return;
                // Two cells of the same kind where either is Ext are treated as one space and get
                // no wall.
                if (a.Kind == b.Kind && (a.Ext || b.Ext)) return;
                Body(f, vert, pos - o.Ti / 2, pos + o.Ti / 2, t0, t1, o.Ti, false, false);
                return;
            }
            // Một trong hai là trống (phòng/ban công hở trời):
            PgCell air = a.Air ? b : a, kin = a.Air ? a : b;
            if (kin.Kind == "GT") {                 // lan can cầu thang
                Body(f, vert, pos - o.Ti / 2, pos + o.Ti / 2, t0, t1, o.Ti, false, air.Kind == "COR" || air.Kind == "HALL" || air.Kind == "SHC");
                return;
            }
            // Mép đầu (X0/Y0) thì bên trong ô nằm phía (+), mép cuối phía (−).
            int ePos = e == 0 || e == 2 ? 1 : -1;
            // inSide points from pos into the enclosed cell: ePos when a is enclosed, reversed
            // otherwise.
            int inSide = air == a ? ePos : -ePos;    // bên trong ô kín
            // Ô thang/tum/gầm: tường dày To lệch theo trục vách Ti/2.
            if (air.Kind == "THANG" || air.Kind == "TM" || air.Under) {
                if (inSide > 0) Body(f, vert, pos + o.Ti / 2 - o.To, pos + o.Ti / 2, t0, t1, o.To, true, false);
                else           Body(f, vert, pos - o.Ti / 2, pos - o.Ti / 2 + o.To, t0, t1, o.To, true, false);
                return;
            }
            // Any stair on this line that borders open space gives this wall the same offset
            // extents. MergeWalls needs equal extents within 1 mm, so this lets it join the two
            // walls.
            if (StairFacade(f, vert, pos, inSide)) {
                if (inSide > 0) Body(f, vert, pos + o.Ti / 2 - o.To, pos + o.Ti / 2, t0, t1, o.To, true, false);
                else            Body(f, vert, pos - o.Ti / 2, pos - o.Ti / 2 + o.To, t0, t1, o.To, true, false);
                return;
            }
            if (inSide > 0) Body(f, vert, pos, pos + o.To, t0, t1, o.To, true, false);
            else            Body(f, vert, pos - o.To, pos, t0, t1, o.To, true, false);
        }
        /// <summary>Cầu thang phủ một mảng kín liền kề bên trong, cạnh đối diện (đi bộ).</summary>
        static bool StairFacade(PgFloor f, bool vert, double pos, int inSide) {
            foreach (var s in f.Cells) {
                if (!(s.Kind == "THANG" || s.Kind == "TM" || s.Under)) continue;
                double sp = vert ? (inSide > 0 ? s.X0 : s.X1) : (inSide > 0 ? s.Y0 : s.Y1);
                if (Math.Abs(sp - pos) > 1) continue;
                double a0 = vert ? s.Y0 : s.X0, a1 = vert ? s.Y1 : s.X1;
                foreach (var c in f.Cells) {
                    if (!c.Air || c.Kind == "GT") continue;
                    double cp = vert ? (inSide > 0 ? c.X1 : c.X0) : (inSide > 0 ? c.Y1 : c.Y0);
                    if (Math.Abs(cp - pos) > 1) continue;
                    double cs0 = vert ? c.Y0 : c.X0, cs1 = vert ? c.Y1 : c.X1;
                    if (Math.Min(a1, cs1) - Math.Max(a0, cs0) > 1) return true;
                }
            }
            return false;
        }
        /// <summary>Vách ở phần mép không giáp ô nào: ô kín dày To, ô trống dày Ti (thấp);
        /// lan can cầu thang và ban công ở mặt bên dày To.</summary>
        static void AddEdge(PgFloor f, PgOpt o, PgCell a, bool vert, double pos, double s0, double s1,
                            int e, bool side) {
            int ePos = e == 0 || e == 2 ? 1 : -1;   // bên trong ô nằm phía (+)/(−)
            double th; bool ext = true; bool low = false;
            if (a.Kind == "THONG") return;             // trống thông — không vẽ vách
            if (a.Kind == "HIEN") {                     // hiên — chỉ vẽ tường ở mặt bên
                if (!side) return;
                th = o.To;
                if (ePos > 0) Body(f, vert, pos, pos + th, s0, s1, th, true, false);
                else         Body(f, vert, pos - th, pos, s0, s1, th, true, false);
                return;
            }
            if (a.Air) {
                if (a.Kind == "GT") { th = o.To; }             // lan can cầu thang
                else if (a.Kind == "BAL" && side) { th = o.To; }  // ban công ở mặt bên
                else { th = o.Ti; low = true; }                // chấn song/lam/lan can ra ngoài
            } else { th = o.To; }                              // tường ngoài dày mặt
            if (ePos > 0) Body(f, vert, pos, pos + th, s0, s1, th, ext, low);
            else         Body(f, vert, pos - th, pos, s0, s1, th, ext, low);
        }

        /// <summary>Gộp hai đoạn tường cùng dày, cùng loại, cùng trục và chạm/chồng nhau.
        /// Lặp tới hết.</summary>
        static void MergeWalls(List<PgWall> ws) {
            bool again = true;
            while (again) {
                again = false;
                // The whole scan restarts after each merge because RemoveAt shifts indices. A
                // keeps the merged extent and B is removed.
                for (int i = 0; i < ws.Count && !again; i++)
                    for (int j = i + 1; j < ws.Count && !again; j++) {
                        var A = ws[i]; var B = ws[j];
                        if (A.T != B.T || A.Low != B.Low || A.Ext != B.Ext) continue;
                        // A counts as running along Y when its X width is within T+1. Its X
                        // extents must match B's, and the Y ranges must touch or overlap within 1
                        // mm.
                        if (Math.Abs(A.X0 - B.X0) < 1 && Math.Abs(A.X1 - B.X1) < 1
                            && A.Y1 >= B.Y0 - 1 && B.Y1 >= A.Y0 - 1 && A.X1 - A.X0 <= A.T + 1) {
                            A.Y0 = Math.Min(A.Y0, B.Y0); A.Y1 = Math.Max(A.Y1, B.Y1);
                            ws.RemoveAt(j); again = true;
                        } else if (Math.Abs(A.Y0 - B.Y0) < 1 && Math.Abs(A.Y1 - B.Y1) < 1
                            && A.X1 >= B.X0 - 1 && B.X1 >= A.X0 - 1 && A.Y1 - A.Y0 <= A.T + 1) {
                            A.X0 = Math.Min(A.X0, B.X0); A.X1 = Math.Max(A.X1, B.X1);
                            ws.RemoveAt(j); again = true;
                        }
                    }
            }
        }

        /// <summary>Lòng ô: mỗi ô trừ phần tường lấn vào ở mép.</summary>
        static void Nets(PgFloor f, PgOpt o) {
            foreach (var a in f.Cells) {
                a.NX0 = a.X0; a.NX1 = a.X1; a.NY0 = a.Y0; a.NY1 = a.Y1;
                foreach (var w in f.Walls) {
                    bool vert = w.X1 - w.X0 <= w.T + 1, horiz = w.Y1 - w.Y0 <= w.T + 1;
                    // The overlap must exceed the wall thickness, so a perpendicular wall meeting
                    // only at a corner does not trim this cell.
                    bool aY = Math.Min(w.Y1, a.Y1) - Math.Max(w.Y0, a.Y0) > w.T;
                    bool aX = Math.Min(w.X1, a.X1) - Math.Max(w.X0, a.X0) > w.T;
                    if (vert) {
                        // A wall trims the cell only when it starts at or before the cell edge and
                        // ends inside the cell. Walls fully outside the cell or spanning all of it
                        // are ignored.
                        if (aY && w.X0 <= a.X0 + 1 && w.X1 > a.X0 + 1 && w.X1 < a.X1) a.NX0 = Math.Max(a.NX0, w.X1);
                        if (aY && w.X1 >= a.X1 - 1 && w.X0 < a.X1 - 1 && w.X0 > a.X0) a.NX1 = Math.Min(a.NX1, w.X0);
                    }
                    if (horiz) {
                        if (aX && w.Y0 <= a.Y0 + 1 && w.Y1 > a.Y0 + 1 && w.Y1 < a.Y1) a.NY0 = Math.Max(a.NY0, w.Y1);
                        if (aX && w.Y1 >= a.Y1 - 1 && w.Y0 < a.Y1 - 1 && w.Y0 > a.Y0) a.NY1 = Math.Min(a.NY1, w.Y0);
                    }
                }
            }
        }

        static void Name(PgFloor f) {
        }

        /// <summary>Số bậc theo chiều cao tầng (~175mm/bậc).</summary>
        static int Risers(double h) { return (int)Math.Ceiling(h / 175.0 - 1e-9); }

        /// <summary>Chiều dài thang: số bậc lẻ, chia hai vế, mỗi bậc 260; thang có bậc quạt
        /// bớt 5 bậc, không có thì chiếu nghỉ tối thiểu 0,9 m.</summary>
        static double StairLen(double h, double flight, bool wind) {
            // Example h=3200: 19 risers. Without winders, 17 treads split 9+8, giving 2340 +
            // max(flight, 900). With winders, 13 treads give 1820 + flight.
            int risers = h > 0 ? (Risers(h) % 2 == 0 ? Risers(h) + 1 : Risers(h)) : 1;
            int treads = risers - 1 - (wind ? 5 : 1);
            int a = (treads + 1) / 2, b = treads - a;
            return Math.Max(a, b) * 260 + (wind ? flight : Math.Max(flight, 900));
        }
        /// <summary>Chiều dài chiếu nghỉ đầu tới (tối thiểu 0,9 m).</summary>
        static double ArriveU(PgOpt o) { return Math.Max(900, o.Flight); }
        /// <summary>Chiều dài thang hai vế: bớt hai bậc ở chỗ quay.</summary>
        static double StairLenL(double h, double flight) {
            // Example h=3200: 17 treads give 2340 + flight. Here flight is not raised to 900.
            int r = OddRisers(h);
            int t = r - 2;                                   // quay một vạch giữa hai vế
            int a = (t + 1) / 2, b = t - a;
            return Math.Max(a, b) * 260 + flight;
        }

        /// <summary>Số bậc làm tròn lên số lẻ.</summary>
        static int OddRisers(double h) {
            int r = Risers(h); return r % 2 == 0 ? r + 1 : r;
        }
        /// <summary>Chiều dài chạy theo mặt bậc TreadI: quá 21 bậc thì thêm chiếu nghỉ
        /// (tối thiểu 0,9 m).</summary>
        static double RunI(double h, double flight) {
            int r = OddRisers(h);
            // Example h=3700: 22 risers become 23, which is over 21, so 21 treads plus a landing
            // of at least 900. For h=3200, 18 treads and no landing.
            if (r > 21) return (r - 2) * TreadI + Math.Max(flight, 900);
            return (r - 1) * TreadI;
        }

        /// <summary>Sinh ngôi nhà hoàn chỉnh từ một cấu hình — không đụng AutoCAD.
        /// Không sinh được thì tự hạ chuẩn từng bước trên một bản sao; cấu hình gốc bất biến.</summary>
        public static List<PgPlan> Generate(PgOpt o0) {
            List<PgPlan> typo = null;
            // Any exception from Typo is stored in TypoWhy, and generation falls back to
            // GenerateCore.
            try { typo = Typo(o0); }
            catch (Exception ex) { TypoWhy = "lỗi: " + ex.Message; typo = null; }
            if (typo != null && typo.Count > 0) { LastWhy = null; return typo; }
            var res = GenerateCore(o0);
            // Relaxing is tried only with a stair and more than one level.
            if (res.Count > 0 || !o0.Stair || o0.Levels.Count <= 1) return res;
            string why = LastWhy;
            // Only the clone is edited, so o0 is unchanged even when a relaxed plan is returned.
            var o = o0.Clone();
            var done = new List<KeyValuePair<int, string>>();
            for (int k = 0; k < 14; k++) {
                if (!Relax(o, done)) break;
                res = GenerateCore(o);
                if (res.Count > 0) {
                    // done holds every step so far. Inserting each at index 0 puts the latest drop
                    // first in a floor's notes. Keys outside the floor range are skipped.
                    foreach (var p in res)
                        foreach (var d in done)
                            if (d.Key >= 0 && d.Key < p.Floors.Count)
                                p.Floors[d.Key].Notes.Insert(0, "Chương trình vượt sức chứa của lô — đã bớt " + d.Value);
                    LastWhy = null;
                    return res;
                }
            }
            // Restores the reason captured before relaxing.
            LastWhy = why;
            return new List<PgPlan>();
        }
        /// <summary>Tự hạ chuẩn khi lô không chứa nổi: bớt phòng sinh hoạt, kho, ban công,
        /// WC thừa, WC riêng, phòng thờ tầng giữa, sân thượng, bếp riêng, gara — mỗi lần gọi một
        /// hạng, rồi hạ phòng ngủ, giặt. Ghi lại tầng và lý do vào done.</summary>
        static bool Relax(PgOpt o, List<KeyValuePair<int, string>> done) {
            var Ls = o.Levels; int n = Ls.Count;
            // pass applies one category to every matching level and logs each one. Relax returns
            // after the first category that changes anything, so the order below is the drop
            // priority.
            Func<Func<PgLevel, int, bool>, Action<PgLevel>, string, bool> pass =
                (has, act, what) => {
                    bool any = false;
                    for (int i = 0; i < n; i++) if (has(Ls[i], i)) {
                        act(Ls[i]);
                        done.Add(new KeyValuePair<int, string>(i, what));
                        any = true;
                    }
                    return any;
                };
            if (pass((L, i) => L.Family && !L.Living, L => { L.Family = false; }, "phòng sinh hoạt chung")) return true;
            // This pass spares Tum levels; a later pass removes their storage too.
            if (pass((L, i) => L.Store && !L.Tum, L => { L.Store = false; }, "kho")) return true;
            if (pass((L, i) => L.Balcony, L => { L.Balcony = false; }, "ban công")) return true;
            if (pass((L, i) => L.Wcs > Math.Max(1, L.Beds), L => { L.Wcs = Math.Max(1, L.Beds); }, "WC thừa")) return true;
            if (pass((L, i) => L.Ensuite, L => { L.Ensuite = false; }, "WC riêng (khép kín → WC chung)")) return true;
            // The top-most worship level is never dropped, since a higher level must still have
            // one.
            if (pass((L, i) => L.Worship && !L.Tum
                        && Ls.Skip(i + 1).Any(x => x.Worship),
                     L => { L.Worship = false; }, "phòng thờ (đã có ở tầng trên)")) return true;
            if (pass((L, i) => L.Store, L => { L.Store = false; }, "kho")) return true;
            if (pass((L, i) => L.Terrace && !L.Tum, L => { L.Terrace = false; }, "sân thượng")) return true;
            if (pass((L, i) => L.KitchenSep, L => { L.KitchenSep = false; }, "bếp riêng (thành bếp + ăn liền)")) return true;
            if (pass((L, i) => L.Living && L.Park == 2, L => { L.Park = 1; }, "gara ô tô (thành để xe máy)")) return true;
            // Each call removes one bed from every living level until it has none. WCs are capped
            // at beds+1, with a minimum of 1.
            if (pass((L, i) => L.Living && L.Beds > 0,
                     L => { L.Beds--; L.Wcs = Math.Max(1, Math.Min(L.Wcs, L.Beds + 1)); }, "1 phòng ngủ")) return true;
            // Bớt một phòng ngủ ở tầng nhiều phòng ngủ nhất (trên 1), có ghi lý do.
            int bi = -1;
            // Ties go to the lowest index. Here WCs are capped at beds, not beds+1.
            for (int i = 0; i < n; i++) if (Ls[i].Beds > 1)
                if (bi < 0 || Ls[i].Beds > Ls[bi].Beds) bi = i;
            if (bi >= 0) {
                Ls[bi].Beds--; Ls[bi].Wcs = Math.Max(1, Math.Min(Ls[bi].Wcs, Ls[bi].Beds));
                done.Add(new KeyValuePair<int, string>(bi, "1 phòng ngủ"));
                return true;
            }
            if (pass((L, i) => L.Laundry && !L.Tum && i < n - 1,
                     L => { L.Laundry = false; }, "giặt (đưa lên tầng trên cùng / tum)")) return true;
            // false means nothing is left to drop, which ends the loop in Generate.
            return false;
        }

    }
}
