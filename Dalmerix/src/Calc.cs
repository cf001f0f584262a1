/*
 * Turns foundation parameter dictionaries into bar schedules and concrete/formwork quantities, and
 * turns a member's design text fields into numbered dictionary keys. Run picks a builder by type
 * string: pad (Don), strip (Bang), pile cap (Coc), tie beam (Giang), precast pile (CocBT), or the
 * beam and body calculators. Each builder here adds Bar entries through MkBar and Part entries,
 * then ends in Finish, which filters, numbers and totals them. Lists such as spans, tie-beam runs
 * and design entries live in the same dictionary under indexed keys (sp0, _g0s1, bs2t). Readers
 * and writers of those keys have to agree on the layout. Warnings runs geometric and anchorage
 * checks over the same keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace TorvoLia {
public static class Calc {
  /// <summary>
  /// Numbers are parsed and formatted with the invariant culture, so a decimal point is always '.'
  /// whatever the machine's culture.
  /// </summary>
  public static readonly CultureInfo IC = CultureInfo.InvariantCulture;
  /// <summary>
  /// Quadratic in d: d = 10 gives 0.617 and d = 20 gives 2.468.
  /// </summary>
  public static double Kgm(double d) { return 0.00617 * d * d; }
  /// <summary>
  /// Counts bars laid at spacing s across a span, with one bar at each end, and never fewer than
  /// two. The 1e-9 nudge keeps exact multiples from flooring one short: 3000/200 gives 15 + 1 = 16,
  /// not 15. Span 1000 at 300 gives floor(3.33) + 1 = 4, and span 100 at 300 is raised from 1 to 2.
  /// </summary>
  public static int Cnt(double span, double s) {
    // A zero or negative span or spacing gives 0 bars, and Finish later drops such entries.
    if (span <= 0 || s <= 0) return 0;
    return Math.Max(2, (int)Math.Floor(span / s + 1e-9) + 1);
  }
  /// <summary>
  /// Places n points evenly from -span/2 to +span/2, centred on zero. For span 600 and n = 4 this
  /// gives -300, -100, 100, 300.
  /// </summary>
  public static double[] Spread(double span, int n) {
    // A single point (or n ≤ 0) collapses to the centre, which avoids dividing by n - 1 = 0.
    if (n <= 1) return new[] { 0.0 };
    var a = new double[n]; for (int i = 0; i < n; i++) a[i] = -span/2 + i*span/(n-1); return a;
  }
  /// <summary>
  /// Like Spread but between arbitrary ends a and b, inclusive. For a = 0, b = 90, n = 4 this gives
  /// 0, 30, 60, 90.
  /// </summary>
  public static double[] Range(double a, double b, int n) {
    if (n <= 0) return new double[0];
    // One point sits at the midpoint and no points give an empty array, so the division by n - 1
    // below needs n ≥ 2.
    if (n == 1) return new[] { (a + b) / 2 };
    var r = new double[n];
    for (int i = 0; i < n; i++) r[i] = a + i * (b - a) / (n - 1);
    return r;
  }
  /// <summary>
  /// Rounds with Math.Round's default midpoint-to-even rule (2.5 becomes 2, 3.5 becomes 4), then
  /// removes duplicates and sorts ascending.
  /// </summary>
  public static double[] Uniq(IEnumerable<double> a) { return a.Select(v => Math.Round(v)).Distinct().OrderBy(v => v).ToArray(); }
  /// <summary>
  /// Uses the same rounding as Uniq and invariant formatting, so 12.5 prints as "12" and 13.5 as
  /// "14". All labels in this file use it.
  /// </summary>
  public static string I(double v) { return Math.Round(v).ToString(IC); }
  /// <summary>
  /// Divides by 1000. Every Part dimension passes through it, while volumes given directly as V use
  /// their own 1e6 or 1e9 divisors.
  /// </summary>
  static double mm(double v) { return v / 1000.0; }
  /// <summary>
  /// Single factory for bar entries: it normalises the shape, computes the cut length from the type
  /// code, then adds splices when the length exceeds the global Lmax.
  /// </summary>
  static Bar MkBar(string key, string name, double d, string type, double[] dims, double n, string lab) {
    // Dimensions are rounded to whole numbers before any shape or length logic, so the stored Dims
    // and Len agree with what is printed.
    var ds = dims.Select(v => (int)Math.Round(v)).ToArray();
    if ((type == "U" || type == "Un") && ds.Length == 3) {
      if (ds[0] <= 0 || ds[2] <= 0) {
        if (ds[0] > 0 || ds[2] > 0) { type = "L"; ds = new[] { ds[1], Math.Max(ds[0], ds[2]) }; }
        else { type = "I"; ds = new[] { ds[1] }; }
      }
    }
    // Length by type: O = closed loop 2(w+h) plus two hooks of max(75, 10d), so d = 8 with 200×400
    // gives 1200 + 160 = 1360. S = one dimension plus two hooks. R = loop perimeter plus one
    // Tcvn.Lap(d). P = given perimeter plus one lap. V = first two dims only, because the third
    // holds an angle in CocBT. Any other type is the sum of its dims.
    double len = type == "O" ? 2 * (ds[0] + ds[1]) + 2 * Math.Max(75, 10 * d) :
                 type == "S" ? ds[0] + 2 * Math.Max(75, 10 * d) :
                 type == "R" ? 2 * (ds[0] + ds[1]) + Tcvn.Lap(d) : type == "P" ? ds[0] + Tcvn.Lap(d) : type == "V" ? ds[0] + ds[1] : ds.Sum();
    int nl = 0;
    // Shapes O and S are never spliced. A bar of 25000 with Lmax 11700 needs ceil(2.14) - 1 = 2
    // splices, and each adds one Tcvn.Lap(d). The splice count is taken from the length before
    // laps are added.
    if (type != "O" && type != "S" && len > Ctx.G("Lmax")) {
      nl = (int)Math.Ceiling(len / Ctx.G("Lmax")) - 1;
      len += nl * Tcvn.Lap(d);
    }
    // D is truncated to an int, Len is rounded, and N is rounded and clamped at 0. A negative
    // count therefore yields N = 0, and Finish removes the bar.
    return new Bar { Key = key, Name = name, D = (int)d, Type = type, Dims = ds, Len = (int)Math.Round(len), N = Math.Max(0, (int)Math.Round(n)), Nl = nl, Lab = lab };
  }
  /// <summary>
  /// Diameter-and-spacing label, for example d = 12, s = 150 gives "Ø12a150". LabN instead gives
  /// count then diameter, "4Ø16".
  /// </summary>
  static string Lab(double d, double s) { return "Ø" + I(d) + "a" + I(s); }
  public static string LabN(double n, double d) { return I(n) + "Ø" + I(d); }

  /// <summary>
  /// One collinear chain of tie-beam segments. S holds segment lengths and G the gaps between
  /// neighbours, so G has one entry fewer than S. Len is the overall length including gaps.
  /// </summary>
  public class GRun { public List<double> S = new List<double>(); public List<double> G = new List<double>(); public double Len { get { return S.Sum() + G.Sum(); } } }
  /// <summary>
  /// Separators accepted between entries of every design list. SyncSpans splits the "hsp" list on
  /// the same three characters.
  /// </summary>
  static readonly char[] ListSep = new[] { ' ', ',', ';' };
  /// <summary>
  /// Builds the column starter bar layout in the footing neck: X and Y coordinates, plus the
  /// perimeter points that receive a bar.
  /// </summary>
  public static NeckB Neck(Dictionary<string, double> p) {
    // Inset of bar centres from the column face: global c, plus tie diameter dd, plus half the bar
    // diameter dc.
    double x0 = Ctx.G("c") + p["dd"] + p["dc"] / 2;
    // At least two bars per side, so the first and last rows of the grid never coincide.
    int nx = Math.Max(2, (int)p["nX"]), ny = Math.Max(2, (int)p["nY"]);
    double ex = p.ContainsKey("ex") ? p["ex"] : 0, ey = p.ContainsKey("ey") ? p["ey"] : 0;
    // Eccentricities ex and ey shift the whole layout. They default to 0 when the key is absent,
    // unlike bc, hc, dd, dc, nX and nY, which must be present.
    var pX = Spread(p["bc"] - 2 * x0, nx).Select(v => v + ex).ToArray();
    var pY = Spread(p["hc"] - 2 * x0, ny).Select(v => v + ey).ToArray();
    var pts = new List<double[]>();
    // Full top and bottom rows are added first, then only the two end columns of the interior
    // rows. N is therefore 2·nx + 2·(ny-2); nx = ny = 3 gives 8.
    foreach (double x in pX) { pts.Add(new[] { x, pY[0] }); pts.Add(new[] { x, pY[ny - 1] }); }
    for (int j = 1; j < ny - 1; j++) { pts.Add(new[] { pX[0], pY[j] }); pts.Add(new[] { pX[nx - 1], pY[j] }); }
    return new NeckB { Xs = pX, Ys = pY, Pts = pts, N = pts.Count };
  }
  /// <summary>
  /// Pile centre positions relative to the cap centre. Pattern 1 is a three-pile triangle, pattern
  /// 2 is four corners plus the centre, and any other value gives a grid.
  /// </summary>
  public static List<double[]> PilePos(Dictionary<string, double> p) {
    double sx = p["sx"], sy = p["sy"];
    if (p["pat"] == 1) return new List<double[]> { new[] { -sx/2, -sy/2 }, new[] { sx/2, -sy/2 }, new[] { 0.0, sy/2 } };
    if (p["pat"] == 2) return new List<double[]> { new[] { -sx/2, -sy/2 }, new[] { sx/2, -sy/2 }, new[] { sx/2, sy/2 }, new[] { -sx/2, sy/2 }, new[] { 0.0, 0.0 } };
    // The grid is row-major in y and centred on the origin: nx = 2 with sx = 900 gives x = -450
    // and 450. Counts are floored at 1.
    int nx = Math.Max(1, (int)p["nx"]), ny = Math.Max(1, (int)p["ny"]);
    var pos = new List<double[]>();
    for (int i = 0; i < ny; i++) for (int j = 0; j < nx; j++) pos.Add(new[] { (j - (nx - 1) / 2.0) * sx, (i - (ny - 1) / 2.0) * sy });
    return pos;
  }
  /// <summary>
  /// Public entry point to MkBar, so other classes get the same shape normalisation and splice
  /// logic.
  /// </summary>
  public static Bar Bar(string key, string name, double d, string type, double[] dims, double n, string lab) { return MkBar(key, name, d, type, dims, n, lab); }
  /// <summary>
  /// Public entry point to Finish for results assembled outside this file.
  /// </summary>
  public static Res Done(Res r) { return Finish(r); }
  /// <summary>
  /// Reads spans from nSp and sp0, sp1, …. A missing or sub-1 nSp yields a single 4000 span, and a
  /// missing individual sp key also defaults to 4000. nSp is truncated to an int.
  /// </summary>
  public static double[] SpansOf(Dictionary<string, double> p) {
    double n;
    if (!p.TryGetValue("nSp", out n) || n < 1) return new[] { 4000.0 };
    var sp = new double[(int)n];
    for (int i = 0; i < sp.Length; i++) { double v; sp[i] = p.TryGetValue("sp" + i, out v) ? v : 4000.0; }
    return sp;
  }
  public static void SetSpans(Dictionary<string, double> p, double[] sp) {
    // Removes every sp<digit> key first, so a shorter list does not leave stale spans from an
    // earlier, longer one. Keys such as "spx" are kept because the third character must be a
    // digit.
    foreach (var k in p.Keys.Where(k => k.StartsWith("sp") && k.Length > 2 && Char.IsDigit(k[2])).ToList()) p.Remove(k);
    p["nSp"] = sp.Length; for (int i = 0; i < sp.Length; i++) p["sp" + i] = sp[i];
  }
  /// <summary>
  /// Copies a member's text fields into numeric keys. Columns, slabs and walls use their own Sync,
  /// and other non-beam types are left untouched. For beams it rebuilds spans, then optional
  /// per-span heights, then design entries.
  /// </summary>
  public static void SyncSpans(Mong it) {
    if (it.Type == "cot") { ColShop.Sync(it); return; }
    if (it.Type == "san") { SlabShop.Sync(it); return; }
    if (it.Type == "vach") { WallShop.Sync(it); return; }
    if (!Defs.IsBeam(it.Type)) return;
    // An empty or unparsable span list falls back to one 4000 span, so the later loops always have
    // nSpan ≥ 1.
    var sp = Views.ParseSp(it.TS("spans")); if (sp.Length == 0) sp = new[] { 4000.0 };
    SetSpans(it.P, sp);
    // Old hh keys are cleared first. A span whose entry is removed, non-positive or unparsable
    // ends up with no hh key at all.
    foreach (var k in it.P.Keys.Where(k => k.StartsWith("hh") && k.Length > 2 && Char.IsDigit(k[2])).ToList()) it.P.Remove(k);
    var hh = (it.TS("hsp") ?? "").Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
    // Heights are matched to spans by position. Extra height entries beyond the span count are
    // ignored.
    for (int i = 0; i < hh.Length && i < sp.Length; i++) {
      double v;
      if (Double.TryParse(hh[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0) it.P["hh" + i] = v;
    }
    // Runs after SetSpans because the span count bounds the per-span and per-support loops.
    SyncDesign(it, sp.Length);
  }
  /// <summary>
  /// Trims the text and treats null as empty. Float style with the invariant culture accepts "1.5"
  /// and "1e3" but rejects "1,5".
  /// </summary>
  static bool Num(string s, out double v) { return Double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v); }
  /// <summary>
  /// Removes keys made of the prefix followed by a digit. Because of the digit test, a bare "bs"
  /// key or a count key such as "bsN" is not matched, which is why the N keys are removed
  /// separately.
  /// </summary>
  static void DropKeys(Dictionary<string, double> p, string pre) {
    foreach (var k in p.Keys.Where(k => k.StartsWith(pre) && k.Length > pre.Length && Char.IsDigit(k[pre.Length])).ToList()) p.Remove(k);
  }
  // Sync per-span design strings (cotgoi, daigoi, ...) into numeric P keys.
  static void SyncDesign(Mong it, int nSpan) {
    // Each sync drops every derived key first, so the dictionary reflects only what the text
    // fields currently hold.
    var p = it.P;
    DropKeys(p, "cgl"); DropKeys(p, "cgr"); DropKeys(p, "dzl"); DropKeys(p, "dzr");
    DropKeys(p, "bs"); DropKeys(p, "gd"); DropKeys(p, "gc"); p.Remove("gcN"); p.Remove("bsN");
    DropKeys(p, "hd"); p.Remove("hdN"); DropKeys(p, "vb"); p.Remove("vbN"); DropKeys(p, "dpc"); p.Remove("dpcN");
    DropKeys(p, "dsl"); DropKeys(p, "dsr"); DropKeys(p, "bn"); DropKeys(p, "bd");
    // "cotgoi" holds "l/r" per support. The bound i ≤ nSpan allows one more entry than there are
    // spans. "300/200 0/0" stores cgl0 = 300 and cgr0 = 200, and skips the second entry because l
    // + r is 0.
    var goi = (it.TS("cotgoi")).Split(ListSep, StringSplitOptions.RemoveEmptyEntries);
    for (int i = 0; i < goi.Length && i <= nSpan; i++) {
      var part = goi[i].Split('/');
      double l, r;
      if (part.Length == 2 && Num(part[0], out l) && Num(part[1], out r) && l + r > 0) { p["cgl" + i] = l; p["cgr" + i] = r; }
    }
    // "daigoi" holds one "zl[@sl]/zr[@sr]" entry per span. Both lengths must parse and be ≥ 0, and
    // each spacing is optional and must be positive. "900@100/1200" stores dzl = 900, dzr = 1200
    // and dsl = 100, with no dsr.
    var dai = (it.TS("daigoi")).Split(ListSep, StringSplitOptions.RemoveEmptyEntries);
    for (int i = 0; i < dai.Length && i < nSpan; i++) {
      var part = dai[i].Split('/');
      if (part.Length != 2) continue;
      var a = part[0].Split('@'); var b = part[1].Split('@');
      double zl, zr; if (Num(a[0], out zl) && Num(b[0], out zr) && zl >= 0 && zr >= 0) { p["dzl" + i] = zl; p["dzr" + i] = zr; }
      double sl, sr; if (a.Length == 2 && Num(a[1], out sl) && sl > 0) p["dsl" + i] = sl;
      if (b.Length == 2 && Num(b[1], out sr) && sr > 0) p["dsr" + i] = sr;
    }
    var bot = (it.TS("botsp")).Split(ListSep, StringSplitOptions.RemoveEmptyEntries);
    for (int i = 0; i < bot.Length && i < nSpan; i++) {
      // Lower-casing turns "Ø" into "ø", which is then stripped, so "2xØ20" becomes "2x20" and
      // gives bn = 2, bd = 20. A form without the x, such as "2Ø20", leaves one part and is
      // skipped.
      var part = bot[i].ToLowerInvariant().Replace("ø", "").Split('x');
      double n, d;
      if (part.Length == 2 && Num(part[0], out n) && Num(part[1], out d) && n >= 1 && d > 0) { p["bn" + i] = Math.Round(n); p["bd" + i] = d; }
    }
    var dam = (it.TS("goidam")).Split(ListSep, StringSplitOptions.RemoveEmptyEntries);
    // "goidam" values are per support (i ≤ nSpan) and stored only when positive. Warnings reads
    // gd0 and gd at the last support.
    for (int i = 0; i < dam.Length && i <= nSpan; i++) { double v; if (Num(dam[i], out v) && v > 0) p["gd" + i] = v; }
    int gcn = 0;
    // "daigc" entries are "x/w/n[/name]" and are not tied to spans. The index advances only on
    // accepted entries, so gc0 is the first valid one, and gcN is written only when at least one
    // was accepted.
    foreach (var raw in (it.TS("daigc")).Split(ListSep, StringSplitOptions.RemoveEmptyEntries)) {
      var part = raw.Split('/');
      double x, w, n;
      if (part.Length < 3 || !Num(part[0], out x) || !Num(part[1], out w) || !Num(part[2], out n) || n < 1) continue;
      p["gc" + gcn + "x"] = x; p["gc" + gcn + "w"] = Math.Max(0, w); p["gc" + gcn + "n"] = Math.Round(n);
      // A non-blank fourth field is stored as a numeric hash via BeamCalc.NameHash, since the
      // dictionary holds only doubles.
      if (part.Length > 3 && part[3].Trim().Length > 0) p["gc" + gcn + "h"] = BeamCalc.NameHash(part[3]);
      gcn++;
    }
    if (gcn > 0) p["gcN"] = gcn;
    int bsn = 0;
    // "them" entries look like "T2Ø16:0:1500[:span]". Upper-casing lets lower-case t, b and ø
    // match, and the count and diameter may be separated by X, *, Ø or ×.
    foreach (var raw in (it.TS("them")).Split(ListSep, StringSplitOptions.RemoveEmptyEntries)) {
      var part = raw.Split(':');
      if (part.Length < 3) continue;
      var key = part[0].Trim().ToUpperInvariant();
      if (key.Length < 2 || (key[0] != 'T' && key[0] != 'B')) continue;
      var it2 = key.Substring(1).Split(new[] { 'X', '*', 'Ø', '×' }, StringSplitOptions.RemoveEmptyEntries);
      if (it2.Length != 2) continue;
      double num, dia, a, b;
      // An entry is rejected when the count is below 1, the diameter below 6, or the two positions
      // are less than 50 apart.
      if (!Num(it2[0], out num) || !Num(it2[1], out dia) || num < 1 || dia < 6) continue;
      if (!Num(part[1], out a) || !Num(part[2], out b) || Math.Abs(b - a) < 50) continue;
      double span = 1; if (part.Length > 3) { if (!Num(part[3], out span) || span < 1) span = 1; }
      p["bs" + bsn + "t"] = key[0] == 'T' ? 1 : 0; p["bs" + bsn + "n"] = Math.Round(num); p["bs" + bsn + "d"] = dia;
      // Positions are stored ordered, so a ≤ b regardless of how they were typed.
      p["bs" + bsn + "a"] = Math.Min(a, b); p["bs" + bsn + "b"] = Math.Max(a, b);
      p["bs" + bsn + "l"] = span >= 1.5 ? 2 : 1;
      bsn++;
    }
    if (bsn > 0) p["bsN"] = bsn;
    int hdn = 0;
    // "hadinh" entries are "a/b/z[/l]" with z > 0 and ends at least 50 apart. An optional l that
    // is unparsable or negative becomes 0.
    foreach (var raw in (it.TS("hadinh")).Split(ListSep, StringSplitOptions.RemoveEmptyEntries)) {
      var part = raw.Split('/');
      double a, b, z; double l = 0;
      if (part.Length < 3 || !Num(part[0], out a) || !Num(part[1], out b) || !Num(part[2], out z) || z <= 0) continue;
      if (Math.Abs(b - a) < 50) continue;
      if (part.Length > 3) { if (!Num(part[3], out l) || l < 0) l = 0; }
      p["hd" + hdn + "a"] = Math.Min(a, b); p["hd" + hdn + "b"] = Math.Max(a, b); p["hd" + hdn + "z"] = z; p["hd" + hdn + "l"] = l;
      hdn++;
    }
    if (hdn > 0) p["hdN"] = hdn;
    int vbn = 0;
    // "vaibo" entries are "x/w/NxD[/l[/s]]" with w > 0. The bar field follows the same
    // count/diameter rules as "them", and optional l and s fall back to 0 when invalid.
    foreach (var raw in (it.TS("vaibo")).Split(ListSep, StringSplitOptions.RemoveEmptyEntries)) {
      var part = raw.Split('/');
      double x, w; double l = 0, s = 0;
      if (part.Length < 3 || !Num(part[0], out x) || !Num(part[1], out w) || w <= 0) continue;
      var bar = part[2].ToUpperInvariant().Split(new[] { 'X', '*', 'Ø', '×' }, StringSplitOptions.RemoveEmptyEntries);
      double num, dia;
      if (bar.Length != 2 || !Num(bar[0], out num) || !Num(bar[1], out dia) || num < 1 || dia < 6) continue;
      if (part.Length > 3) { if (!Num(part[3], out l) || l < 0) l = 0; }
      if (part.Length > 4) { if (!Num(part[4], out s) || s < 0) s = 0; }
      p["vb" + vbn + "x"] = x; p["vb" + vbn + "w"] = w; p["vb" + vbn + "n"] = Math.Round(num); p["vb" + vbn + "d"] = dia;
      p["vb" + vbn + "l"] = l; p["vb" + vbn + "s"] = s;
      vbn++;
    }
    if (vbn > 0) p["vbN"] = vbn;
    int dpc = 0;
    // "dcat" entries are "x/b/h[/z]" with positive b and h. An unparsable z becomes 0, and
    // negative z is accepted.
    foreach (var raw in (it.TS("dcat")).Split(ListSep, StringSplitOptions.RemoveEmptyEntries)) {
      var part = raw.Split('/');
      double x, b, h; double z = 0;
      if (part.Length < 3 || !Num(part[0], out x) || !Num(part[1], out b) || !Num(part[2], out h) || b <= 0 || h <= 0) continue;
      if (part.Length > 3 && !Num(part[3], out z)) z = 0;
      p["dpc" + dpc + "x"] = x; p["dpc" + dpc + "b"] = b; p["dpc" + dpc + "h"] = h; p["dpc" + dpc + "z"] = z;
      dpc++;
    }
    if (dpc > 0) p["dpcN"] = dpc;
  }
  /// <summary>
  /// Final pass shared by the builders here. It removes bars with zero count or length, then
  /// numbers the remaining bars 1, 2, … in list order.
  /// </summary>
  static Res Finish(Res r) {
    r.Bars = r.Bars.Where(b => b.N > 0 && b.Len > 0).ToList();
    for (int i = 0; i < r.Bars.Count; i++) r.Bars[i].No = i + 1;
    // Part volume is the product of the non-null dims, so a part given as [perimeter, null,
    // height] gets an area. Parts without Dims keep the V set by the builder.
    foreach (var pt in r.Parts) { if (pt.Dims == null) continue; double v = 1; foreach (var d in pt.Dims) if (d != null) v *= d.Value; pt.V = v; }
    // Total weight is summed after the filtering, so dropped bars do not contribute.
    r.Kg = r.Bars.Sum(b => b.KgPer);
    return r;
  }
  /// <summary>
  /// Chooses the calculation for a member type. Beam and body types run inside a Ctx.Mode(true)
  /// scope that is disposed when the result returns.
  /// </summary>
  public static Res Run(string type, Dictionary<string, double> p) {
    if (type == "dam") using (Ctx.Mode(true)) return BeamCalc.Run(p, SpansOf(p));
    if (Defs.IsBody(type)) using (Ctx.Mode(true)) return BodyCalc.Run(type, p);
    if (type == "giang") return Giang(p);
    if (type == "cocbt") return CocBT(p);
    if (type == "don") return Don(p);
    if (type == "bang") return Bang(p);
    // The fallback is the pile cap. Missing keys are filled from its defaults directly in the
    // caller's dictionary, so the caller sees the added keys afterwards.
    foreach (var kv in Defs.Def("coc")) if (!p.ContainsKey(kv.Key)) p[kv.Key] = kv.Value;
    return Coc(p);
  }
  // Shift between the two staggered splice groups: lap + kKhe·d when kKhe > 0,
  // otherwise the standard stagger shift.
  public static double ShiftOf(Dictionary<string, double> p, double lap, double d) {
    // With kKhe = 20, lap = 600 and d = 16 the shift is 600 + 320 = 920.
    var kKhe = PadShape.Pv(p, "kKhe", 0);
    return kKhe > 0 ? lap + kKhe * d : Tcvn.StaggerShift(lap);
  }
  // Column starter bars in the footing neck; split into a low and a high
  // splice group when staggering is on.
  static void DowelBars(Res r, Dictionary<string, double> p, double inFooting, double dc, int n = -1,
                        string k1 = "nk", string k2 = "nk2", string sfx = "") {
    // The lap includes the extra hCho, but the stagger shift below is based on the bare ColLap.
    double lap = Tcvn.ColLap(dc) + PadShape.Pv(p, "hCho", 0);
    // Without an explicit count the neck layout must already be on r. Don and Coc set Nb before
    // calling this.
    if (n < 0) n = r.Nb.N;
    double kRaw = PadShape.Pv(p, "kKhe", 0);
    // This text appears only in the name of the high group.
    string shift = kRaw > 0 ? "so le Llap + " + I(kRaw) + "d" : "so le 1,3 Llap";
    if (Tcvn.Stagger && n > 1) {
      // The low group gets the larger half: n = 8 splits 4/4 and n = 7 splits 4/3.
      int n1 = (n + 1) / 2, n2 = n - n1;
      double shiftG = ShiftOf(p, Tcvn.ColLap(dc), dc);
      r.Bars.Add(MkBar(k1, "Thép dọc cổ móng" + sfx + " (nhóm nối thấp)", dc, "L",
        new[] { inFooting + lap, p["chan"] }, n1, LabN(n1, dc)));
      r.Bars.Add(MkBar(k2, "Thép dọc cổ móng" + sfx + " (nhóm nối cao, " + shift + ")", dc, "L",
        new[] { inFooting + shiftG + lap, p["chan"] }, n2, LabN(n2, dc)));
      return;
    }
    r.Bars.Add(MkBar(k1, "Thép dọc cổ móng" + sfx, dc, "L", new[] { inFooting + lap, p["chan"] }, n, LabN(n, dc)));
  }
  /// <summary>
  /// Isolated pad footing: bottom mesh, optional top mesh, neck starters and ties, then concrete
  /// and formwork parts including a sloped (truncated pyramid) top.
  /// </summary>
  static Res Don(Dictionary<string, double> p) {
    double a = Ctx.G("a"), c = Ctx.G("c"), single = Ctx.G("tl"), elep = Ctx.G("el");
    // h1 is capped at h, so vat, the height of the sloped part, is never negative.
    double A = p["A"], B = p["B"], hh = p["h"], h1 = Math.Min(p["h1"], hh), vat = hh - h1;
    double exn = p["ex"], eyn = p["ey"];
    // The flat top area covers the column footprint plus margin dv, is shifted by ex, and is
    // clipped to the pad edges. A = 2000, bc = 400, dv = 50, ex = 0 gives x0 = -250, x1 = 250 and
    // AQ = 500.
    double x0 = Math.Max(-A / 2, exn - p["bc"] / 2 - p["dv"]), x1 = Math.Min(A / 2, exn + p["bc"] / 2 + p["dv"]);
    double y0 = Math.Max(-B / 2, eyn - p["hc"] / 2 - p["dv"]), y1 = Math.Min(B / 2, eyn + p["hc"] / 2 + p["dv"]);
    double AQ = x1 - x0, BQ = y1 - y0;
    // Neck height is the elevation difference ×1000 minus the footing height, rounded and clamped
    // at 0.
    double Hc = Math.Max(0, Math.Round((p["cotCo"] - p["cotDay"]) * 1000 - hh));
    var res = new Res { Hc = Hc, H1 = h1, A0 = AQ, B0 = BQ, Xt0 = x0, Xt1 = x1, Yt0 = y0, Yt1 = y1, Nb = Neck(p) };
    // X-direction bottom bars run A - 2a between hooks of length moc. Their count comes from Cnt
    // across the other side, B - 2a.
    res.Bars.Add(MkBar("b1", "Thép đáy phương X", p["d1"], "U", new[] { p["moc"], A - 2 * a, p["moc"] }, Cnt(B - 2 * a, p["s1"]), Lab(p["d1"], p["s1"])));
    res.Bars.Add(MkBar("b2", "Thép đáy phương Y", p["d2"], "U", new[] { p["moc"], B - 2 * a, p["moc"] }, Cnt(A - 2 * a, p["s2"]), Lab(p["d2"], p["s2"])));
    if (p["top"] > 0) {
      res.Bars.Add(MkBar("t1", "Thép trên phương X", p["d3"], "Un", new[] { p["mocT"], A - 2 * a, p["mocT"] }, Cnt(B - 2 * a, p["s3"]), Lab(p["d3"], p["s3"])));
      res.Bars.Add(MkBar("t2", "Thép trên phương Y", p["d3"], "Un", new[] { p["mocT"], B - 2 * a, p["mocT"] }, Cnt(A - 2 * a, p["s3"]), Lab(p["d3"], p["s3"])));
    }
    // zb is the starter foot's height above the underside: cover a plus both bottom bar diameters.
    // The starters then run through the footing height and neck above that.
    double zb = a + p["d1"] + p["d2"];
    DowelBars(res, p, hh + Hc - zb, p["dc"]);
    // Neck ties use floor((Hc-50)/sd) + 1 plus 2: Hc = 600, sd = 200 gives 2 + 1 + 2 = 5. A neck
    // of 50 or less gets just 2.
    int nSt = (Hc > 50 ? (int)Math.Floor((Hc - 50) / p["sd"]) + 1 : 0) + 2;
    res.Bars.Add(MkBar("st", "Thép đai cổ móng", p["dd"], "O", new[] { p["bc"] - 2 * c, p["hc"] - 2 * c }, nSt, Lab(p["dd"], p["sd"])));
    res.Parts.Add(new Part { Code = "BTL", Name = "Bê tông lót", Dims = new double?[] { mm(A + 2 * elep), mm(B + 2 * elep), mm(single) } });
    res.Parts.Add(new Part { Code = "BTM", Name = "Đế móng, phần hộp", Dims = new double?[] { mm(A), mm(B), mm(h1) } });
    // Truncated pyramid volume vat/6·(A·B + AQ·BQ + (A+AQ)(B+BQ)), divided by 1e9. A = B = 2000,
    // AQ = BQ = 500, vat = 300 gives 50·10.5e6 / 1e9 = 0.525.
    if (vat > 0) res.Parts.Add(new Part { Code = "BTM", Name = "Đế móng, phần vát (lăng trụ cụt)", V = vat / 6 * (A * B + AQ * BQ + (A + AQ) * (B + BQ)) / 1e9 });
    if (Hc > 0) res.Parts.Add(new Part { Code = "BTM", Name = "Cổ móng", Dims = new double?[] { mm(p["bc"]), mm(p["hc"]), mm(Hc) } });
    res.Parts.Add(new Part { Code = "VK", Name = "Thành đế móng", Dims = new double?[] { mm(2 * (A + B)), null, mm(h1) } });
    if (vat > 0) {
      // Each row holds the horizontal distance from the top edge to the pad edge on one side, then
      // the pad width and top width along that side.
      var sides = new[] { new[] { B / 2 - y1, A, AQ }, new[] { y0 + B / 2, A, AQ }, new[] { A / 2 - x1, B, BQ }, new[] { x0 + A / 2, B, BQ } };
      double vert = 0, slope = 0;
      foreach (var sd in sides) {
        double wAvg = (sd[1] + sd[2]) / 2;
        // A side closer than 1 to the edge, as happens with heavy eccentricity, is a vertical face
        // needing formwork over vat. Other sides are slopes measured along the slant.
        if (sd[0] < 1) vert += wAvg * vat; else slope += wAvg * Math.Sqrt(sd[0] * sd[0] + vat * vat);
      }
      if (vert > 0) res.Parts.Add(new Part { Code = "VK", Name = "Thành đứng phần vát (phía lệch tâm)", V = vert / 1e6 });
      if (Ctx.G("vkVat") > 0 && slope > 0) res.Parts.Add(new Part { Code = "VK", Name = "Mặt vát đế móng", V = slope / 1e6 });
    }
    if (Hc > 0) res.Parts.Add(new Part { Code = "VK", Name = "Cổ móng", Dims = new double?[] { mm(2 * (p["bc"] + p["hc"])), null, mm(Hc) } });
    // Blinding is larger by el on every side, so its perimeter is 2(A + B + 4el).
    if (Ctx.G("vkLot") > 0) res.Parts.Add(new Part { Code = "VKL", Name = "Thành bê tông lót", Dims = new double?[] { mm(2 * (A + B + 4 * elep)), null, mm(single) } });
    return Finish(res);
  }
  /// <summary>
  /// Strip cross-section area: slab B·h1, plus two haunch triangles (B - bs)(h2 - h1)/2, plus the
  /// rib bs·(H - h1) when a rib exists. B = 1500, h1 = 200, h2 = 300, bs = 400, H = 700 gives
  /// 300000 + 55000 + 200000 = 555000.
  /// </summary>
  public static double StripArea(Dictionary<string, double> p) {
    bool rib = p["bs"] > 0;
    double h2 = Math.Max(p["h1"], p["h2"]);
    return p["B"] * p["h1"] + (p["B"] - p["bs"]) * (h2 - p["h1"]) / 2 + (rib ? p["bs"] * (Math.Max(p["H"], h2) - p["h1"]) : 0);
  }
  /// <summary>
  /// Straight length available past the rib at a strip end: ext - c - bs/2, floored at 0. It is
  /// zero when either rib end offset exceeds 1, and missing rbL/rbR keys read as 0.
  /// </summary>
  public static double RibStraight(Dictionary<string, double> p) {
    double l, r;
    p.TryGetValue("rbL", out l); p.TryGetValue("rbR", out r);
    if (l > 1 || r > 1) return 0;
    return Math.Max(0, p["ext"] - Ctx.G("c") - p["bs"] / 2);
  }
  /// <summary>
  /// Tallest leg that fits: the higher of H and h2, less two covers and 50.
  /// </summary>
  public static double RibLegMax(Dictionary<string, double> p) { return Math.Max(p["H"], p["h2"]) - 2 * Ctx.G("c") - 50; }
  /// <summary>
  /// An explicit neo is used as given. Otherwise the leg is max(10d, anchorage minus available
  /// straight length), capped at max(10d, RibLegMax), and rounded up to 10. If AnchorBent returns
  /// 600 with 150 straight, the need is 450. A RibLegMax of 500 keeps that at 450.
  /// </summary>
  public static double RibNeo(Dictionary<string, double> p, double d) {
    if (p["neo"] > 0) return p["neo"];
    double need = Math.Max(10 * d, Tcvn.AnchorBent(d) - RibStraight(p));
    return Math.Ceiling(Math.Min(need, Math.Max(10 * d, RibLegMax(p))) / 10) * 10;
  }
  /// <summary>
  /// Strip footing with optional rib (bs &gt; 0): transverse slab bars, longitudinal distribution
  /// bars, rib bars and ties, then concrete and formwork parts.
  /// </summary>
  static Res Bang(Dictionary<string, double> p) {
    double a = Ctx.G("a"), c = Ctx.G("c"), tl = Ctx.G("tl"), el = Ctx.G("el");
    double L = p["L"], B = p["B"], bs = p["bs"], h1 = p["h1"];
    bool rib = bs > 0;
    double h2 = Math.Max(h1, p["h2"]), H = rib ? Math.Max(p["H"], h2) : h2, wing = (B - bs) / 2;
    double es = p.ContainsKey("es") ? p["es"] : 0;
    // Eccentricity es widens the left wing and narrows the right. Each is clamped at 0, so a rib
    // set flush with an edge leaves that wing at 0.
    double wL = Math.Max(0, B / 2 + es - bs / 2), wR = Math.Max(0, B / 2 - es - bs / 2);
    double rbL, rbR;
    if (!p.TryGetValue("rbL", out rbL)) rbL = 0;
    if (!p.TryGetValue("rbR", out rbR)) rbR = 0;
    // The rib is shortened by rbL and rbR at the ends but kept at least 200.
    double Lr = rib ? Math.Max(200, L - rbL - rbR) : L;
    var res = new Res { Rib = rib, H2 = h2, H = H, Wing = wing, WL = wL, WR = wR };
    res.Bars.Add(MkBar("b1", "Thép ngang bản móng", p["d1"], "U", new[] { p["moc"], B - 2 * a, p["moc"] }, Cnt(L - 2 * a, p["s1"]), Lab(p["d1"], p["s1"])));
    // With a rib, distribution bars are placed only over each wing less a and 50. A zero wing
    // gives Cnt = 0 bars on that side.
    res.N2L = rib ? Cnt(wL - a - 50, p["s2"]) : 0;
    res.N2R = rib ? Cnt(wR - a - 50, p["s2"]) : 0;
    int n2 = rib ? res.N2L + res.N2R : Cnt(B - 2 * a, p["s2"]);
    res.Bars.Add(MkBar("b2", "Thép dọc phân bố bản", p["d2"], "I", new[] { L - 2 * a }, n2, Lab(p["d2"], p["s2"])));
    // Tie height: total height less bottom cover a, transverse bar d1, and top cover c.
    double hSt = H - a - p["d1"] - c;
    if (rib) {
      double neo3 = RibNeo(p, p["d3"]), neo4 = RibNeo(p, p["d4"]);
      res.Bars.Add(MkBar("r3", "Thép dưới sườn móng", p["d3"], "U", new[] { neo3, Lr - 2 * c, neo3 }, p["n3"], LabN(p["n3"], p["d3"])));
      res.Bars.Add(MkBar("r4", "Thép trên sườn móng", p["d4"], "Un", new[] { neo4, Lr - 2 * c, neo4 }, p["n4"], LabN(p["n4"], p["d4"])));
      if (p["nG"] > 0) res.Bars.Add(MkBar("rg", "Thép giá sườn móng", p["dG"], "I", new[] { Lr - 2 * c }, p["nG"], LabN(p["nG"], p["dG"])));
      int nSt = Cnt(Lr - 100, p["sd"]);
      res.Bars.Add(MkBar("st", "Thép đai sườn móng", p["dd"], "O", new[] { bs - 2 * c, hSt }, nSt, Lab(p["dd"], p["sd"])));
      // With nh = 4 a second, narrower tie of width (bs-2c)/3 + d3 is added with the same count.
      if ((int)p["nh"] == 4) res.Bars.Add(MkBar("st2", "Thép đai trong sườn", p["dd"], "O", new[] { (bs - 2 * c) / 3 + p["d3"], hSt }, nSt, Lab(p["dd"], p["sd"])));
    }
    double F = StripArea(p);
    res.F = F;
    res.Parts.Add(new Part { Code = "BTL", Name = "Bê tông lót", Dims = new double?[] { mm(L + 2 * el), mm(B + 2 * el), mm(tl) } });
    res.Parts.Add(new Part { Code = "BTM", Name = "Bản móng", Dims = new double?[] { mm(L), mm(B), mm(h1) } });
    if (h2 > h1) res.Parts.Add(new Part { Code = "BTM", Name = "Phần vát bản móng (2 bên)", Dims = new double?[] { mm(L), mm(wing), mm(h2 - h1) } });
    if (rib) res.Parts.Add(new Part { Code = "BTM", Name = "Sườn móng" + (Lr < L - 1 ? " (dài " + I(Lr) + ")" : ""), Dims = new double?[] { mm(Lr), mm(bs), mm(H - h1) } });
    if (rib && Lr < L - 1 && h2 > h1) res.Parts.Add(new Part { Code = "BTM", Name = "Bản móng dưới đoạn không có sườn", Dims = new double?[] { mm(L - Lr), mm(bs), mm(h2 - h1) } });
    res.Parts.Add(new Part { Code = "VK", Name = "Thành bản móng (2 bên)", Dims = new double?[] { mm(2 * L), null, mm(h1) } });
    int nSide = 0; double flush = 0;
    // A wing of at least 1 needs rib side formwork above h2. A missing wing means the rib face is
    // flush with the slab edge, so its full height H - h1 is collected into flush.
    foreach (double w in rib ? new[] { wL, wR } : new double[0]) { if (w >= 1) nSide++; else flush += H - h1; }
    if (rib && H > h2 && nSide > 0) res.Parts.Add(new Part { Code = "VK", Name = "Thành sườn móng (" + nSide + " bên)", Dims = new double?[] { mm(nSide * Lr), null, mm(H - h2) } });
    if (flush > 0) res.Parts.Add(new Part { Code = "VK", Name = "Thành sườn sát mép (phía lệch tâm)", Dims = new double?[] { mm(Lr), null, mm(flush) } });
    if (Ctx.G("vkVat") > 0 && h2 > h1) {
      // Sloped slab faces are listed per wing. Without a rib the two wings are B/2 ± es, and only
      // wings of at least 1 are added.
      foreach (double w in rib ? new[] { wL, wR } : new[] { B / 2 + es, B / 2 - es })
        if (w >= 1) res.Parts.Add(new Part { Code = "VK", Name = "Mặt vát bản móng (cánh " + I(w) + ")", Dims = new double?[] { mm(L), null, mm(Math.Sqrt(w * w + (h2 - h1) * (h2 - h1))) } });
    }
    // End formwork is two cross-sections, F converted with /1e6.
    res.Parts.Add(new Part { Code = "VK", Name = "Hai đầu móng (2 × tiết diện)", V = 2 * F / 1e6 });
    if (Ctx.G("vkLot") > 0) res.Parts.Add(new Part { Code = "VKL", Name = "Thành bê tông lót", Dims = new double?[] { mm(2 * (L + B + 4 * el)), null, mm(tl) } });
    return Finish(res);
  }
  /// <summary>
  /// Pile cap: either a chamfered outline handled by PadShape, or a rectangle, then neck starters,
  /// an optional second column, concrete, formwork and the pile entry.
  /// </summary>
  static Res Coc(Dictionary<string, double> p) {
    double a = Ctx.G("a"), c = Ctx.G("c"), tl = Ctx.G("tl"), el = Ctx.G("el");
    double A = p["A"], B = p["B"], H = p["H"];
    double Hc = Math.Max(0, Math.Round((p["cotCo"] - p["cotDay"]) * 1000 - H));
    // Neck is assigned before DowelBars, which reads r.Nb.N for its default count.
    var res = new Res { Hc = Hc, H1 = H, Nb = Neck(p), Piles = PilePos(p) };
    bool cut = PadShape.Cut(p);
    if (cut) {
      PadShape.Mesh(res, p, "b1", "Thép đáy đài phương X", p["d1"], p["s1"], "U", p["moc"], true, Lab(p["d1"], p["s1"]));
      PadShape.Mesh(res, p, "b2", "Thép đáy đài phương Y", p["d2"], p["s2"], "U", p["moc"], false, Lab(p["d2"], p["s2"]));
      if (p["top"] > 0) {
        PadShape.Mesh(res, p, "t1", "Thép trên đài phương X", p["d3"], p["s3"], "Un", p["mocT"], true, Lab(p["d3"], p["s3"]));
        PadShape.Mesh(res, p, "t2", "Thép trên đài phương Y", p["d3"], p["s3"], "Un", p["mocT"], false, Lab(p["d3"], p["s3"]));
      }
      // On the chamfered outline, side bars follow the perimeter of the outline inset by a, so
      // they use shape P: perimeter plus one lap.
      if (p["nS"] > 0) res.Bars.Add(MkBar("sd", "Thép cấu tạo mặt bên (vòng theo chu vi đài)", p["dS"], "P", new[] { PadShape.Perim(PadShape.Outline(p, -a)) }, p["nS"], LabN(p["nS"], p["dS"])));
    } else {
      res.Bars.Add(MkBar("b1", "Thép đáy đài phương X", p["d1"], "U", new[] { p["moc"], A - 2 * a, p["moc"] }, Cnt(B - 2 * a, p["s1"]), Lab(p["d1"], p["s1"])));
      res.Bars.Add(MkBar("b2", "Thép đáy đài phương Y", p["d2"], "U", new[] { p["moc"], B - 2 * a, p["moc"] }, Cnt(A - 2 * a, p["s2"]), Lab(p["d2"], p["s2"])));
      if (p["top"] > 0) {
        res.Bars.Add(MkBar("t1", "Thép trên đài phương X", p["d3"], "Un", new[] { p["mocT"], A - 2 * a, p["mocT"] }, Cnt(B - 2 * a, p["s3"]), Lab(p["d3"], p["s3"])));
        res.Bars.Add(MkBar("t2", "Thép trên đài phương Y", p["d3"], "Un", new[] { p["mocT"], B - 2 * a, p["mocT"] }, Cnt(A - 2 * a, p["s3"]), Lab(p["d3"], p["s3"])));
      }
      if (p["nS"] > 0) res.Bars.Add(MkBar("sd", "Thép cấu tạo mặt bên", p["dS"], "R", new[] { A - 2 * a, B - 2 * a }, p["nS"], LabN(p["nS"], p["dS"])));
    }
    // Unlike Don, the starter foot height uses aDay as bottom cover.
    double zb = p["aDay"] + p["d1"] + p["d2"];
    DowelBars(res, p, H + Hc - zb, p["dc"]);
    int nSt = (Hc > 50 ? (int)Math.Floor((Hc - 50) / p["sd"]) + 1 : 0) + 2;
    res.Bars.Add(MkBar("st", "Thép đai cổ móng", p["dd"], "O", new[] { p["bc"] - 2 * c, p["hc"] - 2 * c }, nSt, Lab(p["dd"], p["sd"])));
    // A second column gets its own neck layout and starters. Its count is passed explicitly, and
    // the keys nk3/nk4 keep its starters apart from the first column's nk/nk2.
    if (PadShape.Col2(p)) {
      res.Nb2 = PadShape.Neck2(p);
      DowelBars(res, p, H + Hc - zb, p["dc2"], res.Nb2.N, "nk3", "nk4", " cột 2");
      res.Bars.Add(MkBar("st2", "Thép đai định vị thép chờ cột 2", p["dd"], "O", new[] { p["bc2"] - 2 * c, p["hc2"] - 2 * c }, nSt, Lab(p["dd"], p["sd"])));
    }
    // A positive shape gives a round-pile label with one diameter; otherwise a square label
    // repeats Dc.
    string pile = p["shape"] > 0 ? "Cọc D" + I(p["Dc"]) : "Cọc BTCT " + I(p["Dc"]) + "x" + I(p["Dc"]);
    if (cut) {
      var ol = PadShape.Outline(p, 0);
      double area = PadShape.Area(ol), per = PadShape.Perim(ol);
      res.Parts.Add(new Part { Code = "BTL", Name = "Bê tông lót (đài vát góc)", V = PadShape.Area(PadShape.Outline(p, el)) * tl / 1e9 });
      res.Parts.Add(new Part { Code = "BTM", Name = "Đài cọc vát góc (diện tích " + (area / 1e6).ToString("0.000", IC) + " m² × cao)", V = area * H / 1e9 });
      if (Hc > 0) res.Parts.Add(new Part { Code = "BTM", Name = "Cổ móng", Dims = new double?[] { mm(p["bc"]), mm(p["hc"]), mm(Hc) } });
      res.Parts.Add(new Part { Code = "VK", Name = "Thành đài cọc (theo chu vi " + (per / 1000).ToString("0.00", IC) + " m)", V = per * H / 1e6 });
    } else {
      res.Parts.Add(new Part { Code = "BTL", Name = "Bê tông lót", Dims = new double?[] { mm(A + 2 * el), mm(B + 2 * el), mm(tl) } });
      res.Parts.Add(new Part { Code = "BTM", Name = "Đài cọc", Dims = new double?[] { mm(A), mm(B), mm(H) } });
      if (Hc > 0) res.Parts.Add(new Part { Code = "BTM", Name = "Cổ móng", Dims = new double?[] { mm(p["bc"]), mm(p["hc"]), mm(Hc) } });
      res.Parts.Add(new Part { Code = "VK", Name = "Thành đài cọc", Dims = new double?[] { mm(2 * (A + B)), null, mm(H) } });
    }
    if (Hc > 0) res.Parts.Add(new Part { Code = "VK", Name = "Cổ móng", Dims = new double?[] { mm(2 * (p["bc"] + p["hc"])), null, mm(Hc) } });
    if (Ctx.G("vkLot") > 0) res.Parts.Add(new Part { Code = "VKL", Name = "Thành bê tông lót", Dims = new double?[] { mm(2 * (A + B + 4 * el)), null, mm(tl) } });
    // The pile part's only dim is Lc, so Finish sets V = Lc. K carries the number of piles per
    // cap.
    res.Parts.Add(new Part { Code = "COC", Name = pile + ", L = " + p["Lc"].ToString("0.##", IC) + " m (" + res.Piles.Count + " cọc/đài)", Dims = new double?[] { p["Lc"] }, K = res.Piles.Count });
    return Finish(res);
  }
  /// <summary>
  /// Groups tie-beam instances into collinear runs. Each is projected onto its direction (along)
  /// and its perpendicular offset (off), and its extent is widened by tru at both ends.
  /// </summary>
  public static List<GRun> GiangRuns(IEnumerable<StripInst> inst, double tru) {
    var segs = inst.Select(s => {
      double ux = Math.Cos(s.Rot), uy = Math.Sin(s.Rot);
      // Directions are flipped so ux > 0, or ux ≈ 0 with uy ≥ 0. Beams drawn in opposite
      // directions on the same line then land in the same group.
      if (ux < -1e-9 || Math.Abs(ux) < 1e-9 && uy < 0) { ux = -ux; uy = -uy; }
      double along = s.X * ux + s.Y * uy, off = -s.X * uy + s.Y * ux, half = s.L / 2 + tru;
      return new { ux, uy, off, a = along - half, b = along + half, L = s.L };
    }).ToList();
    var runs = new List<GRun>();
    // The group key is the angle rounded to half degrees plus the offset rounded to multiples of
    // 100.
    foreach (var grp in segs.GroupBy(q => Math.Round(Math.Atan2(q.uy, q.ux) * 180 / Math.PI * 2) + "|" + Math.Round(q.off / 100))) {
      GRun cur = null; double end = double.MinValue, last = 0;
      foreach (var g in grp.OrderBy(q => q.a)) {
        // A segment whose extended start is more than 50 past the previous extended end starts a
        // new run. Otherwise the gap between the unextended ends is recorded, clamped at 0. With L
        // = 3000, tru = 200 and centres 1500 and 4700, the second start 3000 is within 50, and the
        // gap is 3200 - 3000 = 200.
        if (cur == null || g.a - end > 50) { cur = new GRun(); runs.Add(cur); }
        else cur.G.Add(Math.Max(0, g.a + tru - last));
        cur.S.Add(g.L);
        end = g.b; last = g.b - tru;
      }
    }
    return runs;
  }
  /// <summary>
  /// Stores runs as _gr (count), _g&lt;i&gt;n, _g&lt;i&gt;s&lt;j&gt; and _g&lt;i&gt;p&lt;j&gt;.
  /// Every key starting with "_g" is removed first, _gr included. L becomes the total segment
  /// length without gaps.
  /// </summary>
  public static void SetGiangRuns(Dictionary<string, double> p, List<GRun> runs) {
    foreach (var k in p.Keys.Where(k => k.StartsWith("_g")).ToList()) p.Remove(k);
    p["_gr"] = runs.Count;
    p["L"] = runs.Sum(r => r.S.Sum());
    for (int i = 0; i < runs.Count; i++) {
      p["_g" + i + "n"] = runs[i].S.Count;
      for (int j = 0; j < runs[i].S.Count; j++) p["_g" + i + "s" + j] = runs[i].S[j];
      for (int j = 0; j < runs[i].G.Count; j++) p["_g" + i + "p" + j] = runs[i].G[j];
    }
  }
  /// <summary>
  /// Inverse of SetGiangRuns. Without _gr it returns an empty list, and Giang then treats the
  /// member as a single beam of length L.
  /// </summary>
  public static List<GRun> GiangRunsOf(Dictionary<string, double> p) {
    var runs = new List<GRun>();
    double nr;
    if (!p.TryGetValue("_gr", out nr)) return runs;
    for (int i = 0; i < (int)nr; i++) {
      var r = new GRun();
      int n = (int)p["_g" + i + "n"];
      for (int j = 0; j < n; j++) {
        r.S.Add(p["_g" + i + "s" + j]);
        // Gap j-1 lies between segments j-1 and j, so it is read only from the second segment on.
        if (j > 0) r.G.Add(p["_g" + i + "p" + (j - 1)]);
      }
      runs.Add(r);
    }
    return runs;
  }
  /// <summary>
  /// One schedule entry for a bar line across all runs. Each run gets its length plus neo at each
  /// free end and goiL at each end hooked into a supporting beam. Splices are counted per run as in
  /// MkBar: a run of 14000 plus 2·500 with Lmax 11700 gets one splice.
  /// </summary>
  static Bar GiangLong(string key, string what, double d, double n, double neo, List<GRun> runs, int nGoi = 0, double goiL = 0) {
    double lmax = Ctx.G("Lmax"), net = 0, cut = 0; int nl = 0;
    foreach (var r in runs) {
      double len = r.Len + (2 - nGoi) * neo + nGoi * goiL;
      int j = len > lmax ? (int)Math.Ceiling(len / lmax) - 1 : 0;
      net += len; cut += len + j * Tcvn.Lap(d); nl += j;
    }
    string name = what + " (tổng " + runs.Count + " tuyến" + (nl > 0 ? ", " + nl + " mối nối" : "") + (nGoi > 0 ? ", " + nGoi + " đầu/tuyến bẻ móc trong giằng đỡ" : "") + ")";
    var bar = MkBar(key, name, d, "I", new[] { 1000.0 }, n, LabN(n, d));
    // Dims, Len and Nl from MkBar are replaced by the totals: Dims holds the net length, and Len
    // includes the lap additions.
    bar.Dims = new[] { (int)Math.Round(net) };
    bar.Len = (int)Math.Round(cut); bar.Nl = nl;
    return bar;
  }
  public static double GNeo(Dictionary<string, double> p, double d) { return p["neo"] > 0 ? p["neo"] : Tcvn.Anchor(d, true); }
  /// <summary>
  /// goiG = 3 means two hooked ends, 1 or 2 means one, and anything else none.
  /// </summary>
  public static int GoiN(Dictionary<string, double> p) {
    int g = (int)Math.Round(PadShape.Pv(p, "goiG", 0));
    if (g == 3) return 2;
    return g == 1 || g == 2 ? 1 : 0;
  }
  /// <summary>
  /// Hook into a supporting beam. st is the horizontal run b - c - dd. The leg is max(need - st,
  /// 10d) but no taller than cap. With c = 25, dd = 8, b = 300 and need = 500, st = 267 and the leg
  /// is 233, which rounds up to 240. An h = 400, d = 16 cap of 318 allows that.
  /// </summary>
  public static void GiangGoi(Dictionary<string, double> p, double d, out double st, out double leg) {
    double c = Ctx.G("c"), dd = p["dd"], need = p["neo"] > 0 ? p["neo"] : Tcvn.AnchorBent(d);
    st = Math.Max(0, p["b"] - c - dd);
    double cap = Math.Max(0, p["h"] - 2 * (c + dd) - d);
    leg = Math.Min(cap, Math.Max(need - st, 10 * d));
    leg = Math.Ceiling(leg / 10 - 1e-9) * 10;
    // Rounding up to 10 can exceed cap, so in that case the leg is rounded down to 10 below cap
    // instead.
    if (leg > cap) leg = Math.Floor(cap / 10) * 10;
  }
  static Bar GiangBarGoi(Dictionary<string, double> p, string key, string name, double d, double n, double L, bool top) {
    int g = (int)Math.Round(PadShape.Pv(p, "goiG", 0));
    double st, leg; GiangGoi(p, d, out st, out leg);
    double neo = GNeo(p, d);
    string nm = name + (g == 3 ? " (hai đầu" : g == 1 ? " (đầu trái" : " (đầu phải") + " bẻ móc " + (top ? "xuống" : "lên") + " trong giằng đỡ)";
    // Two hooked ends give a U (Un for top bars) with a leg at each end. One hooked end gives an L
    // with the other end extended straight by neo.
    if (g == 3) return MkBar(key, nm, d, top ? "Un" : "U", new[] { leg, L + 2 * st, leg }, n, LabN(n, d));
    return MkBar(key, nm, d, "L", new[] { L + st + neo, leg }, n, LabN(n, d));
  }
  /// <summary>
  /// Tie-beam quantities summed over several runs, with stirrups counted per segment.
  /// </summary>
  static Res GiangTotal(Dictionary<string, double> p, List<GRun> runs) {
    double c = Ctx.G("c"), tl = Ctx.G("tl"), el = Ctx.G("el"), b = p["b"], h = p["h"];
    var segs = runs.SelectMany(x => x.S).ToList();
    double total = segs.Sum();
    var res = new Res { H = h };
    int nGoi = GoiN(p);
    double st1, leg1; GiangGoi(p, p["d1"], out st1, out leg1);
    double st2, leg2; GiangGoi(p, p["d2"], out st2, out leg2);
    res.Bars.Add(GiangLong("g1", "Thép dọc trên", p["d1"], p["n1"], GNeo(p, p["d1"]), runs, nGoi, st1 + leg1));
    res.Bars.Add(GiangLong("g2", "Thép dọc dưới", p["d2"], p["n2"], GNeo(p, p["d2"]), runs, nGoi, st2 + leg2));
    if (p["nG"] > 0) res.Bars.Add(GiangLong("gg", "Thép giá", p["dG"], p["nG"], 0, runs));
    int nSt = 0;
    foreach (double L in segs) {
      double wing = p["kd"] > 0 ? Math.Min(p["kd"], L / 2) : L / 4;
      // Per segment: two dense end zones of floor((wing-50)/s1) + 1 ties and a middle zone of
      // floor((L-2wing)/s2) - 1, floored at 0. L = 4000, wing 1000, s1 = 100, s2 = 200 gives 22 +
      // 9 = 31.
      nSt += 2 * ((int)Math.Floor((wing - 50) / p["s1"]) + 1) + Math.Max(0, (int)Math.Floor((L - 2 * wing) / p["s2"]) - 1);
    }
    // The reported wing is kd, or a quarter of the longest segment.
    res.Wing = p["kd"] > 0 ? p["kd"] : segs.Max() / 4;
    res.Bars.Add(MkBar("st", "Thép đai giằng (" + segs.Count + " đoạn)", p["dd"], "O", new[] { b - 2 * c, h - 2 * c }, nSt, "Ø" + I(p["dd"]) + "a" + I(p["s1"]) + "/a" + I(p["s2"])));
    string tag = " (tổng " + segs.Count + " đoạn, " + (total / 1000).ToString("0.00", IC) + " m)";
    if (p["lot"] > 0) res.Parts.Add(new Part { Code = "BTL", Name = "Bê tông lót giằng" + tag, Dims = new double?[] { mm(total), mm(b + 2 * el), mm(tl) } });
    res.Parts.Add(new Part { Code = "BTM", Name = "Giằng móng" + tag, Dims = new double?[] { mm(total), mm(b), mm(h) } });
    res.Parts.Add(new Part { Code = "VK", Name = "Thành giằng (2 bên)" + tag, Dims = new double?[] { mm(2 * total), null, mm(h) } });
    // Bottom formwork is listed only when no blinding concrete is placed.
    if (p["lot"] <= 0) res.Parts.Add(new Part { Code = "VK", Name = "Đáy giằng" + tag, Dims = new double?[] { mm(total), mm(b), null } });
    return Finish(res);
  }
  /// <summary>
  /// Single tie beam of length L, used when no runs are stored. Its stirrup rules match GiangTotal
  /// for one segment.
  /// </summary>
  static Res Giang(Dictionary<string, double> p) {
    var runs = GiangRunsOf(p);
    if (runs.Count > 0) return GiangTotal(p, runs);
    double c = Ctx.G("c"), tl = Ctx.G("tl"), el = Ctx.G("el");
    double L = p["L"], b = p["b"], h = p["h"];
    var res = new Res { H = h };
    if (GoiN(p) > 0) {
      res.Bars.Add(GiangBarGoi(p, "g1", "Thép dọc trên", p["d1"], p["n1"], L, true));
      res.Bars.Add(GiangBarGoi(p, "g2", "Thép dọc dưới", p["d2"], p["n2"], L, false));
    } else {
      res.Bars.Add(MkBar("g1", "Thép dọc trên", p["d1"], "I", new[] { L + 2 * GNeo(p, p["d1"]) }, p["n1"], LabN(p["n1"], p["d1"])));
      res.Bars.Add(MkBar("g2", "Thép dọc dưới", p["d2"], "I", new[] { L + 2 * GNeo(p, p["d2"]) }, p["n2"], LabN(p["n2"], p["d2"])));
    }
    if (p["nG"] > 0) res.Bars.Add(MkBar("gg", "Thép giá", p["dG"], "I", new[] { L }, p["nG"], LabN(p["nG"], p["dG"])));
    double wing = p["kd"] > 0 ? Math.Min(p["kd"], L / 2) : L / 4;
    res.Wing = wing;
    int n1 = (int)Math.Floor((wing - 50) / p["s1"]) + 1;
    int n2 = Math.Max(0, (int)Math.Floor((L - 2 * wing) / p["s2"]) - 1);
    res.Bars.Add(MkBar("st", "Thép đai giằng", p["dd"], "O", new[] { b - 2 * c, h - 2 * c }, 2 * n1 + n2, "Ø" + I(p["dd"]) + "a" + I(p["s1"]) + "/a" + I(p["s2"])));
    if (p["lot"] > 0) res.Parts.Add(new Part { Code = "BTL", Name = "Bê tông lót", Dims = new double?[] { mm(L), mm(b + 2 * el), mm(tl) } });
    res.Parts.Add(new Part { Code = "BTM", Name = "Giằng móng", Dims = new double?[] { mm(L), mm(b), mm(h) } });
    res.Parts.Add(new Part { Code = "VK", Name = "Thành giằng (2 bên)", Dims = new double?[] { mm(2 * L), null, mm(h) } });
    if (p["lot"] <= 0) res.Parts.Add(new Part { Code = "VK", Name = "Đáy giằng", Dims = new double?[] { mm(L), mm(b), null } });
    return Finish(res);
  }
  /// <summary>
  /// Tie positions along one pile segment of length Ld. They run dense at s1 from x0 for ld, sparse
  /// at s2 through the middle, and dense again from Ld - 20 back down, so the list is not sorted.
  /// Ld = 6000, ld = 1000, s1 = 100, s2 = 200 without tip gives 11 + 19 + 11 = 41 positions.
  /// </summary>
  public static List<double> CocDaiX(Dictionary<string, double> p, double Ld, double ld, bool tip) {
    // On the tip segment the start moves past the tip length, which is capped at a third of the
    // segment.
    double tipL = tip ? Math.Min(p["lMui"], Ld / 3) : 0;
    double x0 = (tip ? tipL : 30) + 20;
    var xs = new List<double>();
    for (double x = x0; x <= x0 + ld; x += p["s1"]) xs.Add(x);
    for (double x = x0 + ld + p["s2"]; x < Ld - ld - 20; x += p["s2"]) xs.Add(x);
    for (double x = Ld - 20; x >= Ld - 20 - ld; x -= p["s1"]) xs.Add(x);
    return xs;
  }
  /// <summary>
  /// Precast pile split into nSeg equal segments. Lc is multiplied by 1000, and the dense tie zone
  /// is ldc capped at half a segment.
  /// </summary>
  static Res CocBT(Dictionary<string, double> p) {
    double c = Ctx.G("c"), D = p["D"], Lc = p["Lc"] * 1000;
    int nSeg = Math.Max(1, (int)p["nDoan"]);
    double Ls = Lc / nSeg;
    var res = new Res { H = Ls, Wing = Math.Min(p["ldc"], Ls / 2) };
    // Any value other than 8 gives four main bars.
    int nMain = (int)p["nMain"] == 8 ? 8 : 4;
    double wing = res.Wing;
    int n1 = (int)Math.Floor(wing / p["s1"]) + 1;
    int n2 = Math.Max(0, (int)Math.Floor((Ls - 2 * wing) / p["s2"]) - 1);
    int nTie = (2 * n1 + n2) * nSeg;
    // With kcMongNhan on, only nSeg - 1 segments get straight main bars. The tip segment gets V
    // bars, straight then slanting inward over 0.65 of the tip length. With 8 bars, corner bars
    // sit at rr·√2 and mid-side bars at rr.
    if (Ctx.G("kcMongNhan") > 0) {
      double lTip = Math.Min(p["lMui"], Ls / 3), rr = D / 2 - c - p["dd"] - p["dM"] / 2, cone = 0.65 * lTip, straight = Ls - 30 - lTip;
      res.Bars.Add(MkBar("cm", "Thép dọc cọc đoạn thân", p["dM"], "I", new[] { Ls - 60 }, nMain * (nSeg - 1), LabN(nMain, p["dM"])));
      var sets = nMain == 8
        ? new[] { new { k = "cmm", r = rr * Math.Sqrt(2), n = 4, s = " (thanh góc)" }, new { k = "cmm2", r = rr, n = 4, s = " (thanh giữa cạnh)" } }
        : new[] { new { k = "cmm", r = rr * Math.Sqrt(2), n = 4, s = "" } };
      foreach (var q in sets) {
        // The stored angle is 180 minus the slant's angle from the axis, rounded. MkBar's V length
        // uses only the straight and slant parts.
        double slant = Math.Sqrt(cone * cone + q.r * q.r), ang = 180 - Math.Atan2(q.r, cone) * 180 / Math.PI;
        res.Bars.Add(MkBar(q.k, "Thép dọc cọc đoạn mũi, chụm vào mũi" + q.s, p["dM"], "V", new[] { straight, slant, Math.Round(ang) }, q.n, LabN(q.n, p["dM"])));
      }
      // Ties are then counted from actual positions, with one tip segment and nSeg - 1 plain ones.
      nTie = CocDaiX(p, Ls, wing, true).Count + (nSeg - 1) * CocDaiX(p, Ls, wing, false).Count;
    } else {
      res.Bars.Add(MkBar("cm", "Thép dọc cọc", p["dM"], "I", new[] { Ls - 60 }, nMain * nSeg, LabN(nMain, p["dM"])));
    }
    res.Bars.Add(MkBar("cd", "Thép đai cọc", p["dd"], "O", new[] { D - 2 * c, D - 2 * c }, nTie, "Ø" + I(p["dd"]) + "a" + I(p["s1"]) + "/a" + I(p["s2"])));
    // Head mesh bars per direction are floor((D-60)/aL) + 1, and nJ = 2·nSeg - 1. D = 300, aL =
    // 50, nL = 2, nSeg = 2 gives 5 bars, 3 heads and 2·5·2·3 = 60 pieces.
    int nL = (int)Math.Floor((D - 60) / p["aL"]) + 1, nJ = 2 * nSeg - 1;
    res.Bars.Add(MkBar("cl", "Lưới thép đầu cọc", p["dL"], "I", new[] { D - 60 }, 2 * nL * p["nL"] * nJ, I(p["nL"]) + " lớp Ø" + I(p["dL"]) + "a" + I(p["aL"])));
    res.Bars.Add(MkBar("cmu", "Thép mũi cọc", p["dMui"], "I", new[] { p["lMui"] + 300 }, 1, "1Ø" + I(p["dMui"])));
    res.Parts.Add(new Part { Code = "BTC", Name = "Bê tông cọc " + I(D) + "x" + I(D) + ", " + nSeg + " đoạn", Dims = new double?[] { mm(Lc), mm(D), mm(D) } });
    // Formwork is two long faces over the full length plus two end faces per segment.
    res.Parts.Add(new Part { Code = "VKC", Name = "Ván khuôn cọc (2 thành bên + 2 đầu mỗi đoạn)", V = (2 * Lc * D + 2 * nSeg * D * D) / 1e6 });
    // Added only when both plate sizes are positive. The value is nJ × 4 plates × D·hBM·tBM scaled
    // by 7.85e-6.
    if (p["tBM"] > 0 && p["hBM"] > 0) res.Parts.Add(new Part { Code = "BM", Name = "Bản mã " + I(p["hBM"]) + "x" + I(p["tBM"]) + " (" + nJ + " đầu nối × 4 tấm)", V = nJ * 4 * D * p["hBM"] * p["tBM"] * 7.85e-6 });
    return Finish(res);
  }
  /// <summary>
  /// Collects warning messages for a member. Body types delegate, and beams, tie beams and piles
  /// return early. Pads, caps and strips fall through to the shared geometry checks at the end.
  /// </summary>
  public static List<string> Warnings(Mong it) {
    var p = it.P;
    var w = new List<string>();
    double a = Ctx.G("a");
    if (Defs.IsBody(it.Type)) return BodyCalc.Warnings(it);
    if (!Defs.IsBeam(it.Type) && it.Type != "giang") {
      if (a < 40) w.Add("Lớp bảo vệ đáy móng " + I(a) + " < 40 mm (TCVN 5574:2018 Bảng 19)");
      // Minimum side cover is 35 for precast piles and 40 otherwise.
      int cMin = it.Type == "cocbt" ? 35 : 40;
      if (Ctx.G("c") < cMin) w.Add("Lớp bảo vệ " + (it.Type == "cocbt" ? "cọc " : "cổ, sườn móng ") + I(Ctx.G("c")) + " < " + cMin + " mm (Bảng 19)");
    }
    if (it.Type == "dam") {
      var sp = SpansOf(p);
      if (sp.Any(v => v <= p["bc"] + 200)) w.Add("Có nhịp quá ngắn so với bề rộng cột");
      if (p["hs"] >= p["h"]) w.Add("Chiều dày sàn lớn hơn chiều cao dầm");
      if (p["h"] > 700 && p["nGia"] <= 0) w.Add("Dầm cao > 700: nên có thép giá");
      using (Ctx.Mode(true)) {
        // Beam checks read Ctx.G inside Ctx.Mode(true) scopes, as Run does for beams.
        double cov = Ctx.G("c") + p["dd"], covMin = Tcvn.MinCover(false, false);
        if (cov + 0.5 < covMin) w.Add("Lớp bảo vệ thép chủ dầm " + I(cov) + " < " + I(covMin) + " mm (Bảng 19)");
        double dMax = Math.Max(p["dTop"], p["dBot"]), have = p["bc"] - Ctx.G("c") + BeamCalc.Neo(p), need = Tcvn.AnchorBent(dMax);
        if (have + 0.5 < need) w.Add("Neo thép Ø" + I(dMax) + " vào cột biên " + I(have) + " < " + I(need) + " mm (TCVN 5574:2018, có bẻ) — tăng đoạn bẻ neo");
      }
      double clear;
      using (Ctx.Mode(true)) clear = p["b"] - 2 * Ctx.G("c") - 2 * p["dd"];
      foreach (var row in new[] { new { n = "nTop", d = "dTop", l = "lTop", s = "trên" }, new { n = "nBot", d = "dBot", l = "lBot", s = "dưới" } }) {
        // With two layers, the outer layer holds ceil(n/2) bars. Clear spacing (clear - n·d)/(n -
        // 1) must reach max(25, d). b = 200, c = 25, dd = 8 gives clear 134, and 4Ø20 in one layer
        // gives (134-80)/3 = 18, which triggers the warning.
        int nb = (int)p[row.n], lay = BeamCalc.Layers(p, row.l), nOut = lay == 2 ? (nb + 1) / 2 : nb;
        double d = p[row.d];
        if (nOut > 1 && (clear - nOut * d) / (nOut - 1) < Math.Max(25, d) - 0.5)
          w.Add("Thép " + row.s + " " + nb + "Ø" + I(d) + " không đủ khe hở trong " + (lay == 2 ? "lớp ngoài" : "1 lớp") + (lay == 1 ? " — chọn 2 lớp" : " — tăng bề rộng dầm"));
      }
      using (Ctx.Mode(true)) {
        var g = new BeamGeo(p, sp);
        w.AddRange(BeamCalc.MocWarn(p, g, (it.TS("truc") ?? "").Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)));
        // Only the first and last supports (0 and g.N) are checked, and only when a positive gd
        // key exists there. Cantilever ends and an explicit neo skip the check.
        foreach (int o in new[] { 0, g.N }) {
          bool left = o == 0;
          double hs;
          if (!p.TryGetValue("gd" + o, out hs) || hs <= 0) continue;
          if ((left ? g.CantL : g.CantR) || p["neo"] > 0) continue;
          double d = p["dTop"], inCol = g.EndIn(left, 0), st = g.ColW(o) - inCol;
          double leg = Math.Min(g.LegCap(left), BeamCalc.Neo(p, d, g.ColW(o), inCol));
          double need = Math.Max(Tcvn.AnchorBent(d), Ctx.G("neoMinD") * d);
          if (st + leg + 0.5 < need)
            w.Add("Neo thép trên Ø" + I(d) + " vào dầm đỡ tại gối " + (o + 1) + ": " + I(st + leg) + " < " + I(need) + " mm, thiếu " + I(need - st - leg) + " mm (chân bẻ tối đa " + I(Math.Max(0, leg)) + " trong dầm đỡ cao " + I(hs) + ") — tính lại theo As,tt/As,thực (TCVN 5574:2018 10.3.5.5, giảm ≤ 30 %), kéo dài đoạn neo ngang hoặc dùng neo đặc biệt (10.3.5.8)");
        }
        // A warning is raised for each merged reinforcement position that came from more than one
        // daigc entry.
        foreach (var z in BeamCalc.GcMerged(p).Where(q => q.M.Count > 1))
          w.Add("Đai gia cường: " + z.M.Count + " mục daigc cùng vị trí " + I(z.X) + " — đặt một bộ " + z.N + " đai mỗi bên (số đai lớn nhất); cần thêm đai thì tăng số đai của mục đó");
        foreach (var ex in BeamExtra.Of(p).Where(q => !q.Top)) {
          for (int k = 1; k < g.N; k++) {
            // A bottom extra bar crossing support k is flagged when beam height differs by more
            // than 1 either side, with a 1 tolerance on both ends. The break limits each bar to
            // one warning.
            if (Math.Abs(g.Hi(k - 1) - g.Hi(k)) > 1 && ex.A < g.Ax[k] - 1 && ex.B > g.Ax[k] + 1) {
              w.Add("Thép bổ sung lớp dưới " + ex.N + "Ø" + I(ex.D) + " chạy qua gối thứ " + (k + 1) + " nơi chiều cao dầm đổi " + I(g.Hi(k - 1)) + " → " + I(g.Hi(k)) + ": thanh thẳng không theo đáy dầm — cắt tại gối");
              break;
            }
          }
        }
        // Runs a full beam calculation on a copy of p, so the keys Run fills in do not change the
        // member's own dictionary.
        var slots = KcIfcBeam.Layout(p, Run("dam", new Dictionary<string, double>(p)), g);
        foreach (var row in new[] { new { r = 1, s = "trên hàng 1" }, new { r = 2, s = "trên hàng 2" }, new { r = 4, s = "dưới hàng 1" }, new { r = 5, s = "dưới hàng 2" } }) {
          var rs = slots.Where(q => q.Row == row.r).ToList();
          if (rs.Count == 0) continue;
          // Breakpoints are every slot end plus every FaceL/FaceR. Each interval's midpoint is
          // tested only when it lies between FaceL(k) and FaceR(k) for some k.
          var xs = rs.SelectMany(q => new[] { q.R.X1, q.R.X2 }).Concat(Enumerable.Range(0, g.N).SelectMany(k => new[] { g.FaceL(k), g.FaceR(k) })).Distinct().OrderBy(v => v).ToList();
          double gap = 1e9, need = 0, at = 0;
          for (int i = 0; i + 1 < xs.Count; i++) {
            double xm = (xs[i] + xs[i + 1]) / 2;
            if (!Enumerable.Range(0, g.N).Any(k => xm > g.FaceL(k) && xm < g.FaceR(k))) continue;
            var ys = rs.Where(q => q.R.X1 - 0.5 <= xm && xm <= q.R.X2 + 0.5).SelectMany(q => q.YZ.Select(v => new[] { v[0], q.R.D })).OrderBy(v => v[0]).ToList();
            for (int j = 1; j < ys.Count; j++) {
              // Clear gap between neighbouring bars is the centre distance less the two half
              // diameters, and the requirement is max(25, larger diameter). The tightest case is
              // kept by comparing gap minus requirement.
              double cl = ys[j][0] - ys[j - 1][0] - (ys[j][1] + ys[j - 1][1]) / 2, mn = Math.Max(25, Math.Max(ys[j][1], ys[j - 1][1]));
              if (cl - mn < gap - need) { gap = cl; need = mn; at = xm; }
            }
          }
          if (gap < need - 0.5)
            w.Add("Thép " + row.s + " không đủ khe hở: " + I(Math.Max(0, gap)) + " < " + I(need) + " mm tại x = " + I(at) + " (thép chủ + thép bổ sung cùng hàng) — chuyển thanh bổ sung xuống hàng 2");
        }
      }
      return w;
    }
    if (it.Type == "giang" || it.Type == "cocbt") {
      // Dense tie zones at both ends must fit in one segment: 2·ldc against segment length, with
      // nDoan floored at 1.
      if (it.Type == "cocbt" && 2 * p["ldc"] > p["Lc"] * 1000 / Math.Max(1, p["nDoan"])) w.Add("Vùng đai dày dài hơn nửa đoạn cọc");
      double dg = it.Type == "giang" ? Math.Max(p["d1"], p["d2"]) : 0;
      if (it.Type == "giang" && p["neo"] > 0 && p["neo"] < Tcvn.Anchor(dg, true))
        w.Add("Neo " + I(p["neo"]) + " < " + I(Tcvn.Anchor(dg, true)) + " mm (neo chịu kéo Ø" + I(dg) + " theo TCVN 5574:2018) — để 0 cho tự tính");
      if (it.Type == "giang" && Ctx.G("c") < 40) w.Add("Lớp bảo vệ giằng (thông số chung) " + I(Ctx.G("c")) + " < 40 mm (kết cấu trong đất, Bảng 19)");
      if (it.Type == "giang" && GoiN(p) > 0) {
        foreach (double d in new[] { p["d1"], p["d2"] }.Distinct()) {
          // Each distinct diameter is checked against an explicit neo, or else the bent anchorage,
          // using the same hook geometry as the bars.
          double need = p["neo"] > 0 ? p["neo"] : Tcvn.AnchorBent(d), st, leg;
          GiangGoi(p, d, out st, out leg);
          if (st + leg + 0.5 < need)
            w.Add("Neo thép Ø" + I(d) + " trong giằng đỡ " + I(st + leg) + " < " + I(need) + " mm (đoạn ngang " + I(st) + " + móc " + I(leg) + ", móc giới hạn trong chiều cao giằng)");
        }
      }
      return w;
    }
    if (it.Type == "bang" && p["bs"] > 0) {
      foreach (double d in new[] { p["d3"], p["d4"] }.Distinct()) {
        // Available rib anchorage is the straight length past the rib plus the bent leg, compared
        // with the bent anchorage for each distinct rib diameter.
        double have = RibStraight(p) + RibNeo(p, d), need = Tcvn.AnchorBent(d);
        if (have + 0.5 < need)
          w.Add("Neo thép sườn Ø" + I(d) + " ở đầu móng " + I(have) + " < " + I(need) + " mm (TCVN 5574:2018)" + (p["neo"] > 0 ? " — để 0 cho tự tính" : " — sườn thấp: tăng phần mở rộng đầu móng hoặc kéo thép vào sườn vuông góc"));
      }
    }
    if (it.Type != "bang") {
      // Pads use h and pile caps use H as footing height, for the neck elevation check and the
      // hook-height check.
      double hF = it.Type == "don" ? p["h"] : p["H"];
      if ((p["cotCo"] - p["cotDay"]) * 1000 < hF) w.Add("Cốt đỉnh cổ móng thấp hơn mặt móng");
      if (p["bc"] >= p["A"] || p["hc"] >= p["B"]) w.Add("Cổ móng lớn hơn đế móng");
      else if (Math.Abs(p["ex"]) + p["bc"] / 2 > p["A"] / 2 + 0.5 || Math.Abs(p["ey"]) + p["hc"] / 2 > p["B"] / 2 + 0.5) w.Add("Cổ móng lệch tâm vượt ra ngoài mép móng");
      if (p["nX"] < 2 || p["nY"] < 2) w.Add("Mỗi cạnh cổ móng cần ít nhất 2 thanh");
      double hEdge = it.Type == "don" ? Math.Min(p["h1"], p["h"]) : p["H"];
      if (p["moc"] > hEdge - 2 * a) w.Add("Đoạn móc thép đáy vượt quá chiều cao mép móng");
    }
    if (it.Type == "don" && p["h1"] > p["h"]) w.Add("h1 lớn hơn h: tính theo h1 = h");
    if (it.Type == "coc") {
      var pos = PilePos(p);
      double Dc = p["Dc"], edge = 1e9, dist = 1e9;
      // Edge distance is the smallest gap from any pile face to the nearer cap edge. Spacing is
      // the smallest centre distance over all pairs.
      foreach (var q in pos) edge = Math.Min(edge, Math.Min(p["A"] / 2 - Math.Abs(q[0]) - Dc / 2, p["B"] / 2 - Math.Abs(q[1]) - Dc / 2));
      for (int i = 0; i < pos.Count; i++)
        for (int j = i + 1; j < pos.Count; j++)
          dist = Math.Min(dist, Math.Sqrt(Math.Pow(pos[i][0] - pos[j][0], 2) + Math.Pow(pos[i][1] - pos[j][1], 2)));
      if (edge < 150) w.Add("Mép cọc cách mép đài " + I(edge) + " mm (nên ≥ 150)");
      // Spacing is checked only with two or more piles, with 1 of tolerance below 3·Dc.
      if (pos.Count > 1 && dist < 3 * Dc - 1) w.Add("Khoảng cách cọc " + I(dist) + " < 3D = " + I(3 * Dc));
      if (p["aDay"] <= p["ngam"]) w.Add("Lưới thép đáy nằm thấp hơn đầu cọc");
    }
    if (it.Type == "bang") {
      if (p["bs"] >= p["B"]) w.Add("Sườn rộng hơn bản móng");
      else if (Math.Abs(p["es"]) + p["bs"] / 2 > p["B"] / 2 + 0.5) w.Add("Sườn lệch tâm vượt ra ngoài mép bản móng");
      if (p["bs"] > 0 && p["H"] < Math.Max(p["h1"], p["h2"])) w.Add("Chiều cao sườn nhỏ hơn chiều dày bản");
    }
    return w;
  }
}
}
