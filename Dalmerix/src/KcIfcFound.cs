/*
 * Generates 3D concrete solids and rebar polylines for foundations: pads or pile caps with their
 * column necks, piles, tie beams and strip footings. Each public builder reads dimensions from the
 * parameter dictionary p and bar definitions from r.Bars. It appends KcSolid bodies to e.Body and
 * KcBars groups to e.Bars. A bar key that is absent from r.Bars simply leaves out that group.
 * Level values such as cotDay and cotDinh are multiplied by 1000 to match the other lengths. Pad
 * and pile positions are shifted by (-ex, -ey), so the column axis sits at the origin and the
 * footing is offset around it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    public static class KcIfcFound
    {
        /// <summary>
        /// Packs three coordinates into one point array; every polyline and face in this class uses
        /// this form.
        /// </summary>
        static double[] P(double x, double y, double z) { return new[] { x, y, z }; }

        /// <summary>
        /// Yields n positions s apart, centred on zero. For example, n=3 and s=100 give -100, 0 and
        /// 100. When n is 0 it yields nothing.
        /// </summary>
        static IEnumerable<double> Lane(int n, double s)
        {
            for (int i = 0; i < n; i++) yield return -(n - 1) * s / 2.0 + i * s;
        }

        /// <summary>Hộp cụt: mặt đáy (x0,y0)-(x1,y1) ở z0, mặt đỉnh (u0,v0)-(u1,v1) ở z1.</summary>
        public static KcSolid Frustum(double x0, double y0, double x1, double y1, double z0,
            double u0, double v0, double u1, double v1, double z1)
        {
            // Bottom and top rings list their corners in the same order, so index i of B lies
            // directly under index i of T.
            var B = new[] { P(x0, y0, z0), P(x1, y0, z0), P(x1, y1, z0), P(x0, y1, z0) };
            var T = new[] { P(u0, v0, z1), P(u1, v0, z1), P(u1, v1, z1), P(u0, v1, z1) };
            var f = new List<List<double[]>>();
            // The bottom ring is listed in reverse, which gives it the opposite winding to the top
            // face and the four side quads.
            f.Add(new List<double[]> { B[0], B[3], B[2], B[1] });
            f.Add(new List<double[]> { T[0], T[1], T[2], T[3] });
            for (int i = 0; i < 4; i++)
            {
                // j wraps around, so the fourth side joins corner 3 back to corner 0.
                int j = (i + 1) % 4;
                f.Add(new List<double[]> { B[i], B[j], T[j], T[i] });
            }
            return new KcSolid { Faces = f, Z0 = z0, Depth = z1 - z0 };
        }

        public static void Pad(KcElem e, Dictionary<string, double> p, Res r, bool cap)
        {
            // c is the footing bottom and coco is the top of the column neck, both level values
            // scaled by 1000.
            double c = p["cotDay"] * 1000, coco = p["cotCo"] * 1000;
            // cap switches between pile-cap parameters (H, aDay, full-height block) and pad
            // parameters (h, h1 and the global cover "a").
            double H = cap ? p["H"] : p["h"];
            // For a pad, ftr is the straight-sided height h1, capped at H. Anything above it, up
            // to H, is drawn as a sloped frustum.
            double ftr = cap ? H : Math.Min(p["h1"], H);
            double aD = cap ? p["aDay"] : Ctx.G("a");
            double aCo = Ctx.G("c");
            // The footing is placed at (-ex, -ey), so the column itself stays centred on the
            // origin.
            double ox = -p["ex"], oy = -p["ey"];

            // An irregular outline is used only for caps whose PadShape.Cut holds; that outline is
            // extruded over the full height H. Every other case gets an A by B box.
            bool cut = cap && PadShape.Cut(p);
            if (cut)
                e.Body.Add(new KcSolid { Poly = PadShape.Outline(p, 0).Select(q => new[] { q[0] + ox, q[1] + oy }).ToList(),
                    Z0 = c, Depth = H });
            else
                e.Body.Add(KcSolid.Box(ox - p["A"] / 2, oy - p["B"] / 2, ox + p["A"] / 2, oy + p["B"] / 2, c, c + ftr));
            // The +1 tolerance skips a frustum thinner than 1. Its top rectangle comes from
            // r.Xt0..r.Yt1, offset by the same footing shift.
            if (!cap && H > ftr + 1)
                e.Body.Add(Frustum(ox - p["A"] / 2, oy - p["B"] / 2, ox + p["A"] / 2, oy + p["B"] / 2,
                    c + ftr, ox + r.Xt0, oy + r.Yt0, ox + r.Xt1, oy + r.Yt1, c + H));

            double iTop = c + H;
            // The neck is drawn only when it rises more than 1 above the footing top. The first
            // neck is a bc by hc box on the origin; a second neck from Col2Rect is added when
            // r.Nb2 is present.
            if (coco > iTop + 1)
                e.Body.Add(KcSolid.Box(-p["bc"] / 2, -p["hc"] / 2, p["bc"] / 2, p["hc"] / 2, iTop, coco));
            if (coco > iTop + 1 && r.Nb2 != null)
                e.Body.Add(new KcSolid
                {
                    Poly = PadShape.Col2Rect(p, 0).Select(q => new[] { q[0] + ox, q[1] + oy }).ToList(),
                    Z0 = iTop, Depth = coco - iTop,
                });

            // Returns the first bar with the key, or null, which every later step checks before
            // drawing.
            Func<string, Bar> bar = k => r.Bars.FirstOrDefault(x => x.Key == k);
            // Skips null bars and empty line sets, so no empty group reaches e.Bars.
            Action<Bar, string, string, IEnumerable<double[][]>> add = delegate (Bar b, string role, string where, IEnumerable<double[][]> lines)
            {
                if (b == null) return;
                var bk = new KcBars { Bar = b, Role = role, Where = where };
                bk.Lines.AddRange(lines);
                if (bk.Lines.Count > 0) e.Bars.Add(bk);
            };

            // A rectangular footing lays straight bars with Lane spacing. A cut outline goes
            // through CutMesh, which trims each bar to the real section.
            bool shape = cut;
            if (!shape)
            {
                Bar b1 = bar("b1"), b2 = bar("b2"), t1 = bar("t1"), t2 = bar("t2");
                // Layer centres are stacked upward. With c=0, aD=50, b1.D=16 and b2.D=14, z1=58
                // and z2=50+16+7=73, so the Y layer rests on the X layer.
                double z1 = c + aD + (b1 != null ? b1.D : 0) / 2.0;
                double z2 = c + aD + (b1 != null ? b1.D : 0) + (b2 != null ? b2.D : 0) / 2.0;
                if (b1 != null) add(b1, "MAIN", "lưới đáy phương X",
                        Lane(b1.N, p["s1"]).Select(q => KcIfc.Straight(b1, ox - b1.Dims[1] / 2.0, oy + q, z1)));
                if (b2 != null) add(b2, "MAIN", "lưới đáy phương Y",
                        Lane(b2.N, p["s2"]).Select(q => Swap(KcIfc.Straight(b2, oy - b2.Dims[1] / 2.0, ox + q, z2))));
                // zt is the top face less the top cover. The X layer hangs half its diameter below
                // zt, and the Y layer hangs below the X layer.
                double zt = c + ftr - (cap ? PadShape.TopA(p) : Ctx.G("a"));
                if (t1 != null) add(t1, "MAIN", "lưới trên phương X",
                        Lane(t1.N, p["s3"]).Select(q => KcIfc.Straight(t1, ox - t1.Dims[1] / 2.0, oy + q, zt - t1.D / 2.0, -1)));
                if (t2 != null) add(t2, "MAIN", "lưới trên phương Y",
                        Lane(t2.N, p["s3"]).Select(q => Swap(KcIfc.Straight(t2, oy - t2.Dims[1] / 2.0, ox + q, zt - (t1 != null ? t1.D : 0) - t2.D / 2.0, -1))));
            }
            else
            {
                double a = Ctx.G("a");
                var inner = PadShape.Outline(p, -a);           // tâm mỗi dây thép nằm cách mép ngoài a
                // In the cut branch, layer heights come from the p diameters d1, d2 and d3 rather
                // than from the bar records.
                double zx = c + aD + p["d1"] / 2, zy = c + aD + p["d1"] + p["d2"] / 2;
                double ztop = c + ftr - PadShape.TopA(p);
                CutMesh(e, p, r, inner, "b1", true, p["s1"], p["d1"], zx, 1, ox, oy, "lưới đáy phương X");
                CutMesh(e, p, r, inner, "b2", false, p["s2"], p["d2"], zy, 1, ox, oy, "lưới đáy phương Y");
                // The top mesh exists only when p["top"] is positive. t2 sits one d3 below t1, at
                // centres ztop-d3/2 and ztop-1.5*d3.
                if (p["top"] > 0)
                {
                    CutMesh(e, p, r, inner, "t1", true, p["s3"], p["d3"], ztop - p["d3"] / 2, -1, ox, oy, "lưới trên phương X");
                    CutMesh(e, p, r, inner, "t2", false, p["s3"], p["d3"], ztop - 1.5 * p["d3"], -1, ox, oy, "lưới trên phương Y");
                }
            }

            // Side perimeter bars apply to caps only. yS matches the centre of the bottom Y layer.
            // yE sits under the top mesh, or just under the top cover when there is no top mesh.
            Bar sd = bar("sd");
            if (cap && sd != null)
            {
                double a = Ctx.G("a");
                double yS = c + aD + p["d1"] + p["d2"] / 2;
                double yE = p["top"] > 0 ? c + ftr - a - 1.5 * p["d3"] : c + ftr - a;
                List<double[]> pg;
                if (!shape)
                {
                    // thép mặt bên đi sát thân, chạy theo chu vi tiết diện móng
                    pg = new List<double[]> { new[] { -p["A"] / 2 + a, -p["B"] / 2 + a }, new[] { p["A"] / 2 - a, -p["B"] / 2 + a },
                                              new[] { p["A"] / 2 - a, p["B"] / 2 - a }, new[] { -p["A"] / 2 + a, p["B"] / 2 - a } };
                }
                else
                    pg = PadShape.Outline(p, -a);               // chu vi dải-đế
                // The ring polygon is built around the footing centre and then moved by the same
                // (ox, oy) shift as the concrete.
                pg = pg.Select(q => new[] { q[0] + ox, q[1] + oy }).ToList();
                add(sd, "MAIN", "thép cấu tạo mặt bên",
                    Calc.Range(yS + 120, yE - 120, (int)p["nS"]).Select(z => Ring(pg, z, sd.D, sd.Len)));
            }
            // over gives how far a point lies outside the zone inset by cover ga, and 0 when the
            // point is inside. For a rectangle with A=2000, ga=50 and ox=0, the point (1000, 0)
            // gives 1000-950=50.
            double ga = Ctx.G("a");
            var inPoly = shape ? PadShape.Outline(p, -ga).Select(q => new[] { q[0] + ox, q[1] + oy }).ToList() : null;
            Func<double, double, double> over = (x, y) => inPoly != null
                ? (InPoly(inPoly, x, y) ? 0 : DistPoly(inPoly, x, y))
                : Math.Max(0, Math.Max(Math.Abs(x - ox) - (p["A"] / 2 - ga), Math.Abs(y - oy) - (p["B"] / 2 - ga)));
            // Chooses the direction of a starter bar's horizontal hook. It tries the radial
            // direction, then the dominant axis, then the other axis, then the reverse of each. It
            // keeps the first direction whose tip stays inside the cover zone, or else the one
            // that overshoots least.
            Func<double, double, double, double, double, double[]> hook = (x, y, ux, uy, L) =>
            {
                var dirs = new List<double[]> { new[] { ux, uy } };
                // When ux and uy are both 0, Math.Sign gives a zero vector here. That entry is
                // then skipped by the length test below.
                if (Math.Abs(ux) >= Math.Abs(uy)) { dirs.Add(new[] { Math.Sign(ux), 0.0 }); dirs.Add(new[] { 0.0, uy >= 0 ? 1.0 : -1.0 }); }
                else { dirs.Add(new[] { 0.0, Math.Sign(uy) }); dirs.Add(new[] { ux >= 0 ? 1.0 : -1.0, 0.0 }); }
                dirs.Add(new[] { -ux, -uy }); dirs.Add(new[] { -dirs[1][0], -dirs[1][1] });
                dirs.Add(new[] { -dirs[2][0], -dirs[2][1] });
                double[] best = dirs[0]; double bd = double.MaxValue;
                foreach (var d in dirs)
                {
                    if (Math.Abs(d[0]) + Math.Abs(d[1]) < 1e-9) continue;
                    double o = over(x + d[0] * L, y + d[1] * L);
                    // A later candidate replaces the current best only if it improves the
                    // overshoot by more than 0.5, which favours the earlier, radial-first order.
                    if (o < bd - 0.5) { bd = o; best = d; }
                    if (bd <= 0) break;
                }
                return best;
            };

            // Starter bars are produced only when r.Nb is present. zHook puts the hook level on
            // top of both bottom layers: c + cover + d1 + d2.
            if (r.Nb != null)
            {
                Bar nk = bar("nk"), nk2 = bar("nk2");
                double zHook = c + (cap ? p["aDay"] : Ctx.G("a")) + p["d1"] + p["d2"];
                var pts = r.Nb.Pts.Select(q => new[] { q[0] - p["ex"], q[1] - p["ey"] }).ToList();
                var common = new List<double[][]>(); var spare = new List<double[][]>();
                for (int j = 0; j < pts.Count; j++)
                {
                    // Odd-indexed points take nk2 when it exists, which alternates two bar groups.
                    // Bars with fewer than two Dims are skipped, because the hook needs Dims[1]
                    // and the rise needs Dims[0].
                    var kind = (nk2 != null && j % 2 == 1) ? nk2 : nk;
                    if (kind == null || kind.Dims == null || kind.Dims.Length < 2) continue;
                    double px = pts[j][0], py = pts[j][1];
                    double rl = Math.Sqrt(px * px + py * py);
                    // The radial unit is measured from the column axis at the origin. A point
                    // closer than 1 to it falls back to +x, which avoids dividing by a near-zero
                    // length.
                    double ux = rl < 1 ? 1 : px / rl, uy = rl < 1 ? 0 : py / rl;
                    double[] dd = hook(px, py, ux, uy, kind.Dims[1]);
                    // Three points form an L: the hook tip, the corner at zHook, and the vertical
                    // leg rising Dims[0].
                    var b = new[]
                    {
                        P(px + dd[0] * kind.Dims[1], py + dd[1] * kind.Dims[1], zHook),
                        P(px, py, zHook),
                        P(px, py, zHook + kind.Dims[0]),
                    };
                    (kind == nk2 ? spare : common).Add(b);
                }
                add(nk, "MAIN", "thép chờ cổ móng", common);
                add(nk2, "MAIN", "thép chờ cổ móng (nhóm cao)", spare);

                // cột thứ hai
                if (r.Nb2 != null)
                {
                    Bar nkA = bar("nk3"), nkB = bar("nk4");
                    // The second column centre comes from ex2 and ey2 (0 when absent) plus the
                    // footing shift. Hook directions here point away from that centre, not from
                    // the origin.
                    double bx = PadShape.Pv(p, "ex2", 0) + ox, by = PadShape.Pv(p, "ey2", 0) + oy;
                    var pts2 = r.Nb2.Pts.Select(q => new[] { q[0] + ox, q[1] + oy }).ToList();
                    var c2 = new List<double[][]>(); var s2 = new List<double[][]>();
                    for (int j = 0; j < pts2.Count; j++)
                    {
                        var kind = (nkB != null && j % 2 == 1) ? nkB : nkA;
                        if (kind == null || kind.Dims == null || kind.Dims.Length < 2) continue;
                        double px = pts2[j][0], py = pts2[j][1];
                        double rx = px - bx, ry = py - by;
                        double rl = Math.Sqrt(rx * rx + ry * ry);
                        double ux = rl < 1 ? 1 : rx / rl, uy = rl < 1 ? 0 : ry / rl;
                        double[] dd = hook(px, py, ux, uy, kind.Dims[1]);
                        var b = new[]
                        {
                            P(px + dd[0] * kind.Dims[1], py + dd[1] * kind.Dims[1], zHook),
                            P(px, py, zHook), P(px, py, zHook + kind.Dims[0]),
                        };
                        (kind == nkB ? s2 : c2).Add(b);
                    }
                    add(nkA, "MAIN", "thép chờ cột 2", c2);
                    add(nkB, "MAIN", "thép chờ cột 2 (nhóm cao)", s2);
                }

                // Neck stirrup levels are two below iTop, then iTop+50 upward every dst while
                // under coco-30, until st.N levels exist. With N=5, iTop=1000, coco=1300 and
                // dst=100 the levels are 900, 800, 1050, 1150 and 1250.
                Bar st = bar("st");
                if (st != null && st.Dims != null && st.Dims.Length >= 2)
                {
                    var yy = new List<double>();
                    double dst = p["sd"];
                    yy.Add(iTop - 100); yy.Add(iTop - 100 - dst);
                    double zz = iTop + 50;
                    while (yy.Count < st.N && zz <= coco - 30) { yy.Add(zz); zz += dst; }
                    add(st, "LIGATURE", "đai cổ móng",
                        yy.Take(st.N).Select(z => KcIfc.HoopH(0, 0, z, st.Dims[0], st.Dims[1], st.D, p["dc"])));

                    // đai định vị cho thép chờ cột 2, quay theo góc cột 2
                    Bar st2 = bar("st2");
                    if (r.Nb2 != null && st2 != null && st2.Dims != null && st2.Dims.Length >= 2)
                    {
                        // Second-column stirrups are built around the origin at the same levels.
                        // They are then rotated by rot2 degrees and moved to the second column
                        // centre.
                        double ang = PadShape.Pv(p, "rot2", 0) * Math.PI / 180, cs = Math.Cos(ang), sn = Math.Sin(ang);
                        double bx = PadShape.Pv(p, "ex2", 0) + ox, by = PadShape.Pv(p, "ey2", 0) + oy;
                        add(st2, "LIGATURE", "đai định vị thép chờ cột 2",
                            yy.Take(st2.N).Select(z => KcIfc.HoopH(0, 0, z, st2.Dims[0], st2.Dims[1], st2.D, p["dc"])
                                .Select(v => P(bx + v[0] * cs - v[1] * sn, by + v[0] * sn + v[1] * cs, v[2])).ToArray()));
                    }
                }
            }
        }

        /// <summary>Lưới thép theo tiết diện thực: thanh ngắn hơn chiều dài đủ được cắt theo dây cung của đường bao trong.</summary>
        static void CutMesh(KcElem e, Dictionary<string, double> p, Res r, List<double[]> inner,
            string key, bool tx, double s, double d, double z, int up, double ox, double oy, string where)
        {
            Bar a = r.Bars.FirstOrDefault(x => x.Key == key);     // dài đủ
            Bar v = r.Bars.FirstOrDefault(x => x.Key == key + "v"); // vùng vát
            if (a == null && v == null) return;
            // full is the clear length between covers along the bar direction. It is used to tell
            // full-length bars from chamfer-zone bars.
            double full = (tx ? p["A"] : p["B"]) - 2 * Ctx.G("a");
            KcBars bk = a != null ? new KcBars { Bar = a, Where = where } : null;
            // Each bar position comes from PadShape.Pos. Positions whose line misses the inner
            // outline return no chord and are skipped.
            foreach (double sub in PadShape.Pos(p, tx, s))
            {
                double g = sub;
                var ch = PadShape.Chord(inner, g, tx);
                if (ch == null) continue;
                double len = ch[1] - ch[0];
                Bar use; double cut;
                // A chord within 1 of full uses bar a with its Dims[1] length (or full). A chord
                // longer than 4d uses bar v, cut to the rounded chord length. Shorter chords are
                // dropped: with d=12, a 40 chord is below 48 and is dropped.
                if (len >= full - 1) { use = a; cut = a != null && a.Dims != null && a.Dims.Length > 1 ? a.Dims[1] : full; }
                else if (len > 4 * d) { use = v; cut = Math.Round(len); }
                else continue;                                  // quá ngắn, bỏ
                // Both bar kinds need three Dims for the start leg, span and end leg. If a is
                // absent, a full-length chord sees use as null and stops here, so bk is never
                // touched while null.
                if (use == null || use.Dims == null || use.Dims.Length < 3) continue;
                double Lx = use.Dims[0], Leg = use.Dims[2];
                double o1 = ch[0], o2 = o1 + cut;
                // thanh có 2 chân gấp theo chiều up: Lx ở đầu, Leg ở cuối
                var raw = new[] { P(o1, g, z + up * Lx), P(o1, g, z), P(o2, g, z), P(o2, g, z + up * Leg) };
                if (!tx) raw = Swap(raw);
                var end = raw.Select(q => P(q[0] + ox, q[1] + oy, q[2])).ToArray();
                // Full-length bars share one group. Each chamfer bar gets its own group, labelled
                // with its cut length, with Geo set to cut plus both legs.
                if (use == a) bk.Lines.Add(end);
                else { var vk = new KcBars { Bar = v, Where = where + " (vùng vát, dài " + Calc.I(cut) + ")", Geo = cut + Lx + Leg }; vk.Lines.Add(end); e.Bars.Add(vk); }
            }
            if (bk != null && bk.Lines.Count > 0) e.Bars.Add(bk);
        }

        /// <summary>Vòng thép chạy theo chu vi, nâng dần 2d sau một vòng rồi chạy chồng thêm cho đủ chiều dài.</summary>
        public static double[][] Ring(List<double[]> pg, double z, double d, double len)
        {
            // per is the closed perimeter, including the edge from the last point back to the
            // first.
            int cnt = pg.Count;
            double per = 0;
            for (int i = 0; i < cnt; i++) per += Dist2(pg[i], pg[(i + 1) % cnt]);
            double rem = Math.Max(0, len - per);   // phần chạy chồng thêm
            double da = 2 * d, s = 0;
            var l = new List<double[]> { P(pg[0][0], pg[0][1], z) };
            // The first lap climbs linearly and reaches z+2d back at the start. On a 1000 square,
            // the corners sit at z+0.5d, z+d, z+1.5d and z+2d.
            for (int i = 1; i <= cnt; i++)
            {
                s += Dist2(pg[i - 1], pg[i % cnt]);
                l.Add(P(pg[i % cnt][0], pg[i % cnt][1], z + da * s / per));
            }
            // The overlap runs flat at z+2d from pg[0], for at most four laps of edges. k trims
            // the last edge. For len=4500 on that square, rem is 500 and the run ends at the
            // middle of the first edge.
            for (int i = 0; rem > 1e-6 && i < cnt * 4; i++)
            {
                double[] p0 = pg[i % cnt], p1 = pg[(i + 1) % cnt];
                double dd = Dist2(p0, p1), k = Math.Min(1, rem / dd);
                l.Add(P(p0[0] + (p1[0] - p0[0]) * k, p0[1] + (p1[1] - p0[1]) * k, z + da));
                rem -= dd * k;
            }
            return l.ToArray();
        }
        /// <summary>
        /// Planar distance; the z values are ignored.
        /// </summary>
        static double Dist2(double[] a, double[] b)
        { return Math.Sqrt((b[0] - a[0]) * (b[0] - a[0]) + (b[1] - a[1]) * (b[1] - a[1])); }

        /// <summary>Hoán đổi x↔y của một đường gãy.</summary>
        static double[][] Swap(double[][] l)
        { return l.Select(q => P(q[1], q[0], q[2])).ToArray(); }

        /// <summary>
        /// Even-odd ray casting. The first test excludes horizontal edges, so the division never
        /// has a zero denominator.
        /// </summary>
        static bool InPoly(List<double[]> pg, double x, double y)
        {
            bool inside = false;
            for (int i = 0, j = pg.Count - 1; i < pg.Count; j = i++)
                if ((pg[i][1] > y) != (pg[j][1] > y) &&
                    x < (pg[j][0] - pg[i][0]) * (y - pg[i][1]) / (pg[j][1] - pg[i][1]) + pg[i][0]) inside = !inside;
            return inside;
        }

        /// <summary>Khoảng cách từ điểm đến biên của đa giác.</summary>
        static double DistPoly(List<double[]> pg, double x, double y)
        {
            double best = double.MaxValue;
            // Each point is projected onto every edge, with the projection clamped to the segment.
            // An edge of zero length falls back to its first endpoint.
            for (int i = 0, j = pg.Count - 1; i < pg.Count; j = i++)
            {
                double ax = pg[j][0], ay = pg[j][1], dx = pg[i][0] - ax, dy = pg[i][1] - ay;
                double L2 = dx * dx + dy * dy;
                double u = L2 < 1e-9 ? 0 : Math.Max(0, Math.Min(1, ((x - ax) * dx + (y - ay) * dy) / L2));
                double px = x - (ax + u * dx), py = y - (ay + u * dy);
                best = Math.Min(best, Math.Sqrt(px * px + py * py));
            }
            return best;
        }

        /// <summary>Cọc: tiết diện tròn (shape &gt; 0) hoặc vuông cạnh Dc, dài Lc, đầu cọc cao hơn đáy đài một đoạn ngam.</summary>
        public static List<KcElem> Piles(KcElem cap, Dictionary<string, double> p, Res r, Func<KcElem> mk)
        {
            var list = new List<KcElem>();
            // No pile positions yields an empty list, so the caller can always iterate the result.
            if (r.Piles == null) return list;
            // Lc is scaled by 1000 but the diameter Dc is not. The pile head sits ngam above the
            // cap bottom, and the pile runs Lc downward from it.
            double D = p["Dc"], Lc = p["Lc"] * 1000;
            double top = p["cotDay"] * 1000 + p["ngam"];
            double ex = p["ex"], ey = p["ey"];
            foreach (double[] pt in r.Piles)
            {
                // mk is called once per pile, so each pile gets its own element.
                KcElem pile = mk();
                double cx = pt[0] - ex, cy = pt[1] - ey;
                // Round piles are a 16-sided polygon of radius D/2, in 22.5-degree steps.
                if (p["shape"] > 0)
                    pile.Body.Add(new KcSolid
                    {
                        Poly = Enumerable.Range(0, 16).Select(i => new[] { cx + D / 2 * Math.Cos(i * Math.PI / 8), cy + D / 2 * Math.Sin(i * Math.PI / 8) }).ToList(),
                        Z0 = top - Lc, Depth = Lc,
                    });
                else
                    pile.Body.Add(KcSolid.Box(cx - D / 2, cy - D / 2, cx + D / 2, cy + D / 2, top - Lc, top));
                list.Add(pile);
            }
            return list;
        }

        // ---------------------------------------------------------------- giằng móng
        public static void Tie(KcElem e, Dictionary<string, double> p, Res r)
        {
            double L = p["L"], b = p["b"], h = p["h"];
            double z0 = p["cotDinh"] * 1000;                      // mặt trên giằng
            // Tie beams use the cover "c" where pads use "a". dd is subtracted on both sides to
            // find the bar zone.
            double a = Ctx.G("c"), dd = p["dd"];
            e.Body.Add(KcSolid.Box(-L / 2, -b / 2, L / 2, b / 2, z0 - h, z0));   // bê tông giằng

            Func<string, Bar> bar = k => r.Bars.FirstOrDefault(x => x.Key == k);
            Bar g1 = bar("g1"), g2 = bar("g2"), gg = bar("gg"), st = bar("st");
            double w = b - 2 * a - 2 * dd;                        // lõi đai giằng

            // Bars are spread across the core width minus one diameter. Each starts at minus half
            // the sum of its Dims, which centres it along the beam.
            Action<Bar, double, string> line = (bar2, z, where) =>
            {
                if (bar2 == null) return;
                var bk = new KcBars { Bar = bar2, Where = where };
                foreach (double y in Calc.Spread(Math.Max(0, w - bar2.D), bar2.N))
                    bk.Lines.Add(KcIfc.Straight(bar2, -bar2.Dims.Sum() / 2.0, y, z));
                e.Bars.Add(bk);
            };
            line(g1, z0 - a - dd - p["d1"] / 2, "thép dọc trên");   // sát mặt trên giằng
            line(g2, z0 - h + a + dd + p["d2"] / 2, "thép dọc dưới");

            if (gg != null)
            {
                var bk = new KcBars { Bar = gg, Where = "thép giá" };
                // Side bars alternate between the two faces at mid-height. An odd count leaves one
                // more on the negative side.
                double yy = b / 2 - a - dd - gg.D / 2.0;
                for (int i = 0; i < gg.N; i++)
                    bk.Lines.Add(KcIfc.Straight(gg, -gg.Dims.Sum() / 2.0, i % 2 == 0 ? -yy : yy, z0 - h / 2, 1));
                e.Bars.Add(bk);
            }

            if (st != null)
            {
                // kd is the dense stirrup zone at each end; when not given it is L/4. With L=6000
                // and s1=100, n1=floor(1450/100)+1=15 per end. With s2=200,
                // n2=floor(3000/200)-1=14 middle stirrups, spaced 3000/15=200.
                double kd = p["kd"] > 0 ? Math.Min(p["kd"], L / 2) : L / 4;   // đai dày ở hai đầu giằng
                int n1 = (int)Math.Floor((kd - 50) / p["s1"]) + 1;
                int n2 = Math.Max(0, (int)Math.Floor((L - 2 * kd) / p["s2"]) - 1);
                var xs = new List<double>();
                // End stirrups are listed before middle ones, so Take(st.N) trims the middle
                // stirrups first.
                for (int j = 0; j < n1; j++) { xs.Add(-L / 2 + 50 + j * p["s1"]); xs.Add(L / 2 - 50 - j * p["s1"]); }
                for (int j = 1; j <= n2; j++) xs.Add(-L / 2 + kd + j * (L - 2 * kd) / (n2 + 1));
                var bk = new KcBars { Bar = st, Role = "SHEAR", Where = "đai giằng" };
                foreach (double x in xs.Take(st.N))
                    bk.Lines.Add(KcIfc.Hoop(x, 0, z0 - h / 2, st.Dims[0], st.Dims[1], st.D, p["d1"]));
                e.Bars.Add(bk);
            }
        }

        // ------------------------------------------------------------- móng băng
        public static void Strip(KcElem e, Dictionary<string, double> p, Res r)
        {
            double L = p["L"], B = p["B"];
            // c is the slab thickness and d the rib width; es shifts the slab sideways and
            // defaults to 0.
            double c = p["h1"], d = p["bs"], es = p.ContainsKey("es") ? p["es"] : 0;
            double z0 = p["cotDay"] * 1000;
            bool rib = d > 0;
            // h is the height at the top of the haunch. ir is the rib top: the greater of H and h
            // when a rib exists, otherwise h.
            double h = Math.Max(c, p["h2"]);
            double ir = rib ? Math.Max(p["H"], h) : h;                 // đỉnh sườn
            double a = Ctx.G("a"), id = Ctx.G("c");

            double rbL = PadShape.Pv(p, "rbL", 0), rbR = PadShape.Pv(p, "rbR", 0);
            double yl0 = -B / 2 - es, yr0 = B / 2 - es;     // biên bản móng (lệch theo es)
            double ys0 = rib ? -d / 2 : yl0, ys1 = rib ? d / 2 : yr0;
            // A rib is shortened at each end by rbL and rbR, which default to 0.
            double bxl = rib ? -L / 2 + rbL : -L / 2, bxr = rib ? L / 2 - rbR : L / 2;

            e.Body.Add(KcSolid.Box(-L / 2, yl0, L / 2, yr0, z0, z0 + c));     // bản
            // Sloped haunches are triangular prisms along x. Each runs from the slab edge up to
            // the rib face, or to the slab mid-line when there is no rib.
            if (h > c + 1)
            {
                double yw = rib ? 0 : (yl0 + yr0) / 2;                       // móng thường: mái dốc về giữa
                foreach (var seg in new[] { new[] { yl0, rib ? ys0 : yw }, new[] { rib ? ys1 : yw, yr0 } })
                {
                    bool left = seg[0] == yl0;
                    // y0 is always the outer slab edge and y1 the inner end, so the slope rises
                    // toward the rib or the middle.
                    double y0 = left ? seg[0] : seg[1], y1 = left ? seg[1] : seg[0];
                    // A haunch narrower than 1 is skipped.
                    if (Math.Abs(y1 - y0) < 1) continue;
                    var pg = new List<double[]> { new[] { y0, z0 + c }, new[] { y1, z0 + c }, new[] { y1, z0 + h } };
                    var rp = pg;
                    var faces = new List<List<double[]>>();
                    // The two triangular end caps and three side quads together enclose the prism
                    // that KcIfcOv.Convex receives.
                    faces.Add(rp.Select(q => P(-L / 2, q[0], q[1])).ToList());
                    faces.Add(rp.Select(q => P(L / 2, q[0], q[1])).ToList());
                    for (int i = 0; i < 3; i++)
                    {
                        var p0 = rp[i]; var p1 = rp[(i + 1) % 3];
                        faces.Add(new List<double[]> { P(-L / 2, p0[0], p0[1]), P(L / 2, p0[0], p0[1]), P(L / 2, p1[0], p1[1]), P(-L / 2, p1[0], p1[1]) });
                    }
                    e.Body.Add(KcIfcOv.Convex(faces));
                }
                // When the rib is shortened, a rib-width box up to h fills the gap between the
                // haunches over the full length.
                if (rib && bxr - bxl < L - 1) e.Body.Add(KcSolid.Box(-L / 2, ys0, L / 2, ys1, z0 + c, z0 + h));
            }
            if (rib && ir > c + 1)
                e.Body.Add(KcSolid.Box(bxl, -d / 2, bxr, d / 2, z0 + c, z0 + ir));

            Func<string, Bar> bar = k => r.Bars.FirstOrDefault(x => x.Key == k);
            Action<Bar, string, IEnumerable<double[][]>> add = delegate (Bar b, string where, IEnumerable<double[][]> lines)
            {
                if (b == null) return;
                var bk = new KcBars { Bar = b, Where = where };
                bk.Lines.AddRange(lines);
                if (bk.Lines.Count > 0) e.Bars.Add(bk);
            };
            Bar b1 = bar("b1"), b2 = bar("b2"), r3 = bar("r3"), r4 = bar("r4"), rg = bar("rg"), st = bar("st"), st2 = bar("st2");
            double da1 = p["d1"], da2 = p["d2"];
            // Transverse bars are spread across L-2a. Each bar is a leg of Dims[0] up, a run of
            // Dims[1] from the left cover, and a leg of Dims[2] up.
            if (b1 != null && b1.Dims != null && b1.Dims.Length >= 3)
                add(b1, "thép ngang bản móng", Calc.Spread(L - 2 * a, (int)b1.N).Select(x =>
                    new[] { P(x, yl0 + a, z0 + a + da1 / 2 + b1.Dims[0]), P(x, yl0 + a, z0 + a + da1 / 2), P(x, yl0 + a + b1.Dims[1], z0 + a + da1 / 2), P(x, yl0 + a + b1.Dims[1], z0 + a + da1 / 2 + b1.Dims[2]) }));
            if (b2 != null && b2.Dims != null)
            {
                // Longitudinal bars lie one layer above the transverse bars and are centred on x
                // over length Dims[0].
                double z = z0 + a + da1 + da2 / 2; double lx = b2.Dims[0];
                var yy = new List<double>();
                if (rib)
                {
                    // With a rib, N2L bars fill the left slab up to 50 short of the rib face, and
                    // N2R bars fill the right slab from 50 past it.
                    int nL = r.N2L, nR = r.N2R;
                    if (nL > 0) yy.AddRange(Calc.Range(yl0 + a + da2, ys0 - 50, nL));
                    if (nR > 0) yy.AddRange(Calc.Range(ys1 + 50, yr0 - a - da2, nR));
                }
                else yy.AddRange(Calc.Spread(B - 2 * a, b2.N).Select(v => v + (yl0 + yr0) / 2));   // móng thường: trải cả bản
                add(b2, "thép dọc phân bố bản", yy.Take(b2.N).Select(y => new[] { P(-lx / 2, y, z), P(lx / 2, y, z) }));
            }

            if (!rib) return;                                  // móng thường: không có sườn
            double xc = (bxl + bxr) / 2;               // tâm sườn
            double dd = p["dd"];
            // bs is the inner stirrup width of the rib; the rib bars are spread across it.
            double bs = d - 2 * id - 2 * dd;
            if (r3 != null && r3.Dims != null && r3.Dims.Length >= 3)
            {
                // Bottom rib bars rest on the slab's longitudinal layer with their legs up. Top
                // rib bars sit under the top cover with their legs down.
                double z = z0 + a + da1 + da2 + r3.D / 2.0;
                add(r3, "thép dưới sườn móng", Calc.Spread(bs - r3.D, (int)r3.N).Select(y =>
                    new[] { P(xc - r3.Dims[1] / 2.0, y, z + r3.Dims[0]), P(xc - r3.Dims[1] / 2.0, y, z), P(xc + r3.Dims[1] / 2.0, y, z), P(xc + r3.Dims[1] / 2.0, y, z + r3.Dims[2]) }));
            }
            if (r4 != null && r4.Dims != null && r4.Dims.Length >= 3)
            {
                double z = z0 + ir - id - dd - r4.D / 2.0;
                add(r4, "thép trên sườn móng", Calc.Spread(bs - r4.D, (int)r4.N).Select(y =>
                    new[] { P(xc - r4.Dims[1] / 2.0, y, z - r4.Dims[0]), P(xc - r4.Dims[1] / 2.0, y, z), P(xc + r4.Dims[1] / 2.0, y, z), P(xc + r4.Dims[1] / 2.0, y, z - r4.Dims[2]) }));
            }
            if (rg != null && rg.Dims != null)
            {
                double yy = d / 2 - id - dd - rg.D / 2.0;
                // Side bars come in pairs on both faces, over ceil(N/2) levels. With N=5 there are
                // three levels: bars 0 and 1 on the first, 2 and 3 on the second, and bar 4 alone
                // on the negative face. Min guards the index.
                var pl = Calc.Range(z0 + a + da1 + 150, z0 + ir - id - 150, Math.Max(1, ((int)rg.N + 1) / 2));
                var lines = new List<double[][]>();
                for (int i = 0; i < (int)rg.N; i++)
                {
                    double z = pl[Math.Min(pl.Length - 1, i / 2)];
                    lines.Add(new[] { P(xc - rg.Dims[0] / 2.0, i % 2 == 0 ? -yy : yy, z), P(xc + rg.Dims[0] / 2.0, i % 2 == 0 ? -yy : yy, z) });
                }
                add(rg, "thép giá sườn móng", lines);
            }
            // Both stirrup sets are spread along the rib length less 100 and centred on the rib.
            // Each hoop centre sits half its height above the slab's bottom layers.
            foreach (Bar rb in new[] { st, st2 })
            {
                if (rb == null || rb.Dims == null || rb.Dims.Length < 2) continue;
                double z = z0 + a + da1 + rb.Dims[1] / 2.0;
                add(rb, rb == st ? "thép đai sườn móng" : "thép đai trong sườn", Calc.Spread(bxr - bxl - 100, (int)rb.N).Select(x =>
                    KcIfc.Hoop(xc + x, 0, z, rb.Dims[0], rb.Dims[1], rb.D, r4 != null ? r4.D : 0)));
            }
        }
    }
}
