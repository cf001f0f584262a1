using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace TorvoLia
{
    /// <summary>Thân dầm của một thực thể đặt dầm trên mặt bằng, trong hệ tọa độ dọc tim — để phát hiện
    /// giao nhau và trừ.</summary>
    public class BeamBody
    {
        public StripInst S;            // thực thể trên mặt bằng
        public Mong It;                // dầm thiết kế
        public BeamGeo G;              // hình học dọc tim
        public Dictionary<string, double> P;
        public double ux, uy;          // hướng dầm

        public void World(double s, double t, out double x, out double y)
        {
            // s runs along the axis (ux, uy) from S.X, S.Y, and t runs to its left. Example: Rot =
            // 90° gives ux 0 and uy 1, so s 1000, t 0 maps to (S.X, S.Y + 1000).
            x = S.X + s * ux - t * uy; y = S.Y + s * uy + t * ux;
        }
        public void Local(double x, double y, out double s, out double t)
        {
            double dx = x - S.X, dy = y - S.Y;
            // This is the inverse of World. It holds because (ux, uy) is a unit vector built from
            // the cos and sin of Rot.
            s = dx * ux + dy * uy; t = -dx * uy + dy * ux;
        }
        /// <summary>Điểm nằm trong thân (xs &lt; s &lt; xe dọc tim, |t| &lt; b/2).</summary>
        public bool Inside(double x, double y)
        {
            double s, t; Local(x, y, out s, out t);
            // The comparisons are strict, so points on the edge of the body count as outside.
            return s > G.xs && s < G.xe && Math.Abs(t) < G.b / 2;
        }
        /// <summary>Chiều cao thân tại s, trừ phần sàn hs.</summary>
        public double Hw(double s) { return G.Hi(G.SpanAt(s)) - G.hs; }
        /// <summary>Chiều cao toàn dầm tại s.</summary>
        public double Hfull(double s) { return G.Hi(G.SpanAt(s)); }
        /// <summary>1 hoặc -1: phía có sàn khi chỉ một bên có sàn; 0 nếu không có hoặc cả hai bên.</summary>
        public int SlabSide;
        /// <summary>Dầm biên: vt = 2, hoặc chưa ghi vt (0) mà chỉ có sàn một bên.</summary>
        public bool Edge;
    }

    public class BeamJoinResult
    {
        public int Count;
        public double Concrete;        // bê tông trùng cần trừ (mm3)
        public double Form;            // ván khuôn trùng cần trừ (mm2)
        public double AdjConcrete;     // chênh lệch so với tổng bê tông tính riêng
        public double AdjForm;
    }

    /// <summary>Chỗ giao giữa các dầm: đếm số cặp giao, tính phần bê tông và ván khuôn bị tính trùng để trừ
    /// khi xuất khối lượng.</summary>
    public static class BeamJoin
    {
        public static List<BeamBody> Bodies(Project prj, List<StripInst> strips)
        {
            var list = new List<BeamBody>();
            foreach (var s in strips.Where(x => x.Spans != null))
            {
                // OrigName is tried first, so placements drawn under a name that was changed in
                // the dialog still find their beam.
                var it = prj.Items.FirstOrDefault(i => Defs.IsBeam(i.Type) && string.Equals(i.OrigName ?? i.Name, s.Name, StringComparison.OrdinalIgnoreCase))
                      ?? prj.Items.FirstOrDefault(i => Defs.IsBeam(i.Type) && string.Equals(i.Name, s.Name, StringComparison.OrdinalIgnoreCase));
                if (it == null) continue;
                // This is a copy, so the span and _bien changes here do not touch the item's own
                // P.
                var P = new Dictionary<string, double>(it.P);
                Calc.SetSpans(P, Views.ParseSp(s.Spans));
                // The first geometry is built without _bien. The flag is set from the slab check
                // below, and G is then rebuilt.
                P.Remove("_bien");
                list.Add(new BeamBody { S = s, It = it, P = P, G = new BeamGeo(P, Calc.SpansOf(P)),
                    ux = Math.Cos(s.Rot), uy = Math.Sin(s.Rot) });
            }
            // xác định bên có sàn: dầm song song nằm cạnh, chồng dọc từ 500 mm trở lên ở một phía → phía đó có sàn.
            foreach (var a in list)
            {
                bool left = false, right = false;
                foreach (var o in list)
                {
                    if (o == a) continue;
                    // This is the cross product of the unit directions, and 0.02 is about 1.1°.
                    // Beams pointing in opposite directions also count as parallel.
                    if (Math.Abs(a.ux * o.uy - a.uy * o.ux) > 0.02) continue;     // chỉ xét dầm song song
                    double s0, tlat;
                    a.Local(o.S.X, o.S.Y, out s0, out tlat);                      // tlat = khoảng lệch ngang giữa hai tim
                    // Example: widths 200 and 300 need a lateral offset of at least 300 between
                    // the axes.
                    if (Math.Abs(tlat) < (a.G.b + o.G.b) / 2 + 50) continue;      // trùng hoặc chạm nhau: bỏ
                    double x0, y0, x1, y1, s1, s2, tt;
                    o.World(o.G.xs, 0, out x0, out y0); o.World(o.G.xe, 0, out x1, out y1);
                    a.Local(x0, y0, out s1, out tt); a.Local(x1, y1, out s2, out tt);
                    double ov = Math.Min(Math.Max(s1, s2), a.G.xe) - Math.Max(Math.Min(s1, s2), a.G.xs);   // đoạn chồng dọc theo a
                    if (ov < 500) continue;
                    // A positive tlat means o lies on the +t side of a.
                    if (tlat > 0) left = true; else right = true;
                }
                a.SlabSide = left && !right ? 1 : (right && !left ? -1 : 0);
                double vt; a.It.P.TryGetValue("vt", out vt);
                // dầm biên: vt = 2, hoặc chưa ghi vt mà chỉ có sàn một bên; không rõ bên thì lấy +1.
                a.Edge = a.G.hs > 0 && (Math.Abs(vt - 2) < 0.1 || (vt < 0.5 && a.SlabSide != 0));
                if (a.Edge && a.SlabSide == 0) a.SlabSide = 1;
                a.P["_bien"] = a.Edge ? 1 : 0;
                a.G = new BeamGeo(a.P, Calc.SpansOf(a.P));
            }
            return list;
        }

        static bool InPoly(List<double[]> pl, double x, double y)
        {
            bool ins = false;
            for (int i = 0, j = pl.Count - 1; i < pl.Count; j = i++)
            {
                // This is an even-odd ray crossing test. The first test guarantees the two y
                // values differ, so the division never divides by zero.
                if ((pl[i][1] > y) != (pl[j][1] > y) && x < (pl[j][0] - pl[i][0]) * (y - pl[i][1]) / (pl[j][1] - pl[i][1]) + pl[i][0]) ins = !ins;
            }
            return ins;
        }

        /// <summary>Tính phần bê tông và ván khuôn trùng nhau giữa các thân dầm; cols = đường bao cột trên mặt bằng;
        /// calcC/calcF = khối lượng tính riêng từng dầm để so sánh.</summary>
        public static BeamJoinResult Compute(List<BeamBody> bs, List<List<double[]>> cols, double[] calcC, double[] calcF)
        {
            var r = new BeamJoinResult();
            cols = cols ?? new List<List<double[]>>();
            Func<double, double, bool> inCol = (x, y) => cols.Any(cp => InPoly(cp, x, y));
            double concAlone = 0, concUnion = 0, formAlone = 0, formUnion = 0;         // mm3 / mm2
            var pairs = new HashSet<long>();
            for (int i = 0; i < bs.Count; i++)
            {
                var a = bs[i]; var G = a.G;
                // Cells are about 10 mm across and 5 mm along, with at least 2 each way. Example:
                // b 220 and length 6000 give 22 × 1200 cells, each tested against every body.
                int nv = Math.Max(2, (int)Math.Ceiling(G.b / 10.0));
                int ns = Math.Max(2, (int)Math.Ceiling((G.xe - G.xs) / 5.0));
                double dv = G.b / nv, ds = (G.xe - G.xs) / ns, cell = dv * ds;
                for (int u = 0; u < ns; u++)
                {
                    double s = G.xs + (u + 0.5) * ds;
                    // The height per cell is Hw, so the slab thickness hs is not counted as beam
                    // concrete.
                    double h = a.Hw(s);
                    for (int v = 0; v < nv; v++)
                    {
                        double t = -G.b / 2 + (v + 0.5) * dv;
                        double x, y; a.World(s, t, out x, out y);
                        if (inCol(x, y)) continue;                                            // điểm nằm trong cột: bỏ
                        concAlone += h * cell; formAlone += cell;
                        bool lone = true;
                        for (int j = 0; j < bs.Count && lone; j++)
                        {
                            if (j == i || !bs[j].Inside(x, y)) continue;
                            // The key stays unique while there are fewer than 100000 bodies.
                            pairs.Add(Math.Min(i, j) * 100000L + Math.Max(i, j));                  // mỗi cặp đếm 1 lần
                            double s2, t2; bs[j].Local(x, y, out s2, out t2);
                            double hj = bs[j].Hw(s2);
                            // The deeper beam owns a shared cell, and within 0.5 mm the lower
                            // index owns it. A shared cell therefore enters union once rather than
                            // once per beam.
                            if (hj > h + 0.5 || (Math.Abs(hj - h) <= 0.5 && j < i)) lone = false;  // dầm j cao hơn (hoặc bằng và j < i) đã tính phần này
                        }
                        if (lone) { concUnion += h * cell; formUnion += cell; }               // không bị dầm khác phủ: tính một lần
                    }
                }
                // ván khuôn hai mặt bên: phần bị dầm khác phủ không tính; dầm biên lấy đủ chiều cao ở phía không có sàn.
                int[] sides = { -1, 1 };
                foreach (int side in sides)
                {
                    // Edge beams take the full height on the side away from the slab. All other
                    // faces take only Hw.
                    bool edge = a.Edge && side == -a.SlabSide;
                    for (int u = 0; u < ns; u++)
                    {
                        double s = G.xs + (u + 0.5) * ds;
                        // These are sample points 1 mm outside and 1 mm inside the side face.
                        double a1, b1, a2, b2; a.World(s, side * (G.b / 2 + 1.0), out a1, out b1); a.World(s, side * (G.b / 2 - 1.0), out a2, out b2);
                        Face(bs, i, a1, b1, a2, b2, edge ? a.Hfull(s) : a.Hw(s), a.Hw(s), ds, inCol, ref formAlone, ref formUnion);
                    }
                }
                // mặt đầu dầm: ván khuôn theo bề rộng tiết diện.
                {
                    double[] ends = { G.xs, G.xe };
                    foreach (double end in ends)
                    {
                        bool left = end == G.xs;
                        // Only ends flagged CantL or CantR get end formwork.
                        if (!(left ? G.CantL : G.CantR)) continue;
                        for (int v = 0; v < nv; v++)
                        {
                            double t = -G.b / 2 + (v + 0.5) * dv;
                            double x0, y0, x1, y1; a.World(left ? end - 1 : end + 1, t, out x0, out y0); a.World(left ? end + 1 : end - 1, t, out x1, out y1);
                            double ps2 = left ? G.xs + 1 : G.xe - 1;
                            Face(bs, i, x0, y0, x1, y1, a.Hfull(ps2), a.Hw(ps2), dv, inCol, ref formAlone, ref formUnion);
                        }
                    }
                }
            }
            r.Count = pairs.Count;
            // This is clamped at zero. AdjConcrete and AdjForm below are not clamped and may be
            // negative.
            r.Concrete = Math.Max(0, concAlone - concUnion);
            r.Form = Math.Max(0, formAlone - formUnion);
            r.AdjConcrete = concAlone - calcC.Sum();
            r.AdjForm = formAlone - calcF.Sum();
            return r;
        }

        /// <summary>Ván khuôn một mặt đứng dài len: toàn bộ chiều cao hgt cộng vào alone, phần không bị dầm khác
        /// phủ cộng vào union. Mặt chạm cột thì bỏ.</summary>
        static void Face(List<BeamBody> bs, int i, double x, double y, double xIn, double yIn, double hgt, double hw, double len,
            Func<double, double, bool> inCol, ref double alone, ref double union)
        {
            // mặt chạm cột (điểm ngoài hoặc điểm lùi vào trong 1 mm nằm trong cột): không có ván
            if (inCol(xIn, yIn) || inCol(x, y)) return;
            // The exposed height shrinks to hw minus the covering beam's Hw. Example: hw 500
            // against a neighbour with Hw 300 leaves 200, and a neighbour as deep or deeper leaves
            // 0.
            double area = hgt;
            for (int j = 0; j < bs.Count; j++)
            {
                if (j == i || !bs[j].Inside(x, y)) continue;
                double s2, t2; bs[j].Local(x, y, out s2, out t2);
                area = Math.Min(area, Math.Max(0, hw - bs[j].Hw(s2)));                 // phần bị dầm khác che không có ván
            }
            alone += hgt * len; union += area * len;
        }
    }
}
