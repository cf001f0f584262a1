/*
 * Turns a lot size and a per-floor room program into up to six candidate house plans, and loads
 * saved plans back for measurement. Propose checks the arguments and builds a PgOpt from them,
 * asks PlanGen to generate plans, and sorts them by hard-rule violations. It converts each plan
 * into an editable free layout and drops any that clash or still break rules once rebuilt. Each
 * survivor is serialized with Layout, and the accepted plans can also be drawn into one PNG with
 * Png. LinkedFile finds a plan file from the arguments or from the active AutoCAD drawing, and
 * House loads that file and sums room areas per floor into a HouseInfo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;

namespace TorvoLia
{
    // dalmerix_propose: AI mô tả lô đất + chương trình từng tầng; máy xếp phương án, kiểm quy tắc,
    // trả tối đa 6 phương án (chỉ số, tóm tắt, điểm, quy tắc, bố trí) + ảnh mặt bằng — AI nhìn ảnh
    // chọn phương án, sửa layout nếu cần, rồi gọi dalmerix_mbtd (check_only trước). Không vẽ gì ở đây.
    internal static partial class AiDalmerix
    {
        /// <summary>
        /// Reads its arguments through AiJson and always returns a dictionary; "ok" says whether
        /// any proposal survived, and rejected plans are reported under "skipped" either way.
        /// </summary>
        internal static object Propose(Dictionary<string, object> a)
        {
            // The lot must be a pair of width and depth; a missing pair, or a width under 3000 or
            // depth under 6000, throws before any plan work starts.
            var lot = Pt(AiJson.Get(a, "lot"));
            if (lot == null || lot[0] < 3000 || lot[1] < 6000)
                throw new ArgumentException("thiếu lot [rộng mặt tiền, sâu] (mm, ≥ 3000 × 6000)");
            var fl = AiJson.Arr(AiJson.Get(a, "floors"));
            if (fl == null || fl.Count == 0)
                throw new ArgumentException("thiếu floors: chương trình từng tầng từ tầng 1, vd. [\"khach,bep,wc:1,xe:1\", \"pn:2,wc:2,khepkin,bancong\", \"tum,tho,giat,sthuong\"]");
            // Front and rear default to 0, and first-floor and upper-floor heights default to 3600
            // and 3300 when not given.
            var opt = new PgOpt { W = lot[0], D = lot[1] };
            opt.Front = AiJson.Num(a, "front", 0);
            opt.Rear = AiJson.Num(a, "rear", 0);
            opt.H1 = AiJson.Num(a, "h1", 3600);
            opt.Hn = AiJson.Num(a, "hn", 3300);
            var wl = Pt(AiJson.Get(a, "walls"));
            // The walls pair fills To from its first value and Ti from its second; without it the
            // PgOpt values stay as they are.
            if (wl != null) { opt.To = wl[0]; opt.Ti = wl[1]; }
            opt.Lift = AiJson.Bool(a, "lift", false);
            var stKind = Plain(AiJson.Str(a, "stair", "auto"));
            // The tests run in order on the normalized text: a prefix "NGANG" gives 3, a prefix
            // "THANG" or exactly "I" gives 2, exactly "U" or a prefix "DOC" gives 1, and anything
            // else, including the default "auto", gives 0.
            opt.StairKind = stKind.StartsWith("NGANG") ? 3 : stKind.StartsWith("THANG") || stKind == "I" ? 2
                          : stKind == "U" || stKind.StartsWith("DOC") ? 1 : 0;
            var wellKind = Plain(AiJson.Str(a, "well", "auto"));
            // A prefix "CO" gives 1, a prefix "KHONG" gives 2, and anything else, such as "auto",
            // gives 0.
            opt.Well = wellKind.StartsWith("CO") ? 1 : wellKind.StartsWith("KHONG") ? 2 : 0;
            // Each floors entry is turned into text and parsed as one level, in the given order
            // starting from the first floor.
            foreach (var t in fl) opt.Levels.Add(PgLevel.Parse(Convert.ToString(t, CI) ?? ""));
            // A stair is requested only when the program has more than one level.
            opt.Stair = opt.Levels.Count > 1;

            // Clamped to 1..6 with a default of 3, and the cast truncates fractions: 4.7 gives 4,
            // 0 gives 1, and 10 gives 6.
            int count = (int)Math.Max(1, Math.Min(6, AiJson.Num(a, "count", 3)));
            var pls = PlanGen.Generate(opt);
            var res = new Dictionary<string, object>();
            // Without a generated plan the reason comes from PlanGen.LastWhy, or from the fixed
            // message when that is null.
            if (pls.Count == 0) { res["ok"] = false; res["why"] = PlanGen.LastWhy ?? "không xếp được chương trình này vào lô"; return res; }
            // Thứ tự xét: ít lỗi cứng trước, cùng số lỗi thì giữ thứ tự máy xếp.
            var order = pls.Select((p, i) => new { p, h = PlanRules.Check(p, opt), i })
                .OrderBy(z => z.h.Count(x => x.Hard)).ThenBy(z => z.i).ToList();
            // arr and recipes grow together, so image row i matches proposal index i. skipped
            // keeps at most six notes on plans that could not become editable layouts.
            var arr = new List<object>();
            var recipes = new List<PgPlan>();
            var skipped = new List<object>();
            // Rejected plans do not count toward the requested number, so the result can hold
            // fewer proposals than requested.
            foreach (var tri in order)
            {
                if (recipes.Count >= count) break;
                var plan = tri.p;
                // The round trip is the acceptance test. The plan becomes a free layout, each
                // floor is checked for overlapping boxes, and the layout is rebuilt and rechecked.
                // Stair, airwell, building and mass codes are ignored; any other rule hit rejects
                // the plan.
                var free = PlanGen.FreeFrom(plan, opt);
                var cheek = free.Floors.SelectMany((f, k) => PlanGen.ClashCells(f, k, plan.D)).ToList();
                var hits = PlanRules.Check(PlanGen.FreeBuild(free), opt)
                    .Where(x => x.Code != "STAIRBLOCK" && x.Code != "STAIR" && x.Code != "AIRWELL" && x.Code != "STAIRADJ" && x.Code != "BUILDING" && x.Code != "MASS").ToList();
                if (cheek.Count > 0 || hits.Count > 0)
                {
                    // The note names "khối chồng" when boxes overlap, and otherwise the first
                    // remaining rule code.
                    if (skipped.Count < 6)
                        skipped.Add(tri.p.Summary + ": chưa chuyển được sang bố trí sửa được (" + (cheek.Count > 0 ? "khối chồng" : hits[0].Code) + ")");
                    continue;
                }
                var o = new Dictionary<string, object>();
                // A 1-based position among accepted proposals only, so it matches the numbered
                // rows in the image.
                o["index"] = arr.Count + 1;
                o["summary"] = tri.p.Summary;
                o["score"] = Math.Round(tri.p.Score, 1);
                // These rules come from checking the generated plan, not the rebuilt layout that
                // was just tested.
                o["rules"] = tri.h.Select(h => (object)h.ToString()).ToList();
                // Notes get a floor prefix before duplicates are removed: a note "x" on the second
                // floor becomes "T2: x".
                var notes = tri.p.Floors.SelectMany((f, j) => (f.Notes ?? new List<string>()).Select(t => (object)("T" + (j + 1) + ": " + t))).Distinct().ToList();
                if (notes.Count > 0) o["notes"] = notes;
                o["layout"] = Layout(free, opt);
                arr.Add(o);
                recipes.Add(tri.p);
            }
            if (skipped.Count > 0) res["skipped"] = skipped;
            // When every plan is rejected, ok is false, yet the skipped notes set above stay in
            // the result.
            if (arr.Count == 0)
            { res["ok"] = false; res["why"] = "các phương án máy xếp chưa chuyển được sang bố trí sửa được — thử đổi kiểu thang (stair) hoặc tự bố trí theo quy tắc"; return res; }
            res["ok"] = true;
            // This counts every generated plan, not only the accepted proposals.
            res["count"] = pls.Count;
            res["proposals"] = arr;
            res["hint"] = "Ảnh: mỗi hàng một phương án (index), mặt tiền ở dưới, chấm xanh = chân thang, ô đỏ = đầu thang. Chọn phương án hợp ý người dùng, sửa layout nếu cần (giữ quy tắc), gọi dalmerix_mbtd với layout đó + check_only: true, hết lỗi [!] rồi mới vẽ.";
            // The image is on by default; a drawing failure only adds image_error and does not
            // fail the result.
            if (AiJson.Bool(a, "image", true))
                try { res["image_png_base64"] = Png(recipes); }
                catch (Exception ex) { res["image_error"] = ex.Message; }
            return res;
        }

        // ---- Layout theo đúng dạng dalmerix_mbtd nhận ----
        static Dictionary<string, object> Layout(PgFree f, PgOpt o)
        {
            // Lot, heights and walls come from the free layout's own options; o supplies only each
            // level's saved program and its tum flag.
            var layout = new Dictionary<string, object>();
            layout["lot"] = new object[] { f.O.W, f.O.D };
            layout["h1"] = f.O.H1; layout["hn"] = f.O.Hn;
            layout["walls"] = new object[] { f.O.To, f.O.Ti };
            // Rectangle corners are rounded to whole numbers.
            Func<double, double, double, double, object[]> rc = (x0, y0, x1, y1) => new object[] { Math.Round(x0), Math.Round(y0), Math.Round(x1), Math.Round(y1) };
            var stairs = new List<object>();
            var shafts = new List<object>();
            // Holds group ids, the box Link when nonzero and the box Id otherwise. Each linked
            // stair or shaft is emitted once into the top-level lists, on the first floor where it
            // appears.
            var done = new HashSet<int>();
            var floors = new List<object>();
            for (int i = 0; i < f.Floors.Count; i++)
            {
                var FF = f.Floors[i];
                var floor = new Dictionary<string, object>();
                // Floors beyond the parsed levels get no program entry.
                if (i < o.Levels.Count) { floor["program"] = o.Levels[i].Save(); if (o.Levels[i].Tum) floor["tum"] = true; }
                if (FF.H > 0) floor["h"] = FF.H;
                var rooms = new List<object>();
                foreach (var c in FF.Boxes)
                {
                    if (c.IsStair || c.Kind == "TM" || c.Kind == "GT")
                    {
                        int gid = c.Link != 0 ? c.Link : c.Id;
                        if (done.Contains(gid)) continue; done.Add(gid);
                        if (c.IsStair)
                        {
                            var s = new Dictionary<string, object>();
                            s["type"] = "T" + c.SKind;
                            s["rect"] = rc(c.X0, c.Y0, c.X1, c.Y1);
                            // SRot 0 maps to +x, 2 to -x and 3 to -y; any other value, 1 included,
                            // maps to +y.
                            s["up"] = c.SRot == 0 ? "+x" : c.SRot == 2 ? "-x" : c.SRot == 3 ? "-y" : "+y";
                            if (c.SMir) s["mirror"] = true;
                            s["flight"] = c.SW;
                            if (c.SN > 0) s["steps"] = c.SN;
                            if (c.STurn != 0) s["turn"] = c.STurn;
                            s["tread"] = c.SB; s["landing"] = c.SLand; s["gap"] = c.SGap;
                            s["fit"] = false;
                            if (PlanGen.FreeK180(c) > 0) s["winders"] = PlanGen.FreeK180(c);
                            if (c.SKind == 5) s["shaft"] = new double[] { c.SLiftW, c.SLiftD };
                            // Under-stair data is read from the ground-floor stair box that is
                            // this box or shares its nonzero Link.
                            var ps = f.Floors[0].Boxes.FirstOrDefault(q => q.IsStair && (q == c || (c.Link != 0 && q.Link == c.Link)));
                            if (PlanGen.FreeUnder(ps) != null) s["under"] = PlanGen.FreeUnder(ps);
                            stairs.Add(s);
                        }
                        else
                        {
                            var sh = new Dictionary<string, object>();
                            sh["kind"] = c.Kind; sh["rect"] = rc(c.X0, c.Y0, c.X1, c.Y1);
                            shafts.Add(sh);
                        }
                        continue;
                    }
                    var room = new Dictionary<string, object>();
                    room["kind"] = c.Kind; room["rect"] = rc(c.X0, c.Y0, c.X1, c.Y1);
                    if (!string.IsNullOrEmpty(c.Name)) room["name"] = c.Name;
                    if (c.Ext) room["ext"] = true;
                    rooms.Add(room);
                }
                floor["rooms"] = rooms;
                var doors = new List<object>();
                foreach (var op in FF.Opens)
                {
                    // Picks the first module matching kind, model and leaf count. Model is checked
                    // when the entry has a sixth field, and otherwise the opening must have no
                    // model. Leaf count matches when either side is zero or both agree. If none
                    // matches, the first module of that kind is used; with no module at all the
                    // opening is dropped.
                    var m = PlanGen.FreeOpenModules.FirstOrDefault(x => x[2] == op.Kind
                        && (x.Length > 5 ? x[5] == op.Model : string.IsNullOrEmpty(op.Model))
                        && (x[4] == "0" || op.Leaves == 0 || x[4] == op.Leaves.ToString(CI)))
                        ?? PlanGen.FreeOpenModules.FirstOrDefault(x => x[2] == op.Kind);
                    if (m == null) continue;
                    var d = new Dictionary<string, object>();
                    d["type"] = m[0];
                    d["at"] = new object[] { Math.Round(op.X), Math.Round(op.Y) };
                    // Non-"SO" openings get an into point 300 along the normal, scaled by Into,
                    // and a hinge point half a width along the wall, scaled by Hinge. For example,
                    // AlongX at (1000,0) with Into 1, Hinge -1 and Width 900 gives into (1000,300)
                    // and hinge (550,0).
                    if (!op.Kind.StartsWith("SO")) { d["into"] = op.AlongX ? new object[] { Math.Round(op.X), Math.Round(op.Y + 300 * op.Into) } : new object[] { Math.Round(op.X + 300 * op.Into), Math.Round(op.Y) }; d["hinge"] = op.AlongX ? new object[] { Math.Round(op.X + op.Hinge * op.Width / 2), Math.Round(op.Y) } : new object[] { Math.Round(op.X), Math.Round(op.Y + op.Hinge * op.Width / 2) }; }
                    d["width"] = op.Width;
                    if (op.Leaves > 0) d["leaves"] = op.Leaves;
                    doors.Add(d);
                }
                floor["doors"] = doors;
                floors.Add(floor);
            }
            layout["floors"] = floors;
            if (stairs.Count > 0) layout["stairs"] = stairs;
            if (shafts.Count > 0) layout["shafts"] = shafts;
            return layout;
        }

        internal static string Png(List<PgPlan> ps)
        {
            // An empty list yields null rather than an empty image.
            if (ps.Count == 0) return null;
            double maxD = ps.Max(p => p.D), maxW = ps.Max(p => p.W);
            int cols = ps.Max(p => p.Floors.Count);
            // One scale for all rows fits the deepest plan into 380 px and all floor columns into
            // about 1400 px. With maxD 20000, maxW 5000 and three columns, s = min(0.019, 0.0933)
            // = 0.019, cell = 113 and cellH = 426.
            double s = Math.Min(380 / maxD, 1400 / (cols * maxW + 1.0));
            int pad = 18, cell = (int)(maxW * s) + pad, cellH = (int)(maxD * s) + 46;
            // One row per plan and one column per floor, sized for the plan with the most floors.
            using (var bmp = new Bitmap(pad + cols * cell, ps.Count * cellH + 6))
            using (var g = Graphics.FromImage(bmp))
            using (var f8 = new Font("Arial", 7f))
            using (var f11 = new Font("Arial", 8f, FontStyle.Bold))
            {
                g.Clear(Color.White); g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                for (int i = 0; i < ps.Count; i++)
                {
                    var pl = ps[i]; float rowY = i * cellH;
                    g.DrawString((i + 1) + ". " + (pl.Summary ?? ""), f11, Brushes.Black, 4, rowY + 2);
                    for (int j = 0; j < pl.Floors.Count; j++)
                    {
                        var fl = pl.Floors[j];
                        float ox = pad / 2 + j * cell, oy = rowY + 30;
                        g.DrawString(fl.Title ?? ("Tầng " + (j + 1)), f8, Brushes.DimGray, ox, rowY + 16);
                        // Y flips the axis so y = 0, the frontage, sits at the bottom of each
                        // cell.
                        Func<double, float> X = x => ox + (float)(x * s), Y = y => oy + (float)((pl.D - y) * s);
                        foreach (var c in fl.Cells)
                            using (var br = new SolidBrush(c.Air ? Color.FromArgb(215, 240, 215) : c.Kind == "THANG" ? Color.FromArgb(250, 233, 205) : (c.Kind == "WC" || c.Kind == "WCR") ? Color.FromArgb(222, 236, 248) : Color.FromArgb(246, 243, 236)))
                                g.FillRectangle(br, RectangleF.FromLTRB(X(c.X0), Y(c.Y1), X(c.X1), Y(c.Y0)));
                        foreach (var wl in fl.Walls)
                            g.FillRectangle(wl.Low ? Brushes.Gray : Brushes.Black, RectangleF.FromLTRB(X(wl.X0), Y(wl.Y1), X(wl.X1) + 0.6f, Y(wl.Y0) + 0.6f));
                        // Draws the single floor stair together with any extra stairs, skipping
                        // nulls.
                        foreach (var T in new[] { fl.Stair }.Concat(fl.Stairs ?? new List<PgStair>()).Where(z => z != null))
                        {
                            // StairLines returns the outline segments and also fills pts with
                            // walking-path points.
                            var pts = new List<double[]>(); var geo = PlanGen.StairLines(T, pts);
                            using (var pen = new Pen(Color.SaddleBrown, 0.6f))
                                foreach (var a in geo)
                                    if (a.Length >= 4) g.DrawLine(pen, X(a[0]), Y(a[1]), X(a[2]), Y(a[3]));
                            var pc = pts.Where(q => q.Length >= 2);
                            var pp = pc.Select(q => new PointF(X(q[0]), Y(q[1]))).ToList();
                            // Without path points, the start and end coordinates stand in unless
                            // SX is NaN. In that case only the dots are drawn, because the red
                            // line needs at least two real points.
                            if (pp.Count == 0 && !double.IsNaN(T.SX)) { pp.Add(new PointF(X(T.SX), Y(T.SY))); pp.Add(new PointF(X(T.EX), Y(T.EY))); }
                            if (pp.Count >= 2)
                            {
                                using (var pen = new Pen(Color.Red, 1f)) { if (pts.Count >= 2) g.DrawLines(pen, pp.ToArray()); }
                                // A green dot marks the path start and a red square marks its end.
                                g.FillEllipse(Brushes.Green, pp[0].X - 3, pp[0].Y - 3, 6, 6);
                                var last = pp[pp.Count - 1]; g.FillRectangle(Brushes.Red, last.X - 2.5f, last.Y - 2.5f, 5, 5);
                            }
                        }
                        foreach (var op in fl.Opens)
                        {
                            float hw = (float)(op.Width * s / 2);
                            // SO openings are sky blue, CUATM orange, CUACHINH and CUON magenta,
                            // and other doors red.
                            var b = op.Kind.StartsWith("SO") ? Brushes.DeepSkyBlue : op.Kind == "CUATM" ? Brushes.Orange : (op.Kind == "CUACHINH" || op.Kind == "CUON") ? Brushes.Magenta : Brushes.Red;
                            if (op.AlongX) g.FillRectangle(b, X(op.X) - hw, Y(op.Y) - 1.5f, 2 * hw, 3);
                            else g.FillRectangle(b, X(op.X) - 1.5f, Y(op.Y) - hw, 3, 2 * hw);
                        }
                        foreach (var c in fl.Cells)
                        {
                            // Labels skip stair and Ext cells and any rectangle under 14×9 px.
                            if (c.Kind == "THANG" || c.Ext) continue;
                            var rc = RectangleF.FromLTRB(X(c.X0), Y(c.Y1), X(c.X1), Y(c.Y0));
                            if (rc.Width < 14 || rc.Height < 9) continue;
                            var nm = string.IsNullOrEmpty(c.Name) ? PlanGen.VnName(c.Kind) : c.Name;
                            // Net size is shown in metres with one decimal: NetW 3400 and NetD
                            // 4200 give "3.4×4.2".
                            g.DrawString(nm + "\n" + (c.NetW / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + "×" + (c.NetD / 1000.0).ToString("0.0", CultureInfo.InvariantCulture), f8, Brushes.Black, rc, sf);
                        }
                    }
                }
                // The image is returned as base64-encoded PNG text.
                using (var ms = new MemoryStream()) { bmp.Save(ms, ImageFormat.Png); return Convert.ToBase64String(ms.ToArray()); }
            }
        }

        static string LinkedFile(Dictionary<string, object> a)
        {
            // An explicit file must exist or the call throws. Otherwise the active drawing's link
            // records with existing paths are used, taking the largest Drawn value by ordinal
            // order, with null treated as empty. Null is returned when there is no drawing or no
            // record.
            string f = AiJson.Str(a, "file", "");
            if (f != "") { if (!File.Exists(f)) throw new InvalidOperationException("Không thấy file " + f); return f; }
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return null;
            var rec = MbtdLink.All(doc.Database).Where(x => File.Exists(x.Path))
                .OrderByDescending(x => x.Drawn ?? "", StringComparer.Ordinal).FirstOrDefault();
            return rec != null ? rec.Path : null;
        }

        static HouseInfo House(string file)
        {
            Dictionary<string, string> meta;
            string err;
            // The file is read as UTF-8 text and loaded with the shared PlanState options, then
            // rebuilt so that cells can be measured.
            var free = PlanStore.Load(File.ReadAllText(file, Encoding.UTF8), PlanState.Opt, out meta, out err);
            var plan = PlanGen.FreeBuild(free);
            var info = new HouseInfo { File = file, E = free, P = plan, W = free.O.W, D = free.O.D, Roof = free.O.Roof, RoofStruct = free.O.RoofStruct };
            for (int k = 0; k < plan.Floors.Count; k++)
            {
                var fl = plan.Floors[k];
                // A missing title becomes "TẦNG n". Tum is set when the uppercased title contains
                // "TUM".
                var fi = new FloorInfo { K = k, Title = fl.Title ?? ("TẦNG " + (k + 1)), Z = PlanGen.FreeFloorZ(free, k), H = PlanGen.FreeFloorH(free, k) };
                fi.Tum = (fi.Title ?? "").ToUpperInvariant().Contains("TUM");
                foreach (var c in fl.Cells)
                {
                    // Areas are in square metres from millimetre coordinates, so 4000×5000 gives
                    // 20. Abs lets reversed corners count the same.
                    double area = Math.Abs((c.X1 - c.X0) * (c.Y1 - c.Y0)) / 1e6;
                    // Yard, terrace, void and balcony cells use continue and so skip the MinY
                    // update; porch and indoor cells break and update it. Voids over 8 m² count as
                    // big, and exactly 8 counts as small.
                    switch (c.Kind)
                    {
                        case "SAN":
                        case "SANSAU":
                            fi.Yard += area;
                            continue;
                        case "STHUONG":
                        case "PHOI":
                            fi.Terrace += area;
                            continue;
                        case "GT":
                        case "THONG":
                            if (area > 8) fi.VoidBig += area;
                            else fi.VoidSmall += area;
                            continue;
                        case "BAL":
                        case "LOGIA":
                            fi.Balcony += area;
                            continue;
                        case "HIEN":
                            fi.Porch += area;
                            break;
                        default:
                            fi.Indoor += area;
                            break;
                    }
                    fi.MinY = Math.Min(fi.MinY, Math.Min(c.Y0, c.Y1));
                }
                info.F.Add(fi);
            }
            if (info.F.Count > 0)
                info.Footprint = info.F[0].Indoor + info.F[0].Porch + info.F[0].VoidSmall + info.F[0].VoidBig;
            // Floor area adds indoor, porch and balcony area over all floors, excluding voids,
            // yards and terraces.
            info.FloorArea = info.F.Sum(x => x.Indoor + x.Porch + x.Balcony);
            // Height is the level of floor index equal to the floor count, one past the last
            // floor, or 0 when there are no floors.
            info.Height = plan.Floors.Count == 0 ? 0 : PlanGen.FreeFloorZ(free, plan.Floors.Count);
            return info;
        }
    }
}
