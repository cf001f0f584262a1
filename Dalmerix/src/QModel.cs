/*
 * Turns a Project's items, the name-keyed drawing counts and the placed StripInst list into a
 * QModel: groups of like elements (QGroup), sections that total parts by code (QSec) and steel
 * weights by diameter. Build wraps Build0 in a Ctx.Mode scope. Build0 first makes groups for each
 * item, either from what the drawing supplies or from the typed quantity, then adds correction
 * groups for crossing beams or strips. Next come precast pile groups, whose count depends on the
 * cap groups already built. Last it posts each group's parts into sections and its bars into
 * diameter bands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO.Compression;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;

namespace TorvoLia
{
    /// <summary>
    /// Sel defaults to true, so a strip counts as selected unless it is cleared; RbL and RbR are
    /// read in either order when strips are grouped.
    /// </summary>
    public class StripInst { public string Name; public string Spans; public double L, X, Y, Rot, W; public bool Panel; public double RbL, RbR; public bool Sel = true; }
    /// <summary>
    /// Lay is set only on groups whose count comes from the drawing or the selection, and Where
    /// carries the matching note, which is empty for typed quantities.
    /// </summary>
    public class QGroup { public Mong It; public Dictionary<string, double> P; public int N; public string Label, Where; public Res R; public bool Lay; }
    public class QLine { public QGroup Gr; public Part Pt; public int N; public double T; }
    /// <summary>
    /// Sum is filled in Build0 as the running total of every line's T, so it equals the sum of
    /// Lines only if nothing is added later.
    /// </summary>
    public class QSec { public string Code, Title, Unit; public List<QLine> Lines = new List<QLine>(); public double Sum; }
    public class QModel
    {
        public List<QGroup> Gs = new List<QGroup>();
        public List<QSec> Secs = new List<QSec>();
        /// <summary>
        /// Keyed by bar diameter, so iteration runs in ascending diameter order.
        /// </summary>
        public SortedDictionary<int, double> ByDia = new SortedDictionary<int, double>();
        /// <summary>
        /// StA/StB/StC and PA/PB/PC split the same bar weight into diameter bands (≤10, ≤18,
        /// above); P bands hold only cocbt items.
        /// </summary>
        public double StA, StB, StC, Kg, PA, PB, PC; public int Piles;
        public bool StripFromLayout, Beams, FromSel, Body;
        public string Label;
        public int SelCount;
        public JoinResult Join;
        public BeamJoinResult BJoin;
        /// <summary>
        /// Returns 0 for an absent code, including codes whose section was dropped in Build0
        /// because it had no lines.
        /// </summary>
        public double SumOf(string code) { var s = Secs.FirstOrDefault(x => x.Code == code); return s != null ? s.Sum : 0; }
        // Số cọc của một loại cọc = tổng số đài dùng loại cọc đó × số cọc trong mỗi đài
        public static int PilesFor(Mong pile, IEnumerable<QGroup> capGroups)
        {
            // Counts only cap groups of type coc with shape 0 whose Dc is within 1 of the pile's
            // D; e.g. Dc 300 vs D 300 with 4 piles per cap and N = 3 gives 12. Such groups must
            // have shape and Dc keys, or the indexer throws.
            return capGroups.Where(g => g.It.Type == "coc" && g.P["shape"] == 0 && Math.Abs(g.P["Dc"] - pile.P["D"]) < 1)
                .Sum(g => g.R.Piles.Count * g.N);
        }
        /// <summary>
        /// Shorthand for a non-beam build with no columns, no selection and no full set.
        /// </summary>
        public static QModel Build(Project prj, Dictionary<string, int> counts, List<StripInst> strips) { return Build(prj, counts, strips, false, null, false); }
        public static QModel Build(Project prj, Dictionary<string, int> counts, List<StripInst> strips, bool beams, List<List<double[]>> cols = null, bool sel = false,
            HashSet<string> full = null)
        {
            QModel res;
            // The Ctx.Mode scope is disposed when Build0 returns or throws, so the whole build
            // runs in that mode.
            using (Ctx.Mode(beams))
                res = Build0(prj, counts, strips, beams, cols, sel, full);
            return res;
        }

        /// <summary>
        /// Item order matters: cocbt items are skipped in the main loop and handled after the other
        /// groups exist.
        /// </summary>
        static QModel Build0(Project prj, Dictionary<string, int> counts, List<StripInst> strips, bool beams, List<List<double[]>> cols, bool sel0, HashSet<string> full)
        {
            var m = new QModel();
            m.Beams = beams; m.FromSel = sel0;
            if (!beams) StripRib.Assign(prj, strips);
            // Có chọn trên bản vẽ thì chỉ lấy cấu kiện được chọn; phần còn lại tính theo số lượng đã nhập
            Func<Mong, bool> Sel = it => sel0 && (full == null || !full.Contains(it.Id));
            var types = Defs.PartTypes(beams);
            m.Body = Ctx.Body;
            var bodies = beams ? BeamJoin.Bodies(prj, strips) : new List<BeamBody>();
            var bodyGroup = new Dictionary<BeamBody, QGroup>();
            List<System.Tuple<double, double, string>> cover = null;
            foreach (var it in prj.Items.Where(i => i.Type != "cocbt" && types.Contains(i.Type)))
            {
                if (Defs.IsBeam(it.Type))
                {
                    // In selection mode only bodies on selected strips are kept; otherwise every
                    // body of the item is kept.
                    var cks = bodies.Where(b => b.It == it && (b.S.Sel || !Sel(it))).ToList();
                    if (cks.Count > 0 && (it.QtyAuto || Sel(it)))
                    {   // số lượng từ mặt bằng: dầm cùng nhịp nhưng khác biên và giữa được tính riêng
                        // One group per span key and edge flag, so an edge beam and an inner beam
                        // with equal spans yield two groups.
                        foreach (var grp in cks.GroupBy(b => b.S.Spans + "|" + (b.Edge ? 1 : 0)))
                        {
                            var sample = grp.First();
                            // A copy, so each group's dictionary and its Calc result stay separate
                            // from the sample body's.
                            var p = new Dictionary<string, double>(sample.P);
                            var g = new QGroup { It = it, P = p, N = grp.Count(),
                                Label = it.Name + " (" + sample.S.Spans.Replace(" ", "+") + ")" + (sample.Edge ? " - dầm biên" : ""),
                                Where = grp.Count() + " dầm trên bản vẽ", R = Calc.Run(it.Type, p), Lay = true };
                            m.Gs.Add(g);
                            // Remembered so the beam crossing step can find each body's group and
                            // its totals.
                            foreach (var b in grp) bodyGroup[b] = g;
                        }
                    }
                    else if (it.Qty > 0 && !Sel(it)) m.Gs.Add(new QGroup { It = it, P = it.P, N = it.Qty, Label = it.Name + " (" + BeamCalc.SpansKey(Calc.SpansOf(it.P)).Replace(" ", "+") + ")", Where = "", R = Calc.Run(it.Type, it.P) });
                    continue;
                }
                if (Defs.IsPanel(it.Type))
                {
                    // Panels match the item by name, ignoring case.
                    var ins = strips.Where(s => s.Panel && string.Equals(s.Name, it.Name, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (ins.Count > 0 && (it.QtyAuto || Sel(it)))
                    {   // Cùng kích thước cạnh ngắn - cạnh dài và cùng mặt bằng thép thì tính chung
                        // Built once, on the first panel item that needs it, and reused for later
                        // panels.
                        if (cover == null) cover = SlabShop.Covered(prj);
                        Func<StripInst, string> mbOf = s =>
                        { var c = cover.FirstOrDefault(q => Math.Abs(q.Item1 - s.X) < 1 && Math.Abs(q.Item2 - s.Y) < 1); return c != null ? c.Item3 : null; };
                        // Rounded short and long sides make the key, so 3000x4500 and 4500x3000
                        // share a group; Lx/Ly still come from the first strip's own L and W.
                        foreach (var grp in ins.GroupBy(s => Math.Round(Math.Min(s.L, s.W)) + "x" + Math.Round(Math.Max(s.L, s.W)) + "|" + mbOf(s)))
                        {
                            var s0 = grp.First();
                            var p = new Dictionary<string, double>(it.P);
                            p["Lx"] = Math.Round(s0.L); p["Ly"] = Math.Round(s0.W);
                            var mb = mbOf(s0);
                            var r = Calc.Run(it.Type, p);
                            // Ô đã có thép theo mặt bằng thì không cộng thép vào từng ô sàn
                            if (mb != null) { r.Bars.Clear(); r.Kg = 0; }
                            m.Gs.Add(new QGroup { It = it, P = p, N = grp.Count(),
                                Label = it.Name + " (" + Calc.I(p["Lx"]) + "x" + Calc.I(p["Ly"]) + ")" + (mb != null ? " - thép theo mặt bằng " + mb : ""),
                                Where = grp.Count() + " ô trên bản vẽ", R = r, Lay = true });
                        }
                    }
                    else if (it.Qty > 0 && !Sel(it)) m.Gs.Add(new QGroup { It = it, P = it.P, N = it.Qty, Label = it.Name, Where = "", R = Calc.Run(it.Type, it.P) });
                    continue;
                }
                if (Defs.IsLinear(it.Type))
                {
                    // Linear items take only strips with no Spans that are not panels, matched by
                    // name.
                    var ins = strips.Where(s => s.Spans == null && !s.Panel && string.Equals(s.Name, it.Name, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (it.Type == "giang" && ins.Count > 0)
                    {   // Giằng tính trên cả tuyến
                        if (it.QtyAuto || Sel(it))
                        {
                            var gp = new Dictionary<string, double>(it.P);
                            var runs = Calc.GiangRuns(ins, it.P["tru"]);
                            // The whole set of ins becomes a single group with N = 1; without
                            // QtyAuto or selection it falls through to the typed-quantity branch
                            // below.
                            Calc.SetGiangRuns(gp, runs);
                            string lab = it.Name + " (tổng L = " + (gp["L"] / 1000).ToString("0.00", Calc.IC) + " m, " + ins.Count + " đoạn, " + runs.Count + " tuyến)";
                            m.Gs.Add(new QGroup { It = it, P = gp, N = 1, Label = lab, Where = ins.Count + " đoạn trên bản vẽ", R = Calc.Run(it.Type, gp), Lay = true });
                            continue;
                        }
                    }
                    if (ins.Count > 0 && (it.QtyAuto || Sel(it)))
                    {   // cùng chiều dài và cùng phần bớt hai đầu thì tính chung 1 lần
                        // Rounded length plus the ordered pair of end trims forms the key, so L
                        // 6000 with trims 200/0 and 0/200 both key as "6000|0|200".
                        foreach (var grp in ins.GroupBy(s => Math.Round(s.L) + "|" + Math.Min(s.RbL, s.RbR) + "|" + Math.Max(s.RbL, s.RbR)))
                        {
                            var s0 = grp.First();
                            var len = Math.Round(s0.L);
                            double rL = Math.Min(s0.RbL, s0.RbR), rR = Math.Max(s0.RbL, s0.RbR);
                            var p = new Dictionary<string, double>(it.P);
                            p["L"] = len; p["rbL"] = rL; p["rbR"] = rR;
                            string lab = it.Name + " (L=" + (len / 1000).ToString("0.00", Calc.IC) + " m" +
                                (rL + rR > 1 ? "; sườn " + ((len - rL - rR) / 1000).ToString("0.00", Calc.IC) + " m" : "") + ")";
                            m.Gs.Add(new QGroup { It = it, P = p, N = grp.Count(), Label = lab,
                                                  Where = grp.Count() + " đoạn trên bản vẽ", R = Calc.Run(it.Type, p), Lay = true });
                        }
                        // Flags that strip footings came from the layout.
                        if (it.Type == "bang") m.StripFromLayout = true;
                    }
                    else if (it.Qty > 0 && !Sel(it)) m.Gs.Add(new QGroup { It = it, P = it.P, N = it.Qty, Label = it.Name, Where = "", R = Calc.Run(it.Type, it.P) });
                    continue;
                }
                // Counts are looked up by upper-cased name; a missing name leaves qty0 at 0.
                int qty0; counts.TryGetValue(it.Name.ToUpperInvariant(), out qty0);
                // Selected items use the drawing count as is; others pass it through CountFor.
                int qty = Sel(it) ? qty0 : it.CountFor(qty0);
                bool lay = (it.QtyAuto || Sel(it)) && qty0 > 0;
                if (qty > 0) m.Gs.Add(new QGroup { It = it, P = it.P, N = qty, Label = it.Name, Where = lay ? qty0 + " vị trí trên bản vẽ" : "",
                    R = Calc.Run(it.Type, it.P), Lay = lay });
            }
            // Dầm giao nhau: trừ bê tông, ván khuôn tại từng chỗ giao và điều chỉnh theo cột, gối thực tế
            if (beams && Ctx.G("truGiaoD") > 0 && bodyGroup.Count > 0)
            {
                var bgs = bodyGroup.Keys.ToList();
                // Totals V × K over a group's parts of one code, per single group instance, not
                // times N.
                Func<QGroup, string, double> sum = (qg, code) => qg.R.Parts.Where(pt => pt.Code == code).Sum(pt => pt.V * pt.K);
                // The concrete and form arrays follow the order of bgs, scaled by 1e9 and 1e6, and
                // results are divided back by the same factors below.
                var bj = BeamJoin.Compute(bgs, cols,
                    bgs.Select(b => sum(bodyGroup[b], "BTD") * 1e9).ToArray(),
                    bgs.Select(b => sum(bodyGroup[b], "VKD") * 1e6).ToArray());
                m.BJoin = bj;
                var res = new Res();
                string nLab = " chỗ dầm giao nhau (" + bj.Count + " chỗ)";
                // Deductions are added as negative parts; results at or below the thresholds are
                // dropped.
                if (bj.Count > 0 && bj.Concrete > 1e5) res.Parts.Add(new Part { Code = "BTD", Name = "Trừ bê tông" + nLab, V = -bj.Concrete / 1e9 });
                if (bj.Count > 0 && bj.Form > 1e3) res.Parts.Add(new Part { Code = "VKD", Name = "Trừ ván khuôn" + nLab, V = -bj.Form / 1e6 });
                if (Math.Abs(bj.AdjConcrete) > 1e5) res.Parts.Add(new Part { Code = "BTD", Name = "Điều chỉnh bê tông theo cột, gối thực tế trên mặt bằng", V = bj.AdjConcrete / 1e9 });
                if (Math.Abs(bj.AdjForm) > 1e3) res.Parts.Add(new Part { Code = "VKD", Name = "Điều chỉnh ván khuôn theo cột, gối thực tế trên mặt bằng", V = bj.AdjForm / 1e6 });
                // A synthetic item with Id _giaodam carries the corrections so they are posted
                // into the BTD and VKD sections like any group.
                if (res.Parts.Count > 0)
                    m.Gs.Add(new QGroup { It = new Mong { Id = "_giaodam", Type = "dam", Name = "giao nhau", Qty = 1 }, P = new Dictionary<string, double>(), N = 1,
                        Label = "giao nhau", Where = bj.Count + " chỗ", R = res, Lay = true });
            }
            // Móng băng chồng lên nhau tại chỗ giao nhau thì trừ bê tông lót, bê tông móng
            // và ván khuôn. Lấy đúng những dòng khai băng đang được tính ở trên.
            if (!beams && Ctx.G("truGiao") > 0)
            {
                // Each strip takes the first bang item of the same name that is auto-counted or
                // selected; strips without one are left out.
                var banks = new List<StripGeo>();
                foreach (var s in strips)
                {
                    var it = prj.Items.FirstOrDefault(i => i.Type == "bang" && (i.QtyAuto || Sel(i)) && string.Equals(i.Name, s.Name, StringComparison.OrdinalIgnoreCase));
                    if (it != null) banks.Add(new StripGeo(it, s));
                }
                // Crossings need at least two strips.
                if (banks.Count > 1)
                {
                    var sj = StripJoin.Compute(banks);
                    if (sj.Count > 0)
                    {
                        m.Join = sj;
                        // A synthetic item with Id _giao carries the deductions, each added as a
                        // negative V.
                        var it = new Mong { Id = "_giao", Type = "bang", Name = "giao nhau", Qty = 1 };
                        var res = new Res();
                        string lab = " chỗ giao nhau (" + sj.Count + " chỗ)";
                        if (sj.Lining > 0) res.Parts.Add(new Part { Code = "BTL", Name = "Trừ bê tông lót" + lab, V = -sj.Lining });
                        if (sj.Concrete > 0) res.Parts.Add(new Part { Code = "BTM", Name = "Trừ bê tông móng" + lab, V = -sj.Concrete });
                        if (sj.Form > 0) res.Parts.Add(new Part { Code = "VK", Name = "Trừ ván khuôn" + lab, V = -sj.Form });
                        m.Gs.Add(new QGroup { It = it, P = new Dictionary<string, double>(), N = 1, Label = "giao nhau", Where = sj.Count + " chỗ", R = res, Lay = true });
                    }
                }
            }
            // cọc BTCT đúc sẵn: số cọc của từng loại cọc lấy theo số cọc trong các đài dùng loại cọc đó
            var capGroups = m.Gs.ToList();
            // Precast piles apply only to non-beam builds.
            foreach (var it in prj.Items.Where(i => i.Type == "cocbt" && !beams))
            {
                int auto = PilesFor(it, capGroups);
                int qty = Sel(it) ? auto : it.CountFor(auto);
                // Lay needs at least one matching pile in the caps.
                bool lay = (it.QtyAuto || Sel(it)) && auto > 0;
                if (qty > 0) m.Gs.Add(new QGroup { It = it, P = it.P, N = qty, Label = it.Name, Where = lay ? "theo số cọc trong các đài" : "", R = Calc.Run(it.Type, it.P), Lay = lay });
            }
            // Section order here is the order kept in m.Secs.
            var secs = new[]
            {   new QSec { Code="BTL", Title="BÊ TÔNG LÓT MÓNG " + Ctx.GS("btLot"), Unit="m³" },
                new QSec { Code="BTM", Title="BÊ TÔNG MÓNG, GIẰNG MÓNG " + Ctx.GS("btMong"), Unit="m³" },
                new QSec { Code="VK",  Title="VÁN KHUÔN MÓNG, GIẰNG MÓNG", Unit="m²" },
                new QSec { Code="VKL", Title="VÁN KHUÔN BÊ TÔNG LÓT", Unit="m²" },
                new QSec { Code="COC", Title="CỌC (CHIỀU DÀI THI CÔNG ÉP / ĐÓNG)", Unit="m" },
                new QSec { Code="BTC", Title="BÊ TÔNG CỌC BTCT ĐÚC SẴN " + Ctx.GS("btCoc"), Unit="m³" },
                new QSec { Code="VKC", Title="VÁN KHUÔN CỌC", Unit="m²" },
                new QSec { Code="BM",  Title="THÉP BẢN MÃ NỐI CỌC", Unit="kg" },
                new QSec { Code="BTD", Title="BÊ TÔNG DẦM " + Ctx.GS("btDam"), Unit="m³" },
                new QSec { Code="VKD", Title="VÁN KHUÔN DẦM", Unit="m²" } }
                .Concat(BodyCalc.Sections()).ToArray();
            foreach (var g in m.Gs)
                foreach (var pt in g.R.Parts)
                {
                    // First throws if a part's code has no section in this list.
                    var sec = secs.First(x => x.Code == pt.Code);
                    // Line count is group N times the part's K; e.g. N = 3, K = 2, V = 0.5 gives n
                    // = 6 and T = 3.
                    int n = g.N * pt.K;
                    sec.Lines.Add(new QLine { Gr = g, Pt = pt, N = n, T = n * pt.V });
                    sec.Sum += n * pt.V;
                }
            // Sections with no lines are removed, keeping the order above.
            m.Secs = secs.Where(s => s.Lines.Count > 0).ToList();
            // gộp thép theo đường kính; thép cọc đúc sẵn tính riêng
            foreach (var g in m.Gs)
            {
                bool pile = g.It.Type == "cocbt";
                foreach (var b in g.R.Bars)
                {
                    // Bars are multiplied by N only, with no part K involved.
                    double kg = b.KgPer * g.N;
                    // A missing diameter starts from 0.
                    double cur; m.ByDia.TryGetValue(b.D, out cur); m.ByDia[b.D] = cur + kg;
                    // E.g. D 12 adds to PB for cocbt groups and to StB for all others.
                    if (pile) { if (b.D <= 10) m.PA += kg; else if (b.D <= 18) m.PB += kg; else m.PC += kg; }
                    else if (b.D <= 10) m.StA += kg; else if (b.D <= 18) m.StB += kg; else m.StC += kg;
                }
                // Groups with null Piles add nothing.
                if (g.R.Piles != null) m.Piles += g.R.Piles.Count * g.N;
            }
            // Kg sums the six bands, so it equals the total of ByDia.
            m.Kg = m.StA + m.StB + m.StC + m.PA + m.PB + m.PC;
            return m;
        }
    }
}
