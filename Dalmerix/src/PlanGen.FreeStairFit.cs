/*
 * Sizes free-form stair boxes on a floor plan and derives the geometry that depends on them.
 * FreeStairBox builds the stair through the cached StairBuild and measures its drawn extent with
 * StairBox. It then grows or recentres the box so the stair plus wall allowances fits.
 * FreeStairFit works the other way, bisecting stair parameters so the stair fills a given box.
 * FreeRefit applies this to every unlocked stair group, and the remaining helpers supply floor
 * heights, wall caps under stairs, and in-place rectangle subtraction, gap closing and edge
 * alignment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
namespace TorvoLia {
/// <summary>Dựng hình học mặt bằng: cầu thang, tường, ô phòng.</summary>
public static partial class PlanGen {
  /// <summary>
  /// Parses the spec from FreeUnder into "WC"/"KHO" rectangles inside r ([x0,y0,x1,y1]). A null
  /// spec gives an empty list; parts with no kind, another kind, or not exactly four numbers are
  /// skipped.
  /// </summary>
  static List<KeyValuePair<string, double[]>> FreeUnderRects(PgBox b, double[] r) {
    var res = new List<KeyValuePair<string, double[]>>();
    string spec = FreeUnder(b);
    if (spec == null) { return res; }
    double bw = b.X1 - b.X0, bd = b.Y1 - b.Y0;
    // Snaps a box-relative offset into [lo,hi]: u under 1 goes to lo, u within 1 of full goes to
    // hi, otherwise lo+u clamped. With lo 100, hi 2900, full 3000: u 0.5 gives 100, u 2999.5 gives
    // 2900, u 1200 gives 1300.
    Func<double, double, double, double, double> map = (u, full, lo, hi) => u < 1 ? lo : Math.Abs(u - full) < 1 ? hi : Math.Max(lo, Math.Min(hi, lo + u));
    foreach (string part in spec.Split(';')) {
      int c = part.IndexOf(':'); if (c <= 0) { continue; }
      string kind = part.Substring(0, c).Trim().ToUpperInvariant();
      if (kind != "WC" && kind != "KHO") { continue; }
      string[] ps = part.Substring(c + 1).Split(',');
      var v = new double[4]; bool ok = ps.Length == 4;
      for (int i = 0; ok && i < 4; i++) { ok = double.TryParse(ps[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]); }
      if (!ok) { continue; }
      // Min/Max let the two corners come in either order.
      double x0 = map(Math.Min(v[0], v[2]), bw, r[0], r[2]), x1 = map(Math.Max(v[0], v[2]), bw, r[0], r[2]);
      double y0 = map(Math.Min(v[1], v[3]), bd, r[1], r[3]), y1 = map(Math.Max(v[1], v[3]), bd, r[1], r[3]);
      // Pieces under 300 on either side are dropped.
      if (x1 - x0 < 300 || y1 - y0 < 300) { continue; }
      res.Add(new KeyValuePair<string, double[]>(kind, new[] { x0, y0, x1, y1 }));
    }
    return res;
  }
  // tường nằm dưới thang: chia đoạn 50mm, cao tường = cao bậc thấp nhất phía trên trừ dày bậc
  static void FreeUnderCaps(PgFloor fl, PgBox b, PgOpt o, double h) {
    PgStairPlace pl; List<StairTread> treads;
    // Any exception while placing the stair or generating treads leaves every wall untouched.
    try { pl = FreeStairPlace(b, o, h, 0); treads = StairGen.Treads(pl.P); } catch { return; }
    if (treads == null || pl.P.N < 2) { return; }
    // Height per step; h 3300 with N 21 gives about 157.1.
    double rise = h / pl.P.N;
    var polys = treads.Where(t => t.Poly != null && t.Poly.Count >= 3)
      .Select(t => new { I = t.Idx, P = t.Poly.Select(q => pl.W(q[0], q[1])).ToList() }).ToList();
    foreach (PgWall w in fl.Walls) {
      bool ax = w.AlongX;
      double at = ax ? (w.Y0 + w.Y1) / 2 : (w.X0 + w.X1) / 2, s0 = ax ? w.X0 : w.Y0, s1 = ax ? w.X1 : w.Y1;
      // A wall counts when its centreline lies strictly inside the box across its axis (1 mm
      // margin) and its span stays within the box plus 60 along it.
      bool inside = ax ? at > b.Y0 + 1 && at < b.Y1 - 1 && s0 >= b.X0 - 60 && s1 <= b.X1 + 60
                       : at > b.X0 + 1 && at < b.X1 - 1 && s0 >= b.Y0 - 60 && s1 <= b.Y1 + 60;
      if (!inside) { continue; }
      var caps = new List<double[]>();
      for (double u = s0; u < s1 - 1; u += 50) {
        double u1 = Math.Min(s1, u + 50), zmin = double.MaxValue;
        foreach (var p in polys) {
          // Tests a 20 mm band around the centreline against each tread. The cap height is the
          // lowest tread's Idx times rise minus TreadI, floored at 0.
          if (ax ? TyPolyHits(p.P, u, at - 10, u1, at + 10) : TyPolyHits(p.P, at - 10, u, at + 10, u1)) { zmin = Math.Min(zmin, Math.Max(0, p.I * rise - TreadI)); }
        }
        // Segments with no tread above get no cap, so the cap list can have holes.
        if (zmin == double.MaxValue) { continue; }
        // Extends the previous cap when this segment starts where it ended and its height matches
        // within 1.
        if (caps.Count > 0 && Math.Abs(caps[caps.Count - 1][1] - u) < 1 && Math.Abs(caps[caps.Count - 1][2] - zmin) < 1) { caps[caps.Count - 1][1] = u1; }
        else { caps.Add(new[] { u, u1, zmin }); }
      }
      // Each cap is [start, end, height] along the wall axis; walls with no hits keep their
      // existing Cap.
      if (caps.Count > 0) { w.Cap = caps; }
    }
  }
  /// <summary>
  /// Subtracts u from each rectangle. Rectangles overlapping u by less than 1 on either axis are
  /// kept whole. Otherwise they split into a full-width strip below, one above, and left and right
  /// strips in the overlap band, each kept only if at least 50 on both sides. [0,0,1000,1000] minus
  /// [400,400,600,600] gives [0,0,1000,400], [0,600,1000,1000], [0,400,400,600] and
  /// [600,400,1000,600].
  /// </summary>
  static List<double[]> RectMinus(List<double[]> rs, double[] u) {
    var res = new List<double[]>();
    foreach (double[] b in rs) {
      if (Math.Min(b[2], u[2]) - Math.Max(b[0], u[0]) < 1 || Math.Min(b[3], u[3]) - Math.Max(b[1], u[1]) < 1) { res.Add(b); continue; }
      double x0 = Math.Max(b[0], u[0]), x1 = Math.Min(b[2], u[2]), y0 = Math.Max(b[1], u[1]), y1 = Math.Min(b[3], u[3]);
      var parts = new List<double[]> { new[] { b[0], b[1], b[2], y0 }, new[] { b[0], y1, b[2], b[3] }, new[] { b[0], y0, x0, y1 }, new[] { x1, y0, b[2], y1 } };
      res.AddRange(parts.Where(p => p[2] - p[0] >= 50 && p[3] - p[1] >= 50));
    }
    return res;
  }
  /// <summary>Chiều cao sàn k (mặc định H1 cho tầng trệt, Hn cho các tầng khác).</summary>
public static double FreeFloorH(PgFree e, int k) {
    // Uses the floor's own positive H first, then H1 for floor 0 or Hn for the others, and 3300
    // when e is null.
    return (e != null && k >= 0 && k < e.Floors.Count && e.Floors[k] != null && e.Floors[k].H > 0) ? e.Floors[k].H : e != null ? (k == 0 ? e.O.H1 : e.O.Hn) : 3300;
  }
  /// <summary>Z tuyệt đối của mặt trên sàn k.</summary>
  public static double FreeFloorZ(PgFree e, int k) {
    // Sums the heights of all floors below k, so k 0 gives 0; heights 3600 and 3300 give 6900 for
    // k 2.
    double z = 0;
    for (int j = 0; j < k; j++) {
      z += FreeFloorH(e, j);
    }
    return z;
  }
  /// <summary>Mái = sàn cao nhất đã có ô lưới.</summary>
  public static int RoofFloor(PgPlan p) {
    if (p != null) {
      // Scans from the top down; returns -1 when p is null or no floor has cells.
      for (int i = p.Floors.Count - 1; i >= 0; i--) {
        if (p.Floors[i].Cells.Count > 0) { return i; }
      }
    }
    return -1;
  }
  public static int RoofFloor(PgFree e, PgPlan p) {
    int r = RoofFloor(p);
    if (e != null) {
      // Raises the roof to a higher floor of e that has an enclosure, but only if the plan also
      // has that floor index.
      for (int k = e.Floors.Count - 1; k > r; k--) {
        if (ElemGeo.HasEnclosure(e, k)
            && p != null && k < p.Floors.Count) { return k; }
      }
    }
    return r;
  }
  public static double[] FreeStairHs(PgFree e) {
    int n = e != null ? e.Floors.Count : 0;
    // Returns one height per storey gap (floors 0..n-2), or the height of floor 0 when there are
    // fewer than two floors. FreeMaxH uses the tallest, so one stair geometry serves every gap.
    return n > 1 ? Enumerable.Range(0, n - 1).Select(k => FreeFloorH(e, k)).ToArray() : new double[] { FreeFloorH(e, 0) };
  }
  public static double FreeMaxH(PgFree e) { return FreeStairHs(e).Max(); }
  public static void FreeRefit(PgFree e) {
    double h = FreeMaxH(e);
    // một đại diện cho mỗi nhóm liên kết; thang đã khóa không được fit lại.
    foreach (PgBox b in e.Floors.SelectMany(f => f.Boxes).Where(q => q.IsStair && !q.Lock)
        .GroupBy(q => q.Link != 0 ? -q.Link : q.Id).Select(g => g.First()).ToList()) {
      if (!FreeStairFits(b, e.O, h)) {
        var link = b.Link != 0 ? FreeLinkedBoxes(e, b).ToList() : new List<PgBox> { b };
        FreeStairFit(b, e.O, h);
        // The fitted width, tread and landing are copied to every other box in the link group.
        foreach (PgBox p in link) { if (!object.ReferenceEquals(p, b)) { p.SW = b.SW; p.SB = b.SB; p.SLand = b.SLand; } }
        // A clone is sized first so the new footprint can be checked against locked boxes outside
        // the group. Only floors holding a box of the group are checked, and overlap must exceed 1
        // on both axes to block.
        PgBox trial = b.Clone();
        FreeStairBox(trial, e.O, h, false);
        bool blocked = e.Floors.Where(f => f.Boxes.Any(z => link.Contains(z))).SelectMany(f => f.Boxes)
          .Any(o => o.Lock && !link.Contains(o) && Math.Min(o.X1, trial.X1) - Math.Max(o.X0, trial.X0) > 1 && Math.Min(o.Y1, trial.Y1) - Math.Max(o.Y0, trial.Y0) > 1);
        if (!blocked) {
          foreach (PgBox p in link) { FreeStairBox(p, e.O, h, false); }
          // Linked groups are re-carved together; a single box is resolved on each floor that
          // contains it.
          if (b.Link != 0) { FreeCarve(e, b); }
          else { for (int k = 0; k < e.Floors.Count; k++) { if (e.Floors[k].Boxes.Contains(b)) { FreeResolve(e, k, b, 2); } } }
        }
      }
    }
  }

  public static bool FreeStairFits(PgBox b, PgOpt o, double h) {
    // With exact false, only an axis shorter than required is resized, so moving no edge by 1 or
    // more means the box already fits.
    var t = b.Clone(); FreeStairBox(t, o, h, false);
    return Math.Abs(t.X0 - b.X0) < 1 && Math.Abs(t.X1 - b.X1) < 1 && Math.Abs(t.Y0 - b.Y0) < 1 && Math.Abs(t.Y1 - b.Y1) < 1;
  }
  public static void FreeCloseSlivers(List<double[]> rs, List<bool> stair) {
    // Closes gaps of 1 to 200 between a rectangle's high edge and another's low edge, on x (d 0)
    // or y (d 1). The two must share at least 300 on the other axis, and the one that grows must
    // be non-stair and lie within the other's span there. The strip it fills must also be free of
    // every third rectangle. A=[0,0,1000,2000] and B=[1150,0,3000,2000] make A stretch to x 1150;
    // up to four passes repeat while anything changes.
    for (int PASS = 0; PASS < 4; PASS++) {
      bool any = false;
      for (int a = 0; a < rs.Count; a++) for (int c = 0; c < rs.Count; c++) if (a != c) {
        double[] A = rs[a], B = rs[c];
        for (int d = 0; d < 2; d++) {
          int lo = d == 0 ? 0 : 1, hi = d == 0 ? 2 : 3, o2 = d == 0 ? 1 : 0, pl = d == 0 ? 3 : 2;
          double gap = B[lo] - A[hi];
          if (gap <= 1 || gap > 200) { continue; }
          if (Math.Min(A[pl], B[pl]) - Math.Max(A[o2], B[o2]) < 300) { continue; }
          bool fitA = !stair[a] && A[o2] >= B[o2] - 1 && A[pl] <= B[pl] + 1, fitB = !stair[c] && B[o2] >= A[o2] - 1 && B[pl] <= A[pl] + 1;
          if (!fitA && !fitB) { continue; }
          double[] EXT = fitA ? A : B;
          var strip = (double[])EXT.Clone(); strip[lo] = A[hi]; strip[hi] = B[lo];
          int im = fitA ? a : c, io = fitA ? c : a;
          if (rs.Where((r, k) => k != im && k != io).Any(r => Math.Min(r[2], strip[2]) - Math.Max(r[0], strip[0]) > 1 && Math.Min(r[3], strip[3]) - Math.Max(r[1], strip[1]) > 1)) { continue; }
          if (fitA) { A[hi] = B[lo]; } else { B[lo] = A[hi]; }
          any = true;
        }
      }
      if (!any) { break; }
    }
  }
  public static void FreeAlignEdges(List<double[]> rs, List<bool> anchor, double W, double D, double tol) {
    int n = rs.Count;
    Func<double[], double[], bool> ov = (a, b) => Math.Min(a[2], b[2]) - Math.Max(a[0], b[0]) > 1 && Math.Min(a[3], b[3]) - Math.Max(a[1], b[1]) > 1;
    for (int axis = 0; axis < 2; axis++) {
      // Each edge record holds value, rectangle index, coordinate slot and edge length; the length
      // is the weight when voting for a target.
      double bound = axis == 0 ? W : D; var edg = new List<double[]>();
      for (int i = 0; i < n; i++) foreach (int c in new[] { axis, axis + 2 })
          edg.Add(new[] { rs[i][c], i, (double)c, axis == 0 ? rs[i][3] - rs[i][1] : rs[i][2] - rs[i][0] });
      // 0 and the bound join the candidate values so edges near them can cluster onto them.
      var vs = edg.Select(x => x[0]).Concat(new[] { 0, bound }).Distinct().OrderBy(v => v).ToList();
      for (int k = 0; k < vs.Count;) {
        // A cluster gathers consecutive sorted values within tol of its first value; clusters
        // narrower than 0.5 need no snapping.
        double v0 = vs[k]; int j = k; while (j + 1 < vs.Count && vs[j + 1] - v0 <= tol) { j++; }
        double v1 = vs[j]; k = j + 1; if (v1 - v0 < 0.5) { continue; }
        var Cv = edg.Where(x => x[0] >= v0 - 0.01 && x[0] <= v1 + 0.01).ToList();
        // A single distinct value away from both bounds has nothing to align with.
        if (Cv.Select(x => x[0]).Distinct().Count() < 2 && v0 > 0.01 && v1 < bound - 0.01) { continue; }
        bool lot = v0 <= 0.01 || v1 >= bound - 0.01;
        // Clusters touching 0 or the bound snap to it. Otherwise the target is the value with the
        // largest total edge length, counting only anchor edges when any are present.
        double target = lot ? (v0 <= 0.01 ? 0 : bound) : Cv.Where(x => anchor[(int)x[1]]).ToList() is var an && an.Count > 0
          ? Cv.Where(x => anchor[(int)x[1]]).GroupBy(x => Math.Round(x[0], 3)).OrderByDescending(g => g.Sum(x => x[3])).First().Key
          : Cv.GroupBy(x => Math.Round(x[0], 3)).OrderByDescending(g => g.Sum(x => x[3])).First().Key;
        // Anchor edges move only when snapping to a bound.
        var Cs = Cv.Where(x => Math.Abs(x[0] - target) > 0.01 && (lot || !anchor[(int)x[1]])).ToList();
        if (Cs.Count == 0) { continue; }
        var snap = rs.Select(r => (double[])r.Clone()).ToList(); foreach (double[] s in Cs) { rs[(int)s[1]][(int)s[2]] = target; }
        // The move is undone if any rectangle becomes thinner than 50 or a pair overlaps that did
        // not before.
        bool ok = rs.All(r => r[2] - r[0] >= 50 && r[3] - r[1] >= 50);
        for (int a = 0; ok && a < n; a++) for (int c = a + 1; ok && c < n; c++) if (ov(rs[a], rs[c]) && !ov(snap[a], snap[c])) { ok = false; }
        if (!ok) { for (int t2 = 0; t2 < n; t2++) { rs[t2] = snap[t2]; } }
        else { foreach (double[] s in Cs) { s[0] = target; } }
      }
    }
  }
  public static int FreeStairN(PgBox b, double h) {
    // An entered SN is clamped to 3..99, otherwise the count comes from AutoN; SN 20 becomes 21.
    int n = (b.SN > 0 ? Math.Max(3, Math.Min(99, b.SN)) : StairP.AutoN(h));
    return n % 2 != 0 ? n : n + 1;  // số bậc lẻ, nhập tay giới hạn 3..99
  }
  public static List<int> FreeLiftRuns(PgBox b, double h, out int end) {
    // Splits the N-1 treads into up to four runs around a lift shaft. Each side holds round(side /
    // tread) treads, at least 1, with the tread SB clamped to 100..1000.
    var runs = new List<int>(); int n = FreeStairN(b, h) - 1;   // bậc thật = N-1
    int done = 0; end = 0;
    double t = Math.Max(100, Math.Min(1000, b.SB));
    double wi = Math.Max(MissTho, b.SLiftW - 220) + 220, di = Math.Max(MissTho, b.SLiftD - 220) + 220;
    int ntr = Math.Max(1, (int)Math.Round(wi / t)), ntt = Math.Max(1, (int)Math.Round(di / t));
    int[] plan = { ntr, ntt, ntr, ntt };
    for (int i = 0; i < 4; i++) {
      if (i > 0) {
        // Each corner consumes one tread, or up to three when STurn is 1 and at least two remain.
        done += (b.STurn == 1 && n - done >= 2) ? Math.Min(3, n - done) : 1;
        if (done >= n) { end = 2; return runs; }
      }
      int m = Math.Min(plan[i], n - done); runs.Add(m); done += m;
      // end 1 means the last run was full, 0 means it was partial, 2 means it finished in a corner
      // and 3 means treads remain after four runs. With 20 treads and 4 per side the runs are
      // 4-4-4-4, corners use 3 more for 19 in total, and end is 3.
      if (done >= n) { end = m == plan[i] ? 1 : 0; return runs; }
    }
    end = 3; return runs;
  }
  public static string FreeStepText(PgBox b, double[] hs, int n) {
    var ci = CultureInfo.InvariantCulture;
    if (hs == null || hs.Length == 0) { hs = new[] { 3300.0 }; }
    // n overrides the box's own SN for every height.
    var q = b.Clone(); q.SN = n;
    int[] ns = hs.Select(h => FreeStairN(q, h)).ToArray();
    // Lists distinct step counts and rounded risers; 3300 with 21 steps reads "21 bậc, cao bậc 157
    // mm".
    string s = string.Join(" / ", ns.Distinct().Select(x => x.ToString(ci)).ToArray()) + " bậc, cao bậc "
      + string.Join(" / ", hs.Select((h, i) => Math.Round(h / ns[i]).ToString("0", ci)).Distinct().ToArray()) + " mm";
    if (b.SKind == 5) {
      // Lift runs are reported for the tallest height only.
      int w = Array.IndexOf(hs, hs.Max()); q.SN = ns[w];
      var runs = FreeLiftRuns(q, hs[w], out int end);
      s += " · vế " + string.Join("–", runs.Select(x => x.ToString(ci)))
        + (end == 1 ? " (hết đúng cuối vế)" : end == 2 ? " + chiếu nghỉ (hết ở góc)" : end == 3 ? " (hố nhỏ: thiếu bậc)" : "");
    }
    return s;
  }

  static StairOut StairBuild(StairP p) {
    string key = p.Spec(); StairOut so;
    // The cache is keyed by the parameter spec and emptied wholesale once it passes 400 entries;
    // building happens outside the lock.
    lock (stairCache) { if (stairCache.TryGetValue(key, out so)) { return so; } if (stairCache.Count > 400) { stairCache.Clear(); } }
    so = StairGen.Build(p, 50); lock (stairCache) { stairCache[key] = so; } return so;
  }
  static void StairBox(StairOut so, out double bx0, out double by0, out double bx1, out double by1) {
    // Bounds cover lines, polylines and circles (centre ± R) on VIS, WALL and HID layers only.
    var bb = new[] { double.MaxValue, double.MaxValue, double.MinValue, double.MinValue };
    Action<double, double> add = (x, y) => { bb[0] = Math.Min(bb[0], x); bb[1] = Math.Min(bb[1], y); bb[2] = Math.Max(bb[2], x); bb[3] = Math.Max(bb[3], y); };
    foreach (E e in so.Es) {
      if (e.Ly != "VIS" && e.Ly != "WALL" && e.Ly != "HID") { continue; }
      if (e.T == 'L') { add(e.X1, e.Y1); add(e.X2, e.Y2); } else if (e.T == 'P' && e.Pts != null) { foreach (var q in e.Pts) { add(q[0], q[1]); } } else if (e.T == 'C') { add(e.X1 - e.R, e.Y1 - e.R); add(e.X1 + e.R, e.Y1 + e.R); }
    }
    bx0 = bb[0]; by0 = bb[1]; bx1 = bb[2]; by1 = bb[3];
    // When nothing is found, it falls back to a 1000 square at the origin.
    if (bx0 > bx1) { bx0 = by0 = 0; bx1 = by1 = 1000; }
  }
  public static void FreeStairSize(PgBox b, PgOpt o, double h, out double w, out double d) {
    StairOut so = StairBuild(FreeStairP(b, h, 0));
    double x0, y0, x1, y1; StairBox(so, out x0, out y0, out x1, out y1);
    double ex = (x1 - x0) + o.Ti, ey = (y1 - y0) + o.Ti;
    // The extent plus Ti is swapped for odd SRot, so w and d follow the box axes.
    if (b.SRot % 2 == 0) { w = ex; d = ey; } else { w = ey; d = ex; }
  }
  public static void FreeStairBox(PgBox b, PgOpt o, double h, bool exact) {
    StairOut so = StairBuild(FreeStairP(b, h, 0));
    double x0, y0, x1, y1; StairBox(so, out x0, out y0, out x1, out y1);
    // Stair extent in box axes; odd SRot swaps x and y.
    double W = b.SRot % 2 == 0 ? x1 - x0 : y1 - y0, D = b.SRot % 2 == 0 ? y1 - y0 : x1 - x0;
    for (int it = 0; it < 2; it++) {
    // Each edge within 1 of the lot boundary (0, o.W, o.D) adds To; inner edges add Ti/2, rounded
    // up to 10. A width of 2450 with two inner edges and Ti 200 gives 2650. The second pass
    // recomputes this after FreeClamp may have moved an edge onto the boundary.
    bool qo = b.X0 <= 1, qe = b.X1 >= o.W - 1, qs = b.Y0 <= 1, qn = b.Y1 >= o.D - 1;
    // cạnh sát biên dùng tường ngoài, cạnh trong dùng nửa tường trong; làm tròn lên bội 10
    double bw = Math.Ceiling(((W + (qo ? o.To : o.Ti / 2d) + (qe ? o.To : o.Ti / 2d)) / 10)) * 10;
    double bd = Math.Ceiling(((D + (qs ? o.To : o.Ti / 2d) + (qn ? o.To : o.Ti / 2d)) / 10)) * 10;
    if (exact || b.X1 - b.X0 < bw - 1) {
      // Boundary-anchored edges stay put; otherwise the box recentres on the old centre with X0
      // rounded to 10.
      if (qo && !qe) { b.X1 = b.X0 + bw; }
      else if (qe && !qo) { b.X0 = b.X1 - bw; }
      else { double cxB = (b.X0 + b.X1) / 2; b.X0 = Math.Round((cxB - bw / 2) / 10) * 10; b.X1 = b.X0 + bw; }
    }
    if (exact || b.Y1 - b.Y0 < bd - 1) {
      if (qs && !qn) { b.Y1 = b.Y0 + bd; }
      else if (qn && !qs) { b.Y0 = b.Y1 - bd; }
      else { double cyB = (b.Y0 + b.Y1) / 2; b.Y0 = Math.Round((cyB - bd / 2) / 10) * 10; b.Y1 = b.Y0 + bd; }
    }
    FreeClamp(b, o); }
  }
  /// <summary>
  /// Expects f to grow with the parameter. It keeps hi if f(hi) ≤ target and lo if f(lo) ≥ target.
  /// Otherwise 18 halvings leave the largest tested value whose f did not exceed target.
  /// </summary>
  static void Bisect(Action<double> set, Func<double> f, double target, double lo, double hi) {
    set(hi); if (f() <= target + 0) { return; }
    set(lo); if (f() >= target) { return; }
    for (int t = 0; t < 18; t++) { double m = (lo + hi) / 2; set(m); if (f() > target) { hi = m; } else { lo = m; } }
    set(lo);
  }
  public static void FreeStairFit(PgBox b, PgOpt o, double h) {
    double bx0, by0, bx1, by1; FreeInner(b, o, out bx0, out by0, out bx1, out by1);
    // T is the inner span along the stair's x direction and T2 along its y direction, swapped for
    // odd SRot.
    double T = b.SRot % 2 == 0 ? bx1 - bx0 : by1 - by0, T2 = b.SRot % 2 == 0 ? by1 - by0 : bx1 - bx0;
    if (b.SKind >= 5) { return; }  // thang LIFT: không tự fit kích thước
    Func<double> fW = () => { StairOut so = StairBuild(FreeStairP(b, h, 0)); StairBox(so, out var a, out var c, out var e, out var bb); return e - a; };
    Func<double> fN = () => { StairOut so = StairBuild(FreeStairP(b, h, 0)); StairBox(so, out var a, out var c, out var e, out var bb); return bb - c; };
    // Width is bisected in 600..VWcrD so the stair's y extent fits T2, then floored to 10.
    Bisect(v => b.SW = v, fN, T2, 600.0, VWcrD); b.SW = Math.Floor(b.SW / 10 + 1e-6) * 10;
    // Straight stairs, and kind 3 without a turn, fit their x extent by landing length (from
    // max(600, 0.8·SW) to 5000, floored to 10); other kinds use tread depth 220..320, floored to
    // 5.
    if (b.SKind == 1 || (b.SKind == 3 && b.STurn == 0)) { Bisect(v => b.SLand = v, fW, T, Math.Max(600.0, b.SW * 0.8), 5000); b.SLand = Math.Floor(b.SLand / 10 + 1e-6) * 10; }
    else { Bisect(v => b.SB = v, fW, T, 220.0, 320.0); b.SB = Math.Floor(b.SB / 5 + 1e-6) * 5; }
  }
}
}
