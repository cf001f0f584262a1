using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace TorvoLia
{
    public static partial class PlanGen
    {
        /// <summary>
        /// Adds a block dropped at centre (cx, cy) on a floor. It returns the placed box, or null
        /// when the code is unknown or no free spot is left. A code of "T" plus one digit is a
        /// stair, and the digit becomes SKind.
        /// </summary>
        public static PgBox FreeAdd(PgFree e, int floor, string code, double cx, double cy)
        {
            var o = e.O;
            var b = new PgBox();
            if (code.Length == 2 && code[0] == 'T' && char.IsDigit(code[1])) // [10.0p11.1] thang → 1 khối kéo dãn
            {
                b.Kind = "THANG";
                b.SKind = code[1] - '0';
                b.STurn = 0;
                b.SRot = 1;
                // Clear width is the house width minus two outer walls. Example: W 3600 with To
                // 200 gives 3200, so the flight is 900 wide.
                b.SW = o.W - 2 * o.To >= 3200 ? 900 : 800;  // nhà rộng → thang rộng hơn
                b.SB = 260;
                b.SGap = b.SKind == 3 ? 100 : 150;
                b.SLand = Math.Max(b.SW, 900);        // chiếu nghỉ ≥ 900 và ≥ rộng thang
                double w, d;
                // The size is computed first so the box can be centred on the drop point.
                // FreeStairBox then reshapes it after clamping.
                FreeStairSize(b, o, FreeMaxH(e), out w, out d);
                b.X0 = cx - w / 2; b.X1 = cx + w / 2;
                b.Y0 = cy - d / 2; b.Y1 = cy + d / 2;
                FreeClamp(b, o);
                FreeStairBox(b, o, FreeMaxH(e), false); // kéo bóp khớp công thức bản vẽ
            }
            else
            {
                var m = FreeModules.FirstOrDefault(x => x[0] == code);
                // FreeAddWhy is cleared so callers can tell an unknown code apart from a rejection
                // for lack of room.
                if (m == null) { FreeAddWhy = null; return null; }
                b.Kind = code;
                // Row layout is code at [0], width at [2] and depth at [3]. Parsing is invariant,
                // so a decimal point is always '.'.
                double w = double.Parse(m[2], System.Globalization.CultureInfo.InvariantCulture);
                double d = double.Parse(m[3], System.Globalization.CultureInfo.InvariantCulture);
                b.X0 = cx - w / 2; b.X1 = cx + w / 2;
                b.Y0 = cy - d / 2; b.Y1 = cy + d / 2;
            }
            // Runs for both branches so no block starts outside the house outline.
            FreeClamp(b, o);
            b.Id = e.Next++;
            // Thả khối chạy-theo (thang/lớp cột dọc): vào MỌI tầng tại ô thả, gắn
            // nhóm.
            var lk = FreeLinked(b.Kind);
            if (lk)
                FreeFitLinked(e, floor, b);          // vừa trống cả nhóm rồi mới đặt
            else
                FreeFitAgainst(o, b, FreeFloorObs(e, floor, b), true); // khớp: đầy tầng hiện tại bóp theo

            // Link is set only after fitting. While fitting, b is therefore treated as a group of
            // one, with obstacles taken from every floor.
            if (lk) b.Link = b.Id;
            for (int i = 0; i < e.Floors.Count; i++)
                if (i == floor || b.Link != 0)       // phòng đơn chỉ nằm tầng đã đứng
                {
                    // The floor the block was dropped on keeps b itself. Other floors get clones
                    // with their own ids but the same Link.
                    var q = i == floor ? b : b.Clone();
                    if (i != floor) q.Id = e.Next++;
                    e.Floors[i].Boxes.Add(q);
                }
            // Snapping can pull the room back onto a neighbour, so it is fitted again afterwards.
            if (b.Link == 0) // phòng đơn: hút dính cạnh sẵn có rồi khớp lại vào chỗ trống
            {
                FreeSnapNew(e, floor, b, 600);
                FreeFitAgainst(o, b, FreeFloorObs(e, floor, b), true);
            }
            if (b.Link != 0)
                FreeCarve(e, b);                     // cả dãy tầng: tầng nào dính tầng nấy bóp
            else
                FreeResolve(e, floor, b, 0);
            // Vẫn chồng sau các lượt bóp → TỪ CHỐI, không nhận âm thầm.
            var ov = b.Link == 0 ? FreeOverlap(e, floor, b) : null;
            if (ov != null)
            {
                // A single room exists only on this floor, so one removal undoes the add. The id
                // taken from e.Next stays used.
                e.Floors[floor].Boxes.Remove(b);
                FreeAddWhy = "Không còn chỗ trống cho " + FreeName(code)
                    + " ở tầng này (chỗ thả đã có " + FreeName(ov.Kind)
                    + ") — thu nhỏ / dời phòng bên cạnh cho có chỗ trống rồi thả lại.";
                return null;
            }
            return b;
        }

        // Bậc tam cấp ngoài cửa chính tầng 1 khi nền nhà cao hơn sân; có hiên
        // (HIEN) sát ngoài cửa thì bậc trải theo bề rộng hiên.
        public static bool FreeFrontSteps(PgPlan p, double ground, out int n,
            out double x0, out double y0, out double x1, out double y1)
        {
            n = 0; x0 = y0 = x1 = y1 = 0;
            // A ground level within 30 of the floor needs no steps. Ground is negative when the
            // floor sits above the yard.
            if (p == null || p.Floors.Count == 0 || ground > -30) return false;
            // Rises are about 150 each, with a minimum of 1. Example: ground -450 gives n = 3, and
            // at 300 per tread the run is 900 deep.
            n = Math.Max(1, (int)Math.Round(-ground / 150.0));
            var sf = p.Floors[0];
            foreach (var q in sf.Opens.Where(q => q.AlongX && q.Y < p.D / 2
                && (q.Kind == "CUACHINH" || q.Kind == "CUON"
                    || q.Tag != null && !IsWindow(q.Kind) && q.Kind != "CUATM"
                    && q.Y < Math.Max(q.WallT, 100) + 1))
                .OrderByDescending(q => q.Kind == "CUACHINH" || q.Kind == "CUON")
                .ThenByDescending(q => q.Width))
            {
                // With no wall thickness on the opening, the thickest wall on the floor is used,
                // or 220 if there are none.
                double tq = q.WallT > 0 ? q.WallT
                    : sf.Walls.Select(w => w.T).DefaultIfEmpty(220).Max();
                y0 = q.Y - tq / 2; y1 = y0 - n * 300;
                x0 = Math.Max(0, q.X - q.Width / 2 - 300);
                x1 = Math.Min(p.W, q.X + q.Width / 2 + 300);
                double yo = y0;   // mặt ngoài tường chứa cửa
                var hi = sf.Cells.FirstOrDefault(c => c.Kind == "HIEN"
                    && q.X > c.X0 && q.X < c.X1 && Math.Abs(c.Y1 - yo) < 2);
                // A veranda whose top edge lies within 2 of the wall's outer face carries the
                // steps across its own width, starting below it.
                if (hi != null) { y0 = hi.Y0; y1 = y0 - n * 300; x0 = hi.X0; x1 = hi.X1; }
                // Narrower than 600 means this door is skipped and the next one is tried.
                if (x1 - x0 >= 600) return true;
            }
            return false;
        }

        // Ô đầu tiên (thứ tự nền) chồng ô khác ĐẬM hơn ngưỡng MissTerr.
        public static PgBox FreeOverlap(PgFree e, int k, PgBox b)
        {
            if (e == null || k < 0 || k >= e.Floors.Count) return null;
            return e.Floors[k].Boxes.FirstOrDefault(q => q != b
                && !(b.Link != 0 && q.Link == b.Link)    // khối cùng nhóm chạy-theo thì chồng vô hại
                && OvX(q, b) > MissTerr && OvY(q, b) > MissTerr);
        }

        // MỌI cặp khối chồng nhau đậm hơn ngưỡng MissTerr trên tầng k.
        // Cùng nhóm chạy-theo thì bỏ (chồng vô hại).
        public static List<PgBox[]> FreeOverlaps(PgFree e, int k)
        {
            var list = new List<PgBox[]>();
            if (e == null || k < 0 || k >= e.Floors.Count) return list;
            var bx = e.Floors[k].Boxes;
            for (int i = 0; i < bx.Count; i++)
                for (int j = i + 1; j < bx.Count; j++)
                    if ((bx[i].Link == 0 || bx[i].Link != bx[j].Link)
                        && OvX(bx[i], bx[j]) > MissTerr && OvY(bx[i], bx[j]) > MissTerr)
                        list.Add(new[] { bx[i], bx[j] });
            return list;
        }

        // Phòng đơn còn chồng trên tầng k → khớp lại vào chỗ trống; khối chạy-theo bỏ qua.
        public static bool FreeSettle(PgFree e, int k, PgBox b, bool trim)
        {
            if (b.Link != 0 || FreeOverlap(e, k, b) == null) return true;
            FreeFitAgainst(e.O, b, FreeFloorObs(e, k, b), trim);
            return FreeOverlap(e, k, b) == null;
        }

        // Dời b tới vị trí trống gần nhất (thử các chỗ áp sát cạnh vật cản, 2 lượt);
        // không còn chỗ mà trim → cắt bớt b cho hết chồng.
        public static bool FreeFitAgainst(PgOpt o, PgBox b, List<PgBox> obs, bool trim)
        {
            // Touching edges do not count, because Ov needs more than 1 of overlap on each axis.
            if (obs == null || !obs.Any(q => Ov(q, b))) return true;
            double x0 = b.X0, y0 = b.Y0;
            double w = b.X1 - b.X0, d = b.Y1 - b.Y0;
            Func<double, double, bool> free = (x, y) =>
            {
                var t = new PgBox { X0 = x, Y0 = y, X1 = x + w, Y1 = y + d };
                return !obs.Any(q => Ov(q, t));
            };
            var cand = new List<double[]>();
            var seeds = new List<double[]> { new[] { x0, y0 } };
            // Pass two starts from every pass-one spot, so the candidate list can grow to roughly
            // sixteen times the square of the number of overlapped obstacles.
            for (int pass = 0; pass < 2; pass++)
            {
                var next = new List<double[]>();
                foreach (var s in seeds)
                {
                    var t = new PgBox { X0 = s[0], Y0 = s[1], X1 = s[0] + w, Y1 = s[1] + d };
                    foreach (var j in obs.Where(q => Ov(q, t)))
                        foreach (var c in new[] { new[] { j.X0 - w, s[1] }, new[] { j.X1, s[1] },
                            new[] { s[0], j.Y0 - d }, new[] { s[0], j.Y1 } })
                        {
                            // If the block is wider than the house, o.W - w is negative and the
                            // position falls back to 0.
                            double px = Math.Max(0, Math.Min(o.W - w, c[0]));
                            double py = Math.Max(0, Math.Min(o.D - d, c[1]));
                            cand.Add(new[] { px, py });
                            next.Add(new[] { px, py });
                        }
                }
                seeds = next;
            }
            double best = double.MaxValue, bx = 0, by = 0;
            foreach (var t in cand)
                if (free(t[0], t[1]))
                {
                    // Distance is Manhattan and measured from the original lower-left corner. Ties
                    // keep the first candidate.
                    double dist = Math.Abs(t[0] - x0) + Math.Abs(t[1] - y0);
                    if (dist < best) { best = dist; bx = t[0]; by = t[1]; }
                }
            if (best < double.MaxValue)
            {
                b.X0 = bx; b.X1 = bx + w;
                b.Y0 = by; b.Y1 = by + d;
                return true;
            }
            if (!trim) return false;
            var cut = new List<PgBox>();
            foreach (var s in cand)
            {
                var t = new PgBox { X0 = s[0], Y0 = s[1], X1 = s[0] + w, Y1 = s[1] + d };
                // Up to 4 cuts are made, one obstacle at a time. The loop stops early once nothing
                // overlaps or a cut would leave less than 300.
                for (int n = 0; n < 4; n++)
                {
                    var y = obs.FirstOrDefault(q => Ov(q, t));
                    if (y == null || !CutAway(t, y)) break;
                }
                if (!obs.Any(q => Ov(q, t)) && t.X1 - t.X0 >= 300 && t.Y1 - t.Y0 >= 300)
                    cut.Add(t);
            }
            if (cut.Count > 0)
            {
                // Areas within 1 of the largest count as equal. Among those, the piece whose
                // centre is closest to the original centre wins.
                double amax = cut.Max(c => (c.X1 - c.X0) * (c.Y1 - c.Y0));
                double cx0 = x0 + w / 2, cy0 = y0 + d / 2;
                var pick = cut.Where(c => (c.X1 - c.X0) * (c.Y1 - c.Y0) >= amax - 1)
                    .OrderBy(c => Math.Abs((c.X0 + c.X1) / 2 - cx0) + Math.Abs((c.Y0 + c.Y1) / 2 - cy0))
                    .First();
                b.X0 = pick.X0; b.X1 = pick.X1;
                b.Y0 = pick.Y0; b.Y1 = pick.Y1;
                return true;
            }
            // Last resort is to trim b where it stands. The result says whether any overlap is
            // still left.
            foreach (var r in obs.Where(q => Ov(q, b)).ToList())
                CutAway(b, r);
            return !obs.Any(q => Ov(q, b));
        }

        // Vật cản trên tầng k cho b: bỏ chính b, khối cùng nhóm và mảnh vụn < 50.
        private static List<PgBox> FreeFloorObs(PgFree e, int k, PgBox b)
        {
            // Slivers under 50 on either side are not treated as obstacles.
            return e.Floors[k].Boxes.Where(q => q != b
                && (b.Link == 0 || q.Link != b.Link)
                && q.X1 - q.X0 >= 50 && q.Y1 - q.Y0 >= 50).ToList();
        }

        // Khối chạy-theo: tìm chỗ trống chung cho mọi tầng (không được thì chỉ tầng k),
        // rồi dời cả nhóm theo cùng độ lệch.
        public static bool FreeFitLinked(PgFree e, int k, PgBox b)
        {
            var grp = e.Floors.SelectMany(f => f.Boxes)
                .Where(x => b.Link != 0 && x.Link == b.Link).ToList();
            if (!grp.Contains(b)) grp.Add(b);
            double x0 = b.X0, y0 = b.Y0;
            // The first pass tries a spot that is free on every floor. The second only clears
            // floor k.
            foreach (var all in new[] { true, false })
            {
                var obs = new List<PgBox>();
                for (int j = 0; j < e.Floors.Count; j++)
                    obs.AddRange(e.Floors[j].Boxes.Where(q => (all || j == k) && !grp.Contains(q)));
                if (!obs.Any(q => Ov(q, b)) || FreeFitAgainst(e.O, b, obs, false)) break;
            }
            double dx = b.X0 - x0, dy = b.Y0 - y0;
            // A move under 0.5 in both axes counts as no move, and the group is left alone.
            if (Math.Abs(dx) < 0.5 && Math.Abs(dy) < 0.5) return false;
            foreach (var g in grp)
                if (g != b)
                {
                    g.X0 += dx; g.X1 += dx;
                    g.Y0 += dy; g.Y1 += dy;
                }
            return true;
        }

        // Giữ khối trong khuôn nhà (co lại nếu lớn hơn nhà).
        public static void FreeClamp(PgBox b, PgOpt o)
        {
            // Example: a 6000-wide box in a 5000-wide house shrinks to 5000 and sits at x = 0.
            double w = Math.Min(b.X1 - b.X0, o.W);
            double d = Math.Min(b.Y1 - b.Y0, o.D);
            double x = Math.Max(0, Math.Min(o.W - w, b.X0));
            double y = Math.Max(0, Math.Min(o.D - d, b.Y0));
            b.X0 = x; b.X1 = x + w;
            b.Y0 = y; b.Y1 = y + d;
        }

        static double OvX(PgBox a, PgBox b)
        {
            return Math.Min(a.X1, b.X1) - Math.Max(a.X0, b.X0);
        }

        static double OvY(PgBox a, PgBox b)
        {
            return Math.Min(a.Y1, b.Y1) - Math.Max(a.Y0, b.Y0);
        }

        static bool Ov(PgBox a, PgBox b)
        {
            return OvX(a, b) > 1 && OvY(a, b) > 1;
        }

        // Cắt phần a chồng lên b theo phương chồng ít hơn trước; phần còn lại phải ≥ 300.
        static bool CutAway(PgBox a, PgBox b)
        {
            double ox = OvX(a, b), oy = OvY(a, b);
            for (int pass = 0; pass < 2; pass++)
            {
                // Pass 0 cuts across the smaller overlap and keeps the side of a away from b's
                // centre. Pass 1 tries the other axis. If both leave less than 300, a is
                // unchanged.
                bool alongX = pass == 0 ? ox <= oy : ox > oy;
                double x0 = a.X0, x1 = a.X1, y0 = a.Y0, y1 = a.Y1;
                if (alongX)
                {
                    if ((a.X0 + a.X1) / 2 < (b.X0 + b.X1) / 2) x1 = b.X0;
                    else x0 = b.X1;
                }
                else if ((a.Y0 + a.Y1) / 2 < (b.Y0 + b.Y1) / 2) y1 = b.Y0;
                else y0 = b.Y1;
                if (x1 - x0 >= 300 && y1 - y0 >= 300)
                {
                    a.X0 = x0; a.X1 = x1;
                    a.Y0 = y0; a.Y1 = y1;
                    return true;
                }
            }
            return false;
        }

        // mode 0: cắt b theo khối chồng nhiều nhất; 1: đẩy b ra; 2: b giữ nguyên,
        // khối khác bị cắt (không cắt được thì bỏ).
        public static void FreeResolve(PgFree e, int k, PgBox b, int mode)
        {
            var o = e.O;
            var others = e.Floors[k].Boxes.Where(q => q != b
                && (b.Link == 0 || q.Link != b.Link)).ToList();
            if (mode == 2)
            {
                // Linked blocks are never removed here. A single room that cannot be cut down to
                // at least 300 is deleted from the floor.
                foreach (var d in others.Where(q => Ov(q, b)).ToList())
                    if (d.Link == 0 && !CutAway(d, b))
                        e.Floors[k].Boxes.Remove(d);
                return;
            }
            // At most 8 rounds, each taking the largest overlap first. Mode 1 clamps after each
            // push, which can bring a pushed block back into overlap.
            for (int n = 0; n < 8; n++)
            {
                var g = others.Where(x => Ov(x, b))
                    .OrderByDescending(x => OvX(x, b) * OvY(x, b)).FirstOrDefault();
                if (g == null) return;
                if (mode == 0)
                {
                    if (!CutAway(b, g)) return;
                }
                else
                {
                    double ox = OvX(b, g), oy = OvY(b, g);
                    if (ox <= oy)
                    {
                        double s = (b.X0 + b.X1) / 2 < (g.X0 + g.X1) / 2 ? -ox : ox;
                        b.X0 += s; b.X1 += s;
                    }
                    else
                    {
                        double s = (b.Y0 + b.Y1) / 2 < (g.Y0 + g.Y1) / 2 ? -oy : oy;
                        b.Y0 += s; b.Y1 += s;
                    }
                    FreeClamp(b, o);
                }
            }
        }

        // Hút cạnh b vào cạnh nhà / cạnh khối khác gần nhất trong khoảng tol.
        public static void FreeSnapNew(PgFree e, int k, PgBox b, double tol)
        {
            var xs = new List<double> { 0, e.O.W };
            var ys = new List<double> { 0, e.O.D };
            foreach (var d in e.Floors[k].Boxes)
                if (d != b)
                {
                    xs.Add(d.X0); xs.Add(d.X1);
                    ys.Add(d.Y0); ys.Add(d.Y1);
                }
            // Starting at tol + 1 means nothing beyond tol snaps. The X and Y shifts are chosen
            // separately, and ties keep the edge found first.
            double dx = 0, bestX = tol + 1, dy = 0, bestY = tol + 1;
            foreach (var x in xs)
                foreach (var v in new[] { b.X0, b.X1 })
                    if (Math.Abs(x - v) < bestX) { bestX = Math.Abs(x - v); dx = x - v; }
            foreach (var y in ys)
                foreach (var v in new[] { b.Y0, b.Y1 })
                    if (Math.Abs(y - v) < bestY) { bestY = Math.Abs(y - v); dy = y - v; }
            if (bestX <= tol) { b.X0 += dx; b.X1 += dx; }
            if (bestY <= tol) { b.Y0 += dy; b.Y1 += dy; }
            FreeClamp(b, e.O);
        }

        // Mỗi tầng có bản của b: các khối khác nhường chỗ cho nó.
        public static void FreeCarve(PgFree e, PgBox b)
        {
            for (int a = 0; a < e.Floors.Count; a++)
            {
                // A single room is handled only on floors that actually hold it.
                var c = b.Link != 0
                    ? e.Floors[a].Boxes.FirstOrDefault(q => q.Link == b.Link)
                    : (e.Floors[a].Boxes.Contains(b) ? b : null);
                if (c != null) FreeResolve(e, a, c, 2);
            }
        }

        // Giới hạn kéo cạnh (edge: 1 trái, 2 phải, 4 dưới, 8 trên) tới khối kề.
        public static void FreeLimit(PgFree e, int k, PgBox b, int edge,
            ref double x0, ref double y0, ref double x1, ref double y1)
        {
            foreach (var a in e.Floors[k].Boxes)
            {
                if (a == b || b.Link != 0 && a.Link == b.Link) continue;
                bool oy = Math.Min(y1, a.Y1) - Math.Max(y0, a.Y0) > 1;
                bool ox = Math.Min(x1, a.X1) - Math.Max(x0, a.X0) > 1;
                // Only blocks beyond the dragged edge, within 1, and overlapping on the other axis
                // limit it. Limits only ever pull the values inward.
                if ((edge & 2) != 0 && oy && a.X0 >= b.X1 - 1 && x1 > a.X0) x1 = a.X0;
                if ((edge & 1) != 0 && oy && a.X1 <= b.X0 + 1 && x0 < a.X1) x0 = a.X1;
                if ((edge & 8) != 0 && ox && a.Y0 >= b.Y1 - 1 && y1 > a.Y0) y1 = a.Y0;
                if ((edge & 4) != 0 && ox && a.Y1 <= b.Y0 + 1 && y0 < a.Y1) y0 = a.Y1;
            }
        }

        // b cùng mọi bản cùng nhóm chạy-theo trên các tầng.
        public static IEnumerable<PgBox> FreeLinkedBoxes(PgFree e, PgBox b)
        {
            if (b.Link == 0) return new[] { b };
            return e.Floors.SelectMany(f => f.Boxes).Where(x => x.Link == b.Link);
        }

        // Cạnh sát biên nhà trừ tường ngoài, cạnh trong trừ nửa tường trong.
        static double Inset(double v, double lo, double hi, PgOpt o, bool low)
        {
            // Example: W 5000, To 220, Ti 110. A box from 0 to 3000 has an inner span from 220 to
            // 2945.
            return Math.Abs(v - (low ? lo : hi)) < 1 ? o.To : o.Ti / 2;
        }

        // Lòng trong của khối sau khi trừ tường.
        public static void FreeInner(PgBox b, PgOpt o,
            out double x0, out double y0, out double x1, out double y1)
        {
            x0 = b.X0 + Inset(b.X0, 0, o.W, o, true);
            x1 = b.X1 - Inset(b.X1, 0, o.W, o, false);
            y0 = b.Y0 + Inset(b.Y0, 0, o.D, o, true);
            y1 = b.Y1 - Inset(b.Y1, 0, o.D, o, false);
        }

        // Tham số vẽ thang lấy từ khối thang.
        static StairP FreeStairP(PgBox b, double h, int view)
        {
            var p = new StairP { Kind = b.SKind, Turn = b.STurn, Dir = b.SMir ? 1 : 0,
                H = h, N = FreeStairN(b, h), W = b.SW, B = b.SB,
                Land = b.SLand, Gap = b.SGap, View = view, Draw = 0,
                Dim = false, Num = false, Lvl = false };
            if (p.Kind == 5)   // [10.0p11.1] thang máy
            {
                p.LiftT = 110;
                // The shaft's inner size is the box size minus two 110 walls, but never below
                // MissTho. Example: 1800 gives 1580.
                p.LiftW = Math.Max(MissTho, b.SLiftW - 2 * p.LiftT);
                p.LiftD = Math.Max(MissTho, b.SLiftD - 2 * p.LiftT);
                p.Pit = Math.Max(0, b.SPit);
            }
            if (p.Kind == 6)   // bán kính theo rộng thang, lõi 150
            {
                // Example: a stair width of 800 gives R = 1100. The 900 floor applies below a
                // width of 600.
                p.R = Math.Max(900, b.SW + 300);
                p.R0 = 150;
            }
            int k180; // thang 180° có chiếu nghỉ trung gian
            if (p.Turn == 1 && (k180 = FreeK180(b)) > 0) p.K180 = k180;
            return p;
        }

        // Số khâu chiếu nghỉ trung gian của thang rẽ 180° (Turn=1), lưu trong
        // More["SK180"], kẹp 3..12; không có hoặc đọc lỗi = 0.
        public static int FreeK180(PgBox b)
        {
            object v;
            if (b == null || b.More == null || !b.More.TryGetValue("SK180", out v)
                || v == null) return 0;
            // Rounding is to even, so 4.5 gives 4. The result is clamped, so 2.6 gives 3 and 15
            // gives 12. Any conversion error gives 0.
            try { return Math.Max(3, Math.Min(12, (int)Math.Round(
                Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture)))); }
            catch { return 0; }
        }
        // Ghi số khâu vào More; k ≤ 0 thì xoá.
        public static void FreeSetK180(PgBox b, int k)
        {
            // A copy is edited rather than the existing dictionary. An empty result leaves More
            // null.
            var d = b.More != null ? new Dictionary<string, object>(b.More)
                : new Dictionary<string, object>();
            if (k > 0) d["SK180"] = (double)k; else d.Remove("SK180");
            b.More = d.Count > 0 ? d : null;
        }

        // Đích dãy thang đi xuống, lưu trong More["SUND"]; rỗng/vắng → null.
        public static string FreeUnder(PgBox b)
        {
            object v;
            if (b == null || b.More == null || !b.More.TryGetValue("SUND", out v)
                || v == null) return null;
            var s = Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
            return string.IsNullOrEmpty(s) ? null : s;
        }
        public static void FreeSetUnder(PgBox b, string spec)
        {
            var d = b.More != null ? new Dictionary<string, object>(b.More)
                : new Dictionary<string, object>();
            // An empty spec removes the key, matching FreeUnder's null for an empty value.
            if (!string.IsNullOrEmpty(spec)) d["SUND"] = spec; else d.Remove("SUND");
            b.More = d.Count > 0 ? d : null;
        }
    }
}
