/*
 * Lays drawing boxes out on paper sheets. Each box takes its paper size (PW×PH) plus an 8-unit
 * gap, and it is placed by a maximal-free-rectangles scheme: Cut keeps the list of empty
 * rectangles for each sheet, and Best picks the highest, then leftmost, rectangle that fits. Pack
 * first splits boxes that are too long (SplitX) and tables that are too tall (FlowOf, FlowPlan,
 * FlowPiece). It then lowers the scale of anything that still does not fit and groups consecutive
 * boxes that share a title key. Next it runs Run on several grouping plans, keeps the one with the
 * lowest cost and centres each sheet. PackOriented sits on top and chooses landscape or portrait
 * paper for each run of boxes. Positions are written into the SheetBox objects themselves, so the
 * last Run call decides the final coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace TorvoLia
{
    /// <summary>
    /// Xếp các bản vẽ (chi tiết từng thanh, bảng thống kê) lên các tờ khổ giấy.
    /// </summary>
    public static class SheetPacker
    {
        // nới vùng vẽ ra ngoài khung; khoảng trống giữa các bản vẽ là 2 lần giá trị này
        private const double TOL = 4;

        /// <summary>
        /// Number of sheets before the last one that Run still tries when placing a group or box.
        /// Pack uses it when called with a negative back; a back of 1000 or more switches Pack to
        /// its dense splitting and regrouping mode.
        /// </summary>
        public static int Back = 3;

        /// <summary>
        /// Axis-aligned rectangle in paper coordinates with Y growing upward. Boxes hang from Y1,
        /// the top edge, so a box's bottom is Y1 minus its height.
        /// </summary>
        private class Rc
        {
            public double X0, Y0, X1, Y1;
            public Rc(double x0, double y0, double x1, double y1) { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; }
            public double W => X1 - X0;
            public double H => Y1 - Y0;
        }

        /// <summary>
        /// Sheet under construction. S receives the placed boxes, Free holds its overlapping
        /// maximal empty rectangles, and Plans records the plan flag, which Run checks so that plan
        /// and non-plan boxes never share a sheet.
        /// </summary>
        private class Sh { public Sheet S; public List<Rc> Free; public bool Plans; }

        // vùng bản vẽ mỗi tờ: phần trong khung A (nới TOL) + dải bên trái khung tên kéo xuống gần đáy tờ
        private static List<Rc> Area(Paper p, double g)
        {
            double ext = TOL;
            double x0 = p.AX0 - ext, x1 = p.AX1 + ext, y0 = p.AY0 - ext, y1 = p.AY1 + ext;
            // The main rectangle is widened by g on the right and at the bottom because every
            // placement reserves the box size plus g to its right and below. This lets a box that
            // touches the frame edge still count as fitting.
            var free = new List<Rc> { new Rc(x0, y0 - g, x1 + g, y1) };
            var tb = p.TitleBox;
            // The extra strip lies left of the title box (tb[0] is its left edge, less 5 of
            // clearance) and runs down to y = 11. It is added only when wider than 40, and it
            // overlaps the main rectangle, which Cut handles.
            if (tb != null && tb[0] - 5 - x0 > 40) free.Add(new Rc(x0, 11 - g, tb[0] - 5 + g, y1));
            return free;
        }

        // Chỗ trống chỉ hợp lệ khi không chen lên trên các mảnh cùng loạt đã đặt trên tờ:
        // hoặc bên phải mảnh cuối (không cao hơn nó), hoặc nằm dưới một mảnh đã đặt.
        private static bool ReadOk(Rc f, SheetBox b, List<SheetBox> on, double g)
        {
            // With nothing of the same series placed on this sheet yet, any spot is acceptable.
            if (on == null || on.Count == 0) return true;
            // up.PY is the bottom of the last piece and up.PY + up.PH its top. The next tests
            // therefore keep a new piece either in the same row to its right or entirely below it.
            var up = on[on.Count - 1];
            if (f.X0 >= up.PX + up.PW + g - 1e-6 && f.Y1 <= up.PY + up.PH + 1e-6) return true; // bên phải mảnh cuối
            if (f.Y1 <= up.PY + 1e-6) return true;             // nằm dưới mảnh cuối — hợp lệ
            // Otherwise the spot is still accepted if it lies fully below some earlier piece whose
            // horizontal span overlaps the new box's span [f.X0, f.X0 + b.PW], so the piece
            // continues a column under that piece.
            return on.Any(o => f.Y1 <= o.PY + 1e-6 && f.X0 < o.PX + o.PW - 1e-6 && f.X0 + b.PW > o.PX + 1e-6);
        }

        // chỗ trống vừa W×H và hợp lệ: nằm cao nhất, cùng độ cao thì lệch trái nhất
        private static Rc Best(List<Rc> free, double W, double H, SheetBox b, List<SheetBox> on, double g)
        {
            Rc best = null;
            foreach (var f in free)
            {
                if (f.W < W - 1e-6 || f.H < H - 1e-6) continue;
                if (!ReadOk(f, b, on, g)) continue;
                // The highest top edge wins. Tops within 1e-6 count as equal and are broken by the
                // smaller X0. The method returns null when no rectangle is both large enough and
                // allowed by ReadOk.
                if (best == null || f.Y1 > best.Y1 + 1e-6 ||
                    (Math.Abs(f.Y1 - best.Y1) <= 1e-6 && f.X0 < best.X0 - 1e-6)) best = f;
            }
            return best;
        }

        /// <summary>
        /// Updates the free list after a W×H block (gap included) is hung from the top-left corner
        /// of fr. Each overlapping free rectangle is replaced by up to four maximal pieces: left,
        /// right, below and above the block. Example: free (0,0,100,100) with a 30×30 block gives
        /// the block (0,70,30,100), which leaves right (30,0,100,100) and below (0,0,100,70); left
        /// and above are skipped because the block touches those edges.
        /// </summary>
        private static List<Rc> Cut(List<Rc> free, Rc fr, double W, double H)
        {
            var pl = new Rc(fr.X0, fr.Y1 - H, fr.X0 + W, fr.Y1);
            var nf = new List<Rc>();
            foreach (var f in free)
            {
                if (pl.X0 >= f.X1 || pl.X1 <= f.X0 || pl.Y0 >= f.Y1 || pl.Y1 <= f.Y0) { nf.Add(f); continue; }
                if (pl.X0 > f.X0) nf.Add(new Rc(f.X0, f.Y0, pl.X0, f.Y1));
                if (pl.X1 < f.X1) nf.Add(new Rc(pl.X1, f.Y0, f.X1, f.Y1));
                if (pl.Y0 > f.Y0) nf.Add(new Rc(f.X0, f.Y0, f.X1, pl.Y0));
                if (pl.Y1 < f.Y1) nf.Add(new Rc(f.X0, pl.Y1, f.X1, f.Y1));
            }
            // Slivers 20 units or less in either direction are dropped, so they are never offered
            // to later boxes.
            nf = nf.Where(f => f.W > 20 && f.H > 20).ToList();
            // Removes rectangles contained in another one. Two identical rectangles contain each
            // other, so the j < i clause keeps only the earlier copy.
            var keep = new List<Rc>();
            for (int i = 0; i < nf.Count; i++)
            {
                var a = nf[i]; bool dup = false;
                for (int j = 0; j < nf.Count && !dup; j++)
                    if (i != j)
                    {
                        var b = nf[j];
                        dup = a.X0 >= b.X0 - 1e-6 && a.X1 <= b.X1 + 1e-6 && a.Y0 >= b.Y0 - 1e-6 && a.Y1 <= b.Y1 + 1e-6
                              && (j < i || !(b.X0 >= a.X0 - 1e-6 && b.X1 <= a.X1 + 1e-6 && b.Y0 >= a.Y0 - 1e-6 && b.Y1 <= a.Y1 + 1e-6));
                    }
                if (!dup) keep.Add(a);
            }
            return keep;
        }

        // cả nhóm vừa chỗ trống theo một trong vài thứ tự đặt; trả về thứ tự đặt được (đã gán PX/PY)
        private static List<SheetBox> Fits(List<Rc> free0, List<SheetBox> grp, List<SheetBox> on0, double g)
        {
            // Orders are tried in turn: as given, then by area, by height then width, and by width
            // then height, all descending. The result is the first order in which every box fits,
            // or null.
            var orders = new List<List<SheetBox>> { grp };
            if (grp.Count > 1)
            {
                orders.Add(grp.OrderByDescending(b => b.PW * b.PH).ToList());
                orders.Add(grp.OrderByDescending(b => b.PH).ThenByDescending(b => b.PW).ToList());
                orders.Add(grp.OrderByDescending(b => b.PW).ThenByDescending(b => b.PH).ToList());
            }
            foreach (var o in orders)
                if (TryAll(free0, o, on0, g)) return o;
            return null;
        }

        /// <summary>
        /// Trial placement of a whole group on copies of the free list and of the series list, so
        /// the sheet itself is unchanged. It does overwrite each box's PX/PY, which place computes
        /// again later.
        /// </summary>
        private static bool TryAll(List<Rc> free0, List<SheetBox> grp, List<SheetBox> on0, double g)
        {
            var free = free0.Select(f => new Rc(f.X0, f.Y0, f.X1, f.Y1)).ToList();
            var on = on0 != null ? new List<SheetBox>(on0) : new List<SheetBox>();
            foreach (var b in grp)
            {
                // Each box reserves its paper size plus g, matching Cut, so neighbouring boxes end
                // up g apart.
                double W = b.PW + g, H = b.PH + g;
                var f = Best(free, W, H, b, on, g);
                if (f == null) return false;
                // PY is the box's bottom edge, so the box hangs from the rectangle's top.
                b.PX = f.X0; b.PY = f.Y1 - b.PH;
                on.Add(b);
                free = Cut(free, f, W, H);
            }
            return true;
        }

        /// <summary>
        /// Returns the Group text before the first '|', unless '|' is the first character.
        /// Otherwise it returns the whole Group, then the title key, and finally an empty string.
        /// Example: Group "X|1" gives "X".
        /// </summary>
        private static string KindOf(SheetBox bx)
        {
            string grp = bx.Group ?? "";
            int bar = grp.IndexOf('|');
            if (bar > 0) return grp.Substring(0, bar);
            if (grp != "") return grp;
            return KeyOf(bx) ?? "";
        }

        /// <summary>
        /// Returns the title text before the first " — ". It returns null when the title has no
        /// such separator or starts with it. Boxes with equal keys are handled as one series.
        /// </summary>
        private static string KeyOf(SheetBox bx)
        {
            int i = (bx.Title ?? "").IndexOf(" — ", StringComparison.Ordinal);
            if (i <= 0) return null;
            return bx.Title.Substring(0, i);
        }

        /// <summary>
        /// Places groups in order and returns the sheets. With grouped set, Run first tries to put
        /// a whole group on one sheet; otherwise, or when that fails, boxes go one at a time and
        /// over-tall tables flow across sheets. A sheet is chosen only among the last back+1
        /// sheets, never before the current barrier and never before the series' last sheet.
        /// </summary>
        private static List<Sh> Run(List<List<SheetBox>> groups, List<bool> bar, Paper p, double g, int back, bool grouped)
        {
            var shs = new List<Sh>();
            // New sheets start with the full drawing area and are appended at the end, so sheet
            // indices never change during a run.
            Sh newSh(bool plans) { var s = new Sh { S = new Sheet(), Free = Area(p, g), Plans = plans }; shs.Add(s); return s; }
            // Index of the first sheet the current group may use. It is set to the sheet count
            // whenever bar flags a group, which forces that group onto new sheets.
            int barrier = 0;
            // lastIdx maps a series key to the last sheet holding its pieces, and onSheet maps it
            // to those pieces in placement order. onOf returns that list only for that sheet, so
            // reading-order checks apply only where the series currently ends.
            var lastIdx = new Dictionary<string, int>();
            var onSheet = new Dictionary<string, List<SheetBox>>();
            // các mảnh cùng loạt đã đặt trên tờ si (chỉ khi tờ si là tờ cuối của loạt đó)
            Func<string, int, List<SheetBox>> onOf = (key, si) => key == null || !lastIdx.TryGetValue(key, out int li) || li != si ? null : onSheet[key];
            // Puts one box on sheet at. If no rectangle satisfies the reading order, any fitting
            // rectangle is used (highest, then leftmost). As a last resort the first free
            // rectangle is used even if it is too small.
            Action<Sh, SheetBox, string> place = (at, b, key) =>
            {
                int si = shs.IndexOf(at);
                double W = b.PW + g, H = b.PH + g;
                var f = Best(at.Free, W, H, b, onOf(key, si), g) ?? at.Free.Where(z => z.W >= W - 1e-6 && z.H >= H - 1e-6).OrderByDescending(z => z.Y1).ThenBy(z => z.X0).FirstOrDefault() ?? at.Free[0];
                b.PX = f.X0; b.PY = f.Y1 - b.PH;
                at.S.Boxes.Add(b);
                at.Free = Cut(at.Free, f, W, H);
                // When the series moves to a newer sheet its piece list starts over, so ReadOk
                // compares only against pieces on that sheet.
                if (key != null) { if (onOf(key, si) == null) onSheet[key] = new List<SheetBox>(); onSheet[key].Add(b); lastIdx[key] = si; }
            };
            for (int gi = 0; gi < groups.Count; gi++)
            {
                var grp = groups[gi];
                var first = grp[0];
                string key = KeyOf(first);
                if (bar[gi]) barrier = shs.Count;
                int minIdx;
                // -1 means the series has no earlier sheet, so only the barrier and the back
                // window limit the search.
                if (key == null || !lastIdx.TryGetValue(key, out minIdx)) minIdx = -1;
                // cả nhóm vào một tờ: thử các tờ gần nhất, không được thì mở tờ mới nếu cả nhóm vừa tờ trống
                Sh at = null; List<SheetBox> fits = null;
                // Example: with 6 sheets, back = 3 and no barrier or series limit, sheets 2 to 5
                // are tried. The whole group must fit on one of them, as checked by Fits against
                // that sheet's free list.
                for (int k = Math.Max(barrier, Math.Max(minIdx, shs.Count - 1 - back)); grouped && k < shs.Count && at == null; k++)
                    if (shs[k].Plans == first.Plan
                        && (fits = Fits(shs[k].Free, grp, onOf(key, k), g)) != null)
                        at = shs[k];
                if (grouped && at == null)
                {
                    // A single box that does not flow is taken as fitting an empty sheet without a
                    // trial. Any other group is tried on a fresh area, and a sheet is created only
                    // when the group fits.
                    fits = grp.Count == 1 && grp[0].Flow == null
                        ? grp : Fits(Area(p, g), grp, null, g);
                    if (fits != null) at = newSh(first.Plan);
                }
                // fits holds the order that succeeded, so the boxes are placed in that order.
                if (at != null)
                    foreach (var b in fits) place(at, b, key);
                else foreach (var b in grp)
                {
                    // Fallback path: each box is placed on its own. minIdx is recomputed for every
                    // box because earlier boxes of the same series may have moved lastIdx forward.
                    double W = b.PW + g, H = b.PH + g;
                    if (key == null || !lastIdx.TryGetValue(key, out minIdx)) minIdx = -1;
                    Sh at0 = null;
                    // tf holds the row-splitting data. It is Flow when the table is taller than
                    // the paper and FlowOpt when the table fits but may still be split to fill
                    // space.
                    var tf = (TabFlow)(b.Flow ?? b.FlowOpt);
                    // đặt các phần của bảng chia theo dòng lên tờ cur
                    Action<Sh, List<FlowStep>, List<double>, List<SheetBox>> emit = (cur, steps, cuts, made) =>
                    {
                        // Places each planned step on cur. Every non-final step adds its cut line
                        // to cuts, so the next piece starts below it with the header repeated; the
                        // Last step takes the rest of the table down to its bottom.
                        int si = shs.IndexOf(cur);
                        foreach (var st in steps)
                        {
                            var pc = FlowPiece(b, tf, cuts, st.Last ? double.NaN : st.C);
                            if (!st.Last) cuts.Add(st.C);
                            pc.PX = st.F.X0; pc.PY = st.F.Y1 - pc.PH;
                            cur.S.Boxes.Add(pc);
                            cur.Free = Cut(cur.Free, st.F, pc.PW + g, pc.PH + g);
                            made.Add(pc);
                            if (key != null) { if (onOf(key, si) == null) onSheet[key] = new List<SheetBox>(); onSheet[key].Add(pc); lastIdx[key] = si; }
                        }
                    };
                    // tờ cuối còn dùng được cho bản vẽ này (cùng loại, không trước rào chắn)
                    Func<Sh> lastOpen = () =>
                    {
                        int mi;
                        if (key == null || !lastIdx.TryGetValue(key, out mi)) mi = -1;
                        // The last sheet is reused only if it is not before the barrier or the
                        // series' last sheet and has the same plan flag. Otherwise the result is
                        // null and the caller opens a new sheet.
                        if (shs.Count <= 0 || shs.Count - 1 < Math.Max(barrier, mi) || shs[shs.Count - 1].Plans != b.Plan) return null;
                        return shs[shs.Count - 1];
                    };
                    Action<List<SheetBox>> label = made =>
                    {
                        // " (phần i/n)" is appended only when the table ended up in more than one
                        // piece.
                        for (int i = 0; i < made.Count; i++)
                            made[i].Title = b.Title + (made.Count > 1 ? " (phần " + (i + 1) + "/" + made.Count + ")" : "");
                    };
                    if (b.Flow != null)
                    {
                        // bảng cao hơn khổ giấy: rót từng phần theo dòng, phần đầu lấp chỗ trống tờ trước
                        var cuts = new List<double>();
                        var made = new List<SheetBox>();
                        // At most 200 rounds. Each round fills the current last sheet with as many
                        // pieces as it can, and the loop stops once the final piece is placed.
                        for (int tries = 0; tries < 200; tries++)
                        {
                            var cur = lastOpen() ?? newSh(b.Plan);
                            var on = onOf(key, shs.IndexOf(cur));
                            bool used = cur.S.Boxes.Count > 0;
                            // prev is the previous piece of this table if it sits on the current
                            // sheet, which lets FlowCands also accept spots to its right.
                            var prev = made.Count > 0 && on != null && on.Contains(made[made.Count - 1]) ? made[made.Count - 1] : null;
                            // FlowPlan looks for a sequence of up to five pieces that finishes the
                            // table on this sheet.
                            var steps = FlowPlan(b, tf, cur.Free, on, cuts, g, prev, 0, used);
                            if (steps == null)
                            {
                                // If the table cannot be finished here, one intermediate piece is
                                // placed. Among the candidates it takes the one with the lowest
                                // cut line, which holds the most rows.
                                var one = FlowCands(b, tf, cur.Free, on, cuts, g, prev, used).Where(q => !q.Last).OrderBy(q => q.C).FirstOrDefault();
                                if (one == null)
                                {
                                    // On an empty sheet, no candidate ends the loop. On a used
                                    // sheet a new sheet is opened and the round repeats there,
                                    // because lastOpen then returns that sheet.
                                    if (!used) break;
                                    newSh(b.Plan);
                                    continue;
                                }
                                steps = new List<FlowStep> { one };
                            }
                            emit(cur, steps, cuts, made);
                            if (steps[steps.Count - 1].Last) break;
                        }
                        label(made);
                    }
                    else if (tf != null)
                    {
                        // bảng vừa khổ giấy nhưng có thể chia theo dòng để lấp chỗ trống tờ cuối
                        for (int k = Math.Max(barrier, Math.Max(minIdx, shs.Count - 1 - back)); k < shs.Count && at0 == null; k++)
                            if (shs[k].Plans == b.Plan && Best(shs[k].Free, W, H, b, onOf(key, k), g) != null) at0 = shs[k];
                        // If no recent sheet takes the whole table, Run tries to split it across
                        // the free space of the last used sheet. The split is kept only if it
                        // gives two or more pieces.
                        var open = at0 == null ? lastOpen() : null;
                        if (open != null && open.S.Boxes.Count > 0)
                        {
                            var steps = FlowPlan(b, tf, open.Free, onOf(key, shs.IndexOf(open)), new List<double>(), g, null, 0, true);
                            if (steps != null && steps.Count > 1)
                            {
                                var made = new List<SheetBox>();
                                emit(open, steps, new List<double>(), made);
                                label(made);
                                continue;
                            }
                        }
                        // Otherwise the table is placed whole, on the sheet found earlier or on a
                        // new one.
                        if (at0 == null) at0 = newSh(b.Plan);
                        place(at0, b, key);
                    }
                    else
                    {
                        // Pieces of a split drawing (Whole set) use a window of 0, so they are
                        // tried only on the last sheet, still subject to the barrier and series
                        // limits. This keeps consecutive segments together.
                        for (int k = Math.Max(barrier, Math.Max(minIdx, shs.Count - 1 - (b.Whole != null ? 0 : back))); at0 == null && k < shs.Count; k++)
                            if (shs[k].Plans == b.Plan && Best(shs[k].Free, W, H, b, onOf(key, k), g) != null) at0 = shs[k];
                        if (at0 == null) at0 = newSh(b.Plan);
                        place(at0, b, key);
                    }
                }
            }
            return shs;
        }

        /// <summary>
        /// Standard scale denominators. A reduction picks the first value not below the required
        /// one; above 1000 the required value is rounded up instead.
        /// </summary>
        private static readonly double[] Scales = { 10, 20, 25, 30, 40, 50, 75, 100, 125, 150, 200, 250, 300, 400, 500, 1000 };

        /// <summary>
        /// Creates a sub-box of b covering the model rectangle (x0,y0)-(x1,y1), copies b's scale,
        /// group, order and tags, and points Whole at b. Only the first piece inherits NewSheet.
        /// Each Parts entry holds seven numbers: the corners, an x and y shift, and a last value
        /// that is 1 for relocated heads.
        /// </summary>
        private static SheetBox Piece(SheetBox b, double x0, double y0, double x1, double y1, string title, bool first)
        {
            return new SheetBox
            {
                X0 = x0, Y0 = y0, X1 = x1, Y1 = y1, Scale = b.Scale, Title = title,
                Group = b.Group, Order = b.Order, Plan = b.Plan, NewSheet = first && b.NewSheet, Tag = b.Tag, ScaleLabel = b.ScaleLabel,
                Whole = b, Parts = new List<double[]> { new double[] { x0, y0, x1, y1, 0, 0, 0 } }
            };
        }

        // Trừ ô chữ `h` khỏi các phần thân `parts` (chỉ phần không dời); phần còn lại chia thành
        // tối đa bốn hình chữ nhật quanh `h`.
        private static List<double[]> Minus(List<double[]> parts, double[] h)
        {
            var r = new List<double[]>();
            foreach (var d in parts)
            {
                // Parts that already carry a shift, or that do not overlap h, are kept unchanged.
                if (d[4] != 0 || d[5] != 0 || h[0] >= d[2] || h[2] <= d[0] || h[1] >= d[3] || h[3] <= d[1]) { r.Add(d); continue; }
                double yA = Math.Max(d[1], h[1]), yB = Math.Min(d[3], h[3]);
                // The candidates are the full-width bands below and above h and the left and right
                // pieces within h's vertical span. Empty ones are dropped and the seventh value is
                // copied over.
                double[][] rng = { new[]{d[0],d[1],d[2],h[1]}, new[]{d[0],h[3],d[2],d[3]}, new[]{d[0],yA,h[0],yB}, new[]{h[2],yA,d[2],yB} };
                foreach (var q in rng) if (q[2]-q[0] > 1e-6 && q[3]-q[1] > 1e-6) r.Add(new[] { q[0], q[1], q[2], q[3], 0d, 0d, d[6] });
            }
            return r;
        }

        // Bản vẽ dài hơn khổ giấy: tách theo CHIỀU DÀI, ưu tiên cắt tại trục (`b.Cuts`), hai đoạn liền
        // chồng nhau một khoảng m; không có trục phù hợp thì cắt theo khổ giấy. Các ô đầu (`b.Heads`)
        // nằm ngoài đoạn đầu được dời vào đoạn đầu. Ghi chú (dưới NotesY) tách thành phần riêng.
        private static List<SheetBox> SplitX(SheetBox b, List<Rc> a0, double g, bool dense, out string how)
        {
            how = null;
            if (b.Cuts == null || b.Cuts.Count == 0 || b.Whole != null) return null;
            // m is the overlap margin in model units, equal to 12 paper units at scale S.
            double S = b.Scale, m = 12 * S;
            // Notes count only when NotesY lies inside the box with 3·S clearance at both ends.
            // The body is then the part above NotesY.
            bool hasNotes = !double.IsNaN(b.NotesY) && b.NotesY > b.Y0 + 3 * S && b.NotesY < b.Y1 - 3 * S;
            double yBot = hasNotes ? b.NotesY : b.Y0, ph = (b.Y1 - yBot) / S, pw = (b.X1 - b.X0) / S;
            // ph and pw are the body's paper size. Only rectangles tall enough for the body are
            // used, so a drawing that is also too tall is not split here.
            var free = a0.Where(r => ph + g <= r.H + 1e-6).ToList();
            if (free.Count == 0) return null;
            var bnd = new List<double[]>();
            int forced = 0;
            // If the body already fits by length, the only split left is moving the notes to their
            // own piece.
            if (free.Any(r => pw + g <= r.W + 1e-6))
            {
                if (!hasNotes) return null;     // vừa chiều dài — chỉ còn tách ghi chú
                bnd.Add(new[] { b.X0, b.X1 });
            }
            else
            {
                // maxW is the widest usable rectangle converted back to model length. If it is
                // under 6·m, no split is made.
                double maxW = (free.Max(r => r.W) - g) * S; if (maxW < 6 * m) return null;
                var cuts = b.Cuts.Where(c => c > b.X0 + m && c < b.X1 - m).OrderBy(c => c).ToList();
                // cnt(s) estimates how many segments cover the length from s to X1, where each
                // extra segment advances maxW − 2m. Example: S = 50, m = 600, maxW = 20000 and a
                // length of 50000 give cnt(X0) = 1 + ceil(30000 / 18800) = 3.
                Func<double, int> cnt = s => 1 + (int)Math.Ceiling(Math.Max(0, b.X1 - s - maxW) / (maxW - 2 * m) - 1e-9);
                double x = b.X0;
                while (b.X1 - x > maxW + 1e-6 && bnd.Count < 50)
                {
                    // A cut c qualifies when it lies more than 2m past x and the segment [x, c +
                    // m] fits within maxW.
                    var cand = cuts.Where(c => c - x > 2 * m && c + m - x <= maxW + 1e-6).ToList();
                    // The farthest qualifying cut is taken. In dense mode only cuts that keep the
                    // estimated count qualify. In the example above, c = 19400 gives 1 +
                    // cnt(18800) = 3 and is accepted, while c = 10000 gives 4 and is rejected.
                    double cut = dense ? cand.Where(c => 1 + cnt(c - m) <= cnt(x)).DefaultIfEmpty(double.NaN).Max() : cand.DefaultIfEmpty(double.NaN).Max();
                    // When no axis works, or the chosen one would leave a segment under half of
                    // maxW, the cut is forced at x + maxW − m and counted in forced.
                    if (double.IsNaN(cut) || cut + m - x < 0.5 * maxW)
                    {
                        // không có trục phù hợp — cắt theo khổ giấy
                        cut = x + maxW - m; forced++;
                    }
                    // The segment ends at cut + m and the next one starts at cut − m, so
                    // neighbouring segments share the 2m band around the cut. The loop stops at 50
                    // boundaries.
                    bnd.Add(new[] { x, Math.Min(b.X1, cut + m) }); x = cut - m;
                }
                bnd.Add(new[] { x, b.X1 });
                if (bnd.Count < 2) return null;
            }
            var pieces = new List<SheetBox>();
            int total = bnd.Count;
            for (int i = 0; i < total; i++)
                pieces.Add(Piece(b, bnd[i][0], yBot, bnd[i][1], b.Y1, total > 1 ? b.Title + " (đoạn " + (i + 1) + "/" + total + ")" : b.Title, i == 0));
            if (total > 1 && b.Heads != null)
                foreach (var h in b.Heads)
                {
                    var hp = pieces[0];   // ô đầu được đặt trong đoạn đầu
                    // Heads below the body or already inside the first segment are left alone. The
                    // others are cut out of every segment they touch and re-added to the first
                    // segment.
                    if (h[1] < yBot || (h[0] >= hp.X0 && h[2] <= hp.X1)) continue;
                    foreach (var pc in pieces)
                        if (h[0] < pc.X1 && h[2] > pc.X0) pc.Parts = Minus(pc.Parts, h);
                    double hw = h[2] - h[0];
                    // The moved head is centred between the smallest cut position (or the segment
                    // start) and the segment end minus m. It is then clamped to stay inside the
                    // first segment with S of clearance, and only its x is shifted.
                    double cMin = Math.Max(hp.X0, b.Cuts.Min()), cMax = hp.X1 - m;
                    double mid = (cMin + cMax) / 2;
                    mid = Math.Max(hp.X0 + hw / 2 + S, Math.Min(hp.X1 - hw / 2 - S, mid));
                    hp.Parts.Add(new[] { h[0], h[1], h[2], h[3], mid - (h[0] + h[2]) / 2, 0d, 1d });
                }
            if (hasNotes)
            {
                // The notes piece spans NotesX0 to NotesX1, widened to at least 20·S and kept
                // within the box, and runs from the box bottom up to NotesY.
                double nx0 = Math.Max(b.X0, Math.Min(b.NotesX0, b.NotesX1 - 20 * S)), nx1 = Math.Min(b.X1, Math.Max(nx0 + 20 * S, b.NotesX1));
                pieces.Add(Piece(b, nx0, b.Y0, nx1, yBot, b.Title + " (ghi chú)", false));
            }
            // how becomes the warning text. It gives the segment count and whether the cuts fell
            // on axes, were all forced or were mixed; with one segment it reports only the notes
            // split.
            how = total > 1 ? "dài hơn khổ giấy ở 1:" + S + " — chia " + total + " đoạn " +
                  (forced == 0 ? "tại trục" : forced == total - 1 ? "giữa nhịp" : "tại trục / giữa nhịp") +
                  ", giữ tỉ lệ" + (hasNotes ? ", ghi chú đặt sau đoạn cuối" : "") +
                  (total >= 5 ? " (khổ A2 / A1 ít đoạn hơn)" : "") : "lớn hơn khổ giấy ở 1:" + S + " — tách ghi chú ra phần riêng, giữ tỉ lệ";
            return pieces;
        }

        /// <summary>
        /// Row-split data in model units. Top and Hb are the top and bottom lines of the header row
        /// and Hh is its height; Lx0 to Lx1 is the table width. E is a 0.6·S tolerance and Mg a 2·S
        /// margin. Cand lists the allowed cut lines, and Full tells whether a line runs the full
        /// width.
        /// </summary>
        private class TabFlow { public double Top, Hb, Hh, Lx0, Lx1, E, Mg; public List<double> Cand; public Func<double, bool> Full; }
        /// <summary>
        /// One planned piece. F is the free rectangle it goes into, C is the cut line that ends it
        /// (NaN for the final piece), and Last marks the piece that reaches the table bottom.
        /// </summary>
        private class FlowStep { public Rc F; public double C; public bool Last; }
        /// <summary>
        /// Reads a table from its horizontal lines, each given as [y, x0, x1]. It returns null for
        /// non-tables, for pieces, when no rectangle is wide enough, or when the rows cannot be cut
        /// into pieces that fit the tallest rectangle.
        /// </summary>
        private static TabFlow FlowOf(SheetBox b, List<Rc> a0, double g)
        {
            if (b.HLines == null || b.HLines.Count < 4 || b.Whole != null) return null;
            double S = b.Scale, pw = (b.X1 - b.X0) / S;
            var free = a0.Where(r => pw + g <= r.W + 1e-6).ToList();
            if (free.Count == 0) return null;
            // The longest line gives the table width. Only lines at least 85% as long and within
            // its span (±S) count as row lines, and they are ordered top to bottom.
            double L0 = b.HLines.Max(l => l[2] - l[1]);
            var main = b.HLines.First(l => l[2] - l[1] >= L0 - 1e-6);   // đường ngang dài nhất: bề rộng bảng
            var ys = b.HLines.Where(l => l[1] >= main[1] - S && l[2] <= main[2] + S && l[2] - l[1] >= 0.85 * L0)
                        .Select(l => l[0]).OrderByDescending(v => v).ToList();
            // Lines closer than 0.5·S are merged, keeping the upper one. At least four distinct
            // lines are required.
            var ch = new List<double>(); foreach (double y in ys) if (ch.Count == 0 || ch[ch.Count - 1] - y > 0.5 * S) ch.Add(y);
            if (ch.Count < 4) return null;
            double hb = ch[0] - ch[1];
            // The top two lines bound the header row, which must be 5 to 30 paper units tall. hb
            // is in model units, hence the factor S.
            if (hb < 5 * S || hb > 30 * S) return null;   // hàng tiêu đề cao 5–30mm giấy
            // Cut candidates skip the two header lines and the bottom line. They also exclude any
            // line that a text box crosses by more than 0.2·S on both sides.
            var tf = new TabFlow { Top = ch[0], Hb = ch[1], Hh = hb, Lx0 = main[1], Lx1 = main[2], E = 0.6 * S, Mg = 2 * S };
            tf.Full = c => b.HLines.Any(l => Math.Abs(l[0] - c) < 0.5 * S && l[2] - l[1] >= L0 - S);
            // đường cắt không được đi qua chữ
            tf.Cand = ch.Skip(2).Take(ch.Count - 3).Where(c => b.Texts == null || !b.Texts.Any(q => q[1] < c - 0.2 * S && q[3] > c + 0.2 * S)).ToList();
            // không cắt trong phần hàng tổng cuối bảng
            if (!double.IsNaN(b.TotY) && b.TotY < tf.Hb)
            {
                // lim is the nearest row line above TotY. Cuts not above lim + 0.5·S are removed,
                // so no piece starts at or inside the totals row.
                var underTot = ch.Where(y => y > b.TotY)
                    .ToList();
                if (underTot.Count > 0)
                { double lim = underTot.Min(); tf.Cand = tf.Cand.Where(c => c > lim + 0.5 * S).ToList(); }
            }
            // need is the tallest usable rectangle in model units. FlowNext is run until the rest
            // of the table fits, and the table is rejected if progress stops or more than 60 cuts
            // are needed.
            double need = (free.Max(r => r.H) - g) * S; var cuts = new List<double>();
            while (!FlowNext(b, tf, cuts, need, out double pick))
            {
                if (double.IsNaN(pick) || cuts.Count > 60) return null;
                cuts.Add(pick);
            }
            return tf;
        }

        private static List<FlowStep> FlowCands(SheetBox b, TabFlow t, List<Rc> free, List<SheetBox> on, List<double> cuts, double g, SheetBox prev, bool used)
        {
            // Uses rectangles that are wide enough and either allowed by ReadOk or lying right of
            // prev, taken highest first and then leftmost.
            var cands = new List<FlowStep>(); double W = b.PW + g;
            foreach (var f in free.Where(q => q.W >= W - 1e-6 && (ReadOk(q, b, on, g)
                || (prev != null && q.X0 >= prev.PX + prev.PW + g - 1e-6)))   // bên phải mảnh trước
                  .OrderByDescending(q => q.Y1).ThenBy(q => q.X0))
            {
                bool last = FlowNext(b, t, cuts, (f.H - g) * b.Scale, out double c);
                // A rectangle is kept if the rest of the table fits in it. It is also kept if it
                // allows a cut and either the sheet is empty or the piece is at least 60 paper
                // units tall, so short leftover spaces on used sheets stay unfilled.
                if (last || (!double.IsNaN(c) && (!used || FlowH(b, t, cuts, c) / b.Scale >= 60)))
                    cands.Add(new FlowStep { F = f, C = c, Last = last });
            }
            return cands;
        }

        private static List<FlowStep> FlowPlan(SheetBox b, TabFlow t, List<Rc> free, List<SheetBox> on,
            List<double> cuts, double g, SheetBox prev, int depth, bool used)
        {
            // Depth-first search; levels 0 to 4 each add one piece, so a plan has at most five
            // pieces.
            if (depth > 4) return null;
            foreach (var step in FlowCands(b, t, free, on, cuts, g, prev, used))
            {
                if (step.Last) return new List<FlowStep> { step };
                var pc = FlowPiece(b, t, cuts, step.C);
                pc.PX = step.F.X0; pc.PY = step.F.Y1 - pc.PH;
                var on2 = on != null ? new List<SheetBox>(on) : new List<SheetBox>();
                on2.Add(pc);
                // Each branch works on a cut copy of the free list, an extended series list and
                // copied cuts, so a failed branch leaves the caller's state untouched. The first
                // complete plan found is returned.
                var rest = FlowPlan(b, t, Cut(free, step.F, pc.PW + g, pc.PH + g), on2, new List<double>(cuts) { step.C },
                    g, pc, depth + 1, true);
                if (rest != null) { rest.Insert(0, step); return rest; }
            }
            return null;
        }

        private static double FlowH(SheetBox b, TabFlow t, List<double> cuts, double c)
        {
            // Piece height in model units. A non-final piece ends E + Mg below its cut line; the
            // final piece ends at the table bottom Y0.
            double bot = double.IsNaN(c) ? b.Y0 : c - t.E - t.Mg;
            // Later pieces repeat the header, so their height is Mg + Hh + E plus the rows from
            // the previous cut down. Example: S = 50 (so E = 30 and Mg = 100), Hh = 500, previous
            // cut 8000 and c = 3000 give 100 + 500 + 30 + (8000 − 2870) = 5760.
            return cuts.Count == 0 ? b.Y1 - bot : t.Mg + t.Hh + t.E + (cuts[cuts.Count - 1] - bot);
        }

        private static bool FlowNext(SheetBox b, TabFlow t, List<double> cuts, double maxH, out double c)
        {
            c = double.NaN;
            // Returns true with c = NaN when the rest of the table fits in maxH. Otherwise c
            // becomes a cut more than S below the previous one whose piece fits, or NaN if there
            // is none.
            if (FlowH(b, t, cuts, double.NaN) <= maxH + 1e-6) return true;
            double lim = cuts.Count == 0 ? t.Hb : cuts[cuts.Count - 1];
            var cand = t.Cand.Where(q => q < lim - b.Scale && FlowH(b, t, cuts, q) <= maxH + 1e-6).ToList();
            if (cand.Count == 0) return false;
            var full = cand.Where(t.Full).ToList();
            // The lowest full-width line is preferred while its piece still uses at least 70% of
            // maxH. Otherwise the lowest candidate of any kind is taken, which holds the most
            // rows.
            c = full.Count > 0 && FlowH(b, t, cuts, full.Min()) >= 0.7 * maxH ? full.Min() : cand.Min();
            return false;
        }

        private static SheetBox FlowPiece(SheetBox b, TabFlow t, List<double> cuts, double c)
        {
            // Here first is true for the final piece (c = NaN), whose body reaches Y0. Other
            // pieces end E below the cut, and their box extends a further Mg.
            bool first = double.IsNaN(c);
            double lo = first ? b.Y0 : c - t.E;   // nhô thêm Mg dưới đường cắt
            if (cuts.Count == 0)
            { var sp = Piece(b, b.X0, first ? lo : lo - t.Mg, b.X1, b.Y1, b.Title, true); sp.Parts[0][1] = lo; return sp; }
            double c0 = cuts[cuts.Count - 1];
            var pc = Piece(b, b.X0, first ? lo : lo - t.Mg, b.X1, c0 + t.Hh + t.E + t.Mg, b.Title, false);
            // Later pieces get two clip regions: the rows from lo up to just above the previous
            // cut c0, and the header strip shifted down by c0 − Hb so it sits on top of those
            // rows. The box top, c0 + Hh + E + Mg, leaves Mg above the moved header, matching
            // FlowH.
            pc.Parts = new List<double[]> { new double[] { b.X0, lo, b.X1, c0 + 0.5 * t.E, 0, 0, 0 }, new double[] { t.Lx0 - t.E, t.Hb + 0.5 * t.E, t.Lx1 + t.E, t.Top + t.E, 0, c0 - t.Hb, 0 } };
            return pc;
        }

        /// <summary>
        /// Size ratio of b on paper p. For each drawing-area rectangle the larger of the width and
        /// height ratios is taken (gap included), then the smallest over all rectangles. A value of
        /// 1 or less means the box fits one of them; 1.3 means it is 30% too large.
        /// </summary>
        private static double Need(SheetBox b, Paper p)
        {
            double g = TOL * 2;
            return Area(p, g).Min(r => Math.Max((b.PW + g) / Math.Max(1, r.W), (b.PH + g) / Math.Max(1, r.H)));
        }

        public static List<Sheet> PackOriented(List<SheetBox> boxes, Paper land, Paper port, List<string> warn, int back)
        {
            // Mặt bằng lớn hơn cả khổ ngang lẫn khổ dọc: cả loạt cùng tỉ lệ được đặt chung ở tỉ lệ nhỏ hơn
            var cur = default(bool?);
            var run = new List<SheetBox>();
            var @out = new List<Sheet>();
            foreach (var gq in boxes.Where(b => b.Plan && b.Whole == null).GroupBy(b => b.Scale).ToList())
            {
                // Plan drawings that share a scale are resized together. need is the worst box's
                // ratio, taking each box in its better orientation, and groups whose boxes all fit
                // are skipped.
                double s0 = gq.Key, need = gq.Max(b => Math.Min(Need(b, land), Need(b, port)));
                if (need <= 1.000001) continue;
                // Example: scale 100 with need 1.3 requires 130, so 150 is chosen. A label "1:100"
                // becomes "1:150", and the old label is kept in ScaleLabel0.
                double s = Scales.FirstOrDefault(v => v >= s0 * need - 1e-9);
                if (s == 0) s = Math.Ceiling(s0 * need);
                foreach (var b in gq)
                {
                    if (b.ScaleLabel != null && b.ScaleLabel.StartsWith("1:")
                        && double.TryParse(b.ScaleLabel.Substring(2), NumberStyles.Float, CultureInfo.InvariantCulture, out double raw) && raw > 0)
                    { b.ScaleLabel0 = b.ScaleLabel; b.ScaleLabel = "1:" + Math.Round(raw * s / s0).ToString(CultureInfo.InvariantCulture); }
                    b.Scale = s;
                }
                warn.Add(gq.Count() + " mặt bằng lớn hơn khổ giấy ở 1:" + s0 + ": đặt chung ở 1:" + s + " (chữ nhỏ hơn thiết kế — nên chọn khổ lớn hơn)");
            }
            Action flush = () =>
            {
                if (run.Count == 0) return;
                // cur true means portrait. Each run is packed with plans allowed to share sheets,
                // and every resulting sheet is centred.
                var pp = cur == true ? port : land;
                foreach (var s in Pack(new List<SheetBox>(run), pp, warn, true, back, false, false)) { s.Paper = pp; Center(s, pp); @out.Add(s); }
                run.Clear();
            };
            // Bản vẽ không vừa khổ ngang nhưng vừa khổ dọc hơn thì đặt trên tờ dọc; cùng OriKey thì cả nhóm theo một hướng.
            var wantP = boxes.Where(b => b.OriKey != null).GroupBy(b => b.OriKey).ToDictionary(gq2 => gq2.Key,
                gq2 => gq2.Any(b => { double nl = Need(b, land), np = Need(b, port); return nl > 1.000001 && np < nl - 1e-6; }));
            // Boxes keep their input order. Whenever the wanted orientation changes, the run
            // collected so far is packed before the next one starts.
            foreach (var b in boxes)
            {
                // A box wants portrait when it does not fit landscape and portrait needs less.
                // Boxes with an OriKey follow their group, which wants portrait if any member
                // does.
                bool want = b.OriKey != null
                    ? wantP[b.OriKey]
                    : Need(b, land) > 1.000001 && Need(b, port) < Need(b, land) - 1e-6;
                // đổi hướng giấy thì xếp xong loạt trước
                if (cur.HasValue && cur != want) flush();
                cur = want; run.Add(b);
            }
            flush();
            return @out;
        }

        public static void Center(Sheet s, Paper p)
        {
            // The bounding box of all placed boxes is moved to the centre of the frame.
            if (s == null || s.Boxes.Count == 0 || p.TitleBox != null) return;   // chỉ căn giữa tờ không có khung tên
            double x0 = s.Boxes.Min(b => b.PX), x1 = s.Boxes.Max(b => b.PX + b.PW);
            double y0 = s.Boxes.Min(b => b.PY), y1 = s.Boxes.Max(b => b.PY + b.PH);
            double dx = (p.AX0 + p.AX1) / 2 - (x0 + x1) / 2, dy = (p.AY0 + p.AY1) / 2 - (y0 + y1) / 2;
            foreach (var b in s.Boxes) { b.PX += dx; b.PY += dy; }
        }

        /// <summary>
        /// Splits, rescales, groups and places the boxes on paper p, returning the sheets and
        /// appending messages to warn. The boxes list is replaced in place by the split pieces.
        /// Positions, scales, labels and piece titles are written into the box objects.
        /// </summary>
        public static List<Sheet> Pack(List<SheetBox> boxes, Paper p, List<string> warn, bool sharePlans = false, int back = -1, bool kindBreak = false, bool keepGroups = false)
        {
            double g = TOL * 2;
            var free0 = Area(p, g);
            if (back < 0) back = Back;
            // 1) bản vẽ dài hơn khổ giấy → tách đoạn; bảng cao hơn khổ giấy → chia theo dòng;
            // 2) vẫn không vừa → giảm tỉ lệ.
            var parts = new List<SheetBox>();
            foreach (var b in boxes)
            {
                string how = null;
                // Flow and FlowOpt are cleared first, so only row data computed here for this
                // paper is used.
                b.Flow = b.FlowOpt = null;
                bool verIn = free0.Any(r => b.PW + g <= r.W + 1e-6 && b.PH + g <= r.H + 1e-6);
                // Only boxes that fit no rectangle are split by length, and back ≥ 1000 selects
                // dense cuts.
                var pieces = verIn ? null : SplitX(b, free0, g, back >= 1000, out how);
                if (pieces == null)
                {
                    var fl = FlowOf(b, free0, g);
                    // A table that fits keeps its row data as FlowOpt and may be split. A table
                    // that does not fit gets Flow and must be split.
                    if (verIn) b.FlowOpt = fl; else b.Flow = fl;
                    parts.Add(b);
                }
                else { parts.AddRange(pieces); warn.Add(b.Title + ": " + how); }
            }
            // The caller's list now holds the pieces in place of the split originals.
            boxes.Clear(); boxes.AddRange(parts);
            foreach (var b in boxes)
                if (b.Flow == null && !free0.Any(r => b.PW + g <= r.W + 1e-6 && b.PH + g <= r.H + 1e-6))
                {
                    // need is the model length per paper unit the box requires, that is, the scale
                    // at which it fits the best rectangle.
                    double s0 = b.Scale, need = free0.Min(r => Math.Max((b.X1 - b.X0) / (r.W - g), (b.Y1 - b.Y0) / (r.H - g)));
                    if (b.ScaleLabel != null && b.ScaleLabel.StartsWith("1:")
                        && double.TryParse(b.ScaleLabel.Substring(2), NumberStyles.Float, CultureInfo.InvariantCulture, out double raw) && raw > 0)
                    {
                        // With a label 1:raw, the new label follows need / s0. Example: s0 = 50,
                        // raw = 50 and need = 63 give want 63 and best 75, so Scale becomes 75 and
                        // the label 1:75.
                        double want = raw * need / s0, best = Scales.FirstOrDefault(v => v >= want - 1e-9);
                        if (best == 0) best = Math.Ceiling(want);
                        b.Scale = s0 * best / raw; b.ScaleLabel0 = b.ScaleLabel; b.ScaleLabel = "1:" + best.ToString(CultureInfo.InvariantCulture);
                        warn.Add(b.Title + ": lớn hơn khổ giấy ở " + b.ScaleLabel0 + ", đặt ở " + b.ScaleLabel + " (chữ nhỏ hơn thiết kế — nên chọn khổ lớn hơn)");
                    }
                    else { b.Scale = Scales.FirstOrDefault(v => v >= need - 1e-9); if (b.Scale == 0) b.Scale = Math.Ceiling(need); warn.Add(b.Title + ": lớn hơn khổ giấy ở 1:" + s0 + ", đặt ở 1:" + b.Scale + " (chữ nhỏ hơn thiết kế — nên chọn khổ lớn hơn)"); }
                }
            // 3) gom các bản vẽ liền nhau cùng khóa thành nhóm; bar = nhóm bắt đầu sau một rào chắn
            //    (tờ mới, đổi mặt bằng/chi tiết, đổi loại khi kindBreak).
            var groups = new List<List<SheetBox>>(); var bar = new List<bool>();
            bool pk = false; string pkind = null;
            for (int i = 0, j; i < boxes.Count; i = j)
            {
                var b = boxes[i]; var key = KeyOf(b); j = i + 1;
                // Consecutive boxes with the same title key and plan flag form one group, ending
                // at a box that forces a new sheet.
                if (key != null) while (j < boxes.Count && !boxes[j].NewSheet && boxes[j].Plan == b.Plan && KeyOf(boxes[j]) == key) j++;
                var knd = b.Plan ? null : KindOf(b);
                groups.Add(boxes.GetRange(i, j - i));
                // A group starts behind a barrier when it forces a new sheet, switches between
                // plan and non-plan, is a plan while plans may not share sheets, or, with
                // kindBreak, changes kind among non-plan boxes.
                bar.Add(b.NewSheet || b.Plan != pk || (b.Plan && !sharePlans) || (kindBreak && !b.Plan && pkind != null && knd != pkind));
                pk = b.Plan;
                if (!b.Plan) pkind = knd;
            }
            bool run0 = back >= 1000;
            // The candidate plans are grouped placement and box-by-box placement of the same
            // groups; keepGroups removes the box-by-box plan.
            var plans = new List<Tuple<List<List<SheetBox>>, List<bool>, bool>> {
                    Tuple.Create(groups, bar, true), Tuple.Create(groups, bar, false) };
            if (keepGroups) plans.RemoveAt(1);
            if (run0 && groups.Count > 2)
            {
                // trong mỗi đoạn giữa hai rào chắn: gom bản vẽ chi tiết theo loại, nhóm lớn trước
                var grp2 = new List<List<SheetBox>>(); var bar2 = new List<bool>();
                // Blocks run from one barrier to the next. In non-plan blocks the groups are
                // ordered by the first appearance of their kind, then by total area with the
                // largest first, and every block starts with a barrier.
                for (int i = 0, j; i < groups.Count; i = j)
                {
                    j = i + 1; while (j < groups.Count && !bar[j]) j++;
                    var blk = groups.GetRange(i, j - i);
                    if (!blk[0][0].Plan)
                    {
                        var kinds = blk.Select(gq => KindOf(gq[0])).Distinct().ToList();
                        blk = blk.OrderBy(gq => kinds.IndexOf(KindOf(gq[0]))).ThenByDescending(gq => gq.Sum(b => b.PW * b.PH)).ToList();
                    }
                    grp2.AddRange(blk); bar2.Add(true); for (int j2 = 1; j2 < blk.Count; j2++) bar2.Add(false);
                }
                plans.Add(Tuple.Create(grp2, bar2, true));
            }
            var bestPlan = -1; double bestCost = double.MaxValue;
            for (int p0 = 0; p0 < plans.Count; p0++)
            {
                var s = Run(plans[p0].Item1, plans[p0].Item2, p, g, back, plans[p0].Item3);
                // For each series key, lists the distinct sheet indices its pieces landed on.
                var lots = s.SelectMany((t, si) => t.S.Boxes.Select(b => new { k = KeyOf(b), si }))
                            .Where(q => q.k != null).GroupBy(q => q.k).Select(q => q.Select(x => x.si).Distinct().ToList()).ToList();
                int extra = lots.Sum(q => q.Count - 1);
                // Counts series whose sheets are not consecutive. {2,5} gives 5 − 2 = 3 ≥ 2 and
                // counts; {2,3} gives 1 < 2 and does not.
                int spread = lots.Count(q => q.Max() - q.Min() >= q.Count);   // một loạt rải trên các tờ không liền nhau
                // The cost is the sheet count plus smaller penalties for scattered and multi-sheet
                // series, with much smaller penalties in dense mode. Ties keep the earlier plan.
                double cost = s.Count + (run0 ? 0.01 : 0.5) * spread + (run0 ? 0.0001 : 0.25) * extra;
                if (cost < bestCost - 1e-9) { bestPlan = p0; bestCost = cost; }
            }
            // The winning plan is run again because every Run rewrites positions in the shared box
            // objects, and the last trial may not have been the winner.
            var res = Run(plans[bestPlan].Item1, plans[bestPlan].Item2, p, g, back, plans[bestPlan].Item3);
            foreach (var pc in boxes.Where(q => q.Flow != null))
            {
                // Counts the pieces created from each flowed table for its warning.
                int cnt = res.Sum(t => t.S.Boxes.Count(q => q.Whole == pc));
                warn.Add(pc.Title + ": cao hơn khổ giấy ở 1:" + pc.Scale + " — chia " + cnt + " phần theo dòng bảng (lặp hàng tiêu đề, phần đầu lấp chỗ trống tờ trước), giữ tỉ lệ");
            }
            // căn giữa nội dung mỗi tờ trong khung nếu còn nằm trong khung và không đè khung tên
            var tbx = p.TitleBox; double KX0 = p.AX0, KX1 = p.AX1, KY0 = tbx != null ? 15.0 : p.AY0, KY1 = p.AY1;
            foreach (var sh in res)
            {
                var s = sh.S;
                if (s.Boxes.Count == 0) continue;
                double x0 = s.Boxes.Min(b => b.PX), x1 = s.Boxes.Max(b => b.PX + b.PW);
                double y0 = s.Boxes.Min(b => b.PY), y1 = s.Boxes.Max(b => b.PY + b.PH);
                // With a title box the bottom limit drops to 15, but the vertical target uses it
                // only when the content already reaches below the frame.
                double cdx = (KX0 + KX1 - (x0 + x1)) / 2, cdy = ((tbx != null && y0 < p.AY0 - 1 ? KY0 : p.AY0) + KY1 - (y0 + y1)) / 2;
                // Tries a full centring shift, then horizontal only, then vertical only. The first
                // shift that keeps the content within 4 of the frame and at least 5 clear of the
                // title box is applied.
                foreach (var d in new[] { new[] { cdx, cdy }, new[] { cdx, 0.0 }, new[] { 0.0, cdy } })
                    if (x0 + d[0] >= KX0 - 4 - 1e-6 && x1 + d[0] <= KX1 + 4 + 1e-6 && y0 + d[1] >= KY0 - 4 - 1e-6 && y1 + d[1] <= KY1 + 4 + 1e-6)
                    {
                        if (tbx != null && s.Boxes.Any(b => b.PX + d[0] < tbx[2] + 5 && b.PX + b.PW + d[0] > tbx[0] - 5 && b.PY + d[1] < tbx[3] + 5 && b.PY + b.PH + d[1] > tbx[1] - 5)) continue;
                        foreach (var b in s.Boxes) { b.PX += d[0]; b.PY += d[1]; }
                        break;
                    }
            }
            return res.Select(t => t.S).ToList();
        }

        // tờ mới khi chuyển giữa bản vẽ chi tiết tỉ lệ từ 1:100 (hoặc cùng nhóm với chúng) và các bản vẽ còn lại
        public static void MarkPlanScaleRuns(List<SheetBox> bs)
        {
            // big holds the groups that have a non-plan box at scale 100 or more, so smaller-scale
            // members of those groups are classed with them.
            var big = new HashSet<string>(bs.Where(b => !b.Plan && b.Scale >= 100 && !string.IsNullOrEmpty(b.Group)).Select(b => b.Group));
            Func<SheetBox, bool> k = b => !b.Plan && (b.Scale >= 100 || (!string.IsNullOrEmpty(b.Group) && big.Contains(b.Group)));
            // NewSheet is set on each box whose class differs from the previous box; existing
            // flags are never cleared.
            for (int i = 1; i < bs.Count; i++)
                if (k(bs[i]) != k(bs[i - 1])) bs[i].NewSheet = true;
        }

        public static string TitleOf(Sheet s)
        {
            // tờ mặt bằng: nối tên các mặt bằng bằng "; ", bỏ phần chữ đầu chung ở các tên sau
            var textT = s.Boxes.Where(b => b.Plan && b.Group == "").Select(b => b.Title).ToList();
            // The words shared at the start of all titles are written only once, and at least one
            // word of the first title is always kept. Example: "A B 1" and "A B 2" give "A B 1;
            // 2".
            if (textT.Count > 0)
            {
                var t0 = textT[0].Split(' ');
                int n = 0;
                while (textT.Count > 1 && n < t0.Length - 1 && textT.All(t => { var w = t.Split(' '); return w.Length > n + 1 && w[n] == t0[n]; })) n++;
                var pre = n == 0 ? "" : string.Join(" ", t0.Take(n)) + " ";
                var tlj = textT[0] + string.Concat(textT.Skip(1).Select(t => "; " + t.Substring(pre.Length)));
                // Titles longer than 90 characters are cut to 87 characters plus an ellipsis.
                if (tlj.Length <= 90) return tlj;
                return tlj.Substring(0, 87) + "…";
            }
            // Group is split at '|' into kind and item, giving one entry per kind with its
            // distinct items joined by commas.
            var parts = s.Boxes.Where(b => b.Group != "").GroupBy(b => b.Group.Split('|')[0])
                .Select(gp => gp.Key + " " + string.Join(", ", gp.Select(b => b.Group.Split('|')[1]).Distinct())).ToList();
            bool hasExtra = s.Boxes.Any(b => b.Group == "");
            var groupTitle = parts.Count > 0 ? "CHI TIẾT " + string.Join("; ", parts) : "";
            // bản vẽ không thuộc nhóm nào: thêm tên bảng chung của tờ
            var prefix = s.Boxes.Any(b => b.Group == "" && b.Title == "BẢNG TỔNG HỢP CỐT THÉP") ? "BẢNG TỔNG HỢP CỐT THÉP" : "THỐNG KÊ CỐT THÉP";
            // The prefix depends on particular ungrouped titles, and this second check overrides
            // the first.
            if (s.Boxes.Any(b => b.Group == "" && b.Title == "GHI CHÚ CHUNG")) prefix = "GHI CHÚ CHUNG";
            if (hasExtra) groupTitle = (groupTitle != "" ? groupTitle + "; " : "") + prefix;
            if (groupTitle.Length <= 90) return groupTitle;
            return groupTitle.Substring(0, 87) + "…";
        }
    }
}
