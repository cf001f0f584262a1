/*
 * Turns a computed multi-floor plan into an editable free plan, and builds single floors from band
 * specs. FreeFrom copies room cells to boxes and folds the stair cells into one oriented, trimmed
 * stair box. It gives boxes of the same kind at the same rounded corner on different floors one
 * shared Link id. Build lays out front, core and rear bands along Y, using Ded for wall allowances
 * and Distribute for depths. It splits each band's width with RowX, where Open decides which
 * neighbours need a wall. Invalid then checks the result by walking from the entrances through
 * openings and wall gaps.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    public static partial class PlanGen
    {
        // Chuyển kết quả Mb (mm, Y lên) thành phương án tự do MbTP
        public static PgFree FreeFrom(PgPlan pl, PgOpt o0)
        {
            // A null plan gives null, not an empty free plan.
            if (pl == null) return null;
            // A plan that came from a free plan is returned as its Clone with a new Doc, instead
            // of being rebuilt from the floors.
            var rm = pl.Src as PgFree;
            if (rm != null) { var together = rm.Clone(); together.Doc = new MbtdDoc(); return together; }
            // Floors are only appended, so index i here always matches pl.Floors[i] below.
            var fp = FreeNew(o0);
            while (fp.Floors.Count < pl.Floors.Count) fp.Floors.Add(new PgFreeFloor());
            var allC = pl.Floors.SelectMany(f => f.Cols).ToList();
            if (allC.Count > 0)
            {
                // Column size is read from the first column only and rounded to whole millimetres.
                fp.Grid.CW = Math.Round(allC[0].X1 - allC[0].X0);
                fp.Grid.CD = Math.Round(allC[0].Y1 - allC[0].Y0);
                // Sorts the values and keeps one only when it lies more than 300 past the last
                // kept (rounded) value. For example, centres 100, 250 and 3600 give [100, 3600].
                Func<IEnumerable<double>, List<double>> row = vs =>
                {
                    var list = new List<double>();
                    foreach (var v in vs.OrderBy(v => v))
                        if (list.Count == 0 || v - list[list.Count - 1] > 300) list.Add(Math.Round(v));
                    return list;
                };
                fp.Grid.Xs = row(allC.Select(c => (c.X0 + c.X1) / 2));
                fp.Grid.Ys = row(allC.Select(c => (c.Y0 + c.Y1) / 2));
                fp.Grid.On = true;
            }
            // The key is kind plus rounded X0,Y0 and is shared by all floors, so every linked box
            // at the same corner gets the Id of the first one met, which is on the lowest floor
            // index.
            var linkOf = new Dictionary<string, int>();
            for (int i = 0; i < pl.Floors.Count; i++)
            {
                var f = pl.Floors[i];
                var circ = f.Cells.Where(c => c.Kind == "THANG" || c.Under).ToList();

                foreach (var fc in f.Cells)
                {
                    // Stair and under-stair cells are left for the single stair box built below;
                    // TRONG cells are dropped entirely.
                    if (fc.Kind == "THANG" || fc.Under || fc.Kind == "TRONG") continue;
                    var b = new PgBox { Kind = fc.Kind, X0 = fc.X0, Y0 = fc.Y0, X1 = fc.X1, Y1 = fc.Y1, Ext = fc.Ext, Id = fp.Next++ };
                    if (FreeLinked(b.Kind))
                    {
                        var key = b.Kind + Math.Round(b.X0) + "," + Math.Round(b.Y0);
                        if (!linkOf.TryGetValue(key, out int ln)) { ln = b.Id; linkOf[key] = ln; }
                        b.Link = ln;
                    }
                    fp.Floors[i].Boxes.Add(b);
                }

                // The stair box starts as the bounding rectangle of all stair and under-stair
                // cells, and is made only when the floor has a Stair.
                if (circ.Count > 0 && f.Stair != null)
                {
                    var st = f.Stair;
                    var r = new PgBox { Kind = "THANG", X0 = circ.Min(c => c.X0), Y0 = circ.Min(c => c.Y0),
                        X1 = circ.Max(c => c.X1), Y1 = circ.Max(c => c.Y1), Id = fp.Next++ };
                    r.SKind = st.Kind; r.STurn = st.Turn; r.SW = st.Flight;
                    // A zero or negative value falls back to a default: tread 260, landing
                    // max(900, flight) and gap 100.
                    r.SB = st.Tread > 0 ? st.Tread : 260;
                    r.SLand = st.Land > 0 ? st.Land : Math.Max(900, st.Flight);
                    r.SGap = st.Gap > 0 ? st.Gap : 100;
                    double dirX, dirY, outX, outY;
                    // Across stairs run along X with the sign from FirstSide and face out along Y
                    // by Dir. Other stairs run along Y by Dir and face out along X opposite to
                    // FirstSide.
                    if (st.Across)
                    {
                        dirX = st.FirstSide < 0 ? -1 : 1; dirY = 0;
                        outX = 0; outY = st.Dir;
                    }
                    else
                    {
                        dirX = 0; dirY = st.Dir;
                        outX = -st.FirstSide; outY = 0;
                    }
                    // The run direction is turned into quarter turns: +X is 0, +Y is 1, -X is 2,
                    // and anything else, -Y included, is 3.
                    r.SRot = dirX > 0 ? 0 : dirY > 0 ? 1 : dirX < 0 ? 2 : 3;
                    // Mirroring uses the sign of the cross product dir×out. For example, dir (1,0)
                    // with out (0,1) gives 1, which is not mirrored; out (0,-1) gives -1, which is
                    // mirrored.
                    r.SMir = (-dirY * outX + dirX * outY) <= 0;

                    // The stair box is trimmed back from room boxes it slightly overlaps. Overlaps
                    // at or below MissTerr on either axis are ignored, and only an overlap of at
                    // most 300 is cut.
                    foreach (var b in fp.Floors[i].Boxes)
                    {
                        var ox = Math.Min(r.X1, b.X1) - Math.Max(r.X0, b.X0);
                        var oy = Math.Min(r.Y1, b.Y1) - Math.Max(r.Y0, b.Y0);
                        if (ox <= MissTerr || oy <= MissTerr) continue;
                        // Cutting along X only when that overlap is the thinner one keeps the trim
                        // across the narrow side. For example, stair X 0..3000 and a box at X
                        // 2800..5000 with a Y overlap of 1000 sets r.X1 to 2800.
                        if (ox <= 300 && ox < oy)
                        {
                            if (b.X0 > r.X0 && b.X0 < r.X1) r.X1 = b.X0;
                            else if (b.X1 > r.X0 && b.X1 < r.X1) r.X0 = b.X1;
                        }
                        else if (oy <= 300)
                        {
                            if (b.Y0 > r.Y0 && b.Y0 < r.Y1) r.Y1 = b.Y0;
                            else if (b.Y1 > r.Y0 && b.Y1 < r.Y1) r.Y0 = b.Y1;
                        }
                    }
                    // The key is built after trimming, so stairs link across floors by their
                    // trimmed corner.
                    var key = "THANG" + Math.Round(r.X0) + "," + Math.Round(r.Y0);
                    if (!linkOf.TryGetValue(key, out int ln0)) { ln0 = r.Id; linkOf[key] = ln0; }
                    r.Link = ln0;
                    fp.Floors[i].Boxes.Add(r);
                }

                // CUATM openings are not carried over into the free plan.
                foreach (var op in f.Opens.Where(z => z.Kind != "CUATM"))
                    fp.Floors[i].Opens.Add(FreeOpenOf(op));
            }
            return fp;
        }

        /// <summary>
        /// Tests membership in a fixed set of kind codes; any other string, null included, gives
        /// false.
        /// </summary>
        public static bool IsAir(string k) =>
            k == "SAN" || k == "SANSAU" || k == "BAL" || k == "GT" || k == "STHUONG" || k == "PHOI" || k == "THONG" || k == "HIEN";

        static bool IsCirc(string k) =>
            k == "HALL" || k == "SHC" || k == "COR" || k == "KHACH" || k == "XE" || k == "ANBEP" || k == "AN";

        /// <summary>
        /// Unknown codes are returned unchanged, so a null code gives null.
        /// </summary>
        public static string VnName(string k)
        {
            switch (k)
            {
                case "SAN": return "Sân trước"; case "SANSAU": return "Sân sau"; case "XE": return "Để xe"; case "KHACH": return "Phòng khách";
                case "HALL": return "Sảnh"; case "SHC": return "Sinh hoạt chung"; case "THANG": return "Cầu thang"; case "COR": return "Hành lang";
                case "WC": return "WC"; case "WCR": return "WC riêng"; case "GT": return "Giếng trời"; case "AN": return "Phòng ăn";
                case "BEP": return "Bếp"; case "ANBEP": return "Bếp + ăn"; case "PN": return "Phòng ngủ"; case "BAL": return "Ban công";
                case "THO": return "Phòng thờ"; case "STHUONG": return "Sân thượng"; case "PHOI": return "Sân phơi"; case "GIAT": return "Giặt";
                case "KHO": return "Kho"; case "GARA": return "Gara ô tô"; case "TM": return "Thang máy"; case "THONG": return "Thông tầng";
                case "HIEN": return "Hiên"; case "TRONG": return "Trống"; default: return k;
            }
        }

        /// <summary>
        /// The pair is put in ordinal order first, so the lookup is symmetric: Open("THANG","HALL")
        /// becomes "HALL|THANG" and gives true. A true result means RowX puts no wall between the
        /// two cells. Any pair not listed gives false.
        /// </summary>
        static bool Open(string a, string b, PgOpt o)
        {
            if (string.CompareOrdinal(a, b) > 0) { var t = a; a = b; b = t; }
            var key = a + "|" + b;
            switch (key)
            {
                case "KHACH|XE":
                case "KHACH|THANG":
                case "COR|KHACH":
                case "HALL|KHACH":
                case "HALL|THANG":
                case "COR|HALL":
                case "SHC|THANG":
                case "ANBEP|THANG":
                case "THANG|XE":
                case "THANG|THANG":
                case "ANBEP|ANBEP":
                case "HALL|HALL":
                case "AN|THANG":
                case "AN|AN":
                case "SHC|SHC":
                case "COR|SHC":
                case "HALL|SHC":
                case "COR|THANG":
                case "ANBEP|COR":
                case "AN|COR":
                case "COR|COR":
                case "KHACH|KHACH":
                case "AN|KHACH":
                case "ANBEP|KHACH":
                case "ANBEP|HALL":
                case "AN|HALL":
                    return true;
                case "AN|BEP":
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Returns n+1 X boundaries from 0 to W, or null when the cells cannot fit. Fixed-width
        /// cells keep W, and auto cells share what is left after the side insets and the walls
        /// needed between neighbours.
        /// </summary>
        static double[] RowX(List<Cs> cs, double W, double side, PgOpt o)
        {
            int n = cs.Count;
            var xs = new double[n + 1];
            xs[0] = 0; xs[n] = W;
            double mid = 0, w = 0;
            int auto = 0;
            for (int k = 0; k + 1 < n; k++) if (!Open(cs[k].K, cs[k + 1].K, o)) mid += o.Ti;
            foreach (var v in cs) { if (v.W > 0) w += v.W; else auto++; }
            double rem = W - 2 * side - mid - w;
            // With no auto cell to absorb the rest, the fixed widths must match within 1 mm.
            if (auto == 0 && Math.Abs(rem) > 1) return null;
            double each = auto > 0 ? rem / auto : 0;
            double x = side;
            for (int k = 0; k < n; k++)
            {
                double a = cs[k].W > 0 ? cs[k].W : each;
                if (a < cs[k].Min - 1) return null;
                x += a;
                if (k + 1 < n)
                {
                    bool wall = !Open(cs[k].K, cs[k + 1].K, o);
                    // An inner boundary sits at the middle of a wall and is snapped to 5 mm. For
                    // example, W=5000, side=110, Ti=110 and two auto walled cells give each=2335,
                    // so the boundary is round((2445+55)/5)*5=2500.
                    xs[k + 1] = Math.Round((wall ? x + o.Ti / 2 : x) / 5) * 5;
                    if (wall) x += o.Ti;
                }
            }
            return xs;
        }

        /// <summary>
        /// Sets how much wall thickness the bands on either side of one boundary give up. At an
        /// outer edge (null neighbour) the band loses Ti if Out, else To. Two Out bands lose
        /// nothing. Between an indoor and an Out band the indoor band takes the full To. Two indoor
        /// bands split Ti in half.
        /// </summary>
        static void Ded(Band a, Band b, PgOpt o, out double da, out double db)
        {
            da = 0; db = 0;
            if (a == null) { db = b.Out ? o.Ti : o.To; return; }
            if (b == null) { da = a.Out ? o.Ti : o.To; return; }
            if (a.Out && b.Out) return;
            if (!a.Out && b.Out) { da = o.To; return; }
            if (a.Out && !b.Out) { db = o.To; return; }
            da = o.Ti / 2; db = o.Ti / 2;
        }

        /// <summary>
        /// Fits band depths, each offset by its wall allowance, into length L. It starts from the
        /// targets and returns null if the minimums exceed L by more than 1. The leftover is
        /// returned in miss: positive is space unfilled and negative is overfull. An empty list
        /// returns miss=L.
        /// </summary>
        static double[] Distribute(List<Band> bands, double L, double[] ded, out double miss)
        {
            int n = bands.Count;
            var r = new double[n];
            miss = 0;
            if (n == 0) { miss = L; return r; }
            var mn = new double[n]; var mx = new double[n];
            double st = 0, smn = 0, smx = 0;
            for (int i = 0; i < n; i++)
            {
                r[i] = bands[i].Tgt + ded[i];
                mn[i] = bands[i].Min + ded[i]; mx[i] = bands[i].Max + ded[i];
                st += r[i]; smn += mn[i]; smx += mx[i];
            }
            if (smn > L + 1) return null;
            double diff = L - st;
            // Up to 20 rounds share the remaining difference in proportion to Wt×room, each capped
            // by its room. For example, with weights 1, rooms 1000 and 500 and diff 1000, the
            // bands get 666.7 and 333.3 in one pass.
            for (int it = 0; it < 20 && Math.Abs(diff) > 0.5; it++)
            {
                double pool = 0;
                for (int i = 0; i < n; i++) pool += bands[i].Wt * (diff > 0 ? mx[i] - r[i] : r[i] - mn[i]);
                // With no room left, or all weights zero, the loop stops and the rest goes to
                // miss.
                if (pool < 1e-6) break;
                double used = 0;
                for (int i = 0; i < n; i++)
                {
                    double room = diff > 0 ? mx[i] - r[i] : r[i] - mn[i];
                    double d = diff * bands[i].Wt * room / pool;
                    if (diff > 0) d = Math.Min(d, room); else d = Math.Max(d, -room);
                    r[i] += d; used += d;
                }
                diff -= used;
            }
            miss = diff;
            return r;
        }

        /// <summary>
        /// Returns null, with a reason in notes, when a band cannot fit; otherwise it returns the
        /// built floor and a penalty in pen. Front bands fill 0..yCore and rear bands fill from the
        /// core end to o.D. Core bands take their target depths, not a distributed share.
        /// </summary>
        static PgFloor Build(FloorSpec fs, PgOpt o, double yCore, double coreLen, bool mirror, int entry, out double pen, List<string> notes)
        {
            pen = 0;
            var f = new PgFloor { Level = fs.Level, Title = fs.Title, Height = fs.Height };
            var bs = new List<Band>();
            bs.AddRange(fs.Front); bs.AddRange(fs.Core); bs.AddRange(fs.Rear);
            int nb = bs.Count;
            var ded = new double[nb];
            // Loops over nb+1 boundaries, both outer edges included, and adds each boundary's
            // share to the band before and the band after it.
            for (int i = 0; i <= nb; i++)
            {
                Ded(i > 0 ? bs[i - 1] : null, i < nb ? bs[i] : null, o, out double a, out double b);
                if (i > 0) ded[i - 1] += a;
                if (i < nb) ded[i] += b;
            }
            int nf = fs.Front.Count, nc = fs.Core.Count;
            var dF = ded.Take(nf).ToArray();
            var dR = ded.Skip(nf + nc).ToArray();
            var fJob = Distribute(fs.Front, yCore, dF, out double mf);
            var rJob = Distribute(fs.Rear, o.D - yCore - coreLen, dR, out double mr);
            // The note gives the minimum depth needed against the depth available on each failing
            // side, followed by the band ids.
            if (fJob == null || rJob == null)
            {
                double need = 0, need2 = 0;
                for (int i = 0; i < nf; i++) need += fs.Front[i].Min + dF[i];
                for (int i = 0; i < fs.Rear.Count; i++) need2 += fs.Rear[i].Min + dR[i];
                notes.Add((fJob == null ? "trước thang cần " + Math.Round(need) + " có " + Math.Round(yCore) : "")
                        + (rJob == null ? " sau thang cần " + Math.Round(need2) + " có " + Math.Round(o.D - yCore - coreLen) : "")
                        + " [" + string.Join(",", bs.Select(x => x.Id).ToArray()) + "]");
                return null;
            }
            // A leftover over 50 mm adds 1 penalty per 100 mm (250 mm adds 2.5). A shortage also
            // rejects the floor, while a surplus is kept.
            if (Math.Abs(mf) > 50) { pen += Math.Abs(mf) / 100; notes.Add(fs.Title + ": phần trước thang " + (mf > 0 ? "thừa " : "thiếu ") + Math.Round(Math.Abs(mf)) + " mm"); if (mf < 0) return null; }
            // Without rear bands, the core has to end at the back wall within 1 mm.
            if (fs.Rear.Count == 0 && Math.Abs(mr) > 1) { notes.Add(fs.Title + ": lõi không sát tường sau"); return null; }
            if (Math.Abs(mr) > 50) { pen += Math.Abs(mr) / 100; notes.Add(fs.Title + ": phần sau thang " + (mr > 0 ? "thừa " : "thiếu ") + Math.Round(Math.Abs(mr)) + " mm"); if (mr < 0) return null; }

            var ys = new List<double> { 0 };
            double y = 0;
            // Front boundaries are snapped to 50 mm, except the last, which is forced to yCore
            // exactly.
            for (int i = 0; i < nf; i++) { y += fJob[i]; ys.Add(i == nf - 1 ? yCore : Math.Round(y / 50) * 50); }
            if (nf == 0) ys[0] = 0;
            y = yCore;
            var cortg = new double[nc];
            // The core depth is target plus Ti, and the last core band adds CoreExt. With no rear
            // bands the last boundary is set to o.D.
            for (int i = 0; i < nc; i++) { cortg[i] = fs.Core[i].Tgt + o.Ti + (i == nc - 1 ? CoreExt(fs, o) : 0); y += cortg[i]; ys.Add(i == nc - 1 && fs.Rear.Count == 0 ? o.D : y); }
            // Rear boundaries are snapped to 50 mm, and the last is forced to o.D.
            for (int i = 0; i < rJob.Length; i++) { y += rJob[i]; ys.Add(i == rJob.Length - 1 ? o.D : Math.Round(y / 50) * 50); }

            for (int bi = 0; bi < nb; bi++)
            {
                var b = bs[bi];
                // An Out band is inset by Ti from both side walls, and other bands by To.
                double side = b.Out ? o.Ti : o.To;
                var xs = RowX(b.Cells, o.W, side, o);
                if (xs == null) { notes.Add(fs.Title + ": dải " + b.Id + " không đủ rộng"); return null; }
                for (int s = 0; s < b.Cells.Count; s++)
                {
                    double x0 = xs[s], x1 = xs[s + 1];
                    // Mirroring reflects the cell about the plot width, swapping its edges.
                    if (mirror) { double t = o.W - x1; x1 = o.W - x0; x0 = t; }
                    var cell = new PgCell(b.Cells[s].K, x0, ys[bi], x1, ys[bi + 1]);
                    cell.Band = bi; cell.Slot = s;
                    if (b.Out) cell.Air = true;
                    if (b.Cells[s].E) cell.Ext = true;
                    if (b.Cells[s].U) { cell.Under = true; cell.Name = cell.Kind == "WC" ? "WC gầm thang" : cell.Name + " gầm thang"; }
                    f.Cells.Add(cell);
                }
            }
            // Cells are merged before Walls, Nets and Name are called, so those steps are handed
            // the merged list.
            f.BandY = ys.ToArray();
            MergeCells(f.Cells);
            Walls(f, o, entry);
            Nets(f, o);
            Name(f);
            return f;
        }

        /// <summary>
        /// A point counts only when it is strictly inside a wall shrunk by 5 mm on each side, so
        /// points on wall faces do not count.
        /// </summary>
        static bool InWallAt(PgFloor f, double x, double y)
            => f.Walls.Any(w => x > w.X0 + 5 && x < w.X1 - 5 && y > w.Y0 + 5 && y < w.Y1 - 5);

        /// <summary>
        /// True when two cells share an edge within 1 mm, the edge is at least 600 long, and the
        /// walls on that line leave a gap of at least 600. A vertical contact is tested before a
        /// horizontal one.
        /// </summary>
        static bool OpenEdge(PgFloor f, PgCell a, PgCell b)
        {
            bool v = Math.Abs(a.X1 - b.X0) < 1 || Math.Abs(b.X1 - a.X0) < 1;
            bool h = Math.Abs(a.Y1 - b.Y0) < 1 || Math.Abs(b.Y1 - a.Y0) < 1;
            double sl, lo, hi;
            if (v) { sl = Math.Abs(a.X1 - b.X0) < 1 ? a.X1 : a.X0; lo = Math.Max(a.Y0, b.Y0); hi = Math.Min(a.Y1, b.Y1); }
            else if (h) { sl = Math.Abs(a.Y1 - b.Y0) < 1 ? a.Y1 : a.Y0; lo = Math.Max(a.X0, b.X0); hi = Math.Min(a.X1, b.X1); }
            else return false;
            if (hi - lo < 600) return false;
            var spans = new List<double[]>();
            foreach (var w in f.Walls)
            {
                bool on = v ? (sl >= w.X0 - 1 && sl <= w.X1 + 1) : (sl >= w.Y0 - 1 && sl <= w.Y1 + 1);
                if (!on) continue;
                double l = Math.Max(lo, v ? w.Y0 : w.X0), h2 = Math.Min(hi, v ? w.Y1 : w.X1);
                if (h2 > l) spans.Add(new[] { l, h2 });
            }
            // Sweeps the wall spans sorted by start to find the widest uncovered gap. For example,
            // an edge 0..3000 with walls 0..1000 and 1500..3000 leaves gaps of 500 and 0, which
            // gives false.
            double cur = lo, freeSpan = 0;
            foreach (var s in spans.OrderBy(c => c[0]))
            {
                if (s[0] > cur) freeSpan = Math.Max(freeSpan, s[0] - cur);
                cur = Math.Max(cur, s[1]);
            }
            freeSpan = Math.Max(freeSpan, hi - cur);
            return freeSpan >= 600;
        }

        /// <summary>
        /// Returns the first problem as a message, or null when the floor passes. It does a
        /// breadth-first walk from cells that have a CUACHINH or CUON opening on their CB side.
        /// With none of those it starts from stair cells, and then from KHACH cells.
        /// </summary>
        static string Invalid(PgFloor f, PgOpt o)
        {
            var starts = f.Cells.Where(c => f.Opens.Any(q => (q.Kind == "CUACHINH" || q.Kind == "CUON") && q.CB == c)).ToList();
            if (starts.Count == 0) starts = f.Cells.Where(c => c.Kind == "THANG").ToList();
            if (starts.Count == 0) starts = f.Cells.Where(c => c.Kind == "KHACH").ToList();
            var seen = new HashSet<PgCell>(starts);
            var queue = new Queue<PgCell>(starts);
            while (queue.Count > 0)
            {
                var a = queue.Dequeue();
                foreach (var b in f.Cells)
                {
                    // GT and THONG cells are never entered, so they cannot be used to reach other
                    // rooms.
                    if (seen.Contains(b) || b.Kind == "GT" || b.Kind == "THONG") continue;
                    // Openings of kind SO or SOWC do not count as a way through; any other opening
                    // joining the two cells does, in either direction.
                    bool direct = f.Opens.Any(p => p.Kind != "SO" && p.Kind != "SOWC"
                        && ((p.CA == a && p.CB == b) || (p.CA == b && p.CB == a)));
                    bool through = OpenEdge(f, a, b);
                    if (!direct && !through) continue;
                    seen.Add(b);
                    queue.Enqueue(b);
                }
            }
            // Unreached cells of the listed kinds are not reported.
            var miss = f.Cells.FirstOrDefault(c => !seen.Contains(c)
                && c.Kind != "GT" && c.Kind != "THONG" && c.Kind != "TM" && c.Kind != "SAN" && c.Kind != "SANSAU" && c.Kind != "TRONG");
            if (miss != null) return "không tới được " + VnName(miss.Kind);
            // An Ext cell has to touch a non-Ext cell of the same kind.
            var ex = f.Cells.FirstOrDefault(c => c.Ext
                && !f.Cells.Any(m => !ReferenceEquals(m, c) && !m.Ext && m.Kind == c.Kind && Touch(c, m)));
            if (ex != null) return "phần nối " + VnName(ex.Kind) + " không liền phòng chính";
            // Each TM cell needs a CUATM opening on either side.
            if (f.Cells.Any(c => c.Kind == "TM" && !f.Opens.Any(q2 => q2.Kind == "CUATM" && (q2.CB == c || q2.CA == c))))
                return "thang máy không có cửa";
            var st = f.Stair;
            if (st != null)
            {
                var pts = new List<double[]>();
                // The first two points give the direction at one end of the stair and the last two
                // give the other end.
                StairLines(st, pts);
                if (pts.Count >= 2)
                {
                    // Probes 450 back from the end point against the run direction; stair kinds 0
                    // and 1 also probe flight/2+450 to each side. A probe passes if none of 12
                    // samples along its segment is inside a wall, and it lands in a cell of a
                    // WalkKinds kind, or in a stair cell when Arrive is at least 400.
                    Func<double[], double[], bool> landing = (pt, dir) =>
                    {
                        double len = Math.Sqrt(dir[0] * dir[0] + dir[1] * dir[1]);
                        // An end with almost no direction is treated as having a landing.
                        if (len < 1) return true;
                        double ux = dir[0] / len, uy = dir[1] / len;
                        var probes = new List<double[]> { new[] { pt[0] - ux * 450, pt[1] - uy * 450 } };
                        if (st.Kind == 0 || st.Kind == 1)
                        {
                            double beyond = st.Flight / 2 + 450;
                            probes.Add(new[] { pt[0] - uy * beyond, pt[1] + ux * beyond });
                            probes.Add(new[] { pt[0] + uy * beyond, pt[1] - ux * beyond });
                        }
                        foreach (var p2 in probes)
                        {
                            bool through = true;
                            for (int s = 1; s <= 12 && through; s++)
                            {
                                double u = s / 12.0;
                                if (InWallAt(f, pt[0] + (p2[0] - pt[0]) * u, pt[1] + (p2[1] - pt[1]) * u)) through = false;
                            }
                            if (!through) continue;
                            var host = f.Cells.FirstOrDefault(c2 => p2[0] >= c2.NX0 - 1 && p2[0] <= c2.NX1 + 1
                                && p2[1] >= c2.NY0 - 1 && p2[1] <= c2.NY1 + 1);
                            if (host != null && (WalkKinds.Contains(host.Kind)
                                || (host.Kind == "THANG" && st.Arrive >= 400))) return true;
                        }
                        return false;
                    };
                    var a0 = pts[0]; var a1 = pts[1];
                    var b0 = pts[pts.Count - 1]; var b1 = pts[pts.Count - 2];
                    // A set Top flag skips the first-end check, and a set Bottom flag skips the
                    // last-end check.
                    if (!st.Top && !landing(a0, new[] { a1[0] - a0[0], a1[1] - a0[1] }))
                        return "chân thang không có sàn bước lên";
                    if (!st.Bottom && !landing(b0, new[] { b1[0] - b0[0], b1[1] - b0[1] }))
                        return "đầu thang không có sàn bước xuống";
                }
            }
            return null;
        }

        /// <summary>
        /// Repeatedly joins two cells of the same listed kind, neither under the stair, when b
        /// starts at a's Y1 with the same X span within 1 mm. Cell a grows to b's Y1 and b is
        /// removed. The scan restarts after each merge, so chains of three or more cells join into
        /// one.
        /// </summary>
        static void MergeCells(List<PgCell> cells)
        {
            bool ch = true;
            while (ch)
            {
                ch = false;
                for (int i = 0; i < cells.Count && !ch; i++)
                    for (int j = 0; j < cells.Count && !ch; j++)
                    {
                        if (i == j) continue;
                        var a = cells[i]; var b = cells[j];
                        if (a.Kind != b.Kind) continue;
                        if (!(a.Kind == "COR" || a.Kind == "THANG" || a.Kind == "KHACH" || a.Kind == "ANBEP" || a.Kind == "TM"
                            || a.Kind == "SHC" || a.Kind == "STHUONG" || a.Kind == "HALL" || a.Kind == "AN" || a.Kind == "THO")) continue;
                        if (a.Under || b.Under) continue;
                        if (Math.Abs(a.X0 - b.X0) < 1 && Math.Abs(a.X1 - b.X1) < 1 && Math.Abs(a.Y1 - b.Y0) < 1)
                        {
                            a.Y1 = b.Y1; a.NY1 = b.Y1;
                            cells.RemoveAt(j);
                            ch = true;
                        }
                    }
            }
        }
    }
}
