using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TorvoLia
{
    // Mô hình kết cấu 3D (bê tông + thép) từ các khối DALMERIX_ trên mặt bằng: mỗi khối dựng
    // bằng KcIfcBeam / KcIfcCol / KcIfcFound / KcIfcSlab / KcIfcWall / KcIfcOv / StairShop,
    // rồi gỡ chạm (KcIfcJoin, KcIfcRebar). Cùng mô hình cho XEM3D và tệp IFC (IfcStep).
    public static class KcIfc
    {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>
        /// R2 is cos 45° = sin 45°. It lays a 135° hook tail diagonally, at equal parts along the
        /// two axes.
        /// </summary>
        const double R2 = 0.70710678118654757;

        public static double[] P(double x, double y, double z) { return new[] { x, y, z }; }

        // ================================================================ thép: trục thanh
        /// <summary>Đoạn móc đai / móc neo: max(75, 10d).</summary>
        static double HookL(double d) { return Math.Max(75, 10 * d); }
        static double[] Add(double[] a, double[] b, double k) { return new[] { a[0] + k * b[0], a[1] + k * b[1], a[2] + k * b[2] }; }
        static double Dot(double[] a, double[] b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }
        static double[] Unit(double[] a)
        {
            double l = Math.Sqrt(Dot(a, a));
            // A near-zero vector gives the zero vector, not NaN. Hooked relies on this to detect
            // that n is parallel to the bar.
            return l < 1e-9 ? new[] { 0.0, 0, 0 } : new[] { a[0] / l, a[1] / l, a[2] / l };
        }

        /// <summary>
        /// Thanh thẳng dọc trục x bắt đầu từ x0 (đầu đoạn thẳng Dims), tại (y, z); chân móc theo
        /// hình dạng thanh đi theo hướng up (+1 lên, -1 xuống). Thanh "L" có một chân: bên trái
        /// khi legLeft, không thì bên phải.
        /// </summary>
        public static double[][] Straight(Bar b, double x0, double y, double z, int up = 1, bool legLeft = false)
        {
            int[] d = b.Dims ?? new int[0];
            // Length defaults to the first Dims entry, or to Len when Dims is empty. Leg lengths
            // stay 0 unless the shape sets them.
            double len = d.Length > 0 ? d[0] : b.Len, hl = 0, hr = 0;
            int sr = up;
            var l = new List<double[]>();
            switch (b.Type)
            {
                case "U": case "Un": case "Z":
                    // Z turns its right leg the opposite way to its left leg. With fewer than
                    // three Dims, U/Un/Z are drawn straight over the sum of Dims.
                    if (d.Length >= 3) { hl = d[0]; len = d[1]; hr = d[2]; if (b.Type == "Z") sr = -up; }
                    else len = d.Sum();
                    break;
                case "L":
                    // With fewer than two Dims an "L" has no leg and runs d[0] long.
                    if (d.Length >= 2) { if (legLeft) hl = d[1]; else hr = d[1]; }
                    break;
                case "V":
                    // chân xiên ở đầu trái, góc Dims[2] độ so với thân thanh
                    if (d.Length >= 3)
                    {
                        double a = d[2] * Math.PI / 180;
                        // This point is added before the start point, so the polyline begins at
                        // the free end of the inclined leg.
                        l.Add(P(x0 + d[1] * Math.Cos(a), y, z + up * d[1] * Math.Sin(a)));
                    }
                    break;
                case "I":
                    break;
                default:
                    // Unknown shapes are drawn straight over the sum of Dims, or over Len when
                    // there are no Dims.
                    len = d.Length > 0 ? d.Sum() : b.Len;
                    break;
            }
            // Point order is left leg end, start, end, right leg end. A leg of 0 adds no point.
            if (hl > 0) l.Add(P(x0, y, z + up * hl));
            l.Add(P(x0, y, z));
            l.Add(P(x0 + len, y, z));
            if (hr > 0) l.Add(P(x0 + len, y, z + sr * hr));
            return l.ToArray();
        }

        /// <summary>
        /// Đai móc một nhánh từ a đến b; hai đầu móc 135° vòng qua thanh chủ Ø dMain, quay về
        /// phía n, đuôi móc dài hook.
        /// </summary>
        public static double[][] Hooked(double[] a, double[] b, double[] n, double hook, double d, double dMain)
        {
            double[] u = Unit(new[] { b[0] - a[0], b[1] - a[1], b[2] - a[2] });
            double[] v = Unit(Add(n, u, -Dot(n, u)));
            // When n is parallel to the bar or zero, v comes out zero. It is then replaced by a
            // horizontal perpendicular. If the bar is nearly vertical, the x axis is used instead.
            if (Dot(v, v) < 0.5) v = Unit(Math.Abs(u[2]) < 0.9 ? new[] { -u[1], u[0], 0.0 } : new[] { 1.0, 0, 0 });
            double w = d + dMain;          // bề rộng vòng uốn quanh thanh chủ
            // a1 and b1 sit one bend width (d + dMain) to the n side of the bar ends. Each tail
            // then runs diagonally back over the bar from there. With hook = 75, each tail offsets
            // 53.03 along u and 53.03 along v.
            double[] a1 = Add(a, v, w), b1 = Add(b, v, w);
            return new[] {
                Add(Add(a1, u, hook * R2), v, hook * R2), a1, a, b, b1, Add(Add(b1, u, -hook * R2), v, hook * R2) };
        }

        /// <summary>Đai móc (chữ S) một nhánh, đuôi móc tiêu chuẩn max(75, 10d).</summary>
        public static double[][] Tie(double[] a, double[] b, double[] n, double d, double dMain)
        {
            return Hooked(a, b, n, HookL(d), d, dMain);
        }

        /// <summary>Đai kín chữ nhật trong mặt phẳng YZ tại x: rộng w (theo y), cao h (theo z), kích thước ngoài.</summary>
        public static double[][] Hoop(double x, double y, double zc, double w, double h, double d, double dMain)
        {
            return Ring(P(x, y, zc), P(0, 1, 0), P(0, 0, 1), P(1, 0, 0), w, h, d, dMain);
        }

        /// <summary>Đai kín chữ nhật nằm ngang tại cao độ z: rộng w (theo x), sâu h (theo y).</summary>
        public static double[][] HoopH(double x, double y, double z, double w, double h, double d, double dMain)
        {
            return Ring(P(x, y, z), P(1, 0, 0), P(0, 1, 0), P(0, 0, 1), w, h, d, dMain);
        }

        // Đai kín: trục thanh cách mép ngoài d/2; hai móc 135° ở góc (-u, +v), đuôi chéo vào lõi
        // vượt qua thanh chủ góc; móc thứ hai lệch một d theo pháp tuyến để không trùng móc đầu.
        static double[][] Ring(double[] c, double[] u, double[] v, double[] nrm, double w, double h, double d, double dMain)
        {
            // hw and hh are half-sizes of the bar centreline, d/2 inside the outer size. They
            // clamp at 0 when the size is under d. Example: w = 300, d = 10 gives hw = 145.
            double hw = Math.Max(0, w - d) / 2, hh = Math.Max(0, h - d) / 2;
            Func<double, double, double[]> at = (s, t) => Add(Add(c, u, s), v, t);
            double[] tl = at(-hw, hh), tr = at(hw, hh), br = at(hw, -hh), bl = at(-hw, -hh);
            // The tail covers the hook length plus half the corner bar, laid diagonally. Example:
            // d = 10, dMain = 20 gives HookL = 100 and tail = 110 × 0.7071 = 77.78 per axis.
            double tail = (HookL(d) + dMain / 2) * R2;
            double[] t0 = Add(Add(tl, u, tail), v, -tail);
            // The closing corner and its tail are shifted one d along the normal, so the second
            // hook lies beside the first one instead of on it.
            double[] tl2 = Add(tl, nrm, d), t1 = Add(t0, nrm, d);
            // Path: first tail, around tl, tr, br, bl, back to the shifted corner, then the second
            // tail.
            return new[] { t0, tl, tr, br, bl, tl2, t1 };
        }

        // ================================================================ mô hình
        public static KcModel Build(Project prj, List<KcInst> insts)
        {
            var md = new KcModel { Sts = new List<KcSt>(), Els = new List<KcElem>(), Notes = new List<string>(), Unplaced = new List<string>() };
            List<Storey> sl = Storeys.Get(prj);
            for (int i = 0; i < sl.Count; i++)
                md.Sts.Add(new KcSt { Name = sl[i].Name, Elev = sl[i].Elev * 1000, Height = Storeys.Height(sl, i) * 1000, Ox = sl[i].HasRegion ? sl[i].Ox : 0, Oy = sl[i].HasRegion ? sl[i].Oy : 0 });
            // At least one storey always exists, so ground, byLevel and every sts[e.St] index are
            // valid.
            if (md.Sts.Count == 0) md.Sts.Add(new KcSt { Name = "Tầng 1", Elev = 0, Height = 0 });
            bool regions = sl.Any(t => t.HasRegion);
            var sts = md.Sts;
            // tầng ±0.000 (cao độ gần 0 nhất) cho cấu kiện không có cao độ riêng và không nằm trong vùng tầng
            int ground = Enumerable.Range(0, sts.Count).OrderBy(i => Math.Abs(sts[i].Elev)).First();
            // tầng chứa cao độ z (mm): tầng cao nhất có cao độ sàn ≤ z
            Func<double, int> byLevel = z =>
            {
                int k = -1;
                // The 1 mm tolerance puts a level at (or just under) a floor onto that floor.
                // Example: floors 0, 3300, 6600 and z = 3299.5 give index 1. A z below every floor
                // gives 0.
                for (int i = 0; i < sts.Count; i++) if (sts[i].Elev <= z + 1) k = i;
                return k < 0 ? 0 : k;
            };
            // Gốc trục 1-A trên bản vẽ khi không khai vùng tầng.
            double ax0 = prj.HasOrigin ? prj.OriginX : 0, ay0 = prj.HasOrigin ? prj.OriginY : 0;
            var cache = new Dictionary<string, Tuple<Dictionary<string, double>, Res>>();
            // Every item reached here or in the shop loop is recorded; whatever is left over is
            // reported as unplaced.
            var done = new HashSet<Mong>();
            var skipped = new SortedSet<string>();
            // ô sàn đã gộp vào mặt bằng thép sàn (MBTS): bê tông và thép nằm ở cấu kiện mặt bằng bên dưới
            var cover = SlabShop.Covered(prj);

            foreach (KcInst inst in insts)
            {
                Mong it = inst.It;
                // Shop items (MBTS slab/wall) are built in the second loop from their own data.
                if (it == null || Shop(it)) continue;
                done.Add(it);
                // The slab is still marked done, so it is not listed as unplaced. Positions within
                // 1 drawing unit count as the same spot.
                if (it.Type == "san" && cover.Any(c => Math.Abs(c.Item1 - inst.X) < 1 && Math.Abs(c.Item2 - inst.Y) < 1)) continue;
                int ps = -1;
                // A block outside every storey region is counted in Outside and placed on the
                // ground storey with zero offset.
                if (regions) { ps = sl.FindIndex(t => t.Contains(inst.X, inst.Y)); if (ps < 0) md.Outside++; }
                double ox = ps >= 0 ? sts[ps].Ox : 0, oy = ps >= 0 ? sts[ps].Oy : 0;
                int rel = ps >= 0 ? ps : ground;
                try
                {
                    // Instances with the same Id, spans, L and W share one Calc result. "R" keeps
                    // distinct doubles from giving equal keys.
                    string ck = it.Id + "|" + inst.Spans + "|" + inst.L.ToString("R", IC) + "|" + inst.W.ToString("R", IC);
                    Tuple<Dictionary<string, double>, Res> pr;
                    if (!cache.TryGetValue(ck, out pr))
                    {
                        // This is a copy, so Calc.Run never alters inst.P or it.P.
                        var p0 = new Dictionary<string, double>(inst.P ?? it.P);
                        cache[ck] = pr = Tuple.Create(p0, Calc.Run(it.Type, p0));
                    }
                    var p = pr.Item1; var r = pr.Item2;
                    var made = new List<KcElem>();
                    int n = 0;
                    Func<KcElem> mk = () =>
                    {
                        // The first element of an instance gets Key "inst:Id" and later ones ":1",
                        // ":2"…, so keys within one instance never repeat.
                        var e = new KcElem { Name = it.Name, Tag = it.Name, Key = inst.Key + ":" + it.Id + (n > 0 ? ":" + n : ""), X = inst.X - ox, Y = inst.Y - oy, Rot = inst.Rot, St = rel };
                        n++; made.Add(e); return e;
                    };
                    bool beamMode = Defs.IsBeam(it.Type) || Defs.IsBody(it.Type);
                    using (Ctx.Mode(beamMode))
                    {
                        // Concrete grade is read inside the mode scope, like every GS call below
                        // it.
                        string conc = Ctx.GS(Defs.IsBeam(it.Type) ? "btDam" : Defs.IsBody(it.Type) ? "btThan" : "btMong");
                        switch (it.Type)
                        {
                            case "dam":
                                {
                                    var e = mk(); e.Ifc = "IfcBeam"; e.Type = "Dầm " + Calc.I(p["b"]) + "x" + Calc.I(p["h"]);
                                    // The beam storey is chosen from its top level (m → mm). Z is
                                    // measured from that storey's floor. A missing cotDinh reads
                                    // as 0.
                                    double top = V(p, "cotDinh") * 1000; e.St = byLevel(top); e.Z = top - sts[e.St].Elev;
                                    KcIfcBeam.Build(e, p, r);
                                    break;
                                }
                            case "cot":
                                {
                                    double b = p["b"], h = p["h"], z0 = V(p, "cotChan") * 1000;
                                    var segs = KcIfcCol.Build(lab => { var e = mk(); e.Ifc = "IfcColumn"; e.Type = "Cột " + Calc.I(b) + "x" + Calc.I(h); e.Name = it.Name + " " + lab; return e; }, p, r, b, h);
                                    // Each column segment is assigned by its own bottom level, so
                                    // a multi-storey column is split across storeys.
                                    foreach (var s in segs) { s.E.St = byLevel(z0 + s.Z0); s.E.Z = z0 + s.Z0 - sts[s.E.St].Elev; }
                                    break;
                                }
                            case "san":
                                {
                                    var e = mk(); e.Ifc = "IfcSlab"; e.Predef = "FLOOR"; e.Type = "Sàn dày " + Calc.I(p["t"]);
                                    KcIfcSlab.Panel(e, p, r);
                                    break;
                                }
                            case "vach":
                                {
                                    var e = mk(); e.Ifc = "IfcWall"; e.Type = "Vách dày " + Calc.I(p["t"]);
                                    double z0 = V(p, "cotChan") * 1000; e.St = byLevel(z0); e.Z = z0 - sts[e.St].Elev;
                                    KcIfcWall.Plain(e, p, r);
                                    break;
                                }
                            case "lanhto":
                                {
                                    var e = mk(); e.Ifc = "IfcBeam"; e.Type = "Lanh tô " + Calc.I(p["b"]) + "x" + Calc.I(p["h"]);
                                    KcIfcOv.LanhTo(e, p, r);
                                    break;
                                }
                            case "ovang":
                                {
                                    var e = mk(); e.Ifc = "IfcSlab"; e.Type = "Ô văng " + Calc.I(p["B"]);
                                    KcIfcOv.Build(e, p, r);
                                    break;
                                }
                            case "thang":
                                {
                                    if (!StairShop.On(p)) { skipped.Add(it.Name + " (thang kiểu cũ)"); break; }
                                    var e = mk(); e.Ifc = "IfcStair"; e.Type = "Thang";
                                    StairShop.Ifc(e, p, r);
                                    break;
                                }
                            case "be":
                                skipped.Add(it.Name + " (bể)");
                                break;
                            case "don":
                            case "coc":
                            case "bang":
                            case "giang":
                                {
                                    var e = mk(); e.Ifc = "IfcFooting";
                                    double lv = (it.Type == "giang" ? V(p, "cotDinh") : V(p, "cotDay")) * 1000;
                                    // A storey region takes priority over the level. Z = -Elev
                                    // puts the element origin at absolute level 0.
                                    e.St = ps >= 0 ? ps : byLevel(lv); e.Z = -sts[e.St].Elev;
                                    if (it.Type == "don") { e.Predef = "PAD_FOOTING"; e.Type = "Móng đơn " + Calc.I(p["A"]) + "x" + Calc.I(p["B"]); KcIfcFound.Pad(e, p, r, false); }
                                    else if (it.Type == "coc")
                                    {
                                        e.Predef = "PILE_CAP"; e.Type = "Đài cọc " + Calc.I(p["A"]) + "x" + Calc.I(p["B"]);
                                        KcIfcFound.Pad(e, p, r, true);
                                        foreach (var pile in KcIfcFound.Piles(e, p, r, mk))
                                        {
                                            pile.Ifc = "IfcPile"; pile.Predef = "NOTDEFINED"; pile.Type = "Cọc " + Calc.I(p["Dc"]);
                                            // Piles take the cap's storey and Z. Their own
                                            // concrete is set here, so the default below leaves it
                                            // alone.
                                            pile.St = e.St; pile.Z = e.Z; pile.Concrete = Ctx.GS("btCoc");
                                        }
                                    }
                                    else if (it.Type == "bang") { e.Predef = "STRIP_FOOTING"; e.Type = "Móng băng " + Calc.I(p["B"]); KcIfcFound.Strip(e, p, r); }
                                    else { e.Predef = "FOOTING_BEAM"; e.Type = "Giằng móng " + Calc.I(p["b"]) + "x" + Calc.I(p["h"]); KcIfcFound.Tie(e, p, r); }
                                    break;
                                }
                            default:
                                skipped.Add(it.Name);
                                break;
                        }
                        foreach (var e in made)
                        {
                            // Only elements whose builder set no concrete get the item's default
                            // grade.
                            if (string.IsNullOrEmpty(e.Concrete)) e.Concrete = conc;
                            e.Steel1 = Ctx.GS("thep1"); e.Steel2 = Ctx.GS("thep2");
                            // Mirroring is applied after building, so builders always work
                            // unmirrored.
                            if (inst.MirX) Mirror(e);
                        }
                    }
                    // KgBuilt must be known before the schedule weight is split below.
                    Weigh(made);
                    // khối lượng thép theo bảng của một cấu kiện, chia cho các phần (cột nhiều tầng)
                    var own = made.Where(e => e.KgSched == 0).ToList();
                    double built = own.Sum(e => e.KgBuilt);
                    // Elements already given KgSched by their builder keep it. The rest share r.Kg
                    // in proportion to built steel, or equally if none was built. Example: r.Kg =
                    // 120 with built 30 and 10 gives 90 and 30.
                    foreach (var e in own) e.KgSched = built > 0 ? r.Kg * e.KgBuilt / built : (own.Count > 0 ? r.Kg / own.Count : 0);
                    // Elements with no concrete and no bars are dropped here, after the split.
                    md.Els.AddRange(made.Where(e => e.Body.Count > 0 || e.Bars.Count > 0));
                }
                catch (Exception ex)
                {
                    // A failing item adds a note and is skipped. Its partially made elements are
                    // never added, because AddRange was not reached.
                    md.Notes.Add(it.Name + ": không dựng được (" + ex.Message + ")");
                    RibbonUi.Log("KcIfc.Build " + it.Name + ": " + ex);
                }
            }

            // sàn / vách theo mặt bằng (MBTS, dữ liệu riêng): mỗi hạng mục một cấu kiện
            foreach (Mong it in prj.Items.Where(Shop))
            {
                done.Add(it);
                try
                {
                    var p = new Dictionary<string, double>(it.P);
                    var e = new KcElem { Name = it.Name, Tag = it.Name, Key = "shop:" + it.Id, St = ground };
                    string err, storey; bool world = false; double gx = 0, gy = 0, ox, oy;
                    using (Ctx.Mode(true))
                    {
                        e.Concrete = Ctx.GS("btThan"); e.Steel1 = Ctx.GS("thep1"); e.Steel2 = Ctx.GS("thep2");
                        if (it.Type == "san")
                        {
                            e.Ifc = "IfcSlab"; e.Predef = "FLOOR";
                            var o = KcIfcSlab.Build(e, it, p, prj, out err);
                            // continue leaves the using block, so the mode scope is still
                            // disposed.
                            if (o == null) { md.Notes.Add(it.Name + ": " + (err ?? "không đọc được dữ liệu sàn")); continue; }
                            storey = o.Storey; world = o.World; gx = o.Gx; gy = o.Gy; ox = o.Ox; oy = o.Oy;
                            if (world) e.Rot = o.Th;
                        }
                        else
                        {
                            e.Ifc = "IfcWall"; e.Type = "Vách (theo mặt bằng)";
                            var o = KcIfcWallShop.Build(e, it, p, prj, out err);
                            if (o == null) { md.Notes.Add(it.Name + ": " + (err ?? "không đọc được dữ liệu vách")); continue; }
                            storey = o.Storey; ox = o.Ox; oy = o.Oy;
                        }
                    }
                    // The storey named in the shop data is matched by name ignoring case and
                    // surrounding spaces. Region lookup is tried only for world coordinates, and
                    // the ground storey is the last fallback.
                    int st = storey == null ? -1 : sts.FindIndex(t => string.Equals(t.Name, storey.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (st < 0 && world && regions) st = sl.FindIndex(t => t.Contains(gx, gy));
                    e.St = st >= 0 ? st : ground;
                    bool reg = regions && sl[e.St].HasRegion;
                    // fx/fy is the origin shared by every element of that storey region.
                    double fx = reg ? sts[e.St].Ox : 0, fy = reg ? sts[e.St].Oy : 0;       // gốc hệ tọa độ chung
                    // World data is placed directly relative to the region origin. Local data is
                    // offset from the storey origin, or from axis 1-A without a region. With a
                    // region the two cancel, so X = ox.
                    if (world) { e.X = gx - fx; e.Y = gy - fy; }
                    else { e.X = (reg ? sts[e.St].Ox : ax0) - fx + ox; e.Y = (reg ? sts[e.St].Oy : ay0) - fy + oy; }
                    Weigh(new List<KcElem> { e });
                    if (e.Body.Count > 0 || e.Bars.Count > 0) md.Els.Add(e);
                }
                catch (Exception ex)
                {
                    md.Notes.Add(it.Name + ": không dựng được (" + ex.Message + ")");
                    RibbonUi.Log("KcIfc.Build " + it.Name + ": " + ex);
                }
            }

            // Items of type "cocbt" are never reported as unplaced.
            md.Unplaced = prj.Items.Where(i => !done.Contains(i) && i.Type != "cocbt").Select(i => i.Name).ToList();
            if (skipped.Count > 0) md.Notes.Add("Chưa dựng mô hình 3D: " + string.Join(", ", skipped));
            // gỡ chạm bê tông và thép ở nút
            try
            {
                // Node resolution runs only after every element exists, because it trims against
                // the elements that meet there.
                int nj = KcIfcJoin.Resolve(sts, md.Els);
                if (nj > 0) md.Notes.Add("Bê tông ở nút: " + nj + " khối dầm / cột / móng cắt hoặc hạ theo cấu kiện giao.");
                md.Notes.AddRange(KcIfcRebar.Resolve(sts, md.Els));
            }
            catch (Exception ex) { md.Notes.Add("Gỡ chạm ở nút chưa xong: " + ex.Message); RibbonUi.Log("KcIfc joins: " + ex); }
            // Built steel is weighed again, since node resolution works on the bars weighed
            // earlier.
            Weigh(md.Els);
            return md;
        }

        static bool Shop(Mong it)
        {
            return (it.Type == "san" && SlabShop.On(it.P)) || (it.Type == "vach" && WallShop.On(it.P));
        }

        static double V(Dictionary<string, double> p, string k) { double v; return p.TryGetValue(k, out v) ? v : 0; }

        // Khối bị lật: lấy đối xứng qua trục y cục bộ (x → -x), đảo chiều đa giác để giữ hướng.
        static void Mirror(KcElem e)
        {
            foreach (KcSolid s in e.Body)
            {
                // Reversing after negating x keeps the polygon's winding direction.
                if (s.Poly != null) { s.Poly = s.Poly.Select(q => new[] { -q[0], q[1] }).Reverse().ToList(); }
                s.Holes = s.Holes.Select(h => h.Select(q => new[] { -q[0], q[1] }).Reverse().ToList()).ToList();
                if (s.Faces != null) s.Faces = s.Faces.Select(f => f.Select(q => new[] { -q[0], q[1], q[2] }).Reverse().ToList()).ToList();
            }
            // Bar polylines are only mirrored, not reversed.
            foreach (KcBars b in e.Bars) b.Lines = b.Lines.Select(l => l.Select(q => new[] { -q[0], q[1], q[2] }).ToArray()).ToList();
        }

        static double Len3(double[][] l)
        {
            double s = 0;
            for (int i = 0; i + 1 < l.Length; i++)
            {
                double dx = l[i + 1][0] - l[i][0], dy = l[i + 1][1] - l[i][1], dz = l[i + 1][2] - l[i][2];
                s += Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }
            return s;
        }

        // Khối lượng thép dựng trong mô hình (kg): chiều dài trục thanh, hay Geo khi nhóm ghi sẵn.
        static void Weigh(List<KcElem> els)
        {
            foreach (var e in els)
                e.KgBuilt = e.Bars.Sum(b => b.Lines.Sum(l => (b.Geo > 0 ? b.Geo : Len3(l)) / 1000.0 * Calc.Kgm(b.Bar.D)));
        }

        // ================================================================ xuất IFC
        static string KindName(KcElem e)
        {
            switch (e.Ifc)
            {
                case "IfcBeam": return (e.Type ?? "").StartsWith("Lanh tô") ? "lanh tô" : "dầm";
                case "IfcColumn": return "cột";
                case "IfcSlab": return (e.Type ?? "").StartsWith("Ô văng") ? "ô văng" : "sàn";
                case "IfcFooting": return e.Predef == "FOOTING_BEAM" ? "giằng" : "móng";
                case "IfcPile": return "cọc";
                case "IfcWall": return "vách";
                case "IfcStair": return "thang";
            }
            return "khác";
        }

        public static string Export(Project prj, List<KcInst> insts, string path)
        {
            KcModel md = Build(prj, insts);
            var msg = new List<string>();
            if (md.Els.Count == 0)
            {
                msg.Add("Chưa có cấu kiện kết cấu nào trên mặt bằng (khối DALMERIX_…) — không xuất IFC.");
                if (md.Unplaced.Count > 0) msg.Add("Cấu kiện chưa đặt trên mặt bằng: " + string.Join(", ", md.Unplaced));
                return string.Join("\n", msg);
            }
            // GetFullPath makes sure a bare file name still yields a directory to create.
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            string title = Ctx.GS("name");
            int nBar;
            // UTF-8 without a byte order mark.
            using (var sw = new StreamWriter(path, false, new UTF8Encoding(false)))
            using (var f = new IfcStep(sw, Path.GetFileName(path), DateTime.Now, Environment.UserName, Brand.Name + " " + Brand.Version))
                nBar = Write(f, md, string.IsNullOrWhiteSpace(title) ? Path.GetFileNameWithoutExtension(path) : title);
            double kgB = md.Els.Sum(e => e.KgBuilt), kgS = md.Els.Sum(e => e.KgSched);
            msg.Add("Đã xuất IFC (IFC2X3): " + path);
            msg.Add(md.Els.Count + " cấu kiện (" + string.Join(", ", md.Els.GroupBy(KindName).OrderBy(g => g.Key).Select(g => g.Count() + " " + g.Key)) + ") trên "
                + md.Sts.Count + " tầng; " + nBar + " thanh thép, " + (kgB / 1000).ToString("0.00", IC) + " tấn (bảng thống kê " + (kgS / 1000).ToString("0.00", IC) + " tấn).");
            if (md.Outside > 0) msg.Add(md.Outside + " khối nằm ngoài vùng các tầng (TANG): đặt theo tọa độ bản vẽ.");
            if (md.Unplaced.Count > 0) msg.Add("Cấu kiện chưa đặt trên mặt bằng (không có trong IFC): " + string.Join(", ", md.Unplaced));
            foreach (var nt in md.Notes) msg.Add("- " + nt);
            return string.Join("\n", msg);
        }

        // Ghi mô hình: dự án / khu đất / công trình / các tầng, cấu kiện chứa trong tầng, thanh
        // thép gộp vào cấu kiện chủ (IfcRelAggregates); trả về số thanh thép.
        static int Write(IfcStep f, KcModel md, string title)
        {
            Func<double, double, double, IfcStep.Ref> pt3 = (x, y, z) => f.Add("IfcCartesianPoint", new List<double> { x, y, z });
            Func<double, double, IfcStep.Ref> pt2 = (x, y) => f.Add("IfcCartesianPoint", new List<double> { x, y });
            Func<double, double, double, IfcStep.Ref> dir = (x, y, z) => f.Add("IfcDirection", new List<double> { x, y, z });
            var o = pt3(0, 0, 0);
            var zAx = dir(0, 0, 1); var xAx = dir(1, 0, 0);
            var wcs = f.Add("IfcAxis2Placement3D", o, zAx, xAx);
            Func<double, double, double, double, IfcStep.Ref> place = (x, y, z, rot) =>
                f.Add("IfcAxis2Placement3D", pt3(x, y, z), zAx, Math.Abs(rot) < 1e-12 ? xAx : dir(Math.Cos(rot), Math.Sin(rot), 0));

            var org = f.Add("IfcOrganization", null, Brand.Name, null, null, null);
            var person = f.Add("IfcPerson", null, Environment.UserName, null, null, null, null, null, null);
            var po = f.Add("IfcPersonAndOrganization", person, org, null);
            var app = f.Add("IfcApplication", org, Brand.Version, Brand.Name, Brand.Name);
            // Creation date is Unix seconds in UTC.
            var oh = f.Add("IfcOwnerHistory", po, app, null, new IfcStep.En("ADDED"), null, null, null, (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds);
            var units = f.Add("IfcUnitAssignment", new List<object> {
                f.Add("IfcSIUnit", IfcStep.Derived, new IfcStep.En("LENGTHUNIT"), new IfcStep.En("MILLI"), new IfcStep.En("METRE")),
                f.Add("IfcSIUnit", IfcStep.Derived, new IfcStep.En("AREAUNIT"), null, new IfcStep.En("SQUARE_METRE")),
                f.Add("IfcSIUnit", IfcStep.Derived, new IfcStep.En("VOLUMEUNIT"), null, new IfcStep.En("CUBIC_METRE")),
                f.Add("IfcSIUnit", IfcStep.Derived, new IfcStep.En("MASSUNIT"), new IfcStep.En("KILO"), new IfcStep.En("GRAM")),
                f.Add("IfcSIUnit", IfcStep.Derived, new IfcStep.En("PLANEANGLEUNIT"), null, new IfcStep.En("RADIAN")) });
            // 3D context with precision 1e-5; true north is +y.
            var ctx = f.Add("IfcGeometricRepresentationContext", null, "Model", 3, 1e-5, wcs, f.Add("IfcDirection", new List<double> { 0, 1 }));
            var body = f.Add("IfcGeometricRepresentationSubContext", "Body", "Model", IfcStep.Derived, IfcStep.Derived, IfcStep.Derived, IfcStep.Derived, ctx, null, new IfcStep.En("MODEL_VIEW"), null);
            string key = title;
            // All GlobalIds are seeded from the title plus a fixed suffix.
            var proj = f.Add("IfcProject", IfcStep.Gid(key + "|prj"), oh, title, null, null, null, null, new List<object> { ctx }, units);
            var sitePl = f.Add("IfcLocalPlacement", null, wcs);
            var site = f.Add("IfcSite", IfcStep.Gid(key + "|site"), oh, "Khu đất", null, null, sitePl, null, null, new IfcStep.En("ELEMENT"), null, null, null, null, null);
            var bldPl = f.Add("IfcLocalPlacement", sitePl, f.Add("IfcAxis2Placement3D", o, null, null));
            var bld = f.Add("IfcBuilding", IfcStep.Gid(key + "|bld"), oh, title, "Kết cấu", null, bldPl, null, null, new IfcStep.En("ELEMENT"), null, null, null);
            f.Add("IfcRelAggregates", IfcStep.Gid(key + "|r-prj"), oh, null, null, proj, new List<object> { site });
            f.Add("IfcRelAggregates", IfcStep.Gid(key + "|r-site"), oh, null, null, site, new List<object> { bld });
            var stRef = new List<IfcStep.Ref>(); var stPl = new List<IfcStep.Ref>();
            for (int i = 0; i < md.Sts.Count; i++)
            {
                // Each storey is placed at its elevation in mm above the building. Elements are
                // then placed relative to their storey.
                var pl = f.Add("IfcLocalPlacement", bldPl, f.Add("IfcAxis2Placement3D", pt3(0, 0, md.Sts[i].Elev), null, null));
                stPl.Add(pl);
                stRef.Add(f.Add("IfcBuildingStorey", IfcStep.Gid(key + "|st" + i + "|" + md.Sts[i].Name), oh, md.Sts[i].Name, null, null, pl, null, null, new IfcStep.En("ELEMENT"), md.Sts[i].Elev));
            }
            f.Add("IfcRelAggregates", IfcStep.Gid(key + "|r-bld"), oh, null, null, bld, stRef.Cast<object>().ToList());

            var inSt = stRef.Select(s => new List<object>()).ToList();
            var byConc = new Dictionary<string, List<object>>();
            var bySteel = new Dictionary<string, List<object>>();
            int nBar = 0;
            for (int ei = 0; ei < md.Els.Count; ei++)
            {
                KcElem e = md.Els[ei];
                // An out-of-range storey index falls back to the first storey.
                int st = e.St >= 0 && e.St < stRef.Count ? e.St : 0;
                // ei makes the seed distinct even if two elements share a Key.
                string ek = key + "|el" + ei + "|" + e.Key;
                var pl = f.Add("IfcLocalPlacement", stPl[st], place(e.X, e.Y, e.Z, e.Rot));
                // bê tông: lăng trụ đứng (có lỗ) hoặc khối mặt phẳng
                var items = new List<object>(); bool ext = false, brep = false;
                foreach (KcSolid s in e.Body)
                {
                    if (s.Faces != null)
                    {
                        var faces = new List<object>();
                        foreach (var fc in s.Faces)
                        {
                            var q = Clean(fc, true);
                            // Faces that collapse below three distinct points are skipped.
                            if (q.Count < 3) continue;
                            var loop = f.Add("IfcPolyLoop", q.Select(v => (object)pt3(v[0], v[1], v.Length > 2 ? v[2] : 0)).ToList());
                            faces.Add(f.Add("IfcFace", new List<object> { f.Add("IfcFaceOuterBound", loop, true) }));
                        }
                        // Fewer than four faces cannot close a shell, so that solid is left out.
                        if (faces.Count >= 4) { items.Add(f.Add("IfcFacetedBrep", f.Add("IfcClosedShell", faces))); brep = true; }
                    }
                    else if (s.Poly != null && s.Depth > 0.01)
                    {
                        var outer = Curve2(f, pt2, s.Poly);
                        if (outer == null) continue;
                        var holes = s.Holes.Select(h => Curve2(f, pt2, h)).Where(h => h != null).Cast<object>().ToList();
                        var prof = holes.Count > 0 ? f.Add("IfcArbitraryProfileDefWithVoids", new IfcStep.En("AREA"), null, outer, holes)
                                                   : f.Add("IfcArbitraryClosedProfileDef", new IfcStep.En("AREA"), null, outer);
                        items.Add(f.Add("IfcExtrudedAreaSolid", prof, f.Add("IfcAxis2Placement3D", pt3(0, 0, s.Z0), null, null), zAx, s.Depth));
                        ext = true;
                    }
                }
                object rep = null;
                if (items.Count > 0)
                    rep = f.Add("IfcProductDefinitionShape", null, null, new List<object> {
                        f.Add("IfcShapeRepresentation", body, "Body", ext && brep ? "SolidModel" : brep ? "Brep" : "SweptSolid", items) });
                string desc = e.Notes.Count > 0 ? string.Join("; ", e.Notes) : e.Desc;
                // Attribute order follows IFC2X3 IfcElement: GlobalId, OwnerHistory, Name,
                // Description, ObjectType, ObjectPlacement, Representation, Tag.
                object[] common = { IfcStep.Gid(ek), oh, e.Name ?? e.Tag, string.IsNullOrEmpty(desc) ? null : desc, e.Type, pl, rep, e.Tag };
                IfcStep.Ref el;
                switch (e.Ifc)
                {
                    case "IfcBeam": case "IfcColumn": case "IfcWall": el = f.Add(e.Ifc, common); break;
                    case "IfcSlab": el = f.Add("IfcSlab", common.Concat(new object[] { new IfcStep.En(e.Predef ?? "NOTDEFINED") }).ToArray()); break;
                    case "IfcFooting": el = f.Add("IfcFooting", common.Concat(new object[] { new IfcStep.En(e.Predef ?? "NOTDEFINED") }).ToArray()); break;
                    case "IfcPile": el = f.Add("IfcPile", common.Concat(new object[] { new IfcStep.En(e.Predef ?? "NOTDEFINED"), new IfcStep.En("CAST_IN_PLACE") }).ToArray()); break;
                    case "IfcStair": el = f.Add("IfcStair", common.Concat(new object[] { new IfcStep.En("NOTDEFINED") }).ToArray()); break;
                    // The trailing null is the proxy's CompositionType.
                    default: el = f.Add("IfcBuildingElementProxy", common.Concat(new object[] { null }).ToArray()); break;
                }
                inSt[st].Add(el);
                if (!string.IsNullOrEmpty(e.Concrete)) { List<object> l; if (!byConc.TryGetValue(e.Concrete, out l)) byConc[e.Concrete] = l = new List<object>(); l.Add(el); }
                var props = new List<object> {
                    f.Add("IfcPropertySingleValue", "Loai", null, new IfcStep.Typed("IfcLabel", e.Type ?? ""), null),
                    f.Add("IfcPropertySingleValue", "ThepTheoBang", "kg", new IfcStep.Typed("IfcMassMeasure", Math.Round(e.KgSched, 2)), null),
                    f.Add("IfcPropertySingleValue", "ThepMoHinh", "kg", new IfcStep.Typed("IfcMassMeasure", Math.Round(e.KgBuilt, 2)), null) };
                if (!string.IsNullOrEmpty(e.Concrete)) props.Add(f.Add("IfcPropertySingleValue", "BeTong", null, new IfcStep.Typed("IfcLabel", e.Concrete), null));
                f.Add("IfcRelDefinesByProperties", IfcStep.Gid(ek + "|pr"), oh, null, null, new List<object> { el },
                    f.Add("IfcPropertySet", IfcStep.Gid(ek + "|ps"), oh, "Pset_Dalmerix", null, props));

                // thép: mỗi nhóm (cùng số hiệu, cùng vị trí) một IfcReinforcingBar
                var bars = new List<object>();
                // All bar groups share a placement that coincides with the element's, so bar
                // points stay in element coordinates.
                var barPl = f.Add("IfcLocalPlacement", pl, f.Add("IfcAxis2Placement3D", o, null, null));
                for (int bi = 0; bi < e.Bars.Count; bi++)
                {
                    KcBars b = e.Bars[bi];
                    var sw = new List<object>();
                    foreach (double[][] ln in b.Lines)
                    {
                        var q = Clean(ln.ToList(), false);
                        if (q.Count < 2) continue;
                        var dl = f.Add("IfcPolyline", q.Select(v => (object)pt3(v[0], v[1], v[2])).ToList());
                        // Disk radius is D/2. The parameter runs from 0 to the number of polyline
                        // segments.
                        sw.Add(f.Add("IfcSweptDiskSolid", dl, b.Bar.D / 2.0, null, 0.0, (double)(q.Count - 1)));
                    }
                    if (sw.Count == 0) continue;
                    nBar += sw.Count;
                    // Bars up to Ø10 take the first steel grade, larger bars the second.
                    string grade = b.Bar.D <= 10 ? e.Steel1 : e.Steel2;
                    var brep2 = f.Add("IfcProductDefinitionShape", null, null, new List<object> { f.Add("IfcShapeRepresentation", body, "Body", "AdvancedSweptSolid", sw) });
                    // Roles other than MAIN, SHEAR and LIGATURE are written as NOTDEFINED.
                    string role = b.Role == "MAIN" || b.Role == "SHEAR" || b.Role == "LIGATURE" ? b.Role : "NOTDEFINED";
                    var rb = f.Add("IfcReinforcingBar", IfcStep.Gid(ek + "|b" + bi), oh, b.Bar.Name ?? "Thép", b.Where, sw.Count + "Ø" + b.Bar.D, barPl, brep2, b.Bar.Mk,
                        string.IsNullOrEmpty(grade) ? null : grade, (double)b.Bar.D, Math.PI * b.Bar.D * b.Bar.D / 4 / 1e6, b.Bar.Len > 0 ? (object)(double)b.Bar.Len : null, new IfcStep.En(role), null);
                    bars.Add(rb);
                    if (!string.IsNullOrEmpty(grade)) { List<object> l; if (!bySteel.TryGetValue(grade, out l)) bySteel[grade] = l = new List<object>(); l.Add(rb); }
                }
                if (bars.Count > 0) f.Add("IfcRelAggregates", IfcStep.Gid(ek + "|bars"), oh, "Cốt thép", null, el, bars);
            }
            // Storeys without elements get no containment relation.
            for (int i = 0; i < stRef.Count; i++)
                if (inSt[i].Count > 0)
                    f.Add("IfcRelContainedInSpatialStructure", IfcStep.Gid(key + "|in" + i), oh, null, null, inSt[i], stRef[i]);
            // One material and one association per distinct concrete or steel grade name.
            foreach (var kv in byConc.Concat(bySteel))
                f.Add("IfcRelAssociatesMaterial", IfcStep.Gid(key + "|mat|" + kv.Key), oh, null, null, kv.Value, f.Add("IfcMaterial", kv.Key));
            return nBar;
        }

        // Bỏ điểm trùng liên tiếp (và điểm cuối trùng điểm đầu với vòng kín).
        static List<double[]> Clean(List<double[]> pts, bool closed)
        {
            var r = new List<double[]>();
            foreach (var q in pts)
            {
                if (r.Count > 0)
                {
                    var a = r[r.Count - 1]; double s = 0;
                    for (int k = 0; k < Math.Min(a.Length, q.Length); k++) s += Math.Abs(a[k] - q[k]);
                    // Points closer than 0.01 (summed over the shared axes) count as the same
                    // point.
                    if (s < 0.01) continue;
                }
                r.Add(q);
            }
            if (closed && r.Count > 1)
            {
                var a = r[0]; var q = r[r.Count - 1]; double s = 0;
                for (int k = 0; k < Math.Min(a.Length, q.Length); k++) s += Math.Abs(a[k] - q[k]);
                if (s < 0.01) r.RemoveAt(r.Count - 1);
            }
            return r;
        }

        // Đường bao kín 2D (điểm đầu lặp lại ở cuối); null khi không đủ 3 đỉnh.
        static IfcStep.Ref Curve2(IfcStep f, Func<double, double, IfcStep.Ref> pt2, List<double[]> poly)
        {
            var q = Clean(poly.Select(v => new[] { v[0], v[1] }).ToList(), true);
            if (q.Count < 3) return null;
            var pts = q.Select(v => (object)pt2(v[0], v[1])).ToList();
            // The closed 2D outline repeats the first point reference at the end.
            pts.Add(pts[0]);
            return f.Add("IfcPolyline", pts);
        }
    }
}
