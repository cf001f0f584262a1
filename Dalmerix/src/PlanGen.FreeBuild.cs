using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    public static partial class PlanGen
    {
        /// <summary>Toạ độ gióng của tường: mép ô (hoặc biên nhà) nằm trong đoạn tường và gần tim đoạn nhất;
        /// không có thì lấy tim đoạn.</summary>
        public static double FreeWallRef(PgFloor fl, PgWall w, PgOpt o)
        {
            // ax is true when the wall is at least as tall as it is wide, so it runs along Y and
            // its reference is an X value; otherwise a Y value.
            bool ax = w.X1 - w.X0 <= w.Y1 - w.Y0;
            double lo = ax ? w.X0 : w.Y0, hi = ax ? w.X1 : w.Y1;
            double c0 = (lo + hi) / 2;
            double best = c0; double bd = double.MaxValue;
            var cand = new List<double> { 0, ax ? o.W : o.D };
            foreach (var c in fl.Cells) { cand.Add(ax ? c.X0 : c.Y0); cand.Add(ax ? c.X1 : c.Y1); }
            foreach (double v in cand)
            {
                if (v < lo - 1 || v > hi + 1) continue;
                // The comparison is strict, so on a tie the earlier candidate wins: house edges
                // before cell edges.
                if (Math.Abs(v - c0) < bd) { bd = Math.Abs(v - c0); best = v; }
            }
            return best;
        }

        /// <summary>Mặt bằng sinh theo bố cục đã lưu của từng tầng; cửa theo cửa đã lưu tay.
        /// auto=true: giữ cả cửa máy tự sinh (dùng khi chuyển cửa máy sang cửa tay).</summary>
        public static PgPlan FreeBuild(PgFree e) { return FreeBuild(e, false); }
        private static PgPlan FreeBuild(PgFree e, bool auto)
        {
            PgOpt o = e.O;
            var p = new PgPlan { W = o.W, D = o.D, Key = "FREE" };
            int nf = e.Floors.Count;
            var tumLeg = new List<List<PgCell>>();
            for (int i = 0; i < nf; i++)
            {
                PgLevel lv = i < o.Levels.Count ? o.Levels[i] : new PgLevel();
                var fl = new PgFloor { Level = i + 1, Height = FreeFloorH(e, i) };
                fl.Cols.AddRange(FreeGridCols(e, i));
                fl.Title = lv.Tum ? "MẶT BẰNG TUM" : "MẶT BẰNG TẦNG " + (i + 1);
                // Boxes narrower than 50 on either side are ignored.
                var fbs = e.Floors[i].Boxes.Where(b => b.X1 - b.X0 >= 50 && b.Y1 - b.Y0 >= 50).ToList();
                var rects = fbs.Select(b => new double[] { b.X0, b.Y0, b.X1, b.Y1 }).ToList();
                // The flag list is matched to rects by index, so fbs, rects and the flags must
                // stay in the same order.
                FreeAlignEdges(rects, fbs.Select(b => b.IsStair || FreeLinked(b.Kind)).ToList(), o.W, o.D, 60);
                FreeCloseSlivers(rects, fbs.Select(b => b.IsStair).ToList());
                for (int k = 0; k < fbs.Count; k++)
                {
                    PgBox b = fbs[k];
                    double[] raw = rects[k];
                    // thang + gầm: khối gầm cắt khỏi ô thang ⇒ gầm là phần riêng
                    var holes = (i == 0 && b.IsStair) ? FreeUnderRects(b, raw) : null;
                    var pieces = new List<double[]> { raw };
                    if (holes != null) foreach (var h in holes) pieces = RectMinus(pieces, h.Value);
                    foreach (double[] r in pieces)
                    {
                        var c = new PgCell(b.Kind, r[0], r[1], r[2], r[3]) { Ext = b.Ext };
                        if (!string.IsNullOrEmpty(b.Name)) { c.Name = b.Name; c.Named = true; }
                        if (b.Furn.Count > 0) c.Furn = b.Furn;
                        // Every piece and under-stair cell keeps the box Id in Slot.
                        c.Band = -1; c.Slot = b.Id;
                        fl.Cells.Add(c);
                    }
                    if (holes != null) foreach (var h in holes)
                    {
                        var u = new PgCell(h.Key, h.Value[0], h.Value[1], h.Value[2], h.Value[3]) { Under = true, Name = h.Key == "WC" ? "WC gầm thang" : "Kho gầm thang" };
                        u.Band = -1; u.Slot = b.Id; fl.Cells.Add(u);
                    }
                }
                tumLeg.AddRange(FreeMergeSame(fl.Cells));   // hợp dây CÙNG loại chồng SAU cắt khối — loại → cắt → hợp
                Walls(fl, o, 0);
                FreeWallsT(fl, e.Floors[i].Walls);          // vách (và dày tường của TẦNG NÀY) — TRƯỚC Nets
                Nets(fl, o);
                if (i == 0)
                    foreach (PgBox sb in fbs.Where(x => x.IsStair && FreeUnder(x) != null))
                        FreeUnderCaps(fl, sb, o, fl.Height);
                var fs = new FloorSpec { Level = i + 1, Bottom = (i == 0), Top = (i == nf - 1), Height = fl.Height, Title = fl.Title };
                var fv = new Variant { Tpl = "FREE", Entry = 1 };
                PgFreeFloor ffl = e.Floors[i];
                // If Openings throws, the floor still gets the saved doors below.
                try { Openings(fl, o, fs, fv); } catch { }
                if (!auto || ffl.NoAuto) fl.Opens.RemoveAll(q => q.Kind != "CUATM");   // không auto (hoặc tầng đã bỏ hẳn cửa) ⇒ bỏ cửa máy
                fl.Notes.RemoveAll(t => t.EndsWith("chưa có lối vào"));
                if (auto)
                {
                // cửa sổ không ra khoảng trống và không nằm ở mép ngoài ⇒ bỏ; cửa trúng chỗ đã ẩn ⇒ bỏ
                fl.Opens.RemoveAll(q => (q.Kind == "SO" || q.Kind == "SOWC") && (q.CA == null || !q.CA.Air) &&
                    !(q.AlongX ? q.Y < o.To + MissTerr || q.Y > o.D - o.To - MissTerr : q.X < o.To + MissTerr || q.X > o.W - o.To - MissTerr));
                fl.Opens.RemoveAll(q => q.Kind != "CUATM" && ffl.Hide.Any(h => (h[2] > 0.5) == q.AlongX && Math.Abs(h[0] - q.X) < TreadI && Math.Abs(h[1] - q.Y) < TreadI));
                }
                foreach (PgFreeOpen u in ffl.Opens)
                {
                    // A saved door more than 300 from any wall, or on a wall of the other
                    // direction, is not drawn but stays saved.
                    PgWall w = FreeWallAt(fl, u.X, u.Y, 300, out double wx, out double wy);
                    if (w == null || w.AlongX != u.AlongX) continue;
                    var q = new PgOpen { Kind = u.Kind, AlongX = u.AlongX, X = wx, Y = wy, Width = u.Width,
                                         WallT = w.T, Into = u.Into, Hinge = u.Hinge, Tag = u, Leaves = u.Leaves,
                                         Model = (OpenModel(u.Kind, u.Model) != null ? u.Model : null),
                                         Height = FreeOpenDefH(u.Kind, (OpenModel(u.Kind, u.Model)!=null?u.Model:null)) };
                    if (IsWindow(u.Kind)) q.Sill = FreeOpenDefSill(u.Kind, (OpenModel(u.Kind, u.Model)!=null?u.Model:null));
                    // A height below 300 means unset and keeps the default.
                    if (u.Height >= 300) q.Height = u.Height;                      // riêng lẻ: chỉnh tay Đ.cao
                    if (u.Sill >= 0 && IsWindow(u.Kind)) q.Sill = u.Sill;          // và Đ.bệ cửa sổ
                    FreeOpenClearCols(fl, q);                                      // cửa tự tránh cột
                    // These probes sit just beyond each wall face; the smallest containing cell
                    // wins, so an under-stair cell is chosen over the stair cell around it.
                    double seg = w.T / 2 + MissTerr;                                // 2 ô kề tường
                    Func<double, double, PgCell> at = (px, py) => fl.Cells.Where(c => px >= c.X0 && px <= c.X1 && py >= c.Y0 && py <= c.Y1)
                        .OrderBy(c => (c.X1 - c.X0) * (c.Y1 - c.Y0)).FirstOrDefault();
                    PgCell A = q.AlongX ? at(q.X, q.Y + seg) : at(q.X + seg, q.Y);
                    PgCell B = q.AlongX ? at(q.X, q.Y - seg) : at(q.X - seg, q.Y);
                    // A window faces its non-Air side when A is not Air; otherwise B is taken.
                    if (IsWindow(u.Kind)) { q.CB = (A != null && !A.Air) ? A : B; q.CA = q.CB == A ? B : A; }
                    else { q.CB = (u.Into > 0) ? A : B; q.CA = (u.Into > 0) ? B : A; }    // đi: CB = phía vào
                    double q0 = (q.AlongX ? q.X : q.Y) - q.Width / 2, q1 = q0 + q.Width;
                    // Machine openings (Tag null) lying within 200 of this wall line and
                    // overlapping its span are dropped, so the user door replaces them; e.g. q at
                    // 3000 with width 900 clears machine openings touching 2550–3450.
                    fl.Opens.RemoveAll(z => z.Tag == null && z.Kind != "CUATM" && z.AlongX == q.AlongX && Math.Abs((z.AlongX ? z.Y : z.X) - (q.AlongX ? q.Y : q.X)) < 200 &&
                        (z.AlongX ? z.X : z.Y) + z.Width / 2 > q0 && (z.AlongX ? z.X : z.Y) - z.Width / 2 < q1);
                    fl.Opens.Add(q);
                }
                int fregion = (i == 0) ? 1 : (i == nf - 1) ? 3 : 2;           // tầng 1 / giữa / trên cùng
                foreach (PgBox b in e.Floors[i].Boxes.Where(x => x.IsStair))
                {
                    int view = b.SView == 4 ? 0 : (b.SView > 0 ? b.SView : fregion);  // SView=4: bỏ hình (chỉ tay vịn)
                    // A view-3 stair above the ground floor uses the height of the storey below.
                    PgFreeStair g = FreeStairGeo(b, o, (view == 3 && i > 0) ? FreeFloorH(e, i - 1) : fl.Height, view);
                    var st = new PgStair
                    {
                        X0 = g.FX0, X1 = g.FX1, Y0 = g.FY0, Y1 = g.FY1, Spec = g.Spec,
                        OX = g.OX, OY = g.OY, Ang = g.Ang, Lines = g.Lines,
                        Flight = b.SW, Kind = b.SKind,
                        Bottom = (i == 0), Top = (i == nf - 1),
                        SX = g.SX, SY = g.SY, EX = g.EX, EY = g.EY, Walk = g.Walk
                    };
                    // The first stair fills Stair and any further ones go to Stairs.
                    if (fl.Stair == null) fl.Stair = st; else fl.Stairs.Add(st);
                }
                p.Floors.Add(fl);
            }
            // Numbering failures are ignored and the plan is still returned.
            try { Number(p, o); } catch { }
            // This runs after Number; the first cell of each merged group collects the areas of
            // the others, which lose their names.
            foreach (var leg in tumLeg)                                       // hợp dây liền xấp được → tên ở 1 ô lớn
                for (int k = 1; k < leg.Count; k++)
                    if (leg[k].Name != "") { leg[0].Extra += leg[k].Area; leg[k].Name = ""; }
            int nb = e.Floors.Sum(f => f.Boxes.Count), no = e.Floors.Sum(f => f.Opens.Count);
            p.Summary = "Tự bố trí (tự do) — " + nb + " khối" + (nb == 0 ? ": kéo mô-đun ở hàng trên thả vào từng tầng" : "") +
                        (nb > 0 ? (no > 0 ? ", " + no + " cửa" : " · chưa có cửa: kéo ô ở hàng CỬA thả lên tường (máy không tự đặt cửa)") : "") +
                        (e.Grid != null && e.Grid.On ? " · lưới cột " + e.Grid.Xs.Count + " × " + e.Grid.Ys.Count + " trục" : "");
            p.Grid = (e.Grid != null && e.Grid.On) ? e.Grid.Clone() : null;
            // Cuts are cloned so the plan does not share them with e.
            p.Cuts = (e.Cuts ?? new List<PgCut>()).Select(c => c.Clone()).ToList();     // bản sao các mặt cắt
            return p;
        }

        /// <summary>Cửa chạm cột ⇒ dời tim dọc tường tới chỗ trống gần nhất trong đoạn tường;
        /// không có chỗ thì giữ tim.</summary>
        private static void FreeOpenClearCols(PgFloor fl, PgOpen q)
        {
            if (fl.Cols == null || fl.Cols.Count == 0) return;
            // Doors keep 100 clear of a column on each side; windows may touch it.
            double gap = IsWindow(q.Kind) ? 0 : 100;
            // A column counts only if it crosses a strip of width max(WallT, 100) centred on the
            // wall line.
            double band = Math.Max(q.WallT, 100);
            double half = q.Width / 2, c = q.AlongX ? q.X : q.Y, line = q.AlongX ? q.Y : q.X;
            var obs = new List<double[]>();
            foreach (PgCol col in fl.Cols)
            {
                double n0 = q.AlongX ? col.Y0 : col.X0, n1 = q.AlongX ? col.Y1 : col.X1;
                if (n0 >= line + band / 2 || n1 <= line - band / 2) continue;
                obs.Add(new double[] { (q.AlongX ? col.X0 : col.Y0) - gap, (q.AlongX ? col.X1 : col.Y1) + gap });
            }
            Func<double, bool> hit = v => obs.Any(r => v + half > r[0] && v - half < r[1]);
            if (!hit(c)) return;
            // With no wall span found, any position along the line is allowed.
            if (!FreeOpenSpan(fl, q, out double lo, out double hi)) { lo = -1e12; hi = 1e12; }
            var cand = new List<double>();
            // Each candidate puts the opening just past one side of a column; e.g. column
            // 2000–2300, door width 900, gap 100 gives 2850 or 1450.
            foreach (double[] r in obs) { cand.Add(r[1] + half); cand.Add(r[0] - half); }
            foreach (double v in cand.OrderBy(x => Math.Abs(x - c)))
            {
                if (v - half < lo - 1 || v + half > hi + 1 || hit(v)) continue;
                if (q.AlongX) q.X = v; else q.Y = v;
                return;
            }
        }

        /// <summary>Kéo tim cửa vào trong đoạn tường chứa nó (đoạn ngắn hơn cửa ⇒ đặt giữa đoạn).
        /// Trả true nếu tìm được đoạn tường.</summary>
        public static bool FreeOpenFit(PgFloor fl, PgFreeOpen u)
        {
            var q = new PgOpen { Kind = u.Kind, X = u.X, Y = u.Y, AlongX = u.AlongX, Width = u.Width };
            if (fl == null || !FreeOpenSpan(fl, q, out double lo, out double hi)) return false;
            double c = u.AlongX ? u.X : u.Y, l = lo + u.Width / 2, h = hi - u.Width / 2;
            // Example: span 1000–1600 and width 900 gives l=1450 and h=1150, so the door is
            // centred at 1300.
            c = (l > h) ? (lo + hi) / 2 : Math.Max(l, Math.Min(h, c));
            if (u.AlongX) u.X = c; else u.Y = c;
            return true;
        }
        /// <summary>Chiều cao mặc định theo loại: cửa sổ 1400 (sổ WC 600); cửa chính/cuốn 2700;
        /// cửa đôi/ban công 2400; cửa đi khác 2200.</summary>
        public static double FreeOpenDefH(string kind)
        {
            if (IsWindow(kind)) return kind == "SOWC" ? 600 : 1400;
            return kind == "CUACHINH" || kind == "CUON" ? 2700 : kind == "CUA2" || kind == "CUABC" ? 2400 : 2200;
        }
        /// <summary>Bệ mặc định: sổ WC 1600, cửa sổ 900, còn lại 0.</summary>
        public static double FreeOpenDefSill(string kind)
        {
            return kind == "SOWC" ? 1600 : kind == "SO" ? 900 : 0;
        }
        /// <summary>Chuyển cửa trên mặt bằng thành cửa lưu tay: Into (±1, suy từ ô phía vào khi chưa có),
        /// Hinge (mặc định -1), số cánh; chiều cao/bệ chỉ giữ khi khác mặc định.</summary>
        public static PgFreeOpen FreeOpenOf(PgOpen q)
        {
            int into = q.Into;
            if (into == 0 && q.CB != null)
                into = q.AlongX ? (q.CB.Cy > q.Y ? 1 : -1) : (q.CB.Cx > q.X ? 1 : -1);
            var u = new PgFreeOpen { Kind = q.Kind, X = q.X, Y = q.Y, AlongX = q.AlongX, Width = q.Width,
                                     Into = (into == 0 ? 1 : into), Hinge = (q.Hinge == 0 ? -1 : q.Hinge), Leaves = q.Leaves };
            u.Model = q.Model;
            // Values within 1 of the default are not stored, so they load back as defaults.
            if (q.Height >= 300 && Math.Abs(q.Height - FreeOpenDefH(q.Kind, q.Model)) > 1) u.Height = q.Height;   // chỉ giữ khi CHỈNH TAY
            if (IsWindow(q.Kind) && Math.Abs(q.Sill - FreeOpenDefSill(q.Kind, q.Model)) > 1) u.Sill = q.Sill;
            return u;
        }

        /// <summary>Chuyển cửa máy tự sinh thành cửa lưu tay (chỉ chạy một lần): cửa đã lưu tay giữ nguyên,
        /// bỏ các ẩn. Trả số cửa đã chuyển.</summary>
        public static int FreeOwnDoors(PgFree e)
        {
            // DoorVer marks the conversion as done; later calls return 0.
            if (e == null || e.DoorVer >= 1) return 0;       // chỉ chạy 1 lần
            int n = 0;
            if (e.O != null && e.Floors.Any(f => f.Boxes.Count > 0))
            {
                PgPlan p = null;
                // If the build fails, no doors are converted, but hides are still cleared and
                // DoorVer is still set.
                try { p = FreeBuild(e, true); } catch { }
                if (p != null)
                    for (int i = 0; i < e.Floors.Count && i < p.Floors.Count; i++)
                        foreach (PgOpen q in p.Floors[i].Opens.Where(z => z.Tag == null && z.Kind != "CUATM"))
                        {
                            e.Floors[i].Opens.Add(FreeOpenOf(q)); n++;
                        }
            }
            foreach (PgFreeFloor f in e.Floors) { f.Hide.Clear(); f.NoAuto = false; }   // bỏ ẩn — cửa mọi tầng nay là cửa tay
            e.DoorVer = 1;
            return n;
        }

        /// <summary>Nhân bố cục từ tầng mẫu sang tầng đích.
        /// Trả số khối đã nhân (0 = tầng mẫu chưa có khối nào).</summary>
        public static int FreeCopyFloor(PgFree e, int from, int to, bool furn)
        {
            if (e == null || from == to || from < 0 || to < 0 || from >= e.Floors.Count || to >= e.Floors.Count)
                return 0;
            PgFreeFloor sf = e.Floors[from];
            PgFreeFloor df = e.Floors[to];
            // tầng đích giữ các khối khóa; khối mẫu chồng lên khối khóa thì không nhân
            df.Boxes.RemoveAll(q => q.Link == 0 && !q.Lock);
            List<PgBox> keep = df.Boxes.Where(q => q.Lock).ToList();
            int n = 0;
            foreach (PgBox b in sf.Boxes.Where(q => q.Link == 0).ToList())
            {
                // A source box that overlaps a locked box by more than 1 on both axes is skipped.
                if (keep.Any(z => Math.Min(z.X1, b.X1) - Math.Max(z.X0, b.X0) > 1 &&
                                 Math.Min(z.Y1, b.Y1) - Math.Max(z.Y0, b.Y0) > 1)) continue;
                PgBox nb = b.Clone();
                // The copy gets a fresh Id from e.Next.
                nb.Id = e.Next++;
                nb.Lock = false;             // bản nhân là của tầng đích: tự do xoá/gắn
                if (!furn) nb.Furn.Clear();                       // nhân HÌNH — không nhân nội thất
                df.Boxes.Add(nb);
                n++;
            }
            Func<double, double, bool> atKeep = (x, y) => keep.Any(z => x >= z.X0 - 150 && x <= z.X1 + 150 && y >= z.Y0 - 150 && y <= z.Y1 + 150);
            // Openings within 150 of a locked box stay; all others are replaced by the source
            // floor's.
            df.Opens.RemoveAll(u => !atKeep(u.X, u.Y));           // cửa cạnh khối khóa giữ nguyên
            foreach (PgFreeOpen u in sf.Opens)
            {
                // Rolling doors are copied only onto the ground floor.
                if (u.Kind == "CUON" && to > 0) continue;   // cửa cuốn chỉ ở tầng 1
                if (!atKeep(u.X, u.Y)) df.Opens.Add(u.Clone());
            }
            return n;
        }
    }
}
